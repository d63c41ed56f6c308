/*
 * Builds T-SQL text for online-store orders and the outstock orders they fulfil, and runs it
 * through DbFactory, to which each DbBase argument is cast. The two paged list methods build a
 * WHERE clause from the user type and CloudParamEntity filters, let PageExecTempTable fill the
 * temp table named by pt.MainTempTable, then run a second batch that fills that table's NULL
 * placeholder columns and reads the page back. Document writers insert a header, then body rows
 * from a caller-named temp table like the one GetOnLineOrderSub fills, style rows before the
 * quantity rows that join to them.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Text;

namespace BRARINO.Order.DataAccess
{
    /// <summary>
    /// 线上门店订单数据访问层
    /// </summary>
    public class DAOnLineOrder
    {
        /// <summary>
        /// 查询线上门店订单追踪列表
        /// </summary>
        public DbPageTable QueryOnLineOrderRoute(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The fixed SELECT ends in WHERE 1 = 1, so each filter appended below can start with
            // AND whichever branches run.
            StringBuilder s = new StringBuilder();
            // The CAST(NULL AS ...) columns are typed placeholders: they give the paging temp
            // table these columns so the second batch can UPDATE them. retail_code and comment
            // take the first non-empty code among the retail, borrow and indent joins, in that
            // order. For example, an empty retail code and a borrow code 'X' give 'X' with the
            // borrow comment. The LEFT JOINs keep outstock rows that have none of the three.
            s.AppendLine(@"
SELECT a.id,
       CASE WHEN ISNULL(a.d_type, 0) = 0 THEN '缺货'
            WHEN ISNULL(a.d_type, 0) = 1 THEN '借货'
            WHEN ISNULL(a.d_type, 0) = 2 THEN '补货'
       END AS d_type_name,
       a.states,a.code,a.order_id,a.cr_date,a.cr_name,b.depotid AS depotid,b.s_name AS depot_name,
       CAST(NULL AS BIGINT) AS vipuser_id,CAST(NULL AS INT) AS znums,CAST(NULL AS NUMERIC(18, 6)) AS xpsums,
       CAST(NULL AS NUMERIC(18, 6)) AS spsums,CAST(NULL AS NUMERIC(18, 6)) AS fcalcsums,
       CAST(NULL AS VARCHAR(800)) AS vipcode,CAST(NULL AS VARCHAR(800)) AS vipname,
       CAST(NULL AS VARCHAR(800)) AS get_mobile,CAST(NULL AS VARCHAR(800)) AS get_name,
       CAST(NULL AS VARCHAR(800)) AS get_province,CAST(NULL AS VARCHAR(800)) AS get_city,
       CAST(NULL AS VARCHAR(800)) AS get_region,CAST(NULL AS VARCHAR(800)) AS get_address,
       CAST(NULL AS VARCHAR(800)) AS exp_name,CAST(NULL AS VARCHAR(800)) AS exp_number,
       CAST(NULL AS VARCHAR(800)) AS exp_weight,CAST(NULL AS NUMERIC(12, 2)) AS exp_extra,
       CAST(CASE WHEN ISNULL(c.code, '') != '' THEN c.code
				 WHEN ISNULL(d.code, '') != '' THEN d.code
				 WHEN ISNULL(e.code, '') != '' THEN e.code 
			END AS VARCHAR(100)) AS retail_code,
       CAST(CASE WHEN ISNULL(c.code, '') != '' THEN c.comment
				 WHEN ISNULL(d.code, '') != '' THEN d.comment
				 WHEN ISNULL(e.code, '') != '' THEN e.comment 
			END AS VARCHAR(100)) AS comment
FROM u_orderoutstock AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
LEFT JOIN dbo.u_retail AS c (NOLOCK) ON a.order_id = c.order_id
LEFT JOIN dbo.u_borrow AS d (NOLOCK) ON a.order_id = d.id
LEFT JOIN dbo.u_indent AS e (NOLOCK) ON a.order_id = e.id
WHERE 1 = 1");
            // Each user type gets its own scoping. p.GetGetdpt returns SQL text that is placed
            // inside EXISTS(...), correlated on the column name passed in. Its first argument is 1
            // when filter_getdpt is present and 0 otherwise.
            if (p.UserType == EnumUserType.U1)
            {
                // With filter_states present, a value outside "0" to "4" matches no branch, so
                // neither a state filter nor the depot scope is added for this user type.
                if (p.CheckParameter("filter_states"))
                {
                    // State "0" keeps outstock rows that no online order references yet and that
                    // are neither -1 nor -2. ISNULL turns a NULL state into 0, so such rows pass.
                    if (p.Get("filter_states").Value == "0")
                    {
                        if (p.CheckParameter("filter_getdpt"))
                        {
                            // The depot scope is checked on the outstock's own depot here, because
                            // no online order exists yet to carry a depot.
                            s.AppendLine($"AND EXISTS({p.GetGetdpt(1, "a.depot_id")})");
                        }
                        else
                        {
                            s.AppendLine($"AND EXISTS({p.GetGetdpt(0, "a.depot_id")})");
                        }
                        // The NOT EXISTS is true only when no u_order_online row points at this
                        // outstock through outstockorder_id.
                        s.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1 
    FROM dbo.u_order_online AS t1 
    WHERE a.id = t1.outstockorder_id
) 
AND ISNULL(a.states, 0) != -1 
AND ISNULL(a.states, 0) != -2");
                    }
                    else if (p.Get("filter_states").Value == "1")
                    {
                        // State "1" is split over several appends that must stay in this order.
                        // This text opens "AND (" and the first EXISTS. The depot scope below is
                        // written inside that subquery, so it is checked on the online order's
                        // depot (t1.depot_id) and not on the outstock's.
                        s.AppendLine(@"
--包含未发货和已退回
AND (
	--未发货
	EXISTS (
		SELECT TOP 1 1
		FROM dbo.u_order_online AS t1 
		WHERE a.id = t1.outstockorder_id 
        AND ISNULL(t1.states ,0) != -1 
		AND ISNULL(t1.states ,0) != -2
		AND ISNULL(t1.sure ,0) = 0");
                        // AppendFormat adds no newline, so the text that follows continues on the
                        // same SQL line; the preceding AppendLine supplies the line break that
                        // separates it from the earlier condition.
                        if (p.CheckParameter("filter_getdpt"))
                        {
                            s.AppendFormat("AND EXISTS({0})", p.GetGetdpt(1, "t1.depot_id"));
                        }
                        else
                        {
                            s.AppendFormat("AND EXISTS({0})", p.GetGetdpt(0, "t1.depot_id"));
                        }
                        // The leading ")" closes the first EXISTS. This text then opens the OR
                        // EXISTS arm for online orders with out_sure = 1 that are neither failed
                        // nor cancelled.
                        s.AppendLine(@"
	)
	--已退回
	OR EXISTS (
		SELECT TOP 1 1 
		FROM dbo.u_order_online AS t1 
		WHERE a.id = t1.outstockorder_id 
		AND ISNULL(t1.states ,0) != -1 
		AND ISNULL(t1.states ,0) != -2
		AND ISNULL(t1.out_sure ,0) = 1");
                        if (p.CheckParameter("filter_getdpt"))
                        {
                            // The three closing parentheses end the scope subquery, the OR EXISTS
                            // and the "AND (" opened earlier. Changing the preceding pieces means
                            // recounting these.
                            s.AppendFormat("AND EXISTS({0})))", p.GetGetdpt(1, "t1.depot_id"));
                        }
                        else
                        {
                            s.AppendFormat("AND EXISTS({0})))", p.GetGetdpt(0, "t1.depot_id"));
                        }
                    }
                    else if (p.Get("filter_states").Value == "2")
                    {
                        // State "2" keeps an outstock when three things hold. A scoped online
                        // order has sure = 1. No live scoped online order (states not -1 or -2)
                        // still has sure = 0. No online order of any depot has states -1. The
                        // depot scope is spliced in with a ternary instead of separate appends.
                        s.AppendLine(@"
--已发货
AND (
    EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE a.id = t1.outstockorder_id
        AND " + (p.CheckParameter("filter_getdpt") ? "EXISTS (" + p.GetGetdpt(1, "t1.depot_id") + ")" :
        "EXISTS (" + p.GetGetdpt(0, "t1.depot_id") + ")") + @"
        AND ISNULL(t1.sure, 0) = 1
    )
)
--排除未发货
AND NOT EXISTS (
    SELECT TOP 1 1 
	FROM dbo.u_order_online AS t1
	WHERE ISNULL(t1.states ,0) != -1
    AND " + (p.CheckParameter("filter_getdpt") ? "EXISTS (" + p.GetGetdpt(1, "t1.depot_id") + ")" :
    "EXISTS (" + p.GetGetdpt(0, "t1.depot_id") + ")") + @" 
    AND ISNULL(t1.states ,0) != -2 
    AND ISNULL(t1.sure ,0) = 0 
    AND a.id = t1.outstockorder_id
)
--排除已失败、已退货
AND NOT EXISTS (
    SELECT TOP 1 1 
    FROM dbo.u_order_online AS t1 
    WHERE ISNULL(t1.states ,0) = -1 
    AND a.id = t1.outstockorder_id
)");
                    }
                    else if (p.Get("filter_states").Value == "3")
                    {
                        // State "3" scopes on the outstock's own depot, then adds the condition
                        // that follows.
                        if (p.CheckParameter("filter_getdpt"))
                        {
                            s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
                        }
                        else
                        {
                            s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(0, "a.depot_id"));
                        }
                        // The state "3" condition matches an outstock that has an online order
                        // with states -1, or one with out_sure = 1 that is not cancelled, or an
                        // outstock whose own states is -1.
                        s.AppendLine("AND (EXISTS(SELECT TOP 1 1 FROM dbo.u_order_online AS t1 WHERE a.id = t1.outstockorder_id AND (ISNULL(t1.states, 0) = -1 OR (ISNULL(t1.out_sure, 0) = 1 AND ISNULL(t1.states ,0) != -2))) OR ISNULL(a.states, 0) = -1)");
                    }
                    else if (p.Get("filter_states").Value == "4")
                    {
                        // In SQL, AND binds tighter than OR, so this reads as (a scoped online
                        // order with states -2 AND no scoped online order with another state) OR
                        // the outstock's own states is -2. For example, scoped online orders with
                        // states -2 and 2 fail the NOT EXISTS, so such an outstock passes only if
                        // its own states is -2.
                        s.AppendLine(@"
--已取消
AND (
    EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE a.id = t1.outstockorder_id
        AND " + (p.CheckParameter("filter_getdpt") ? "EXISTS (" + p.GetGetdpt(1, "t1.depot_id") + ")" :
        "EXISTS (" + p.GetGetdpt(0, "t1.depot_id") + ")") + @"
        AND ISNULL(t1.states, 0) = -2
    )
	AND NOT EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE a.id = t1.outstockorder_id
        AND " + (p.CheckParameter("filter_getdpt") ? "EXISTS (" + p.GetGetdpt(1, "t1.depot_id") + ")" :
        "EXISTS (" + p.GetGetdpt(0, "t1.depot_id") + ")") + @"
        AND ISNULL(t1.states, 0) <> -2
    )
    OR ISNULL(a.states, 0) = -2
)");
                    }
                }
                else
                {
                    // Without filter_states, only the depot scope on the outstock's own depot
                    // applies.
                    if (p.CheckParameter("filter_getdpt"))
                    {
                        s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
                    }
                    else
                    {
                        s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(0, "a.depot_id"));
                    }
                }
            }
            else if (p.UserType == EnumUserType.U2)
            {
                // U2 users see outstocks whose depot's parentid equals @parent_id, bound from
                // p.Parent_Id. The parameter is bound for every user type, and this clause is the
                // only place in the query that reads it.
                s.AppendLine(" AND b.parentid = @parent_id");

                // For U2, values other than "0" to "3" add neither a state filter nor the depot
                // scope, leaving only the parent condition.
                if (p.CheckParameter("filter_states"))
                {
                    if (p.Get("filter_states").Value == "0")
                    {
                        if (p.CheckParameter("filter_getdpt"))
                        {
                            s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
                        }
                        else
                        {
                            s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(0, "a.depot_id"));
                        }
                        // This has the same meaning as the U1 state "0" text, written on one line.
                        s.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.u_order_online AS t1 WHERE a.id = t1.outstockorder_id) AND ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2");
                    }
                    else if (p.Get("filter_states").Value == "1")
                    {
                        // The U2 state "1" text has the same meaning as the U1 one, but its
                        // parentheses are split differently. Here the append below closes the
                        // first EXISTS itself with "))", and the next piece starts directly with
                        // OR.
                        s.AppendLine(@"
--包含未发货和已退回
AND (
	--未发货
	EXISTS (
		SELECT TOP 1 1 
		FROM dbo.u_order_online AS t1 
		WHERE a.id = t1.outstockorder_id 
        AND ISNULL(t1.states ,0) != -1 
		AND ISNULL(t1.states ,0) != -2
		AND ISNULL(t1.sure ,0) = 0");
                        if (p.CheckParameter("filter_getdpt"))
                        {
                            s.AppendFormat("AND EXISTS({0}))", p.GetGetdpt(1, "t1.depot_id"));
                        }
                        else
                        {
                            s.AppendFormat("AND EXISTS({0}))", p.GetGetdpt(0, "t1.depot_id"));
                        }
                        // This is the second arm for online orders with out_sure = 1 that are
                        // neither failed nor cancelled. The append below closes it together with
                        // the outer "AND (".
                        s.AppendLine(@"
	--已退回
	OR EXISTS (
		SELECT TOP 1 1
		FROM dbo.u_order_online AS t1 
		WHERE a.id = t1.outstockorder_id 
        AND ISNULL(t1.states ,0) != -1 
		AND ISNULL(t1.states ,0) != -2
		AND ISNULL(t1.out_sure ,0) = 1");
                        if (p.CheckParameter("filter_getdpt"))
                        {
                            s.AppendFormat("AND EXISTS({0})))", p.GetGetdpt(1, "t1.depot_id"));
                        }
                        else
                        {
                            s.AppendFormat("AND EXISTS({0})))", p.GetGetdpt(0, "t1.depot_id"));
                        }
                    }
                    else if (p.Get("filter_states").Value == "2")
                    {
                        // Unlike U1 state "2", the U2 version also accepts a scoped online order
                        // with states -2, or an outstock whose own states is -2. The two
                        // exclusions that follow are the same as for U1.
                        s.AppendLine(@"
--包含已发货和已取消
AND (
    EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE a.id = t1.outstockorder_id
        AND " + (p.CheckParameter("filter_getdpt") ? "EXISTS (" + p.GetGetdpt(1, "t1.depot_id") + ")" :
        "EXISTS (" + p.GetGetdpt(0, "t1.depot_id") + ")") + @"
        AND (ISNULL(t1.sure, 0) = 1 OR ISNULL(t1.states, 0) = -2) 
    ) 
    OR ISNULL(a.states, 0) = -2
)
--排除未发货
AND NOT EXISTS (
    SELECT TOP 1 1 
	FROM dbo.u_order_online AS t1
	WHERE ISNULL(t1.states ,0) != -1
    AND " + (p.CheckParameter("filter_getdpt") ? "EXISTS (" + p.GetGetdpt(1, "t1.depot_id") + ")" :
    "EXISTS (" + p.GetGetdpt(0, "t1.depot_id") + ")") + @" 
    AND ISNULL(t1.states ,0) != -2 
    AND ISNULL(t1.sure ,0) = 0 
    AND a.id = t1.outstockorder_id
)
--排除已失败、已退货
AND NOT EXISTS (
    SELECT TOP 1 1 
    FROM dbo.u_order_online AS t1 
    WHERE ISNULL(t1.states ,0) = -1 
    AND a.id = t1.outstockorder_id
)");
                    }
                    else if (p.Get("filter_states").Value == "3")
                    {
                        if (p.CheckParameter("filter_getdpt"))
                        {
                            s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
                        }
                        else
                        {
                            s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(0, "a.depot_id"));
                        }
                        // This has the same exception condition as U1 state "3": a failed online
                        // order, a returned and not cancelled online order, or an outstock whose
                        // own states is -1.
                        s.AppendLine("AND (EXISTS(SELECT TOP 1 1 FROM dbo.u_order_online AS t1 WHERE a.id = t1.outstockorder_id AND (ISNULL(t1.states, 0) = -1 OR (ISNULL(t1.out_sure, 0) = 1 AND ISNULL(t1.states ,0) != -2))) OR ISNULL(a.states, 0) = -1)");
                    }
                }
                else
                {
                    // Without filter_states, U2 gets the parent condition plus the depot scope on
                    // the outstock's own depot.
                    if (p.CheckParameter("filter_getdpt"))
                    {
                        s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
                    }
                    else
                    {
                        s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(0, "a.depot_id"));
                    }
                }
            }
            else if (p.UserType == EnumUserType.U3)
            {
                // U3 users see only their own depot's outstocks (@filter_depot comes from
                // p.Depot_Id). The NOT EXISTS drops an outstock that has any online order in which
                // neither side is this depot. For example, with depot 5, an online order with
                // depot 5 and setdepot 9 keeps the row, while one with depot 7 and setdepot 9
                // removes it.
                s.AppendLine(@"
AND a.depot_id = @filter_depot 
AND NOT EXISTS (
    SELECT TOP 1 1 
    FROM dbo.u_order_online AS t1 
    WHERE t1.depot_id != @filter_depot AND t1.setdepot_id != @filter_depot AND a.id = t1.outstockorder_id
)");

                // For U3, filter_custom1 chooses which side of the online order the state
                // subqueries check: "0" checks t1.depot_id, "1" checks t1.setdepot_id, and when it
                // is absent either side may match.
                if (p.CheckParameter("filter_states"))
                {
                    if (p.Get("filter_states").Value == "0")
                    {
                        s.AppendLine("AND a.depot_id = @filter_depot");
                        if (p.CheckParameter("filter_custom1"))
                        {
                            s.AppendLine("AND a.depot_id = @filter_depot");
                            // When custom1 is "0", state "0" applies the same test as in the other
                            // user types: no online order yet, and neither -1 nor -2.
                            if (p.Get("filter_custom1").Value == "0")
                            {
                                s.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.u_order_online AS t1 WHERE a.id = t1.outstockorder_id) AND ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2");
                            }
                            if (p.Get("filter_custom1").Value == "1")
                            {
                                // 1 = 2 is false for every row, so state "0" with custom1 "1"
                                // returns an empty page.
                                s.AppendLine("AND 1 = 2");
                            }
                        }
                        else
                        {
                            // Without custom1, state "0" uses the plain no-online-order test.
                            s.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.u_order_online AS t1 WHERE a.id = t1.outstockorder_id) AND ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2");
                        }
                    }
                    else if (p.Get("filter_states").Value == "1" || p.Get("filter_states").Value == "2")
                    {
                        // States "1" and "2" share this branch, and the inner checks pick the text
                        // for each state.
                        if (p.CheckParameter("filter_custom1"))
                        {
                            if (p.Get("filter_custom1").Value == "0")
                            {
                                if (p.Get("filter_states").Value == "1")
                                {
                                    // This is state "1" on the receiving side: an online order
                                    // whose depot_id is this depot and that is either unconfirmed
                                    // (sure = 0) or returned (out_sure = 1), and neither failed
                                    // nor cancelled.
                                    s.AppendLine(@"
--包含未发货和已退回
AND (
	--未发货
	EXISTS (
        SELECT TOP 1 1
		FROM dbo.u_order_online AS t1 
		WHERE ISNULL(t1.states ,0) != -1 
		AND ISNULL(t1.states ,0) != -2
		AND ISNULL(t1.sure ,0) = 0
        AND t1.depot_id = @filter_depot
		AND a.id = t1.outstockorder_id
	)
	--已退回
	OR EXISTS (
        SELECT TOP 1 1
        FROM dbo.u_order_online AS t1 
        WHERE ISNULL(t1.states ,0) != -1 
        AND ISNULL(t1.states ,0) != -2
        AND ISNULL(t1.out_sure ,0) = 1
        AND t1.depot_id = @filter_depot
        AND a.id = t1.outstockorder_id
	)
)");
                                }
                                if (p.Get("filter_states").Value == "2")
                                {
                                    // State "2" on the receiving side accepts an online order on
                                    // this depot that is confirmed or cancelled, or an outstock
                                    // whose own states is -2. The exclusion is not tied to a side:
                                    // any online order of the outstock with states -1 or sure = 0
                                    // removes the row.
                                    s.AppendLine(@"
--包含已发货和已取消
AND (
    EXISTS (
        SELECT TOP 1 1
        FROM dbo.u_order_online AS t1 
        WHERE (ISNULL(t1.sure, 0) = 1 OR ISNULL(t1.states, 0) = -2)
        AND t1.depot_id = @filter_depot
        AND a.id = t1.outstockorder_id
    ) 
    OR ISNULL(a.states, 0) = -2
)
--排除已失败、未发货的
AND NOT EXISTS (
    SELECT TOP 1 1
    FROM dbo.u_order_online AS t1 
    WHERE (ISNULL(t1.states ,0) = -1 OR ISNULL(t1.sure ,0) = 0)
    AND a.id = t1.outstockorder_id
)");
                                }
                            }
                            if (p.Get("filter_custom1").Value == "1")
                            {
                                if (p.Get("filter_states").Value == "1")
                                {
                                    // This is the same unconfirmed-or-returned test as for custom1
                                    // "0", but matched on setdepot_id, the sending side.
                                    s.AppendLine(@"
--包含未发货和已退回
AND (
	--未发货
	EXISTS (
        SELECT TOP 1 1
		FROM dbo.u_order_online AS t1 
		WHERE ISNULL(t1.states ,0) != -1 
		AND ISNULL(t1.states ,0) != -2
		AND ISNULL(t1.sure ,0) = 0
		AND t1.setdepot_id = @filter_depot
		AND a.id = t1.outstockorder_id
	)
	--已退回
	OR EXISTS (
        SELECT TOP 1 1
        FROM dbo.u_order_online AS t1 
        WHERE ISNULL(t1.states ,0) != -1 
        AND ISNULL(t1.states ,0) != -2
        AND ISNULL(t1.out_sure ,0) = 1
        AND t1.setdepot_id = @filter_depot
        AND a.id = t1.outstockorder_id
	)
)");
                                }
                                if (p.Get("filter_states").Value == "2")
                                {
                                    // This is state "2" on the sending side. Of the two
                                    // exclusions, the second (states -1 or sure = 0 on any online
                                    // order) covers every row the first would remove.
                                    s.AppendLine(@"
--包含已发货和已取消
AND (
    EXISTS (
         SELECT TOP 1 1 
         FROM dbo.u_order_online AS t1 
         WHERE (ISNULL(t1.sure, 0) = 1 OR ISNULL(t1.states, 0) = -2)
         AND t1.setdepot_id = @filter_depot
         AND a.id = t1.outstockorder_id
    ) 
    OR ISNULL(a.states, 0) = -2
)
--排除未发货
AND NOT EXISTS (
    SELECT TOP 1 1 
	FROM dbo.u_order_online AS t1
	WHERE ISNULL(t1.states ,0) != -1 AND ISNULL(t1.states ,0) != -2 AND ISNULL(t1.sure ,0) = 0 AND a.id = t1.outstockorder_id
)
--排除已失败、已退货
AND NOT EXISTS (
    SELECT TOP 1 1
    FROM dbo.u_order_online AS t1 
    WHERE (ISNULL(t1.states ,0) = -1 OR ISNULL(t1.sure ,0) = 0)
    AND a.id = t1.outstockorder_id
)");
                                }
                            }
                        }
                        else
                        {
                            if (p.Get("filter_states").Value == "1")
                            {
                                // Without custom1, the state "1" subqueries carry no depot
                                // condition. Only the U3 scope added earlier limits which
                                // outstocks appear.
                                s.AppendLine(@"
--包含未发货和已退回
AND (
	--未发货
	EXISTS (
        SELECT TOP 1 1 
		FROM dbo.u_order_online AS t1
		WHERE ISNULL(t1.states ,0) != -1 AND ISNULL(t1.states ,0) != -2 AND ISNULL(t1.sure ,0) = 0 AND a.id = t1.outstockorder_id
	)
	--已退回
	OR EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1
        WHERE ISNULL(t1.states ,0) != -1 AND ISNULL(t1.states ,0) != -2 AND ISNULL(t1.out_sure ,0) = 1 AND a.id = t1.outstockorder_id
	)
)");
                            }
                            if (p.Get("filter_states").Value == "2")
                            {
                                // Without custom1, state "2" keeps shipped or cancelled outstocks
                                // and excludes those with an unconfirmed live online order or a
                                // failed one, on any depot.
                                s.AppendLine(@"
--包含已发货和已取消
AND (
    EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE (ISNULL(t1.sure, 0) = 1 OR ISNULL(t1.states, 0) = -2) AND a.id = t1.outstockorder_id
    ) 
    OR ISNULL(a.states, 0) = -2
)
--排除未发货
AND NOT EXISTS (
    SELECT TOP 1 1 
	FROM dbo.u_order_online AS t1
	WHERE ISNULL(t1.states ,0) != -1 AND ISNULL(t1.states ,0) != -2 AND ISNULL(t1.sure ,0) = 0 AND a.id = t1.outstockorder_id
)
--排除已失败、已退货
AND NOT EXISTS (
    SELECT TOP 1 1 
    FROM dbo.u_order_online AS t1 
    WHERE ISNULL(t1.states ,0) = -1 AND a.id = t1.outstockorder_id
)");
                            }
                        }
                    }
                    else if (p.Get("filter_states").Value == "3")
                    {
                        if (p.CheckParameter("filter_custom1"))
                        {
                            s.AppendLine("AND a.depot_id = @filter_depot");
                            // The exception test matches on the receiving side: an online order on
                            // this depot that failed or was returned without being cancelled, or
                            // an outstock whose own states is -1.
                            if (p.Get("filter_custom1").Value == "0")
                            {
                                s.AppendLine(@"
AND (
     EXISTS (
         SELECT TOP 1 1 
         FROM dbo.u_order_online AS t1 
         WHERE t1.depot_id = @filter_depot 
         AND a.id = t1.outstockorder_id 
         AND (ISNULL(t1.states, 0) = -1 OR (ISNULL(t1.out_sure, 0) = 1 AND ISNULL(t1.states ,0) != -2))
     ) 
     OR ISNULL(a.states, 0) = -1
)");
                            }
                            // On the sending side, the extra EXISTS requires at least one online
                            // order. An outstock whose own states is -1 therefore passes only if
                            // some online order refers to it.
                            if (p.Get("filter_custom1").Value == "1")
                            {
                                s.AppendLine(@"
AND (
     EXISTS (
         SELECT TOP 1 1 
         FROM dbo.u_order_online AS t1 
         WHERE t1.setdepot_id = @filter_depot 
         AND a.id = t1.outstockorder_id 
         AND (ISNULL(t1.states, 0) = -1 OR (ISNULL(t1.out_sure, 0) = 1 AND ISNULL(t1.states ,0) != -2))
     ) 
     OR ISNULL(a.states, 0) = -1
)
AND EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE a.id = t1.outstockorder_id
)");
                            }
                        }
                        else
                        {
                            // Without custom1, the state "3" test matches an online order of any
                            // depot. The parentheses make the OR with a.states = -1 part of one
                            // AND.
                            s.AppendLine(@"
AND (
    EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE a.id = t1.outstockorder_id 
        AND (ISNULL(t1.states, 0) = -1 OR (ISNULL(t1.out_sure, 0) = 1 AND ISNULL(t1.states ,0) != -2))) 
        OR ISNULL(a.states, 0) = -1
)");
                        }
                    }
                }
                else
                {
                    // Without filter_states, the first arm keeps outstocks that have an online
                    // order on the chosen side. The second arm passes an outstock unless it has no
                    // online order at all (the LEFT JOIN finds no t2 row) and its own depot
                    // differs from @filter_depot.
                    if (p.CheckParameter("filter_custom1"))
                    {
                        if (p.Get("filter_custom1").Value == "0")
                        {
                            // The unqualified depot_id in the first subquery resolves to
                            // t1.depot_id, since u_order_online is the only table in that
                            // subquery's FROM.
                            s.AppendLine(@"
AND (
    EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE depot_id = @filter_depot AND a.id = t1.outstockorder_id
    )
    OR 
    NOT EXISTS (
        SELECT TOP 1 1 
        FROM u_orderoutstock AS t1
        LEFT JOIN dbo.u_order_online AS t2 ON t1.id = t2.outstockorder_id
        WHERE t2.id IS NULL 
        AND t1.depot_id != @filter_depot AND t1.id = a.id
    )
)");
                        }
                        if (p.Get("filter_custom1").Value == "1")
                        {
                            // This is the same two-arm test, with the first arm matched on
                            // setdepot_id.
                            s.AppendLine(@"
AND (
    EXISTS (
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE setdepot_id = @filter_depot AND a.id = t1.outstockorder_id
    )
    OR 
    NOT EXISTS (
       SELECT TOP 1 1 
       FROM u_orderoutstock AS t1
       LEFT JOIN dbo.u_order_online AS t2 ON t1.id = t2.outstockorder_id
       WHERE t2.id IS NULL AND t1.depot_id != @filter_depot AND t1.id = a.id
    )
)");
                        }
                    }
                    else
                    {
                        // Without custom1, the first arm accepts an online order whose depot or
                        // setdepot is this depot.
                        s.AppendLine(@"
AND (
    EXISTS(
        SELECT TOP 1 1 
        FROM dbo.u_order_online AS t1 
        WHERE (depot_id = @filter_depot OR setdepot_id = @filter_depot) AND a.id = t1.outstockorder_id
    )
    OR 
    NOT EXISTS(
       SELECT TOP 1 1 
       FROM u_orderoutstock AS t1
       LEFT JOIN dbo.u_order_online AS t2 ON t1.id = t2.outstockorder_id
       WHERE t2.id IS NULL AND t1.depot_id != @filter_depot AND t1.id = a.id
    )
)");
                    }
                }
            }

            // The style filter keeps outstocks that have at least one detail line whose clothing's
            // style satisfies the SQL that p.GetStyle returns. Inside this EXISTS the derived
            // table is aliased b, which hides the outer depot alias b, so b.code is the detail
            // code.
            if (p.CheckParameter("filter_style"))
            {
                s.AppendLine($@"
AND EXISTS(
   SELECT TOP 1 1 
   FROM (
       SELECT k1.code 
       FROM dbo.u_orderoutstocksub AS k1 
       INNER JOIN dbo.b_clothing AS k2 ON k1.clothing_id = k2.id WHERE EXISTS({p.GetStyle(1, "k2.style_id")})
   ) AS b WHERE b.code = a.id
)");
            }

            if (p.CheckParameter("filter_custom2"))
            {
                // The @d_type value is the raw filter_custom2 string. ISNULL makes an outstock
                // with a NULL d_type match a filter value of 0.
                s.AppendLine("AND ISNULL(a.d_type, 0) = @d_type");
            }

            // Only filter_date "0" adds a range, on cr_date. BETWEEN includes both ends. Other
            // values add no date condition.
            if (p.Get("filter_date").Value == "0")
            {
                s.AppendLine("AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search string adds nothing, so the page is not limited to rows
                // containing an empty substring.
                if (p.Get("filter_search_text").Value != "")
                {
                    // The text is matched as a LIKE substring against the depot code and name, the
                    // order id, the resolved retail/borrow/indent code, the outstock code and
                    // comment, and the receiver name or mobile in u_logistics rows whose code
                    // equals the outstock's order_id. % and _ typed by the user act as LIKE
                    // wildcards.
                    s.AppendLine(@"
AND(b.depotid LIKE '%'+@filter_search_text+'%'
    OR b.s_name LIKE '%'+@filter_search_text+'%'
    OR a.order_id LIKE '%'+@filter_search_text+'%'
    OR CAST(CASE WHEN ISNULL(c.code, '') != '' THEN c.code
				 WHEN ISNULL(d.code, '') != '' THEN d.code
				 WHEN ISNULL(e.code, '') != '' THEN e.code 
		    END AS VARCHAR(100)) LIKE '%'+@filter_search_text+'%'
    OR a.id IN (
        SELECT t2.id
        FROM dbo.u_logistics AS t1
        INNER JOIN u_orderoutstock AS t2 ON t1.code = t2.order_id
        WHERE t1.get_name LIKE '%'+@filter_search_text+'%' OR t1.get_mobile LIKE '%'+@filter_search_text+'%')
    OR a.code LIKE '%'+@filter_search_text+'%'
    OR a.comment LIKE '%'+@filter_search_text+'%'
)");
                }
            }

            // PageExecTempTable receives the finished SQL, and then pt.MainTempTable names the
            // table holding the current page. The second batch below depends on that name.
            pt.Sql = s.ToString();
            // PrimaryKey carries the sort text cr_date desc, code. The final read keeps that order
            // through sys_row_number.
            pt.PrimaryKey = "cr_date desc,code";
            ((DbFactory)db).PageExecTempTable(pt, new
            {
                filter_depot = p.Depot_Id,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parent_id = p.Parent_Id,
                d_type = p.Get("filter_custom2").Value
            });

            // The second batch works on the page's temp table, so the lookups run only for the
            // page's rows instead of the whole filtered set.
            StringBuilder x = new StringBuilder();
            // The state updates run in a fixed order, and a later one overwrites an earlier one.
            // For example, an outstock with one confirmed online order and one pending one is set
            // to 2, then to 1. If the pending one has states -1 instead, it ends at 3. Rows with
            // their own states -1 or -2, and rows with no online order, keep their stored value.
            // The commented-out block never runs.
            x.AppendLine(@"
--已完成单据
UPDATE a SET a.states = 2
FROM " + pt.MainTempTable + @" AS a
INNER JOIN (
	SELECT t1.outstockorder_id AS id FROM dbo.u_order_online AS t1 WHERE ISNULL(t1.sure, 0) = 1 OR ISNULL(t1.states, 0) = -2
) AS b ON a.id = b.id
WHERE ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2

--未完成单据
UPDATE a SET a.states = 1
FROM " + pt.MainTempTable + @" AS a
INNER JOIN (
	SELECT t1.outstockorder_id AS id FROM dbo.u_order_online AS t1 WHERE ISNULL(t1.sure ,0) = 0 AND ISNULL(t1.out_sure ,0) != 1 AND ISNULL(states,0) != -2
) AS b ON a.id = b.id
WHERE ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2

----已退回
--UPDATE a SET a.states = 4
--FROM " + pt.MainTempTable + @" AS a
--INNER JOIN (
--	  SELECT t1.outstockorder_id AS id 
--	  FROM dbo.u_order_online AS t1 
--	  WHERE ISNULL(t1.sure ,0) != 0 AND ISNULL(t1.out_sure ,0) = 1 AND ISNULL(states,0) != -2
--) AS b ON a.id = b.id
--WHERE ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2

--异常单据
UPDATE a SET a.states = 3
FROM " + pt.MainTempTable + @" AS a
INNER JOIN (
    SELECT t1.outstockorder_id AS id 
    FROM dbo.u_order_online AS t1 
    WHERE ISNULL(t1.states ,0) = -1 OR (ISNULL(t1.out_sure ,0) = 1 AND ISNULL(t1.states ,0) != -2)
) AS b ON a.id = b.id
WHERE ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2

--数量
UPDATE a SET a.znums = b.znums,a.xpsums = b.xpsums,a.spsums = b.spsums,a.fcalcsums = b.fcalcsums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.nums) AS znums,SUM(t1.nums * t1.x_price) AS xpsums,SUM(t1.nums * t1.s_price) AS spsums,SUM(t1.fcalcsums) AS fcalcsums
    FROM u_orderoutstocksub AS t1
    INNER JOIN " + pt.MainTempTable + @" AS t2 ON t1.code = t2.id 
    GROUP BY t1.code
) AS b ON a.id = b.code

--会员id
UPDATE a SET a.vipuser_id = b.vipuser_id
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_order AS b ON a.order_id = b.id

--会员卡号、会员名称
UPDATE a SET a.vipcode = b.vipcode,a.vipname = b.name
FROM " + pt.MainTempTable + @" AS a
LEFT JOIN dbo.vip_user AS b ON a.vipuser_id = b.id

--物流信息
UPDATE a SET a.get_mobile = b.get_mobile,a.get_name = b.get_name,a.get_province = b.get_province,
             a.get_city = b.get_city,a.get_region = b.get_region,a.get_address = b.get_address
FROM " + pt.MainTempTable + @" AS a
LEFT JOIN dbo.u_logistics AS b ON a.order_id = b.code

SELECT a.*
FROM " + pt.MainTempTable + @" AS a
ORDER BY a.sys_row_number");
            // The batch has no parameters, because the temp table name is concatenated into the
            // text. pt.Data receives the rows of the final SELECT.
            pt.Data = ((DbFactory)db).Query(x.ToString(), null);
            return pt;
        }

        /// <summary>
        /// 查询线上门店订单追踪列表-明细-销售明细
        /// </summary>
        public DbArray QueryOnLineOrderRouteSubSell(DbBase db, string id, CloudParamEntity p)
        {
            // The method lists the online orders created for one outstock, with shipping details
            // and the business document each produced.
            StringBuilder s = new StringBuilder();
            // The INNER JOINs to b_depot drop an online order whose sending or receiving depot row
            // is missing. cz_id links to a previous online order, whose code becomes
            // old_orderonline_id. Each IF OBJECT_ID drop lets the batch run again on a connection
            // that still holds the temp tables. The clothing codes are joined with FOR XML PATH,
            // and STUFF removes the leading comma: ',A1,B2' becomes 'A1,B2'. Of the six document
            // lookups, a later match overwrites an earlier one, so a match on bill wins over a
            // match on cz_id.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT a.id,
       CASE WHEN ISNULL(a.d_type, 0) = 0 THEN '缺货'
            WHEN ISNULL(a.d_type, 0) = 1 THEN '借货'
            WHEN ISNULL(a.d_type, 0) = 2 THEN '补货'
       END AS d_type_name,
       a.code,a.states,a.chk_sure,a.sure,a.out_sure,a.d_type,c.depotid AS setdepotid,
       c.s_name AS setdepot_name,d.depotid,d.s_name AS depot_name,a.next_sell_code,
       a.comment,i.exp_name,i.exp_number,i.exp_extra,i.exp_weight,k.code AS old_orderonline_id,
       a.cr_date,CAST(NULL AS VARCHAR(100)) AS bill_type,CAST(NULL AS VARCHAR(100)) AS bill_code,
       CAST(NULL AS VARCHAR(500)) AS clothingids
INTO #temp_data
FROM dbo.u_order_online AS a
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
LEFT JOIN dbo.u_logistics AS i ON a.id = i.code
LEFT JOIN dbo.u_order_online AS k ON a.cz_id = k.id
WHERE a.outstockorder_id = @id

IF OBJECT_ID('tempdb..#temp_clothings') <> 0 DROP TABLE #temp_clothings
SELECT t1.id,t3.clothingid
INTO #temp_clothings
FROM #temp_data AS t1
INNER JOIN dbo.u_ordersub_online AS t2 ON t1.id = t2.code
INNER JOIN dbo.b_clothing AS t3 ON t2.clothing_id = t3.id 
GROUP BY t1.id,t3.clothingid

--款式编号
UPDATE a SET a.clothingids = b.clothingids
FROM #temp_data AS a
INNER JOIN (
	SELECT a.id,
		   STUFF((SELECT ',' + t1.clothingid
				  FROM #temp_clothings AS t1
				  WHERE t1.id = a.id for xml path('')),1,1,'') AS clothingids
    FROM #temp_data as a 
    GROUP BY a.id
) AS b ON a.id = b.id

--更新业务单据
UPDATE a SET a.bill_type = '商品发货单',a.bill_code = b.code
FROM #temp_data AS a
INNER JOIN dbo.u_sell AS b (NOLOCK) ON a.code = b.cz_id

UPDATE a SET a.bill_type = '同区调拨单',a.bill_code = b.code
FROM #temp_data AS a
INNER JOIN dbo.u_move AS b (NOLOCK) ON a.code = b.cz_id

UPDATE a SET a.bill_type = '跨区调拨单',a.bill_code = b.code
FROM #temp_data AS a
INNER JOIN dbo.u_msell AS b (NOLOCK) ON a.code = b.cz_id

--更新业务单据
UPDATE a SET a.bill_type = '商品发货单',a.bill_code = b.code
FROM #temp_data AS a
INNER JOIN dbo.u_sell AS b (NOLOCK) ON a.code = b.bill

UPDATE a SET a.bill_type = '同区调拨单',a.bill_code = b.code
FROM #temp_data AS a
INNER JOIN dbo.u_move AS b (NOLOCK) ON a.code = b.bill

UPDATE a SET a.bill_type = '跨区调拨单',a.bill_code = b.code
FROM #temp_data AS a
INNER JOIN dbo.u_msell AS b (NOLOCK) ON a.code = b.bill

SELECT * 
FROM #temp_data AS a
ORDER BY a.cr_date");
            // Only @id is read by the batch. It is the outstock id matched against
            // outstockorder_id.
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id,
                filter_depot = p.Depot_Id
            });
        }

        /// <summary>
        /// 查询线上门店订单追踪列表-明细-销售明细-明细
        /// </summary>
        public DbArray QueryOnLineOrderRouteSubSellSub(DbBase db, string id, CloudParamEntity p)
        {
            // The method returns one line per clothing of a single online order.
            StringBuilder s = new StringBuilder();
            // Lines are grouped by clothing_id. MAX wraps the code, style, color and size columns
            // so they can be selected with that grouping. Quantities are summed, so two lines of
            // the same clothing with 1 and 2 give 3. Sorting uses the size showorder before
            // sizeid.
            s.AppendLine(@"
SELECT b.clothing_id,MAX(e.clothingid) AS clothingid,MAX(f.styleid) AS styleid,MAX(f.s_name) AS style_name,MAX(g.colorid) AS colorid,MAX(g.colorname) AS color_name,MAX(h.sizeid) AS sizeid,SUM(b.nums) AS nums
FROM dbo.u_ordersub_online AS b
INNER JOIN dbo.b_clothing AS e ON b.clothing_id = e.id
INNER JOIN dbo.b_style AS f ON f.id = e.style_id
INNER JOIN dbo.b_color AS g ON g.id = e.color_id
INNER JOIN dbo.b_size AS h ON h.id = e.size_id
WHERE b.code = @id
GROUP BY b.clothing_id
ORDER BY MAX(f.styleid),MAX(g.colorid),MAX(h.showorder),MAX(h.sizeid)");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id,
                filter_depot = p.Depot_Id
            });
        }

        /// <summary>
        /// 查询线上门店订单追踪列表-明细-商品明细
        /// </summary>
        public DbArray QueryOnLineOrderRouteSub(DbBase db, string id, CloudParamEntity p)
        {
            // The method lists one outstock's detail lines per clothing and shows how much of each
            // the online orders have shipped.
            StringBuilder s = new StringBuilder();
            // The MAX, AVG and SUM in the grouped query keep per-clothing columns while folding
            // duplicate lines: x_price takes the largest price, discount and s_price are averaged,
            // and amounts are summed. k_nums starts as NULL, so its SUM stays NULL. The image
            // falls back from the style image to the style-color image. sell_nums stays 0 for
            // clothing that no online order with sure > 0 and states = 2 contains, because the
            // update uses an INNER JOIN.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.depot_id,b.clothing_id,b.nums,b.x_price,b.discount,
       b.s_price,b.x_price * b.nums AS xpsums,b.s_price * b.nums AS spsums,b.fcalcsums,NULL AS k_nums
INTO #temp
FROM dbo.u_orderoutstock AS a 
INNER JOIN dbo.u_orderoutstocksub AS b ON a.id = b.code
WHERE a.id = @id

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.id AS clothing_id,
	   MAX(b.clothingid) AS clothingid,
	   MAX(c.styleid) AS styleid,
	   MAX(c.s_name) AS style_name,
	   MAX(ISNULL(c.image_url, f.image_url)) AS image_url,
	   MAX(d.colorid) AS colorid,
	   MAX(d.colorname) AS color_name,
       MAX(e.sizeid) AS sizeid,
	   MAX(e.showorder) AS showorder,
	   SUM(a.nums) AS nums,
	   0 AS sell_nums,
	   MAX(a.x_price) AS x_price,
	   AVG(a.discount) AS discount,
	   AVG(a.s_price) AS s_price,
	   SUM(a.xpsums) AS xpsums,
	   SUM(a.spsums) AS spsums,
	   SUM(a.fcalcsums) AS fcalcsums,
	   SUM(a.k_nums) AS k_nums
INTO #temp_main
FROM #temp as a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
LEFT JOIN dbo.b_stylesubc AS f ON b.style_id = f.style_id AND b.color_id = f.color_id
GROUP BY b.id

--更新发货数量
UPDATE a SET a.sell_nums = b.sell_nums
FROM #temp_main AS a
INNER JOIN (
	SELECT t2.clothing_id,SUM(t2.nums) AS sell_nums 
	FROM dbo.u_order_online AS t1
	INNER JOIN dbo.u_ordersub_online AS t2 ON t1.id = t2.code
	WHERE t1.sure > 0 AND t1.states = 2 AND t1.outstockorder_id = @id
	GROUP BY t2.clothing_id
) AS b ON a.clothing_id = b.clothing_id

SELECT * 
FROM #temp_main
ORDER BY styleid,colorid,showorder,sizeid");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id,
                filter_depot = p.Depot_Id
            });
        }

        /// <summary>
        /// 根据商品明细查询线上门店订单追踪列表-明细-销售明细-明细
        /// </summary>
        public DbArray QueryOnLineOrderRouteSubSellSubByCode(DbBase db, string id, string clothing_id, CloudParamEntity p)
        {
            // The method breaks the shipped quantity of one clothing in one outstock down by
            // online order code.
            StringBuilder s = new StringBuilder();
            // Only online orders with sure > 0 and states = 2 count, which is the same condition
            // that fills sell_nums in the product detail. Each code gets its summed quantity and
            // latest sure_date.
            s.AppendLine(@"
SELECT t1.code,SUM(t2.nums) AS nums,MAX(sure_date) AS sure_date
FROM dbo.u_order_online AS t1
INNER JOIN dbo.u_ordersub_online AS t2 ON t1.id = t2.code
WHERE t1.sure > 0 AND t1.states = 2 AND t1.outstockorder_id = @id AND t2.clothing_id = @clothing_id
GROUP BY t1.code");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id,
                clothing_id,
                filter_depot = p.Depot_Id
            });
        }

        /// <summary>
        /// 查询线上门店订单追踪列表-日志
        /// </summary>
        public DbArray QueryOnLineOrderRouteLog(DbBase db, string id)
        {
            // The method returns the route log of one outstock, newest first, with the outstock
            // and online order codes beside each entry.
            StringBuilder s = new StringBuilder();
            // Both derived tables are filtered by @id before being joined, and the LEFT JOINs keep
            // log rows that have no match. A log row appears once for each u_retail row sharing
            // the outstock's order_id.
            s.AppendLine(@"
SELECT a.id,route_date,route_success,route_message,b.code AS stock_code,b.retail_code,c.code AS online_code,c.setdepotid,c.setdepot_name,c.depotid,c.depot_name
FROM s_route_log AS a
LEFT JOIN (
	SELECT t1.id,t1.code,t2.code AS retail_code
	FROM dbo.u_orderoutstock AS t1 (NOLOCK)
	INNER JOIN dbo.u_retail AS t2 (NOLOCK) ON t1.order_id = t2.order_id
	WHERE t1.id = @id
) AS b ON a.outstockorder_id = b.id
LEFT JOIN (
	SELECT k1.id,k1.code,k2.depotid AS setdepotid,k2.s_name AS setdepot_name,k3.depotid,k3.s_name AS depot_name
	FROM dbo.u_order_online AS k1 (NOLOCK)
	INNER JOIN dbo.b_depot AS k2 ON k1.setdepot_id = k2.id
	INNER JOIN dbo.b_depot AS k3 ON k1.depot_id = k3.id
	WHERE k1.outstockorder_id = @id
) AS c ON a.orderonline_id = c.id
WHERE a.outstockorder_id = @id
ORDER BY route_date DESC");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 查询线上门店订单发货追踪列表-日志
        /// </summary>
        public DbArray QueryOnLineOrderSellRouteLog(DbBase db, string id)
        {
            // The method runs the same SQL text as the outstock route log query above.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT a.id,route_date,route_success,route_message,b.code AS stock_code,b.retail_code,c.code AS online_code,c.setdepotid,c.setdepot_name,c.depotid,c.depot_name
FROM s_route_log AS a
LEFT JOIN (
	SELECT t1.id,t1.code,t2.code AS retail_code
	FROM dbo.u_orderoutstock AS t1 (NOLOCK)
	INNER JOIN dbo.u_retail AS t2 (NOLOCK) ON t1.order_id = t2.order_id
	WHERE t1.id = @id
) AS b ON a.outstockorder_id = b.id
LEFT JOIN (
	SELECT k1.id,k1.code,k2.depotid AS setdepotid,k2.s_name AS setdepot_name,k3.depotid,k3.s_name AS depot_name
	FROM dbo.u_order_online AS k1 (NOLOCK)
	INNER JOIN dbo.b_depot AS k2 ON k1.setdepot_id = k2.id
	INNER JOIN dbo.b_depot AS k3 ON k1.depot_id = k3.id
	WHERE k1.outstockorder_id = @id
) AS c ON a.orderonline_id = c.id
WHERE a.outstockorder_id = @id
ORDER BY route_date DESC");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 查询线上门店订单发货追踪列表-日志
        /// </summary>
        public DbArray QueryOnLineOrderSellRouteSellLog(DbBase db, string id)
        {
            // The method returns the route log entries of a single online order, newest first.
            StringBuilder s = new StringBuilder();
            // The WHERE on a.orderonline_id decides which rows are returned. The derived table c
            // contributes no columns to the result.
            s.AppendLine(@"
SELECT a.id,route_date,route_success,route_message
FROM s_route_log AS a
LEFT JOIN (
	SELECT k1.id
	FROM dbo.u_order_online AS k1
	INNER JOIN dbo.b_depot AS k2 ON k1.setdepot_id = k2.id
	INNER JOIN dbo.b_depot AS k3 ON k1.depot_id = k3.id
	WHERE k1.id = @id
) AS c ON a.orderonline_id = c.id
WHERE a.orderonline_id = @id
ORDER BY a.route_date DESC");
            // Only @id is bound, and it is compared with orderonline_id.
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 查询线上门店订单列表
        /// </summary>
        public DbPageTable QueryOnLineOrder(DbBase db, DbPageTable pt, CloudParamEntity p, string temp_bill)
        {
            // The method builds a paged list of online orders, using the same two-phase paging as
            // the outstock list: filter first, then fill the placeholder columns for the page.
            StringBuilder s = new StringBuilder();
            // a.states != -1 also drops rows whose states is NULL, because a comparison with NULL
            // is not true. selltype is one label for d_type 0 and another for every other value.
            // The LEFT JOINs keep orders whose depot rows are missing, until a filter on b or c
            // removes them.
            s.AppendLine(@"
SELECT a.id,
       CASE WHEN ISNULL(a.d_type, 0) = 0 THEN '缺货'
            WHEN ISNULL(a.d_type, 0) = 1 THEN '借货'
            WHEN ISNULL(a.d_type, 0) = 2 THEN '补货'
       END AS d_type_name,
       CASE WHEN ISNULL(a.d_type, 0) = 0 THEN '缺货订单' ELSE '线上订单' END AS selltype,
       a.order_id,a.cr_date,a.code,b.depotid AS setdepotid,b.s_name AS setdepot_name,    
       c.depotid AS depotid,c.s_name AS depot_name,CAST(NULL AS BIGINT) AS vipuser_id,
       CAST(NULL AS INT) AS znums,CAST(NULL AS INT) AS d_znums,
       CAST(NULL AS VARCHAR(800)) AS vipcode,CAST(NULL AS VARCHAR(800)) AS vipname,
       CAST(NULL AS VARCHAR(800)) AS get_mobile,CAST(NULL AS VARCHAR(800)) AS get_name,
       CAST(NULL AS VARCHAR(800)) AS get_province,CAST(NULL AS VARCHAR(800)) AS get_city,
       CAST(NULL AS VARCHAR(800)) AS get_region,CAST(NULL AS VARCHAR(800)) AS get_address,
       CAST(NULL AS VARCHAR(800)) AS exp_name,CAST(NULL AS VARCHAR(800)) AS exp_number,
       CAST(NULL AS VARCHAR(800)) AS exp_weight,CAST(NULL AS NUMERIC(18, 2)) AS st_longitude,
       CAST(NULL AS NUMERIC(18, 2)) AS st_latitude,CAST(NULL AS NUMERIC(12, 2)) AS exp_extra,
       CAST(NULL AS VARCHAR(100)) AS bill_type,CAST(NULL AS VARCHAR(100)) AS bill_code 
FROM dbo.u_order_online AS a
LEFT JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
LEFT JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE a.states != -1");
            // U1 and U2 scope on both sides: p.GetSetdpt on the sending depot and p.GetGetdpt on
            // the receiving depot. Each helper's first argument is 1 when its filter parameter is
            // present.
            if (p.UserType == EnumUserType.U1)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    s.AppendFormat(" AND EXISTS({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    s.AppendFormat(" AND EXISTS({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.CheckParameter("filter_getdpt"))
                {
                    s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            else if (p.UserType == EnumUserType.U2)
            {
                // Here b is the sending depot. Requiring its parentid also removes orders whose
                // sending depot row is missing, even though the join is a LEFT JOIN.
                s.AppendLine(" AND b.parentid = @parent_id");
                if (p.CheckParameter("filter_setdpt"))
                {
                    s.AppendFormat(" AND EXISTS({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    s.AppendFormat(" AND EXISTS({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.CheckParameter("filter_getdpt"))
                {
                    s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    s.AppendFormat(" AND EXISTS({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            else if (p.UserType == EnumUserType.U3)
            {
                // U3 users see online orders that their own depot sends.
                s.AppendLine("AND setdepot_id = @filter_depot");
            }

            if (p.CheckParameter("filter_states"))
            {
                // States "3" and "4" are exclusive tests. The other values fall into the block
                // below, where a value outside "0" to "2" adds nothing.
                if (p.Get("filter_states").Value == "3")//异常订单
                {
                    s.AppendLine("AND ISNULL(a.out_sure,0) = 1AND ISNULL(a.states, 0) != -2");
                }
                else if (p.Get("filter_states").Value == "4")//已取消
                {
                    // State "4" keeps cancelled orders, the rows with states -2.
                    s.AppendLine("AND ISNULL(a.states,0) = -2");
                }
                else
                {
                    if (p.Get("filter_states").Value == "0")//未确认
                    {
                        // State "0" keeps orders that are not cancelled, not returned (out_sure 0)
                        // and not yet checked (chk_sure 0).
                        s.AppendLine("AND ISNULL(a.states,0) != -2 AND ISNULL(a.out_sure,0) = 0 AND ISNULL(a.chk_sure,0) = 0");
                    }
                    if (p.Get("filter_states").Value == "1")//未发货
                    {
                        // State "1" keeps orders that are checked (chk_sure > 0) but not yet
                        // confirmed (sure 0), and that are not cancelled or returned.
                        s.AppendLine("AND ISNULL(a.states,0) != -2 AND ISNULL(a.out_sure,0) = 0 AND ISNULL(a.chk_sure,0) > 0 AND ISNULL(a.sure,0) = 0");
                    }
                    if (p.Get("filter_states").Value == "2")//已发货
                    {
                        // State "2" keeps an order when its code appears in the bill column of the
                        // caller-named temp_bill table. That table must exist on the same
                        // connection before this query runs.
                        s.AppendLine("AND (EXISTS(SELECT TOP 1 1 FROM " + temp_bill + " AS t1 (NOLOCK) WHERE t1.bill = a.code))");
                    }
                }
            }

            // This works like the outstock style filter, but on online order lines. The derived
            // table alias b hides the sending depot alias inside the EXISTS.
            if (p.CheckParameter("filter_style"))
            {
                s.AppendLine($@"
AND EXISTS(
   SELECT TOP 1 1 
   FROM (
       SELECT k1.code 
       FROM dbo.u_ordersub_online AS k1 
       INNER JOIN dbo.b_clothing AS k2 ON k1.clothing_id = k2.id WHERE EXISTS({p.GetStyle(1, "k2.style_id")})
   ) AS b WHERE b.code = a.id
)");
            }

            if (p.CheckParameter("filter_custom2"))
            {
                s.AppendLine("AND ISNULL(a.d_type, 0) = @d_type");
            }

            // filter_date picks the date column: "0" is cr_date, "1" chk_date, "2" sure_date and
            // "3" out_date. Any other value, or an absent filter, adds no range.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine("AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine("AND a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "3")
                {
                    s.AppendLine("AND a.out_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    // The search covers the code and name of both depots, the order id, the
                    // order's own code and comment, and the receiver name or mobile in u_logistics
                    // rows whose code equals the order's order_id.
                    s.AppendLine(@"
AND(b.depotid LIKE '%'+@filter_search_text+'%'
    OR b.s_name LIKE '%'+@filter_search_text+'%'
    OR c.depotid LIKE '%'+@filter_search_text+'%'
    OR c.s_name LIKE '%'+@filter_search_text+'%'
    OR a.order_id LIKE '%'+@filter_search_text+'%'
    OR a.id IN (
        SELECT t2.id
        FROM dbo.u_logistics AS t1
        INNER JOIN u_order_online AS t2 ON t1.code = t2.order_id
        WHERE t1.get_name LIKE '%'+@filter_search_text+'%' OR t1.get_mobile LIKE '%'+@filter_search_text+'%')
    OR a.code LIKE '%'+@filter_search_text+'%'
    OR a.comment LIKE '%'+@filter_search_text+'%'
)");
                }
            }

            pt.Sql = s.ToString();
            // Results are sorted newest first by cr_date, with code breaking ties.
            pt.PrimaryKey = "cr_date DESC,code";
            ((DbFactory)db).PageExecTempTable(pt, new
            {
                filter_depot = p.Depot_Id,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parent_id = p.Parent_Id,
                d_type = p.Get("filter_custom2").Value
            });

            // This batch fills the page's placeholder columns and joins the page back to
            // u_order_online for the full order rows.
            StringBuilder x = new StringBuilder();
            // In the document lookups, a later match overwrites an earlier one, so a bill match
            // wins over a cz_id match. d_znums sums the scanned quantities in u_tmtake. Logistics
            // are applied twice: first the order-level row matched on order_id, then the row
            // matched on the online order id. The second overwrites name, mobile and express
            // fields but leaves province, city, address and coordinates from the first. The final
            // SELECT returns a.* from u_order_online plus the computed columns of tb, in page
            // order.
            x.AppendLine(@"
--更新业务单据
UPDATE a SET a.bill_type = '商品发货单',a.bill_code = b.code
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_sell AS b (NOLOCK) ON a.code = b.cz_id

UPDATE a SET a.bill_type = '同区调拨单',a.bill_code = b.code
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_move AS b (NOLOCK) ON a.code = b.cz_id

UPDATE a SET a.bill_type = '跨区调拨单',a.bill_code = b.code
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_msell AS b (NOLOCK) ON a.code = b.cz_id

--更新业务单据
UPDATE a SET a.bill_type = '商品发货单',a.bill_code = b.code
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_sell AS b (NOLOCK) ON a.code = b.bill

UPDATE a SET a.bill_type = '同区调拨单',a.bill_code = b.code
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_move AS b (NOLOCK) ON a.code = b.bill

UPDATE a SET a.bill_type = '跨区调拨单',a.bill_code = b.code
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_msell AS b (NOLOCK) ON a.code = b.bill

--数量
UPDATE a SET a.znums = b.znums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.nums) AS znums
    FROM u_ordersub_online AS t1
    INNER JOIN " + pt.MainTempTable + @" AS t2 ON t1.code = t2.id 
    GROUP BY t1.code
) AS b ON a.id = b.code

--扫描数量
UPDATE a SET a.d_znums = b.d_nums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.d_nums) AS d_nums
    FROM u_tmtake AS t1
    INNER JOIN " + pt.MainTempTable + @" AS t2 ON t1.code = t2.id 
    GROUP BY t1.code
) AS b ON a.id = b.code

--会员id
UPDATE a SET a.vipuser_id = b.vipuser_id
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_order AS b ON a.order_id = b.id

--会员卡号、会员名称
UPDATE a SET a.vipcode = b.vipcode,a.vipname = b.name
FROM " + pt.MainTempTable + @" AS a
LEFT JOIN dbo.vip_user AS b ON a.vipuser_id = b.id

--物流信息(订单物流信息)
UPDATE a SET a.get_mobile = b.get_mobile,a.get_name = b.get_name,a.get_province = b.get_province,
             a.get_city = b.get_city,a.get_region = b.get_region,a.get_address = b.get_address,
             a.exp_name = b.exp_name,a.exp_number = b.exp_number,a.exp_weight = b.exp_weight,
             a.exp_extra = b.exp_extra,a.st_longitude = b.st_longitude,a.st_latitude = b.st_latitude
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_logistics AS b ON a.order_id = b.code

--物流信息(发货单物流信息)
UPDATE a SET a.get_mobile = b.get_mobile,a.get_name = b.get_name,
             a.exp_name = b.exp_name,a.exp_number = b.exp_number,a.exp_weight = b.exp_weight,
             a.exp_extra = b.exp_extra
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.u_logistics AS b ON a.id = b.code

SELECT a.*,tb.bill_type,tb.bill_code,
       tb.d_type_name,tb.setdepotid,tb.setdepot_name,tb.depotid,tb.depot_name,tb.selltype,
       tb.znums,tb.d_znums,tb.vipcode,tb.vipname,tb.get_mobile,tb.get_name,tb.get_province,
       tb.get_city,tb.get_region,tb.get_address,tb.exp_name,tb.exp_number,tb.exp_weight,tb.exp_extra
FROM " + pt.MainTempTable + @" AS tb
LEFT JOIN dbo.u_order_online AS a ON tb.id = a.id
ORDER BY tb.sys_row_number");
            // The batch is self-contained text with the temp table name inlined, so it takes no
            // parameters.
            pt.Data = ((DbFactory)db).Query(x.ToString(), null);
            return pt;
        }

        /// <summary>
        /// 查询线上门店订单列表-明细-商品明细
        /// </summary>
        public DbArray QueryOnLineOrderSub(DbBase db, string id)
        {
            // The method lists one online order's lines with the sending depot's stock for each
            // clothing.
            StringBuilder s = new StringBuilder();
            // Stock is read from b_stock for the order's setdepot_id. k_nums stays NULL for
            // clothing with no stock row. Each order line keeps its own row; lines are not grouped
            // here. The image falls back from the style image to the style-color image.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT b.id,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,NULL AS k_nums
INTO #temp
FROM dbo.u_order_online AS a 
INNER JOIN dbo.u_ordersub_online AS b ON a.id = b.code
WHERE a.id = @id

--更新库存
UPDATE a SET a.k_nums = b.k_num
FROM #temp a
INNER JOIN dbo.b_stock AS b(nolock) ON a.setdepot_id = b.depot_id AND a.clothing_id = b.clothing_id

SELECT b.id,a.clothing_id,b.clothingid,c.styleid,c.s_name AS style_name,d.colorid,d.colorname AS color_name,
	   e.sizeid,a.nums,a.k_nums,ISNULL(c.image_url, f.image_url) AS image_url
FROM #temp as a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
LEFT JOIN dbo.b_stylesubc AS f ON b.style_id = f.style_id AND b.color_id = f.color_id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid");
            // @id is the online order id.
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 保存线上订单日志
        /// </summary>
        public void AddOnLineOrderLog(DbBase db, object data)
        {
            StringBuilder s = new StringBuilder();
            // The data object must supply all six named parameters. The row is inserted as given,
            // with no defaults filled in.
            s.AppendLine(@"
INSERT INTO dbo.u_orderlog_online(id,code,op_people,op_name,op_date,comment)
SELECT @id,@code,@op_people,@op_name,@op_date,@comment");
            ((DbFactory)db).Execute(s.ToString(), data);
        }

        /// <summary>
        /// 查询线上门店订单列表-明细-分摊
        /// </summary>
        public DbArray QueryOnLineOrderSkfs(DbBase db, string id)
        {
            // The method returns the allocation rows of one online order.
            StringBuilder s = new StringBuilder();
            // The INNER JOIN to view_skfs2 drops allocation rows whose skfs_id has no match in the
            // view, which also supplies the lookid code and name.
            s.AppendLine(@"
SELECT a.id,a.code,a.skfs_id,b.lookid AS skfs_code,b.name AS skfs_name,a.sums,a.comment,a.cr_name,a.cr_date,a.byfcalc
FROM dbo.u_orderskfs_online AS a
INNER JOIN view_skfs2 AS b ON a.skfs_id = b.id
WHERE a.code = @id");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 查询线上门店订单列表-日志
        /// </summary>
        public DbArray QueryOnLineOrderLog(DbBase db, string id)
        {
            StringBuilder s = new StringBuilder();
            // There is no ORDER BY, so the order of the returned log rows is left to the server.
            s.AppendLine(@"
SELECT a.id,code,a.op_people,a.op_name,a.op_date,a.comment 
FROM u_orderlog_online AS a 
WHERE a.code = @id");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 线上门店订单提醒
        /// </summary>
        public void NoticeOnLineOrder(DbBase db, object data, object @where)
        {
            ((DbFactory)db).Update("u_order_online", data, @where);
        }

        /// <summary>
        /// 检查线上门店订单追踪
        /// </summary>
        public DbObject ChkOnLineOrderRoute(DbBase db, string id)
        {
            // This computes the tracking state of a single outstock. It works like the page update
            // in the outstock list, but with different tests. "Completed" needs a confirmed online
            // order that was not returned, or a cancelled one. "Failed" is only states -1, so a
            // returned order alone leaves state 1. The later update overwrites the earlier, and
            // own states -1 or -2 are kept. #temp is empty when no outstock has the id.
            return ((DbFactory)db).QueryItem(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT id,ISNULL(states,0) AS states,depot_id
INTO #temp
FROM dbo.u_orderoutstock 
WHERE id = @id

--已完成单据
UPDATE a SET a.states = 2
FROM #temp AS a
INNER JOIN (
	SELECT t1.outstockorder_id AS id
	FROM dbo.u_order_online AS t1 
	WHERE (ISNULL(t1.sure ,0) = 1 AND ISNULL(t1.out_sure ,0) != 1) OR ISNULL(states,0) = -2
) AS b ON a.id = b.id
WHERE ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2

--未完成单据
UPDATE a SET a.states = 1
FROM #temp AS a
INNER JOIN (
	SELECT t1.outstockorder_id AS id
	FROM dbo.u_order_online AS t1 
	WHERE ISNULL(t1.sure ,0) = 0 AND ISNULL(t1.out_sure ,0) != 1 AND ISNULL(states,0) != -2
) AS b ON a.id = b.id
WHERE ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2

--异常单据
UPDATE a SET a.states = 3
FROM #temp AS a
INNER JOIN (
	SELECT t1.outstockorder_id AS id
	FROM dbo.u_order_online AS t1 
	WHERE ISNULL(t1.states ,0) = -1
) AS b ON a.id = b.id
WHERE ISNULL(a.states, 0) != -1 AND ISNULL(a.states, 0) != -2

SELECT TOP 1 * FROM #temp", new
            {
                id
            });
        }

        /// <summary>
        /// 检查线上门店订单
        /// </summary>
        public DbObject ChkOnLineOrder(DbBase db, string id)
        {
            // This returns every column of the online order with the given id.
            return ((DbFactory)db).QueryItem(@"SELECT * FROM dbo.u_order_online WHERE id = @id",
                new
                {
                    id
                });
        }

        /// <summary>
        /// 处理线上门店订单追踪
        /// </summary>
        public DbArray RefOnLineOrder(DbBase db, string id)
        {
            // The method compares the ordered and scanned quantities of one online order, per
            // clothing.
            StringBuilder s = new StringBuilder();
            // Ordered lines (d_nums 0) and u_tmtake scan rows (nums 0) are stacked with UNION ALL
            // and grouped by clothing. For example, 3 ordered and 1 scanned give cy_nums 2, and a
            // scanned clothing that was never ordered gives nums 0 and a negative cy_nums. id is
            // the largest scan row id, or a new dbo.func_id() value when the clothing has no scan.
            // clothingid is rebuilt by string concatenation, so a NULL part makes it NULL.
            s.AppendLine(@"
WITH sub AS 
(
	SELECT ISNULL(MAX(id),dbo.func_id()) AS id,code,tb.clothing_id,SUM(nums) AS nums,
			SUM(tb.d_nums) AS d_nums,MAX(update_date) AS update_date
	FROM 
	(
		SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
		FROM dbo.u_ordersub_online a 
		WHERE a.code = @id
		UNION ALL 
		SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date 
		FROM dbo.u_tmtake t1
		WHERE t1.code = @id
	) tb GROUP BY code,tb.clothing_id
)
SELECT ROW_NUMBER() OVER(ORDER BY cc.styleid,dd.colorid,ee.showorder,ee.sizeid) AS xuhao,
       aa.id,aa.code,aa.clothing_id,aa.nums,aa.d_nums,
       ISNULL(aa.nums,0)-ISNULL(aa.d_nums,0) AS cy_nums,cc.styleid,cc.s_name AS style_name,
       cc.helpid,cc.image_url,dd.colorid,dd.colorname AS color_name,ee.sizeid,
       cc.styleid+dd.colorid+ee.sizeid AS clothingid,
       cc.x_price,sp.s_name as st_supplier_name,aa.update_date
FROM sub AS aa 
LEFT JOIN dbo.b_clothing zz ON zz.id = aa.clothing_id
LEFT JOIN dbo.b_style cc ON zz.style_id=cc.id
LEFT JOIN dbo.b_color dd ON zz.color_id=dd.id
LEFT JOIN dbo.b_size ee ON zz.size_id=ee.id
LEFT JOIN dbo.b_supplier sp ON cc.supplier_id = sp.id
ORDER BY aa.code,cc.styleid,dd.colorid,ee.showorder,ee.sizeid;");
            // @id is the online order code shared by both source tables.
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 修改发货单追踪状态
        /// </summary>
        public void EditOnLineOrderRouteStates(DbBase db, object data, object @where)
        {
            ((DbFactory)db).Update("u_orderoutstock", data, @where);
        }

        /// <summary>
        /// 修改订单状态
        /// </summary>
        public void EditOnLineOrderStates(DbBase db, object data, object @where)
        {
            ((DbFactory)db).Update("u_order_online", data, @where);
        }

        /// <summary>
        /// 保存线上门店订单物流信息
        /// </summary>
        public void EditLogistics(DbBase db, object data)
        {
            ((DbFactory)db).Execute(@"
MERGE INTO dbo.u_logistics AS aa 
USING 
(
	SELECT dbo.func_id() AS id,
		   @id AS code,
		   CASE WHEN ISNULL(b.f_name,'')!='' THEN b.f_name ELSE b.s_name END AS set_company,
		   b.st_phone AS set_mobile,
		   b.st_lx_name AS set_name,
		   b.st_add AS set_address,
           c.get_id,
		   @get_mobile AS get_mobile,
		   @get_name AS get_name,
		   @get_region AS get_region,
		   @get_address AS get_address,
           @exp_name AS exp_name,
           @exp_number AS exp_number,
           @exp_weight AS exp_weight,
           @exp_extra AS exp_extra
	FROM dbo.u_order_online AS a
	INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
	LEFT JOIN dbo.u_logistics AS c ON a.order_id = c.code
    WHERE a.id = @id
) AS bb ON aa.code = @id
WHEN NOT MATCHED THEN 
INSERT(id,code,set_date,cr_date,set_company,set_mobile,set_name,set_address,get_id,get_name,get_mobile,get_region,get_address,exp_name,exp_number,exp_weight,exp_extra)
VALUES(bb.id,bb.code,GETDATE(),GETDATE(),bb.set_company,bb.set_mobile,bb.set_name,bb.set_address,bb.get_id,bb.get_name,bb.get_mobile,bb.get_region,bb.get_address,bb.exp_name,bb.exp_number,bb.exp_weight,bb.exp_extra)
WHEN MATCHED THEN UPDATE SET aa.get_id = bb.get_id,aa.get_name = bb.get_name,aa.get_mobile = bb.get_mobile,aa.get_region = bb.get_region,aa.get_address = bb.get_address,aa.exp_name = bb.exp_name,aa.exp_number = bb.exp_number,aa.exp_weight = bb.exp_weight,aa.exp_extra = bb.exp_extra;", data);
        }

        /// <summary>
        /// 查询指派人列表
        /// </summary>
        public DbArray GetEmpInfo(DbBase db, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // This returns all employees of the caller's own depot, taken from p.Depot_Id.
            s.AppendLine("SELECT * FROM dbo.b_employe WHERE depot_id = @filter_depot");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                filter_depot = p.Depot_Id
            });
        }

        /// <summary>
        /// 查询线上门店订单
        /// </summary>
        public DbObject GetOnLineOrder(DbBase db, string id)
        {
            // The method returns one online order's header with the merchant of each depot, for
            // the document-building steps.
            StringBuilder s = new StringBuilder();
            // diff_merchant compares the parentid of the sending and receiving depots. A NULL on
            // either side makes != false, so the row gets the same-side label. The INNER JOINs
            // return no row when a depot or the u_order row is missing.
            s.AppendLine(@"
SELECT a.id,a.order_id,a.code,a.setdepot_id,a.depot_id,b.merchant_id AS setmerchant_id,c.merchant_id,
	   CASE WHEN b.parentid != c.parentid THEN '不同结算方' ELSE '相同结算方' END AS diff_merchant,
       d.vipuser_id,a.comment
FROM dbo.u_order_online AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
INNER JOIN dbo.u_order AS d ON a.order_id = d.id
WHERE a.id = @id");
            return ((DbFactory)db).QueryItem(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 查询线上门店订单明细到临时表
        /// </summary>
        public void GetOnLineOrderSub(DbBase db, string id, string temp)
        {
            // The method fills the caller-named temp table that the body writers (move, msell,
            // retail, outindent, sell, inventory) read.
            StringBuilder s = new StringBuilder();
            // SELECT INTO creates the table, so a table with that name must not already exist on
            // the connection. Prices come from b_style and are averaged per clothing. discount is
            // fixed at 1 and s_price equals x_price. The column names here are the ones the body
            // writers read.
            s.AppendLine(@"
SELECT b.clothing_id,c.style_id,SUM(b.nums) AS nums,AVG(d.j_cost) AS j_cost,AVG(d.j_price) AS j_price,
       AVG(d.x_price) AS x_price,AVG(CAST(1 AS NUMERIC(18,6))) AS discount,AVG(d.x_price) AS s_price,
       MAX(a.comment) AS comment
INTO " + temp + @"
FROM dbo.u_order_online AS a
INNER JOIN dbo.u_ordersub_online AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
WHERE a.id = @id
GROUP BY b.clothing_id,c.style_id");
            ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 保存调拨单
        /// </summary>
        public void AddMove(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_move", data);
        }

        /// <summary>
        /// 保存调拨单单身
        /// </summary>
        public void AddMoveSub(DbBase db, string temp, string move_id, CloudParamEntity p)
        {
            ((DbFactory)db).Execute(@"--款式明细
INSERT INTO dbo.u_movestyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,get_x_price,get_discount,get_s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'DS'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
       MAX(a.x_price) AS get_x_price,MAX(a.discount) AS get_discount,MAX(a.s_price) AS get_s_price,MAX(a.comment) AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO dbo.u_movesub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,get_x_price,get_discount,get_s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.x_price,a.discount,a.s_price,a.comment
FROM " + temp + @" a
INNER JOIN u_movestyle b ON a.style_id=b.style_id
WHERE b.code=@code;", new
            {
                code = move_id
            });
        }

        /// <summary>
        /// 保存跨区调拨单
        /// </summary>
        public void AddMSell(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_msell", data);
        }

        /// <summary>
        /// 保存跨区调拨单单身
        /// </summary>
        public void AddMSellSub(DbBase db, string temp, string msell_id, CloudParamEntity p)
        {
            ((DbFactory)db).Execute(@"--款式明细
INSERT INTO dbo.u_msellstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,get_x_price,get_discount,get_s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'DS'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,
       MAX(a.s_price) AS s_price,MAX(a.x_price) AS get_x_price,MAX(a.discount) AS get_discount,MAX(a.s_price) AS get_s_price,
       MAX(a.comment) AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO u_msellsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,get_x_price,get_discount,get_s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.x_price,a.discount,a.s_price,a.comment
FROM " + temp + @" a
INNER JOIN u_msellstyle b ON a.style_id=b.style_id
WHERE b.code=@code;", new
            {
                code = msell_id
            });
        }

        /// <summary>
        /// 保存零售单
        /// </summary>
        public void AddRetail(DbBase db, object data_retail)
        {
            ((DbFactory)db).Insert("u_retail", data_retail);
        }

        /// <summary>
        /// 新增零售单单身
        /// </summary>
        public void InsertRetailSub(DbBase db, string temp, string retail_id, CloudParamEntity p)
        {
            ((DbFactory)db).Execute(@"--款式明细
INSERT INTO dbo.u_retailstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'DS'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       style_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
       MAX(a.comment) AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO u_retailsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,fcalcprice,fcalcsums,vipcentum,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,a.nums,a.j_cost,
       a.j_price,a.x_price,a.discount,a.s_price,
       a.s_price AS fcalcprice,a.s_price * a.nums AS fcalcsums,a.s_price * a.nums AS vipcentum,a.comment
FROM " + temp + @" a
INNER JOIN u_retailstyle b ON a.style_id=b.style_id
WHERE b.code = @code;", new
            {
                code = retail_id
            });
        }

        /// <summary>
        /// 新增零售单导购
        /// </summary>
        public void InsertRetailEmp(DbBase db, object data_emp)
        {
            ((DbFactory)db).Insert("u_retailemp", data_emp);
        }

        /// <summary>
        /// 新增零售单分摊
        /// </summary>
        public void InsertSkfs(DbBase db, string code, string cr_name, decimal sums)
        {
            // This inserts one allocation row for the retail document, taken from the view_skfs2
            // row with the fixed id shown. @sums is stored only when that row's by_def is 1;
            // otherwise sums is NULL. Nothing is inserted if the view has no such row.
            string sql = @"
INSERT INTO u_retailskfs(id,code,skfs_id,sums,cr_name,cr_date,byfcalc)
SELECT dbo.func_id(),@code,id,CASE by_def WHEN 1 THEN @sums ELSE null END,@cr_name,GETDATE(),byfcalc
FROM dbo.view_skfs2 AS a
WHERE a.id = 2001";
            ((DbFactory)db).Execute(sql, new
            {
                code,
                cr_name,
                sums
            });
        }

        /// <summary>
        /// 获得一条零售单记录
        /// </summary>
        /// <param name="db">数据库实体</param>
        /// <param name="id">零售单id</param>
        /// <returns>一条零售单记录</returns>
        public DbObject GetItem(DbFactory db, string id)
        {
            // This returns every column of the u_retail row with the given id.
            return db.QueryItem("select * from u_retail where id = @id", new
            {
                id
            });
        }

        /// <summary>
        /// 检查库存是否充足
        /// </summary>
        public bool CheckStock(DbFactory db, string id)
        {
            StringBuilder s = new StringBuilder();
            // This returns true if any SKU needs more than the depot holds. A SKU with no stock
            // row counts as zero stock.
            s.AppendLine(@"IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS nums 
INTO #temp
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
WHERE a.id = @id
GROUP BY a.depot_id,b.clothing_id

SELECT TOP 1 1
FROM #temp AS a
LEFT JOIN b_stock AS b(nolock) ON b.depot_id = a.depot_id AND b.clothing_id = a.clothing_id
WHERE ISNULL(a.nums,0) - ISNULL(b.k_num,0) > 0");
            // Quantities are summed per depot and clothing before the comparison, so lines of 2
            // and 3 of one SKU against a stock of 4 give 5 - 4 > 0 and the method returns true.
            return db.ExistsSql(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 检查会员是否存在
        /// </summary>
        public bool CheckVipUserInfo(DbBase db, string vipuser_id)
        {
            // The result is true when a vip_user row with that id exists.
            return ((DbFactory)db).ExistsSql("select top 1 1 from vip_user where id = @vipuser_id", new { vipuser_id });
        }

        /// <summary>
        /// 增加会员积分转换记录
        /// </summary>
        public void AddCentum(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_jfchange", data);
        }

        /// <summary>
        /// 增加会员积分转换记录子表
        /// </summary>
        public void AddCentumSub(DbBase db, object data)
        {
            ((DbFactory)db).Insert("vip_jfchangesub", data);
        }

        /// <summary>
        /// 更新积分转换记录
        /// </summary>
        public void UpdateVipCentum(DbBase db, string id)
        {
            ((DbFactory)db).Update("u_retailsub", new
            {
                vipcentum = 0
            }, new
            {
                id
            });
        }

        /// <summary>
        /// 保存出库订货单
        /// </summary>
        public void AddOutIndentSet(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_outindentset", data);
        }

        /// <summary>
        /// 保存出库订货单单身
        /// </summary>
        public void AddOutIndentSetSub(DbBase db, string temp, string id, CloudParamEntity p)
        {
            ((DbFactory)db).Execute(@"
--款式明细
INSERT INTO u_outindentsetstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'QH'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
       MAX(a.comment) AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO u_outindentsetsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM " + temp + @" a
INNER JOIN u_outindentsetstyle b ON a.style_id=b.style_id
WHERE b.code=@code;", new
            {
                code = id
            });
        }

        /// <summary>
        /// 获得零售单的吊牌
        /// </summary>
        public DbArray GetTmLabel(DbBase db, string id)
        {
            // SqlBuilderEntity is used instead of a plain StringBuilder because the text names a
            // table through the @@dblabel.. prefix.
            SqlBuilderEntity s = new SqlBuilderEntity((DbFactory)db);
            // The rows are the label records stored for the retail id under the fixed menu id
            // shown. tmid is returned as tmcode.
            s.AppendLine(@"
SELECT tmid AS tmcode,clothingid,clothing_id,nums
FROM @@dblabel..tm_formlist AS a
WHERE a.menuid = '2001029' AND a.code = @id");
            return s.Query(new { id });
        }

        /// <summary>
        /// 保存销售单
        /// </summary>
        public void AddSell(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_sell", data);
        }

        /// <summary>
        /// 保存销售单单身
        /// </summary>
        public void AddSellSub(DbBase db, string temp, string id, CloudParamEntity p)
        {
            ((DbFactory)db).Execute(@"
--款式明细
INSERT INTO u_sellstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'QH'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
       MAX(a.comment) AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO u_sellsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM " + temp + @" a
INNER JOIN u_sellstyle b ON a.style_id=b.style_id
WHERE b.code=@code;", new
            {
                code = id
            });
        }

        /// <summary>
        /// 保存调整单
        /// </summary>
        public void AddInventoryTz(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_inventory", data);
        }

        /// <summary>
        /// 保存调整单单身
        /// </summary>
        public void AddInventoryTzSub(DbBase db, string temp, string id, CloudParamEntity p)
        {
            ((DbFactory)db).Execute(@"
--款式明细
INSERT INTO u_inventorystyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'XS'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       style_id,-1 * SUM(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price),MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
       '零售缺货扣减' AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO u_inventorysub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,-1 * a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM " + temp + @" a
INNER JOIN u_inventorystyle b ON a.style_id=b.style_id
WHERE b.code=@code;", new
            {
                code = id
            });
        }

        /// <summary>
        /// 检查追踪我的零售订单取货登记
        /// </summary>
        public bool ChkOnLineOrderTake(DbBase db, string id)
        {
            // The result is true while the scanned quantity for an online order is still below its
            // ordered quantity.
            StringBuilder s = new StringBuilder();
            // ISNULL turns a missing sum into 0. For example, 5 ordered and 3 scanned return a
            // row, so the result is true. An order with no lines and no scans gives 0 < 0, so the
            // result is false. SELECT TOP 1 1 with only a WHERE and no FROM returns one row or
            // none.
            s.AppendLine(@"
DECLARE @d_nums INT,@znums INT
SELECT @d_nums = SUM(a.d_nums)
FROM dbo.u_tmtake AS a
WHERE a.code = @id

SELECT @znums = SUM(b.nums)
FROM dbo.u_order_online AS a
INNER JOIN u_ordersub_online AS b ON a.id = b.code 
WHERE a.id = @id

SELECT TOP 1 1
WHERE ISNULL(@d_nums, 0) < ISNULL(@znums, 0)");
            return ((DbFactory)db).ExistsSql(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 检查追踪我的零售订单物流信息
        /// </summary>
        public bool ChkOnLineOrderLogistics(DbBase db, string id)
        {
            StringBuilder s = new StringBuilder();
            // The result is true only when the logistics row for the code has an express number
            // that is not blank after trimming. A row whose number is NULL or only spaces counts
            // as missing.
            s.AppendLine(@"SELECT TOP 1 1 FROM dbo.u_logistics WHERE code = @id AND ISNULL(LTRIM(RTRIM(exp_number)) ,'') != ''");
            return ((DbFactory)db).ExistsSql(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 处理发货pda条码校验问题
        /// </summary>
        public DbArray GetValues(DbBase db, object data, CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity((DbFactory)db);
            // The method returns the label rows that match the menu, code and barcode, so the
            // caller can see whether a barcode is already recorded for that document.
            s.AppendLine(@"select * from @@dblabel..tm_formlist where menuid = @menuid and code = @code and tmid=@tmid");
            return s.Query(data);
        }

        /// <summary>
        /// 保存发货pda表
        /// </summary>
        public void AddTmList(DbBase db, object data, CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity((DbFactory)db);
            // The data object must supply each named parameter. The row goes into the tm_formlist
            // table under the @@dblabel prefix.
            s.AppendLine(@"
INSERT INTO @@dblabel..tm_formlist(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_name,cr_date)
SELECT @id,@menuid,@code,@tmid,@clothingid,@clothing_id,@nums,@cr_name,@cr_date");
            s.Execute(data);
        }

        /// <summary>
        /// 删除已保存的发货单pda表的单据记录
        /// </summary>
        public void DelTmList(DbBase db, object data, CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity((DbFactory)db);
            // This deletes every label row that matches code, barcode and menu, not just one.
            s.AppendLine("delete from @@dblabel..tm_formlist where code = @code and tmid = @tmid and menuid = @menuid;");
            s.Execute(data);
        }

        /// <summary>
        /// 查询线上门店订单列表
        /// </summary>
        public DbArray GetOnLineOrderByOrder(DbBase db, string id)
        {
            StringBuilder s = new StringBuilder();
            // The subquery finds the order_id of the given online order, and the outer query
            // returns all online orders sharing it, including that order. An unknown id makes the
            // subquery NULL, so the method returns no rows.
            s.AppendLine("SELECT * FROM dbo.u_order_online WHERE order_id = (SELECT TOP 1 order_id FROM dbo.u_order_online WHERE id = @id)");
            return ((DbFactory)db).Query(s.ToString(), new
            {
                id
            });
        }

        /// <summary>
        /// 保存线上门店订单物流信息
        /// </summary>
        public void SaveOnLineOrderLogisticsSub(DbBase db, object data)
        {
            StringBuilder s = new StringBuilder();
            // This upserts the order-level logistics row keyed on @order_id. The sender fields
            // come from the depot of the u_orderpc row with that id, and they are written only
            // when a new row is inserted. An update changes only the receiver and coordinate
            // fields. If no such u_orderpc row exists, the source is empty and nothing is written.
            s.AppendLine(@"
MERGE INTO dbo.u_logistics AS aa 
USING 
(
	SELECT dbo.func_id() AS id,
		   @order_id AS code,
		   CASE WHEN ISNULL(b.f_name,'')!='' THEN b.f_name ELSE b.s_name END AS set_company,
		   b.st_phone AS set_mobile,
		   b.st_lx_name AS set_name,
		   b.st_add AS set_address,

           @get_province AS get_province,
           @get_city AS get_city,
           @get_district AS get_district,
		   @get_region AS get_region,

           @get_id AS get_id,
		   @get_mobile AS get_mobile,
		   @get_name AS get_name,
		   @get_address AS get_address,
		   @st_longitude AS st_longitude,
		   @st_latitude AS st_latitude
	FROM dbo.u_orderpc AS a
	INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
	WHERE a.id = @order_id
) AS bb ON aa.code = bb.code
WHEN NOT MATCHED THEN 
INSERT(id,code,set_date,cr_date,set_company,set_mobile,set_name,set_address,get_id,get_name,get_mobile,get_province,get_city,get_district,get_region,get_address,st_longitude,st_latitude)
VALUES(bb.id,bb.code,GETDATE(),GETDATE(),bb.set_company,bb.set_mobile,bb.set_name,bb.set_address,bb.get_id,bb.get_name,bb.get_mobile,bb.get_province,bb.get_city,bb.get_district,bb.get_region,bb.get_address,bb.st_longitude,bb.st_latitude)
WHEN MATCHED THEN UPDATE SET aa.get_id = bb.get_id,aa.get_name = bb.get_name,aa.get_mobile = bb.get_mobile,aa.get_province = bb.get_province,aa.get_city = bb.get_city,aa.get_district = bb.get_district,aa.get_region = bb.get_region,aa.get_address = bb.get_address,aa.st_longitude = bb.st_longitude,aa.st_latitude = bb.st_latitude;");
            ((DbFactory)db).Execute(s.ToString(), data);
        }

        /// <summary>
        /// 检查源头单号是否存在占用记录
        /// </summary>
        public bool ExistsZY(DbFactory db, string bill_code)
        {
            // The result is true when any stock-share record for the source bill carries the fixed
            // reservation item name.
            return db.ExistsSql(
@"
SELECT TOP 1 1 from b_stock_share_records 
where bill_code=@bill_code AND itemname='NEXT订单-占用'", new { bill_code });
        }

        /// <summary>
        /// 检查源头单号和款号是否存在核减记录
        /// </summary>
        public bool ExistsBillAndClothingIdHJ(DbFactory db, string bill_code, string clothing_id)
        {
            // This is the same check narrowed to one clothing, using the fixed deduction item
            // name.
            return db.ExistsSql(
@"
SELECT TOP 1 1 from b_stock_share_records 
where bill_code=@bill_code AND clothing_id=@clothing_id
AND itemname='NEXT订单-核减'
", new { bill_code, clothing_id });
        }

        /// <summary>
        /// 检查源头单号和款号是否存在占用记录
        /// </summary>
        public bool ExistsBillAndClothingIdZY(DbFactory db, string bill_code, string clothing_id)
        {
            // This is the same check narrowed to one clothing, using the fixed reservation item
            // name.
            return db.ExistsSql(
@"
SELECT TOP 1 1 from b_stock_share_records 
where bill_code=@bill_code AND clothing_id=@clothing_id
AND itemname='NEXT订单-占用'
", new { bill_code, clothing_id });
        }

        /// <summary>
        /// 获取拒单店铺+款数ID
        /// </summary>
        public DbArray GetRejectItems(DbFactory db, string order_id, string outstockorder_id)
        {
            // The method returns each distinct pair of sending depot and clothing from online
            // orders of this order and outstock that were returned (out_sure = 1).
            string sql = @"

--拒单过的店铺+sku
select a.setdepot_id as depot_id,b.clothing_id
from u_order_online a inner join u_ordersub_online b on a.id=b.code
where a.order_id=@order_id and a.outstockorder_id=@outstockorder_id and isnull(a.out_sure,0)=1
group by a.setdepot_id,b.clothing_id

";
            return db.Query(sql, new { order_id, outstockorder_id });
        }

        /// <summary>
        /// 获取满足条件的所有属性店
        /// </summary>
        public DbArray GetDepots(DbFactory db)
        {
            // Candidate depots must have stock sharing on, the two ec flags set, states 1, and
            // positive coordinates. A NULL ec_next_stock counts as 1, while a NULL coordinate
            // becomes -1 and fails. st_level comes from b_looksub by the depot's level name, and
            // it is 0 when no row matches. The anonymous parameter object is empty.
            string sql = @"
IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;

--获取满足条件的店铺
select isnull(b.value_int,0) as st_level,a.st_longitude,a.st_latitude,
a.id as depot_id,a.depotid,a.s_name as depotname
into #data
from b_depot a left join b_looksub b on (a.st_level=b.name and b.code='2007')
where ISNULL(a.stock_share_flag,0)=1 
and ISNULL(a.ec_next_set, 0)=1
and ISNULL(a.ec_next_stock,1)=1
and a.states=1
and isnull(a.st_longitude,-1)>0
and isnull(a.st_latitude,-1)>0

select * from #data;
";
            return db.Query(sql, new
            {
            });
        }

        /// <summary>
        /// 获取所有属性店的库存情况
        /// </summary>
        public DbArray GetStockItems(DbFactory db, string tableName, int flag)
        {
            // The final SELECT depends on flag: 0 returns only depots that can cover the whole
            // requirement, and any other value returns every depot and clothing row.
            string select = "";
            if (flag == 0)
            {
                // A depot is dropped if, for any clothing, the required quantity exceeds its
                // p_num. For example, a depot needing 2 of A with 3 available and 1 of B with 0
                // available is excluded.
                select = @" 
select distinct a.depot_id from #data1 a
where a.depot_id not in(select aa.depot_id from #data1 aa where isnull(aa.nums,0)>isnull(aa.p_num,0)) ";
            }
            else
            {
                select = @"
select a.depot_id,a.clothing_id,a.nums,a.p_num from #data1 a
";
            }

            // Each candidate depot is paired with each required clothing (ON 1=1), using
            // quantities summed from the caller-named table after its clothingid text is mapped to
            // b_clothing ids. The MERGE copies p_num from view_b_stock, so a pair with no stock
            // row keeps 0. The text is composed with string.Format, and both placeholders are
            // filled in verbatim.
            string sql = string.Format(@"
IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;

--获取满足条件的店铺
select 
a.id as depot_id
into #data
from b_depot a
where ISNULL(a.stock_share_flag,0)=1 
and ISNULL(a.ec_next_set, 0)=1
and ISNULL(a.ec_next_stock,1)=1
and a.states=1
and isnull(a.st_longitude,-1)>0
and isnull(a.st_latitude,-1)>0

IF OBJECT_ID('tempdb..#data1')<>0 DROP TABLE #data1;
select a.*,b.clothing_id,b.nums,cast(0 as int) as p_num
into #data1
from #data a inner join 
(
    select bb.id as clothing_id,sum(CAST(aa.nums AS INT)) as nums 
    from {0} aa inner join b_clothing bb(nolock) on aa.clothingid=bb.clothingid
    group by bb.id
)b on 1=1

merge into #data1 aa
using(
    select a.depot_id,a.clothing_id,a.p_num
    from view_b_stock a 
    where exists(select 1 from #data mm where mm.depot_id=a.depot_id)
)bb on aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id
when matched then update set aa.p_num=bb.p_num;

{1}
", tableName, select);
            return db.Query(sql, new { });
        }

        /// <summary>
        /// 获取要核减的款数ID
        /// </summary>
        public DbArray GetGroupSubs(DbFactory db, string tableName)
        {
            // The required quantities are taken from the caller-named table and summed per
            // clothing. Quantities are cast to INT, and codes with no b_clothing match are
            // dropped.
            string sql = string.Format(@"
select b.id as clothing_id,b.clothingid,sum(CAST(a.nums AS INT)) as nums
from {0} a inner join b_clothing b(nolock) on a.clothingid=b.clothingid
group by b.id,b.clothingid
", tableName);
            return db.Query(sql, new { });
        }

        /// <summary>
        /// 生成线上订单明细
        /// </summary>
        public void InsertOnlineSub(DbFactory db, object data)
        {
            // The data object becomes one u_ordersub_online row.
            db.Insert("u_ordersub_online", data);
        }

        /// <summary>
        /// 生成线上订单
        /// </summary>
        public void InsertOnline(DbFactory db, string id, string outstockorder_id, string setdepot_id, string next_sell_code, string username, string orderonline_id)
        {
            // This creates one online order for an outstock. order_id and the receiving depot come
            // from the outstock row, the code is a new dbo.func_newid(), states is 1, d_type is 0,
            // chk_sure is 1 with chk_date set to now, and cz_id stores the previous online order
            // id. If the outstock id does not exist, the SELECT yields no row and nothing is
            // inserted.
            string sql = @"
insert into u_order_online(id,states,d_type,code,order_id,outstockorder_id,setdepot_id,depot_id,next_sell_code,cr_date,cr_name,chk_sure,chk_date,cz_id)
select @id,1,0,dbo.func_newid(),a.order_id,@outstockorder_id,@setdepot_id,a.depot_id,@next_sell_code,getdate(),@username,1,getdate(),@orderonline_id
from u_orderoutstock a
where a.id=@outstockorder_id
";
            db.Execute(sql, new
            {
                id,
                outstockorder_id,
                setdepot_id,
                next_sell_code,
                username,
                orderonline_id
            });
        }

        /// <summary>
        /// 保存门店追踪
        /// </summary>
        public void InsertRouteLog(DbFactory db, object data)
        {
            // The data object becomes one s_route_log row.
            db.Insert("s_route_log", data);
        }

        /// <summary>
        /// 修改发货单
        /// </summary>
        public void UpdateOutStockOrder(DbFactory db, object data, object @where)
        {
            db.Update("u_orderoutstock", data, @where);
        }

        /// <summary>
        /// 修改线上单
        /// </summary>
        public void UpdateOnlineOorder(DbFactory db, object data, object @where)
        {
            db.Update("u_order_online", data, @where);
        }

        /// <summary>
        /// 检查发货单
        /// </summary>
        public DbObject ChkOutstockOrder(DbBase db, string id)
        {
            // This returns every column of the outstock row with the given id.
            return ((DbFactory)db).QueryItem(@"
SELECT *
FROM dbo.u_orderoutstock WHERE id = @id


", new
            {
                id
            });
        }

        /// <summary>
        /// 新增零售单
        /// </summary>
        public void AddReturnRetail(DbFactory db, object data)
        {
            // The data object becomes one u_retail header row.
            db.Insert("u_retail", data);
        }

        /// <summary>
        /// 获取发货单全部退货的情况
        /// </summary>
        public DbArray GetOutStockOrderAllReturn(DbFactory db, string id, string retail_id)
        {
            // For a full return, the method builds negative lines from the whole outstock quantity
            // per clothing. Prices come from the retail document's lines (MIN per clothing), and
            // vipcentum is the retail total negated. For example, 3 of A with fcalcprice 50 give
            // nums -3 and fcalcsums -150. Clothing absent from the retail is dropped by the INNER
            // JOIN.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#data') IS NOT NULL DROP TABLE #data;
select a.clothing_id,sum(a.nums) as nums
into #data
from u_orderoutstocksub a
where a.code=@id
group by a.clothing_id

IF OBJECT_ID(N'tempdb.dbo.#data1') IS NOT NULL DROP TABLE #data1;
select a.clothing_id,sum(a.nums) as nums,min(a.j_cost) as j_cost,min(a.j_price) as j_price,
min(a.x_price) as x_price,min(a.discount) as discount,
min(a.s_price) as s_price,min(a.fcalcprice) as fcalcprice,sum(a.vipcentum) as vipcentum
into #data1
from u_retailsub a(nolock)
where a.code=@retail_id 
group by a.clothing_id

select a.clothing_id,-1*a.nums as nums,-1*b.vipcentum as vipcentum,
b.j_cost,b.j_price,b.x_price,b.discount,b.s_price,b.fcalcprice,-1*a.nums*b.fcalcprice as fcalcsums 
from #data a inner join #data1 b on a.clothing_id=b.clothing_id

";
            return db.Query(sql, new
            {
                id,
                retail_id
            });
        }

        /// <summary>
        /// 获取发货单部分退货的情况
        /// </summary>
        public DbArray GetOutStockOrderFilterReturn(DbFactory db, string id, string retail_id)
        {
            // This is like the full return, but quantities already shipped or cancelled through
            // online orders (sure > 0 or states -2) are subtracted first, and lines that reach 0
            // or less are deleted. For example, 5 in the outstock with 3 shipped leave 2, which is
            // returned as -2.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#data') IS NOT NULL DROP TABLE #data;
select a.clothing_id,sum(a.nums) as nums
into #data
from u_orderoutstocksub a
where a.code=@id
group by a.clothing_id

--已发货明细
IF OBJECT_ID(N'tempdb.dbo.#data2') IS NOT NULL DROP TABLE #data2;
select b.clothing_id,sum(b.nums) as nums
into #data2
from u_order_online a inner join u_ordersub_online b on a.id=b.code
where a.outstockorder_id=@id and (a.sure>0 or a.states=-2)
group by b.clothing_id

merge into #data aa
using(
select * from  #data2 
) bb on aa.clothing_id=bb.clothing_id
when matched then update set aa.nums=isnull(aa.nums,0)-isnull(bb.nums,0);

delete from #data where nums<=0;

IF OBJECT_ID(N'tempdb.dbo.#data1') IS NOT NULL DROP TABLE #data1;
select a.clothing_id,sum(a.nums) as nums,min(a.j_cost) as j_cost,min(a.j_price) as j_price,
min(a.x_price) as x_price,min(a.discount) as discount,
min(a.s_price) as s_price,min(a.fcalcprice) as fcalcprice,sum(a.vipcentum) as vipcentum
into #data1
from u_retailsub a(nolock)
where a.code=@retail_id 
group by a.clothing_id

select a.clothing_id,-1*a.nums as nums,-1*b.vipcentum as vipcentum,
b.j_cost,b.j_price,b.x_price,b.discount,b.s_price,b.fcalcprice,-1*a.nums*b.fcalcprice as fcalcsums 
from #data a inner join #data1 b on a.clothing_id=b.clothing_id

";
            return db.Query(sql, new
            {
                id,
                retail_id
            });
        }

        /// <summary>
        /// 获取发货单部分退货的情况
        /// </summary>
        public DbArray GetOutStockOrderPartReturn(DbFactory db, string id, string retail_id)
        {
            // This returns the lines of a single online order, negated and priced from the retail
            // document's lines.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#data') IS NOT NULL DROP TABLE #data;
select b.clothing_id,sum(b.nums) as nums
into #data
from u_order_online a inner join u_ordersub_online b on a.id=b.code
where a.id=@id
group by b.clothing_id

IF OBJECT_ID(N'tempdb.dbo.#data1') IS NOT NULL DROP TABLE #data1;
select a.clothing_id,sum(a.nums) as nums,min(a.j_cost) as j_cost,min(a.j_price) as j_price,
min(a.x_price) as x_price,min(a.discount) as discount,
min(a.s_price) as s_price,min(a.fcalcprice) as fcalcprice,sum(a.vipcentum) as vipcentum
into #data1
from u_retailsub a(nolock)
where a.code=@retail_id 
group by a.clothing_id

select a.clothing_id,-1*a.nums as nums,-1*b.vipcentum as vipcentum,
b.j_cost,b.j_price,b.x_price,b.discount,b.s_price,b.fcalcprice,-1*a.nums*b.fcalcprice as fcalcsums 
from #data a inner join #data1 b on a.clothing_id=b.clothing_id

";
            return db.Query(sql, new
            {
                id,
                retail_id
            });
        }

        /// <summary>
        /// 新增单据商品款式
        /// </summary>
        public void AddReturnRetailStyle(DbFactory db, string tablename, string code)
        {
            // The method writes one style row per style for the new document, summing the
            // quantities in the caller-named table. That table must carry clothing_id and nums, as
            // the return queries above produce.
            db.Execute(string.Format(@"
insert into u_retailstyle (id,states,code,boxid,style_id,nums)
select dbo.func_newid(),0,@code,dbo.func_newid(),b.style_id,sum(cast(a.nums as int)) as nums
from {0} a inner join b_clothing b(nolock) on a.clothing_id=b.id
group by b.style_id

", tablename),
            new
            {
                code
            });
        }

        /// <summary>
        /// 新增单据商品明细
        /// </summary>
        public void AddReturnRetailSub(DbFactory db, string tablename, string code)
        {
            // This must run after the style rows for @code exist, because each line finds its
            // style_code by joining on style_id within that code. back is set to 1 on every line.
            db.Execute(string.Format(@"
insert into u_retailsub (id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,fcalcprice,fcalcsums,back,vipcentum)
select dbo.func_newid(),@code,c.id,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.fcalcprice,a.fcalcsums,1,a.vipcentum
from {0} a inner join b_clothing b(nolock) on a.clothing_id=b.id
inner join u_retailstyle c(nolock) on b.style_id=c.style_id
where c.code=@code
", tablename),
            new
            {
                code
            });
        }

        /// <summary>
        /// 新增单据商品分摊
        /// </summary>
        public void AddReturnRetailSkfs(DbFactory db, string code, string old_code, string tablename)
        {
            // The old document's allocation rows are scaled by new total / old total and rounded
            // to 2 decimals, and then the row with the largest id absorbs the rounding difference.
            // For example, old rows 10, 10 and 10 with a new total of 10 give 3.33 each, and then
            // the last becomes 10 - 6.66 = 3.34, so the rows add up to the new total.
            db.Execute(string.Format(@"
declare @total_sums decimal(18,2);
select @total_sums=sum(cast(a.fcalcsums as decimal(18,2))) from {0} a;

declare @old_sums decimal(18,2);
select @old_sums=sum(sums) from u_retailskfs where code=@old_code;

insert into u_retailskfs (id,code,skfs_id,sums,byfcalc)
select dbo.func_newid(),@code,a.skfs_id,cast((a.sums*@total_sums/@old_sums) as decimal(18,2)),1
from u_retailskfs a 
where a.code=@old_code

declare @max_id bigint;
declare @else_sums decimal(18,2);
select @max_id=max(id) from u_retailskfs a where a.code=@code;
select @else_sums=sum(a.sums) from u_retailskfs a where a.code=@code and a.id!=@max_id;

update a set a.sums=@total_sums-isnull(@else_sums,0) from u_retailskfs a where a.code=@code and a.id=@max_id;

", tablename),
            new
            {
                code,
                old_code
            });
        }

        /// <summary>
        /// 新增单据商品导购
        /// </summary>
        public void AddReturnRetailEmp(DbFactory db, string code, string old_code, string tablename)
        {
            // Salesperson shares are split the same way: they are scaled by new total / old total,
            // and the largest-id row takes the rounding remainder.
            db.Execute(string.Format(@"
declare @total_sums decimal(18,2);
select @total_sums=sum(cast(a.fcalcsums as decimal(18,2))) from {0} a;

declare @old_sums decimal(18,2);
select @old_sums=sum(sums) from u_retailemp where code=@old_code;

insert into u_retailemp (id,code,emp_id,sums)
select dbo.func_newid(),@code,a.emp_id,cast((a.sums*@total_sums/@old_sums) as decimal(18,2))
from u_retailemp a 
where a.code=@old_code

declare @max_id bigint;
declare @else_sums decimal(18,2);
select @max_id=max(id) from u_retailemp a where a.code=@code;
select @else_sums=sum(a.sums) from u_retailemp a where a.code=@code and a.id!=@max_id;

update a set a.sums=@total_sums-isnull(@else_sums,0) from u_retailemp a where a.code=@code and a.id=@max_id;

", tablename),
            new
            {
                code,
                old_code
            });
        }

        /// <summary>
        /// 修改旧单据
        /// </summary>
        public int UpdateOldRetailsubBack(DbFactory db, string old_code, string tablename)
        {
            // The old retail document's lines for each clothing in the table are marked back = 1.
            // The return value is the count of rows updated.
            return db.Execute(string.Format(@"
update a set a.back=1 from u_retailsub a inner join {0} b on a.clothing_id=b.clothing_id where a.code=@old_code;
", tablename), new
            {
                old_code
            });
        }

        /// <summary>
        /// 先插入主表
        /// </summary>
        public void AddInventory(DbFactory db, object data)
        {
            db.Insert("u_inventory", data);
        }

        /// <summary>
        /// 插入单据商品款式
        /// </summary>
        public void AddInventoryStySub(DbFactory db, string code, string tablename)
        {
            // Both inserts read the caller-named table. Each style gets one style row with the
            // fixed box text shown, and the sub rows then find that row by style and @code, so the
            // order of the two statements matters. Prices come from b_style, with discount 1 and
            // s_price equal to x_price.
            string sql = string.Format(@"
insert into u_inventorystyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
select dbo.func_newid(),@code,'L00001',b.style_id,SUM(cast(a.nums as int)),c.j_cost,c.j_price,c.x_price,1,c.x_price
from {0} a(nolock) 
left join b_clothing b(nolock) on a.clothing_id=b.id
left join b_style c(nolock) on b.style_id=c.id
group by b.style_id,c.j_cost,c.j_price,c.x_price,c.x_price

insert into u_inventorysub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
select dbo.func_newid(),@code,d.id,a.clothing_id,a.nums,c.j_cost,c.j_price,c.x_price,1,c.x_price
from {0} a(nolock) 
left join b_clothing b(nolock) on a.clothing_id=b.id
left join b_style c(nolock) on b.style_id=c.id
left join u_inventorystyle d(nolock) on (c.id=d.style_id and d.code=@code)
", tablename);
            db.Execute(sql, new
            {
                code
            });
        }

        /// <summary>
        /// 插入线上补货信息
        /// </summary>
        public void AddMovePlan(DbFactory db, object data)
        {
            // The data object becomes one u_moveplan header row.
            db.Insert("u_moveplan", data);
        }

        /// <summary>
        /// 更新线上补货单单身
        /// </summary>
        public void AddMovePlanSub(DbFactory db, string code, string clothing_id, int nums)
        {
            // The first MERGE creates the style row for the clothing's style if the plan lacks
            // one. The second MERGE adds the clothing line, or increases its quantity: calls with
            // nums 2 and then 3 leave 5. The first statement must run before the second, which
            // finds style_code through that style row.
            string sql = string.Format(@"
merge into u_moveplanstyle aa
using(
select a.id as clothing_id,a.style_id from b_clothing a(nolock) where a.id=@clothing_id
)bb on aa.code=@code and aa.style_id=bb.style_id
when not matched then insert(id,boxid,code,style_id)
values(dbo.func_newid(),dbo.func_newid(),@code,bb.style_id);

merge into u_moveplansub aa
using(
    select a.id as clothing_id,a.style_id,b.id as style_code
    from b_clothing a(nolock) inner join u_moveplanstyle b(nolock) on (b.code=@code and a.style_id=b.style_id)
    where a.id=@clothing_id
)bb on aa.code=@code and aa.style_code=bb.style_code and aa.clothing_id=bb.clothing_id
when not matched then insert(id,code,style_code,clothing_id,nums)
values(dbo.func_newid(),@code,bb.style_code,bb.clothing_id,@nums)
when matched then update set aa.nums=isnull(aa.nums,0)+@nums;

");
            db.Execute(sql, new
            {
                code,
                clothing_id,
                nums
            });
        }

        /// <summary>
        /// 获取店铺API接口: the API shortcut (by_shortcut) of the online order's depot.
        /// </summary>
        public DbObject GetApiStart(DbBase db, object param)
        {
            // param must supply @id. The shortcut is read from the receiving depot (a.depot_id) of
            // that online order.
            return ((DbFactory)db).QueryItem(@"
SELECT TOP 1 b.by_shortcut
FROM dbo.u_order_online AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @id", param);
        }
    }
}

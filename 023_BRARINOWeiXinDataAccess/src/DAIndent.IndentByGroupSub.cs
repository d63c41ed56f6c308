/*
 * Builds and runs one T-SQL batch that fills a caller-named table with wholesale order quantities
 * for one style. The batch is shaped by the "dtype_name" parameter, which gives one row per SKU,
 * per order line or per customer. Each branch runs the same pipeline. First it selects matching
 * order ids into #temp_id using the JSON filters in "filterData". Then it sums order-line
 * quantities for the style's clothing into #temp_sub and fills that table's ph_znums, pf_znums and
 * over_znums columns through three UPDATE joins. Last, it aggregates #temp_sub into temp_main with
 * derived difference columns and an optional HAVING clause chosen by bill type. Both temp tables
 * live in the db session, so the steps must run in this order within the single Execute call at
 * the end, which binds every placeholder from one anonymous object.
 */
using System;
using System.Text;
using System.Data;

using Cloud.Public;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 订单数据访问
    /// </summary>
    public partial class DAIndent
    {
        /// <summary>
        /// 按SKU/按单/按客户 查询批发订单的数据信息
        /// </summary>
        /// <param name="db">sql server数据库实例对象</param>
        /// <param name="style_id">上一层级菜单的款还是款色ID</param>
        /// <param name="temp_main">结果临时表名</param>
        /// <param name="image_url">资源地址根路径</param>
        /// <param name="p">其他参数</param>
        public void GetWholeSaleIndentInfoByGroupSub(DbBase db, string style_id, string temp_main, string image_url, CloudParamEntity p)
        {
            // filterData is parsed once here and reused by every branch and by the parameter
            // object at the end. The bill-type checks read it outside the IsNullOrEmpty guard that
            // wraps the other filters.
            var filterData = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
            StringBuilder sql = new StringBuilder();
            // The three dtype_name values set the grain of the result. "按SKU" groups by clothing
            // id, "按单" by order and clothing id, and "按客户" by customer. Any other value appends
            // nothing to sql.
            if (p.Get("dtype_name").Value == "按SKU")
            {
                // #temp_id collects candidate orders with d_type 1 and a non-empty boxid. The IF
                // OBJECT_ID drop lets the batch run again on a connection where an earlier run
                // left the table behind. In SQL Server, CAST('' AS INT) evaluates to 0, so the
                // extra columns start at zero. The LEFT JOIN to h_customer lets the keyword filter
                // test b.name without dropping orders that have no customer.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.cz_id,CAST('' AS INT) AS znums,CAST('' AS INT) AS ph_znums,CAST('' AS INT) AS pf_znums,CAST('' AS INT) AS over_znums,CAST('' AS INT) AS sf_znums,CONVERT(VARCHAR(2000),'') AS order_boxid
INTO #temp_id
FROM dbo.u_indent AS a (NOLOCK)
LEFT JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.d_type = 1 
AND ISNULL(a.boxid,'') != ''");

                // "排单", "已全发" and "未全发" act as status filters, not as a selltype. "排单" keeps
                // orders flagged by_scheduling. The other two keep only orders whose set_date is
                // later than a fixed cutoff; they differ only in the HAVING clause added after
                // GROUP BY. Any other value reaches the exact selltype match further down.
                if (filterData.ContainsKey("filter_billtype"))
                {
                    if (filterData.GetString("filter_billtype") == "排单")
                    {
                        sql.AppendLine(@"AND ISNULL(a.by_scheduling, 0) = 1");
                    }
                    else if (filterData.GetString("filter_billtype") == "已全发")
                    {
                        // The cutoff is a string literal compared against set_date, and the
                        // comparison is strictly greater-than.
                        sql.AppendLine(@"AND a.set_date > '2025-05-08 08:41:10'");
                    }
                    else if (filterData.GetString("filter_billtype") == "未全发")
                    {
                        sql.AppendLine(@"AND a.set_date > '2025-05-08 08:41:10'");
                    }
                }

                // Always present, so each order must belong to p.Depot_Id. A depot_id filter added
                // below is ANDed with this one, so an order has to match both.
                sql.AppendLine(@"AND a.depot_id = @filter_sys_depot_id");


                // Only this block depends on the raw filterData string being non-empty. Each
                // condition is appended only when its key exists, so a missing key means no
                // restriction.
                if (!String.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (filterData.ContainsKey("filter_states"))
                    {
                        // "0" keeps orders with sure = 0 and "2" keeps orders with sure > 0. Any
                        // other value adds no condition.
                        if (filterData.GetString("filter_states") == "0")
                        {
                            sql.AppendLine(@"AND a.sure = 0");
                        }
                        else if (filterData.GetString("filter_states") == "2")
                        {
                            sql.AppendLine(@"AND a.sure > 0");
                        }
                    }

                    // Restricts orders by setdepot_id. The value is bound from filterData as
                    // @filter_setdepot_id.
                    if (filterData.ContainsKey("setdepot_id"))
                    {
                        sql.AppendLine(@"AND a.setdepot_id = @filter_setdepot_id");
                    }

                    if (filterData.ContainsKey("depot_id"))
                    {
                        sql.AppendLine(@"AND a.depot_id = @filter_depot_id");
                    }

                    if (filterData.ContainsKey("filter_print"))
                    {
                        // "0" keeps orders printed at least once (prn_count > 0) and "1" keeps
                        // orders never printed. A NULL count is treated as 0 in both tests.
                        if (filterData.GetString("filter_print") == "0")
                        {
                            sql.AppendLine(@"AND ISNULL(a.prn_count,0) > 0");
                        }
                        else if (filterData.GetString("filter_print") == "1")
                        {
                            sql.AppendLine(@"AND ISNULL(a.prn_count,0) = 0");
                        }
                    }

                    // Because of the else-if, filter_cr_date wins when both date keys are present.
                    // Both forms use @filter_begdate and @filter_enddate. Style 126 produces ISO
                    // text, so VARCHAR(10) keeps only the year-month-day part, and the appended
                    // times make the range cover both days in full. The sure_date form also
                    // requires sure > 0.
                    if (filterData.ContainsKey("filter_cr_date"))
                    {
                        sql.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                    else if (filterData.ContainsKey("filter_sure_date"))
                    {
                        sql.AppendLine(@"AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }

                    // Keeps orders with at least one line whose clothing belongs to
                    // @filter_style_id. This is independent of the style_id argument, which limits
                    // which lines are summed into #temp_sub.
                    if (filterData.ContainsKey("style_id"))
                    {
                        sql.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_indentsub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                    }

                    // Keeps orders whose cr_user equals the code of the employee row with id
                    // @filter_emp_id.
                    if (filterData.ContainsKey("emp_id"))
                    {
                        sql.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.b_employe AS t1 (NOLOCK) WHERE t1.id = @filter_emp_id GROUP BY code) AS k1 WHERE a.cr_user = k1.code)");
                    }

                    // Exact match on the order's customer_id.
                    if (filterData.ContainsKey("customer_id"))
                    {
                        sql.AppendLine(@"AND a.customer_id = @filter_customer_id");
                    }

                    // Applies only to bill types other than the three status values handled above.
                    // Those other values are compared as an exact selltype.
                    if (filterData.ContainsKey("filter_billtype"))
                    {
                        if (!(filterData.GetString("filter_billtype") == "排单" || filterData.GetString("filter_billtype") == "已全发" || filterData.GetString("filter_billtype") == "未全发"))
                        {
                            sql.AppendLine(@"AND a.selltype = @filter_billtype");
                        }
                    }

                    // The presence of filter_keywords turns this on, and its value is bound as
                    // @filter_search_text. An order matches when the text occurs in the customer
                    // name or the boxid. It also matches when the text occurs in a logistics
                    // exp_number tied to the order, either directly or through a sell whose
                    // quota's cz_id is this order.
                    if (filterData.ContainsKey("filter_keywords"))
                    {
                        sql.AppendLine(@"
AND (
       b.name like '%'+@filter_search_text+'%'
    OR a.boxid LIKE '%'+@filter_search_text+'%'
    OR EXISTS (
        SELECT TOP 1 1
        FROM (
	        SELECT k1.code AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN dbo.u_indent AS k2 ON k1.code = k2.id
	        WHERE k1.exp_number LIKE '%'+@filter_search_text+'%'
	        UNION ALL
	        SELECT k3.cz_id AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN u_sell AS k2 ON k1.code = k2.id
	        INNER JOIN u_quota AS k3 ON k2.cz_id = k3.id
	        WHERE k1.exp_number LIKE '%'+@filter_search_text+'%'
        ) AS t1
        WHERE t1.id = a.id
    )
)");
                    }
                }

                // #temp_sub sums nums (demand) and enter_nums per clothing id across all orders in
                // #temp_id. Only clothing of @style_id is counted, further limited by color and
                // size when filterData has those keys; the two ternaries splice these conditions
                // into the EXISTS. The UPDATEs fill ph_znums from view_quotaref_ovnums and
                // pf_znums from confirmed sells (sure > 0) issued from these orders' quotas. Rows
                // with no match keep 0. over_znums is closed-line demand minus what is already
                // allocated. For example, a line with scheduling_ov_sure 1, nums 10 and quota_nums
                // 4 gives 10 + (-4) = 6.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub
SELECT a.clothing_id,
	   SUM(a.nums) AS znums,		   --需求数量
	   SUM(a.enter_nums) AS sf_znums,  --实发数量
	   CAST('' AS INT) AS ph_znums,
	   CAST('' AS INT) AS pf_znums,
	   CAST('' AS INT) AS over_znums
INTO #temp_sub
FROM dbo.u_indentsub AS a
INNER JOIN #temp_id AS b ON a.code = b.id
WHERE EXISTS(SELECT TOP 1 1 FROM b_clothing AS t1 WHERE t1.id = a.clothing_id AND t1.style_id = @style_id
" + (String.IsNullOrEmpty(p.Get("filterData").Value) ? "" : filterData.ContainsKey("color_id") ? "AND t1.color_id = @filter_color_id" : "") + @"
" + (String.IsNullOrEmpty(p.Get("filterData").Value) ? "" : filterData.ContainsKey("size_id") ? "AND t1.size_id = @filter_size_id" : "") + @")
GROUP BY a.clothing_id

--更新需求补货 配货数量
UPDATE k1 SET k1.ph_znums = k2.ph_znums
FROM #temp_sub AS k1
INNER JOIN (
    SELECT a.clothing_id,SUM(a.quota_nums) AS ph_znums
    FROM dbo.view_quotaref_ovnums AS a
    INNER JOIN #temp_id AS t1 ON t1.id = a.indent_id
    GROUP BY a.clothing_id
) AS k2 ON k1.clothing_id = k2.clothing_id

--更新需求补货 发货数量
UPDATE k1 SET k1.pf_znums = k2.pf_znums
FROM #temp_sub AS k1
INNER JOIN (
    SELECT c.clothing_id,SUM(c.nums) AS pf_znums 
    FROM dbo.u_quota AS a
    INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
    INNER JOIN #temp_id AS t1 ON t1.id = a.cz_id
    WHERE b.sure > 0
    GROUP BY c.clothing_id
) AS k2 ON k1.clothing_id = k2.clothing_id

--更新需求补货 结案数量
UPDATE k1 SET k1.over_znums = k2.znums
FROM #temp_sub AS k1
INNER JOIN (
	SELECT ff.clothing_id,SUM(ISNULL(ff.znums, 0)) AS znums
	FROM (
		SELECT a.clothing_id,SUM(ISNULL(a.nums, 0)) AS znums
		FROM dbo.u_indentsub AS a
		INNER JOIN #temp_id AS t1 ON t1.id = a.code
		WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
		GROUP BY a.clothing_id
		UNION ALL
		SELECT k1.clothing_id,-1 * SUM(k1.quota_nums) AS znums
		FROM dbo.view_quotaref_ovnums AS k1
		INNER JOIN #temp_id AS t1 ON t1.id = k1.indent_id
		WHERE 1 = 1
		AND EXISTS(
			SELECT TOP 1 1
			FROM dbo.u_indentsub AS a
			INNER JOIN #temp_id AS t1 ON t1.id = a.code
			WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
			AND k1.indent_id = a.code AND k1.clothing_id = a.clothing_id
		)
		GROUP BY k1.clothing_id
	) AS ff
	GROUP BY ff.clothing_id
) AS k2 ON k1.clothing_id = k2.clothing_id

SELECT CAST(b.id AS VARCHAR(50)) AS id,
       ROW_NUMBER() OVER(ORDER BY MAX(c.styleid),MAX(d.colorid),MAX(e.showorder),MAX(e.sizeid)) AS xuhao,
       MAX(f.supplierid) AS supplierid,
	   MAX(f.s_name) AS supplier_name,
	   MAX(b.clothingid) AS clothingid,
	   MAX(c.styleid) AS styleid,
	   MAX(c.s_name) AS style_name,
	   MAX(d.colorid) AS colorid,
	   MAX(d.colorname) AS color_name,
	   MAX(e.sizeid) AS sizeid,
	   MAX(e.sizename) AS size_name,
       MAX(CASE WHEN ISNULL(c.image_url,'') != '' THEN @image_url + c.image_url ELSE null END) AS image_url,       

       SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums END) AS znums,
       SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums END) AS ph_znums,
       SUM(CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums END) AS pf_znums,
       SUM(CASE WHEN ISNULL(tba.sf_znums, 0) != 0 THEN tba.sf_znums END) AS sf_znums,
       SUM(CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums END) AS over_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xpcy_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xfcy_znums,
      
       NULLIF(SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END), 0) AS pfcy_znums
INTO " + temp_main + @"
FROM #temp_sub AS tba
INNER JOIN dbo.b_clothing AS b ON tba.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
LEFT JOIN dbo.b_supplier AS f ON c.supplier_id = f.id
WHERE 1 = 1");
                // One row per SKU, numbered by style code, color code, size showorder and size
                // code. SUM(CASE ... END) has no ELSE, so it yields NULL when every contribution
                // is 0, and NULLIF does the same for the differences. With znums 10, ph 6, pf 5
                // and over 2: xpcy = 10-6-2 = 2, xfcy = 10-5-2 = 3 and pfcy = 6-5 = 1. SELECT INTO
                // creates temp_main, whose name is inserted verbatim, so that table must not
                // already exist.
                sql.AppendLine(@"GROUP BY CAST(b.id AS VARCHAR(50))");
                // HAVING has to follow GROUP BY, so it is appended here. "排单" keeps rows where
                // znums minus ph_znums minus over_znums is not 0. "已全发" keeps rows where znums
                // minus pf_znums minus over_znums is exactly 0, and "未全发" keeps rows where it is
                // not 0. Other bill types add no HAVING.
                if (filterData.ContainsKey("filter_billtype"))
                {
                    if (filterData.GetString("filter_billtype") == "排单")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END -
CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END -
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) != 0");
                    }
                    else if (filterData.GetString("filter_billtype") == "已全发")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) = 0");
                    }
                    else if (filterData.GetString("filter_billtype") == "未全发")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) != 0");
                    }
                }
                
            }
            else if (p.Get("dtype_name").Value == "按单")
            {
                // Selects candidate orders exactly as the per-SKU branch does, including the
                // drop-and-recreate of #temp_id.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.cz_id,CAST('' AS INT) AS znums,CAST('' AS INT) AS ph_znums,CAST('' AS INT) AS pf_znums,CAST('' AS INT) AS over_znums,CAST('' AS INT) AS sf_znums,CONVERT(VARCHAR(2000),'') AS order_boxid
INTO #temp_id
FROM dbo.u_indent AS a (NOLOCK)
LEFT JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.d_type = 1 
AND ISNULL(a.boxid,'') != ''");

                // The status meanings match the per-SKU branch; ordinary bill types are handled by
                // the selltype match near the end of the filter block.
                if (filterData.ContainsKey("filter_billtype"))
                {
                    if (filterData.GetString("filter_billtype") == "排单")
                    {
                        sql.AppendLine(@"AND ISNULL(a.by_scheduling, 0) = 1");
                    }
                    else if (filterData.GetString("filter_billtype") == "已全发")
                    {
                        sql.AppendLine(@"AND a.set_date > '2025-05-08 08:41:10'");
                    }
                    else if (filterData.GetString("filter_billtype") == "未全发")
                    {
                        sql.AppendLine(@"AND a.set_date > '2025-05-08 08:41:10'");
                    }
                }

                // The session depot filter always applies here too, and it is ANDed with any
                // depot_id filter.
                sql.AppendLine(@"AND a.depot_id = @filter_sys_depot_id");


                // Each optional filter below needs a non-empty filterData string and the key being
                // present.
                if (!String.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (filterData.ContainsKey("filter_states"))
                    {
                        if (filterData.GetString("filter_states") == "0")
                        {
                            sql.AppendLine(@"AND a.sure = 0");
                        }
                        else if (filterData.GetString("filter_states") == "2")
                        {
                            sql.AppendLine(@"AND a.sure > 0");
                        }
                    }

                    if (filterData.ContainsKey("setdepot_id"))
                    {
                        sql.AppendLine(@"AND a.setdepot_id = @filter_setdepot_id");
                    }

                    if (filterData.ContainsKey("depot_id"))
                    {
                        sql.AppendLine(@"AND a.depot_id = @filter_depot_id");
                    }

                    // The same inverted mapping applies: "0" means printed, "1" means never
                    // printed.
                    if (filterData.ContainsKey("filter_print"))
                    {
                        if (filterData.GetString("filter_print") == "0")
                        {
                            sql.AppendLine(@"AND ISNULL(a.prn_count,0) > 0");
                        }
                        else if (filterData.GetString("filter_print") == "1")
                        {
                            sql.AppendLine(@"AND ISNULL(a.prn_count,0) = 0");
                        }
                    }

                    // filter_cr_date again takes precedence over filter_sure_date, and both ranges
                    // cover whole days.
                    if (filterData.ContainsKey("filter_cr_date"))
                    {
                        sql.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                    else if (filterData.ContainsKey("filter_sure_date"))
                    {
                        sql.AppendLine(@"AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }

                    // Order-level style filter, separate from the style_id argument used for
                    // #temp_sub.
                    if (filterData.ContainsKey("style_id"))
                    {
                        sql.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_indentsub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                    }

                    if (filterData.ContainsKey("emp_id"))
                    {
                        sql.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.b_employe AS t1 (NOLOCK) WHERE t1.id = @filter_emp_id GROUP BY code) AS k1 WHERE a.cr_user = k1.code)");
                    }

                    if (filterData.ContainsKey("customer_id"))
                    {
                        sql.AppendLine(@"AND a.customer_id = @filter_customer_id");
                    }

                    if (filterData.ContainsKey("filter_billtype"))
                    {
                        // Values other than the three status values are matched exactly against
                        // a.selltype.
                        if (!(filterData.GetString("filter_billtype") == "排单" || filterData.GetString("filter_billtype") == "已全发" || filterData.GetString("filter_billtype") == "未全发"))
                        {
                            sql.AppendLine(@"AND a.selltype = @filter_billtype");
                        }
                    }

                    if (filterData.ContainsKey("filter_keywords"))
                    {
                        // Matches on customer name, boxid or a logistics number linked to the
                        // order directly or through its quota's sell.
                        sql.AppendLine(@"
AND (
       b.name like '%'+@filter_search_text+'%'
    OR a.boxid LIKE '%'+@filter_search_text+'%'
    OR EXISTS (
        SELECT TOP 1 1
        FROM (
	        SELECT k1.code AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN dbo.u_indent AS k2 ON k1.code = k2.id
	        WHERE k1.exp_number LIKE '%'+@filter_search_text+'%'
	        UNION ALL
	        SELECT k3.cz_id AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN u_sell AS k2 ON k1.code = k2.id
	        INNER JOIN u_quota AS k3 ON k2.cz_id = k3.id
	        WHERE k1.exp_number LIKE '%'+@filter_search_text+'%'
        ) AS t1
        WHERE t1.id = a.id
    )
)");
                    }
                }

                // Unlike the per-SKU branch, #temp_sub here keeps the order id (b.id) beside
                // clothing_id, so every UPDATE joins on both indent_id and clothing_id. This keeps
                // one order's allocations, shipments and closed quantities from being added to
                // another order's line for the same SKU. The over_znums arithmetic is unchanged:
                // closed-line demand plus the negated allocated quantity.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub
SELECT b.id,
	   a.clothing_id,
	   SUM(a.nums) AS znums,		   --需求数量
	   SUM(a.enter_nums) AS sf_znums,  --实发数量
	   CAST('' AS INT) AS ph_znums,
	   CAST('' AS INT) AS pf_znums,
	   CAST('' AS INT) AS over_znums
INTO #temp_sub
FROM dbo.u_indentsub AS a
INNER JOIN #temp_id AS b ON a.code = b.id
WHERE EXISTS(SELECT TOP 1 1 FROM b_clothing AS t1 WHERE t1.id = a.clothing_id AND t1.style_id = @style_id
" + (String.IsNullOrEmpty(p.Get("filterData").Value) ? "" : filterData.ContainsKey("color_id") ? "AND t1.color_id = @filter_color_id" : "") + @"
" + (String.IsNullOrEmpty(p.Get("filterData").Value) ? "" : filterData.ContainsKey("size_id") ? "AND t1.size_id = @filter_size_id" : "") + @")
GROUP BY b.id,a.clothing_id

--更新需求补货 配货数量
UPDATE k1 SET k1.ph_znums = k2.ph_znums
FROM #temp_sub AS k1
INNER JOIN (
    SELECT a.indent_id,a.clothing_id,SUM(a.quota_nums) AS ph_znums
    FROM dbo.view_quotaref_ovnums AS a
    INNER JOIN #temp_id AS t1 ON t1.id = a.indent_id
    GROUP BY a.indent_id,a.clothing_id
) AS k2 ON k1.id = k2.indent_id AND k1.clothing_id = k2.clothing_id

--更新需求补货 发货数量
UPDATE k1 SET k1.pf_znums = k2.pf_znums
FROM #temp_sub AS k1
INNER JOIN (
    SELECT a.cz_id AS indent_id,c.clothing_id,SUM(c.nums) AS pf_znums 
    FROM dbo.u_quota AS a
    INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
    INNER JOIN #temp_id AS t1 ON t1.id = a.cz_id
    WHERE b.sure > 0
    GROUP BY a.cz_id,c.clothing_id
) AS k2 ON k1.id = k2.indent_id AND k1.clothing_id = k2.clothing_id

--更新需求补货 结案数量
UPDATE k1 SET k1.over_znums = k2.znums
FROM #temp_sub AS k1
INNER JOIN (
	SELECT ff.indent_id,ff.clothing_id,SUM(ISNULL(ff.znums, 0)) AS znums
	FROM (
		SELECT t1.id AS indent_id,a.clothing_id,SUM(ISNULL(a.nums, 0)) AS znums
		FROM dbo.u_indentsub AS a
		INNER JOIN #temp_id AS t1 ON t1.id = a.code
		WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
		GROUP BY t1.id,a.clothing_id
		UNION ALL
		SELECT k1.indent_id,k1.clothing_id,-1 * SUM(k1.quota_nums) AS znums
		FROM dbo.view_quotaref_ovnums AS k1
		INNER JOIN #temp_id AS t1 ON t1.id = k1.indent_id
		WHERE 1 = 1
		AND EXISTS(
			SELECT TOP 1 1
			FROM dbo.u_indentsub AS a
			INNER JOIN #temp_id AS t1 ON t1.id = a.code
			WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
			AND k1.indent_id = a.code AND k1.clothing_id = a.clothing_id
		)
		GROUP BY k1.indent_id,k1.clothing_id
	) AS ff
	GROUP BY ff.indent_id,ff.clothing_id
) AS k2 ON k1.id = k2.indent_id AND k1.clothing_id = k2.clothing_id

SELECT CAST(b.id AS VARCHAR(50)) AS id,
       CAST(e.id AS VARCHAR(50)) AS clothing_id,
       ROW_NUMBER() OVER(ORDER BY MAX(f.styleid),MAX(g.colorid),MAX(h.showorder),MAX(h.sizeid)) AS xuhao,
	   MAX(b.code) AS code,
	   MAX(b.boxid) AS boxid,
       MAX(RIGHT(CAST(b.set_date AS DATE),5)) AS set_date,
       MAX(RIGHT(CAST(b.sure_date AS DATE),5)) AS sure_date,
	   MAX(j.name) AS customer_name,
	   MAX(b.selltype) AS selltype,
	   MAX(b.cr_name) AS cr_name,
	   MAX(b.cr_date) AS cr_date,
	   MAX(b.comment) AS comment,
	   MAX(b.order_boxid) AS order_boxid,
	   MAX(c.depotid) AS setdepotid,
	   MAX(c.s_name) AS setdepot_name,
	   MAX(d.depotid) AS depotid,
	   MAX(d.s_name) AS depot_name,
       MAX(i.supplierid) AS supplierid,
	   MAX(i.s_name) AS supplier_name,
	   MAX(e.clothingid) AS clothingid,
	   MAX(f.styleid) AS styleid,
	   MAX(f.s_name) AS style_name,
	   MAX(g.colorid) AS colorid,
	   MAX(g.colorname) AS color_name,
	   MAX(h.sizeid) AS sizeid,
	   MAX(h.sizename) AS size_name,
       MAX(CASE WHEN ISNULL(f.image_url,'') != '' THEN @image_url + f.image_url ELSE null END) AS image_url,       

       SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums END) AS znums,
       SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums END) AS ph_znums,
       SUM(CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums END) AS pf_znums,
       SUM(CASE WHEN ISNULL(tba.sf_znums, 0) != 0 THEN tba.sf_znums END) AS sf_znums,
       SUM(CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums END) AS over_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xpcy_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xfcy_znums,
      
       NULLIF(SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END), 0) AS pfcy_znums
INTO " + temp_main + @"
FROM #temp_sub AS tba
INNER JOIN dbo.u_indent AS b ON b.id = tba.id
INNER JOIN dbo.b_depot AS c ON b.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON b.depot_id = d.id
INNER JOIN dbo.b_clothing AS e ON tba.clothing_id = e.id
INNER JOIN dbo.b_style AS f ON e.style_id = f.id
INNER JOIN dbo.b_color AS g ON e.color_id = g.id
INNER JOIN dbo.b_size AS h ON e.size_id = h.id
LEFT JOIN dbo.b_supplier AS i ON f.supplier_id = i.id
LEFT JOIN dbo.h_customer AS j ON b.customer_id = j.id
WHERE 1 = 1");
                // One row per order and SKU. Order header fields come from u_indent through MAX.
                // set_date and sure_date are cast to DATE and reduced to their last five
                // characters (month-day). INNER joins to both depots, clothing, style, color and
                // size drop rows missing any of those. Supplier and customer are LEFT joined and
                // may be NULL.
                sql.AppendLine(@"GROUP BY CAST(b.id AS VARCHAR(50)),CAST(e.id AS VARCHAR(50))");
                // Same HAVING rules as the per-SKU branch, tested on each order line's totals.
                if (filterData.ContainsKey("filter_billtype"))
                {
                    if (filterData.GetString("filter_billtype") == "排单")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END -
CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END -
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) != 0");
                    }
                    else if (filterData.GetString("filter_billtype") == "已全发")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) = 0");
                    }
                    else if (filterData.GetString("filter_billtype") == "未全发")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) != 0");
                    }
                }
                
            }
            else if (p.Get("dtype_name").Value == "按客户")
            {
                // Candidate orders are selected the same way as in the other two branches.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.cz_id,CAST('' AS INT) AS znums,CAST('' AS INT) AS ph_znums,CAST('' AS INT) AS pf_znums,CAST('' AS INT) AS over_znums,CAST('' AS INT) AS sf_znums,CONVERT(VARCHAR(2000),'') AS order_boxid
INTO #temp_id
FROM dbo.u_indent AS a (NOLOCK)
LEFT JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.d_type = 1 
AND ISNULL(a.boxid,'') != ''");

                // Status bill types filter orders here as they do elsewhere; "已全发" and "未全发" again
                // rely on the HAVING clause below to separate them.
                if (filterData.ContainsKey("filter_billtype"))
                {
                    if (filterData.GetString("filter_billtype") == "排单")
                    {
                        sql.AppendLine(@"AND ISNULL(a.by_scheduling, 0) = 1");
                    }
                    else if (filterData.GetString("filter_billtype") == "已全发")
                    {
                        sql.AppendLine(@"AND a.set_date > '2025-05-08 08:41:10'");
                    }
                    else if (filterData.GetString("filter_billtype") == "未全发")
                    {
                        sql.AppendLine(@"AND a.set_date > '2025-05-08 08:41:10'");
                    }
                }

                sql.AppendLine(@"AND a.depot_id = @filter_sys_depot_id");


                // The optional filters below need a non-empty filterData string and the key being
                // present.
                if (!String.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (filterData.ContainsKey("filter_states"))
                    {
                        if (filterData.GetString("filter_states") == "0")
                        {
                            sql.AppendLine(@"AND a.sure = 0");
                        }
                        else if (filterData.GetString("filter_states") == "2")
                        {
                            sql.AppendLine(@"AND a.sure > 0");
                        }
                    }

                    if (filterData.ContainsKey("setdepot_id"))
                    {
                        sql.AppendLine(@"AND a.setdepot_id = @filter_setdepot_id");
                    }

                    if (filterData.ContainsKey("depot_id"))
                    {
                        sql.AppendLine(@"AND a.depot_id = @filter_depot_id");
                    }

                    if (filterData.ContainsKey("filter_print"))
                    {
                        if (filterData.GetString("filter_print") == "0")
                        {
                            sql.AppendLine(@"AND ISNULL(a.prn_count,0) > 0");
                        }
                        else if (filterData.GetString("filter_print") == "1")
                        {
                            sql.AppendLine(@"AND ISNULL(a.prn_count,0) = 0");
                        }
                    }

                    // Same whole-day date range, with filter_cr_date chosen over filter_sure_date.
                    if (filterData.ContainsKey("filter_cr_date"))
                    {
                        sql.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                    else if (filterData.ContainsKey("filter_sure_date"))
                    {
                        sql.AppendLine(@"AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }

                    if (filterData.ContainsKey("style_id"))
                    {
                        sql.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_indentsub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                    }

                    if (filterData.ContainsKey("emp_id"))
                    {
                        sql.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.b_employe AS t1 (NOLOCK) WHERE t1.id = @filter_emp_id GROUP BY code) AS k1 WHERE a.cr_user = k1.code)");
                    }

                    if (filterData.ContainsKey("customer_id"))
                    {
                        sql.AppendLine(@"AND a.customer_id = @filter_customer_id");
                    }

                    // Ordinary bill types become an exact selltype match.
                    if (filterData.ContainsKey("filter_billtype"))
                    {
                        if (!(filterData.GetString("filter_billtype") == "排单" || filterData.GetString("filter_billtype") == "已全发" || filterData.GetString("filter_billtype") == "未全发"))
                        {
                            sql.AppendLine(@"AND a.selltype = @filter_billtype");
                        }
                    }

                    if (filterData.ContainsKey("filter_keywords"))
                    {
                        // The keyword search is the same as in the other branches, bound as
                        // @filter_search_text.
                        sql.AppendLine(@"
AND (
       b.name like '%'+@filter_search_text+'%'
    OR a.boxid LIKE '%'+@filter_search_text+'%'
    OR EXISTS (
        SELECT TOP 1 1
        FROM (
	        SELECT k1.code AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN dbo.u_indent AS k2 ON k1.code = k2.id
	        WHERE k1.exp_number LIKE '%'+@filter_search_text+'%'
	        UNION ALL
	        SELECT k3.cz_id AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN u_sell AS k2 ON k1.code = k2.id
	        INNER JOIN u_quota AS k3 ON k2.cz_id = k3.id
	        WHERE k1.exp_number LIKE '%'+@filter_search_text+'%'
        ) AS t1
        WHERE t1.id = a.id
    )
)");
                    }
                }

                // #temp_sub keeps per-order grain, so allocations, shipments and closed quantities
                // are matched to each order's lines before being rolled up to customers.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub
SELECT b.id,
	   a.clothing_id,
	   SUM(a.nums) AS znums,           --需求数量
	   SUM(a.enter_nums) AS sf_znums,  --实发数量
	   CAST('' AS INT) AS ph_znums,
	   CAST('' AS INT) AS pf_znums,
	   CAST('' AS INT) AS over_znums
INTO #temp_sub
FROM dbo.u_indentsub AS a
INNER JOIN #temp_id AS b ON a.code = b.id
WHERE EXISTS(SELECT TOP 1 1 FROM b_clothing AS t1 WHERE t1.id = a.clothing_id AND t1.style_id = @style_id
" + (String.IsNullOrEmpty(p.Get("filterData").Value) ? "" : filterData.ContainsKey("color_id") ? "AND t1.color_id = @filter_color_id" : "") + @"
" + (String.IsNullOrEmpty(p.Get("filterData").Value) ? "" : filterData.ContainsKey("size_id") ? "AND t1.size_id = @filter_size_id" : "") + @")
GROUP BY b.id,a.clothing_id

--更新需求补货 配货数量
UPDATE k1 SET k1.ph_znums = k2.ph_znums
FROM #temp_sub AS k1
INNER JOIN (
    SELECT a.indent_id,a.clothing_id,SUM(a.quota_nums) AS ph_znums
    FROM dbo.view_quotaref_ovnums AS a
    INNER JOIN #temp_id AS t1 ON t1.id = a.indent_id
    GROUP BY a.indent_id,a.clothing_id
) AS k2 ON k1.id = k2.indent_id AND k1.clothing_id = k2.clothing_id

--更新需求补货 发货数量
UPDATE k1 SET k1.pf_znums = k2.pf_znums
FROM #temp_sub AS k1
INNER JOIN (
    SELECT a.cz_id AS indent_id,c.clothing_id,SUM(c.nums) AS pf_znums 
    FROM dbo.u_quota AS a
    INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
    INNER JOIN #temp_id AS t1 ON t1.id = a.cz_id
    WHERE b.sure > 0
    GROUP BY a.cz_id,c.clothing_id
) AS k2 ON k1.id = k2.indent_id AND k1.clothing_id = k2.clothing_id

--更新需求补货 结案数量
UPDATE k1 SET k1.over_znums = k2.znums
FROM #temp_sub AS k1
INNER JOIN (
	SELECT ff.indent_id,ff.clothing_id,SUM(ISNULL(ff.znums, 0)) AS znums
	FROM (
		SELECT t1.id AS indent_id,a.clothing_id,SUM(ISNULL(a.nums, 0)) AS znums
		FROM dbo.u_indentsub AS a
		INNER JOIN #temp_id AS t1 ON t1.id = a.code
		WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
		GROUP BY t1.id,a.clothing_id
		UNION ALL
		SELECT k1.indent_id,k1.clothing_id,-1 * SUM(k1.quota_nums) AS znums
		FROM dbo.view_quotaref_ovnums AS k1
		INNER JOIN #temp_id AS t1 ON t1.id = k1.indent_id
		WHERE 1 = 1
		AND EXISTS(
			SELECT TOP 1 1
			FROM dbo.u_indentsub AS a
			INNER JOIN #temp_id AS t1 ON t1.id = a.code
			WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
			AND k1.indent_id = a.code AND k1.clothing_id = a.clothing_id
		)
		GROUP BY k1.indent_id,k1.clothing_id
	) AS ff
	GROUP BY ff.indent_id,ff.clothing_id
) AS k2 ON k1.id = k2.indent_id AND k1.clothing_id = k2.clothing_id

SELECT CAST(j.id AS VARCHAR(50)) AS id,
       ROW_NUMBER() OVER(ORDER BY MAX(j.name)) AS xuhao,
	   MAX(j.name) AS customer_name,

       SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums END) AS znums,
       SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums END) AS ph_znums,
       SUM(CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums END) AS pf_znums,
       SUM(CASE WHEN ISNULL(tba.sf_znums, 0) != 0 THEN tba.sf_znums END) AS sf_znums,
       SUM(CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums END) AS over_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xpcy_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xfcy_znums,
      
       NULLIF(SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END), 0) AS pfcy_znums
INTO " + temp_main + @"
FROM #temp_sub AS tba
INNER JOIN dbo.u_indent AS b ON b.id = tba.id
LEFT JOIN dbo.h_customer AS j ON b.customer_id = j.id
WHERE 1 = 1");
                // Grouping by customer id folds all of a customer's order lines into one row,
                // numbered by customer name. h_customer is LEFT joined, so orders with no customer
                // form one group whose id and name are NULL.
                sql.AppendLine(@"GROUP BY CAST(j.id AS VARCHAR(50))");
                // HAVING tests the customer's summed difference, not each line. For example, with
                // "已全发", lines at +3 and -3 sum to 0 and the customer passes.
                if (filterData.ContainsKey("filter_billtype"))
                {
                    if (filterData.GetString("filter_billtype") == "排单")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END -
CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END -
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) != 0");
                    }
                    else if (filterData.GetString("filter_billtype") == "已全发")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) = 0");
                    }
                    else if (filterData.GetString("filter_billtype") == "未全发")
                    {
                        sql.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) != 0");
                    }
                }
                
            }


            // Every placeholder is bound from this one object, whether or not the batch uses it.
            // Filter values come straight from filterData through GetString; filter_keywords is
            // renamed to filter_search_text, and filter_sys_depot_id comes from p.Depot_Id.
            // #temp_id and #temp_sub exist only within the session this call runs on.
            db.Execute(sql.ToString(),
                new
                {
                    style_id = style_id,
                    image_url = image_url,

                    //系统默认参数
                    filter_sys_depot_id = p.Depot_Id,

                    //通用型参数
                    filter_setdepot_id = filterData.GetString("setdepot_id"),
                    filter_depot_id = filterData.GetString("depot_id"),
                    filter_customer_id = filterData.GetString("customer_id"),
                    filter_style_id = filterData.GetString("style_id"),
                    filter_color_id = filterData.GetString("color_id"),
                    filter_size_id = filterData.GetString("size_id"),
                    filter_emp_id = filterData.GetString("emp_id"),
                    filter_states = filterData.GetString("filter_states"),
                    filter_begdate = filterData.GetString("filter_begdate"),
                    filter_enddate = filterData.GetString("filter_enddate"),
                    filter_search_text = filterData.GetString("filter_keywords"),
                    filter_billtype = filterData.GetString("filter_billtype"),
                }
            );
        }
    }
}

/*
 * Lists confirmed allocation plans (u_moveplan) that are still open, works out what each plan has
 * left to ship, and writes the shipment records made from them. QueryMovePlan pages the plans
 * along with a derived reference state. GetMovePlanSub works out per-item remaining quantities,
 * optionally capped by stock at the sending depot. The insert, update and reference-count methods
 * write the shipment header, lines, styles, logistics and u_form_ref rows. GetMoveSummany and
 * UpdateSummany then roll the line totals back into the header. Every method runs on a
 * caller-supplied DbBase, so connection, transaction and write order are decided by the caller.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.Move.DataAccess
{
    /// <summary>
    /// Holds no fields; each method works only through the DbBase and arguments it is given.
    /// </summary>
    public class DAMoveref
    {
        /// <summary>
        /// 出货配货单查询
        /// </summary>
        public DbPageTable QueryMovePlan(DbBase db, DbPageTable pt, CloudParamEntity p)
        {

            // The states column is 0 when no u_move row has cz_id equal to the plan id. It is 1
            // when one does and znums minus mvfc_nums from u_form_refsub is still positive,
            // otherwise 2. Example: znums 100 and mvfc_nums 40 give cynums 60 and state 1; with
            // mvfc_nums 100 the state is 2.
            var a = new StringBuilder();
            a.AppendLine("SELECT a.id," +
                                "case when isnull((select top 1 1 from u_move where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.mvfc_nums,0)>0 then 1 else 2 END) else 0 END AS states,\r\n" +
                        @"    a.code,a.selltype,a.salestype,a.set_date,c.depotid AS setdepot_id,
    c.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name,
    a.znums,a.spsums,isnull(d.mvfc_nums,0) as refnums,isnull(a.znums,0)-isnull(d.mvfc_nums,0) as cynums,
    a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
    a.bill,a.comment,f.wms_name
FROM dbo.u_moveplan a
LEFT join b_depot b ON a.depot_id=b.id 
LEFT JOIN dbo.b_depot c ON a.setdepot_id=c.id
LEFT JOIN dbo.u_form_refsub d ON  a.id=d.code
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
WHERE a.sure=1 AND a.d_type=0 AND (a.ov_sure<>1 OR a.ov_sure IS NULL)");

            if (p.CheckParameter("filter_states"))
            {
                // The state CASE is copied in full because SQL Server cannot use the select-list
                // alias states in WHERE; any change to the select expression must be made here
                // too.
                a.AppendLine("AND case when isnull((select top 1 1 from u_move where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.mvfc_nums,0)>0 then 1 else 2 END) else 0 END=@filter_states");
            }
            // The value picks which date column the begdate/enddate range applies to (0, 1 or 2);
            // any other value adds no date condition, and BETWEEN includes both ends.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    a.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    a.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    a.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_style"))
            {
                // Inside the derived table the alias a is rebound to u_moveplanstyle, so the style
                // column is passed as a.style_id; outside it, a.id is again the plan.
                a.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_moveplanstyle a WHERE exists({0})) b WHERE code=a.id)",
                    p.GetStyle(1, "a.style_id"));
            }
            // An EXISTS on the sending depot is appended in both branches; only the first argument
            // changes, 1 when the filter parameter is present and 0 otherwise. The receiving-depot
            // block below follows the same pattern.
            if (p.CheckParameter("filter_setdpt"))
            {
                a.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                a.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                a.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                a.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }
            // Compares parentid on the two left-joined depots, so plans with a missing depot row
            // drop out, and both depots must sit under the @parent_id taken from p.Parent_Id.
            if (p.MenuId == 3001018) // 连锁总部配货
            {
                a.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The wildcards are concatenated inside SQL, so the search text stays a bound
                // parameter and is matched as a substring across code, depot codes and names, bill
                // and comment.
                a.AppendLine(" and (a.code like '%'+@filter_search_text+'%' or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }

            //--出货配货款式权限控制 默认0 关闭；1 开启；（款式权限需要连表，须注意对后续程序的影响）
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // A plan passes if any of its style rows belongs to a brand the user has selected.
                // A plan with no style rows at all passes only while its states is 0, through the
                // UNION ALL branch.
                a.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_moveplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_moveplan AS s1 (NOLOCK)
	    LEFT JOIN u_moveplanstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            //分页默认排序
            pt.Sql = a.ToString();
            // Used by PageQuery as the sort order, not as a key column.
            pt.PrimaryKey = "cr_date desc";
            // Every parameter is always supplied, even for filters not appended; the SQL text
            // alone decides which ones are referenced.
            return db.PageQuery(pt, new
            {
                parent_id = p.Parent_Id,
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }

        /// <summary>
        /// 获取物流信息表
        /// </summary>
        public DbObject GetLogistics(DbBase db, string cz_id)
        {
            // Logistics rows are keyed by code, the same column AddLogisticeItem fills.
            return db.QueryItem("select * from u_logistics where code = @id", new { id = cz_id });
        }

        /// <summary>
        /// 判断出货单是否存在
        /// </summary>
        public bool existMove(DbBase db, string id)
        {
            // True when any shipment already references this id through cz_id, the same test the
            // state CASE in QueryMovePlan uses.
            return db.ExistsSql("select id from u_move where cz_id = @id", new { id = id });
        }

        /// <summary>
        /// 获取已配货单信息
        /// </summary>
        public DbObject GetMovePlan(DbBase db, string id)
        {
            return db.Single("select * from dbo.u_moveplan where id=@id", new { id = id });
        }

        /// <summary>
        /// 更新配货单引用状态
        /// </summary>
        public void UpdateRefStates(DbBase db, int refstates, string moveplan_id)
        {
            // This states column is the one the style-permission branch of QueryMovePlan checks
            // for 0.
            db.Update("u_moveplan", new { states = refstates }, new { id = moveplan_id });
        }

        /// <summary>
        /// 新建单据主表
        /// </summary>
        public void AddMove(DbBase db, object data)
        {
            db.Insert("u_move", data);
        }

        /// <summary>
        /// 判断是否存在配货订单引用单据
        /// </summary>
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            // Only existence matters: a match yields a row whose single column op is the constant
            // 1. reftype and dtype are bound as strings.
            return db.Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = @reftype AND dtype = @dtype", new { id = id, reftype = reftype.ToString(), dtype = dtype.ToString() });
        }

        /// <summary>
        /// 添加新的订单引用表
        /// </summary>
        public void AddFromRef(DbBase db, object data)
        {
            // The column set comes entirely from the data object.
            db.Insert("u_form_ref", data);
        }

        /// <summary>
        /// 引用次数
        /// </summary>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            // Treats a null refcount as 0, so the first call sets it to 1. It matches on code and
            // reftype only, so every dtype row for that pair is incremented.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id = id, reftype = reftype });
        }

        /// <summary>
        /// 获取配货单货品信息
        /// </summary>
        public DbArray GetMovePlanSub(DbBase db, string moveplan_id, string setdepot_id, CloudParamEntity p)
        {
            // Three exclusive SQL variants: filter_ref_pnum wins over filter_ref_knum when both
            // are present, and the plain version runs only when neither is. Remaining per item is
            // the plan quantity minus quantities on confirmed (sure>0), by-reference (byref=1)
            // shipments from this plan, and rows with nothing left are dropped.
            var a = new StringBuilder();
            #region sql
            if (p.CheckParameter("filter_ref_pnum"))
            {
                #region sql
                // Caps remaining at p_num in the sending depot. Example: planned 10, shipped 4,
                // p_num 5 gives 6 > 5, so 5; with p_num 8 it gives 6. Items with no stock row
                // there have null p_num and fail cc.p_num > 0.
                a.AppendLine(@"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_moveplansub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@moveplan_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_move a
INNER JOIN dbo.u_movesub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@moveplan_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	),
stock AS 
(
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.p_num
FROM b_stock a(nolock)
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.p_num >0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");
                #endregion
                if (p.CheckParameter("filter_ref_style"))
                {
                    // Appended after the final WHERE, so aa.style_id refers to the sub CTE of plan
                    // lines.
                    a.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }
            else if (p.CheckParameter("filter_ref_knum"))
            {
                #region sql
                // Same as the p_num variant but caps by k_num and requires k_num > 0.
                a.AppendLine(@"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_moveplansub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@moveplan_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_move a
INNER JOIN dbo.u_movesub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@moveplan_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	),
stock AS 
(
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.p_num,a.k_num
FROM b_stock a(nolock)
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.k_num >0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");
                #endregion
                if (p.CheckParameter("filter_ref_style"))
                {
                    a.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }

            }
            if (!p.CheckParameter("filter_ref_pnum") && !p.CheckParameter("filter_ref_knum"))
            {
                #region sql
                // No stock CTE: the remaining quantity is returned uncapped and setdepot_id is not
                // referenced.
                a.AppendLine(@"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_moveplansub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@moveplan_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_move a
INNER JOIN dbo.u_movesub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@moveplan_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
WHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0");
                #endregion
                if (p.CheckParameter("filter_ref_style"))
                {
                    a.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }

            }

            #endregion
            // setdepot_id is always bound, whichever variant was built.
            return db.Query(a.ToString(), new { moveplan_id = moveplan_id, setdepot_id = setdepot_id });
        }

        /// <summary>
        /// 出货货品表添加记录
        /// </summary>
        public void AddMoveSub(DbBase db, object data)
        {
            db.Insert("u_movesub", data);
        }

        /// <summary>
        /// 出货款式表添加记录
        /// </summary>
        public void AddMoveStyle(DbBase db, object data)
        {
            db.Insert("u_movestyle", data);
        }

        /// <summary>
        /// 获取出货制单款式
        /// </summary>
        public DbArray GetMoveStyle(DbBase db, string id)
        {
            // Groups the shipment lines by style. boxid numbers the styles in order of the style
            // code c.styleid, nums is summed, and prices, id and comment take the MAX within each
            // style.
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_movesub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// 获取添加累积值
        /// </summary>
        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Example: lines of 2 at s_price 50 and 3 at s_price 40 give znums 5 and spsums 220.
            // With no lines every sum is null.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id = id });
        }

        /// <summary>
        /// 更新出货制单汇总信息
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            // Writes totals such as those from GetMoveSummany into the header, so it belongs after
            // the lines are inserted.
            db.Update("u_move", data, new { id = code });
        }

        /// <summary>
        /// 获取出货制单
        /// </summary>
        public DataTable GetMoveItem(DbBase db, string id)
        {
            var a = new StringBuilder();
            #region sql
            // Both depot joins are INNER, so a shipment whose sending or receiving depot has no
            // b_depot row returns an empty table.
            a.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_move a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            #endregion
            return db.QueryTable(a.ToString(), new { id = id });
        }

        /// <summary>
        /// 新建物流单
        /// </summary>
        public void AddLogisticeItem(DbBase db, object data)
        {
            // The inserted row can later be read back by GetLogistics through its code column.
            db.Insert("u_logistics", data);
        }
    }
}

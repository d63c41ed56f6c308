/*
 * Serves a screen that turns confirmed outdepot plans (u_outdepotplan) into outdepot documents
 * (u_outdepot), and records those references in u_form_ref. QueryPlan pages the matching plans in
 * two steps. It first writes the ids of the current page to a temp table, then joins those ids
 * back to the plan and its lookup tables for display. The _TZ methods read a plan header and the
 * quantities still open on it, then insert the document's header, line and style rows. The summary
 * queries add up the inserted u_outdepotsub rows, so they reflect only lines written before they
 * run; their totals go back to the header through UpdateSummany_*.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// Stateless: every method works only on the DbBase passed in, so callers control the
    /// connection and any transaction.
    /// </summary>
    [ApiAttr("商品退厂单参照界面数据处理")]
    public class DAOutdepotref
    {
        public DbPageTable QueryPlan(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The base query keeps only plans with sure = 1 and ov_sure not equal to 1. The LEFT
            // JOIN means a plan with no u_form_refsub row still appears, with cktc_nums null.
            StringBuilder sb = new StringBuilder();
            // get table sql
            sb.AppendLine(@"
SELECT a.id,a.code,a.crdate,d.cktc_nums
FROM dbo.u_outdepotplan AS a 
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");
            // filter states 0未入库 1部分入库 2全部入库 3部分退厂 4全部退厂
            if (p.Get("filter_states").Value == "0")
            {
                // The filter_states values are compared as strings. A missing or unlisted value
                // adds no state filter, so every plan passing the other filters is returned.
                sb.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM u_outdepot t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "1")
            {
                sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_outdepot t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "2")
            {
                sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_outdepot t1 WHERE t1.cz_id = a.id)");
                // Treats both quantities as 0 when null. For example, znums 100 with no
                // u_form_refsub row compares 100 with 0, so the plan is excluded here and included
                // under value "3".
                sb.AppendLine("AND ISNULL(a.znums, 0) = ISNULL(d.cktc_nums, 0)");
            }
            if (p.Get("filter_states").Value == "3")
            {
                sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_outdepot t1 WHERE t1.cz_id = a.id)");
                sb.AppendLine("AND ISNULL(a.znums, 0) != ISNULL(d.cktc_nums, 0)");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The search text is always sent as the @filter_search_text parameter, never
                // spliced into the SQL. It matches as a substring on the plan code, bill or
                // comment, on the supplier code or name, and on the depot code or name.
                sb.AppendLine(@"AND (
a.code LIKE '%'+@filter_search_text+'%' 
OR a.bill LIKE '%'+@filter_search_text+'%' 
OR a.comment LIKE '%'+@filter_search_text+'%'
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.supplierid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%'))");
            }
            if (p.CheckParameter("filter_date"))
            {
                // The chosen date column is checked with BETWEEN, so both @filter_begdate and
                // @filter_enddate are inclusive. A filter_date value other than 0, 1 or 2 adds no
                // date condition.
                if (p.Get("filter_date").Value == "0")
                {
                    //主档退厂日期
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    //出厂审核日期
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    //出厂确认日期
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_supplier"))
            {
                // GetSupplier and GetGetdpt return subqueries correlated on the column passed in;
                // wrapping them in EXISTS keeps or drops each plan row.
                sb.AppendFormat(" and exists({0})", p.GetSupplier(1,"a.supplier_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1,"a.depot_id"));
            }
            // Inside the derived table b, alias a refers to u_outdepotplanstyle, so the style
            // subquery is correlated on the plan's style rows. The outer code = a.id refers back
            // to the plan and links those style rows to it.
            if (p.CheckParameter("filter_style"))
            {
                //if its nessary,filter style
                sb.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_outdepotplanstyle a WHERE exists({0})) b WHERE code=a.id)",p.GetStyle(1, "a.style_id"));
            }

            // When system parameter P1002033 is on, a plan is kept if any of its style rows
            // belongs to a brand selected for @filter_user_id. A plan with states 0 and no style
            // rows is also kept; the LEFT JOIN with ISNULL(s2.id,'') = '' finds those plans.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outdepotplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outdepotplan AS s1 (NOLOCK)
	    LEFT JOIN u_outdepotplanstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sb.ToString();
            // PrimaryKey holds the sort expression used for paging: newest crdate first, with code
            // breaking ties.
            pt.PrimaryKey = "crdate desc,code";
            // filter_user_id comes from p.User_Id and is used only by the brand condition. The
            // date and search values are bound even when their clauses were not appended.
            db.PageExecTempTable(pt, new
            {
                filter_states= p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_user_id = p.User_Id
            });
            
            // get data sql
            StringBuilder datasb = new StringBuilder();
            // Second step: reads the page's ids from MainTempTable and orders by sys_row_number to
            // keep the paged order. states is 0 when no u_outdepot row references the plan.
            // Otherwise it is 1 while znums exceeds cktc_nums, and 2 when it does not. Example:
            // znums 100 and cktc_nums 40 give refnums 40, cynums 60 and states 1. With cktc_nums
            // 100, cynums is 0 and states is 2.
            datasb.AppendLine(string.Format(@"SELECT a.id,
case when isnull((select top 1 1 from u_outdepot where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(tb2.cktc_nums,0)>0 then 1 else 2 END) else 0 END AS states,
a.code,a.selltype,salestype,a.set_date,c.supplierid,
        c.s_name AS supplier_name,b.depotid,b.s_name AS depot_name,
        a.znums,a.spsums,isnull(tb2.cktc_nums,0) as refnums,isnull(a.znums,0)-isnull(tb2.cktc_nums,0) as cynums,
        a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
        a.bill,a.comment,f.wms_name
FROM {0} AS tb2
LEFT JOIN dbo.u_outdepotplan AS a on tb2.id = a.id
LEFT JOIN b_depot b ON a.depot_id = b.id
LEFT JOIN dbo.b_supplier c ON a.supplier_id = c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            pt.Data = db.Query(datasb.ToString());

            return pt;
        }
        public DbObject GetPlanSked_CC(DbBase db, string id)
        {
            // Reads one u_plansked header, including its refstates, by id.
            return db.Single("select id,selltype,code,set_date,get_date,depot_id,merchant_id,supplier_id,comment,refstates from dbo.u_plansked where id=@id", new { id = id });
        }
        public void UpdateRefStates(DbBase db, int refstates, string plan_id)
        {
            db.Update("u_plansked", new { refstates = refstates }, new { id = plan_id });
        }
        public void AddOutdepot_CC(DbBase db, object data)
        {
            db.Insert("u_outdepot",data);
        }
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            // reftype and dtype are concatenated into the SQL as quoted integer text, while id is
            // bound as a parameter. The result has op = 1 when a matching u_form_ref row exists.
            return db.Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'", new { id = id });
        }
        public void AddFromRef(DbBase db,object data)
        {
            db.Insert("u_form_ref", data);
        }
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            // A null refcount counts as 0, so the first increment sets it to 1. Every row matching
            // code and reftype is updated, whatever its dtype.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id = id, reftype = reftype });
        }
        public void AddOutdepotSub_CC(DbBase db, object data)
        {
            db.Insert("u_outdepotsub", data);
        }
        /// <summary>
        /// 添加单据款式表(1)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddOutdepotStyle_CC(DbBase db, object data)
        {
            db.Insert("u_outdepotstyle", data);
        }
        public DbArray GetOutdepotStyle_CC(DbBase db, string id)
        {
            // Collapses the document's lines to one row per style. nums is summed, prices and
            // comment take the MAX over the lines, and boxid numbers the styles in styleid order
            // starting at 1.
            string strsql = @"SELECT ROW_NUMBER()OVER(ORDER BY b.styleid) AS boxid,
	MAX(a.style_code) AS id,a.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_outdepotsub a,dbo.b_style b
WHERE a.style_id=b.id AND a.code=@id
GROUP BY a.style_id,b.styleid";
            return db.Query(strsql, new { id = id });
        }
        public DbObject GetOutdepotSummany_CC(DbBase db, string id)
        {
            // Returns the quantity total and the amount totals at each price. Example: lines of 2
            // at s_price 50 and 3 at s_price 40 give znums 5 and spsums 220. With no lines, every
            // sum is null.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outdepotsub where code=@id
             ", new { id = id });
        }
        public void UpdateSummany_CC(DbBase db, object data, string code)
        {
            // Matches on u_outdepot.code, whereas the summary query filters u_outdepotsub.code,
            // which holds the document id, as the join b.code = a.id below shows.
            db.Update("u_outdepot", data, new { code = code });
        }
        public DbObject GetOutdepotPlan_TZ(DbBase db, string id)
        {
            return db.Single(@"select id,selltype,salestype,code,set_date,get_date,depot_id,merchant_id,supplier_id,comment,refstates from dbo.u_outdepotplan where id=@id
             ", new { id = id });
        }
        public void AddOutdepot_TZ(DbBase db, object data)
        {
            db.Insert("u_outdepot", data);
        }
        /// <summary>
        /// Returns, for each SKU on the plan, the plan quantity minus what confirmed by-reference
        /// outdepot documents (byref = 1, sure &gt; 0) for this plan already took.
        /// </summary>
        public DbArray GetOutdepotPlanSub_TZ(DbBase db, string outdepotplan_id,string depot_id,CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            //过滤退厂库存
            if (p.CheckParameter("filter_ref_knum"))
            {
                // With the stock filter, the remaining quantity is capped at the depot's k_num.
                // Example: plan 10, already taken 4, stock 5 gives remaining 6, which is capped to
                // 5. WHERE cc.k_num > 0 also drops SKUs with no stock row, because the LEFT JOIN
                // leaves k_num null for them.
                sb.AppendLine(@"WITH sub AS 
                (	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
	MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_outdepotplansub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@outdepotplan_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_outdepot a
INNER JOIN dbo.u_outdepotsub b ON b.code=a.id
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@outdepotplan_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	                ),
                stock AS 
                (
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.k_num
FROM b_stock a(nolock)
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@depot_id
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
                if (p.CheckParameter("filter_ref_style"))
                {
                    // Appended after the final WHERE, so it narrows the SKU rows by style. It uses
                    // UserPowerData with p.UserId rather than the parameter's own GetStyle.
                    sb.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            else
            {
                // Without the stock filter, only SKUs with a positive remaining quantity are kept.
                // WHERE 1=1 lets the optional style clause start with AND.
                sb.AppendLine(@"WITH sub AS 
                (	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
	MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_outdepotplansub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@outdepotplan_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_outdepot a
INNER JOIN dbo.u_outdepotsub b ON b.code=a.id
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@outdepotplan_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	                )
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
WHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0");
                if (p.CheckParameter("filter_ref_style"))
                {
                    sb.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }
            return db.Query(sb.ToString(),new { outdepotplan_id=outdepotplan_id,depot_id= depot_id });
        }
        public void AddOutdepotSub_TZ(DbBase db, object data)
        {
            db.Insert("u_outdepotsub", data);
        }
        /// <summary>
        /// 添加单据款式表(1)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddOutdepotStyle_TZ(DbBase db, object data)
        {
            db.Insert("u_outdepotstyle", data);
        }
        public DbArray GetOutdepotStyle_TZ(DbBase db, string id)
        {
            // Unlike the _CC version, style_id comes from b_clothing through clothing_id rather
            // than from a style column on the line row.
            string strsql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_outdepotsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(strsql, new { id = id });
        }
        public DbObject GetOutdepotSummany_TZ(DbBase db, string id)
        {
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outdepotsub where code=@id
             ", new { id = id });
        }

        public void UpdateSummany_TZ(DbBase db, object data, string code)
        {
            db.Update("u_outdepot", data, new { code = code });
        }
        /// <summary>
        /// 查询主表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">主表id</param>
        /// <returns></returns>
        public DataTable getOutindepotItem(DbBase db, string id)
        {
            StringBuilder sb = new StringBuilder();
            // The inner joins return no row when the document's supplier or depot record is
            // missing.
            sb.AppendLine(@"
SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name
FROM dbo.u_outdepot a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            return db.QueryTable(sb.ToString(), new { id = id });
        }
    }
}

/*
 * Builds and runs the SQL for picking a u_make record as the source of a u_plansked, then writes
 * and reads the plan rows made from it. QueryMakeData pages confirmed, not ov_sure-closed u_make
 * rows into a temp table, then joins that page back to u_make, depot and supplier for display.
 * GetMake and GetMakeSub read the chosen header and the quantities still open. The insert helpers
 * write the plan header, lines, style rows and the u_form_ref link. GetPlanSkedSummany totals
 * saved lines into header-style columns, and UpdateSummany writes an object onto the header by id.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.BusinessLogic
{
    [ApiAttr("生产裁床单参照界面数据处理")]
    public class DAPlanSkedRef
    {
        /// <summary>
        /// The first query returns only id, code, crdate and zdsc_nums, and PageExecTempTable pages
        /// it into pt.MainTempTable. The second query joins that page to u_make and its lookups.
        /// Only rows with sure = 1 and ov_sure other than 1 are considered, with NULL read as 0.
        /// </summary>
        public DbPageTable QueryMakeData(DbBase db, DbPageTable pt, CloudParamEntity p, int type)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.code,a.crdate,d.zdsc_nums
FROM dbo.u_make AS a 
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");
            // filter_states 0 keeps u_make rows with no u_plansked pointing at them through cz_id,
            // and 1 keeps those with at least one. 2 additionally needs znums equal to zdsc_nums,
            // and 3 needs them to differ. Any other value adds no clause. A missing u_form_refsub
            // row reads as 0, so znums 0 with no such row counts as equal.
            if (p.Get("filter_states").Value == "0")
            {
                sql.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM u_plansked t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "1")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_plansked t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "2")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_plansked t1 WHERE t1.cz_id = a.id)");
                sql.AppendLine("AND ISNULL(a.znums, 0) = ISNULL(d.zdsc_nums, 0)");
            }
            if (p.Get("filter_states").Value == "3")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_plansked t1 WHERE t1.cz_id = a.id)");
                sql.AppendLine("AND ISNULL(a.znums, 0) != ISNULL(d.zdsc_nums, 0)");
            }
            // filter_date selects the bounded column: 0 for crdate, 1 for chk_date, 2 for
            // sure_date. BETWEEN includes both @filter_begdate and @filter_enddate.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // These filters splice in subqueries built by the parameter object, correlated on
            // a.supplier_id, a.depot_id and, for style, the u_makestyle rows whose code equals the
            // u_make id.
            if (p.CheckParameter("filter_supplier"))
            {
                sql.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.CheckParameter("filter_style"))
            {
                sql.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_makestyle a WHERE exists({0})) b WHERE code=a.id)",
                    p.GetStyle(1, "a.style_id"));
            }
            // The clause is added whenever filter_search_text is present, with no blank check. It
            // matches the bound text as a substring of code, bill, comment, and the supplier and
            // depot codes and names.
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine(@"AND (
a.code LIKE '%'+@filter_search_text+'%' 
OR a.bill LIKE '%'+@filter_search_text+'%' 
OR a.comment LIKE '%'+@filter_search_text+'%'
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.supplierid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%'))");
            }
            // With system parameter P1002033 on, a u_make row must either have a u_makestyle style
            // whose brand is selected for @user_id in plat_user_brand, or have states = 0 and no
            // u_makestyle row.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_makestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_make AS s1 (NOLOCK)
	    LEFT JOIN u_makestyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            // The key string lists crdate descending, then code, both returned by the filtered
            // query.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // This call has to come first because the query below reads pt.MainTempTable.
            // filter_states is not bound here; it only chooses SQL text above.
            db.PageExecTempTable(pt, new
            {
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });

            // states is 0 when no u_plansked refers to the u_make row. Otherwise it is 1 while
            // znums minus zdsc_nums is above zero and 2 once it is zero or less. For example,
            // znums 80 with zdsc_nums 30 gives cynums 50 and states 1. Rows come back in
            // sys_row_number order, so the page order is kept.
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(@"
SELECT a.id,CASE WHEN ISNULL((SELECT TOP 1 1 FROM u_plansked WHERE cz_id = a.id),'') != ''
            THEN (CASE WHEN ISNULL(a.znums,0) - ISNULL(tb2.zdsc_nums,0) > 0 THEN 1 ELSE 2 END)
            ELSE 0 END AS states,
       a.code,a.selltype,salestype,a.set_date,c.supplierid,
       c.s_name AS supplier_name,b.depotid,b.s_name AS depot_name,a.znums,
       a.spsums,ISNULL(tb2.zdsc_nums,0) AS refnums,
       ISNULL(a.znums,0) - ISNULL(tb2.zdsc_nums,0) AS cynums,a.cr_name,
       a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,a.bill,
       a.comment
FROM {0} AS tb2
LEFT JOIN dbo.u_make AS a on tb2.id = a.id
LEFT JOIN b_depot AS b ON a.depot_id = b.id
LEFT JOIN dbo.b_supplier AS c ON a.supplier_id = c.id
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            pt.Data = db.Query(sb.ToString(), null);
            return pt;
        }

        public DbObject GetMake(DbBase db, string id)
        {
            return db.Single(@"select id,selltype,salestype,code,set_date,get_date,depot_id,merchant_id,supplier_id,comment from dbo.u_make where id=@id
             ", new { id });
        }

        public void UpdateRefStates(DbBase db, int refstates, string make_id)
        {
            db.Update("u_make", new { refstates = refstates }, new { id = make_id });
        }

        public void AddPlanSked(DbBase db, object data)
        {
            db.Insert("u_plansked", data);
        }

        /// <summary>
        /// A row with op = 1 exists only when u_form_ref already has this code with the given
        /// reftype and dtype.
        /// </summary>
        public DbObject FormRefBill(DbBase db, string id, int reftype, int dtype)
        {
            return db.Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'", new { id });
        }

        public void AddFromRef(DbBase db, object data)
        {
            db.Insert("u_form_ref", data);
        }

        /// <summary>
        /// Adds one to refcount on each u_form_ref row for this code and reftype across all dtypes,
        /// treating NULL as 0.
        /// </summary>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            db.Execute(@"UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id, reftype });
        }

        /// <summary>
        /// Because of the inner joins, a u_plansked whose supplier or depot row is missing yields
        /// an empty table.
        /// </summary>
        public DataTable GetPlanSkedItem(DbBase db, string id)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name
FROM dbo.u_plansked a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            return db.QueryTable(sql.ToString(), new { id });
        }

        /// <summary>
        /// sub sums the u_make lines per clothing_id, and cysub sums lines of confirmed u_plansked
        /// rows made by reference (byref = 1, sure &gt; 0) from the same make. The result is the
        /// difference per item.
        /// </summary>
        public DbArray GetMakeSub(DbBase db, string make_id, string depot_id, CloudParamEntity p)
        {
            var sql = new StringBuilder();

            if (p.CheckParameter("filter_ref_knum")) //参照存量
            {
                // In the stock branch the remainder is capped by k_num at depot_id. For example,
                // remainder 12 with k_num 5 yields 5. Items with no stock row or k_num of 0 or
                // less are dropped.
                sql.AppendLine(@"WITH sub AS 
                (	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
	MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_makesub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@make_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_plansked a
INNER JOIN dbo.u_planskedsub b ON b.code=a.id
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@make_id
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
                // The style clause follows the existing WHERE, so it only narrows rows by
                // aa.style_id.
                if (p.CheckParameter("filter_ref_style"))
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
            }

            // Without filter_ref_knum, stock is ignored. For example, 40 on the make minus 40
            // already planned gives 0, so that item is left out.
            if (!p.CheckParameter("filter_ref_knum"))
            {
                sql.AppendLine(@"WITH sub AS 
                (	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
	MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_makesub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@make_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_plansked a
INNER JOIN dbo.u_planskedsub b ON b.code=a.id
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@make_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	                )
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
WHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0");
                if (p.CheckParameter("filter_ref_style"))
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
            }
            return db.Query(sql.ToString(), new { make_id, depot_id });
        }

        public void AddPlanSkedSub(DbBase db, object data)
        {
            db.Insert("u_planskedsub", data);
        }

        public void AddPlanSkedStyle(DbBase db, object data)
        {
            db.Insert("u_planskedstyle", data);
        }

        /// <summary>
        /// One row per style of plan id, with nums summed and prices, style_code and comment taken
        /// as MAX. boxid runs 1, 2, 3 by styleid.
        /// </summary>
        public DbArray GetPlanSkedStyle(DbBase db, string id)
        {
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_planskedsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(sql, new { id });
        }

        /// <summary>
        /// Each *sums column is the sum of nums times that price. A plan with no lines yields one
        /// row of NULLs.
        /// </summary>
        public DbObject GetPlanSkedSummany(DbBase db, string id)
        {
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_planskedsub where code=@id
             ", new { id });
        }

        /// <summary>
        /// Writes the given columns onto the u_plansked row whose id equals code.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            db.Update("u_plansked", data, new { id = code });
        }
    }
}

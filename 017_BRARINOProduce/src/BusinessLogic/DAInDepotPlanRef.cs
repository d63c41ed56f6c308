/*
 * Builds and runs the SQL for picking a u_make record as the source of a u_indepotplan, then reads
 * and writes the plan rows made from it. QueryMakeData pages confirmed u_make rows whose ov_sure
 * is not set through a temp table, then joins that page back to u_make, depot and supplier for
 * display. GetMake and GetMakeSub read the chosen header and the lines still open for reference.
 * The insert helpers write plan header, lines, style rows and the u_form_ref link.
 * GetIndepotplanSummany sums saved lines into header-style totals, and UpdateSummany writes an
 * object onto the header by id.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.BusinessLogic
{
    [ApiAttr("到货通知单参照制造单数据处理")]
    public class DAInDepotPlanRef
    {
        /// <summary>
        /// Works in two passes. The filtered query below returns only id, code, crdate and
        /// rktz_nums, and PageExecTempTable pages it into pt.MainTempTable. A second query then
        /// joins that page back to u_make and its lookups. The base WHERE keeps rows with sure = 1
        /// and ov_sure other than 1, with NULL counted as 0.
        /// </summary>
        public DbPageTable QueryMakeData(DbBase db, DbPageTable pt, CloudParamEntity p, int type)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.code,a.crdate,d.rktz_nums
FROM dbo.u_make AS a 
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");
            // filter_states picks one clause. 0 keeps u_make rows that no u_indepotplan points to
            // through cz_id, and 1 keeps those with at least one. 2 also needs znums to equal
            // rktz_nums, and 3 needs them to differ. Any other value adds nothing. NULL counts as
            // 0 on both sides, so a u_make with znums NULL and no u_form_refsub row counts as
            // equal.
            if (p.Get("filter_states").Value == "0")
            {
                sql.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM u_indepotplan t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "1")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepotplan t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "2")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepotplan t1 WHERE t1.cz_id = a.id)");
                sql.AppendLine("AND ISNULL(a.znums, 0) = ISNULL(d.rktz_nums, 0)");
            }
            if (p.Get("filter_states").Value == "3")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepotplan t1 WHERE t1.cz_id = a.id)");
                sql.AppendLine("AND ISNULL(a.znums, 0) != ISNULL(d.rktz_nums, 0)");
            }
            // filter_date chooses which u_make date column is bounded by @filter_begdate and
            // @filter_enddate, and SQL BETWEEN includes both ends. Values other than 0, 1 or 2 add
            // no date clause.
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
            // The supplier, depot and style filters splice in subqueries built by the parameter
            // object, correlated on the named columns. For style, the alias a inside the subquery
            // is u_makestyle, and its code must equal the outer u_make id.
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
            // The search text is bound as a parameter rather than spliced in, and a blank or
            // whitespace value adds no clause. Every branch is a substring match except
            // u_plansked, where code must equal the text exactly.
            if (p.CheckParameter("filter_search_text"))
            {
                var st = p.Get("filter_search_text").Value;
                if (!string.IsNullOrWhiteSpace(st))
                {
                    sql.AppendLine(@"AND (
a.code LIKE '%'+@filter_search_text+'%' 
OR a.bill LIKE '%'+@filter_search_text+'%' 
OR isnull(a.cz_code,'') LIKE '%'+@filter_search_text+'%' 
OR a.comment LIKE '%'+@filter_search_text+'%'
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.supplierid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM u_plansked K2 WHERE K2.code=@filter_search_text and k2.cz_id = a.id)
)");
                }
            }
            // When system parameter P1002033 is on, a u_make row is kept in two cases. Either one
            // of its u_makestyle rows has a style whose brand is selected for @user_id in
            // plat_user_brand, or it has states = 0 and no u_makestyle row at all. Duplicates from
            // UNION ALL do no harm inside EXISTS.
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
            // The key string names crdate descending, then code; both columns are returned by the
            // query above.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // This call must come before the query below, because that query selects from
            // pt.MainTempTable.
            db.PageExecTempTable(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });

            // states is 0 when no u_indepotplan refers to the u_make row. When some do, it is 1 if
            // znums minus rktz_nums is above zero and 2 otherwise. For example, 100 and 60 give
            // cynums 40 and states 1, while 100 and 100 give cynums 0 and states 2. Ordering by
            // sys_row_number keeps the temp table's page order, and the LEFT JOINs keep a row even
            // when its depot or supplier is missing.
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(@"
SELECT a.id,case when isnull((select top 1 1 from u_indepotplan where cz_id=a.id),'')!='' 
                 then (case when isnull(a.znums,0)-isnull(tb2.rktz_nums,0)>0 then 1 else 2 END) else 0 END AS states,
       a.code,a.selltype,salestype,a.set_date,c.supplierid,
       c.s_name AS supplier_name,b.depotid,b.s_name AS depot_name,
       a.znums,a.spsums,isnull(tb2.rktz_nums,0) as refnums,isnull(a.znums,0)-isnull(tb2.rktz_nums,0) as cynums,
       a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
       a.bill,a.comment
FROM {0} AS tb2
LEFT JOIN dbo.u_make AS a on tb2.id = a.id
LEFT JOIN b_depot b ON a.depot_id = b.id
LEFT JOIN dbo.b_supplier c ON a.supplier_id = c.id
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            pt.Data = db.Query(sb.ToString(), null);
            return pt;
        }

        public DbObject GetMake(DbBase db, string id)
        {
            return db.Single(@"select id,selltype,salestype,code,set_date,get_date,depot_id,merchant_id,supplier_id,comment from dbo.u_make where id=@id
             ", new { id });
        }

        public void UpdateRefStates(DbBase db, int refstates, string plan_id)
        {
            db.Update("u_make", new { refstates = refstates }, new { id = plan_id });
        }

        public void AddIndepotPlan(DbBase db, object data)
        {
            db.Insert("u_indepotplan", data);
        }

        /// <summary>
        /// A row with op = 1 comes back only when u_form_ref already holds a row for this code,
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
        /// Raises refcount by one on every u_form_ref row that matches code and reftype, whatever
        /// its dtype. A NULL refcount becomes 1.
        /// </summary>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            db.Execute(@"UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id, reftype });
        }

        /// <summary>
        /// Returns one row per clothing_id with the u_make quantity not yet taken by confirmed
        /// referencing plans (byref = 1, sure &gt; 0). Prices and comment are the MAX over
        /// duplicate lines.
        /// </summary>
        public DbArray GetMakeSub(DbBase db, string make_id, string depot_id, CloudParamEntity p)
        {
            var sql = new StringBuilder();

            if (p.CheckParameter("filter_ref_knum")) //参照存量
            {
                // With filter_ref_knum the open quantity is capped by k_num at depot_id. An open
                // 30 with k_num 25 gives 25, and with k_num 40 gives 30. An item with no stock row
                // is dropped, because cc.k_num > 0 fails on NULL.
                sql.AppendLine(@"WITH sub AS 
                (	
	                SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
    MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
    MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM  u_makesub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@make_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
	                SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_indepotplan a
INNER JOIN dbo.u_indepotplansub b ON b.code=a.id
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
WHERE cc.k_num > 0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END > 0");
                // The style condition is appended after the main WHERE, so it narrows the rows
                // further by the grouped style_id.
                if (p.CheckParameter("filter_ref_style"))
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
            }

            // Stock is ignored in this branch. 50 on the u_make lines minus 20 already planned
            // gives 30, and items whose remainder is zero or less are left out. depot_id is bound
            // either way, but only the stock branch uses it.
            if (!p.CheckParameter("filter_ref_knum"))
            {
                sql.AppendLine(@"WITH sub AS 
                (	
	                SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
    MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
    MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM  u_makesub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@make_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
	            	                SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_indepotplan a
INNER JOIN dbo.u_indepotplansub b ON b.code=a.id
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@make_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	                )
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
WHERE 1=1 AND ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > 0");
                if (p.CheckParameter("filter_ref_style"))
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
            }
            return db.Query(sql.ToString(), new { make_id, depot_id });
        }

        public void AddIndepotPlanSub(DbBase db, object data)
        {
            db.Insert("u_indepotplansub", data);
        }

        public void AddIndepotPlanStyle(DbBase db, object data)
        {
            db.Insert("u_indepotplanstyle", data);
        }

        /// <summary>
        /// Groups plan id's saved lines by style, summing nums and taking the MAX of style_code,
        /// prices and comment. boxid numbers the styles 1, 2, 3 in styleid order.
        /// </summary>
        public DbArray GetIndepotplanStyle(DbBase db, string id)
        {
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_indepotplansub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(sql, new { id });
        }


        /// <summary>
        /// znums is the sum of nums, and each *sums column is the sum of nums times that price.
        /// With no lines the single row holds NULLs, because SQL SUM over no rows is NULL.
        /// </summary>
        public DbObject GetIndepotplanSummany(DbBase db, string id)
        {
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indepotplansub where code=@id
             ", new { id });
        }

        /// <summary>
        /// Writes the given columns onto the u_indepotplan row whose id equals code.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            db.Update("u_indepotplan", data, new { id = code });
        }

        /// <summary>
        /// The inner joins return no row if the plan's supplier or depot record is missing. a.*
        /// returns every header column plus the supplier and depot codes and names.
        /// </summary>
        public DataTable GetIndepotplanItem(DbBase db, string id)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name
FROM dbo.u_indepotplan a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            return db.QueryTable(sql.ToString(), new { id });
        }
    }
}

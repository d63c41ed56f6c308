/*
 * Reads and writes the tables used when confirmed u_make records are referenced into
 * u_outdepotplan records. QueryMakeData pages through those u_make records in two steps. First the
 * filter SQL goes to PageExecTempTable, which leaves the matching rows in pt.MainTempTable. Then a
 * second query joins that table back to u_make, b_depot and b_supplier for display. GetMakeSub
 * returns the u_makesub quantities still open to reference, and the Add methods insert plan
 * header, detail and per-style rows. GetOutDepotPlanStyle and GetOutDepotPlanSummany read a plan's
 * saved detail back, grouped by style or totalled. FormRefBill, AddFromRef and UptFromRef look up,
 * insert and count u_form_ref rows.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    public class DAOutDepotPlanRef
    {
        /// <summary>
        /// Only u_make rows with sure = 1 and ov_sure other than 1 qualify, with NULL read as 0 in
        /// both. The LEFT JOIN keeps makes that have no u_form_refsub row; their tctz_nums is then
        /// NULL.
        /// </summary>
        public DbPageTable QueryMakeData(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,a.code,a.crdate,d.tctz_nums
FROM dbo.u_make AS a 
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");

            // Each filter_states value is compared on its own, and the four values are distinct,
            // so at most one state clause is added. Any other or missing value adds none. "0"
            // keeps makes that no u_outdepotplan row points to through cz_id.
            if (p.Get("filter_states").Value == "0") //取未下单的
            {
                sb.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM u_outdepotplan t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "1") //已下单
            {
                sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_outdepotplan t1 WHERE t1.cz_id = a.id)");
            }
            // NULL is read as 0 on both sides, so znums 100 with tctz_nums 100 passes here, while
            // 100 against 60 only passes under "3".
            if (p.Get("filter_states").Value == "2") //已下单并已下完
            {
                sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_outdepotplan t1 WHERE t1.cz_id = a.id)");
                sb.AppendLine("AND ISNULL(a.znums, 0) = ISNULL(d.tctz_nums, 0)");
            }
            if (p.Get("filter_states").Value == "3") //已下单但未下完
            {
                sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_outdepotplan t1 WHERE t1.cz_id = a.id)");
                sb.AppendLine("AND ISNULL(a.znums, 0) != ISNULL(d.tctz_nums, 0)");
            }

            // Every column and supplier or depot lookup is matched as a substring of the
            // @filter_search_text parameter; one hit in any of them keeps the row.
            if (p.CheckParameter("filter_search_text"))
            {
                sb.AppendLine(@"AND (
a.code LIKE '%'+@filter_search_text+'%' 
OR a.bill LIKE '%'+@filter_search_text+'%' 
OR a.comment LIKE '%'+@filter_search_text+'%'
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.supplierid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%'))");
            }
            // filter_date picks the column that the inclusive BETWEEN range applies to: 0 crdate,
            // 1 chk_date, 2 sure_date. Other values add no date clause.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_supplier"))
            {
                sb.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.CheckParameter("filter_style"))
            {
                // A make passes when at least one of its u_makestyle rows satisfies the style
                // subquery built by GetStyle for that row's style_id.
                sb.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_makestyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            // When system parameter P1002033 is true, a make passes in either of two cases. One is
            // that one of its u_makestyle styles belongs to a brand selected (selection = 1) for
            // @user_id in plat_user_brand. The other is that it has states = 0 and no u_makestyle
            // row at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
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
            pt.Sql = sb.ToString();
            // "crdate desc,code" puts the newest crdate first, with code breaking ties.
            pt.PrimaryKey = "crdate desc,code";
            // This object supplies every @ parameter the clauses above may use, whether or not the
            // clause was added. The state filter compares literal strings, not @filter_states.
            db.PageExecTempTable(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
            // The states column comes out as follows. It is 0 when no u_outdepotplan has cz_id =
            // a.id. Otherwise it is 1 while znums minus tctz_nums is above 0, and 2 when it is
            // not. Example: znums 100 and tctz_nums 60 give states 1, refnums 60 and cynums 40.
            // Ordering by sys_row_number keeps the page order set by PageExecTempTable.
            StringBuilder sb1 = new StringBuilder();
            sb1.AppendLine(string.Format("\r\nSELECT a.id,case when isnull((select top 1 1 from u_outdepotplan where cz_id=a.id),'')!='' \r\n                then (case when isnull(a.znums,0)-isnull(tb2.tctz_nums,0)>0 then 1 else 2 END) else 0 END AS states,\r\n       a.code,a.selltype,salestype,a.set_date,c.supplierid,\r\n       c.s_name AS supplier_name,b.depotid,b.s_name AS depot_name,\r\n       a.znums,a.spsums,isnull(tb2.tctz_nums,0) as refnums,isnull(a.znums,0)-isnull(tb2.tctz_nums,0) as cynums,\r\n       a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,\r\n       a.bill,a.comment\r\nFROM {0} AS tb2\r\nLEFT JOIN dbo.u_make AS a on tb2.id = a.id\r\nLEFT JOIN b_depot b ON a.depot_id = b.id\r\nLEFT JOIN dbo.b_supplier c ON a.supplier_id = c.id\r\nORDER BY tb2.sys_row_number", pt.MainTempTable));

            pt.Data = db.Query(sb1.ToString());
            return pt;
        }

        public DbObject GetMake(DbBase db, string id)
        {
            string sqlText = @"select id,selltype,salestype,code,set_date,get_date,depot_id,merchant_id,supplier_id,comment from dbo.u_make where id=@id
             ";
            DbObject obj = db.Single(sqlText, new { id = id });
            return obj;
        }
        /// <summary>
        /// Sets refstates on the u_make row whose id equals plan_id.
        /// </summary>
        public void UpdateRefStates(DbBase db, int refstates, string plan_id)
        {
            db.Update("u_make", new { refstates = refstates }, new { id = plan_id });
        }
        public void AddOutdepotPlan(DbBase db, object data)
        {
            db.Insert("u_outdepotplan", data);
        }

        /// <summary>
        /// Returns a row with op = 1 when a u_form_ref row matches code, reftype and dtype. The two
        /// integers are written into the text as quoted literals, and only id is a parameter.
        /// </summary>
        public DbObject FormRefBill(DbBase db, string id, int reftype, int dtype)
        {
            string sqlText = "SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'";
            return db.Single(sqlText, new { id = id });
        }

        public void AddFromRef(DbBase db, object data)
        {
            db.Insert("u_form_ref", data);
        }

        /// <summary>
        /// Adds 1 to refcount, reading NULL as 0, on every u_form_ref row with this code and
        /// reftype, whatever its dtype.
        /// </summary>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id = id, reftype = reftype });
        }

        /// <summary>
        /// 获取制单可引用到出仓计划的明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="make_id"></param>
        /// <param name="depot_id"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetMakeSub(DbBase db, string make_id, string depot_id, CloudParamEntity p)
        {
            // Both branches build the same two sets. sub sums u_makesub nums per clothing_id,
            // taking MAX of prices and comment. cysub sums nums already placed on confirmed (sure
            // > 0, byref = 1) u_outdepotplan rows whose cz_id is this make. The open quantity is
            // sub minus cysub.
            StringBuilder sb = new StringBuilder();

            if (p.CheckParameter("filter_ref_knum"))
            {
                // With filter_ref_knum the open quantity is capped by k_num in b_stock for
                // @depot_id. Example: ordered 50 and referenced 20 leaves 30; stock 25 returns 25,
                // stock 40 returns 30. Items with no stock row are dropped, because cc.k_num > 0
                // is not true for NULL.
                sb.AppendLine(@"WITH sub AS 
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
FROM dbo.u_outdepotplan a
INNER JOIN dbo.u_outdepotplansub b ON b.code=a.id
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
WHERE cc.k_num >0 AND CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");

                // The style permission subquery from UserPowerData is appended after the WHERE,
                // tied to aa.style_id.
                if (p.CheckParameter("filter_ref_style"))
                {
                    sb.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            if (!p.CheckParameter("filter_ref_knum"))
            {
                // Without filter_ref_knum, stock is ignored. Ordered 50 and referenced 20 returns
                // 30; ordered 50 and referenced 50 gives 0, so the row is dropped.
                sb.AppendLine( @"WITH sub AS 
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
FROM dbo.u_outdepotplan a
INNER JOIN dbo.u_outdepotplansub b ON b.code=a.id
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@make_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	                )
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
WHERE 1=1 AND ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0");
                if (p.CheckParameter("filter_ref_style"))
                {
                    sb.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            // depot_id is passed in both cases but only the filter_ref_knum query reads it.
            return db.Query(sb.ToString(), new { make_id = make_id, depot_id = depot_id });
        }

        public void AddOutDepotPlanSub(DbBase db, object data)
        {
            db.Insert("u_outdepotplansub", data);
        }

        public void AddOutDepotPlanStyle(DbBase db, object data)
        {
            db.Insert("u_outdepotplanstyle", data);
        }

        /// <summary>
        /// 获取出仓计划按款式汇总的明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetOutDepotPlanStyle(DbBase db, string id)
        {
            // Rows are numbered 1, 2, … as boxid in styleid order, one per style. id is the
            // largest style_code among that style's detail rows.
            string sqlText = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_outdepotplansub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(sqlText, new { id = id });
        }
        public DbObject GetOutDepotPlanSummany(DbBase db, string id)
        {
            // Example: nums 3 at s_price 10 plus nums 2 at s_price 20 gives znums 5 and spsums 70.
            // With no detail rows SUM returns NULL in every column.
            string sqlText = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outdepotplansub where code=@id
             ";
            DbObject obj = db.Single( sqlText, new { id = id });
            return obj;
        }
        /// <summary>
        /// Writes the given values onto the u_outdepotplan row whose id equals code.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            db.Update("u_outdepotplan", data, new { id = code });
        }
        public DataTable GetOutDepotPlanItem(DbBase db, string id)
        {
            StringBuilder sqlText = new StringBuilder();
            // The INNER JOINs return no row for a plan whose supplier_id or depot_id has no match.
            sqlText.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name
FROM dbo.u_outdepotplan a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            return db.QueryTable(sqlText.ToString(), new { id = id });
        }
    }
}

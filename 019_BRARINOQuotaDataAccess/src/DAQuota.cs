/*
 * Builds and runs the SQL Server statements for quota documents: their header rows in u_quota,
 * style rows in u_quotastyle and size lines in u_quotasub. The paged searches query and query2
 * build a filtered SELECT, hand it to PageExecTempTable, and then join the page table named in
 * pt.MainTempTable back to u_quota for the full rows. The getIndent* methods build one #data row
 * per clothing line of an indent, fill in allocated, shipped, stock and retail-sales figures with
 * a series of UPDATEs, and then select or store the result. Other methods add, edit and delete
 * rows, recompute totals, and record batch messages through temp tables.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.Quota.DataAccess
{
    public class DAQuota
    {
        /// <summary>
        /// 通用查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The base SELECT ends in WHERE 1=1, so every optional filter below can start with
            // "and" whatever else has been added.
            var sqlbulider = new StringBuilder();
            sqlbulider.AppendLine(@"
SELECT a.id,a.code,a.crdate,b.depotid AS setdepotid,
       b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,
        e.merchantid AS merchantid ,e.s_name AS merchant_name,a.ov_sure,a.ov_name,ov_date
FROM dbo.u_quota AS a 
LEFT JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
LEFT JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.b_merchant AS e ON c.merchant_id = e.id
WHERE 1=1");
            // Each filter appends SQL text only. The values are bound together later, in the
            // anonymous object passed to PageExecTempTable.
            if (p.CheckParameter("filter_states"))
            {
                sqlbulider.AppendLine("and a.states=@filter_states");
            }
            // The presence of filter_cr_user turns this filter on, but the value compared is
            // p.UserName, bound as @filter_username. The value of filter_cr_user itself is not
            // used.
            if (p.CheckParameter("filter_cr_user"))
            {
                sqlbulider.AppendLine("and a.cr_name = @filter_username");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // A blank or whitespace-only search text adds no condition, even when the
                // parameter is present.
                var data = p.Get("filter_search_text").Value;
                if (!string.IsNullOrWhiteSpace(data))
                {
                    // If filter_search_code is present, only exact matches on code or cz_code
                    // count. Otherwise the text is matched as a substring against depot codes and
                    // names, code, cz_code, comment, bill and selltype.
                    if(p.CheckParameter("filter_search_code")){
                        sqlbulider.AppendLine(@" AND (a.code = @filter_search_text OR a.cz_code = @filter_search_text)");
                    }else{
                        sqlbulider.AppendLine(@"
AND (b.depotid like '%'+@filter_search_text+'%' 
OR b.s_name LIKE '%'+@filter_search_text+'%' 
OR a.code LIKE '%'+@filter_search_text+'%'
OR a.cz_code LIKE '%'+@filter_search_text+'%'
OR c.depotid LIKE '%'+@filter_search_text+'%' 
OR c.s_name LIKE '%'+@filter_search_text+'%' 
OR a.comment LIKE '%'+@filter_search_text+'%'
OR a.bill LIKE '%'+@filter_search_text+'%'  
OR a.selltype LIKE '%'+@filter_search_text+'%')");
                    }
                }
            }
            // filter_date chooses the date column the range applies to: "0" is crdate, "1" is
            // chk_date and "2" is sure_date. Any other value adds no date condition.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sqlbulider.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sqlbulider.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sqlbulider.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            //数据权限
            if (p.UserType == EnumUserType.Customer)
            {
                // For Customer users, rows are limited by EXISTS subqueries that p builds for the
                // sending depot (a.setdepot_id) and the receiving depot (a.depot_id). The first
                // argument is 1 when the matching filter parameter is present and 0 when it is
                // absent.
                if (p.CheckParameter("filter_setdpt"))
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }

                if (p.CheckParameter("filter_getdpt"))
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            // Supplier users get the same two depot EXISTS conditions as customers. When MenuId
            // equals 3001008 they are also limited to sending depots whose parentid is
            // p.Parent_Id.
            if (p.UserType == EnumUserType.Supplier)
            {
                if (p.MenuId == 3001008)
                {
                    sqlbulider.AppendLine(" and b.parentid = @parentid");
                }
                if (p.CheckParameter("filter_setdpt"))
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }

                if (p.CheckParameter("filter_getdpt"))
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            // Keeps a quota only if at least one of its u_quotastyle rows matches the style
            // condition that p.GetStyle builds on style_id.
            if (p.CheckParameter("filter_style"))
            {
                sqlbulider.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_quotastyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            // 是否启用系列可见
            if(p.SystemParams.GetBoolean("P1002033"))
            {
                // When system parameter P1002033 is on, a quota must either have a style whose
                // brand is selected (selection = 1) for the current user in plat_user_brand, or
                // have states = 0 and no u_quotastyle rows at all.
                sqlbulider.AppendLine(
                    "\r\nAND EXISTS (\r\n" +
                    "    SELECT TOP 1 1\r\n" +
                    "    FROM (\r\n" +
                    "        SELECT k1.code\r\n"+
                    "        FROM dbo.u_quotastyle AS k1 (NOLOCK)\r\n" +
                    "        INNER JOIN (\r\n" + 
                    "\t        SELECT t1.id AS style_id \r\n            FROM b_style AS t1 (NOLOCK)\r\n"+
                    "            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id\r\n" +
                    "            WHERE t2.user_id = @filter_user_id AND t2.selection = 1\r\n" +
                    "        ) AS k2 ON k1.style_id = k2.style_id\r\n" +
                    "        UNION ALL\r\n" +
                    "        SELECT s1.id AS code\r\n" +
                    "\t    FROM dbo.u_quota AS s1 (NOLOCK)\r\n" +
                    "\t    LEFT JOIN u_quotastyle AS s2 (NOLOCK) ON s2.code = s1.id\r\n" +
                    "\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' \r\n" +
                    "    ) AS r1\r\n" +
                    "\tWHERE r1.code = a.id\r\n" +
                    ")"
                );
            }
            

            // pt now holds only the filtering SQL. PageExecTempTable applies the paging to it and
            // exposes the page through pt.MainTempTable, which the second query reads.
            pt.Sql = sqlbulider.ToString();
            // The paging order is newest crdate first, with code breaking ties.
            pt.PrimaryKey = "crdate desc,code";
            // One parameter object serves every optional clause. Values for filters that were not
            // appended are bound but not referenced.
            db.PageExecTempTable(pt, new
            {
                parentid = p.Parent_Id,
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
                filter_user_id = p.User_Id
            });
            

            // The second query returns full u_quota rows for the page. It keeps the order of the
            // page table through sys_row_number and carries over the depot and merchant names that
            // were selected above.
            var sqlbulider1 = new StringBuilder();
            // pfcynums is znums minus u_form_refsub.phfc_nums, with NULL counted as 0 on both
            // sides. For example, znums 10 with no refsub row gives fhnums NULL and pfcynums 10.
            sqlbulider1.AppendLine(string.Format(@"
SELECT a.*,ufr.phfc_nums fhnums, ISNULL(a.znums,0)-ISNULL(ufr.phfc_nums,0) pfcynums,
       tb2.setdepotid,tb2.setdepot_name,tb2.depotid,tb2.depot_name,tb2.merchant_name,tb2.merchantid
FROM {0} AS tb2
LEFT JOIN dbo.u_quota AS a on tb2.id = a.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code=a.id
ORDER BY tb2.sys_row_number", pt.MainTempTable));

            // The page rows go into pt.Data, and the same pt object is returned.
            pt.Data = db.Query(sqlbulider1.ToString());
            return pt;
        }
        /// <summary>
        /// Returns one row per clothing line of the indent whose id is code, with quantities and
        /// stock figures joined to style, color and size codes.
        /// </summary>
        public DbArray getIndentQuota(DbBase db, string code)
        {
            // @n is declared and never assigned, so every figure column of #data starts as a NULL
            // INT and stays NULL unless an UPDATE below finds a match. For example, i_num is never
            // set here.
            string sql = @"DECLARE @n INT;
DECLARE @id VARCHAR(100);
SET @id = @code

IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;
SELECT a.id,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,@n AS phnum,@n AS phcy,@n AS fhnum,@n AS k_num,@n AS p_num,
	@n AS i_num,@n AS getk_num,@n AS getzt_num,@n AS getxs_num	
INTO #data
FROM dbo.view_u_indent a,view_u_indentsub b 
WHERE a.id = b.code AND a.id = @id;

--计算配货
WITH sub AS 
(
	SELECT b.clothing_id,SUM(b.nums) AS qh_nums
	FROM dbo.view_u_quota a,view_u_quotasub b 
	WHERE a.id = b.code AND a.sure > 0 AND a.cz_id = @id
	GROUP BY b.clothing_id
	)
UPDATE aa
SET aa.phnum=bb.qh_nums,
	aa.phcy = ISNULL(aa.nums,0)  - ISNULL(bb.qh_nums,0)
FROM #data aa
LEFT JOIN sub bb ON aa.clothing_id = bb.clothing_id;

--计算发货
WITH sub AS 
(
	SELECT b.clothing_id,SUM(b.nums) AS nums 
	FROM dbo.view_u_sell a,view_u_sellsub b ,dbo.view_u_quota c
	WHERE a.id = b.code AND a.sure > 0 AND c.sure>0  AND c.id=a.cz_id AND c.cz_id=@id
	GROUP BY b.clothing_id
	)
UPDATE aa
SET aa.fhnum=bb.nums
FROM #data aa,sub bb
WHERE aa.clothing_id = bb.clothing_id;

--更新发货地库存
UPDATE aa 
SET aa.k_num = bb.k_num,
	aa.p_num = bb.p_num
FROM #data aa,view_b_stock AS bb
WHERE aa.setdepot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id;

--更新店铺库存
UPDATE aa 
SET aa.getk_num = bb.k_num,
	aa.getzt_num = bb.zt_num
FROM #data aa,view_b_stock AS bb
WHERE aa.depot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id;

--计算收货地销售
WITH sub 
AS
(
	SELECT b.clothing_id,SUM(b.nums) AS getxs_nums
	FROM dbo.u_retail (NOLOCK) a,u_retailsub(NOLOCK) b,#data c
	WHERE a.id = b.code AND a.sure>0 AND b.clothing_id = c.clothing_id
		AND a.depot_id = c.depot_id
	GROUP BY b.clothing_id
	)
UPDATE aa
SET aa.getxs_num = bb.getxs_nums
FROM #data aa,sub bb
WHERE aa.clothing_id = bb.clothing_id;

SELECT a.*,
	c.st_bd,b.clothingid,c.styleid,c.s_name AS style_name,
	b.colorid,b.sizeid,d.colorname AS color_name
FROM #data a
INNER JOIN dbo.view_b_clothing b ON a.clothing_id = b.id 
INNER JOIN dbo.view_b_style c ON b.style_id = c.id 
INNER JOIN view_b_color d ON b.color_id = d.id 
INNER JOIN view_b_size e ON b.size_id = e.id 
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;
";
            // Every step runs in a single batch, so #data persists through the updates until the
            // final SELECT.
            return db.Query(sql, new { code });
        }

		//配货单带库存
        public DbArray getIndentQuotaP(DbBase db, string code, string check)
        {
            // Works like getIndentQuota, but the source of the allocated quantity depends on
            // check, and the intermediate sums are kept in #quota_ref and #sell_ref.
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
DECLARE @n INT;
DECLARE @id VARCHAR(100);
SET @id = @code

IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;
SELECT a.id,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,@n AS phnum,@n AS phcy,@n AS fhnum,@n AS k_num,@n AS p_num,
	@n AS i_num,@n AS getk_num,@n AS getzt_num,@n AS getxs_num	
INTO #data
FROM dbo.view_u_indent a,view_u_indentsub b 
WHERE a.id = b.code AND a.id = @id;");
            // Only the exact string "false" takes the allocated quantity from
            // view_quotaref_ovnums.quota_nums. Any other value, including null or "False", sums
            // the lines of every quota with cz_id equal to the indent, whether confirmed or not.
            if (check == "false")
            {
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#quota_ref')<>0 DROP TABLE #quota_ref;
SELECT a.clothing_id,SUM(a.quota_nums) AS qh_nums
INTO #quota_ref
FROM dbo.view_quotaref_ovnums AS a
WHERE a.indent_id = @id
GROUP BY a.clothing_id");
            }
            else
            {
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#quota_ref')<>0 DROP TABLE #quota_ref;
SELECT b.clothing_id,SUM(b.nums) AS qh_nums
INTO #quota_ref
FROM dbo.view_u_quota a,view_u_quotasub b 
WHERE a.id = b.code AND a.cz_id = @id
GROUP BY b.clothing_id");
            }

            // With the LEFT JOIN, lines with no allocation get phnum NULL and phcy equal to nums.
            // For example, nums 10 and qh_nums 6 give phcy 4.
            sql.AppendLine(@"
--计算配货
UPDATE aa SET aa.phnum = bb.qh_nums,aa.phcy = ISNULL(aa.nums,0) - ISNULL(bb.qh_nums,0)
FROM #data AS aa
LEFT JOIN #quota_ref AS bb ON aa.clothing_id = bb.clothing_id;");

            // Shipped quantity counts only confirmed sell documents whose cz_id is a confirmed
            // quota of this indent. Because of the INNER JOIN, lines with no such sales keep fhnum
            // NULL.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#sell_ref')<>0 DROP TABLE #sell_ref;
SELECT b.clothing_id,SUM(b.nums) AS nums 
INTO #sell_ref
FROM dbo.view_u_sell a,view_u_sellsub b ,dbo.view_u_quota c
WHERE a.id = b.code AND a.sure > 0 AND c.sure>0  AND c.id=a.cz_id AND c.cz_id=@id
GROUP BY b.clothing_id

--计算发货
UPDATE aa SET aa.fhnum = bb.nums
FROM #data aa
INNER JOIN #sell_ref bb ON aa.clothing_id = bb.clothing_id;");

            // The sending depot's stock fills k_num and p_num. The receiving depot's stock fills
            // getk_num and getzt_num. Confirmed retail sales at the receiving depot fill
            // getxs_num.
            sql.AppendLine(@"
--更新发货地库存
UPDATE aa 
SET aa.k_num = bb.k_num,
	aa.p_num = bb.p_num
FROM #data aa,view_b_stock AS bb
WHERE aa.setdepot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id;

--更新店铺库存
UPDATE aa SET aa.getk_num = bb.k_num,aa.getzt_num = bb.zt_num
FROM #data aa,view_b_stock AS bb
WHERE aa.depot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id;

--计算收货地销售
WITH sub AS
(
	SELECT b.clothing_id,SUM(b.nums) AS getxs_nums
	FROM dbo.u_retail (NOLOCK) a,u_retailsub(NOLOCK) b,#data c
	WHERE a.id = b.code AND a.sure>0 AND b.clothing_id = c.clothing_id AND a.depot_id = c.depot_id
	GROUP BY b.clothing_id
)
UPDATE aa SET aa.getxs_num = bb.getxs_nums
FROM #data aa,sub bb
WHERE aa.clothing_id = bb.clothing_id;

SELECT a.*,c.st_bd,b.clothingid,c.styleid,c.s_name AS style_name,b.colorid,b.sizeid,d.colorname AS color_name
FROM #data a
INNER JOIN dbo.view_b_clothing b ON a.clothing_id = b.id 
INNER JOIN dbo.view_b_style c ON b.style_id = c.id 
INNER JOIN view_b_color d ON b.color_id = d.id 
INNER JOIN view_b_size e ON b.size_id = e.id 
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;");

            // Only code is bound. The check value affects the text of the SQL, not its parameters.
            return db.Query(sql.ToString(), new { code });
        }

        //查询批复调拨单
        public DbObject getQuotaSp(DbBase db,string cz_id)
        {
            // Looks up the approval row in u_quota_sp whose cz_id matches, returning its id,
            // chk_sure and end_date.
            string sql = @"SELECT id,a.chk_sure,a.end_date FROM dbo.u_quota_sp  a
WHERE cz_id = @cz_id ;";
            return db.QueryItem(sql, new { cz_id });
        }
        /// <summary>
        /// Returns every size line of the quota whose id is given.
        /// </summary>
        public DbArray getQuotaSub(DbBase db, string id)
        {
            string sql = @"select * from u_quotasub where code = @id";
            return db.Query(sql, new { id });
        }
        /// <summary>
        /// Returns the u_quota header row whose id is given.
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            string sql = @"select * from u_quota where id = @id";
            return db.QueryItem(sql, new { id });
        }
        /// <summary>
        /// Joins the id values of dba into one comma-separated string. For example, ids "a" and "b"
        /// give "a,b".
        /// </summary>
        public string GetParams(DbArray dba)
        {
            StringBuilder builder = new StringBuilder();
            foreach (DbObject item in dba)
            {
                // A trailing comma is added after each id and removed at the end.
                builder.Append(string.Format("{0},", item.GetString("id")));
            }
            // An empty dba leaves the builder empty and throws. A single item with an empty id
            // gives "," and so returns "" instead of throwing.
            if (builder.ToString().Length < 1) throw new Exception("请传入正确ID!");
            return builder.ToString().Substring(0, builder.ToString().Length - 1);

        }
        /// <summary>
        /// 配货返修单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="tablename"></param>
        public void getIndentrepairQuota(DbReport db, string code, string tablename)
        {
            // Here @code is a quota id. Its cz_id locates the indent whose lines fill #data, while
            // phnum and i_num come from this quota's own lines, confirmed or not. fhcy is the
            // indent quantity minus what the indent's confirmed quotas have shipped, with NULL
            // counted as 0. The final SELECT ... INTO creates the table named by tablename, so
            // that table must not already exist.
            string sql = string.Format(@"DECLARE @n INT;
DECLARE @id VARCHAR(100);
DECLARE @cz_id VARCHAR(100);
SET @id = @code
SET @cz_id = (SELECT cz_id FROM dbo.view_u_quota WHERE id=@id)

IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;
SELECT a.id,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,@n AS phnum,@n AS phcy,@n AS fhcy,@n AS fhnum,@n AS k_num,@n AS p_num,
	@n AS i_num,@n AS getk_num,@n AS getzt_num,@n AS getxs_num	
INTO #data
FROM dbo.view_u_indent a,view_u_indentsub b 
WHERE a.id = b.code AND a.id = @cz_id;

--计算配货
WITH sub AS 
(
	SELECT b.clothing_id,SUM(b.nums) AS qh_nums
	FROM dbo.view_u_quota a,view_u_quotasub b 
	WHERE a.id = b.code AND a.id = @id --AND a.sure > 0
	GROUP BY b.clothing_id
	)
UPDATE aa
SET aa.phnum=bb.qh_nums,
	aa.i_num=bb.qh_nums,
	aa.phcy = ISNULL(aa.nums,0)  - ISNULL(bb.qh_nums,0)
FROM #data aa
LEFT JOIN sub bb ON aa.clothing_id = bb.clothing_id;

--计算发货
WITH sub AS 
(
	SELECT b.clothing_id,SUM(b.nums) AS nums 
	FROM dbo.view_u_sell a,view_u_sellsub b ,dbo.view_u_quota c
	WHERE a.id = b.code AND a.sure > 0 AND c.sure>0  AND c.id=a.cz_id AND c.cz_id=@cz_id
	GROUP BY b.clothing_id
	)
UPDATE aa
SET aa.fhnum=bb.nums,
    aa.fhcy = ISNULL(aa.nums,0)  - ISNULL(bb.nums,0)
FROM #data aa--,sub bb
--WHERE aa.clothing_id = bb.clothing_id;
LEFT JOIN sub bb ON aa.clothing_id = bb.clothing_id;

--更新发货地库存
UPDATE aa 
SET aa.k_num = bb.k_num,
	aa.p_num = bb.p_num
FROM #data aa,view_b_stock AS bb
WHERE aa.setdepot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id;

--更新店铺库存
UPDATE aa 
SET aa.getk_num = bb.k_num,
	aa.getzt_num = bb.zt_num
FROM #data aa,view_b_stock AS bb
WHERE aa.depot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id;

--计算收货地销售
WITH sub 
AS
(
	SELECT b.clothing_id,SUM(b.nums) AS getxs_nums
	FROM dbo.u_retail (NOLOCK) a,u_retailsub(NOLOCK) b,#data c
	WHERE a.id = b.code AND a.sure>0 AND b.clothing_id = c.clothing_id
		AND a.depot_id = c.depot_id
	GROUP BY b.clothing_id
	)
UPDATE aa
SET aa.getxs_num = bb.getxs_nums
FROM #data aa,sub bb
WHERE aa.clothing_id = bb.clothing_id;

SELECT a.*,
	c.st_bd,b.clothingid,c.styleid,c.s_name AS style_name,
	b.colorid,b.sizeid,d.colorname AS color_name,e.sizename AS size_name
INTO
    {0}
FROM #data a
INNER JOIN dbo.view_b_clothing b ON a.clothing_id = b.id 
INNER JOIN dbo.view_b_style c ON b.style_id = c.id 
INNER JOIN view_b_color d ON b.color_id = d.id 
INNER JOIN view_b_size e ON b.size_id = e.id 
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;
", tablename);
            // The result is written to the table named by tablename and nothing is returned, so
            // the caller reads that table afterwards.
            db.Execute(sql, new { code });
        }
        /// <summary>
        /// 配货单带库存返修单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Searches only confirmed quotas (sure > 0) whose ov_sure is 0 or NULL. The INNER
            // JOINs also drop quotas whose sending or receiving depot has no b_depot row.
            var sqlbulider = new StringBuilder();
            sqlbulider.AppendLine(@"
SELECT a.id,a.code,a.crdate,b.depotid AS setdepotid,
       b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_quota a 
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE ISNULL(a.sure,0) > 0 AND ISNULL(a.ov_sure,0) = 0");
            // filter_states "0" keeps quotas that no u_sell row references through cz_id. "1"
            // keeps those that at least one u_sell row references. Other values add nothing.
            if (p.CheckParameter("filter_states"))
            {
                if (p.Get("filter_states").Value == "0")
                {
                    sqlbulider.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.u_sell AS t1(nolock) WHERE t1.cz_id >0 and t1.cz_id = a.id)");
                }
                if (p.Get("filter_states").Value == "1")
                {
                    sqlbulider.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM dbo.u_sell AS t1(nolock) WHERE t1.cz_id>0 and t1.cz_id = a.id)");
                }
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                sqlbulider.AppendLine("and a.cr_name = @filter_username");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sqlbulider.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sqlbulider.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sqlbulider.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            //数据权限
            if (p.UserType == EnumUserType.Customer)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }

                if (p.CheckParameter("filter_getdpt"))
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            // This block runs for Supplier users and also for any user on menu 3001033. A Customer
            // on that menu therefore gets both its own depot conditions and these.
            if (p.MenuId == 3001033 || p.UserType == EnumUserType.Supplier)
            {
                sqlbulider.AppendLine(" and b.parentid = @parentid");
                if (p.CheckParameter("filter_setdpt"))
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }

                if (p.CheckParameter("filter_getdpt"))
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sqlbulider.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            if (p.CheckParameter("filter_style"))
            {
                sqlbulider.AppendFormat(" AND EXISTS(SELECT TOP 1 1 FROM (SELECT code FROM dbo.u_quotastyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // Only an exact empty string is skipped here. A whitespace-only search text is
                // still matched as a substring.
                if (p.Get("filter_search_text").Value != "")
                {
                    sqlbulider.AppendLine(@"AND (
b.depotid LIKE '%'+@filter_search_text+'%' 
OR b.s_name LIKE '%'+@filter_search_text+'%' 
OR a.code LIKE '%'+@filter_search_text+'%'
OR c.depotid LIKE '%'+@filter_search_text+'%' 
OR c.s_name LIKE '%'+@filter_search_text+'%' 
OR a.comment LIKE '%'+@filter_search_text+'%' 
OR a.bill LIKE '%'+@filter_search_text+'%' 
OR a.cz_code LIKE '%'+@filter_search_text+'%' 
OR a.selltype LIKE '%'+@filter_search_text+'%')");
                }
            }
            // 是否启用系列可见
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // The same brand-visibility condition as in query, applied when P1002033 is on.
                sqlbulider.AppendLine(
                    "\r\nAND EXISTS (\r\n" +
                    "    SELECT TOP 1 1\r\n" +
                    "    FROM (\r\n" +
                    "        SELECT k1.code\r\n" +
                    "        FROM dbo.u_quotastyle AS k1 (NOLOCK)\r\n" +
                    "        INNER JOIN (\r\n" +
                    "\t        SELECT t1.id AS style_id \r\n            FROM b_style AS t1 (NOLOCK)\r\n" +
                    "            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id\r\n" +
                    "            WHERE t2.user_id = @filter_user_id AND t2.selection = 1\r\n" +
                    "        ) AS k2 ON k1.style_id = k2.style_id\r\n" +
                    "        UNION ALL\r\n" +
                    "        SELECT s1.id AS code\r\n" +
                    "\t    FROM dbo.u_quota AS s1 (NOLOCK)\r\n" +
                    "\t    LEFT JOIN u_quotastyle AS s2 (NOLOCK) ON s2.code = s1.id\r\n" +
                    "\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' \r\n" +
                    "    ) AS r1\r\n" +
                    "\tWHERE r1.code = a.id\r\n" +
                    ")"
                );
            }

            // Paging follows the same order as in query: newest crdate first, then code.
            pt.Sql = sqlbulider.ToString();
            pt.PrimaryKey = "crdate desc,code";
            db.PageExecTempTable(pt, new
            {
                parentid = p.Parent_Id,
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username=p.UserName,
                filter_user_id = p.User_Id
            });
            // pfcynums is computed without ISNULL here, so it is NULL whenever znums or phfc_nums
            // is NULL. cz_states is 1 when any u_sell row has this quota as its cz_id, and 0
            // otherwise.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format(@"
SELECT a.*,d.phfc_nums AS fhnums,(a.znums - d.phfc_nums) AS pfcynums,
       CASE WHEN ISNULL((SELECT top 1 1 FROM dbo.u_sell AS t1 WHERE t1.cz_id = a.id),0) = 0 
            THEN 0 ELSE 1 END AS cz_states,
       tb2.setdepotid,tb2.setdepot_name,tb2.depotid,tb2.depot_name
FROM {0} AS tb2
LEFT JOIN dbo.u_quota AS a on tb2.id = a.id
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
ORDER BY tb2.sys_row_number", pt.MainTempTable));

            // The full rows of the page replace pt.Data, and pt is returned.
            pt.Data = db.Query(sb.ToString());
            return pt;
        }

        /// <summary>
        /// 获取款数据Sql
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string insertCrossSubdata(DbBase db, string id)
        {
            // The SQL writes into @@temptable, and the builder exposes the real table through
            // TableName after Execute.
            var sql_builder = new SqlBuilderEntity(db);
            // Joins each size line of quota id to its clothing, style, color and size, and to
            // b_looksub by the style's brand_id. Lines without a match in any of these tables drop
            // out. The amounts are quantity times price; for example, nums 3 at x_price 50 gives
            // xpsums 150.
            sql_builder.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_quotasub a,dbo.b_clothing b
	WHERE a.code=@id and a.clothing_id=b.id
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
    a.rptsize_id,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.j_cost,a.nums*a.j_cost AS jhsums,
	e.[name] AS brand_name ,
    b.[st_year] ,
    b.[st_month] ,
    b.[st_dl] ,
    b.[st_xl] ,
    b.[st_cloth] ,
    b.[st_xz] ,
    b.[st_type] ,
    b.[st_sex] ,
    b.[st_pitch] ,
    b.[st_patern] ,
    b.[st_bd] ,
    b.[st_selltype] ,
    b.[st_form] ,
    b.[st_stylist] ,
    b.[st_price] ,
    b.[unit],
    b.[comment] AS style_comment,
    b.x_price AS style_xprice,
    a.comment AS bill_style_comment
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            // The temp table must be filled before the FROM fragment is returned, because the
            // caller's SELECT reads from it.
            sql_builder.Execute(new { id });
            // Returns a FROM clause with alias tb, for example "from <table> as tb", for the
            // caller to put after its own select list.
            return "from " + sql_builder.TableName + " as tb";
        }


        /// <summary>
        /// 新建
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            // Inserts data as a new u_quota header row.
            db.Insert("u_quota", data);
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        public void edit(DbBase db, object data, string p)
        {
            // p is the id of the u_quota row that is updated.
            db.Update("u_quota", data, new { id = p });
        }
        /// <summary>
        /// 删除主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void del(DbBase db, string id, int reftype)
        {
            //引用计数更新
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_quota WHERE id=@id) and reftype=@reftype",new{id, reftype});
            //引用计数更新为零或空则删除引用表
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_quota WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_quota WHERE id=@id) and reftype=@reftype
END", new { id, reftype });
            // The two u_form_ref statements above find the indent through this quota's cz_id in
            // u_quota, so they must run before the header is deleted. A NULL refcount becomes -1
            // and is therefore deleted.
            db.Execute("delete from u_quotastyle where code=@id",new{id});
            db.Execute("delete from u_quotasub where code=@id", new { id });
            // Style rows and size lines are deleted before the header. The logistics rows and the
            // u_indent_cz links are removed afterwards, whether this id appears as code or as
            // cz_id.
            db.Execute("delete from u_quota where id=@id", new { id });
            db.Execute("delete from u_logistics where code=@id", new { id });
            db.Execute("delete from u_indent_cz where code = @id", new { id });//配货 返修关系
            db.Execute("delete from u_indent_cz where cz_id = @id", new { id }); //配货 返修关系
        }
        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="reftype"></param>
        public void batchdel(DbBase db, string id, int reftype)
        {
            // id holds the ids joined with ',' (quote, comma, quote), as BLQuota.BatchDel builds it.
            //引用计数更新
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-(SELECT COUNT(1) FROM dbo.u_quota q WHERE q.cz_id=u_form_ref.code AND CHARINDEX(''','''+CAST(q.id AS VARCHAR(100))+''',''',''','''+@id+''',''')>0) WHERE code IN(SELECT cz_id FROM dbo.u_quota WHERE CHARINDEX(''','''+CAST(id AS VARCHAR(100))+''',''',''','''+@id+''',''')>0) and reftype=@reftype", new { id, reftype });
            //引用计数更新为零或空则删除引用表
            db.Execute(@"IF EXISTS(SELECT 1 FROM u_form_ref WHERE code IN(SELECT cz_id FROM dbo.u_quota WHERE CHARINDEX(''','''+CAST(id AS VARCHAR(100))+''',''',''','''+@id+''',''')>0) and reftype=@reftype and refcount<=0)
BEGIN
	DELETE FROM u_form_ref WHERE code IN(SELECT cz_id FROM dbo.u_quota WHERE CHARINDEX(''','''+CAST(id AS VARCHAR(100))+''',''',''','''+@id+''',''')>0) and reftype=@reftype and refcount<=0
END", new { id, reftype });
            // Each row is deleted only if its id, wrapped in the ',' separators, appears in the
            // wrapped list. With @id a','b, the string searched is ','a','b',' and id a matches as
            // ','a','. No partial id matches.
            db.Execute("delete from u_quotastyle where CHARINDEX(''','''+CAST(code AS VARCHAR(100))+''',''',''','''+@id+''',''')>0", new { id });
            db.Execute("delete from u_quotasub where CHARINDEX(''','''+CAST(code AS VARCHAR(100))+''',''',''','''+@id+''',''')>0", new { id });
            // The reference-count statements above read cz_id from u_quota, so this header delete
            // must come after them. Each indent's refcount drops by the number of listed quotas
            // that point to it; for example, two quotas of one indent lower it by 2.
            db.Execute("delete from u_quota where CHARINDEX(''','''+CAST(id AS VARCHAR(100))+''',''',''','''+@id+''',''')>0", new { id });
            db.Execute("delete from u_logistics where CHARINDEX(''','''+CAST(code AS VARCHAR(100))+''',''',''','''+@id+''',''')>0", new { id });
        }
        /// <summary>
        /// 计算汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DataTable GetSummany(DbBase db, string code)
        {
            // An aggregate with no GROUP BY always returns exactly one row. When the quota has no
            // lines, every total in it is NULL.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\n"
                + "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_quotasub where code=@code", new { code });
        }

        /// <summary>
        /// 更新主表汇总
        /// </summary>
        public void updatesummany(DbBase db, string id)
        {
            // Rows[0] always exists because GetSummany returns one aggregate row. The five totals
            // are copied onto the header row.
            var dt = GetSummany(db, id);
            var data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
            };
            db.Update("u_quota", data, new { id });
        }

        //删除子表
        public void delsub(DbBase db,string style_code)
        {
            // style_code is the id of a u_quotastyle row. The statement deletes that row and every
            // u_quotasub line linked to it through style_code.
            string sql = @"delete from u_quotastyle where id=@id;
delete from u_quotasub where style_code=@id;";
            db.Execute(sql,new{id=style_code});
        }

        //修改子表
        public void editsub(DbBase db,object data,string p)
        {
            // The same data object updates the style row by id and all of its size lines by
            // style_code.
            db.Update("u_quotastyle",data,new {id=p});
            db.Update("u_quotasub",data,new {style_code=p});
        }
        //检查款明细
        public void check_chksure(DbBase db,string id)
        {
            // Approval needs at least one line with nums not equal to 0, so negative quantities
            // also count. Otherwise a ResultException is thrown.
            if (!db.ExistsSql("select top 1 1 from u_quotasub where code=@id and nums != 0",new {id}))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }
        public DbObject check_status(DbBase db, string id)
        {
            // Returns the whole u_quota row, so the caller can inspect its status fields.
            return db.Single("select * from u_quota where id=@id", new { id });
        }
        public void edit_status(DbBase db, object data, object where)
        {
            // Both the values and the where condition come from the caller, so this can update any
            // set of u_quota rows.
            db.Update("u_quota", data, where);
        }
        //款查询
        public DataTable querystyle(DbBase db,string id)
        {
            // Returns the quota's style rows with their style code and name, ordered by boxid and
            // then styleid.
            string sql = @"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_quotastyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id
ORDER BY a.boxid,b.styleid";
            return db.QueryTable(sql,new {id});
        }

        //尺码查询
        public DataTable querysub(DbBase db,string style_code)
        {
            // Returns each size line of one style row with its clothing code and quantity.
            string sql = @"SELECT a.style_code,b.clothingid,a.nums--,b.color_id,b.size_id,a.nums
FROM dbo.u_quotasub  a,b_clothing b
WHERE a.style_code=@style_code and a.clothing_id=b.id;";
            return db.QueryTable(sql,new {style_code});
        }

        //查询是否出库
        public bool CheckSellUse(DbBase db, string id)
        {
            // True when any u_sell row names this quota as its cz_id.
            string sql = "SELECT 1 FROM dbo.u_sell a WHERE a.cz_id=@id";
            return db.ExistsSql(sql,new{id});
        }

        //删除颜色尺码
        public void deldimensub(DbBase db,string id,string styleid,string colorid)
        {
            // styleid and colorid are codes matched against b_style.styleid and b_color.colorid,
            // not row ids. Only lines of quota id whose clothing has that style and color are
            // deleted.
            string sql = @"WITH style AS
(
SELECT a.id as style_id FROM dbo.b_style a
WHERE a.styleid=@styleid
),
color AS 
(
SELECT id AS color_id FROM dbo.b_color b
WHERE b.colorid=@colorid
)
DELETE a FROM dbo.u_quotasub a
INNER JOIN dbo.b_clothing b ON a.clothing_id = b.id
WHERE 
EXISTS(SELECT 1 FROM style c WHERE c.style_id=b.style_id) 
AND EXISTS(SELECT 1 FROM color d WHERE d.color_id=b.color_id)
AND a.code=@id";
            db.Execute(sql,new{id,styleid,colorid});
        }

        //计算头
        public DataTable GetStyleSummany(DbBase db,string code,string styleid)
        {
            // Sums nums over the lines of quota code whose u_quotastyle row has a style with code
            // styleid. With no match, one row is returned with nums NULL.
            string sql = @"WITH sub AS
(
SELECT * FROM u_quotasub a
WHERE a.code=@code
),
style AS
(
SELECT a.id as style_id FROM dbo.b_style a
WHERE a.styleid=@styleid
)
SELECT SUM(b.nums) AS nums FROM u_quotastyle a
INNER JOIN sub b ON a.id=b.style_code
WHERE EXISTS(SELECT 1 FROM style c WHERE c.style_id=a.style_id)
";
            return db.QueryTable(sql,new{code,styleid});
        }

        //修改头
        public void updatestyle(DbBase db,string id,string styleid)
        {
            var dt = GetStyleSummany(db,id,styleid);
            // The summed quantity is written back onto the quota's style row for that style code,
            // so the style row matches its size lines after they change.
            string sql = "UPDATE u_quotastyle SET nums=@nums WHERE code=@code AND style_id=(SELECT id AS style_id FROM dbo.b_style b WHERE b.styleid=@styleid)";
            db.Execute(sql,new{nums=dt.Rows[0]["nums"],code=id,styleid});
        }
		
		
		/// <summary>
        /// 新增消息记录并返回单据ID集合
        /// </summary>
        /// <param name="db">Db链接对象</param>
        /// <param name="tmpTableName">传入的临时表名</param>
        /// <param name="tablename">传入的表名</param>
        /// <param name="typename">传入的业务类型({@link BRARINO.Basis.DataModel.EnumBatchBillType})</param>
        /// <param name="cr_user">操作员ID</param>
        /// <param name="cr_name">操作员姓名</param>
        /// <returns></returns>
        public DbArray InsertAndQueryOKItems(DbFactory db, string tmpTableName, string tablename, string typename, string cr_user, string cr_name)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            // tmpTableName supplies the candidate ids. flag is 1 when the bill has no open (states
            // 0) s_batchbill_info row for this typename and cr_user, and -1 when it has one. Only
            // flag 1 bills whose u_quota cr_user equals @cr_user get a new message row; ids with
            // no u_quota row drop out because their cr_user is NULL.
            builder.Sql.AppendLine(string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#data') IS NOT NULL DROP TABLE #data;

select a.id as bill_id,c.code as bill_code,b.id as info_id,case when isnull(b.id,0)=0 then 1 else -1 end as flag,c.cr_user
into #data
from {0} a 
left join s_batchbill_info b on (a.id=b.bill_id and b.typename=@typename and b.cr_user=@cr_user and b.states=0)
left join u_quota c(nolock) on a.id=c.id

--添加记录
insert into s_batchbill_info(tablename,id,msg,cr_date,typename,cr_user,cr_name,states,bill_id,bill_code)
select @tablename,dbo.func_newid(),'消息记录['+CONVERT(VARCHAR(50),GETDATE(),120)+']',GETDATE(),@typename,@cr_user,@cr_name,0,a.bill_id,a.bill_code
from #data a where a.flag>0 and a.cr_user=@cr_user

select distinct a.bill_id from #data a where a.flag>0 and a.cr_user=@cr_user;

", tmpTableName));

            // Returns the distinct bill_ids that just received a message row. Bills already
            // holding an open record, or created by another user, are left out.
            return builder.Query(new { tablename, typename, cr_user, cr_name });
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        /// <param name="db">Db链接对象</param>
        /// <param name="fields_type">临时表字段类型</param>
        /// <returns></returns>
        public string CreateTMP(DbFactory db, string fields_type)
        {
            // fields_type is inserted verbatim as the column list of #tmp, for example "id
            // VARCHAR(100)".
            SqlBuilderEntity sb = new SqlBuilderEntity(db);

            // SELECT * INTO from the empty #tmp copies only the column structure, so the table
            // created for @@temptable starts empty.
            sb.Sql.AppendLine(string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    {0}
)

SELECT *
INTO @@temptable
FROM #tmp
", fields_type));

            sb.Execute(new { });

            // Returns the name of the created table, which the caller fills and reads afterwards.
            return sb.TableName;
        }

    }
}

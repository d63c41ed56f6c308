/*
 * Builds and runs one T-SQL batch that ranks confirmed retail sales in a date window against the
 * same window one year earlier, then returns one page of the result. GetRetailTbRateInfo first
 * prepares shared join and filter fragments from the depot and style scopes and two parameter
 * switches. It then appends one block, chosen by the report menu and grouping, that fills
 * #temp_main per key and #temp_merge with a total row and ranked rows. A shared closing block
 * turns #temp_merge into quantities, amounts and percentage shares of the total, writes them to a
 * result table and drops the temp tables, and the paging query reads that table.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.Common;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// BI报表-配货业务-业务处理
    /// </summary>
    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport
    {
        /// <summary>
        /// Returns one page of a year-on-year sales ranking. temp_dpt and temp_style name
        /// caller-built tables of depot and style ids, and they are used only when isdpt or issty
        /// is true; otherwise the user's permission tables in p.PowerDb_name supply the scope.
        /// obj_params carries the row limit and two switches, while p carries the menu, grouping,
        /// price kind and the two filter dates. pt receives the sort key and the final SELECT
        /// before PageQuery runs it.
        /// </summary>
        public DbPageTable GetRetailTbRateInfo(DbBase db, DbPageTable pt, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, CloudParamEntity p)
        {
            // Every SQL block below is appended to this one builder, so the report runs as a
            // single batch in one Execute call; that is why temp tables created in early blocks
            // are still visible to the later ones.
            SqlBuilderEntity main_sql = new SqlBuilderEntity((DbFactory)db, p);
            // Depot scope join written for queries where u_retail is aliased a; it is spliced only
            // into the #temp_re and #temp_tb header selections, so depot filtering is settled
            // before any sale line is summed.
            StringBuilder sb_jc1 = new StringBuilder();
            // Clothing scope join written for queries where u_retailsub is aliased b; it is
            // spliced into the aggregation inserts of most grouping blocks, so those blocks must
            // keep the alias b for the sale lines.
            StringBuilder sb_jc = new StringBuilder();
            // Upper bound for the ranked rows, pasted into each SELECT TOP; it never limits the
            // total row, which is inserted separately over all keys.
            int show_count = obj_params.GetInt32("P1001301");
            // A setting that reads as 0 is treated as unset.
            if (show_count == 0)
            {
                // With no configured limit the ranking shows at most 100 rows, for example 100 of
                // 150 stores in scope.
                show_count = 100;
            }
            // Switch that decides whether sale lines tied to styles flagged st_wl are left out of
            // every aggregation below.
            bool p1001303 = obj_params.GetBoolean("P1001303");
            // Extra WHERE condition shared by both periods of every grouping block; it stays empty
            // when the switch is off, so the blocks then keep only their own conditions.
            StringBuilder sb_wl = new StringBuilder();
            // The condition is built once here and pasted into every aggregation, so the current
            // and prior periods always use the same exclusion.
            if (p1001303)
            {
                // Excludes a sale line when its clothing belongs to a style with st_wl = 1. The
                // text starts with AND so it can follow the WHERE 1 = 1 of each block, and it
                // refers to b.clothing_id, so b must be the u_retailsub alias wherever it is
                // pasted.
                sb_wl.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
            }
            // A caller-supplied depot table is joined as it is, and no #dpt is built on this path.
            if (isdpt)
            {
                // Inner join, so a receipt whose depot is not in the caller's table never reaches
                // #temp_re or #temp_tb.
                sb_jc1.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
            }
            else
            {
                // Otherwise the depot scope comes from the user's own permission table, named
                // power_dpt followed by the userid from p.UserInfo inside the database
                // p.PowerDb_name, keeping only rows with access = 1. Any #dpt left on the
                // connection is dropped first so SELECT INTO can create it again without an error.
                main_sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                // Points the depot join at the #dpt just built, so both paths give sb_jc1 the same
                // alias dpt and the same join condition.
                sb_jc1.AppendLine("INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
            }
            // Sale lines carry clothing_id and not style_id, so on both paths the style scope is
            // expanded into #temp_cloth, a list of clothing ids.
            if (issty)
            {
                // Expands the caller's style table into every clothing id of those styles;
                // #temp_cloth is dropped first if it already exists on the connection.
                main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN " + temp_style + @" AS b ON a.style_id = b.id");
                // Inner join, so a sale line whose clothing is outside the style scope is not
                // summed in any block that splices sb_jc.
                sb_jc.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }
            else
            {
                // Without a caller style table, #sty is loaded from the user's power_sty table,
                // named with the same userid suffix inside p.PowerDb_name, again keeping only rows
                // with access = 1.
                main_sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                // Same expansion as the other branch but from #sty, so #temp_cloth has the same
                // single column on both paths and later blocks need not know which path ran.
                main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                // Identical join text to the other branch, because #temp_cloth has the same shape
                // either way.
                sb_jc.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }
            // @tb_begdate is @begdate one year back. If @enddate is already past, @tb_enddate is
            // @enddate one year back; otherwise it keeps that prior-year date but takes the
            // current time of day, and @calc_enddate caps the current window the same way. So a
            // window ending today compares with last year only up to the same clock time. #temp_re
            // and #temp_tb keep in-scope headers with sure > 0 that have a line in their window,
            // nonzero fcalcsums required when P1001343 is set. #temp_brand lists clothing ids
            // whose style brand is assigned to @user_id.
            main_sql.AppendLine(@"
DECLARE @tb_begdate DATETIME,@tb_enddate DATETIME
SELECT @tb_begdate = DATEADD(YEAR,-1,@begdate),@tb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) +' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END

DECLARE @calc_enddate DATETIME
SET @calc_enddate = CASE WHEN @enddate < GETDATE() THEN @enddate ELSE CONVERT(VARCHAR(10), @enddate, 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END

IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
SELECT a.id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + sb_jc1.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @calc_enddate
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @calc_enddate
        " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
		GROUP BY b.code,b.fcalcsums
	) AS aa
	WHERE aa.code = a.id
)

IF OBJECT_ID('tempdb..#temp_tb')<>0 DROP TABLE #temp_tb
SELECT a.id
INTO #temp_tb
FROM dbo.u_retail AS a (NOLOCK)
" + sb_jc1.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @tb_begdate AND @tb_enddate
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @tb_begdate AND @tb_enddate
        " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
		GROUP BY b.code,b.fcalcsums
	) AS aa
	WHERE aa.code = a.id
)

--品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT c.id AS clothing_id 
INTO #temp_brand
FROM dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id
INNER JOIN dbo.b_clothing AS c ON b.id = c.style_id
WHERE [user_id] = @user_id");
            // The sales-ranking menu offers only area, province and store groupings; any other
            // menu takes the else branch, with store, store type, clothing, style attribute,
            // employee, creator and store-plus-product groupings. filter_group must equal one of
            // the literals of the chosen menu, otherwise no #temp_main or #temp_merge is created
            // and the final SELECT INTO reads a table that does not exist.
            if (p.Get("filter_report_menu_name").Value == "销售排名")
            {
                // The if statements are independent, but each compares against a different
                // literal, so at most one grouping block is appended.
                if (p.Get("filter_group").Value == "店铺地区")
                {
                    // Per-depot totals feed an area ranking. Two separate inserts fill #temp_main:
                    // current rows set only the plain columns and prior-year rows only the tb_
                    // columns, leaving the rest NULL. The ranking SUMs both together because SUM
                    // skips NULLs; a depot with 10 units now and 8 last year gives rows (10, NULL)
                    // and (NULL, 8), which merge to 10 and 8. #temp_merge then gets the xuhao 0
                    // total over all of #temp_main and up to show_count xuhao 1 area rows, ordered
                    // by current then prior quantity.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(depot_id,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       b.st_area AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,SUM(a.spsums) AS spsums,
	   SUM(a.tb_spsums) AS tb_spsums,SUM(a.fcalcsums) AS fcalcsums,
	   SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY b.st_area
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Province grouping, built the same way as the area grouping but keyed on a
                // different b_depot column.
                if (p.Get("filter_group").Value == "店铺省份")
                {
                    // Province rows group depots by b_depot.st_province. A depot id missing from
                    // b_depot still counts in the total row but in no ranked row, because only the
                    // ranked insert inner-joins b_depot.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(depot_id,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       b.st_province AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,SUM(a.spsums) AS spsums,
	   SUM(a.tb_spsums) AS tb_spsums,SUM(a.fcalcsums) AS fcalcsums,
	   SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY b.st_province
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Store grouping inside the sales-ranking menu.
                if (p.Get("filter_group").Value == "店铺")
                {
                    // Ranks individual stores: ranked rows are grouped by the store code depotid,
                    // and MAX(s_name) supplies one name per code for subgroup_name1, so two depot
                    // ids sharing a code would appear as one row.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(depot_id,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       b.depotid AS group_name1,MAX(b.s_name) AS subgroup_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY b.depotid
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
            }
            else
            {
                // Store grouping for every other menu; the SQL is the same as the store grouping
                // of the sales-ranking menu.
                if (p.Get("filter_group").Value == "店铺")
                {
                    // The total row is summed from #temp_main before TOP is applied, so the shares
                    // computed at the end are against every store in scope and not only the
                    // displayed ones; with 150 stores and show_count 100, the total still covers
                    // all 150 and the shown shares add up to less than 100.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(depot_id,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       b.depotid AS group_name1,MAX(b.s_name) AS subgroup_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY b.depotid
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Store type grouping, built on the same per-depot #temp_main.
                if (p.Get("filter_group").Value == "店铺类别")
                {
                    // Store types come from view_dptype joined on b_depot.d_type and are grouped
                    // by typename. A depot whose d_type has no row in view_dptype drops out of the
                    // ranked rows but still counts in the total, and a d_type listed twice there
                    // would count its depots twice.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(depot_id,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       c.typename AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,SUM(a.spsums) AS spsums,
	   SUM(a.tb_spsums) AS tb_spsums,SUM(a.fcalcsums) AS fcalcsums,
	   SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN view_dptype AS c ON b.d_type = c.d_type
GROUP BY c.typename
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Clothing grouping, the first of the blocks keyed by clothing_id rather than
                // depot.
                if (p.Get("filter_group").Value == "款号")
                {
                    // #temp_main is keyed by clothing_id, so the aggregation reads u_retailsub
                    // straight from the header ids in #temp_re and #temp_tb without joining
                    // u_retail; the depot scope still applies because it was enforced when those
                    // header lists were built. Ranked rows group by b_clothing.clothingid.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       b.clothingid AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
GROUP BY b.clothingid
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Style-and-color grouping over the same clothing-level #temp_main.
                if (p.Get("filter_group").Value == "款色")
                {
                    // Ranked rows join b_clothing to b_style and b_color and group by style code
                    // and color code, putting the style code and name into group_name1 and
                    // subgroup_name1 and the color code and name into group_name2 and
                    // subgroup_name2, so every size of one color of one style merges into one row.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,group_name2,subgroup_name2,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       c.styleid AS group_name1,MAX(c.s_name) AS subgroup_name1,
       d.colorid AS group_name2,MAX(d.colorname) AS subgroup_name2,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
GROUP BY c.styleid,d.colorid
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Style grouping over the clothing-level #temp_main.
                if (p.Get("filter_group").Value == "款式")
                {
                    // Clothing rows are rolled up to their style through b_style and grouped by
                    // styleid, so all colors and sizes of one style form one ranked row, with
                    // MAX(s_name) as its display name.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       c.styleid AS group_name1,MAX(c.s_name) AS subgroup_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY c.styleid
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Grouping by the style's st_year.
                if (p.Get("filter_group").Value == "款式年份")
                {
                    // Styles whose st_year is NULL are grouped together under '-' instead of
                    // forming a NULL group, and only group_name1 is filled, so the subgroup and
                    // level-two and level-three columns come out empty.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       ISNULL(c.st_year,'-') AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_year,'-')
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Grouping by the style's st_month.
                if (p.Get("filter_group").Value == "款式季节")
                {
                    // Same roll-up as the year grouping with st_month as the key; NULL values are
                    // collected under '-', so they show as one labelled row.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       ISNULL(c.st_month,'-') AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_month,'-')
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Grouping by the style's st_type.
                if (p.Get("filter_group").Value == "款式种类")
                {
                    // Same roll-up keyed on st_type, with NULL values grouped under '-'; the total
                    // row and the shares are unaffected by which attribute is chosen because they
                    // come from #temp_main.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       ISNULL(c.st_type,'-') AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_type,'-')
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Grouping by the style's st_dl.
                if (p.Get("filter_group").Value == "款式大类")
                {
                    // Same roll-up keyed on st_dl, NULL values under '-'.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       ISNULL(c.st_dl,'-') AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_dl,'-')
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Grouping by the style's st_xl.
                if (p.Get("filter_group").Value == "款式小类")
                {
                    // Same roll-up keyed on st_xl, NULL values under '-'.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       ISNULL(c.st_xl,'-') AS group_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_xl,'-')
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Employee grouping that takes employees from the receipt header.
                if (p.Get("filter_group").Value == "营业员-按单")
                {
                    // Each sale line is credited to every row u_retailemp holds for its receipt,
                    // so a receipt with two employee rows adds all its lines to both employees,
                    // and a receipt with none is left out. The emp_id is looked up in b_employe
                    // and ranked by employee code, with NULL codes under '-' and MAX(name) as the
                    // shown name.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	emp_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(emp_id,znums,xpsums,spsums,fcalcsums)
SELECT c.emp_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN dbo.u_retailemp AS c ON a.id = c.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY c.emp_id

--更新数量和金额---同比
INSERT INTO #temp_main(emp_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT c.emp_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN dbo.u_retailemp AS c ON a.id = c.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY c.emp_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       ISNULL(b.code,'-') AS group_name1,MAX(ISNULL(b.name,'-')) AS subgroup_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN dbo.b_employe AS b ON a.emp_id = b.id
GROUP BY ISNULL(b.code,'-')
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Employee grouping that takes the employee from each sale line.
                if (p.Get("filter_group").Value == "营业员-按明细")
                {
                    // Uses emp_id on u_retailsub itself, so each line counts once, for the
                    // employee recorded on that line. Lines whose emp_id has no b_employe row drop
                    // out of the ranked rows but remain in the total.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	emp_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(emp_id,znums,xpsums,spsums,fcalcsums)
SELECT b.emp_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.emp_id

--更新数量和金额---同比
INSERT INTO #temp_main(emp_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT b.emp_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY b.emp_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       ISNULL(b.code,'-') AS group_name1,MAX(ISNULL(b.name,'-')) AS subgroup_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN dbo.b_employe AS b ON a.emp_id = b.id
GROUP BY ISNULL(b.code,'-')
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Creator grouping, keyed by the user who created the receipt.
                if (p.Get("filter_group").Value == "制单人")
                {
                    // #temp_main is keyed by the text columns cr_user and cr_name copied from the
                    // receipt header, so no lookup table is joined. Ranked rows group by cr_user,
                    // with NULL as '-', and take MAX(cr_name), so a user whose name differs
                    // between receipts still shows as one row.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	cr_user VARCHAR(100),
	cr_name VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(cr_user,cr_name,znums,xpsums,spsums,fcalcsums)
SELECT a.cr_user,a.cr_name,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.cr_user,a.cr_name

--更新数量和金额---同比
INSERT INTO #temp_main(cr_user,cr_name,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.cr_user,a.cr_name,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.cr_user,a.cr_name

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       ISNULL(a.cr_user,'-') AS group_name1,MAX(ISNULL(a.cr_name,'-')) AS subgroup_name1,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
GROUP BY ISNULL(a.cr_user,'-')
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Store-and-clothing grouping.
                if (p.Get("filter_group").Value == "店铺+款号")
                {
                    // #temp_main is keyed by both depot and clothing. Ranked rows group by store
                    // code and clothingid, with the clothing code placed in group_name2 behind a
                    // fixed text label; with two keys the TOP limit counts store-clothing pairs,
                    // not stores.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(depot_id,clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id,b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id,b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,group_name2,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       b.depotid AS group_name1,MAX(b.s_name) AS subgroup_name1,
       '款号：'+c.clothingid AS group_name2,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN b_clothing AS c ON a.clothing_id = c.id
GROUP BY b.depotid,c.clothingid
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Store, style and color grouping.
                if (p.Get("filter_group").Value == "店铺+款色")
                {
                    // Uses the same depot-and-clothing #temp_main, then rolls clothing up through
                    // b_style and b_color, filling all three name levels: store, style and color,
                    // each with a code and a name taken by MAX.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(depot_id,clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id,b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id,b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,group_name2,subgroup_name2,group_name3,subgroup_name3,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       b.depotid AS group_name1,MAX(b.s_name) AS subgroup_name1,
       d.styleid AS group_name2,MAX(d.s_name) AS subgroup_name2,
       e.colorid AS group_name3,MAX(e.colorname) AS subgroup_name3,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN b_clothing AS c ON a.clothing_id = c.id
INNER JOIN b_style AS d ON c.style_id = d.id
INNER JOIN b_color AS e ON c.color_id = e.id
GROUP BY b.depotid,d.styleid,e.colorid
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
                // Store and style are one key.
                if (p.Get("filter_group").Value == "店铺+款式")
                {
                    // #temp_main still keeps clothing_id here; the roll-up to style happens only
                    // when b_clothing is joined to b_style in the ranked insert, so all colors and
                    // sizes of a style sold in one store become one row.
                    main_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	clothing_id BIGINT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),
	tb_fcalcsums NUMERIC(18,6),
)

--更新数量和金额
INSERT INTO #temp_main(depot_id,clothing_id,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id,b.clothing_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,clothing_id,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_jc.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id,b.clothing_id

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
	xuhao INT,
	group_name1 VARCHAR(100),
	subgroup_name1 VARCHAR(100),
	group_name2 VARCHAR(100),
	subgroup_name2 VARCHAR(100),
	group_name3 VARCHAR(100),
	subgroup_name3 VARCHAR(100),
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,group_name2,subgroup_name2,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + show_count.ToString() + @"
       1 AS xuhao,
       b.depotid AS group_name1,MAX(b.s_name) AS subgroup_name1,
       d.styleid AS group_name2,MAX(d.s_name) AS subgroup_name2,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN b_clothing AS c ON a.clothing_id = c.id
INNER JOIN b_style AS d ON c.style_id = d.id
GROUP BY b.depotid,d.styleid
ORDER BY SUM(a.znums) DESC,SUM(a.tb_znums) DESC");
                }
            }
            // The literal for actual sales selects the fcalcsums amounts as sums and tb_sums; any
            // other filter_price value falls through to the spsums amounts built from s_price ×
            // nums.
            if (p.Get("filter_price").Value == "实销")
            {
                // Joins every #temp_merge row to the one-row subquery of the total row (xuhao 0)
                // to get each row's share; the total insert has no GROUP BY, so that row always
                // exists and the join neither repeats nor drops rows. Ratios are cast to
                // NUMERIC(18,4) before × 100: 25 of 80 gives 0.3125, shown as 31.25, and the total
                // row gets 100. A zero total leaves the share NULL, since the CASE has no ELSE.
                // Amounts are cast to two decimals here.
                main_sql.AppendLine(@"
SELECT a.xuhao,
       ISNULL(a.group_name1,'') AS group_name1,
       ISNULL(a.subgroup_name1,'') AS subgroup_name1,
	   ISNULL(a.group_name2,'') AS group_name2,
       ISNULL(a.subgroup_name2,'') AS subgroup_name2,
	   ISNULL(a.group_name3,'') AS group_name3,
       ISNULL(a.subgroup_name3,'') AS subgroup_name3,
	   ISNULL(a.znums,0) AS znums,
	   ISNULL(a.tb_znums,0) AS tb_znums,
	   CAST(ISNULL(a.fcalcsums,0) AS NUMERIC(18,2)) AS sums,
	   CAST(ISNULL(a.tb_fcalcsums,0) AS NUMERIC(18,2)) AS tb_sums,
	   CAST(CASE WHEN b.znums!=0 THEN CAST(ISNULL(a.znums,0) AS NUMERIC(18,6)) / b.znums END AS NUMERIC(18,4)) * 100 AS znums_rate,
	   CAST(CASE WHEN b.tb_znums!=0 THEN CAST(ISNULL(a.tb_znums,0) AS NUMERIC(18,6)) / b.tb_znums END AS NUMERIC(18,4)) * 100 tb_znums_rate,
	   CAST(CASE WHEN b.fcalcsums!=0 THEN CAST(ISNULL(a.fcalcsums,0) AS NUMERIC(18,6)) / b.fcalcsums END AS NUMERIC(18,4)) * 100 AS sums_rate,
	   CAST(CASE WHEN b.tb_fcalcsums!=0 THEN CAST(ISNULL(a.tb_fcalcsums,0) AS NUMERIC(18,6)) / b.tb_fcalcsums END AS NUMERIC(18,4)) * 100 AS tb_sums_rate
INTO @@temptable
FROM #temp_merge AS a
INNER JOIN 
(
	SELECT ISNULL(t1.znums,0) AS znums,
	   	   ISNULL(t1.tb_znums,0) AS tb_znums,
	   	   ISNULL(t1.fcalcsums,0) AS fcalcsums,
	       ISNULL(t1.tb_fcalcsums,0) AS tb_fcalcsums
	FROM #temp_merge AS t1
	WHERE t1.xuhao = 0
) AS b ON 1 = 1");
                // Sort order for paging: xuhao first places the total row (0) ahead of the ranked
                // rows (1), then current and prior quantity and amount descending, with the group
                // names as tie-breakers so rows keep a fixed order across pages.
                pt.PrimaryKey = "xuhao,znums DESC,tb_znums DESC,sums DESC,tb_sums DESC,group_name1,group_name2,group_name3";
            }
            else
            {
                // Same output layout using spsums; here sums and tb_sums are not cast to two
                // decimals and keep the NUMERIC(18,6) scale of the temp tables, while the share
                // columns use the same rounding as the other branch.
                main_sql.AppendLine(@"
SELECT a.xuhao,
       ISNULL(a.group_name1,'') AS group_name1,
       ISNULL(a.subgroup_name1,'') AS subgroup_name1,
	   ISNULL(a.group_name2,'') AS group_name2,
       ISNULL(a.subgroup_name2,'') AS subgroup_name2,
	   ISNULL(a.group_name3,'') AS group_name3,
       ISNULL(a.subgroup_name3,'') AS subgroup_name3,
	   ISNULL(a.znums,0) AS znums,
	   ISNULL(a.tb_znums,0) AS tb_znums,
	   ISNULL(a.spsums,0) AS sums,
	   ISNULL(a.tb_spsums,0) AS tb_sums,
	   CAST(CASE WHEN b.znums!=0 THEN CAST(ISNULL(a.znums,0) AS NUMERIC(18,6)) / b.znums END AS NUMERIC(18,4)) * 100 AS znums_rate,
	   CAST(CASE WHEN b.tb_znums!=0 THEN CAST(ISNULL(a.tb_znums,0) AS NUMERIC(18,6)) / b.tb_znums END AS NUMERIC(18,4)) * 100 tb_znums_rate,
	   CAST(CASE WHEN b.spsums!=0 THEN CAST(ISNULL(a.spsums,0) AS NUMERIC(18,6)) / b.spsums END AS NUMERIC(18,4)) * 100 AS sums_rate,
	   CAST(CASE WHEN b.tb_spsums!=0 THEN CAST(ISNULL(a.tb_spsums,0) AS NUMERIC(18,6)) / b.tb_spsums END AS NUMERIC(18,4))  * 100 AS tb_sums_rate
INTO @@temptable
FROM #temp_merge AS a
INNER JOIN 
(
	SELECT ISNULL(t1.znums,0) AS znums,
	   	   ISNULL(t1.tb_znums,0) AS tb_znums,
	   	   ISNULL(t1.spsums,0) AS spsums,
	   	   ISNULL(t1.tb_spsums,0) AS tb_spsums
	FROM #temp_merge AS t1
	WHERE t1.xuhao = 0
) AS b ON 1 = 1");
                // Same sort key as the other branch; it may only name columns that both output
                // SELECTs produce, which is why sums and tb_sums share one alias across the two
                // price kinds.
                pt.PrimaryKey = "xuhao,znums DESC,tb_znums DESC,sums DESC,tb_sums DESC,group_name1,group_name2,group_name3";
            }
            // Drops every temp table the batch may have created, including #dpt and #sty, which
            // exist only on some paths; each DROP is guarded by OBJECT_ID, so an absent table is
            // skipped. The output was already copied into the result table, so nothing the page
            // query reads is dropped.
            main_sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_tb')<>0 DROP TABLE #temp_tb
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge");
            // Runs the whole batch once. @begdate and @enddate are built from the first ten
            // characters of the filter values, which therefore must begin with a yyyy-MM-dd date;
            // the start gets midnight and the end 23:59:59:888, so the window spans whole days.
            // @user_id selects the brands loaded into #temp_brand.
            main_sql.Execute(
                new
                {
                    @user_id = p.User_Id,
                    @begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                    @enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
                }
            );
            // Name of the table the batch wrote its output into, read back from the builder after
            // Execute.
            string table_name = main_sql.TableName;
            // Small query built only to wrap the result table for paging.
            StringBuilder sql = new StringBuilder();
            // Selects every column the output block produced; filtering, ranking and share
            // calculation were all done in the batch, so nothing is computed here.
            sql.AppendLine("SELECT * FROM " + table_name + " AS a");
            // Hands the wrapper query to the page table, which already holds the sort key set by
            // the chosen price branch.
            pt.Sql = sql.ToString();
            // PageQuery runs pt.Sql on the same database object with no parameters, since the
            // wrapper SELECT refers to none.
            return ((DbFactory)db).PageQuery(pt, new { });
        }
    }
}

/*
 * Builds one T-SQL batch that compares VIP retail figures for a chosen date range with the same
 * range one year earlier, runs it, and returns one page of the result. Depot and style scope come
 * either from caller-supplied temporary tables or from the user's permission tables, and brand
 * scope comes from the user's brand list. Qualifying receipts for the two periods are kept in
 * #temp_re and #temp_tb. For the VIP overview menu, per-depot totals are rolled up by region,
 * province or store into #temp_merge next to a total row, and a final SELECT adds each group's
 * share of that total. Every step relies on temp tables created earlier in the same batch, so the
 * order in which text is appended to s matters.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// BI报表-配货业务-业务处理
    /// </summary>
    public partial class DABiReport
    {

	/// <summary>
	/// Returns the page that db.PageQuery produces from the generated result table. temp_dpt and
	/// temp_style are table names spliced into the SQL and are only read when isdpt or issty is
	/// true. obj_params supplies option flags and the row limit, and p supplies the filters, user
	/// and permission database. The filter_begdate and filter_enddate values need at least ten
	/// characters, because Substring(0, 10) on each of them would throw otherwise.
	/// </summary>
	public DbPageTable GetVipRetailTbRateInfo(DbBase db, DbPageTable pt, string temp_dpt, string temp_style, bool isdpt,bool issty, DbObject obj_params, CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db, p);
			StringBuilder sqlWhereType = new StringBuilder();
			StringBuilder sqlClothType = new StringBuilder();
			// Row limit for the grouped rows, used as TOP N. An unset value reads as 0 and becomes
			// 100, so a request with no limit yields at most 100 group rows plus the total row.
			int topSelect = obj_params.GetInt32("P1001301");
			if (topSelect == 0) { 
				topSelect = 100;
			}
			// When set, the NOT EXISTS clause below is added to both aggregation queries. It drops
			// detail lines whose clothing belongs to a style with st_wl = 1, and a NULL st_wl
			// counts as 0 so it is kept.
			bool isExcludeRing = obj_params.GetBoolean("P1001303");
			StringBuilder sqlQuery = new StringBuilder();
			if (isExcludeRing == true) { 
				sqlQuery.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
			}
			// Depot scope: either the caller's depot table or a #dpt table built from the user's
			// power_dpt table with access = 1. The two aliases are both named dpt, so the same
			// join text serves the current-year and prior-year receipt queries.
			if (isdpt == true) {
				sqlWhereType.AppendLine("INNER JOIN "+temp_dpt+" AS dpt ON a.depot_id = dpt.id");
			} else { 
				//生成表，供查询
				s.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM "+ p.PowerDb_name +".dbo.power_dpt"+p.UserInfo.GetString("userid")+ " WHERE access = 1;");
				// This join text goes into the #temp_re and #temp_tb queries on u_retail.depot_id.
				// It therefore restricts receipts, not detail lines.
				sqlWhereType.AppendLine("INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
			}
			// Style scope works the same way, except that it is turned into a clothing-id list
			// (#temp_cloth) because the aggregation joins on u_retailsub.clothing_id. With issty,
			// the caller's style table is joined directly by style id.
			if (issty == true) {
				s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN "+ temp_style +" AS b ON a.style_id = b.id");
				// Applied to the detail alias b in the aggregation queries, so only lines whose
				// clothing id is in #temp_cloth are counted.
				sqlClothType.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
			} else { 
				// #sty holds the style ids the user may access, taken from power_sty with access =
				// 1. It is then expanded into the same #temp_cloth shape that the issty branch
				// produces.
				s.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM "+p.PowerDb_name+".dbo.power_sty"+p.UserInfo.GetString("userid") + " WHERE access = 1;");
				s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
				sqlClothType.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
			}
			// The prior-year window is the current window shifted back one year. When @enddate is
			// still in the future, both end points are cut to today's clock time on their own day,
			// so an unfinished period is compared with the same part of last year. #temp_re and
			// #temp_tb keep confirmed receipts (sure > 0) in each window that have a vipuser_id
			// which is not NULL, empty or '0'. The EXISTS clause needs at least one detail line,
			// and with P1001343 set that line must have a non-zero fcalcsums. #temp_brand lists
			// the clothing of brands linked to @user_id.
			s.AppendLine(@"
DECLARE @tb_begdate DATETIME,@tb_enddate DATETIME
SELECT @tb_begdate = DATEADD(YEAR,-1,@begdate),@tb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) +' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END

DECLARE @calc_enddate DATETIME
SET @calc_enddate = CASE WHEN @enddate < GETDATE() THEN @enddate ELSE CONVERT(VARCHAR(10), @enddate, 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END

IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
SELECT a.id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + sqlWhereType.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @calc_enddate
AND ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0'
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
SELECT a.id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp_tb
FROM dbo.u_retail AS a (NOLOCK)
" + sqlWhereType.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @tb_begdate AND @tb_enddate
AND ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0'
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
WHERE [user_id] = @user_id
");
			// The rollup tables are only built when the report menu name and the filter_group
			// value match one of the three cases below. The final SELECT reads #temp_merge, which
			// only these branches create.
			if (p.Get("filter_report_menu_name").Value == "会员总览指标") {
				// Group by the depot's st_area. The three filter_group branches share the same
				// #temp_main build and differ only in the grouping column of the last INSERT.
				if (p.Get("filter_group").Value == "店铺地区")
				{
					// #temp_main gets two sets of rows per depot: the first INSERT fills only the
					// current-year columns and the second fills only the tb_ columns, leaving the
					// other side NULL. The later SUMs skip NULLs, so grouping combines both rows
					// of a depot. Detail lines must also pass the brand, clothing, NOT EXISTS and
					// P1001343 filters. The xuhao 0 row, labelled 合计, sums every depot, while the
					// xuhao 1 rows keep only the top N groups. That top N is ordered by VIP count,
					// then prior-year VIP count, then quantity, so the group rows can add up to
					// less than the total.
					s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	vip_count INT,
	tb_vip_count INT,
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
INSERT INTO #temp_main(depot_id,vip_count,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sqlClothType.ToString() + @"
WHERE 1 = 1 " + sqlQuery.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,tb_vip_count,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sqlClothType.ToString() + @"
WHERE 1 = 1 " + sqlQuery.ToString() + @"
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
	vip_count INT,
	tb_vip_count INT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,vip_count,tb_vip_count,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,
       SUM(a.vip_count) AS vip_count,SUM(a.tb_vip_count) AS tb_vip_count,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,vip_count,tb_vip_count,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + topSelect.ToString() + @"
       1 AS xuhao,
       b.st_area AS group_name1,
       SUM(a.vip_count) AS vip_count,SUM(a.tb_vip_count) AS tb_vip_count,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,SUM(a.spsums) AS spsums,
	   SUM(a.tb_spsums) AS tb_spsums,SUM(a.fcalcsums) AS fcalcsums,
	   SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY b.st_area
ORDER BY SUM(a.vip_count) DESC,SUM(a.tb_vip_count) DESC,SUM(a.znums) DESC
");

				}
				// Same build as the region branch, grouped by st_province instead. The string
				// tests are separate ifs rather than else-ifs, but each compares the same value,
				// so at most one branch runs.
				if (p.Get("filter_group").Value == "店铺省份")
				{
					s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	vip_count INT,
	tb_vip_count INT,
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
INSERT INTO #temp_main(depot_id,vip_count,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sqlClothType.ToString() + @"
WHERE 1 = 1 " + sqlQuery.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,tb_vip_count,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sqlClothType.ToString() + @"
WHERE 1 = 1 " + sqlQuery.ToString() + @"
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
	vip_count INT,
	tb_vip_count INT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,vip_count,tb_vip_count,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,
       SUM(a.vip_count) AS vip_count,SUM(a.tb_vip_count) AS tb_vip_count,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,vip_count,tb_vip_count,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + topSelect.ToString() + @"
       1 AS xuhao,
       b.st_province AS group_name1,
       SUM(a.vip_count) AS vip_count,SUM(a.tb_vip_count) AS tb_vip_count,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,SUM(a.spsums) AS spsums,
	   SUM(a.tb_spsums) AS tb_spsums,SUM(a.fcalcsums) AS fcalcsums,
	   SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY b.st_province
ORDER BY SUM(a.vip_count) DESC,SUM(a.tb_vip_count) DESC,SUM(a.znums) DESC
");
				}
				// Store-level grouping uses depotid as group_name1 and MAX(s_name) as
				// subgroup_name1, so each store row also carries a display name. This is the only
				// branch that fills subgroup_name1.
				if (p.Get("filter_group").Value == "店铺")
				{
					s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	depot_id BIGINT,
	vip_count INT,
	tb_vip_count INT,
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
INSERT INTO #temp_main(depot_id,vip_count,znums,xpsums,spsums,fcalcsums)
SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_re AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sqlClothType.ToString() + @"
WHERE 1 = 1 " + sqlQuery.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.depot_id

--更新数量和金额---同比
INSERT INTO #temp_main(depot_id,tb_vip_count,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS tb (NOLOCK)
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sqlClothType.ToString() + @"
WHERE 1 = 1 " + sqlQuery.ToString() + @"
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
	vip_count INT,
	tb_vip_count INT,
	znums INT,
	tb_znums INT,
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
)

INSERT INTO #temp_merge(xuhao,group_name1,vip_count,tb_vip_count,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT 0 AS xuhao,'合计' AS group_name1,       
       SUM(a.vip_count) AS vip_count,SUM(a.tb_vip_count) AS tb_vip_count,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a

INSERT INTO #temp_merge(xuhao,group_name1,subgroup_name1,vip_count,tb_vip_count,znums,tb_znums,xpsums,tb_xpsums,spsums,tb_spsums,fcalcsums,tb_fcalcsums)
SELECT TOP " + topSelect.ToString() + @"
       1 AS xuhao,
       b.depotid AS group_name1,MAX(b.s_name) AS subgroup_name1,
       SUM(a.vip_count) AS vip_count,SUM(a.tb_vip_count) AS tb_vip_count,
       SUM(a.znums) AS znums,SUM(a.tb_znums) AS tb_znums,
	   SUM(a.xpsums) AS xpsums,SUM(a.tb_xpsums) AS tb_xpsums,
       SUM(a.spsums) AS spsums,SUM(a.tb_spsums) AS tb_spsums,
       SUM(a.fcalcsums) AS fcalcsums,SUM(a.tb_fcalcsums) AS tb_fcalcsums
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY b.depotid
ORDER BY SUM(a.vip_count) DESC,SUM(a.tb_vip_count) DESC,SUM(a.znums) DESC
");
				}
			}

            // The 实销 choice reports fcalcsums, rounded to two decimals, as sums. Any other value
            // reports s_price times quantity (spsums). The rate denominators follow the same
            // choice.
            if (p.Get("filter_price").Value == "实销")
            {
				// The one-row subquery b takes the xuhao 0 totals and is cross-joined to every row
				// of #temp_merge through ON 1 = 1. Each rate is the row value divided by the
				// total, cast to four decimals and then multiplied by 100. For example, 30 VIPs
				// out of 120 gives 0.2500, which becomes 25.0000. A zero total leaves the CASE
				// without a match, so that rate is NULL. The total row itself gets 100 wherever
				// its own total is non-zero. The result goes into the @@temptable placeholder, and
				// s.TableName later supplies the real table name.
				s.AppendLine(@"
SELECT a.xuhao,
       ISNULL(a.group_name1,'') AS group_name1,
       ISNULL(a.subgroup_name1,'') AS subgroup_name1,
	   ISNULL(a.group_name2,'') AS group_name2,
       ISNULL(a.subgroup_name2,'') AS subgroup_name2,
	   ISNULL(a.group_name3,'') AS group_name3,
       ISNULL(a.subgroup_name3,'') AS subgroup_name3,
       ISNULL(a.vip_count,0) AS vip_count,
       ISNULL(a.tb_vip_count,0) AS tb_vip_count,
	   ISNULL(a.znums,0) AS znums,
	   ISNULL(a.tb_znums,0) AS tb_znums,
	   CAST(ISNULL(a.fcalcsums,0) AS NUMERIC(18,2)) AS sums,
	   CAST(ISNULL(a.tb_fcalcsums,0) AS NUMERIC(18,2)) AS tb_sums,

	   CAST(CASE WHEN b.vip_count!=0 THEN CAST(ISNULL(a.vip_count,0) AS NUMERIC(18,6)) / b.vip_count END AS NUMERIC(18,4)) * 100 AS vip_count_rate,
	   CAST(CASE WHEN b.tb_vip_count!=0 THEN CAST(ISNULL(a.tb_vip_count,0) AS NUMERIC(18,6)) / b.tb_vip_count END AS NUMERIC(18,4)) * 100 tb_vip_count_rate,

	   CAST(CASE WHEN b.znums!=0 THEN CAST(ISNULL(a.znums,0) AS NUMERIC(18,6)) / b.znums END AS NUMERIC(18,4)) * 100 AS znums_rate,
	   CAST(CASE WHEN b.tb_znums!=0 THEN CAST(ISNULL(a.tb_znums,0) AS NUMERIC(18,6)) / b.tb_znums END AS NUMERIC(18,4)) * 100 tb_znums_rate,
	   CAST(CASE WHEN b.fcalcsums!=0 THEN CAST(ISNULL(a.fcalcsums,0) AS NUMERIC(18,6)) / b.fcalcsums END AS NUMERIC(18,4)) * 100 AS sums_rate,
	   CAST(CASE WHEN b.tb_fcalcsums!=0 THEN CAST(ISNULL(a.tb_fcalcsums,0) AS NUMERIC(18,6)) / b.tb_fcalcsums END AS NUMERIC(18,4)) * 100 AS tb_sums_rate
INTO @@temptable
FROM #temp_merge AS a
INNER JOIN 
(
	SELECT ISNULL(t1.vip_count,0) AS vip_count,
	       ISNULL(t1.tb_vip_count,0) AS tb_vip_count,
	       ISNULL(t1.znums,0) AS znums,
	   	   ISNULL(t1.tb_znums,0) AS tb_znums,
	   	   ISNULL(t1.fcalcsums,0) AS fcalcsums,
	       ISNULL(t1.tb_fcalcsums,0) AS tb_fcalcsums
	FROM #temp_merge AS t1
	WHERE t1.xuhao = 0
) AS b ON 1 = 1");
				// An ORDER BY-style list for paging. xuhao comes first, so the 合计 row (0) sorts
				// ahead of the group rows (1), followed by descending counts and sums.
				pt.PrimaryKey = "xuhao,vip_count DESC,tb_vip_count DESC,znums DESC,tb_znums DESC,sums DESC,tb_sums DESC,group_name1,group_name2,group_name3";

			}
			else 
			{
				// Same shape as the 实销 query, but sums come from spsums with no rounding cast. The
				// rates divide by the spsums totals of the xuhao 0 row.
				s.AppendLine(@"
SELECT a.xuhao,
       ISNULL(a.group_name1,'') AS group_name1,
       ISNULL(a.subgroup_name1,'') AS subgroup_name1,
	   ISNULL(a.group_name2,'') AS group_name2,
       ISNULL(a.subgroup_name2,'') AS subgroup_name2,
	   ISNULL(a.group_name3,'') AS group_name3,
       ISNULL(a.subgroup_name3,'') AS subgroup_name3,
       ISNULL(a.vip_count,0) AS vip_count,
       ISNULL(a.tb_vip_count,0) AS tb_vip_count,
	   ISNULL(a.znums,0) AS znums,
	   ISNULL(a.tb_znums,0) AS tb_znums,
	   ISNULL(a.spsums,0) AS sums,
	   ISNULL(a.tb_spsums,0) AS tb_sums,

	   CAST(CASE WHEN b.vip_count!=0 THEN CAST(ISNULL(a.vip_count,0) AS NUMERIC(18,6)) / b.vip_count END AS NUMERIC(18,4)) * 100 AS vip_count_rate,
	   CAST(CASE WHEN b.tb_vip_count!=0 THEN CAST(ISNULL(a.tb_vip_count,0) AS NUMERIC(18,6)) / b.tb_vip_count END AS NUMERIC(18,4)) * 100 tb_vip_count_rate,

	   CAST(CASE WHEN b.znums!=0 THEN CAST(ISNULL(a.znums,0) AS NUMERIC(18,6)) / b.znums END AS NUMERIC(18,4)) * 100 AS znums_rate,
	   CAST(CASE WHEN b.tb_znums!=0 THEN CAST(ISNULL(a.tb_znums,0) AS NUMERIC(18,6)) / b.tb_znums END AS NUMERIC(18,4)) * 100 tb_znums_rate,
	   CAST(CASE WHEN b.spsums!=0 THEN CAST(ISNULL(a.spsums,0) AS NUMERIC(18,6)) / b.spsums END AS NUMERIC(18,4)) * 100 AS sums_rate,
	   CAST(CASE WHEN b.tb_spsums!=0 THEN CAST(ISNULL(a.tb_spsums,0) AS NUMERIC(18,6)) / b.tb_spsums END AS NUMERIC(18,4))  * 100 AS tb_sums_rate
INTO @@temptable
FROM #temp_merge AS a
INNER JOIN 
(
	SELECT ISNULL(t1.vip_count,0) AS vip_count,
	       ISNULL(t1.tb_vip_count,0) AS tb_vip_count,
	       ISNULL(t1.znums,0) AS znums,
	   	   ISNULL(t1.tb_znums,0) AS tb_znums,
	   	   ISNULL(t1.spsums,0) AS spsums,
	   	   ISNULL(t1.tb_spsums,0) AS tb_spsums
	FROM #temp_merge AS t1
	WHERE t1.xuhao = 0
) AS b ON 1 = 1");
				// The ordering is identical in both price branches, because both expose the chosen
				// amount under the column names sums and tb_sums.
				pt.PrimaryKey = "xuhao,vip_count DESC,tb_vip_count DESC,znums DESC,tb_znums DESC,sums DESC,tb_sums DESC,group_name1,group_name2,group_name3";
			}

            // Drops every temp table built above once the result has been copied into the result
            // table. Each drop is guarded by OBJECT_ID, so tables that a branch never created are
            // skipped.
            s.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_tb')<>0 DROP TABLE #temp_tb
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge");

            // Runs the whole batch with three parameters: user_id for #temp_brand and the two
            // period bounds. Only the first ten characters of each filter value are kept, so any
            // time part is replaced by the start of the first day and the 23:59:59 end of the last
            // day.
            s.Execute(new { user_id = p.User_Id, begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000", enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888" });
            // The result table name is only known after Execute, so the paged SELECT is built here
            // and handed to PageQuery with no extra parameters.
            string tableName = s.TableName;
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT * FROM " + tableName + " AS a");
            pt.Sql = builder.ToString();
            return db.PageQuery(pt, new { });
        }
    }
}

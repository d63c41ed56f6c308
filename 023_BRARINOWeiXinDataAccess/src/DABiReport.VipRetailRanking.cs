/*
 * Builds and runs one T-SQL batch that ranks member retail sales against daily sales targets by
 * store area, by province or by single store, and reads one row of totals back from a result
 * table. Public_QueryVipRetailRankPage first fills permission temp tables for stores and styles.
 * It then collects qualifying member receipts and brand-allowed clothing, stacks target rows and
 * sales rows into #temp_main, groups them into #temp_merge, copies that out and drops its temp
 * tables. Every SQL fragment is appended in order to one builder, so each temp table must be
 * created before a later fragment reads it. GetVipRetailRankSummery sums the columns that the
 * grouping produces.
 */
namespace BRARINO.WeiXin.DataAccess
{
    using System;
    using System.Data;
    using System.Text;
    using Cloud.Public;
    using Cloud.Public.Entity;

    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport
    {
        /// <summary>
        /// 【1002103 BI报表－配货业务－零售看板】会员汇总（根据不同分组查询）
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="pt">分页</param>
        /// <param name="temp_dpt">店铺权限临时表</param>
        /// <param name="temp_style">款式权限临时表</param>
        /// <param name="isdpt">是否存在店铺权限临时表（#dpt，创建内部参考店铺权限临时表的where条件写法）</param>
        /// <param name="issty">是否存在款式权限临时表（#sty，创建内部参考款式权限临时表的where条件写法）</param>
        /// <param name="obj_params">月指标参数</param>
        /// <param name="image_url">图片地址</param>
        /// <param name="p"></param>
        /// <returns>结果集临时表</returns>
        public string Public_QueryVipRetailRankPage(DbBase db, DbPageTable pt, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, string image_url, CloudParamEntity p)
        {
            // The report body is built only when filter_report_menu_name is 会员总览指标. For any other
            // value the batch holds just the cleanup drops, and the method still executes it and
            // returns sb.TableName. st_area and st_province stay empty unless a province or store
            // grouping reads them from filter_data, and they are always sent as @st_area and
            // @st_province.
            string date_type = p.Get("filter_date_type").Value;
            string st_area = "";
            string st_province = "";

            SqlBuilderEntity sb = new SqlBuilderEntity((DbFactory)db, p);
            StringBuilder sb_left_join_01 = new StringBuilder();
            StringBuilder sb_left_join_02 = new StringBuilder();

            // 配置参数
            int int_top = obj_params.GetInt32("P1001301");
            // P1001301 caps the number of grouped rows through SELECT TOP; an unset or zero value
            // falls back to 100.
            if (int_top == 0) { int_top = 100; }
            // When P1001303 is set, sb_wl drops sale lines whose clothing belongs to a style with
            // st_wl = 1. The fragment refers to alias b, so it only fits a query where b is
            // u_retailsub.
            bool bool_wl = obj_params.GetBoolean("P1001303");
            StringBuilder sb_wl = new StringBuilder();
            if (bool_wl)
            {
                sb_wl.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
            }

            // 创建权限临时表
            if (isdpt)
            {
                // sb_left_join_01 limits any query that aliases a depot-bearing table as a (column
                // depot_id) to permitted stores. It is reused in every target, sales, member and
                // store-count query below.
                sb_left_join_01.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
            }
            else
            {
                // Without a caller-supplied store table, the permitted store ids are copied from
                // the per-user power_dpt table in the permission database, whose name is suffixed
                // with the user id. Only rows with access = 1 are kept.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + @" WHERE access = 1;");
                sb_left_join_01.AppendLine("INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
            }

            // Both style branches end with #temp_cloth holding the clothing ids of permitted
            // styles. sb_left_join_02 joins it on alias c, which the brand query below uses for
            // b_clothing.
            if (issty)
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN " + temp_style + " AS b ON a.style_id = b.id");
                sb_left_join_02.AppendLine("INNER JOIN #temp_cloth AS cloth ON c.id = cloth.clothing_id");
            }
            else
            {
                // The per-user power_sty table plays the same role for styles that power_dpt plays
                // for stores.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + p.UserInfo.GetString("userid") + @" WHERE access = 1;");
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                sb_left_join_02.AppendLine("INNER JOIN #temp_cloth AS cloth ON c.id = cloth.clothing_id");
            }

            if (p.Get("filter_report_menu_name").Value == "会员总览指标")
            {
                // #temp keeps confirmed receipts (sure > 0) dated in the filter range, in
                // permitted stores, with a vipuser_id that is neither empty nor '0', and with at
                // least one line. With P1001343 set, that line must have a nonzero fcalcsums.
                // #temp_brand then lists the clothing of brands linked to @user_id that also
                // passes the style permission.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,CASE WHEN ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp
FROM dbo.u_retail AS a (NOLOCK)
" + sb_left_join_01.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
AND ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0'
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
        " + (obj_params.GetBoolean("P1001343") ? @"AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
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
" + sb_left_join_02.ToString() + @"
WHERE [user_id] = @user_id");

                // #temp_main stacks two kinds of rows that share the area, province and store
                // columns. Target rows fill only mb_sums, while sales rows fill vipuser_id, nums,
                // spsums and fcalcsums. Grouping sums both kinds, and SUM ignores the NULLs.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	st_area VARCHAR(100),
	st_province VARCHAR(100),
    vipuser_id VARCHAR(100),
	depot_id VARCHAR(100),
	depotid VARCHAR(100),
	depot_name VARCHAR(200),
	mb_sums NUMERIC(18, 6),
	vip_count INT,
	nums INT,
	spsums NUMERIC(18, 6),
	fcalcsums NUMERIC(18, 6),
)");

                // Targets from s_depotsaleplanday start at @begdate but end at the end of the
                // chosen period rather than at @enddate. The rate therefore compares sales so far
                // with the whole period's target.
                if (date_type == "本周")
                {
                    DayOfWeek dayofweek = DateTime.Now.DayOfWeek;
                    // Shifts DayOfWeek so Monday is 0. Wednesday gives 3 - 1 = 2, so datebeg is
                    // two days back; Sunday gives -1, which is corrected to 6. dateend, six days
                    // after Monday, is Sunday.
                    int day = (int)dayofweek - 1;
                    if (day < 0) day += 7;
                    DateTime datebeg = DateTime.Now.AddDays(-day);

                    DateTime dateend = datebeg.AddDays(6);
                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb_left_join_01.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND '" + dateend.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
GROUP BY b.st_area,b.st_province,a.depot_id");
                }
                else if (date_type == "本月")
                {
                    DateTime now = DateTime.Now;
                    // Last day of the current month, taken from DaysInMonth.
                    DateTime enddate = new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month));
                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb_left_join_01.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND '" + enddate.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
GROUP BY b.st_area,b.st_province,a.depot_id");
                }
                else if (date_type == "本季")
                {
                    DateTime now_season = DateTime.Now;
                    // Quarter number from the month: month 5 gives (5 - 1) / 3 + 1 = 2, so
                    // endMonth is 6 and the end date is the last day of June.
                    int month = (now_season.Month - 1) / 3 + 1;
                    int endMonth = month * 3;
                    DateTime endYearMonth = new DateTime(now_season.Year, endMonth, DateTime.DaysInMonth(now_season.Year, endMonth));

                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb_left_join_01.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND '" + endYearMonth.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
GROUP BY b.st_area,b.st_province,a.depot_id");
                }
                else if (date_type == "本年")
                {
                    DateTime now_year = DateTime.Now;
                    // The year's targets run to December 31.
                    DateTime endYearMonth = new DateTime(now_year.Year, 12, 31);

                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb_left_join_01.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND '" + endYearMonth.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
GROUP BY b.st_area,b.st_province,a.depot_id");
                }
                else
                {
                    // For any other date type the target range matches the sales range exactly.
                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb_left_join_01.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND @enddate
GROUP BY b.st_area,b.st_province,a.depot_id");
                }

                // Sales rows take every line of the receipts in #temp for brand-allowed clothing,
                // with spsums computed as nums * s_price. Besides the optional st_wl and fcalcsums
                // filters, store permission is applied again through sb_left_join_01.
                sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, vipuser_id, depot_id, depotid, depot_name, nums, spsums, fcalcsums)
SELECT c.st_area,c.st_province,tb.vipuser_id,a.depot_id,c.depotid,c.s_name AS depot_name,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
INNER JOIN dbo.b_depot AS c ON c.id = a.depot_id
" + sb_left_join_01.ToString() + @"
WHERE 1 = 1 " + sb_wl.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? @"AND ISNULL(b.fcalcsums, 0) != 0" : ""));

                // The rate columns divide spsums and fcalcsums by the target and truncate to two
                // decimals. For example, spsums 1234.5 over mb_sums 10000 gives 0.12345; times
                // 10000 is 1234.5, FLOOR gives 1234, and divided by 100 it is 12.34, rendered as
                // '12.34%'. A zero target yields '0.00%'. MERGE then sets vip_lj_nums to the count
                // of active (states = 1) members per area in permitted stores. It also inserts
                // areas outside the top list with only st_area and vip_lj_nums, so those rows
                // carry NULL sales.
                if (p.Get("filter_group").Value == "店铺地区")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + int_top.ToString() + @"
       ISNULL(a.st_area, '') AS st_area,
       CAST(NULL AS INT) AS depot_count,
       CAST(NULL AS INT) AS vip_lj_nums,
       COUNT(DISTINCT a.vipuser_id) AS vip_count,
       SUM(ISNULL(a.nums,0)) AS znums,
       SUM(ISNULL(a.spsums,0)) AS spsums,
       SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY ISNULL(a.st_area, '')
ORDER BY SUM(ISNULL(a.fcalcsums,0)) DESC,SUM(ISNULL(a.nums,0)) DESC

MERGE INTO #temp_merge AS aa
USING
(
	SELECT t1.st_area,SUM(t1.vip_lj_nums) AS vip_lj_nums
	FROM (
		SELECT ISNULL(b.st_area, '') AS st_area,COUNT(DISTINCT a.id) AS vip_lj_nums
		FROM vip_user AS a
		INNER JOIN b_depot AS b ON a.depot_id = b.id
        " + sb_left_join_01.ToString() + @"
        WHERE 1 = 1 AND a.states = 1
		GROUP BY ISNULL(b.st_area, '')
	) AS t1
	GROUP BY t1.st_area
) AS bb ON aa.st_area =  bb.st_area
WHEN MATCHED THEN UPDATE SET aa.vip_lj_nums = bb.vip_lj_nums
WHEN NOT MATCHED THEN INSERT(st_area,vip_lj_nums)
VALUES(bb.st_area,bb.vip_lj_nums);

UPDATE a SET a.vip_count = b.vip_count
FROM #temp_merge AS a
INNER JOIN (
	SELECT aa.st_area,SUM(aa.vip_count) AS vip_count
	FROM (
		SELECT ISNULL(a.st_area, '') AS st_area,a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count
		FROM #temp_main AS a
        INNER JOIN b_depot AS b ON a.depot_id = b.id
        GROUP BY ISNULL(a.st_area, ''),a.depot_id
	) AS aa
	GROUP BY aa.st_area
) AS b ON a.st_area = b.st_area

UPDATE a SET a.depot_count = b.depot_count
FROM #temp_merge AS a
INNER JOIN (
    SELECT ISNULL(a.st_area, '') AS st_area,COUNT(DISTINCT a.depot_id) AS depot_count
    FROM (SELECT aa.id AS depot_id,aa.st_area FROM b_depot AS aa WHERE aa.states = 1) AS a
    " + sb_left_join_01.ToString() + @"
    WHERE EXISTS(SELECT TOP 1 1 FROM #temp_merge AS t1 WHERE t1.st_area = ISNULL(a.st_area, ''))
    GROUP BY ISNULL(a.st_area, '')
) AS b ON a.st_area = b.st_area");

                    // After the MERGE, vip_count is replaced by the sum of per-store distinct
                    // members, so a member who buys in two stores of one area counts twice.
                    // depot_count counts active permitted stores only for areas already in
                    // #temp_merge. Paging sorts by sales value, quantity, store count, the member
                    // counts and finally area.
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,depot_count DESC,vip_lj_nums DESC,vip_count DESC,st_area";
                }

                if (p.Get("filter_group").Value == "店铺省份")
                {
                    // The area to drill into comes from the filter_data JSON array. The entry
                    // whose filter_group is 店铺地区 supplies data.st_area, and a later such entry
                    // overwrites an earlier one.
                    DbArray list_filter = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject item_filter in list_filter)
                    {
                        if (item_filter.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item_filter.GetValue("data"))).GetString("st_area");
                        }
                    }
                    // A missing st_area becomes empty, which matches the ISNULL(st_area, '')
                    // comparisons in SQL, so stores with no area are the ones selected.
                    st_area = st_area ?? "";

                    // Repeats the area-grouping steps, limited to @st_area and keyed by province.
                    // vip_count starts at 0 and is then filled from per-store distinct counts.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + int_top.ToString() + @"
       ISNULL(a.st_province, '') AS st_province,
       CAST(NULL AS INT) AS depot_count,
       CAST(NULL AS INT) AS vip_lj_nums,
       CAST(0 AS INT) AS vip_count,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
WHERE ISNULL(a.st_area, '') = @st_area
GROUP BY ISNULL(a.st_province, '')
ORDER BY SUM(ISNULL(a.fcalcsums,0)) DESC,SUM(ISNULL(a.nums,0)) DESC

MERGE INTO #temp_merge AS aa
USING
(
	SELECT t1.st_province,SUM(t1.vip_lj_nums) AS vip_lj_nums
	FROM (
		SELECT ISNULL(b.st_province, '') AS st_province,COUNT(DISTINCT a.id) AS vip_lj_nums
		FROM vip_user AS a
		INNER JOIN b_depot AS b ON a.depot_id = b.id
        " + sb_left_join_01.ToString() + @"
        WHERE ISNULL(b.st_area, '') = @st_area AND a.states = 1
		GROUP BY ISNULL(b.st_province, '')
	) AS t1
	GROUP BY t1.st_province
) AS bb ON aa.st_province =  bb.st_province
WHEN MATCHED THEN UPDATE SET aa.vip_lj_nums = bb.vip_lj_nums
WHEN NOT MATCHED THEN INSERT(st_province,vip_lj_nums)
VALUES(bb.st_province,bb.vip_lj_nums);

UPDATE a SET a.vip_count = b.vip_count
FROM #temp_merge AS a
INNER JOIN (
	SELECT aa.st_province,SUM(aa.vip_count) AS vip_count
	FROM (
		SELECT ISNULL(b.st_province, '') AS st_province,a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count
		FROM #temp_main AS a
        INNER JOIN b_depot AS b ON a.depot_id = b.id
        WHERE ISNULL(b.st_area, '') = @st_area
        GROUP BY ISNULL(b.st_province, ''),a.depot_id
	) AS aa
	GROUP BY aa.st_province
) AS b ON a.st_province = b.st_province

UPDATE a SET a.depot_count = b.depot_count
FROM #temp_merge AS a
INNER JOIN (
    SELECT ISNULL(a.st_province, '') AS st_province,COUNT(DISTINCT a.depot_id) AS depot_count
    FROM (SELECT aa.id AS depot_id,aa.st_area,aa.st_province FROM b_depot AS aa WHERE aa.states = 1) AS a
    " + sb_left_join_01.ToString() + @"
    WHERE EXISTS(SELECT TOP 1 1 FROM #temp_merge AS t1 WHERE t1.st_province = ISNULL(a.st_province, ''))
    AND ISNULL(a.st_area, '') = @st_area
    GROUP BY ISNULL(a.st_province, '')
) AS b ON a.st_province = b.st_province");

                    // Province grouping sorts the same way as area grouping, with province as the
                    // final tie-break.
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,depot_count DESC,vip_lj_nums DESC,vip_count DESC,st_province";
                }


                if (p.Get("filter_group").Value == "店铺")
                {
                    // Store grouping needs both the area and the province chosen at the earlier
                    // drill levels; each is taken from its own filter_data entry.
                    DbArray list_filter = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject item_filter in list_filter)
                    {
                        if (item_filter.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item_filter.GetValue("data"))).GetString("st_area");
                        }
                        if (item_filter.GetString("filter_group") == "店铺省份")
                        {
                            st_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item_filter.GetValue("data"))).GetString("st_province");
                        }
                    }
                    st_area = st_area ?? "";
                    st_province = st_province ?? "";

                    // Rows are keyed by store and have no depot_count, and vip_count stays a
                    // distinct count per store. The MERGE counts distinct vip_user rows of each
                    // store in the area and province, and adds stores that had no member sales.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + int_top.ToString() + @"
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       MAX(a.depotid) AS depotid,
       MAX(a.depot_name) AS depot_name,
       CAST(NULL AS INT) AS vip_lj_nums,
       COUNT(DISTINCT a.vipuser_id) AS vip_count,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
WHERE ISNULL(a.st_area, '') = @st_area AND ISNULL(a.st_province, '') = @st_province
GROUP BY a.depot_id
ORDER BY SUM(ISNULL(a.fcalcsums,0)) DESC,SUM(ISNULL(a.nums,0)) DESC

MERGE INTO #temp_merge AS aa
USING
(
	SELECT t1.depot_id,MAX(t1.depotid) AS depotid,MAX(t1.depot_name) AS depot_name,SUM(t1.vip_lj_nums) AS vip_lj_nums
	FROM (
		SELECT a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,COUNT(DISTINCT a.id) AS vip_lj_nums
		FROM vip_user AS a
		INNER JOIN b_depot AS b ON a.depot_id = b.id
        " + sb_left_join_01.ToString() + @"
        WHERE ISNULL(b.st_area, '') = @st_area AND ISNULL(b.st_province, '') = @st_province
		GROUP BY a.depot_id
	) AS t1
	GROUP BY t1.depot_id
) AS bb ON aa.depot_id =  bb.depot_id
WHEN MATCHED THEN UPDATE SET aa.vip_lj_nums = bb.vip_lj_nums
WHEN NOT MATCHED THEN INSERT(depot_id,depotid,depot_name,vip_lj_nums)
VALUES(bb.depot_id,bb.depotid,bb.depot_name,bb.vip_lj_nums);");

                    // Ties in store grouping fall back to the store code depotid.
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,vip_lj_nums DESC,vip_count DESC,depotid";
                }

                // Rates that truncate to '0.00%' are blanked to NULL; this covers a zero target
                // and any rate below 0.01%.
                sb.AppendLine(@"
UPDATE a SET a.mb_reach_js_rate = NULL FROM #temp_merge AS a WHERE a.mb_reach_js_rate = '0.00%'
UPDATE a SET a.mb_reach_sx_rate = NULL FROM #temp_merge AS a WHERE a.mb_reach_sx_rate = '0.00%'");

                // Copies the grouped rows out before the cleanup below drops #temp_merge.
                sb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");
            }

            // Cleanup runs for every menu, and each drop is guarded by OBJECT_ID so that tables
            // never created are skipped.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge");

            // Dates are cut to their first ten characters and padded to the start and end of the
            // day. The filter values must therefore be at least ten characters long, or Substring
            // throws.
            sb.Execute(new
            {
                user_id = p.User_Id,
                st_area = st_area,
                st_province = st_province,
                begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
            });

            return sb.TableName;
        }

        /// <summary>
        /// 【1002103 BI报表－配货业务－零售看板】会员汇总（支持筛选、切换分组）
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="table_temp">临时表名</param>
        /// <param name="p"></param>
        /// <returns>集合</returns>
        public DbArray GetVipRetailRankSummery(DbBase db, string table_temp, CloudParamEntity p)
        {
            // Returns a single row of totals over table_temp. Store grouping omits depot_count
            // because the store-level table built above has no such column. Rows inserted by MERGE
            // carry only a member count; SUM ignores their NULL sales, so the vip_lj_nums total
            // can include areas outside the top list.
            StringBuilder sb = new StringBuilder();
            if (p.Get("filter_report_menu_name").Value == "会员总览指标")
            {
                if (p.Get("filter_group").Value == "店铺")
                {
                    sb.AppendLine(@"
SELECT TOP 1 SUM(a.vip_lj_nums) AS vip_lj_nums,SUM(a.vip_count) AS vip_count,SUM(a.fcalcsums) AS fcalcsums,SUM(a.znums) AS znums
FROM " + table_temp + " AS a");
                }
                else
                {
                    sb.AppendLine(@"
SELECT TOP 1 SUM(a.depot_count) AS depot_count,SUM(a.vip_lj_nums) AS vip_lj_nums,SUM(a.vip_count) AS vip_count,SUM(a.fcalcsums) AS fcalcsums,SUM(a.znums) AS znums
FROM " + table_temp + " AS a");
                }
            }
            else if (p.Get("filter_report_menu_name").Value == "会员纳新指标")
            {
                if (p.Get("filter_group").Value == "店铺")
                {
                    sb.AppendLine(@"
SELECT TOP 1 SUM(a.vip_lj_nums) AS vip_lj_nums,SUM(a.vip_count) AS vip_count,SUM(a.fcalcsums) AS fcalcsums,SUM(a.znums) AS znums
FROM " + table_temp + " AS a");
                }
                else
                {
                    sb.AppendLine(@"
SELECT TOP 1 SUM(a.depot_count) AS depot_count,SUM(a.vip_lj_nums) AS vip_lj_nums,SUM(a.vip_count) AS vip_count,SUM(a.fcalcsums) AS fcalcsums,SUM(a.znums) AS znums
FROM " + table_temp + " AS a");
                }
            }
            else
            {
                // Other menus total only quantity, list-price value and fcalcsums.
                sb.AppendLine(@"
SELECT TOP 1 SUM(a.znums) AS znums,SUM(a.spsums) AS spsums,SUM(a.fcalcsums) AS fcalcsums
FROM " + table_temp + " AS a");
            }
            // The query takes no parameters; table_temp is concatenated straight into the SQL
            // text.
            return ((DbFactory)db).Query(sb.ToString(), new { });
        }
    }
}

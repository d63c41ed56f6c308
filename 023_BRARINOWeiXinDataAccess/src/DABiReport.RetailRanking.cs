/*
 * Builds and runs one T-SQL batch that fills a ranking table for a retail BI report.
 * Public_QueryRetailRankPage reads the report kind ("filter_report_menu_name"), the grouping
 * ("filter_group") and a few numbered settings. It then appends statements to a SqlBuilderEntity
 * in a set order: scoping temp tables for depots and clothing first, then per-line detail rows in
 * #temp_main, then one aggregated row per group in #temp_merge, then the final copy into
 * @@temptable and cleanup. Shared StringBuilder fragments carry the depot join, the clothing join
 * and the optional style exclusion into every later statement. SqlText escapes drill-down values
 * that are pasted into the SQL text.
 */
namespace BRARINO.WeiXin.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Cloud.Public;
    using Cloud.Public.Entity;
    using System.Data;

    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport
    {
        #region 销售排名

        /// <summary>
        /// Returns the builder's TableName after executing the batch. temp_dpt and temp_style are
        /// table names pasted into the SQL and are used only when isdpt or issty is true; otherwise
        /// the user's access tables under p.PowerDb_name are used. obj_params supplies the
        /// P-numbered settings, image_url is prefixed to style image paths in the style groupings,
        /// and pt only receives a sort string in PrimaryKey. Three report kinds are handled:
        /// "销售排名", "售罄率", and any other menu name, which falls to the general ranking branch.
        /// </summary>
        public string Public_QueryRetailRankPage(DbBase db, DbPageTable pt, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, string image_url, CloudParamEntity p)
        {
            // Selects how the end of the target-plan date range is computed in the "销售排名" branch.
            // Only "本周", "本月", "本季" and "本年" change it; any other value keeps @enddate.
            var filter_date_type = p.Get("filter_date_type").Value;
            // Every SQL statement below is appended to this builder, and the whole batch is
            // executed once near the end of the method, so statement order in the builder is
            // execution order.
            SqlBuilderEntity sb = new SqlBuilderEntity((DbFactory)db, p);
            // Holds the join that limits u_retail or b_depot rows aliased a (or b_depot aliased c
            // with a.depot_id) to permitted depots. It must be filled before any statement that
            // concatenates it, because each later statement copies its text at append time.
            StringBuilder sb1 = new StringBuilder();
            // Holds the join that limits clothing aliased c to the ids in #temp_cloth. It is
            // spliced into the #temp_brand query, so brand scoping and style scoping apply
            // together.
            StringBuilder sb2 = new StringBuilder();

            // The P1001301 setting caps the rows of every grouped result through SELECT TOP. A
            // value of 0 is read as unset and becomes 100.
            int p1001301 = obj_params.GetInt32("P1001301");
            if (p1001301 == 0)
            {
                p1001301 = 100;
            }

            // When the P1001303 setting is true, sb3 gets a NOT EXISTS clause that drops detail
            // lines whose clothing belongs to a style with st_wl = 1. The clause refers to
            // b.clothing_id, so it may be spliced only where alias b is u_retailsub.
            bool p1001303 = obj_params.GetBoolean("P1001303");
            StringBuilder sb3 = new StringBuilder();
            if (p1001303)
            {
                sb3.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
            }

            // Except for the "售罄率" report, depots and styles are scoped either by caller tables or
            // by the current user's access tables. Every path fills sb1 and sb2, and every path
            // creates #temp_cloth.
            if (p.Get("filter_report_menu_name").Value != "售罄率")
            {
                if (isdpt)
                {
                    // The caller's depot table is joined directly, and no #dpt is created.
                    sb1.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
                }
                else
                {
                    // Copies the user's permitted depot ids (access = 1) from a per-user table
                    // whose name ends with the user id. The drop first lets the batch be rerun on
                    // the same connection without a "table exists" error.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                    // The later depot joins point at #dpt, so this statement must be appended
                    // before any of them.
                    sb1.AppendLine("INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
                }
                if (issty)
                {
                    // Expands the caller's style table to clothing ids. #temp_cloth is the table
                    // that sb2 joins, whichever source fills it.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN " + temp_style + " AS b ON a.style_id = b.id");
                    sb2.AppendLine("INNER JOIN #temp_cloth AS cloth ON c.id = cloth.clothing_id");
                }
                else
                {
                    // Copies the user's permitted style ids (access = 1) into #sty, which the next
                    // statement expands to clothing ids.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                    sb2.AppendLine("INNER JOIN #temp_cloth AS cloth ON c.id = cloth.clothing_id");
                }
            }
            else
            {
                // The "售罄率" report scopes depots the same way, but its clothing scope comes from
                // request filters rather than style access tables.
                if (isdpt)
                {
                    sb1.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
                }
                else
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                    sb1.AppendLine("INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
                }
                // Each filter clause is added only when the request value is non-blank, and its
                // parameter is bound in the "售罄率" Execute call. For example, a blank st_year and a
                // filled st_type leave only "AND b.st_type = @st_type". The brand filter goes
                // through b_looksub, which keeps only brand ids present there.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE 1 = 1
" + (!string.IsNullOrWhiteSpace(p.Get("brand_id").Value) ? "AND EXISTS(SELECT TOP 1 1 FROM b_looksub AS t1 WHERE b.brand_id = t1.id AND t1.id = @brand_id)" : "") + @"
" + (!string.IsNullOrWhiteSpace(p.Get("st_year").Value) ? "AND b.st_year = @st_year" : "") + @"
" + (!string.IsNullOrWhiteSpace(p.Get("st_month").Value) ? "AND b.st_month = @st_month" : "") + @"
" + (!string.IsNullOrWhiteSpace(p.Get("st_type").Value) ? "AND b.st_type = @st_type" : ""));
                sb2.AppendLine("INNER JOIN #temp_cloth AS cloth ON c.id = cloth.clothing_id");
            }

            // Sales ranking by depot geography, including the target-plan amount (mb_sums) and
            // achievement rates.
            if (p.Get("filter_report_menu_name").Value == "销售排名")
            {
                // #temp keeps confirmed retail documents (sure > 0) inside the date range and the
                // depot scope that have at least one detail line. When P1001343 is set, that line
                // must also have a non-zero fcalcsums. #temp_brand is the clothing of the brands
                // linked to @user_id, further limited to #temp_cloth through sb2.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id
INTO #temp
FROM dbo.u_retail AS a (NOLOCK)
" + sb1.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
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
" + sb2.ToString() + @"
WHERE [user_id] = @user_id");
                // The table is declared explicitly because it receives two kinds of rows. Plan
                // rows fill only mb_sums, and sales rows fill only nums, spsums and fcalcsums.
                // Grouping later adds both kinds together per area, province or depot.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	st_area VARCHAR(100),
	st_province VARCHAR(100),
	depot_id VARCHAR(100),
	depotid VARCHAR(100),
	depot_name VARCHAR(200),
	mb_sums NUMERIC(18, 6),
	nums INT,
	spsums NUMERIC(18, 6),
	fcalcsums NUMERIC(18, 6),
)");
                // For the period shortcuts, plan rows run from @begdate to the end of the current
                // week, month, quarter or year on the server clock. This gives the target for the
                // whole period, while sales still stop at @enddate.
                if (filter_date_type == "本周")
                {
                    var temp_day = DateTime.Now;
                    DayOfWeek week_day = temp_day.DayOfWeek;
                    // DayOfWeek numbers Sunday as 0, so the distance back to Monday is day − 1.
                    // For Wednesday (3) this gives 2, so Monday is two days earlier.
                    int distance = (int)week_day - 1;
                    // Sunday gives −1, which wraps to 6, so Sunday is counted as the last day of
                    // the week that began six days before.
                    if (distance < 0) distance = distance + 7;
                    var monday = DateTime.Now.AddDays(-distance);
                    // The week ends six days after Monday. Only this Sunday date is used; the
                    // week's start is still @begdate.
                    var sunday = monday.AddDays(6);
                    // Plan amounts from s_depotsaleplanday are summed per area, province and
                    // depot, rounded to 2 decimals, with the depot code and name taken through
                    // MAX. The end date is pasted as a literal string, not a parameter.
                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb1.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND '" + sunday.ToString("yyyy-MM-dd") + "' + ' 23:59:59:888'\r\nGROUP BY b.st_area,b.st_province,a.depot_id");
                }
                else if (filter_date_type == "本月")
                {
                    var temp_day = DateTime.Now;
                    // DaysInMonth gives the real last day, so February ends on the 29th in a leap
                    // year and on the 28th otherwise.
                    var last_day = new DateTime(temp_day.Year, temp_day.Month, DateTime.DaysInMonth(temp_day.Year, temp_day.Month));
                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb1.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND '" + last_day.ToString("yyyy-MM-dd") + "' + ' 23:59:59:888'\r\nGROUP BY b.st_area,b.st_province,a.depot_id");
                }
                else if (filter_date_type == "本季")
                {
                    var curr_time = DateTime.Now;
                    // Integer division maps months to quarters. For August, (8 − 1) / 3 + 1 = 3,
                    // so the last month is 3 × 3 = 9 and the range ends on the last day of
                    // September.
                    int quarter = (curr_time.Month - 1) / 3 + 1;
                    int last_month = quarter * 3;
                    var last_day = new DateTime(curr_time.Year, last_month, DateTime.DaysInMonth(curr_time.Year, last_month));
                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb1.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND '" + last_day.ToString("yyyy-MM-dd") + "' + ' 23:59:59:888'\r\nGROUP BY b.st_area,b.st_province,a.depot_id");
                }
                else if (filter_date_type == "本年")
                {
                    var curr_time = DateTime.Now;
                    // The year shortcut always ends on December 31 of the current year.
                    var last_day = new DateTime(curr_time.Year, 12, 31);
                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb1.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND '" + last_day.ToString("yyyy-MM-dd") + "' + ' 23:59:59:888'\r\nGROUP BY b.st_area,b.st_province,a.depot_id");
                }
                else
                {
                    // For any other date type, the plan range uses the same @begdate and @enddate
                    // as the sales.
                    sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, mb_sums)
SELECT b.st_area,b.st_province,a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,CAST(SUM(a.m_sums) AS NUMERIC(18,2)) AS mb_sums
FROM dbo.s_depotsaleplanday AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
" + sb1.ToString() + @"
WHERE a.sale_date BETWEEN @begdate AND @enddate
GROUP BY b.st_area,b.st_province,a.depot_id");
                }
                // Sales rows come from the documents in #temp, limited to branded clothing and
                // permitted depots. spsums is quantity × s_price per line and fcalcsums is taken
                // as stored. The sb3 and P1001343 filters apply here again at line level.
                sb.AppendLine(@"
INSERT INTO #temp_main(st_area, st_province, depot_id, depotid, depot_name, nums, spsums, fcalcsums)
SELECT c.st_area,c.st_province,a.depot_id,c.depotid,c.s_name AS depot_name,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
INNER JOIN dbo.b_depot AS c ON c.id = a.depot_id
" + sb1.ToString() + @"
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : ""));

                // Top level: one row per area (a NULL area is merged with the empty area). Rows
                // rank by settled amount, then quantity, then area name, and xuhao holds that
                // rank.
                if (p.Get("filter_group").Value == "店铺地区")
                {
                    // The two rates divide the summed sales by the summed target and keep two
                    // decimals by truncating, not rounding. For example, spsums 1234.5678 and
                    // mb_sums 1000 give 1.234568, then 12345.68, floored to 12345, then "123.45%".
                    // A zero target gives "0.00%". The UPDATE then counts active depots (states =
                    // 1) per area within the depot scope, only for areas that made the top list.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(a.st_area, '')) AS xuhao,
       ISNULL(a.st_area, '') AS st_area,
       CAST(NULL AS INT) AS depot_count,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY ISNULL(a.st_area, '')
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(a.st_area, '')

UPDATE a SET a.depot_count = b.depot_count
FROM #temp_merge AS a
INNER JOIN (
    SELECT ISNULL(a.st_area, '') AS st_area,COUNT(DISTINCT a.depot_id) AS depot_count
    FROM (SELECT aa.id AS depot_id,aa.st_area FROM b_depot AS aa WHERE aa.states = 1) AS a
    " + sb1.ToString() + @"
    WHERE EXISTS(SELECT TOP 1 1 FROM #temp_merge AS t1 WHERE t1.st_area = ISNULL(a.st_area, ''))
    GROUP BY ISNULL(a.st_area, '')
) AS b ON a.st_area = b.st_area");
                    // The sort string names the same columns, in the same order, that the SQL
                    // ranking uses.
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,st_area";
                }
                if (p.Get("filter_group").Value == "店铺省份")
                {
                    // The selected area is taken from the drill-down entries in filter_data. If no
                    // "店铺地区" entry exists, the area stays empty and matches only rows whose area
                    // is NULL or blank. If several exist, the last one wins.
                    string st_area = "";
                    // The cast to List<DbObject> shows that DbArray can be cast to a list of
                    // DbObject; each item carries a filter_group name and a data object.
                    DbArray filter_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject item in (List<DbObject>)filter_data)
                    {
                        if (item.GetString("filter_group") == "店铺地区")
                        {
                            // The data value is converted to JSON and read back as a DbObject so
                            // that st_area can be read by name.
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_area");
                        }
                    }
                    // Same layout as the area level, but one row per province inside the chosen
                    // area. The area is pasted as escaped text. The depot count is limited to
                    // active depots in that area as well.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(a.st_province, '')) AS xuhao,
       ISNULL(a.st_province, '') AS st_province,
       CAST(NULL AS INT) AS depot_count,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
WHERE ISNULL(a.st_area, '') = '" + SqlText(st_area) + @"'
GROUP BY ISNULL(a.st_province, '')
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(a.st_province, '')

UPDATE a SET a.depot_count = b.depot_count
FROM #temp_merge AS a
INNER JOIN (
    SELECT ISNULL(a.st_province, '') AS st_province,COUNT(DISTINCT a.depot_id) AS depot_count
    FROM (SELECT aa.id AS depot_id,aa.st_area,aa.st_province FROM b_depot AS aa WHERE aa.states = 1) AS a
    " + sb1.ToString() + @"
    WHERE EXISTS(SELECT TOP 1 1 FROM #temp_merge AS t1 WHERE t1.st_province = ISNULL(a.st_province, ''))
    AND ISNULL(a.st_area, '') = '" + SqlText(st_area) + @"'
    GROUP BY ISNULL(a.st_province, '')
) AS b ON a.st_province = b.st_province");
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,st_province";
                }
                // Bottom level: one row per depot, limited to the area and province chosen earlier
                // in filter_data. No depot count is computed, because each row is a single depot.
                if (p.Get("filter_group").Value == "店铺")
                {
                    string st_area = "";
                    string st_province = "";
                    DbArray filter_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject item in (List<DbObject>)filter_data)
                    {
                        if (item.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_area");
                        }
                        if (item.GetString("filter_group") == "店铺省份")
                        {
                            st_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_province");
                        }
                    }
                    // This reads #temp_main directly without a b_depot join, so depotid and
                    // depot_name come from the plan or sales rows through MAX.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(a.depotid)) AS xuhao,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,MAX(a.depotid) AS depotid,MAX(a.depot_name) AS depot_name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
WHERE ISNULL(a.st_area, '') = '" + SqlText(st_area) + @"' AND ISNULL(a.st_province, '') = '" + SqlText(st_province) + @"'
GROUP BY a.depot_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(a.depotid)");
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,depotid";
                }
                // A rate of exactly zero, which includes the zero-target case, is turned into
                // NULL, so the result holds no value for it rather than "0.00%".
                sb.AppendLine(@"
UPDATE a SET a.mb_reach_js_rate = NULL FROM #temp_merge AS a WHERE a.mb_reach_js_rate = '0.00%'
UPDATE a SET a.mb_reach_sx_rate = NULL FROM #temp_merge AS a WHERE a.mb_reach_sx_rate = '0.00%'");

                // Every branch ends by selecting its rows into @@temptable, the builder's output
                // table; the method returns sb.TableName.
                sb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");
            }
            else if (p.Get("filter_report_menu_name").Value == "售罄率")
            {
                // Sell-through report. #temp_main collects sold quantities from all confirmed
                // retail lines, with no date range. It also collects stock on hand from b_stock
                // and in-transit quantities from view_stock_transport. Transfers count when
                // confirmed by now and not yet received (get_sure = 0 or a future getsure_date).
                // Both stock sources land in k_num. The st_wl exclusion is written inline against
                // a.clothing_id, because sb3 refers to alias b.
                sb.AppendLine(@"
--品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT c.id AS clothing_id 
INTO #temp_brand
FROM dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id
INNER JOIN dbo.b_clothing AS c ON b.id = c.style_id
" + sb2.ToString() + @"
WHERE [user_id] = @user_id

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	st_area VARCHAR(100),
	st_sup_area VARCHAR(100),
	depot_id VARCHAR(100),
	depotid VARCHAR(100),
	depot_name VARCHAR(200),
	mb_sums NUMERIC(18, 6),
	nums INT,
	k_num INT,
	spsums NUMERIC(18, 6),
	fcalcsums NUMERIC(18, 6)
)
INSERT INTO #temp_main(st_area, st_sup_area, depot_id, depotid, depot_name, nums, spsums, fcalcsums)
SELECT c.st_area,c.st_sup_area,a.depot_id,c.depotid,c.s_name AS depot_name,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
INNER JOIN dbo.b_depot AS c ON c.id = a.depot_id
" + sb1.ToString() + @"
WHERE a.sure > 0 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

INSERT INTO #temp_main(st_area, st_sup_area, depot_id, depotid, depot_name, k_num)
SELECT c.st_area,c.st_sup_area,a.depot_id,c.depotid,c.s_name AS depot_name,a.k_num
FROM dbo.b_stock AS a
INNER JOIN #temp_brand AS brand ON a.clothing_id = brand.clothing_id
INNER JOIN dbo.b_depot AS c ON c.id = a.depot_id
" + sb1.ToString() + @"
WHERE 1 = 1
" + (sb3.ToString() != "" ? @"AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND a.clothing_id = t1.id
)" : "") + @"

INSERT INTO #temp_main(st_area, st_sup_area, depot_id, depotid, depot_name, k_num)
SELECT c.st_area,c.st_sup_area,a.depot_id,c.depotid,c.s_name AS depot_name,a.nums AS zt_nums
FROM dbo.view_stock_transport AS a 
INNER JOIN #temp_brand AS brand ON a.clothing_id = brand.clothing_id
INNER JOIN dbo.b_depot AS c ON c.id = a.depot_id
" + sb1.ToString() + @"
WHERE 1 = 1
" + (sb3.ToString() != "" ? @"AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND a.clothing_id = t1.id
)" : "") + @"
AND a.sure_date <= GETDATE()
AND (a.get_sure = 0 OR a.getsure_date > GETDATE())");
                // Sell-through per area is sold ÷ (sold + stock), truncated to two decimals. For
                // example, 30 sold and 70 in stock give 30 / 100 = 0.3, shown as "30.00%". Groups
                // with no sold and no stock give "0.00%".
                if (p.Get("filter_group").Value == "店铺地区")
                {
                    // Ranking here is by quantity sold, then area. Unlike the sales ranking, no
                    // xuhao column is produced.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ISNULL(a.st_area, '') AS st_area,
       SUM(ISNULL(a.nums,0)) AS znums,
       SUM(ISNULL(a.k_num,0)) AS k_nums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.nums,0) + ISNULL(a.k_num,0)) = 0 THEN 0 ELSE SUM(ISNULL(a.nums,0)) / CAST(SUM(ISNULL(a.nums,0) + ISNULL(a.k_num,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS salae_over_rate
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY ISNULL(a.st_area, '')
ORDER BY SUM(nums) DESC,ISNULL(a.st_area, '')");
                    pt.PrimaryKey = "znums DESC,k_nums,salae_over_rate DESC,st_area";
                }
                // Middle level: one row per st_sup_area inside the area picked from filter_data.
                // Only the "店铺地区" entry is read here.
                if (p.Get("filter_group").Value == "督导分区")
                {
                    string st_area = "";
                    DbArray filter_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject item in (List<DbObject>)filter_data)
                    {
                        if (item.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_area");
                        }
                    }
                    // A NULL st_sup_area is grouped with the empty value, and the area filter
                    // compares NULL as empty in the same way.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ISNULL(a.st_sup_area, '') AS st_sup_area,
       SUM(ISNULL(a.nums,0)) AS znums,
       SUM(ISNULL(a.k_num,0)) AS k_nums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.nums,0) + ISNULL(a.k_num,0)) = 0 THEN 0 ELSE SUM(ISNULL(a.nums,0)) / CAST(SUM(ISNULL(a.nums,0) + ISNULL(a.k_num,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS salae_over_rate
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
WHERE ISNULL(a.st_area, '') = '" + SqlText(st_area) + @"'
GROUP BY ISNULL(a.st_sup_area, '')
ORDER BY SUM(nums) DESC,ISNULL(a.st_sup_area, '')");
                    pt.PrimaryKey = "znums DESC,k_nums,salae_over_rate DESC,st_sup_area";
                }
                // Depot level: both the area and the st_sup_area come from filter_data. A missing
                // entry leaves its value empty, which matches only NULL or blank values.
                if (p.Get("filter_group").Value == "店铺")
                {
                    string st_area = "";
                    string st_sup_area = "";
                    DbArray filter_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject item in (List<DbObject>)filter_data)
                    {
                        if (item.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_area");
                        }
                        if (item.GetString("filter_group") == "督导分区")
                        {
                            st_sup_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_sup_area");
                        }
                    }
                    // Grouped by depot_id, with depotid and depot_name taken through MAX from the
                    // rows that were inserted.
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,MAX(a.depotid) AS depotid,MAX(a.depot_name) AS depot_name,
       SUM(ISNULL(a.nums,0)) AS znums,
       SUM(ISNULL(a.k_num,0)) AS k_nums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.nums,0) + ISNULL(a.k_num,0)) = 0 THEN 0 ELSE SUM(ISNULL(a.nums,0)) / CAST(SUM(ISNULL(a.nums,0) + ISNULL(a.k_num,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS salae_over_rate
INTO #temp_merge
FROM #temp_main AS a
WHERE ISNULL(a.st_area, '') = '" + SqlText(st_area) + @"' AND ISNULL(a.st_sup_area, '') = '" + SqlText(st_sup_area) + @"'
GROUP BY a.depot_id
ORDER BY SUM(nums) DESC,MAX(a.depotid)");
                    pt.PrimaryKey = "znums DESC,k_nums,salae_over_rate DESC,depotid";
                }
                // A sell-through of exactly zero is turned into NULL, as in the sales ranking.
                sb.AppendLine(@"UPDATE a SET a.salae_over_rate = NULL FROM #temp_merge AS a WHERE a.salae_over_rate = '0.00%'");

                sb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");
            }
            else
            {
                // General ranking for every other menu name. #temp and #temp_brand are built the
                // same way as in the sales ranking, but no target-plan rows are added. Each
                // filter_group value below rebuilds #temp_main with only the columns its grouping
                // needs, then aggregates into #temp_merge.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id
INTO #temp
FROM dbo.u_retail AS a (NOLOCK)
" + sb1.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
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
" + sb2.ToString() + @"
WHERE [user_id] = @user_id");
                // One row per depot. This is also the only grouping that the zero-sales option
                // further down can extend with depots that had no sales.
                if (p.Get("filter_group").Value == "店铺")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.depot_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.depotid)) AS xuhao,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY a.depot_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.depotid)");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,depotid";
                }
                // One row per store type (d_type through view_dptype). Depots whose type has no
                // view_dptype row drop out because of the inner join.
                if (p.Get("filter_group").Value == "店铺类别")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.depot_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,c.typename) AS xuhao,
       c.d_type,c.typename AS dtype_name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN view_dptype AS c ON b.d_type = c.d_type
GROUP BY c.d_type,c.typename
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,c.typename");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,dtype_name";
                }
                // One row per clothing item, with @image_url prefixed to the style's image path. A
                // NULL image path makes the whole image_url NULL.
                if (p.Get("filter_group").Value == "款号")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.clothingid)) AS xuhao,
       CAST(a.clothing_id AS VARCHAR(50)) AS clothing_id,
       MAX(b.clothingid) AS clothingid,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
       @image_url + MAX(c.image_url) AS image_url
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY a.clothing_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.clothingid)");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,clothingid";
                }
                // One row per style and colour pair, built from the clothing rows of that pair.
                if (p.Get("filter_group").Value == "款色")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(c.styleid),MAX(d.colorid)) AS xuhao,
       CAST(b.style_id AS VARCHAR(50)) AS style_id,CAST(b.color_id AS VARCHAR(50)) AS color_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
       @image_url + MAX(c.image_url) AS image_url
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
GROUP BY b.style_id,b.color_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(c.styleid),MAX(d.colorid)");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,styleid,colorid";
                }
                // One row per style. The image comes from the style row, like in the two groupings
                // above.
                if (p.Get("filter_group").Value == "款式")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(c.styleid)) AS xuhao,
       CAST(b.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
       @image_url + MAX(c.image_url) AS image_url
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY b.style_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(c.styleid)");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,styleid";
                }
                // This and the following style-attribute groupings (year, season, type, major and
                // minor class) share one shape. The NULL attribute is grouped with the empty value
                // and the group is ranked by amount, then quantity, then the attribute.
                if (p.Get("filter_group").Value == "款式年份")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @" 
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_year,'')) AS xuhao,
       ISNULL(c.st_year,'') AS st_year,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_year,'')
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_year,'')");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,st_year";
                }
                if (p.Get("filter_group").Value == "款式季节")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @" 
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_month,'')) AS xuhao,
       ISNULL(c.st_month,'') AS st_month,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_month,'')
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_month,'')");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,st_month";
                }
                if (p.Get("filter_group").Value == "款式种类")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @" 
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_type,'')) AS xuhao,
       ISNULL(c.st_type,'') AS st_type,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_type,'')
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_type,'')");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,st_type";
                }
                if (p.Get("filter_group").Value == "款式大类")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @" 
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_dl,'')) AS xuhao,
       ISNULL(c.st_dl,'') AS st_dl,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_dl,'')
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_dl,'')");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,st_dl";
                }
                if (p.Get("filter_group").Value == "款式小类")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @" 
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_xl,'')) AS xuhao,
       ISNULL(c.st_xl,'') AS st_xl,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY ISNULL(c.st_xl,'')
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(c.st_xl,'')");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,st_xl";
                }
                // Each detail line is credited to every employee row on its document in
                // u_retailemp. A document with two employees therefore counts its lines for both.
                // Documents with no employee fall into one group with a NULL employe_id and empty
                // code and name, through the left joins.
                if (p.Get("filter_group").Value == "营业员-按单")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT c.emp_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
LEFT JOIN dbo.u_retailemp AS c ON a.id = c.code
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(MAX(b.code),''),ISNULL(MAX(b.name),'')) AS xuhao,
       CAST(b.id AS VARCHAR(50)) AS employe_id,
       ISNULL(MAX(b.code),'') AS code,ISNULL(MAX(b.name),'') AS name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
LEFT JOIN dbo.b_employe AS b ON a.emp_id = b.id
GROUP BY b.id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(MAX(b.code),''),ISNULL(MAX(b.name),'')");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,code,name";
                }
                // Here each line is credited to the emp_id stored on the detail line itself, so no
                // line is counted twice. A line with no emp_id goes into the NULL group.
                if (p.Get("filter_group").Value == "营业员-按明细")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.emp_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retailsub AS b ON tb.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(MAX(b.code),''),ISNULL(MAX(b.name),'')) AS xuhao,
       CAST(b.id AS VARCHAR(50)) AS employe_id,
       ISNULL(MAX(b.code),'') AS code,ISNULL(MAX(b.name),'') AS name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
LEFT JOIN dbo.b_employe AS b ON a.emp_id = b.id
GROUP BY b.id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(MAX(b.code),''),ISNULL(MAX(b.name),'')");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,code,name";
                }
                // Grouped by the document creator's user code and name taken from u_retail, with
                // NULL merged with empty.
                if (p.Get("filter_group").Value == "制单人")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.cr_user,a.cr_name,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(a.cr_user,''),ISNULL(a.cr_name,'')) AS xuhao,
       ISNULL(a.cr_user,'') AS code,ISNULL(a.cr_name,'') AS name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
GROUP BY ISNULL(a.cr_user,''),ISNULL(a.cr_name,'')
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,ISNULL(a.cr_user,''),ISNULL(a.cr_name,'')");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,code,name";
                }
                // One row per depot and clothing pair.
                if (p.Get("filter_group").Value == "店铺+款号")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.depot_id,b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.depotid),MAX(c.clothingid)) AS xuhao,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,CAST(a.clothing_id AS VARCHAR(50)) AS clothing_id,
       MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,
       MAX(c.clothingid) AS clothingid,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN b_clothing AS c ON a.clothing_id = c.id
GROUP BY a.depot_id,a.clothing_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.depotid),MAX(c.clothingid)");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,depotid,clothingid";
                }
                if (p.Get("filter_group").Value == "店铺+款色")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.depot_id,b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.depotid),MAX(d.styleid),MAX(e.colorid)) AS xuhao,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,CAST(c.style_id AS VARCHAR(50)) AS style_id,CAST(c.color_id AS VARCHAR(50)) AS color_id,
       MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,
       MAX(d.styleid) AS styleid,MAX(d.s_name) AS style_name,
       MAX(e.colorid) AS colorid,MAX(e.colorname) AS color_name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN b_clothing AS c ON a.clothing_id = c.id
INNER JOIN b_style AS d ON c.style_id = d.id
INNER JOIN b_color AS e ON c.color_id = e.id
GROUP BY a.depot_id,c.style_id,c.color_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.depotid),MAX(d.styleid),MAX(e.colorid)");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,depotid,styleid,colorid";
                }
                if (p.Get("filter_group").Value == "店铺+款式")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.depot_id,b.clothing_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.depotid),MAX(d.styleid)) AS xuhao,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,CAST(c.style_id AS VARCHAR(50)) AS style_id,
       MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,
       MAX(d.styleid) AS styleid,MAX(d.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
INNER JOIN b_clothing AS c ON a.clothing_id = c.id
INNER JOIN b_style AS d ON c.style_id = d.id
GROUP BY a.depot_id,c.style_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.depotid),MAX(d.styleid)");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,depotid,styleid";
                }
                // One row per member. The inner join to vip_user drops sales with no matching
                // member, so anonymous sales are not listed.
                if (p.Get("filter_group").Value == "VIP会员")
                {
                    sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.vipuser_id,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
WHERE 1 = 1 " + sb3.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + p1001301 + @"
       ROW_NUMBER() OVER(ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.vipcode)) AS xuhao,
       CAST(a.vipuser_id AS VARCHAR(50)) AS vipuser_id,
       MAX(CAST(b.vipcode AS VARCHAR(50))) AS vipcode,
       MAX(CAST(b.name AS VARCHAR(50))) AS name,
       SUM(ISNULL(a.nums,0)) AS znums,
       SUM(ISNULL(a.spsums,0)) AS spsums,
       SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN dbo.vip_user AS b ON a.vipuser_id = b.id
GROUP BY a.vipuser_id
ORDER BY SUM(fcalcsums) DESC,SUM(nums) DESC,MAX(b.vipcode)");
                    pt.PrimaryKey = "znums DESC,fcalcsums DESC,vipcode";
                }

                // The zero-retail option matters only for the depot grouping; every other grouping
                // always drops all-zero rows.
                bool filter_chk_zero_retail = p.Get("filter_chk_zero_retail").ToBool();
                // Any depot row whose quantity, amount and settled amount are all zero is removed
                // before output in both paths.
                if (p.Get("filter_group").Value == "店铺")
                {
                    if (filter_chk_zero_retail)
                    {
                        // Keeps the depots that sold something, then adds every other active
                        // permitted depot as a row with only its id, code and name. Those added
                        // rows have NULL figures, so depots with no sales still appear in the
                        // list.
                        sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_dpt_data') <> 0 DROP TABLE #temp_dpt_data
SELECT *
INTO #temp_dpt_data
FROM #temp_merge AS a
WHERE a.znums != 0 OR a.spsums != 0 OR a.fcalcsums != 0");
                        if (isdpt)
                        {
                            // The depot source matches the scope chosen at the start: the caller's
                            // table when isdpt is set, otherwise #dpt. Using the other table here
                            // would list depots outside the scope of the ranking.
                            sb.AppendLine(@"
INSERT INTO #temp_dpt_data(depot_id,depotid,depot_name)
SELECT CAST(a.id AS VARCHAR(50)) AS depot_id,a.depotid,a.s_name
FROM dbo.b_depot AS a
INNER JOIN " + temp_dpt + @" AS t1 ON a.id = t1.id
WHERE a.states = 1
AND NOT EXISTS(SELECT TOP 1 1 FROM #temp_dpt_data AS t1 WHERE t1.depot_id = a.id)");
                        }
                        else
                        {
                            // #dpt exists on this path because the non-isdpt branch at the top
                            // created it earlier in the same batch.
                            sb.AppendLine(@"
INSERT INTO #temp_dpt_data(depot_id,depotid,depot_name)
SELECT CAST(a.id AS VARCHAR(50)) AS depot_id,a.depotid,a.s_name
FROM dbo.b_depot AS a
INNER JOIN #dpt AS t1 ON a.id = t1.id
WHERE a.states = 1
AND NOT EXISTS(SELECT TOP 1 1 FROM #temp_dpt_data AS t1 WHERE t1.depot_id = a.id)");
                        }

                        // The added depots have NULL znums, so this ORDER BY places them after the
                        // depots with sales.
                        sb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_dpt_data AS a
ORDER BY a.znums DESC,a.fcalcsums DESC,a.depotid");
                    }
                    else
                    {
                        // Without the option, depots are listed only when their sales are not all
                        // zero.
                        sb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a
WHERE a.znums != 0 OR a.spsums != 0 OR a.fcalcsums != 0");
                    }
                }
                else
                {
                    // Groupings other than depot use the same non-zero filter; a group whose sums
                    // all cancel to zero disappears.
                    sb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a
WHERE a.znums != 0 OR a.spsums != 0 OR a.fcalcsums != 0");
                }
            }

            // Drops the shared temp tables at the end of the batch. IF OBJECT_ID keeps this from
            // failing for tables that a given branch never created, such as #temp in the
            // sell-through report.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge");

            // Parameters are bound to match the SQL each branch produced. The ranking branches use
            // dates and the image prefix, and the sell-through branch uses the style filters.
            if (p.Get("filter_report_menu_name").Value != "售罄率")
            {
                // Only the first 10 characters of each date are kept and a time is appended. The
                // values must therefore start with a yyyy-MM-dd date and be at least 10 characters
                // long, or Substring throws. The end of day is written as 23:59:59:888. A null
                // image_url is sent as an empty string so the prefix concatenation in SQL does not
                // turn every image path into NULL.
                sb.Execute(new
                {
                    user_id = p.User_Id,
                    begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                    enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888",
                    image_url = image_url ?? ""
                });
            }
            else
            {
                // The optional filters are bound even when blank, which is harmless because the
                // SQL refers to them only when they were non-blank.
                sb.Execute(new
                {
                    user_id = p.User_Id,
                    brand_id = p.Get("brand_id").Value,
                    st_year = p.Get("st_year").Value,
                    st_month = p.Get("st_month").Value,
                    st_type = p.Get("st_type").Value
                });
            }

            // The builder's table name is the only result; the grouped rows are read from that
            // table by the caller.
            return sb.TableName;
        }

        #endregion

        /// <summary>
        /// Escapes text for pasting between single quotes in the SQL by doubling each quote. For
        /// example, O'Neil becomes O''Neil, and null becomes an empty string, which matches the
        /// ISNULL(..., '') comparisons.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
    }
}

/*
 * Builds and runs one T-SQL batch that ranks retail sales, then returns a page of the result.
 * Permission and filter steps first narrow depots into #dpt, styles into #sty and clothing items
 * into #temp_cloth. Three StringBuilder join fragments are built alongside them and spliced into
 * the later sales, stock and launch-date queries, so they must be filled before the main block is
 * appended. Confirmed retail lines are merged per bill and item, then ranked per style or per
 * style and color. The ranking is padded with unsold entries, given stock and other sales windows,
 * and written INTO @@temptable. After Execute, the table named by s.TableName is read through
 * PageQuery.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess {
    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport {
        /// <summary>
        /// 配货申请-按款销售量排行-列表
        /// </summary>
        public DbPageTable GetBestsellerVipRetailSubRankPageInfo(DbBase db, DbPageTable pt,
            string temp_dpt, string temp_style, bool isdpt, bool issty,
            DbObject obj_params, CloudParamEntity p) {
            // Every statement below is appended to s in order, and later statements read temp
            // tables that earlier ones create, so the order of the AppendLine calls has to follow
            // the data flow.
            var s = new SqlBuilderEntity((DbFactory)db, p);

            // Joins a driving table aliased a, which must have a depot_id column, to #dpt. It is
            // spliced into the bill queries for the period, cumulative, seven-day and thirty-day
            // windows and into the stock query.
            var sql_dpt_inner = new System.Text.StringBuilder();
            // Joins retail lines aliased b to #temp_cloth through b.clothing_id, so every sales
            // query that uses it keeps only permitted clothing items.
            var sql_yushou_inner = new System.Text.StringBuilder(); 
            // Same join as the previous fragment but keyed on a.clothing_id, for the stock and
            // launch-date queries whose driving table is aliased a.
            var sql_dt_userid_inner = new System.Text.StringBuilder();

            //按款取前多少条
            int by_top = obj_params.GetInt32("P1001301");
            // Zero becomes 100, so the TOP clauses never receive 0. For example, P1001301 = 0
            // gives TOP 100 and P1001301 = 20 gives TOP 20. Any other value is used as given.
            if (by_top == 0) {
                by_top = 100;
            }

            //过滤虚拟款
            bool filter_IsVirtual = obj_params.GetBoolean("P1001303");
            // The fragment refers to a.id as the clothing id. The cumulative-sales query reuses it
            // with a.id rewritten to b.clothing_id through Replace, so the alias text inside it
            // must stay exactly "a.id = t1.id".
            var sql_IsVirtual = new System.Text.StringBuilder();
            // When the flag is off, the fragment stays empty and contributes nothing to the
            // queries it is spliced into.
            if (filter_IsVirtual) {
                sql_IsVirtual.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND a.id = t1.id
)");
            }

            //是否按BI员工权限(按照机构员工)
            var by_emp = p.Get("byemp").ToBool();
            // userid becomes the suffix of the permission table names power_dpt… and power_sty….
            // For example, employeid "12" gives power_dptemp_12, and userid "7" gives power_dpt7.
            var userid = "";
            // p.UserId is overwritten on the shared parameter object here, so anything that reads
            // p after this call sees the employee or user id chosen by by_emp.
            if (by_emp) {
                p.UserId = p.UserInfo.GetString("employeid");
                userid = "emp_" + p.UserId;
            } else {
                p.UserId = p.UserInfo.GetString("userid");
                userid = p.UserId;
            }

            //仓店
            if (by_emp) {
                // In employee mode, #dpt holds only the single depot matching @depot_id, which
                // Execute fills from p.Depot_Id. Both isdpt and temp_dpt are then ignored.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @depot_id");
            } else {
                if (isdpt) {
                    // temp_dpt is spliced in as a table name and must expose an id column, since
                    // #dpt is filled with SELECT id.
                    s.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM " + temp_dpt + "");
                } else {
                    // When filter_depot_type equals "选择仓店", only permission rows with selection =
                    // 1 are kept in addition to access = 1.
                    var filter_depot_type = p.Get("filter_depot_type").Value;
                    s.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + userid + " WHERE access = 1 " + (filter_depot_type == "选择仓店" ? "AND selection = 1" : "") + ";");
                }
            }
            // The fragment is built once and used unchanged in every depot-limited query, so each
            // of those queries must alias its depot-bearing table as a.
            sql_dpt_inner.AppendLine("INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");

            //品牌权限
            s.AppendLine(@" --品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT b.id AS style_id
INTO #temp_brand
FROM dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id
WHERE[user_id] = @user_id");

            //款式
            if (issty) {
                // The caller's temp_style table, which must expose an id column, becomes #sty. The
                // brand table appended just before this branch lists styles whose brand is linked
                // to @user_id, which is system_user_id in employee mode and p.User_Id otherwise.
                s.AppendLine(@"
 IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
SELECT id INTO #sty FROM " + temp_style + "");
                // #temp_cloth keeps items whose style is in #sty and #temp_brand and that pass the
                // virtual-style fragment. A non-blank filter_search adds a b_clothingsub test: an
                // exact tmid match when by_tmid_search is true, otherwise a contains match through
                // LIKE '%…%'.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,a.style_id,a.color_id,a.size_id,c.j_cost AS sty_j_cost
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN b_style AS c ON a.style_id = c.id
INNER JOIN #sty AS t1 ON a.style_id = t1.id
WHERE EXISTS(SELECT TOP 1 1 FROM #temp_brand AS t1 WHERE t1.style_id = a.style_id)
" + sql_IsVirtual + @"
" + (string.IsNullOrWhiteSpace(p.Get("filter_search").Value) ? "" : p.Get("by_tmid_search").ToBool() ? "AND EXISTS(SELECT TOP 1 1 FROM b_clothingsub AS tm WHERE tm.tmid = @filter_search AND tm.code = a.id)" : "AND EXISTS(SELECT TOP 1 1 FROM b_clothingsub AS tm WHERE tm.tmid LIKE '%' + @filter_search + '%' AND tm.code = a.id)") + @"");
                // Both style branches attach identical fragments, so the rest of the batch does
                // not depend on which branch created #temp_cloth.
                sql_yushou_inner.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
                sql_dt_userid_inner.AppendLine("INNER JOIN #temp_cloth AS cloth ON a.clothing_id = cloth.clothing_id");
            } else {
                // Without a caller style table, #sty comes from the power_sty table for the same
                // userid suffix, keeping only rows with access = 1.
                s.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + userid + " WHERE access = 1;");
                // Identical to the item query in the other branch. Only the source of #sty
                // differs.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,a.style_id,a.color_id,a.size_id,c.j_cost AS sty_j_cost
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN b_style AS c ON a.style_id = c.id
INNER JOIN #sty AS t1 ON a.style_id = t1.id
WHERE EXISTS(SELECT TOP 1 1 FROM #temp_brand AS t1 WHERE t1.style_id = a.style_id)
" + sql_IsVirtual + @"
" + (string.IsNullOrWhiteSpace(p.Get("filter_search").Value) ? "" : p.Get("by_tmid_search").ToBool() ? "AND EXISTS(SELECT TOP 1 1 FROM b_clothingsub AS tm WHERE tm.tmid = @filter_search AND tm.code = a.id)" : "AND EXISTS(SELECT TOP 1 1 FROM b_clothingsub AS tm WHERE tm.tmid LIKE '%' + @filter_search + '%' AND tm.code = a.id)") + @"");
                sql_yushou_inner.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
                sql_dt_userid_inner.AppendLine("INNER JOIN #temp_cloth AS cloth ON a.clothing_id = cloth.clothing_id");
            }

            // Selects bills with sure > 0 dated within @begdate..@enddate in permitted depots,
            // then expands them into lines. For example, nums 2 with x_price 199 and s_price 159
            // gives xpsums 398 and spsums 318. P1001343 drops lines whose fcalcsums is zero or
            // NULL. #temp_merge sums per bill and item and takes MAX of header values. The
            // employee update joins the names with '，' through FOR XML PATH and cuts the last
            // separator, so "A，B，" becomes "A，B". It changes #temp_main after #temp_merge is
            // already filled.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
SELECT a.id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + sql_dpt_inner + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.id AS bill_id,a.sure_date,a.code AS bill_code,d.depotid,d.s_name AS depot_name,
       a.znums AS re_znums,a.spsums AS re_spsums,a.fcalcsums AS re_fcalcsums,c.name AS employe_name,
       cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums,cloth.sty_j_cost * b.nums AS sty_jcsums
INTO #temp_main
FROM #temp_re AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
LEFT JOIN dbo.b_employe AS c ON b.emp_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
" + sql_yushou_inner + @"
WHERE 1 = 1
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT a.bill_id,
       a.clothing_id,
       MAX(a.bill_code) AS bill_code,
       MAX(a.depotid) AS depotid,
       MAX(a.depot_name) AS depot_name,
       MAX(a.sure_date) AS sure_date,
       MAX(a.employe_name) AS employe_name,
       MAX(a.style_id) AS style_id,
       MAX(a.color_id) AS color_id,
       MAX(a.size_id) AS size_id,
       MAX(a.x_price) AS x_price,
       MAX(a.discount) AS discount,
       MAX(a.re_znums) AS re_znums,
       MAX(a.re_spsums) AS re_spsums,
       MAX(a.re_fcalcsums) AS re_fcalcsums,
       SUM(ISNULL(a.nums, 0)) AS nums,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
       SUM(ISNULL(a.sty_jcsums, 0)) AS sty_jcsums,
       CAST(1 AS NUMERIC(18, 6)) AS js_avg_dis, --平均结算折扣
       CAST(1 AS NUMERIC(18, 6)) AS sx_avg_dis, --平均实销折扣,
       CAST(0 AS NUMERIC(18, 6)) AS js_avg_price, --平均结算单价
       CAST(0 AS NUMERIC(18, 6)) AS sx_avg_price--平均实销单价
INTO #temp_merge
FROM #temp_main AS a
GROUP BY a.bill_id,a.clothing_id

IF OBJECT_ID('tempdb.dbo.#temp_emp') <> 0 DROP TABLE #temp_emp;
SELECT a.code AS id,b.name
INTO #temp_emp
FROM dbo.u_retailemp AS a
LEFT JOIN b_employe AS b on a.emp_id = b.id
INNER JOIN #temp_main AS c ON a.code = c.bill_id
GROUP BY a.code,b.name

UPDATE a SET a.employe_name = CASE WHEN ISNULL(a.employe_name, '') = '' THEN '' ELSE CASE WHEN ISNULL(b.name, '') = '' THEN '' ELSE LEFT(b.name, LEN(b.name) - 1) END END
FROM #temp_main AS a
INNER JOIN (
	SELECT a.id,(SELECT a.name + '，' FROM #temp_emp AS c WHERE c.id = a.id FOR XML PATH('')) AS name
	FROM #temp_emp AS a
) AS b ON a.bill_id = b.id;

--上市日期
IF OBJECT_ID('tempdb..#temp_main_dh_date') <> 0 DROP TABLE #temp_main_dh_date
SELECT cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id,MIN(a.sure_date) AS sure_date
INTO #temp_main_dh_date
FROM dbo.b_stock_total AS a
" + sql_dt_userid_inner + @"
WHERE a.formtype = 5   --IN (0,4,5,6,7,8,9,12,13,15,20)
GROUP BY cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id

--库存
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
SELECT cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id,SUM(a.k_num) AS stock_nums
INTO #temp_stock
FROM dbo.b_stock AS a
" + sql_dpt_inner + @"
" + sql_dt_userid_inner + @"
GROUP BY cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id

--累销
IF OBJECT_ID('tempdb..#temp_re_lj') <> 0 DROP TABLE #temp_re_lj
SELECT a.id
INTO #temp_re_lj
FROM dbo.u_retail AS a (NOLOCK)
" + sql_dpt_inner + @"
WHERE a.sure > 0 AND a.sure_date < @enddate

IF OBJECT_ID('tempdb..#temp_main_lj') <> 0 DROP TABLE #temp_main_lj
SELECT cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_lj
FROM #temp_re_lj AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + sql_yushou_inner + @"
WHERE 1 = 1 " + sql_IsVirtual.ToString().Replace("a.id = t1.id", "b.clothing_id = t1.id") + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

--七天销售
IF OBJECT_ID('tempdb..#temp_re_seven') <> 0 DROP TABLE #temp_re_seven
SELECT a.id
INTO #temp_re_seven
FROM dbo.u_retail AS a (NOLOCK)
" + sql_dpt_inner + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN DATEADD(DAY,-6, CONVERT(VARCHAR(10), GETDATE(), 120)) AND GETDATE()

IF OBJECT_ID('tempdb..#temp_main_seven') <> 0 DROP TABLE #temp_main_seven
SELECT cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_seven
FROM #temp_re_seven AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + sql_yushou_inner + @"
WHERE 1 = 1
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

--三十天销售
IF OBJECT_ID('tempdb..#temp_re_thirty') <> 0 DROP TABLE #temp_re_thirty
SELECT a.id
INTO #temp_re_thirty
FROM dbo.u_retail AS a (NOLOCK)
" + sql_dpt_inner + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN DATEADD(DAY,-30,GETDATE()) AND GETDATE()

IF OBJECT_ID('tempdb..#temp_main_thirty') <> 0 DROP TABLE #temp_main_thirty
SELECT cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_thirty
FROM #temp_re_thirty AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + sql_yushou_inner + @"
WHERE 1 = 1
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : ""));
            
            // Only the two values tested below append a ranking and a final SELECT. Each mode
            // rebuilds #temp_group at its own grain, style or style plus color.
            var filter_dtype = p.Get("filter_dtype").Value;
            // Ties in quantity are broken by fcalcsums descending and then styleid. Padded rows
            // leave xpsums NULL because the INSERT column list omits it. The per-style helper
            // tables regroup item-level data by style_id. Each LEFT JOIN update sets a column to
            // NULL when no match exists, and the final SELECT wraps most of these columns in
            // ISNULL. st_dh_date_day counts days from the earliest launch date to today, so a
            // first date ten days ago gives 10.
            if (filter_dtype == "按款汇总") {
                // TOP takes at most by_top styles from the grouped sales. The INSERT after it then
                // adds a zero-sales row for every other style in #temp_cloth, so unsold styles
                // still reach the result.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT TOP " + by_top + @"
       a.style_id,
       MAX(c.image_url) AS image_url,
       MAX(f.name) AS brand_name, 
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums, 0)) AS znums,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
	   SUM(ISNULL(a.sty_jcsums, 0)) AS sty_jcsums,	        --款式实际成本额
	   CAST(0 AS INT) AS st_dh_date_day, --上市天数
	   CAST('' AS VARCHAR(10)) AS st_dh_date, --上市日期
       CAST(NULL AS INT) AS stock_nums,			--库存
       CAST(NULL AS NUMERIC(18, 6)) AS lj_znums,			--累销
       CAST(NULL AS NUMERIC(18, 6)) AS seven_znums,			--7天销售
       CAST(NULL AS NUMERIC(18, 6)) AS thirty_znums			--30天销售
INTO #temp_group
FROM #temp_merge AS a
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
GROUP BY a.style_id
ORDER BY SUM(ISNULL(a.nums, 0)) DESC,SUM(ISNULL(a.fcalcsums, 0)) DESC,MAX(c.styleid)

INSERT INTO #temp_group(style_id,image_url,brand_name,styleid,style_name,x_price,znums,spsums,fcalcsums,sty_jcsums)
SELECT a.style_id,MAX(ISNULL(c.image_url, c.image_url)) AS image_url,MAX(f.name) AS brand_name,MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,MAX(c.x_price) AS x_price,0,0,0,0
FROM dbo.b_clothing AS a
INNER JOIN #temp_cloth AS cloth ON a.id = cloth.clothing_id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
WHERE NOT EXISTS(SELECT TOP 1 1 FROM #temp_group AS t1 WHERE t1.style_id = a.style_id)
GROUP BY a.style_id

--上市日期
IF OBJECT_ID('tempdb..#temp_merge_dh_date') <> 0 DROP TABLE #temp_merge_dh_date
SELECT a.style_id,MIN(a.sure_date) AS sure_date
INTO #temp_merge_dh_date
FROM #temp_main_dh_date AS a
GROUP BY a.style_id

--库存
IF OBJECT_ID('tempdb..#temp_merge_stock') <> 0 DROP TABLE #temp_merge_stock
SELECT a.style_id,SUM(ISNULL(a.stock_nums, 0)) AS stock_nums
INTO #temp_merge_stock
FROM #temp_stock AS a
GROUP BY a.style_id

--累计销售
IF OBJECT_ID('tempdb..#temp_merge_lj') <> 0 DROP TABLE #temp_merge_lj
SELECT a.style_id,SUM(ISNULL(a.nums, 0)) AS lj_znums
INTO #temp_merge_lj
FROM #temp_main_lj AS a
GROUP BY a.style_id

--7天销售
IF OBJECT_ID('tempdb..#temp_merge_seven') <> 0 DROP TABLE #temp_merge_seven
SELECT a.style_id,SUM(ISNULL(a.nums, 0)) AS seven_znums
INTO #temp_merge_seven
FROM #temp_main_seven AS a
GROUP BY a.style_id

--30天销售
IF OBJECT_ID('tempdb..#temp_merge_thirty') <> 0 DROP TABLE #temp_merge_thirty
SELECT a.style_id,SUM(ISNULL(a.nums, 0)) AS thirty_znums
INTO #temp_merge_thirty
FROM #temp_main_thirty AS a
GROUP BY a.style_id

UPDATE a SET a.st_dh_date_day = CONVERT(VARCHAR(10),DATEDIFF(DAY,b.sure_date,GETDATE()),120),a.st_dh_date = CONVERT(VARCHAR(10),b.sure_date,120)
FROM #temp_group AS a
LEFT JOIN #temp_merge_dh_date AS b ON a.style_id = b.style_id

UPDATE a SET a.stock_nums = b.stock_nums
FROM #temp_group AS a
LEFT JOIN #temp_merge_stock AS b ON a.style_id = b.style_id

UPDATE a SET a.lj_znums = b.lj_znums
FROM #temp_group AS a
LEFT JOIN #temp_merge_lj AS b ON a.style_id = b.style_id

UPDATE a SET a.seven_znums = b.seven_znums
FROM #temp_group AS a
LEFT JOIN #temp_merge_seven AS b ON a.style_id = b.style_id

UPDATE a SET a.thirty_znums = b.thirty_znums
FROM #temp_group AS a
LEFT JOIN #temp_merge_thirty AS b ON a.style_id = b.style_id");

                // "实销" ranks money by fcalcsums. Any other filter_price value, empty included,
                // falls through to the spsums version.
                if (p.Get("filter_price").Value == "实销") {
                    // Each ratio is guarded against a zero divisor. For example, fcalcsums 300,
                    // sty_jcsums 120, xpsums 400 and znums 3 give gross_sums 180, gross_rate 0.6,
                    // discount_rate 0.75 and re_unit_js_price 100. lj_znums counts bills before
                    // @enddate. seven_znums runs from midnight six days ago to now. thirty_znums
                    // starts exactly 30 days before the current time. The filter dates bound only
                    // the first of these windows, and the last two follow GETDATE.
                    s.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
	   image_url,brand_name,styleid,style_name,x_price,znums,xpsums,
	   ISNULL(st_dh_date_day, 0) AS st_dh_date_day, --上市日期
	   st_dh_date, --上市日期
	   stock_nums,	--库存
	   fcalcsums AS sums,	--销额
	   ISNULL(lj_znums, 0) AS lj_znums, --累销
	   fcalcsums - a.sty_jcsums AS gross_sums, --利润
	   CASE WHEN fcalcsums = 0 THEN 0 ELSE (fcalcsums - a.sty_jcsums) / fcalcsums END AS gross_rate, --利润率
	   CASE WHEN xpsums = 0 THEN 0 ELSE fcalcsums / a.xpsums END AS discount_rate, --折扣率
	   CASE WHEN znums = 0 THEN 0 ELSE fcalcsums / a.znums END AS re_unit_js_price, --件单价
	   ISNULL(seven_znums,0) AS seven_znums, --7天销售
	   ISNULL(thirty_znums,0) AS thirty_znums  --30天销售
INTO @@temptable
FROM #temp_group AS a
--WHERE (a.znums != 0 OR fcalcsums != 0)");
                    // The value is an ORDER BY list rather than a key column. It mirrors the TOP
                    // ordering, with sums standing in for whichever amount the branch chose.
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid";
                } else {
                    // Same output shape as the fcalcsums version, with spsums as the basis for
                    // sums, profit, profit rate, discount rate and unit price.
                    s.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
	   image_url,brand_name,styleid,style_name,x_price,znums,xpsums,
	    ISNULL(st_dh_date_day, 0) AS st_dh_date_day, --上市日期
	   st_dh_date, --上市日期
	   stock_nums,	--库存
	   spsums AS sums,	--销额
	   ISNULL(lj_znums, 0) AS lj_znums, --累销
	   spsums - a.sty_jcsums AS gross_sums, --利润
	   CASE WHEN spsums = 0 THEN 0 ELSE (spsums - a.sty_jcsums) / spsums END AS gross_rate, --利润率
	   CASE WHEN xpsums = 0 THEN 0 ELSE spsums / a.xpsums END AS discount_rate, --折扣率
	   CASE WHEN znums = 0 THEN 0 ELSE spsums / a.znums END AS re_unit_js_price, --件单价
	   ISNULL(seven_znums,0) AS seven_znums, --7天销售
	   ISNULL(thirty_znums,0) AS thirty_znums  --30天销售
INTO @@temptable
FROM #temp_group AS a
--WHERE (a.znums != 0 OR spsums != 0)");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid";
                }
            }

            // Same pipeline as the style mode, but every grouping, padding test and helper join
            // carries color_id as well. A style therefore holds several slots of the TOP count,
            // one per sold color.
            if (filter_dtype == "按款色汇总") {
                // The image comes from b_stylesubc for that style and color when present,
                // otherwise from the style. Ties are broken by styleid and then colorid, and
                // padding adds every style and color pair in #temp_cloth not already ranked.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT TOP " + by_top + @"
       a.style_id,
	   a.color_id,
       MAX(ISNULL(e.image_url, c.image_url)) AS image_url,
       MAX(f.name) AS brand_name, 
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,
       MAX(d.colorname) AS color_name,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums, 0)) AS znums,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
	   SUM(ISNULL(a.sty_jcsums, 0)) AS sty_jcsums, --款式实际成本额
	   CAST(0 AS INT) AS st_dh_date_day, --上市天数
	   CAST('' AS VARCHAR(10)) AS st_dh_date, --上市日期
       CAST(NULL AS INT) AS stock_nums,			--库存
       CAST(NULL AS NUMERIC(18, 6)) AS lj_znums,			--累销
       CAST(NULL AS NUMERIC(18, 6)) AS seven_znums,			--7天销售
       CAST(NULL AS NUMERIC(18, 6)) AS thirty_znums			--30天销售
INTO #temp_group
FROM #temp_merge AS a
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_color AS d ON a.color_id = d.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
LEFT JOIN b_stylesubc AS e ON e.style_id = a.style_id AND e.color_id = a.color_id
GROUP BY a.style_id,a.color_id
ORDER BY SUM(ISNULL(a.nums, 0)) DESC,SUM(ISNULL(a.fcalcsums, 0)) DESC,MAX(c.styleid),MAX(d.colorid)

INSERT INTO #temp_group(style_id,color_id,image_url,brand_name,styleid,style_name,colorid,color_name,x_price,znums,spsums,fcalcsums,sty_jcsums)
SELECT a.style_id,a.color_id,MAX(ISNULL(c.image_url, c.image_url)) AS image_url,MAX(f.name) AS brand_name,MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,MAX(c.x_price) AS x_price,0,0,0,0
FROM dbo.b_clothing AS a
INNER JOIN #temp_cloth AS cloth ON a.id = cloth.clothing_id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_color AS d ON a.color_id = d.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
WHERE NOT EXISTS(SELECT TOP 1 1 FROM #temp_group AS t1 WHERE t1.style_id = a.style_id AND t1.color_id = a.color_id)
GROUP BY a.style_id,a.color_id

--上市日期
IF OBJECT_ID('tempdb..#temp_merge_dh_date') <> 0 DROP TABLE #temp_merge_dh_date
SELECT a.style_id,a.color_id,MIN(a.sure_date) AS sure_date
INTO #temp_merge_dh_date
FROM #temp_main_dh_date AS a
GROUP BY a.style_id,a.color_id

--库存
IF OBJECT_ID('tempdb..#temp_merge_stock') <> 0 DROP TABLE #temp_merge_stock
SELECT a.style_id,a.color_id,SUM(ISNULL(a.stock_nums, 0)) AS stock_nums
INTO #temp_merge_stock
FROM #temp_stock AS a
GROUP BY a.style_id,a.color_id

--累计销售
IF OBJECT_ID('tempdb..#temp_merge_lj') <> 0 DROP TABLE #temp_merge_lj
SELECT a.style_id,a.color_id,SUM(ISNULL(a.nums, 0)) AS lj_znums
INTO #temp_merge_lj
FROM #temp_main_lj AS a
GROUP BY a.style_id,a.color_id

--7天销售
IF OBJECT_ID('tempdb..#temp_merge_seven') <> 0 DROP TABLE #temp_merge_seven
SELECT a.style_id,a.color_id,SUM(ISNULL(a.nums, 0)) AS seven_znums
INTO #temp_merge_seven
FROM #temp_main_seven AS a
GROUP BY a.style_id,a.color_id

--30天销售
IF OBJECT_ID('tempdb..#temp_merge_thirty') <> 0 DROP TABLE #temp_merge_thirty
SELECT a.style_id,a.color_id,SUM(ISNULL(a.nums, 0)) AS thirty_znums
INTO #temp_merge_thirty
FROM #temp_main_thirty AS a
GROUP BY a.style_id,a.color_id

UPDATE a SET a.st_dh_date_day = CONVERT(VARCHAR(10),DATEDIFF(DAY,b.sure_date,GETDATE()),120),a.st_dh_date = CONVERT(VARCHAR(10),b.sure_date,120)
FROM #temp_group AS a
LEFT JOIN #temp_merge_dh_date AS b ON a.style_id = b.style_id AND b.color_id = a.color_id

UPDATE a SET a.stock_nums = b.stock_nums
FROM #temp_group AS a
LEFT JOIN #temp_merge_stock AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

UPDATE a SET a.lj_znums = b.lj_znums
FROM #temp_group AS a
LEFT JOIN #temp_merge_lj AS b ON a.style_id = b.style_id AND b.color_id = a.color_id 

UPDATE a SET a.seven_znums = b.seven_znums
FROM #temp_group AS a
LEFT JOIN #temp_merge_seven AS b ON a.style_id = b.style_id AND b.color_id = a.color_id

UPDATE a SET a.thirty_znums = b.thirty_znums
FROM #temp_group AS a
LEFT JOIN #temp_merge_thirty AS b ON a.style_id = b.style_id AND b.color_id = a.color_id");

                // Selects the money basis exactly as in the style mode, so only "实销" uses
                // fcalcsums.
                if (p.Get("filter_price").Value == "实销") {
                    // Same formulas as the style-level fcalcsums output, with style and color ids
                    // cast to VARCHAR(50) and the color code and name added.
                    s.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,CAST(color_id AS VARCHAR(50)) AS color_id,
	   image_url,brand_name,styleid,style_name,colorid,color_name,x_price,znums,xpsums,
	    ISNULL(st_dh_date_day, 0) AS st_dh_date_day, --上市日期
	   st_dh_date, --上市日期
	   stock_nums, --库存
	   fcalcsums AS sums, --销额
       ISNULL(lj_znums, 0) AS lj_znums, --累销
	   fcalcsums - a.sty_jcsums AS gross_sums, --利润
	   CASE WHEN fcalcsums = 0 THEN 0 ELSE (fcalcsums - a.sty_jcsums) / fcalcsums END AS gross_rate, --利润率
	   CASE WHEN xpsums = 0 THEN 0 ELSE fcalcsums / a.xpsums END AS discount_rate, --折扣率
	   CASE WHEN znums = 0 THEN 0 ELSE fcalcsums / a.znums END AS re_unit_js_price, --件单价
	   ISNULL(seven_znums,0) AS seven_znums, --7天销售
	   ISNULL(thirty_znums,0) AS thirty_znums  --30天销售
INTO @@temptable
FROM #temp_group AS a
--WHERE (a.znums != 0 OR fcalcsums != 0)");
                    // colorid is added after styleid so that rows with equal quantity, amount and
                    // style keep a stable order across pages.
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid";
                } else {
                    // The spsums version reads columns without the a. prefix, which resolves to
                    // the same #temp_group columns.
                    s.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,CAST(color_id AS VARCHAR(50)) AS color_id,
	   image_url,brand_name,styleid,style_name,colorid,color_name,x_price,znums,xpsums,
	    ISNULL(st_dh_date_day, 0) AS st_dh_date_day, --上市日期
	   st_dh_date, --上市日期
	   stock_nums, --库存
	   spsums AS sums, --销额
	   ISNULL(lj_znums, 0) AS lj_znums, --累销
	   spsums - sty_jcsums AS gross_sums, --利润
	   CASE WHEN spsums = 0 THEN 0 ELSE (spsums - sty_jcsums) / spsums END AS gross_rate, --利润率
	   CASE WHEN xpsums = 0 THEN 0 ELSE spsums / xpsums END AS discount_rate, --折扣率
	   CASE WHEN znums = 0 THEN 0 ELSE spsums / znums END AS re_unit_js_price, --件单价
	   ISNULL(seven_znums,0) AS seven_znums, --7天销售
	   ISNULL(thirty_znums,0) AS thirty_znums  --30天销售
INTO @@temptable
FROM #temp_group AS a
--WHERE (znums != 0 OR spsums != 0)");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid";
                }
            }

            // Runs after the final SELECT INTO has copied #temp_group, so the result table
            // survives while every working temp table is dropped. The matching drop before each
            // create lets the batch run again on the same connection.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
IF OBJECT_ID('tempdb..#temp_emp') <> 0 DROP TABLE #temp_emp;
IF OBJECT_ID('tempdb..#temp_main_dh_date') <> 0 DROP TABLE #temp_main_dh_date
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
IF OBJECT_ID('tempdb..#temp_re_lj') <> 0 DROP TABLE #temp_re_lj
IF OBJECT_ID('tempdb..#temp_main_lj') <> 0 DROP TABLE #temp_main_lj
IF OBJECT_ID('tempdb..#temp_re_seven') <> 0 DROP TABLE #temp_re_seven
IF OBJECT_ID('tempdb..#temp_main_seven') <> 0 DROP TABLE #temp_main_seven
IF OBJECT_ID('tempdb..#temp_re_thirty') <> 0 DROP TABLE #temp_re_thirty
IF OBJECT_ID('tempdb..#temp_main_thirty') <> 0 DROP TABLE #temp_main_thirty
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
IF OBJECT_ID('tempdb..#temp_merge_dh_date') <> 0 DROP TABLE #temp_merge_dh_date
IF OBJECT_ID('tempdb..#temp_merge_stock') <> 0 DROP TABLE #temp_merge_stock
IF OBJECT_ID('tempdb..#temp_merge_lj') <> 0 DROP TABLE #temp_merge_lj
IF OBJECT_ID('tempdb..#temp_merge_seven') <> 0 DROP TABLE #temp_merge_seven
IF OBJECT_ID('tempdb..#temp_merge_thirty') <> 0 DROP TABLE #temp_merge_thirty");

            // Both dates keep only their first ten characters, so the filter values should start
            // with the date part; a shorter or missing one is taken as it is. The begin date is padded
            // to midnight and the end date to the last moment of the day, so the inclusive BETWEEN
            // in the retail queries covers the whole end day.
            s.Execute(new {
                depot_id = p.Depot_Id,
                user_id = by_emp ? p.UserInfo.GetString("system_user_id") : p.User_Id,
                begdate = (p.Get("filter_begdate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 00:00:00:000",
                enddate = (p.Get("filter_enddate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 23:59:59:888",
                filter_search = (p.Get("filter_search").Value ?? "").Trim()
            });
            // The page query runs against this table name, which is read only after Execute.
            var sql = s.TableName;

            var sb_page = new System.Text.StringBuilder();
            // No WHERE or ORDER BY is added here, so filtering and ranking come entirely from the
            // executed batch and from pt.PrimaryKey.
            sb_page.AppendLine("SELECT * FROM " + sql + " AS a");

            pt.Sql = sb_page.ToString();
            // The parameter object is empty because the page SQL embeds the table name and uses no
            // parameters.
            return ((DbFactory)db).PageQuery(
                pt,
                new {
                }
            );


        }
    }
}

/*
 * Builds a bestseller retail ranking as a chain of SQL Server temp tables and returns it as a
 * paged table. The method first turns the caller's depot scope and permitted clothing into temp
 * tables. It then sums confirmed retail lines in the date range into a top-N list per style, or
 * per style and colour, pads that list with permitted items that had no sales, and pages it
 * through db.PageExecTempTable. A second batch adds listing date, stock, cumulative, 7-day and
 * 30-day sales to pt.MainTempTable and reads it back into pt.Data, so paging must come before that
 * batch.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Text;

namespace BRARINO.WeiXin.DataAccess{
    /// <summary>
    /// BI报表
    /// </summary>
    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport {
        #region 分页列表_畅销款式零售榜
        /// <summary>
        /// 分页列表_畅销款式零售榜
        /// </summary>
        /// <param name="db">需要在事务中执行时,Helper有值</param>
        public DbPageTable GetBestsellerRetailSubRankPageInfo(DbBase db,DbPageTable pt,string temp_dpt,string temp_style,bool isdpt,bool issty,DbObject obj_params,CloudParamEntity p){
            // The main batch: every statement appended to this builder runs in the one Execute
            // call further down. The temp tables it creates (#temp_re, #temp_main, #temp_merge,
            // #temp_group) are only seen by later statements of the same batch.
            var builder = new SqlBuilderEntity(db,p);

            // Holds one INNER JOIN line that limits rows to the permitted depots through alias a's
            // depot_id column. It is pasted into the retail query and into the stock and sales
            // queries of the fill-in batch, so each of those must alias its depot-bearing table as
            // a.
            var builderFilterDpt = new StringBuilder();

            // Size of the ranking; it becomes the literal in SELECT TOP. A value of 0 falls back
            // to 100, so TOP 0 is never generated, while any other value, including a negative
            // one, is used exactly as read.
            var limitNums = obj_params.GetInt32("P1001301");
            if (limitNums == 0) {
                limitNums = 100;
            }

            var isExcludeJuecated = obj_params.GetBoolean("P1001303");

            var exeJuecated = new StringBuilder();
            // When the obj_params flag is set, items whose style has st_wl = 1 are excluded. The
            // fragment refers to alias a, so it only applies to queries where a is the clothing
            // row; the cumulative sales queries match it on b.clothing_id instead.
            if (isExcludeJuecated) {
                exeJuecated.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND a.id = t1.id
)");
            }

            // The byemp request flag picks the identity used for permissions. When set, the
            // employee id is used with an "emp_" prefix. When clear, the user id is used. The
            // resulting UserId is glued onto the power table names: an employee id of 7 gives
            // power_dptemp_7 and power_styemp_7.
            var byempFilter = p.Get("byemp").ToBool();
            var UserId = ""; 
            if (byempFilter) {
                // This writes back into p.UserId, so the caller's parameter object leaves this
                // method with the id chosen here.
                p.UserId = p.UserInfo.GetString("employeid");
                UserId = "emp_"+p.UserId;
            }else {
                p.UserId = p.UserInfo.GetString("userid");
                UserId = p.UserId;
            }

            // The trimmed search text is what gets bound as @filter_search. Whether a search
            // clause is emitted at all is decided by the raw value, so whitespace-only input adds
            // no clause and binds an empty string.
            var filterSearch = string.IsNullOrWhiteSpace(p.Get("filter_search").Value) ? "" : p.Get("filter_search").Value.Trim();

            //仓店权限
            var builderPowerDpt = new SqlBuilderEntity(db);
            // Three ways to scope depots. With byemp, the scope is the single depot p.Depot_Id.
            // With isdpt, the caller's temp_dpt table is used as passed in. Otherwise the user's
            // power_dpt table is used. The first and last cases overwrite the temp_dpt parameter
            // with the new table's name.
            if (byempFilter) {
                // The SELECT ... INTO @@temptable result is reached afterwards through
                // builderPowerDpt.TableName. That is why TableName is read only after Execute.
                builderPowerDpt.AppendLine("SELECT id INTO @@temptable FROM b_depot AS a WHERE a.id = @depot_id;");
                builderPowerDpt.Execute(new {depot_id = p.Depot_Id});
                temp_dpt = builderPowerDpt.TableName;
                builderFilterDpt.AppendLine("INNER JOIN "+temp_dpt+" AS dpt ON a.depot_id = dpt.id");

            }else {
                if (isdpt) {
                    // The table passed in as temp_dpt must have an id column holding depot ids,
                    // because the join matches dpt.id against a.depot_id.
                    builderFilterDpt.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
                }else {
                    var filter_depot_type = p.Get("filter_depot_type").Value;
                    // Rows with access = 1 are kept. When filter_depot_type equals the literal
                    // 选择仓店, rows must also have selection = 1; any other value, including null,
                    // skips that extra condition.
                    builderPowerDpt.AppendLine("SELECT id INTO @@temptable FROM " + p.PowerDb_name + ".dbo.power_dpt" + UserId + " WHERE access = 1 " + (filter_depot_type == "选择仓店"?"AND selection = 1":"") +";");
                    builderPowerDpt.Execute(new { });
                    temp_dpt = builderPowerDpt.TableName;
                    builderFilterDpt.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");    
                }
            }


            // Builds the set of clothing items the user may see. Each row carries clothing_id,
            // style_id, color_id, size_id and the style's j_cost. Every later query joins on this
            // set, so an item missing here is missing from both the ranking and the zero-sales
            // padding.
            var builderFilterCloth = new SqlBuilderEntity(db);
            // #temp_brand keeps the styles whose brand appears in plat_user_brand for @user_id.
            // Both clothing queries below require a style to be in this set, so a user with no
            // brand rows gets an empty report.
            builderFilterCloth.AppendLine(@"
--品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT b.id AS style_id
INTO #temp_brand
FROM dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id
WHERE[user_id] = @user_id");
            //款式专柜权限
            if (issty) {
                // With issty, the caller's temp_style table supplies the allowed style ids through
                // its id column. The search clause matches b_clothingsub.tmid exactly when
                // by_tmid_search is set. Otherwise it matches tmid anywhere in the text through
                // LIKE '%' + @filter_search + '%'.
                builderFilterCloth.AppendLine(@"
SELECT a.id AS clothing_id,a.style_id,a.color_id,a.size_id,c.j_cost AS sty_j_cost
INTO @@temptable
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN "+temp_style+@" AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
WHERE EXISTS(SELECT TOP 1 1 FROM #temp_brand AS t1 WHERE t1.style_id = a.style_id)
" + exeJuecated.ToString() + @"
" + (!string.IsNullOrWhiteSpace(p.Get("filter_search").Value) ? (p.Get("by_tmid_search").ToBool() ? "AND EXISTS(SELECT TOP 1 1 FROM b_clothingsub AS tm WHERE tm.tmid = @filter_search AND tm.code = a.id)" : "AND EXISTS(SELECT TOP 1 1 FROM b_clothingsub AS tm WHERE tm.tmid LIKE '%' + @filter_search + '%' AND tm.code = a.id)") : ""));


                // Only user_id and filter_search are referenced by this batch; depot_id is bound
                // but not used by it. user_id is system_user_id in byemp mode and p.User_Id
                // otherwise, the same rule the later batches repeat.
                builderFilterCloth.Execute(new {
                    depot_id=p.Depot_Id,
                    user_id= byempFilter ? p.UserInfo.GetString("system_user_id") : p.User_Id,
                    filter_search = filterSearch
                });
            }else {
                // Without issty, the allowed styles come from the power_sty table for UserId,
                // keeping rows with access = 1. #sty is created in this batch and dropped again by
                // the cleanup at the end of the main batch.
                builderFilterCloth.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + UserId + " WHERE access = 1;");

                // Same projection as the issty branch, so temp_cloth has identical columns
                // whichever branch ran. The alias t1 is used twice here, once for #sty in the join
                // and once inside the EXISTS subquery; each use is resolved in its own scope.
                builderFilterCloth.AppendLine(@"
SELECT a.id AS clothing_id,a.style_id,a.color_id,a.size_id,c.j_cost AS sty_j_cost
INTO @@temptable
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN b_style AS c ON a.style_id = c.id
INNER JOIN #sty AS t1 ON a.style_id = t1.id
WHERE EXISTS(SELECT TOP 1 1 FROM #temp_brand AS t1 WHERE t1.style_id = a.style_id)
" + exeJuecated.ToString() + @"
" + (!string.IsNullOrWhiteSpace(p.Get("filter_search").Value) ? (p.Get("by_tmid_search").ToBool() ? "AND EXISTS(SELECT TOP 1 1 FROM b_clothingsub AS tm WHERE tm.tmid = @filter_search AND tm.code = a.id)" : "AND EXISTS(SELECT TOP 1 1 FROM b_clothingsub AS tm WHERE tm.tmid LIKE '%' + @filter_search + '%' AND tm.code = a.id)") : ""));

                builderFilterCloth.Execute(new
                {
                    depot_id = p.Depot_Id,
                    user_id = byempFilter ? p.UserInfo.GetString("system_user_id") : p.User_Id,
                    filter_search = filterSearch
                });
            }
            // Name of the permitted-clothing table. It is spliced into the main batch both to
            // filter sales and to list the items that had no sales.
            var temp_cloth = builderFilterCloth.TableName;


            // #temp_re collects bills with sure > 0 and sure_date between @begdate and @enddate in
            // the permitted depots. #temp_main expands them to lines of permitted clothing, with
            // xpsums = nums × x_price, spsums = nums × s_price and sty_jcsums = j_cost × nums.
            // When P1001343 is set, lines with a null or zero fcalcsums are dropped. #temp_merge
            // collapses duplicate lines of one item in one bill: quantities and amounts are
            // summed, and bill-level fields are taken with MAX because they are equal across the
            // bill.
            builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
SELECT a.id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + builderFilterDpt + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.id AS bill_id,a.sure_date,a.code AS bill_code,d.depotid,d.s_name AS depot_name,
       a.znums AS re_znums,a.spsums AS re_spsums,a.fcalcsums AS re_fcalcsums,
       cloth.clothing_id,cloth.style_id,cloth.color_id,cloth.size_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums,cloth.sty_j_cost * b.nums AS sty_jcsums
INTO #temp_main
FROM #temp_re AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
LEFT JOIN dbo.b_employe AS c ON b.emp_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
INNER JOIN " + temp_cloth + @" AS cloth ON b.clothing_id = cloth.clothing_id
WHERE 1 = 1
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") +@"

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT a.bill_id,
       a.clothing_id,
       MAX(a.bill_code) AS bill_code,
       MAX(a.depotid) AS depotid,
       MAX(a.depot_name) AS depot_name,
       MAX(a.sure_date) AS sure_date,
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
GROUP BY a.bill_id,a.clothing_id");


            // filter_dtype picks the grouping: the literal 按款汇总 groups by style and 按款色汇总 groups
            // by style and colour. Any other value appends neither summary block and neither
            // fill-in block.
            var filterDtype = p.Get("filter_dtype").Value;

            if (filterDtype == "按款汇总") {
                // #temp_group takes the top limitNums styles by quantity, then by fcalcsums, then
                // by styleid. The INSERT then adds every other permitted style with zero quantity
                // and amounts. The result is therefore the ranked sellers followed by all
                // permitted styles that did not sell, which is why the final select ranks by
                // znums.
                builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT TOP " + limitNums + @"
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
	   SUM(ISNULL(a.sty_jcsums, 0)) AS sty_jcsums	        --款式实际成本额  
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
INNER JOIN " + temp_cloth + @" AS cloth ON a.id = cloth.clothing_id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
WHERE NOT EXISTS(SELECT TOP 1 1 FROM #temp_group AS t1 WHERE t1.style_id = a.style_id)
GROUP BY a.style_id");
                
                // Adds an empty line so the next statement starts on a line of its own.
                builder.AppendLine("");
                //按款汇总
                if (p.Get("filter_price").Value == "实销") {
                    // The 实销 price mode reports fcalcsums as sums; any other filter_price value
                    // uses spsums. Worked example: sums 1000, sty_jcsums 600, xpsums 1250 and
                    // znums 10 give gross_sums 400, gross_rate 0.4, discount_rate 0.8 and
                    // re_unit_js_price 100. Each ratio falls back to 0 when its divisor is 0. The
                    // NULL placeholder columns are filled in later by the fill-in batch.
                    builder.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
	   image_url,brand_name,styleid,style_name,x_price,znums,xpsums,
       CAST(0 AS INT) AS st_dh_date_day,                    --上市天数
	   CAST('' AS VARCHAR(10)) AS st_dh_date,               --上市日期
       CAST(NULL AS INT) AS stock_nums,			            --库存
	   fcalcsums AS sums,	                                --销额
       CAST(NULL AS NUMERIC(18, 6)) AS lj_znums,			--累销
       CAST(NULL AS NUMERIC(18, 6)) AS seven_znums,			--7天销售
       CAST(NULL AS NUMERIC(18, 6)) AS thirty_znums,		--30天销售
	   fcalcsums - a.sty_jcsums AS gross_sums,              --利润
	   CASE WHEN fcalcsums = 0 THEN 0 ELSE (fcalcsums - a.sty_jcsums) / fcalcsums END AS gross_rate, --利润率
	   CASE WHEN xpsums = 0 THEN 0 ELSE fcalcsums / a.xpsums END AS discount_rate, --折扣率
	   CASE WHEN znums = 0 THEN 0 ELSE fcalcsums / a.znums END AS re_unit_js_price  --件单价
INTO @@temptable
FROM #temp_group AS a
--WHERE (a.znums != 0 OR fcalcsums != 0)
ORDER BY znums DESC,fcalcsums DESC");
                    // Sort order the pager applies to the final table. styleid comes last, so rows
                    // that tie on quantity and amount still come out in a stable order.
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid";
                }else {
                    // Same output as the 实销 branch, with spsums in place of fcalcsums for sums,
                    // profit, margin, discount rate and unit price.
                    builder.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
	   image_url,brand_name,styleid,style_name,x_price,znums,xpsums,
       CAST(0 AS INT) AS st_dh_date_day,                    --上市天数
	   CAST('' AS VARCHAR(10)) AS st_dh_date,               --上市日期
       CAST(NULL AS INT) AS stock_nums,			            --库存
	   spsums AS sums,	                                --销额
       CAST(NULL AS NUMERIC(18, 6)) AS lj_znums,			--累销
       CAST(NULL AS NUMERIC(18, 6)) AS seven_znums,			--7天销售
       CAST(NULL AS NUMERIC(18, 6)) AS thirty_znums,		--30天销售
	   spsums - a.sty_jcsums AS gross_sums,              --利润
	   CASE WHEN spsums = 0 THEN 0 ELSE (spsums - a.sty_jcsums) / spsums END AS gross_rate, --利润率
	   CASE WHEN xpsums = 0 THEN 0 ELSE spsums / a.xpsums END AS discount_rate, --折扣率
	   CASE WHEN znums = 0 THEN 0 ELSE spsums / a.znums END AS re_unit_js_price  --件单价
INTO @@temptable
FROM #temp_group AS a
--WHERE (a.znums != 0 OR spsums != 0)
ORDER BY znums DESC,spsums DESC");
                    // Same sort order as the other price mode, because sums is the output alias in
                    // both branches.
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid";
                }
            }

            // The style-and-colour variant. The image comes from b_stylesubc for that colour when
            // a row exists, otherwise from the style. The placeholder columns for listing date,
            // stock and sales periods are created inside #temp_group itself here.
            if (filterDtype == "按款色汇总") {
                // Ranking order is quantity, fcalcsums, styleid, then colorid. The padding INSERT
                // adds permitted style-colour pairs that did not sell, limited to limitNums rows.
                // Because its column list leaves out xpsums and the placeholder columns, those
                // stay NULL or take their cast defaults on padded rows.
                builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT TOP " + limitNums + @"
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
SELECT TOP " + limitNums + @" 
       a.style_id,a.color_id,MAX(ISNULL(c.image_url, c.image_url)) AS image_url,MAX(f.name) AS brand_name,MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,MAX(c.x_price) AS x_price,0,0,0,0
FROM dbo.b_clothing AS a
INNER JOIN " + temp_cloth + @" AS cloth ON a.id = cloth.clothing_id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_color AS d ON a.color_id = d.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
WHERE NOT EXISTS(SELECT TOP 1 1 FROM #temp_group AS t1 WHERE t1.style_id = a.style_id AND t1.color_id = a.color_id)
GROUP BY a.style_id,a.color_id");

                //按款色汇总
                if (p.Get("filter_price").Value == "实销") {
                    // Listing days and the 7-day, 30-day and cumulative quantities are wrapped in
                    // ISNULL, so rows the fill-in batch never updates show 0 for them. stock_nums
                    // and st_dh_date pass through as they are. This select has no ORDER BY; the
                    // order comes from pt.PrimaryKey.
                    builder.AppendLine(@"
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
                    // colorid is added as the last tie-breaker, so two colours of one style with
                    // equal figures keep a fixed order.
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid";
                }else {
                    // spsums replaces fcalcsums in sums and in the derived figures; otherwise the
                    // same as the 实销 branch.
                    builder.AppendLine(@"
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
                    // Same key as the 实销 branch of this grouping.
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid";
                }
            }


            // Drops the working tables by name, each one only if it exists. The result table
            // created through @@temptable is not in this list and remains for the pager.
            builder.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
IF OBJECT_ID('tempdb..#temp_emp') <> 0 DROP TABLE #temp_emp;
--IF OBJECT_ID('tempdb..#temp_main_dh_date') <> 0 DROP TABLE #temp_main_dh_date
--IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
--IF OBJECT_ID('tempdb..#temp_re_lj') <> 0 DROP TABLE #temp_re_lj
--IF OBJECT_ID('tempdb..#temp_main_lj') <> 0 DROP TABLE #temp_main_lj
--IF OBJECT_ID('tempdb..#temp_re_seven') <> 0 DROP TABLE #temp_re_seven
--IF OBJECT_ID('tempdb..#temp_main_seven') <> 0 DROP TABLE #temp_main_seven
--IF OBJECT_ID('tempdb..#temp_re_thirty') <> 0 DROP TABLE #temp_re_thirty
--IF OBJECT_ID('tempdb..#temp_main_thirty') <> 0 DROP TABLE #temp_main_thirty
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
--IF OBJECT_ID('tempdb..#temp_merge_dh_date') <> 0 DROP TABLE #temp_merge_dh_date
--IF OBJECT_ID('tempdb..#temp_merge_stock') <> 0 DROP TABLE #temp_merge_stock
--IF OBJECT_ID('tempdb..#temp_merge_lj') <> 0 DROP TABLE #temp_merge_lj
--IF OBJECT_ID('tempdb..#temp_merge_seven') <> 0 DROP TABLE #temp_merge_seven
--IF OBJECT_ID('tempdb..#temp_merge_thirty') <> 0 DROP TABLE #temp_merge_thirty");
            // Both bounds take at most the first 10 characters of the filter value, so it should begin
            // with a yyyy-MM-dd date. The start is padded to midnight and the end
            // to the last moment of that day, so BETWEEN covers both end days in full.
            builder.Execute(new {
                depot_id = p.Depot_Id,
                user_id = byempFilter ? p.UserInfo.GetString("system_user_id") : p.User_Id,
                begdate = (p.Get("filter_begdate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 00:00:00:000",
                enddate = (p.Get("filter_enddate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 23:59:59:888"
            });

            // Name of the table holding the full ranking, padding rows included, before paging.
            var record = builder.TableName;

            // The pager SQL selects the whole ranking. The ordering and paging come from
            // pt.PrimaryKey and PageExecTempTable rather than from this statement.
            var builderPager = new StringBuilder();
            builderPager.AppendLine("SELECT * FROM " + record + " AS a");

            pt.Sql = builderPager.ToString();
            // After this call, the fill-in SQL reads and updates pt.MainTempTable. The extra
            // columns are only computed for the rows in that table, and this call must come before
            // the fill-in batch that refers to it.
            db.PageExecTempTable(pt, new { });


            // Second batch: it fills in listing date, stock and sales-period quantities, then
            // returns the table. It reuses builderFilterDpt and the exclusion fragment from the
            // first part of the method.
            var builderFillIn = new StringBuilder();

            // Per-style fill-in. #temp_cloth lists every b_clothing row of each style in the paged
            // table; it is not limited to the permitted clothing. The listing date is the earliest
            // b_stock_total.sure_date with formtype 5, and st_dh_date_day is the number of days
            // from that date to now. Stock sums k_num over the permitted depots. Cumulative sales
            // take confirmed bills dated before @enddate. The 7-day window runs from midnight six
            // days ago to now, which is today plus the six days before. The 30-day window runs
            // from exactly 30 days before the current time to now. Each UPDATE only touches rows
            // that have a match, so the rest keep their earlier values.
            if (filterDtype == "按款汇总") {
                // The exclusion fragment is rewritten to compare b.clothing_id, because in these
                // queries alias a is the retail bill and not the clothing row. The P1001343
                // zero-fcalcsums filter is applied the same way as in the ranking.
                builderFillIn.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT b.id AS clothing_id,b.style_id
INTO #temp_cloth
FROM " + pt.MainTempTable + @" AS a 
INNER JOIN b_clothing AS b ON a.style_id = b.style_id

--上市日期
IF OBJECT_ID('tempdb..#temp_main_dh_date') <> 0 DROP TABLE #temp_main_dh_date
SELECT cloth.style_id,MIN(a.sure_date) AS sure_date
INTO #temp_main_dh_date
FROM dbo.b_stock_total AS a
INNER JOIN #temp_cloth AS cloth ON a.clothing_id = cloth.clothing_id
WHERE a.formtype = 5   --IN (0,4,5,6,7,8,9,12,13,15,20)
GROUP BY cloth.style_id

--库存
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
SELECT cloth.style_id,SUM(a.k_num) AS stock_nums
INTO #temp_stock
FROM dbo.b_stock AS a
" + builderFilterDpt + @"
INNER JOIN #temp_cloth AS cloth ON a.clothing_id = cloth.clothing_id
WHERE 1 = 1
GROUP BY cloth.style_id

--累计销售
IF OBJECT_ID('tempdb..#temp_main_lj') <> 0 DROP TABLE #temp_main_lj
SELECT cloth.style_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_lj
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + builderFilterDpt + @"
INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id
WHERE 1 = 1 AND a.sure > 0 AND a.sure_date < @enddate " + exeJuecated.ToString().Replace("a.id = t1.id", "b.clothing_id = t1.id") + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

--7天销售
IF OBJECT_ID('tempdb..#temp_main_seven') <> 0 DROP TABLE #temp_main_seven
SELECT cloth.style_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_seven
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + builderFilterDpt + @"
INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id
WHERE 1 = 1
AND a.sure > 0 AND a.sure_date BETWEEN DATEADD(DAY,-6, CONVERT(VARCHAR(10), GETDATE(), 120)) AND GETDATE()
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

--三十天销售
IF OBJECT_ID('tempdb..#temp_main_thirty') <> 0 DROP TABLE #temp_main_thirty
SELECT cloth.style_id,b.nums,b.x_price,b.discount,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_thirty
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + builderFilterDpt + @"
INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id
WHERE 1 = 1
AND a.sure > 0 AND a.sure_date BETWEEN DATEADD(DAY,-30,GETDATE()) AND GETDATE()
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

--上市日期
IF OBJECT_ID('tempdb..#temp_merge_dh_date') <> 0 DROP TABLE #temp_merge_dh_date
SELECT a.style_id,MIN(a.sure_date) AS sure_date
INTO #temp_merge_dh_date
FROM #temp_main_dh_date AS a
GROUP BY a.style_id

UPDATE a SET a.st_dh_date_day = CONVERT(VARCHAR(10),DATEDIFF(DAY,b.sure_date,GETDATE()),120),a.st_dh_date = CONVERT(VARCHAR(10),b.sure_date,120)
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_dh_date AS b ON a.style_id = b.style_id

IF OBJECT_ID('tempdb..#temp_merge_stock') <> 0 DROP TABLE #temp_merge_stock
SELECT a.style_id,SUM(ISNULL(a.stock_nums, 0)) AS stock_nums
INTO #temp_merge_stock
FROM #temp_stock AS a
GROUP BY a.style_id

UPDATE a SET a.stock_nums = b.stock_nums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_stock AS b ON a.style_id = b.style_id

IF OBJECT_ID('tempdb..#temp_merge_lj') <> 0 DROP TABLE #temp_merge_lj
SELECT a.style_id,SUM(ISNULL(a.nums, 0)) AS lj_znums
INTO #temp_merge_lj
FROM #temp_main_lj AS a
GROUP BY a.style_id

UPDATE a SET a.lj_znums = b.lj_znums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_lj AS b ON a.style_id = b.style_id

IF OBJECT_ID('tempdb..#temp_merge_seven') <> 0 DROP TABLE #temp_merge_seven
SELECT a.style_id,SUM(ISNULL(a.nums, 0)) AS seven_znums
INTO #temp_merge_seven
FROM #temp_main_seven AS a
GROUP BY a.style_id

UPDATE a SET a.seven_znums = b.seven_znums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_seven AS b ON a.style_id = b.style_id

IF OBJECT_ID('tempdb..#temp_merge_thirty') <> 0 DROP TABLE #temp_merge_thirty
SELECT a.style_id,SUM(ISNULL(a.nums, 0)) AS thirty_znums
INTO #temp_merge_thirty
FROM #temp_main_thirty AS a
GROUP BY a.style_id

UPDATE a SET a.thirty_znums = b.thirty_znums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_thirty AS b ON a.style_id = b.style_id

--清空临时表
IF OBJECT_ID('tempdb..#temp_main_dh_date') <> 0 DROP TABLE #temp_main_dh_date
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
IF OBJECT_ID('tempdb..#temp_main_lj') <> 0 DROP TABLE #temp_main_lj
IF OBJECT_ID('tempdb..#temp_main_seven') <> 0 DROP TABLE #temp_main_seven
IF OBJECT_ID('tempdb..#temp_main_thirty') <> 0 DROP TABLE #temp_main_thirty
IF OBJECT_ID('tempdb..#temp_merge_dh_date') <> 0 DROP TABLE #temp_merge_dh_date
IF OBJECT_ID('tempdb..#temp_merge_stock') <> 0 DROP TABLE #temp_merge_stock
IF OBJECT_ID('tempdb..#temp_merge_lj') <> 0 DROP TABLE #temp_merge_lj
IF OBJECT_ID('tempdb..#temp_merge_seven') <> 0 DROP TABLE #temp_merge_seven
IF OBJECT_ID('tempdb..#temp_merge_thirty') <> 0 DROP TABLE #temp_merge_thirty");


            }

            // Per style-and-colour fill-in. It has the same steps as the per-style block, with
            // color_id carried through every grouping and every UPDATE join. #temp_cloth therefore
            // holds only the clothing rows of the exact style-colour pairs in the paged table.
            if (filterDtype == "按款色汇总") {
                // Each UPDATE joins on both style_id and color_id. A pair with no stock-total,
                // stock or sales rows keeps its defaults, which the final select turned into 0
                // except for stock_nums and st_dh_date.
                builderFillIn.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT b.id AS clothing_id,b.style_id,b.color_id
INTO #temp_cloth
FROM " + pt.MainTempTable + @" AS a 
INNER JOIN b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

--上市日期
IF OBJECT_ID('tempdb..#temp_main_dh_date') <> 0 DROP TABLE #temp_main_dh_date
SELECT cloth.style_id,cloth.color_id,MIN(a.sure_date) AS sure_date
INTO #temp_main_dh_date
FROM dbo.b_stock_total AS a
INNER JOIN #temp_cloth AS cloth ON a.clothing_id = cloth.clothing_id
WHERE a.formtype = 5
GROUP BY cloth.style_id,cloth.color_id

--库存
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
SELECT cloth.style_id,cloth.color_id,SUM(a.k_num) AS stock_nums
INTO #temp_stock
FROM dbo.b_stock AS a
" + builderFilterDpt + @"
INNER JOIN #temp_cloth AS cloth ON a.clothing_id = cloth.clothing_id
WHERE 1 = 1
GROUP BY cloth.style_id,cloth.color_id

--累计销售
IF OBJECT_ID('tempdb..#temp_main_lj') <> 0 DROP TABLE #temp_main_lj
SELECT cloth.style_id,cloth.color_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_lj
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + builderFilterDpt + @"
INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id
WHERE 1 = 1 AND a.sure > 0 AND a.sure_date < @enddate " + exeJuecated.ToString().Replace("a.id = t1.id", "b.clothing_id = t1.id") + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

--7天销售
IF OBJECT_ID('tempdb..#temp_main_seven') <> 0 DROP TABLE #temp_main_seven
SELECT cloth.style_id,cloth.color_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_seven
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + builderFilterDpt + @"
INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id
WHERE 1 = 1
AND a.sure > 0 AND a.sure_date BETWEEN DATEADD(DAY,-6, CONVERT(VARCHAR(10), GETDATE(), 120)) AND GETDATE()
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

--三十天销售
IF OBJECT_ID('tempdb..#temp_main_thirty') <> 0 DROP TABLE #temp_main_thirty
SELECT cloth.style_id,cloth.color_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main_thirty
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
" + builderFilterDpt + @"
INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id
WHERE 1 = 1
AND a.sure > 0 AND a.sure_date BETWEEN DATEADD(DAY,-30,GETDATE()) AND GETDATE()
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"

--上市日期
IF OBJECT_ID('tempdb..#temp_merge_dh_date') <> 0 DROP TABLE #temp_merge_dh_date
SELECT a.style_id,a.color_id,MIN(a.sure_date) AS sure_date
INTO #temp_merge_dh_date
FROM #temp_main_dh_date AS a
GROUP BY a.style_id,a.color_id

UPDATE a SET a.st_dh_date_day = CONVERT(VARCHAR(10),DATEDIFF(DAY,b.sure_date,GETDATE()),120),a.st_dh_date = CONVERT(VARCHAR(10),b.sure_date,120)
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_dh_date AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_merge_stock') <> 0 DROP TABLE #temp_merge_stock
SELECT a.style_id,a.color_id,SUM(ISNULL(a.stock_nums, 0)) AS stock_nums
INTO #temp_merge_stock
FROM #temp_stock AS a
GROUP BY a.style_id,a.color_id

UPDATE a SET a.stock_nums = b.stock_nums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_stock AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_merge_lj') <> 0 DROP TABLE #temp_merge_lj
SELECT a.style_id,a.color_id,SUM(ISNULL(a.nums, 0)) AS lj_znums
INTO #temp_merge_lj
FROM #temp_main_lj AS a
GROUP BY a.style_id,a.color_id

UPDATE a SET a.lj_znums = b.lj_znums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_lj AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_merge_seven') <> 0 DROP TABLE #temp_merge_seven
SELECT a.style_id,a.color_id,SUM(ISNULL(a.nums, 0)) AS seven_znums
INTO #temp_merge_seven
FROM #temp_main_seven AS a
GROUP BY a.style_id,a.color_id

UPDATE a SET a.seven_znums = b.seven_znums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_seven AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_merge_thirty') <> 0 DROP TABLE #temp_merge_thirty
SELECT a.style_id,a.color_id,SUM(ISNULL(a.nums, 0)) AS thirty_znums
INTO #temp_merge_thirty
FROM #temp_main_thirty AS a
GROUP BY a.style_id,a.color_id

UPDATE a SET a.thirty_znums = b.thirty_znums
FROM " + pt.MainTempTable + @" AS a
INNER JOIN #temp_merge_thirty AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

--清空临时表
IF OBJECT_ID('tempdb..#temp_main_dh_date') <> 0 DROP TABLE #temp_main_dh_date
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
IF OBJECT_ID('tempdb..#temp_main_lj') <> 0 DROP TABLE #temp_main_lj
IF OBJECT_ID('tempdb..#temp_main_seven') <> 0 DROP TABLE #temp_main_seven
IF OBJECT_ID('tempdb..#temp_main_thirty') <> 0 DROP TABLE #temp_main_thirty
IF OBJECT_ID('tempdb..#temp_merge_dh_date') <> 0 DROP TABLE #temp_merge_dh_date
IF OBJECT_ID('tempdb..#temp_merge_stock') <> 0 DROP TABLE #temp_merge_stock
IF OBJECT_ID('tempdb..#temp_merge_lj') <> 0 DROP TABLE #temp_merge_lj
IF OBJECT_ID('tempdb..#temp_merge_seven') <> 0 DROP TABLE #temp_merge_seven
IF OBJECT_ID('tempdb..#temp_merge_thirty') <> 0 DROP TABLE #temp_merge_thirty");
            }

            // The batch ends by returning the updated table, and that result set becomes the data
            // of the report.
            builderFillIn.AppendLine("SELECT * FROM " + pt.MainTempTable);
             
            // Bound with the same parameters as the main batch. Of these, the fill-in SQL refers
            // only to @enddate, which is used by the cumulative sales query; the 7-day and 30-day
            // windows are based on GETDATE() and not on the requested dates.
            var dvFillInTable = db.Query(builderFillIn.ToString(),new {
                depot_id = p.Depot_Id,
                user_id = byempFilter ? p.UserInfo.GetString("system_user_id") : p.User_Id,
                begdate = (p.Get("filter_begdate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 00:00:00:000",
                enddate = (p.Get("filter_enddate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 23:59:59:888"
            });
            // pt.Data is replaced with the filled-in rows, and the same pt passed in, now carrying
            // Sql, PrimaryKey and Data, is returned.
            pt.Data = dvFillInTable;

            return pt;
        }
        #endregion
    }
}

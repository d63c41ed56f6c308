/*
 * Builds and runs SQL Server queries for a stock and sales front end. The results are per-depot
 * style lists, SKU detail with effective prices, paged SKU lists, a pivoted stock report, cashier
 * stock lookups across permitted depots, style detail and a one-day sales and stock summary. Each
 * method takes a DbBase and either runs one batch or chains SqlBuilderEntity steps, where a step
 * writes INTO @@temptable and later steps read that table through TableName. The report methods
 * pass table names along, so they run in this order: QueryStockReport, QueryColumn per prefix,
 * QueryColumnNumber, QueryData_Pivot, then GetWholeSaleStockInfo and GetWholeSaleStockBySummery.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// Holds no fields, so every call builds its SQL only from its arguments and the
    /// CloudParamEntity, and temp tables handed from one call to the next travel as plain name
    /// strings.
    /// </summary>
    public class DAStock
    {
        /// <summary>
        /// Lists styles with nonzero stock in p.Depot_Id, one row per style: style_nums sums k_num
        /// over the style's SKUs, while znums is the depot's total over every SKU, computed in
        /// derived table d before the screen filter applies, so it is the same on every row. For
        /// example, SKUs of one style holding 3 and 5 give style_nums 8, while znums might read 120
        /// for the whole depot.
        /// </summary>
        public DbPageTable GetStyleStockInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sbSql = new StringBuilder();

            sbSql.AppendLine(@"
SELECT CONVERT(VARCHAR(30),c.id) AS style_id,MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(c.image_url) AS image_url,SUM(a.k_num) AS style_nums,MAX(d.znums) AS znums
FROM dbo.view_b_stock AS a
INNER JOIN dbo.b_clothing AS b ON b.id=a.clothing_id
INNER JOIN dbo.b_style AS c ON c.id=b.style_id
INNER JOIN (
	SELECT t1.depot_id,SUM(t1.k_num) AS znums
	FROM dbo.view_b_stock AS t1
	GROUP BY t1.depot_id
) d ON d.depot_id = a.depot_id
WHERE a.depot_id = @depot_id AND ISNULL(a.k_num, 0) != 0");

            // A blank or whitespace screen adds no filter; otherwise clothingid must contain the
            // value. The value bound at PageQuery is the untrimmed AsString, so leading or
            // trailing spaces become part of the LIKE pattern.
            if (p.Get("screen").AsString.Trim() != "")
            {
                sbSql.AppendLine("AND b.clothingid LIKE '%' + @screen + '%'");
            }

            // GROUP BY is appended after the optional AND so that the filter stays inside the
            // WHERE clause; appending it earlier would split the statement.
            sbSql.AppendLine(@"GROUP BY c.id");

            pt.Sql = sbSql.ToString();

            // The key handed to PageQuery together with the SQL; styleid is one of the columns the
            // SELECT returns.
            pt.PrimaryKey = "styleid";

            // Both parameters are bound on every call, even when the SQL text never references
            // @screen.
            DbPageTable dbPaeTable = db.PageQuery(pt, new { depot_id = p.Depot_Id, screen = p.Get("screen").AsString });

            return dbPaeTable;
        }

        /// <summary>
        /// 获取款式 及 颜色 库存信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetByStyleSubStock(DbBase db, CloudParamEntity p)
        {
            // Returns one row per SKU of style_id held at p.Depot_Id with nonzero stock, carrying
            // color, size order and k_num. dj_price takes the d_type 1 follow-price row for that
            // depot, style and color when its s_price is nonzero, else the SKU's own x_price:
            // s_price NULL with x_price 199 gives 199, s_price 159 gives 159. The LEFT JOIN keeps
            // SKUs that have no follow-price row.
            var sbSql = new StringBuilder();

            sbSql.AppendLine(@"SELECT CONVERT(VARCHAR(30),c.id) AS style_id,b.clothingid,c.styleid,c.s_name AS style_name,d.colorid,d.colorname AS color_name,e.showorder,e.sizeid,a.k_num,CASE WHEN ISNULL(h.s_price,0)!=0 THEN h.s_price ELSE b.x_price END AS dj_price
FROM dbo.view_b_stock a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON c.id=b.style_id
INNER JOIN dbo.b_color d ON d.id=b.color_id
INNER JOIN dbo.b_size e ON e.id=b.size_id
LEFT JOIN dbo.s_followpricestyc h ON h.depot_id=a.depot_id AND h.style_id = c.id AND h.color_id = d.id and h.d_type = 1
WHERE a.depot_id=@depot_id AND c.id=@style_id AND isnull(k_num,0)!=0");

            // style_id is bound straight from the parameter's Value; a value matching no style
            // returns an empty array.
            DbArray dt = db.Query(sbSql.ToString(), new { depot_id = p.Depot_Id, style_id = p.Get("style_id").Value });

            return dt;
        }

        /// <summary>
        /// Counts stock rows of depot_id with nonzero k_num under the optional SKU and price
        /// filters and divides by pagesize inside SQL, where both are integers, so the quotient is
        /// truncated: 45 rows with pagesize 20 give 2, not 3. A pagesize of 0 makes the division
        /// raise a divide-by-zero error.
        /// </summary>
        public DbObject getStockPageSize(DbBase db, string depot_id, string sku_screen, string price_screen, int pagesize)
        {
            var sbSql = new StringBuilder();

            // The follow-price join uses the SKU's own style and color with d_type 1, the same
            // effective-price rule that getStockInfo compares against.
            sbSql.AppendLine(@"
SELECT COUNT(1)/@pagesize AS pagesize
FROM dbo.view_b_stock a
LEFT JOIN dbo.b_clothing b ON b.id=a.clothing_id
LEFT JOIN dbo.s_followpricestyc h ON h.depot_id=a.depot_id AND h.style_id = b.style_id AND h.color_id = b.color_id and h.d_type = 1
WHERE a.depot_id=@depot_id AND isnull(k_num,0)!=0");

            // sku_screen is trimmed both here and when bound, so surrounding spaces never reach
            // the LIKE pattern; a null string fails at ToString before any SQL runs.
            if (sku_screen.ToString().Trim() != "")
            {
                sbSql.AppendLine("AND b.clothingid LIKE '%' + @sku_screen + '%' ");
            }

            // price_screen is compared for equality with the effective price, s_price when nonzero
            // else x_price; SQL Server converts the bound text to the price's numeric type, so
            // text that is not a number raises a conversion error.
            if (price_screen.ToString().Trim() != "")
            {
                sbSql.AppendLine("AND CASE WHEN ISNULL(h.s_price,0)!=0 THEN h.s_price ELSE b.x_price END = @price_screen");
            }

            DbObject obj = db.QueryItem(sbSql.ToString(), new { depot_id = depot_id, pagesize = pagesize, sku_screen = sku_screen.ToString().Trim(), price_screen = price_screen.ToString().Trim() });

            return obj;
        }

        public DbArray getStockInfo(DbBase db, string depot_id, string sku_screen, string price_screen, int page, int pagesize)
        {
            var sbSql = new StringBuilder();

            // Derived table g is INNER JOINed on c.id, so a row survives only when its clothing
            // resolves to a style, even though b and c are LEFT JOINs.
            sbSql.AppendLine(@"
WITH page_table AS 
(
    SELECT ROW_NUMBER() OVER(ORDER BY tb.styleid,tb.colorid,tb.showorder,tb.sizeid) AS sys_row_number,*
    FROM (
         SELECT b.clothingid,CONVERT(VARCHAR(30),c.id) AS style_id,c.styleid,c.s_name AS style_name,d.colorid,d.colorname AS color_name,e.showorder,e.sizeid,a.k_num,znums AS znums,style_znums,
                CASE WHEN ISNULL(h.s_price,0)!=0 THEN h.s_price ELSE b.x_price END AS dj_price,ISNULL(c.image_url,'') AS image_url
         FROM dbo.view_b_stock a
         LEFT JOIN dbo.b_clothing b ON b.id=a.clothing_id
         LEFT JOIN dbo.b_style c ON c.id=b.style_id
         LEFT JOIN dbo.b_color d ON d.id=b.color_id
         LEFT JOIN dbo.b_size e ON e.id=b.size_id
         INNER JOIN (
	         SELECT t1.depot_id,SUM(t1.k_num) AS znums
	         FROM dbo.view_b_stock AS t1
             WHERE t1.depot_id = @depot_id
	         GROUP BY t1.depot_id 
         ) f ON f.depot_id = a.depot_id
         INNER JOIN (
	         SELECT t1.depot_id,t2.style_id,SUM(t1.k_num) AS style_znums 
	         FROM dbo.view_b_stock t1
	         INNER JOIN dbo.b_clothing t2 ON t1.clothing_id=t2.id
             WHERE t1.depot_id = @depot_id
	         GROUP BY t1.depot_id,t2.style_id
    ) g ON g.depot_id=a.depot_id AND g.style_id=c.id
    LEFT JOIN dbo.s_followpricestyc h ON h.depot_id=a.depot_id AND h.style_id = b.style_id AND h.color_id = b.color_id and h.d_type=1
    WHERE a.depot_id=@depot_id AND isnull(k_num,0)!=0");

            // These filters land inside the inner derived table, so ROW_NUMBER counts only rows
            // that pass them and the page bounds apply to the filtered set.
            if (sku_screen.ToString().Trim() != "")
            {
                sbSql.AppendLine("AND b.clothingid LIKE '%' + @sku_screen + '%' ");
            }

            if (price_screen.ToString().Trim() != "")
            {
                sbSql.AppendLine("AND CASE WHEN ISNULL(h.s_price,0)!=0 THEN h.s_price ELSE b.x_price END = @price_screen");
            }

            // Closes the derived table and the CTE, then keeps rows numbered pagesize*page+1
            // through pagesize*(page+1): page 0 with pagesize 20 gives rows 1 to 20, page 2 gives
            // 41 to 60. The outer ORDER BY repeats the numbering order, since reading from the CTE
            // gives no guaranteed order.
            sbSql.AppendLine(@") AS tb )
SELECT *
FROM page_table 
WHERE sys_row_number between @pagesize*@page+1 and @pagesize*(@page+1)
ORDER BY styleid,colorid,showorder,sizeid");

            DbArray dt = db.Query(sbSql.ToString(), new { depot_id = depot_id, page = page, pagesize = pagesize, sku_screen = sku_screen.ToString().Trim(), price_screen = price_screen.ToString().Trim() });

            return dt;
        }

        /// <summary>
        /// 静态报表查询
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public string QueryStockReport(DbBase db, CloudParamEntity p)
        {
            // Builds a size-level stock report into a generated table and returns its name. SKUs
            // are narrowed into #temp_cloth by one of three rules from the filterData JSON, k_num
            // and p_num per depot and SKU go into #temp, open scheduling quantities are taken off
            // p_num, wr_num rows for made but unreceived stock are added, and everything is
            // grouped by depot, style, color and size. All steps share one builder, one Execute
            // and one parameter object.
            SqlBuilderEntity sqlbulider = new SqlBuilderEntity(db);

            // obj_data is reused for the depot filter and for every filter_* and bill_id parameter
            // bound at Execute.
            DbObject obj_data = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                // Three ways to fill #temp_cloth, tried in order: is_check_sty takes every SKU
                // whose style the user has with access and selection both 1, by_bill_style takes
                // SKUs from one order, and otherwise a style_id key is required. color_id and
                // size_id keys, when present, narrow the first and third rules.
                if (obj_data.GetBoolean("is_check_sty"))
                {
                    bool isEmbyid = p.Get("byemp").ToBool();
                    string tb_sty = "power_sty";
                    if (isEmbyid)
                    {
                        tb_sty = "power_styemp_";
                    }

                    // The permission table name is the prefix plus UserId: with byemp false and
                    // UserId 1001 it becomes power_sty1001, read from the database that
                    // CloudHelper.PowerDB returns.
                    tb_sty = tb_sty + p.UserId;

                    sqlbulider.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT t1.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS t1
WHERE EXISTS (SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo." + tb_sty + @" AS k1 WHERE access = 1 AND selection = 1 AND k1.id = t1.style_id)
" + (obj_data.ContainsKey("color_id") == true ? "AND t1.color_id = @filter_color_id" : "") + @"
" + (obj_data.ContainsKey("size_id") == true ? "AND t1.size_id = @filter_size_id" : ""));
                }
                else if (obj_data.GetBoolean("by_bill_style"))
                {
                    // Keeps SKUs of order @bill_id whose ordered quantity, less the quota
                    // quantities recorded against that order in view_quotaref_ovnums, stays above
                    // zero: 10 ordered with 4 already allotted keeps the SKU (6 > 0), while 10
                    // with 10 drops it.
                    sqlbulider.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_indent_sub')<>0 DROP TABLE #temp_indent_sub
SELECT aa.clothing_id
INTO #temp_indent_sub
FROM (
	SELECT a.clothing_id,a.nums
	FROM dbo.u_indentsub AS a
	WHERE a.code = @bill_id
	UNION ALL 
	SELECT k1.clothing_id,-1 * SUM(k1.quota_nums) AS nums
	FROM dbo.view_quotaref_ovnums AS k1
	WHERE ISNULL(k1.indent_id, '') = @bill_id
	GROUP BY k1.clothing_id
) AS aa
GROUP BY aa.clothing_id
HAVING SUM(ISNULL(aa.nums, 0)) > 0

IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT t1.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS t1
WHERE EXISTS (SELECT TOP 1 1 FROM #temp_indent_sub AS k1 WHERE k1.clothing_id = t1.id)");
                }
                else
                {
                    // Without is_check_sty or by_bill_style the report needs a style; a missing
                    // style_id key throws ResultException before any SQL is executed.
                    if (obj_data.ContainsKey("style_id") == true)
                    {
                        sqlbulider.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT t1.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS t1 
WHERE t1.style_id = @filter_style_id
" + (obj_data.ContainsKey("color_id") == true ? "AND t1.color_id = @filter_color_id" : "") + @"
" + (obj_data.ContainsKey("size_id") == true ? "AND t1.size_id = @filter_size_id" : ""));
                    }
                    else
                    {
                        throw new ResultException("请选择款式！");
                    }
                }
            }

            // Looks up the employee whose code equals UserId; a nonblank user_id limits #temp to
            // depots with access = 1 in power_dptemp_ plus UserId, while a blank or NULL one
            // applies no depot permission.
            var user = db.QueryItem("SELECT CASE WHEN ISNULL(a.user_id, '') = '' THEN NULL ELSE A.user_id END AS [user_id] FROM dbo.b_employe AS a WHERE a.code = @code", new { code = p.UserId });

            // #temp starts with one row per depot and SKU from view_b_stock; wr_num is a typed
            // NULL column so that later INSERTs of unreceived quantities can fill it while their
            // k_num and p_num stay NULL.
            sqlbulider.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT a.depot_id,a.clothing_id,a.k_num,a.p_num,CAST(NULL AS INT) AS wr_num
INTO #temp
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
WHERE 1 = 1
" + (!string.IsNullOrWhiteSpace(user.GetString("user_id")) ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.depot_id)" : ""));

            // The depot filter is appended directly after the #temp SELECT so it continues that
            // statement's WHERE clause; placing it after the next AppendLine would attach it to a
            // different statement.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (obj_data.ContainsKey("depot_id"))
                {
                    sqlbulider.AppendLine("AND a.depot_id = @filter_depot_id");
                }
            }

            // Collects open scheduled order lines for the selected SKUs, booked to each order's
            // setdepot_id: rows with a boxid first with is_weixin 1, then rows without one. The
            // third INSERT reads those rows back and adds negatives: open quotas referencing the
            // order give their quota nums, closed quotas give what sells against them shipped. The
            // UPDATE lowers p_num by the net per depot and SKU: 10 scheduled less 4 allocated
            // turns p_num 20 into 14.
            sqlbulider.AppendLine(@"IF OBJECT_ID('tempdb..#temp_scheduling_data') <> 0 DROP TABLE #temp_scheduling_data
CREATE TABLE #temp_scheduling_data
(
	id BIGINT,
	depot_id BIGINT,
	clothing_id BIGINT,
	nums INT,
	sure_date DATETIME,
	is_weixin BIT
)

INSERT INTO #temp_scheduling_data(id,depot_id,clothing_id,nums,sure_date,is_weixin)
SELECT a.id,a.setdepot_id,b.clothing_id,b.nums,a.sure_date,1 AS is_weixin
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN #temp_cloth AS c ON b.clothing_id = c.clothing_id
WHERE a.sure = 1
AND a.by_scheduling = 1
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND ISNULL(a.ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 1
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date;

--总部排单数据（排除明细已结案的排单数据）
INSERT INTO #temp_scheduling_data(id,depot_id,clothing_id,nums,sure_date,is_weixin)
SELECT a.id,a.setdepot_id,b.clothing_id,b.nums,a.sure_date,0 AS is_weixin
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN #temp_cloth AS c ON b.clothing_id = c.clothing_id
WHERE a.sure = 1
AND a.by_scheduling = 1
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND ISNULL(a.ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 0
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date;

INSERT INTO #temp_scheduling_data(id,depot_id,clothing_id,nums,sure_date,is_weixin)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
SELECT d.id,d.depot_id,b.clothing_id,-1 * b.nums AS nums,d.sure_date,d.is_weixin
FROM dbo.u_quota AS a 
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND b.clothing_id = d.clothing_id
WHERE ISNULL(a.ov_sure,0) = 0
UNION ALL
--参照数量，结案单据取发货数量
SELECT d.id,d.depot_id,c.clothing_id,-1 * c.nums AS nums,d.sure_date,d.is_weixin
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND c.clothing_id = d.clothing_id
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0

--排除排单数据
UPDATE a SET a.p_num = a.p_num - b.scheduling_nums
FROM #temp AS a
INNER JOIN (
	SELECT depot_id,clothing_id,SUM(nums) AS scheduling_nums
	FROM #temp_scheduling_data AS a
	GROUP BY depot_id,clothing_id
	HAVING SUM(nums) != 0
) AS b ON b.depot_id = a.depot_id AND b.clothing_id = a.clothing_id");

            // Drops depot and SKU rows left with neither stock nor p_num after the scheduling
            // subtraction; it runs before the wr_num rows exist, so they are not affected.
            sqlbulider.AppendLine(@"DELETE a FROM #temp AS a WHERE ISNULL(a.k_num,0)=0 AND ISNULL(a.p_num,0)=0");

            //未入
            sqlbulider.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_plan_id') <> 0 DROP TABLE #temp_plan_id
SELECT a.id AS plan_id
INTO #temp_plan_id
FROM dbo.u_plan AS a (NOLOCK)
WHERE a.sure > 0

IF OBJECT_ID('tempdb..#temp_make_id') <> 0 DROP TABLE #temp_make_id
SELECT b.plan_id,a.id AS make_id
INTO #temp_make_id
FROM dbo.u_make AS a (NOLOCK)
INNER JOIN #temp_plan_id AS b ON a.cz_id = b.plan_id
WHERE a.sure > 0

IF OBJECT_ID('tempdb..#temp_indepotplan_id') <> 0 DROP TABLE #temp_indepotplan_id
SELECT b.plan_id,a.id AS indepotplan_id
INTO #temp_indepotplan_id
FROM dbo.u_indepotplan AS a (NOLOCK)
INNER JOIN #temp_make_id AS b ON a.cz_id = b.make_id
WHERE a.sure > 0

IF OBJECT_ID('tempdb..#temp_indepot_id') <> 0 DROP TABLE #temp_indepot_id
SELECT b.plan_id,a.id AS indepot_id
INTO #temp_indepot_id
FROM dbo.u_indepot AS a (NOLOCK)
INNER JOIN #temp_indepotplan_id AS b ON a.cz_id = b.indepotplan_id
WHERE a.sure > 0

IF OBJECT_ID('tempdb..#temp_make') <> 0 DROP TABLE #temp_make
CREATE TABLE #temp_make(depot_id BIGINT,clothing_id BIGINT,nums INT)

INSERT INTO #temp_make(depot_id,clothing_id,nums)
SELECT a.depot_id,c.id AS clothing_id,SUM(b.nums) AS nums
FROM dbo.u_make AS a
INNER JOIN dbo.u_makesub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #temp_cloth AS t2 ON t2.clothing_id = c.id
INNER JOIN #temp_make_id AS t3 ON a.id = t3.make_id
WHERE a.sure > 0
AND EXISTS(SELECT TOP 1 1 FROM #temp AS t1 WHERE t1.depot_id = a.depot_id)
GROUP BY a.depot_id,c.id

IF OBJECT_ID('tempdb..#temp_indepot') <> 0 DROP TABLE #temp_indepot
CREATE TABLE #temp_indepot(depot_id BIGINT,clothing_id BIGINT,nums INT)

INSERT INTO #temp_indepot(depot_id,clothing_id,nums)
SELECT a.depot_id,c.id AS clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indepot AS a
INNER JOIN dbo.u_indepotsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #temp_cloth AS t2 ON t2.clothing_id = c.id
INNER JOIN #temp_indepot_id AS t3 ON a.id = t3.indepot_id
WHERE a.sure > 0
AND EXISTS(SELECT TOP 1 1 FROM #temp AS t1 WHERE t1.depot_id = a.depot_id)
GROUP BY a.depot_id,c.id

INSERT INTO #temp_indepot(depot_id,clothing_id,nums)
SELECT a.depot_id,c.id AS clothing_id,-1 * SUM(b.nums) AS outdepot_nums
FROM dbo.u_outdepot AS a (NOLOCK)
INNER JOIN dbo.u_outdepotsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #temp_cloth AS t2 ON t2.clothing_id = c.id
WHERE a.sure > 0
AND EXISTS(SELECT TOP 1 1 FROM #temp AS t1 WHERE t1.depot_id = a.depot_id)
GROUP BY a.depot_id,c.id

--未入数量=累计生产制造量-累计入库量
INSERT INTO #temp(depot_id,clothing_id,wr_num)
SELECT s1.depot_id,s1.clothing_id,SUM(s1.wr_num) AS wr_num
FROM (
    SELECT a.depot_id,a.clothing_id,SUM(a.nums) AS wr_num
    FROM #temp_make AS a
	GROUP BY a.depot_id,a.clothing_id
    UNION ALL 
    SELECT a.depot_id,a.clothing_id,-1 * SUM(a.nums) AS wr_num
    FROM #temp_indepot AS a
    GROUP BY a.depot_id,a.clothing_id
) AS s1
GROUP BY s1.depot_id,s1.clothing_id");

            // Collapses #temp to one row per depot, style, color and size, adding the original
            // rows and the wr_num rows together so a SKU's stock, p_num and wr_num meet on one
            // line; sizeid and showorder are kept for the column naming done by QueryColumn.
            sqlbulider.AppendLine(@"
SELECT a.depot_id,b.style_id,b.color_id,b.size_id,e.sizeid,SUM(a.k_num) AS k_num,SUM(a.p_num) AS p_num,SUM(a.wr_num) AS wr_num,e.showorder
INTO @@temptable
FROM #temp AS a
INNER JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
INNER JOIN dbo.b_size AS e (NOLOCK) ON b.size_id = e.id
GROUP BY a.depot_id,b.style_id,b.color_id,b.size_id,e.sizeid,e.showorder");
            // Runs the whole batch once; each filter_* value is read from obj_data by key, and
            // bill_id is bound even in branches whose SQL does not reference it.
            sqlbulider.Execute(new
            {
                depot_id = p.Depot_Id,
                filter_depot_id = obj_data.GetString("depot_id"),
                filter_style_id = obj_data.GetString("style_id"),
                filter_color_id = obj_data.GetString("color_id"),
                filter_size_id = obj_data.GetString("size_id"),
                bill_id = obj_data.GetString("bill_id"),
            });

            // After Execute, TableName names the table produced from @@temptable; the pivot
            // methods take this name as temp1.
            string temp1 = sqlbulider.TableName;

            // Removes size rows whose summed k_num and p_num are both zero or NULL, which also
            // drops rows that carry only wr_num.
            db.Execute("DELETE a FROM " + temp1 + " AS a WHERE ISNULL(a.k_num, 0) = 0 AND ISNULL(a.p_num, 0) = 0");

            return temp1;
        }

        /// <summary>
        /// Gives each size in temp1 a column name made of field_name and its rank by showorder:
        /// with field_name knum and sizes ordered S, M, L the rows get knum1, knum2, knum3. Using
        /// the same temp1 for every prefix keeps the numbering aligned across knum, pnum and wrnum,
        /// and QueryData_Pivot finds each value's column by joining on size_id.
        /// </summary>
        public string QueryColumn(DbBase db, string temp1, string field_name, CloudParamEntity p)
        {
            SqlBuilderEntity sqlbulider = new SqlBuilderEntity(db);

            // ORDER BY in a SELECT INTO does not fix the stored row order; the column numbers come
            // from ROW_NUMBER alone.
            sqlbulider.AppendLine(@"
SELECT a.size_id,a.sizeid,'" + field_name + "'+CONVERT(VARCHAR(10),ROW_NUMBER() OVER(ORDER BY a.showorder)) AS col_field\r\nINTO @@temptable\r\nFROM " + temp1 + " a\r\nGROUP BY a.size_id,a.sizeid,a.showorder\r\nORDER BY a.showorder");

            sqlbulider.Execute(new
            {

            });

            string temp = sqlbulider.TableName;

            return temp;
        }

        /// <summary>
        /// Returns the largest suffix number in a QueryColumn table, which is the size-column
        /// count, given the prefix length: for knum (length 4) and rows knum1 to knum3, RIGHT keeps
        /// len − 4 characters and the top value is 3. QueryData_Pivot and
        /// GetWholeSaleStockBySummery take this count to build their column lists.
        /// </summary>
        public int QueryColumnNumber(DbBase db, string temp, int length)
        {
            var sbSql = @"
SELECT TOP 1 CAST(RIGHT(col_field,len(col_field)-" + length.ToString() + @") AS INT) as number
FROM " + temp + @"
ORDER BY CAST(RIGHT(col_field,len(col_field)-" + length.ToString() + ") AS INT) DESC";

            int count = db.QueryItem(sbSql, new { }).GetInt32("number");

            return count;
        }

        /// <summary>
        /// Returns every row of the table whose name is given, for example the size-to-column
        /// mapping that QueryColumn built.
        /// </summary>
        public DbArray QueryColumnData(DbBase db, string temp)
        {
            var sbSql = new StringBuilder();

            sbSql.AppendLine(@"SELECT * FROM " + temp);

            DbArray dt = db.Query(sbSql.ToString(), new { });

            return dt;
        }

        /// <summary>
        /// Turns the size rows of temp1 into one row per depot, style and color with one column per
        /// size for each of k_num, p_num and wr_num. number is the count from QueryColumnNumber,
        /// and temp_knum, temp_pnum and temp_wrnum have to be QueryColumn tables built with the
        /// prefixes knum, pnum and wrnum, because each PIVOT's IN list spells exactly those names.
        /// </summary>
        public string QueryData_Pivot(DbBase db, string temp1, string temp_knum, string temp_pnum, string temp_wrnum, int number, CloudParamEntity p)
        {
            SqlBuilderEntity sqlbulider = new SqlBuilderEntity(db);

            // Each loop group writes the list from 1 to number in one form: number 3 yields
            // knum1,knum2,knum3. A number below 2 leaves only the first column.
            string pivot_knum = "knum1";
            for (int i = 2; i <= number; i++)
            {
                pivot_knum += ",knum" + i.ToString();
            }

            string return_knum = "knum1";
            for (int i = 2; i <= number; i++)
            {
                return_knum += ",knum" + i.ToString();
            }

            // The ISNULL(x,null) form selects each pivoted column unchanged under its own name.
            string return_ifnull_knum = "ISNULL(knum1,null) AS knum1";
            for (int i = 2; i <= number; i++)
            {
                return_ifnull_knum += ",ISNULL(knum" + i.ToString() + ",null) AS knum" + i.ToString();
            }

            // The aggregate forms collapse the per-size pivot rows later; a column whose sum is
            // zero is shown as NULL rather than 0, so sizes holding 2 and −2 give NULL.
            string return_sumnull_knum = "CASE WHEN SUM(ISNULL(knum1,0)) = 0 THEN NULL ELSE SUM(ISNULL(knum1,0)) END AS knum1";
            for (int i = 2; i <= number; i++)
            {
                return_sumnull_knum += ",CASE WHEN SUM(ISNULL(knum" + i.ToString() + ",0)) = 0 THEN NULL ELSE SUM(ISNULL(knum" + i.ToString() + ",0)) END AS knum" + i.ToString();
            }

            string pivot_pnum = "pnum1";
            for (int i = 2; i <= number; i++)
            {
                pivot_pnum += ",pnum" + i.ToString();
            }

            string return_pnum = "pnum1";
            for (int i = 2; i <= number; i++)
            {
                return_pnum += ",pnum" + i.ToString();
            }

            string return_ifnull_pnum = "ISNULL(pnum1,null) AS pnum1";
            for (int i = 2; i <= number; i++)
            {
                return_ifnull_pnum += ",ISNULL(pnum" + i.ToString() + ",null) AS pnum" + i.ToString();
            }

            string return_sumnull_pnum = "SUM(ISNULL(pnum1,null)) AS pnum1";
            for (int i = 2; i <= number; i++)
            {
                return_sumnull_pnum += ",CASE WHEN SUM(ISNULL(pnum" + i.ToString() + ",0)) = 0 THEN NULL ELSE SUM(ISNULL(pnum" + i.ToString() + ",0)) END AS pnum" + i.ToString();
            }

            string pivot_wrnum = "wrnum1";
            for (int i = 2; i <= number; i++)
            {
                pivot_wrnum += ",wrnum" + i.ToString();
            }

            string return_wrnum = "wrnum1";
            for (int i = 2; i <= number; i++)
            {
                return_wrnum += ",wrnum" + i.ToString();
            }

            string return_ifnull_wrnum = "ISNULL(wrnum1,null) AS wrnum1";
            for (int i = 2; i <= number; i++)
            {
                return_ifnull_wrnum += ",ISNULL(wrnum" + i.ToString() + ",null) AS wrnum" + i.ToString();
            }

            string return_sumnull_wrnum = "SUM(ISNULL(wrnum1,null)) AS wrnum1";
            for (int i = 2; i <= number; i++)
            {
                return_sumnull_wrnum += ",CASE WHEN SUM(ISNULL(wrnum" + i.ToString() + ",0)) = 0 THEN NULL ELSE SUM(ISNULL(wrnum" + i.ToString() + ",0)) END AS wrnum" + i.ToString();
            }

            // sub keeps size_id, sizeid and knum_total as ordinary columns, so PIVOT groups by
            // them as well and writes one row per size with only that size's knum column filled;
            // knum_total carries that row's k_num for the later total. The INNER JOIN to temp_knum
            // drops sizes with no column name.
            sqlbulider.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_pivot1') <> 0 DROP TABLE #temp_pivot1;
WITH sub AS
(
    SELECT a.depot_id,a.style_id,a.color_id,a.size_id,a.sizeid,a.k_num,a.k_num AS knum_total,b.col_field
    FROM " + temp1 + @" a
    INNER JOIN " + temp_knum + @" b ON b.size_id = a.size_id
)
SELECT depot_id,style_id,color_id," + return_ifnull_knum + @",knum_total
INTO #temp_pivot1
FROM sub a
PIVOT(SUM(k_num) FOR col_field IN(" + pivot_knum + @")) AS t1;");

            // Same shape as the k_num pivot, for p_num with temp_pnum's column names and
            // pnum_total.
            sqlbulider.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_pivot2') <> 0 DROP TABLE #temp_pivot2;
WITH sub AS
(
    SELECT a.depot_id,a.style_id,a.color_id,a.size_id,a.sizeid,a.p_num,a.p_num AS pnum_total,b.col_field
    FROM " + temp1 + @" a
    INNER JOIN " + temp_pnum + @" b ON b.size_id = a.size_id
)
SELECT depot_id,style_id,color_id," + return_ifnull_pnum + @",pnum_total
INTO #temp_pivot2
FROM sub a
PIVOT(SUM(p_num) FOR col_field IN(" + pivot_pnum + @")) AS t1;");

            // Same shape again for wr_num with temp_wrnum's column names and wrnum_total.
            sqlbulider.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_pivot3') <> 0 DROP TABLE #temp_pivot3;
WITH sub AS
(
    SELECT a.depot_id,a.style_id,a.color_id,a.size_id,a.sizeid,a.wr_num,a.wr_num AS wrnum_total,b.col_field
    FROM " + temp1 + @" a
    INNER JOIN " + temp_wrnum + @" b ON b.size_id = a.size_id
)
SELECT depot_id,style_id,color_id," + return_ifnull_wrnum + @",wrnum_total
INTO #temp_pivot3
FROM sub a
PIVOT(SUM(wr_num) FOR col_field IN(" + pivot_wrnum + @")) AS t1;");

            // Each pivot table is summed per depot, style and color, merging its per-size rows
            // into one, and the three results are INNER JOINed, so a combination must appear in
            // all three to remain. xuhao numbers the final rows by style code, depot code, color
            // code and color showorder and becomes the key GetWholeSaleStockInfo pages by.
            sqlbulider.AppendLine(@"
WITH sub AS
(
    SELECT t1.depot_id,t1.style_id,t1.color_id," + return_knum + "," + return_pnum + "," + return_wrnum + @",knum_total,pnum_total,wrnum_total
    FROM (
        SELECT a.depot_id,a.style_id,a.color_id," + return_sumnull_knum + @",SUM(knum_total) AS knum_total
        FROM #temp_pivot1 AS a
        GROUP BY a.depot_id,a.style_id,a.color_id
    ) AS t1 
    INNER JOIN (
        SELECT a.depot_id,a.style_id,a.color_id," + return_sumnull_pnum + @",SUM(pnum_total) AS pnum_total
        FROM #temp_pivot2 AS a
        GROUP BY a.depot_id,a.style_id,a.color_id
    ) AS t2 ON t1.depot_id = t2.depot_id AND t1.style_id = t2.style_id AND t1.color_id = t2.color_id
    INNER JOIN (
        SELECT a.depot_id,a.style_id,a.color_id," + return_sumnull_wrnum + @",SUM(wrnum_total) AS wrnum_total
        FROM #temp_pivot3 AS a
        GROUP BY a.depot_id,a.style_id,a.color_id
    ) AS t3 ON t1.depot_id = t3.depot_id AND t1.style_id = t3.style_id AND t1.color_id = t3.color_id
)
SELECT row_number() over(order by c.styleid,e.depotid,d.colorid,d.showorder) as xuhao,
       CAST(c.id AS VARCHAR(50)) AS style_id,c.image_url,
       e.depotid,e.s_name AS depot_name,c.styleid,c.s_name as style_name,c.x_price,d.colorid,
       d.colorname AS color_name," + return_knum + "," + return_pnum + "," + return_wrnum + @",knum_total,pnum_total,wrnum_total
INTO @@temptable
FROM sub AS a
INNER JOIN dbo.b_style AS c (NOLOCK) ON a.style_id = c.id
INNER JOIN dbo.b_color AS d (NOLOCK) ON a.color_id = d.id
INNER JOIN dbo.b_depot AS e (NOLOCK) ON e.id = a.depot_id");

            // No parameters are bound: every value is already in the table names and column lists
            // spliced into the text.
            sqlbulider.Execute(new
            {
            });

            string temp = sqlbulider.TableName;

            return temp;
        }

        /// <summary>
        /// Pages all rows of the QueryData_Pivot table by xuhao, which ROW_NUMBER generated and
        /// which is therefore unique there.
        /// </summary>
        public DbPageTable GetWholeSaleStockInfo(DbBase db, DbPageTable pt, string temp_main)
        {
            StringBuilder sbSql = new StringBuilder();

            sbSql.AppendLine("SELECT * FROM " + temp_main);

            pt.Sql = sbSql.ToString();

            pt.PrimaryKey = "xuhao";

            DbPageTable dbPaeTable = db.PageQuery(pt, new { });

            return dbPaeTable;
        }

        /// <summary>
        /// Builds one totals row over the pivot table, with the literal total label in xuhao;
        /// styleid holds the row count rather than a code, and each size column is summed. number
        /// must not exceed the count used to build that table, or the SQL names a column that does
        /// not exist.
        /// </summary>
        public DbArray GetWholeSaleStockBySummery(DbBase db, string temp_main, int number)
        {
            var sbSql = new StringBuilder();

            string sum_knum = "SUM(knum1) AS knum1";
            for (int i = 2; i <= number; i++)
            {
                sum_knum += ",SUM(knum" + i.ToString() + ") AS knum" + i.ToString();
            }

            string sum_pnum = "SUM(pnum1) AS pnum1";
            for (int i = 2; i <= number; i++)
            {
                sum_pnum += ",SUM(pnum" + i.ToString() + ") AS pnum" + i.ToString();
            }

            string sum_wrnum = "SUM(wrnum1) AS wrnum1";
            for (int i = 2; i <= number; i++)
            {
                sum_wrnum += ",SUM(wrnum" + i.ToString() + ") AS wrnum" + i.ToString();
            }

            sbSql.AppendLine(@"
SELECT '合计' AS xuhao,COUNT(1) AS styleid,SUM(a.knum_total) AS knum_total,SUM(a.pnum_total) AS pnum_total," + sum_knum + "," + sum_pnum + "," + sum_wrnum + @"
FROM " + temp_main + @" AS a");

            DbArray dt = db.Query(sbSql.ToString(), new { });

            return dt;
        }

        //获取款式颜色图片
        public DbArray GetStyleColorImage(DbBase db, string style_id)
        {
            // Returns the color image rows of one style, leaving out rows whose image_url is NULL
            // or empty; stylecolor is returned as stored.
            var sbSql = new StringBuilder();

            sbSql.AppendLine(@"
SELECT CONVERT(VARCHAR(30),style_id) AS style_id,stylecolor,ISNULL(image_url, '') AS image_url
FROM dbo.b_stylesubc 
WHERE style_id = @style_id AND ISNULL(image_url, '') != ''");

            DbArray dt = db.Query(sbSql.ToString(), new { style_id = style_id });

            return dt;
        }

        /// <summary>
        /// Produces the style-level stock list for the cashier view in four stages: choose the
        /// depots in scope, optionally choose the SKUs matching a search, page style totals through
        /// PageExecTempTable, then add names and a grand total znums. Depot and style permissions
        /// come from power_dpt and power_sty suffixed with UserId, or power_dptemp_ and
        /// power_styemp_ when byemp is true.
        /// </summary>
        public DbPageTable QueryCashierStockInfo(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            bool isEmbyid = p.Get("byemp").ToBool();
            string db_list = "";
            string tb_dpt = "power_dpt";
            if (isEmbyid)
            {
                tb_dpt = "power_dptemp_";
            }

            tb_dpt = tb_dpt + p.UserId;

            SqlBuilderEntity sqldpt = new SqlBuilderEntity(db);

            // Scope flags are tested in a fixed order and the first true one wins:
            // filter_single_style takes every depot whose d_type is outside the listed codes
            // without checking permission; filter_store, filter_depot and filter_store_all read
            // the user's permission table with selection and access both 1; with none set only
            // p.Depot_Id is used.
            if (p.Get("filter_single_style").ToBool())
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.d_type NOT IN (0, 1, 80, 81, 90, 91)");
            }
            else
            {
                if (p.Get("filter_store").ToBool())
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type IN (0, 1)");
                }
                else if (p.Get("filter_depot").ToBool())
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type NOT IN (0, 1, 80, 81, 90, 91)");
                }
                else if (p.Get("filter_store_all").ToBool())
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1");
                }
                else
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.id = @depot_id");

                    // The blank-depot check runs after the SQL text is appended but before
                    // Execute, so the exception ends the call before any query reaches the
                    // database.
                    if (string.IsNullOrWhiteSpace(p.Depot_Id))
                    {
                        throw new Exception("店铺编号不允许为空！");
                    }
                }
            }

            // Depot_Id is bound in every branch, though only the single-depot branch references
            // it; db_list then names the table of in-scope depot ids.
            sqldpt.Execute(new { depot_id = p.Depot_Id });

            db_list = sqldpt.TableName;

            //筛选款式
            string filter_tm_sql = "";
            
            string tb_sty = "power_sty";
            if (isEmbyid)
            {
                tb_sty = "power_styemp_";
            }

            tb_sty = tb_sty + p.UserId;

            // filter_tm_sql ends up naming a table of matching clothing_id and style_id; with no
            // search it is filled only in single-style mode, and otherwise stays empty while the
            // later EXISTS clauses are omitted.
            SqlBuilderEntity sqlclo = new SqlBuilderEntity(db);

            string search_value = p.Get("filter_search").Value.Trim();
            if (search_value != "")
            {
                // Price search requires a number: search_value must parse as a double or an
                // exception ends the call. The match compares the effective d_type 1 follow price
                // at in-scope depots, cast to float, with the search text, keeping only permitted
                // styles.
                bool is_price = p.Get("is_price_search").AsBoolean;
                if (is_price)
                {
                    double f;
                    if (!double.TryParse(search_value.ToString().Trim(), out f))
                    {
                        throw new Exception("当前筛选值不是数值类型！");
                    }

                    if (p.Get("filter_single_style").ToBool())
                    {
                        
                    }
                    else
                    {
                        sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + CloudHelper.PowerDB() + ".dbo." + tb_sty + @" WHERE selection=1 AND access = 1;

SELECT b.id AS clothing_id,b.style_id
INTO @@temptable
FROM dbo.s_followpricestyc AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN " + db_list + @" AS c ON a.depot_id = c.id
INNER JOIN #sty AS d ON b.style_id = d.id
WHERE a.d_type = 1 AND CAST(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END AS FLOAT) = '" + search_value.ToString().Trim() + @"'
GROUP BY b.id,b.style_id");
                    }

                    sqlclo.Execute(new { });

                    filter_tm_sql = sqlclo.TableName;
                }
                else
                {
                    //1:做款, 根据款号 或 货号搜索  语助促发起的 用货号搜, 自己做款的用款号搜
                    if (p.Get("filter_single_style").ToBool() || p.Get("by_tmid_search").ToBool())
                    {

                        // With filter_single_style or by_tmid_search the search is an exact match
                        // on style code styleid or on tmid in b_clothingsub; the second SELECT
                        // folds the several b_clothingsub rows a SKU may have into one row per
                        // clothing id.
                        sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#cloth')<>0 DROP TABLE #cloth;
SELECT b.id AS clothing_id
INTO #cloth
FROM b_clothingsub AS a
INNER JOIN dbo.b_clothing AS b ON a.code = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
WHERE c.styleid = @search_value OR a.tmid = @search_value;

SELECT a.id AS clothing_id,max(a.style_id) as style_id
INTO @@temptable
FROM dbo.b_clothing AS a
INNER JOIN #cloth AS d ON a.id = d.clothing_id
WHERE 1 = 1
GROUP BY a.id");

                        sqlclo.Execute(new { search_value = search_value });

                        filter_tm_sql = sqlclo.TableName;
                    }
                    else
                    {
                        sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + CloudHelper.PowerDB() + ".dbo." + tb_sty + @" WHERE selection=1 AND access = 1;

SELECT b.id AS clothing_id,b.style_id
INTO @@temptable
FROM b_clothingsub AS a
INNER JOIN dbo.b_clothing AS b ON a.code = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN #sty AS d ON b.style_id = d.id
WHERE 1 = 1");
                        // # marks anchor the tmid match: #ABC# matches exactly ABC, #ABC matches
                        // tmids starting with ABC, ABC# those ending with ABC, and plain ABC
                        // anywhere. A lone # has length 1, so it takes the prefix branch, becomes
                        // empty and matches every tmid.
                        if (search_value.StartsWith("#") && search_value.EndsWith("#") && search_value.Length > 1)
                        {
                            search_value = search_value.Substring(1);
                            search_value = search_value.Substring(0, search_value.Length - 1);
                            sqlclo.AppendLine("AND a.tmid = @search_value");
                        }
                        else if (search_value.StartsWith("#"))
                        {
                            search_value = search_value.Substring(1);
                            sqlclo.AppendLine("AND a.tmid LIKE @search_value + '%'");
                        }
                        else if (search_value.EndsWith("#"))
                        {
                            search_value = search_value.Substring(0, search_value.Length - 1);
                            sqlclo.AppendLine("AND a.tmid LIKE '%' + @search_value");
                        }
                        else
                        {
                            sqlclo.AppendLine("AND a.tmid LIKE '%' + @search_value + '%'");
                        }

                        sqlclo.Execute(new { search_value = search_value });

                        filter_tm_sql = sqlclo.TableName;
                    }
                }
            }
            else
            {
                //做款
                if (p.Get("filter_single_style").ToBool())
                {
                    // Single-style mode with no search still builds filter_tm_sql with the same
                    // exact-match query, bound to the empty search_value, because the main query
                    // emits its EXISTS clause whenever filter_single_style is true.
                    sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#cloth')<>0 DROP TABLE #cloth;
SELECT b.id AS clothing_id
INTO #cloth
FROM b_clothingsub AS a
INNER JOIN dbo.b_clothing AS b ON a.code = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
WHERE c.styleid = @search_value OR a.tmid = @search_value;

SELECT a.id AS clothing_id,max(a.style_id) as style_id
INTO @@temptable
FROM dbo.b_clothing AS a
INNER JOIN #cloth AS d ON a.id = d.clothing_id
WHERE 1 = 1
GROUP BY a.id");

                    sqlclo.Execute(new { search_value = search_value });

                    filter_tm_sql = sqlclo.TableName;
                }
            }

            // sbSql collects the enrichment batch that runs after the paged query has produced
            // pt.MainTempTable.
            StringBuilder sbSql = new StringBuilder();

            //汇总
            if (p.Get("filter_group").Value != "按仓店+款式")
            {
                // Any filter_group other than the depot-plus-style literal totals stock per style;
                // PageExecTempTable runs pt.Sql with paging into pt.MainTempTable, which #temp
                // then joins to b_style for code, name and image.
                StringBuilder sqlMain = new StringBuilder();

                // The style permission join is left out in single-style mode, matching the depot
                // scope, which also ignores permissions there.
                sqlMain.AppendLine(@"
SELECT CONVERT(VARCHAR(30), b.style_id) AS style_id,
       SUM(a.k_num) AS style_nums
FROM dbo.view_b_stock AS a
INNER JOIN dbo.b_clothing AS b ON b.id = a.clothing_id
INNER JOIN " + db_list + @" AS c ON a.depot_id = c.id
" + (p.Get("filter_single_style").ToBool() == true ? "" : @"INNER JOIN (
  SELECT id FROM " + CloudHelper.PowerDB() + ".dbo." + tb_sty + @" WHERE selection=1 AND access = 1
) AS d ON b.style_id = d.id") + @"
WHERE ISNULL(a.k_num, 0) != 0  
" + ((p.Get("filter_search").AsString.Trim() != "" || p.Get("filter_single_style").ToBool()) == true ? @"AND EXISTS(SELECT TOP 1 1 FROM " + filter_tm_sql + @" AS k1 WHERE k1.clothing_id = a.clothing_id)" : "") + @"
GROUP BY b.style_id");

                pt.Sql = sqlMain.ToString();

                // Only @depot_id is bound, since the paged text references no other parameter.
                db.PageExecTempTable(pt, new { depot_id = p.Depot_Id });

                // znums starts as a typed NULL and is filled by the shared UPDATE appended below.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CONVERT(VARCHAR(30), a.style_id) AS style_id,
       MAX(b.styleid) AS styleid,
       MAX(b.s_name) AS style_name,
       MAX(b.image_url) AS image_url,
       SUM(a.style_nums) AS style_nums,
       CAST(NULL AS INT) AS znums
INTO #temp
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
GROUP BY a.style_id");
            }
            else
            {
                // The depot-plus-style grouping keeps depot_id in the paged rows, so #temp also
                // takes depot code and name from b_depot.
                StringBuilder sqlMain = new StringBuilder();

                sqlMain.AppendLine(@"
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
       CONVERT(VARCHAR(30), b.style_id) AS style_id,
       SUM(a.k_num) AS style_nums
FROM dbo.view_b_stock AS a
INNER JOIN dbo.b_clothing AS b ON b.id = a.clothing_id
INNER JOIN " + db_list + @" AS c ON a.depot_id = c.id
" + (p.Get("filter_single_style").ToBool() == true ? "" : @"INNER JOIN (
  SELECT id FROM " + CloudHelper.PowerDB() + ".dbo." + tb_sty + @" WHERE selection=1 AND access = 1
) AS d ON b.style_id = d.id") + @"
WHERE ISNULL(a.k_num, 0) != 0  
" + ((p.Get("filter_search").AsString.Trim() != "" || p.Get("filter_single_style").ToBool()) == true ? @"AND EXISTS(SELECT TOP 1 1 FROM " + filter_tm_sql + @" AS k1 WHERE k1.clothing_id = a.clothing_id)" : "") + @"
GROUP BY a.depot_id,b.style_id");

                pt.Sql = sqlMain.ToString();

                db.PageExecTempTable(pt, new { depot_id = p.Depot_Id });

                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
       CONVERT(VARCHAR(30), a.style_id) AS style_id,
       MAX(b.depotid) AS depotid,
       MAX(b.s_name) AS depot_name,
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
	   MAX(c.image_url) AS image_url,
       SUM(a.style_nums) AS style_nums,
       CAST(NULL AS INT) AS znums
INTO #temp
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
GROUP BY a.depot_id,a.style_id");
            }

            // znums is one grand total over every in-scope depot and every permitted or searched
            // SKU, computed as a single-row derived table joined ON 1 = 1, so each row of the page
            // shows the same value: rows of 8 and 5 might both show 120. With a search active, the
            // search table joins #sty on style_id so only permitted styles count.
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + CloudHelper.PowerDB() + ".dbo." + tb_sty + @" WHERE selection=1 AND access = 1;

UPDATE a SET a.znums = b.znums
FROM #temp AS a
INNER JOIN (
   SELECT SUM(t1.k_num) AS znums
   FROM dbo.view_b_stock AS t1
   " + ((p.Get("filter_search").AsString.Trim() != "" || p.Get("filter_single_style").ToBool()) ? @"INNER JOIN (
           SELECT k1.clothing_id
           FROM " + filter_tm_sql + @" AS k1
           INNER JOIN #sty AS k2 ON k1.style_id = k2.id
           GROUP BY k1.clothing_id
       ) AS b ON b.clothing_id = t1.clothing_id" : @"INNER JOIN dbo.b_clothing AS b ON b.id = t1.clothing_id
         INNER JOIN #sty AS k2 ON b.style_id = k2.id") + @"
   INNER JOIN " + db_list + @" AS c ON t1.depot_id = c.id
) AS b ON 1 = 1");

            // Only the depot-plus-style grouping adds depotid as a second sort key; every other
            // filter_group value sorts by style code alone.
            if (p.Get("filter_group").Value == "按款式")
            {
                sbSql.AppendLine("SELECT * FROM #temp ORDER BY styleid");
            }
            else if (p.Get("filter_group").Value == "按仓店+款式")
            {
                sbSql.AppendLine("SELECT * FROM #temp ORDER BY styleid,depotid");
            }
            else
            {
                sbSql.AppendLine("SELECT * FROM #temp ORDER BY styleid");
            }

            // pt.Data is set to the enriched rows and the same pt is returned to the caller.
            pt.Data = db.Query(sbSql.ToString(), new { depot_id = p.Depot_Id });

            return pt;
        }

        /// <summary>
        /// A variant of QueryCashierStockInfo that reads no permission database: depot scope comes
        /// from b_depot itself, #sty holds every style, text searches match clothingid instead of
        /// tmid, and the paged query always groups by depot and style before #temp regroups the
        /// rows by filter_group.
        /// </summary>
        public DbPageTable QueryCashierStockInfo_YXPY(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            bool isEmbyid = p.Get("byemp").ToBool();
            string db_list = "";
            string tb_dpt = "power_dpt";
            if (isEmbyid)
            {
                tb_dpt = "power_dptemp_";
            }

            tb_dpt = tb_dpt + p.UserId;

            SqlBuilderEntity sqldpt = new SqlBuilderEntity(db);

            // Depot scope here filters on b_depot's own selection and access columns, and the
            // self-join on id only supplies d_type; the flags are tried in the same order as in
            // QueryCashierStockInfo, without the single-style branch.
            if (p.Get("filter_store").ToBool())
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type IN (0, 1)");
            }
            else if (p.Get("filter_depot").ToBool())
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type NOT IN (0, 1, 80, 81, 90, 91)");
            }
            else if (p.Get("filter_store_all").ToBool())
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1");
            }
            else
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.id = @depot_id");

                if (string.IsNullOrWhiteSpace(p.Depot_Id))
                {
                    throw new Exception("店铺编号不允许为空！");
                }
            }

            // Depot_Id is bound in every branch; a blank value in the single-depot branch has
            // already thrown above.
            sqldpt.Execute(new { depot_id = p.Depot_Id });

            db_list = sqldpt.TableName;

            //筛选款式
            string filter_tm_sql = "";

            string tb_sty = "power_sty";
            if (isEmbyid)
            {
                tb_sty = "power_styemp_";
            }

            tb_sty = tb_sty + p.UserId;

            SqlBuilderEntity sqlclo = new SqlBuilderEntity(db);

            // search_value is trimmed once and then possibly shortened by the # handling before it
            // is bound.
            string search_value = p.Get("filter_search").Value.Trim();
            if (search_value != "")
            {
                bool is_price = p.Get("is_price_search").AsBoolean;
                if (is_price)
                {
                    double f;
                    if (!double.TryParse(search_value.ToString().Trim(), out f))
                    {
                        throw new Exception("当前筛选值不是数值类型！");
                    }

                    // Price search as in QueryCashierStockInfo, except #sty holds every style, so
                    // only depot scope and price narrow the match.
                    sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM b_style;

SELECT b.id AS clothing_id,b.style_id
INTO @@temptable
FROM dbo.s_followpricestyc AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN " + db_list + @" AS c ON a.depot_id = c.id
INNER JOIN #sty AS d ON b.style_id = d.id
WHERE a.d_type = 1 AND CAST(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END AS FLOAT) = '" + search_value.ToString().Trim() + @"'
GROUP BY b.id,b.style_id");

                    sqlclo.Execute(new { });

                    filter_tm_sql = sqlclo.TableName;
                }
                else
                {
                    sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM b_style;

SELECT a.id AS clothing_id,a.style_id
INTO @@temptable
FROM dbo.b_clothing AS a
INNER JOIN #sty AS d ON a.style_id = d.id
WHERE 1 = 1");
                    // The same # anchoring as the tmid search, applied to b_clothing.clothingid:
                    // #A1# exact, #A1 prefix, A1# suffix, anything else contains.
                    if (search_value.StartsWith("#") && search_value.EndsWith("#") && search_value.Length > 1)
                    {
                        search_value = search_value.Substring(1);
                        search_value = search_value.Substring(0, search_value.Length - 1);
                        sqlclo.AppendLine("AND a.clothingid = @search_value");
                    }
                    else if (search_value.StartsWith("#"))
                    {
                        search_value = search_value.Substring(1);
                        sqlclo.AppendLine("AND a.clothingid LIKE @search_value + '%'");
                    }
                    else if (search_value.EndsWith("#"))
                    {
                        search_value = search_value.Substring(0, search_value.Length - 1);
                        sqlclo.AppendLine("AND a.clothingid LIKE '%' + @search_value");
                    }
                    else
                    {
                        sqlclo.AppendLine("AND a.clothingid LIKE '%' + @search_value + '%'");
                    }

                    sqlclo.Execute(new { search_value = search_value });

                    filter_tm_sql = sqlclo.TableName;
                }
            }

            //主查询
            StringBuilder sqlMain = new StringBuilder();

            // The paged query always keeps depot and style, so with a per-style filter_group the
            // page holds depot-style rows that #temp then sums per style.
            sqlMain.AppendLine(@"
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
       CONVERT(VARCHAR(30), b.style_id) AS style_id,
       SUM(a.k_num) AS style_nums
FROM dbo.view_b_stock AS a
INNER JOIN dbo.b_clothing AS b ON b.id = a.clothing_id
INNER JOIN " + db_list + @" AS c ON a.depot_id = c.id
INNER JOIN (
  SELECT id FROM b_style
) AS d ON b.style_id = d.id
WHERE ISNULL(a.k_num, 0) != 0 
" + (p.Get("filter_search").AsString.Trim() != "" ? @"AND EXISTS(SELECT TOP 1 1 FROM " + filter_tm_sql + @" AS k1 WHERE k1.clothing_id = a.clothing_id)" : "") + @"
GROUP BY a.depot_id,b.style_id");

            pt.Sql = sqlMain.ToString();

            db.PageExecTempTable(pt, new { depot_id = p.Depot_Id });

            // sbSql collects #temp creation, the znums update and the final ordered SELECT into
            // one batch.
            StringBuilder sbSql = new StringBuilder();

            //汇总
            if (p.Get("filter_group").Value == "按款式")
            {
                // Per-style totals; the final else branch builds the same table, so an
                // unrecognised filter_group behaves like per style.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CONVERT(VARCHAR(30), a.style_id) AS style_id,
       MAX(b.styleid) AS styleid,
       MAX(b.s_name) AS style_name,
       MAX(b.image_url) AS image_url,
       SUM(a.style_nums) AS style_nums,
       CAST(NULL AS INT) AS znums
INTO #temp
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
GROUP BY a.style_id");
            }
            else if (p.Get("filter_group").Value == "按仓店+款式")
            {
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
       CONVERT(VARCHAR(30), a.style_id) AS style_id,
       MAX(b.depotid) AS depotid,
       MAX(b.s_name) AS depot_name,
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
	   MAX(c.image_url) AS image_url,
       SUM(a.style_nums) AS style_nums,
       CAST(NULL AS INT) AS znums
INTO #temp
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
GROUP BY a.depot_id,a.style_id");
            }
            else
            {
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CONVERT(VARCHAR(30), a.style_id) AS style_id,
       MAX(b.styleid) AS styleid,
       MAX(b.s_name) AS style_name,
       MAX(b.image_url) AS image_url,
       SUM(a.style_nums) AS style_nums,
       CAST(NULL AS INT) AS znums
INTO #temp
FROM " + pt.MainTempTable + @" AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
GROUP BY a.style_id");
            }

            // The grand total joins either the search table or b_clothing under alias b and then
            // #sty on b.style_id; both sources carry style_id, so the same join works either way.
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM b_style;

UPDATE a SET a.znums = b.znums
FROM #temp AS a
INNER JOIN (
   SELECT SUM(t1.k_num) AS znums
   FROM dbo.view_b_stock AS t1
   " + (p.Get("filter_search").AsString.Trim() != "" ? "INNER JOIN " + filter_tm_sql + @" AS b ON b.clothing_id = t1.clothing_id" : @"INNER JOIN dbo.b_clothing AS b ON b.id = t1.clothing_id") + @"
   INNER JOIN " + db_list + @" AS c ON t1.depot_id = c.id
   INNER JOIN #sty AS d ON b.style_id = d.id
) AS b ON 1 = 1");

            if (p.Get("filter_group").Value == "按款式")
            {
                sbSql.AppendLine("SELECT * FROM #temp ORDER BY styleid");
            }
            else if (p.Get("filter_group").Value == "按仓店+款式")
            {
                sbSql.AppendLine("SELECT * FROM #temp ORDER BY styleid,depotid");
            }
            else
            {
                sbSql.AppendLine("SELECT * FROM #temp ORDER BY styleid");
            }

            pt.Data = db.Query(sbSql.ToString(), new { depot_id = p.Depot_Id });

            return pt;
        }

        /// <summary>
        /// Returns SKU-level stock of one style, the request's style_id, across the in-scope depots
        /// with list price x_price, dj_price from the current depot's d_type 1 follow-price rows,
        /// and tj_price from d_type 2 rows whose begdate to enddate range includes the current
        /// time. Unlike the paged methods, a blank Depot_Id does not throw here.
        /// </summary>
        public DbArray QueryCashierStockSubInfoByStyle(DbBase db, CloudParamEntity p)
        {
            string db_list = "power_dpt";

            bool isEmbyid = p.Get("byemp").ToBool();
            if (isEmbyid)
            {
                db_list = "power_dptemp_";
            }

            db_list = db_list + p.UserId;

            string db_dpt_list = "";

            SqlBuilderEntity sqlwh = new SqlBuilderEntity(db);

            // Scope flags in the same order as QueryCashierStockInfo; the single-depot fallback
            // binds p.Depot_Id without first checking it is set.
            if (p.Get("filter_single_style").ToBool())
            {
                sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.d_type NOT IN (0, 1, 80, 81, 90, 91)");
            }
            else
            {
                if (p.Get("filter_store").ToBool())
                {
                    sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + db_list + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type IN (0, 1)");
                }
                else if (p.Get("filter_depot").ToBool())
                {
                    sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + db_list + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type NOT IN (0, 1, 80, 81, 90, 91)");
                }
                else if (p.Get("filter_store_all").ToBool())
                {
                    sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + db_list + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1");
                }
                else
                {
                    sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.id = @depot_id");
                }
            }

            // sqlwh's result names the depot scope table, kept as db_dpt_list; db_list here holds
            // the permission table name instead.
            sqlwh.Execute(new { depot_id = p.Depot_Id });

            db_dpt_list = sqlwh.TableName;

            //筛选款式
            string tb_sty = "power_sty";
            if (isEmbyid)
            {
                tb_sty = "power_styemp_";
            }

            tb_sty = tb_sty + p.UserId;

            StringBuilder sbFilter = new StringBuilder();

            // The search becomes text in sbFilter that is appended to the #temp_cloth WHERE
            // clause, so it must use that query's aliases: a for b_clothing, b for b_style, h for
            // b_clothingsub.
            string search_value = p.Get("filter_search").Value.Trim();
            bool is_price = p.Get("is_price_search").AsBoolean;

            if (search_value != "")
            {
                if (is_price)
                {
                    double f;
                    if (!double.TryParse(search_value.ToString().Trim(), out f))
                    {
                        throw new Exception("当前筛选值不是数值类型！");
                    }

                    SqlBuilderEntity sqlclo = new SqlBuilderEntity(db);

                    // Price search: style and color pairs whose effective d_type 1 price at the
                    // current depot equals the value, limited to in-scope depots and permitted
                    // styles, expanded to every SKU of those pairs and applied as an IN filter on
                    // a.id.
                    sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + CloudHelper.PowerDB() + ".dbo." + tb_sty + @" WHERE selection=1 AND access = 1;

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,b.color_id
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
INNER JOIN #sty AS d ON b.style_id = d.id
WHERE a.d_type = 1 AND a.depot_id = @depot_id AND CAST(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END AS FLOAT) = '" + search_value.ToString().Trim() + @"'
GROUP BY a.style_id,b.color_id

SELECT a.id AS clothing_id
INTO @@temptable
FROM dbo.b_clothing AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
                    sqlclo.Execute(new { depot_id = p.Depot_Id });

                    string filter_price_sql = sqlclo.TableName;

                    sbFilter.AppendLine(@"AND a.id IN (SELECT clothing_id FROM " + filter_price_sql + ")");
                }
                else
                {
                    //1:做款, 根据款号 或 货号搜索  语助促发起的 用货号搜, 自己做款的用款号搜
                    if (p.Get("filter_single_style").ToBool() || p.Get("by_tmid_search").ToBool())
                    {
                        // Exact match on style code or tmid; search_value is bound unchanged.
                        sbFilter.AppendLine("AND (b.styleid = @search_value OR h.tmid = @search_value)");
                    }
                    else
                    {
                        // The # markers are stripped from search_value before it is bound, so the
                        // parameter sent at Query is the inner text: #AB# binds AB.
                        if (search_value.StartsWith("#") && search_value.EndsWith("#") && search_value.Length > 1)
                        {
                            search_value = search_value.Substring(1);
                            search_value = search_value.Substring(0, search_value.Length - 1);
                            sbFilter.AppendLine("AND h.tmid = @search_value");
                        }
                        else if (search_value.StartsWith("#"))
                        {
                            search_value = search_value.Substring(1);
                            sbFilter.AppendLine("AND h.tmid LIKE @search_value + '%'");
                        }
                        else if (search_value.EndsWith("#"))
                        {
                            search_value = search_value.Substring(0, search_value.Length - 1);
                            sbFilter.AppendLine("AND h.tmid LIKE '%' + @search_value");
                        }
                        else
                        {
                            sbFilter.AppendLine("AND h.tmid LIKE '%' + @search_value + '%'");
                        }
                    }
                }
            }
            else
            {
                //做款
                if (p.Get("filter_single_style").ToBool())
                {
                    // In single-style mode with no search the same exact-match filter is added,
                    // bound to the empty search_value.
                    sbFilter.AppendLine("AND (b.styleid = @search_value OR h.tmid = @search_value)");
                }
            }

            StringBuilder sbSql = new StringBuilder();

            // #temp_cloth holds one row per SKU of the chosen style that passes the filter; the
            // join to b_clothingsub can yield several rows per SKU, and GROUP BY a.id with MAX
            // folds them back to one, while SKUs with no b_clothingsub row are left out.
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,
       MAX(a.style_id) style_id,
       MAX(a.color_id) color_id,
       MAX(a.size_id) size_id,
	   MAX(a.clothingid) clothingid,
	   MAX(b.styleid) styleid,
	   MAX(b.s_name) AS style_name,
	   MAX(c.colorid) colorid,
	   MAX(c.colorname) AS color_name,
	   MAX(d.sizeid) sizeid,
	   MAX(d.showorder) showorder,
	   MAX(b.x_price) x_price
INTO #temp_cloth
FROM dbo.b_clothing AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN dbo.b_color AS c ON a.color_id = c.id
INNER JOIN dbo.b_size AS d ON a.size_id = d.id
INNER JOIN dbo.b_clothingsub AS h ON a.id = h.code
WHERE 1 = 1 AND b.id = @sel_style_id " + sbFilter + @"
GROUP BY a.id");

            // Branch order matters: the per-style literal is tested before filter_store_all, so a
            // per-style request keeps the summed layout even when filter_store_all is set.
            if (p.Get("filter_group").Value == "按款式")
            {
                // Per-style layout: stock summed over all in-scope depots per style, color and
                // size. Prices are stored as text in VARCHAR(100) columns that start as empty
                // strings, so a color without a matching follow-price row keeps '' rather than
                // NULL.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT CONVERT(VARCHAR(30), b.style_id) AS style_id,
	   CONVERT(VARCHAR(30), b.color_id) AS color_id,
	   CONVERT(VARCHAR(30), b.size_id) AS size_id,
	   MAX(b.clothingid) AS clothingid,
       MAX(b.styleid) AS styleid,
       MAX(b.style_name) AS style_name,
       MAX(b.colorid) AS colorid,
       MAX(b.color_name) AS color_name,
       MAX(b.showorder) AS showorder,
       MAX(b.sizeid) AS sizeid,
       SUM(a.k_num) AS k_num,
       MAX(b.x_price) AS x_price,
       CAST('' AS VARCHAR(100)) AS dj_price,
       CAST('' AS VARCHAR(100)) AS tj_price
INTO #temp_data
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE ISNULL(a.k_num, 0) != 0
GROUP BY b.style_id,b.color_id,b.size_id

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 1 AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_data AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_follow_tj') <> 0 DROP TABLE #temp_follow_tj
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS tj_price
INTO #temp_follow_tj
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 2 AND GETDATE() BETWEEN a.begdate AND a.enddate AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.tj_price = b.tj_price
FROM #temp_data AS a
INNER JOIN #temp_follow_tj AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
            }
            else if (p.Get("filter_store_all").ToBool())
            {
                // Layout for filter_store_all: stock rows are limited to sel_depot_id and kept as
                // individual view rows with depot_id, without summing.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
       CONVERT(VARCHAR(30), b.style_id) AS style_id,
	   CONVERT(VARCHAR(30), b.color_id) AS color_id,
	   b.clothingid,
       b.styleid,
       b.style_name,
       b.colorid,
       b.color_name,
       b.showorder,
       b.sizeid,
       a.k_num,
       b.x_price,
       CAST('' AS VARCHAR(100)) AS dj_price,
       CAST('' AS VARCHAR(100)) AS tj_price
INTO #temp_data
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE ISNULL(a.k_num, 0) != 0 AND a.depot_id = @sel_depot_id

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.depot_id,a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 1 AND a.depot_id = @depot_id
GROUP BY a.depot_id,a.style_id,a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_data AS a
INNER JOIN #temp_follow AS b ON a.depot_id = b.depot_id AND a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_follow_tj') <> 0 DROP TABLE #temp_follow_tj
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS tj_price
INTO #temp_follow_tj
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 2 AND GETDATE() BETWEEN a.begdate AND a.enddate AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.tj_price = b.tj_price
FROM #temp_data AS a
INNER JOIN #temp_follow_tj AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
            }
            else if (p.Get("filter_group").Value == "按仓店+款式")
            {
                // Depot-plus-style layout: stock rows of sel_depot_id only, with dj_price and
                // tj_price matched by style and color from the current depot's rows.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
       CONVERT(VARCHAR(30), b.style_id) AS style_id,
	   CONVERT(VARCHAR(30), b.color_id) AS color_id,
	   b.clothingid,
       b.styleid,
       b.style_name,
       b.colorid,
       b.color_name,
       b.showorder,
       b.sizeid,
       a.k_num,
       b.x_price,
       CAST('' AS VARCHAR(100)) AS dj_price,
       CAST('' AS VARCHAR(100)) AS tj_price
INTO #temp_data
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE ISNULL(a.k_num, 0) != 0 AND a.depot_id = @sel_depot_id

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 1 AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_data AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_follow_tj') <> 0 DROP TABLE #temp_follow_tj
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS tj_price
INTO #temp_follow_tj
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 2 AND GETDATE() BETWEEN a.begdate AND a.enddate AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.tj_price = b.tj_price
FROM #temp_data AS a
INNER JOIN #temp_follow_tj AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
            }
            else
            {
                // Fallback layout, the same as the per-style one.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT CONVERT(VARCHAR(30), b.style_id) AS style_id,
	   CONVERT(VARCHAR(30), b.color_id) AS color_id,
	   CONVERT(VARCHAR(30), b.size_id) AS size_id,
	   MAX(b.clothingid) AS clothingid,
       MAX(b.styleid) AS styleid,
       MAX(b.style_name) AS style_name,
       MAX(b.colorid) AS colorid,
       MAX(b.color_name) AS color_name,
       MAX(b.showorder) AS showorder,
       MAX(b.sizeid) AS sizeid,
       SUM(a.k_num) AS k_num,
       MAX(b.x_price) AS x_price,
       CAST('' AS VARCHAR(100)) AS dj_price,
       CAST('' AS VARCHAR(100)) AS tj_price
INTO #temp_data
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE ISNULL(a.k_num, 0) != 0
GROUP BY b.style_id,b.color_id,b.size_id

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 1 AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_data AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_follow_tj') <> 0 DROP TABLE #temp_follow_tj
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS tj_price
INTO #temp_follow_tj
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 2 AND GETDATE() BETWEEN a.begdate AND a.enddate AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.tj_price = b.tj_price
FROM #temp_data AS a
INNER JOIN #temp_follow_tj AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
            }

            // Every branch ends in #temp_data, so one final SELECT serves all of them; the columns
            // differ by branch, with size_id in the summed layouts and depot_id in the per-depot
            // ones.
            sbSql.AppendLine("SELECT * FROM #temp_data");

            // sel_depot_id and sel_style_id come from the request's depot_id and style_id values,
            // while depot_id is the caller's own depot used for the price lookups.
            DbArray dt = db.Query(sbSql.ToString(), new { depot_id = p.Depot_Id, sel_depot_id = p.Get("depot_id").Value, sel_style_id = p.Get("style_id").Value, search_value = search_value });

            return dt;
        }

        /// <summary>
        /// Variant of QueryCashierStockSubInfoByStyle without permission tables and without
        /// tj_price: depots come from b_depot's own flags, every style qualifies, searches match
        /// clothingid, and dj_price comes from d_type 1 rows at in-scope depots, or at sel_depot_id
        /// in the filter_store_all layout.
        /// </summary>
        public DbArray QueryCashierStockSubInfoByStyle_YXPY(DbBase db, CloudParamEntity p)
        {
            string db_list = "power_dpt";

            bool isEmbyid = p.Get("byemp").ToBool();
            if (isEmbyid)
            {
                db_list = "power_dptemp_";
            }

            db_list = db_list + p.UserId;

            string db_dpt_list = "";

            SqlBuilderEntity sqlwh = new SqlBuilderEntity(db);

            // Scope flags are tried in the same order as the other variant, with no single-style
            // branch and no blank-depot check.
            if (p.Get("filter_store").ToBool())
            {
                sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type IN (0, 1)");
            }
            else if (p.Get("filter_depot").ToBool())
            {
                sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type NOT IN (0, 1, 80, 81, 90, 91)");
            }
            else if (p.Get("filter_store_all").ToBool())
            {
                sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1");
            }
            else
            {
                sqlwh.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.id = @depot_id");
            }

            sqlwh.Execute(new { depot_id = p.Depot_Id });

            db_dpt_list = sqlwh.TableName;

            //筛选款式
            string tb_sty = "power_sty";
            if (isEmbyid)
            {
                tb_sty = "power_styemp_";
            }

            tb_sty = tb_sty + p.UserId;

            StringBuilder sbFilter = new StringBuilder();

            string search_value = p.Get("filter_search").Value.Trim();
            bool is_price = p.Get("is_price_search").AsBoolean;

            if (search_value != "")
            {
                if (is_price)
                {
                    double f;
                    if (!double.TryParse(search_value.ToString().Trim(), out f))
                    {
                        throw new Exception("当前筛选值不是数值类型！");
                    }

                    SqlBuilderEntity sqlclo = new SqlBuilderEntity(db);

                    // Price search as in the other variant, but matching at any in-scope depot
                    // instead of only the current one.
                    sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM b_style;

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,b.color_id
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
INNER JOIN #sty AS d ON b.style_id = d.id
WHERE a.d_type = 1 AND CAST(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END AS FLOAT) = '" + search_value.ToString().Trim() + @"'
GROUP BY a.style_id,b.color_id

SELECT a.id AS clothing_id
INTO @@temptable
FROM dbo.b_clothing AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
                    sqlclo.Execute(new { });

                    string filter_price_sql = sqlclo.TableName;

                    sbFilter.AppendLine(@"AND a.id IN (SELECT clothing_id FROM " + filter_price_sql + ")");
                }
                else
                {
                    // The same # anchoring on clothingid; the stripped text is what gets bound as
                    // @search_value.
                    if (search_value.StartsWith("#") && search_value.EndsWith("#") && search_value.Length > 1)
                    {
                        search_value = search_value.Substring(1);
                        search_value = search_value.Substring(0, search_value.Length - 1);
                        sbFilter.AppendLine("AND a.clothingid = @search_value");
                    }
                    else if (search_value.StartsWith("#"))
                    {
                        search_value = search_value.Substring(1);
                        sbFilter.AppendLine("AND a.clothingid LIKE @search_value + '%'");
                    }
                    else if (search_value.EndsWith("#"))
                    {
                        search_value = search_value.Substring(0, search_value.Length - 1);
                        sbFilter.AppendLine("AND a.clothingid LIKE '%' + @search_value");
                    }
                    else
                    {
                        sbFilter.AppendLine("AND a.clothingid LIKE '%' + @search_value + '%'");
                    }
                }
            }

            StringBuilder sbSql = new StringBuilder();

            // #temp_cloth has one row per SKU directly here, since no b_clothingsub join can
            // multiply rows.
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM b_style;

IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,
       a.style_id,
       a.color_id,
       a.size_id,
	   a.clothingid,
	   b.styleid,
	   b.s_name AS style_name,
	   c.colorid,
	   c.colorname AS color_name,
	   d.sizeid,
	   d.showorder,
	   b.x_price
INTO #temp_cloth
FROM dbo.b_clothing AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN dbo.b_color AS c ON a.color_id = c.id
INNER JOIN dbo.b_size AS d ON a.size_id = d.id
INNER JOIN #sty AS e ON b.id = e.id
WHERE 1 = 1 AND b.id = @sel_style_id " + sbFilter.ToString());

            if (p.Get("filter_group").Value == "按款式")
            {
                // The per-style layout keeps each stock row instead of summing, so a SKU held in
                // several depots appears once per depot with no depot column.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT CONVERT(VARCHAR(30), b.style_id) AS style_id,
	   CONVERT(VARCHAR(30), b.color_id) AS color_id,
	   b.clothingid,
       b.styleid,
       b.style_name,
       b.colorid,
       b.color_name,
       b.showorder,
       b.sizeid,
       a.k_num,
       CAST('' AS VARCHAR(100)) AS dj_price
INTO #temp_data
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE ISNULL(a.k_num, 0) != 0

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE a.d_type = 1
GROUP BY a.style_id,a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_data AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
            }
            else if (p.Get("filter_store_all").ToBool())
            {
                // For filter_store_all both the stock and the prices come from sel_depot_id and
                // are matched per depot.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
       CONVERT(VARCHAR(30), b.style_id) AS style_id,
	   CONVERT(VARCHAR(30), b.color_id) AS color_id,
	   b.clothingid,
       b.styleid,
       b.style_name,
       b.colorid,
       b.color_name,
       b.showorder,
       b.sizeid,
       a.k_num,
       CAST('' AS VARCHAR(100)) AS dj_price
INTO #temp_data
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE ISNULL(a.k_num, 0) != 0 AND a.depot_id = @sel_depot_id

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.depot_id,a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE a.d_type = 1 AND a.depot_id = @sel_depot_id
GROUP BY a.depot_id,a.style_id,a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_data AS a
INNER JOIN #temp_follow AS b ON a.depot_id = b.depot_id AND a.style_id = b.style_id AND a.color_id = b.color_id ");
            }
            else
            {
                // Fallback layout, the same as the per-style one.
                sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT CONVERT(VARCHAR(30), b.style_id) AS style_id,
	   CONVERT(VARCHAR(30), b.color_id) AS color_id,
	   b.clothingid,
       b.styleid,
       b.style_name,
       b.colorid,
       b.color_name,
       b.showorder,
       b.sizeid,
       a.k_num,
       CAST('' AS VARCHAR(100)) AS dj_price
INTO #temp_data
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE ISNULL(a.k_num, 0) != 0

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN " + db_dpt_list + @" AS c ON a.depot_id = c.id
WHERE a.d_type = 1
GROUP BY a.style_id,a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_data AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
            }

            sbSql.AppendLine("SELECT * FROM #temp_data");

            DbArray dt = db.Query(sbSql.ToString(), new { depot_id = p.Depot_Id, sel_depot_id = p.Get("depot_id").Value, sel_style_id = p.Get("style_id").Value, search_value = search_value });

            return dt;
        }

        /// <summary>
        /// Builds a depot-by-size grid for one style and color: stock summed per depot and size,
        /// pivoted so each size code becomes a column, plus nums_total, then paged by PageQuery.
        /// When the summed stock holds no size at all, pt is returned without SQL or data set by
        /// this call.
        /// </summary>
        public DbPageTable QueryCashierStockSubInfoByDepotStyle(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            bool isEmbyid = p.Get("byemp").ToBool();
            string db_list = "";

            string tb_dpt = "power_dpt";
            if (isEmbyid)
            {
                tb_dpt = "power_dptemp_";
            }

            tb_dpt = tb_dpt + p.UserId;

            SqlBuilderEntity sqldpt = new SqlBuilderEntity(db);

            if (p.Get("filter_single_style").ToBool())
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.d_type NOT IN (0, 1, 80, 81, 90, 91)");
            }
            else
            {
                if (p.Get("filter_store").ToBool())
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type IN (0, 1)");
                }
                else if (p.Get("filter_depot").ToBool())
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1 AND k2.d_type NOT IN (0, 1, 80, 81, 90, 91)");
                }
                else if (p.Get("filter_store_all").ToBool())
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.selection = 1 AND k1.access = 1");
                }
                else
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.id = @depot_id");

                    if (string.IsNullOrWhiteSpace(p.Depot_Id))
                    {
                        throw new Exception("店铺编号不允许为空！");
                    }
                }
            }

            sqldpt.Execute(new { depot_id = p.Depot_Id });

            db_list = sqldpt.TableName;

            //筛选款式
            SqlBuilderEntity sqlclo = new SqlBuilderEntity(db);
            // Clothing rows of the chosen style and color, one row per clothing id, used as the
            // EXISTS filter of the main query.
            sqlclo.Sql.AppendLine(@"
SELECT a.id AS clothing_id,MAX(a.style_id) AS style_id
INTO @@temptable
FROM dbo.b_clothing AS a
WHERE a.style_id = @style_id AND a.color_id = @color_id
GROUP BY a.id");
            sqlclo.Execute(new { style_id = p.Get("style_id").Value, color_id = p.Get("color_id").Value });

            string filter_tm_sql = sqlclo.TableName;

            //主查询
            SqlBuilderEntity sqlMain = new SqlBuilderEntity(db);
            // Sums nonzero stock per depot and size id, carrying the size code sizeid that becomes
            // the pivot column name.
            sqlMain.Sql.AppendLine(@"
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
	   CONVERT(VARCHAR(30), b.size_id) AS size_id,
	   MAX(c.sizeid) AS sizeid,
	   SUM(a.k_num) AS k_num
INTO @@temptable
FROM dbo.view_b_stock AS a
INNER JOIN dbo.b_clothing AS b ON b.id = a.clothing_id
INNER JOIN dbo.b_size AS c ON b.size_id = c.id
INNER JOIN " + db_list + @" AS d ON a.depot_id = d.id
WHERE ISNULL(a.k_num, 0) != 0  
AND EXISTS(SELECT TOP 1 1 FROM " + filter_tm_sql + @" AS k1 WHERE k1.clothing_id = a.clothing_id)
GROUP BY a.depot_id,b.size_id");
            sqlMain.Execute(new { style_id = p.Get("style_id").Value, color_id = p.Get("color_id").Value });

            string temp1 = sqlMain.TableName;

            StringBuilder sqlSize = new StringBuilder();
            sqlSize.AppendLine(@"
SELECT a.sizeid
FROM " + temp1 + @" AS a
GROUP BY a.sizeid");
            // The distinct size codes in the summed stock decide the pivot columns; the bound
            // parameters are not referenced by this text.
            DbArray dt_size = db.Query(sqlSize.ToString(), new { style_id = p.Get("style_id").Value, color_id = p.Get("color_id").Value });

            if (dt_size.Count > 0)
            {
                StringBuilder sbSizeSum = new StringBuilder();
                StringBuilder sbSizeid = new StringBuilder();
                StringBuilder sbSizeSqlSumField = new StringBuilder();

                // The first size gets no leading comma or plus. With sizes S and M the pieces
                // become SUM([S]) AS [S],SUM([M]) AS [M], the IN list [S],[M] and nums_total
                // SUM([S]) + SUM([M]). Brackets let size codes that are numbers or contain spaces
                // serve as column names.
                foreach (var item in dt_size)
                {
                    if (dt_size.IndexOf(item) == 0)
                    {
                        sbSizeSum.AppendLine("SUM([" + item.GetString("sizeid") + "]) AS [" + item.GetString("sizeid") + "]");
                        sbSizeid.AppendLine("[" + item.GetString("sizeid") + "]");
                        sbSizeSqlSumField.AppendLine("SUM([" + item.GetString("sizeid") + "])");
                    }
                    else
                    {
                        sbSizeSum.AppendLine(",SUM([" + item.GetString("sizeid") + "]) AS [" + item.GetString("sizeid") + "]");
                        sbSizeid.AppendLine(",[" + item.GetString("sizeid") + "]");
                        sbSizeSqlSumField.AppendLine("+ SUM([" + item.GetString("sizeid") + "])");
                    }
                }

                StringBuilder sbPagerSQL = new StringBuilder();
                // PIVOT over the join with b_depot keeps every b_depot column as a grouping
                // column, and GROUP BY depotid then adds those rows into one line per depot code.
                sbPagerSQL.AppendLine(@"
SELECT tt.depotid,MAX(tt.s_name) AS depot_name," + sbSizeSum.ToString() + "," + sbSizeSqlSumField.ToString() + @" AS nums_total
FROM " + temp1 + @" AS aa
INNER JOIN dbo.b_depot AS bb ON aa.depot_id = bb.id
PIVOT(SUM(aa.k_num) FOR aa.sizeid IN(" + sbSizeid.ToString() + @")) AS tt
GROUP BY tt.depotid");

                // pt gets the text, and PageQuery's result replaces pt, so the caller must use the
                // returned object.
                pt.Sql = sbPagerSQL.ToString();

                //返回分页信息
                pt = db.PageQuery(pt, new { });
            }

            return pt;
        }

        /// <summary>
        /// Returns one object of style attributes plus derived fields: brand name, first and last
        /// confirmed in-depot dates with the days since the first, and supplier code and name only
        /// when power_supp is true. Placeholder columns are created typed in the SELECT INTO so the
        /// later UPDATEs have columns to write into.
        /// </summary>
        public DbObject GetStyleInfoMain(DbBase db, string style_id, bool power_supp, CloudParamEntity p)
        {
            var sbSql = new StringBuilder();

            // CAST('' AS INT) yields 0, so indpt_date starts at 0 while the text placeholders
            // start as ''. MIN and MAX without GROUP BY always return one row, NULL when the style
            // was never received, so that UPDATE still matches and sets the date fields to NULL. A
            // first receipt ten days ago gives indpt_date 10.
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT a.styleid,
	   a.s_name AS style_name,
	   a.helpid,
       a.st_year,
       a.st_month,
       a.st_dl,
       a.st_xl,
       a.st_cloth,
       a.st_xz,
       a.st_type,
       a.st_sex,
       a.st_pitch,
       a.st_patern,
       a.st_bd,
       a.st_selltype,
       a.st_form,
       a.st_stylist,
       a.st_price,
	   CAST(a.j_price AS NUMERIC(18,2)) AS j_price,
       CAST(a.x_price AS NUMERIC(18,2)) AS x_price,
       CAST(a.pj_price AS NUMERIC(18,2)) AS pj_price,
       CAST(a.px_price AS NUMERIC(18,2)) AS px_price,
	   CAST(a.j_cost AS NUMERIC(18,2)) AS j_cost,
       CAST(a.h_cost AS NUMERIC(18,2)) AS h_cost,
       a.unit,
       a.comment,
       a.style_label,
       a.st_material,
       a.st_style,
       a.st_template,
       a.st_collar,
       a.st_element,
       a.st_colour,
       a.st_clothlen,
       a.st_outside,
       a.st_thickness,
       a.st_dh_month,
       a.st_dh_type,
       a.st_dh_date,
       a.st_attribute,
       a.st_color_system,
       a.st_color_block,
       a.st_buyer,
       a.st_wl,
       a.st_ages,
       a.st_mbtype,
       a.st_sell_label,
       a.oldstyleid,
       a.st_produces,
       a.st_no_back,
       a.st_weight,
       a.by_sync,
       a.by_notbi_sync,
       a.st_htdate,
       ec_next_set,
       stock_share_flag,
       k_price,
	   shut_py,
	   st_deser,
       @style_id AS style_id,
       a.brand_id,
       a.supplier_id,
       CAST('' AS VARCHAR(100)) AS brand_name,
       CAST('' AS INT) AS indpt_date,
       CAST('' AS VARCHAR(10)) AS first_date,
       CAST('' AS VARCHAR(10)) AS last_date,
       CAST('' AS VARCHAR(100)) AS supplierid,
       CAST('' AS VARCHAR(200)) AS supplier_name,
       ISNULL(a.image_url, '') AS image_url
INTO #temp
FROM dbo.b_style AS a
WHERE a.id = @style_id

--品牌
UPDATE a SET a.brand_name = b.name
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.brand_id = b.id

--首采, 未采
UPDATE a SET a.first_date = CONVERT(VARCHAR(10),b.first_date,120), a.last_date = CONVERT(VARCHAR(10),b.last_date,120), a.indpt_date = DATEDIFF(DAY, b.first_date, GETDATE())
FROM #temp AS a
INNER JOIN(
    SELECT TOP 1 @style_id AS style_id, MIN(t1.sure_date) AS first_date, MAX(t1.sure_date) AS last_date
    FROM dbo.u_indepot AS t1
    INNER JOIN dbo.u_indepotsub AS t2 ON t1.id = t2.code
    INNER JOIN dbo.b_clothing AS t3 ON t2.clothing_id = t3.id
    WHERE t3.style_id = @style_id AND t1.sure = 1
) AS b ON a.style_id = b.style_id");

            // Supplier fields stay '' unless power_supp is true.
            if (power_supp)
            {
                sbSql.AppendLine("----供应商\r\nUPDATE a SET a.supplierid = b.supplierid, a.supplier_name = b.s_name\r\nFROM #temp AS a\r\nINNER JOIN dbo.b_supplier AS b ON a.supplier_id = b.id");
            }

            sbSql.AppendLine("SELECT TOP 1 * FROM #temp");

            var dtobj = db.QueryItem(sbSql.ToString(), new { style_id = style_id });

            return dtobj;
        }

        //以颜色和款式汇总
        public DbPageTable GetStyleColorDptStockInfoMain(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            // Builds the depot-by-size stock grid for one style and color under a stock-state
            // filter and returns every depot in pt.Data rather than a page. Scope rules differ
            // from the cashier methods: permission rows need only access = 1, the excluded d_type
            // list is longer, and byemp with filter_depot takes every depot whose states is not 0.
            bool isEmbyid = p.Get("byemp").ToBool();

            string db_list = "";

            string tb_dpt = "power_dpt";
            if (isEmbyid)
            {
                tb_dpt = "power_dptemp_";
            }

            tb_dpt = tb_dpt + p.UserId;

            SqlBuilderEntity sqldpt = new SqlBuilderEntity(db);

            if (p.Get("filter_store").ToBool())
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1 AND k2.d_type IN (0, 1)");
            }
            else if (p.Get("filter_depot").ToBool())
            {
                //开卡点单权限(由于是已上架商品, 强制使全部店铺权限)
                if (p.Get("byemp").ToBool())
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.states != 0 AND k1.d_type NOT IN (0, 1, 80, 81, 90, 91, 92, 93)");
                }
                else
                {
                    sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1 AND k2.d_type NOT IN (0, 1, 80, 81, 90, 91, 92, 93)");
                }
            }
            else if (p.Get("filter_store_all").ToBool())
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + CloudHelper.PowerDB() + ".dbo." + tb_dpt + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1");
            }
            else
            {
                sqldpt.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM b_depot AS k1
WHERE k1.id = @depot_id");

                if (string.IsNullOrWhiteSpace(p.Depot_Id))
                {
                    throw new Exception("店铺编号不允许为空！");
                }
            }

            // Depot_Id is bound in every branch; a blank value in the single-depot branch has
            // already thrown.
            sqldpt.Execute(new { depot_id = p.Depot_Id });

            db_list = sqldpt.TableName;

            //筛选款式
            string filter_tm_sql = "";

            SqlBuilderEntity sqlclo = new SqlBuilderEntity(db);

            // SKUs of the style and color that have at least one b_clothingsub row; MAX carries
            // style, color and size so the main query can join sizes without reading b_clothing
            // again. The depot_id bound at Execute is not referenced.
            sqlclo.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#cloth')<>0 DROP TABLE #cloth;
SELECT b.id AS clothing_id
INTO #cloth
FROM b_clothingsub AS a
INNER JOIN dbo.b_clothing AS b ON a.code = b.id
WHERE b.style_id = @style_id AND b.color_id = @color_id

SELECT a.id AS clothing_id,MAX(a.style_id) AS style_id,MAX(a.color_id) AS color_id,MAX(a.size_id) AS size_id
INTO @@temptable
FROM dbo.b_clothing AS a
INNER JOIN #cloth AS d ON a.id = d.clothing_id
WHERE 1 = 1
GROUP BY a.id");
            sqlclo.Execute(new { depot_id = p.Depot_Id, style_id = p.Get("style_id").Value, color_id = p.Get("color_id").Value });

            filter_tm_sql = sqlclo.TableName;

            //筛选库存
            string filter_stock_states = p.Get("by_stock_states").Value;
            string filter_stock_sql = "";
            // Three literal stock states map to filters, and any other value adds none. Because
            // view_b_stock is joined, the zero-stock state finds only SKUs that have a view row
            // whose k_num is zero or NULL.
            if (filter_stock_states == "全部")
            {
                filter_stock_sql = "";
            }
            else if (filter_stock_states == "库存不为0")
            {
                filter_stock_sql = "AND ISNULL(a.k_num, 0) != 0";
            }
            else if (filter_stock_states == "库存为0")
            {
                filter_stock_sql = "AND ISNULL(a.k_num, 0) = 0";
            }

            //主查询
            SqlBuilderEntity sqlMain = new SqlBuilderEntity(db);

            // Groups by depot and size code sizeid, converted to text, so two size ids sharing a
            // code merge into one column.
            sqlMain.Sql.AppendLine(@"
SELECT CONVERT(VARCHAR(30), a.depot_id) AS depot_id,
       CONVERT(VARCHAR(30), b.sizeid) AS sizeid,
       SUM(a.k_num) AS k_num
INTO @@temptable
FROM dbo.view_b_stock AS a
INNER JOIN " + db_list + @" AS t1 ON a.depot_id = t1.id
INNER JOIN " + filter_tm_sql + @" AS t2 ON a.clothing_id = t2.clothing_id
INNER JOIN b_size AS b ON t2.size_id = b.id
WHERE 1 = 1 " + filter_stock_sql + @"
GROUP BY a.depot_id,b.sizeid");
            sqlMain.Execute(new { depot_id = p.Depot_Id, style_id = p.Get("style_id").Value, color_id = p.Get("color_id").Value });

            string temp1 = sqlMain.TableName;

            //尺码列
            if (db.ExistsSql("SELECT TOP 1 1 FROM " + db_list + " AS a") && db.ExistsSql("SELECT TOP 1 1 FROM " + filter_tm_sql + " AS a"))
            {
                StringBuilder sbOutputField = new StringBuilder();
                StringBuilder sbInField = new StringBuilder();
                StringBuilder sbOutInfoField = new StringBuilder();
                StringBuilder sbSizeField = new StringBuilder();
                StringBuilder sbFieldTotal = new StringBuilder();
                StringBuilder sbSizeSqlSumField = new StringBuilder();
                var dat_size = db.Query("SELECT a.sizeid FROM " + temp1 + " AS a GROUP BY a.sizeid");

                if (dat_size.Count > 0)
                {
                    // Each size code becomes a bracketed column; with S and M the IN list reads
                    // [S],[M] once TrimStart removes the first comma.
                    foreach (var item in dat_size)
                    {
                        sbSizeField.Append(",[" + item.GetString("sizeid") + "]");
                    }

                    string sbOutInfoFieldTotal = "";
                    sbOutInfoFieldTotal = ",SUM(";
                    // stock_total is built as SUM(ISNULL([S], 0) +ISNULL([M], 0) + and TrimEnd
                    // removes the last plus, so a missing size counts as zero: a depot holding 3
                    // of S and none of M totals 3.
                    foreach (var item in dat_size)
                    {
                        sbOutputField.Append(",[" + item.GetString("sizeid") + "] INT");
                        sbInField.Append(",[" + item.GetString("sizeid") + "]");
                        sbOutInfoField.Append(",[" + item.GetString("sizeid") + "] AS [" + item.GetString("sizeid") + "]");
                        sbFieldTotal.Append(",SUM([" + item.GetString("sizeid") + "]) AS [" + item.GetString("sizeid") + "]");
                        sbOutInfoFieldTotal = sbOutInfoFieldTotal + "ISNULL([" + item.GetString("sizeid") + "], 0) +";
                    }

                    sbSizeSqlSumField.Append(sbOutInfoFieldTotal.TrimEnd('+') + ") AS stock_total");

                    StringBuilder sbSql = new StringBuilder();

                    // PIVOT turns each depot's size rows into one row, the outer GROUP BY adds any
                    // rows left per depot, and the result is sorted by depot code then depot name.
                    sbSql.AppendLine(@"
SELECT t1.depot_id,MAX(t2.depotid) AS depotid,MAX(t2.s_name) AS depot_name " + sbFieldTotal.ToString() + @" " + sbSizeSqlSumField.ToString() + @"
FROM
(
    SELECT depot_id " + sbOutInfoField.ToString() + @"
    FROM " + temp1 + @" a
    PIVOT(SUM(k_num) FOR sizeid IN (" + sbSizeField.ToString().TrimStart(',') + @")) AS t1
) AS t1
INNER JOIN b_depot AS t2 ON t1.depot_id = t2.id
GROUP BY t1.depot_id
ORDER BY MAX(t2.depotid),MAX(t2.s_name);");
                    // Both pt.Sql and pt.Data are set; Data comes from a plain Query of that text,
                    // so every depot is returned without paging.
                    pt.Sql = sbSql.ToString();
                    pt.Data = db.Query(sbSql.ToString(), new { depot_id = p.Depot_Id, style_id = p.Get("style_id").Value, color_id = p.Get("color_id").Value });
                }
            }

            return pt;
        }

        /// <summary>
        /// Returns one row of retail and stock figures for depot_id on the day filter_date names:
        /// that day's sales and returns, month-to-date sales, per-form-type stock movements,
        /// opening stock, and closing stock at the day's end and as of today. filter_date must be
        /// date text SQL Server can convert.
        /// </summary>
        public DbObject GetSalesMoreAnalysisData(DbBase db, string depot_id, string filter_date)
        {
            // The day window runs from @filter_js_begdate, the date part of @filter_date at
            // midnight, to @filter_date at 23:59:59.887. Lines with positive nums fill
            // #temp_retail and lines with negative nums fill #temp_retail_out; #temp_retail_total
            // adds both, so retail_znums is net of returns while number counts only receipts with
            // a sale line. retail_yhsums is the list amount minus the sold amount.
            var sbSql = new StringBuilder();

            // cus_price is the sold amount over receipts and unit_price the sold amount over net
            // pieces, each stored in an INT variable so the fraction is cut: 1000.5 over 3
            // receipts gives 333. Movement variables sum nums per listed formtype set; qc_stock
            // sums io_type × nums in b_stock_total before the day, qm_stock adds the day's signed
            // movement, and qm_sj_stock adds movement through the end of today. ISNULL turns every
            // missing figure into 0.
            sbSql.AppendLine(@"
DECLARE @filter_js_begdate DATETIME
SET @filter_js_begdate = CONVERT(VARCHAR(10), @filter_date, 126) + ' 00:00:00:000'

DECLARE @number INT,@retail_znums INT,@cus_price INT,@unit_price INT,@retail_xpsums NUMERIC(18, 6),
@retail_spsums NUMERIC(18, 6),@retail_yhsums NUMERIC(18, 6),@retail_fcalcsums NUMERIC(18, 6),
@th_znums INT,@th_spsums NUMERIC(18, 6),@th_fcalcsums NUMERIC(18, 6),
@vip_retail_znums INT,@vip_retail_spsums NUMERIC(18, 6),@vip_retail_fcalcsums NUMERIC(18, 6),
@month_retail_xpsums NUMERIC(18, 6),@month_retail_znums INT,@month_retail_spsums NUMERIC(18, 6),@month_retail_fcalcsums NUMERIC(18, 6),
@get_sell INT,@get_move INT,@set_move INT,@set_outindent INT,
@retail INT,@inventory INT,@qc_stock INT,@qm_stock INT,@zt_stock INT,@stock_sums NUMERIC(18, 6),
@qm_sj_stock NUMERIC(18, 6)

IF OBJECT_ID('tempdb..#temp_retail') <> 0 DROP TABLE #temp_retail
SELECT COUNT(DISTINCT a.id) AS number,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
INTO #temp_retail
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
WHERE a.sure > 0 AND a.sure_date BETWEEN @filter_js_begdate AND @filter_date
AND a.depot_id = @depot_id
AND b.nums > 0

IF OBJECT_ID('tempdb..#temp_retail_out') <> 0 DROP TABLE #temp_retail_out
SELECT COUNT(DISTINCT a.id) AS number,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
INTO #temp_retail_out
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
WHERE a.sure > 0 AND a.sure_date BETWEEN @filter_js_begdate AND @filter_date
AND a.depot_id = @depot_id
AND b.nums < 0

IF OBJECT_ID('tempdb..#temp_retail_month') <> 0 DROP TABLE #temp_retail_month
SELECT COUNT(DISTINCT a.id) AS number,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
INTO #temp_retail_month
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
WHERE a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(4),YEAR(@filter_date))+'-'+CONVERT(VARCHAR(4),MONTH(@filter_date))+'-01 00:00:00:000' AND dbo.func_IsLeapYear(CONVERT(VARCHAR(4),YEAR(@filter_date))+'-'+CONVERT(VARCHAR(4),MONTH(@filter_date))+'-31') + ' 23:59:59:887'
AND a.depot_id = @depot_id

SELECT @month_retail_znums = znums,@month_retail_xpsums = xpsums,@month_retail_spsums = spsums,@month_retail_fcalcsums = fcalcsums
FROM #temp_retail_month

UPDATE a SET @number = a.number FROM #temp_retail AS a

IF OBJECT_ID('tempdb..#temp_retail_total') <> 0 DROP TABLE #temp_retail_total
SELECT SUM(t1.znums) AS znums,SUM(t1.xpsums) AS xpsums,SUM(t1.spsums) AS spsums,SUM(t1.fcalcsums) AS fcalcsums
INTO #temp_retail_total
FROM (
	SELECT * FROM #temp_retail AS a 
	UNION ALL
	SELECT * FROM #temp_retail_out AS a
) AS t1

UPDATE s1 SET @retail_znums = s1.znums,@retail_xpsums = xpsums,@retail_spsums = s1.spsums,@retail_fcalcsums = s1.fcalcsums,@retail_yhsums = s1.xpsums - s1.spsums
FROM #temp_retail_total AS s1

SELECT @cus_price =  CASE WHEN ISNULL(@number, 0) = 0 THEN 0 ELSE @retail_spsums / @number END,
       @unit_price = CASE WHEN ISNULL(@retail_znums, 0) = 0 THEN 0 ELSE @retail_spsums / @retail_znums END

UPDATE s1 SET @th_znums = znums,@th_spsums = s1.spsums,@th_fcalcsums = s1.fcalcsums
FROM #temp_retail_out AS s1

--计算期初
SELECT @qc_stock = SUM(a.io_type * a.nums)
FROM dbo.b_stock_total AS a (NOLOCK)
LEFT JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON a.depot_id = c.id
LEFT JOIN dbo.b_merchant AS d (NOLOCK) ON c.merchant_id = d.id
WHERE a.sure_date < @filter_js_begdate
AND a.depot_id = @depot_id

DECLARE @qm_kc2 INT;
WITH sub AS
(
    SELECT a.formtype,a.sure_date,a.clothing_id,a.io_type,a.nums
    FROM dbo.b_stock_records AS a
    WHERE a.sure_date BETWEEN @filter_js_begdate AND @filter_date
	AND a.depot_id = @depot_id
)
SELECT @get_sell = SUM(CASE WHEN a.formtype = 5 AND a.sure_date >= @filter_js_begdate THEN a.nums END),
	   @get_move = SUM(CASE WHEN a.formtype IN (7, 9) AND a.sure_date >= @filter_js_begdate THEN a.nums END),
	   @set_move = SUM(CASE WHEN a.formtype IN (6, 8) AND a.sure_date >= @filter_js_begdate THEN a.nums END),
	   @set_outindent = SUM(CASE WHEN a.formtype = 10 AND a.sure_date >= @filter_js_begdate THEN a.nums END),
	   @retail = SUM(CASE WHEN a.formtype = 12 AND a.sure_date >= @filter_js_begdate THEN a.nums END),
	   @inventory = SUM(CASE WHEN a.formtype IN (13, 20) AND a.sure_date >= @filter_js_begdate THEN a.nums END),
	   @qm_kc2 = SUM(a.io_type * a.nums)
FROM sub AS a

DECLARE @qm_sj_kc2 INT;
WITH sub AS
(
    SELECT a.formtype,a.sure_date,a.clothing_id,a.io_type,a.nums
    FROM dbo.b_stock_records AS a
    WHERE a.sure_date BETWEEN @filter_js_begdate AND CONVERT(VARCHAR(10),GETDATE(),126) + ' 23:59:59'
	AND a.depot_id = @depot_id
)
SELECT @qm_sj_kc2 = SUM(a.io_type * a.nums)
FROM sub AS a

SELECT @qm_stock = ISNULL(@qc_stock, 0) + ISNULL(@qm_kc2, 0)
SELECT @qm_sj_stock = ISNULL(@qc_stock, 0) + ISNULL(@qm_sj_kc2, 0)

SELECT ISNULL(@number, 0) AS number,ISNULL(@retail_znums, 0) AS retail_znums,ISNULL(@retail_xpsums, 0) AS retail_xpsums,
       ISNULL(@retail_spsums, 0) AS retail_spsums,ISNULL(@retail_yhsums, 0) AS retail_yhsums,
	   ISNULL(@retail_fcalcsums, 0) AS retail_fcalcsums,
	   ISNULL(@cus_price, 0) AS cus_price,ISNULL(@unit_price, 0) AS unit_price,
	   ISNULL(@th_znums, 0) AS th_znums,ISNULL(@th_spsums, 0) AS th_spsums,ISNULL(@th_fcalcsums, 0) AS th_fcalcsums,
       ISNULL(@month_retail_xpsums, 0) AS month_retail_xpsums,
	   ISNULL(@month_retail_znums, 0) AS month_retail_znums,
	   ISNULL(@month_retail_spsums, 0) AS month_retail_spsums,
	   ISNULL(@month_retail_fcalcsums, 0) AS month_retail_fcalcsums,
	   ISNULL(@get_sell, 0) AS get_sell,
	   ISNULL(@get_move, 0) AS get_move,ISNULL(@set_move, 0) AS set_move,ISNULL(@set_outindent, 0) AS set_outindent,
	   ISNULL(@retail, 0) AS retail,ISNULL(@inventory, 0) AS inventory,ISNULL(@qc_stock, 0) AS qc_stock,
	   ISNULL(@qm_stock, 0) AS qm_stock,ISNULL(@zt_stock, 0) AS zt_stock,ISNULL(@stock_sums, 0) AS stock_sums,
       ISNULL(@qm_sj_stock, 0) AS qm_sj_stock");

            // The end-of-day time is appended before binding, which gives the window's upper
            // bound. Month figures cover the calendar month of @filter_date, from its first day to
            // a bound dbo.func_IsLeapYear returns for day 31, and they include returns.
            var dtobj = db.QueryItem(sbSql.ToString(), new { filter_date = filter_date + " 23:59:59:887", depot_id = depot_id });

            return dtobj;
        }
    }
}

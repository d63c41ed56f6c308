/*
 * Builds the style list for a picture-based reorder screen and marks lines of a scheduled order as
 * finished. GetWholeSaleLookPictureIndentSub first reads the customer's area flag and address. It
 * fills a temp table with styles that customers whose first_area is 1, in the same province, city
 * and district, have already ordered up to the style's limit. It then assembles a filtered style
 * query, which PageExecTempTable runs into pt.MainTempTable, and a second SQL batch fills that
 * table's placeholder columns to produce pt.Data. OverIndentSchedulingSub resolves a style or SKU
 * into clothing ids, drops lines of the given order whose shipped quantity equals the ordered one,
 * and sets scheduling_ov_sure on the lines that remain.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAIndent
    {
        /// <summary>
        /// 图片补单数据
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="pt">分页表对象</param>
        /// <param name="p">请求参数</param>
        /// <param name="obj_main">主表信息对象</param>
        /// <param name="P1022029">生意参数：可下单范围</param>
        public DbPageTable GetWholeSaleLookPictureIndentSub(DbBase db, DbPageTable pt, CloudParamEntity p, DbObject obj_main, bool P1022029)
        {
            //客户信息
            DbObject obj_customer = db.QueryItem("SELECT ISNULL(a.first_area, 0) AS first_area,ISNULL(a.st_province, '') AS st_province,ISNULL(a.st_city, '') AS st_city,ISNULL(a.st_district, '') AS st_district" + "\r\n"
                + "FROM dbo.h_customer AS a" + "\r\n"
                + "WHERE a.id = @customer_id", new
                {
                    customer_id = obj_main.GetString("customer_id")
                });

            // The SELECT INTO @@temptable target of this builder is read back later through
            // TableName and used as an ordinary table name.
            SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);
            // ISNULL in the customer query makes a missing area flag read as 0, so such customers
            // take the first branch.
            int first_area = obj_customer.GetInt32("first_area");

            if (first_area == 0) //普通
            {
                // Collects styles that some customer with first_area 1 in the same province, city
                // and district has bought up to the style's limit in confirmed d_type 16 orders.
                // Quantities are summed per customer first, so one customer must reach the limit
                // alone. With limit_nums 50, customers at 30 and 60 give a MAX of 60, which is at
                // least 50, so the style is listed. Customers at 30 and 40 give 40, so it is not.
                sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data(style_id BIGINT)

INSERT INTO #temp_data(style_id)
SELECT aa.style_id
FROM
(
    SELECT a.customer_id,c.style_id,MAX(d.limit_nums) AS limit_nums,SUM(b.nums) AS nums
    FROM dbo.u_order AS a
    INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.h_customer AS e ON a.customer_id = e.id
    WHERE a.d_type = 16
    AND ISNULL(a.sure, 0) > 0
    AND ISNULL(e.first_area, 0) = 1
    AND ISNULL(e.st_province, '') = @st_province AND ISNULL(e.st_city, '') = @st_city AND ISNULL(e.st_district, '') = @st_district
    GROUP BY a.customer_id,c.style_id
) AS aa
GROUP BY aa.style_id
HAVING MAX(aa.limit_nums) <= MAX(aa.nums)

SELECT * INTO @@temptable FROM #temp_data AS a");
            }
            else
            {
                // Customers with a non-zero first_area get the same table shape but no rows, so
                // the later limit filter removes nothing for them.
                sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data(style_id BIGINT)

SELECT * INTO @@temptable FROM #temp_data AS a");
            }

            // The area parameters are bound in both branches, but only the first batch refers to
            // them.
            sqlBuilder.Execute(new
            {
                st_province = obj_customer.GetString("st_province"),
                st_city = obj_customer.GetString("st_city"),
                st_district = obj_customer.GetString("st_district")
            });

            // Kept for the limit filter that is appended near the end of the first query.
            string temptable = sqlBuilder.TableName;
            StringBuilder where = new StringBuilder();

            if (p.SystemParams.GetBoolean("P1002051"))//门店限制款式
            {
                string system_menuid = p.Get("system_menuid").Value;

                // With P1002051 on and one of these three menu ids, styles that b_style_depot
                // flags with by_no_xpf for the current depot are left out. Other menus ignore the
                // flag.
                if (system_menuid == "9001001" || system_menuid == "9001007" || system_menuid == "9001008")
                {
                    where.AppendLine(@"
AND NOT EXISTS (
	SELECT TOP 1 1
	FROM dbo.b_style_depot AS t1 (NOLOCK)
	WHERE t1.by_no_xpf > 0 AND t1.depot_id = @filter_sys_depot_id AND t1.style_id = a.id
)");
                }
            }

            // The permission table lives in the database named by CloudHelper.PowerDB() and is per
            // user. It is power_sty plus UserId, or power_styemp_ plus UserId when byemp is set,
            // and both the scope clause and filter_style read it.
            bool byemp = p.Get("byemp").ToBool();

            string tablename = "power_sty";
            if (byemp)
            {
                tablename = "power_styemp_";
            }

            tablename = tablename + p.UserId;

            // Rows start from active styles (states = 1) that have no h_style_customer entry.
            // Store stock sums b_stock at the request's depot, and warehouse stock sums it over
            // depots with d_type 0 or 1. When is_zt is set, each side also unions in
            // view_stock_transport rows sent by the end date and not yet received by then.
            // indent_nums totals the customer's confirmed indents in the date range. Without
            // P1022029 or by_cashier, a style must belong to a brand selected for the customer;
            // otherwise the user's permission table must grant access.
            StringBuilder sql = new StringBuilder();
            // Whitespace, tabs and line breaks are removed from the code and category columns so
            // that grouping and sorting on them match. Counts, strings and dates start at
            // placeholder values that the second batch overwrites; znums is already the made
            // quantity that the second batch writes, so sort option 6 follows the shown figure.
            sql.AppendLine(@"
SELECT a.id AS style_id,
       REPLACE(REPLACE(REPLACE(REPLACE(cast(a.styleid as nvarchar(max)) ,CHAR(13),''),CHAR(10),''),CHAR(9),''),' ','') AS styleid,
       REPLACE(REPLACE(REPLACE(REPLACE(cast(a.st_dl as nvarchar(max)) ,CHAR(13),''),CHAR(10),''),CHAR(9),''),' ','') AS st_dl,
       REPLACE(REPLACE(REPLACE(REPLACE(cast(a.st_xl as nvarchar(max)) ,CHAR(13),''),CHAR(10),''),CHAR(9),''),' ','') AS st_xl,
       REPLACE(REPLACE(REPLACE(REPLACE(cast(a.st_type as nvarchar(max)) ,CHAR(13),''),CHAR(10),''),CHAR(9),''),' ','') AS st_type,
	   a.s_name AS style_name,
       ISNULL(a.x_price, 0) AS x_price,
       a.image_url,
       a.st_year,
       a.st_month,
       CAST((SELECT SUM(t2.nums) FROM dbo.u_make AS t1 INNER JOIN dbo.u_makesub AS t2 ON t1.id = t2.code INNER JOIN dbo.b_clothing AS t3 ON t2.clothing_id = t3.id
             WHERE t3.style_id = a.id AND t1.sure > 0 AND t1.sure_date BETWEEN CONVERT(VARCHAR(10), @filter_begdate, 126) + ' 00:00:00' AND CONVERT(VARCHAR(10), @filter_enddate, 126) + ' 23:59:59') AS INT) AS znums,
       CAST(c.dp_mq_stock AS INT) AS dp_mq_stock,
       CAST(c.dp_kp_stock AS INT) AS dp_kp_stock,
       CAST(d.ck_mq_stock AS INT) AS ck_mq_stock,
       CAST(d.ck_kp_stock AS INT) AS ck_kp_stock,
       CAST(0 AS INT) AS wr_nums,
       CAST(0 AS INT) AS color_count,
       CAST(0 AS INT) AS size_count,
       CAST(0 AS VARCHAR(5000)) AS color_str,
       CAST(0 AS VARCHAR(5000)) AS size_str,
       CAST(a.st_dh_date AS DATE) AS up_goods_date,
       CAST(NULL AS DATE) AS down_goods_date,
       CAST(NULL AS DATE) AS indepotplan_date,
       CAST(NULL AS VARCHAR(500)) AS plan_indepot_nums,
       CAST('未拿' AS VARCHAR(100)) AS states_text,
       CAST(ISNULL(e.indent_nums, '') AS INT) AS indent_nums
FROM dbo.b_style AS a
LEFT JOIN (
    SELECT b.style_id,SUM(a.nums) AS znums
    FROM dbo.u_picture_indentsub AS a
    INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
    WHERE a.code = @id
    GROUP BY b.style_id
) AS b ON a.id = b.style_id
LEFT JOIN (
    SELECT b.style_id,SUM(a.k_num) AS dp_mq_stock,SUM(a.p_num) AS dp_kp_stock
    FROM dbo.b_stock AS a (NOLOCK)
    INNER JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
    WHERE a.depot_id = @filter_sys_depot_id
    GROUP BY b.style_id
    " + (p.Get("is_zt").ToBool() ? @"
    UNION ALL
    SELECT b.style_id,SUM(a.nums) AS dp_mq_stock,SUM(a.nums) AS dp_kp_stock
	FROM dbo.view_stock_transport a 
	INNER JOIN dbo.b_clothing b (nolock) ON a.clothing_id= b.id
	WHERE a.depot_id = @filter_sys_depot_id
	AND a.sure_date <= @filter_enddate
	AND (a.get_sure = 0 OR a.getsure_date > @filter_enddate)
	GROUP BY b.style_id
	HAVING ISNULL(SUM(nums),0) != 0" : "") + @"
) AS c ON a.id = c.style_id
LEFT JOIN (
    SELECT b.style_id,SUM(a.k_num) AS ck_mq_stock,SUM(a.p_num) AS ck_kp_stock
    FROM dbo.b_stock AS a (NOLOCK)
    INNER JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
    WHERE EXISTS(SELECT TOP 1 1 FROM dbo.b_depot AS t1 WHERE t1.d_type IN (0, 1) AND a.depot_id = t1.id)
    GROUP BY b.style_id
    " + (p.Get("is_zt").ToBool() ? @"
    UNION ALL
    SELECT b.style_id,SUM(a.nums) AS ck_mq_stock,SUM(a.nums) AS ck_kp_stock
	FROM dbo.view_stock_transport a 
	INNER JOIN dbo.b_clothing b (nolock) ON a.clothing_id= b.id
	WHERE EXISTS(SELECT TOP 1 1 FROM dbo.b_depot AS t1 WHERE t1.d_type IN (0, 1) AND a.depot_id = t1.id)
	AND a.sure_date <= @filter_enddate
	AND (a.get_sure = 0 OR a.getsure_date > @filter_enddate)
	GROUP BY b.style_id
	HAVING ISNULL(SUM(nums),0) != 0" : "") + @"
) AS d ON a.id = d.style_id
LEFT JOIN (
	SELECT c.style_id,SUM(b.nums) AS indent_nums
	FROM dbo.u_indent AS a
	INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
	INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
	WHERE a.sure > 0 AND a.customer_id = @customer_id
	AND a.sure_date BETWEEN CONVERT(VARCHAR(10), @filter_begdate, 126) + ' 00:00:00' AND CONVERT(VARCHAR(10), @filter_enddate, 126) + ' 23:59:59'
	GROUP BY c.style_id
) AS e ON a.id = e.style_id
WHERE a.states = 1
AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.h_style_customer AS sc WHERE sc.style_id = a.id)
" + where.ToString() + @"
" + (!(P1022029 || p.Get("by_cashier").ToBool()) ? @"AND EXISTS (
    SELECT TOP 1 1
    FROM dbo.h_customer_brand AS k1
    INNER JOIN dbo.view_brand AS k2 ON k1.brand_id = k2.id
    WHERE k1.selection = 1
    AND k1.customer_id = @customer_id
    AND k1.brand_id = a.brand_id
)" : "AND EXISTS (SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo." + tablename + " AS k1 WHERE access = 1 AND k1.id = a.id)"));

            // Option 1 keeps styles the customer has in a confirmed d_type 1 indent inside the
            // date range, and option 2 keeps those it has not. These bounds, like every date range
            // here, run from 00:00:00 of the start day to 23:59:59 of the end day. Any other value
            // adds no delivery filter.
            if (p.Get("filter_delivery_text").Value == "1") //已送货
            {
                sql.AppendLine(@"AND EXISTS(SELECT TOP 1 1
FROM (
	SELECT k3.style_id
	FROM dbo.u_indent AS k1
	INNER JOIN dbo.u_indentsub AS k2 ON k1.id = k2.code
	INNER JOIN dbo.b_clothing AS k3 ON k2.clothing_id = k3.id
	WHERE k1.d_type = 1 AND k1.sure > 0 AND k1.customer_id = @customer_id
	AND k1.sure_date BETWEEN CONVERT(VARCHAR(10), @filter_begdate, 126) + ' 00:00:00' AND CONVERT(VARCHAR(10), @filter_enddate, 126) + ' 23:59:59'
	GROUP BY k3.style_id
) AS t1
WHERE t1.style_id = a.id)");
            }
            else if (p.Get("filter_delivery_text").Value == "2") //未送货
            {
                sql.AppendLine(@"AND NOT EXISTS(SELECT TOP 1 1
FROM (
	SELECT k3.style_id
	FROM dbo.u_indent AS k1
	INNER JOIN dbo.u_indentsub AS k2 ON k1.id = k2.code
	INNER JOIN dbo.b_clothing AS k3 ON k2.clothing_id = k3.id
	WHERE k1.d_type = 1 AND k1.sure > 0 AND k1.customer_id = @customer_id
	AND k1.sure_date BETWEEN CONVERT(VARCHAR(10), @filter_begdate, 126) + ' 00:00:00' AND CONVERT(VARCHAR(10), @filter_enddate, 126) + ' 23:59:59'
	GROUP BY k3.style_id
) AS t1
WHERE t1.style_id = a.id)");
            }
            else if (p.Get("filter_delivery_text").Value == "3") //按图补单
            {
                // Option 3 keeps styles found in any picture indent of this customer, with no date
                // limit.
                sql.AppendLine(@"AND EXISTS(SELECT TOP 1 1
FROM (
	SELECT k3.style_id
	FROM dbo.u_picture_indent AS k1
	INNER JOIN dbo.u_picture_indentsub AS k2 ON k1.id = k2.code
	INNER JOIN dbo.b_clothing AS k3 ON k2.clothing_id = k3.id
	WHERE k1.customer_id = @customer_id
	GROUP BY k3.style_id
) AS t1
WHERE t1.style_id = a.id)");
            }

            // Narrows further to styles whose permission row is both selected and accessible.
            if (p.Get("filter_style").ToBool())
            {
                sql.AppendLine(@"AND EXISTS (SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo." + tablename + " AS t1 WHERE t1.selection = 1 AND t1.access = 1 AND a.id = t1.id)");
            }

            string filter_search_vertical_name = p.Get("filter_search_vertical_name").Value;
            // An empty value or the literal 全部 means no vertical category filter.
            if (!string.IsNullOrWhiteSpace(filter_search_vertical_name) && filter_search_vertical_name != "全部")
            {
                string fieldname = "st_type";
                // P1001346 picks which style column the vertical filter compares. An unlisted or
                // empty setting keeps st_type.
                string P1001346 = p.SystemParams.GetString("P1001346");
                switch (P1001346)
                {
                    case "款式种类":
                        fieldname = "st_type";
                        break;
                    case "款式大类":
                        fieldname = "st_dl";
                        break;
                    case "款式小类":
                        fieldname = "st_xl";
                        break;
                    case "款式科目":
                        fieldname = "st_xz";
                        break;
                    default:
                        break;
                }

                // Blank or null column values are compared as the literal 未分类, so choosing that
                // bucket matches uncategorised styles. The column name comes only from the switch
                // above, while the chosen value is bound as a parameter.
                sql.AppendLine("AND CASE WHEN ISNULL(a." + fieldname + ", '') = '' THEN '未分类' ELSE a." + fieldname +
                    " END = @filter_search_vertical_name");
            }

            string filter_search_horizon_name = p.Get("filter_search_horizon_name").Value;
            if (!string.IsNullOrWhiteSpace(filter_search_horizon_name) && filter_search_horizon_name != "全部")
            {
                string fieldname = "st_type";
                // Same mapping as the vertical filter, but driven by P1001347 and compared with
                // @filter_search_horizon_name.
                string P1001347 = p.SystemParams.GetString("P1001347");
                switch (P1001347)
                {
                    case "款式种类":
                        fieldname = "st_type";
                        break;
                    case "款式大类":
                        fieldname = "st_dl";
                        break;
                    case "款式小类":
                        fieldname = "st_xl";
                        break;
                    case "款式科目":
                        fieldname = "st_xz";
                        break;
                    default:
                        break;
                }

                sql.AppendLine("AND CASE WHEN ISNULL(a." + fieldname + ", '') = '' THEN '未分类' ELSE a." + fieldname +
                    " END = @filter_search_horizon_name");
            }

            if (!string.IsNullOrWhiteSpace(p.Get("filter_style_screen").Value))
            {
                // filter_style_screen narrows the list to a single style id.
                sql.AppendLine("AND a.id = @filter_style_screen");
            }

            // Unless filter_is_limit is set, styles gathered into the limit table at the start are
            // removed from the list.
            if (!p.Get("filter_is_limit").ToBool())
            {
                sql.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM " + temptable + " AS t1 (NOLOCK) WHERE t1.style_id = a.id)");
            }

            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
            {
                // Substring match on style code, style name or sell label.
                sql.AppendLine(@"AND (
    a.styleid like '%'+@filter_search_text+'%' OR 
    a.s_name like '%'+@filter_search_text+'%' OR 
    a.st_sell_label like '%'+@filter_search_text+'%'
)");
            }

            // Each check overwrites orders, so only the matching option counts. An unknown or
            // empty value keeps year, then code. Option 8 maps missing arrival dates to
            // 1900-01-01, so they fall to the end of the descending sort.
            string orders = "st_year,styleid";
            if (p.Get("filter_orders_text").Value == "1") orders = "dp_mq_stock DESC";
            if (p.Get("filter_orders_text").Value == "2") orders = "ck_mq_stock DESC";
            if (p.Get("filter_orders_text").Value == "3") orders = "st_dl";
            if (p.Get("filter_orders_text").Value == "4") orders = "st_xl";
            if (p.Get("filter_orders_text").Value == "5") orders = "st_type";
            if (p.Get("filter_orders_text").Value == "6") orders = "znums DESC";
            if (p.Get("filter_orders_text").Value == "7") orders = "indent_nums DESC";
            if (p.Get("filter_orders_text").Value == "8") orders = "ISNULL(up_goods_date,'1900-01-01') DESC,styleid";

            pt.Sql = sql.ToString();
            // The sort expression reaches the paging call through PrimaryKey.
            pt.PrimaryKey = orders;
            // The filtered rows end up in pt.MainTempTable, which the second batch below reads and
            // updates by name.
            db.PageExecTempTable(pt, new
            {
                customer_id = obj_main.GetString("customer_id"),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                id = obj_main.GetString("id"),
                filter_sys_depot_id = p.Depot_Id,
                is_zt = p.Get("filter_zt").ToBool(),
                filter_style_screen = p.Get("filter_style_screen").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_search_vertical_name = p.Get("filter_search_vertical_name").Value,
                filter_search_horizon_name = p.Get("filter_search_horizon_name").Value
            });

            StringBuilder sql32 = new StringBuilder();

            // #temp_make and #temp_indepot hold per-document totals of confirmed making and
            // in-depot documents in the date range, limited to styles in pt.MainTempTable. The
            // updates then overwrite the placeholder columns. wr_nums is made minus received: 100
            // made and 70 received gives 30, and a style with receipts of 20 but no making gets
            // -20. Styles with no matching rows keep their starting values. Colour and size names
            // are joined with 、, and STUFF drops the leading separator, so 、A、B becomes A、B.
            sql32.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_make') <> 0 DROP TABLE #temp_make
CREATE TABLE #temp_make(id BIGINT,style_id BIGINT,nums INT)

INSERT INTO #temp_make(id,style_id,nums)
SELECT a.id,c.style_id,SUM(b.nums) AS nums
FROM dbo.u_make AS a
INNER JOIN dbo.u_makesub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + pt.MainTempTable + @" AS d ON c.style_id = d.style_id
AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10), @filter_begdate, 126) + ' 00:00:00' AND CONVERT(VARCHAR(10), @filter_enddate, 126) + ' 23:59:59'
GROUP BY a.id,c.style_id

IF OBJECT_ID('tempdb..#temp_indepot') <> 0 DROP TABLE #temp_indepot
CREATE TABLE #temp_indepot(id BIGINT,style_id BIGINT,nums INT)

INSERT INTO #temp_indepot(id,style_id,nums)
SELECT a.id,c.style_id,SUM(b.nums) AS nums
FROM dbo.u_indepot AS a
INNER JOIN dbo.u_indepotsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + pt.MainTempTable + @" AS d ON c.style_id = d.style_id
WHERE a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10), @filter_begdate, 126) + ' 00:00:00' AND CONVERT(VARCHAR(10), @filter_enddate, 126) + ' 23:59:59'
GROUP BY a.id,c.style_id

--下单数量 = 累计生产制造量;
UPDATE t1 SET t1.znums = t2.znums
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN (
    SELECT a.style_id,SUM(a.nums) AS znums
    FROM #temp_make AS a
    GROUP BY a.style_id
) AS t2 ON t1.style_id = t2.style_id

--未入数量=累计生产制造量-累计入库量
UPDATE t1 SET t1.wr_nums = t2.wr_nums
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN (
    SELECT s1.style_id,SUM(s1.wr_nums) AS wr_nums
    FROM (
        SELECT a.style_id,SUM(a.nums) AS wr_nums
        FROM #temp_make AS a
        GROUP BY a.style_id
        UNION ALL 
        SELECT a.style_id,-1 * SUM(a.nums) AS wr_nums
        FROM #temp_indepot AS a
        GROUP BY a.style_id
    ) AS s1
    GROUP BY s1.style_id
) AS t2 ON t1.style_id = t2.style_id

--到货通知-入库数量
--UPDATE t1 SET t1.indepotplan_date = t2.indepotplan_date
--FROM " + pt.MainTempTable + @" AS t1
--INNER JOIN (
--    SELECT b.style_id,MAX(b.get_date) AS indepotplan_date
--    FROM dbo.u_indepotplan AS a
--    INNER JOIN dbo.u_indepotplanstyle AS b ON a.id = b.code
--    INNER JOIN " + pt.MainTempTable + @" AS d ON b.style_id = d.style_id
--    WHERE a.sure > 0
--    GROUP BY b.style_id
--) AS t2 ON t1.style_id = t2.style_id

--到货通知-入库数量
UPDATE t1 SET t1.indepotplan_date = CASE WHEN t2.ext_sty_005 IS NULL OR ISDATE(t2.ext_sty_005) = 0 THEN NULL ELSE CONVERT(VARCHAR(10), t2.ext_sty_005, 126) END
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN dbo.b_style_ext AS t2 ON t1.style_id = t2.style_id

--计划到货数量
UPDATE t1 SET t1.plan_indepot_nums = t2.ext_sty_007
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN dbo.b_style_ext AS t2 ON t1.style_id = t2.style_id

IF OBJECT_ID('tempdb..#temp_color') <> 0 DROP TABLE #temp_color
SELECT a.style_id,c.colorid,c.colorname AS color_name
INTO #temp_color
FROM dbo.b_stylesubc AS a
INNER JOIN " + pt.MainTempTable + @" AS b ON a.style_id = b.style_id
INNER JOIN dbo.b_color AS c ON a.color_id = c.id
WHERE a.states = 1
ORDER BY c.colorid

IF OBJECT_ID('tempdb..#temp_size') <> 0 DROP TABLE #temp_size
SELECT a.style_id,c.sizeid,c.sizename AS size_name
INTO #temp_size
FROM dbo.b_stylesubs AS a
INNER JOIN " + pt.MainTempTable + @" AS b ON a.style_id = b.style_id
INNER JOIN dbo.b_size AS c ON a.size_id = c.id
WHERE a.states = 1
ORDER BY c.showorder,c.sizeid

--颜色数量
UPDATE t1 SET t1.color_count = t2.color_count
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN (
    SELECT a.style_id,COUNT(*) AS color_count
    FROM #temp_color AS a
    GROUP BY a.style_id
) AS t2 ON t1.style_id = t2.style_id

--尺码数量
UPDATE t1 SET t1.size_count = t2.size_count
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN (
    SELECT a.style_id,COUNT(*) AS size_count
    FROM #temp_size AS a
    GROUP BY a.style_id
) AS t2 ON t1.style_id = t2.style_id

--颜色
UPDATE t1 SET t1.color_str = t2.color_str
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN (
    SELECT style_id,STUFF((SELECT '、' + t1.color_name FROM #temp_color AS t1 WHERE t1.style_id = a.style_id FOR XML PATH('')), 1, 1, '') AS color_str
    FROM #temp_color AS a
) AS t2 ON t1.style_id = t2.style_id

--尺码
UPDATE t1 SET t1.size_str = t2.size_str
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN (
    SELECT style_id,STUFF((SELECT '、' + t1.size_name FROM #temp_size AS t1 WHERE t1.style_id = a.style_id FOR XML PATH('')), 1, 1, '') AS size_str
    FROM #temp_size AS a
) AS t2 ON t1.style_id = t2.style_id

--属性
UPDATE t1 SET t1.down_goods_date = CASE WHEN t2.ext_sty_001 IS NULL OR ISDATE(t2.ext_sty_001) = 0 THEN NULL ELSE CONVERT(VARCHAR(10), t2.ext_sty_001, 126) END
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN dbo.b_style_ext AS t2 ON t1.style_id = t2.style_id

--拿货情况
UPDATE t1 SET t1.states_text = '已拿:'+CAST(t1.indent_nums AS VARCHAR(100))
FROM " + pt.MainTempTable + @" AS t1

SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id,
       a.styleid,
	   a.style_name,
       a.x_price,
       a.image_url,
       ISNULL(a.znums, 0) AS znums,
       ISNULL(a.dp_mq_stock, 0) AS dp_mq_stock,
       ISNULL(a.dp_kp_stock, 0) AS dp_kp_stock,
       ISNULL(a.ck_mq_stock, 0) AS ck_mq_stock,
       ISNULL(a.ck_kp_stock, 0) AS ck_kp_stock,
       ISNULL(a.wr_nums, 0) AS wr_nums,
       ISNULL(a.color_count, 0) AS color_count,
       ISNULL(a.size_count, 0) AS size_count,
       ISNULL(a.color_str, '') AS color_str,
       ISNULL(a.size_str, '') AS size_str,
       CONVERT(VARCHAR(10), a.up_goods_date, 120) AS up_goods_date,
       CONVERT(VARCHAR(10), a.down_goods_date, 120) AS down_goods_date,
       CONVERT(VARCHAR(10), a.indepotplan_date, 120) AS indepotplan_date,
       a.plan_indepot_nums,
       a.states_text
FROM " + pt.MainTempTable + " AS a");
            // The batch result replaces pt.Data. The final SELECT turns null counts into 0, null
            // lists into empty strings, the style id into text and dates into yyyy-mm-dd strings.
            // Extension dates (ext_sty_005, ext_sty_001) are kept only when ISDATE accepts them.
            // states_text on every row is replaced with 已拿: followed by indent_nums.
            pt.Data = db.Query(sql32.ToString(), new
            {
                customer_id = obj_main.GetString("customer_id"),
                id = obj_main.GetString("id"),
                filter_sys_depot_id = p.Depot_Id,
                is_zt = p.Get("filter_zt").ToBool(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value
            });

            // pt carries both the paging settings and the filled data back to the caller.
            return pt;
        }

        /// <summary>
        /// Marks open lines of one scheduled indent as scheduling-finished for a whole style or a
        /// single SKU. Only lines of a confirmed (sure = 1) indent with by_scheduling = 1 and no
        /// scheduling_ov_sure yet are considered.
        /// </summary>
        public void OverIndentSchedulingSub(DbBase db, CloudParamEntity p, string id, string sub_id, string dtype_name)
        {
            SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);

            // 按款 takes every clothing id of the style given as sub_id, and 按SKU takes that one
            // clothing id. Any other dtype_name appends no statement.
            if (dtype_name == "按款")
            {
                sqlBuilder.Sql.AppendLine("SELECT id INTO @@temptable FROM b_clothing AS a WHERE a.style_id = @sub_id");
            }
            if (dtype_name == "按SKU")
            {
                sqlBuilder.Sql.AppendLine("SELECT id INTO @@temptable FROM b_clothing AS a WHERE a.id = @sub_id");
            }

            sqlBuilder.Execute(new { sub_id = sub_id });

            // The id list is embedded by name into the next batch and limits which order lines it
            // touches.
            string temptable = sqlBuilder.TableName;
            //按款号订货,订单款式
            SqlBuilderEntity sqlBuilder2 = new SqlBuilderEntity(db);

            // Ordered quantities are summed per indent and clothing id. Shipped totals run from
            // u_quota, whose cz_id is the indent id, through confirmed u_sell to u_sellsub. Lines
            // where the shipped total equals the ordered total are dropped, and the rest get
            // scheduling_ov_sure = 1. With 10 ordered, shipping 10 drops the line, while shipping
            // 6 or 12 leaves it to be flagged.
            sqlBuilder2.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#temp_sub') <> 0 DROP TABLE #temp_sub;
SELECT a.id AS indent_id,b.clothing_id,SUM(b.nums) AS nums
INTO #temp_sub
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + temptable + @" AS d ON c.id = d.id
WHERE a.sure = 1
AND a.by_scheduling = 1 
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND a.id = @id
GROUP BY a.id,b.clothing_id

--排除发货已完成
DELETE a 
FROM #temp_sub AS a
INNER JOIN (
	SELECT a.cz_id AS indent_id,c.clothing_id,SUM(c.nums) AS nums
	FROM dbo.u_quota AS a
	INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
	INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
	INNER JOIN #temp_sub AS d ON d.indent_id = a.cz_id AND c.clothing_id = d.clothing_id
	WHERE ISNULL(b.sure, 0) = 1
	GROUP BY a.cz_id,c.clothing_id
) AS b ON a.indent_id = b.indent_id AND a.clothing_id = b.clothing_id
WHERE a.nums = b.nums

UPDATE a SET a.scheduling_ov_sure = 1
FROM dbo.u_indentsub AS a
INNER JOIN #temp_sub AS g ON a.code = g.indent_id AND a.clothing_id = g.clothing_id");

            // Only @id is bound here, since sub_id was used by the first batch alone.
            db.Execute(sqlBuilder2.Sql.ToString(), new
            {
                id = id
            });
        }
    }
}

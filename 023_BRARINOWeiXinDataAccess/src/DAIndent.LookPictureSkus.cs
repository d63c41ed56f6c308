/*
 * Builds the queries behind a picture-based sales pre-order screen, a customer purchase tracking
 * report, and a few lookups and guards for orders. The picture pre-order reads and the tracking
 * report work in two stages. First a SqlBuilderEntity runs a SELECT ... INTO @@temptable and
 * exposes the created table's name through TableName. Then a second query aggregates that table
 * against depot stock, colors and sizes, or pages over it. The remaining methods are single
 * statements on the same DbBase: a brand authorization check, latest confirmed prices, customer
 * and style rows, a bulk price rewrite of a caller-named table, and a state check that throws on
 * deleted or settled orders.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAIndent
    {
        /// <summary>
        /// 取得销售预订单货号数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt">分页信息</param>
        /// <param name="p">虚拟数据库参数</param>
        /// <param name="employe_id">操作员ID</param>
        /// <param name="obj_main">主档信息</param>
        /// <param name="filter_data">JSON筛选条件</param>
        /// <param name="index">按索引进行查询 1货号 2颜色 3尺码价格</param>
        /// <returns></returns>
        public DbPageTable GetWholeSaleLookPictureIndentSubBySku(DbBase db, DbPageTable pt, CloudParamEntity p
            , string employe_id, DbObject obj_main, string filter_data, string index)
        {
            // The style filter clause is added only when filter_data is non-empty and has a
            // style_id key. filter_style_id is still passed to Execute every time, but the SQL
            // references it only when that clause was appended.
            var jo = JsonHelper.JsonToDbObject(filter_data);

            var whereSqlBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(filter_data))
            {
                if (jo.ContainsKey("style_id"))
                {
                    whereSqlBuilder.AppendLine("AND c.style_id = @filter_style_id");
                }
            }
            //创建临时表
            var sqlTemp = new SqlBuilderEntity(db, p);
            // Stages one row per pre-order line of this employee, with its clothing's style, color
            // and size and the style's image and code. A null show_order becomes an empty string
            // so that MAX(order_showorder) and the sort on it later see a value.
            sqlTemp.AppendLine($@"
SELECT a.id,
       b.id AS sub_id,
       b.clothing_id,
	   c.style_id,
	   c.color_id,
	   c.size_id,
       d.image_url,
	   d.styleid,
	   d.s_name AS stylename,
       b.nums,
       b.s_price,
       b.comment,
       ISNULL(b.show_order, '') AS order_showorder
INTO @@temptable
FROM u_picture_indent AS a
INNER JOIN u_picture_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
WHERE 1 = 1 AND a.employe_id = @employe_id {whereSqlBuilder.ToString()}")
                 .Execute(new { employe_id, filter_style_id = jo.GetString("style_id") });
            // TableName is read only after Execute has created the staged table. Every query below
            // selects FROM this name, so it must run on the same db after this call.
            string tableName = sqlTemp.TableName;

            var sqlBuilder = new StringBuilder();
            // index picks the grouping level: "1" gives one row per style, "2" one per style and
            // color, and "3" one per pre-order line. Any other value leaves pt.Sql and
            // pt.PrimaryKey as the caller set them before PageQuery runs.
            if (index == "1")
            {
                // Stock comes from b_stock for a single depot through a LEFT JOIN, so lines
                // without stock still appear. total_num wraps each part in ISNULL, while k_num and
                // zt_num do not. Example: one clothing with k_num 5 and zt_num NULL, plus one with
                // no stock row, gives total_num 5 but zt_num NULL.
                sqlBuilder.AppendLine($@"
SELECT  CAST(a.style_id AS VARCHAR(50)) AS style_id, 
        MAX(a.image_url) AS image_url,
        MAX(a.styleid) AS styleid, 
        MAX(a.stylename) AS stylename,
        SUM(a.nums) AS nums,
        MAX(a.s_price) AS s_price,
        MAX(a.comment) AS comment,
        SUM(b.k_num) AS k_num, 
	    SUM(b.p_num) AS p_num,
        SUM(b.zt_num) AS zt_num,
        MAX(order_showorder) AS order_showorder,
        SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num
FROM {tableName} AS a
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id AND b.depot_id = @filter_depot_id
GROUP BY a.style_id");
                pt.Sql = sqlBuilder.ToString();
                // The paging sort: the lines' show order first, then the style code.
                pt.PrimaryKey = "order_showorder,styleid ASC";
            }
            else if (index == "2")
            {
                // Same staging data as index 1, split by color, with the color name looked up from
                // b_color for display and sorting.
                sqlBuilder.AppendLine($@"
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id, 
       CAST(a.color_id AS VARCHAR(50)) AS color_id, 
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
	   MAX(c.colorname) AS colorname,
       MAX(a.comment) AS comment,
       SUM(a.nums) AS nums,
       MAX(a.s_price) AS s_price, 
	   SUM(b.k_num) AS k_num,
	   SUM(b.p_num) AS p_num,
	   SUM(b.zt_num) AS zt_num,
        MAX(order_showorder) AS order_showorder,
       SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num
FROM {tableName} AS a
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id AND b.depot_id = @filter_depot_id
LEFT JOIN b_color AS c (NOLOCK) ON a.color_id = c.id
GROUP BY a.style_id,a.color_id");
                pt.Sql = sqlBuilder.ToString();
                // Sort adds colorname after the style code, so colors of one style appear
                // together.
                pt.PrimaryKey = "order_showorder,styleid ASC,colorname ASC";
            }
            else if (index == "3")
            {
                // Grouping by sub_id keeps each pre-order line separate, so the returned id is the
                // line id. s_price is in the GROUP BY, which is why it appears here without MAX.
                // del is a constant text column repeated on every row.
                sqlBuilder.AppendLine($@"
SELECT CAST(a.sub_id AS VARCHAR(50)) AS id,
       CAST(a.style_id AS VARCHAR(50)) AS style_id, 
	   CAST(a.color_id AS VARCHAR(50)) AS color_id,
	   CAST(a.size_id AS VARCHAR(50)) AS size_id, 
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
	   MAX(c.colorname) AS colorname, 
	   MAX(d.sizename) AS sizename, 
	   MAX(d.showorder) AS showorder, 
       SUM(a.nums) AS nums,
       a.s_price, 
       MAX(a.comment) AS comment,
	   SUM(b.k_num) AS k_num,
	   SUM(b.p_num) AS p_num,
	   SUM(b.zt_num) AS zt_num,
       SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num,
       MAX(order_showorder) AS order_showorder,
       '删除' AS del
FROM {tableName} AS a
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id AND b.depot_id = @filter_depot_id
LEFT JOIN b_color AS c (NOLOCK) ON a.color_id = c.id
LEFT JOIN b_size AS d (NOLOCK) ON a.size_id = d.id
GROUP BY a.sub_id,a.style_id,a.s_price,a.color_id,a.size_id");
                pt.Sql = sqlBuilder.ToString();
                // Within a style, lines sort by price, then color name, then the size's own
                // showorder.
                pt.PrimaryKey = "order_showorder,styleid ASC,s_price ASC,colorname ASC,showorder ASC";
            }
            // All three variants share the depot taken from the main record's setdepot_id as
            // filter_depot_id.
            var dt = db.PageQuery(pt, new { filter_depot_id = obj_main.GetString("setdepot_id") });

            return dt;
        }

        /// <summary>
        /// 取得销售预订单货号数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="employe_id">操作员ID</param>
        /// <param name="obj_main">主档信息</param>
        /// <param name="filter_data">JSON筛选条件</param>
        /// <returns></returns>
        public DbArray GetWholeSaleLookPictureIndentSubBySkuByCashier(DbBase db, CloudParamEntity p
            , string employe_id, DbObject obj_main, string filter_data)
        {
            // Same optional style filter as the paged method, with the same unconditional
            // filter_style_id parameter.
            var jo = JsonHelper.JsonToDbObject(filter_data);

            var whereSqlBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(filter_data))
            {
                if (jo.ContainsKey("style_id"))
                {
                    whereSqlBuilder.AppendLine("AND c.style_id = @filter_style_id");
                }
            }
            //创建临时表
            var sqlTemp = new SqlBuilderEntity(db, p);
            // Unlike the paged method, the price staged here is the style's x_price rather than
            // the line's s_price, and the comment column is not staged.
            sqlTemp.AppendLine($@"
SELECT a.id,
       b.id AS sub_id,
       b.clothing_id,
	   c.style_id,
	   c.color_id,
	   c.size_id,
       d.image_url,
	   d.styleid,
	   d.s_name AS stylename,
       b.nums,
       d.x_price,
       ISNULL(b.show_order, '') AS order_showorder
INTO @@temptable
FROM u_picture_indent AS a
INNER JOIN u_picture_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
WHERE 1 = 1 AND a.employe_id = @employe_id {whereSqlBuilder.ToString()}")
                 .Execute(new { employe_id, filter_style_id = jo.GetString("style_id") });
            string tableName = sqlTemp.TableName;

            var sqlBuilder = new StringBuilder();
            // Always grouped per pre-order line, with no paging and no index switch. Rows come
            // back in a fixed order: style code, then color id, size showorder and size id.
            sqlBuilder.AppendLine($@"
SELECT CAST(a.sub_id AS VARCHAR(50)) AS id,
       CAST(a.style_id AS VARCHAR(50)) AS style_id, 
	   CAST(a.color_id AS VARCHAR(50)) AS color_id,
	   CAST(a.size_id AS VARCHAR(50)) AS size_id, 
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
	   MAX(c.colorname) AS colorname, 
	   MAX(d.sizename) AS sizename, 
	   MAX(d.showorder) AS showorder, 
       SUM(a.nums) AS nums,
       MAX(a.x_price) AS x_price,
	   SUM(b.k_num) AS k_num,
	   SUM(b.p_num) AS p_num,
	   SUM(b.zt_num) AS zt_num,
       SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num,
       MAX(a.order_showorder) AS order_showorder
FROM {tableName} AS a
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id AND b.depot_id = @filter_depot_id
LEFT JOIN b_color AS c (NOLOCK) ON a.color_id = c.id
LEFT JOIN b_size AS d (NOLOCK) ON a.size_id = d.id
GROUP BY a.sub_id,a.style_id,a.color_id,a.size_id
ORDER BY MAX(a.styleid),MAX(c.colorid),MAX(d.showorder),MAX(d.sizeid)");

            // The depot here comes from the main record's depot_id, not setdepot_id as in the
            // paged method.
            var ds = db.Query(sqlBuilder.ToString(), new { filter_depot_id = obj_main.GetString("depot_id") });

            return ds;
        }

        /// <summary>
        /// 取得销售预订单货号下的具体数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="employe_id">操作员ID</param>
        /// <returns></returns>
        public DbArray GetWholeSaleLookPictureIndentSubBySkuData(DbBase db, CloudParamEntity p
            , string employe_id, string style_id)
        {
            // Reads the lines of one style for this employee directly, without a staged table. id
            // is filled with the style id, not the line id, so rows of one style share it.
            var sqlBuilder = new SqlBuilderEntity(db, p);
            // Ordered by the line price first, then color id, then size showorder and size id. The
            // color and size tables are joined only for this ordering.
            sqlBuilder.AppendLine($@"
SELECT CAST(c.style_id AS VARCHAR(50)) AS style_id,
       CAST(c.style_id AS VARCHAR(50)) AS id, 
	   CAST(c.color_id AS VARCHAR(50)) AS color_id,
	   CAST(c.size_id AS VARCHAR(50)) AS size_id,
       b.nums,
       b.s_price
FROM u_picture_indent AS a
INNER JOIN u_picture_indentsub AS b ON a.id = b.code
INNER JOIN b_clothing AS c ON b.clothing_id = c.id
LEFT JOIN b_color AS d (NOLOCK) ON c.color_id = d.id
LEFT JOIN b_size AS e (NOLOCK) ON c.size_id = e.id
WHERE 1 = 1 AND a.employe_id = @employe_id AND c.style_id = @style_id
ORDER BY b.s_price,d.colorid,e.showorder,e.sizeid");
            return sqlBuilder.Query(new { employe_id, style_id });
        }

        /// <summary>
        /// 检查授权批发品牌是否存在销售预定单的品牌款式
        /// </summary>
        /// <param name="employe_id">操作员ID</param>
        /// <param name="customer_id">客户ID</param>
        /// <returns></returns>
        public bool CheckBrandPower(DbBase db, string employe_id, string customer_id)
        {
            // Yields true when the customer has at least one brand with selection = 1 that also
            // appears among the brands of styles in this employee's picture pre-order lines. The
            // inner GROUP BY only removes duplicate brands before the EXISTS match.
            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine(@"
SELECT TOP 1 1
FROM dbo.h_customer_brand AS a
INNER JOIN dbo.view_brand AS b ON a.brand_id = b.id
WHERE a.selection = 1
AND a.customer_id = @customer_id
AND EXISTS(
    SELECT TOP 1 1 FROM(
    SELECT d.brand_id
    FROM dbo.u_picture_indent AS a
	INNER JOIN dbo.u_picture_indentsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
	WHERE a.employe_id = @employe_id
    GROUP BY d.brand_id
    ) AS k1 WHERE k1.brand_id = a.brand_id
)");

            // ExistsSql turns the TOP 1 1 probe into the bool result.
            return db.ExistsSql(sqlBuilder.ToString(), new { employe_id, customer_id });
        }

        /// <summary>
        /// 获取款式单价格
        /// </summary>
        /// <returns></returns>
        public DbObject GetStyleOnePrice(DbBase db, string style_id, string customer_id)
        {
            // Groups this customer's confirmed (sure >= 1) order lines for the style by sure_date
            // and keeps the highest price per date. TOP 1 with ORDER BY sure_date DESC then takes
            // the latest date. Example: prices 80 and 90 on the latest date and 100 earlier give
            // one_s_price 90.
            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine(@"
SELECT TOP 1 MAX(b.s_price) AS one_s_price
FROM dbo.u_order AS a
INNER JOIN u_ordersub AS b ON a.id = b.code
WHERE sure>=1 AND customer_id = @customer_id
AND b.style_id = @style_id
GROUP BY sure_date
ORDER BY sure_date DESC");

            return db.QueryItem(sqlBuilder.ToString(), new { style_id, customer_id });
        }

        /// <summary>
        /// 更新重新替换修改验货单价
        /// </summary>
        /// <returns></returns>
        public DbArray UpdateAgainSubDataUpPrice(DbBase db, string tableName, string customer_id)
        {
            // tableName is spliced into the SQL text, so the table it names needs style_id,
            // x_price, s_price, nums, discount and spsums columns. #temp1 and #temp2 are dropped
            // first if present, so repeated calls on one connection can recreate them. Example: a
            // latest price of 90 on a row with x_price 120 and nums 3 gives discount 0.750000 and
            // spsums 270.
            var sqlBuilder = new StringBuilder();
            // Finds the most recent confirmed price per style for this customer, then copies it
            // onto every row of tableName with a matching style. Styles with no earlier confirmed
            // order keep their current price. When several orders share the latest sure_date, the
            // highest s_price wins. discount is the new price over x_price, and 1 where x_price is
            // zero.
            sqlBuilder.AppendLine($@"
IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
SELECT a.id,b.style_id,b.s_price,a.sure_date
INTO #temp1
FROM dbo.u_order AS a (NOLOCK)
INNER JOIN dbo.u_ordersub AS b (NOLOCK) ON a.id = b.code
INNER JOIN dbo.b_clothing AS c (NOLOCK) ON b.clothing_id = c.id
WHERE a.sure > 0 AND a.customer_id = @customer_id

IF OBJECT_ID('tempdb..#temp2') <> 0 DROP TABLE #temp2
SELECT MAX(k1.id) AS id,k1.style_id,MAX(k1.s_price) AS s_price,k1.sure_date
INTO #temp2
FROM (
	SELECT a.id,a.style_id,a.s_price,a.sure_date 
    FROM #temp1 AS a
	WHERE sure_date = (
	   SELECT MAX(b.sure_date) FROM #temp1 AS b WHERE a.style_id = b.style_id
    )
) AS k1
GROUP BY k1.style_id,k1.sure_date

UPDATE a SET a.discount = CASE WHEN a.x_price = 0 THEN 1 ELSE CAST(b.s_price / a.x_price AS NUMERIC(18,6)) END,a.s_price = b.s_price,a.spsums = b.s_price * a.nums
FROM {tableName} AS a
INNER JOIN #temp2 AS b ON a.style_id = b.style_id

SELECT * FROM {tableName}");

            // Returns every row of tableName after the update, including rows whose style had no
            // confirmed price and were left unchanged.
            return db.Query(sqlBuilder.ToString(), new { customer_id });
        }

        /// <summary>
        /// 获取客户款号信息
        /// </summary>
        /// <returns></returns>
        public DbObject GetCustomerStyle(DbBase db, string customer_id)
        {
            var sqlBuilder = new StringBuilder();
            // Returns the whole customer row for the id.
            sqlBuilder.AppendLine(@"SELECT * FROM dbo.h_customer WHERE id=@customer_id");

            return db.QueryItem(sqlBuilder.ToString(), new { customer_id });
        }

        /// <summary>
        /// 采购跟踪表取得数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt">分页信息</param>
        /// <param name="p">虚拟数据库参数</param>
        /// <param name="filter_data">JSON筛选条件</param>
        /// <param name="index">按索引进行查询 1货号 2颜色 3尺码价格</param>
        /// <returns></returns>
        public DbPageTable GetWholeSaleLookPictureIndentDataTrack(DbBase db, DbPageTable pt, CloudParamEntity p
             , string filter_data, string index)
        {
            // Each scalar filter is appended only when its key is present and its value is not
            // blank.
            var jo = JsonHelper.JsonToDbObject(filter_data);

            var whereSqlBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(filter_data))
            {
                if (jo.ContainsKey("filter_s_type") && !string.IsNullOrWhiteSpace(jo.GetString("filter_s_type")))
                {
                    whereSqlBuilder.AppendLine("AND c.s_type = @filter_s_type");
                }
                if (jo.ContainsKey("filter_province") && !string.IsNullOrWhiteSpace(jo.GetString("filter_province")))
                {
                    whereSqlBuilder.AppendLine("AND c.st_province = @filter_province");
                }
                if (jo.ContainsKey("filter_employe_id") && !string.IsNullOrWhiteSpace(jo.GetString("filter_employe_id")))
                {
                    // The employee filter matches the order's vip_emp_id, not the customer table.
                    whereSqlBuilder.AppendLine("AND a.vip_emp_id = @filter_employe_id");
                }
                if (jo.ContainsKey("filter_st_platform_grade") && !string.IsNullOrWhiteSpace(jo.GetString("filter_st_platform_grade")))
                {
                    whereSqlBuilder.AppendLine("AND c.st_platform_grade = @filter_st_platform_grade");
                }
                // The EXISTS block is added when either key is present, even if both values are
                // blank. In that case it only requires that the line's clothing has a matching
                // style. The sell label uses a substring LIKE match with the parameter
                // concatenated inside wildcards.
                if (jo.ContainsKey("filter_st_xl") || jo.ContainsKey("filter_st_sell_label"))
                {
                    whereSqlBuilder.AppendLine($@"AND EXISTS(SELECT TOP 1 1
FROM dbo.b_clothing AS k1
INNER JOIN dbo.b_style AS k2 ON k1.style_id = k2.id
WHERE k1.id = b.clothing_id 
{(jo.ContainsKey("filter_st_xl") && !string.IsNullOrWhiteSpace(jo.GetString("filter_st_xl"))
            ? "AND k2.st_xl = @filter_st_xl" : "")} 
{(jo.ContainsKey("filter_st_sell_label") && !string.IsNullOrWhiteSpace(jo.GetString("filter_st_sell_label"))
            ? "AND k2.st_sell_label LIKE '%'+@filter_st_sell_label+'%'" : "")})");
                }
            }
            //创建临时表
            var sqlTemp = new SqlBuilderEntity(db, p);
            // Totals per customer come from confirmed (sure > 0) orders with d_type 16 dated from
            // the start of filter_begdate through 23:59:59 of filter_enddate. last_goods_date is
            // then filled from that customer's latest confirmed d_type 16 order of any date,
            // ignoring the date range and the other filters. not_indent_day_number counts the days
            // from that date to today. Example: a last order ten days ago gives 10.
            sqlTemp.AppendLine($@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT a.customer_id,MAX(c.name) AS customer_name,MAX(c.s_type) AS s_type,SUM(b.nums) AS nums,
       SUM(b.nums * b.s_price) AS spsums,CAST(NULL AS VARCHAR(19)) AS last_goods_date,
       CAST(NULL AS INT) AS not_indent_day_number
INTO #temp_data
FROM dbo.u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
INNER JOIN dbo.h_customer AS c ON a.customer_id = c.id
WHERE a.d_type = 16 AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59' {whereSqlBuilder.ToString()}
GROUP BY a.customer_id

UPDATE a SET a.last_goods_date = b.sure_date
FROM #temp_data AS a
INNER JOIN (
	SELECT k1.customer_id,MAX(CONVERT(VARCHAR(19),k1.sure_date,120)) AS sure_date
	FROM dbo.u_order AS k1
	INNER JOIN dbo.u_ordersub AS k2 ON k1.id = k2.code
	INNER JOIN dbo.b_clothing AS k3 ON k2.clothing_id = k3.id
    INNER JOIN #temp_data AS t1 ON k1.customer_id = t1.customer_id
	WHERE k1.d_type = 16 AND k1.sure > 0 AND ISNULL(k1.customer_id, '') != ''
	GROUP BY k1.customer_id
) AS b ON a.customer_id = b.customer_id

UPDATE a SET a.not_indent_day_number = DATEDIFF(DAY,CONVERT(VARCHAR(10),a.last_goods_date,120),GETDATE())
FROM #temp_data AS a

SELECT a.*
INTO @@temptable
FROM #temp_data AS a")
                 .Execute(new
                 {
                     filter_s_type = jo.GetString("filter_s_type"),
                     filter_province = jo.GetString("filter_province"),
                     filter_st_platform_grade = jo.GetString("filter_st_platform_grade"),
                     filter_st_xl = jo.GetString("filter_st_xl"),
                     filter_begdate = jo.GetString("filter_begdate"),
                     filter_enddate = jo.GetString("filter_enddate"),
                     filter_st_sell_label = jo.GetString("filter_st_sell_label"),
                     filter_employe_id = jo.GetString("filter_employe_id"),
                 });
            // The paged query below reads this staged table, so it must follow the Execute above.
            string tableName = sqlTemp.TableName;

            var sqlBuilder = new StringBuilder();
            // All filters were applied while staging, which is why PageQuery receives an empty
            // parameter object.
            sqlBuilder.AppendLine($@"SELECT CAST(a.customer_id AS VARCHAR(50)) AS customer_id,a.customer_name,a.s_type,a.nums,
                                      a.spsums,a.last_goods_date,a.not_indent_day_number
                               FROM {tableName} AS a");
            pt.Sql = sqlBuilder.ToString();
            // Pages are sorted by customer name.
            pt.PrimaryKey = "customer_name";
            var dt = db.PageQuery(pt, new { });

            return dt;
        }

        /// <summary>
        /// 获取图片预定单款式配置的二手价
        /// </summary>
        /// <returns></returns>
        public DbObject GetStyleOtherPrice(DbBase db, string style_id)
        {
            var sqlBuilder = new StringBuilder();
            // Returns only jy_price from the style row.
            sqlBuilder.AppendLine(@"SELECT a.jy_price FROM dbo.b_style AS a WHERE a.id = @style_id");
            var dr = db.QueryItem(sqlBuilder.ToString(), new { style_id });

            return dr;
        }

        /// <summary>
        /// 验证订单商品数据的匹配性
        /// </summary>
        /// <returns></returns>
        public void CheckOrderSub(DbBase db, string id)
        {
            // Used as a guard: it returns normally only when the order exists and neither chk_sure
            // nor sure is above zero. Otherwise it throws ResultException with a deleted-order or
            // settled-order message.
            var drMain = db.QueryItem("SELECT * FROM u_order WHERE id = @id", new { id });
            if (drMain.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }
            if (drMain.GetInt32("chk_sure") > 0 || drMain.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已结算，不允许此操作！");
            }
        }
    }
}

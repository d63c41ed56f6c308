/*
 * Runs the order module's data access through the DbBase each caller passes in: lookup lists for
 * payment methods and brands, customer and member lookups and inserts, and queries for styles,
 * colors, sizes, SKUs and stock. Most methods build a SQL string and bind named parameters from an
 * anonymous object, and none keeps state between calls. The pricing methods share one temp table
 * and must run in order: CreateTempTable copies one active style into it, UpdateTempTableXJPrice
 * reprices rows still marked edit_type 0, BackRoundDigit rounds s_price and recomputes discount,
 * and GetStyle2 reads the single row back.
 */
using System.Linq;
using System.Text;
using Cloud.Public;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 下单数据层
    /// </summary>
    public partial class DAOrder
    {
        /// <summary>
        /// 获取付款方式
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetRemitskfs(DbBase db)
        {
            // Returns at most six active rows of one lookup code, ordered by showorder, then code,
            // then name; id is cast to text so callers get it as a string.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT TOP 6 CAST(id AS VARCHAR(50)) AS id,code,name
FROM dbo.b_looksub 
WHERE code='2014' AND states = 1
ORDER BY showorder,code,name");
            return db.Query(sb.ToString(), new
            {

            });
        }

        /// <summary>
        /// 获取插肩款存在的品牌
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetBrand(DbBase db)
        {
            // Only active brand rows whose value_bit is 1 are returned; ISNULL turns a NULL
            // value_bit into 0, so such rows are left out.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS brandid,a.name AS brand_name
FROM dbo.b_looksub AS a
WHERE a.code='1000' AND a.states = 1 AND ISNULL(a.value_bit,0) = 1
ORDER BY a.showorder,a.code,a.name");
            return db.Query(sb.ToString(), new
            {

            });
        }
        /// <summary>
        /// 获取个人可看的品牌列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public DbArray GetBrandByCustomer(DbBase db, string customer_id)
        {
            // The LEFT JOIN keeps every active flagged brand even when the customer has no
            // h_customer_brand row; checkedFlag is then 0, and 1 only where that row's selection
            // is 1.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS brandid,a.name AS brand_name,cast(ISNULL(B.selection,0) as int) as checkedFlag
FROM dbo.b_looksub AS a left join h_customer_brand b on(a.id=b.brand_id and b.customer_id=@customer_id)
WHERE a.code='1000' AND a.states = 1 AND ISNULL(a.value_bit,0) = 1
ORDER BY a.showorder,a.code,a.name");
            return db.Query(sb.ToString(), new
            {
                customer_id = customer_id
            });
        }
        /// <summary>
        /// 获取会员信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public DbObject GetCustomerInfo(DbBase db, string customer_id)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT * FROM dbo.h_customer WHERE id = @customer_id");
            // QueryItem returns a single row object for the customer id.
            return db.QueryItem(sb.ToString(), new
            {
                customer_id = customer_id
            });
        }

        /// <summary>
        /// 获取会员
        /// </summary>
        /// <param name="db"></param>
        /// <param name="mobtel">手机号码</param>
        /// <returns></returns>
        public DbObject GetVipUser(DbBase db, string mobtel)
        {
            // The one phone value is matched against both vipcode and mobtel, and TOP 1 has no
            // ORDER BY, so if several members match, which row comes back is not fixed.
            return db.QueryItem(@"select top 1 * from vip_user where vipcode=@mobtel OR mobtel=@mobtel", new
            {
                mobtel = mobtel
            });
        }

        /// <summary>
        /// 获取会员类型
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject GetVipType(DbBase db)
        {
            // Reads the member type flagged param_default = 1 as a single row.
            return db.QueryItem(@"SELECT * FROM dbo.vip_type WHERE param_default = 1");
        }

        /// <summary>
        /// 会员是否存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="mobtel">手机号</param>
        /// <returns></returns>
        public bool GetVipCard(DbBase db, string mobtel)
        {
            // True when any vip_cardvip row has this phone number as its code; AddCard inserts
            // into the same table.
            return db.ExistsSql(@"select 1 from vip_cardvip where code=@mobtel", new
            {
                mobtel = mobtel
            });
        }

        /// <summary>
        /// 获取会员信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_name">姓名</param>
        /// <param name="custom_mobtel">手机号</param>
        /// <returns></returns>
        public DbObject GetCustomerInfoByName(DbBase db, string customer_name, string custom_mobtel)
        {
            // Both name and mobtel must match, unlike CheckCustomerIsRepeat, which tests the name
            // alone.
            return db.QueryItem(@"SELECT TOP 1 * FROM h_customer where name = @customer_name AND mobtel = @custom_mobtel", new
            {
                customer_name = customer_name,
                custom_mobtel = custom_mobtel
            });
        }

        /// <summary>
        /// 会员充值卡
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddCard(DbBase db, object data)
        {
            // Inserts the given object as one vip_cardvip row, the table GetVipCard checks.
            db.Insert("vip_cardvip", data);
        }

        /// <summary>
        /// 会员充值
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddUser(DbBase db, object data)
        {
            // Inserts the given object as one vip_user row, the table GetVipUser reads.
            db.Insert("vip_user", data);
        }

        /// <summary>
        /// 会员添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddCustom(DbBase db, object data)
        {
            // Inserts into h_customer, the table read by CheckCustomerIsRepeat, GetCustomerInfo
            // and GetCustomerInfoByName.
            db.Insert("h_customer", data);
        }

        /// <summary>
        /// 注册会员是否重名
        /// </summary>
        /// <param name="db"></param>
        /// <param name="custom_name"></param>
        /// <returns></returns>
        public bool CheckCustomerIsRepeat(DbBase db, string custom_name)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT TOP 1 1 FROM h_customer WHERE name = @custom_name");
            // True as soon as any customer already has this exact name; the phone number is not
            // compared.
            return db.ExistsSql(sb.ToString(), new
            {
                custom_name = custom_name
            });
        }

        /// <summary>
        /// 修改会员信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void UpdateCustom(DbBase db, object data, object where)
        {
            // Both data and where are objects; the where object picks which h_customer rows get
            // the data values.
            db.Update("h_customer", data, where);
        }
        /// <summary>
        /// 款色码存在否
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id">款号</param>
        /// <returns></returns>
        public bool existsStyleColorAndSize(DbBase db, string style_id)
        {
            // Only style_id is compared, so any b_clothing row for the style, whatever its color
            // or size, makes this true.
            return db.ExistsSql(@"SELECT TOP 1 id  FROM dbo.b_clothing WHERE style_id = @style_id;", new
            {
                style_id = style_id,
            });
        }
        /// <summary>
        /// 创建临时录入款式价格表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">款号</param>
        /// <returns></returns>
        public string CreateTempTable(DbBase db, Cloud.Public.CloudParamEntity p, string id)
        {
            // The SqlBuilderEntity owns the temp table; its TableName is returned so the
            // repricing, rounding and reading methods can be given it as temp_table.
            Cloud.Public.Entity.SqlBuilderEntity temp = new Cloud.Public.Entity.SqlBuilderEntity(db);
            // Copies at most one active b_style row. Each new row starts with discount 1, s_price
            // equal to x_price and edit_type 0, so it counts as not yet repriced.
            string sql = @"SELECT TOP 1 id as style_id,styleid,s_name,x_price,1.000000 AS discount,
		x_price AS s_price,j_price,j_cost,comment,0 AS edit_type
into @@temptable
FROM dbo.b_style a WHERE states=1 AND id=@id";
            temp.Sql.AppendLine(sql);
            temp.Execute(new
            {
                id = id
            });
            // Returns the name of the table the select filled; an inactive or unknown id leaves it
            // empty.
            return temp.TableName;

        }

        /// <summary>
        /// 更新临时表 现价
        /// </summary>
        /// <param name="db"></param>
        /// <param name="x_price">现价类型</param>
        /// <param name="temp_table">临时表</param>
        /// <param name="table_main">采购订单表对应的表</param>
        /// <param name="table_style">款式表对应的表</param>
        /// <param name="id">采购订单Id</param>
        public void UpdateTempTableXJPrice(DbBase db, string x_price, string temp_table, string table_main, string table_style, string id)
        {
            StringBuilder sb = new StringBuilder();
            // Each branch writes s_price from one source and sets discount = new price / x_price,
            // cast to six decimals, or 0 when x_price is 0 or NULL. Example: x_price 200 and style
            // price 160 give s_price 160 and discount 0.800000.
            if (x_price == "取款式现价")
            {
                // Only rows still at edit_type 0 are updated, and each is set to 1, so a second
                // call on the same table changes nothing.
                sb.AppendLine(@"UPDATE a SET a.discount=CASE ISNULL(a.x_price,0) WHEN 0 THEN 0 ELSE CAST(isnull(b.x_price,0)/ISNULL(a.x_price,0) AS NUMERIC(18,6)) END,s_price=isnull(b.x_price,0),a.edit_type = 1
FROM " + temp_table + @" a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.edit_type = 0");
            }

            if (x_price == "取款式计划成本")
            {
                sb.AppendLine(@"UPDATE a SET a.discount=CASE ISNULL(a.x_price,0) WHEN 0 THEN 0 ELSE CAST(isnull(b.h_cost,0)/ISNULL(a.x_price,0) AS NUMERIC(18,6)) END,s_price=isnull(b.h_cost,0),a.edit_type = 1
FROM " + temp_table + @" a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.edit_type = 0");
            }

            if (x_price == "取款式实际成本")
            {
                sb.AppendLine(@"UPDATE a SET a.discount=CASE ISNULL(a.x_price,0) WHEN 0 THEN 0 ELSE CAST(isnull(b.j_cost,0)/ISNULL(a.x_price,0) AS NUMERIC(18,6)) END,s_price=isnull(b.j_cost,0),a.edit_type = 1
FROM " + temp_table + @" a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.edit_type = 0");
            }

            // Last purchase price: #temp takes the supplier of order @id from table_main, #temp1
            // takes confirmed (sure > 0) receipts of that supplier for the styles in the temp
            // table, and #temp2 keeps each style's latest sure_date. If several receipts share
            // that date, MIN picks the lowest, for example 90 from 95 and 90.
            if (x_price == "取最后进货价")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.supplier_id
INTO #temp
FROM " + table_main + @" AS a (NOLOCK)
WHERE a.id = @id

IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
SELECT a.id,b.style_id,b.s_price,a.sure_date
INTO #temp1
FROM dbo.u_indepot AS a (NOLOCK)
INNER JOIN dbo.u_indepotstyle AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp AS c ON a.supplier_id = c.supplier_id
INNER JOIN " + temp_table + @" AS d ON b.style_id = d.style_id
WHERE a.sure > 0

IF OBJECT_ID('tempdb..#temp2') <> 0 DROP TABLE #temp2
SELECT k1.style_id,MIN(k1.s_price) AS s_price
INTO #temp2
FROM (
	SELECT a.id,a.style_id,a.s_price,a.sure_date 
    FROM #temp1 AS a
	WHERE sure_date = (
	   SELECT MAX(b.sure_date) FROM #temp1 AS b WHERE a.style_id = b.style_id
    )
) AS k1
GROUP BY k1.style_id

UPDATE a SET a.discount = CASE ISNULL(a.x_price,0) WHEN 0 THEN 0 ELSE CAST(ISNULL(b.s_price,0) / ISNULL(a.x_price,0) AS NUMERIC(18,6)) END,
             a.s_price = ISNULL(b.s_price,0),
             a.edit_type = 1
FROM " + temp_table + @" AS a
INNER JOIN #temp2 AS b ON a.style_id = b.style_id
WHERE a.edit_type = 0");
            }

            // Same three steps, but LEFT JOIN #temp2 keeps styles with no receipt from the
            // supplier and prices them at b_style.j_cost. Example: no receipt, x_price 200, j_cost
            // 120 gives s_price 120 and discount 0.600000.
            if (x_price == "取最后进货价(无价格取实际成本)")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.supplier_id
INTO #temp
FROM " + table_main + @" AS a (NOLOCK)
WHERE a.id = @id

IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
SELECT a.id,b.style_id,b.s_price,a.sure_date
INTO #temp1
FROM dbo.u_indepot AS a (NOLOCK)
INNER JOIN dbo.u_indepotstyle AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp AS c ON a.supplier_id = c.supplier_id
INNER JOIN " + temp_table + @" AS d ON b.style_id = d.style_id
WHERE a.sure > 0

IF OBJECT_ID('tempdb..#temp2') <> 0 DROP TABLE #temp2
SELECT k1.style_id,MIN(k1.s_price) AS s_price
INTO #temp2
FROM (
	SELECT a.id,a.style_id,a.s_price,a.sure_date 
    FROM #temp1 AS a
	WHERE sure_date = (
	   SELECT MAX(b.sure_date) FROM #temp1 AS b WHERE a.style_id = b.style_id
    )
) AS k1
GROUP BY k1.style_id

UPDATE a SET a.discount = CASE WHEN ISNULL(b.style_id, '') = '' AND ISNULL(a.x_price,0) = 0 THEN 0 
							   WHEN ISNULL(b.style_id, '') = '' AND ISNULL(a.x_price,0) != 0  THEN  CAST(ISNULL(c.j_cost, 0) / ISNULL(a.x_price,0) AS NUMERIC(18,6)) 
							   ELSE 
							      (CASE WHEN ISNULL(a.x_price,0) = 0 THEN 0 ELSE CAST(ISNULL(b.s_price,0) / ISNULL(a.x_price,0) AS NUMERIC(18,6)) END)
						  END,
             a.s_price = CASE WHEN ISNULL(b.style_id, '') = '' THEN ISNULL(c.j_cost, 0) ELSE ISNULL(b.s_price,0) END,
             a.edit_type = 1
FROM " + temp_table + @" AS a
LEFT JOIN #temp2 AS b ON a.style_id = b.style_id
INNER JOIN b_style AS c ON a.style_id = c.id
WHERE a.edit_type = 0");
            }

            // Same three steps, but a style with no receipt from the supplier gets s_price 0 and
            // discount 0 rather than a fallback cost.
            if (x_price == "取最后进货价(无价格取0)")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.supplier_id
INTO #temp
FROM " + table_main + @" AS a (NOLOCK)
WHERE a.id = @id

IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
SELECT a.id,b.style_id,b.s_price,a.sure_date
INTO #temp1
FROM dbo.u_indepot AS a (NOLOCK)
INNER JOIN dbo.u_indepotstyle AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp AS c ON a.supplier_id = c.supplier_id
INNER JOIN " + temp_table + @" AS d ON b.style_id = d.style_id
WHERE a.sure > 0

IF OBJECT_ID('tempdb..#temp2') <> 0 DROP TABLE #temp2
SELECT k1.style_id,MIN(k1.s_price) AS s_price
INTO #temp2
FROM (
	SELECT a.id,a.style_id,a.s_price,a.sure_date 
    FROM #temp1 AS a
	WHERE sure_date = (
	   SELECT MAX(b.sure_date) FROM #temp1 AS b WHERE a.style_id = b.style_id
    )
) AS k1
GROUP BY k1.style_id

UPDATE a SET a.discount = CASE WHEN ISNULL(b.style_id, '') = '' THEN 0 ELSE 
                                    (CASE WHEN ISNULL(a.x_price,0) = 0 THEN 0 ELSE 
                                               CAST(ISNULL(b.s_price,0) / ISNULL(a.x_price,0) AS NUMERIC(18,6)) END)
                          END,
             a.s_price = CASE WHEN ISNULL(b.style_id, '') = '' THEN 0 ELSE ISNULL(b.s_price,0) END,
             a.edit_type = 1
FROM " + temp_table + @" AS a
LEFT JOIN #temp2 AS b ON a.style_id = b.style_id
INNER JOIN b_style AS c ON a.style_id = c.id
WHERE a.edit_type = 0");
            }
            // @id is bound for every branch; only the last-purchase branches read it.
            db.Execute(sb.ToString(), new { id = id });

        }

        /// <summary>
        /// 更新临时表 取整
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_table">临时表</param>
        /// <param name="digit_name">取整方式 可用 四舍五入 只入不舍 只舍不入</param>
        /// <param name="digit">取几位小数</param>
        public void BackRoundDigit(DbBase db, string temp_table, string digit_name, int digit)
        {
            StringBuilder sb = new StringBuilder();
            // Rounds s_price and then recomputes discount from the rounded price; when x_price is
            // 0 or NULL, discount becomes 1, not 0 as in UpdateTempTableXJPrice. No edit_type
            // filter applies, so every row is rounded.
            if (digit_name == "四舍五入")
            {
                // Only this branch uses digit, and a value below 0 or above 6 becomes 6.
                if (digit < 0 || digit > 6)
                {
                    digit = 6;
                }
                // Example: s_price 123.456 with digit 1 rounds to 123.5, and with x_price 200 the
                // discount becomes 0.6175.
                sb.AppendLine(@"
UPDATE a SET a.discount = CASE WHEN ISNULL(x_price, 0) = 0 THEN 1 ELSE ROUND(a.s_price, " + digit.ToString() + ") / x_price END ,\r\n\t         a.s_price = ROUND(a.s_price, " + digit.ToString() + ")\r\nFROM " + temp_table + " AS a");
            }
            else if (digit_name == "只入不舍")
            {
                // CEILING rounds up to a whole unit and ignores digit, so 123.456 becomes 124.
                sb.AppendLine(@"
UPDATE a SET a.discount = CASE WHEN ISNULL(x_price, 0) = 0 THEN 1 ELSE CEILING(a.s_price) / x_price END ,
	         a.s_price = CEILING(a.s_price)
FROM " + temp_table + " AS a");
            }
            else if (digit_name == "只舍不入")
            {
                // FLOOR rounds down to a whole unit and ignores digit, so 123.456 becomes 123.
                sb.AppendLine(@"
UPDATE a SET a.discount = CASE WHEN ISNULL(x_price, 0) = 0 THEN 1 ELSE FLOOR(a.s_price) / x_price END ,
	         a.s_price = FLOOR(a.s_price)
FROM " + temp_table + " AS a");
            }
            db.Execute(sb.ToString(), new { });
        }

        /// <summary>
        /// 获取临时表里的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_table">临时表</param>
        /// <returns></returns>
        public DbObject GetStyle2(DbBase db, string temp_table)
        {
            // Returns one row; CreateTempTable's TOP 1 puts at most one row in the table.
            return db.QueryItem(@"select * from " + temp_table);
        }

        /// <summary>
        /// 获取颜色列表
        /// </summary>
        /// <param name="style_id">款式表</param>
        /// <returns></returns>
        public DbArray GetColor(DbBase db, string style_id)
        {
            // ROW_NUMBER renumbers showorder from 1 in display order, so gaps or repeats in
            // b_color.showorder do not reach the caller. Only active color links of the style are
            // listed.
            return db.Query(@"
SELECT CAST(a.color_id AS VARCHAR(50)) AS color_id,b.colorid,b.colorname,
       ROW_NUMBER() OVER(ORDER BY b.showorder,b.colorid) AS showorder,colorrgb
FROM dbo.b_stylesubc a,dbo.b_color b
WHERE a.color_id = b.id and a.style_id=@style_id and a.states=1
ORDER BY b.showorder,b.colorid", new
            {
                style_id = style_id
            });
        }

        /// <summary>
        /// 获取尺码列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id">款式表</param>
        /// <returns></returns>
        public DbArray GetSize(DbBase db, string style_id)
        {
            // Works like GetColor, but for the style's active sizes, and returns at most 30.
            return db.Query(@"
SELECT TOP 30 CAST(a.size_id AS VARCHAR(50)) AS size_id,b.sizeid,b.sizename,
	   ROW_NUMBER() OVER(ORDER BY b.showorder,b.sizeid) AS showorder
FROM dbo.b_stylesubs a,dbo.b_size b
WHERE a.size_id=b.id and a.style_id=@style_id and a.states=1
ORDER BY b.showorder,b.sizeid", new
            {
                style_id = style_id
            });
        }

        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id">仓库Id</param>
        /// <param name="style_id">款式表</param>
        /// <returns></returns>
        public DbArray GetColorStock(DbBase db, string depot_id, string style_id)
        {
            // #temp first holds on-hand stock summed per color and size for the depot and style.
            // The MERGE then adds in-transit quantities: transports confirmed by now and not yet
            // received, either not confirmed on arrival or with an arrival date still ahead.
            // Matching color and size rows get zt_nums; other combinations are inserted with
            // k_nums left unset.
            string sql = @"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT b.color_id,b.size_id,SUM(a.k_num) AS k_nums,0 AS zt_nums
INTO #temp
FROM view_b_stock AS a (nolock)
INNER JOIN dbo.b_clothing AS b (nolock) ON a.clothing_id = b.id
WHERE a.depot_id = @depot_id AND b.style_id = @style_id
GROUP BY b.color_id,b.size_id;

MERGE INTO #temp AS aa
USING
(
	SELECT b.color_id,b.size_id,sum(a.nums) as zt_nums
	FROM dbo.view_stock_transport a 
	LEFT JOIN dbo.b_clothing b (nolock) ON a.clothing_id = b.id
	WHERE a.depot_id = @depot_id AND b.style_id = @style_id
		  AND a.sure_date <= GETDATE()
		  AND (a.get_sure = 0 OR a.getsure_date > GETDATE())
	GROUP BY b.color_id,b.size_id
) AS bb ON aa.color_id = bb.color_id AND aa.size_id = bb.size_id
WHEN MATCHED THEN UPDATE SET aa.zt_nums = bb.zt_nums	
WHEN NOT MATCHED THEN INSERT (color_id,size_id,zt_nums)
VALUES(bb.color_id,bb.size_id,bb.zt_nums);  

SELECT * FROM #temp";
            // The final SELECT of the batch is what Query returns, one row per color and size
            // combination.
            return db.Query(sql, new
            {
                depot_id = depot_id,
                style_id = style_id
            });
        }
        /// <summary>
        /// 检查客户是否有该品牌的权限
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_id"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public bool CheckCustomerBrand(DbBase db, string customer_id, string style_id)
        {
            StringBuilder sb = new StringBuilder();
            // True only when the customer has selection = 1 for the brand that owns the style and
            // that brand appears in view_brand; a style of any other brand gives false.
            sb.AppendLine(@"
SELECT TOP 1 1
FROM dbo.h_customer_brand AS a
INNER JOIN dbo.view_brand AS b ON a.brand_id = b.id
WHERE a.selection = 1 
AND a.customer_id = @customer_id
AND EXISTS(SELECT TOP 1 1 FROM dbo.b_style t1 WHERE t1.brand_id = a.brand_id AND t1.id = @style_id)");
            return db.ExistsSql(sb.ToString(), new
            {
                customer_id = customer_id,
                style_id = style_id
            });
        }

        /// <summary>
        /// Returns the id of the b_clothing SKU row for the given style, color and size.
        /// </summary>
        public DbObject GetWholeSaleSku(DbBase db,string style_id,string color_id,string size_id)
        {
            StringBuilder sb=new StringBuilder();
            sb.AppendLine(@"
SELECT TOP 1 a.id
FROM dbo.b_clothing AS a
WHERE a.style_id=@style_id AND a.color_id=@color_id AND a.size_id=@size_id");
            return db.QueryItem(sb.ToString(), new
            {
                style_id=style_id,
                color_id=color_id,
                size_id=size_id
            });
        }
    }
}

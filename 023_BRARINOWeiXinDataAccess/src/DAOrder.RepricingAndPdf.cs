/*
 * Reads and writes order data in SQL Server through the DbBase helper, covering order and line
 * updates, batch numbering, payment lookups, sums, write-off candidates, repricing of imported
 * lines, printable order data and undoing an order's settlement. The repricing path depends on
 * call order: InsertSubData creates and fills a table under a caller-chosen name, and
 * CheckBrandPower, UpdateAgainSubData and UpdateAgainSubDataUpPrice then read or rewrite that same
 * table. The print path is also ordered: InsertPDFOrderSize creates a size table with generated
 * sizeN labels, GetPDFOrderSize reads it back, and GetPDFOrderSub turns those labels into pivot
 * columns. Temporary tables are dropped and rebuilt inside each batch, so calls share no state
 * beyond the named tables.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {
        public void UpdateOrder(DbBase db, object data, object where)
        {
            db.Update("u_order", data, where);
        }
        public void UpdateOrderSub(DbBase db, object data, object where)
        {
            db.Update("u_ordersub", data, where);
        }
        /// <summary>
        /// The next batch number is one more than the larger of two candidates: the highest numeric
        /// boxid among u_order rows of this d_type, and the boxid of one u_order_boxunid row. For
        /// example, a highest u_order value of 41 and a table value of 50 give 51. If both
        /// candidates are NULL, the result is 1. Every boxid of that type must convert to INT, or
        /// the query fails.
        /// </summary>
        public DbObject GetMaxBoxidOrder(DbBase db, int d_type)
        {
            // The MAX subquery always returns a row, NULL when no order has this d_type. The outer
            // MAX skips that NULL, and ISNULL turns an all-NULL result into 1.
            string sql = @"SELECT ISNULL(MAX(boxid), 1) AS boxid
FROM (
	SELECT TOP 1 MAX(CAST(ISNULL(a.boxid, 0) AS INT)) + 1 AS boxid 
	FROM dbo.u_order AS a 
	WHERE a.d_type = @d_type
	UNION ALL
	SELECT TOP 1 ISNULL(a.boxid, 0) + 1 AS boxid 
	FROM dbo.u_order_boxunid AS a
) AS a";
            return db.QueryItem(sql, new
            {
                @d_type= d_type
            });
        }
      /// <summary>
      /// 得到待选支付方式中某一支付方式的信息
      /// </summary>
      /// <param name="id">支付方式的ID</param>
        public DbObject GetSkfsInfoById(DbBase db, string id)
        {
            StringBuilder strb = new StringBuilder();
            strb.AppendLine("SELECT * FROM view_skfs AS a WHERE a.id = @id");
            return db.QueryItem(strb.ToString(), new
            {
                @id = id
            });
        }
        /// <summary>
        /// Returns one row even when the order has no lines: s1 is the sum of the lines' fcalcsums
        /// and s2 the sum of u_orderemp.sums for the same code. An empty side gives NULL.
        /// </summary>
        public DbObject getRetailFcalcAndEmpSums(DbBase db, string id)
        {
            string sql = @"select sum(fcalcsums) as s1,
    (select sum(sums) from u_orderemp where code = @id) as s2
from u_ordersub where code = @id;";
            return db.QueryItem(sql,new {id = id});
        }
        /// <summary>
        /// Lines with a negative quantity are valued at fcalcprice and all others at s_price. For
        /// example, 2 × 100 plus -1 × 80 (fcalcprice) gives s1 = 120.
        /// </summary>
        public DbObject getRetailSpSumsAndEmpSums2(DbBase db, string id)
        {
            string sql = @"select sum(CASE WHEN nums<0 THEN fcalcprice ELSE s_price END *nums) as s1,
    (select sum(sums) from u_orderemp where code = @id) as s2
from u_ordersub where code = @id;";
            return db.QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// Every line is valued at s_price. For the same lines as the previous method, 2 × 100 plus
        /// -1 × 100 gives s1 = 100.
        /// </summary>
        public DbObject getRetailSpSumsAndEmpSums(DbBase db, string id)
        {
            string sql = @"select sum(s_price*nums) as s1,
    (select sum(sums) from u_orderemp where code = @id) as s2
from u_ordersub where code = @id;";
            return db.QueryItem(sql, new { id = id });
        }
        public DbArray GetWholeSaleRetailWriteOff(DbBase db, CloudParamEntity p)
        {
            StringBuilder sbr = new StringBuilder();
            // #temp_main holds this customer's entries with sure = 1, ov_sure = 0, a non-zero
            // balance and no by_occupy mark. set_date becomes a 10-character year-month-day
            // string, and the name, total, comment and chk_boxid columns start empty for the
            // updates below to fill.
            sbr.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT CAST(a.id AS VARCHAR(50)) AS id,
	   CAST(a.order_id AS VARCHAR(50)) AS order_id,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       CAST(a.customer_id AS VARCHAR(50)) AS customer_id,
       a.boxid,CONVERT(VARCHAR(10),a.set_date,126) AS set_date,
       CAST(a.employe_id AS VARCHAR(50)) AS employe_id,
       CONVERT(VARCHAR(100),'') AS employe_name,
       CONVERT(NUMERIC(18,6),0) AS spsums,
       ISNULL(a.balance,0) AS jy_sums,
       CAST('' AS VARCHAR(500)) AS comment,
       a.chk_order_id,
       CAST('' AS VARCHAR(50)) AS chk_boxid
INTO #temp_main
FROM dbo.h_balance_customer AS a
WHERE ISNULL(a.sure,0) = 1 
AND ISNULL(a.ov_sure,0) = 0
AND ISNULL(a.balance,0) != 0 
AND a.customer_id = @customer_id
--AND CASE WHEN ISNULL(a.chk_order_id,0) = 0 THEN @id ELSE a.chk_order_id END = @id
--AND a.depot_id = @sys_depot_id
AND ISNULL(a.by_occupy, 0) = 0

UPDATE a SET a.comment = ISNULL(b.comment,'')
FROM #temp_main AS a 
INNER JOIN u_order AS b (NOLOCK) ON a.order_id = b.id

IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT *
INTO #temp
FROM #temp_main AS a
WHERE 1 = 1");
            // A dpt_type of "0" limits the list to the caller's own depot through p.Depot_Id. Any
            // other value keeps all depots.
            if (p.Get("dpt_type").Value == "0")
            {
                sbr.AppendLine("AND a.depot_id = @sys_depot_id");
            }
            // set_date is now text, so these bounds compare as strings. They order correctly only
            // when they are passed in the same year-month-day form.
            if (!string.IsNullOrEmpty(p.Get("begdate").Value))
            {
                sbr.AppendLine("AND a.set_date >= @begdate");
            }
            if (!string.IsNullOrEmpty(p.Get("enddate").Value))
            {
                sbr.AppendLine("AND a.set_date <= @enddate");
            }
            if (!string.IsNullOrEmpty(p.Get("comment").Value))
            {
                sbr.AppendLine("AND a.comment = @comment");
            }
            // Entries already checked against a different order show that order's boxid. Entries
            // checked against @id, or whose chk_order_id matches no order, keep an empty
            // chk_boxid.
            sbr.AppendLine(@"
UPDATE a SET a.chk_boxid = CASE WHEN a.chk_order_id != @id THEN CAST(b.boxid AS VARCHAR(100)) ELSE '' END
FROM #temp AS a
INNER JOIN dbo.u_order AS b ON a.chk_order_id = b.id");
            // spsums is the sum of nums × s_price over each order's lines. The final inner joins
            // drop entries whose customer or depot row is missing, and the result is the newest
            // 100 batch numbers first.
            sbr.AppendLine(@"
UPDATE a SET a.employe_name = b.name
FROM #temp AS a
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id

UPDATE a SET a.spsums = b.spsums
FROM #temp AS a
INNER JOIN (
	SELECT t1.code,SUM(t1.nums * t1.s_price) AS spsums
	FROM dbo.u_ordersub AS t1 
	INNER JOIN #temp AS t2 ON t1.code = t2.order_id
	GROUP BY t1.code
) AS b ON a.order_id = b.code

SELECT TOP 100 *
FROM (
    SELECT a.*,b.name AS customer_name,c.s_name AS depot_name
    FROM #temp AS a
    INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
    INNER JOIN b_depot AS c ON a.depot_id = c.id
) AS a
ORDER BY boxid DESC");

            // Every parameter is always bound, even when its filter clause was not appended above,
            // so the SQL text can vary without changing the parameter set.
            return db.Query(sbr.ToString(),new
            {
                @id = p.Get("id").Value,
                @sys_depot_id = p.Depot_Id,
                @customer_id = p.Get("customer_id").Value,
                @depot_id = p.Get("depot_id").Value,
                @begdate = p.Get("begdate").Value,
                @enddate = p.Get("enddate").Value,
                @comment = p.Get("comment").Value
            });
        }

        /// <summary>
        /// Builds ready-to-add one-unit lines for each style listed in h_style_customer. Each line
        /// uses a clothing item of that style whose color and size names match the fixed values in
        /// the WHERE clause, priced at x_price with discount 1. GROUP BY style_id with MAX
        /// collapses duplicate customer links and multiple matching items into one row per style.
        /// </summary>
        public DbArray GetSpecialStyle(DbBase db)
        {
            return db.Query(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.styleid,a.s_name,a.x_price,a.j_price,a.image_url
INTO #temp
FROM dbo.b_style AS a
INNER JOIN dbo.h_style_customer AS b ON a.id = b.style_id

SELECT CAST(a.style_id AS VARCHAR(50)) AS id,
       CAST(a.style_id AS VARCHAR(50)) AS style_id, 
       MAX(CAST(a.color_id AS VARCHAR(50))) AS color_id,
	   MAX(CAST(a.size_id AS VARCHAR(50))) AS size_id,
	   MAX(b.image_url) AS image_url,
       MAX(b.styleid) AS code,
       MAX(b.s_name) AS name,
       MAX(b.styleid +' '+b.s_name)  AS styleid,
       MAX(b.styleid +'、'+b.s_name)  AS show_name,
       MAX(c.colorid) AS colorid,
       MAX(c.colorname) AS colorname,
       MAX(d.sizeid) AS sizeid,
       MAX(d.sizename) AS sizename,
       1 AS nums,
       MAX(b.x_price) AS x_price,
       MAX(b.j_price) AS j_price,
       1 AS discount,
       MAX(b.x_price) AS s_price,
       MAX(b.x_price) AS spsums
FROM dbo.b_clothing AS a
INNER JOIN #temp AS b ON a.style_id = b.id
INNER JOIN dbo.b_color AS c ON a.color_id = c.id
INNER JOIN dbo.b_size AS d ON a.size_id = d.id
WHERE c.colorname = '均色' AND d.sizename IN ('均码','F')
GROUP BY a.style_id
ORDER BY styleid;");
        }
        /// <summary>
        /// tableName must not exist yet, because CREATE TABLE fails otherwise. arr_sub is
        /// bulk-inserted into the new table, and each row comes back with success = 'true' when its
        /// style_id has an h_style_customer row and 'false' otherwise.
        /// </summary>
        public DbArray InsertSubData(DbBase db, string tableName, DbArray arr_sub)
        {
            StringBuilder strb = new StringBuilder();
            strb.AppendLine("\r\nCREATE TABLE " + tableName + @"
(
  clothing_id VARCHAR(100) ,
  color_id VARCHAR(100) ,
  colorid VARCHAR(100) ,
  colorname VARCHAR(100) ,
  size_id VARCHAR(100) ,
  sizeid VARCHAR(100) ,
  sizename VARCHAR(100) ,
  nums INT ,
  id VARCHAR(100) ,
  code VARCHAR(100) ,
  name VARCHAR(100) ,
  show_name VARCHAR(200) ,
  x_price NUMERIC(18, 6) ,
  j_price NUMERIC(18, 6) ,
  s_price NUMERIC(18, 6) ,
  discount NUMERIC(18, 6) ,
  image_url VARCHAR(1000) ,
  one_s_price NUMERIC(18, 6) ,
  cus_discount NUMERIC(18, 6) ,
  style_id VARCHAR(100) ,
  styleid VARCHAR(200) ,
  spsums NUMERIC(18, 6) ,
  px_price NUMERIC(18, 6) ,
  k_price NUMERIC(18, 6)
);");
            db.Execute(strb.ToString(), new { });
            db.InsertDbArry(tableName, arr_sub);
            return db.Query(@"
SELECT a.*,CASE WHEN ISNULL(b.id,'') != '' THEN 'true' ELSE 'false' END AS success 
FROM " + tableName + @" AS a
LEFT JOIN h_style_customer AS b ON a.style_id = b.style_id");
        }
        /// <summary>
        /// Returns true when at least one brand among the table's styles is selected (selection =
        /// 1) for the customer and appears in view_brand. For example, lines of brands A and B with
        /// only A selected still return true.
        /// </summary>
        public bool CheckBrandPower(DbBase db, string tableName, string customer_id)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine(@"
SELECT TOP 1 1
FROM dbo.h_customer_brand AS a
INNER JOIN dbo.view_brand AS b ON a.brand_id = b.id
WHERE a.selection = 1
AND a.customer_id = @customer_id
AND EXISTS(
    SELECT TOP 1 1 FROM(
    SELECT b.brand_id
    FROM " + tableName + @" AS a
    INNER JOIN dbo.b_style AS b ON a.style_id = b.id
    GROUP BY b.brand_id
    ) AS k1 WHERE k1.brand_id = a.brand_id
)");
            return db.ExistsSql(sbr.ToString(),new { customer_id = customer_id});
        }

        /// <summary>
        /// Reprices the lines already loaded into tableName from b_style, using the price column
        /// named by dtype. Styles linked in h_style_customer are then overwritten with a fixed
        /// price at discount 1.
        /// </summary>
        public DbArray UpdateAgainSubData(DbBase db, string tableName, string dtype, decimal cus_discount,CloudParamEntity p)
        {
            StringBuilder strb = new StringBuilder();
            // With the flag on, 'px_price' gives ROUND(px_price × cus_discount, 0) and 'k_price'
            // gives k_price, and the discount is that price divided by px_price. For example,
            // px_price 199 × 0.8 = 159.2, which rounds to 159; the discount is then 0.798995, and
            // 3 units give spsums 477. A px_price of 0 forces discount 1. Any other dtype makes
            // the price NULL.
            if (p.SystemParams.GetBoolean("P1022056"))
            {
                strb.AppendLine(@"
UPDATE a SET a.discount = (CASE WHEN ISNULL(b.px_price,0) = 0 THEN 1 ELSE CAST((CASE WHEN @dtype = 'px_price' THEN ROUND(b.px_price * @cus_discount,0)
                               WHEN @dtype = 'k_price' THEN b.k_price END)/b.px_price AS NUMERIC(18,6)) END),
             a.s_price = (CASE WHEN @dtype = 'px_price' THEN ROUND(b.px_price * @cus_discount,0)
                               WHEN @dtype = 'k_price' THEN b.k_price END),
             a.spsums = (CASE WHEN @dtype = 'px_price' THEN ROUND(b.px_price * @cus_discount,0)
                               WHEN @dtype = 'k_price' THEN b.k_price END) * nums
FROM " + tableName + @" AS a
INNER JOIN b_style AS b ON a.style_id = b.id

UPDATE a SET a.discount = 1,a.s_price = b.px_price,a.spsums = b.px_price * a.nums
FROM " + tableName + @" AS a
INNER JOIN 
(
    SELECT k1.id,k1.px_price
    FROM dbo.b_style AS k1
    INNER JOIN dbo.h_style_customer AS k2 ON k1.id = k2.style_id
) AS b ON a.style_id = b.id

SELECT * FROM " + tableName);
            }
            else
            {
                // With the flag off, 'px_price' uses px_price unchanged (cus_discount plays no
                // part) or 'k_price' uses k_price, and the discount is measured against the line's
                // own x_price. Styles in h_style_customer are then reset to b_style.x_price.
                strb.AppendLine(@"
UPDATE a SET a.discount = (CASE WHEN ISNULL(b.x_price,0) = 0 THEN 1 ELSE CAST((CASE WHEN @dtype = 'px_price' THEN b.px_price
                               WHEN @dtype = 'k_price' THEN b.k_price END)/a.x_price AS NUMERIC(18,6)) END),
             a.s_price = (CASE WHEN @dtype = 'px_price' THEN b.px_price
                               WHEN @dtype = 'k_price' THEN b.k_price END),
             a.spsums = (CASE WHEN @dtype = 'px_price' THEN b.px_price 
                               WHEN @dtype = 'k_price' THEN b.k_price END) * nums
FROM " + tableName + @" AS a
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE NOT EXISTS (SELECT style_id FROM h_style_customer AS t1 where t1.style_id = a.id)

UPDATE a SET a.discount = 1,a.s_price = b.x_price,a.spsums = b.x_price * a.nums
FROM " + tableName + @" AS a
INNER JOIN 
(
    SELECT k1.id,k1.x_price
    FROM dbo.b_style AS k1
    INNER JOIN dbo.h_style_customer AS k2 ON k1.id = k2.style_id
) AS b ON a.style_id = b.id

SELECT * FROM " + tableName);
            }
            // A null dtype is sent as an empty string, which matches neither CASE branch.
            return db.Query(strb.ToString(), new { cus_discount = cus_discount, dtype = dtype ?? "" });
        }

        /// <summary>
        /// Reprices each line at the price this customer paid for the same style on that style's
        /// most recent confirmed order (sure &gt; 0). Styles never sold to the customer keep their
        /// current values.
        /// </summary>
        public DbArray UpdateAgainSubDataUpPrice(DbBase db,string tableName, string customer_id)
        {
            StringBuilder strb = new StringBuilder();
            // #temp2 keeps, for each style, only rows on its latest sure_date, and ties on that
            // date take the highest s_price. For example, 120 earlier and then 110 and 115 on the
            // latest date gives 115. Rows with a NULL sure_date never equal the MAX and drop out.
            // An x_price of 0 gives discount 1.
            strb.AppendLine(@"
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
FROM " + tableName + @" AS a
INNER JOIN #temp2 AS b ON a.style_id = b.style_id

SELECT * FROM " + tableName);
            return db.Query(strb.ToString(), new { customer_id = customer_id });
        }
        /// <summary>
        /// When P1001339 is false, rows selecting the brands whose code is in the fixed list are
        /// inserted for the customer, and arr_sub and tableName are not used.
        /// </summary>
        public void BindCustomerBrand(DbBase db, string tableName, DbArray arr_sub, string customer_id,bool P1001339)
        {
            if (!P1001339)
            {
                StringBuilder strb = new StringBuilder();
                strb.AppendLine(@"insert into h_customer_brand(customer_id,brand_id,selection)
select @customer_id,t1.id,1
from view_brand t1 
where code IN ('11')");
                db.Execute(strb.ToString(),new { customer_id = customer_id });
            }
            else
            {
                // When the flag is true, tableName must not exist yet. The arr_sub rows give brand
                // ids in id and a success value, and MERGE updates or inserts one h_customer_brand
                // row per brand. A NULL or 0 success sets selection 0, and any other value sets 1.
                // success is text compared with 0, so it must hold numeric text. Brands not listed
                // keep their current rows.
                StringBuilder strb1 = new StringBuilder();
                strb1.AppendLine("\r\nCREATE TABLE " + tableName + @"
(
  id VARCHAR(100) ,
  brandid VARCHAR(100) ,
  brand_name VARCHAR(100) ,
  success VARCHAR(100)
);");
                db.Execute(strb1.ToString(), new { });
                db.InsertDbArry(tableName, arr_sub);
                db.Execute(@"
MERGE dbo.h_customer_brand AS aa USING
(
	SELECT a.id AS brand_id,ISNULL(success,0) AS success FROM " + tableName + @" AS a
) AS bb ON aa.customer_id = @customer_id AND aa.brand_id = bb.brand_id
WHEN MATCHED THEN UPDATE SET aa.customer_id = @customer_id,
		                     aa.selection = (CASE WHEN ISNULL(bb.success,0)=0 THEN 0 ELSE 1 END)
WHEN NOT MATCHED THEN INSERT(customer_id,brand_id,selection)
VALUES(@customer_id,bb.brand_id,(CASE WHEN ISNULL(bb.success,0)=0 THEN 0 ELSE 1 END));", new { customer_id = customer_id });
            }
        }
        #region 拉帖相关

        public DbObject GetPDFOrderMain(DbBase db, string id)
        {
            DbObject o = db.QueryItem(@"SELECT a.id,a.id AS kd_id,a.d_type
FROM dbo.u_order AS a
INNER JOIN dbo.u_order AS b ON a.id = b.cz_id
WHERE a.id = @id", new { id = id });
            if (o.GetString("d_type") == "17")
            {
                id = o.GetString("kd_id");
            }

            StringBuilder strb = new StringBuilder();
            // Builds a single summary row for the order from the order header, depot, employee
            // (vip_emp_id) and customer. No row is produced if any of these joins fails. The
            // totals and payment columns start at 0 and stay 0 when no matching lines or balance
            // entry exist.
            strb.AppendLine(@"IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT a.id,a.boxid AS 批次号,a.set_date AS 日期,a.comment AS 备注,a.depot_id,a.customer_id,a.cr_date,
       case isnull(a.sure,0) when 1 then '结算' ELSE '未结算' END AS 状态 ,
	   --店铺字段
	   b.depotid AS 店铺编号,b.s_name AS 店铺名称,b.st_add AS 店铺地址,b.st_tel AS 店铺固定电话,b.st_phone AS 店铺移动电话,
	   --营业员
	   c.code AS 营业员编号,c.name AS 营业员名称,
	   --客户字段
	   d.code AS 客户编号,d.name AS 客户名称,d.mobtel AS 客户手机号,d.st_address AS 客户地址,CAST(0 AS INT) AS 总数量,CAST(0 AS FLOAT) AS 总金额,
       CAST(0 AS FLOAT) AS 还款抵扣,
       CAST(0 AS FLOAT) AS 现金,
       CAST(0 AS FLOAT) AS 微信,
       CAST(0 AS FLOAT) AS 支付宝,
       CAST(0 AS FLOAT) AS 刷卡,
       CAST(0 AS FLOAT) AS 汇款,
       CAST(0 AS FLOAT) AS 应付,
       CAST(0 AS FLOAT) AS 实收,
       CAST(0 AS FLOAT) AS 结余,
       CAST(0 AS FLOAT) AS 本单前余额,
       CAST(0 AS FLOAT) AS 本单发生额,
       CAST(0 AS FLOAT) AS 本单后余额
       INTO #temp_summery
       FROM dbo.u_order AS a (NOLOCK)
       INNER JOIN dbo.b_depot AS b (NOLOCK) ON a.depot_id = b.id
       INNER JOIN dbo.b_employe AS c (NOLOCK) ON a.vip_emp_id = c.id
       INNER JOIN dbo.h_customer AS d (NOLOCK) ON a.customer_id = d.id
       WHERE a.id = @id

       UPDATE a SET a.总数量 = b.znums,a.总金额 = b.spsums
       FROM #temp_summery AS a
       INNER JOIN (
           SELECT t1.code,SUM(t1.nums) AS znums,SUM(t1.nums*t1.s_price) AS spsums
           FROM dbo.u_ordersub AS t1
           WHERE t1.code = @id
           GROUP BY t1.code
       ) AS b ON a.id = b.code

       --账户
       update a 
       set a.[还款抵扣]=b.skfs_sjdk,a.[现金]=b.skfs_xj, a.[微信]=b.skfs_weixin,a.[支付宝]=b.skfs_alipay,a.[刷卡]=b.skfs_card,a.[汇款]=b.skfs_remit,a.[应付]     =b.yfsums,a.  [实收]=b.yssums,a.[结余]=b.yesums,
       a.[本单前余额]=b.qc_sums,a.[本单发生额]=b.bd_sums,a.[本单后余额]=b.qm_sums
       from #temp_summery a inner join h_balance_customer b on a.id=b.order_id;
    
UPDATE a SET a.本单后余额 = b.qm_sums
FROM #temp_summery AS a
INNER JOIN (
    SELECT a.id,c.qm_sums
    FROM dbo.u_order AS a
    INNER JOIN dbo.u_order AS b ON a.id = b.cz_id
    INNER JOIN dbo.h_balance_customer AS c ON b.id = c.order_id
    WHERE a.d_type = 17 AND b.d_type = 16 AND a.id = @id
) AS b ON a.id = b.id

       SELECT * 
       FROM #temp_summery");

            // The updates above run in sequence: totals from the lines, then payment and balance
            // figures from this order's h_balance_customer entry. Finally the closing balance is
            // replaced by that of the referencing order when the two orders have the d_type pair
            // named in the last update.
            return db.QueryItem(strb.ToString(), new { id = id });
        }

        /// <summary>
        /// Returns one row per style in the order. Quantity and amount are summed line by line, the
        /// price is the highest line price, and rows are ordered by each style's largest showorder.
        /// For example, lines of 2 × 100 and 1 × 90 give 3, 100 and 290.
        /// </summary>
        public DbArray GetPDFOrderStyle(DbBase db, string id)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine(@"    
SELECT b.style_id,MAX(c.styleid) AS 款式编号,MAX(c.s_name) AS 款式名称,SUM(a.nums) AS 数量,MAX(CAST(a.s_price AS FLOAT)) AS 结算价,SUM(CAST(a.nums * a.s_price AS FLOAT)) AS 结算金额,MAX(c.image_url) AS 图片
FROM dbo.u_ordersub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
WHERE a.code = @id
GROUP BY b.style_id
ORDER BY MAX(a.showorder)");

            return db.Query(sbr.ToString(), new { id = id });
        }

        /// <summary>
        /// SELECT INTO creates temp_size, so the table must not exist yet. It holds the sizes this
        /// style uses in the order, labelled size1, size2 and so on by b_size.showorder; for
        /// example, S, M and L give size1 to size3. These labels later become column names.
        /// </summary>
        public void InsertPDFOrderSize(DbBase db, string id, string style_id, string temp_size)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine(@"
SELECT sub.sizeid,sub.sizename,'size'+CAST(ROW_NUMBER() OVER(ORDER BY sub.showorder) AS VARCHAR(10)) AS sizegroup
INTO " + temp_size + @"
FROM b_size AS sub
INNER JOIN
(
	SELECT b.size_id
	FROM dbo.u_ordersub AS a
    INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
	WHERE a.code = @id AND b.style_id = @style_id
	GROUP BY b.size_id
) AS b ON sub.id =  b.size_id
ORDER BY sub.showorder");

            db.Execute(sbr.ToString(), new { id = id, style_id = style_id });
        }

        /// <summary>
        /// The query has no ORDER BY, so the rows are not guaranteed to come back in label order.
        /// That row order is the column order GetPDFOrderSub produces.
        /// </summary>
        public DbArray GetPDFOrderSize(DbBase db, string temp_size)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine(@"SELECT * FROM " + temp_size);

            return db.Query(sbr.ToString(), new { });
        }

        /// <summary>
        /// Builds the pivot column list s1 and its summed form s2 from the size rows. For example,
        /// size1 and size2 give "size1,size2" and "SUM(size1) AS size1,SUM(size2) AS size2". size
        /// must hold at least one row, or the generated SQL is incomplete.
        /// </summary>
        public DbArray GetPDFOrderSub(DbBase db, string id, string style_id, string temp_size, DbArray size)
        {
            string s1 = "";
            string s2 = "";
            foreach (DbObject o in size)
            {
                s1 = s1 + o.GetString("sizegroup") + ",";
                s2 = s2 + "SUM(" + o.GetString("sizegroup") + ") AS " + o.GetString("sizegroup") + ",";
            }
            s1 = s1.TrimEnd(',');
            s2 = s2.TrimEnd(',');

            StringBuilder sbr = new StringBuilder();
            // PIVOT groups by every column it does not pivot, which here means color and sizeid,
            // so each color can span several rows. The final GROUP BY color with SUM merges them
            // into one row per color. Lines whose size is not in temp_size have no sizegroup and
            // drop out of the pivot.
            sbr.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub
SELECT ROW_NUMBER() OVER(ORDER BY a.showorder) AS xuhao,
       c.colorname AS color,
       d.sizeid AS sizeid,
       a.nums AS nums
INTO #temp_sub
FROM dbo.u_ordersub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
LEFT JOIN dbo.b_color c ON b.color_id = c.id
LEFT JOIN dbo.b_size d ON b.size_id = d.id
WHERE a.code = @id AND b.style_id = @style_id AND ISNULL(a.nums,0)!=0
ORDER BY a.showorder

IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT color," + s1 + @"
INTO #temp_main
FROM 
( 
    SELECT a.color,a.sizeid,a.nums,b.sizegroup 
    FROM #temp_sub AS a
    LEFT JOIN " + temp_size + @" AS b ON a.sizeid = b.sizeid
) P 
PIVOT(SUM(nums) FOR sizegroup IN (" + s1 + ")) AS T \r\n\r\nSELECT color," + s2 + @"
FROM #temp_main
GROUP BY color");

            return db.Query(sbr.ToString(), new { id = id, style_id = style_id });
        }
        #endregion

        #region 退货

        /// <summary>
        /// sure and ov_sure come back as 0 when they are NULL.
        /// </summary>
        public DbObject QueryOrder(DbBase db, string id)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine(@"
select isnull(a.sure,0) as sure,isnull(a.ov_sure,0) as ov_sure,a.depot_id,a.customer_id,sure_date from u_order a where a.id=@id
");

            return db.QueryItem(sbr.ToString(), new { id = id });
        }
        /// <summary>
        /// Looks the employee up by code, with missing bydelorder values returned as 0.
        /// </summary>
        public DbObject QueryEmpItem(DbBase db, string code)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine("SELECT a.depot_id,ISNULL(a.bydelorder_day, 0) AS bydelorder_day,ISNULL(a.bydelorder, 0) AS bydelorder FROM dbo.b_employe AS a WHERE a.code = @code");

            return db.QueryItem(sbr.ToString(), new { code = code });
        }
        /// <summary>
        /// For this order's balance entries with ov_sure &gt; 0, returns the boxid of the entry
        /// each one points to through cz_id. The LEFT JOIN returns a NULL boxid when that entry is
        /// missing.
        /// </summary>
        public DbArray QueryOVCert(DbBase db, string order_id)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine(@"
select b.boxid 
from h_balance_customer a left join h_balance_customer b on a.cz_id=b.id
where a.order_id=@order_id
and a.ov_sure>0
");

            return db.Query(sbr.ToString(), new { order_id = order_id });
        }
        /// <summary>
        /// Undoes the order's settlement. Balance entries that point at this order's entries and
        /// have ov_sure &gt; 0 are unlinked and reset, the order's own entries and u_ordercert rows
        /// are deleted, and the order's states, chk_sure and sure flags return to 0.
        /// </summary>
        public void DoUpdate(DbBase db, string order_id, string retail_id,string depot_id,string customer_id)
        {
            StringBuilder sbr = new StringBuilder();
            // #temp_cz must be filled before the DELETE, because once this order's
            // h_balance_customer rows are gone, no referencing entries can be found through
            // a.order_id.
            sbr.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cz')<>0 DROP TABLE #temp_cz
SELECT b.id 
INTO #temp_cz
FROM dbo.h_balance_customer AS a
LEFT JOIN dbo.h_balance_customer AS b ON b.cz_id = a.id
WHERE a.order_id = @order_id
AND b.ov_sure > 0

UPDATE a SET a.cz_id = NULL,a.cz_code = NULL,a.ov_sure = 0,a.ov_date = NULL,a.ov_name = NULL
FROM dbo.h_balance_customer AS a
WHERE a.id IN (SELECT aa.id FROM #temp_cz AS aa)

DELETE FROM dbo.h_balance_customer WHERE order_id = @order_id

UPDATE a SET a.states = 0,chk_sure = 0,a.sure = 0 FROM u_order AS a WHERE a.id = @order_id
DELETE a FROM dbo.u_ordercert AS a WHERE code = @order_id

--ALTER TABLE dbo.u_retail DISABLE TRIGGER Td_u_retail;
--DELETE FROM dbo.u_retail WHERE id = @retail_id;
--DELETE FROM dbo.u_retailsub WHERE code = @retail_id;
--DELETE FROM dbo.u_retailemp WHERE code = @retail_id;
--DELETE FROM dbo.u_retailskfs WHERE code = @retail_id;
--ALTER TABLE dbo.u_retail ENABLE TRIGGER Td_u_retail;
--
----删除库存调整单
--alter table u_inventory disable trigger Td_u_inventory;
--
--DECLARE @inventory_id BIGINT
--SELECT @inventory_id = a.id FROM u_inventory AS a WHERE a.cz_id = @order_id
--
--DELETE FROM u_inventorystyle WHERE code = @inventory_id;
--DELETE FROM u_inventorysub WHERE code = @inventory_id;
--DELETE FROM u_inventory WHERE id = @inventory_id;
--
--alter table u_inventory enable trigger Td_u_inventory;
--
--exec proc_calc_customer_account_obj @depot_id,@customer_id
--EXEC proc_calc_stock_knum_obj_delorder @depot_id");

            db.Execute(sbr.ToString(), new { order_id = order_id, retail_id = retail_id,depot_id=depot_id,customer_id=customer_id });
        }
        #endregion
    }
}

using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Order.DataAccess
{
    /// <summary>
    /// The class has no constructor state, so one instance can serve any number of orders; every
    /// query is scoped by the id or code passed in.
    /// </summary>
    [ApiAttr("销售订单-业务管理-新收银-数据处理")]
    public class DAOrderPC
    {
        public DbObject GetOrder(DbBase db, string id)
        {
            // fcalc_discount is the share of list value actually charged, fcalcsums / xpsums, with
            // a zero or NULL xpsums forced to 0 so the division cannot fail. For example fcalcsums
            // 800 and xpsums 1000 give 0.800000 after the NUMERIC(18, 6) cast.
            string sql = @"
SELECT a.*,CAST(CASE WHEN ISNULL(xpsums, 0) = 0 THEN 0 ELSE fcalcsums / xpsums END AS NUMERIC(18, 6)) AS fcalc_discount 
FROM dbo.u_orderpc AS a
WHERE a.id = @id";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// Removes the header by id and every dependent row by code = id; u_retaildjsub is the one
        /// table matched on bill_code instead. The twelve deletes run as separate calls, so whether
        /// they commit together depends on the handle the caller passes in.
        /// </summary>
        public void DelOrderPC(DbBase db, string id)
        {
            db.Delete("u_orderpc", new { id = id });
            db.Delete("u_orderpcsub", new { code = id });
            db.Delete("u_orderpcemp", new { code = id });
            db.Delete("u_orderpcskfs", new { code = id });
            db.Delete("u_orderpcsalespro", new { code = id });
            db.Delete("u_orderpcsalesact", new { code = id });
            db.Delete("u_orderpcsalesactsub", new { code = id });
            db.Delete("u_orderpcticket", new { code = id });
            db.Delete("u_orderpcsalesact_ticket", new { code = id });
            db.Delete("u_orderpcdjuse", new { code = id });
            db.Delete("u_retaildjsub", new { bill_code = id });
            db.Delete("u_logistics", new { code = id });
        }

        /// <summary>
        /// Inserts the header row exactly as given; the caller supplies every column, including id.
        /// </summary>
        public void AddOrderPC(DbBase db, object data)
        {
            string tablename = "dbo.u_orderpc";

            db.Insert(tablename, data);
        }

        /// <summary>
        /// Resets each line with states = 0 to full list price: discount and sc_discount become 1
        /// and every price column takes x_price. For example nums 2 at x_price 199 gives fcalcsums
        /// and sc_sums of 398. Lines with any other states keep their prices.
        /// </summary>
        public void RefreshXpricePC(DbBase db, string code)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
UPDATE a SET a.discount = 1,
             a.s_price = a.x_price,
             a.fcalcprice = a.x_price,
             a.fcalcsums = a.nums * a.x_price,
             a.sc_discount = 1,
             a.sc_price = a.x_price,
             a.sc_sums = a.nums * a.x_price
FROM dbo.u_orderpcsub AS a
WHERE a.code = @code AND a.states = 0;");

            db.Execute(sql.ToString(), new {code= code });
        }

        /// <summary>
        /// Clears the order's staff split; AddOrderEmpPC only inserts, so this must run first or
        /// each employee gets a second row.
        /// </summary>
        public void DelOrderEmpPC(DbBase db, string code)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("DELETE FROM dbo.u_orderpcemp WHERE code = @code;");
            db.Execute(sql.ToString(),new { code=code });
        }

        /// <summary>
        /// Builds one staff row per employee from the lines, summing s_price * nums. For example
        /// employee 7 selling 2 × 100 and 1 × 50 gets sums 250. Lines with emp_id 0 or NULL fail
        /// emp_id &gt; 0 and are left out of every row.
        /// </summary>
        public void AddOrderEmpPC(DbBase db, string code)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
INSERT INTO u_orderpcemp(id, code, emp_id, sums)
SELECT dbo.func_newid(),@code,emp_id,SUM(s_price * nums)
FROM dbo.u_orderpcsub 
WHERE emp_id > 0 AND code = @code
GROUP BY emp_id;");

            db.Execute(sql.ToString(), new {code=code});
        }

        /// <summary>
        /// Deletes every line of the order; pair it with AddOrderSubPC to rewrite the lines from
        /// scratch.
        /// </summary>
        public void DelOrderSubPC(DbBase db, string code) {
            db.Delete("dbo.u_orderpcsub", new { code = code });
        }

        public void AddOrderSubPC(DbBase db, object data)
        {
            string tablename = "dbo.u_orderpcsub";

            db.Insert(tablename, data);
        }

        /// <summary>
        /// Returns only the depot's paramjson column; no row comes back for an unknown depot_id.
        /// </summary>
        public DbObject GetDepotParamsInfo(DbFactory db, string depot_id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT paramjson FROM dbo.b_depot WHERE id = @depot_id");

            return db.QueryItem(sql.ToString(), new { depot_id = depot_id });
        }

        /// <summary>
        /// Returns the pricing columns of all lines in boxid order, so callers can pair rows
        /// positionally with the order's line numbering.
        /// </summary>
        public DbArray QueryOrderSub(DbFactory db, string order_id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT id,states,nums,s_price,x_price,discount 
FROM u_orderpcsub 
WHERE code = @order_id 
ORDER BY boxid");

            return db.Query(sql.ToString(), new { order_id = order_id });
        }

        /// <summary>
        /// Returns whatever db.Update reports for the u_orderpc rows matching the where object.
        /// </summary>
        public int EditOrder(DbFactory db, object data, object where)
        {
            string tablename = "dbo.u_orderpc";

            return db.Update(tablename, data, where);
        }

        public int EditOrderSub(DbFactory db, object data, object where)
        {
            string tablename = "dbo.u_orderpcsub";

            return db.Update(tablename, data, where);
        }

        /// <summary>
        /// Totals s_price * nums over lines with positive quantity only, so returned lines
        /// (negative nums) do not reduce it. ISNULL makes an order with no such lines yield 0
        /// instead of NULL.
        /// </summary>
        public DbObject GetWholeCalcOrderSubSums(DbFactory db, string order_id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT ISNULL(SUM(a.nums * a.s_price), 0) AS sums
FROM u_orderpcsub AS a 
WHERE a.code = @order_id AND a.nums > 0");

            return db.QueryItem(sql.ToString(), new { order_id = order_id });
        }

        /// <summary>
        /// Lists each sold line with its value, leaving out lines with nums &lt;= 0 and lines with
        /// states -1. A NULL s_price gives a line value of 0. Rows come lowest discount first.
        /// </summary>
        public DbArray GetWholeCalcOrderSubSums2(DbFactory db, string order_id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.nums,ISNULL(a.nums * a.s_price,0) AS sums
FROM u_orderpcsub AS a 
WHERE a.code = @order_id 
AND nums > 0 
AND a.states <> -1 
ORDER BY a.discount ASC");

            return db.Query(sql.ToString(), new { order_id = order_id });
        }

        /// <summary>
        /// Same rows as GetWholeCalcOrderSubSums2 except that zero and negative quantities are
        /// kept; only states -1 lines are dropped.
        /// </summary>
        public DbArray GetWholeCalcOrderSubSums3(DbFactory db, string order_id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.nums,ISNULL(a.nums * a.s_price, 0) AS sums
FROM u_orderpcsub AS a 
WHERE a.code = @order_id 
AND a.states <> -1
ORDER BY a.discount ASC");

            return db.Query(sql.ToString(), new { order_id = order_id });
        }


        public void Refreshfcalcprice(DbBase db, string id)
        {
            // Runs two statements in order: the line update must finish before the MERGE sums
            // fcalcsums. Lines with states -3 keep their previous fcalcprice and fcalcsums but
            // still count in the header total. For example lines of 2 × 100 and 1 × 50 put 250 on
            // u_orderpc.fcalcsums. The aggregate returns one row even when the order has no lines,
            // so the header then receives NULL.
            string sql = @"
UPDATE a
SET a.fcalcprice=a.s_price,a.fcalcsums=a.s_price*a.nums
FROM u_orderpcsub a
WHERE a.code=@code and a.states<>-3;

MERGE INTO u_orderpc AS aa
USING
(
	SELECT @code as code,SUM(a.fcalcsums) AS fcalcsums
	FROM u_orderpcsub a
	WHERE a.code = @code
) AS bb ON aa.id = bb.code
WHEN MATCHED THEN UPDATE SET aa.fcalcsums=bb.fcalcsums;
";

            db.Execute(sql, new { code = id });
        }

        public DbObject GetOrderItem(DbBase db, string id)
        {
            // The LEFT JOIN keeps the order when its vipuser_id matches no member; vipemp_id is
            // then NULL.
            return db.QueryItem(@"
SELECT a.*,b.employe_id AS vipemp_id 
FROM u_orderpc a
LEFT JOIN vip_user(NOLOCK) b ON a.vipuser_id = b.id 
WHERE a.id = @id", new { id = id });
        }

        public DbObject GetSubSummany(DbBase db, string id)
        {
            // Returns quantity and value totals across all lines at cost, list, settlement and
            // coupon amounts. Every column is NULL when the order has no lines, because SUM over
            // no rows yields NULL.
            return db.QueryItem(@"
SELECT SUM(nums) AS znums,SUM(nums * j_price) AS jpsums, 
	SUM(nums * x_price) AS xpsums,SUM(nums * j_cost) AS jcsums,
	SUM(nums * s_price) AS spsums,sum(t_sums) AS zt_sums
FROM dbo.u_orderpcsub AS a
WHERE a.code = @id", new { id = id });
        }

        public void CheckBalance(DbBase db, string id, decimal balance, string vipuser_id)
        {
            // Passes when some vip_account row for the member holds a balance at least equal to
            // the requested amount. A NULL balance fails the comparison, so such an account never
            // satisfies it.
            bool result = db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.vip_account a
WHERE a.vipuser_id = @vipuser_id 
AND ISNULL(balance, NULL) >= @balance",
new
{
    id = id,
    balance = balance,
    vipuser_id = vipuser_id
});

            if (!result)
            {
                // The ResultException carries the message shown to the cashier; callers rely on
                // the throw rather than a return value to stop using stored value.
                throw new ResultException("使用储值不能大于会员目前储值余额！");
            }
        }

        public void CheckWaysums(DbBase db, string id, decimal waysums, string vipuser_id)
        {
            // Same test as CheckBalance but against waysums. For example waysums 50 with a request
            // of 60 finds no row and throws.
            var result = db.ExistsSql(@"SELECT top 1 1 FROM dbo.vip_account a
WHERE a.vipuser_id = @vipuser_id and ISNULL(waysums,NULL)>=@waysums
",
new
{
    id = id,
    waysums = waysums,
    vipuser_id = vipuser_id
});

            if (!result)
            {
                throw new ResultException("使用赠送不能大于会员目前赠送余额");
            }
        }

        public DbObject GetDepotItem(DbFactory db, string depot_id) {
            StringBuilder sql = new StringBuilder();
            // Returns depotid only when the depot has both stock_share_flag and ec_next_set set to
            // 1; NULL counts as 0 through ISNULL, so a depot missing either flag yields no row.
            sql.AppendLine(@"
SELECT a.depotid
FROM dbo.b_depot AS a 
WHERE a.id = @depot_id 
AND ISNULL(a.stock_share_flag, 0) = 1
AND ISNULL(a.ec_next_set, 0) = 1");

            return db.QueryItem(sql.ToString(), new { depot_id = depot_id });
        }

        public DbArray GetStyleItems(DbFactory db, string order_id) {
            StringBuilder sql = new StringBuilder();
            // First totals this order's by_stock_out = 1 lines per clothing item into #temp_data.
            // It then returns the style codes of those items whose style lacks either stock-share
            // flag. Because both joins are LEFT, an item with no clothing or style row still
            // passes the filter and yields a NULL styleid group.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT a.clothing_id,SUM(a.nums) AS nums
INTO #temp_data
FROM dbo.u_orderpcsub AS a 
INNER JOIN dbo.u_orderpc AS b ON a.code = b.id
WHERE b.id = @order_id AND ISNULL(a.by_stock_out, 0) = 1
GROUP BY a.clothing_id

SELECT c.styleid
FROM #temp_data AS a
LEFT JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
LEFT JOIN dbo.b_style AS c ON b.style_id = c.id
WHERE ISNULL(c.stock_share_flag, 0) != 1 OR ISNULL(c.ec_next_set, 0) != 1
GROUP BY c.styleid");

            return db.Query(sql.ToString(), new { order_id = order_id });
        }

        public DbObject GetLogisticItem(DbFactory db, string code){
            // Returns the get_address of a logistics row whose code equals the order code.
            string sql = "SELECT a.get_address FROM u_logistics AS a WHERE a.code = @code;";
            
            return db.QueryItem(sql, new { code = code });
        }

        public DbArray CheckStockShare(DbFactory db, string id) {
            StringBuilder sql = new StringBuilder();
            // Finds out-of-stock lines that shared stock cannot cover. #temp_order holds order
            // quantity per item for by_stock_out = 1 lines whose style has both share flags.
            // #temp_stock takes the shared quantity p_num for those items. #temp_stock_no gathers
            // stock held in active sharing depots that have no latitude and longitude. The MERGE
            // subtracts that stock, inserting it as a negative amount when the item has no shared
            // row. For example shared 10, no-coordinate stock 4 and order 7 leave 6 < 7, so the
            // item's clothingid is returned.
            sql.AppendLine(@"
--订单信息
IF OBJECT_ID(N'tempdb..#temp_order') <> 0 DROP TABLE #temp_order;
SELECT bb.depot_id,aa.clothing_id,cc.clothingid,aa.by_stock_out,SUM(aa.nums) AS nums into #temp_order
FROM dbo.u_orderpcsub AS aa 
INNER JOIN dbo.u_orderpc AS bb ON aa.code=bb.id
INNER JOIN dbo.b_clothing AS cc ON aa.clothing_id=cc.id
INNER JOIN dbo.b_style AS dd ON cc.style_id=dd.id
WHERE bb.id = @id 
AND ISNULL(aa.by_stock_out, 0) = 1
AND ISNULL(dd.stock_share_flag, 0) = 1 
AND ISNULL(dd.ec_next_set, 0) = 1
GROUP BY bb.depot_id,aa.clothing_id,cc.clothingid,aa.by_stock_out

--共享库存信息
IF OBJECT_ID(N'tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock;
SELECT aa.clothing_id,aa.p_num AS nums 
INTO #temp_stock
FROM dbo.b_stock_share AS aa 
INNER JOIN #temp_order AS bb ON aa.clothing_id = bb.clothing_id

--查询没有经纬度的店铺库存(线下共享库存需要排除此店铺库存的参与)
IF OBJECT_ID(N'tempdb..#temp_stock_no') <> 0 DROP TABLE #temp_stock_no;
SELECT aa.clothing_id,aa.p_num AS nums 
INTO #temp_stock_no
FROM dbo.view_b_stock AS aa
INNER JOIN dbo.b_depot AS cc ON cc.id = aa.depot_id
INNER JOIN #temp_order AS bb ON aa.clothing_id = bb.clothing_id
WHERE cc.states = 1 
AND ISNULL(cc.ec_next_set, 0) = 1 
AND ISNULL(cc.stock_share_flag, 0) = 1
AND ISNULL(cc.st_latitude, 0) = 0 
AND ISNULL(cc.st_longitude, 0) = 0
AND ISNULL(bb.by_stock_out, 0) = 1

--合并共享库存
MERGE INTO #temp_stock AS tt
USING
(
	SELECT a.clothing_id,SUM(a.nums) as nums 
	FROM #temp_stock_no AS a
	GROUP BY a.clothing_id
) AS aa ON tt.clothing_id = aa.clothing_id
WHEN MATCHED THEN UPDATE SET tt.nums = ISNULL(tt.nums, 0) - ISNULL(aa.nums, 0)
WHEN NOT MATCHED THEN INSERT(clothing_id,nums)
VALUES(aa.clothing_id,-1 * aa.nums);

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data(clothingid VARCHAR(100))

--缺货的明细 需要排除没有经纬度的店铺库存
INSERT INTO #temp_data(clothingid)
SELECT a.clothingid
FROM #temp_order AS a 
LEFT JOIN #temp_stock AS b ON a.clothing_id = b.clothing_id
WHERE ISNULL(b.nums, 0) < ISNULL(a.nums, 0)
AND ISNULL(a.by_stock_out, 0) = 1

--不是缺货的明细 如果本店铺没有经纬度则不需要判断
INSERT INTO #temp_data(clothingid)
SELECT a.clothingid
FROM #temp_order AS a
LEFT JOIN #temp_stock AS b ON a.clothing_id = b.clothing_id
LEFT JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE ISNULL(b.nums, 0) < ISNULL(a.nums, 0)
AND ISNULL(a.by_stock_out, 0) = 0
AND ISNULL(c.st_latitude, 0) != 0
AND ISNULL(c.st_longitude, 0) != 0

SELECT * FROM #temp_data");

            return db.Query(sql.ToString(), new { id = id });
        }

        /// <summary>
        /// True as soon as the order has any staff split row.
        /// </summary>
        public bool ExistsEmpList(DbBase db, string id) {
            return db.ExistsSql("SELECT id FROM u_orderpcemp WHERE code = @id",new {id=id});
        }

        public void DeleteSkfs(DbBase db,string id) {
            // Removes all payment rows of the order; AddSkfs then inserts the new set one row per
            // call.
            db.Delete("u_orderpcskfs", new { code = id });
        }

        public void AddSkfs(DbBase db, object p) {
            db.Insert("u_orderpcskfs", p);
        }

        public void CalcSums(DbBase db, string id,decimal spsums,decimal fcalcsums,bool p1009038) {
            // Runs proc_calc_orderpc_fcalcsums first and proc_calc_orderpc_faccsums second, both
            // keyed by the order id. Only id and p1009038 reach the database.
            var sql1 = "proc_calc_orderpc_fcalcsums @id,@p1009038";
            db.Execute(sql1, new { id = id, p1009038 = p1009038 });

            var sql2 = "proc_calc_orderpc_faccsums @id";
            db.Execute(sql2, new { id = id });
        }

        public DbObject GetRetailFcalcAndEmpSums(DbBase db, string id)
        {
            // Returns the settlement total of the lines as s1 and the staff split total as s2, so
            // a caller can compare the two. Either value is NULL when its table has no rows for
            // the order.
            return db.QueryItem(@"
DECLARE @fcalcsums NUMERIC(18, 6)
DECLARE @emp_sums NUMERIC(18, 6)

SELECT @fcalcsums = SUM(fcalcsums)
FROM u_orderpcsub AS a 
WHERE code = @id

SELECT @emp_sums = SUM(a.sums)
FROM dbo.u_orderpcemp AS a
WHERE a.code = @id

SELECT @fcalcsums AS s1,@emp_sums AS s2", new { id = id });
        }

        public DbObject GetRetailSpSumsAndEmpSums(DbBase db, string id)
        {
            // Same pair as GetRetailFcalcAndEmpSums, except that s1 is s_price * nums summed over
            // the lines, which is the basis AddOrderEmp and AddOrderEmpPC use for each employee.
            return db.QueryItem(@"
DECLARE @fcalcsums NUMERIC(18, 6)
DECLARE @emp_sums NUMERIC(18, 6)

SELECT @fcalcsums = SUM(a.s_price * a.nums)
FROM u_orderpcsub AS a 
WHERE a.code = @id

SELECT @emp_sums = SUM(a.sums)
FROM dbo.u_orderpcemp AS a
WHERE a.code = @id

SELECT @fcalcsums AS s1,@emp_sums AS s2", new { id = id });
        }

        public DbObject GetRetailSpSumsAndEmpSumsByPartOut(DbBase db, string id)
        {
            // For part-return orders, s1 prices negative-quantity lines at fcalcprice and the rest
            // at s_price. For example a sale of 2 at s_price 100 and a return of -1 at fcalcprice
            // 80 give 200 - 80 = 120.
            return db.QueryItem(@"
DECLARE @fcalcsums NUMERIC(18, 6)
DECLARE @emp_sums NUMERIC(18, 6)

SELECT @fcalcsums = SUM((CASE WHEN nums < 0 THEN fcalcprice ELSE s_price END) * a.nums)
FROM u_orderpcsub AS a 
WHERE a.code = @id

SELECT @emp_sums = SUM(a.sums)
FROM dbo.u_orderpcemp AS a
WHERE a.code = @id

SELECT @fcalcsums AS s1,@emp_sums AS s2", new { id = id });
        }

        /// <summary>
        /// 顺序执行的促销方案: true when the order has lines and the scheme holds a 主推赠送组合
        /// activity (act_id 26).
        /// </summary>
        public bool CheckValtevikSales(DbBase db, string order_id, string sales_id)
        {
            return db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_orderpcsub AS a
WHERE a.code = @order_id
AND EXISTS (SELECT 1 FROM dbo.u_salespro_act AS b WHERE b.code = @sales_id AND b.act_id = 26)", new { order_id = order_id, sales_id = sales_id });
        }

        /// <summary>
        /// 选择方案执行: true when the order has lines and the chosen activity of the scheme is a
        /// 主推赠送组合 activity (act_id 26).
        /// </summary>
        public bool CheckValtevikSalesAct(DbBase db, string order_id, string sales_id, string act_id)
        {
            return db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_orderpcsub AS a
WHERE a.code = @order_id
AND EXISTS (SELECT 1 FROM dbo.u_salespro_act AS b WHERE b.code = @sales_id AND b.id = @act_id AND b.act_id = 26)", new { order_id = order_id, sales_id = sales_id, act_id = act_id });
        }

        /// <summary>
        /// Deletes and rebuilds the staff split in one batch, so a repeat call replaces rows
        /// instead of doubling them. Any non-empty emp_id qualifies, where AddOrderEmpPC requires
        /// emp_id &gt; 0.
        /// </summary>
        public void AddOrderEmp(DbBase db, string code)
        {
            db.Execute(@"DELETE FROM dbo.u_orderpcemp WHERE code = @code;
INSERT INTO u_orderpcemp(id,code,emp_id,sums)
SELECT dbo.func_newid(),@code,emp_id,SUM(s_price * nums)
FROM dbo.u_orderpcsub AS a 
WHERE ISNULL(emp_id, '') <> '' AND code = @code
GROUP BY emp_id;", new { code = code });
        }

        /// <summary>
        /// Inserts one coupon row for the order as given; AddOrderTicket writes the same table.
        /// </summary>
        public void AddTicket(DbBase db, object data)
        {
            string tablename = "u_orderpcticket";

            db.Insert(tablename, data);
        }

        /// <summary>
        /// 获取大单明细信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="id">订单</param>
        public DbObject GetDjItem(DbBase db, string id)
        {
            // Returns only the member card number of the prepayment record; GetRetaildjVipInfo
            // takes that value next.
            string sql = @"SELECT vipcode FROM u_retaildj WHERE id = @id";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 获取大单信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipcode">会员卡号</param>
        public DbObject GetRetaildjVipInfo(DbBase db,string vipcode)
        {
            StringBuilder sql = new StringBuilder();
            // Works out each big-order prepayment the member holds. Remaining = sums - returned -
            // used - closed amount. For example sums 1000, returned 100, used 300 and not closed
            // gives 600. The final TOP
            // 1 returns one member row with the remaining amounts summed across that card's
            // records. A closed record has sums minus returned minus used recorded as its closed
            // amount, so it leaves 0 remaining.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,ISNULL(ov_sure, 0) AS ov_sure,a.vipcode,sums,yt_sums,su_sums,cast(NULL as numeric(18,2)) as ys_sums,cast(NULL as numeric(18,2)) as over_sums
INTO #temp
FROM u_retaildj a
WHERE a.vipcode = @vipcode;

--计算已退与已使用
UPDATE a SET a.yt_sums = ISNULL(b.yt_sums, 0),a.su_sums = ISNULL(b.su_sums, 0)
FROM #temp AS a
INNER JOIN (
	SELECT t1.id,SUM(t2.yt_sums) AS yt_sums,SUM(t2.su_sums) AS su_sums 
    FROM #temp AS t1
    INNER JOIN dbo.u_retaildjsub AS t2 ON t1.id = t2.code
    GROUP BY t1.id
) AS b ON a.id = b.id;

--计算已结案金额
UPDATE a SET a.over_sums = ISNULL(b.over_sums, 0)
FROM #temp AS a
INNER JOIN (
	SELECT t1.id,ISNULL(MAX(t1.sums), 0) - ISNULL(SUM(t2.yt_sums), 0) - ISNULL(SUM(t2.su_sums), 0) AS over_sums
    FROM #temp AS t1
    INNER JOIN dbo.u_retaildjsub AS t2 ON t1.id = t2.code
	WHERE t1.ov_sure = 1
    GROUP BY t1.id
) AS b ON a.id = b.id;

--计算余额
UPDATE #temp SET ys_sums = ISNULL(sums, 0) - yt_sums - su_sums - ISNULL(over_sums, 0);

SELECT TOP 1 b.name,b.mobtel,a.vipcode,SUM(a.ys_sums) AS lastsums
FROM #temp AS a
INNER JOIN vip_user AS b ON a.vipcode = b.vipcode
GROUP BY b.name,b.mobtel,a.vipcode");
            // The last SELECT joins vip_user on vipcode, so no row comes back when the card has no
            // u_retaildj records or no member carries that card.
            return db.QueryItem(sql.ToString(), new { vipcode = vipcode });
        }

        /// <summary>
        /// 获取大单明细
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="retaildj_id">大单订单主键</param>
        public DbObject GetRetaildjSub(DbBase db, string retaildj_id)
        {
            StringBuilder sql = new StringBuilder();
            // Computes one prepayment record's balance without a closed amount: ys_sums = sums -
            // returned - used. A record with no u_retaildjsub rows is skipped by the join update
            // and keeps its stored yt_sums and su_sums. states becomes 2 when ov_sure = 1, and 1
            // when open with any amount used or returned; otherwise the stored value remains. For
            // example sums 500 with 200 used gives ys_sums 300 and states 1. The temp table is
            // dropped in the same batch.
            sql.AppendLine(@"select a.*,cast(null as numeric(18,2)) as ys_sums
into #tempdata
from u_retaildj a
where a.id = @retaildj_id;

--计算已退与已使用
with sub  as 
(
    select t1.id,sum(t2.yt_sums) as yt_sums,sum(t2.su_sums) as su_sums 
    from #tempdata t1,u_retaildjsub t2
    where t1.id = t2.code
    group by t1.id
)
update a
set a.yt_sums = isnull(b.yt_sums,0),
    a.su_sums = isnull(b.su_sums,0)
from #tempdata a,sub b
where a.id = b.id;

--计算余额
update #tempdata 
set ys_sums = isnull(sums,0) - yt_sums - su_sums;

--状态计算
update a
set a.states = 2
from #tempdata a
where isnull(ov_sure,0) = 1;

update #tempdata 
set states = 1
where isnull(ov_sure,0) = 0 and (isnull(su_sums,0) > 0 or isnull(yt_sums,0) >0);

select * from #tempdata;
drop table #tempdata;
");
            return db.QueryItem(sql.ToString(), new { retaildj_id = retaildj_id });
        }

        /// <summary>
        /// 添加指定商品指定活动时的赠送商品
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="tablename">临时表名</param>
        /// <param name="code">订单ID</param>
        /// <param name="cr_name">制单人</param>
        /// <param name="cr_date">制单时间</param>
        /// <param name="clothing_id">活动款号</param>
        public void AddGiveStylePro(DbBase db, string tablename,string code, string cr_name, DateTime cr_date,string clothing_id)
        {
            // The table name is spliced into the statement text, so it must name an existing table
            // with clothing_id, give_price and states columns, such as the one GetOrderactproPage
            // creates. Each row with states = 1 for the given item becomes a gift line with states
            // -1 and nums 1, priced at give_price. Its discount is give_price / x_price, guarded
            // against a zero or NULL x_price. For example give_price 50 on x_price 200 gives
            // discount 0.25.
            string sql = @"INSERT INTO u_orderpcsub(id, states, code, clothing_id, style_id, color_id, nums, j_cost, j_price, x_price, discount, s_price, comment,sc_price,sc_sums, cr_name, cr_date)
SELECT dbo.func_newid(), '-1' AS states, @code AS code, t1.clothing_id, t2.style_id, t2.color_id,1, t3.j_cost, t3.j_price as j_price, t3.x_price as x_price, 
            case isnull(t3.x_price,0) when 0 then 0 else t1.give_price/t3.x_price end AS discount, t1.give_price AS s_price,t3.comment,t1.give_price AS sc_price,t1.give_price*1 AS sc_sums, @cr_name,@cr_date
                 FROM " + tablename + @" t1
INNER JOIN dbo.b_clothing t2 ON t2.id = t1.clothing_id
left join b_style t3 on t2.style_id =t3.id
WHERE t1.states = 1 and t2.id=@clothing_id;
";
            db.Execute(sql, new
            {
                code = code,
                cr_name = cr_name,
                cr_date = cr_date,
                clothing_id = clothing_id
            });
        }

        /// <summary>
        /// 插入部分退货 - 促销折扣活动
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public void InsertPartOutRetailPromote(DbBase db, string order_id)
        {
            StringBuilder sql = new StringBuilder();
            // Uses @order_id both to read the original sale in u_retail and to write this order's
            // promotion tables, so the two must share the same id. #temp_salesactsub collapses the
            // sale's activity lines to one row per item by taking MAX of each column. #temp_data
            // lists the sale lines with states -3 and numbers them as boxid. Each activity then
            // gets a row with negated cxsums, and each returned line gets an activity line with
            // negated nums, spsums and cxsums. For example a cxsums of 30 is written as -30.
            sql.AppendLine(@"
--1、获取原销售单信息
IF OBJECT_ID('tempdb..#temp_retail') <> 0 DROP TABLE #temp_retail
SELECT a.id
INTO #temp_retail
FROM dbo.u_retail AS a (NOLOCK)
WHERE a.id = @order_id

--2、获取活动明细
IF OBJECT_ID('tempdb..#temp_salesactsub') <> 0 DROP TABLE #temp_salesactsub
SELECT MAX(a.salesact_id) AS salesact_id,a.clothing_id,MAX(a.nums) AS nums,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,
	   MAX(a.s_price) AS s_price,MAX(a.spsums) AS spsums,MAX(a.cxdis) AS cxdis,MAX(a.cxs_price) AS cxs_price,
	   MAX(a.cxsums) AS cxsums
INTO #temp_salesactsub
FROM dbo.u_retailsalesactsub AS a (NOLOCK)
INNER JOIN #temp_retail AS b ON a.code = b.id
GROUP BY a.clothing_id

--2、获取部分退货订单 - 退货款号
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT a.id,a.code,a.clothing_id,ROW_NUMBER() OVER(ORDER BY a.code,a.clothing_id) AS boxid
INTO #temp_data
FROM dbo.u_retailsub AS a (NOLOCK)
WHERE a.code = @order_id AND a.states = -3
GROUP BY a.id,a.code,a.clothing_id

DECLARE @salespro_id BIGINT
SET @salespro_id = (
	SELECT TOP 1 a.salespro_id
	FROM dbo.u_retailsalesact AS a (NOLOCK)
	INNER JOIN #temp_retail AS b ON a.code = b.id
	GROUP BY a.salespro_id
)

INSERT INTO dbo.u_orderpcsalesact(id,code,salespro_id,salesact_id,cxsums)
SELECT dbo.func_id() AS id,@order_id AS code,@salespro_id AS salespro_id,b.salesact_id,SUM(-1 * b.cxsums) AS cxsums
FROM #temp_data AS a
INNER JOIN #temp_salesactsub AS b ON a.clothing_id = b.clothing_id
GROUP BY b.salesact_id

INSERT INTO dbo.u_orderpcsalesactsub(id,code,salesact_id,clothing_id,nums,x_price,discount,s_price,spsums,cxdis,cxs_price,cxsums,boxid)
SELECT dbo.func_id() AS id,@order_id AS code,b.salesact_id,a.clothing_id,-1 * b.nums,b.x_price,b.discount,b.s_price,-1 * b.spsums,b.cxdis,b.cxs_price,-1 * b.cxsums,a.boxid
FROM #temp_data AS a
INNER JOIN #temp_salesactsub AS b ON a.clothing_id = b.clothing_id");

            db.Execute(sql.ToString(), new { order_id = order_id });
        }

        /// <summary>
        /// 重新计算订单促销信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        /// <param name="pro_id">促销主键</param>
        /// <param name="act_id">活动主键</param>
        public void ExecSalesPro(DbFactory db, string order_id, string pro_id, string act_id)
        {
            // The three SqlParameter objects carry the order, scheme and activity ids to
            // proc_run_salespro_pc under the names the procedure expects.
            SqlParameter para1 = new SqlParameter("@order_id", order_id);
            SqlParameter para2 = new SqlParameter("@pro_id", pro_id);
            SqlParameter para3 = new SqlParameter("@act_id", act_id);

            List<SqlParameter> paras = new List<SqlParameter>();
            paras.Add(para1);
            paras.Add(para2);
            paras.Add(para3);

            db.ExecuteProc("proc_run_salespro_pc", paras);
        }

        /// <summary>
        /// 获取订单的销售信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public DbArray GetSalesProOrderSub(DbFactory db, string order_id)
        {
            // states >= 0 leaves out negative-state lines such as gift lines (-1) and return lines
            // (-3).
            string sql = "SELECT a.* FROM u_orderpcsub AS a WHERE a.code = @order_id AND a.states >= 0 ORDER BY a.boxid ASC";

            return db.Query(sql, new { order_id = order_id });
        }

        /// <summary>
        /// 获取订单拆分退时的退货金额合计
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public DbObject GetSalesProOrderSubBack(DbFactory db, string order_id)
        {
            // Totals the value of negative-state lines only, with ISNULL returning 0 when there
            // are none.
            string sql = @"
SELECT ISNULL(SUM(a.nums * a.s_price), 0) AS sums
FROM u_orderpcsub AS a 
WHERE a.code = @order_id AND a.states < 0 ";

            return db.Single(sql, new { order_id = order_id });
        }

        /// <summary>
        /// 获取订单的促销信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public DbObject GetOrderSalesPro(DbBase db, string order_id)
        {
            // Returns one promotion-scheme row of the order, or no row when none is attached.
            return db.QueryItem("SELECT TOP 1 * FROM u_orderpcsalespro WHERE code = @order_id", new { order_id = order_id });
        }

        /// <summary>
        /// 获取订单的活动信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public object GetOrderSalesAct(DbBase db, string order_id)
        {
            // Returns every activity row of the order; the declared return type is object although
            // db.Query is the source.
            string sql = "SELECT * FROM u_orderpcsalesact WHERE code = @order_id";

            return db.Query(sql, new { order_id = order_id });
        }
        /// <summary>
        /// 获取订单的销售信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public DbArray GetSalesProOrderSubs(DbFactory db, string order_id)
        {
            // Every line of the order regardless of states, in boxid order.
            return db.Query("SELECT * FROM u_orderpcsub WHERE code = @order_id ORDER BY boxid ASC", new { order_id = order_id });
        }
        /// <summary>
        /// 获取订单的销售信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public DbArray GetSalesProOrderSubsNotOut(DbFactory db, string order_id)
        {
            // Keeps states -1 gift lines but drops -2 and -3 lines, in boxid order.
            return db.Query("SELECT * FROM u_orderpcsub WHERE code = @order_id AND states >= -1 ORDER BY boxid ASC", new { order_id = order_id });
        }

        /// <summary>
        /// 获取销售单明细
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="retail_id">销售订单主键</param>
        public DbArray GetRetailSubs(DbFactory db, string retail_id) {
            // Reads lines of a sale from u_retailsub, unlike most readers here, which use the
            // order tables.
            return db.Query(@"SELECT * FROM u_retailsub WHERE code = @retail_id", new { retail_id = retail_id });
        }

        /// <summary>
        /// 查询销售单明细3
        /// </summary>
        /// <param name="id">销售单id</param>
        public DbArray GetRetailSub3(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // Reads the order's lines from u_orderpcsub with style, colour and size details,
            // ordered by style, colour and size showorder. The c2 subquery attaches the order's
            // scheme name; if the order has several u_orderpcsalespro rows, each line repeats once
            // per row.
            sql.AppendLine(@"
SELECT b.clothingid,c.styleid,c.s_name AS stylename,e.colorname AS colorname,b.sizeid,
	   a.x_price,a.discount,a.s_price,a.nums,a.nums*a.s_price AS spsums,
       a.sc_sums,a.fcalcsums,a.j_price,c2.sales_name
FROM dbo.u_orderpcsub AS a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id 
LEFT JOIN dbo.b_style c ON b.style_id = c.id
LEFT JOIN dbo.b_color e ON b.color_id = e.id 
LEFT JOIN dbo.b_size f ON b.size_id = f.id
LEFT JOIN dbo.b_stylesubc c1 ON c1.style_id=b.style_id AND b.color_id = c1.color_id
LEFT JOIN (
	SELECT a.code,b.sales_name
	FROM dbo.u_orderpcsalespro AS a
	INNER JOIN dbo.u_salespro AS b ON a.salespro_id = b.id
	WHERE a.code = @id
) c2 ON a.code = c2.code
WHERE a.code = @id
ORDER BY b.styleid,b.colorid,f.showorder");

            return db.Query(sql.ToString(), new { id = id });
        }

        /// <summary>
        /// 获取支付方式
        /// </summary>
        public DbArray GetSalesProSkfs(DbFactory db)
        {
            // Returns the b_looksub rows whose code is '2001', renaming id to skfs_id; no order
            // filter applies.
            string sql = "SELECT id AS skfs_id,by_set5,by_set6 FROM dbo.b_looksub WHERE code = '2001'";

            return db.Query(sql, new { });
        }

        public DbObject GetSalesPro(DbFactory db, string id)
        {
            return db.QueryItem("SELECT * FROM u_salespro WHERE id = @id", new { id = id });
        }

        /// <summary>
        /// Runs the caller's SQL text unchanged and with no parameters.
        /// </summary>
        public void ExecSql(DbFactory db, string sql)
        {
            db.Execute(sql);
        }

        public string GetOrderactproPage(DbBase db, string order_id)
        {
            // Builds one row per item that any of the order's activities gives away, with
            // give_price the highest s_price offered for it. For example 50 and 60 from two
            // activities give 60. states and nums start at 0 and xuhao numbers rows by style,
            // colour and size order. The INTO @@temptable target is the table whose name
            // ds.TableName returns after Execute.
            string sql = @"SELECT dbo.func_newid() as id,a.id AS clothing_id,b.styleid,b.s_name AS style_name,c.colorid,c.colorname AS color_name,
	d.sizeid,d.sizename AS size_name,b.comment AS style_comment,e.give_price,
    ROW_NUMBER()OVER(ORDER BY b.styleid,c.colorid,d.showorder) AS xuhao,
    cast(0 as int) as states,a.clothingid,cast(0 as int) as nums,@order_id as order_id
INTO @@temptable
FROM dbo.b_clothing a(nolock)
LEFT JOIN dbo.b_style b(nolock) ON a.style_id=b.id
LEFT JOIN dbo.b_color c(nolock) ON a.color_id=c.id
LEFT JOIN dbo.b_size d(nolock) ON a.size_id=d.id
INNER JOIN 
(
	SELECT t2.clothing_id,MAX(t2.s_price) AS give_price
	FROM u_orderpcsalesact t1,u_salespro_givestyle t2
	WHERE  t1.salesact_id=t2.salesact_id AND t1.code=@order_id
	GROUP BY t2.clothing_id
	) e ON a.id = e.clothing_id;
";
            var ds = new SqlBuilderEntity(db);
            ds.AppendLine(sql);
            ds.Execute(new { order_id = order_id });
            // Creates a companion table named with a _sub suffix for item picks, whose identity
            // showorder numbers them in insert order; the caller receives only the base name.
            string sql_sub = "create table " + ds.TableName + "_sub(tmid varchar(100),clothingid varchar(100),clothing_id bigint,showorder int identity(1,1) PRIMARY KEY);";
            db.Execute(sql_sub, null);
            return ds.TableName;
        }

        /// <summary>
        /// Same call shape as ExecSalesPro but runs proc_run_salespro_sc_pc.
        /// </summary>
        public void ExecSalespro_Sc(DbFactory db, string order_id, string pro_id, string act_id)
        {
            SqlParameter para1 = new SqlParameter("@order_id", order_id);
            SqlParameter para2 = new SqlParameter("@pro_id", pro_id);
            SqlParameter para3 = new SqlParameter("@act_id", act_id);

            List<SqlParameter> paras = new List<SqlParameter>();
            paras.Add(para1);
            paras.Add(para2);
            paras.Add(para3);

            db.ExecuteProc("proc_run_salespro_sc_pc", paras);
        }

        /// <summary>
        /// 获取门店信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="depot_id">门店主键</param>
        public DbObject GetDepotInfo(DbFactory db, string depot_id)
        {
            // Returns the full depot row, or no row for an unknown depot_id.
            string sql = "SELECT * FROM b_depot WHERE id = @depot_id";

            return db.QueryItem(sql, new { depot_id = depot_id });
        }

        public DbArray GetOrderEmps(DbFactory db, string order_id)
        {
            string sql = "SELECT * FROM u_orderpcemp WHERE code = @order_id";

            return db.Query(sql, new { order_id = order_id });
        }

        public void DelOrderEmp(DbBase db, object p)
        {
            // Deletes staff split rows matching whatever columns the object supplies.
            db.Delete("u_orderpcemp", p);
        }

        public DbObject GetMallCardItem(DbBase db, string mallcard_id)
        {
            // Returns the whole mall card row for the id.
            return db.QueryItem("SELECT * FROM vip_mall_card WHERE id = @mallcard_id", new { mallcard_id = mallcard_id });
        }

        public void RefreshOrderSubCarddis(DbBase db, string id, decimal dis)
        {
            // Multiplies the current discount and s_price by the card rate, so the effect
            // compounds on top of earlier discounts. For example discount 0.9 and s_price 180 at
            // rate 0.8 become 0.72 and 144. Gift (-1) and return (-3) lines are untouched.
            string sql = @"update a
set a.discount = discount*@dis,
    a.s_price = s_price * @dis
from u_orderpcsub a
where a.code = @id 
    and a.states not in(-1,-3);";
            db.Execute(sql, new { id = id, dis = dis });
        }

        public void RefreshOrderSubCarddis_1(DbBase db, string id, decimal dis)
        {
            // Replaces the discount with the card rate and reprices from list price, ignoring
            // earlier discounts. For example x_price 200 at rate 0.8 gives s_price 160 whatever
            // the line held before.
            string sql = @"update a
set a.discount = @dis,
    a.s_price = x_price * @dis
from u_orderpcsub a
where a.code = @id 
    and a.states not in(-1,-3);";
            db.Execute(sql, new { id = id, dis = dis });
        }

        public void RefreshOrderSubCarddis_2(DbBase db, string id, decimal dis)
        {
            // Like RefreshOrderSubCarddis_1 but only for lines whose current discount is above the
            // card rate, so a line never ends up dearer. For example a line at 0.7 stays put under
            // rate 0.8, while one at 0.95 drops to 0.8.
            string sql = @"update a
set a.discount = @dis,
    a.s_price = x_price * @dis
from u_orderpcsub a
where a.code = @id and isnull(a.discount,0)>@dis
    and a.states not in(-1,-3);";
            db.Execute(sql, new { id = id, dis = dis });
        }

        public DbObject GetTickItem(DbBase db, string tick, string tick_use_type)
        {
            StringBuilder sql = new StringBuilder();

            // Each branch looks up an unused coupon (sure = 0) valid today by the server clock,
            // comparing the date as a yyyy-mm-dd string. With empty or "不控制" the code may match
            // id, ticket_code or ticket_box; "使用系统券号" accepts ticket_code or id; "使用券号" accepts
            // ticket_box or id. Any other value adds no statement, so the builder text stays
            // empty.
            if (tick_use_type == "" || tick_use_type == "不控制")
            {
                sql.AppendLine(@"SELECT TOP 1 a.id,a.vipuser_id,a.ticket_code,b.name AS ticket_name,
	a.value AS ticket_value,a.ticket_box,c.code+' '+c.name AS ticket_type_name,
	c.dtype as d_type,a.begdate,a.enddate,
	CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,b.id as ticket_id,b.by_depot,c.dtype AS ticktype_val,
    c.tick_shut,c.bycentun,c.bydepot,c.byvipdis,c.byxprice,b.usetype,
    a.states,b.min_spsums_type,b.min_spsums,ISNULL(b.by_style,0) AS by_style,b.id AS vip_ticket_id,
    isnull(c.bynotuse,0) as bynotuse
FROM vip_ticketsub a(nolock)
LEFT JOIN dbo.vip_ticket b(nolock) ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c(nolock) ON b.ticktype_id = c.id
WHERE isnull(a.sure,0) = 0
	AND CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
	AND (CONVERT(varchar(50),a.id) = @ticket_code OR a.ticket_code = @ticket_code OR a.ticket_box = @ticket_code)");
            }
            else if (tick_use_type == "使用系统券号")
            {
                sql.AppendLine(@"SELECT TOP 1 a.id,a.vipuser_id,a.ticket_code,b.name AS ticket_name,
	a.value AS ticket_value,a.ticket_box,c.code+' '+c.name AS ticket_type_name,
	c.dtype as d_type,a.begdate,a.enddate,
	CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,b.id as ticket_id,b.by_depot,c.dtype AS ticktype_val,
    c.tick_shut,c.bycentun,c.bydepot,c.byvipdis,c.byxprice,b.usetype,
    a.states,b.min_spsums_type,b.min_spsums,ISNULL(b.by_style,0) AS by_style,b.id AS vip_ticket_id,
    isnull(c.bynotuse,0) as bynotuse
FROM vip_ticketsub a(nolock)
LEFT JOIN dbo.vip_ticket b(nolock) ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c(nolock) ON b.ticktype_id = c.id
WHERE isnull(a.sure,0) = 0
	AND CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
	AND (a.ticket_code = @ticket_code or cast(a.id as varchar(100)) = @ticket_code)");
            }
            else if (tick_use_type == "使用券号")
            {
                sql.AppendLine(@"SELECT TOP 1 a.id,a.vipuser_id,a.ticket_code,b.name AS ticket_name,
	a.value AS ticket_value,a.ticket_box,c.code+' '+c.name AS ticket_type_name,
	c.dtype as d_type,a.begdate,a.enddate,
	CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,b.id as ticket_id,b.by_depot,c.dtype AS ticktype_val,
    c.tick_shut,c.bycentun,c.bydepot,c.byvipdis,c.byxprice,b.usetype,
    a.states,b.min_spsums_type,b.min_spsums,ISNULL(b.by_style,0) AS by_style,b.id AS vip_ticket_id,
    isnull(c.bynotuse,0) as bynotuse
FROM vip_ticketsub a(nolock)
LEFT JOIN dbo.vip_ticket b(nolock) ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c(nolock) ON b.ticktype_id = c.id
WHERE isnull(a.sure,0) = 0
	AND CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
	AND (a.ticket_box = @ticket_code or cast(a.id as varchar(100)) = @ticket_code)");
            }
            return db.QueryItem(sql.ToString(), new { ticket_code = tick });
        }

        public void DeleteOrderTicket(DbBase db, object where)
        {
            db.Delete("u_orderpcticket", where);
        }

        public DbObject GetTickDepot(DbBase db, string ticket_id, string depot_Id)
        {
            // Returns the coupon-depot link row when the coupon is tied to this depot.
            string sql = @"SELECT * FROM vip_ticket_depot WHERE code = @ticket_id AND depot_id = @depot_id;";
            return db.QueryItem(sql, new { ticket_id = ticket_id, depot_id = depot_Id });
        }

        public bool ExistsOrderTickType(DbBase db, object where)
        {
            // The where object must supply order_id and d_type. The result is true when the order
            // already carries a coupon whose type differs from d_type. A coupon with no type row
            // gives a NULL dtype, fails the <> test and is not counted.
            string sql = @"SELECT a.id,a.ticket_id 
FROM dbo.u_orderpcticket a
inner JOIN dbo.vip_ticketsub b ON a.ticket_id = b.id
left JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
WHERE a.code = @order_id AND c.dtype <> @d_type;";
            return db.ExistsSql(sql, where);
        }

        public void AddOrderTicket(DbBase db, object data)
        {
            string tablename = "u_orderpcticket";

            db.Insert(tablename, data);
        }

        public DbObject GetTicket(DbBase db, string ticket_code)
        {
            // Matches the code against id, ticket_code or ticket_box, unlike GetTickItem applies
            // no sure filter, and takes today's date from the application clock as yyyy-MM-dd. An
            // empty comment comes back as "无".
            return db.QueryItem(@"SELECT b.*,a.name AS ticket_name,
    case when isnull(a.comment ,'')='' then '无' else a.comment end as comment
FROM dbo.vip_ticket a,dbo.vip_ticketsub b
WHERE a.id = b.code AND (CONVERT(varchar(50),b.id) = @ticket_code OR b.ticket_code = @ticket_code OR b.ticket_box = @ticket_code)
    and @getdate between b.begdate and b.enddate;", new { ticket_code = ticket_code, getdate = DateTime.Now.ToString("yyyy-MM-dd") });
        }

        /// <summary>
        /// 获取订单的优惠券信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public DbArray GetOrderTicketInfo(DbBase db, string order_id)
        {
            // Returns the same rows and columns as GetOrderTicket: each coupon row of the order
            // plus its type's dtype, NULL when the coupon or type row is missing.
            return db.Query(@"SELECT a.*,c.dtype
FROM u_orderpcticket AS a   
LEFT JOIN dbo.vip_ticketsub AS b ON a.ticket_id = b.id
LEFT JOIN dbo.vip_ticktype AS c ON b.ticktype_id = c.id
WHERE a.code = @order_id", new { order_id = order_id });
        }

        public DbObject getTickItem(DbBase db, string tick)
        {
            StringBuilder sql = new StringBuilder();
            // Same lookup as the empty/"不控制" branch of GetTickItem, but without NOLOCK hints and
            // without the min_spsums_type and bynotuse columns.
            sql.AppendLine(@"SELECT TOP 1 a.id,a.vipuser_id,a.ticket_code,b.name AS ticket_name,
	a.value AS ticket_value,a.ticket_box,c.code+' '+c.name AS ticket_type_name,
	c.dtype as d_type,a.begdate,a.enddate,
	CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,b.id as ticket_id,b.by_depot,c.dtype AS ticktype_val,
    c.tick_shut,c.bycentun,c.bydepot,c.byvipdis,c.byxprice,b.usetype,
    a.states,b.min_spsums,ISNULL(b.by_style,0) AS by_style,b.id AS vip_ticket_id
FROM vip_ticketsub a
LEFT JOIN dbo.vip_ticket b ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
WHERE isnull(a.sure,0) = 0
	AND CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
	AND (CONVERT(varchar(50),a.id) = @ticket_code OR a.ticket_code = @ticket_code OR a.ticket_box = @ticket_code)");
            return db.QueryItem(sql.ToString(), new { ticket_code = tick });
        }

        public DbObject GetOrderSubSums(DbBase db, string order_id)
        {
            // Lines with zero or NULL s_price are left out, so free items change neither znums nor
            // the totals.
            string sql = @"
SELECT SUM(a.nums) AS znums,SUM(a.x_price * a.nums) AS xpsums,SUM(a.s_price * a.nums) AS spsums
FROM u_orderpcsub AS a
WHERE a.code = @order_id AND ISNULL(a.s_price, 0) <> 0;";

            return db.QueryItem(sql, new { order_id = order_id });
        }
        /// <summary>
        /// 校验历史当月消费次数 -结果集对应规则id
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        /// <param name="birthday_date">生日日期</param>
        public bool CheckBirthdayByNumBer2(DbFactory db, string vipuser_id, string birthday_date)
        {
            // Takes the birthday month from the value dbo.func_IsLeapYear returns and rebuilds it
            // as day 1 of that month in the current year. StartTime and EndTime then bracket that
            // whole month. It counts the member's confirmed sales in the window, skipping bills
            // flagged by_novip_birthdis or back. True when the member's type is active and its
            // p1012 exceeds that count. For example p1012 of 2 with one earlier sale returns true;
            // with two it returns false.
            var result = db.ExistsSql(@"
DECLARE @CurrentTime DATETIME, @StartTime DATETIME, @EndTime DATETIME,@number INT;
SET @CurrentTime = dbo.func_IsLeapYear(@birthday_date)

SELECT @CurrentTime=dbo.func_IsLeapYear(CONVERT(VARCHAR(4),DATENAME(YEAR,GETDATE()))+'-'+CONVERT(VARCHAR(2),DATENAME(MONTH,@CurrentTime))+'-1')
SELECT @StartTime=DATEADD(ms, -1, DATEADD(mm, DATEDIFF(m, 0, @CurrentTime), 0));
SELECT @EndTime=DATEADD(ms, -3, DATEADD(mm, DATEDIFF(m, 0, @CurrentTime) + 1, 0));

SELECT @number=COUNT(1)
FROM dbo.u_retail a (NOLOCK)
LEFT JOIN dbo.vip_user b (NOLOCK) ON a.vipuser_id=b.id
WHERE a.vipuser_id=@vipuser_id 
AND a.sure > 0
AND a.sure_date BETWEEN @StartTime AND @EndTime
AND ISNULL(a.by_novip_birthdis,0)!=1 AND ISNULL(a.back,0)!=1;  --前端是否执行生日折扣 1为不执行，默认为执行

SELECT TOP 1 1
FROM dbo.vip_user a (NOLOCK)
INNER join dbo.vip_cardvip b (NOLOCK) ON a.vipcard_id=b.id
INNER JOIN dbo.vip_type c (NOLOCK) ON a.viptype_id=c.id
WHERE a.id = @vipuser_id AND c.p1012 > @number AND c.states = 1", new { vipuser_id = vipuser_id, birthday_date = birthday_date });
            return result;
        }

        //创建临时表
        public void TempOrderSub(DbBase db,string bill_id,string temp) {
            // Creates the table named by temp, which later calls take by name:
            // GetBirthdayByNumBer, EditOrderSubByVipDay, EditOrderSubByVip, GetPartRetailInfo and
            // GetOrderSubTemp. The name is spliced into the text, so it must not already exist.
            // vipdiscount and vips_price start from each line's current discount and s_price. Only
            // lines with a non-zero price and states 0 or -2 are copied, and only when the order
            // has a member, because vip_user is an inner join.
            var sql = @"
SELECT b.id,a.viptype_id,s1.id AS style_id,s1.styleid,s1.brand_id,d.centum,b.x_price,
	   b.discount AS vipdiscount,b.s_price AS vips_price,b.nums
INTO " + temp + @"
FROM dbo.u_orderpc AS a
INNER JOIN dbo.u_orderpcsub AS b ON a.id = b.code
INNER JOIN dbo.b_style AS s1 ON b.style_id = s1.id
INNER JOIN dbo.vip_user AS c ON a.vipuser_id = c.id
LEFT JOIN dbo.vip_account AS d ON c.id = d.vipuser_id
WHERE a.id = @bill_id
AND isnull(b.s_price,0) <> 0 --增另判断H201910050111结算价为0时不执行会员折扣
AND (b.states = 0 or b.states = -2)";
            db.Execute(sql, new {bill_id= bill_id });
        }

        /// <summary>
        /// 校验本月消费按件计算生日折扣 - 结果集对应规则id
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="temp">临时表</param>
        /// <param name="vipuser_id">会员ID</param>
        /// <param name="birthday_date">生日日期</param>
        public DbArray GetBirthdayByNumBer(DbFactory db, string temp, string vipuser_id, string birthday_date)
        {
            StringBuilder sql = new StringBuilder();
            // Uses the same current-year birthday-month window as CheckBirthdayByNumBer2. It reads
            // the allowance @nums from the rule active today for the member's type. #temp_style
            // holds units already bought per style this month (use_number) plus this order's units
            // per style (retail_nums). s_style_type 0 gives every style the allowance, 1 only
            // listed styles, 2 only unlisted ones; the rest keep number 0 and so show 无优惠. Nothing
            // is returned unless a rule was found. For example allowance 3, 1 bought and 4 in the
            // order give 部分可优惠, a tip that 2 are over, and valid_nums 2.
            sql.AppendLine(@"
DECLARE @CurrentTime DATETIME, @StartTime DATETIME, @EndTime DATETIME,@viptype_id BIGINT;
SELECT @CurrentTime=dbo.func_IsLeapYear(@birthday_date),@viptype_id = b.id
FROM vip_user a
INNER JOIN dbo.vip_type b ON a.viptype_id = b.id
WHERE a.id = @vipuser_id AND b.states = 1

SELECT @CurrentTime=dbo.func_IsLeapYear(CONVERT(VARCHAR(4),DATENAME(YEAR,GETDATE()))+'-'+CONVERT(VARCHAR(2),DATENAME(MONTH,@CurrentTime))+'-1')
SELECT @StartTime=DATEADD(ms, -1, DATEADD(mm, DATEDIFF(m, 0, @CurrentTime), 0));
SELECT @EndTime=DATEADD(ms, -3, DATEADD(mm, DATEDIFF(m, 0, @CurrentTime) + 1, 0));

DECLARE @by_style_type INT,@code BIGINT,@nums INT;
SELECT @by_style_type = a.s_style_type,@code = a.code,@nums = a.nums
FROM dbo.s_vipbirthdaydis_type AS a
WHERE viptype_id = @viptype_id
AND CAST(GETDATE() AS DATE) BETWEEN begdate AND enddate

IF OBJECT_ID('tempdb..#temp_style')<>0 DROP TABLE #temp_style
SELECT c.style_id,SUM(b.nums) AS use_number,0 AS retail_nums,0 AS number
INTO #temp_style
FROM dbo.u_retail a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE a.vipuser_id = @vipuser_id AND a.sure > 0 AND a.sure_date BETWEEN @StartTime AND @EndTime
AND ISNULL(a.by_novip_birthdis,0)!=1 AND ISNULL(a.back,0)!=1  --前端是否执行生日折扣 1为不执行，默认为执行
GROUP BY c.style_id;

INSERT INTO #temp_style(style_id,retail_nums,number)
SELECT style_id,SUM(nums) AS retail_nums,0 AS number
FROM " + temp + @" AS a 
GROUP BY a.style_id;

IF ISNULL(@code, 0) != 0
BEGIN
	IF ISNULL(@by_style_type, 0) = 0
	BEGIN
         UPDATE a SET a.number = @nums
         FROM #temp_style AS a
	END
	ELSE IF ISNULL(@by_style_type, 0) = 1
	BEGIN
   	     UPDATE a SET a.number = @nums
         FROM #temp_style AS a
		 WHERE EXISTS(SELECT TOP 1 1 FROM dbo.s_vipbirthdaydis_style k1 WHERE k1.code = @code AND a.style_id = k1.style_id)
	END
	ELSE IF ISNULL(@by_style_type, 0) = 2
	BEGIN
   	     UPDATE a SET a.number = @nums
         FROM #temp_style AS a
		 WHERE NOT EXISTS(SELECT TOP 1 1 FROM dbo.s_vipbirthdaydis_style k1 WHERE k1.code = @code AND a.style_id = k1.style_id)
	END

    SELECT k1.style_id,k1.styleid,
           CASE WHEN k1.use_number < k1.number AND k1.use_number + k1.retail_nums > k1.number THEN '部分可优惠'
                WHEN k1.use_number < k1.number AND k1.use_number + k1.retail_nums <= k1.number THEN '可优惠'
                WHEN k1.use_number >= k1.number THEN '无优惠' 
           END AS type,
           CASE WHEN k1.use_number < k1.number AND k1.use_number + k1.retail_nums > k1.number THEN k1.styleid + '超出'+ CAST(k1.use_number + k1.retail_nums - k1.number AS VARCHAR(100)) +'件'
           END AS tips,
           k1.number - k1.use_number AS valid_nums
    FROM (
	    SELECT a.style_id,
	           MAX(b.styleid) AS styleid,
		       SUM(ISNULL(use_number,0)) AS use_number,
		       SUM(ISNULL(a.retail_nums,0)) AS retail_nums,
		       MAX(ISNULL(number,0)) AS number
	    FROM #temp_style AS a
	    INNER JOIN b_style AS b ON a.style_id = b.id
	    GROUP BY a.style_id
	    HAVING SUM(ISNULL(a.retail_nums,0)) > 0
    ) AS k1
    ORDER BY k1.styleid
END");
            return db.Query(sql.ToString(), new { vipuser_id = vipuser_id, birthday_date = birthday_date });
        }

        /// <summary>
        /// 展示会员品牌按比例折扣
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        public string InsertBirthdayBrand(DbFactory db, string vipuser_id)
        {
            // Collects the brands of the member's type that have byrate = 1 into a new table and
            // returns its name. The table is empty when the member or type has none.
            SqlBuilderEntity _db = new SqlBuilderEntity(db);
            _db.AppendLine(@"
DECLARE @viptype_id BIGINT
SELECT TOP 1 @viptype_id = k1.viptype_id FROM vip_user AS k1 WHERE k1.id = @vipuser_id

SELECT a.id AS viptype_id,b.brand_id
INTO @@temptable
FROM dbo.vip_type AS a (NOLOCK)
INNER JOIN dbo.vip_typebrand AS b (NOLOCK) ON a.id = b.viptype_id
WHERE ISNULL(b.byrate,0) = 1
AND a.id = @viptype_id");
            _db.Execute(new { vipuser_id = vipuser_id });
            return _db.TableName;
        }

        /// <summary>
        /// 校验会员当日折扣
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        /// <param name="birthday_date">生日日期</param>
        public bool ChkeckBirthdayByDay(DbFactory db, string vipuser_id, string birthday_date)
        {
            // True only when the member row exists and the birthday value's month and day both
            // equal today's.
            return db.ExistsSql(@"--先判断是否会员是当日
SELECT TOP 1 1
FROM vip_user AS a
WHERE a.id = @vipuser_id 
AND DATEPART(mm,dbo.func_IsLeapYear(@birthday_date)) = DATEPART(mm,GETDATE()) 
AND DATEPART(dd,dbo.func_IsLeapYear(@birthday_date)) = DATEPART(dd,GETDATE())", new { vipuser_id = vipuser_id, birthday_date = birthday_date });
        }

        /// <summary>
        /// 获取会员当日折扣
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        public DbObject GetBirthdayByDay(DbFactory db, string vipuser_id)
        {
            // Returns p1016 as discount and p1017 as centum, each 0 when NULL. The type is reached
            // through the member's card, whereas the count checks join vip_type on
            // vip_user.viptype_id.
            return db.Single(@"SELECT ISNULL(p1016, 0) AS discount,ISNULL(p1017, 0) AS centum
FROM dbo.vip_user AS a
INNER JOIN dbo.vip_cardvip AS b ON a.vipcard_id = b.id
INNER JOIN dbo.vip_type AS c ON b.viptype_id = c.id
WHERE a.id = @vipuser_id", new { vipuser_id = vipuser_id });
        }

        /// <summary>
        /// 校验会员本周折扣
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        /// <param name="birthday_date">生日日期</param>
        public bool ChkeckBirthdayByWeek(DbFactory db, string vipuser_id, string birthday_date)
        {
            // Moves the birthday into the current year and tests whether it falls in the same
            // DATEPART(WEEK) as today. Week numbers follow the session's DATEFIRST setting. When
            // the member row is missing, @date stays NULL and the final comparison matches
            // nothing.
            return db.ExistsSql(@"--校验周
DECLARE @date DATETIME,@begdate DATETIME,@enddate DATETIME
SELECT @date=dbo.func_IsLeapYear(@birthday_date)
FROM vip_user AS a
WHERE a.id = @vipuser_id

--获取去年的今天的日期
DECLARE @get_date DATETIME
SELECT @get_date=dbo.func_IsLeapYear(CAST(YEAR(GETDATE()) AS VARCHAR(4))+'-'+CAST(MONTH(@date) AS VARCHAR(2))+'-'+CAST(DAY(@date) AS VARCHAR(2)))

SELECT TOP 1 1 WHERE DATEPART(WEEK,@get_date) = DATEPART(WEEK,GETDATE())", new { vipuser_id = vipuser_id, birthday_date = birthday_date });
        }

        /// <summary>
        /// 获取会员本周折扣
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        public DbObject GetBirthdayByWeek(DbFactory db, string vipuser_id)
        {
            // Returns p1018 and p1019 as discount and centum, with the same card-based join as
            // GetBirthdayByDay.
            return db.Single(@"SELECT ISNULL(p1018, 0) AS discount,ISNULL(p1019, 0) AS centum
FROM dbo.vip_user AS a
INNER JOIN dbo.vip_cardvip AS b ON a.vipcard_id = b.id
INNER JOIN dbo.vip_type AS c ON b.viptype_id = c.id
WHERE a.id = @vipuser_id", new { vipuser_id = vipuser_id });
        }

        /// <summary>
        /// 校验会员本月折扣
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        /// <param name="birthday_date">生日日期</param>
        public bool ChkeckBirthdayByMonth(DbFactory db, string vipuser_id, string birthday_date)
        {
            // True when the member exists and the birthday month equals the current month.
            return db.ExistsSql(@"--先判断是否会员是当月
SELECT TOP 1 1
FROM vip_user AS a
WHERE a.id = @vipuser_id AND DATEPART(mm,dbo.func_IsLeapYear(@birthday_date)) = DATEPART(mm,GETDATE())", new { vipuser_id = vipuser_id, birthday_date = birthday_date });
        }

        /// <summary>
        /// 获取会员本月折扣
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        public DbObject GetBirthdayByMonth(DbFactory db, string vipuser_id)
        {
            // Returns p1020 and p1021 as discount and centum, with the same card-based join as
            // GetBirthdayByDay.
            return db.Single(@"SELECT ISNULL(p1020, 0) AS discount,ISNULL(p1021, 0) AS centum
FROM dbo.vip_user AS a
INNER JOIN dbo.vip_cardvip AS b ON a.vipcard_id = b.id
INNER JOIN dbo.vip_type AS c ON b.viptype_id = c.id
WHERE a.id = @vipuser_id", new { vipuser_id = vipuser_id });
        }

        /// <summary>
        /// 校验历史当月消费次数
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="vipuser_id">会员ID</param>
        /// <param name="birthday_date">生日日期</param>
        public bool ChkeckBirthdayByNumBer(DbFactory db, string vipuser_id, string birthday_date)
        {
            // Same count-against-p1012 test as CheckBirthdayByNumBer2, except that @CurrentTime is
            // set only when the vip_user row exists and no NOLOCK hints are used.
            return db.ExistsSql(@"DECLARE @CurrentTime DATETIME, @StartTime DATETIME, @EndTime DATETIME,@number INT;
SELECT @CurrentTime=dbo.func_IsLeapYear(@birthday_date)
FROM vip_user a
WHERE a.id=@vipuser_id

SELECT @CurrentTime=dbo.func_IsLeapYear(CONVERT(VARCHAR(4),DATENAME(YEAR,GETDATE()))+'-'+CONVERT(VARCHAR(2),DATENAME(MONTH,@CurrentTime))+'-1')
SELECT @StartTime=DATEADD(ms, -1, DATEADD(mm, DATEDIFF(m, 0, @CurrentTime), 0));
SELECT @EndTime=DATEADD(ms, -3, DATEADD(mm, DATEDIFF(m, 0, @CurrentTime) + 1, 0));

SELECT @number=COUNT(1)
FROM dbo.u_retail a
LEFT JOIN dbo.vip_user b ON a.vipuser_id=b.id
WHERE a.vipuser_id=@vipuser_id AND a.sure > 0 AND a.sure_date BETWEEN @StartTime AND @EndTime
AND ISNULL(a.by_novip_birthdis,0)!=1 AND ISNULL(a.back,0)!=1;  --前端是否执行生日折扣 1为不执行，默认为执行

SELECT TOP 1 1
FROM dbo.vip_user a
INNER join dbo.vip_cardvip b ON a.vipcard_id=b.id
INNER JOIN dbo.vip_type c ON a.viptype_id=c.id
WHERE a.id = @vipuser_id AND c.p1012 > @number AND c.states = 1", new { vipuser_id = vipuser_id, birthday_date = birthday_date });
        }

        public void UpdateBirthDisParam(DbBase db, string bill_id, CloudParamEntity p)
        {
            // Copies the by_novip_birthdis value from the parameter entry of that name onto the
            // order header.
            db.Update("u_orderpc", new
            {
                by_novip_birthdis = p.Get("by_novip_birthdis").Value
            },
            new
            {
                id = bill_id
            });
        }

        public void UpdateIsBirthDay(DbBase db, object id)
        {
            // Marks the order as a birthday sale and clears by_novip_birthdis;
            // UpdateBirthDisParamByYes writes the opposite pair.
            db.Update("u_orderpc", new
            {
                isbirthday = 1,
                by_novip_birthdis = 0
            },
            new
            {
                id = id
            });
        }

        public void UpdateBirthDisParamByYes(DbBase db, string bill_id, CloudParamEntity p)
        {
            // Sets isbirthday 0 and by_novip_birthdis 1 whatever the parameter object holds.
            db.Update("u_orderpc", new
            {
                isbirthday = 0,
                by_novip_birthdis = 1
            },
            new
            {
                id = bill_id
            });
        }

        /// <summary>
        /// 获取订单会员每日享优惠折扣
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单据ID</param>
        public DbObject GetVipDayDiscount(DbBase db, string bill_id)
        {
            StringBuilder sql = new StringBuilder();
            // SET DATEFIRST 1 makes Monday weekday 1 for DATEPART(WEEKDAY). #temp holds the
            // enabled day rules with a non-zero discount for the order member's type. Their
            // json_param is parsed into the values stored under the name Value. dtype 0 matches a
            // value against today's weekday; any other dtype matches it against the day of the
            // month. For example dtype 0 with values 1 and 5 on a Friday returns the rule's
            // discount.
            sql.AppendLine(@"
SET DATEFIRST 1

IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT *
INTO #temp
FROM vip_type_param AS a
WHERE ISNULL(a.by_enable, '') = 1 AND ISNULL(discount,0)!=0
AND EXISTS (
	SELECT TOP 1 1
	FROM dbo.u_orderpc AS t1
	INNER JOIN dbo.vip_user AS t2 ON t1.vipuser_id = t2.id
	WHERE t1.id = @id AND a.viptype_id = t2.viptype_id
)

DECLARE @json_param VARCHAR(4000),@viptype_id BIGINT,@dtype INT
SELECT @json_param = a.json_param,@viptype_id = a.viptype_id,@dtype = dtype 
FROM #temp AS a

IF OBJECT_ID('tempdb..#temp_data')<>0 DROP TABLE #temp_data
SELECT @viptype_id AS viptype_id,json.StringValue AS value
INTO #temp_data
FROM fn_parsejsonarray(ISNULL(@json_param,'[]')) AS json
WHERE json.NAME = 'Value'

SELECT a.viptype_id,a.discount,b.value
FROM #temp AS a
INNER JOIN #temp_data AS b ON a.viptype_id = b.viptype_id
WHERE b.value = (CASE WHEN @dtype = 0 THEN DATEPART(WEEKDAY,GETDATE()) ELSE DAY(GETDATE()) END)");

            return db.QueryItem(sql.ToString(), new { id = bill_id });
        }

        /// <summary>
        /// 更新订单商品的折扣信息会员信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="temp">临时表</param>
        /// <param name="discount">折扣</param>
        public void EditOrderSubByVipDay(DbBase db, string temp, decimal discount)
        {
            // Scales every row of the named table, compounding on the member pricing already
            // there. For example vipdiscount 0.9 and vips_price 180 at a day discount of 0.95
            // become 0.855 and 171.
            string sql = @"UPDATE a SET a.vipdiscount = a.vipdiscount * @discount,a.vips_price = a.vips_price * @discount FROM " + temp + " a";

            db.Execute(sql, new { discount = discount });
        }

        public DbArray GetOrderSubTemp(DbBase db, string temp)
        {
            // Returns every row of the named table, so callers see the working member prices
            // before they are written back.
            string sql = @"SELECT * FROM " + temp + "";
            return db.Query(sql, new { });
        }


        /// <summary>
        /// 更新订单商品的折扣信息会员信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="temp">临时表</param>
        /// <param name="id">明细ID</param>
        /// <param name="viptype_id">会员类型</param>
        /// <param name="brand_id">商品品牌</param>
        /// <param name="centum">积分优惠</param>
        /// <param name="vipdiscount">会员价折扣</param>
        public void EditOrderSubByVip(DbBase db, string temp, string id, string viptype_id, string brand_id, decimal centum, decimal vipdiscount)
        {
            // Picks the first tier by boxid for the type and brand whose centum range holds the
            // member's centum and whose discount range holds the line's vipdiscount. It then
            // scales only row id of the named table. For example centum 1200 in 1000–2000 and
            // vipdiscount 0.9 in 0.8–1 with tier discount 0.95 gives 0.855. With no matching tier
            // the row keeps its values.
            string sql = @"
UPDATE a SET a.vipdiscount = a.vipdiscount * b.discount,a.vips_price=a.vips_price * b.discount
FROM " + temp + @" a 
INNER JOIN (
	SELECT TOP 1 a.viptype_id,a.brand_id,b.discount
	FROM vip_typedis a
	INNER JOIN vip_typedisub b ON a.id=b.code
	WHERE a.viptype_id=@viptype_id AND a.brand_id=@brand_id
	AND @centum BETWEEN a.beg_centum AND a.end_centum
	AND @vipdiscount BETWEEN b.beg_discount AND b.end_discount
	ORDER BY a.boxid
) AS b ON b.viptype_id = a.viptype_id AND b.brand_id = a.brand_id
where a.id=@id";

            db.Execute(sql, new { id = id, viptype_id = viptype_id, brand_id = brand_id, centum = centum, vipdiscount = vipdiscount });
        }

        /// <summary>
        /// 获取定价会员卡对单品折扣有效标志
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="bill_id">单据ID</param>
        public DbObject GetIsFold(DbBase db, string bill_id)
        {
            // Returns p1013 of the order member's type as isfold, or no row when the order has no
            // member or type.
            string sql = @"
SELECT p1013 AS isfold
FROM dbo.u_orderpc a
INNER JOIN dbo.vip_user b ON a.vipuser_id = b.id
INNER JOIN dbo.vip_type c ON b.viptype_id = c.id
WHERE a.id = @bill_id";

            return db.Single(sql, new { bill_id = bill_id });
        }

        public DbArray GetPartRetailInfo(DbFactory db, string temp, string style_id)
        {
            StringBuilder sql = new StringBuilder();
            // Numbers one style's rows by vips_price descending, so the dearest unit gets xuhao 1.
            sql.AppendLine(@"
SELECT ROW_NUMBER() OVER (ORDER BY vips_price DESC) AS xuhao,*
FROM " + temp + @"
WHERE style_id = @style_id");
            return db.Query(sql.ToString(), new { style_id = style_id });
        }

        public int EditOrderSubVipDiscount(DbBase db, object data, object where)
        {
            string tablename = "dbo.u_orderpcsub";

            // Same update target as EditOrderSub but takes a DbBase handle.
            return db.Update(tablename, data, where);
        }

        public bool ExistsRetail(DbBase db, string id)
        {
            // True when a sale already records this order in its order_id column, so a caller can
            // check before AddRetail creates another.
            return db.ExistsSql(@"SELECT a.id FROM dbo.u_retail AS a (NOLOCK) WHERE a.order_id = @id", new { id = id });
        }

        public void AddRetail(DbBase db, object data)
        {
            string tablename = "u_retail";

            db.Insert(tablename, data);
        }

        public DbArray GetOrderSub(DbBase db, string id)
        {
            // Returns each line with its item's style, colour and size ids. fcalc_discount is
            // fcalcsums / (x_price * nums), set to 0 when that product is zero. For example
            // fcalcsums 150 on 2 × 100 gives 0.75, and a return of -150 on -2 × 100 gives the
            // same. Lines whose clothing_id has no b_clothing row are dropped by the inner join.
            return db.Query(@"
SELECT a.states,a.boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,
	   a.discount,a.s_price,a.fcalcprice,a.fssums,a.fcalcsums,a.back,a.vipcentum,a.vipdiscount,a.vips_price,
	   a.salex_price,a.salediscount,a.sales_price,a.comment,a.cr_name,a.cr_date,b.styleid,
       a.emp_id,a.t_use,a.t_dis,a.t_price,a.t_sums,a.sc_discount,a.sc_price,a.sc_sums,a.cx_discount,a.cx_price,a.cx_sums,
       a.acc_price,a.acc_sums,a.by_novip_birthdis,a.id,a.by_stock_out,
       CAST(CASE WHEN (ISNULL(a.x_price, 0) * ISNULL(a.nums, 0)) = 0 
                 THEN 0 
                 ELSE (a.fcalcsums / (ISNULL(a.x_price, 0) * ISNULL(a.nums, 0))) END AS NUMERIC(18, 6)) AS fcalc_discount,
       a.centum_yh,
       a.ticket_yh,
       a.dk_centum
FROM dbo.u_orderpcsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id", new { id = id });
        }

        public void AddRetailSub(DbBase db, object data_sub)
        {
            string tablename = "u_retailsub";

            db.Insert(tablename, data_sub);
        }

        public void AddRetailStyle(DbBase db, object data_style)
        {
            var tablename = "u_retailstyle";

            db.Insert(tablename, data_style);
        }

        public DbArray GetRetailSkfs(DbBase db, string id)
        {
            // Each Get method from here on reads one order side table by code and the Add method
            // after it inserts rows into the matching u_retail table. This pair moves payment rows
            // into u_retailskfs.
            string sql = @"SELECT id,code,skfs_id,sums,comment,cr_name,cr_date,byfcalc,a.card_sums,
    a.card_way,a.bycard,a.card_balance,a.byfacc,a.cz_id
FROM dbo.u_orderpcskfs a
WHERE a.code=@id";

            return db.Query(sql.ToString(), new
            {
                id = id
            });
        }

        public void AddRetailSkfs(DbBase db, object data_skfs)
        {
            var tablename = "u_retailskfs";

            db.Insert(tablename, data_skfs);
        }

        public DbArray GetRetailEmp(DbBase db, string id)
        {
            // Reads the staff split rows that AddRetailEmp writes to u_retailemp.
            string sql = @"SELECT id,code,a.emp_id,a.sums,a.comment,a.cr_name,a.cr_date
FROM dbo.u_orderpcemp a
WHERE a.code=@id";

            return db.Query(sql.ToString(), new
            {
                id = id
            });
        }

        public void AddRetailEmp(DbBase db, object data_emp)
        {
            var tablename = "u_retailemp";

            db.Insert(tablename, data_emp);
        }

        public DbArray GetRetailPromote(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // Reads the order's activity rows that AddRetailPromote writes to u_retailsalesact.
            sql.AppendLine(@"
SELECT id,code,salespro_id,salesact_id,cxsums,givenums,ticket_id,centum,balance,waysums,selltype,m_sums
FROM dbo.u_orderpcsalesact
WHERE code = @id");

            return db.Query(sql.ToString(), new
            {
                id = id
            });
        }

        public void AddRetailPromote(DbBase db, object data_promote)
        {
            var tablename = "u_retailsalesact";

            db.Insert(tablename, data_promote);
        }

        public DbArray GetRetailPromoteSub(DbBase db, string id)
        {
            // Reads the activity line rows, including boxid, that AddRetailPromoteSub writes to
            // u_retailsalesactsub.
            string sql = @"SELECT id,code,salesact_id,clothing_id,nums,x_price,discount,s_price,spsums,cxdis,cxs_price,cxsums,boxid
FROM dbo.u_orderpcsalesactsub 
WHERE code=@id";

            return db.Query(sql.ToString(), new { id = id });
        }

        public void AddRetailPromoteSub(DbBase db, object data_promotesub)
        {
            var tablename = "u_retailsalesactsub";

            db.Insert(tablename, data_promotesub);
        }

        public DbArray GetRetailPromotePro(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // The LEFT JOIN adds the scheme's zs_sales and keeps the row, with NULL zs_sales, when
            // the scheme no longer exists.
            sql.AppendLine(@"SELECT a.id,a.code,a.salespro_id,a.znums,a.spsums,a.cxsums,a.yhsums,a.sc_scale,a.pricetype,
	b.zs_sales
FROM dbo.u_orderpcsalespro a
LEFT JOIN dbo.u_salespro b ON a.salespro_id = b.id
WHERE a.code=@id");
            return db.Query(sql.ToString(), new { id = id });
        }

        public void AddRetailPromotePro(DbBase db, object data_promotepro)
        {
            var tablename = "u_retailsalespro";

            db.Insert(tablename, data_promotepro);
        }

        /// <summary>
        /// 获取订单优惠券信息
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="order_id">订单主键</param>
        public DbArray GetOrderTicket(DbBase db, string order_id)
        {
            return db.Query(@"select a.*,c.dtype 
FROM u_orderpcticket a
LEFT JOIN dbo.vip_ticketsub b ON a.ticket_id = b.id 
LEFT JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
where a.code = @order_id", new { order_id = order_id });
        }
        public void AddRetailTick(DbBase db, object data)
        {
            string tablename = "u_retailticket";

            db.Insert(tablename, data);
        }

        public DbArray GetOrderDjUse(DbBase db, string id)
        {
            // Returns every prepayment-use row recorded for the order.
            return db.Query("select * from u_orderpcdjuse where code = @id", new { id = id });
        }

        /// <summary>
        /// 添加大单预付款
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="retail_id">订单主键</param>
        public void AddRetaildjSkfs(DbBase db, string retail_id)
        {
            // Runs only when the sale has a payment row with skfs_id '2009' and non-zero sums. The
            // insert itself takes every payment row of the sale whose cz_id names a u_retaildj
            // record. It then writes a use record with d_type 1 and su_sums equal to the payment.
            // GetRetaildjVipInfo and GetRetaildjSub later count that amount as used.
            if (db.ExistsSql("select id from u_retailskfs where code = @retail_id and skfs_id = '2009' and isnull(sums,0) <>0", new { retail_id = retail_id }))
            {
                string sql = @"INSERT INTO u_retaildjsub(id,code,d_type,bill_code,bill_date,su_sums,cr_name,cr_date)
SELECT dbo.func_newid(),t1.id,1,a.code,a.set_date,b.sums,a.cr_name,GETDATE()
FROM u_retail a,dbo.u_retailskfs b,dbo.u_retaildj t1
WHERE a.id = b.code AND a.id = @retail_id 
	AND b.cz_id > 0 AND b.cz_id = t1.id;";
                db.Execute(sql, new { retail_id = retail_id });
            }
        }

        public DbObject GetRetailSummany(DbBase db, string id)
        {
            // Totals the sale's lines, which UpdateSummany can then write back to the u_retail
            // header; every column is NULL when the sale has no lines.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
    sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums,
    sum(t_sums) as zt_sums
from u_retailsub where code=@id
             ", new { id = id });
        }

        public void UpdateSummany(DbBase db, object data, string code)
        {
            var tablename = "u_retail";

            db.Update(tablename, data, new { id = code });
        }

        public void EditStates(DbBase db, object data, object where)
        {
            var tablename = "u_retail";

            db.Update(tablename, data, where);
        }

        public DbArray GetOrderSalesActTicket(DbFactory db, string order_id)
        {
            StringBuilder sql = new StringBuilder();
            // Keeps only coupon-activity rows whose activity is still attached to the order in
            // u_orderpcsalesact.
            sql.AppendLine(@"SELECT a.*
FROM dbo.u_orderpcsalesact_ticket AS a
WHERE a.code = @order_id
AND EXISTS(SELECT 1 FROM dbo.u_orderpcsalesact AS aa WHERE aa.code = @order_id AND a.salesact_id = aa.salesact_id)");
            return db.Query(sql.ToString(), new { order_id = order_id });
        }

        public DbArray GetRetailSub(DbBase db, string id)
        {
            return db.Query(@"
SELECT a.clothing_id,b.style_id,b.color_id,a.j_cost
FROM dbo.u_retailsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id", new { id = id });
        }

        /// <summary>
        /// 获取款号的系数
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="style_id">商品信息主键</param>
        public DbObject QueryXs(DbFactory db, string style_id)
        {
            // The filter on b.id turns the LEFT JOIN into a match only where the style's st_year
            // has an active coefficient row, so an unmatched style yields no row.
            return db.QueryItem(@"
SELECT costxs 
FROM dbo.c_oefficientyear AS a
LEFT JOIN dbo.b_style AS b ON a.year = b.st_year
WHERE a.states > 0 AND b.id = @style_id", new { style_id = style_id });
        }

        public DbObject GetStylecolorTjPricejg(DbFactory db, string depot_id, string style_id, string color_id)
        {
            // Returns the price rule for the depot, style and colour that has d_type 4 and is
            // active today.
            return db.QueryItem(@"SELECT a.*
FROM dbo.s_followpricestyc AS a
WHERE a.depot_id = @depot_id
AND a.style_id = @style_id
AND a.color_id = @color_id
AND CAST(GETDATE() AS DATE) BETWEEN a.begdate AND a.enddate
AND a.d_type = 4;", new { depot_id = depot_id, style_id = style_id, color_id = color_id });
        }

        public int EditRetailSub(DbFactory db, object data, object where)
        {
            var tablename = "dbo.u_retailsub";

            return db.Update(tablename, data, where);
        }

        /// <summary>
        /// 插入码单信息
        /// </summary>
        public void InsertTmid(DbBase db, string id)
        {
            SqlBuilderEntity _db = new SqlBuilderEntity(db);
            DataTable dt = GetCount(db, id);
            // #tm_list gathers the form-list rows whose code is a cz_id of this sale, leaving out
            // tmids already recorded under the sale's own id, and tags each with retail_id.
            _db.AppendLine(@"
if object_id('tempdb..#tm_list')<>0 drop table #tm_list;
select @id as retail_id,* into #tm_list from @@dblabel.dbo.tm_formlist where code in (
select cz_id from u_retail a
left join u_retailsub b on a.id=b.code
where a.id=@id) and tmid not in(select tmid from @@dblabel.dbo.tm_formlist where code=@id)
declare @tmid varchar(100)

");
            // For each sale line numbered by GetCount, copies one matching form row into a temp
            // table named by its xuhao and records that row's tmid. It removes that tmid from
            // #tm_list so a later line cannot take it again. The MERGE ON 1=2 never matches, so it
            // inserts a copy under the sale id with nums -1. For example two lines of one item
            // take two different tmids. A line with no match inserts nothing.
            foreach (DataRow dr in dt.Rows)
            {

                _db.AppendLine(string.Format(@" 
if object_id('tempdb..#{0}')<>0 drop table #{0};
select top 1 * into #{2} from #tm_list where code='{3}' and clothing_id='{4}'
select  @tmid=tmid from #{5} where code='{6}' and clothing_id='{7}'
delete from #tm_list where tmid= @tmid

merge into @@dblabel.dbo.tm_formlist as t
using
(
select * from #{8} 
)tb on 1=2
when not matched then 
insert(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_name,cr_date,box_id,dtype)
values(dbo.func_newid(),tb.menuid,tb.retail_id,tb.tmid,tb.clothingid,tb.clothing_id,-1,tb.cr_name,getdate(),tb.box_id,tb.dtype);                ", dr["xuhao"], dr["cz_id"], dr["xuhao"], dr["cz_id"], dr["clothing_id"], dr["xuhao"], dr["cz_id"], dr["clothing_id"], dr["xuhao"]));
            }
            _db.Execute(new { id = id });
        }
        /// <summary>
        /// 获取码单使用数量
        /// </summary>
        /// <param name="id">单号</param>
        public DataTable GetCount(DbBase db, string id)
        {
            // Numbers the sale's lines by cz_id for InsertTmid; the LEFT JOIN still returns one
            // row, with a NULL clothing_id, for a sale with no lines.
            SqlBuilderEntity _db = new SqlBuilderEntity(db);
            _db.AppendLine(@" 
select row_number()over(order by cz_id)xuhao, a.cz_id,b.clothing_id 
from u_retail a
left join u_retailsub b on a.id=b.code
where a.id=@id
");
            return _db.QueryTable(new { id = id });
        }
    }
}

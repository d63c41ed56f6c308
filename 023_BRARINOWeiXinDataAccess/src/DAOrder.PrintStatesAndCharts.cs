/*
 * Data-access routines for orders, print counters, retail charts, coupons and stock transfer, each
 * running SQL through the caller's DbBase and returning rows, one row, or nothing. Most methods
 * run alone with only the connection shared, and several SQL batches stage work in session temp
 * tables before producing a result. Table and column names spliced into SQL come from the caller
 * as strings, so the names passed must be ones the caller controls. CreateTMP yields a table with
 * the style, color, size and quantity columns that AddStyleAndSub reads through its tmptable
 * argument.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {
        #region 删除单据

        /// <summary>
        /// 删除直营单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <param name="retail_id"></param>
        /// <param name="depot_id"></param>
        /// <param name="customer_id"></param>
        public void DoDelete(DbBase db, string order_id, string retail_id , string depot_id , string customer_id)
        {
            // The batch first finds balance rows of other orders whose cz_id points at this
            // order's balance rows and whose ov_sure is above zero. Because the WHERE tests
            // b.ov_sure, the LEFT JOIN acts as an inner join. Those rows are unlinked and
            // unconfirmed before this order's own balance rows are deleted. Reversing the steps
            // would leave #temp_cz empty, since it is built by joining from the rows being
            // deleted. The header is deleted by ID and each detail table by CODE.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"

IF OBJECT_ID('tempdb..#temp_cz')<>0 DROP TABLE #temp_cz
select b.id into #temp_cz
from h_balance_customer a left join h_balance_customer b on b.cz_id=a.id
where a.order_id=@order_id
and b.ov_sure>0

update a set a.cz_id=null,a.cz_code=null,a.ov_sure=0,a.ov_date=null,a.ov_name=null
from h_balance_customer a
where a.id in(select aa.id from #temp_cz aa)

delete from h_balance_customer where order_id=@order_id

DELETE FROM U_ORDER WHERE ID=@order_id;
DELETE FROM U_ORDERSUB WHERE CODE=@order_id;
DELETE FROM U_ORDEREMP WHERE CODE=@order_id;
DELETE FROM U_ORDERSKFS WHERE CODE=@order_id;

--
--alter table U_RETAIL disable trigger Td_u_retail; 
--DELETE FROM U_RETAIL WHERE ID=@retail_id;
--DELETE FROM U_RETAILSUB WHERE CODE=@retail_id;
--DELETE FROM U_RETAILEMP WHERE CODE=@retail_id;
--DELETE FROM U_RETAILSKFS WHERE CODE=@retail_id;
--alter table U_RETAIL enable trigger Td_u_retail;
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
--exec proc_calc_stock_knum_obj_delorder @depot_id");
            // Only order_id is referenced by live SQL; the other values are bound but matched by
            // nothing outside the commented-out lines.
            db.Execute(sb.ToString(), new
            {
                order_id = order_id,
                retail_id = retail_id,
                depot_id = depot_id,
                customer_id = customer_id
            });
        }
        #endregion

        #region 订单打印信息更新

        /// <summary>
        /// 订单打印信息更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateOrderPrintStates(DbBase db, string id, string username)
        {
            // The new count is the row's current prn_count with NULL read as 0, plus one: a NULL
            // count becomes 1, and 3 becomes 4. An id matching no row updates nothing. The print
            // time comes from the database server clock, not the caller.
            string sql = @"
UPDATE dbo.u_order SET prn_count = ISNULL((
	        SELECT TOP 1 prn_count
	        FROM dbo.u_order AS k1 
	        WHERE k1.id = @id
        ),0) + 1,prn_name = @username,prn_date =GETDATE()
WHERE id = @id";
            // Only id and username are bound; the timestamp is taken inside the statement.
            db.Execute(sql, new
            {
                id = id,
                username = username
            });
        }
        #endregion

        #region 移仓单打印信息更新
        /// <summary>
        /// 移仓单-调入店打印信息更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="username"></param>
        public void UpdateMoveInPrintStates(DbBase db, string id, string username , DateTime prn_date)
        {
            // Print state for transfers lives in s_print_info keyed by code, not in a column on
            // the transfer table, and the timestamp comes from the caller.
            string code = id;
            string sql = "select * from s_print_info where code = @code";
            DbObject item = db.QueryItem(sql, new { code = code });
            // No existing row, or a row without an id, means this is the first print, so a fresh
            // row starts the count at 1.
            if (item.IsNullOrEmpty("id"))
            {
                // NewId supplies the primary key; code ties the row back to the document.
                db.Insert("s_print_info", new
                {
                    id = CloudHelper.NewId(),
                    code = code,
                    prn_name = username,
                    prn_date = prn_date,
                    prn_count = 1
                });
            }else{
                // Later prints overwrite the name and date and add one to the stored count,
                // matching by the stored row id rather than by code.
                db.Update("s_print_info", new
                {
                    prn_name = username,
                    prn_date = prn_date,
                    prn_count = item.GetInt32("prn_count") + 1
                },new {
                    id = item.GetString("id")
                });
            }
        }
        /// <summary>
        /// 移仓单-调出店打印信息更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="username"></param>
        public void UpdateMoveOutPrintStates(DbBase db, string id, string username, DateTime prn_date)
        {
            // The body matches the transfer-in version, so both sides read and bump the same
            // s_print_info row when given the same id.
            string code = id;
            string sql = "select * from s_print_info where code = @code";
            DbObject item = db.QueryItem(sql, new { code = code });
            if (item.IsNullOrEmpty("id"))
            {
                db.Insert("s_print_info", new
                {
                    id = CloudHelper.NewId(),
                    code = code,
                    prn_name = username,
                    prn_date = prn_date,
                    prn_count = 1
                });
            }else{
                db.Update("s_print_info", new
                {
                    prn_name = username,
                    prn_date = prn_date,
                    prn_count = item.GetInt32("prn_count") + 1
                },new {
                    id = item.GetString("id")
                });
            }
        }
        #endregion

        #region 要货申请打印信息更新

        /// <summary>
        /// 要货申请打印信息更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateIndentPrintStates(DbBase db, string id, string username)
        {
            // Same counter rule as the order version, applied to u_indent: NULL counts as 0, plus
            // one, with the server's current time.
            string sql = @"
UPDATE dbo.u_indent SET prn_count = ISNULL((
	        SELECT TOP 1 prn_count
	        FROM dbo.u_indent AS k1 
	        WHERE k1.id = @id
        ),0) + 1,prn_name = @username,prn_date =GETDATE()
WHERE id = @id";
            db.Execute(sql, new
            {
                id = id,
                username = username
            });
        }
        #endregion

        #region 调拨计划单打印信息更新

        /// <summary>
        /// 调拨计划单打印次数更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="username"></param>
        public void UpdateIndepotPlanPrintStates(DbBase db, string id, string username)
        {
            // Same counter rule applied to u_indepotplan rows.
            string sql = @"
UPDATE dbo.u_indepotplan SET prn_count = ISNULL((
	        SELECT TOP 1 prn_count
	        FROM dbo.u_indepotplan AS k1 
	        WHERE k1.id = @id
        ),0) + 1,prn_name = @username,prn_date =GETDATE()
WHERE id = @id";
            db.Execute(sql, new
            {
                id = id,
                username = username
            });
        }
        #endregion

        #region 要货单打印信息更新
        /// <summary>
        /// 要货单打印信息更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateIndepotPrintStates(DbBase db, string id, string username)
        {
            // Same counter rule applied to u_indepot rows.
            string sql = @"
UPDATE dbo.u_indepot SET prn_count = ISNULL((
	        SELECT TOP 1 prn_count
	        FROM dbo.u_indepot AS k1 
	        WHERE k1.id = @id
        ),0) + 1,prn_name = @username,prn_date =GETDATE()
WHERE id = @id";
            db.Execute(sql, new
            {
                id = id,
                username = username
            });
        }
        #endregion

        #region 获取零售判断图表数据
        /// <summary>
        /// 获取零售判断图表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public DbObject GetRetailMainChart(DbBase db, string customer_id)
        {
            // The window covers twelve calendar months: if today is in month M, it runs from the
            // 1st of M-11 to 00:00 on the last day of M. Only confirmed receipts (sure > 0) with
            // d_type 16 for the customer are counted. The customer row seeds the single result
            // row; if the customer is not found, the UPDATE touches nothing and no row comes back.
            // nums and sums include negative return lines, so they are net figures. Example: 4
            // receipts, 12 pieces, 2400 amount gives a per-receipt price of 600, 3 pieces per
            // receipt, 200 per month and a monthly piece rate of 1.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"IF OBJECT_ID('tempdb..#temp_return')<>0 DROP TABLE #temp_return
CREATE TABLE #temp_return
(
	customer_name VARCHAR(100), --名称
	st_province VARCHAR(100),		--省市
	st_city VARCHAR(100),		--城市
	st_district VARCHAR(100),		--区域
	st_address VARCHAR(100),	--地址
    image_url VARCHAR(500),     --图片 
	k_price MONEY,				--客单价
	k_count INT,				--客单件
	month_sums MONEY,			--月均金额
	buy_rate MONEY,				--购买频次
	buy_count INT,				--购买次数
	nums INT,					--销售数量
	sums MONEY,					--销售金额
	out_nums INT,				--退货数量
	out_sums MONEY,				--退货金额
	out_rate MONEY,				--退货率
	net_sums MONEY				--净销售金额
)

INSERT INTO #temp_return(customer_name,st_province,st_city,st_district,st_address,image_url)
SELECT a.name AS customer_name,a.st_province,a.st_city,a.st_district,a.st_address,a.image_url
FROM dbo.h_customer AS a
WHERE id = @customer_id

IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT a.id,a.customer_id
INTO #temp_main
FROM dbo.u_retail AS a
WHERE a.sure > 0 
AND a.d_type = 16
AND a.customer_id = @customer_id
AND a.sure_date BETWEEN DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, -11, GETDATE())), 0) AND DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, 1, GETDATE())), -1)

DECLARE @k_price NUMERIC(18,6),@k_count NUMERIC(18,6),@month_sums NUMERIC(18,6),@buy_rate NUMERIC(18,6),
		@buy_count INT,@nums INT,@sums NUMERIC(18,6),@out_rate NUMERIC(18,6),@out_nums INT,
		@out_sums NUMERIC(18,6)

--插入购买次数
SELECT @buy_count = COUNT(1)
FROM #temp_main AS a
--插入购买数量、购买金额
SELECT @nums = SUM(b.nums),@sums = SUM(b.nums * b.s_price)
FROM #temp_main AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
--插入退货率，退货数，退货额
SELECT @out_nums = -SUM(b.nums),@out_sums = -SUM(b.nums*b.s_price)
FROM #temp_main AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
WHERE b.nums < 0

--更新数据
UPDATE a SET a.k_price = @sums / @buy_count,			--客单价
	         a.k_count = @nums / @buy_count,			--客单件
	         a.month_sums = CAST(@sums / 12 AS MONEY),	--月均金额
	         a.buy_rate =  CAST(@nums / 12 AS MONEY),	--购买频次
			 a.buy_count = @buy_count,					--购买次数
			 a.nums = @nums,							--销售数量
			 a.sums = @sums,							--销售金额
			 a.out_nums = @out_nums,					--退货数量
		     a.out_sums = @out_sums,					--退货金额    
		     a.out_rate = CASE ISNULL(@sums,0) WHEN 0 THEN 0 ELSE @out_sums/@sums END,	--退货率
		     a.net_sums = @sums
FROM #temp_return AS a

SELECT *
FROM #temp_return");
            // QueryItem returns the one summary row produced by the final SELECT.
            return db.QueryItem(sb.ToString(), new
            {
                customer_id = customer_id
            });
        }
        /// <summary>
        /// 获取零售趋势图表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public DbArray GetRetailTrendChart(DbBase db, string customer_id)
        {
            // Sales per month are keyed as yyyy-MM, and RIGHT(100+MONTH,2) zero-pads the month, so
            // March gives 103 and then '03'. y is the line amount. y1 is a separate COUNT of
            // receipt ids taken from u_retail alone, because counting over the joined lines would
            // count one receipt once per line. The loop then builds twelve month keys, from eleven
            // months back to the current one, through dynamic SQL. The final LEFT JOIN keeps every
            // month and reports 0 where there were no sales.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"IF OBJECT_ID('tempdb..#temp_retail') <> 0 DROP TABLE #temp_retail;
SELECT CONVERT(VARCHAR(4),YEAR(a.sure_date))+'-'+CONVERT(VARCHAR(2),RIGHT(100+MONTH(a.sure_date),2)) AS st_date, 
       SUM(b.nums * b.s_price) AS y,
       CONVERT(INT,0) AS y1
INTO #temp_retail
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN u_retailsub AS b (NOLOCK) ON a.id = b.code
LEFT JOIN b_clothing AS c (NOLOCK) ON b.clothing_id = c.id
WHERE a.sure > 0 
AND a.d_type = 16
AND a.customer_id = @customer_id
AND a.sure_date BETWEEN DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, -11, GETDATE())), 0) AND DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, 1, GETDATE())), -1)
GROUP BY YEAR(a.sure_date),MONTH(a.sure_date);

UPDATE a SET a.y1 = b.y1
FROM #temp_retail AS a
INNER JOIN (
	SELECT CONVERT(VARCHAR(4),YEAR(a.sure_date))+'-'+CONVERT(VARCHAR(2),RIGHT(100+MONTH(a.sure_date),2)) AS st_date,COUNT(a.id) AS y1
	FROM u_retail AS a
	WHERE a.sure > 0 
	AND a.d_type = 16
	AND a.customer_id = @customer_id
	AND a.sure_date BETWEEN DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, -11, GETDATE())), 0) AND DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, 1, GETDATE())), -1)
	GROUP BY YEAR(a.sure_date),MONTH(a.sure_date)
) AS b ON a.st_date = b.st_date

IF OBJECT_ID('tempdb..#temp_date') <> 0 DROP TABLE #temp_date;
CREATE TABLE #temp_date (st_date VARCHAR(10));
DECLARE @n INT;
SET @n = 0;
WHILE @n < 12
BEGIN	
    --添加主表数据
    DECLARE @sql_main VARCHAR(1000);
    SET @sql_main = 'INSERT INTO #temp_date(st_date)
SELECT CONVERT(VARCHAR(4),YEAR(DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, '+ CONVERT(VARCHAR(10),@n - 11) +' , GETDATE())), 0))) +''-''+
CONVERT(VARCHAR(2),RIGHT(100+MONTH(DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, '+  CONVERT(VARCHAR(10),@n - 11) +' , GETDATE())), 0)),2));';
    EXEC(@sql_main);
    SET @n += 1;
END;

SELECT a.st_date AS x,ISNULL(b.y,0) AS y,ISNULL(b.y1,0) AS y1
FROM #temp_date AS a
LEFT JOIN #temp_retail AS b ON a.st_date = b.st_date;");
            // Returns one row per month key, with columns x, y and y1.
            return db.Query(sb.ToString(), new
            {
                customer_id = customer_id
            });

        }
        /// <summary>
        /// 获取零售畅销品类
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public DbArray GetRetailChartByType1(DbBase db, string customer_id)
        {
            // Quantities are summed per style category (st_xl), and a NULL or blank category is
            // grouped under the label 未知. The inner joins drop lines whose clothing or style row
            // is missing. The twelve-month window and filters match the other chart queries.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT CASE WHEN ISNULL(d.st_xl,'') = '' THEN '未知' ELSE d.st_xl END AS x,SUM(b.nums) AS y
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN b_clothing AS c (NOLOCK) ON b.clothing_id = c.id
INNER JOIN b_style AS d (NOLOCK) ON c.style_id = d.id
WHERE a.sure > 0 
AND a.d_type = 16
AND a.customer_id = @customer_id
AND a.sure_date BETWEEN DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, -11, GETDATE())), 0) AND DATEADD(MONTH, DATEDIFF(MONTH, 0, DATEADD(MONTH, 1, GETDATE())), -1)
GROUP BY CASE WHEN ISNULL(d.st_xl,'') = '' THEN '未知' ELSE d.st_xl END");
            // Each row is a category label x and its quantity y.
            return db.Query(sb.ToString(), new
            {
                customer_id = customer_id
            });

        }
        #endregion

        #region 会员管理
        /// <summary>
        /// 保存客户图片地址
        /// </summary>
        /// <param name="db"></param>
        /// <param name="image_url"></param>
        /// <param name="customer_id"></param>
        public void SaveCustomerImageUrl(DbBase db, string image_url, string customer_id)
        {
            // Overwrites image_url on the h_customer row whose id equals customer_id.
            db.Update("h_customer", new
            {
                image_url = image_url
            }, new
            {
                id = customer_id
            });
        }
        #endregion 

        #region 称重代销抵用券
        /// <summary>
        /// 根据会员按可用时间获取小票列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipuser_id"></param>
        /// <param name="d_type">单据类型</param>
        /// <returns></returns>
        public DbArray GetWholesaleTicketData(DbBase db, string vipuser_id, string d_type)
        {
            // Coupons qualify when they belong to the member, are unused (sure NULL or 0), have
            // states 1, have a type whose dtype equals d_type, and include today's date. That date
            // test compares today as a yyyy-mm-dd string against begdate and enddate. Ids are cast
            // to strings, data_label joins the two dates with ～, and min_spsums defaults to 0.
            // Results run from highest value to lowest.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,CAST(a.vipuser_id AS VARCHAR(50)) AS vipuser_id,
    a.ticket_code,b.name AS ticket_name,a.value AS ticket_value,c.code+' '+c.name AS ticket_type_name,
	a.begdate,a.enddate,CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,CAST(b.id AS VARCHAR(50)) as ticket_id,a.ticket_box,ISNULL(b.min_spsums,0) AS min_spsums
FROM vip_ticketsub a
LEFT JOIN dbo.vip_ticket b ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
WHERE a.vipuser_id = @vipuser_id
AND ISNULL(a.sure,0) = 0
AND c.dtype = @d_type 
AND a.states = 1
AND CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
ORDER BY a.value DESC");
            return db.Query(sb.ToString(), new
            {
                vipuser_id = vipuser_id,
                d_type = d_type
            });
        }

        /// <summary>
        /// 根据id和skfs_id删除用券明细表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="skfs_id"></param>
        public void DeleteOrderTicketSkfs(DbBase db, string id, string skfs_id)
        {
            // Deletes only rows that match both the order code and the payment-method id, so other
            // payment lines on the order remain.
            db.Delete("u_orderskfs", new
            {
                code = id,
                skfs_id = skfs_id
            });
        }

        /// <summary>
        /// 根据json历史数据插入用券明细表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void InsertOrderTicketSkfs(DbBase db, object data)
        {
            // data must supply order_id, sums, comment, user_name and skfs_id. One row is written
            // per view_skfs row whose id equals skfs_id, so an unknown skfs_id inserts nothing.
            // byfcalc is copied from that row's value_bit, and the row id comes from func_id().
            db.Execute(@"
INSERT INTO dbo.u_orderskfs(id,code,skfs_id,sums,comment,cr_name,cr_date,byfcalc)
SELECT dbo.func_id(),@order_id,id,@sums,@comment,@user_name,GETDATE(),value_bit AS byfcalc
FROM view_skfs
WHERE id = @skfs_id", data);
        }
        #endregion

        #region 删除规定时间内原单据
        /// <summary>
        /// 插入删除日志
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void InsertDeleteOrderSubLog(DbBase db, object data)
        {
            // The properties of data are written as the columns of one u_order_wholesale_log row.
            db.Insert("u_order_wholesale_log", data);
        }
        #endregion

        #region 获取快速开单快递单Filter下拉

        /// <summary>
        /// 获取快速开单快递单Filter下拉
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetExpLookFilter(DbBase db, CloudParamEntity p)
        {
            // dtype_name selects which dropdown query is built.
            string dtypeName = p.Get("dtype_name").Value;
            StringBuilder sb = new StringBuilder();
            // Only the exptype branch appends SQL. It lists active couriers for the caller's
            // depot, one row per name, type and expygfy, with MAX folding the remaining columns.
            // valinspay is returned twice, under two aliases.
            if (dtypeName == "exptype") //快递方式
            {
                sb.AppendLine(@"
SELECT b.name AS exp_name,a.exptype AS exp_type,a.expygfy,MAX(a.valinspay) AS valinspay,
       MAX(a.valinspay) AS valins_pay,MAX(collection) AS collection,MAX(a.payType) AS paytype
FROM dbo.c_exp AS a 
INNER JOIN dbo.b_looksub AS b ON a.inner_code = b.comment
WHERE a.states = 1 AND a.depot_id = @depot_id
GROUP BY b.name,a.exptype,a.expygfy");
            }
            // depot_id comes from the parameter entity itself; p1 is bound but the exptype SQL
            // never references it.
            DbArray rows = db.Query(sb.ToString(), new { p1 = p.Get("exp_name").Value, depot_id = p.Depot_Id });
            return rows;
        }

        #endregion

        #region 【功能】创建临时表

        public string CreateTMP(DbBase db)
        {
            // SqlBuilderEntity supplies the @@temptable target and exposes the resulting name
            // through TableName.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // SELECT INTO from the empty #tmp copies only its column layout (style, color, size,
            // quantity), so the table starts with no rows.
            sb.Sql.AppendLine(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    [style_id] BIGINT,
    [color_id] BIGINT,
    [size_id] BIGINT,
    [nums] INT
)

SELECT *
INTO @@temptable
FROM #tmp
");
            sb.Execute(new { });
            // The returned name is what callers later fill and hand to AddStyleAndSub or
            // GetStockItems as the temp table argument.
            return sb.TableName;
        }

        #endregion

        #region 【功能】查询调入店信息

        public DbObject GetDptInfo(DbBase db, string depot_id)
        {
            // Returns the depot's id, code, short name (as depotname) and merchant_id, or no row
            // for an unknown id.
            string sql = @"SELECT id,depotid,s_name AS depotname,merchant_id FROM b_depot WHERE id = @depot_id";
            return db.QueryItem(sql, new { depot_id = depot_id });
        }

        #endregion

        #region 【功能】查询箱号：移库单最大箱号

        public DbObject GetMaxBoxidMove(DbBase db)
        {
            // NULL boxid values count as 0, and the result is one more than the highest, so boxids
            // 7 and 12 give 13. Over an empty u_move, MAX is NULL and so is boxid. CAST to INT
            // requires every stored boxid to be numeric.
            string sql = @"SELECT MAX(CAST(ISNULL(a.boxid,0) AS INT)) + 1 AS boxid FROM u_move AS a";
            return db.QueryItem(sql, new { });
        }

        #endregion

        #region 【功能】查询箱号：码单最大箱号

        public DbObject GetMaxBoxidMsell(DbBase db)
        {
            // Same next-box rule over u_msell.
            string sql = @"SELECT MAX(CAST(ISNULL(a.boxid,0) AS INT)) + 1 AS boxid FROM u_msell AS a";
            return db.QueryItem(sql, new { });
        }

        #endregion

        #region 【表】添加"主"表
        public void AddMain(DbBase db, string tablename, object data)
        {
            // The properties of data become the columns of one row in the named table.
            db.Insert(tablename, data);
        }
        #endregion

        #region 【表】添加"款式"表和"尺码"表

        public void AddStyleAndSub(DbBase db, string styletable, string subtable, string tmptable, string code)
        {
            //移库单(u_move,u_movestyle,u_movesub)
            //移库单-码单(u_msell,u_msellstyle,u_msellsub)
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // {0} is the filled temp table, {1} the style table and {2} the detail table. The
            // code's existing style and detail rows are deleted first, so the MERGEs mostly
            // insert. #tmp_style gives each distinct style a new id and a box id made of L plus
            // func_padleft(5, row number, '0'). Detail quantities are summed per style, color and
            // size. STYLE_CODE links each detail to its style row's new id, and CLOTHING_ID is
            // looked up from B_CLOTHING, staying 0 when no SKU matches. The inner joins to B_STYLE
            // skip styles missing there. Inserted prices take X_PRICE with a discount of 1.
            sb.Sql.AppendLine(string.Format(@"
DELETE FROM {1} WHERE CODE=@code;
DELETE FROM {2} WHERE CODE=@code;

--款式临时表
IF OBJECT_ID(N'tempdb.dbo.#tmp_style') IS NOT NULL DROP TABLE #tmp_style;
SELECT DISTINCT a.style_id,dbo.func_newid() AS id,@code AS code,'L'+[dbo].[func_padleft](5,ROW_NUMBER() OVER(ORDER BY A.STYLE_ID),'0') AS boxid,CAST(0 AS BIGINT) AS nums
INTO #tmp_style
FROM {0} a
GROUP BY a.style_id

--更新STYLE表数据
MERGE INTO {1} AS AA
USING(
    SELECT A.*,B.J_COST,J_PRICE,X_PRICE FROM #tmp_style A INNER JOIN B_STYLE B ON A.STYLE_ID=B.ID
) BB ON AA.CODE=BB.CODE AND AA.STYLE_ID=BB.STYLE_ID
WHEN MATCHED THEN UPDATE SET AA.BOXID=BB.BOXID
WHEN NOT MATCHED THEN INSERT(ID,CODE,BOXID,STYLE_ID,J_COST,J_PRICE,X_PRICE,DISCOUNT,S_PRICE,GET_X_PRICE,GET_DISCOUNT,GET_S_PRICE)
VALUES(BB.ID,BB.CODE,BB.BOXID,BB.STYLE_ID,BB.J_COST,BB.J_PRICE,BB.X_PRICE,1,BB.X_PRICE,BB.X_PRICE,1,BB.X_PRICE);

--SUB临时表
IF OBJECT_ID(N'tempdb.dbo.#tmp_sub') IS NOT NULL DROP TABLE #tmp_sub;
SELECT a.style_id,a.color_id,a.size_id,dbo.func_newid() AS id,@code AS code,SUM(A.NUMS) AS nums,CAST(0 AS BIGINT) AS clothing_id,CAST(0 AS BIGINT) AS STYLE_CODE
INTO #tmp_sub
FROM {0} a
GROUP BY a.style_id,a.color_id,a.size_id

--更新SUB临时表数据
UPDATE A SET A.STYLE_CODE=B.ID FROM #tmp_sub A INNER JOIN #tmp_style B ON A.STYLE_ID=B.STYLE_ID;
UPDATE A SET A.CLOTHING_ID=B.ID FROM #tmp_sub A INNER JOIN B_CLOTHING B ON A.STYLE_ID=B.STYLE_ID AND A.COLOR_ID=B.COLOR_ID AND A.SIZE_ID=B.SIZE_ID;

--更新SUB表数据
MERGE INTO {2} AS AA
USING(
    SELECT A.*,B.J_COST,J_PRICE,X_PRICE FROM #tmp_sub A INNER JOIN B_STYLE B ON A.STYLE_ID=B.ID
) BB ON AA.CODE=BB.CODE AND AA.CLOTHING_ID=BB.CLOTHING_ID
WHEN MATCHED THEN UPDATE SET AA.NUMS=BB.NUMS
WHEN NOT MATCHED THEN INSERT(ID,CODE,STYLE_CODE,CLOTHING_ID,NUMS,J_COST,J_PRICE,X_PRICE,DISCOUNT,S_PRICE,GET_X_PRICE,GET_DISCOUNT,GET_S_PRICE)
VALUES(BB.ID,BB.CODE,BB.STYLE_CODE,BB.CLOTHING_ID,BB.NUMS,BB.J_COST,BB.J_PRICE,BB.X_PRICE,1,BB.X_PRICE,BB.X_PRICE,1,BB.X_PRICE);
", tmptable, styletable, subtable));
            // Only @code is bound; the three table names are already formatted into the text.
            sb.Execute(new { code = code });
        }

        #endregion

        #region 【功能】查询出货店大于0且调入店调拨计划数大于0的商品列表

        /// <summary>
        /// 查询出货店大于0且调入店调拨计划数大于0的商品列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_sub">#temp_sub</param>
        /// <param name="temp_stock">#temp_stock</param>
        /// <param name="flag">0=筛选调入仓库,1=筛选商品</param>
        /// <returns></returns>
        public DbArray GetStockItems(DbBase db, string temp_sub, string temp_stock, int flag)
        {
            // subsql is appended last, so it alone determines the rows returned.
            string subsql = "";
            if (flag == 0)
            {
                // With flag 0, this returns depots where no clothing row has spare stock, meaning
                // nums - p_num - scheduling_nums is never above 0. Example: 5 - 3 - 2 = 0 is not
                // above 0, so that row alone keeps the depot in the result.
                subsql = @"SELECT DISTINCT a.depot_id
FROM #data1 a
WHERE a.depot_id NOT IN (SELECT aa.depot_id FROM #data1 aa WHERE ISNULL(aa.nums, 0) - ISNULL(aa.p_num, 0) - ISNULL(aa.scheduling_nums, 0) > 0);";
            }
            else
            {
                // With any other flag, this returns rows where the planned quantity p_num exceeds
                // scheduling_nums, with NULLs read as 0.
                subsql = "SELECT aa.depot_id,aa.clothing_id,aa.nums,aa.p_num,aa.scheduling_nums FROM #data1 aa WHERE ISNULL(aa.p_num, 0) - ISNULL(aa.scheduling_nums, 0) > 0";
            }
            // Route depots are those whose paramjson holds P1250 equal to 'true'. A NULL paramjson
            // is parsed as '{}', and a missing key counts as 'false'. ON 1 = 1 crosses every route
            // depot with every clothing total from temp_sub. The MERGE then fills p_num and
            // scheduling_nums from temp_stock, grouped by setdepot_id and clothing_id. Pairs with
            // no match stay at 0.
            string sql = @"
--获取店铺参数，不被路由店铺
IF OBJECT_ID('tempdb..#temp_route_depot') <> 0 DROP TABLE #temp_route_depot
SELECT id AS depot_id,a.depotid
INTO #temp_route_depot
FROM dbo.b_depot AS a
WHERE ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name = 'P1250'), 'false') = 'true'

IF OBJECT_ID('tempdb..#data1')<>0 DROP TABLE #data1;
SELECT a.*,b.clothing_id,b.nums,cast(0 as int) as p_num,cast(0 as int) as scheduling_nums
INTO #data1
FROM #temp_route_depot AS a
INNER JOIN
(
	SELECT a.clothing_id, SUM(CAST(a.nums AS INT)) AS nums
	FROM " + temp_sub + @" AS a
	GROUP BY a.clothing_id
) AS b ON 1 = 1;

MERGE INTO #data1 aa USING 
(
    SELECT a.setdepot_id AS depot_id,a.clothing_id,SUM(a.p_num) AS p_num,SUM(a.scheduling_nums) AS scheduling_nums
    FROM " + temp_stock + @" AS a
    GROUP BY a.setdepot_id,a.clothing_id
) bb ON aa.depot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.p_num = bb.p_num,aa.scheduling_nums = bb.scheduling_nums;

" + subsql;
            // No parameters are bound; temp_sub and temp_stock are concatenated into the text, so
            // they must be tables visible to this session.
            return db.Query(sql);
        }
        #endregion

    }
}

/*
 * Builds the data behind printed documents (retail receipts, wholesale orders, transfer bills and
 * requisition bills) and records how often each document has been printed. The retail receipt is
 * written into five caller-named tables. The other documents return a header row and a grid of
 * size columns. The grid needs two calls in order: the size-group call first fills a caller-named
 * table that maps each size to a KeyId such as Size1, and the sub-data call then joins that table
 * and pivots quantities into the columns named in stb_column. Amounts are turned into text inside
 * SQL by AmountText, and the print-state methods either bump counters on the bill row itself or
 * keep them in s_print_info, keyed by bill id.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 描述:打印
    /// 创建时间:2018-04-28 11:15
    /// </summary>
    public class DAPrint
    {
        /// <summary>
        /// 描述:获取公司名称
        /// 创建时间:2016-11-08 9:30
        /// </summary>
        public string GetCompanyName(DbMaster db)
        {
            // Reads a single setting row from plat_system, and the caller gets its system_value as
            // a string.
            String sql = "SELECT system_value FROM plat_system WHERE system_id = 1000";
            return db.QueryItem(sql).GetString("system_value");
        }

        /// <summary>
        /// The SQL that turns an amount into text without the padding zeros of NUMERIC(18,6) and
        /// without going through FLOAT, so 12.500000 prints as "12.5", 12345.670000 as
        /// "12345.67" and 0 as "0".
        /// </summary>
        private static string AmountText(string amount)
        {
            // The returned text is a SQL expression spliced into the callers' SELECT lists, so
            // amount must be a column or expression that is valid in that query. Zeros become
            // spaces so RTRIM can drop the trailing ones, and then go back to zeros. Next the dot
            // becomes a space so a now-trailing dot is trimmed too, and is then restored. Only
            // trailing characters are trimmed, so inner zeros survive: 100.000000 becomes "1  ."
            // then "100." then "100". When everything is trimmed away (an integer 0 gives ""),
            // NULLIF turns it into NULL and ISNULL yields '0'.
            return "ISNULL(NULLIF(REPLACE(RTRIM(REPLACE(REPLACE(RTRIM(REPLACE(CAST(ISNULL(" + amount + ", 0) AS VARCHAR(30)),'0',' ')),' ','0'),'.',' ')),' ','.'),''),'0')";
        }

        public void GetPrintDepotReceipt(DbBase db,string main_table,string sub_table,string emp_table,string skfs_table,string ticket_table,string id)
        {
            // #temp holds one row per salesperson on the bill. The emp subquery collapses them
            // with FOR XML PATH, and STUFF removes the leading comma, so codes E1 and E2 become
            // "E1,E2". bd_centum sums the points recorded for this bill in vip_account_records.
            // The base-discount column takes the highest discount configured for the member's card
            // type. LEFT JOINs keep the bill row even when it has no member, depot or salesperson.
            String sql = @"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT b.code,c.code AS empcode,c.name AS empname 
INTO #temp
FROM u_retail AS a (NOLOCK) 
INNER JOIN u_retailemp AS b (NOLOCK) ON a.id = b.code
LEFT JOIN b_employe AS c (NOLOCK) ON c.id = b.emp_id
WHERE a.id = @id

SELECT a.[id],a.[states],a.[code],a.[bill],a.[d_type],retail_class,a.retail_weather,a.retail_temperature,a.retail_receipt,a.retail_card,
       [set_date],ssums,a.[znums],a.[spsums],a.[xpsums],a.[jcsums],a.[jpsums],xjprice,zlsums,c.vipcode,c.name as vipname,c.mobtel AS 会员手机号,d.centum,a.[crdate],a.[comment],
       a.[chk_sure],a.[chk_date],a.[chk_user],a.[chk_name],a.[chk_comment],a.[sure],a.[sure_date],a.[sure_user],a.[sure_name],a.[cr_date],a.[cr_user],a.[cr_name],a.[sure_comment],
       a.[update_name],a.[update_date],a.[selltype],b.depotid AS setdepot_id,b.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name,b.f_name as depot_f_name,b.st_phone,
       b.st_area,b.st_fax,b.st_province,b.st_city,b.st_district,b.st_lx_name,b.st_tel,b.st_number,b.st_add,b.st_bank,a.xpsums-a.spsums AS dispsums,a.fcalcsums,a.xssums,
       (
          SELECT SUM(ISNULL(t1.centum,0)) AS bd_centum 
          FROM vip_account_records t1 (NOLOCK) 
          WHERE t1.bill_id=@id 
          GROUP BY t1.bill_id
       ) AS bd_centum,d.balance,d.waysums,empcode,empname,e.name AS 卡类型,CASE WHEN ISNULL(a.by_novip_birthdis, 0) = 1 THEN '否' ELSE '是' END AS 生日优惠,
       (
		   SELECT TOP 1 MAX(k2.discount) AS discount
		   FROM dbo.vip_typedis AS k1
	       LEFT JOIN dbo.vip_typedisub AS k2 ON k1.id = k2.code
		   WHERE k1.viptype_id = e.id
	   )  AS [会员基础折扣(奥盈定制)]
INTO {0}
FROM dbo.u_retail a (NOLOCK)
LEFT JOIN dbo.b_depot b ON a.depot_id = b.id
LEFT JOIN vip_user c ON c.id = a.vipuser_id
LEFT JOIN vip_account d ON d.vipuser_id = a.vipuser_id
LEFT JOIN dbo.vip_type AS e ON e.id = c.viptype_id
LEFT JOIN (
        select a.code,
        STUFF((select ','+empcode from #temp t1 WHERE t1.code=a.code for xml path('')),1,1,'') as empcode,
        STUFF((select ','+empname from #temp t2 WHERE t2.code=a.code for xml path('')),1,1,'') as empname
        FROM #temp as a 
        GROUP BY a.code
) emp on emp.code = a.id
WHERE a.id = @id";

            // {0} is replaced by the table name before execution, and id goes in as a parameter.
            db.Execute(string.Format(sql, main_table), new {id});
            // Promotion names for each line are joined with a full-width comma, and LEFT(name,
            // LEN(name) - 1) cuts the trailing one, so two activities A and B give "A，B".
            // system_xuhao numbers the lines in clothing-code order, and a clustered index on it
            // is built on the new table.
            sql = @"
IF OBJECT_ID('tempdb.dbo.#temp_act') <> 0 DROP TABLE #temp_act;
SELECT a.code,a.clothing_id,a.boxid,b.act_name
INTO #temp_act
FROM dbo.u_retailsalesactsub AS a
INNER JOIN dbo.u_salespro_act AS b ON a.salesact_id = b.id
WHERE a.code = @id

SELECT  ROW_NUMBER() OVER(ORDER BY f.clothingid) AS system_xuhao, 
        f.clothingid AS 款号,
        b.styleid AS 款式编号,
        b.s_name AS 款式名称,
        b.helpid AS 助记码,        
        c.colorid AS 颜色编号,
        c.colorname AS 颜色名称,
        '[' + c.colorid + '] '+c.colorname AS 颜色,
        d.sizeid AS 尺码,
        a.nums AS 数量,
        a.j_cost AS 成本价,
        a.j_price AS 原价,
        a.x_price  AS 现价,
        a.fcalcprice  AS 实销价,
        a.discount  AS 折扣,
		a.fcalc_discount AS 实销折扣,
        a.vip_base_discount  AS 会员基础折扣,
        a.s_price  AS 结算价,
        a.nums*a.j_cost AS 成本金额,
        a.nums*a.j_price AS 原价金额,
        a.nums*a.x_price AS 现价金额,
        a.nums*a.s_price AS 结算金额,
        a.fcalcsums  AS 实销金额,
        g.code AS 营业员编号,
        g.name AS 营业员名称,
        a.comment AS 备注,
		act.act_name AS 促销名称
INTO {0}
FROM dbo.u_retailsub AS a
LEFT JOIN dbo.b_clothing AS f ON a.clothing_id=f.id
LEFT JOIN dbo.b_style AS b ON f.style_id = b.id
LEFT JOIN dbo.b_color AS c ON f.color_id = c.id
LEFT JOIN dbo.b_size AS d ON f.size_id = d.id
LEFT JOIN dbo.b_employe AS g ON g.id = a.emp_id
LEFT JOIN (
	SELECT b.code,b.clothing_id,b.boxid,CASE WHEN ISNULL(name,'') = '' THEN '' ELSE LEFT(name, LEN(name) - 1) END AS act_name
	FROM (
		SELECT a.code,a.clothing_id,a.boxid,(SELECT act_name + '，'
		FROM #temp_act AS c
		WHERE c.clothing_id = a.clothing_id FOR XML PATH('')) AS name
		FROM #temp_act AS a GROUP BY a.code,a.clothing_id,a.boxid
	) AS b
) AS act ON a.code = act.code AND a.clothing_id = act.clothing_id AND a.boxid = act.boxid
WHERE a.code = @id
ORDER BY f.clothingid

CREATE CLUSTERED INDEX idx_system_xuhao ON {0}(system_xuhao)";

            db.Execute(string.Format(sql, sub_table), new { id });

            // One row per salesperson on the bill, ordered by employee code, with code and name
            // joined by two spaces in emp.
            sql = @"SELECT b.code,b.name,b.code+'  '+b.name as emp 
INTO {0}
FROM dbo.u_retailemp a   
LEFT JOIN dbo.b_employe b ON a.emp_id=b.id
WHERE a.code=@id
ORDER BY b.code";
            db.Execute(string.Format(sql, emp_table), new { id });
            // Only payment methods with a non-zero amount are kept. sky shows the method name, two
            // spaces, and the amount rounded to two decimals, so 12.5 paid by a method prints as
            // its name followed by "12.50".
            sql = @"SELECT b.lookid,b.name,a.sums,b.name+'  '+CONVERT(VARCHAR(20),CAST(a.sums AS NUMERIC(18,2))) as sky,b.comment
INTO {0}
FROM dbo.u_retailskfs a
LEFT JOIN dbo.b_looksub b ON a.skfs_id=b.id
WHERE a.code = @id AND ISNULL(a.sums,0)!=0
ORDER BY b.lookid";
            db.Execute(string.Format(sql, skfs_table), new { id });
            // Coupons used on the bill. The INNER JOINs drop any coupon whose ticket, batch or
            // type row is missing. A dtype other than 1, 2 or 3 leaves 券类型 NULL.
            sql = @"SELECT c.name AS 券名称,a.ticket_value AS 优惠金额,d.name AS 券类型名称,
       CASE WHEN d.dtype = 1 THEN '现金券' WHEN d.dtype = 2 THEN '折扣券' WHEN d.dtype = 3 THEN '抵值券' END AS 券类型
INTO {0}
FROM dbo.u_retailticket AS a
INNER JOIN dbo.vip_ticketsub AS b ON a.ticket_id = b.id
INNER JOIN dbo.vip_ticket AS c ON b.code = c.id
INNER JOIN dbo.vip_ticktype AS d ON c.ticktype_id = d.id
WHERE a.code = @id";
            db.Execute(string.Format(sql,ticket_table),new {id});
        }

        /// <summary>
        /// Raises the retail bill's print count by one and stamps the printer's name and the server
        /// time. ISNULL makes a NULL count start from 0, so the first print stores 1.
        /// </summary>
        public void UpdateCashierRetailPrintStates(DbBase db, string id, string username)
        {
            String sql = @"
UPDATE dbo.u_retail SET prn_count = ISNULL((
	        SELECT TOP 1 prn_count
	        FROM dbo.u_retail AS k1 
	        WHERE k1.id = @id
        ),0) + 1,prn_name = @username,prn_date =GETDATE()
WHERE id = @id";
            db.Execute(sql, new {id,username });
        }

        /// <summary>
        /// 批发打印单据主表信息
        /// </summary>
        public DbObject GetPrintWholeSaleRetailMainInfo(DbBase db, string id)
        {
            // The header is built in stages. A temp row is first made with every total cast to 0,
            // and each later UPDATE fills in one group of totals. Because those UPDATEs use INNER
            // JOINs, a bill with no lines or no h_balance_customer row keeps zeros, which print as
            // "0". The first SELECT also uses INNER JOINs on depot, employee and customer, so if
            // any of them is missing there is no header row at all. 款数 counts styles by grouping
            // on code and style_id before counting.
            StringBuilder sql = new StringBuilder();
            // 退数 sums only the negative quantities, so returns show as a negative number. For
            // lines of 5, 3 and -2, 销数 is 8 and 退数 is -2. 款数 counts distinct styles, not lines.
            // The final SELECT turns each amount into text and strips the padding zeros of
            // NUMERIC(18,6), so 12.500000 prints as "12.5".
            sql.AppendLine(@"IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT a.id,a.boxid AS 批次号,a.set_date AS 日期,a.comment AS 备注,
       a.depot_id,a.customer_id,a.cr_date,
       CASE ISNULL(a.sure, 0) WHEN 1 THEN '已结算' ELSE '未结算' END AS 状态,
	   --店铺字段
	   b.depotid AS 店铺编号,b.s_name AS 店铺名称,b.st_add AS 店铺地址,
       b.st_tel AS 店铺固定电话,b.st_lx_name AS 店铺联系人,b.st_phone AS 店铺移动电话,
	   --营业员
	   c.code AS 营业员编号,c.name AS 营业员名称,
	   --客户字段
	   d.code AS 客户编号,d.name AS 客户名称,
       d.mobtel AS 客户手机号,d.st_address AS 客户地址,
	   CAST(0 AS INT) AS 款数,
	   CAST(0 AS INT) AS 总数量,
	   CAST(0 AS NUMERIC(18,6)) AS 总金额,
	   CAST(0 AS INT) AS 销数,
	   CAST(0 AS INT) AS 退数,
	   CAST(0 AS NUMERIC(18,6)) AS 还款抵扣,
	   CAST(0 AS NUMERIC(18,6)) AS 现金,
	   CAST(0 AS NUMERIC(18,6)) AS 微信,
	   CAST(0 AS NUMERIC(18,6)) AS 支付宝,
	   CAST(0 AS NUMERIC(18,6)) AS 刷卡,
	   CAST(0 AS NUMERIC(18,6)) AS 汇款,
	   CAST(0 AS NUMERIC(18,6)) AS 应付,
	   CAST(0 AS NUMERIC(18,6)) AS 实收,
	   CAST(0 AS NUMERIC(18,6)) AS 结余,
	   CAST(0 AS NUMERIC(18,6)) AS 本单前余额,
	   CAST(0 AS NUMERIC(18,6)) AS 本单发生额,
	   CAST(0 AS NUMERIC(18,6)) AS 本单后余额
INTO #temp_summery
FROM dbo.u_order AS a (NOLOCK)
INNER JOIN dbo.b_depot AS b (NOLOCK) ON a.depot_id = b.id
INNER JOIN dbo.b_employe AS c (NOLOCK) ON a.vip_emp_id = c.id
INNER JOIN dbo.h_customer AS d (NOLOCK) ON a.customer_id = d.id
WHERE a.id = @id

UPDATE a SET a.款数 = b.style_cn
FROM #temp_summery AS a
INNER JOIN (
    SELECT s1.code,COUNT(1) AS style_cn
    FROM (
        SELECT t1.code,t2.style_id
        FROM dbo.u_ordersub AS t1
	    INNER JOIN dbo.b_clothing AS t2 ON t1.clothing_id = t2.id
        WHERE t1.code = @id
	    GROUP BY t1.code,t2.style_id
    ) AS s1
	GROUP BY s1.code
) AS b ON a.id = b.code

UPDATE a SET a.总数量 = b.znums,a.总金额 = b.spsums
FROM #temp_summery AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.nums) AS znums,SUM(t1.nums*t1.s_price) AS spsums
    FROM dbo.u_ordersub AS t1
    WHERE t1.code = @id
    GROUP BY t1.code
) AS b ON a.id = b.code

UPDATE a SET a.销数 = b.retail_nums,a.退数 = b.out_nums
FROM #temp_summery AS a
INNER JOIN (
    SELECT t1.code,SUM(CASE WHEN t1.nums > 0 THEN t1.nums ELSE 0 END) AS retail_nums,
	               SUM(CASE WHEN t1.nums < 0 THEN t1.nums ELSE 0 END) AS out_nums
    FROM dbo.u_ordersub AS t1
    WHERE t1.code = @id
    GROUP BY t1.code
) AS b ON a.id = b.code

--账户
UPDATE a SET a.[还款抵扣] = b.skfs_sjdk,
             a.[现金] = b.skfs_xj,
			 a.[微信] = b.skfs_weixin,
			 a.[支付宝] = b.skfs_alipay,
			 a.[刷卡] = b.skfs_card,
			 a.[汇款] = b.skfs_remit,
			 a.[应付] = b.yfsums,
			 a.[实收] = b.yssums,
			 a.[结余] = b.yesums,
			 a.[本单前余额] = b.qc_sums,
			 a.[本单发生额] = b.bd_sums,
			 a.[本单后余额] = b.qm_sums
FROM #temp_summery AS a
INNER JOIN dbo.h_balance_customer AS b ON a.id = b.order_id;

SELECT id,批次号,日期,备注,depot_id,customer_id,cr_date,
       状态,店铺编号,店铺名称,店铺地址,店铺固定电话,店铺联系人,
	   店铺移动电话,营业员编号,营业员名称,客户编号,客户名称,
	   客户手机号,客户地址,款数,总数量,
	   " + AmountText("a.总金额") + @" AS 总金额,
	   销数,退数,
	   " + AmountText("a.还款抵扣") + @" AS 还款抵扣,
	   " + AmountText("a.现金") + @" AS 现金,
	   " + AmountText("a.微信") + @" AS 微信,
	   " + AmountText("a.支付宝") + @" AS 支付宝,
	   " + AmountText("a.刷卡") + @" AS 刷卡,
	   " + AmountText("a.汇款") + @" AS 汇款,
	   " + AmountText("a.应付") + @" AS 应付,
	   " + AmountText("a.实收") + @" AS 实收,
	   " + AmountText("a.结余") + @" AS 结余,
	   " + AmountText("a.本单前余额") + @" AS 本单前余额,
	   " + AmountText("a.本单发生额") + @" AS 本单发生额,
	   " + AmountText("a.本单后余额") + @" AS 本单后余额
FROM #temp_summery AS a");
            // The final SELECT gives one row per bill id.
            return db.QueryItem(sql.ToString(), new { id });
        }

        /// <summary>
        /// 批发打印单据尺码组信息
        /// </summary>
        public void GetPrintWholeSaleRetailSizeGroupInfo(DbBase db, string id, string temp_sizegroup)
        {
            // Maps each size used on the wholesale order to a KeyId. Numbering starts again in
            // each report size group and follows showorder, and only sizes that appear on the
            // order are counted. If a group lists S, M and L but the order holds only M and L, M
            // becomes Size1 and L becomes Size2. The result goes into the caller-named
            // temp_sizegroup, which GetPrintWholeSaleRetailSubDataInfo must later be given. The
            // caller's stb_column should name the KeyIds produced here.
            db.Execute(@"
IF OBJECT_ID('tempdb..#Temp')<>0 DROP TABLE #Temp;
CREATE TABLE #Temp(SType BIGINT,Size_Id BIGINT,SizeId VARCHAR(50), KeyId VARCHAR(10));
WITH sub AS
(
	SELECT c.style_id,c.size_id
	FROM u_order AS a
	INNER JOIN u_ordersub AS b ON a.id = b.code
	INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
	WHERE a.id = @id
	GROUP BY c.style_id,c.size_id
)
INSERT INTO #Temp(SType, Size_Id, SizeId, KeyId)
SELECT rptsizegrp_id,d.id AS size_id,d.sizeid,'Size' + CAST(ROW_NUMBER() OVER(PARTITION BY rptsizegrp_id ORDER BY d.showorder) AS VARCHAR(10)) AS sizegroup
FROM sub AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN dbo.b_sizegroups AS c ON b.rptsizegrp_id = c.code
INNER JOIN dbo.b_size AS d ON c.size_id = d.id AND a.size_id = d.id
GROUP BY b.rptsizegrp_id,d.id,d.sizeid, d.showorder
ORDER BY b.rptsizegrp_id,d.showorder

UPDATE #Temp SET [SizeId]=ltrim([SizeId]);
UPDATE #Temp SET [SizeId]=rtrim([SizeId]);

SELECT *
INTO " + temp_sizegroup + @"
FROM #Temp", new { id});
        }

        /// <summary>
        /// 批发打印单据从表信息
        /// </summary>
        public DbArray GetPrintWholeSaleRetailSubDataInfo(DbBase db, string id, string temp_sizegroup, string stb_column)
        {
            // Lines with zero quantity are dropped, and so are lines whose size has no KeyId in
            // temp_sizegroup. The money totals and 小计 are summed per style and colour before the
            // pivot, so quantities whose KeyId is not listed in stb_column still count in 小计 but
            // fall outside every size column. PIVOT groups on every column that is not pivoted, so
            // lines of the same style and colour with different discount or s_price come out as
            // separate rows.
            return db.Query(@"
IF OBJECT_ID('tempdb..#Temp1')<>0 DROP TABLE #Temp1;
SELECT d.styleid,d.s_name,d.helpid,d.st_xl,e.colorid,e.colorname,d.j_cost,
       d.j_price,d.x_price,b.discount,b.s_price,b.nums,g.KeyId
INTO #Temp1
FROM dbo.u_ordersub AS b
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
INNER JOIN dbo.b_color AS e ON c.color_id = e.id
INNER JOIN dbo.b_size AS f ON c.size_id = f.id
INNER JOIN " + temp_sizegroup + @" AS g ON g.SType = d.rptsizegrp_id AND g.Size_Id = f.id
WHERE ISNULL(b.nums,0) != 0 AND b.code = @id;

WITH sub AS
(
    SELECT a.*,b.jcsums,b.jpsums,b.xpsums,b.spsums,b.total
	FROM #Temp1 AS a 
	INNER JOIN
	(
		SELECT styleid,a.colorid,SUM(a.nums*a.j_cost) AS jcsums,SUM(a.nums*a.j_price) AS jpsums,SUM(a.nums*a.x_price) AS xpsums,SUM(a.nums*a.s_price) AS spsums, SUM(a.nums) AS total
		FROM #Temp1 a
		GROUP BY a.styleid,a.colorid
	) AS b ON a.styleid = b.styleid AND a.colorid = b.colorid
)
SELECT ROW_NUMBER() OVER(ORDER BY styleid,colorid) AS system_xuhao, 
       a.styleid AS 款式编号,s_name AS 款式名称,helpid AS 助记码,st_xl AS 款式小类,
       a.colorid AS 颜色编号,a.colorname AS 颜色名称,'[' + a.colorid + '] ' + a.colorname AS 颜色,
       " + AmountText("a.j_cost") + @" AS 成本,
       " + AmountText("j_price") + @" AS 原价,
       " + AmountText("x_price") + @" AS 现价,
       " + AmountText("discount") + @" AS 折扣,
       " + AmountText("s_price") + @" AS 结算价,
       " + AmountText("a.jcsums") + @" AS 成本金额,
       " + AmountText("a.jpsums") + @" AS 原价金额,
       " + AmountText("a.xpsums") + @" AS 现价金额,
       " + AmountText("a.spsums") + @" AS 结算金额,
       " + stb_column + @",total AS 小计
FROM sub a
PIVOT(SUM(nums) FOR KeyId IN (" + stb_column + @")) AS a
ORDER BY styleid,colorid", new { id});
        }

        /// <summary>
        /// 描述:获取打印调拨单主数据
        /// 创建时间:2018-05-07 10:53
        /// </summary>
        public DbObject GetPrintMoveMainInfo(DbBase db, string id, string tablename)
        {
            // The header for a transfer bill read from tablename. 总数量 goes through FLOAT rather
            // than AmountText. sub_znums sums line quantities in u_movesub, and take_znums sums
            // d_nums in u_tmtake, both for this bill id. The two INNER JOINs to b_depot require
            // both the sending and the receiving depot to exist, or no row is returned.
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.states,code AS 单号,bill,a.d_type,set_date AS 日期,
	   CAST(CAST(ISNULL(a.znums, 0) AS FLOAT) AS VARCHAR(30)) AS 总数量,
	   " + AmountText("a.spsums") + @" AS 结算价金额,
	   " + AmountText("a.xpsums") + @" AS 现价金额,
	   " + AmountText("a.jcsums") + @" AS 成本金额,
	   " + AmountText("a.jpsums") + @" AS 原价金额,
       a.crdate,a.chk_sure,a.chk_date,a.chk_user,a.chk_name,a.chk_comment,
	   a.sure,a.sure_date,sure_user,sure_name,a.cr_date,a.cr_name,
       CASE ISNULL(a.sure, 0) WHEN 1 THEN '已登账' ELSE '未登账' END AS 状态,
       a.comment AS 备注,
       b.depotid AS 发货地编号 ,
       b.s_name AS 发货地名称 ,
       c.depotid AS 收货地编号 ,
       c.s_name AS 收货地名称 ,
       (SELECT SUM(t1.nums) FROM u_movesub t1 WHERE t1.code=a.id) AS sub_znums ,
       (SELECT SUM(t2.d_nums) FROM u_tmtake t2 WhERE t2.code=a.id) AS take_znums,
       boxid AS 批次号
FROM " + tablename + @" a
INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot c ON a.depot_id = c.id
WHERE a.id = @id");
            // The caller gets one header row for the id.
            return db.QueryItem(sql.ToString(), new { id });
        }

        /// <summary>
        /// 描述:获取打印调拨单尺码组数据
        /// 创建时间:2018-05-07 10:53
        /// </summary>
        public void GetPrintMoveSizeGroupInfo(DbBase db, string id, string temp_sizegroup, string tablename, string tablesubname)
        {
            // Same size-to-KeyId mapping as the wholesale version, but the header and line tables
            // come from tablename and tablesubname. Call it before GetPrintMoveSubDataInfo, using
            // the same temp_sizegroup name.
            db.Execute(@"
IF OBJECT_ID('tempdb..#Temp')<>0 DROP TABLE #Temp;
CREATE TABLE #Temp(SType BIGINT,Size_Id BIGINT,SizeId VARCHAR(50), KeyId VARCHAR(10));
WITH sub AS
(
	SELECT c.style_id,c.size_id
	FROM " + tablename + @" AS a
	INNER JOIN " + tablesubname + @" AS b ON a.id = b.code
	INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
	WHERE a.id = @id
	GROUP BY c.style_id,c.size_id
)
INSERT INTO #Temp(SType, Size_Id, SizeId, KeyId)
SELECT rptsizegrp_id,d.id AS size_id,d.sizeid,'Size' + CAST(ROW_NUMBER() OVER(PARTITION BY rptsizegrp_id ORDER BY d.showorder) AS VARCHAR(10)) AS sizegroup
FROM sub AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN dbo.b_sizegroups AS c ON b.rptsizegrp_id = c.code
INNER JOIN dbo.b_size AS d ON c.size_id = d.id AND a.size_id = d.id
GROUP BY b.rptsizegrp_id,d.id,d.sizeid,d.showorder
ORDER BY b.rptsizegrp_id,d.showorder

UPDATE #Temp SET [SizeId]=ltrim([SizeId]);
UPDATE #Temp SET [SizeId]=rtrim([SizeId]);

SELECT *
INTO " + temp_sizegroup + @"
FROM #Temp", new { id});
        }

        /// <summary>
        /// 描述:获取打印调拨单从表数据
        /// 创建时间:2018-05-07 18:47
        /// </summary>
        public DbArray GetPrintMoveSubDataInfo(DbBase db, string id, string temp_sizegroup, string stb_column, string tablename, string tablesubname)
        {
            // Same pivot as the wholesale grid, reading lines from tablesubname. The KeyIds in
            // temp_sizegroup and the column list in stb_column must agree for quantities to appear
            // under a size.
            return db.Query(@"
IF OBJECT_ID('tempdb..#Temp1')<>0 DROP TABLE #Temp1;
SELECT d.styleid,d.s_name,d.helpid,d.st_xl,e.colorid,e.colorname,d.j_cost,
       d.j_price,d.x_price,b.discount,b.s_price,b.nums,g.KeyId
INTO #Temp1
FROM " + tablesubname + @" AS b
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
INNER JOIN dbo.b_color AS e ON c.color_id = e.id
INNER JOIN dbo.b_size AS f ON c.size_id = f.id
INNER JOIN " + temp_sizegroup + @" AS g ON g.SType = d.rptsizegrp_id AND g.Size_Id = f.id
WHERE ISNULL(b.nums,0) != 0 AND b.code = @id;

WITH sub AS
(
    SELECT a.*,b.jcsums,b.jpsums,b.xpsums,b.spsums,b.total
	FROM #Temp1 AS a 
	INNER JOIN
	(
		SELECT styleid,a.colorid,SUM(a.nums*a.j_cost) AS jcsums,SUM(a.nums*a.j_price) AS jpsums,SUM(a.nums*a.x_price) AS xpsums,SUM(a.nums*a.s_price) AS spsums, SUM(a.nums) AS total
		FROM #Temp1 a
		GROUP BY a.styleid,a.colorid
	) AS b ON a.styleid = b.styleid AND a.colorid = b.colorid
)
SELECT ROW_NUMBER() OVER(ORDER BY styleid,colorid) AS system_xuhao, 
       a.styleid AS 款式编号,s_name AS 款式名称,helpid AS 助记码,st_xl AS 款式小类,
       a.colorid AS 颜色编号,a.colorname AS 颜色名称,'[' + a.colorid + '] ' + a.colorname AS 颜色,
       " + AmountText("a.j_cost") + @" AS 成本,
       " + AmountText("j_price") + @" AS 原价,
       " + AmountText("x_price") + @" AS 现价,
       " + AmountText("discount") + @" AS 折扣,
       " + AmountText("s_price") + @" AS 结算价,
       " + AmountText("a.jcsums") + @" AS 成本金额,
       " + AmountText("a.jpsums") + @" AS 原价金额,
       " + AmountText("a.xpsums") + @" AS 现价金额,
       " + AmountText("a.spsums") + @" AS 结算金额,
       " + stb_column + @",total AS 小计
FROM sub a
PIVOT(SUM(nums) FOR KeyId IN (" + stb_column + @")) AS a
ORDER BY styleid,colorid", new { id});
        }

        /// <summary>
        /// 描述:获取打印要货单主数据
        /// 创建时间:2018-05-08 9:34
        /// </summary>
        public DbObject GetPrintIndentMainInfo(DbBase db, string id, string tablename)
        {
            // Builds the requisition header with the same query as the transfer header, taking the
            // header table from tablename. sub_znums and take_znums are still read from u_movesub
            // and u_tmtake.
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.states,code AS 单号,bill,a.d_type,set_date AS 日期,
	   CAST(CAST(ISNULL(a.znums, 0) AS FLOAT) AS VARCHAR(30)) AS 总数量,
	   " + AmountText("a.spsums") + @" AS 结算价金额,
	   " + AmountText("a.xpsums") + @" AS 现价金额,
	   " + AmountText("a.jcsums") + @" AS 成本金额,
	   " + AmountText("a.jpsums") + @" AS 原价金额,
       a.crdate,a.chk_sure,a.chk_date,a.chk_user,a.chk_name,a.chk_comment,
	   a.sure,a.sure_date,sure_user,sure_name,a.cr_date,a.cr_name,
       CASE ISNULL(a.sure, 0) WHEN 1 THEN '已登账' ELSE '未登账' END AS 状态,
       a.comment AS 备注,
       b.depotid AS 发货地编号 ,
       b.s_name AS 发货地名称 ,
       c.depotid AS 收货地编号 ,
       c.s_name AS 收货地名称 ,
       (SELECT SUM(t1.nums) FROM u_movesub t1 WHERE t1.code=a.id) AS sub_znums ,
       (SELECT SUM(t2.d_nums) FROM u_tmtake t2 WhERE t2.code=a.id) AS take_znums,
       boxid AS 批次号
FROM " + tablename + @" a
INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot c ON a.depot_id = c.id
WHERE a.id = @id");
            // The caller gets one header row for the id.
            return db.QueryItem(sql.ToString(), new { id });
        }

        /// <summary>
        /// 描述:获取打印要货单尺码组数据
        /// 创建时间:2018-05-08 9:35
        /// </summary>
        public void GetPrintIndentSizeGroupInfo(DbBase db, string id, string temp_sizegroup, string tablename, string tablesubname)
        {
            // Writes the size-to-KeyId mapping for a requisition into temp_sizegroup. Run it
            // before GetPrintIndentSubDataInfo with the same table name.
            db.Execute(@"
IF OBJECT_ID('tempdb..#Temp')<>0 DROP TABLE #Temp;
CREATE TABLE #Temp(SType BIGINT,Size_Id BIGINT,SizeId VARCHAR(50), KeyId VARCHAR(10));
WITH sub AS
(
	SELECT c.style_id,c.size_id
	FROM " + tablename + @" AS a
	INNER JOIN " + tablesubname + @" AS b ON a.id = b.code
	INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
	WHERE a.id = @id
	GROUP BY c.style_id,c.size_id
)
INSERT INTO #Temp(SType, Size_Id, SizeId, KeyId)
SELECT rptsizegrp_id,d.id AS size_id,d.sizeid,'Size' + CAST(ROW_NUMBER() OVER(PARTITION BY rptsizegrp_id ORDER BY d.showorder) AS VARCHAR(10)) AS sizegroup
FROM sub AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN dbo.b_sizegroups AS c ON b.rptsizegrp_id = c.code
INNER JOIN dbo.b_size AS d ON c.size_id = d.id AND a.size_id = d.id
GROUP BY b.rptsizegrp_id,d.id,d.sizeid,d.showorder
ORDER BY b.rptsizegrp_id,d.showorder

UPDATE #Temp SET [SizeId]=ltrim([SizeId]);
UPDATE #Temp SET [SizeId]=rtrim([SizeId]);

SELECT *
INTO " + temp_sizegroup + @"
FROM #Temp", new { id});
        }

        /// <summary>
        /// 描述:获取打印要货单从表数据
        /// 创建时间:2018-05-08 9:39
        /// </summary>
        public DbArray GetPrintIndentSubDataInfo(DbBase db, string id, string temp_sizegroup, string stb_column, string tablename, string tablesubname)
        {
            // Pivots requisition lines from tablesubname into the size columns named in
            // stb_column, with per style-colour money totals and 小计 worked out before the pivot.
            return db.Query(@"
IF OBJECT_ID('tempdb..#Temp1')<>0 DROP TABLE #Temp1;
SELECT d.styleid,d.s_name,d.helpid,d.st_xl,e.colorid,e.colorname,d.j_cost,
       d.j_price,d.x_price,b.discount,b.s_price,b.nums,g.KeyId
INTO #Temp1
FROM " + tablesubname + @" AS b
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
INNER JOIN dbo.b_color AS e ON c.color_id = e.id
INNER JOIN dbo.b_size AS f ON c.size_id = f.id
INNER JOIN " + temp_sizegroup + @" AS g ON g.SType = d.rptsizegrp_id AND g.Size_Id = f.id
WHERE ISNULL(b.nums,0) != 0 AND b.code = @id;

WITH sub AS
(
    SELECT a.*,b.jcsums,b.jpsums,b.xpsums,b.spsums,b.total
	FROM #Temp1 AS a 
	INNER JOIN
	(
		SELECT styleid,a.colorid,SUM(a.nums*a.j_cost) AS jcsums,SUM(a.nums*a.j_price) AS jpsums,SUM(a.nums*a.x_price) AS xpsums,SUM(a.nums*a.s_price) AS spsums, SUM(a.nums) AS total
		FROM #Temp1 a
		GROUP BY a.styleid,a.colorid
	) AS b ON a.styleid = b.styleid AND a.colorid = b.colorid
)
SELECT ROW_NUMBER() OVER(ORDER BY styleid,colorid) AS system_xuhao, 
       a.styleid AS 款式编号,s_name AS 款式名称,helpid AS 助记码,st_xl AS 款式小类,
       a.colorid AS 颜色编号,a.colorname AS 颜色名称,'[' + a.colorid + '] ' + a.colorname AS 颜色,
       " + AmountText("a.j_cost") + @" AS 成本,
       " + AmountText("j_price") + @" AS 原价,
       " + AmountText("x_price") + @" AS 现价,
       " + AmountText("discount") + @" AS 折扣,
       " + AmountText("s_price") + @" AS 结算价,
       " + AmountText("a.jcsums") + @" AS 成本金额,
       " + AmountText("a.jpsums") + @" AS 原价金额,
       " + AmountText("a.xpsums") + @" AS 现价金额,
       " + AmountText("a.spsums") + @" AS 结算金额,
       " + stb_column + @",total AS 小计
FROM sub a
PIVOT(SUM(nums) FOR KeyId IN (" + stb_column + @")) AS a
ORDER BY styleid,colorid", new { id});
        }

        /// <summary>
        /// 批发打印单据状态
        /// </summary>
        public void UpdateWholeSaleRetailPrintStates(DbBase db, string id,string username)
        {
            // Raises the wholesale order's print count by one. A NULL count is treated as 0, so
            // the first print stores 1, and prn_date is the database server's current time.
            String sql = @"
UPDATE dbo.u_order SET prn_count = ISNULL((
	        SELECT TOP 1 prn_count
	        FROM dbo.u_order AS k1 
	        WHERE k1.id = @id
        ),0) + 1,prn_name = @username,prn_date =GETDATE()
WHERE id = @id";
            db.Execute(sql, new { id, username });
        }

        /// <summary>
        /// 描述:更新要货-调入打印状态
        /// 创建时间:2018-05-07 14:41
        /// </summary>
        public void UpdateMoveInPrintStates(DbBase db, string id, string username, DateTime prn_date)
        {
            // The bill id is used as the code key in s_print_info.
            var code = id;

            // Print counts for transfer-in are kept in the shared s_print_info table rather than
            // on the bill row, and the caller supplies prn_date.
            var sql = "select * from s_print_info where code = @code";
            DbObject info = db.QueryItem(sql, new { code });

            // When the lookup gives no id, this is the bill's first recorded print, so a row is
            // inserted with count 1. Otherwise the stored count plus one is written back. The
            // count is read here and written in a separate statement.
            if (info.IsNullOrEmpty("id"))
            {
                db.Insert("s_print_info", new
                {
                    id = CloudHelper.NewId(),
                    code = code,
                    prn_name = username,
                    prn_date = prn_date,
                    prn_count = 1,
                });
            }
            else
            {
                db.Update("s_print_info", new
                {
                    prn_name = username,
                    prn_date = prn_date,
                    prn_count = info.GetInt32("prn_count") + 1
                }, new { id = info.GetString("id") });
            }
        }

        /// <summary>
        /// 描述:更新调出-调出打印状态
        /// 创建时间:2018-05-07 14:41
        /// </summary>
        public void UpdateMoveOutPrintStates(DbBase db, string id, string username, DateTime prn_date)
        {
            // Uses the same s_print_info table and the same code key as UpdateMoveInPrintStates.
            // Printing a bill through either method therefore raises one shared counter for that
            // id.
            var code = id;

            var sql = "select * from s_print_info where code = @code";
            DbObject info = db.QueryItem(sql, new { code });

            // No id from the lookup means no earlier print row exists, so one is inserted with
            // count 1. An existing row instead gets the stored count plus one, along with the new
            // name and date.
            if (info.IsNullOrEmpty("id"))
            {
                db.Insert("s_print_info", new {
                    id = CloudHelper.NewId(),
                    code = code,
                    prn_name = username,
                    prn_date = prn_date,
                    prn_count = 1,
                });
            }
            else
            {
                db.Update("s_print_info", new {
                    prn_name=username,
                    prn_date =prn_date,
                    prn_count = info.GetInt32("prn_count") + 1
                }, new { id = info.GetString("id") });
            }
        }

        /// <summary>
        /// 描述:更新打印状态
        /// 创建时间:2018-05-07 14:41
        /// </summary>
        public void UpdateIndentPrintStates(DbBase db, string id, string username)
        {
            // Raises the requisition's print count on u_indent itself. ISNULL starts a NULL count
            // from 0, and the date is the server's GETDATE(), not a value from the caller.
            String sql = @"
UPDATE dbo.u_indent SET prn_count = ISNULL((
	        SELECT TOP 1 prn_count
	        FROM dbo.u_indent AS k1 
	        WHERE k1.id = @id
        ),0) + 1,prn_name = @username,prn_date = GETDATE()
WHERE id = @id";
            db.Execute(sql, new { id, username });
        }
    }
}

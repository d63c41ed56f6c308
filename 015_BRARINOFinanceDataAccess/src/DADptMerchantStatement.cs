/*
 * Builds and runs the SQL behind a merchant account statement, and the lock dates that freeze it.
 * QueryMain gives one summary row per merchant: opening balance, period shipments, receipts,
 * returns, deposits and closing balance. QuerySub lists the ledger lines of a single merchant.
 * InsertTemp, GetTempSize and QueryBillAccout must run in that order on one connection. They copy
 * a bill's lines into a temp table, read its sizes, and pivot quantities into one column per size.
 * The lock methods check, set and log lock dates on merchants and their certificates. Several
 * methods read a #jms table of merchant ids that the SQL builder prepares before their own SQL.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Linq;
using Cloud.Public;

namespace BRARINO.Finance.DataAccess
{
    /// <summary>
    /// Stateless: every method takes the connection and parameters from its caller, so one instance
    /// can serve any number of calls.
    /// </summary>
    public class DADptMerchantStatement
    {
        /// <summary>
        /// Returns one row per merchant in #jms for the period from filter_begdate to
        /// filter_enddate. Rows are numbered by merchantid and carry an 'N' check_box column. For
        /// user types other than BusinessUnit and User, the SQL still reads #jms, so that table
        /// must come from somewhere before this batch runs.
        /// </summary>
        public DbArray QueryMain(DbBase db, CloudParamEntity p)
        {
            var sql_builder = new Cloud.Public.Entity.SqlBuilderEntity(db);
            // A business-unit caller sees only its own merchant, so #jms is rebuilt to hold that
            // single id.
            if (p.UserType == EnumUserType.BusinessUnit)
            {
                sql_builder.AppendLine(@"IF OBJECT_ID('tempdb.dbo.#jms')<>0 DROP TABLE #jms;
SELECT @merchant_id AS id INTO #jms");
            }
            else if (p.UserType == EnumUserType.User)
            {
                // After the user's permitted merchants are loaded into #jms, the list is narrowed.
                // If merchant_id is a child (id differs from parentid), only that merchant stays.
                // Otherwise only merchants whose parentid equals the merchant's own parentid stay,
                // which for a top-level merchant means itself and its children.
                sql_builder.AddPowerMerchant(p);
                sql_builder.AppendLine(@"
IF EXISTS(SELECT TOP 1 1 FROM dbo.b_merchant AS a WHERE a.id <> a.parentid AND a.id = @merchant_id)
BEGIN
    DELETE FROM #jms WHERE id != @merchant_id;
END
ELSE
BEGIN
	DELETE t1 FROM #jms AS t1
	WHERE t1.id NOT IN (
        SELECT k1.id
		FROM dbo.b_merchant AS k1
		INNER JOIN (SELECT parentid FROM dbo.b_merchant WHERE id = @merchant_id) AS k2 ON k1.parentid = k2.parentid)
END");
            }

            // Deposits come only from confirmed certificates (d_type 1, sure > 0). They are summed
            // per merchant into #merch_dj, which holds one row per merchant, so the MAX(c.…)
            // columns below just carry that single value through the GROUP BY. The main aggregate
            // LEFT JOINs the account view so merchants with no entries still get a row with NULL
            // sums. For example, 500 shipped and 200 received before the period gives qcsums 300;
            // 100 more shipped inside it gives qmsums 400. qmsums spans every entry up to the end
            // date, so closing equals opening plus the period's net. yfsums leaves out formtype 4
            // rows named as deposit payment; those are reported instead, negated, in djzf_sums.
            // thsums nets yssums minus yfsums for formtypes 1 and 2.
            sql_builder.Sql.AppendLine(@"
--计算订金
IF OBJECT_ID('tempdb..#merch_dj')<>0 DROP TABLE #merch_dj;
SELECT a.merchant_id,SUM(CASE WHEN a.sure_date<@filter_begdate THEN ISNULL(b.yfsums,0)-ISNULL(b.yssums,0) END) AS qcdj,
	SUM(CASE WHEN a.sure_date BETWEEN @filter_begdate AND @filter_enddate THEN ISNULL(b.yfsums,0) END) AS djyf,
	SUM(CASE WHEN a.sure_date BETWEEN @filter_begdate AND @filter_enddate THEN ISNULL(b.yssums,0) END) AS djys,
	SUM(ISNULL(b.yfsums,0)-ISNULL(b.yssums,0)) AS qmdj
INTO #merch_dj
FROM dbo.u_certmch a (NOLOCK)
INNER JOIN dbo.u_certsub b (NOLOCK) ON a.id = b.code
INNER JOIN #jms AS c ON a.merchant_id = c.id
WHERE a.d_type = 1 
AND a.sure > 0 
AND a.sure_date <= @filter_enddate
GROUP BY a.merchant_id;

IF OBJECT_ID('tempdb..#table') <> 0 DROP TABLE #table;
SELECT b.id as merchant_id,b.merchantid,b.s_name,MAX(b.helpid) AS helpid,
	SUM(CASE WHEN a.sure_date < @filter_begdate THEN ISNULL(a.yfsums,0) - ISNULL(a.yssums,0) END) AS qcsums,
	MAX(c.qcdj) AS qcdj,
	--本期应收
	SUM(CASE WHEN a.sure_date BETWEEN @filter_begdate AND @filter_enddate AND a.formtype IN(0,8) THEN a.yfsums END ) AS fhsums,
    --订金支付放到已收
	SUM(CASE WHEN a.sure_date BETWEEN @filter_begdate AND @filter_enddate AND a.formtype IN(4) AND isnull(a.cr_name,'')<>'定金支付' THEN ISNULL(a.yfsums,0) END) AS yfsums,
	MAX(c.djyf) AS djyf,
	--本期已收
	SUM(CASE WHEN a.sure_date BETWEEN @filter_begdate AND @filter_enddate AND a.formtype IN(1,2) THEN ISNULL(a.yssums,0)+-1*isnull(a.yfsums,0) END) AS thsums,
	SUM(CASE WHEN a.sure_date BETWEEN @filter_begdate AND @filter_enddate AND a.formtype IN(4) THEN ISNULL(a.yssums,0) END) AS yssums,
	MAX(c.djys) AS djys,
    --对帐单增加订金支付（与22一致）
    -1 * SUM(CASE WHEN a.sure_date BETWEEN @filter_begdate AND @filter_enddate AND a.cr_name = '定金支付' THEN a.yfsums ELSE NULL END) as djzf_sums,
	--期末
	SUM(ISNULL(a.yfsums,0) - ISNULL(a.yssums,0)) AS qmsums,
	MAX(c.qmdj) AS qmdj,
	MAX(b.p_pzsums) AS p_bz_sums,
	MAX(b.p_djsums) AS p_dj_sums,
	MAX(b.p_xysums) AS p_xy_sums,
    MAX(p_sphksums) AS p_sphksums
INTO #table
FROM dbo.b_merchant b (NOLOCK)
LEFT JOIN [view_merchant_account_data] a ON a.merchant_id = b.id AND a.formtype IN (0,1,2,4,8) AND a.sure_date <= @filter_enddate 
LEFT JOIN #merch_dj c ON b.id=c.merchant_id
INNER JOIN #jms AS d ON b.id = d.id
WHERE 1 = 1
GROUP BY b.id,b.merchantid,b.s_name;");
            // The flag is set to true just before it is tested, so the branch that rounds every
            // amount to two decimals is the one that runs.
            p.Set("filter_point", "true", CloudDataType.BoolType);
            if (p.CheckParameter("filter_point"))
            {
                sql_builder.Sql.AppendLine(@"
SELECT ROW_NUMBER() OVER(ORDER BY merchantid) AS xuhao,merchant_id,merchantid,s_name,helpid,
       CONVERT(NUMERIC(18, 2), qcsums) AS qcsums,
       CONVERT(NUMERIC(18, 2), qcdj) AS qcdj,
       CONVERT(NUMERIC(18, 2), fhsums) AS fhsums,
       CONVERT(NUMERIC(18, 2), yfsums) AS yfsums,
       CONVERT(NUMERIC(18, 2), djyf) AS djyf,
       CONVERT(NUMERIC(18, 2), thsums) AS thsums,
       CONVERT(NUMERIC(18, 2), yssums) AS yssums,
       CONVERT(NUMERIC(18, 2), djys) AS djys,
       CONVERT(NUMERIC(18, 2), djzf_sums) AS djzf_sums,
       CONVERT(NUMERIC(18, 2), qmsums) AS qmsums,
       CONVERT(NUMERIC(18, 2), qmdj) AS qmdj,
       CONVERT(NUMERIC(18, 2), p_bz_sums) AS p_bz_sums,
       CONVERT(NUMERIC(18, 2), p_dj_sums) AS p_dj_sums,
       CONVERT(NUMERIC(18, 2), p_xy_sums) AS p_xy_sums,
       CONVERT(NUMERIC(18, 2), p_sphksums) AS p_sphksums,'N' AS check_box
FROM #table");
            }
            else
            {
                sql_builder.Sql.AppendLine(@"
SELECT ROW_NUMBER()OVER(ORDER BY merchantid) AS xuhao,*,'N' AS check_box
FROM #table");
            }
            // The anonymous object's property names bind to @filter_begdate, @filter_enddate and
            // @merchant_id in the batch. The begin and end dates are compared inclusively with
            // BETWEEN.
            return sql_builder.Query(new {
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                merchant_id = p.Merchant_Id
            });
        }

	    /// <summary>
	    /// Writes one row to the lock log table, with the row built from data.
	    /// </summary>
	    public void AddLockLog(DbBase db,object data)
	    {
            db.Insert("dbo.b_mchdpt_zmlock_log", data);
	    }

	    /// <summary>
	    /// Lists the ledger lines of the merchant in filter_merchant within the period. #sub first
	    /// copies that merchant's view rows for formtypes 0, 1, 2, 4 and 8. Each formtype is then
	    /// expanded from its source document into #table, whose columns every INSERT fills in the
	    /// same order. Shipment lines are grouped per bill. Their discount is selling total over
	    /// list total, for example 800 / 1000 = 0.8, and NULL when the list total is zero, which
	    /// avoids dividing by zero. Receipts booked as a deposit converted to goods payment move
	    /// the negated amount from yfsums into yssums. Returns and the sending side of a cross-area
	    /// transfer negate quantity and list amount. The receiving side uses the get_ prices.
	    /// </summary>
	    public DbArray QuerySub(DbBase db, CloudParamEntity p)
	    {
	        var sql_builder = new Cloud.Public.Entity.SqlBuilderEntity(db);
            sql_builder.AddPowerMerchant(p);
	        sql_builder.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sub') <> 0 DROP TABLE #sub;
SELECT a.* 
INTO #sub
FROM dbo.view_merchant_account_data a
WHERE a.merchant_id = @filter_merchant
	AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate
	AND a.formtype IN (0,1,2,4,8);

--创建临时表
IF OBJECT_ID('tempdb..#table') <> 0 DROP TABLE #table;
CREATE TABLE #table(   
    sure_date DATE,
    bill_id VARCHAR(50),
    st_zy VARCHAR(300),
    setdepotid VARCHAR(100),
    setdepot_name VARCHAR(300),
    depotid VARCHAR(100),
    depot_name VARCHAR(300),
    nums INT,
    xpsums NUMERIC(18,2),
    discount NUMERIC(18,6),
    yfsums NUMERIC(18,6),
    yssums NUMERIC(18,6),
    code VARCHAR(100),
    sure_name VARCHAR(100),
    comment VARCHAR(500),
    selltype VARCHAR(100),
    set_fktype VARCHAR(100),
    form_sure_date DATETIME,
    sure_datetime DATETIME
)

--发货--明细应收正数
INSERT INTO #table
SELECT max(a.sure_date),a.bill_id,'应收'+b.code+'发货款' AS st_zy,
	c.depotid AS setdepotid,c.s_name AS setdepot_name,
	d.depotid,d.s_name AS depot_name,max(b.znums) AS nums
  ,max(sub.xpsums),max(cast(case when isnull(sub.xpsums,0)<>0 then sub.spsums / sub.xpsums END AS numeric(18,6))) AS discount,
	max(a.yfsums),max(a.yssums),b.code,b.sure_name,b.comment,b.selltype,null AS set_fktype,
    max(a.sure_date),max(a.sure_date)
FROM #sub AS a
INNER JOIN u_sell AS b (NOLOCK) ON a.bill_id = b.id
INNER JOIN (
    SELECT t2.code,SUM(t2.x_price*t2.nums) AS xpsums,SUM(t2.s_price*t2.nums) AS spsums 
    FROM #sub AS t1
    INNER JOIN u_sellsub AS t2 ON t1.bill_id = t2.code
    GROUP BY t2.code
) AS sub ON b.id = sub.code
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON b.setdepot_id = c.id 
LEFT JOIN dbo.b_depot AS d (NOLOCK) ON b.depot_id = d.id
WHERE a.formtype = 0
GROUP BY a.bill_id,c.depotid,c.s_name,d.depotid,d.s_name,b.code,b.sure_name,b.comment,b.selltype;

--收款凭证
INSERT INTO #table
SELECT a.sure_date,a.id AS bill_id,b.st_zy AS st_zy,null AS setdepotid,null AS setdepot_name,
	null depotid,null AS depot_name,null AS nums,null xpsums,
	null AS discount,
    CASE WHEN ISNULL(a.set_fktype,'') = '定金转货款' THEN NULL ELSE b.yfsums END AS yfsums,
    CASE WHEN ISNULL(a.set_fktype,'') = '定金转货款' THEN -1 * b.yfsums ELSE b.yssums END AS yssums,
    a.code,a.sure_name,a.comment,'收款凭证' AS selltype,a.set_fktype,
    a.sure_date,a.sure_date
FROM dbo.u_certmch AS a (NOLOCK)
INNER JOIN u_certsub AS b (NOLOCK) ON a.id = b.code
WHERE EXISTS(
    SELECT top 1 1 
    FROM #sub t1 
    WHERE t1.formtype = 4 
    AND t1.bill_id = a.id 
    AND a.merchant_id = t1.merchant_id
) 
AND a.d_type = 0 
AND a.sure > 0;

--订金凭证
/*
INSERT INTO #table
SELECT b.sure_date,b.id AS bill_id,c.st_zy AS st_zy,null AS setdepotid,null AS setdepot_name,
	null AS depotid,null AS depot_name,null AS nums,null xpsums,
	null AS discount,
	c.yfsums,c.yssums,b.code,b.sure_name,b.comment,'订金凭证' AS selltype,b.set_fktype,
    b.sure_date,b.sure_date
FROM dbo.u_certmch AS b (NOLOCK)
INNER JOIN u_certsub AS c (NOLOCK) ON b.id = c.code
WHERE b.merchant_id = @filter_merchant AND b.sure_date between @filter_begdate AND @filter_enddate
	AND b.d_type = 1 AND b.sure>0;
*/

--退货-明细应收负数
INSERT INTO #table
SELECT a.sure_date,a.bill_id,'应付'+b.code+'退货单货款' AS st_zy,c.depotid AS setdepotid,c.s_name AS setdepot_name,
	d.depotid,d.s_name AS depot_name,-1*b.znums AS nums,-1*sub.xpsums,
	cast(case when isnull(sub.xpsums,0)<>0 then sub.spsums / sub.xpsums END AS numeric(18,6)) AS discount,
	-1*a.yssums AS yfsums,null AS yssums,b.code,b.sure_name,b.comment,b.selltype,null AS set_fktype,
    a.sure_date,a.sure_date
FROM #sub AS a
INNER JOIN dbo.u_outindent AS b (NOLOCK) on a.bill_id = b.id
INNER JOIN (
    SELECT t2.code,SUM(t2.x_price*t2.nums) AS xpsums,SUM(t2.s_price*t2.nums) AS spsums 
    FROM #sub AS t1
    INNER JOIN u_outindentsub AS t2 ON t1.bill_id = t2.code
    GROUP BY t2.code
) AS sub ON b.id = sub.code
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON b.setdepot_id = c.id
LEFT JOIN dbo.b_depot AS d (NOLOCK) ON b.depot_id = d.id
WHERE a.formtype = 1;

--跨区-收货方-明细应收正数
INSERT INTO #table
SELECT a.sure_date,a.bill_id,'应付'+b.code+'跨区调货单货款' AS st_zy,c.depotid AS setdepotid,c.s_name AS setdepot_name,
	d.depotid,d.s_name AS depot_name,b.znums AS nums,sub.getxpsums,
	cast(case when isnull(sub.getxpsums,0)<>0 then sub.getspsums / sub.getxpsums END AS numeric(18,6)) AS discount,
	a.yfsums AS yfsums,null AS yssums,b.code,b.sure_name,b.comment,b.getselltype,null AS set_fktype,
    a.sure_date,a.sure_date
FROM #sub AS a
LEFT JOIN dbo.u_msell AS b (NOLOCK) on a.bill_id = b.id 
INNER JOIN (
    SELECT t2.code,SUM(t2.get_x_price * t2.nums) AS getxpsums,SUM(t2.get_s_price * t2.nums) AS getspsums 
    FROM #sub AS t1
    INNER JOIN u_msellsub AS t2 ON t1.bill_id = t2.code
    GROUP BY t2.code
) AS sub ON b.id = sub.code
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON b.setdepot_id = c.id 
LEFT JOIN dbo.b_depot AS d (NOLOCK) ON b.depot_id = d.id
WHERE a.formtype = 8

--跨区-发货方-明细应收负数
INSERT INTO #table
SELECT a.sure_date,a.bill_id,'应付'+b.code+'跨区调货单货款' AS st_zy,c.depotid AS setdepotid,c.s_name AS setdepot_name,
	d.depotid,d.s_name AS depot_name,-1*b.znums AS nums,-1*sub.xpsums,
	cast(case when isnull(sub.xpsums,0)<>0 then sub.spsums / sub.xpsums end AS numeric(18,6)) AS discount,
	a.yfsums AS yfsums,null AS yssums,b.code,b.sure_name,b.comment,b.selltype,null AS set_fktype,
    a.sure_date,a.sure_date
FROM #sub AS a
LEFT JOIN dbo.u_msell AS b (NOLOCK) on a.bill_id = b.id
INNER JOIN (
    SELECT t2.code,SUM(t2.x_price*t2.nums) AS xpsums,SUM(t2.s_price*t2.nums) AS spsums 
    FROM #sub AS t1
    INNER JOIN u_msellsub AS t2 ON t1.bill_id = t2.code
    GROUP BY t2.code
) AS sub ON b.id = sub.code
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON b.setdepot_id = c.id
LEFT JOIN dbo.b_depot AS d (NOLOCK) ON b.depot_id = d.id
WHERE a.formtype = 2");

            // As in QueryMain, the flag is forced to true, so the rounded column list is the one
            // used. Discount is kept to three decimals and amounts to two.
            p.Set("filter_point", "true", CloudDataType.BoolType);
            if (p.CheckParameter("filter_point"))
            {
                sql_builder.Sql.AppendLine(@"
SELECT ROW_NUMBER() OVER(ORDER BY sure_date,form_sure_date,code) AS xuhao,sure_date,bill_id,st_zy,setdepotid,
       setdepot_name,depotid,depot_name,nums,xpsums,CONVERT(NUMERIC(18, 3), discount) AS discount,CONVERT(NUMERIC(18, 2), yfsums) AS yfsums,
       CONVERT(NUMERIC(18, 2), yssums) AS yssums,code,sure_name,comment,selltype, set_fktype,sure_datetime
FROM #table;");
            }
            else
            {
                sql_builder.Sql.AppendLine(@"
SELECT ROW_NUMBER() OVER(ORDER BY sure_date,form_sure_date,code) AS xuhao,* 
FROM #table;");
            }

	        // filter_merchant binds the same merchant to #sub. Nothing else in the batch filters
	        // by merchant, so every line belongs to that one merchant.
	        return sql_builder.Query(new
	        {
	            filter_merchant = p.Get("filter_merchant").Value,
	            filter_begdate = p.Get("filter_begdate").Value,
	            filter_enddate = p.Get("filter_enddate").Value
	        });
	    }

	    /// <summary>
	    /// Reads the formtype of the account record whose bill_id is the id parameter. Callers can
	    /// use it to tell which kind of document a bill is.
	    /// </summary>
	    public DbObject QueryEnumMerchantAccoutFormType(DbBase db, CloudParamEntity p)
	    {
	        var sqlsb = new StringBuilder();
	        sqlsb.AppendLine("SELECT formtype FROM dbo.view_merchant_account_records WHERE bill_id = @id");

	        return db.Single(sqlsb.ToString(), new
	        {
                id = p.Get("id").Value
	        });
	    }

	    /// <summary>
	    /// Collects the lines of the bill with the given id into #billsub. It runs one INSERT per
	    /// document family: shipment, return, cross-area transfer, allocation and move plan. Only
	    /// the family that owns the id adds rows. The lines are then joined to depot, clothing,
	    /// style, colour and size into a new table named by temp_main. Those inner joins drop any
	    /// line whose depot or product references have no match. temp_main is pasted into the SQL
	    /// as is, and SELECT INTO fails if that table already exists. If it is a # table, it lives
	    /// only for the session, so GetTempSize and QueryBillAccout must use the same db.
	    /// </summary>
	    public void InsertTemp(DbBase db, CloudParamEntity p,string temp_main)
	    {

	        var sqlsb = new StringBuilder();
	        sqlsb.AppendLine(@"
IF OBJECT_ID('tempdb..#billsub') <> 0 DROP TABLE #billsub;
CREATE TABLE #billsub
(
    code VARCHAR(50),
    d_type VARCHAR(50),
    setdepot_id VARCHAR(50),
    depot_id VARCHAR(50),
    clothing_id VARCHAR(50),
    nums INT,
    j_price NUMERIC(18,6),
    jpsums NUMERIC(18,6),
    x_price NUMERIC(18,6),
    xpsums NUMERIC(18,6),
    discount NUMERIC(18,6),
    s_price NUMERIC(18,6),
    spsums NUMERIC(18,6),
    sure_date DATE,
    sure_name VARCHAR(50),
    comment VARCHAR(500)
); 
--发货业务
INSERT INTO #billsub(code,d_type,setdepot_id,depot_id,clothing_id,nums,j_price,jpsums,x_price,xpsums,discount,s_price,spsums,sure_date,sure_name,comment)
SELECT a.code,'发货业务' AS d_type,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,b.j_price,b.nums * b.j_price AS jpsums,b.x_price,
       b.nums * b.x_price AS xpsums,b.discount,b.s_price,b.s_price * b.nums AS spsums,CAST(a.sure_date AS DATE) AS sure_date,a.sure_name,a.comment
FROM dbo.u_sell AS a (NOLOCK)
INNER JOIN dbo.u_sellsub b (NOLOCK) ON a.id = b.code
WHERE a.id = @id;

--退货业务
INSERT INTO #billsub(code,d_type,setdepot_id,depot_id,clothing_id,nums,j_price,jpsums,x_price,xpsums,discount,s_price,spsums,sure_date,sure_name,comment)
SELECT a.code,'退货业务' AS d_type,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,b.j_price,b.nums * b.j_price AS jpsums,b.x_price,
       b.nums * b.x_price AS xpsums,b.discount,b.s_price,b.s_price * b.nums AS spsums,CAST(a.sure_date AS DATE) AS sure_date,a.sure_name,a.comment
FROM dbo.u_outindent AS a (NOLOCK)
INNER JOIN dbo.u_outindentsub AS b (NOLOCK) ON a.id = b.code
WHERE a.id = @id;
                                                
--跨区业务
INSERT INTO #billsub(code,d_type,setdepot_id,depot_id,clothing_id,nums,j_price,jpsums,x_price,xpsums,discount,s_price,spsums,sure_date,sure_name,comment)
SELECT a.code,'跨区业务' AS d_type,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,b.j_price,b.nums * b.j_price AS jpsums,
       (CASE WHEN c.parentid = @merchant_id THEN b.x_price 
             WHEN d.parentid = @merchant_id THEN b.get_x_price ELSE b.x_price END) AS x_price,
       (CASE WHEN c.parentid = @merchant_id THEN b.nums * b.x_price 
             WHEN d.parentid = @merchant_id THEN b.nums * b.get_x_price ELSE b.nums * b.x_price END) AS xpsums,
       (CASE WHEN c.parentid = @merchant_id THEN b.discount 
             WHEN d.parentid = @merchant_id THEN b.get_discount ELSE b.discount END) AS discount,
       (CASE WHEN c.parentid = @merchant_id THEN b.s_price 
             WHEN d.parentid = @merchant_id THEN b.get_s_price ELSE b.s_price END) AS s_price,
       (CASE WHEN c.parentid = @merchant_id THEN b.s_price * b.nums 
             WHEN d.parentid = @merchant_id THEN b.get_s_price * b.nums ELSE b.s_price * b.nums END) AS spsums,
        CAST(a.sure_date AS DATE) sure_date,a.sure_name,a.comment
FROM dbo.u_msell AS a (NOLOCK)
INNER JOIN dbo.u_msellsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN dbo.b_depot AS c (NOLOCK) ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d (NOLOCK) ON a.depot_id = d.id
WHERE a.id = @id;
                
--配发业务
INSERT INTO #billsub(code,d_type,setdepot_id,depot_id,clothing_id,nums,j_price,jpsums,x_price,xpsums,discount,s_price,spsums,sure_date,sure_name,comment)
SELECT a.code,'配发业务' AS d_type,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,b.j_price,b.nums * b.j_price AS jpsums,b.x_price,
       b.nums * b.x_price AS xpsums,b.discount,b.s_price,b.s_price * b.nums AS spsums,CAST(a.sure_date AS DATE) AS sure_date,a.sure_name,a.comment
FROM dbo.u_quota AS a (NOLOCK)
INNER JOIN dbo.u_quotasub AS b (NOLOCK) ON a.id = b.code
WHERE a.id = @id;

--跨区通知
INSERT INTO #billsub(code,d_type,setdepot_id,depot_id,clothing_id,nums,j_price,jpsums,x_price,xpsums,discount,s_price,spsums,sure_date,sure_name,comment)
SELECT a.code,'配发业务' AS d_type,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,b.j_price,b.nums * b.j_price AS jpsums,b.x_price,
       b.nums * b.x_price AS xpsums,b.discount,b.s_price,b.s_price * b.nums AS spsums,CAST(a.sure_date AS DATE) AS sure_date,a.sure_name,a.comment
FROM dbo.u_moveplan AS a (NOLOCK)
INNER JOIN dbo.u_moveplansub AS b (NOLOCK) ON a.id = b.code
WHERE a.id = @id;

SELECT a.code,a.d_type,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid,c.s_name AS depot_name,e.styleid,e.s_name AS style_name,f.colorid,
       f.colorname AS color_name,g.sizeid,g.showorder,a.nums,a.j_price,a.jpsums,a.x_price,a.xpsums,a.discount,a.s_price,a.spsums,a.sure_date,a.sure_name,a.comment
INTO " + temp_main + @"
FROM #billsub AS a
INNER JOIN dbo.b_depot AS b (NOLOCK) ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c (NOLOCK) ON a.depot_id = c.id
INNER JOIN dbo.b_clothing AS d (NOLOCK) ON a.clothing_id = d.id
INNER JOIN dbo.b_style AS e (NOLOCK) ON d.style_id = e.id
INNER JOIN dbo.b_color AS f (NOLOCK) ON d.color_id = f.id
INNER JOIN dbo.b_size AS g (NOLOCK) ON d.size_id = g.id");
	        // merchant_id is the parameter's own value, not p.Merchant_Id. For cross-area bills it
	        // picks the prices. When the sending depot's parentid matches, the x_/s_ prices are
	        // used. When only the receiving depot's matches, the get_ prices are used. When
	        // neither matches, the x_/s_ prices are used.
	        db.Execute(sqlsb.ToString(),new
	        {
	            id = p.Get("id").Value,
	            merchant_id = p.Get("merchant_id").Value
	        });
	    }

	    /// <summary>
	    /// Returns each distinct size in temp_main once, ordered by showorder. This sets the order
	    /// of the size columns that QueryBillAccout builds from it.
	    /// </summary>
	    public DbArray GetTempSize(DbBase db, string temp_main)
	    {
	        var sqlsb = new StringBuilder();
	        sqlsb.AppendLine("SELECT a.sizeid FROM " + temp_main + " AS a GROUP BY a.sizeid,a.showorder ORDER BY a.showorder");

	        return db.Query(sqlsb.ToString(), new {  });
	    }

	    /// <summary>
	    /// Turns the size rows into three SQL fragments. For sizes S and M: str_size is "[S],[M]".
	    /// str_size2 is "SUM([S]) AS [S],SUM([M]) AS [M]". str_size3 is
	    /// "SUM(ISNULL([S],0))+SUM(ISNULL([M],0))". The PIVOT turns each line's quantity into its
	    /// size column. The GROUP BY then folds one bill line per style and colour, and nums
	    /// becomes the total over all sizes. arr_size must hold at least one row, because an empty
	    /// IN () list is not valid SQL.
	    /// </summary>
	    public DbArray QueryBillAccout(DbBase db, string temp_main, DbArray arr_size)
        {
	        var arr_out_size = arr_size.Select(o => "[" + EscapeBracket(o.GetString("sizeid")) + "]").ToArray();
	        string str_size = string.Join(",", arr_out_size);

	        var arr_out_size2 = arr_size.Select(o => "SUM([" + EscapeBracket(o.GetString("sizeid")) + "]) AS [" + EscapeBracket(o.GetString("sizeid")) + "]").ToArray();
            string str_size2 = string.Join(",", arr_out_size2);

	        var arr_out_size3 = arr_size.Select(o => "SUM(ISNULL([" + EscapeBracket(o.GetString("sizeid")) + "],0))").ToArray();
	        string str_size3 = string.Join("+", arr_out_size3);

	        var sqlsb = new StringBuilder();
	        sqlsb.AppendLine(@"
SELECT ROW_NUMBER() OVER(ORDER BY d_type,code,styleid,colorid) AS xuhao,code,d_type,setdepotid,setdepot_name,depotid,depot_name,
       styleid,style_name,colorid,color_name,MAX(j_price) AS j_price,SUM(jpsums) AS jpsums,MAX(x_price) AS x_price,
       SUM(xpsums) AS xpsums,MAX(discount) AS discount,MAX(s_price) AS s_price,SUM(spsums) AS spsums,sure_date,sure_name,comment,
       " + str_size2 + "," + str_size3 + @" AS nums
FROM " + temp_main + @" AS a 
PIVOT(SUM(a.nums) FOR a.sizeid IN (" + str_size + @")) AS t1
GROUP BY code,d_type,setdepotid,setdepot_name,depotid,depot_name,styleid,style_name,colorid,color_name,sure_date,sure_name,comment");

	        return db.Query(sqlsb.ToString(), new { });
        }

	    /// <summary>
	    /// Doubles every closing bracket so a size id can sit inside [ ] as an identifier; for
	    /// example "a]b" becomes "a]]b". A null value is returned unchanged.
	    /// </summary>
	    private static string EscapeBracket(string value)
	    {
	        return value == null ? value : value.Replace("]", "]]");
	    }

	    /// <summary>
	    /// Returns the header and lines of the certificate with the given id, together with its
	    /// merchant's code and name. Dates are cut to DATE.
	    /// </summary>
	    public DbArray QueryCertAccout(DbBase db, CloudParamEntity p)
	    {
	        var sqlsb = new StringBuilder();
	        sqlsb.AppendLine(@"
SELECT a.code,c.merchantid,c.s_name AS merchant_name,a.set_fktype,CAST(a.set_date AS DATE) AS set_date,
       b.boxid,b.st_km_code,b.st_km_name,b.st_zy,b.yfsums,b.yssums,CAST(a.sure_date AS DATE) AS sure_date,
       a.sure_name,a.comment,b.comment AS sub_comment 
FROM dbo.u_certmch AS a (NOLOCK)
INNER JOIN dbo.u_certsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN dbo.b_merchant AS c (NOLOCK) ON a.merchant_id = c.id
WHERE a.id = @id;");
	        return db.Query(sqlsb.ToString(), new
	        {
                id = p.Get("id").Value
	        });
	    }

	    /// <summary>
	    /// True when the merchant's current lock date is later than the requested zmlockdate. A
	    /// NULL lock date counts as 1900-01-01, so a merchant never locked does not match.
	    /// </summary>
	    public bool CheckLockDateInMerchantLast(DbBase db, CloudParamEntity p)
	    {
	        return db.ExistsSql(@"
SELECT top 1 1 
FROM dbo.b_merchant AS a 
WHERE ISNULL(a.zmlockdate,'1900-01-01') > @zmlockdate AND id = @merchant_id",
	            new
	            {
	                merchant_id = p.Merchant_Id,
	                zmlockdate = p.Get("zmlockdate").Value
	            });
	    }

	    /// <summary>
	    /// True when the caller's depot has a lock date earlier than the requested one, with NULL
	    /// again taken as 1900-01-01. It is false when the depot id does not exist.
	    /// </summary>
	    public bool CheckLockDateInDepotLast(DbBase db, CloudParamEntity p)
	    {
	        return db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.b_depot AS a
WHERE a.id = @depot_id AND ISNULL(a.zmlockdate,'1900-01-01') < @zmlockdate",
	            new
	            {
                    depot_id = p.Depot_Id,
                    zmlockdate = p.Get("zmlockdate").Value
	            });
	    }

	    /// <summary>
	    /// Sets the merchant's statement lock date and records when and by whom it was set. Only
	    /// the row with p.Merchant_Id changes. No date check is made here; that is left to the
	    /// Check methods.
	    /// </summary>
	    public void LockDptMerchantStatementAccout(DbBase db, CloudParamEntity p,DateTime zmlock_cr_date,string zmlock_cr_name)
	    {

	        var sqlsb = new StringBuilder();

	        sqlsb.AppendLine(@"
UPDATE a SET zmlockdate = @zmlockdate,
             zmlock_cr_date = @zmlock_cr_date,
             zmlock_cr_name = @zmlock_cr_name
FROM dbo.b_merchant AS a
WHERE a.id = @merchant_id ");

	        db.Execute(sqlsb.ToString(), new
	        {
	            merchant_id = p.Merchant_Id,
	            zmlockdate = p.Get("zmlockdate").Value,
                zmlock_cr_date = zmlock_cr_date,
                zmlock_cr_name = zmlock_cr_name
	        });
	    }

	    /// <summary>
	    /// The reverse of CheckLockDateInMerchantLast: true when the merchant's stored lock date,
	    /// with NULL taken as 1900-01-01, is earlier than the requested one.
	    /// </summary>
	    public bool CheckRefLockDateInMerchantLast(DbBase db, CloudParamEntity p)
	    {
	        return db.ExistsSql(@"
SELECT top 1 1
FROM dbo.b_merchant AS a
WHERE ISNULL(a.zmlockdate,'1900-01-01') < @zmlockdate AND id = @merchant_id",
	            new
	            {
	                merchant_id = p.Merchant_Id,
	                zmlockdate = p.Get("zmlockdate").Value
	            });
	    }

	    /// <summary>
	    /// Runs the same UPDATE as LockDptMerchantStatementAccout. The new zmlockdate replaces the
	    /// stored one whether it is earlier or later.
	    /// </summary>
	    public void RefLockDptMerchantStatementAccout(DbBase db, CloudParamEntity p, DateTime zmlock_cr_date, string zmlock_cr_name)
	    {

	        var sqlsb = new StringBuilder();

	        sqlsb.AppendLine(@"
UPDATE a SET zmlockdate = @zmlockdate,
             zmlock_cr_date = @zmlock_cr_date,
             zmlock_cr_name = @zmlock_cr_name
FROM dbo.b_merchant AS a
WHERE a.id = @merchant_id ");

	        db.Execute(sqlsb.ToString(), new
	        {
	            merchant_id = p.Merchant_Id,
	            zmlockdate = p.Get("zmlockdate").Value,
	            zmlock_cr_date = zmlock_cr_date,
	            zmlock_cr_name = zmlock_cr_name
	        });
	    }

	    /// <summary>
	    /// Returns the merchant's code, name and current lock date. The caller's user name is
	    /// echoed back as lock_name, so the caller can show who would set a new lock.
	    /// </summary>
	    public DbObject GetMerchantAndDepotLockDate(DbBase db, CloudParamEntity p)
	    {
	        return
	            db.QueryItem(
	                @"SELECT a.merchantid,a.s_name AS merhchant_name,a.zmlockdate,@username AS lock_name FROM dbo.b_merchant AS a WHERE id = @merchant_id",
	                new
	                {
	                    merchant_id = p.Merchant_Id,
	                    username = p.UserName
	                });
	    }

	    /// <summary>
	    /// Lists the active merchants (states = 1) in #jms with their certificate lock columns,
	    /// sorted by merchantid. m_type codes 10, 20, 30, 50 and 51 become text labels, and any
	    /// other code gives NULL. The date parameters are bound but not used by this SELECT.
	    /// </summary>
	    public DbArray GetMerchantCertLock(DbBase db, CloudParamEntity p)
	    {
	        var sql_builder = new Cloud.Public.Entity.SqlBuilderEntity(db);
	        sql_builder.AddPowerMerchant(p);

	        sql_builder.Sql.AppendLine(@"
SELECT a.merchantid,a.st_area,a.s_name AS shut_name,a.f_name AS full_name,
       CASE WHEN a.m_type = 10 THEN '总公司'
			WHEN a.m_type = 20 THEN '分公司'
			WHEN a.m_type = 30 THEN '代理商'
			WHEN a.m_type = 50 THEN '加盟商'
			WHEN a.m_type = 51 THEN '二级结算方' END AS m_type, 
	   a.cert_zmlockdate,
	   a.cert_zmlock_cr_date,
	   a.cert_zmlock_cr_name
FROM dbo.b_merchant AS a
INNER JOIN #jms AS b ON a.id = b.id
WHERE a.states = 1
ORDER BY a.merchantid");

	        return sql_builder.Query(new
	        {
	            filter_begdate = p.Get("filter_begdate").Value,
	            filter_enddate = p.Get("filter_enddate").Value,
	            merchant_id = p.Merchant_Id
	        });
	    }

	    /// <summary>
	    /// Sets the certificate lock date and its audit fields on every merchant in #jms in one
	    /// UPDATE. The lock covers the whole permitted set, not only p.Merchant_Id.
	    /// </summary>
	    public void LockMerchantCert(DbBase db, CloudParamEntity p, DateTime zmlock_cr_date, string zmlock_cr_name)
	    {
	        var sql_builder = new Cloud.Public.Entity.SqlBuilderEntity(db);
	        sql_builder.AddPowerMerchant(p);

	        sql_builder.Sql.AppendLine(@"
UPDATE a SET cert_zmlockdate = @zmlockdate,
             cert_zmlock_cr_date = @zmlock_cr_date,
             cert_zmlock_cr_name = @zmlock_cr_name
FROM dbo.b_merchant AS a
INNER JOIN #jms AS b ON a.id = b.id");

	        sql_builder.Execute(new
	        {
	            merchant_id = p.Merchant_Id,
	            zmlockdate = p.Get("zmlockdate").Value,
	            zmlock_cr_date = zmlock_cr_date,
	            zmlock_cr_name = zmlock_cr_name
	        });
	    }

	    /// <summary>
	    /// Writes one log row per merchant in #jms. Each row stores that merchant as zmlock_obj_id
	    /// and the caller's merchant as merchant_id. Run together with LockMerchantCert and the
	    /// same parameters, it gives one log entry per merchant that was locked.
	    /// </summary>
	    public void BatchAddLockLog(DbBase db, CloudParamEntity p, DateTime zmlock_cr_date, string zmlock_cr_name)
	    {
            var sql_builder = new Cloud.Public.Entity.SqlBuilderEntity(db);
	        sql_builder.AddPowerMerchant(p);
	        sql_builder.Sql.AppendLine(@"
INSERT INTO dbo.b_mchdpt_zmlock_log(d_type,zmlock_obj_id,merchant_id,comment,cr_date,cr_name,zmlockdate)
SELECT 3,a.id,@merchant_id,'凭证锁账',@zmlock_cr_date,@zmlock_cr_name,@zmlockdate
FROM #jms AS a");
	        sql_builder.Execute(new
	        {
	            merchant_id = p.Merchant_Id,
	            zmlockdate = p.Get("zmlockdate").Value,
	            zmlock_cr_date = zmlock_cr_date,
	            zmlock_cr_name = zmlock_cr_name
	        });
	    }
	}
}

/*
 * Builds SQL Server queries for merchant outbound-order reports through SqlBuilderEntity.
 * queryReport runs a summary batch and returns one row per permitted merchant. querySubReport
 * fills a table with one merchant's account records, tagged with each bill's depots. It then
 * returns, without running it, the SELECT that reads that table back with depot codes and names.
 * Both methods cast the DbBase argument to DbFactory, so a DbBase of another type makes the cast
 * throw.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.OutIndent.DataAccess
{
    /// <summary>
    /// 商户出库订单
    /// </summary>
    public class DAOutindentMerchant
    {
        /// <summary>
        /// Returns the summary rows produced by the batch below; the CloudParamEntity is used only
        /// to restrict the merchant set.
        /// </summary>
        public DbArray queryReport(DbBase db, CloudParamEntity p)
        {
            DbFactory dbf = (DbFactory)db;
            SqlBuilderEntity builder = new SqlBuilderEntity(dbf);
            // Called before any SQL text is appended. The batch joins to the temp table #jms for
            // its merchant ids, so that table must exist in the session when the batch runs.
            builder.AddPowerMerchant(p);

            // The CTE totals the control view per merchant found in #jms and stores the result in
            // #TABLE1. yxkt_sums is the smaller of the two yxkt totals and sx_sums is their gap:
            // yxkt_sums1 500 and yxkt_sums2 300 give yxkt_sums 300 and sx_sums 200. The final
            // select starts from b_merchant inner-joined to #jms, so every merchant there gets a
            // row even with no totals, its sums then NULL. Its sp_sums comes from the ovsure
            // records view (phwf plus phfc, NULLs counted as 0), not from the CTE's spzy_sums.
            // xuhao numbers the rows in merchantid order.
            builder.AppendLine(@"WITH sub AS 
(
	SELECT merchant_id,
		SUM(fc_sums) fc_sums,	
		SUM(kt_sums) kt_sums,
		SUM(thtz_sums) thtz_sums,
		SUM(spzy_sums) spzy_sums,
		SUM(thws_sums) thws_sums,
		SUM(th_sums) th_sums,
		SUM(thzy_sums) thzy_sums,
		SUM(yxkt_sums1) yxkt_sums1,
		SUM(yxkt_sums2) yxkt_sums2
	FROM dbo.view_merchant_outindent_control_sums a,#jms b
    WHERE a.merchant_id = b.id
	GROUP BY merchant_id
	) 
SELECT *,CASE WHEN sub.yxkt_sums1>sub.yxkt_sums2 THEN sub.yxkt_sums2 ELSE sub.yxkt_sums1 END AS yxkt_sums,
	ABS(sub.yxkt_sums1 - sub.yxkt_sums2) AS sx_sums
into #TABLE1
FROM sub;
--输出结果
select ROW_NUMBER()OVER(ORDER BY a.merchantid) AS xuhao,a.merchantid,a.s_name as shutname,a.helpid,
    b.fc_sums,b.kt_sums,b.thtz_sums,c.spzy_sums sp_sums,b.th_sums,b.thws_sums thfc_sums,b.yxkt_sums mqkt_sums,
    sx_sums,a.id as merchant_id
from b_merchant a
inner join #jms t1 on a.id = t1.id 
left join #TABLE1 b on a.id = b.merchant_id
LEFT JOIN 
(
	SELECT a2.merchant_id,SUM(ISNULL(a2.phwf_sums,0)+ISNULL(a2.phfc_sums,0)) AS spzy_sums
	FROM view_merchant_account_records_ovsure a2,#jms b2
	WHERE a2.merchant_id=b2.id 
	GROUP BY a2.merchant_id
	) c ON a.id = c.merchant_id
order by a.merchantid;");
            // No parameters are passed; all filtering comes from #jms.
            return builder.Query(null);
        }
        /// <summary>
        /// Needs p to hold merchant_id. The method executes the fill batch and returns the
        /// read-back query as a string for the caller to run.
        /// </summary>
        public string querySubReport(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity((DbFactory)db);
            // #temp1 is dropped first if it exists, so a second call in the same session does not
            // fail on SELECT INTO. Each INSERT takes the records of one formtype (1 to 8, 10 and
            // 11) and inner-joins that type's bill table on bill_id to pick up setdepot_id,
            // depot_id and znums. Records of any other formtype, or whose bill row is missing, are
            // left out. Formtype 10 inserts NULL for both depot columns and znums.
            builder.AppendLine(@"IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
SELECT * 
INTO #temp1
FROM dbo.b_merchant_account_records a
WHERE a.merchant_id=@merchant_id

CREATE TABLE @@temptable
(
    formtype_name varchar(20),
    code [varchar] (100),
    sure_date DATETIME,
    setdepot_id BIGINT,
    depot_id BIGINT,
    znums INT,
    qh_sums NUMERIC(18, 6),
    fc_sums NUMERIC(18, 6),
    sp_sums NUMERIC(18, 6),
    tf_sums NUMERIC(18, 6),
    th_sums NUMERIC(18, 6),
    tz_sums NUMERIC(18, 6),
    kq_sums NUMERIC(18, 6),
    yf_sums NUMERIC(18, 6),
    ys_sums NUMERIC(18, 6), 
    ov_sums NUMERIC(18, 6),
    kt_sums NUMERIC(18, 6),
    thtz_sums NUMERIC(18, 6),	
    backrate NUMERIC(18, 6),		
    backdate DATE
)

--配货
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_quota b ON a.bill_id=b.id
WHERE a.formtype=1

--发货
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_sell b ON a.bill_id=b.id
WHERE a.formtype=2

--退货审批
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_outindentchk b ON a.bill_id=b.id
WHERE a.formtype=3

--退货收货
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_outindent b ON a.bill_id=b.id
WHERE a.formtype=4

--退货审批结案
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_outindentchk b ON a.bill_id=b.id
WHERE a.formtype=5

--配货结案
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_quota b ON a.bill_id=b.id
WHERE a.formtype=6

--跨区发货
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_msell b ON a.bill_id=b.id
WHERE a.formtype=7

--跨区收货
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_msell b ON a.bill_id=b.id
WHERE a.formtype=8

--结算方退货额调整
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,null,null,null,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_certth b ON a.bill_id=b.id
WHERE a.formtype=10

--退货发货
INSERT INTO @@temptable(formtype_name,code,sure_date,setdepot_id,depot_id,znums,qh_sums,fc_sums,sp_sums,tf_sums,th_sums,tz_sums,kq_sums,yf_sums,ys_sums,ov_sums,kt_sums,thtz_sums,backrate,backdate)
SELECT a.formtype_name,a.code,a.sure_date,b.setdepot_id,b.depot_id,b.znums,a.qh_sums,a.fc_sums,
a.sp_sums,a.tf_sums,a.th_sums,tz_sums,a.kq_sums,a.yf_sums,a.ys_sums,a.ov_sums,a.kt_sums,a.thtz_sums,a.backrate,a.backdate
FROM #temp1 a
INNER JOIN dbo.u_outindentset b ON a.bill_id=b.id
WHERE a.formtype=11;");

            // merchant_id is bound as the @merchant_id parameter that filters #temp1; this call
            // runs the whole batch.
            builder.Execute(new { merchant_id = p.Get("merchant_id").Value });
            // The read-back query takes its table name from builder.TableName. The rows were
            // written into the @@temptable table, so the two must resolve to the same table. The
            // LEFT JOINs to b_depot keep rows whose depot ids are NULL, such as formtype 10,
            // giving them NULL codes and names.
            var sql = string.Format(@"SELECT b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,a.* 
FROM {0} a
LEFT JOIN dbo.b_depot b ON a.setdepot_id=b.id
LEFT JOIN dbo.b_depot c ON a.depot_id=c.id;", builder.TableName);
            // The SQL is returned unexecuted, so the caller must run it.
            return sql;
        }
    }
}

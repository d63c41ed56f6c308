/*
 * Reads and writes store daily-closing records in u_depotknot and their payment-method
 * (u_depotknot_skfs) and brand (u_depotknot_brand) detail rows. Each method builds a T-SQL string
 * and runs it through DbFactory, casting from DbBase where needed, with an anonymous object
 * supplying the named parameters. Detail rows point to their closing through the code column. The
 * recalculation methods merge confirmed (sure > 0) retail totals for the closing's calendar day
 * into sys_sums and leave entered sure_sums untouched, and the delete methods drop rows left
 * empty. The reports aggregate one store's confirmed sales for one day. The category report is two
 * steps: one method fills a caller-named table and a second method pages it.
 */
using System;
using System.Text.RegularExpressions;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    /// <summary>
    /// Holds no fields, so each call depends only on its arguments and the database state.
    /// </summary>
    public class DADayKnot
    {
        /// <summary>
        /// 分页查询门店日结
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="pt">列表模型</param>
        /// <param name="p">参数对象</param>
        /// <returns>返回分页列表</returns>
        public DbPageTable QueryDepotDayKnot(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // WHERE 1=1 lets every optional filter below start with AND, whichever of them are
            // present.
            sb.AppendLine(@"SELECT a.*,b.depotid,b.s_name AS depot_name 
FROM u_depotknot a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id
WHERE 1=1");
            // Store users see only their own store; @depot_id is bound from p.Depot_Id in the
            // PageQuery call.
            if (p.UserType == EnumUserType.Depot)
            {
                sb.AppendLine("AND b.id = @depot_id");
            }
            //状态
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("AND a.states=@filter_states");
            }

            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses which date column the begin/end range applies to: "0" uses
                // cr_date, "1" uses chk_date and "2" uses sure_date. Any other value adds no date
                // condition.
                if (p.Get("filter_date").Value == "0")
                {
                    // BETWEEN includes both ends, so closings stamped exactly at the begin or end
                    // value are kept.
                    sb.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_setdpt"))
            {
                // The subquery text that p.GetSetdpt returns for column a.depot_id is wrapped in
                // EXISTS, so a closing is kept only when that subquery finds a row for it.
                sb.AppendFormat(" AND exists({0})", p.GetSetdpt(1, "a.depot_id"));
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search box adds no condition at all.
                if (p.Get("filter_search_text").Value != "")
                {
                    // The term stays a bound parameter and is wrapped in % on both sides inside
                    // SQL, so it matches anywhere in the store code, store name, closing code or
                    // comment.
                    sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%')");
                }
            }

            pt.Sql = sb.ToString();
            // PrimaryKey holds an ORDER BY-style list: newest creation date first, then code, then
            // confirm date.
            pt.PrimaryKey = "cr_date desc,code,sure_date";

            // All five values are passed on every call, whether or not their clause was appended;
            // SQL ignores the ones it does not reference.
            return ((DbFactory)db).PageQuery(pt, new
            {
                depot_id = p.Depot_Id,
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });
        }

        /// <summary>
        /// 取门店日结
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="depot_id">门店id</param>
        /// <returns>返回门店日结对象</returns>
        public DbObject chkDepotDayBySure(DbFactory db, string depot_id, string cr_date)
        {
            // Style 126 gives ISO 8601 text whose first ten characters are yyyy-mm-dd, so a
            // closing created at any time on the same day matches the cr_date string.
            string strSql = "select id,code,cr_date,cr_name,states from u_depotknot a where a.depot_id=@depot_id and CONVERT(VARCHAR(10),a.cr_date,126)=CONVERT(VARCHAR(10),@cr_date,126)";
            return db.Single(strSql, new { depot_id = depot_id, cr_date = cr_date });
        }

        /// <summary>
        /// 当编辑保存时更新支付
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="depot_id">门店id</param>
        /// <param name="cr_date">制单日期</param>
        public void addDayKnotSkfsSub(DbFactory db,string Guid, string depot_id, DateTime cr_date)
        {
            // Puts the ids of the store's confirmed retail bills whose confirm day equals @cr_date
            // into #temp_main, dropping any copy left earlier in the same session. It then sums
            // each payment method over those bills. MERGE keys on (code, skfs_id). A new method
            // gets a row with sure_sums 0 and an empty comment. An existing row only has sys_sums
            // refreshed, so amounts the store has entered survive. Methods without sales that day
            // are neither added nor removed.
            string strsql = @"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.id 
INTO #temp_main
FROM dbo.u_retail AS a (NOLOCK)
WHERE depot_id = @depot_id
AND sure > 0
AND CONVERT(VARCHAR(10),a.sure_date,126) = CONVERT(VARCHAR(10),@cr_date,126)

MERGE u_depotknot_skfs AS a
USING
(
    SELECT dbo.func_newid() AS id,@id AS code,b.id AS skfs_id,sum(a.sums) AS sums,0 AS enter_sums,'' AS comment
    FROM dbo.u_retailskfs AS a
    INNER JOIN dbo.b_looksub AS b ON a.skfs_id = b.id
    INNER JOIN #temp_main AS t1 ON a.code = t1.id
    GROUP BY b.id
) AS b ON a.code=b.code AND b.skfs_id=a.skfs_id
WHEN NOT MATCHED THEN INSERT(id,code,skfs_id,sys_sums,sure_sums,comment)
    VALUES(b.id,b.code,b.skfs_id,b.sums,b.enter_sums,b.comment)
WHEN MATCHED THEN UPDATE SET sys_sums=b.sums;";

            // Guid is bound as @id and becomes the code column that links each detail row to its
            // closing.
            db.Execute(strsql, new { id = Guid, depot_id = depot_id, cr_date = cr_date });
        }

        /// <summary>
        /// 当编辑保存时更新品牌
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="depot_id">门店id</param>
        /// <param name="cr_date">制单日期</param>
        public void addDayKnotBrandSub(DbFactory db, string Guid, string depot_id, DateTime cr_date)
        {
            // Works like the payment version but sums s_price × nums of retail lines per style
            // brand. It keeps only brands in lookup code '1000' whose names are not in the fixed
            // exclusion list. For example, lines of 3 × 100 and 1 × 50 for one brand give sys_sums
            // 350.
            string strsql = @"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.id 
INTO #temp_main
FROM dbo.u_retail AS a (NOLOCK)
WHERE depot_id = @depot_id
AND sure > 0
AND CONVERT(VARCHAR(10),a.sure_date,126) = CONVERT(VARCHAR(10),@cr_date,126)

MERGE u_depotknot_brand AS a
USING
(
	SELECT dbo.func_newid() AS id,@id AS code,c.brand_id,SUM(a.s_price * a.nums) AS sums,0 AS enter_sums,'' AS comment
	FROM dbo.u_retailsub AS a
	INNER JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
	INNER JOIN dbo.b_style AS c (NOLOCK) ON b.style_id = c.id
	INNER JOIN #temp_main AS t1 ON a.code = t1.id
    INNER JOIN (
        SELECT a.id AS brand_id
        FROM dbo.b_looksub AS a
        WHERE a.code = '1000'
        AND a.name NOT IN ('男装品牌','女装品牌','童装品牌','鞋子品牌','家居品牌','饰品品牌','衣购思')
    ) AS t2 ON c.brand_id = t2.brand_id
	GROUP BY c.brand_id
) AS b ON a.code=b.code AND b.brand_id=a.brand_id
WHEN NOT MATCHED THEN INSERT(id,code,brand_id,sys_sums,sure_sums,comment)
    VALUES(b.id,b.code,b.brand_id,b.sums,b.enter_sums,b.comment)
WHEN MATCHED THEN UPDATE SET sys_sums=b.sums;";

            db.Execute(strsql, new { id = Guid, depot_id = depot_id, cr_date = cr_date });
        }

        /// <summary>
        /// 检查当天是否存在门店日结
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="depot_id">门店id</param>
        /// <returns>返回是否存在</returns>
        public bool chkDepotDay(DbFactory db, string depot_id)
        {
            // Today is GETDATE() on the database server, so the server's clock decides the day,
            // not the caller's.
            string strSql = "select 1 as bool from u_depotknot a where a.depot_id=@depot_id and CONVERT(VARCHAR(10),a.cr_date,126)=CONVERT(VARCHAR(10),GETDATE(),126)";
            // Only whether a row comes back matters; the selected constant is never read.
            return db.ExistsSql(strSql, new { depot_id = depot_id });
        }

        /// <summary>
        /// 增加门店日结
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="data">数据对象</param>
        public void addDayKnot(DbFactory db, object data)
        {
            // No same-day duplicate check happens here; chkDepotDay is the query that answers
            // that.
            db.Insert("u_depotknot", data);
        }

        /// <summary>
        /// 取门店日结
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="id">日结ID</param>
        /// <returns>返回门店日结对象</returns>
        public DbObject getDayKnotId(DbBase db, string id)
        {
            string strSql = @"select * from [dbo].[u_depotknot] a WHERE a.id=@id";
            return ((DbFactory)db).Single(strSql, new { id = id });
        }

        /// <summary>
        /// 取门店日结
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="id">日结ID</param>
        /// <returns>返回门店日结对象</returns>
        public DbObject getCrDateByBill(DbFactory db, string id)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            // Returns just the store and creation date, which are the inputs the per-day methods
            // in this class take.
            strSql.AppendLine(@"SELECT depot_id,cr_date FROM dbo.u_depotknot WHERE id=@id");
            return db.Single(strSql.ToString(), new { id = id });
        }

        /// <summary>
        /// 门店交班确认，检查是否已经存在交班确认记录
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="date">制单日期</param>
        /// <param name="depot_id">门店ID</param>
        /// <returns></returns>
        public bool checkEnterDayKnot(DbFactory db, string date, string depot_id)
        {
            // Style 120 renders yyyy-mm-dd hh:mi:ss, and VARCHAR(10) keeps only the date part.
            // @date must therefore be in yyyy-mm-dd form to match. A closing whose sure_date is
            // NULL never matches.
            return db.ExistsSql(@"SELECT * FROM u_depotknot WHERE CONVERT(VARCHAR(10), sure_date , 120) = @date AND depot_id=@depot_id", new { date = date, depot_id = depot_id });
        }

        /// <summary>
        /// 门店交班确认
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="data">数据模型</param>
        /// <param name="where">查询条件</param>
        public void enterDayKnot(DbFactory db, object data, object @where)
        {
            // Updates every u_depotknot row that matches where with the values in data.
            db.Update("u_depotknot", data, @where);
        }

        /// <summary>
        /// 删除门店日结
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="id">日结ID</param>
        public void delDayKnot(DbBase db, string id)
        {
            // Deletes only the header row; the payment and brand rows that carry this id in code
            // are removed by delDayKnotSub.
            string strSql = @"DELETE [dbo].[u_depotknot] WHERE id=@id";
            ((DbFactory)db).Execute(strSql, new { id = id });
        }

        /// <summary>
        /// 删除门店日结详情
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="id">日结ID</param>
        public void delDayKnotSub(DbBase db, string id)
        {
            ((DbFactory)db).Execute(@"DELETE [dbo].[u_depotknot_skfs] WHERE code = @id", new { id = id });
            ((DbFactory)db).Execute(@"DELETE [dbo].[u_depotknot_brand] WHERE code = @id", new { id = id });
        }

        /// <summary>
        /// 取门店日结
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="depot_id">门店id</param>
        /// <param name="cr_date">制单时间</param>
        /// <returns>返回门店日结对象</returns>
        public DbObject GetDepotDayKnotSub(DbFactory db, string depot_id, string cr_date)
        {
            // Each INSERT writes a separate row of #temp_main that fills only its own columns and
            // leaves the rest NULL. The final SELECT sums every column across those rows, and SUM
            // skips NULLs, so each metric takes the value from its own row. Each day range is the
            // date text plus ' 00:00:00' through ' 23:59:59'. Every ratio returns 0 when its
            // divisor is 0 or NULL. For example, re_spsums 1200 over 8 bills gives k_price 150.00.
            // With 30 customers, volume_rate is 8/30 = 0.27.
            string strSql = @"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	re_spsums NUMERIC(18,6),
    re_fcalcsums NUMERIC(18,6),
	re_nums INT,
	stroke_number INT,
	avg_discount NUMERIC(8,2),
	st_customer_count INT,
	vip_count INT,
	vip_new_count INT,
	vip_retail_nums INT,
	vip_retail_sums NUMERIC(18,6),
	vip_new_retail_nums INT,
	vip_new_retail_sums NUMERIC(18,6),
	vip_old_retail_count INT,
	st_proportion NUMERIC(18,6),
	emp_count INT,
	vip_upmonth_count INT,
	vip_month_count INT,
)

--销售数据
INSERT INTO #temp_main(re_spsums,re_fcalcsums,re_nums,stroke_number,avg_discount)
SELECT SUM(b.nums * b.s_price) AS re_spsums,SUM(b.fcalcsums) AS re_fcalcsums,SUM(b.nums) AS re_nums,
	   COUNT(DISTINCT a.id) AS stroke_number,AVG(b.discount) AS avg_discount
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
WHERE a.depot_id = @depot_id
AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@cr_date,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@cr_date,126)+' 23:59:59'
AND a.sure > 0

--客流量
INSERT INTO #temp_main(st_customer_count)
SELECT SUM(a.st_customer_count) AS st_customer_count
FROM dbo.u_depotknot AS a
WHERE a.depot_id = @depot_id
AND a.cr_date BETWEEN CONVERT(VARCHAR(10),@cr_date,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@cr_date,126)+' 23:59:59'

--会员总数
INSERT INTO #temp_main(vip_count)
SELECT COUNT(1) AS vip_count
FROM dbo.vip_user AS a
WHERE a.depot_id = @depot_id

--新增会员
INSERT INTO #temp_main(vip_new_count)
--SELECT 0
SELECT COUNT(1) AS vip_new_count
FROM dbo.vip_user AS a
WHERE a.depot_id = @depot_id
AND a.cr_date BETWEEN CONVERT(VARCHAR(10),@cr_date,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@cr_date,126)+' 23:59:59'

--老会员销售数量,老会员销售金额
INSERT INTO #temp_main(vip_retail_nums,vip_retail_sums)
SELECT SUM(a.znums) AS vip_retail_nums,SUM(a.spsums) AS vip_retail_sums
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.vip_user AS b ON a.vipuser_id = b.id
WHERE a.depot_id = @depot_id
AND a.sure > 0

--当天新会员销售数量,新会员销售金额
INSERT INTO #temp_main(vip_new_retail_nums,vip_new_retail_sums)
SELECT SUM(a.znums) AS vip_new_retail_nums,SUM(a.spsums) AS vip_new_retail_sums
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.vip_user AS b ON a.vipuser_id = b.id
WHERE a.depot_id = @depot_id
AND b.cr_date BETWEEN CONVERT(VARCHAR(10),@cr_date,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@cr_date,126)+' 23:59:59'
AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@cr_date,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@cr_date,126)+' 23:59:59'
AND a.sure > 0

--当天老会员销售个数 
INSERT INTO #temp_main(vip_old_retail_count)
SELECT COUNT(DISTINCT a.vipuser_id) AS vip_old_retail_count
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.vip_user AS b ON a.vipuser_id = b.id
WHERE a.depot_id = @depot_id
AND b.cr_date NOT BETWEEN CONVERT(VARCHAR(10),@cr_date,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@cr_date,126)+' 23:59:59'
AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@cr_date,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@cr_date,126)+' 23:59:59'
AND a.sure > 0

--店铺面积
INSERT INTO #temp_main(st_proportion)
SELECT CONVERT(FLOAT,a.st_proportion) AS st_proportion
FROM dbo.b_depot AS a
WHERE a.id = @depot_id

--营业员个数
INSERT INTO #temp_main(emp_count)
SELECT COUNT(1) AS emp_count
FROM dbo.b_employe AS a
WHERE a.depot_id = @depot_id

--上月今天会员数
INSERT INTO #temp_main(vip_upmonth_count)
SELECT COUNT(DISTINCT b.id) AS vip_upmonth_count
FROM dbo.vip_user b
WHERE b.depot_id = @depot_id
AND b.cr_date BETWEEN CONVERT(VARCHAR(10),DATEADD(MONTH,-1, @cr_date),126)+' 00:00:00' AND CONVERT(VARCHAR(10),DATEADD(MONTH,-1, @cr_date),126)+' 23:59:59'

--今天会员数
INSERT INTO #temp_main(vip_month_count)
SELECT COUNT(DISTINCT b.id) AS vip_month_count
FROM dbo.vip_user b
WHERE b.depot_id = @depot_id
AND b.cr_date BETWEEN CONVERT(VARCHAR(10), @cr_date ,126)+' 00:00:00' AND CONVERT(VARCHAR(10), @cr_date ,126)+' 23:59:59'

SELECT SUM(a.re_spsums) AS re_spsums, --结算金额
       SUM(a.re_fcalcsums) AS re_fcalcsums, --实销金额
       SUM(a.re_nums) AS re_nums, --销售数量
       SUM(a.stroke_number) AS stroke_number, --成交笔数
       SUM(a.avg_discount) AS avg_discount, --平均折扣
       SUM(a.vip_count) AS vip_count, --累计会员
       SUM(a.vip_new_count) AS vip_new_count, --新增会员
       SUM(a.st_customer_count) AS st_customer_count, --客流量
	   --客单价
	   CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.stroke_number),0) = 0 THEN 0 ELSE SUM(a.re_spsums) / SUM(a.stroke_number) END) AS k_price, 
	   --件单价
       CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.re_nums),0) = 0 THEN 0 ELSE SUM(a.re_spsums) / SUM(a.re_nums) END) AS j_price, 
	   --成交率
       CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.st_customer_count),0) = 0 THEN 0 ELSE CONVERT(NUMERIC(18,2),SUM(a.stroke_number)) / SUM(a.st_customer_count) END) AS volume_rate, 
	   --连带率
       CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.stroke_number),0) = 0 THEN 0 ELSE CONVERT(NUMERIC(18,2),SUM(a.re_nums)) / SUM(a.stroke_number) END) AS link_rate, 
	   --会员销售占比 = 当天新增会员销售金额 / 总销售金额
       CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.re_spsums),0) = 0 THEN 0 ELSE CONVERT(NUMERIC(18,2),ISNULL(SUM(a.vip_new_retail_sums),0)) / SUM(a.re_spsums) END) AS vip_new_retial_ratio, 
	   --新增会员环比 = 本月当天新增会员 / 上月当天新增会员
       CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.vip_upmonth_count),0) = 0 THEN 0 ELSE CONVERT(NUMERIC(18,2),SUM(a.vip_month_count)) / SUM(a.vip_upmonth_count) END) AS vip_basis_ratio, 
	   --回头率 = 老会员数 / (会员总数 - 新增会员数)
       CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.vip_count) - SUM(a.vip_new_count),0) = 0 THEN 0 ELSE CONVERT(NUMERIC(18,2),SUM(a.vip_old_retail_count)) / (SUM(a.vip_count) - SUM(a.vip_new_count)) END) AS bake_rate, 
	   --坪效 = 销售总金额 / 店铺面积
       CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.st_proportion),0) = 0 THEN 0 ELSE SUM(a.re_spsums) / SUM(st_proportion) END) AS leve, 
	   --人效 = 销售总金额 / 营业员数量
       CONVERT(NUMERIC(18,2),CASE WHEN ISNULL(SUM(a.emp_count),0) = 0 THEN 0 ELSE SUM(a.re_spsums) / SUM(emp_count) END) AS people
FROM #temp_main AS a";
            // The final SELECT aggregates without GROUP BY, so it returns one row even on a day
            // without sales: the plain totals come back NULL and the guarded ratios come back 0.
            return db.QueryItem(strSql, new { depot_id = depot_id, cr_date = cr_date });
        }

        /// <summary>
        /// 取门店日结详情
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="id">日结ID</param>
        /// <returns>返回门店日结对象</returns>
        public DbObject GetFitList(DbFactory db, string id)
        {
            // Copies the closing into #temp, together with the largest comment among its payment
            // rows and among its brand rows. It sets dateday to the creation day and leaves
            // st_sj_sums NULL. The UPDATE sums sure_sums per confirmed closing of the same store
            // for payment methods with byfcalc = 1, counting only closings confirmed before the
            // end of the creation day. It takes the closing confirmed the day before dateday. Zero
            // amounts become NULL before summing, so a day with only zeros leaves st_sj_sums NULL.
            string strSql = @"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,a.states,a.st_customer_count,a.st_tryon_nums,a.st_tryon_h_nums,a.comment,
       st_xj_price,st_market_sums,xj_comment,st_cz_xj,st_cz_sk,st_cz_wx,st_cz_zfb,
       (SELECT TOP 1 MAX(comment) AS comment FROM dbo.u_depotknot_skfs AS t1 WHERE t1.code = @id) AS skfs_comment,
       (SELECT TOP 1 MAX(comment) AS comment FROM dbo.u_depotknot_brand AS t1 WHERE t1.code = @id) AS brand_comment,
       CAST(NULL AS numeric(18,6)) st_sj_sums,CAST(a.cr_date AS DATE) AS dateday,a.depot_id
INTO #temp
FROM u_depotknot a
WHERE a.id = @id

DECLARE @enddate DATETIME,@depot_id BIGINT
SELECT @enddate = CONVERT(VARCHAR(10),k1.cr_date,120) + ' 23:59:59:867',@depot_id = k1.depot_id
FROM u_depotknot AS k1 
WHERE k1.id = @id

--更新实际金额合计
UPDATE k1 SET k1.st_sj_sums = k2.sure_sums
FROM #temp AS k1
INNER JOIN (
	SELECT CAST(a.sure_date AS DATE) AS dateday,a.depot_id,SUM(CASE WHEN ISNULL(b.sure_sums,0)=0 THEN NULL ELSE ISNULL(b.sure_sums,0) END) AS sure_sums
	FROM dbo.u_depotknot AS a (NOLOCK)
	INNER JOIN dbo.u_depotknot_skfs AS b (NOLOCK) ON a.id = b.code
	INNER JOIN dbo.view_skfs AS c ON c.id = b.skfs_id
	WHERE a.sure > 0 
    AND ISNULL(byfcalc,0) = 1 
    AND a.sure_date < @enddate
    AND a.depot_id = @depot_id
	GROUP BY CAST(a.sure_date AS DATE),a.depot_id,a.id,c.byfcalc
) AS k2 ON DATEADD(DAY,-1,k1.dateday) = k2.dateday AND k1.depot_id = k2.depot_id

SELECT * FROM #temp";
            return db.QueryItem(strSql, new { id = id });
        }

        /// <summary>
        /// Per-employee sales for one store and day. The inner query groups the confirmed bills'
        /// lines by employee and counts distinct bills as stroke_number. Through the LEFT JOINs,
        /// bills or lines without an employee fall into a group with a NULL emp_id. The outer LEFT
        /// JOIN adds that employee's day target m_sums from s_depotsaleplandayemp, which is NULL
        /// when no target exists.
        /// </summary>
        public DbPageTable QueryEmpAchievList(DbFactory db, DbPageTable pt, string depot_id, string cr_date)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();

            // reach_rate is sales over target and is 0 without a target. Amounts are cast to
            // NUMERIC before dividing so integer counts do not divide as integers. For example, 10
            // pieces and 2000 in sales over 4 bills, with 2500 at x_price, give discount_rate
            // 0.80, join_rate 2.50, k_price 500.00 and j_price 200.00.
            strSql.AppendLine(@"SELECT a.emp_id,a.code AS emp_code,a.name AS emp_name,b.m_sums,a.nums AS re_nums,a.spsums AS re_sums,
CASE ISNULL(b.m_sums,0) WHEN 0 THEN 0 ELSE a.spsums/b.m_sums END AS reach_rate,
a.stroke_number, --【销售笔数】
ISNULL(CASE ISNULL(a.xpsums,0) WHEN 0 THEN 0 ELSE CAST(CAST(a.spsums AS NUMERIC(18,6))/a.xpsums AS NUMERIC(18,2)) END ,0) AS discount_rate, --【折扣率】
ISNULL(CASE ISNULL(a.stroke_number,0) WHEN 0 THEN 0 ELSE CAST(CAST(a.nums AS NUMERIC(18,6))/a.stroke_number AS NUMERIC(18,2)) END ,0) AS join_rate, --【连带率】
ISNULL(CASE ISNULL(a.stroke_number,0) WHEN 0 THEN 0 ELSE CAST(CAST(a.spsums AS NUMERIC(18,6))/a.stroke_number AS NUMERIC(18,2)) END ,0) AS k_price, --【客单价】
ISNULL(CASE ISNULL(a.nums,0) WHEN 0 THEN 0 ELSE CAST(CAST(a.spsums AS NUMERIC(18,6))/a.nums AS NUMERIC(18,2)) END ,0) AS j_price --【件单价】
FROM (
	SELECT b.emp_id,c.code,c.name,SUM(b.nums) AS nums,SUM(b.nums*b.s_price) AS spsums,COUNT(DISTINCT a.id) AS stroke_number,SUM(b.nums*b.x_price) AS xpsums
	FROM u_retail a (NOLOCK)
	LEFT JOIN dbo.u_retailsub b (NOLOCK) ON a.id=b.code
	LEFT JOIN dbo.b_employe c ON b.emp_id=c.id
	WHERE a.depot_id=@depot_id
	AND CONVERT(VARCHAR(10),a.sure_date,126)=CONVERT(VARCHAR(10),@cr_date,126)    
    AND a.sure>0        
	GROUP BY b.emp_id,c.code,c.name
) a
LEFT JOIN
(
	SELECT a.emp_id,a.m_sums 
	FROM s_depotsaleplandayemp a
	WHERE a.depot_id=@depot_id
	AND CONVERT(VARCHAR(10),a.sale_date,126)=CONVERT(VARCHAR(10),@cr_date,126)
) b ON a.emp_id=b.emp_id");

            pt.Sql = strSql.ToString();
            // Pages ordered by sales amount, highest first.
            pt.PrimaryKey = "re_sums desc";

            return db.PageQuery(pt, new
            {
                depot_id = depot_id,
                cr_date = cr_date
            });
        }

        /// <summary>
        /// Same report as QueryEmpAchievList, but it credits employees from u_retailemp amounts
        /// (b.sums) instead of retail lines. It therefore has no piece, discount, join-rate or
        /// piece-price columns.
        /// </summary>
        public DbPageTable QueryEmpAchievListByBill(DbFactory db, DbPageTable pt, string depot_id, string cr_date)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();

            // reach_rate is cast to NUMERIC(18,6); for example, 1500 against a 2000 target gives
            // 0.750000.
            strSql.AppendLine(@"SELECT a.emp_id,a.code AS emp_code,a.name AS emp_name,b.m_sums,a.spsums AS re_sums,
CAST(CASE ISNULL(b.m_sums,0) WHEN 0 THEN 0 ELSE a.spsums/b.m_sums END AS NUMERIC(18,6)) AS reach_rate,
a.stroke_number, --【销售笔数】
ISNULL(CASE ISNULL(a.stroke_number,0) WHEN 0 THEN 0 ELSE CAST(CAST(a.spsums AS NUMERIC(18,6))/a.stroke_number AS NUMERIC(18,2)) END ,0) AS k_price --【客单价】
FROM (
	SELECT b.emp_id,c.code,c.name,SUM(b.sums) AS spsums,COUNT(DISTINCT a.id) AS stroke_number
	FROM u_retail a (NOLOCK)
	LEFT JOIN dbo.u_retailemp b (NOLOCK) ON a.id=b.code
	LEFT JOIN dbo.b_employe c ON b.emp_id=c.id
	WHERE a.depot_id=@depot_id
	AND CONVERT(VARCHAR(10),a.sure_date,126)=CONVERT(VARCHAR(10),@cr_date,126)       
    AND a.sure>0     
	GROUP BY b.emp_id,c.code,c.name
) a
LEFT JOIN
(
	SELECT a.emp_id,a.m_sums 
	FROM s_depotsaleplandayemp a
	WHERE a.depot_id=@depot_id
	AND CONVERT(VARCHAR(10),a.sale_date,126)=CONVERT(VARCHAR(10),@cr_date,126)
) b ON a.emp_id=b.emp_id");

            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "re_sums desc";

            return db.PageQuery(pt, new
            {
                depot_id = depot_id,
                cr_date = cr_date
            });
        }

        /// <summary>
        /// Checks a table name before it is concatenated into SQL text. Only word characters, '#',
        /// '.', '[' and ']' are allowed, so spaces, quotes, semicolons or dashes throw
        /// ArgumentException.
        /// </summary>
        private static void CheckTableName(string temp)
        {
            // In .NET, \w also matches underscore and Unicode letters and digits, so names like
            // #tmp_1 or [dbo].[x] pass.
            if (temp != null && !Regex.IsMatch(temp, @"^[#\w\.\[\]]*$"))
            {
                throw new ArgumentException("Invalid table name.", "temp");
            }
        }

        /// <summary>
        /// Writes a per-category (st_type) breakdown of one store's confirmed sales for one day
        /// into the table named by temp, which QueryRetailAnalyList then pages. Because temp is
        /// spliced into the SQL, the name check runs first.
        /// </summary>
        public void InsertRetailAnalyListTemp(DbBase db, string temp, string depot_id, string cr_date, decimal retail_sums)
        {
            CheckTableName(temp);

            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            // @retail_sums is the day's total s_price × nums. sums_tate is each category's share
            // in percent at 0.1 resolution, and reach_rate is pieces sold over current stock
            // k_num, also in percent. xuhao numbers the rows by share, largest first. For example,
            // shares of 33.3, 33.3 and 33.3 total 99.9, so the UPDATE adds the remaining 0.1 to
            // row 1, making the total 100.0. SELECT INTO creates the target table and fails if it
            // already exists.
            strSql.AppendLine(@"
DECLARE @retail_sums DECIMAL(18,6)
SELECT @retail_sums = SUM(b.s_price * b.nums)
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
WHERE a.depot_id = @depot_id
AND CONVERT(VARCHAR(10),a.sure_date,126) = CONVERT(VARCHAR(10),@cr_date,126)
AND a.sure > 0

IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT ROW_NUMBER() OVER(ORDER BY CASE ISNULL(@retail_sums,0) WHEN 0 THEN 0 ELSE CONVERT(NUMERIC(18,3),ROUND((SUM(a.re_sums)+0.0)/@retail_sums,3))*100 END DESC) AS xuhao,e.st_type,SUM(a.re_nums) AS re_nums,SUM(a.re_sums) AS re_sums,ISNULL(SUM(b.k_num),0) AS k_num,CASE ISNULL(SUM(b.k_num),0) WHEN 0 THEN 0 ELSE CONVERT(NUMERIC(18,3),ROUND((SUM(a.re_nums)+0.0)/SUM(b.k_num),3))*100 END AS reach_rate,CASE ISNULL(@retail_sums,0) WHEN 0 THEN 0 ELSE CONVERT(NUMERIC(18,3),ROUND((SUM(a.re_sums)+0.0)/@retail_sums,3))*100 END AS sums_tate
INTO #temp
FROM 
(
	SELECT a.depot_id,b.clothing_id,SUM(b.nums) re_nums,SUM(b.nums*b.s_price) AS re_sums
	FROM dbo.u_retail a (NOLOCK)
	INNER JOIN dbo.u_retailsub b (NOLOCK) ON a.id=b.code
	WHERE a.depot_id=@depot_id
	AND CONVERT(VARCHAR(10),a.sure_date,126)=CONVERT(VARCHAR(10),@cr_date,126)
	AND a.sure>0
	GROUP BY a.depot_id,b.clothing_id
) a
LEFT JOIN
(
	SELECT a.depot_id,a.clothing_id,SUM(a.k_num) k_num
	FROM dbo.b_stock a(nolock)
	WHERE a.depot_id=@depot_id
	GROUP BY a.depot_id,a.clothing_id 
) b ON b.clothing_id = a.clothing_id
INNER JOIN dbo.b_clothing d ON d.id=a.clothing_id
INNER JOIN dbo.b_style e ON e.id=d.style_id
GROUP BY e.st_type

UPDATE #temp SET sums_tate = sums_tate + (SELECT 100 - SUM(sums_tate) FROM #temp)
WHERE xuhao = 1

select * 
INTO " + temp + @" 
from #temp");
            ((DbFactory)db).Execute(strSql.ToString(), new { depot_id = depot_id, cr_date = cr_date });
        }

        /// <summary>
        /// Pages the table that InsertRetailAnalyListTemp filled, sorted by st_type. A # name is
        /// visible only on the connection that created it, so both calls need the same session. The
        /// query takes no parameters.
        /// </summary>
        public DbPageTable QueryRetailAnalyList(DbFactory db, DbPageTable pt, string temp)
        {
            CheckTableName(temp);

            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            strSql.AppendLine("select * from " + temp);

            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "st_type";

            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// 分页查询热销款榜
        /// </summary>
        /// <param name="db">连接数据库</param>
        /// <param name="pt">列表模型</param>
        /// <param name="depot_id">门店id</param>
        /// <param name="cr_date">制单日期</param>
        /// <returns>返回分页列表</returns>
        public DbPageTable QuerySalableRankList(DbFactory db, DbPageTable pt, string depot_id, string cr_date)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            // Groups one store's confirmed sales for the day by category, style, color and size.
            // The inner joins keep only items that have style, color and size rows. RANK lets ties
            // share a rank and skips the following ones; for example, pieces sold of 9, 7, 7 and 4
            // rank 1, 2, 2 and 4.
            strSql.AppendLine(@"SELECT a.st_type,a.styleid,a.style_name,a.colorid,a.color_name,a.sizeid,a.nums,a.sums,RANK() OVER(ORDER BY nums DESC) AS [rank] FROM 
(
    SELECT d.st_type,d.styleid,MAX(d.s_name) AS style_name,e.colorid,MAX(e.colorname) AS color_name,c.sizeid,SUM(b.nums) AS nums,ISNULL(CAST(SUM(b.s_price * b.nums) AS NUMERIC(18,2)),0) AS sums
    FROM dbo.u_retail a (NOLOCK)
    INNER JOIN dbo.u_retailsub b (NOLOCK) ON a.id=b.code
    INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
    INNER JOIN dbo.b_style d ON d.id=c.style_id
    INNER JOIN dbo.b_color e ON e.id=c.color_id
    INNER JOIN dbo.b_size f ON f.id=c.size_id
    WHERE a.depot_id=@depot_id
    AND CONVERT(VARCHAR(10),a.sure_date,126)=CONVERT(VARCHAR(10),@cr_date,126)
    AND a.sure>0
    GROUP BY d.st_type,d.styleid,e.colorid,c.sizeid
) a");
            pt.Sql = strSql.ToString();
            // Rank first, then category and style, to break ties.
            pt.PrimaryKey = "[rank],st_type,styleid";

            return db.PageQuery(pt, new
            {
                depot_id = depot_id,
                cr_date = cr_date

            });
        }

        public DbObject GetReturnRecord(DbFactory db, string depot_id, string cr_date)
        {
            // Splits the day's confirmed lines into sales (nums > 0) and returns (nums < 0),
            // negating returns so out_nums and out_sums are positive. Each kind goes into its own
            // temp row and the GROUP BY adds them. pin_sums is sales minus returns, and
            // re_out_rate is returns over sales rounded to 4 places. For example, sales of 1000
            // and returns of -150 give out_sums 150, pin_sums 850 and re_out_rate 0.1500. Without
            // matching lines, no row comes back.
            string strSql = @"IF OBJECT_ID('tempdb..#temp_retail')<>0 drop table #temp_retail
create table #temp_retail
(
depot_id varchar(39),
re_nums int ,
re_sums NUMERIC(18, 2),
out_nums int,
out_sums NUMERIC(18, 2)
)
INSERT INTO #temp_retail(depot_id,re_nums,re_sums,out_nums,out_sums)
SELECT a.depot_id,SUM(b.nums) AS re_nums,SUM(b.nums*b.s_price) AS re_sums,0,0
FROM dbo.u_retail a (NOLOCK)
INNER JOIN dbo.u_retailsub b (NOLOCK) ON a.id=b.code
WHERE a.depot_id=@depot_id AND b.nums>0
AND CONVERT(VARCHAR(10),a.sure_date,126)=CONVERT(VARCHAR(10),@cr_date,126)
AND a.sure>0
GROUP BY a.depot_id

INSERT INTO #temp_retail(depot_id,re_nums,re_sums,out_nums,out_sums)
SELECT a.depot_id,0,0,-SUM(b.nums) AS out_nums,-SUM(b.nums*b.s_price) AS out_sums
FROM dbo.u_retail a (NOLOCK)
INNER JOIN dbo.u_retailsub b (NOLOCK) ON a.id=b.code
WHERE a.depot_id=@depot_id AND b.nums<0
AND CONVERT(VARCHAR(10),a.sure_date,126)=CONVERT(VARCHAR(10),@cr_date,126)
AND a.sure>0
GROUP BY a.depot_id

select a.depot_id,sum(a.re_nums) as re_nums,sum(a.re_sums) as re_sums,sum(a.out_nums) as out_nums,sum(a.out_sums) as out_sums,sum(a.re_sums-a.out_sums) AS pin_sums,
CASE ISNULL(SUM(a.re_sums),0) WHEN 0 THEN 0 ELSE CONVERT(NUMERIC(18,4),ROUND(SUM(a.out_sums)/SUM(a.re_sums),4)) END AS re_out_rate
from #temp_retail a
group by a.depot_id";
            return db.QueryItem(strSql, new { depot_id = depot_id, cr_date = cr_date });
        }

        /// <summary>
        /// Refreshes payment totals for an existing closing. The day is read from that closing's
        /// cr_date by subquery. Sales are summed per method over the store's confirmed bills of
        /// that day. MERGE inserts missing (code, skfs_id) rows, filling only id, code, skfs_id and
        /// sys_sums, or overwrites sys_sums on existing ones.
        /// </summary>
        public void doCalcDayKnotSkfs(DbFactory db, string id, string depot_id)
        {
            string strSql = @"
MERGE u_depotknot_skfs AS a
USING
(
	SELECT dbo.func_newid() as id,@id AS code,c.id AS skfs_id,sum(b.sums) as sums
	FROM dbo.u_retail a (NOLOCK)
	INNER JOIN dbo.u_retailskfs b (NOLOCK) ON a.id=b.code
	INNER JOIN b_looksub c ON c.id=b.skfs_id
	WHERE CONVERT(VARCHAR(10),a.sure_date,126)=CONVERT(VARCHAR(10),(select cr_date from dbo.u_depotknot WHERE id=@id),126)
	AND a.depot_id=@depot_id and sure>0
	GROUP BY c.id
) AS b ON a.code=b.code AND b.skfs_id=a.skfs_id
WHEN NOT MATCHED THEN INSERT(id,code,skfs_id,sys_sums) 
     VALUES(b.id,b.code,b.skfs_id,b.sums)
WHEN MATCHED THEN UPDATE SET sys_sums=b.sums;";

            db.Execute(strSql, new { id = id, depot_id = depot_id });
        }

        public void PayDayKnotSkfsSave(DbFactory db, object data, object @where)
        {
            // Updates the payment detail rows that match where with the values in data.
            db.Update("u_depotknot_skfs", data, @where);
        }

        public void PayDayKnotBrandSave(DbFactory db, object data, object @where)
        {
            // Updates the brand detail rows that match where with the values in data.
            db.Update("u_depotknot_brand", data, @where);
        }

        public void PayDayKnotSave(DbFactory db, object data, object @where)
        {
            // Updates the closing rows that match where with the values in data.
            db.Update("u_depotknot", data, @where);
        }

        public DbArray GetDepotDayKnotPaySkfs(DbBase db, string id, CloudParamEntity p)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            // Lists a closing's payment rows. sums is the system total and enter_sums the entered
            // total, with NULL read as 0. cy_sums is their difference at 2 decimals, so 500
            // against 480 gives 20.00. Only entries in lookup code '2001' other than lookid '2008'
            // appear, sorted by showorder, then lookid.
            strSql.AppendLine(@"
SELECT b.id,c.name,ISNULL(b.sys_sums,0) AS sums,ISNULL(b.sure_sums,0) AS enter_sums,
	   CAST(ISNULL(b.sys_sums,0) - ISNULL(b.sure_sums,0) AS NUMERIC(18,2)) AS cy_sums,b.comment,c.showorder,c.lookid AS code
FROM dbo.u_depotknot AS a
INNER JOIN dbo.u_depotknot_skfs AS b ON a.id = b.code
INNER JOIN dbo.b_looksub AS c ON c.id = b.skfs_id
WHERE a.id = @id
AND c.code = '2001' AND c.lookid != '2008'
ORDER BY c.showorder,c.lookid");

            return ((DbFactory)db).Query(strSql.ToString(), new { id = id });
        }

        public void delDayKnotSkfs(DbFactory db, string id, string depot_id)
        {
            // Deletes a closing's payment rows that have nothing entered and whose method had no
            // sales that day or summed to zero. A row with a nonzero sure_sums stays even after
            // its sales disappear.
            string strSql = @"DELETE t1 FROM u_depotknot_skfs t1
LEFT JOIN (
	SELECT @id AS code,c.id AS skfs_id,sum(b.sums) as sums
	FROM dbo.u_retail a (NOLOCK)
	INNER JOIN dbo.u_retailskfs b (NOLOCK) ON a.id=b.code
	INNER JOIN b_looksub c ON c.id=b.skfs_id
	WHERE CONVERT(VARCHAR(10),a.sure_date,126)=CONVERT(VARCHAR(10),(select cr_date from dbo.u_depotknot WHERE id=@id),126)
	AND a.depot_id=@depot_id and sure>0
	GROUP BY c.id
) AS t2 ON t1.code=t2.code AND t1.skfs_id=t2.skfs_id
WHERE t1.code=@id AND (t2.code IS NULL OR ISNULL(t2.sums,0) = 0) AND ISNULL(t1.sure_sums,0) = 0";
            db.Execute(strSql, new { id = id, depot_id = depot_id });
        }

        public void doCalcDayKnotAllSkfs(DbBase db, string id, string depot_id)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();

            // Seeds #temp with a zero row for every active method in view_skfs2 except lookid
            // '2008', then adds one row per payment record of the day. Grouping by skfs_id sums
            // them, so every seeded method gets a merged row even with no sales. Methods from
            // sales are not limited to the view. MAX(code) only carries @id, which is the same in
            // every row.
            strSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
CREATE TABLE #temp
(
	code BIGINT ,
	skfs_id BIGINT ,
	sums NUMERIC(18,6)
)

INSERT INTO #temp(code,skfs_id,sums)
SELECT @id AS code,a.id AS skfs_id,0 as sums
FROM dbo.view_skfs2 AS a
WHERE states > 0
AND a.lookid != '2008'

INSERT INTO #temp(code,skfs_id,sums)
SELECT @id AS code,c.id AS skfs_id,b.sums
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.u_retailskfs AS b (NOLOCK) ON a.id = b.code
INNER JOIN b_looksub AS c ON c.id = b.skfs_id
WHERE CONVERT(VARCHAR(10),a.sure_date,126) = CONVERT(VARCHAR(10),(SELECT cr_date FROM dbo.u_depotknot WHERE id = @id), 126)
AND a.depot_id = @depot_id 
AND sure > 0

MERGE u_depotknot_skfs AS a
USING
(
	SELECT dbo.func_newid() AS id,MAX(code) AS code,skfs_id,SUM(sums) AS sums
    FROM #temp
    GROUP BY skfs_id
) AS b ON a.code = b.code AND b.skfs_id=a.skfs_id
WHEN NOT MATCHED THEN INSERT(id,code,skfs_id,sys_sums) 
     VALUES(b.id,b.code,b.skfs_id,b.sums)
WHEN MATCHED THEN UPDATE SET sys_sums = b.sums;");

            ((DbFactory)db).Execute(strSql.ToString(), new { id = id, depot_id = depot_id });
        }

        /// <summary>
        /// Drops payment rows that have neither a system nor an entered amount, such as the zero
        /// rows doCalcDayKnotAllSkfs seeds for methods that sold nothing.
        /// </summary>
        public void DeleteSkfsInZero(DbBase db, string id)
        {
            ((DbFactory)db).Execute(@"DELETE a FROM dbo.u_depotknot_skfs AS a WHERE ISNULL(a.sys_sums,0) = 0 AND ISNULL(a.sure_sums,0) = 0 AND a.code = @id", new { id = id });
        }

        public DbArray GetDepotDayKnotPayBrand(DbBase db, string id, CloudParamEntity p)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            // Same listing as the payment version, but for brand rows in lookup code '1000' whose
            // names are outside the fixed exclusion list.
            strSql.AppendLine(@"
SELECT b.id,c.name,ISNULL(b.sys_sums,0) AS sums,ISNULL(b.sure_sums,0) AS enter_sums,
	   CAST(ISNULL(b.sys_sums,0) - ISNULL(b.sure_sums,0) AS NUMERIC(18,2)) AS cy_sums,b.comment,c.showorder,c.lookid AS code
FROM dbo.u_depotknot AS a
INNER JOIN dbo.u_depotknot_brand AS b ON a.id = b.code
INNER JOIN (
	select t1.id,t1.name,t1.showorder,t1.lookid
	from dbo.b_looksub AS t1 
	where t1.code = '1000' 
	AND t1.name not in ('男装品牌','女装品牌','童装品牌','鞋子品牌','家居品牌','饰品品牌','衣购思')
) AS c ON c.id = b.brand_id
WHERE a.id = @id
ORDER BY c.showorder,c.lookid");

            return ((DbFactory)db).Query(strSql.ToString(), new { id = id });
        }

        public void delDayKnotBrand(DbFactory db, string id, string depot_id)
        {
            // Deletes a closing's brand rows that have nothing entered and either have no retail
            // line for that day or join a line whose amount is zero. t2 holds one row per retail
            // line, not one per brand.
            string strSql = @"DELETE t1 FROM u_depotknot_brand t1
LEFT JOIN (
    SELECT @id AS code,d.brand_id,b.s_price * b.nums AS sums
    FROM dbo.u_retail AS a (NOLOCK)
    INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c (NOLOCK) ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d (NOLOCK) ON c.style_id = d.id
    WHERE CONVERT(VARCHAR(10),a.sure_date,126) = CONVERT(VARCHAR(10),(SELECT cr_date FROM dbo.u_depotknot WHERE id = @id), 126)
    AND a.depot_id = @depot_id
    AND sure > 0
) AS t2 ON t1.code=t2.code AND t1.brand_id=t2.brand_id
WHERE t1.code=@id AND (t2.code IS NULL OR ISNULL(t2.sums,0) = 0) AND ISNULL(t1.sure_sums,0) = 0";
            db.Execute(strSql, new { id = id, depot_id = depot_id });
        }

        public void doCalcDayKnotAllBrand(DbBase db, string id, string depot_id)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();

            // Seeds a zero row for every brand in lookup code '1000' outside the exclusion list.
            // It then adds one row per retail line of the day, and the join to #temp limits these
            // to seeded brands, so each eligible brand is merged even without sales. For example,
            // lines of 2 × 80 and 1 × 40 for one brand merge as sys_sums 200.
            strSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
CREATE TABLE #temp
(
	code BIGINT ,
	brand_id BIGINT ,
	sums NUMERIC(18,6)
)

INSERT INTO #temp(code,brand_id,sums)
SELECT @id AS code,a.id AS brand_id,0 AS sums
FROM dbo.b_looksub AS a
WHERE a.code = '1000'
AND a.name NOT IN ('男装品牌','女装品牌','童装品牌','鞋子品牌','家居品牌','饰品品牌','衣购思')

INSERT INTO #temp(code,brand_id,sums)
SELECT @id AS code,d.brand_id,b.s_price * b.nums AS sums
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN dbo.b_clothing AS c (NOLOCK) ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d (NOLOCK) ON c.style_id = d.id
INNER JOIN #temp AS e ON d.brand_id = e.brand_id
WHERE CONVERT(VARCHAR(10),a.sure_date,126) = CONVERT(VARCHAR(10),(SELECT cr_date FROM dbo.u_depotknot WHERE id = @id), 126)
AND a.depot_id = @depot_id
AND sure > 0

MERGE dbo.u_depotknot_brand AS a
USING
(
	SELECT dbo.func_newid() AS id,MAX(code) AS code,brand_id,SUM(sums) AS sums
    FROM #temp
    GROUP BY brand_id
) AS b ON a.code = b.code AND b.brand_id = a.brand_id
WHEN NOT MATCHED THEN INSERT(id,code,brand_id,sys_sums) 
     VALUES(b.id,b.code,b.brand_id,b.sums)
WHEN MATCHED THEN UPDATE SET sys_sums = b.sums;");

            ((DbFactory)db).Execute(strSql.ToString(), new { id = id, depot_id = depot_id });
        }

        /// <summary>
        /// Drops brand rows that are zero in both sys_sums and sure_sums, such as seeded brands
        /// that neither sold nor had amounts entered.
        /// </summary>
        public void DeleteBrandInZero(DbBase db, string id)
        {
            ((DbFactory)db).Execute(@"DELETE a FROM dbo.u_depotknot_brand AS a WHERE ISNULL(a.sys_sums,0) = 0 AND ISNULL(a.sure_sums,0) = 0 AND a.code = @id", new { id = id });
        }
    }
}

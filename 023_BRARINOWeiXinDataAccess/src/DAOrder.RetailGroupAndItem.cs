/*
 * Reads wholesale order data by building T-SQL text and running it through the DbBase query
 * helpers. GetWholeSaleOrderInfoByGroup filters orders into an id list, totals quantity and amount
 * per style, and writes the result into the table named by temp_main before paging over it.
 * GetWholeSaleOrderBySummeryBySub then totals that same table, so it gives figures only after the
 * grouping call has filled it. The other methods each load one order by id: its header with
 * customer balances and payment split, its lines, its write-off rows and its voucher.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {
        /// <summary>
        /// Returns a single total row over the table that GetWholeSaleOrderInfoByGroup filled. The
        /// customer_name column holds count(1), which is the number of style rows in that table,
        /// not a count of customers.
        /// </summary>
        public DbArray GetWholeSaleOrderBySummeryBySub(DbBase db, string temp_main)
        {
            StringBuilder s1 = new StringBuilder();
            s1.AppendLine(@"
SELECT '合计' AS xuhao,
       count(1) AS customer_name,
       SUM(nums) AS nums,
       SUM(spsums) AS spsums
FROM " + temp_main + " AS a");
            // The table name is joined into the text, so the query needs no parameters.
            return db.Query(s1.ToString(), new { });
        }
        /// <summary>
        /// Runs in three stages inside one batch: matching order ids go into #temp_id, per-style
        /// totals into #temp_summery, and the style details into temp_main. It then pages over
        /// temp_main. The filter keys in filterData decide which WHERE clauses are appended, and
        /// every parameter they use is passed in the single call below.
        /// </summary>
        public DbPageTable GetWholeSaleOrderInfoByGroup(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type,string temp_main,string image_url,int by_editdis)
        {
            StringBuilder s1 = new StringBuilder();
            DbObject filterData = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
            bool filter_cr_date = false;
            // When the depot parameter P1021 is positive, the date window is always applied. Its
            // lower bound is never older than P1021 - 1 days before today, even if the caller asks
            // for an earlier begin date.
            DbObject parm = JsonHelper.JsonToDbObject(this.Getparms(db, p.Depot_Id).GetString("paramjson"));
            if (parm.GetInt32("P1021") > 0)
            {
                // Caps the look-back at (current year - 1900) * 365 days. For example, P1021 = 90
                // gives limit_day = 89, so the window starts 89 days before today. A very large
                // P1021 is cut down to that year-based count instead.
                int limit_day = ((DateTime.Now.Year - 1900) * 365 > parm.GetInt32("P1021") - 1) ? parm.GetInt32("P1021") - 1 : (DateTime.Now.Year - 1900) * 365;
                // @filter_start_begdate is today minus limit_day, clamped to 1900-01-01 if DATEADD
                // lands earlier. Both bounds are kept as yyyy-MM-dd strings, so the later
                // comparisons with @filter_begdate work on text order.
                s1.AppendLine($@"
DECLARE @filter_start_begdate VARCHAR(10),@filter_end_enddate VARCHAR(10);
SET @filter_start_begdate = CONVERT(VARCHAR(10), (SELECT CASE WHEN DATEDIFF(DAY, CONVERT(VARCHAR(10), '1900-01-01', 126), DATEADD(DAY, -{limit_day},  GETDATE())) < 0 THEN CONVERT(VARCHAR(10),CONVERT(VARCHAR(10), '1900-01-01', 126), 126) ELSE DATEADD(DAY, -{limit_day}, GETDATE()) END), 126)
SET @filter_end_enddate = CONVERT(VARCHAR(10), @filter_enddate, 126);");
                filter_cr_date = true;
            }
            // Collects only order ids of the requested d_type. The conditions appended after this
            // point all extend this WHERE clause until the next statement begins.
            s1.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id
INTO #temp_id
FROM dbo.u_order AS a (NOLOCK)
WHERE a.d_type = @d_type");
            // With the cap active, a date filter is added even when no date key was sent. It uses
            // set_date by default and sure_date only for filter_sure_date, and in that case it
            // also requires a.sure > 0. The lower bound is the later of the caller's begin date
            // and the cap.
            if (filter_cr_date) {
                if (filterData.ContainsKey("filter_cr_date"))
                {
                    s1.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else if(filterData.ContainsKey("filter_sure_date"))
                {
                    s1.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else
                {
                    s1.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
            }

            if (by_editdis==0){
                s1.AppendLine("AND a.depot_id = @filter_sys_depot_id");
            }
            else
            {
                s1.AppendLine("AND a.depot_id = @filter_sys_depot_id");
            }

            // The remaining optional filters apply only when filterData was sent. A filter_states
            // value of "0" keeps unconfirmed orders and "2" keeps confirmed ones. Any other value
            // adds no state filter.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (filterData.ContainsKey("filter_states"))
                {
                    if (filterData.GetString("filter_states") == "0")
                    {
                        s1.AppendLine("AND a.sure = 0");
                    }
                    else if (filterData.GetString("filter_states") == "2")
                    {
                        s1.AppendLine("AND a.sure > 0");
                    }
                }

                // Without the cap, a date window is added only if the caller sent filter_cr_date
                // or filter_sure_date. The caller's begin and end dates are then used as given.
                if (!filter_cr_date)
                {
                    if (filterData.ContainsKey("filter_cr_date"))
                    {
                        s1.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                    else if (filterData.ContainsKey("filter_sure_date"))
                    {
                        s1.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                }

                // Employee and style filters use EXISTS over the detail tables. An order with
                // several matching lines is therefore kept once in #temp_id.
                if (filterData.ContainsKey("emp_id"))
                {
                    s1.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_orderemp AS t1 (NOLOCK) WHERE t1.emp_id = @filter_emp_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }
                if (filterData.ContainsKey("style_id"))
                {
                    s1.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_ordersub AS t1 (NOLOCK) INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }
                if (filterData.ContainsKey("customer_id"))
                {
                    s1.AppendLine("AND a.customer_id = @filter_customer_id");
                }
            }
            // Totals are per style across all matched orders: nums is the sum of line quantities,
            // and spsums is the sum of nums * s_price. For example, lines of 3 × 50 and 2 × 50 for
            // one style give nums 5 and spsums 250.
            s1.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT CAST(cloth.style_id AS VARCHAR(50)) AS style_id,SUM(b.nums) AS nums,SUM(b.nums * b.s_price) AS spsums
INTO #temp_summery
FROM dbo.u_order AS a (NOLOCK)
INNER JOIN dbo.u_ordersub AS b (NOLOCK) ON a.id = b.code
INNER JOIN dbo.b_clothing AS cloth (NOLOCK) ON b.clothing_id = cloth.id
LEFT JOIN dbo.h_customer AS c (NOLOCK) ON a.customer_id = c.id
INNER JOIN dbo.b_depot AS d (NOLOCK) ON a.depot_id = d.id
LEFT JOIN dbo.b_employe AS e (NOLOCK) ON a.vip_emp_id = e.id
INNER JOIN #temp_id AS t ON a.id = t.id
WHERE 1 = 1");
            // The keyword search is applied at the summary stage because it needs the customer and
            // employee joins. Both of those are LEFT JOINs, so a missing customer or employee can
            // still match on boxid.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (filterData.ContainsKey("filter_keywords"))
                {
                    s1.AppendLine(@"
AND (c.name like '%'+@filter_search_text+'%' 
OR e.code LIKE '%'+@filter_search_text+'%' 
OR e.name LIKE '%'+@filter_search_text+'%' 
OR a.boxid LIKE '%'+@filter_search_text+'%' )");
                }
            }
            s1.AppendLine("GROUP BY cloth.style_id");
            // The image path is the image_url argument followed by the style's own path. A style
            // with an empty or NULL path gets NULL, and a NULL base yields just the style's path.
            s1.AppendLine(@"


SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id,c.styleid,c.s_name AS style_name,
       CASE WHEN ISNULL(c.image_url,'')!='' THEN ISNULL(@image_url,'')+c.image_url ELSE null END AS image_url,f.name AS st_brand,c.jy_price,
       a.nums,a.spsums
INTO " + temp_main + @"
FROM #temp_summery AS a
INNER JOIN dbo.b_style AS c (NOLOCK) ON a.style_id = c.id
LEFT JOIN dbo.b_looksub AS f (NOLOCK) ON c.brand_id = f.id
WHERE 1 = 1");
            // The style filter is repeated here against b_style, so only the chosen style's row
            // reaches temp_main.
            if (filterData.ContainsKey("style_id"))
            {
                s1.AppendLine("AND c.id = @filter_style_id");
            }
            // Missing dates default to 1900-01-01 for the start and today for the end, both as
            // yyyy-MM-dd. This call only builds the temp tables; the rows the caller receives come
            // from the page query below.
            db.Query(s1.ToString(), new { d_type, filter_sys_depot_id = p.Depot_Id, filter_customer_id = filterData.GetString("customer_id"), filter_style_id = filterData.GetString("style_id"), filter_emp_id = filterData.GetString("emp_id"), filter_states = filterData.GetString("filter_states"), filter_begdate = string.IsNullOrWhiteSpace(filterData.GetString("filter_begdate")) ? "1900-01-01" : filterData.GetString("filter_begdate"), filter_enddate = string.IsNullOrWhiteSpace(filterData.GetString("filter_enddate")) ? DateTime.Now.ToString("yyyy-MM-dd") : filterData.GetString("filter_enddate"), filter_search_text = filterData.GetString("filter_keywords"), image_url });
            StringBuilder s2 = new StringBuilder();
            s2.AppendLine("SELECT * FROM " + temp_main + "");
            pt.Sql = s2.ToString();
            // Pages are ordered by the style code, descending.
            pt.PrimaryKey = "styleid DESC";
            return db.PageQuery(pt, new { });
        }
        /// <summary>
        /// Builds one header row for the order in #temp and fills it in steps: the main order, line
        /// totals, sales clerk, the customer's exclusive guide and depot, account balances, payment
        /// split and write-off figures. Each UPDATE uses an INNER JOIN, so a step with no source
        /// rows leaves its columns NULL.
        /// </summary>
        public DbObject GetWholeSaleRetailMainById(DbBase db, string id,string depot_id,bool P1022024)
        {
            StringBuilder s = new StringBuilder();
            // states maps ov_sure = 1 to 3, then sure = 1 to 2, and sure = 0 to 0. Any other sure
            // value leaves states NULL. ref_order is 1 when cz_id points to an order of d_type 17.
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
CREATE TABLE #temp
(
   id VARCHAR(100),
   states INT,
   set_date DATETIME,
   boxid VARCHAR(200),
   selltype VARCHAR(200),
   customer_id VARCHAR(200),
   customer_mobtel VARCHAR(200),
   customer_name VARCHAR(200),
   employe_id VARCHAR(200),
   employe_name VARCHAR(200),
   exc_employeid VARCHAR(200),
   exc_employe_name VARCHAR(200),
   exc_depotid VARCHAR(200),
   exc_depot_name VARCHAR(200),
   comment VARCHAR(500),
   znums INT,
   spsums NUMERIC(18,6),
   ye_sums NUMERIC(18,6),
   ky_ye_sums NUMERIC(18,6),
   wx_sums NUMERIC(18,6),
   xj_sums NUMERIC(18,6),
   zfb_sums NUMERIC(18,6),
   sk_sums NUMERIC(18,6),
   hk_sums NUMERIC(18,6),
   hx_sums NUMERIC(18,6),
   hxdpt_type INT,
   yhq_sums NUMERIC(18,6),
   yhsums NUMERIC(18,6),
   sub_id VARCHAR(50),
   by_exp_sell_depot INT,
   occupy_sums NUMERIC(18,6),
   use_occupy_sums NUMERIC(18,6),
   freeze_sums NUMERIC(18,6),
   credit_sums NUMERIC(18,6),
   ref_order_id BIGINT,
   ref_order INT
)
   
--主数据
INSERT #temp(id,states,set_date,customer_id,customer_name,comment,yhsums,boxid,selltype,customer_mobtel,by_exp_sell_depot,use_occupy_sums,ref_order_id,ref_order)
SELECT a.id,
       CASE WHEN ISNULL(a.ov_sure ,0) = 1 THEN 3
            WHEN ISNULL(a.sure ,0) = 1 THEN 2
            WHEN ISNULL(a.sure ,0) = 0 THEN 0 
        END AS states,
      a.set_date,a.customer_id,b.name,a.comment,a.yhsums,a.boxid,a.selltype,b.mobtel,ISNULL(b.by_exp_sell_depot, 0) AS by_exp_sell_depot,
      ISNULL(a.use_occupy_sums, 0) AS use_occupy_sums,
	  i.id AS ref_order_id,
	  CASE WHEN ISNULL(i.id, '') != '' THEN 1 ELSE 0 END AS ref_order
FROM dbo.u_order AS a
INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
LEFT JOIN u_order AS i ON a.cz_id = i.id AND i.d_type = 17
WHERE a.id = @id

--明细
UPDATE a SET a.znums = b.znums,a.spsums = b.spsums
FROM #temp AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.nums) AS znums,SUM(t1.s_price * t1.nums) AS spsums
    FROM dbo.u_ordersub AS t1
    WHERE t1.code = @id
    GROUP BY t1.code
) AS b ON a.id = b.code

--店员
UPDATE a SET a.employe_id = b.emp_id,a.employe_name = b.employe_name
FROM #temp AS a
INNER JOIN (
    SELECT t1.code,MAX(t1.emp_id) AS emp_id,MAX(t2.name) AS employe_name
    FROM dbo.u_orderemp AS t1
    INNER JOIN dbo.b_employe AS t2 ON t1.emp_id = t2.id
    WHERE t1.code = @id
    GROUP BY t1.code
) AS b ON a.id = b.code

--专属导购门店
UPDATE k1 SET k1.exc_employeid = k2.exc_employeid,k1.exc_employe_name = k2.exc_employe_name,k1.exc_depotid = k2.exc_depotid,k1.exc_depot_name = k2.exc_depot_name
FROM #temp AS k1
INNER JOIN (
    SELECT a.id AS customer_id,b.code AS exc_employeid,b.name AS exc_employe_name,
           c.depotid AS exc_depotid,c.s_name AS exc_depot_name
    FROM dbo.h_customer AS a
    INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id
    INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
) AS k2 ON k1.customer_id = k2.customer_id");
            // The balance is the sum of account balances, minus occupied-but-unused funds, minus
            // the customer's freeze. ky_ye_sums adds credit on top. For example, balance 1000,
            // occupy 300, used 100, freeze 50 and credit 200 give occupy_sums 200, ye_sums 750 and
            // ky_ye_sums 950. MAX is used on the customer columns because they repeat on each
            // account row. With P1022024 set, only accounts of depot_id are counted.
            s.AppendLine($@"    
--计算结余 = 余额-占用-冻结+信誉
--计算结余 = 余额-占用-冻结 20250901修改。不包含信誉额度
UPDATE k1 SET k1.ye_sums = k2.ye_sums,k1.ky_ye_sums = k2.ky_ye_sums,k1.occupy_sums = k2.occupy_sums,k1.freeze_sums = k2.freeze_sums,k1.credit_sums = k2.credit_sums
FROM #temp AS k1 
INNER JOIN (
    SELECT a.customer_id,SUM(ISNULL(a.balance, 0)) - (SUM(ISNULL(a.occupy_sums, 0)) - SUM(ISNULL(a.use_occupy_sums, 0))) - MAX(ISNULL(c.freeze_sums, 0)) AS ye_sums,
           SUM(ISNULL(a.balance, 0)) - (SUM(ISNULL(a.occupy_sums, 0)) - SUM(ISNULL(a.use_occupy_sums, 0))) - MAX(ISNULL(c.freeze_sums, 0)) + MAX(ISNULL(c.credit_sums, 0)) AS ky_ye_sums,
           SUM(ISNULL(a.occupy_sums, 0)) - SUM(ISNULL(a.use_occupy_sums, 0)) AS occupy_sums,MAX(ISNULL(c.freeze_sums, 0)) AS freeze_sums,MAX(ISNULL(c.credit_sums, 0)) AS credit_sums
    FROM dbo.h_customer_account AS a 
    INNER JOIN #temp AS b ON a.customer_id = b.customer_id 
    INNER JOIN h_customer AS c ON a.customer_id = c.id 
    WHERE 1 = 1 {(P1022024 ? "AND a.depot_id = @depot_id" : "")}
    GROUP BY a.customer_id
) AS k2 ON k1.customer_id = k2.customer_id");
            // Each payment column sums the rows of one skfs_id and has no ELSE, so a method that
            // was not used stays NULL rather than 0. hxdpt_type becomes 1 if any write-off row for
            // this order belongs to a depot other than depot_id, and 0 otherwise.
            s.AppendLine(@"--收款方式
UPDATE a SET a.xj_sums = b.xj_sums,a.wx_sums = b.wx_sums,a.zfb_sums = b.zfb_sums,
		     a.sk_sums = b.sk_sums,a.hk_sums = b.hk_sums,a.yhq_sums = b.yhq_sums,
             a.sub_id = b.sub_id
FROM #temp AS a
INNER JOIN (
    SELECT t1.code,
       SUM(CASE WHEN t1.skfs_id = '2001' THEN t1.sums END) AS xj_sums,
       SUM(CASE WHEN t1.skfs_id = '2002' THEN t1.sums END) AS wx_sums,
       SUM(CASE WHEN t1.skfs_id = '2003' THEN t1.sums END) AS zfb_sums,
       SUM(CASE WHEN t1.skfs_id = '2004' THEN t1.sums END) AS sk_sums,
       SUM(CASE WHEN t1.skfs_id = '9002' THEN t1.sums END) AS hk_sums,
       SUM(CASE WHEN t1.skfs_id = '2007' THEN t1.sums END) AS yhq_sums,
       MAX(t1.sub_id) AS sub_id
    FROM dbo.u_orderskfs AS t1
    WHERE t1.code = @id
    GROUP BY t1.code
) AS b ON a.id = b.code

--核销金额
UPDATE k1 SET k1.hx_sums = k2.balance
FROM #temp AS k1
INNER JOIN (
	SELECT a.chk_order_id,SUM(a.balance) AS balance
	FROM dbo.h_balance_customer AS a
	INNER JOIN #temp AS b ON a.chk_order_id = b.id
    --WHERE ISNULL(a.by_occupy, 0) = 0
	GROUP BY a.chk_order_id
) AS k2 ON k1.id = k2.chk_order_id

--核销店铺类型（本店，所有店）
IF EXISTS(SELECT TOP 1 1 FROM dbo.h_balance_customer AS a INNER JOIN #temp AS b ON a.chk_order_id = b.id WHERE a.depot_id <> @depot_id)
BEGIN
    UPDATE k1 SET k1.hxdpt_type = 1 FROM #temp AS k1
END
ELSE
BEGIN
    UPDATE k1 SET k1.hxdpt_type = 0 FROM #temp AS k1
END

SELECT * FROM #temp");
            // Only id and depot_id are bound. P1022024 is applied by changing the SQL text itself.
            return db.QueryItem(s.ToString(), new { id,depot_id });
        }
        /// <summary>
        /// Returns one customer's balance figures without reference to any order. The INNER JOINs
        /// to employee and depot mean that a customer lacking either one yields no row.
        /// </summary>
        public DbObject GetWholeSaleCustomerSums(DbBase db,string depot_id,string customer_id)
        {
            StringBuilder s = new StringBuilder();
            // The account subquery already yields one summed row per customer, so MAX over it
            // equals those sums. sums and ye_sums are the same value. freeze_sums and credit_sums
            // count as 0 in the arithmetic but are returned raw, so they may be NULL.
            s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS customer_id,
	   MAX(a.name) AS customer_name,MAX(a.mobtel) AS customer_mobtel,
       MAX(c.code) AS exc_employeid,MAX(c.name) AS exc_employe_name,
       MAX(d.depotid) AS exc_depotid,MAX(d.s_name) AS exc_depot_name,
       MAX(ISNULL(e.balance, 0)) - (MAX(ISNULL(e.occupy_sums, 0)) - MAX(ISNULL(e.use_occupy_sums, 0))) - MAX(ISNULL(a.freeze_sums, 0)) AS sums,
       MAX(ISNULL(e.balance, 0)) - (MAX(ISNULL(e.occupy_sums, 0)) - MAX(ISNULL(e.use_occupy_sums, 0))) - MAX(ISNULL(a.freeze_sums, 0)) AS ye_sums,
       MAX(ISNULL(e.balance, 0)) - (MAX(ISNULL(e.occupy_sums, 0)) - MAX(ISNULL(e.use_occupy_sums, 0))) - MAX(ISNULL(a.freeze_sums, 0)) + MAX(ISNULL(a.credit_sums, 0)) AS ky_ye_sums,
	   (MAX(ISNULL(e.occupy_sums, 0)) - MAX(ISNULL(e.use_occupy_sums, 0))) AS occupy_sums,MAX(a.freeze_sums) AS freeze_sums,MAX(a.credit_sums) AS credit_sums,
       MAX(CASE WHEN ISNULL(a.by_exp_sell_depot, 0) = 1 THEN 1 ELSE 0 END) AS by_exp_sell_depot
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS c ON a.employe_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
LEFT JOIN (
        SELECT a.customer_id,SUM(ISNULL(a.balance, 0)) AS balance,SUM(ISNULL(a.occupy_sums, 0)) AS occupy_sums,SUM(ISNULL(a.use_occupy_sums, 0)) AS use_occupy_sums
        FROM dbo.h_customer_account AS a
        INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
        WHERE 1 = 1
        AND a.customer_id = @customer_id
        GROUP BY a.customer_id
) AS e ON a.id = e.customer_id
WHERE 1 = 1
AND a.id = @customer_id
GROUP BY a.id");
            return db.QueryItem(s.ToString(), new { customer_id, depot_id });
        }
        /// <summary>
        /// Returns the order's lines with style, color and size details. When by_indent is "1", the
        /// lines are split into positive and negative quantities and joined with delivery and stock
        /// figures. Otherwise the lines are grouped plainly, and sf_nums is taken from enter_nums.
        /// </summary>
        public DbArray GetWholeSaleRetailSubById(DbBase db,string id,CloudParamEntity p,string by_indent)
        {
            StringBuilder s = new StringBuilder();
            if(by_indent == "1")
            {
                // Positive and negative quantities are grouped separately by SKU and price pair,
                // each under its own type_name label. A SKU that was both sold and returned at the
                // same prices therefore gives two rows. The mh_nums to k_num columns start as NULL
                // and are filled later.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_bill')<>0 DROP TABLE #temp_bill
CREATE TABLE #temp_bill
(
	type_name varchar(10),
	code BIGINT,
	clothing_id BIGINT,
	states INT,
	x_price DECIMAL(18, 6),
	j_price DECIMAL(18, 6),
	s_price DECIMAL(18, 6),
	discount DECIMAL(18, 6),
	nums INT,
	comment VARCHAR(100),
	showorder INT
)
INSERT INTO #temp_bill(type_name, code, clothing_id, states, x_price, j_price, s_price, discount, nums, comment, showorder)
SELECT '销售' AS type_name,a.code,a.clothing_id,MAX(a.states) AS states,a.x_price,
       MAX(a.j_price) AS j_price,a.s_price,MAX(a.discount) AS discount,
       SUM(a.nums) AS nums,MAX(a.comment) AS comment,MAX(ISNULL(a.showorder,9999)) AS showorder
FROM dbo.u_ordersub AS a
WHERE code = @id AND a.nums > 0
GROUP BY a.code,a.clothing_id,x_price,s_price
ORDER BY MAX(ISNULL(a.showorder,9999))

INSERT INTO #temp_bill(type_name, code, clothing_id, states, x_price, j_price, s_price, discount, nums, comment, showorder)
SELECT '退货' AS type_name,a.code,a.clothing_id,MAX(a.states) AS states,a.x_price,
       MAX(a.j_price) AS j_price,a.s_price,MAX(a.discount) AS discount,
       SUM(a.nums) AS nums,MAX(a.comment) AS comment,MAX(ISNULL(a.showorder,9999)) AS showorder
FROM dbo.u_ordersub AS a
WHERE code = @id AND a.nums < 0
GROUP BY a.code,a.clothing_id,x_price,s_price
ORDER BY MAX(ISNULL(a.showorder,9999))

IF OBJECT_ID('tempdb..#temp_data')<>0 DROP TABLE #temp_data
SELECT --CAST(a.id AS VARCHAR(50)) AS sub_id,
       a.type_name,
       CAST(a.clothing_id AS VARCHAR(50)) AS clothing_id,a.states,c.styleid AS code,CAST(d.id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(c.id AS VARCHAR(50)) AS id,c.j_cost,a.j_price,c.s_name AS name,a.nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(e.id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.nums AS spsums,CAST(c.id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url,a.comment,a.showorder,c.jy_price,
       CAST(NULL AS INT) AS mh_nums,CAST(NULL AS INT) AS ph_nums,CAST(NULL AS INT) AS fh_nums,CAST(NULL AS INT) AS kd_znums,CAST(NULL AS INT) AS k_num
INTO #temp_data
FROM #temp_bill AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY a.showorder,c.styleid,d.colorid,e.sizeid;");
                // QueryOrderSellData runs first as its own statement, bound to id, and leaves its
                // rows in the table named by TableName. The script below reads that table, so this
                // call must come before the final query.
                SqlBuilderEntity sqlbuilder = new SqlBuilderEntity(db, p);
                sqlbuilder.AppendLine(this.QueryOrderSellData());
                sqlbuilder.Execute(new { id });
                string temp_table = sqlbuilder.TableName;
                // Only sale-labelled rows get delivery figures. ph_nums takes fh_nums when both
                // xq_ov_sure and ph_ov_sure are '1', mh_nums when only xq_ov_sure is '1', and
                // ph_nums otherwise. kd_znums sums the lines of orders whose cz_id is this order.
                // k_num is stock at the order's depot and is set on return rows as well.
                s.AppendLine(@"
UPDATE a SET a.mh_nums = b.mh_nums,a.ph_nums = b.sj_ph_nums,a.fh_nums = b.fh_nums
FROM #temp_data AS a
INNER JOIN (
    SELECT a.clothing_id,0 AS nums,
           SUM(CASE WHEN a.xq_ov_sure = '1' THEN CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.mh_nums END ELSE a.ph_nums END) AS sj_ph_nums,
           SUM(a.mh_nums) AS mh_nums,
		   SUM(a.fh_nums) AS fh_nums,
           MAX(a.comment) AS comment,
		   SUM(CASE WHEN a.xq_ov_sure != '1' THEN ISNULL(a.mh_nums,0) - ISNULL(a.fh_nums,0) END) AS zy_nums,0 AS scheduling_nums,0 AS p_num
	FROM " + temp_table + @" AS a
	GROUP BY a.clothing_id
) AS b ON a.clothing_id = b.clothing_id AND a.type_name = '销售'

UPDATE a SET a.kd_znums = b.kd_znums
FROM #temp_data AS a
INNER JOIN (
    SELECT a.clothing_id,SUM(a.nums) AS kd_znums
    FROM dbo.u_ordersub AS a
    INNER JOIN u_order AS b ON a.code = b.id
    WHERE b.cz_id = @id
	GROUP BY a.clothing_id
) AS b ON a.clothing_id = b.clothing_id AND a.type_name = '销售'

UPDATE a SET a.k_num = b.k_num
FROM #temp_data AS a
INNER JOIN (
    SELECT a.clothing_id,SUM(a.k_num) AS k_num
    FROM dbo.b_stock AS a
    WHERE 1 = 1
    AND EXISTS(SELECT TOP 1 1 FROM dbo.u_order AS t1 WHERE t1.id = @id AND a.depot_id = t1.depot_id) 
    AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t2 WHERE a.clothing_id = t2.clothing_id)
	GROUP BY a.clothing_id
) AS b ON b.clothing_id = a.clothing_id -- AND a.type_name = '销售'

SELECT a.*,CASE WHEN ISNULL(a.fh_nums, 0) - ISNULL(a.kd_znums, 0) <= 0 THEN null ELSE ISNULL(a.fh_nums, 0) - ISNULL(a.kd_znums, 0) END AS sf_nums FROM #temp_data AS a

DROP TABLE #temp_bill;
DROP TABLE #temp_data;");
            }
            else
            {
                // showorder is part of the GROUP BY here, so equal SKU and price lines with
                // different display orders stay separate rows.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_bill')<>0 DROP TABLE #temp_bill
SELECT a.code,a.clothing_id,MAX(a.states) AS states,a.x_price,
       MAX(a.j_price) AS j_price,a.s_price,MAX(a.discount) AS discount,
       SUM(a.nums) AS nums,MAX(a.comment) AS comment, SUM(enter_nums) AS sf_nums,MAX(ISNULL(a.showorder,9999)) AS showorder
INTO #temp_bill
FROM dbo.u_ordersub AS a
WHERE code = @id
GROUP BY a.code,a.clothing_id,x_price,s_price,a.showorder
ORDER BY a.showorder DESC

SELECT a.states,c.styleid AS code,CAST(d.id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(c.id AS VARCHAR(50)) AS id,c.j_cost,a.j_price,c.s_name AS name,a.nums,a.sf_nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(e.id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.nums AS spsums,CAST(c.id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url,a.comment,a.showorder,c.jy_price
FROM #temp_bill AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY a.showorder,c.styleid,d.colorid,e.sizeid;");
            }
            return db.Query(s.ToString(),new { id });
        }
        /// <summary>
        /// Lists the ids of confirmed write-off rows with a non-zero balance that point at this
        /// order.
        /// </summary>
        public DbArray GetWholeSaleRetailHx(DbBase db,string id)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id
FROM dbo.h_balance_customer AS a
WHERE ISNULL(a.sure,0) = 1 
AND ISNULL(a.balance,0) != 0 
AND a.chk_order_id = @id");
            return db.Query(s.ToString(),new { id });
        }
        /// <summary>
        /// Returns the voucher attached to the order, but only while today falls within the
        /// voucher's begin and end dates.
        /// </summary>
        public DbObject GetWholeSaleTicketInfo(DbBase db,string id)
        {
            StringBuilder s = new StringBuilder();
            // If the order has several voucher rows, the variable keeps one of them. If it has
            // none, @ticket_code stays NULL and the comparison below matches nothing.
            s.AppendLine(@"
DECLARE @ticket_code VARCHAR(100)
SELECT @ticket_code = a.ticket_id
FROM dbo.u_orderticket AS a
WHERE code = @id

SELECT TOP 1 a.id,a.vipuser_id,a.ticket_code,b.name AS ticket_name,
	a.value AS ticket_value,a.ticket_box,c.code+' '+c.name AS ticket_type_name,
	c.dtype as d_type,a.begdate,a.enddate,
	CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,CAST(b.id AS VARCHAR(50)) as ticket_id,b.by_depot,c.dtype AS ticktype_val,
    c.tick_shut,c.bycentun,c.bydepot,c.byvipdis,c.byxprice,b.usetype,
    a.states,b.min_spsums
FROM vip_ticketsub a
LEFT JOIN dbo.vip_ticket b ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
WHERE CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
	AND CONVERT(varchar(50),a.id) = @ticket_code");
            // data_label joins the begin and end dates as yyyy-MM-dd with a separator between
            // them.
            return db.QueryItem(s.ToString(), new { id });
        }
    }
}

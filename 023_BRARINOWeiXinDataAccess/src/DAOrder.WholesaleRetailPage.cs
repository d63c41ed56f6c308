/*
 * Builds one T-SQL batch that selects orders of a given d_type for the login depot into a table
 * whose name the caller passes as temp_main, runs it, and then pages over that table. Clauses come
 * from the filterData JSON, the login parameters and the depot setting P1021, and are added to
 * #temp_id, which every later step joins to. Payment, employee and special-style sums are gathered
 * into helper temp tables. When by_indent is "1" the batch also traces each order through
 * u_indent, u_quota, u_sell, u_moveplan, u_move and u_msell to get shipped and outstanding
 * quantities. GetWholeSaleOrderBySummery totals the same table and only works after
 * GetWholeSaleOrderInfo has filled it under the same temp_main name.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder : DAMain
    {
        #region 查询临时表

        /// <summary>
        /// 查询批发订单表
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="pt">分页实体</param>
        /// <param name="p">登录传入参数</param>
        /// <param name="d_type">查询单据类型</param>
        /// <param name="temp_main">临时表名称</param>
        /// <returns></returns>
        public DbPageTable GetWholeSaleOrderInfo(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type, string temp_main, int by_editdis, string by_indent)
        {
            // doj is used twice: its keys decide which clauses are appended, and its values become
            // the SQL parameters passed to db.Execute at the end.
            DbObject doj = JsonHelper.JsonToDbObject(p.Get("filterData").Value);

            // parms collects a single script. All statements run in one Execute, so the # temp
            // tables created early in the script are still visible to the statements that come
            // after them.
            StringBuilder parms = new StringBuilder();
            bool chk_stgz = false;
            // Depot-level settings come back as a JSON string in the paramjson column. P1021 is
            // the only key read here.
            DbObject parmObj = JsonHelper.JsonToDbObject(Getparms(db, p.Depot_Id).GetString("paramjson"));
            #region 筛选首改天数
            // A positive P1021 turns on a rolling window that limits how far back the date filter
            // can reach. Zero or a missing value leaves chk_stgz false, and the plain date filters
            // further down apply instead.
            if (parmObj.GetInt32("P1021") > 0)
            {
                // days is the smaller of P1021 − 1 and (current year − 1900) × 365. For example,
                // P1021 = 31 gives days = 30, so the SQL floor becomes today minus 30 days. If the
                // subtraction would fall before 1900-01-01, the CASE clamps the floor to that
                // date. @filter_end_enddate is simply the caller's end date as yyyy-MM-dd.
                int days = (DateTime.Now.Year - 1900) * 365 > (parmObj.GetInt32("P1021") - 1) ? parmObj.GetInt32("P1021") - 1 : (DateTime.Now.Year - 1900) * 365;
                parms.AppendLine(string.Format(@"
DECLARE @filter_start_begdate VARCHAR(10),@filter_end_enddate VARCHAR(10);
SET @filter_start_begdate = CONVERT(VARCHAR(10), (SELECT CASE WHEN DATEDIFF(DAY, CONVERT(VARCHAR(10), '1900-01-01', 126), DATEADD(DAY, -{0},  GETDATE())) < 0 THEN CONVERT(VARCHAR(10),CONVERT(VARCHAR(10), '1900-01-01', 126), 126) ELSE DATEADD(DAY, -{1}, GETDATE()) END), 126)
SET @filter_end_enddate = CONVERT(VARCHAR(10), @filter_enddate, 126);", days, days));
                // chk_stgz routes the date filtering through the windowed branch below and skips
                // the unwindowed one.
                chk_stgz = true;
            }
            #endregion
            // #temp_id starts with empty chk_indentbh and indentbh_boxid placeholders. Later
            // UPDATEs fill them with the boxids of u_indent rows whose cz_id points at the order.
            parms.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,CONVERT(VARCHAR(20),'') AS chk_indentbh,CONVERT(VARCHAR(2000),'') AS indentbh_boxid,a.boxid
INTO #temp_id
FROM dbo.u_order AS a (NOLOCK)
WHERE a.d_type = @d_type");
            // In the windowed branch a date range is always applied, even when neither date key is
            // present. The begin date is the later of the user's @filter_begdate and the window
            // floor. For example, with the default begin of 1900-01-01 and days = 30, the
            // effective start is today minus 30 days.
            if (chk_stgz)
            {
                if (doj.ContainsKey("filter_cr_date"))
                {
                    parms.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else if (doj.ContainsKey("filter_sure_date"))
                {
                    // Filtering by sure_date also requires sure > 0, so orders with sure of 0 or
                    // below never match this range.
                    parms.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else
                {
                    // With no date key, the window falls back to set_date, so P1021 still limits
                    // the result.
                    parms.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
            }
            // Both values of by_editdis restrict the rows to the login depot through
            // @filter_sys_depot_id.
            if (by_editdis == 0)
            {
                parms.AppendLine("AND a.depot_id = @filter_sys_depot_id");
            }
            else
            {
                parms.AppendLine("AND a.depot_id = @filter_sys_depot_id");
            }
            // A filter_type of "-1" shows only rows with sure = -1. Any other value, including an
            // empty one, excludes those rows.
            if (p.Get("filter_type").Value == "-1")
            {
                parms.AppendLine("AND a.sure = -1");
            }
            else
            {
                parms.AppendLine("AND a.sure != -1");
            }
            #region 自定义参数查询
            // The optional filters only apply when filterData is non-empty. Each one is checked by
            // key presence, and a key with an unrecognised value adds nothing.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (doj.ContainsKey("filter_states"))
                {
                    // "0" keeps rows with sure = 0 and "2" keeps rows with sure > 0. Any other
                    // value leaves the states unfiltered.
                    if (doj.GetString("filter_states") == "0")
                    {
                        parms.AppendLine("AND a.sure = 0");
                    }
                    else if (doj.GetString("filter_states") == "2")
                    {
                        parms.AppendLine("AND a.sure > 0");
                    }
                }

                // "0" keeps orders printed at least once (a NULL prn_count counts as 0). "1" keeps
                // orders never printed.
                if (doj.ContainsKey("filter_print"))
                {
                    if (doj.GetString("filter_print") == "0")
                    {
                        parms.AppendLine("AND ISNULL(a.prn_count,0) > 0");
                    }
                    else if (doj.GetString("filter_print") == "1")
                    {
                        parms.AppendLine("AND ISNULL(a.prn_count,0) = 0");
                    }
                }
                // This branch runs only without the P1021 window. filter_cr_date wins over
                // filter_sure_date if both are present, and with neither key no date range is
                // added at all.
                if (!chk_stgz)
                {
                    if (doj.ContainsKey("filter_cr_date"))
                    {
                        parms.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                    else if (doj.ContainsKey("filter_sure_date"))
                    {
                        parms.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                }

                // The key is emp_id, but the value is bound as @filter_emp_id. An order matches if
                // any u_orderemp row links it to that employee.
                if (doj.ContainsKey("emp_id"))
                {
                    parms.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_orderemp AS t1 (NOLOCK) WHERE t1.emp_id = @filter_emp_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }

                // An exact match on the mall label keeps only that selltype. Any other value keeps
                // everything else, with a NULL selltype treated as ''.
                if (doj.ContainsKey("filter_billtype"))
                {
                    if (doj.GetString("filter_billtype").Equals("商城订单"))
                    {
                        parms.AppendLine("AND isnull(a.selltype,'')='商城订单' ");
                    }
                    else
                    {
                        parms.AppendLine("AND isnull(a.selltype,'')<>'商城订单' ");
                    }
                }
                // An order matches if at least one of its u_ordersub lines is for clothing whose
                // b_clothing.style_id equals the filter.
                if (doj.ContainsKey("style_id"))
                {
                    parms.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_ordersub AS t1 (NOLOCK) INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }

                if (doj.ContainsKey("customer_id"))
                {
                    parms.AppendLine("AND a.customer_id = @filter_customer_id");
                }
            }
            #endregion
            //是否补货的标记
            parms.AppendLine(@"
--是否补货字段
UPDATE a SET a.indentbh_boxid = STUFF((SELECT ','+ CONVERT(VARCHAR(10),t1.boxid) FROM dbo.u_indent AS t1 WHERE a.id = t1.cz_id for xml path('')),1,1,'')
FROM dbo.#temp_id AS a

--是否补货字段
UPDATE a SET chk_indentbh = '是'
FROM #temp_id AS a
WHERE ISNULL(a.indentbh_boxid, '') != ''

IF OBJECT_ID('tempdb..#temp_emp')<>0 DROP TABLE #temp_emp
SELECT a.code,MAX(c.code) AS employeid,MAX(c.name) AS employe_name
INTO #temp_emp
FROM dbo.u_orderemp AS a (NOLOCK)
INNER JOIN #temp_id AS b ON a.code = b.id
INNER JOIN dbo.b_employe AS c ON a.emp_id = c.id
GROUP BY a.code

IF OBJECT_ID('tempdb..#temp_skfs')<>0 DROP TABLE #temp_skfs
SELECT a.code,
	  SUM(CASE WHEN a.skfs_id = '2001' THEN a.sums END) AS xj_sums,
	  SUM(CASE WHEN a.skfs_id = '2002' THEN a.sums END) AS wx_sums,
	  SUM(CASE WHEN a.skfs_id = '2003' THEN a.sums END) AS zfb_sums,
	  SUM(CASE WHEN a.skfs_id = '2004' THEN a.sums END) AS sk_sums,
	  SUM(CASE WHEN a.skfs_id = '9002' THEN a.sums END) AS hk_sums,
	  SUM(CASE WHEN a.skfs_id = '2007' THEN a.sums END) AS yhq_sums
INTO #temp_skfs
FROM dbo.u_orderskfs AS a (NOLOCK)
INNER JOIN #temp_id AS b ON a.code = b.id
GROUP BY a.code

--计算特殊货品价格
IF OBJECT_ID('tempdb..#temp_tsskfs')<>0 DROP TABLE #temp_tsskfs
SELECT a.code,SUM(a.s_price * a.nums) AS tssums
INTO #temp_tsskfs
FROM dbo.u_ordersub AS a (NOLOCK)
INNER JOIN dbo.h_style_customer AS b (NOLOCK) ON a.style_id = b.style_id
INNER JOIN #temp_id AS c ON a.code = c.id
GROUP BY a.code");

            // By now the script has built #temp_emp (one employee per order via MAX), #temp_skfs
            // (per-order sums split by fixed skfs_id codes) and #temp_tsskfs (line totals for
            // styles listed in h_style_customer). Both branches below join these by order id.
            if (by_indent == "1")
            {
                // states is 3 when ov_sure = 1, otherwise 2 when sure = 1 and 0 when sure = 0; any
                // other sure value yields NULL. indent_znums counts only positive line quantities.
                // The inner joins drop orders whose customer or depot row is missing.
                parms.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_order_data')<>0 DROP TABLE #temp_order_data
SELECT CAST(a.id AS VARCHAR(50)) AS id,
       CASE WHEN ISNULL(a.ov_sure ,0) = 1 THEN 3
            WHEN ISNULL(a.sure ,0) = 1 THEN 2
	        WHEN ISNULL(a.sure ,0) = 0 THEN 0 
            END AS states,
	   a.boxid,a.selltype,c.mobtel,c.name AS customer_name,d.depotid,d.s_name AS depot_name,
	   e.employeid,e.employe_name,a.znums AS order_znums,
       (SELECT SUM(t1.nums) FROM u_ordersub AS t1 WHERE t1.nums > 0 AND t1.code = a.id) AS indent_znums,a.spsums,
       case when isnull(a.selltype,'')='商城订单' then '商城' else '门店' end as selltypename,
       RIGHT(CAST(a.set_date AS DATE),5) AS set_date,
       RIGHT(CAST(a.sure_date AS DATE),5) AS sure_date,
       f.xj_sums,f.wx_sums,f.zfb_sums,f.sk_sums,f.hk_sums,f.yhq_sums,
       a.yhsums,g.skfs_sjdk AS sjdk_sums,
       g.yfsums,g.yssums,g.yesums AS jysums,a.comment,a.update_name,
       a.update_date,h.tssums,a.prn_count,a.prn_name,a.prn_date,
       tba.chk_indentbh,tba.indentbh_boxid,
       CASE WHEN ISNULL(a.by_look, 0) = 1 THEN '是' ELSE '' END AS by_look,
       ISNULL(a.ov_sure, 0) AS ov_sure
INTO #temp_order_data
FROM dbo.u_order AS a (NOLOCK)
INNER JOIN #temp_id AS tba ON a.id = tba.id
INNER JOIN dbo.h_customer AS c (NOLOCK) ON a.customer_id = c.id
INNER JOIN dbo.b_depot AS d (NOLOCK) ON a.depot_id = d.id
LEFT JOIN #temp_emp AS e ON a.id = e.code
LEFT JOIN #temp_skfs AS f ON a.id = f.code
LEFT JOIN h_balance_customer AS g (NOLOCK) ON g.order_id = tba.id
LEFT JOIN #temp_tsskfs AS h ON a.id = h.code
WHERE 1 = 1");
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    // The keyword is matched anywhere in the customer name, employee code,
                    // employee name or order boxid.
                    if (doj.ContainsKey("filter_keywords"))
                    {
                        parms.AppendLine(@"
AND (
   c.name like '%'+@filter_search_text+'%' 
OR e.employeid LIKE '%'+@filter_search_text+'%' 
OR e.employe_name LIKE '%'+@filter_search_text+'%'
OR a.boxid LIKE '%'+@filter_search_text+'%')");
                    }
                }
                // indent_znums is reduced by the quantity on lines whose style is in
                // h_style_customer; for example, 10 − 3 = 7. #temp_data then holds one row per
                // indent or move plan and clothing. u_indent rows give nums and mh_nums, u_quota
                // adds ph_nums, and u_sell via quota adds fh_nums. Move plans of d_type 0 take
                // fh_nums from u_move, and those of d_type 1 from u_msell. The last UPDATE
                // recomputes mh_nums: with nums 10, ph 8, fh 6 and both ov flags '1', ph_nums and
                // mh_nums both become 6.
                parms.AppendLine(@"
--更新特殊数量
UPDATE a SET a.indent_znums = a.indent_znums - b.ts_znums
FROM #temp_order_data AS a
INNER JOIN (
	SELECT aa.code AS id,SUM(ISNULL(aa.nums, 0)) AS ts_znums
	FROM dbo.u_ordersub AS aa
	INNER JOIN #temp_order_data AS bb ON aa.code = bb.id
	INNER JOIN dbo.b_clothing AS cc ON aa.clothing_id = cc.id
	INNER JOIN dbo.h_style_customer AS dd ON cc.style_id = dd.style_id
	GROUP BY aa.code
) AS b ON a.id = b.id

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
    order_id BIGINT,
    d_type_name VARCHAR(50),
	id BIGINT,
	setdepot_id BIGINT,
	clothing_id BIGINT,
	code VARCHAR(50),
	nums INT,
	mh_nums INT,
	ph_nums INT,
	fh_nums INT,
	comment VARCHAR(500),
	states INT,
	sure VARCHAR(50),
	sure_name VARCHAR(50),
	sure_date DATETIME,
	xq_ov_sure VARCHAR(50),
	ph_ov_sure VARCHAR(50)
)

INSERT INTO #temp_data(order_id, d_type_name, id, setdepot_id, clothing_id, code, nums, mh_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT a.cz_id AS order_id,'仓发' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS mh_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,'' AS ph_ov_sure
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
AND a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_order_data AS t1 WHERE t1.id = a.cz_id)
GROUP BY a.cz_id,a.id,b.clothing_id

UPDATE a SET a.ph_nums = b.ph_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT c.id,b.clothing_id,SUM(b.nums) AS ph_nums,MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
    FROM dbo.u_quota AS a
    INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
    INNER JOIN dbo.u_indent AS c ON a.cz_id = c.id
	WHERE a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE c.cz_id = t1.order_id)
    GROUP BY c.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums
FROM #temp_data AS a
INNER JOIN (
	--参照数量，结案单据取发货数量
	SELECT d.id,b.clothing_id,SUM(b.nums) AS fh_nums
	FROM dbo.u_sell AS a
	INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
	INNER JOIN dbo.u_quota AS c ON a.cz_id = c.id
	INNER JOIN dbo.u_indent AS d ON c.cz_id = d.id
	WHERE a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE d.cz_id = t1.order_id)
	GROUP BY d.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

INSERT INTO #temp_data(order_id, d_type_name, id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT a.cz_id AS order_id,'店调' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,
       MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.d_type = 0
AND a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_order_data AS t1 WHERE t1.id = a.cz_id)
GROUP BY a.cz_id,a.id,b.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT c.id,b.clothing_id,SUM(b.nums) AS fh_nums,MAX(CASE WHEN ISNULL(c.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
    FROM dbo.u_move AS a
    INNER JOIN dbo.u_movesub AS b ON a.id = b.code
	INNER JOIN dbo.u_moveplan AS c ON a.cz_id = c.id
	WHERE a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE c.cz_id = t1.order_id)
    GROUP BY c.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

INSERT INTO #temp_data(order_id, d_type_name, id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT a.cz_id AS order_id,'店调' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,
       MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.d_type = 1
AND a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_order_data AS t1 WHERE t1.id = a.cz_id)
GROUP BY a.cz_id,a.id,b.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT c.id,b.clothing_id,SUM(b.nums) AS fh_nums,MAX(CASE WHEN ISNULL(c.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
    FROM dbo.u_msell AS a
    INNER JOIN dbo.u_msellsub AS b ON a.id = b.code
	INNER JOIN dbo.u_moveplan AS c ON a.cz_id = c.id
	WHERE a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE c.cz_id = t1.order_id)
    GROUP BY c.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

UPDATE a SET a.ph_nums = CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END,
			 a.mh_nums = CASE WHEN a.xq_ov_sure = '1' THEN CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END ELSE a.nums END
FROM #temp_data AS a");
                // qf_znums is indent_znums minus the order's total fh_znums, with NULL read as 0.
                // It becomes NULL when the order has ov_sure = 1 or when the difference is 0; for
                // example, 12 − 9 = 3, while 12 − 12 gives NULL. xuhao numbers rows by boxid
                // descending.
                parms.AppendLine(@"SELECT ROW_NUMBER() OVER(ORDER BY aa.boxid desc) AS xuhao,aa.*,bb.mh_znums,bb.ph_znums,bb.fh_znums,CASE WHEN ISNULL(aa.ov_sure, 0) = 1 THEN null ELSE (CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(bb.fh_znums, 0) = 0 THEN null ELSE ISNULL(aa.indent_znums, 0) - ISNULL(bb.fh_znums, 0) END) END AS qf_znums
INTO " + temp_main + @"
FROM #temp_order_data AS aa
LEFT JOIN (
	SELECT order_id,SUM(mh_nums) AS mh_znums,
           SUM(CASE WHEN a.xq_ov_sure = '1' THEN (CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END) ELSE a.ph_nums END) AS ph_znums,
           SUM(fh_nums) AS fh_znums
	FROM #temp_data AS a
	GROUP BY order_id
) AS bb ON aa.id = bb.order_id
WHERE 1 = 1");
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (doj.ContainsKey("filter_debttype"))
                    {
                        // Either debt label keeps only orders with a non-zero outstanding
                        // quantity. A NULL qf_znums makes the != 0 test unknown, so those orders
                        // are excluded too.
                        if (doj.GetString("filter_debttype").Equals("欠货") || doj.GetString("filter_debttype").Equals("欠款未核销"))
                        {
                            parms.AppendLine("AND CASE WHEN ISNULL(aa.ov_sure, 0) = 1 THEN null ELSE (CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(bb.fh_znums, 0) = 0 THEN null ELSE ISNULL(aa.indent_znums, 0) - ISNULL(bb.fh_znums, 0) END) END != 0");
                            // With a style filter, the order must also have a line of that style
                            // with a positive ordered quantity that differs from its shipped
                            // quantity. The outer aa.id ties the EXISTS to the current
                            // #temp_order_data row.
                            if (doj.ContainsKey("style_id"))
                            {
                                parms.AppendLine(@"
--只查筛选款的欠货
AND EXISTS(
	SELECT TOP 1 1 --k1.*,k2.nums,k2.fh_nums
	FROM (
		SELECT t1.id,t2.clothing_id,SUM(t2.nums) AS nums
		FROM dbo.u_order AS t1
		INNER JOIN dbo.u_ordersub AS t2 ON t1.id = t2.code
		WHERE EXISTS(SELECT TOP 1 1 FROM #temp_data AS aa WHERE t1.id = aa.order_id)
		GROUP BY t1.id,t2.clothing_id
	) AS k1
	LEFT JOIN #temp_data AS k2 ON k1.id = k2.order_id AND k1.clothing_id = k2.clothing_id
	INNER JOIN dbo.b_clothing AS k3 ON k1.clothing_id = k3.id
	WHERE k3.style_id = @filter_style_id
	AND ISNULL(k1.nums, 0) > 0 AND ISNULL(k1.nums, 0) - ISNULL(k2.fh_nums, 0) != 0
	AND aa.id = k1.id
)");
                            }
                        }
                    }
                }
            }
            else
            {
                // In this branch states maps sure 0 to 0, 1 to 2 and −1 to 3. indent_znums takes
                // a.znums, while order_znums and qf_znums stay NULL. cus_order_boxid comes from
                // the u_order row referenced by cz_id whose d_type is 17.
                parms.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,ROW_NUMBER() OVER(ORDER BY a.boxid desc) AS xuhao,
    CASE WHEN ISNULL(a.sure ,0) = 0 THEN 0 
         WHEN ISNULL(a.sure ,0) = 1 THEN 2
         WHEN ISNULL(a.sure ,0) = -1 THEN 3 END AS states,
	a.boxid,a.selltype,c.mobtel,c.name AS customer_name,d.depotid,d.s_name AS depot_name,
	e.employeid,e.employe_name,a.znums AS indent_znums,null AS order_znums,a.spsums,
    case when isnull(a.selltype,'')='商城订单' then '商城' else '门店' end as selltypename,
    RIGHT(CAST(a.set_date AS DATE),5) AS set_date,
    RIGHT(CAST(a.sure_date AS DATE),5) AS sure_date,
    f.xj_sums,f.wx_sums,f.zfb_sums,f.sk_sums,f.hk_sums,f.yhq_sums,
    a.yhsums,g.skfs_sjdk AS sjdk_sums,
    g.yfsums,g.yssums,g.yesums AS jysums,a.comment,a.update_name,
    a.update_date,h.tssums,a.prn_count,a.prn_name,a.prn_date,
    tba.chk_indentbh,tba.indentbh_boxid,
    CASE WHEN ISNULL(a.by_look, 0) = 1 THEN '是' ELSE '' END AS by_look,
    ISNULL(a.ov_sure, 0) AS ov_sure,
    i.boxid AS cus_order_boxid,NULL AS qf_znums
INTO " + temp_main + @"
FROM dbo.u_order AS a (NOLOCK)
INNER JOIN #temp_id AS tba ON a.id = tba.id
INNER JOIN dbo.h_customer AS c (NOLOCK) ON a.customer_id = c.id
INNER JOIN dbo.b_depot AS d (NOLOCK) ON a.depot_id = d.id
LEFT JOIN #temp_emp AS e ON a.id = e.code
LEFT JOIN #temp_skfs AS f ON a.id = f.code
LEFT JOIN h_balance_customer AS g (NOLOCK) ON g.order_id = tba.id
LEFT JOIN #temp_tsskfs AS h ON a.id = h.code
LEFT JOIN u_order AS i ON a.cz_id = i.id AND i.d_type = 17
WHERE 1 = 1");
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (doj.ContainsKey("filter_debttype"))
                    {
                        // Only this label applies here: it keeps orders with a negative yesums and
                        // no skfs_sjdk, both read with NULL as 0. The other debt label adds
                        // nothing in this branch.
                        if (doj.GetString("filter_debttype").Equals("欠款未核销"))
                        {
                            parms.AppendLine("AND ISNULL(g.yesums, 0) < 0 AND ISNULL(g.skfs_sjdk, 0) = 0");
                        }
                    }
                    if (doj.ContainsKey("filter_keywords"))
                    {
                        // This branch also matches the keyword against cus_order_boxid.
                        parms.AppendLine(@"
AND (
   c.name like '%'+@filter_search_text+'%' 
OR e.employeid LIKE '%'+@filter_search_text+'%' 
OR e.employe_name LIKE '%'+@filter_search_text+'%'
OR a.boxid LIKE '%'+@filter_search_text+'%'
OR i.boxid LIKE '%'+@filter_search_text+'%')");
                    }
                }
            }
            #region 写入参数
            // A blank begin date becomes 1900-01-01 and a blank end date becomes today as
            // yyyy-MM-dd, so the BETWEEN ranges always have both bounds. The temp_main table
            // created here is read by the PageQuery below and by GetWholeSaleOrderBySummery, so it
            // must still be visible to those later calls on db.
            db.Execute(parms.ToString(),
                new
                {
                    d_type = d_type,
                    filter_sys_depot_id = p.Depot_Id,
                    filter_depot_id = doj.GetString("depot_id"),
                    filter_customer_id = doj.GetString("customer_id"),
                    filter_style_id = doj.GetString("style_id"),
                    filter_emp_id = doj.GetString("emp_id"),
                    filter_states = doj.GetString("filter_states"),
                    filter_begdate = string.IsNullOrWhiteSpace(doj.GetString("filter_begdate")) ? "1900-01-01" : doj.GetString("filter_begdate"),
                    filter_enddate = string.IsNullOrWhiteSpace(doj.GetString("filter_enddate")) ? DateTime.Now.ToString("yyyy-MM-dd") : doj.GetString("filter_enddate"),
                    filter_search_text = doj.GetString("filter_keywords")
                });
            #endregion
            StringBuilder dosql = new StringBuilder();
            if (by_indent == "1")
            {
                dosql.AppendLine(@"SELECT * FROM " + temp_main + " AS aa");
            }
            else
            {
                dosql.AppendLine(@"SELECT * FROM " + temp_main + " AS aa");
            }
            // Paging runs over the filled temp_main table rather than repeating the filters.
            pt.Sql = dosql.ToString();
            // boxid descending matches the order used for xuhao, so page order and row numbers
            // line up.
            pt.PrimaryKey = "boxid desc";
            DbPageTable dpt = db.PageQuery(pt, new { });
            return dpt;
        }

        #region 查询订单汇总
        /// <summary>
        /// 查询批发订单汇总
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="temp_main">临时表名称</param>
        /// <returns></returns>
        public DbArray GetWholeSaleOrderBySummery(DbBase db, string temp_main)
        {
            // Returns a single total row shaped like the detail rows. xuhao carries the label, and
            // states carries the order count from count(1).
            StringBuilder dosql = new StringBuilder();
            // SUM skips NULLs, so orders whose qf_znums is NULL add nothing. If every value in a
            // column is NULL the total is NULL, as order_znums always is after the by_indent
            // branch other than "1".
            dosql.AppendLine(@"
SELECT '合计' AS xuhao,
       count(1) AS states,
       SUM(order_znums) AS order_znums,
       SUM(indent_znums) AS indent_znums,
       SUM(qf_znums) AS qf_znums,
       SUM(spsums) AS spsums,
       SUM(xj_sums) AS xj_sums,
       SUM(wx_sums) AS wx_sums,
       SUM(zfb_sums) AS zfb_sums,
       SUM(sk_sums) AS sk_sums,
       SUM(hk_sums) AS hk_sums,
       SUM(yhq_sums) AS yhq_sums,
       SUM(sjdk_sums) AS sjdk_sums,
       SUM(yfsums) AS yfsums,
       SUM(yssums) AS yssums,
       SUM(jysums) AS jysums,
       SUM(yhsums) AS yhsums
FROM " + temp_main + " AS a");
            // The result comes back as a DbArray holding the one summary row, not as a paged
            // table.
            DbArray da = db.Query(dosql.ToString(), new { });
            return da;
        }
        #endregion
        #endregion
    }
}

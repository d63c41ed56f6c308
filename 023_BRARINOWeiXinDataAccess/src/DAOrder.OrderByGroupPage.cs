/*
 * Builds one long T-SQL batch that sums wholesale orders per style, runs it to fill a table named
 * by the caller, and then pages through that table. The batch first picks order ids into #temp_id
 * by depot, confirmation state, an optional preview window and the JSON filters. It then expands
 * those orders per clothing item in #temp_order_data and gathers later indent, quota, sell and
 * move documents in #temp_data. Both sets are rolled up per style into temp_main. The SQL pieces
 * must be appended in this order, because each filter line continues the statement just before it.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {
        /// <summary>
        /// 取得批量销售订单列表
        /// </summary>
        /// <param name="pt">分页参数</param>
        /// <param name="p">参数集合</param>
        /// <param name="temp_main">临时表名称</param>
        /// <param name="image_url">默认服务器地址</param>
        /// <returns></returns>
        public DbPageTable GetWholeSaleOrderSubInfoByGroup(DbBase db, DbPageTable pt, CloudParamEntity p, string temp_main, string image_url,int by_editdis)
        {
            // filter is parsed from filterData up front, and the later key checks and the
            // execution parameters both read it.
            DbObject filter = JsonHelper.JsonToDbObject<DbObject>(p.Get("filterData").Value);

            // sb collects every statement of the batch, which db.Execute later sends as one
            // script.
            StringBuilder sb = new StringBuilder();
            // is_preview is set when the P1021 setting is positive; it replaces the user's date
            // filter with one limited to a recent window.
            bool is_preview = false;

            // Reads the parameter JSON that Getparms returns for the caller's depot; only P1021 is
            // used here.
            DbObject paramjson = Cloud.Public.JsonHelper.JsonToDbObject<Cloud.Public.DbObject>(Getparms(db,p.Depot_Id).GetString("paramjson"));
            //预览时间赋值
            if (paramjson.GetInt32("P1021") > 0)
            {
                // Takes the smaller of P1021 - 1 and a rough count of days since 1900, so the
                // DATEADD below stays near the SQL date floor. For example, P1021 = 30 gives 29,
                // so the window starts 29 days before today and covers 30 days with today
                // included.
                int year_days = ((DateTime.Now.Year - 1900) * 365) > paramjson.GetInt32("P1021") - 1 ? paramjson.GetInt32("P1021") - 1 : (DateTime.Now.Year - 1900) * 365;

                // Declares the window bounds. The start is clamped to 1900-01-01 if subtracting
                // year_days would go earlier. The end copies @filter_enddate, which the execution
                // call sets to today when the filter leaves it blank.
                sb.AppendLine(@"
DECLARE @filter_start_begdate VARCHAR(10),@filter_end_enddate VARCHAR(10);
SET @filter_start_begdate = CONVERT(VARCHAR(10), (SELECT CASE WHEN DATEDIFF(DAY, CONVERT(VARCHAR(10), '1900-01-01', 126), DATEADD(DAY, -"+ year_days + @",  GETDATE())) < 0 THEN CONVERT(VARCHAR(10),CONVERT(VARCHAR(10), '1900-01-01', 126), 126) ELSE DATEADD(DAY, -" + year_days + @", GETDATE()) END), 126)
SET @filter_end_enddate = CONVERT(VARCHAR(10), @filter_enddate, 126);");
                // With the flag set, the window below is applied even when filterData is empty.
                is_preview = true;
            }

            // #temp_id holds the candidate order ids (d_type 17). Each AND line appended until the
            // next statement adds to this SELECT's WHERE clause.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,CONVERT(VARCHAR(20),'') AS chk_indentbh,CONVERT(VARCHAR(2000),'') AS indentbh_boxid,a.boxid
INTO #temp_id
FROM dbo.u_order AS a (NOLOCK)
WHERE a.d_type = 17");

            // In preview mode the start date is whichever is later, the user's begin date or the
            // window start. A user can narrow the window but not widen it.
            if (is_preview)
            {
                // Creation date and the fallback branch use set_date. The confirmation-date branch
                // also requires sure > 0, so unconfirmed orders drop out.
                if (filter.ContainsKey("filter_cr_date"))
                {
                    sb.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else if (filter.ContainsKey("filter_sure_date"))
                {
                    sb.AppendLine(@"AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else
                {
                    sb.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
            }

            // 验证仓库
            if (by_editdis == 0)
            {
                // Either value of by_editdis limits orders to the depot passed in as p.Depot_Id.
                sb.AppendLine(@"AND a.depot_id = @filter_sys_depot_id");
            }
            else
            {
                sb.AppendLine(@"AND a.depot_id = @filter_sys_depot_id"); // 云部署版本防止出现混乱状况只保留总部仓库后期可以实现授权管理
            }


            // filter_type is read from the parameter set itself, not from filterData. "-1" keeps
            // only orders with sure = -1, and any other value excludes them.
            if (p.Get("filter_type").Value == "-1")
            {
                sb.AppendLine("AND a.sure = -1");
            }
            else
            {
                sb.AppendLine("AND a.sure != -1");
            }

            // The remaining filters apply only when filterData is non-empty. Without it, only
            // depot, type, sure and any preview window limit the orders.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (filter.ContainsKey("filter_states"))
                {
                    // "0" keeps orders with sure = 0 and "2" keeps confirmed ones (sure > 0). Any
                    // other value adds no condition.
                    if (filter.GetString("filter_states") == "0")
                    {
                        sb.AppendLine(@"AND a.sure = 0");
                    }
                    if (filter.GetString("filter_states") == "2")
                    {
                        sb.AppendLine(@"AND a.sure > 0");
                    }
                }

                if (filter.ContainsKey("filter_print"))
                {
                    // "0" keeps orders printed at least once and "1" keeps orders never printed. A
                    // NULL prn_count counts as zero.
                    if (filter.GetString("filter_print") == "0")
                    {
                        sb.AppendLine("AND ISNULL(a.prn_count,0) > 0");
                    }
                    else if (filter.GetString("filter_print") == "1")
                    {
                        sb.AppendLine("AND ISNULL(a.prn_count,0) = 0");
                    }
                }

                // Outside preview mode the user's dates are used directly. If neither date key is
                // present, no date limit is applied at all.
                if (!is_preview)
                {
                    if (filter.ContainsKey("filter_cr_date"))
                    {
                        // Both bounds are cut to the day and widened to 00:00:00 and 23:59:59, so
                        // the whole end day is included.
                        sb.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                    else if (filter.ContainsKey("filter_sure_date"))
                    {
                        sb.AppendLine(@"AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                }

                if (filter.ContainsKey("emp_id"))
                {
                    // Keeps an order if any u_orderemp row links it to the chosen employee.
                    sb.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_orderemp AS t1 (NOLOCK) WHERE t1.emp_id = @filter_emp_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }

                if (filter.ContainsKey("filter_billtype"))
                {
                    // A NULL selltype is treated as an empty string, so it lands in the "other
                    // than 商城订单" branch rather than being dropped.
                    if (filter.GetString("filter_billtype").Equals("商城订单"))
                    {
                        sb.AppendLine(@"AND isnull(a.selltype,'')='商城订单' ");
                    }
                    else
                    {
                        sb.AppendLine(@"AND isnull(a.selltype,'')<>'商城订单' ");
                    }
                }

                if (filter.ContainsKey("style_id"))
                {
                    // Keeps an order if at least one of its lines is clothing of the chosen style.
                    // The summary later applies the style again per clothing.
                    sb.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_ordersub AS t1 (NOLOCK) INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }


                if (filter.ContainsKey("customer_id"))
                {
                    sb.AppendLine(@"AND a.customer_id = @filter_customer_id");
                }
            }

            // #temp_emp reduces each order to one employee code and name (the MAX), so the keyword
            // search joins without duplicating order lines. #temp_order_data then sums each
            // order's lines per clothing. order_znums is the net sum, while indent_znums counts
            // only positive quantities; lines of 5 and -2 give 3 and 5. Styles with any
            // h_style_customer row are left out.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_emp')<>0 DROP TABLE #temp_emp
SELECT a.code,MAX(c.code) AS employeid,MAX(c.name) AS employe_name
INTO #temp_emp
FROM dbo.u_orderemp AS a (NOLOCK)
INNER JOIN #temp_id AS b ON a.code = b.id
INNER JOIN dbo.b_employe AS c ON a.emp_id = c.id
GROUP BY a.code

IF OBJECT_ID('tempdb..#temp_order_data')<>0 DROP TABLE #temp_order_data
SELECT CAST(a.id AS VARCHAR(50)) AS id,
	   b.clothing_id,SUM(b.nums) AS order_znums,
       SUM(CASE WHEN b.nums > 0 THEN b.nums ELSE 0 END) AS indent_znums,
       MAX(ISNULL(a.ov_sure, 0)) AS ov_sure
INTO #temp_order_data
FROM dbo.u_order AS a (NOLOCK)
INNER JOIN u_ordersub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_id AS tba ON a.id = tba.id
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.h_customer AS d (NOLOCK) ON a.customer_id = d.id
LEFT JOIN #temp_emp AS e ON a.id = e.code
WHERE 1 = 1
AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.h_style_customer AS tt (NOLOCK) WHERE tt.style_id = c.style_id)");

            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                // The keyword matches customer name, employee code or name, or box id. It must be
                // appended before the GROUP BY that closes this statement.
                if (filter.ContainsKey("filter_keywords"))
                {
                    sb.AppendLine(@"
AND (
   d.name like '%'+@filter_search_text+'%' 
OR e.employeid LIKE '%'+@filter_search_text+'%' 
OR e.employe_name LIKE '%'+@filter_search_text+'%'
OR a.boxid LIKE '%'+@filter_search_text+'%')");
                }
            }

            // Closes the #temp_order_data SELECT. Any condition meant for it has to come before
            // this line.
            sb.AppendLine(@"GROUP BY a.id,b.clothing_id");

            // #temp_data collects later documents per source order and clothing. Confirmed
            // u_indent rows ('仓发') start with mh_nums = nums. Their quota totals fill ph_nums, and
            // sells reached through quota and indent fill fh_nums. Confirmed u_moveplan rows of
            // d_type 0 and 1 (both '店调') start with ph_nums = nums, and their fh_nums come from
            // u_move or u_msell. Rows with no matching follow-up keep NULL there. The last UPDATE
            // must run after all of these. When the allocation is closed, it replaces ph_nums with
            // fh_nums. When the demand is closed, mh_nums takes that adjusted value instead of
            // nums. For example, nums 10, ph 8 and fh 6 with both flags '1' give ph 6 and mh 6.
            sb.AppendLine(@"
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

            // Rolls both sets up per style into temp_main. aa sums order quantities per clothing.
            // bb sums follow-up quantities and is LEFT JOINed, so clothing with no follow-ups
            // contributes NULL, which ISNULL treats as 0 in the differences. xpcy, xfcy and pfcy
            // are ordered minus allocated, ordered minus shipped, and allocated minus shipped.
            // qf_znums is ordered minus closed-order quantity minus shipped, kept only when
            // positive. For example, 20 - 5 - 12 = 3, while 20 - 5 - 16 gives NULL. temp_main is
            // spliced in as a table name, not passed as a parameter.
            sb.AppendLine(@"
SELECT CAST(c.id AS VARCHAR(50)) AS id,
       ROW_NUMBER() OVER(ORDER BY MAX(c.styleid) DESC) AS xuhao,
       MAX(d.supplierid) AS supplierid,
	   MAX(d.s_name) AS supplier_name,
	   MAX(c.styleid) AS styleid,
	   MAX(c.s_name) AS style_name,
       MAX(CASE WHEN ISNULL(c.image_url,'')!='' THEN @image_url+c.image_url ELSE null END) AS image_url, 
       SUM(aa.order_znums) AS order_znums,
       SUM(aa.indent_znums) AS indent_znums,
       SUM(bb.mh_znums) AS mh_znums,
	   SUM(bb.ph_znums) AS ph_znums,
	   SUM(bb.fh_znums) AS fh_znums,
       SUM(ISNULL(aa.indent_znums, 0) - ISNULL(bb.ph_znums, 0)) AS xpcy_znums,
       SUM(ISNULL(aa.indent_znums, 0) - ISNULL(bb.fh_znums, 0)) AS xfcy_znums,
       SUM(ISNULL(bb.ph_znums, 0) - ISNULL(bb.fh_znums, 0)) AS pfcy_znums,
	   SUM(aa.ov_indent_znums) AS ov_indent_znums,
	   SUM(CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) <= 0 THEN NULL ELSE ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) END) AS qf_znums
INTO " + temp_main + @"
FROM (
	SELECT a.clothing_id,
		   SUM(a.order_znums) AS order_znums,
		   SUM(a.indent_znums) AS indent_znums,
	       SUM(CASE WHEN ISNULL(a.ov_sure, 0) = 1 AND a.indent_znums > 0 THEN a.indent_znums ELSE 0 END) AS ov_indent_znums
	FROM #temp_order_data AS a
	GROUP BY a.clothing_id
) AS aa
LEFT JOIN (
	SELECT a.clothing_id,SUM(a.mh_nums) AS mh_znums,
           SUM(CASE WHEN a.xq_ov_sure = '1' THEN (CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END) ELSE a.ph_nums END) AS ph_znums,
           SUM(a.fh_nums) AS fh_znums
	FROM #temp_data AS a
	GROUP BY a.clothing_id
) AS bb ON aa.clothing_id = bb.clothing_id
INNER JOIN dbo.b_clothing AS b ON aa.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
LEFT JOIN dbo.b_supplier AS d ON c.supplier_id = d.id
WHERE 1 = 1");

            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                // This applies the style filter again per clothing row, so other styles that share
                // an order do not appear in the summary.
                if (filter.ContainsKey("style_id"))
                {
                    sb.AppendLine(@"AND b.style_id = @filter_style_id");
                }
            }

            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (filter.ContainsKey("filter_debttype"))
                {
                    // For both debt types, only clothing rows with a positive outstanding quantity
                    // are kept. A non-positive value becomes NULL, and NULL != 0 is not true, so
                    // the row drops out before grouping.
                    if (filter.GetString("filter_debttype").Equals("欠货") || filter.GetString("filter_debttype").Equals("欠款未核销"))
                    {
                        sb.AppendLine(@"AND CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) <= 0 THEN NULL ELSE ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) END != 0");
                    }
                }
            }

            // Closes the summary SELECT with one row per style. The updates that follow turn zero
            // differences into NULL, so only non-zero differences keep a value.
            sb.AppendLine(@"GROUP BY CAST(c.id AS VARCHAR(50))");


            // 防止异常数据出现
            sb.AppendLine(@"
UPDATE a SET a.xpcy_znums = NULL FROM " + temp_main + @" AS a WHERE ISNULL(xpcy_znums, 0) = 0
UPDATE a SET a.xfcy_znums = NULL FROM " + temp_main + @" AS a WHERE ISNULL(xfcy_znums, 0) = 0
UPDATE a SET a.pfcy_znums = NULL FROM " + temp_main + @" AS a WHERE ISNULL(pfcy_znums, 0) = 0");

            //脚本执行
            db.Execute(sb.ToString(), new
            {
                filter_sys_depot_id = p.Depot_Id,
                filter_depot_id = filter.GetString("depot_id"),
                filter_customer_id = filter.GetString("customer_id"),
                filter_style_id = filter.GetString("style_id"),
                filter_emp_id = filter.GetString("emp_id"),
                filter_states = filter.GetString("filter_states"),
                filter_begdate = string.IsNullOrWhiteSpace(filter.GetString("filter_begdate")) ? "1900-01-01" : filter.GetString("filter_begdate"),
                filter_enddate = string.IsNullOrWhiteSpace(filter.GetString("filter_enddate")) ? DateTime.Now.ToString("yyyy-MM-dd") : filter.GetString("filter_enddate"),
                filter_search_text = filter.GetString("filter_keywords"),
                image_url = image_url ?? "",
            });

            // The paging query only reads temp_main as the batch left it, so it must run after
            // db.Execute.
            StringBuilder sbm = new StringBuilder();
            sbm.AppendLine(
                @"SELECT * FROM " + temp_main + @" AS aa"
            );

            pt.Sql = sbm.ToString();                    //要分页的脚本

            // Pages are sorted by styleid descending, the same order used to number xuhao.
            pt.PrimaryKey = "styleid DESC";             //主键和排序

            // The paging query has no parameters, hence the empty object. The page table PageQuery
            // returns is passed back, not the pt that came in.
            DbPageTable pt2 = db.PageQuery(pt, new
            {
            });

            //返回
            return pt2;
        }

    }
}

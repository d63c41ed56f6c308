/*
 * Builds and runs one multi-statement T-SQL batch that summarises wholesale orders (d_type 17) for
 * a single style against the documents raised from them, and writes the result into the table
 * named by temp_main, then reads totals back from that table. GetWholeSaleOrderInfoByGroupSub
 * filters order ids into #temp_id, attaches employees in #temp_emp, sums the style's order lines
 * per order and SKU in #temp_order_data, and collects confirmed downstream indent, quota, sell,
 * move-plan, move and msell quantities in #temp_data. A last SELECT groups these per SKU, per
 * order or per customer into temp_main. GetWholeSaleOrderByGroupSummery expects that table to have
 * been filled by the first method under the same name.
 */
using System;
using System.Data.Common;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.OleDb;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {
        /// <summary>
        /// 获取批发订货会参赛款号订单信息（按款色码）
        /// </summary>
        public void GetWholeSaleOrderInfoByGroupSub(DbBase db, string style_id, string temp_main, string image_url, CloudParamEntity p)
        {
            // pdict is parsed from filterData once and feeds both the optional SQL fragments and
            // the parameter values passed to Execute at the end.
            DbObject pdict = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
            StringBuilder strSql = new StringBuilder();
            //单据是否做了日期范围限制
            bool isLimitDate = false;

            //读取单据限制条件
            DbObject paramsdict = JsonHelper.JsonToDbObject(Getparms(db, p.Depot_Id).GetString("paramjson"));
            // A positive depot setting P1021 turns on a rolling date window; zero or a missing
            // value leaves dates to the user filters further down.
            if (paramsdict.GetInt32("P1021") > 0)
            {
                // beginDate is the smaller of P1021 - 1 and (current year - 1900) * 365, a count
                // of tens of thousands of days; for P1021 = 31 it gives 30, so the window starts
                // 30 days before today.
                int beginDate = (DateTime.Now.Year - 1900) * 365 > paramsdict.GetInt32("P1021")-1 ? paramsdict.GetInt32("P1021")-1 : (DateTime.Now.Year - 1900) * 365;
                // These variables must be declared before the #temp_id query because its date
                // clauses read them; the window start is today minus beginDate days, clamped to
                // 1900-01-01 if that would be earlier, and the end is @filter_enddate as
                // yyyy-mm-dd text.
                strSql.AppendLine(string.Format(@"
DECLARE @filter_start_begdate VARCHAR(10),@filter_end_enddate VARCHAR(10);
SET @filter_start_begdate = CONVERT(VARCHAR(10), (SELECT CASE WHEN DATEDIFF(DAY, CONVERT(VARCHAR(10), '1900-01-01', 126), DATEADD(DAY, -{0},  GETDATE())) < 0 THEN CONVERT(VARCHAR(10),CONVERT(VARCHAR(10), '1900-01-01', 126), 126) ELSE DATEADD(DAY, -{1}, GETDATE()) END), 126)
SET @filter_end_enddate = CONVERT(VARCHAR(10), @filter_enddate, 126);", beginDate, beginDate));

                // Switches the date clauses below to the clamped window instead of the plain user
                // range.
                isLimitDate = true;
            }

            #region 取出订单条件内容信息
            // The AppendLine calls that follow add AND clauses to this WHERE, so nothing else may
            // be appended between here and the #temp_emp batch; chk_indentbh and indentbh_boxid
            // start as empty strings.
            strSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,CONVERT(VARCHAR(20),'') AS chk_indentbh,CONVERT(VARCHAR(2000),'') AS indentbh_boxid,a.boxid
INTO #temp_id
FROM dbo.u_order AS a (NOLOCK)
WHERE a.d_type = 17");

            // With the window active a date clause is always added: the start is the later of the
            // user's @filter_begdate and the window start, so a user cannot reach back past P1021
            // days.
            if (isLimitDate)
            {
                //根据参数来限制单据名称 日期范围
                if (pdict.ContainsKey("filter_cr_date"))
                {
                    // Each day range runs from 00:00:00 of the start date to 23:59:59 of the end
                    // date.
                    strSql.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else if (pdict.ContainsKey("filter_sure_date"))
                {
                    // Filtering on the confirm date also requires sure > 0, so unconfirmed orders
                    // drop out.
                    strSql.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else
                {
                    // With no date key given, creation date is used by default.
                    strSql.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
            }

            // Orders are always limited to the caller's depot.
            strSql.AppendLine("AND a.depot_id = @filter_sys_depot_id");

            // filter_type "-1" selects only orders with sure = -1; any other value, including a
            // missing one, excludes them.
            if (p.Get("filter_type").Value == "-1")
            {
                strSql.AppendLine("AND a.sure = -1");
            }
            else
            {
                strSql.AppendLine("AND a.sure != -1");
            }

            // All remaining order filters apply only when filterData is non-empty.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (pdict.ContainsKey("filter_states"))
                {
                    // "0" keeps unconfirmed orders, "2" keeps confirmed ones; any other value adds
                    // no clause.
                    if (pdict.GetString("filter_states") == "0")
                    {
                        strSql.AppendLine("AND a.sure = 0");
                    }
                    else if (pdict.GetString("filter_states") == "2")
                    {
                        strSql.AppendLine("AND a.sure > 0");
                    }
                }

                if (pdict.ContainsKey("filter_print"))
                {
                    // "0" means printed at least once and "1" means never printed; a NULL print
                    // count counts as 0.
                    if (pdict.GetString("filter_print") == "0")
                    {
                        strSql.AppendLine("AND ISNULL(a.prn_count,0) > 0");
                    }
                    else if (pdict.GetString("filter_print") == "1")
                    {
                        strSql.AppendLine("AND ISNULL(a.prn_count,0) = 0");
                    }
                }

                // Without the P1021 window a date range is added only when a date key is present;
                // the Execute call defaults an empty begin date to 1900-01-01 and an empty end
                // date to today.
                if (!isLimitDate)
                {
                    if (pdict.ContainsKey("filter_cr_date"))
                    {
                        strSql.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                    else if (pdict.ContainsKey("filter_sure_date"))
                    {
                        strSql.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                }
                if (pdict.ContainsKey("emp_id"))
                {
                    // Keeps orders that have the given employee in u_orderemp.
                    strSql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_orderemp AS t1 (NOLOCK) WHERE t1.emp_id = @filter_emp_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }

                if (pdict.ContainsKey("filter_billtype")) //多品牌店铺单据分类查询
                {

                    // Only the exact text 商城订单 matches; any other value, including a NULL selltype
                    // read as '', goes to the else branch.
                    if (pdict.GetString("filter_billtype").Equals("商城订单"))
                    {
                        strSql.AppendLine("AND isnull(a.selltype,'')='商城订单' ");
                    }
                    else
                    {
                        strSql.AppendLine("AND isnull(a.selltype,'')<>'商城订单' ");
                    }

                }
                //款号搜索
                if (pdict.ContainsKey("style_id"))
                {
                    // Keeps orders with at least one line whose clothing belongs to the filtered
                    // style.
                    strSql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_ordersub AS t1 (NOLOCK) INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }
                if (pdict.ContainsKey("customer_id"))
                {
                    // Restricts to one customer.
                    strSql.AppendLine("AND a.customer_id = @filter_customer_id");
                }
            }
            #endregion

            #region 取出单据业务员、订货订单数、款色码数据情况
            // #temp_emp holds one row per order, taking MAX of employee code and MAX of name
            // separately, so with several employees the two columns may come from different
            // people. #temp_order_data keeps only lines of @style_id whose style is absent from
            // h_style_customer; for lines of 5 and -2, order_znums is 3 and indent_znums is 5.
            strSql.AppendLine(@"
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
AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.h_style_customer AS tt (NOLOCK) WHERE tt.style_id = c.style_id)
AND c.style_id = @style_id");
            // These filters extend the #temp_order_data WHERE, so they must come before its GROUP
            // BY.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (pdict.ContainsKey("filter_keywords"))
                {
                    // Because #temp_emp is LEFT joined, orders without an employee can still match
                    // on customer name or boxid.
                    strSql.AppendLine(@"
AND (
   d.name like '%'+@filter_search_text+'%' 
OR e.employeid LIKE '%'+@filter_search_text+'%' 
OR e.employe_name LIKE '%'+@filter_search_text+'%'
OR a.boxid LIKE '%'+@filter_search_text+'%')");
                }
                // Colour and size filters narrow lines to one SKU attribute of the style.
                if (pdict.ContainsKey("color_id"))
                {
                    strSql.AppendLine("AND c.color_id = @filter_color_id");
                }
                if (pdict.ContainsKey("size_id"))
                {
                    strSql.AppendLine("AND c.size_id = @filter_size_id");
                }
            }
            // Closes the #temp_order_data query; appending further WHERE text after this line
            // would break the batch.
            strSql.AppendLine("GROUP BY a.id,b.clothing_id");
            #endregion

            // #temp_data gets one row per downstream document and clothing, filled in three
            // stages: confirmed u_indent rows ('仓发') with quota totals in ph_nums and sell totals
            // in fh_nums, then confirmed u_moveplan rows of d_type 0 with u_move totals, then
            // d_type 1 rows with u_msell totals, both labelled '店调'. The closing UPDATE swaps in
            // fh_nums when the allocation is closed: nums 10, ph 8, fh 6 with both flags '1' gives
            // ph_nums 6 and mh_nums 6. mh_nums repeats the CASE instead of reading the new ph_nums
            // because every SET expression in one UPDATE sees the row's values from before the
            // update.
            strSql.AppendLine(@"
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

            #region 按sku分组，统计订单和相关配货信息
            // dtype_name picks the grouping: 按SKU per clothing, 按单 per order, 按客户 per customer;
            // any other value appends no final SELECT, so the temp_main table is not created.
            if (p.Get("dtype_name").Value == "按SKU")
            {
                // aa sums order quantities per clothing and bb sums downstream quantities per
                // clothing, recomputing ph_znums with the same closed-flag rule. The differences
                // are indent minus allocated, indent minus shipped and allocated minus shipped,
                // each turned to NULL when zero. qf_znums keeps indent - closed indent - shipped
                // only when positive: indent 10, closed 0, shipped 6 gives 4, while shipped 12
                // gives NULL. Rows are numbered by style, colour, size show order and size id.
                strSql.AppendLine(@"
SELECT CAST(b.id AS VARCHAR(50)) AS id,
       ROW_NUMBER() OVER(ORDER BY MAX(c.styleid),MAX(d.colorid),MAX(e.showorder),MAX(e.sizeid)) AS xuhao,
       MAX(f.supplierid) AS supplierid,
	   MAX(f.s_name) AS supplier_name,
	   MAX(b.clothingid) AS clothingid,
	   MAX(c.styleid) AS styleid,
	   MAX(c.s_name) AS style_name,
	   MAX(d.colorid) AS colorid,
	   MAX(d.colorname) AS color_name,
	   MAX(e.sizeid) AS sizeid,
	   MAX(e.sizename) AS size_name,
       MAX(CASE WHEN ISNULL(c.image_url,'')!='' THEN @image_url+c.image_url ELSE null END) AS image_url, 
       SUM(aa.order_znums) AS order_znums,
       SUM(aa.indent_znums) AS indent_znums,
       SUM(bb.mh_znums) AS mh_znums,
	   SUM(bb.ph_znums) AS ph_znums,
	   SUM(bb.fh_znums) AS fh_znums,
       NULLIF(SUM(ISNULL(aa.indent_znums, 0) - ISNULL(bb.ph_znums, 0)), 0) AS xpcy_znums,
       NULLIF(SUM(ISNULL(aa.indent_znums, 0) - ISNULL(bb.fh_znums, 0)), 0) AS xfcy_znums,
       NULLIF(SUM(ISNULL(bb.ph_znums, 0) - ISNULL(bb.fh_znums, 0)), 0) AS pfcy_znums,
	   SUM(aa.ov_indent_znums) AS ov_indent_znums,
	   NULLIF(SUM(CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) <= 0 THEN NULL ELSE ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) END), 0) AS qf_znums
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
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
LEFT JOIN dbo.b_supplier AS f ON c.supplier_id = f.id
WHERE 1 = 1");

                // Filters here go on the final SELECT's WHERE, after the joins to style, colour
                // and size.
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    //款号搜索
                    if (pdict.ContainsKey("style_id"))
                    {
                        strSql.AppendLine("AND c.style_id = @filter_style_id");
                    }
                }
                // The debt filter is evaluated per joined row before grouping.
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (pdict.ContainsKey("filter_debttype"))
                    {
                        if (pdict.GetString("filter_debttype").Equals("欠货") || pdict.GetString("filter_debttype").Equals("欠款未核销"))
                        {
                            // The CASE yields NULL when the shortfall is zero or less, and NULL !=
                            // 0 is not true, so only rows with a positive shortfall stay.
                            strSql.AppendLine("AND CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) <= 0 THEN NULL ELSE ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) END != 0");
                        }
                    }
                }

                // Grouping by the clothing id text gives one row per SKU.
                strSql.AppendLine("GROUP BY CAST(b.id AS VARCHAR(50))");
            }
            else if (p.Get("dtype_name").Value == "按单")
            {

                // Per order, both sides are summed by order id; xuhao sorts by the MM-DD text cut
                // from set_date, and set_date and sure_date are shown in that five-character form.
                strSql.AppendLine(@"
SELECT CAST(b.id AS VARCHAR(50)) AS id,
       ROW_NUMBER() OVER(ORDER BY MAX(RIGHT(CAST(b.set_date AS DATE),5))) AS xuhao,
	   MAX(b.code) AS code,
	   MAX(b.boxid) AS boxid,
       MAX(RIGHT(CAST(b.set_date AS DATE),5)) AS set_date,
       MAX(RIGHT(CAST(b.sure_date AS DATE),5)) AS sure_date,
	   MAX(j.name) AS customer_name,
	   MAX(b.selltype) AS selltype,
	   MAX(b.cr_name) AS cr_name,
	   MAX(b.cr_date) AS cr_date,
	   MAX(b.comment) AS comment,
       SUM(aa.order_znums) AS order_znums,
       SUM(aa.indent_znums) AS indent_znums,
       SUM(bb.mh_znums) AS mh_znums,
	   SUM(bb.ph_znums) AS ph_znums,
	   SUM(bb.fh_znums) AS fh_znums,
       NULLIF(SUM(ISNULL(aa.indent_znums, 0) - ISNULL(bb.ph_znums, 0)), 0) AS xpcy_znums,
       NULLIF(SUM(ISNULL(aa.indent_znums, 0) - ISNULL(bb.fh_znums, 0)), 0) AS xfcy_znums,
       NULLIF(SUM(ISNULL(bb.ph_znums, 0) - ISNULL(bb.fh_znums, 0)), 0) AS pfcy_znums,
	   SUM(aa.ov_indent_znums) AS ov_indent_znums,
	   NULLIF(SUM(CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) <= 0 THEN NULL ELSE ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) END), 0) AS qf_znums
INTO " + temp_main + @"
FROM (
	SELECT a.id AS order_id,
		   SUM(a.order_znums) AS order_znums,
		   SUM(a.indent_znums) AS indent_znums,
	       SUM(CASE WHEN ISNULL(a.ov_sure, 0) = 1 AND a.indent_znums > 0 THEN a.indent_znums ELSE 0 END) AS ov_indent_znums
	FROM #temp_order_data AS a
	GROUP BY a.id
) AS aa
LEFT JOIN (
	SELECT a.order_id,SUM(a.mh_nums) AS mh_znums,
           SUM(CASE WHEN a.xq_ov_sure = '1' THEN (CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END) ELSE a.ph_nums END) AS ph_znums,
           SUM(a.fh_nums) AS fh_znums
	FROM #temp_data AS a
	GROUP BY a.order_id
) AS bb ON aa.order_id = bb.order_id
INNER JOIN dbo.u_order AS b ON aa.order_id = b.id
LEFT JOIN dbo.h_customer AS j ON b.customer_id = j.id
WHERE 1 = 1");

                // Style filtering here checks the order's own lines against u_ordersub, since this
                // grouping has no clothing join.
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    //款号搜索
                    if (pdict.ContainsKey("style_id"))
                    {
                        strSql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM dbo.u_ordersub AS t1 (NOLOCK) INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id AND t1.code = b.id)");
                    }
                }
                // Same positive-shortfall test as the SKU grouping, applied per order row.
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (pdict.ContainsKey("filter_debttype"))
                    {
                        if (pdict.GetString("filter_debttype").Equals("欠货") || pdict.GetString("filter_debttype").Equals("欠款未核销"))
                        {
                            strSql.AppendLine("AND CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) <= 0 THEN NULL ELSE ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) END != 0");
                        }
                    }
                }
                // One output row per order.
                strSql.AppendLine("GROUP BY CAST(b.id AS VARCHAR(50))");
            }
            else if (p.Get("dtype_name").Value == "按客户")
            {
                // Quantities are still summed per order first, then joined through u_order to the
                // customer and regrouped by customer id; orders whose customer has no h_customer
                // row share a NULL id group.
                strSql.AppendLine(@"
SELECT CAST(j.id AS VARCHAR(50)) AS id,
       ROW_NUMBER() OVER(ORDER BY MAX(j.name)) AS xuhao,
	   MAX(j.name) AS customer_name,

       SUM(aa.order_znums) AS order_znums,
       SUM(aa.indent_znums) AS indent_znums,
       SUM(bb.mh_znums) AS mh_znums,
	   SUM(bb.ph_znums) AS ph_znums,
	   SUM(bb.fh_znums) AS fh_znums,
       NULLIF(SUM(ISNULL(aa.indent_znums, 0) - ISNULL(bb.ph_znums, 0)), 0) AS xpcy_znums,
       NULLIF(SUM(ISNULL(aa.indent_znums, 0) - ISNULL(bb.fh_znums, 0)), 0) AS xfcy_znums,
       NULLIF(SUM(ISNULL(bb.ph_znums, 0) - ISNULL(bb.fh_znums, 0)), 0) AS pfcy_znums,
	   SUM(aa.ov_indent_znums) AS ov_indent_znums,
	   NULLIF(SUM(CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) <= 0 THEN NULL ELSE ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) END), 0) AS qf_znums
INTO " + temp_main + @"
FROM (
	SELECT a.id AS order_id,
		   SUM(a.order_znums) AS order_znums,
		   SUM(a.indent_znums) AS indent_znums,
	       SUM(CASE WHEN ISNULL(a.ov_sure, 0) = 1 AND a.indent_znums > 0 THEN a.indent_znums ELSE 0 END) AS ov_indent_znums
	FROM #temp_order_data AS a
	GROUP BY a.id
) AS aa
LEFT JOIN (
	SELECT a.order_id,SUM(a.mh_nums) AS mh_znums,
           SUM(CASE WHEN a.xq_ov_sure = '1' THEN (CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END) ELSE a.ph_nums END) AS ph_znums,
           SUM(a.fh_nums) AS fh_znums
	FROM #temp_data AS a
	GROUP BY a.order_id
) AS bb ON aa.order_id = bb.order_id
INNER JOIN dbo.u_order AS b ON aa.order_id = b.id
LEFT JOIN dbo.h_customer AS j ON b.customer_id = j.id
WHERE 1 = 1");

                // Style filtering checks each order's lines, as in the per-order grouping.
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    //款号搜索
                    if (pdict.ContainsKey("style_id"))
                    {
                        strSql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM dbo.u_ordersub AS t1 (NOLOCK) INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id AND t1.code = b.id)");
                    }
                }
                // Each order row must have a positive shortfall before it is folded into its
                // customer.
                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (pdict.ContainsKey("filter_debttype"))
                    {
                        if (pdict.GetString("filter_debttype").Equals("欠货") || pdict.GetString("filter_debttype").Equals("欠款未核销"))
                        {
                            strSql.AppendLine("AND CASE WHEN ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) <= 0 THEN NULL ELSE ISNULL(aa.indent_znums, 0) - ISNULL(aa.ov_indent_znums, 0) - ISNULL(bb.fh_znums, 0) END != 0");
                        }
                    }
                }
                // One output row per customer, numbered by customer name.
                strSql.AppendLine("GROUP BY CAST(j.id AS VARCHAR(50))");
            }
            #endregion

            ((DbFactory)db).Execute(strSql.ToString(), new {
                style_id = style_id,
                depot_id = p.Depot_Id,
                filter_sys_depot_id = p.Depot_Id,
                filter_customer_id = pdict.GetString("customer_id"),
                filter_style_id = pdict.GetString("style_id"),
                filter_color_id = pdict.GetString("color_id"),
                filter_size_id = pdict.GetString("size_id"),
                filter_emp_id = pdict.GetString("emp_id"),
                filter_states = pdict.GetString("filter_states"),
                filter_begdate=string.IsNullOrWhiteSpace(pdict.GetString("filter_begdate")) ? "1900-01-01" : pdict.GetString("filter_begdate"),
                filter_enddate=string.IsNullOrWhiteSpace(pdict.GetString("filter_enddate")) ? DateTime.Now.ToString("yyyy-MM-dd") : pdict.GetString("filter_enddate"),
                filter_search_text = pdict.GetString("filter_keywords"),
                image_url = image_url ?? "" });
        }

        /// <summary>
        /// Returns a single totals row from the table filled by GetWholeSaleOrderInfoByGroupSub,
        /// using only columns that all three groupings produce.
        /// </summary>
        public DbArray GetWholeSaleOrderByGroupSummery(DbBase db, string temp_main)
        {
            StringBuilder strSql = new StringBuilder();
            // The row count goes into the states column under the label 合计; SUM skips NULL
            // qf_znums values, so rows with no shortfall add nothing to that total.
            strSql.AppendLine(@"
SELECT '合计' AS xuhao,
       count(1) AS states,
       SUM(order_znums) AS order_znums,
       SUM(indent_znums) AS indent_znums,
       SUM(qf_znums) AS qf_znums
FROM " + temp_main + " AS a");

            // The query has no parameters; the table name is joined into the SQL text.
            return ((DbFactory)db).Query(strSql.ToString(), new { });
        }
    }
}

/*
 * Computes, for one indent, how much of each clothing item is still unfilled, how much other open
 * scheduling orders still claim, and the stock against those claims, and writes the rows into the
 * table named by temp. Each method reads the indent id and a parameter bag, builds one
 * multi-statement SQL batch, and runs it through db.Execute; the caller then reads the result
 * table. All three pick competing orders the same way. Orders with a boxid count only when
 * confirmed before the indent, and orders without one count at any date. Each competing line is
 * reduced by its allocated or shipped quantity. The outputs differ in grain: per clothing item,
 * per competing order line, and per style.
 */
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAIndent
    {        
        /// <summary>
        /// Fills temp with one row per clothing item of the indent that still has an unallocated
        /// quantity. Each row shows that quantity, what other open scheduling orders still claim,
        /// and the depot stock before and after both claims.
        /// </summary>
        public void CheckIndentBhPnums(Cloud.Public.DbBase db, string indent_id, string temp, Cloud.Public.CloudParamEntity p)
        {
            // The stock depot defaults to the indent's own setdepot_id, which feeds the @depot_id
            // parameter of the b_stock join at the end of the batch.
            string setdepot_id = db.QueryItem(@"SELECT a.setdepot_id FROM dbo.u_indent AS a WHERE a.id = @indent_id", new { indent_id = indent_id }).GetString("setdepot_id");
            // A non-blank filter_form_setdpt replaces the indent's depot so stock can be checked
            // in another depot; a blank or whitespace value keeps the default.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_form_setdpt").Value))
            {
                setdepot_id = p.Get("filter_form_setdpt").Value;
            }

            StringBuilder sql = new StringBuilder();
            // Competing lines come from other confirmed, unclosed scheduling orders that share a
            // clothing item with this indent. Boxid orders must be confirmed before this indent's
            // reference date: its sure_date if confirmed, the current time if not, or the 1900
            // date when by_first_sell is set, which admits none. nums nets this indent's lines
            // against unclosed quota quantities, or against shipped sell quantities once a quota
            // is closed; scheduling_nums nets competing lines the same way.
            sql.AppendLine(@"
--排单数据
IF OBJECT_ID('tempdb..#temp_scheduling_data') <> 0 DROP TABLE #temp_scheduling_data
CREATE TABLE #temp_scheduling_data
(
	id BIGINT,
	clothing_id BIGINT,
	nums INT
)

--小程序排单
INSERT INTO #temp_scheduling_data(id,clothing_id,nums)
SELECT a.id,b.clothing_id,b.nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND a.by_scheduling = 1
AND a.id != @indent_id
AND ISNULL(a.ov_sure, 0) = 0
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 1 AND a.sure_date < (SELECT TOP 1 CASE WHEN ISNULL(k1.by_first_sell, 0) = 1 THEN '1900-01-01 00:00:00' ELSE (CASE WHEN ISNULL(k1.sure, 0) = 1 THEN k1.sure_date ELSE GETDATE() END) END AS sure_date FROM dbo.u_indent AS k1 WHERE k1.id = @indent_id)
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_indent AS t1 INNER JOIN dbo.u_indentsub AS t2 ON t1.id = t2.code WHERE t1.id = @indent_id AND b.clothing_id = t2.clothing_id)
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date;

--总部排单数据（排除明细已结案的排单数据）
INSERT INTO #temp_scheduling_data(id,clothing_id,nums)
SELECT a.id,b.clothing_id,b.nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND a.by_scheduling = 1
AND a.id != @indent_id
AND ISNULL(a.ov_sure, 0) = 0
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 0
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_indent AS t1 INNER JOIN dbo.u_indentsub AS t2 ON t1.id = t2.code WHERE t1.id = @indent_id AND b.clothing_id = t2.clothing_id)
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date;

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data(clothing_id BIGINT,	nums INT,scheduling_nums INT)

--参照单据 -已完成
INSERT INTO #temp_data(clothing_id,nums)
SELECT b.clothing_id,b.nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE a.id = @indent_id

INSERT INTO #temp_data(clothing_id,nums)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
SELECT b.clothing_id,-1 * SUM(b.nums) AS nums
FROM dbo.u_quota AS a 
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
WHERE ISNULL(a.ov_sure,0) = 0 AND a.cz_id = @indent_id
GROUP BY b.clothing_id

INSERT INTO #temp_data(clothing_id,nums)
--参照数量，结案单据取发货数量
SELECT c.clothing_id,-1 * SUM(c.nums) AS nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0 AND a.cz_id = @indent_id
GROUP BY c.clothing_id

--参照单据 -已完成
INSERT INTO #temp_data(clothing_id,scheduling_nums)
SELECT b.clothing_id,b.nums AS scheduling_nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #temp_scheduling_data AS d ON a.id = d.id AND b.clothing_id = d.clothing_id
WHERE ISNULL(b.scheduling_ov_sure, 0) = 0

INSERT INTO #temp_data(clothing_id,scheduling_nums)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
SELECT b.clothing_id,-1 * SUM(b.nums) AS nums
FROM dbo.u_quota AS a 
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND b.clothing_id = d.clothing_id
WHERE ISNULL(a.ov_sure,0) = 0
GROUP BY b.clothing_id

INSERT INTO #temp_data(clothing_id,scheduling_nums)
--参照数量，结案单据取发货数量
SELECT c.clothing_id,-1 * SUM(c.nums) AS nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND c.clothing_id = d.clothing_id
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0
GROUP BY c.clothing_id

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.clothing_id,SUM(a.nums) AS nums,SUM(a.scheduling_nums) AS scheduling_nums
INTO #temp_main
FROM #temp_data AS a
GROUP BY a.clothing_id
HAVING SUM(a.nums) != 0;

SELECT a.clothing_id,
	   b.clothingid,
	   d.styleid,
	   d.s_name AS style_name,
	   e.colorid,
	   e.colorname AS color_name,
	   f.sizeid,
	   ISNULL(a.nums, 0) AS nums,
	   ISNULL(c.p_num, 0) AS stock_nums,
	   ISNULL(a.scheduling_nums, 0) AS scheduling_nums,
       ISNULL(c.p_num, 0) - ISNULL(a.nums, 0) - ISNULL(a.scheduling_nums, 0) AS stock_cynums,
       ISNULL(c.p_num, 0) - ISNULL(a.scheduling_nums, 0) AS kp_stock_nums
INTO " + temp + @"
FROM #temp_main AS a
INNER JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
LEFT JOIN dbo.b_stock AS c (NOLOCK) ON c.depot_id = @depot_id AND b.id = c.clothing_id
LEFT JOIN dbo.b_style AS d (NOLOCK) ON b.style_id = d.id
LEFT JOIN dbo.b_color AS e (NOLOCK) ON b.color_id = e.id
LEFT JOIN dbo.b_size AS f (NOLOCK) ON b.size_id = f.id
ORDER BY d.styleid,e.colorid,f.showorder;");

            // HAVING SUM(nums) != 0 keeps only items this indent still needs; an item seen only on
            // competing orders has a NULL sum and is dropped. Missing b_stock rows count as 0
            // stock. With stock 10, nums 4 and scheduling_nums 3, stock_cynums is 10 - 4 - 3 = 3
            // and kp_stock_nums is 10 - 3 = 7. temp is spliced in as a SELECT INTO target, so that
            // table must not already exist.
            db.Execute(sql.ToString(), new { indent_id = indent_id, depot_id = setdepot_id });
        }
        
        /// <summary>
        /// 按排单没有结案的单子查询
        /// </summary>
        public void QueryIndentBhSchedulingByBill(Cloud.Public.DbBase db, string indent_id, string temp, Cloud.Public.CloudParamEntity p)
        {
            // Fills temp with one row per competing order and clothing item that is still
            // unallocated, carrying the order's header and depot names. The indent itself only
            // decides which clothing items are considered, and scheduling_screen is an optional
            // text filter.
            string screen = p.Get("scheduling_screen").Value;

            StringBuilder sql = new StringBuilder();
            // is_weixin is 1 for rows from boxid orders and 0 otherwise; negative allocation rows
            // copy the matched order's header. The shipped-quantity insert joins a DISTINCT copy
            // because the table already holds negative quota rows that differ only in
            // scheduling_nums, and each would otherwise subtract the sell line again. Grouping by
            // order, clothing and is_weixin nets them: a line of 5 with an open quota of 2 and a
            // closed quota that shipped 1 leaves 2. Lines netting to 0 are dropped.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_scheduling_data') <> 0 DROP TABLE #temp_scheduling_data
CREATE TABLE #temp_scheduling_data
(
	id BIGINT,
	boxid BIGINT,
	code VARCHAR(100),
	setdepot_id BIGINT,
	depot_id BIGINT,
	clothing_id BIGINT,
	scheduling_nums INT,
	sure_date DATETIME,
	is_weixin BIT
)

--小程序排单
INSERT INTO #temp_scheduling_data(id,boxid,code,setdepot_id,depot_id,clothing_id,scheduling_nums,sure_date,is_weixin)
SELECT a.id,a.boxid,a.code,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,a.sure_date,1 AS is_weixin
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND a.by_scheduling = 1
AND a.id != @indent_id
AND ISNULL(a.ov_sure, 0) = 0
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 1 AND a.sure_date < (SELECT TOP 1 CASE WHEN ISNULL(k1.by_first_sell, 0) = 1 THEN '1900-01-01 00:00:00' ELSE (CASE WHEN ISNULL(k1.sure, 0) = 1 THEN k1.sure_date ELSE GETDATE() END) END AS sure_date FROM dbo.u_indent AS k1 WHERE k1.id = @indent_id)
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_indent AS t1 INNER JOIN dbo.u_indentsub AS t2 ON t1.id = t2.code WHERE t1.id = @indent_id AND b.clothing_id = t2.clothing_id)
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date;

--总部排单数据（排除明细已结案的排单数据）
INSERT INTO #temp_scheduling_data(id,boxid,code,setdepot_id,depot_id,clothing_id,scheduling_nums,sure_date,is_weixin)
SELECT a.id,a.boxid,a.code,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,a.sure_date,0 AS is_weixin
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND a.by_scheduling = 1
AND a.id != @indent_id
AND ISNULL(a.ov_sure, 0) = 0
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 0
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_indent AS t1 INNER JOIN dbo.u_indentsub AS t2 ON t1.id = t2.code WHERE t1.id = @indent_id AND b.clothing_id = t2.clothing_id)
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date;

INSERT INTO #temp_scheduling_data(id,boxid,code,setdepot_id,depot_id,clothing_id,scheduling_nums,sure_date,is_weixin)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
SELECT d.id,d.boxid,d.code,d.setdepot_id,d.depot_id,b.clothing_id,-1 * b.nums AS scheduling_nums,d.sure_date,d.is_weixin
FROM dbo.u_quota AS a 
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND b.clothing_id = d.clothing_id
WHERE ISNULL(a.ov_sure,0) = 0

INSERT INTO #temp_scheduling_data(id,boxid,code,setdepot_id,depot_id,clothing_id,scheduling_nums,sure_date,is_weixin)
--参照数量，结案单据取发货数量
SELECT d.id,d.boxid,d.code,d.setdepot_id,d.depot_id,c.clothing_id,-1 * c.nums AS scheduling_nums,d.sure_date,d.is_weixin
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
INNER JOIN (SELECT DISTINCT id,boxid,code,setdepot_id,depot_id,clothing_id,sure_date,is_weixin FROM #temp_scheduling_data) AS d ON a.cz_id = d.id AND c.clothing_id = d.clothing_id
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT id,MAX(a.boxid) AS boxid,MAX(a.code) AS code,MAX(a.setdepot_id) AS setdepot_id,
       MAX(a.depot_id) AS depot_id,clothing_id,SUM(a.scheduling_nums) AS scheduling_nums,MAX(sure_date) AS sure_date,a.is_weixin
INTO #temp_main
FROM #temp_scheduling_data AS a
GROUP BY a.id,a.clothing_id,is_weixin
HAVING SUM(a.scheduling_nums) != 0;

SELECT a.id,
	   a.boxid,
	   a.code,
	   a.setdepot_id,
	   b.depotid AS setdepotid,
	   b.s_name AS setdepot_name,
	   a.depot_id,
	   c.depotid AS depotid,
	   c.s_name AS depot_name,
	   a.clothing_id,
	   d.clothingid,
	   e.styleid,
	   e.s_name AS style_name,
	   f.colorid,
	   f.colorname AS color_name,
	   g.sizeid,
	   ISNULL(a.scheduling_nums, 0) AS scheduling_nums,
	   a.sure_date,
	   a.is_weixin
INTO " + temp + @"
FROM #temp_main AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN b_depot AS c ON a.depot_id = c.id
INNER JOIN dbo.b_clothing AS d (NOLOCK) ON a.clothing_id = d.id
LEFT JOIN dbo.b_style AS e (NOLOCK) ON d.style_id = e.id
LEFT JOIN dbo.b_color AS f (NOLOCK) ON d.color_id = f.id
LEFT JOIN dbo.b_size AS g (NOLOCK) ON d.size_id = g.id
WHERE 1 = 1 " + (!string.IsNullOrWhiteSpace(screen) ? "AND (a.boxid LIKE '%' + @screen + '%' OR a.code LIKE '%' + @screen + '%' OR e.styleid LIKE '%' + @screen + '%' OR f.colorname LIKE '%' + @screen + '%' OR g.sizeid LIKE '%' + @screen + '%')" : @"") + @"
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date,e.styleid,f.colorid,g.showorder;");

            // Both depot joins are inner, so an order whose setdepot_id or depot_id has no b_depot
            // row is left out. A set screen keeps rows whose boxid, code, style id, colour name or
            // size id contain it. It is passed as @screen, and ?? string.Empty gives a value when
            // it is null. Orders without a boxid sort first, then by confirmation date, style,
            // colour and size order.
            db.Execute(sql.ToString(), new { indent_id = indent_id, screen = screen ?? string.Empty });
        }

        /// <summary>
        /// 按排单没有结案的单子查询 按款
        /// </summary>
        public void QueryIndentBhSchedulingBySty(Cloud.Public.DbBase db, string indent_id, string temp, Cloud.Public.CloudParamEntity p)
        {
            // Fills temp with one row per style, comparing this indent's ordered, closed and
            // still-open quantities with what competing orders claim and with the stock of the
            // indent's own depot.
            string screen = p.Get("scheduling_screen").Value;

            // Unlike CheckIndentBhPnums, the depot here is always the indent's setdepot_id, and no
            // parameter overrides it.
            string setdepot_id = db.QueryItem(@"SELECT a.setdepot_id FROM dbo.u_indent AS a WHERE a.id = @indent_id", new { indent_id = indent_id }).GetString("setdepot_id");

            StringBuilder sql = new StringBuilder();
            // Negative allocation rows are inserted with a NULL id, so the later shipped-quantity
            // join on d.id cannot match them and sell lines are not subtracted again for them.
            // Competing quantities are summed per clothing item only. scheduling_ov_sure is the
            // largest line flag per item, and the style takes the smallest of those.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_scheduling_data') <> 0 DROP TABLE #temp_scheduling_data
CREATE TABLE #temp_scheduling_data
(
	id BIGINT,
	clothing_id BIGINT,
	scheduling_nums INT,
	sure_date DATETIME,
	is_weixin BIT
)

--小程序排单
INSERT INTO #temp_scheduling_data(id,clothing_id,scheduling_nums)
SELECT a.id,b.clothing_id,b.nums AS scheduling_nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND a.by_scheduling = 1
AND a.id != @indent_id
AND ISNULL(a.ov_sure, 0) = 0
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 1 AND a.sure_date < (SELECT TOP 1 CASE WHEN ISNULL(k1.by_first_sell, 0) = 1 THEN '1900-01-01 00:00:00' ELSE (CASE WHEN ISNULL(k1.sure, 0) = 1 THEN k1.sure_date ELSE GETDATE() END) END AS sure_date FROM dbo.u_indent AS k1 WHERE k1.id = @indent_id)
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_indent AS t1 INNER JOIN dbo.u_indentsub AS t2 ON t1.id = t2.code WHERE t1.id = @indent_id AND b.clothing_id = t2.clothing_id)

--总部排单数据（排除明细已结案的排单数据）
INSERT INTO #temp_scheduling_data(id,clothing_id,scheduling_nums)
SELECT a.id,b.clothing_id,b.nums AS scheduling_nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND a.by_scheduling = 1
AND a.id != @indent_id
AND ISNULL(a.ov_sure, 0) = 0
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 0
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_indent AS t1 INNER JOIN dbo.u_indentsub AS t2 ON t1.id = t2.code WHERE t1.id = @indent_id AND b.clothing_id = t2.clothing_id)

INSERT INTO #temp_scheduling_data(clothing_id,scheduling_nums)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
SELECT b.clothing_id,-1 * b.nums AS scheduling_nums
FROM dbo.u_quota AS a 
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND b.clothing_id = d.clothing_id
WHERE ISNULL(a.ov_sure,0) = 0

INSERT INTO #temp_scheduling_data(clothing_id,scheduling_nums)
--参照数量，结案单据取发货数量
SELECT c.clothing_id,-1 * c.nums AS scheduling_nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND c.clothing_id = d.clothing_id
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main(clothing_id BIGINT,nums INT,over_nums INT,xqph_nums INT,scheduling_nums INT, scheduling_ov_sure INT)

INSERT INTO #temp_main(clothing_id, scheduling_nums)
SELECT a.clothing_id,SUM(a.scheduling_nums) AS scheduling_nums
FROM #temp_scheduling_data AS a
GROUP BY a.clothing_id
HAVING SUM(a.scheduling_nums) != 0;

INSERT INTO #temp_main(clothing_id, nums, scheduling_ov_sure)
SELECT b.clothing_id,SUM(b.nums) AS nums,MAX(CAST(ISNULL(b.scheduling_ov_sure, 0) AS INT)) AS scheduling_ov_sure
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND a.by_scheduling = 1
AND a.id = @indent_id
GROUP BY b.clothing_id

--更新需求补货 结案数量
INSERT INTO #temp_main(clothing_id, over_nums)
SELECT a.clothing_id,SUM(ISNULL(a.nums, 0)) AS znums
FROM dbo.u_indentsub AS a
WHERE ISNULL(a.scheduling_ov_sure, 0) = 1 AND a.code = @indent_id
GROUP BY a.clothing_id
UNION ALL
SELECT k1.clothing_id,-1 * SUM(k1.quota_nums) AS xqph_nums
FROM dbo.view_quotaref_ovnums AS k1
WHERE ISNULL(k1.indent_id, '') = @indent_id
AND EXISTS(
	SELECT a.clothing_id
	FROM dbo.u_indentsub AS a
	WHERE ISNULL(a.scheduling_ov_sure, 0) = 1 AND a.code = @indent_id
	AND k1.clothing_id = a.clothing_id
	GROUP BY a.clothing_id
)
GROUP BY k1.clothing_id

INSERT INTO #temp_main(clothing_id, xqph_nums)
SELECT k1.clothing_id,SUM(k1.quota_nums) AS xqph_nums
FROM dbo.view_quotaref_ovnums AS k1
WHERE ISNULL(k1.indent_id, '') = @indent_id
GROUP BY k1.clothing_id

SELECT '按款' AS table_name,
       CAST(d.style_id AS VARCHAR(100)) AS style_id,
	   MAX(e.styleid) AS styleid,
	   MAX(e.s_name) AS style_name,
	   SUM(ISNULL(a.nums, 0)) AS nums,
	   SUM(ISNULL(a.over_nums, 0)) AS over_nums,
	   SUM(ISNULL(a.nums, 0) - ISNULL(a.xqph_nums, 0) - ISNULL(a.over_nums, 0)) AS wp_nums,
	   SUM(ISNULL(a.scheduling_nums, 0)) AS scheduling_nums,
	   SUM(ISNULL(h.p_num, 0)) AS stock_nums,
       SUM(ISNULL(h.p_num, 0) - ISNULL(a.scheduling_nums, 0)) AS kp_stock_nums,
       MIN(a.scheduling_ov_sure) AS scheduling_ov_sure
INTO " + temp + @"
FROM (
	SELECT clothing_id,SUM(nums) AS nums,SUM(over_nums) AS over_nums,SUM(xqph_nums) AS xqph_nums,SUM(scheduling_nums) AS scheduling_nums,MIN(scheduling_ov_sure) AS scheduling_ov_sure
	FROM #temp_main AS kkk
	GROUP BY clothing_id
    HAVING SUM(ISNULL(kkk.nums, 0) - ISNULL(kkk.xqph_nums, 0) - ISNULL(kkk.over_nums, 0)) != 0
) AS a
INNER JOIN dbo.b_clothing AS d (NOLOCK) ON a.clothing_id = d.id
LEFT JOIN dbo.b_style AS e (NOLOCK) ON d.style_id = e.id
LEFT JOIN dbo.b_color AS f (NOLOCK) ON d.color_id = f.id
LEFT JOIN dbo.b_size AS g (NOLOCK) ON d.size_id = g.id
LEFT JOIN dbo.b_stock AS h (NOLOCK) ON h.depot_id = @depot_id AND a.clothing_id = h.clothing_id
WHERE 1 = 1 " + (!string.IsNullOrWhiteSpace(screen) ? "AND (e.styleid LIKE '%' + @screen + '%' OR f.colorname LIKE '%' + @screen + '%' OR g.sizeid LIKE '%' + @screen + '%')" : @"") + @"
GROUP BY d.style_id
ORDER BY MAX(e.styleid);");

            // nums comes only from this indent when it is confirmed and scheduled. xqph_nums is
            // every quota quantity the view reports for it, and over_nums is the closed lines'
            // quantity less the quota for those items. wp_nums = nums - xqph_nums - over_nums: an
            // open line of 10 with quota 4 gives 6, while a closed line of 10 with quota 4 gives
            // over_nums 6 and wp_nums 0, so it drops out in the HAVING. Screen filtering happens
            // before grouping, so style totals cover only matching colours and sizes.
            db.Execute(sql.ToString(), new { indent_id = indent_id, depot_id = setdepot_id, screen = screen ?? string.Empty });
        }
    }
}

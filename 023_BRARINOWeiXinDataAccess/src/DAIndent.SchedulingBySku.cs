/*
 * Builds two SQL Server reads for indents. The first works out, per SKU of one scheduling indent,
 * how much is still unallocated and how much of the indent's shipping-depot stock other scheduling
 * indents already claim. It does this in one batch of temp tables and writes the rows into a table
 * named by the caller. The second reads an employee's look-picture pickup header with customer and
 * depot names. Both cast DbBase to DbFactory and bind values through anonymous-object parameters.
 */
using Cloud.Public;
using System.Text;


namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAIndent
    {
        /// <summary>
        /// 获取需要排单数据根据公式
        /// </summary>
        public void QueryIndentBhSchedulingBySub(DbBase db, string indent_id, string temp, CloudParamEntity p)
        {
            // The screen text is optional. When it is blank, the LIKE clause on style, colour name
            // and size is left out of the SQL, but it is still bound as an empty string.
            string scheduling_screen = p.Get("scheduling_screen").Value;
            // Stock is read only for the indent's setdepot_id, so stock_nums and kp_stock_nums
            // cover that one depot.
            DbObject indent_item = ((DbFactory)db).QueryItem("SELECT a.setdepot_id FROM dbo.u_indent AS a WHERE a.id = @indent_id", new object[] { new { indent_id } });
            string depot_id = indent_item.GetString("setdepot_id");
            // Each SKU's scheduling_nums starts from the line quantities of other confirmed,
            // unclosed scheduling indents that share a SKU with this one. Boxed indents count only
            // if confirmed before this indent's reference date: 1900 when by_first_sell is set,
            // else its own confirm date, else now. Quotas made from those indents then subtract
            // their open quota lines or, once closed, their confirmed shipped quantities. temp is
            // spliced into SELECT ... INTO as text, so that table must not already exist.
            StringBuilder sb = new StringBuilder();
            // For this indent, wp_nums = nums - xqph_nums - over_nums. over_nums is the closed
            // lines' quantity less what was allocated on them, so allocated units are not taken
            // off twice. For example, 10 ordered, 3 allocated and 2 closed leaves 5. SKUs whose
            // wp_nums is 0 are dropped. kp_stock_nums is stock minus scheduling_nums, e.g. 20 - 12
            // = 8. MIN(scheduling_ov_sure) ignores the NULLs from the other inserted rows, so it
            // keeps the flag taken from this indent's own lines.
            sb.AppendLine(@"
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

SELECT ROW_NUMBER() OVER(ORDER BY e.styleid,f.colorid,g.showorder,g.sizeid) AS xuhao,
       '按SKU' AS table_name,
       CAST(d.id AS VARCHAR(100)) AS clothing_id,
	   d.clothingid,
	   e.styleid,
	   e.s_name AS style_name,
	   f.colorid,
	   f.colorname AS color_name,
	   g.sizeid,
	   ISNULL(a.nums, 0) AS nums,
	   ISNULL(a.over_nums, 0) AS over_nums,
	   ISNULL(a.nums, 0) - ISNULL(a.xqph_nums, 0) - ISNULL(a.over_nums, 0) AS wp_nums,
	   ISNULL(a.scheduling_nums, 0) AS scheduling_nums,
	   ISNULL(h.p_num, 0) AS stock_nums,
       ISNULL(h.p_num, 0) - ISNULL(a.scheduling_nums, 0) AS kp_stock_nums,
       a.scheduling_ov_sure
INTO " + temp + @"
FROM (
	SELECT clothing_id,SUM(nums) AS nums,SUM(over_nums) AS over_nums,SUM(xqph_nums) AS xqph_nums,SUM(scheduling_nums) AS scheduling_nums,MIN(scheduling_ov_sure) AS scheduling_ov_sure
	FROM #temp_main
	GROUP BY clothing_id
) AS a
INNER JOIN dbo.b_clothing AS d (NOLOCK) ON a.clothing_id = d.id
LEFT JOIN dbo.b_style AS e (NOLOCK) ON d.style_id = e.id
LEFT JOIN dbo.b_color AS f (NOLOCK) ON d.color_id = f.id
LEFT JOIN dbo.b_size AS g (NOLOCK) ON d.size_id = g.id
LEFT JOIN dbo.b_stock AS h (NOLOCK) ON h.depot_id = @depot_id AND a.clothing_id = h.clothing_id
WHERE 1 = 1 AND ISNULL(a.nums, 0) - ISNULL(a.xqph_nums, 0) - ISNULL(a.over_nums, 0) != 0 " + (!string.IsNullOrWhiteSpace(scheduling_screen) ? "AND (e.styleid LIKE '%' + @scheduling_screen + '%' OR f.colorname LIKE '%' + @scheduling_screen + '%' OR g.sizeid LIKE '%' + @scheduling_screen + '%')" : "") + @"
ORDER BY e.styleid,f.colorid,g.showorder,g.sizeid;");
            ((DbFactory)db).Execute(sb.ToString(), new object[] { new { indent_id, depot_id, scheduling_screen = scheduling_screen ?? "" } });
        }

        /// <summary>
        /// 获取批发拿样单
        /// </summary>
        public DbObject GetWholeSaleLookPictureIndent(DbBase db, string employe_id)
        {
            // The customer is LEFT JOINed, so a missing customer still returns the row with a null
            // name. Both depots are INNER JOINed, so a header whose setdepot or depot is missing
            // yields no row.
            StringBuilder sb = new StringBuilder();
            // max_pick_date is the latest confirm date of the indents made from this pickup order
            // (by_look, with its customer and depots, as the look-picture handlers find them).
            sb.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,
       CAST(a.customer_id AS VARCHAR(50)) AS customer_id,
       CAST(a.setdepot_id AS VARCHAR(50)) AS setdepot_id,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       b.name AS customer_name,
       c.depotid AS setdepotid,c.s_name AS setdepot_name,
       d.depotid AS depotid,d.s_name AS depot_name,a.comment,a.cr_date,a.cr_name,
       (
			SELECT MAX(CONVERT(VARCHAR(19), k.sure_date, 120)) AS max_pick_date
			FROM dbo.u_indent AS k
			WHERE k.sure > 0 AND k.by_look = 1 AND k.customer_id = a.customer_id
				AND k.setdepot_id = a.setdepot_id AND k.depot_id = a.depot_id
	   ) AS max_pick_date
FROM dbo.u_picture_indent AS a
LEFT JOIN dbo.h_customer AS b ON a.customer_id = b.id
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
WHERE a.employe_id = @employe_id");
            // The employee id is bound as a parameter, and QueryItem hands back one DbObject that
            // callers read by the aliased column names.
            return ((DbFactory)db).QueryItem(sb.ToString(), new object[] { new { employe_id } });
        }
    }
}

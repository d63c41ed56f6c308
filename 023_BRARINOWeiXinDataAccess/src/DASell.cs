/*
 * Builds and runs SQL Server queries over sell bills (u_sell with lines in u_sellsub) and a second
 * bill kind (u_selljh with lines in u_selljhsub) for list, detail, grouped-detail and receiving
 * work. The list methods work in two passes: a filtered id query is paged by
 * DbBase.PageExecTempTable into the table named by pt.MainTempTable, then a second batch joins
 * that table to add depot names, logistics numbers, totals and d_nums quantities. Both bill kinds
 * keep their d_nums quantities in u_tmtake, keyed by bill id in its code column; ReadSellToGet and
 * ReadSellToSellJhGet fill it and clearSub empties it. The difference tables built from u_tmtake
 * feed the u_outindentset inserts, where the style rows must be written before the sub rows. Every
 * method takes the DbBase to use, and the class keeps no state between calls.
 */
using System;
using System.Text;
using System.Data;
using System.Linq;

using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public class DASell
    {
        /// <summary>
        /// 分享 -- 查询总页数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <param name="d_type">0：未拣货，1：已拣货</param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public DbObject getSellPageSize(DbBase db, string depot_id, string d_type, string startTime, string endTime, int pagesize)
        {
            StringBuilder s = new StringBuilder();
            // Counts the depot's confirmed bills (sure > 0) and divides by @pagesize inside SQL.
            // Both operands are integers, so the result truncates: 25 bills at a page size of 10
            // give 2, not 3. A page size of 0 makes SQL Server raise a divide-by-zero error.
            s.AppendLine(@"
SELECT COUNT(1)/@pagesize AS pagesize
FROM dbo.u_sell a
WHERE a.depot_id=@depot_id");
            // Any d_type other than "0", including null or empty, takes the picked branch
            // (get_sure > 0).
            if (d_type == "0")
            {
                // 未拣货
                s.AppendLine(" AND a.sure>0 AND a.get_sure=0");
            }
            else 
            {
                // 已拣货
                s.AppendLine(" AND a.sure>0 AND a.get_sure>0");
            }

            // Passing "-1" for either date switches the date filter off. Only when both dates are
            // given is the clause below added.
            if (startTime != "-1".Trim() && endTime != "-1".Trim())
            {
                // CONVERT style 126 into VARCHAR(10) keeps only the yyyy-mm-dd part of sure_date,
                // so the bounds are compared as text. An end date equal to a bill's day therefore
                // still includes that bill, as long as startTime and endTime arrive in that same
                // format.
                s.AppendLine("AND CONVERT(VARCHAR(10),a.sure_date,126) BETWEEN @startTime AND @endTime");
            }

            return db.QueryItem(s.ToString(), new {
                depot_id = depot_id,
                d_type = d_type,
                pagesize = pagesize,
                startTime = startTime,
                endTime = endTime
            });
        }

        /// <summary>
        /// Pages a depot's confirmed bills by picked state, then recomputes spsums for the rows of
        /// the current page. p supplies d_type, startTime, endTime and Depot_Id. pt receives both
        /// the generated SQL and the final rows.
        /// </summary>
        public DbPageTable GetSellInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            if (p.Get("d_type").AsString == "0")
            {
                // The unpicked branch reports sure_date and its year and month. The picked branch
                // below reports getsure_date under the same column names, so callers read one row
                // shape for both states.
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,CASE WHEN a.get_sure = 0 THEN 0 ELSE 1 END AS states,a.code,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid,c.s_name AS depot_name,a.sure_date,a.znums,a.spsums,YEAR(a.sure_date) AS years,MONTH(a.sure_date) AS months,a.comment
FROM dbo.u_sell a
LEFT JOIN dbo.b_depot b ON b.id=a.setdepot_id
LEFT JOIN dbo.b_depot c ON c.id=a.depot_id
where a.depot_id=@depot_id AND a.sure > 0 AND a.get_sure = 0");

                if (p.Get("startTime").AsString != "-1".Trim() && p.Get("endTime").AsString != "-1".Trim())
                {
                    // Uses the same yyyy-mm-dd text comparison as getSellPageSize, so the page
                    // count and the page rows cover the same bills for a given range.
                    s.AppendLine("AND CONVERT(VARCHAR(10),a.sure_date,126) BETWEEN @startTime AND @endTime");
                }
            }
            else
            {
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,CASE WHEN a.get_sure = 0 THEN 0 ELSE 1 END AS states,a.code,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid,c.s_name AS depot_name,a.getsure_date AS sure_date,a.znums,a.spsums,YEAR(a.getsure_date) AS years,MONTH(a.getsure_date) AS months,a.comment
FROM dbo.u_sell a
LEFT JOIN dbo.b_depot b ON b.id=a.setdepot_id
LEFT JOIN dbo.b_depot c ON c.id=a.depot_id
where a.depot_id=@depot_id AND a.sure > 0 AND a.get_sure > 0");

                if (p.Get("startTime").AsString != "-1".Trim() && p.Get("endTime").AsString != "-1".Trim())
                {
                    // This branch compares the full sure_date datetime with the bounds, although
                    // its rows show getsure_date. An endTime given as a bare date converts to
                    // midnight of that day.
                    s.AppendLine("AND a.sure_date BETWEEN @startTime AND @endTime");
                }
            }

            pt.Sql = s.ToString();
            // Sort expression for paging: newest sure_date first, with bill code breaking ties.
            pt.PrimaryKey = "sure_date desc,code";

            // Runs the query and pages it into the temp table named by pt.MainTempTable. The
            // update batch below reads that table, so this call must come first.
            db.PageExecTempTable(pt, new
            {
                depot_id = p.Depot_Id,
                startTime = p.Get("startTime").Value,
                endTime = p.Get("endTime").Value
            });

            StringBuilder u = new StringBuilder();
            // Replaces each page row's spsums with a recomputed total. For each line, the depot's
            // follow price (s_followpricestyc, d_type '1', matched on style and color) is used
            // when it is non-zero; otherwise the line's x_price is used. Each line amount is
            // rounded to 2 places. For example, 3 pieces with x_price 100 and a follow price of 80
            // give 240; with no follow-price row they give 300. The final SELECT then returns the
            // whole temp table as pt.Data.
            u.AppendLine(@"
UPDATE t1 SET t1.spsums = t2.sp_sums
FROM " + pt.MainTempTable + @" AS t1
INNER JOIN (
    SELECT a.id,SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS sp_sums 
    FROM dbo.u_sell AS a
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
    INNER JOIN " + pt.MainTempTable + @" AS e ON a.id = e.id
    GROUP BY a.id
) AS t2 ON t1.id = t2.id
 
SELECT * FROM " + pt.MainTempTable + "");

            pt.Data = db.Query(u.ToString(), null);

            return pt;
        }

        /// <summary>
        /// Returns one row per clothing item of bill id, with the bill header columns repeated on
        /// every row.
        /// </summary>
        public DbArray getSellSubInfo(DbBase db, string id)
        {
            // Lines with nums 0 are skipped, and the inner joins to style, color, size and both
            // depots drop any line missing one of those rows. sp_sums is the follow-price total
            // for each item. The UPDATE then overwrites spsums on every row with the bill-wide
            // total. For example, 2×50 and 1×30 with no follow prices give sp_sums of 100 and 30,
            // and spsums of 130 on both rows. Rows come out ordered by style, color, then size
            // showorder.
            string sql = @"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id, MAX(a.sure_date) AS sure_date, MAX(a.code) AS code, MAX(g.depotid) AS setdepotid, MAX(g.s_name) AS setdepot_name, MAX(h.depotid) AS depotid, MAX(h.s_name) AS depot_name, MAX(a.znums) AS znums, MAX(a.spsums) AS spsums, MAX(d.image_url) AS image_url, c.clothingid, MAX(d.styleid) AS styleid, MAX(d.s_name) AS style_name, MAX(e.colorid) AS colorid, MAX(e.colorname) AS color_name, MAX(f.sizeid) AS sizeid, MAX(f.showorder) AS size_order, SUM(b.nums) AS nums, CAST(MAX(d.x_price) AS NUMERIC(18, 2)) AS x_price, CAST(MAX(b.discount) AS DECIMAL(18, 2)) AS discount,
  MAX(CASE WHEN ISNULL(i.s_price, 0) != 0 THEN i.s_price ELSE b.x_price END) AS s_price,
  SUM(CAST(CASE WHEN ISNULL(i.s_price, 0) != 0 THEN i.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS sp_sums
INTO #temp
FROM dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON b.code = a.id
INNER JOIN dbo.b_clothing c ON c.id = b.clothing_id
INNER JOIN dbo.b_style d ON d.id = c.style_id
INNER JOIN dbo.b_color e ON e.id = c.color_id
INNER JOIN dbo.b_size f ON f.id = c.size_id
INNER JOIN dbo.b_depot g ON g.id = a.setdepot_id
INNER JOIN dbo.b_depot h ON h.id = a.depot_id
LEFT JOIN dbo.s_followpricestyc i ON i.depot_id = a.depot_id AND i.style_id = d.id AND i.color_id = e.id and i.d_type = 1
WHERE a.id = @id AND b.nums != 0
GROUP BY a.id, clothingid

UPDATE t1 SET t1.spsums = t2.sp_sums
FROM #temp AS t1
INNER JOIN (
    SELECT a.id,SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS sp_sums 
    FROM dbo.u_sell AS a
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
    WHERE a.id = @id
    GROUP BY a.id
) AS t2 ON t1.id = t2.id

SELECT * 
FROM #temp
ORDER BY styleid, colorid, size_order, sizeid";

            return db.Query(sql, new {
                id = id
            });
        }

        /// <summary>
        /// 分享 -- 单据记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getOrder(DbBase db, string code)
        {
            // Matches on the bill's code column, whereas GetSellBill and the other lookups match
            // on id.
            return db.QueryItem("select * from u_sell where code = @code", new { code = code });
        }

        public DbObject check_status(DbBase db, string id)
        {
            // pick_states falls back to -1 when the bill has no u_sellpick row; otherwise it is
            // that row's states value.
            string sql = @"
select a.id,a.chk_sure,a.sure,a.getchk_sure,a.get_sure,isnull(b.states,-1) AS pick_states,
	a.znums,a.spsums,a.cz_id,a.byref,
    a.bypick
FROM u_sell a
LEFT JOIN u_sellpick b ON a.id=b.code
where a.id=@id";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 获取单据表头
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getBill(DbBase db, string id)
        {
            // Reads only status columns of the header for bill id, mostly the get-prefixed
            // receiving audit fields.
            string sql = @"SELECT states,getstates,getcr_date,getcr_name,
    sure,
	getchk_sure,getchk_date,getchk_user,getchk_name,getchk_comment,
	get_sure,getsure_date,getsure_user,getsure_name,getsure_comment
FROM dbo.u_sell
WHERE id=@id;";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// Pages confirmed sell bills of p.Depot_Id under optional filters, then builds the display
        /// rows for the current page. Filter switches come from p.Get, while the current user's
        /// values come from p.UserInfo.
        /// </summary>
        public DbPageTable GetCashierSellGetData(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT a.id,a.code,a.cr_date
FROM u_sell AS a
WHERE a.sure > 0");

            s.AppendLine("AND a.depot_id = @filter_depot_id");
            // A non-blank filter_cr_user only switches this clause on. The comparison itself uses
            // the current user's username (filter_cr_username), not the filter value.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))
            {
                s.AppendLine("AND a.cr_name = @filter_cr_username");
            }

            // "0" keeps bills with get_sure = 0 and "1" keeps bills with get_sure > 0. Any other
            // non-blank value adds no clause.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_states").AsString))
            {
                if (p.Get("filter_states").AsString == "0")
                {
                    s.AppendLine("AND a.get_sure = 0");
                }
                else if (p.Get("filter_states").AsString == "1")
                {
                    s.AppendLine("AND a.get_sure > 0");
                }
            }

            // The date filter applies only when neither bound is "-1".
            if (p.Get("filter_begdate").Value == "-1" || p.Get("filter_enddate").Value == "-1")
            {

            }
            else
            {
                // filter_date picks the column: "0" uses crdate, "1" uses chk_date and "2" uses
                // sure_date. Any other value adds no date clause even when both bounds are set.
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine("AND a.crdate BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine("AND a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }

            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
            {
                // Substring match of the search text against the code or name of either depot, and
                // against the bill's code, comment, bill, cz_code and selltype. One hit in any of
                // them keeps the bill.
                s.AppendLine(@"AND (
EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR a.code like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.cz_code like '%'+@filter_search_text+'%' 
OR a.selltype like '%'+@filter_search_text+'%')");
            }

            if (!string.IsNullOrWhiteSpace(p.Get("power_sty").Value))
            {
                // Keeps only bills that have at least one u_sellstyle row satisfying the condition
                // text returned by p.GetStyle. That text is spliced into the SQL as is.
                s.AppendLine(string.Format("AND EXISTS(SELECT 1 FROM (SELECT code FROM dbo.u_sellstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id")));
            }

            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // With system parameter P1002033 on, a bill passes if any of its u_sellstyle
                // styles belongs to a brand selected (selection = 1) for this user in
                // plat_user_brand. It also passes if it is a bill with states = 0 and no
                // u_sellstyle rows at all.
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_sellstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_username AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_sell AS s1 (NOLOCK)
	    LEFT JOIN dbo.u_sellstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = s.ToString();
            pt.PrimaryKey = "cr_date DESC,code";

            // filter_username is the system user id, which the brand check compares to
            // plat_user_brand.user_id.
            db.PageExecTempTable(pt, new
            {
                filter_username = p.UserInfo.GetString("system_user_id"),
                filter_depot_id = p.Depot_Id,
                filter_cr_user = p.Get("filter_cr_user").Value,
                filter_cr_username = p.UserInfo.GetString("username"),
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });

            // This batch reads pt.MainTempTable, so it depends on PageExecTempTable having run
            // just above. It copies each paged bill into #temp, dropping any #temp already left on
            // the connection.
            StringBuilder u = new StringBuilder();
            // Depot columns are shown as bracketed code plus name. The inner joins to both depots
            // drop paged bills whose depot rows are missing. exp_number is taken from u_logistics.
            // znums, xpsums and spsums are summed from the bill's u_sellsub lines using the line
            // prices. re_spsums is the follow-price total described in GetSellInfo.
            u.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,CASE WHEN a.get_sure = 0 THEN 0 ELSE 1 END AS states,
       a.code,a.set_date,a.selltype,a.bill,a.comment,CAST(a.setmerchant_id AS VARCHAR(50)) AS setmerchant_id,
       CAST(a.setdepot_id AS VARCHAR(50)) AS setdepot_id,'【' + b.depotid + '】' + b.s_name AS setdepot,
       '【' + c.depotid + '】' + c.s_name AS getdepot,b.depotid AS setdepotid,b.s_name AS setdepot_name,
       CAST(a.merchant_id AS VARCHAR(50)) AS merchant_id,CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       c.depotid AS depotid,c.s_name AS depot_name,a.cr_name,a.cr_date,a.chk_name,a.chk_date,
       a.sure_name,a.sure_date,a.getsure_name,a.getsure_date
INTO #temp
FROM " + pt.MainTempTable + @" AS tb2
INNER JOIN dbo.u_sell AS a ON tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id

--更新物流信息
ALTER TABLE #temp ADD exp_number VARCHAR(100)

UPDATE a SET a.exp_number = b.exp_number
FROM #temp AS a
INNER JOIN dbo.u_logistics AS b ON a.id = b.code

/*
	数量 znums
	现价金额 xpsums  
	结算金额 spsums
*/
ALTER TABLE #temp ADD znums INT
ALTER TABLE #temp ADD xpsums NUMERIC(18,6)
ALTER TABLE #temp ADD spsums NUMERIC(18,6)

UPDATE a SET a.znums = b.znums,a.xpsums = b.xpsums,a.spsums = b.spsums
FROM #temp AS a
INNER JOIN (
	SELECT t2.id,SUM(t1.nums) AS znums,SUM(t1.x_price * t1.nums) AS xpsums,SUM(t1.s_price * t1.nums) AS spsums
	FROM dbo.u_sellsub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

ALTER TABLE #temp ADD d_znums INT
ALTER TABLE #temp ADD cy_znums INT

UPDATE a SET a.d_znums = g.d_nums,a.cy_znums = ISNULL(a.znums, 0) - ISNULL(g.d_nums, 0)
FROM #temp AS a
LEFT JOIN (
	SELECT a.code,SUM(a.d_nums) AS d_nums
	FROM dbo.u_tmtake AS a
	INNER JOIN #temp AS b ON a.code = b.id
	GROUP BY a.code
) AS g ON a.id = g.code

ALTER TABLE #temp ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_spsums = t2.re_spsums
FROM #temp AS t1
INNER JOIN (
    SELECT a.id,SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_sell AS a
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
	INNER JOIN #temp AS e ON a.id = e.id
    GROUP BY a.id
) AS t2 ON t1.id = t2.id

SELECT *
FROM #temp AS a
ORDER BY a.cr_date DESC,a.getsure_date DESC,a.sure_date DESC");

            // Within the batch, d_znums is the bill's summed u_tmtake.d_nums, and cy_znums is
            // znums minus that value. For example, 10 pieces with 7 recorded gives 3. With no
            // u_tmtake rows, d_znums stays NULL and cy_znums equals znums.
            pt.Data = db.Query(u.ToString(), null);
            return pt;
        }

        /// <summary>
        /// Groups one bill's lines (p "id") at the level chosen by filter_group, stores the grouped
        /// rows in a builder-named temp table, and returns one page of them through pt.
        /// </summary>
        public DbPageTable GetCashierSellGetSubInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db, p);

            // u_sellsub lines (nums, s_price, d_nums 0) and u_tmtake rows (nums 0, s_price 0,
            // d_nums) are stacked with UNION ALL. This lets one GROUP BY produce ordered and
            // recorded quantities side by side. This branch groups by style only.
            if (p.Get("filter_group").Value == "款式")
            {
                // x_price and xpsums use the style's x_price from b_style, while s_price is the
                // highest line s_price in the group. The LEFT JOIN leaves re_s_price and re_spsums
                // NULL for groups that appear only through u_tmtake rows.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS nums,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.nums * a.s_price,0)) AS spsums,
       MAX(c.image_url) AS image_url,
       SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,a.s_price,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_sellsub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY b.style_id

ALTER TABLE #temp_merge ADD re_s_price DECIMAL(18, 6)
ALTER TABLE #temp_merge ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_s_price = t2.re_s_price,t1.re_spsums = t2.re_spsums
FROM #temp_merge AS t1
LEFT JOIN (
    SELECT c.style_id,
	       MAX(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END) AS re_s_price,
		   SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_sell AS a
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
    WHERE a.id = @id
    GROUP BY c.style_id
) AS t2 ON t1.style_id = t2.style_id");
                pt.PrimaryKey = "styleid";
            }

            // Groups by style and color. The inner join to b_stylesubc leaves out any item whose
            // style-color pair has no b_stylesubc row.
            if (p.Get("filter_group").Value == "款色")
            {
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,
       SUM(ISNULL(a.nums,0)) AS nums,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.nums * a.s_price,0)) AS spsums,
       MAX(c.image_url) AS image_url,
       SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,a.s_price,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_sellsub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id

ALTER TABLE #temp_merge ADD re_s_price DECIMAL(18, 6)
ALTER TABLE #temp_merge ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_s_price = t2.re_s_price,t1.re_spsums = t2.re_spsums
FROM #temp_merge AS t1
LEFT JOIN (
    SELECT c.style_id,c.color_id,
	       MAX(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END) AS re_s_price,
		   SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_sell AS a
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
    WHERE a.id = @id
    GROUP BY c.style_id,c.color_id
) AS t2 ON t1.style_id = t2.style_id AND t1.color_id = t2.color_id");
                pt.PrimaryKey = "styleid,colorid";
            }

            // Groups by style, color and size. re_s_price and re_spsums are still computed per
            // style and color, so every size row carries its style-color totals.
            if (p.Get("filter_group").Value == "款号")
            {
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,
       MAX(e.sizeid) AS sizeid,
       SUM(ISNULL(a.nums,0)) AS nums,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.nums * a.s_price,0)) AS spsums,
       MAX(c.image_url) AS image_url,SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,a.s_price,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_sellsub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_size AS e ON b.size_id = e.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id,b.size_id

ALTER TABLE #temp_merge ADD re_s_price DECIMAL(18, 6)
ALTER TABLE #temp_merge ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_s_price = t2.re_s_price,t1.re_spsums = t2.re_spsums
FROM #temp_merge AS t1
LEFT JOIN (
    SELECT c.style_id,c.color_id,
	       MAX(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END) AS re_s_price,
		   SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_sell AS a
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
    WHERE a.id = @id
    GROUP BY c.style_id,c.color_id
) AS t2 ON t1.style_id = t2.style_id AND t1.color_id = t2.color_id");
                pt.PrimaryKey = "styleid,colorid,sizeid";
            }

            // Reads #temp_merge, so filter_group must match one of the three values above for the
            // batch to have built it. cy_nums is nums minus d_nums with NULLs as 0; for example, 5
            // ordered and 2 recorded give 3.
            s.AppendLine(@"
SELECT a.*,ISNULL(nums, 0) - ISNULL(d_nums, 0) AS cy_nums
INTO @@temptable
FROM #temp_merge AS a");
            // @id is the only parameter any branch reads.
            s.Execute(new
            {
                id = p.Get("id").Value
            });
            // TableName names the table that the builder put in place of @@temptable.
            string tempTable = s.TableName;

            StringBuilder u = new StringBuilder();
            u.AppendLine("SELECT * FROM " + tempTable + " AS a");
            pt.Sql = u.ToString();

            // Pages the stored rows using the pt.PrimaryKey set by the chosen branch. No
            // parameters are passed because this SQL has none.
            var page = db.PageQuery(pt, new
            {
                
            });

            return page;
        }

        public DbObject GetSellBill(DbBase db, string id)
        {
            return db.QueryItem("SELECT * FROM u_sell WHERE id = @id",
                new
                {
                    id = id
                }
            );
        }

        /// <summary>
        /// Builds a temp table of per-item differences between the bill's u_sellsub quantities and
        /// its u_tmtake d_nums, and returns its name. ExistsCy and the u_outindentset inserts take
        /// that name.
        /// </summary>
        public string InsertCyTemptable(DbBase db, string id)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            // u_tmtake rows enter as negative quantities with zero prices, so MAX returns the line
            // price whenever it is positive. For example, 5 ordered and 3 recorded give cynums 2,
            // and 5 and 5 sum to 0 and are dropped by HAVING. An item present only in u_tmtake
            // with d_nums 2 gives -2.
            s.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_sellsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*d_nums,0,0,0,0,0 FROM dbo.u_tmtake WHERE code=@id
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");
            s.Execute(new { id = id });
            return s.TableName;
        }

        /// <summary>
        /// Tells whether the named table holds any row. The name is concatenated into the SQL, so
        /// it must be a table name such as the one returned by InsertCyTemptable.
        /// </summary>
        public bool ExistsCy(DbBase db, string table)
        {
            String sql = "select top 1 1 from " + table;
            return db.ExistsSql(sql, null);
        }

        /// <summary>
        /// Tells whether any u_outindentset row already points at this bill through cybill_id.
        /// </summary>
        public bool ExistsOutindetnSetCy(DbBase db, string id)
        {
            String sql = "select 1 from u_outindentset where cybill_id is not null and cybill_id=@id";
            return db.ExistsSql(sql, new { id = id });
        }

        public void InsertOutindetnSetStyle(DbBase db, string table, string code)
        {

            // Writes one u_outindentsetstyle row per style of the difference table, summing cynums
            // and taking the highest price of each kind, all under box 'L00001'. It must run
            // before InsertOutindetnSetSub, which looks these rows up.
            String sql = string.Format(@"INSERT INTO u_outindentsetstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price)
FROM {0} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;", table);
            db.Execute(sql, new { code = code });
        }

        public void InsertOutindetnSetSub(DbBase db, string table, string code)
        {
            // Writes one u_outindentsetsub row per item of the difference table. style_code is the
            // id of the u_outindentsetstyle row with the same style and code. With no such row the
            // item is skipped, and a style written twice under one code doubles its items.
            String sql = string.Format(@"INSERT INTO u_outindentsetsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM {0} a,dbo.b_clothing b,u_outindentsetstyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code", table);
            db.Execute(sql, new { code = code });
        }

        public DataTable GetSummany(DbBase db, string code)
        {
            // An aggregate without GROUP BY always returns one row, so Rows[0] exists even when
            // code has no sub rows; in that case all five sums are NULL.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentsetsub where code=@code"
            , new { code = code });
        }

        public void UpdateOutindetnSetSummanry(DbBase db, string id)
        {

            DataTable dt = GetSummany(db, id);
            // id is used as the code of the sub rows, so this expects the header id to equal the
            // code passed to the inserts. The header's five total columns are overwritten with the
            // sums.
            db.Update("u_outindentset", new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"],
            }, new { id = id });
        }

        /// <summary>
        /// 将销售单数据读入领货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void ReadSellToGet(DbBase db, string id)
        {
            // For each item of the bill, sets u_tmtake nums and d_nums to the item's summed
            // u_sellsub quantity, updating existing rows and inserting missing ones. For example,
            // lines of 3 and 2 for one item give nums = d_nums = 5. u_tmtake rows for items no
            // longer on the bill are left as they are. After this call InsertCyTemptable finds no
            // difference for any item on the bill.
            string sql = @"MERGE dbo.u_tmtake AS aa
USING(
    SELECT dbo.func_newid() AS id,@id AS code,a.clothing_id,SUM(a.nums) AS nums
    FROM dbo.u_sellsub AS a
    WHERE a.code = @id
    GROUP BY a.clothing_id
) AS bb ON aa.code = @id AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.d_nums=bb.nums
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.nums);";

            db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// Same two-pass paging, filters and enrichment as GetCashierSellGetData, but over u_selljh
        /// and u_selljhsub.
        /// </summary>
        public DbPageTable QueryCashierSellJhGetData(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT a.id,a.code,a.cr_date
FROM u_selljh AS a
WHERE a.sure > 0");

            s.AppendLine("AND a.depot_id = @filter_depot_id");
            if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))
            {
                s.AppendLine("AND a.cr_name = @filter_cr_username");
            }

            if (!string.IsNullOrWhiteSpace(p.Get("filter_states").AsString))
            {
                if (p.Get("filter_states").AsString == "0")
                {
                    s.AppendLine("AND a.get_sure = 0");
                }
                else if (p.Get("filter_states").AsString == "1")
                {
                    s.AppendLine("AND a.get_sure > 0");
                }
            }

            if (p.Get("filter_begdate").Value == "-1" || p.Get("filter_enddate").Value == "-1")
            {

            }
            else
            {
                if (p.Get("filter_date").Value == "0")
                {
                    // This query filters filter_date "0" on cr_date.
                    s.AppendLine("AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine("AND a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }

            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
            {
                s.AppendLine(@"AND (
EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR a.code like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.cz_code like '%'+@filter_search_text+'%' 
OR a.selltype like '%'+@filter_search_text+'%')");
            }

            if (!string.IsNullOrWhiteSpace(p.Get("power_sty").Value))
            {
                // Style ids are reached through u_selljhsub, b_clothing and b_style, and the
                // p.GetStyle condition text is applied to them.
                s.AppendFormat(@" AND EXISTS(SELECT top 1 1 FROM (SELECT code 
 FROM (SELECT b.style_id, a.code FROM dbo.u_selljhsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id
LEFT JOIN dbo.b_style c ON b.style_id = c.id) a
 WHERE EXISTS({0})) b WHERE code = a.id)", p.GetStyle(1, "a.style_id"));
            }

            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // The brand check goes item to style to brand. Unlike the sell version, it has no
                // alternative branch for bills without style rows, so a bill passes only when one
                // of its items matches a selected brand.
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_selljhsub AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS clothing_id 
            FROM dbo.b_clothing AS t1 (NOLOCK)
            INNER JOIN b_style AS t2 (NOLOCK) ON t1.style_id = t2.id
            INNER JOIN dbo.plat_user_brand AS t3 ON t2.brand_id = t3.brand_id
            WHERE t3.user_id = @filter_username AND t3.selection = 1
        ) AS k2 ON k1.clothing_id = k2.clothing_id
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = s.ToString();
            pt.PrimaryKey = "cr_date DESC,code";

            db.PageExecTempTable(pt, new
            {
                filter_username = p.UserInfo.GetString("system_user_id"),
                filter_depot_id = p.Depot_Id,
                filter_cr_user = p.Get("filter_cr_user").Value,
                filter_cr_username = p.UserInfo.GetString("username"),
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });

            StringBuilder u = new StringBuilder();
            // Same row shape as the sell list. Totals come from u_selljhsub, while the d_nums sums
            // read the same u_tmtake table keyed by bill id.
            u.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,CASE WHEN a.get_sure = 0 THEN 0 ELSE 1 END AS states,
       a.code,a.set_date,a.selltype,a.bill,a.comment,CAST(a.setmerchant_id AS VARCHAR(50)) AS setmerchant_id,
       CAST(a.setdepot_id AS VARCHAR(50)) AS setdepot_id,'【' + b.depotid + '】' + b.s_name AS setdepot,
       '【' + c.depotid + '】' + c.s_name AS getdepot,b.depotid AS setdepotid,b.s_name AS setdepot_name,
       CAST(a.merchant_id AS VARCHAR(50)) AS merchant_id,CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       c.depotid AS depotid,c.s_name AS depot_name,a.cr_name,a.cr_date,a.chk_name,a.chk_date,
       a.sure_name,a.sure_date,a.getsure_name,a.getsure_date
INTO #temp
FROM " + pt.MainTempTable + @" AS tb2
INNER JOIN dbo.u_selljh AS a ON tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id

--更新物流信息
ALTER TABLE #temp ADD exp_number VARCHAR(100)

UPDATE a SET a.exp_number = b.exp_number
FROM #temp AS a
INNER JOIN dbo.u_logistics AS b ON a.id = b.code

/*
	数量 znums
	现价金额 xpsums  
	结算金额 spsums
*/
ALTER TABLE #temp ADD znums INT
ALTER TABLE #temp ADD xpsums NUMERIC(18,6)
ALTER TABLE #temp ADD spsums NUMERIC(18,6)

UPDATE a SET a.znums = b.znums,a.xpsums = b.xpsums,a.spsums = b.spsums
FROM #temp AS a
INNER JOIN (
	SELECT t2.id,SUM(t1.nums) AS znums,SUM(t1.x_price * t1.nums) AS xpsums,SUM(t1.s_price * t1.nums) AS spsums
	FROM dbo.u_selljhsub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

ALTER TABLE #temp ADD d_znums INT
ALTER TABLE #temp ADD cy_znums INT

UPDATE a SET a.d_znums = g.d_nums,a.cy_znums = ISNULL(a.znums, 0) - ISNULL(g.d_nums, 0)
FROM #temp AS a
LEFT JOIN (
	SELECT a.code,SUM(a.d_nums) AS d_nums
	FROM dbo.u_tmtake AS a
	INNER JOIN #temp AS b ON a.code = b.id
	GROUP BY a.code
) AS g ON a.id = g.code

ALTER TABLE #temp ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_spsums = t2.re_spsums
FROM #temp AS t1
INNER JOIN (
    SELECT a.id,SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_selljh AS a
    INNER JOIN dbo.u_selljhsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
	INNER JOIN #temp AS e ON a.id = e.id
    GROUP BY a.id
) AS t2 ON t1.id = t2.id

SELECT *
FROM #temp AS a
ORDER BY a.cr_date DESC,a.getsure_date DESC,a.sure_date DESC");

            pt.Data = db.Query(u.ToString(), null);
            return pt;
        }

        /// <summary>
        /// Same grouping, temp table and paging as GetCashierSellGetSubInfo, reading u_selljhsub
        /// lines and u_selljh headers.
        /// </summary>
        public DbPageTable QueryCashierSellJhGetSubInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db, p);

            if (p.Get("filter_group").Value == "款式")
            {
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS nums,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.nums * a.s_price,0)) AS spsums,
       MAX(c.image_url) AS image_url,
       SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,a.s_price,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_selljhsub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY b.style_id

ALTER TABLE #temp_merge ADD re_s_price DECIMAL(18, 6)
ALTER TABLE #temp_merge ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_s_price = t2.re_s_price,t1.re_spsums = t2.re_spsums
FROM #temp_merge AS t1
LEFT JOIN (
    SELECT c.style_id,
	       MAX(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END) AS re_s_price,
		   SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_selljh AS a
    INNER JOIN dbo.u_selljhsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
    WHERE a.id = @id
    GROUP BY c.style_id
) AS t2 ON t1.style_id = t2.style_id");
                pt.PrimaryKey = "styleid";
            }

            if (p.Get("filter_group").Value == "款色")
            {
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,
       SUM(ISNULL(a.nums,0)) AS nums,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.nums * a.s_price,0)) AS spsums,
       MAX(c.image_url) AS image_url,
       SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,a.s_price,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_selljhsub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id

ALTER TABLE #temp_merge ADD re_s_price DECIMAL(18, 6)
ALTER TABLE #temp_merge ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_s_price = t2.re_s_price,t1.re_spsums = t2.re_spsums
FROM #temp_merge AS t1
LEFT JOIN (
    SELECT c.style_id,c.color_id,
	       MAX(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END) AS re_s_price,
		   SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_selljh AS a
    INNER JOIN dbo.u_selljhsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
    WHERE a.id = @id
    GROUP BY c.style_id,c.color_id
) AS t2 ON t1.style_id = t2.style_id AND t1.color_id = t2.color_id");
                pt.PrimaryKey = "styleid,colorid";
            }

            if (p.Get("filter_group").Value == "款号")
            {
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,
       MAX(e.sizeid) AS sizeid,
       SUM(ISNULL(a.nums,0)) AS nums,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.nums * a.s_price,0)) AS spsums,
       MAX(c.image_url) AS image_url,SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,a.s_price,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_selljhsub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_size AS e ON b.size_id = e.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id,b.size_id

ALTER TABLE #temp_merge ADD re_s_price DECIMAL(18, 6)
ALTER TABLE #temp_merge ADD re_spsums DECIMAL(18, 6)

UPDATE t1 SET t1.re_s_price = t2.re_s_price,t1.re_spsums = t2.re_spsums
FROM #temp_merge AS t1
LEFT JOIN (
    SELECT c.style_id,c.color_id,
	       MAX(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END) AS re_s_price,
		   SUM(CAST(CASE WHEN ISNULL(d.s_price, 0) != 0 THEN d.s_price ELSE b.x_price END * b.nums AS DECIMAL(18, 2))) AS re_spsums 
    FROM dbo.u_selljh AS a
    INNER JOIN dbo.u_selljhsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON c.id = b.clothing_id
    LEFT JOIN dbo.s_followpricestyc AS d ON d.depot_id = a.depot_id AND d.style_id = c.style_id AND d.color_id = c.color_id AND d.d_type = '1'
    WHERE a.id = @id
    GROUP BY c.style_id,c.color_id
) AS t2 ON t1.style_id = t2.style_id AND t1.color_id = t2.color_id");
                pt.PrimaryKey = "styleid,colorid,sizeid";
            }

            // Also reads #temp_merge, so one of the three filter_group branches must have run.
            s.AppendLine(@"
SELECT a.*,ISNULL(nums, 0) - ISNULL(d_nums, 0) AS cy_nums
INTO @@temptable
FROM #temp_merge AS a");
            s.Execute(new { id = p.Get("id").Value });
            string tempTable = s.TableName;

            StringBuilder u = new StringBuilder();
            u.AppendLine("SELECT * FROM " + tempTable + " AS a");
            pt.Sql = u.ToString();

            var page = db.PageQuery(pt, new
            {

            });

            return page;
        }

        public DbObject QuerySellJhGetBill(DbBase db, string id)
        {
            return db.QueryItem("SELECT * FROM u_selljh WHERE id = @id",
                new
                {
                    id = id
                }
            );
        }

        /// <summary>
        /// Same difference table as InsertCyTemptable, built from u_selljhsub, and it returns the
        /// table name in the same way.
        /// </summary>
        public string InsertSellJhGetCyTemptable(DbBase db, string id)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_selljhsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*d_nums,0,0,0,0,0 FROM dbo.u_tmtake WHERE code=@id
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");
            s.Execute(new { id = id });
            return s.TableName;
        }

        /// <summary>
        /// Same MERGE as ReadSellToGet, sourced from u_selljhsub, so afterwards d_nums equals the
        /// ordered quantity for every item on the bill.
        /// </summary>
        public void ReadSellToSellJhGet(DbBase db, string id)
        {
            string sql = @"MERGE dbo.u_tmtake AS aa
USING(
    SELECT dbo.func_newid() AS id,@id AS code,a.clothing_id,SUM(a.nums) AS nums
    FROM dbo.u_selljhsub AS a
    WHERE a.code = @id
    GROUP BY a.clothing_id
) AS bb ON aa.code = @id AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.d_nums=bb.nums
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.nums);";

            db.Execute(sql, new { id = id });
        }

        public DbArray getSellJhList(DbBase db, string id)
        {
            // Returns all u_selljhcode rows whose code equals the bill id.
            return db.Query(@"select * from u_selljhcode where code = @id",
                new
                {
                    id = id
                });
        }

        public void clearSub(DbBase db, string id)
        {
            // Removes the bill's u_tmtake and u_tmtake_box rows. Afterwards d_nums totals read as
            // none, and difference tables show the full ordered quantities.
            string sql = @"delete from u_tmtake where code = @code;
delete from u_tmtake_box where code = @code;";
            db.Execute(sql, new { code = id });
        }
    }
}

/*
 * Builds the paged list of wholesale indents for one depot (u_indent rows with d_type 1 and a
 * non-empty boxid), with their demand, allocation, shipment and closure totals. GetIndentInfo
 * assembles one SQL batch from the filterData JSON. The batch gathers matching ids in #temp_id,
 * fills their quantity totals with UPDATEs, and then writes display rows with derived difference
 * columns into the table named by temp_main. A per-indent stock check then sets again_states,
 * either on the returned page only or, when filter_states is "3", on every temp_main row before
 * failing rows are deleted and the page is read. GetWholeSaleIndentBySummery reads that same
 * temp_main for a totals row, so it has to run after GetIndentInfo on the same db.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAIndent
    {
        /// <summary>
        /// Fills the table named by temp_main and returns pt paged over it; temp_main is
        /// concatenated into the SQL text, so it must be a valid table name. by_editdis is not read
        /// in this method.
        /// </summary>
        public DbPageTable GetIndentInfo(DbBase db,DbPageTable pt, CloudParamEntity p, string temp_main, int by_editdis)
        {
            // Parsed once and read by every filter branch below; the SQL parameters at the Query
            // call are also taken from it.
            DbObject filterData = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
            var sb = new StringBuilder();

            // CAST('' AS INT) yields 0 in SQL Server, so every total column starts at 0. A total
            // stays 0 when an UPDATE below finds no joined rows for that id.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.cz_id,CAST('' AS INT) AS znums,CAST('' AS INT) AS ph_znums,CAST('' AS INT) AS pf_znums,CAST('' AS INT) AS over_znums,CAST('' AS INT) AS sf_znums,CONVERT(VARCHAR(2000),'') AS order_boxid
INTO #temp_id
FROM dbo.u_indent AS a (NOLOCK)
WHERE a.d_type = 1 
AND ISNULL(a.boxid,'') != ''");

            // The three special bill-type values narrow the id set here, and each adds a matching
            // row filter on the computed totals after the final SELECT. Any other value is matched
            // against selltype further down.
            if (filterData.ContainsKey("filter_billtype"))
            {
                if (filterData.GetString("filter_billtype") == "排单")
                {
                    sb.AppendLine("AND ISNULL(a.by_scheduling, 0) = 1");
                }
                else if (filterData.GetString("filter_billtype") == "已全发")
                {
                    // This value and the next one apply the same fixed cutoff on set_date. They
                    // differ only in the xfcy test added near the end, which keeps zero or
                    // non-zero differences.
                    sb.AppendLine("AND a.set_date > '2025-05-08 08:41:10'");
                }
                else if(filterData.GetString("filter_billtype") == "未全发")
                {
                    sb.AppendLine("AND a.set_date > '2025-05-08 08:41:10'");
                }
            }

            // Always applied, even with empty filterData. A depot_id key in filterData adds a
            // second condition, and both must then hold.
            sb.AppendLine("AND a.depot_id = @filter_sys_depot_id");
            // All filters in this block are skipped when the filterData JSON string is null or
            // empty.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (filterData.ContainsKey("filter_states"))
                {
                    // Only "0" (unconfirmed) and "2" (confirmed) filter here. "3" is handled after
                    // the batch through again_states, and any other value leaves sure unfiltered.
                    if (filterData.GetString("filter_states") == "0")
                    {
                        sb.AppendLine("AND a.sure = 0");
                    }
                    else if (filterData.GetString("filter_states") == "2")
                    {
                        sb.AppendLine("AND a.sure > 0");
                    }
                }
                if (filterData.ContainsKey("setdepot_id"))
                {
                    sb.AppendLine("AND a.setdepot_id = @filter_setdepot_id");
                }
                if (filterData.ContainsKey("depot_id"))
                {
                    sb.AppendLine("AND a.depot_id = @filter_depot_id");
                }

                // Matches indents whose cr_user equals the code of the employee given by emp_id.
                if (filterData.ContainsKey("emp_id"))
                {
                    sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.b_employe AS t1 (NOLOCK) WHERE t1.id = @filter_emp_id GROUP BY code) AS k1 WHERE a.cr_user = k1.code)");
                }
                if (filterData.ContainsKey("filter_print"))
                {
                    // By this code "0" keeps printed indents (prn_count above 0) and "1" keeps
                    // unprinted ones.
                    if (filterData.GetString("filter_print") == "0")
                    {
                        sb.AppendLine("AND ISNULL(a.prn_count,0) > 0");
                    }
                    else if(filterData.GetString("filter_print") == "1")
                    {
                        sb.AppendLine("AND ISNULL(a.prn_count,0) = 0");
                    }
                }
                // filter_cr_date wins over filter_sure_date when both keys are present. Both use
                // only the yyyy-mm-dd part of the begin and end values (style 126, first 10 chars)
                // and span whole days, e.g. begin 2024-01-05 10:00 gives 2024-01-05 00:00:00.
                if (filterData.ContainsKey("filter_cr_date"))
                {
                    sb.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                else if (filterData.ContainsKey("filter_sure_date"))
                {
                    sb.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                // Keeps indents that have at least one line whose clothing belongs to the given
                // style.
                if (filterData.ContainsKey("style_id"))
                {
                    sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_indentsub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }
                if (filterData.ContainsKey("customer_id"))
                {
                    sb.AppendLine("AND a.customer_id = @filter_customer_id");
                }
                // Skips the three special values handled above, so only other bill types are
                // compared to selltype.
                if (filterData.ContainsKey("filter_billtype"))
                {
                    if (filterData.GetString("filter_billtype") == "排单" || filterData.GetString("filter_billtype") == "已全发" || filterData.GetString("filter_billtype") == "未全发")
                    { }
                    else
                    {
                        sb.AppendLine("AND a.selltype = @filter_billtype");
                    }
                }
            }
            // Totals per indent: znums and sf_znums sum the indent lines; ph_znums sums
            // allocations from view_quotaref_ovnums; pf_znums sums lines of confirmed sells made
            // from the indent's quotas. over_znums is closed-line quantity minus what was
            // allocated on those same items; e.g. closed lines of 10 with 4 allocated give 6. The
            // final SELECT derives xpcy = znums - ph - over, xfcy = znums - pf - over and pfcy =
            // ph - pf, and NULLIF turns a zero result into NULL. For example, znums 20, ph 12 and
            // over 3 give xpcy 5.
            sb.AppendLine(@"
UPDATE k1 SET k1.order_boxid = k2.boxid 
FROM #temp_id AS k1
INNER JOIN dbo.u_order AS k2 ON k1.cz_id = k2.id

--更新需求补货 需求数量、实发数量
UPDATE k1 SET k1.znums = k2.znums,k1.sf_znums = k2.sf_znums
FROM #temp_id AS k1
INNER JOIN (
    SELECT b.id,SUM(a.nums) AS znums,SUM(a.enter_nums) AS sf_znums 
    FROM dbo.u_indentsub AS a
    INNER JOIN #temp_id AS b ON a.code = b.id
    GROUP BY b.id
) AS k2 ON k1.id = k2.id

--更新需求补货 配货数量
UPDATE k1 SET k1.ph_znums = k2.ph_znums
FROM #temp_id AS k1
INNER JOIN (
    SELECT a.indent_id AS id,SUM(a.quota_nums) AS ph_znums
    FROM dbo.view_quotaref_ovnums AS a
    INNER JOIN #temp_id AS t1 ON t1.id = a.indent_id
    GROUP BY a.indent_id
) AS k2 ON k1.id = k2.id

--更新需求补货 发货数量
UPDATE k1 SET k1.pf_znums = k2.pf_znums
FROM #temp_id AS k1
INNER JOIN (
    SELECT t1.id AS id,SUM(c.nums) AS pf_znums 
    FROM dbo.u_quota AS a
    INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
    INNER JOIN #temp_id AS t1 ON t1.id = a.cz_id
    WHERE b.sure > 0
    GROUP BY t1.id
) AS k2 ON k1.id = k2.id

--更新需求补货 结案数量
UPDATE k1 SET k1.over_znums = k2.znums
FROM #temp_id AS k1
INNER JOIN (
	SELECT ff.id,SUM(ISNULL(ff.znums, 0)) AS znums
	FROM (
		SELECT t1.id,SUM(ISNULL(a.nums, 0)) AS znums
		FROM dbo.u_indentsub AS a
		INNER JOIN #temp_id AS t1 ON t1.id = a.code
		WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
		GROUP BY t1.id
		UNION ALL
		SELECT t1.id,-1 * SUM(k1.quota_nums) AS znums
		FROM dbo.view_quotaref_ovnums AS k1
		INNER JOIN #temp_id AS t1 ON t1.id = k1.indent_id
		WHERE 1 = 1
		AND EXISTS(
			SELECT TOP 1 1
			FROM dbo.u_indentsub AS a
			INNER JOIN #temp_id AS t1 ON t1.id = a.code
			WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
			AND k1.indent_id = a.code AND k1.clothing_id = a.clothing_id
		)
		GROUP BY t1.id
	) AS ff
	GROUP BY ff.id
) AS k2 ON k1.id = k2.id

SELECT CAST(a.id AS VARCHAR(50)) AS id,ROW_NUMBER() OVER(ORDER BY a.boxid desc) AS xuhao,
       CASE WHEN ISNULL(a.ov_sure ,0) = 1 THEN 3
            WHEN ISNULL(a.sure ,0) = 1 THEN 2
	        WHEN ISNULL(a.sure ,0) = 0 THEN 0 
            END AS states,
       0 AS again_states,
       a.code,a.boxid,a.selltype,c.mobtel,c.name AS customer_name,
       a.setdepot_id,
       d.depotid AS setdepotid,d.s_name AS setdepot_name,
       e.depotid,e.s_name AS depot_name,
       RIGHT(CAST(a.set_date AS DATE),5) AS set_date,
       RIGHT(CAST(a.sure_date AS DATE),5) AS sure_date,
       a.comment,a.update_name,a.update_date,
       RIGHT(CAST(a.cr_date AS DATE),5) AS cr_date,
       a.cr_name,
       a.cr_date AS cr_datetime,
       CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums END AS znums,
       CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums END AS ph_znums,
       CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums END AS pf_znums,
       CASE WHEN ISNULL(tba.sf_znums, 0) != 0 THEN tba.sf_znums END AS sf_znums,
       CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums END AS over_znums,

       NULLIF(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END, 0) AS xpcy_znums,

       NULLIF(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END, 0) AS xfcy_znums,

       NULLIF(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END, 0) AS pfcy_znums,
       a.prn_count,
       a.prn_name,
       a.prn_date,
       tba.order_boxid
INTO " + temp_main + @"
FROM dbo.u_indent AS a
INNER JOIN #temp_id AS tba ON a.id = tba.id
LEFT JOIN dbo.h_customer AS c ON a.customer_id = c.id
INNER JOIN dbo.b_depot AS d ON a.setdepot_id = d.id
INNER JOIN dbo.b_depot AS e ON a.depot_id = e.id
WHERE 1 = 1");

            // The keyword matches the customer name, the indent boxid, or the linked order's
            // boxid. It also matches express numbers logged against the indent itself or against
            // sells made from its quotas.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {         
                if (filterData.ContainsKey("filter_keywords"))
                {
                    sb.AppendLine(@"
AND (
       c.name like '%'+@filter_search_text+'%'
    OR a.boxid LIKE '%'+@filter_search_text+'%'
    OR EXISTS (SELECT TOP 1 1 FROM u_order AS s1 WHERE s1.id = a.cz_id AND s1.boxid LIKE '%'+@filter_search_text+'%')
    OR EXISTS (
        SELECT TOP 1 1
        FROM (
	        SELECT k1.code AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN dbo.u_indent AS k2 ON k1.code = k2.id
	        WHERE k1.exp_number LIKE '%'+@filter_search_text+'%'
	        UNION ALL
	        SELECT k3.cz_id AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN u_sell AS k2 ON k1.code = k2.id
	        INNER JOIN u_quota AS k3 ON k2.cz_id = k3.id
	        WHERE k1.exp_number LIKE '%'+@filter_search_text+'%'
        ) AS t1
        WHERE t1.id = a.id
    )
)");
                }
                
            }

            // These conditions repeat the xpcy or xfcy expressions without NULLIF, since SQL
            // cannot refer to the column aliases in the WHERE clause. Bill type "排单" keeps xpcy
            // non-zero, "已全发" keeps xfcy zero and "未全发" keeps xfcy non-zero.
            if (filterData.ContainsKey("filter_billtype"))
            {
                if (filterData.GetString("filter_billtype") == "排单")
                {
                    sb.AppendLine(@"AND CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END != 0");
                }
                else if (filterData.GetString("filter_billtype") == "已全发")
                {
                    sb.AppendLine(@"AND CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END = 0");
                }
                else if (filterData.GetString("filter_billtype") == "未全发")
                {
                    sb.AppendLine(@"AND CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END != 0");
                }
            }        

            // Every parameter is passed whether or not its filter text was appended; unused ones
            // are simply not referenced by the batch.
            db.Query(sb.ToString(), new
            {
                filter_sys_depot_id = p.Depot_Id,
                filter_setdepot_id = filterData.GetString("setdepot_id"),
                filter_depot_id = filterData.GetString("depot_id"),
                filter_customer_id = filterData.GetString("customer_id"),
                filter_emp_id = filterData.GetString("emp_id"),
                filter_style_id = filterData.GetString("style_id"),
                filter_states = filterData.GetString("filter_states"),
                filter_begdate = filterData.GetString("filter_begdate"),
                filter_enddate = filterData.GetString("filter_enddate"),
                filter_search_text = filterData.GetString("filter_keywords"),
                filter_billtype = filterData.GetString("filter_billtype")
            });

            var sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM " + temp_main + " AS a");
            pt.Sql = sql.ToString();
            // Given as "boxid desc", the same order that numbers xuhao in the final SELECT.
            pt.PrimaryKey = "boxid desc";
            // With filter_states 3, again_states is worked out for every row of the temp table and
            // stored there, so rows that stock cannot cover are removed before the page is read:
            // the page is read only after that.
            var by_again = !string.IsNullOrEmpty(p.Get("filterData").Value) && filterData.ContainsKey("filter_states") && filterData.GetString("filter_states") == "3";
            // Without filter_states "3", the page is read now and only its rows get the stock
            // check. With it, the check must first cover every row so the deletion below can run
            // before paging.
            var result = by_again ? pt : db.PageQuery(pt,new { });
            var result_data = result.Data;
            // In the filter_states "3" case only id, setdepot_id and states are needed per row,
            // because the result is written straight back into temp_main.
            foreach (DbObject temp_item in by_again ? (System.Collections.IEnumerable)db.Query("SELECT id,setdepot_id,states FROM " + temp_main, new { }) : result_data)
            {
                var indent_id = temp_item.GetString("id");
                var setdepot_id = temp_item.GetString("setdepot_id");
                // Reset first so the row holds 0 even if nothing below sets another value.
                temp_item.Set("again_states", 0);
                // Checks whether the send depot's stock can still serve this indent. Remaining
                // quantity per item is the indent's lines minus the closed excess, minus open
                // quota allocations, minus shipments on closed quotas. Earlier claims are added as
                // scheduling_nums: other confirmed, open scheduling indents that share an item.
                // Those with a boxid count only if confirmed before this indent's reference date
                // (never when by_first_sell is 1, its sure_date if confirmed, otherwise now);
                // those without a boxid always count. again_states is 1 if any item with remaining
                // quantity fits; e.g. stock 10, remaining 4, claims 5 gives 1 ≥ 0. HAVING without
                // GROUP BY returns no row when no item fits.
                var again_item = db.QueryItem(@"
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

--排除结案数量
INSERT INTO #temp_data(clothing_id,nums)
SELECT ff.clothing_id,-1 * SUM(ISNULL(ff.znums, 0)) AS znums
FROM (
	SELECT a.clothing_id,SUM(ISNULL(a.nums, 0)) AS znums
	FROM dbo.u_indentsub AS a
	WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
	AND a.code = @indent_id
	GROUP BY a.clothing_id
	UNION ALL
	SELECT k1.clothing_id,-1 * SUM(k1.quota_nums) AS znums
	FROM dbo.view_quotaref_ovnums AS k1
	WHERE 1 = 1
	AND k1.indent_id = @indent_id
	AND EXISTS(
		SELECT TOP 1 1
		FROM dbo.u_indentsub AS a
		WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
		AND a.code = @indent_id
		AND k1.indent_id = a.code AND k1.clothing_id = a.clothing_id
	)
	GROUP BY k1.clothing_id
) AS ff
GROUP BY ff.clothing_id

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

SELECT @indent_id AS indent_id,MAX(CASE WHEN ISNULL(b.p_num, 0) - ISNULL(a.nums, 0) - ISNULL(a.scheduling_nums, 0) >= 0 THEN 1 ELSE 0 END) AS again_states
FROM #temp_main AS a
LEFT JOIN dbo.b_stock AS b (NOLOCK) ON b.depot_id = @depot_id AND a.clothing_id = b.clothing_id
HAVING MAX(CASE WHEN ISNULL(b.p_num, 0) - ISNULL(a.nums, 0) - ISNULL(a.scheduling_nums, 0) >= 0 THEN 1 ELSE 0 END) = 1", new { indent_id, depot_id = setdepot_id });

                // States 3 comes from ov_sure = 1 in the final SELECT, and such indents always get
                // again_states 0 whatever the stock query returned.
                if (temp_item.GetString("states") == "3")
                {
                    temp_item.Set("again_states", 0);
                }
                else
                {
                    // A null again_states, as when the HAVING clause returned no row, is stored as
                    // 0.
                    temp_item.Set("again_states", again_item.GetString("again_states") == null?0:again_item.GetInt32("again_states"));
                }
                if (by_again)
                {
                    // Only in the filter_states "3" case is the value persisted, because the
                    // DELETE below reads it from temp_main.
                    db.Query("UPDATE " + temp_main + " SET again_states = @again_states WHERE id = @indent_id", new { again_states = temp_item.GetInt32("again_states"), indent_id });
                }
            }

            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (filterData.ContainsKey("filter_states"))
                {
                    if (filterData.GetString("filter_states") == "3")
                    {
                        // Every row starts with again_states 0 from the final SELECT and was
                        // updated in the loop above. After this DELETE, temp_main holds only
                        // indents whose stock check passed.
                        db.Execute(@"DELETE a FROM " + temp_main + " AS a WHERE a.again_states = 0");
                    }
                }
            }
            if (by_again)
            {
                // Paging runs after the deletion, so the page contents and counts reflect the
                // stock filter.
                result = db.PageQuery(pt,new { });
                result_data = result.Data;
            }
            // In the non-"3" case, these are the page rows, on which again_states was set in the
            // loop.
            result.Data = result_data;
            return result;
        }
        /// <summary>
        /// Returns one totals row over whatever GetIndentInfo left in temp_main. xuhao carries a
        /// fixed label and states carries the row count; SUM skips the NULLs that NULLIF produced
        /// and yields NULL if every value is NULL.
        /// </summary>
        public DbArray GetWholeSaleIndentBySummery(DbBase db,string temp_main)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"
SELECT '合计' AS xuhao,count(1) AS states,
       SUM(znums) AS znums,
       SUM(ph_znums) AS ph_znums,
       SUM(pf_znums) AS pf_znums,
       SUM(sf_znums) AS sf_znums,
       SUM(xpcy_znums) AS xpcy_znums,
       SUM(xfcy_znums) AS xfcy_znums,
       SUM(pfcy_znums) AS pfcy_znums
FROM "+ temp_main + " AS a");

            // Uses the db passed in, which must be the one on which GetIndentInfo created
            // temp_main.
            return db.Query(sb.ToString(),new { });
        }
    }
}

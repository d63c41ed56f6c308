/*
 * Builds and runs a multi-step SQL batch that summarises wholesale order quantities for one depot,
 * either per style or per individual clothing item, and then pages over the result. The batch
 * first gathers matching order ids into #temp_id, then totals their lines per clothing item in
 * #temp_sub, fills in the allocated, shipped and closed quantities, and finally groups those
 * totals into the caller-named table temp_main. The query built from filterData keys must stay in
 * step with the parameter object passed to db.Query. The paged SELECT only reads temp_main, so
 * that table must still be visible to db when PageQuery runs.
 */
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAIndent
    {
        #region 按款式/单件查询
        public DbPageTable GetWholeSaleIndentInfoByGroup(DbBase db, DbPageTable pt, CloudParamEntity p,int d_type, string temp_main,string image_url,int by_editdis, string group_type)
        {
            // Every filter below is read from this one parsed object. SQL fragments are added only
            // for keys that are present, while all parameters are always passed.
            DbObject filterData = JsonHelper.JsonToDbObject(p.Get("filterData").Value);

            StringBuilder sb = new StringBuilder();

            // The zero-valued CAST('' AS INT) columns only reserve integer columns in #temp_id.
            // The base rows are restricted to d_type = 1 orders that have a non-empty boxid.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.cz_id,CAST('' AS INT) AS znums,CAST('' AS INT) AS ph_znums,CAST('' AS INT) AS pf_znums,CAST('' AS INT) AS over_znums,CAST('' AS INT) AS sf_znums,CONVERT(VARCHAR(2000),'') AS order_boxid
INTO #temp_id
FROM dbo.u_indent AS a (NOLOCK)
LEFT JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.d_type = 1 
AND ISNULL(a.boxid,'') != ''");
            // The three special bill types act here as row filters on u_indent. Later they also
            // add a HAVING clause on the grouped totals, and they are excluded from the plain
            // selltype match.
            if (filterData.ContainsKey("filter_billtype"))
            {
                if (filterData.GetString("filter_billtype") == "排单")
                {
                    // "排单" keeps only orders flagged for scheduling.
                    sb.AppendLine("AND ISNULL(a.by_scheduling, 0) = 1");
                }
                else if (filterData.GetString("filter_billtype") == "已全发")
                {
                    // "已全发" and "未全发" share the same set_date lower bound here. They differ only
                    // in the HAVING clause added after GROUP BY.
                    sb.AppendLine("AND a.set_date > '2025-05-08 08:41:10'");
                }
                else if (filterData.GetString("filter_billtype") == "未全发")
                {
                    sb.AppendLine("AND a.set_date > '2025-05-08 08:41:10'");
                }
            }

            // This always pins rows to the caller's depot. If the optional depot_id filter below
            // is also given, both must match.
            sb.AppendLine("AND a.depot_id = @filter_sys_depot_id");
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (filterData.ContainsKey("filter_states"))
                {
                    // Only the values "0" and "2" narrow by confirmation state. Any other value
                    // adds no condition.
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
                    sb.AppendLine(@"AND a.setdepot_id = @filter_setdepot_id");
                }
                if (filterData.ContainsKey("depot_id"))
                {
                    sb.AppendLine(@"AND a.depot_id = @filter_depot_id");
                }
                if (filterData.ContainsKey("emp_id"))
                {
                    // This matches the order's creator code against the code of the chosen
                    // employee.
                    sb.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.b_employe AS t1 (NOLOCK) WHERE t1.id = @filter_emp_id GROUP BY code) AS k1 WHERE a.cr_user = k1.code)");
                }
                if (filterData.ContainsKey("filter_print"))
                {
                    // The value "0" keeps printed orders (prn_count > 0), and "1" keeps unprinted
                    // ones.
                    if (filterData.GetString("filter_print") == "0")
                    {
                        sb.AppendLine(@"AND ISNULL(a.prn_count,0) > 0");
                    }
                    else if (filterData.GetString("filter_print") == "1")
                    {
                        sb.AppendLine(@"AND ISNULL(a.prn_count,0) = 0");
                    }
                }

                // The creation-date range wins over the confirmation-date range when both keys
                // exist. Style 126 truncated to 10 characters gives yyyy-mm-dd, so the range runs
                // from the start of begdate to 23:59:59 of enddate.
                if (filterData.ContainsKey("filter_cr_date"))
                {
                    sb.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                else if (filterData.ContainsKey("filter_sure_date"))
                {
                    sb.AppendLine(@"AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                if (filterData.ContainsKey("style_id"))
                {
                    // This keeps whole orders that contain at least one line of the style. The
                    // final SELECT narrows the lines themselves to that style again.
                    sb.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_indentsub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }
                if (filterData.ContainsKey("customer_id"))
                {
                    sb.AppendLine("AND a.customer_id = @filter_customer_id");
                }
                if (filterData.ContainsKey("filter_billtype"))
                {
                    // The special bill types are already handled as row filters above, so only
                    // other values are compared against selltype.
                    if (filterData.GetString("filter_billtype") == "排单" || filterData.GetString("filter_billtype") == "已全发" || filterData.GetString("filter_billtype") == "未全发")
                    {
                    }
                    else
                    { 
                        sb.AppendLine(@"AND a.selltype = @filter_billtype");
                    }
                }
                if (filterData.ContainsKey("filter_keywords"))
                {
                    // The keyword matches the customer name or the boxid. It also matches an
                    // express number on logistics tied either directly to the order, or to a sell
                    // whose quota has this order as its cz_id.
                    sb.AppendLine(@"
AND (
       b.name like '%'+@filter_keywords+'%'
    OR a.boxid LIKE '%'+@filter_keywords+'%'
    OR EXISTS (
        SELECT TOP 1 1
        FROM (
	        SELECT k1.code AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN dbo.u_indent AS k2 ON k1.code = k2.id
	        WHERE k1.exp_number LIKE '%'+@filter_keywords+'%'
	        UNION ALL
	        SELECT k3.cz_id AS id
	        FROM dbo.u_logistics AS k1
	        INNER JOIN u_sell AS k2 ON k1.code = k2.id
	        INNER JOIN u_quota AS k3 ON k2.cz_id = k3.id
	        WHERE k1.exp_number LIKE '%'+@filter_keywords+'%'
        ) AS t1
        WHERE t1.id = a.id
    )
)");
                }
            }

            
            // #temp_sub holds one row per clothing item across all selected orders. The ph, pf and
            // over columns start at 0, and the UPDATEs below use inner joins, so items with no
            // matching rows keep 0.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub
SELECT a.clothing_id,
	   SUM(a.nums) AS znums,		   --需求数量
	   SUM(a.enter_nums) AS sf_znums,  --实发数量
	   CAST('' AS INT) AS ph_znums,
	   CAST('' AS INT) AS pf_znums,
	   CAST('' AS INT) AS over_znums
INTO #temp_sub
FROM dbo.u_indentsub AS a
INNER JOIN #temp_id AS b ON a.code = b.id
GROUP BY a.clothing_id

--更新需求补货 配货数量
UPDATE k1 SET k1.ph_znums = k2.ph_znums
FROM #temp_sub AS k1
INNER JOIN (
    SELECT a.clothing_id,SUM(a.quota_nums) AS ph_znums
    FROM dbo.view_quotaref_ovnums AS a
    INNER JOIN #temp_id AS t1 ON t1.id = a.indent_id
    GROUP BY a.clothing_id
) AS k2 ON k1.clothing_id = k2.clothing_id

--更新需求补货 发货数量
UPDATE k1 SET k1.pf_znums = k2.pf_znums
FROM #temp_sub AS k1
INNER JOIN (
    SELECT c.clothing_id,SUM(c.nums) AS pf_znums 
    FROM dbo.u_quota AS a
    INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
    INNER JOIN #temp_id AS t1 ON t1.id = a.cz_id
    WHERE b.sure > 0
    GROUP BY c.clothing_id
) AS k2 ON k1.clothing_id = k2.clothing_id

--更新需求补货 结案数量
UPDATE k1 SET k1.over_znums = k2.znums
FROM #temp_sub AS k1
INNER JOIN (
	SELECT ff.clothing_id,SUM(ISNULL(ff.znums, 0)) AS znums
	FROM (
		SELECT a.clothing_id,SUM(ISNULL(a.nums, 0)) AS znums
		FROM dbo.u_indentsub AS a
		INNER JOIN #temp_id AS t1 ON t1.id = a.code
		WHERE ISNULL(a.scheduling_ov_sure, 0) = 1
		GROUP BY a.clothing_id
		UNION ALL
		SELECT k1.clothing_id,-1 * SUM(k1.quota_nums) AS znums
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
		GROUP BY k1.clothing_id
	) AS ff
	GROUP BY ff.clothing_id
) AS k2 ON k1.clothing_id = k2.clothing_id");


            // The two branches differ only in the grouping key and the descriptive columns. Style
            // mode groups by b_style id; the other mode groups by b_clothing id and adds color and
            // size.
            if (group_type == "按款式汇总")
            {

// Each CASE without ELSE turns a zero into NULL, so a group whose values are all zero shows NULL
// instead of 0. The difference columns use NULLIF for the same effect. For example, znums 10, ph
// 6, pf 4 and over 2 give xpcy 2, xfcy 4 and pfcy 2. xuhao numbers the rows by style id and serves
// as the paging key.
sb.AppendLine($@"
SELECT CAST(c.id AS VARCHAR(50)) AS id,
       ROW_NUMBER() OVER(ORDER BY MAX(c.styleid)) AS xuhao,
       MAX(d.supplierid) AS supplierid,
	   MAX(d.s_name) AS supplier_name,
	   MAX(c.styleid) AS styleid,
	   MAX(c.s_name) AS style_name,
       MAX(CASE WHEN ISNULL(c.image_url,'')!='' THEN @image_url+c.image_url ELSE null END) AS image_url,       

       SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums END) AS znums,
       SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums END) AS ph_znums,
       SUM(CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums END) AS pf_znums,
       SUM(CASE WHEN ISNULL(tba.sf_znums, 0) != 0 THEN tba.sf_znums END) AS sf_znums,
       SUM(CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums END) AS over_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xpcy_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xfcy_znums,
      
       NULLIF(SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END), 0) AS pfcy_znums
INTO {temp_main}
FROM #temp_sub AS tba
INNER JOIN dbo.b_clothing AS b ON tba.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
LEFT JOIN dbo.b_supplier AS d ON c.supplier_id = d.id
WHERE 1 = 1");

                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (filterData.ContainsKey("style_id"))
                    {
                        // This narrows the summed lines to the chosen style, because #temp_id may
                        // include orders that also carry other styles.
                        sb.AppendLine("AND b.style_id = @filter_style_id");
                    }
                }
                sb.AppendLine("GROUP BY CAST(c.id AS VARCHAR(50))");
            }
            else
            {

// xuhao here orders by style, color, size show order and then size id. That numbering gives a
// stable sequence for paging in item mode.
sb.AppendLine($@"
SELECT CAST(b.id AS VARCHAR(50)) AS id,
       ROW_NUMBER() OVER(ORDER BY MAX(c.styleid),MAX(e.colorid),MAX(f.showorder),MAX(f.sizeid)) AS xuhao,
       MAX(d.supplierid) AS supplierid,
	   MAX(d.s_name) AS supplier_name,
       MAX(b.clothingid) AS clothingid,
	   MAX(c.styleid) AS styleid,
	   MAX(c.s_name) AS style_name,
	   MAX(e.colorid) AS colorid,
	   MAX(e.colorname) AS color_name,
	   MAX(f.sizeid) AS sizeid,
	   MAX(f.sizename) AS size_name,
       MAX(CASE WHEN ISNULL(c.image_url,'')!='' THEN @image_url+c.image_url ELSE null END) AS image_url,       

       SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums END) AS znums,
       SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums END) AS ph_znums,
       SUM(CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums END) AS pf_znums,
       SUM(CASE WHEN ISNULL(tba.sf_znums, 0) != 0 THEN tba.sf_znums END) AS sf_znums,
       SUM(CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums END) AS over_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xpcy_znums,

       NULLIF(SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END), 0) AS xfcy_znums,
      
       NULLIF(SUM(CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
                  CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END), 0) AS pfcy_znums
INTO {temp_main}
FROM #temp_sub AS tba
INNER JOIN dbo.b_clothing AS b ON tba.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
LEFT JOIN dbo.b_supplier AS d ON c.supplier_id = d.id
INNER JOIN dbo.b_color AS e ON b.color_id = e.id
INNER JOIN dbo.b_size AS f ON b.size_id = f.id
WHERE 1 = 1");

                if (!string.IsNullOrEmpty(p.Get("filterData").Value))
                {
                    if (filterData.ContainsKey("style_id"))
                    {
                        sb.AppendLine("AND b.style_id = @filter_style_id");
                    }
                }
                sb.AppendLine("GROUP BY CAST(b.id AS VARCHAR(50))");
            }

            // The HAVING clauses must follow the GROUP BY added in either branch. They filter
            // whole groups by their remaining quantity.
            if (filterData.ContainsKey("filter_billtype"))
            {
                if (filterData.GetString("filter_billtype") == "排单")
                {
                // "排单" keeps groups still needing allocation: znums minus ph minus over is
                // nonzero. For example, 10 − 6 − 2 = 2 is kept.
                sb.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.ph_znums, 0) != 0 THEN tba.ph_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) != 0");
                }
                else if (filterData.GetString("filter_billtype") == "已全发")
                {
                // "已全发" keeps groups whose znums minus pf minus over equals 0. For example, 10 − 8
                // − 2 is kept.
                sb.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) = 0");
                }
                else if (filterData.GetString("filter_billtype") == "未全发")
                {
                    // "未全发" is the complement of the previous case and keeps groups where that
                    // shipped remainder is nonzero.
                    sb.AppendLine(@"HAVING SUM(CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
CASE WHEN ISNULL(tba.pf_znums, 0) != 0 THEN tba.pf_znums ELSE 0 END - 
CASE WHEN ISNULL(tba.over_znums, 0) != 0 THEN tba.over_znums ELSE 0 END) != 0");
                }
            }

            // This runs the whole batch in one call, creating the temp tables and filling
            // temp_main. Only depot, filter and image values are bound as parameters. temp_main is
            // interpolated directly into the SQL text.
            db.Query(sb.ToString(), new
            {
                filter_sys_depot_id = p.Depot_Id,
                filter_setdepot_id = filterData.GetString("setdepot_id"),
                filter_depot_id = filterData.GetString("depot_id"),
                filter_customer_id = filterData.GetString("customer_id"),
                filter_style_id = filterData.GetString("style_id"),
                filter_emp_id = filterData.GetString("emp_id"),
                filter_states = filterData.GetString("filter_states"),
                filter_begdate = filterData.GetString("filter_begdate"),
                filter_enddate = filterData.GetString("filter_enddate"),
                filter_keywords = filterData.GetString("filter_keywords"),
                filter_billtype = filterData.GetString("filter_billtype"),
                image_url = image_url ?? "",
            });

            StringBuilder searchSql = new StringBuilder();
            // Paging reads the already-built table, so none of the filter parameters are needed
            // here, which is why an empty object is passed below.
            searchSql.AppendLine($"SELECT * FROM {temp_main} AS a");
            pt.Sql = searchSql.ToString();
            // xuhao is unique within temp_main because ROW_NUMBER assigns it. That makes it usable
            // as the paging key.
            pt.PrimaryKey = "xuhao";
            return db.PageQuery(pt, new { });
        }
        #endregion
    }
}

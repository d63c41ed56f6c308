/*
 * Builds and runs one SQL Server batch that ranks sales made to VIP members in a date window, then
 * returns one page of the ranked rows. The method first fills #dpt and #sty/#temp_cloth with the
 * depots and clothing in scope, and may narrow them by one drill-down filter group. It then
 * collects bills with sure > 0 that carry a VIP id, expands them to line items limited by the
 * user's brands, and merges lines per bill and item. Finally it aggregates the top N rows at the
 * level chosen by filter_dtype into a result table that the page query reads. Two side builders
 * gather JOIN clauses that are spliced into the bill and line queries, so every filter step must
 * be appended before those queries are built. FilterValue supplies the drill-down parameter
 * values.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// BI报表-销售分析
    /// </summary>
    public partial class DABiReport
    {
        #region VIP业绩-VIP销售排行
        /// <summary>
        /// VIP业绩-VIP销售排行-分页
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="temp_dpt"></param>
        /// <param name="temp_style"></param>
        /// <param name="isdpt"></param>
        /// <param name="issty"></param>
        /// <param name="obj_params">参数：P1001301-取前多少条记录；</param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable GetVipRetailSubRankPageInfo(DbBase db, DbPageTable pt, string temp_dpt, string temp_style,
            bool isdpt, bool issty, DbObject obj_params, CloudParamEntity p)
        {
            // Collects every statement of the batch in order. The final SELECT writes INTO the
            // @@temptable placeholder, and after Execute this builder's TableName names the table
            // that the page query reads.
            SqlBuilderEntity sb = new SqlBuilderEntity(db, p);

            // JOIN clauses applied to the retail bill header (alias a in the #temp_re query), such
            // as depot and bill-maker filters.
            StringBuilder sb_dpt = new StringBuilder();
            // JOIN clauses applied to retail line items (alias b in the #temp_main query), such as
            // clothing and salesperson filters.
            StringBuilder sb_sty = new StringBuilder();

            // Row limit for the TOP clause of #temp_group. A value of 0, for example an absent
            // parameter, falls back to 100 rows.
            int P1001301 = obj_params.GetInt32("P1001301");
            if (P1001301 == 0) { P1001301 = 100; }


            // With byemp set, the report runs for an employee identity rather than a platform
            // user. This changes the permission tables that are read and the user id that is bound
            // for the brand filter.
            bool is_byemp = p.Get("byemp").ToBool();

            // Suffix of the per-user permission tables power_dpt… and power_sty… in the
            // PowerDb_name database. Employee identities get the "emp_" prefix, so a user and an
            // employee with the same id read different tables.
            string temp_user_id = "";
            if (is_byemp)
            {
                // Overwrites UserId on the shared parameter object, so callers that reuse p after
                // this method see the employee id.
                p.UserId = p.UserInfo.GetString("employeid");
                temp_user_id = "emp_" + p.UserId;
            }
            else
            {
                p.UserId = p.UserInfo.GetString("userid");
                temp_user_id = p.UserId;
            }


            // The depot scope is built into #dpt by one of five branches. Every later bill query
            // inner-joins #dpt, so an empty #dpt yields an empty report.
            if (is_byemp)
            {
                // In employee mode the scope is exactly the current depot, bound from p.Depot_Id.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @depot_id");
            }
            else
            {
                // The sales-detail menu scopes either to the single depot passed in depot_id or,
                // for day-date views, to the permitted depots that are also selected.
                if (p.Get("filter_report_menu_name").Value == "销售明细")
                {
                    if (!p.Get("is_day_date").ToBool())
                    {
                        //区分店铺
                        sb.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @menu_depot_id");
                    }
                    else
                    {
                        // Both access = 1 and selection = 1 are required here, unlike the general
                        // branch below, which needs access only.
                        sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + @".dbo.power_dpt" + temp_user_id + @" WHERE access = 1 AND selection = 1;");
                    }
                }
                else
                {
                    // A caller-supplied depot set takes precedence over the permission table.
                    if (isdpt == true)
                    {
                        // temp_dpt is appended verbatim after FROM, so it must be a table name or
                        // derived-table expression that exposes an id column.
                        sb.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM " + temp_dpt);
                    }
                    else
                    {
                        // Default scope: every depot the user or employee has access to.
                        sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + @".dbo.power_dpt" + temp_user_id + @" WHERE access = 1;");
                    }
                }
            }
            // Added unconditionally, so the bill header is always restricted to depots in #dpt.
            sb_dpt.AppendLine(@"INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");


            // Style scope. Both branches expand the chosen styles into their clothing ids in
            // #temp_cloth and join line items on it. They differ only in where the style ids come
            // from.
            if (issty == true)
            {
                // temp_style is appended verbatim after FROM and must expose an id column of style
                // ids.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
SELECT id INTO #sty FROM " + temp_style);

                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                // Restricts line items (alias b) to clothing of the in-scope styles.
                sb_sty.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }
            else
            {
                // Without a caller style set, the styles come from the per-user style permission
                // table with access = 1.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + @".dbo.power_sty" + temp_user_id + @" WHERE access = 1;");

                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                sb_sty.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }

            // Drill-down values for the filter groups below. FilterValue turns a null object or a
            // missing key into "".
            DbObject jlfilter_data = p.Get("filter_data").AsDbObject;
            // Each filter_group value below creates #through (or #dptsub/#clothsub) from bound @f_
            // parameters and adds one more INNER JOIN. Because the checks compare one value for
            // equality, at most one group applies. With no match, nothing beyond the permission
            // scope filters the data.
            if (p.Get("filter_group").Value == "店铺")
            {
                // Narrows bills to the single depot in filter_data.depot_id.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.id = @f_depot_id");
                sb_dpt.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            // Narrows bills to depots whose d_type equals the drilled value.
            if (p.Get("filter_group").Value == "店铺类别")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.d_type = @f_d_type");
                sb_dpt.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            // Narrows line items to one clothing id, which is a single style/color/size item.
            if (p.Get("filter_group").Value == "款号")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_clothing AS a WHERE a.id = @f_clothing_id");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            // Narrows line items to every clothing id of one style and color, across all sizes.
            if (p.Get("filter_group").Value == "款色")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_clothing AS a WHERE a.style_id = @f_style_id AND a.color_id = @f_color_id");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_clothing AS a WHERE a.style_id = @f_style_id");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            // Groups from year down to small category compare ISNULL(attr,'') with the bound
            // value. A style whose attribute is NULL is therefore matched by an empty drill-down
            // value.
            if (p.Get("filter_group").Value == "款式年份")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_year,'') = @f_st_year");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式季节")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_month,'') = @f_st_month");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式种类")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_type,'') = @f_st_type");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式大类")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_dl,'') = @f_st_dl");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式小类")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_xl,'') = @f_st_xl");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            // By-bill salesperson filter keeps every line of any bill on which the employee
            // appears in u_retailemp. The join text references #temp_re, which works only because
            // sb_sty is spliced into the #temp_main query, which runs after #temp_re has been
            // created.
            if (p.Get("filter_group").Value == "营业员-按单")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_employe AS a WHERE a.id = @f_employe_id");

                sb_sty.AppendLine(@"
INNER JOIN (
	SELECT a.code
	FROM dbo.u_retailemp AS a
	INNER JOIN #temp_re AS b ON a.code = b.id
	INNER JOIN #through AS c ON a.emp_id = c.id
) AS emp ON a.id = emp.code");
            }
            // By-line salesperson filter keeps only line items whose own emp_id is the employee.
            if (p.Get("filter_group").Value == "营业员-按明细")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_employe AS a WHERE a.id = @f_employe_id");
                sb_sty.AppendLine(@"INNER JOIN #through AS th ON b.emp_id = th.id");
            }
            // Bill-maker filter builds a one-row #through from the bound code and name. It joins
            // on the header's cr_user and cr_name with NULLs mapped to '', so both values must
            // match.
            if (p.Get("filter_group").Value == "制单人")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT @f_code AS cr_user,@f_name AS cr_name INTO #through ");
                sb_dpt.AppendLine(@"INNER JOIN #through AS th ON ISNULL(a.cr_user,'') = th.cr_user AND ISNULL(a.cr_name,'') = th.cr_name");
            }
            // Combined groups use separate #dptsub and #clothsub tables, so a depot join and a
            // clothing join can apply together without reusing #through.
            if (p.Get("filter_group").Value == "店铺+款号")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#dptsub') <> 0 DROP TABLE #dptsub
SELECT a.id INTO #dptsub FROM dbo.b_depot AS a WHERE a.id = @f_depot_id");
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#clothsub') <> 0 DROP TABLE #clothsub
SELECT a.id INTO #clothsub FROM dbo.b_clothing AS a WHERE a.id = @f_clothing_id");
                sb_dpt.AppendLine(@"INNER JOIN #dptsub AS th ON a.depot_id = th.id");
                sb_sty.AppendLine(@"INNER JOIN #clothsub AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "店铺+款色")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#dptsub') <> 0 DROP TABLE #dptsub
SELECT a.id INTO #dptsub FROM dbo.b_depot AS a WHERE a.id = @f_depot_id");
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#clothsub') <> 0 DROP TABLE #clothsub
SELECT a.id INTO #clothsub FROM dbo.b_clothing AS a WHERE a.style_id = @f_style_id AND a.color_id = @f_color_id");
                sb_dpt.AppendLine(@"INNER JOIN #dptsub AS th ON a.depot_id = th.id");
                sb_sty.AppendLine(@"INNER JOIN #clothsub AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "店铺+款式")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#dptsub') <> 0 DROP TABLE #dptsub
SELECT a.id INTO #dptsub FROM dbo.b_depot AS a WHERE a.id = @f_depot_id");
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#clothsub') <> 0 DROP TABLE #clothsub
SELECT a.id INTO #clothsub FROM dbo.b_clothing AS a WHERE a.style_id = @f_style_id");
                sb_dpt.AppendLine(@"INNER JOIN #dptsub AS th ON a.depot_id = th.id");
                sb_sty.AppendLine(@"INNER JOIN #clothsub AS th ON b.clothing_id = th.id");
            }

            // Bills in scope: sure > 0, sure_date within the bound day range, and a VIP id that is
            // neither NULL, '' nor '0'. The CASE keeps vipuser_id. The WHERE has already removed
            // the NULL, '' and '0' cases.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
SELECT a.id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp_re
FROM dbo.u_retail AS a WITH ( NOLOCK)
" + sb_dpt.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
AND ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0'");

            // #temp_brand limits items to brands assigned to @user_id. #temp_main then joins bills
            // to their line items with every accumulated line filter. Besides the line values it
            // carries the header totals (re_*) and tag, standard and actual amounts per line. The
            // trailing condition drops zero-actual lines when P1001343 is set, except on the
            // sales-detail menu.
            sb.AppendLine(@"
--品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT 
	c.id AS clothing_id 
INTO #temp_brand	
FROM 
	dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id
INNER JOIN dbo.b_clothing AS c ON b.id = c.style_id
WHERE [user_id] = @user_id

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.id AS bill_id,a.sure_date,a.code AS bill_code,tb.vipuser_id,d.depotid,d.s_name AS depot_name,
       a.znums AS re_znums,a.spsums AS re_spsums,a.fcalcsums AS re_fcalcsums,
       c.name AS employe_name,b.clothing_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,           --销售吊牌金额
       b.nums * b.s_price AS spsums,           --销售标准金额
       b.fcalcsums    --销售实际金额
INTO #temp_main
FROM #temp_re AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
LEFT JOIN b_employe AS c ON b.emp_id = c.id
INNER JOIN b_depot AS d ON a.depot_id = d.id
" + sb_sty.ToString() + @"
WHERE 1 = 1
" + (p.Get("filter_report_menu_name").Value == "销售明细" ? "" : obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : ""));



            // Merges lines of the same bill and clothing into one row by summing quantity and
            // amounts. Header fields come out through MAX because they repeat per line. The four
            // average columns start as placeholders; only #temp_group's copies are recomputed
            // later.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT a.bill_id,
       a.clothing_id,
       MAX(a.bill_code) AS bill_code,
       MAX(a.depotid) AS depotid,
       MAX(a.depot_name) AS depot_name,
       MAX(a.sure_date) AS sure_date,
       MAX(a.employe_name) AS employe_name,
       MAX(b.clothingid) AS clothingid,
       MAX(b.style_id) AS style_id,
       MAX(b.color_id) AS color_id,
       MAX(b.size_id) AS size_id,
       MAX(a.x_price) AS x_price,
       MAX(a.discount) AS discount,
       MAX(a.re_znums) AS re_znums,
       MAX(a.re_spsums) AS re_spsums,
       MAX(a.re_fcalcsums) AS re_fcalcsums,
       SUM(ISNULL(a.nums, 0)) AS nums,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
       CAST(1 AS NUMERIC(18, 6)) AS js_avg_dis, --平均结算折扣
       CAST(1 AS NUMERIC(18, 6)) AS sx_avg_dis, --平均实销折扣,
       CAST(0 AS NUMERIC(18, 6)) AS js_avg_price, --平均结算单价
       CAST(0 AS NUMERIC(18, 6)) AS sx_avg_price--平均实销单价
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
GROUP BY a.bill_id,a.vipuser_id,a.clothing_id");

            // Lists each bill's distinct salesperson names in #temp_emp. On merged rows that
            // already have a line employee it replaces the name with all of the bill's names. FOR
            // XML PATH joins them with '，', and LEFT(…, LEN-1) strips the trailing separator, so
            // names X and Y become "X，Y". Rows with no line employee get ''.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#temp_emp') <> 0 DROP TABLE #temp_emp;
SELECT a.code AS id,b.name
INTO #temp_emp
FROM dbo.u_retailemp AS a
LEFT JOIN b_employe AS b on a.emp_id = b.id
INNER JOIN #temp_main AS c ON a.code = c.bill_id
GROUP BY a.code,b.name

UPDATE a SET a.employe_name = CASE WHEN ISNULL(a.employe_name, '') = '' THEN '' ELSE CASE WHEN ISNULL(b.name, '') = '' THEN '' ELSE LEFT(b.name, LEN(b.name) - 1) END END
FROM #temp_merge AS a
INNER JOIN (
	SELECT a.id,(SELECT c.name + '，' FROM #temp_emp AS c WHERE c.id = a.id FOR XML PATH('')) AS name
	FROM #temp_emp AS a
) AS b ON a.bill_id = b.id;");

            // Chooses the aggregation level. Each of four values builds #temp_group; the later
            // UPDATEs and final SELECTs rely on it existing.
            string filter_dtype = p.Get("filter_dtype").Value;
            // One row per style, keeping the top N by quantity, then actual amount, then style
            // code.
            if (filter_dtype == "按款汇总")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT TOP " + P1001301.ToString() + @"
       a.style_id,
       MAX(c.image_url) AS image_url,
       MAX(f.name) AS brand_name, 
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       MAX(a.x_price) AS x_price,
       SUM(ISNULL(a.nums, 0)) AS znums,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
       CAST(1 AS NUMERIC(18, 6)) AS js_avg_dis, --平均结算折扣
       CAST(1 AS NUMERIC(18, 6)) AS sx_avg_dis, --平均实销折扣,
       AVG(ISNULL(a.spsums, 0)) AS js_avg_price, --平均结算单价
       AVG(ISNULL(a.fcalcsums, 0)) AS sx_avg_price--平均实销单价
INTO #temp_group
FROM #temp_merge AS a
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
GROUP BY a.style_id
ORDER BY SUM(ISNULL(a.nums, 0)) DESC,SUM(ISNULL(a.fcalcsums, 0)) DESC,MAX(c.styleid)");
            }
            // One row per style and color, tie-broken by style code and then color code.
            if (filter_dtype == "按款色汇总")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT TOP " + P1001301.ToString() + @"
       a.style_id,
       a.color_id,
       MAX(c.image_url) AS image_url,
       MAX(f.name) AS brand_name, 
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid, 
       MAX(d.colorname) AS color_name,
       MAX(a.x_price) AS x_price,
       SUM(ISNULL(a.nums, 0)) AS znums,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
       CAST(1 AS NUMERIC(18, 6)) AS js_avg_dis, --平均结算折扣
       CAST(1 AS NUMERIC(18, 6)) AS sx_avg_dis, --平均实销折扣,
       AVG(ISNULL(a.spsums, 0)) AS js_avg_price, --平均结算单价
       AVG(ISNULL(a.fcalcsums, 0)) AS sx_avg_price--平均实销单价
INTO #temp_group
FROM #temp_merge AS a
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_color AS d ON a.color_id = d.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
GROUP BY a.style_id,a.color_id
ORDER BY SUM(ISNULL(a.nums, 0)) DESC,SUM(ISNULL(a.fcalcsums, 0)) DESC,MAX(c.styleid),MAX(d.colorid)");
            }
            // One row per style, color and size, the finest item level.
            if (filter_dtype == "按款号汇总")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT TOP " + P1001301.ToString() + @"
       a.style_id,
       a.color_id,
       a.size_id,
       MAX(c.image_url) AS image_url,
       MAX(f.name) AS brand_name, 
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid, 
       MAX(d.colorname) AS color_name,
       MAX(e.sizeid) AS sizeid,
       MAX(a.x_price) AS x_price,
       SUM(ISNULL(a.nums, 0)) AS znums,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
       CAST(1 AS NUMERIC(18, 6)) AS js_avg_dis, --平均结算折扣
       CAST(1 AS NUMERIC(18, 6)) AS sx_avg_dis, --平均实销折扣,
       AVG(ISNULL(a.spsums, 0)) AS js_avg_price, --平均结算单价
       AVG(ISNULL(a.fcalcsums, 0)) AS sx_avg_price--平均实销单价
INTO #temp_group
FROM #temp_merge AS a
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_color AS d ON a.color_id = d.id
INNER JOIN dbo.b_size AS e ON a.size_id = e.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
GROUP BY a.style_id,a.color_id,a.size_id
ORDER BY SUM(ISNULL(a.nums, 0)) DESC,SUM(ISNULL(a.fcalcsums, 0)) DESC,MAX(c.styleid),MAX(d.colorid),MAX(e.sizeid)");
            }
            // One row per bill and item. Ranking puts the newest sure_date first, so TOP N keeps
            // the latest bills rather than the best sellers.
            if (filter_dtype == "按单+款号汇总")
            {
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT TOP " + P1001301.ToString() + @"
       a.bill_id,
       a.style_id,
       a.color_id,
       a.size_id,
       MAX(a.bill_code) AS bill_code,
       MAX(a.depotid) AS depotid,
       MAX(a.depot_name) AS depot_name,
       MAX(a.sure_date) AS sure_date,
       MAX(a.employe_name) AS employe_name,
       MAX(c.image_url) AS image_url,
       MAX(f.name) AS brand_name,
       MAX(a.clothingid) AS clothingid,
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid, 
       MAX(d.colorname) AS color_name,
       MAX(e.sizeid) AS sizeid,
       MAX(e.sizename) AS size_name,
       MAX(a.x_price) AS x_price,
       MAX(a.discount) AS discount,
       MAX(a.re_znums) AS re_znums,
       MAX(a.re_spsums) AS re_spsums,
       MAX(a.re_fcalcsums) AS re_fcalcsums,
       SUM(ISNULL(a.nums, 0)) AS znums,
       SUM(ISNULL(a.xpsums, 0)) AS xpsums,
       SUM(ISNULL(a.spsums, 0)) AS spsums,
       SUM(ISNULL(a.fcalcsums, 0)) AS fcalcsums,
       CAST(1 AS NUMERIC(18, 6)) AS js_avg_dis, --平均结算折扣
       CAST(1 AS NUMERIC(18, 6)) AS sx_avg_dis, --平均实销折扣,
       AVG(ISNULL(a.spsums, 0)) AS js_avg_price, --平均结算单价
       AVG(ISNULL(a.fcalcsums, 0)) AS sx_avg_price --平均实销单价
INTO #temp_group
FROM #temp_merge AS a
INNER JOIN dbo.b_style AS c ON a.style_id = c.id
INNER JOIN dbo.b_color AS d ON a.color_id = d.id
INNER JOIN dbo.b_size AS e ON a.size_id = e.id
INNER JOIN dbo.b_looksub AS f ON c.brand_id = f.id
GROUP BY a.bill_id,a.style_id,a.color_id,a.size_id
ORDER BY MAX(a.sure_date) DESC,SUM(ISNULL(a.nums, 0)) DESC,SUM(ISNULL(a.fcalcsums, 0)) DESC,MAX(c.styleid),MAX(d.colorid),MAX(e.sizeid)");
            }

            // Fills the averages on the aggregated rows. A discount is standard (js) or actual
            // (sx) amount over tag amount, for example 80 / 100 = 0.8, and a unit price is amount
            // over quantity. A zero tag amount or zero quantity gives 1 instead of dividing.
            sb.AppendLine(@"
UPDATE a SET a.js_avg_dis = (CASE WHEN a.xpsums = 0 THEN 1 ELSE CAST(a.spsums AS NUMERIC(18, 6)) / a.xpsums END)
FROM #temp_group AS a
UPDATE a SET a.sx_avg_dis = (CASE WHEN a.xpsums = 0 THEN 1 ELSE CAST(a.fcalcsums AS NUMERIC(18, 6)) / a.xpsums END)
FROM #temp_group AS a

UPDATE a SET a.js_avg_price = (CASE WHEN a.znums = 0 THEN 1 ELSE CAST(a.spsums AS NUMERIC(18, 6)) / a.znums END)
FROM #temp_group AS a
UPDATE a SET a.sx_avg_price = (CASE WHEN a.znums = 0 THEN 1 ELSE CAST(a.fcalcsums AS NUMERIC(18, 6)) / a.znums END)
FROM #temp_group AS a");

            // For each level, filter_price "实销" returns actual amounts and sx averages as
            // sums/avg_*. Any other value returns standard amounts and js averages. Rows whose
            // quantity and chosen amount are both zero are dropped.
            if (filter_dtype == "按款汇总")
            {
                if (p.Get("filter_price").Value == "实销")
                {
                    sb.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,
       x_price,znums,xpsums,fcalcsums AS sums,sx_avg_dis AS avg_dis,sx_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR fcalcsums != 0");
                    // Sort expression over output column names given to the page table. It mirrors
                    // the TOP ordering with sums in place of the amount column.
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid";
                }
                else
                {
                    sb.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,
       x_price,znums,xpsums,spsums AS sums,js_avg_dis AS avg_dis,js_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR spsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid";
                }
            }
            // Same shape as the style level, adding color code and name.
            if (filter_dtype == "按款色汇总")
            {
                if (p.Get("filter_price").Value == "实销")
                {
                    sb.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,colorid,color_name,
       x_price,znums,xpsums,fcalcsums AS sums,sx_avg_dis AS avg_dis,sx_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR fcalcsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid";
                }
                else
                {
                    sb.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,colorid,color_name,
       x_price,znums,xpsums,spsums AS sums,js_avg_dis AS avg_dis,js_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR spsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid";
                }
            }
            // Same shape again, adding size code.
            if (filter_dtype == "按款号汇总")
            {
                if (p.Get("filter_price").Value == "实销")
                {
                    sb.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,colorid,color_name,sizeid,
       x_price,znums,xpsums,fcalcsums AS sums,sx_avg_dis AS avg_dis,sx_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR fcalcsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid,sizeid";
                }
                else
                {
                    sb.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,colorid,color_name,sizeid,
       x_price,znums,xpsums,spsums AS sums,js_avg_dis AS avg_dis,js_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR spsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid,sizeid";
                }
            }
            // The bill-level output also carries bill, depot, date, salesperson, discount and the
            // bill header totals. re_sums is the actual or standard header total, matching the
            // chosen price basis.
            if (filter_dtype == "按单+款号汇总")
            {
                if (p.Get("filter_price").Value == "实销")
                {
                    sb.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       CAST(a.bill_id AS VARCHAR(50)) AS bill_id,a.bill_code,a.depotid,a.depot_name,a.sure_date,a.employe_name,image_url,
       a.brand_name,styleid,style_name,colorid,color_name,sizeid,size_name,
       x_price,znums,xpsums,fcalcsums AS sums,sx_avg_dis AS avg_dis,
       sx_avg_price AS avg_price,re_znums,re_fcalcsums AS re_sums,
       a.clothingid,a.discount
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR fcalcsums != 0");
                    // Newest bills first, matching the TOP ordering used for #temp_group.
                    pt.PrimaryKey = "sure_date DESC,znums DESC,sums DESC,styleid,colorid,sizeid";
                }
                else
                {
                    sb.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       CAST(a.bill_id AS VARCHAR(50)) AS bill_id,a.bill_code,a.depotid,a.depot_name,a.sure_date,a.employe_name,image_url,brand_name,styleid,style_name,colorid,color_name,
       sizeid,size_name,x_price,znums,xpsums,spsums AS sums,js_avg_dis AS avg_dis,js_avg_price AS avg_price,re_znums,
       re_spsums AS re_sums,a.clothingid,a.discount
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR spsums != 0");
                    pt.PrimaryKey = "sure_date DESC,znums DESC,sums DESC,styleid,colorid,sizeid";
                }
            }

            // Drops the working temp tables once the result is in @@temptable. #through, #dptsub
            // and #clothsub are not listed here.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb.dbo.#temp_emp') <> 0 DROP TABLE #temp_emp;
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
IF OBJECT_ID('tempdb.dbo.#temp_emp') <> 0 DROP TABLE #temp_emp;
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group");

            var sql_list = sb;
            // Binds every parameter named in the batch, including unused @f_ values, which
            // FilterValue sets to "". Dates are cut or padded to their first 10 characters and
            // given start-of-day and end-of-day times, so an empty filter date binds only the time
            // text.
            sql_list.Execute(new
            {
                depot_id = p.Depot_Id,
                user_id = is_byemp ? p.UserInfo.GetString("system_user_id") : p.User_Id,
                begdate = (p.Get("filter_begdate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 00:00:00:000",
                enddate = (p.Get("filter_enddate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 23:59:59:888",
                menu_depot_id = p.Get("depot_id").Value ?? "",
                f_depot_id = FilterValue(jlfilter_data, "depot_id"),
                f_d_type = FilterValue(jlfilter_data, "d_type"),
                f_clothing_id = FilterValue(jlfilter_data, "clothing_id"),
                f_style_id = FilterValue(jlfilter_data, "style_id"),
                f_color_id = FilterValue(jlfilter_data, "color_id"),
                f_st_year = FilterValue(jlfilter_data, "st_year"),
                f_st_month = FilterValue(jlfilter_data, "st_month"),
                f_st_type = FilterValue(jlfilter_data, "st_type"),
                f_st_dl = FilterValue(jlfilter_data, "st_dl"),
                f_st_xl = FilterValue(jlfilter_data, "st_xl"),
                f_employe_id = FilterValue(jlfilter_data, "employe_id"),
                f_code = FilterValue(jlfilter_data, "code"),
                f_name = FilterValue(jlfilter_data, "name")
            });

            // Result table produced for the @@temptable placeholder. It is valid only after
            // Execute has run.
            string temptable = sql_list.TableName;

            StringBuilder sb2 = new StringBuilder();
            // The page query selects every column of the result table; ordering comes from
            // pt.PrimaryKey set above.
            sb2.AppendLine("SELECT * FROM " + temptable + " AS a");
            pt.Sql = sb2.ToString();
            // Returns the requested page; no parameters are bound because the SQL only reads the
            // result table.
            return db.PageQuery(pt, new
            {
            });
        }

        private static string FilterValue(DbObject data, string key)
        {
            if (data == null) { return ""; }
            return data.GetString(key) ?? "";
        }

        #endregion
    }
}

/*
 * Builds and runs one batch of SQL Server statements that turns confirmed retail sales in a date
 * range into a paged sales ranking. GetRetailSubRankPageInfo appends temp-table steps to a
 * SqlBuilderEntity in a fixed order. The steps are: allowed depots and styles, an optional
 * drill-down filter chosen by filter_group, the bills, and their detail lines filtered by brand
 * rights and stopped styles, followed by a per-bill merge, a grouping chosen by filter_dtype and
 * the output columns chosen by filter_price. Two StringBuilders collect join clauses before the
 * queries that embed them are written. The batch runs once with all parameters, and its result is
 * paged by DbFactory.PageQuery, with GetFilterValue supplying non-null drill-down values.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport
    {
        /// <summary>
        /// db must be a DbFactory, as it is cast to one twice below. temp_dpt and temp_style are
        /// table expressions placed after FROM when isdpt or issty is true. obj_params holds report
        /// settings, and p holds the request filters and user data. pt receives the final SQL and
        /// ordering and is returned through PageQuery.
        /// </summary>
        public DbPageTable GetRetailSubRankPageInfo(DbBase db, DbPageTable pt, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, CloudParamEntity p)
        {
            // Every SQL step below is appended to this one buffer and sent in a single Execute
            // call, so the # temp tables created early are still visible to the later statements
            // in the same batch.
            SqlBuilderEntity sql_buffer = new SqlBuilderEntity((DbFactory)db, p);
            // sb_join holds joins against u_retail aliased a and is embedded only in the #temp_re
            // query. sb_join1 holds joins against u_retailsub aliased b, or u_retail aliased a,
            // and is embedded only in the #temp_main query. A join added to the wrong builder
            // refers to aliases that do not exist in that query.
            StringBuilder sb_join = new StringBuilder();
            StringBuilder sb_join1 = new StringBuilder();

            // Zero, the value when the setting is unset, is replaced by 100.
            int limit_num = obj_params.GetInt32("P1001301");    //limit限制状态
            if (limit_num == 0)
            {
                limit_num = 100;
            }

            // When set, detail lines whose clothing belongs to a style with st_wl equal to 1 are
            // removed. The text starts with AND because it is appended after WHERE 1 = 1 in
            // #temp_main, where b is u_retailsub.
            bool filter_stop = obj_params.GetBoolean("P1001303");   //过滤停用数据
            StringBuilder sb_stop = new StringBuilder();
            if (filter_stop)
            {
                sb_stop.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
            }

            // The byemp flag switches identity and overwrites p.UserId. On the employee page the
            // rights tables are suffixed with "emp_" plus the employee id; otherwise the user id
            // is used as is. Employee 12 reads power_dptemp_12, while user 12 reads power_dpt12,
            // both in the database named by p.PowerDb_name.
            bool is_emp = p.Get("byemp").ToBool();//营业员页面
            string emp_key = "";

            if (is_emp)
            {
                p.UserId = p.UserInfo.GetString("employeid");
                emp_key = "emp_" + p.UserId;
            }
            else
            {
                p.UserId = p.UserInfo.GetString("userid");
                emp_key = p.UserId;
            }

            // Stays empty unless the single-depot branch below fills it, yet it is passed as
            // @sel_depot_id on every run.
            string sel_depot_id = "";
            #region 店铺
            if (is_emp)
            {
                
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @depot_id");
            }
            else
            {
                // For the "销售明细" menu, a request with is_day_date false is limited to the single
                // depot_id sent by the client, with null becoming empty. A day-date request takes
                // the depots that are both accessible and marked selection = 1 in the rights
                // table.
                if (p.Get("filter_report_menu_name").Value == "销售明细")
                {
                    if (!p.Get("is_day_date").ToBool())
                    {
                        sel_depot_id = p.Get("depot_id").Value ?? "";
                        sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @sel_depot_id");
                    }
                    else
                    {
                        sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM "+ p.PowerDb_name + ".dbo.power_dpt" + emp_key + @" WHERE access = 1 AND selection = 1;");
                    }
                }
                else
                {
                    // Other menus use the caller's temp_dpt when isdpt is true; otherwise they use
                    // every depot with access = 1 in the rights table.
                    if (isdpt == true)
                    {
                        sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM " + temp_dpt);
                    }
                    else
                    {
                        sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM "+p.PowerDb_name+".dbo.power_dpt" + emp_key + @" WHERE access = 1;");
                    }
                }
            }
            // Applied to the #temp_re query, so bills outside #dpt never reach the later steps.
            sb_join.AppendLine(@"INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
            #endregion

            #region 款式
            // Both branches build #temp_cloth, the clothing ids whose style is in #sty, and add
            // the same join to the detail query. Only the source of #sty differs: the caller's
            // temp_style, or every style with access = 1 in the rights table.
            if (issty == true)
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
SELECT id INTO #sty FROM " + temp_style);
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                sb_join1.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }
            else
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + emp_key+@" WHERE access = 1;");
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                sb_join1.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }
            #endregion

            #region 查询维度与明细钻取
            // filter_group picks at most one branch below, since each compares against a different
            // literal. Each branch builds #through, or #dptsub and #clothsub, from @th_ parameters
            // taken from filter_data, and adds a join that keeps only matching bills or lines.
            // With no match, no extra join is added.
            DbObject retail_obj = p.Get("filter_data").AsDbObject;
            // Depot-level and creator filters go into sb_join to restrict whole bills, while
            // clothing, style and employee filters go into sb_join1 to restrict detail lines.
            if (p.Get("filter_group").Value == "店铺")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.id = @th_depot_id");
                sb_join.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            if (p.Get("filter_group").Value == "店铺类别")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.d_type = @th_d_type");
                sb_join.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            // Clothing-level drill-downs match one clothing id, one style and color pair, or one
            // style. Each one turns the choice into clothing ids so the detail join stays the
            // same.
            if (p.Get("filter_group").Value == "款号")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_clothing AS a WHERE a.id = @th_clothing_id");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款色")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_clothing AS a WHERE a.style_id = @th_style_id AND a.color_id = @th_color_id");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_clothing AS a WHERE a.style_id = @th_style_id");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            // Style attribute filters compare against ISNULL(...,''), so an empty parameter from
            // GetFilterValue matches styles whose attribute is null or empty.
            if (p.Get("filter_group").Value == "款式年份")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_year,'') = @th_st_year");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式季节")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_month,'') = @th_st_month");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式种类")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_type,'') = @th_st_type");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "款式大类")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_dl,'') = @th_st_dl");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
                if (p.Get("filter_group").Value == "款式小类")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id 
INTO #through 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_xl,'') = @th_st_xl");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.clothing_id = th.id");
            }
            //按单营业员
            if (p.Get("filter_group").Value == "营业员-按单")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_employe AS a WHERE a.id = @th_employe_id");
                sb_join1.AppendLine(@"
INNER JOIN (
	SELECT a.code
	FROM dbo.u_retailemp AS a
	INNER JOIN #temp_re AS b ON a.code = b.id
	INNER JOIN #through AS c ON a.emp_id = c.id
) AS emp ON a.id = emp.code");
            }
            // Unlike the per-bill branch, only lines whose own emp_id is the chosen employee are
            // kept.
            if (p.Get("filter_group").Value == "营业员-按明细")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_employe AS a WHERE a.id = @th_employe_id");
                sb_join1.AppendLine(@"INNER JOIN #through AS th ON b.emp_id = th.id");
            }
            // #through holds a single row built from the two parameters. Bills match on cr_user
            // and cr_name with null treated as empty, so empty @th_code and @th_name select bills
            // that have neither set.
            if (p.Get("filter_group").Value == "制单人")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT @th_code AS cr_user,@th_name AS cr_name INTO #through ");
                sb_join.AppendLine(@"INNER JOIN #through AS th ON ISNULL(a.cr_user,'') = th.cr_user AND ISNULL(a.cr_name,'') = th.cr_name");
            }

            // Combined filters use #dptsub and #clothsub so that the depot join on bills and the
            // clothing join on lines each have their own table.
            if (p.Get("filter_group").Value == "店铺+款号")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#dptsub') <> 0 DROP TABLE #dptsub
SELECT a.id INTO #dptsub FROM dbo.b_depot AS a WHERE a.id = @th_depot_id");
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#clothsub') <> 0 DROP TABLE #clothsub
SELECT a.id INTO #clothsub FROM dbo.b_clothing AS a WHERE a.id = @th_clothing_id");
                sb_join.AppendLine(@"INNER JOIN #dptsub AS th ON a.depot_id = th.id");
                sb_join1.AppendLine(@"INNER JOIN #clothsub AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "店铺+款色")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#dptsub') <> 0 DROP TABLE #dptsub
SELECT a.id INTO #dptsub FROM dbo.b_depot AS a WHERE a.id = @th_depot_id");
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#clothsub') <> 0 DROP TABLE #clothsub
SELECT a.id INTO #clothsub FROM dbo.b_clothing AS a WHERE a.style_id = @th_style_id AND a.color_id = @th_color_id");
                sb_join.AppendLine(@"INNER JOIN #dptsub AS th ON a.depot_id = th.id");
                sb_join1.AppendLine(@"INNER JOIN #clothsub AS th ON b.clothing_id = th.id");
            }
            if (p.Get("filter_group").Value == "店铺+款式")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#dptsub') <> 0 DROP TABLE #dptsub
SELECT a.id INTO #dptsub FROM dbo.b_depot AS a WHERE a.id = @th_depot_id");
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#clothsub') <> 0 DROP TABLE #clothsub
SELECT a.id INTO #clothsub FROM dbo.b_clothing AS a WHERE a.style_id = @th_style_id");
                sb_join.AppendLine(@"INNER JOIN #dptsub AS th ON a.depot_id = th.id");
                sb_join1.AppendLine(@"INNER JOIN #clothsub AS th ON b.clothing_id = th.id");
            }
            #endregion

            // #temp_re lists confirmed bills (sure > 0) whose sure_date falls in the padded date
            // range, narrowed by every join collected in sb_join.
            sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
SELECT a.id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + sb_join.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate");

            // #temp_brand lists clothing of the brands assigned to @user_id, and the inner join
            // drops lines of other brands, so a user with no brand rows gets an empty report.
            // #temp_main holds one row per detail line, carrying its bill totals, depot, line
            // employee, nums × x_price as xpsums and nums × s_price as spsums.
            sql_buffer.AppendLine(@"
--品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT c.id AS clothing_id 
INTO #temp_brand
FROM dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id
INNER JOIN dbo.b_clothing AS c ON b.id = c.style_id
WHERE [user_id] = @user_id

IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT a.id AS bill_id,a.sure_date,a.code AS bill_code,d.depotid,d.s_name AS depot_name,
       a.znums AS re_znums,a.spsums AS re_spsums,a.fcalcsums AS re_fcalcsums,
       c.name AS employe_name,b.clothing_id,b.nums,b.x_price,b.discount,
       b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums,b.fcalcsums
INTO #temp_main
FROM #temp_re AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
LEFT JOIN b_employe AS c ON b.emp_id = c.id
INNER JOIN b_depot AS d ON a.depot_id = d.id
" + sb_join1.ToString() + @"
WHERE 1 = 1
" + sb_stop.ToString() + @"
");

            // #temp_merge folds all lines of the same clothing in one bill into one row. Lines of
            // 2 and 1 pieces become one row with nums 3 and summed amounts, while price and
            // discount keep the larger value. The UPDATE then replaces each row's employee name
            // with all of its bill's employees from u_retailemp, joined by '，'. For employees X
            // and Y, the FOR XML PATH text 'X，Y，' loses its last character to become 'X，Y'. Rows
            // with no line employee stay empty.
            sql_buffer.AppendLine(@"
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
GROUP BY a.bill_id,a.clothing_id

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

            // filter_dtype sets the grouping level of #temp_group: style, style and color, style,
            // color and size, or bill with style, color and size. Only the last level keeps the
            // bill, depot, date and employee columns. Each level inner joins b_style and b_looksub
            // for the brand name. The later UPDATE and SELECT steps need #temp_group, so
            // filter_dtype must be one of these four values.
            string filter_dtype = p.Get("filter_dtype").Value;
            if (filter_dtype == "按款汇总")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT a.style_id,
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
GROUP BY a.style_id");
            }
            if (filter_dtype == "按款色汇总")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT a.style_id,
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
GROUP BY a.style_id,a.color_id");
            }
            if (filter_dtype == "按款号汇总")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT a.style_id,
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
GROUP BY a.style_id,a.color_id,a.size_id");
            }
            if (filter_dtype == "按单+款号汇总")
            {
                sql_buffer.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
SELECT a.bill_id,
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
GROUP BY a.bill_id,a.style_id,a.color_id,a.size_id");
            }

            // Recomputes the average columns from the grouped sums, replacing the AVG values set
            // above. Discount is amount over xpsums, so xpsums 200 with spsums 150 gives
            // js_avg_dis 0.75. Price is amount over pieces, so spsums 150 over znums 3 gives
            // js_avg_price 50. A zero divisor yields 1 instead of an error, and the NUMERIC(18,6)
            // cast keeps the fraction.
            sql_buffer.AppendLine(@"
UPDATE a SET a.js_avg_dis = (CASE WHEN a.xpsums = 0 THEN 1 ELSE CAST(a.spsums AS NUMERIC(18, 6)) / a.xpsums END)
FROM #temp_group AS a
UPDATE a SET a.sx_avg_dis = (CASE WHEN a.xpsums = 0 THEN 1 ELSE CAST(a.fcalcsums AS NUMERIC(18, 6)) / a.xpsums END)
FROM #temp_group AS a

UPDATE a SET a.js_avg_price = (CASE WHEN a.znums = 0 THEN 1 ELSE CAST(a.spsums AS NUMERIC(18, 6)) / a.znums END)
FROM #temp_group AS a
UPDATE a SET a.sx_avg_price = (CASE WHEN a.znums = 0 THEN 1 ELSE CAST(a.fcalcsums AS NUMERIC(18, 6)) / a.znums END)
FROM #temp_group AS a");

            // filter_price "实销" reports fcalcsums with the sx_ averages, and any other value
            // reports spsums with the js_ averages. Both are renamed to sums, avg_dis and
            // avg_price, so the output columns match. Rows where both pieces and amount are zero
            // are left out. pt.PrimaryKey is an ordering list: most pieces first, then highest
            // amount, then codes to break ties.
            if (filter_dtype == "按款汇总")
            {
                if (p.Get("filter_price").Value == "实销")
                {
                    sql_buffer.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,
       x_price,znums,xpsums,fcalcsums AS sums,sx_avg_dis AS avg_dis,sx_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR fcalcsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid";
                }
                else
                {
                    sql_buffer.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,
       x_price,znums,xpsums,spsums AS sums,js_avg_dis AS avg_dis,js_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR spsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid";
                }
            }
            // Same as the style level, adding colorid and color_name to the output and to the
            // tie-break order.
            if (filter_dtype == "按款色汇总")
            {
                if (p.Get("filter_price").Value == "实销")
                {
                    sql_buffer.AppendLine(@"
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
                    sql_buffer.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,colorid,color_name,
       x_price,znums,xpsums,spsums AS sums,js_avg_dis AS avg_dis,js_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR spsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid";
                }
            }
            // Adds sizeid on top of the color level, so each row is one style, color and size.
            if (filter_dtype == "按款号汇总")
            {
                if (p.Get("filter_price").Value == "实销")
                {
                    sql_buffer.AppendLine(@"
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
                    sql_buffer.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       image_url,brand_name,styleid,style_name,colorid,color_name,sizeid,
       x_price,znums,xpsums,spsums AS sums,js_avg_dis AS avg_dis,js_avg_price AS avg_price
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR spsums != 0");
                    pt.PrimaryKey = "znums DESC,sums DESC,styleid,colorid,sizeid";
                }
            }
            // Bill rows also return the bill totals on the same price basis as re_znums and
            // re_sums, plus line discount and clothing code. They sort newest sure_date first,
            // ahead of pieces and amount.
            if (filter_dtype == "按单+款号汇总")
            {
                if (p.Get("filter_price").Value == "实销")
                {
                    sql_buffer.AppendLine(@"
SELECT CAST(style_id AS VARCHAR(50)) AS style_id,
       CAST(a.bill_id AS VARCHAR(50)) AS bill_id,a.bill_code,a.depotid,a.depot_name,a.sure_date,a.employe_name,image_url,
       a.brand_name,styleid,style_name,colorid,color_name,sizeid,size_name,
       x_price,znums,xpsums,fcalcsums AS sums,sx_avg_dis AS avg_dis,
       sx_avg_price AS avg_price,re_znums,re_fcalcsums AS re_sums,
       a.clothingid,a.discount
INTO @@temptable
FROM #temp_group AS a
WHERE a.znums != 0 OR fcalcsums != 0");
                    pt.PrimaryKey = "sure_date DESC,znums DESC,sums DESC,styleid,colorid,sizeid";
                }
                else
                {
                    sql_buffer.AppendLine(@"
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
            // Drops the working tables at the end of the batch, once the report SELECT has run.
            sql_buffer.AppendLine(@"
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
            // Both dates are cut to their first 10 characters and padded to the start and end of
            // the day, so any time part sent by the client is ignored. Values shorter than 10
            // characters are taken as they are. The employee page checks brand rights with the linked
            // system user id.
            sql_buffer.Execute(new
            {
                depot_id = p.Depot_Id,
                user_id = is_emp ? p.UserInfo.GetString("system_user_id") : p.User_Id,
                begdate = (p.Get("filter_begdate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 00:00:00:000",
                enddate = (p.Get("filter_enddate").Value ?? "").PadRight(10).Substring(0, 10).TrimEnd() + " 23:59:59:888",
                sel_depot_id = sel_depot_id,
                th_depot_id = GetFilterValue(retail_obj, "depot_id"),
                th_d_type = GetFilterValue(retail_obj, "d_type"),
                th_clothing_id = GetFilterValue(retail_obj, "clothing_id"),
                th_style_id = GetFilterValue(retail_obj, "style_id"),
                th_color_id = GetFilterValue(retail_obj, "color_id"),
                th_st_year = GetFilterValue(retail_obj, "st_year"),
                th_st_month = GetFilterValue(retail_obj, "st_month"),
                th_st_type = GetFilterValue(retail_obj, "st_type"),
                th_st_dl = GetFilterValue(retail_obj, "st_dl"),
                th_st_xl = GetFilterValue(retail_obj, "st_xl"),
                th_employe_id = GetFilterValue(retail_obj, "employe_id"),
                th_code = GetFilterValue(retail_obj, "code"),
                th_name = GetFilterValue(retail_obj, "name")
            });
            // The report rows are read back from the table named by sql_buffer.TableName once
            // Execute has run; the report SELECT above writes INTO @@temptable through the same
            // builder.
            string temp_menu = sql_buffer.TableName;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT * FROM " + temp_menu + " AS a");
            pt.Sql = sb.ToString();

            // PageQuery runs pt.Sql with the ordering set in pt.PrimaryKey. It gets no parameters,
            // because all the filtering happened inside the batch.
            return ((DbFactory)db).PageQuery(pt, new
            {
            });
        }

        private static string GetFilterValue(DbObject obj, string key)
        {
            if (obj == null)
            {
                return "";
            }
            return obj.GetString(key) ?? "";
        }
    }
}

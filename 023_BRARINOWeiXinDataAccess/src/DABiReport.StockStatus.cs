/*
 * Builds a paged stock report for the current user from several SQL steps. First it writes the
 * depots the user may see into a temp table. A price search may add a second temp table of
 * matching clothing ids, and the search text or category becomes a WHERE fragment. One batch then
 * sums stock per clothing item over those depots, adds follow and special prices for the request's
 * depot, retail sales or earliest arrival date, and groups and numbers the rows. Each step embeds
 * the table name from the step before it, so the order matters, and PageQuery pages the final
 * table.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport
    {
        /// <summary>
        /// 库存情况表
        /// </summary>
        public DbPageTable GetStock2DataInfo(DbBase db, DbPageTable pt, string image_url, CloudParamEntity p)
        {
            #region 1、获取相关参数
            // The depot permission table is per user in the PowerDB database: "power_dpt" plus
            // UserId, or "power_dptemp_" plus UserId when byemp is true; for example UserId 42
            // with byemp set gives power_dptemp_42.
            var power_name = "power_dpt";
            var byemp = p.Get("byemp").ToBool();
            if (byemp)
            {
                power_name = "power_dptemp_";
            }
            power_name = power_name + p.UserId;

            // filter_exact is a JSON object holding all the report choices: group_name1 is the
            // category, group_name2 the sort, group_name3 the depot scope with group_id3 its
            // single depot id, and group_name4 the grouping level.
            var obj = JsonHelper.JsonToDbObject(p.Get("filter_exact").Value);
            var group_name1 = obj.GetString("group_name1");
            var group_name2 = obj.GetString("group_name2");
            var group_id3 = obj.GetString("group_id3");
            var group_name3 = obj.GetString("group_name3");
            var group_name4 = obj.GetString("group_name4");
            var depot_table_name = "";
            #endregion

            #region 2、根据条件先创建一个仓库的临时表用于统计
            var sql_fd = new SqlBuilderEntity((DbFactory)db);
            // Every branch keeps depot ids with access = 1 in the permission table that also exist
            // in b_depot. The three named scopes further limit b_depot.d_type to a fixed list. Any
            // other group_name3 value falls to the last branch and limits the result to the one
            // depot in group_id3.
            if (group_name3 == "全部")
            {
                sql_fd.Sql.AppendLine($@"SELECT k1.id
INTO @@temptable
FROM {CloudHelper.PowerDB()}.dbo.{power_name} AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1");
            }
            else if (group_name3 == "所有仓库")
            {
                sql_fd.Sql.AppendLine($@"SELECT k1.id
INTO @@temptable
FROM {CloudHelper.PowerDB()}.dbo.{power_name} AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1
AND k2.d_type IN (0, 1, 80, 81, 90, 91)");
            }
            else if (group_name3 == "所有直营店")
            {
                sql_fd.Sql.AppendLine($@"SELECT k1.id
INTO @@temptable
FROM {CloudHelper.PowerDB()}.dbo.{power_name} AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1
AND k2.d_type IN (2, 4, 5, 6, 7, 10, 11)");
            }
            else if (group_name3 == "所有加盟店")
            {
                sql_fd.Sql.AppendLine($@"SELECT k1.id
INTO @@temptable
FROM {CloudHelper.PowerDB()}.dbo.{power_name} AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1
AND k2.d_type IN (3, 8, 82)");
            }
            else
            {
                #region 指定了单个门店条件的话只返回该仓库
                sql_fd.Sql.AppendLine($@"SELECT k1.id
INTO @@temptable
FROM {CloudHelper.PowerDB()}.dbo.{power_name} AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1
AND k2.id = @group_id3");
                #endregion
            }
            // group_id3 is bound as an empty string rather than null; the scopes that do not use
            // @group_id3 ignore it.
            sql_fd.Execute(new { group_id3 = group_id3 ?? "" });
            // The depot table name is read back only after Execute, because every later query
            // joins to it.
            depot_table_name = sql_fd.TableName;
            #endregion

            #region 3、有权限的款式表
            // The style permission table is built the same way as the depot one, from the same
            // byemp flag. Only the price search below reads it.
            var power_name_sty = "power_sty";
            var byemp_sty = p.Get("byemp").ToBool();
            if (byemp_sty)
            {
                power_name_sty = "power_styemp_";
            }
            power_name_sty = power_name_sty + p.UserId;
            #endregion

            #region 4、获取当前筛选条件
            StringBuilder filter_sql = new StringBuilder();

            var filter_last_val = obj.GetString("filter_search").Trim(); ;
            // The search text takes precedence: when it is non-blank, the category in group_name1
            // is never applied. is_price_search decides whether the text is a price or a code.
            var is_price_search = obj.GetBoolean("is_price_search");
            if (!string.IsNullOrWhiteSpace(filter_last_val))
            {
                if (is_price_search)
                {
                    #region 按价格搜索
                    #region 异常检测
                    // Non-numeric text stops the report with an exception: "199" passes and "12a"
                    // throws. The SQL compares the trimmed text itself, not the parsed value.
                    if (!double.TryParse(filter_last_val.ToString().Trim(), out double decimal_val))
                    {
                        throw new Exception("当前筛选值不是数值类型！");
                    }
                    #endregion

                    var sql_price = new SqlBuilderEntity((DbFactory)db);
                    // Finds the style-colour pairs whose effective price at the request's depot
                    // equals the search value. The effective price is s_price when it is nonzero,
                    // otherwise b_clothing.x_price. Only d_type 1 follow rows, selected and
                    // accessible styles, and a depot inside the permitted set count. Each matching
                    // pair then expands to every clothing id of that style and colour.
                    sql_price.Sql.AppendLine($@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM {CloudHelper.PowerDB()}.dbo.{power_name_sty} WHERE selection=1 AND access = 1;

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,b.color_id
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN {depot_table_name} AS c ON a.depot_id = c.id
INNER JOIN #sty AS d ON b.style_id = d.id
WHERE a.d_type = 1 AND a.depot_id = @depot_id AND CAST(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END AS FLOAT) = '{filter_last_val.ToString().Trim()}'
GROUP BY a.style_id,b.color_id

SELECT a.id AS clothing_id
INTO @@temptable
FROM dbo.b_clothing AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");

                    // depot_id is the request's own depot, which can differ from the depots chosen
                    // by group_name3.
                    sql_price.Execute(new { depot_id = p.Depot_Id });
                    var temp_price = sql_price.TableName;

                    // Alias a here is b_clothing in the #temp_cloth query below, so the report is
                    // limited to the clothing ids found by the price step.
                    filter_sql.AppendLine($"AND a.id IN (SELECT clothing_id FROM {temp_price})");
                    #endregion
                }
                else
                {
                    #region 来自于筛查款号单品时另外启动的流程
                    // Aliases b and h are b_style and b_clothingsub in the #temp_cloth query. This
                    // path needs an exact match on either the style code or tmid.
                    if (p.Get("filter_single_style").ToBool() || p.Get("by_tmid_search").ToBool())
                    {
                        filter_sql.AppendLine($@"AND (b.styleid = @filter_val OR h.tmid = @filter_val)");
                    }
                    else
                    {
                        #region 来自搜索框输入内容
                        // '#' markers anchor the tmid match. "#ABC#" is an exact match, "#ABC" a
                        // prefix match, "ABC#" a suffix match and plain "ABC" a contains match. A
                        // lone "#" fails the Length check, takes the prefix branch and becomes "",
                        // so LIKE '%' matches every item.
                        if (filter_last_val.StartsWith("#") && filter_last_val.EndsWith("#") && filter_last_val.Length > 1)
                        {
                            #region 特殊字符开头且特殊字符结尾，精确搜索
                            // The stripped value replaces filter_last_val, and that is what gets
                            // bound to @filter_val when the batch runs.
                            filter_last_val = filter_last_val.Substring(1);
                            filter_last_val = filter_last_val.Substring(0, filter_last_val.Length - 1);
                            filter_sql.AppendLine($@"AND h.tmid = @filter_val");
                            #endregion
                        }
                        else if (filter_last_val.StartsWith("#"))
                        {
                            #region 特殊字符开头
                            filter_last_val = filter_last_val.Substring(1);
                            filter_sql.AppendLine($@"AND h.tmid LIKE @filter_val + '%'");
                            #endregion
                        }
                        else if (filter_last_val.EndsWith("#"))
                        {
                            #region 特殊字符结尾
                            filter_last_val = filter_last_val.Substring(0, filter_last_val.Length - 1);
                            filter_sql.AppendLine($@"AND h.tmid LIKE '%' + @filter_val");
                            #endregion
                        }
                        else
                        {
                            filter_sql.AppendLine($@"AND h.tmid LIKE '%' + @filter_val + '%'");
                        }
                        #endregion
                    }
                    #endregion
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(group_name1))
                {
                    // "全部类别" adds no condition. Any other non-blank group_name1 limits
                    // b_style.st_dl to that value through @st_dl.
                    if (group_name1 == "全部类别")
                    {

                    }
                    else
                    {
                        filter_sql.AppendLine($@"AND b.st_dl = @st_dl");
                    }
                }
            }
            #endregion

            #region 5、创建核心统计临时表并开始统计
            // Everything appended to this builder runs as one batch at the final Execute, so the #
            // temp tables created early in the text are visible to the later statements.
            var sql = new SqlBuilderEntity((DbFactory)db, p);
            // #temp_cloth holds one row per clothing id; its image comes from the style, or from
            // the style-colour row when the style has none. #temp_data sums k_num from
            // view_b_stock over the permitted depots, so an item with no stock row in them drops
            // out. Its image gets the image_url prefix. dj_price comes from d_type 1 follow prices
            // and tj_price from d_type 2 rows whose date range contains today, both for @depot_id.
            // Items with no such row keep ''.
            sql.AppendLine($@"
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,
       MAX(a.style_id) style_id,
       MAX(a.color_id) color_id,
       MAX(a.size_id) size_id,
	   MAX(a.clothingid) clothingid,
	   MAX(b.styleid) styleid,
	   MAX(b.s_name) AS style_name,
	   MAX(c.colorid) colorid,
	   MAX(c.colorname) AS color_name,
	   MAX(d.sizeid) sizeid,
	   MAX(d.showorder) size_order,
	   MAX(b.x_price) x_price,
       MAX(ISNULL(b.image_url, i.image_url)) AS image_url
INTO #temp_cloth
FROM dbo.b_clothing AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN dbo.b_color AS c ON a.color_id = c.id
INNER JOIN dbo.b_size AS d ON a.size_id = d.id
INNER JOIN dbo.b_clothingsub AS h ON a.id = h.code
LEFT JOIN b_stylesubc AS i ON i.style_id = b.id AND i.color_id = c.id
WHERE 1 = 1 {filter_sql.ToString()}
GROUP BY a.id

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT CONVERT(VARCHAR(30), b.clothing_id) AS clothing_id,
       CONVERT(VARCHAR(30), b.style_id) AS style_id,
	   CONVERT(VARCHAR(30), b.color_id) AS color_id,
	   CONVERT(VARCHAR(30), b.size_id) AS size_id,
	   MAX(b.clothingid) AS clothingid,
       MAX(b.styleid) AS styleid,
       MAX(b.style_name) AS style_name,
       MAX(b.colorid) AS colorid,
       MAX(b.color_name) AS color_name,
       MAX(b.size_order) AS size_order,
       MAX(b.sizeid) AS sizeid,
       SUM(a.k_num) AS k_num,
       CAST(0 AS INT) AS retail_nums,
       MAX(b.x_price) AS x_price,
	   CAST('' AS VARCHAR(10)) AS st_dh_date,
       CAST('' AS VARCHAR(100)) AS dj_price,
       CAST('' AS VARCHAR(100)) AS tj_price,
       CASE WHEN ISNULL(MAX(b.image_url), '') = '' THEN '' ELSE '{image_url}' + MAX(b.image_url) END AS image_url
INTO #temp_data
FROM dbo.view_b_stock AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN {depot_table_name} AS c ON a.depot_id = c.id
GROUP BY b.clothing_id,b.style_id,b.color_id,b.size_id

IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 1 AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_data AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id

IF OBJECT_ID('tempdb..#temp_follow_tj') <> 0 DROP TABLE #temp_follow_tj
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price,0) != 0 THEN a.s_price ELSE b.x_price END) AS FLOAT) AS tj_price
INTO #temp_follow_tj
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_cloth AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
WHERE a.d_type = 2 AND GETDATE() BETWEEN a.begdate AND a.enddate AND a.depot_id = @depot_id
GROUP BY a.style_id,a.color_id

UPDATE a SET a.tj_price = b.tj_price
FROM #temp_data AS a
INNER JOIN #temp_follow_tj AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");

            // retail_nums stays 0 unless sorting by "销量优先". It is the summed quantity from retail
            // documents with sure > 0. For "所有仓库" the depot join is left out, so sales from every
            // depot count. Every other scope counts only sales at permitted depots.
            if (group_name2 == "销量优先")
            {
                if (group_name3 == "所有仓库")
                {
                    #region 查询销量的时候由于权限是大区权限，跟单据上的仓库没有任何关系
                    sql.AppendLine($@"IF OBJECT_ID('tempdb..#temp_retail') <> 0 DROP TABLE #temp_retail
SELECT b.clothing_id,SUM(b.nums) AS nums
INTO #temp_retail
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_cloth AS t1 ON b.clothing_id = t1.clothing_id
WHERE 1 = 1 AND a.sure > 0
GROUP BY b.clothing_id

UPDATE a SET a.retail_nums = b.nums
FROM #temp_data AS a
INNER JOIN #temp_retail AS b ON a.clothing_id = b.clothing_id");
                    #endregion
                }
                else
                {
                    sql.AppendLine($@"IF OBJECT_ID('tempdb..#temp_retail') <> 0 DROP TABLE #temp_retail
SELECT b.clothing_id,SUM(b.nums) AS nums
INTO #temp_retail
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_cloth AS t1 ON b.clothing_id = t1.clothing_id
INNER JOIN {depot_table_name} AS c ON a.depot_id = c.id
WHERE 1 = 1 AND a.sure > 0
GROUP BY b.clothing_id

UPDATE a SET a.retail_nums = b.nums
FROM #temp_data AS a
INNER JOIN #temp_retail AS b ON a.clothing_id = b.clothing_id");
                }

            }

            // For "上架时间", st_dh_date becomes the earliest sure_date of formtype 5 stock rows in
            // the permitted depots. Style 120 cut to 10 characters gives yyyy-mm-dd, so a text
            // sort on it follows date order.
            if (group_name2 == "上架时间")
            {
                sql.AppendLine($@"
--上市日期
IF OBJECT_ID('tempdb..#temp_main_dh_date') <> 0 DROP TABLE #temp_main_dh_date
SELECT a.clothing_id,MIN(a.sure_date) AS st_dh_date
INTO #temp_main_dh_date
FROM dbo.b_stock_total AS a
INNER JOIN #temp_cloth AS b ON a.clothing_id = b.clothing_id
INNER JOIN {depot_table_name} AS c ON a.depot_id = c.id
WHERE a.formtype = 5
GROUP BY a.clothing_id

UPDATE a SET a.st_dh_date = CONVERT(VARCHAR(10),b.st_dh_date,120)
FROM #temp_data AS a
INNER JOIN #temp_main_dh_date AS b ON a.clothing_id = b.clothing_id");
            }

            // group_name4 picks the row level: style, style-colour or single item. group_name2
            // picks the leading sort key, and code columns always break ties. An unlisted
            // group_name2 keeps the code-only order. system_xuhao numbers the rows in that same
            // order.
            if (group_name4 == "按款式")
            {
                var group_sort = "MAX(a.styleid)";
                if (group_name2 == "商品编码")
                {
                    group_sort = $@"MAX(a.styleid)";
                }
                else if (group_name2 == "销量优先")
                {
                    group_sort = $@"SUM(a.retail_nums) DESC,MAX(a.styleid)";
                }
                else if (group_name2 == "上架时间")
                {
                    group_sort = $@"MAX(a.st_dh_date) DESC,MAX(a.styleid)";
                }
                else if (group_name2 == "库存数量")
                {
                    group_sort = $@"SUM(a.k_num) DESC,MAX(a.styleid)";
                }
                else if (group_name2 == "商品价格")
                {
                    group_sort = $@"MAX(a.x_price) DESC,MAX(a.styleid)";
                }
                // Sales, stock and price sort descending; with an earlier st_dh_date of '' or a
                // missing value, that item sorts last under the date sort.
                sql.AppendLine($@"
SELECT ROW_NUMBER() OVER(ORDER BY {group_sort}) AS system_xuhao,a.style_id,
       MAX(a.image_url) AS image_url,MAX(styleid) AS styleid,MAX(style_name) AS style_name,
       SUM(a.k_num) AS k_num,MAX(a.x_price) AS x_price,MAX(a.dj_price) AS dj_price,MAX(a.tj_price) AS tj_price
INTO @@temptable
FROM #temp_data AS a
GROUP BY a.style_id
ORDER BY {group_sort}");
            }
            else if (group_name4 == "按款色")
            {
                var group_sort = "MAX(a.styleid),MAX(a.colorid)";
                if (group_name2 == "商品编码")
                {
                    group_sort = $@"MAX(a.styleid),MAX(a.colorid)";
                }
                else if (group_name2 == "销量优先")
                {
                    group_sort = $@"SUM(a.retail_nums) DESC,MAX(a.styleid),MAX(a.colorid)";
                }
                else if (group_name2 == "上架时间")
                {
                    group_sort = $@"MAX(a.st_dh_date) DESC,MAX(a.styleid),MAX(a.colorid)";
                }
                else if (group_name2 == "库存数量")
                {
                    group_sort = $@"SUM(a.k_num) DESC,MAX(a.styleid),MAX(a.colorid)";
                }
                else if (group_name2 == "商品价格")
                {
                    group_sort = $@"MAX(a.x_price) DESC,MAX(a.styleid),MAX(a.colorid)";
                }
                sql.AppendLine($@"
SELECT ROW_NUMBER() OVER(ORDER BY {group_sort}) AS system_xuhao,a.style_id,a.color_id,
       MAX(a.image_url) AS image_url,MAX(styleid) AS styleid,MAX(style_name) AS style_name,MAX(colorid) AS colorid,MAX(color_name) AS color_name,
       SUM(a.k_num) AS k_num,MAX(a.x_price) AS x_price,MAX(a.dj_price) AS dj_price,MAX(a.tj_price) AS tj_price
INTO @@temptable
FROM #temp_data AS a
GROUP BY a.style_id,a.color_id
ORDER BY {group_sort}");
            }
            else if (group_name4 == "按款号")
            {
                var group_sort = "MAX(a.styleid),MAX(a.colorid),MAX(a.size_order),MAX(a.sizeid)";
                if (group_name2 == "商品编码")
                {
                    group_sort = $@"MAX(a.styleid),MAX(a.colorid),MAX(a.size_order),MAX(a.sizeid)";
                }
                else if (group_name2 == "销量优先")
                {
                    group_sort = $@"SUM(a.retail_nums) DESC,MAX(a.styleid),MAX(a.colorid),MAX(a.size_order),MAX(a.sizeid)";
                }
                else if (group_name2 == "上架时间")
                {
                    group_sort = $@"MAX(a.st_dh_date) DESC,MAX(a.styleid),MAX(a.colorid),MAX(a.size_order),MAX(a.sizeid)";
                }
                else if (group_name2 == "库存数量")
                {
                    group_sort = $@"SUM(a.k_num) DESC,MAX(a.styleid),MAX(a.colorid),MAX(a.size_order),MAX(a.sizeid)";
                }
                else if (group_name2 == "商品价格")
                {
                    group_sort = $@"MAX(a.x_price) DESC,MAX(a.styleid),MAX(a.colorid),MAX(a.size_order),MAX(a.sizeid)";
                }
                sql.AppendLine($@"
SELECT ROW_NUMBER() OVER(ORDER BY {group_sort}) AS system_xuhao,a.clothing_id,a.style_id,a.color_id,a.size_id,
       MAX(a.image_url) AS image_url,MAX(a.clothingid) AS clothingid,MAX(a.styleid) AS styleid,MAX(a.style_name) AS style_name,
       MAX(a.colorid) AS colorid,MAX(a.color_name) AS color_name,MAX(a.sizeid) AS sizeid,
       SUM(a.k_num) AS k_num,MAX(a.x_price) AS x_price,MAX(a.dj_price) AS dj_price,MAX(a.tj_price) AS tj_price
INTO @@temptable
FROM #temp_data AS a
GROUP BY a.clothing_id,a.style_id,a.color_id,a.size_id
ORDER BY {group_sort}");
            }
            // The clustered index on system_xuhao stores the final table in row-number order.
            sql.AppendLine($@"CREATE CLUSTERED INDEX idx_system_xuhao ON @@temptable(system_xuhao)");
            // All three parameters are always bound, even when the fragments above do not
            // reference them. filter_val is the search text after '#' stripping, and st_dl falls
            // back to "" when group_name1 is null.
            sql.Execute(new { depot_id = p.Depot_Id, filter_val = filter_last_val, st_dl = group_name1 ?? "" });
            var temp = sql.TableName;
            #endregion

            #region 6、返回数据
            var sb = new StringBuilder();

            // The page query only selects from the finished temp table. The sorting and numbering
            // already happened, and PageQuery gets the caller's page settings in pt with no
            // further parameters.
            sb.AppendLine($@"SELECT * FROM {temp} AS a");
            pt.Sql = sb.ToString();

            return ((DbFactory)db).PageQuery(pt, new { });
            #endregion
        }
    }
}

/*
 * Builds and runs two SQL Server batches that return a one-row retail summary for a date range:
 * quantities, amounts, receipt counts, their prior-year and prior-period comparisons, sales
 * targets, and member figures. GetRetailInfo first creates scope tables for depot and clothing
 * permissions, plus an optional drill-down filter chosen by filter_group. Each scope table comes
 * from its own SqlBuilderEntity and becomes a JOIN snippet in sb_retailjoin, sb_depotjoin or
 * sb_retaildata. The first batch splices those snippets in and writes member/non-member rows to
 * the table named by sb_data.TableName. The second batch reads that table, derives ratios into a
 * single-row #temp_group, and selects columns according to filter_price and the user's byviewcost
 * flag.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DABiReport
    {
        #region  零售业务

        /// <summary>
        /// 获取零售业务
        /// </summary>
        public DbObject GetRetailInfo(DbBase db, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, CloudParamEntity p)
        {
            // Chooses two things further down. It picks the shift used for the hb_* comparison
            // window and the end date of the target-amount range. "本周", "本月", "本季" and "本年" are
            // handled explicitly; any other value falls through to the same-length-preceding-range
            // rule.
            string filter_date_type = p.Get("filter_date_type").Value;

            // Only byviewcost is read later. When it is true, the final SELECT exposes the cost,
            // gross amount and gross rate columns. When it is false, those three columns come back
            // as null.
            DbObject userItem = ((DbFactory)db).QueryItem(@"SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id", new { user_id = p.User_Id });
            //零售数量、金额、笔数
            SqlBuilderEntity sb_sqlparams = new SqlBuilderEntity((DbFactory)db, p);
            //零售数量计算条件
            SqlBuilderEntity sb_numsparams = new SqlBuilderEntity((DbFactory)db, p);
            //款记录
            SqlBuilderEntity sb_clothparams = new SqlBuilderEntity((DbFactory)db, p);
            //店铺记录
            SqlBuilderEntity sb_depttable = new SqlBuilderEntity((DbFactory)db, p);
            //零售汇总表关联条件
            SqlBuilderEntity sb_retaildata = new SqlBuilderEntity((DbFactory)db);
            //零售单关联条件
            SqlBuilderEntity sb_retailjoin = new SqlBuilderEntity((DbFactory)db);
            //店铺关联条件
            SqlBuilderEntity sb_depotjoin = new SqlBuilderEntity((DbFactory)db);
            //筛选记录
            SqlBuilderEntity sb_filtertable = new SqlBuilderEntity((DbFactory)db, p);


            // A zero from GetInt32 is replaced with 100. Zero is what an unset value is expected
            // to produce here.
            int search_row = obj_params.GetInt32("P1001301");
            if (search_row == 0)
            {
                search_row = 100;
            }
            //是否忽略物料款
            bool activity_no = obj_params.GetBoolean("P1001303");
            // When P1001303 is set, the predicate excludes sale lines whose style has st_wl = 1.
            // It refers to alias b and is later appended to WHERE clauses where b is
            // dbo.u_retailsub. It is therefore only valid in those detail-line queries.
            if (activity_no)
            {
                sb_numsparams.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
            }

            //是否存在权限
            if (isdpt)
            {
                // The caller supplies temp_dpt, the source of depot ids, and the id column is
                // copied into the builder's own table. Both branches end the same way: the
                // resulting table is joined as dpt on a.depot_id, once for receipt headers and
                // once for depot-keyed queries. Every query that receives these snippets must
                // therefore expose a.depot_id.
                sb_depttable.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO @@temptable FROM " + temp_dpt + "");
                // Execute must run before TableName is read. The JOIN snippet below is built from
                // that name, and the snippet is only text spliced into later batches.
                sb_depttable.Execute(new { });
                string dptTable = sb_depttable.TableName;

                sb_retailjoin.AppendLine("INNER JOIN " + dptTable + " AS dpt ON a.depot_id = dpt.id");
                sb_depotjoin.AppendLine("INNER JOIN " + dptTable + " AS dpt ON a.depot_id = dpt.id");
            }
            else
            {
                // Without a caller-supplied list, depot scope comes from a per-user table in the
                // power database. Its name is PowerDb_name + ".dbo.power_dpt" + the userid from
                // UserInfo. Only rows with access = 1 are kept.
                sb_depttable.AppendLine(@"
SELECT id INTO @@temptable FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                sb_depttable.Execute(new { });

                string dptTable = sb_depttable.TableName;
                sb_retailjoin.AppendLine("INNER JOIN " + dptTable + " AS dpt ON a.depot_id = dpt.id");
                sb_depotjoin.AppendLine("INNER JOIN " + dptTable + " AS dpt ON a.depot_id = dpt.id");
            }


            // 是否存在权限
            if (issty)
            {
                // The style list is first copied into #sty. The second statement then expands the
                // style ids into clothing ids, which is the key on sale lines. The join added
                // below restricts detail lines (alias b) to clothing the caller may see.
                sb_clothparams.AppendLine(@"
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
SELECT id INTO #sty FROM " + temp_style + "");
                // Both statements are appended to the same builder and run in one Execute. This
                // means #sty exists when the clothing query runs.
                sb_clothparams.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO @@temptable
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                sb_clothparams.Execute(new { });

                string clothTable = sb_clothparams.TableName;
                // This join goes into sb_retaildata, not sb_retailjoin, because it filters on
                // b.clothing_id. That column exists only on detail lines, not on receipt headers.
                sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS cloth ON b.clothing_id = cloth.clothing_id");

            }
            else
            {
                sb_clothparams.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                sb_clothparams.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO @@temptable
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                sb_clothparams.Execute(new { });

                string clothTable = sb_clothparams.TableName;

                sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS cloth ON b.clothing_id = cloth.clothing_id");
            }

            #region 查询层级
            // In the non-ranking branch, filter_data is read as a single object of keys such as
            // depot_id or style_id. In the "销售排名" branch it is re-parsed as an array of
            // filter_group/data pairs.
            DbObject item = p.Get("filter_data").AsDbObject;
            //销售排名
            if (p.Get("filter_report_menu_name").Value == "销售排名")
            {
                #region 数据概览

                #region 店铺省份

                // This is a ranking drill-down level. The area picked at the previous level
                // ("店铺地区") limits the depots to those in that area. The filter table is joined as
                // th onto both receipt headers and depot-keyed queries.
                if (p.Get("filter_group").Value == "店铺省份")
                {
                    string filter_area = "";
                    // The array holds one entry per level already drilled through. If a group
                    // appears more than once, the last entry wins. If the level is absent,
                    // filter_area stays "" and the query then matches only depots whose st_area
                    // equals the empty string.
                    DbArray dbarray = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject info in dbarray)
                    {
                        //地区
                        if (info.GetString("filter_group") == "店铺地区")
                        {
                            // The entry's data value is serialized back to JSON and parsed as an
                            // object so that GetString can read a named field from it.
                            filter_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(info.GetValue("data"))).GetString("st_area");
                        }
                    }

                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.st_area = @st_area");

                    sb_filtertable.Execute(new { st_area = filter_area });
                    string depotTable = sb_filtertable.TableName;

                    sb_retailjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                    sb_depotjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                }

                #endregion

                #region 店铺

                // The depot level narrows by both area and province taken from the earlier levels.
                // Each missing level leaves its parameter as "", which then has to match
                // literally.
                if (p.Get("filter_group").Value == "店铺")
                {
                    string filter_area = "", filter_province = "";
                    DbArray dbarray = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject info in dbarray)
                    {
                        //地区
                        if (info.GetString("filter_group") == "店铺地区")
                        {
                            filter_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(info.GetValue("data"))).GetString("st_area");
                        }

                        //省份
                        if (info.GetString("filter_group") == "店铺省份")
                        {
                            filter_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(info.GetValue("data"))).GetString("st_province");
                        }
                    }


                    // Parameters are passed as values rather than concatenated, so area and
                    // province text reaches SQL only as @st_area and @st_province.
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.st_area = @st_area AND a.st_province = @st_province");

                    sb_filtertable.Execute(new { st_area = filter_area, st_province = filter_province });
                    string depotTable = sb_filtertable.TableName;

                    sb_retailjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                    sb_depotjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                }

                #endregion

                #region 明细

                // The "明细" level pins a single depot id. It still checks area and province, so the
                // row is kept only if that depot matches all three values from the drill path.
                if (p.Get("filter_group").Value == "明细")
                {
                    string filter_area = "", filter_province = "", filter_depot_id = "";
                    DbArray dbarray = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject info in dbarray)
                    {
                        //地区
                        if (info.GetString("filter_group") == "店铺地区")
                        {
                            filter_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(info.GetValue("data"))).GetString("st_area");
                        }

                        //省份
                        if (info.GetString("filter_group") == "店铺省份")
                        {
                            filter_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(info.GetValue("data"))).GetString("st_province");
                        }

                        //店铺
                        if (info.GetString("filter_group") == "店铺")
                        {
                            filter_depot_id = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(info.GetValue("data"))).GetString("depot_id");
                        }
                    }


                    // This gives at most one depot id. If the three values disagree, the table is
                    // empty and the inner joins remove every receipt, so all sums come back as
                    // zero or null.
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.st_area = @st_area AND a.st_province = @st_province AND a.id = @depot_id");

                    sb_filtertable.Execute(new { st_area = filter_area, st_province = filter_province, depot_id = filter_depot_id });
                    string depotTable = sb_filtertable.TableName;

                    sb_retailjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                    sb_depotjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                }

                #endregion

                #endregion
            }
            else//非销售排名
            {
                #region 数据概览

                #region 按店铺

                // Only one of the following filter_group tests can match, because they all compare
                // the same value. Depot-based groups add th to the header and depot joins.
                // Clothing-based groups add th to sb_retaildata instead.
                if (p.Get("filter_group").Value == "店铺")
                {
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.id = @depot_id");
                    sb_filtertable.Execute(new { depot_id = item.GetString("depot_id") });

                    string depotTable = sb_filtertable.TableName;
                    sb_retailjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                    sb_depotjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                }

                #endregion

                #region 按店铺类别

                // All depots of the selected d_type stay in scope. The permission join (dpt) still
                // applies, so the result is the intersection of permission scope and depot type.
                if (p.Get("filter_group").Value == "店铺类别")
                {
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.d_type = @d_type");
                    sb_filtertable.Execute(new { d_type = item.GetString("d_type") });

                    string depotTable = sb_filtertable.TableName;
                    sb_retailjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                    sb_depotjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                }

                #endregion

                #region 按款号

                // A single clothing id narrows the detail lines. Receipt headers are not filtered
                // here, but a receipt with no matching line drops out of #temp_retail_data because
                // that query inner-joins the lines.
                if (p.Get("filter_group").Value == "款号")
                {
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_clothing AS a WHERE a.id = @clothing_id");
                    sb_filtertable.Execute(new { clothing_id = item.GetString("clothing_id") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按款色

                if (p.Get("filter_group").Value == "款色")
                {
                    // Style and colour together select every clothing id of that colourway. An
                    // empty style_id or color_id only matches rows holding those literal values.
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_clothing AS a WHERE a.style_id = @style_id AND a.color_id = @color_id");
                    sb_filtertable.Execute(new { style_id = item.GetString("style_id"), color_id = item.GetString("color_id") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按款式

                if (p.Get("filter_group").Value == "款式")
                {
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_clothing AS a WHERE a.style_id = @style_id");
                    sb_filtertable.Execute(new { style_id = item.GetString("style_id") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按款式年份

                // ISNULL(b.st_year,'') makes styles with no year match when the requested st_year
                // is "". The same pattern is used for season, type and the two category levels
                // below.
                if (p.Get("filter_group").Value == "款式年份")
                {
                    sb_filtertable.AppendLine(@"SELECT a.id 
INTO @@temptable 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_year,'') = @st_year");
                    sb_filtertable.Execute(new { st_year = item.GetString("st_year") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按款式季度

                if (p.Get("filter_group").Value == "款式季节")
                {
                    sb_filtertable.AppendLine(@"SELECT a.id 
INTO @@temptable 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_month,'') = @st_month");
                    sb_filtertable.Execute(new { st_month = item.GetString("st_month") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按款式种类

                if (p.Get("filter_group").Value == "款式种类")
                {
                    sb_filtertable.AppendLine(@"SELECT a.id 
INTO @@temptable 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_type,'') = @st_type");
                    sb_filtertable.Execute(new { st_type = item.GetString("st_type") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按款式大类

                if (p.Get("filter_group").Value == "款式大类")
                {
                    sb_filtertable.AppendLine(@"SELECT a.id 
INTO @@temptable 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_dl,'') = @st_dl");
                    sb_filtertable.Execute(new { st_dl = item.GetString("st_dl") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按款式小类

                if (p.Get("filter_group").Value == "款式小类")
                {
                    sb_filtertable.AppendLine(@"SELECT a.id 
INTO @@temptable 
FROM dbo.b_clothing AS a 
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE ISNULL(b.st_xl,'') = @st_xl");
                    sb_filtertable.Execute(new { st_xl = item.GetString("st_xl") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按营业员-按单

                // The per-receipt salesperson filter joins against #temp_re. It is only valid
                // because sb_retaildata is spliced in after the main batch has created #temp_re,
                // and the prior-period queries use #temp_tb or #temp_hb in its place. Here alias a
                // is the receipt header.
                if (p.Get("filter_group").Value == "营业员-按单")
                {
                    // The employee table produced here holds one id. The join built from it
                    // selects the receipts of that salesperson, and alias a is the receipt header.
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_employe AS a WHERE a.id = @employe_id");
                    sb_filtertable.Execute(new { employe_id = item.GetString("employe_id") });

                    string clothTable = sb_filtertable.TableName;
                    // The inner alias b is #temp_re, and the later prior-period queries rewrite it
                    // by replacing "#temp_re AS". That textual replace only matches if this exact
                    // spelling, with one space before AS, is kept.
                    sb_retaildata.AppendLine(@"INNER JOIN (
	SELECT a.code
	FROM dbo.u_retailemp AS a
	INNER JOIN #temp_re AS b ON a.code = b.id
	INNER JOIN " + clothTable + @" AS c ON a.emp_id = c.id
) AS emp ON a.id = emp.code");
                }

                #endregion

                #region 按营业员-按明细

                // Per-line attribution filters detail rows on b.emp_id. It is therefore counted
                // line by line, unlike the per-receipt variant above.
                if (p.Get("filter_group").Value == "营业员-按明细")
                {
                    sb_filtertable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_employe AS a WHERE a.id = @employe_id");
                    sb_filtertable.Execute(new { employe_id = item.GetString("employe_id") });

                    string clothTable = sb_filtertable.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.emp_id = th.id");
                }

                #endregion

                #region 按制单人
                if (p.Get("filter_group").Value == "制单人")
                {
                    // The table is built from the two parameter values without reading any base
                    // table. It always holds exactly one row: the creator code and name to match.
                    sb_filtertable.AppendLine("SELECT @code AS cr_user,@name AS cr_name INTO @@temptable");
                    sb_filtertable.Execute(new { code = item.GetString("code"), name = item.GetString("name") });

                    string clothTable = sb_filtertable.TableName;
                    // Both sides are compared after ISNULL on the receipt, so a receipt with NULL
                    // cr_user only matches when the passed code is "".
                    sb_retailjoin.AppendLine("INNER JOIN " + clothTable + " AS th ON ISNULL(a.cr_user,'') = th.cr_user AND ISNULL(a.cr_name,'') = th.cr_name");
                }
                #endregion

                #endregion

                #region  趋势分析

                #region 按店铺+款号
                // These combined groups reuse the permission builders for a second filter. The
                // depot table is joined as th into the header and depot joins, and the clothing
                // table is joined as th into sb_retaildata. The two th aliases never meet because
                // header joins and line joins go into separate statements.
                if (p.Get("filter_group").Value == "店铺+款号")
                {
                    // 店铺
                    sb_depttable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.id = @depot_id");
                    sb_depttable.Execute(new { depot_id = item.GetString("depot_id") });

                    string depotTable = sb_depttable.TableName;
                    sb_retailjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                    sb_depotjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");

                    // 款

                    sb_clothparams.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_clothing AS a WHERE a.id = @clothing_id");
                    // A second Execute on the same builder. TableName is read again right after
                    // it, so the join uses whatever table this call produced.
                    sb_clothparams.Execute(new { clothing_id = item.GetString("clothing_id") });

                    string clothsubTable = sb_clothparams.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothsubTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按店铺+款色

                // Same depot pinning as above, combined with a colourway filter on the detail
                // lines.
                if (p.Get("filter_group").Value == "店铺+款色")
                {
                    // 店铺
                    sb_depttable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.id = @depot_id");
                    sb_depttable.Execute(new { depot_id = item.GetString("depot_id") });

                    string depotTable = sb_depttable.TableName;
                    sb_retailjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                    sb_depotjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");

                    // 款

                    sb_clothparams.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_clothing AS a WHERE a.style_id = @style_id AND a.color_id = @color_id");
                    sb_clothparams.Execute(new { style_id = item.GetString("style_id"), color_id = item.GetString("color_id") });

                    string clothTable = sb_clothparams.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #region 按店铺+款式

                // Same depot pinning, combined with all clothing of one style.
                if (p.Get("filter_group").Value == "店铺+款式")
                {
                    // 店铺
                    sb_depttable.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.id = @depot_id");
                    sb_depttable.Execute(new { depot_id = item.GetString("depot_id") });

                    string depotTable = sb_depttable.TableName;
                    sb_retailjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");
                    sb_depotjoin.AppendLine("INNER JOIN " + depotTable + " AS th ON a.depot_id = th.id");

                    // 款

                    sb_clothparams.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_clothing AS a WHERE a.style_id = @style_id");
                    sb_clothparams.Execute(new { style_id = item.GetString("style_id") });

                    string clothTable = sb_clothparams.TableName;
                    sb_retaildata.AppendLine("INNER JOIN " + clothTable + " AS th ON b.clothing_id = th.id");
                }

                #endregion

                #endregion
            }
            #endregion

            //计算时间纬度
            SqlBuilderEntity sb_data = new SqlBuilderEntity((DbFactory)db);
            // The tb window is the selected range shifted back one year. If the end date is not
            // yet past (for example, today up to 23:59:59 while it is now mid-afternoon), the
            // shifted end keeps its date but takes the current time of day. The prior year is then
            // cut at the same point of the day as the current range.
            sb_data.AppendLine(@"DECLARE @tb_begdate DATETIME,@tb_enddate DATETIME,@hb_begdate DATETIME,@hb_enddate DATETIME
SELECT @tb_begdate = DATEADD(YEAR,-1,@begdate),
	   @tb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");

            // The hb window moves back by the length of the selected period type. A week moves 7
            // days, a month 1 month, a quarter 3 months and a year 1 year. Each uses the same
            // current-time clamp on the end.
            if (filter_date_type == "本周")
            {
                sb_data.AppendLine(@"
SELECT @hb_begdate = DATEADD(WEEK,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(WEEK,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(WEEK,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (filter_date_type == "本月")
            {
                sb_data.AppendLine(@"
SELECT @hb_begdate = DATEADD(MONTH,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(MONTH,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(MONTH,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (filter_date_type == "本季")
            {
                sb_data.AppendLine(@"
SELECT @hb_begdate = DATEADD(MONTH,-3,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(MONTH,-3,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(MONTH,-3,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (filter_date_type == "本年")
            {
                sb_data.AppendLine(@"
SELECT @hb_begdate = DATEADD(YEAR,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else
            {
                // For a custom range, the shift is the inclusive day count. For a 7-day range
                // DATEDIFF gives 6, so both ends move back 1 + 6 = 7 days, which lands on the 7
                // days directly before the range.
                sb_data.AppendLine(@"
SELECT @hb_begdate = DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@begdate),
       @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            // @calc_enddate clamps the current range the same way as tb and hb, so all three
            // windows end at a comparable time. #temp takes several partial INSERTs, each filling
            // only some columns. The later SUM over its rows merges them, because SUM skips NULLs.
            // The batch ends by copying #temp into the builder's @@temptable for the second batch.
            sb_data.AppendLine(@"
DECLARE @calc_enddate DATETIME
SET @calc_enddate = CASE WHEN @enddate < GETDATE() THEN @enddate ELSE CONVERT(VARCHAR(10), @enddate, 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END

---------------------------------------------------------------------------
/*计算数量、金额、笔数*/
---------------------------------------------------------------------------

IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
CREATE TABLE #temp
(
	d_type VARCHAR(100),
	znums INT,
	tb_znums INT,
	hb_znums INT,
	
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	hb_xpsums NUMERIC(18,6),
	
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),
	hb_spsums NUMERIC(18,6),
	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
	hb_fcalcsums NUMERIC(18,6),
	
	re_count INT,
	tb_re_count INT,
	hb_re_count INT,

	sty_jcsums NUMERIC(18,6),

    balance NUMERIC(18,6),
    waysums NUMERIC(18,6),

    vip_count INT,

	backbuy_cnt INT,
	backbuy_sums NUMERIC(18,6)
)

IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
SELECT a.id,a.vipuser_id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + sb_retailjoin.Sql.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @calc_enddate

IF OBJECT_ID('tempdb..#temp_tb')<>0 DROP TABLE #temp_tb
SELECT a.id,a.vipuser_id
INTO #temp_tb
FROM dbo.u_retail AS a (NOLOCK)
" + sb_retailjoin.Sql.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @tb_begdate AND @tb_enddate

IF OBJECT_ID('tempdb..#temp_hb')<>0 DROP TABLE #temp_hb
SELECT a.id,a.vipuser_id
INTO #temp_hb
FROM dbo.u_retail AS a (NOLOCK)
" + sb_retailjoin.Sql.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @hb_begdate AND @hb_enddate

--品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT c.id AS clothing_id,b.j_cost AS sty_j_cost
INTO #temp_brand
FROM dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS c ON a.brand_id = c.brand_id
INNER JOIN dbo.b_clothing AS b ON c.id = b.style_id
WHERE [user_id] = @user_id

IF OBJECT_ID('tempdb..#temp_retail_data')<>0 DROP TABLE #temp_retail_data
SELECT a.id,ISNULL(a.vipuser_id,'') AS vipuser_id,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums,SUM(brand.sty_j_cost * b.nums) AS sty_jcsums
INTO #temp_retail_data
FROM #temp_re AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_retaildata.Sql.ToString() + @"
WHERE 1 = 1 " + sb_numsparams.Sql.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY a.id,ISNULL(a.vipuser_id,'')

--更新数量和金额
INSERT INTO #temp(d_type,re_count,znums,xpsums,spsums,fcalcsums,sty_jcsums)
SELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,
       COUNT(DISTINCT a.id) AS re_count,SUM(a.znums) AS znums,SUM(a.xpsums) AS xpsums,
       SUM(a.spsums) AS spsums,
	   SUM(a.fcalcsums) AS fcalcsums,
	   SUM(a.sty_jcsums) AS sty_jcsums
FROM #temp_retail_data AS a (NOLOCK)
GROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)

--更新数量和金额---同比
INSERT INTO #temp(d_type,tb_re_count,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,
	   COUNT(DISTINCT a.id) AS re_count,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	   SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_retaildata.Sql.ToString().Replace("#temp_re AS", "#temp_tb AS") + @"
WHERE 1 = 1 " + sb_numsparams.Sql.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)

--更新数量和金额---环比
INSERT INTO #temp(d_type,hb_re_count,hb_znums,hb_xpsums,hb_spsums,hb_fcalcsums)
SELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,
	    COUNT(DISTINCT a.id) AS re_count,SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,
	    SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_hb AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sb_retaildata.Sql.ToString().Replace("#temp_re AS", "#temp_hb AS") + @"
WHERE 1 = 1 " + sb_numsparams.Sql.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)

--查询储值金额和赠送金额
INSERT INTO #temp(d_type,balance,waysums)
SELECT '会员',SUM(b.balance) AS balance,SUM(b.waysums) AS waysums
FROM dbo.vip_balance AS a
INNER JOIN dbo.vip_balancesub AS b ON a.id = b.code
" + sb_depotjoin.Sql.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @calc_enddate

INSERT INTO #temp(d_type,vip_count)
SELECT '会员',COUNT(DISTINCT a.id) AS vip_count
FROM dbo.vip_user AS a
" + sb_depotjoin.Sql.ToString() + @"
WHERE a.states > 0

--回购会员人数（时间段内，并计算累计）
IF OBJECT_ID('tempdb..#temp_hg')<>0 DROP TABLE #temp_hg
SELECT a.vipuser_id,COUNT(1) AS cn,SUM(a.fcalcsums) AS backbuy_sums
INTO #temp_hg
FROM #temp_retail_data AS a
WHERE ISNULL(a.vipuser_id,'') != ''
GROUP BY a.vipuser_id

IF OBJECT_ID('tempdb..#temp_hg_two')<>0 DROP TABLE #temp_hg_two
SELECT * 
INTO #temp_hg_two
FROM #temp_hg
WHERE cn >= 2

IF OBJECT_ID('tempdb..#temp_hg_one')<>0 DROP TABLE #temp_hg_one
SELECT * 
INTO #temp_hg_one
FROM #temp_hg
WHERE cn = 1

INSERT INTO #temp(d_type,backbuy_cnt,backbuy_sums)
SELECT '会员',SUM(backbuy_cnt) AS backbuy_cnt,SUM(backbuy_sums) AS backbuy_sums
FROM (
    SELECT COUNT(1) AS backbuy_cnt,SUM(t1.backbuy_sums) AS backbuy_sums
    FROM #temp_hg_two AS t1
    UNION ALL
    --时间段之前的回购会员
	SELECT COUNT(1) AS backbuy_cnt,SUM(t1.backbuy_sums) AS backbuy_sums
    FROM #temp_hg_one AS t1
	WHERE EXISTS (
		SELECT k1.vipuser_id
	    FROM dbo.u_retail AS k1 (NOLOCK)
        INNER JOIN #temp_hg AS k2 ON k2.vipuser_id = k1.vipuser_id
	    WHERE k1.sure > 0 
		AND k1.sure_date < @begdate
		AND ISNULL(k1.vipuser_id,'') != ''
		AND k1.vipuser_id = t1.vipuser_id
	    GROUP BY k1.vipuser_id
	)
) AS t1

SELECT * INTO @@temptable FROM #temp");

            // These parameter values feed @user_id, @begdate and @enddate in the batch. Each
            // filter date must be at least 10 characters, because Substring(0, 10) keeps the date
            // part and a fixed start-of-day or end-of-day time is appended.
            sb_data.Execute(new
            {
                user_id = p.User_Id,
                begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
            });

            // This table holds the #temp rows: up to one member and one non-member row for each
            // current, tb and hb insert, plus single-column member rows for balance, VIP count and
            // buy-back. The second batch aggregates across all of them.
            string tempTable = sb_data.TableName;

            #region 最后查询 

            // #temp_group receives exactly one row with a generated id. Every later UPDATE joins a
            // single-row aggregate to it with ON 1 = 1, so each statement fills that one row. The
            // depot subqueries rename id to depot_id so the spliced a.depot_id joins (dpt, th) fit
            // them.
            sb_sqlparams.AppendLine(@"
---------------------------------------------------------------------------
/*计算数量、金额、笔数*/
---------------------------------------------------------------------------

IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
CREATE TABLE #temp_group
(
	id VARCHAR(100),
	znums INT,							--销售数量
	tb_nums_rate NUMERIC(18,6),			--数量同比
	hb_nums_rate NUMERIC(18,6),			--数量环比
	
	spsums NUMERIC(18,6),				--结算金额
	fcalcsums NUMERIC(18,6),			--实销金额

    tb_spsums NUMERIC(18,6),			--同比-结算金额
	tb_fcalcsums NUMERIC(18,6),			--同比-实销金额
    hb_spsums NUMERIC(18,6),			--环比-结算金额
	hb_fcalcsums NUMERIC(18,6),			--环比-实销金额

	mb_sums NUMERIC(18,6),				--目标金额
	mb_reach_js_rate NUMERIC(18,6),		--目标达成(结算金额)
	mb_reach_sx_rate NUMERIC(18,6),		--目标达成(实销金额)
	tb_sums_js_rate NUMERIC(18,6),		--结算金额同比
	hb_sums_js_rate NUMERIC(18,6),		--结算金额环比
	tb_sums_sx_rate NUMERIC(18,6),		--实销金额同比
	hb_sums_sx_rate NUMERIC(18,6),		--实销金额环比
	
	re_count INT,						--销售笔数
	re_avg_js_dis NUMERIC(18,6),		--平均折扣(结算金额)
	re_avg_sx_dis NUMERIC(18,6),		--平均折扣(实销金额)
	re_unit_js_price NUMERIC(18,6),		--件单价(结算金额)
	re_unit_sx_price NUMERIC(18,6),		--件单价(实销金额)
	re_guest_js_price NUMERIC(18,6),	--客单价(结算金额)
	re_guest_sx_price NUMERIC(18,6),	--客单价(实销金额)
	
	re_relat_rate NUMERIC(18,6),		--连带率
	re_vip_js_rate NUMERIC(18,6),		--会销比(结算金额)
	re_vip_sx_rate NUMERIC(18,6),		--会销比(实销金额)
	re_people_js_rate NUMERIC(18,6),	--人效(结算金额)
	re_people_sx_rate NUMERIC(18,6),	--人效(实销金额)
	re_level_js_rate NUMERIC(18,6),		--坪效(结算金额)
	re_level_sx_rate NUMERIC(18,6),		--坪效(实销金额)
	
	emp_count INT,						--营业员个数
	st_proportion NUMERIC(18,6),        --店铺面积

	sty_jcsums NUMERIC(18,6),

    balance NUMERIC(18,6),
    waysums NUMERIC(18,6),

    vip_count INT,
    backbuy_cnt INT,
    backbuy_sums NUMERIC(18,6),

	backbuy_rate NUMERIC(18,6),
	backbuy_sums_rate NUMERIC(18,6)
)

INSERT INTO #temp_group(id)
SELECT dbo.func_id()

--营业员个数
UPDATE a SET a.emp_count = b.st_buss_empcount
FROM #temp_group AS a
INNER JOIN (
    SELECT SUM(a.st_buss_empcount) AS st_buss_empcount
    FROM (
        SELECT aa.id AS depot_id,ISNULL(aa.st_buss_empcount, 0) AS st_buss_empcount
        FROM dbo.b_depot AS aa
    ) AS a
    " + sb_depotjoin.Sql.ToString() + @"
) AS b ON 1 = 1

--店铺面积
UPDATE t1 SET t1.st_proportion = t2.st_proportion
FROM #temp_group AS t1
INNER JOIN (
    SELECT SUM(CASE WHEN ISNUMERIC(st_proportion) = 1 THEN a.st_proportion ELSE 0 END) AS st_proportion
    FROM (
	    SELECT a.id AS depot_id,SUM(CASE WHEN ISNUMERIC(st_proportion) = 0 THEN 0 ELSE CAST(st_proportion AS NUMERIC(18,6)) END) AS st_proportion
	    FROM dbo.b_depot AS a (NOLOCK)
        GROUP BY a.id
    ) AS a
    " + sb_depotjoin.Sql.ToString() + @"
) AS t2 ON 1 = 1");

            #region 目标金额，达成率
            //本周
            if (filter_date_type == "本周")
            {
                // DayOfWeek numbers Sunday as 0 and Monday as 1, so Sunday gives -1 and becomes 6
                // after adding 7. startDate is always this week's Monday and endDate the following
                // Sunday. On a Wednesday, days = 2 and endDate = Monday + 6.
                DayOfWeek weekday = DateTime.Now.DayOfWeek;
                int days = weekday - DayOfWeek.Monday;
                if (days < 0) days += 7;
                DateTime startDate = DateTime.Now.AddDays(-days);
                DateTime endDate = startDate.AddDays(6);
                // The target sum runs from @begdate to the end of the current calendar week. The
                // end is taken from DateTime.Now, not from filter_enddate. If no plan rows match,
                // SUM yields NULL and ISNULL stores 0.
                sb_sqlparams.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + sb_depotjoin.Sql.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND '" + endDate.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
) AS t2 ON 1 = 1");
            }
            //本月
            else if (filter_date_type == "本月")
            {
                // The end is the last day of the current month, using DaysInMonth. For example, a
                // 30-day month ends on day 30, and February in a leap year ends on day 29.
                DateTime startDate = DateTime.Now;
                DateTime endDate = new DateTime(startDate.Year, startDate.Month, DateTime.DaysInMonth(startDate.Year, startDate.Month));
                sb_sqlparams.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + sb_depotjoin.Sql.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND '" + endDate.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
) AS t2 ON 1 = 1");
            }
            //本季
            else if (filter_date_type == "本季")
            {
                DateTime startDate = DateTime.Now;
                int CurrentMonth = startDate.Month;
                // Integer division maps months to quarters. Month 5 gives (5 - 1) / 3 + 1 = 2, so
                // month = 6 and the target range ends on the last day of month 6. Month 12 gives
                // quarter 4 and month 12.
                int quarter = (CurrentMonth - 1) / 3 + 1;
                int month = quarter * 3;
                DateTime endDate = new DateTime(startDate.Year, month, DateTime.DaysInMonth(startDate.Year, month));
                sb_sqlparams.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + sb_depotjoin.Sql.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND '" + endDate.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
) AS t2 ON 1 = 1");
            }
            //本年
            else if (filter_date_type == "本年")
            {
                DateTime startDate = DateTime.Now;
                // For "本年", the target range always runs to 31 December of the current year.
                DateTime endDate = new DateTime(startDate.Year, 12, 31);
                sb_sqlparams.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + sb_depotjoin.Sql.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND '" + endDate.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
) AS t2 ON 1 = 1");
            }
            //默认
            else
            {
                // Any other period type sums plan rows only within the chosen range, using the
                // unclamped @enddate parameter.
                sb_sqlparams.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + sb_depotjoin.Sql.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND @enddate
) AS t2 ON 1 = 1");
            }

            #endregion


            // Growth rates are (current / prior - 1) * 100 and are 0 when the prior value is 0 or
            // NULL; for example, 120 against 100 gives 20. Average discount is a ratio, not a
            // percent: spsums 800 over xpsums 1000 gives 0.8. Target reach is floored to two
            // decimals: 0.87654 becomes FLOOR(8765.4) / 100 = 87.65. Subquery b sums every #temp
            // row, while c keeps only member rows. An aggregate without GROUP BY always returns
            // one row, so the ON 1 = 1 joins still match when c has no member data. backbuy_rate
            // is a fraction of vip_count, not a percent.
            sb_sqlparams.AppendLine(@"
--数量同比 = (本期数 / 同比数) - 1 * 100%
--数量环比 = (本期数 / 环比数) - 1 * 100%
UPDATE main SET main.znums = ISNULL(b.znums ,0),
		     main.tb_nums_rate = (CASE WHEN ISNULL(b.tb_znums,0) = 0 THEN 0 ELSE ((CAST(b.znums AS NUMERIC(18,6)) / b.tb_znums) - 1) END) * 100,
		     main.hb_nums_rate = (CASE WHEN ISNULL(b.hb_znums,0) = 0 THEN 0 ELSE ((CAST(b.znums AS NUMERIC(18,6)) / b.hb_znums) - 1) END) * 100,
		     main.spsums = ISNULL(b.spsums ,0),
		     main.fcalcsums = ISNULL(b.fcalcsums ,0),
	         main.tb_spsums = ISNULL(b.tb_spsums ,0),
		     main.tb_fcalcsums = ISNULL(b.tb_fcalcsums ,0),
	         main.hb_spsums = ISNULL(b.hb_spsums ,0),
		     main.hb_fcalcsums = ISNULL(b.hb_fcalcsums ,0),
		     main.tb_sums_js_rate = (CASE WHEN ISNULL(b.tb_spsums,0) = 0 THEN 0 ELSE ((CAST(b.spsums AS NUMERIC(18,6)) / b.tb_spsums) - 1) END) * 100,
		     main.hb_sums_js_rate = (CASE WHEN ISNULL(b.hb_spsums,0) = 0 THEN 0 ELSE ((CAST(b.spsums AS NUMERIC(18,6)) / b.hb_spsums) - 1) END) * 100,
		     main.tb_sums_sx_rate = (CASE WHEN ISNULL(b.tb_fcalcsums,0) = 0 THEN 0 ELSE ((CAST(b.fcalcsums AS NUMERIC(18,6)) / b.tb_fcalcsums) - 1) END) * 100,
		     main.hb_sums_sx_rate = (CASE WHEN ISNULL(b.hb_fcalcsums,0) = 0 THEN 0 ELSE ((CAST(b.fcalcsums AS NUMERIC(18,6)) / b.hb_fcalcsums) - 1) END) * 100,
		     main.re_count = ISNULL(b.re_count ,0),  
		     main.re_avg_js_dis = (CASE WHEN ISNULL(b.xpsums,0) = 0 THEN 0 ELSE b.spsums / b.xpsums END),
		     main.re_avg_sx_dis = (CASE WHEN ISNULL(b.xpsums,0) = 0 THEN 0 ELSE b.fcalcsums / b.xpsums END),   
		     main.re_unit_js_price = (CASE WHEN ISNULL(b.znums,0) = 0 THEN 0 ELSE b.spsums / b.znums END),
		     main.re_unit_sx_price = (CASE WHEN ISNULL(b.znums,0) = 0 THEN 0 ELSE b.fcalcsums / b.znums END),	     
		     main.re_guest_js_price = (CASE WHEN ISNULL(b.re_count,0) = 0 THEN 0 ELSE b.spsums / b.re_count END),
		     main.re_guest_sx_price = (CASE WHEN ISNULL(b.re_count,0) = 0 THEN 0 ELSE b.fcalcsums / b.re_count END),
		     main.re_relat_rate = (CASE WHEN ISNULL(b.re_count,0) = 0 THEN 0 ELSE (CAST(b.znums AS NUMERIC(18,6))) / b.re_count END),
		     main.re_vip_js_rate = (CASE WHEN ISNULL(b.spsums,0) = 0 THEN 0 ELSE c.spsums / b.spsums END) * 100,
		     main.re_vip_sx_rate = (CASE WHEN ISNULL(b.fcalcsums,0) = 0 THEN 0 ELSE c.fcalcsums / b.fcalcsums END) * 100,    
		     main.re_people_js_rate = (CASE WHEN ISNULL(main.emp_count,0) = 0 THEN 0 ELSE b.spsums / main.emp_count END),
		     main.re_people_sx_rate = (CASE WHEN ISNULL(main.emp_count,0) = 0 THEN 0 ELSE b.fcalcsums / main.emp_count END),
		     main.re_level_js_rate = (CASE WHEN ISNULL(main.st_proportion,0) = 0 THEN 0 ELSE b.spsums / main.st_proportion END),
		     main.re_level_sx_rate = (CASE WHEN ISNULL(main.st_proportion,0) = 0 THEN 0 ELSE b.fcalcsums / main.st_proportion END),
		   
		     main.mb_reach_js_rate = CAST(CAST(FLOOR((CASE WHEN ISNULL(main.mb_sums,0) = 0 THEN 0 ELSE CAST(ISNULL(b.spsums,0) / ISNULL(main.mb_sums,0) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)),
		     main.mb_reach_sx_rate = CAST(CAST(FLOOR((CASE WHEN ISNULL(main.mb_sums,0) = 0 THEN 0 ELSE CAST(ISNULL(b.fcalcsums,0) / ISNULL(main.mb_sums,0) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)),
			 main.sty_jcsums = ISNULL(b.sty_jcsums ,0),

			 main.balance = ISNULL(b.balance ,0),
			 main.waysums = ISNULL(b.waysums ,0),

             main.vip_count = ISNULL(c.vip_count ,0),
             main.backbuy_cnt = ISNULL(c.backbuy_cnt ,0),
             main.backbuy_sums = ISNULL(c.backbuy_sums ,0),
             main.backbuy_rate = CASE WHEN ISNULL(c.vip_count, 0) = 0 THEN 0 ELSE CAST(ISNULL(c.backbuy_cnt , 0) AS DECIMAL(18, 2)) / ISNULL(c.vip_count, -1) END,
             main.backbuy_sums_rate = CASE WHEN ISNULL(b.fcalcsums, 0) = 0 THEN 0 ELSE ISNULL(c.backbuy_sums, 0) / ISNULL(b.fcalcsums, -1) END
FROM #temp_group AS main
INNER JOIN (
	SELECT MAX(d_type) AS d_type,SUM(znums) AS znums,SUM(tb_znums) AS tb_znums,
	      SUM(hb_znums) AS hb_znums,SUM(xpsums) AS xpsums,SUM(tb_xpsums) AS tb_xpsums,
	      SUM(hb_xpsums) AS hb_xpsums,SUM(spsums) AS spsums,SUM(tb_spsums) AS tb_spsums,
	      SUM(hb_spsums) AS hb_spsums,SUM(fcalcsums) AS fcalcsums,SUM(tb_fcalcsums) AS tb_fcalcsums,
	      SUM(hb_fcalcsums) AS hb_fcalcsums,SUM(re_count) AS re_count,SUM(tb_re_count) AS tb_re_count,
	      SUM(hb_re_count) AS hb_re_count,SUM(sty_jcsums) AS sty_jcsums,SUM(balance) AS balance,SUM(waysums) AS waysums
	FROM " + tempTable + @"
) AS b ON 1 = 1
INNER JOIN (
	SELECT MAX(d_type) AS d_type,SUM(znums) AS znums,SUM(tb_znums) AS tb_znums,
	      SUM(hb_znums) AS hb_znums,SUM(xpsums) AS xpsums,SUM(tb_xpsums) AS tb_xpsums,
	      SUM(hb_xpsums) AS hb_xpsums,SUM(spsums) AS spsums,SUM(tb_spsums) AS tb_spsums,
	      SUM(hb_spsums) AS hb_spsums,SUM(fcalcsums) AS fcalcsums,SUM(tb_fcalcsums) AS tb_fcalcsums,
	      SUM(hb_fcalcsums) AS hb_fcalcsums,SUM(re_count) AS re_count,SUM(tb_re_count) AS tb_re_count,
	      SUM(hb_re_count) AS hb_re_count,SUM(sty_jcsums) AS sty_jcsums,SUM(vip_count) AS vip_count,SUM(backbuy_cnt) AS backbuy_cnt,SUM(backbuy_sums) AS backbuy_sums
	FROM " + tempTable + @"
	WHERE d_type = '会员'
) AS c ON 1 = 1");

            //实销
            if (p.Get("filter_price").Value == "实销")
            {
                // For "实销", every amount-based output column is taken from the fcalcsums variants.
                // With byviewcost, gross_rate is (sales - cost) / sales * 100, so 1000 of sales
                // against 600 of cost gives 40, and 0 when sales are 0.
                sb_sqlparams.AppendLine(@"
SELECT znums,
       fcalcsums AS sums,
       tb_fcalcsums AS tb_sums,
       hb_fcalcsums AS hb_sums,
" + (userItem.GetBoolean("byviewcost") ? "(CASE WHEN ISNULL(fcalcsums, 0) = 0 THEN 0 ELSE (ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(fcalcsums, 0) END) * 100 AS gross_rate" : "null gross_rate") + @" ,
" + (userItem.GetBoolean("byviewcost") ? "ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums" : "null gross_sums") + @" ,
" + (userItem.GetBoolean("byviewcost") ? "ISNULL(sty_jcsums, 0) AS jcsums" : "null jcsums") + @" ,
       tb_nums_rate,
       hb_nums_rate,
       mb_sums,
       mb_reach_sx_rate AS mb_reach_rate,
       tb_sums_sx_rate AS tb_sums_rate,
       hb_sums_sx_rate AS hb_sums_rate,
       re_count,
       re_avg_sx_dis AS re_avg_dis,
       re_unit_sx_price AS re_unit_price,
       re_guest_sx_price AS re_guest_price,
       re_relat_rate,
       re_vip_sx_rate AS re_vip_rate,
       re_people_sx_rate AS re_people_rate,
       re_level_sx_rate AS re_level_rate,
       emp_count,
       st_proportion,
       balance,
       waysums,
       vip_count,
       backbuy_cnt,
       backbuy_sums,
       backbuy_rate,
       backbuy_sums_rate
FROM #temp_group AS a");
            }
            else
            {
                // Any other filter_price value uses the spsums (settlement) variants, with the
                // same cost gating and the same zero-sales guard on gross_rate.
                sb_sqlparams.AppendLine(@"
SELECT znums,
       spsums AS sums,
       tb_spsums AS tb_sums,
       hb_spsums AS hb_sums,
" + (userItem.GetBoolean("byviewcost") ? "(CASE WHEN ISNULL(spsums, 0) = 0 THEN 0 ELSE (ISNULL(spsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(spsums, 0) END) * 100 AS gross_rate" : "null gross_rate") + @" ,
" + (userItem.GetBoolean("byviewcost") ? "ISNULL(spsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums" : "null gross_sums") + @" ,
" + (userItem.GetBoolean("byviewcost") ? "ISNULL(sty_jcsums, 0) AS jcsums" : "null jcsums") + @" ,
       tb_nums_rate,
       hb_nums_rate,
       mb_sums,
       mb_reach_js_rate AS mb_reach_rate,
       tb_sums_js_rate AS tb_sums_rate,
       hb_sums_js_rate AS hb_sums_rate,
       re_count,
       re_avg_js_dis AS re_avg_dis,
       re_unit_js_price AS re_unit_price,
       re_guest_js_price AS re_guest_price,
       re_relat_rate,
       re_vip_js_rate AS re_vip_rate,
       re_people_js_rate AS re_people_rate,
       re_level_js_rate AS re_level_rate,
       emp_count,
       st_proportion,
       balance,
       waysums,
       vip_count,
       backbuy_cnt,
       backbuy_sums,
       backbuy_rate,
       backbuy_sums_rate
FROM #temp_group AS a");
            }


            // This drops the named session temp tables from both batches, so a later call on the
            // same connection does not find leftovers. Each creation step also drops its table
            // first.
            sb_sqlparams.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#sty') <> 0 DROP TABLE #sty
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_tb') <> 0 DROP TABLE #temp_tb
IF OBJECT_ID('tempdb..#temp_hb') <> 0 DROP TABLE #temp_hb
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group");



            #endregion

            // The same parameters are passed again because this batch is separate from sb_data's.
            // The target queries reference @begdate and @enddate. QueryItem returns the single
            // #temp_group row shaped by the final SELECT.
            return sb_sqlparams.QueryItem(new
            {
                user_id = p.User_Id,
                begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
            });
        }

        #endregion
    }
}

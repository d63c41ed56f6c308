/*
 * Builds and runs two T-SQL batches for a retail report: one returns a single row of sales totals
 * (quantity, amount, receipt count, cost, gross profit and rate) over a date range, the other
 * returns summed amounts per view_skfs row plus two summary rows. Each method appends statements
 * to a SqlBuilderEntity in a fixed order. First it fills temp tables (#dpt, #sty, #through) that
 * limit depots or styles, then it splices join fragments built in StringBuilders into the
 * aggregate query, and last it drops the temp tables before running the batch with parameters.
 * QuoteSqlText doubles single quotes in user values written straight into the SQL text.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DABiReport
    {
        /// <summary>
        /// Returns one row from #temp_group. Only the join fragments built here, the special-goods
        /// clause and the P1001343 flag change which u_retailsub lines are summed. Note that
        /// p.UserId is overwritten on the shared parameter object as a side effect.
        /// </summary>
        public DbObject GetRetailSubInfo(DbBase db, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, CloudParamEntity p)
        {
            SqlBuilderEntity sqlBuilder = new SqlBuilderEntity((DbFactory)db, p);
            StringBuilder temp_table_Dpt = new StringBuilder();
            StringBuilder temp_table_Style = new StringBuilder();

            // A zero value from P1001301 is replaced by 100.
            int re_sums = obj_params.GetInt32("P1001301");
            if (re_sums == 0) { re_sums = 100; }
            // When P1001303 is set, retail lines whose clothing belongs to a style with st_wl = 1
            // are excluded. The clause uses alias b, so it only works inside the later query where
            // b is u_retailsub.
            bool remove_special = obj_params.GetBoolean("P1001303");//去除特殊商品
            StringBuilder sql_special = new StringBuilder(); //特殊商品sql
            if (remove_special)
            {
                sql_special.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
            }

            // byemp picks which user-info key becomes p.UserId. The "emp_" prefix makes the
            // power-table suffix different for employee logins: employeid E01 reads
            // power_dptemp_E01 and power_styemp_E01.
            bool byemp = p.Get("byemp").ToBool();
            string temp_user_id = "";
            if (byemp)
            {
                p.UserId = p.UserInfo.GetString("employeid");
                temp_user_id = "emp_" + p.UserId;
            }
            else
            {
                p.UserId = p.UserInfo.GetString("userid");
                temp_user_id = p.UserId;
            }

            // #dpt holds only @depot_id in employee mode or when is_day_date is false. Otherwise
            // it holds every depot the per-user power_dpt table marks with access = 1 and
            // selection = 1.
            if (byemp)
            {
                sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @depot_id");
            }
            else
            {
                if (!p.Get("is_day_date").ToBool())
                {
                    sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @depot_id");
                }
                else
                {
                    sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + temp_user_id + " WHERE access = 1 AND selection = 1;");
                }
            }
            // The depot join always names #dpt, so every branch above must create it.
            temp_table_Dpt.AppendLine(@"INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
            // #sty comes from the caller's temp_style, written verbatim after FROM, or from the
            // per-user power_sty table with access = 1. Either way the styles are then expanded to
            // clothing ids in #temp_cloth.
            if (issty)
            {
                sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
SELECT id INTO #sty FROM " + temp_style);
                sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                // Alias b is u_retailsub in the aggregate query below, so this join keeps only
                // lines whose clothing is in #temp_cloth.
                temp_table_Style.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }
            else
            {
                sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + temp_user_id + " WHERE access = 1;");
                sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id");
                temp_table_Style.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }
            // #temp_re keeps confirmed (sure > 0) retail headers in the date range for the #dpt
            // depots. #temp_brand keeps clothing whose brand is granted to @user_id and carries
            // the style's j_cost. Grouping by member versus non-member gives #temp up to two rows.
            // #temp_group is a single row, keyed by func_id, that receives their sums. The ON 1 =
            // 1 join against an ungrouped aggregate always matches one row, even when #temp is
            // empty, so ISNULL turns missing totals into 0.
            sqlBuilder.AppendLine(@"
---------------------------------------------------------------------------
/*计算数量、金额、笔数*/
---------------------------------------------------------------------------
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
CREATE TABLE #temp
(
	znums INT,
	spsums NUMERIC(18,6),
	fcalcsums NUMERIC(18,6),	
	re_count INT,
	sty_jcsums NUMERIC(18,6),			--款式成本金额
)

IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
SELECT a.id,a.vipuser_id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + temp_table_Dpt + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate

--品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT c.id AS clothing_id,b.j_cost AS sty_j_cost
INTO #temp_brand
FROM dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id
INNER JOIN dbo.b_clothing AS c ON b.id = c.style_id
WHERE [user_id] = @user_id

--更新数量和金额
INSERT INTO #temp(re_count,znums,spsums,fcalcsums,sty_jcsums)
SELECT COUNT(DISTINCT a.id) AS re_count,SUM(b.nums) AS znums,
       SUM(b.s_price * b.nums) AS spsums,
	   SUM(b.fcalcsums) AS fcalcsums,
	   SUM(brand.sty_j_cost * b.nums) AS sty_jcsums
FROM #temp_re AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + temp_table_Style + @"
WHERE 1 = 1 " + sql_special +@"
" + ((obj_params.GetBoolean("P1001343")) ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)

---------------------------------------------------------------------------
/*计算数量、金额、笔数*/
---------------------------------------------------------------------------

IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
CREATE TABLE #temp_group
(
	id VARCHAR(100),
	znums INT,							--销售数量
	spsums NUMERIC(18,6),				--结算金额
	fcalcsums NUMERIC(18,6),			--实销金额
	re_count INT,						--销售笔数
	sty_jcsums NUMERIC(18,6),			--实销金额
)

INSERT INTO #temp_group(id)
SELECT dbo.func_id()

UPDATE main SET main.znums = ISNULL(b.znums ,0),
		     main.spsums = ISNULL(b.spsums ,0),
		     main.fcalcsums = ISNULL(b.fcalcsums ,0),
		     main.re_count = ISNULL(b.re_count ,0),  
			 main.sty_jcsums = ISNULL(b.sty_jcsums ,0)
FROM #temp_group AS main
INNER JOIN (
	SELECT SUM(znums) AS znums,SUM(spsums) AS spsums,SUM(fcalcsums) AS fcalcsums,SUM(re_count) AS re_count,SUM(sty_jcsums) AS sty_jcsums
	FROM #temp
) AS b ON 1 = 1");
            // Only the sums column depends on filter_price: "实销" uses fcalcsums, anything else
            // uses spsums. Gross profit and rate always come from fcalcsums minus cost, and zero
            // fcalcsums gives a rate of 0 instead of a division by zero. Example: fcalcsums 200
            // and sty_jcsums 150 give gross_sums 50 and gross_rate 25.
            if (p.Get("filter_price").Value == "实销")
            {
                sqlBuilder.AppendLine(@"
SELECT znums,
       fcalcsums AS sums,
	   (CASE WHEN ISNULL(fcalcsums, 0) = 0 THEN 0 ELSE (ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(fcalcsums, 0) END) * 100 AS gross_rate,
	   ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums,
	   ISNULL(sty_jcsums, 0) AS jcsums,
       re_count
FROM #temp_group AS a");
            }
            else
            {
                sqlBuilder.AppendLine(@"
SELECT znums,
       spsums AS sums,
	   (CASE WHEN ISNULL(fcalcsums, 0) = 0 THEN 0 ELSE (ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(fcalcsums, 0) END) * 100 AS gross_rate,
	   ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums,
	   ISNULL(sty_jcsums, 0) AS jcsums,
       re_count
FROM #temp_group AS a");
            }
            // These drops run after the final SELECT, so the result set is already produced and a
            // later batch on the same connection can recreate the tables.
            sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group");
            // QueryItem returns a single object. user_id is system_user_id in employee mode,
            // otherwise p.User_Id. The dates keep only their first ten characters, so a value
            // starting "yyyy-MM-dd" becomes that day at 00:00:00:000 or 23:59:59:888. A string
            // shorter than ten characters makes Substring throw.
            return sqlBuilder.QueryItem(new {
                Depot_Id = p.Depot_Id,
                user_id = byemp ? p.UserInfo.GetString("system_user_id") : p.User_Id,
                depot_id = p.Get("depot_id").Value,
                begdate = p.Get("filter_begdate").Value.ToString().Substring(0,10) + " 00:00:00:000",
                enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
            });
        }
        /// <summary>
        /// Returns one row per fromtype/name with its summed amount. Depots are limited by the
        /// caller's temp_dpt, written verbatim into the join, or by #dpt built from the userid
        /// power table with access = 1 only. Optional #through joins narrow the result further.
        /// </summary>
        public DbArray GetRetailSkfsInfo(DbBase db, string temp_dpt, string temp_style, bool isdpt, bool issty, CloudParamEntity p)
        {
            SqlBuilderEntity sqlBuilder = new SqlBuilderEntity((DbFactory)db, p);
            StringBuilder temp_table_Dpt = new StringBuilder();
            if (isdpt)
            {
                temp_table_Dpt.AppendLine(@"INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
            }
            else
            {
                sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                temp_table_Dpt.AppendLine(@"INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
            }
            
            // _filter is only read in the non-ranking branch, where filter_data is treated as a
            // single object.
            DbObject _filter = p.Get("filter_data").AsDbObject;

            // For the ranking report, filter_data is parsed as an array of drill-down levels.
            // filter_group names the level being viewed, and the earlier levels supply area,
            // province or depot values. When a level is repeated, the last entry wins. A level
            // that is absent leaves its value empty, so the WHERE compares against an empty
            // string.
            if (p.Get("filter_report_menu_name").Value == "销售排名")
            {
                if (p.Get("filter_group").Value == "店铺省份")
                {
                    string st_area = "";
                    DbArray filters = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject obj in filters)
                    {
                        if (obj.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_area");
                        }
                    }
                    // Viewing provinces limits depots to the chosen area.
                    sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = '" + QuoteSqlText(st_area) + "'");
                    temp_table_Dpt.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
                }
                if (p.Get("filter_group").Value == "店铺")
                {
                    string st_area = "";
                    string st_province = "";
                    DbArray filters = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject obj in filters)
                    {
                        if (obj.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_area");
                        }
                        if (obj.GetString("filter_group") == "店铺省份")
                        {
                            st_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_province");
                        }
                    }
                    // Viewing depots limits them to the chosen area and province together.
                    sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = '" + QuoteSqlText(st_area) + "' AND a.st_province = '" + QuoteSqlText(st_province) + "'");
                    temp_table_Dpt.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
                }
                if (p.Get("filter_group").Value == "明细")
                {
                    string st_area = "";
                    string st_province = "";
                    string depot_id = "";
                    DbArray filters = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject obj in filters)
                    {
                        if (obj.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_area");
                        }
                        if (obj.GetString("filter_group") == "店铺省份")
                        {
                            st_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_province");
                        }
                        if (obj.GetString("filter_group") == "店铺")
                        {
                            depot_id = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("depot_id");
                        }
                    }
                    // Viewing detail limits to one depot, which must also match the chosen area
                    // and province.
                    sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = '" + QuoteSqlText(st_area) + "' AND a.st_province = '" + QuoteSqlText(st_province) + "' AND a.id = '" + QuoteSqlText(depot_id) + "'");
                    temp_table_Dpt.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
                }
            }
            else
            {
                // Outside the ranking report, a single filter object narrows by one depot, by
                // depot type, or by creator.
                if (p.Get("filter_group").Value == "店铺")
                {
                    sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.id = '" + QuoteSqlText(_filter.GetString("depot_id")) + "'");
                    temp_table_Dpt.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
                }
                if (p.Get("filter_group").Value == "店铺类别")
                {
                    sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.d_type = '" + QuoteSqlText(_filter.GetString("d_type")) + "'");
                    temp_table_Dpt.AppendLine(@"INNER JOIN #through AS th ON a.depot_id = th.id");
                }
                if (p.Get("filter_group").Value == "制单人")
                {
                    // #through holds one literal cr_user/cr_name pair. The join compares them with
                    // ISNULL, so an empty code and name match rows whose creator columns are NULL.
                    sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT '" + QuoteSqlText(_filter.GetString("code")) + "' AS cr_user,'" + QuoteSqlText(_filter.GetString("name")) + "' AS cr_name INTO #through ");
                    temp_table_Dpt.AppendLine(@"INNER JOIN #through AS th ON ISNULL(a.cr_user,'') = th.cr_user AND ISNULL(a.cr_name,'') = th.cr_name");
                }
            }

            // String.Format puts the depot and #through joins into {0}. #temp_main sums amounts
            // per view_skfs id and drops ids whose total is 0. #temp_merge then gets those rows, a
            // '实际收入金额' total over rows with byfcalc = 1, and a fixed zero '费用金额' row. If no row
            // has byfcalc = 1, SUM yields NULL, so the income row's sums is NULL.
            sqlBuilder.AppendLine(String.Format(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT 'skfs' AS fromtype,c.id,MAX(c.showorder) AS showorder,MAX(c.lookid) AS lookid,
       MAX(c.name) AS name,MAX(CAST(c.byfcalc AS INT)) AS byfcalc,SUM(b.sums) AS sums
INTO #temp_main
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailskfs AS b ON a.id = b.code
INNER JOIN dbo.view_skfs AS c ON b.skfs_id = c.id
{0}
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
GROUP BY c.id
HAVING SUM(b.sums) != 0
ORDER BY MAX(c.showorder),MAX(c.lookid),MAX(c.name)

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
CREATE TABLE #temp_merge
(
   fromtype VARCHAR(100),
   name VARCHAR(500),
   sums NUMERIC(18,6)
)

INSERT INTO #temp_merge(fromtype,name,sums)
SELECT fromtype,name,sums
FROM #temp_main AS a

INSERT INTO #temp_merge(fromtype,name,sums)
SELECT 'sums' AS fromtype,'实际收入金额' AS name,SUM(sums) AS sums
FROM #temp_main AS a
WHERE a.byfcalc = 1

INSERT INTO #temp_merge(fromtype,name,sums)
SELECT 'sums' AS fromtype,'费用金额' AS name,0 AS sums

SELECT fromtype,name,sums
FROM #temp_merge AS a", temp_table_Dpt));

            // #dpt is only created in one branch, and #through only for some filter groups, so
            // each drop is guarded by OBJECT_ID.
            sqlBuilder.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through");
            // Query returns every row of the last SELECT. Only the two dates are bound as
            // parameters; all filter values were already inlined as quoted literals.
            return sqlBuilder.Query(new
            {
                begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
            });
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its quoted T-SQL literal, for
        /// example a'b becomes a''b. A null value becomes an empty string.
        /// </summary>
        private static string QuoteSqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
    }
}

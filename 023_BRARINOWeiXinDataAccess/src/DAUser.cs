/*
 * Builds and runs SQL for user power assignment, store/depot pick lists, style lookups, barcode
 * print lists, and the style and detail rows of several document types. Every method takes a
 * database object from the caller, so nothing is shared between calls except database state.
 * GetSelectInfo and SaveSelectInfo work on the same power table and read the same selection column
 * and search syntax: one lists rows and the other changes their selection. CreateTempTable must
 * run before GetStyle2, which reads the table name that CreateTempTable returns. The MERGE methods
 * copy the styles chosen through CloudParamEntity.GetStyle into a document's style table. The
 * Update…SubBy… methods cut document quantities down to the stock on hand.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// Has no fields, so every method acts only through the db argument it receives, and the class
    /// opens no transaction of its own.
    /// </summary>
    public class DAUser
    {
        public void AppleyPower(DbBase db, string user_id, string userid, string master_name, string power_name, int utype)
        {
            // Two separate Execute calls run in this order: first the user data table procedure
            // with all four values, then the power data procedure with only userid and power_name.
            db.Execute(@"exec proc_update_userdatatable @user_id,@userid,@master_name,@power_name;",
                new
                {
                    user_id = user_id,
                    userid = userid,
                    master_name = master_name,
                    power_name = power_name
                });

            db.Execute(@"[proc_update_user_powerdata] @userid,@power_name;",
                new
                {
                    userid = userid,
                    power_name = power_name
                });
        }

        /// <summary>
        /// 挂店员时，权限另外控制，用不一样的过程
        /// </summary>
        /// <param name="db"></param>
        /// <param name="user_id"></param>
        /// <param name="userid"></param>
        /// <param name="master_name"></param>
        /// <param name="power_name"></param>
        /// <param name="utype"></param>
        public void AppleyPowerByEmp(DbBase db, string user_id, string userid, string master_name, string power_name, int utype)
        {
            // Same first step as AppleyPower, so both paths update the user data table the same
            // way.
            db.Execute(@"exec proc_update_userdatatable @user_id,@userid,@master_name,@power_name;",
                new
                {
                    user_id = user_id,
                    userid = userid,
                    master_name = master_name,
                    power_name = power_name
                });

            // This is where the two paths differ: this procedure also receives user_id, while
            // AppleyPower's second procedure gets only userid and power_name.
            db.Execute(@"[proc_update_user_emp_powerdata] @user_id,@userid,@power_name;",
                new
                {
                    user_id = user_id,
                    userid = userid,
                    power_name = power_name
                });
        }

        /// <summary>
        /// 获取选择店铺（查询）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="powertable"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable GetSelectInfo(DbBase db, DbPageTable pt, string powertable, CloudParamEntity p)
        {
            // The SQL is put together in pieces. A branch below writes one SELECT … INTO
            // #temp_main, and the AND clauses appended afterwards (show_all, search) attach to
            // that SELECT's WHERE. The fixed trailer then copies the rows into the result table,
            // so these pieces must stay in this order.
            SqlBuilderEntity sb = new SqlBuilderEntity(db, p);

            // The exact d_type text picks one of four depot modes. Any other value, including an
            // empty one, falls through to the plain power-table list at the end.
            if (p.Get("d_type").Value == "选择店铺")
            {
                // Ids are cast to VARCHAR(100), check comes from a.selection, and allcheck starts
                // at 1 for later correction. The inner join to b_depot drops power-table rows that
                // have no matching depot.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT CAST(a.id AS VARCHAR(100)) AS id,a.name_id,a.name,a.helpid,
       a.selection AS [check],CAST(1 AS BIT) AS allcheck,
       CAST(b.merchant_id AS VARCHAR(100)) AS merchant_id,
       CAST(b.parentid AS VARCHAR(100)) AS parentid
INTO #temp_main
FROM " + powertable + @" AS a
INNER JOIN b_depot AS b ON a.id = b.id
WHERE a.access = 1");

                // The current depot id used by this clause reaches the SQL as @cur_depot_id,
                // supplied when the builder executes. TOP 1 takes that depot's merchant_id.
                int system_menu_id = p.Get("system_menu_id").ToInt32();
                if (system_menu_id == 1000301)
                {
                    //开总部调拨查询报表，店铺不能跨机构
                    sb.AppendLine(@"AND b.merchant_id = (SELECT TOP 1 merchant_id FROM b_depot AS t1 WHERE t1.id = @cur_depot_id)");
                }

                // bystore is checked first, so when both flags are true only d_type 0 and 1 are
                // kept and bydepot is ignored.
                if (p.Get("bystore").ToBool())
                {
                    sb.AppendLine(@"AND b.d_type IN (0, 1)");
                }
                else if (p.Get("bydepot").ToBool())
                {
                    sb.AppendLine(@"AND b.d_type NOT IN (0, 1, 80, 81, 90, 91)");
                }
            }
            else if (p.Get("d_type").Value == "选择退货仓")
            {
                // Keeps depots of d_type 0 or 1 outright. Depots of d_type 10, 80, 81, 90 or 91
                // are kept only when they share a parentid with the current depot (@cur_depot_id).
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT CAST(a.id AS VARCHAR(100)) AS id,a.name_id,a.name,a.helpid,
       a.selection AS [check],CAST(1 AS BIT) AS allcheck,
       CAST(b.merchant_id AS VARCHAR(100)) AS merchant_id,
       CAST(b.parentid AS VARCHAR(100)) AS parentid
INTO #temp_main
FROM " + powertable + @" AS a
INNER JOIN b_depot AS b ON a.id = b.id
WHERE a.access = 1
AND (b.d_type IN (0, 1) OR 
 --控制不能跨机构
(EXISTS(SELECT TOP 1 1 FROM dbo.b_depot t1 WHERE t1.id = @cur_depot_id
		AND t1.parentid = b.parentid) AND b.d_type IN (10,80,81,90,91)))");
            }
            else if (p.Get("d_type").Value == "选发货地")
            {
                // Same SQL and filter as the 选择退货仓 branch above, so a change to one mode's rule
                // must be made in both places.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT CAST(a.id AS VARCHAR(100)) AS id,a.name_id,a.name,a.helpid,
       a.selection AS [check],CAST(1 AS BIT) AS allcheck,
       CAST(b.merchant_id AS VARCHAR(100)) AS merchant_id,
       CAST(b.parentid AS VARCHAR(100)) AS parentid
INTO #temp_main
FROM " + powertable + @" AS a
INNER JOIN b_depot AS b ON a.id = b.id
WHERE a.access = 1
AND (b.d_type IN (0, 1) OR 
 --控制不能跨机构
(EXISTS(SELECT TOP 1 1 FROM dbo.b_depot t1 WHERE t1.id = @cur_depot_id
		AND t1.parentid = b.parentid) AND b.d_type IN (10,80,81,90,91)))");
            }
            else if (p.Get("d_type").Value == "选收货地")
            {
                // Same base query as 选择店铺, with the same merchant restriction for menu 1000301,
                // but without the bystore/bydepot d_type filters.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT CAST(a.id AS VARCHAR(100)) AS id,a.name_id,a.name,a.helpid,
       a.selection AS [check],CAST(1 AS BIT) AS allcheck,
       CAST(b.merchant_id AS VARCHAR(100)) AS merchant_id,
       CAST(b.parentid AS VARCHAR(100)) AS parentid
INTO #temp_main
FROM " + powertable + @" AS a
INNER JOIN b_depot AS b ON a.id = b.id
WHERE a.access = 1");

                int system_menu_id = p.Get("system_menu_id").ToInt32();
                if (system_menu_id == 1000301)
                {
                    //开总部调拨查询报表，店铺不能跨机构
                    sb.AppendLine(@"AND b.merchant_id = (SELECT TOP 1 merchant_id FROM b_depot AS t1 WHERE t1.id = @cur_depot_id)");
                }
            }
            //勾选所有的
            else
            {
                // No join to b_depot here, so the result has no merchant_id or parentid columns
                // and lists every accessible power-table row.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT CAST(a.id AS VARCHAR(100)) AS id,a.name_id,a.name,a.helpid,
       a.selection AS [check],CAST(1 AS BIT) AS allcheck
INTO #temp_main
FROM " + powertable + @" AS a
WHERE a.access = 1");
            }

            // When show_all is true, only rows whose selection is 1 stay in the list.
            if (p.Get("show_all").ToBool())
            {
                sb.AppendLine("AND a.selection = 1");
            }

            //模糊查询，以#开头为完全匹配   以#结尾为前置匹配   其余均为模糊匹配
            string search = p.Get("search").Value.Trim();
            // Search clauses are added only when the trimmed search text is non-empty. A blank
            // search leaves the list unfiltered, and search_value is then passed as an empty
            // string.
            if (!string.IsNullOrWhiteSpace("search") && search != "")
            {
                // Search rules as the code applies them. "#abc#" matches name_id, name or helpid
                // equal to "abc". "#abc" matches values starting with "abc". "abc#" matches values
                // ending with "abc". Anything else matches values containing "abc". A search of
                // just "#" is treated as a prefix match on the empty text.
                if (p.Get("search").Value.ToString().StartsWith("#") && p.Get("search").Value.ToString().EndsWith("#") && search.Length > 1)
                {
                    // Strips the leading and trailing #, so "#abc#" becomes "abc" before the
                    // exact-match clause is added.
                    search = search.Substring(1);
                    search = search.Substring(0, search.Length - 1);

                    sb.AppendLine("AND (a.name_id = @search_value OR a.name = @search_value OR a.helpid = @search_value)");
                }
                else if (p.Get("search").Value.ToString().StartsWith("#"))
                {
                    // Only the leading # is removed, for example "#ab" becomes "ab" and the clause
                    // matches values beginning with "ab".
                    search = search.Substring(1);
                    sb.AppendLine("AND (a.name_id LIKE @search_value + '%' OR a.name LIKE @search_value + '%' OR a.helpid LIKE @search_value + '%')");
                }
                else if (p.Get("search").Value.ToString().EndsWith("#"))
                {
                    // Only the trailing # is removed, for example "ab#" becomes "ab" and the
                    // clause matches values ending in "ab".
                    search = search.Substring(0, search.Length - 1);
                    sb.AppendLine("AND (a.name_id LIKE '%' + @search_value OR a.name LIKE '%' + @search_value OR a.helpid LIKE '%' + @search_value)");
                }
                else
                {
                    sb.AppendLine("AND (a.name_id LIKE '%' + @search_value + '%' OR a.name LIKE '%' + @search_value + '%' OR a.helpid LIKE '%' + @search_value + '%')");
                }
            }

            // @allcheck becomes 0 only if some kept row has check 0. Otherwise it stays NULL and
            // ISNULL turns it into 1. For example, checks 1,0,1 give allcheck 0 on every row, and
            // checks 1,1 give 1. Each row then tells the page whether everything shown is
            // selected.
            sb.AppendLine(@"
DECLARE @allcheck BIT
SELECT @allcheck = 0
FROM #temp_main AS a
WHERE a.[check] = 0

UPDATE #temp_main SET allcheck = ISNULL(@allcheck, 1)

SELECT a.*
INTO @@temptable
FROM #temp_main AS a");

            // search is the stripped text, not the raw parameter. cur_depot_id is always supplied
            // even in modes whose SQL does not use it.
            sb.Execute(new { search_value = search, cur_depot_id = p.Depot_Id });
            // TableName is read only after Execute, and the page query below reads the result
            // table under this name.
            string tableName = sb.TableName;

            StringBuilder sql = new StringBuilder();
            // The page query only selects from the result table. All filtering has already
            // happened while that table was filled.
            sql.AppendLine("SELECT * FROM " + tableName + " AS a");

            pt.Sql = sql.ToString();
            // name_id,name is given as the page key for the paged query.
            pt.PrimaryKey = "name_id,name";

            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// 保存选择的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powertable"></param>
        /// <param name="p"></param>
        public void SaveSelectInfo(DbPower db, string powertable, CloudParamEntity p)
        {
            // The chk_type value picks the statement. "all" and "no_all" set selection for many
            // rows, and "check" flips one row. Any other chk_type leaves the command text empty
            // before it is executed.
            StringBuilder strSql = new StringBuilder();
            string search = null;
            // Sets selection to 1 on every accessible row, narrowed by the same # search rules
            // that GetSelectInfo uses, so selecting all after a search only touches the rows that
            // search lists.
            if (p.Get("chk_type").Value == "all")//全选
            {
                strSql.AppendLine(@"UPDATE a SET selection = 1 FROM " + powertable + @" AS a WHERE access = 1");

                // Unlike GetSelectInfo, the search text is not trimmed here, so the # tests and
                // the stripped value work on the raw parameter.
                search = p.Get("search").Value;
                if (search != "")
                {
                    if (p.Get("search").Value.ToString().StartsWith("#") && p.Get("search").Value.ToString().EndsWith("#") && search.Length > 1)
                    {
                        search = search.Substring(1);
                        search = search.Substring(0, search.Length - 1);

                        strSql.AppendLine("AND (a.name_id = @search_value OR a.name = @search_value OR a.helpid = @search_value)");
                    }
                    else if (p.Get("search").Value.ToString().StartsWith("#"))
                    {
                        search = search.Substring(1);
                        strSql.AppendLine("AND (a.name_id LIKE @search_value + '%' OR a.name LIKE @search_value + '%' OR a.helpid LIKE @search_value + '%')");
                    }
                    else if (p.Get("search").Value.ToString().EndsWith("#"))
                    {
                        search = search.Substring(0, search.Length - 1);
                        strSql.AppendLine("AND (a.name_id LIKE '%' + @search_value OR a.name LIKE '%' + @search_value OR a.helpid LIKE '%' + @search_value)");
                    }
                    else
                    {
                        strSql.AppendLine("AND (a.name_id LIKE '%' + @search_value + '%' OR a.name LIKE '%' + @search_value + '%' OR a.helpid LIKE '%' + @search_value + '%')");
                    }
                }
            }
            else if (p.Get("chk_type").Value == "no_all")//全部不选
            {
                // Mirror of the "all" branch that clears selection instead, with the same search
                // narrowing and # handling.
                strSql.AppendLine(@"UPDATE a SET selection = 0 FROM " + powertable + @" AS a WHERE access = 1");

                search = p.Get("search").Value;
                if (search != "")
                {
                    if (p.Get("search").Value.ToString().StartsWith("#") && p.Get("search").Value.ToString().EndsWith("#") && search.Length > 1)
                    {
                        search = search.Substring(1);
                        search = search.Substring(0, search.Length - 1);

                        strSql.AppendLine("AND (a.name_id = @search_value OR a.name = @search_value OR a.helpid = @search_value)");
                    }
                    else if (p.Get("search").Value.ToString().StartsWith("#"))
                    {
                        search = search.Substring(1);
                        strSql.AppendLine("AND (a.name_id LIKE @search_value + '%' OR a.name LIKE @search_value + '%' OR a.helpid LIKE @search_value + '%')");
                    }
                    else if (p.Get("search").Value.ToString().EndsWith("#"))
                    {
                        search = search.Substring(0, search.Length - 1);
                        strSql.AppendLine("AND (a.name_id LIKE '%' + @search_value OR a.name LIKE '%' + @search_value OR a.helpid LIKE '%' + @search_value)");
                    }
                    else
                    {
                        strSql.AppendLine("AND (a.name_id LIKE '%' + @search_value + '%' OR a.name LIKE '%' + @search_value + '%' OR a.helpid LIKE '%' + @search_value + '%')");
                    }
                }
            }
            else if (p.Get("chk_type").Value == "check")//单选
            {
                // Toggles one row by id: selection 1 becomes 0, while 0, NULL or any other value
                // becomes 1. For example, 2 becomes 1. search stays null here, so search_value is
                // sent as null.
                strSql.AppendLine("UPDATE a SET selection = CASE WHEN ISNULL(selection,0) = 1 THEN 0 ELSE 1 END FROM " + powertable + @" AS a WHERE a.id = @id;");
            }

            // Both parameters are always passed. id is only used by the "check" statement, and
            // search_value only by the bulk statements that have a search clause.
            db.Execute(strSql.ToString(), new
            {
                id = p.Get("id").Value,
                search_value = search
            });
        }

        /// <summary>
        /// 根据货号或助记码查询款式信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style"></param>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public DataTable GetStyleCode(DbBase db, string style, string user_id)
        {
            StringBuilder strSql = new StringBuilder();

            // Matches styleid or helpid exactly, not by pattern. More than one row can come back
            // if one code is both a styleid and another style's helpid.
            strSql.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,styleid
FROM dbo.b_style AS a
WHERE (a.styleid = @style OR a.helpid = @style)");
            return db.QueryTable(strSql.ToString(), new { style = style, user_id = user_id });
        }

        /// <summary>
        /// 列表显示款式库列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable QueryStyleItem(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);

            // Lists active styles (states = 1) whose brand looksub row has code '1000'. A style is
            // kept when styleid, s_name or helpid contains the filter text. An empty filter gives
            // '%%', which matches every non-null value.
            sb.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,
       a.styleid,
       a.helpid,
       a.s_name,
       a.x_price,
       a.image_url,
	   b.name AS st_brand,
       a.st_year,
       a.st_month,
       a.st_dl,
       a.st_xl
FROM dbo.b_style AS a (nolock)
INNER JOIN dbo.b_looksub AS b (nolock) ON a.brand_id = b.id
WHERE b.code = '1000' 
AND a.states = 1
AND 
(     
       styleid LIKE '%'+ @filter_style +'%'
    OR s_name LIKE '%'+ @filter_style +'%'
    OR helpid LIKE '%'+ @filter_style +'%'
)");

            pt.Sql = sb.ToSql();
            pt.PrimaryKey = "styleid";

            // The filter text comes from the "value" parameter and goes in as a SQL parameter, so
            // % or _ typed by the user still act as LIKE wildcards.
            return db.PageQuery(pt, new
            {
                filter_style = p.Get("value").Value
            });
        }

        /// <summary>
        /// 根据款式从款式颜色与尺码表中获取是否有颜色、尺码关系
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public bool existsStyleColorAndSize(DbBase db, string style_id)
        {
            // Returns true when at least one b_clothing row references the style, meaning a
            // colour/size combination exists for it.
            return db.ExistsSql("SELECT TOP 1 CAST(id AS VARCHAR(50)) AS id FROM dbo.b_clothing WHERE style_id = @style_id;",
                new { style_id = style_id });
        }

        /// <summary>
        /// 取数权限 -- 是否存在数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj"></param>
        /// <param name="code">条码</param>
        /// <returns></returns>
        public bool ExistsItem(DbBase db, DbObject obj, string code)
        {
            // Checks whether the (code, clothing_id) pair already has a u_tmtake row, so a caller
            // can choose between edit and insert.
            string strSql = "select top 1 1 from u_tmtake where code=@code and clothing_id=@clothing_id";
            return db.ExistsSql(strSql, new { code = code, clothing_id = obj.GetString("clothing_id") });
        }

        /// <summary>
        /// 取数权限 -- 更新操作 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj"></param>
        /// <param name="code">条码</param>
        public void edit(DbBase db, DbObject obj, string code)
        {
            // Reads the planned quantity (nums) and the amount already taken (d_nums) for the same
            // pair that ExistsItem checks.
            DbObject obj2 = db.QueryItem("select nums,d_nums from u_tmtake where code=@code and clothing_id=@clothing_id",
                new
                {
                    code = code,
                    clothing_id = obj.GetString("clothing_id")
                });

            bool input_nums_out_args = obj.GetBoolean("input_nums_out_args");
            //限制条码输入的数量不能超过数据库表中的计划数量
            if (input_nums_out_args)
            {
                // The check runs only when input_nums_out_args is true. It rejects input that
                // would pass the plan: with nums 10 and d_nums 7, an input of 4 gives 11 > 10 and
                // throws, while an input of 3 gives exactly 10 and passes.
                if (obj2.GetInt32("nums") < (obj2.GetInt32("d_nums") + obj.GetInt32("input_nums")))
                {
                    throw new Exception("数量超出，不允许此操作");
                }
            }

            // The new d_nums is the value read above plus input_nums. mk_date and mk_name record
            // who made the change and when, and the row is found by the same code and clothing_id
            // pair.
            db.Update(
                "u_tmtake",
                new
                {
                    d_nums = obj2.GetInt32("d_nums") + obj.GetInt32("input_nums"),
                    mk_date = DateTime.Now,
                    mk_name = obj.GetString("user_name")
                },
                new
                {
                    code = code,
                    clothing_id = obj.GetString("clothing_id")
                });
        }

        /// <summary>
        /// 取数权限 -- 插入方法
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj"></param>
        public void insert(DbBase db, object obj)
        {
            // Writes obj to u_tmtake as it is given, without any quantity check, so limits on the
            // first entry must be applied by the caller.
            db.Insert("u_tmtake", obj);
        }


        public DbArray getValues(DbBase db, object data)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);

            // Selects the print-list ids for one code, tmid and dtype, with a NULL dtype treated
            // as 0. data must carry those three values.
            sb.AppendLine(@"select id from @@dblabel.dbo.tm_formlist(nolock) where code = @code and tmid=@tmid and isnull(dtype,0) = @dtype;");

            return sb.Query(data);
        }

        /// <summary>
        /// 条码打印预览 - 添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);

            // Inserts one row into the tm_formlist table under the @@dblabel prefix. data must
            // supply all eleven parameters named in the VALUES list.
            sb.Sql.AppendLine(@"
INSERT INTO @@dblabel.dbo.tm_formlist(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_name,cr_date,dtype,box_id)
SELECT @id,@menuid,@code,@tmid,@clothingid,@clothing_id,@nums,@cr_name,@cr_date,@dtype,@box_id");

            sb.Execute(data);
        }


        /// <summary>
        /// 条码打印预览 - 删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void del(DbBase db, object data)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);

            // Deletes with the same code, tmid and dtype key that getValues uses, so a row listed
            // there is removed here.
            sb.Sql.AppendLine(@"delete from @@dblabel.dbo.tm_formlist where code = @code and tmid = @tmid and isnull(dtype,0) = @dtype;");

            sb.Execute(data);
        }

        /// <summary>
        /// 根据参数创建临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string CreateTempTable(DbBase db, CloudParamEntity p, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);

            // Copies one active style into a new table. discount starts at 1, s_price starts equal
            // to x_price, and edit_type starts at 0. If the id is missing or the style is
            // inactive, the table is created empty.
            string strSql = @"
SELECT TOP 1 CAST(a.id AS VARCHAR(50)) AS style_id,styleid,s_name,x_price,CONVERT(NUMERIC(18,6), 1.000000) AS discount ,
       x_price AS s_price,j_price,j_cost,comment,0 AS edit_type
INTO @@temptable
FROM dbo.b_style AS a 
WHERE states = 1 AND id = @id";
            sb.Sql.AppendLine(strSql);
            sb.Execute(new { id = id });

            // The name returned here is what GetStyle2 expects as temp_table, so the two calls
            // must run in that order on the same db.
            return sb.TableName;
        }

        /// <summary>
        /// 获取临时表中款式的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_table"></param>
        /// <returns></returns>
        public DbObject GetStyle2(DbBase db, string temp_table)
        {
            // Returns the single row that CreateTempTable copied. temp_table is put into the SQL
            // text as it is, so it must be a name produced by that method.
            return db.QueryItem(@"select * from " + temp_table);
        }

        /// <summary>
        /// 按款式查颜色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DataTable GetColor(DbBase db, string style_id)
        {
            // Lists the style's active colours. showorder is a 1-based sequence sorted by colorid,
            // for example colorids A02, A01 get showorder 2, 1.
            return db.QueryTable(@"SELECT CAST(color_id AS VARCHAR(50)) AS color_id,b.colorid,b.colorname,
    ROW_NUMBER()OVER(ORDER BY b.colorid) AS showorder
FROM dbo.b_stylesubc a,dbo.b_color b
WHERE a.color_id = b.id AND a.style_id = @style_id AND a.states = 1", new { style_id = style_id });
        }

        /// <summary>
        /// 按款式查尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DataTable GetSize(DbBase db, string style_id)
        {
            // Lists the style's active sizes, returning at most 30 rows. showorder numbers them by
            // b_size.showorder, then sizeid.
            return db.QueryTable(@"
SELECT TOP 30 CAST(a.size_id AS VARCHAR(50)) AS size_id,b.sizeid,b.sizename,
	   ROW_NUMBER()OVER(ORDER BY b.showorder,b.sizeid) AS showorder
FROM dbo.b_stylesubs a,dbo.b_size b
WHERE a.size_id = b.id AND a.style_id = @style_id AND a.states = 1;", new { style_id = style_id });
        }

        /// <summary>
        /// 按类型查混合指标
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="d_type"></param>
        /// <returns></returns>
        public DataTable GetFilterLooksub(DbBase db, CloudParamEntity p, int d_type)
        {
            StringBuilder strSql = new StringBuilder();
            // rowno sorts by code first, then puts value_bit = 1 rows ahead of the rest, then uses
            // showorder, lookid and name, giving one running number across all codes returned.
            strSql.AppendLine(@"
SELECT ROW_NUMBER() OVER(ORDER BY code,CASE value_bit WHEN 1 THEN 0 ELSE 1 END,showorder,lookid,name) AS rowno,id,name
FROM dbo.b_looksub  
WHERE states = 1");

            // The code filter is added only when the parameter was sent. Without it, active rows
            // of every code are returned.
            if (p.CheckParameter("code"))
            {
                strSql.AppendLine("AND code = @code");
            }

            // A d_type of 0 adds no filter. For d_type 5, rows whose d_type is NULL, 0 or 5 are
            // kept, so untyped rows are always included.
            if (d_type != 0)
            {
                strSql.AppendLine("AND (ISNULL(d_type, 0) = 0 OR ISNULL(d_type, 0) = @d_type)");
            }

            return db.QueryTable(strSql.ToString(),
                new { code = p.Get("code").Value, d_type = d_type });
        }

        /// <summary>
        /// 检验单据状态是否允许（保存、删除、作废、审核）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="method_name"></param>
        /// <param name="id"></param>
        public void CheckMethodStates(DbBase db, string method_name, string id)
        {
            // method_name is used as the table name, so it must name a document header table that
            // has id, ov_sure, chk_sure and sure columns.
            DbObject itemOBj = db.QueryItem("SELECT * FROM " + method_name + " WHERE id = @id", new { id = id });
            // A missing row is reported first, before any state column is read.
            if (itemOBj.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }

            //结案状态
            if (itemOBj.GetInt32("ov_sure") > 0)
            {
                // ov_sure is checked before the approval flags, so a document that is both closed
                // and approved gets the closed message.
                throw new ResultException("单据已结案，不允许此操作！");
            }

            //审核登账状态
            if (itemOBj.GetInt32("chk_sure") > 0 || itemOBj.GetInt32("sure") > 0)
            {
                // Either chk_sure or sure above 0 blocks the action, with one shared message.
                throw new ResultException("单据已审核登账，不允许此操作！");
            }
        }

        #region 采购订货明细的添加与删除
        /// <summary>
        /// 采购订货ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddIndentSub(DbFactory db, string id, CloudParamEntity p)
        {
            // The text from p.GetStyle(1, "a.id") is placed inside EXISTS(...), so it must be a
            // subquery that can refer to a.id of b_style. WHEN NOT MATCHED inserts only styles not
            // yet on document @id, so repeated calls add no duplicates. New rows get a func_newid
            // id, box 'AV0001', discount 1 and s_price equal to x_price.
            string strSql = string.Format(
@"MERGE u_indentstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));
            // Only @id is sent as a parameter. The style filter is already part of the SQL text.
            db.Execute(strSql, new { id = id });

        }

        //删除指定款
        public void DeleteIndentSub(DbFactory db, string id, CloudParamEntity p)
        {
            // Deletes the document's style rows whose style matches the same GetStyle filter. Only
            // active styles are in the match set, so rows for inactive styles stay on the
            // document.
            string strSql = string.Format(@"
DELETE a
FROM dbo.u_indentstyle AS a
INNER JOIN (
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
) AS bb ON a.code = @id AND a.style_id = bb.id;",
            p.GetStyle(1, "a.id"));
            db.Execute(strSql, new { id = id });


        }

        /// <summary>
        ///  计划单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddPlanSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, writing into u_planstyle with the same defaults and the
            // same protection against duplicates.
            string strSql = string.Format(
@"MERGE u_planstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  生产计划ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddMakeSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_makestyle.
            string strSql = string.Format(
@"MERGE u_makestyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  拣货计划ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddPlanSkedSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_planskedstyle.
            string strSql = string.Format(
@"MERGE u_planskedstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  入仓计划ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddIndepotPlanSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_indepotplanstyle.
            string strSql = string.Format(
@"MERGE u_indepotplanstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  入仓单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddIndepotSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_indepotstyle.
            string strSql = string.Format(
@"MERGE u_indepotstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  出仓计划ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddOutdepotPlanSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_outdepotplanstyle.
            string strSql = string.Format(
@"MERGE u_outdepotplanstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  出仓单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddOutdepotSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_outdepotstyle.
            string strSql = string.Format(
@"MERGE u_outdepotstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  配额单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddQuotaSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_quotastyle.
            string strSql = string.Format(
@"MERGE u_quotastyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  SELLIN单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddSellSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_sellstyle.
            string strSql = string.Format(
@"MERGE u_sellstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }
        /// <summary>
        ///  move计划ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddMovePlanSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_moveplanstyle.
            string strSql = string.Format(
@"MERGE u_moveplanstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }
        /// <summary>
        ///  moveorder单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddMoveSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_movestyle.
            string strSql = string.Format(
@"MERGE u_movestyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }
        /// <summary>
        ///  mselling单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddMSellSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_msellstyle.
            string strSql = string.Format(
@"MERGE u_msellstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }
        /// <summary>
        ///  outindentsq单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddOutindentSqSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_outindentsqstyle.
            string strSql = string.Format(
@"MERGE u_outindentsqstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }
        /// <summary>
        ///  outindentchk单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddOutindentChkSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_outindentchkstyle.
            string strSql = string.Format(
@"MERGE u_outindentchkstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }
        /// <summary>
        ///  outindentset单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddOutindentSetSub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_outindentsetstyle.
            string strSql = string.Format(
@"MERGE u_outindentsetstyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        ///  库存订货单ERP/天猫款式同步
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void AddInventorySub(DbBase db, string id, CloudParamEntity p)
        {
            // Same MERGE as AddIndentSub, targeting u_inventorystyle.
            string strSql = string.Format(
@"MERGE u_inventorystyle AS aa
USING
(
	SELECT a.id,a.j_cost,a.j_price,a.x_price
	FROM dbo.b_style a
    WHERE EXISTS({0}) and a.states = 1
	) AS bb ON aa.code=@id AND aa.style_id=bb.id 
WHEN NOT MATCHED THEN
INSERT(id,code,boxid,style_id,j_cost,x_price,discount,s_price,j_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.id,bb.j_cost,bb.x_price,1,bb.x_price,bb.j_price);"
, p.GetStyle(1, "a.id"));

            db.Execute(strSql, new { id = id });
        }
        #endregion

        #region 天猫指标
        /// <summary>
        /// 天猫客户插入前验证 点货单、入仓、出仓、订货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="menuid"></param>
        /// <param name="tabelname"></param>
        /// <returns></returns>
        public DbArray Getindent(DbBase db, string code, int menuid, string tabelname)
        {
            // tabelname is formatted into the SQL as a table name, and only code is a parameter.
            // Every column of the header rows for that code is returned.
            string strSql = string.Format(@"SELECT * FROM {0}  WHERE code=@code;", tabelname);
            return db.Query(strSql, new { code = code });
        }
        /// <summary>
        /// 天猫客户插入前验证款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="menuid"></param>
        /// <param name="tabelnamesub"></param>
        /// <returns></returns>
        public DbArray Getindentsub(DbBase db, string code, int menuid, string tabelnamesub)
        {
            // Same query shape as Getindent, applied to the detail table named by tabelnamesub.
            string strSql = string.Format(@"SELECT * FROM {0}  WHERE code=@code;", tabelnamesub);
            return db.Query(strSql, new { code = code });
        }
        /// <summary>
        /// 天猫客户插入前获取最大箱号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="menuid"></param>
        /// <param name="tabelname"></param>
        /// <returns></returns>
        public DbObject GetindentBoxid(DbBase db, string code, int menuid, string tabelname)
        {
            // MAX over boxid returns one row whose boxid is NULL when the code has no rows. For
            // text box ids the maximum is by string order, for example 'AV0010' beats 'AV0009'.
            string strSql = string.Format(@"SELECT MAX(boxid) as boxid FROM {0} WHERE code=@code;", tabelname);
            return db.QueryItem(strSql, new { code = code });
        }
        /// <summary>
        /// 配补单查询扎口单款式
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray Getquotadpzk(DbBase db)
        {
            // Returns each distinct (style, sure) pair from confirmed b_quotadp rows. The LEFT
            // JOINs let style_id come back NULL when the clothing or style row is missing.
            string strSql = @"SELECT c.id AS style_id,a.sure FROM b_quotadp a
 LEFT JOIN dbo.b_clothing b ON a.clothing_id=b.id
 LEFT JOIN dbo.b_style c ON b.style_id=c.id
 WHERE a.sure > 0
 GROUP BY c.id,a.sure;";
            return db.Query(strSql);
        }
        /// <summary>
        /// 配补单查询前插入前验证
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="tabelname"></param>
        /// <returns></returns>
        public DbArray Getquotadpdp(DbBase db, string code, string tabelname)
        {
            // Sums dp_nums per style of the replacement clothing (dp_clothing_id). Only confirmed,
            // non-zero rows count, and only when the original clothing_id belongs to a style
            // already on document @code in tabelname. sure is part of the grouping, so one style
            // can appear once per sure value.
            string strSql = string.Format(@"SELECT c.styleid,c.s_name AS style_name,c.id AS style_id,SUM(a.dp_nums) AS nums,isnull(c.j_cost,0) as j_cost,isnull(c.j_price,0) as j_price,isnull(c.x_price,0) as x_price,c.comment,a.sure
            FROM b_quotadpsub a
            LEFT JOIN dbo.b_clothing b ON a.dp_clothing_id=b.id
            LEFT JOIN dbo.b_style c ON b.style_id=c.id
            WHERE ISNULL(a.sure,0)>0 AND a.dp_nums <> 0 AND EXISTS(
            	SELECT * FROM
            	(SELECT a.clothing_id FROM b_quotadp a
            	LEFT JOIN dbo.b_clothing b ON a.clothing_id=b.id
            	LEFT JOIN dbo.b_style c ON b.style_id=c.id
            	WHERE EXISTS(SELECT style_id FROM {0} e WHERE e.code=@code AND e.style_id=c.id))AS clo 
            	WHERE clo.clothing_id=a.clothing_id
            )
            GROUP BY c.styleid,c.s_name,c.x_price,c.id,c.j_cost,c.j_price,c.x_price,c.comment,a.sure;", tabelname);
            return db.Query(strSql, new { code = code });
        }
        /// <summary>
        /// 配补单查询插入款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="style_idzk"></param>
        /// <returns></returns>
        public DbArray Getquotadpsub(DbBase db, string style_id, string style_idzk)
        {
            // The list check wraps both sides in commas after removing quotes and spaces. For
            // example, @style_idzk "'A', 'B'" becomes ",A,B,", and an f.id of A matches because
            // ",A," is found inside it. The repeated sure test has the same effect as a single
            // one.
            string strSql = @"SELECT c.styleid,c.s_name AS style_name,c.id AS style_id,a.dp_nums AS nums,a.dp_clothing_id,a.clothing_id
            FROM b_quotadpsub a
            LEFT JOIN dbo.b_clothing b ON a.dp_clothing_id=b.id
            LEFT JOIN dbo.b_style c ON b.style_id=c.id
            LEFT JOIN dbo.b_clothing e ON a.clothing_id=e.id
            LEFT JOIN dbo.b_style f ON e.style_id=f.id
            WHERE ISNULL(a.sure,0)>0 AND ISNULL(a.sure,0)>0 AND c.id=@style_id AND a.dp_nums <> 0
            AND CHARINDEX(',' + CAST(f.id AS VARCHAR(50)) + ',', ',' + REPLACE(REPLACE(@style_idzk, '''', ''), ' ', '') + ',') > 0
            GROUP BY c.styleid,c.s_name,c.id,a.dp_nums,a.dp_clothing_id,a.clothing_id;";
            return db.Query(strSql, new { style_id = style_id, style_idzk = style_idzk });
        }
        /// <summary>
        /// 获取尺码矩阵数据 款号带需配数量 配补单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="temp_data"></param>
        /// <returns></returns>
        public DbPageTable QueryNoXpfStyleItem(DbBase db, DbPageTable pt, CloudParamEntity p, string temp_data)
        {
            StringBuilder strSql = new StringBuilder();

            // temp_data must be a table with clothing_id and depot_id columns. A style is listed
            // once when any of its clothing rows sits on a depot whose b_style_depot row has
            // by_no_xpf > 0.
            strSql.AppendLine(@"
SELECT d.styleid,d.s_name AS style_name,d.st_year,d.st_month,d.st_dl,d.st_xl 
FROM " + temp_data + @" a ,b_clothing b (NOLOCK),b_style_depot c(NOLOCK),b_style d(NOLOCK)
WHERE a.clothing_id = b.id AND a.depot_id = c.depot_id AND b.style_id = c.style_id
AND c.style_id = d.id 
AND c.by_no_xpf > 0
GROUP BY d.styleid,d.s_name,d.st_year,d.st_month,d.st_dl,d.st_xl");

            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "styleid ASC";
            return db.PageQuery(pt, new { });
        }
        /// <summary>
        /// 获取尺码矩阵数据 款号带需配数量 配补单查询订单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="params"></param>
        /// <returns></returns>
        public DbPageTable QueryLimitNumsStyleItem(DbBase db, DbPageTable pt, string st_province, string st_city, string st_district, string style_id, string group_type, CloudParamEntity @params, string id)
        {
            StringBuilder strSql = new StringBuilder();

            // The inner query sums ordered quantity per customer and style. It counts only
            // confirmed orders of d_type 16 from customers whose first_area is 1 and whose
            // province, city and district match, with NULL treated as ''. Callers must therefore
            // pass '' rather than null for a blank region part.
            strSql.AppendLine(@"
SELECT aa.styleid,aa.style_name,aa.st_year,aa.st_month,aa.st_dl,aa.st_xl,
	   MAX(limit_nums) AS limit_nums,MAX(nums) AS nums
FROM
(
    SELECT a.customer_id,d.styleid,d.s_name AS style_name,d.st_year,d.st_month,d.st_dl,d.st_xl,MAX(d.limit_nums) AS limit_nums,SUM(b.nums) AS nums
    FROM dbo.u_order AS a
    INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.h_customer AS e ON a.customer_id = e.id
    WHERE a.d_type = 16
    AND ISNULL(a.sure, 0) > 0
    AND ISNULL(e.first_area, 0) = 1
	AND ISNULL(e.st_province, '') = @st_province AND ISNULL(e.st_city, '') = @st_city AND ISNULL(e.st_district, '') = @st_district
    " + (group_type == "看图补货" ? "AND c.style_id = @style_id" : "AND EXISTS(SELECT TOP 1 1 FROM dbo.u_ordersub AS t1 WHERE t1.code = @id AND t1.clothing_id = b.clothing_id)") + @"
    GROUP BY a.customer_id,d.styleid,d.s_name,d.st_year,d.st_month,d.st_dl,d.st_xl
) AS aa
GROUP BY aa.styleid,aa.style_name,aa.st_year,aa.st_month,aa.st_dl,aa.st_xl
HAVING MAX(aa.limit_nums) <= MAX(aa.nums)");

            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "styleid ASC";

            // The outer query keeps a style when its highest limit_nums is at most the largest
            // single customer's total. For example, with limit 5 and customer totals 3 and 6, the
            // maximum of 6 keeps the style, while totals 3 and 4 drop it.
            return db.PageQuery(pt, new { id = id, st_province = st_province, st_city = st_city, st_district = st_district, style_id = style_id });
        }
        #endregion

        #region 配货相关
        /// <summary>
        /// 根据配货仓剩余库存数量把大于库存的明细重新赋值
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateMoveSubByPm(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Each line of move @id is capped by p_num stock at the setdepot. If stock is above
            // the line quantity, the quantity is kept. If stock is at or below 0 or has no row,
            // the line gets 0. Otherwise it gets the stock. For example, with nums 10, p_num 4
            // gives 4, p_num 12 gives 10, and a missing stock row gives 0.
            sb.AppendLine(@"MERGE INTO u_movesub AS a
USING
(
	SELECT b.id,CASE WHEN ISNULL(c.p_num,0) > ISNULL(b.nums,0) THEN b.nums 
        WHEN ISNULL(c.p_num,0)<=0 THEN 0 ELSE c.p_num END AS nums
	FROM dbo.u_move a
	INNER JOIN u_movesub b ON a.id = b.code 
	LEFT JOIN b_stock c(nolock) ON a.setdepot_id = c.depot_id AND b.clothing_id = c.clothing_id
	WHERE a.id = @id		
	) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums;

--删除数量为0的明细
DELETE a FROM u_movesub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_movestyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_movesub t1 WHERE t1.code = @id and t1.style_code=a.id)
AND a.code = @id");
            // The deletes must follow the MERGE. First lines brought to 0 are removed, then style
            // rows with no remaining lines, so a style whose every line was capped to 0 disappears
            // too.
            sb.Execute(new { id = id });
        }
        //根据库存数量把大于库存的明细重新赋值
        public void UpdateMoveSubByKm(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Same capping and clean-up as UpdateMoveSubByPm, but measured against k_num instead
            // of p_num.
            sb.AppendLine(@"MERGE INTO u_movesub AS a
USING
(
	SELECT b.id,CASE WHEN ISNULL(c.k_num,0) > ISNULL(b.nums,0) THEN b.nums 
        WHEN ISNULL(c.k_num,0)<=0 THEN 0 ELSE c.k_num END AS nums
	FROM dbo.u_move a
	INNER JOIN u_movesub b ON a.id = b.code 
	LEFT JOIN b_stock c(nolock) ON a.setdepot_id = c.depot_id AND b.clothing_id = c.clothing_id
	WHERE a.id = @id		
	) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums;

--删除数量为0的明细
DELETE a FROM u_movesub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_movestyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_movesub t1 WHERE t1.code = @id and t1.style_code=a.id)
AND a.code = @id");
            sb.Execute(new { id = id });
        }

        /// <summary>
        /// 根据发货仓剩余库存数量把大于库存的明细重新赋值
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateMSellSubByPm(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Same capping and clean-up as UpdateMoveSubByPm, applied to u_msell lines against
            // p_num at the document's setdepot.
            sb.AppendLine(@"MERGE INTO u_msellsub AS a
USING
(
	SELECT b.id,CASE WHEN ISNULL(c.p_num,0) > ISNULL(b.nums,0) THEN b.nums 
        WHEN ISNULL(c.p_num,0)<=0 THEN 0 ELSE c.p_num END AS nums
	FROM dbo.u_msell a
	INNER JOIN u_msellsub b ON a.id = b.code 
	LEFT JOIN b_stock c(nolock) ON a.setdepot_id = c.depot_id AND b.clothing_id = c.clothing_id
	WHERE a.id = @id		
	) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums;

--删除数量为0的明细
DELETE a FROM u_msellsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_msellstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_msellsub t1 WHERE t1.code = @id and t1.style_code=a.id)
AND a.code = @id");
            sb.Execute(new { id = id });
        }
        //根据库存数量把大于库存的明细重新赋值
        public void UpdateMSellSubByKm(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Same capping and clean-up as UpdateMSellSubByPm, but measured against k_num.
            sb.AppendLine(@"MERGE INTO u_msellsub AS a
USING
(
	SELECT b.id,CASE WHEN ISNULL(c.k_num,0) > ISNULL(b.nums,0) THEN b.nums 
        WHEN ISNULL(c.k_num,0)<=0 THEN 0 ELSE c.k_num END AS nums
	FROM dbo.u_msell a
	INNER JOIN u_msellsub b ON a.id = b.code 
	LEFT JOIN b_stock c(nolock) ON a.setdepot_id = c.depot_id AND b.clothing_id = c.clothing_id
	WHERE a.id = @id		
	) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums;

--删除数量为0的明细
DELETE a FROM u_msellsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_msellstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_msellsub t1 WHERE t1.code = @id and t1.style_code=a.id)
AND a.code = @id");
            sb.Execute(new { id = id });
        }

        /// <summary>
        /// 根据配货仓剩余库存数量把大于库存的明细重新赋值
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateOutIndentSetSubByPm(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Same capping and clean-up as UpdateMoveSubByPm, applied to u_outindentset lines
            // against p_num at the setdepot.
            sb.AppendLine(@"MERGE INTO u_outindentsetsub AS a
USING
(
	SELECT b.id,CASE WHEN ISNULL(c.p_num,0) > ISNULL(b.nums,0) THEN b.nums 
        WHEN ISNULL(c.p_num,0)<=0 THEN 0 ELSE c.p_num END AS nums
	FROM dbo.u_outindentset AS a
	INNER JOIN u_outindentsetsub AS b ON a.id = b.code 
	LEFT JOIN b_stock c(nolock) ON a.setdepot_id = c.depot_id AND b.clothing_id = c.clothing_id
	WHERE a.id = @id		
) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums;

--删除数量为0的明细
DELETE a FROM u_outindentsetsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_outindentsetstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_outindentsetsub t1 WHERE t1.code = @id and t1.style_code=a.id)
AND a.code = @id");
            sb.Execute(new { id = id });
        }
        /// <summary>
        /// 根据库存数量把大于库存的明细重新赋值
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateOutIndentSetSubByKm(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Same capping and clean-up as UpdateOutIndentSetSubByPm, but measured against k_num.
            sb.AppendLine(@"MERGE INTO u_outindentsetsub AS a
USING
(
	SELECT b.id,CASE WHEN ISNULL(c.k_num,0) > ISNULL(b.nums,0) THEN b.nums 
        WHEN ISNULL(c.k_num,0)<=0 THEN 0 ELSE c.k_num END AS nums
	FROM dbo.u_outindentset a
	INNER JOIN u_outindentsetsub b ON a.id = b.code 
	LEFT JOIN b_stock c(nolock) ON a.setdepot_id = c.depot_id AND b.clothing_id = c.clothing_id
	WHERE a.id = @id		
	) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums;

--删除数量为0的明细
DELETE a FROM u_outindentsetsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_outindentsetstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_outindentsetsub t1 WHERE t1.code = @id and t1.style_code=a.id)
AND a.code = @id");
            sb.Execute(new { id = id });
        }
        #endregion
    }


}

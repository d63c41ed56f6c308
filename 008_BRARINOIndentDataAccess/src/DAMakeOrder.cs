/*
 * Builds and runs T-SQL for batch-editing order documents: the header rows in u_indent, their SKU
 * lines in u_indentsub and their per-style rows in u_indentstyle. It lists orders and their lines,
 * collects the lines of chosen orders into a table whose name the caller passes, and checks old
 * and new style, color or size values against those lines, quota documents and the b_clothing
 * catalogue. It then rewrites the lines and style rows and recomputes the order totals. Almost
 * every method branches on rep_states: 0 style, 1 color, 2 size, 3 style+color, 4
 * style+color+size, with modes 3 and 4 taking comma-separated codes. Later methods read tables
 * built by earlier ones (temp, then tempsub, then temp_style), so they must run in that order on
 * tables that still exist.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace BRARINO.Indent.DataAccess
{
    /// <summary>
    /// 数据访问层-订货单批量修改
    /// </summary>
    public class DAMakeOrder
    {
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles every single quote so the value stays inside the single-quoted T-SQL literal
            // it is concatenated into; for example O'Neil becomes O''Neil. A null input returns
            // null, and concatenating null in C# adds no text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 转义以','分隔的单据ID列表中每一项的单引号
        /// </summary>
        private static string EscapeSqlList(string value)
        {
            // Callers place the result inside IN ('...'), so the value is expected to hold ids
            // already joined by the quote-comma-quote separator.
            if (value == null) return null;
            // Splits on that separator, escapes each item and joins the items back with the same
            // separator, so the separators themselves are not doubled. For example, 1','2'x
            // becomes the items 1 and 2'x, and the result is 1','2''x.
            return string.Join("','", value.Split(new[] { "','" }, StringSplitOptions.None).Select(EscapeSql));
        }

        /// <summary>
        /// 获取订货单批量修改的主表数据
        /// </summary>
        public DbArray GetMakeOrderData(DbBase db, CloudParamEntity p)
        {
            // The SQL below joins #getdpt and #sty, which this method does not create. The two
            // AddPower calls on the same builder are made before the main text is appended.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.AddPowerGetdpt(p);
            builder.AddPowerStyle(p);

            // #temp keeps the codes of orders that have at least one line whose style is in #sty;
            // GROUP BY leaves one row per order, so the later join does not repeat orders.
            // sure_states is 'Y' when sure is non-null and non-zero, and check_states is always
            // 'N'. WHERE 1 = 1 lets every optional filter start with AND.
            builder.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#temp')<>0 DROP TABLE #temp;
SELECT a.code 
INTO #temp
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN #sty AS c ON c.id = b.style_id
GROUP BY a.code 

SELECT a.id,a.code,d.merchantid,d.s_name AS merchant_name,b.depotid AS setdepotid,b.s_name AS setdepot_name,
       c.depotid,c.s_name AS depot_name,a.znums,a.jpsums,a.xpsums,a.spsums,a.sure,a.sure_date,a.cr_date,a.comment,
       CASE WHEN isnull(a.sure,0)!=0 THEN 'Y' ELSE 'N' END AS sure_states,'N' AS check_states,znums
FROM dbo.u_indent AS a
INNER JOIN #getdpt AS s1 ON a.depot_id = s1.id
INNER JOIN #temp AS t1 ON a.id = t1.code
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
INNER JOIN dbo.b_merchant AS d ON a.merchant_id = d.id
WHERE 1 = 1");

            //订单日期
            if (p.Get("filter_states").Value == "0")
            {
                // filter_states 0 filters on creation date; BETWEEN includes both ends. A
                // filter_states value outside 0 to 2 adds no date filter at all.
                builder.AppendLine("AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
            }
            //审核日期
            if (p.Get("filter_states").Value == "1")
            {
                // filter_states 1 requires both chk_sure and sure to equal 1, and then filters on
                // the audit date instead of the creation date.
                builder.AppendLine("AND a.chk_sure = 1 AND a.sure = 1");
                builder.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
            }
            //未审核订单
            if (p.Get("filter_states").Value == "2")
            {
                // 审核人若为空时则未审核订单,0=无
                builder.AppendLine("AND a.sure = 0");
                // filter_states 2 keeps rows whose sure equals 0 and filters on the creation date.
                // A NULL sure does not satisfy = 0, although sure_states reports such a row as
                // 'N'.
                builder.AppendLine("AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
            }

            // The condition text returned by p.GetStyle is placed inside EXISTS against
            // u_indentstyle. The outer code=a.id refers to the outer u_indent alias, because the
            // inner alias a is only visible inside the derived table b.
            builder.AppendLine(string.Format("AND EXISTS(SELECT 1 FROM (SELECT code FROM dbo.u_indentstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id")));

            //条件过滤-编号/名称
            if (p.CheckParameter("filter_search_text"))
            {
                // The text filter is added only when the parameter is present and not an empty
                // string, so an empty search box returns every order that passes the date and
                // style filters.
                if (p.Get("filter_search_text").Value != "")
                {
                    // Substring match through LIKE on order code, depot codes and names, bill and
                    // comment. The search text is bound as @filter_search_text rather than
                    // concatenated.
                    builder.AppendLine(@"
AND (a.code like '%'+@filter_search_text+'%' 
OR c.depotid like '%'+@filter_search_text+'%' 
OR c.s_name like '%'+@filter_search_text+'%' 
OR b.depotid like '%'+@filter_search_text+'%' 
OR b.s_name like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.comment like '%'+@filter_search_text+'%')");
                }
            }

            // Orders are sorted by the code of the order's own depot (alias c), then by audit
            // date.
            builder.AppendLine("ORDER BY c.depotid,a.sure_date");
            // All three parameters are always bound, even when the chosen filters do not reference
            // them.
            return db.Query(builder.Sql.ToString(), new { filter_search_text = p.Get("filter_search_text").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }

        /// <summary>
        /// 获取订货单批量修改的明细数据
        /// </summary>
        public DbArray GetMakeOrderSubData(DbBase db, CloudParamEntity p)
        {
            // Only #sty is needed here, because the detail query is limited by style and not by
            // depot.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.AddPowerStyle(p);

            // Returns the lines of the single order passed as @id, joined to style, color and size
            // names. A line whose style is not in #sty is not returned.
            builder.AppendLine(@"
SELECT d.styleid,d.s_name AS style_name,e.colorid,e.colorname AS color_name,
	   f.sizeid,a.nums,a.j_price,a.x_price,a.discount,a.s_price
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN #sty AS c ON b.style_id = c.id
INNER JOIN dbo.b_style AS d ON b.style_id = d.id
INNER JOIN dbo.b_color AS e ON b.color_id = e.id
INNER JOIN dbo.b_size AS f ON b.size_id = f.id
WHERE code = @id");

            // Sizes follow their configured showorder, and sizeid breaks ties within the same
            // showorder.
            builder.AppendLine("ORDER BY d.styleid,e.colorid,f.showorder,f.sizeid");
            return db.Query(builder.Sql.ToString(), new { id = p.Get("id").Value });
        }

        /// <summary>
        /// 插入临时表(替换）
        /// </summary>
        public DbArray InsertTempDataByReplace(DbBase db, CloudParamEntity p, string temp, string txt_old, string txt_new, string id)
        {
            // Fills the caller-named temp table with one row per line of the chosen orders: line
            // id, order id and code, clothing id and its style, color and size ids. It returns
            // each distinct (id, code) pair that ended up in the table. The INTO clause creates
            // the table, so a table with that name must not already exist.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.AddPowerStyle(p);
            txt_old = EscapeSql(txt_old);
            txt_new = EscapeSql(txt_new);
            // id is expected as a quote-comma-quote joined list; the SQL wraps it as IN ('...').
            id = EscapeSqlList(id);

            // With ckbox_screen on, only orders whose lines contain both the old value and the new
            // value are kept. With it off, every chosen order is kept.
            if (p.Get("ckbox_screen").ToBool())
            {
                // The work tables are dropped first so the SELECT INTO statements can recreate
                // them when an earlier run on the same session left them behind.
                builder.AppendLine(@"
--插入整理数据临时表
IF OBJECT_ID('tempdb.dbo.#temp1')<>0 DROP TABLE #temp1;
IF OBJECT_ID('tempdb.dbo.#temp2')<>0 DROP TABLE #temp2;
IF OBJECT_ID('tempdb.dbo.#temp3')<>0 DROP TABLE #temp3;");

                // #temp1 collects the lines of the chosen orders that carry the old value. A line
                // with no matching b_clothing row fails the #sty join despite the LEFT JOIN, so it
                // is left out.
                builder.AppendLine(@"
SELECT b.id AS sub_id,a.id,a.code,c.id AS clothing_id,c.style_id,c.color_id,c.size_id
INTO #temp1
FROM dbo.u_indent AS a
INNER JOIN u_indentsub AS b ON a.id = b.code
LEFT JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #sty AS d ON d.id = c.style_id
WHERE a.id IN ('" + id + "')");

                // Each code is resolved to its id through a scalar subquery. An unknown code
                // yields NULL and matches no line, and a code found on more than one row raises a
                // runtime error in SQL Server.
                if (p.Get("rep_states").Value == "0")
                {
                    builder.AppendLine("AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + txt_old + "')");
                }
                if (p.Get("rep_states").Value == "1")
                {
                    builder.AppendLine("AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + txt_old + "')");
                }
                if (p.Get("rep_states").Value == "2")
                {
                    builder.AppendLine("AND c.size_id = (SELECT id FROM dbo.b_size WHERE sizeid = '" + txt_old + "')");
                }
                if (p.Get("rep_states").Value == "3")
                {
                    // Mode 3 needs exactly two comma-separated parts, style code then color code;
                    // otherwise ResultException is thrown. For example, S01,RED gives styleid S01
                    // and colorid RED, while S01 or S01,RED,M throws. Spaces are not trimmed, so
                    // in "S01, RED" the color code is " RED".
                    string[] arr = txt_old.Split(',');
                    if (arr.Count() != 2)
                    {
                        throw new ResultException("旧值请‘，’分割款式和颜色！");
                    }

                    string styleid = arr[0];
                    string colorid = arr[1];
                    builder.AppendLine(@"
AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + styleid + @"')
AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + colorid + "')");
                }
                if (p.Get("rep_states").Value == "4")
                {
                    // Mode 4 needs exactly three parts, in the order style, color, size.
                    string[] arr = txt_old.Split(',');
                    if (arr.Count() != 3)
                    {
                        throw new ResultException("旧值请‘，’分割款式和颜色、尺码！");
                    }

                    string styleid = arr[0];
                    string colorid = arr[1];
                    string sizeid = arr[2];
                    builder.AppendLine(@"
AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + styleid + @"')
AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + colorid + @"')
AND c.size_id = (SELECT id FROM dbo.b_size WHERE sizeid = '" + sizeid + "')");
                }

                // #temp2 repeats the #temp1 query for the new value, with the same splitting rules
                // and the same exceptions.
                builder.AppendLine(@"
SELECT b.id AS sub_id,a.id,a.code,c.id AS clothing_id,c.style_id,c.color_id,c.size_id
INTO #temp2
FROM dbo.u_indent AS a
INNER JOIN u_indentsub AS b ON a.id = b.code
LEFT JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #sty AS d ON d.id = c.style_id
WHERE a.id IN ('" + id + "')");

                if (p.Get("rep_states").Value == "0")
                {
                    builder.AppendLine("AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + txt_new + "')");
                }
                if (p.Get("rep_states").Value == "1")
                {
                    builder.AppendLine("AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + txt_new + "')");
                }
                if (p.Get("rep_states").Value == "2")
                {
                    builder.AppendLine("AND c.size_id = (SELECT id FROM dbo.b_size WHERE sizeid = '" + txt_new + "')");
                }
                if (p.Get("rep_states").Value == "3")
                {
                    string[] arr = txt_new.Split(',');
                    if (arr.Count() != 2)
                    {
                        throw new ResultException("新值请‘，’分割款式和颜色！");
                    }

                    string styleid = arr[0];
                    string colorid = arr[1];
                    builder.AppendLine(@"
AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + styleid + @"')
AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + colorid + "')");
                }
                if (p.Get("rep_states").Value == "4")
                {
                    string[] arr = txt_new.Split(',');
                    if (arr.Count() != 3)
                    {
                        throw new ResultException("新值请‘，’分割款式和颜色、尺码！");
                    }

                    string styleid = arr[0];
                    string colorid = arr[1];
                    string sizeid = arr[2];
                    builder.AppendLine(@"
AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + styleid + @"')
AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + colorid + @"')
AND c.size_id = (SELECT id FROM dbo.b_size WHERE sizeid = '" + sizeid + "')");
                }

                // #temp3 holds the ids found in both #temp1 and #temp2, grouped so each order
                // appears once. An order that has only the old value, or only the new value, drops
                // out here.
                builder.AppendLine(@"
SELECT a.id 
INTO #temp3
FROM
(
	SELECT id FROM #temp1 AS a GROUP BY a.id
) AS a
INNER JOIN 
(
    SELECT id FROM #temp2 AS a GROUP BY a.id
) AS b ON a.id = b.id");

                // The caller's table receives every in-scope line of the surviving orders, not
                // only the matching lines. DeleteTempDataByReplace later trims the lines that
                // carry neither value.
                builder.AppendLine(@"
--插入整理数据临时表
SELECT b.id AS sub_id,a.id,a.code,c.id AS clothing_id,c.style_id,c.color_id,c.size_id
INTO " + temp + @"
FROM dbo.u_indent AS a
INNER JOIN u_indentsub AS b ON a.id = b.code
LEFT JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #sty AS d ON d.id = c.style_id
INNER JOIN #temp3 AS e ON a.id = e.id");
            }
            else
            {
                // Without screening, every in-scope line of every chosen order goes into the table
                // and no value is checked.
                builder.AppendLine(@"
--插入整理数据临时表
SELECT b.id AS sub_id,a.id,a.code,c.id AS clothing_id,c.style_id,c.color_id,c.size_id
INTO " + temp + @"
FROM dbo.u_indent AS a
INNER JOIN u_indentsub AS b ON a.id = b.code
LEFT JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #sty AS d ON d.id = c.style_id
WHERE a.id IN ('" + id + "')");
            }

            // The returned rows list each order once, because an order normally contributes
            // several lines to the table.
            builder.AppendLine("SELECT a.id,a.code FROM " + temp + " AS a GROUP BY a.id,a.code");
            return db.Query(builder.ToSql(), new { });
        }

        /// <summary>
        /// 插入临时表(删除）
        /// </summary>
        public DbArray InsertTempDataByDelete(DbBase db, CloudParamEntity p, string temp, string txt_old, string id)
        {
            // Fills the caller-named table like InsertTempDataByReplace, but filters only on the
            // old value, and only when ckbox_screen is on. It returns the distinct orders that
            // were collected.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.AddPowerStyle(p);
            txt_old = EscapeSql(txt_old);
            id = EscapeSqlList(id);

            // Each value filter below is appended to this statement's WHERE clause, so with
            // screening on the table receives only the lines that carry the old value.
            builder.AppendLine(@"
--插入整理数据临时表
SELECT b.id AS sub_id,a.id,a.code,c.id AS clothing_id,c.style_id,c.color_id,c.size_id
INTO " + temp + @"
FROM dbo.u_indent AS a
INNER JOIN u_indentsub AS b ON a.id = b.code
LEFT JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #sty AS d ON d.id = c.style_id
WHERE a.id IN ('" + id + "')");

            // Codes are resolved with scalar subqueries, so an unknown code yields NULL and the
            // table ends up empty.
            if (p.Get("rep_states").Value == "0")
            {
                if (p.Get("ckbox_screen").ToBool())
                {
                    builder.AppendLine("AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + txt_old + "')");
                }
            }
            if (p.Get("rep_states").Value == "1")
            {
                if (p.Get("ckbox_screen").ToBool())
                {
                    builder.AppendLine("AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + txt_old + "')");
                }
            }
            if (p.Get("rep_states").Value == "2")
            {
                if (p.Get("ckbox_screen").ToBool())
                {
                    builder.AppendLine("AND c.size_id = (SELECT id FROM dbo.b_size WHERE sizeid = '" + txt_old + "')");
                }
            }
            if (p.Get("rep_states").Value == "3")
            {
                // In modes 3 and 4 the split and the part count are checked before ckbox_screen,
                // so a badly formed old value throws even when no filter would be added.
                string[] arr = txt_old.Split(',');
                if (arr.Count() != 2)
                {
                    throw new ResultException("旧值请‘，’分割款式和颜色！");
                }

                string styleid = arr[0];
                string colorid = arr[1];
                if (p.Get("ckbox_screen").ToBool())
                {
                    builder.AppendLine(@"
            AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + styleid + @"')
            AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + colorid + "')");
                }
            }
            if (p.Get("rep_states").Value == "4")
            {
                string[] arr = txt_old.Split(',');
                if (arr.Count() != 3)
                {
                    throw new ResultException("旧值请‘，’分割款式和颜色、尺码！");
                }

                string styleid = arr[0];
                string colorid = arr[1];
                string sizeid = arr[2];
                if (p.Get("ckbox_screen").ToBool())
                {
                    builder.AppendLine(@"
            AND c.style_id = (SELECT id FROM dbo.b_style WHERE styleid = '" + styleid + @"')
            AND c.color_id = (SELECT id FROM dbo.b_color WHERE colorid = '" + colorid + @"')
            AND c.size_id = (SELECT id FROM dbo.b_size WHERE sizeid = '" + sizeid + "')");
                }
            }

            // Returns each (id, code) pair once, read from the table that was just filled.
            builder.AppendLine("SELECT a.id,a.code FROM " + temp + " AS a GROUP BY a.id,a.code");
            return db.Query(builder.ToSql(), new { });
        }

        /// <summary>
        /// 插入临时表
        /// </summary>
        public void InsertTempData(DbBase db, CloudParamEntity p, string temp, string id)
        {
            // Collects every in-scope line of the chosen orders into the caller-named table with
            // no value filter and returns nothing.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.AddPowerStyle(p);
            id = EscapeSqlList(id);

            builder.AppendLine(@"
--插入整理数据临时表
SELECT b.id AS sub_id,a.id,a.code,c.id AS clothing_id,c.style_id,c.color_id,c.size_id
INTO " + temp + @"
FROM dbo.u_indent AS a
INNER JOIN u_indentsub AS b ON a.id = b.code
LEFT JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #sty AS d ON d.id = c.style_id
WHERE a.id IN ('" + id + "')");

            db.Execute(builder.ToSql(), new { });
        }

        /// <summary>
        /// 删除临时表单据
        /// </summary>
        public void DeleteTempById(DbBase db, string temp, string del_id)
        {
            // Removes the rows of the given orders from the caller-named table. The ids are
            // escaped and inlined inside IN ('...'), and the statement does not reference the
            // bound del_id.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("DELETE a FROM " + temp + " AS a WHERE a.id IN ('" + EscapeSqlList(del_id) + "')");

            db.Execute(builder.ToString(), new { del_id });
        }

        /// <summary>
        /// 判断是否有符合的单据
        /// </summary>
        public bool ExistsOrderByValid(DbBase db, string temp)
        {
            // True when the caller-named table holds at least one row.
            return db.ExistsSql("select top 1 1 from " + temp);
        }

        /// <summary>
        /// 判断单据明细旧值是否配货
        /// </summary>
        public DbArray CheckMakeOrderQuotaExists(DbBase db, CloudParamEntity p, string txt_old, string temp)
        {
            // Returns the orders in the caller-named table that have quota documents (u_quota
            // joined on cz_id) whose lines carry the old value; otherwise returns an empty
            // DbArray. Each branch runs the script once with a top 1 existence probe and, only if
            // that finds a row, runs the whole script again with the grouped listing. Because the
            // script starts by dropping #temp2 when it exists, the second run can recreate it.
            StringBuilder builder = new StringBuilder();
            DbArray arr = new DbArray();
            txt_old = EscapeSql(txt_old);

            if (p.Get("rep_states").Value == "0")
            {
                string text = txt_old;
                // If no style has this code, @old_style_id stays NULL and the equality test
                // matches nothing, so the result is empty. If several rows match, the assignment
                // keeps the id from one of them.
                string sql_text = @"
--判断旧值按款式SKU是否配货
DECLARE @old_style_id BIGINT
SELECT @old_style_id = id FROM dbo.b_style WHERE styleid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT t1.id,a.code,a.cz_code
INTO #temp2
FROM dbo.u_quota AS a
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + temp + @" AS t1 ON a.cz_id = t1.id
WHERE c.style_id = @old_style_id";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code,cz_code FROM #temp2 GROUP BY id,code,cz_code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "1")
            {
                string text = txt_old;
                // Here the value test sits in the ON clause of an inner join, which filters rows
                // the same way a WHERE clause would.
                string sql_text = @"
--判断旧值按颜色SKU是否配货
DECLARE @old_color_id BIGINT
SELECT @old_color_id = id FROM dbo.b_color WHERE colorid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT t1.id,a.code,a.cz_code
INTO #temp2
FROM dbo.u_quota AS a
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + temp + @" AS t1 ON a.cz_id = t1.id
AND c.color_id = @old_color_id";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code,cz_code FROM #temp2 GROUP BY id,code,cz_code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "2")
            {
                string text = txt_old;
                string sql_text = @"
--判断旧值按尺码SKU是否配货
DECLARE @old_size_id BIGINT
SELECT @old_size_id = id FROM dbo.b_size WHERE sizeid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT t1.id,a.code,a.cz_code
INTO #temp2
FROM dbo.u_quota AS a
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + temp + @" AS t1 ON a.cz_id = t1.id
AND c.size_id = @old_size_id";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code,cz_code FROM #temp2 GROUP BY id,code,cz_code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "3")
            {
                // Mode 3 needs exactly two parts and mode 4 exactly three; otherwise
                // ResultException is thrown before any SQL runs.
                string[] values = txt_old.Split(',');
                if (values.Count() != 2)
                {
                    throw new ResultException("请‘，’分割款式和颜色！");
                }
                string text1 = values[0];
                string text2 = values[1];

                string sql_text = @"
--判断旧值按款式+颜色SKU是否配货
DECLARE @old_style_id BIGINT,@old_color_id BIGINT
SELECT @old_style_id = id FROM dbo.b_style WHERE styleid = '" + text1 + @"'
SELECT @old_color_id = id FROM dbo.b_color WHERE colorid = '" + text2 + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT t1.id,a.code,a.cz_code
INTO #temp2
FROM dbo.u_quota AS a
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + temp + @" AS t1 ON a.cz_id = t1.id
AND c.style_id = @old_style_id AND c.color_id = @old_color_id";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code,cz_code FROM #temp2 GROUP BY id,code,cz_code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "4")
            {
                string[] values = txt_old.Split(',');
                if (values.Count() != 3)
                {
                    throw new ResultException("请‘，’分割款式和颜色、尺码！");
                }
                string text1 = values[0];
                string text2 = values[1];
                string text3 = values[2];

                string sql_text = @"
--判断旧值按款式+颜色+尺码SKU是否配货
DECLARE @old_style_id BIGINT,@old_color_id BIGINT,@old_size_id BIGINT
SELECT @old_style_id = id FROM dbo.b_style WHERE styleid = '" + text1 + @"'
SELECT @old_color_id = id FROM dbo.b_color WHERE colorid = '" + text2 + @"'
SELECT @old_size_id = id FROM dbo.b_size WHERE sizeid = '" + text3 + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT t1.id,a.code,a.cz_code
INTO #temp2
FROM dbo.u_quota AS a
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + temp + @" AS t1 ON a.cz_id = t1.id
AND c.style_id = @old_style_id AND c.color_id = @old_color_id AND c.size_id = @old_size_id";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code,cz_code FROM #temp2 GROUP BY id,code,cz_code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            // Stays the empty DbArray created above when the probe finds nothing or when
            // rep_states is outside 0 to 4.
            return arr;
        }

        /// <summary>
        /// 删除临时表数据(替换）
        /// </summary>
        public void DeleteTempDataByReplace(DbBase db, CloudParamEntity p, string temp, string txt_old, string txt_new, string id)
        {
            // Deletes from the caller-named table the lines that carry neither the old value nor
            // the new value, so the later steps see only the lines to move and the lines already
            // holding the target value. The id argument is not used.
            StringBuilder builder = new StringBuilder();
            txt_old = EscapeSql(txt_old);
            txt_new = EscapeSql(txt_new);

            // WHERE 1 = 1 lets each mode append its AND conditions. When rep_states is outside 0
            // to 4 nothing is appended, so every row of the table is deleted.
            builder.AppendLine("\r\n--删除根据筛选多余的值\r\nDELETE a FROM " + temp + " AS a WHERE 1 = 1");
            if (p.Get("rep_states").Value == "0")
            {
                // Uses != against scalar subqueries. If either code is unknown, its subquery
                // yields NULL, the comparison is unknown, and no row is deleted.
                builder.AppendLine(@"AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + txt_old + @"')
AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + txt_new + "')");
            }
            if (p.Get("rep_states").Value == "1")
            {
                builder.AppendLine(@"AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + txt_old + @"')
AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + txt_new + "')");
            }
            if (p.Get("rep_states").Value == "2")
            {
                builder.AppendLine(@"AND a.size_id != (SELECT id FROM dbo.b_size WHERE sizeid = '" + txt_old + @"')
AND a.size_id != (SELECT id FROM dbo.b_size WHERE sizeid = '" + txt_new + "')");
            }
            if (p.Get("rep_states").Value == "3")
            {
                string[] values = txt_old.Split(',');
                if (values.Count() != 2)
                {
                    throw new ResultException("旧值请‘，’分割款式和颜色！");
                }
                string text1 = values[0];
                string text2 = values[1];

                string[] values1 = txt_new.Split(',');
                if (values1.Count() != 2)
                {
                    throw new ResultException("新值请‘，’分割款式和颜色！");
                }
                string text3 = values1[0];
                string text4 = values1[1];

                // The eight tests are joined by AND, so a line is deleted only when every part
                // differs from both values. For example, with old S1,RED and new S2,BLUE, a line
                // S1/GREEN is kept because its style equals S1.
                builder.AppendLine(@"AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + text1 + @"')
AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + text2 + @"')
AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + text3 + @"')
AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + text4 + "')");
            }
            if (p.Get("rep_states").Value == "4")
            {
                string[] values = txt_old.Split(',');
                if (values.Count() != 3)
                {
                    throw new ResultException("旧值请‘，’分割款式和颜色、尺码！");
                }
                string text1 = values[0];
                string text2 = values[1];
                string text3 = values[2];

                string[] values1 = txt_new.Split(',');
                if (values1.Count() != 3)
                {
                    throw new ResultException("新值请‘，’分割款式和颜色、尺码！");
                }
                string text4 = values1[0];
                string text5 = values1[1];
                string text6 = values1[2];

                builder.AppendLine(@"AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + text1 + @"')
AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + text2 + @"')
AND a.size_id != (SELECT id FROM dbo.b_size WHERE sizeid = '" + text3 + @"')
AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + text4 + @"')
AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + text5 + @"')
AND a.size_id != (SELECT id FROM dbo.b_size WHERE sizeid = '" + text6 + "')");
            }

            db.Execute(builder.ToString(), new { });
        }

        /// <summary>
        /// 删除临时表数据(删除）
        /// </summary>
        public void DeleteTempDataByDelete(DbBase db, CloudParamEntity p, string temp, string txt_old, string id)
        {
            // Trims the caller-named table to the lines that carry the old value. For modes 3 and
            // 4 a line is deleted only when its style, color and (for mode 4) size all differ from
            // the old ones. The id argument is not used.
            StringBuilder builder = new StringBuilder();
            txt_old = EscapeSql(txt_old);

            // As in DeleteTempDataByReplace, a rep_states outside 0 to 4 leaves only WHERE 1 = 1,
            // and every row is deleted.
            builder.AppendLine("\r\n--删除根据筛选多余的值\r\nDELETE a FROM " + temp + " AS a WHERE 1 = 1");
            if (p.Get("rep_states").Value == "0")
            {
                builder.AppendLine(@"AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + txt_old + "')");
            }
            if (p.Get("rep_states").Value == "1")
            {
                builder.AppendLine(@"AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + txt_old + "')");
            }
            if (p.Get("rep_states").Value == "2")
            {
                builder.AppendLine(@"AND a.size_id != (SELECT id FROM dbo.b_size WHERE sizeid = '" + txt_old + "')");
            }
            if (p.Get("rep_states").Value == "3")
            {
                string[] values = txt_old.Split(',');
                if (values.Count() != 2)
                {
                    throw new ResultException("旧值请‘，’分割款式和颜色！");
                }
                string text1 = values[0];
                string text2 = values[1];

                builder.AppendLine(@"AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + text1 + @"')
AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + text2 + "')");
            }
            if (p.Get("rep_states").Value == "4")
            {
                string[] values = txt_old.Split(',');
                if (values.Count() != 3)
                {
                    throw new ResultException("旧值请‘，’分割款式和颜色、尺码！");
                }
                string text1 = values[0];
                string text2 = values[1];
                string text3 = values[2];

                builder.AppendLine(@"AND a.style_id != (SELECT id FROM dbo.b_style WHERE styleid = '" + text1 + @"')
AND a.color_id != (SELECT id FROM dbo.b_color WHERE colorid = '" + text2 + @"')
AND a.size_id != (SELECT id FROM dbo.b_size WHERE sizeid = '" + text3 + "')");
            }

            db.Execute(builder.ToString(), new { });
        }

        /// <summary>
        /// 判断单据是否存在旧值
        /// </summary>
        public DbArray CheckMakeOrderOldValueExists(DbBase db, CloudParamEntity p, string temp, string txt_old)
        {
            // Returns the orders in the caller-named table that have no line carrying the old
            // value, using the same probe-then-list pattern as CheckMakeOrderQuotaExists. The
            // result is empty when every order has such a line.
            StringBuilder builder = new StringBuilder();
            DbArray arr = new DbArray();
            txt_old = EscapeSql(txt_old);

            if (p.Get("rep_states").Value == "0")
            {
                string text = txt_old;
                // #temp1 holds the id or ids of the old style code. For each order, NOT EXISTS
                // looks for any of its lines whose style is in #temp1. An unknown code leaves
                // #temp1 empty, so every order is reported.
                string sql_text = @"
--判断旧值款式是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
SELECT t1.id AS style_id 
INTO #temp1
FROM dbo.b_style t1 
WHERE t1.styleid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.style_id = t2.style_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "1")
            {
                string text = txt_old;
                string sql_text = @"
--判断旧值颜色是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
SELECT t1.id AS color_id 
INTO #temp1
FROM dbo.b_color t1 
WHERE t1.colorid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.color_id = t2.color_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "2")
            {
                string text = txt_old;
                string sql_text = @"
--判断旧值尺码是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
SELECT t1.id AS size_id 
INTO #temp1
FROM dbo.b_size t1 
WHERE t1.sizeid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.size_id = t2.size_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "3")
            {
                string[] values = txt_old.Split(',');
                if (values.Count() != 2)
                {
                    throw new ResultException("旧值请‘，’分割款式和颜色！");
                }
                string text1 = values[0];
                string text2 = values[1];
                // #temp1 gets one row per style matching the code, and the UPDATE then sets every
                // row's color to the resolved color id. An unknown color leaves color_id NULL, the
                // join then fails, and every order is reported.
                string sql_text = @"
--判断旧值款式+颜色是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
CREATE TABLE #temp1
(
	style_id BIGINT,
	color_id BIGINT
)
INSERT INTO #temp1(style_id,color_id)
SELECT t1.id AS style_id,NULL AS color_id
FROM dbo.b_style t1 
WHERE t1.styleid = '" + text1 + @"'

UPDATE #temp1 SET color_id=(SELECT t1.id AS color_id FROM dbo.b_color t1 WHERE t1.colorid = '" + text2 + @"')

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.style_id = t2.style_id AND t1.color_id = t2.color_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "4")
            {
                string[] values = txt_old.Split(',');
                if (values.Count() != 3)
                {
                    throw new ResultException("旧值请‘，’分割款式和颜色、尺码！");
                }
                string text1 = values[0];
                string text2 = values[1];
                string text3 = values[2];
                // Mode 4 follows the same steps with an extra UPDATE for size. An order counts as
                // having the value only if one of its lines matches all three ids.
                string sql_text = @"
--判断旧值款式+颜色+尺码是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
CREATE TABLE #temp1
(
	style_id BIGINT,
	color_id BIGINT,
	size_id BIGINT,
)
INSERT INTO #temp1(style_id,color_id,size_id)
SELECT t1.id AS style_id,NULL AS color_id,NULL AS size_id
FROM dbo.b_style t1 
WHERE t1.styleid = '" + text1 + @"'

UPDATE #temp1 SET color_id=(SELECT t1.id AS color_id FROM dbo.b_color t1 WHERE t1.colorid = '" + text2 + @"')
UPDATE #temp1 SET size_id=(SELECT t1.id AS size_id FROM dbo.b_size t1 WHERE t1.sizeid = '" + text3 + @"')

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.style_id = t2.style_id AND t1.color_id = t2.color_id AND t1.size_id = t2.size_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            // Empty when rep_states is outside 0 to 4 or when no order lacks the value.
            return arr;
        }

        /// <summary>
        /// 判断单据是否存在新值
        /// </summary>
        public DbArray CheckMakeOrderNewValueExists(DbBase db, CloudParamEntity p, string temp, string txt_new)
        {
            // Mirrors CheckMakeOrderOldValueExists, but with the new value. It returns the orders
            // in the caller-named table that have no line carrying the new value.
            StringBuilder builder = new StringBuilder();
            DbArray arr = new DbArray();
            txt_new = EscapeSql(txt_new);

            if (p.Get("rep_states").Value == "0")
            {
                string text = txt_new;
                // The same NOT EXISTS shape as the old-value check, with #temp1 holding the new
                // style ids.
                string sql_text = @"
--判断旧值款式是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
SELECT t1.id AS style_id 
INTO #temp1
FROM dbo.b_style t1 
WHERE t1.styleid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.style_id = t2.style_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "1")
            {
                string text = txt_new;
                string sql_text = @"
--判断旧值颜色是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
SELECT t1.id AS color_id 
INTO #temp1
FROM dbo.b_color t1 
WHERE t1.colorid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.color_id = t2.color_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "2")
            {
                string text = txt_new;
                string sql_text = @"
--判断旧值尺码是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
SELECT t1.id AS size_id 
INTO #temp1
FROM dbo.b_size t1 
WHERE t1.sizeid = '" + text + @"'

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.size_id = t2.size_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "3")
            {
                // Mode 3 requires exactly two parts in the new value, and mode 4 below requires
                // three.
                string[] values = txt_new.Split(',');
                if (values.Count() != 2)
                {
                    throw new ResultException("新值请‘，’分割款式和颜色！");
                }
                string text1 = values[0];
                string text2 = values[1];
                string sql_text = @"
--判断旧值款式+颜色是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
CREATE TABLE #temp1
(
	style_id BIGINT,
	color_id BIGINT
)
INSERT INTO #temp1(style_id,color_id)
SELECT t1.id AS style_id,NULL AS color_id
FROM dbo.b_style t1 
WHERE t1.styleid = '" + text1 + @"'

UPDATE #temp1 SET color_id=(SELECT t1.id AS color_id FROM dbo.b_color t1 WHERE t1.colorid = '" + text2 + @"')

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.style_id = t2.style_id AND t1.color_id = t2.color_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            if (p.Get("rep_states").Value == "4")
            {
                string[] values = txt_new.Split(',');
                if (values.Count() != 3)
                {
                    throw new ResultException("新值请‘，’分割款式和颜色、尺码！");
                }
                string text1 = values[0];
                string text2 = values[1];
                string text3 = values[2];
                string sql_text = @"
--判断旧值款式+颜色+尺码是否存在
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
CREATE TABLE #temp1
(
	style_id BIGINT,
	color_id BIGINT,
	size_id BIGINT,
)
INSERT INTO #temp1(style_id,color_id,size_id)
SELECT t1.id AS style_id,NULL AS color_id,NULL AS size_id
FROM dbo.b_style t1 
WHERE t1.styleid = '" + text1 + @"'

UPDATE #temp1 SET color_id=(SELECT t1.id AS color_id FROM dbo.b_color t1 WHERE t1.colorid = '" + text2 + @"')
UPDATE #temp1 SET size_id=(SELECT t1.id AS size_id FROM dbo.b_size t1 WHERE t1.sizeid = '" + text3 + @"')

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT a.id,a.code 
INTO #temp2
FROM " + temp + @" AS a
WHERE NOT EXISTS (
	SELECT top 1 1
	FROM " + temp + @" AS t1
	INNER JOIN #temp1 AS t2 ON t1.style_id = t2.style_id AND t1.color_id = t2.color_id AND t1.size_id = t2.size_id
	WHERE a.id = t1.id
	GROUP BY t1.id
)";

                builder.AppendLine(sql_text);
                builder.AppendLine("SELECT top 1 1 FROM #temp2");
                if (db.ExistsSql(builder.ToString(), new { }))
                {
                    builder.Clear();
                    builder.AppendLine(sql_text);
                    builder.AppendLine("SELECT id,code FROM #temp2 GROUP BY id,code");
                    arr = db.Query(builder.ToString(), new { });
                }
            }

            // Empty when every order already has a line with the new value, or when rep_states is
            // outside 0 to 4.
            return arr;
        }

        /// <summary>
        /// 判断档案是否存在新值
        /// </summary>
        public DbArray CheckMakeOrderNewSkuExists(DbBase db, CloudParamEntity p, string temp, string txt_old, string txt_new)
        {
            // Throws ResultException unless b_clothing holds at least one SKU that pairs the new
            // value with parts seen on the table's old-value lines. Otherwise it returns an empty
            // DbArray; no branch fills it.
            StringBuilder builder = new StringBuilder();
            DbArray arr = new DbArray();
            txt_old = EscapeSql(txt_old);
            txt_new = EscapeSql(txt_new);

            if (p.Get("rep_states").Value == "0")
            {
                string text1 = txt_old;
                string text2 = txt_new;

                // In mode 0, the color and the size are each looked up separately among the
                // old-style lines. A SKU with the new style, any of those colors and any of those
                // sizes passes. For example, old lines RED/M and BLUE/L accept a new-style RED/L.
                string sql_text = @"
--判断新值是否存在于档案中
DECLARE @old_style_id BIGINT, @new_style_id BIGINT 
SELECT @old_style_id = id FROM dbo.b_style WHERE styleid = '" + text1 + @"'
SELECT @new_style_id = id FROM dbo.b_style WHERE styleid = '" + text2 + @"'

SELECT top 1 1
FROM dbo.b_clothing AS t1
WHERE t1.style_id = @new_style_id
AND t1.color_id in (
  SELECT a.color_id
  FROM " + temp + @" AS a
  WHERE a.style_id = @old_style_id
)
AND t1.size_id in (
  SELECT a.size_id
  FROM " + temp + @" AS a
  WHERE a.style_id = @old_style_id
)";

                builder.AppendLine(sql_text);
                if (!db.ExistsSql(builder.ToString(), new { }))
                {
                    throw new ResultException("请检查旧值和新值是否存在于单据或档案中！");
                }
            }

            if (p.Get("rep_states").Value == "1")
            {
                string text1 = txt_old;
                string text2 = txt_new;

                // In mode 1 the roles move: the new color is fixed, while the style and size are
                // taken from lines carrying the old color.
                string sql_text = @"
--判断新值是否存在于档案中
DECLARE @old_color_id BIGINT,@new_color_id BIGINT
SELECT @old_color_id = id FROM dbo.b_color WHERE colorid = '" + text1 + @"'
SELECT @new_color_id = id FROM dbo.b_color WHERE colorid = '" + text2 + @"'

SELECT top 1 1
FROM dbo.b_clothing AS t1
WHERE t1.style_id in (
  SELECT a.style_id
  FROM " + temp + @" AS a
  WHERE a.color_id = @old_color_id
)
AND t1.color_id = @new_color_id
AND t1.size_id in (
  SELECT a.size_id
  FROM " + temp + @" AS a
  WHERE a.color_id = @old_color_id
)";

                builder.AppendLine(sql_text);
                if (!db.ExistsSql(builder.ToString(), new { }))
                {
                    throw new ResultException("请检查旧值和新值是否存在于单据或档案中！");
                }
            }

            if (p.Get("rep_states").Value == "2")
            {
                string text1 = txt_old;
                string text2 = txt_new;

                // In mode 2 the new size is fixed, while the style and color are taken from lines
                // carrying the old size.
                string sql_text = @"
--判断新值是否存在于档案中
DECLARE @old_size_id BIGINT,@new_size_id BIGINT
SELECT @old_size_id = id FROM dbo.b_size WHERE sizeid = '" + text1 + @"'
SELECT @new_size_id = id FROM dbo.b_size WHERE sizeid = '" + text2 + @"'

SELECT top 1 1
FROM dbo.b_clothing AS t1
WHERE t1.style_id in (
  SELECT a.style_id
  FROM " + temp + @" AS a 
  WHERE a.size_id = @old_size_id
)
AND t1.color_id in (
  SELECT a.color_id
  FROM " + temp + @" AS a 
  WHERE a.size_id = @old_size_id
)
AND t1.size_id = @new_size_id";

                builder.AppendLine(sql_text);
                if (!db.ExistsSql(builder.ToString(), new { }))
                {
                    throw new ResultException("请检查旧值和新值是否存在于单据或档案中！");
                }
            }

            if (p.Get("rep_states").Value == "3")
            {
                // Mode 3 checks that the old and new values both split into exactly two parts
                // before resolving the four codes.
                string[] values = txt_old.Split(',');
                if (values.Count() != 2)
                {
                    throw new ResultException("新值请‘，’分割款式和颜色！");
                }
                string style_id = values[0];
                string color_id = values[1];

                string[] values1 = txt_new.Split(',');
                if (values1.Count() != 2)
                {
                    throw new ResultException("新值请‘，’分割款式和颜色！");
                }
                string style_id1 = values1[0];
                string color_id1 = values1[1];

                // Passes when the new style and color exist with at least one size that appears on
                // the table's lines for the old style and color.
                string sql_text = @"
--判断新值是否存在于档案中
DECLARE @old_style_id BIGINT,@old_color_id BIGINT,@new_style_id BIGINT,@new_color_id BIGINT
SELECT @old_style_id = id FROM dbo.b_style WHERE styleid = '" + style_id + @"'
SELECT @old_color_id = id FROM dbo.b_color WHERE colorid = '" + color_id + @"'
SELECT @new_style_id = id FROM dbo.b_style WHERE styleid = '" + style_id1 + @"'
SELECT @new_color_id = id FROM dbo.b_color WHERE colorid = '" + color_id1 + @"'

SELECT top 1 1
FROM dbo.b_clothing AS t1
WHERE t1.style_id = @new_style_id 
AND t1.color_id = @new_color_id 
AND t1.size_id in (
  SELECT a.size_id 
  FROM " + temp + @" AS a 
  WHERE a.style_id = @old_style_id AND a.color_id = @old_color_id
)";

                builder.AppendLine(sql_text);
                if (!db.ExistsSql(builder.ToString(), new { }))
                {
                    throw new ResultException("请检查旧值和新值是否存在于单据或档案中！");
                }
            }

            if (p.Get("rep_states").Value == "4")
            {
                // Mode 4 only checks that the three new codes form an existing SKU; txt_old is not
                // read in this branch.
                string[] values = txt_new.Split(',');
                if (values.Count() != 3)
                {
                    throw new ResultException("新值请‘，’分割款式和颜色、尺码！");
                }
                string style_id = values[0];
                string color_id = values[1];
                string size_id = values[2];

                string sql_text = @"
--判断新值是否存在于档案中
DECLARE @style_id BIGINT,@color_id BIGINT,@size_id BIGINT
SELECT @style_id = id FROM dbo.b_style WHERE styleid = '" + style_id + @"'
SELECT @color_id = id FROM dbo.b_color WHERE colorid = '" + color_id + @"'
SELECT @size_id = id FROM dbo.b_size WHERE sizeid = '" + size_id + @"'

SELECT top 1 1
FROM dbo.b_clothing AS t1
WHERE t1.style_id = @style_id AND t1.color_id = @color_id AND t1.size_id = @size_id";

                builder.AppendLine(sql_text);
                if (!db.ExistsSql(builder.ToString(), new { }))
                {
                    throw new ResultException("请检查旧值和新值是否存在于单据或档案中！");
                }
            }

            return arr;
        }

        /// <summary>
        /// 拼接旧款式ID及名称
        /// </summary>
        public DbObject GetOrderStyleValue(DbBase db, CloudParamEntity p, string value)
        {
            // Resolves a style code to its id through a single-row query; the p argument is not
            // read.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT id FROM dbo.b_style WHERE styleid = '" + EscapeSql(value) + "';");
            return db.QueryItem(builder.ToString(), new { });
        }

        /// <summary>
        /// 拼接旧颜色ID及名称
        /// </summary>
        public DbObject GetOrderColorValue(DbBase db, CloudParamEntity p, string value)
        {
            // Same as GetOrderStyleValue, but looks up b_color by colorid.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT id FROM dbo.b_color WHERE colorid = '" + EscapeSql(value) + "';");
            return db.QueryItem(builder.ToString(), new { });
        }

        /// <summary>
        /// 拼接旧尺码ID及名称
        /// </summary>
        public DbObject GetOrderSizeValue(DbBase db, CloudParamEntity p, string value)
        {
            // Same as GetOrderStyleValue, but looks up b_size by sizeid.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SELECT id FROM dbo.b_size WHERE sizeid = '" + EscapeSql(value) + "';");
            return db.QueryItem(builder.ToString(), new { });
        }

        /// <summary>
        /// 修改旧新值分别获取SKUID
        /// </summary>
        public void GetReplaceSub(DbBase db, CloudParamEntity p, string temp, string tempsub, DbObject obj_old, DbObject obj_new)
        {
            // Creates the tempsub table and copies into it the u_indentsub quantities and prices
            // of the lines in the caller-named table. Lines with the old value get dtype 0 and
            // lines with the new value get dtype 1, keyed by order id. The condition strings
            // select which ids are compared for each mode.
            StringBuilder builder = new StringBuilder();
            string where1 = "";
            string where2 = "";

            //款式
            if (p.Get("rep_states").Value == "0")
            {
                // rep_states must be 0 to 4. Otherwise where1 and where2 stay empty and the
                // statement ends with a bare WHERE.
                where1 = "b.style_id = @old_style_id";
                where2 = "b.style_id = @new_style_id";
            }
            //颜色
            if (p.Get("rep_states").Value == "1")
            {
                where1 = "b.color_id = @old_color_id";
                where2 = "b.color_id = @new_color_id";
            }
            //尺码
            if (p.Get("rep_states").Value == "2")
            {
                where1 = "b.size_id = @old_size_id";
                where2 = "b.size_id = @new_size_id";
            }
            //款式+颜色
            if (p.Get("rep_states").Value == "3")
            {
                where1 = "b.style_id = @old_style_id AND b.color_id = @old_color_id";
                where2 = "b.style_id = @new_style_id AND b.color_id = @new_color_id";
            }
            //款式+颜色+尺码
            if (p.Get("rep_states").Value == "4")
            {
                where1 = "b.style_id = @old_style_id AND b.color_id = @old_color_id AND b.size_id = @old_size_id";
                where2 = "b.style_id = @new_style_id AND b.color_id = @new_color_id AND b.size_id = @new_size_id";
            }

            // CREATE TABLE has no preceding drop, so a table with this name must not already
            // exist.
            builder.AppendLine(@"
--获取明细数据
CREATE TABLE " + tempsub + @"
(
    dtype INT,
    id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    nums INT,
    j_cost NUMERIC(18,6),
    j_price NUMERIC(18,6),
    x_price NUMERIC(18,6),
    discount NUMERIC(18,6),
    s_price NUMERIC(18,6)
)
--旧值数据
INSERT INTO " + tempsub + @"(dtype,id,style_id,color_id,size_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT 0 AS dtype,a.code AS id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM dbo.u_indentsub a
INNER JOIN " + temp + " AS b ON b.id = a.code AND a.clothing_id = b.clothing_id" + $@"
WHERE {where1};

--新值数据
INSERT INTO " + tempsub + @"(dtype,id,style_id,color_id,size_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT 1 AS dtype,a.code AS id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM dbo.u_indentsub a
INNER JOIN " + temp + " AS b ON b.id = a.code AND a.clothing_id = b.clothing_id" + $@"
WHERE {where2}");

            // All six ids are bound whatever the mode, read from obj_old and obj_new under the
            // keys old_* and new_*. The SQL references only those its conditions name.
            db.Execute(builder.ToString(), new { old_style_id = obj_old.GetString("old_style_id"), old_color_id = obj_old.GetString("old_color_id"), old_size_id = obj_old.GetString("old_size_id"), new_style_id = obj_new.GetString("new_style_id"), new_color_id = obj_new.GetString("new_color_id"), new_size_id = obj_new.GetString("new_size_id") });
        }

        /// <summary>
        /// 根据值更改临时表数据
        /// </summary>
        public void UpdataTemp(DbBase db, CloudParamEntity p, string tempsub, DbObject obj_old, DbObject obj_new)
        {
            // Moves the dtype 0 (old-value) rows of tempsub onto the new value. Afterwards every
            // row in tempsub describes a SKU that will exist once the change is applied.
            StringBuilder builder = new StringBuilder();
            // The string holds a SET list, not a filter. In mode 3, for example, it becomes
            // a.style_id = @new_style_id, a.color_id = @new_color_id. A rep_states outside 0 to 4
            // leaves it empty and produces an empty SET.
            string where = "";

            //款式
            if (p.Get("rep_states").Value == "0")
            {
                where = "a.style_id = @new_style_id";
            }
            //颜色
            if (p.Get("rep_states").Value == "1")
            {
                where = "a.color_id = @new_color_id";
            }
            //尺码
            if (p.Get("rep_states").Value == "2")
            {
                where = "a.size_id = @new_size_id";
            }
            //款式+颜色
            if (p.Get("rep_states").Value == "3")
            {
                where = "a.style_id = @new_style_id, a.color_id = @new_color_id";
            }
            //款式+颜色+尺码
            if (p.Get("rep_states").Value == "4")
            {
                where = "a.style_id = @new_style_id, a.color_id = @new_color_id, a.size_id = @new_size_id";
            }

            // Only dtype 0 rows are changed; dtype 1 rows already carry the new value.
            builder.AppendLine($@"
--修改款式明细
--更新旧值数据
UPDATE a SET {where} FROM " + tempsub + " AS a WHERE a.dtype = 0;");

            db.Execute(builder.ToString(), new { old_style_id = obj_old.GetString("old_style_id"), old_color_id = obj_old.GetString("old_color_id"), old_size_id = obj_old.GetString("old_size_id"), new_style_id = obj_new.GetString("new_style_id"), new_color_id = obj_new.GetString("new_color_id"), new_size_id = obj_new.GetString("new_size_id") });
        }

        /// <summary>
        /// 修改获取款式编码临时表
        /// </summary>
        public void GetOrderStyleCodeTemp(DbBase db, string tempsub, string temp_style)
        {
            // Builds the temp_style table: each distinct order id and SKU from tempsub, together
            // with a style_code drawn once per (order, style) pair from dbo.func_id(). Every SKU
            // of the same style in the same order therefore shares one code.
            StringBuilder builder = new StringBuilder();

            // #temp is dropped and recreated on each run. Its GROUP BY calls dbo.func_id() once
            // per (id, style_id) group, and the second query joins that code onto every SKU row of
            // the group.
            builder.AppendLine(@"--修改明细
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT a.id,a.style_id,dbo.func_id() AS style_code
INTO #temp
FROM " + tempsub + @" AS a	
GROUP BY a.id,a.style_id

SELECT a.id,b.style_code,a.style_id,a.color_id,a.size_id
INTO " + temp_style + @"
FROM " + tempsub + @" AS a
INNER JOIN #temp AS b ON a.id = b.id AND a.style_id = b.style_id
GROUP BY a.id,b.style_code,a.style_id,a.color_id,a.size_id
ORDER BY a.id,a.style_id");

            db.Execute(builder.ToString(), new { });
        }

        /// <summary>
        /// 修改新增款式明细
        /// </summary>
        public void AddSub(DbBase db, CloudParamEntity p, string tempsub, string temp_style, DbObject obj_old, DbObject obj_new)
        {
            // Replaces the affected u_indentsub lines of each order in tempsub. It deletes the
            // lines carrying the old value and the lines carrying the new value, then inserts one
            // merged line per order and SKU. Quantities from both sources are summed. For example,
            // in mode 1 RED to BLUE, with S1/RED/M qty 3 and S1/BLUE/M qty 2, the order ends with
            // one S1/BLUE/M line of qty 5.
            StringBuilder builder = new StringBuilder();
            string where = "";
            string where1 = "";

            //款式
            if (p.Get("rep_states").Value == "0")
            {
                where = "b.style_id = @old_style_id";
                // rep_states must be 0 to 4. Otherwise both conditions stay empty and each DELETE
                // ends with a bare WHERE.
                where1 = "b.style_id = @new_style_id";
            }
            //颜色
            if (p.Get("rep_states").Value == "1")
            {
                where = "b.color_id = @old_color_id";
                where1 = "b.color_id = @new_color_id";
            }
            //尺码
            if (p.Get("rep_states").Value == "2")
            {
                where = "b.size_id = @old_size_id";
                where1 = "b.size_id = @new_size_id";
            }
            //款式+颜色
            if (p.Get("rep_states").Value == "3")
            {
                where = "b.style_id = @old_style_id AND b.color_id = @old_color_id";
                where1 = "b.style_id = @new_style_id AND b.color_id = @new_color_id";
            }
            //款式+颜色+尺码
            if (p.Get("rep_states").Value == "4")
            {
                where = "b.style_id = @old_style_id AND b.color_id = @old_color_id AND b.size_id = @old_size_id";
                where1 = "b.style_id = @new_style_id AND b.color_id = @new_color_id AND b.size_id = @new_size_id";
            }

            // Picks which tempsub rows supply the prices. rep_price "0" uses dtype 0 rows (the
            // lines that carried the old value), "1" uses dtype 1 rows (the lines that already had
            // the new value), and any other value keeps 0.
            int usetype = 0;

            //选择新值的时候，取新值
            if (p.Get("rep_price").Value == "0")
            {
                usetype = 0;
            };
            //选择旧值的时候，取旧值
            if (p.Get("rep_price").Value == "1")
            {
                usetype = 1;
            };

            // The order is required: both deletes run first, then #temp_other reads the lines that
            // remain, so the inserted rows are not counted there. Prices come from the price rows
            // joined on order and style only, and each price is the MAX across them. If an order
            // has no rows of the chosen dtype for that style, the prices come out NULL. style_code
            // reuses the code of surviving lines of the same order and style; only when none
            // survive does it fall back to the code from temp_style.
            builder.AppendLine($@"
--删除旧值明细数
DELETE a 
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
INNER JOIN " + tempsub + $@" AS c ON a.code = c.id
WHERE {where};

--删除新值明细数
DELETE a 
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
INNER JOIN " + tempsub + $@" AS c ON a.code = c.id
WHERE {where1};

--检查还存在的款式明细的单据
IF OBJECT_ID('tempdb..#temp_other')<>0 DROP TABLE #temp_other
SELECT a.code,b.style_id,MAX(a.style_code) AS style_code
INTO #temp_other
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
INNER JOIN (
    SELECT k1.id,k1.style_id 
    FROM " + tempsub + @" AS k1 
    GROUP BY k1.id,k1.style_id
) AS c ON a.code = c.id AND b.style_id = c.style_id
GROUP BY a.code,b.style_id

--插入新的明细数据
INSERT INTO dbo.u_indentsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),
       a.id,
       CASE WHEN ISNULL(e.style_code,'')!='' THEN e.style_code ELSE c.style_code END AS style_code,
       b.id AS clothing_id,
       SUM(a.nums) AS nums,
       MAX(d.j_cost) AS j_cost,
       MAX(d.j_price) AS j_price, 
       MAX(d.x_price) AS x_price,
       MAX(d.discount) AS discount, 
       MAX(d.s_price) AS s_price
FROM " + tempsub + @" AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id AND a.size_id = b.size_id
INNER JOIN " + temp_style + @" AS c ON a.id = c.id AND a.style_id = c.style_id AND a.color_id = c.color_id AND a.size_id = c.size_id
LEFT JOIN (
	SELECT id,style_id,j_cost,j_price,x_price,discount,s_price
	FROM " + tempsub + @"
	WHERE dtype = " + usetype + @"
	GROUP BY id,style_id,j_cost,j_price,x_price,discount,s_price
) AS d ON a.id = d.id AND a.style_id = d.style_id
LEFT JOIN #temp_other AS e ON a.id = e.code AND a.style_id = e.style_id
GROUP BY a.id,b.id,c.style_code,e.style_code");

            // Binds the same six ids as GetReplaceSub.
            db.Execute(builder.ToString(), new { old_style_id = obj_old.GetString("old_style_id"), old_color_id = obj_old.GetString("old_color_id"), old_size_id = obj_old.GetString("old_size_id"), new_style_id = obj_new.GetString("new_style_id"), new_color_id = obj_new.GetString("new_color_id"), new_size_id = obj_new.GetString("new_size_id") });
        }

        /// <summary>
        /// 修改新增款式款式明细
        /// </summary>
        public void AddStyleSub(DbBase db, CloudParamEntity p, string tempsub, DbObject obj_old, DbObject obj_new)
        {
            // Rebuilds u_indentstyle for the orders in tempsub, but only for modes 0, 3 and 4,
            // where the style itself changes. For modes 1 and 2 the builder stays empty and the
            // empty text is passed to Execute.
            StringBuilder builder = new StringBuilder();

            //款式或款式+颜色（替换，删除）
            if (p.Get("rep_states").Value == "0" || p.Get("rep_states").Value == "3" || p.Get("rep_states").Value == "4")
            {
                // Deletes every style row of the affected orders, then regroups their current
                // lines by style_code and style. boxid is 'R' followed by the last five characters
                // of '0000' plus the row number: row 1 gives R00001 and row 12 gives R00012.
                // ROW_NUMBER runs over the whole result, not per order, so the numbers continue
                // from one order to the next.
                builder.AppendLine(@"
--删除旧值明细数
DELETE a
FROM dbo.u_indentstyle AS a
INNER JOIN(
    SELECT id FROM " + tempsub + @" GROUP BY id
) AS c ON a.code = c.id

--插入新的款式明细数据
INSERT INTO dbo.u_indentstyle(id, code, boxid, style_id, nums, j_cost, j_price, x_price, discount, s_price)
SELECT a.style_code AS id, a.code, 'R' + right(cast('0000' + rtrim(ROW_NUMBER() OVER(ORDER BY b.style_id)) as varchar(20)), 5) AS boxid,
b.style_id, sum(a.nums), MAX(a.j_cost) AS j_cost, MAX(a.j_price) AS j_price, MAX(a.x_price) AS x_price, MAX(a.discount) AS discount, MAX(a.s_price) AS s_price
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN(
    SELECT id FROM " + tempsub + @" GROUP BY id
) AS c ON a.code = c.id
GROUP BY a.style_code, a.code, b.style_id");
            }

            db.Execute(builder.ToString(), new { old_style_id = obj_old.GetString("old_style_id"), old_color_id = obj_old.GetString("old_color_id"), old_size_id = obj_old.GetString("old_size_id"), new_style_id = obj_new.GetString("new_style_id"), new_color_id = obj_new.GetString("new_color_id"), new_size_id = obj_new.GetString("new_size_id") });
        }

        /// <summary>
        /// 删除订单备注模块明细
        /// </summary>
        public void DeleteOrderSub(DbBase db, CloudParamEntity p, string temp, DbObject obj_del)
        {
            // Deletes from u_indentsub the lines of orders in the caller-named table that carry
            // the value given in obj_del under the keys del_style_id, del_color_id and
            // del_size_id.
            StringBuilder builder = new StringBuilder();
            // rep_states must be 0 to 4; otherwise the condition stays empty and the DELETE ends
            // with a bare WHERE.
            string where = "";

            //款式
            if (p.Get("rep_states").Value == "0")
            {
                where = "b.style_id = @del_style_id";
            }
            //颜色
            if (p.Get("rep_states").Value == "1")
            {
                where = "b.color_id = @del_color_id";
            }
            //尺码
            if (p.Get("rep_states").Value == "2")
            {
                where = "b.size_id = @del_size_id";
            }
            //款式+颜色
            if (p.Get("rep_states").Value == "3")
            {
                where = "b.style_id = @del_style_id AND b.color_id = @del_color_id";
            }
            //款式+颜色+尺码
            if (p.Get("rep_states").Value == "4")
            {
                where = "b.style_id = @del_style_id AND b.color_id = @del_color_id AND b.size_id = @del_size_id";
            }

            // The join on both the order id and clothing_id limits the delete to lines that were
            // collected into the table.
            builder.AppendLine($@"
DELETE a
FROM dbo.u_indentsub a
INNER JOIN " + temp + $@" AS b ON b.id = a.code AND a.clothing_id = b.clothing_id
WHERE {where};");

            db.Execute(builder.ToString(), new { del_style_id = obj_del.GetString("del_style_id"), del_color_id = obj_del.GetString("del_color_id"), del_size_id = obj_del.GetString("del_size_id") });
        }

        /// <summary>
        /// 删除订单备注模块款式明细
        /// </summary>
        public void EditStyleSub(DbBase db, CloudParamEntity p, string tempsub, DbObject obj_del)
        {
            // Rebuilds u_indentstyle for every order listed in the given table, whatever the mode,
            // using the same delete-then-regroup script and the same boxid numbering as
            // AddStyleSub. It should run after the line deletes, because it reads the current
            // u_indentsub lines.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(@"
--删除旧值明细数
DELETE a 
FROM dbo.u_indentstyle AS a
INNER JOIN (
	SELECT id FROM " + tempsub + @" GROUP BY id
) AS c ON a.code = c.id

--插入新的款式明细数据
INSERT INTO dbo.u_indentstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT a.style_code AS id,a.code,'R'+right(cast('0000'+rtrim(ROW_NUMBER() OVER(ORDER BY b.style_id)) as varchar(20)),5) AS boxid,
b.style_id,sum(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN (
	SELECT id FROM " + tempsub + @" GROUP BY id
) AS c ON a.code = c.id
GROUP BY a.style_code,a.code,b.style_id");

            db.Execute(builder.ToString(), new { del_style_id = obj_del.GetString("del_style_id"), del_color_id = obj_del.GetString("del_color_id"), del_size_id = obj_del.GetString("del_size_id") });
        }

        /// <summary>
        /// 更新单据的金额
        /// </summary>
        public void UpdateSummany(DbBase db, string temp)
        {
            db.Execute(@"
UPDATE a SET a.znums=ISNULL(b.znums,0),a.spsums=ISNULL(b.spsums,0),a.jcsums=ISNULL(b.jcsums,0),a.xpsums=ISNULL(b.xpsums,0),a.jpsums=ISNULL(b.jpsums,0)
FROM dbo.u_indent AS a
LEFT JOIN (
	SELECT t1.code,sum(t1.nums) as znums,sum(t1.nums*t1.s_price) as spsums,sum(t1.nums*t1.j_cost) as jcsums,
	sum(t1.nums*t1.x_price) as xpsums,sum(t1.nums*t1.j_price) as jpsums 
	FROM u_indentsub AS t1
    INNER JOIN (
        SELECT id FROM " + temp + @" GROUP BY id
    ) AS t2 ON t1.code = t2.id 
    GROUP BY t1.code
) AS b ON a.id = b.code
INNER JOIN (
   SELECT id FROM " + temp + @" GROUP BY id
) AS c ON a.id = c.id", new { });
        }
    }
}

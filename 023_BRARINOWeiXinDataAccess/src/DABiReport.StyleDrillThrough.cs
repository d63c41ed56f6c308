/*
 * Builds three stock and sales drill-through views for one style, each by running a batch of T-SQL
 * through SqlBuilderEntity and then reshaping the rows it returns. The depot view and the size
 * view follow the same path. They gather counts into temp tables limited to the depots in #dpt and
 * write detail rows plus 合计 rows with SELECT INTO @@temptable. They then page the distinct depots
 * of the table named by t.TableName with PageExecTempTable. Finally they fetch the rows of the
 * paged depots and group them per depot into name/data objects on pt.Data. The colour view returns
 * its rows from one query without paging. The switches come from obj_params keys; P1001343, for
 * example, adds a filter on nonzero fcalcsums to document lines.
 */
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// BI报表
    /// </summary>
    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport
    {
        /// <summary>
        /// 一款多仓
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable GetStyleInfoStockDataThrough(DbBase db, string style_id, DbPageTable pt
            , DbObject obj_params, CloudParamEntity p)
        {
            // Returns one page of depots, each with per-colour-and-size stock, in-transit,
            // seven-day and cumulative sales for the style. byemp chooses whose depot-permission
            // table is read: when set, the employee id is used with an emp_ prefix, otherwise the
            // user id. Either way p.UserId is overwritten. Example: employeid 25 gives the suffix
            // emp_25, so the batch reads power_dptemp_25 in p.PowerDb_name.
            bool byemp = p.Get("byemp").ToBool();
            string user = "";
            if (byemp)
            {
                p.UserId = p.UserInfo.GetString("employeid");
                user = "emp_" + p.UserId;
            }
            else
            {
                p.UserId = p.UserInfo.GetString("userid");
                user = p.UserId;
            }

            // #dpt holds the ids of depots whose permission row has access = 1, and every later
            // insert is limited to these depots. It is dropped first so that a leftover #dpt on
            // the same connection does not make SELECT INTO fail.
            SqlBuilderEntity t = new SqlBuilderEntity(db);
            t.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + user + @" WHERE access = 1;"
            );

            //数量为0不显示
            bool chk_zero = p.Get("chk_zero").ToBool();
            // #temp_data collects rows from several sources per depot, colour and size, and each
            // source fills only its own measure column. The final select sums them with ISNULL, so
            // the NULLs left in the other columns count as 0.
            t.Sql.AppendLine(@"IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
	depot_id BIGINT,
	color_id BIGINT,
	size_id BIGINT,
	k_num INT,
	zt_nums INT,
	seven_retail_nums INT,
	lj_retail_nums INT,
)");

            // When zero rows are kept, every permitted depot is cross-joined (ON 1 = 1) with every
            // colour and size of the style and seeded with zeros, so combinations without stock or
            // sales still appear. Example: 3 depots and 2 colours in 4 sizes give 24 zero rows
            // before the real counts are added.
            if (!chk_zero)
                t.Sql.AppendLine(@"
INSERT INTO #temp_data(depot_id,color_id,size_id,k_num,zt_nums,seven_retail_nums,lj_retail_nums)
SELECT a.id AS depot_id,c.color_id,c.size_id,0 AS k_num,0 AS zt_nums,0 AS seven_retail_nums,0 AS lj_retail_nums
FROM dbo.b_depot AS a
INNER JOIN #dpt AS b ON a.id = b.id
INNER JOIN (
	SELECT a.color_id,a.size_id,0 AS k_num
	FROM dbo.b_clothing AS a
	INNER JOIN dbo.b_style AS b ON a.style_id = b.id
	INNER JOIN dbo.b_color AS c ON a.color_id = c.id
	INNER JOIN dbo.b_size AS d ON a.size_id = d.id
	WHERE a.style_id = @style_id
) AS c ON 1 = 1"); 
            // Stock is summed per depot, colour and size, with zero totals dropped. In-transit
            // quantity counts transfers confirmed by now that are not yet received, or are
            // received only later. The seven-day window runs from midnight six days ago to now,
            // which is today plus the six days before. Detail rows get ROW_NUMBER + 999 as
            // orderby, because the varchar number is converted to int for the addition. One total
            // row per colour and size, with the depot fields set to 合计, gets the plain ROW_NUMBER.
            // So the first detail row is 1000 and the first total row is 1.
            t.Sql.AppendLine(@"
INSERT INTO #temp_data(depot_id,color_id,size_id,k_num)
SELECT a.depot_id,b.color_id,b.size_id,SUM(a.k_num) AS k_num
FROM dbo.b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE 1 = 1
AND EXISTS(SELECT TOP 1 1 FROM #dpt t1 WHERE a.depot_id = t1.id)
AND b.style_id = @style_id
GROUP BY a.depot_id,b.color_id,b.size_id
HAVING SUM(a.k_num) != 0

INSERT INTO #temp_data(depot_id,color_id,size_id,zt_nums)
SELECT a.depot_id,b.color_id,b.size_id,SUM(a.nums) AS zt_nums
FROM dbo.view_stock_transport AS a 
LEFT JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON a.depot_id = c.id
WHERE EXISTS(SELECT TOP 1 1 FROM #dpt AS t1 WHERE a.depot_id = t1.id)
AND b.style_id = @style_id
AND a.sure_date <= GETDATE()
AND (a.get_sure = 0 or a.getsure_date > GETDATE())
GROUP BY a.depot_id,b.color_id,b.size_id

--七天销售
IF OBJECT_ID('tempdb..#temp_re_seven') <> 0 DROP TABLE #temp_re_seven
SELECT a.id,a.depot_id
INTO #temp_re_seven
FROM dbo.u_retail AS a (NOLOCK)
WHERE 1 = 1
AND EXISTS(SELECT TOP 1 1 FROM #dpt t1 WHERE a.depot_id = t1.id)
AND a.sure > 0 AND a.sure_date BETWEEN DATEADD(DAY,-6, CONVERT(VARCHAR(10), GETDATE(), 120)) AND GETDATE()

INSERT INTO #temp_data(depot_id,color_id,size_id,seven_retail_nums)
SELECT a.depot_id,c.color_id,c.size_id,SUM(b.nums) AS seven_retail_nums
FROM #temp_re_seven AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE 1 = 1 AND c.style_id = @style_id
" + (obj_params.GetBoolean("P1001343")?"AND ISNULL(b.fcalcsums, 0) != 0":"") + @"
GROUP BY a.depot_id,c.color_id,c.size_id

--累计销售
IF OBJECT_ID('tempdb..#temp_re_lj') <> 0 DROP TABLE #temp_re_lj
SELECT a.id,a.depot_id
INTO #temp_re_lj
FROM dbo.u_retail AS a (NOLOCK)
WHERE 1 = 1
AND EXISTS(SELECT TOP 1 1 FROM #dpt t1 WHERE a.depot_id = t1.id)
AND a.sure > 0

INSERT INTO #temp_data(depot_id,color_id,size_id,lj_retail_nums)
SELECT a.depot_id,c.color_id,c.size_id,SUM(b.nums) AS lj_retail_nums
FROM #temp_re_lj AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
WHERE 1 = 1 AND c.style_id = @style_id
" + (obj_params.GetBoolean("P1001343")?"AND ISNULL(b.fcalcsums, 0) != 0":"") + @"
GROUP BY a.depot_id,c.color_id,c.size_id

SELECT *
INTO @@temptable
FROM (
    SELECT CAST(ROW_NUMBER() OVER(ORDER BY MAX(b.depotid),MAX(c.colorid),d.showorder,MAX(d.sizeid)) AS VARCHAR(20))+999 AS orderby,
	       CAST(a.depot_id AS VARCHAR(30)) AS depot_id,
	       CAST(a.color_id AS VARCHAR(30)) AS color_id,
	       CAST(a.size_id AS VARCHAR(30)) AS size_id,
	       MAX(b.depotid) AS depotid,
	       MAX(b.s_name) AS depot_name,
	       MAX(c.colorid) AS colorid,
	       MAX(c.colorname) AS color_name,
	       MAX(d.sizeid) AS sizeid,
	       MAX(d.sizename) AS size_name,
           SUM(ISNULL(a.k_num,0)) AS k_num,
	       SUM(ISNULL(a.zt_nums,0)) AS zt_nums,
	       SUM(ISNULL(a.seven_retail_nums,0)) AS seven_retail_nums,
	       SUM(ISNULL(a.lj_retail_nums,0)) AS lj_retail_nums
    FROM #temp_data AS a
    INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
    INNER JOIN dbo.b_color AS c ON a.color_id = c.id
    INNER JOIN dbo.b_size AS d ON a.size_id = d.id
    GROUP BY a.depot_id,a.color_id,a.size_id,d.showorder
    UNION ALL
    SELECT CAST(ROW_NUMBER() OVER(ORDER BY MAX(c.colorid),d.showorder,MAX(d.sizeid)) AS VARCHAR(20)) AS orderby,
	       '合计' AS depot_id,
	       CAST(a.color_id AS VARCHAR(30)) AS color_id,
	       CAST(a.size_id AS VARCHAR(30)) AS size_id,
	       '合计' AS depotid,
	       '合计' AS depot_name,
	       MAX(c.colorid) AS colorid,
	       MAX(c.colorname) AS color_name,
	       MAX(d.sizeid) AS sizeid,
	       MAX(d.sizename) AS size_name,
           SUM(ISNULL(a.k_num,0)) AS k_num,
	       SUM(ISNULL(a.zt_nums,0)) AS zt_nums,
	       SUM(ISNULL(a.seven_retail_nums,0)) AS seven_retail_nums,
	       SUM(ISNULL(a.lj_retail_nums,0)) AS lj_retail_nums
    FROM #temp_data AS a
    INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
    INNER JOIN dbo.b_color AS c ON a.color_id = c.id
    INNER JOIN dbo.b_size AS d ON a.size_id = d.id
    GROUP BY a.color_id,a.size_id,d.showorder
) AS a");

            // Appended after the result select, so the temp tables are dropped in the same batch
            // only after @@temptable has been filled.
            t.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
IF OBJECT_ID('tempdb..#temp_re_seven') <> 0 DROP TABLE #temp_re_seven
IF OBJECT_ID('tempdb..#temp_re_lj') <> 0 DROP TABLE #temp_re_lj");

            // Runs the whole batch; @style_id in the SQL is bound from style_id here.
            t.Execute(new
            {
                depot_id = p.Depot_Id,
                style_id
            });

            // t_temp is spliced into the SQL text below as a table name, not passed as a
            // parameter.
            string t_temp = t.TableName;

            StringBuilder sbSql = new StringBuilder();
            // Gives one row per depot, including the 合计 pseudo depot, with its highest orderby.
            // This is what gets paged, so a page is a set of depots rather than a set of detail
            // rows.
            sbSql.AppendLine(@"
SELECT MAX(orderby) AS orderby,depot_id
FROM " + t_temp + @" AS a
GROUP BY depot_id");

            // With chk_zero set, no zero rows were seeded, but rows whose sums came out as zero
            // can remain. These are deleted here, before the page query runs, so depots left with
            // no rows drop out of the page.
            if (chk_zero)
            {
                db.Execute("DELETE a FROM " + t_temp + @" AS a WHERE ISNULL(a.k_num, 0) = 0 AND ISNULL(a.zt_nums, 0) = 0 AND ISNULL(a.seven_retail_nums, 0) = 0 AND ISNULL(a.lj_retail_nums, 0) = 0");
            }
            pt.Sql = sbSql.ToString();
            // orderby is the page key. Each depot's value is the MAX of its rows, so real depots
            // carry values of 1000 or more.
            pt.PrimaryKey = "orderby";
            // After this call, pt.MainTempTable is joined and read as the current page of depots.
            db.PageExecTempTable(pt, new PageEvent());

            StringBuilder sbSql1 = new StringBuilder();
            // Copies from t_temp only the rows of depots on the current page, matched on depot_id
            // as text. They are returned in orderby order, so each depot's rows stay in report
            // order when grouped below.
            sbSql1.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
	orderby INT,
	depot_id VARCHAR(30),
	color_id VARCHAR(30),
	size_id VARCHAR(30),
	depotid VARCHAR(100),
	depot_name VARCHAR(100),
    colorid VARCHAR(100),
	color_name VARCHAR(100),
    sizeid VARCHAR(100),
	size_name VARCHAR(100),
    k_num INT,
    zt_nums INT,
    seven_retail_nums INT,
    lj_retail_nums INT
)

INSERT INTO #temp_data(orderby,depot_id,color_id,size_id,depotid,depot_name,colorid,color_name,
					   sizeid,size_name,k_num,zt_nums,seven_retail_nums,lj_retail_nums)
SELECT a.orderby,a.depot_id,a.color_id,a.size_id,a.depotid,a.depot_name,a.colorid,a.color_name,
       a.sizeid,a.size_name,a.k_num,a.zt_nums,a.seven_retail_nums,a.lj_retail_nums
FROM " + t_temp + @" AS a
INNER JOIN " + pt.MainTempTable + @" AS b ON a.depot_id = b.depot_id

SELECT orderby,depot_id,depotid,depot_name,colorid,color_name,sizeid,size_name,k_num,zt_nums,seven_retail_nums,lj_retail_nums
FROM #temp_data
ORDER BY orderby");

            t.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data");

            DbArray listAll = db.Query(sbSql1.ToString());

            // Gives one entry per depot on the page; the loop walks these to build the output.
            DbArray listTable = db.Query("SELECT * FROM " + pt.MainTempTable);

            DbArray list = new DbArray();
            foreach (DbObject item in listTable)
            {
                // Picks this depot's rows from listAll by comparing depot_id as strings and turns
                // them into a DbArray through a JSON round trip.
                DbArray l_new = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson<DbObject[]>(listAll.Where(x => x.GetString("depot_id") == item.GetString("depot_id")).ToArray()));
                // A paged depot with no detail rows is left out, so the output can hold fewer
                // entries than the page.
                if (l_new.Count > 0)
                {
                    DbObject _Obj = new DbObject();
                    // The name is the depot_name of the depot's first row; for the total group it
                    // is 合计.
                    _Obj.Add("name", l_new[0]["depot_name"].ToString());
                    _Obj.Add("data", l_new);
                    list.Add(_Obj);
                }
            }
            // Only Data is replaced with the per-depot groups; the other fields of pt are returned
            // as PageExecTempTable left them.
            pt.Data = list;
            return pt;
        }

        /// <summary>
        /// 一款多色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyleInfoColorDataThrough(DbBase db, string style_id, DbObject obj_params, CloudParamEntity p)
        {
            // Returns one row per colour of the style with net receipts, sales and stock across
            // the permitted depots, plus a 合计 row, from a single query without paging. The SQL
            // joins #dpt but does not create it, so #dpt must exist by the time the batch runs.
            SqlBuilderEntity t = new SqlBuilderEntity(db, p);
            t.AddPowerDepot2(p);

            // Each source inserts its own rows into #temp, and the grouped select gives in_nums as
            // receipts minus issues: for example, 50 received and 20 issued gives 30. Only
            // documents with sure = 1 count. The 合计 row is summed before the all-zero delete,
            // which cannot change it because deleted rows add nothing. If every measure is zero,
            // the total row is deleted too and the result is empty. The total's orderby '99' sorts
            // after the colour rows' '1'.
            t.Sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
CREATE TABLE #temp
(
	color_id VARCHAR(50),
	indepot_nums INT,
	outdepot_nums INT,
	retail_nums INT,
	stock_nums INT,
)
INSERT INTO #temp(color_id,indepot_nums)
SELECT c.color_id,SUM(b.nums) AS indepot_nums
FROM dbo.u_indepot AS a
INNER JOIN dbo.u_indepotsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #dpt AS t1 ON a.depot_id = t1.id
WHERE c.style_id = @style_id AND a.sure = 1
GROUP BY c.color_id

INSERT INTO #temp(color_id,outdepot_nums)
SELECT c.color_id,SUM(b.nums) AS outdepot_nums
FROM dbo.u_outdepot AS a
INNER JOIN dbo.u_outdepotsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #dpt AS t1 ON a.depot_id = t1.id
WHERE c.style_id = @style_id AND a.sure = 1
GROUP BY c.color_id

INSERT INTO #temp(color_id,retail_nums)
SELECT c.color_id,SUM(b.nums) AS retail_nums
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #dpt AS t1 ON a.depot_id = t1.id
WHERE c.style_id = @style_id AND a.sure = 1 " + (obj_params.GetBoolean("P1001343")?"AND ISNULL(b.fcalcsums, 0) != 0":"") + @"
GROUP BY c.color_id

INSERT INTO #temp(color_id,stock_nums)
SELECT b.color_id,SUM(a.k_num) AS stock_nums
FROM dbo.b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN #dpt AS t1 ON a.depot_id = t1.id
WHERE b.style_id = @style_id
GROUP BY b.color_id

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
    orderby VARCHAR(10),
    color_id VARCHAR(50),
	colorid VARCHAR(100),
	color_name VARCHAR(100),
	in_nums INT,
	retail_nums INT,
	stock_nums INT,
)
INSERT INTO #temp_data(orderby,color_id,colorid,color_name,in_nums,retail_nums,stock_nums)
SELECT '1' AS orderby,a.color_id,MAX(b.colorid) AS colorid,MAX(b.colorname) AS color_name,
	   ISNULL(SUM(a.indepot_nums) ,0) - ISNULL(SUM(a.outdepot_nums) ,0) AS in_nums,
       ISNULL(SUM(a.retail_nums) ,0) AS retail_nums,ISNULL(SUM(a.stock_nums) ,0) AS stock_nums
FROM #temp AS a
INNER JOIN dbo.b_color AS b ON a.color_id = b.id
GROUP BY a.color_id

INSERT INTO #temp_data(orderby,colorid,color_name,in_nums,retail_nums,stock_nums)
SELECT '99' AS orderby,'合计' AS colorid,'' AS color_name,
	   ISNULL(SUM(in_nums) ,0) AS in_nums,
       ISNULL(SUM(a.retail_nums) ,0) AS retail_nums,ISNULL(SUM(a.stock_nums) ,0) AS stock_nums 
FROM #temp_data AS a

DELETE a FROM #temp_data AS a WHERE ISNULL(a.in_nums,0) = 0 AND ISNULL(a.retail_nums,0) = 0 AND ISNULL(a.stock_nums,0) = 0

UPDATE a SET a.in_nums = CASE WHEN ISNULL(a.in_nums,0)=0 THEN '' ELSE a.in_nums END FROM #temp_data AS a
UPDATE a SET a.retail_nums = CASE WHEN ISNULL(a.retail_nums,0)=0 THEN '' ELSE a.retail_nums END FROM #temp_data AS a
UPDATE a SET a.stock_nums = CASE WHEN ISNULL(a.stock_nums,0)=0 THEN '' ELSE a.stock_nums END FROM #temp_data AS a

SELECT * 
FROM #temp_data
ORDER BY orderby,colorid");

            // Appended after the final SELECT so the drops run once the result set has been
            // produced.
            t.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data");

            // Only @style_id is bound; this view takes no depot or page arguments.
            return t.Query(new
            {
                style_id
            });
        }

        /// <summary>
        /// 一色多码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbPageTable GetStyleInfoSizeDataThrough(DbBase db, string style_id, string color_id, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            // Returns one page of depots for one colour of the style. Each depot has net receipts,
            // sales and stock per size plus its own 合计 size row. A 合计 pseudo depot sums all
            // depots. As in the colour view, #dpt is joined but not created in this SQL.
            SqlBuilderEntity t = new SqlBuilderEntity(db, p);
            t.AddPowerDepot2(p);

            // P1001301 caps, through TOP, how many depot rows the page query may take; 0 falls
            // back to 100.
            int nums = obj_params.GetInt32("P1001301");
            if (nums == 0)
                nums = 100;

            bool P1001303 = obj_params.GetBoolean("P1001303");
            StringBuilder sbAnd = new StringBuilder();
            // With P1001303 set, receipt, issue and sales lines are excluded when their clothing
            // belongs to a style with st_wl = 1. Here b is the line-table alias in those three
            // queries; the stock query gets no such filter.
            if (P1001303)
            {
                sbAnd.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
            }

            // Source rows go into #temp per depot and size, and the grouped select turns them into
            // in_nums = receipts minus issues, with orderby '99'. Per-size totals then go into a
            // pseudo depot whose id comes from dbo.func_id(), with orderby '1' and depotid 合计, so
            // it sorts before the real depots. Only rows with at least one nonzero measure reach
            // @@temptable.
            t.Sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
CREATE TABLE #temp
(
	depot_id BIGINT,
	size_id BIGINT,
	indepot_nums INT,
	outdepot_nums INT,
	retail_nums INT,
	stock_nums INT,
)
INSERT INTO #temp(depot_id,size_id,indepot_nums)
SELECT a.depot_id,c.size_id,SUM(b.nums) AS indepot_nums
FROM dbo.u_indepot AS a
INNER JOIN dbo.u_indepotsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #dpt AS t1 ON a.depot_id = t1.id
WHERE c.style_id = @style_id AND c.color_id = @color_id AND a.sure = 1
" + sbAnd.ToString() + @"
" + (obj_params.GetBoolean("P1001343")?"AND ISNULL(b.fcalcsums, 0) != 0":"") + @"
GROUP BY a.depot_id,c.size_id

INSERT INTO #temp(depot_id,size_id,outdepot_nums)
SELECT a.depot_id,c.size_id,SUM(b.nums) AS outdepot_nums
FROM dbo.u_outdepot AS a
INNER JOIN dbo.u_outdepotsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #dpt AS t1 ON a.depot_id = t1.id
WHERE c.style_id = @style_id AND c.color_id = @color_id AND a.sure = 1
" + sbAnd.ToString() + @"
" + (obj_params.GetBoolean("P1001343")?"AND ISNULL(b.fcalcsums, 0) != 0":"") + @"
GROUP BY a.depot_id,c.size_id

INSERT INTO #temp(depot_id,size_id,retail_nums)
SELECT a.depot_id,c.size_id,SUM(b.nums) AS retail_nums
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #dpt AS t1 ON a.depot_id = t1.id
WHERE c.style_id = @style_id AND c.color_id = @color_id AND a.sure = 1 " + (obj_params.GetBoolean("P1001343")?"AND ISNULL(b.fcalcsums, 0) != 0":"") + @"
" + sbAnd.ToString() + @"
" + (obj_params.GetBoolean("P1001343")?"AND ISNULL(b.fcalcsums, 0) != 0":"") + @"
GROUP BY a.depot_id,c.size_id

INSERT INTO #temp(depot_id,size_id,stock_nums)
SELECT a.depot_id,b.size_id,SUM(a.k_num) AS stock_nums
FROM dbo.b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN #dpt AS t1 ON a.depot_id = t1.id
WHERE b.style_id = @style_id AND b.color_id = @color_id
GROUP BY a.depot_id,b.size_id

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT '99' AS orderby,a.depot_id,a.size_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,
	   MAX(c.showorder) AS showorder,MAX(c.sizeid) AS sizeid,ISNULL(SUM(a.indepot_nums) ,0) - ISNULL(SUM(a.outdepot_nums) ,0) AS in_nums,
       ISNULL(SUM(a.retail_nums) ,0) AS retail_nums,ISNULL(SUM(a.stock_nums) ,0) AS stock_nums
INTO #temp_data
FROM #temp AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
INNER JOIN dbo.b_size AS c ON a.size_id = c.id
GROUP BY a.depot_id,a.size_id

DECLARE @hjdepot_id BIGINT
SET @hjdepot_id = dbo.func_id()

INSERT INTO #temp_data(orderby,depot_id,size_id,depotid,depot_name,showorder,sizeid,in_nums,retail_nums,stock_nums)
SELECT '1' AS orderby,@hjdepot_id AS depot_id,size_id,'合计','',MAX(showorder) AS showorder,MAX(sizeid) AS sizeid,SUM(in_nums) AS in_nums,
       SUM(retail_nums) AS retail_nums,SUM(stock_nums) AS stock_nums
FROM #temp_data
GROUP BY size_id

SELECT *
INTO @@temptable
FROM #temp_data AS a
WHERE a.in_nums != 0 OR a.retail_nums != 0 OR a.stock_nums != 0");

            t.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data");

            // Binds @style_id and @color_id for the batch.
            t.Execute(new
            {
                style_id,
                color_id
            });
            string t_temp = t.TableName;

            StringBuilder sbSql = new StringBuilder();
            // Gives one row per depot, limited by TOP nums: for example, P1001301 = 20 lets at
            // most 20 depot rows, the pseudo depot included, reach the pager.
            sbSql.AppendLine(@"
SELECT TOP " + nums + @" MAX(orderby) AS orderby,depot_id,MAX(depotid) AS depotid
FROM " + t_temp + @" AS a
GROUP BY depot_id");
            pt.Sql = sbSql.ToString();
            // orderby alone repeats '99' for every real depot, so depotid is added to tell the
            // depots apart in the page key.
            pt.PrimaryKey = "orderby,depotid";
            db.PageExecTempTable(pt, new PageEvent());

            StringBuilder sbSql1 = new StringBuilder();
            // Copies the paged depots' size rows with suborderby '11', then adds one 合计 size row
            // per depot summing them, with the depot's highest showorder. Zeros are then set to
            // NULL and cast to '' in the final select, so zero cells print blank. For example, a
            // size with no sales shows an empty retail_nums.
            sbSql1.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
	suborderby VARCHAR(10),
	orderby VARCHAR(10),
	depot_id BIGINT,
	size_id BIGINT,
	depotid VARCHAR(100),
	depot_name VARCHAR(100),
    showorder VARCHAR(100),
	sizeid VARCHAR(100),
	in_nums INT,
	retail_nums INT,
	stock_nums INT,
)

INSERT INTO #temp_data(suborderby,orderby,depot_id,size_id,depotid,depot_name,showorder,sizeid,in_nums,retail_nums,stock_nums)
SELECT '11' AS suborderby,a.orderby,a.depot_id,a.size_id,a.depotid,a.depot_name,a.showorder,a.sizeid,
       a.in_nums,a.retail_nums,a.stock_nums
FROM " + t_temp + @" AS a
INNER JOIN " + pt.MainTempTable + @" AS b ON a.depot_id = b.depot_id

INSERT INTO #temp_data(suborderby,orderby,depot_id,depotid,depot_name,a.showorder,sizeid,in_nums,retail_nums,stock_nums)
SELECT '99'AS suborderby,MAX(a.orderby) AS orderby,depot_id,MAX(depotid) AS depotid,MAX(depot_name) AS depot_name,MAX(a.showorder) AS showorder,
       '合计' AS sizeid,SUM(in_nums) AS in_nums,SUM(retail_nums) AS retail_nums,
       SUM(stock_nums) AS stock_nums
FROM #temp_data AS a
GROUP BY a.depot_id

UPDATE a SET a.in_nums = CASE WHEN ISNULL(a.in_nums,0)=0 THEN NULL ELSE a.in_nums END FROM #temp_data AS a
UPDATE a SET a.retail_nums = CASE WHEN ISNULL(a.retail_nums,0)=0 THEN NULL ELSE a.retail_nums END FROM #temp_data AS a
UPDATE a SET a.stock_nums = CASE WHEN ISNULL(a.stock_nums,0)=0 THEN NULL ELSE a.stock_nums END FROM #temp_data AS a

SELECT depot_id,depotid,depot_name,sizeid,ISNULL(CAST(in_nums AS VARCHAR(10)),'') AS in_nums,
       ISNULL(CAST(retail_nums AS VARCHAR(10)),'') AS retail_nums,ISNULL(CAST(stock_nums AS VARCHAR(10)),'') AS stock_nums
FROM #temp_data
ORDER BY orderby,depotid,showorder,sizeid");

            t.AppendLine(@"IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data");

            // Here depot_id comes from the page table, while the matching below compares it with
            // the detail rows' depot_id as strings.
            DbArray listTable = db.Query("SELECT * FROM " + pt.MainTempTable);

            DbArray listAll = db.Query(sbSql1.ToString());

            DbArray list = new DbArray();
            foreach (DbObject item in listTable)
            {
                // Matching is on the text of depot_id, and the pseudo depot's func_id value
                // matches its own rows the same way.
                DbArray l_new = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson<DbObject[]>(listAll.Where(x => x.GetString("depot_id") == item.GetString("depot_id")).ToArray()));
                if (l_new.Count > 0)
                {
                    DbObject _Obj = new DbObject();
                    // The name joins the depot code and name with a space. For the pseudo depot it
                    // is 合计 followed by a space, since its depot_name is empty.
                    _Obj.Add("name", l_new[0]["depotid"].ToString() + " " + l_new[0]["depot_name"].ToString());
                    _Obj.Add("data", l_new);
                    list.Add(_Obj);
                }
            }
            pt.Data = list;
            return pt;
        }
    }
}

/*
 * Reads and writes transfer bills (the u_move, u_msell and u_outindentset families) by building
 * SQL Server batches, many of which stage rows in temp tables before a paged read. The list
 * methods follow one pattern: build one SELECT per bill source, append a WHERE fragment from
 * GetFilterSqlIn or GetFilterSqlOut, UNION ALL the sources into the caller-named temp_main with a
 * descending ROW_NUMBER as xuhao, then page it by xuhao. The matching GetMoveInBySummery,
 * GetMoveOutBySummery and GetWholeSaleMoveInBySummeryBySub read that same temp_main, so they must
 * run after the pager that filled it. For writing lines, CreateTMP creates an empty
 * style/colour/size/nums table, and AddStyleAndSub or AddOutStyleAndSub then rebuild a bill's
 * style and detail rows from it.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// Stateless data-access class; every method takes its DbBase or DbFactory from the caller, so
    /// transactions and connection lifetime belong to the caller.
    /// </summary>
    public class DAMove
    {
        /// <summary>
        /// Returns one u_move row by primary key through the DbFactory overload, which takes the
        /// parameters wrapped in an object array.
        /// </summary>
        public DbObject getItem(DbFactory db, string id)
        {
            string sql = "SELECT * FROM u_move WHERE id = @id";

            return db.QueryItem(sql,
                    new object[]{
                     new { id = id }
                });
        }

        /// <summary>
        /// 获取移库单数据
        /// </summary>
        /// <param name="pt">查询主表</param>
        /// <param name="p">数据筛选条件</param>
        public DbPageTable GetCashierMoveData(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            // Phase one filters u_move and lets PageExecTempTable store the ids of the requested
            // page in pt.MainTempTable; phase two joins back to those ids to add names and totals.
            StringBuilder sql = new StringBuilder();
            //获取移库单主表数据
            sql.AppendLine(@"
SELECT a.id,a.code,a.cr_date
FROM u_move AS a
WHERE 1 = 1");
            // This depot condition is always present, so @filter_depot_id (p.Depot_Id) must be
            // supplied even when no other filter is set.
            sql.AppendLine("AND a.setdepot_id = @filter_depot_id");//根据登陆部门获取只显示当前部门的单据

            // The test reads filter_cr_user, but the clause binds @filter_username, which is
            // filled from the logged-in user's username, not from the filter value.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))//单据制单人
            {
                sql.AppendLine("AND a.cr_name = @filter_username");
            }
            if (!string.IsNullOrWhiteSpace(p.Get("filter_states").Value))//单据状态
            {
                sql.AppendLine("AND a.states = @filter_states");
            }

            // The date range is applied only when neither bound is the "-1" sentinel; filter_date
            // then picks the column: 0 gives cr_date, 1 gives chk_date, 2 gives sure_date, and any
            // other value adds no date clause.
            if (p.Get("filter_begdate").Value != "-1" && p.Get("filter_enddate").Value != "-1")//如果指定了查询时间，才进行过滤
            {
                if (p.Get("filter_date").Value == "0")//如果是根据制单时间进行查询
                {
                    sql.AppendLine("AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")//如果是根据审核时间进行查询
                {
                    sql.AppendLine("AND a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")//如果是根据结案时间进行查询
                {
                    sql.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }

            // The search text matches, by substring, the code or name of the sending depot
            // (setdepot_id) or the receiving depot (depot_id), or one of five text columns on the
            // bill; one hit on any of them keeps the row.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))//如果填写了类容搜索，则过滤数据内容
            {
                sql.AppendLine(@"AND (
EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR a.code like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.cz_code like '%'+@filter_search_text+'%' 
OR a.selltype like '%'+@filter_search_text+'%')");
            }
            // With system flag P1002033 on, a bill is kept if one of its u_movestyle styles
            // belongs to a brand the user has selected in plat_user_brand, or if it has states 0
            // and no u_movestyle rows at all, so new empty drafts stay visible.
            if (p.SystemParams.GetBoolean("P1002033"))//根据品牌过滤数据
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_movestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @system_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_move AS s1 (NOLOCK)
	    LEFT JOIN u_movestyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            // Paging order comes from PrimaryKey, so page boundaries follow newest cr_date first,
            // with code breaking ties.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "cr_date DESC,code";
            // The anonymous object supplies every parameter the optional clauses might use; an
            // unused one does no harm, but a clause whose parameter is missing here would fail.
            db.PageExecTempTable(pt, new object[] {
                new {
                    system_user_id = p.UserInfo.GetString("system_user_id"),
                    filter_depot_id = p.Depot_Id,
                    filter_cr_user = p.Get("filter_cr_user").Value,
                    filter_username = p.UserInfo.GetString("username"),
                    filter_states = p.Get("filter_states").Value,
                    filter_begdate = p.Get("filter_begdate").Value,
                    filter_enddate = p.Get("filter_enddate").Value,
                    filter_search_text = p.Get("filter_search_text").Value
                }
            });
            #region 通过从部位合并款色数据
            // The second batch reads only the page's ids from pt.MainTempTable, so the enrichment
            // queries touch one page of bills, not the whole filtered set.
            sql = new StringBuilder();
            // Totals come from u_movesub; for example lines (3 pcs, x_price 100, s_price 80) and
            // (2 pcs, 50, 40) give znums 5, xpsums 400 and spsums 320. Bills with no lines, no
            // plan or no u_tmtake rows keep NULL in those columns because each UPDATE uses an
            // inner join.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.states,a.code,a.set_date,a.selltype,a.bill,a.cz_code,a.comment,
       CAST(a.setmerchant_id AS VARCHAR(50)) AS setmerchant_id,
       CAST(a.setdepot_id AS VARCHAR(50)) AS setdepot_id,
       b.depotid AS setdepotid,b.s_name AS setdepot_name,
       CAST(a.merchant_id AS VARCHAR(50)) AS merchant_id,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       c.depotid AS depotid,c.s_name AS depot_name,
       a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
       a.byref
INTO #temp
FROM " + pt.MainTempTable + @" AS tb2
INNER JOIN dbo.u_move AS a ON tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id

/*
	数量 znums
	现价金额 xpsums  
	结算金额 spsums
*/
ALTER TABLE #temp ADD znums INT
ALTER TABLE #temp ADD xpsums NUMERIC(18,6)
ALTER TABLE #temp ADD spsums NUMERIC(18,6)

UPDATE a SET a.znums = b.znums,a.xpsums = b.xpsums,a.spsums = b.spsums
FROM #temp AS a
INNER JOIN (
	SELECT t2.id,SUM(t1.nums) AS znums,SUM(t1.x_price * t1.nums) AS xpsums,SUM(t1.s_price * t1.nums) AS spsums
	FROM dbo.u_movesub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

/*
	通知数量 plan_nums
*/
ALTER TABLE #temp ADD plan_nums INT

UPDATE a SET a.plan_nums = b.plan_nums
FROM #temp AS a
INNER JOIN (
	SELECT t3.id,SUM(t2.nums) AS plan_nums
	FROM dbo.u_moveplan AS t1
    INNER JOIN dbo.u_moveplansub AS t2 ON t1.id = t2.code
	INNER JOIN #temp AS t3 ON t1.cz_id = t3.id
	GROUP BY t3.id
) AS b ON a.id = b.id

/*
	扫描收货 fcfs_nums
*/
ALTER TABLE #temp ADD fcfs_nums INT

UPDATE a SET a.fcfs_nums = b.fcfs_nums
FROM #temp AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.d_nums) AS fcfs_nums 
    FROM u_tmtake AS t1
    GROUP BY t1.code
) AS b ON a.id = b.code

SELECT * FROM #temp ORDER BY cr_date DESC,code");

            // The page shape (paging info from phase one) is kept and only Data is replaced with
            // the enriched rows, ordered the same way as the paging key.
            pt.Data = db.Query(sql.ToString(), null);
            return pt;
            #endregion
        }

        /// <summary>
        /// 获取移库出库单从表数据（第一个界面款色从表数据列表）
        /// </summary>
        public DbPageTable GetCashierMoveSubInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Builds the line list of one bill, grouped according to filter_group; the final
            // SELECT reads #temp_merge, which only the three grouping branches below create.
            SqlBuilderEntity stb = new SqlBuilderEntity(db, p);
            // #temp holds at most the single bill whose id is passed as @id at Execute.
            stb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id
INTO #temp
FROM dbo.u_move AS a (NOLOCK)
WHERE a.id = @id;");
            if (p.Get("filter_group").Value == "款式")
            {
                // Style grouping: quantities and amounts from u_movesub are summed per style, and
                // prices take the MAX of the lines. Styles that exist only as u_movestyle headers
                // with zero or NULL nums and are not already in #temp_merge are then appended, so
                // a style with no size lines still shows as a row.
                stb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_movesub AS b ON tb.id = b.code
WHERE 1 = 1

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(c.image_url) AS image_url
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY b.style_id

IF OBJECT_ID('tempdb..#temp_main_bysty') <> 0 DROP TABLE #temp_main_bysty
SELECT b.style_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main_bysty
FROM #temp AS tb
INNER JOIN dbo.u_movestyle AS b ON tb.id = b.code
WHERE ISNULL(b.nums, 0) = 0
AND NOT EXISTS(SELECT 1 FROM #temp_merge AS m WHERE m.style_id = CAST(b.style_id AS VARCHAR(50)))

INSERT INTO #temp_merge(style_id,styleid,style_name,nums,x_price,s_price,xpsums,spsums,image_url)
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(c.image_url) AS image_url
FROM #temp_main_bysty AS a
LEFT JOIN dbo.b_style AS c ON a.style_id = c.id
GROUP BY a.style_id");
                // Sets the paging sort used by PageQuery for this grouping.
                pt.PrimaryKey = "styleid";
            }
            if (p.Get("filter_group").Value == "款色")
            {
                // Style-and-colour grouping uses the colour image from b_stylesubc and falls back
                // to the style image when it is blank; because b_stylesubc is inner-joined, a
                // style/colour pair with no b_stylesubc row is left out.
                stb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_movesub AS b ON tb.id = b.code
WHERE 1 = 1

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,CAST(b.color_id AS VARCHAR(50)) AS color_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,    
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(CASE WHEN ISNULL(f.image_url, '') = '' THEN c.image_url ELSE f.image_url END) AS image_url
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id");
                pt.PrimaryKey = "styleid,colorid";
            }
            if (p.Get("filter_group").Value == "款号")
            {
                // The 款号 grouping goes down to style, colour and size, so each row is one SKU;
                // images follow the same colour-then-style fallback.
                stb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_movesub AS b ON tb.id = b.code
WHERE 1 = 1

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,
       MAX(e.sizeid) AS sizeid,
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(CASE WHEN ISNULL(f.image_url, '') = '' THEN c.image_url ELSE f.image_url END) AS image_url
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_size AS e ON b.size_id = e.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id,b.size_id");
                pt.PrimaryKey = "styleid,colorid,sizeid";
            }

            // The merged rows are copied INTO @@temptable so they outlive this batch; the table is
            // then read back through stb.TableName.
            stb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");

            // Only the bill id is bound here; every grouping branch shares this single parameter.
            stb.Execute(new { id = p.Get("id").Value });
            string tablename = stb.TableName;

            StringBuilder sql = new StringBuilder();
            // The paged query reads the result table built above, so PrimaryKey must name columns
            // of the chosen grouping, which each branch sets.
            sql.AppendLine("SELECT * FROM " + tablename + " AS a");
            pt.Sql = sql.ToString();
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// 添加移库主表数据
        /// </summary>
        public void AddCashierMove(DbBase db, object data)
        {
            // Inserts one u_move header row; the columns come from the properties of data.
            db.Insert("u_move", data);
        }
        /// <summary>
        /// 修改数据
        /// </summary>
        public void Edit(DbBase db, object data, string id)
        {
            // Updates the u_move row whose id matches; only the properties present in data are
            // written.
            db.Update("u_move", data, new { id = id });
        }

        /// <summary>
        /// 验证移库单状态
        /// </summary>
        public void CheckMoveStates(DbBase db, string id)
        {
            // Guard for edits: it throws a ResultException instead of returning a status, so
            // callers simply call it before changing a bill.
            DbObject move = db.QueryItem("SELECT * FROM u_move WHERE id = @id", new { id = id });
            // Checks run in order, so a deleted bill reports deletion first and a closed bill
            // (ov_sure) reports closing before approval or posting (chk_sure or sure).
            if (move.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }
            else if (move.GetInt32("ov_sure") > 0)
            {
                throw new ResultException("单据已结案，不允许此操作！");
            }
            else if (move.GetInt32("chk_sure") > 0 || move.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已审核登账，不允许此操作！");
            }
        }

        /// <summary>
        /// 根据id删除移库单
        /// </summary>
        public void DeleteCashierMove(DbBase db, string id)
        {
            // Line tables are cleared before the header row, and the u_form_ref rows keyed by the
            // same id are removed last.
            db.Execute("delete from u_movestyle where code=@id", new { id = id });
            db.Execute("delete from u_movesub where code=@id", new { id = id });
            db.Execute("delete from u_move where id=@id", new { id = id });
            db.Execute("delete from u_form_ref where code=@id", new { id = id });//删除外围表信息
        }

        /// <summary>
        /// 获取移库收货分页数据
        /// </summary>
        public DbPageTable GetMoveInPager(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type, string temp_main, int by_stock_user)
        {
            // Receiving-side list: confirmed (sure > 0) bills from three sources, tagged by
            // itemname, are unioned into temp_main and paged.
            StringBuilder sql = new StringBuilder();
            // The three source SELECTs must keep the same column count, order and types because
            // they are combined with SELECT * and UNION ALL; adding a column to one means adding
            // it to all three.
            sql.AppendLine($@"
--同区收货
IF OBJECT_ID('tempdb..#temp_move') <> 0 DROP TABLE #temp_move;
SELECT '同区收货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.getstates AS states, a.boxid,
	   setdpt.s_name AS setdepotname, dpt.s_name AS depotname,a.znums, a.sure_date, a.getsure_date, a.cr_name,
	   a.getsure_name, a.comment, a.get_comment, d.prn_count, d.prn_name, d.prn_date,
	   CAST(g.id AS VARCHAR(50)) AS order_id, g.boxid AS order_boxid, h.name AS customer_name
INTO #temp_move
FROM dbo.u_move AS a
INNER JOIN dbo.b_depot AS setdpt ON a.setdepot_id = setdpt.id
INNER JOIN dbo.b_depot AS dpt ON a.depot_id = dpt.id
LEFT JOIN dbo.s_print_info AS d ON a.id = d.code
LEFT JOIN dbo.u_moveplan AS f ON a.cz_id = f.id
LEFT JOIN dbo.u_order AS g ON f.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
WHERE a.sure > 0");
            // The fragment is appended straight after WHERE a.sure > 0, so it must start with AND;
            // the style table passed here must be the style table of this source.
            sql.AppendLine(GetFilterSqlIn(p, "u_movestyle", by_stock_user));

            // Cross-area bills reach the order through u_moveplan, the same chain as the u_move
            // source.
            sql.AppendLine($@"
--跨区收货
IF OBJECT_ID('tempdb..#temp_msell') <> 0 DROP TABLE #temp_msell;
SELECT '跨区收货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.getstates AS states, a.boxid,
       setdpt.s_name AS setdepotname, dpt.s_name AS depotname,a.znums, a.sure_date, a.getsure_date, a.cr_name,
       a.getsure_name, a.comment, a.get_comment, d.prn_count, d.prn_name, d.prn_date,
       CAST(g.id AS VARCHAR(50)) AS order_id, g.boxid AS order_boxid, h.name AS customer_name
INTO #temp_msell
FROM dbo.u_msell AS a
INNER JOIN dbo.b_depot AS setdpt ON a.setdepot_id = setdpt.id
INNER JOIN dbo.b_depot AS dpt ON a.depot_id = dpt.id
LEFT JOIN dbo.s_print_info AS d ON a.id = d.code
LEFT JOIN dbo.u_moveplan AS f ON a.cz_id = f.id
LEFT JOIN dbo.u_order AS g ON f.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
WHERE a.sure > 0");
            sql.AppendLine(GetFilterSqlIn(p, "u_msellstyle", by_stock_user));

            // Shipment bills reach the order through u_quota and u_indent instead, and have no
            // boxid of their own, so NULL keeps the union shape.
            sql.AppendLine($@"
--发货收货
IF OBJECT_ID('tempdb..#temp_sell') <> 0 DROP TABLE #temp_sell;
SELECT '发货收货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.getstates AS states, NULL AS boxid,
       setdpt.s_name AS setdepotname, dpt.s_name AS depotname, a.znums, a.sure_date, a.getsure_date, a.cr_name,
       a.getsure_name, a.comment, a.get_comment, c.prn_count, c.prn_name, c.prn_date,
       CAST(g.id AS VARCHAR(50)) AS order_id, g.boxid AS order_boxid, h.name AS customer_name
INTO #temp_sell
FROM dbo.u_sell AS a
INNER JOIN dbo.b_depot AS setdpt ON a.setdepot_id = setdpt.id
INNER JOIN dbo.b_depot AS dpt ON a.depot_id = dpt.id
LEFT JOIN dbo.s_print_info AS c ON a.id = c.code
LEFT JOIN dbo.u_quota AS d ON a.cz_id = d.id
LEFT JOIN dbo.u_indent AS f ON d.cz_id = f.id
LEFT JOIN dbo.u_order AS g ON f.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
WHERE a.sure > 0");
            sql.AppendLine(GetFilterSqlIn(p, "u_sellstyle", by_stock_user));


            // Sort column for xuhao: getsure_date when filter_states is 2 (received), otherwise
            // sure_date; the value is chosen from fixed strings only.
            string order_str = "sure_date";
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                DbObject obj_params = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
                if (obj_params.ContainsKey("filter_states"))
                {
                    order_str = obj_params.GetInt32("filter_states") == 2 ? "getsure_date" : "sure_date";
                }
            }
            // xuhao is numbered newest first over the combined rows; logistics, the linked order's
            // boxid and its retail code are joined here, after the union.
            sql.AppendLine($@"

SELECT a.*,ROW_NUMBER() OVER(ORDER BY a.{order_str} DESC) AS xuhao,
	   log.exp_name,log.exp_number,log.get_name,ISNULL(log.get_address, '') AS get_address,log.get_mobile,c.boxid AS kd_order_boxid,d.code AS retail_code
INTO {temp_main}
FROM(
    SELECT * FROM #temp_move
    UNION ALL
    SELECT * FROM #temp_msell
    UNION ALL
    SELECT * FROM #temp_sell
) AS a
LEFT JOIN dbo.u_order_move AS b ON a.id = b.move_id
LEFT JOIN dbo.u_order AS c ON b.order_id = c.id
LEFT JOIN dbo.u_retail AS d ON c.id = d.order_id
LEFT JOIN dbo.u_logistics AS log ON a.id = log.code");
            // The batch creates temp_main on this connection, so the paged read and any summary
            // call that follows must use the same DbBase.
            db.Execute(sql.ToString(), new { });

            sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM " + temp_main);
            pt.Sql = sql.ToString();
            // Paging by xuhao ASC reproduces the date-descending order fixed in ROW_NUMBER.
            pt.PrimaryKey = "xuhao ASC";
            return db.PageQuery(pt, new { });

        }

        /// <summary>
        /// 获取批发进仓明细
        /// </summary>
        public DbPageTable GetWholeSaleMoveInBySub(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type, string temp_main, int by_stock_user)
        {
            // Detail version of the receiving list: one row per bill line with SKU, brand and
            // depot names, written to temp_main for paging.
            StringBuilder sql = new StringBuilder();
            // filterData is parsed here because the style filter at the end also needs it, in
            // addition to the ordering choice.
            DbObject obj_params = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
            #region 生成移库单记录集
            // Dates are cast to DATE so the detail shows the day only; #temp_summery below stores
            // them as VARCHAR(11).
            sql.AppendLine($@"
--同区收货
IF OBJECT_ID('tempdb..#temp_move') <> 0 DROP TABLE #temp_move;
SELECT '同区收货' AS itemname,a.id,a.code,a.setdepot_id,a.depot_id,CAST(a.set_date AS DATE) AS set_date,
       CAST(a.sure_date AS DATE) AS sure_date,CAST(a.getsure_date AS DATE) AS getsure_date,
       a.cr_name,a.getsure_name,a.comment,a.get_comment,
       CAST(g.id AS VARCHAR(50)) AS order_id, g.boxid AS order_boxid, h.name AS customer_name
INTO #temp_move
FROM dbo.u_move AS a
LEFT JOIN dbo.u_moveplan AS f ON a.cz_id = f.id
LEFT JOIN dbo.u_order AS g ON f.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
WHERE a.sure > 0");
            // Each source again gets the shared fragment with its own style table, so the same
            // filters apply to all three sources.
            sql.AppendLine(GetFilterSqlIn(p, "u_movestyle", by_stock_user));

            sql.AppendLine($@"
--跨区收货
IF OBJECT_ID('tempdb..#temp_msell') <> 0 DROP TABLE #temp_msell;
SELECT '跨区收货' AS itemname,a.id,a.code,a.setdepot_id,a.depot_id,CAST(a.set_date AS DATE) AS set_date,
       CAST(a.sure_date AS DATE) AS sure_date,CAST(a.getsure_date AS DATE) AS getsure_date,
       a.cr_name,a.getsure_name,a.comment,a.get_comment,
       CAST(g.id AS VARCHAR(50)) AS order_id, g.boxid AS order_boxid, h.name AS customer_name
INTO #temp_msell
FROM dbo.u_msell AS a
LEFT JOIN dbo.u_moveplan AS f ON a.cz_id = f.id
LEFT JOIN dbo.u_order AS g ON f.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
WHERE a.sure > 0");
            sql.AppendLine(GetFilterSqlIn(p, "u_msellstyle", by_stock_user));

            sql.AppendLine($@"
--发货收货
IF OBJECT_ID('tempdb..#temp_sell') <> 0 DROP TABLE #temp_sell;
SELECT '发货收货' AS itemname,a.id,a.code,a.setdepot_id,a.depot_id,CAST(a.set_date AS DATE) AS set_date,
       CAST(a.sure_date AS DATE) AS sure_date,CAST(a.getsure_date AS DATE) AS getsure_date,
       a.cr_name,a.getsure_name,a.comment,a.get_comment,
       CAST(g.id AS VARCHAR(50)) AS order_id,g.boxid AS order_boxid,h.name AS customer_name
INTO #temp_sell
FROM dbo.u_sell AS a
LEFT JOIN dbo.u_quota AS d ON a.cz_id = d.id
LEFT JOIN dbo.u_indent AS f ON d.cz_id = f.id
LEFT JOIN dbo.u_order AS g ON f.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
WHERE a.sure > 0");
            sql.AppendLine(GetFilterSqlIn(p, "u_sellstyle", by_stock_user));
            #endregion

            // Same ordering rule as GetMoveInPager: getsure_date for filter_states 2, else
            // sure_date.
            string order_str = "sure_date";
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (obj_params.ContainsKey("filter_states"))
                {
                    order_str = obj_params.GetInt32("filter_states") == 2 ? "getsure_date" : "sure_date";
                }
            }
            // #temp_summery has an explicit schema so the three line tables (u_movesub,
            // u_msellsub, u_sellsub) can be inserted into one shape. A bill with no lines
            // contributes nothing, because each insert uses an inner join.
            sql.AppendLine($@"
IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
CREATE TABLE #temp_summery
(
    id BIGINT,
	itemname VARCHAR(20),
    code VARCHAR(100),
	setdepot_id BIGINT,
	depot_id BIGINT,
	clothing_id BIGINT,
	nums INT,
	set_date VARCHAR(11),
	sure_date VARCHAR(11),
	getsure_date VARCHAR(11),
	cr_name VARCHAR(50),
	comment VARCHAR(500)
)

INSERT INTO #temp_summery
(
	id, itemname, code, setdepot_id, depot_id, clothing_id, nums, set_date, sure_date, getsure_date, cr_name,comment
)
SELECT a.id,a.itemname,a.code,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,a.set_date,a.sure_date,a.getsure_date,a.cr_name,a.comment
FROM #temp_move AS a
INNER JOIN dbo.u_movesub AS b ON a.id = b.code
WHERE 1 = 1

INSERT INTO #temp_summery
(
	id, itemname, code, setdepot_id, depot_id, clothing_id, nums, set_date, sure_date, getsure_date, cr_name,comment
)
SELECT a.id,a.itemname,a.code,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,a.set_date,a.sure_date,a.getsure_date,a.cr_name,a.comment
FROM #temp_msell AS a
INNER JOIN dbo.u_msellsub AS b ON a.id = b.code
WHERE 1 = 1

INSERT INTO #temp_summery
(
	id, itemname, code, setdepot_id, depot_id, clothing_id, nums, set_date, sure_date, getsure_date, cr_name,comment
)
SELECT a.id,a.itemname,a.code,a.setdepot_id,a.depot_id,b.clothing_id,b.nums,a.set_date,a.sure_date,a.getsure_date,a.cr_name,a.comment
FROM #temp_sell AS a
INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
WHERE 1 = 1

SELECT a.*,ROW_NUMBER() OVER(ORDER BY a.{order_str} DESC) AS xuhao,CAST(c.id AS VARCHAR(50)) AS style_id,b.clothingid,c.styleid,c.s_name AS style_name,c.st_type,c.st_month,
       d.colorid,d.colorname AS color_name,e.sizeid,
	   CASE WHEN ISNULL(c.image_url, '') != '' THEN 'http://203.0.113.10:6021//UploadFiles/styleimage/' + c.image_url ELSE NULL END AS image_url,
	   f.name AS st_brand,c.jy_price,g.s_name AS setdepot_name,h.s_name AS depot_name
INTO {temp_main}
FROM #temp_summery AS a
INNER JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c (NOLOCK) ON b.style_id = c.id
INNER JOIN dbo.b_color AS d (NOLOCK) ON b.color_id = d.id
INNER JOIN dbo.b_size AS e (NOLOCK) ON b.size_id = e.id
LEFT JOIN dbo.b_looksub AS f (NOLOCK) ON c.brand_id = f.id
INNER JOIN dbo.b_depot AS g (NOLOCK) ON a.setdepot_id = g.id
INNER JOIN dbo.b_depot AS h (NOLOCK) ON a.depot_id = h.id
WHERE 1 = 1");
            // The optional style filter applies to the joined line rows, in addition to the
            // bill-level style EXISTS added by GetFilterSqlIn.
            if (obj_params.ContainsKey("style_id"))
            {
                sql.AppendLine("AND c.id = @filter_style_id");
            }

            // filter_style_id is always bound, even when the clause above was not appended.
            db.Execute(sql.ToString(), new { filter_style_id = obj_params.GetString("style_id") });

            sql = new StringBuilder();
            // Reads back the temp_main just created, paged by xuhao.
            sql.AppendLine("SELECT * FROM " + temp_main);
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "xuhao ASC";
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// 批发进仓合计（款式颜色尺码合并）
        /// </summary>
        public DbArray GetWholeSaleMoveInBySummeryBySub(DbBase db, string temp_main)
        {
            // Footer row for the detail grid: '合计' sits in the xuhao column, the line count in
            // code and the summed quantity in nums; temp_main must already exist.
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT '合计' AS xuhao,count(1) AS code,SUM(nums) AS nums
FROM " + temp_main + " AS a");
            return db.Query(sql.ToString(), new { });
        }

        /// <summary>
        /// 获取进仓单详情
        /// </summary>
        public DbArray GetMoveInSubs(DbBase db, string tablename, string code)
        {
            #region SQL
            // Detail lines of one bill from the caller-named line table; prices are taken from
            // b_style, with s_price equal to x_price, discount 1, and spsums = x_price * nums
            // (e.g. 100 x 3 = 300).
            string sqlString = $@"
SELECT ROW_NUMBER() OVER (ORDER BY c.styleid ASC, d.showorder ASC, e.showorder ASC) AS xuhao, c.styleid,
			 c.image_url AS imgurl, d.colorid, d.colorname, e.sizeid, e.sizename, a.nums, a.comment,
			 CAST(c.id AS VARCHAR(50)) AS style_id, CAST(d.id AS VARCHAR(50)) AS color_id,
			 CAST(e.id AS VARCHAR(50)) AS size_id, CAST(c.id AS VARCHAR(50)) AS id, c.styleid AS code, c.s_name AS name,
			 c.styleid + c.s_name AS show_name, c.x_price, c.j_price, c.x_price AS s_price, 1 AS discount,
			 c.image_url AS img_url, 0 AS one_s_price, 1 AS cus_discount, c.x_price * a.nums AS spsums, c.px_price, c.k_price
FROM {tablename} AS a
INNER JOIN b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
INNER JOIN b_style AS c (NOLOCK) ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_size AS e ON b.size_id = e.id
WHERE a.code = @code
ORDER BY c.styleid ASC, d.colorid ASC, e.showorder ASC;";
            #endregion

            // Only code is bound; tablename is placed into the SQL text, so it must be a known
            // line table name.
            return db.Query(sqlString, new { code = code });
        }

        /// <summary>
        /// 进仓明细合计
        /// </summary>
        public DbArray GetMoveInBySummery(DbBase db, string temp_main)
        {
            // Footer for the receiving list: the row count is returned in the states column and
            // the summed znums in znums, labelled '合计' in xuhao.
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT '合计' AS xuhao,
       count(1) AS states,
       SUM(znums) AS znums
FROM " + temp_main + " AS a");
            return db.Query(sql.ToString(), new { });
        }

        #region 获取移库收货分页数据的条件
        /// <summary>
        /// Builds the AND clauses for the receiving lists; a.depot_id is the receiving depot here.
        /// The keyword clause refers to alias g, so every calling query must join u_order AS g.
        /// </summary>
        private string GetFilterSqlIn(CloudParamEntity p, string style_tablename, int by_stock_user)
        {
            StringBuilder sql = new StringBuilder();
            // by_stock_user 0 limits rows to the logged-in user's depot as receiver; with 1 no
            // depot limit is added here, and the depot_id filter below becomes available.
            if (by_stock_user == 0)//只允许显示自己店铺的单据
            {
                // Values placed inside quoted SQL literals go through SqlEscape, which doubles
                // single quotes.
                sql.AppendLine(" AND a.depot_id = '" + SqlEscape(p.UserInfo.GetString("depot_id")) + "'");
            }
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                DbObject obj_params = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
                if (obj_params.ContainsKey("filter_states"))
                {
                    // filter_states 2 maps to get_sure = 1 (received); every other value maps to 0
                    // (not yet received).
                    int filter_states = obj_params.GetInt32("filter_states") == 2 ? 1 : 0;
                    sql.AppendLine($" AND ISNULL(a.get_sure, 0) = '{filter_states}'");
                }

                // The sending-depot filter is honoured whatever by_stock_user is.
                if (obj_params.ContainsKey("setdepot_id"))
                {
                    sql.AppendLine($" AND a.setdepot_id = '{SqlEscape(obj_params.GetString("setdepot_id"))}'");
                }

                // A chosen receiving depot is applied only when the user may see all depots;
                // otherwise the own-depot clause above already fixes it.
                if (obj_params.ContainsKey("depot_id"))
                {
                    if (by_stock_user == 1)//允许查看所有店铺的单据
                    {
                        sql.AppendLine($" AND a.depot_id = '{SqlEscape(obj_params.GetString("depot_id"))}'");
                    }
                }
                // The bill is kept if its style table has a row for the chosen style; the table
                // name comes from the caller.
                if (obj_params.ContainsKey("style_id"))
                {
                    sql.AppendLine($" AND EXISTS(SELECT 1 FROM {style_tablename} aa WHERE aa.code = a.id AND aa.style_id = '{SqlEscape(obj_params.GetString("style_id"))}')");
                }
                // filter_cr_date and filter_sure_date only switch filters on; both read the same
                // filter_begdate and filter_enddate. The range runs from 00:00:00.000 on the start
                // day to 23:59:59.888 on the end day, e.g. 2 to 5 March covers four whole days.
                if (obj_params.ContainsKey("filter_cr_date"))
                {
                    sql.AppendLine($" AND a.cr_date BETWEEN '{obj_params.GetDateTime("filter_begdate").ToString("yyyy-MM-dd") + " 00:00:00.000"}' AND '{obj_params.GetDateTime("filter_enddate").ToString("yyyy-MM-dd") + " 23:59:59.888"}'");
                }
                if (obj_params.ContainsKey("filter_sure_date"))
                {
                    // Uses the receiving date when set and falls back to the sending date, so
                    // bills not yet received still fall in a sure_date range.
                    sql.AppendLine($" AND ISNULL(a.getsure_date, a.sure_date) BETWEEN '{obj_params.GetDateTime("filter_begdate").ToString("yyyy-MM-dd") + " 00:00:00.000"}' AND '{obj_params.GetDateTime("filter_enddate").ToString("yyyy-MM-dd") + " 23:59:59.888"}'");
                }
                if (obj_params.ContainsKey("filter_keywords"))
                {
                    string keywords = SqlEscape(obj_params.GetString("filter_keywords"));
                    // The keyword is a substring match on either comment or on the linked order's
                    // boxid.
                    sql.AppendLine($" AND (a.comment LIKE '%{keywords}%' OR a.get_comment LIKE '%{keywords}%' OR g.boxid LIKE '%{keywords}%')");
                }
            }
            return sql.ToString();

        }
        #endregion

        #region 获取出库分页列表
        /// <summary>
        /// Sending-side list: unions same-area moves, cross-area moves and return shipments into
        /// temp_main with a unified states column, then pages it.
        /// </summary>
        public DbPageTable GetMoveOutPager(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type, string temp_main, bool P1022025, int by_stock_user)
        {
            StringBuilder sql = new StringBuilder();
            // states is derived rather than read: 0 when not confirmed, 2 when sent but not
            // received, 3 when received; value 1 is never produced. With P1022025 on, moves whose
            // sending and receiving depot are the same are left out of this source only.
            sql.AppendLine($@"
--同区发货
IF OBJECT_ID('tempdb..#temp_move') <> 0 DROP TABLE #temp_move;
SELECT '同区发货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.boxid,
		CASE WHEN ISNULL(a.sure, 0) = 0 THEN 0
			 WHEN (ISNULL(a.sure, 0) = 1 AND ISNULL(a.get_sure, 0) = 0) THEN 2
			 WHEN (ISNULL(a.sure, 0) = 1 AND ISNULL(a.get_sure, 0) = 1) THEN 3 ELSE 3
		END AS states,
		CAST(b.id AS VARCHAR(50)) AS setdepot_id, b.depotid AS setdepotid, b.s_name AS setdepotname, 
		CAST(c.id AS VARCHAR(50)) AS depot_id, c.depotid, c.s_name AS depotname, 
		a.znums,a.sure_date, a.getsure_date, a.cr_date, a.cr_name, a.getsure_name, 
		a.comment, a.get_comment, a.selltype,d.prn_count, d.prn_name, d.prn_date
INTO #temp_move
FROM dbo.u_move AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.s_print_info AS d ON a.id = d.code
WHERE 1 = 1 " + (P1022025 ? "AND a.setdepot_id != a.depot_id" : ""));
            // The u_move source appends its fragment after WHERE 1 = 1 (plus the optional depot
            // clause), so the fragment begins with AND.
            sql.AppendLine(GetFilterSqlOut(p, "u_movestyle", by_stock_user));

            // Same column layout as #temp_move so the three sources can be unioned with SELECT *.
            sql.AppendLine($@"--跨区发货
IF OBJECT_ID('tempdb..#temp_msell') <> 0 DROP TABLE #temp_msell;
SELECT '跨区发货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.boxid,
		CASE WHEN ISNULL(a.sure, 0) = 0 THEN 0
			 WHEN (ISNULL(a.sure, 0) = 1 AND ISNULL(a.get_sure, 0) = 0) THEN 2
			 WHEN (ISNULL(a.sure, 0) = 1 AND ISNULL(a.get_sure, 0) = 1) THEN 3 ELSE 3
		END AS states,
		CAST(b.id AS VARCHAR(50)) AS setdepot_id, b.depotid AS setdepotid, b.s_name AS setdepotname, 
		CAST(c.id AS VARCHAR(50)) AS depot_id, c.depotid, c.s_name AS depotname, 
	    a.znums,a.sure_date, a.getsure_date, a.cr_date, a.cr_name, a.getsure_name,
		a.comment, a.get_comment, a.selltype, d.prn_count, d.prn_name, d.prn_date
INTO #temp_msell
FROM dbo.u_msell AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.s_print_info AS d ON a.id = d.code
WHERE 1 = 1");

            sql.AppendLine(GetFilterSqlOut(p, "u_msellstyle", by_stock_user));

            #region 退货发货


            // For returns, the receiving state, date, name and comment come from the u_outindent
            // row linked by cz_id; without one, states is 2 once the return is confirmed and the
            // received fields are NULL.
            sql.AppendLine($@"
--退货发货
IF OBJECT_ID('tempdb..#temp_outindentset') <> 0 DROP TABLE #temp_outindentset;
SELECT '退货发货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.boxid,
        CASE WHEN ISNULL(a.sure, 0) = 0 THEN 0 
			 WHEN (ISNULL(a.sure, 0) = 1 AND ISNULL(e.sure, 0) = 0) THEN 2 
			 WHEN (ISNULL(a.sure, 0) = 1 AND ISNULL(e.sure, 0) = 1) THEN 3 ELSE 3
		END AS states,
		CAST(b.id AS VARCHAR(50)) AS setdepot_id, b.depotid AS setdepotid, b.s_name AS setdepotname, 
		CAST(c.id AS VARCHAR(50)) AS depot_id, c.depotid, c.s_name AS depotname, 
		a.znums, a.sure_date, e.sure_date AS getsure_date, a.cr_date, a.cr_name,
		e.sure_name AS getsure_name, a.comment, e.comment AS get_comment, 
		a.selltype, d.prn_count, d.prn_name,d.prn_date
INTO #temp_outindentset
FROM dbo.u_outindentset AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.s_print_info AS d ON a.id = d.code
LEFT JOIN dbo.u_outindent AS e ON a.id = e.cz_id
WHERE 1 = 1");
            #endregion
            // The outindentset style table name also tells GetFilterSqlOut to test receipt through
            // u_outindent instead of get_sure.
            sql.AppendLine(GetFilterSqlOut(p, "u_outindentsetstyle", by_stock_user));

            // Sort column for xuhao: SURE_DATE for states 2, GETSURE_DATE for 3, and CR_DATE for
            // 0, for any other value or when there is no filter.
            string order_str = "CR_DATE";
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                DbObject obj_params = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
                if (obj_params.ContainsKey("filter_states"))
                {
                    var states = obj_params.GetInt32("filter_states");
                    if (states == 0)
                    {
                        order_str = "CR_DATE";
                    }
                    else if (states == 2)
                    {
                        order_str = "SURE_DATE";
                    }
                    else if (states == 3)
                    {
                        order_str = "GETSURE_DATE";
                    }
                }
            }
            // Rows are numbered newest first on the chosen date; the paged read then uses xuhao
            // ASC.
            sql.AppendLine($@"

SELECT A.*,ROW_NUMBER() OVER(ORDER BY A.{order_str} desc) AS xuhao
INTO {temp_main}
FROM(
    SELECT * FROM #temp_move
    UNION ALL
    SELECT * FROM #temp_msell
    UNION ALL
    SELECT * FROM #temp_outindentset
) A
");
            db.Execute(sql.ToString(), new { });

            sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM " + temp_main);
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "xuhao ASC";
            return db.PageQuery(pt, new { });

        }
        #endregion

        /// <summary>
        /// 获取出仓单详情
        /// </summary>
        public DbArray GetMoveOutSubs(DbBase db, string tablename, string code)
        {
            #region 获取出仓单详情SQL
            // Detail lines for a sending bill; unlike GetMoveInSubs it keeps the line's own
            // s_price, discount and j_price, so spsums = s_price * nums (e.g. 85 x 4 = 340).
            string sqlString = $@"
SELECT c.styleid AS code,CAST(b.color_id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(b.style_id AS VARCHAR(50)) AS id,a.j_price,c.s_name AS name,a.nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(b.size_id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.nums AS spsums,CAST(b.style_id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url

FROM {tablename} A INNER JOIN B_CLOTHING B (NOLOCK) ON A.CLOTHING_ID=B.ID
INNER JOIN B_STYLE C (NOLOCK) ON B.STYLE_ID=C.ID
INNER JOIN B_COLOR D ON B.COLOR_ID=D.ID
INNER JOIN B_SIZE E ON B.SIZE_ID=E.ID
WHERE A.CODE=@code
ORDER BY C.STYLEID ASC,D.COLORID ASC,E.showorder ASC
";
            #endregion

            // tablename is placed into the SQL text; only code is a bound parameter.
            return db.Query(sqlString, new { code = code });
        }

        #region 出仓合计
        /// <summary>
        /// Footer for the sending list, same shape as GetMoveInBySummery; it must follow
        /// GetMoveOutPager on the same connection.
        /// </summary>
        public DbArray GetMoveOutBySummery(DbBase db, string temp_main)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT '合计' AS xuhao,
       count(1) AS states,
       SUM(znums) AS znums
FROM " + temp_main + " AS a");
            return db.Query(sql.ToString(), new { });
        }
        #endregion
        #region 获取移库收货分页数据的条件
        /// <summary>
        /// Sending-side counterpart of GetFilterSqlIn: the own-depot rule applies to a.setdepot_id
        /// (the sender), and the receiving-depot filter is always honoured.
        /// </summary>
        private string GetFilterSqlOut(CloudParamEntity p, string style_tablename, int by_stock_user)
        {
            StringBuilder sql = new StringBuilder();
            // by_stock_user 0 pins rows to the user's depot as sender.
            if (by_stock_user == 0)//只允许显示自己店铺的单据
            {
                sql.AppendLine(" AND a.setdepot_id = '" + SqlEscape(p.UserInfo.GetString("depot_id")) + "'");
            }
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                DbObject obj_params = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
                if (obj_params.ContainsKey("filter_states"))
                {
                    // Return shipments keep their receipt in u_outindent, so states 2 and 3 test
                    // for a linked u_outindent row with SURE 0 or 1 instead of a get_sure column.
                    if (style_tablename == "u_outindentsetstyle")
                    {
                        var states = obj_params.GetInt32("filter_states");
                        if (states == 0)
                        {
                            sql.AppendLine($" AND ISNULL(A.SURE,0)=0");
                        }
                        else if (states == 2)
                        {
                            sql.AppendLine($" AND ISNULL(A.SURE,0)=1 AND EXISTS(select TOP 1 1 from u_outindent AS t1 WHERE ISNULL(t1.SURE,0)= 0 AND t1.cz_id = a.id)");
                        }
                        else if (states == 3)
                        {
                            sql.AppendLine($" AND ISNULL(A.SURE,0)=1 AND EXISTS(select TOP 1 1 from u_outindent AS t1 WHERE ISNULL(t1.SURE,0)= 1 AND t1.cz_id = a.id)");
                        }
                    }
                    else
                    {
                        // For u_move and u_msell the states filter mirrors the CASE in
                        // GetMoveOutPager: 0 not confirmed, 2 sent only, 3 sent and received;
                        // other values add no clause.
                        var states = obj_params.GetInt32("filter_states");
                        if (states == 0)
                        {
                            sql.AppendLine($" AND ISNULL(A.SURE,0)=0");
                        }
                        else if (states == 2)
                        {
                            sql.AppendLine($" AND ISNULL(A.SURE,0)=1 AND ISNULL(A.GET_SURE,0)=0");
                        }
                        else if (states == 3)
                        {
                            sql.AppendLine($" AND ISNULL(A.SURE,0)=1 AND ISNULL(A.GET_SURE,0)=1");
                        }
                    }
                }

                // A chosen sending depot is honoured only when the user may see all depots.
                if (obj_params.ContainsKey("setdepot_id"))
                {
                    if (by_stock_user == 1)//允许查看所有店铺的单据
                    {
                        sql.AppendLine($" AND a.setdepot_id = '{SqlEscape(obj_params.GetString("setdepot_id"))}'");
                    }
                }
                // The receiving-depot filter applies in both by_stock_user modes.
                if (obj_params.ContainsKey("depot_id"))
                {
                    sql.AppendLine($" AND A.depot_id='{SqlEscape(obj_params.GetString("depot_id"))}'");
                }
                // Bill-level style filter through the caller's style table.
                if (obj_params.ContainsKey("style_id"))
                {
                    sql.AppendLine($" AND EXISTS(SELECT 1 FROM {style_tablename} AA WHERE AA.CODE=A.ID AND AA.STYLE_ID='{SqlEscape(obj_params.GetString("style_id"))}')");
                }
                // Creation-date range, day-inclusive as in the receiving filter.
                if (obj_params.ContainsKey("filter_cr_date"))
                {
                    sql.AppendLine($" AND A.CR_DATE BETWEEN '{obj_params.GetDateTime("filter_begdate").ToString("yyyy-MM-dd") + " 00:00:00.000"}' AND '{obj_params.GetDateTime("filter_enddate").ToString("yyyy-MM-dd") + " 23:59:59.888"}'");
                }
                if (obj_params.ContainsKey("filter_sure_date"))
                {
                    // Unlike the receiving side, this range tests SURE_DATE alone, with no
                    // fallback.
                    sql.AppendLine($" AND A.SURE_DATE BETWEEN '{obj_params.GetDateTime("filter_begdate").ToString("yyyy-MM-dd") + " 00:00:00.000"}' AND '{obj_params.GetDateTime("filter_enddate").ToString("yyyy-MM-dd") + " 23:59:59.888"}'");
                }
                // Keyword search covers the two comment columns only; no order join is assumed
                // here.
                if (obj_params.ContainsKey("filter_keywords"))
                {
                    string keywords = SqlEscape(obj_params.GetString("filter_keywords"));
                    sql.AppendLine($" AND (A.COMMENT LIKE '%{keywords}%' OR A.GET_COMMENT LIKE '%{keywords}%')");
                }
            }
            return sql.ToString();
        }
        #endregion

        /// <summary>
        /// 获取店铺详情
        /// </summary>
        public DbObject GetDptInfo(DbBase db, string depot_id)
        {
            // Returns one depot's id, code, name, merchant and d_type.
            string sql = $"SELECT id,depotid,s_name AS depotname,merchant_id,d_type FROM dbo.b_depot WHERE id = @depot_id";
            return db.QueryItem(sql, new { depot_id = depot_id });
        }

        /// <summary>
        /// 创建目标临时表
        /// </summary>
        public string CreateTMP(DbBase db)
        {
            // Creates the empty staging table the caller fills with style/colour/size quantities
            // before AddStyleAndSub or AddOutStyleAndSub; its columns match what those methods
            // read from tmptable.
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // #tmp exists only to give the SELECT INTO its column types; the returned name is the
            // persistent copy.
            sql.Sql.AppendLine(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    [style_id] BIGINT,
    [color_id] BIGINT,
    [size_id] BIGINT,
    [nums] INT
)

SELECT *
INTO @@temptable
FROM #tmp
");
            sql.Execute(new { });
            // The caller keeps this name and passes it as tmptable to the line-writing methods.
            return sql.TableName;
        }

        /// <summary>
        /// 创建单据主表记录
        /// </summary>
        public void AddMain(DbBase db, string tablename, object data)
        {
            // Generic insert; tablename and data decide the target, so the same call serves any
            // bill header table.
            db.Insert(tablename, data);
        }

        /// <summary>
        /// 更新单据主表记录
        /// </summary>
        public void EditMain(DbBase db, string tablename, object data, object where)
        {
            // Generic update; where is turned into the match condition for the rows to change.
            db.Update(tablename, data, where);
        }

        /// <summary>
        /// 添加款式及明细
        /// </summary>
        public void AddStyleAndSub(DbBase db, string styletable, string subtable, string tmptable, string code)
        {
            // Rebuilds a bill's style and detail rows from tmptable; the existing rows for @code
            // are deleted first, so the result reflects tmptable alone.
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // Each distinct style gets a new id and a boxid of 'L' followed by its position in
            // style_id order, run through dbo.func_padleft with 5 and '0'. Detail rows sum nums
            // per style/colour/size, so staging rows of 3 and 2 for the same SKU become one line
            // of 5. STYLE_CODE links each line to its style row, and clothing_id is looked up in
            // b_clothing (left at 0 when no SKU matches). Prices start at x_price with discount 1
            // on both the sending and the receiving (GET_) side.
            sql.Sql.AppendLine($@"
DELETE FROM {styletable} WHERE CODE=@code;
DELETE FROM {subtable} WHERE CODE=@code;

--款式临时表
IF OBJECT_ID(N'tempdb.dbo.#tmp_style') IS NOT NULL DROP TABLE #tmp_style;
SELECT DISTINCT a.style_id,dbo.func_newid() AS id,@code AS code,'L'+[dbo].[func_padleft](5,ROW_NUMBER() OVER(ORDER BY A.STYLE_ID),'0') AS boxid,CAST(0 AS BIGINT) AS nums
INTO #tmp_style
FROM {tmptable} a
GROUP BY a.style_id

--更新STYLE表数据
MERGE INTO {styletable} AS AA
USING(
    SELECT A.*,B.J_COST,J_PRICE,X_PRICE FROM #tmp_style A INNER JOIN B_STYLE B ON A.STYLE_ID=B.ID
) BB ON AA.CODE=BB.CODE AND AA.STYLE_ID=BB.STYLE_ID
WHEN MATCHED THEN UPDATE SET AA.BOXID=BB.BOXID
WHEN NOT MATCHED THEN INSERT(ID,CODE,BOXID,STYLE_ID,J_COST,J_PRICE,X_PRICE,DISCOUNT,S_PRICE,GET_X_PRICE,GET_DISCOUNT,GET_S_PRICE)
VALUES(BB.ID,BB.CODE,BB.BOXID,BB.STYLE_ID,BB.J_COST,BB.J_PRICE,BB.X_PRICE,1,BB.X_PRICE,BB.X_PRICE,1,BB.X_PRICE);

--SUB临时表
IF OBJECT_ID(N'tempdb.dbo.#tmp_sub') IS NOT NULL DROP TABLE #tmp_sub;
SELECT a.style_id,a.color_id,a.size_id,dbo.func_newid() AS id,@code AS code,SUM(A.NUMS) AS nums,CAST(0 AS BIGINT) AS clothing_id,CAST(0 AS BIGINT) AS STYLE_CODE
INTO #tmp_sub
FROM {tmptable} a
GROUP BY a.style_id,a.color_id,a.size_id

--更新SUB临时表数据
UPDATE A SET A.STYLE_CODE=B.ID FROM #tmp_sub A INNER JOIN #tmp_style B ON A.STYLE_ID=B.STYLE_ID;
UPDATE A SET A.CLOTHING_ID=B.ID FROM #tmp_sub A INNER JOIN B_CLOTHING B ON A.STYLE_ID=B.STYLE_ID AND A.COLOR_ID=B.COLOR_ID AND A.SIZE_ID=B.SIZE_ID;

--更新SUB表数据
MERGE INTO {subtable} AS AA
USING(
    SELECT A.*,B.J_COST,J_PRICE,X_PRICE FROM #tmp_sub A INNER JOIN B_STYLE B ON A.STYLE_ID=B.ID
) BB ON AA.CODE=BB.CODE AND AA.CLOTHING_ID=BB.CLOTHING_ID
WHEN MATCHED THEN UPDATE SET AA.NUMS=BB.NUMS
WHEN NOT MATCHED THEN INSERT(ID,CODE,STYLE_CODE,CLOTHING_ID,NUMS,J_COST,J_PRICE,X_PRICE,DISCOUNT,S_PRICE,GET_X_PRICE,GET_DISCOUNT,GET_S_PRICE)
VALUES(BB.ID,BB.CODE,BB.STYLE_CODE,BB.CLOTHING_ID,BB.NUMS,BB.J_COST,BB.J_PRICE,BB.X_PRICE,1,BB.X_PRICE,BB.X_PRICE,1,BB.X_PRICE);
");
            // @code is the only parameter; table names are put into the SQL text.
            sql.Execute(new { code = code });
        }

        /// <summary>
        /// 添加退货发货款式及明细
        /// </summary>
        public void AddOutStyleAndSub(DbBase db, string styletable, string subtable, string tmptable, string code)
        {
            // Same rebuild as AddStyleAndSub for return shipments, whose tables have no GET_ price
            // columns, so only the sending-side price fields are filled.
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // The delete, style numbering, SKU aggregation and clothing_id lookup follow the same
            // steps and order as in AddStyleAndSub.
            sql.Sql.AppendLine($@"
DELETE FROM {styletable} WHERE code = @code;
DELETE FROM {subtable} WHERE code = @code;

--款式临时表
IF OBJECT_ID(N'tempdb.dbo.#tmp_style') IS NOT NULL DROP TABLE #tmp_style;
SELECT DISTINCT a.style_id, dbo.func_newid() AS id, @code AS code,
	   'L' + [dbo].[func_padleft](5, ROW_NUMBER() OVER (ORDER BY a.style_id), '0') AS boxid, CAST(0 AS BIGINT) AS nums
INTO #tmp_style
FROM {tmptable} AS a
GROUP BY a.style_id;

--更新STYLE表数据
MERGE INTO {styletable} AS aa
USING
(
	SELECT a.*, b.j_cost, b.j_price, b.x_price
	FROM #tmp_style AS a
	INNER JOIN dbo.b_style AS b ON a.style_id = b.id
) AS bb ON aa.code = bb.code AND aa.style_id = bb.style_id
WHEN MATCHED THEN UPDATE SET aa.boxid = bb.boxid
WHEN NOT MATCHED THEN
INSERT (id, code, boxid, style_id, j_cost, j_price, x_price, discount, s_price)
VALUES(bb.id, bb.code, bb.boxid, bb.style_id, bb.j_cost, bb.j_price, bb.x_price, 1, bb.x_price);

--SUB临时表
IF OBJECT_ID(N'tempdb.dbo.#tmp_sub') IS NOT NULL DROP TABLE #tmp_sub;
SELECT a.style_id, a.color_id, a.size_id, dbo.func_newid() AS id, @code AS code, 
	   SUM(a.NUMS) AS nums,CAST(0 AS BIGINT) AS clothing_id, CAST(0 AS BIGINT) AS style_code
INTO #tmp_sub
FROM {tmptable} AS a
GROUP BY a.style_id, a.color_id, a.size_id;

--更新SUB临时表数据
UPDATE a SET a.style_code = b.id
FROM #tmp_sub AS a
INNER JOIN #tmp_style AS b ON a.style_id = b.style_id;

UPDATE a SET a.clothing_id = b.id
FROM #tmp_sub AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.COLOR_ID = b.color_id AND a.size_id = b.size_id;

--更新SUB表数据
MERGE INTO {subtable} AS aa
USING (
	SELECT a.*, b.j_cost, b.j_price, b.x_price
	FROM #tmp_sub AS a
	INNER JOIN dbo.b_style AS b ON a.style_id = b.id
) AS bb
ON aa.CODE = bb.code AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums = bb.nums
WHEN NOT MATCHED THEN
INSERT(id, code, style_code, clothing_id, nums, j_cost, j_price, x_price, discount, s_price)
VALUES(bb.id, bb.code, bb.style_code, bb.clothing_id, bb.nums, bb.j_cost, bb.j_price, bb.x_price, 1, bb.x_price);");
            sql.Execute(new { code = code });
        }

        /// <summary>
        /// 获取指定移库单
        /// </summary>
        public DbObject GetMoveBill(DbBase db, string id)
        {
            // ISNULL turns unset sure and get_sure into 0, so callers can compare them as numbers.
            string sql = "SELECT id,states,getstates,ISNULL(sure,0) AS sure,ISNULL(get_sure,0) AS get_sure,cz_id FROM U_MOVE WHERE ID=@id;";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 获取指定的跨区单
        /// </summary>
        public DbObject GetMsellBill(DbBase db, string id)
        {
            // Same shape as GetMoveBill, for the cross-area table.
            string sql = "SELECT id,states,getstates,ISNULL(sure,0) AS sure,ISNULL(get_sure,0) AS get_sure,cz_id FROM U_MSELL WHERE ID=@id;";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 获取退货发货单及收货状态
        /// </summary>
        public DbObject GetOutIndentSetBill(DbBase db, string id)
        {
            // The receipt state of a return comes from the linked u_outindent; when there is none,
            // getstates is NULL and get_sure is 0.
            string sql = @"SELECT a.id,a.states,b.states AS getstates,ISNULL(a.sure,0) AS sure,ISNULL(b.sure,0) AS get_sure,a.cz_id
FROM dbo.u_outindentset AS a
LEFT JOIN dbo.u_outindent AS b ON a.id = b.cz_id
WHERE a.id = @id;";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 获取移库单最大箱号
        /// </summary>
        public DbObject GetMaxBoxidMove(DbBase db)
        {
            // Next box number is the largest boxid read as an integer plus 1, e.g. boxes 7 and 12
            // give 13; NULL boxids count as 0, and an empty table gives NULL because MAX of no
            // rows is NULL.
            return db.QueryItem("SELECT MAX(CAST(ISNULL(a.boxid,0) AS INT)) + 1 AS boxid FROM u_move AS a", new { });
        }

        /// <summary>
        /// 获取跨区单最大箱号 
        /// </summary>
        public DbObject GetMaxBoxidMsell(DbBase db)
        {
            // Same next-number rule over u_msell.
            return db.QueryItem("SELECT MAX(CAST(ISNULL(a.boxid,0) AS INT)) + 1 AS boxid FROM u_msell AS a", new { });
        }

        /// <summary>
        /// 退货发货单最大箱号
        /// </summary>
        public DbObject GetMaxBoxidOutIndentSet(DbBase db)
        {
            // Same next-number rule over u_outindentset.
            return db.QueryItem("SELECT MAX(CAST(ISNULL(a.boxid,0) AS INT)) + 1 AS boxid FROM dbo.u_outindentset AS a", new { });
        }

        /// <summary>
        /// 获取往来单位资料
        /// </summary>
        public DbObject GetCustomerStyle(DbBase db, string customer_id)
        {
            // Returns the whole h_customer row for one id.
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM dbo.h_customer WHERE id=@customer_id");
            return db.QueryItem(sql.ToString(), new { customer_id = customer_id });
        }

        /// <summary>
        /// 更新明细折扣和数据
        /// </summary>
        public DbArray UpdateAgainSubData(DbBase db, string tableName, string dtype, decimal cus_discount, CloudParamEntity p)
        {
            // dtype is embedded as a quoted literal in the CASE tests, so it is escaped first; it
            // is meant to be 'px_price' or 'k_price', and any other value matches no CASE branch,
            // which yields NULL.
            dtype = SqlEscape(dtype);
            StringBuilder sb = new StringBuilder();
            // Flag P1022056 chooses between pricing from px_price scaled by the customer discount
            // and pricing straight from px_price or k_price.
            if (p.SystemParams.GetBoolean("P1022056"))
            {
                // For px_price the price is ROUND(px_price * @cus_discount, 0) and the discount is
                // recomputed from it, e.g. 199 x 0.85 = 169.15 rounds to 169, discount 169/199 =
                // 0.849246. The second UPDATE then resets styles listed in h_style_customer to
                // px_price with discount 1, overriding the first.
                sb.AppendLine($@"
UPDATE a SET a.discount = (CASE WHEN ISNULL(b.px_price,0) = 0 THEN 1 ELSE CAST((CASE WHEN '{dtype}' = 'px_price' THEN ROUND(b.px_price * @cus_discount,0)
                               WHEN '{dtype}' = 'k_price' THEN b.k_price END)/b.px_price AS NUMERIC(18,6)) END),
             a.s_price = (CASE WHEN '{dtype}' = 'px_price' THEN ROUND(b.px_price * @cus_discount,0)
                               WHEN '{dtype}' = 'k_price' THEN b.k_price END),
             a.spsums = (CASE WHEN '{dtype}' = 'px_price' THEN ROUND(b.px_price * @cus_discount,0)
                               WHEN '{dtype}' = 'k_price' THEN b.k_price END) * nums
FROM {tableName} AS a
INNER JOIN b_style AS b ON a.style_id = b.id

UPDATE a SET a.discount = 1,a.s_price = b.px_price,a.spsums = b.px_price * a.nums
FROM {tableName} AS a
INNER JOIN 
(
    SELECT k1.id,k1.px_price
    FROM dbo.b_style AS k1
    INNER JOIN dbo.h_style_customer AS k2 ON k1.id = k2.style_id
) AS b ON a.style_id = b.id

SELECT * FROM {tableName}");
            }
            else
            {
                // Without the flag, s_price is px_price or k_price unscaled and discount is that
                // price over the row's x_price (e.g. 80/100 = 0.8), or 1 when the style's x_price
                // is 0 or NULL. Styles in h_style_customer are then reset to x_price with discount
                // 1.
                sb.AppendLine($@"
UPDATE a SET a.discount = (CASE WHEN ISNULL(b.x_price,0) = 0 THEN 1 ELSE CAST((CASE WHEN '{dtype}' = 'px_price' THEN b.px_price
                               WHEN '{dtype}' = 'k_price' THEN b.k_price END)/a.x_price AS NUMERIC(18,6)) END),
             a.s_price = (CASE WHEN '{dtype}' = 'px_price' THEN b.px_price
                               WHEN '{dtype}' = 'k_price' THEN b.k_price END),
             a.spsums = (CASE WHEN '{dtype}' = 'px_price' THEN b.px_price 
                               WHEN '{dtype}' = 'k_price' THEN b.k_price END) * nums
FROM {tableName} AS a
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE NOT EXISTS (SELECT style_id FROM h_style_customer AS t1 where t1.style_id = a.id)

UPDATE a SET a.discount = 1,a.s_price = b.x_price,a.spsums = b.x_price * a.nums
FROM {tableName} AS a
INNER JOIN 
(
    SELECT k1.id,k1.x_price
    FROM dbo.b_style AS k1
    INNER JOIN dbo.h_style_customer AS k2 ON k1.id = k2.style_id
) AS b ON a.style_id = b.id

SELECT * FROM {tableName}");
            }
            // The batch ends with SELECT * from the updated table, so the returned rows are the
            // repriced lines.
            return db.Query(sb.ToString(), new { cus_discount = cus_discount });
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlEscape(string value)
        {
            // Doubles single quotes so the value can sit inside a '...' literal, e.g. O'Neil
            // becomes O''Neil; null is returned as null.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}

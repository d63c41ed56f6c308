/*
 * Reads and edits the in-transit return bills kept in u_move, with their lines in u_movesub, style
 * rows in u_movestyle and counted quantities in u_tmtake. GetCashierMoveGetData pages a list of
 * bills, and GetCashierMoveGetSubInfo pages one bill's lines. Both compare shipped quantity (nums)
 * with counted quantity (d_nums). ReadMoveGetToget and InsertTmBoxToTmTake fill u_tmtake: the
 * first copies shipped quantities, and the second uses box contents from u_tmbox/u_tmboxsub.
 * InsertcyTemptable builds a per-clothing difference table whose name goes to ExistsCy,
 * InsertMoveGetCyStyle and then InsertMoveGetCySub, and UpdateMoveGetCySummanry totals the
 * resulting lines onto u_move.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;



namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 铺货退货单
    /// </summary>
    public class DAMoveGet
    {
        /// <summary>
        /// 在途退货单-获取数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbPageTable GetCashierMoveGetData(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            // The first pass selects only id, code and cr_date of matching bills;
            // PageExecTempTable pages them into pt.MainTempTable, which the second pass joins to
            // fetch the full columns.
            StringBuilder s = new StringBuilder();

            // Only bills with sure > 0 are listed, and the list is always limited to the caller's
            // p.Depot_Id as depot_id, the depot shown as getdepot.
            s.AppendLine(@"
SELECT a.id,a.code,a.cr_date");
            s.AppendLine(@"FROM u_move AS a
WHERE a.sure > 0");

            s.AppendLine(@"AND a.depot_id = @filter_depot_id");
            // A non-blank filter_cr_user only switches the clause on: it compares cr_name with the
            // logged-in user's username, not with the filter text.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))
            {
                s.AppendLine("AND a.cr_name = @filter_username");
            }
            // "0" keeps bills with get_sure = 0 and "1" keeps those with get_sure > 0; any other
            // non-blank value adds no condition.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_states").AsString))
            {
                if (p.Get("filter_states").AsString == "0")
                {
                    s.AppendLine("AND a.get_sure = 0");
                }
                else if (p.Get("filter_states").AsString == "1")
                {
                    s.AppendLine("AND a.get_sure > 0");
                }
            }
            // A "-1" in either bound turns date filtering off; otherwise filter_date picks the
            // column ("0" crdate, "1" chk_date, "2" sure_date), and any other value leaves dates
            // unfiltered.
            if (p.Get("filter_begdate").Value == "-1" || p.Get("filter_enddate").Value == "-1")
            {

            }
            else
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine("AND a.crdate BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine("AND a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }
            // The text matches as a substring of either depot's code or name, or of the bill's
            // code, comment, bill, cz_code or selltype.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
            {
                s.AppendLine(@"AND (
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
            // A bill is kept only if one of its u_movestyle rows meets the style condition that
            // p.GetStyle builds for a.style_id.
            if (!string.IsNullOrWhiteSpace(p.Get("power_sty").Value))
            {
                s.AppendLine(string.Format("AND EXISTS(SELECT 1 FROM (SELECT code FROM dbo.u_movestyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id")));
            }
            // With P1002033 on, a bill is kept if any style row belongs to a brand selected for
            // the current user in plat_user_brand, or if the bill has states = 0 and no style rows
            // at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                s.AppendLine(@"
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
	    LEFT JOIN dbo.u_movestyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = s.ToString();
            // This is the paging order; the final rows are re-sorted by cr_date, getsure_date and
            // sure_date, so the order can differ among bills with the same cr_date.
            pt.PrimaryKey = "cr_date DESC,code";
            db.PageExecTempTable(pt, new { system_user_id = p.UserInfo.GetString("system_user_id"), filter_depot_id = p.Depot_Id, filter_cr_user = p.Get("filter_cr_user").Value, filter_username = p.UserInfo.GetString("username"), filter_states = p.Get("filter_states").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });

            // The second pass joins the page's ids to u_move and both depots, so a bill whose
            // setdepot_id or depot_id has no b_depot row is left out of pt.Data; states is 0 while
            // get_sure is 0 and 1 otherwise.
            StringBuilder s01 = new StringBuilder();
            s01.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,CASE WHEN a.get_sure = 0 THEN 0 ELSE 1 END AS states,
       a.code,a.set_date,a.selltype,a.bill,a.comment,CAST(a.setmerchant_id AS VARCHAR(50)) AS setmerchant_id,
       CAST(a.setdepot_id AS VARCHAR(50)) AS setdepot_id,'【' + b.depotid + '】' + b.s_name AS setdepot,
       '【' + c.depotid + '】' + c.s_name AS getdepot,b.depotid AS setdepotid,b.s_name AS setdepot_name,
       CAST(a.merchant_id AS VARCHAR(50)) AS merchant_id,CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       c.depotid AS depotid,c.s_name AS depot_name,a.cr_name,a.cr_date,a.chk_name,a.chk_date,
       a.sure_name,a.sure_date,a.getsure_name,a.getsure_date
INTO #temp
FROM " + pt.MainTempTable + @" AS tb2
INNER JOIN dbo.u_move AS a ON tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id

--更新物流信息
ALTER TABLE #temp ADD exp_number VARCHAR(100)

UPDATE a SET a.exp_number = b.exp_number
FROM #temp AS a
INNER JOIN dbo.u_logistics AS b ON a.id = b.code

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

ALTER TABLE #temp ADD d_znums INT
ALTER TABLE #temp ADD cy_znums INT

UPDATE a SET a.d_znums = g.d_nums,a.cy_znums = ISNULL(a.znums, 0) - ISNULL(g.d_nums, 0)
FROM #temp AS a
LEFT JOIN (
	SELECT a.code,SUM(a.d_nums) AS d_nums
	FROM dbo.u_tmtake AS a
	INNER JOIN " + pt.MainTempTable + @" AS b ON a.code = b.id
	GROUP BY a.code
) AS g ON a.id = g.code


SELECT * FROM #temp AS a ORDER BY a.cr_date DESC,a.getsure_date DESC,a.sure_date DESC");

            // znums, xpsums and spsums sum u_movesub quantity and quantity times x_price/s_price
            // per bill. cy_znums is znums minus the u_tmtake d_nums, with NULL taken as 0: 10
            // shipped and 7 counted gives 3, while no u_tmtake rows gives 10 and leaves d_znums
            // NULL.
            pt.Data = db.Query(s01.ToString());
            return pt;
        }


        /// <summary>
        /// 在途退货单-获取明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable GetCashierMoveGetSubInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Builds #temp_merge for bill @id at the grain named by filter_group: style, style and
            // colour, or style, colour and size, each with a matching PrimaryKey. The closing
            // SELECT reads #temp_merge, so filter_group must be one of these three values.
            SqlBuilderEntity s = new SqlBuilderEntity(db, p);

            if (p.Get("filter_group").Value == "款式")
            {
                // The union zeroes the other quantity: u_movesub rows give shipped nums with
                // d_nums 0, and nonzero u_tmtake rows give counted d_nums with nums 0. Summing per
                // group therefore yields both totals, and xpsums prices nums at b_style's x_price.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,
       MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS nums,
       MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(c.image_url) AS image_url,
       SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_movesub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY b.style_id");

                pt.PrimaryKey = "styleid";
            }
            if (p.Get("filter_group").Value == "款色")
            {
                // This grouping and the size grouping also inner join b_stylesubc for the image,
                // so items with no b_stylesubc row for their style and colour drop out.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,
       SUM(ISNULL(a.nums,0)) AS nums,MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(f.image_url) AS image_url,
       SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_movesub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id");

                pt.PrimaryKey = "styleid,colorid";
            }

            //商品明细
            if (p.Get("filter_group").Value == "款号")
            {
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,
       MAX(e.sizeid) AS sizeid,
       SUM(ISNULL(a.nums,0)) AS nums,MAX(c.x_price) AS x_price,
       SUM(ISNULL(a.nums * c.x_price,0)) AS xpsums,
       MAX(f.image_url) AS image_url,SUM(a.d_nums) AS d_nums
INTO #temp_merge
FROM (
	SELECT NULL AS id,a.code,a.clothing_id,a.nums,CAST(0 AS INT) AS d_nums,NULL AS update_date
	FROM dbo.u_movesub a 
    WHERE a.code = @id
	UNION ALL 
	SELECT t1.id ,t1.code,t1.clothing_id,0,t1.d_nums,t1.update_date
    FROM dbo.u_tmtake t1
	WHERE t1.code  = @id AND ISNULL(t1.d_nums,0) <> 0
) AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_size AS e ON b.size_id = e.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id,b.size_id");

                pt.PrimaryKey = "styleid,colorid,sizeid";
            }

            // cy_nums is shipped minus counted per group, with NULL taken as 0: nums 5 and d_nums
            // 3 gives 2, and a group that was only counted goes negative.
            s.AppendLine(@"
SELECT a.*,ISNULL(nums, 0) - ISNULL(d_nums, 0) AS cy_nums
INTO @@temptable
FROM #temp_merge AS a");
            // After Execute, s.TableName names the table written in place of @@temptable, and the
            // paged query reads it.
            s.Execute(new { id = p.Get("id").Value });

            string table = s.TableName;

            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT * FROM " + table + " AS a");

            pt.Sql = sql.ToString();
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// 读取铺货退货数据
        /// </summary>
        /// <param name="db"></param>
        public void ReadMoveGetToget(DbBase db, string id)
        {
            // Writes the bill's u_movesub quantities, summed per clothing_id, into u_tmtake with
            // d_nums equal to nums, updating matches and inserting the rest. For example, lines of
            // 3 and 2 give nums 5 and d_nums 5; u_tmtake rows for clothing not on the bill stay as
            // they are.
            string sql = @"MERGE dbo.u_tmtake AS aa
USING(
    SELECT dbo.func_newid() AS id,@id AS code,a.clothing_id,SUM(a.nums) AS nums
    FROM dbo.u_movesub AS a
    WHERE a.code = @id
    GROUP BY a.clothing_id
) AS bb ON aa.code = @id AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.d_nums=bb.nums
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.nums);";

            db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetSellBill(DbBase db, string id)
        {
            string sql = "SELECT * FROM dbo.u_move WHERE id = @id";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 检查前厅铺货在途退单中是否存在盘点数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ExistsMoveCy(DbBase db, string id)
        {
            // True when some u_move row already refers to this id through cybill_id.
            string sql = "SELECT TOP 1 1 FROM dbo.u_move WHERE cybill_id IS NOT NULL AND cybill_id = @id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// 检查箱子数据开始是否有数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="getbox_id"></param>
        /// <returns></returns>
        public bool CheckMoveBox(DbBase db, string getbox_id)
        {
            // True when any u_tmbox row has cz_id equal to getbox_id.
            string sql = @"SELECT a.id
FROM dbo.u_tmbox AS a
WHERE a.cz_id = @getbox_id";
            return db.ExistsSql(sql, new { getbox_id = getbox_id });
        }

        /// <summary>
        /// 获取箱子中的款式数据到款式退货表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="getbox_id"></param>
        public void InsertTmBoxToTmTake(DbBase db, string id, string getbox_id)
        {
            // The delete runs first, so repeated calls replace the rows rather than adding to
            // them. One row per clothing then gets the summed box quantity as d_nums with nums 0,
            // and nums is copied from the bill's u_movesub line. Clothing found only in the box
            // keeps nums 0, and clothing only on the bill gets no row.
            string sql = @"
DELETE FROM dbo.u_tmtake WHERE code = @code;
INSERT INTO u_tmtake(id,code,clothing_id,nums,d_nums,update_date)
SELECT dbo.func_id(),@code,b.clothing_id,0,SUM(b.nums),GETDATE()
FROM dbo.u_tmbox AS a,dbo.u_tmboxsub AS b
WHERE a.id = b.code AND a.cz_id = @getbox_id
GROUP BY b.clothing_id;

UPDATE a SET a.nums = b.nums
FROM u_tmtake AS a,u_movesub AS b 
WHERE a.code = b.code AND a.clothing_id=b.clothing_id AND a.code = @code;";

            db.Execute(sql, new { code = id,getbox_id = getbox_id });
        }

        /// <summary>
        /// 把盘点数据插入到临时表中
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string InsertcyTemptable(DbBase db, string id)
        {
            // cynums is shipped u_movesub quantity minus counted u_tmtake d_nums per clothing, and
            // zero differences are dropped: 10 shipped and 7 counted gives 3, 7 and 10 gives -3.
            // The u_tmtake side adds zero prices to each MAX, so clothing found only in u_tmtake
            // gets zero prices.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_movesub 
    WHERE code = @id
	UNION ALL
	SELECT clothing_id,-1 * d_nums,0,0,0,0,0 
    FROM dbo.u_tmtake
    WHERE code = @id
) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums) <> 0;");
            s.Execute(new
            {
                id = id
            });
            return s.TableName;
        }

        /// <summary>
        /// 临时表是否存在记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public bool ExistsCy(DbBase db, string table)
        {
            // Given the table from InsertcyTemptable, true when at least one clothing's shipped
            // and counted quantities differ.
            string sql = "SELECT TOP 1 1 FROM " + table;
            return db.ExistsSql(sql);
        }

        /// <summary>
        /// 添加铺货退货款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <param name="id"></param>
        public void InsertMoveGetCyStyle(DbBase db, string table, string id)
        {
            // Adds one u_movestyle row per style, with summed cynums, the largest of each price
            // and the fixed boxid 'L00001'. This must run before InsertMoveGetCySub, which looks
            // these rows up.
            string sql = string.Format(@"INSERT INTO u_movestyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price)
FROM {0} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;", table);
            db.Execute(sql, new { code = id });
        }

        /// <summary>
        /// 添加铺货退货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <param name="code"></param>
        public void InsertMoveGetCySub(DbBase db, string table, string code)
        {
            // style_code comes from the u_movestyle row with the same style and code: a style
            // without such a row adds no lines, and a style with several rows adds one line per
            // row.
            string sql = string.Format(@"INSERT INTO u_movesub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM {0} a,dbo.b_clothing b,u_movestyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code", table);
            db.Execute(sql, new { code = code });
        }

        /// <summary>
        /// 获取铺货模式的汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DataTable GetSummany(DbBase db, string code)
        {
            // The aggregate has no GROUP BY, so one row always comes back; with no lines every
            // total is NULL.
            string sql = @"
SELECT SUM(nums) AS znums,SUM(nums * s_price) AS spsums,SUM(nums * j_cost) AS jcsums,
       SUM(nums * x_price) AS xpsums,SUM(nums * j_price) AS jpsums
FROM u_movesub
WHERE code = @code;";
            return db.QueryTable(sql, new { code = code });
        }

        /// <summary>
        /// 重新统计铺货退货模式汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateMoveGetCySummanry(DbBase db, string id)
        {
            // Rows[0] always exists because GetSummany returns a single aggregate row, and its
            // five totals are written onto the u_move row with this id.
            DataTable tb = GetSummany(db, id);

            var obj_sum = new
            {
                znums = tb.Rows[0]["znums"],
                spsums = tb.Rows[0]["spsums"],
                jcsums = tb.Rows[0]["jcsums"],
                xpsums = tb.Rows[0]["xpsums"],
                jpsums = tb.Rows[0]["jpsums"]
            };

            db.Update("u_move", obj_sum, new { id = id });
        }
    }
}

/*
 * Reads and writes stock-count sheets: a header row in u_inventory, quantity lines in
 * u_inventorysub and per-style lines in u_inventorystyle, with each child row's code column equal
 * to the header id. Each method builds a SQL Server batch, often staging rows in # temp tables
 * inside that one batch, and runs it through the DbBase or DbFactory passed in; the class keeps no
 * state of its own. Listing methods either page over a table their batch has just filled, or page
 * first and then replace pt.Data with enriched rows. Write methods insert headers and lines,
 * rebuild lines from box scans and compute counted-versus-book differences from stock records.
 */
using System;
using System.Data;
using System.Text;
using System.Linq;
using Cloud.Public;

namespace BRARINO.WeiXin.DataAccess
{
   public class DAInventory
   {
       #region 盘点明细

       /// <summary>
       /// Fetches one header row by id; the query is the same as GetInventoryItem and GetInventory,
       /// and this overload takes a DbFactory.
       /// </summary>
       public DbObject getItem(DbFactory db, string id)
       {
           string strSql = "SELECT * FROM u_inventory WHERE id = @id";
           return db.QueryItem(strSql, new { id = id });
       }

       public DbObject GetInventoryItem(DbFactory db, string id)
       {
           string strSql = "SELECT * FROM u_inventory WHERE id = @id";
           return db.QueryItem(strSql, new { id = id });
       }

       #endregion      
       /// <summary>
       /// Guard to call before changing a sheet: it throws a ResultException when the header row is
       /// gone, or when either chk_sure or sure is above zero. If it returns normally, the sheet
       /// exists and both flags are zero or below.
       /// </summary>
       public void CheckInventoryStates(DbBase db, string id)
       {
           DbObject mainInfo = GetInventoryItem(db, id);
           // A missing id gives an empty DbObject rather than a throw from the lookup, so the
           // emptiness test is what rejects deleted sheets.
           if (mainInfo.IsEmpty())
           {
               throw new Cloud.Public.Entity.ResultException("单据已删除，不允许此操作！");
           }
           // Either flag alone blocks the change; for example chk_sure = 0 and sure = 1 still
           // throws the second message.
           if (mainInfo.GetInt32("chk_sure") > 0 || mainInfo.GetInt32("sure") > 0)
           {
               throw new Cloud.Public.Entity.ResultException("单据已审核登账，不允许此操作！");
           }

       }

       /// <summary>
       ///  收银：盘点查询（按门店分组）
       /// </summary>
       /// <param name="pt"></param>
       /// <param name="p"></param>
       /// <returns></returns>
       public Cloud.Public.Entity.DbPageTable GetCashierInventoryData(DbBase db, Cloud.Public.Entity.DbPageTable pt, DbObject obj_params, CloudParamEntity p)
       {
           // Builds a filter query over full or partial counts (d_type 0 or 1) at the caller's
           // depot. Its id list is paged into pt.MainTempTable, and the statistics batch below
           // then reads from that table.
           StringBuilder strSql = new StringBuilder();

           strSql.AppendLine(@"
SELECT a.id,a.code,a.cr_date
FROM u_inventory AS a
WHERE a.d_type IN (0, 1)");
           strSql.AppendLine("AND a.depot_id = @filter_depot_id");

           // The test reads filter_cr_user, but the clause compares cr_name with @filter_username,
           // which is bound to the logged-in user's username.
           if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))
           {
               strSql.AppendLine("AND a.cr_name = @filter_username");
           }
           if (!string.IsNullOrWhiteSpace(p.Get("filter_states").Value))
           {
               strSql.AppendLine("AND a.states = @filter_states");
           }

           // When either date bound is "-1", no date condition is added at all. Otherwise
           // filter_date picks which date column the range applies to; any value other than "0",
           // "1" or "2" also adds no date condition.
           if (p.Get("filter_begdate").Value == "-1" || p.Get("filter_enddate").Value == "-1")
           {

           }
           else
           {
               if (p.Get("filter_date").Value == "0")
               {
                   //制单日期
                   strSql.AppendLine("AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
               }

               if (p.Get("filter_date").Value == "1")
               {
                   //审核日期
                   strSql.AppendLine("AND a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
               }

               if (p.Get("filter_date").Value == "2")
               {
                   //登账日期
                   strSql.AppendLine("AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
               }
           }

           // One search text is matched as a substring against the depot code and name (through
           // b_depot) and against several header text columns; any single match keeps the row.
           if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
           {
               strSql.AppendLine(@"
AND (
       EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
    OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
    OR a.code like '%'+@filter_search_text+'%'
    OR a.comment like '%'+@filter_search_text+'%' 
    OR a.bill like '%'+@filter_search_text+'%' 
    OR a.cz_code like '%'+@filter_search_text+'%' 
    OR a.selltype like '%'+@filter_search_text+'%'
)");
           }

           //单据类型权限过滤
           if (p.SystemParams.GetBoolean("P1002033"))
           {
               // With system parameter P1002033 on, a sheet is kept only when it has a style line
               // whose style belongs to a brand selected for this user, or when it is an open
               // (states 0) count with no style lines at all.
               strSql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_inventorystyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_userid AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_inventory AS s1 (NOLOCK)
	    LEFT JOIN dbo.u_inventorystyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.d_type IN (0, 1) AND s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
           }

           // pt.Sql holds only the filtered id query; PageExecTempTable runs it with the anonymous
           // parameters. Bound names the SQL does not use, such as filter_cr_user, are simply
           // passed along.
           pt.Sql = strSql.ToString();
           pt.PrimaryKey = "cr_date DESC,code";
           //执行查询
           db.PageExecTempTable(pt, new
           {
               filter_userid = p.UserInfo.GetString("system_user_id"),
               filter_depot_id = p.Depot_Id,
               filter_cr_user = p.Get("filter_cr_user").Value,
               filter_username = p.UserInfo.GetString("username"),
               filter_states = p.Get("filter_states").Value,
               filter_begdate = p.Get("filter_begdate").Value,
               filter_enddate = p.Get("filter_enddate").Value,
               filter_search_text = p.Get("filter_search_text").Value
           });

           #region 统计
           // This must run after the paging call, because it joins pt.MainTempTable, the table
           // that call filled with the selected ids.
           StringBuilder strSql_total = new StringBuilder();
           // Per sheet it sums its u_inventorysub lines. Example: lines of 3 at x_price 100 and 2
           // at x_price 50 give znums 5 and xpsums 400. A sheet with no lines keeps NULL totals,
           // because the UPDATE inner-joins the grouped sums.
           strSql_total.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.states,a.code,CONVERT(VARCHAR(10), a.set_date, 126) AS set_date,
       CASE WHEN a.d_type = 1 THEN '局部盘点' ELSE '全局盘点' END AS selltype,
       a.bill,a.comment,CAST(a.merchant_id AS VARCHAR(50)) AS merchant_id,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,c.depotid AS depotid,
       c.s_name AS depot_name,a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
       CASE WHEN ISNULL(a.by_st_wl, 0) = 0 THEN 0 ELSE 1 END AS by_st_wl
INTO #temp
FROM " + pt.MainTempTable + @" AS tb2
INNER JOIN dbo.u_inventory AS a ON tb2.id = a.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id

/*
	数量 znums
	现价金额 xpsums  
	结算金额 spsums
*/
ALTER TABLE #temp ADD znums INT
ALTER TABLE #temp ADD cy_nums INT
ALTER TABLE #temp ADD xpsums NUMERIC(18,6)
ALTER TABLE #temp ADD spsums NUMERIC(18,6)

UPDATE a SET a.znums = b.znums,a.xpsums = b.xpsums,a.spsums = b.spsums,a.cy_nums = b.cy_nums
FROM #temp AS a
INNER JOIN (
	SELECT t2.id,SUM(t1.nums) AS znums,SUM(t1.dnums) AS cy_nums,SUM(t1.x_price * t1.nums) AS xpsums,SUM(t1.s_price * t1.nums) AS spsums
	FROM dbo.u_inventorysub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

SELECT * FROM #temp");
           // pt.Data is replaced by these enriched rows; the result from the paging call is not
           // returned as it is.
           pt.Data = db.Query(strSql_total.ToString(), null);
           #endregion

           return pt;
       }

       /// <summary>
       /// 收银：盘点查询 (盘点表明细--已审核订单)
       /// </summary>
       /// <param name="pt"></param>
       /// <param name="p"></param>
       /// <returns></returns>
       public Cloud.Public.Entity.DbPageTable GetCashierInventorySubInfo(DbBase db, Cloud.Public.Entity.DbPageTable pt, CloudParamEntity p)
       {
           //查询
           var builder = new Cloud.Public.Entity.SqlBuilderEntity(db, p);

           // Later steps join #temp, so its single row sets both the sheet and the depot used for
           // the follow prices below. An id that does not exist leaves #temp empty, and every
           // grouping comes out empty.
           builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,a.depot_id
INTO #temp
FROM dbo.u_inventory AS a (NOLOCK)
WHERE a.id = @id;");

           // filter_group picks the grain: by style, by style and color, or by style, color and
           // size. Only these three values create #temp_merge, which the closing SELECT reads.
           if (p.Get("filter_group").Value == "款式")
           {
               // Counted lines are summed per style. A second step then adds styles whose
               // u_inventorystyle row has a null or zero quantity, so styles listed on the sheet
               // without counted pieces still appear, with zero totals.
               builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_inventorysub AS b ON tb.id = b.code
WHERE 1 = 1

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(c.image_url) AS image_url,
       CAST('' AS VARCHAR(100)) AS dj_price
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
GROUP BY b.style_id

IF OBJECT_ID('tempdb..#temp_main_bysty') <> 0 DROP TABLE #temp_main_bysty
SELECT b.style_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main_bysty
FROM #temp AS tb
INNER JOIN dbo.u_inventorystyle AS b ON tb.id = b.code
WHERE ISNULL(b.nums, 0) = 0

INSERT INTO #temp_merge(style_id,styleid,style_name,nums,x_price,s_price,xpsums,spsums,image_url,dj_price)
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(c.image_url) AS image_url,
       CAST('' AS VARCHAR(100)) AS dj_price
FROM #temp_main_bysty AS a
LEFT JOIN dbo.b_style AS c ON a.style_id = c.id
GROUP BY a.style_id");

               #region P1001315 计算定价,部分零售业需求: 盘点表计算定价 0 不显示 1实际零售价 2门店定价 3 零售
               // When the parameter's text is anything but the not-shown value, dj_price is filled
               // from s_followpricestyc rows of d_type 1 at the sheet's depot. Otherwise the
               // column stays the empty string it was cast to.
               if (p.Get("P1001315").ToString() != "不显示")
               {
                   // MAX over the prices with zeros mapped to 0 takes the largest nonzero price.
                   // Example: prices 0 and 120 give 120; a style with only zero prices gets 0, and
                   // a style with no follow row keeps ''.
                   builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price, 0) != 0 THEN a.s_price ELSE 0 END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_merge AS b ON a.style_id = b.style_id
INNER JOIN #temp AS c ON a.depot_id = c.depot_id
WHERE a.d_type = 1
GROUP BY a.style_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_merge AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id");
               }
               #endregion

               // pt.PrimaryKey is set to match the grouped columns of the table being paged:
               // styleid here, and colorid and sizeid added in the finer groupings.
               pt.PrimaryKey = "styleid";
           }

           if (p.Get("filter_group").Value == "款色")
           {
               // The inner join to b_stylesubc drops any style-color pair that has no row there.
               // The image is the color's own image when it is non-empty, and falls back to the
               // style image otherwise.
               builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_inventorysub AS b ON tb.id = b.code
WHERE 1 = 1

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,    
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(CASE WHEN ISNULL(f.image_url, '') = '' THEN c.image_url ELSE f.image_url END) AS image_url,
       CAST('' AS VARCHAR(100)) AS dj_price
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id");

               #region P1001315 计算定价,部分零售业需求: 盘点表计算定价 0 不显示 1实际零售价 2门店定价 3 零售
               if (p.Get("P1001315").ToString() != "不显示")
               {
                   // Follow prices are matched per style and color, the same way as in the size
                   // grouping.
                   builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price, 0) != 0 THEN a.s_price ELSE 0 END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_merge AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN #temp AS c ON a.depot_id = c.depot_id
WHERE a.d_type = 1
GROUP BY a.style_id, a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_merge AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
               }
               #endregion

               pt.PrimaryKey = "styleid,colorid";
           }

           if (p.Get("filter_group").Value == "款号")
           {
               // Rows are grouped down to size. The follow price below is still matched on style
               // and color only, so every size of one color gets the same dj_price.
               builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_inventorysub AS b ON tb.id = b.code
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
       MAX(CASE WHEN ISNULL(f.image_url, '') = '' THEN c.image_url ELSE f.image_url END) AS image_url,
       CAST('' AS VARCHAR(100)) AS dj_price
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_size AS e ON b.size_id = e.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id,b.size_id");

               #region P1001315 计算定价,部分零售业需求: 盘点表计算定价 0 不显示 1实际零售价 2门店定价 3 零售
               if (p.Get("P1001315").ToString() != "不显示")
               {
                   builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_follow') <> 0 DROP TABLE #temp_follow
SELECT a.style_id,a.color_id,
       CAST(MAX(CASE WHEN ISNULL(a.s_price, 0) != 0 THEN a.s_price ELSE 0 END) AS FLOAT) AS dj_price
INTO #temp_follow
FROM dbo.s_followpricestyc AS a
INNER JOIN #temp_merge AS b ON a.style_id = b.style_id AND a.color_id = b.color_id
INNER JOIN #temp AS c ON a.depot_id = c.depot_id
WHERE a.d_type = 1
GROUP BY a.style_id, a.color_id

UPDATE a SET a.dj_price = b.dj_price
FROM #temp_merge AS a
INNER JOIN #temp_follow AS b ON a.style_id = b.style_id AND a.color_id = b.color_id");
               }
               #endregion

               pt.PrimaryKey = "styleid,colorid,sizeid";
           }

           // The final step copies #temp_merge into the @@temptable placeholder. Once Execute has
           // run, builder.TableName names the table that the page query reads, so both must refer
           // to the same table.
           builder.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");

           // Only @id is bound. The SQL text, grouping and PrimaryKey were all fixed before this
           // call.
           builder.Execute(new { id = p.Get("id").Value });

           string tempTabel = builder.TableName;
           //执行查询
           StringBuilder strSql = new StringBuilder();
           strSql.AppendLine("SELECT * FROM " + tempTabel + " AS a");

           pt.Sql = strSql.ToString();

           // This pages over the materialised rows with no further filter, because all filtering
           // happened in the batch above.
           return db.PageQuery(pt, new { });
       }

       /// <summary>
       /// Inserts a header row with whatever columns the data object carries; AddInventory does the
       /// same.
       /// </summary>
       public void AddCashierInventory(DbBase db, object data)
       {
           db.Insert("u_inventory", data);
       }

       /// <summary>
       /// Updates the header whose id matches; only the columns present in data change.
       /// </summary>
       public void Edit(DbBase db, object data, string id)
       {
           db.Update("u_inventory", data, new { id = id });
       }

       /// <summary>
       /// Returns the next box number, one more than the largest numeric boxid across all sheets of
       /// every depot. Example: boxids '7' and '12' give 13, and no non-empty boxid gives 0 + 1 =
       /// 1. Every non-empty boxid has to convert to INT for the CAST to succeed.
       /// </summary>
       public DbObject GetMaxBoxidInventory(DbBase db)
       {
           string strSql = @"
SELECT TOP 1 ISNULL(MAX(CAST(a.boxid AS INT)),0) + 1 AS boxid
FROM u_inventory AS a 
WHERE ISNULL(a.boxid,'') != ''";

           return db.QueryItem(strSql, new { });
       }

       /// <summary>
       /// 获取门店信息
       /// </summary>
       /// <param name="db"></param>
       /// <param name="depot_id"></param>
       /// <returns></returns>
       public DbObject GetDepotInfo(DbBase db, string depot_id)
       {
           // Single depot row by its id.
           string strSql = "SELECT * FROM b_depot WHERE id = @depot_id";
           return db.QueryItem(strSql, new
           {
               depot_id = depot_id
           });
       }

       /// <summary>
       /// 获取商品信息
       /// </summary>
       /// <param name="db"></param>
       /// <param name="style_id"></param>
       /// <param name="color_id"></param>
       /// <param name="size_id"></param>
       /// <returns></returns>
       public DbObject GetClothingInfo(DbBase db, string style_id, string color_id, string size_id)
       {
           // A clothing row is found by its style, color and size ids together, one item per
           // combination.
           string strSql = @"
SELECT * 
FROM b_clothing 
WHERE style_id = @style_id AND color_id = @color_id AND size_id = @size_id";
           return db.QueryItem(strSql, new
           {
               style_id = style_id,
               color_id = color_id,
               size_id = size_id
           });
       }

       /// <summary>
       /// 查询盘点
       /// </summary>
       public Cloud.Public.Entity.DbPageTable GetInventoryInfo(DbBase db, Cloud.Public.Entity.DbPageTable pt, Cloud.Public.CloudParamEntity p, string temp_main, string depot_id, int by_stock_user)
       {
           // Optional filters come as one JSON object in filterData; each filter applies only when
           // its key is present. The batch below fills the table named by temp_main, and the page
           // query then reads that table.
           DbObject filter = JsonHelper.JsonToDbObject(p.Get("filterData").Value);           
           //查询
           StringBuilder strSql = new StringBuilder();
           // Only sheets with a non-empty boxid are listed. CAST('' AS INT) yields 0 in SQL
           // Server, so znums starts at 0 until the UPDATE below fills it.
           strSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,CAST('' AS INT) AS znums
INTO #temp_id
FROM dbo.u_inventory AS a (NOLOCK)
WHERE ISNULL(a.boxid,'') != ''");

           // A by_stock_user of 0 limits the list to the given depot_id. With 1, a depot limit
           // applies only when the filter carries depot_id.
           if (by_stock_user == 0)
           {
               strSql.AppendLine("AND a.depot_id = @filter_depot_id");
           }

           if (!string.IsNullOrEmpty(p.Get("filterData").Value))
           {
               if (filter.ContainsKey("filter_states"))
               {
                   // Status "0" keeps sheets whose sure is 0, and "2" keeps those with sure above
                   // 0; any other value adds no condition.
                   if (filter.GetString("filter_states") == "0")
                   {
                       strSql.AppendLine("AND a.sure = 0");
                   }
                   else if (filter.GetString("filter_states") == "2")
                   {
                       strSql.AppendLine("AND a.sure > 0");
                   }
               }

               if (filter.ContainsKey("filter_print"))
               {
                   // Print filter "0" keeps sheets whose prn_count is above zero, and "1" keeps
                   // those with prn_count null or zero.
                   if (filter.GetString("filter_print") == "0")
                   {
                       strSql.AppendLine("AND ISNULL(a.prn_count,0) > 0");
                   }
                   else if (filter.GetString("filter_print") == "1")
                   {
                       strSql.AppendLine("AND ISNULL(a.prn_count,0) = 0");
                   }
               }

               if (filter.ContainsKey("filter_cr_date"))
               {
                   // Both bounds are cut to their date part and widened to whole days. Equal begin
                   // and end dates therefore cover that day from 00:00:00 through 23:59:59. When
                   // both date keys are sent, filter_cr_date wins.
                   strSql.AppendLine("AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
               }
               else if (filter.ContainsKey("filter_sure_date"))
               {
                   strSql.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
               }

               if (by_stock_user == 1)
               {
                   if (filter.ContainsKey("depot_id"))
                   {
                       strSql.AppendLine(" AND a.depot_id = @filter_depot");
                   }
               }

               if (filter.ContainsKey("style_id"))
               {
                   // Keeps sheets that have at least one line whose clothing item belongs to the
                   // chosen style.
                   strSql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_inventorysub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
               }

               if (filter.ContainsKey("filter_billtype"))
               {
                   //单据类型(0 全局盘点 1局部盘点)
                   if (filter.GetString("filter_billtype") == "全局盘点")
                   {
                       strSql.AppendLine("AND a.d_type = 0");
                   }
                   if (filter.GetString("filter_billtype") == "局部盘点")
                   {
                       strSql.AppendLine("AND a.d_type = 1");
                   }
               }
           }

           // znums becomes the sheet's summed line quantity. Sheets without lines keep 0, and the
           // CASE below turns 0 into NULL. The states CASE maps sure 0 to 0 and 1 to 2; any other
           // sure value gives NULL.
           strSql.AppendLine(@"
--更新数量
UPDATE k1 SET k1.znums = k2.znums
FROM #temp_id AS k1
INNER JOIN (
    SELECT b.id,SUM(a.nums) AS znums
    FROM dbo.u_inventorysub AS a
    INNER JOIN #temp_id AS b ON a.code = b.id
    GROUP BY b.id
) AS k2 ON k1.id = k2.id

SELECT CAST(a.id AS VARCHAR(50)) AS id,ROW_NUMBER() OVER(ORDER BY a.boxid desc) AS xuhao,
    CASE WHEN ISNULL(a.sure ,0) = 0 THEN 0 
         WHEN ISNULL(a.sure ,0) = 1 THEN 2 END AS states,
    CASE WHEN ISNULL(a.d_type ,0) = 0 THEN '全局盘点' 
         WHEN ISNULL(a.d_type ,0) = 1 THEN '局部盘点' END AS dtype,
    a.code,a.boxid,a.selltype,
    b.depotid AS depotid,b.s_name AS depot_name,
    CONVERT(VARCHAR(10),a.set_date,126) AS set_date,
    CONVERT(VARCHAR(10),a.sure_date,126) AS sure_date,
    CONVERT(VARCHAR(10),a.cr_date,126) AS cr_date,
    a.comment,a.update_name,a.update_date,
    a.cr_name,
    CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums END AS znums
INTO " + temp_main + @"
FROM dbo.u_inventory AS a
INNER JOIN #temp_id AS tba ON a.id = tba.id
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE 1 = 1");

           // The keyword clause is appended right after WHERE 1 = 1 of the SELECT INTO temp_main
           // statement, so it filters that statement. It must stay after that line.
           if (!string.IsNullOrEmpty(p.Get("filterData").Value))
           {
               if (filter.ContainsKey("filter_keywords"))
               {
                   strSql.AppendLine(@"
AND (
   b.s_name like '%'+@filter_search_text+'%' 
OR a.boxid LIKE '%'+@filter_search_text+'%' 
)");
               }
           }

           // Runs the whole batch; the rows end up in temp_main rather than being used from the
           // return value.
           db.Query(strSql.ToString(), new
           {
               filter_depot_id = depot_id,
               filter_style_id = filter.GetString("style_id"),
               filter_states = filter.GetString("filter_states"),
               filter_begdate = filter.GetString("filter_begdate"),
               filter_enddate = filter.GetString("filter_enddate"),
               filter_search_text = filter.GetString("filter_keywords"),
               filter_billtype = filter.GetString("filter_billtype"),
               filter_depot = filter.GetString("depot_id")
           });

           //执行查询
           StringBuilder strSql_page = new StringBuilder();
           strSql_page.AppendLine("SELECT * FROM " + temp_main);

           pt.Sql = strSql_page.ToString();
           // Box numbers descend here, matching the ROW_NUMBER order used for xuhao.
           pt.PrimaryKey = "boxid desc";

           return db.PageQuery(pt, new { });
       }

       /// <summary>
       /// 获取批发盘点合计数据
       /// </summary>
       /// <param name="db"></param>
       /// <param name="temp_main"></param>
       /// <returns></returns>
       #region 获取批发盘点数据
       public DbArray GetWholeSaleInventoryBySummery(DbBase db, string temp_main)
       {
           StringBuilder strText = new StringBuilder();
           strText.AppendLine(@"
SELECT '合计' AS xuhao,count(1) AS states,SUM(znums) AS znums
FROM " + temp_main + " AS a");

           return db.Query(strText.ToString(), new { });
       }

       /// <summary>
       /// 获取批发盘点主数据
       /// </summary>
       /// <param name="db"></param>
       /// <param name="id"></param>
       /// <returns></returns>
       public DbObject GetWholeSaleInventoryMainById(DbBase db, string id, string depot_id)
       {
           // The INSERT maps columns by position, not by alias. So the CASE result aliased
           // selltype lands in dtype, and a.selltype lands in selltype. znums is text here and
           // stays NULL when the lines sum to zero or there are none.
           string strSql = @"
    IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
    CREATE TABLE #temp
    (
       id VARCHAR(100),
       code VARCHAR(50),
       set_date VARCHAR(20),
       boxid VARCHAR(100),
       depot_id VARCHAR(100),
       depotid VARCHAR(100),
       depot_name VARCHAR(100),
       dtype VARCHAR(100),
       selltype VARCHAR(100),
       comment VARCHAR(100),
       znums VARCHAR(50),
    )
   
    --主数据
    INSERT #temp(id,code,set_date,depot_id,depotid,depot_name,dtype,selltype,boxid,comment)
    SELECT a.id,a.code,CONVERT(VARCHAR(10),a.set_date,126) AS set_date,b.id AS depot_id,b.depotid,b.s_name AS depot_name,    
           CASE WHEN ISNULL(a.d_type ,0) = 0 THEN '全局盘点' 
                WHEN ISNULL(a.d_type ,0) = 1 THEN '局部盘点' END AS selltype,a.selltype,a.boxid,a.comment
    FROM dbo.u_inventory AS a
    INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
    WHERE a.id = @id

    --明细
    UPDATE a SET a.znums = CASE WHEN ISNULL(b.znums, 0) != 0 THEN b.znums END
    FROM #temp AS a
    INNER JOIN (
	    SELECT t1.code,SUM(t1.nums) AS znums
	    FROM dbo.u_inventorysub AS t1
	    WHERE t1.code = @id
	    GROUP BY t1.code
    ) AS b ON a.id = b.code

    SELECT * FROM #temp";

           // depot_id is bound, but the SQL above reads only @id.
           return db.QueryItem(strSql, new { id = id, depot_id = depot_id });
       }

       /// <summary>
       /// 获取批发盘点子数据
       /// </summary>
       /// <param name="db"></param>
       /// <param name="id"></param>
       /// <returns></returns>
       public DbArray GetWholeSaleInventorySubById(DbBase db, string id)
       {
           StringBuilder strSql = new StringBuilder();
           // One row per line, in style, color and size code order. style_id is returned both as
           // id and as style_id, code holds the style code, and styleid holds the code and name
           // joined by a space.
           strSql.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS sub_id,c.styleid AS code,
       CAST(b.color_id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(b.style_id AS VARCHAR(50)) AS id,a.j_price,c.s_name AS name,a.nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(b.size_id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.nums AS spsums,CAST(b.style_id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url,a.comment
FROM dbo.u_inventorysub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
WHERE a.code = @id
ORDER BY c.styleid,d.colorid,e.sizeid;");

           return db.Query(strSql.ToString(), new { id = id });
       }
       #endregion

       /// <summary>
       /// 添加盘点单
       /// </summary>
       public void AddInventory(DbBase db, object data)
       {
           db.Insert("u_inventory", data);
       }

       /// <summary>
       /// 插入盘点子数据
       /// </summary>
       /// <param name="db"></param>
       /// <param name="data"></param>
       public void AddInventorySub(DbBase db, object data)
       {
           db.Insert("u_inventorysub", data);
       }

       /// <summary>
       /// 获取批发盘点款式明细
       /// </summary>
       /// <param name="db"></param>
       /// <param name="id"></param>
       /// <returns></returns>
       public DbArray GetInventoryStyle(DbBase db, string id)
       {
           // One row per style on the sheet. boxid here is a running number ordered by style code,
           // not the stored boxid; quantities are summed and prices take the maximum.
           string strSql = @"
SELECT ROW_NUMBER() OVER(ORDER BY c.styleid) AS boxid,
	   MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	   MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	   MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_inventorysub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
           return db.Query(strSql, new { id = id });
       }

       /// <summary>
       ///  添加批发盘点款式明细
       /// </summary>
       /// <param name="db"></param>
       /// <param name="data"></param>
       public void AddInventoryStyle(DbBase db, object data)
       {
           db.Insert("u_inventorystyle", data);
       }

       public DbObject GetInventory(DbBase db, string id)
       {
           string strSql = "SELECT * FROM u_inventory WHERE id = @id";
           return db.QueryItem(strSql, new
           {
               id = id
           });
       }

       public void UpdateInventory(DbBase db, object data, object where)
       {
           db.Update("u_inventory", data, where);
       }

       /// <summary>
       /// Removes a sheet's style and quantity lines but keeps the header, for example so the lines
       /// can be written again.
       /// </summary>
       public void DeleteInventorySub(DbBase db, string id)
       {
           db.Delete("u_inventorystyle", new { code = id });
           db.Delete("u_inventorysub", new { code = id });
       }

       public void DeleteInventory(DbBase db, string id)
       {
           db.Delete("u_inventory", new { id = id });
       }

       /// <summary>
       /// 批量插入数据
       /// </summary>
       public DbArray InsertInventorySubTemp(DbBase db, string id, DbArray arr_sub, string tableName)
       {
           // Creates the staging table under the given name. There is no existence check, so the
           // name must not be in use yet. The rows are then bulk-loaded from arr_sub and read
           // back.
           StringBuilder strSql = new StringBuilder();
           strSql.AppendLine(@"
CREATE TABLE " + tableName + @"
(
  clothing_id VARCHAR(100) ,
  style_id VARCHAR(100) ,
  color_id VARCHAR(100) ,
  size_id VARCHAR(100) ,
  nums INT ,
  sf_nums INT ,
  x_price NUMERIC(18, 6) ,
  j_cost NUMERIC(18, 6) ,
  j_price NUMERIC(18, 6) ,
  s_price NUMERIC(18, 6) ,
  discount NUMERIC(18, 6) ,
  comment VARCHAR(100) 
);");
           db.Execute(strSql.ToString(), new { });

           db.InsertDbArry(tableName, arr_sub);

           return db.Query("SELECT * FROM " + tableName);
       }

       /// <summary>
       /// 批量添加盘点明细表
       /// </summary>
       public void InsertInventorySub(DbBase db, string id, string tableName)
       {
           // Style rows must be inserted first, because the line insert finds each line's
           // style_code by joining u_inventorystyle on style and sheet code. boxid is 'L' plus a
           // five-digit padded row number: row 1 gives L00001 and row 12 gives L00012.
           db.Execute(@"
--款式明细
INSERT INTO dbo.u_inventorystyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'L'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
GROUP BY style_id;

--数量明细
INSERT INTO u_inventorysub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,
SUM(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
INNER JOIN u_inventorystyle b ON a.style_id=b.style_id
WHERE b.code = @code
GROUP BY b.id,clothing_id
", new { code = id });
       }

       /// <summary>
       /// 删除盘点明细表
       /// </summary>
       public void DeleteCashierInventory(DbBase db, string id)
       {
           // Deletes the style and quantity lines, the header, and then the u_inventorycy rows
           // keyed by the same code.
           db.Execute("delete from u_inventorystyle where code = @id", new { id = id });
           db.Execute("delete from u_inventorysub where code = @id", new { id = id });
           db.Execute("delete from u_inventory where id = @id", new { id = id });
           db.Execute("delete from u_inventorycy where code = @id", new { id = id });
       }

       public bool existsboxsub(DbBase db, string main_id)
       {
           // True when any box whose cz_id equals main_id has a box line with a nonzero quantity.
           return db.ExistsSql(
               @"SELECT a.id FROM u_tmbox a,u_tmboxsub b 
WHERE a.id =b.code AND a.cz_id = @main_id
	AND ISNULL(b.nums,0) <> 0;"
               , new { main_id = main_id }
           );
       }

       public void DeleteStwl(DbBase db, string main_id)
       {
           // The left join keeps styles missing from b_style out of the delete, since ISNULL turns
           // their st_wl into 0. The second statement then removes every quantity line whose
           // style_code no longer matches a remaining style row of this sheet.
           string strSql = @"

delete a 
from u_inventorystyle a left join b_style b on a.style_id=b.id
where a.code=@code and isnull(b.st_wl,0)=1

delete from u_inventorysub
where code=@code 
and style_code not in
(
    select aa.id
    from u_inventorystyle aa
    where aa.code=@code
)

";
           db.Execute(strSql, new { code = main_id });
       }

       public void UpdateTmboxToSub(DbBase db, string id)
       {
           //重新生成明细
           string strSql = @"SELECT b.clothing_id,SUM(b.nums) AS nums INTO #box
FROM u_tmbox a,u_tmboxsub b 
WHERE a.id = b.code
	AND a.cz_id = @id
GROUP BY b.clothing_id;

SELECT * INTO #style234234
FROM dbo.u_inventorystyle a
WHERE a.code = @id;

--清空明细
DELETE FROM dbo.u_inventorystyle WHERE code = @id;
DELETE FROM dbo.u_inventorysub WHERE code = @id;

--回写明细
INSERT INTO u_inventorystyle(id,code,boxid,style_id,nums,dnums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_id(),@id,'L00001',c.id,sum(a.nums),0,MAX(c.j_cost),MAX(c.j_price),MAX(c.x_price),1,MAX(c.x_price)
FROM #box a,dbo.b_clothing b,dbo.b_style c
WHERE a.clothing_id = b.id AND b.style_id = c.id
GROUP BY c.id;

INSERT INTO u_inventorysub(id,code,style_code,clothing_id,nums,dnums,k_num,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_id(),@id,a.id,b.id,c.nums,0,0,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM u_inventorystyle a,dbo.b_clothing b,#box c
WHERE a.code = @id AND b.id = c.clothing_id AND a.style_id = b.style_id;";
           db.Execute(strSql, new { id = id });
       }
       /// <summary>
       /// 生成盘点差异
       /// </summary>
       /// <param name="db">数据库对象</param>
       /// <param name="main_id">主表id</param>
       /// <param name="d_type">单据类型 0 全局盘点 1 局部盘点</param>
       public void UpdateInventoryCy(DbBase db, string main_id, int d_type, CloudParamEntity p)
       {
           string strSql_join = "";
           string strSql_and = "";
           // A partial count (d_type 1) normally limits the book stock to items whose style is on
           // the sheet. With filter_no_nmumber set, it instead drops that join and excludes styles
           // with st_wl = 1 across the whole depot.
           if (d_type == 1)
           {
               strSql_join = @"
INNER JOIN(
	select t2.id as clothing_id from u_inventorystyle t1,b_clothing t2
	where t1.style_id=t2.style_id and t1.code=@id
) c on c.clothing_id=a.clothing_id
";
               if (p.CheckParameter("filter_no_nmumber"))
               {
                   strSql_and = @" and not exists(select top 1 1 from b_clothing t1,b_style t2
where t1.style_id = t2.id and isnull(t2.st_wl,0) = 1 and t1.id=a.clothing_id)";

                   strSql_join = "";
               }
           }

           #region 发生盘点差异 
           // Slot {0} adds a WHERE condition and slot {1} adds a join. k_num is the book quantity
           // up to the set_date day, sum(io_type*nums), and stock_nums is its negative. Only items
           // with a nonzero book quantity are kept. Example: book 10 and counted 8 gives k_num 10
           // and dnums -10 + 8 = -2. An item in stock but not counted gets a new line with nums 0
           // and dnums -10.
           string strSql = string.Format(
              @"
--截止日期库存 筛选库存不为0的记录
IF OBJECT_ID('tempdb..#data_datestock')<>0 DROP TABLE #data_datestock;
SELECT a.clothing_id,sum(-1*a.io_type*a.nums) AS stock_nums,sum(a.io_type*a.nums) as k_num
into #data_datestock
FROM dbo.b_stock_records_nums a
INNER JOIN dbo.u_inventory b ON a.depot_id=b.depot_id
	AND CAST(a.sure_date AS date)  <= CAST(b.set_date AS DATE)    
{1}
WHERE b.id=@id {0}
group by a.clothing_id
having isnull(sum(a.io_type*a.nums),0)!=0

--生成盘点差异
IF OBJECT_ID('tempdb..#sub')<>0 DROP TABLE #sub;
SELECT tb.clothing_id,SUM(tb.stock_nums) AS cynums,sum(k_num) as k_num INTO #sub
FROM 
(
    SELECT a.clothing_id,a.stock_nums,a.k_num
	FROM #data_datestock a
    
	UNION ALL

	SELECT a.clothing_id,a.nums,0 as k_num
	FROM dbo.u_inventorysub a
	WHERE a.code=@id 
) tb 
GROUP BY tb.clothing_id;

--生成明细
MERGE dbo.u_inventorysub AS aa
USING
(
	SELECT a.clothing_id,a.cynums,a.k_num,b.x_price,b.j_cost,b.j_price
	FROM #sub a,dbo.b_clothing b
	WHERE a.clothing_id=b.id
	) bb ON aa.code=@id 
		AND aa.clothing_id=bb.clothing_id
WHEN MATCHED
THEN UPDATE SET aa.dnums=bb.cynums,aa.j_cost=bb.j_cost,aa.x_price=bb.x_price,aa.j_price=bb.j_price,
    aa.k_num=bb.k_num
WHEN NOT MATCHED
THEN INSERT(id,code,style_code,clothing_id,nums,dnums,k_num,j_cost,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@id,dbo.func_newid(),bb.clothing_id,
		0,bb.cynums,bb.k_num,bb.j_cost,bb.j_price,bb.x_price,1,bb.x_price);
		
--生成款式明细表
MERGE dbo.u_inventorystyle AS style
USING
(
	SELECT b.style_id,SUM(nums) AS nums,SUM(a.dnums) AS dnums,MAX(a.j_cost) AS j_cost,
		MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price	
	FROM dbo.u_inventorysub a,dbo.b_clothing b
	WHERE a.clothing_id=b.id  AND a.code=@id
	GROUP BY b.style_id
	) bb ON style.code=@id AND style.style_id=bb.style_id
WHEN MATCHED THEN
UPDATE SET style.nums=bb.nums,style.dnums=bb.dnums,
	style.j_cost=bb.j_cost,style.j_price=bb.j_price,
	style.discount=bb.discount,style.s_price=bb.s_price
WHEN NOT MATCHED
THEN INSERT(id,code,boxid,style_id,nums,dnums,j_cost,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.style_id,bb.nums,bb.dnums,bb.j_cost,bb.j_price,
		bb.x_price,bb.discount,bb.s_price);	

--更新sub表的style_code
UPDATE aa
SET aa.style_code=cc.id
FROM dbo.u_inventorysub aa,dbo.b_clothing bb,dbo.u_inventorystyle cc
WHERE aa.clothing_id=bb.id AND aa.code=cc.code
	AND bb.style_id=cc.style_id
	AND aa.code=@id;", strSql_and, strSql_join);
           // The statements must run in order. The line MERGE inserts lines with a fresh
           // placeholder style_code; the style MERGE sums those lines per style, adding new style
           // rows with boxid 'AV0001'; the last UPDATE then points every line at its real style
           // row.
           db.Execute(strSql, new { id = main_id });
           #endregion
       }

       /// <summary>
       /// 生成盘点差异后更新状态确保一张单只做一次
       /// </summary>
       /// <param name="db"></param>
       /// <param name="main_id"></param>
       public void UpdateInventoryCyStates(DbBase db, string main_id)
       {
           // Sets cyref to 1 every time it runs; nothing here reads the flag, so the single-run
           // rule depends on whoever checks cyref.
           string strSql = "UPDATE dbo.u_inventory SET cyref=1 WHERE id=@id";
           db.Execute(strSql, new { id = main_id });
       }

       public DbObject GetIndentSummany(DbBase db, string main_id)
       {
           // Totals over the sheet's lines, each amount being quantity times the given price.
           // Example: 2 at s_price 50 plus 3 at 30 gives spsums 190. A sheet with no lines gives
           // one row of NULLs.
           return db.Single(@"select sum(nums) as znums,sum(dnums) as dnums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_inventorysub where code=@main_id
             ", new { main_id = main_id });
       }

       /// <summary>
       /// Writes the columns in data, such as the totals from GetIndentSummany, onto the header
       /// with that id.
       /// </summary>
       public void UpdateSummany(DbBase db, object data, string main_id)
       {
           db.Update("u_inventory", data, new { id = main_id });
       }

   }
}

/*
 * Data access for stock-in documents: header rows in u_indepot, their quantity lines in
 * u_indepotsub, per-style rows in u_indepotstyle, and the plans in u_indepotplan that stock-in
 * documents point back to through cz_id. The list queries fill a caller-named table, page over it,
 * and leave it in place; the matching summary method must then read that same table on a db that
 * can still see it. A document's lines are rebuilt in a fixed order. DeleteIndepotSub clears the
 * old rows, InsertIndepotSubTemp fills a staging table, and InsertIndepotSub turns the staging
 * rows into style rows and line rows. Each method takes the DbBase from the caller, so the caller
 * decides the connection and the transaction.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// Keeps no state of its own. Each call works only through the DbBase it is given, so several
    /// calls can share one session and its temp tables.
    /// </summary>
    public class DAIndepot
    {
        /// <summary>
        /// Returns every column of the b_depot row whose id matches, using a bound parameter.
        /// </summary>
        public DbObject GetDepotInfo(DbBase db, string depot_id)
        {
            string sql = "SELECT * FROM b_depot WHERE id = @depot_id";
            return db.QueryItem(sql, new { depot_id });
        }

        /// <summary>
        /// Works out the next numeric box number from the largest boxid cast to INT, plus one. The
        /// cast makes the comparison numeric, so boxids '9' and '10' give 11, not 10. Rows with a
        /// null or empty boxid are skipped. With none left, MAX is NULL, ISNULL turns it into 0,
        /// and the result is 1.
        /// </summary>
        public DbObject GetMaxBoxid(DbBase db)
        {
            string sql = @"
SELECT TOP 1 ISNULL(MAX(CAST(a.boxid AS INT)),0) + 1 AS boxid
FROM u_indepot AS a 
WHERE ISNULL(a.boxid,'') != ''";
            return db.QueryItem(sql, new { });
        }

        /// <summary>
        /// Inserts the header object as given. Its property names must match u_indepot columns.
        /// </summary>
        public void AddMain(DbBase db, object data)
        {
            db.Insert("u_indepot", data);
        }

        /// <summary>
        /// Finds the SKU row for one style, colour and size triple. The caller gets back whatever
        /// QueryItem returns when no row matches.
        /// </summary>
        public DbObject GetClothingInfo(DbBase db, string style_id, string color_id, string size_id)
        {
            string sql = @"
SELECT * 
FROM b_clothing 
WHERE style_id = @style_id AND color_id = @color_id AND size_id = @size_id";
            return db.QueryItem(sql, new { style_id, color_id, size_id });
        }

        public void AddSub(DbBase db, object data)
        {
            db.Insert("u_indepotsub", data);
        }

        /// <summary>
        /// Rolls the lines of document id up into one row per style. boxid here is a running number
        /// in style-code order, so the first style gets 1. nums is summed, while the prices,
        /// comment and style_code use MAX, so when the lines of one style differ the largest value
        /// wins. Lines whose clothing_id has no b_clothing row are dropped by the inner join.
        /// </summary>
        public DbArray GetSubStyle(DbBase db, string id)
        {
            string sql = @"
SELECT ROW_NUMBER() OVER(ORDER BY c.styleid) AS boxid,
	   MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	   MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	   MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_indepotsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(sql, new { id });
        }

        /// <summary>
        /// Inserts one per-style row for a document. The caller supplies every column value,
        /// including id and code.
        /// </summary>
        public void AddSubStyle(DbBase db, object data)
        {
            db.Insert("u_indepotstyle", data);
        }

		/// <summary>
		/// SCM批发入库查询
		/// </summary>
		/// <param name="db"></param>
		/// <param name="pt"></param>
		/// <param name="p"></param>
		/// <returns></returns>
		public DbPageTable GetIndepotInfo(DbBase db, DbPageTable pt, CloudParamEntity p,string temp_main)
        {
			// The parsed filterData serves two purposes. The presence of a key decides which SQL
			// clause is added, and the key's value is bound as a parameter further down.
			DbObject o = JsonHelper.JsonToDbObject(p.Get("filterData").Value);

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// #temp_id gathers the ids of matching headers. Both quantity columns start at 0,
			// because CAST('' AS INT) yields 0 in SQL Server, and they are filled by the UPDATEs
			// below. WHERE 1 = 1 lets every later filter simply append an AND line.
			sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.cz_id,CAST('' AS INT) AS znums,CAST('' AS INT) AS indepot_znums,a.boxid
INTO #temp_id
FROM dbo.u_indepot AS a (NOLOCK)
WHERE 1 = 1");
			// With no filterData, no clause is added and every header enters #temp_id.
			if (!string.IsNullOrEmpty(p.Get("filterData").Value))
			{
				// The state is derived from the chk_sure and sure flags. A filter_states value
				// other than 0, 2 or 3 adds no condition.
				if (o.ContainsKey("filter_states"))
				{
					//0 登记 2 审核 3 已核销
					if (o.GetString("filter_states") == "0")
					{
						sb.AppendLine("AND a.chk_sure = 0 AND a.sure = 0");
					}
					else if (o.GetString("filter_states") == "2")
					{
						sb.AppendLine("AND a.chk_sure > 0 AND a.sure = 0");
					}
					else if (o.GetString("filter_states") == "3")
					{
						sb.AppendLine("AND a.chk_sure > 0 AND a.sure > 0");
					}
				}

				// Only the presence of the key matters here. The supplier value itself is bound as
				// @filter_supplier_id when the batch runs.
				if (o.ContainsKey("supplier_id"))
				{
					sb.AppendLine("AND a.supplier_id = @filter_supplier_id");
				}

				if (o.ContainsKey("depot_id"))
				{
					sb.AppendLine("AND a.depot_id = @filter_depot_id");
				}

				// Value "0" keeps documents printed at least once, and "1" keeps documents never
				// printed. A null prn_count counts as 0.
				if (o.ContainsKey("filter_print"))
				{
					if (o.GetString("filter_print") == "0")
					{
						sb.AppendLine("AND ISNULL(a.prn_count,0) > 0");
					}
					else if (o.GetString("filter_print") == "1")
					{
						sb.AppendLine("AND ISNULL(a.prn_count,0) = 0");
					}
				}

				// Only one date kind applies, checked in the order creation, check, then posting
				// date. Each range covers whole days, from the begin day's 00:00:00 to the end
				// day's 23:59:59, taken from style-126 date text. The check and posting variants
				// also require the matching flag to be set.
				if (o.ContainsKey("filter_cr_date"))
				{
					sb.AppendLine("AND a.crdate BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
				}
				else if (o.ContainsKey("filter_chk_date"))
				{
					sb.AppendLine("AND a.chk_sure > 0 AND a.chk_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
				}
				else if (o.ContainsKey("filter_sure_date"))
				{
					sb.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
				}

				// Keeps a header only if at least one of its lines has a SKU whose style_id equals
				// the filter.
				if (o.ContainsKey("style_id"))
				{
					sb.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_indepotsub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
				}

				// Matches the keyword as a substring of code, boxid, selltype, cr_name or comment.
				// The keyword is bound from filter_keywords.
				if (o.ContainsKey("filter_keywords"))
				{
					sb.AppendLine(@"
AND (
       a.code like '%'+@filter_search_text+'%'
    OR a.boxid LIKE '%'+@filter_search_text+'%'
    OR a.selltype LIKE '%'+@filter_search_text+'%'
    OR a.cr_name LIKE '%'+@filter_search_text+'%'
    OR a.comment LIKE '%'+@filter_search_text+'%'
)");
				}
			}

			// The first UPDATE sets znums to the sum of each header's own lines. The second sets
			// indepot_znums to the line totals of other u_indepot documents whose cz_id points at
			// that header. The final SELECT copies the result into temp_main, and rkcy_znums is
			// their difference with nulls taken as 0. For example, 100 noticed and 60 received
			// gives 40. A zero total shows as NULL because the CASE has no ELSE. Headers whose
			// supplier or depot row is missing drop out at the inner joins.
			sb.AppendLine(@"
--更新 通知数量
UPDATE k1 SET k1.znums = k2.znums
FROM #temp_id AS k1
INNER JOIN (
    SELECT b.id,SUM(a.nums) AS znums
    FROM dbo.u_indepotsub AS a
    INNER JOIN #temp_id AS b ON a.code = b.id
    GROUP BY b.id
) AS k2 ON k1.id = k2.id

--更新 入库数量
UPDATE k1 SET k1.indepot_znums = k2.indepot_znums
FROM #temp_id AS k1
INNER JOIN (
    SELECT b.cz_id AS id,SUM(a.nums) AS indepot_znums
    FROM dbo.u_indepotsub AS a
    INNER JOIN dbo.u_indepot AS b ON a.code = b.id
    INNER JOIN #temp_id AS t1 ON t1.id = b.cz_id
    GROUP BY b.cz_id
) AS k2 ON k1.id = k2.id

SELECT CAST(a.id AS VARCHAR(50)) AS id,ROW_NUMBER() OVER(ORDER BY a.boxid desc) AS xuhao,
       a.states,
       a.code,
       a.boxid,
       a.byref,
       a.cz_code,
       a.selltype,
       a.supplier_id,
       d.supplierid,d.s_name AS supplier_name,
       e.depotid,e.s_name AS depot_name,
       CONVERT(VARCHAR(10),a.set_date,126) AS set_date,
       CONVERT(VARCHAR(10),a.sure_date,126) AS sure_date,
       a.comment,a.update_name,a.update_date,
       CONVERT(VARCHAR(10),a.cr_date,126) AS cr_date,
       a.cr_name,
       CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums END AS znums,
       CASE WHEN ISNULL(tba.indepot_znums, 0) != 0 THEN tba.indepot_znums END AS indepot_znums,
       CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.indepot_znums, 0) != 0 THEN tba.indepot_znums ELSE 0 END AS rkcy_znums,
       a.prn_count,
	   a.prn_name,
	   a.prn_date" + @"
INTO " + temp_main + @"
FROM dbo.u_indepot AS a
INNER JOIN #temp_id AS tba ON a.id = tba.id
INNER JOIN dbo.b_supplier AS d ON a.supplier_id = d.id
INNER JOIN dbo.b_depot AS e ON a.depot_id = e.id
WHERE 1 = 1");

			// Every filter value comes from o, and a missing key binds whatever GetString returns
			// for it. The whole batch runs in one Execute, so #temp_id stays visible to the
			// UPDATEs and to the final SELECT.
			db.Execute(sb.ToString(), new
			{
				depot_zero = p.Depot_Id,
				filter_supplier_id = o.GetString("supplier_id"),
				filter_depot_id = o.GetString("depot_id"),
				filter_customer_id = o.GetString("customer_id"),
				filter_style_id = o.GetString("style_id"),
				filter_states = o.GetString("filter_states"),
				filter_begdate = o.GetString("filter_begdate"),
				filter_enddate = o.GetString("filter_enddate"),
				filter_search_text = o.GetString("filter_keywords"),
				filter_billtype = o.GetString("filter_billtype")
            });

			// Pages over the filled table with key boxid DESC, the same order used to number
			// xuhao.
			System.Text.StringBuilder sb_sql = new System.Text.StringBuilder();
			sb_sql.AppendLine("SELECT * FROM " + temp_main + " AS a");
			pt.Sql = sb_sql.ToString();
			pt.PrimaryKey = "boxid DESC";
			pt = db.PageQuery(pt, new { });
			return pt;
		}

		/// <summary>
		/// 按表头数据汇总
		/// </summary>
		/// <param name="db"></param>
		public DbArray GetWholeSaleIndepotBySummery(DbBase db, string temp_main)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Builds a single totals row from the table filled by GetIndepotInfo. The states
			// column holds the row count, and xuhao holds the label. When the table is empty, the
			// count is 0 and the sums are NULL.
			sb.AppendLine(@"
SELECT '合计' AS xuhao,count(1) AS states,
       SUM(znums) AS znums,
       SUM(indepot_znums) AS indepot_znums,
       SUM(rkcy_znums) AS rkcy_znums
FROM " + temp_main + " AS a");
			return db.Query(sb.ToString(), new { });
		}

		/// <summary>
		/// 根据单据Id查询主信息
		/// </summary>
		/// <param name="db"></param>
		/// <param name="id"></param>
		public DbObject GetWholeSaleIndepotMainById(DbBase db, string id, string depot_id)
		{
			// Copies the header, with its supplier and depot codes and names, into #temp, then
			// sets znums to the sum of its lines, left NULL when that sum is 0. The customer
			// columns are never filled. If the header is missing, or its supplier or depot row is
			// gone, #temp stays empty.
			string sql = @"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
CREATE TABLE #temp
(
   id VARCHAR(100),
   code VARCHAR(50),
   cz_code VARCHAR(50),
   set_date DATETIME,
   boxid VARCHAR(100),
   supplier_id VARCHAR(100),
   supplierid VARCHAR(100),
   supplier_name VARCHAR(100),
   depot_id VARCHAR(100),
   depotid VARCHAR(100),
   depot_name VARCHAR(100),
   selltype VARCHAR(100),
   customer_id VARCHAR(100),
   customer_mobtel VARCHAR(100),
   customer_name VARCHAR(100),
   comment VARCHAR(500),
   znums VARCHAR(50)
)
   
--主数据
INSERT #temp(id,code,cz_code,set_date,supplier_id,supplierid,supplier_name,depotid,depot_name,depot_id,
             selltype,boxid,comment)
SELECT a.id,a.code,a.cz_code,a.set_date,c.id AS supplier_id,c.supplierid,c.s_name AS supplier_name,
       d.depotid,d.s_name AS depot_name,d.id AS depot_id,a.selltype,a.boxid,a.comment
FROM dbo.u_indepot AS a
INNER JOIN dbo.b_supplier AS c ON a.supplier_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
WHERE a.id = @id

--明细
UPDATE a SET a.znums = CASE WHEN ISNULL(b.znums, 0) != 0 THEN b.znums END
FROM #temp AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.nums) AS znums
    FROM dbo.u_indepotsub AS t1
    WHERE t1.code = @id
    GROUP BY t1.code
) AS b ON a.id = b.code

SELECT *
FROM #temp";
			// Returns the single row from #temp. Both values are bound as parameters.
			return db.QueryItem(sql, new
			{
				id,
				depot_id
			});
		}

		/// <summary>
		/// 根据Id查询批发入库明细
		/// </summary>
		/// <param name="db"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		public DbArray GetWholeSaleIndepotSubById(DbBase db, string id)
		{
			// #temp_main gets two kinds of rows: this document's own lines with their prices, and
			// per-SKU totals received by documents whose cz_id is this id, which fill only
			// clothing_id and indepot_nums. After grouping by clothing_id, MAX ignores the NULLs,
			// so the prices and sub_id come from the own lines. For example, 10 ordered and 4
			// received of one SKU gives nums 10 and indepot_nums 4. A SKU that was only received
			// still appears, with nums NULL. spsums is s_price times nums. Rows are sorted by
			// style, colour, size order, then size code.
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	sub_id VARCHAR(50),
	clothing_id BIGINT,
	nums INT,
	x_price NUMERIC(18,6),
	j_cost NUMERIC(18,6),
	j_price NUMERIC(18,6),
	discount NUMERIC(18,6),
	s_price NUMERIC(18,6),
	comment VARCHAR(300),
	indepot_nums INT
)

INSERT INTO #temp_main(sub_id,clothing_id,nums,x_price,j_cost,j_price,discount,s_price,comment)
SELECT a.id,a.clothing_id,a.nums,a.x_price,a.j_cost,a.j_price,a.discount,a.s_price,a.comment
FROM dbo.u_indepotsub AS a
WHERE a.code = @id

INSERT INTO #temp_main(clothing_id,indepot_nums)
SELECT a.clothing_id,SUM(a.nums) AS indepot_nums
FROM dbo.u_indepotsub AS a
INNER JOIN dbo.u_indepot AS b ON a.code = b.id
WHERE b.cz_id = @id
GROUP BY a.clothing_id

IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT MAX(a.sub_id) AS sub_id,a.clothing_id,SUM(nums) AS nums,MAX(comment) AS comment,
	   MAX(a.x_price) AS x_price,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
	   SUM(a.indepot_nums) AS indepot_nums
INTO #temp_summery
FROM #temp_main AS a
GROUP BY a.clothing_id

SELECT a.sub_id,c.styleid AS code,CAST(b.color_id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(b.style_id AS VARCHAR(50)) AS id,a.j_cost,a.j_price,c.s_name AS name,a.nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(b.size_id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.nums AS spsums,CAST(b.style_id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url,a.comment,
       CASE WHEN ISNULL(a.indepot_nums, 0) != 0 THEN a.indepot_nums END AS indepot_nums
FROM #temp_summery AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;");
			return db.Query(sb.ToString(), new
			{
				id
			});
		}

        /// <summary>
        /// 根据Id查询入库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetIndepot(DbBase db, string id)
        {
            // Returns the raw header row for id.
            string sql = @"SELECT * FROM u_indepot WHERE id = @id";
            return db.QueryItem(sql, new { id });
        }

        /// <summary>
        /// 检查入库单状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void CheckIndepotStates(DbBase db, string id)
        {
            // Checks the states in a fixed order: missing, closed (ov_sure), checked (chk_sure),
            // then posted (sure). The first match throws a ResultException, so a document that is
            // both checked and posted reports checked. The method returns normally only when the
            // row exists and all three flags are 0 or below.
            DbObject excute_main = db.QueryItem("SELECT * FROM u_indepot WHERE id = @id", new { id });
            if (excute_main.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }
            else if (excute_main.GetInt32("ov_sure") > 0)
            {
                throw new ResultException("单据已结案，不允许此操作！");
            }
            else if (excute_main.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("单据已审核，不允许此操作！");
            }
            else if (excute_main.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已登账，不允许此操作！");
            }
        }

        /// <summary>
        /// 更新入库表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void UpdateIndepot(DbBase db, object data, object where)
        {
            // Updates u_indepot with data, limited to the rows matching where. Both objects are
            // built by the caller.
            db.Update("u_indepot", data, where);
        }

        /// <summary>
        /// 删除入库单的款数与明细数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteIndepotSub(DbBase db, string id)
        {
            // Removes the document's style rows and line rows by code and leaves the header in
            // place. This clears the way for InsertIndepotSub to rebuild them.
            db.Delete("u_indepotstyle", new { code = id });
            db.Delete("u_indepotsub", new { code = id });
        }

        /// <summary>
        /// 插入入库单明细数据数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="arr_sub"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DbArray InsertIndepotSubTemp(DbBase db, string id, DbArray arr_sub, string tableName)
        {
            // Creates the staging table under the caller's name, bulk-inserts arr_sub into it, and
            // returns what was stored. The field names of arr_sub must match these columns. CREATE
            // TABLE fails if a table of that name already exists in the session.
            System.Text.StringBuilder sb_sql = new System.Text.StringBuilder();
            sb_sql.AppendLine(@"
CREATE TABLE " + tableName + @"
(
  clothing_id VARCHAR(100) ,
  style_id VARCHAR(100) ,
  color_id VARCHAR(100) ,
  size_id VARCHAR(100) ,
  nums INT ,
  indepot_nums INT ,
  x_price NUMERIC(18, 6) ,
  j_cost NUMERIC(18, 6) ,
  j_price NUMERIC(18, 6) ,
  s_price NUMERIC(18, 6) ,
  discount NUMERIC(18, 6) ,
  comment VARCHAR(100) 
);");
            db.Execute(sb_sql.ToString(), new { });

            db.InsertDbArry(tableName, arr_sub);
            return db.Query("SELECT * FROM " + tableName);
        }

        /// <summary>
        /// 批量插入指定临时表的数据到入库单中
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="tableName"></param>
        public void InsertIndepotSub(DbBase db, string id, string tableName)
        {
            // The style rows must be inserted first, because the line insert joins back to
            // u_indepotstyle on code to get style_code and prices. Line prices therefore come from
            // the style row, except j_price; comment and j_price come from the temp table.
            // The style boxid is 'CZ' plus a five-digit running number, so the 7th style gives
            // CZ00007. clothing_id stays null when no b_clothing row matches the style, colour and
            // size, because of the LEFT JOIN.
            string sql = @"
--款式明细
INSERT INTO dbo.u_indepotstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,a.style_id,SUM(CAST(a.nums AS INT)) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
LEFT JOIN dbo.b_clothing AS c ON a.style_id = c.style_id AND a.color_id = c.color_id AND a.size_id = c.size_id
GROUP BY a.style_id;

--数量明细
INSERT INTO u_indepotsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,c.id AS clothing_id,
       SUM(CAST(a.nums AS INT)) AS nums,MAX(b.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(b.x_price) AS x_price,MAX(b.discount) AS discount,MAX(b.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
INNER JOIN u_indepotstyle b ON a.style_id = b.style_id
LEFT JOIN dbo.b_clothing AS c ON a.style_id = c.style_id AND a.color_id = c.color_id AND a.size_id = c.size_id
WHERE b.code = @code
GROUP BY b.id,c.id";
            // Both INSERTs run in one batch with @code bound to id. The staging table must already
            // be filled by InsertIndepotSubTemp. The line insert joins every u_indepotstyle row
            // carrying this code, so old style rows are expected to have been removed by
            // DeleteIndepotSub first. For example, staging rows of one style with quantities 3 and
            // 2 in two sizes give one style row with nums 5 and two line rows with 3 and 2.
            db.Execute(sql, new { code = id });
        }

        /// <summary>
        /// 根据Id删除入库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteIndepot(DbBase db, string id)
        {
            // Removes only the header row. Its lines and style rows are removed separately by
            // DeleteIndepotSub.
            db.Delete("u_indepot",new { id });
        }

		/// <summary>
		/// 入库管理
		/// </summary>
		/// <param name="db"></param>
		/// <param name="pt"></param>
		/// <param name="p"></param>
		/// <param name="type"></param>
		/// <param name="temp_main"></param>
		public DbPageTable QueryMakeData(DbBase db, DbPageTable pt, CloudParamEntity p, int type, string temp_main)
        {
			// Builds a list of plans rather than stock-in documents. Only posted plans (sure = 1)
			// that are not closed (ov_sure <> 1) are taken. ckrk_nums is joined in from
			// u_form_refsub, and is NULL when a plan has no row there.
			DbObject o = JsonHelper.JsonToDbObject(p.Get("filterData").Value);

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.code,a.crdate,d.ckrk_nums
INTO #temp_id
FROM dbo.u_indepotplan AS a 
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");

			if (!string.IsNullOrEmpty(p.Get("filterData").Value))
			{
				// Value 0 keeps plans that no stock-in document points at through cz_id, and 1
				// keeps plans with at least one. Values 2 and 3 also require at least one, and
				// then compare znums with d.rktz_nums for equal or different.
				if (o.ContainsKey("filter_states"))
				{
					//保存 等于过账 以上的都调出
					if (o.GetString("filter_states") == "0")
					{
						sb.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM u_indepot t1 WHERE t1.cz_id = a.id)");
					}
					else if (o.GetString("filter_states") == "1")
					{
						sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepot t1 WHERE t1.cz_id = a.id)");
					}
					else if (o.GetString("filter_states") == "2")
					{
						sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepot t1 WHERE t1.cz_id = a.id)");
						sb.AppendLine("AND ISNULL(a.znums, 0) = ISNULL(d.rktz_nums, 0)");
					}
					else if (o.GetString("filter_states") == "3")
					{
						sb.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepot t1 WHERE t1.cz_id = a.id)");
						sb.AppendLine("AND ISNULL(a.znums, 0) != ISNULL(d.rktz_nums, 0)");
					}
				}

				// The same single date-kind choice as in GetIndepotInfo, except that no state flag
				// is required.
				if (o.ContainsKey("filter_cr_date"))
				{
					sb.AppendLine("AND a.cr_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
				}

				else if (o.ContainsKey("filter_chk_date"))
				{
					sb.AppendLine("AND a.chk_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
				}
				else if (o.ContainsKey("filter_sure_date"))
				{
					sb.AppendLine("AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
				}

				if (o.ContainsKey("supplier_id"))
				{
					sb.AppendLine("AND a.supplier_id = @filter_supplier_id");
				}

				if (o.ContainsKey("depot_id"))
				{
					sb.AppendLine("AND a.depot_id = @filter_depot_id");
				}
				

				// The search text is read from the separate filter_search_text parameter, not from
				// filterData. Blank text adds no clause. The last alternative needs an exact code
				// match in u_plansked.
				if (p.CheckParameter("filter_search_text"))
				{
					string filter_search_text = p.Get("filter_search_text").Value;
					if (!string.IsNullOrWhiteSpace(filter_search_text))
					{
						sb.AppendLine(@"
AND (
       a.code LIKE '%'+@filter_search_text+'%' 
    OR a.bill LIKE '%'+@filter_search_text+'%' 
    OR isnull(a.cz_code,'') LIKE '%'+@filter_search_text+'%' 
    OR a.comment LIKE '%'+@filter_search_text+'%'
    OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.supplierid LIKE '%'+@filter_search_text+'%')
    OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
    OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
    OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
    OR EXISTS(SELECT TOP 1 1 FROM u_plansked K2 WHERE K2.code=@filter_search_text and k2.cz_id = a.id)
)");
					}
				}

				// When this system parameter is true, a plan is kept only if at least one of its
				// style rows belongs to a brand selected (selection = 1) for the current user. The
				// user id is bound from UserInfo.
				if (p.SystemParams.GetBoolean("P1002033"))
				{//启用品牌管理  过滤品牌
					sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indepotplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @system_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
    ) AS r1
	WHERE r1.code = a.id
)");
				}

				if (o.ContainsKey("style_id"))
				{
					sb.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_indepotplansub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
				}
			}

			// states is 0 when no stock-in document points at the plan. Otherwise it is 1 while
			// quantity remains and 2 when none does. For example, znums 100 with ckrk_nums 60
			// leaves 40, so states is 1; at 100 it is 2. When znums is 0 or below, the remainder
			// is ckrk_nums minus znums. cynums is znums minus refnums, with NULLs taken as 0.
			sb.AppendLine(@"
SELECT a.id,CASE WHEN ISNULL((select top 1 1 from dbo.u_indepot AS s1 WHERE s1.cz_id = a.id), '') != '' 
                 THEN (CASE WHEN CASE WHEN ISNULL(a.znums, 0) > 0 THEN ISNULL(a.znums, 0) - ISNULL(tb2.ckrk_nums,0) ELSE ISNULL(tb2.ckrk_nums,0) - ISNULL(a.znums, 0) END > 0 THEN 1 ELSE 2 END) ELSE 0 END AS states,
       a.code,a.selltype,salestype,CONVERT(VARCHAR(10),a.set_date,120) AS set_date,'【'+ c.supplierid+'】'+ c.s_name AS supplier,'【'+b.depotid +'】'+ b.s_name AS depot,
       a.znums,a.spsums,isnull(tb2.ckrk_nums,0) as refnums,isnull(a.znums,0)-isnull(tb2.ckrk_nums,0) as cynums,
       a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
       a.bill,a.comment
INTO " + temp_main + @"
FROM #temp_id AS tb2
LEFT JOIN dbo.u_indepotplan AS a on tb2.id = a.id
LEFT JOIN b_depot b ON a.depot_id = b.id
LEFT JOIN dbo.b_supplier c ON a.supplier_id = c.id
ORDER BY a.crdate desc,a.code");

			// The search parameter falls back to filter_keywords when filter_search_text is
			// absent, though the search clause is only added when that parameter exists.
			db.Execute(sb.ToString(), new
			{
				depot_zero = p.Depot_Id,
				filter_supplier_id = o.GetString("supplier_id"),
				filter_depot_id = o.GetString("depot_id"),
				filter_customer_id = o.GetString("customer_id"),
				filter_style_id = o.GetString("style_id"),
				filter_states = o.GetString("filter_states"),
				filter_begdate = o.GetString("filter_begdate"),
				filter_enddate = o.GetString("filter_enddate"),
				filter_search_text = p.CheckParameter("filter_search_text") ? p.Get("filter_search_text").Value : o.GetString("filter_keywords"),
				filter_billtype = o.GetString("filter_billtype"),
				system_user_id = p.UserInfo.GetString("system_user_id")
			});

			// Pages over the filled table with key cr_date DESC, then code.
			System.Text.StringBuilder sb_sql = new System.Text.StringBuilder();
			sb_sql.AppendLine("SELECT * FROM " + temp_main + " AS a");
			pt.Sql = sb_sql.ToString();
			pt.PrimaryKey = "cr_date DESC,code";
			pt = db.PageQuery(pt, new { });

			return pt;
        }

        /// <summary>
        /// 按表头数据汇总
        /// </summary>
        /// <param name="db"></param>
        public DbArray GetWholeSaleIndepotRefBySummery(DbBase db, string temp_main)
        {
            // Builds the totals row for the table filled by QueryMakeData. The states column holds
            // the plan count.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(@"
SELECT '合计' AS xuhao,count(1) AS states,
       SUM(znums) AS znums,
       SUM(spsums) AS spsums,
       SUM(refnums) AS refnums,
       SUM(cynums) AS cynums
FROM " + temp_main + " AS a");
            return db.Query(sb.ToString(), new { });
        }

		/// <summary>
		/// 根据Id查询入库单详细
		/// </summary>
		/// <param name="db"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		public DbObject GetIndepotplanItem(DbBase db, string id)
		{
			// Reads a u_indepot header together with its supplier code and name and its depot code
			// and name. Because of the inner joins, a header whose supplier or depot row is
			// missing returns no row.
			System.Text.StringBuilder sb_sql = new System.Text.StringBuilder();
			sb_sql.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name
FROM dbo.u_indepot a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");

			return db.QueryItem(sb_sql.ToString(), new
			{
				id
			});
		}
	}
}

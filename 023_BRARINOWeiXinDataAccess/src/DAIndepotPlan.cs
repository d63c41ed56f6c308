/*
 * Stores and reads wholesale inbound notice plans: a main row in u_indepotplan, quantity rows in
 * u_indepotplansub and per-style rows in u_indepotplanstyle, all through a DbBase supplied by the
 * caller. Detail lines are saved in two steps: InsertIndepotPlanSubTemp loads the submitted lines
 * into a table named by the caller, and InsertIndepotPlanSub then builds style rows and quantity
 * rows from that same table. The two list queries write their filtered results into a caller-named
 * table that is spliced into the SQL, and paging and the matching summary method then read it
 * back. So the list method must run first, on the same db and with the same name. Received
 * quantities are the u_indepotsub totals of u_indepot documents whose cz_id points at a plan.
 * CheckIndepotPlanStates and check_chksure block operations by throwing ResultException.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
using System.Linq;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 批发入库通知单管理模块  数据访问对象
    /// </summary>
    public class DAIndepotPlan
    {
        /// <summary>
        /// 获取仓库名
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbObject GetDepotInfo(DbBase db, string depot_id)
        {
            // Looks up the whole b_depot row by its id.
            string sql = @"SELECT * FROM b_depot WHERE id = @depot_id";

            // Returns the single matching row through QueryItem.
            return db.QueryItem(sql, new { depot_id = depot_id });
        }

        /// <summary>
        /// 获取最大箱号
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject GetMaxBoxid(DbBase db)
        {
            // Works out the next box number as the largest numeric boxid plus one, e.g. stored
            // boxids '7' and '12' give 13, and no non-empty boxid gives ISNULL(NULL,0)+1 = 1. Null
            // and empty boxids are filtered out first, so only non-empty values reach the INT
            // cast, and each of those must be numeric for the cast to succeed.
            return db.QueryItem(@"
SELECT TOP 1 ISNULL(MAX(CAST(a.boxid AS INT)),0) + 1 AS boxid
FROM u_indepotplan AS a 
WHERE ISNULL(a.boxid,'') != ''", new { });
        }

        /// <summary>
        /// 新增主表
        /// </summary>
        /// <param name="db"></param>
        public void AddMain(DbBase db, object data)
        {
            // Inserts the object's properties as a new u_indepotplan row.
            db.Insert("u_indepotplan", data);
        }

        /// <summary>
        /// 获取服饰档案任何信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <param name="size_id"></param>
        /// <returns></returns>
        public DbObject GetClothingInfo(DbBase db, string style_id, string color_id, string size_id)
        {
            // Finds the clothing item (one SKU) from its style, color and size ids together.
            string sql = @"
SELECT * 
FROM b_clothing 
WHERE style_id = @style_id AND color_id = @color_id AND size_id = @size_id";

            return db.QueryItem(sql, new { style_id = style_id, color_id = color_id, size_id = size_id });
        }

        /// <summary>
        /// 新增数量明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddSub(DbBase db, object data)
        {
            // Inserts one quantity row into u_indepotplansub.
            db.Insert("u_indepotplansub", data);
        }

        /// <summary>
        /// 获取子表款式信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetSubStyle(DbBase db, string id)
        {
            // Rolls the plan's quantity rows up to one row per style: nums are summed, and prices,
            // discount and comment take the MAX over that style's rows. The boxid here is only a
            // running number 1..n in style-code order, not a stored box id, e.g. three styles give
            // 1, 2 and 3.
            string sql = @"
SELECT ROW_NUMBER() OVER(ORDER BY c.styleid) AS boxid,
	   MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	   MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	   MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_indepotplansub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// 新增款式明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddSubStyle(DbBase db, object data)
        {
            // Inserts one style-level row into u_indepotplanstyle.
            db.Insert("u_indepotplanstyle", data);
        }

        /// <summary>
        /// 批发入库通知单列表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="temp_main"></param>
        /// <returns></returns>
        public DbPageTable GetIndepotPlanInfo(DbBase db, DbPageTable pt, CloudParamEntity p, string temp_main)
        {
            // Filter options arrive as a JSON string under filterData and are parsed into a
            // DbObject that both SQL-building steps read.
            DbObject options = JsonHelper.JsonToDbObject(p.Get("filterData").Value);

            // The whole list is built as one SQL batch: collect matching plan ids into #temp_id,
            // fill their totals, then write the display rows into temp_main.
            StringBuilder cmd = new StringBuilder();
            // The two counter columns start at zero (CAST of an empty string to INT is 0), and the
            // UPDATEs below only overwrite plans that have matching detail rows.
            cmd.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.cz_id,CAST('' AS INT) AS znums,CAST('' AS INT) AS indepot_znums,a.ov_sure,a.boxid
INTO #temp_id
FROM dbo.u_indepotplan AS a (NOLOCK)
WHERE 1 = 1");
            // Filters are appended only when filterData is non-empty; every appended line starts
            // with AND so it chains onto WHERE 1 = 1.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                #region 过滤条件

                // 状态
                if (options.ContainsKey("filter_states"))
                {
                    // "0" keeps plans that are neither checked nor posted, "2" keeps checked but
                    // unposted plans and "3" keeps checked and posted plans; any other value adds
                    // no condition.
                    if (options.GetString("filter_states") == "0")
                    {
                        cmd.AppendLine("AND a.chk_sure = 0 AND a.sure = 0");
                    }
                    else if (options.GetString("filter_states") == "2")
                    {
                        cmd.AppendLine("AND a.chk_sure > 0 AND a.sure = 0");
                    }
                    else if (options.GetString("filter_states") == "3")
                    {
                        cmd.AppendLine("AND a.chk_sure > 0 AND a.sure > 0");
                    }
                }

                //供应商
                if (options.ContainsKey("supplier_id"))
                {
                    // Only the condition text is added here; the value is bound later as
                    // filter_supplier_id in the Execute call.
                    cmd.AppendLine("AND a.supplier_id = @filter_supplier_id");
                }

                //仓库
                if (options.ContainsKey("depot_id"))
                {
                    cmd.AppendLine("AND a.depot_id = @filter_depot_id");
                }

                // 是否打印
                if (options.ContainsKey("filter_print"))
                {
                    // "0" keeps plans with a print count above zero and "1" keeps plans never
                    // printed, a NULL count counting as 0.
                    if (options.GetString("filter_print") == "0")
                    {
                        cmd.AppendLine("AND ISNULL(a.prn_count,0) > 0");
                    }
                    else if (options.GetString("filter_print") == "1")
                    {
                        cmd.AppendLine("AND ISNULL(a.prn_count,0) = 0");
                    }
                }

                //日期
                if (options.ContainsKey("filter_cr_date"))
                {
                    // The three date filters are exclusive: filter_cr_date wins over
                    // filter_chk_date, which wins over filter_sure_date. Each keeps the first ten
                    // characters (yyyy-mm-dd) of the bound dates and widens the range from
                    // 00:00:00 on the begin day to 23:59:59 on the end day.
                    cmd.AppendLine("AND a.crdate BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                else if (options.ContainsKey("filter_chk_date"))
                {
                    // Limiting to checked plans keeps rows without a check date out of the range
                    // test.
                    cmd.AppendLine("AND a.chk_sure > 0 AND a.chk_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                else if (options.ContainsKey("filter_sure_date"))
                {
                    cmd.AppendLine("AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }

                //款号
                if (options.ContainsKey("style_id"))
                {
                    // Keeps a plan only if at least one of its quantity rows is a clothing item of
                    // the given style.
                    cmd.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_indepotplansub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }

                //模糊搜索
                if (options.ContainsKey("filter_keywords"))
                {
                    // Substring match of the keyword against code, boxid, selltype, creator name
                    // and comment; one hit in any of them keeps the plan.
                    cmd.AppendLine(@"
AND (
       a.code like '%'+@filter_search_text+'%'
    OR a.boxid LIKE '%'+@filter_search_text+'%'
    OR a.selltype LIKE '%'+@filter_search_text+'%'
    OR a.cr_name LIKE '%'+@filter_search_text+'%'
    OR a.comment LIKE '%'+@filter_search_text+'%'
)");
                }

                #endregion
            }

            // The first UPDATE totals notified quantities per plan from u_indepotplansub. The
            // second totals received quantities from u_indepotsub rows whose u_indepot.cz_id is
            // the plan id, whatever their posting state. The final SELECT joins supplier and depot
            // with INNER JOIN, so plans missing either are left out. znums and indepot_znums show
            // NULL when zero, and rkcy_znums = notified - received with zeros kept, e.g. 100
            // notified and 60 received gives 40.
            cmd.AppendLine(@"
--更新 通知数量
UPDATE k1 SET k1.znums = k2.znums
FROM #temp_id AS k1
INNER JOIN (
    SELECT b.id,SUM(a.nums) AS znums
    FROM dbo.u_indepotplansub AS a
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
	   a.prn_date
INTO " + temp_main + @"
FROM dbo.u_indepotplan AS a
INNER JOIN #temp_id AS tba ON a.id = tba.id
INNER JOIN dbo.b_supplier AS d ON a.supplier_id = d.id
INNER JOIN dbo.b_depot AS e ON a.depot_id = e.id
WHERE 1 = 1");
            // This check sits outside the filterData block and compares the same
            // notified-minus-received difference used for rkcy_znums.
            if (options.ContainsKey("filter_customColumn1"))
            {
                // "1" keeps plans whose difference is exactly 0, e.g. 50 notified and 50 received.
                if (options.GetString("filter_customColumn1") == "1")
                {
                    cmd.AppendLine(@"AND CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.indepot_znums, 0) != 0 THEN tba.indepot_znums ELSE 0 END = 0");
                }

                // "2" keeps plans with a positive difference, e.g. 100 notified and 60 received
                // leaves 40.
                if (options.GetString("filter_customColumn1") == "2")
                {
                    cmd.AppendLine(@"AND CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.indepot_znums, 0) != 0 THEN tba.indepot_znums ELSE 0 END > 0");
                }

                // "3" keeps plans where received exceeds notified, e.g. 50 notified and 70
                // received gives -20.
                if (options.GetString("filter_customColumn1") == "3")
                {
                    cmd.AppendLine(@"AND CASE WHEN ISNULL(tba.znums, 0) != 0 THEN tba.znums ELSE 0 END - 
       CASE WHEN ISNULL(tba.indepot_znums, 0) != 0 THEN tba.indepot_znums ELSE 0 END < 0");
                }
            }

            // All parameters are bound every time, whether or not their condition was appended;
            // SQL that doesn't mention a parameter simply ignores it.
            db.Execute(cmd.ToString(), new
            {
                depot_start_id = p.Depot_Id,
                filter_supplier_id = options.GetString("supplier_id"),
                filter_depot_id = options.GetString("depot_id"),
                customer_id = options.GetString("customer_id"),
                filter_style_id = options.GetString("style_id"),
                filter_states = options.GetString("filter_states"),
                filter_begdate = options.GetString("filter_begdate"),
                filter_enddate = options.GetString("filter_enddate"),
                filter_search_text = options.GetString("filter_keywords"),
                filter_billtype = options.GetString("filter_billtype"),
            });

            StringBuilder sb = new StringBuilder();
            // Paging reads the table filled by the batch above, so this must run after Execute on
            // the same db.
            sb.AppendLine(@"SELECT * FROM " + temp_main + " AS a");

            pt.Sql = sb.ToString();
            // Pages are ordered by boxid, highest first, matching the xuhao numbering.
            pt.PrimaryKey = "boxid DESC";
            pt = db.PageQuery(pt, new { });

            return pt;
        }

        /// <summary>
        /// 批发入库通知单列表合计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_main"></param>
        /// <returns></returns>
        public DbArray GetWholeSaleIndepotPlanBySummery(DbBase db, string temp_main)
        {
            // Totals the table filled by GetIndepotPlanInfo, so it needs the same temp_main name
            // and must be called after that method.
            StringBuilder sb = new StringBuilder();
            // The states column holds the row count, and xuhao carries a fixed label so the row
            // can sit under the list as its total line.
            sb.AppendLine(@"
SELECT '合计' AS xuhao,count(1) AS states,
       SUM(znums) AS znums,
       SUM(indepot_znums) AS indepot_znums,
       SUM(rkcy_znums) AS rkcy_znums
FROM " + temp_main + " AS a");

            return db.Query(sb.ToString(), new { });
        }

        /// <summary>
        /// 批发入库通知单列表-获取表头信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbObject GetWholeSaleIndepotPlanMainById(DbBase db, string id, string depot_id)
        {
            // Builds one header row in #temp: the plan with its supplier and depot, then the
            // notified total and the received total. Because of the INNER JOINs, a plan without a
            // matching supplier or depot inserts no row, and both UPDATEs then have nothing to
            // change. The customer columns are never filled and stay NULL. A notified total of
            // zero is stored as NULL because the CASE has no ELSE.
            return db.QueryItem(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
CREATE TABLE #temp
(
   id VARCHAR(100),
   code VARCHAR(50),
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
   znums VARCHAR(50),
   indepot_znums VARCHAR(50)
)
   
--主数据
INSERT #temp(id,code,set_date,supplier_id,supplierid,supplier_name,depotid,depot_name,depot_id,
             selltype,boxid,comment)
SELECT a.id,a.code,a.set_date,c.id AS supplier_id,c.supplierid,c.s_name AS supplier_name,
       d.depotid,d.s_name AS depot_name,d.id AS depot_id,a.selltype,a.boxid,a.comment
FROM dbo.u_indepotplan AS a
INNER JOIN dbo.b_supplier AS c ON a.supplier_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
WHERE a.id = @id

--明细
UPDATE a SET a.znums = CASE WHEN ISNULL(b.znums, 0) != 0 THEN b.znums END
FROM #temp AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.nums) AS znums
    FROM dbo.u_indepotplansub AS t1
    WHERE t1.code = @id
    GROUP BY t1.code
) AS b ON a.id = b.code

--更新 入库数量
UPDATE k1 SET k1.indepot_znums = k2.indepot_znums
FROM #temp AS k1
INNER JOIN (
    SELECT b.cz_id AS id,SUM(a.nums) AS indepot_znums
    FROM dbo.u_indepotsub AS a
    INNER JOIN dbo.u_indepot AS b ON a.code = b.id
    WHERE b.cz_id = @id
    GROUP BY b.cz_id
) AS k2 ON k1.id = k2.id

SELECT *
FROM #temp", new { id = id, depot_id = depot_id });
        }

        /// <summary>
        /// 检查单据是否已审核
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, string id)
        {
            // Only quantity rows with nums other than zero count, so a plan whose rows are all
            // zero is treated as having no details.
            if (!db.ExistsSql(@"select top 1 1 from u_indepotplansub where code = @id and nums != 0", new { id = id }))
            {
                // Throwing ResultException stops the check operation with this message.
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// 批发入库通知单列表-获取明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetWholeSaleIndepotPlanSubById(DbBase db, string id)
        {
            // Merges planned and received quantities per clothing item in three steps: both
            // sources go into #temp_main, #temp_summery groups them by clothing_id, and the final
            // SELECT adds style, color and size details.
            StringBuilder cmd = new StringBuilder();
            // Plan rows carry sub_id and nums; received rows are posted u_indepot documents only
            // (sure > 0) and carry only clothing_id and indepot_nums. When grouped, SUM and MAX
            // skip the NULLs, so sub_id and prices come from the plan row. For example, 10 planned
            // and 4 received gives nums 10, indepot_nums 4 and cy_nums 6. An item received but
            // never planned has NULL nums and prices and a negative cy_nums. The INNER JOINs drop
            // items missing clothing, style, color or size records.
            cmd.AppendLine(@"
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
FROM dbo.u_indepotplansub AS a
WHERE a.code = @id

INSERT INTO #temp_main(clothing_id,indepot_nums)
SELECT a.clothing_id,SUM(a.nums) AS indepot_nums
FROM dbo.u_indepotsub AS a
INNER JOIN dbo.u_indepot AS b ON a.code = b.id
WHERE b.cz_id = @id AND ISNULL(b.sure, 0) > 0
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
       ISNULL(a.indepot_nums, 0) AS indepot_nums,
       ISNULL(a.nums, 0) - ISNULL(a.indepot_nums, 0) AS cy_nums
FROM #temp_summery AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;");

            // Rows come back ordered by style code, color code, size show order and size code.
            return db.Query(cmd.ToString(), new { id = id });
        }

        /// <summary>
        /// 获取通知单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetIndepotPlan(DbBase db, string id)
        {
            // Returns the raw u_indepotplan row by id, without joined names.
            return db.QueryItem("SELECT * FROM u_indepotplan WHERE id = @id", new { id = id });
        }

        /// <summary>
        /// 检查单据状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void CheckIndepotPlanStates(DbBase db, string id)
        {
            // Reads the current plan row so each state flag below is checked against stored
            // values.
            DbObject refm = db.QueryItem("SELECT * FROM u_indepotplan WHERE id = @id", new { id = id });

            // A missing row is reported first, before any flag is read.
            if (refm.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }

            // Checks run in a fixed order (closed, checked, posted) and only the first match is
            // reported; a plan passes only if all three flags are 0 or less.
            if (refm.GetInt32("ov_sure") > 0)
            {
                throw new ResultException("单据已结案，不允许此操作！");
            }

            if (refm.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("单据已审核，不允许此操作！");
            }

            if (refm.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已登账，不允许此操作！");
            }
        }

        /// <summary>
        /// 更新单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void UpdateIndepotPlan(DbBase db, object data, object where)
        {
            // Updates u_indepotplan with the values in data on the rows matched by where.
            db.Update("u_indepotplan", data, where);
        }

        /// <summary>
        /// 删除子表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteIndepotPlanSub(DbBase db, string id)
        {
            // Removes style rows and quantity rows of the plan by its code, so
            // InsertIndepotPlanSub can rebuild both without earlier rows joining in.
            db.Delete("u_indepotplanstyle", new { code = id });

            db.Delete("u_indepotplansub", new { code = id });
        }

        /// <summary>
        /// 批发入库通知单-插入临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="arr_sub"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DbArray InsertIndepotPlanSubTemp(DbBase db, string id, DbArray arr_sub, string tableName)
        {
            // Creates a table under the caller's name to hold the submitted lines; CREATE TABLE
            // fails if that name already exists on this connection.
            StringBuilder cmd = new StringBuilder();
            cmd.AppendLine(@"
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
            db.Execute(cmd.ToString(), new { });

            // Bulk-inserts the submitted lines; their fields must match the column names above.
            db.InsertDbArry(tableName, arr_sub);

            // Returns what was actually stored, read back from the same table.
            return db.Query("SELECT * FROM " + tableName);
        }

        /// <summary>
        /// 批发入库通知单-插入主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="tableName"></param>
        public void InsertIndepotPlanSub(DbBase db, string id, string tableName)
        {
            // 插入款式明细
            string sql_style = @"
--款式明细
INSERT INTO dbo.u_indepotplanstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,a.style_id,SUM(CAST(a.nums AS INT)) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
LEFT JOIN dbo.b_clothing AS c ON a.style_id = c.style_id AND a.color_id = c.color_id AND a.size_id = c.size_id
GROUP BY a.style_id;

--数量明细
INSERT INTO u_indepotplansub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,c.id AS clothing_id,
       SUM(CAST(a.nums AS INT)) AS nums,MAX(b.j_cost) AS j_cost,MAX(b.j_price) AS j_price,MAX(b.x_price) AS x_price,MAX(b.discount) AS discount,MAX(b.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
INNER JOIN u_indepotplanstyle b ON a.style_id = b.style_id
LEFT JOIN dbo.b_clothing AS c ON a.style_id = c.style_id AND a.color_id = c.color_id AND a.size_id = c.size_id
WHERE b.code = @code
GROUP BY b.id,c.id";

            // The same id is bound as @code in both inserts, linking the new rows to the plan.
            db.Execute(sql_style, new { code = id });
        }

        /// <summary>
        /// 批发入库通知-删除主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteIndepotPlan(DbBase db, string id)
        {
            // Deletes only the main row; detail rows are removed by DeleteIndepotPlanSub.
            db.Delete("u_indepotplan", new { id = id });
        }

        /// <summary>
        /// 批发入库通知下推物流配货单列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public DbPageTable QueryMakeData(DbBase db, DbPageTable pt, CloudParamEntity p, int type, string temp_main)
        {
            // Builds the list of u_make documents that plans can be pushed from; filters come from
            // filterData, but the keyword comes from the separate filter_search_text parameter.
            DbObject options = JsonHelper.JsonToDbObject(p.Get("filterData").Value);

            StringBuilder cmd = new StringBuilder();
            // Only posted (sure = 1) and not closed documents are candidates; rktz_nums, the
            // quantity already notified, comes from u_form_refsub through a LEFT JOIN, so it is
            // NULL when there is no reference row.
            cmd.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id,a.code,a.crdate,d.rktz_nums
INTO #temp_id
FROM dbo.u_make AS a 
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");

            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                #region 过滤条件

                // 状态
                if (options.ContainsKey("filter_states"))
                {
                    // "0" keeps documents no plan has been made from yet, linked by
                    // u_indepotplan.cz_id; "1" keeps those with at least one plan.
                    if (options.GetString("filter_states") == "0")
                    {
                        cmd.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM u_indepotplan t1 WHERE t1.cz_id = a.id)");
                    }
                    else if (options.GetString("filter_states") == "1")
                    {
                        cmd.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepotplan t1 WHERE t1.cz_id = a.id)");
                    }
                    else if (options.GetString("filter_states") == "2")
                    {
                        // "2" keeps documents that have a plan and whose total equals the notified
                        // quantity, NULLs counting as 0.
                        cmd.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepotplan t1 WHERE t1.cz_id = a.id)");
                        cmd.AppendLine("AND ISNULL(a.znums, 0) = ISNULL(d.rktz_nums, 0)");
                    }
                    else if (options.GetString("filter_states") == "3")
                    {
                        // "3" keeps documents that have a plan and whose total differs from the
                        // notified quantity.
                        cmd.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepotplan t1 WHERE t1.cz_id = a.id)");
                        cmd.AppendLine("AND ISNULL(a.znums, 0) != ISNULL(d.rktz_nums, 0)");
                    }
                }

                //日期
                if (options.ContainsKey("filter_cr_date"))
                {
                    // The date filters use the same whole-day range and the same cr, chk, sure
                    // precedence as the plan list, but on u_make columns.
                    cmd.AppendLine("AND a.cr_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                else if (options.ContainsKey("filter_chk_date"))
                {
                    cmd.AppendLine("AND a.chk_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                else if (options.ContainsKey("filter_sure_date"))
                {
                    cmd.AppendLine("AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }

                //供应商
                if (options.ContainsKey("supplier_id"))
                {
                    cmd.AppendLine("AND a.supplier_id = @filter_supplier_id");
                }

                //仓库
                if (options.ContainsKey("depot_id"))
                {
                    cmd.AppendLine("AND a.depot_id = @filter_depot_id");
                }

                //模糊搜索
                if (p.CheckParameter("filter_search_text"))
                {
                    // Blank or whitespace-only keywords add no condition, even if the parameter is
                    // present.
                    string filter_keywords = p.Get("filter_search_text").Value;
                    if (!string.IsNullOrWhiteSpace(filter_keywords))
                    {
                        // Substring matches on document fields and on supplier and depot codes and
                        // names; u_plansked is the one check that needs an exact code match.
                        cmd.AppendLine(@"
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

                //款式范围
                if (p.SystemParams.GetBoolean("P1002033"))
                {
                    // When system parameter P1002033 is true, a document is kept only if one of
                    // its u_makestyle styles belongs to a brand with selection = 1 for the current
                    // user.
                    cmd.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_makestyle AS k1 (NOLOCK)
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

                //款号
                if (options.ContainsKey("style_id"))
                {
                    // Keeps documents with at least one u_makesub row whose clothing item belongs
                    // to the given style.
                    cmd.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_makesub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }

                #endregion
            }

            // states is 0 when no plan references the document. Otherwise it is 1 when the gap is
            // positive and 2 when it is not. The gap is znums - rktz_nums if znums > 0, else
            // rktz_nums - znums; e.g. 100 and 40 give 60, so 1, while 100 and 100 give 0, so 2.
            // cynums is znums minus the notified quantity, NULLs counting as 0.
            cmd.AppendLine(@"
SELECT a.id,CASE WHEN ISNULL((select top 1 1 from dbo.u_indepotplan AS s1 WHERE s1.cz_id = a.id), '') != '' 
                 THEN (CASE WHEN CASE WHEN ISNULL(a.znums, 0) > 0 THEN ISNULL(a.znums, 0) - ISNULL(tb2.rktz_nums,0) ELSE ISNULL(tb2.rktz_nums,0) - ISNULL(a.znums, 0) END > 0 THEN 1 ELSE 2 END) ELSE 0 END AS states,
       a.code,a.selltype,salestype,CONVERT(VARCHAR(10),a.set_date,120) AS set_date,'【'+ c.supplierid+'】'+ c.s_name AS supplier,'【'+b.depotid +'】'+ b.s_name AS depot,
       a.znums,a.spsums,isnull(tb2.rktz_nums,0) as refnums,isnull(a.znums,0)-isnull(tb2.rktz_nums,0) as cynums,
       a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
       a.bill,a.comment
INTO " + temp_main + @"
FROM #temp_id AS tb2
LEFT JOIN dbo.u_make AS a on tb2.id = a.id
LEFT JOIN b_depot b ON a.depot_id = b.id
LEFT JOIN dbo.b_supplier c ON a.supplier_id = c.id
ORDER BY a.crdate desc,a.code");

            // system_user_id is always bound, since the brand-range clause may reference it.
            db.Execute(cmd.ToString(), new
            {
                depot_start_id = p.Depot_Id,
                filter_supplier_id = options.GetString("supplier_id"),
                filter_depot_id = options.GetString("depot_id"),
                customer_id = options.GetString("customer_id"),
                filter_style_id = options.GetString("style_id"),
                filter_states = options.GetString("filter_states"),
                filter_begdate = options.GetString("filter_begdate"),
                filter_enddate = options.GetString("filter_enddate"),
                filter_search_text = p.Get("filter_search_text").Value,
                filter_billtype = options.GetString("filter_billtype"),
                system_user_id = p.UserInfo.GetString("system_user_id"),
            });

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT * FROM " + temp_main + " AS a");

            pt.Sql = sb.ToString();
            // Pages are ordered by creation date, newest first, then by code.
            pt.PrimaryKey = "cr_date DESC,code";
            pt = db.PageQuery(pt, new { });

            return pt;
        }

        /// <summary>
        /// 批发入库通知下推物流配货单-合计
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetWholeSaleIndepotPlanRefBySummery(DbBase db, string temp_main)
        {
            // Totals the table filled by QueryMakeData, so it must run afterwards with the same
            // temp_main; states again carries the row count.
            StringBuilder sb = new StringBuilder();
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
        /// 批发入库通知下推物流配货单-获取单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable GetIndepotplanItem(DbBase db, string id)
        {
            StringBuilder cmd = new StringBuilder();
            // Returns the full plan row with supplier and depot codes and names; through the INNER
            // JOINs a plan lacking either gives an empty table.
            cmd.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name
FROM dbo.u_indepotplan a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");

            // Returned as a DataTable rather than a DbObject, for callers that work with ADO.NET
            // tables.
            return db.QueryTable(cmd.ToString(), new { id = id });
        }
    }
}

/*
 * Reads and writes return-request documents (u_outindentsq), together with their style rows
 * (u_outindentsqstyle) and line rows (u_outindentsqsub). The list query runs in two steps. First,
 * PageExecTempTable pages the matching ids into pt.MainTempTable. Then a second batch joins that
 * table to add depots, totals and follow-up quantities. The detail query builds #temp_merge at one
 * of three grouping levels and copies it into a builder-named table, which is then paged. The
 * status checks throw ResultException, so callers can stop an edit, audit or delete before it
 * writes.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Linq;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 退货申请
    /// </summary>
    public class DAOutIndentSQ
    {
        /// <summary>
        /// Loads the whole header row for one id through a DbFactory, while the other methods in
        /// this class take a DbBase.
        /// </summary>
        public DbObject getItem(DbFactory db, string id)
        {
            string sql = "SELECT * FROM u_outindentsq WHERE id = @id";
            return db.QueryItem(sql, new object[] { new { id = id } });
        }

        #region 查询退货申请信息
        /// <summary>
        /// 查询退货申请信息
        /// </summary>
        public DbPageTable GetCashierOutIndentSQData(DbBase db,DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,a.code,a.cr_date
FROM u_outindentsq AS a
WHERE 1 = 1");
            // This depot condition is added on every call and is bound to p.Depot_Id, so results
            // only include requests whose setdepot_id is the caller's depot.
            sb.AppendLine(@"AND a.setdepot_id = @filter_depot_id");

            // The test reads filter_cr_user, but the bound value filter_username comes from
            // p.UserInfo. So a non-blank filter restricts cr_name to the logged-in user's
            // username, not to the filter text.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))
            {
                sb.AppendLine(@"AND a.cr_name = @filter_username");
            }

            if (!string.IsNullOrWhiteSpace(p.Get("filter_states").Value))
            {
                sb.AppendLine(@"AND a.states = @filter_states");
            }
             
            // The date range is skipped when either bound is "-1". filter_date then picks the
            // column: "0" uses crdate, "1" uses chk_date and "2" uses sure_date. Any other value
            // adds no date condition.
            if (p.Get("filter_begdate").Value != "-1" && p.Get("filter_enddate").Value != "-1")
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(@"AND a.crdate BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(@"AND a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(@"AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }

            // The search text is matched as a substring against the code and name of both the set
            // depot and the depot, and against code, comment, bill, cz_code and selltype.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
            {
                sb.AppendLine(@"AND (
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

            #region 只允许制单人录入 时过滤
            // When system parameter P1002033 is set, a request is kept only in two cases. Either
            // it has a style row whose style's brand is selected for the current user in
            // plat_user_brand, or it is in state 0 and has no style rows at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsqstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @system_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentsq AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsqstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            #endregion

            pt.Sql = sb.ToString();
            // This paging order matches the ORDER BY at the end of the second batch, so rows
            // within the page keep the same order.
            pt.PrimaryKey = "cr_date DESC,code";
            // One object supplies every placeholder, whether or not its clause was added.
            // filter_cr_user is bound but is never referenced in the SQL.
            db.PageExecTempTable(pt, new object[] { new { system_user_id = p.UserInfo.GetString("system_user_id"), filter_depot_id = p.Depot_Id, filter_cr_user = p.Get("filter_cr_user").Value, filter_username = p.UserInfo.GetString("username"), filter_states = p.Get("filter_states").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value } });

            StringBuilder sb_sql = new StringBuilder();

            // The page's ids are joined back to the header rows. Both depot joins are INNER, so a
            // request whose set depot or depot row is missing drops out. For totals, lines of 3 at
            // x_price 10 and 2 at 15 give znums 5 and xpsums 60. chk_nums comes from
            // u_form_refsub. set_nums and get_nums sum thfc_nums and thsh_nums over u_outindentchk
            // rows whose cz_id is this request. Requests with no matching rows keep NULL.
            sb_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.states,a.code,a.set_date,a.selltype,a.bill,a.cz_code,a.comment,
       CAST(a.setmerchant_id AS VARCHAR(50)) AS setmerchant_id,
       CAST(a.setdepot_id AS VARCHAR(50)) AS setdepot_id,
       b.depotid AS setdepotid,b.s_name AS setdepot_name,
       CAST(a.merchant_id AS VARCHAR(50)) AS merchant_id,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       c.depotid AS depotid,c.s_name AS depot_name,
       a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
       a.byref,ISNULL(a.d_type, 0) AS d_type,
       CASE WHEN ISNULL(a.d_type, 0) = 0 THEN '正常退货' ELSE '特殊退货' END AS d_type_name
INTO #temp
FROM " + pt.MainTempTable + @" AS tb2
INNER JOIN dbo.u_outindentsq AS a ON tb2.id = a.id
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
	FROM dbo.u_outindentsqsub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

/*
	审批数量 chk_nums
*/
ALTER TABLE #temp ADD chk_nums INT

UPDATE a SET a.chk_nums = b.thsp_nums
FROM #temp AS a
INNER JOIN dbo.u_form_refsub AS b ON a.id = b.code

/*
	发货数量 set_nums
*/
ALTER TABLE #temp ADD set_nums INT

UPDATE a SET a.set_nums = b.thfc_nums
FROM #temp AS a
INNER JOIN (
	SELECT t1.cz_id,SUM(t2.thfc_nums) AS thfc_nums
	FROM dbo.u_outindentchk AS t1
	LEFT JOIN dbo.u_form_refsub AS t2 ON t1.id = t2.code
	GROUP BY t1.cz_id
) AS b ON a.id = b.cz_id

/*
	收货数量 get_nums
*/
ALTER TABLE #temp ADD get_nums INT

UPDATE a SET a.get_nums = b.thsh_nums
FROM #temp AS a
INNER JOIN (
    SELECT t1.cz_id,SUM(t3.thsh_nums) AS thsh_nums
	FROM dbo.u_outindentchk AS t1
	INNER JOIN dbo.u_outindentset AS t2 ON t1.id = t2.cz_id
	INNER JOIN dbo.u_form_refsub AS t3 ON t2.id = t3.code
	GROUP BY t1.cz_id
) AS b ON a.id = b.cz_id

SELECT * FROM #temp ORDER BY cr_date DESC,code");
            // The page's temp table name is concatenated into the batch, so it runs with no
            // parameters. Its result replaces pt.Data.
            pt.Data = db.Query(sb_sql.ToString());

            return pt;
        }
        #endregion

        #region 查询退货申请详细信息
        /// <summary>
        /// 查询退货申请详细信息
        /// </summary>
        public DbPageTable GetCashierOutIndentSQSubInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The batch first puts the requested id into #temp. Each grouping branch then reads
            // #temp to build #temp_merge.
            SqlBuilderEntity sb = new SqlBuilderEntity(db, p);
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id
INTO #temp
FROM dbo.u_outindentsq AS a (NOLOCK)
WHERE a.id = @id;");

            // filter_group selects the level: "款式" groups by style, "款色" by style and color, "款号"
            // by style, color and size. Each branch also sets the matching PrimaryKey. For any
            // other value, no #temp_merge statement is added.
            if (p.Get("filter_group").Value == "款式")
            {
                // Quantities and amounts are summed, but the prices are MAX. Lines at x_price 10
                // and 12 therefore show 12, while xpsums stays the exact sum. Style rows whose
                // nums is 0 or NULL are added as extra groups, so styles entered without
                // quantities still appear with nums 0.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_outindentsqsub AS b ON tb.id = b.code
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
INNER JOIN dbo.u_outindentsqstyle AS b ON tb.id = b.code
WHERE ISNULL(b.nums, 0) = 0

INSERT INTO #temp_merge(style_id,styleid,style_name,nums,x_price,s_price,xpsums,spsums,image_url)
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(c.image_url) AS image_url
FROM #temp_main_bysty AS a
LEFT JOIN dbo.b_style AS c ON a.style_id = c.id
GROUP BY a.style_id");

                pt.PrimaryKey = "styleid";
            }
            if (p.Get("filter_group").Value == "款色")
            {
                // b_stylesubc is INNER joined, so lines without a style-color record are left out.
                // The image falls back to the style image when the color image is blank.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_outindentsqsub AS b ON tb.id = b.code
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
                // This branch uses the same joins as the style-color branch, plus b_size, so a
                // line whose size row is missing is also dropped.
                sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_outindentsqsub AS b ON tb.id = b.code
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

            // The builder resolves @@temptable. Its TableName is read after Execute and becomes
            // the source of the paged query.
            sb.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");
            // Only @id is bound here. It is read from the "id" parameter and selects the single
            // request placed in #temp.
            sb.Execute(new { id = p.Get("id").Value });

            string temp_table_name = sb.TableName;

            StringBuilder sb_sql = new StringBuilder();
            sb_sql.AppendLine("SELECT * FROM " + temp_table_name + " AS a");
            pt.Sql = sb_sql.ToString();
            // The table name is concatenated into pt.Sql, so the paged query needs no parameters.
            return db.PageQuery(pt, new { });
        }
        #endregion
        public void AddCashierOutIndentSQ(DbBase db,object data)
        {
            // Inserts a header row using the columns of the data object.
            db.Insert("u_outindentsq", data);
        }

        public void Edit(DbBase db, object data, string id)
        {
            // Updates the header row with the matching id, using the columns of the data object.
            db.Update("u_outindentsq", data, new { id = id });
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        public void CheckOutIndentSQStates(DbBase db,string id)
        {
            // The checks run in order: a missing row counts as deleted, then ov_sure > 0 counts as
            // closed, then chk_sure or sure > 0 counts as audited. If none applies, the method
            // returns without a result.
            DbObject item = db.QueryItem("SELECT * FROM u_outindentsq WHERE id = @id", new object[] { new { id = id } });
            if (item.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }
            if (item.GetInt32("ov_sure") > 0)
            {
                throw new ResultException("单据已结案，不允许此操作！");
            }
            if (item.GetInt32("chk_sure") > 0 || item.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已审核登账，不允许此操作！");
            }
        }

        #region 根据ID删除申请单
        /// <summary>
        /// 根据ID删除申请单
        /// </summary>
        /// <param name="id"></param>
        public void DeleteCashierOutIndentSQ(DbBase db,string id)
        {
            // Style rows and line rows are deleted before their header, and the u_form_ref rows
            // keyed by the same code are deleted last.
            db.Execute("delete from u_outindentsqstyle where code=@id", new object[] { new { id = id } });
            db.Execute("delete from u_outindentsqsub where code=@id", new object[] { new { id = id } });
            db.Execute("delete from u_outindentsq where id=@id", new object[] { new { id = id } });
            db.Execute("delete from u_form_ref where code=@id", new object[] { new { id = id } });
        }
        #endregion

        /// <summary>
        /// 查询审核确认状态
        /// </summary>
        public DbObject check_status(DbBase db,string id)
        {
            // Returns only the id and the three flags that CheckOutIndentSQStates also tests.
            return db.Single("select id,chk_sure,sure,ov_sure from u_outindentsq where id=@id",new object[] { new { id = id } });
        }

        /// <summary>
        /// 审核
        /// </summary>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, string id)
        {
            // Audit needs at least one line with nonzero nums. A request whose lines are all zero
            // is rejected just like one with no lines.
            if (!db.ExistsSql("select top 1 1 from u_outindentsqsub where code=@id and nums != 0",new object[] { new { id = id } }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// 删除数量为0的明细
        /// </summary>
        /// <param name="id"></param>
        public void DeleteOutIndentSQSubByNumsInZero(DbBase db,string id)
        {
            // Zero-quantity lines are removed first. Style rows of this request that no remaining
            // line points to through style_code are removed after that. In the reverse order, a
            // style whose only lines were zero would survive.
            db.Execute(@"--删除数量为0的明细 
DELETE a FROM u_outindentsqsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_outindentsqstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_outindentsqsub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id"
, new { id = id }
);
        }

        #region 检查退货通知管理中是否已使用该单据

        /// <summary>
        /// 检查退货通知管理中是否已使用该单据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CheckOutindentchkUse(DbBase db,string id)
        {
            // Returns true if any u_outindentchk row has cz_id equal to this request, which is the
            // same link that set_nums and get_nums follow.
            return db.ExistsSql(@"SELECT 1 FROM dbo.u_outindentchk a WHERE a.cz_id=@id",
                new  {id = id });
        }

        #endregion
    }
}

/*
 * Reads and writes the u_outindentset table together with its detail tables u_outindentsetsub and
 * u_outindentsetstyle. It provides a single-row fetch, a filtered paged list with per-order
 * totals, a grouped detail breakdown, and insert, update, delete, cleanup and state checks. Both
 * list methods stage their rows in temp tables: one pass picks or narrows the ids, and a second
 * pass joins names and computes sums for only those rows. The check methods return nothing and
 * stop the caller's operation by throwing ResultException with a user-facing message.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Text;
using System.Linq;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 数据存取层 销售配货单
    /// </summary>
    public class DAOutIndentSet
    {
        /// <summary>
        /// Returns every column of the row with this id, passing a DbFactory directly where the
        /// other methods cast from DbBase.
        /// </summary>
        public DbObject getItem(DbFactory db, string id)
        {
            string sql = "SELECT * FROM u_outindentset WHERE id = @id";
            return db.QueryItem(sql, new { id });
        }

        public DbPageTable GetCashierOutIndentSetData(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine(@"
SELECT a.id,a.code,a.cr_date
FROM u_outindentset AS a
WHERE 1 = 1");
            // The depot condition is always added and is bound to p.Depot_Id, so the list never
            // spans depots.
            sbSql.AppendLine("AND a.setdepot_id = @filter_depot_id");
            // A non-blank filter_cr_user limits rows to cr_name equal to the current user's
            // username from UserInfo; the filter's own value is not compared.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))
            {
                sbSql.AppendLine("AND a.cr_name = @filter_username");
            }
            if (!string.IsNullOrWhiteSpace(p.Get("filter_states").Value))
            {
                sbSql.AppendLine("AND a.states = @filter_states");
            }
            // The range applies only when neither bound is "-1". filter_date then picks the
            // column: 0 for crdate, 1 for chk_date, 2 for sure_date. Any other value adds no date
            // condition.
            if (p.Get("filter_begdate").Value != "-1" && p.Get("filter_enddate").Value != "-1")
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sbSql.AppendLine("AND   a.crdate BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sbSql.AppendLine("AND   a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sbSql.AppendLine("AND   a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }
            // The search text is matched as a substring against the code and name of both depots
            // and against code, comment, bill, cz_code and selltype. It is concatenated with '%'
            // inside SQL, so it stays a bound parameter.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
            {
                sbSql.AppendLine(@"AND (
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
            // When system parameter P1002033 is on, an order stays in the list only if one of its
            // style rows has a brand the user has selected, or if it has states 0 and no style
            // rows at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sbSql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsetstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_userid AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentset AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsetstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = sbSql.ToString();
            // PrimaryKey serves as the paging order: newest cr_date first, then code.
            pt.PrimaryKey = "cr_date DESC,code";
            ((DbFactory)db).PageExecTempTable(pt, new { filter_userid = p.UserInfo.GetString("system_user_id"), filter_depot_id = p.Depot_Id, filter_cr_user = p.Get("filter_cr_user").Value, filter_username = p.UserInfo.GetString("username"), filter_states = p.Get("filter_states").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
            StringBuilder sql2 = new StringBuilder();
            // #temp is built only from the page's ids, so totals are computed for those rows
            // alone. Example: detail lines of 3 at x_price 10 and 2 at x_price 12 give znums 5 and
            // xpsums 54. Because the UPDATE uses an inner join, an order with no detail lines
            // keeps NULL totals.
            sql2.AppendLine(@"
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
INNER JOIN dbo.u_outindentset AS a ON tb2.id = a.id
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
	FROM dbo.u_outindentsetsub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

SELECT * FROM #temp ORDER BY cr_date DESC,code");
            // pt.Data is replaced with the joined rows, sorted the same way as the page key.
            pt.Data = ((DbFactory)db).Query(sql2.ToString(), null);

            return pt;
        }

        /// <summary>
        /// Breaks one order (parameter "id") into rows grouped by filter_group. "款式" groups by
        /// style, "款色" by style and color, and "款号" by style, color and size. The final step reads
        /// #temp_merge, which only these three branches create.
        /// </summary>
        public DbPageTable GetCashierOutIndentSetSubInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The final statement writes into @@temptable, and after Execute the table that was
            // filled is read back through sql.TableName.
            SqlBuilderEntity sql = new SqlBuilderEntity((DbFactory)db, p);
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id
INTO #temp
FROM dbo.u_outindentset AS a (NOLOCK)
WHERE a.id = @id;");
            if(p.Get("filter_group").Value == "款式")
            {
                // Quantities are summed per style, but x_price and s_price use MAX, so mixed
                // prices within a style show only the highest.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_outindentsetsub AS b ON tb.id = b.code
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
INNER JOIN dbo.u_outindentsetstyle AS b ON tb.id = b.code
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
                // Sets the paging order for the staged rows at this grouping level.
                pt.PrimaryKey = "styleid";
            }

            if (p.Get("filter_group").Value == "款色")
            {
                // The image falls back to the style image when the color-specific one is empty.
                // The inner join to b_stylesubc drops style/color pairs that have no row there.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_outindentsetsub AS b ON tb.id = b.code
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
                // Same as the color level, with size added to the grouping and sizeid to the
                // output.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_outindentsetsub AS b ON tb.id = b.code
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

            sql.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");

            // Binds @id to the request's "id", so #temp holds at most this one order.
            sql.Execute(new { id = p.Get("id").Value });

            string _temptable = sql.TableName;
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine(@"SELECT * FROM " + _temptable + " AS a");
            pt.Sql = sbSql.ToString();
            // Pages over the staged table using the PrimaryKey set by the chosen branch.
            return ((DbFactory)db).PageQuery(pt, new { });
        }

        /// <summary>
        /// Inserts the supplied object as a new u_outindentset row.
        /// </summary>
        public void AddCashierOutIndentSet(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_outindentset", data);
        }

        /// <summary>
        /// Updates the row matching id with the values in data.
        /// </summary>
        public void Edit(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("u_outindentset", data, new { id });
        }

        /// <summary>
        /// The checks run in order: a missing row reports deletion, ov_sure &gt; 0 reports closure,
        /// and chk_sure or sure &gt; 0 reports audit or posting. The method returns normally only
        /// when none apply.
        /// </summary>
        public void CheckOutIndentSetStates(DbBase db, string id)
        {
            DbObject obj = ((DbFactory)db).QueryItem("SELECT * FROM u_outindentset WHERE id = @id", new { id });
            if (obj.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }
            else
            {
                if (obj.GetInt32("ov_sure") > 0)
                {
                    throw new ResultException("单据已结案，不允许此操作！");
                }
                else
                {
                    if (obj.GetInt32("chk_sure") > 0 || obj.GetInt32("sure") > 0)
                    {
                        throw new ResultException("单据已审核登账，不允许此操作！");
                    }
                }
            }
        }

        /// <summary>
        /// Child rows in the style and detail tables are removed before the header row, and the
        /// form references last, all keyed by the same id.
        /// </summary>
        public void DeleteCashierOutIndentSet(DbBase db, string id)
        {
            ((DbFactory)db).Execute("delete from u_outindentsetstyle where code=@id", new { id });
            ((DbFactory)db).Execute("delete from u_outindentsetsub where code=@id", new { id });
            ((DbFactory)db).Execute("delete from u_outindentset where id=@id", new { id });
            ((DbFactory)db).Execute("delete from u_form_ref where code=@id", new { id });
        }


        /// <summary>
        /// Returns only the id and the three status flags that CheckOutIndentSetStates also
        /// inspects.
        /// </summary>
        public DbObject check_status(DbBase db, string id)
        {
            return ((DbFactory)db).Single("select id,chk_sure,sure,ov_sure from u_outindentset where id=@id",new {id});
        }

        /// <summary>
        /// Throws unless at least one detail line has nonzero nums, refusing an audit of an order
        /// with no entered quantities.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!((DbFactory)db).ExistsSql("select top 1 1 from u_outindentsetsub where code=@id and nums != 0",new {id}))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// The order of the two statements matters. Zero-quantity detail lines are deleted first,
        /// so the second statement then removes style rows that no remaining detail line references
        /// through style_code.
        /// </summary>
        public void DeleteOutIndentSetSubByNumsInZero(DbBase db, string id)
        {
            string sql = @"
--删除数量为0的明细 
DELETE a FROM u_outindentsetsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_outindentsetstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_outindentsetsub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id";
            ((DbFactory)db).Execute(sql, new { id });
        }

        /// <summary>
        /// True when any u_outindent row has cz_id equal to this id.
        /// </summary>
        public bool CheckOutindentchkUse(DbBase db, string id)
        {
            string sql = @"SELECT 1 FROM dbo.u_outindent a WHERE a.cz_id=@id";
            return ((DbFactory)db).ExistsSql(sql, new { id });
        }
    }
}

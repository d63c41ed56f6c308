/*
 * Provides the database queries behind the order (indent) screens. The list query filters u_indent
 * rows into a paged id table, then enriches that page with depot names and quantity totals. The
 * detail query totals one indent's lines at a chosen grouping level into a named table that is
 * then paged. Other methods fetch, insert or delete single indent, quota, depot and clothing rows
 * through the same DbFactory.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 订货单数据访问类
    /// </summary>
    public partial class DAIndent
    {        
        /// <summary>
        /// Builds a filter over u_indent, lets PageExecTempTable page it into pt.MainTempTable,
        /// then runs a second batch that joins back to that table to fill pt.Data. The second query
        /// reads only tb2.id from pt.MainTempTable, so the paging call must run first and leave the
        /// current page's ids there.
        /// </summary>
        public DbPageTable GetCashierIndentData(DbBase db, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            // Depot and document type filters are always applied, and every other condition is
            // appended only when its parameter is present, so a blank filter adds no clause at
            // all.
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.AppendLine(@"
SELECT a.id,a.code,a.cr_date
FROM u_indent AS a
WHERE a.d_type = @dtype");

            s.AppendLine("AND a.depot_id = @filter_depot_id");

            // A non-blank filter_cr_user only switches this clause on; the value compared with
            // cr_name is @filter_username, bound from the logged-in user's username in p.UserInfo.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_cr_user").Value))
            {
                s.AppendLine("AND a.cr_name = @filter_username");
            }
            if (!string.IsNullOrWhiteSpace(p.Get("filter_states").Value))
            {
                s.AppendLine("AND a.states = @filter_states");
            }

            // If either date is the literal "-1", no date clause is added. Otherwise filter_date
            // picks the column: "0" creation, "1" check, "2" confirmation; any other value also
            // adds no date clause.
            if (p.Get("filter_begdate").Value == "-1" || p.Get("filter_enddate").Value == "-1")
            {

            }
            else
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine("AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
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

            // One search string matches as a substring against the setting depot's and the order
            // depot's code and name, and against code, comment, bill, cz_code and selltype. It
            // stays a bound parameter inside the LIKE patterns.
            if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
            {
                s.AppendLine("AND (" + @"
EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.setdepot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR a.code like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.cz_code like '%'+@filter_search_text+'%' 
OR a.selltype like '%'+@filter_search_text+'%'" + ")");
            }

            // When system parameter P1002033 is on, an indent is kept if it has a style row whose
            // brand the user has selected in plat_user_brand. It is also kept if it has the same
            // dtype, states 0 and no u_indentstyle rows at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indentstyle AS k1 (NOLOCK)
        INNER JOIN (" + @"
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @system_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_indent AS s1 (NOLOCK)
	    LEFT JOIN u_indentstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.d_type = @dtype AND s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = s.ToString();
            // The paging order is creation date newest first, then code. The final SELECT below
            // sorts by the same columns, so a page keeps its order after enrichment.
            pt.PrimaryKey = "cr_date DESC,code";
            ((DbFactory)db).PageExecTempTable(pt, new
            {
                dtype = p.Get("filter_dtype").Value,
                system_user_id = p.UserInfo.GetString("system_user_id"),
                filter_depot_id = p.Depot_Id,
                filter_cr_user = p.Get("filter_cr_user").Value,
                filter_username = p.UserInfo.GetString("username"),
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });

            // Copies the page's indents into #temp with depot codes and names. The inner joins to
            // b_depot drop any indent whose setdepot_id or depot_id has no depot row. Summary
            // columns are then added and filled one UPDATE at a time.
            System.Text.StringBuilder mainsql = new System.Text.StringBuilder();
            // Each UPDATE joins an aggregate, so indents with no matching rows keep NULL rather
            // than 0. For example, lines of 3 at x_price 10 and 2 at x_price 15 give znums 5 and
            // xpsums 60. phnums counts quota lines whose quota cz_id is the indent, fhnums counts
            // sell lines under those quotas, and sj_phnums sums view_quotaref_ovnums over all
            // indents before the join narrows it to the page.
            mainsql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.states,a.code,a.set_date,a.selltype,a.bill,a.comment,
       CAST(a.setmerchant_id AS VARCHAR(50)) AS setmerchant_id,
       CAST(a.setdepot_id AS VARCHAR(50)) AS setdepot_id,
       b.depotid AS setdepotid,b.s_name AS setdepot_name,
       CAST(a.merchant_id AS VARCHAR(50)) AS merchant_id,
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       c.depotid AS depotid,c.s_name AS depot_name,
       a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date
INTO #temp
FROM " + pt.MainTempTable + @" AS tb2
INNER JOIN dbo.u_indent AS a ON tb2.id = a.id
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
	FROM dbo.u_indentsub AS t1
	INNER JOIN #temp AS t2 ON t1.code = t2.id
	GROUP BY t2.id
) AS b ON a.id = b.id

/*
	配货数 phnums
*/
ALTER TABLE #temp ADD phnums INT

UPDATE a SET a.phnums = b.phnums
FROM #temp AS a
INNER JOIN (
	SELECT t3.id,SUM(t2.nums) AS phnums
	FROM dbo.u_quota AS t1
    INNER JOIN dbo.u_quotasub AS t2 ON t1.id = t2.code
	INNER JOIN #temp AS t3 ON t1.cz_id = t3.id
	GROUP BY t3.id
) AS b ON a.id = b.id

/*
	发货数 fhnums
*/
ALTER TABLE #temp ADD fhnums INT

UPDATE a SET a.fhnums = b.fhnums
FROM #temp AS a
INNER JOIN (
	SELECT t4.id,SUM(t3.nums) AS fhnums
	FROM dbo.u_quota AS t1
    INNER JOIN dbo.u_sell AS t2 ON t1.id = t2.cz_id
    INNER JOIN dbo.u_sellsub AS t3 ON t2.id = t3.code
	INNER JOIN #temp AS t4 ON t1.cz_id = t4.id
	GROUP BY t4.id
) AS b ON a.id = b.id

/*
	实配数 sj_phnums
*/
ALTER TABLE #temp ADD sj_phnums INT

UPDATE a SET a.sj_phnums = b.xqph_nums
FROM #temp AS a
INNER JOIN (
	SELECT k1.indent_id AS id,SUM(k1.quota_nums) AS xqph_nums
	FROM dbo.view_quotaref_ovnums AS k1
    WHERE ISNULL(k1.indent_id, '') != ''
	GROUP BY k1.indent_id
) AS b ON a.id = b.id

SELECT * FROM #temp ORDER BY cr_date DESC,code");

            // The enriched rows replace pt.Data. The batch uses only literal SQL and the temp
            // table name, so no parameters are passed.
            pt.Data = ((DbFactory)db).Query(mainsql.ToString(), null);

            return pt;
        }

        /// <summary>
        /// 获取单据明细数据
        /// </summary>
        public DbPageTable GetCashierIndentSubInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // SqlBuilderEntity collects the batch, binds @id, and writes the final result into a
            // table whose name is read back after Execute. #temp starts with just the single
            // requested indent id.
            SqlBuilderEntity s = new SqlBuilderEntity((DbFactory)db, p);
            s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id
INTO #temp
FROM dbo.u_indent AS a (NOLOCK)
WHERE a.id = @id;");

            // filter_group chooses the grouping level. The three values group the lines by style,
            // by style and colour, or by style, colour and size, and each builds #temp_merge with
            // matching columns.
            if (p.Get("filter_group").Value == "款式")
            {
                // Line totals come from u_indentsub through b_clothing. Rows from u_indentstyle
                // with nums 0 or NULL are then appended, so styles ordered without any size lines
                // still appear with zero quantity. A style present in both sources yields two
                // rows. The LEFT JOIN keeps such rows even when b_style has no match.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_indentsub AS b ON tb.id = b.code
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
INNER JOIN dbo.u_indentstyle AS b ON tb.id = b.code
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
                // The paging key matches the grouping columns, so each page is ordered by the
                // style code.
                pt.PrimaryKey = "styleid";
            }

            if (p.Get("filter_group").Value == "款色")
            {
                // The inner join to b_stylesubc supplies the colour's image. A style and colour
                // pair with no b_stylesubc row is dropped from the result.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_indentsub AS b ON tb.id = b.code
WHERE 1 = 1

IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT CAST(b.style_id AS VARCHAR(50)) AS style_id,CAST(b.color_id AS VARCHAR(50)) AS color_id,
       MAX(c.styleid) AS styleid,MAX(c.s_name) AS style_name,
       MAX(d.colorid) AS colorid,MAX(d.colorname) AS color_name,    
       SUM(ISNULL(a.nums,0)) AS nums,MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
       SUM(ISNULL(a.xpsums,0)) AS xpsums,SUM(ISNULL(a.spsums,0)) AS spsums,
       MAX(f.image_url) AS image_url
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id
INNER JOIN b_style AS c ON b.style_id = c.id
INNER JOIN b_color AS d ON b.color_id = d.id
INNER JOIN b_stylesubc AS f ON c.id = f.style_id AND d.id = f.color_id
GROUP BY b.style_id,b.color_id");
                // Sorting by style code and then colour code keeps the rows of one style together.
                pt.PrimaryKey = "styleid,colorid";
            }

            if (p.Get("filter_group").Value == "款号")
            {
                // Size-level grouping also needs a b_size row and a b_stylesubc row for every line
                // kept.
                s.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
SELECT b.clothing_id,b.nums,b.x_price,b.s_price,b.nums * b.x_price AS xpsums,b.nums * b.s_price AS spsums
INTO #temp_main
FROM #temp AS tb
INNER JOIN dbo.u_indentsub AS b ON tb.id = b.code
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
       MAX(f.image_url) AS image_url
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

            // @@temptable is the target table written by SqlBuilderEntity. Its actual name is read
            // from s.TableName after Execute.
            s.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a");

            // Only @id is bound. The grouping choice has already shaped the SQL text, so it is not
            // a parameter.
            s.Execute(new { id = p.Get("id").Value });

            string tname = s.TableName;//获取表名称

            System.Text.StringBuilder sb2 = new System.Text.StringBuilder();
            sb2.AppendLine("SELECT * FROM " + tname + " AS a");

            pt.Sql = sb2.ToString();
            // The id filter already sits inside the named table, so paging runs with an empty
            // parameter object.
            return ((DbFactory)db).PageQuery(pt, new { });
        }

        /// <summary>
        /// 新增收银单据
        /// </summary>
        public void AddCashierIndent(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_indent", data);
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        public void DeleteCashierIndent(DbBase db, string id)
        {
            ((DbFactory)db).Execute(@"delete from u_indentstyle where code=@id", new { id = id });
            ((DbFactory)db).Execute(@"delete from u_indentsub where code=@id", new { id = id });
            ((DbFactory)db).Execute(@"delete from u_indent where id=@id", new { id = id });
            ((DbFactory)db).Execute(@"delete from u_form_ref where code=@id", new { id = id });
        }

        /// <summary>
        /// 获取店仓信息
        /// </summary>
        public DbObject GetSetDepotInfo(DbBase db,string depotid)
        {
            // Looks the depot up by its depotid code rather than its key. The key is cast to
            // VARCHAR(50) so callers receive it as text.
            DbObject obj = ((DbFactory)db).QueryItem("select CAST(id AS VARCHAR(50)) AS id,depotid,s_name,st_area from b_depot where depotid = @depotid", new{ depotid = depotid });
            return obj;
        }

        /// <summary>
        /// 店仓信息
        /// </summary>
        public DbObject GetDepotInfo(DbBase db, string depot_id)
        {
            // Looks the depot up by its primary key and returns every column.
            return ((DbFactory)db).QueryItem("select * from b_depot where id = @depot_id", new { depot_id =depot_id});
        }

        /// <summary>
        /// Reads a depot's paramjson text and turns it into a DbObject, so depot settings can be
        /// read by key like other rows.
        /// </summary>
        public DbObject GetDptParams(DbFactory db, string depot_id)
        {
            DbObject obj = db.QueryItem("SELECT paramjson FROM dbo.b_depot WHERE id = @depot_id", new { depot_id = depot_id });
            return JsonHelper.JsonToDbObject(obj.GetString("paramjson"));
        }

        /// <summary>
        /// 获取服饰信息
        /// </summary>
        public DbObject GetClothingInfo(DbBase db, string style_id, string color_id, string size_id)
        {
            //获取服饰信息
            return ((DbFactory)db).QueryItem(@"
select * 
from b_clothing 
where style_id = @style_id AND color_id = @color_id AND size_id = @size_id", new
                {
                    style_id = style_id,
                    color_id = color_id,
                    size_id = size_id
                });
        }
        /// <summary>
        /// 获取订货单
        /// </summary>
        public DbObject GetIndent(DbBase db, string id)
        {
            // Returns the whole u_indent header row with the given key.
            return ((DbFactory)db).QueryItem(@"SELECT * FROM u_indent WHERE id = @id", new
            {
                id = id
            });
        }
        /// <summary>
        /// Returns the whole u_quota row with the given key.
        /// </summary>
        public DbObject GetQuota(DbBase db, string id)
        {
            return ((DbFactory)db).QueryItem(@"SELECT * FROM u_quota WHERE id = @id", new
            {
                id = id
            });
        }
        /// <summary>
        /// Inserts a header row into u_indent. AddCashierIndent writes to the same table.
        /// </summary>
        public void AddIndent(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_indent", data);
        }
        /// <summary>
        /// Inserts one line into u_indentsub, whose code column links it to its header.
        /// </summary>
        public void AddIndentSub(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_indentsub", data);
        }

        /// <summary>
        /// 通过订货单ID获取款色
        /// </summary>
        public DbArray GetQuotaStyle(DbBase db, string id)
        {
            // Collapses an indent's lines to one row per style, numbering boxid 1, 2, 3 in
            // style-code order. Quantities are summed, while prices, discount and comment take the
            // MAX across that style's colours and sizes.
            string sql = @"
SELECT ROW_NUMBER() OVER(ORDER BY c.styleid) AS boxid,
	   MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	   MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	   MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_indentsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";

            return ((DbFactory)db).Query(sql, new { id = id });
        }
        /// <summary>
        /// 新增款色
        /// </summary>
        public void AddIndentStyle(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_indentstyle", data);
        }

        public bool CheckIndentBhByBoxid(DbBase db, string order_id)
        {
            // Returns true when any indent already has cz_id equal to the given order id.
            return ((DbFactory)db).ExistsSql("SELECT TOP 1 1 FROM u_indent WHERE cz_id = @order_id", new {order_id = order_id });
        }
    }
}

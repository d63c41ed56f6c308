/*
 * Builds and runs T-SQL batches for a single-style BI report. GetStyleInfoMain first writes the
 * depot ids the caller may see into a generated table. It then runs one batch that fills a one-row
 * #temp from b_style and patches in stock, sales, in-transit, color, size, arrival-date, seat,
 * brand and, depending on two flags, purchasing and supplier figures, and returns that row.
 * GetStyleInfoStockDataThroughbyOneDiem writes per depot/color/size stock into a generated table,
 * pages a color/size summary of it, and nests the matching depot rows under each summary row. Both
 * methods pick the permission table suffix from the "byemp" parameter and overwrite p.UserId, and
 * that change stays on p after they return.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// BI报表
    /// </summary>
    public partial class DABiReport
    {
        /// <summary>
        /// 获取款式资料
        /// </summary>
        public DbObject GetStyleInfoMain(DbBase db, string type_name, DbObject obj_param, bool power_indepot_nums, bool power_supp, CloudParamEntity p,string image_url)
        {
            // byemp decides whose depot permissions apply: the employee id, prefixed with "emp_",
            // or the login user id. The chosen id is written back into p.UserId.
            bool byemp = p.Get("byemp").ToBool();
            string strUserId = "";

            if (byemp)
            {
                p.UserId = p.UserInfo.GetString("employeid");
                // strUserId is appended to "power_dpt" to name the permission table, so employee
                // 12 reads power_dptemp_12 and user 12 reads power_dpt12.
                strUserId = "emp_" + p.UserId;
            }
            else
            {
                p.UserId = p.UserInfo.GetString("userid");
                strUserId = p.UserId;
            }
            StringBuilder sb_sql = new StringBuilder();
            ////获取权限部分
            string table_name = "";
            string strClothingId = "";
            // The depot query selects INTO @@temptable. After Execute, the generated name is read
            // from TableName and spliced into the stock, sales and in-transit joins of the main
            // batch.
            var depot_id_sql = new SqlBuilderEntity(db);
            // In employee mode only the caller's current depot (p.Depot_Id) is used, and the
            // permission table is not consulted for this set.
            if (byemp)
            {
                //以店员整体来计算该店铺权限
                depot_id_sql.AppendLine(@"SELECT id
INTO @@temptable
FROM b_depot AS a
WHERE a.id = @depot_id");
            }
            else
            {
                // With no type_name, every depot flagged access = 1 in the permission table is
                // included.
                if (string.IsNullOrWhiteSpace(type_name))
                {
                    depot_id_sql.AppendLine(@"SELECT id
INTO @@temptable
FROM " + p.PowerDb_name + @".dbo.power_dpt" + strUserId + @"
WHERE access = 1;");
                }
                else
                {
                    // strClothingId holds the selected depot id from obj_param and is bound as
                    // @sel_depot_id. It stays empty in the other branches.
                    strClothingId = obj_param.GetString("depot_id");
                    string strDepotName = obj_param.GetString("depot_name");
                    // The depot_name label picks the filter. "全部" keeps all permitted depots that
                    // also exist in b_depot. The three group labels keep permitted depots whose
                    // d_type is in the listed set. Any other label keeps only the single depot
                    // @sel_depot_id.
                    if (strDepotName == "全部")
                        depot_id_sql.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + p.PowerDb_name + @".dbo.power_dpt" + @strUserId + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1");
                    else if (strDepotName == "所有仓库")
                        depot_id_sql.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + p.PowerDb_name + @".dbo.power_dpt" + @strUserId + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1
AND k2.d_type IN (0, 1, 80, 81, 90, 91)");
                    else if (strDepotName == "所有直营店")
                        depot_id_sql.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + p.PowerDb_name + @".dbo.power_dpt" + @strUserId + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1
AND k2.d_type IN (2, 4, 5, 6, 7, 10, 11)");
                    else if (strDepotName == "所有加盟店")
                        depot_id_sql.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + p.PowerDb_name + @".dbo.power_dpt" + @strUserId + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1
AND k2.d_type IN (3, 8, 82)");
                    else
                        depot_id_sql.Sql.AppendLine(@"SELECT k1.id
INTO @@temptable
FROM " + p.PowerDb_name + @".dbo.power_dpt" + @strUserId + @" AS k1
INNER JOIN b_depot AS k2 ON k1.id = k2.id
WHERE k1.access = 1
AND k2.id = @sel_depot_id");
                }
            }
            // Both parameters are always bound, whichever branch built the SQL. A branch that does
            // not reference one simply ignores it.
            depot_id_sql.Execute(new
            {
                depot_id = p.Depot_Id,
                sel_depot_id = strClothingId
            });
            // Stock, sales and in-transit join this table, so they count only the depots chosen
            // above. total_stock_nums instead checks the permission table directly, so in employee
            // mode it can cover more depots than stock_nums. Each type_name ternary picks the row
            // filter. "按款号" filters by @clothing_id, "按款色" filters by style plus @color_id, and
            // any other value filters by @style_id alone.
            table_name = depot_id_sql.TableName;
            ////临时表
            sb_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT a.id AS style_id,
	   a.styleid,
	   s_name AS style_name,
       '" + image_url + @"' + ISNULL(a.image_url, '') AS image_url,
       CAST(a.j_cost AS NUMERIC(18,2)) AS j_cost,
       CAST(a.px_price AS NUMERIC(18,2)) AS px_price,
       CAST(a.x_price AS NUMERIC(18,2)) AS x_price,
	   CAST('' AS VARCHAR(500)) AS st_color,
	   CAST('' AS VARCHAR(500)) AS st_size,
	   a.st_xl,
	   a.st_year,
	   a.st_month,
	   a.st_type,
	   a.st_cloth,
	   CAST('' AS VARCHAR(500)) AS seatid,
	   CAST(0 AS INT) AS stock_nums,
	   CAST(0 AS INT) AS total_stock_nums,
	   a.comment,
       a.brand_id,
       a.supplier_id,
       CAST('' AS VARCHAR(100)) AS brand_name,
       CAST('' AS INT) AS indpt_date,
       CAST('' AS VARCHAR(10)) AS first_date,
       CAST('' AS VARCHAR(10)) AS last_date,
       CAST('' AS VARCHAR(100)) AS supplierid,
       CAST('' AS VARCHAR(200)) AS supplier_name,
	   a.helpid AS style_helpid,
	   CAST('' AS INT) AS st_dh_date_day,
	   CAST('' AS VARCHAR(10)) AS st_dh_date,
	   CAST(0 AS INT) AS retail_nums,
       CAST('' AS INT) AS indepot_nums,
	   CAST('' AS INT) AS outindent_nums,
	   CAST('' AS INT) AS lj_indepot_znums
INTO #temp
FROM dbo.b_style AS a
WHERE a.id = @style_id

--库存
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
SELECT b.style_id,SUM(a.k_num) AS stock_nums
INTO #temp_stock
FROM dbo.b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN " + table_name + @" AS t1 ON a.depot_id = t1.id
WHERE 1 = 1 " + (type_name == "按款号" ? @"AND b.id = @clothing_id" 
    : (type_name == "按款色" ? @"AND b.style_id = @style_id AND b.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND b.style_id = @style_id" : @"AND b.style_id = @style_id"))) + @"
GROUP BY b.style_id

--库存
IF OBJECT_ID('tempdb..#temp_stock_total') <> 0 DROP TABLE #temp_stock_total
SELECT b.style_id,SUM(a.k_num) AS total_stock_nums
INTO #temp_stock_total
FROM dbo.b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE 1 = 1 AND b.style_id = @style_id
AND EXISTS(SELECT TOP 1 1 FROM " + p.PowerDb_name + @".dbo.power_dpt" + @strUserId + @" AS t1 WHERE access = 1 AND a.depot_id = t1.id)
GROUP BY b.style_id

--销量
IF OBJECT_ID('tempdb..#temp_retail') <> 0 DROP TABLE #temp_retail
SELECT c.style_id,SUM(b.nums) AS retail_nums
INTO #temp_retail
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN " + table_name + @" AS t1 ON a.depot_id = t1.id
WHERE 1 = 1 AND a.sure > 0 " + (type_name == "按款号" ? @"AND c.id = @clothing_id" 
    : (type_name == "按款色" ? @"AND c.style_id = @style_id AND c.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND c.style_id = @style_id" : @"AND c.style_id = @style_id"))) + @"
GROUP BY c.style_id");

            // show_zt appends in-transit quantities as extra #temp_stock rows for the same style.
            // The later update sums all rows per style, so 30 on hand plus 5 in transit gives
            // stock_nums 35. A transfer counts as in transit once its sure_date has passed and it
            // is either not received or received with a future getsure_date.
            bool show_zt = p.Get("show_zt").ToBool();
            if (show_zt)
            {
                sb_sql.AppendLine(@"
--在途
INSERT INTO #temp_stock(style_id,stock_nums)
SELECT b.style_id,SUM(a.nums) AS zt_nums
FROM dbo.view_stock_transport AS a 
LEFT JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
INNER JOIN " + table_name + @" AS t1 ON a.depot_id = t1.id
WHERE 1 = 1 " + (type_name == "按款号" ? @"AND b.id = @clothing_id" 
    : (type_name == "按款色" ? @"AND b.style_id = @style_id AND b.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND b.style_id = @style_id" : @"AND b.style_id = @style_id"))) + @"
AND a.sure_date <= GETDATE()
AND (a.get_sure = 0 OR a.getsure_date > GETDATE())
GROUP BY b.style_id");
            }
            // The three aggregate updates use LEFT JOIN with ISNULL, so a style with no stock or
            // sales gets 0 instead of NULL. Colors and sizes are joined into comma lists with FOR
            // XML PATH and STUFF, which removes the leading comma, so codes 01 and 02 become
            // "01,02" in showorder order. In "按款号" mode the color list is limited to @color_id and
            // the size list to @size_id. The arrival date is the earliest sure_date of formtype 5
            // rows, and st_dh_date_day counts the days from then to today. Seats come only from
            // the depot whose depotid equals the literal in the query.
            sb_sql.AppendLine(@"
--库存
UPDATE a SET a.stock_nums = ISNULL(b.stock_nums, 0)
FROM #temp AS a
LEFT JOIN (
    SELECT style_id,SUM(stock_nums) AS stock_nums
    FROM #temp_stock
    GROUP BY style_id
) AS b ON a.style_id = b.style_id

--库存
UPDATE a SET a.total_stock_nums = ISNULL(b.total_stock_nums, 0)
FROM #temp AS a
LEFT JOIN (
    SELECT style_id,SUM(total_stock_nums) AS total_stock_nums
    FROM #temp_stock_total
    GROUP BY style_id
) AS b ON a.style_id = b.style_id

--销量
UPDATE a SET a.retail_nums = ISNULL(b.retail_nums, 0)
FROM #temp AS a
LEFT JOIN (
    SELECT style_id,SUM(retail_nums) AS retail_nums
    FROM #temp_retail
    GROUP BY style_id
) AS b ON a.style_id = b.style_id

--颜色
IF OBJECT_ID('tempdb..#color' )<> 0 DROP TABLE #color;
WITH sub AS
(
	SELECT tc.colorid,colorname,tb.style_id AS style_id,tc.showorder
	FROM dbo.b_style AS ta (NOLOCK)
	LEFT JOIN dbo.b_stylesubc AS tb (NOLOCK) on ta.id=tb.style_id
	LEFT JOIN dbo.b_color AS tc (NOLOCK) on tb.color_id=tc.id
	WHERE 1 = 1 " + (type_name == "按款号" ? @"AND tb.style_id = @style_id AND tb.color_id = @color_id" 
    : (type_name == "按款色" ? @"AND tb.style_id = @style_id AND tb.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND tb.style_id = @style_id" : @"AND tb.style_id = @style_id"))) + @"
	AND tb.states = 1
)
SELECT style_id,count(a.colorid) AS color_count,
       STUFF((SELECT ','+colorid FROM sub WHERE sub.style_id=a.style_id ORDER BY sub.style_id,sub.showorder,sub.colorid FOR XML PATH('')),1,1,'') AS colorid,
       STUFF((SELECT ','+colorname FROM sub WHERE sub.style_id=a.style_id ORDER BY sub.style_id,sub.showorder,sub.colorid FOR XML PATH('')),1,1,'') AS colorname
INTO #color
FROM sub AS a 
GROUP BY style_id

UPDATE a SET a.st_color = b.colorname
FROM #temp AS a
INNER JOIN #color AS b ON b.style_id = a.style_id

--尺码
IF OBJECT_ID('tempdb..#size')<>0 DROP TABLE #size;
WITH sub AS
(
	SELECT tc.sizeid,tb.style_id AS style_id,tc.showorder
	FROM dbo.b_style AS ta (NOLOCK)
	LEFT JOIN dbo.b_stylesubs AS tb (NOLOCK) on ta.id=tb.style_id
	LEFT JOIN dbo.b_size AS tc (NOLOCK) on tb.size_id=tc.id
	WHERE 1 = 1 " + (type_name == "按款号" ? @"AND tb.style_id = @style_id AND tb.size_id = @size_id" 
    : (type_name == "按款色" ? @"AND tb.style_id = @style_id" 
    : (type_name == "按款式" ? @"AND tb.style_id = @style_id" : @"AND tb.style_id = @style_id"))) + @"
	AND tb.states = 1
)
SELECT style_id,count(a.sizeid) AS size_count,
       STUFF((SELECT ','+sizeid FROM sub WHERE sub.style_id=a.style_id ORDER BY sub.style_id,sub.showorder,sub.sizeid FOR XML PATH('')),1,1,'') AS sizeid
INTO #size
FROM sub AS a 
GROUP BY style_id

UPDATE a SET a.st_size = b.sizeid
FROM #temp AS a
INNER JOIN #size AS b ON b.style_id = a.style_id

--上市日期
UPDATE a SET a.st_dh_date = CONVERT(VARCHAR(10),b.st_dh_date,120),a.st_dh_date_day = CONVERT(VARCHAR(10),DATEDIFF(DAY,b.st_dh_date,GETDATE()),120)
FROM #temp AS a
INNER JOIN (
	SELECT b.style_id,MIN(a.sure_date) AS st_dh_date
	FROM dbo.b_stock_total AS a
	INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
	WHERE a.formtype = 5   --IN (0,4,5,6,7,8,9,12,13,15,20)
	 " + (type_name == "按款号" ? @"AND b.id = @clothing_id" 
    : (type_name == "按款色" ? @"AND b.style_id = @style_id AND b.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND b.style_id = @style_id" : @"AND b.style_id = @style_id"))) + @"
	GROUP BY b.style_id
) AS b ON a.style_id = b.style_id

--仓位货架
IF OBJECT_ID('tempdb..#temp_seat') <> 0 DROP TABLE #temp_seat;
SELECT c1.style_id,s1.seatid,s2.seatid AS defseatid
INTO #temp_seat
FROM dbo.view_depot_clothing_seat AS c1
LEFT JOIN dbo.b_seat AS s1 ON c1.seat_id = s1.id
LEFT JOIN dbo.b_seat AS s2 ON c1.defseat_id = s2.id
WHERE EXISTS(SELECT TOP 1 1 FROM dbo.b_depot AS t1 WHERE t1.depotid = '1001' AND c1.depot_id = t1.id)
AND c1.style_id = @style_id
GROUP BY c1.style_id,s1.seatid,s2.seatid;

UPDATE a SET a.seatid = ISNULL(b.seatid,'')
FROM #temp AS a
LEFT JOIN (
    SELECT a.style_id,MAX(a.defseatid) AS defseatid,
           STUFF((SELECT ',' + seatid FROM #temp_seat AS t1 WHERE t1.style_id = a.style_id for xml path('')),1,1,'') AS seatid
    FROM #temp_seat as a 
    GROUP BY a.style_id
) b ON b.style_id = a.style_id

--品牌
UPDATE a SET a.brand_name = b.name
FROM #temp AS a
INNER JOIN dbo.b_looksub AS b ON a.brand_id = b.id");

            // power_indepot_nums adds the first and last confirmed inbound dates, the days since
            // the first one, and the inbound and returned quantities. Each inner query yields one
            // aggregate row labelled @style_id so it can join back to #temp. lj_indepot_znums is
            // inbound minus returns, treating NULL as 0, so 100 in and 20 returned gives 80.
            if (power_indepot_nums)
            {
                sb_sql.AppendLine(@"

--首采, 未采
UPDATE a SET a.first_date = CONVERT(VARCHAR(10),b.first_date,120), a.last_date = CONVERT(VARCHAR(10),b.last_date,120), a.indpt_date = DATEDIFF(DAY, b.first_date, GETDATE()),a.indepot_nums = b.indepot_nums
FROM #temp AS a
INNER JOIN(
    SELECT TOP 1 @style_id AS style_id, MIN(t1.sure_date) AS first_date, MAX(t1.sure_date) AS last_date,SUM(t2.nums) AS indepot_nums
    FROM dbo.u_indepot AS t1
    INNER JOIN dbo.u_indepotsub AS t2 ON t1.id = t2.code
    INNER JOIN dbo.b_clothing AS t3 ON t2.clothing_id = t3.id
    WHERE t1.sure = 1
    " + (type_name == "按款号" ? @"AND t3.id = @clothing_id" 
    : (type_name == "按款色" ? @"AND t3.style_id = @style_id AND t3.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND t3.style_id = @style_id" : @"AND t3.style_id = @style_id"))) + @"
) AS b ON a.style_id = b.style_id

--退厂
UPDATE a SET a.outindent_nums = b.outindent_nums
FROM #temp AS a
INNER JOIN(
    SELECT TOP 1 @style_id AS style_id,SUM(t2.nums) AS outindent_nums
    FROM dbo.u_outdepot AS t1
    INNER JOIN dbo.u_outdepotsub AS t2 ON t1.id = t2.code
    INNER JOIN dbo.b_clothing AS t3 ON t2.clothing_id = t3.id
    WHERE t1.sure = 1
    " + (type_name == "按款号" ? @"AND t3.id = @clothing_id" 
    : (type_name == "按款色" ? @"AND t3.style_id = @style_id AND t3.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND t3.style_id = @style_id" : @"AND t3.style_id = @style_id"))) + @"
) AS b ON a.style_id = b.style_id

--累计进货数量
UPDATE a SET a.lj_indepot_znums = ISNULL(a.indepot_nums,0) - ISNULL(a.outindent_nums,0) FROM #temp AS a");
            }
            // power_supp repeats the same purchasing updates and also fills the supplier code and
            // name. If both flags are set, the purchasing columns are computed twice from the same
            // data.
            if (power_supp)
            {
                sb_sql.AppendLine(@"

--首采, 未采
UPDATE a SET a.first_date = CONVERT(VARCHAR(10),b.first_date,120), a.last_date = CONVERT(VARCHAR(10),b.last_date,120), a.indpt_date = DATEDIFF(DAY, b.first_date, GETDATE()),a.indepot_nums = b.indepot_nums
FROM #temp AS a
INNER JOIN(
    SELECT TOP 1 @style_id AS style_id, MIN(t1.sure_date) AS first_date, MAX(t1.sure_date) AS last_date,SUM(t2.nums) AS indepot_nums
    FROM dbo.u_indepot AS t1
    INNER JOIN dbo.u_indepotsub AS t2 ON t1.id = t2.code
    INNER JOIN dbo.b_clothing AS t3 ON t2.clothing_id = t3.id
    WHERE t1.sure = 1
    " + (type_name == "按款号" ? @"AND t3.id = @clothing_id" 
    : (type_name == "按款色" ? @"AND t3.style_id = @style_id AND t3.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND t3.style_id = @style_id" : @"AND t3.style_id = @style_id"))) + @"
) AS b ON a.style_id = b.style_id

--退厂
UPDATE a SET a.outindent_nums = b.outindent_nums
FROM #temp AS a
INNER JOIN(
    SELECT TOP 1 @style_id AS style_id,SUM(t2.nums) AS outindent_nums
    FROM dbo.u_outdepot AS t1
    INNER JOIN dbo.u_outdepotsub AS t2 ON t1.id = t2.code
    INNER JOIN dbo.b_clothing AS t3 ON t2.clothing_id = t3.id
    WHERE t1.sure = 1
    " + (type_name == "按款号" ? @"AND t3.id = @clothing_id" 
    : (type_name == "按款色" ? @"AND t3.style_id = @style_id AND t3.color_id = @color_id" 
    : (type_name == "按款式" ? @"AND t3.style_id = @style_id" : @"AND t3.style_id = @style_id"))) + @"
) AS b ON a.style_id = b.style_id

--累计进货数量
UPDATE a SET a.lj_indepot_znums = ISNULL(a.indepot_nums,0) - ISNULL(a.outindent_nums,0) FROM #temp AS a

--供应商
UPDATE a SET a.supplierid = b.supplierid, a.supplier_name = b.s_name
FROM #temp AS a
INNER JOIN dbo.b_supplier AS b ON a.supplier_id = b.id");
            }
            // Only the first row of #temp is returned as the result set, and the temp tables
            // listed after it are dropped in the same batch.
            sb_sql.AppendLine(@"SELECT TOP 1 * FROM #temp");
            sb_sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
IF OBJECT_ID('tempdb..#color' )<> 0 DROP TABLE #color;
IF OBJECT_ID('tempdb..#size')<>0 DROP TABLE #size;
IF OBJECT_ID('tempdb..#temp_seat') <> 0 DROP TABLE #temp_seat;");

            // The bound parameters match the filters type_name placed in the SQL. Only "按款号" binds
            // clothing_id and size_id, "按款色" adds color_id, and an empty or unknown type_name
            // binds the same values as "按款式".
            if (type_name == "按款号")
            {
                return db.QueryItem(sb_sql.ToString(), new
                {
                    depot_id = p.Depot_Id,
                    clothing_id = obj_param.GetString("clothing_id"),
                    style_id = obj_param.GetString("style_id"),
                    color_id = obj_param.GetString("color_id"),
                    size_id = obj_param.GetString("size_id")
                });
            }
            else if (type_name == "按款色")
            {
                return db.QueryItem(sb_sql.ToString(), new
                {
                    depot_id = p.Depot_Id,
                    style_id = obj_param.GetString("style_id"),
                    color_id = obj_param.GetString("color_id")
                });
            }
            else if (type_name == "按款式")
            {
                return db.QueryItem(sb_sql.ToString(), new
                {
                    depot_id = p.Depot_Id,
                    style_id = obj_param.GetString("style_id")
                });
            }
            else
            {
                return db.QueryItem(sb_sql.ToString(), new
                {
                    depot_id = p.Depot_Id,
                    style_id = obj_param.GetString("style_id")
                });
            }
        }

        /// <summary>
        /// 获取款式资
        /// </summary>
        public DbPageTable GetStyleInfoStockDataThroughbyOneDiem(DbBase db, string style_id, DbPageTable pt, DbObject obj_params, CloudParamEntity p)
        {
            // Resolves the permission table suffix exactly as GetStyleInfoMain does. Here employee
            // mode still reads the permission table and is not narrowed to the current depot.
            bool byemp = p.Get("byemp").ToBool();
            string strUserId = "";

            if (byemp)
            {
                p.UserId = p.UserInfo.GetString("employeid");
                strUserId = "emp_" + p.UserId;
            }
            else
            {
                p.UserId = p.UserInfo.GetString("userid");
                strUserId = p.UserId;
            }

            // #dpt holds the permitted depot ids and filters both the zero seed rows and the stock
            // rows below.
            var sbSql = new SqlBuilderEntity(db);
            ////权限表
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + @".dbo.power_dpt" + strUserId + @" WHERE access = 1;");


            //是否排除零库存数据
            bool chk_zero = p.Get("chk_zero").ToBool();
            ////临时表
            sbSql.Sql.AppendLine(@"IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
	depot_id BIGINT,
	color_id BIGINT,
	size_id BIGINT,
	k_num INT
)");
            // When zero stock is kept, #temp_data is seeded with a 0 row for every permitted depot
            // crossed with every color/size of the style, so 3 depots and 4 SKUs give 12 rows that
            // still appear without stock.
            if (!chk_zero)
            {
                sbSql.Sql.AppendLine(@"
INSERT INTO #temp_data(depot_id,color_id,size_id,k_num)
SELECT a.id AS depot_id,c.color_id,c.size_id,0 AS k_num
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
            }

            // Real stock rows are appended, and the final GROUP BY adds them to the 0 seeds,
            // giving one row per depot/color/size. HAVING drops combinations whose stock nets to
            // zero. orderby is a ROW_NUMBER cast to VARCHAR and then added to 999, which converts
            // back to a number, so row 1 becomes 1000. Rows are ordered by depot code, color code,
            // size showorder and size code.
            sbSql.Sql.AppendLine(@"
INSERT INTO #temp_data(depot_id,color_id,size_id,k_num)
SELECT a.depot_id,b.color_id,b.size_id,SUM(a.k_num) AS k_num
FROM dbo.b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE 1 = 1
AND EXISTS(SELECT TOP 1 1 FROM #dpt t1 WHERE a.depot_id = t1.id)
AND b.style_id = @style_id
GROUP BY a.depot_id,b.color_id,b.size_id
HAVING SUM(a.k_num) != 0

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
           SUM(ISNULL(a.k_num,0)) AS k_num
    FROM #temp_data AS a
    INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
    INNER JOIN dbo.b_color AS c ON a.color_id = c.id
    INNER JOIN dbo.b_size AS d ON a.size_id = d.id
    GROUP BY a.depot_id,a.color_id,a.size_id,d.showorder
) AS a");

            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
IF OBJECT_ID('tempdb..#temp_re_seven') <> 0 DROP TABLE #temp_re_seven
IF OBJECT_ID('tempdb..#temp_re_lj') <> 0 DROP TABLE #temp_re_lj");
            // Execute runs the whole batch, leaving the detail rows in the generated table named
            // by TableName.
            sbSql.Execute(new
            {
                depot_id = p.Depot_Id,
                style_id = style_id
            });
            string table_name = sbSql.TableName;

            // The summary totals k_num across depots per color/size and uses MAX(orderby) as the
            // paging key, so each summary row sorts by its last detail row.
            StringBuilder SB_COUNT = new StringBuilder();
            SB_COUNT.AppendLine(@"
SELECT MAX(orderby) AS orderby,color_id,size_id,SUM(a.k_num) AS k_num
FROM " + table_name + @" AS a
GROUP BY color_id,size_id");

            // In exclude-zero mode, rows whose k_num is 0 or NULL are deleted before paging so
            // they never count toward the page.
            if (chk_zero)
            {
                db.Execute(@"DELETE a FROM " + table_name + @" AS a WHERE ISNULL(a.k_num, 0) = 0");
            }

            // The page query runs against the summary with orderby as key, and its page of rows is
            // later read back through pt.MainTempTable.
            pt.Sql = SB_COUNT.ToString();
            pt.PrimaryKey = "orderby";
            db.PageExecTempTable(pt, new { });
            //begin step1
            StringBuilder SB_QUERY = new StringBuilder();

            // Joining the detail table to the paged summary on color and size keeps only the depot
            // rows of the current page, each carrying its color/size total as sum_k_num.
            SB_QUERY.AppendLine(@"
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
    sum_k_num INT
)

INSERT INTO #temp_data(orderby,depot_id,color_id,size_id,depotid,depot_name,colorid,color_name,
					   sizeid,size_name,k_num,sum_k_num)
SELECT a.orderby,a.depot_id,a.color_id,a.size_id,a.depotid,a.depot_name,a.colorid,a.color_name,
       a.sizeid,a.size_name,a.k_num,b.k_num AS sum_k_num
FROM " + table_name + @" AS a
INNER JOIN " + pt.MainTempTable + @" AS b ON a.color_id = b.color_id AND a.size_id = b.size_id

SELECT orderby,depot_id,color_id,size_id,depotid,depot_name,colorid,color_name,sizeid,size_name,k_num,sum_k_num
FROM #temp_data
ORDER BY orderby");
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data");
            // arr holds the detail rows of the current page in orderby order, and arr2 holds the
            // paged summary rows.
            DbArray arr = db.Query(SB_QUERY.ToString());
            DbArray arr2 = db.Query("SELECT * FROM " + pt.MainTempTable);

            DbArray arr_data = new DbArray();
            // For each summary row, the matching detail rows are selected and passed through a
            // JSON round trip to turn them into a DbArray. Header fields come from the first
            // match, and data keeps all of them. For example, color 01 size M with depot A at 3
            // and depot B at 5 gives sum_k_num 8 and two data rows.
            foreach (var item in arr2)
            {
                DbArray arr1 = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(arr.Where(x => x.GetString("color_id") == item.GetString("color_id") && x.GetString("size_id") == item.GetString("size_id")).ToArray()));
                // Summary rows with no matching detail rows are left out of the result.
                if (arr1.Count > 0)
                {
                    DbObject obj = new DbObject();
                    obj.Add("colorid", arr1[0]["colorid"].ToString());
                    obj.Add("color_name", arr1[0]["color_name"].ToString());
                    obj.Add("sizeid", arr1[0]["sizeid"].ToString());
                    obj.Add("sum_k_num", arr1[0]["sum_k_num"].ToString());
                    obj.Add("data", arr1);
                    arr_data.Add(obj);
                }
            }
            // pt.Data is replaced by the nested rows, while pt keeps the paging state set by
            // PageExecTempTable.
            pt.Data = arr_data;
            return pt;
        }
    }
}

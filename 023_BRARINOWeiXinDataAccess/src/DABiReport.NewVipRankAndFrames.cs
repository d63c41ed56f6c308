/*
 * Builds and runs SQL Server batches through SqlBuilderEntity. Each batch writes its result into a
 * table named by the @@temptable placeholder, and that table's name is read back from TableName
 * after Execute. Public_QueryNewVipRetailRankPage chains these batches: an optional clothing
 * exclusion list, then depot and style scope tables, then a member snapshot, and finally one large
 * ranking batch grouped by area, province or depot. The other methods read b_looksub and s_report
 * rows. execFields, execReport and execChart run SQL text stored in an s_report row after swapping
 * in caller-supplied table names, and GetReportFramePageData pages any table by name.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Linq;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DABiReport
    {
        /// <summary>
        /// 会员纳新指标
        /// </summary>
        /// <returns></returns>
        public string Public_QueryNewVipRetailRankPage(DbBase db, DbPageTable pt, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, string image_url, CloudParamEntity p)
        {
            string filter_date_type = p.Get("filter_date_type").Value;
            // The rank limit comes from P1001301 and is spliced into every SELECT TOP below. A
            // value of 0 (for example when the parameter is unset) becomes 100, so the ranking
            // keeps 100 groups; any other value, negative included, is used as it stands.
            int rank_int = obj_params.GetInt32("P1001301");
            if (rank_int == 0)
            {
                rank_int = 100;
            }
            // When P1001303 is true, the clothing of styles with st_wl = 1 is collected into its
            // own table. That table is then excluded through sbCustom; when the flag is false,
            // sbCustom stays empty and adds nothing after "WHERE 1 = 1".
            bool isportable = obj_params.GetBoolean("P1001303");
            StringBuilder sbCustom = new StringBuilder();
            SqlBuilderEntity db1 = new SqlBuilderEntity(db);
            if (isportable)
            {
                db1.AppendLine(@"
SELECT t1.id
INTO @@temptable
FROM dbo.b_clothing AS t1
INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
WHERE ISNULL(t2.st_wl,0) = 1;");
                db1.Execute(new { });
                string clothTable = db1.TableName;

                // The alias b here must be the retail detail row (u_retailsub). sbCustom is only
                // spliced into the detail INSERT into #temp_main, where b has that meaning.
                sbCustom.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM " + clothTable + " AS t1 WHERE b.clothing_id = t1.id)");
            }
            StringBuilder builder_dpt = new StringBuilder();
            SqlBuilderEntity db2 = new SqlBuilderEntity(db);
            // Depot scope comes either from the caller's table (isdpt) or from the per-user
            // power_dpt table filtered to access = 1. Either way builder_dpt joins on a.depot_id,
            // so every query it is spliced into must give the alias a to a row set that has a
            // depot_id column.
            if (isdpt)
            {
                builder_dpt.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
            }
            else
            {
                //仓库权限
                db2.AppendLine("SELECT id INTO @@temptable FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + @" WHERE access = 1;");
                db2.Execute(new { });
                temp_dpt = db2.TableName;

                builder_dpt.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
            }

            StringBuilder builder_sty = new StringBuilder();
            SqlBuilderEntity sql_dy1 = new SqlBuilderEntity(db);
            // Style scope works the same way: clothing rows whose style is in the caller's style
            // table, or in the user's power_sty table with access = 1. builder_sty joins on c.id,
            // so it only fits queries where c is b_clothing, such as the #temp_brand query.
            if (issty)
            {
                sql_dy1.AppendLine(@"
SELECT a.id AS clothing_id,c.j_cost AS sty_j_cost
INTO @@temptable
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN " + temp_style + @" AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id;");
                sql_dy1.Execute(new { });
            }
            else
            {
                sql_dy1.AppendLine(@"
SELECT a.id AS clothing_id,c.j_cost AS sty_j_cost
INTO @@temptable
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN (
    SELECT k1.id
    FROM " + p.PowerDb_name + ".dbo.power_sty" + p.UserInfo.GetString("userid") + @" AS k1
    WHERE k1.access = 1
) AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id;");
                sql_dy1.Execute(new { });
            }
            string clothTable2 = sql_dy1.TableName;
            builder_sty.AppendLine("INNER JOIN " + clothTable2 + " AS cloth ON c.id = cloth.clothing_id");


            // Snapshot of active members (states = 1) with their depot and user type. The
            // registration time falls back to cr_date when registtime is NULL, and rows are kept
            // up to the end date. The 10-character day text is compared with the end-date string;
            // on the end day itself it is a prefix of that string, so it sorts before it and the
            // row stays included.
            SqlBuilderEntity db5 = new SqlBuilderEntity(db, p);
            db5.AppendLine(@"
--会员统计
SELECT a.depot_id,
       a.vipcode,
       a.id AS vipuser_id,
	   a.cr_date,
	   ISNULL(a.registtime, a.cr_date) AS registtime,
	   a.st_usertype
INTO @@temptable
FROM dbo.view_vip_user AS a
" + builder_dpt.ToString() + @"
WHERE a.states = 1 
AND CONVERT(VARCHAR(10), ISNULL(a.registtime, a.cr_date), 120) <= @enddate;");
            // begdate and enddate take the first 10 characters of each filter value and append a
            // start-of-day or end-of-day time. A value shorter than 10 characters makes Substring
            // throw before any SQL runs.
            db5.Execute(new
            {
                user_id = p.User_Id,
                begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
            });
            string vip_tabl = db5.TableName;

            string st_area = "";
            string st_province = "";
            // All of the ranking SQL goes into this one builder and runs in a single Execute at
            // the end. That is why st_area and st_province can still be filled in C# below: they
            // are bound only as parameters at execution.
            SqlBuilderEntity sql_query5 = new SqlBuilderEntity(db, p);
            // #temp_vip_ex holds each member id classed as either new or reactivated old member.
            // The outer GROUP BY ensures that an id appearing under both types is listed once.
            sql_query5.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_vip_ex')<>0 DROP TABLE #temp_vip_ex
SELECT a.vipuser_id
INTO #temp_vip_ex
FROM (
	SELECT aa.vipuser_id
	FROM (
		SELECT vipuser_id FROM " + vip_tabl + @" WHERE st_usertype = '新会员' GROUP BY vipuser_id
		UNION ALL
		SELECT vipuser_id FROM " + vip_tabl + @" WHERE st_usertype = '老会员激活' GROUP BY vipuser_id
	) AS aa
	GROUP BY aa.vipuser_id
) AS a");
            // Only this report menu name builds the ranking and the final SELECT INTO @@temptable.
            // With any other name, the batch only builds #temp_vip_ex and runs the cleanup.
            if (p.Get("filter_report_menu_name").Value == "会员纳新指标")
            {
                // #temp lists confirmed receipts (sure > 0) in the date window that belong to the
                // members above. When P1001343 is set, the EXISTS also requires a detail line with
                // non-zero fcalcsums. #temp_brand lists the clothing of brands linked to the user,
                // narrowed by the style scope join.
                sql_query5.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp
FROM dbo.u_retail AS a (NOLOCK)
" + builder_dpt.ToString() + @"
INNER JOIN #temp_vip_ex AS vip_ex ON a.vipuser_id = vip_ex.vipuser_id
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
AND ISNULL(a.vipuser_id, '0') != '0'
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
        " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
		GROUP BY b.code,b.fcalcsums
	) AS aa
	WHERE aa.code = a.id
)

--品牌权限
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
SELECT c.id AS clothing_id 
INTO #temp_brand
FROM dbo.plat_user_brand AS a
INNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id
INNER JOIN dbo.b_clothing AS c ON b.id = c.style_id
" + builder_sty.ToString() + @"
WHERE [user_id] = @user_id;");

                // #temp_main holds two kinds of rows. Per-depot member-count rows fill only
                // vip_nums_new_and_oldact; sale-detail rows fill the quantity and amount columns.
                // Neither insert fills mb_sums, so the rate CASE below sees a sum of 0, both rates
                // come out '0.00%', and the final UPDATEs turn them into NULL.
                sql_query5.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	st_area VARCHAR(100),
	st_province VARCHAR(100),
    vipuser_id VARCHAR(100),
	depot_id VARCHAR(100),
	depotid VARCHAR(100),
	depot_name VARCHAR(200),
	mb_sums NUMERIC(18, 6),
	vip_count INT,
	nums INT,
	spsums NUMERIC(18, 6),
	fcalcsums NUMERIC(18, 6),
    vip_nums_new_and_oldact INT
);");

                // @calc_enddate keeps @enddate when it is already past. Otherwise it uses the end
                // date's day with the current clock time, so counting stops at now. The first
                // INSERT counts, per depot, distinct new members created in the window plus
                // reactivated members registered in it; COUNT DISTINCT counts a member found under
                // both types at one depot once. The second INSERT adds one row per sold line
                // within brand, depot and optional filters, with spsums = nums * s_price (for
                // example 3 * 50 = 150).
                sql_query5.AppendLine(@"
DECLARE @calc_enddate DATETIME
SET @calc_enddate = CASE WHEN @enddate < GETDATE() THEN @enddate ELSE CONVERT(VARCHAR(10), @enddate, 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END

INSERT INTO #temp_main(st_area, st_province, depot_id, vip_nums_new_and_oldact)
SELECT bb.st_area,bb.st_province,aa.depot_id,COUNT(DISTINCT CASE WHEN ISNULL(aa.vipuser_id, '0') != '0' THEN aa.vipuser_id ELSE NULL END) AS vip_nums_new_and_oldact
FROM (
	SELECT depot_id,vipuser_id FROM " + vip_tabl + @" WHERE st_usertype = '新会员' AND cr_date >= @begdate AND cr_date <= @calc_enddate GROUP BY depot_id,vipuser_id
	UNION ALL
	SELECT depot_id,vipuser_id FROM " + vip_tabl + @" WHERE st_usertype = '老会员激活' AND registtime >= @begdate AND registtime <= @calc_enddate GROUP BY depot_id,vipuser_id
) AS aa
INNER JOIN dbo.b_depot AS bb ON aa.depot_id = bb.id
GROUP BY bb.st_area,bb.st_province,aa.depot_id

INSERT INTO #temp_main(st_area, st_province, vipuser_id, depot_id, depotid, depot_name, nums, spsums, fcalcsums)
SELECT c.st_area,c.st_province,tb.vipuser_id,a.depot_id,c.depotid,c.s_name AS depot_name,b.nums,b.nums * b.s_price AS spsums,b.fcalcsums
FROM #temp AS tb
INNER JOIN dbo.u_retail AS a ON tb.id = a.id
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
INNER JOIN dbo.b_depot AS c ON c.id = a.depot_id
" + builder_dpt.ToString() + @"
WHERE 1 = 1 " + sbCustom.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @";");


                // Area ranking. The top rank_int areas are ordered by fcalcsums, then quantity,
                // then area name. Each rate is FLOOR(ratio * 10000) / 100 with a percent sign: for
                // example, 1234.5 over 10000 is 0.123450, which becomes 1234.5, floors to 1234 and
                // shows as '12.34%'. The MERGE fills cumulative active members per area and
                // inserts areas outside the top rows with only st_area and vip_lj_nums, so the
                // result can hold more than rank_int rows. vip_count is then replaced by a sum of
                // per-depot distinct counts, so a member who bought at two depots of one area
                // counts twice. depot_count counts active in-scope depots of each listed area.
                if (p.Get("filter_group").Value == "店铺地区")
                {
                    sql_query5.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + rank_int + @"
       ISNULL(a.st_area, '') AS st_area,
       CAST(NULL AS INT) AS depot_count,
       CAST(NULL AS INT) AS vip_lj_nums,
       SUM(vip_nums_new_and_oldact) AS vip_nums_new_and_oldact,
       COUNT(DISTINCT a.vipuser_id) AS vip_count,
       SUM(ISNULL(a.nums,0)) AS znums,
       SUM(ISNULL(a.spsums,0)) AS spsums,
       SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
GROUP BY ISNULL(a.st_area, '')
ORDER BY SUM(ISNULL(a.fcalcsums,0)) DESC,SUM(ISNULL(a.nums,0)) DESC,ISNULL(a.st_area, '');

MERGE INTO #temp_merge AS aa
USING
(
	SELECT t1.st_area,SUM(t1.vip_lj_nums) AS vip_lj_nums
	FROM (
		SELECT ISNULL(b.st_area, '') AS st_area,COUNT(DISTINCT a.id) AS vip_lj_nums
		FROM vip_user AS a
		INNER JOIN b_depot AS b ON a.depot_id = b.id
        " + builder_dpt.ToString() + @"
        WHERE 1 = 1 AND a.states = 1
		GROUP BY ISNULL(b.st_area, '')
	) AS t1
	GROUP BY t1.st_area
) AS bb ON aa.st_area =  bb.st_area
WHEN MATCHED THEN UPDATE SET aa.vip_lj_nums = bb.vip_lj_nums
WHEN NOT MATCHED THEN INSERT(st_area,vip_lj_nums)
VALUES(bb.st_area,bb.vip_lj_nums);

UPDATE a SET a.vip_count = b.vip_count
FROM #temp_merge AS a
INNER JOIN (
	SELECT aa.st_area,SUM(aa.vip_count) AS vip_count
	FROM (
		SELECT ISNULL(a.st_area, '') AS st_area,a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count
		FROM #temp_main AS a
        INNER JOIN b_depot AS b ON a.depot_id = b.id
        GROUP BY ISNULL(a.st_area, ''),a.depot_id
	) AS aa
	GROUP BY aa.st_area
) AS b ON a.st_area = b.st_area;

UPDATE a SET a.depot_count = b.depot_count
FROM #temp_merge AS a
INNER JOIN (
    SELECT ISNULL(a.st_area, '') AS st_area,COUNT(DISTINCT a.depot_id) AS depot_count
    FROM (SELECT aa.id AS depot_id,aa.st_area FROM b_depot AS aa WHERE aa.states = 1) AS a
    " + builder_dpt.ToString() + @"
    WHERE EXISTS(SELECT TOP 1 1 FROM #temp_merge AS t1 WHERE t1.st_area = ISNULL(a.st_area, ''))
    GROUP BY ISNULL(a.st_area, '')
) AS b ON a.st_area = b.st_area;");
                    // Sort order stored on the page table for this area grouping. It ranks by the
                    // same leading keys as the TOP query, then falls back to counts and the area
                    // name.
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,depot_count DESC,vip_lj_nums DESC,vip_count DESC,vip_nums_new_and_oldact DESC,st_area";
                }
                // Province drill-down within one area. st_area is taken from the filter_data entry
                // whose filter_group is the area group; the data value is turned into JSON and
                // back to read it as a DbObject. With no such entry, st_area stays "" and only
                // rows whose area is NULL or empty match @st_area. The steps after that mirror the
                // area branch, with every query also restricted to @st_area.
                if (p.Get("filter_group").Value == "店铺省份")
                {
                    DbArray filter_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject fdInfo in filter_data)
                    {
                        if (fdInfo.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(fdInfo.GetValue("data"))).GetString("st_area") ?? "";
                        }
                    }
                    sql_query5.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + rank_int + @"
       ISNULL(a.st_province, '') AS st_province,
       CAST(NULL AS INT) AS depot_count,
       CAST(NULL AS INT) AS vip_lj_nums,
       SUM(a.vip_nums_new_and_oldact) AS vip_nums_new_and_oldact,
       CAST(0 AS INT) AS vip_count,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
INNER JOIN b_depot AS b ON a.depot_id = b.id
WHERE ISNULL(a.st_area, '') = @st_area
GROUP BY ISNULL(a.st_province, '')
ORDER BY SUM(ISNULL(a.fcalcsums,0)) DESC,SUM(ISNULL(a.nums,0)) DESC,ISNULL(a.st_province, '');

MERGE INTO #temp_merge AS aa
USING
(
	SELECT t1.st_province,SUM(t1.vip_lj_nums) AS vip_lj_nums
	FROM (
		SELECT ISNULL(b.st_province, '') AS st_province,COUNT(DISTINCT a.id) AS vip_lj_nums
		FROM vip_user AS a
		INNER JOIN b_depot AS b ON a.depot_id = b.id
        " + builder_dpt.ToString() + @"
        WHERE ISNULL(b.st_area, '') = @st_area AND a.states = 1
		GROUP BY ISNULL(b.st_province, '')
	) AS t1
	GROUP BY t1.st_province
) AS bb ON aa.st_province =  bb.st_province
WHEN MATCHED THEN UPDATE SET aa.vip_lj_nums = bb.vip_lj_nums
WHEN NOT MATCHED THEN INSERT(st_province,vip_lj_nums)
VALUES(bb.st_province,bb.vip_lj_nums);

UPDATE a SET a.vip_count = b.vip_count
FROM #temp_merge AS a
INNER JOIN (
	SELECT aa.st_province,SUM(aa.vip_count) AS vip_count
	FROM (
		SELECT ISNULL(b.st_province, '') AS st_province,a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count
		FROM #temp_main AS a
        INNER JOIN b_depot AS b ON a.depot_id = b.id
        WHERE ISNULL(b.st_area, '') = @st_area
        GROUP BY ISNULL(b.st_province, ''),a.depot_id
	) AS aa
	GROUP BY aa.st_province
) AS b ON a.st_province = b.st_province;

UPDATE a SET a.depot_count = b.depot_count
FROM #temp_merge AS a
INNER JOIN (
    SELECT ISNULL(a.st_province, '') AS st_province,COUNT(DISTINCT a.depot_id) AS depot_count
    FROM (SELECT aa.id AS depot_id,aa.st_area,aa.st_province FROM b_depot AS aa WHERE aa.states = 1) AS a
    " + builder_dpt.ToString() + @"
    WHERE EXISTS(SELECT TOP 1 1 FROM #temp_merge AS t1 WHERE t1.st_province = ISNULL(a.st_province, ''))
    AND ISNULL(a.st_area, '') = @st_area
    GROUP BY ISNULL(a.st_province, '')
) AS b ON a.st_province = b.st_province;");
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,depot_count DESC,vip_lj_nums DESC,vip_count DESC,vip_nums_new_and_oldact DESC,st_province";
                }
                // Depot ranking within one area and province, both read from filter_data; if an
                // entry repeats, the last one wins. depot_id is cast to VARCHAR(50), and the MERGE
                // matches vip_user depots on it, inserting unranked depots with their code and
                // name. There is no depot_count step here, so the sort key below leaves it out.
                if (p.Get("filter_group").Value == "店铺")
                {
                    DbArray filter_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                    foreach (DbObject fdInfo in filter_data)
                    {
                        if (fdInfo.GetString("filter_group") == "店铺地区")
                        {
                            st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(fdInfo.GetValue("data"))).GetString("st_area") ?? "";
                        }
                        if (fdInfo.GetString("filter_group") == "店铺省份")
                        {
                            st_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(fdInfo.GetValue("data"))).GetString("st_province") ?? "";
                        }
                    }
                    sql_query5.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge
SELECT TOP " + rank_int + @"
       CAST(a.depot_id AS VARCHAR(50)) AS depot_id,
       MAX(a.depotid) AS depotid,
       MAX(a.depot_name) AS depot_name,
       CAST(NULL AS INT) AS vip_lj_nums,
       SUM(a.vip_nums_new_and_oldact) AS vip_nums_new_and_oldact,
       COUNT(DISTINCT a.vipuser_id) AS vip_count,
       SUM(ISNULL(a.nums,0)) AS znums,SUM(ISNULL(a.spsums,0)) AS spsums,SUM(ISNULL(a.fcalcsums,0)) AS fcalcsums,
	   SUM(a.mb_sums) AS mb_sums,
       CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.spsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
	   CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(ISNULL(a.fcalcsums,0)) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
INTO #temp_merge
FROM #temp_main AS a
WHERE ISNULL(a.st_area, '') = @st_area AND ISNULL(a.st_province, '') = @st_province
GROUP BY a.depot_id
ORDER BY SUM(ISNULL(a.fcalcsums,0)) DESC,SUM(ISNULL(a.nums,0)) DESC,MAX(a.depotid);

MERGE INTO #temp_merge AS aa
USING
(
	SELECT t1.depot_id,MAX(t1.depotid) AS depotid,MAX(t1.depot_name) AS depot_name,SUM(t1.vip_lj_nums) AS vip_lj_nums
	FROM (
		SELECT a.depot_id,MAX(b.depotid) AS depotid,MAX(b.s_name) AS depot_name,COUNT(DISTINCT a.id) AS vip_lj_nums
		FROM vip_user AS a
		INNER JOIN b_depot AS b ON a.depot_id = b.id
        " + builder_dpt.ToString() + @"
        WHERE ISNULL(b.st_area, '') = @st_area AND ISNULL(b.st_province, '') = @st_province
		GROUP BY a.depot_id
	) AS t1
	GROUP BY t1.depot_id
) AS bb ON aa.depot_id =  bb.depot_id
WHEN MATCHED THEN UPDATE SET aa.vip_lj_nums = bb.vip_lj_nums
WHEN NOT MATCHED THEN INSERT(depot_id,depotid,depot_name,vip_lj_nums)
VALUES(bb.depot_id,bb.depotid,bb.depot_name,bb.vip_lj_nums);");
                    pt.PrimaryKey = "fcalcsums DESC,znums DESC,vip_lj_nums DESC,vip_count DESC,vip_nums_new_and_oldact DESC,depotid";
                }

                // A rate that truncates to zero is shown as NULL rather than '0.00%'. This covers
                // a missing target and also a tiny ratio: for example, 0.00009 becomes 0.9, floors
                // to 0 and shows '0.00%', which is then set to NULL.
                sql_query5.AppendLine(@"
UPDATE a SET a.mb_reach_js_rate = NULL FROM #temp_merge AS a WHERE a.mb_reach_js_rate = '0.00%';
UPDATE a SET a.mb_reach_sx_rate = NULL FROM #temp_merge AS a WHERE a.mb_reach_sx_rate = '0.00%';");
                // Copies the finished ranking into the batch's result table, whose name this
                // method returns.
                sql_query5.AppendLine(@"
SELECT *
INTO @@temptable
FROM #temp_merge AS a;");
            }
            // Drops the local temp tables so that a later batch on the same connection can
            // recreate them. Each DROP is guarded by OBJECT_ID, so a table that was never created
            // in this run is simply skipped.
            sql_query5.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt;
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth;
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp;
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand;
IF OBJECT_ID('tempdb..#temp_main') <> 0 DROP TABLE #temp_main;
IF OBJECT_ID('tempdb..#temp_merge') <> 0 DROP TABLE #temp_merge;");
            // Binds the parameters used throughout the batch. begdate and enddate are built
            // exactly as in the member snapshot, and st_area and st_province hold "" unless a
            // drill-down branch set them.
            sql_query5.Execute(new
            {
                user_id = p.User_Id,
                st_area = st_area,
                st_province = st_province,
                begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
            });

            // The returned name can be passed to GetReportFramePageData, which pages every row of
            // the named table.
            return sql_query5.TableName;
        }

        /// <summary>
        /// 查询品牌
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbArray GetLookSubInfo(DbBase db, string code, string user_id)
        {
            // Active b_looksub rows for the given code, limited to brands linked to user_id in
            // plat_user_brand and ordered by showorder, then lookid.
            StringBuilder sbr = new StringBuilder();
            //品牌
            sbr.AppendLine(@"
SELECT a.id,a.name
FROM dbo.b_looksub AS a
INNER JOIN dbo.plat_user_brand AS b ON b.user_id = @user_id AND a.id = b.brand_id
WHERE a.states = 1 AND a.code = @code
ORDER BY a.showorder,a.lookid");

            return db.Query(sbr.ToString(), new
            {
                code = code,
                user_id = user_id
            });
        }

        /// <summary>
        /// Same lookup as the overload above, without the plat_user_brand join, so every active row
        /// of the code is returned.
        /// </summary>
        public DbArray GetLookSubInfo(DbBase db, string code)
        {
            StringBuilder sbr = new StringBuilder();
            //品牌
            sbr.AppendLine(@"
SELECT a.id,a.name
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = @code
ORDER BY a.showorder,a.lookid");

            return db.Query(sbr.ToString(), new
            {
                code = code,
            });
        }

        /// <summary>
        /// 获取报表SQL配置信息
        /// </summary>
        /// <returns></returns>
        public DbObject getSql(DbFactory db, string id)
        {
            // Loads one s_report row by id. Its sql_fields, sql_query and sel_* columns drive
            // execFields, execReport and execChart.
            return db.QueryItem("select * from s_report where id = @id", new
            {
                id = id
            });
        }

        /// <summary>
        /// 计算报表字段
        /// </summary>
        public void execFields(DbReport db, DbObject rpt, DbObject param, CloudParamEntity p, string tablefields, string summaryFields)
        {
            // The two CREATE TABLE statements come first in the same batch, so the stored
            // sql_fields text can insert into the field and summary tables whose names the caller
            // chose.
            SqlBuilderEntity sql1 = new SqlBuilderEntity(db, p);
            sql1.AppendLine("create table " + tablefields + "(field_name varchar(100),field_label varchar(200),field_width int);");
            sql1.AppendLine("create table " + summaryFields + "(field_name varchar(100),field_type varchar(200));");

            string createSql = rpt.GetString("sql_fields");
            // Only the exact spellings @@TABLEFIELDS and @@tablefields are replaced; any other
            // casing stays in the SQL as literal text. The summary placeholder is replaced only in
            // lower case.
            createSql = createSql.Replace("@@TABLEFIELDS", tablefields);
            createSql = createSql.Replace("@@tablefields", tablefields);
            createSql = createSql.Replace("@@summaryfields", summaryFields);
            sql1.AppendLine(createSql);
            sql1.Execute(param);
        }

        /// <summary>
        /// 执行报表
        /// </summary>
        public string execReport(DbReport db, DbObject rpt, DbObject param, CloudParamEntity p, string tablefields)
        {
            // For each sel_* flag that is true on the report row, the matching AddPower method is
            // called on the builder before the stored query text is appended.
            SqlBuilderEntity query = new SqlBuilderEntity(db, p);
            if (rpt.GetBoolean("sel_supp"))
                query.AddPowerSupplier(p);
            if (rpt.GetBoolean("sel_jms"))
                query.AddPowerMerchant(p);
            if (rpt.GetBoolean("sel_sty"))
                query.AddPowerStyle(p);
            if (rpt.GetBoolean("sel_setdpt"))
                query.AddPowerSetdpt(p);
            if (rpt.GetBoolean("sel_getdpt"))
                query.AddPowerGetdpt(p);
            if (rpt.GetBoolean("sel_dpt"))
                query.AddPowerDepot(p);
            if (rpt.GetBoolean("sel_cstmer"))
                query.AddPowerCstmer(p);
            // Uses the same two placeholder spellings as execFields, so the stored query can read
            // the field table when the caller passes the name it gave to execFields.
            string queryStr = rpt.GetString("sql_query").Replace("@@TABLEFIELDS", tablefields);
            queryStr = queryStr.Replace("@@tablefields", tablefields);
            query.Sql.AppendLine(queryStr);
            query.Execute(param);
            // Returns the name of the table the stored query wrote into via the builder.
            return query.TableName;
        }

        /// <summary>
        /// 获取报表分页
        /// </summary>
        public DbPageTable GetReportFramePageData(DbBase db, DbPageTable pt, string temp, DbObject param, CloudParamEntity p)
        {
            // Wraps the named table in SELECT *. Paging and sort settings come from whatever the
            // caller already set on pt, such as PrimaryKey in the ranking method, and the call
            // passes an empty parameter object.
            StringBuilder sql1 = new StringBuilder();
            sql1.AppendLine("SELECT * FROM " + temp + " AS a");
            pt.Sql = sql1.ToString();
            return db.PageQuery(pt, new
            {
            });
        }

        /// <summary>
        /// 执行图表
        /// </summary>
        public string execChart(DbReport db, DbObject rpt, DbObject param, CloudParamEntity p, string tablefields)
        {
            // Runs the same steps as execReport, in the same order: permission flags, placeholder
            // replacement, then execution of the stored sql_query.
            SqlBuilderEntity query = new SqlBuilderEntity(db, p);
            if (rpt.GetBoolean("sel_supp"))
                query.AddPowerSupplier(p);
            if (rpt.GetBoolean("sel_jms"))
                query.AddPowerMerchant(p);
            if (rpt.GetBoolean("sel_sty"))
                query.AddPowerStyle(p);
            if (rpt.GetBoolean("sel_setdpt"))
                query.AddPowerSetdpt(p);
            if (rpt.GetBoolean("sel_getdpt"))
                query.AddPowerGetdpt(p);
            if (rpt.GetBoolean("sel_dpt"))
                query.AddPowerDepot(p);
            if (rpt.GetBoolean("sel_cstmer"))
                query.AddPowerCstmer(p);
            string queryStr = rpt.GetString("sql_query").Replace("@@TABLEFIELDS", tablefields);
            queryStr = queryStr.Replace("@@tablefields", tablefields);
            query.Sql.AppendLine(queryStr);
            query.Execute(param);

            return query.TableName;
        }

    }
}

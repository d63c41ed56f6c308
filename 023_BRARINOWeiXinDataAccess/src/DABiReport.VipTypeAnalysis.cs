/*
 * Builds and runs T-SQL batches for two member (VIP) retail reports: one counts distinct members
 * per member type, the other totals member sales into a single row with cost and gross margin.
 * Each method appends statements to one SqlBuilderEntity in a fixed order: depot and style scope
 * temp tables, then the filtered receipt headers in #temp_re, then the aggregates, then drops of
 * the temp tables. The batch runs once with parameters bound from an anonymous object. Join
 * fragments held in StringBuilders are spliced into later SQL, so the temp tables they reference
 * must be created earlier in the same batch.
 */
using System.Text;
using Cloud.Public;

namespace BRARINO.WeiXin.DataAccess
{
	[ApiAttr("BI报表-配货业务-业务处理")]
	public partial class DABiReport
	{
		/// <summary>
		/// BI报表-门店业务分析-会员类型概况
		/// </summary>
		public DbArray GetVipTypeInfo(DbBase db, string temp_dpt, string temp_style, bool isdpt, bool issty,DbObject obj_params, CloudParamEntity p)
		{
			// The period type picks how far the comparison dates @hb_begdate and @hb_enddate are
			// shifted back further down.
			string z_filter_date_type = p.Get("filter_date_type").Value;
			DbObject org_user = db.QueryItem(
@"SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id"
, new { user_id = p.User_Id });

			// Statements are appended in execution order, and the whole text runs as one batch, so
			// temp tables created near the top are visible to every later statement.
			var sql_tab = new Cloud.Public.Entity.SqlBuilderEntity(db,p);
			var sql_dpt_joins = new System.Text.StringBuilder();
			var sql_sty_joins = new System.Text.StringBuilder();
			int row_num = obj_params.GetInt32("P1001301");
			if (row_num == 0)
			{
				row_num = 100;
			}
			// When P1001303 is true, this fragment excludes retail lines whose clothing belongs to
			// a style with st_wl = 1. It refers to alias b, so it only fits a query where b is the
			// retail detail row.
			bool is_wl = obj_params.GetBoolean("P1001303");
			System.Text.StringBuilder sqlwhere_wl = new StringBuilder();
			if (is_wl)
			{
				sqlwhere_wl.AppendLine(
@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
			}

			// The depot scope comes either from the caller's temp_dpt source or from the user's
			// per-user power_dpt table in the PowerDb database, filtered to access = 1. Both
			// routes fill #dpt, and the join fragment expects alias a to be a row that carries
			// depot_id.
			if (isdpt)
			{
				sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM " + temp_dpt + "");
				sql_dpt_joins.AppendLine(@"INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
			}
			else
			{
				sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
				sql_dpt_joins.AppendLine(@"INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
			}

			// The style scope is built the same way. #temp_cloth maps each clothing id in scope to
			// its style's j_cost, and the join fragment expects alias b to carry clothing_id.
			if (issty)
			{
				sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
SELECT id INTO #sty FROM " + temp_style);
				sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,c.j_cost AS sty_j_cost
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id");
				sql_sty_joins.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
			}
			else
			{
				sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
				sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,c.j_cost AS sty_j_cost
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id");
				sql_sty_joins.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
			}



			DbObject obj_filter = p.Get("filter_data").AsDbObject;
            var temp_area = "";
            var temp_province = "";
            var temp_depot = "";
			// filter_group names the drill-down level, and filter_data is a JSON array of the
			// levels above it. Values read from that array are bound as @through_area,
			// @through_province and @through_depot, and #through keeps only the depots that match
			// them. A level missing from the array leaves its variable as "", so only depots whose
			// column equals an empty string match.
			if (p.Get("filter_group").Value == "店铺省份")
            {
                var temp_filter_array = Cloud.Public.JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                foreach (var item in temp_filter_array)
                {
                    // At the province level only the area entry is read, so #through filters on
                    // st_area alone.
                    if (item.GetString("filter_group") == "店铺地区")
                    {
                        // The data value is serialized to JSON and parsed back into a DbObject so
                        // that st_area can be read with GetString.
                        temp_area = Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_area");
                    }
                }
                sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = @through_area");
                sql_dpt_joins.AppendLine(
@"INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            // At the depot level both area and province must match. If the array holds two entries
            // for the same group, the later one overwrites the earlier.
            if (p.Get("filter_group").Value == "店铺")
            {
                var temp_filter_array = Cloud.Public.JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                foreach (var item in temp_filter_array)
                {
                    if (item.GetString("filter_group") == "店铺地区")
                    {
                        temp_area = Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_area");
                    }
                    if (item.GetString("filter_group") == "店铺省份")
                    {
                        temp_province = Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_province");
                    }
                }
                sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = @through_area AND a.st_province = @through_province");
                sql_dpt_joins.AppendLine(
@"INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            // The detail level narrows #through to one depot id, which must also match the chosen
            // area and province.
            if (p.Get("filter_group").Value == "明细")
            {
                var temp_filter_array = Cloud.Public.JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                foreach (var item in temp_filter_array)
                {
                    if (item.GetString("filter_group") == "店铺地区")
                    {
                        temp_area = Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_area");
                    }
                    if (item.GetString("filter_group") == "店铺省份")
                    {
                        temp_province = Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson(item.GetValue("data"))).GetString("st_province");
                    }
                    if (item.GetString("filter_group") == "店铺")
                    {
                        temp_depot = Cloud.Public.JsonHelper.JsonToDbObject(Cloud.Public.JsonHelper.ModelToJson(item.GetValue("data"))).GetString("depot_id");
                    }
                }
                sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through
SELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = @through_area AND a.st_province = @through_province AND a.id = @through_depot");
                sql_dpt_joins.AppendLine(
@"INNER JOIN #through AS th ON a.depot_id = th.id");
            }

			// @tb_* is the same range one year earlier. When the end date is not yet past, the
			// year-ago end keeps the current time of day, so a partial day is compared with the
			// same partial day. For example, if the end is today at 23:59:59 and it is now 14:30,
			// @tb_enddate is last year's date at 14:30:00.
			sql_tab.AppendLine(@"DECLARE @tb_begdate DATETIME,@tb_enddate DATETIME,@hb_begdate DATETIME,@hb_enddate DATETIME
SELECT @tb_begdate = DATEADD(YEAR,-1,@begdate),
	   @tb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            // For the named periods the comparison range steps back one week, one month, three
            // months or one year. Any other type steps back by the length of the range itself. For
            // example, 8–14 March gives DATEDIFF = 6, a shift of -7 days, and a comparison range
            // of 1–7 March.
            if (z_filter_date_type == "本周")
            {
                sql_tab.AppendLine(@"
SELECT @hb_begdate = DATEADD(WEEK,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(WEEK,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(WEEK,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (z_filter_date_type == "本月")
            {
                sql_tab.AppendLine(@"
SELECT @hb_begdate = DATEADD(MONTH,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(MONTH,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(MONTH,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (z_filter_date_type == "本季")
            {
                sql_tab.AppendLine(@"
SELECT @hb_begdate = DATEADD(MONTH,-3,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(MONTH,-3,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(MONTH,-3,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (z_filter_date_type == "本年")
            {
                sql_tab.AppendLine(@"
SELECT @hb_begdate = DATEADD(YEAR,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else
            {
                sql_tab.AppendLine(@"
SELECT @hb_begdate = DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@begdate),
       @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
			// @calc_enddate caps the end at the current time when the range reaches today.
			// #temp_re keeps confirmed receipts (sure > 0) in scoped depots and turns a vipuser_id
			// of '0' or NULL into NULL. The EXISTS clause requires at least one detail line, and
			// with P1001343 that line must have a nonzero fcalcsums. The final query counts
			// distinct members per depot and type, then sums across depots, so a member who bought
			// at two depots counts twice. Receipts with no member drop out at the vip_user join.
			// Sorting by LEN(code) first places code 2 before code 10.
			sql_tab.AppendLine(@"
DECLARE @calc_enddate DATETIME
SET @calc_enddate = CASE WHEN @enddate < GETDATE() THEN @enddate ELSE CONVERT(VARCHAR(10), @enddate, 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END

IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
SELECT a.id,a.depot_id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + sql_dpt_joins.ToString() + @"
WHERE a.sure > 0
AND a.sure_date BETWEEN @begdate AND @calc_enddate
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @calc_enddate
        " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
		GROUP BY b.code,b.fcalcsums
	) AS aa
	WHERE aa.code = a.id
)

SELECT a.code,a.viptype_name,SUM(vip_count) AS vip_count
FROM (
    SELECT a.depot_id,c.code,c.name AS viptype_name,COUNT(DISTINCT a.vipuser_id) AS vip_count
    FROM #temp_re AS a
    INNER JOIN dbo.vip_user AS b ON a.vipuser_id = b.id
    INNER JOIN dbo.vip_type AS c ON b.viptype_id = c.id
    GROUP BY a.depot_id,c.code,c.name
) AS a
GROUP BY a.code,a.viptype_name
ORDER BY LEN(a.code),a.code,a.viptype_name");
			// Each drop is guarded by OBJECT_ID, so tables that this batch never created cause no
			// error.
			sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#sty') <> 0 DROP TABLE #sty
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re");
			// Only the first ten characters of each filter date are kept, so the value must begin
			// with the date part. Anything shorter makes Substring throw. The range is then padded
			// to cover the first and last days in full.
			return sql_tab.Query(
				new
				{
					user_id = p.User_Id,
					begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
					enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888",
					through_area = temp_area ?? "",
					through_province = temp_province ?? "",
					through_depot = temp_depot ?? ""
				}
			);

		}

		/// <summary>
		/// BI报表-门店业务分析-会员类型金额分析表-明细表
		/// </summary>
		public DbObject GetVipRetailSubInfo(DbBase db, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, CloudParamEntity p)
		{
			// The setup matches GetVipTypeInfo. Only the depot scope, the #temp_re columns and the
			// end date handling differ.
			var sql_tab = new Cloud.Public.Entity.SqlBuilderEntity(db, p);
			var sql_dpt_joins = new System.Text.StringBuilder();
			var sql_sty_joins = new System.Text.StringBuilder();
			int row_num = obj_params.GetInt32("P1001301");
			if (row_num == 0)
			{
				row_num = 100;
			}
			bool is_wl = obj_params.GetBoolean("P1001303");
			System.Text.StringBuilder sqlwhere_wl = new StringBuilder();
			if (is_wl)
			{
				sqlwhere_wl.AppendLine(
@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
			}

			// In employee mode the power tables are named with an emp_ prefix on the employee id,
			// and the brand filter uses system_user_id. p.UserId is reassigned on the shared
			// parameter object, so any later use of p sees the new value.
			bool is_byemp = p.Get("byemp").ToBool();
			string tb_userid = "";

			if (is_byemp)
			{
				p.UserId = p.UserInfo.GetString("employeid");
				tb_userid = "emp_" + p.UserId;
			}
			else
			{
				p.UserId = p.UserInfo.GetString("userid");
				tb_userid = p.UserId;
			}
			// Employee mode and non-day mode both scope to the single depot bound as @depot_id.
			// Day mode uses the power table rows where access = 1 and selection = 1.
			if (is_byemp)
			{
                sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @depot_id");
			}
			else
			{
				if (!p.Get("is_day_date").ToBool())
				{
					sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
SELECT id INTO #dpt FROM b_depot AS a WHERE a.id = @depot_id");
				}
				else
				{
                    sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;
SELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + tb_userid + @" WHERE access = 1 AND selection = 1;");
				}
			}
            // The depot join is added once here, because every branch above fills #dpt.
            sql_dpt_joins.AppendLine(@"INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");

			// Style scope works as in GetVipTypeInfo, except that the power table name uses
			// tb_userid, so employee mode reads the emp_ table.
			if (issty)
			{
                sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
SELECT id INTO #sty FROM " + temp_style);
				sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,c.j_cost AS sty_j_cost
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id");
				sql_sty_joins.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
			}
			else
			{
                sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
SELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + tb_userid + " WHERE access = 1;");
				sql_tab.AppendLine(
@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,c.j_cost AS sty_j_cost
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id");
				sql_sty_joins.AppendLine(@"INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
			}



			// #temp_re here uses @enddate directly, without a cap at the current time. #temp_brand
			// limits detail lines to clothing of brands assigned to @user_id. #temp receives one
			// row for member receipts and one for non-member receipts: spsums is s_price × nums,
			// sty_jcsums is style cost × nums, and re_count counts distinct receipts. #temp_group
			// always holds one row. It is updated from an ungrouped SUM over member rows, which
			// still returns one row of NULLs when there are no members, so ON 1 = 1 matches and
			// ISNULL writes zeros.
			sql_tab.AppendLine(
@"
---------------------------------------------------------------------------
/*计算数量、金额、笔数*/
---------------------------------------------------------------------------
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
CREATE TABLE #temp
(
	d_type VARCHAR(20),
	vip_count INT,
	znums INT,
	spsums NUMERIC(18,6),
	fcalcsums NUMERIC(18,6),	
	re_count INT,
	sty_jcsums NUMERIC(18,6),			--款式成本金额
)

IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
SELECT a.id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + sql_dpt_joins.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @enddate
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
WHERE [user_id] = @user_id

--更新数量和金额
INSERT INTO #temp(d_type,re_count,vip_count,znums,spsums,fcalcsums,sty_jcsums)
SELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,
       COUNT(DISTINCT a.id) AS re_count,COUNT(DISTINCT a.vipuser_id) AS vip_count,SUM(b.nums) AS znums,
       SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums,SUM(cloth.sty_j_cost * b.nums) AS sty_jcsums
FROM #temp_re AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + sql_sty_joins.ToString() + @"
WHERE 1 = 1 " + sqlwhere_wl + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)

---------------------------------------------------------------------------
/*计算数量、金额、笔数*/
---------------------------------------------------------------------------

IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
CREATE TABLE #temp_group
(
	id VARCHAR(100),
	vip_count INT,						--会员人数
	znums INT,							--销售数量
	spsums NUMERIC(18,6),				--结算金额
	fcalcsums NUMERIC(18,6),			--实销金额
	re_count INT,						--销售笔数
	sty_jcsums NUMERIC(18,6),			--实销金额
)

INSERT INTO #temp_group(id)
SELECT dbo.func_id()

UPDATE main SET main.vip_count = ISNULL(b.vip_count ,0),
                main.znums = ISNULL(b.znums ,0),
		        main.spsums = ISNULL(b.spsums ,0),
		        main.fcalcsums = ISNULL(b.fcalcsums ,0),
		        main.re_count = ISNULL(b.re_count ,0),  
			    main.sty_jcsums = ISNULL(b.sty_jcsums ,0)
FROM #temp_group AS main
INNER JOIN (
	SELECT SUM(vip_count) AS vip_count,SUM(znums) AS znums,SUM(spsums) AS spsums,SUM(fcalcsums) AS fcalcsums,SUM(re_count) AS re_count,SUM(sty_jcsums) AS sty_jcsums
	FROM #temp
	WHERE d_type = '会员'
) AS b ON 1 = 1");
            // 实销 reports fcalcsums as sums, and any other value reports spsums. Gross figures
            // always use fcalcsums minus style cost. For example, fcalcsums 1000 and cost 600 give
            // gross_sums 400 and gross_rate 40. Zero fcalcsums gives a rate of 0 instead of a
            // division by zero.
            if (p.Get("filter_price").Value == "实销")
            {
                sql_tab.AppendLine(@"
SELECT vip_count,
       znums,
       fcalcsums AS sums,
	   (CASE WHEN ISNULL(fcalcsums, 0) = 0 THEN 0 ELSE (ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(fcalcsums, 0) END) * 100 AS gross_rate,
	   ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums,
	   ISNULL(sty_jcsums, 0) AS jcsums,
       re_count
FROM #temp_group AS a");
            }
            else
            {
                sql_tab.AppendLine(@"
SELECT vip_count,
       znums,
       spsums AS sums,
	   (CASE WHEN ISNULL(fcalcsums, 0) = 0 THEN 0 ELSE (ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(fcalcsums, 0) END) * 100 AS gross_rate,
	   ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums,
	   ISNULL(sty_jcsums, 0) AS jcsums,
       re_count
FROM #temp_group AS a");
            }



			// These drops clear every temp table the batch may have created, including #temp_brand
			// and #temp_group.
			sql_tab.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group");
			// QueryItem returns the single #temp_group row. @depot_id comes from the request's
			// depot_id, and @user_id drives the brand filter.
			return sql_tab.QueryItem(
				new
				{
					Depot_Id = p.Depot_Id,
					user_id = is_byemp ? p.UserInfo.GetString("system_user_id") : p.User_Id,
					depot_id = p.Get("depot_id").Value,
					begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
					enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888"
				}
			);

		}


	}
}

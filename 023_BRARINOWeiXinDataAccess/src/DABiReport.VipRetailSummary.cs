/*
 * Builds and runs one SQL Server batch that returns a single summary row of member and overall
 * retail figures for a date range. GetVipRetailInfo first loads the caller's depot and style
 * permissions, plus any region filter, into temporary tables. It then builds JOIN fragments that
 * later queries splice in against fixed aliases. From @begdate and @enddate it derives a
 * year-earlier window and a preceding comparison window, totals receipts for all three windows
 * into #temp, and folds them into one #temp_group row of counts, sums, ratios and target
 * attainment. The final SELECT chooses settlement-based or actual-sale-based columns and hides
 * cost figures unless the user's row allows them.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    [ApiAttr("BI报表-配货业务-业务处理")]
    public partial class DABiReport
    {
        /// <summary>
        /// Only user_id, begdate and enddate are passed as SQL parameters; every other filter value
        /// is written into the batch text as it is built. The order of appends matters. #dpt, #sty,
        /// #temp_cloth and #through must exist before the queries that join them. #temp_group's
        /// emp_count, st_proportion and mb_sums must be set before the rate UPDATE reads them.
        /// temp_dpt and temp_style are table names whose id column is copied, and they are used
        /// only when isdpt or issty is true.
        /// </summary>
        public DbObject GetVipRetailInfo(DbBase db, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, CloudParamEntity p)
        {
            // Chooses both the comparison window (@hb_*) and the end of the target-amount range.
            // Values other than 本周, 本月, 本季 and 本年 fall back to an equal-length preceding window
            // and a target range ending at @enddate.
            string filter_date_type = p.Get("filter_date_type").Value;
            // Read before the batch is built because its byviewcost flag decides, at build time,
            // whether the final SELECT emits gross margin and cost columns or NULL placeholders.
            DbObject u_user = db.QueryItem("SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id",
                    new { user_id = p.User_Id });

            // Collects the whole batch, which runs once in the final QueryItem call, so every
            // temporary table lives in one session and later statements can read what earlier ones
            // created.
            SqlBuilderEntity sqlStr = new SqlBuilderEntity(db, p);
            // These fragments are spliced into many queries. The depot fragment expects the joined
            // row source to be aliased a with a depot_id column. The style fragment expects retail
            // lines aliased b with a clothing_id column. Any new query that reuses them must keep
            // those aliases.
            StringBuilder s_dpt_join = new StringBuilder();
            StringBuilder s_sty_join = new StringBuilder();
            
            //归类会员的品牌权限
            int bigBrand = obj_params.GetInt32("P1001301");
            if (bigBrand == 0) bigBrand = 100;

            //ERP配货设置为按一个商品成分计算时，计算会销比、人效、坪效时成分个数要大于1
            bool isDemarcateColor = obj_params.GetBoolean("P1001303");
            // Extra WHERE text appended after "WHERE 1 = 1" in the member-count and amount
            // queries. When P1001303 is set it drops retail lines (alias b) whose style has st_wl
            // = 1; when unset it stays empty and those queries are unchanged.
            StringBuilder unionSql = new StringBuilder();
            if (isDemarcateColor)
            {
                // ISNULL turns a missing st_wl into 0, so only styles explicitly marked 1 are
                // excluded.
                unionSql.AppendLine(@"
AND NOT EXISTS(
    SELECT TOP 1 1
    FROM dbo.b_clothing AS t1
    INNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id
    WHERE ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id
)");
            }

            //管店铺权限
            if (isdpt)
            {
                // With isdpt, the caller supplies a table name whose id column becomes #dpt.
                // Otherwise #dpt is filled from the current user's power_dpt table, keeping rows
                // with access = 1. Both branches emit the same INNER JOIN, so the depot
                // restriction is applied in every case.
                sqlStr.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt')<>0 DROP TABLE #dpt
SELECT id INTO #dpt FROM "+ temp_dpt);
                // Rows whose depot is not in #dpt disappear from every query this fragment is
                // spliced into, including member totals, employee count, floor area and targets.
                s_dpt_join.AppendLine("INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id"); 
            }
            else
            {
                // The table name is built from PowerDb_name and the userid value in UserInfo, so
                // each user reads a permission table named after their own id.
                sqlStr.AppendLine("\r\nIF OBJECT_ID('tempdb.dbo.#dpt')<>0 DROP TABLE #dpt;\r\nSELECT id INTO #dpt FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                s_dpt_join.AppendLine("INNER JOIN #dpt AS dpt ON a.depot_id = dpt.id");
            }

            // 管品牌权限
            if (issty)
            {
                // #sty receives the chosen style ids. #temp_cloth then maps each clothing id under
                // those styles to its style-level j_cost, which later becomes sty_jcsums (cost
                // times quantity).
                sqlStr.AppendLine(@"
IF OBJECT_ID('tempdb..#sty')<>0 DROP TABLE #sty
SELECT id INTO #sty FROM " + temp_style);

                sqlStr.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,c.j_cost AS sty_j_cost
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id");
                // Inner-joining #temp_cloth drops retail lines for clothing outside the permitted
                // styles and supplies cloth.sty_j_cost to the current-period amount query.
                s_sty_join.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }
            else
            {
                // Same shape as the issty branch but sourced from the user's power_sty table. As a
                // result, #temp_cloth and the cloth join exist in both cases, and the amount query
                // can rely on cloth.sty_j_cost.
                sqlStr.AppendLine("\r\nIF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;\r\nSELECT id INTO #sty FROM " + p.PowerDb_name + ".dbo.power_sty" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                sqlStr.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth')<>0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,c.j_cost AS sty_j_cost
INTO #temp_cloth
FROM dbo.b_clothing AS a (NOLOCK)
INNER JOIN #sty AS b ON a.style_id = b.id
INNER JOIN dbo.b_style AS c ON a.style_id = c.id");
                
                s_sty_join.AppendLine("INNER JOIN #temp_cloth AS cloth ON b.clothing_id = cloth.clothing_id");
            }

            //传过来的区域条件，过滤掉不属于区域的店铺
            DbObject filter_data = p.Get("filter_data").AsDbObject;

            // For 店铺省份, the sibling entry whose filter_group is 店铺地区 supplies st_area, and
            // #through keeps the depots in that area. If several entries match, the last one read
            // wins.
            if (p.Get("filter_group").Value == "店铺省份")
            {
                string default_st_area = "";
                // The raw filter_data value is parsed as a JSON array of entries, each carrying
                // its own filter_group and a data object.
                DbArray filter_arr_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                foreach (DbObject obj in filter_arr_data)
                {
                    if (obj.GetString("filter_group") == "店铺地区")
                    {
                        // data is serialized back to JSON and re-parsed as an object so that
                        // st_area can be read by name.
                        default_st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_area");
                    }
                }

                // Single quotes are doubled before the value is written into the literal, so A'B
                // becomes 'A''B'. The #through join is added next to the #dpt join, so a depot
                // must pass both the permission and the region filter.
                sqlStr.AppendLine("\r\nIF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through\r\nSELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = '" + (default_st_area ?? "").Replace("'", "''") + "'");
                s_dpt_join.AppendLine("INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            // For 店铺, both the area and the province entries are collected, and #through requires
            // a depot to match both.
            if (p.Get("filter_group").Value == "店铺")
            {
                string default_st_area = "";
                string default_st_province = "";
                DbArray filter_arr_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                foreach (DbObject obj in filter_arr_data)
                {
                    if (obj.GetString("filter_group") == "店铺地区")
                    {
                        default_st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_area");
                    }
                    if (obj.GetString("filter_group") == "店铺省份")
                    {
                        default_st_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_province");
                    }
                }

                sqlStr.AppendLine("\r\nIF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through\r\nSELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = '" + (default_st_area ?? "").Replace("'", "''") + "' AND a.st_province = '" + (default_st_province ?? "").Replace("'", "''") + "'");
                s_dpt_join.AppendLine("INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            // For 明细, area, province and depot id are all collected, so #through keeps only depots
            // with that id that also lie in the given area and province.
            if (p.Get("filter_group").Value == "明细")
            {
                string default_st_area = "";
                string default_st_province = "";
                string default_depot_id = "";

                DbArray filter_arr_data = JsonHelper.JsonToDbArray(p.Get("filter_data").Value);
                foreach (DbObject obj in filter_arr_data)
                {
                    if (obj.GetString("filter_group") == "店铺地区")
                    {
                        default_st_area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_area");
                    }
                    if (obj.GetString("filter_group") == "店铺省份")
                    {
                        default_st_province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("st_province");
                    }
                    if (obj.GetString("filter_group") == "店铺")
                    {
                        default_depot_id = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson(obj.GetValue("data"))).GetString("depot_id");
                    }
                }

                sqlStr.AppendLine("\r\nIF OBJECT_ID('tempdb..#through') <> 0 DROP TABLE #through\r\nSELECT a.id INTO #through FROM dbo.b_depot AS a WHERE a.st_area = '" + (default_st_area ?? "").Replace("'", "''") + "' AND a.st_province = '" + (default_st_province ?? "").Replace("'", "''") + "' AND a.id = '" + (default_depot_id ?? "").Replace("'", "''") + "'");
                s_dpt_join.AppendLine("INNER JOIN #through AS th ON a.depot_id = th.id");
            }
            #region

            //声明时间
            sqlStr.AppendLine(@"DECLARE @tb_begdate DATETIME,@tb_enddate DATETIME,@hb_begdate DATETIME,@hb_enddate DATETIME
SELECT @tb_begdate = DATEADD(YEAR,-1,@begdate),
	   @tb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");

            #region 同比数值

            //如果var.filter_date_type等于本周
            if (filter_date_type == "本周")
            {
                // The preceding window is shifted back one week. When @enddate has not yet passed,
                // the shifted end keeps the shifted date but uses today's clock time, so both
                // windows cover the same elapsed part of the day.
                sqlStr.AppendLine(@"
SELECT @hb_begdate = DATEADD(WEEK,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(WEEK,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(WEEK,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            //如果var.filter_date_type等于本月
            else if (filter_date_type == "本月")
            {
                // Shifted back one month. DATEADD moves a day that does not exist in the earlier
                // month to that month's last day, so a range ending on the 31st compares against a
                // shorter month's final day.
                sqlStr.AppendLine(@"
SELECT @hb_begdate = DATEADD(MONTH,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(MONTH,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(MONTH,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            //如果var.filter_date_type等于本季
            else if (filter_date_type == "本季")
            {
                // Shifted back three months, which for a quarter-aligned range gives the previous
                // quarter.
                sqlStr.AppendLine(@"
SELECT @hb_begdate = DATEADD(MONTH,-3,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(MONTH,-3,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(MONTH,-3,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            //如果var.filter_date_type等于本年
            else if (filter_date_type == "本年")
            {
                // For 本年 the preceding window equals the year-earlier window, so the tb and hb
                // figures come out the same.
                sqlStr.AppendLine(@"
SELECT @hb_begdate = DATEADD(YEAR,-1,@begdate),
	   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            //否则，其他情况，按环比
            //上一周期与当前周期的时间跨度按天数相等
            else
            {
                // Shifts back by the inclusive day count of the range. Example: @begdate on day 1
                // and @enddate on day 7 give DATEDIFF 6, so the shift is 7 days and the comparison
                // window is the 7 days just before day 1.
                sqlStr.AppendLine(@"
SELECT @hb_begdate = DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@begdate),
       @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }

            #endregion

            // @calc_enddate caps the current window at the present moment when @enddate is still
            // ahead. Each period's insert into #temp fills only its own columns and leaves the
            // others NULL; later SUMs fold the rows together. The receipt tables keep confirmed
            // receipts (sure > 0) and turn empty or '0' member ids into NULL, so those receipts
            // count as 非会员. vip_count counts distinct members per depot and then sums, so one
            // member buying at two depots counts twice. Non-numeric st_proportion counts as 0, and
            // #temp_group holds one row.
            sqlStr.AppendLine(@"
DECLARE @calc_enddate DATETIME
SET @calc_enddate = CASE WHEN @enddate < GETDATE() THEN @enddate ELSE CONVERT(VARCHAR(10), @enddate, 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END

---------------------------------------------------------------------------
/*计算数量、金额、笔数*/
---------------------------------------------------------------------------

IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
CREATE TABLE #temp
(
	d_type VARCHAR(100),

	vip_lj_nums INT,

	vip_count INT,
	tb_vip_count INT,
	hb_vip_count INT,

	znums INT,
	tb_znums INT,
	hb_znums INT,
	
	xpsums NUMERIC(18,6),
	tb_xpsums NUMERIC(18,6),
	hb_xpsums NUMERIC(18,6),
	
	spsums NUMERIC(18,6),
	tb_spsums NUMERIC(18,6),
	hb_spsums NUMERIC(18,6),
	
	fcalcsums NUMERIC(18,6),	
	tb_fcalcsums NUMERIC(18,6),
	hb_fcalcsums NUMERIC(18,6),
	
	re_count INT,
	tb_re_count INT,
	hb_re_count INT,

	sty_jcsums NUMERIC(18,6),
)

--会员统计
IF OBJECT_ID('tempdb..#temp_vip')<>0 DROP TABLE #temp_vip
SELECT a.depot_id,
       a.vipcode,
       a.id AS vipuser_id,
	   CONVERT(VARCHAR(10), A.cr_date, 120) AS cr_date,
	   CONVERT(VARCHAR(10), ISNULL(A.registtime,a.cr_date), 120) AS registtime,
	   a.st_usertype
INTO #temp_vip
FROM dbo.view_vip_user AS a
" + s_dpt_join.ToString() + @"
WHERE a.states = 1 
AND CONVERT(VARCHAR(10), ISNULL(a.registtime, a.cr_date), 120) <= @calc_enddate;

--会员总数
INSERT INTO #temp(d_type,vip_lj_nums)
SELECT '会员' AS d_type,COUNT(*) AS vip_lj_nums FROM #temp_vip AS a

IF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re
SELECT a.id,a.depot_id,CASE WHEN ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp_re
FROM dbo.u_retail AS a (NOLOCK)
" + s_dpt_join.ToString() + @"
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

IF OBJECT_ID('tempdb..#temp_tb')<>0 DROP TABLE #temp_tb
SELECT a.id,a.depot_id,CASE WHEN ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp_tb
FROM dbo.u_retail AS a (NOLOCK)
" + s_dpt_join.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @tb_begdate AND @tb_enddate
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @tb_begdate AND @tb_enddate
        " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
		GROUP BY b.code,b.fcalcsums
	) AS aa
	WHERE aa.code = a.id
)

IF OBJECT_ID('tempdb..#temp_hb')<>0 DROP TABLE #temp_hb
SELECT a.id,a.depot_id,CASE WHEN ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id
INTO #temp_hb
FROM dbo.u_retail AS a (NOLOCK)
" + s_dpt_join.ToString() + @"
WHERE a.sure > 0 AND a.sure_date BETWEEN @hb_begdate AND @hb_enddate
AND EXISTS(
	SELECT aa.code,aa.fcalcsums
	FROM (
		SELECT b.code,b.fcalcsums
		FROM dbo.u_retail AS a (NOLOCK)
		INNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code
		WHERE a.sure > 0 AND a.sure_date BETWEEN @hb_begdate AND @hb_enddate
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

INSERT INTO #temp(d_type,vip_count)
SELECT '会员' AS d_type,SUM(vip_count) AS vip_count
FROM (
	SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS vip_count
	FROM #temp_re AS a (NOLOCK)
    INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
    INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
    " + s_sty_join.ToString() + @"
    WHERE 1 = 1 " + unionSql.ToString() + @"
    " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
    GROUP BY a.depot_id
) AS aa

INSERT INTO #temp(d_type,tb_vip_count)
SELECT '会员' AS d_type,SUM(tb_vip_count) AS tb_vip_count
FROM (
	SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS tb_vip_count
	FROM #temp_tb AS a (NOLOCK)
    INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
    INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
    " + s_sty_join.ToString() + @"
    WHERE 1 = 1 " + unionSql.ToString() + @"
    " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
    GROUP BY a.depot_id
) AS aa

INSERT INTO #temp(d_type,hb_vip_count)
SELECT '会员' AS d_type,SUM(hb_vip_count) AS hb_vip_count
FROM (
	SELECT a.depot_id,COUNT(DISTINCT a.vipuser_id) AS hb_vip_count
	FROM #temp_hb AS a (NOLOCK)
    INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
    INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
    " + s_sty_join.ToString() + @"
    WHERE 1 = 1 " + unionSql.ToString() + @"
    " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
    GROUP BY a.depot_id
) AS aa

--更新数量和金额
INSERT INTO #temp(d_type,re_count,znums,xpsums,spsums,fcalcsums,sty_jcsums)
SELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.id) AS re_count,
       SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums,
	   SUM(cloth.sty_j_cost * b.nums) AS sty_jcsums
FROM #temp_re AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + s_sty_join.ToString() + @"
WHERE 1 = 1 " + unionSql.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)

--更新数量和金额---同比
INSERT INTO #temp(d_type,tb_re_count,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)
SELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.id) AS re_count,
	   SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_tb AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + s_sty_join.ToString() + @"
WHERE 1 = 1 " + unionSql.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)

--更新数量和金额---环比
INSERT INTO #temp(d_type,hb_re_count,hb_znums,hb_xpsums,hb_spsums,hb_fcalcsums)
SELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.id) AS re_count,
       SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums
FROM #temp_hb AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id
" + s_sty_join.ToString() + @"
WHERE 1 = 1 " + unionSql.ToString() + @"
" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + @"
GROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)

---------------------------------------------------------------------------
/*计算数量、金额、笔数*/
---------------------------------------------------------------------------

IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group
CREATE TABLE #temp_group
(
	id VARCHAR(100),

    vip_lj_nums INT,					--会员总人数

    vip_count INT,						--会员消费人数
	tb_vip_count_rate NUMERIC(18,6),	--会员消费人数同比
	hb_vip_count_rate NUMERIC(18,6),	--会员消费人数环比

	znums INT,							--销售数量
	tb_nums_rate NUMERIC(18,6),			--数量同比
	hb_nums_rate NUMERIC(18,6),			--数量环比
	
	spsums NUMERIC(18,6),				--结算金额
	fcalcsums NUMERIC(18,6),			--实销金额

    tb_spsums NUMERIC(18,6),			--同比-结算金额
	tb_fcalcsums NUMERIC(18,6),			--同比-实销金额
    hb_spsums NUMERIC(18,6),			--环比-结算金额
	hb_fcalcsums NUMERIC(18,6),			--环比-实销金额

	mb_sums NUMERIC(18,6),				--目标金额
	mb_reach_js_rate NUMERIC(18,6),		--目标达成(结算金额)
	mb_reach_sx_rate NUMERIC(18,6),		--目标达成(实销金额)
	tb_sums_js_rate NUMERIC(18,6),		--结算金额同比
	hb_sums_js_rate NUMERIC(18,6),		--结算金额环比
	tb_sums_sx_rate NUMERIC(18,6),		--实销金额同比
	hb_sums_sx_rate NUMERIC(18,6),		--实销金额环比
	
	re_count INT,						--销售笔数
	re_avg_js_dis NUMERIC(18,6),		--平均折扣(结算金额)
	re_avg_sx_dis NUMERIC(18,6),		--平均折扣(实销金额)
	re_unit_js_price NUMERIC(18,6),		--件单价(结算金额)
	re_unit_sx_price NUMERIC(18,6),		--件单价(实销金额)
	re_guest_js_price NUMERIC(18,6),	--客单价(结算金额)
	re_guest_sx_price NUMERIC(18,6),	--客单价(实销金额)
	
	re_relat_rate NUMERIC(18,6),		--连带率
	re_vip_js_rate NUMERIC(18,6),		--会销比(结算金额)
	re_vip_sx_rate NUMERIC(18,6),		--会销比(实销金额)
	re_people_js_rate NUMERIC(18,6),	--人效(结算金额)
	re_people_sx_rate NUMERIC(18,6),	--人效(实销金额)
	re_level_js_rate NUMERIC(18,6),		--坪效(结算金额)
	re_level_sx_rate NUMERIC(18,6),		--坪效(实销金额)
	
	emp_count INT,						--营业员个数
	st_proportion NUMERIC(18,6),        --店铺面积

	sty_jcsums NUMERIC(18,6),			--实销金额
)

INSERT INTO #temp_group(id)
SELECT dbo.func_id()

--营业员个数
UPDATE a SET a.emp_count = b.st_buss_empcount
FROM #temp_group AS a
INNER JOIN (
    SELECT SUM(a.st_buss_empcount) AS st_buss_empcount
    FROM (
        SELECT aa.id AS depot_id,ISNULL(aa.st_buss_empcount, 0) AS st_buss_empcount
        FROM dbo.b_depot AS aa
    ) AS a
    " + s_dpt_join.ToString() + @"
) AS b ON 1 = 1

--店铺面积
UPDATE t1 SET t1.st_proportion = t2.st_proportion
FROM #temp_group AS t1
INNER JOIN (
    SELECT SUM(CASE WHEN ISNUMERIC(st_proportion) = 1 THEN a.st_proportion ELSE 0 END) AS st_proportion
    FROM (
	    SELECT a.id AS depot_id,SUM(CASE WHEN ISNUMERIC(st_proportion) = 0 THEN 0 ELSE CAST(st_proportion AS NUMERIC(18,6)) END) AS st_proportion
	    FROM dbo.b_depot AS a (NOLOCK)
        GROUP BY a.id
    ) AS a
    " + s_dpt_join.ToString() + @"
) AS t2 ON 1 = 1");

            #endregion

            #region 查询日期

            //如果是本周的目标金额
            if (filter_date_type == "本周")
            {
                //获取距本周一的天数(周日为0)
                DayOfWeek dayOfWeek = DateTime.Now.DayOfWeek; int temp = (int)dayOfWeek - 1;
                // Converts DayOfWeek (Sunday = 0) to days since Monday. Wednesday gives 3 - 1 = 2,
                // and Sunday gives -1 + 7 = 6, so the computed week always starts on Monday.
                if (temp < 0) temp += 7;
                //获取本周一日期  
                DateTime beginWeek = DateTime.Now.AddDays(-temp);
                //获取本周日日期  
                DateTime endWeek = beginWeek.AddDays(6);

                // The target range starts at @begdate but ends on the Sunday of the server's
                // current week at 23:59:59:888, independent of @enddate, so the full week's plan
                // is counted even mid-week. The depot restriction comes from the shared fragment
                // through alias a.
                sqlStr.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + s_dpt_join.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND '" + endWeek.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
) AS t2 ON 1 = 1");
            }

            //如果是本月的目标金额
            else if (filter_date_type == "本月")
            {
                //获取当前时间
                DateTime time = System.DateTime.Now;
                //获取当前月最后一天
                DateTime endWeek = new DateTime(time.Year, time.Month, DateTime.DaysInMonth(time.Year, time.Month));

                // Ends on the last day of the server's current month. DaysInMonth accounts for
                // leap years, so February ends on day 29 in a leap year.
                sqlStr.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + s_dpt_join.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND '" + endWeek.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
) AS t2 ON 1 = 1");
            }

            //如果是本季的目标金额
            else if (filter_date_type == "本季")
            {
                //获取当前时间
                DateTime time = System.DateTime.Now;
                //求出本季度的最后一个月  
                int season = ((time.Month - 1) / 3 + 1);
                // Derives the quarter from the month by integer division. Month 5 gives (4 / 3) +
                // 1 = 2 and end month 6; month 12 gives 4 and end month 12.
                int endMoonth = season * 3;
                //获取季度最后一天
                DateTime endWeek = new DateTime(time.Year, endMoonth, DateTime.DaysInMonth(time.Year, endMoonth));

                // Same target query as the other branches, ending on the last day of that
                // quarter's final month.
                sqlStr.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + s_dpt_join.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND '" + endWeek.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
) AS t2 ON 1 = 1");
            }

            //如果是本年的目标金额
            else if (filter_date_type == "本年")
            {
                //获取当前时间
                DateTime time = System.DateTime.Now;
                //获取本年最后一天
                DateTime endWeek = new DateTime(time.Year, 12, 31);

                // Ends on the last day of the current year (month 12, day 31).
                sqlStr.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + s_dpt_join.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND '" + endWeek.ToString("yyyy-MM-dd") + @"' + ' 23:59:59:888'
) AS t2 ON 1 = 1");
            }

            //其他情况的目标金额
            else
            {
                // Other filter types take targets over the report's own @begdate to @enddate
                // range, without extending to the end of a calendar period.
                sqlStr.AppendLine(@"
--目标金额,达成率
UPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)
FROM #temp_group AS t1
INNER JOIN (
	SELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums
	FROM s_depotsaleplanday AS a (NOLOCK)
    " + s_dpt_join.ToString() + @"
	WHERE sale_date BETWEEN @begdate AND @enddate
) AS t2 ON 1 = 1");
            }

            #endregion

            //更新同比、环比
            sqlStr.AppendLine(@"
--数量同比 = (本期数 / 同比数) - 1 * 100%
--数量环比 = (本期数 / 环比数) - 1 * 100%
UPDATE main SET main.vip_lj_nums = ISNULL(c.vip_lj_nums ,0),
                main.vip_count = ISNULL(c.vip_count ,0),
                main.tb_vip_count_rate = (CASE WHEN ISNULL(c.tb_vip_count,0) = 0 THEN 0 ELSE ((CAST(c.vip_count AS NUMERIC(18,6)) / c.tb_vip_count) - 1) END) * 100,
                main.hb_vip_count_rate = (CASE WHEN ISNULL(c.hb_vip_count,0) = 0 THEN 0 ELSE ((CAST(c.vip_count AS NUMERIC(18,6)) / c.hb_vip_count) - 1) END) * 100,
				main.znums = ISNULL(c.znums ,0),
				main.tb_nums_rate = (CASE WHEN ISNULL(c.tb_znums,0) = 0 THEN 0 ELSE ((CAST(c.znums AS NUMERIC(18,6)) / c.tb_znums) - 1) END) * 100,
				main.hb_nums_rate = (CASE WHEN ISNULL(c.hb_znums,0) = 0 THEN 0 ELSE ((CAST(c.znums AS NUMERIC(18,6)) / c.hb_znums) - 1) END) * 100,
				main.spsums = ISNULL(c.spsums ,0),
				main.fcalcsums = ISNULL(c.fcalcsums ,0),
				main.tb_spsums = ISNULL(c.tb_spsums ,0),
				main.tb_fcalcsums = ISNULL(c.tb_fcalcsums ,0),
				main.hb_spsums = ISNULL(c.hb_spsums ,0),
				main.hb_fcalcsums = ISNULL(c.hb_fcalcsums ,0),
				main.tb_sums_js_rate = (CASE WHEN ISNULL(c.tb_spsums,0) = 0 THEN 0 ELSE ((CAST(c.spsums AS NUMERIC(18,6)) / c.tb_spsums) - 1) END) * 100,
				main.hb_sums_js_rate = (CASE WHEN ISNULL(c.hb_spsums,0) = 0 THEN 0 ELSE ((CAST(c.spsums AS NUMERIC(18,6)) / c.hb_spsums) - 1) END) * 100,
				main.tb_sums_sx_rate = (CASE WHEN ISNULL(c.tb_fcalcsums,0) = 0 THEN 0 ELSE ((CAST(c.fcalcsums AS NUMERIC(18,6)) / c.tb_fcalcsums) - 1) END) * 100,
				main.hb_sums_sx_rate = (CASE WHEN ISNULL(c.hb_fcalcsums,0) = 0 THEN 0 ELSE ((CAST(c.fcalcsums AS NUMERIC(18,6)) / c.hb_fcalcsums) - 1) END) * 100,
				main.re_count = ISNULL(c.re_count ,0),  
				main.re_avg_js_dis = (CASE WHEN ISNULL(c.xpsums,0) = 0 THEN 0 ELSE c.spsums / c.xpsums END),
				main.re_avg_sx_dis = (CASE WHEN ISNULL(c.xpsums,0) = 0 THEN 0 ELSE c.fcalcsums / c.xpsums END),   
				main.re_unit_js_price = (CASE WHEN ISNULL(c.znums,0) = 0 THEN 0 ELSE c.spsums / c.znums END),
				main.re_unit_sx_price = (CASE WHEN ISNULL(c.znums,0) = 0 THEN 0 ELSE c.fcalcsums / c.znums END),	     
				main.re_guest_js_price = (CASE WHEN ISNULL(c.re_count,0) = 0 THEN 0 ELSE c.spsums / c.re_count END),
				main.re_guest_sx_price = (CASE WHEN ISNULL(c.re_count,0) = 0 THEN 0 ELSE c.fcalcsums / c.re_count END),
				main.re_relat_rate = (CASE WHEN ISNULL(c.re_count,0) = 0 THEN 0 ELSE (CAST(c.znums AS NUMERIC(18,6))) / c.re_count END),
				main.re_vip_js_rate = (CASE WHEN ISNULL(b.spsums,0) = 0 THEN 0 ELSE c.spsums / b.spsums END) * 100,
				main.re_vip_sx_rate = (CASE WHEN ISNULL(b.fcalcsums,0) = 0 THEN 0 ELSE c.fcalcsums / b.fcalcsums END) * 100,    
				main.re_people_js_rate = (CASE WHEN ISNULL(main.emp_count,0) = 0 THEN 0 ELSE c.spsums / main.emp_count END),
				main.re_people_sx_rate = (CASE WHEN ISNULL(main.emp_count,0) = 0 THEN 0 ELSE c.fcalcsums / main.emp_count END),
				main.re_level_js_rate = (CASE WHEN ISNULL(main.st_proportion,0) = 0 THEN 0 ELSE c.spsums / main.st_proportion END),
				main.re_level_sx_rate = (CASE WHEN ISNULL(main.st_proportion,0) = 0 THEN 0 ELSE c.fcalcsums / main.st_proportion END),
				main.mb_reach_js_rate = CAST(CAST(FLOOR((CASE WHEN ISNULL(main.mb_sums,0) = 0 THEN 0 ELSE CAST(ISNULL(c.spsums,0) / ISNULL(main.mb_sums,0) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)),
				main.mb_reach_sx_rate = CAST(CAST(FLOOR((CASE WHEN ISNULL(main.mb_sums,0) = 0 THEN 0 ELSE CAST(ISNULL(c.fcalcsums,0) / ISNULL(main.mb_sums,0) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)),
				main.sty_jcsums = ISNULL(c.sty_jcsums ,0)
FROM #temp_group AS main
INNER JOIN (
	SELECT MAX(d_type) AS d_type,SUM(znums) AS znums,SUM(tb_znums) AS tb_znums,SUM(hb_znums) AS hb_znums,
	       SUM(xpsums) AS xpsums,SUM(tb_xpsums) AS tb_xpsums,SUM(hb_xpsums) AS hb_xpsums,SUM(spsums) AS spsums,SUM(tb_spsums) AS tb_spsums,SUM(hb_spsums) AS hb_spsums,
	       SUM(fcalcsums) AS fcalcsums,SUM(tb_fcalcsums) AS tb_fcalcsums,SUM(hb_fcalcsums) AS hb_fcalcsums,SUM(re_count) AS re_count,SUM(tb_re_count) AS tb_re_count,
           SUM(hb_re_count) AS hb_re_count,SUM(sty_jcsums) AS sty_jcsums
	FROM #temp
) AS b ON 1 = 1
INNER JOIN (
	SELECT MAX(d_type) AS d_type,SUM(vip_lj_nums) AS vip_lj_nums,SUM(vip_count) AS vip_count,SUM(tb_vip_count) AS tb_vip_count,SUM(hb_vip_count) AS hb_vip_count,SUM(znums) AS znums,SUM(tb_znums) AS tb_znums,SUM(hb_znums) AS hb_znums,
	       SUM(xpsums) AS xpsums,SUM(tb_xpsums) AS tb_xpsums,SUM(hb_xpsums) AS hb_xpsums,SUM(spsums) AS spsums,SUM(tb_spsums) AS tb_spsums,SUM(hb_spsums) AS hb_spsums,
	       SUM(fcalcsums) AS fcalcsums,SUM(tb_fcalcsums) AS tb_fcalcsums,SUM(hb_fcalcsums) AS hb_fcalcsums,SUM(re_count) AS re_count,SUM(tb_re_count) AS tb_re_count,
           SUM(hb_re_count) AS hb_re_count,SUM(sty_jcsums) AS sty_jcsums
	FROM #temp
	WHERE d_type = '会员'
) AS c ON 1 = 1");

            // Before this SELECT, the UPDATE on #temp_group computes every ratio from two
            // aggregates of #temp: c sums only 会员 rows and b sums all rows, and the stored counts
            // and amounts come from c. Growth rates are (current / previous - 1) * 100, or 0 when
            // the previous value is 0 or NULL; for example, 1200 against 1000 gives 20.
            // re_vip_rate is the member amount over the overall amount, times 100. Target
            // attainment truncates to two decimals: a ratio of 0.123456 gives FLOOR(1234.56) / 100
            // = 12.34. 实销 selects the fcalcsums-based columns; any other value selects the
            // spsums-based ones.
            if (p.Get("filter_price").Value == "实销")
            {
                // When byviewcost is true, gross_sums = fcalcsums - sty_jcsums and gross_rate =
                // gross_sums / fcalcsums * 100; for example, 1000 sold at 600 cost gives 400 and
                // 40. Otherwise the same column names return NULL, so the shape of the result row
                // stays the same.
                sqlStr.AppendLine(@"
SELECT a.vip_lj_nums,
       a.vip_count,
       a.tb_vip_count_rate,
       a.hb_vip_count_rate,
	   znums,
       fcalcsums AS sums,
       tb_fcalcsums AS tb_sums,
       hb_fcalcsums AS hb_sums,
    " + (u_user.GetBoolean("byviewcost") ? "(CASE WHEN ISNULL(fcalcsums, 0) = 0 THEN 0 ELSE (ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(fcalcsums, 0) END) * 100 AS gross_rate" : "null gross_rate") + @" ,
    " + (u_user.GetBoolean("byviewcost") ? "ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums" : "null gross_sums") + @" ,
    " + (u_user.GetBoolean("byviewcost") ? "ISNULL(sty_jcsums, 0) AS jcsums" : "null jcsums") + @" ,
       tb_nums_rate,
       hb_nums_rate,
       mb_sums,
       mb_reach_sx_rate AS mb_reach_rate,
       tb_sums_sx_rate AS tb_sums_rate,
       hb_sums_sx_rate AS hb_sums_rate,
       re_count,
       re_avg_sx_dis AS re_avg_dis,
       re_unit_sx_price AS re_unit_price,
       re_guest_sx_price AS re_guest_price,
       re_relat_rate,
       re_vip_sx_rate AS re_vip_rate,
       re_people_sx_rate AS re_people_rate,
       re_level_sx_rate AS re_level_rate,
       emp_count,
       st_proportion
FROM #temp_group AS a");
            }
            else
            {
                // Settlement-amount variant with the same column layout, using spsums, the _js_
                // rate columns, and gross figures based on spsums.
                sqlStr.AppendLine(@"
SELECT a.vip_lj_nums,
       a.vip_count,
       a.tb_vip_count_rate,
       a.hb_vip_count_rate,
	   znums,
       spsums AS sums,
       tb_spsums AS tb_sums,
       hb_spsums AS hb_sums,
    " + (u_user.GetBoolean("byviewcost") ? "(CASE WHEN ISNULL(spsums, 0) = 0 THEN 0 ELSE (ISNULL(spsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(spsums, 0) END) * 100 AS gross_rate" : "null gross_rate") + @" ,
    " + (u_user.GetBoolean("byviewcost") ? "ISNULL(spsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums" : "null gross_sums") + @" ,
    " + (u_user.GetBoolean("byviewcost") ? "ISNULL(sty_jcsums, 0) AS jcsums" : "null jcsums") + @" ,
       tb_nums_rate,
       hb_nums_rate,
       mb_sums,
       mb_reach_js_rate AS mb_reach_rate,
       tb_sums_js_rate AS tb_sums_rate,
       hb_sums_js_rate AS hb_sums_rate,
       re_count,
       re_avg_js_dis AS re_avg_dis,
       re_unit_js_price AS re_unit_price,
       re_guest_js_price AS re_guest_price,
       re_relat_rate,
       re_vip_js_rate AS re_vip_rate,
       re_people_js_rate AS re_people_rate,
       re_level_js_rate AS re_level_rate,
       emp_count,
       st_proportion
FROM #temp_group AS a");
            }

            // These drops run after the final SELECT, so the returned row is already produced and
            // is unaffected by them.
            sqlStr.AppendLine(@"
IF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt
IF OBJECT_ID('tempdb..#sty') <> 0 DROP TABLE #sty
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
IF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re
IF OBJECT_ID('tempdb..#temp_tb') <> 0 DROP TABLE #temp_tb
IF OBJECT_ID('tempdb..#temp_hb') <> 0 DROP TABLE #temp_hb
IF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand
IF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group");

            // Substring(0, 10) keeps the date part of each filter value, so both values must be at
            // least 10 characters long or Substring throws ArgumentOutOfRangeException. begdate
            // becomes midnight and enddate 23:59:59:888 of its day. user_id feeds @user_id in
            // #temp_brand, and the call returns the single row produced by the final SELECT.
            return sqlStr.QueryItem(new
            {
                user_id = p.User_Id,
                begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000",
                enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888",
            });
        }
    }
}

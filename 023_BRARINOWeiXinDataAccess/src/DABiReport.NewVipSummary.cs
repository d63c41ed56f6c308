/*
 * Builds a one-row member sales summary for one date range by running a chain of SQL batches
 * against scratch tables. It first creates a one-row group table and a sparse detail table. It
 * then works out a year-earlier (tb) window, a previous-period (hb) window and a capped current
 * end date on the server. Depot, style, brand and area filters become joinable tables or SQL
 * fragments. Member and receipt figures for the three windows are inserted as detail rows, and
 * depot headcount, floor area and targets are written to the group row. A last batch folds the
 * detail rows into the group row as counts, ratios and percentage changes, priced by fcalcsums or
 * spsums, and returns it.
 */
namespace BRARINO.WeiXin.DataAccess
{
    using Cloud.Public;
    using Cloud.Public.Entity;
    using System;
    using System.Text;

    public partial class DABiReport
    {
        /// <summary>
        /// The batches must run in this order, because each later one splices in table names
        /// produced by the earlier ones. temp_dpt and temp_style are table names pasted straight
        /// into SQL. They are only read when isdpt or issty is true; otherwise they are replaced by
        /// tables built from the user's power_dpt / power_sty tables. obj_params supplies the
        /// P1001303 and P1001343 switches. p supplies the filter values, the user id and the power
        /// database name.
        /// </summary>
        public DbObject GetNewVipRetailInfo(DbBase db, string temp_dpt, string temp_style, bool isdpt, bool issty, DbObject obj_params, CloudParamEntity p)
        {
            // The date type chooses both how far back the hb window is shifted and which period
            // end the sales target is summed to. Any value other than the four named periods falls
            // through to the equal-length previous window and to a target ending at @enddate.
            string dateType = p.Get("filter_date_type").Value;
            SqlBuilderEntity groupBuilder = new SqlBuilderEntity((DbFactory)db);
            // #temp_group is created, given a single row whose id comes from dbo.func_id(), copied
            // out with SELECT INTO @@temptable and then dropped. Later SQL reaches the copy only
            // through groupBuilder.TableName. Every later UPDATE joins it ON 1 = 1, so each update
            // writes to that one row, and the final SELECT returns it.
            groupBuilder.AppendLine("\r\nIF OBJECT_ID('tempdb..#temp_group') <> 0 DROP TABLE #temp_group\r\nCREATE TABLE #temp_group\r\n(\r\n\tid VARCHAR(100),\r\n\r\n    vip_lj_nums INT,\t\t\t\t\t--会员总人数\r\n\r\n    vip_nums_new_and_oldact INT,        --纳新会员数 = 新开会员和老会员激活\r\n    tb_vip_nums_new_and_oldact INT,     --同比纳新会员数 = 同比新开会员和同比老会员激活\r\n    hb_vip_nums_new_and_oldact INT,     --环比纳新会员数 = 环比新开会员和环比老会员激活\r\n\ttb_vip_nums_new_and_oldact_rate NUMERIC(18,6),\t--纳新会员同比\r\n\thb_vip_nums_new_and_oldact_rate NUMERIC(18,6),\t--纳新会员环比\r\n\r\n    vip_nums_new INT,                   --新开会员\r\n    tb_vip_nums_new INT,                --同比新开会员\r\n    hb_vip_nums_new INT,                --环比新开会员\r\n\ttb_vip_nums_new_rate NUMERIC(18,6),\t--新开会员同比\r\n\thb_vip_nums_new_rate NUMERIC(18,6),\t--新开会员环比\r\n\r\n    vip_nums_oldact INT,                --老会员激活\r\n    tb_vip_nums_oldact INT,             --同比老会员激活\r\n    hb_vip_nums_oldact INT,             --环比老会员激活\r\n\ttb_vip_nums_oldact_rate NUMERIC(18,6),\t--老会员激活同比\r\n\thb_vip_nums_oldact_rate NUMERIC(18,6),\t--老会员激活环比\r\n\r\n    vip_count INT,\t\t\t\t\t\t--会员消费人数\r\n\ttb_vip_count_rate NUMERIC(18,6),\t--会员消费人数同比\r\n\thb_vip_count_rate NUMERIC(18,6),\t--会员消费人数环比\r\n\tfrist_vip_count_rate NUMERIC(18,6),\t--首购转化率\r\n\r\n\tznums INT,\t\t\t\t\t\t\t--销售数量\r\n\ttb_nums_rate NUMERIC(18,6),\t\t\t--数量同比\r\n\thb_nums_rate NUMERIC(18,6),\t\t\t--数量环比\r\n\t\r\n\tspsums NUMERIC(18,6),\t\t\t\t--结算金额\r\n\tfcalcsums NUMERIC(18,6),\t\t\t--实销金额\r\n\r\n    tb_spsums NUMERIC(18,6),\t\t\t--同比-结算金额\r\n\ttb_fcalcsums NUMERIC(18,6),\t\t\t--同比-实销金额\r\n    hb_spsums NUMERIC(18,6),\t\t\t--环比-结算金额\r\n\thb_fcalcsums NUMERIC(18,6),\t\t\t--环比-实销金额\r\n\r\n\tmb_sums NUMERIC(18,6),\t\t\t\t--目标金额\r\n\tmb_reach_js_rate NUMERIC(18,6),\t\t--目标达成(结算金额)\r\n\tmb_reach_sx_rate NUMERIC(18,6),\t\t--目标达成(实销金额)\r\n\ttb_sums_js_rate NUMERIC(18,6),\t\t--结算金额同比\r\n\thb_sums_js_rate NUMERIC(18,6),\t\t--结算金额环比\r\n\ttb_sums_sx_rate NUMERIC(18,6),\t\t--实销金额同比\r\n\thb_sums_sx_rate NUMERIC(18,6),\t\t--实销金额环比\r\n\t\r\n\tre_count INT,\t\t\t\t\t\t--销售笔数\r\n\tre_avg_js_dis NUMERIC(18,6),\t\t--平均折扣(结算金额)\r\n\tre_avg_sx_dis NUMERIC(18,6),\t\t--平均折扣(实销金额)\r\n\tre_unit_js_price NUMERIC(18,6),\t\t--件单价(结算金额)\r\n\tre_unit_sx_price NUMERIC(18,6),\t\t--件单价(实销金额)\r\n\tre_guest_js_price NUMERIC(18,6),\t--客单价(结算金额)\r\n\tre_guest_sx_price NUMERIC(18,6),\t--客单价(实销金额)\r\n\t\r\n\tre_relat_rate NUMERIC(18,6),\t\t--连带率\r\n\tre_vip_js_rate NUMERIC(18,6),\t\t--会销比(结算金额)\r\n\tre_vip_sx_rate NUMERIC(18,6),\t\t--会销比(实销金额)\r\n\tre_people_js_rate NUMERIC(18,6),\t--人效(结算金额)\r\n\tre_people_sx_rate NUMERIC(18,6),\t--人效(实销金额)\r\n\tre_level_js_rate NUMERIC(18,6),\t\t--坪效(结算金额)\r\n\tre_level_sx_rate NUMERIC(18,6),\t\t--坪效(实销金额)\r\n\t\r\n\temp_count INT,\t\t\t\t\t\t--营业员个数\r\n\tst_proportion NUMERIC(18,6),        --店铺面积\r\n\r\n\tsty_jcsums NUMERIC(18,6),\t\t\t--实销金额\r\n)\r\n\r\nINSERT INTO #temp_group(id)\r\nSELECT dbo.func_id()\r\n\r\nSELECT * INTO @@temptable FROM #temp_group\r\n\r\nDROP TABLE #temp_group");
            SqlBuilderEntity detailBuilder = new SqlBuilderEntity((DbFactory)db);
            // The detail table is filled by many INSERTs. Each INSERT sets d_type plus only the
            // few columns it computes and leaves the rest NULL. The final batch adds the columns
            // up with SUM, which skips those NULLs, so the scattered rows collapse into one total
            // per column.
            detailBuilder.AppendLine("\r\nIF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp\r\nCREATE TABLE #temp\r\n(\r\n\td_type VARCHAR(100),\r\n\r\n\tvip_lj_nums INT,\r\n\r\n    vip_nums_new INT,                   --新开会员\r\n    tb_vip_nums_new INT,                --同比新开会员\r\n    hb_vip_nums_new INT,                --环比新开会员\r\n\r\n    vip_nums_oldact INT,                --老会员激活\r\n    tb_vip_nums_oldact INT,             --同比老会员激活\r\n    hb_vip_nums_oldact INT,             --环比老会员激活\r\n\r\n\tvip_count INT,\r\n\ttb_vip_count INT,\r\n\thb_vip_count INT,\r\n\r\n\tznums INT,\r\n\ttb_znums INT,\r\n\thb_znums INT,\r\n\t\r\n\txpsums NUMERIC(18,6),\r\n\ttb_xpsums NUMERIC(18,6),\r\n\thb_xpsums NUMERIC(18,6),\r\n\t\r\n\tspsums NUMERIC(18,6),\r\n\ttb_spsums NUMERIC(18,6),\r\n\thb_spsums NUMERIC(18,6),\r\n\t\r\n\tfcalcsums NUMERIC(18,6),\t\r\n\ttb_fcalcsums NUMERIC(18,6),\r\n\thb_fcalcsums NUMERIC(18,6),\r\n\t\r\n\tre_count INT,\r\n\ttb_re_count INT,\r\n\thb_re_count INT,\r\n\r\n\tsty_jcsums NUMERIC(18,6),\r\n)\r\nSELECT * INTO @@temptable FROM #temp\r\n\r\nDROP TABLE #temp");
            // Both scratch tables are materialised before anything else, because their names are
            // spliced into the text of every later statement that fills or reads them.
            groupBuilder.Execute(new { });
            string groupTable = groupBuilder.TableName;
            detailBuilder.Execute(new { });
            string detailTable = detailBuilder.TableName;
            StringBuilder dateSql = new StringBuilder();
            // The tb window is the input range moved back one year. If @enddate is still in the
            // future, the tb end keeps the shifted date but uses the current time of day. The
            // comparison then stops at the same clock time as the current period.
            dateSql.AppendLine("\r\nDECLARE @tb_begdate DATETIME,@tb_enddate DATETIME,@hb_begdate DATETIME,@hb_enddate DATETIME\r\nSELECT @tb_begdate = DATEADD(YEAR,-1,@begdate),\r\n\t   @tb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            // Each named period shifts the hb window back by one whole unit: a week, a month,
            // three months, or a year. For a year, the hb window is therefore the same as the tb
            // window.
            if (dateType == "本周")
            {
                dateSql.AppendLine("\r\nSELECT @hb_begdate = DATEADD(WEEK,-1,@begdate),\r\n\t   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(WEEK,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(WEEK,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (dateType == "本月")
            {
                dateSql.AppendLine("\r\nSELECT @hb_begdate = DATEADD(MONTH,-1,@begdate),\r\n\t   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(MONTH,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(MONTH,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (dateType == "本季")
            {
                dateSql.AppendLine("\r\nSELECT @hb_begdate = DATEADD(MONTH,-3,@begdate),\r\n\t   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(MONTH,-3,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(MONTH,-3,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else if (dateType == "本年")
            {
                dateSql.AppendLine("\r\nSELECT @hb_begdate = DATEADD(YEAR,-1,@begdate),\r\n\t   @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(YEAR,-1,@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(YEAR,-1,@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            else
            {
                // For a custom range, the hb window is the equally long stretch just before it. A
                // seven-day range has DATEDIFF 6, so both ends move back 1 + 6 = 7 days, and the
                // hb window ends the day before @begdate.
                dateSql.AppendLine("\r\nSELECT @hb_begdate = DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@begdate),\r\n       @hb_enddate = CASE WHEN @enddate < GETDATE() THEN DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@enddate) ELSE CONVERT(VARCHAR(10), DATEADD(DAY,-1 * (1 + DATEDIFF(DAY,@begdate,@enddate)),@enddate), 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END");
            }
            // @calc_enddate is the real end of the current period. It stays @enddate when that has
            // already passed. Otherwise it is @enddate's date with the current time of day, so
            // sales after this moment are not counted. This batch ends by selecting the five
            // derived dates as one row.
            dateSql.AppendLine("\r\nDECLARE @calc_enddate DATETIME\r\nSET @calc_enddate = CASE WHEN @enddate < GETDATE() THEN @enddate ELSE CONVERT(VARCHAR(10), @enddate, 120) + ' '+ CONVERT(VARCHAR(8),CONVERT(TIME,GETDATE(),120)) END\r\n\r\nSELECT @tb_begdate AS tb_begdate,\r\n       @tb_enddate AS tb_enddate,\r\n       @hb_begdate AS hb_begdate,\r\n       @hb_enddate AS hb_enddate,\r\n       @calc_enddate AS calc_enddate");
            // The filter dates are cut to their first ten characters and given a start-of-day or
            // end-of-day time. The values must therefore begin with a yyyy-MM-dd date; a string
            // shorter than ten characters makes Substring throw.
            DbObject dates = ((DbFactory)db).QueryItem(dateSql.ToString(), new object[] { new { user_id = p.User_Id, begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000", enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888" } });
            // These five values are computed once on the database clock and passed back in as
            // parameters to every later batch. This keeps all windows consistent across the
            // separate round trips.
            DateTime tbBegdate = dates.GetDateTime("tb_begdate");
            DateTime tbEnddate = dates.GetDateTime("tb_enddate");
            DateTime hbBegdate = dates.GetDateTime("hb_begdate");
            DateTime hbEnddate = dates.GetDateTime("hb_enddate");
            DateTime calcEnddate = dates.GetDateTime("calc_enddate");
            // Only byviewcost is used below. It decides whether the cost-based gross columns in
            // the final SELECT carry figures or nulls.
            DbObject userRights = ((DbFactory)db).QueryItem("SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id", new object[] { new { user_id = p.User_Id } });
            int p1001301 = obj_params.GetInt32("P1001301");
            if (p1001301 == 0)
            {
                p1001301 = 100;
            }
            // When P1001303 is set, clothing whose style has st_wl = 1 is collected into a table.
            // wlFilter then becomes a NOT EXISTS clause that drops those lines from every sales
            // insert. When it is not set, wlFilter stays empty and adds nothing to the WHERE 1 = 1
            // clauses.
            bool excludeWlStyles = obj_params.GetBoolean("P1001303");
            StringBuilder wlFilter = new StringBuilder();
            SqlBuilderEntity wlBuilder = new SqlBuilderEntity((DbFactory)db);
            if (excludeWlStyles)
            {
                wlBuilder.AppendLine("\r\nSELECT t1.id\r\nINTO @@temptable\r\nFROM dbo.b_clothing AS t1\r\nINNER JOIN dbo.b_style AS t2 ON t1.style_id = t2.id\r\nWHERE ISNULL(t2.st_wl,0) = 1;");
                wlBuilder.Execute(new { });
                string wlTable = wlBuilder.TableName;
                // The clause refers to b.clothing_id, so it only works where the retail line table
                // is aliased b.
                wlFilter.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM " + wlTable + " AS t1 WHERE b.clothing_id = t1.id)");
            }
            StringBuilder depotJoin = new StringBuilder();
            SqlBuilderEntity depotBuilder = new SqlBuilderEntity((DbFactory)db);
            // depotJoin is a join fragment reused in the member, receipt and depot-info queries.
            // Every query it is pasted into must give its depot source the alias a with a depot_id
            // column. Without a caller table, the user's rows with access = 1 in power_dpt plus
            // the user id, in the power database, become the depot list.
            if (isdpt)
            {
                depotJoin.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
            }
            else
            {
                // temp_dpt is overwritten with the built table's name, so from here on it always
                // names the depot list actually in use.
                depotBuilder.AppendLine("SELECT id INTO @@temptable FROM " + p.PowerDb_name + ".dbo.power_dpt" + p.UserInfo.GetString("userid") + " WHERE access = 1;");
                depotBuilder.Execute(new { });
                temp_dpt = depotBuilder.TableName;
                depotJoin.AppendLine("INNER JOIN " + temp_dpt + " AS dpt ON a.depot_id = dpt.id");
            }
            StringBuilder clothJoin = new StringBuilder();
            SqlBuilderEntity clothBuilder = new SqlBuilderEntity((DbFactory)db);
            // The clothing table maps each allowed clothing id to its style's j_cost as
            // sty_j_cost. The caller's style table is used when issty is true; otherwise the
            // user's power_sty rows with access = 1 are used. Only the current-period sales insert
            // reads sty_j_cost, multiplying it by nums into sty_jcsums.
            if (issty)
            {
                clothBuilder.AppendLine("\r\nSELECT a.id AS clothing_id,c.j_cost AS sty_j_cost\r\nINTO @@temptable\r\nFROM dbo.b_clothing AS a (NOLOCK)\r\nINNER JOIN " + temp_style + " AS b ON a.style_id = b.id\r\nINNER JOIN dbo.b_style AS c ON a.style_id = c.id");
                clothBuilder.Execute(new { });
            }
            else
            {
                clothBuilder.AppendLine("\r\nSELECT a.id AS clothing_id,c.j_cost AS sty_j_cost\r\nINTO @@temptable\r\nFROM dbo.b_clothing AS a (NOLOCK)\r\nINNER JOIN (\r\n    SELECT k1.id\r\n    FROM " + p.PowerDb_name + ".dbo.power_sty" + p.UserInfo.GetString("userid") + " AS k1\r\n    WHERE k1.access = 1\r\n) AS b ON a.style_id = b.id\r\nINNER JOIN dbo.b_style AS c ON a.style_id = c.id");
                clothBuilder.Execute(new { });
            }
            string clothTable = clothBuilder.TableName;
            // Like wlFilter, this join expects the retail line table to be aliased b. It limits
            // the sales figures to clothing in the style list.
            clothJoin.AppendLine("INNER JOIN " + clothTable + " AS cloth ON b.clothing_id = cloth.clothing_id");
            SqlBuilderEntity areaBuilder = new SqlBuilderEntity((DbFactory)db);
            DbObject filterData = p.Get("filter_data").AsDbObject;
            // The filter_group value narrows the depots further. Each case reads the parent levels
            // from the JSON array in filter_data, builds a table of matching b_depot ids, and adds
            // one more inner join with alias th to depotJoin. Values that match none of the three
            // cases add no extra join.
            if (p.Get("filter_group").Value == "店铺省份")
            {
                string area = "";
                // The array is scanned in full, so if several items share a filter_group, the last
                // one wins. If none matches, area stays empty and is still bound as @st_area.
                foreach (DbObject item in JsonHelper.JsonToDbArray(p.Get("filter_data").Value))
                {
                    if (item.GetString("filter_group") == "店铺地区")
                    {
                        // The item's data value is serialised back to JSON and parsed again as a
                        // DbObject, so that st_area can be read from it by name.
                        area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson<object>(item.GetValue("data"))).GetString("st_area");
                    }
                }
                areaBuilder.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.st_area = @st_area");
                areaBuilder.Execute(new { st_area = area });
                string areaTable = areaBuilder.TableName;
                depotJoin.AppendLine("INNER JOIN " + areaTable + " AS th ON a.depot_id = th.id");
            }
            // At this level the depot must match both the chosen area and the chosen province,
            // each taken from the array in the same last-match-wins way.
            if (p.Get("filter_group").Value == "店铺")
            {
                string area = "";
                string province = "";
                foreach (DbObject item in JsonHelper.JsonToDbArray(p.Get("filter_data").Value))
                {
                    if (item.GetString("filter_group") == "店铺地区")
                    {
                        area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson<object>(item.GetValue("data"))).GetString("st_area");
                    }
                    if (item.GetString("filter_group") == "店铺省份")
                    {
                        province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson<object>(item.GetValue("data"))).GetString("st_province");
                    }
                }
                areaBuilder.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.st_area = @st_area AND a.st_province = @st_province");
                areaBuilder.Execute(new { st_area = area, st_province = province });
                string areaTable = areaBuilder.TableName;
                depotJoin.AppendLine("INNER JOIN " + areaTable + " AS th ON a.depot_id = th.id");
            }
            // At the finest level the depot id itself is also required. The resulting table then
            // holds at most the one depot that matches the area, the province and the id together.
            if (p.Get("filter_group").Value == "明细")
            {
                string area = "";
                string province = "";
                string depotId = "";
                foreach (DbObject item in JsonHelper.JsonToDbArray(p.Get("filter_data").Value))
                {
                    if (item.GetString("filter_group") == "店铺地区")
                    {
                        area = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson<object>(item.GetValue("data"))).GetString("st_area");
                    }
                    if (item.GetString("filter_group") == "店铺省份")
                    {
                        province = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson<object>(item.GetValue("data"))).GetString("st_province");
                    }
                    if (item.GetString("filter_group") == "店铺")
                    {
                        depotId = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson<object>(item.GetValue("data"))).GetString("depot_id");
                    }
                }
                areaBuilder.AppendLine("SELECT a.id INTO @@temptable FROM dbo.b_depot AS a WHERE a.st_area = @st_area AND a.st_province = @st_province AND a.id = @depot_id");
                areaBuilder.Execute(new { st_area = area, st_province = province, depot_id = depotId });
                string areaTable = areaBuilder.TableName;
                depotJoin.AppendLine("INNER JOIN " + areaTable + " AS th ON a.depot_id = th.id");
            }
            SqlBuilderEntity vipBuilder = new SqlBuilderEntity((DbFactory)db, p);
            // Collects the active members (states = 1) at the allowed depots who registered on or
            // before the capped end. registtime falls back to cr_date when it is null. The SQL
            // writes the result into @@temptable, and later batches read it only through vipTable.
            vipBuilder.AppendLine("\r\n--会员统计\r\nSELECT a.depot_id,\r\n       a.vipcode,\r\n       a.id AS vipuser_id,\r\n\t   a.cr_date,\r\n\t   ISNULL(a.registtime, a.cr_date) AS registtime,\r\n\t   a.st_usertype\r\nINTO @@temptable\r\nFROM dbo.view_vip_user AS a\r\n" + depotJoin.ToString() + "\r\nWHERE a.states = 1 \r\nAND CONVERT(VARCHAR(10), ISNULL(a.registtime, a.cr_date), 120) <= @calc_enddate;");
            // The same parameter set is rebuilt by hand for each Execute and for the final
            // QueryItem. A change to how the dates are formatted or passed has to be repeated at
            // every one of those calls.
            vipBuilder.Execute(new { user_id = p.User_Id, begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000", enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888", tb_begdate = tbBegdate, tb_enddate = tbEnddate, hb_begdate = hbBegdate, hb_enddate = hbEnddate, calc_enddate = calcEnddate });
            string vipTable = vipBuilder.TableName;
            SqlBuilderEntity vipCountBuilder = new SqlBuilderEntity((DbFactory)db, p);
            // Seven single-column rows tagged as members go into the detail table. vip_lj_nums
            // counts every collected member. New members are counted by cr_date, and reactivated
            // members by registtime, each within the current, tb and hb windows. The current
            // window ends at @calc_enddate, not @enddate.
            vipCountBuilder.AppendLine("\r\n--会员总数\r\nINSERT INTO " + detailTable + "(d_type,vip_lj_nums)\r\nSELECT '会员' AS d_type,COUNT(*) AS vip_lj_nums FROM " + vipTable + " AS a\r\n\r\n--新会员\r\nINSERT INTO " + detailTable + "(d_type,vip_nums_new)\r\nSELECT '会员' AS d_type,COUNT(*)\r\nFROM " + vipTable + " AS a\r\nWHERE a.st_usertype = '新会员' AND a.cr_date >= @begdate AND a.cr_date <= @calc_enddate;\r\n\r\n--同比新开会员\r\nINSERT INTO " + detailTable + "(d_type,tb_vip_nums_new)\r\nSELECT '会员' AS d_type,COUNT(*)\r\nFROM " + vipTable + " AS a\r\nWHERE a.st_usertype = '新会员' AND a.cr_date >= @tb_begdate AND a.cr_date <= @tb_enddate;\r\n\r\n--环比新开会员\r\nINSERT INTO " + detailTable + "(d_type,hb_vip_nums_new)\r\nSELECT '会员' AS d_type,COUNT(*)\r\nFROM " + vipTable + " AS a\r\nWHERE a.st_usertype = '新会员' AND a.cr_date >= @hb_begdate AND a.cr_date <= @hb_enddate;\r\n       \r\n--老会员和老会员激活\r\nINSERT INTO " + detailTable + "(d_type,vip_nums_oldact)\r\nSELECT '会员' AS d_type,COUNT(*)\r\nFROM " + vipTable + " AS a\r\nWHERE a.st_usertype = '老会员激活' AND a.registtime >= @begdate AND a.registtime <= @calc_enddate;\r\n\r\n--同比老会员和老会员激活\r\nINSERT INTO " + detailTable + "(d_type,tb_vip_nums_oldact)\r\nSELECT '会员' AS d_type,COUNT(*)\r\nFROM " + vipTable + " AS a\r\nWHERE a.st_usertype = '老会员激活' AND a.registtime >= @tb_begdate AND a.registtime <= @tb_enddate;\r\n\r\n--环比老会员和老会员激活\r\nINSERT INTO " + detailTable + "(d_type,hb_vip_nums_oldact)\r\nSELECT '会员' AS d_type,COUNT(*)\r\nFROM " + vipTable + " AS a\r\nWHERE a.st_usertype = '老会员激活' AND a.registtime >= @hb_begdate AND a.registtime <= @hb_enddate;");
            vipCountBuilder.Execute(new { user_id = p.User_Id, begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000", enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888", tb_begdate = tbBegdate, tb_enddate = tbEnddate, hb_begdate = hbBegdate, hb_enddate = hbEnddate, calc_enddate = calcEnddate });
            SqlBuilderEntity retailBuilder = new SqlBuilderEntity((DbFactory)db, p);
            // #temp_vip_ex lists each member id with either of the two user types once. The UNION
            // ALL output is grouped again to remove duplicates. Receipts are only kept when their
            // member is in this list.
            retailBuilder.AppendLine("\r\nIF OBJECT_ID('tempdb..#temp_vip_ex')<>0 DROP TABLE #temp_vip_ex\r\nSELECT a.vipuser_id\r\nINTO #temp_vip_ex\r\nFROM (\r\n\tSELECT aa.vipuser_id\r\n\tFROM (\r\n\t\tSELECT vipuser_id FROM " + vipTable + " WHERE st_usertype = '新会员' GROUP BY vipuser_id\r\n\t\tUNION ALL\r\n\t\tSELECT vipuser_id FROM " + vipTable + " WHERE st_usertype = '老会员激活' GROUP BY vipuser_id\r\n\t) AS aa\r\n\tGROUP BY aa.vipuser_id\r\n) AS a\r\n\r\n---------------------------------------------------------------------------\r\n/*计算数量、金额、笔数*/\r\n---------------------------------------------------------------------------\r\nIF OBJECT_ID('tempdb..#temp_re')<>0 DROP TABLE #temp_re\r\nSELECT a.id,a.depot_id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id\r\nINTO #temp_re\r\nFROM dbo.u_retail AS a (NOLOCK)\r\n" + depotJoin.ToString() + "\r\nINNER JOIN #temp_vip_ex AS vip_ex ON a.vipuser_id = vip_ex.vipuser_id\r\nWHERE a.sure > 0\r\nAND a.sure_date BETWEEN @begdate AND @calc_enddate\r\nAND EXISTS(\r\n\tSELECT aa.code,aa.fcalcsums\r\n\tFROM (\r\n\t\tSELECT b.code,b.fcalcsums\r\n\t\tFROM dbo.u_retail AS a (NOLOCK)\r\n\t\tINNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code\r\n\t\tWHERE a.sure > 0 AND a.sure_date BETWEEN @begdate AND @calc_enddate\r\n        " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\n\t\tGROUP BY b.code,b.fcalcsums\r\n\t) AS aa\r\n\tWHERE aa.code = a.id\r\n)\r\n\r\nIF OBJECT_ID('tempdb..#temp_tb')<>0 DROP TABLE #temp_tb\r\nSELECT a.id,a.depot_id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id\r\nINTO #temp_tb\r\nFROM dbo.u_retail AS a (NOLOCK)\r\n" + depotJoin.ToString() + "\r\nINNER JOIN #temp_vip_ex AS vip_ex ON a.vipuser_id = vip_ex.vipuser_id\r\nWHERE a.sure > 0 AND a.sure_date BETWEEN @tb_begdate AND @tb_enddate\r\nAND EXISTS(\r\n\tSELECT aa.code,aa.fcalcsums\r\n\tFROM (\r\n\t\tSELECT b.code,b.fcalcsums\r\n\t\tFROM dbo.u_retail AS a (NOLOCK)\r\n\t\tINNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code\r\n\t\tWHERE a.sure > 0 AND a.sure_date BETWEEN @tb_begdate AND @tb_enddate\r\n        " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\n\t\tGROUP BY b.code,b.fcalcsums\r\n\t) AS aa\r\n\tWHERE aa.code = a.id\r\n);\r\n\r\nIF OBJECT_ID('tempdb..#temp_hb')<>0 DROP TABLE #temp_hb\r\nSELECT a.id,a.depot_id,CASE WHEN ISNULL(a.vipuser_id, '0') != '0' THEN a.vipuser_id ELSE NULL END AS vipuser_id\r\nINTO #temp_hb\r\nFROM dbo.u_retail AS a (NOLOCK)\r\n" + depotJoin.ToString() + "\r\nINNER JOIN #temp_vip_ex AS vip_ex ON a.vipuser_id = vip_ex.vipuser_id\r\nWHERE a.sure > 0 AND a.sure_date BETWEEN @hb_begdate AND @hb_enddate\r\nAND EXISTS(\r\n\tSELECT aa.code,aa.fcalcsums\r\n\tFROM (\r\n\t\tSELECT b.code,b.fcalcsums\r\n\t\tFROM dbo.u_retail AS a (NOLOCK)\r\n\t\tINNER JOIN u_retailsub AS b  (NOLOCK) ON a.id = b.code\r\n\t\tWHERE a.sure > 0 AND a.sure_date BETWEEN @hb_begdate AND @hb_enddate\r\n        " + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\n\t\tGROUP BY b.code,b.fcalcsums\r\n\t) AS aa\r\n\tWHERE aa.code = a.id\r\n);\r\n\r\n--品牌权限\r\nIF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand\r\nSELECT c.id AS clothing_id \r\nINTO #temp_brand\r\nFROM dbo.plat_user_brand AS a\r\nINNER JOIN dbo.b_style AS b ON a.brand_id = b.brand_id\r\nINNER JOIN dbo.b_clothing AS c ON b.id = c.style_id\r\nWHERE [user_id] = @user_id;\r\n\r\n--更新数量和金额\r\nINSERT INTO " + detailTable + "(d_type,re_count,znums,xpsums,spsums,fcalcsums,sty_jcsums)\r\nSELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.id) AS re_count,\r\n       SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums,\r\n\t   SUM(cloth.sty_j_cost * b.nums) AS sty_jcsums\r\nFROM #temp_re AS a (NOLOCK)\r\nINNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code\r\nINNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id\r\n" + clothJoin.ToString() + "\r\nWHERE 1 = 1 " + wlFilter.ToString() + "\r\n" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\nGROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)\r\n\r\n--更新数量和金额---同比\r\nINSERT INTO " + detailTable + "(d_type,tb_re_count,tb_znums,tb_xpsums,tb_spsums,tb_fcalcsums)\r\nSELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.id) AS re_count,\r\n\t   SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums\r\nFROM #temp_tb AS a (NOLOCK)\r\nINNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code\r\nINNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id\r\n" + clothJoin.ToString() + "\r\nWHERE 1 = 1 " + wlFilter.ToString() + "\r\n" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\nGROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)\r\n\r\n--更新数量和金额---环比\r\nINSERT INTO " + detailTable + "(d_type,hb_re_count,hb_znums,hb_xpsums,hb_spsums,hb_fcalcsums)\r\nSELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.id) AS re_count,\r\n       SUM(b.nums) AS znums,SUM(b.x_price * b.nums) AS xpsums,SUM(b.s_price * b.nums) AS spsums,SUM(b.fcalcsums) AS fcalcsums\r\nFROM #temp_hb AS a (NOLOCK)\r\nINNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code\r\nINNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id\r\n" + clothJoin.ToString() + "\r\nWHERE 1 = 1 " + wlFilter.ToString() + "\r\n" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\nGROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)\r\n\r\nINSERT INTO " + detailTable + "(d_type,vip_count)\r\nSELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.vipuser_id) AS vip_count\r\nFROM #temp_re AS a (NOLOCK)\r\nINNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code\r\nINNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id\r\n" + clothJoin.ToString() + "\r\nWHERE 1 = 1 " + wlFilter.ToString() + "\r\n" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\nGROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)\r\n\r\nINSERT INTO " + detailTable + "(d_type,tb_vip_count)\r\nSELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.vipuser_id) AS tb_vip_count\r\nFROM #temp_tb AS a (NOLOCK)\r\nINNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code\r\nINNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id\r\n" + clothJoin.ToString() + "\r\nWHERE 1 = 1 " + wlFilter.ToString() + "\r\n" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\nGROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)\r\n\r\nINSERT INTO " + detailTable + "(d_type,hb_vip_count)\r\nSELECT (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END) AS d_type,COUNT(DISTINCT a.vipuser_id) AS hb_vip_count\r\nFROM #temp_hb AS a (NOLOCK)\r\nINNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code\r\nINNER JOIN #temp_brand AS brand ON b.clothing_id = brand.clothing_id\r\n" + clothJoin.ToString() + "\r\nWHERE 1 = 1 " + wlFilter.ToString() + "\r\n" + (obj_params.GetBoolean("P1001343") ? "AND ISNULL(b.fcalcsums, 0) != 0" : "") + "\r\nGROUP BY (CASE WHEN ISNULL(a.vipuser_id,'') != '' THEN '会员' ELSE '非会员' END)");
            retailBuilder.Execute(new { user_id = p.User_Id, begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000", enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888", tb_begdate = tbBegdate, tb_enddate = tbEnddate, hb_begdate = hbBegdate, hb_enddate = hbEnddate, calc_enddate = calcEnddate });
            SqlBuilderEntity depotInfoBuilder = new SqlBuilderEntity((DbFactory)db, p);
            // Both UPDATEs sum over every b_depot row that survives depotJoin and write the total
            // into the single group row. st_buss_empcount is taken as 0 when null. st_proportion
            // is cast to NUMERIC only when ISNUMERIC accepts it; otherwise it counts as 0.
            depotInfoBuilder.AppendLine("\r\n---------------------------------------------------------------------------\r\n/*计算数量、金额、笔数*/\r\n---------------------------------------------------------------------------\r\n--营业员个数\r\nUPDATE a SET a.emp_count = b.st_buss_empcount\r\nFROM " + groupTable + " AS a\r\nINNER JOIN (\r\n    SELECT SUM(a.st_buss_empcount) AS st_buss_empcount\r\n    FROM (\r\n        SELECT aa.id AS depot_id,ISNULL(aa.st_buss_empcount, 0) AS st_buss_empcount\r\n        FROM dbo.b_depot AS aa\r\n    ) AS a\r\n    " + depotJoin.ToString() + "\r\n) AS b ON 1 = 1\r\n\r\n--店铺面积\r\nUPDATE t1 SET t1.st_proportion = t2.st_proportion\r\nFROM " + groupTable + " AS t1\r\nINNER JOIN (\r\n    SELECT SUM(CASE WHEN ISNUMERIC(st_proportion) = 1 THEN a.st_proportion ELSE 0 END) AS st_proportion\r\n    FROM (\r\n\t    SELECT a.id AS depot_id,SUM(CASE WHEN ISNUMERIC(st_proportion) = 0 THEN 0 ELSE CAST(st_proportion AS NUMERIC(18,6)) END) AS st_proportion\r\n\t    FROM dbo.b_depot AS a (NOLOCK)\r\n        GROUP BY a.id\r\n    ) AS a\r\n    " + depotJoin.ToString() + "\r\n) AS t2 ON 1 = 1");
            if (dateType == "本周")
            {
                // The target end comes from the server process's current clock, not from the
                // filter dates. DayOfWeek numbers Sunday as 0, so days = 0 - 1 = -1, which becomes
                // 6. On a Wednesday (3), days is 2. weekStart then falls two days back, on Monday,
                // and weekEnd falls six days after that, on Sunday.
                DayOfWeek dayOfWeek = DateTime.Now.DayOfWeek;
                int days = ((int)dayOfWeek) - 1;
                if (days < 0)
                {
                    days += 7;
                }
                DateTime weekStart = DateTime.Now.AddDays((double)-days);
                DateTime weekEnd = weekStart.AddDays(6.0);
                // The target sum runs from @begdate to the end of the current week, even when the
                // sales window stops earlier. It is then cast to two decimals and written as 0
                // when no plan rows exist.
                depotInfoBuilder.AppendLine("\r\n--目标金额,达成率\r\nUPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)\r\nFROM " + groupTable + " AS t1\r\nINNER JOIN (\r\n\tSELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums\r\n\tFROM s_depotsaleplanday AS a (NOLOCK)\r\n    " + depotJoin.ToString() + "\r\n\tWHERE sale_date BETWEEN @begdate AND '" + weekEnd.ToString("yyyy-MM-dd") + "' + ' 23:59:59:888'\r\n) AS t2 ON 1 = 1");
            }
            else if (dateType == "本月")
            {
                DateTime now = DateTime.Now;
                // The month end is the last day of the current month, from DateTime.DaysInMonth.
                // That day is used as the upper bound of the target sum.
                DateTime monthEnd = new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month));
                depotInfoBuilder.AppendLine("\r\n--目标金额,达成率\r\nUPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)\r\nFROM " + groupTable + " AS t1\r\nINNER JOIN (\r\n\tSELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums\r\n\tFROM s_depotsaleplanday AS a (NOLOCK)\r\n    " + depotJoin.ToString() + "\r\n\tWHERE sale_date BETWEEN @begdate AND '" + monthEnd.ToString("yyyy-MM-dd") + "' + ' 23:59:59:888'\r\n) AS t2 ON 1 = 1");
            }
            else if (dateType == "本季")
            {
                DateTime today = DateTime.Now;
                // The quarter end is the last month of the current quarter. For month 5: (5 - 1) /
                // 3 + 1 = 2, and 2 * 3 = 6, so the sum runs to the last day of month 6.
                int quarter = ((today.Month - 1) / 3) + 1;
                int month = quarter * 3;
                DateTime quarterEnd = new DateTime(today.Year, month, DateTime.DaysInMonth(today.Year, month));
                depotInfoBuilder.AppendLine("\r\n--目标金额,达成率\r\nUPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)\r\nFROM " + groupTable + " AS t1\r\nINNER JOIN (\r\n\tSELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums\r\n\tFROM s_depotsaleplanday AS a (NOLOCK)\r\n    " + depotJoin.ToString() + "\r\n\tWHERE sale_date BETWEEN @begdate AND '" + quarterEnd.ToString("yyyy-MM-dd") + "' + ' 23:59:59:888'\r\n) AS t2 ON 1 = 1");
            }
            else if (dateType == "本年")
            {
                DateTime today = DateTime.Now;
                // The year end is the 31 December of the current year.
                DateTime yearEnd = new DateTime(today.Year, 12, 31);
                depotInfoBuilder.AppendLine("\r\n--目标金额,达成率\r\nUPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)\r\nFROM " + groupTable + " AS t1\r\nINNER JOIN (\r\n\tSELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums\r\n\tFROM s_depotsaleplanday AS a (NOLOCK)\r\n    " + depotJoin.ToString() + "\r\n\tWHERE sale_date BETWEEN @begdate AND '" + yearEnd.ToString("yyyy-MM-dd") + "' + ' 23:59:59:888'\r\n) AS t2 ON 1 = 1");
            }
            else
            {
                // Any other date type sums the targets only within @begdate to @enddate.
                depotInfoBuilder.AppendLine("\r\n--目标金额,达成率\r\nUPDATE t1 SET t1.mb_sums = ISNULL(t2.mb_sums ,0)\r\nFROM " + groupTable + " AS t1\r\nINNER JOIN (\r\n\tSELECT CAST(SUM(m_sums) AS NUMERIC(18,2)) AS mb_sums\r\n\tFROM s_depotsaleplanday AS a (NOLOCK)\r\n    " + depotJoin.ToString() + "\r\n\tWHERE sale_date BETWEEN @begdate AND @enddate\r\n) AS t2 ON 1 = 1");
            }
            depotInfoBuilder.Execute(new { user_id = p.User_Id, begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000", enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888", tb_begdate = tbBegdate, tb_enddate = tbEnddate, hb_begdate = hbBegdate, hb_enddate = hbEnddate, calc_enddate = calcEnddate });
            SqlBuilderEntity resultBuilder = new SqlBuilderEntity((DbFactory)db, p);
            // This UPDATE folds the detail table into the group row. b sums every detail row; c
            // sums only rows tagged as members. Each change rate is (current / comparison - 1) *
            // 100, and is 0 when the comparison is 0 or null. For example, 120 against 100 gives
            // (1.2 - 1) * 100 = 20.
            resultBuilder.AppendLine("\r\n--数量同比 = (本期数 / 同比数) - 1 * 100%\r\n--数量环比 = (本期数 / 环比数) - 1 * 100%\r\nUPDATE main SET main.vip_lj_nums = ISNULL(c.vip_lj_nums ,0),\r\n\r\n                main.vip_nums_new = ISNULL(c.vip_nums_new ,0),\r\n                main.tb_vip_nums_new = ISNULL(c.tb_vip_nums_new ,0),\r\n                main.hb_vip_nums_new = ISNULL(c.hb_vip_nums_new ,0),\r\n                main.tb_vip_nums_new_rate = (CASE WHEN ISNULL(c.tb_vip_nums_new,0) = 0 THEN 0 ELSE ((CAST(c.vip_nums_new AS NUMERIC(18,6)) / c.tb_vip_nums_new) - 1) END) * 100,\r\n                main.hb_vip_nums_new_rate = (CASE WHEN ISNULL(c.hb_vip_nums_new,0) = 0 THEN 0 ELSE ((CAST(c.vip_nums_new AS NUMERIC(18,6)) / c.hb_vip_nums_new) - 1) END) * 100,\r\n\r\n                main.vip_nums_oldact = ISNULL(c.vip_nums_oldact ,0),\r\n                main.tb_vip_nums_oldact = ISNULL(c.tb_vip_nums_oldact ,0),\r\n                main.hb_vip_nums_oldact = ISNULL(c.hb_vip_nums_oldact ,0),\r\n                main.tb_vip_nums_oldact_rate = (CASE WHEN ISNULL(c.tb_vip_nums_oldact,0) = 0 THEN 0 ELSE ((CAST(c.vip_nums_oldact AS NUMERIC(18,6)) / c.tb_vip_nums_oldact) - 1) END) * 100,\r\n                main.hb_vip_nums_oldact_rate = (CASE WHEN ISNULL(c.hb_vip_nums_oldact,0) = 0 THEN 0 ELSE ((CAST(c.vip_nums_oldact AS NUMERIC(18,6)) / c.hb_vip_nums_oldact) - 1) END) * 100,\r\n\r\n                main.vip_nums_new_and_oldact = ISNULL(c.vip_nums_new ,0) + ISNULL(c.vip_nums_oldact ,0),\r\n                main.tb_vip_nums_new_and_oldact = ISNULL(c.tb_vip_nums_new ,0) + ISNULL(c.tb_vip_nums_oldact ,0),\r\n                main.hb_vip_nums_new_and_oldact = ISNULL(c.hb_vip_nums_new ,0) + ISNULL(c.hb_vip_nums_oldact ,0),\r\n                main.tb_vip_nums_new_and_oldact_rate = (CASE WHEN (ISNULL(c.tb_vip_nums_new ,0) + ISNULL(c.tb_vip_nums_oldact ,0)) = 0 THEN 0 ELSE ((CAST((ISNULL(c.vip_nums_new ,0) + ISNULL(c.vip_nums_oldact ,0)) AS NUMERIC(18,6)) / (ISNULL(c.tb_vip_nums_new ,0) + ISNULL(c.tb_vip_nums_oldact ,0))   ) - 1) END) * 100,\r\n                main.hb_vip_nums_new_and_oldact_rate = (CASE WHEN (ISNULL(c.hb_vip_nums_new ,0) + ISNULL(c.hb_vip_nums_oldact ,0)) = 0 THEN 0 ELSE ((CAST((ISNULL(c.vip_nums_new ,0) + ISNULL(c.vip_nums_oldact ,0)) AS NUMERIC(18,6)) / (ISNULL(c.hb_vip_nums_new ,0) + ISNULL(c.hb_vip_nums_oldact ,0))) - 1) END) * 100,\r\n                \r\n                main.vip_count = ISNULL(c.vip_count ,0),\r\n                main.tb_vip_count_rate = (CASE WHEN ISNULL(c.tb_vip_count,0) = 0 THEN 0 ELSE ((CAST(c.vip_count AS NUMERIC(18,6)) / c.tb_vip_count) - 1) END) * 100,\r\n                main.hb_vip_count_rate = (CASE WHEN ISNULL(c.hb_vip_count,0) = 0 THEN 0 ELSE ((CAST(c.vip_count AS NUMERIC(18,6)) / c.hb_vip_count) - 1) END) * 100,\r\n                main.frist_vip_count_rate = (CASE WHEN (ISNULL(c.vip_nums_new ,0) + ISNULL(c.vip_nums_oldact ,0)) = 0 THEN 0 ELSE ((CAST(c.vip_count AS NUMERIC(18,6)) / (ISNULL(c.vip_nums_new ,0) + ISNULL(c.vip_nums_oldact ,0))) - 1) END) * 100,\r\n\r\n\t\t\t\tmain.znums = ISNULL(c.znums ,0),\r\n\t\t\t\tmain.tb_nums_rate = (CASE WHEN ISNULL(c.tb_znums,0) = 0 THEN 0 ELSE ((CAST(c.znums AS NUMERIC(18,6)) / c.tb_znums) - 1) END) * 100,\r\n\t\t\t\tmain.hb_nums_rate = (CASE WHEN ISNULL(c.hb_znums,0) = 0 THEN 0 ELSE ((CAST(c.znums AS NUMERIC(18,6)) / c.hb_znums) - 1) END) * 100,\r\n\t\t\t\tmain.spsums = ISNULL(c.spsums ,0),\r\n\t\t\t\tmain.fcalcsums = ISNULL(c.fcalcsums ,0),\r\n\t\t\t\tmain.tb_spsums = ISNULL(c.tb_spsums ,0),\r\n\t\t\t\tmain.tb_fcalcsums = ISNULL(c.tb_fcalcsums ,0),\r\n\t\t\t\tmain.hb_spsums = ISNULL(c.hb_spsums ,0),\r\n\t\t\t\tmain.hb_fcalcsums = ISNULL(c.hb_fcalcsums ,0),\r\n\t\t\t\tmain.tb_sums_js_rate = (CASE WHEN ISNULL(c.tb_spsums,0) = 0 THEN 0 ELSE ((CAST(c.spsums AS NUMERIC(18,6)) / c.tb_spsums) - 1) END) * 100,\r\n\t\t\t\tmain.hb_sums_js_rate = (CASE WHEN ISNULL(c.hb_spsums,0) = 0 THEN 0 ELSE ((CAST(c.spsums AS NUMERIC(18,6)) / c.hb_spsums) - 1) END) * 100,\r\n\t\t\t\tmain.tb_sums_sx_rate = (CASE WHEN ISNULL(c.tb_fcalcsums,0) = 0 THEN 0 ELSE ((CAST(c.fcalcsums AS NUMERIC(18,6)) / c.tb_fcalcsums) - 1) END) * 100,\r\n\t\t\t\tmain.hb_sums_sx_rate = (CASE WHEN ISNULL(c.hb_fcalcsums,0) = 0 THEN 0 ELSE ((CAST(c.fcalcsums AS NUMERIC(18,6)) / c.hb_fcalcsums) - 1) END) * 100,\r\n\t\t\t\tmain.re_count = ISNULL(c.re_count ,0),  \r\n\t\t\t\tmain.re_avg_js_dis = (CASE WHEN ISNULL(c.xpsums,0) = 0 THEN 0 ELSE c.spsums / c.xpsums END),\r\n\t\t\t\tmain.re_avg_sx_dis = (CASE WHEN ISNULL(c.xpsums,0) = 0 THEN 0 ELSE c.fcalcsums / c.xpsums END),   \r\n\t\t\t\tmain.re_unit_js_price = (CASE WHEN ISNULL(c.znums,0) = 0 THEN 0 ELSE c.spsums / c.znums END),\r\n\t\t\t\tmain.re_unit_sx_price = (CASE WHEN ISNULL(c.znums,0) = 0 THEN 0 ELSE c.fcalcsums / c.znums END),\t     \r\n\t\t\t\tmain.re_guest_js_price = (CASE WHEN ISNULL(c.re_count,0) = 0 THEN 0 ELSE c.spsums / c.re_count END),\r\n\t\t\t\tmain.re_guest_sx_price = (CASE WHEN ISNULL(c.re_count,0) = 0 THEN 0 ELSE c.fcalcsums / c.re_count END),\r\n\t\t\t\tmain.re_relat_rate = (CASE WHEN ISNULL(c.re_count,0) = 0 THEN 0 ELSE (CAST(c.znums AS NUMERIC(18,6))) / c.re_count END),\r\n\t\t\t\tmain.re_vip_js_rate = (CASE WHEN ISNULL(b.spsums,0) = 0 THEN 0 ELSE c.spsums / b.spsums END) * 100,\r\n\t\t\t\tmain.re_vip_sx_rate = (CASE WHEN ISNULL(b.fcalcsums,0) = 0 THEN 0 ELSE c.fcalcsums / b.fcalcsums END) * 100,    \r\n\t\t\t\tmain.re_people_js_rate = (CASE WHEN ISNULL(main.emp_count,0) = 0 THEN 0 ELSE c.spsums / main.emp_count END),\r\n\t\t\t\tmain.re_people_sx_rate = (CASE WHEN ISNULL(main.emp_count,0) = 0 THEN 0 ELSE c.fcalcsums / main.emp_count END),\r\n\t\t\t\tmain.re_level_js_rate = (CASE WHEN ISNULL(main.st_proportion,0) = 0 THEN 0 ELSE c.spsums / main.st_proportion END),\r\n\t\t\t\tmain.re_level_sx_rate = (CASE WHEN ISNULL(main.st_proportion,0) = 0 THEN 0 ELSE c.fcalcsums / main.st_proportion END),\r\n\t\t\t\tmain.mb_reach_js_rate = CAST(CAST(FLOOR((CASE WHEN ISNULL(main.mb_sums,0) = 0 THEN 0 ELSE CAST(ISNULL(c.spsums,0) / ISNULL(main.mb_sums,0) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)),\r\n\t\t\t\tmain.mb_reach_sx_rate = CAST(CAST(FLOOR((CASE WHEN ISNULL(main.mb_sums,0) = 0 THEN 0 ELSE CAST(ISNULL(c.fcalcsums,0) / ISNULL(main.mb_sums,0) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)),\r\n\t\t\t\tmain.sty_jcsums = ISNULL(c.sty_jcsums ,0)\r\nFROM " + groupTable + " AS main\r\nINNER JOIN (\r\n\tSELECT MAX(d_type) AS d_type,SUM(znums) AS znums,SUM(tb_znums) AS tb_znums,SUM(hb_znums) AS hb_znums,\r\n\t       SUM(xpsums) AS xpsums,SUM(tb_xpsums) AS tb_xpsums,SUM(hb_xpsums) AS hb_xpsums,SUM(spsums) AS spsums,SUM(tb_spsums) AS tb_spsums,SUM(hb_spsums) AS hb_spsums,\r\n\t       SUM(fcalcsums) AS fcalcsums,SUM(tb_fcalcsums) AS tb_fcalcsums,SUM(hb_fcalcsums) AS hb_fcalcsums,SUM(re_count) AS re_count,SUM(tb_re_count) AS tb_re_count,\r\n           SUM(hb_re_count) AS hb_re_count,SUM(sty_jcsums) AS sty_jcsums\r\n\tFROM " + detailTable + "\r\n) AS b ON 1 = 1\r\nINNER JOIN (\r\n\tSELECT MAX(d_type) AS d_type,SUM(vip_lj_nums) AS vip_lj_nums,\r\n           SUM(vip_nums_new) AS vip_nums_new,\r\n           SUM(tb_vip_nums_new) AS tb_vip_nums_new,\r\n           SUM(hb_vip_nums_new) AS hb_vip_nums_new,\r\n           SUM(vip_nums_oldact) AS vip_nums_oldact,\r\n           SUM(tb_vip_nums_oldact) AS tb_vip_nums_oldact,\r\n           SUM(hb_vip_nums_oldact) AS hb_vip_nums_oldact,\r\n           SUM(vip_count) AS vip_count,SUM(tb_vip_count) AS tb_vip_count,SUM(hb_vip_count) AS hb_vip_count,SUM(znums) AS znums,SUM(tb_znums) AS tb_znums,\r\n           SUM(hb_znums) AS hb_znums,\r\n\t       SUM(xpsums) AS xpsums,SUM(tb_xpsums) AS tb_xpsums,SUM(hb_xpsums) AS hb_xpsums,SUM(spsums) AS spsums,SUM(tb_spsums) AS tb_spsums,SUM(hb_spsums) AS hb_spsums,\r\n\t       SUM(fcalcsums) AS fcalcsums,SUM(tb_fcalcsums) AS tb_fcalcsums,SUM(hb_fcalcsums) AS hb_fcalcsums,SUM(re_count) AS re_count,SUM(tb_re_count) AS tb_re_count,\r\n           SUM(hb_re_count) AS hb_re_count,SUM(sty_jcsums) AS sty_jcsums\r\n\tFROM " + detailTable + "\r\n\tWHERE d_type = '会员'\r\n) AS c ON 1 = 1");
            // When filter_price selects fcalcsums, every money, rate and target-reach column is
            // taken from the fcalcsums-based columns. Any other value uses the spsums-based
            // columns. Either way the output column names are the same.
            if (p.Get("filter_price").Value == "实销")
            {
                // Without byviewcost, the three cost columns are returned as null, so the result
                // keeps the same shape. With it, the gross rate is (sales - sty_jcsums) / sales *
                // 100; 1000 in sales and 600 in cost give 40.
                resultBuilder.AppendLine("\r\nSELECT a.vip_lj_nums,\r\n\r\n       a.vip_nums_new,\r\n       a.tb_vip_nums_new,\r\n       a.hb_vip_nums_new,\r\n       a.tb_vip_nums_new_rate,\r\n       a.hb_vip_nums_new_rate,\r\n\r\n       a.vip_nums_oldact,\r\n       a.tb_vip_nums_oldact,\r\n       a.hb_vip_nums_oldact,\r\n       a.tb_vip_nums_oldact_rate,\r\n       a.hb_vip_nums_oldact_rate,\r\n\r\n       a.vip_nums_new_and_oldact,\r\n       a.tb_vip_nums_new_and_oldact,\r\n       a.hb_vip_nums_new_and_oldact,\r\n       a.tb_vip_nums_new_and_oldact_rate,\r\n       a.hb_vip_nums_new_and_oldact_rate,\r\n\r\n       a.vip_count,\r\n       a.tb_vip_count_rate,\r\n       a.hb_vip_count_rate,\r\n       a.frist_vip_count_rate,\r\n\r\n\t   znums,\r\n       fcalcsums AS sums,\r\n       tb_fcalcsums AS tb_sums,\r\n       hb_fcalcsums AS hb_sums,\r\n       " + (userRights.GetBoolean("byviewcost") ? "(CASE WHEN ISNULL(fcalcsums, 0) = 0 THEN 0 ELSE (ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(fcalcsums, 0) END) * 100 AS gross_rate" : "null gross_rate") + " ,\r\n       " + (userRights.GetBoolean("byviewcost") ? "ISNULL(fcalcsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums" : "null gross_sums") + " ,\r\n       " + (userRights.GetBoolean("byviewcost") ? "ISNULL(sty_jcsums, 0) AS jcsums" : "null jcsums") + " ,\r\n       tb_nums_rate,\r\n       hb_nums_rate,\r\n       mb_sums,\r\n       mb_reach_sx_rate AS mb_reach_rate,\r\n       tb_sums_sx_rate AS tb_sums_rate,\r\n       hb_sums_sx_rate AS hb_sums_rate,\r\n       re_count,\r\n       re_avg_sx_dis AS re_avg_dis,\r\n       re_unit_sx_price AS re_unit_price,\r\n       re_guest_sx_price AS re_guest_price,\r\n       re_relat_rate,\r\n       re_vip_sx_rate AS re_vip_rate,\r\n       re_people_sx_rate AS re_people_rate,\r\n       re_level_sx_rate AS re_level_rate,\r\n       emp_count,\r\n       st_proportion\r\nFROM " + groupTable + " AS a;");
            }
            else
            {
                resultBuilder.AppendLine("\r\nSELECT a.vip_lj_nums,\r\n\r\n       a.vip_nums_new,\r\n       a.tb_vip_nums_new,\r\n       a.hb_vip_nums_new,\r\n       a.tb_vip_nums_new_rate,\r\n       a.hb_vip_nums_new_rate,\r\n\r\n       a.vip_nums_oldact,\r\n       a.tb_vip_nums_oldact,\r\n       a.hb_vip_nums_oldact,\r\n       a.tb_vip_nums_oldact_rate,\r\n       a.hb_vip_nums_oldact_rate,\r\n\r\n       a.vip_nums_new_and_oldact,\r\n       a.tb_vip_nums_new_and_oldact,\r\n       a.hb_vip_nums_new_and_oldact,\r\n       a.tb_vip_nums_new_and_oldact_rate,\r\n       a.hb_vip_nums_new_and_oldact_rate,\r\n\r\n       a.vip_count,\r\n       a.tb_vip_count_rate,\r\n       a.hb_vip_count_rate,\r\n       a.frist_vip_count_rate,\r\n\r\n\t   znums,\r\n       spsums AS sums,\r\n       tb_spsums AS tb_sums,\r\n       hb_spsums AS hb_sums,\r\n      " + (userRights.GetBoolean("byviewcost") ? "(CASE WHEN ISNULL(spsums, 0) = 0 THEN 0 ELSE (ISNULL(spsums, 0) - ISNULL(sty_jcsums, 0)) / ISNULL(spsums, 0) END) * 100 AS gross_rate" : "null gross_rate") + " ,\r\n      " + (userRights.GetBoolean("byviewcost") ? "ISNULL(spsums, 0) - ISNULL(sty_jcsums, 0) AS gross_sums" : "null gross_sums") + " ,\r\n      " + (userRights.GetBoolean("byviewcost") ? "ISNULL(sty_jcsums, 0) AS jcsums" : "null jcsums") + " ,\r\n       tb_nums_rate,\r\n       hb_nums_rate,\r\n       mb_sums,\r\n       mb_reach_js_rate AS mb_reach_rate,\r\n       tb_sums_js_rate AS tb_sums_rate,\r\n       hb_sums_js_rate AS hb_sums_rate,\r\n       re_count,\r\n       re_avg_js_dis AS re_avg_dis,\r\n       re_unit_js_price AS re_unit_price,\r\n       re_guest_js_price AS re_guest_price,\r\n       re_relat_rate,\r\n       re_vip_js_rate AS re_vip_rate,\r\n       re_people_js_rate AS re_people_rate,\r\n       re_level_js_rate AS re_level_rate,\r\n       emp_count,\r\n       st_proportion\r\nFROM " + groupTable + " AS a;");
            }
            // Drops the session temp tables if they still exist, running in the same batch after
            // the final SELECT.
            resultBuilder.AppendLine("\r\nIF OBJECT_ID('tempdb..#dpt') <> 0 DROP TABLE #dpt;\r\nIF OBJECT_ID('tempdb..#sty') <> 0 DROP TABLE #sty;\r\nIF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth;\r\nIF OBJECT_ID('tempdb..#temp_re') <> 0 DROP TABLE #temp_re;\r\nIF OBJECT_ID('tempdb..#temp_tb') <> 0 DROP TABLE #temp_tb;\r\nIF OBJECT_ID('tempdb..#temp_hb') <> 0 DROP TABLE #temp_hb;\r\nIF OBJECT_ID('tempdb..#temp_brand') <> 0 DROP TABLE #temp_brand;");
            // QueryItem runs the final batch and returns the single group row as the report
            // result.
            return resultBuilder.QueryItem(new { user_id = p.User_Id, begdate = p.Get("filter_begdate").Value.ToString().Substring(0, 10) + " 00:00:00:000", enddate = p.Get("filter_enddate").Value.ToString().Substring(0, 10) + " 23:59:59:888", tb_begdate = tbBegdate, tb_enddate = tbEnddate, hb_begdate = hbBegdate, hb_enddate = hbEnddate, calc_enddate = calcEnddate });
        }
    }
}

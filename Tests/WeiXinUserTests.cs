using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    /// <summary>The WeiXin user, requisition and BI report handlers (022) of issue 12, through the start.</summary>
    public class WeiXinUserTests
    {
        static DbArray Group(CloudDataEntity r, string key)
        {
            return JsonHelper.JsonToDbObject(r.Data).GetArray(key);
        }

        // ---- one call a handler class ----

        [Fact]
        public void UserRankingFilterOffersTheUsersBrandsAsAGroup()
        {
            var r = Api.Call("business.weixin.cashier.filter.template.get", "{\"title\":\"畅销款排名\"}",
                Api.Rows(new DbObject { { "id", "B1" }, { "name", "Brand One" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("U0001", Api.Param("plat_user_brand", "user_id"));
            var brand = (DbObject)Group(r, "0").Single();
            Assert.Equal("filter_sty_brand", brand.GetString("group_filter"));
            Assert.Equal("B1", brand.GetString("group_id"));
            Assert.Equal("Brand One", brand.GetString("group_value"));
            // year, month and type are read too; without rows they add no group
            Assert.Equal(new[] { "1001", "1002", "1007" }, Api.Sql("FROM dbo.b_looksub AS a\nWHERE").Select(s => s.Parameters["code"].ToString()).ToArray());
            Assert.Equal(1, JsonHelper.JsonToDbObject(r.Data).Count);
        }

        [Fact]
        public void IndentSchedulingBySkuFillsTheTempTableOfTheRequisition()
        {
            var r = Api.Call("business.weixin.wholesale.indent.scheduling.sub.get", "{\"id\":\"I1\",\"pagenumber\":\"20\",\"pageindex\":\"1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("I1", Api.Param("SELECT a.setdepot_id FROM dbo.u_indent", "indent_id"));
            Assert.Contains(Api.Statements, s => s.Sql.Contains("#temp_scheduling_data") && "I1".Equals(s.Parameters["indent_id"]));
        }

        [Fact]
        public void BiFilterTemplateOffersTheDepotTypesFirst()
        {
            var r = Api.Call("business.weixin.bi.filter.template.get", "{\"title\":\"all\"}",
                Api.Rows(new DbObject { { "id", 2 }, { "name", "Franchise" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("SELECT d_type AS id,typename AS name FROM dbo.view_dptype", Api.Statements.First().Sql);
            var type = (DbObject)Group(r, "0").Single();
            Assert.Equal("filter_dpt_type", type.GetString("group_filter"));
            Assert.Equal("Franchise", type.GetString("group_value"));
        }

        // ---- rules and branches ----

        [Theory]
        [InlineData("business.weixin.wholesale.indent.scheduling.sub.get", "单据编号不能为空！")]
        [InlineData("business.weixin.wholesale.lookpicture.indent.item.get", "登陆帐号不能为空！")]
        [InlineData("business.weixin.wholesale.indentbygroup.page.get", "汇总类型不能为空！")]
        [InlineData("business.weixin.dialog.power.get", "选择类型不能为空！")]
        [InlineData("business.weixin.bi.styleinfo.main.item.get", "款式编号不能为空！")]
        public void ARequiredParameterLeftOutGivesTheHandlersMessage(string api, string message)
        {
            var r = Api.Call(api, "{}");
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Statements);
        }

        [Fact]
        public void LookPictureIndentTakesTheLastPickDateOfItsOwnIndents()
        {
            var r = Api.Call("business.weixin.wholesale.lookpicture.indent.item.get", "{\"employe_id\":\"E1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("WHERE k.sure > 0 AND k.by_look = 1 AND k.customer_id = a.customer_id", Api.Sql("AS max_pick_date").Single().Sql);
        }

        [Theory]
        [InlineData("畅销款排名", 4)]
        [InlineData("no such title", 0)]
        public void AnUnknownFilterTitleGivesAnEmptyFilter(string title, int lookups)
        {
            var r = Api.Call("business.weixin.cashier.filter.template.get", "{\"title\":\"" + title + "\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("{}", r.Data);
            Assert.Equal(lookups, Api.Sql("dbo.b_looksub").Count);
        }

        [Fact]
        public void StyleInfoChecksBothPowersOfTheSignedInUser()
        {
            var r = Api.Call("business.weixin.bi.styleinfo.main.item.get", "{\"style_id\":\"S1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("U0001", Api.Param("power_id = '100034'", "user_id"));
            Assert.Equal("U0001", Api.Param("power_id = '100043'", "user_id"));
        }

        [Theory]
        [InlineData("business.weixin.bi.vip.retailsub.rank.get", "")]
        [InlineData("business.weixin.bi.vip.retailsub.rank.get", "畅销款排名")]
        [InlineData("business.weixin.bi.retailsub.rank.get", "")]
        [InlineData("business.weixin.bi.retailsub.rank.get", "畅销款排名")]
        public void SubRankTakesAShortOrMissingDateAsItIs(string api, string menu)
        {
            var r = Api.Call(api, "{\"filter_report_menu_name\":\"" + menu + "\",\"pageindex\":\"1\",\"filter_exact\":\"{}\",\"filter_begdate\":\"2025-9-1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var dates = Api.Statements.First(s => s.Parameters.ContainsKey("begdate"));
            Assert.Equal("2025-9-1 00:00:00:000", dates.Parameters["begdate"]);
            Assert.Equal(" 23:59:59:888", dates.Parameters["enddate"]);
        }

        [Fact]
        public void IndentByGroupReadsTheEmployeesDiscountFlagByCode()
        {
            var r = Api.Call("business.weixin.wholesale.indentbygroup.page.get", "{\"group_type\":\"1\",\"pageindex\":\"1\"}",
                Api.Rows(new DbObject { { "by_editdis", 1 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("U0001", Api.Param("from b_employe where code = @code", "code"));
            Assert.Equal(0, r.RecordCount);
        }

        [Fact]
        public void LookFilterReadsTheLookupsOfTheGivenCode()
        {
            var r = Api.Call("business.weixin.lookfilter.get", "{\"code\":\"1029\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("1029", Api.Param("AND code = @code", "code"));
        }

        [Theory]
        [InlineData("按款号", "FROM dbo.b_style AS a", "style")]
        [InlineData("按条码", "WHERE a.tmid = @value", "value")]
        public void StyleCodeLookupReadsTheValueAsTheChosenInputType(string type, string sql, string name)
        {
            var r = Api.Call("business.weixin.cashier.styleid.info.get", "{\"input_type\":\"" + type + "\",\"value\":\"AB1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("AB1", Api.Param(sql, name));
        }

        [Theory]
        [InlineData("1", false, "insert into")]
        [InlineData("1", true, "【系统】单据款式流水码重复！")]
        [InlineData("-1", false, "【系统】单据没有扫描过此流水码或已扫出！")]
        [InlineData("-1", true, "delete from")]
        public void ASerialCodeScanAddsOnceAndRemovesOnlyWhatWasScanned(string nums, bool scanned, string outcome)
        {
            var r = Api.Call("business.weixin.cashier.tmrule.item.add",
                "{\"input_nums\":\"" + nums + "\",\"input_nums_out_args\":\"false\",\"menuid\":\"2001010\",\"code\":\"B1\",\"tmid\":\"T9\",\"clothingid\":\"K9\",\"clothing_id\":\"C9\"}",
                scanned ? Api.Rows(new DbObject("id", "F1")) : Api.Rows());
            var check = Api.Statements.First();
            Assert.Equal("T9", check.Parameters["tmid"]);
            Assert.Equal(1, check.Parameters["dtype"]);
            if (outcome.StartsWith("【"))
            {
                Assert.False(r.Success);
                Assert.Equal(outcome, r.MessageInfo);
                Assert.Single(Api.Statements);
                return;
            }
            Assert.True(r.Success, r.MessageInfo);
            var write = Api.Statements.Last();
            Assert.Contains(outcome, write.Sql, System.StringComparison.OrdinalIgnoreCase);
            Assert.Equal("T9", write.Parameters["tmid"]);
            if (nums == "1")
            {
                Assert.Equal("K9", write.Parameters["clothingid"]);
                Assert.Equal("C9", write.Parameters["clothing_id"]);
                Assert.Equal("admin", write.Parameters["cr_name"]);
            }
        }

        [Fact]
        public void TheDepotLevelFilterMatchesTheLevelColumn()
        {
            var r = Api.Call("business.weixin.cashier.filter.temp.add",
                "{\"filter_exact\":\"{\\\"filter_dpt_level\\\":[{\\\"group_filter\\\":\\\"filter_dpt_level\\\",\\\"group_value\\\":\\\"A\\\"}]}\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("AS d ON a.st_level = d.group_value", Api.Sql("FROM dbo.b_depot AS a").Single().Sql);
        }

        [Theory]
        [InlineData("false", "dbpower.dbo.power_outdptU0001 ")]
        [InlineData("true", "dbpower.dbo.power_outdptemp_U0001 ")]
        public void SavingTheReturnWarehouseChoiceWritesItsPowerTable(string byemp, string table)
        {
            var r = Api.Call("business.weixin.dialog.power.edit",
                "{\"d_type\":\"选择退货仓\",\"chk_type\":\"all\",\"byemp\":\"" + byemp + "\",\"user_id\":\"P1\"}",
                Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("UPDATE a SET selection = 1 FROM " + table));
        }

        static CloudDataEntity RequisitionCheck(params DbArray[] rows)
        {
            return Api.Call("business.weixin.system.form.check.get", "{\"id\":\"I1\",\"dtype\":\"需求单\",\"states\":\"1\"}",
                request => request.SystemParams["P1002034"] = true, rows);
        }

        [Fact]
        public void BoxApportioningWithNoOrderStyleInTheQuotaWritesNothing()
        {
            var r = RequisitionCheck(Api.Rows(new DbObject("style_id", "S1")), Api.Rows(new DbObject { { "clothing_id", "C1" }, { "nums", 1 } }),
                Api.Rows(new DbObject("boxid", "L00001")), Api.Rows(new DbObject { { "style_id", "S2" }, { "sure", 1 } }),
                Api.Rows(new DbObject("style_id", "S9")));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Empty(Api.Sql("insert into u_indentsub"));
        }

        [Fact]
        public void BoxApportioningKeepsATargetItemWhoseIdHoldsAnotherTargetsId()
        {
            // Target 12 is reached from two items and merged; target 123 from one, and is written
            // on its own.
            var r = RequisitionCheck(Api.Rows(new DbObject("style_id", "S1")),
                Api.Rows(new DbObject { { "clothing_id", "C1" }, { "nums", 1 } }, new DbObject { { "clothing_id", "C2" }, { "nums", 1 } }, new DbObject { { "clothing_id", "C3" }, { "nums", 2 } }),
                Api.Rows(new DbObject("boxid", "L00001")), Api.Rows(new DbObject { { "style_id", "S1" }, { "sure", 1 } }),
                Api.Rows(new DbObject("style_id", "S9")),
                Api.Rows(new DbObject { { "dp_clothing_id", "12" }, { "clothing_id", "C1" }, { "nums", 3 } }, new DbObject { { "dp_clothing_id", "12" }, { "clothing_id", "C2" }, { "nums", 3 } },
                    new DbObject { { "dp_clothing_id", "123" }, { "clothing_id", "C3" }, { "nums", 5 } }));
            Assert.True(r.Success, r.MessageInfo);
            var batch = Api.Sql("insert into u_indentsub").Single().Sql;
            Assert.Contains("AND clothing_id='12';", batch);
            Assert.Contains("AND clothing_id='123';", batch);
        }

        const string Range = "\"filter_exact\":\"{}\",\"pageindex\":\"1\",\"filter_begdate\":\"2026-01-01\",\"filter_enddate\":\"2026-01-31\"";

        /// <summary>The text of the one statement holding from, from there up to the next to.</summary>
        static string Part(string from, string to)
        {
            var sql = Api.Sql(from).Single().Sql;
            sql = sql.Substring(sql.IndexOf(from));
            return sql.Substring(0, sql.IndexOf(to, from.Length));
        }

        [Theory]
        [InlineData("business.weixin.bi.vip.retail.rank.get", "会员总览指标", "店铺")]
        [InlineData("business.weixin.bi.new.vip.retail.rank.get", "会员纳新指标", "店铺地区")]
        [InlineData("business.weixin.bi.retail.btrate.get", "销售排名", "店铺省份")]
        [InlineData("business.weixin.bi.vip.retail.btrate.get", "会员总览指标", "店铺")]
        [InlineData("business.weixin.bi.vip.retailsub.rank.get", "畅销款排名", "")]
        [InlineData("business.weixin.bi.vip.retailsub.rank.get", "", "")]
        public void ARankingsTopNKeepsTheLeadingGroups(string api, string menu, string group)
        {
            var r = Api.Call(api, "{\"filter_report_menu_name\":\"" + menu + "\",\"filter_group\":\"" + group + "\",\"filter_dtype\":\"按款汇总\",\"filter_data\":\"[]\"," + Range + "}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Matches(@"SELECT TOP 100\b[^;]*?\nGROUP BY [^\n]*\nORDER BY SUM\(", Api.Sql("SELECT TOP 100").Single().Sql);
        }

        [Fact]
        public void SellThroughCountsOnlyConfirmedRetailBillsAsSold()
        {
            var r = Api.Call("business.weixin.bi.retail.rank.get", "{\"filter_report_menu_name\":\"售罄率\",\"filter_group\":\"店铺地区\",\"filter_data\":\"[]\",\"filter_exact\":\"{}\",\"pageindex\":\"1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("WHERE a.sure > 0", Part("FROM dbo.u_retail AS a", "INSERT INTO"));
        }

        [Fact]
        public void RetailSummaryComparesThePriorPeriodsOnTheSameItems()
        {
            var r = Api.Call("business.weixin.bi.retail.item.get", "{\"filter_group\":\"款号\",\"filter_data\":\"{\\\"clothing_id\\\":\\\"C1\\\"}\"," + Range + "}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("AS th ON b.clothing_id = th.id", Part("FROM #temp_tb AS a", "GROUP BY"));
            Assert.Contains("AS th ON b.clothing_id = th.id", Part("FROM #temp_hb AS a", "GROUP BY"));
        }

        [Fact]
        public void YearOnYearByStoreAndStyleCountsOnlyThePermittedStyles()
        {
            var r = Api.Call("business.weixin.bi.retail.btrate.get", "{\"filter_group\":\"店铺+款式\"," + Range + "}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("AS cloth ON b.clothing_id = cloth.clothing_id", Part("FROM #temp_re AS tb", "GROUP BY"));
            Assert.Contains("AS cloth ON b.clothing_id = cloth.clothing_id", Part("FROM #temp_tb AS tb", "GROUP BY"));
        }

        [Theory]
        [InlineData("business.weixin.bi.new.vip.retail.rank.get", "会员纳新指标", "店铺省份")]
        [InlineData("business.weixin.bi.new.vip.retail.rank.get", "会员纳新指标", "店铺")]
        [InlineData("business.weixin.bi.vip.retail.rank.get", "会员总览指标", "店铺省份")]
        [InlineData("business.weixin.bi.vip.retail.rank.get", "会员总览指标", "店铺")]
        public void MemberRankingsCountOnlyMembersOfPermittedStores(string api, string menu, string group)
        {
            var r = Api.Call(api, "{\"filter_report_menu_name\":\"" + menu + "\",\"filter_group\":\"" + group + "\",\"filter_data\":\"[]\"," + Range + "}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("AS dpt ON a.depot_id = dpt.id", Part("FROM vip_user AS a", "WHERE"));
        }

        [Fact]
        public void SalesDetailRankingDropsSt_wlStylesAndNamesEveryReceiptSalesperson()
        {
            var r = Api.Call("business.weixin.bi.retailsub.rank.get", "{\"filter_dtype\":\"按单+款号汇总\"," + Range + "}",
                request => request.SystemParams["P1001303"] = true);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("ISNULL(t2.st_wl,0) = 1 AND b.clothing_id = t1.id", Part("INTO #temp_main", "IF OBJECT_ID"));
            var names = Part("UPDATE a SET a.employe_name", ";");
            Assert.Contains("FROM #temp_merge AS a", names);
            Assert.Contains("SELECT c.name + ", names);
        }

        [Theory]
        [InlineData("business.weixin.bi.vip.retail.rank.get")]
        [InlineData("business.weixin.bi.vip.retail.btrate.get")]
        [InlineData("business.weixin.bi.vip.retailsub.rank.get")]
        [InlineData("business.weixin.bi.vip.retail.item.get")]
        public void MemberReportsTakeAnEmptyMemberIdAsNoMember(string api)
        {
            var r = Api.Call(api, "{\"filter_report_menu_name\":\"会员总览指标\",\"filter_group\":\"店铺\",\"filter_dtype\":\"按款汇总\",\"filter_data\":\"[]\"," + Range + "}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains(Api.Statements, s => s.Sql.Contains("ISNULL(NULLIF(a.vipuser_id, ''), '0') != '0'"));
        }

        [Fact]
        public void MemberDetailRankingBySalespersonPerBillGivesItsBillsTheirOwnAlias()
        {
            var r = Api.Call("business.weixin.bi.vip.retailsub.rank.get", "{\"filter_group\":\"营业员-按单\",\"filter_data\":\"{\\\"employe_id\\\":\\\"E1\\\"}\",\"filter_dtype\":\"按款汇总\"," + Range + "}");
            Assert.True(r.Success, r.MessageInfo);
            var main = Part("INTO #temp_main", "WHERE 1 = 1");
            Assert.Contains("LEFT JOIN b_employe AS c ON", main);
            Assert.Contains(") AS emp ON a.id = emp.code", main);
        }

        [Theory]
        [InlineData("business.weixin.bi.retailsub.rank.get")]
        [InlineData("business.weixin.bi.vip.retailsub.rank.get")]
        public void BestsellerFillInDropsSt_wlItemsByClothingAndGivesTheLaunchDay(string api)
        {
            var r = Api.Call(api, "{\"filter_report_menu_name\":\"畅销款排名\",\"filter_dtype\":\"按款汇总\"," + Range + "}",
                request => request.SystemParams["P1001303"] = true);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("AND b.clothing_id = t1.id", Part("INTO #temp_main_lj", "--"));
            Assert.Contains(Api.Statements, s => s.Sql.Contains("a.st_dh_date = CONVERT(VARCHAR(10),b.sure_date,120)"));
        }

        [Theory]
        [InlineData("按款汇总", "t1.style_id = a.style_id)")]
        [InlineData("按款色汇总", "t1.style_id = a.style_id AND t1.color_id = a.color_id)")]
        public void MemberBestsellerFillInAddsOnlyItemsWithoutASalesRow(string dtype, string key)
        {
            var r = Api.Call("business.weixin.bi.vip.retailsub.rank.get", "{\"filter_report_menu_name\":\"畅销款排名\",\"filter_dtype\":\"" + dtype + "\"," + Range + "}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("WHERE NOT EXISTS(SELECT TOP 1 1 FROM #temp_group AS t1 WHERE " + key, Part("INSERT INTO #temp_group", "GROUP BY"));
        }

        // Filter state 3 keeps the requisitions that stock can cover: again_states is stored in the
        // temp table for each of its rows before the others are deleted, and the page is read after.
        [Fact]
        public void RequisitionsStockCanCoverAreKeptAndPagedAfterTheDelete()
        {
            var r = Api.Call("business.weixin.wholesale.indent.page.get", "{\"pageindex\":\"1\",\"filterData\":\"{\\\"filter_states\\\":\\\"3\\\"}\"}",
                Api.Rows(), Api.Rows(), Api.Rows(new DbObject { { "id", "I1" }, { "setdepot_id", "W1" }, { "states", 2 } }),
                Api.Rows(new DbObject { { "again_states", 1 } }), Api.Rows(), Api.Rows(new DbObject { { "id", "I1" }, { "again_states", 1 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(1, Api.Param("SET again_states = @again_states", "again_states"));
            Assert.Equal("I1", Api.Param("SET again_states = @again_states", "indent_id"));
            var sql = Api.Statements.Select(s => s.Sql).ToList();
            Assert.InRange(sql.FindIndex(s => s.StartsWith("DELETE a FROM")), sql.FindIndex(s => s.Contains("SET again_states")) + 1, sql.FindLastIndex(s => s.Contains("row_number()")) - 1);
            Assert.Contains("I1", r.Data);
        }

        // The data call reads the temp table the report's first call made and handed back, and no other table.
        [Theory]
        [InlineData("business.weixin.bi.report.frame.columns.get", "business.weixin.bi.report.frame.sql.execute")]
        [InlineData("business.weixin.bi.chart.frame.columns.get", "business.weixin.bi.chart.frame.sql.execute")]
        public void AReportsDataIsReadOnlyFromATempTableOfTheCall(string columns, string execute)
        {
            var first = Api.Call(columns, "{\"id\":\"R1\",\"query\":\"1\"}",
                Api.Rows(new DbObject { { "id", "R1" }, { "sql_query", "SELECT 1 AS n INTO @@temptable" } }));
            Assert.True(first.Success, first.MessageInfo);
            var r = Api.Call(execute, "{\"temp\":\"" + first.Data + "\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("FROM " + first.Data + " AS a"));
            r = Api.Call(execute, "{\"temp\":\"dbo.plat_user\"}");
            Assert.False(r.Success);
            Assert.Equal("报表数据无效！", r.MessageInfo);
            Assert.Empty(Api.Statements);
        }

        [Theory]
        [InlineData("business.weixin.dialog.power.get", "")]
        [InlineData("business.weixin.dialog.power.edit", "all")]
        [InlineData("business.weixin.dialog.power.edit", "no_all")]
        public void ASearchOfJustTheMarkerMatchesFromTheStartOfAnyValue(string api, string chk)
        {
            var r = Api.Call(api, "{\"d_type\":\"选择店铺\",\"chk_type\":\"" + chk + "\",\"search\":\"#\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("", Api.Param("a.name_id LIKE @search_value + '%'", "search_value"));
        }
    }
}

using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    // The Depot parts (013 DataAccess, 012 BusinessLogic) through the start's entry.
    public class DepotTests
    {
        static void Ok(CloudDataEntity r) { Assert.True(r.Success, r.MessageInfo); }

        static void Fails(CloudDataEntity r, string message)
        {
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
        }

        // ---- one call of each handler class ----

        [Fact]
        public void AdvanceRetailActivityAddTakesABillCode()
        {
            var r = Api.Call("business.advance.retail.act.item.add", "{\"name\":\"A1\"}");
            Ok(r);
            Assert.Equal("预售活动方案", Api.Param("update sys_formbill_serial", "form_type"));
            var insert = Api.Sql("insert into u_presell ").Single();
            Assert.Matches("^\\d{8}00001$", (string)insert.Parameters["code"]);
            Assert.Equal(insert.Parameters["code"], JsonHelper.JsonToDbObject(r.Data).GetString("code"));
        }

        [Fact]
        public void AdvanceRetailChkPageQueriesTheOrders()
        {
            Ok(Api.Call("business.advance.retail.page.get", "{\"filter_states\":\"1\"}"));
            Assert.Contains("AND a.states = 1 AND a.chk_sure = 1 AND a.sure = 0", Api.Sql("FROM u_order AS a").Single().Sql);
        }

        [Fact]
        public void DayKnotAddAnswersTheDayKnotThatExists()
        {
            var r = Api.Call("business.depotknot.item.add", "{\"depot_id\":\"D01\",\"cr_date\":\"2026-12-01\"}",
                Api.Rows(new DbObject { { "id", "K1" }, { "code", "DK001" }, { "states", 0 } }));
            Fails(r, "当天已存在日结单！");
            Assert.Equal("DK001", JsonHelper.JsonToDbObject(r.Data).GetString("code"));
            Assert.Equal("D01", Api.Param("from u_depotknot a where a.depot_id=@depot_id", "depot_id"));
            Assert.Equal("K1", Api.Param("MERGE u_depotknot_skfs", "id"));
            Assert.Empty(Api.Sql("sys_formbill_serial"));
        }

        [Fact]
        public void DayEndMonitorSetsTheDepotsDate()
        {
            Ok(Api.Call("business.depot.dayend.monitor.date.set", "{\"depot_id\":\"D02\"}"));
            Assert.Equal("D02", Api.Param("FROM dbo.u_depotdayend WHERE depot_id", "depot_id"));
            Assert.Equal("D02", Api.Param("MERGE dbo.u_depotdayend", "depot_id"));
            Assert.Equal("admin", Api.Param("MERGE dbo.u_depotdayend", "up_name"));
            Fails(Api.Call("business.depot.dayend.monitor.date.set", "{}"), "店铺编号不能为空！");
            Assert.Empty(Api.Statements);
        }

        [Theory]
        [InlineData("business.depotindentdh.page.get", "{\"filter_d_type\":\"9\"}", 0)]
        [InlineData("business.depotindentbh.page.get", "{}", 1)]
        public void DepotIndentPagesSetTheKindOfIndent(string api, string json, int kind)
        {
            Ok(Api.Call(api, json));
            Assert.Equal(kind, Api.Param("FROM dbo.u_indent a", "d_type"));
        }

        [Fact]
        public void DepotIndentPageCountsEachSellOfEqualQuantity()
        {
            Ok(Api.Call("business.depotindentdh.page.get", "{}"));
            Assert.Contains("SELECT DISTINCT t1.cz_id,t2.id,t2.znums", Api.Sql("FROM dbo.u_indent a").Single().Sql);
        }

        [Fact]
        public void DepotMoveSetPageQueriesTheMoves()
        {
            Ok(Api.Call("business.depotmoveset.page.get", "{}"));
            Assert.Single(Api.Sql("FROM u_move AS a"));
        }

        [Fact]
        public void DepotMoveFieldsDropCrossRegionWithoutTheSwitch()
        {
            var r = Api.Call("business.depotmoveset.qfields.get");
            Ok(r);
            var ids = JsonHelper.JsonToDbArray(r.Data).Select(f => f.GetInt32("FieldId")).ToList();
            Assert.Contains(100001, ids);
            Assert.DoesNotContain(190001, ids);
        }

        [Fact]
        public void DepotMoveNeedsSendMakesTheMoveBill()
        {
            var r = Api.Call("business.moveplan.setdepot.needstates.send", "{\"id\":\"MP1\"}",
                Api.Rows(new DbObject { { "d_type", "0" }, { "states", 0 } }),
                Api.Rows(new DbObject { { "code", "M001" } }));
            Ok(r);
            Assert.Equal("仓店调拨发货单[M001]生成成功!", r.MessageInfo);
            Assert.Single(Api.Sql("commit transaction"));
        }

        [Fact]
        public void DepotMoveNeedsSubEditReplacesTheLineOfTheSku()
        {
            Ok(Api.Call("business.moveplan.need.sub.edit", "{\"id\":\"MP1\",\"style_id\":\"S1\",\"color_id\":\"C1\",\"sizeid\":\"Z1\",\"style_code\":\"SC1\",\"nums\":\"2\"}",
                Api.Rows(new DbObject { { "clothing_id", "K1" } }), Api.Rows(new DbObject { { "znums", 2 }, { "spsums", 0 }, { "jcsums", 0 }, { "xpsums", 0 }, { "jpsums", 0 }, { "getxpsums", 0 }, { "getspsums", 0 } })));
            var edit = Api.Sql("UPDATE u_moveplansub SET nums=@nums").Single();
            Assert.StartsWith("delete from u_moveplansub", edit.Sql);
            Assert.Equal("K1", edit.Parameters["clothing_id"]);
            Assert.Equal("2", edit.Parameters["nums"]);
            Assert.Single(Api.Sql("commit transaction"));
        }

        [Fact]
        public void DepotOutindentPageQueriesTheReturnRequests()
        {
            Ok(Api.Call("business.depotoutindentsq.page.get", "{}"));
            Assert.Single(Api.Sql("FROM dbo.u_outindentsq AS a"));
        }

        [Fact]
        public void DepotSalesEmpPlanAddStoresTheNewCode()
        {
            var r = Api.Call("business.depotsalesemp.item.add", "{\"id\":\"E1\",\"st_year\":\"2026\"}");
            Ok(r);
            Assert.Equal("u_dpt_salesemp", Api.Param("update sys_formbill_serial", "form_type"));
            var insert = Api.Sql("insert into u_dpt_salesemp ").Single();
            Assert.Equal(r.Data, insert.Parameters["code"]);
            Assert.Equal("E1", insert.Parameters["id"]);
        }

        [Fact]
        public void DepotSalesPlanEditOfAMissingBillIsRefused()
        {
            Fails(Api.Call("business.dptsalesplan.item.edit", "{\"id\":\"P1\"}"), "【系统】单据已删除，不允许此操作！");
            Assert.Equal("P1", Api.Param("select * from u_dpt_salesplan where id = @id", "id"));
            Assert.Empty(Api.Sql("update "));
        }

        [Fact]
        public void DepotSalesPlanPostSetsTheDailyAmountOfMatchedRows()
        {
            var plan = new DbObject { { "id", "P1" }, { "chk_sure", 1 }, { "sure", 0 } };
            Ok(Api.Call("business.dptsales.plan.chksure.set", "{\"id\":\"P1\",\"states\":2,\"date\":\"2026-12-01\"}", Api.Rows(plan)));
            Assert.Contains("a.st_day_sums = b.sums / dbo.func_get_days(b.st_year,b.st_month);", Api.Sql("MERGE INTO s_dpt_salesplan").Single().Sql);
        }

        [Fact]
        public void DepotSellPageQueriesTheSells()
        {
            Ok(Api.Call("business.depotsell.page.get", "{}"));
            Assert.Single(Api.Sql("FROM dbo.u_sell a"));
        }

        [Fact]
        public void DepotSellFieldsKeepThePriceForPriceViewers()
        {
            var r = Api.Call("business.depotsellset.qfields.get");
            Ok(r);
            Assert.Contains(JsonHelper.JsonToDbArray(r.Data), f => f.GetInt32("FieldId") == 100020);
        }

        [Fact]
        public void DepotVipEditsTheMobileOfOneVip()
        {
            Ok(Api.Call("business.depotvipuser.birthmobtel.item.edit", "{\"type\":\"1001\",\"id\":\"V1\",\"mobtel\":\"13800000000\"}"));
            var update = Api.Sql("update vip_user set").Single();
            Assert.EndsWith("where id=@w_id", update.Sql);
            Assert.Equal("V1", update.Parameters["w_id"]);
            Assert.Equal("13800000000", update.Parameters["sms_phone"]);
        }

        [Fact]
        public void DepotVipMobileOfAnotherVipIsRefused()
        {
            var r = Api.Call("business.depotvipuser.birthmobtel.item.edit", "{\"type\":\"1001\",\"id\":\"V1\",\"mobtel\":\"13800000000\"}",
                Api.Rows(new DbObject { { "id", "V2" } }));
            Fails(r, "手机号码已被其他会员注册！");
            Assert.Empty(Api.Sql("update vip_user"));
        }

        [Theory]
        [InlineData("business.depot.formfields.retailquery.get")]
        [InlineData("business.depot.moveplan.query.fields.get")]
        [InlineData("business.depotindentdh.qfields.get")]
        [InlineData("business.depotindentbh.qfields.get")]
        [InlineData("business.depotoutindentsq.qfields.get")]
        [InlineData("business.depotoutindentset.qfields.get")]
        public void FieldListsStartWithTheBillCode(string api)
        {
            var r = Api.Call(api);
            Ok(r);
            var first = JsonHelper.JsonToDbArray(r.Data)[0];
            Assert.Equal(100001, first.GetInt32("FieldId"));
            Assert.Equal("code", first.GetString("Field"));
        }

        [Fact]
        public void PromoteBatchCancelReadsTheSalesFromACopiedTable()
        {
            Ok(Api.Call("business.depot.retail.salespro.batchset", "{\"type\":\"2\",\"salespro_id\":\"S1\",\"retail_ids\":\"[{\\\"id\\\":\\\"R1\\\"}]\"}"));
            var table = Api.Sql("create table ").Single().Sql.Split(' ')[2];
            Assert.Equal("R1", Api.Param("insert into " + table, "id"));
            Assert.Contains("delete from u_retailsalespro", Api.Sql("select aa.id from " + table + " aa)").Single().Sql);
        }

        // Rounding up or down works at the depot's decimal places (P1103 1); the last line takes what
        // is left of the total over its pieces, a return's pieces too.
        [Theory]
        [InlineData("只入不舍", 2, 10.25, 10.3, 5.15)]
        [InlineData("只舍不入", 2, 10.25, 10.2, 5.1)]
        [InlineData("正常收银", -2, -10.25, -10.25, 5.125)]
        public void PromoteRunRoundsAtTheDepotsPlacesAndPricesTheLastLinePerPiece(string rule, int nums, decimal spsums, decimal rounded, decimal price)
        {
            Ok(Api.Call("business.depot.promote.pro.run", "{\"order_id\":\"O1\",\"sales_id\":\"S1\"}",
                Api.Rows(new DbObject("paramjson", "{\"P1102\":\"" + rule + "\",\"P1103\":1}")),
                Api.Rows(new DbObject { { "id", "O1" }, { "spsums", spsums }, { "cxsums", 0m }, { "yhsums", 0m } }),
                Api.Rows(new DbObject { { "id", "L1" }, { "x_price", 10m }, { "s_price", 5m }, { "discount", 0.5m }, { "nums", nums } }),
                Api.Rows(new DbObject("sums", 0m))));
            Assert.Equal(rounded, (decimal)Api.Param("update dbo.u_order set", "u_oldspsums"));
            Assert.Equal(price, (decimal)Api.Param("update dbo.u_ordersub", "s_price"));
        }

        // A date-range refresh rounds each sale's invoice prices by its own shop's settings, not the user's (D01).
        [Fact]
        public void ScRefreshRoundsBySettingsOfTheSalesShop()
        {
            Ok(Api.Call("business.depot.sc.refresh", "{\"refresh_type\":\"1\",\"begdate\":\"2024-01-01\",\"enddate\":\"2024-01-31\"}",
                Api.Rows(new DbObject("id", "D02")),
                Api.Rows(new DbObject { { "id", "R1" }, { "code", "C1" } }),
                Api.Rows(new DbObject { { "id", "L1" }, { "nums", 1 }, { "s_price", 10m }, { "x_price", 10m } })));
            Assert.Equal("D02", Api.Param("select * from b_depot", "depot_id"));
        }

        [Fact]
        public void PromoteBatchSetRollsBackWhenNothingIsSet()
        {
            Fails(Api.Call("business.depot.retail.salespro.batchset", "{\"type\":\"1\",\"salespro_id\":\"S1\",\"retail_ids\":\"[{\\\"id\\\":\\\"R1\\\"}]\"}"),
                "设置促销方案失败！");
            Assert.Single(Api.Sql("rollback transaction"));
            Assert.Empty(Api.Sql("commit transaction"));
        }

        [Fact]
        public void RepairRecordAddTakesCodesOfTheRepairTable()
        {
            var r = Api.Call("business.depot.repairrecord.item.add", "{}");
            Ok(r);
            Assert.Equal(2, Api.Sql("update sys_formbill_serial").Count(s => (string)s.Parameters["form_type"] == "c_productmaintain"));
            Assert.Matches("^\\d{8}\\d{5}$", JsonHelper.JsonToDbObject(r.Data).GetString("productid"));
        }

        [Fact]
        public void RetailSummaryCountsTheRetails()
        {
            Ok(Api.Call("business.retailsummary.retail.count", "{}"));
            Assert.Contains("FROM dbo.u_retail a", Api.Sql("SELECT COUNT(DISTINCT a.id) AS cnt").Single().Sql);
        }

        // "所有单据" only drops the date filter; the user's depot and style permissions still apply.
        [Theory]
        [InlineData("business.retailsummary.retail.count", "AS cnt")]
        [InlineData("business.retailsummary.retail.get", "select a.id into #retail")]
        public void RetailSummaryOfAllBillsKeepsTheUsersDepotsAndStyles(string api, string sql)
        {
            Ok(Api.Call(api, "{\"combox\":\"所有单据\",\"text\":\"\"}"));
            var s = Api.Sql(sql).Single().Sql;
            Assert.Contains("a.depot_id in(select id from dbpower.dbo.power_dptemp_U0001", s);
            Assert.Contains("dbpower.dbo.power_styemp_U0001 t2 where t1.style_id=t2.id", s);
        }

        [Theory]
        [InlineData("{}", "顾客姓名为必填项！")]
        [InlineData("{\"st_name\":\"Li\"}", "手机号码为必填项！")]
        [InlineData("{\"st_name\":\"Li\",\"st_mobile\":\"123\"}", "请输入正确的手机号码！")]
        [InlineData("{\"st_name\":\"Li\",\"st_mobile\":\"13800000000\"}", "VIP卡号为必填项！")]
        [InlineData("{\"st_name\":\"Li\",\"st_mobile\":\"13800000000\",\"vipcode\":\"C1\",\"nums\":\"-1\"}", "所订数量必须大于0！")]
        public void RetaildjAddChecksTheCustomer(string json, string message)
        {
            Fails(Api.Call("business.depot.retaildj.item.add", json), message);
            Assert.Empty(Api.Sql("insert into"));
        }

        [Fact]
        public void StockQueryLooksUpTheBarcode()
        {
            Ok(Api.Call("business.depot.stock.query.search", "{\"filter_search_text\":\"690001\"}"));
            Assert.Equal("690001", Api.Param("from b_clothingsub WHERE tmid = @code", "code"));
        }

        [Fact]
        public void TmpRetailAddNeedsTheDepot()
        {
            Fails(Api.Call("business.tmpretail.item.add", "{\"id\":\"T1\"}"), "店铺编号不能为空！");
            Ok(Api.Call("business.tmpretail.item.add", "{\"id\":\"T1\",\"depot_id\":\"D01\"}"));
            Assert.Equal("D01", Api.Statements.Single().Parameters["depot_id"]);
        }

        [Fact]
        public void TmpRetailSubSaveReplacesTheLinesInOneTransaction()
        {
            Ok(Api.Call("business.tmpretail.sub.save", "{\"id\":\"T1\",\"style_id\":\"S1\",\"nums\":\"2\"}"));
            var sql = Api.Statements.Select(s => s.Sql).ToList();
            Assert.Equal("begin transaction", sql.First());
            Assert.StartsWith("delete from u_tmpretailsub", sql[1]);
            Assert.Equal("commit transaction", sql.Last());
        }

        // ---- the approval states of a pre-sale order ----

        [Theory]
        [InlineData(1, 2, 1, 1, "", "单据已提货，不允许此操作！")]
        [InlineData(2, 3, 1, 1, "no", "单据已退款，不允许此操作！")]
        [InlineData(1, 1, 1, 0, "", "单据已审批通过，不允许此操作！")]
        [InlineData(2, 1, 0, 0, "", "驳回备注不允许为空，请填写驳回备注！")]
        [InlineData(2, -1, 1, 1, "no", "单据已审批驳回，不允许此操作！")]
        public void AdvanceRetailStatesRefuseFinalOrRepeatedSteps(int to, int states, int chk, int sure, string comment, string message)
        {
            var json = "{\"id\":\"O1\",\"states\":" + to + ",\"comment\":\"" + comment + "\"}";
            var order = new DbObject { { "id", "O1" }, { "states", states }, { "chk_sure", chk }, { "sure", sure } };
            Fails(Api.Call("business.advance.retail.states.edit", json, Api.Rows(order)), message);
            Assert.Empty(Api.Sql("UPDATE u_order"));
        }

        [Theory]
        [InlineData(1, "UPDATE u_order SET states = 1,chk_sure = 1")]
        [InlineData(2, "UPDATE u_order SET states = -1,chk_sure = 1")]
        public void AdvanceRetailStatesApproveOrReject(int to, string update)
        {
            var json = "{\"id\":\"O1\",\"states\":" + to + ",\"comment\":\"why\"}";
            var order = new DbObject { { "id", "O1" }, { "states", 1 }, { "chk_sure", 0 }, { "sure", 0 } };
            Ok(Api.Call("business.advance.retail.states.edit", json, Api.Rows(order)));
            Assert.Equal("O1", Api.Param(update, "id"));
            Assert.Equal("why", Api.Param(update, "comment"));
        }

        [Fact]
        public void AdvanceRetailStatesOfAMissingOrderIsRefused()
        {
            Fails(Api.Call("business.advance.retail.states.edit", "{\"id\":\"O1\",\"states\":1}"), "单据不存在，不允许此操作！");
        }

        [Fact]
        public void AdvanceRetailActivityAddStoresTheRequestedStyleType()
        {
            Ok(Api.Call("business.advance.retail.act.item.add", "{\"s_style_type\":2}"));
            var insert = Api.Sql("insert into u_presell ").Single();
            Assert.Equal(2, insert.Parameters["s_style_type"]);
            Assert.False(insert.Parameters.ContainsKey("s_style_types"));
        }

        [Theory]
        [InlineData("business.depotmoveget.cynums.add", "insert into u_move ")]
        [InlineData("business.dptmsellset.cynums.add", "insert into u_msell ")]
        public void ADiscrepancyBillKeepsTheMerchantOfItsTransfer(string api, string insert)
        {
            var bill = new DbObject { { "id", "V1" }, { "code", "DB1" }, { "sure", 1 }, { "get_sure", 1 }, { "merchant_id", "M2" }, { "setmerchant_id", "M1" } };
            var totals = new DbObject { { "znums", 1 }, { "spsums", 1m }, { "jcsums", 1m }, { "xpsums", 1m }, { "jpsums", 1m }, { "getxpsums", 1m }, { "getspsums", 1m } };
            Ok(Api.Call(api, "{\"id\":\"V1\"}", Api.Rows(bill), Api.Rows(), Api.Rows(new DbObject { { "x", 1 } }), Api.Rows(), Api.Rows(totals)));
            Assert.Equal("M2", Api.Param(insert, "merchant_id"));
        }

        [Fact]
        public void RevokingThePostOfASalesEmpPlanLeavesItAudited()
        {
            var plan = new DbObject { { "id", "E1" }, { "chk_sure", 1 }, { "sure", 2 } };
            Ok(Api.Call("business.depotsalesemp.plan.chksure.set", "{\"id\":\"E1\",\"states\":4}", Api.Rows(plan)));
            Assert.Equal(0, Api.Param("update u_dpt_salesemp set", "sure"));
            Assert.Equal(1, Api.Param("update u_dpt_salesemp set", "states"));
        }

        [Fact]
        public void ARechargeWhoseCouponIsNotGivenIsRefused()
        {
            var json = "{\"data\":\"{\\\"d_type\\\":0,\\\"id\\\":\\\"B1\\\",\\\"vipuser_id\\\":\\\"V1\\\",\\\"balance\\\":100}\",\"skfs\":\"[]\",\"balancepro_id\":\"P1\"}";
            var r = Api.Call("business.depotvipuser.balance.list.add", json,
                Api.Rows(new DbObject { { "ticket_id", "T1" }, { "ticket_nums", 0 } }), Api.Rows(new DbObject { { "vipcode", "C1" } }), Api.Rows(),
                Api.Rows(new DbObject { { "id", "K1" }, { "s_begdate", "2026-01-01" }, { "s_enddate", "2099-12-31" } }));
            Fails(r, "优惠券赠与失败，充值未完成！");
            Assert.Empty(Api.Sql("commit transaction"));
        }
    }
}

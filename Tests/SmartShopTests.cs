using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    public class SmartShopTests
    {
        // ---- one call of each handler class ----

        [Fact]
        public void AutomaticDeliveryListsTheVisibleDepotsWithTheirSettings()
        {
            var r = Api.Call("business.smartshop.automaticdelivery.data.get", "{}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("[]", r.Data);
            var q = Assert.Single(Api.Sql("LEFT JOIN u_automaticdelivery vice"));
            Assert.Contains("INNER JOIN #getdpt", q.Sql);
            Assert.Contains("power_getdptemp_", q.Sql);
        }

        [Fact]
        public void DepotIndentBhpicEditStoresTheItemOfTheDepot()
        {
            var r = Api.Call("business.smartshop.depotindentbhpic.data.edit",
                "{\"depot_id\":\"D1\",\"clothing_id\":\"C9\",\"nums\":4,\"comment\":\"x\"}");
            Assert.True(r.Success, r.MessageInfo);
            var s = Assert.Single(Api.Sql("MERGE INTO dbo.q_depot_indentbh_pic"));
            Assert.Equal("D01", s.Parameters["depot_id"]);   // the caller's own store, not the request's depot_id
            Assert.Equal("C9", s.Parameters["clothing_id"]);
            Assert.Equal(4, s.Parameters["nums"]);
        }

        [Fact]
        public void DepotMovePlanDataIsACrossReportOfSizesSummingQuantities()
        {
            var r = Api.Call("business.smartshop.moveplan.data.get", "{}");
            Assert.True(r.Success, r.MessageInfo);
            var report = JsonHelper.JsonToDbObject(r.Data);
            Assert.Equal("queryMovePlanData", report.GetString("report_query"));
            Assert.True(report.GetBoolean("bycross"));
            Assert.Equal("a.sizeid", report.GetArray("CrossFields").Single().GetString("Field"));
            Assert.Equal("a.nums", report.GetArray("SummanyFields").Single().GetString("Field"));
            Assert.Equal(10, report.GetArray("GroupFields").Count);
            Assert.Empty(Api.Statements);
        }

        [Theory]
        [InlineData(5, 0, "没有选择收货地，不允许此操作！")]
        [InlineData(1001, 3, "选择的款式数量超出系统设定的值【1000】")]
        [InlineData(1000, 3, null)]
        public void DepotQuotaNeedsReceivingDepotsAndAtMostAThousandStyles(int styles, int depots, string message)
        {
            var r = Api.Call("business.smartshop.depotquota.data.get", "{}",
                Api.Rows(new DbObject { { "sty_count", styles }, { "getdpt_count", depots } }));
            Assert.Equal(message == null, r.Success);
            if (message != null) Assert.Equal(message, r.MessageInfo);
            else Assert.StartsWith("#t", r.Data);
        }

        [Fact]
        public void DepotQuotaDataSaveKeepsTheUsersQuantity()
        {
            var r = Api.Call("business.smartshop.depotquota.data.save", "{\"depot_id\":\"D1\",\"clothingid\":\"A-01\",\"nums\":7}");
            Assert.True(r.Success, r.MessageInfo);
            var s = Assert.Single(Api.Sql("MERGE INTO q_depot_quota"));
            Assert.Equal("U0001", s.Parameters["user_id"]);
            Assert.Equal("A-01", s.Parameters["clothingid"]);
            Assert.Equal(7, s.Parameters["nums"]);
        }

        [Theory]
        [InlineData(true, "快递单号或装箱单号已扫描！")]
        [InlineData(false, "【BX1】快递单号或装箱单号不存在！")]
        public void ExpressScanRefusesACodeScannedBeforeOrUnknown(bool scanned, string message)
        {
            var r = Api.Call("business.express.item.input.set", "{\"code\":\"BX1\"}",
                scanned ? Api.Rows(new DbObject { { "x", 1 } }) : Api.Rows());
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Equal("BX1", Assert.Single(Api.Sql("FROM u_expressub WHERE tm_code = @code")).Parameters["code"]);
            Assert.Equal(scanned ? 0 : 1, Api.Sql("FROM dbo.u_tmbox WHERE code = @code").Count);
        }

        [Fact]
        public void ExpressPrintQueryReadsTheWaybillsOfTheDelivery()
        {
            var r = Api.Call("business.exp.print.query", "{\"sell_id\":\"S1\",\"depot_id\":\"D1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var q = Assert.Single(Api.Sql("FROM c_exp_refsub AS a"));
            Assert.Equal("S1", q.Parameters["id"]);
            Assert.Equal("[]", JsonHelper.JsonToDbObject(r.Data).GetString("data"));
        }

        [Fact]
        public void IndentbhAutoStyleListsItsFields()
        {
            var r = Api.Call("business.smartshop.indentbh.qfields.get", "{}");
            Assert.True(r.Success, r.MessageInfo);
            var fields = JsonHelper.JsonToDbArray(r.Data);
            Assert.Equal("clothingid", fields[0].GetString("Field"));
            Assert.Equal("合计", fields[0].GetString("Summary"));
        }

        [Fact]
        public void LogisticsSetMarksEachShipmentByItsConfirmedBoxes()
        {
            var r = Api.Call("business.smartshop.logisticsset.data.get",
                "{\"filter_begdate\":\"2024-01-01\",\"filter_enddate\":\"2024-01-31\",\"pageindex\":1,\"pagesize\":20}",
                Api.Rows(new DbObject { { "id", "all" }, { "box_count", 3 }, { "ok_box_count", 3 } },
                         new DbObject { { "id", "none" }, { "box_count", 3 }, { "ok_box_count", 0 } },
                         new DbObject { { "id", "part" }, { "box_count", 3 }, { "ok_box_count", 1 } }));
            Assert.True(r.Success, r.MessageInfo);
            var q = Assert.Single(Api.Sql("a.sure_date BETWEEN @begdate AND @enddate"));
            Assert.Equal("2024-01-01", q.Parameters["begdate"]);
            Assert.Equal("2024-01-31", q.Parameters["enddate"]);
            var rows = JsonHelper.JsonToDbArray(r.Data);
            Assert.Equal(new[] { 1, 0, 2 }, rows.Select(x => x.GetInt32("exp_states")));
        }

        [Theory]
        [InlineData(null, "配货单不存在！")]
        [InlineData(1, "配货单已经审核，不允许此操作！")]
        [InlineData(0, null)]
        public void QuotaAutoStyleWorksOnlyOnAnUnapprovedQuota(int? chkSure, string message)
        {
            var quota = chkSure == null ? Api.Rows() : Api.Rows(new DbObject { { "id", "Q1" }, { "chk_sure", chkSure } });
            var r = Api.Call("business.smartshop.quotaauto.data.get", "{\"id\":\"Q1\"}", quota);
            Assert.Equal(message == null, r.Success);
            if (message != null) Assert.Equal(message, r.MessageInfo);
            Assert.Equal("Q1", Assert.Single(Api.Sql("select * from u_quota where id = @id")).Parameters["id"]);
        }

        [Theory]
        [InlineData("business.smartmove.bills.get", "FROM u_smart_move")]
        [InlineData("business.smartrefquota.bills.get", "FROM u_smart_ref_quota")]
        [InlineData("business.smartstyquota.bills.get", "FROM u_smart_sty_quota")]
        public void SmartBillListsArePaged(string api, string table)
        {
            var r = Api.Call(api, "{\"pageindex\":2,\"pagesize\":10}");
            Assert.True(r.Success, r.MessageInfo);
            var q = Assert.Single(Api.Sql(table));
            Assert.Equal(11, q.Parameters["page_from"]);
            Assert.Equal(20, q.Parameters["page_to"]);
        }

        [Fact]
        public void SmartMovePnumCheckListsTheLinesOfTheBillOverTheAllocatableStock()
        {
            var r = Api.Call("business.smartmove.pnumcheck.get", "{\"id\":\"M1\"}", Api.Rows(new DbObject { { "clothingid", "C1" }, { "fpcy_nums", -1 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("\"C1\"", r.Data);
            Assert.Equal("M1", Api.Param("INNER JOIN dbo.u_smart_movesub AS b ON a.id = b.code", "id"));
        }

        [Fact]
        public void SmartMoveStylecDateInfoShowsTheRowReadForTheStyleColourAndStore()
        {
            var r = Api.Call("business.smartmove.stylec.date.get",
                "{\"style_id\":\"S1\",\"color_id\":\"C1\",\"depot_id\":\"D1\",\"begdate\":\"2024-01-01\",\"enddate\":\"2024-01-31\"}",
                Api.Rows(new DbObject { { "d0", "2024-01-02" }, { "n6", 5 }, { "n8", 7 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("首次到货：2024-01-02\n", r.Data);
            Assert.Contains("销售数量：5\n", r.Data);
            Assert.Contains("目前库存：7\n", r.Data);
            Assert.Equal("D1", Api.Param("--首次到货", "depot_id"));
        }

        // ---- rules the jobs rest on ----

        [Theory]
        [InlineData(false, "INSERT INTO u_automaticdelivery")]
        [InlineData(true, "UPDATE\r\n    u_automaticdelivery")]
        public void AutomaticDeliverySettingInsertsANewDepotAndUpdatesAConfiguredOne(bool configured, string statement)
        {
            var existing = configured ? Api.Rows(new DbObject { { "id", "B1" } }) : Api.Rows();
            var r = Api.Call("business.smartshop.automaticdelivery.data.setting",
                "{\"data\":[{\"depot_id\":\"D1\",\"bill_id\":\"B1\",\"fhsh\":true,\"fhshdays\":2,\"dbsh\":false,\"kqdb\":true,\"kqdbdays\":3}]}", existing);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("D1", Assert.Single(Api.Sql("WHERE depot_id = @id")).Parameters["id"]);
            var s = Assert.Single(Api.Statements.Where(x => x.Sql.Replace("\n", "\r\n").Replace("\r\r", "\r").Contains(statement)));
            // flags arrive as booleans and are stored as 1/0; "kqdb" feeds the cross-region column
            Assert.Equal(configured ? "B1" : "D1", s.Parameters[configured ? "bill_id" : "depot_id"]);
            if (configured) Assert.Contains("kqdbbusiness = 1", s.Sql);
            else Assert.Contains("1, 2, \r\n0, 0, \r\n1, 3,", s.Sql.Replace("\n", "\r\n").Replace("\r\r", "\r"));
            Assert.Empty(Api.Sql(configured ? "INSERT INTO" : "UPDATE"));
        }

        [Theory]
        [InlineData("business.smartmove.bill.del", "u_smart_move")]
        [InlineData("business.smartrefquota.bill.del", "u_smart_ref_quota")]
        [InlineData("business.smartstyquota.bill.del", "u_smart_sty_quota")]
        public void OnlyADraftSmartBillIsDeleted(string api, string table)
        {
            var posted = Api.Call(api, "{\"id\":\"M1\"}", Api.Rows(new DbObject { { "states", 1 } }));
            Assert.False(posted.Success);
            Assert.Equal("Exception: 非草稿状态的单不允许删除！", posted.MessageInfo);
            Assert.Empty(Api.Sql("delete from " + table + " where id=@id"));

            var draft = Api.Call(api, "{\"id\":\"M1\"}", Api.Rows(new DbObject { { "states", 0 } }));
            Assert.True(draft.Success, draft.MessageInfo);
            Assert.Equal("M1", Assert.Single(Api.Sql("delete from " + table + " where id=@id")).Parameters["id"]);
        }

        [Fact]
        public void AStyleColourLineOfASmartStyQuotaIsDeletedOnlyFromADraft()
        {
            var r = Api.Call("business.smartstyquota.stylec.del", "{\"id\":\"Q1\",\"stylec_id\":\"S1\"}", Api.Rows(new DbObject { { "states", 1 } }));
            Assert.Equal("Exception: 非草稿状态的单不允许删除！", r.MessageInfo);
            Assert.Equal("Q1", Api.Param("select [states] from u_smart_sty_quota where id=@id", "id"));
        }

        [Fact]
        public void ANewPreMoveBillIsSavedAsADraft()
        {
            var r = Api.Call("business.smartpremove.bill.save", "{\"depot_id\":\"D2\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(0, Api.Param("insert into u_smart_move ", "states"));
        }

        [Theory]
        [InlineData("business.express.item.input.set", "扫描的装箱单号或快递单号不能为空！")]
        [InlineData("business.exp.print.do", "发货单id不能为空！")]
        [InlineData("business.smartshop.indentbh.data.set", "单据编号不能为空！")]
        [InlineData("business.smartshop.quotaauto.data.set", "单据编号不能为空！")]
        [InlineData("business.logisticsset.penet.data.get", "id不能为空！")]
        [InlineData("business.smartshop.depotquotagroup.data.get", "汇总方式1不能为空！")]
        [InlineData("business.smartmove.bill.calc", "id不能为空！")]
        [InlineData("business.smartrefquota.bill.calc", "id不能为空！")]
        [InlineData("business.smartstyquota.automove.set", "单据编号不能为空！")]
        public void AMissingRequiredParameterIsRefusedWithTheHandlersMessage(string api, string message)
        {
            var r = Api.Call(api, "{}");
            Assert.False(r.Success);
            Assert.StartsWith(message, r.MessageInfo);
            Assert.Empty(Api.Statements.Where(s => !s.Sql.TrimStart().StartsWith("IF OBJECT_ID") && !s.Sql.TrimStart().StartsWith("select")));
        }

        // The plan's detail report reads the current user's q_depot_quota rows as @user_id.
        [Fact]
        public void DepotQuotaSubReadsThePlanOfTheUserAsUserId()
        {
            SqlServerStandIn.Reset();
            var bl = new BRARINO.SmartShop.BusinessLogic.BLDepotQuota { Params = BackEnd.Program.Request("{\"filter_temptable\":\"#q1\"}") };
            bl.GetQueryDepotQuotaSub();
            Assert.Equal("U0001", Api.Sql("CREATE TABLE #billsub").Single().Parameters["user_id"]);
        }

        // With the audited-and-open flag the orders counted are only those audited and not closed.
        [Fact]
        public void DepotQuotaWithTheAuditedFlagCountsOnlyAuditedOpenOrders()
        {
            var r = Api.Call("business.smartshop.depotquota.data.get", "{\"filter_indent_dh\":\"1\",\"filter_indent_chkorsure\":\"1\"}",
                Api.Rows(new DbObject { { "sty_count", 1 }, { "getdpt_count", 1 } }));
            Assert.True(r.Success, r.MessageInfo);
            var q = Assert.Single(Api.Sql("FROM dbo.u_indent a,u_indentsub b")).Sql;
            Assert.Contains("\tAND a.sure >0 AND ISNULL(a.ov_sure,0) = 0", q);
            Assert.DoesNotContain("--AND a.sure >0", q);
        }
    }
}

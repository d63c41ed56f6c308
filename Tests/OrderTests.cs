// Tests of the Order parts (007 DataAccess, 016 BusinessLogic): one call per handler class
// through the start's entry, then the rules and branches the jobs rest on.
using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    public class OrderTests
    {
        /// <summary>A call with system parameters (P... switches) set for this call only.</summary>
        static CloudDataEntity CallWith(string api, string json, DbObject systemParams, params DbArray[] answers)
        {
            return Api.Call(api, json, request => { foreach (var kv in systemParams) request.SystemParams[kv.Key] = kv.Value; }, answers);
        }

        static object Param(SqlServerStandIn.Statement s, string name) { return s.Parameters[name]; }

        // ---- one call per handler class ----

        [Fact]
        public void OmniChannelHandsTheDataToThePlatform()
        {
            var r = Api.Call("business.omni.data.handle", "{\"ids\":\"A1\",\"omniType\":\"2\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Empty(Api.Statements);
        }

        [Fact]
        public void OnLineOrderRouteListIsPagedFromTheOutStockTable()
        {
            var r = Api.Call("business.online.order.route.item.get", "{\"pageindex\":\"2\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("[]", r.Data);
            Assert.Single(Api.Sql("FROM u_orderoutstock AS a (NOLOCK)"));
            var page = Api.Sql("row_num between @page_from and @page_to").Single();
            Assert.Equal(21, Param(page, "page_from"));
            Assert.Equal(40, Param(page, "page_to"));
        }

        [Fact]
        public void OrderVipBalanceWithoutRecordsIsZero()
        {
            var r = Api.Call("business.order.vip.balance.check", "{\"depot_id\":\"D01\",\"vipuser_id\":\"V1\",\"filter_type\":\"1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var data = JsonHelper.JsonToDbObject(r.Data);
            Assert.Equal(0m, data.GetDecimal("balance"));
            Assert.Equal(0m, data.GetDecimal("centum"));
        }

        [Fact]
        public void OrderDataSearchesMembersIntoATempTable()
        {
            var r = Api.Call("business.order.data.searchvip.getpage", "{\"vipuser\":\"V01\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.StartsWith("#", r.Data);
            var s = Api.Sql("into " + r.Data).Single();
            Assert.Equal("V01", Param(s, "s"));
        }

        [Fact]
        public void OrderExchangeRefusedByTheDepotParameter()
        {
            var r = Api.Call("business.exchange.item.get", "{\"code\":\"R001\"}",
                Api.Rows(new DbObject { { "id", "R1" } }),
                Api.Rows(new DbObject { { "paramjson", "{\"P1131\":-1}" } }));
            Assert.False(r.Success);
            Assert.Equal("店铺参数【P1131】控制不允许换货！", r.MessageInfo);
            Assert.Equal("D01", Param(Api.Sql("SELECT paramjson FROM dbo.b_depot").Single(), "depot_id"));
        }

        [Fact]
        public void OrderGetListsTheUsersDepot()
        {
            var r = Api.Call("business.order.tmpget.list.get", "{}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("D01", Param(Api.Sql("FROM u_order_get").Single(), "depot_id"));
        }

        [Fact]
        public void OrderNetPayUnpaidMakesNoSale()
        {
            var r = Api.Call("business.order.netpay.do", "{\"id\":\"O1\",\"money\":\"10\",\"barcode\":\"281234567890\"}",
                Api.Rows(new DbObject { { "lf_Key", "k" }, { "scr_Key", "s" } }));
            Assert.False(r.Success);
            Assert.Empty(Api.Sql("insert into u_retail"));
        }

        [Fact]
        public void PublicOrderToRetailMakesThePointsExchangeSale()
        {
            // the order, eleven queries that find nothing, then the sale's totals (one row, as SQL Server answers a sum)
            var answers = new[] { Api.Rows(new DbObject { { "id", "R9" }, { "d_type", 2 }, { "selltype", "正常" }, { "depot_id", "D01" } }) }
                .Concat(System.Linq.Enumerable.Repeat(Api.Rows(), 11)).Concat(new[] { Api.Rows(new DbObject("znums", 0)) }).ToArray();
            var r = Api.Call("business.order.netpay.mispos.do", "{\"order_id\":\"O1\",\"io_type\":\"1\"}", answers);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("O1", Param(Api.Sql("FROM dbo.u_orderpc AS a").First(), "id"));
            var insert = Api.Sql("insert into u_retail ").Single();
            Assert.Equal("积分换购", Param(insert, "selltype"));
            Assert.Equal(2, Param(insert, "d_type"));
            Assert.Equal("R9", Param(insert, "id"));
        }

        [Fact]
        public void OrderOutindentCheckOfAMissingSale()
        {
            var r = Api.Call("business.order.outindent.item.chk", "{\"code\":\"R404\"}");
            Assert.False(r.Success);
            Assert.Equal("【系统提示】销售单不存在！", r.MessageInfo);
        }

        [Fact]
        public void OrderPCPromotionWithoutGiftComboActivityRunsAsUsual()
        {
            var r = Api.Call("business.depot.promote.pro.chk.pc", "{\"order_id\":\"O1\",\"sales_id\":\"S1\",\"sales_type\":\"0\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(0, r.Tag);
            Assert.Equal("S1", Param(Api.Sql("FROM dbo.u_salespro AS a").Single(), "sales_id"));
        }

        [Fact]
        public void OrderActproPagesTheGiftTableOfTheDepot()
        {
            var r = Api.Call("business.order.actpro.givesty.get", "{\"tablename\":\"#give\",\"pageindex\":\"1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var s = Api.Sql("FROM #give a").Single();
            Assert.Equal("D01", Param(s, "depot_id"));
        }

        [Fact]
        public void SingleCodeSelListsItsFields()
        {
            var r = Api.Call("business.singlecode.sel.fields.get");
            Assert.True(r.Success, r.MessageInfo);
            var fields = JsonHelper.JsonToDbArray(r.Data);
            Assert.Equal(13, fields.Count);
            Assert.Equal("code", fields[0].GetString("Field"));
            Assert.Empty(Api.Statements);
        }

        // ---- rules and branches ----

        [Theory]
        [InlineData("business.order.outindent.item.out", "销售单号不能为空！")]
        [InlineData("business.exchange.item.get", "单号不能为空！")]
        [InlineData("business.online.order.route.sell.get", "订单编号不能为空！")]
        [InlineData("business.online.order.item.outcustomer", "单据编号不能为空！")]
        [InlineData("business.order.netpay.do", "订单编号不能为空！")]
        [InlineData("business.depot.promote.pro.chk.pc", "订单编号不能为空！")]
        public void RequiredParameterMissing(string api, string message)
        {
            var r = Api.Call(api, "{}");
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
        }

        [Theory]
        [InlineData("0", "启用充值区域控制，不允许会员在当前店铺充值！")]
        [InlineData("1", "启用充值区域控制，不允许会员在当前店铺使用储值！")]
        [InlineData("2", "启用充值区域控制，不允许会员在当前店铺反充值！")]
        public void VipBalanceAreaOfTheDepotKeepsOutOtherMembers(string filterType, string message)
        {
            var r = Api.Call("business.order.vip.balance.check", "{\"depot_id\":\"D01\",\"vipuser_id\":\"V1\",\"filter_type\":\"" + filterType + "\"}",
                Api.Rows(new DbObject { { "depot_id", "D09" } }),
                Api.Rows(),
                Api.Rows(new DbObject { { "code", "A1" } }));
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
        }

        [Theory]
        [InlineData("{\"id\":\"O1\",\"money\":\"0\",\"barcode\":\"281234\"}", "支付金额必须大于0！")]
        [InlineData("{\"id\":\"O1\",\"money\":\"5\",\"barcode\":\"991234\"}", "无效的付款码！")]
        public void NetPayRefusesBadAmountOrBarcode(string json, string message)
        {
            var r = Api.Call("business.order.netpay.do", json, Api.Rows(new DbObject { { "lf_Key", "k" }, { "scr_Key", "s" } }));
            Assert.False(r.Success);
            Assert.EndsWith(message, r.MessageInfo);
        }

        [Theory]
        [InlineData("0", "{\"order_id\":\"O1\",\"sales_id\":\"S1\",\"sales_type\":\"0\"}", "b.code = @sales_id AND b.act_id = 26")]
        [InlineData("1", "{\"order_id\":\"O1\",\"sales_id\":\"S1\",\"act_id\":\"A7\",\"sales_type\":\"1\"}", "b.code = @sales_id AND b.id = @act_id AND b.act_id = 26")]
        public void GiftComboPromotionGoesToThePlugin(string salesType, string json, string check)
        {
            var r = Api.Call("business.depot.promote.pro.chk.pc", json,
                Api.Rows(new DbObject { { "id", "1" }, { "act_id", 26 } }),
                Api.Rows(new DbObject { { "x", 1 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(10000, r.Tag);
            Assert.Contains("BLValtevikExecuteSalesproBuyHighGiveLow", r.MessageInfo);
            var s = Api.Sql(check).Single();
            Assert.Equal("O1", Param(s, "order_id"));
            if (salesType == "1") Assert.Equal("A7", Param(s, "act_id"));
        }

        [Fact]
        public void GiftComboPromotionTwiceInASequenceIsRefused()
        {
            var r = Api.Call("business.depot.promote.pro.chk.pc", "{\"order_id\":\"O1\",\"sales_id\":\"S1\",\"sales_type\":\"0\"}",
                Api.Rows(new DbObject { { "id", "1" }, { "act_id", 26 } }, new DbObject { { "id", "2" }, { "act_id", 26 } }));
            Assert.False(r.Success);
            Assert.Equal("活动异常，顺序执行的方案不允许出现相同的【主推赠送组合促销活动】活动", r.MessageInfo);
        }

        [Fact]
        public void WmsOrderBackToServiceCancelsInTheWarehouseFirst()
        {
            var r = CallWith("business.online.order.item.outcustomer", "{\"id\":\"OL1\"}", new DbObject { { "P1050001", true } },
                Api.Rows(new DbObject { { "d_type", 0 }, { "setdepot_id", "S1" } }),
                Api.Rows(new DbObject { { "x", 1 } }),
                Api.Rows(new DbObject { { "by_shortcut", "bbjdwms" } }));
            Assert.False(r.Success);
            Assert.StartsWith("WMS单据取消失败:", r.MessageInfo);
            Assert.Contains("bbjdwms.order.cancel", r.MessageInfo);
            Assert.Equal("OL1", Param(Api.Sql("b.by_shortcut").Single(), "id"));
        }

        // Order handlers pass their values under the @names their SQL reads.
        [Theory]
        [InlineData("business.online.order.item.notice", "{\"id\":\"O1\"}", new string[0], "INSERT INTO dbo.u_orderlog_online", "op_people", "admin")]
        [InlineData("business.online.order.item.ref.check", "{\"id\":\"O1\",\"tmid\":\"T1\",\"nums\":\"1\"}", new[] { "[{\"id\":\"N1\"}]" }, "tm_formlist where menuid = @menuid", "code", "N1")]
        [InlineData("business.order.data.input.styledis.check", "{\"style_id\":\"S1\",\"color_id\":\"C1\",\"discount\":\"0.5\"}", new string[0], "AND discount > @discount", "style_id", "S1")]
        [InlineData("business.order.data.input.styledis.check", "{\"style_id\":\"S1\",\"color_id\":\"C1\",\"discount\":\"0.5\"}", new string[0], "SELECT paramjson FROM b_depot WHERE id= @depot_id", "depot_id", "D01")]
        [InlineData("business.exchange.order.add", "{\"code\":\"C1\",\"states\":\"1\",\"id\":\"L1\",\"clothing_id\":\"2\",\"change_nums\":\"1\"}", new[] { "[{\"id\":\"R1\",\"sure\":1}]" }, "SELECT @id,@tmcode,@style_code,@clothing_id,@clothingid,@states,@change_nums", "states", "1")]
        [InlineData("business.order.outindent.item.chk", "{\"code\":\"C1\",\"dtype\":\"1\"}", new[] { "[{\"id\":\"R7\",\"d_type\":0}]" }, "FROM dbo.u_retail WHERE id=@id", "id", "R7")]
        public void HandlersPassTheNamesTheirSqlReads(string api, string json, string[] answers, string sql, string name, string expected)
        {
            Assert.Equal(expected, Bound.Text(Bound.Value(api, json, answers, sql, name)));
        }

        // The ticket check reads the ticket's type as @d_type (a new ticket id each run: the handler
        // keeps the entered tickets in Redis and refuses one entered before).
        [Fact]
        public void TicketInputReadsTheTicketTypeAsDType()
        {
            var ticket = "[{\"id\":\"" + System.Guid.NewGuid().ToString("N") + "\",\"ticket_id\":\"V1\",\"ticket_value\":10,\"states\":0,\"d_type\":3}]";
            Assert.Equal("3", Bound.Text(Bound.Value("business.order.ticket.input.get",
                "{\"ticket_code\":\"TC1\",\"order_id\":\"O1\",\"form_dtype\":\"2\"}", new[] { ticket }, "c.dtype <> @d_type", "d_type")));
        }

        // ---- order lines, shares, birthdays and wallet codes ----

        static DbArray TwoLinesWithoutABox()
        {
            return Api.Rows(new DbObject { { "clothing_id", "C1" }, { "styleid", "A" }, { "nums", 1 } },
                new DbObject { { "clothing_id", "C2" }, { "styleid", "A" }, { "nums", 1 } });
        }

        [Fact]
        public void OfflinePosSaleGetsOneRetailLinePerOrderLine()
        {
            // seven queries that find nothing, the order's lines, five more, then the sale's totals
            var answers = Enumerable.Repeat(Api.Rows(), 7).Concat(new[] { TwoLinesWithoutABox() })
                .Concat(Enumerable.Repeat(Api.Rows(), 5)).Concat(new[] { Api.Rows(new DbObject("znums", 0)) }).ToArray();
            var r = Api.Call("business.order.item.add.pos", "{\"id\":\"P1\",\"ordersubData\":\"[]\",\"orderempData\":\"[]\",\"order_sums\":\"{}\",\"skfs_data\":\"[]\"}", answers);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(new[] { "C1", "C2" }, Api.Sql("insert into u_retailsub").Select(s => (string)Param(s, "clothing_id")));
        }

        [Fact]
        public void PublicOrderToRetailGivesOneRetailLinePerOrderLine()
        {
            // the order, the bill number, the order's lines, nine queries that find nothing, then the sale's totals
            var answers = new[] { Api.Rows(new DbObject { { "id", "R9" }, { "depot_id", "D01" } }), Api.Rows(), TwoLinesWithoutABox() }
                .Concat(Enumerable.Repeat(Api.Rows(), 9)).Concat(new[] { Api.Rows(new DbObject("znums", 0)) }).ToArray();
            var r = Api.Call("business.order.netpay.mispos.do", "{\"order_id\":\"O1\",\"io_type\":\"1\"}", answers);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(new[] { "C1", "C2" }, Api.Sql("insert into u_retailsub").Select(s => (string)Param(s, "clothing_id")));
        }

        [Fact]
        public void PublicOrderToRetailFilesEachLineUnderTheSaleAndItsStyleRow()
        {
            // the order line L1 becomes the style row L1, and its retail line lies under the sale R9 and that row
            var answers = new[] { Api.Rows(new DbObject { { "id", "R9" }, { "depot_id", "D01" } }), Api.Rows(), Api.Rows(new DbObject { { "id", "L1" }, { "clothing_id", "C1" }, { "nums", 1 } }) }
                .Concat(Enumerable.Repeat(Api.Rows(), 9)).Concat(new[] { Api.Rows(new DbObject("znums", 0)) }).ToArray();
            var r = Api.Call("business.order.netpay.mispos.do", "{\"order_id\":\"O1\",\"io_type\":\"1\"}", answers);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("R9", Api.Param("insert into u_retailsub", "code"));
            Assert.Equal("L1", Api.Param("insert into u_retailsub", "style_code"));
        }

        // The last line takes what is left of the order's total: 100 over its 2 pieces is 50 each.
        [Fact]
        public void PromotionGivesTheLastLineAUnitPrice()
        {
            var r = Api.Call("business.depot.promote.pro.run.pc", "{\"order_id\":\"O1\",\"sales_id\":\"S1\"}",
                Api.Rows(new DbObject { { "id", "O1" }, { "spsums", 100m } }),
                Api.Rows(new DbObject { { "id", "L1" }, { "x_price", 50m }, { "s_price", 50m }, { "nums", 2 } }),
                Api.Rows(new DbObject("sums", 0m)));
            Assert.True(r.Success, r.MessageInfo);
            var line = Api.Sql("update dbo.u_orderpcsub set").Single();
            Assert.Equal(50m, Param(line, "s_sums"));
            Assert.Equal(1m, Param(line, "discount"));
            Assert.Equal(100m, Param(Api.Sql("update dbo.u_orderpc set spsums").Single(), "spsums"));
        }

        [Fact]
        public void PromotionPricesAReturnsLastLinePerPiece()
        {
            var r = Api.Call("business.depot.promote.pro.run.pc", "{\"order_id\":\"O1\",\"sales_id\":\"S1\"}",
                Api.Rows(new DbObject { { "id", "O1" }, { "spsums", -100m } }),
                Api.Rows(new DbObject { { "id", "L1" }, { "x_price", 50m }, { "s_price", 50m }, { "nums", -2 } }),
                Api.Rows(new DbObject("sums", 0m)));
            Assert.True(r.Success, r.MessageInfo);
            var line = Api.Sql("update dbo.u_orderpcsub set").Single();
            Assert.Equal(50m, Param(line, "s_sums"));
            Assert.Equal(1m, Param(line, "discount"));
            Assert.Equal(-100m, Param(Api.Sql("update dbo.u_orderpc set spsums").Single(), "spsums"));
        }

        // Refreshing a sale's invoice prices rounds them by its own shop's settings, not the user's (D01).
        [Fact]
        public void InvoiceRefreshRoundsBySettingsOfTheSalesShop()
        {
            var r = Api.Call("business.depot.sc.refresh.pc", "{\"refresh_type\":\"0\",\"code\":\"C1\"}",
                Api.Rows(new DbObject { { "id", "R1" }, { "code", "C1" }, { "depot_id", "D02" } }),
                Api.Rows(new DbObject { { "id", "L1" }, { "nums", 1 }, { "s_price", 10m }, { "x_price", 10m } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("D02", Api.Param("SELECT * FROM b_depot", "depot_id"));
        }

        [Fact]
        public void StaffSharesByRateKeepTheCents()
        {
            var r = Api.Call("business.order.employee.add.pc", "{\"code\":\"O1\",\"spsums\":\"99.99\"}", request => request.Data =
                "[{\"id\":\"E1\",\"rate\":33,\"value\":\"A\"},{\"id\":\"E2\",\"rate\":33,\"value\":\"B\"},{\"id\":\"E3\",\"rate\":34,\"value\":\"C\"}]");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(new[] { 32.99m, 32.99m, 34.01m }, Api.Sql("insert into u_orderpcemp").Select(s => (decimal)Param(s, "sums")));
        }

        [Fact]
        public void VipDiscountOfAMemberWithoutBirthdayLooksForNoBirthday()
        {
            var r = Api.Call("business.system.order.vipdiscount.pc", "{\"id\":\"O1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Empty(Api.Sql("func_IsLeapYear"));
        }

        // Lunar 2023 has its leap month after the second: the first month's 15th is 5 February.
        [Fact]
        public void LunarBirthdayBeforeTheLeapMonthKeepsItsMonth()
        {
            var r = CallWith("business.system.order.vipdiscount.check.pc", "{\"id\":\"O1\",\"vipuser_id\":\"V1\"}", new DbObject { { "P1009074", true } },
                Api.Rows(new DbObject { { "vipuser_id", "V1" }, { "by_birth_lunar", 1 }, { "st_birthday", "2000-01-15" } }),
                Api.Rows(new DbObject("st_birthday", "2023-01-15")));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("2023-02-05", Param(Api.Sql("SET @CurrentTime = dbo.func_IsLeapYear(@birthday_date)").Single(), "birthday_date"));
        }

        // S1 qualifies in full, S2 in part but has no brand rights: S2 is listed as without rights only.
        [Fact]
        public void BirthdayDiscountLeavesOutPartlyQualifyingStylesWithoutBrandRights()
        {
            var r = CallWith("business.system.order.vipdiscount.check.pc", "{\"id\":\"O1\",\"vipuser_id\":\"V1\"}", new DbObject { { "P1009066", true } },
                Api.Rows(new DbObject { { "vipuser_id", "V1" }, { "st_birthday", "2000-03-15" } }),
                Api.Rows(new DbObject("st_birthday", "2026-03-15")),
                Api.Rows(new DbObject("x", 1)),   // a birthday month of the member
                Api.Rows(new DbObject("x", 1)),   // the order has lines
                Api.Rows(new DbObject { { "type", "可优惠" }, { "styleid", "S1" } }, new DbObject { { "type", "部分可优惠" }, { "styleid", "S2" }, { "tips", "S2 two over" } }),
                Api.Rows(new DbObject("x", 1)),   // a line of a brand without rights
                Api.Rows(new DbObject { { "styleid", "S1" }, { "dtype", "有权限" } }, new DbObject { { "styleid", "S2" }, { "dtype", "没权限" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("可优惠：【S1】", r.MessageInfo);
            Assert.Contains("无品牌权限：【S2】", r.MessageInfo);
            Assert.DoesNotContain("部分优惠", r.MessageInfo);
        }

        [Theory]
        [InlineData("101234567890")]
        [InlineData("301234567890")]
        public void NetPayTakesEveryWalletCodeRange(string barcode)
        {
            var r = Api.Call("business.order.netpay.do", "{\"id\":\"O1\",\"money\":\"10\",\"barcode\":\"" + barcode + "\"}",
                Api.Rows(new DbObject { { "lf_Key", "k" }, { "scr_Key", "s" } }));
            Assert.False(r.Success);   // the payment stand-in answers unpaid
            Assert.DoesNotContain("无效的付款码", r.MessageInfo);
        }
    }
}

using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    /// <summary>The WeiXin orders, WeChat account, member, coupon and printing handlers (022) of issue 11,
    /// through the start.</summary>
    public class WeiXinOrderTests
    {
        /// <summary>BLOrder*.cs stay out of the build until DAIndent (issue 12) is in; then this is null.</summary>
        const string NeedsDAIndent = null;

        static DbObject Member(string id)
        {
            return new DbObject { { "id", id }, { "depot_id", "D9" }, { "vipcode", "VC" + id } };
        }

        // ---- one call a handler class ----

        [Fact]
        public void TicketListLooksTheMemberUpByOpenidAndListsTheCouponsForHim()
        {
            var r = Api.Call("business.weixin.tickets.list", "{\"weixin_openid\":\"OID1\"}",
                Api.Rows(Member("V1")),
                Api.Rows(new DbObject { { "id", "T1" }, { "name", "Ten off" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("Ten off", r.Data);
            Assert.Equal("OID1", Api.Sql("FROM vip_user a WHERE a.weixin_openid=@open_id").Single().Parameters["open_id"]);
            Assert.Equal("V1", Api.Sql("FROM vip_ticket a").Single().Parameters.Values.First());
        }

        [Fact]
        public void BalanceAddWritesAnEmptyTopUpOfThePlanForTheMember()
        {
            var r = Api.Call("business.weixin.vip.balance.add", "{\"id\":\"P1\",\"weixin_openid\":\"OID1\"}",
                Api.Rows(new DbObject { { "id", "P1" }, { "card_sums", 100m }, { "card_way", 10m } }),
                Api.Rows(Member("V1")));
            Assert.True(r.Success, r.MessageInfo);
            var head = Api.Sql("insert into vip_balance ").Single().Parameters;
            Assert.Equal(r.Data, head["id"]);
            Assert.Equal("D9", head["org_id"]);
            Assert.Equal(0, head["sh_state"]);
            var sub = Api.Sql("insert into vip_balancesub").Single().Parameters;
            Assert.Equal(r.Data, sub["balance_id"]);
            Assert.Equal("V1", sub["vipuser_id"]);
            Assert.Equal(100m, sub["Amount"]);
            Assert.Equal(10m, sub["give_amount"]);
            Assert.Equal("commit transaction", Api.Statements.Last().Sql);
        }

        [Fact]
        public void EmployePasswordEditWritesThePasswordOfThatEmploye()
        {
            var r = Api.Call("business.weixin.employe.password.edit", "{\"id\":\"E1\",\"password\":\"pw\"}");
            Assert.True(r.Success, r.MessageInfo);
            var update = Api.Sql("update b_employe").Single().Parameters;
            Assert.Equal("pw", update["password"]);
            Assert.Contains("E1", update.Values);
        }

        [Fact]
        public void PrintSettingEditEnablesOnlyTheChosenFormatOfItsType()
        {
            var r = Api.Call("business.weixin.print.setting.edit", "{\"id\":\"F2\"}",
                Api.Rows(new DbObject("print_type", "2")));
            Assert.True(r.Success, r.MessageInfo);
            var sql = Api.Statements.Select(s => s.Sql).ToList();
            int off = sql.FindIndex(s => s.Contains("SET a.byenable = 0")), on = sql.FindIndex(s => s.Contains("SET a.byenable = 1"));
            Assert.True(sql.IndexOf("begin transaction") < off && off < on && on < sql.IndexOf("commit transaction"));
            Assert.Equal("2", Api.Statements[off].Parameters["print_type"]);
            Assert.Equal("F2", Api.Statements[on].Parameters["id"]);
        }

        [Fact(Skip = NeedsDAIndent)]
        public void OrderNewAddWritesAnOpenOrderOfTheSignedInDepot()
        {
            var r = Api.Call("business.weixin.order.new.add", "{}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(1, r.Tag);
            var order = Api.Sql("insert into u_order ").Single().Parameters;
            Assert.Equal(r.Data, order["id"]);
            Assert.Equal(0, order["states"]);
            Assert.Equal(0, order["sure"]);
        }

        // ---- rules the jobs rest on ----

        [Theory]
        [InlineData("business.weixin.tickets.list")]
        [InlineData("business.weixin.viprecharge.balance.list.get")]
        [InlineData("business.weixin.vip.account.records.get")]
        public void AnOpenidOfNoMemberIsRefused(string api)
        {
            var r = Api.Call(api, "{\"weixin_openid\":\"NOBODY\"}");
            Assert.False(r.Success);
            Assert.Contains("当前会员不存在，请登陆或注册！", r.MessageInfo);
        }

        [Theory]
        [InlineData("business.weixin.employe.password.edit", "{\"id\":\"E1\"}", "密码不能为空！")]
        [InlineData("business.weixin.duanxin.send", "{}", "手机号码不能为空！")]
        [InlineData("business.weixin.vipuser.item.reg", "{}", "微信唯一标识不能为空！")]
        [InlineData("business.weixin.print.retail.fields.get", "{}", "格式编码不能为空！")]
        [InlineData("business.weixin.cashier.lyprn.get", "{\"id\":\"R1\"}", "格式编码不能为空！")]
        public void ARequiredParameterLeftOutGivesTheHandlersMessage(string api, string json, string message)
        {
            var r = Api.Call(api, json);
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Sql("insert into"));
        }

        [Fact]
        public void BalanceAddOfAPlanNotInForceWritesNothing()
        {
            var r = Api.Call("business.weixin.vip.balance.add", "{\"id\":\"OLD\",\"weixin_openid\":\"OID1\"}");
            Assert.False(r.Success);
            Assert.Contains("未找到该充值方案或充值方案已失效", r.MessageInfo);
            Assert.Single(Api.Statements);
        }

        [Fact]
        public void AnUnpaidTopUpIsNotApproved()
        {
            // The payment stand-in answers unpaid, so the top-up stays unapproved: the call only
            // looks the record up inside its transaction.
            var r = Api.Call("business.weixin.vip.balance.sure", "{\"id\":\"B1\",\"cz_code\":\"WX1\"}",
                Api.Rows(new DbObject { { "id", "B1" }, { "sure", 0 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("WX1", Api.Sql("from vip_balance WHERE cz_code=@cz_code").Single().Parameters["cz_code"]);
            Assert.Equal(new[] { "begin transaction", "commit transaction" },
                Api.Statements.Select(s => s.Sql).Where(s => s.EndsWith("transaction")).ToArray());
            Assert.Equal(3, Api.Statements.Count);
        }

        [Fact]
        public void UnifiedOrderWithoutOpenidIsRefusedAndWithItAnswersThePaymentStandIn()
        {
            var missing = Api.Call("business.weixin.unifiedorder.pay", "{\"total_amount\":\"100\"}");
            Assert.False(missing.Success);
            Assert.Equal("页面传参出错,请返回重试", missing.MessageInfo);
            var r = Api.Call("business.weixin.unifiedorder.pay", "{\"total_amount\":\"100\",\"weixin_openid\":\"OID1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("", r.Data);
        }

        [Fact]
        public void ACaptchaIsKeptInRedisAndNotSentAgainWhileValid()
        {
            // The SMS stand-in sends nothing (success -1); the code still stands for five minutes.
            string json = "{\"PhoneNumbers\":\"139" + System.DateTime.Now.Ticks % 100000000 + "\"}";
            var first = Api.Call("business.weixin.duanxin.send", json);
            Assert.True(first.Success, first.MessageInfo);
            var answer = JsonHelper.JsonToDbObject(first.Data);
            Assert.Equal(-1, answer.GetInt32("success"));
            Assert.Equal(6, answer.GetString("code").Length);
            var again = Api.Call("business.weixin.duanxin.send", json);
            Assert.False(again.Success);
            Assert.Equal("验证码已发送，有效期5分钟内无法重复发送！", again.MessageInfo);
        }

        [Theory]
        [InlineData("format001", true)]
        [InlineData("format002", false)]
        public void OnlyFormat001HasARetailSlipLayout(string format, bool fields)
        {
            var r = Api.Call("business.weixin.print.retail.fields.get", "{\"filter_format\":\"" + format + "\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(fields, r.Data != "[]");
        }

        [Theory(Skip = NeedsDAIndent)]
        [InlineData(30, 30)]
        [InlineData(150, 100)]
        public void AnOrdersCouponsArePaidAsCouponSkfsUpToTheOrdersSum(int ticket, int paid)
        {
            var r = Api.Call("business.weixin.wholesale.ticket.check.input", "{\"order_id\":\"O1\"}",
                Api.Rows(new DbObject { { "ticket_value", (decimal)ticket }, { "dtype", 1 } }),
                Api.Rows(new DbObject("spsums", 100m)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("O1", Api.Sql("delete from u_orderskfs").Single().Parameters["code"]);
            var skfs = Api.Sql("INSERT INTO dbo.u_orderskfs").Single().Parameters;
            Assert.Equal((decimal)paid, skfs["sums"]);
            Assert.Equal("2007", skfs["skfs_id"]);
            Assert.Equal("O1", skfs["order_id"]);
            Assert.Contains("使用优惠券", skfs.Values);
        }

        [Fact(Skip = NeedsDAIndent)]
        public void CouponsCheckOfAnOrderWithoutCouponsIsRefused()
        {
            var r = Api.Call("business.weixin.wholesale.ticket.check.input", "{\"order_id\":\"O1\"}");
            Assert.False(r.Success);
            Assert.Equal("未检索到选择的券！", r.MessageInfo);
            Assert.Empty(Api.Sql("u_orderskfs"));
        }

        [Fact]
        public void VoidingASettledOrderOlderThanTheEmployeesDayLimitIsRefused()
        {
            // No indent, no lines; the order settled long ago; the employee may void settled orders of the last 3 days.
            var r = Api.Call("business.weixin.retail.del", "{\"id\":\"O1\"}", Api.Rows(), Api.Rows(),
                Api.Rows(new DbObject { { "sure", 1 }, { "ov_sure", 0 }, { "depot_id", "D1" }, { "sure_date", new System.DateTime(2020, 1, 2) } }),
                Api.Rows(new DbObject { { "bydelorder", 1 }, { "bydelorder_day", 3 } }));
            Assert.False(r.Success);
            Assert.Equal("超出修改天数，不允许修改！", r.MessageInfo);
        }

        // ---- an order's lines to a sale's lines, one each: the shop's lines carry no box ----

        static DbArray TwoLinesWithoutABox()
        {
            return Api.Rows(new DbObject { { "clothing_id", "C1" }, { "styleid", "A" }, { "nums", 1 } },
                new DbObject { { "clothing_id", "C2" }, { "styleid", "A" }, { "nums", 2 } });
        }

        [Fact]
        public void CashierSaleGetsOneRetailLinePerOrderLine()
        {
            // the order, depot, promotion, lines, employee, lines found, totals; the order, bill number, lines, six queries that find nothing, the sale's totals
            var answers = new[] { Api.Rows(new DbObject { { "id", "O1" }, { "depot_id", "D01" } }), Api.Rows(), Api.Rows(), TwoLinesWithoutABox(), Api.Rows(),
                Api.Rows(new DbObject("id", 1)), Api.Rows(), Api.Rows(new DbObject { { "id", "O1" }, { "depot_id", "D01" } }), Api.Rows(), TwoLinesWithoutABox() }
                .Concat(Enumerable.Repeat(Api.Rows(), 6)).Concat(new[] { Api.Rows(new DbObject("znums", 0)) }).ToArray();
            var r = Api.Call("business.weixin.order.add", "{\"id\":\"O1\",\"spsums\":\"0\",\"skfssub\":\"[]\",\"openid\":\"E1\",\"ordersub\":\"[]\"}", answers);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(new[] { 1, 2 }, Api.Sql("insert into u_retailsub").Select(s => System.Convert.ToInt32(s.Parameters["nums"])));
        }

        [Fact]
        public void WholesaleSaleGetsOneRetailLinePerOrderLine()
        {
            // the order's checks, customer, order; the order, bill number, lines, seven queries that find nothing, the sale's totals
            var answers = new[] { Api.Rows(new DbObject("id", "O1")), Api.Rows(new DbObject("id", "O1")), Api.Rows(), Api.Rows(),
                Api.Rows(new DbObject("id", "O1")), Api.Rows(), TwoLinesWithoutABox() }
                .Concat(Enumerable.Repeat(Api.Rows(), 7)).Concat(new[] { Api.Rows(new DbObject("znums", 0)) }).ToArray();
            var r = Api.Call("business.weixin.wholesale.retail.item.sure", "{\"id\":\"O1\",\"customer_id\":\"CU1\",\"by_indent\":\"0\",\"arr_skfs\":\"[]\",\"arr_sub\":"
                + JsonHelper.ModelToJson(JsonHelper.ModelToJson(TwoLinesWithoutABox())) + "}", answers);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(new[] { "C1", "C2" }, Api.Sql("insert into dbtemp.dbo.tmp_").Where(s => s.Parameters.ContainsKey("clothing_id"))
                .Select(s => (string)s.Parameters["clothing_id"]));
        }

        // ---- values bound under the names their SQL reads ----

        [Theory]
        [InlineData("business.weixin.wholesale.orderbysell.retail.add", "\"dtype\":\"kd\"")]
        [InlineData("public.weixin.wholesale.orderbysell.outstock.move", "\"type_name\":\"x\",\"by_auto\":\"1\"")]
        public void TheCheckedLinesReachTheirTempTableAsTheCkItsSqlReads(string api, string json)
        {
            string lines = JsonHelper.ModelToJson(Api.Rows(new DbObject { { "clothing_id", "K1" }, { "style_id", "S1" }, { "nums", 1 }, { "sf_nums", 1 }, { "check", 1 } }));
            Api.Call(api, "{\"id\":\"O1\"," + json + ",\"arr_sub\":" + JsonHelper.ModelToJson(lines) + "}",
                Api.Rows(new DbObject("id", "O1")), Api.Rows(), Api.Rows(new DbObject { { "id", "O1" }, { "sure", 1 }, { "ov_sure", 0 } }));
            Assert.Equal(1, System.Convert.ToInt32(Api.Param("insert into dbtemp.dbo.tmp_", "ck")));
        }

        [Fact]
        public void RetailByGroupBindsTheFiltersUnderTheNamesItsSqlReads()
        {
            var r = Api.Call("business.weixin.wholesale.retailbygroup.page.get", JsonHelper.ModelToJson(new DbObject { { "group_type", "1" }, { "filterData",
                JsonHelper.ModelToJson(new DbObject { { "customer_id", "C1" }, { "style_id", "S1" }, { "emp_id", "E1" }, { "filter_keywords", "kw" } }) } }));
            Assert.True(r.Success, r.MessageInfo);
            var bound = Api.Sql("INTO #temp_summery").Single().Parameters;
            Assert.Equal(new object[] { "D01", "C1", "S1", "E1", "kw" },
                new[] { "filter_sys_depot_id", "filter_customer_id", "filter_style_id", "filter_emp_id", "filter_search_text" }.Select(n => bound[n]));
        }

        [Theory]
        [InlineData("business.weixin.wholesale.indepotplan.page.get", "FROM dbo.u_indepotplan AS a (NOLOCK)", "K1")]
        [InlineData("business.weixin.wholesale.indentplan.makedata.ref", "FROM dbo.u_make AS a", "K2")]
        public void IndepotPlanListsBindTheFiltersUnderTheNamesTheirSqlReads(string api, string sql, string keyword)
        {
            // The notices take the keyword from filterData, the production orders from its own parameter.
            var r = Api.Call(api, JsonHelper.ModelToJson(new DbObject { { "filter_search_text", "K2" }, { "filterData", JsonHelper.ModelToJson(new DbObject {
                { "supplier_id", "SU1" }, { "depot_id", "D1" }, { "style_id", "S1" }, { "filter_keywords", "K1" },
                { "filter_cr_date", "1" }, { "filter_begdate", "2026-01-01" }, { "filter_enddate", "2026-01-31" } }) } }));
            Assert.True(r.Success, r.MessageInfo);
            var bound = Api.Sql(sql).Single().Parameters;
            Assert.Equal(new object[] { "SU1", "D1", "S1", "2026-01-01", "2026-01-31", keyword },
                new[] { "filter_supplier_id", "filter_depot_id", "filter_style_id", "filter_begdate", "filter_enddate", "filter_search_text" }.Select(n => bound[n]));
        }

        // Lines of one SKU are merged, and the merged line keeps the cost, prices and comment.
        [Fact]
        public void IndentAddKeepsTheLinesCostPricesAndComment()
        {
            var r = Api.Call("business.weixin.wholesale.indent.item.add", JsonHelper.ModelToJson(new DbObject { { "dtype", "3" }, { "setdepot_id", "W1" }, { "depot_id", "D2" },
                { "arr_sub", "[{\"style_id\":\"S1\",\"color_id\":\"1\",\"size_id\":\"2\",\"nums\":2,\"j_cost\":40,\"s_price\":96,\"comment\":\"gift\"}]" } }));
            Assert.True(r.Success, r.MessageInfo);
            var line = Api.Sql("insert into u_indentsub ").Single();
            Assert.Equal("gift", line.Parameters["comment"]);
            Assert.Equal("96", Bound.Text(line.Parameters["s_price"]));
            Assert.Equal("40", Bound.Text(line.Parameters["j_cost"]));
        }

        // A refused save of a replenishment style takes back the lines it had already deleted.
        [Fact]
        public void IndentStyleSaveRollsBackTheDeletedLinesWhenItIsRefused()
        {
            var r = Api.Call("business.weixin.cashier.indentbh.data.sub.save", JsonHelper.ModelToJson(new DbObject { { "id", "I1" }, { "style_id", "S1" },
                { "data_sub", "[{\"color_id\":1,\"size_id\":2,\"nums\":3}]" } }), Api.Rows(new DbObject { { "id", "I1" }, { "chk_sure", 0 }, { "sure", 0 } }));
            Assert.False(r.Success);
            Assert.Equal("单据类型不允许为空！", r.MessageInfo);
            var sql = Api.Statements.Select(s => s.Sql).ToList();
            Assert.True(sql.IndexOf("begin transaction") >= 0 && sql.IndexOf("begin transaction") < sql.FindIndex(s => s.Contains("DELETE a")));
            Assert.Equal("rollback transaction", sql.Last());
        }

        [Theory]
        [InlineData("business.weixin.wholesale.style.color.item.edit", "\"color_id\":\"C1\"", "1010", 2)]
        [InlineData("business.weixin.wholesale.style.size.item.edit", "\"size_id\":\"Z1\",\"rptsizegrp_id\":\"G1\"", "10010", 3)]
        public void DisablingAStylesColourOrSizeChecksTheStatesOfThatKind(string api, string json, string found, int kind)
        {
            var r = Api.Call(api, "{\"employe_id\":\"E1\",\"style_id\":\"ST1\",\"d_type_name\":\"停用\"," + json + "}",
                found.Select(c => c == '1' ? Api.Rows(new DbObject("id", 1)) : Api.Rows()).ToArray());
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(kind, Api.Param("exec proc_check_stylestates", "is_style"));
        }

        [Fact]
        public void AnEditWithAPhoneNotTheMembersOwnNeedsTheSmsCode()
        {
            // The openid is a member whose own phone is another one, so the edit flag alone does
            // not skip the SMS code, and no member row is bound to the caller's openid.
            var r = Api.Call("business.weixin.vipuser.item.reg",
                "{\"isedit\":\"true\",\"openid\":\"O1\",\"mobtel\":\"13800000001\",\"verificode\":\"000000\",\"birthday\":\"2000-01-01\",\"depot_id\":\"D1\"}",
                Api.Rows(new DbObject("x", 1)), Api.Rows(new DbObject { { "weixin_openid", "O1" }, { "mobtel", "13900000000" } }));
            Assert.False(r.Success);
            Assert.Equal("验证码错误，请检查验证码是否正确！", r.MessageInfo);
            Assert.Empty(Api.Sql("SET weixin_openid"));
        }

        [Theory]
        [InlineData("B1", true)]
        [InlineData("B2", false)]
        public void AnOrderNumberIsStoredOnlyOnTheTopUpThatHoldsItOrOnANewOne(string id, bool stored)
        {
            var r = Api.Call("business.weixin.vip.balance.edit", "{\"id\":\"" + id + "\",\"cz_code\":\"WX1\"}",
                Api.Rows(new DbObject { { "id", "B1" }, { "cz_code", "WX1" } }));
            Assert.Equal(stored, r.Success);
            Assert.Equal(stored ? 1 : 0, Api.Sql("UPDATE vip_balance SET cz_code").Count);
        }

        // A wholesale sale's lines are written under the new order's id, bound as a value.
        [Fact]
        public void WholesaleSaleAddWritesItsLinesUnderTheNewOrdersId()
        {
            var r = Api.Call("business.weixin.wholesale.retail.item.add", JsonHelper.ModelToJson(new DbObject { { "customer_id", "CU1" }, { "employe_id", "E1" },
                { "arr_sub", "[{\"style_id\":\"S1\",\"color_id\":\"1\",\"size_id\":\"2\",\"nums\":1,\"s_price\":10}]" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(Api.Param("insert into u_order ", "id"), Api.Param("INSERT INTO dbo.u_ordersub", "id"));
        }

        // The per-style totals read only the orders that the filters kept.
        [Fact]
        public void RetailByGroupTotalsOnlyTheFilteredOrders()
        {
            var r = Api.Call("business.weixin.wholesale.retailbygroup.page.get", JsonHelper.ModelToJson(new DbObject { { "group_type", "1" },
                { "filterData", JsonHelper.ModelToJson(new DbObject("filter_states", "0")) } }));
            Assert.True(r.Success, r.MessageInfo);
            var sql = Api.Sql("INTO #temp_summery").Single().Sql;
            Assert.Contains("#temp_id", sql.Substring(sql.IndexOf("INTO #temp_summery")));
        }

        // The style filter of the by-order and by-customer views names only tables their final SELECT reads.
        [Theory]
        [InlineData("按单")]
        [InlineData("按客户")]
        public void OrderGroupViewsFilterByStyleThroughTheOrdersLines(string group)
        {
            var r = Api.Call("business.weixin.wholesale.orderbygroup.sub.page.get", JsonHelper.ModelToJson(new DbObject { { "style_id", "S1" }, { "dtype_name", group },
                { "filterData", JsonHelper.ModelToJson(new DbObject("style_id", "S1")) } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.DoesNotContain("c.style_id = @filter_style_id", string.Concat(Api.Statements.Select(s => s.Sql)));
        }
    }
}

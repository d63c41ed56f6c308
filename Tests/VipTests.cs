// Tests of the member (Vip) parts 005 and 021: one call of each handler class through the start,
// then the rules and branches the jobs rest on.
using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    public class VipTests
    {
        // One call of each handler class: the result and the statement that reached the stand-in.
        [Theory]
        [InlineData("BLBalanceArea", "business.vip.balance.area.item.del", "{\"id\":\"A1\"}", "delete from vip_balance_area where id = @id")]
        [InlineData("BLCentumClearZero", "business.vip.centum.clear.get", "{}", "DELETE s_vipclearcentum WHERE userid=@userid")]
        [InlineData("BLCustomer", "business.customer.brand.data.get", "{\"id\":\"C1\"}", "FROM h_customer_brand a WHERE a.customer_id = @id")]
        [InlineData("BLJfchangeStyle", "business.vipjfchange.style.item.del", "{\"id\":\"J1\"}", "delete from vip_jfchangestyle where id=@id")]
        [InlineData("BLMallCard", "business.vipuser.mallcard.item.del", "{\"id\":\"M1\"}", "delete from vip_mall_card where id=@id")]
        [InlineData("BLTickType", "business.vipticktype.list.get", "{}", "from vip_ticktype a")]
        [InlineData("BLTicket", "business.vipticket.item.del", "{\"id\":\"T1\"}", "delete from vip_ticket where id=@id")]
        [InlineData("BLTicketChange", "business.vipticket.change.viptypebyticketxsy", "{\"ticketcode\":\"C1\"}", "INNER JOIN vip_ticket_changesub s ON s.member_id = a.id")]
        [InlineData("BLVIPTransFerByDepot", "business.vipzy.depot.get", "{}", "FROM dbo.b_depot b")]
        [InlineData("BLVipBalance", "business.vipbalance.item.del", "{\"id\":\"B1\"}", "delete from u_vipbalanceprosub where code=@id")]
        [InlineData("BLVipBalanceRecord", "business.vip.balance.item.del", "{\"id\":\"B1\"}", "delete from vip_balancesub where code=@id")]
        [InlineData("BLVipCard", "business.vipcard.item.get", "{\"viptype_id\":\"T1\"}", "case a.dtype when 0 then '实体卡' else '虚拟卡' end as dtype_name")]
        [InlineData("BLVipPointsChange", "business.vip.jfchange.item.del", "{\"id\":\"J1\"}", "delete from vip_jfchange where id=@id")]
        [InlineData("BLVipRecharge", "business.viprecharge.balance.list.get", "{\"viptype_id\":\"T1\"}", "FROM dbo.u_vipbalancepro a")]
        [InlineData("BLVipRefBalance", "business.vip.refbalance.item.del", "{\"id\":\"R1\"}", "delete from vip_balancesub where code=@id")]
        [InlineData("BLVipType", "business.viptype.list.get", "{}", "select a.*")]
        [InlineData("BLVipTypeDiscount", "business.vipcarddiscount.rule.page.get", "{}", "order by viptype_name,boxid")]
        [InlineData("BLVipUser", "business.vipuser.item.del", "{\"id\":\"V1\"}", "delete from vip_user where id=@id")]
        [InlineData("BLVipupSet", "business.vipupset.item.del", "{\"id\":\"U1\"}", "delete from vip_upset where id=@id")]
        public void EachHandlerClassAnswersFromTheStart(string handler, string api, string json, string sql)
        {
            var r = Api.Call(api, json);
            Assert.True(r.Success, handler + ": " + r.MessageInfo);
            Assert.NotEmpty(Api.Sql(sql));
        }

        // Handler classes whose first step reads the row and refuses when it is missing.
        [Theory]
        [InlineData("BLViptypeArea", "business.vip.typearea.item.del", "select * from vip_type_area where id = @id", "区域不存在，不允许此操作！")]
        [InlineData("BLVipBirthdayDiscount", "business.vipuser.birthdaydis.item.del", "SELECT * FROM u_vipbirthdaydis WHERE id = @id", "单据不存在，不允许此操作！")]
        [InlineData("BLVipcentumTj", "business.viptype.centumtj.item.del", "select * from u_vipcentumtj where id = @id", "单据不存在，不允许此操作！")]
        [InlineData("BLViptypeCash", "business.viptype.cash.item.del", "select * from vip_typecash where id = @id", "方案不存在，不允许此操作！")]
        public void AMissingRowIsRefusedWithTheHandlersMessage(string handler, string api, string sql, string message)
        {
            var r = Api.Call(api, "{\"id\":\"X1\"}");
            Assert.False(r.Success, handler);
            Assert.Equal(message, r.MessageInfo);
            Assert.Equal("X1", Api.Sql(sql).Single().Parameters["id"]);
        }

        [Fact]
        public void VipRechargeBalanceFieldsListTheColumnsAndThePageQueryRunsNothing()
        {
            var r = Api.Call("business.viprechargebalance.query.fields.get", "{}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("\"Field\":\"code\"", r.Data);

            r = Api.Call("business.viprechargebalance.page.get", "{}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Null(r.Data);
            Assert.Empty(Api.Statements);
        }

        [Fact]
        public void VipTemplateMsgQueryAnswersAnEmptyList()
        {
            var r = Api.Call("business.template.msg.query", "{}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("[]", r.Data);
        }

        [Fact]
        public void BalanceUseRefusesMoreThanTheStoredValue()
        {
            var r = Api.Call("business.vip.balance.item.jud", "{\"vipcode\":\"V1\"}");
            Assert.False(r.Success);
            Assert.Equal("使用的储值金额不能大于储值余额！", r.MessageInfo);
            Assert.NotEmpty(Api.Sql("FROM vip_account"));
        }

        // The stored value used is weighed against the stored balance, the gift used against the gift balance.
        [Fact]
        public void BalanceUseWeighsEachAmountAgainstItsOwnBalance()
        {
            var r = Api.Call("business.vip.balance.item.jud", "{\"vipuser_id\":\"7\",\"balance\":\"10\",\"waysums\":\"5\"}",
                Api.Rows(new DbObject { { "vipuser_id", "7" } }));
            Assert.False(r.Success);
            Assert.Equal("使用的赠送金额不能大于赠送余额！", r.MessageInfo);
            Assert.Equal(10m, Api.Param("ISNULL(balance, 0) >=", "balance"));
            Assert.Equal(5m, Api.Param("ISNULL(waysums, 0) >=", "cal_waysums"));
        }

        [Fact]
        public void DepotTransferClearsTheEmployeeOnlyWhenAsked()
        {
            var r = Api.Call("business.vipuser.transferby.depot.set", "{\"depot_idY\":\"D1\",\"depot_idM\":\"D2\",\"filter_clear_emp\":\"1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var move = Api.Sql("UPDATE vip_user SET depot_id=@depot_idM WHERE depot_id=@depot_idY").Single();
            Assert.Equal("D1", move.Parameters["depot_idY"]);
            Assert.Equal("D2", Api.Sql("SET employe_id = NULL").Single().Parameters["depot_idM"]);

            Api.Call("business.vipuser.transferby.depot.set", "{\"depot_idY\":\"D1\",\"depot_idM\":\"D2\"}");
            Assert.Empty(Api.Sql("SET employe_id = NULL"));
        }

        [Fact]
        public void DepotTransferNeedsTheSourceDepot()
        {
            var r = Api.Call("business.vipuser.transferby.depot.set", "{\"depot_idM\":\"D2\"}");
            Assert.False(r.Success);
            Assert.Equal("店铺编号不能为空！", r.MessageInfo);
            Assert.Empty(Api.Statements);
        }

        [Fact]
        public void TransferRecordIsWrittenForEachMemberOfTheSourceDepot()
        {
            var r = Api.Call("business.vipuser.transferrecord.depot.add", "{\"depot_idY\":\"D1\",\"depot_idM\":\"D2\"}",
                Api.Rows(new DbObject { { "id", "V1" } }, new DbObject { { "id", "V2" } }));
            Assert.True(r.Success, r.MessageInfo);
            var rows = Api.Sql("vip_transrecord");
            Assert.Equal(new[] { "V1", "V2" }, rows.Select(s => (string)s.Parameters["vipuser_id"]).ToArray());
        }

        [Fact]
        public void RechargePlansEndWithTheFixedOtherPlan()
        {
            var r = Api.Call("business.viprecharge.balance.list.get", "{\"viptype_id\":\"T1\"}",
                Api.Rows(new DbObject { { "id", "P1" }, { "label0", "方案1" } }));
            Assert.True(r.Success, r.MessageInfo);
            var rows = JsonHelper.JsonToDbArray(r.Data);
            Assert.Equal(new[] { "P1", "-1" }, rows.Select(o => o.GetString("id")).ToArray());
            Assert.Equal("T1", Api.Sql("FROM dbo.u_vipbalancepro a").Single().Parameters["viptype_id"]);
        }
            // The member's password is read by id when one is given, else by card number or phone.
        [Theory]
        [InlineData("{\"vipcode\":\"V1\",\"password\":\"123\"}", "123", true, "where vipcode=@vipcode or mobtel=@vipcode", "vipcode", "V1")]
        [InlineData("{\"vipcode\":\"V1\",\"password\":\"123\"}", "999", false, "where vipcode=@vipcode or mobtel=@vipcode", "vipcode", "V1")]
        [InlineData("{\"vipuser_id\":\"7\",\"vipcode\":\"V1\",\"password\":\"123\"}", "123", true, "select * from vip_user where id = @id", "id", "7")]
        public void PasswordCheckComparesTheStoredPassword(string json, string stored, bool success, string sql, string name, string value)
        {
            var r = Api.Call("business.vipuser.password.check", json, Api.Rows(new DbObject { { "password", stored } }));
            Assert.Equal(success, r.Success);
            if (!success) Assert.Equal("会员密码不正确！", r.MessageInfo);
            Assert.Equal(value, Api.Sql(sql).Single().Parameters[name]);
        }

        [Fact]
        public void PasswordCheckNeedsTheMember()
        {
            var r = Api.Call("business.vipuser.password.check", "{\"password\":\"123\"}");
            Assert.False(r.Success);
            Assert.Equal("会员卡号不能为空！", r.MessageInfo);
            Assert.Empty(Api.Statements);
        }

        // The member's base data is answered only for a card in use.
        [Theory]
        [InlineData(null, false, "会员不存在或卡类型在当前区域不可使用！")]
        [InlineData("0", false, "会员卡未启用！")]
        [InlineData("-1", false, "会员卡已失效！")]
        [InlineData("1", true, "")]
        public void BaseInfoIsAnsweredOnlyForACardInUse(string states, bool success, string message)
        {
            var rows = states == null ? Api.Rows() : Api.Rows(new DbObject { { "id", "7" }, { "vipcode", "V1" }, { "vipuser_states", states } });
            var r = Api.Call("business.vipuser.baseinfo.get", "{\"vipcode\":\"V1\"}", rows);
            Assert.Equal(success, r.Success);
            Assert.Equal(message, r.MessageInfo);
            if (success) Assert.Equal("V1", JsonHelper.JsonToDbObject(r.Data).GetString("vipcode"));
            Assert.Equal("V1", Api.Sql("FROM vip_user a").Single().Parameters["vipcode"]);
        }

        // Points for coupons: the plan's points for the number asked must be covered, and a plan
        // by multiples allows no more than its largest multiple.
        [Theory]
        [InlineData(false, 20, "会员积分小于兑换积分！")]
        [InlineData(true, 40, "兑换倍数不能大于最大倍数！")]
        public void CentumTicketRefusesTooFewPointsOrTooManyMultiples(bool byFold, int memberCentum, string message)
        {
            var r = Api.Call("business.vipuser.centum.ticket.set", "{\"vipuser_id\":\"7\",\"vipticket_change_id\":\"C1\",\"ticket_id\":\"T1\",\"ticket_count\":\"3\"}",
                Api.Rows(new DbObject { { "centum", 10 }, { "centums", 30 }, { "by_fold", byFold }, { "fold_value", 2 } }),
                Api.Rows(new DbObject { { "centum", memberCentum } }));
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            var plan = Api.Sql("from vip_ticket_change where id = @vipticket_change_id").Single();
            Assert.Equal("C1", plan.Parameters["vipticket_change_id"]);
            Assert.Equal(3, plan.Parameters["ticket_count"]);
            Assert.Empty(Api.Sql("insert"));
        }

        // A largest multiple stored with decimal places is compared as a number.
        [Fact]
        public void CentumTicketByMultiplesTakesALargestMultipleWithDecimals()
        {
            var r = Api.Call("business.vipuser.centum.ticket.set", "{\"vipuser_id\":\"7\",\"vipticket_change_id\":\"C1\",\"ticket_id\":\"T1\",\"ticket_count\":\"2\"}",
                Api.Rows(new DbObject { { "centum", 10 }, { "centums", 20 }, { "by_fold", true }, { "fold_value", 2.00m } }),
                Api.Rows(new DbObject { { "centum", 40 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.NotEmpty(Api.Sql("commit transaction"));
        }

        // A batch exchange by a plan that is not by multiples books a coupon row for each member.
        [Fact]
        public void CentumTicketBatchNotByMultiplesBooksEachMember()
        {
            Api.Call("business.vipuser.centum.ticket.batchset", "{\"vipuser_id\":\"7\",\"vipticket_change_id\":\"C1\",\"ticket_id\":\"T1\",\"ticket_count\":\"2\"}",
                Api.Rows(new DbObject { { "centum", 10 }, { "centums", 20 }, { "by_fold", false }, { "fold_value", 0 } }),
                Api.Rows(new DbObject { { "centum", 40 } }));
            var row = Api.Sql("(vipuser_id, ticket_box, ticket_code").Single();
            Assert.Equal("7", row.Parameters["vipuser_id"]);
            Assert.Equal("2", row.Parameters["ticket_count"]);
        }

        // An audited plan is not edited, and only a posted plan is unposted.
        [Theory]
        [InlineData("business.vipuser.birthdaydis.item.edit", "", "单据已审核，不允许编辑！")]
        [InlineData("business.viptype.centumtj.item.edit", "", "单据已审核，不允许编辑！")]
        [InlineData("business.vipuser.birthdaydis.states.edit", ",\"states\":\"4\"", "单据没有登帐，不允许此操作！")]
        [InlineData("business.viptype.centumtj.states.edit", ",\"states\":\"4\"", "单据没有登帐，不允许此操作！")]
        public void AuditedPlansAreNotEditedAndOnlyPostedOnesUnposted(string api, string json, string message)
        {
            var r = Api.Call(api, "{\"id\":\"X1\"" + json + "}", Api.Rows(new DbObject { { "id", "X1" }, { "chk_sure", 1 }, { "sure", 0 } }));
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Single(Api.Statements);
        }

        // Closing a top-up plan keeps its approval, so the guards of an approved plan still hold.
        [Fact]
        public void BalancePlanCloseKeepsTheApproval()
        {
            var r = Api.Call("business.vipbalance.item.ovsure", "{\"id\":\"P1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var update = Api.Sql("update u_vipbalancepro set ov_sure=@ov_sure").Single();
            Assert.Equal("P1", update.Parameters["w_id"]);
            Assert.False(update.Parameters.ContainsKey("chk_sure"));
        }

        // Saves keep each value in its own column.
        [Fact]
        public void BalancePlanAddStoresCardTextAndSellTypeInTheirColumns()
        {
            var r = Api.Call("business.vipbalance.item.add", "{\"id\":\"B1\",\"card_text\":\"CT\",\"selltype\":\"ST\"}");
            Assert.True(r.Success, r.MessageInfo);
            var insert = Api.Sql("insert into u_vipbalancepro ").Single();
            Assert.Equal("CT", insert.Parameters["card_text"]);
            Assert.Equal("ST", insert.Parameters["selltype"]);
        }

        [Fact]
        public void TicketChangeEditKeepsThePlansTotalsAndCreator()
        {
            var r = Api.Call("business.vipticket.change.item.edit", "{\"id\":\"C1\",\"code\":\"P1\",\"set_name\":\"Plan\",\"data_vip_type\":\"[]\"}");
            Assert.True(r.Success, r.MessageInfo);
            var update = Api.Sql("update vip_ticket_change ").Single();
            Assert.False(update.Parameters.ContainsKey("credittotal") || update.Parameters.ContainsKey("usedscore") || update.Parameters.ContainsKey("creatorid"));
            Assert.Equal("admin", update.Parameters["editorid"]);
        }

        [Fact]
        public void BatchDepotMoveRecordsTheTransferFromTheOldDepot()
        {
            var r = Api.Call("business.vipuser.batch.depot.set", "{\"depot_id\":\"D2\",\"id\":\"7\"}",
                Api.Rows(new DbObject { { "id", "D1" }, { "comment", "" }, { "s_name", "老店" } }),
                Api.Rows(new DbObject { { "id", "D1" }, { "comment", "" }, { "s_name", "老店" } }),
                Api.Rows(new DbObject { { "id", "D1" }, { "comment", "" }, { "s_name", "老店" } }));
            Assert.True(r.Success, r.MessageInfo);
            var move = Api.Sql("update vip_user set depot_id=@depot_id").Single();
            Assert.Equal("D2", move.Parameters["depot_id"]);
            Assert.Equal("由老店转入", move.Parameters["comment"]);
            var record = Api.Sql("insert into vip_transrecord").Single();
            Assert.Equal("D1", record.Parameters["depot_idY"]);
            Assert.Equal("D2", record.Parameters["depot_idM"]);
            Assert.Equal("7", Api.Sql("UPDATE vip_user SET ed_date=@date").Single().Parameters["id"]);
            Assert.NotEmpty(Api.Sql("commit transaction"));
        }

        // Member handlers pass their values under the @names their SQL reads.
        [Theory]
        [InlineData("business.viptype.area.item.save", "{\"code\":\"T1\",\"id\":\"A1\",\"by1\":\"1\",\"by2\":\"2\"}", new[] { "[{\"id\":\"T1\"}]", "[{\"id\":\"A1\"}]" }, "delete from vip_typearea", "typearea_id", "A1")]
        [InlineData("business.vipcarddiscount.rule.brand.save", "{\"id\":\"R1\",\"new_id\":\"N1\",\"selection\":\"1\"}", new string[0], "MERGE INTO vip_typedis_rule_brand", "code", "R1")]
        [InlineData("business.viptype.cash.item.add", "{\"code\":\"C1\",\"id\":\"I1\"}", new string[0], "from vip_typecash where code = @code and id <> @id", "code", "C1")]
        [InlineData("business.viptype.cash.item.update", "{\"code\":\"C1\",\"id\":\"I1\"}", new string[0], "from vip_typecash where code = @code  and id <> @id", "id", "I1")]
        [InlineData("business.customer.report.data.get", "{\"filter_djtype\":\"1\",\"filter_begdate\":\"2026-01-01\",\"filter_enddate\":\"2026-01-31\"}", new string[0], "a.set_date between @begdate and @enddate", "begdate", "2026-01-01")]
        public void HandlersPassTheNamesTheirSqlReads(string api, string json, string[] answers, string sql, string name, string expected)
        {
            Assert.Equal(expected, Bound.Text(Bound.Value(api, json, answers, sql, name)));
        }

        // A U3 user's member list is limited to the user's own depot, read as @filter_user_depot.
        [Fact]
        public void MemberListOfAU3UserReadsTheUsersDepot()
        {
            var r = Api.Call("business.vipuser.item.get", "{}", request => request.UserType = EnumUserType.U3);
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("D01", Api.Param("and a.depot_id = @filter_user_depot", "filter_user_depot"));
        }

        // A member report answers its summary (the columns) in MessageInfo and its detail rows in Data.
        [Fact]
        public void LevelChangeReportAnswersTheSummaryAndTheDetailRows()
        {
            var r = Api.Call("report.define.viplevelupdownlog.query", "{\"d_type\":\"0\",\"begdate\":\"2026-01-01\",\"enddate\":\"2026-01-31\"}",
                Api.Rows(new DbObject { { "ColumnName", "code" } }), Api.Rows(new DbObject { { "code", "V1" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("\"ColumnName\":\"code\"", r.MessageInfo);
            Assert.Equal("V1", JsonHelper.JsonToDbArray(r.Data).Single().GetString("code"));
        }

        // A redemption weighs the member's points against the points stored on the offer's line,
        // not against the points the request carries.
        [Fact]
        public void RedemptionWeighsThePointsStoredOnTheOffersLine()
        {
            var r = Api.Call("business.vipjfchange.style.centum.set", "{\"vipuser_id\":\"V1\",\"id\":\"S1\",\"clothing_id\":\"C1\",\"centum\":0,\"s_price\":0}",
                Api.Rows(new DbObject { { "clothing_id", "C1" }, { "centum", 30 }, { "s_price", 5 } }),
                Api.Rows(new DbObject { { "id", "V1" }, { "centum", 10 } }));
            Assert.False(r.Success);
            Assert.Equal("会员积分小于允许兑换积分，不允许此操作！", r.MessageInfo);
        }
    }
}

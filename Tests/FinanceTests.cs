using System;
using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    /// <summary>The Finance parts (015 DataAccess, 014 BusinessLogic) through the start.</summary>
    public class FinanceTests
    {
        static string Today { get { return DateTime.Now.ToString("yyyyMMdd"); } }

        static SqlServerStandIn.Statement One(string text)
        {
            return Assert.Single(Api.Sql(text));
        }

        static object P(SqlServerStandIn.Statement s, string name)
        {
            Assert.True(s.Parameters.ContainsKey(name), name + " not bound in " + s.Sql);
            return s.Parameters[name];
        }

        // ---- one call per handler class ----

        [Fact]
        public void MerchantCertAddInsertsTheVoucherUnderANewCode()
        {
            var r = Api.Call("business.cert.merchant.item.add", @"{""id"":""M1"",""merchant_id"":""MC1"",""bill"":""B7""}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(Today + "00001", r.Data);
            var insert = One("insert into u_certmch");
            Assert.Equal("MC1", P(insert, "merchant_id"));
            Assert.Equal(r.Data, P(insert, "code"));
            Assert.Equal("mc_cert", P(One("insert into sys_formbill_serial"), "form_type"));
        }

        [Theory]
        [InlineData(1081005, "update u_certdpt")]
        [InlineData(1081004, "update u_certsup")]
        [InlineData(1081007, "update u_certmch")]
        public void CertSubAddNumbersTheLineAndRefreshesTheVoucherOfTheMenu(int menuid, string update)
        {
            var r = Api.Call("business.certsub.item.add",
                @"{""code"":""C1"",""st_zy"":""rent"",""yfsums"":10,""menuid"":" + menuid + "}",
                Api.Rows(new DbObject { { "boxid", 3 } }),
                Api.Rows(new DbObject { { "yfsums", 10m }, { "yssums", 4m } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("3", r.Data);
            Assert.Equal(3, Convert.ToInt32(P(One("insert into u_certsub"), "boxid")));
            var s = One(update);
            Assert.Equal(10m, Convert.ToDecimal(P(s, "yfsums")));
            Assert.Equal(4m, Convert.ToDecimal(P(s, "yssums")));
            Assert.Equal("C1", P(s, "w_id"));
        }

        [Fact]
        public void CertdptcFieldsAreAListWithoutDatabase()
        {
            var r = Api.Call("business.finace.certdptc.qfields.get");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("\"account_name\"", r.Data);
            Assert.Empty(Api.Statements);
        }

        [Fact]
        public void CoefficientYearPagesTwentyRows()
        {
            var r = Api.Call("business.cert.coefficient.page.get", @"{""pageindex"":2}");
            Assert.True(r.Success, r.MessageInfo);
            var s = One("FROM dbo.u_oefficientyear a");
            Assert.Equal(21, Convert.ToInt32(P(s, "page_from")));
            Assert.Equal(40, Convert.ToInt32(P(s, "page_to")));
        }

        [Fact]
        public void DepotCertApprovalMarksTheVoucher()
        {
            var r = Api.Call("business.cert.depot.states.edit", @"{""id"":""D9"",""states"":1,""date"":""2026-03-01"",""comment"":""ok""}",
                Api.Rows(new DbObject { { "id", "D9" }, { "chk_sure", 0 }, { "sure", 0 } }),
                Api.Rows(new DbObject { { "x", 1 } }));
            Assert.True(r.Success, r.MessageInfo);
            var s = One("update dbo.u_certdpt");
            Assert.Equal(1, Convert.ToInt32(P(s, "chk_sure")));
            Assert.Equal("ok", P(s, "memo1"));
            Assert.Equal("D9", P(s, "w_id"));
        }

        [Fact]
        public void DepotCertEditStoresTheClientsBillAsTheOrderId()
        {
            var r = Api.Call("business.cert.depot.item.edit", @"{""id"":""C1"",""bill"":""O77"",""depot_id"":""D1""}");
            Assert.True(r.Success, r.MessageInfo);
            var s = One("update u_certdpt");
            Assert.Equal("O77", P(s, "orderid"));
            Assert.DoesNotContain("bill=", s.Sql);
        }

        [Theory]
        [InlineData("business.finace.retailpricefix.item.get", "FROM dbo.u_retailpricefollow")]
        [InlineData("business.finace.sellpricefix.item.get", "FROM dbo.u_sellpricefollow")]
        public void DepotStyleFixpriceListsTheBillsOfTheRequestedKind(string api, string table)
        {
            var r = Api.Call(api, @"{""pageindex"":1,""d_type"":2}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(2, Convert.ToInt32(P(One(table), "d_type")));
        }

        [Fact]
        public void DptMerchantStatementLockWritesTheLockAndItsLog()
        {
            var r = Api.Call("business.dpt.merchant.statement.accout.lock", @"{""zmlockdate"":""2026-02-28""}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("2026-02-28", P(One("UPDATE a SET zmlockdate = @zmlockdate"), "zmlockdate"));
            var log = One("insert into dbo.b_mchdpt_zmlock_log");
            Assert.Equal(1, Convert.ToInt32(P(log, "laccflag")));
            Assert.Single(Api.Sql("commit transaction"));
        }

        [Fact]
        public void MCostCalcListsTheCalculationBills()
        {
            var r = Api.Call("business.cost.calc.list", @"{""pageindex"":1,""pagesize"":10,""filter_states"":1}",
                Api.Rows(new DbObject { { "id", "K1" }, { "record_count", 1 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(1, r.RecordCount);
            Assert.Contains("\"K1\"", r.Data);
            Assert.Contains("a.states=@filter_states", One("FROM u_cost_calc a").Sql);
        }

        [Fact]
        public void MCostCalcSubEditUpdatesTheChosenLine()
        {
            var r = Api.Call("business.cost.calc.sub.edit", @"{""id"":""K1"",""subid"":""L7"",""qm_cost_price"":12.5}");
            Assert.True(r.Success, r.MessageInfo);
            var update = One("FROM u_cost_calcsub A");
            Assert.Equal("L7", P(update, "id"));
            Assert.Equal(12.5m, Convert.ToDecimal(P(update, "qm_cost_price")));
        }

        [Fact]
        public void MCostConfigSaveStoresTheStartMonth()
        {
            var r = Api.Call("business.cost.configs.save", @"{""beg_yearmonth"":""2026-03-15""}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("2026-03", P(One("insert into u_cost_config"), "beg_yearmonth"));
        }

        [Fact]
        public void MerchantThAddAnswersTheNewCode()
        {
            var r = Api.Call("business.cert.merchantth.item.add", @"{""id"":""T1"",""set_text"":""adjust""}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(Today + "00001", r.Data);
            var insert = One("insert into u_certth");
            Assert.Equal("T1", P(insert, "id"));
            Assert.Equal(r.Data, P(insert, "code"));
        }

        [Fact]
        public void PriceChangeTaskPostsAnApprovedBillAsTheSystem()
        {
            var r = Api.Call("business.pricechange.task.retailprice.sure", @"{""id"":""P1""}",
                Api.Rows(new DbObject { { "id", "P1" }, { "chk_sure", 1 }, { "sure", 0 } }));
            Assert.True(r.Success, r.MessageInfo);
            var s = One("update u_pricechangestytj");
            Assert.Equal(2, Convert.ToInt32(P(s, "sure")));
            Assert.Equal("P1", P(s, "w_id"));
        }

        [Fact]
        public void PricechangestytjAddInsertsTheBill()
        {
            var r = Api.Call("business.pricechangestytj.item.add", @"{""id"":""X1"",""d_type"":1,""set_text"":""summer""}");
            Assert.True(r.Success, r.MessageInfo);
            var insert = One("insert into u_pricechangestytj");
            Assert.Equal("summer", P(insert, "set_text"));
            Assert.Equal(Today + "00001", P(insert, "code"));
            Assert.Contains("\"code\":\"" + Today + "00001\"", r.Data);
        }

        [Theory]
        [InlineData("经管调价", 1)]
        [InlineData("", 0)]
        public void PricechangestytjcolorPostingPublishesManagedPricesItself(string type, int merges)
        {
            var r = Api.Call("business.pricechange.stylecolor.states.edit",
                @"{""id"":""PC1"",""states"":2,""date"":""2026-03-01"",""type"":""" + type + @"""}",
                Api.Rows(new DbObject { { "id", "PC1" }, { "chk_sure", 1 }, { "sure", 0 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(2, Convert.ToInt32(P(One("update u_pricechangestytj"), "chk_sure")));
            Assert.Equal(merges, Api.Sql("MERGE s_followpricestyc").Count);
        }

        [Fact]
        public void QuotaSpQueryFillsATempTableWithTheFilteredRequests()
        {
            var r = Api.Call("business.finance.quotasp.quota.query", @"{""filter_states"":2,""filter_begdate"":""2026-01-01"",""filter_enddate"":""2026-01-31""}");
            Assert.True(r.Success, r.MessageInfo);
            var s = One("FROM dbo.u_quota_sp");
            Assert.Contains("INTO " + r.Data, s.Sql);
            Assert.Contains("a.states = @filter_states", s.Sql);
            Assert.DoesNotContain("a.d_type = @filter_type", s.Sql);
            Assert.Equal(1, Convert.ToInt32(P(s, "filter_states")));
            Assert.Equal("2026-01-01", P(s, "begdate"));
        }

        [Theory]
        [InlineData(1, 0, 0, null)]
        [InlineData(1, 1, 0, "单据已审核，不允许此操作！")]
        [InlineData(2, 0, 0, "单据没有审核，不允许此操作！")]
        [InlineData(2, 1, 1, "单据已登帐，不允许此操作！")]
        [InlineData(5, 1, 0, "此单据没有登账，不允许反登账！")]
        public void ReceiptVoucherStatesFollowApprovalThenPosting(int states, int chkSure, int sure, string message)
        {
            var r = Api.Call("business.certlist.states.edit", @"{""id"":""R1"",""states"":" + states + @",""date"":""2026-03-01""}",
                Api.Rows(new DbObject { { "id", "R1" }, { "chk_sure", chkSure }, { "sure", sure } }));
            Assert.Equal(message == null, r.Success);
            if (message != null)
            {
                Assert.Equal(message, r.MessageInfo);
                Assert.Empty(Api.Sql("update u_certlist"));
                Assert.Single(Api.Sql("rollback transaction"));
                return;
            }
            var s = One("update u_certlist");
            Assert.Equal(1, Convert.ToInt32(P(s, "chk_sure")));
            Assert.Equal("R1", P(s, "w_id"));
        }

        [Theory]
        [InlineData(2, "sure_name", "sure_date")]
        [InlineData(4, "chk_sure_name", "chk_del_date")]
        public void ReceiptVoucherStateChangeStoresTheUsersNameAndADate(int states, string name, string date)
        {
            var r = Api.Call("business.certlist.states.edit", @"{""id"":""R1"",""states"":" + states + @",""date"":""2026-03-01""}",
                Api.Rows(new DbObject { { "id", "R1" }, { "chk_sure", 1 }, { "sure", 0 } }));
            Assert.True(r.Success, r.MessageInfo);
            var s = One("update u_certlist");
            Assert.Equal("admin", P(s, name));
            Assert.IsType<DateTime>(P(s, date));
        }

        [Theory]
        [InlineData(1, 0, 0, "chk_name", 1)]
        [InlineData(4, 1, 0, "chk_name", 0)]
        [InlineData(4, 1, 0, "chk_del_name", 0)]
        [InlineData(5, 1, 1, "chk_del_name", 1)]
        public void ReceiptVoucherStateChangeKeepsTheCreatorAndStoresTheUserAndState(int states, int chkSure, int sure, string name, int newStates)
        {
            var r = Api.Call("business.certlist.states.edit", @"{""id"":""R1"",""states"":" + states + @",""date"":""2026-03-01""}",
                Api.Rows(new DbObject { { "id", "R1" }, { "chk_sure", chkSure }, { "sure", sure } }));
            Assert.True(r.Success, r.MessageInfo);
            var s = One("update u_certlist");
            Assert.Equal("admin", P(s, name));
            Assert.Equal(newStates, Convert.ToInt32(P(s, "states")));
            Assert.DoesNotContain("cr_", s.Sql);
        }

        [Fact]
        public void ReceiptVoucherGeneratesMerchantVouchersWithADateInSDate()
        {
            var sub = Api.Rows(new DbObject { { "mch_sup_dpt_id", "M1" }, { "st_zy", "rent" }, { "yfsums", 10m }, { "yssums", 0m } });
            var r = Api.Call("business.certlist.certmch.item.add", @"{""id"":""L1"",""type"":""0"",""dateTime"":""2026-03-01""}",
                Api.Rows(new DbObject { { "id", "L1" }, { "code", "C1" }, { "d_type", 1 } }), Api.Rows(), sub, sub);
            Assert.True(r.Success, r.MessageInfo);
            Assert.IsType<DateTime>(P(One("insert into u_certmch"), "s_date"));
        }

        [Fact]
        public void ReceiptVoucherReversingDepositVoucherNegatesItsLineToo()
        {
            var sub = Api.Rows(new DbObject { { "mch_sup_dpt_id", "M1" }, { "st_zy", "rent" }, { "yfsums", 10m }, { "yssums", 4m } });
            var r = Api.Call("business.certlist.DJcertmch.item.add", @"{""id"":""L1"",""type"":""0"",""states"":""true""}",
                Api.Rows(new DbObject { { "id", "L1" }, { "code", "C1" }, { "d_type", 1 } }), sub, sub);
            Assert.True(r.Success, r.MessageInfo);
            var line = Api.Sql("insert into u_certsub")[1];
            Assert.Equal(-10m, P(line, "yfsums"));
            Assert.Equal(-4m, P(line, "yssums"));
        }

        [Fact]
        public void ReceiptVoucherMerchantsAddsOnlyThoseNotYetLines()
        {
            var r = Api.Call("business.certlistsub.Merchant.get", @"{""id"":""L1""}",
                Api.Rows(new DbObject { { "id", "M1" } }, new DbObject { { "id", "M2" } }),
                Api.Rows(new DbObject { { "mch_sup_dpt_id", "M1" } }),
                Api.Rows(new DbObject { { "boxid", 3 } }));
            Assert.True(r.Success, r.MessageInfo);
            var insert = One("insert into u_certlistsub").Sql;
            Assert.Contains("'L1','M2','4'", insert);
            Assert.DoesNotContain("'M1'", insert);
        }

        [Fact]
        public void ReceiptVoucherWithoutLinesListsTheMerchants()
        {
            var r = Api.Call("business.merchant.type.get", @"{""id"":""L1""}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("WHERE merchantid NOT IN('')", One("FROM b_merchant").Sql);
        }

        [Fact]
        public void ScjsListsTheUsersSelectedDepotsOfAYear()
        {
            var r = Api.Call("business.scjs.dpts.query", @"{""set_year"":2026}",
                Api.Rows(new DbObject { { "depot_id", "D01" }, { "states", 1 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("\"D01\"", r.Data);
            var s = One("dbo.power_dptU0001 as power");
            Assert.Equal(2026, Convert.ToInt32(P(s, "set_year")));
        }

        [Theory]
        [InlineData("business.finace.sellpricetmp.item.get", 1)]
        [InlineData("business.finace.retailpricetmp.item.get", 0)]
        public void StyleSellFixPriceListsShipmentOrRetailSchemes(string api, int dType)
        {
            var r = Api.Call(api, @"{""pageindex"":1}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(dType, Convert.ToInt32(P(One("FROM dbo.u_pricefollow a"), "d_type")));
        }

        [Fact]
        public void StyleSellPriceSetsThePricesOfTheSelectedStyles()
        {
            var r = Api.Call("business.stylesellprice.list.add", @"{""filter_type"":""1""}");
            Assert.True(r.Success, r.MessageInfo);
            var s = One("MERGE b_style_sellprice");
            Assert.Contains("power_styemp_U0001", s.Sql);
            Assert.Contains("FROM b_style t1,#sty t2", s.Sql);
        }

        [Fact]
        public void SupplierCertAddInsertsTheVoucherUnderANewCode()
        {
            var r = Api.Call("business.cert.supplier.item.add", @"{""id"":""S1"",""supplier_id"":""SP1""}");
            Assert.True(r.Success, r.MessageInfo);
            var insert = One("insert into u_certsup");
            Assert.Equal("SP1", P(insert, "supplier_id"));
            Assert.Equal(Today + "00001", P(insert, "code"));
        }

        // ---- rules the jobs rest on ----

        [Theory]
        [InlineData("business.cert.merchant.item.add", @"{""id"":""M1""}", "结算方id不能为空！")]
        [InlineData("business.certsub.list.get", @"{}", "单据id不能为空！")]
        [InlineData("business.cost.configs.save", @"{}", "开始年月不能为空！")]
        [InlineData("business.pricechangestytj.states.edit", @"{""states"":1,""date"":""2026-03-01""}", "单据编号不能为空！")]
        [InlineData("business.cert.depot.states.edit", @"{""states"":1}", "id不能为空！")]
        public void ARequiredParameterLeftOutIsRefused(string api, string json, string message)
        {
            var r = Api.Call(api, json);
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            // Nothing is written but the bill-number counter (which the merchant voucher draws first).
            Assert.Empty(Api.Statements.Where(s => (s.Sql.StartsWith("insert") || s.Sql.StartsWith("update")) && !s.Sql.Contains("sys_formbill_serial")));
        }

        [Fact]
        public void DepotCertIsNotApprovedWithoutLines()
        {
            var r = Api.Call("business.cert.depot.states.edit", @"{""id"":""D9"",""states"":1,""date"":""2026-03-01""}",
                Api.Rows(new DbObject { { "id", "D9" }, { "chk_sure", 0 }, { "sure", 0 } }));
            Assert.False(r.Success);
            Assert.Equal("没有录入单据明细，不允许审核！", r.MessageInfo);
            Assert.Empty(Api.Sql("update dbo.u_certdpt"));
        }

        [Fact]
        public void DptMerchantStatementRefusesALockBeforeTheLastOne()
        {
            var r = Api.Call("business.dpt.merchant.statement.accout.lock", @"{""zmlockdate"":""2020-01-01""}",
                Api.Rows(new DbObject { { "x", 1 } }));
            Assert.False(r.Success);
            Assert.Equal("选择锁帐日期，不能在上次锁帐日期之前！", r.MessageInfo);
            Assert.Empty(Api.Sql("b_mchdpt_zmlock_log"));
        }

        [Fact]
        public void MCostConfigStartMonthIsSetOnlyOnce()
        {
            var r = Api.Call("business.cost.configs.save", @"{""beg_yearmonth"":""2026-03""}",
                Api.Rows(new DbObject { { "beg_yearmonth", "2025-01" } }));
            Assert.False(r.Success);
            Assert.Equal("不允许修改！", r.MessageInfo);
            Assert.Empty(Api.Sql("insert into u_cost_config"));
        }

        [Theory]
        [InlineData(false, 0, 0, "调价单据不存在！")]
        [InlineData(true, 0, 0, "单据未审核！")]
        [InlineData(true, 1, 2, "单据已登帐！")]
        public void PriceChangeTaskPostsOnlyAnApprovedUnpostedBill(bool exists, int chkSure, int sure, string message)
        {
            var row = exists ? new DbObject { { "id", "P1" }, { "chk_sure", chkSure }, { "sure", sure } } : null;
            var r = row == null
                ? Api.Call("business.pricechange.task.retailprice.sure", @"{""id"":""P1""}")
                : Api.Call("business.pricechange.task.retailprice.sure", @"{""id"":""P1""}", Api.Rows(row));
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Sql("update u_pricechangestytj"));
        }

        [Theory]
        [InlineData(1, 0, "单据已审核，不允许此操作！")]
        [InlineData(0, 1, "单据已审核，不允许此操作！")]
        [InlineData(0, 0, null)]
        public void CoefficientYearEditOnlyChangesADraftAndKeepsItsStates(int chkSure, int sure, string message)
        {
            var r = Api.Call("business.cert.coefficient.year.item.edit", @"{""id"":""C1"",""states"":2,""comment"":""x""}",
                Api.Rows(new DbObject { { "id", "C1" }, { "chk_sure", chkSure }, { "sure", sure } }));
            Assert.Equal(message == null, r.Success);
            if (message != null)
            {
                Assert.Equal(message, r.MessageInfo);
                Assert.Empty(Api.Sql("update u_oefficientyear"));
                return;
            }
            var s = One("update u_oefficientyear");
            Assert.Equal("x", P(s, "comment"));
            Assert.DoesNotContain("states", s.Sql);
        }

        [Fact]
        public void MerchantCertExtLineIsDeletedWhenItsBillIsADraft()
        {
            var r = Api.Call("business.mchcert.extsub.del", @"{""id"":""S1""}",
                Api.Rows(new DbObject { { "pid", "B1" } }),
                Api.Rows(new DbObject { { "states", 0 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("B1", P(One("from [u_certmchext]"), "id"));
            Assert.Equal("S1", P(One("delete from u_certsubext"), "id"));
        }

        [Fact]
        public void PricechangestytjcolorAuditLeavesTheBillToBePosted()
        {
            var r = Api.Call("business.pricechange.stylecolor.states.edit", @"{""id"":""PC1"",""states"":1,""date"":""2026-03-01""}",
                Api.Rows(new DbObject { { "id", "PC1" }, { "chk_sure", 0 }, { "sure", 0 } }));
            Assert.True(r.Success, r.MessageInfo);
            var s = One("update u_pricechangestytj");
            Assert.Equal(1, Convert.ToInt32(P(s, "chk_sure")));
            Assert.Equal(0, Convert.ToInt32(P(s, "sure")));
        }

        // Posting a retail price bill stores sure = 2.
        [Theory]
        [InlineData(2, "此单据已登账，不允许再次登账！")]
        [InlineData(3, "此单据已登帐，不允许反审核！")]
        public void DepotStyleRetailFixpricePostedBillIsNotPostedAgainNorUnaudited(int states, string message)
        {
            var r = Api.Call("business.finace.retailpricefix.states.edit", @"{""id"":""F1"",""states"":" + states + @",""date"":""2026-03-01""}",
                Api.Rows(new DbObject { { "id", "F1" }, { "chk_sure", 1 }, { "sure", 2 } }));
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Sql("update u_retailpricefollow"));
        }

        // The depot profit report carries in the profit of the month before.
        [Theory]
        [InlineData("2026-03-01", "d.set_year=2026 and d.set_month=2")]
        [InlineData("2026-01-01", "d.set_year=2025 and d.set_month=12")]
        public void MerchantProfitReportJoinsThePreviousMonthsProfit(string yearMonth, string join)
        {
            var r = Api.Call("business.merchant.profit.query", @"{""year_month"":""" + yearMonth + @"""}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("s_depot_profit d ON(a.depot_id=d.depot_id AND " + join + ")", One("s_depot_profit").Sql);
        }

        // Sales types of a price-follow bill and the mall bill refresh pass their values under the
        // @names their SQL reads.
        [Theory]
        [InlineData("business.pricechangestytj.salestype.list.add", "{\"code\":\"P1\",\"id\":\"L7\"}", "FROM b_looksub", "look_id", "L7")]
        [InlineData("business.pricechangestytj.salestype.merchant.add", "{\"code\":\"P1\",\"sales_type\":\"100\",\"sales_code\":\"S5\"}", "aa.tjsales_code=@tjsales_code", "tjsales_code", "S5")]
        [InlineData("business.pricechangestytj.salestype.batchdis.edit", "{\"code\":\"P1\",\"sales_type\":\"1\",\"sales_discount\":\"0.8\",\"sales_id\":\"S5\"}", "tjsales_code=@tjsales_code;", "tjsales_code", "S5")]
        [InlineData("business.pricechangestytj.salestype.batchdis.edit", "{\"code\":\"P1\",\"sales_type\":\"2\",\"sales_discount\":\"0.8\"}", "update u_pricechangestytjmch set discount = @discount", "discount", "0.8")]
        [InlineData("business.mall.bill.refresh", "{\"id\":\"P1\"}", "when not matched by source and t.code=@code", "code", "P1")]
        public void HandlersPassTheNamesTheirSqlReads(string api, string json, string sql, string name, string expected)
        {
            var bill = "[{\"id\":\"P1\",\"chk_sure\":0,\"depot_id\":\"D1\",\"begdate\":\"2026-01-01\",\"enddate\":\"2026-01-31\"}]";
            Assert.Equal(expected, Bound.Text(Bound.Value(api, json, new[] { bill }, sql, name)));
        }
    }
}

using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    /// <summary>The WeiXin stock, goods-in, sales and customer handlers (022) of issue 13, through the start.</summary>
    public class WeiXinStockTests
    {
        static object Param(string sqlText, string name)
        {
            return Api.Sql(sqlText).Single().Parameters[name];
        }

        // ---- one call a handler class ----

        [Fact]
        public void CustomerInfoAnswersTheCustomersRow()
        {
            var r = Api.Call("business.weixin.wholesale.custom.info.get", "{\"customer_id\":\"C7\"}",
                Api.Rows(new DbObject { { "id", "C7" }, { "name", "Shop Seven" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("Shop Seven", r.Data);
            Assert.Equal("C7", Api.Statements.First().Parameters.Values.First());
        }

        [Fact]
        public void IndepotDeleteRemovesLinesHeaderAndPrintTasksInOneTransaction()
        {
            var r = Api.Call("business.weixin.wholesale.indepot.item.del", "{\"id\":\"IN1\"}",
                Api.Rows(new DbObject { { "id", "IN1" }, { "ov_sure", 0 }, { "chk_sure", 0 }, { "sure", 0 } }));
            Assert.True(r.Success, r.MessageInfo);
            var sql = Api.Statements.Select(s => s.Sql).ToList();
            Assert.Equal("begin transaction", sql.First());
            Assert.Equal("commit transaction", sql.Last());
            Assert.True(sql.IndexOf("delete from u_indepotsub where code=@code") < sql.IndexOf("delete from u_indepot where id=@id"));
            Assert.Equal("IN1", Param("s_print_task", "bill_id"));
        }

        [Fact]
        public void IndepotPlanReviewMarksTheNoticeReviewed()
        {
            var r = Api.Call("business.weixin.wholesale.indepotplan.states.edit", "{\"id\":\"P1\",\"states\":\"1\"}",
                Api.Rows(new DbObject { { "id", "P1" }, { "chk_sure", 0 }, { "sure", 0 }, { "set_date", "2026-01-02" } }),
                Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            var update = Api.Sql("update u_indepotplan").Single();
            Assert.Equal(1, update.Parameters["chk_sure"]);
            Assert.Equal("P1", update.Parameters["w_id"]);
        }

        [Fact]
        public void PromoteRunCallsTheProcedureAndAnswersTheOrdersPromotions()
        {
            // The depot, the order, its lines, then the total of its cancelled lines (an aggregate: one row on a server).
            var r = Api.Call("business.weixin.depot.promote.pro.run", "{\"order_id\":\"O1\",\"sales_id\":\"S1\"}",
                Api.Rows(), Api.Rows(), Api.Rows(), Api.Rows(new DbObject("sums", 0m)));
            Assert.True(r.Success, r.MessageInfo);
            var proc = Api.Sql("exec proc_run_salespro").Single();
            Assert.Equal("O1", proc.Parameters["order_id"]);
            Assert.Equal("S1", proc.Parameters["pro_id"]);
            Assert.Contains("u_ordersalespro", r.Data);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(-1, false)]
        public void PurchPlanApprovalWritesPricesInATransactionRejectionOnlyTheState(int states, bool transaction)
        {
            var r = Api.Call("business.weixin.purchplan.states.update",
                "{\"id\":\"D1\",\"states\":\"" + states + "\",\"buy_price\":\"12.5\",\"comment\":\"ok\"}",
                Api.Rows(new DbObject("x", 1)), Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            var update = Api.Sql("UPDATE b_style_desgin SET").Single();
            Assert.Equal(states, update.Parameters["states"]);
            Assert.Equal("D1", update.Parameters["id"]);
            Assert.Equal(transaction, update.Sql.Contains("buy_price"));
            Assert.Equal(transaction, Api.Sql("begin transaction").Any());
        }

        [Fact]
        public void SellPickApprovalRebuildsTheBoxAndSetsState3()
        {
            var r = Api.Call("business.weixin.wholesale.sellpick.states.edit", "{\"id\":\"S1\",\"states\":\"1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("MERGE INTO dbo.u_tmboxref"));
            Assert.Single(Api.Sql("insert into u_tmbox"));
            Assert.Equal(3, Param("UPDATE u_sellpick SET states", "states"));
            Assert.Equal("commit transaction", Api.Statements.Last().Sql);
        }

        [Fact]
        public void StyleCopyInsertsTheNewStyleUnderTheCleanedCode()
        {
            var r = Api.Call("business.weixin.wholesale.archives.style.copy", "{\"style_id\":\"ST1\",\"new_styleid\":\"AB-12 x\"}",
                Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            var insert = Api.Sql("INSERT INTO dbo.b_style").First();
            Assert.Equal("AB12x", insert.Parameters["new_styleid"]);
            Assert.Equal(r.Data, insert.Parameters["new_style_id"]);
        }

        // ---- rules and branches ----

        [Theory]
        [InlineData("{\"customer_id\":\"C1\",\"employe_id\":\"E1\",\"custom_mobtel\":\"1\",\"custom_discount\":\"1\"}", "客户名称不能为空！")]
        [InlineData("{\"customer_id\":\"C1\",\"custom_name\":\"N\",\"employe_id\":\"E1\",\"custom_mobtel\":\"1\",\"custom_discount\":\"0\"}", "请输入正确的客户折扣0~1！")]
        [InlineData("{\"customer_id\":\"C1\",\"custom_name\":\"N\",\"employe_id\":\"E1\",\"custom_mobtel\":\"1\",\"custom_discount\":\"0.9\",\"custom_freeze_sums\":\"-1\"}", "请输入正确的冻结金额，不允许小于0！")]
        public void CustomerEditRefusesBadInputBeforeAnyStatement(string json, string message)
        {
            var r = Api.Call("business.weixin.customermgr.edit", json);
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Statements);
        }

        [Theory]
        [InlineData(1, 0, 0, "单据已结案，不允许此操作！")]
        [InlineData(0, 1, 0, "单据已审核，不允许此操作！")]
        [InlineData(0, 0, 1, "单据已登账，不允许此操作！")]
        public void IndepotDeleteRefusesClosedReviewedOrPostedBills(int ovSure, int chkSure, int sure, string message)
        {
            var r = Api.Call("business.weixin.wholesale.indepot.item.del", "{\"id\":\"IN1\"}",
                Api.Rows(new DbObject { { "id", "IN1" }, { "ov_sure", ovSure }, { "chk_sure", chkSure }, { "sure", sure } }));
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Sql("delete from"));
        }

        [Fact]
        public void IndepotDeleteOfAMissingBillAndWithoutIdIsRefused()
        {
            Assert.Equal("单据已删除，不允许此操作！", Api.Call("business.weixin.wholesale.indepot.item.del", "{\"id\":\"IN9\"}").MessageInfo);
            var r = Api.Call("business.weixin.wholesale.indepot.states.edit", "{\"states\":\"1\"}");
            Assert.False(r.Success);
            Assert.Equal("单据编号不能为空！", r.MessageInfo);
            Assert.Empty(Api.Statements);
        }

        [Theory]
        [InlineData(1, 1, 0, true, "此单据已审核，不允许再次审核！")]
        [InlineData(2, 0, 0, true, "此单据没有审核，不允许登账！")]
        [InlineData(2, 1, 1, true, "此单据已登账，不允许再次登账！")]
        [InlineData(3, 0, 0, true, "此单据没有审核，不允许反审核！")]
        [InlineData(1, 0, 0, false, "没有录入单据明细，不允许审核！")]
        public void IndepotPlanStatesFollowTheNoticesFlags(int states, int chkSure, int sure, bool hasLines, string message)
        {
            var r = Api.Call("business.weixin.wholesale.indepotplan.states.edit", "{\"id\":\"P1\",\"states\":\"" + states + "\"}",
                Api.Rows(new DbObject { { "id", "P1" }, { "chk_sure", chkSure }, { "sure", sure } }),
                hasLines ? Api.Rows(new DbObject("x", 1)) : Api.Rows());
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Sql("update u_indepotplan"));
        }

        [Fact]
        public void IndepotPlanPostingWritesSure2()
        {
            var r = Api.Call("business.weixin.wholesale.indepotplan.states.edit", "{\"id\":\"P1\",\"states\":\"2\"}",
                Api.Rows(new DbObject { { "id", "P1" }, { "chk_sure", 1 }, { "sure", 0 } }), Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(2, Param("update u_indepotplan", "sure"));
        }

        [Theory]
        [InlineData("四舍五入", 1, 10.3)]
        [InlineData("只入不舍", 1, 11)]
        [InlineData("只舍不入", 1, 10)]
        [InlineData("正常收银", 1, 10.25)]
        public void PromoteRunRoundsTheOrderTotalsByTheDepotsRule(string rule, int places, decimal expected)
        {
            var r = Api.Call("business.weixin.depot.promote.pro.run", "{\"order_id\":\"O1\",\"sales_id\":\"S1\"}",
                Api.Rows(new DbObject("paramjson", "{\"P1102\":\"" + rule + "\",\"P1103\":" + places + "}")),
                Api.Rows(new DbObject { { "id", "O1" }, { "spsums", 10.25m }, { "cxsums", 0m }, { "yhsums", 0m } }),
                Api.Rows(), Api.Rows(new DbObject("sums", 0m)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(expected, (decimal)Param("update dbo.u_order", "spsums"));
        }

        [Theory]
        [InlineData("business.weixin.depot.promote.pro.run", "{\"sales_id\":\"S1\"}", "订单编号不能为空！")]
        [InlineData("business.weixin.depot.promote.act.run", "{\"order_id\":\"O1\"}", "促销活动不能为空！")]
        [InlineData("business.weixin.wholesale.style.page.get", "{}", "登陆帐号不能为空！")]
        [InlineData("business.weixin.wholesale.sellpick.states.edit", "{\"states\":\"1\"}", "单据编号不能为空！")]
        [InlineData("business.weixin.purchplan.states.update", "{\"states\":\"1\"}", "单据编号不能为空！")]
        public void RequiredParametersAreChecked(string api, string json, string message)
        {
            var r = Api.Call(api, json);
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
        }

        [Fact]
        public void PurchPlanApprovalWithoutAKnownSupplierIsNotCommitted()
        {
            var r = Api.Call("business.weixin.purchplan.states.update", "{\"id\":\"D1\",\"states\":\"1\"}");
            Assert.False(r.Success);
            Assert.Equal("供应商不存在！", r.MessageInfo);
            Assert.Empty(Api.Sql("commit transaction"));
        }

        [Fact]
        public void SellPickBeyondTheQuotaIsRefusedBeforeTheTransaction()
        {
            var r = Api.Call("business.weixin.wholesale.sellpick.states.edit", "{\"id\":\"S1\",\"states\":\"2\"}",
                Api.Rows(new DbObject { { "id", "S1" }, { "byref", true } }), Api.Rows(new DbObject("x", 1)));
            Assert.False(r.Success);
            Assert.Equal("参照超出！", r.MessageInfo);
            Assert.Empty(Api.Sql("begin transaction"));
        }

        [Fact]
        public void SellPickDeleteReevaluatesTheReferencedQuota()
        {
            var r = Api.Call("business.weixin.wholesale.sell.item.del", "{\"id\":\"S1\"}",
                Api.Rows(new DbObject { { "id", "S1" }, { "cz_id", "Q1" } }), Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("Q1", Param("FROM dbo.u_quota a WHERE a.id=@cz_id", "cz_id"));
            Assert.Equal("S1", Param("s_print_task", "form_id"));
        }

        [Theory]
        [InlineData(false, false, "款式不存在，无法拷贝！")]
        [InlineData(true, true, "款式编码已存在，无法拷贝新增！")]
        public void StyleCopyNeedsTheStyleAndAFreeCode(bool styleExists, bool codeTaken, string message)
        {
            var r = Api.Call("business.weixin.wholesale.archives.style.copy", "{\"style_id\":\"ST1\",\"new_styleid\":\"AB1\"}",
                styleExists ? Api.Rows(new DbObject("x", 1)) : Api.Rows(), codeTaken ? Api.Rows(new DbObject("x", 1)) : Api.Rows());
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Sql("INSERT INTO dbo.b_style"));
        }
    }
}

using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    /// <summary>The WeiXin stock, goods-in, sales and customer handlers (022) of issue 13, through the start.</summary>
    public class WeiXinStockTests
    {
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
            Assert.Equal("IN1", Api.Param("s_print_task", "bill_id"));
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
            Assert.Equal(3, Api.Param("UPDATE u_sellpick SET states", "states"));
            Assert.Equal("S1", Api.Param("INSERT INTO u_sellpick", "id"));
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

        // The customer's statement is written as a PDF in its font into pdf_files, under the header
        // of P1001326, and answered with its link.
        [Fact]
        public void StatementPdfIsWrittenIntoPdfFilesAndAnswersItsLink()
        {
            var r = Api.Call("business.weixin.statesment.pdf", "{\"depot_id\":\"D1\",\"customer_id\":\"C7\",\"begdate\":\"2024-01-01\",\"enddate\":\"2024-01-31\"}",
                request => request.SystemParams["P1001326"] = "七号商行", Api.Rows(), Api.Rows(new DbObject { { "customername", "客户七" }, { "depotname", "店一" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.StartsWith("对账客户七", r.MessageInfo);
            Assert.Equal("http://127.0.0.1:8080/pdf/" + r.MessageInfo, r.Data);
            Assert.StartsWith("%PDF", System.IO.File.ReadAllText(System.IO.Path.Combine("pdf_files", r.MessageInfo)));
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
        [InlineData(2, 1, 2, true, "此单据已登账，不允许再次登账！")]
        [InlineData(3, 1, 2, true, "此单据已登帐，不允许反审核！")]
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
            Assert.Equal(2, Api.Param("update u_indepotplan", "sure"));
        }

        [Fact]
        public void IndepotPlanUnpostingClearsSure()
        {
            var r = Api.Call("business.weixin.wholesale.indepotplan.states.edit", "{\"id\":\"P1\",\"states\":\"4\"}",
                Api.Rows(new DbObject { { "id", "P1" }, { "chk_sure", 1 }, { "sure", 2 } }), Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(0, Api.Param("update u_indepotplan", "sure"));
        }

        [Theory]
        [InlineData("四舍五入", 1, 10.3)]
        [InlineData("只入不舍", 1, 10.3)]
        [InlineData("只舍不入", 1, 10.2)]
        [InlineData("正常收银", 1, 10.25)]
        public void PromoteRunRoundsTheOrderTotalsByTheDepotsRule(string rule, int places, decimal expected)
        {
            var r = Api.Call("business.weixin.depot.promote.pro.run", "{\"order_id\":\"O1\",\"sales_id\":\"S1\"}",
                Api.Rows(new DbObject("paramjson", "{\"P1102\":\"" + rule + "\",\"P1103\":" + places + "}")),
                Api.Rows(new DbObject { { "id", "O1" }, { "spsums", 10.25m }, { "cxsums", 0m }, { "yhsums", 0m } }),
                Api.Rows(), Api.Rows(new DbObject("sums", 0m)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(expected, (decimal)Api.Param("update dbo.u_order", "spsums"));
        }

        [Theory]
        [InlineData(2, 10.25, 5.125)]
        [InlineData(-2, -10.25, 5.125)]
        public void PromoteRunPricesTheLastLineByWhatIsLeftOfTheTotalForEachPiece(int nums, decimal spsums, decimal price)
        {
            var r = Api.Call("business.weixin.depot.promote.pro.run", "{\"order_id\":\"O1\",\"sales_id\":\"S1\"}",
                Api.Rows(new DbObject("paramjson", "{\"P1102\":\"正常收银\",\"P1103\":2}")),
                Api.Rows(new DbObject { { "id", "O1" }, { "spsums", spsums }, { "cxsums", 0m }, { "yhsums", 0m } }),
                Api.Rows(new DbObject { { "id", "L1" }, { "x_price", 10m }, { "s_price", 5m }, { "discount", 0.5m }, { "nums", nums } }),
                Api.Rows(new DbObject("sums", 0m)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(price, (decimal)Api.Param("update dbo.u_ordersub", "s_price"));
        }

        [Theory]
        [InlineData("business.weixin.depot.promote.pro.run", "{\"sales_id\":\"S1\"}", "订单编号不能为空！")]
        [InlineData("business.weixin.depot.promote.act.run", "{\"order_id\":\"O1\"}", "促销活动不能为空！")]
        [InlineData("business.weixin.wholesale.style.page.get", "{}", "登陆帐号不能为空！")]
        [InlineData("business.weixin.wholesale.sellpick.states.edit", "{\"states\":\"1\"}", "单据编号不能为空！")]
        [InlineData("business.weixin.purchplan.states.update", "{\"states\":\"1\"}", "单据编号不能为空！")]
        [InlineData("business.weixin.cashier.inventory.item.add", "{}", "单据类型不允许为空！")]
        [InlineData("business.weixin.movein.get.sure", "{}", "收货单号不能为空！")]
        [InlineData("business.weixin.moveout.subs.get", "{\"id\":\"M1\",\"itemname\":\"x\"}", "单据类型错误！")]
        [InlineData("business.weixin.cashier.selljhget.data.sub.get", "{}", "合单发货单号不能为空！")]
        [InlineData("business.weixin.cashier.outindentset.item.add", "{\"setdepot_id\":\"D1\",\"depot_id\":\"D1\"}", "发货地与收货地不能一样！")]
        [InlineData("business.weixin.wholesale.repair.item.add", "{}", "类型不能为空！")]
        [InlineData("business.weixin.outindent.chk", "{\"id\":\"R1\"}", "销售单号不能为空！")]
        [InlineData("business.weixin.cashier.sales.more.analysis.data.get", "{}", "日期不能为空！")]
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
        public void SellPickPostingReversalOfAFullyReferencedListIsNotRefused()
        {
            // The posted list itself no longer counts as open on its quota, so the reference check is not made.
            var r = Api.Call("business.weixin.wholesale.sellpick.states.edit", "{\"id\":\"S1\",\"states\":\"4\"}",
                Api.Rows(new DbObject { { "id", "S1" }, { "byref", true } }), Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(3, Api.Param("UPDATE u_sellpick SET states", "states"));
        }

        [Theory]
        [InlineData("-1", "DATEADD(DAY, -9000,")]
        [InlineData("7", "DATEADD(DAY, -6,")]
        public void RetailByIdCountsTheReturnWindowByTheDepotsDays(string days, string window)
        {
            // -1 allows returns at any time, as a blank setting does.
            var r = Api.Call("business.weixin.cashier.retail.byid.get", "{\"id\":\"R1\"}",
                Api.Rows(new DbObject("paramjson", "{\"P1020\":\"" + days + "\"}")));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql(window));
        }

        [Fact]
        public void SellPickDeleteReevaluatesTheReferencedQuota()
        {
            var r = Api.Call("business.weixin.wholesale.sell.item.del", "{\"id\":\"S1\"}",
                Api.Rows(new DbObject { { "id", "S1" }, { "cz_id", "Q1" } }), Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("Q1", Api.Param("FROM dbo.u_quota a WHERE a.id=@cz_id", "cz_id"));
            Assert.Equal("S1", Api.Param("s_print_task", "form_id"));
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
    

        // ---- stock counts, moves, returns, repairs, sales and stock (the second nine classes) ----

        static DbArray Bill(int chkSure, int sure, int getSure = 0)
        {
            return Api.Rows(new DbObject { { "id", "X1" }, { "code", "C1" }, { "chk_sure", chkSure }, { "sure", sure }, { "get_sure", getSure },
                { "depot_id", "D02" }, { "setdepot_id", "D01" }, { "merchant_id", "M1" }, { "setmerchant_id", "M1" } });
        }

        static DbArray Sums() { return Api.Rows(new DbObject { { "znums", 3 }, { "spsums", 1 }, { "jcsums", 1 }, { "xpsums", 1 }, { "jpsums", 1 } }); }

        [Fact]
        public void InventoryLineDeleteBySizeRunsInOneTransaction()
        {
            var r = Api.Call("business.weixin.cashier.inventory.data.sub.del",
                "{\"id\":\"X1\",\"filter_group\":\"款号\",\"style_id\":\"S1\",\"color_id\":\"2\",\"size_id\":\"3\"}", Bill(0, 0));
            Assert.True(r.Success, r.MessageInfo);
            var delete = Api.Sql("AND b.size_id = @size_id").Single();
            Assert.Equal("S1", delete.Parameters["style_id"]);
            Assert.Equal("3", delete.Parameters["size_id"]);
            Assert.Equal("begin transaction", Api.Statements[1].Sql);
            Assert.Equal("commit transaction", Api.Statements.Last().Sql);
        }

        [Fact]
        public void MoveToSaleKeepsOrderAndMoveIdsApartAndLinksTheNewOrder()
        {
            var r = Api.Call("business.weixin.wholesale.movebysell.retail.add",
                "{\"ids\":\"[{\\\"order_id\\\":\\\"O1\\\",\\\"id\\\":\\\"M1\\\",\\\"check\\\":1}]\",\"by_merge\":\"add\"}",
                Api.Rows(), Api.Rows(new DbObject { { "order_id", "O1" }, { "customer_id", "C1" }, { "employe_id", "E1" } }),
                Api.Rows(new DbObject { { "clothing_id", "CL1" }, { "nums", 2 }, { "s_price", 9m } }));
            Assert.True(r.Success, r.MessageInfo);
            var picked = Api.Sql("(order_id, id, ck)").Single();
            Assert.Equal("O1", picked.Parameters["order_id"]);
            Assert.Equal("M1", picked.Parameters["id"]);
            Assert.Equal("O1", Api.Param("INSERT INTO dbo.u_order_move", "order_id"));
        }

        [Fact]
        public void MoveReceiptDifferenceSendsTheGoodsBackFromTheReceiver()
        {
            var r = Api.Call("business.weixin.cashier.moveget.cynums.add", "{\"id\":\"X1\"}",
                Bill(1, 1, 1), Api.Rows(), Api.Rows(new DbObject("x", 1)), Api.Rows(), Sums());
            Assert.True(r.Success, r.MessageInfo);
            var bill = Api.Sql("insert into u_move").Single();
            Assert.Equal("X1", bill.Parameters["cz_id"]);
            Assert.Equal("D02", bill.Parameters["setdepot_id"]);
            Assert.Equal("D01", bill.Parameters["depot_id"]);
            Assert.Equal(3, Api.Param("update u_move set znums", "znums"));
        }

        [Fact]
        public void ReturnRequestApprovalDropsEmptyLines()
        {
            var r = Api.Call("business.weixin.cashier.outindentsq.states.edit", "{\"id\":\"Q1\",\"states\":\"1\",\"date\":\"2026-01-05\"}",
                Bill(0, 0), Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("Q1", Api.Param("DELETE a FROM u_outindentsqsub a WHERE a.code = @id AND a.nums=0", "id"));
            Assert.Equal("commit transaction", Api.Statements.Last().Sql);
        }

        [Fact]
        public void ReturnOutAddWritesSenderAndReceiver()
        {
            var r = Api.Call("business.weixin.cashier.outindentset.item.add", "{\"setdepot_id\":\"D01\",\"depot_id\":\"D02\",\"set_date\":\"2026-01-05\"}");
            Assert.True(r.Success, r.MessageInfo);
            var bill = Api.Sql("insert into u_outindentset").Single();
            Assert.Equal("D01", bill.Parameters["setdepot_id"]);
            Assert.Equal("D02", bill.Parameters["depot_id"]);
            Assert.Contains((string)bill.Parameters["code"], r.Data);
        }

        static DbArray[] PreSaleRepair(bool requestExists)
        {
            return new[] { Api.Rows(), Api.Rows(), Api.Rows(new DbObject { { "id", "D09" }, { "merchant_id", "M1" } }),
                Api.Rows(new DbObject { { "by3", "B3" }, { "style_id", "1" }, { "setdepot_id", "D01" }, { "setmerchant_id", "M1" } }),
                requestExists ? Api.Rows(new DbObject("x", 1)) : Api.Rows(), Api.Rows(), Sums() };
        }

        [Fact]
        public void HeadOfficeRepairOfUnsoldGoodsRaisesAReturnToTheWarehouse()
        {
            var r = Api.Call("business.weixin.wholesale.repair.item.add",
                "{\"dtype_name\":\"总部维修\",\"newold\":\"售前\",\"outdepot_id\":\"D09\",\"styleid\":\"ST1\",\"depot_id\":\"D01\"}", PreSaleRepair(false));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("B3", Api.Param("FROM dbo.u_outindentsq WHERE code = @code", "code"));
            var request = Api.Sql("insert into dbo.u_outindentsq ").Single();
            Assert.Equal("D09", request.Parameters["depot_id"]);
            Assert.Equal(request.Parameters["code"], Api.Param("UPDATE c_productmaintain SET by3", "by3"));
            Assert.Equal("commit transaction", Api.Statements.Last().Sql);
        }

        [Fact]
        public void HeadOfficeRepairStopsWhenTheReturnRequestExists()
        {
            var r = Api.Call("business.weixin.wholesale.repair.item.add",
                "{\"dtype_name\":\"总部维修\",\"newold\":\"售前\",\"outdepot_id\":\"D09\",\"styleid\":\"ST1\",\"depot_id\":\"D01\"}", PreSaleRepair(true));
            Assert.Equal("已生成退货申请单!", r.MessageInfo);
            Assert.Empty(Api.Sql("insert into dbo.u_outindentsq "));
            Assert.Empty(Api.Sql("commit transaction"));
        }

        static DbArray Sale(int back, int znums) { return Api.Rows(new DbObject { { "id", "R1" }, { "back", back }, { "znums", znums } }); }

        [Fact]
        public void WholeSaleReturnCopiesTheSaleNegated()
        {
            var r = Api.Call("business.weixin.outindent.out", "{\"id\":\"R1\"}",
                Api.Rows(new DbObject { { "code", "RC1" }, { "depot_id", "D01" }, { "znums", -2 } }),
                Api.Rows(new DbObject("paramjson", "{\"P1114\":false}")), Sale(0, 2), Api.Rows(), Api.Rows(),
                Api.Rows(new DbObject { { "id", "RS1" }, { "nums", 2 } }), Api.Rows(), Api.Rows(), Api.Rows(), Sums());
            Assert.True(r.Success, r.MessageInfo);
            var bill = Api.Sql("insert into u_retail ").Single();
            Assert.Equal("R1", bill.Parameters["old_id"]);
            Assert.Equal(-2, bill.Parameters["znums"]);
            Assert.Equal(-2, Api.Param("insert into u_retailstyle", "nums"));
            Assert.Equal("commit transaction", Api.Statements.Last().Sql);
        }

        [Fact]
        public void WholeSaleReturnIsRefusedUnlessTheShopAllowsIt()
        {
            var r = Api.Call("business.weixin.outindent.out", "{\"id\":\"R1\"}", Api.Rows(new DbObject("depot_id", "D01")));
            Assert.Equal("店铺参数【P1114】控制，不允许整单退货！", r.MessageInfo);
            Assert.Empty(Api.Sql("begin transaction"));
        }

        [Theory]
        [InlineData(1, 1, "整单退货的单据，不允许此操作！")]
        [InlineData(0, -1, "存在明细退货，不允许此操作！")]
        public void ReturnCheckRefusesReturnedSales(int back, int znums, string message)
        {
            var r = Api.Call("business.weixin.outindent.chk", "{\"code\":\"RC1\"}", Api.Rows(new DbObject("id", "R1")), Sale(back, znums));
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
        }

        [Fact]
        public void SellReceiptDifferenceBecomesAReturnBill()
        {
            var r = Api.Call("business.weixin.cashier.sellget.cynums.add", "{\"id\":\"X1\"}",
                Bill(1, 1, 1), Api.Rows(new DbObject("x", 1)), Api.Rows(), Api.Rows(), Sums());
            Assert.True(r.Success, r.MessageInfo);
            var bill = Api.Sql("insert into u_outindentset").Single();
            Assert.Equal("X1", bill.Parameters["cz_id"]);
            Assert.Equal(r.Data, bill.Parameters["code"]);
            Assert.Equal("commit transaction", Api.Statements.Last().Sql);
        }

        [Fact]
        public void StyleInfoAnswersTheImageUnderTheFileServer()
        {
            var r = Api.Call("business.weixin.cashier.styleinfo.main.item.get", "{\"style_id\":\"S1\"}",
                Api.Rows(), Api.Rows(new DbObject { { "id", "S1" }, { "image_url", "a.jpg" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("http://127.0.0.1:8080/UploadFiles/styleimage/a.jpg", r.Data);
            Assert.Equal("U0001", Api.Param("plat_user_powerext", "user_id"));
        }

        [Theory]
        [InlineData("", "2", "同区发货", "u_move")]
        [InlineData("M9", "2", "跨区发货", "u_msell")]
        [InlineData("M9", "1", "退货发货", "u_outindentset")]
        public void MoveOutBillTableFollowsTheReceivingShop(string merchant, string dtype, string itemname, string table)
        {
            var r = Api.Call("business.weixin.moveout.bill.save",
                "{\"depot_id\":\"D02\",\"selltype\":\"1\",\"subs\":\"[{\\\"style_id\\\":1,\\\"color_id\\\":2,\\\"size_id\\\":3,\\\"nums\\\":4}]\"}",
                Api.Rows(), Api.Rows(new DbObject { { "id", "D02" }, { "merchant_id", merchant }, { "d_type", dtype } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains(itemname, r.Data);
            Assert.Equal("D02", Api.Param("insert into " + table + " ", "depot_id"));
        }

        [Theory]
        [InlineData(0, 0, "发货未确认，不允许此操作！")]
        [InlineData(1, 0, "单据未收货，不允许此操作！")]
        public void MoveReceiptDifferenceNeedsAShippedAndReceivedMove(int sure, int getSure, string message)
        {
            var r = Api.Call("business.weixin.cashier.moveget.cynums.add", "{\"id\":\"X1\"}", Bill(1, sure, getSure));
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Sql("begin transaction"));
        }

        [Theory]
        [InlineData(1, 0, "单据已审核，不允许此操作！")]
        [InlineData(0, 1, "单据已登帐，不允许此操作！")]
        public void InventoryLinesOfAReviewedOrPostedCountStay(int chkSure, int sure, string message)
        {
            var r = Api.Call("business.weixin.cashier.inventory.item.del", "{\"id\":\"X1\"}", Bill(chkSure, sure));
            Assert.Equal(message, r.MessageInfo);
            Assert.Single(Api.Statements);
        }

        // The next box number of a goods-in bill or arrival notice is the numeric maximum of the
        // text boxid plus 1, so 10 follows 9 and not 9 follows 10 again.
        [Theory]
        [InlineData("business.weixin.wholesale.indepot.item.add", "FROM u_indepot AS a")]
        [InlineData("business.weixin.wholesale.indepotplan.item.add", "FROM u_indepotplan AS a")]
        public void NextBoxNumberTakesTheNumericMaximum(string api, string table)
        {
            var r = Api.Call(api, "{\"supplier_id\":\"S1\",\"depot_id\":\"D1\",\"arr_sub\":\"[]\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("MAX(CAST(a.boxid AS INT))", Api.Sql(table).Single(s => s.Sql.Contains("AS boxid")).Sql);
        }

        // A plan search typed into filter_search_text, with no filter_keywords in filterData, is
        // what the search block reads.
        [Fact]
        public void PlanReferenceSearchBindsTheTypedText()
        {
            var r = Api.Call("business.weixin.wholesale.indepot.indepotplandata.ref",
                "{\"pageindex\":\"1\",\"filter_search_text\":\"P7\",\"filterData\":\"{\\\"depot_id\\\":\\\"D1\\\"}\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("P7", Api.Param("u_plansked", "filter_search_text"));
        }

        // The inventory list's keyword search names only tables its statement reads.
        [Fact]
        public void InventoryListKeywordSearchNamesOnlyItsTables()
        {
            var r = Api.Call("business.weixin.wholesale.inventory.page.get", "{\"filterData\":\"{\\\"filter_keywords\\\":\\\"K1\\\"}\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.DoesNotContain("c.name", string.Concat(Api.Statements.Select(s => s.Sql)));
        }

        // ---- receipt, pick, retail and plan lists: the creator switch, the shipping depot, a lone start date; style serials ----

        /// <summary>The value bound under the @name that the one statement holding the text compares with.</summary>
        static object ComparedWith(string text)
        {
            var s = Api.Sql(text).Single();
            return s.Parameters[System.Text.RegularExpressions.Regex.Match(s.Sql.Substring(s.Sql.IndexOf(text)), @"@(\w+)").Groups[1].Value];
        }

        // "查询我建立单据" is a switch: on, it keeps the bills that the signed-in user made.
        [Theory]
        [InlineData("business.weixin.cashier.sellget.item.get")]
        [InlineData("business.weixin.cashier.selljhget.item.get")]
        public void TheCreatorSwitchKeepsTheSignedInUsersBills(string api)
        {
            var r = Api.Call(api, "{\"filter_cr_user\":\"true\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("admin", ComparedWith("a.cr_name = @"));
        }

        [Fact]
        public void SellPickListFiltersTheShippingDepotByItsOwnKey()
        {
            var r = Api.Call("business.weixin.wholesale.sellpick.page.get",
                JsonHelper.ModelToJson(new DbObject("filterData", JsonHelper.ModelToJson(new DbObject("setdepot_id", "W1")))));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("W1", ComparedWith("a.setdepot_id = @"));
        }

        // A start date with the end left "-1" never compares a date with "-1".
        [Theory]
        [InlineData("business.weixin.retailstyle.report.page.get", "{\"startTime\":\"2026-01-01\",\"endTime\":\"-1\"}")]
        [InlineData("business.weixin.sell.get", "{\"d_type\":\"1\",\"startTime\":\"2026-01-01\",\"endTime\":\"-1\"}")]
        [InlineData("business.weixin.purchplan.desgin.item.get", "{\"filter_date\":\"0\",\"filter_begdate\":\"2026-01-01\",\"filter_enddate\":\"-1\"}")]
        public void ALoneStartDateComparesNoDateWithMinusOne(string api, string json)
        {
            var r = Api.Call(api, json);
            Assert.True(r.Success, r.MessageInfo);
            Assert.NotEmpty(Api.Statements);
            Assert.DoesNotContain(Api.Statements, s => s.Parameters.Any(p => "-1".Equals(p.Value) && s.Sql.Contains("AND @" + p.Key)));
        }

        // The serial goes on from the longest style of the prefix, a counter that outgrew its width too.
        [Fact]
        public void NewStyleSerialGoesOnFromACounterPastItsWidth()
        {
            var types = JsonHelper.ModelToJson(Api.Rows(Enumerable.Range(1, 5).Select(i => new DbObject("check_id", i.ToString())).ToArray()));
            var r = Api.Call("business.weixin.purchplan.sub.get", JsonHelper.ModelToJson(new DbObject("list_type", types)),
                Api.Rows(new DbObject("value_str", "AB24")), Api.Rows(new DbObject("styleid", "AB241000")), Api.Rows(new DbObject("number", 3)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("order by LEN(styleid) desc", Api.Sql("FROM b_style_desgin").Single().Sql);
            Assert.Equal("AB241001", Api.Param("AS clothingid", "styleid"));
        }

        [Fact]
        public void CashierStockWithoutAGroupingTotalsThePageItWrote()
        {
            var r = Api.Call("business.weixin.cashier.stock.style.page.get", "{\"filter_store_all\":\"true\"}");
            Assert.True(r.Success, r.MessageInfo);
            var page = System.Text.RegularExpressions.Regex.Match(Api.Sql("row_number()").Single().Sql, @"from (#t\w+)").Groups[1].Value;
            Assert.Contains("FROM " + page + " AS a", Api.Sql("INTO #temp").Single().Sql);
        }

        [Fact]
        public void CashierStockPriceSearchKeepsTheStyleTheTotalJoinsOn()
        {
            var r = Api.Call("business.weixin.cashier.stock.style.page.get",
                "{\"filter_store_all\":\"true\",\"filter_group\":\"按款式\",\"filter_search\":\"12.5\",\"is_price_search\":\"true\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("SELECT b.id AS clothing_id,b.style_id", Api.Sql("FROM dbo.s_followpricestyc").Single().Sql);
        }
    }
}

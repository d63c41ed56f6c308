using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    public class QuotaTests
    {
        // One call a handler class: the call answers and its SQL reaches the stand-in with the
        // request's value bound.
        [Theory]
        [InlineData("business.quota.logistics.item.get", "{\"code\":\"S001\"}", "from u_logistics where code=@code", "code", "S001")]             // BLEditLogistics
        [InlineData("business.quota.item.del", "{\"id\":\"Q1\"}", "FROM dbo.u_quota_sp", "cz_id", "Q1")]                                        // BLQuota
        [InlineData("business.retail.item.del", "{\"id\":\"R1\"}", "delete from u_retailemp where code=@code", "code", "R1")]                    // BLRetail
        [InlineData("business.quota.selljh.item.del", "{\"id\":\"J1\"}", "SET a.byselljh = 0", "id", "J1")]                                      // BLSelljh
        [InlineData("business.sell.pick.boxnums.refresh", "{\"code\":\"P1\"}", "update u_sellpick set box_nums=@box_nums", "w_code", "P1")]     // BLSellPick
        [InlineData("business.quotarz.quotadata.ref", "{\"id\":\"Q1\"}", "FROM dbo.u_quota AS a", null, null)]                                 // BLSellref
        [InlineData("business.quotarz.indentdata.ref", "{\"id\":\"I1\"}", "@d_type AS d_type", null, null)]                                   // BLQuotaref
        [InlineData("business.inventory.page.get", "{\"pageindex\":\"1\",\"pagesize\":\"20\"}", "FROM dbo.u_inventory a", null, null)]         // BLInventory
        [InlineData("business.inventory.plan.page.get", "{\"pageindex\":\"1\",\"pagesize\":\"20\"}", "FROM dbo.u_inventorytz a", null, null)]  // BLInventoryTz
        [InlineData("business.sellboxget.data.page.get", "{\"pageindex\":\"1\",\"pagesize\":\"20\"}", "LEFT JOIN u_logistics", null, null)]    // BLSellBoxGet
        [InlineData("business.over.order.item.get", "{\"filter_type\":\"1\",\"pageindex\":\"1\"}", "FROM dbo.u_plan a", null, null)]                       // BLOver
        public void HandlerRunsItsSql(string api, string json, string sql, string key, string value)
        {
            var r = Api.Call(api, json);
            Assert.True(r.Success, r.MessageInfo);
            var st = Api.Sql(sql);
            Assert.NotEmpty(st);
            if (key != null) Assert.Equal(value, st[0].Parameters[key]?.ToString());
        }

        [Fact]
        public void SellDeleteRunsInOneTransaction() // BLSell
        {
            var r = Api.Call("business.sell.item.del", "{\"id\":\"S1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("begin transaction", Api.Statements.First().Sql.Trim());
            Assert.Equal("commit transaction", Api.Statements.Last().Sql.Trim());
        }

        [Fact]
        public void TargetSetDeleteCommits() // BLTargetSet (its SQL is the framework's DATargetSet)
        {
            var r = Api.Call("business.month.targetset.item.del", "{\"id\":\"T1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("commit transaction"));
        }

        [Fact]
        public void DiffHandleWithoutScanSaysSo() // BLDiffHandle
        {
            var r = Api.Call("business.selltooutsetdiff.item.hdl", "{\"id\":\"S1\"}");
            Assert.False(r.Success);
            Assert.Equal("未进行条码扫描！", r.MessageInfo);
            Assert.Equal("S1", Api.Sql("FROM dbo.u_tmtake a")[0].Parameters["sell_id"]?.ToString());
        }

        // A return receipt turned into a return dispatch takes its code from the dispatch series
        // and is stored as a dispatch, like the one made from a shipment.
        [Fact]
        public void ReturnDispatchFromAReceiptIsCodedAndStoredAsADispatch()
        {
            var r = Api.Call("business.outindentgettooutindentsetdiff.item.hdl", "{\"id\":\"G1\"}",
                Api.Rows(new DbObject { { "op", 1 } }),
                Api.Rows(new DbObject { { "id", "G1" }, { "code", "C1" }, { "depot_id", "D1" }, { "setdepot_id", "S1" } }),
                Api.Rows(), Api.Rows(), Api.Rows(), Api.Rows(new DbObject { { "znums", 0 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("ftOutIndentSet", Api.Param("update sys_formbill_serial", "form_type"));
            Assert.Equal(1013, Api.Param("insert into u_outindentset", "ftype"));
        }

        // A retried upload from the sorting-system log marks the bill it names (cz_id), not the
        // log entry.
        [Fact]
        public void RetriedUploadMarksTheBillOfTheLogEntry()
        {
            var r = Api.Call("business.quota.selljh.ygs.upload", "{}",
                Api.Rows(new DbObject { { "id", "L1" }, { "cz_id", "B1" }, { "type", "发货单" }, { "status", 0 } }), Api.Rows());
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("B1", Api.Param("update u_sell set wms_states", "id"));
        }

        // A batch delete of sales or of pick lists checks, releases and deletes each id of the
        // client's comma-joined list (DASell and DASelljh mends).
        [Theory]
        [InlineData("business.sell.batch.item.del", "WHERE a.id in (@id) and EXISTS")]                // DASell
        [InlineData("business.sell.batch.item.del", "delete from u_sell where id in (@id)")]          // DASell
        [InlineData("business.quota.selljh.batch.item.del", "AND b.code in (@id)")]                   // DASelljh
        [InlineData("business.quota.selljh.batch.item.del", "delete from u_selljh where id in (@id)")] // DASelljh
        public void BatchDeleteTakesEachIdOfTheList(string api, string sql)
        {
            var r = Api.Call(api, "{\"id\":\"B1,B2\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(new[] { "B1", "B2" }, Api.Sql(sql).Select(s => s.Parameters["id"]?.ToString()).ToArray());
        }

        // A quota from a demand with both stock filters reads the demand lines with the p_num
        // script alone (DAQuotaref mend, as DASell_OS).
        [Fact]
        public void QuotaFromIndentWithBothStockFiltersReadsTheLinesOnce()
        {
            var r = Api.Call("business.quotarz.indenttoquota.ref", "{\"id\":\"I1\",\"filter_ref_sub\":\"1\",\"filter_ref_pnum\":\"1\",\"filter_ref_knum\":\"1\"}",
                Api.Rows(new DbObject { { "id", "I1" }, { "sure", 1 }, { "d_type", 0 }, { "setdepot_id", "D1" } }),
                Api.Rows(), Api.Rows(), Api.Rows(), Api.Rows(), Api.Rows(), Api.Rows(new DbObject("znums", 0)));
            Assert.True(r.Success, r.MessageInfo);
            var sub = Assert.Single(Api.Sql("FROM u_indentsub AS a"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(sub.Sql, "INTO #temp_sub"));
            Assert.Contains("cc.p_num", sub.Sql);
        }

        // The field-list handlers answer their lists without SQL.
        [Theory]
        [InlineData("business.inventory.sub.inventoryfields.get", "\"report_query\":\"Query\"")] // BLInventoryFields
        [InlineData("business.quota.sub.crossfields.get", "\"bycross\":true")]                  // BLQuotaFields
        [InlineData("business.quota.sub.sellfields.get", "\"report_query\":\"Query\"")]         // BLSellFields
        [InlineData("business.inventory.plan.fields.ref", "[]")]                                 // BLInventoryref
        public void FieldListsAnswer(string api, string text)
        {
            var r = Api.Call(api, "{}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains(text, r.Data);
        }

        [Fact]
        public void CrossFieldsCrossOnTypeThenSize()
        {
            var r = Api.Call("business.depot.sub.inventoryfields.get", "{}");
            var reg = JsonHelper.JsonToDbObject(r.Data);
            var cross = reg.GetArray("CrossFields");
            Assert.Equal(new[] { "tb.d_type", "tb.sizeid" }, cross.Select(f => f.GetString("Field")).ToArray());
        }

        // A required parameter left out gives Success false with the handler's own message.
        [Theory]
        [InlineData("business.quota.item.del", "单据编号不能为空！")]
        [InlineData("business.retail.item.del", "单据编号不能为空！")]
        [InlineData("business.sell.item.del", "单据编号不能为空！")]
        [InlineData("business.quotarz.quotatosell.ref", "单据编号不能为空！")]
        public void MissingIdIsRefused(string api, string message)
        {
            var r = Api.Call(api, "{}");
            new Cloud.Public.Entity.RedisHelper().Remove("quota_to_sell"); // quota-to-sell locks the (empty) id before it checks it
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Sql("transaction"));
        }

        // The first call holds the allocation order's lock, so a second for the same order is
        // turned away before any statement.
        [Fact]
        public void SecondRefOfAQuotaWhileItIsLockedIsTurnedAway()
        {
            Api.Call("business.quotarz.quotatosell.ref", "{\"id\":\"QLOCK1\"}");
            var r = Api.Call("business.quotarz.quotatosell.ref", "{\"id\":\"QLOCK1\"}");
            new Cloud.Public.Entity.RedisHelper().Remove("quota_to_sellQLOCK1");
            Assert.False(r.Success);
            Assert.Equal("配货单已经在处理，10秒后重试！", r.MessageInfo);
            Assert.Empty(Api.Statements);
        }

        [Fact]
        public void UnapprovedCreditApplicationBlocksQuotaDelete()
        {
            var r = Api.Call("business.quota.item.del", "{\"id\":\"Q1\"}", Api.Rows(new DbObject { { "id", "SP1" }, { "chk_sure", 0 } }));
            Assert.False(r.Success);
            Assert.Equal("已申请临时信誉额度，不允许删除单据！", r.MessageInfo);
            Assert.Empty(Api.Sql("begin transaction"));
        }

        [Fact]
        public void BoxNumsRefreshWritesTheCountedBoxes()
        {
            var r = Api.Call("business.sell.pick.boxnums.refresh", "{\"code\":\"P1\"}", Api.Rows(new DbObject { { "box_nums", 12 }, { "box_count", 3 } }));
            Assert.True(r.Success, r.MessageInfo);
            var update = Api.Sql("update u_sellpick set box_nums")[0];
            Assert.Equal("12", update.Parameters["box_nums"]?.ToString());
            Assert.Equal("3", update.Parameters["box_count"]?.ToString());
        }

        // business.sellsub.list.get stands on BLInventory and BLSell; the start answers with the
        // first by class name, BLInventory (its own message names the stock-count number).
        [Fact]
        public void SellSubListIsAnsweredByBLInventory()
        {
            var r = Api.Call("business.sellsub.list.get", "{}");
            Assert.False(r.Success);
            Assert.Equal("盘点单号不能为空！", r.MessageInfo);
        }

        // Quota and retail handlers (and the paged lists of 019) pass their values under the
        // @names their SQL reads.
        [Theory]
        [InlineData("business.quotarz.indenttoquota.ref", "{\"id\":\"I1\"}", new[] { "[{\"id\":\"I1\",\"sure\":1,\"d_type\":0}]" }, "if not exists(select 1 from u_indent_cz", "code", "I1")]
        [InlineData("business.retail.skfs.xjsums.calc", "{\"code\":\"R1\"}", new[] { "[{\"sums\":20}]", "[{\"spsums\":100}]" }, "set a.sums = isnull(@spsums,0) - isnull(@sums,0)", "spsums", "100")]
        [InlineData("business.retail.sub.edit.del", "{\"code\":\"R1\",\"id\":\"L1\"}", new[] { "[{\"id\":\"R1\",\"sure\":0}]", "[{\"spsums\":100}]", "[{\"id\":\"X1\"}]" }, "MERGE INTO dbo.u_retailskfs", "cr_name", "admin")]
        [InlineData("business.sell.page.get", "{\"filter_cr_user\":\"1\"}", new string[0], "and a.cr_name = @filter_username", "filter_username", "admin")]
        public void HandlersPassTheNamesTheirSqlReads(string api, string json, string[] answers, string sql, string name, string expected)
        {
            Assert.Equal(expected, Bound.Text(Bound.Value(api, json, answers, sql, name)));
        }

        // A new box line made on receiving (P1002024 on) is written and read back by its box as @code;
        // a supplier's quota list on menu 3001008 reads its parent as @parentid.
        [Fact]
        public void BoxLineOnReceivingAndSupplierQuotaListGetTheirNames()
        {
            Assert.Equal("B1", Bound.Value("business.sellboxget.sub.getnums.add", "{\"cz_id\":\"S1\",\"box_id\":\"B1\",\"clothing_id\":\"K1\",\"nums\":\"1\"}",
                new[] { "[{\"sure\":1}]" }, "SELECT @id AS id,@code AS code", "code", p => p.SystemParams["P1002024"] = true));
            Assert.Equal("B1", Api.Sql("insert into u_tmboxsub").Single().Parameters["code"]);
            Assert.Equal("P9", Bound.Value("business.quota.page.get", "{}", new string[0], "and b.parentid = @parentid", "parentid",
                p => { p.UserType = EnumUserType.Supplier; p.MenuId = 3001008; p.Parent_Id = "P9"; }));
        }

        // A scan reads its box line inside the transaction that writes it, holding the line until
        // the commit, so a second scan of the same item waits and adds to this one's total.
        [Fact]
        public void ScanReadsItsBoxLineLockedInsideItsTransaction()
        {
            var r = Api.Call("business.sellboxget.sub.getnums.add", "{\"cz_id\":\"S1\",\"box_id\":\"B1\",\"clothing_id\":\"K1\",\"nums\":\"2\"}",
                Api.Rows(new DbObject { { "sure", 1 } }), Api.Rows(new DbObject { { "id", "L1" }, { "nums", 10 }, { "get_nums", 5 } }));
            Assert.True(r.Success, r.MessageInfo);
            var sql = Api.Statements.Select(s => s.Sql.Trim()).ToList();
            int read = sql.FindIndex(s => s.Contains("FROM dbo.u_tmboxsub"));
            Assert.InRange(sql.IndexOf("begin transaction"), 0, read - 1);
            Assert.Contains("UPDLOCK", sql[read]);
            Assert.Equal(7, Api.Param("update u_tmboxsub", "get_nums"));
        }

        // The inbound release list (filter_type 9) takes its remainder and its states from the
        // inbound quantity it shows as ref_nums.
        [Fact]
        public void InboundReleaseRemainderTakesTheInboundQuantity()
        {
            var r = Api.Call("business.over.order.item.get", "{\"filter_type\":\"9\",\"filter_states\":\"2\",\"pageindex\":\"1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var sql = Api.Sql("FROM dbo.u_indepotplan a").Single().Sql;
            Assert.Contains("ISNULL(a.znums,0)-ISNULL(b.ckrk_nums,0) cy_nums", sql);
            Assert.Contains("ISNULL(a.znums,0)-ISNULL(b.ckrk_nums,0) != 0", sql);
        }

        // The plan form's init runs its empty style query and answers with its result, not the
        // query's text.
        [Fact]
        public void PlanFormInitRunsItsEmptyStyleQuery()
        {
            var r = Api.Call("business.inventory.plan.form.init", "{}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("from b_style where 1=2"));
            Assert.Equal("[]", r.Data);
            Assert.Equal("", r.MessageInfo);
        }
    }
}

using System;
using System.Linq;
using Cloud.Public;
using Xunit;

namespace Tests
{
    /// <summary>The packing-list (Tmbox) handlers, through the start, the SQL Server stand-in behind.</summary>
    public class TmboxTests
    {
        static object P(string sql, string name)
        {
            var s = Api.Sql(sql);
            Assert.NotEmpty(s);
            return s[0].Parameters[name];
        }

        // ---- one call per handler class ----

        [Fact]
        public void BoxSingleQueriesTheBoxesOfTheReferenceBill()
        {
            var r = Api.Call("business.tmbox.single.get", "{\"cz_id\":\"CZ1\"}", Api.Rows(new DbObject { { "id", "B1" }, { "sellbox", "1" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("\"B1\"", r.Data);
            Assert.Equal("CZ1", P("FROM dbo.u_tmbox a", "cz_id"));
        }

        [Fact]
        public void TmboxListQueriesTheBoxesOfTheBill()
        {
            var r = Api.Call("business.tmbox.list.get", "{\"code\":\"CZ2\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("[]", r.Data);
            Assert.Equal("CZ2", P("FROM dbo.u_tmbox a", "code"));
        }

        [Fact]
        public void TmTakeReadsTheItemsOfAStyleBox()
        {
            var r = Api.Call("business.tmtake.stylebox.list.get", "{\"code\":\"BOX9\"}", Api.Rows(new DbObject { { "clothingid", "C01" }, { "nums", 2 } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("C01", r.Data);
            Assert.Equal("BOX9", P("AND a.boxid = @code", "code"));
        }

        [Fact]
        public void BoningSubTakesOnlyNumericBoxIds()
        {
            var r = Api.Call("business.boxningsub.indepotitem.get", "{\"boxid\":\"[{\\\"id\\\":\\\"7\\\"},{\\\"id\\\":\\\"x\\\"}]\"}");
            Assert.True(r.Success, r.MessageInfo);
            var sql = Api.Sql("INTO #boxid").Single().Sql;
            Assert.Contains("INSERT INTO #boxid (id) VALUES(7)", sql);
            Assert.DoesNotContain("VALUES(x)", sql);
        }

        [Theory]
        [InlineData("business.rfid.data.do", "[{\"epc_code\":\"E1\",\"sellbox\":\"1\"},{\"epc_code\":\"E2\",\"sellbox\":\"1\"}]", null)]
        [InlineData("business.rfid.data.do", "[{\"epc_code\":\"E1\",\"sellbox\":\"1\"},{\"epc_code\":\"E2\",\"sellbox\":\"\"}]", "装箱编号不能为空的字符串！")]
        [InlineData("business.rfid.data.do", "[]", "暂无数据需要处理！")]
        public void RfidCopiesTheScansThenChecksTheBoxNumbers(string api, string items, string message)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { id = "S1", items });
            var r = Api.Call(api, json);
            Assert.Equal(message == null, r.Success);
            if (message != null) Assert.Equal(message, r.MessageInfo);
            // the scans reach a table of the temp database before the check, and are joined to the tags
            Assert.Single(Api.Sql("create table dbtemp.dbo.tmp_"));
            Assert.Equal(items == "[]" ? 0 : 2, Api.Sql("insert into dbtemp.dbo.tmp_").Count);
            Assert.Single(Api.Sql("inner join dbtemp.dbo.tm_cloth_rfid b on a.epc_code=b.epc_code"));
        }

        /// <summary>The copy of a bill's lines into a box: one handler class a kind of bill.</summary>
        [Theory]
        [InlineData("business.tmbox.indepot.sub.copy", "u_indepotsub")]
        [InlineData("business.tmbox.sell.sub.copy", "u_sellsub")]
        [InlineData("business.tmbox.inventory.sub.copy", "u_inventorysub")]
        [InlineData("business.tmbox.moveset.sub.copy", "u_movesub")]
        [InlineData("business.tmbox.msellset.sub.copy", "u_msellsub")]
        [InlineData("business.tmbox.outdepot.sub.copy", "u_outdepotsub")]
        [InlineData("business.tmbox.outindentset.sub.copy", "u_outindentsetsub")]
        [InlineData("business.tmbox.outindentsq.sub.copy", "u_outindentsqsub")]
        [InlineData("business.tmbox.selljh.sub.copy", "u_selljhsub")]
        public void SubCopyRebuildsTheBoxLinesFromTheBill(string api, string table)
        {
            var r = Api.Call(api, "{\"id\":\"S1\",\"code\":\"S1\",\"boxid\":\"B1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var copy = Api.Sql("FROM " + table + " WHERE code = @id").Single();
            Assert.StartsWith("DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;", copy.Sql.Trim());
            Assert.Equal("S1", copy.Parameters["id"]);
            Assert.Equal("B1", copy.Parameters["boxid"]);
            // then the box's summary
            Assert.True(Api.Statements.IndexOf(copy) < Api.Statements.Count - 1);
        }

        // An item that the other boxes of the bill already hold in full gets no line, not 0 or less.
        [Fact]
        public void SubCopyLeavesOutItemsTheOtherBoxesHoldInFull()
        {
            var r = Api.Call("business.tmbox.msellset.sub.copy", "{\"id\":\"S1\",\"boxid\":\"B1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Contains("HAVING SUM(sub.nums) > 0", Api.Sql("FROM u_msellsub WHERE code = @id").Single().Sql);
        }

        [Fact]
        public void SelljhStampsThePickerOnThePickingBill()
        {
            var r = Api.Call("business.tmbox.selljh.sub.copy", "{\"id\":\"S1\",\"boxid\":\"B1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var s = Api.Sql("take_name=@take_name").Single();
            Assert.Equal("admin", s.Parameters["take_name"]);
            Assert.Equal("S1", s.Parameters["code"]);
            Assert.True(s.Parameters.ContainsKey("take_date"));
        }

        /// <summary>Whether the boxes differ from the bill: one handler class a kind of bill.</summary>
        [Theory]
        [InlineData("business.boxindent.item.checkdif")]
        [InlineData("business.boxmoveplan.item.checkdif")]
        [InlineData("business.boxoutindentsq.item.checkdif")]
        [InlineData("business.boxproducejh.item.checkdif")]
        [InlineData("business.boxquotaph.item.checkdif")]
        public void CheckDifTagsADifference(string api)
        {
            var same = Api.Call(api, "{\"id\":\"F1\"}");
            Assert.True(same.Success, same.MessageInfo);
            Assert.Equal(0, same.Tag);
            Assert.Contains(Api.Statements, s => s.Parameters.Values.Contains("F1"));

            var rows = Enumerable.Range(0, 10).Select(i => Api.Rows(new DbObject { { "clothing_id", "C1" }, { "nums", 1 } })).ToArray();
            var differ = Api.Call(api, "{\"id\":\"F1\"}", rows);
            Assert.Equal(1, differ.Tag);
        }

        [Fact]
        public void SubDiffReadsTheItemsWhoseBoxesDifferFromTheBill()
        {
            var r = Api.Call("business.tmbox.sub.diff.get", "{\"code\":\"S1\",\"data\":\"select * from #t1 order by xuhao\"}",
                Api.Rows(new DbObject { { "clothing_id", "C1" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("S1", P("FROM dbo.u_sellsub WHERE code=@code", "code"));
            Assert.Empty(Api.Sql("#t1"));
            Assert.Equal(2, Api.Sql("WHERE a.cz_id=@id AND c.id IN(N'C1')").Count);
        }

        [Fact]
        public void SubDiffOfABillWhoseBoxesMatchItIsEmpty()
        {
            var r = Api.Call("business.tmbox.sub.diff.get", "{\"code\":\"S1\"}");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("[]", r.Data);
        }

        [Fact]
        public void InputSellReadsAClothingIdOnceThenFromRedis()
        {
            var barcode = "T" + Guid.NewGuid().ToString("N");
            var json = "{\"clothing\":\"" + barcode + "\"}";
            var r = Api.Call("business.tmbox.sell.clothing.get", json, Api.Rows(new DbObject { { "clothingid", "CL7" } }));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("CL7", r.Data);
            Assert.Equal(barcode, P("from b_clothingsub where tmid=@clothingid", "clothingid"));

            var again = Api.Call("business.tmbox.sell.clothing.get", json);
            Assert.Equal("CL7", again.Data);
            Assert.Empty(Api.Statements);
        }

        // ---- rules the jobs rest on ----

        [Theory]
        [InlineData("business.tmbox.single.get", "{}", "参照单据不能为空！")]
        [InlineData("business.tmbox.single.del", "{}", "单据编号不能为空！")]
        [InlineData("business.tmbox.sell.sub.copy", "{\"id\":\"S1\"}", "装箱单号不能为空！")]
        [InlineData("business.tmbox.czbox.get", "{\"id\":\"B1\"}", "箱号不能为空！")]
        [InlineData("business.tmtake.box.input.get", "{}", "收货单号不能为空！")]
        [InlineData("business.tmtake.stylebox.list.get", "{\"code\":\"BOX9\"}", "箱号不存在或没有设置款式！")]
        public void AMissingValueIsRefused(string api, string json, string message)
        {
            var r = Api.Call(api, json);
            Assert.False(r.Success);
            Assert.Equal(message, r.MessageInfo);
            Assert.Empty(Api.Statements.Where(s => s.Sql.StartsWith("delete", StringComparison.OrdinalIgnoreCase)));
        }

        [Theory]
        [InlineData(false, false, null)]
        [InlineData(true, false, "装箱单已删除，不允许此操作！")]
        [InlineData(false, true, "单据已审核，不允许此操作！")]
        public void BoxDeleteNeedsAnUnapprovedBox(bool gone, bool approved, string message)
        {
            var header = gone ? Api.Rows() : Api.Rows(new DbObject { { "id", "B1" }, { "cz_id", "CZ1" } });
            var chk = approved ? Api.Rows(new DbObject { { "x", 1 } }) : Api.Rows();
            var r = Api.Call("business.tmbox.single.del", "{\"id\":\"B1\"}", header, chk);
            Assert.Equal(message == null, r.Success);
            if (message != null)
            {
                Assert.Equal(message, r.MessageInfo);
                Assert.Empty(Api.Sql("delete from u_tmbox"));
                return;
            }
            Assert.Equal("CZ1", P("from [view_tmbox_parent_form]", "cz_id"));
            Assert.Equal("B1", P("delete from u_tmboxsub", "code"));
            Assert.Single(Api.Sql("MERGE INTO dbo.u_sellpick"));
            Assert.Equal("commit transaction", Api.Statements.Last().Sql);
        }

        [Theory]
        [InlineData(5, 6, 1, null)]
        [InlineData(5, 6, 2, "参照数量【6】已装箱【5】本次装箱【2】超出，如有多人扫描请重新刷新单据！")]
        public void ABoxTakesNoMoreThanTheBillHolds(int packed, int refNums, int input, string message)
        {
            var box = Api.Rows(new DbObject { { "cz_id", "CZ1" }, { "dtype", 1 } });
            var nums = Api.Rows(new DbObject { { "znums", packed }, { "ref_nums", refNums } });
            var r = Api.Call("business.tmbox.nums.check.get", "{\"code\":\"B1\",\"clothing_id\":\"C1\",\"nums\":\"" + input + "\"}", box, Api.Rows(), nums);
            Assert.Equal(message == null, r.Success);
            if (message != null) Assert.Equal(message, r.MessageInfo);
            Assert.Equal(1, P("[view_tmbox_parent_form] where dtype = @dtype", "dtype"));
        }

        [Fact]
        public void IndentEditDifRebuildsStylesAndTotals()
        {
            var styles = Api.Rows(new DbObject { { "code", "F1" }, { "style_id", "ST1" }, { "nums", 3 }, { "spsums", 30m } },
                                  new DbObject { { "code", "F1" }, { "style_id", "ST2" }, { "nums", 2 }, { "spsums", 20m } });
            var subs = Api.Rows(new DbObject { { "code", "F1" }, { "clothing_id", "C1" }, { "nums", 3 } });
            var r = Api.Call("business.boxindent.item.editdif", "{\"id\":\"F1\"}", styles, subs, Api.Rows());
            Assert.True(r.Success, r.MessageInfo);
            var inserted = Api.Statements.Where(s => s.Parameters.ContainsKey("item_code")).Select(s => s.Parameters["item_code"]).ToList();
            Assert.Equal(new object[] { "L00001", "L00002" }, inserted);
            var main = Api.Sql("update dbo.u_indent set").Single();
            Assert.Equal(5, main.Parameters["nums"]);
            Assert.Equal(50m, main.Parameters["s_sums"]);
            Assert.Equal("F1", main.Parameters["w_id"]);
        }

        // Two lines of one item on the dispatch bill are capped together against what the plan leaves open.
        [Fact]
        public void DispatchRebuildCapsTheBillsLinesOfAnItemTogether()
        {
            var r = Api.Call("business.boxmovecdfh.item.editrefplandif", "{\"id\":\"M1\"}");
            Assert.True(r.Success, r.MessageInfo);
            var sub = Api.Sql("LEFT OUTER JOIN dbo.b_clothing ci ON reft.clothing_id = ci.id").Single();
            Assert.Contains("GROUP BY m.cz_id , msub.clothing_id ) qwsh", System.Text.RegularExpressions.Regex.Replace(sub.Sql, @"\s+", " "));
        }

        // The pick list's box count is kept on u_sellpick by the sale id, which its SQL reads as @code.
        [Theory]
        [InlineData("business.tmbox.sub.diff.update", "{\"box_id\":\"B1\",\"boxsub_id\":\"S1\",\"tm_id\":\"T1\",\"sell_id\":\"X1\"}", new string[0], "update u_sellpick set box_nums", "X1")]
        [InlineData("business.tmbox.sell.sub.edit", "{\"code\":\"B1\",\"cz_id\":\"B1\",\"clothing_id\":\"K1\",\"in_nums\":\"3\"}", new[] { "[{\"cz_id\":\"X1\",\"dtype\":1,\"sure\":0}]" }, "UPDATE u_sellpick SET box_nums = ISNULL(box_nums,0) + ISNULL(@nums,0)", "X1")]
        [InlineData("business.tmbox.item.del", "{\"id\":\"B1\"}", new[] { "[{\"id\":\"B1\",\"cz_id\":\"X1\",\"dtype\":1}]", "[]" }, "MERGE INTO dbo.u_sellpick", "X1")]
        [InlineData("business.tmbox.czbox.get", "{\"id\":\"B1\",\"boxid\":\"K9\",\"code\":\"X1\"}", new[] { "[{\"id\":\"S1\"}]", "[]", "[]", "[{\"id\":\"S1\"}]" }, "take_name=@take_name", "X1")]
        public void BoxCountOfThePickListIsKeptByTheSaleAsCode(string api, string json, string[] answers, string sql, string sale)
        {
            Assert.Equal(sale, Bound.Value(api, json, answers, sql, "code"));
        }

        [Fact]
        public void ANewBoxCountsOneBoxOnThePickListOfTheSale()
        {
            var r = Api.Call("business.tmbox.item.add", "{\"id\":\"X1\",\"code\":\"3\",\"dtype\":\"1\"}",
                Api.Rows(), Api.Rows(new DbObject { { "sellbox", 2 } }), Api.Rows());
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal("X1", Api.Param("MERGE INTO dbo.u_sellpick", "code"));
            Assert.Equal(1, Api.Param("MERGE INTO dbo.u_sellpick", "box_count"));
        }
    }
}

using System.Linq;
using System.Text;
using Cloud.Public;
using RabbitMQ.Client;
using Xunit;

namespace Tests
{
    /// <summary>The Queue handlers (009), through the start.</summary>
    public class QueueTests
    {
        static DbArray Members(int count, int dType = 0)
        {
            return new DbArray(Enumerable.Range(1, count).Select(i => new DbObject
            {
                { "vipuser_id", "V" + i }, { "vipcard_id", "C" + i }, { "viptype_id", "T1" }, { "toviptype_id", "T2" },
                { "d_type", dType }, { "ZJSock", 0 }, { "ticket_id", 0 }, { "comment", "" }
            }));
        }

        static int Batches { get { return Api.Sql("begin transaction").Count; } }

        [Fact]
        public void FHNumsRebuildsInOneCommittedTransaction()
        {
            Assert.True(Api.Call("queue.fh.xqnums.get").Success);
            var sql = Api.Statements.Select(s => s.Sql).ToList();
            Assert.Equal("begin transaction", sql.First());
            Assert.Equal("commit transaction", sql.Last());
            Assert.Equal(3, sql.Count);
        }

        [Fact]
        public void IndentMergesTheQuotaReferences()
        {
            Assert.True(Api.Call("queue.indent.quotaczinfo.data.get").Success);
            Assert.Single(Api.Sql("MERGE INTO u_indent_cz"));
        }

        [Fact]
        public void RetailDayNumsRunsTheStockSync()
        {
            var r = Api.Call("queue.retail.stock.daynums.get");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("exec proc_sync_stock_depot_data;"));
        }

        [Fact]
        public void RetailReportKeepsTheSyncMarkAndCopiesNewerRows()
        {
            // First run: no mark yet, so one is inserted.
            Api.Call("queue.retail.report.data.get", null, Api.Rows(), Api.Rows(new DbObject("max_updatetime", 90L)));
            Assert.Single(Api.Sql("insert into s_table_syncinfo"));
            Assert.Empty(Api.Sql("update s_table_syncinfo"));

            // Later run: the mark is moved, rows above the old mark are merged into the stock database.
            Api.Call("queue.retail.report.data.get", null,
                Api.Rows(new DbObject("max_sync_time", 50L)), Api.Rows(new DbObject("max_updatetime", 90L)),
                Api.Rows(new DbObject { { "id", "S1" }, { "depot_id", "D01" }, { "clothing_id", "K1" }, { "p_num", 1 }, { "k_num", 2 } }));
            Assert.Equal(90L, Api.Sql("update s_table_syncinfo").Single().Parameters["max_sync_time"]);
            Assert.Equal(50L, Api.Sql("> @max_update_time").Single().Parameters["max_update_time"]);
            Assert.Equal("K1", Api.Sql("MERGE INTO stock_b_stock").Single().Parameters["clothing_id"]);
        }

        [Fact]
        public void RetailReportCommitsTheSyncMarkOnlyAfterTheCopy()
        {
            Api.Call("queue.retail.report.data.get", null,
                Api.Rows(new DbObject("max_sync_time", 50L)), Api.Rows(new DbObject("max_updatetime", 90L)),
                Api.Rows(new DbObject { { "id", "S1" }, { "depot_id", "D01" }, { "clothing_id", "K1" }, { "p_num", 1 }, { "k_num", 2 } }));
            var sql = Api.Statements.Select(s => s.Sql).ToList();
            int begin = sql.IndexOf("begin transaction"), mark = sql.FindIndex(s => s.Contains("update s_table_syncinfo"));
            int copy = sql.FindIndex(s => s.Contains("MERGE INTO stock_b_stock")), commit = sql.IndexOf("commit transaction");
            Assert.True(0 <= begin && begin < mark && mark < copy && copy < commit, string.Join("\n", sql));
        }

        [Fact]
        public void PosUploadStopsAtADepotSettingLeftEmpty()
        {
            var r = Api.Call("business.retail.espos.upload", null,
                Api.Rows(new DbObject { { "depotid", "D01" }, { "apiurl", "http://127.0.0.1:9/" }, { "apiKey", "" } }));
            Assert.False(r.Success);
            Assert.Equal("apiKey参数的值为空！", r.MessageInfo);
        }

        [Fact]
        public void SellFromQuotaReadsTheQueueSettingFirst()
        {
            Assert.True(Api.Call("queue.quotarz.sell.add").Success);
            Assert.Single(Api.Sql("from dbmaster.dbo.plat_api_queue where api_code='queue.quotarz.sell.add'"));
            Assert.Single(Api.Sql("from dbo.u_quota where salestype=@type"));
        }

        // An order stopped by a stocktake, or failing on a step, is rolled back and logged, and the
        // next order is still handled.
        [Fact]
        public void SellFromQuotaRollsBackAStoppedOrderAndGoesOn()
        {
            var orders = Api.Rows(new DbObject { { "id", "Q1" }, { "code", "P1" }, { "setdepot_id", "S1" } }, new DbObject { { "id", "Q2" }, { "code", "P2" }, { "setdepot_id", "S1" } });
            var wms = Api.Rows(new DbObject("x", 1));
            // Q1: its depot has a later stocktake.
            var r = Api.Call("queue.quotarz.sell.add", null, Api.Rows(), orders, Api.Rows(), wms, Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("rollback transaction"));
            Assert.Contains(Api.Sql("insert into API_LogMsg"), s => Equals(s.Parameters["ApiID"], "Q2"));
            // Q1: its line is added, then its totals come back empty.
            r = Api.Call("queue.quotarz.sell.add", null, Api.Rows(), orders, Api.Rows(), wms, Api.Rows(), Api.Rows(), Api.Rows(), Api.Rows(),
                Api.Rows(new DbObject { { "style_id", "ST1" }, { "clothing_id", "K1" }, { "nums", 1 } }), Api.Rows(), Api.Rows());
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("rollback transaction"));
            Assert.Empty(Api.Sql("commit transaction"));
            Assert.Contains(Api.Sql("insert into API_LogMsg"), s => Equals(s.Parameters["ApiID"], "Q2"));
        }

        [Fact]
        public void SellFromQuotaWithBothStockFiltersReadsTheLinesInOneStatement()
        {
            var r = Api.Call("queue.quotarz.sell.add", "{\"filter_ref_pnum\":\"1\",\"filter_ref_knum\":\"1\"}",
                Api.Rows(new DbObject("api_params", 10)),
                Api.Rows(new DbObject { { "id", "Q1" }, { "setdepot_id", "D1" }, { "depot_id", "D2" }, { "ov_sure", 0 }, { "d_type", 1 } }),
                Api.Rows(), Api.Rows(new DbObject("x", 1)));
            Assert.True(r.Success, r.MessageInfo);
            var sub = Assert.Single(Api.Sql("FROM u_quotasub a"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(sub.Sql, "WITH sub AS"));
            Assert.Contains("cc.p_num", sub.Sql);
        }

        [Fact]
        public void StockMoveCallbackEndsWhenNoStockIsNegative()
        {
            var r = Api.Call("queue.stock.skumin.move.callback");
            Assert.True(r.Success);
            Assert.Equal("1001仓暂无负库存记录", r.MessageInfo);
        }

        [Fact]
        public void StockRecordsFollowTheInsertAndDeleteMarks()
        {
            Api.Call("queue.stock.records.nums.data.async", null, Api.Rows(
                new DbObject { { "bill_id", "B1" }, { "by_insert", 1 }, { "by_delete", 0 }, { "show_order", 1L } },
                new DbObject { { "bill_id", "B2" }, { "by_insert", 0 }, { "by_delete", 1 }, { "show_order", 2L } }));
            var done = Api.Statements.Where(s => s.Parameters.ContainsKey("pzdone")).ToList();
            Assert.Equal(2, done.Count);
            var copied = Api.Sql("from view_stock_records_nums").Select(s => s.Parameters["bill_id"]).ToList();
            Assert.Equal(new object[] { "B1" }, copied);
            Assert.Contains(Api.Statements, s => s.Sql.StartsWith("delete") && Equals(s.Parameters.GetValueOrNull("bill_id"), "B2"));
        }

        [Fact]
        public void ToolsDataReplacesEachCategory()
        {
            Assert.True(Api.Call("queue.tools.data.get").Success);
            Assert.Single(Api.Sql("DELETE FROM s_toolsdata WHERE itemid=100301;"));
            Assert.Single(Api.Sql("DELETE FROM s_toolsdata WHERE itemid=100305;"));
        }

        [Theory]
        [InlineData("business.vipuser.retail.single.up")]
        [InlineData("business.vipuser.retail.single.up_ld")]
        [InlineData("business.vipuser.retail.upordowngrade")]
        [InlineData("business.vipuser.retail.upordowngrade_elvoria")]
        [InlineData("business.vipuser.retail.upordowngrade_hs")]
        [InlineData("business.vipuser.retail.upordowngrade_ld")]
        public void VipJobsEndWithoutWorkWhenNoMemberIsSelected(string api)
        {
            var r = Api.Call(api);
            Assert.True(r.Success);
            Assert.Equal("暂无有效数据!", r.MessageInfo);
            Assert.Equal(0, Batches);
        }

        [Theory]
        [InlineData(50, 100, 1)]
        [InlineData(250, 100, 3)]
        [InlineData(300, 100, 3)]
        [InlineData(3, 0, 1)]
        public void UpOrDowngradeCommitsOneBatchPerPage(int members, int pageSize, int batches)
        {
            Purge("VipApi");
            var r = Api.Call("business.vipuser.retail.upordowngrade", null, Members(members), Api.Rows(new DbObject("api_params", pageSize)));
            Assert.True(r.Success, r.MessageInfo);
            Assert.Equal(batches, Batches);
            Assert.Equal(batches, Api.Sql("commit transaction").Count);
            Assert.Equal(members, Api.Sql("UPDATE vip_cardvip").Count);
        }

        [Fact]
        public void UpOrDowngradeWordsADowngradeAndNotifiesEachMember()
        {
            Purge("VipApi");
            var r = Api.Call("business.vipuser.retail.upordowngrade", null, Members(2, 1));
            Assert.True(r.Success, r.MessageInfo);
            var card = Api.Sql("UPDATE vip_cardvip").First().Parameters;
            Assert.Equal("累计消费降级", card["up_name"]);
            Assert.Equal("累计消费不达标,自动降级", card["comment"]);
            Assert.Equal("C1", card["vipcard_id"]);
            var user = Api.Sql("UPDATE vip_user").First().Parameters;
            Assert.Equal(new object[] { "T2", "累计消费降级", "V1", "T1" }, new[] { user["toviptype_id"], user["update_name"], user["vipuser_id"], user["viptype_id"] });
            var bodies = new System.Collections.Generic.List<string>();
            using (var channel = Broker())
                for (BasicGetResult m; (m = channel.BasicGet("VipApi", true)) != null; ) bodies.Add(Encoding.UTF8.GetString(m.Body.ToArray()));
            Assert.Contains(bodies, b => b.Contains("\"id\":\"V1\""));
            Assert.Contains(bodies, b => b.Contains("\"id\":\"V2\""));
        }

        [Fact]
        public void SingleUpMakesOnePointsBillForAPageWithPoints()
        {
            var members = Members(2);
            members[1]["ZJSock"] = 10;
            members[1]["RetailCentem"] = 7;
            var r = Api.Call("business.vipuser.retail.single.up", null, members, Api.Rows());
            Assert.True(r.Success, r.MessageInfo);
            var sub = Api.Statements.Single(s => s.Parameters.ContainsKey("jftype_id") && s.Parameters.ContainsKey("nums"));
            Assert.Equal("V2", sub.Parameters["vipuser_id"]);
            Assert.Equal(7, sub.Parameters["nums"]);
        }

        // The negative-stock callback reads the depot with negative stock as @depotid; the
        // resolving of shops and receipts of the esPOS upload reads the receipt as @code.
        [Theory]
        [InlineData("queue.stock.skumin.move.callback", "{}", new[] { "[{\"x\":1}]", "[{\"getdepotid\":\"1001\",\"setdepotid\":\"2002\"}]" }, "INTO #Temp_SkuStock", "depotid", "1001")]
        [InlineData("business.retail.espos.upload", "{}", new[] { "[{\"depotid\":\"D1\",\"apiurl\":\"http://127.0.0.1:9/x\",\"apiKey\":\"K\"}]", "[{\"docNo\":\"R1\"}]" }, "INNER JOIN dbo.u_retailsub AS B ON A.id = B.code", "code", "R1")]
        public void HandlersPassTheNamesTheirSqlReads(string api, string json, string[] answers, string sql, string name, string expected)
        {
            Assert.Equal(expected, Bound.Text(Bound.Value(api, json, answers, sql, name)));
        }

        static IModel Broker()
        {
            var connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection();
            return connection.CreateModel();
        }

        static void Purge(string queue)
        {
            using (var channel = Broker())
            {
                channel.QueueDeclare(queue, true, false, false, null);
                channel.QueuePurge(queue);
            }
        }
    }

    /// <summary>Calls for the tests that a handler passes its values under the @names its SQL reads.</summary>
    static class Bound
    {
        /// <summary>Runs the call (the request adjusted first, when given) with the answers (JSON arrays)
        /// and returns the value the first statement holding the SQL text got under the name.</summary>
        public static object Value(string api, string json, string[] answers, string sql, string name, System.Action<CloudParamEntity> adjust = null)
        {
            var r = Api.Call(api, json, adjust, answers.Select(JsonHelper.JsonToDbArray).ToArray());
            var s = Api.Sql(sql);
            Assert.True(s.Count > 0, api + " did not reach the statement: " + r.MessageInfo);
            object v;
            Assert.True(s[0].Parameters.TryGetValue(name, out v), api + ": @" + name + " has no value");
            return v;
        }

        public static string Text(object v) { return System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }
    }

    static class DictionaryExtensions
    {
        public static object GetValueOrNull(this System.Collections.Generic.Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }
    }
}

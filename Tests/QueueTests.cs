using Cloud.Public;
using Xunit;

namespace Tests
{
    public class QueueTests
    {
        [Fact]
        public void RetailDayNumsRunsTheStockSync()
        {
            var r = Api.Call("queue.retail.stock.daynums.get");
            Assert.True(r.Success, r.MessageInfo);
            Assert.Single(Api.Sql("exec proc_sync_stock_depot_data;"));
        }
    }
}

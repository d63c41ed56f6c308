/*
 * Works through a list returned by DAStockRecords.getauto_stock_records_nums and keeps
 * view_stock_records_nums in step with stock_records, bill by bill. For each work row, by_insert =
 * 1 rebuilds the bill's figures and by_delete = 1 removes them. The row is then flagged pzdone = 1
 * with the current time, located by its show_order.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.Entity;
using BRARINO.Queue.DataAccess;
using System.Collections.Generic;
using System.Text;

namespace BRARINO.Queue.BusinessLogic
{
    /// <summary>
    /// 库存变动流水队列
    /// </summary>
    [ApiAttr("接口队列-库存变动流水-业务处理")]
    public class BLStockRecords:BaseBusiness
    {

        [ApiAttr("queue.stock.records.data.get", "库存变动流水数据处理")]
        public void RunWorks()
        {
        }
        /// <summary>
        /// 货品统计-同步表view_stock_records_nums
        /// </summary>
        [ApiAttr("queue.stock.records.nums.data.async", "按id同步view_stock_records_nums数据")]
        public void AsyncViewStockRecordsNums()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAStockRecords dao = new DAStockRecords();
                var rs = dao.getauto_stock_records_nums(db);
                // The two flags are tested independently, so a row with both set is first rebuilt
                // and then deleted, and a row with neither set is still marked done.
                foreach (DbObject item in rs)
                {
                    //当需要从stock_records表 插入 或更新到view_stock_records_nums中
                    if (item.GetInt32("by_insert") == 1)
                    {
                        //增加表数据统计view_stock_records_nums
                        dao.AsyncViewStockRecordsNums(db, new { bill_id = item.GetString("bill_id") });
                    }

                    if (item.GetInt32("by_delete") == 1)
                    {
                        //删除表数据统计view_stock_records_nums
                        dao.del_view_stock_records_nums(db, new { bill_id = item.GetString("bill_id") });
                    }
                    //修改记录的执行过程
                    dao.edit_auto_stock_records_nums(db, new { pzdone = 1, lastdate = self.GetDate }, new { show_order = item.GetInt64("show_order") });
                }
            }
        }
    }
}

/*
 * Handles two sales queue jobs. RetailDayGet runs the stored procedure proc_sync_stock_depot_data
 * on the base database. SetReport copies changed b_stock rows into stock_b_stock on the stock
 * database. It uses a watermark kept in s_table_syncinfo under tablename 'b_stock', so that only
 * rows whose updatetime is above the value saved by the previous run are copied.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.RabbitMQ;
using System.Collections.Generic;
using System.Linq;

namespace BRARINO.Queue.BusinessLogic
{
    /// <summary>
    /// 销售订单队列
    /// </summary>
    [ApiAttr("接口队列-销售订单-业务处理")]
    public class BLRetail : BaseBusiness
    {
        /// <summary>
        /// 按天收集销售层数据，用于计算赠送规格及日志查询
        /// </summary>
        [ApiAttr("queue.retail.stock.daynums.get", "销售数据按天收集")]
        public void RetailDayGet()
        {
            using (DbBase db = self.GetDbBase())
            {
                db.Execute("exec proc_sync_stock_depot_data;");
            }
        }
        /// <summary>
        /// 销售相关的报表数据收集
        /// </summary>
        [ApiAttr("queue.retail.report.data.get", "报表数据收集")]
        public void SetReport()
        {
            using (DbBase logdb = this.self.GetDbBase())
            {
                using (DbStock stockdb = self.GetDbStock())
                {
                    // Both reads happen before anything is written, so table_remarks still holds
                    // the previous run's watermark while maxinfo holds the current highest
                    // updatetime.
                    var table_remarks = logdb.QueryItem("SELECT * FROM dbo.s_table_syncinfo WHERE tablename='b_stock'");
                    var maxinfo = logdb.QueryItem("select max(cast(updatetime as bigint)) as max_updatetime from b_stock(nolock)");
                    logdb.BeginTransaction();
                    // On the first run no watermark row exists and one is inserted; later runs
                    // overwrite its max_sync_time.
                    if (table_remarks.IsEmpty())
                    {
                        logdb.Insert("s_table_syncinfo", new
                        {
                            tablename = "b_stock",
                            max_sync_time = maxinfo.GetInt64("max_updatetime")
                        });
                    }
                    else
                    {
                        logdb.Update("s_table_syncinfo", new
                        {
                            max_sync_time = maxinfo.GetInt64("max_updatetime")
                        }, new { tablename = "b_stock" });
                    }

                    long lastupdatetime = table_remarks.GetInt64("max_sync_time");
                    var rs = logdb.Query("select * from b_stock(nolock) where cast(updatetime as bigint) > @max_update_time", new { max_update_time = lastupdatetime });
                    // Each changed row is merged on depot_id and clothing_id: an existing pair
                    // gets k_num and p_num overwritten, and a new pair is inserted with the source
                    // id. These merges run on the stock connection, outside the transaction opened
                    // on logdb.
                    foreach (DbObject dr in rs)
                    {
                        stockdb.Execute(@"MERGE INTO stock_b_stock AS a
USING(
SELECT @id AS id,@depot_id AS depot_id,@clothing_id AS clothing_id,@p_num AS p_num,@k_num AS k_num
) AS b ON a.depot_id = b.depot_id AND a.clothing_id = b.clothing_id
WHEN MATCHED THEN UPDATE SET a.k_num = b.k_num,a.p_num = b.p_num
WHEN NOT MATCHED THEN INSERT(id,depot_id,clothing_id,k_num,p_num)
VALUES(b.id,b.depot_id,b.clothing_id,b.k_num,b.p_num);", dr);
                    }
                    logdb.Commit();
                }
            }
        }
    }
}

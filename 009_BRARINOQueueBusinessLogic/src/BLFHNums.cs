/*
 * Exposes three queue endpoints that store the previous three months of figures into tables: one
 * for demand, one for allocated and one for second-level allocated. Each endpoint builds a
 * DAFHNums, opens a base database connection, starts a transaction, runs the matching data-access
 * method on that connection and commits.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Queue.DataAccess;
using System.Collections.Generic;

namespace BRARINO.Queue.BusinessLogic
{
    /// <summary>
    /// 目的：分货相关数据（需求 已分 二级已分）前三个月数据打表存储
    /// 说明：系统参数 jh.autochk_time2qi 开启之后该队列不再需要调用
    /// </summary>
    [ApiAttr("接口队列-分货相关数据（需求 已分 二级已分）前三个月数据打表存储")]
    public class BLFHNums:BaseBusiness
    {
        [ApiAttr("queue.fh.xqnums.get", "需求-前三个月数据打表存储")]
        public void GetFHxqNums()
        {
            DAFHNums da = new DAFHNums();
            using (DbBase db = self.GetDbBase())
            {
                // Commit is reached only after the data-access call returns, so an exception
                // thrown inside it skips the commit.
                db.BeginTransaction();
                da.GetFHxqNums(db);
                db.Commit();
            }
        }
        [ApiAttr("queue.fh.yfnums.get", "已分-前三个月数据打表存储")]
        public void GetFHyfNums()
        {
            DAFHNums da = new DAFHNums();
            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                da.GetFHyfNums(db);
                db.Commit();
            }
        }
        [ApiAttr("queue.fh.phnums.get", "二级已分-前三个月数据打表存储")]
        public void GetFHphNums()
        {
            DAFHNums da = new DAFHNums();
            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                da.GetFHphNums(db);
                db.Commit();
            }
        }
    }
}

/*
 * Single queue endpoint that passes the incoming request parameters to DAIndent.GetIndentCzInfo on
 * a base database connection, opening no transaction and returning nothing to the caller.
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.Queue.DataAccess;
using System.Collections.Generic;

namespace BRARINO.Queue.BusinessLogic
{
    [ApiAttr("接口队列-需求业务-队列处理")]
    public class BLIndent : BaseBusiness
    {
        [ApiAttr("queue.indent.quotaczinfo.data.get", "获取需求单配货参照单号")]
        public void GetIndentCzInfo()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAIndent da = new DAIndent();
                da.GetIndentCzInfo(db, self.Params);
            }
        }
    }
}

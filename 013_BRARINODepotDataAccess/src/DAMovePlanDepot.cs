using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.SqlClient;

namespace BRARINO.Depot.DataAccess
{
    /// <summary>
    /// 调拨出入库数据操作
    /// </summary>
    public class DAMovePlanDepot
    {
    }
}

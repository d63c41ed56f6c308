// Plain stand-ins for the outside framework's bill checks (Cloud.DataService.BusinessLogic) called by
// the WeiXin order handlers (issue 11) with the connection as DbFactory: no stock count approved and
// no depot locked after the date, as the DbBase forms beside them answer.
using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSFormPublic
    {
        public bool CheckInventory(DbFactory db, string depot_id, DateTime date) { return false; }
        public bool CheckdepotLockDate(DbFactory db, string depot_id, DateTime date) { return false; }
    }
}

// Plain stand-ins for the outside framework's bill services (Cloud.DataService.BusinessLogic)
// that the Depot parts call: approval and posting of sell, merged-sell, move and cross-region
// move bills, the vip card check, and the depot checks before a bill is saved. That logic is the
// framework's own: these calls change nothing; the checks find no stocktake and no locked
// period after the date and let any depot stand as a store.
using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSSell
    {
        public DSSell(CloudParamEntity p) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment, bool single) { }
        public void GetUnSure(DbBase db, string id, DateTime date, string comment, bool single) { }
    }

    public partial class DSSellJh
    {
        public DSSellJh(CloudParamEntity p) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment) { }
        public void GetUnSure(DbBase db, string id, DateTime date, string comment) { }
    }

    public partial class DSMove
    {
        public DSMove(CloudParamEntity p) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment) { }
        public void GetUnSure(DbBase db, string id, DateTime date, string comment) { }
    }

    public partial class DSMsell
    {
        public DSMsell(CloudParamEntity p) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment) { }
        public void GetUnSure(DbBase db, string id, DateTime date, string comment) { }
    }

    public partial class DSVipUser
    {
        public DSVipUser(CloudParamEntity p) { }
        public void CheckVipCode(DbBase db, string vipcode) { }
    }

    public class DSFormPublic
    {
        public bool CheckDepotForStore(DbBase db, string depot_id) { return true; }
        public bool CheckInventory(DbFactory db, string depot_id, DateTime date) { return false; }
        public bool CheckdepotLockDate(DbFactory db, string depot_id, DateTime date) { return false; }
    }
}

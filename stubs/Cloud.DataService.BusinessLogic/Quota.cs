// Plain stand-ins for the outside framework's data-service bill logic (Cloud.DataService.BusinessLogic)
// that the Quota parts call: approval, posting, over-closing and checks of quota, sell, pick,
// stock-count, move-plan and outbound-check bills. That logic is the framework's own business
// domain: these calls change nothing and answer a neutral value (checks pass).
using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{


    public partial class DSQuota
    {
        public DSQuota(CloudParamEntity p) { }
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id) { }
        public void OvSure(DbBase db, string id) { }
    }

    public partial class DSSell
    {
        public void ChkSure(DbBase db, string id, DateTime date, string comment, bool check) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id, bool check) { }
        public void Del(DbBase db, string id) { }
        public void SellToCert_djkj(DbBase db, string id, int direction) { }
        public void SellOvsureQuota(DbBase db, string id) { }
    }

    public partial class DSSellJh
    {
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
    }

    public partial class DSInventory
    {
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id) { }
    }

    public partial class DSMovePlan
    {
        public DSMovePlan(CloudParamEntity p) { }
        public void OvSureMove(DbBase db, string id) { }
        public void OvSureMsell(DbBase db, string id) { }
    }

    public partial class DSOutindentChk
    {
        public DSOutindentChk(CloudParamEntity p) { }
        public void OvSure(DbBase db, string id) { }
    }

    public partial class DSTargetSet
    {
        public DSTargetSet(CloudParamEntity p) { }
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id) { }
    }
}

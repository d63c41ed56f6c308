// Stand-ins for the outside framework's approval and posting of sales and quota bills
// (Cloud.DataService.BusinessLogic): the framework's own business logic. Plain stand-ins: they
// change nothing; the checks pass.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSFormPublic
    {
    }

    public partial class DSSell
    {
        public DSSell(CloudParamEntity p) { }
        public void ChkSure(DbBase db, string id, DateTime date, string comment, bool check) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id, bool check) { }
        public void SellToCert_djkj(DbBase db, string id, int direction) { }
        public void SellOvsureQuota(DbBase db, string id) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment, bool single) { }
        public void Check(DbBase db, EnumFormSureType type, string id, DateTime date, bool check) { }
    }

    public partial class DSQuota
    {
        public DSQuota(CloudParamEntity p) { }
        public void OvSure(DbBase db, string id) { }
    }
}

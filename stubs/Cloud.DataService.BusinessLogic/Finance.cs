// Stand-ins for the outside framework's approval and posting of finance bills
// (Cloud.DataService.BusinessLogic): merchant vouchers (DSCert) and merchant fund adjustments
// (DSMerchantTH). That logic belongs to the framework: plain stand-ins that change nothing.
using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSCert
    {
        public DSCert(CloudParamEntity p) { }
        public void ChkSureMch(DbBase db, string id, DateTime date, string comment) { }
        public void SureMch(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksureMch(DbBase db, string id) { }
        public void UnsureMch(DbBase db, string id) { }
    }

    public partial class DSMerchantTH
    {
        public DSMerchantTH(CloudParamEntity p) { }
        public void Del(DbBase db, string id) { }
        public void Chksure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
    }
}

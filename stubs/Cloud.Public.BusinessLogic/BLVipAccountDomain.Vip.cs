// Plain stand-in for the outside framework's member-account domain (Cloud.Domain.BusinessLogic),
// the members the member (Vip) handlers call beyond Domain.cs: booking and unbooking stored value
// and points. That logic belongs to the framework; these calls change nothing.
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLVipAccountDomain
    {
        public void JFChangeUnSure(DbBase db, string id) { }
        public void VipRefBalanceRecordSure(DbBase db, string id) { }
    }
}

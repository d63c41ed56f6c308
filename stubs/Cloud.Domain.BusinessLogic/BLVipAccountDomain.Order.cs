// Further calls of the outside framework's member-account domain (see Domain.cs): plain stand-ins
// that change nothing.
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLVipAccountDomain
    {
        public void VipBalanceRecordSure(DbBase db, string id) { }
    }
}

// Plain stand-in for the outside framework's vip accounts (Cloud.Domain.BusinessLogic), more
// members: what follows the approval of a vip balance bill. Changes nothing.
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLVipAccountDomain
    {
        public void VipBalanceRecordSure(DbBase db, string id) { }
    }
}

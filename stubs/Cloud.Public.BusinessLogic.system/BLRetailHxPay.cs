// Plain stand-in for the outside framework's IPS (环迅) payment calls (Cloud.Public.BusinessLogic.system):
// nothing reaches the provider; a payment or refund answers not done (Success false).
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.system
{
    public partial class BLRetailHxPay
    {
        public CloudDataEntity UnitedtradeMicroPay(DbBase db, DbLog log, DbObject param)
        {
            return new CloudDataEntity { Success = false, MessageInfo = "unpaid" };
        }

        public CloudDataEntity UnitedtradeRefund(DbBase db, DbLog log, DbObject param)
        {
            return new CloudDataEntity { Success = false, MessageInfo = "not refunded" };
        }
    }
}

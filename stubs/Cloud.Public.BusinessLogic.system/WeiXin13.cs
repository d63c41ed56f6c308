// Stand-in for the outside framework's card-payment service (BLRetailHxPay): a refund through the
// payment provider. Payment stand-in: nothing is paid, so the refund answers Success false.
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.system
{
    public partial class BLRetailHxPay
    {
        public CloudDataEntity UnitedtradeRefund(DbBase db, DbLog log, DbObject refund)
        {
            return new CloudDataEntity { Success = false, MessageInfo = "no payment service here" };
        }
    }
}

// Plain stand-in for the outside framework's closing of stock bills (Cloud.Public.BusinessLogic.stock):
// the WeiXin order handlers close an allocation, a transfer plan or a sale plan when the order is
// done. The framework's bookkeeping: changes nothing.
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.stock
{
    public partial class BLFormStockCommon
    {
        public BLFormStockCommon(CloudParamEntity p) { }
        public void FormQuotaOvSure(DbBase db, string id) { }
        public void FormMovePlanOvSure(DbBase db, string id) { }
        public void FormMSellPlanOvSure(DbBase db, string id) { }
    }
}

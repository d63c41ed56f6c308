// Plain stand-ins for the outside framework's business domain (Cloud.Domain.BusinessLogic) called by
// the WeiXin order handlers beyond the other files here: approval of a stock count, undoing a
// retail sale's member account posting, posting a wholesale order to the customer's account, and
// the calls that hand the connection over as DbFactory. They change nothing.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLFormSureDomain
    {
        public void ChkSureInventory(EnumFormSureType type, string id, DateTime date, string comment) { }
    }

    public partial class BLVipAccountDomain
    {
        public void RetailUnSure(DbBase db, string id) { }
        public void RetailSure(DbFactory db, string id) { }
    }

    public partial class BLCustomerAccountDomain
    {
        public BLCustomerAccountDomain(CloudParamEntity p) { }
        public void OrderSure(DbBase db, DbObject values) { }
    }

    public partial class BLDepotStyleRetailPriceDomain
    {
        public BLDepotStyleRetailPriceDomain(DbFactory db, string depot_id, string clothing_id) { }
    }
}

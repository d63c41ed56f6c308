// Plain stand-in for the outside framework's refresh of bill summaries BLRefreshSummary
// (Cloud.Public.BusinessLogic.domain), the calls the Quota parts make: the framework's own
// business domain, so these change nothing.
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.domain
{
    public partial class BLRefreshSummary
    {
        public void RefreshInventory(DbFactory db, string id) { }
        public void RefreshSell(DbFactory db, string id) { }
        public void RefreshSellJh(DbFactory db, string id) { }
        public void RefreshOutindentset(DbFactory db, string id) { }
        public void RefreshQuota(DbFactory db, string id) { }
    }
}

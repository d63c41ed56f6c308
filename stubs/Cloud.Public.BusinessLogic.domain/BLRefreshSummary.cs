// Plain stand-in for the outside framework's BLRefreshSummary (Cloud.Public.BusinessLogic.domain):
// the framework's refresh of a bill's summary columns (totals on the head from its lines). That
// logic belongs to the framework: these calls change nothing.
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.domain
{
    public partial class BLRefreshSummary
    {
        public void RefreshOrderPC(DbBase db, string id) { }
        public void RefreshVipBalanceRecord(DbBase db, string id) { }
        public void RefreshOrderFooter(DbFactory db, string id) { }
        public void RefreshIndepotplan(DbBase db, string id) { }
        public void RefreshMove(DbBase db, string id) { }
        public void RefreshMsell(DbBase db, string id) { }
    }
}

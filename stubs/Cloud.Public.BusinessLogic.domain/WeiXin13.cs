// Stand-in for the outside framework's summary refresh (Cloud.Public.BusinessLogic.domain), the
// members the WeiXin handlers call beyond the other files here: after a bill is saved the
// framework recomputes the bill's totals in its own tables. Plain stand-in: it changes nothing.
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.domain
{
    public partial class BLRefreshSummary
    {
        public void RefreshIndepotplan(DbBase db, string id) { }
        public void RefreshMove(DbBase db, string id) { }
        public void RefreshMsell(DbBase db, string id) { }
    }
}

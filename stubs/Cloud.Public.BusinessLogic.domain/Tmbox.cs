// Plain stand-ins for the outside framework's own business domain (Cloud.Public.BusinessLogic.domain)
// that the Tmbox handlers call: refreshing a bill's summary totals and deleting the scanned-code
// list of a bill. That logic belongs to the framework; these calls change nothing.
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.domain
{
    public partial class BLRefreshSummary
    {
        public void RefreshIndepot(DbBase db, string id) { }
    }

    public partial class DSTmFormList
    {
        public DSTmFormList(CloudParamEntity p) { }
        public void Deleteform(DbBase db, string code, int menuId) { }
    }
}

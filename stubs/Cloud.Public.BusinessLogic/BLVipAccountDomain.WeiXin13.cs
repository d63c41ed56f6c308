// Stand-in for the outside framework's member-account posting of a retail bill (BLVipAccountDomain):
// the framework's own business logic. Plain stand-in: it changes nothing.
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLVipAccountDomain
    {
        public void RetailSure(DbBase db, string id) { }
    }
}

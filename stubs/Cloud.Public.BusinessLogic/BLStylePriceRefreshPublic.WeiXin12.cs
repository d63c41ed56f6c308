// Stand-in for the outside framework's price refresh (Cloud.Public.BusinessLogic.system) asked for
// by sales kind. A plain stand-in that changes nothing, like the one asked for by menu.
using Cloud.Public;
using Cloud.Public.BusinessLogic.refbill;

namespace Cloud.Public.BusinessLogic.system
{
    public partial class BLStylePriceRefreshPublic
    {
        public void RefreshPricePublic(DbBase db, string id, EnumStyleSalesCenreType type) { }
    }
}

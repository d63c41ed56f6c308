// Stand-in for the outside framework's sell-price logic (Cloud.Public.BusinessLogic.domain): the
// price row of the style at the depot. A plain stand-in: an empty row.
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.domain
{
    public partial class BLStyleSellPriceDomain
    {
        public DbObject GetData() { return new DbObject(); }
    }
}

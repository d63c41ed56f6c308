// Stand-in for the outside framework's DASellstyPricetj (Cloud.Public.DataAccess.finance): takes
// a reversed price bill out of the framework's price tables. Framework price logic: a plain
// stand-in that changes nothing.
using Cloud.Public;

namespace Cloud.Public.DataAccess.finance
{
    public partial class DASellstyPricetj
    {
        public void delRetailPricefixSty(DbBase db, string id) { }
        public void delSellPricefixSty(DbBase db, string id) { }
    }
}

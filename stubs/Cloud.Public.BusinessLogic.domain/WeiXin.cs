// Stand-ins for outside framework types (Cloud.Public.BusinessLogic.domain) that the WeiXin order
// handlers use beyond the other files here: the parameter of a statement with one named value
// (bound like any dictionary of values), a kind of balance movement (a plain constant) and the row
// of a style's price (an empty row: no price set).
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.domain
{
    /// <summary>The parameters of a statement with one named value.</summary>
    public partial class DbPara : DbObject
    {
        public DbPara(string name, object value) : base(name, value) { }
    }

    public static partial class enum_vip_balance_d_type
    {
        public const int App = 2;
    }

    public partial class BLStyleSellPriceDomain
    {
        public DbObject GetData() { return new DbObject(); }
    }
}

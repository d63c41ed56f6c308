// Stand-in for the outside framework's price row (Cloud.Public.Domain.styleprice): whether a price
// was found, which the WeiXin order handlers (issue 11) read. A plain declaration.
namespace Cloud.Public.Domain.styleprice
{
    public partial class DepotStyleSellPrice
    {
        public bool exists { get; set; }
    }
}

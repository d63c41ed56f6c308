// Plain stand-ins for the outside framework's business domain (Cloud.Public.BusinessLogic.*):
// refresh of bill summaries and style quota figures, the sell price of a style at a depot,
// making one bill from another (refbill), and the Kuaidi100 express-print service. That logic
// belongs to the framework and its vendors: these calls change nothing and answer neutrally
// (price 0, an empty object, ""); nothing reaches the internet.
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.Domain.styleprice;

namespace Cloud.Public.BusinessLogic.archives
{
    public static partial class MessageID
    {
        public const int msg301 = 301;
    }

    public partial class BLArchivesStyle
    {
        public void GetStyleQuotadp(DbBase db, string id, int menuId) { }
    }
}

namespace Cloud.Public.BusinessLogic.domain
{
    public partial class BLRefreshSummary
    {
        public void RefreshIndent(DbBase db, string id) { }
        public void RefreshMoveplan(DbBase db, string id) { }
    }

    public partial class BLStyleSellPriceDomain
    {
        public BLStyleSellPriceDomain(DbBase db, string depotId, string styleId, int disType, CloudParamEntity p)
        {
            sellprice = new DepotStyleSellPrice();
        }

        /// <summary>The price asked for (price_type), filled by GetPrice.</summary>
        public DepotStyleSellPrice sellprice { get; private set; }

        public DepotStyleSellPrice GetPrice() { return sellprice; }
    }
}

namespace Cloud.Public.BusinessLogic.refbill
{
    public partial class BLFromRefPubilc
    {
        public void QuotaRefIndent(DbBase db, string billId, string refId, string comment2, string comment3, BaseBusiness self) { }
        public void SellRefQuota(DbBase db, string billId, string refId, BaseBusiness self) { }
    }
}

namespace Cloud.Public.BusinessLogic.exp
{
    public partial class BLExpress100
    {
        public DbObject PrintImg(BaseBusiness self, DbObject param) { return new DbObject(); }
        public string QueryTrack(BaseBusiness self, DbObject param) { return ""; }
        public DbObject PrintClean(BaseBusiness self, DbObject param) { return new DbObject(); }
        public DbObject PrintEOrder(BaseBusiness self, DbObject param) { return new DbObject(); }
        public void PrintOld(BaseBusiness self, DbObject param) { }
    }
}

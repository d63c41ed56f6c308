// Plain stand-ins for the outside framework's domain values and checks (Cloud.Public.Domain.*)
// that the WeiXin user and order handlers call: whether a style has a depot price setting (no),
// the checks of a bill before it is saved (they pass: tag 0), and the style price history by depot
// or merchant (empty rows).
using Cloud.Public;

namespace Cloud.Public.Domain.styleprice
{
    public partial class DepotStyleSellPrice
    {
        public bool exists { get; set; }
    }
}

namespace Cloud.Public.Domain.business
{
    public partial class BLFormCheckCommon
    {
        public void CheckDepotNoUse(DbBase db, string depot_id) { }
        public FormCheckCommon GetIndent(DbBase db, string id) { return new FormCheckCommon(); }
        public FormCheckCommon GetMoveset(DbBase db, string id) { return new FormCheckCommon(); }
    }
}

namespace Cloud.Public.Domain.look
{
    public partial class DASystemStyleInput
    {
        public DbObject GetStyleMinDiscountByMerchant(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleLastDiscountByMerchant(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleMinPriceByMerchant(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleMinAllPriceByMerchant(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleLastPriceByMerchant(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleLastAllPriceByMerchant(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleMinDiscountByDepot(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleLastDiscountByDepot(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleMinPriceByDepot(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleMinAllPriceByDepot(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleLastPriceByDepot(DbBase db, string depot_id, string style_id) { return new DbObject(); }
        public DbObject GetStyleLastAllPriceByDepot(DbBase db, string depot_id, string style_id) { return new DbObject(); }
    }
}

// Plain stand-ins for the outside framework's domain logic (Cloud.Domain.BusinessLogic) used by
// the Order parts: a style's retail price in a depot (an empty row: no price set), and further
// calls of the approval and member-account domains that change nothing.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLDepotStyleRetailPriceDomain
    {
        public BLDepotStyleRetailPriceDomain(DbBase db, string depot_id, string clothing_id) { }
        public DbObject GetPrice() { return new DbObject(); }
    }
}

// Stand-in for the outside framework's SystemParamsHelper (Cloud.Public.Entity): a depot's own
// parameters as the framework keeps them (cached in Redis there); here they come back empty,
// as GetDepotParams does.
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public static partial class SystemParamsHelper
    {
        public static DbObject GetRdsDepotParams(DbBase db, string depot_id) { return new DbObject(); }
    }
}

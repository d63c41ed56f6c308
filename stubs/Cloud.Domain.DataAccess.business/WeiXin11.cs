// Stand-in for the outside framework's bill-check data access (Cloud.Domain.DataAccess.business):
// a depot's own parameters, the framework's, come back empty as SystemParamsHelper.GetDepotParams.
using Cloud.Public;

namespace Cloud.Domain.DataAccess.business
{
    public partial class DAFormCheckCommon
    {
        public DbObject getdptParams(DbFactory db, string depot_id) { return new DbObject(); }
    }
}

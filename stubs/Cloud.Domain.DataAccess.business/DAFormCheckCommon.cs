// Stand-in for the outside framework's bill-check data access (Cloud.Domain.DataAccess.business):
// the parameters of a depot. A plain stand-in: no row (null), which the caller turns into an
// empty object.
using Cloud.Public;

namespace Cloud.Domain.DataAccess.business
{
    public partial class DAFormCheckCommon
    {
        public DbObject getdptParams(DbFactory db, string depot_id) { return null; }
    }
}

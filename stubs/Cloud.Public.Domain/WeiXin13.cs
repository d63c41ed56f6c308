// Stand-in for the outside framework's system settings (Cloud.Public.Domain): the company name
// printed on a receipt. Plain stand-in: none is set, it answers "".
using Cloud.Public;

namespace Cloud.Public.Domain
{
    public partial class BLSystem
    {
        public string CompanyName(DbFactory db) { return ""; }
    }
}

// Stand-ins for outside helpers of Cloud.Public.BusinessLogic.tools used by the Depot parts:
// the vip SMS settings (plain: no SMS kinds, platform or template parameters are set up) and
// BulkCopyHelper, which copies a table of rows into a new table of the temp database (DbTemp)
// that other connections can read, and gives its name.
using System.Data;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.tools
{
    public partial class VipSendMSMHelp
    {
        public DbArray GetSmsParamType() { return new DbArray(); }
    }

}

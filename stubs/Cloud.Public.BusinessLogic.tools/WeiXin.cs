// Stand-in for the outside framework's posting of goods-in bills (DSIndepot): the framework's own
// audit, posting and their reversal. Plain stand-in: it changes nothing.
using System;
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.tools
{
    public partial class DSIndepot
    {
        public DSIndepot(CloudParamEntity p) { }
        public void Chksure(DbBase db, string id, DateTime date, string userIp) { }
        public void Sure(DbBase db, string id, DateTime date, string userIp) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id) { }
    }
}

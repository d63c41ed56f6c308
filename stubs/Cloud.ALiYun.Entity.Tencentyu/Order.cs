// Plain stand-ins for the outside SMS services (Cloud.ALiYun.Entity.Tencentyu):
// nothing is sent; each answers "not sent".
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.ALiYun.Entity.Tencentyu
{
    public partial class TencentSMSSend
    {
        public DbObject Send(string mobile, List<string> values, string sign, string templateCode) { return new DbObject("msg", "not sent"); }
    }
}

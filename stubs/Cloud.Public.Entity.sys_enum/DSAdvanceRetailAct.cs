// Plain stand-in for the outside framework's approval of a pre-sale activity
// (Cloud.Public.Entity.sys_enum): the framework's own posting logic, changes nothing.
using System;
using Cloud.Public;

namespace Cloud.Public.Entity.sys_enum
{
    public partial class DSAdvanceRetailAct
    {
        public DSAdvanceRetailAct(CloudParamEntity p) { }
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Over(DbBase db, string id) { }
    }
}

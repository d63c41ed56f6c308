// Plain stand-ins for the outside framework's bill services (Cloud.DataService.*): approval,
// posting and receipt of quotas, transfers, cross-region transfers, transfer plans, deliveries
// and indent lines. That logic belongs to the framework: these calls change nothing.
using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSQuota
    {
        public void DeleteSub(DbBase db, string id) { }
        public void AddSub(DbBase db, string id, string boxId, string clothingId, int nums) { }
    }

    public partial class DSMove
    {
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void GetSure(DbBase db, string id, DateTime date) { }
    }

    public partial class DSMsell
    {
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void GetSure(DbBase db, string id, DateTime date) { }
    }

    public partial class DSMovePlan
    {
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
    }


}

namespace Cloud.DataService.System.DataAccess.Field
{
    public partial class DSIndent
    {
        public DSIndent(CloudParamEntity p) { }
        public void DeleteSub(DbBase db, string id) { }
        public void AddSub(DbBase db, string id, string clothingId, int nums) { }
    }
}

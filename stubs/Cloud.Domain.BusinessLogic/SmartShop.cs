// Plain stand-ins for the outside framework's form domain (Cloud.Domain.BusinessLogic.*): the
// state check of a bill before approval and the approval/posting of a replenishment indent.
// That logic belongs to the framework: these calls change nothing.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic.business
{
    public partial class BLFormStatesCheckCommon
    {
        public BLFormStatesCheckCommon(CloudParamEntity p) { }
        public void CheckForm(DbBase db, EnumFormType type, DbObject data) { }
    }
}

namespace Cloud.Domain.BusinessLogic.formchksure
{
    public partial class BLFormChksureIndent
    {
        public BLFormChksureIndent(FormChksureEntity entity) { }
        public void Chksure(DbBase db) { }
        public void Sure(DbBase db) { }
    }
}

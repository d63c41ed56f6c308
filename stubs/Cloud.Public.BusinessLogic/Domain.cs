// Plain stand-ins for the outside framework's business domain (approval and posting of bills,
// return applications, received sales, vip accounts, price refresh by menu or by sales kind). That
// logic belongs to the framework and would outgrow all its callers here: these calls let the
// project's code run and change nothing.
using System;
using Cloud.Public;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.enums
{
    public enum EnumTicketStates { 正常可用, Locked, effective, 可用, 领用 }
}

namespace Cloud.Public.BusinessLogic.commodity.stylebarcode.batch.MessageQuict
{
    public static partial class enum_u_move_d_type
    {
        public const int imdtOutFactory = 1;
    }
}

namespace Cloud.Public.BusinessLogic.system
{
    public class BLStylePriceRefreshPublic
    {
        public BLStylePriceRefreshPublic(CloudParamEntity p) { }
        public void RefreshPricePublic(DbBase db, string id, int menuId) { }
        public void RefreshPricePublic(DbBase db, string id, EnumStyleSalesCenreType type) { }
    }
}

namespace Cloud.Domain.BusinessLogic
{
    public partial class BLFormSureDomain
    {
        public BLFormSureDomain(CloudParamEntity p, DbBase db) { }
        public void ChkSureQuota(EnumFormSureType type, string id, DateTime date, string comment) { }
        public void ChkSureMove(EnumFormSureType type, string id, DateTime date, string comment) { }
        public void ChkSureMoveGet(EnumFormSureType type, string id, DateTime date, string comment) { }
        public void ChkSureOutIndentSQ(EnumFormSureType type, string id, DateTime date, string comment) { }
        public void ChkSureSellGet(EnumFormSureType type, string id, DateTime date, string comment) { }
    }

    public partial class BLVipAccountDomain
    {
        public BLVipAccountDomain(CloudParamEntity p) { }
        public void JFChangeSure(DbBase db, string id) { }
    }
}

// Plain stand-ins for the outside framework's data services (Cloud.DataService.BusinessLogic):
// checks of a depot's stock-taking and lock date, member points, coupons, stock-taking approval
// and the omni-channel order routing. That is the framework's own business logic: these calls
// change nothing and answer a neutral value (no stock-taking, not locked, an empty result).
// The enums are plain declarations.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.DataService.BusinessLogic
{

    public partial class DSVipUser
    {
        public void SetCentum(DbBase db, string vipuser_id, decimal centum, string title, string comment, string bill_id) { }
        public void SetCentum_Dk(DbBase db, string vipuser_id, decimal centum, string title, string comment, string bill_id, string bill_code) { }
    }

    public partial class DSTicket
    {
        public DSTicket(CloudParamEntity p) { }
        public void SureRetail(DbBase db, string ticket_id, string retail_id, string depot_id, string vipuser_id, DateTime date) { }
    }

    public partial class DSInventory
    {
        public DSInventory(CloudParamEntity p) { }
        public void Chksure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
    }

    /// <summary>The omni-channel platforms an online order comes from.</summary>
    public enum OmniBusinessType { }

    public partial class OmniFactory
    {
        public OmniChannelBusiness CreateInstance(BaseBusiness self, OmniBusinessType type) { return new OmniChannelBusiness(); }
    }

    /// <summary>One platform's order handling (route, sell, reject, cancel): an empty result here.</summary>
    public partial class OmniChannelBusiness
    {
        public CloudDataEntity PrepareData() { return new CloudDataEntity(); }
        public CloudDataEntity Sell() { return new CloudDataEntity(); }
        public CloudDataEntity Reject() { return new CloudDataEntity(); }
        public CloudDataEntity Esc() { return new CloudDataEntity(); }
        public CloudDataEntity ReRouteWhole() { return new CloudDataEntity(); }
        public CloudDataEntity ReRouteSell() { return new CloudDataEntity(); }
        public CloudDataEntity Route() { return new CloudDataEntity(); }
    }

    public enum EnumLogType2 { 删除, Sell, isChkSure, isSure, isChkSure_Cancel, isSure_Cancel, FormOper }

    public static partial class SysEnumerate
    {
        public enum FormState { VOID }
        public enum FormType { 超市销售, 收银结算 }
        public enum Enum_by_depot { 一制定 }
        public enum Enum_by_range_index { 二全部, 一指定, 排除, 范围 }
        public enum Enum_ticket_val { 打折 }
        public enum Enum_ticket_usetype { 仅限会员, 拉新发放 }
        public enum Enum_min_spsums_type { 未称会员价格 }
    }
}

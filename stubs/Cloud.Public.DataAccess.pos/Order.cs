// Plain stand-ins for the outside framework's point-of-sale data (Cloud.Public.DataAccess.pos):
// a member's birthday offers, the framework's own order editing, and state/kind constants.
// The framework's logic changes nothing here and answers a neutral value (no birthday offer,
// an empty row). The enums and constants are plain declarations.
using Cloud.Public;

namespace Cloud.Public.DataAccess.pos
{
    public enum Enumstatus { Enabled, Stop, Invalid, LoseEfficacy }

    public enum EnumMallCardDiscountType { AllStyle, StyleTypeStyle, AssignStyle }

    public enum EnumProdInventortyType { 预售 }

    public static partial class enum_vipTicket_usetype
    {
        public const int 限会员使用 = 1, 会员限制发券 = 2;
    }

    public static partial class enum_vipTicket_ticktype
    {
        public const int 折扣券 = 1;
    }

    public static partial class enum_vip_jfchange_d_type
    {
        public const int 预售 = 1;
    }

    public partial class DAVipBirthday
    {
        public bool ChkeckBirthdayByNumBer(DbFactory db, string vipuser_id) { return false; }
        public bool ChkeckBirthdayByDay(DbFactory db, string vipuser_id) { return false; }
        public bool ChkeckBirthdayByWeek(DbFactory db, string vipuser_id) { return false; }
        public bool ChkeckBirthdayByMonth(DbFactory db, string vipuser_id) { return false; }
        public DbObject GetBirthdayByDay(DbFactory db, string vipuser_id) { return new DbObject(); }
        public DbObject GetBirthdayByWeek(DbFactory db, string vipuser_id) { return new DbObject(); }
        public DbObject GetBirthdayByMonth(DbFactory db, string vipuser_id) { return new DbObject(); }
    }

    public partial class BLOrderDomain
    {
        public BLOrderDomain(CloudParamEntity p) { }
        public void Edit(DbBase db, object order, string id) { }
        public void DelSub(DbBase db, string id) { }
    }
}

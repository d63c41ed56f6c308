// Stand-ins for outside framework types (Cloud.Public.Entity) that the WeiXin handlers (orders,
// WeChat account, printing, bills) use beyond the other files here. DAMain: the framework's base
// class of a data-access class (DAOrder derives from it; none of its members is called). The
// required-field check of a form (plain: passes) and the operation log with the bill's JSON (plain:
// records nothing). The message number of a bill-code check and the retail kinds: declarations.
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class DAMain
    {
    }

    public static partial class DictionaryType
    {
        public enum DicSysItemLen { code = 301 }
    }

    public static partial class enum_u_retail_d_type
    {
        public const int 零售退货 = 1, 微店开单 = 6;
        public const int r_Cash_Return_Sale = 1;
    }

    public partial class TableCheckEmpty
    {
        public void CheckEmpty(DbBase db, int formId, DbObject values) { }
    }

    public static partial class LogHelper2
    {
        public static void Add(string userName, int menuId, Cloud.DataService.BusinessLogic.EnumLogType2 type, string id, string code, string json) { }
    }
}

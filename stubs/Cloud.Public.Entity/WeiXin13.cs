// Stand-ins for small helpers of the outside framework (Cloud.Public.Entity), the members the
// WeiXin handlers call beyond the other files here: the required-field check of a form (plain:
// passes), the operation log with the bill's JSON (plain: records nothing) and a kind of retail
// bill (a plain declaration).
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class TableCheckEmpty
    {
        public void CheckEmpty(DbBase db, int formId, DbObject values) { }
    }

    public static partial class LogHelper2
    {
        public static void Add(string userName, int menuId, Cloud.DataService.BusinessLogic.EnumLogType2 type, string id, string code, string json) { }
    }

    public static partial class enum_u_retail_d_type
    {
        public const int r_Cash_Return_Sale = 1;
    }
}

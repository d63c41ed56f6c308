// Stand-ins for small helpers of the outside framework (Cloud.Public.Entity): the required-field
// check of a form (plain: passes), the system and operation logs (plain: record nothing), the
// approval request of a bill, a depot's parameters and the join of one column of rows into a text.
using System;
using System.Linq;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class TableCheckEmpty
    {
        public void CheckEmpty(DbBase db, int formId, DbObject values) { }
    }

    public static partial class LogHelper2
    {
        public static void AddSysLog(string title, string content, string ip, int level) { }
        public static void Add(string userName, int menuId, Cloud.DataService.BusinessLogic.EnumLogType2 type, string id, string code, string json) { }
    }

    /// <summary>The approval request of a bill, read from the request's values.</summary>
    public partial class FormChksureEntity
    {
        public FormChksureEntity(DbObject values)
        {
            id = values.GetString("id");
            states = (EnumFormSureType)values.GetInt32("states");
            date = values.GetDateTime("date");
            comment = values.GetString("comment");
            userid = values.GetString("userid");
            username = values.GetString("username");
        }

        public string id { get; set; }
        public EnumFormSureType states { get; set; }
        public DateTime date { get; set; }
        public string comment { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
    }

    /// <summary>A depot's own parameters (the JSON in b_depot.paramjson).</summary>
    public static partial class myHelper
    {
        public static DbObject GetDepotParams(DbBase db, string depot_id)
        {
            var row = db.QueryItem("SELECT paramjson FROM dbo.b_depot WHERE id = @depot_id", new { depot_id = depot_id });
            return JsonHelper.JsonToDbObject(row.GetString("paramjson"));
        }
    }

    /// <summary>Kinds of retail bill, plain declarations.</summary>
    public static partial class enum_u_retail_d_type
    {
        public const int r_Cash_Return_Sale = 1;
    }

    public static partial class sfStringHelper
    {
        /// <summary>The values of one column of the rows, joined with the separator.</summary>
        public static string GetArrayJoinStr(DbArray rows, string key, string separator)
        {
            return string.Join(separator, rows.Select(r => r.GetString(key)));
        }
    }
}

// Stand-ins for helpers of the outside framework (Cloud.Public.Entity) used by the Order parts:
// the system and depot parameters (the system parameters are the start's App.config setting
// "SystemParams"; a depot's own parameters are the framework's and come back empty), the system
// log (the framework's bookkeeping: nothing is written), the SMS helper (nothing is sent or
// logged), joining a column of rows, the parameter of a statement with one named value, a list
// of report fields, and retail kinds (plain constants).
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;
using Cloud.DataService.BusinessLogic;

namespace Cloud.Public.Entity
{
    public static partial class SystemParamsHelper
    {
        public static DbObject GetParams() { return JsonHelper.JsonToDbObject(ConfigHelper.GetValue("SystemParams", "{}")); }
        public static DbObject GetDepotParams(string depot_id) { return new DbObject(); }
    }


    public static partial class LogHelper2
    {
        public static void AddSysLog(string title, string id, string content, int level = 0) { }
        public static void Add(string userName, int menuId, EnumLogType2 type, object id, object code, object date, string json, string comment) { }
    }

    public static partial class sfStringHelper
    {
        /// <summary>The values of one column of the rows, joined with the separator.</summary>
        public static string GetArrayJoinStr(this DbArray rows, string key, string separator)
        {
            return string.Join(separator, rows.Select(r => r.GetString(key)));
        }
    }

    /// <summary>The parameters of a statement with one named value.</summary>
    public partial class DbParam : DbObject
    {
        public DbParam(string name, object value) : base(name, value) { }
    }

    public partial class CloudFieldList : List<CloudFieldEntity> { }

    public static partial class enum_u_retail_d_type
    {
        public const int 按原单退货 = 1, 销售换货 = 2;
    }


    public partial class SmsEntity
    {
        public string Vipcode { get; set; }
        public decimal Sums { get; set; }
        public decimal LastSums { get; set; }
    }
}

// Stand-ins for the outside framework's report and helper types (Cloud.Public.Entity) that the
// Quota parts call: the register of a user-defined (cross-tab) report, a plain declaration
// serialized for the front end's report engine; the operation log (a plain stand-in that records
// nothing); the retail bill kinds; and joining one field of rows into a list.
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;
using Cloud.DataService.BusinessLogic;

namespace Cloud.Public.Entity
{
    public enum EnumDefineReport { mdbypxys, Sub_Cross, 不可设定显示列, cross, 按表ID30定制报表 }

    public partial class DefineReportRegister
    {
        public DefineReportRegister()
        {
            GroupFields = new List<CustomReportFields>();
            CrossFields = new List<CustomReportFields>();
            SummanyFields = new List<CustomReportFields>();
        }

        public bool bycross { get; set; }
        public EnumDefineReport report_type { get; set; }
        public string report_query { get; set; }
        public string CustomOrderFields { get; set; }
        public List<CustomReportFields> GroupFields { get; private set; }
        public List<CustomReportFields> CrossFields { get; private set; }
        public List<CustomReportFields> SummanyFields { get; private set; }

        public void AddGroupFields(IEnumerable<CustomReportFields> fields) { GroupFields.AddRange(fields); }
        public void AddCrossFields(IEnumerable<CustomReportFields> fields) { CrossFields.AddRange(fields); }
        public void AddSummanyFields(IEnumerable<CustomReportFields> fields) { SummanyFields.AddRange(fields); }
    }

    public partial class CustomReportFields
    {
        public CustomReportFields(string field, string title, int width) : this(field, title, width, EnumFieldSummany.不合计) { }

        public CustomReportFields(string field, string title, int width, EnumFieldSummany summany)
            : this(0, 0, field, title, width, summany, "", false, false, false, false, "", "", 0) { }

        public CustomReportFields(int id, int parentId, string field, string title, int width, EnumFieldSummany summany,
            string orderField, bool flag1, bool flag2, bool flag3)
            : this(id, parentId, field, title, width, summany, orderField, flag1, flag2, flag3, false, "", "", 0) { }

        public CustomReportFields(int id, int parentId, string field, string title, int width, EnumFieldSummany summany,
            string orderField, bool flag1, bool flag2, bool flag3, bool flag4)
            : this(id, parentId, field, title, width, summany, orderField, flag1, flag2, flag3, flag4, "", "", 0) { }

        public CustomReportFields(int id, int parentId, string field, string title, int width, EnumFieldSummany summany,
            string orderField, bool flag1, bool flag2, bool flag3, string format, string expression)
            : this(id, parentId, field, title, width, summany, orderField, flag1, flag2, flag3, false, format, expression, 0) { }

        public CustomReportFields(int id, int parentId, string field, string title, int width, EnumFieldSummany summany,
            string orderField, bool flag1, bool flag2, bool flag3, bool flag4, string format, string expression)
            : this(id, parentId, field, title, width, summany, orderField, flag1, flag2, flag3, flag4, format, expression, 0) { }
    }

    /// <summary>Plain stand-in for the framework's operation log: records nothing.</summary>
    public static partial class LogHelper2
    {
        public static void Add(string userName, int menuId, EnumLogType2 type, string id, string code, DateTime date) { }
    }

    /// <summary>Kinds of retail bill; the number is a plain declaration.</summary>
    public static partial class enum_u_retail_d_type
    {
        public const int f_WEB = 9;
    }

}

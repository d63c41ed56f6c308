// Stand-ins for small helpers of the outside framework (Cloud.Public.Entity): the required-field
// check of a form (plain: passes), the system log (plain: records nothing) and the join of one
// column of rows into a text.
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

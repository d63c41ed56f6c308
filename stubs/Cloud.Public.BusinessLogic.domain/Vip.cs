// Plain stand-ins for the outside framework's own business domain (Cloud.Public.BusinessLogic.domain)
// that the member handlers call: refreshing bills' summary totals and the key-list table type.
// The refreshes belong to the framework; these calls change nothing.
using System.Data;
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.domain
{
    public partial class BLRefreshSummary
    {
        public void RefreshTicket(DbBase db, string id) { }
        public void RefreshRetail(DbBase db, string id) { }
    }

    /// <summary>A one-column table of keys, handed to SQL as a table-valued parameter.</summary>
    public static partial class sfDataTableHelper
    {
        public static DataTable CreateTypeKeylistTable()
        {
            var table = new DataTable();
            table.Columns.Add("id", typeof(string));
            return table;
        }

        public static void AddTypeKeylistRow(DataTable table, string key) { table.Rows.Add(key); }
    }
}

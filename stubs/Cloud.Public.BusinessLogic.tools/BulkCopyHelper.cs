// Stand-in for the outside framework's BulkCopyHelper (Cloud.Public.BusinessLogic.tools): copies
// the rows of a DataTable into a new table on the base database and returns its name, for the
// caller's SQL to read (every column as text; GetTMPtableMax for long values).
using System;
using System.Data;
using System.Linq;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.tools
{
    public partial class BulkCopyHelper
    {
        public string GetTMPtable(DataTable table, BaseBusiness self) { return Copy(table, self, "nvarchar(500)"); }

        public string GetTMPtableMax(DataTable table, BaseBusiness self) { return Copy(table, self, "nvarchar(max)"); }

        static string Copy(DataTable table, BaseBusiness self, string columnType)
        {
            string name = "tmp_" + Guid.NewGuid().ToString("N");
            var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            using (var db = self.GetDbBase())
            {
                db.Execute("create table " + name + " (" + string.Join(", ", columns.Select(c => "[" + c + "] " + columnType)) + ")");
                foreach (DataRow row in table.Rows)
                {
                    var values = new DbObject();
                    foreach (var c in columns) values[c] = row[c] is DBNull ? null : Convert.ToString(row[c], System.Globalization.CultureInfo.InvariantCulture);
                    db.Insert(name, values);
                }
            }
            return name;
        }
    }
}

// Stand-in for the outside framework's BulkCopyHelper (Cloud.Public.BusinessLogic.tools): copies
// the rows of a DataTable into a new table of the temp database (DbTemp), one column a column of
// the DataTable, and returns the table's full name, which the caller's SQL reads from
// (GetTMPtableMax: the same, for long values).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.tools
{
    public partial class BulkCopyHelper
    {
        public string GetTMPtable(DataTable table, BaseBusiness self)
        {
            using (var db = new DbTemp())
            {
                string name = db.Database + ".dbo.tmp_" + Guid.NewGuid().ToString("N").Substring(0, 16);
                var columns = table == null ? new List<DataColumn>() : table.Columns.Cast<DataColumn>().ToList();
                var defs = columns.Select(c => "[" + c.ColumnName + "] " + SqlType(c.DataType)).ToList();
                if (defs.Count == 0) defs.Add("[row_id] int");
                db.Execute("create table " + name + " (" + string.Join(", ", defs) + ")");
                if (table != null)
                    foreach (DataRow row in table.Rows)
                    {
                        var values = new DbObject();
                        foreach (var c in columns) values[c.ColumnName] = row[c] is DBNull ? null : row[c];
                        db.Insert(name, values);
                    }
                return name;
            }
        }

        public string GetTMPtableMax(DataTable table, BaseBusiness self) { return GetTMPtable(table, self); }

        static string SqlType(Type t)
        {
            if (t == typeof(int) || t == typeof(long) || t == typeof(short)) return "bigint";
            if (t == typeof(decimal) || t == typeof(double) || t == typeof(float)) return "decimal(18,4)";
            if (t == typeof(bool)) return "bit";
            if (t == typeof(DateTime)) return "datetime";
            return "nvarchar(max)";
        }
    }
}

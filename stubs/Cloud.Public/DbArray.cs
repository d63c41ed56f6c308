// Stand-in for the outside framework's DbArray (Cloud.Public): a list of rows (DbObject).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Linq;

namespace Cloud.Public
{
    public partial class DbArray : List<DbObject>
    {
        public DbArray() { }
        public DbArray(IEnumerable<DbObject> rows) : base(rows) { }
        public DbArray(DbObject[] rows) : base(rows) { }

        public bool IsEmpty() { return Count == 0; }

        public string ModelToJson() { return JsonHelper.ModelToJson(this); }
        public string AsJson() { return JsonHelper.ModelToJson(this); }
        public string ToJson() { return JsonHelper.ModelToJson(this); }

        /// <summary>The values of one column, as T (a missing string value as "").</summary>
        public T[] AsArray<T>(string key)
        {
            return this.Select(r => (T)Convert.ChangeType(r.GetValue(key) ?? (typeof(T) == typeof(string) ? (object)"" : default(T)), typeof(T), CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>A one-column table of the values of a key, for a table-valued parameter.</summary>
        public DataTable AsTableForKey(string key, string column)
        {
            var table = new DataTable();
            table.Columns.Add(string.IsNullOrEmpty(column) ? key : column, typeof(string));
            foreach (var row in this) table.Rows.Add(row.GetString(key));
            return table;
        }
    }
}

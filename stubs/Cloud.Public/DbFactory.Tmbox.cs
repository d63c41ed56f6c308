// Stand-in for the outside framework's DbFactory (Cloud.Public), the part the Tmbox data access
// uses: statements whose parameters come as an array of objects (new object[] { new { id } }).
// The named values of all the objects are bound together, a later object's value winning.
using System.Data;

namespace Cloud.Public
{
    public partial class DbFactory
    {
        public int Execute(string sql, object[] param) { return Execute(sql, Merge(param)); }

        public DbArray Query(string sql, object[] param) { return Query(sql, Merge(param)); }

        public DbObject QueryItem(string sql, object[] param) { return QueryItem(sql, Merge(param)); }

        public DataTable QueryTable(string sql, object[] param) { return QueryTable(sql, Merge(param)); }

        static DbObject Merge(object[] param)
        {
            var all = new DbObject();
            if (param != null)
                foreach (var p in param)
                    foreach (var kv in Parameters(p)) all[kv.Key] = kv.Value;
            return all;
        }
    }
}

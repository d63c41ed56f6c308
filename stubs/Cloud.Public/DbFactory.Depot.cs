// Stand-in for the outside framework's database access (Cloud.Public), more members: a
// statement run once for each parameter object of a list (the values of each bound in turn).
namespace Cloud.Public
{
    public partial class DbFactory
    {
        public int Execute(string sql, object[] items)
        {
            if (items == null) return Execute(sql, (object)null);
            int rows = 0;
            foreach (var item in items) rows += Execute(sql, item);
            return rows;
        }
    }
}

// Stand-in for the outside framework's database access (Cloud.Public), continued: Single with the
// SQL alone (no parameters), answering the first row of the query as the two-argument form does.
namespace Cloud.Public
{
    public partial class DbFactory
    {
        public DbObject Single(string sql) { return Single(sql, null); }
    }
}

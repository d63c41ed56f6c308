// Stand-in for the outside framework's DbTable (Cloud.Public.Entity): the rows of a query as a
// table; a DataTable (what DbFactory.QueryTable answers) converts to it.
using System.Data;

namespace Cloud.Public.Entity
{
    public partial class DbTable
    {
        public DbTable(DataTable table) { Table = table ?? new DataTable(); }
        public DataTable Table { get; private set; }
        public DataRowCollection Rows { get { return Table.Rows; } }
        public static implicit operator DbTable(DataTable table) { return new DbTable(table); }
    }
}

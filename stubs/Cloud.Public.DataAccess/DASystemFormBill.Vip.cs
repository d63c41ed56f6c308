// Stand-in for the outside framework's bill-number maker DASystemFormBill
// (Cloud.Public.DataAccess.system), the member the member (Vip) handlers call beyond
// DASystemFormBill.cs: the code of a row of a project table (the table's name is its kind),
// after a given prefix.
using System;
using Cloud.Public;

namespace Cloud.Public.DataAccess.system
{
    public partial class DASystemFormBill
    {
        public string GetCode(DbFactory db, string table, string userId, string prefix)
        {
            return prefix + GetIDByDate(db, table, DateTime.Now, userId, "");
        }
    }
}

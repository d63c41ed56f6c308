// Stand-in for the outside framework's bill-number maker (DASystemFormBill): the code of a new row
// of a table, the prefix before the day and the day's next number, counted like the bill codes.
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

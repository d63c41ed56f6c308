// Stand-in for the outside framework's bill-number maker DASystemFormBill
// (Cloud.Public.DataAccess.system), the member the Finance parts call: the code of a new bill of
// a table, counted as GetID counts a kind of bill (the day and its next number).
using System;
using Cloud.Public;

namespace Cloud.Public.DataAccess.system
{
    public partial class DASystemFormBill
    {
        public string GetCode(DbFactory db, string table, string userId)
        {
            return GetIDByDate(db, table, DateTime.Now, userId, "");
        }
    }
}

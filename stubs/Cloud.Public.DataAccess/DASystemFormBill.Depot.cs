// Stand-in for the outside framework's bill-number maker DASystemFormBill
// (Cloud.Public.DataAccess.system), more members: the code of a bill dated on a given day
// (yyyyMMdd), and the code of a row of a project table (the table's name is its kind).
using System;
using System.Globalization;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public partial class DASystemFormBill
    {
        public string GetIDByCrDate(DbFactory db, EnumFormType type, string crDate, string userId, string billId)
        {
            return GetIDByDate(db, type.ToString(), DateTime.ParseExact(crDate, "yyyyMMdd", CultureInfo.InvariantCulture), userId, billId);
        }

        public string GetCode(DbFactory db, string table, string userId)
        {
            return GetIDByDate(db, table, DateTime.Now, userId, "");
        }
    }
}

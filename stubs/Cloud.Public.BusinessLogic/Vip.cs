// Plain stand-ins for the outside framework's retail-bill service and bill-number helper
// (Cloud.Public.BusinessLogic, .system) that the member handlers call. Posting retail bills belongs
// to the framework: these calls change nothing; a temporary bill number is the prefix and a time.
using System;
using Cloud.Public;

namespace Cloud.Public.BusinessLogic
{
    public partial class DSRetail
    {
        public void AddRetail(DbBase db, object bill) { }
        public void AddSub(DbBase db, string id, string clothingId, int nums, decimal price, string comment) { }
        public void AddSkfs(DbBase db, string id, string name, decimal sums, decimal centum, string comment) { }
        public DbArray CheckStoreSure(DbBase db, string id) { return new DbArray(); }
        public void ChkAndSure(DbBase db, string id, DateTime date, string comment) { }
    }
}

namespace Cloud.Public.BusinessLogic.system
{
    public partial class BLSystemFormBill
    {
        public string GetTempCode(DbFactory db, string prefix, string table, string userId) { return prefix + DateTime.Now.ToString("yyMMddHHmmssfff"); }
    }
}

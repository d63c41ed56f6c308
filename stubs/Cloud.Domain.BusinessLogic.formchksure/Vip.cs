// Plain stand-ins for the outside framework's approval steps of member bills
// (Cloud.Domain.BusinessLogic.formchksure): check, uncheck, post and unpost of a stored-value bill
// or plan. That logic belongs to the framework; these calls change nothing.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic.formchksure
{
    public partial class BLFormChksureVipBalanceRecord
    {
        public BLFormChksureVipBalanceRecord(FormChksureEntity entity) { }
        public void Chksure(DbBase db) { }
        public void UnChksure(DbBase db) { }
        public void Sure(DbBase db) { }
    }

    public partial class BLFormChksureVipBalance
    {
        public BLFormChksureVipBalance(FormChksureEntity entity) { }
        public void Chksure(DbBase db) { }
        public void UnChksure(DbBase db) { }
        public void Sure(DbBase db) { }
        public void Unsure(DbBase db) { }
    }
}

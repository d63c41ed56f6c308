// Plain stand-ins for the outside framework's member and coupon services
// (Cloud.DataService.BusinessLogic): points and coupons booked to a member, coupon batches.
// That logic belongs to the framework; these calls change nothing and answer empty values.
using System;
using System.Data;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSVipUser
    {
        public void SetCentumExGoods(DbBase db, string vipuserId, decimal centum, string title, string comment, string billId) { }
        public void SetCentumBatch(DbBase db, DbArray rows, string title, string comment, string billId) { }
        public DbObject SetTicket(DbBase db, string vipuserId, string ticketId) { return new DbObject(); }
        public DbObject SetTicketbyfold(DbBase db, string vipuserId, string ticketId, int count) { return new DbObject(); }
        public void Upgrade(DbBase db, string vipuserId, string viptypeId) { }
    }

    public partial class DSTicket
    {
        public DbObject BatchAdd(DbBase db, string code, DataTable codes, int use) { return new DbObject(); }
        public bool Exists(DbBase db, string code) { return false; }
        public void AddSub(DbBase db, string code, string ticketCode, string serial, int use) { }
    }
}

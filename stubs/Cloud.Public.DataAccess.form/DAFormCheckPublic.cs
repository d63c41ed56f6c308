// Stand-in for the outside framework's DAFormCheckPublic (Cloud.Public.DataAccess.form): reads
// the head row of a bill by id from its table, and raises a message when there is none.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.form
{
    public partial class DAFormCheckPublic
    {
        public DbObject GetBillInfo(DbFactory db, string table, string id)
        {
            DbObject bill = db.QueryItem("select * from " + table + " where id = @id", new { id = id });
            if (bill.IsEmpty()) throw new ResultException("单据不存在！");
            return bill;
        }
    }
}

// Stand-ins for the outside framework's approval and posting of sales, move and return bills
// (Cloud.DataService.BusinessLogic), the members the WeiXin handlers call beyond the other files
// here: the framework's own business logic. Plain stand-ins: they change nothing; the checks pass.
using System;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSSell
    {
        public void Check(DbBase db, EnumFormSureType type, string id, DateTime date, bool check) { }
    }

    public partial class DSMove
    {
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id) { }
        /// <summary>The borrow lines a received move returns (the stand-in: none).</summary>
        public DataTable Getborrow_return(DbBase db, string move_id, string online_id) { return new DataTable(); }
        public void UpdateTmid(DbBase db, string move_id, string online_id) { }
    }

    public partial class DSMsell
    {
        public void UnSure(DbBase db, string id) { }
    }

    public partial class DSOutindentChk
    {
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
    }

    public partial class DSOutindentSet
    {
        public DSOutindentSet(CloudParamEntity p) { }
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id) { }
        public void IntoOutindent(DbBase db, string id) { }
        public void OutIndentSetOvSure(DbBase db, string id) { }
    }
}

// Stand-ins for the outside framework's approval and posting of sales, quota, move, stock-take and
// return bills
// (Cloud.DataService.BusinessLogic): the framework's own business logic. Plain stand-ins: they
// change nothing; the checks pass.
using System;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSFormPublic
    {
        public bool CheckDepotForStore(DbBase db, string depot_id) { return true; }
    }

    public partial class DSSellJh
    {
        public DSSellJh(CloudParamEntity p) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment) { }
    }

    public partial class DSMove
    {
        public DSMove(CloudParamEntity p) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment) { }
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id) { }
        /// <summary>The borrow lines a received move returns (the stand-in: none).</summary>
        public DataTable Getborrow_return(DbBase db, string move_id, string online_id) { return new DataTable(); }
        public void UpdateTmid(DbBase db, string move_id, string online_id) { }
    }

    public partial class DSInventory
    {
        public DSInventory(CloudParamEntity p) { }
        public void Chksure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id) { }
    }

    public partial class DSOutindentChk
    {
        public DSOutindentChk(CloudParamEntity p) { }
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

    public partial class DSMsell
    {
        public DSMsell(CloudParamEntity p) { }
        public void ChkSure(DbBase db, string id, DateTime date, string comment) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnSure(DbBase db, string id) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment) { }
    }

    public partial class DSMovePlan
    {
        public DSMovePlan(CloudParamEntity p) { }
        public void OvSureMove(DbBase db, string id) { }
    }

    public partial class DSVipUser
    {
        public DSVipUser(CloudParamEntity p) { }
        public void SetCentum(DbBase db, string vipuser_id, decimal centum, string kind, string title, string comment) { }
    }

    /// <summary>Kinds of entry of the operation log, a plain declaration.</summary>
    public enum EnumLogType2
    {
        isChkSure, isSure, isChkSure_Cancel, isSure_Cancel
    }

    public partial class DSSell
    {
        public DSSell(CloudParamEntity p) { }
        public void ChkSure(DbBase db, string id, DateTime date, string comment, bool check) { }
        public void Sure(DbBase db, string id, DateTime date, string comment) { }
        public void UnChksure(DbBase db, string id) { }
        public void Unsure(DbBase db, string id, bool check) { }
        public void SellToCert_djkj(DbBase db, string id, int direction) { }
        public void SellOvsureQuota(DbBase db, string id) { }
        public void GetSure(DbBase db, string id, DateTime date, string comment, bool single) { }
        public void Check(DbBase db, EnumFormSureType type, string id, DateTime date, bool check) { }
    }

    public partial class DSQuota
    {
        public DSQuota(CloudParamEntity p) { }
        public void OvSure(DbBase db, string id) { }
    }
}

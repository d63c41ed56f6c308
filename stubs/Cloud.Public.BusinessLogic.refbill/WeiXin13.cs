// Stand-in for the outside framework's bill references (Cloud.Public.BusinessLogic.refbill): the
// framework writes which bill a new bill was made from. Plain stand-in: it changes nothing. With
// the states of a return application, a plain declaration.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.refbill
{
    public partial class BLFromRefPubilc
    {
        public void IndepotRefIndepotPlan(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
        public void IndentplanRefMake(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
        public void OutIndentSqRefOutIndentChk(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
        public void OutIndentChkRefOutIndentSet(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
    }

    /// <summary>The states of a return application, as the handlers pass them (0 draft, 1 approve,
    /// 2 post, 3 cancel the approval, 4 cancel the posting).</summary>
    public enum FormChksureType
    {
        isdrft = 0, ischksure = 1, issure = 2, ischksure_cancel = 3, issure_cancel = 4
    }
}

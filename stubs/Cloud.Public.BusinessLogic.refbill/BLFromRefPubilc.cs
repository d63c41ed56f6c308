// Plain stand-in for the outside framework's BLFromRefPubilc (Cloud.Public.BusinessLogic.refbill):
// writes which bill a new bill was made from (a move or cross-region move from a move plan, a
// goods-in from its plan, ...). The framework's own logic: changes nothing.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.refbill
{
    public partial class BLFromRefPubilc
    {
        public void MoveRefMovePlan(DbBase db, string newId, string planId, BaseBusiness self) { }
        public void MoveSellRefMovePlan(DbBase db, string newId, string planId, BaseBusiness self) { }
        public void IndepotRefIndepotPlan(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
        public void IndentplanRefMake(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
        public void OutIndentSqRefOutIndentChk(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
        public void OutIndentChkRefOutIndentSet(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
    }
}

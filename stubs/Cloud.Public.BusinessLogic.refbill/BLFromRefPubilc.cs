// Plain stand-in for the outside framework's BLFromRefPubilc (Cloud.Public.BusinessLogic.refbill):
// makes a move or cross-region move bill from a move plan. The framework's own logic: changes nothing.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.refbill
{
    public partial class BLFromRefPubilc
    {
        public void MoveRefMovePlan(DbBase db, string newId, string planId, BaseBusiness self) { }
        public void MoveSellRefMovePlan(DbBase db, string newId, string planId, BaseBusiness self) { }
    }
}

// Stand-in for the outside framework's bill references (Cloud.Public.BusinessLogic.refbill): the
// framework writes which bill a new bill was made from. Plain stand-in: it changes nothing.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.refbill
{
    public partial class BLFromRefPubilc
    {
        public void IndepotRefIndepotPlan(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
        public void IndentplanRefMake(DbBase db, string bill_id, string ref_id, BaseBusiness self) { }
    }
}

// Stand-ins for the outside framework's form checks (Cloud.Public.BusinessLogic.form): the lock
// check of a bill (plain: passes) and the states of a stock-take, a plain declaration.
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.form
{
    public partial class BLFormCheckPublic
    {
        public BLFormCheckPublic(CloudParamEntity p) { }
        public void CheckBillStates(DbBase db, string id) { }
    }

    public enum EnumStates
    {
        init = 0, Chksure = 1, Sure = 2, UnChksure = 3, Unsure = 4
    }
}

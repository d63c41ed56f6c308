// Stand-in for the outside framework's approval of a requisition (Cloud.Domain.BusinessLogic.
// formchksure): withdrawing an approval or a posting. A plain stand-in that changes nothing.
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic.formchksure
{
    public partial class BLFormChksureIndent
    {
        public void UnChksure(DbBase db) { }
        public void Unsure(DbBase db) { }
    }
}

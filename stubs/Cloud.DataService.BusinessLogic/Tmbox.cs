// Plain stand-in for the outside framework's bill checks (Cloud.DataService.BusinessLogic) that
// the Tmbox handlers call: whether a depot may send goods (is not a store). That logic belongs to
// the framework; here every depot passes.
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    public partial class DSFormPublic
    {
    }
}

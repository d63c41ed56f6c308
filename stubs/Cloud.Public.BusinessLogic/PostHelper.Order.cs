// More of the stand-in for the outside framework's PostHelper (see PostHelper.cs): a call with
// data and values, run as the helper's Params say (synchronous unless AsyncEnabled).
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.tools
{
    public partial class PostHelper
    {
        public CloudDataEntity Invoke(BaseBusiness self, string api, DbArray data, DbObject info)
        {
            return Invoke(self, api, data, info, Params.AsyncEnabled);
        }
    }
}

// Stand-in for the outside framework's calls to other APIs (Cloud.Public.BusinessLogic.tools), the
// forms the Quota parts call beside the others: a call with the default (synchronous) mode, and the
// text of a call with its data's type named.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.tools
{
    public partial class PostHelper
    {
        public static CloudDataEntity2 post(BaseBusiness self, string json) { return post(self, json, false); }

        public static string GetJsonParamStr<T>(BaseBusiness self, string api, T data, DbArray items) where T : DbObject
        {
            return GetJsonParamStr(self, api, (DbObject)data, items);
        }
    }
}

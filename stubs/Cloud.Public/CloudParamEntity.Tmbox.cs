// Stand-in for the outside framework's CloudParamEntity (Cloud.Public), the part the Tmbox
// handlers use: a request parameter read by name with an indexer (p["id"]), the same as Get.
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public partial class CloudParamEntity
    {
    }
}

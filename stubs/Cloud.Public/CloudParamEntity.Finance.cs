// Stand-in for the outside framework's request parameters (Cloud.Public), the member the Finance
// parts call: a parameter by name, as Get(name).
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public partial class CloudParamEntity
    {
        public CloudParameter this[string name] { get { return Get(name); } }
    }
}

// Stand-in for the outside framework's CloudParamEntity (Cloud.Public), the member the member
// (Vip) handlers call beyond CloudParamEntity.cs: a parameter by name, as an indexer.
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public partial class CloudParamEntity
    {
        public CloudParameter this[string name] { get { return Get(name); } }
    }
}

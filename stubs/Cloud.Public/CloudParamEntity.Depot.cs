// Stand-in for the outside framework's request parameters (Cloud.Public), more members: a
// parameter by name that can be set in place (one not given is added).
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public partial class CloudParamEntity
    {
        public CloudParameter this[string name]
        {
            get
            {
                var item = Get(name);
                if (!Items.Contains(item)) Items.Add(item);
                return item;
            }
        }
    }
}

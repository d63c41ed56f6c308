// Stand-in for the outside framework's request parameters (Cloud.Public), more members: a
// parameter by name that can be set in place (one not given is added).
using System;
using System.Linq;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public partial class CloudParamEntity
    {
        public CloudParameter this[string name]
        {
            get
            {
                var item = Items.FirstOrDefault(t => string.Equals(t.Key, name, StringComparison.OrdinalIgnoreCase));
                if (item == null) Items.Add(item = new CloudParameter(name, ""));
                return item;
            }
        }
    }
}

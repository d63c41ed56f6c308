// Stand-in for the outside framework's CloudParameter (Cloud.Public.Entity), more members: the
// value of one request parameter read as a bool or a date.
using System;

namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
        public bool AsBoolean { get { return ToBool(); } }
        public DateTime AsDateTime { get { return ToDateTime(); } }
    }
}

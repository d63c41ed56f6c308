// More of the stand-in for the outside framework's CloudParameter (see Entities.cs): the value
// as a date, a switch and a list of rows (JSON text).
using System;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
        public DbArray AsDbArray { get { return JsonHelper.JsonToDbArray(Value); } }
    }
}

// Stand-in for the outside framework's request parameter (Cloud.Public.Entity), the member the
// Quota parts call beside the others: the value read as a date, a yes/no and a JSON object.
using System;

namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
        public Cloud.Public.DbObject AsDbObject { get { return Cloud.Public.JsonHelper.JsonToDbObject(Value); } }
    }
}

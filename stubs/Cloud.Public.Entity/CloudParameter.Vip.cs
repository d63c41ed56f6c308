// Stand-in for the outside framework's CloudParameter (Cloud.Public.Entity), the members the member
// (Vip) handlers call beyond Entities.cs: the value as a long, a boolean and a float.
namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
        public long AsInt64 { get { return (long)System.Math.Truncate(ToDecimal()); } }
        public float AsFloat { get { return (float)ToDecimal(); } }
    }
}

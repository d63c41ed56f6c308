// Stand-in for the outside framework's request parameter (Cloud.Public.Entity), the member the
// Finance parts call: its value as a float (0 when it is not a number).
namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
        public float ToFloat() { return (float)ToDecimal(); }
    }
}

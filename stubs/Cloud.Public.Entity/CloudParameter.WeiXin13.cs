// Stand-in for the outside framework's request parameter (Cloud.Public.Entity.CloudParameter): the
// parameter taken as its text where the code wants a string.
namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
        public static implicit operator string(CloudParameter p) { return p == null ? null : p.Value; }
    }
}

// Stand-in for the outside framework's CloudParameter (Cloud.Public.Entity), the members the WeiXin
// handlers call beyond Entities.cs: one request parameter made from a key, a value and a type,
// without a title, and the parameter taken as its text where the code wants a string.
namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
        public CloudParameter(string key, string value, string type) : this(key, value, type, "") { }
        public static implicit operator string(CloudParameter p) { return p == null ? null : p.Value; }
    }
}

// Stand-in for the outside framework's CloudParameter (Cloud.Public.Entity): one request parameter
// made from a key, a value and a type, without a title.
namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
        public CloudParameter(string key, string value, string type) : this(key, value, type, "") { }
    }
}

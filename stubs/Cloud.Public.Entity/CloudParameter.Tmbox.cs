// Stand-in for the outside framework's CloudParameter (Cloud.Public.Entity), the part the Tmbox
// handlers use: the parameter's value read as a bool ("true"/"1" true, anything else false).
namespace Cloud.Public.Entity
{
    public partial class CloudParameter
    {
    }
}

// Stand-in for the outside framework's request parameters (Cloud.Public), the member the Quota parts
// call beside the others: the request's tag number (parameter "tag") and a parameter by name.
namespace Cloud.Public
{
    public partial class CloudParamEntity
    {
        public int Tag { get { return Get("tag").ToInt32(); } }
    }
}

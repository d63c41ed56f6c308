// Stand-ins for outside framework types (Cloud.Public.Entity) that the WeiXin orders, WeChat account
// and printing code (issue 11) uses beyond the other files here. DAMain: the framework's base class
// of a data-access class (DAOrder derives from it); the code calls none of its members.
namespace Cloud.Public.Entity
{
    public partial class DAMain
    {
    }
}

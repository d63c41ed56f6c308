// Stand-in for the outside framework's PageEvent (Cloud.Public.Entity): the hooks a paging query
// over a temporary table may run; the code passes an empty one, so it carries nothing here.
namespace Cloud.Public.Entity
{
    public partial class PageEvent
    {
    }
}

// Stand-in for the outside framework's SqlBuilderEntity (Cloud.Public.Entity), the member the
// Quota parts call beside the others: the batch run as a query with no parameters of its own.
namespace Cloud.Public.Entity
{
    public partial class SqlBuilderEntity
    {
        public Cloud.Public.DbArray Query() { return Query(null); }
    }
}

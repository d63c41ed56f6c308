// Stand-in for the outside framework's bill-check data access (Cloud.Domain.DataAccess.business);
// the code makes one and calls nothing on it.
namespace Cloud.Domain.DataAccess.business
{
    public partial class DAFormCheckCommon
    {
    }
}

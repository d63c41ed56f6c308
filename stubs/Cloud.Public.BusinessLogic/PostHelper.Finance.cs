// Stand-in for the outside framework's PostHelper (Cloud.Public.BusinessLogic.tools), the member
// the Finance parts call: sets the data (JSON text) of the call to make.
namespace Cloud.Public.BusinessLogic.tools
{
    public partial class PostHelper
    {
        public void AddData(string json) { items.Data = json; }
    }
}

// Stand-ins for the outside framework's system helpers (Cloud.Public.DataAccess.system) that the
// Quota parts call: the link of a bill number to its source bill (plain: changes nothing).
namespace Cloud.Public.DataAccess.system
{
    public partial class DASystemFormBill
    {
        public void UpdateCzcode(string id, string cz_id) { }
    }
}

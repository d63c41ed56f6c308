// Stand-ins for the outside framework's system helpers (Cloud.Public.DataAccess.system) that the
// Quota parts call: the lock on a bill being processed (plain: never locked, nothing kept) and the
// link of a bill number to its source bill (plain: changes nothing).
namespace Cloud.Public.DataAccess.system
{
    public static partial class RdsCheckHelper
    {
        public static bool ExistsLockValue(string key) { return false; }
        public static void LockValue(string key, string value) { }
    }

    public partial class DASystemFormBill
    {
        public void UpdateCzcode(string id, string cz_id) { }
    }
}

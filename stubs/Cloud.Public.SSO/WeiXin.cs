// Stand-ins for the outside framework's sign-in helpers (Cloud.Public.SSO) that the WeiXin user
// handlers call: how long a cached value stays in Redis (in seconds, the unit RedisHelper.Set
// takes) and the trade-specific rules applied after sign-in (a plain stand-in that changes nothing).
using Cloud.Public;

namespace Cloud.Public.SSO
{
    public static partial class ValidHours
    {
        public const int Hours_16 = 16 * 3600;
        public const int Hours_48 = 48 * 3600;
        public const int Hours_1year = 365 * 24 * 3600;
    }

    public partial class ClothingHelper
    {
        public void ApplyRule(DbBase db) { }
    }
}

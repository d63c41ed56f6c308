// Stand-in for the outside framework's RdsCheckHelper (Cloud.Public.DataAccess.system): the lock
// on a job or bill being processed, against running it twice at once, kept as a key on the local
// redis-server through RedisHelper. The callers never release it, so it lapses after 10 seconds
// (the wait the quota-to-sell job tells its user); ShowError raises the message that the job is
// already running.
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public static partial class RdsCheckHelper
    {
        public static bool ExistsLockValue(string key) { return new RedisHelper().ExistsKey(key); }
        public static void LockValue(string key, string value) { new RedisHelper().Set(key, value, 10); }
        public static void ShowError() { throw new ResultException("正在处理中，请稍后再试！"); }
    }
}

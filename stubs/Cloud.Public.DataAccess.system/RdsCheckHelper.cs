// Stand-in for the outside framework's RdsCheckHelper (Cloud.Public.DataAccess.system): a lock
// held in Redis (RedisHelper, the local redis-server) against running the same job twice at once.
// A lock lasts LockSeconds; ShowError raises the message that the job is already running.
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public static partial class RdsCheckHelper
    {
        public const int LockSeconds = 60;

        static string Key(string value) { return "rdscheck.lock." + value; }

        public static bool ExistsLockValue(string value)
        {
            using (var redis = new RedisHelper()) return redis.ExistsKey(Key(value));
        }

        public static void LockValue(string value, string content)
        {
            using (var redis = new RedisHelper()) redis.Set(Key(value), content ?? "", LockSeconds);
        }

        public static void ShowError() { throw new ResultException("正在处理中，请稍后再试！"); }
    }
}

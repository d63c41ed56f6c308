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



        public static void ShowError() { throw new ResultException("正在处理中，请稍后再试！"); }
    }
}

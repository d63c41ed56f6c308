// Plain stand-in for the outside framework's RdsCheckHelper (Cloud.Public.DataAccess.system): the
// lock on a job or bill being processed, against running it twice at once. Never locked, nothing
// kept; ShowError raises the message that the job is already running.
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public static partial class RdsCheckHelper
    {
        public static bool ExistsLockValue(string key) { return false; }
        public static void LockValue(string key, string value) { }
        public static void ShowError() { throw new ResultException("正在处理中，请稍后再试！"); }
    }
}

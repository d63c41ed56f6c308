// Stand-in for the outside framework's RedisHelper (Cloud.Public.Entity): a string value kept for
// the given seconds, on the local redis-server like the rest of the helper.
using System;

namespace Cloud.Public.Entity
{
    public partial class RedisHelper
    {
        public bool Set(string key, string value, int seconds) { return Db.StringSet(key, value, TimeSpan.FromSeconds(seconds)); }
    }
}

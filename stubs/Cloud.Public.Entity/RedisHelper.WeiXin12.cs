// Stand-in for the outside framework's RedisHelper (Cloud.Public.Entity): an object kept as JSON
// for the given seconds, on the local redis-server like the rest of the helper.
namespace Cloud.Public.Entity
{
    public partial class RedisHelper
    {
        public bool SetObject(string key, Cloud.Public.DbObject value, int seconds) { return Set<Cloud.Public.DbObject>(key, value, seconds); }
    }
}

// Stand-in for the outside framework's RedisHelper (Cloud.Public.Entity), the members the member
// (Vip) handlers call beyond RedisHelper.cs: removing a key, on the same local redis-server.
namespace Cloud.Public.Entity
{
    public partial class RedisHelper
    {
        public bool Remove(string key) { return Db.KeyDelete(key); }
    }
}

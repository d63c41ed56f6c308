// Stand-in for the outside framework's RedisHelper (Cloud.Public.Entity): string values in Redis,
// on the server of the start's setting Redis.Host (the local redis-server), through
// StackExchange.Redis. One connection is shared by all helpers; disposing a helper keeps it.
using System;
using StackExchange.Redis;

namespace Cloud.Public.Entity
{
    public partial class RedisHelper : IDisposable
    {
        static readonly Lazy<ConnectionMultiplexer> connection = new Lazy<ConnectionMultiplexer>(() =>
            ConnectionMultiplexer.Connect(Cloud.Public.ConfigHelper.GetValue("Redis.Host", "127.0.0.1:6379") + ",abortConnect=false"));

        IDatabase Db { get { return connection.Value.GetDatabase(); } }

        public bool ExistsKey(string key) { return Db.KeyExists(key); }

        public string GetString(string key) { return Db.StringGet(key); }

        public bool Set(string key, string value) { return Db.StringSet(key, value); }

        /// <summary>Stores a value (JSON unless text) under a key for the given seconds (0: no expiry).</summary>
        public bool Set<T>(string key, T value, int seconds)
        {
            string text = value is string ? (string)(object)value : Cloud.Public.JsonHelper.ModelToJson(value);
            return Db.StringSet(key, text, seconds > 0 ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null);
        }

        public bool SetObject(string key, Cloud.Public.DbObject value, int seconds) { return Set<Cloud.Public.DbObject>(key, value, seconds); }

        public void Dispose() { }
    }
}

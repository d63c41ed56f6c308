// Stand-in for the outside framework's RedisHelper (Cloud.Public.Entity): keys with a lifetime
// on the Redis server of the start's config (Redis.Host, this machine's redis-server), spoken to
// in Redis's own protocol (RESP) over one TCP connection per helper.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Cloud.Public.Entity
{
    public partial class RedisHelper : IDisposable
    {
        readonly TcpClient client;
        readonly Stream stream;

        public RedisHelper()
        {
            var host = Cloud.Public.ConfigHelper.GetValue("Redis.Host", "127.0.0.1:6379").Split(':');
            client = new TcpClient(host[0], host.Length > 1 ? int.Parse(host[1], CultureInfo.InvariantCulture) : 6379);
            stream = client.GetStream();
        }

        public bool ExistsKey(string key) { return Convert.ToInt64(Command("EXISTS", key)) > 0; }

        /// <summary>Stores a value under a key for the given seconds (0: no expiry).</summary>
        public bool Set<T>(string key, T value, int seconds)
        {
            string text = value is string ? (string)(object)value : Cloud.Public.JsonHelper.ModelToJson(value);
            return seconds > 0
                ? "OK".Equals(Command("SET", key, text, "EX", seconds.ToString(CultureInfo.InvariantCulture)))
                : "OK".Equals(Command("SET", key, text));
        }

        public string GetString(string key) { return (string)Command("GET", key) ?? ""; }

        public bool Remove(string key) { return Convert.ToInt64(Command("DEL", key)) > 0; }

        public void Dispose() { client.Close(); }

        object Command(params string[] args)
        {
            var sb = new StringBuilder("*" + args.Length + "\r\n");
            foreach (var a in args) sb.Append("$" + Encoding.UTF8.GetByteCount(a) + "\r\n" + a + "\r\n");
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(bytes, 0, bytes.Length);
            return Reply();
        }

        object Reply()
        {
            string line = ReadLine();
            switch (line[0])
            {
                case '+': return line.Substring(1);
                case '-': throw new InvalidOperationException("Redis: " + line.Substring(1));
                case ':': return long.Parse(line.Substring(1), CultureInfo.InvariantCulture);
                case '$':
                    int n = int.Parse(line.Substring(1), CultureInfo.InvariantCulture);
                    if (n < 0) return null;
                    var buf = new byte[n + 2];
                    for (int read = 0; read < buf.Length; ) read += stream.Read(buf, read, buf.Length - read);
                    return Encoding.UTF8.GetString(buf, 0, n);
                default: throw new InvalidOperationException("Redis: unexpected reply " + line);
            }
        }

        string ReadLine()
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n') if (b != '\r') sb.Append((char)b);
            return sb.ToString();
        }
    }
}

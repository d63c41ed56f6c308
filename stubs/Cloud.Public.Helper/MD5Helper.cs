// Stand-in for the outside framework's MD5Helper (Cloud.Public.Helper): the 32-digit lower-case
// hex MD5 of a text's UTF-8 bytes.
using System.Security.Cryptography;
using System.Text;

namespace Cloud.Public.Helper
{
    public static partial class MD5Helper
    {
        public static string Encrypt32(string text)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}

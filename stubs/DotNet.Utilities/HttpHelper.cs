// Plain stand-in for the vendor library DotNet.Utilities: an HTTP client. It sends nothing (the
// code's addresses are outside ones): every request answers 503 with an empty body.
using System.Net;
using System.Text;

namespace DotNet.Utilities
{
    public partial class HttpHelper
    {
        public HttpResult GetHtml(HttpItem item) { return new HttpResult { StatusCode = HttpStatusCode.ServiceUnavailable, Html = "" }; }
    }

    public partial class HttpItem
    {
        public string URL { get; set; }
        public string Method { get; set; }
        public string Postdata { get; set; }
        public string ContentType { get; set; }
        public int Timeout { get; set; }
        public int ReadWriteTimeout { get; set; }
        public Encoding PostEncoding { get; set; }
    }

    public partial class HttpResult
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Html { get; set; }
    }
}

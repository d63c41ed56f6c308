// Plain stand-in for the outside HTTP SDK DotNet.Utilities (HttpHelper, HttpItem, HttpResult): the
// request is described but never sent; the answer is "service unavailable" with an empty body, so
// no request leaves this machine.
using System.Net;
using System.Text;

namespace DotNet.Utilities
{
    public partial class HttpItem
    {
        public HttpItem() { Header = new WebHeaderCollection(); }
        public string URL { get; set; }
        public string Method { get; set; }
        public string Postdata { get; set; }
        public string ContentType { get; set; }
        public int Timeout { get; set; }
        public int ReadWriteTimeout { get; set; }
        public Encoding PostEncoding { get; set; }
        public Encoding Encoding { get; set; }
        public bool KeepAlive { get; set; }
        public WebHeaderCollection Header { get; set; }
    }

    public partial class HttpResult
    {
        public string Html { get; set; }
        public HttpStatusCode StatusCode { get; set; }
    }

    public partial class HttpHelper
    {
        public HttpResult GetHtml(HttpItem item) { return new HttpResult { Html = "", StatusCode = HttpStatusCode.ServiceUnavailable }; }
    }
}

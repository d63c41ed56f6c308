// Plain stand-ins for the outside framework's WeChat and SMS helpers (Cloud.WeiXin.Entity.Business)
// called by BLOpenId and BLVipUser. WeChat's and the SMS providers' servers are not reached: the
// settings of a WeChat Pay account are plain properties; a JSAPI payment order gets an empty answer
// (nothing is ordered, so nothing gets paid); an SMS is not sent (the Aliyun helper answers ""
// rather than "OK", the YueXin request an empty row).
using Cloud.Public;

namespace Cloud.WeiXin.Entity.Business
{
    public partial class WeiXinAppEntity
    {
        public string COMPANY { get; set; }
        public string ATTACH { get; set; }
        public string GOODS_TAG { get; set; }
        public string APPID { get; set; }
        public string MCHID { get; set; }
        public string KEY { get; set; }
        public string APPSECRET { get; set; }
        public string SSLCERT_PATH { get; set; }
        public string SSLCERT_PASSWORD { get; set; }
        public string NOTIFY_URL { get; set; }
        public string IP { get; set; }
        public string PROXY_URL { get; set; }
        public string productId { get; set; }
        public int REPORT_LEVENL { get; set; }
        public int LOG_LEVENL { get; set; }
    }

    public partial class WxPayData
    {
    }

    public partial class JsApiPay
    {
        public string openid { get; set; }
        public int total_fee { get; set; }
        public WxPayData GetUnifiedOrderResult(WeiXinAppEntity app) { return new WxPayData(); }
        public string GetJsApiParameters(WeiXinAppEntity app) { return ""; }
    }

    public partial class SendDuanXin
    {
        public string GetDuanXin(string phoneNumbers, string code) { return ""; }
    }

    public partial class YueXinSmsRequest
    {
        public YueXinSmsRequest(CloudParamEntity p) { }
        public DbObject Sendsms(string mobile, string content) { return new DbObject(); }
    }
}

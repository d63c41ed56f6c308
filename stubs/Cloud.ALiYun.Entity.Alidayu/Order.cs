// Plain stand-ins for the outside SMS services (Cloud.ALiYun.Entity.Alidayu):
// nothing is sent; each answers "not sent".

namespace Cloud.ALiYun.Entity.Alidayu
{
    public partial class SendSmsPlat
    {
        public string GetSmsPlat(string mobile, string accessKeyId, string accessKeySecret, string signName, string templateCode, string templateParam) { return "not sent"; }
    }
}

// Plain stand-in for the outside framework's WeChat Pay order query (Cloud.Public.BusinessLogic.webservice).
// WeChat's servers are not reached: every order answers unpaid (trade_state NOTPAY).
using Cloud.WeiXin.Entity.Business;

namespace Cloud.Public.BusinessLogic.webservice
{
    public static partial class SelectPay
    {
        public static string Run(WeiXinAppEntity app, string transaction_id, string out_trade_no)
        {
            return "{\"trade_state\":\"NOTPAY\"}";
        }
    }
}

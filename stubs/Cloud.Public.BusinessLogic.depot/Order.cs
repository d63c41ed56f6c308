// Stand-ins for the outside framework's payment kinds and payment log (Cloud.Public.BusinessLogic.depot):
// plain declarations; the MIS-POS payment log is the framework's own bookkeeping and changes nothing here.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.depot
{
    public static partial class PayTypeEnum
    {
        public const string 支付宝 = "支付宝", 微信 = "微信", 百度钱包 = "百度钱包";
    }

    public static partial class PayLog
    {
        public static void HandleNetPayLogMISPOS(string orderId, string mode, string newId, int ioType, DbObject result, BaseBusiness self, int code, int states) { }
    }
}

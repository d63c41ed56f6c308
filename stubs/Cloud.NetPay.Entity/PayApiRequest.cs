// Plain stand-ins for the outside payment service (Cloud.NetPay.Entity): bar-code payment,
// refund and POS push through a payment provider, and the bank's MIS terminal. Nothing reaches
// a provider: every payment answers unpaid (false / states false), every refund not done.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.NetPay.Entity
{
    public partial class PayApiRequest
    {
        public PayApiRequest(CloudParamEntity p) { }

        public bool SubmitBarCodePay(string orderId, string lfKey, string scrKey, decimal money, string barcode, string payType, BaseBusiness self) { return false; }

        public bool RefundBarCodePay(string refundId, string orderId, string lfKey, string scrKey, string reason, decimal money, BaseBusiness self) { return false; }

        public DbObject PushPosMacPay(string orderId, string apiKey, string signKey, string service, string source, string nonceStr, decimal money, BaseBusiness self)
        {
            return new DbObject("states", false);
        }

        public DbObject RefundPushPosMacPay(string orderId, string apiKey, string signKey, string service, string source, string nonceStr, decimal money, BaseBusiness self)
        {
            return new DbObject("states", false);
        }
    }

    public partial class MISPayApiRequest
    {
        public MISPayApiRequest(CloudParamEntity p) { }

        public bool SubmitBarCodePay(string orderId, string mchntId, string mchntSerial, string serial, string privateKey, string publicKey, decimal money, string barcode, BaseBusiness self) { return false; }

        public bool RefundBarCodePay(string refundId, string mchntId, string mchntSerial, string serial, string privateKey, string publicKey, string orderId, string reason, decimal money, BaseBusiness self) { return false; }
    }
}

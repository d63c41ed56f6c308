// Plain stand-in for the vendor SDK F100CDPSDK: the client of the vendor's CDP member service
// (members by scan code or id, points and coupons of an order). It reaches no outside address:
// every call answers success false with no data, so callers take their own failure path.
using System.Collections.Generic;

namespace F100CDPSDK
{
    public partial class CdpModel
    {
        public CdpModel(string url, string key) { }
        public CdpMemberVipResponse CdpMemberVip(CdpMemberVipRequest request) { return new CdpMemberVipResponse(); }
        public CdpMemberVipResponse CdpMemberVipById(CdpMemberVipByIdRequest request) { return new CdpMemberVipResponse(); }
        public CdpQueryDetailsTicketJfResponse CdpQueryDetailsTicketJf(CdpQueryDetailsTicketJfRequest request) { return new CdpQueryDetailsTicketJfResponse(); }
        public CdpTryOccupyTicketJfResponse CdpTryOccupyTicketJf(CdpTryOccupyTicketJfRequest request) { return new CdpTryOccupyTicketJfResponse(); }
    }

    public partial class CdpMemberVipRequest { public string scanCode { get; set; } public string shopCode { get; set; } }
    public partial class CdpMemberVipByIdRequest { public long id { get; set; } public string shopCode { get; set; } }

    public partial class CdpQueryDetailsTicketJfRequest
    {
        public string id { get; set; }
        public string shopCode { get; set; }
        public List<CdpQueryDetailsTicketJf_orderItem> orderItems { get; set; }
    }

    public partial class CdpQueryDetailsTicketJf_orderItem
    {
        public decimal amount { get; set; }
        public int num { get; set; }
        public string spu { get; set; }
        public string sku { get; set; }
    }

    public partial class CdpTryOccupyTicketJfRequest
    {
        public string id { get; set; }
        public long orderId { get; set; }
        public string shopCode { get; set; }
        public int rightsType { get; set; }
        public long rightsId { get; set; }
    }

    public partial class CdpMemberVipResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public Cloud.Public.Helper.en_ret_vipinfo data { get; set; }
        public object postValues { get; set; }
    }

    public partial class CdpQueryDetailsTicketJfResponse
    {
        public bool success { get; set; }
        public object message { get; set; }
        public en_ret_vipticketjf data { get; set; }
        public object postValues { get; set; }
    }

    public partial class CdpTryOccupyTicketJfResponse
    {
        public bool success { get; set; }
        public object message { get; set; }
        public bool data { get; set; }
        public object postValues { get; set; }
    }

    /// <summary>The points and coupons an order may use.</summary>
    public partial class en_ret_vipticketjf { }
}

// Plain stand-in for the vendor SDK F100NextSDK: the client of the vendor's "Next" back office
// (access tokens, depots, members by mobile or bar code). It reaches no outside address: every call
// answers Success false with no data, so callers take their own "not found" path.
namespace F100NextSDK
{
    public partial class NextModel
    {
        public NextModel(string url, string key) { }
        public NextAccessTokenResponse GetAccessTokenFromNext(NextAccessTokenRequest request) { return new NextAccessTokenResponse(); }
        public NextDepotResponse GetDepotFromNext(NextDepotRequest request) { return new NextDepotResponse(); }
        public NextVipInfoResponse GetVipInfoFromNext(NextVipInfoRequest request) { return new NextVipInfoResponse(); }
        public NextVipBarCodeResponse GetVipInfoByBarCodeFromNext(NextVipBarCodeRequest request) { return new NextVipBarCodeResponse(); }
    }

    public partial class NextResponse
    {
        public bool Success { get; set; }
        public string MessageInfo { get; set; }
        public object data { get; set; }
    }

    public partial class NextAccessTokenRequest { public string data { get; set; } }
    public partial class NextDepotRequest { public string data { get; set; } }
    public partial class NextVipInfoRequest { public string data { get; set; } }
    public partial class NextVipBarCodeRequest { public string data { get; set; } }
    public partial class NextAccessTokenResponse : NextResponse { }
    public partial class NextDepotResponse : NextResponse { }
    public partial class NextVipInfoResponse : NextResponse { }
    public partial class NextVipBarCodeResponse : NextResponse { }
    public partial class next_en_vipinfo { public string mobile { get; set; } }
    public partial class next_en_vipbarcode { public string vipbarcode { get; set; } }
}

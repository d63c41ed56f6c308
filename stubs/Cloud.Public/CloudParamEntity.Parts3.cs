// Stand-in for the outside framework's request parameters (Cloud.Public), continued: the
// data-permission helpers called with an EnumSearch instead of the int flag; they build the same
// EXISTS sub-query as the int forms (Search = the user's selected rows, All = every permitted row).
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public partial class CloudParamEntity
    {
        public string GetDepot(EnumSearch flag, string column) { return GetDepot((int)flag, column); }
        public string GetGetdpt(EnumSearch flag, string column) { return GetGetdpt((int)flag, column); }
        public string GetSetdpt(EnumSearch flag, string column) { return GetSetdpt((int)flag, column); }
        public string GetStyle(EnumSearch flag, string column) { return GetStyle((int)flag, column); }
        public string GetMerchant(EnumSearch flag, string column) { return GetMerchant((int)flag, column); }
    }
}

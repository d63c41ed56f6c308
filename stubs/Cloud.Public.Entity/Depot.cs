// Stand-ins for outside types of Cloud.Public.Entity that the Depot parts use: the SMS sender
// (plain: records and sends nothing) and the kinds of retail bill.
using System;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class SendSmsHelper
    {
        public SendSmsHelper(DbFactory db) { SmsEntity = new SmsValues(); }

        public BaseBusiness Self { get; set; }
        public string TelPhone { get; set; }
        public string Fmt_Message { get; set; }
        public string TemplateParam { get; set; }
        public string TemplateParam_Type { get; set; }
        public SmsValues SmsEntity { get; private set; }

        public void Add(CloudParamEntity p, DateTime date, string result) { }
        public void Add_Sure(CloudParamEntity p, DateTime date, string result) { }

        /// <summary>The values put into the message text.</summary>
        public partial class SmsValues
        {
            public string Vipcode { get; set; }
            public decimal Sums { get; set; }
            public decimal LastSums { get; set; }
        }
    }

    public static partial class enum_u_retail_d_type
    {
        public const int 销售退单 = 2;
    }
}

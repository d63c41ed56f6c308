// Plain stand-ins for the outside framework's domain values (Cloud.Public.Domain.*): the sell
// price of a style at a depot, and the checks of a bill before it is posted (lock date, plan and
// quota state). That logic belongs to the framework: the checks pass (tag 0), prices are 0.
using System;
using Cloud.Public;

namespace Cloud.Public.Domain.styleprice
{
    public partial class DepotStyleSellPrice
    {
        public int price_type { get; set; }
        public decimal j_price { get; set; }
        public decimal x_price { get; set; }
        public decimal s_price { get; set; }
        public decimal discount { get; set; }
    }
}

namespace Cloud.Public.Domain.business
{
    public partial class BLFormCheckCommon
    {
        public FormCheckCommon GetMovePlan(DbBase db, string id) { return new FormCheckCommon(); }
        public FormCheckCommon GetMsellPlan(DbBase db, string id) { return new FormCheckCommon(); }
    }

}

// Stand-in for the outside framework's SqlBuilderEntity (Cloud.Public.Entity), the members the
// Finance parts call: restrict the query to the depots, merchants or suppliers the user selected
// in his permission tables (an EXISTS on the column, as CloudParamEntity.GetDepot etc. with flag 1).
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class SqlBuilderEntity
    {
        public void SetPowerDepot(CloudParamEntity p, string column) { Sql.AppendFormat(" and exists({0})", p.GetDepot(1, column)); }
        public void SetPowerMerchant(CloudParamEntity p, string column) { Sql.AppendFormat(" and exists({0})", p.GetMerchant(1, column)); }
        public void SetPowerSupplier(CloudParamEntity p, string column) { Sql.AppendFormat(" and exists({0})", p.GetSupplier(1, column)); }
    }
}

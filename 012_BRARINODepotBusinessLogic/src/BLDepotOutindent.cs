/*
 * Serves paged lists of store return bills, with one endpoint for return requests and one for
 * return shipments. Each endpoint opens a DbBase and sets only the page index from the request.
 * DADepotOutindent then fills the page, using the session Params as filters, and the page is
 * returned as JSON together with its record count.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.fields;
using BRARINO.Depot.DataAccess;

namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// 店铺退货
    /// </summary>
    [ApiAttr("店铺退货业务")]
    public class BLDepotOutindent : BaseBusiness
    {
        /// <summary>
        /// 分页查询退货申请
        /// </summary>
        [ApiAttr("business.depotoutindentsq.page.get", "分页查询退货申请单")]
        public CloudDataEntity QuerySQ()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotOutindent da = new DADepotOutindent();
                DbPageTable pagetable = new DbPageTable();
                // Only PageIndex is set; every other paging setting keeps its DbPageTable default.
                // The query hands back the page object that is then serialised.
                pagetable.PageIndex = self.Get("pageindex").ToInt32();
                pagetable = da.querysq(dbbase, pagetable, self.Params);
                result.Data = pagetable.ToJson();
                result.RecordCount = pagetable.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// 分页查询退货发货
        /// </summary>
        [ApiAttr("business.depotoutindentset.page.get", "分页查询退货发货单")]
        public CloudDataEntity QuerySet()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DADepotOutindent da = new DADepotOutindent();
                DbPageTable pagetable = new DbPageTable();
                pagetable.PageIndex = self.Get("pageindex").ToInt32();
                // Same flow as QuerySQ; only the data-access query differs.
                pagetable = da.queryset(dbbase, pagetable, self.Params);
                result.Data = pagetable.ToJson();
                result.RecordCount = pagetable.RecordCount;
            }
            return result;
        }
    }
}

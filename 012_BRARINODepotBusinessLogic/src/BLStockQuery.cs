/*
 * Exposes two paged search endpoints, one for fuzzy depot stock search and one for sales records
 * on the cashier screen. Each copies the requested page index into a new DbPageTable, lets
 * DAStockQuery fill it, and returns the page together with its record count.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Depot.DataAccess;

namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺管理-库存查询-业务")]
    public class BLStockQuery : BaseBusiness
    {
        #region 模糊搜索店铺库存
        [ApiAttr("business.depot.stock.query.search", "模糊查询店铺库存")]
        public CloudDataEntity QueryStockLike()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DAStockQuery query = new DAStockQuery();

                DbPageTable pg_data = new DbPageTable();
                // The page index must be set before the query so the data layer fills the
                // requested page.
                pg_data.PageIndex = base.self.Params.PageIndex;

                pg_data = query.queryStockLike(db, pg_data, base.self.Params);
                
                output.Data = pg_data.ToJson();
                output.RecordCount = pg_data.RecordCount;
            }
            return output;
        }
        #endregion

        #region 店铺收银界面查询销售
        [ApiAttr("business.depot.retail.query.search", "店铺收银界面查询销售")]
        public CloudDataEntity QueryRetailRecords()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DAStockQuery query = new DAStockQuery();

                DbPageTable pg_data = new DbPageTable();
                pg_data.PageIndex = base.self.Params.PageIndex;

                pg_data = query.queryRetailRecords(db, pg_data, base.self.Params);

                // Unlike QueryStockLike, this returns the page table's MainTempTable value instead
                // of its JSON form.
                output.Data = pg_data.MainTempTable;
                output.RecordCount = pg_data.RecordCount;
            }
            return output;
        }
        #endregion
    }
}

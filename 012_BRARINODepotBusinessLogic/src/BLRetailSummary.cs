/*
 * Read-only endpoints for retail-bill summaries: counts and lists over a date range, plus the
 * detail, payment-method, salesperson and deposit lists for one bill code, and a sales lookup by
 * barcode. Each method opens a database connection, reads its inputs from the posted object or
 * request params, calls one DARetailSummary method and returns that result serialized as JSON. The
 * list endpoints widen the posted start and end dates to cover whole days before querying.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Depot.DataAccess;
using System.Text;

namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺管理-店铺零售单汇总")]
    public class BLRetailSummary : BaseBusiness
    {
        #region 零售单汇总单
        [ApiAttr("business.retailsummary.retail.count", "获取零售单总数")]
        public CloudDataEntity GetListRetailCount()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DARetailSummary bill = new DARetailSummary();
                DbObject data = base.self.GetDbObject;
                string combox = data.GetString("combox");
                // Start and end dates are extended to times within the first and last day, so a
                // range from D1 to D2 becomes "D1 00:00:00.001" to "D2 23:59:59.997" and covers
                // both whole days.
                string begdate = data.GetString("begdate") + " 00:00:00.001";
                string enddate = data.GetString("enddate") + " 23:59:59.997";
                int type = data.GetInt32("type");
                // combox, type and the widened dates go to the data layer together with the
                // request params; the count and the list take the same filters.
                output.Data = JsonHelper.ModelToJson(bill.GetListRetailCount(db, base.self.Params, combox, begdate, enddate, type));
            }
            return output;
        }

        [ApiAttr("business.retailsummary.retail.get", "获取零售单列表")]
        public CloudDataEntity GetListRetail()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DARetailSummary bill = new DARetailSummary();
                DbObject data = base.self.GetDbObject;
                string combox = data.GetString("combox");
                string begdate = data.GetString("begdate") + " 00:00:00.001";
                string enddate = data.GetString("enddate") + " 23:59:59.997";
                // text is the only filter the list uses beyond those of GetListRetailCount.
                string text = data.GetString("text");
                int type = data.GetInt32("type");
                int pageIndex = data.GetInt32("PageIndex");
                output.Data = JsonHelper.ModelToJson(bill.GetListRetail(db, base.self.Params, combox, begdate, enddate, type, text));
                output.Tag = 88;
            }
            return output;
        }
        #endregion

        #region 销售单汇总明细
        [ApiAttr("business.retailsummary.retailsub.get", "获取零售单明细列表")]
        public CloudDataEntity GetListRetailSub()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DARetailSummary bill = new DARetailSummary();
                DbObject data = base.self.GetDbObject;
                // The bill code selects which retail bill's lines are returned; the
                // payment-method, salesperson and deposit endpoints below use the same code
                // parameter.
                string code = data.GetString("code");
                output.Data = JsonHelper.ModelToJson(bill.GetListRetailSub(db, code));
            }
            return output;
        }
        #endregion

        #region 零售单汇总付款方式
        [ApiAttr("business.retailsummary.retailskfs.get", "获取零售单收款方式列表")]
        public CloudDataEntity GetListRetailSkfs()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DARetailSummary bill = new DARetailSummary();
                DbObject data = base.self.GetDbObject;
                string code = data.GetString("code");
                output.Data = JsonHelper.ModelToJson(bill.GetListRetailSkfs(db, code));
            }
            return output;
        }
        #endregion

        #region 零售单汇总营业员
        [ApiAttr("business.retailsummary.retailemp.get", "获取零售单营业员列表")]
        public CloudDataEntity GetListRetailEmp()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DARetailSummary bill = new DARetailSummary();
                DbObject data = base.self.GetDbObject;
                string code = data.GetString("code");
                output.Data = JsonHelper.ModelToJson(bill.GetListRetailEmp(db, code));
            }
            return output;
        }
        #endregion

        #region 零售单汇总订金
        [ApiAttr("business.retailsummary.retaildj.get", "获取零售单订金列表")]
        public CloudDataEntity GetListRetailDj()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DARetailSummary bill = new DARetailSummary();
                DbObject data = base.self.GetDbObject;
                string code = data.GetString("code");
                output.Data = JsonHelper.ModelToJson(bill.GetListRetailDj(db, code));
            }
            return output;
        }
        #endregion

        #region 根据条码进行零售明细
        [ApiAttr("business.dptbyclothing.retail.item.get","根据条码或旧条码查询销售数据")]
        public CloudDataEntity GetRetailByClothingId()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DARetailSummary retailSum = new DARetailSummary();
                // The whole request params go to the data layer, which picks the barcode or
                // old-barcode search from them.
                output.Data = JsonHelper.ModelToJson(retailSum.GetRetailByClothingId(db, base.self.Params));
            }
            return output;
        }
        #endregion
    }
}

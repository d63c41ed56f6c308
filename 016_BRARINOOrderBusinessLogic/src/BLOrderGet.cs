/*
 * Holds and retrieves suspended store sales. A held sale is saved with its code, depot, user, time
 * and the raw request data. Held sales are listed back as JSON and removed when taken up again.
 */
namespace BRARINO.Order.BusinessLogic
{
    using Cloud.Public;
    using Cloud.Public.Entity;
    using Cloud.Public.BusinessLogic.domain;
    using BRARINO.Order.DataAccess;

    [ApiAttr("销售订单-业务管理-挂单取单")]
    public class BLOrderGet : BaseBusiness
    {
        [ApiAttr("business.order.tmpget.list.get", "获取店铺的挂单明细")]
        public CloudDataEntity GetOrderList()
        {
            CloudDataEntity _data = new CloudDataEntity();

            using (var _db = self.GetDbBase())
            {
                DAOrderGet _da = new DAOrderGet();
                _data.Data = JsonHelper.ModelToJson(_da.getList(_db, self.Params));
            }

            return _data;
        }

        [ApiAttr("business.order.tmpget.item.add", "店铺挂单操作")]
        public void AddOrderTmp()
        {
            using (var _db = self.GetDbBase())
            {
                string _code = self.Get("id").Value;
                string _data = self.Data;
                DAOrderGet _da = new DAOrderGet();
                // self.Data is stored exactly as received, keyed by the request id passed in as
                // code, with the local server time as cr_date.
                _da.add(_db, new { code = _code, dpt_id = self.Depot_Id, cr_name = self.UserName, cr_date = System.DateTime.Now, data = _data });
            }
        }

        /// <summary>
        /// Removes the held record after confirming it exists. The stored content itself is not
        /// returned by this method.
        /// </summary>
        [ApiAttr("business.order.tmpget.item.get", "店铺取单操作")]
        public void GetOrderTmp()
        {
            using (var _db = self.GetDbBase())
            {
                string _code = self.Get("id").Value;
                DAOrderGet _da = new DAOrderGet();
                DbObject _dbobj = _da.getItem(_db, _code);
                if (_dbobj.IsEmpty())
                {
                    self.ShowRaiseMessage("销售单据不存在！");
                }
                _da.delItem(_db, _code);
            }
        }

    }
}

/*
 * Offers the query-field list for the VIP recharge balance screen, taken from DAFieldsVipInfo and
 * serialized with ModelTofastJSON. It also has a paged query entry that opens a report connection
 * through GetDbReport rather than GetDbBase.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;

namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("VIP管理-vip充值余额-业务")]
    public class BLVipRechargeBalance : BaseBusiness
    {
        #region vip充值余额

        [ApiAttr("business.viprechargebalance.query.fields.get", "获取查询界面字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            DAFieldsVipInfo db = new DAFieldsVipInfo();
            CloudDataEntity d = new CloudDataEntity();
            d.Data = JsonHelper.ModelTofastJSON(db.GetVipRechargeBalanceFields());
            return d;
        }

        [ApiAttr("business.viprechargebalance.page.get", "分页查询vip充值余额")]
        public CloudDataEntity Query() {
            CloudDataEntity d = new CloudDataEntity();
            using (DbBase db = self.GetDbReport())
            {
            }
            return d;
        }
        #endregion
    }
}

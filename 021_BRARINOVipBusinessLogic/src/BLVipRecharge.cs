/*
 * Returns the recharge schemes that a front-desk recharge can pick for a member card type at the
 * user's depot, plus one extra entry for a free-form scheme.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("会员管理-前台充值-业务")]
    public class BLVipRecharge : BaseBusiness
    {
        #region 前台充值

        [ApiAttr("business.viprecharge.balance.list.get", "按会员卡类型获取有效充值方案")]
        public CloudDataEntity GetBalanceList()
        {
            CloudDataEntity result = new CloudDataEntity();

            string viptype_id = self.Get("viptype_id").Value;

            using (DbBase db = self.GetDbBase())
            {
                DAVipRecharge bal = new DAVipRecharge();
                DbArray array = bal.getBalanceList(db, viptype_id,self.Depot_Id);

                DbObject obj = new DbObject();
                obj.Add("label0", "其它方案");
                obj.Add("label1", "1.手工修改充值金额");
                // The extra entry's id tells the client whether the gift amount may be edited: -2
                // with the "allowed" label when system parameter P1009025 is true, otherwise -1
                // with the "not allowed" label. This entry is always appended after the stored
                // schemes.
                if (self.SystemParams.GetBoolean("P1009025"))
                {
                    obj.Add("id", "-2");
                    obj.Add("label2", "2.允许修改赠送金额");
                }
                else
                {
                    obj.Add("id", "-1");
                    obj.Add("label2", "2.不允许修改赠送金额");
                }

                array.Add(obj);
                result.Data = JsonHelper.ModelToJson(array);
            }
            return result;
        }

        #endregion
    }
}

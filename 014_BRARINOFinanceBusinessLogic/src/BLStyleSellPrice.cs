/*
 * Sets style shipping prices through paged query, batch add, batch delete and clear-all endpoints.
 * Each method opens a DbBase connection in a using block and passes the request parameters to a
 * new DAStyleSellPrice object, which does the actual database work.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;

using Cloud.DataService;


using System.Web;

using BRARINO.Finance.DataAccess;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 财务管理-设置款式价格-发货定价
    /// </summary>
    [ApiAttr("财务管理-设置款式价格-发货定价")]
    public class BLStyleSellPrice : BaseBusiness
    {
        /// <summary>
        /// 分页查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.stylesellprice.page.get", "分页查询")]
        public CloudDataEntity PageQuery()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DbPageTable resultPage = new DbPageTable();
                // The page index comes from self.Params.PageIndex rather than from a "pageindex"
                // key read with self.Get.
                resultPage.PageIndex = self.Params.PageIndex;
                DAStyleSellPrice dASSP = new DAStyleSellPrice();
                resultPage = dASSP.pageQuery(dbBase, self.Params, resultPage);

                entity.Data = resultPage.ToJson();
                entity.RecordCount = resultPage.RecordCount;
            }
            return entity;
        }

        /// <summary>
        /// 批量设置
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.stylesellprice.list.add", "批量设置")]
        public void AddStylePrice()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellPrice dASSP = new DAStyleSellPrice();
                // The whole request parameter set is passed as is, and no value is checked in this
                // method.
                dASSP.addStylePrice(dbBase, self.Params);
            }
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.stylesellprice.list.del", "批量删除")]
        public void DelStylePrice()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellPrice dASSP = new DAStyleSellPrice();
                // Deletion likewise receives the raw parameters, with no checks here.
                dASSP.delStylePrice(dbBase, self.Params);
            }
        }

        /// <summary>
        /// 清空
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.stylesellprice.list.clear", "清空所有")]
        public void ClearStyle()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DAStyleSellPrice dASSP = new DAStyleSellPrice();
                // clearStyle receives only the connection and no request parameters, so nothing
                // sent from this method narrows what it clears.
                dASSP.clearStyle(dbBase);
            }
        }
    }
}

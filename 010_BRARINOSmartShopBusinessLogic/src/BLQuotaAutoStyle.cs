/*
 * Drives smart allocation against an allocation order: a fixed column layout, a query that either
 * runs the retail-based data or first checks the order, and a write that rebuilds the order's
 * detail lines from a temp table. The query checks that the order exists and that chk_sure is not
 * above zero before it loads order data, unless filter_retail is present. The write deletes the
 * existing lines, adds one line per temp-table row with a box code built from boxid, refreshes
 * prices, and commits, all inside one transaction on a connection disposed by using.
 */
using System.Collections.Generic;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.DataService.System.DataAccess.Field;
using Cloud.DataService.BusinessLogic;
using BRARINO.SmartShop.DataAccess;
using Cloud.Public.BusinessLogic.system;

namespace BRARINO.SmartShop.BusinessLogic
{
    /// <summary>
    /// 商品智能-按配货单-智能配货
    /// </summary>
    [ApiAttr("商品智能-按配货单-智能配货")]
    public class BLQuotaAutoStyle : BaseBusiness
    {
        /// <summary>
        /// 查询字段列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.quotaauto.qfields.get", "查询字段列表")]
        public CloudDataEntity GetFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            List<CloudFieldEntity> fields = new List<CloudFieldEntity>();
            // Same column layout as the replenishment screen except that bh_nums is labelled 建议配货;
            // only the three quantity columns pass SUM.
            fields.AddRange(new CloudFieldEntity[]{
                new CloudFieldEntity(1,"clothingid","款号",120,"","合计",true,false),
                new CloudFieldEntity(2,"styleid","款式编码",100,"","COUNT",true,false),
                new CloudFieldEntity(1,"style_name","款式名称",100,"NONE",true,false),
                new CloudFieldEntity(1,"helpid","助记码",80,"NONE",true,false),
                new CloudFieldEntity(1,"color_name","颜色",80,"NONE",true,false),
                new CloudFieldEntity(1,"sizeid","尺码",80,"NONE",true,false),
                new CloudFieldEntity(1,"ls_nums","销售数量",70,"","SUM",true,false),
                new CloudFieldEntity(1,"kp_nums","可配库存",70,"","SUM",true,false),
                new CloudFieldEntity(1,"bh_nums","建议配货",70,"","SUM",true,false),
                new CloudFieldEntity(1,"brand_name","品牌",80,"NONE",true,false),
                new CloudFieldEntity(1,"st_year","年份",80,"NONE",true,false),
                new CloudFieldEntity(1,"st_dl","大类",80,"NONE",true,false),
                new CloudFieldEntity(1,"st_xl","小类",80,"NONE",true,false),
                new CloudFieldEntity(1,"st_xz","种类",80,"NONE",true,false)
            });

            result.Data = JsonHelper.ModelToJson(fields);
            return result;
        }

        /// <summary>
        /// 查询数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.quotaauto.data.get", "查询数据")]
        public CloudDataEntity GetRetailData()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DAQuotaAutoStyle dao = new DAQuotaAutoStyle();
                // When filter_retail is present, the order lookup and both checks are skipped and
                // the retail data is returned directly.
                if (this.self.Params.CheckParameter("filter_retail"))
                {
                    result.Data = dao.getRetailData(db, this.self.Params);
                }
                else
                {
                    string sureid = this.self.Params.Get("id").Value;
                    DbObject dbo = dao.getQuotaItem(db, sureid);
                    // An empty result means no order matched the id; this throws before any data
                    // query runs.
                    if (dbo.IsEmpty())
                        throw new ResultException("配货单不存在！");
                    // The audit flag is compared as an integer: chk_sure 0 lets the query proceed,
                    // while 1 or any larger value throws.
                    if (dbo.GetInt32("chk_sure") > 0)
                        throw new ResultException("配货单已经审核，不允许此操作！");
                    result.Data = dao.getQuotaData(db, this.self.Params);
                }
            }
            return result;
        }

        /// <summary>
        /// 生成配货单
        /// </summary>
        [ApiAttr("business.smartshop.quotaauto.data.set", "生成配货单")]
        public void SetRetailData()
        {
            string orderid = this.self.Get("id").Value;
            this.self.VarIsEmpty("单据编号", orderid);
            // Only the order id is checked; the temp table name is used as read.
            string sTableName = this.self.Get("temptable").Value;
            using (DbBase db = this.self.GetDbBase())
            {
                DSQuota dsQuota = new DSQuota(this.self.Params);
                DAQuotaAutoStyle dao = new DAQuotaAutoStyle();
                db.BeginTransaction();
                // Existing detail lines are cleared before the loop inside the transaction, so the
                // order is rebuilt from the temp table rather than added to.
                dsQuota.DeleteSub(db, orderid);
                DbArray dbaStyle = dao.getTempTablData(db, sTableName);
                foreach (var dbo in dbaStyle)
                {
                    // The box code is "L" followed by boxid left-padded with '0' to five
                    // characters: boxid "12" gives "L00012", and a longer boxid such as "123456"
                    // is kept whole as "L123456".
                    dsQuota.AddSub(db, orderid, "L" + dbo.GetString("boxid").PadLeft(5, '0'), dbo.GetString("clothing_id"), dbo.GetInt32("nums"));
                }
                //价格操作
                new BLStylePriceRefreshPublic(this.self.Params).RefreshPricePublic(db, orderid, this.self.MenuId);
                db.Commit();
            }
        }
    }
}

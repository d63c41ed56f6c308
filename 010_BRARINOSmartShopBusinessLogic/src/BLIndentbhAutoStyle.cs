/*
 * Serves the replenishment-by-sales screens with three independent endpoints: a fixed column
 * layout, a query that fills both Data and MessageInfo from DAIndentbhAutoStyle, and a write that
 * rebuilds an order's detail lines from a temp table. The two database methods each open their own
 * DbBase in a using block, so the connection is disposed even when an exception escapes.
 * SetRetailData reads clothing_id and nums rows from the table named by the temptable parameter,
 * adds them to the order, then refreshes prices, all before one Commit.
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
    [ApiAttr("商品智能-补货单按销售补货-业务")]
    public class BLIndentbhAutoStyle : BaseBusiness
    {
        /// <summary>
        /// 查询字段列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.indentbh.qfields.get", "补货单自动补货字段列表")]
        public CloudDataEntity GetFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            List<CloudFieldEntity> fields = new List<CloudFieldEntity>();
            // The array order is the column order sent to the client; only the quantity columns
            // ls_nums, kp_nums and bh_nums pass SUM, and the descriptive columns pass NONE.
            fields.AddRange(new CloudFieldEntity[]{
                new CloudFieldEntity(1,"clothingid","款号",120,"","合计",true,false),
                new CloudFieldEntity(2,"styleid","款式编码",100,"","COUNT",true,false),
                new CloudFieldEntity(1,"style_name","款式名称",100,"NONE",true,false),
                new CloudFieldEntity(1,"helpid","助记码",80,"NONE",true,false),
                new CloudFieldEntity(1,"color_name","颜色",80,"NONE",true,false),
                new CloudFieldEntity(1,"sizeid","尺码",80,"NONE",true,false),
                new CloudFieldEntity(1,"ls_nums","销售数量",70,"","SUM",true,false),
                new CloudFieldEntity(1,"kp_nums","可配库存",70,"","SUM",true,false),
                new CloudFieldEntity(1,"bh_nums","建议补货",70,"","SUM",true,false),
                new CloudFieldEntity(1,"brand_name","品牌",80,"NONE",true,false),
                new CloudFieldEntity(1,"st_year","年份",80,"NONE",true,false),
                new CloudFieldEntity(1,"st_dl","大类",80,"NONE",true,false),
                new CloudFieldEntity(1,"st_xl","小类",80,"NONE",true,false),
                new CloudFieldEntity(1,"st_xz","种类",80,"NONE",true,false)
            });

            // The list goes back serialised as a JSON string in Data, and no database connection
            // is opened for it.
            result.Data = JsonHelper.ModelToJson(fields);
            return result;
        }

        /// <summary>
        /// 按销售自动补货
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.indentbh.data.get", "按销售自动补货")]
        public CloudDataEntity GetRetailData()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DAIndentbhAutoStyle dao = new DAIndentbhAutoStyle();
                // Both DAO calls share one connection and the same request Params: Data takes
                // getRetailData's result as returned, while MessageInfo takes queryRetailData's
                // result serialised to JSON.
                result.Data = dao.getRetailData(db, this.self.Params);
                result.MessageInfo = JsonHelper.ModelToJson(dao.queryRetailData(db, this.self.Params));
            }
            return result;
        }

        /// <summary>
        /// 按销售生成补货单
        /// </summary>
        [ApiAttr("business.smartshop.indentbh.data.set", "按销售生成补货单")]
        public void SetRetailData()
        {
            string orderid = this.self.Get("id").Value;
            // Only the order id is checked before any database work; the temptable name is read
            // without a check.
            this.self.VarIsEmpty("单据编号", orderid);
            string sTableName = this.self.Get("temptable").Value;
            using (DbBase db = this.self.GetDbBase())
            {
                DSIndent dsIndent=new DSIndent(this.self.Params);
                DAIndentbhAutoStyle dao = new DAIndentbhAutoStyle();
                // Commit is reached only after the delete, every insert and the price refresh
                // succeed; an exception before it leaves the using block without committing.
                db.BeginTransaction();
                // DeleteSub runs before the AddSub loop, so the order's detail is rebuilt from the
                // temp table rather than added to on each call.
                dsIndent.DeleteSub(db, orderid);
                DbArray dbaStyle = dao.getTempTablData(db, sTableName);
                foreach (var dbo in dbaStyle)
                {
                    // Each temp-table row becomes one detail line keyed by clothing_id with nums
                    // as its quantity.
                    dsIndent.AddSub(db, orderid, dbo.GetString("clothing_id"), dbo.GetInt32("nums"));
                }
                //价格操作
                new BLStylePriceRefreshPublic(this.self.Params).RefreshPricePublic(db, orderid, this.self.MenuId);
                db.Commit();
            }
        }
    }
}

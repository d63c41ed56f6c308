/*
 * Handles smart replenishment for the caller's depot. Query first has the data layer prepare the
 * replenishment data and then returns its result. Edit saves one item's quantity and remark.
 * Chksure turns the depot's pending lines into a new indent bill in a fixed order: header, detail
 * lines, box rows built from those lines, totals, price refresh, and, when filter_sure is present,
 * check then confirm. All of these steps share a single transaction, and the result carries the
 * generated bill code.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic;
using BRARINO.SmartShop.DataAccess;

namespace BRARINO.SmartShop.BusinessLogic
{
    /// <summary>
    /// 智能补货
    /// </summary>
    [ApiAttr("商品智能-店铺业务-智能补货")]
    public class BLDepotIndentBhpic:BaseBusiness
    {
        #region 查询补货数据
        /// <summary>
        /// 按条件查询补货数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.depotindentbhpic.data.get", "按条件查询店铺补货数据")]
        public CloudDataEntity Query()
        {
            var dac = new DADepotIndentBhpic();
            using (DbBase dbBase = self.GetDbBase())
            {
                // setDataList must run before getRetailData on the same dbBase. The read that
                // follows depends on what this call prepares.
                dac.setDataList(dbBase, self.Params);
                // The data layer's entity is returned as-is, with no wrapping.
                return dac.getRetailData(dbBase, self.Params); ;
            }
        }
        #endregion

        #region 更新补货数据
        /// <summary>
        /// 更新补货数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.depotindentbhpic.data.edit", "更新店铺补货数据")]
        public CloudDataEntity Edit()
        {
            CloudDataEntity info = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                var dac = new DADepotIndentBhpic();
                var inputParam = self.GetDbObject;
                // The store is the caller's own store; item, quantity and remark
                // come from the posted body.
                var editModel = new
                {
                     depot_id=self.Depot_Id,
                     clothing_id=inputParam.GetString("clothing_id"),
                     nums=inputParam.GetInt32("nums"),
                     comment=inputParam.GetString("comment")
                };
                // The anonymous model is passed straight to the data layer, with nums parsed as an
                // integer from the body.
                dac.edit(dbBase, editModel);
            }
            return info;
        }
        #endregion

        #region 确定智能补货单
        /// <summary>
        /// 确定补货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.smartshop.depotindentbhpic.data.sure", "确认补货单")]
        public CloudDataEntity Chksure()
        {
            CloudDataEntity info = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                // The transaction opens before any read. Nothing below is committed unless
                // execution reaches the Commit at the end, so a failure in pricing or checking
                // also leaves the header and lines uncommitted.
                dbBase.BeginTransaction();               
                var dac = new DADepotIndentBhpic();

                // setdepot_id names the supplying depot. Its merchant is looked up so the header
                // can record setmerchant_id next to the caller's own merchant_id.
                string setdepot_id = self.Get("setdepot_id").Value;
                string comment = self.Get("comment").Value;
                // businessId is passed on unchanged to the price refresh.
                int businessId =self.Get("system_menu_id").ToInt32();

                string depot_id = self.Depot_Id;
                DbObject merchantID = dac.GetSetMerchantId(dbBase, setdepot_id);

                // The single id generated here serves as the header id, as the bill_id of every
                // detail and box row, and as the input for generating the bill code.
                string id = self.NewId;

                Cloud.Public.DataAccess.system.DASystemFormBill DAformBill = new Cloud.Public.DataAccess.system.DASystemFormBill();
                // The code comes from the form-bill numbering for this form type. It is also the
                // value returned in Data at the end. chk_sure and sure start at 0, so the bill is
                // created unchecked.
                var headModel = new
                {
                    id=id,
                    btype=0,
                    code = DAformBill.GetID(dbBase, EnumFormType.单据_智能配货指引, self.UserId, id),
                    bill_name = "智能补货",
                    bill_type = 1,
                    merchant_id = self.Merchant_Id,
                    depot_id=depot_id,
                    setdepot_id=setdepot_id,
                    setmerchant_id = merchantID.GetString("merchant_id"), 
                    bill_date = self.GetDate,
                    create_date = self.GetDate,
                    operdate = self.GetDate,
                    comment = comment,
                    chk_sure=0,
                    sure = 0,
                    sure_date = self.GetDate,
                    sure_userid = self.UserId,
                    sure_username = self.UserName
                };
                dac.AddIndent(dbBase, headModel);

                // Source lines are read by the caller's depot_id, not by setdepot_id.
                DbArray bill_style = dac.GetIndentSub(dbBase, depot_id);

                DbObject style_id = new DbObject();//用于存储原来的款式编号与新生产的明细编号的对应关系
                // First pass: every style_id is mapped to a newly generated id. Lines that share a
                // style read back the same mapped value, so for example two lines of style A and
                // one of style B produce two distinct style ids on the bill.
                foreach (DbObject dbdata in bill_style)
                {
                    style_id.Set(dbdata.GetString("style_id"), self.NewId);
                }

                foreach (DbObject dbdata in bill_style)
                {
                    // Each detail line gets its own new id, while its style_id column holds the
                    // per-style id from the map.
                    var addModel = new
                    {
                        id = self.NewId,
                        bill_id = id,
                        style_id = style_id.GetValue(dbdata.GetString("style_id")),
                        clothing_id = dbdata.GetValue("clothing_id"),
                        nums = dbdata.GetValue("nums"),
                        j_cost = dbdata.GetValue("j_cost"),
                        j_price = dbdata.GetValue("j_price"),
                        x_price = dbdata.GetValue("x_price"),
                        discount = dbdata.GetValue("discount"),
                        s_price = dbdata.GetValue("s_price"),
                        comment = dbdata.GetValue("comment")
                    };
                    dac.AddIndentSub(dbBase, addModel);
                }

                //获取框的数据
                DbArray bill_Stylebox = dac.GetIndentStyle(dbBase, id);

                // Box rows are read back from the lines just inserted under this bill id. boxid is
                // prefixed with L and left-padded with zeros to five characters, so "7" becomes
                // "L00007", and a value already five or more characters long is only prefixed.
                foreach (DbObject dbdata in bill_Stylebox)
                {
                    var styleModel = new
                    {
                        id = dbdata.GetString("id"),
                        bill_id = id,
                        boxid = "L" + dbdata.GetString("boxid").PadLeft(5, '0'),
                        style_id = dbdata.GetValue("style_id"),
                        nums = dbdata.GetValue("nums"),
                        j_cost = dbdata.GetValue("j_cost"),
                        j_price = dbdata.GetValue("j_price"),
                        x_price = dbdata.GetValue("x_price"),
                        discount = dbdata.GetValue("discount"),
                        s_price = dbdata.GetValue("s_price"),
                        comment = dbdata.GetValue("comment")
                    };
                    dac.AddIndentStyle(dbBase, styleModel);
                }

                //获取合计数据并更新主表数据
                DbObject summanyData = dac.GetIndentSummany(dbBase, id);
                // Totals are read only after all detail and box rows are in, so the header sums
                // cover every inserted line.
                var summanyModel = new
                {
                    znums = summanyData.GetValue("znums"),
                    spsums = summanyData.GetValue("spsums"),
                    jcsums = summanyData.GetValue("jcsums"),
                    xpsums = summanyData.GetValue("xpsums"),
                    jpsums = summanyData.GetValue("jpsums"),
                };
                dac.UpdateIndentSummany(dbBase, summanyModel, id);

                //调价
                Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic Calprice = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
                // Prices are refreshed after totals are written, on the same transaction.
                Calprice.RefreshPricePublic(dbBase, id, businessId);
                
                //审核
                if (self.Params.CheckParameter("filter_sure"))
                {
                    // This branch runs only when filter_sure is present. It builds the check
                    // entity from the bill id, current date and comment, then runs Chksure and
                    // Sure in that order on the same dbBase.
                    DbObject info1 = new DbObject();
                    info1.Set("id", id);
                    info1.Set("date", self.GetDate);
                    info1.Set("comment", comment);

                    FormChksureEntity param = new FormChksureEntity(info1);
                    param.userid = self.UserId;
                    param.username = self.UserName;
                    Cloud.Domain.BusinessLogic.formchksure.BLFormChksureIndent domain = new Cloud.Domain.BusinessLogic.formchksure.BLFormChksureIndent(param);
                    domain.Chksure(dbBase);
                    domain.Sure(dbBase);
                }
                dbBase.Commit();
                // The bill code is returned only after a successful commit.
                info.Data = headModel.code;
            }
            return info;
        }
        #endregion
    }
}

/*
 * Supplies a two-dimensional (cross-tab) detail report for inventory count bills and stock
 * adjustment bills. The two field methods describe the report layout: each builds a field list,
 * registers every field as a grouping field, picks the cross axes and the summed column, and
 * serializes the register to JSON. The register's report_query value "Query" equals the name of
 * this class's data method. Query checks the bill id and then calls check_isbuildcy and
 * insertCrossSubdata on one connection. Which cost and style-attribute columns appear depends on
 * the caller's menu power and request parameters.
 */
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.report;

namespace BRARINO.Quota.BusinessLogic
{
    #region 盘点单二维明细查询
    [ApiAttr("盘点单二维明细查询")]
    public class BLInventoryFields : BaseBusiness
    {
        /// <summary>
        /// Returns the cross-tab rows for one count bill. The id parameter is mandatory and is
        /// passed to CheckStringParams before any database work starts.
        /// </summary>
        public CloudDataEntity Query()
        {
            CloudDataEntity entity = new CloudDataEntity();

            string _id = this.self.Get("id").Value;
            this.self.CheckStringParams("单据编号", _id, true, 301);
            using (DbBase db = this.self.GetDbBase())
            {
                BRARINO.Quota.DataAccess.DAInventory da = new BRARINO.Quota.DataAccess.DAInventory();
                // check_isbuildcy is called first on the same DbBase, so insertCrossSubdata runs
                // against the bill after that step has finished.
                da.check_isbuildcy(db, _id);

                // filter_inventory_cyview is read from the request as a boolean and passed
                // unchanged as the third argument of insertCrossSubdata.
                bool cy_view = this.self.Get("filter_inventory_cyview").AsBoolean;
                // Data holds whatever insertCrossSubdata returns. The connection is disposed when
                // the using block ends, after the data has been obtained.
                entity.Data = da.insertCrossSubdata(db, _id, cy_view);
            }
            return entity;
        }

        /// <summary>
        /// 5.0.0--业务中获取盘点单二维明细查询字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.sub.inventoryfields.get", "获取盘点单二维明细查询")]
        public CloudDataEntity GetSubCrossFields()
        {
            // Field ids are the first constructor argument, and GetCrossItem and GetSummanyItem
            // look entries up by them below. Each id in the list must stay unique, and 1007, 1008
            // and 1013 must keep pointing at size, type and quantity total. Id 1012 is not used in
            // this list.
            CloudDataEntity entity = new CloudDataEntity();
            DefineReportRegister register = new DefineReportRegister();
            // bycross and report_type are set the same way in both field methods. Only the field
            // list and the chosen axes differ.
            register.bycross = true;
            register.report_type = EnumDefineReport.mdbypxys;
            CustomReportFieldsArray list = new CustomReportFieldsArray();
            // Grouping fields (style, colour, size, type) put their own column, or for size and
            // type a max(...) expression, in the seventh argument and set the first two flags
            // true. Value fields leave that argument empty and choose sum or none, so pd_nums,
            // kc_nums, cy_nums, nums and the amounts are totalled while prices and discount are
            // not.
            list.AddRange(new CustomReportFields[]
            {
                new CustomReportFields(1001, 0, "tb.styleid", "款式编号", 100, EnumFieldSummany.none, "tb.styleid", true, true, false, true, "", ""),
                new CustomReportFields(1002, 0, "tb.style_name", "款式名称", 110, EnumFieldSummany.none, "tb.style_name", true, true, false, "", ""),
                new CustomReportFields(1003, 0, "tb.style_help", "助记码", 100, EnumFieldSummany.none, "tb.style_help", true, true, false, "", ""),
                new CustomReportFields(1004, 0, "tb.st_wl", "是否物料", 100, EnumFieldSummany.none, "tb.st_wl", true, true, false, "", ""),
                new CustomReportFields(1005, 0, "tb.colorid", "颜色编号", 80, EnumFieldSummany.none, "tb.colorid", true, true, false, true, "", ""),
                new CustomReportFields(1006, 0, "tb.color_name", "颜色名称", 80, EnumFieldSummany.none, "tb.color_name", true, true, false, "", ""),
                new CustomReportFields(1007, 0, "tb.sizeid", "款式尺码", 60, EnumFieldSummany.none, "max(tb.size_order)", true, true, false, "", ""),
                new CustomReportFields(1008, 0, "tb.d_type", "类型", 60, EnumFieldSummany.none, "max(tb.type_sort)", true, true, false, "", ""),
                new CustomReportFields(1009, 0, "tb.pd_nums", "盘点数量", 60, EnumFieldSummany.sum, "", false, false, true, "", ""),
                new CustomReportFields(1010, 0, "tb.kc_nums", "库存数量", 60, EnumFieldSummany.sum, "", false, false, true, "", ""),
                new CustomReportFields(1011, 0, "tb.cy_nums", "差异数量", 60, EnumFieldSummany.sum, "", false, false, true, "", ""),
                new CustomReportFields(1013, 0, "tb.nums", "数量合计", 60, EnumFieldSummany.sum, "", false, false, true, "", ""),
                new CustomReportFields(1014, 0, "tb.x_price", "现价", 60, EnumFieldSummany.none, "", false, false, true, "", ""),
                new CustomReportFields(1015, 0, "tb.s_price", "结算价", 60, EnumFieldSummany.none, "", false, false, true, "", ""),
                new CustomReportFields(1016, 0, "tb.discount", "折扣", 60, EnumFieldSummany.none, "", false, false, true, "", ""),
                new CustomReportFields(1017, 0, "tb.xpsums", "现价金额", 80, EnumFieldSummany.sum, "", false, false, true, "", ""),
                new CustomReportFields(1018, 0, "tb.spsums", "结算金额", 80, EnumFieldSummany.sum, "", false, false, true, "", "")
            });
            // The cost price and cost amount columns are appended only when the caller's menu
            // power allows viewing cost. Without it, the JSON layout has no cost columns at all.
            if (this.self.GetMenuPower.byViewcost)
            {
                list.Add(new CustomReportFields(1019, 0, "tb.j_cost", "成本价", 80, EnumFieldSummany.none, "", false, false, true, "", ""));
                list.Add(new CustomReportFields(1020, 0, "tb.jhsums", "成本金额", 80, EnumFieldSummany.sum, "", false, false, true, "", ""));
            }
            // Style attribute columns come from BLReportBaseFieldsAttr with the same "tb" prefix.
            // They are appended after any cost columns, so their position depends on whether cost
            // was added.
            if (this.self.Params.CheckParameter("filter_styleattr_visible"))
            {
                BLReportBaseFieldsAttr attr = new BLReportBaseFieldsAttr();
                list.AddRange(attr.GetStyleFields("tb", true));
            }
            // The whole list goes to AddGroupFields, including value, cost and style-attribute
            // entries. The cross and summary calls then take specific entries back out by id.
            register.AddGroupFields(list);
            // There are two cross axes in this order: type (1008) first, then size (1007).
            // Renumbering the list without updating these ids would lose or misplace an axis.
            register.AddCrossFields(new CustomReportFields[] { list.GetCrossItem(1008), list.GetCrossItem(1007) });
            // Only the quantity total (1013) is registered as the summary field.
            register.AddSummanyFields(new CustomReportFields[] { list.GetSummanyItem(1013) });
            register.report_query = "Query";
            entity.Data = JsonHelper.ModelToJson(register);
            return entity;
        }

        /// <summary>
        /// 5.0.0--业务中获取库存调整二维明细查询字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.inventory.sub.inventoryfields.get", "获取库存调整二维明细查询")]
        public CloudDataEntity GetSubStockFields()
        {
            // Follows the same construction as GetSubCrossFields with a shorter list for stock
            // adjustment bills. It has no material, type, count, stock or difference columns, so
            // the ids are renumbered: size becomes 1006 and quantity 1007.
            CloudDataEntity entity = new CloudDataEntity();
            DefineReportRegister register = new DefineReportRegister();
            register.bycross = true;
            register.report_type = EnumDefineReport.mdbypxys;
            CustomReportFieldsArray list = new CustomReportFieldsArray();
            list.AddRange(new CustomReportFields[]
            {
                new CustomReportFields(1001, 0, "tb.styleid", "款式编号", 100, EnumFieldSummany.none, "tb.styleid", true, true, false, true, "", ""),
                new CustomReportFields(1002, 0, "tb.style_name", "款式名称", 110, EnumFieldSummany.none, "tb.style_name", true, true, false, "", ""),
                new CustomReportFields(1003, 0, "tb.style_help", "助记码", 100, EnumFieldSummany.none, "tb.style_help", true, true, false, "", ""),
                new CustomReportFields(1004, 0, "tb.colorid", "颜色编号", 80, EnumFieldSummany.none, "tb.colorid", true, true, false, true, "", ""),
                new CustomReportFields(1005, 0, "tb.color_name", "颜色名称", 80, EnumFieldSummany.none, "tb.color_name", true, true, false, "", ""),
                new CustomReportFields(1006, 0, "tb.sizeid", "款式尺码", 60, EnumFieldSummany.none, "max(tb.size_order)", true, true, false, "", ""),
                new CustomReportFields(1007, 0, "tb.nums", "数量", 60, EnumFieldSummany.sum, "", false, false, true, "", ""),
                new CustomReportFields(1008, 0, "tb.x_price", "现价", 60, EnumFieldSummany.none, "", false, false, true, "", ""),
                new CustomReportFields(1009, 0, "tb.s_price", "结算价", 60, EnumFieldSummany.none, "", false, false, true, "", ""),
                new CustomReportFields(1010, 0, "tb.discount", "折扣", 60, EnumFieldSummany.none, "", false, false, true, "", ""),
                new CustomReportFields(1011, 0, "tb.xpsums", "现价金额", 80, EnumFieldSummany.sum, "", false, false, true, "", ""),
                new CustomReportFields(1012, 0, "tb.spsums", "结算金额", 80, EnumFieldSummany.sum, "", false, false, true, "", "")
            });
            if (this.self.GetMenuPower.byViewcost)
            {
                // Cost ids here are 1013 and 1014, which do not collide with the 1001–1012 ids
                // above.
                list.Add(new CustomReportFields(1013, 0, "tb.j_cost", "成本价", 80, EnumFieldSummany.none, "", false, false, true, "", ""));
                list.Add(new CustomReportFields(1014, 0, "tb.jhsums", "成本金额", 80, EnumFieldSummany.sum, "", false, false, true, "", ""));
            }
            if (this.self.Params.CheckParameter("filter_styleattr_visible"))
            {
                BLReportBaseFieldsAttr attr = new BLReportBaseFieldsAttr();
                list.AddRange(attr.GetStyleFields("tb", true));
            }
            register.AddGroupFields(list);
            // There is a single cross axis, size (1006), and no type axis.
            register.AddCrossFields(new CustomReportFields[] { list.GetCrossItem(1006) });
            // Quantity (1007) is the summary field, matching the EnumFieldSummany.sum set on that
            // entry.
            register.AddSummanyFields(new CustomReportFields[] { list.GetSummanyItem(1007) });
            register.report_query = "Query";
            entity.Data = JsonHelper.ModelToJson(register);
            return entity;
        }

    }
    #endregion
}

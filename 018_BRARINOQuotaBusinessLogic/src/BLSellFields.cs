/*
 * Builds the layout and data for the two-dimensional (cross) detail report of a delivery document
 * and of a merged picking document. GetSubCrossFields and GetJhSubCross each return a
 * DefineReportRegister as JSON. It lists the grouping and value columns, picks one cross column
 * and one summed column, and stores the name of the matching query method in report_query. Query
 * and QueryJh return the rows for one document id through DASell. Some columns are added only for
 * certain users or request parameters, so the layout can differ between callers.
 */
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Quota.DataAccess;
using Cloud.Public.BusinessLogic.report;

namespace BRARINO.Quota.BusinessLogic
{
    /// <summary>
    /// 发货单界面字段业务管理
    /// </summary>
    [ApiAttr("发货单界面字段业务管理")]
    public class BLSellFields : BaseBusiness
    {
        /// <summary>
        /// 查询二维明细表
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity Query()
        {
            CloudDataEntity j = new CloudDataEntity();
            // The document id comes from the request parameter id and is checked as 单据编号 with
            // error code 301 before any connection is opened.
            string shopSellGuid = self.Get("id").Value;
            self.CheckStringParams("单据编号", shopSellGuid, true, 301);
            // The using block disposes the connection after the data access call, also when that
            // call throws.
            using (DbBase db = self.GetDbBase())
            {
                //调用销售数据访问对象中的二维插入对象方法
                DASell da = new DASell();
                // The rows come from DASell.insertCrossSubdata for this document id, and the
                // result is placed in Data unchanged.
                j.Data = da.insertCrossSubdata(db, shopSellGuid);
            }
            return j;
        }

        /// <summary>
        /// 查询合并捡一开单二维明细表
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity QueryJh()
        {
            CloudDataEntity j = new CloudDataEntity();
            string shopSellGuid = self.Get("id").Value;
            self.CheckStringParams("单据编号", shopSellGuid, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                //调用销售数据访问对象中的二维插入对象方法
                DASell da = new DASell();
                // Works like Query except that it calls insertCrossSubdata2; GetJhSubCross points
                // its report_query at this method.
                j.Data = da.insertCrossSubdata2(db, shopSellGuid);
            }
            return j;
        }


        /// <summary>
        /// 二维明细表数据源
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quota.sub.sellfields.get", "获取发货单二维明细查询")]
        public CloudDataEntity GetSubCrossFields()
        {
            CloudDataEntity j = new CloudDataEntity();

            // bycross marks the register as a cross report, and 不可设定显示列 means the user cannot
            // choose which columns are shown.
            DefineReportRegister reg = new DefineReportRegister();
            reg.bycross = true;
            reg.report_type = EnumDefineReport.不可设定显示列;

            //添加系统限制列
            CustomReportFieldsArray obj = new CustomReportFieldsArray();
            // Columns 1001 to 1006 pass true for the two flags after the expression, as grouping
            // columns do; 1007 to 1012 pass false and then true, as value columns do. Size (1006)
            // uses max(tb.size_order) as its expression instead of its own column.
            obj.AddRange(new CustomReportFields[]
            {
                new CustomReportFields(1001,0,"tb.styleid","款式编号", 100, EnumFieldSummany.编号, "tb.styleid", true, true, false,true,"",""),
        new CustomReportFields(1002,0,"tb.style_name","款式名称", 110, EnumFieldSummany.编号, "tb.style_name", true, true, false,"",""),
        new CustomReportFields(1003,0,"tb.style_help","助记码", 100, EnumFieldSummany.编号, "tb.style_help", true, true, false,"",""),

        new CustomReportFields(1004,0,"tb.colorid","颜色编号", 80, EnumFieldSummany.编号, "tb.colorid", true, true, false,true,"",""),
        new CustomReportFields(1005,0,"tb.color_name","颜色名称", 80, EnumFieldSummany.编号, "tb.color_name", true, true, false,"",""),
        new CustomReportFields(1006,0,"tb.sizeid","款式尺码", 60, EnumFieldSummany.编号, "max(tb.size_order)", true, true, false,"",""),

        new CustomReportFields(1007,0,"tb.nums","数量", 60, EnumFieldSummany.数量, "", false, false, true,"",""),
        new CustomReportFields(1008,0,"tb.x_price","现价", 60, EnumFieldSummany.编号, "", false, false, true,"",""),
        new CustomReportFields(1009,0,"tb.s_price","结算价", 60, EnumFieldSummany.编号, "", false, false, true,"",""),
        new CustomReportFields(1010,0,"tb.discount","折扣", 60, EnumFieldSummany.编号, "", false, false, true,"",""),
        new CustomReportFields(1011,0,"tb.xpsums","现价金额", 80, EnumFieldSummany.数量, "", false, false, true,"",""),
        new CustomReportFields(1012,0,"tb.spsums","结算金额", 80, EnumFieldSummany.数量, "", false, false, true,"","")
            });

            //供应商权限控制
            if (self.UserType == EnumUserType.供应商)
            {
                // Supplier users see the supplier column only when system parameter P1002023 is
                // false; every other user type always gets it.
                if (self.SystemParams.GetBoolean("P1002023") == false)
                {
                    obj.Add(new CustomReportFields(1013, 0, "supp.s_name", "供应商", 100, EnumFieldSummany.编号, "", false, false, false, true, "", ""));
                }
            }
            else
            {
                obj.Add(new CustomReportFields(1013, 0, "supp.s_name", "供应商", 100, EnumFieldSummany.编号, "", false, false, false, true, "", ""));
            }
            //成本权限
            if (self.GetMenuPower.byViewcost)
            {
                // The cost price and cost amount columns are added only when the menu permission
                // allows viewing cost.
                obj.Add(new CustomReportFields(1014, 0, "tb.j_cost", "成本价", 80, EnumFieldSummany.编号, "", false, false, true, "", ""));
                obj.Add(new CustomReportFields(1015, 0, "tb.jhsums", "成本金额", 80, EnumFieldSummany.数量, "", false, false, true, "", ""));
            }

            obj.AddRange(new CustomReportFields[]
            {
                new CustomReportFields(1015,0,"tb.bill_style_comment","单据款式备注", 100, EnumFieldSummany.编号, "tb.bill_style_comment", true, true, false,true,"",""),
            });

            //普通字段转换
            if (self.Params.CheckParameter("filter_styleattr_visible"))
            {
                // When filter_styleattr_visible is present, extra style attribute columns from
                // BLReportBaseFieldsAttr are appended with table alias tb.
                BLReportBaseFieldsAttr BLAttr = new BLReportBaseFieldsAttr();
                obj.AddRange(BLAttr.GetStyleFields("tb", true));
            }

            // This call comes after all conditional additions, so it registers whichever supplier,
            // cost and style attribute columns were added above.
            reg.AddGroupFields(obj);

            if (self.Params.CheckParameter("filter_input_order"))
            {
                // When filter_input_order is present, rows are ordered by max(show_boxid) instead
                // of the default order.
                reg.CustomOrderFields = "max(show_boxid)";
            }

            //指派交叉列、求和字段
            reg.AddCrossFields(new CustomReportFields[]{
                obj.GetCrossItem(1006)
                });
            // The size column 1006 was passed to AddCrossFields just above as the cross column,
            // and quantity 1007 becomes the summed value. Both are looked up by id in obj, so
            // these ids must stay in the list.
            reg.AddSummanyFields(new CustomReportFields[]{
                obj.GetSummanyItem(1007)
                });
            // report_query holds the name of the method in this class that supplies the rows for
            // this layout.
            reg.report_query = "Query";

            // The whole register is serialized with JsonHelper.ModelToJson and returned as Data.
            j.Data = JsonHelper.ModelToJson(reg);
            return j;
        }

        /// <summary>
        /// 二维明细表数据源
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quota.jhsub.sellfields.get", "获取合并捡货单二维明细查询")]
        public CloudDataEntity GetJhSubCross()
        {
            CloudDataEntity j = new CloudDataEntity();

            // Same register setup as GetSubCrossFields, but without the supplier, bill style
            // comment and input order options. The cost columns use ids 1013 and 1014 here.
            DefineReportRegister reg = new DefineReportRegister();
            reg.bycross = true;
            reg.report_type = EnumDefineReport.不可设定显示列;

            //添加系统限制列
            CustomReportFieldsArray obj = new CustomReportFieldsArray();
            obj.AddRange(new CustomReportFields[]
            {
                new CustomReportFields(1001,0,"tb.styleid","款式编号", 100, EnumFieldSummany.编号, "tb.styleid", true, true, false,true,"",""),
        new CustomReportFields(1002,0,"tb.style_name","款式名称", 110, EnumFieldSummany.编号, "tb.style_name", true, true, false,"",""),
        new CustomReportFields(1003,0,"tb.style_help","助记码", 100, EnumFieldSummany.编号, "tb.style_help", true, true, false,"",""),

        new CustomReportFields(1004,0,"tb.colorid","颜色编号", 80, EnumFieldSummany.编号, "tb.colorid", true, true, false,true,"",""),
        new CustomReportFields(1005,0,"tb.color_name","颜色名称", 80, EnumFieldSummany.编号, "tb.color_name", true, true, false,"",""),
        new CustomReportFields(1006,0,"tb.sizeid","款式尺码", 60, EnumFieldSummany.编号, "max(tb.size_order)", true, true, false,"",""),

        new CustomReportFields(1007,0,"tb.nums","数量", 60, EnumFieldSummany.数量, "", false, false, true,"",""),
        new CustomReportFields(1008,0,"tb.x_price","现价", 60, EnumFieldSummany.编号, "", false, false, true,"",""),
        new CustomReportFields(1009,0,"tb.s_price","结算价", 60, EnumFieldSummany.编号, "", false, false, true,"",""),
        new CustomReportFields(1010,0,"tb.discount","折扣", 60, EnumFieldSummany.编号, "", false, false, true,"",""),
        new CustomReportFields(1011,0,"tb.xpsums","现价金额", 80, EnumFieldSummany.数量, "", false, false, true,"",""),
        new CustomReportFields(1012,0,"tb.spsums","结算金额", 80, EnumFieldSummany.数量, "", false, false, true,"","")
            });
            //成本权限
            if (self.GetMenuPower.byViewcost)
            {
                obj.Add(new CustomReportFields(1013, 0, "tb.j_cost", "成本价", 80, EnumFieldSummany.编号, "", false, false, true, "", ""));
                obj.Add(new CustomReportFields(1014, 0, "tb.jhsums", "成本金额", 80, EnumFieldSummany.数量, "", false, false, true, "", ""));
            }

            //普通字段转换
            if (self.Params.CheckParameter("filter_styleattr_visible"))
            {
                BLReportBaseFieldsAttr BLAttr = new BLReportBaseFieldsAttr();
                obj.AddRange(BLAttr.GetStyleFields("tb", true));
            }

            reg.AddGroupFields(obj);

            //指派交叉列、求和字段
            reg.AddCrossFields(new CustomReportFields[]{
                obj.GetCrossItem(1006)
                });
            // As in GetSubCrossFields, size 1006 is the cross column and quantity 1007 is summed.
            reg.AddSummanyFields(new CustomReportFields[]{
                obj.GetSummanyItem(1007)
                });
            // Points the layout at QueryJh, which reads rows through insertCrossSubdata2.
            reg.report_query = "QueryJh";

            j.Data = JsonHelper.ModelToJson(reg);
            return j;
        }
    }
}

/*
 * Supplies field metadata and data for the quota (allocation) and sell bill query screens,
 * including a two-dimensional detail report. The two field getters call DAFieldsQuota and return
 * its field list as a JSON string in Data. GetSubCrossFields builds a cross report definition in
 * which sizes spread across columns and quantities are summed in the cells. It then sets
 * report_query to "Query", the method that reads bill numbers from "id" and returns the detail
 * data built by DAQuota.insertCrossSubdata.
 */
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using BRARINO.Quota.DataAccess;

namespace BRARINO.Quota.BusinessLogic
{
    [ApiAttr("配发界面字段业务管理")]
    public class BLQuotaFields : BaseBusiness
    {
        /// <summary>
        /// 获取配货单查询界面字段列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quota.qfields.get", "获取配货单查询界面字段列表")]
        public CloudDataEntity GetQuotaFields()
        {
            CloudDataEntity de = new CloudDataEntity();

            //查询界面字段
            DAFieldsQuota da = new DAFieldsQuota();
            // The field list is serialized to JSON here, so the caller gets a string in Data
            // rather than an object.
            de.Data = JsonHelper.ModelToJson(da.GetQuotaqFields());

            return de;
        }

        /// <summary>
        /// 获取发货单查询界面字段列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.sell.qfields.get", "获取发货单查询界面字段列表")]
        public CloudDataEntity GetSellFields()
        {
            CloudDataEntity de = new CloudDataEntity();

            //查询界面字段
            DAFieldsQuota da = new DAFieldsQuota();
            de.Data = JsonHelper.ModelToJson(da.GetSellqFields());

            return de;
        }

        /// <summary>
        /// 配货明细二维查询
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity Query()
        {
            CloudDataEntity de = new CloudDataEntity();

            // The "id" parameter holds the bill number(s) whose details are laid out as a cross
            // table; it is validated before any database connection is opened.
            string nos = self.Get("id").Value;
            self.CheckStringParams("单据编号", nos, true, 301);

            //明细数据信息
            using (DbBase db = self.GetDbBase())
            {
                var quota = new DAQuota();
                // The DbBase connection is scoped to the using block, so insertCrossSubdata must
                // finish its work before the connection is disposed.
                de.Data = quota.insertCrossSubdata(db, nos);
            }

            return de;
        }

        /// <summary>
        /// 配货明细二维查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quota.sub.crossfields.get", "获取配货单二维明细查询")]
        public CloudDataEntity GetSubCrossFields()
        {
            CloudDataEntity result = new CloudDataEntity();

            DefineReportRegister rp = new DefineReportRegister();
            // Setting bycross together with the Sub_Cross report type marks the definition as a
            // cross report, so the cross and summary field lists added below take effect.
            rp.bycross = true;
            rp.report_type = EnumDefineReport.Sub_Cross;

            CustomReportFieldsArray fieldList = new CustomReportFieldsArray();

            // The first constructor argument is a field ID that must stay unique, because the
            // cross and summary fields are picked later by ID (1006 and 1007). Field 1006 (size)
            // sorts by max(tb.size_order) instead of by its own value.
            fieldList.AddRange(new CustomReportFields[] {
                  new CustomReportFields(1001, 0, "tb.styleid", "款式编号", 100, EnumFieldSummany.NoSummany, "tb.styleid", true, true, false, true),
                  new CustomReportFields(1002, 0, "tb.style_name", "款式名称", 110, EnumFieldSummany.NoSummany, "tb.style_name", true, true, false),
                  new CustomReportFields(1003, 0, "tb.style_help", "助记码", 100, EnumFieldSummany.NoSummany, "tb.style_help", true, true, false),
                  new CustomReportFields(1004, 0, "tb.colorid", "颜色编号", 80, EnumFieldSummany.NoSummany, "tb.colorid", true, true, false, true),
                  new CustomReportFields(1005, 0, "tb.color_name", "颜色名称", 80, EnumFieldSummany.NoSummany, "tb.color_name", true, true, false),
                  new CustomReportFields(1006, 0, "tb.sizeid", "款式尺码", 60, EnumFieldSummany.NoSummany, "max(tb.size_order)", true, true, false),
                  new CustomReportFields(1007, 0, "tb.nums", "数量", 60, EnumFieldSummany.SUM, "", false, false, true),
                  new CustomReportFields(1008, 0, "tb.x_price", "现价", 60, EnumFieldSummany.NoSummany, "", false, false, true),
                  new CustomReportFields(1009, 0, "tb.s_price", "结算价", 60, EnumFieldSummany.NoSummany, "", false, false, true),
                  new CustomReportFields(1010, 0, "tb.discount", "折扣", 60, EnumFieldSummany.NoSummany, "", false, false, true),
                  new CustomReportFields(1011, 0, "tb.xpsums", "现价金额", 80, EnumFieldSummany.SUM, "", false, false, true),
                  new CustomReportFields(1012, 0, "tb.spsums", "结算金额", 80, EnumFieldSummany.SUM, "", false, false, true)
            });

            //判断是否显示成本信息(否则不显示)
            if (self.GetMenuPower.byViewcost)
            {
                // Cost columns are added only when the menu permission allows viewing cost;
                // otherwise they never reach the client.
                fieldList.Add(new CustomReportFields(1013, 0, "tb.j_cost", "成本价", 80, EnumFieldSummany.NoSummany, "", false, false, true));
                fieldList.Add(new CustomReportFields(1014, 0, "tb.jhsums", "成本金额", 80, EnumFieldSummany.SUM, "", false, false, true));
            }

            fieldList.AddRange(new CustomReportFields[] {
                  new CustomReportFields(1015, 0, "tb.bill_style_comment", "单据款式备注", 100, EnumFieldSummany.NoSummany, "tb.bill_style_comment", true, true, false, true),
            });

            //配置款式属性 - 款式属性配置
            if (self.Params.CheckParameter("filter_styleattr_visible"))
            {
                // Style attribute columns use the same "tb" alias as the fixed columns and are
                // appended only when the filter_styleattr_visible parameter is present.
                var bl = new Cloud.Public.BusinessLogic.report.BLReportBaseFieldsAttr();
                fieldList.AddRange(bl.GetStyleFields("tb",true));
            }

            // Every field goes into the group fields. The cross field is then taken by ID 1006
            // (size) and the summary field by ID 1007 (quantity), so both entries must remain in
            // fieldList.
            rp.AddGroupFields(fieldList);

            //交叉字段
            rp.AddCrossFields(new CustomReportFields[] { fieldList.GetCrossItem(1006) });
            //统计字段
            rp.AddSummanyFields(new CustomReportFields[] { fieldList.GetSummanyItem(1007) });

            rp.report_query = "Query";//设置默认的查询服务器端方法...

            result.Data = JsonHelper.ModelToJson(rp);

            return result;
        }
    }
}

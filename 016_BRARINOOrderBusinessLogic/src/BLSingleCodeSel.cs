/*
 * Serves the linked-order picker of the cashier screen: GetFields returns the grid's column
 * layout, and GetReportData returns rows that DASingleCodeSel builds from the request parameters.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.Order.DataAccess;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// 连单销售界面查询
    /// </summary>
    [ApiAttr("销售业务-收银界面-连单选择")]
    public class BLSingleCodeSel : BaseBusiness
    {

        #region >> 报表数据 <<

        /// <summary>
        /// 表格字段和参数
        /// </summary>
        /// <returns></returns>
        [ApiAttr(API = "business.singlecode.sel.fields.get", Title = "返回表格字段列表")]
        public CloudDataEntity GetFields()
        {
            CloudDataEntity r = new CloudDataEntity();
            // Each entry gives a numeric first argument, a data column name, a caption and an
            // optional width. The numeric arguments are not consecutive, and the grid columns
            // follow the listed order.
            CloudFieldList f = new CloudFieldList {
                new CloudFieldEntity(1, "code", "单据编号", 165),
                new CloudFieldEntity(1, "single_code", "连单号", 120),
                new CloudFieldEntity(2, "selltype", "销售类型"),
                new CloudFieldEntity(3, "employe_name", "营业员", 85),
                new CloudFieldEntity(4, "retail_class", "营业班次", 80),
                new CloudFieldEntity(5, "set_date", "销售日期", 130),
                new CloudFieldEntity(6, "znums", "销售数量"),
                new CloudFieldEntity(10, "spsums","结算金额"),
                new CloudFieldEntity(11, "fcalcsums", "实销金额"),
                new CloudFieldEntity(13, "centum", "本单积分"),
                new CloudFieldEntity(14, "vipcode", "会员卡号", 100),
                new CloudFieldEntity(16, "bill", "自编单号", 165),
                new CloudFieldEntity(17, "comment", "整单备注", 200)
            };
            r.Data = f.ModelToJson();
            return r;
        }

        /// <summary>
        /// 获取报表数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr(API = "business.singlecode.sel.data.get", Title = "返回数据")]
        public CloudDataEntity GetReportData()
        {
            CloudDataEntity r = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASingleCodeSel da = new DASingleCodeSel();
                // The data-access class receives the raw request parameters, and the connection is
                // disposed when the using block ends.
                r.Data = da.getReportData(db, self.Params);
            }
            return r;
        }
        #endregion
    
    }
}

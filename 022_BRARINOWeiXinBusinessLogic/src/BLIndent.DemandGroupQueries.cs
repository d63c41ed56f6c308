/*
 * Serves the wholesale demand order summary screens. One method returns the column layout for a
 * chosen summary type. One returns a 12-row page of summarised rows plus totals, and one returns
 * both columns and a page of drill-down rows for a single style. The two data methods pass a
 * temporary table name from self.GetTempTable to DAIndent, then read totals or the drill-down page
 * under that same name. Each method checks its required request value with CheckStringParams and
 * code 301 before building output, and returns its payload as JSON in CloudDataEntity.Data.
 */
using Cloud.Public;
using Cloud.Public.Domain;
using Cloud.Public.Entity;
using Cloud.ALiYun.Entity;
using Cloud.NetPay.Entity;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 商品需求订单的业务类
    /// </summary>
    public partial class BLIndent: BaseBusiness
    {
        /// <summary>
        /// 按汇总查询批发需求订单的字段列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indentbygroup.fields.get", "批发需求订单按汇总字段列查询")]
        public CloudDataEntity GetWholeSaleIndentByGroupFields()
        {
            var result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                // group_type selects the column set; CheckStringParams is told the value is
                // required and given code 301, so validation happens before any columns are built.
                var groupType = self.Get("group_type").Value;
                self.CheckStringParams("汇总类型", groupType, true, 301);

                // A group type matching neither branch leaves this list empty, and the empty list
                // is still serialised, so the client receives an empty column array rather than an
                // error.
                List<FieldsEntity> fields = new List<FieldsEntity>();
                if (groupType == "按款式汇总")
                {
                    // Style summary, 13 columns: the row-number column carries the SumType label
                    // 合计 for the totals row, the supplier column uses count, and the eight
                    // quantity columns use sum with NullZero set.
                    fields.Add(new FieldsEntity { Name = "#", Width = 45, Field = "xuhao", Fixed = true, SumType = "合计" });
                    fields.Add(new FieldsEntity { Name = "厂商", Width = 90, Field = "supplier_name", Fixed = true, SumType = "count" });
                    fields.Add(new FieldsEntity { Name = "图", Width = 50, Field = "image_url", Fixed = true, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "款式编号", Width = 170, Field = "styleid", Fixed = true, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "名称", Width = 170, Field = "style_name", Fixed = true, SumType = "" });
                    // In this layout the first six columns, up to and including znums, are Fixed;
                    // every quantity column after it is not.
                    fields.Add(new FieldsEntity { Name = "需求数", Width = 70, Field = "znums", Fixed = true, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配货数", Width = 70, Field = "ph_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "发货数", Width = 70, Field = "pf_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "结案数", Width = 70, Field = "over_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "实发数", Width = 70, Field = "sf_znums", Fixed = false, SumType = "sum", NullZero = true });
                }
                else if (groupType == "按明细汇总")
                {
                    // Detail summary, 16 columns: adds clothingid, color_name and sizeid to the
                    // style columns. The four style-identifying columns set Group to an empty
                    // string instead of a SumType, and znums is no longer Fixed.
                    fields.Add(new FieldsEntity { Name = "#", Width = 45, Field = "xuhao", Fixed = true, SumType = "合计" });
                    fields.Add(new FieldsEntity { Name = "厂商", Width = 90, Field = "supplier_name", Fixed = true, SumType = "count" });
                    fields.Add(new FieldsEntity { Name = "款号", Width = 110, Field = "clothingid", Fixed = true, Group = ""});
                    fields.Add(new FieldsEntity { Name = "图", Width = 50, Field = "image_url", Fixed = true, Group = "" });
                    fields.Add(new FieldsEntity { Name = "款式编号", Width = 85, Field = "styleid", Fixed = true, Group = "" });
                    fields.Add(new FieldsEntity { Name = "名称", Width = 140, Field = "style_name", Fixed = true, Group = "" });
                    fields.Add(new FieldsEntity { Name = "颜色", Width = 60, Field = "color_name", Fixed = false, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "尺码", Width = 60, Field = "sizeid", Fixed = false, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "需求数", Width = 70, Field = "znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配货数", Width = 70, Field = "ph_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "发货数", Width = 70, Field = "pf_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "结案数", Width = 70, Field = "over_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "实发数", Width = 70, Field = "sf_znums", Fixed = false, SumType = "sum", NullZero = true });

                    result.Data = JsonHelper.ModelToJson(fields);
                }
                // Serialises whichever list was built; in the detail branch this replaces the
                // identical value already assigned just above.
                result.Data = JsonHelper.ModelToJson(fields);
            }
            return result;
        }


        /// <summary>
        /// 按汇总指批发需求订单数据列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indentbygroup.page.get", "批发需求订单按明细查询")]
        public CloudDataEntity GetWholeSaleIndentInfoByGroup()
        {
            var result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                // The group type is checked here, then reaches the data layer twice: as the last
                // argument and again inside self.Params.
                var groupType = self.Get("group_type").Value;
                self.CheckStringParams("汇总类型", groupType, true, 301);
                // dataSource is always 1 in this method and is handed unchanged to DAIndent.
                int dataSource = 1;
                string tempTable = self.GetTempTable;
                // Reads the current user's by_editdis value from b_employe by employee code
                // self.UserId; isnull turns a NULL column into 0 before it is read as an int and
                // passed to the data layer.
                var userInfo = db.QueryItem(@"select isnull(by_editdis,0) as by_editdis from b_employe where code = @code", self.UserId.Q());


                var service = new DAIndent();
                var page = new DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                // Page size is fixed at 12 rows whatever the request says; only pageindex comes
                // from the request.
                int pageSize = 12;
                page.PageSize = pageSize;

                // Image base path is the UpdateUrl setting followed by /UploadFiles/styleimage/,
                // handed to the data layer with the paging, filter and user values.
                var path = ConfigHelper.GetValue("UpdateUrl")  + "/UploadFiles/styleimage/";
                // The DbPageTable returned by the data layer replaces the one built above and
                // supplies both the rows and RecordCount used below.
                page = service.GetWholeSaleIndentInfoByGroup(db, page, self.Params, dataSource, tempTable, path, userInfo.GetInt32("by_editdis"), groupType);

                var obj = new DbObject();
                obj.Add("Data", page.ToJson());
                // Totals are requested with the same tempTable name, after the page call, and are
                // returned beside the page under the key Sums.
                obj.Add("Sums", JsonHelper.ModelToJson(service.GetWholeSaleIndentBySummeryBySub(db, tempTable)));

                result.Data = JsonHelper.ModelToJson(obj);
                // RecordCount here holds a page count, by ceiling division: 25 rows gives (25 +
                // 11) / 12 = 3, 24 rows gives 2, and 0 rows gives 0. The drill-down method below
                // returns a row count instead.
                result.RecordCount = (page.RecordCount + pageSize - 1) / pageSize;
            }

            return result;
        }


        /// <summary>
        /// 按汇总指批发需求订单数据列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indentbygroup.sub.page.get", "批发需求订单按明细查询")]
        public CloudDataEntity GetWholeSaleIndentInfoByGroupSub()
        {
            var result = new CloudDataEntity();

            // style_id is checked before a connection is opened, so a missing value is rejected
            // without touching the database.
            var styleId = self.Get("style_id").Value;
            self.CheckStringParams("款式编号", styleId, true, 301);

            using (var db = self.GetDbBase())
            {
                var service = new DAIndent();

                var fields = new List<FieldsEntity>();

                // dtype_name picks the drill-down layout: 按SKU, 按单 or 按客户. Any other value leaves
                // the list empty, yet the query below still runs and returns rows with an empty
                // Fields array.
                if (self.Get("dtype_name").Value == "按SKU")
                {
                    // By-SKU layout, 15 columns: colorid and color_name share Level 颜色, the same
                    // way the code and name pairs of each depot share 发货地 and 收货地 in the by-order
                    // layout.
                    fields.Add(new FieldsEntity { Name = "#", Width = 40, Field = "sys_row_number", Fixed = true, Level = "" });
                    fields.Add(new FieldsEntity { Name = "款号", Width = 120, Field = "clothingid", Fixed = true, Level = "" });
                    fields.Add(new FieldsEntity { Name = "款式编号", Width = 95, Field = "styleid", Fixed = false, Level = "" });
                    fields.Add(new FieldsEntity { Name = "款式名称", Width = 95, Field = "style_name", Fixed = false, Level = "" });
                    fields.Add(new FieldsEntity { Name = "颜色", Width = 75, Field = "colorid", Fixed = false, Level = "颜色" });
                    fields.Add(new FieldsEntity { Name = "颜色", Width = 75, Field = "color_name", Fixed = false, Level = "颜色" });
                    fields.Add(new FieldsEntity { Name = "尺码", Width = 55, Field = "sizeid", Fixed = false, Level = "" });
                    fields.Add(new FieldsEntity { Name = "需求数", Width = 70, Field = "znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配货数", Width = 70, Field = "ph_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "发货数", Width = 70, Field = "pf_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "结案数", Width = 70, Field = "over_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "实发数", Width = 70, Field = "sf_znums", Fixed = false, SumType = "sum", NullZero = true });
                }
                else if (self.Get("dtype_name").Value == "按单")
                {
                    // By-order layout: eight Fixed identifying columns (date, batch, customer,
                    // both depots), the same eight summed quantity columns as the other layouts,
                    // then six unfixed document columns ending with the document code.
                    fields.Add(new FieldsEntity { Name = "#", Width = 55, Field = "sys_row_number", Click = false, Fixed = true });
                    fields.Add(new FieldsEntity { Name = "日期", Width = 70, Field = "set_date", Fixed = true, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "批次", Width = 70, Field = "boxid", Fixed = true, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "客户", Width = 120, Field = "customer_name", Fixed = true, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "发货地编号", Width = 100, Field = "setdepotid", Level = "发货地", Click = false, Fixed = true });
                    fields.Add(new FieldsEntity { Name = "发货地名称", Width = 120, Field = "setdepot_name", Level = "发货地", Click = false, Fixed = true });
                    fields.Add(new FieldsEntity { Name = "收货地编号", Width = 100, Field = "depotid", Level = "收货地", Click = false, Fixed = true });
                    fields.Add(new FieldsEntity { Name = "收货地名称", Width = 120, Field = "depot_name", Level = "收货地", Click = false, Fixed = true });

                    fields.Add(new FieldsEntity { Name = "需求数", Width = 70, Field = "znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配货数", Width = 70, Field = "ph_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "发货数", Width = 70, Field = "pf_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "结案数", Width = 70, Field = "over_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "实发数", Width = 70, Field = "sf_znums", Fixed = false, SumType = "sum", NullZero = true });

                    fields.Add(new FieldsEntity { Name = "单据类型", Width = 110, Field = "selltype", Fixed = false, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "创建人", Width = 70, Field = "cr_name", Fixed = false, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "创建时间", Width = 70, Field = "cr_date", Fixed = false, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "备注", Width = 130, Field = "comment", Fixed = false, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "开单批次号", Width = 95, Field = "order_boxid", Fixed = false, SumType = "" });
                    fields.Add(new FieldsEntity { Name = "单号", Width = 170, Field = "code", Fixed = false, SumType = "" });
                }
                else if (self.Get("dtype_name").Value == "按客户")
                {
                    // By-customer layout: row number and customer name, followed by the eight
                    // summed quantity columns.
                    fields.Add(new FieldsEntity { Name = "#", Width = 55, Field = "sys_row_number", Click = false, Fixed = true });
                    fields.Add(new FieldsEntity { Name = "客户", Width = 90, Field = "customer_name", Click = false, Fixed = true });

                    fields.Add(new FieldsEntity { Name = "需求数", Width = 70, Field = "znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配货数", Width = 70, Field = "ph_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "发货数", Width = 70, Field = "pf_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "结案数", Width = 70, Field = "over_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需配差", Width = 70, Field = "xpcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "需发差", Width = 70, Field = "xfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "配发差", Width = 70, Field = "pfcy_znums", Fixed = false, SumType = "sum", NullZero = true });
                    fields.Add(new FieldsEntity { Name = "实发数", Width = 70, Field = "sf_znums", Fixed = false, SumType = "sum", NullZero = true });
                }

                // This name is both passed to the service call and used as the FROM table of the
                // SELECT below, so the service call must run before the page query.
                string tempTable = self.GetTempTable;
                
                var path = ConfigHelper.GetValue("UpdateUrl")  + "/UploadFiles/styleimage/";
                // Receives the style id, temp table name, image base path and all request
                // parameters; the page query afterwards reads only from the table of that name.
                service.GetWholeSaleIndentInfoByGroupSub(db, styleId, tempTable, path, self.Params);

                // Unlike the summary page, the page size here comes from the request's pagenumber
                // value.
                var pagenumber = self.Get("pagenumber").AsInt32;

                var page = new DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                int pageSize = pagenumber;
                page.PageSize = pagenumber;

                var sql = new StringBuilder();
                
                // Selects every column of the temp table; neither dtype_name nor the chosen layout
                // changes this SQL, so returned columns depend only on that table.
                sql.AppendLine("SELECT * FROM " + tempTable + " AS a");
                
                page.Sql = sql.ToString();
                // Paging is keyed on xuhao, while all three layouts display sys_row_number as
                // their # column.
                page.PrimaryKey = "xuhao";
                page = db.PageQuery(page, new k());

                var obj = new DbObject();
                // Columns and rows travel together in one object, so this drill-down needs no
                // separate field-list call, unlike the summary page.
                obj.Set("Fields", JsonHelper.ModelToJson(fields));
                obj.Add("Data", JsonHelper.ModelToJson(page.Data));

                result.Data = JsonHelper.ModelToJson(obj);
                // RecordCount is the raw row count from PageQuery, not a page count as in the
                // summary method above.
                result.RecordCount = page.RecordCount;
            }

            return result;
        }
    }
}

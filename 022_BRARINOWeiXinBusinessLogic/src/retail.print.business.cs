/*
 * Serves print data in three ways. It reads the stored print formats and switches which one is
 * enabled for each print type. It returns a fixed field layout for one retail slip format. It also
 * builds ordered lists of printer commands, each a DbObject whose Type_Name is print, setAlign,
 * setSize, fillLine, family or pageCount, for retail sales, wholesale sales, store transfers and
 * replenishment orders. The command builders check request values through self, load headers and
 * temporary tables through DAPrint, align columns with padRightEx, record the print through a
 * DAPrint update and return the list as JSON. A separate rendering path downloads a FastReport
 * template, binds DataTables to its bands, exports it, turns it pure black and white, trims the
 * bottom margin and returns PNG bytes.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Collections.Generic;
using BRARINO.WeiXin.DataAccess;
using Cloud.ALiYun.Entity;
using System.IO;
using System.Data;
using System.Drawing;
using System.Text;
using Cloud.WeiXin.Entity;
using System.Linq;
using System.Net;
using System.Drawing.Imaging;
using System.Diagnostics;
using FastReport;
using FastReport.Data;
using FastReport.Export;
using FastReport.Export.Image;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 业务逻辑层 - 打印
    /// </summary>
    public class BLPrint : BaseBusiness
    {
        /// <summary>
        /// 获取打印格式配置
        /// </summary>
        /// <returns>BaseEntity</returns>
        [ApiAttr("business.weixin.print.setting.get", "获取打印格式配置")]
        public CloudDataEntity GetCashierPrintSetting()
        {
            var result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                // Returns every row of plat_weixin_print with no filter, disabled rows included,
                // so the caller sees all formats of each print_type together with the byenable
                // flag that marks the active one.
                var dataTable = db.Query(@"SELECT a.id,a.print_type,a.print_format,byenable FROM plat_weixin_print AS a");

                result.Data = JsonHelper.ModelToJson(dataTable);
            }

            return result;
        }

        /// <summary>
        /// 修改打印格式配置
        /// </summary>
        /// <returns>BaseEntity</returns>
        [ApiAttr("business.weixin.print.setting.edit", "修改打印格式配置")]
        public CloudDataEntity EditCashierPrintSetting()
        {
            // Makes the chosen format the only enabled one within its print_type. The row's type
            // is read first. Then, in one transaction, every row of that type is cleared and the
            // chosen id is set. GetCashierPrintFormat depends on this to find a single enabled row
            // per type. On success the result carries no data.
            var result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var print_id = self.Get("id").Value;
                // The type has to be read before the updates because the clearing statement is
                // scoped by it; the id comes straight from the request and is passed only as a
                // query parameter.
                var printObj = db.QueryItem(@"SELECT a.print_type FROM plat_weixin_print AS a WHERE a.id = @id", new { id = print_id});

                // Both updates share one transaction, so the clear and the set are committed
                // together by the Commit below.
                db.BeginTransaction();
                db.Execute(@"
UPDATE a SET a.byenable = 0
FROM plat_weixin_print AS a 
WHERE a.print_type = @print_type", new { print_type = printObj.GetString("print_type")});
                // This runs after the clear, so the chosen row ends with byenable = 1 even though
                // the clear matched it too; swapping the two statements would leave the whole type
                // with nothing enabled.
                db.Execute(@"
UPDATE a SET a.byenable = 1
FROM plat_weixin_print AS a 
WHERE a.id = @id", new { id = print_id });
                db.Commit();
            }

            return result;
        }

        /// <summary>
        /// 获取启用打印格式
        /// </summary>
        /// <returns>BaseEntity</returns>
        [ApiAttr("business.weixin.print.format.item.get", "获取启用打印格式")]
        public CloudDataEntity GetCashierPrintFormat()
        {
            var result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                // Groups the enabled rows by print_type and returns one row per type. MAX picks
                // the largest format and id if a type somehow has several enabled rows, and ISNULL
                // makes a NULL byenable count as disabled. Example: rows (id 3, type A, enabled)
                // and (id 5, type A, disabled) give one row for A with id 3.
                var dataTable = db.Query(@"
SELECT a.print_type,MAX(a.print_format) AS print_format,MAX(a.id) AS id
FROM plat_weixin_print AS a 
WHERE ISNULL(byenable, 0) = 1
GROUP BY a.print_type", new { });

                result.Data = JsonHelper.ModelToJson(dataTable);
            }

            return result;
        }


        /// <summary>
        /// 销售小票打印格式
        /// </summary>
        /// <returns>BaseEntity</returns>
        [ApiAttr("business.weixin.print.retail.fields.get", "销售小票打印格式")]
        public CloudDataEntity GetCashierRetailFields()
        {
            var result = new CloudDataEntity();

            // filter_format goes through CheckStringParams with the required flag and code 301
            // before it is compared. Only the literal format001 yields a layout; any other
            // accepted value serializes an empty list instead of raising an error.
            string filter_format = self.Get("filter_format").Value;
            self.CheckStringParams("格式编码", filter_format, true, 301);

            List<PrintFieldsEntity> fields = new List<PrintFieldsEntity>();

            if (filter_format == "format001")
            { 
                fields = RetailColumnsFormat1();
            }

            result.Data = JsonHelper.ModelToJson(fields);
            return result;
        }

        /// <summary>
        /// 蓝牙打印格式
        /// </summary>
        /// <returns>BaseEntity</returns>
        [ApiAttr("business.weixin.cashier.lyprn.get", "收银-蓝牙打印格式")]
        public CloudDataEntity GetCashierLyPrnData()
        {
            // Builds the command list for a retail sale slip. Only the format name 销售单 produces
            // commands; any other value falls through and returns an empty JSON array. All four
            // request values are checked before any database work. The item table's column widths
            // scale with print_width, and the sale is marked as printed only after the whole list
            // has been built.
            var result = new CloudDataEntity();

            string check_id = self.Get("id").Value;
            self.CheckStringParams("单据编号", check_id, true, 301);
            string format_name = self.Get("filter_format").Value;
            self.CheckStringParams("格式编码", format_name, true, 301);
            string operator_id = self.Get("print_name").Value;
            self.CheckStringParams("打印人", operator_id, true, 301);

            string filter_print_width = self.Get("print_width").Value;
            self.CheckStringParams("打印宽度", filter_print_width, true, 301);

            // font_for01 is the character budget for one printed line; 28 stays in force for every
            // print_width other than 58 and 80.
            double font_for01 = 28;

            // (58 - 2) / 2 is integer arithmetic and gives 28, so a 58 width gets the same budget
            // as the default and takes the unscaled branch below.
            if (filter_print_width == "58") { font_for01 = (58 - 2) / 2; }
            // A width of 80 gives a budget of 44, which forces the proportional rescale of the
            // item column widths.
            if (filter_print_width == "80") { font_for01 = 44; }

            DAPrint daPrint = new DAPrint();

            //单据数据
            var primaryData = new DbArray();

            string company_name = "";
            // The company name comes from the master database on its own connection, which is
            // opened and closed before the base database is touched.
            using (var db_prod = self.GetDbMaster())
            {
                company_name = daPrint.GetCompanyName(db_prod);
            }

            DbObject dbConfig = null;

            using (var db = self.GetDbBase())
            {
                //销售单
                if (format_name == "销售单")
                {
                    //创建一系列临时表
                    string temp_retail_main = self.GetTempTable + "M";
                    // Each of the five temporary table names is the shared base name plus its own
                    // letter, so the names stay distinct from one another.
                    string temp_retail_sub = self.GetTempTable + "S";
                    string temp_retail_sub2 = self.GetTempTable + "E";
                    string temp_retail_sub3 = self.GetTempTable + "K";
                    string temp_retail_sub4 = self.GetTempTable + "T";

                    // Fills the five temporary tables for check_id. Every later query in this
                    // branch reads from them, so this call has to come before the first SELECT.
                    daPrint.GetPrintDepotReceipt(db, temp_retail_main, temp_retail_sub, temp_retail_sub2, temp_retail_sub3, temp_retail_sub4, check_id);
                    // dbConfig stores the five table names under fixed keys.
                    dbConfig = new DbObject();
                    dbConfig.Add("main_table", temp_retail_main);
                    dbConfig.Add("sub_table", temp_retail_sub);
                    dbConfig.Add("sub_table2", temp_retail_sub2);
                    dbConfig.Add("sub_table3", temp_retail_sub3);
                    dbConfig.Add("sub_table4", temp_retail_sub4);


                    // The header values used below all come from this one returned row: depot,
                    // clerk, slip code, totals, member data, store contact and comment.
                    var mainObj = db.QueryItem("SELECT * FROM " + temp_retail_main);

                    //打印型号
                    string print_model = "";

                    // Commands are appended in print order: font family and page count first, then
                    // the centered title at normal 1 by 1 size, then left-aligned header lines.
                    primaryData.Add(new DbObject() { { "Type_Name", "family" }, { "Value", "A" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "pageCount" }, { "Value", "1"} });

                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "ct" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    // The title joins the company name read from the master database with the
                    // fixed slip label.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", company_name + "销售单" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "lt" } });

                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "店铺:" + mainObj.GetString("depot_name") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "营业员:" + mainObj.GetString("empname") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "小票号:" + mainObj.GetString("code") } });
                    // fillLine entries carry no Value; they mark the section breaks between
                    // header, items, totals, payments and footer.
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    // Relative widths of the five item columns (barcode, quantity, price,
                    // discount, settlement price). They sum to 29 and are rescaled when the budget
                    // is not 28.
                    int[] originalRatios = { 8, 3, 7, 4, 7 };
                    int[] results = new int[5];

                    // With the default budget of 28 the ratios are used directly as column widths,
                    // unscaled.
                    if (font_for01 == 28)
                    {
                        results = originalRatios;
                    }
                    else
                    {
                        // Largest-remainder apportionment: each ratio is scaled to the new total
                        // and floored, then the leftover units go to the columns with the biggest
                        // fractional parts, so the widths add up exactly to newTotal. Example with
                        // budget 44: the exact shares are 12.14, 4.55, 10.62, 6.07 and 10.62.
                        // Their floors 12, 4, 10, 6, 10 sum to 42. The two leftover units go to
                        // indices 2 and 4 (fraction .62 each), giving 12, 4, 11, 6, 11 = 44.
                        int ratioSum = originalRatios.Sum();
                        int newTotal = Convert.ToInt32(font_for01);

                        // 计算每个参数的精确占比（浮点数运算）
                        double[] exactRatios = originalRatios.Select(r => (double)r * newTotal / ratioSum).ToArray();

                        // 对每个参数的分配结果向下取整
                        results = exactRatios.Select(v=>(int)Math.Floor(v)).ToArray();

                        // 计算取整后的总和
                        int totalAfter = results.Sum();

                        // 计算剩余配额
                        int remainder = newTotal - totalAfter;

                        // 按小数部分大小降序排列的索引
                        int[] sortedIndices = Enumerable.Range(0, originalRatios.Length)
                            .OrderByDescending(i => exactRatios[i] - results[i])
                            .ToArray();

                        // 分配剩余配额：优先给小数部分大的参数加1
                        for (int i = 0; i < remainder; i++)
                        {
                            // Each floor loses less than one unit, so remainder is below the
                            // column count and sortedIndices[i] stays in range. OrderByDescending
                            // is stable, so on a tie the lower index gets its unit first.
                            results[sortedIndices[i]]++;
                        }
                    }

                    //产品数据
                    string product_head = (padRightEx("条码 ", results[0]))
                        + (padRightEx("数量 ", results[1]))
                        + (padRightEx("现价 ", results[2]))
                        + (padRightEx("折扣 ", results[3]))
                        + (padRightEx("结算价",  results[4]));
                    // The header row uses the same widths as the item rows so the figures line up
                    // under their labels. padRightEx counts each non-ASCII character as two
                    // columns, so the two-character barcode label plus a space fills 5 of its
                    // width.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", product_head } });
                    // Each item prints two lines. First comes the style code and name,
                    // left-aligned. Then come the figures, centered, with the first column left
                    // blank so the values sit under quantity, price, discount and settlement
                    // price.
                    var productData = db.Query("SELECT * FROM " + temp_retail_sub);
                    foreach (var item in productData)
                    {
                        primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "lt" } });
                        primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", item.GetString("款号") + " " + item.GetString("款式名称") } });
                        primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "ct" } });
                        // Prices are formatted with two decimals by F2, while quantity is printed
                        // as stored. A value longer than its width is not cut, so it pushes the
                        // columns after it to the right.
                        string strData = (padRightEx(" ", results[0])) + (padRightEx(item.GetString("数量") + " ", results[1]))
                            + (padRightEx(item.GetDecimal("现价").ToString("F2") + " ", results[2])) + (padRightEx(item.GetDecimal("折扣").ToString("F2") + " ", results[3]))
                            + (padRightEx(item.GetDecimal("结算价").ToString("F2"), results[4]));
                        primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", strData } });

                    }
                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "lt" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    // Each totals line splits the budget into two halves, and each half is padded
                    // to Math.Round(font_for01 / 2) columns: 14 for a budget of 28 and 22 for 44.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx("总数量:" + mainObj.GetString("znums"), Convert.ToInt32(Math.Round(font_for01 / 2)))) + padRightEx("付款合计:" + mainObj.GetDecimal("spsums").ToString("F2"), Convert.ToInt32(Math.Round(font_for01 / 2))) } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx("原价:" + mainObj.GetDecimal("xpsums").ToString("F2"), Convert.ToInt32(Math.Round(font_for01 / 2))) + padRightEx("折让:" + mainObj.GetDecimal("dispsums").ToString("F2"), Convert.ToInt32(Math.Round(font_for01 / 2)))) } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    //付款方式
                    var payData = db.Query("SELECT * FROM " + temp_retail_sub3);
                    // Only the first payment row carries the label. Later rows are indented by
                    // nine spaces, which is the printed width of that label (four wide characters
                    // at two columns each, plus the colon), so the payment methods line up under
                    // one another.
                    foreach (var item in payData)
                    {
                        if (payData.IndexOf(item) == 0)
                        {
                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "收款方式:" + item.GetString("sky") } });
                        }
                        else 
                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", new string(' ', 9) + item.GetString("sky")} });
                    }
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "实收:" + mainObj.GetDecimal("ssums").ToString("F2") } });

                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx("实收:" + mainObj.GetDecimal("ssums").ToString("F2"), Convert.ToInt32(Math.Round(font_for01 / 2)))) + "应收:" + mainObj.GetDecimal("spsums").ToString("F2") } });
                    

                    // The member card, points and balance lines are added unconditionally, with no
                    // check for a sale that has no member.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "会员卡号:" + mainObj.GetString("vipcode") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "本单积分:" + mainObj.GetDecimal("bd_centum").ToString("F2")} });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "总积分:" + mainObj.GetDecimal("centum").ToString("F2")  } });

                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "储值余额:" + mainObj.GetDecimal("balance").ToString("F2")} });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "赠送余额:" + mainObj.GetDecimal("waysums").ToString("F2")} });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "电话号码:" + mainObj.GetString("st_phone") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "地址:" + mainObj.GetString("st_add") } });

                    // The print time is taken from self.GetDate when the list is built, not from a
                    // value stored on the sale.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "打印时间:" + self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") } });

                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "备注:" + mainObj.GetString("comment") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });

                    // The print is recorded only after every command has been built, so an
                    // exception earlier in this block leaves the sale unmarked. The record is
                    // keyed by check_id and the logged-in username, not by the print_name request
                    // value.
                    daPrint.UpdateWholeSaleRetailPrintStates(db, check_id, self.UserInfo.GetString("username"));

                }
            }

            // Serialized after the base connection's using block has closed; an unmatched format
            // name reaches this point with an empty array.
            result.Data = JsonHelper.ModelToJson(primaryData);
            return result;
        }

        /// <summary>
        /// Builds the template URL from the UpdateUrl configuration value, the print upload folder
        /// and prn_name, and forces a .frx extension. It then renders the template through
        /// ExportReportForThermalPrinter and returns the bytes as a data URI string. Example: a
        /// prn_name of slip.txt is fetched as slip.frx in that folder.
        /// </summary>
        private string PrintFastReport(string prn_name, DataTable main_table, DataTable sub_table, DataTable sub_table2,
            DataTable sub_table3, DataTable sub_table4, DataTable sub_table5, DataTable sub_table6, DataTable sub_table7) 
        {

            string reportPath = ConfigHelper.GetValue("UpdateUrl")+"/UploadFiles/print/" + prn_name;
            string xmlPath = Path.ChangeExtension(reportPath, ".frx");

            byte[] reportData = ExportReportForThermalPrinter(xmlPath, main_table,
                sub_table, sub_table2, sub_table3, sub_table4, sub_table5, sub_table6, sub_table7);

            // The image/png prefix matches ImageToBytes, which always encodes PNG even though the
            // report is first exported as JPEG.
            string base64 = "data:image/png;base64," + Convert.ToBase64String(reportData);
            return base64;
        }

        /// <summary>
        /// 蓝牙打印格式
        /// </summary>
        /// <returns>BaseEntity</returns>
        [ApiAttr("business.weixin.wholesale.lyprn.get", "蓝牙打印格式")]
        public CloudDataEntity GetWholeSaleLyPrnData()
        {
            // Builds command lists for four document kinds chosen by filter_format: wholesale
            // sale, store transfer in, store transfer out and replenishment. The branches are
            // separate if statements on distinct literals, so at most one runs, and an unmatched
            // name returns an empty array. Each branch prints a large centered title, header
            // lines, a size-grid table built from a temporary table, totals and a footer, then
            // records the print through its own DAPrint update.
            var result = new CloudDataEntity();

            string check_id = self.Get("id").Value;
            self.CheckStringParams("单据编号", check_id, true, 301);
            string format_name = self.Get("filter_format").Value;
            self.CheckStringParams("格式编码", format_name, true, 301);
            string operator_id = self.Get("print_name").Value;
            self.CheckStringParams("打印人", operator_id, true, 301);

            DAPrint daPrint = new DAPrint();

            //单据数据
            var primaryData = new DbArray();

            string company_name = "";
            using (var db_prod = self.GetDbMaster())
            {
                company_name = daPrint.GetCompanyName(db_prod);
            }

            using (var db = self.GetDbBase())
            {
                //销售单
                if (format_name == "销售单")
                {
                    // The wholesale header row; batch, date, customer, clerk, status, totals,
                    // balances, remarks and store address are all read from it by column name
                    // below.
                    DbObject mainObj = daPrint.GetPrintWholeSaleRetailMainInfo(db, check_id);

                    //基本信息表
                    #region 数据
                    #region 基本信息
                    primaryData.Add(new DbObject() { { "Type_Name", "pageCount" }, { "Value", "1" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });

                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "ct" } });
                    // The title is printed at double width and height, then the size is reset to 1
                    // by 1 for the body. Later setSize 1 by 2 pairs make selected lines double
                    // height only.
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 2 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "PELTEREL 销售单" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "lt" } });
                    string batch = "批次:" + mainObj.GetString("批次号");
                    string date = "日期:" + mainObj.GetDateTime("日期").ToString("yyyy-MM-dd HH:mm:ss");
                    // Two-field header lines pad the left field to 31 columns and append the right
                    // field unpadded, so every right field starts at the same column.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx(batch, 31)) + date } });
                    batch = "客户:" + mainObj.GetString("客户名称");
                    date = "店员:" + mainObj.GetString("营业员编号");
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx(batch, 31)) + date } });
                    batch = "客户电话:" + mainObj.GetString("客户手机号");
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", batch } });
                    batch = "客户地址:" + mainObj.GetString("客户地址");
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", batch } });
                    //搞一个虚线
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    #endregion

                    #region 组装独立的尺码组
                    //临时表
                    string temp_size_group = self.GetTempTable;

                    // Fills the temporary table with this document's size-group rows. The queries
                    // below read its SType, KeyId and SizeId columns.
                    daPrint.GetPrintWholeSaleRetailSizeGroupInfo(db, check_id, temp_size_group);

                    //尺码组
                    var size_columns = db.Query("SELECT KeyId FROM " + temp_size_group + " GROUP BY KeyId");

                    // Builds two comma lists from the distinct KeyId values: one for the PIVOT IN
                    // clause, and one of MAX(k) AS k aggregates. Example: KeyIds k1 and k2 give
                    // k1,k2 and MAX(k1) AS k1,MAX(k2) AS k2 once TrimEnd removes the trailing
                    // comma.
                    StringBuilder size_columns_search = new StringBuilder();
                    StringBuilder size_columns_agg_fileds = new StringBuilder();
                    // With no KeyId rows the whole size table is skipped, because an empty IN list
                    // would not be valid SQL; the slip then goes straight from the header to the
                    // totals.
                    if (size_columns.Count > 0)
                    {
                        foreach (var item in size_columns)
                        {
                            size_columns_search.Append(item.GetString("KeyId")+",");
                            size_columns_agg_fileds.Append("MAX(" + item.GetString("KeyId") + ") AS " + item.GetString("KeyId") + ",");
                        }

                        // The KeyId values are pasted into the SQL as column names, so they must
                        // be valid identifiers. PIVOT turns each KeyId into a column holding
                        // MAX(SizeId). Grouping by SType with MAX per column then collapses the
                        // result to one row per size type, ordered by SType.
                        var sizes = db.Query(@"
SELECT SType," + size_columns_agg_fileds.ToString().TrimEnd(',') + @"
FROM " + temp_size_group + @"
PIVOT(MAX(SizeId) FOR KeyId IN (" + size_columns_search.ToString().TrimEnd(',') + @")) AS a
GROUP BY SType
ORDER BY SType");

                        // Fixed column widths: 12, 13 and 7 for style, name and color, 4 for each
                        // size, then 5, 6 and 6. Example: with three sizes a detail line pads to
                        // 12+13+7+12+5+6+6 = 61 columns.
                        int rw_clothingid = 12;
                        int rw_clothingname = 13;
                        int rw_color = 7;

                        int rw_sizevalue = 4;
                        int rw_sizesums = 5;
                        int rw_sizeprice = 6;
                        int rw_sizesub = 6;


                        // One printed line per size type. The first line carries the style, name
                        // and color labels and ends with the quantity, price and subtotal labels.
                        // Later lines leave the first three columns blank so their sizes stack
                        // under the same labels. A blank size name prints as one space padded to
                        // width 4.
                        foreach (var item in sizes)
                        {
                            string outLine = "";

                            if (sizes.IndexOf(item) == 0) outLine += (padRightEx("款号", rw_clothingid)) + (padRightEx("名称", rw_clothingname))
                                + (padRightEx("颜色", rw_color));
                            else outLine += (padRightEx("", rw_clothingid)) + (padRightEx("", rw_clothingname)) + (padRightEx("", rw_color));

                            foreach (var item2 in size_columns)
                            {
                                outLine += padRightEx(string.IsNullOrWhiteSpace(item.GetString(item2.GetString("KeyId"))) ? " " : item.GetString(item2.GetString("KeyId")), rw_sizevalue);
                            }

                            if (sizes.IndexOf(item) == 0)
                            {
                                outLine += (padRightEx("数量", rw_sizesums))
                                    + (padRightEx("单价", rw_sizeprice)) + (padRightEx("小计", 2));
                            }

                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", outLine } });
                        }

                        // Detail rows come from DAPrint using the same temporary table and KeyId
                        // list, so each row has one column per KeyId, read here in the same order
                        // as the header lines.
                        var sdata = daPrint.GetPrintWholeSaleRetailSubDataInfo(db, check_id, temp_size_group, size_columns_search.ToString().TrimEnd(','));
                        foreach (var item in sdata)
                        {
                            string outLine = (padRightEx(item.GetString("款式编号"), rw_clothingid)) + (padRightEx(item.GetString("款式名称"), rw_clothingname))
                                + (padRightEx(item.GetString("颜色名称"), rw_color));
                            foreach (var item2 in size_columns)
                            {
                                outLine += padRightEx(string.IsNullOrWhiteSpace(item.GetString(item2.GetString("KeyId"))) ? " " : item.GetString(item2.GetString("KeyId")), rw_sizevalue);
                            }

                            // Each detail line ends with the row's subtotal, settlement price and
                            // settlement amount, padded to 5, 6 and 6; these sit under the
                            // quantity, price and subtotal labels of the first header line.
                            outLine += (padRightEx(item.GetString("小计"), rw_sizesums))
                                + (padRightEx(item.GetString("结算价"), rw_sizeprice)) + (padRightEx(item.GetString("结算金额"), rw_sizesub));
                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", outLine } });
                        }
                    }
                    #endregion

                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    //主体内容
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    // Status, totals, balances and remarks are each printed at double height
                    // between separator lines, and the size is set back to normal after each.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", mainObj.GetString("状态") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    // Counts and amounts are printed as their stored strings, with no F2
                    // formatting as on the retail slip.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "总数:" + mainObj.GetString("总数量") + "  总额:" + mainObj.GetString("总金额") + "  销数:" + mainObj.GetString("销数")
                        +"  退数:"+mainObj.GetString("退数") + "  款数：" + mainObj.GetString("款数")
                    } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "上次结余:" + mainObj.GetString("本单前余额") + "  本单欠款:" + mainObj.GetString("本单发生额") + "  累计结余:" + mainObj.GetString("本单后余额") } });

                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "整单备注:" + mainObj.GetString("备注") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });


                    // This line shows the print_name request value, while the print record below
                    // stores the logged-in username.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "经办人:" + operator_id } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "地址:" + mainObj.GetString("店铺地址") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "打印时间：" + self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });
                    #endregion

                    // Marks the wholesale sale as printed, using the logged-in username.
                    daPrint.UpdateWholeSaleRetailPrintStates(db, check_id, self.UserInfo.GetString("username"));
                }

                //门店调入单
                if (format_name == "门店调入单")
                {
                    // tablename and tablesubname are set by GetItemName to the header and line
                    // tables that hold check_id; every move query below uses that pair.
                    string tablename = "";
                    string tablesubname = "";

                    GetItemName(check_id, ref tablename, ref tablesubname);

                    var mainObj = daPrint.GetPrintMoveMainInfo(db, check_id, tablename);

                    primaryData.Add(new DbObject() { { "Type_Name", "pageCount" }, { "Value", "1" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });

                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "ct" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 2 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "PELTEREL 调入单" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "lt" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "单号:" + mainObj.GetString("单号") } });
                    string strPc = "批次:" + mainObj.GetString("批次号");
                    string strDt = "日期:" + mainObj.GetDateTime("日期").ToString("yyyy-MM-dd HH:mm:ss");
                    // The left field is padded to 31 columns, as in the sale header, so the store
                    // names start at the same column as the date.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx(strPc, 31)) + strDt } });
                    strPc = "调出门店:" + mainObj.GetString("发货地名称");
                    strDt = "调入门店:" + mainObj.GetString("收货地名称");
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx(strPc, 31)) + strDt } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    //临时表
                    string temp_size_group = self.GetTempTable;
                    // Same size-grid process as the sale branch, but the temporary table is filled
                    // from the table pair chosen above.
                    daPrint.GetPrintMoveSizeGroupInfo(db, check_id, temp_size_group, tablename, tablesubname);

                    //尺码组
                    var size_columns = db.Query("SELECT KeyId FROM " + temp_size_group + " GROUP BY KeyId");

                    //尺码组查询列字符串
                    StringBuilder size_columns_search = new StringBuilder();
                    //尺码组聚合方法列字符串
                    StringBuilder size_columns_agg_fileds = new StringBuilder();

                    // Apart from the DAPrint calls, the grid code matches the sale branch line for
                    // line, so widths and labels have to be changed in every branch to keep the
                    // slips consistent.
                    if (size_columns.Count > 0)
                    {
                        foreach (var item in size_columns)
                        {
                            size_columns_search.Append(item.GetString("KeyId")+",");
                            size_columns_agg_fileds.Append("MAX(" + item.GetString("KeyId") + ") AS " + item.GetString("KeyId") + ",");
                        }

                        //尺码组数据
                        var sizes = db.Query(@"
SELECT SType," + size_columns_agg_fileds.ToString().TrimEnd(',') + @"
FROM " + temp_size_group + @"
PIVOT(MAX(SizeId) FOR KeyId IN (" + size_columns_search.ToString().TrimEnd(',') + @")) AS a
GROUP BY SType
ORDER BY SType");

                        int rw_clothingid = 12;
                        int rw_clothingname = 13;
                        int rw_color = 7;

                        int rw_sizevalue = 4;
                        int rw_sizesums = 5;
                        int rw_sizeprice = 6;
                        int rw_sizesub = 6;

                        foreach (var item in sizes)
                        {
                            string outLine = "";

                            if (sizes.IndexOf(item) == 0) outLine += (padRightEx("款号", rw_clothingid)) + (padRightEx("名称", rw_clothingname))
                                + (padRightEx("颜色", rw_color));
                            else outLine += (padRightEx("", rw_clothingid)) + (padRightEx("", rw_clothingname)) + (padRightEx("", rw_color));

                            foreach (var item2 in size_columns)
                            {
                                outLine += padRightEx(string.IsNullOrWhiteSpace(item.GetString(item2.GetString("KeyId"))) ? " " : item.GetString(item2.GetString("KeyId")), rw_sizevalue);
                            }

                            if (sizes.IndexOf(item) == 0)
                            {
                                outLine += (padRightEx("数量", rw_sizesums))
                                    + (padRightEx("单价", rw_sizeprice)) + (padRightEx("小计", 2));
                            }

                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", outLine } });
                        }

                        //产品数据
                        var sdata = daPrint.GetPrintMoveSubDataInfo(db, check_id, temp_size_group, size_columns_search.ToString().TrimEnd(','),
                            tablename, tablesubname);
                        foreach (var item in sdata)
                        {
                            string outLine = (padRightEx(item.GetString("款式编号"), rw_clothingid)) + (padRightEx(item.GetString("款式名称"), rw_clothingname))
                                + (padRightEx(item.GetString("颜色名称"), rw_color));

                            foreach (var item2 in size_columns)
                            {
                                outLine += padRightEx(string.IsNullOrWhiteSpace(item.GetString(item2.GetString("KeyId"))) ? " " : item.GetString(item2.GetString("KeyId")), rw_sizevalue);
                            }

                            outLine += (padRightEx(item.GetString("小计"), rw_sizesums))
                                + (padRightEx(item.GetString("结算价"), rw_sizeprice)) + (padRightEx(item.GetString("结算金额"), rw_sizesub));

                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", outLine } });
                        }
                    }

                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", mainObj.GetString("状态") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    // The amount here comes from the move header's 结算价金额 column, not the 总金额
                    // column the sale branch uses.
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "总数:" + mainObj.GetString("总数量") + "  总额:" + mainObj.GetString("结算价金额") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "经办人:" + operator_id } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "整单备注:" + mainObj.GetString("备注") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "打印时间：" + self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });

                    // Records the transfer-in print with the username and the current time.
                    daPrint.UpdateMoveInPrintStates(db, check_id, self.UserInfo.GetString("username"), self.GetDate);
                }

                //调出单
                if (format_name == "门店调出单")
                {
                    string tablename = "";
                    string tablesubname = "";

                    // The table lookup, header query and opening lines match the transfer-in
                    // branch apart from the title; the size grid below is built with a different
                    // pivot query.
                    GetItemName(check_id, ref tablename, ref tablesubname);

                    var mainObj = daPrint.GetPrintMoveMainInfo(db, check_id, tablename);

                    primaryData.Add(new DbObject() { { "Type_Name", "pageCount" }, { "Value", "1" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });

                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "ct" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 2 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "PELTEREL 调出单" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "lt" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "单号:" + mainObj.GetString("单号") } });
                    string strPc = "批次:" + mainObj.GetString("批次号");
                    string strDt = "日期:" + mainObj.GetDateTime("日期").ToString("yyyy-MM-dd HH:mm:ss");
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx(strPc, 31)) + strDt } });
                    strPc = "调出门店:" + mainObj.GetString("发货地名称");
                    strDt = "调入门店:" + mainObj.GetString("收货地名称");
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx(strPc, 31)) + strDt } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    //尺码组
                    DbArray sizesType = new DbArray();

                    //产品数据
                    DbArray data = new DbArray();

                    //临时表
                    string temp_size_group = self.GetTempTable;
                    daPrint.GetPrintMoveSizeGroupInfo(db, check_id, temp_size_group, tablename, tablesubname);

                    // Only the IN list is built here; there is no MAX aggregate list, because the
                    // pivot below selects every column directly.
                    StringBuilder sizesType_str = new StringBuilder();
                    //尺码组
                    sizesType = db.Query("SELECT KeyId FROM " + temp_size_group + " GROUP BY KeyId");
                    // SELECT * with PIVOT groups by every temporary-table column other than KeyId
                    // and SizeId, not by SType alone. The number of header lines therefore depends
                    // on those other columns, whereas the sale and transfer-in branches group
                    // explicitly by SType.
                    if (sizesType.Count > 0)
                    {
                        foreach (var item in sizesType)
                        {
                            sizesType_str.Append(item.GetString("KeyId") + ",");
                        }

                        //尺码组数据
                        data = db.Query(@"
SELECT *
FROM " + temp_size_group + @"
PIVOT(MAX(SizeId) FOR KeyId IN (" + sizesType_str.ToString().TrimEnd(',') + @")) AS a
ORDER BY SType");

                        int rw_clothingid = 12;
                        int rw_clothingname = 13;
                        int rw_color = 7;

                        int rw_sizevalue = 4;
                        int rw_sizesums = 5;
                        int rw_sizeprice = 6;
                        int rw_sizesub = 6;

                        // Header lines follow the pivoted rows in SType order; IndexOf(item) == 0
                        // marks the first row, which carries the labels.
                        foreach (var item in data)
                        {
                            string outLine = "";

                            if (data.IndexOf(item) == 0) outLine += (padRightEx("款号", rw_clothingid)) + (padRightEx("名称", rw_clothingname))
                                + (padRightEx("颜色", rw_color));
                            else outLine += (padRightEx("", rw_clothingid)) + (padRightEx("", rw_clothingname)) + (padRightEx("", rw_color));

                            foreach (var item2 in sizesType)
                            {
                                outLine += padRightEx(string.IsNullOrWhiteSpace(item.GetString(item2.GetString("KeyId"))) ? " " : item.GetString(item2.GetString("KeyId")), rw_sizevalue);
                            }

                            if (data.IndexOf(item) == 0)
                            {
                                outLine += (padRightEx("数量", rw_sizesums))
                                    + (padRightEx("单价", rw_sizeprice)) + (padRightEx("小计", 2));
                            }

                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", outLine } });
                        }

                        //产品数据
                        var sub_data = daPrint.GetPrintMoveSubDataInfo(db, check_id, temp_size_group, sizesType_str.ToString().TrimEnd(','),
                            tablename, tablesubname);
                        // Detail rows use the same table pair and KeyId list as the header lines,
                        // so the size values line up under them.
                        foreach (var item in sub_data)
                        {
                            string outLine = (padRightEx(item.GetString("款式编号"), rw_clothingid)) + (padRightEx(item.GetString("款式名称"), rw_clothingname))
                                + (padRightEx(item.GetString("颜色名称"), rw_color));
                            foreach (var item2 in sizesType)
                            {
                                outLine += padRightEx(string.IsNullOrWhiteSpace(item.GetString(item2.GetString("KeyId"))) ? " " : item.GetString(item2.GetString("KeyId")), rw_sizevalue);
                            }

                            outLine += (padRightEx(item.GetString("小计"), rw_sizesums))
                                + (padRightEx(item.GetString("结算价"), rw_sizeprice)) + (padRightEx(item.GetString("结算金额"), rw_sizesub));
                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", outLine } });
                        }
                    }

                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", mainObj.GetString("状态") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "总数:" + mainObj.GetString("总数量") + "  总额:" + mainObj.GetString("结算价金额") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "经办人:" + operator_id } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "整单备注:" + mainObj.GetString("备注") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "打印时间：" + self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });

                    // Records the transfer-out print with the username and the current time.
                    daPrint.UpdateMoveOutPrintStates(db, check_id, self.UserInfo.GetString("username"), self.GetDate);
                }

                //补货单
                if (format_name == "补货单")
                {
                    // Replenishment uses fixed header and line table names instead of looking them
                    // up with GetItemName.
                    string u_indent = "u_indent";
                    string u_indentsub = "u_indentsub";

                    var mainObj = daPrint.GetPrintIndentMainInfo(db, check_id, u_indent);

                    primaryData.Add(new DbObject() { { "Type_Name", "pageCount" }, { "Value", "1" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });

                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "ct" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 2 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "PELTEREL 补货单" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setAlign" }, { "Value", "lt" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "单号:" + mainObj.GetString("单号") } });
                    string strPc = "批次:" + mainObj.GetString("批次号");
                    string strDt = "日期:" + mainObj.GetDateTime("日期").ToString("yyyy-MM-dd HH:mm:ss");
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx(strPc, 31)) + strDt } });
                    strPc = "调出门店:" + mainObj.GetString("发货地名称");
                    strDt = "调入门店:" + mainObj.GetString("收货地名称");
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", (padRightEx(strPc, 31)) + strDt } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });

                    //尺码组
                    DbArray sizesType = new DbArray();

                    //产品数据
                    DbArray data = new DbArray();

                    //临时表
                    string temp_size_group = self.GetTempTable;
                    // Fills the temporary table from the replenishment tables. The grid code below
                    // matches the transfer-out branch, including the SELECT * pivot.
                    daPrint.GetPrintIndentSizeGroupInfo(db, check_id, temp_size_group, u_indent, u_indentsub);

                    StringBuilder sizesType_str = new StringBuilder();
                    //尺码组
                    sizesType = db.Query("SELECT KeyId FROM " + temp_size_group + " GROUP BY KeyId");
                    if (sizesType.Count > 0)
                    {
                        foreach (var item in sizesType)
                        {
                            sizesType_str.Append(item.GetString("KeyId") + ",");
                        }

                        //尺码组数据
                        data = db.Query(@"
SELECT *
FROM " + temp_size_group + @"
PIVOT(MAX(SizeId) FOR KeyId IN (" + sizesType_str.ToString().TrimEnd(',') + @")) AS a
ORDER BY SType");

                        int rw_clothingid = 12;
                        int rw_clothingname = 13;
                        int rw_color = 7;

                        int rw_sizevalue = 4;
                        int rw_sizesums = 5;
                        int rw_sizeprice = 6;
                        int rw_sizesub = 6;

                        foreach (var item in data)
                        {
                            string outLine = "";

                            if (data.IndexOf(item) == 0) outLine += (padRightEx("款号", rw_clothingid)) + (padRightEx("名称", rw_clothingname))
                                + (padRightEx("颜色", rw_color));
                            else outLine += (padRightEx("", rw_clothingid)) + (padRightEx("", rw_clothingname)) + (padRightEx("", rw_color));

                            foreach (var item2 in sizesType)
                            {
                                outLine += padRightEx(string.IsNullOrWhiteSpace(item.GetString(item2.GetString("KeyId"))) ? " " : item.GetString(item2.GetString("KeyId")), rw_sizevalue);
                            }

                            if (data.IndexOf(item) == 0)
                            {
                                outLine += (padRightEx("数量", rw_sizesums))
                                    + (padRightEx("单价", rw_sizeprice)) + (padRightEx("小计", 2));
                            }

                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", outLine } });
                        }

                        //产品数据
                        var sub_data = daPrint.GetPrintIndentSubDataInfo(db, check_id, temp_size_group, sizesType_str.ToString().TrimEnd(','),
                            u_indent, u_indentsub);
                        foreach (var item in sub_data)
                        {
                            string outLine = (padRightEx(item.GetString("款式编号"), rw_clothingid)) + (padRightEx(item.GetString("款式名称"), rw_clothingname))
                                + (padRightEx(item.GetString("颜色名称"), rw_color));
                            foreach (var item2 in sizesType)
                            {
                                outLine += padRightEx(string.IsNullOrWhiteSpace(item.GetString(item2.GetString("KeyId"))) ? " " : item.GetString(item2.GetString("KeyId")), rw_sizevalue);
                            }

                            outLine += (padRightEx(item.GetString("小计"), rw_sizesums))
                                + (padRightEx(item.GetString("结算价"), rw_sizeprice)) + (padRightEx(item.GetString("结算金额"), rw_sizesub));
                            primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", outLine } });
                        }
                    }

                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", mainObj.GetString("状态") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "fillLine" } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 2 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "总数:" + mainObj.GetString("总数量") + "  总额:" + mainObj.GetString("结算价金额") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "经办人:" + operator_id } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "整单备注:" + mainObj.GetString("备注") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "setSize" }, { "Width", 1 }, { "Height", 1 } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "打印时间：" + self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") } });
                    primaryData.Add(new DbObject() { { "Type_Name", "print" }, { "Value", "" } });

                    // The replenishment print is recorded with the username only, without a time
                    // argument.
                    daPrint.UpdateIndentPrintStates(db, check_id, self.UserInfo.GetString("username"));
                }
            }

            // Serialized once after the using block, so the base connection is already closed when
            // the JSON is produced.
            result.Data = JsonHelper.ModelToJson(primaryData);
            return result;
        }

        /// <summary>
        /// Renders a FastReport template fetched from reportPath with eight DataTables and returns
        /// it as black-and-white PNG bytes cropped at the bottom. The steps run in this order:
        /// download, load, register tables, bind bands, prepare, export to JPEG in memory,
        /// binarize, crop. Any exception is written to the debug output with its stack trace and
        /// rethrown unchanged.
        /// </summary>
        public byte[] ExportReportForThermalPrinter(string reportPath,
            DataTable main_table, DataTable sub_table, DataTable sub_table2,
            DataTable sub_table3, DataTable sub_table4, DataTable sub_table5, DataTable sub_table6, DataTable sub_table7)
        {
            try
            {
                // An empty download is rejected here, before Report.Load would try to parse it.
                byte[] xmlBytes = DownloadDataFromHttps(reportPath);
                if (xmlBytes == null || xmlBytes.Length == 0)
                {
                    throw new Exception("下载的XML文件为空!");
                }

                using (Report report = new Report())
                {
                    // 从HTTPS下载的数据加载报表
                    using (MemoryStream xmlStream = new MemoryStream(xmlBytes))
                    {
                        report.Load(xmlStream);
                    }

                    // 注册数据集
                    report.RegisterData(main_table, "主表数据集");
                    // Each DataTable is registered under a fixed name. The template's data sources
                    // must use these exact names, because BindData looks them up by the same
                    // strings.
                    report.RegisterData(sub_table, "子表数据集");
                    report.RegisterData(sub_table2, "子表数据集2");
                    report.RegisterData(sub_table3, "子表数据集3");
                    report.RegisterData(sub_table4, "子表数据集4");
                    report.RegisterData(sub_table5, "子表数据集5");
                    report.RegisterData(sub_table6, "子表数据集6");
                    report.RegisterData(sub_table7, "子表数据集7");


                    // 绑定数据到报表
                    BindData(report, "main_table", "主表数据集");
                    // Bands are matched by object name to the registered sources. A band or source
                    // missing from the template is skipped by BindData without an error, so
                    // templates may use fewer than eight tables.
                    BindData(report, "sub_table", "子表数据集");
                    BindData(report, "sub_table2", "子表数据集2");
                    BindData(report, "sub_table3", "子表数据集3");
                    BindData(report, "sub_table4", "子表数据集4");
                    BindData(report, "sub_table5", "子表数据集5");
                    BindData(report, "sub_table6", "子表数据集6");
                    BindData(report, "sub_table7", "子表数据集7");

                    // 准备报表
                    report.Prepare();

                    // 导出为图片
                    ImageExport export = new ImageExport();
                    // Export settings: JPEG at 600 dpi and full quality, with all pages written
                    // into one image rather than separate files.
                    export.ImageFormat = ImageExportFormat.Jpeg; // JPEG格式
                    export.Resolution = 600;
                    export.JpegQuality = 100; // JPEG 图像质量

                    export.MultiFrameTiff = false;
                    export.SeparateFiles = false; // 所有页面合并到一个文件

                    // 导出到内存流
                    using (MemoryStream stream = new MemoryStream())
                    {
                        report.Export(export, stream);

                        //释放 FastReport 资源
                        report.Dispose();

                        // Rewinds the stream so Image.FromStream reads from the start. The
                        // stream's using block encloses the image's, so the stream stays open for
                        // as long as the image needs it.
                        stream.Position = 0;

                        // 二值化处理
                        using (var image = Image.FromStream(stream))
                        {
                            
                            // Copying into a new Bitmap gives a pixel buffer that does not depend
                            // on the stream-backed image before the per-pixel work starts.
                            using (Bitmap originalBitmap = new Bitmap(image))
                            {

                                // ConvertToBinaryImage returns a new bitmap that this using
                                // disposes; the crop then runs on pixels that are exactly black or
                                // white.
                                using (var croppedImage = ConvertToBinaryImage(originalBitmap))
                                {

                                    // 裁剪图片底部多出来的空白部分
                                    int bottomBlankToKeep = 20; // 底部保留空白高度（像素）

                                    // Keeps 20 blank pixel rows below the last row containing any
                                    // non-white pixel. Tolerance 10 makes no difference here,
                                    // because every binarized pixel is exactly white or black.
                                    using (Bitmap returnImage = CropBottomBlank(croppedImage,
                                        bottomBlankToKeep, Color.White,10))
                                    {
                                        // The PNG bytes are produced before returnImage and the
                                        // other bitmaps are disposed on the way out.
                                        return ImageToBytes(returnImage);
                                    }


                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // throw; rethrows the caught exception with its original stack, after the trace
                // has gone to the debug output.
                Debug.WriteLine(ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Finds the report object named data_name. If it is a DataBand and a data source named
        /// table_name exists, that source is enabled and assigned to the band; otherwise nothing
        /// happens.
        /// </summary>
        private void BindData(Report report, string data_name, string table_name)
        {
            DataBand dataBand = report.FindObject(data_name) as DataBand;
            // When either lookup fails the band keeps whatever data source the template gave it.
            if (dataBand != null)
            {
                var dataConfig = report.GetDataSource(table_name);

                if (dataConfig != null)
                {
                    dataConfig.Enabled = true;
                    dataBand.DataSource = dataConfig;
                }
            }
        }

        /// <summary>
        /// 保留图像底部指定高度的空白
        /// </summary>
        /// <param name="srcImage">原始图像</param>
        /// <param name="bottomBlankToKeep">底部需保留的空白高度（像素）</param>
        /// <param name="backgroundColor">底部空白背景色（纯色）</param>
        /// <param name="tolerance">颜色容差（0-255），用于兼容轻微色差</param>
        /// <returns>裁剪只剩指定高度空白的新图像</returns>
        public static Bitmap CropBottomBlank(Image srcImage, int bottomBlankToKeep,
            Color backgroundColor, byte tolerance = 0)
        {
            // A null image and a negative keep height are rejected up front. Zero is allowed and
            // crops directly below the last content row.
            if (srcImage == null) throw new ArgumentNullException(nameof(srcImage));
            if (bottomBlankToKeep < 0) throw new ArgumentOutOfRangeException(nameof(bottomBlankToKeep));

            // Works on a copy, so the caller's image is left unchanged; every return path hands
            // back a new Bitmap that the caller must dispose.
            using (Bitmap originalBmp = new Bitmap(srcImage))
            {
                int imgWidth = originalBmp.Width;
                int imgHeight = originalBmp.Height;

                // 1. 逐行判断，找到最后一行非空白内容的位置
                int lastNonBlankRow = -1;
                // Scans upward from the bottom and stops at the first row with any non-background
                // pixel, so only the trailing blank rows and one content row are examined.
                for (int y = imgHeight - 1; y >= 0; y--)
                {
                    if (!IsRowBlank(originalBmp, y, backgroundColor, tolerance))
                    {
                        lastNonBlankRow = y;
                        break;
                    }
                }

                // 2. 无非空白内容（全图纯色），返回原图
                if (lastNonBlankRow == -1)
                {
                    // An image that is background everywhere is returned whole, as a copy, instead
                    // of being cut down to the keep height.
                    return new Bitmap(srcImage);
                }

                // 3. 计算最终保留高度：非空白内容高度 + 保留的空白高度
                int validHeight = lastNonBlankRow + 1; // 有效内容高度（行数）
                // Example: height 1000 with last content row 700 gives validHeight 701 and
                // finalHeight min(721, 1000) = 721. With last content row 990 the sum 1011 is
                // capped at 1000.
                int finalHeight = Math.Min(validHeight + bottomBlankToKeep, imgHeight);

                // 4. 无需裁剪（保留高度覆盖全图），返回原图
                if (finalHeight == imgHeight)
                {
                    // In the capped case the crop would remove nothing, so an uncropped copy is
                    // returned.
                    return new Bitmap(srcImage);
                }

                // 5. 裁剪图像（保留顶部所有内容，底部只截取到finalHeight）
                Bitmap returnBmp = new Bitmap(imgWidth, finalHeight, originalBmp.PixelFormat);
                using (Graphics g = Graphics.FromImage(returnBmp))
                {
                    // Copies the top finalHeight rows at full width into the new bitmap at the
                    // origin; the rows below are dropped.
                    g.DrawImage(originalBmp, 0, 0,
                        new Rectangle(0, 0, imgWidth, finalHeight), // 源区域：全宽 + 有效高度+保留高度
                        GraphicsUnit.Pixel);
                }
                return returnBmp;
            }
        }

        /// <summary>
        /// 判断整行是否为纯色（全是指定背景色）
        /// </summary>
        private static bool IsRowBlank(Bitmap bmp, int row, Color bgColor, byte tolerance)
        {
            // Reads each pixel with GetPixel, so the cost grows with width times the number of
            // rows scanned; it returns false at the first pixel that does not match.
            int width = bmp.Width;

            // 逐列检查当前行的每个像素
            for (int x = 0; x < width; x++)
            {
                Color pixel = bmp.GetPixel(x, row);

                // 像素颜色与背景色不匹配 → 行非空白
                if (!ColorMatch(pixel, bgColor, tolerance))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 判断两颜色是否匹配（支持容差）
        /// </summary>
        private static bool ColorMatch(Color a, Color b, byte tolerance)
        {
            // 容差=0 → 精准匹配
            if (tolerance == 0)
            {
                // With tolerance 0 the packed ARGB values must be equal, alpha included. Otherwise
                // every channel, alpha included, must differ by at most tolerance. Example with
                // tolerance 10 against white: (250, 248, 255, 255) matches, (240, 255, 255, 255)
                // does not.
                return a.ToArgb() == b.ToArgb();
            }
            else
            {
                // 各通道差值都在容差内即视为匹配
                return Math.Abs(a.R - b.R) <= tolerance &&
                       Math.Abs(a.G - b.G) <= tolerance &&
                       Math.Abs(a.B - b.B) <= tolerance &&
                       Math.Abs(a.A - b.A) <= tolerance;
            }
        }

        // 纯HTTPS下载方法（支持任何格式文件）
        private static byte[] DownloadDataFromHttps(string url)
        {
            // Performs one GET with a 30-second timeout and returns the whole response body as
            // bytes. Whatever scheme the URL carries is handled by WebRequest.Create.
            try
            {
                // 1. 创建HTTPS请求
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 30000;       // 连接超时30秒

                // 2. 发送请求并获取响应
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // HTTP error statuses make GetResponse throw before this point; this check
                    // also rejects success codes other than 200, such as 204.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // 3. 读取二进制数据流
                        using (Stream responseStream = response.GetResponseStream())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // The body is copied through a MemoryStream because its length is not
                            // known in advance; ToArray then returns exactly the bytes read.
                            responseStream.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }

                    throw new Exception($"格式下载失败：{response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // Every failure, the status check above included, is rethrown as a plain Exception
                // whose message is a prefix plus the original message. The original exception type
                // and stack are not kept.
                throw new Exception("格式Url地址请求失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 图像变为二值图像
        /// </summary>
        /// <returns></returns>
        private Image ConvertToBinaryImage(Image original)
        {
            // Works on a new Bitmap copy, which is returned and must be disposed by the caller;
            // the original image is left unchanged.
            Bitmap bitmap = new Bitmap(original);

            // 转换为黑白图像
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    // Weighted luminance whose weights sum to 1, so gray ranges from 0 to 255;
                    // alpha is ignored. Example: (200, 100, 50) gives 60 + 59 + 5.5 = 124.5,
                    // truncated to 124, which is below 128, so the pixel becomes black.
                    int grayValue = (int)(pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11);

                    // 根据灰度值设置黑白
                    bool isBlack = grayValue < 128;
                    // Every pixel becomes exactly Color.Black or Color.White, which the later
                    // bottom crop depends on when it compares rows with white.
                    bitmap.SetPixel(x, y, isBlack ? Color.Black : Color.White);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Encodes the image as PNG into memory and copies the stream's full contents into a new
        /// array of exactly its length.
        /// </summary>
        public static byte[] ImageToBytes(Image image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                byte[] buffer = new byte[ms.Length];
                ms.Seek(0, SeekOrigin.Begin);
                // After the rewind, a single Read on a MemoryStream returns all remaining bytes,
                // so one call fills the buffer.
                ms.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        /// <summary>
        /// Returns the installed GDI+ image encoder whose format ID is JPEG, or null if none
        /// matches.
        /// </summary>
        private static ImageCodecInfo GetJpegEncoder()
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            return codecs.FirstOrDefault(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
        }

        /// <summary>
        /// Saves the image as JPEG to outputPath, passing quality as the encoder's Quality
        /// parameter; the GDI+ JPEG encoder reads that value on a 0 to 100 scale.
        /// </summary>
        public static void CompressImage(Image image, string outputPath, long quality)
        {
            EncoderParameters encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);

            ImageCodecInfo jpegEncoder = GetJpegEncoder();
            image.Save(outputPath, jpegEncoder, encoderParams);
        }

        /// <summary>
        /// Chooses the header and line table pair that holds id by checking u_move, u_msell and
        /// u_sell in that order with parameterized existence queries. The first hit wins, and when
        /// no table holds the id the u_move pair is used. It opens its own base connection,
        /// separate from the caller's.
        /// </summary>
        private void GetItemName(string id, ref string tablename, ref string tablesubname)
        {
            using (var db = self.GetDbBase())
            {
                if (db.ExistsSql(@"select top 1 1 from u_move where id=@id", new {id= id }))
                {
                    tablename = "u_move";
                    tablesubname = "u_movesub";
                }
                else if (db.ExistsSql(@"select top 1 1 from u_msell where id=@id", new { id = id }))
                {
                    tablename = "u_msell";
                    tablesubname = "u_msellsub";
                }
                else if(db.ExistsSql(@"select top 1 1 from u_sell where id=@id", new { id = id }))
                {
                    tablename = "u_sell";
                    tablesubname = "u_sellsub";
                }
                else { tablename = "u_move"; tablesubname = "u_movesub"; }
            }
        }

        /// <summary>
        /// Pads str with spaces until its printed width reaches totalByteCount, counting each
        /// character that needs more than one byte in UTF-8 as two columns. Example: the
        /// two-character barcode label plus a space, with width 8, has two wide characters, so it
        /// is padded to 6 characters and prints as 2+2+1+3 = 8 columns. Longer strings are returned
        /// unchanged, never truncated.
        /// </summary>
        private static string padRightEx(string str, int totalByteCount)
        {
            Encoding coding = Encoding.GetEncoding("UTF-8");
            int dCount = 0;
            foreach (char ch in str.ToCharArray())
            {
                // Characters are tested one at a time, so any non-ASCII character, accented Latin
                // letters included, counts as two columns.
                if (coding.GetByteCount(ch.ToString()) > 1)
                    dCount++;
            }
            // PadRight throws on a negative width, so Math.Max clamps the target to 0 when a
            // string has more wide characters than the width allows.
            string w = str.PadRight(Math.Max(0, totalByteCount - dCount));
            return w;
        }

        /// <summary>
        /// Returns the field layout for format001 as an ordered list. It holds the title and slip
        /// code without labels, labeled header fields, separator entries of Type line, two table
        /// entries whose Table holds nested column definitions, totals, payment summary, remarks
        /// and two fixed tip texts carried in Value. List order is kept in the JSON handed back by
        /// GetCashierRetailFields.
        /// </summary>
        private List<PrintFieldsEntity> RetailColumnsFormat1()
        {
            var data = new List<PrintFieldsEntity>();

            data.Add(new PrintFieldsEntity()
            {
                Name = "标题",
                Field = "title",
                ShowName = false,
                Width = 100,
                Size = "xl",
                Bold = true
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "单号",
                Field = "code",
                ShowName = false,
                Width = 100,
                MarginDown = 16
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "销售店铺",
                Field = "depot_name",
                Width = 100,
                Align = "left",
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "班次",
                Field = "retail_class",
                Width = 100,
                Align = "left",
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "销售日期",
                Field = "set_date",
                Width = 100,
                Align = "left",
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "营业员",
                Field = "empname",
                Width = 100,
                Align = "left",
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "VIP卡号",
                Field = "vipcode",
                Width = 100,
                Align = "left",
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "本单积分",
                Field = "bd_centum",
                Width = 100,
                Align = "left",
            });

            // Separator entries have Type line and Field line and carry no data; the same shape is
            // repeated before and after the payment table with different margins.
            data.Add(new PrintFieldsEntity()
            {
                Name = "线",
                Field = "line",
                ShowName = false,
                Width = 100,
                Align = "left",
                Type = "line",
                MarginTop = 10
            });

            // Columns for the sub_table1 detail entry. The first two share the same Name and Level
            // while reading different fields, clothingid and s_name.
            var columns1 = new List<PrintFieldsEntity>();
            columns1.Add(new PrintFieldsEntity() { Name = "款号", Field = "clothingid", Width = 140, Level = "款号", Align = "left" });
            columns1.Add(new PrintFieldsEntity() { Name = "款号", Field = "s_name", Width = 140, Level = "款号", Align = "left" });
            columns1.Add(new PrintFieldsEntity() { Name = "数量", Field = "nums", Width = 55 });
            columns1.Add(new PrintFieldsEntity() { Name = "单价", Field = "x_price", Width = 60 });
            columns1.Add(new PrintFieldsEntity() { Name = "折扣", Field = "discount", Width = 60 });
            columns1.Add(new PrintFieldsEntity() { Name = "结算价", Field = "s_price", Width = 70 });

            // Table entries pair a Field key naming a sub-table with their column list in Table.
            data.Add(new PrintFieldsEntity()
            {
                Name = "明细数据",
                Field = "sub_table1",
                Width = 100,
                Align = "left",
                Type = "table",
                TColor = "red",
                Table = columns1,
                MarginTop = 10,
                MarginDown = 20,
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "总数量",
                Field = "znums",
                Width = 50,
                Align = "left",
                MarginDown = 10,
            });

            // spsums appears twice in this layout, here and later under a different Name, so both
            // entries read the same field.
            data.Add(new PrintFieldsEntity()
            {
                Name = "付款合计",
                Field = "spsums",
                Width = 50,
                Align = "left",
                MarginDown = 10,
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "线",
                Field = "line",
                ShowName = false,
                Width = 100,
                Align = "left",
                Type = "line",
                MarginTop = 10,
                MarginDown =10
            });


            // Payment columns for sub_table3: the first two share the same Name and Level while
            // reading lookid and name, and the amount column sums follows.
            var columns3 = new List<PrintFieldsEntity>();
            columns3.Add(new PrintFieldsEntity() { Name = "收款方式", Field = "lookid", Width = 55, Level = "收款方式", Align = "left" });
            columns3.Add(new PrintFieldsEntity() { Name = "收款方式", Field = "name", Width = 55, Level = "收款方式", Align = "left" });
            columns3.Add(new PrintFieldsEntity() { Name = "收款方式金额", Field = "sums", Width = 140, Align = "left" });
            data.Add(new PrintFieldsEntity()
            {
                Name = "收款方式",
                Field = "sub_table3",
                Width = 100,
                Align = "left",
                Type = "table",
                TColor = "red",
                Table = columns3,
                MarginTop = 10,
                MarginDown = 20,
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "顾客付款",
                Field = "spsums",
                Width = 50,
                Align = "left",
                MarginDown = 10,
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "找零",
                Field = "zlsums",
                Width = 50,
                Align = "left",
                MarginDown = 10,
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "线",
                Field = "line",
                ShowName = false,
                Width = 100,
                Align = "left",
                Type = "line",
                MarginTop = 10,
                MarginDown = 10
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "备注",
                Field = "comment",
                Width = 100,
                Align = "left",
                MarginDown = 10,
            });

            // The tip entries keep their fixed text in Value and share the Field tips, so they are
            // told apart only by their position in the list.
            data.Add(new PrintFieldsEntity()
            {
                Name = "提示",
                Field = "tips",
                Value = "如有质量问题，7天内未拆吊牌未过水未穿过着可凭小票换货，特价除外！",
                ShowName = false,
                Width =100,
                Align = "left",
                MarginDown = 10,
            });

            data.Add(new PrintFieldsEntity()
            {
                Name = "提示",
                Field = "tips",
                Value = "谢谢惠顾,欢迎再次光临！",
                ShowName = false,
                Width = 100,
                MarginDown = 10,
            });

            return data;
        }
    }
}

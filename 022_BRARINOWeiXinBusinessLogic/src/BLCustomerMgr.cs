/*
 * Serves customer-management and sales-report API calls. Each method reads request values from the
 * inherited self context, opens a database connection and hands the query to a DACustomerMgr
 * instance, then serialises what comes back into CloudDataEntity.Data as JSON. The field-list
 * methods return fixed column descriptors, which the client pairs with the rows from the matching
 * pager methods. Pager methods pass one temp-table name to both the paging query and the totals
 * query. The chart methods first fill Params with a date range, clamp it by depot parameter P1021,
 * and add SQL filter fragments to Params before calling the data layer.
 */
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using iTextSharp.text;
using iTextSharp.text.pdf;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.Drawing.Imaging;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.CompilerServices;
namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// Holds no per-request state of its own: the user, depot, request parameters and system
    /// parameters all come through the inherited self context. Every public method carries an
    /// ApiAttrAttribute whose first argument is the route key the call is dispatched by.
    /// </summary>
    [ApiAttrAttribute("往来管理")]
    public class BLCustomerMgr : BaseBusiness
    {
        /// <summary>
        /// Builds the column layout for the customer grid as a list of FieldsEntity and serialises
        /// it in declaration order, so the client receives the columns in exactly the order written
        /// here. Fixed is true for the first six columns and false for the rest. Only the first two
        /// entries carry a Group marker.
        /// </summary>
        [ApiAttrAttribute("business.weixin.customermgr.fields.get", "字段列表")]
        public CloudDataEntity GetFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                List<FieldsEntity> obj = new List<FieldsEntity>() {
                                            new FieldsEntity(){Name="序号",Width=45,Field="xuhao",Fixed=true,Group="合计"},
                                            new FieldsEntity(){Name="状态",Width=60,Field="states",Fixed=true,Group="count"},
                                            new FieldsEntity(){Name="客户名称",Width=130,Field="name",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="店铺",Width=100,Field="depotname",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="店员",Width=100,Field="empname",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="余额",Width=90,Field="balance",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="冻结金额",Width=90,Field="freeze_sums",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="信誉额度",Width=90,Field="credit_sums",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="地址",Width=300,Field="st_address",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="省",Width=90,Field="st_province",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="市",Width=90,Field="st_city",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="区",Width=90,Field="st_region",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="手机号",Width=120,Field="mobtel",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="生日",Width=100,Field="st_birthday",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="创建时间",Width=100,Field="cr_date",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="创建人",Width=100,Field="cr_name",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="备注",Width=130,Field="comment",Fixed=false,Group=""}
                };
                result.Data = JsonHelper.ModelToJson(obj);
            }
            return result;
        }

        /// <summary>
        /// Returns one page of customers with a fixed page size of 13, plus a totals object under
        /// "Sums". RecordCount is overwritten with the number of pages, not rows. For example, 27
        /// matching rows give (27 + 13 - 1) / 13 = 39 / 13 = 3 pages, 26 rows give 38 / 13 = 2, and
        /// 0 rows give 12 / 13 = 0.
        /// </summary>
        [ApiAttrAttribute("business.weixin.customermgr.page.get", "分页查询")]
        public CloudDataEntity GetPager()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // The temp-table name is handed to the pager and then to GetSummary on the same
                // open connection. The totals are therefore computed after the page query has run
                // against that name.
                var subsTable = self.GetTempTable;
                DACustomerMgr DACustomerMgr = new DACustomerMgr();
                DbPageTable pager = new DbPageTable();
                int pageSize = 13;
                pager.PageIndex = self.Get("pageindex").ToInt32();
                pager.PageSize = pageSize;
                var user_id = self.UserInfo.GetString("id");
                var depot_id = self.Depot_Id;
                // When P1022024 is on, the current depot id is put through CheckStringParams under
                // the label 店铺编号 before any query runs. The same flag is passed on to the data
                // layer, which receives both the depot id and the user id.
                bool isSearchAllDpt = self.SystemParams.GetBoolean("P1022024");
                if (isSearchAllDpt)
                {
                    self.CheckStringParams("店铺编号", depot_id);
                }
                pager = DACustomerMgr.GetPager(db, pager, self.Params, depot_id, user_id, subsTable, isSearchAllDpt);
                DbObject dataObj = new DbObject();
                dataObj.Add("Data", pager.ToJson());
                dataObj.Add("Sums", JsonHelper.ModelToJson(DACustomerMgr.GetSummary(db, subsTable)));
                result.Data = JsonHelper.ModelToJson(dataObj);
                // Ceiling division turns the row count into a page count. Its divisor must stay
                // equal to the PageSize given to the pager, or the client's page total and the
                // real paging would disagree.
                result.RecordCount = (pager.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }

        /// <summary>
        /// Column layout for a customer's sales-detail grid, serialised as one list. The first
        /// entry carries the 合计 marker and the second carries count; every other Group is empty.
        /// </summary>
        [ApiAttrAttribute("business.weixin.customermgr.retailfields.get", "销售明细字段列表")]
        public CloudDataEntity GetRetailFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                List<FieldsEntity> obj = new List<FieldsEntity>() {
                                            new FieldsEntity(){Name="批次",Width=80,Field="boxid",Fixed=true,Group="合计"},
                                            new FieldsEntity(){Name="门店",Width=80,Field="depotid",Fixed=true,Group="count"},
                                            new FieldsEntity(){Name="日期",Width=100,Field="sure_date",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="款号",Width=100,Field="styleid",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="名称",Width=100,Field="stylename",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="颜色",Width=80,Field="colorname",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="尺码",Width=80,Field="sizename",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="数量",Width=80,Field="nums",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="单价",Width=80,Field="s_price",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="小计",Width=80,Field="spsums",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="店员",Width=100,Field="empname",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="备注",Width=100,Field="comment",Fixed=false,Group=""}
                                        };
                result.Data = JsonHelper.ModelToJson(obj);
            }
            return result;
        }

        /// <summary>
        /// Pages a customer's sales detail for the depot in the user's profile, which is
        /// UserInfo["depot_id"] rather than self.Depot_Id. The rows go under "Data" and the totals
        /// from GetRetailSummary go under "Sums".
        /// </summary>
        [ApiAttrAttribute("business.weixin.customermgr.retailpage.get", "分页查询")]
        public CloudDataEntity GetRetailPager()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                int pageSize = 16;
                var subsTable = self.GetTempTable;
                DACustomerMgr DACustomerMgr = new DACustomerMgr();
                DbPageTable pager = new DbPageTable();
                // Nine rows per page is the value that counts. It is used for PageSize and for the
                // page-count division below, so 10 rows give (10 + 8) / 9 = 2 pages. The pageSize
                // of 16 declared above takes part in neither.
                int pageSize1 = 9;
                pager.PageIndex = self.Get("pageindex").ToInt32();
                pager.PageSize = pageSize1;
                pager = DACustomerMgr.GetRetailPager(db, pager, self.Params, self.UserInfo.GetString("depot_id"), subsTable);
                DbObject dataObj = new DbObject();
                dataObj.Add("Data", pager.ToJson());
                dataObj.Add("Sums", JsonHelper.ModelToJson(DACustomerMgr.GetRetailSummary(db, subsTable)));

                result.Data = JsonHelper.ModelToJson(dataObj);
                result.RecordCount = (pager.RecordCount + pageSize1 - 1) / pageSize1;
            }
            return result;
        }

        /// <summary>
        /// Column layout for the certificate or voucher detail grid. None of its entries carries a
        /// Group marker. The ov_name and ov_date fields follow the 核销人 and 核销日期 labels.
        /// </summary>
        [ApiAttrAttribute("business.weixin.customermgr.certfields.get", "凭证明细字段列表")]
        public CloudDataEntity GetCertFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                List<FieldsEntity> obj = new List<FieldsEntity>() {
                                            new FieldsEntity(){Name="销售批次",Width=80,Field="boxid",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="门店",Width=100,Field="depotid",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="日期",Width=100,Field="sure_date",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="金额",Width=80,Field="balance",Fixed=true,Group=""},
                                            new FieldsEntity(){Name="店员",Width=100,Field="empname",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="核销人",Width=100,Field="ov_name",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="核销日期",Width=100,Field="ov_date",Fixed=false,Group=""},
                                            new FieldsEntity(){Name="备注",Width=160,Field="comment",Fixed=false,Group=""}
                                        };
                result.Data = JsonHelper.ModelToJson(obj);
            }
            return result;
        }

        /// <summary>
        /// Pages voucher detail for the depot stored in the user's profile, with nine rows per page
        /// and RecordCount holding the page count. The totals come from GetCertSummary over the
        /// same temp table.
        /// </summary>
        [ApiAttrAttribute("business.weixin.customermgr.certpage.get", "分页查询")]
        public CloudDataEntity GetCertPager()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                int pageSize = 16;
                DbObject userInfo = self.UserInfo;
                // If the profile has no depot_id key, CheckStringParams is called with null so
                // that its 店铺编号 check reports the missing value. GetString is only reached
                // afterwards.
                if (!userInfo.ContainsKey("depot_id"))
                {
                    self.CheckStringParams("店铺编号", null);
                }

                string depot_id = userInfo.GetString("depot_id");
                var subsTable = self.GetTempTable;
                DACustomerMgr DACustomerMgr = new DACustomerMgr();
                DbPageTable pager = new DbPageTable();
                int pageSize1 = 9;
                pager.PageIndex = self.Get("pageindex").ToInt32();
                pager.PageSize = pageSize1;
                pager = DACustomerMgr.GetCertPager(db, pager, self.Params, depot_id, subsTable);
                DbObject dataObj = new DbObject();
                dataObj.Add("Data", pager.ToJson());
                dataObj.Add("Sums", JsonHelper.ModelToJson(DACustomerMgr.GetCertSummary(db, subsTable)));

                result.Data = JsonHelper.ModelToJson(dataObj);
                result.RecordCount = (pager.RecordCount + pageSize1 - 1) / pageSize1;
            }
            return result;
        }

        /// <summary>
        /// Updates one customer record. First every request value is read and validated. Next the
        /// brand list from brand_arr is bulk-loaded into a temp table on the temp database. Then,
        /// on the main database, the method checks the name for duplicates, writes one of four
        /// column sets to h_customer, and may rewrite brand permissions from the temp table.
        /// Returns an empty CloudDataEntity when it succeeds.
        /// </summary>
        [ApiAttrAttribute("business.weixin.customermgr.edit", "编辑客户")]
        public CloudDataEntity EditCustomer()
        {
            CloudDataEntity result = new CloudDataEntity();
            DACustomerMgr DACustomerMgr = new DACustomerMgr();
            DASystemFormBill DASystemFormBill = new DASystemFormBill();
            var customer_id = self.Get("customer_id").Value;
            var custom_name = self.Get("custom_name").Value;
            var employe_id = self.Get("employe_id").Value;
            var custom_mobtel = self.Get("custom_mobtel").Value;
            var custom_area = self.Get("custom_area").Value;//面积
            var custom_address = self.Get("custom_address").Value;//地址
            var custom_province = self.Get("custom_province").Value;
            var custom_city = self.Get("custom_city").Value;
            var custom_region = self.Get("custom_region").Value;
            var custom_type = self.Get("custom_type").Value;
            // ToDecimal is used for the two numeric fields, so the checks below compare decimals.
            // A discount of 0.85 passes. A discount of 0 or -1 hits the message. A freeze amount
            // of 0 passes and later clears the stored value.
            var custom_discount = self.Get("custom_discount").ToDecimal();
            var custom_freeze_sums = self.Get("custom_freeze_sums").ToDecimal();
            var cus_custom_comment = self.Get("cus_custom_comment").Value;
            var brand_arr = self.Get("brand_arr").Value;

            // Customer id, name, clerk and mobile number are the required strings. Area, address,
            // region fields, type and comment may be empty and are written as received.
            self.CheckStringParams("客户id", customer_id);
            self.CheckStringParams("客户名称", custom_name);
            self.CheckStringParams("店员", employe_id);
            self.CheckStringParams("手机号", custom_mobtel);
            if (custom_discount <= 0)
            {
                self.ShowRaiseMessage("请输入正确的客户折扣0~1！");
            }
            if (custom_freeze_sums < 0)
            {
                self.ShowRaiseMessage("请输入正确的冻结金额，不允许小于0！");
            }
            // The temp table is created on the DbTemp connection and closed before the main
            // connection opens. Only its name is carried forward to UpdateBrandPower. It is built
            // even when the permission check below leads to no brand update.
            string table_name = string.Empty;
            using (DbFactory db_t = self.GetDbTemp())
            {
                table_name = GetTMPtable(db_t, JsonHelper.JsonToModel<DataTable>(brand_arr));
            }
            using (DbBase db = self.GetDbBase())
            {
                // The lookup takes the entered name together with this customer's id. Any
                // non-empty result is treated as a name clash and raises 客户名称已存在.
                DbObject dobj = DACustomerMgr.GetCustomerByName(db, custom_name, customer_id);
                if (!dobj.IsEmpty())
                {
                    self.ShowRaiseMessage("客户名称已存在！");
                }
                // editcuspower comes from P1001311. P1022045 being on forces it to true, so the
                // effective rule is "either parameter set".
                bool editcuspower = self.SystemParams.GetBoolean("P1001311");//修改客户档案详情
                bool editdisbyorderinput = self.SystemParams.GetBoolean("P1022045");//销售开单修改客户是否启用折扣字段
                if (editdisbyorderinput)
                {
                    editcuspower = true;
                }
                // isnull maps a missing flag to 0, so an employee row with a NULL by_editdis
                // behaves as if the flag were off.
                DbObject emp_info = db.QueryItem("select isnull(byallcustomer,0) as byallcustomer,isnull(by_editdis,0) as by_editdis from b_employe where id=@id", new { id = self.UserInfo.GetString("id") });
                // Two switches pick one of four column sets. by_editdis decides whether discount
                // is written. editcuspower decides whether the address, province, city and region
                // columns are left out (true) or written (false). For example, by_editdis = 1 with
                // editcuspower = false writes discount and all four address fields. by_editdis = 0
                // with editcuspower = true writes neither.
                if (emp_info.GetInt32("by_editdis") == 0)
                {
                    if (editcuspower)
                    {
                        // A freeze amount of 0 is sent as null, so the column is cleared instead
                        // of storing zero. Any other amount is written as its decimal string, for
                        // example 500.50 becomes "500.50". edit_date and edit_name stamp the
                        // current server time and username in every branch.
                        var newobj = new { custom_name, custom_mobtel, custom_type, custom_area, freeze_sums = (custom_freeze_sums == 0 ? null : custom_freeze_sums.ToString()), comment = cus_custom_comment, edit_date = self.GetDate, edit_name = self.UserInfo.GetString("username") };
                        db.Update("h_customer", newobj, new
                        {
                            id = customer_id
                        });
                    }
                    else
                    {
                        var newobj = new { custom_name, custom_mobtel, custom_type, custom_area, custom_address, custom_province, custom_city, custom_region, freeze_sums = (custom_freeze_sums == 0 ? null : custom_freeze_sums.ToString()), comment = cus_custom_comment, edit_date = self.GetDate, edit_name = self.UserInfo.GetString("username") };
                        db.Update("h_customer", newobj, new
                        {
                            id = customer_id
                        });
                    }
                }
                else
                {
                    if (editcuspower)
                    {
                        var newobj = new { custom_name, custom_mobtel, custom_type, custom_area, discount = custom_discount, freeze_sums = (custom_freeze_sums == 0 ? null : custom_freeze_sums.ToString()), comment = cus_custom_comment, edit_date = self.GetDate, edit_name = self.UserInfo.GetString("username") };
                        db.Update("h_customer", newobj, new
                        {
                            id = customer_id
                        });
                    }
                    else
                    {
                        var newobj = new { custom_name, custom_mobtel, custom_type, custom_area, custom_address, custom_province, custom_city, custom_region, discount = custom_discount, freeze_sums = (custom_freeze_sums == 0 ? null : custom_freeze_sums.ToString()), comment = cus_custom_comment, edit_date = self.GetDate, edit_name = self.UserInfo.GetString("username") };
                        db.Update("h_customer", newobj, new
                        {
                            id = customer_id
                        });
                    }
                }
                // Brand permissions are rewritten when the current employee has byallcustomer set
                // or when P1001339 is on. The single | evaluates both operands, which is harmless
                // here because both are plain values.
                var editdisbyorder = self.SystemParams.GetBoolean("P1001339");//修改客户按客户折扣出货
                var employe_id1 = self.UserInfo.GetString("id");
                var emp_info1 = db.QueryItem("select isnull(byallcustomer,0) as byallcustomer from b_employe where id = @id", new { id = employe_id1 });
                if (emp_info1.GetInt32("byallcustomer") != 0 | editdisbyorder)
                {
                    // Hands over the temp-table name built earlier on the DbTemp connection, so
                    // UpdateBrandPower works from the rows bulk-copied from brand_arr.
                    DACustomerMgr.UpdateBrandPower(db, table_name, customer_id);
                }
            }
            return result;
        }

        /// <summary>
        /// 按表格列创建临时表并批量写入数据
        /// </summary>
        private string GetTMPtable(DbFactory db, DataTable dt)
        {
            DACustomerMgr DACustomerMgr = new DACustomerMgr();
            string columns = string.Empty;
            string table_name;
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                columns = columns + "[" + dt.Columns[i].ColumnName.Replace("]", "]]") + "]" + " VARCHAR(333),";
            }
            table_name = DACustomerMgr.CreateTMP(db, columns);
            // SqlBulkCopy opens its own connection from the DbTemp connection string instead of
            // using the db argument. With no ColumnMappings it maps columns by ordinal, which
            // matches because the table was created in the DataTable's column order. Rows are sent
            // 100 per batch.
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(ConfigHelper.GetValue("DbTemp")))
            {
                bulkCopy.BatchSize = 100;
                bulkCopy.DestinationTableName = table_name;
                bulkCopy.WriteToServer(dt);
            }
            return table_name;
        }

        #region 销售图表统计

        /// <summary>
        /// 查询当日收款
        /// </summary>
        /// <returns></returns>
        [ApiAttrAttribute("business.weixin.orderskfs.day.query", "查询当日收款")]
        public CloudDataEntity GetDayOrderSubs()
        {
            // Returns the day's payment rows and their summary for one payment method, given by
            // the index parameter, limited to the user's depot and employee id. Both dates are
            // reduced to yyyy-MM-dd before the time of day is appended.
            CloudDataEntity result = new CloudDataEntity();
            DACustomerMgr DACustomerMgr = new DACustomerMgr();

            string skfs_id = self.Get("index").Value;
            string date = self.Get("date").ToDateTime().ToString("yyyy-MM-dd");
            string enddate = self.Get("enddate").ToDateTime().ToString("yyyy-MM-dd");

            // The start gets 00:00:00.000 and the end gets 23:59:59.888 on the same day. Under SQL
            // Server datetime rounding, .888 stays within the day, whereas .999 would round to
            // midnight of the next day.
            string begdate_date = date.Substring(0, 10) + " 00:00:00.000";
            string enddate_date = enddate.Substring(0, 10) + " 23:59:59.888";
            using (DbBase db = self.GetDbBase())
            {
                DbObject dataObj = new DbObject();
                var depot_id = self.UserInfo.GetString("depot_id");
                var employe_id = self.UserInfo.GetString("id");
                DbArray list = DACustomerMgr.GetDayOrderData(db, begdate_date, enddate_date, depot_id, employe_id, skfs_id);
                DbArray summary = DACustomerMgr.GetDayOrderDataSummary(db, begdate_date, enddate_date, depot_id, employe_id, skfs_id);
                dataObj.Set("data", JsonHelper.ModelToJson(list));
                dataObj.Set("summary", JsonHelper.ModelToJson(summary));
                result.Data = JsonHelper.ModelToJson(dataObj);
            }
            return result;
        }

        /// <summary>
        /// 查询单款价格明细
        /// </summary>
        /// <returns></returns>
        [ApiAttrAttribute("business.weixin.styleprice.query", "查询单款价格明细")]
        public CloudDataEntity GetStylePriceSubs()
        {
            CloudDataEntity result = new CloudDataEntity();
            DACustomerMgr DACustomerMgr = new DACustomerMgr();

            string d_type = self.Get("index").Value;
            decimal s_price = self.Get("s_price").ToDecimal();
            string filter_data = self.Get("filter_data").Value;
            using (DbBase db = self.GetDbBase())
            {
                var depot_id = self.UserInfo.GetString("depot_id");
                int pagenumber = self.Get("pagenumber").AsInt32;
                var pager = new DbPageTable();
                pager.PageIndex = self.Get("pageindex").ToInt32();
                int pageSize = pagenumber;
                pager.PageSize = pagenumber;
                pager = DACustomerMgr.GetStylePriceInfoNew(db, pager, self.Params, depot_id, filter_data, d_type);
                // A non-empty image_url is turned into an absolute link under
                // UpdateUrl/UploadFiles/styleimage/. Empty or null values are left as they are, so
                // the client receives no link for styles without a picture.
                foreach (DbObject info in pager.Data)
                {
                    if (info.GetString("image_url") != ""&&info.GetString("image_url")!=null)
                    {
                        string url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" +info.GetString("image_url");
                        info.Set("image_url", url);
                    }
                }
                var fields = new DbArray();
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "图片" }, { "width", 55 }, { "field", "image_url" }, { "fixed", false }, { "group", "count" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "款式编号" }, { "width", 100 }, { "field", "styleid" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "款式名称" }, { "width", 110 }, { "field", "stylename" }, { "fixed", false }, { "group", "" } }));
                // d_type "2" adds a colour column, and "3" adds colour and size. Any other value
                // keeps only style-level columns, which lets the field list follow the grain the
                // data layer was asked for.
                if (d_type.Equals("2")){
                    fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "颜色" }, { "width", 80 }, { "field", "colorname" }, { "fixed", false }, { "group", "" } }));
                }
                if (d_type.Equals("3"))
                {
                    fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "颜色" }, { "width", 80 }, { "field", "colorname" }, { "fixed", false }, { "group", "" } }));
                    fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "尺码" }, { "width", 80 }, { "field", "sizename" }, { "fixed", false }, { "group", "" } }));
                }
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "品牌" }, { "width", 100 }, { "field", "brand_name" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "现价" }, { "width", 65 }, { "field", "x_price" }, { "fixed", false }, { "group", "" } }));
                // Each distinct discount becomes both a column header and a row key through the
                // same dis.ToString() call, so header and cell always match. Decimal keeps its
                // scale when printed, so a stored 0.8500 produces the key "0.8500", not "0.85".
                var disdata = DACustomerMgr.GetDistinctCustomerDis(db);
                foreach(DbObject info in disdata)
                {
                    var dis = info.GetDecimal("discount");
                    fields.Add(new DbObject(new Dictionary<string, object>() { { "name", dis.ToString() }, { "width", 65 }, { "field", dis.ToString() }, { "fixed", false }, { "group", "" } }));
                }
                foreach (DbObject info in pager.Data)
                {
                    foreach (DbObject info1 in disdata)
                    {
                        var dis = info1.GetDecimal("discount");
                        // Each price is dis × x_price rounded to a whole number with Math.Round on
                        // decimal, which rounds halves to the nearest even value. For example,
                        // 0.85 × 199 = 169.15 becomes 169, and 0.5 × 125 = 62.5 becomes 62.
                        info.Set(dis.ToString(), Math.Round((dis * info.GetDecimal("x_price"))));
                    }
                }
                // The three stock columns are the only ones in this list with the sum group and a
                // NullZero flag. The data rows themselves are passed through unchanged.
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "目前库存" }, { "width", 75 }, { "field", "k_num" }, { "fixed", false }, { "group", "sum" },{ "NullZero",true} }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "在途库存" }, { "width", 75 }, { "field", "zt_num" }, { "fixed", false }, { "group", "sum" },{ "NullZero",true} }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "合计库存" }, { "width", 75 }, { "field", "total_num" }, { "fixed", false }, { "group", "sum" },{ "NullZero",true} }));

                DbObject dataObj = new DbObject();
                dataObj.Set("fields", JsonHelper.ModelToJson(fields));
                dataObj.Add("data", JsonHelper.ModelToJson(pager.Data));
                dataObj.Add("summary", JsonHelper.ModelToJson(new DbObject()));

                result.Data = JsonHelper.ModelToJson(dataObj);
                result.RecordCount = pager.RecordCount;
                result.Data = JsonHelper.ModelToJson(dataObj);
            }
            return result;
        }
        /// <summary>
        /// 查看控货商品
        /// </summary>
        /// <returns></returns>
        [ApiAttrAttribute("business.weixin.stylelimit.query", "查看控货商品")]
        public CloudDataEntity GetStyleLimitSubs()
        {
            CloudDataEntity result = new CloudDataEntity();
            DACustomerMgr DACustomerMgr = new DACustomerMgr();
            bool filter_is_limit = self.Get("filter_is_limit").ToBool();
            string filter_data = self.Get("filter_data").Value;
            using (DbBase db = self.GetDbBase())
            {
                var depot_id = self.UserInfo.GetString("depot_id");
                int pagenumber = self.Get("pagenumber").AsInt32;
                var pager = new DbPageTable();
                pager.PageIndex = self.Get("pageindex").ToInt32();
                int pageSize = pagenumber;
                pager.PageSize = pagenumber;
                pager = DACustomerMgr.GetStyleLimitInfoNew(db, pager, self.Params, depot_id, filter_data, filter_is_limit);
                foreach (DbObject info in pager.Data)
                {
                    if (info.GetString("image_url") != "" && info.GetString("image_url") != null)
                    {
                        string url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + info.GetString("image_url");
                        info.Set("image_url", url);
                    }
                }

                var fields = new DbArray();
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "省" }, { "width", 100 }, { "field", "st_province" }, { "fixed", false }, { "group", "count" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "市" }, { "width", 100 }, { "field", "st_city" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "区" }, { "width", 100 }, { "field", "st_district" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "图片" }, { "width", 55 }, { "field", "image_url" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "款式编号" }, { "width", 100 }, { "field", "styleid" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "款式名称" }, { "width", 110 }, { "field", "stylename" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "品牌" }, { "width", 100 }, { "field", "brand_name" }, { "fixed", false }, { "group", "" } }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "控货数" }, { "width", 100 }, { "field", "limit_nums" }, { "fixed", false }, { "group", "sum"} }));
                fields.Add(new DbObject(new Dictionary<string, object>() { { "name", "开单数" }, { "width", 100 }, { "field", "nums" }, { "fixed", false }, { "group", "sum"} }));
                DbObject dataObj = new DbObject();
                dataObj.Set("fields", JsonHelper.ModelToJson(fields));
                dataObj.Add("data", JsonHelper.ModelToJson(pager.Data));
                dataObj.Add("summary", JsonHelper.ModelToJson(new DbObject()));

                result.Data = JsonHelper.ModelToJson(dataObj);
                result.RecordCount = pager.RecordCount;
                result.Data = JsonHelper.ModelToJson(dataObj);
            }
            return result;
        }

        /// <summary>
        /// 检查远程文件是否存在
        /// </summary>
        /// <param name="fileUrl">远程文件地址</param>
        /// <returns>存在则返回True，否则返回False</returns>
        private bool RemoteFileExists(string fileUrl)
        {
            bool result;
            System.Net.WebResponse response = null;
            try
            {
                System.Net.WebRequest request = System.Net.WebRequest.Create(fileUrl);
                response = request.GetResponse();
                result = response == null ? false : true;
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// 查询客户类型
        /// </summary>
        /// <returns></returns>
        [ApiAttrAttribute("business.weixin.customermgr.type.get", "查询批发客户类型")]
        public CloudDataEntity GetCustomerType()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DACustomerMgr DACustomerMgr = new DACustomerMgr();
                result.Data = JsonHelper.ModelToJson(DACustomerMgr.GetCustomerType(db));
            }
            return result;
        }

        /// <summary>
        /// 查询单个客户资料
        /// </summary>
        /// <returns></returns>
        [ApiAttrAttribute("business.weixin.wholesale.custom.info.get", "查询客户资料")]
        public CloudDataEntity GetCustomerInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            DACustomerMgr DACustomerMgr = new DACustomerMgr();
            DASystemFormBill DASystemFormBill = new DASystemFormBill();

            var customer_id = self.Get("customer_id").Value;//客户id

            using (DbBase db = self.GetDbBase())
            {
                result.Data = JsonHelper.ModelToJson(DACustomerMgr.GetCustomerInfo(db, customer_id));
            }
            return result;
        }

        /// <summary>
        /// 查询图表数据
        /// </summary>
        /// <returns></returns>
        [ApiAttrAttribute("business.weixin.rankdata.query", "查询图表数据")]
        public CloudDataEntity QueryRankData()
        {
            CloudDataEntity result = new CloudDataEntity();
            DACustomerMgr DACustomerMgr = new DACustomerMgr();
            string data_type = self.Get("data_type").Value;//查看数据类别
            string date_type = self.Get("date_type").Value;
            bool is_check_dpt = self.Get("is_check_dpt").ToBool();
            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;
            SetDateRange(date_type, begdate, enddate);

            using (DbBase db = self.GetDbBase())
            {

                #region 对账日期处理逻辑

                // The depot's paramjson blob is parsed for P1021. A value above 0 turns on the
                // lookback limit, and the SQL below receives it as days = P1021 - 1.
                var parmData = JsonHelper.JsonToDbObject(DACustomerMgr.Getparms(db, base.Self.Depot_Id).GetString("paramjson"));
                if (parmData.GetInt32("P1021") > 0)
                {
                    // The SQL keeps the later of two dates: the requested begdate, or today minus
                    // days. The end date keeps its day and gets 23:59:59:888. With P1021 = 7, days
                    // is 6. A begdate 20 days back is replaced by the date 6 days before today,
                    // while a begdate 2 days back is kept. The results overwrite begdate and
                    // enddate in Params.
                    DbObject obj = db.QueryItem(@"
DECLARE @filter_start_begdate VARCHAR(10),@filter_end_enddate VARCHAR(10);
SET @filter_start_begdate = CONVERT(VARCHAR(10), (SELECT CASE WHEN DATEDIFF(DAY, CONVERT(VARCHAR(10), @begdate, 126), DATEADD(DAY, -1 * @days,  GETDATE())) < 0 THEN CONVERT(VARCHAR(10),CONVERT(VARCHAR(10), @begdate, 126), 126) ELSE DATEADD(DAY, -1 * @days, GETDATE()) END), 126)
SET @filter_end_enddate = CONVERT(VARCHAR(10), @enddate, 126);

SELECT CONVERT(VARCHAR(10),(CASE WHEN @begdate > @filter_start_begdate THEN @begdate ELSE @filter_start_begdate END) ,126) + ' 00:00:00:000' AS filter_start_begdate,@filter_end_enddate + ' 23:59:59:888' AS filter_end_enddate", new { begdate = self.Get("begdate").Value, enddate = self.Get("enddate").Value, days = parmData.GetInt32("P1021") - 1 });
                    self.Params.Set("begdate", obj.GetString("filter_start_begdate"));
                    self.Params.Set("enddate", obj.GetString("filter_end_enddate"));
                }
                #endregion

                // bysql starts as " and 1=1", which means no depot restriction. It keeps that
                // value when a non-headquarters employee has byallcustomer set.
                string employe_id = self.UserInfo.GetString("id");
                string bysql = " and 1=1";
                string byalldtype = " ";
                var emp_info = db.QueryItem("select isnull(byallcustomer,0) as byallcustomer from b_employe where id=@id", new { id = employe_id });
                //判断是否总部
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    // Headquarters users are filtered through the per-user table
                    // power_dptemp_<UserId> in PowerDB. Rows must have access = 1, and
                    // is_check_dpt also requires selection = 1. The fragment refers to a.depot_id,
                    // so every data-layer query that appends it must alias its source as a.
                    if (is_check_dpt)
                    {
                        bysql = "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + base.self.UserId + " AS t1 WHERE t1.access = 1 AND t1.selection = 1 AND t1.id = a.depot_id)";
                    }
                    else
                    {
                        bysql = "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + base.self.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.depot_id)";
                    }
                }
                else
                {
                    // A non-headquarters employee without byallcustomer is limited to their own
                    // depot. The depot id is inserted into the fragment as text.
                    if (emp_info.GetInt32("byallcustomer") == 0)
                    {
                        bysql = string.Format(" and a.depot_id={0} ", self.UserInfo.GetString("depot_id"));
                    }
                }
                // byalldtype is always " and a.d_type=16", whatever role the user has. Like bysql,
                // it travels to the data layer only through Params.
                byalldtype = " and a.d_type=16";
                self.Params.Set("bysql", bysql);
                self.Params.Set("byalldtype", byalldtype);
                if (data_type == "0")  //款式
                {
                    DbObject dataObj = new DbObject();
                    DbArray list = DACustomerMgr.GetStyleRank(db, self.Params);//默认
                    string textname = "款式销售排名";
                    // The row whose x is 总合计 carries the totals. Its y value, read as an integer
                    // quantity, and its y1 value, read as a decimal amount, are appended to the
                    // chart title, for example " 总销售数量：120 总结算金额：5400.50". The row is then removed
                    // so it is not drawn as a bar.
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (list[j].GetString("x").Equals("总合计"))
                        {
                            textname += string.Format(" 总销售数量：{0} 总结算金额：{1}", list[j].GetInt32("y"), list[j].GetDecimal("y1"));
                            list.RemoveAt(j);
                        }
                    }

                    dataObj.Set("text", textname);
                    // Legend names and value keys pair up by position: the first legend label goes
                    // with y and the second with y1. Reordering one array without the other would
                    // mislabel the series.
                    dataObj.Set("legendNameArr", new DbArray { new DbObject("legendName", "结算金额"), new DbObject("legendName", "实销金额") });
                    dataObj.Set("legendValueArr", new DbArray { new DbObject("legendValue", "y"), new DbObject("legendValue", "y1") });
                    dataObj.Set("data", list);
                    result.Data = JsonHelper.ModelToJson(dataObj);
                }
                // Store ranking, with the same total-row handling and legend pairing as the style
                // ranking above.
                if (data_type == "1")
                {
                    DbObject dataObj = new DbObject();
                    DbArray list = DACustomerMgr.GetDepotRank(db, self.Params);
                    string textname = "店铺销售排名";
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (list[j].GetString("x").Equals("总合计"))
                        {
                            textname += string.Format(" 总销售数量：{0} 总结算金额：{1}", list[j].GetInt32("y"), list[j].GetDecimal("y1"));
                            list.RemoveAt(j);
                        }
                    }

                    dataObj.Set("text", textname);
                    dataObj.Set("legendNameArr", new DbArray() { new DbObject("legendName", "结算金额"), new DbObject("legendName", "实销金额") });
                    dataObj.Set("legendValueArr", new DbArray() { new DbObject("legendValue", "y"), new DbObject("legendValue", "y1") });
                    dataObj.Set("data", list);
                    result.Data = JsonHelper.ModelToJson(dataObj);
                }
                // Clerk ranking, built the same way as the other rankings.
                if (data_type == "2")
                {
                    DbObject dataObj = new DbObject();
                    DbArray list = DACustomerMgr.GetEmpRank(db, self.Params);//默认
                    string textname = "营业员销售排名";
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (list[j].GetString("x").Equals("总合计"))
                        {
                            textname += string.Format(" 总销售数量：{0} 总结算金额：{1}", list[j].GetInt32("y"), list[j].GetDecimal("y1"));
                            list.RemoveAt(j);
                        }
                    }
                    dataObj.Set("text", textname);
                    dataObj.Set("legendNameArr", new DbArray() { new DbObject("legendName", "结算金额"), new DbObject("legendName", "实销金额") });
                    dataObj.Set("legendValueArr", new DbArray() { new DbObject("legendValue", "y"), new DbObject("legendValue", "y1") });
                    dataObj.Set("data", list);
                    result.Data = JsonHelper.ModelToJson(dataObj);
                }
                // Customer ranking, the last of the four chart types this method handles.
                if (data_type == "3")
                {
                    DbObject dataObj = new DbObject();
                    DbArray list = DACustomerMgr.GetCustomerRank(db, self.Params);//默认
                    string textname = "客户销售排名";
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (list[j].GetString("x").Equals("总合计"))
                        {
                            textname += string.Format(" 总销售数量：{0} 总结算金额：{1}", list[j].GetInt32("y"), list[j].GetDecimal("y1"));
                            list.RemoveAt(j);
                        }
                    }
                    dataObj.Set("text", textname);
                    dataObj.Set("legendNameArr", new DbArray() { new DbObject("legendName", "结算金额"), new DbObject("legendName", "实销金额") });
                    dataObj.Set("legendValueArr", new DbArray() { new DbObject("legendValue", "y"), new DbObject("legendValue", "y1") });
                    dataObj.Set("data", list);
                    result.Data = JsonHelper.ModelToJson(dataObj);
                }
            }
            return result;
        }

        /// <summary>
        /// 查询销售动态数据
        /// </summary>
        /// <returns></returns>
        [ApiAttrAttribute("business.weixin.retaildata.query", "查询图表数据-销售")]
        public CloudDataEntity QueryRetail()
        {
            // Returns sales tables rather than charts. Data types "4" to "7" are grouped by store
            // and date, date and store, brand, and subcategory. Type "8" is a paged
            // customer-analysis list. The date and depot filter setup repeats QueryRankData, and
            // this employee query also reads byviewcost.
            CloudDataEntity result = new CloudDataEntity();
            DACustomerMgr DACustomerMgr = new DACustomerMgr();
            string data_type = self.Get("data_type").Value;//查看数据类别
            string date_type = self.Get("date_type").Value;
            bool is_check_dpt = self.Get("is_check_dpt").ToBool();
            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;
            SetDateRange(date_type, begdate, enddate);

            using (DbBase db = self.GetDbBase())
            {

                #region 对账日期处理逻辑

                var parmData = JsonHelper.JsonToDbObject(DACustomerMgr.Getparms(db, base.Self.Depot_Id).GetString("paramjson"));
                if (parmData.GetInt32("P1021") > 0)
                {
                    DbObject obj = db.QueryItem(@"
DECLARE @filter_start_begdate VARCHAR(10),@filter_end_enddate VARCHAR(10);
SET @filter_start_begdate = CONVERT(VARCHAR(10), (SELECT CASE WHEN DATEDIFF(DAY, CONVERT(VARCHAR(10), @begdate, 126), DATEADD(DAY, -1 * @days,  GETDATE())) < 0 THEN CONVERT(VARCHAR(10),CONVERT(VARCHAR(10), @begdate, 126), 126) ELSE DATEADD(DAY, -1 * @days, GETDATE()) END), 126)
SET @filter_end_enddate = CONVERT(VARCHAR(10), @enddate, 126);

SELECT CONVERT(VARCHAR(10),(CASE WHEN @begdate > @filter_start_begdate THEN @begdate ELSE @filter_start_begdate END) ,126) + ' 00:00:00:000' AS filter_start_begdate,@filter_end_enddate + ' 23:59:59:888' AS filter_end_enddate", new { begdate = self.Get("begdate").Value, enddate = self.Get("enddate").Value, days = parmData.GetInt32("P1021") - 1 });
                    self.Params.Set("begdate", obj.GetString("filter_start_begdate"));
                    self.Params.Set("enddate", obj.GetString("filter_end_enddate"));
                }
                #endregion

                string employe_id = self.UserInfo.GetString("id");
                string bysql = " and 1=1";
                string byalldtype = " ";
                var emp_info = db.QueryItem("select isnull(byallcustomer,0) as byallcustomer,isnull(byviewcost,0) as byviewcost from b_employe where id=@id", new { id = employe_id });
                //判断是否总部
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    if (is_check_dpt)
                    {
                        bysql = "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + base.self.UserId + " AS t1 WHERE t1.access = 1 AND t1.selection = 1 AND t1.id = a.depot_id)";
                    }
                    else
                    {
                        bysql = "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + base.self.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.depot_id)";
                    }
                }
                else
                {
                    if (emp_info.GetInt32("byallcustomer") == 0)
                    {
                        bysql = string.Format(" and a.depot_id={0} ", self.UserInfo.GetString("depot_id"));
                    }
                }
                byalldtype = " and a.d_type=16";
                
                self.Params.Set("bysql", bysql);
                self.Params.Set("byalldtype", byalldtype);
                if (data_type == "4")
                {
                    DbObject dataObj = new DbObject();
                    DbArray list = DACustomerMgr.QueryRetail1(db, self.Params);
                    DbArray fs = new DbArray();
                    // Widths here are strings, whereas the other field lists use integers. The
                    // client receives them in that form.
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "序号" }, { "width", "30" }, { "field", "xuhao" }, { "fixed", false }, { "group", "count" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "店铺名称" }, { "width", "100" }, { "field", "depotname" }, { "fixed", false }, { "group", "" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "销售日期" }, { "width", "80" }, { "field", "sure_date" }, { "fixed", false }, { "group", "" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "销售数量" }, { "width", "80" }, { "field", "nums" }, { "fixed", false }, { "group", "sum" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "结算金额" }, { "width", "80" }, { "field", "spsums" }, { "fixed", false }, { "group", "sum" } }));
                    // The cost and margin columns are added only when byviewcost is exactly 1.
                    // Other values, including the isnull default of 0, hide them.
                    if (emp_info.GetInt32("byviewcost") == 1)
                    {
                        fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "实际成本" }, { "width", "80" }, { "field", "jcsums" }, { "fixed", false }, { "group", "sum" } }));
                        fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "实销-实际成本=毛利额" }, { "width", "130" }, { "field", "mle" }, { "fixed", false }, { "group", "sum" } }));
                    }
                    dataObj.Set("fs", fs);
                    dataObj.Set("data", list);
                    DbArray summary = new DbArray();
                    // Totals are summed in C# over every returned row. jcsums and mle are summed
                    // even when their columns are hidden. xuhao in the summary is the row count,
                    // so rows with nums 3 and 5 give nums 8 and xuhao 2.
                    int nums = 0; decimal spsums = 0; decimal jcsums = 0; decimal mle = 0;
                    foreach (DbObject dr in list)
                    {
                        nums += dr.GetInt32("nums");
                        spsums += dr.GetDecimal("spsums");
                        jcsums += dr.GetDecimal("jcsums");
                        mle += dr.GetDecimal("mle");
                    }
                    DbObject tj_obj = new DbObject();
                    tj_obj.Set("xuhao", list.Count);
                    tj_obj.Set("nums", nums);
                    tj_obj.Set("spsums", spsums);
                    tj_obj.Set("jcsums", jcsums);
                    tj_obj.Set("mle", mle);
                    summary.Add(tj_obj);
                    dataObj.Set("summary", summary);
                    result.Data = JsonHelper.ModelToJson(dataObj);
                }
                // Same table as type "4", with date before store in the column order and rows from
                // QueryRetail2.
                if (data_type == "5")
                {
                    DbObject dataObj = new DbObject();
                    DbArray list = DACustomerMgr.QueryRetail2(db, self.Params);
                    DbArray fs = new DbArray();
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "序号" }, { "width", "30" }, { "field", "xuhao" }, { "fixed", false }, { "group", "count" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "销售日期" }, { "width", "80" }, { "field", "sure_date" }, { "fixed", false }, { "group", "" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "店铺名称" }, { "width", "100" }, { "field", "depotname" }, { "fixed", false }, { "group", "" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "销售数量" }, { "width", "80" }, { "field", "nums" }, { "fixed", false }, { "group", "sum" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "结算金额" }, { "width", "80" }, { "field", "spsums" }, { "fixed", false }, { "group", "sum" } }));
                    if (emp_info.GetInt32("byviewcost") == 1)
                    {
                        fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "实际成本" }, { "width", "80" }, { "field", "jcsums" }, { "fixed", false }, { "group", "sum" } }));
                        fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "实销-实际成本=毛利额" }, { "width", "130" }, { "field", "mle" }, { "fixed", false }, { "group", "sum" } }));
                    }
                    dataObj.Set("fs", fs);
                    dataObj.Set("data", list);
                    DbArray summary = new DbArray();
                    int nums = 0; decimal spsums = 0;decimal jcsums = 0; decimal mle = 0;
                    foreach (DbObject dr in list)
                    {
                        nums += dr.GetInt32("nums");
                        spsums += dr.GetDecimal("spsums");
                        jcsums += dr.GetDecimal("jcsums");
                        mle += dr.GetDecimal("mle");
                    }
                    DbObject tj_obj = new DbObject();
                    tj_obj.Set("xuhao", list.Count);
                    tj_obj.Set("nums", nums);
                    tj_obj.Set("spsums", spsums);
                    tj_obj.Set("jcsums", jcsums);
                    tj_obj.Set("mle", mle);
                    summary.Add(tj_obj);
                    dataObj.Set("summary", summary);
                    result.Data = JsonHelper.ModelToJson(dataObj);
                }
                // Brand breakdown from QueryRetail3. There is no date or store column, and the
                // totals are calculated the same way.
                if (data_type == "6")
                {
                    DbObject dataObj = new DbObject();
                    DbArray list = DACustomerMgr.QueryRetail3(db, self.Params);
                    DbArray fs = new DbArray();
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "序号" }, { "width", "30" }, { "field", "xuhao" }, { "fixed", false }, { "group", "count" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "品牌" }, { "width", "100" }, { "field", "brandname" }, { "fixed", false }, { "group", "" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "销售数量" }, { "width", "80" }, { "field", "nums" }, { "fixed", false }, { "group", "sum" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "结算金额" }, { "width", "80" }, { "field", "spsums" }, { "fixed", false }, { "group", "sum" } }));
                    if (emp_info.GetInt32("byviewcost") == 1)
                    {
                        fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "实际成本" }, { "width", "80" }, { "field", "jcsums" }, { "fixed", false }, { "group", "sum" } }));
                        fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "实销-实际成本=毛利额" }, { "width", "130" }, { "field", "mle" }, { "fixed", false }, { "group", "sum" } }));
                    }
                    dataObj.Set("fs", fs);
                    dataObj.Set("data", list);
                    DbArray summary = new DbArray();
                    int nums = 0; decimal spsums = 0; decimal jcsums = 0; decimal mle = 0;
                    foreach (DbObject dr in list)
                    {
                        nums += dr.GetInt32("nums");
                        spsums += dr.GetDecimal("spsums");
                        jcsums += dr.GetDecimal("jcsums");
                        mle += dr.GetDecimal("mle");
                    }
                    DbObject tj_obj = new DbObject();
                    tj_obj.Set("xuhao", list.Count);
                    tj_obj.Set("nums", nums);
                    tj_obj.Set("spsums", spsums);
                    tj_obj.Set("jcsums", jcsums);
                    tj_obj.Set("mle", mle);
                    summary.Add(tj_obj);
                    dataObj.Set("summary", summary);
                    result.Data = JsonHelper.ModelToJson(dataObj);
                }
                // Subcategory breakdown from QueryRetail4, keyed on st_xl.
                if (data_type == "7")
                {
                    DbObject dataObj = new DbObject();
                    DbArray list = DACustomerMgr.QueryRetail4(db, self.Params);
                    DbArray fs = new DbArray();
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "序号" }, { "width", "30" }, { "field", "xuhao" }, { "fixed", false }, { "group", "count" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "小类" }, { "width", "100" }, { "field", "st_xl" }, { "fixed", false }, { "group", "" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "销售数量" }, { "width", "80" }, { "field", "nums" }, { "fixed", false }, { "group", "sum" } }));
                    fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "结算金额" }, { "width", "80" }, { "field", "spsums" }, { "fixed", false }, { "group", "sum" } }));
                    if (emp_info.GetInt32("byviewcost") == 1)
                    {
                        fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "实际成本" }, { "width", "80" }, { "field", "jcsums" }, { "fixed", false }, { "group", "sum" } }));
                        fs.Add(new DbObject(new Dictionary<string, object>() { { "name", "实销-实际成本=毛利额" }, { "width", "130" }, { "field", "mle" }, { "fixed", false }, { "group", "sum" } }));
                    }
                    dataObj.Set("fs", fs);
                    dataObj.Set("data", list);
                    DbArray summary = new DbArray();
                    int nums = 0; decimal spsums = 0; decimal jcsums = 0;decimal mle = 0;
                    foreach (DbObject dr in list)
                    {
                        nums += dr.GetInt32("nums");
                        spsums += dr.GetDecimal("spsums");
                        jcsums += dr.GetDecimal("jcsums");
                        mle += dr.GetDecimal("mle");
                    }
                    DbObject tj_obj = new DbObject();
                    tj_obj.Set("xuhao", list.Count);
                    tj_obj.Set("nums", nums);
                    tj_obj.Set("spsums", spsums);
                    tj_obj.Set("jcsums", jcsums);
                    tj_obj.Set("mle", mle);
                    summary.Add(tj_obj);
                    dataObj.Set("summary", summary);
                    result.Data = JsonHelper.ModelToJson(dataObj);
                }
                // The customer-analysis list is paged at 16 rows. RecordCount is the page count,
                // so 33 rows give (33 + 15) / 16 = 3.
                if (data_type == "8")
                {
                    var subsTable = self.GetTempTable;
                    DbPageTable pager = new DbPageTable();
                    int pageSize1 = 16;
                    pager.PageIndex = self.Get("pageindex").ToInt32();
                    pager.PageSize = pageSize1;
                    pager = DACustomerMgr.QueryCustomerDrawPager(db, pager, self.Params, subsTable);

                    result.RecordCount = (pager.RecordCount + pageSize1 - 1) / pageSize1;
                    List<FieldsEntity> list1 = new List<FieldsEntity>() {
                                                new FieldsEntity(){Name="序号",Width=50,Field="xuhao",Fixed=true,Group="count"},
                                                new FieldsEntity(){Name="客户名称",Width=120,Field="customer_name",Fixed=true,Group=""},
                                                new FieldsEntity(){Name="客单价",Width=80,Field="k_price",Fixed=true,Group=""},
                                                new FieldsEntity(){Name="客单件",Width=80,Field="k_count",Fixed=true,Group=""},
                                                new FieldsEntity(){Name="月均金额",Width=90,Field="month_sums",Fixed=true,Group=""},
                                                new FieldsEntity(){Name="退货数量",Width=80,Field="out_nums",Fixed=false,Group="sum"},
                                                new FieldsEntity(){Name="退货金额",Width=90,Field="out_sums",Fixed=false,Group="sum"},
                                                new FieldsEntity(){Name="退货率",Width=70,Field="out_rate",Fixed=false,Group=""},
                                                new FieldsEntity(){Name="购买频次",Width=80,Field="buy_rate",Fixed=false,Group=""},
                                                new FieldsEntity(){Name="购买次数",Width=80,Field="buy_count",Fixed=false,Group=""},
                                                new FieldsEntity(){Name="销售数量",Width=80,Field="nums",Fixed=false,Group="sum"},
                                                new FieldsEntity(){Name="销售金额",Width=90,Field="sums",Fixed=false,Group="sum"},
                                                new FieldsEntity(){Name="净销售金额",Width=90,Field="net_sums",Fixed=false,Group="sum"}
                    };
                    DbObject dataObj = new DbObject();
                    // The FieldsEntity list is stored in the object directly and serialised
                    // together with it, under the key "Field".
                    dataObj.Set("Field", list1);

                    dataObj.Add("Data", pager.ToJson());
                    // Totals are selected straight from the temp table the pager just filled, so
                    // this query must run after QueryCustomerDrawPager on the same connection. cn
                    // counts every row in that table, not only those on the current page.
                    dataObj.Add("Sums", JsonHelper.ModelToJson(db.Query(string.Format(@"
                    SELECT '合计' AS xuhao,
                           count(1) AS cn,
                           SUM(out_nums) AS out_nums,
                           SUM(out_sums) AS out_sums,
                           SUM(nums) AS nums,
                           SUM(sums) AS sums,
                           SUM(net_sums) AS net_sums
                    FROM {0} AS a", subsTable))));

                    result.Data = JsonHelper.ModelToJson(dataObj);
                    result.RecordCount = (pager.RecordCount + pageSize1 - 1) / pageSize1;
                }
            }
            return result;
        }

        /// <summary>
        /// 生成对账单pdf文件
        /// </summary>
        /// <returns></returns>
        [ApiAttrAttribute("business.weixin.statesment.pdf", "生成PDF对账单")]
        public CloudDataEntity CreateStatesmentPDF()
        {
            // Writes a customer statement PDF into the pdf_files folder and returns its URL in
            // Data and its file name in MessageInfo. The file contains a title, the opening,
            // sales, return, payment and closing balances, three detail sections and the store's
            // contact footer. Everything is drawn at absolute positions on the writer's direct
            // content, and page breaks are managed by hand.
            CloudDataEntity result = new CloudDataEntity();
            DACustomerMgr DACustomerMgr = new DACustomerMgr();
            string depot_id = self.Get("depot_id").Value;
            string customer_id = self.Get("customer_id").Value;//客户编号
            // The dates are reduced to whole days, 00:00:00.000 to 23:59:59.888. The P1021 clamp
            // below may replace both with values in the ' 00:00:00:000' form.
            string begdate = self.Get("begdate").ToDateTime().ToString("yyyy-MM-dd") + " 00:00:00.000";
            string enddate = self.Get("enddate").ToDateTime().ToString("yyyy-MM-dd") + " 23:59:59.888";
            using (DbBase db = self.GetDbBase())
            {
                #region 对账日期处理逻辑

                var parmData = JsonHelper.JsonToDbObject(DACustomerMgr.Getparms(db, base.Self.Depot_Id).GetString("paramjson"));
                if (parmData.GetInt32("P1021") > 0)
                {
                    DbObject obj = db.QueryItem(@"
DECLARE @filter_start_begdate VARCHAR(10),@filter_end_enddate VARCHAR(10);
SET @filter_start_begdate = CONVERT(VARCHAR(10), (SELECT CASE WHEN DATEDIFF(DAY, CONVERT(VARCHAR(10), @begdate, 126), DATEADD(DAY, -1 * @days,  GETDATE())) < 0 THEN CONVERT(VARCHAR(10),CONVERT(VARCHAR(10), @begdate, 126), 126) ELSE DATEADD(DAY, -1 * @days, GETDATE()) END), 126)
SET @filter_end_enddate = CONVERT(VARCHAR(10), @enddate, 126);

SELECT CONVERT(VARCHAR(10),(CASE WHEN @begdate > @filter_start_begdate THEN @begdate ELSE @filter_start_begdate END) ,126) + ' 00:00:00:000' AS filter_start_begdate,@filter_end_enddate + ' 23:59:59:888' AS filter_end_enddate", new { begdate = self.Get("begdate").Value, enddate = self.Get("enddate").Value, days = parmData.GetInt32("P1021") - 1 });
                    begdate = obj.GetString("filter_start_begdate");
                    enddate = obj.GetString("filter_end_enddate");
                }
                #endregion
                DbObject obj_customer = DACustomerMgr.GetCustomerAccount(db, depot_id, customer_id, begdate, enddate);

                // The second argument separates sales (1) from returns (-1). Both lists use the
                // same date range and filters and fill the two detail sections with identical
                // layouts.
                DbArray retaillist = DACustomerMgr.GetCustomerRetailsubs(db,1, depot_id, customer_id, begdate, enddate);
                DbArray retaillist1 = DACustomerMgr.GetCustomerRetailsubs(db,-1, depot_id, customer_id, begdate, enddate);
                DbArray skfslist = DACustomerMgr.GetCustomerSkfssubs(db, depot_id, customer_id, begdate, enddate);
                string vPath = ConfigHelper.GetValue("pdf_files");
                #region PDF处理逻辑

                //待打印报表
                string customer_file_name = obj_customer.GetString("customername") ?? string.Empty;
                // Any character that is not allowed in a file name is replaced by "_" through
                // Split and Join, so the name 甲/乙 becomes 甲_乙. A missing name becomes an empty
                // string. The millisecond timestamp added next keeps repeated statements for one
                // customer from overwriting each other.
                customer_file_name = string.Join("_", customer_file_name.Split(Path.GetInvalidFileNameChars()));
                string sprName = "对账" + customer_file_name + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".pdf";
                string file_name = Path.Combine(vPath, sprName);
                //指定中文字体
                //宋体
                string ctfpath = Path.Combine(vPath, "simsun.ttc") + ",0";
                BaseFont font = BaseFont.CreateFont(ctfpath, BaseFont.IDENTITY_H, true);
                iTextSharp.text.Font font1 = new iTextSharp.text.Font(font, 20.00f, iTextSharp.text.Font.BOLD, new BaseColor(Color.Black));
                iTextSharp.text.Font font2 = new iTextSharp.text.Font(font, 11.00f, iTextSharp.text.Font.NORMAL, new BaseColor(Color.Black));


                //创建文档
                iTextSharp.text.Rectangle pageSize = PageSize.A4;
                // A4 measures 595 × 842 points with the origin at the bottom left. The margins
                // given here do not constrain the output, because all text and tables are placed
                // by explicit coordinates through DirectContent.
                Document doc = new Document(pageSize, 10, 10, 120, 80);
                PdfWriter writer = PdfWriter.GetInstance(doc, new FileStream(file_name, FileMode.Create));
                doc.Open();

                // An empty account record leaves the document without drawn content. The file is
                // still opened, closed and reported.
                if (!obj_customer.IsEmpty())
                {

                    // P1001326 supplies the letterhead that precedes 销售对账单 in the title. A blank
                    // value leads to the 请配置格式抬头 message.
                    string title = self.SystemParams.GetString("P1001326");
                    if (string.IsNullOrWhiteSpace(title))
                    {
                        self.ShowRaiseMessage("请配置格式抬头");
                    }
                    // begTop is the current y position, starting 800 points up. begleft is reused
                    // as the fixed table width of 550, and begBottom as the left x of 22. perLine
                    // is both the first step down and the page-break threshold of 35.
                    float begTop = 800f;
                    float begleft = 550f;
                    float begBottom = 22f;
                    float perLine = 35f;
                    int page_no = 1, pagecount_num = 1;
                    PdfContentByte cb = writer.DirectContent;
                    Phrase p = new Phrase(title + "销售对账单", font1);
                    ColumnText.ShowTextAligned(cb, Element.ALIGN_MIDDLE, p, 180, 800, 0);

                    // The footer shows the page number alone, centred on x 22 and 10 points above
                    // the bottom edge.
                    Phrase p_page = new Phrase(string.Format("{0}", page_no, pagecount_num), font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_CENTER, p_page, begBottom, 10, 0);


                    Phrase p_custom = new Phrase(string.Format("客户:{0}", obj_customer.GetString("customername")), font2);
                    Phrase p_depot = new Phrase(string.Format("门店:{0}", obj_customer.GetString("depotname")), font2);
                    // The header prints the begdate and enddate exactly as requested, even when
                    // the P1021 clamp narrowed the range used for the queries.
                    Phrase p_beg = new Phrase(string.Format("开始日期:{0}", self.Get("begdate").Value), font2);
                    Phrase p_end = new Phrase(string.Format("结束日期:{0}", self.Get("enddate").Value), font2);

                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_custom, begBottom, begTop - 30, 0);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_depot, 150, begTop - 30, 0);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_beg, 280, begTop - 30, 0);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_end, 410, begTop - 30, 0);

                    begTop = begTop - perLine;
                    // Two one-row tables are drawn: i = 0 writes the five labels and i = 1 writes
                    // the matching balances. begTop drops by each table's real height so the
                    // second sits directly under the first. The five relative widths of 80 are
                    // scaled to 550, giving 110 points per column.
                    for (int i = 0; i < 2; i++)
                    {
                        PdfPTable tab = new PdfPTable(new float[] { 80, 80, 80, 80, 80 });
                        tab.TotalWidth = begleft;
                        tab.LockedWidth = true;
                        string[] TextArray = new string[] { "期初余额", "销售金额", "退货金额", "付款金额", "期末余额" };
                        string[] dataArray = new string[] { obj_customer.GetString("qc_sums"), obj_customer.GetString("retail_sums"), obj_customer.GetString("back_sums"), obj_customer.GetString("yssums"), obj_customer.GetString("mq_sums")};
                        for (int j = 0; j < TextArray.Length; j++)
                        {
                            PdfPCell cell = new PdfPCell(new iTextSharp.text.Paragraph(i == 0 ? TextArray[j] : dataArray[j], font2));
                            cell.UseAscender = true;
                            cell.UseDescender = true;
                            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            cell.HorizontalAlignment = Element.ALIGN_CENTER;
                            cell.BorderColor = new BaseColor(Color.Black);
                            tab.AddCell(cell);
                        }
                        // WriteSelectedRows(0, -1) draws every row with its top edge at begTop.
                        // TotalHeight is known only because TotalWidth is locked, which is why
                        // each table sets both.
                        tab.WriteSelectedRows(0, -1, begBottom, begTop, cb);
                        begTop = begTop - tab.TotalHeight;
                    }
                    begTop = begTop - 15;

                    Phrase p_retail = new Phrase("销售明细", font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_retail, begBottom, begTop, 0);
                    begTop = begTop - 10;
                    // Every detail row is its own single-row table, placed and measured one at a
                    // time. The ten relative widths sum to 700 and are scaled to 550, so an 80
                    // becomes about 62.9 points.
                    for (int i = 0; i < retaillist.Count; i++)
                    {
                        var dobj = retaillist[i];
                        PdfPTable tab = new PdfPTable(new float[] {80,60,80,100,60,60,60,60,60,80 });
                        //设置表格宽度，必须设置
                        tab.TotalWidth = begleft;
                        tab.LockedWidth = true;
                        string[] dataArray = new string[] { dobj.GetString("sure_date"), dobj.GetString("boxid"), dobj.GetString("styleid"), dobj.GetString("stylename"), dobj.GetString("colorname"), dobj.GetString("sizename"), dobj.GetString("nums"), dobj.GetString("s_price"), dobj.GetString("spsums"), dobj.GetString("comment") };
                        for (int j = 0; j < dataArray.Length; j++)
                        {
                            PdfPCell cell = new PdfPCell(new iTextSharp.text.Paragraph(dataArray[j], font2));
                            cell.UseAscender = true;
                            cell.UseDescender = true;
                            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            cell.HorizontalAlignment = Element.ALIGN_CENTER;
                            cell.BorderColor = new BaseColor(Color.Black);
                            tab.AddCell(cell);
                        }
                        tab.WriteSelectedRows(0, -1, begBottom, begTop, cb);
                        begTop = begTop - tab.TotalHeight;
                        // The break is checked after a row is drawn. A row may therefore start
                        // just above the 35-point line and end below it before the next page
                        // begins at y 800 with a new footer number.
                        if (begTop < perLine)
                        {
                            doc.ResetPageCount();
                            doc.NewPage();
                            page_no++;
                            pagecount_num++;
                            begTop = 800;
                            p_page = new Phrase(string.Format("{0}", page_no, pagecount_num), font2);
                            ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_CENTER, p_page, begBottom, 10, 0);

                        }
                    }

                    begTop = begTop - 15;

                    Phrase p_retail1 = new Phrase("退货明细", font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_retail1, begBottom, begTop, 0);
                    begTop = begTop - 10;
                    // The returns section repeats the sales layout and paging rules, drawing the
                    // -1 list.
                    for (int i = 0; i < retaillist1.Count; i++)
                    {
                        var dobj = retaillist1[i];
                        PdfPTable tab = new PdfPTable(new float[] { 80, 60, 80, 100, 60, 60, 60, 60, 60, 80 });
                        //设置表格宽度，必须设置
                        tab.TotalWidth = begleft;
                        tab.LockedWidth = true;
                        string[] dataArray = new string[] { dobj.GetString("sure_date"), dobj.GetString("boxid"), dobj.GetString("styleid"), dobj.GetString("stylename"), dobj.GetString("colorname"), dobj.GetString("sizename"), dobj.GetString("nums"), dobj.GetString("s_price"), dobj.GetString("spsums"), dobj.GetString("comment") };
                        for (int j = 0; j < dataArray.Length; j++)
                        {
                            PdfPCell cell = new PdfPCell(new iTextSharp.text.Paragraph(dataArray[j], font2));
                            cell.UseAscender = true;
                            cell.UseDescender = true;
                            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            cell.HorizontalAlignment = Element.ALIGN_CENTER;
                            cell.BorderColor = new BaseColor(Color.Black);
                            tab.AddCell(cell);
                        }
                        tab.WriteSelectedRows(0, -1, begBottom, begTop, cb);
                        begTop = begTop - tab.TotalHeight;
                        if (begTop < perLine)
                        {
                            doc.ResetPageCount();
                            doc.NewPage();
                            page_no++;
                            pagecount_num++;
                            begTop = 800;
                            p_page = new Phrase(string.Format("{0}", page_no, pagecount_num), font2);
                            ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_CENTER, p_page, begBottom, 10, 0);

                        }
                    }
                    begTop = begTop - 15;

                    Phrase p_skfs = new Phrase("付款明细", font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_skfs, begBottom, begTop, 0);
                    begTop = begTop - 10;
                    // The payment rows use five columns: date, document, amount, payment method
                    // and comment. The page-break rule is the same as in the sections above.
                    for (int i = 0; i < skfslist.Count; i++)
                    {
                        var dobj = skfslist[i];
                        PdfPTable tab = new PdfPTable(new float[] { 100, 100, 100, 130, 100 });
                        //设置表格宽度，必须设置
                        tab.TotalWidth = begleft;
                        tab.LockedWidth = true;
                        string[] dataArray = new string[] { dobj.GetString("sure_date"), dobj.GetString("boxid"), dobj.GetString("sums"), dobj.GetString("skfsname"), dobj.GetString("comment") };
                        for (int j = 0; j < dataArray.Length; j++)
                        {
                            PdfPCell cell = new PdfPCell(new iTextSharp.text.Paragraph(dataArray[j], font2));
                            cell.UseAscender = true;
                            cell.UseDescender = true;
                            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            cell.HorizontalAlignment = Element.ALIGN_CENTER;
                            cell.BorderColor = new BaseColor(Color.Black);
                            tab.AddCell(cell);
                        }
                        tab.WriteSelectedRows(0, -1, begBottom, begTop, cb);
                        begTop = begTop - tab.TotalHeight;
                        if (begTop < perLine)
                        {
                            doc.ResetPageCount();
                            doc.NewPage();
                            page_no++;
                            pagecount_num++;
                            begTop = 800;
                            p_page = new Phrase(string.Format("{0}", page_no, pagecount_num), font2);
                            ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_CENTER, p_page, begBottom, 10, 0);

                        }
                    }

                    // The footer contact lines come from the b_depot row of the requested
                    // depot_id. They are drawn 15 points apart from begTop downward and are
                    // followed by the current user's name and the server time.
                    var dobj_depot = db.QueryItem("select st_tel,st_phone,st_add from b_depot where id=@depot_id", new { depot_id });
                    begTop = begTop - 15;

                    Phrase p_st_tel = new Phrase("联系电话：" + dobj_depot.GetString("st_tel"), font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_st_tel, begBottom, begTop, 0);

                    Phrase p_st_phone = new Phrase("手机号码：" + dobj_depot.GetString("st_phone"), font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_st_phone, begBottom, begTop - 15, 0);

                    Phrase p_st_add = new Phrase("店铺地址：" + dobj_depot.GetString("st_add"), font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_st_add, begBottom, begTop - 30, 0);

                    Phrase p_user = new Phrase("制单人：" + self.UserInfo.GetString("username"), font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_user, begBottom, begTop - 45, 0);

                    Phrase p_date = new Phrase("制单时间：" + self.GetDate.ToString(), font2);
                    ColumnText.ShowTextAligned(cb, PdfContentByte.ALIGN_LEFT, p_date, begBottom, begTop - 60, 0);
                }

                // The document is closed before the writer so that the last page and trailer are
                // written to the file before the URL is returned.
                doc.Close();
                writer.Close();

                #endregion
                // The returned link is FileServerUrl/pdf/<name>, so this relies on the pdf_files
                // folder being served under that path.
                result.Data = ConfigHelper.GetValue("FileServerUrl") + "/pdf/" + sprName;
                result.MessageInfo = sprName;//返回打印单据编号字段
            }
            return result;
        }
        /// <summary>
        /// Writes the report range into Params. date_type "0" is today, "1" is yesterday, and "2"
        /// to "5" reach back 30, 90, 180 or 365 days to today. Any other value keeps the given
        /// begdate and enddate. Because the string parameters are copies, the caller sees the
        /// result only through Params. "2" covers 31 calendar days, from today minus 30 through
        /// today.
        /// </summary>
        private void SetDateRange(string date_type, string begdate, string enddate)
        {
            //今日
            if (date_type.Equals("0"))
            {
                begdate = base.self.GetDate.ToString("yyyy-MM-dd") + " 00:00:00.000";
                enddate = base.self.GetDate.ToString("yyyy-MM-dd") + " 23:59:59.888";
            }
            //昨日
            else if (date_type.Equals("1"))
            {
                begdate = base.self.GetDate.AddDays(-1).ToString("yyyy-MM-dd") + " 00:00:00.000";
                enddate = base.self.GetDate.AddDays(-1).ToString("yyyy-MM-dd") + " 23:59:59.888";
            }
            //近30天
            else if (date_type.Equals("2"))
            {
                begdate = base.self.GetDate.AddDays(-30).ToString("yyyy-MM-dd") + " 00:00:00.000";
                enddate = base.self.GetDate.ToString("yyyy-MM-dd") + " 23:59:59.888";
            }
            //近90天
            else if (date_type.Equals("3"))
            {
                begdate = base.self.GetDate.AddDays(-90).ToString("yyyy-MM-dd") + " 00:00:00.000";
                enddate = base.self.GetDate.ToString("yyyy-MM-dd") + " 23:59:59.888";
            }
            //近180天
            else if (date_type.Equals("4"))
            {
                begdate = base.self.GetDate.AddDays(-180).ToString("yyyy-MM-dd") + " 00:00:00.000";
                enddate = base.self.GetDate.ToString("yyyy-MM-dd") + " 23:59:59.888";
            }
            //近365天
            else if (date_type.Equals("5"))
            {
                begdate = base.self.GetDate.AddDays(-365).ToString("yyyy-MM-dd") + " 00:00:00.000";
                enddate = base.self.GetDate.ToString("yyyy-MM-dd") + " 23:59:59.888";
            }
            // Only the first 10 characters of each date are kept before the fixed times are added.
            // A value shorter than 10 characters makes Substring throw, and a null date_type
            // already fails at the first Equals call.
            base.self.Params.Set("begdate", begdate.ToString().Substring(0, 10) + " 00:00:00:000");
            base.self.Params.Set("enddate", enddate.ToString().Substring(0, 10) + " 23:59:59:888");
        }

        #endregion

        /// <summary>
        /// A plain column descriptor for grid layouts, serialised through JsonHelper.ModelToJson.
        /// Group holds markers such as 合计, count or sum, or an empty string.
        /// </summary>
        public class FieldsEntity
        {
            public string Name { get; set; }
            public int Width { get; set; }
            public string Field { get; set; }
            public bool Fixed { get; set; }
            public string Group { get; set; }
        }

    }
}

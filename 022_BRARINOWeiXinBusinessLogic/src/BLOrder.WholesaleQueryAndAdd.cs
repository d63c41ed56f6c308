/*
 * Serves the wholesale-order endpoints of the mini-program: paged order lists (by header, by
 * detail line and by group), the column layouts for those lists, one order with its lines, a
 * customer's balance, a style's SKU data, and saving a new wholesale order. Each endpoint reads
 * its parameters through `self`, opens a connection, hands the work to `DAOrder` and wraps the
 * returned rows as JSON in a `CloudDataEntity`. The paged queries pass one temp-table name to the
 * page query and then to the summary query on the same connection, so the summary must run second.
 * Saving an order runs all of its writes inside one transaction, committed as the last step.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.Domain;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.tools;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 订单管理
    /// </summary>
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// 批发订单查询
        /// </summary>
        /// 
        [ApiAttr("business.weixin.wholesale.retail.page.get", "批发销售订单查询")]
        public CloudDataEntity GetWholeSaleRetail()
        {
            // Returns one page of wholesale order headers with a "Sums" block, and sets
            // `RecordCount` to the number of pages rather than the number of rows.
            CloudDataEntity result = new CloudDataEntity();

            #region Json Input  --  {"id":2632}
            using (var dbase = self.GetDbBase())
            {
                // An empty or whitespace store id on the session is treated as a failed login
                // check.
                if (string.IsNullOrWhiteSpace(this.self.Depot_Id))
                {
                    self.ShowRaiseMessage("用户登陆校验失败，请重新登录！");
                }

                var by_indent = this.self.Get("by_indent").Value;
                // The order type passed to the DAO is 16 by default and 17 when `by_indent` is
                // exactly "1"; any other value, including empty, keeps 16.
                int state = 16;
                if (by_indent == "1")
                {
                    state = 17;
                }

                // The same temp-table name goes to the page query and then to the summary query,
                // so the summary reads what the page query prepared.
                var tableName = self.GetTempTable;
                // `isnull` makes the employee's `by_editdis` flag 0 when the column is null; it is
                // forwarded to the DAO as an int.
                var userInfo = dbase.QueryItem("select isnull(by_editdis,0) as by_editdis from b_employe where code = @code", new { code = self.UserId });
                var dao = new DAOrder();
                var form = new DbPageTable();
                form.PageIndex = this.self.Get("pageindex").ToInt32();
                var pagesize = 12;
                // Any requested page size of 4 or less, including 0 from a missing or non-numeric
                // value, falls back to 12; larger values are used unchanged.
                if (this.self.Get("pagesize").ToInt32() == 0 || this.self.Get("pagesize").ToInt32() <= 4)
                {
                    pagesize = 12;
                    form.PageSize = 12;
                }
                else
                {
                    pagesize = this.self.Get("pagesize").ToInt32();
                    form.PageSize = this.self.Get("pagesize").ToInt32();
                }
                // The DAO returns the page table that is used from here on, and its `RecordCount`
                // feeds the page count below.
                form = dao.GetWholeSaleOrderInfo(dbase, form, self.Params, state, tableName, userInfo.GetInt32("by_editdis"), by_indent);
                var form1 = new DbObject();
                form1.Add("Data", form.ToJson());
                // The totals come from the temp table filled by the page query above, not from the
                // current page.
                form1.Add("Sums", dao.GetWholeSaleOrderBySummery(dbase, tableName).ModelToJson());
                result.Data = form1.ModelToJson();
                // Ceiling division turns rows into pages: 25 rows at 12 per page gives (25 + 11) /
                // 12 = 3, and 0 rows gives 0.
                result.RecordCount = (form.RecordCount + pagesize - 1) / pagesize;
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Returns a fixed column layout for the detail-line list, with the same columns on every
        /// call; nothing is read from the database or the request.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.retailbysub.fields.get", "批发销售订单按明细字段列查询")]
        public CloudDataEntity GetWholeSaleRetailBySubFields()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var dbase = self.GetDbBase())
            {
                List<FieldsEntity> list = new List<FieldsEntity>();
                // The `Group` value on each column is passed through unchanged: "合计" on the index
                // column, "count" on the customer column, "sum" on the quantity, subtotal and
                // difference columns, and empty elsewhere.
                list.Add(new FieldsEntity { Name = "#", Width = 45, Field = "xuhao", Fixed = true, Group = "合计" });
                list.Add(new FieldsEntity { Name = "客户", Width = 150, Field = "customer_name", Fixed = true, Group = "count" });
                list.Add(new FieldsEntity { Name = "批次", Width = 70, Field = "boxid", Fixed = true, Group = "" });
                list.Add(new FieldsEntity { Name = "日期", Width = 60, Field = "set_date", Fixed = true, Group = "" });
                list.Add(new FieldsEntity { Name = "款号", Width = 110, Field = "clothingid", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "图", Width = 50, Field = "image_url", Fixed = true, Group = "" });
                list.Add(new FieldsEntity { Name = "款式编号", Width = 85, Field = "styleid", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "名称", Width = 140, Field = "style_name", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "颜色", Width = 60, Field = "color_name", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "尺码", Width = 60, Field = "sizeid", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "数量", Width = 60, Field = "nums", Fixed = false, Group = "sum" });
                list.Add(new FieldsEntity { Name = "单价", Width = 80, Field = "s_price", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "折扣", Width = 55, Field = "discount", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "小计", Width = 80, Field = "spsums", Fixed = false, Group = "sum" });
                list.Add(new FieldsEntity { Name = "差额", Width = 80, Field = "", Fixed = false, Group = "sum" });
                list.Add(new FieldsEntity { Name = "店员", Width = 80, Field = "employe_name", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "类别", Width = 100, Field = "st_type", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "厂商", Width = 100, Field = "", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "价格类型", Width = 100, Field = "", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "备注", Width = 150, Field = "comment", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "操作日期", Width = 140, Field = "update_date", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "季节", Width = 90, Field = "st_month", Fixed = false, Group = "" });
                list.Add(new FieldsEntity { Name = "品牌", Width = 90, Field = "st_brand", Fixed = false, Group = "" });
                result.Data = list.ModelToJson();
            }
            return result;
        }

        /// <summary>
        /// 批发订单按明细查询
        /// </summary>
        /// 
        [ApiAttr("business.weixin.wholesale.retailbysub.page.get", "批发销售订单按明细查询")]
        public CloudDataEntity GetWholeSaleRetailBySub()
        {
            // Follows the same flow as the header list, but the page size is always 12 and a base
            // URL for style images is given to the DAO.
            CloudDataEntity result = new CloudDataEntity();

            #region Json Input  --  {"id":2632}
            using (var dbase = self.GetDbBase())
            {

                var by_indent = this.self.Get("by_indent").Value;
                int state = 16;
                if (by_indent == "1")
                {
                    state = 17;
                }
                var tableName = self.GetTempTable;
                var userInfo = dbase.QueryItem("select isnull(by_editdis,0) as by_editdis from b_employe where code = @code", new { code = self.UserId });
                var dao = new DAOrder();
                var form = new DbPageTable();
                form.PageIndex = this.self.Get("pageindex").ToInt32();
                var pagesize = 12;
                form.PageSize = 12;
                // The base comes from the `UpdateUrl` setting plus the style-image folder; the DAO
                // receives only this prefix.
                var vipiamge = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                form = dao.GetWholeSaleOrderInfoBySub(dbase, form, self.Params, state, tableName, vipiamge, userInfo.GetInt32("by_editdis"), by_indent);
                var form1 = new DbObject();
                form1.Add("Data", form.ToJson());
                // The totals for the detail list come from the by-line summary over the same temp
                // table.
                form1.Add("Sums", dao.GetWholeSaleOrderBySummeryBySub(dbase, tableName).ModelToJson());
                result.Data = form1.ModelToJson();
                result.RecordCount = (form.RecordCount + pagesize - 1) / pagesize;
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Returns the column layout for the grouped list; `group_type` is required.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.retailbygroup.fields.get", "批发销售订单按汇总字段列查询")]
        public CloudDataEntity GetWholeSaleRetailByGroupFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            #region Json Input  --  {"id":2632}
            using (var dbase = self.GetDbBase())
            {
                var group_type = this.self.Get("group_type").Value;
                self.CheckStringParams("汇总类型", group_type, true, 301);

                List<FieldsEntity> list = new List<FieldsEntity>();
                // Only "按款号汇总" yields columns; any other group type returns an empty list.
                if (group_type == "按款号汇总")
                {
                    list.Add(new FieldsEntity { Name = "#", Width = 45, Field = "xuhao", Fixed = true, Group = "合计" });
                    list.Add(new FieldsEntity { Name = "厂商", Width = 90, Field = "supplier_name", Fixed = true, Group = "count" });
                    list.Add(new FieldsEntity { Name = "图", Width = 50, Field = "image_url", Fixed = true, Group = "" });
                    list.Add(new FieldsEntity { Name = "款号", Width = 170, Field = "styleid", Fixed = true, Group = "" });
                    list.Add(new FieldsEntity { Name = "名称", Width = 170, Field = "style_name", Fixed = true, Group = "" });
                    list.Add(new FieldsEntity { Name = "数量", Width = 75, Field = "nums", Fixed = false, Group = "sum" });
                    list.Add(new FieldsEntity { Name = "已发", Width = 80, Field = "yf_nums", Fixed = false, Group = "" });
                    list.Add(new FieldsEntity { Name = "待发数", Width = 55, Field = "df_nums", Fixed = false, Group = "" });
                    list.Add(new FieldsEntity { Name = "差异数", Width = 80, Field = "cy_nums", Fixed = false, Group = "sum" });
                }
                result.Data = list.ModelToJson();
            }
            #endregion

            return result;
        }

        [ApiAttr("business.weixin.wholesale.retailbygroup.page.get", "批发销售订单按汇总查询")]
        public CloudDataEntity GetWholeSaleRetailByGroup()
        {
            // Returns one page of grouped order rows, with the page size fixed at 12 and totals
            // from the by-line summary.
            CloudDataEntity result = new CloudDataEntity();

            #region Json Input  --  {"id":2632}
            using (var dbase = self.GetDbBase())
            {
                var group_type = this.self.Get("group_type").Value;
                self.CheckStringParams("汇总类型", group_type, true, 301);

                // `by_indent` is used here only to choose the order type; unlike the other page
                // queries, it is not passed on to the DAO.
                var by_indent = this.self.Get("by_indent").Value;
                int state = 16;
                if (by_indent == "1")
                {
                    state = 17;
                }
                var tableName = self.GetTempTable;
                var vipiamge = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                var userInfo = dbase.QueryItem("select isnull(by_editdis,0) as by_editdis from b_employe where code = @code", new { code = self.UserId });
                var dao = new DAOrder();
                var form = new DbPageTable();
                form.PageIndex = this.self.Get("pageindex").ToInt32();
                var pagesize = 12;
                form.PageSize = 12;
                // The grouped query receives the group settings through `self.Params`, along with
                // the image base and the employee flag.
                form = dao.GetWholeSaleOrderInfoByGroup(dbase, form, self.Params, state, tableName, vipiamge, userInfo.GetInt32("by_editdis"));
                var form1 = new DbObject();
                form1.Add("Data", form.ToJson());
                // The by-line summary is reused here, reading the temp table this call's page
                // query filled.
                form1.Add("Sums", dao.GetWholeSaleOrderBySummeryBySub(dbase, tableName).ModelToJson());
                result.Data = form1.ModelToJson();
                result.RecordCount = (form.RecordCount + pagesize - 1) / pagesize;
            }
            #endregion

            return result;
        }

        /// <summary>
        /// 批发订单单张查询
        /// </summary>
        /// 
        [ApiAttr("business.weixin.wholesale.retail.item.get", "批发销售订单查询明细")]
        public CloudDataEntity GetWholeSaleRetailItemById()
        {
            // Builds one order as "Main", "Sub", "HxSub" and "TicketSub" entries; both the order
            // id and the session store id are required.
            CloudDataEntity result = new CloudDataEntity();

            #region Json Input  --  {"id":xxx}
            using (var dbase = self.GetDbBase())
            {
                var dao = new DAOrder();
                var id = this.self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                var depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);

                var by_indent = this.self.Get("by_indent").Value;
                // System parameter P1022024 is read as a bool and changes how the header query is
                // built.
                var by_edit_disnum = this.self.SystemParams.GetBoolean("P1022024");

                var form = new DbObject();

                var P1022025 = self.SystemParams.GetBoolean("P1022025");

                var mainForm = dao.GetWholeSaleRetailMainById(dbase, id, depot_id, by_edit_disnum);
                // With P1022025 on, `by_add_sub` is always true. With it off, `by_add_sub` is
                // false only when `ref_order` is exactly "1".
                if (P1022025)
                {
                    mainForm.Set("by_add_sub", true);
                }
                else
                {
                    mainForm.Set("by_add_sub", false);
                    if (mainForm.GetString("ref_order") != "1")
                    {
                        mainForm.Set("by_add_sub", true);
                    }
                }
                

                form.Add("Main", mainForm.ModelToJson());
                // The line query also receives `by_indent` and the full request parameters.
                var arrSubForm = dao.GetWholeSaleRetailSubById(dbase, id, self.Params, by_indent);
                foreach (var aSubForm in arrSubForm)
                {
                    // Only lines with a non-empty image name get the full URL; lines with a null
                    // or empty name keep their value unchanged.
                    if (aSubForm.GetString("image_url") != "" && aSubForm.GetString("image_url") != null)
                    {
                        var uploadfile = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + aSubForm.GetString("image_url");
                        aSubForm.Set("image_url", uploadfile);
                    }
                }
                // These two lookups use only the order id and do not depend on the store.
                var arrHxSubForm = dao.GetWholeSaleRetailHx(dbase, id);
                var form_post = dao.GetWholeSaleTicketInfo(dbase, id);
                form.Add("Sub", arrSubForm.ModelToJson());
                form.Add("HxSub", arrHxSubForm.ModelToJson());
                form.Add("TicketSub", form_post.ModelToJson());
                result.Data = form.ModelToJson();
            }
            #endregion

            return result;
        }

        /// <summary>
        /// 批发订单查询客户余额
        /// </summary>
        /// 
        [ApiAttr("business.weixin.wholesale.customer.sums.get", "批发销售订单查询客户余额")]
        public CloudDataEntity GetWholeSaleCustomerSums()
        {
            // Returns the DAO's balance row for one customer within the session's store; both ids
            // are required.
            CloudDataEntity result = new CloudDataEntity();

            #region Json Input  --  {"id":xxx}
            using (var dbase = self.GetDbBase())
            {
                var dao = new DAOrder();
                var customer_id = this.self.Get("customer_id").Value;
                self.CheckStringParams("客户", customer_id, true, 301);

                var depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                result.Data = dao.GetWholeSaleCustomerSums(dbase, depot_id, customer_id).ModelToJson();
            }
            #endregion

            return result;
        }
        /// <summary>
        /// 款式信息查询
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sku.item.get", "批发SKU数据")]
        public CloudDataEntity GetWholeSaleSkuInfo()
        {
            // Resolves a style code into its style row, colors, sizes and color stock for the
            // session's store. Each failed check stops the call before any later lookup.
            CloudDataEntity result = new CloudDataEntity();

            #region Json Input  --  {"id":xxx}
            using (var dbase = self.GetDbBase())
            {
                var form = new DbObject();

                var depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                var customer_id = this.self.Get("customer_id").Value;
                var style_id = this.self.Get("style_id").Value;

                // This check reads `style_id` from `self.Params`, while the value used below comes
                // from `self.Get`.
                if(string.IsNullOrWhiteSpace(self.Params.Get("style_id").Value))
                {
                    throw new ResultException("请录入款式编码/助记码/条码！");
                }

                var dao = new DAOrder();
                // The style must already have color and size data before a temp table is built for
                // it.
                if (!dao.existsStyleColorAndSize(dbase, style_id))
                {
                    self.ShowRaiseMessage("没有生成款式颜色与尺码资料！");
                }

                // The temp table built from the request and style code is the only input to the
                // style lookup that follows.
                var tableName = dao.CreateTempTable(dbase, this.self.Params, style_id);

                // An empty result means the code matched no style.
                var formStyle = dao.GetStyle2(dbase, tableName);
                if (formStyle.Count == 0)
                {
                    throw new ResultException("款式编号不存在！");
                }

                // The brand check runs only when a customer is given; without one, any style
                // passes.
                if (!string.IsNullOrEmpty(customer_id))
                {
                    if (!dao.CheckCustomerBrand(dbase, customer_id, style_id))
                    {
                        throw new ResultException("当前客户没有该款的品牌权限！");
                    }
                }
                form.Add("styleid", formStyle.GetString("styleid"));
                form.Add("style", formStyle.AsJson());

                // Colors and sizes are looked up by the raw `style_id`, not through the temp
                // table, and each must return at least one row.
                var arrform_color = dao.GetColor(dbase, style_id);
                if (arrform_color.Count == 0)
                {
                    throw new ResultException("款式没有设置颜色！");
                }

                var arrform_size = dao.GetSize(dbase, style_id);
                if (arrform_size.Count == 0)
                {
                    throw new ResultException("款式没有设置尺码！");
                }


                // The image URL is built even when `image_url` is empty, giving just the folder
                // path.
                form.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + formStyle.GetString("image_url"));


                //取颜色库存
                var arrform_stock = dao.GetColorStock(dbase, depot_id, style_id);


                form.Add("color", arrform_color.ModelToJson());
                form.Add("size", arrform_size.ModelToJson());

                form.Add("stock", arrform_stock.ModelToJson());

                result.Data = form.ModelToJson();
            }
            #endregion

            return result;
        }
        /// <summary>
        /// 添加收银
        /// </summary>
        [ApiAttr("business.weixin.wholesale.retail.item.add", "添加批发销售开单")]
        public CloudDataEntity AddWholeSaleRetail()
        {
            // Saves a new wholesale order with its lines, payments, totals, staff split and, for
            // indent orders, a shipping record. All reads used for validation happen before the
            // transaction starts.
            var result = new CloudDataEntity();


            var depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);
            var customer_id = this.self.Get("customer_id").Value;
            var employe_id = this.self.Get("employe_id").Value;
            self.CheckStringParams("客户", customer_id, true, 301);
            self.CheckStringParams("店员", employe_id, true, 301);
            // `d_type` sets only the `fhzt` field below: "0" gives 0, and any other value,
            // including empty, gives -1.
            var d_type = self.Get("d_type").Value;
            //save main
            using (var dbase = self.GetDbBase())
            {
                var dao = new DAOrder();
                var formCustomer = dao.GetCustomerInfo(dbase, customer_id);
                var chk_id = self.Get("chk_id").Value;
                var by_indent = this.self.Get("by_indent").Value;
                var by_bill_type = self.Get("by_bill_type").Value;

                // The order type is 17 when `by_indent` is "1" or `by_bill_type` is "17";
                // otherwise it stays 16.
                int State = 16;
                if (by_indent == "1" || by_bill_type == "17")
                {
                    State = 17;
                }
                else
                {
                    // For a type-16 order with P1022025 on, the presence of any type-17 row in
                    // `u_order` raises the message pointing to the customer-order screen.
                    var P1022025 = self.SystemParams.GetBoolean("P1022025");
                    if (P1022025)
                    {
                        if (dbase.ExistsSql(@"SELECT TOP 1 1 FROM u_order AS a WHERE a.d_type = 17"))
                        {
                            self.ShowRaiseMessage("请在客户订单界面做单！");
                        }
                    }
                }

                

                // With P1001309 on, the customer's assigned employee id must equal the logged-in
                // user's `id`, or the save is rejected.
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        var checkForm = dbase.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id = customer_id });
                        if (checkForm.GetString("employe_id") != self.UserInfo.GetString("id"))
                        {
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }

                // Everything from here to `Commit` runs in one transaction; an exception before
                // the last step never reaches the commit.
                dbase.BeginTransaction();

                var orderid = this.self.NewId;



                // The new order's `boxid` is taken from `GetMaxBoxidOrder` for the chosen order
                // type. A blank `chk_id` is stored as null in `sale_upd_idx`, and `by_lock` is set
                // to the current time.
                var orderMain = new
                {
                    id = orderid,
                    accepted = 0,
                    boxid = dao.GetMaxBoxidOrder(dbase, State).GetValue("boxid"),
                    billid = self.OrderId + "",
                    refid = "",
                    refname = "客户批发",
                    d_type = State,
                    customer_id = customer_id,
                    employe_id = employe_id,
                    vipuser_id = formCustomer.GetString("vipuser_id"),
                    set_date = self.Get("set_date").Value,
                    comment = self.Get("comment").Value,
                    depot_id = depot_id,
                    by_lock = self.GetDate,
                    sure = 0,
                    fhzt = d_type == "0" ? 0 : -1,
                    createdate = self.GetDate,
                    createuser = self.UserInfo.GetString("username"),
                    useid = self.UserInfo.GetString("userid_auto"),
                    updatedate = self.GetDate,
                    checkperson = self.UserInfo.GetString("username"),
                    by_look = self.Get("by_look").Value,
                    by_cus_order = self.Get("by_cus_order").Value,
                    use_occupy_sums = self.Get("use_occupy_sums").AsDecimal,
                    sale_upd_idx = string.IsNullOrWhiteSpace(chk_id) ? (string)null : chk_id
                };


                dao.addOrder(dbase, orderMain);
                // The UPDATE has no WHERE clause, so every row of `u_order_boxunid` takes the new
                // boxid.
                dbase.Execute(@"UPDATE a SET a.boxid = @boxid FROM u_order_boxunid AS a", new { boxid = orderMain.boxid });

                //save sub
                var arrSub = Cloud.Public.JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
                // Lines are saved only when `arr_sub` has entries; an order with no lines still
                // gets its payments and totals.
                if(arrSub.Count != 0)
                {
                    // Defaults for `comment`, `j_cost` (0) and `discount` (1) are added only to
                    // the first line; later lines are left as sent.
                    if (!arrSub[0].ContainsKey("comment"))
                    {
                        arrSub[0].Add("comment", "");
                    }
                    if (!arrSub[0].ContainsKey("j_cost"))
                    {
                        arrSub[0].Add("j_cost", 0);
                    }
                    if (!arrSub[0].ContainsKey("discount"))
                    {
                        arrSub[0].Add("discount", 1);
                    }


                    var arrSubDel = new DbArray();

                    int boxsnIndex = 0;

                    foreach (var item in arrSub)
                    {
                        // `showorder` is the 1-based position of the source line, and every row
                        // expanded from that line shares it.
                        boxsnIndex += 1;
                        item.Set("showorder", boxsnIndex);
                        // A negative quantity marks the line as a return (`back` = 1). Zero or a
                        // positive quantity gives `back` = 0.
                        var nums = item.GetInt32("nums");
                        if (nums < 0)
                        {
                            item.Set("back", 1);
                        }
                        else
                        {
                            item.Set("back", 0);
                        }
                        item.Set("discount", item.GetDecimal("discount"));
                        item.Set("s_price", item.GetDecimal("s_price"));
                        // Each line is split into one row per unit with quantity 1 or -1. For
                        // example, 3 gives three rows of 1, and -2 gives two rows of -1. A
                        // quantity of 0 is set to -1 but yields no rows, because the range is
                        // empty.
                        if (nums > 0)
                        {
                            item.Set("nums", 1);
                        }
                        else
                        {
                            nums = Math.Abs(nums);
                            item.Set("nums", -1);
                        }

                        // The unit rows all refer to the same `item`; serialising them and parsing
                        // them back produces separate row objects to append.
                        var a = Cloud.Public.JsonHelper.JsonToDbArray(Cloud.Public.JsonHelper.ModelToJson<DbObject[]>(Enumerable.Range(1, nums).Select(x => item).ToArray()));
                        arrSubDel.AddRange(a);
                    }

                    // The unit rows go through a `DataTable` into a bulk-copied temp table, and
                    // the DAO then moves them into this order's lines.
                    var bulkInsert = new BulkCopyHelper();
                    var dt = Cloud.Public.JsonHelper.JsonToModel<System.Data.DataTable>(arrSubDel.ModelToJson());
                    var tmpname = bulkInsert.GetTMPtable(dt, self);
                    dao.InsertOrderSubToTemp(dbase, tmpname, orderid, self.UserInfo.GetString("username"), self.GetDate, employe_id);
                }

                // `skfs_box` sums every non-zero payment, `skfs_bl` sums only those the DAO check
                // accepts, and `skfs_xj` holds the cash amount.
                var skfs_bl = (decimal)0;
                var skfs_xj = (decimal)0;
                var skfs_box = (decimal)0;

                var arrSkfs = Cloud.Public.JsonHelper.JsonToDbArray(self.Get("arr_skfs").Value);
                foreach (var item in arrSkfs)
                {
                    // Payments with an empty amount string are skipped before any parsing.
                    if (item.GetString("sums") == "")
                    {
                        continue;
                    }
                    // Cash is assigned, not added, so if several cash entries are sent, the last
                    // one wins.
                    if (item.GetString("skfsname") == "现金")
                    {
                        skfs_xj = item.GetDecimal("sums");
                    }

                    // Zero amounts are not recorded. Each recorded payment row stores the new
                    // order id in its `boxid`, and `remit_idx` is filled only for "汇款" entries.
                    if (item.GetDecimal("sums") != 0)
                    {
                        skfs_box = skfs_box + item.GetDecimal("sums");

                        var formSkfs = dao.GetSkfsInfoById(dbase, item.GetString("id"));
                        dao.addOrderSkfs(dbase, new
                        {
                            id = self.NewId,
                            boxid = orderid,
                            skfsdm = item.GetString("id"),
                            sums = item.GetString("sums"),
                            operid = "微信小程序收银",
                            createdate = self.GetDate,
                            createperson = self.UserInfo.GetString("username"),
                            byfcalc = formSkfs.GetBoolean("byfcalc"),
                            remit_idx = item.GetString("skfsname") == "汇款" ? item.GetString("sub_id") : (string)null
                        });
                        // Amounts that pass `CheckOrderSkfsByFcalc` for their payment code also go
                        // into `skfs_bl`.
                        var ismin = dao.CheckOrderSkfsByFcalc(dbase, item.GetString("id"));
                        if (ismin)
                        {
                            skfs_bl = skfs_bl + item.GetDecimal("sums");
                        }
                    }
                }
                // `rec` holds the line totals read right after the lines were inserted, and these
                // values are the ones written by `editSums` below.
                var rec = dao.getSubSummany(dbase, orderid);
                var skfsform = dao.GetSkfsInfoById(dbase, "9003");

                // When the payments don't match the line total, a row with payment code 9003
                // records the gap. For a total of 500 with 300 paid, it adds 200; with 600 paid,
                // it adds -100. This row is not counted in `skfs_bl`.
                if (skfs_box != rec.GetDecimal("spsums"))
                {
                    dao.addOrderSkfs(dbase, new
                    {
                        id = self.NewId,
                        boxid = orderid,
                        skfsdm = skfsform.GetString("id"),
                        sums = rec.GetDecimal("spsums") - skfs_box,
                        operid = "微信小程序收银",
                        createdate = self.GetDate,
                        createperson = self.UserInfo.GetString("username"),
                        byfcalc = skfsform.GetBoolean("byfcalc")
                    });
                }

                // Order totals are recalculated before the staff split, which P1009005 switches
                // between the two DAO methods.
                dao.CalcSumsByID(dbase, orderid);
                if (self.SystemParams.GetBoolean("P1009005"))
                {
                    dao.AddOrderEmpByFalc(dbase, orderid, employe_id);
                }
                else
                {
                    dao.AddOrderEmpBySpsums(dbase, orderid, employe_id);
                }

                // `bcsums` repeats `spsums`, `ys_sums` repeats `xpsums` and `ys_nums` is 0, all
                // taken from `rec` as read earlier.
                dao.editSums(dbase, new
                {
                    znums = rec.GetValue("znums"),
                    spsums = rec.GetValue("spsums"),
                    jcsums = rec.GetValue("jcsums"),
                    jpsums = rec.GetValue("jpsums"),
                    xpsums = rec.GetValue("xpsums"),
                    bcsums = rec.GetValue("spsums"),
                    xjsums = skfs_xj,
                    ys_nums = 0,
                    ys_sums = rec.GetValue("xpsums"),
                    bl_skfs_sums = skfs_bl
                }, orderid); 
                dao.CheckOrderHxSel(dbase, orderid);

                // Indent orders get a shipping row copied from the customer's most recently
                // confirmed order that has a complete recipient name, phone and address.
                if (by_indent == "1")
                {
                    //增加一行快递单
                    var wxlogistickInfo = dbase.QueryItem(@"
SELECT TOP 1 b.*
FROM dbo.u_order AS a
INNER JOIN dbo.u_logistics AS b ON a.id = b.code
WHERE ISNULL(b.get_name, '') != ''
AND ISNULL(b.get_phone, '') != ''
AND ISNULL(b.get_province, '') != ''
AND ISNULL(b.get_city, '') != ''
AND ISNULL(b.get_region, '') != ''
AND ISNULL(b.get_address, '') != ''
AND a.customer_id = @customer_id
AND a.sure > 0
ORDER BY a.sure_date DESC", new { customer_id = customer_id });

                    // The staff contact comes from the new order's `vip_emp_id`, preferring the
                    // emergency phone when it isn't empty.
                    var form_vipemp = dbase.QueryItem(@"
SELECT b.name AS emp_name,CASE
    WHEN ISNULL(b.st_emer_phone, '') != '' THEN b.st_emer_phone
    ELSE b.st_phone END AS st_phone 
FROM dbo.u_order AS a
INNER JOIN dbo.b_employe AS b ON a.vip_emp_id = b.id
WHERE a.id = @id", new { id = orderMain.id });

                    // The shipping row is keyed to the new order by `code`, and the staff fields
                    // are stamped with the current time and user name.
                    dbase.Insert("u_logistics", new
                    {
                        id = this.self.NewId,
                        code = orderMain.id,
                        exp_fkfs = wxlogistickInfo.GetValue("exp_fkfs"),
                        exp_name = wxlogistickInfo.GetValue("exp_name"),
                        exptype = wxlogistickInfo.GetValue("exptype"),
                        exp_number = wxlogistickInfo.GetValue("exp_number"),
                        exp_rough_extra = wxlogistickInfo.GetValue("exp_rough_extra"),
                        valins_pay = wxlogistickInfo.GetValue("valins_pay"),
                        collection = wxlogistickInfo.GetValue("collection"),
                        comment = wxlogistickInfo.GetValue("comment"),
                        set_company = wxlogistickInfo.GetValue("set_company"),
                        set_province = wxlogistickInfo.GetValue("set_province"),
                        set_address = wxlogistickInfo.GetValue("set_address"),
                        get_company = wxlogistickInfo.GetValue("get_company"),
                        get_name = wxlogistickInfo.GetValue("get_name"),
                        get_province = wxlogistickInfo.GetValue("get_province"),
                        get_city = wxlogistickInfo.GetValue("get_city"),
                        get_region = wxlogistickInfo.GetValue("get_region"),
                        get_district = wxlogistickInfo.GetValue("get_district"),
                        get_phone = wxlogistickInfo.GetValue("get_phone"),
                        get_address = wxlogistickInfo.GetValue("get_address"),
                        emp_name = form_vipemp.GetString("emp_name"),
                        emp_phone = form_vipemp.GetString("st_phone"),
                        emp_time = self.GetDate,
                        emp_id = self.UserName
                    });
                }


                // The response carries the new order's boxid and its id as `bill_id`.
                var form = new DbObject();
                form.Add("boxid", orderMain.boxid);
                form.Add("bill_id", orderid.ToString());

                result.Tag = 1;
                result.Data = form.ModelToJson();
                // The commit comes after the response is built; until then, every write above can
                // still be rolled back together.
                dbase.Commit();
            }           


            return result;
        }
    }
}

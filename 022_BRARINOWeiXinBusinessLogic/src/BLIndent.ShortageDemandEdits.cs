/*
 * Creates, edits, deletes and reviews replenishment demand orders stored in u_indent, with their
 * detail rows, per-style rows and logistics records. Each endpoint reads request values through
 * self.Get, checks them against system parameters, opens a DbBase, begins a transaction, writes
 * through DAIndent and commits. Creation and full editing rebuild the detail rows and then call
 * BLRefreshSummary.RefreshIndent followed by BLStylePriceRefreshPublic.RefreshPricePublic, so
 * quantities and prices are recalculated from the rows just written. The review endpoint commits
 * the state change first, and only then may call GenerateQuotaAndSell with the same connection and
 * result object.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.system;

using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 需求单
    /// </summary>
    public partial class BLIndent : Cloud.Public.Entity.BaseBusiness
    {
        #region 补货需求单
        /// <summary>
        /// 添加批发需求单
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.item.add", "生成缺货补货需求单")]
        public CloudDataEntity AddWholeSaleIndent()
        {
            // Tag is set to 1 and Data filled only at the end of the success path, just before the
            // commit.
            CloudDataEntity result = new CloudDataEntity();

            // The transaction starts later, after all read-only validation. Any exception thrown
            // before Commit leaves the inserts below uncommitted when the connection is disposed.
            using (DbBase dbbase = self.GetDbBase())
            {
                #region //生成补货需求单
                DAIndent daorder = new DAIndent();

                string order_id = self.Get("order_id").Value;
                string batch_number = self.Get("boxid").Value;
                // Selects the branch below: 1 and 2 have their own validation and fixed sales
                // type, and any other value takes the generic branch.
                int dtype = self.Get("dtype").AsInt32; //业务类型 1 我要补单 2 看图补货
                string customer_id = self.Get("customer_id").Value;//客户编号
                string setdepot_id = self.Get("setdepot_id").Value;//发货仓库
                string comment = self.Get("xqbh_comment").Value;
                // The xqbh_-prefixed remark takes precedence, and the plain comment field is used
                // only when it is empty or whitespace.
                if (string.IsNullOrWhiteSpace(comment))
                {
                    comment = self.Get("comment").Value;
                }
                // Kept only when dtype is neither 1 nor 2, because both of those branches
                // overwrite it.
                string selltype = self.Get("selltype").Value;//销售方式
                // For dtype 1 this request value is discarded and replaced by the logged-in user's
                // depot.
                string depot_id = self.Get("depot_id").Value;//(收货)每一个门店都会对应一个仓库



                //获取收货方信息
                DbObject get_info = dbbase.QueryItem(@"
SELECT a.name,a.mobtel,a.st_province AS get_province,a.st_city AS get_city,a.st_district AS get_region,a.st_address AS get_address
FROM dbo.h_customer AS a 
WHERE a.id = @customer_id;", new { customer_id = customer_id });

                //是否检查客户为空
                bool check_customer_id = self.SystemParams.GetBoolean("P1022045");
                // Customer presence is enforced here only when P1022045 is on. The dtype branches
                // below may require it anyway.
                if (check_customer_id)
                {
                    if (string.IsNullOrWhiteSpace(customer_id))
                    {
                        self.ShowRaiseMessage("系统参数【P1022045】控制，客户不能为空！");
                    }
                }

                // Replenishment by the store itself: the receiving depot comes from the session
                // rather than the request, and customer and batch number become mandatory.
                if (dtype == 1)
                {
                    //我要补货
                    depot_id = self.Depot_Id;
                    self.CheckStringParams("店铺编号", depot_id, true, 301);
                    self.CheckStringParams("客户编号", customer_id, true, 301);
                    self.CheckStringParams("批次号", batch_number, true, 301);
                    selltype = "客户补货";
                }
                else if (dtype == 2)
                {
                    // Picture-based replenishment needs both depots. The customer is required
                    // unless P1022029 is on or the request marks by_cashier as "1".
                    self.CheckStringParams("发货仓库", setdepot_id, true, 301);
                    self.CheckStringParams("收货门店", depot_id, true, 301);

                    if (!self.SystemParams.GetBoolean("P1022029") && self.Get("by_cashier").Value != "1")
                    {
                        self.CheckStringParams("客户编号", customer_id, true, 301);
                    }

                    selltype = "看图补货";
                }
                else
                {
                    // Any other dtype keeps the request's selltype and only requires both depots.
                    self.CheckStringParams("发货仓库", setdepot_id, true, 301);
                    self.CheckStringParams("收货门店", depot_id, true, 301);
                }

                //发货地和要货单位不能一致
                if (setdepot_id == depot_id)
                {
                    // Plain string equality. For dtype 1 the ship-from depot is compared with the
                    // session depot, and setdepot_id is never required, so an empty ship-from
                    // depot only passes if the session depot is non-empty.
                    self.ShowRaiseMessage("发货仓库和收货店铺不能一致");
                }

                //是否发货仓不能为店铺
                if (self.SystemParams.GetBoolean("P1005004"))
                {
                    DSFormPublic dsPulibc = new DSFormPublic();
                    // With P1005004 on, the ship-from depot must pass
                    // DSFormPublic.CheckDepotForStore.
                    if (!dsPulibc.CheckDepotForStore(dbbase, setdepot_id))
                    {
                        self.ShowRaiseMessage("发货地不能为店铺！");
                    }
                }

                //是否检查导购是否与客户保持一致
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    // An empty customer skips the exclusive-salesperson check entirely.
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject employe_item = dbbase.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id = customer_id });

                        // Compares the employee linked to the customer in h_customer with the
                        // logged-in user's id, using exact string equality.
                        if (employe_item.GetString("employe_id") != self.UserInfo.GetString("id"))
                        {
                            // Thrown before BeginTransaction, so nothing has been written yet.
                            throw new Cloud.Public.Entity.ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }
                //是否 检查订单是否已补货了  一个订单只允许补一次
                dbbase.BeginTransaction();

                // The transaction was started just above, so this duplicate check and the inserts
                // that follow run on the same transaction. The check is applied only with P1001317
                // on and a non-empty order_id.
                if (self.SystemParams.GetBoolean("P1001317"))
                {
                    if (!string.IsNullOrWhiteSpace(order_id))
                    {
                        if (daorder.CheckIndentBhByBoxid(dbbase, order_id))
                        {
                            throw new ResultException("该批次已补过货！");
                        }
                    }
                }

                #region //生成需求单
                //单据编号
                DASystemFormBill da_bill = new DASystemFormBill();
                // This one id becomes the u_indent key. It is also passed to the bill-code
                // generator, and reused as order_id of every detail row, pid of every style row
                // and form_id of the logistics row.
                string id = self.NewId;

                //获取收货仓库信息
                DbObject depot = daorder.GetDepotInfo(dbbase, setdepot_id);
                // depot is the ship-from depot and depot_in the receiving one. They fill
                // merchant_id/depot_id and src_mid/src_depot respectively in the header below.
                DbObject depot_in = daorder.GetDepotInfo(dbbase, depot_id);

                // close_quota stays 0 when the ship-from depot's P1253 flag is true. Otherwise it
                // is 0 with system parameter P1022029 on and 1 with it off. For example, P1253
                // false and P1022029 false gives 1.
                int close_quota = 0;
                //是否允许从批发客户到非供货商订货业务 System_001  1:不允许  0:允许
                DbObject dpt_params = daorder.GetDptParams(dbbase, setdepot_id);
                if (!dpt_params.GetBoolean("P1253"))
                {
                    close_quota = self.SystemParams.GetBoolean("P1022029") ? 0 : 1;
                }

                // Only the exact string "0" in quota_d_type turns the flag off. Empty or any other
                // value keeps 1.
                int depot_flag = 1;
                if (self.Get("quota_d_type").Value == "0")
                {
                    depot_flag = 0;
                }

                // Header row. sl and je start at 0 and states at 0, and the refresh calls further
                // down recompute totals from the detail rows. boxid is taken from
                // GetMaxBoxidIndent and code from the system bill-number generator.
                var item = new
                {
                    id = id,
                    states = 0,
                    boxid = daorder.GetMaxBoxidIndent(dbbase).GetValue("boxid"),//最新批次号
                    code = da_bill.GetID(dbbase, EnumFormType.FORM_TYPE_U_INDENT, self.UserInfo.GetString("userid_auto"), id),
                    depot_flag = depot_flag,//调拨单来源
                    merchant_id = depot.GetString("merchant_id"),//加盟商
                    depot_id = depot.GetString("id"),//发货仓库
                    src_mid = depot_in.GetString("merchant_id"),//调出加盟商
                    src_depot = depot_in.GetString("id"),//调出仓库
                    quota_date = self.GetDate,//单据日期
                    set_date = self.GetDate,//要货时间
                    comment = comment,//备注
                    selltype = selltype,//销售方式 
                    is_wx = 0, // 0 否 1 微信平台 2支付宝平台 4 本地
                    sl = 0,//数量
                    je = 0,//金额
                    set_time = self.GetDate,//下单时间
                    empid = self.UserInfo.GetString("userid_auto"),//操作员id
                    emp_name = self.UserInfo.GetString("username"),//操作员姓名
                    batch_number = batch_number,//批次号
                    order_id = order_id,//客户订单编号
                    customer_id = customer_id,//客户编号
                    by_look = self.Get("by_look").Value, //是否看图补货
                    close_quota = close_quota
                };
                // The header is inserted before any detail rows, which reference it through
                // order_id.
                daorder.AddIndent(dbbase, item);

                #endregion

                #region //验证明细
                // Detail JSON. Any line with nums <= 0 rejects the whole request. Remaining lines
                // are then merged by style, color and size: nums and x_price are summed, while
                // j_cost, j_price, discount, s_price and comment come from the first line of the
                // group. For example, two lines for one SKU with nums 2 and 3 and x_price 100 each
                // become one line with nums 5 and x_price 200.
                DbArray arr_sub = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);


                //验证订货数量和赠送数量
                if (arr_sub.Where(x => x.GetInt32("nums") <= 0).ToList().Count > 0)
                {
                    // The header was already inserted inside the open transaction, but Commit is
                    // never reached after this throw.
                    throw new ResultException("补货不能存在赠送和退货，请另外开单补货！");
                }
                #endregion

                #region //组合分组
                //合并SKU相同订货和赠送数量
                arr_sub = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(
                    arr_sub.Where(x => x.GetInt32("nums") > 0)
                    .GroupBy(x => new { style_id = x.GetValue("style_id"), color_id = x.GetString("color_id"), size_id = x.GetString("size_id") })
                    .Select(y => new
                    {
                        style_id = y.Key.style_id,
                        color_id = y.Key.color_id,
                        size_id = y.Key.size_id,

                        nums = y.Sum(x => x.GetInt32("nums")),
                        x_price = y.Sum(x => x.GetDecimal("x_price")),
                        j_cost = y.First().GetValue("j_cost"),
                        j_price = y.First().GetValue("j_price"),
                        discount = y.First().GetValue("discount"),
                        s_price = y.First().GetValue("s_price"),
                        comment = y.First().GetValue("comment")
                    }).ToArray())); 
                #endregion

                #region //因补货单是无退单，当做需求单下单，所以补货数量须大于0，否则提示：补货无退单
                // Only dtype 1 requires at least one detail line. Other dtypes may produce a
                // header with no detail rows.
                if (dtype == 1)
                {
                    // Since non-positive lines already caused a throw, this is reached only when
                    // the submitted array was empty.
                    if (arr_sub.Count <= 0)
                    {
                        throw new ResultException("补货明细不能为空！");
                    }
                }
                #endregion

                #region //自动生成货号
                 

                // Maps each incoming style_id to a freshly generated id, which is what the detail
                // rows store as style_id. A style seen on several lines is Set once per line, so
                // the last generated id wins. The second loop runs only after this mapping is
                // complete, so all lines of that style share that id.
                DbObject out_style_id_mapping = new DbObject();
                foreach (DbObject sub in arr_sub)
                {
                    // Resolves the SKU row for the style, color and size combination and stores
                    // its id on the line for the insert below.
                    DbObject clothing = daorder.GetClothingInfo(dbbase, sub.GetString("style_id"), sub.GetString("color_id"), sub.GetString("size_id"));
                    sub.Set("clothing_id", clothing.GetString("id"));
                    out_style_id_mapping.Set(sub.GetString("style_id"), self.NewId);
                }
                // Each detail row gets its own new id and links to the header through order_id.
                foreach (DbObject sub in arr_sub)
                {
                    var subitem = new
                    {
                        id = self.NewId,
                        order_id = id,
                        style_id = out_style_id_mapping.GetValue(sub.GetString("style_id")),
                        clothing_id = sub.GetValue("clothing_id"),
                        nums = sub.GetValue("nums"),
                        j_cost = sub.GetValue("j_cost"),//成本价
                        j_price = sub.GetValue("j_price"),//条码价
                        x_price = sub.GetValue("x_price"),//零售价
                        discount = sub.GetValue("discount"),//折扣
                        s_price = sub.GetValue("s_price"),//一口价
                        comment = sub.GetValue("comment"),//备注
                    };

                    daorder.AddIndentSub(dbbase, subitem);

                }
                #endregion

                #region //同步货量信息
                // Reads back per-style aggregates for this indent after all detail rows are
                // inserted, so it must stay after the insert loop.
                DbArray dat_skc = daorder.GetQuotaStyle(dbbase, id);
                // Each aggregate becomes a style row with pid set to the header id. Its boxid is
                // "L" plus the aggregate's boxid left-padded with zeros to five characters. For
                // example, "37" becomes "L00037", and values already five or more characters long
                // are kept unpadded.
                foreach (DbObject item_skc in dat_skc)
                {
                    //同步补货明细
                    var item_style = new
                    {
                        id = item_skc.GetString("id"),
                        pid = id,
                        boxid = "L" + item_skc.GetString("boxid").PadLeft(5, '0'),
                        style_id = item_skc.GetValue("style_id"),
                        nums = item_skc.GetValue("nums"),
                        j_cost = item_skc.GetValue("j_cost"),//成本价
                        j_price = item_skc.GetValue("j_price"),//条码价
                        x_price = item_skc.GetValue("x_price"),//零售价
                        discount = item_skc.GetValue("discount"),//折扣
                        s_price = item_skc.GetValue("s_price"),//一口价
                        comment = item_skc.GetValue("comment")//备注
                    };
                    daorder.AddIndentStyle(dbbase, item_style);
                }
                #endregion



                //刷新状态
                BLRefreshSummary bLRefreshSummary = new BLRefreshSummary();
                //刷新批发单货量(包含同步成本价,调拨价信息)
                bLRefreshSummary.RefreshIndent(dbbase, id);

                //刷新价格
                BLStylePriceRefreshPublic bLRefresh = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
                // Price refresh runs after RefreshIndent and after every detail and style row
                // exists, so both see the complete order.
                bLRefresh.RefreshPricePublic(dbbase, id, EnumStyleSalesCenreType.SALES_TYPE_RETAIL_INDENT);

                #endregion

                //生成物流信息
                if (self.Get("add_wl").Value != "0")
                {

                    // The current user id is used as an employee code to find the contact person
                    // when dtype is not 1.
                    string sx_empid = self.UserId;
                    DbObject empItem = new DbObject();

                    // For dtype 1 the contact is the VIP salesperson of the u_order whose boxid
                    // equals the batch number. The emergency phone is preferred when non-empty.
                    if (dtype == 1)
                    {
                        empItem = dbbase.QueryItem(@"
SELECT b.name AS emp_name,CASE
    WHEN ISNULL(b.st_emer_phone, '') != '' THEN b.st_emer_phone
    ELSE b.st_phone END AS st_phone 
FROM dbo.u_order AS a
INNER JOIN dbo.b_employe AS b ON a.vip_emp_id = b.id
WHERE a.boxid = @boxid", new { boxid = batch_number });
                    }
                    else
                    {
                        // Otherwise the contact is the b_employe row whose code equals the current
                        // user id.
                        empItem = dbbase.QueryItem(@"
SELECT a.name AS emp_name,CASE
    WHEN ISNULL(a.st_emer_phone, '') != '' THEN a.st_emer_phone
    ELSE a.st_phone END AS st_phone
FROM dbo.b_employe AS a
WHERE a.code = @code", new { code = sx_empid });
                    }


                    #region 生成物流信息
                    // Logistics rows are written for dtype 1 and for the generic dtype, never for
                    // dtype 2. Numeric fields left blank in the request default to 0.00, and a
                    // blank tracking number is stored as an empty string.
                    if (dtype == 1)
                    {
                        // For dtype 1 all receiver fields come from the xqbh_* request values.
                        // Sender fields come from the ship-from depot, with st_add stored as the
                        // city.
                        dbbase.Insert("u_logistics", new
                            {
                                id = self.NewId,
                                form_id = item.id,
                                st_freight = self.Get("xqbh_exp_fkfs").Value,
                                exp_name = self.Get("xqbh_exp_name").Value,
                                exp_type = self.Get("xqbh_exp_type").Value,
                                code = string.IsNullOrWhiteSpace(self.Get("xqbh_exp_number").Value) ? "" : self.Get("xqbh_exp_number").Value,
                                exp_rough_extra = string.IsNullOrWhiteSpace(self.Get("xqbh_exp_rough_extra").Value) ? 0.00M : self.Get("xqbh_exp_rough_extra").ToDecimal(),
                                cst_payment = string.IsNullOrWhiteSpace(self.Get("xqbh_valins_pay").Value) ? 0.00M : self.Get("xqbh_valins_pay").ToDecimal(),
                                exp_collection = string.IsNullOrWhiteSpace(self.Get("xqbh_collection").Value) ? 0.00M : self.Get("xqbh_collection").ToDecimal(),
                                exp_remark = self.Get("xqbh_exp_comment").Value,
                                co_name = depot.GetString("s_name"),
                                depot_province = depot.GetString("st_province"),
                                depot_city = depot.GetString("st_add"),
                                get_company = self.Get("xqbh_get_company").Value,
                                get_name = self.Get("xqbh_get_name").Value,
                                get_province = self.Get("xqbh_get_province").Value,
                                get_city = self.Get("xqbh_get_city").Value,
                                get_region = self.Get("xqbh_get_region").Value,
                                new_region = self.Get("xqbh_get_region").Value,
                                get_phone = self.Get("xqbh_get_phone").Value,
                                get_address = self.Get("xqbh_get_address").Value,
                                new_emp = empItem.GetString("emp_name"),
                                emp_phone = empItem.GetString("st_phone"),
                                add_time = self.GetDate,
                                add_user = self.UserName
                            });
                    }
                    else if (dtype != 2)
                    {
                        // For the generic dtype the receiver name, phone and address come from the
                        // customer's h_customer record read at the start, and get_company is left
                        // empty.
                        dbbase.Insert("u_logistics", new
                        {
                            id = self.NewId,
                            form_id = item.id,
                            st_freight = self.Get("xqbh_exp_fkfs").Value,
                            exp_name = self.Get("xqbh_exp_name").Value,
                            exp_type = self.Get("xqbh_exp_type").Value,
                            code = string.IsNullOrWhiteSpace(self.Get("xqbh_exp_number").Value) ? "" : self.Get("xqbh_exp_number").Value,
                            exp_rough_extra = string.IsNullOrWhiteSpace(self.Get("xqbh_exp_rough_extra").Value) ? 0.00M : self.Get("xqbh_exp_rough_extra").ToDecimal(),
                            cst_payment = string.IsNullOrWhiteSpace(self.Get("xqbh_valins_pay").Value) ? 0.00M : self.Get("xqbh_valins_pay").ToDecimal(),
                            exp_collection = string.IsNullOrWhiteSpace(self.Get("xqbh_collection").Value) ? 0.00M : self.Get("xqbh_collection").ToDecimal(),
                            exp_remark = self.Get("xqbh_exp_comment").Value,
                            co_name = depot.GetString("s_name"),
                            depot_province = depot.GetString("st_province"),
                            depot_city = depot.GetString("st_add"),
                            get_company = "",
                            get_name = get_info.GetString("name"),
                            get_province = get_info.GetString("get_province"),
                            get_city = get_info.GetString("get_city"),
                            get_region = get_info.GetString("get_region"),
                            new_region = get_info.GetString("get_region"),
                            get_phone = get_info.GetString("mobtel"),
                            get_address = get_info.GetString("get_address"),
                            new_emp = empItem.GetString("emp_name"),
                            emp_phone = empItem.GetString("st_phone"),
                            add_time = self.GetDate,
                            add_user = self.UserName
                        });
                    }
                    #endregion
                }

                //返回数据（异常单抛异常规则是消息+单号，需要返回单号，将单号合并到异常之外的数据中）
                DbObject data = new DbObject();
                // Returns the batch number assigned from GetMaxBoxidIndent together with the new
                // header id, serialized as JSON in Data.
                data.Add("boxid", item.boxid);
                data.Add("bill_id", item.id.ToString());

                result.Tag = 1;
                result.Data = JsonHelper.ModelToJson(data);
                // Commit is the last step, so the header, details, styles and logistics are
                // persisted together.
                dbbase.Commit();
            }

            return result;
        }

        /// <summary>
        /// 修改批发需求单
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.item.edit", "修改缺货补货需求单")]
        public CloudDataEntity EditWholeSaleIndent()
        {
            // Data carries the indent id as a plain string, unlike creation, which returns JSON.
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase dbbase = self.GetDbBase())
            {
                //修改批发需求单
                DAIndent daorder = new DAIndent();
                #region //修改需求单

                string id = self.Get("id").Value;
                string setdepot_id = self.Get("setdepot_id").Value;
                string depot_id = self.Get("depot_id").Value;
                string customer_id = self.Get("customer_id").Value;
                string comment = self.Get("comment").Value;
                string selltype = self.Get("selltype").Value;

                //验证传入参数
                self.CheckStringParams("单据编号", id, true, 301);
                // Only the indent id and receiving depot are required here. The ship-from depot is
                // not checked for presence.
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                // The stored indent is loaded before the transaction. Its chk_sure and sure flags
                // decide which edit path runs below.
                DbObject indent = daorder.GetIndent(dbbase, id);
                DbObject customer = daorder.GetCustomerInfo(dbbase, customer_id);

                //发货地和要货单位不能一致
                if (setdepot_id == depot_id)
                {
                    // These validations repeat the creation rules and run before the transaction
                    // begins.
                    self.ShowRaiseMessage("发货仓库和收货店铺不能一致");
                }

                //是否发货仓不能为店铺
                if (self.SystemParams.GetBoolean("P1005004"))
                {
                    DSFormPublic dsPulibc = new DSFormPublic();
                    if (!dsPulibc.CheckDepotForStore(dbbase, setdepot_id))
                    {
                        self.ShowRaiseMessage("发货地不能为店铺！");
                    }
                }

                //是否检查客户为空
                bool check_customer_id = self.SystemParams.GetBoolean("P1022045");
                // Same P1022045 customer-presence rule as creation.
                if (check_customer_id)
                {
                    if (string.IsNullOrWhiteSpace(customer_id))
                    {
                        self.ShowRaiseMessage("系统参数【P1022045】控制，客户不能为空！");
                    }
                }

                //是否检查导购是否与客户保持一致
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    // Same exclusive-salesperson rule as creation, skipped for an empty customer.
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject employe_item = dbbase.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id = customer_id });

                        if (employe_item.GetString("employe_id") != self.UserInfo.GetString("id"))
                        {
                            throw new Cloud.Public.Entity.ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }
                // All writes from here on share one transaction, committed at the end.
                dbbase.BeginTransaction();

                //已审核过的样式 可以修改发货数量
                if (indent.GetInt32("chk_sure") > 0 || indent.GetInt32("sure") > 0)
                {
                    // For an indent already reviewed or confirmed, only sf_nums is written for
                    // each submitted sub_id. The header, the other detail columns and the refresh
                    // steps are left untouched.
                    DbArray arr_sub = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
                    foreach (DbObject item in arr_sub)
                    {
                        self.TableUpdate(dbbase, "u_indentsub", new
                        {
                            sf_nums = item.GetString("sf_nums"),
                        }, new
                        {
                            id = item.GetString("sub_id")
                        });
                    }
                }
                else
                {
                    //状态检查
                    daorder.CheckIndentStates(dbbase, id);

                    #region 修改单据主表
                    // Depot and merchant columns are re-derived from the depot records rather than
                    // taken verbatim from the request.
                    DbObject setdepot_info = daorder.GetDepotInfo(dbbase, setdepot_id);
                    DbObject depot_info = daorder.GetDepotInfo(dbbase, depot_id);

                    // Same close_quota rule as creation: 0 when the depot's P1253 is on, otherwise
                    // 0 or 1 depending on P1022029.
                    int close_quota = 0;
                    //是否允许从批发客户到非供货商订货业务 System_001  1:不允许  0:允许
                    DbObject dpt_params = daorder.GetDptParams(dbbase, setdepot_id);
                    if (!dpt_params.GetBoolean("P1253"))
                    {
                        close_quota = self.SystemParams.GetBoolean("P1022029") ? 0 : 1;
                    }

                    // set_date and comment come straight from the request, and set_time is reset
                    // to the current time.
                    daorder.UpdateIndent(dbbase, new
                    {
                        merchant_id = setdepot_info.GetString("merchant_id"),
                        depot_id = setdepot_info.GetString("id"),
                        src_mid = depot_info.GetString("merchant_id"),
                        src_depot = depot_info.GetString("id"),
                        selltype = selltype,
                        customer_id = customer_id,
                        set_date = self.Get("set_date").Value,
                        comment = self.Get("comment").Value,
                        empid = self.UserInfo.GetString("username"),
                        set_time = self.GetDate,
                        close_quota = close_quota
                    }, new
                    {
                        id = id
                    });

                    #endregion

                    #region 修改明细
                    // Full replace of the details: existing rows are deleted and the submitted
                    // lines are reinserted through a temporary table.
                    DbArray arr_sub = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);

                    daorder.DeleteIndentSub(dbbase, id);

                    // Unlike creation, lines are neither merged by SKU nor filtered for
                    // non-positive nums, and style_id is stored as submitted. Only the projected
                    // fields survive, so any j_cost or id sent by the client is dropped.
                    string table_name_temp = self.GetTempTable;

                    //始化码表数据
                    arr_sub = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(
                     arr_sub.Select(p => new
                     {
                         style_id = p.GetString("style_id"),
                         color_id = p.GetString("color_id"),
                         size_id = p.GetString("size_id"),
                         nums = p.GetString("nums"),
                         sf_nums = p.GetString("sf_nums"),
                         x_price = p.GetString("x_price"),
                         j_price = p.GetString("j_price"),
                         s_price = p.GetString("s_price"),
                         discount = p.GetString("discount"),
                         comment = p.GetString("comment"),
                     }).ToList()));

                    foreach (DbObject sub in arr_sub)
                    {
                        // Cost price is always taken from the SKU record, not from the request.
                        sub.Set("j_cost", daorder.GetClothingInfo(dbbase, sub.GetString("style_id"), sub.GetString("color_id"), sub.GetString("size_id")).GetString("j_cost"));
                        // The SKU row is looked up a second time to obtain its id.
                        sub.Set("clothing_id", daorder.GetClothingInfo(dbbase, sub.GetString("style_id"), sub.GetString("color_id"), sub.GetString("size_id")).GetString("id"));
                    }

                    // The temp table must be filled before InsertIndentSub copies from it.
                    daorder.InsertIndentSubTemp(dbbase, id, arr_sub, table_name_temp);
                    daorder.InsertIndentSub(dbbase, id, table_name_temp);

                    //刷新状态
                    BLRefreshSummary bLRefreshSummary = new BLRefreshSummary();
                    //刷新批发单货量(包含同步成本价,调拨价信息)
                    bLRefreshSummary.RefreshIndent(dbbase, id);

                    //刷新价格
                    BLStylePriceRefreshPublic bLRefresh = new BLStylePriceRefreshPublic(self.Params);
                    // Quantity refresh, then price refresh, in the same order as creation.
                    bLRefresh.RefreshPricePublic(dbbase, id, EnumStyleSalesCenreType.SALES_TYPE_RETAIL_INDENT);
                    #endregion
                }

                result.Tag = 1;
                result.Data = id;

                dbbase.Commit();
                #endregion
            }

            return result;
        }

        /// <summary>
        /// 删除批发需求单
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.item.del", "删除缺货补货需求单")]
        public CloudDataEntity DeleteWholeSaleIndent()
        {
            // Tag is never set in this method, so the result is returned exactly as constructed.
            CloudDataEntity result = new CloudDataEntity();

            // The id is validated before any connection is opened.
            string id = self.Get("id").Value;

            //验证传入参数
            self.CheckStringParams("单据编号", id, true, 301);
            using (DbBase dbbase = self.GetDbBase())
            {
                //删除批发需求单
                DAIndent daorder = new DAIndent();
                #region //删除需求单   

                // Order matters: the state check runs first, then the detail rows are deleted
                // before the header, then the print tasks for the form are removed.
                dbbase.BeginTransaction();

                //状态检查
                daorder.CheckIndentStates(dbbase, id);

                //删除明细表
                daorder.DeleteIndentSub(dbbase, id);

                //删除订货单主表
                daorder.DeleteIndent(dbbase, id);

                //删除打印
                dbbase.Delete("dbo.s_print_task", new { form_id = id });
                dbbase.Commit();
                #endregion
            }
            return result;
        }

        /// <summary>
        /// 审核登账批发需求单
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indent.states.edit", "审核登账缺货补货需求单")]
        public CloudDataEntity EditWholeSaleIndentStates()
        {
            CloudDataEntity result = new CloudDataEntity();

            string id = self.Get("id").Value;//单据编号
            self.CheckStringParams("单据编号", id, true, 301);
            // Target state. Only FORM_STATUS_HAVECHECK and FORM_STATUS_NO_CHECK change the row;
            // any other value runs the validations and commits without an update.
            int states = self.Get("states").ToInt32();

            using (DbBase dbbase = self.GetDbBase())
            {
                // When the filter_form_setdpt parameter exists but is blank, it is filled with the
                // indent's ship-from depot. This happens before any downstream generation reads
                // it.
                if (self.Params.CheckParameter("filter_form_setdpt"))
                {   

                    string setdepot_id1 = dbbase.QueryItem("SELECT a.setdepot_id FROM dbo.u_indent AS a WHERE a.id = @indent_id", new
                    {
                        indent_id = id
                    }).GetString("setdepot_id");


                    if (string.IsNullOrWhiteSpace(self.Get("filter_form_setdpt").Value))
                    {
                        self.Params.Set("filter_form_setdpt", setdepot_id1, Cloud.Public.CloudDataType.DATA_TYPE_STRING);
                    }
                    
                }
                //审核批发需求单
                DAIndent daorder = new DAIndent();
                // The transaction covers the validations and the state update. It is committed
                // before the downstream sync section.
                dbbase.BeginTransaction();
                DbObject orderItem = daorder.GetIndent(dbbase, id);

                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    // The customer is read from the stored indent, not from the request.
                    DbObject getOrderItem = dbbase.QueryItem("SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id", new
                    {
                        id = id
                    });

                    string customer_id = getOrderItem.GetString("customer_id");
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject employe_item = dbbase.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new { customer_id = customer_id });

                        if (employe_item.GetString("employe_id") != self.UserInfo.GetString("id"))
                        {
                            throw new Cloud.Public.Entity.ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }

                //系统参数控制：客户的省市必须要与收货信息一致
                if (self.SystemParams.GetBoolean("P1001310"))
                {
                    // P1001310 requires the customer's province and city to equal the receiver
                    // province and city on the logistics row, compared as exact strings.
                    DbObject getOrderItem = dbbase.QueryItem("SELECT a.customer_id FROM u_indent AS a WHERE a.id = @id", new
                    {
                        id = id
                    });

                    string customer_id = getOrderItem.GetString("customer_id");
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject customerInfo = dbbase.QueryItem("SELECT a.st_province,a.st_city\r\nFROM dbo.h_customer AS a \r\nWHERE a.id = @customer_id", new { customer_id = customer_id });
                        DbObject orderInfo = dbbase.QueryItem("SELECT a.get_province AS st_province,a.get_city AS st_city FROM u_logistics AS a WHERE a.form_id = @id", new { id = id });

                        if (customerInfo.GetString("st_province") != orderInfo.GetString("st_province") || customerInfo.GetString("st_city") != orderInfo.GetString("st_city"))
                        {
                            throw new Cloud.Public.Entity.ResultException("系统参数控制【P1001310】，补货单省市与批发客户省市不一致！");
                        }

                    }
                }

                //是否检查客户不为空
                if (self.SystemParams.GetBoolean("P1022045"))
                {
                    // The customer must be non-empty and must match an existing h_customer row
                    // because of the inner join.
                    if (!dbbase.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_indent AS a
INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.id = @id AND ISNULL(a.customer_id, '') != ''", new
{
    id = id
}))
                    {
                        self.ShowRaiseMessage("系统参数【P1022045】控制，客户不能为空！");
                    }
                }

                //是否需要选择客户
                if (!self.SystemParams.GetBoolean("P1022029"))
                {
                    // With P1022029 off, the same existence test is applied with a different
                    // message.
                    if (!dbbase.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_indent AS a
INNER JOIN dbo.h_customer AS b ON a.customer_id = b.id
WHERE a.id = @id AND ISNULL(a.customer_id, '') != ''", new
{
    id = id
}))
                    {
                        self.ShowRaiseMessage("请选择客户！");
                    }

                }
                //状态
                if (states == (int)EnumFormStatus.FORM_STATUS_HAVECHECK)
                {
                    #region //没有审核到已审核
                    // Approval path: the ship-from depot must pass the depot check, the indent
                    // must pass CheckIndentStates, and at least one detail row must exist.
                    DSFormPublic dsPulibc = new DSFormPublic();
                    //只允许发货地到收货地
                    if (!dsPulibc.CheckDepotForStore(dbbase, orderItem.GetString("setdepot_id")))
                    {
                        self.ShowRaiseMessage("【系统控制】只允许从仓库到店铺！");
                    }
                    daorder.CheckIndentStates(dbbase, id);

                    // After these checks, chk_sure, sure and states are set together, each with
                    // its own time and operator stamp.
                    if (daorder.GetIndentSubCount(dbbase, id) <= 0)
                    {
                        throw new ResultException("没有单据明细，不允许此操作！");
                    }

                    //修改主表状态 1 审核
                    self.TableUpdate(dbbase, "u_indent", new
                    {
                        chk_sure = ((int)EnumFormStatus.FORM_STATUS_HAVECHECK),
                        sure = 1,
                        sure_time = self.GetDate,
                        sure_empid = self.UserInfo.GetString("userid_auto"),
                        sure_emp = self.UserInfo.GetString("username"),
                        states = 1,
                        states_time = self.GetDate,
                        states_empid = self.UserInfo.GetString("userid_auto"),
                        states_emp = self.UserInfo.GetString("username"),

                    }, new
                    {
                        id = id
                    });

                    #endregion
                }
                // Reversal is refused when any u_quota row references this indent through cz_id.
                // Otherwise all review and state fields are cleared.
                if (states == (int)EnumFormStatus.FORM_STATUS_NO_CHECK)
                {
                    #region //未登账到未审核
                    //验证是否已经被参照:退单未已处理
                    if (dbbase.ExistsSql("select top 1 1 from u_quota where cz_id = @id", new { id = id }))
                    {
                        throw new ResultException("单据已被参照，不允许此操作！");
                    }
                    //修改为未审核
                    self.TableUpdate(dbbase, "u_indent", new
                    {
                        sure = 0,
                        chk_sure = 0,
                        sure_time = "",
                        sure_empid = "",
                        sure_emp = "",
                        states = 0,
                        states_time = "",
                        states_empid = "",
                        states_emp = ""
                    }, new
                    {
                        id = id
                    });
                    #endregion
                }
                // The state change is committed here, so the downstream generation below runs
                // after this commit.
                dbbase.Commit();

                #region //同步更新批发状态

                // With P1022031 on, syncing happens only when the indent's cz_id matches an
                // existing u_order id. With it off, syncing always happens.
                bool is_sync = false;
                if (self.SystemParams.GetBoolean("P1022031"))
                {
                    if (dbbase.ExistsSql("SELECT TOP 1 1 FROM u_indent AS a WHERE EXISTS(SELECT TOP 1 1 FROM u_order AS t1 WHERE t1.id = a.cz_id) AND a.id = @id", new
                    {
                        id = id
                    }))
                    {
                        is_sync = true;
                    }
                }
                else
                {
                    is_sync = true;
                }

                // Downstream documents are generated only on approval, with P1022029 off and
                // syncing allowed. P1022059 must also be on.
                if (states == (int)EnumFormStatus.FORM_STATUS_HAVECHECK && !self.SystemParams.GetBoolean("P1022029") && is_sync)
                {
                    BLFromRefPubilc bLFromOrderPublic = new BLFromRefPubilc();

                    if (self.SystemParams.GetBoolean("P1022059"))
                    {
                        // With P1001318 on, generation repeats once for each active depot with
                        // d_type 0 or 1 and st_floor '999', in st_level then depotid order.
                        if (self.SystemParams.GetBoolean("P1001318"))
                        {
                            DbArray allDepot = dbbase.Query(@"SELECT * FROM dbo.b_depot AS a WHERE a.states = 1 AND a.d_type IN (0, 1) AND a.st_floor = '999' ORDER BY st_level,a.depotid");
                            foreach (DbObject allDepotItem in allDepot)
                            {
                                string new_id_quo = self.NewId;
                                // Each pass overwrites filter_form_setdpt with the current depot
                                // and uses a fresh id for the generated document.
                                self.Params.Set("filter_form_setdpt", allDepotItem.GetString("id"), Cloud.Public.CloudDataType.DATA_TYPE_STRING);
                                if (!GenerateQuotaAndSell(dbbase, id, new_id_quo, orderItem, bLFromOrderPublic, result, true))
                                { continue; }

                            }

                        }
                        else
                        {
                            // Single generation pass. filter_form_setdpt keeps whatever value it
                            // had, possibly the one filled in at the top.
                            string new_id_quo = self.NewId;

                            GenerateQuotaAndSell(dbbase, id, new_id_quo, orderItem, bLFromOrderPublic, result, false);

                        }

                    }


                }

                #endregion
            }

            // The result object was passed into GenerateQuotaAndSell, so its contents depend on
            // that call when generation ran.
            return result;
        }
                #endregion
    }
}

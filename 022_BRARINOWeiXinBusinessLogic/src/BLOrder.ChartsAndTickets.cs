/*
 * Handles order reversal, customer-portrait charts, coupon entry at checkout and a few small order
 * lookups for the WeChat API. Each public method reads request values through this.self.Get and
 * opens its own DbBase in a using block. RefOrder puts a settled order through status, permission,
 * day-window, write-off, stocktake and lock-date checks. It then reverses the linked retail and
 * inventory documents, recalculates customer balances, logs the removed lines and, for mall
 * orders, releases shared stock and queues a cancel message. The coupon endpoints share state
 * through u_orderticket and the 2007 payment line: GetWholesaleTickInput records a ticket,
 * CheckWholesaleInputTicket turns the recorded tickets into the payment line, and
 * DelWholesaleTickInput clears both.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Web;
using BRARINO.WeiXin.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.DataAccess;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using FastReport;
using FastReport.Data;
using System.Drawing.Printing;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// Reverses a settled order. arr_sub is only written to the deletion log as JSON, and
        /// del_order true forces the delete branch even when P1001320 is on. Every check goes
        /// through ShowRaiseMessage before any row is changed.
        /// </summary>
        private void RefOrder(DbBase db, string id, DbArray arr_sub, bool del_order = false)
        {
            DAOrder order = new DAOrder();
            DbObject item = order.QueryOrder(db, id);
            // The order must be settled (sure equal to 1) and not closed (ov_sure of zero or less)
            // to go further.
            if (!item.GetInt32("sure").Equals(1))
            {
                this.self.ShowRaiseMessage("当前单据未结算，不允许此操作！");
            }
            if (item.GetInt32("ov_sure") > 0)
            {
                   this.self.ShowRaiseMessage("当前单据已结案，不允许此操作！");
            }

            // Permission comes from the logged-in employee's row. bydelorder must be 1, and
            // bydelorder_day limits how far back a settled order may be reversed, with -1 meaning
            // no limit.
            DbObject emp_item = order.QueryEmpItem(db, this.self.UserInfo.GetString("userid_auto"));
            if (!emp_item.GetInt32("bydelorder").Equals(1))
            {
                this.self.ShowRaiseMessage("当前登录账号没有删除结算单据权限！");
            }
            else
            {
                int numDay = emp_item.GetInt32("bydelorder_day");
                if (numDay != -1)
                {
                    DateTime nowTime = DateTime.Now;
                    DateTime orderDate = System.Convert.ToDateTime(item.GetDateTime("sure_date"));
                    // The window starts at midnight of (today minus numDay plus one), and an order
                    // settled at or before that moment is refused. With numDay 1 the start is
                    // today's midnight, so only orders settled after the start of today pass. With
                    // numDay 3 the start is midnight two days ago.
                    DateTime checkTimeBegin = System.Convert.ToDateTime(nowTime.AddDays(-1 * numDay + 1).ToString("yyyy-MM-dd"));
                    if (orderDate <= checkTimeBegin)
                    {
                        this.self.ShowRaiseMessage("超出修改天数，不允许修改！");
                    }
                }
            }
            // Any write-off record blocks the reversal, and the message names the boxid of the
            // first record returned.
            DbArray ordovcert = order.QueryOVCert(db, id);
            if (ordovcert.Count > 0)
            {
                this.self.ShowRaiseMessage("订单已被核销，请先删除批次号：" + ordovcert[0].GetString("boxid"));
            }

            // The retail document created from this order is found by order_id, and its id keys
            // every retail child-table delete below.
            DbObject retailItem = db.QueryItem("select a.id from u_retail a(nolock) where a.order_id=@order_id", new { order_id = id });
            string retailId = retailItem.GetString("id");
            string depot_id = item.GetString("depot_id");
            string customer_id = item.GetString("customer_id");

            DSFormPublic publicService = new DSFormPublic();
            // The depot id is validated before it is used for the stocktake and lock-date checks,
            // both of which are measured against the order's sure_date.
            this.self.CheckStringParams("店铺编号", depot_id, true, 301);
            if (publicService.CheckInventory(db, depot_id, item.GetDateTime("sure_date")))
            {
                this.self.ShowRaiseMessage("【系统控制】删除日期之后有盘点单审核，不允许此操作！");
            }
            if (publicService.CheckdepotLockDate(db, depot_id, item.GetDateTime("sure_date")))
            {
                this.self.ShowRaiseMessage("【系统控制】店铺已锁帐到删除日期之后，不允许此操作！");
            }

            // This is read before either branch changes the order, so the mall bill number is
            // still at hand for the stock-share cleanup at the end. An empty result means the
            // order is not a type-16 mall order.
            var dr_cloud = db.QueryItem("select a.bill from u_order a where a.id=@order_id and a.d_type=16 and a.selltype='商城订单'", new { order_id = id });
            // With system parameter P1001320 on and del_order false, the order is kept and updated
            // through DoUpdate, and its use_occupy_sums is reset at the end. Otherwise DoDelete is
            // used. Both branches then run the same retail and inventory reversal.
            if (this.self.SystemParams.GetBoolean("P1001320") && !del_order)
            {
                order.DoUpdate(db, id, retailId, depot_id, customer_id);
                BLFormSureDomain retailFormSure = new BLFormSureDomain(this.self.Params, db);
                // The retail document has its confirmations reversed in two steps, 厂商审核 then 审核,
                // the same two steps later applied to the inventory document.
                retailFormSure.ChkSureRetail(EnumFormSureType.厂商审核, retailId, this.self.GetDate, "");
                retailFormSure.ChkSureRetail(EnumFormSureType.审核, retailId, this.self.GetDate, "");
                BLVipAccountDomain blVipAccount = new BLVipAccountDomain(this.self.Params);
                // VIP account effects are reversed while the retail rows still exist, before the
                // deletes that follow.
                blVipAccount.RetailUnSure(db, retailId);

                // The child tables keyed by code are cleared before the u_retail header, which is
                // keyed by id.
                db.Delete("u_retailemp", new { code = retailId });
                db.Delete("u_retailsalesact", new { code = retailId });
                db.Delete("u_retailsalesactsub", new { code = retailId });
                db.Delete("u_retailskfs", new { code = retailId });
                db.Delete("u_retailstyle", new { code = retailId });
                db.Delete("u_retailsub", new { code = retailId });
                db.Delete("u_retailticket", new { code = retailId });
                db.Delete("u_retailsalespro", new { code = retailId });
                db.Delete("u_retail", new { id = retailId });

                // The inventory document tied to the order is found through cz_id. It is reversed
                // in the same two confirmation steps before its style, sub, header and difference
                // rows are deleted.
                string inventoryId = db.QueryItem("SELECT a.id FROM u_inventory AS a WHERE a.cz_id = @order_id", new { order_id = id }).GetString("id");
                retailFormSure.ChkSureInventory(EnumFormSureType.厂商审核, inventoryId, this.self.GetDate, "");
                retailFormSure.ChkSureInventory(EnumFormSureType.审核, inventoryId, this.self.GetDate, "");
                db.Execute("delete from u_inventorystyle where code=@id", new { id = inventoryId });
                db.Execute("delete from u_inventorysub where code=@id", new { id = inventoryId });
                db.Execute("delete from u_inventory where id=@id", new { id = inventoryId });
                db.Execute("delete from u_inventorycy where code = @id", new { id = inventoryId });
                // The customer's account is recalculated for the order's own depot once the retail
                // and inventory rows are gone.
                db.Execute("EXEC proc_calc_customer_account_obj @depot_id,@customer_id", new { depot_id = depot_id, customer_id = customer_id });
                // use_occupy_sums is cleared only when the kept order has d_type 16.
                db.Execute("UPDATE a SET a.use_occupy_sums = 0 FROM u_order AS a WHERE a.d_type = 16 AND a.id = @id", new { id = id });
            }
            else
            {
                // This is the same sequence as the update branch, with DoDelete in place of
                // DoUpdate and no use_occupy_sums reset.
                order.DoDelete(db, id, retailId, depot_id, customer_id);
                BLFormSureDomain retailFormSure = new BLFormSureDomain(this.self.Params, db);
                retailFormSure.ChkSureRetail(EnumFormSureType.厂商审核, retailId, this.self.GetDate, "");
                retailFormSure.ChkSureRetail(EnumFormSureType.审核, retailId, this.self.GetDate, "");

                BLVipAccountDomain blVipAccount = new BLVipAccountDomain(this.self.Params);
                blVipAccount.RetailUnSure(db, retailId);

                db.Delete("u_retailemp", new { code = retailId });
                db.Delete("u_retailsalesact", new { code = retailId });
                db.Delete("u_retailsalesactsub", new { code = retailId });
                db.Delete("u_retailskfs", new { code = retailId });
                db.Delete("u_retailstyle", new { code = retailId });
                db.Delete("u_retailsub", new { code = retailId });
                db.Delete("u_retailticket", new { code = retailId });
                db.Delete("u_retailsalespro", new { code = retailId });
                db.Delete("u_retail", new { id = retailId });

                string inventoryId = db.QueryItem("SELECT a.id FROM u_inventory AS a WHERE a.cz_id = @order_id", new { order_id = id }).GetString("id");
                //放弃审核
                retailFormSure.ChkSureInventory(EnumFormSureType.厂商审核, inventoryId, this.self.GetDate, "");
                retailFormSure.ChkSureInventory(EnumFormSureType.审核, inventoryId, this.self.GetDate, "");
                db.Execute("delete from u_inventorystyle where code=@id", new { id = inventoryId });
                db.Execute("delete from u_inventorysub where code=@id", new { id = inventoryId });
                db.Execute("delete from u_inventory where id=@id", new { id = inventoryId });
                db.Execute("delete from u_inventorycy where code = @id", new { id = inventoryId });
                db.Execute("EXEC proc_calc_customer_account_obj @depot_id,@customer_id", new { depot_id = depot_id, customer_id = customer_id });
            }

            // Balances are then recalculated for every depot where the customer has
            // h_balance_customer rows. DISTINCT limits each depot to one call, but the order's
            // depot can be recalculated a second time here.
            DbArray rows = db.Query("select distinct customer_id,depot_id from h_balance_customer where customer_id=@customer_id", new { customer_id = customer_id });
            foreach (DbObject item2 in rows)
            {
                db.Execute("exec proc_calc_customer_account_obj @depot_id,@customer_id ", new { depot_id = item2.GetString("depot_id"), customer_id = customer_id });
            }

            // The log row stores the operator's employee code and name, the time, and the removed
            // lines serialized from arr_sub.
            order.InsertDeleteOrderSubLog(db, new
            {
                order_id = id,
                op_code = this.self.UserInfo.GetString("employeid"),
                op_name = this.self.UserInfo.GetString("username"),
                lists_json = JsonHelper.ModelToJson(arr_sub),
                op_time = this.self.GetDate
            });

            #region 删除单据打印
            // Print tasks queued under bill_id for this order are removed.
            db.Delete("dbo.s_print_task", new { bill_id = id });
            #endregion

            //处理商城订单
            if (!dr_cloud.IsEmpty())
            {
                // Removes the occupancy records this bill created in b_stock_share_records, then
                // runs proc_calc_stock_share to recalculate shared stock.
                db.Execute(@"--按单号删除占用
DELETE a FROM b_stock_share_records AS a WHERE a.bill_code = @bill AND a.itemname = 'NEXT订单-占用'

--重算共享库存
EXEC proc_calc_stock_share", new { bill = dr_cloud.GetString("bill") });
                // states is set to -1 in the shared request params before they are converted to a
                // CloudParamEntity through a JSON round trip. The queued Cloud_批发拣货超时取消 message
                // therefore carries that value together with the bill number.
                this.self.Params.Set("states", "-1");
                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(this.self.Params))
                                              , EnumProducterType.Cloud_批发拣货超时取消, dr_cloud.GetString("bill"), null, "id");
            }
        }
        /// <summary>
        /// Returns the portrait header data for one customer as JSON, and customer_id is required.
        /// </summary>
        [ApiAttr("business.weixin.retail.main.chart.get", "查询客户画像主表数据")]
        public CloudDataEntity GetRetailMainChart()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DAOrder daOrder = new DAOrder();
            string dtype = this.self.Get("dtype").Value;
            string customer_id = this.self.Get("customer_id").Value;
            this.self.CheckStringParams("客户", customer_id, true, 301);
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject data1 = daOrder.GetRetailMainChart(db, customer_id);
                entity.Data = JsonHelper.ModelToJson(data1);
            }
            return entity;
        }
        /// <summary>
        /// dtype chooses the chart. 消费趋势 gives amount and count series, 类别偏好 gives one series by
        /// sub-category, and any other value leaves entity.Data unset.
        /// </summary>
        [ApiAttr("business.weixin.retail.trend.chart.get", "查询客户画像图表图")]
        public CloudDataEntity GetRetailTrendChart()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DAOrder daOrder = new DAOrder();
            string dtype = this.self.Get("dtype").Value;
            string customer_id = this.self.Get("customer_id").Value;
            this.self.CheckStringParams("客户", customer_id, true, 301);
            using (DbBase db = this.self.GetDbBase())
            {
                if (dtype == "消费趋势")
                {
                    DbObject retail_chart_trend = new DbObject();
                    DbArray rows = daOrder.GetRetailTrendChart(db, customer_id);
                    // legendNameArr and legendValueArr pair by position. The legend 按金额 plots
                    // field y of each row, and 按次数 plots field y1.
                    retail_chart_trend.Set("legendNameArr", new DbArray { new DbObject("legendName", "按金额"), new DbObject("legendName", "按次数") });
                    retail_chart_trend.Set("legendValueArr", new DbArray { new DbObject("legendValue", "y"), new DbObject("legendValue", "y1") });
                    retail_chart_trend.Set("data", rows);

                    entity.Data = JsonHelper.ModelToJson(retail_chart_trend);
                }
                if (dtype == "类别偏好")
                {
                    DbObject retail_chart_type = new DbObject();
                    DbArray type_rows = daOrder.GetRetailChartByType1(db, customer_id);
                    retail_chart_type.Set("legendNameArr", new DbArray { new DbObject("legendName", "按小类") });
                    retail_chart_type.Set("legendValueArr", new DbArray { new DbObject("legendValue", "y") });
                    retail_chart_type.Set("data", type_rows);

                    entity.Data = JsonHelper.ModelToJson(retail_chart_type);
                }
            }
            return entity;
        }
        /// <summary>
        /// Stores image_url as the customer's portrait image, and nothing is returned in
        /// entity.Data.
        /// </summary>
        [ApiAttr("business.weixin.retail.customer.save", "保存客户头像图片")]
        public CloudDataEntity SaveCustomerImageUrl()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DAOrder daOrder = new DAOrder();
            string image_url = this.self.Get("image_url").Value;
            string customer_id = this.self.Get("customer_id").Value;
            this.self.CheckStringParams("客户", customer_id, true, 301);
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject data1 = new DbObject();
                daOrder.SaveCustomerImageUrl(db, image_url, customer_id);
            }
            return entity;
        }

        /// <summary>
        /// Looks up the customer's vipuser_id and returns that member's coupons as JSON.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.ticket.get", "获取优惠券列表")]
        public CloudDataEntity GetWholesaleTicketData()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string customer_id = this.self.Get("customer_id").Value;
            this.self.CheckStringParams("客户编号",customer_id, true, 301);
            string d_type = this.self.Get("d_type").Value;
            d_type = "1";
            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder daOrder = new DAOrder();
                DbObject dr_cus = daOrder.GetCustomerInfo(db, customer_id);
                DbArray result = daOrder.GetWholesaleTicketData(db, dr_cus.GetString("vipuser_id"),d_type);
                entity.Data = JsonHelper.ModelTofastJSON(result);
            }
            return entity;
        }
        [ApiAttr("business.weixin.wholesale.ticket.input.del", "收银时移除券")]
        public void DelWholesaleTickInput()
        {
            string order_id = this.self.Get("order_id").Value;
            string ticket_id = this.self.Get("ticket_id").Value;
            decimal spsums = this.self.Get("spsums").ToDecimal();
            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder daOrder = new DAOrder();
                daOrder.DeleteOrderTicket(db, order_id);
                daOrder.DeleteOrderTicketSkfs(db, order_id, "2007");
            }
        }
        /// <summary>
        /// Validates one ticket against the order and the customer, records it in u_orderticket and
        /// returns the ticket row. The payment amount is computed later by
        /// CheckWholesaleInputTicket.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.ticket.input.get", "收银时添加券")]
        public CloudDataEntity GetWholesaleTickInput()
        {
            CloudDataEntity entity = new CloudDataEntity();
            decimal yhq_sums = this.self.Get("yhq_sums").ToDecimal();
            string ticket_code = this.self.Get("ticket_code").Value;
            string customer_id = this.self.Get("customer_id").Value;
            this.self.CheckStringParams("客户编号", customer_id, true, 301);
            string order_id = this.self.Get("order_id").Value;
            int form_dtype = this.self.Get("form_dtype").AsInt32;

            if (string.IsNullOrWhiteSpace(ticket_code))
            { this.self.ShowRaiseMessage("请输入优惠券！"); }
            if (string.IsNullOrEmpty(order_id))
            {
                this.self.ShowRaiseMessage("订单编号不能为空！");
            }
            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder daOrder = new DAOrder();
                // The ticket is looked up by the code entered, the order by order_id, and the
                // member link through the customer.
                DbObject dr_ticket = daOrder.GetTickItem(db, ticket_code);
                DbObject dr_order = daOrder.GetOrder(db, order_id);
                DbObject dr_cus = daOrder.GetCustomerInfo(db, customer_id);
                //检查加券
                if (dr_ticket.IsEmpty())
                { this.self.ShowRaiseMessage("优惠券不存在或已使用！"); }
                // The checks run in sequence through ShowRaiseMessage: existence, positive value
                // and not stopped (states -1). Then come the rules for form type, owner, member
                // use type, depot, type mixing and minimum spend.
                if (dr_ticket.GetDecimal("ticket_value") <= 0)
                {
                    this.self.ShowRaiseMessage("券面值或折扣不能小于零！");
                }
                if (dr_ticket.GetInt32("states") == -1)
                {
                    this.self.ShowRaiseMessage("优惠券已停用，不允许此操作！");
                }
                // Form type 1001 accepts only discount tickets (ticktype_val 2) with a value of at
                // most 1, such as 0.85. Form type 0 refuses discount tickets.
                if (form_dtype == 1001)
                {
                    if (dr_ticket.GetInt32("ticktype_val")!= 2)
                    {
                        this.self.ShowRaiseMessage("请添加折扣券！");
                    }
                    if (dr_ticket.GetDecimal("ticket_value")>1)
                    {
                        this.self.ShowRaiseMessage("折扣券值不允许大于1，折扣范围【0.01~1.00】！");
                    }
                }
                if (form_dtype == 0)
                {
                    if (dr_ticket.GetInt32("ticktype_val") == 2)
                    {
                        this.self.ShowRaiseMessage("收银结算不允许添加折扣券！");
                    }
                }
                // A ticket bound to a member can only be used by a customer linked to that same
                // member.
                if (!string.IsNullOrWhiteSpace(dr_ticket.GetString("vipuser_id")))
                {
                    if (dr_ticket.GetString("vipuser_id") != dr_cus.GetString("vipuser_id"))
                    {
                        this.self.ShowRaiseMessage("优惠券属于其他会员，不可以使用！");
                    }
                }
                // usetype 0 and usetype 2 both need a member on the customer. usetype 2 also
                // requires the order's depot to equal the member's depot in vip_user.
                if (dr_ticket.GetInt32("usetype") == 0)
                { 
                    if (string.IsNullOrWhiteSpace(dr_cus.GetString("vipuser_id")))
                    {
                        this.self.ShowRaiseMessage("优惠券限会员使用，请录入会员！");
                    }
                }
                if (dr_ticket.GetInt32("usetype") == 2)
                { 
                    if (string.IsNullOrWhiteSpace(dr_cus.GetString("vipuser_id")))
                    {
                        this.self.ShowRaiseMessage("优惠券限会员使用，请录入会员！");
                    }
                    string depot_id_sql = @"select depot_id from vip_user (nolock) where id = @vipuser_id;";
                    DbObject depot_id = db.QueryItem(depot_id_sql, new { vipuser_id = dr_cus.GetString("vipuser_id") });
                    if (dr_order.GetString("depot_id") != depot_id.GetString("depot_id"))
                    {
                        this.self.ShowRaiseMessage("优惠券仅限在会员归属店铺使用！");
                    }
                }
                // With by_depot 1, the ticket's depot list is checked against the logged-in depot
                // (this.self.Depot_Id), not against the order's depot.
                if (dr_ticket.GetInt32("by_depot") == 1)
                {
                    DbObject dr_by_depot = daOrder.GetTickDepot(db, dr_ticket.GetString("ticket_id"), this.self.Depot_Id);
                    if (dr_by_depot.IsEmpty())
                    {
                        this.self.ShowRaiseMessage("优惠券不可以在当前店铺使用！");
                    }
                }
                // ExistsOrderTickType receives the order and this ticket's d_type, and a match
                // refuses the ticket with the mixed-types message.
                if (daOrder.ExistsOrderTickType(db,new { order_id = order_id, d_type = dr_ticket.GetInt32("d_type") }))
                {
                    this.self.ShowRaiseMessage("不同类型的优惠券不允许同时使用！");
                }
                // Minimum spend applies only when min_spsums is positive. For example, min_spsums
                // 200 with order spsums 150 is refused, while spsums of 200 or more passes.
                if (dr_ticket.GetDecimal("min_spsums") > 0)
                {
                    if (dr_order.GetDecimal("spsums") < dr_ticket.GetDecimal("min_spsums"))
                    {
                        this.self.ShowRaiseMessage(string.Format("券[{0}]满[{1}]可使用，当前结算金额[{2}]，不可使用！", ticket_code, dr_ticket.GetDecimal("min_spsums"), dr_order.GetDecimal("spsums")));
                    }
                }
                
                //添加优惠券
                db.Execute("DELETE a FROM u_orderticket AS a WHERE a.code = @order_id AND ticket_id = @ticket_id",
                    new { order_id = order_id, ticket_id = dr_ticket.GetString("id") });
                // The preceding delete removes any earlier row for this ticket, so entering it
                // twice leaves one u_orderticket row. That row holds the ticket's face value, the
                // time and the creating user.
                daOrder.AddOrderTicket(db, new {
                    id=this.self.NewId,
                    code = order_id,
                    ticket_id =dr_ticket.GetString("id"),
                    ticket_value=dr_ticket.GetValue("ticket_value"),
                    create_time=this.self.GetDate,
                    create_user=this.self.UserInfo.GetString("username") });

                entity.Data = JsonHelper.ModelToJson(dr_ticket);
            }
            return entity;
        }

        /// <summary>
        /// Turns the tickets recorded on the order into one coupon payment line (method 2007) and
        /// returns its amount and type.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.ticket.check.input", "收银时使用各种券")]
        public CloudDataEntity CheckWholesaleInputTicket()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder daOrder = new DAOrder();
                string order_id = this.self.Get("order_id").AsString;
                {
		            DbArray rows = daOrder.GetOrderTicket(db, order_id);
		            if (rows.Count == 0)
		            {
		                this.self.ShowRaiseMessage("未检索到选择的券！");
		            }
		
		            //业务配置：【P1009054】一单仅能使用一张优惠券
		            bool by_p1009054 = this.self.SystemParams.GetBoolean("P1009054");
		            // With P1009054 on, more than one recorded ticket throws a plain Exception
		            // rather than going through ShowRaiseMessage.
		            if (by_p1009054)
		            {
		                if (rows.Count > 1) throw new Exception("【P1009054】一单仅能使用一张优惠券");
		            }
		
		            DbObject dr_order = db.QueryItem(@"SELECT spsums FROM dbo.u_order WHERE id = @id", new { id = order_id });
		
		            // yh_type starts at 1 and becomes 3 if any ticket row has dtype 3.
		            decimal yh_sums = 0;
		            int yh_type = 1;
		            foreach (DbObject dr in rows)
		            {
		                if (dr.GetInt32("dtype") == 3)
		                {
		                    yh_type = 3;
		                }
		                yh_sums += dr.GetDecimal("ticket_value");
		                // The running total is capped at the order's spsums after each ticket. For
		                // spsums 100 and tickets of 60 and 50, the total goes to 60, then to 110,
		                // which is capped to 100.
		                yh_sums = dr_order.GetDecimal("spsums") > yh_sums ? yh_sums : dr_order.GetDecimal("spsums");
		            }
		
		            //现金抵扣按结算折扣比例折算（比例保留2位）
		            if (yh_type == 3)
		            {
		                DbObject dr_order_sums = daOrder.GetOrderSubSums(db, order_id);
		                if (dr_order_sums.GetDecimal("xpsums") != 0)
		                {
		                    // For type 3 the total is scaled by the order's spsums over xpsums,
		                    // rounded to two places with Math.Round's default to-even rule. For
		                    // example, 80 over 100 gives 0.80, and 2 over 3 gives 66.67, rounded
		                    // to 67, so 0.67. A zero xpsums skips the scaling.
		                    decimal yh_rate = dr_order_sums.GetDecimal("spsums") / dr_order_sums.GetDecimal("xpsums");
		                    yh_rate = Math.Round(yh_rate * 100, 0) / 100;
		                    yh_sums *= yh_rate;
		                }
		            }
		
		            // A zero or negative result removes all recorded tickets from the order before
		            // reporting. Otherwise, any earlier 2007 line is replaced by one for the new
		            // amount.
		            if (yh_sums <= 0)
		            {
		                daOrder.DeleteOrderTicket(db, order_id);
		                this.self.ShowRaiseMessage("执行券优惠金额为0，不执行当前操作，请确保现金收款方式大于零！");
		            }
		            else
		            {
		                daOrder.DeleteOrderTicketSkfs(db, order_id, "2007");
		                daOrder.InsertOrderTicketSkfs(db,
		                    new
		                    {
		                        order_id = order_id,
		                        user_name = this.self.UserInfo.GetString("username"),
		                        skfs_id = "2007",
		                        comment = "使用优惠券",
		                        sums = yh_sums
		                    });
		            }
		
		            DbObject result = new DbObject();
		            result.Add("yh_sums", yh_sums);
		            result.Add("yh_type", yh_type);
		
		            entity.Data = JsonHelper.ModelToJson(result);
		        }
            }
            return entity;
        }
        /// <summary>
        /// Passes the whole request parameter set to GetExpLookFilter and returns its result as
        /// JSON.
        /// </summary>
        [ApiAttr("public.weixin.exp.lookfilter.get", "获取快递F100的物流信息")]
        public CloudDataEntity GetExpLookFilter()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAOrder daOrder = new DAOrder();
                entity.Data = JsonHelper.ModelToJson(daOrder.GetExpLookFilter(db,this.self.Params));
            }
                return entity;
        }
        /// <summary>
        /// Returns byoutchk for the order, with NULL reported as 0.
        /// </summary>
        [ApiAttr("public.weixin.wholesale.retail.outchk.chk", "检查批发销售开单退货是否审批")]
        public CloudDataEntity CheckChkRetailOut()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id, true, 301);
                DbObject result = db.QueryItem("SELECT ISNULL(byoutchk, 0) AS byoutchk FROM u_order WHERE id = @id", new { id = id });
                entity.Data = JsonHelper.ModelToJson(result);
            }
            return entity;
        }
        /// <summary>
        /// Sets byoutchk to -1 on the order to submit its return for approval, and
        /// CheckChkRetailOut reads that flag back.
        /// </summary>
        [ApiAttr("public.weixin.wholesale.retail.outchk.submit", "提交审批批发销售开单审批单")]
        public CloudDataEntity ChkRetailOut()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id, true, 301);
                db.Execute("UPDATE a SET a.byoutchk = -1 FROM u_order AS a WHERE a.id = @id", new { id = id });
            }
            return entity;
        }
    }
}

/*
 * Handles mini-program checkout endpoints on retail orders: partial returns, coupon lookup,
 * attaching and removing coupons, coupon discount totals, style minimum-discount checks and paged
 * style search. A partial return writes a negative return document, moves stored-value amounts,
 * updates the member account and can request a card refund through BLRetailHxPay. Each API method
 * reads its inputs from self, opens its own DbBase in a using block, hands SQL work to DAOrder and
 * returns a CloudDataEntity whose Data is JSON or text. Only the partial return and the coupon
 * attach open transactions, and both run their checks before BeginTransaction.
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Text;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 销售管理
    /// </summary>
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// 转义SQL字符串常量中的单引号
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote so a value can sit inside a quoted SQL literal, e.g.
            // O'Neil becomes O''Neil; null comes back as null, which string concatenation then
            // renders as an empty literal ''.
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// 零售单部分退货
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.outindent.partout", "微信部分退货")]
        public CloudDataEntity PartRetailPage()
        {
            // Returns part of an existing sale: subid names the sale detail row being returned,
            // skfssub is a JSON object for one refund payment method (skfsname, id, sums,
            // byfcalc), and openid resolves the employee stamped on each new detail line. On
            // success Tag is 1.
            CloudDataEntity data = new CloudDataEntity();
            string depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);
            using (DbBase dbBase = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                string code = self.Get("code").Value;
                string spsums = self.Get("spsums").Value;
                string subid = self.Get("subid").Value;//退货的明细id
                string skfssub = self.Get("skfssub").Value;
                string openid = self.Get("openid").Value;

                string comment = self.Get("comment").Value;
                DbObject submoney = JsonHelper.JsonToDbObject(skfssub);
                // id is the new return document's key; it links the header, every detail row, the
                // employee tag, the payment row and the card refund request.
                string id = self.NewId;

                DbObject empInfo = dao.getEmpid(dbBase, openid);
                DbArray dbArray = dao.getRetailSub(dbBase, subid);//单据明细
                DbObject orde = dao.CkeckOrder(dbBase, code);//零售单
                // The sale must exist and must not be a whole-order return (back = 1 on its
                // header); the ResultException leaves before the transaction starts, so nothing is
                // written.
                if (orde.Count == 0)
                {
                    throw new ResultException("销售单不存在！");
                }
                if (orde.GetInt32("back") == 1)
                {
                    throw new ResultException("整单退货的单据，不允许此操作！");
                }

                // A detail row gets back = 1 at the end of a successful return (the u_retailsub
                // update below), so this check stops the same line being returned twice.
                DbObject ordesub = dao.CkeckOrderSub(dbBase, subid);
                if (ordesub.GetInt32("back") == 1)
                {
                    throw new ResultException("销售单已部分退货，不允许此操作！");
                }
                // Everything from here to Commit shares this transaction, including the member
                // account update and the card refund call.
                dbBase.BeginTransaction();

                if (dbArray.Count != 0)
                {
                    DASystemFormBill daFormBill = new DASystemFormBill();

                    // Header of the return document; it copies vipuser_id from the original sale
                    // so member points and stored value move on the same account, and code_str
                    // takes a fresh order number from self.OrderId.
                    var retinfo = new
                    {
                        id,//退货NEWID
                        code = 0,
                        code_str = self.OrderId.ToString(),
                        name = "",
                        title_name = "微信小程序订单",
                        d_type = enum_u_retail_d_type.零售退货, depot_id = depot_id,
                        o_date = self.GetDate,
                        cr_date = self.GetDate,
                        vipuser_id = orde.GetValue("vipuser_id"),
                        comment = comment,
                        ynusetckxf = 0,
                        xxhyjbynsr = 0,
                        g_date = self.GetDate,
                        g_name = self.UserInfo.GetString("username"),
                        g_code = self.UserInfo.GetString("userid")
                    };//单据主表
                    dao.addOrder(dbBase, retinfo);//零售退货单主表
                    //新增主表信息

                    StringBuilder strSql = new StringBuilder();
                    // Builds one INSERT ... SELECT ... UNION ALL SELECT ... statement so all
                    // returned lines go in with a single addOrderSub call; only the first row
                    // (IndexOf == 0) emits the INSERT column list.
                    foreach (DbObject n in dbArray)
                    {
                        if (dbArray.IndexOf(n) == 0)
                        {
                            strSql.AppendLine(@"
INSERT INTO dbo.u_ordersub(id,states,code,clothing_id,style_id,color_id,nums,j_cost,j_price,x_price,discount,
                           s_price,fcalcprice,fssums,fcalcsums,back,vipcentum,comment,cr_name,cr_date,emp_id)");
                        }
                        // Quantities and amounts are negated so the return offsets the sale, e.g.
                        // nums 2 and fcalcsums 199.00 become -2 and -199.00. back is fixed at 1,
                        // each row gets a new id from dbo.func_newid(), and text values pass
                        // through EscapeSqlLiteral.
                        strSql.AppendLine(@"
SELECT dbo.func_newid(),
'" + EscapeSqlLiteral(n.GetString("states")) + @"' AS states,
'" + EscapeSqlLiteral(id) + @"' AS code,
'" + EscapeSqlLiteral(n.GetString("clothing_id")) + @"' AS clothing_id,
'" + EscapeSqlLiteral(n.GetString("style_id")) + @"' AS style_id,
'" + EscapeSqlLiteral(n.GetString("color_id")) + @"' AS color_id,
'" + (-1 * n.GetInt32("nums")).ToString() + @"' AS nums,
'" + n.GetDecimal("j_cost").ToString() + @"' AS j_cost,
'" + n.GetDecimal("j_price").ToString() + @"' AS j_price,
'" + n.GetDecimal("x_price").ToString() + @"' AS x_price,
'" + n.GetDecimal("discount").ToString() + @"' AS discount,
'" + n.GetDecimal("s_price").ToString() + @"' AS s_price,
'" + EscapeSqlLiteral(n.GetString("s_price")) + @"' AS fcalcprice,
NULL AS fssums,
'" + (-1 * n.GetDecimal("fcalcsums")).ToString() + @"' AS fcalcsums,
1 AS back,
'" + (-1 * n.GetDecimal("vipcentum")).ToString() + @"' AS vipcentum,
NULL AS comment,
'" + EscapeSqlLiteral(self.UserInfo.GetString("username")) + @"' AS cr_name,
'" + EscapeSqlLiteral(self.GetDate.ToString()) + @"' AS cr_date,
'" + EscapeSqlLiteral(empInfo.GetString("id")) + @"' AS emp_id
UNION ALL");
                    }
                    // Drops the trailing "UNION ALL" and the line break AppendLine added after it:
                    // 9 characters plus a two-character CRLF make the 11. This is only reached
                    // when dbArray has rows, so the builder is never empty here.
                    string str = strSql.ToString().Substring(0, strSql.ToString().Length - 11);
                    dao.addOrderSub(dbBase, str);//零售退货单sub表(写入明细)
                    dao.addOrderEmp(dbBase, id);//添加零售退货员工标签
                    // bfcalcpayments collects the refund when its method has byfcalc set, and
                    // hxpaysums holds a cash refund, later stored as arrears; both go into the
                    // final header update.
                    decimal bfcalcpayments = 0;
                    decimal hxpaysums = 0;
                    // Cash refund: sums 50 sets arrears to -50.
                    if (submoney.GetString("skfsname") == "现金")
                    {
                        hxpaysums = -1 * submoney.GetDecimal("sums");
                    }
                    // Stored-value methods are checked against the member's balance or deduction
                    // amount with the negative figure before the payment row is written; a zero
                    // amount skips the check.
                    if (submoney.GetString("skfsname") == "储值支付")
                    {
                        if (submoney.GetDecimal("sums") != 0)
                        {
                            dao.check_balance(dbBase, id, -1 * submoney.GetDecimal("sums"));//判断会员余额(负的)                             
                        }
                    }
                    if (submoney.GetString("skfsname") == "储值抵扣")
                    {
                        if (submoney.GetDecimal("sums") != 0)
                        {
                            dao.check_waysums(dbBase, id, -1 * submoney.GetDecimal("sums"));//判断会员储值抵扣
                        }
                    }

                    // With sums 0 no payment row is added, and should_sums and on_account are not
                    // written. Otherwise one payment row is written with the negated amount, e.g.
                    // sums 80 is stored as -80.
                    if (submoney.GetDecimal("sums") != 0)//退货不一定退款
                    {
                        //输入付款方式
                        dao.addOrderSkfs(dbBase, new
                        {
                            id = self.NewId,
                            code = id,
                            doc_skfs_id = submoney.GetString("id"),
                            sums = -1 * submoney.GetDecimal("sums"),
                            comment = "微信小程序收银",
                            cr_date = self.GetDate,
                            cr_name = self.UserInfo.GetString("username"),
                            byfcalc = submoney.GetBoolean("byfcalc")
                        });
                        if (submoney.GetBoolean("byfcalc"))
                        {
                            bfcalcpayments += (-1 * submoney.GetDecimal("sums"));
                        }
                        // Stored-value payment is written to should_sums and stored-value
                        // deduction to on_account, both as the negative amount.
                        if (submoney.GetString("skfsname") == "储值支付")
                        {
                            dao.editSums(dbBase, new { should_sums = -1 * submoney.GetDecimal("sums") }, id);//写入应付金额
                        }
                        if (submoney.GetString("skfsname") == "储值抵扣")
                        {
                            dao.editSums(dbBase, new { on_account = -1 * submoney.GetDecimal("sums") }, id);//写入应付金额
                        }
                    }
                    //最后更新作业单的totalsums
                    DbObject DbObject = dao.getSubSummany(dbBase, id);
                    // Totals are read back from the inserted detail rows through getSubSummany
                    // instead of being summed here. spsums fills both sp_sums and s_sums, and
                    // xpsums fills both x_sums and djsums.
                    dao.editSums(dbBase, new
                    {
                        nums = DbObject.GetValue("znums"),
                        sp_sums = DbObject.GetValue("spsums"),
                        j_sums = DbObject.GetValue("jcsums"),
                        jp_sums = DbObject.GetValue("jpsums"),
                        x_sums = DbObject.GetValue("xpsums"),
                        s_sums = DbObject.GetValue("spsums"),
                        arrears = hxpaysums,
                        msteps = 0,
                        djsums = DbObject.GetValue("xpsums"),
                        fcalcpayments = bfcalcpayments
                    }, id);

                    //退货单明细销售
                    //退货更新零售的退货状态
                    self.TableUpdate(dbBase, "u_order",
                    new
                    {
                        back = 1,
                        s_date = self.GetDate,
                        g_code = self.UserInfo.GetString("userid"),
                        g_name = self.UserInfo.GetString("username"),
                        states = 1,
                        u_date = self.GetDate,
                        u_code = self.UserInfo.GetString("userid"),
                        u_name = self.UserInfo.GetString("username")
                    },
                    new { id = id });

                    // The u_order update above stamps the new return header, matched by the new
                    // id, with back = 1 and states = 1; this line flags the returned sale line,
                    // which the detail guard checks on later returns of it.
                    dbBase.Update("u_retailsub",
                        new { back = 1 },
                        new { id = subid });
                    // The return is converted into a retail entity and passed to
                    // BLVipAccountDomain.RetailSure for the member points side, inside the same
                    // transaction.
                    CloudDataEntity retailInfo = OrderToRetail(dbBase, id);

                    //积分
                    BLVipAccountDomain opration = new BLVipAccountDomain(self.Params);
                    opration.RetailSure(dbBase, retailInfo.Data);
                    data.Tag = 1;
                    data.Data = retinfo.code.ToString();
                    //只有是环迅才退
                    if (orde.GetString("pay_hx_number") != ""
                        && ((-1) * orde.GetDecimal("pay_hx_sums")) < 0)
                    {//原销售单付过款啦
                        // A card refund is attempted only when the sale recorded a pay_hx_number
                        // and pay_hx_sums above zero (its negation below zero). The original
                        // payment record is looked up by that number.
                        DbObject item_pay_old = dao.Get_hx_micropayBypay_hx_number(dbBase, orde.GetString("pay_hx_number"));
                        if (item_pay_old != null && item_pay_old.Count > 0)
                        {
                            // The refund amount comes from the return's spsums, not from the
                            // skfssub amount, and is sent as whole cents, e.g. -59.90 gives
                            // "5990".
                            string pay_sums = Convert.ToInt32(Math.Abs(DbObject.GetDecimal("spsums") * 100)).ToString();
                            DbObject a = new DbObject();
                            a.Set("zhx_retid", id);
                            a.Set("zhx_ret_sjid", self.NewId);
                            a.Set("code", orde.GetString("id"));
                            a.Set("zhx_old_sjid", item_pay_old.GetString("outOrderNo"));
                            a.Set("pay_sums", pay_sums);
                            a.Set("depot_id", self.Depot_Id);
                            a.Set("refundReason", item_pay_old.GetString("code") + "部分退货");
                            // oriTradeDate is only supplied when the original payment was
                            // confirmed more than 90 days before now; TotalDays is fractional, so
                            // 90.5 days passes and exactly 90 does not.
                            if ((self.GetDate - item_pay_old.GetDateTime("sure_date")).TotalDays > 90)
                            {
                                a.Set("oriTradeDate", item_pay_old.GetString("sure_date"));
                            }
                            BLRetailHxPay retailHxPay = new BLRetailHxPay();
                            // UnitedtradeRefund gets the shared DbBase and the log. A failed
                            // result is reported through ShowRaiseMessage with the provider's
                            // message, and a missing original payment record is reported the same
                            // way.
                            CloudDataEntity hxpay = retailHxPay.UnitedtradeRefund(dbBase, self.GetDbLog(), a);//退货环迅
                            if (!hxpay.Success)
                            {
                                base.Self.ShowRaiseMessage("环迅支付部分退款失败," + hxpay.MessageInfo);
                            }
                        }
                        else
                        {
                            base.Self.ShowRaiseMessage("环迅支付部分退款失败,未能获取原始单据,请核查!");
                        }
                    }

                }
                // Commit also runs when dbArray was empty; then nothing was written, Tag stays
                // unset and the empty result is returned.
                dbBase.Commit();
            }
            return data;
        }

        /// <summary>
        /// 收银结算时取积分抵扣最合适方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.centumdk.get", "积分抵扣活动方案")]
        public CloudDataEntity GetCentumList()
        {
            // Validates the depot and member ids with error code 301, then returns the
            // point-deduction plans DAOrder.GetCentumList finds for that member at this depot,
            // serialized with ModelTofastJSON.
            CloudDataEntity data = new CloudDataEntity();
            //检查店铺编号
            string depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);
            //检查会员编号 
            string vipuser_id = self.Get("vipuser_id").Value;
            self.CheckStringParams("会员编号", vipuser_id, true, 301);
            DateTime now_date = self.GetDate;

            using (DbBase dbBase = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                //抵扣最合适积分列表
                data.Data = JsonHelper.ModelTofastJSON<DbArray>(dao.GetCentumList(dbBase, depot_id, vipuser_id));
            }
            return data;
        }

        /// <summary>
        /// 获取会员优惠券列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.ticket.get", "获取会员优惠券列表")]
        public CloudDataEntity GetTicketList()
        {
            // Uses the same validation as the point-deduction lookup; d_type is passed to the DAO
            // as given, without a check.
            CloudDataEntity data = new CloudDataEntity();
            //检查店铺编号
            string depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);
            //检查会员编号 
            string vipuser_id = self.Get("vipuser_id").Value;
            self.CheckStringParams("会员编号", vipuser_id, true, 301);

            string d_type = self.Get("d_type").Value;

            DateTime now_date = self.GetDate;

            using (DbBase dbBase = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                //会员优惠券
                data.Data = JsonHelper.ModelTofastJSON<DbArray>(dao.GetTicketList(dbBase, depot_id, vipuser_id, d_type));
            }
            return data;
        }

        /// <summary>
        /// 收银时添加券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.ticket.input.get", "收银时添加券")]
        public CloudDataEntity GetTickInput()
        {
            // Validates a coupon code against the order and, when the rules pass, stores it as the
            // order's coupon. form_dtype selects the screen: 1001 is discount shopping and 0 is
            // checkout; other values skip both screen rules.
            CloudDataEntity data = new CloudDataEntity();
            string ticket_code = self.Get("ticket_code").Value;//优惠券识别码
            string vipuser_id = self.Get("vipuser_id").Value;
            string order_id = self.Get("order_id").Value;        //订单号
            int form_dtype = self.Get("form_dtype").AsInt32;     //来源界面

            if (string.IsNullOrWhiteSpace(ticket_code))
            {
                self.ShowRaiseMessage("请输入优惠券！");
            }
            if (string.IsNullOrEmpty(order_id))
            {
                self.ShowRaiseMessage("订单编号不能为空！");
            }
            using (DbBase tran = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                //获取优惠券信息
                DbObject orderTick = dao.GetTickItem(tran, ticket_code);
                // orderTick and order are both loaded before any check, so every rule below can
                // read fields of both.
                DbObject order = dao.GetOrder(tran, order_id);
                if (orderTick.IsEmpty())
                { self.ShowRaiseMessage("优惠券不存在或已使用！"); }
                // ticket_value is a money value for ordinary coupons and a rate for discount
                // coupons (ticktype_val 2). It must be positive, and on the discount screen a rate
                // above 1 is refused, e.g. 0.85 is accepted and 1.2 refused.
                if (orderTick.GetDecimal("ticket_value") <= 0)
                { self.ShowRaiseMessage("券面值或折扣不能小于零！"); }
                if (orderTick.GetInt32("states") == -1)
                { self.ShowRaiseMessage("优惠券已停用，不允许此操作！"); }

                if (form_dtype == 1001)
                {//折扣购物
                    if (orderTick.GetInt32("ticktype_val") != 2)
                    {
                        self.ShowRaiseMessage("请添加折扣券！");
                    }
                    if (orderTick.GetDecimal("ticket_value") > 1)
                    {
                        self.ShowRaiseMessage("折扣券值不允许大于1，折扣范围【0.01~1.00】！");
                    }
                }
                if (form_dtype == 0)
                {
                    if (orderTick.GetInt32("ticktype_val") == 2)
                    {
                        self.ShowRaiseMessage("收银结算不允许添加折扣券！");
                    }
                }
                // A coupon with no owner can be used by anyone; an owned coupon only by the same
                // vipuser_id.
                if (!string.IsNullOrWhiteSpace(orderTick.GetString("vipuser_id")))
                {
                    if (orderTick.GetString("vipuser_id") == vipuser_id)
                    { }
                    else
                    {
                        self.ShowRaiseMessage("优惠券属于其他会员，不可以使用！");
                    }
                }
                // usetype 0 needs a member on the request. usetype 2 also needs the order's depot
                // to equal the member's depot read from vip_user.
                if (orderTick.GetInt32("usetype") == 0)
                {//开卡券，限会员使用，要求订单上带会员信息
                    if (string.IsNullOrWhiteSpace(vipuser_id))
                    { self.ShowRaiseMessage("优惠券限会员使用，请录入会员！"); }
                }
                if (orderTick.GetInt32("usetype") == 2)
                {//开卡券，限会员所在店铺使用，要求订单上带会员信息
                    if (string.IsNullOrWhiteSpace(vipuser_id))
                    { self.ShowRaiseMessage("优惠券限会员使用，请录入会员！"); }
                    string sql = "select depot_id from vip_user (nolock) where id = @vipuser_id;";
                    DbObject dbObject = tran.QueryItem(sql, new { vipuser_id = vipuser_id });
                    if (order.GetString("depot_id") != dbObject.GetString("depot_id"))
                    {
                        self.ShowRaiseMessage("优惠券仅限在会员归属店铺使用！");
                    }
                }
                // by_depot 1 limits the coupon to depots listed for its ticket_id; an empty lookup
                // means the current depot is not one of them.
                if (orderTick.GetInt32("by_depot") == 1)
                {
                    DbObject dept = dao.GetTickDepot(tran, orderTick.GetString("ticket_id"), self.Depot_Id);
                    if (dept.IsEmpty())
                    {
                        self.ShowRaiseMessage("优惠券不可以在当前店铺使用！");
                    }
                }
                //检查优惠券类型是否一致
                if (dao.ExistsOrderTickType(tran, new
                {
                    order_id = order_id,
                    d_type = orderTick.GetInt32("d_type")
                }))
                {
                    self.ShowRaiseMessage("不同类型的优惠券不允许同时使用！");
                }
                // A min_spsums of 0 or less means no threshold. min_spsums_type 1 compares xpsums,
                // otherwise spsums; e.g. a minimum of 200 against spsums 180 is refused. With
                // by_style 1 the same threshold also applies to the order lines covered by the
                // coupon's vip_ticket_id alone.
                if (orderTick.GetDecimal("min_spsums") > 0)
                {
                    decimal money = order.GetDecimal("spsums");
                    string money_name = "结算金额";
                    if (orderTick.GetInt32("min_spsums_type") == 1)
                    {
                        money = order.GetDecimal("xpsums");
                        money_name = "现价金额";
                    }
                    if (money < orderTick.GetDecimal("min_spsums"))
                    {
                        self.ShowRaiseMessage(string.Format("优惠券[{0}]满[{1}]可使用，当前{2}[{3}]，不可使用！",
                            ticket_code, orderTick.GetDecimal("min_spsums"), money_name, money));
                    }
                    if (orderTick.GetInt32("by_style") == 1)
                    {
                        DbObject sump = dao.getOrderSubTickSpSums(tran, order_id, orderTick.GetString("vip_ticket_id"));
                        decimal style_sums = sump.GetDecimal("spsums");
                        if (orderTick.GetInt32("min_spsums_type") == 1)
                        {
                            style_sums = sump.GetDecimal("xpsums");
                        }
                        if (style_sums < orderTick.GetDecimal("min_spsums"))
                        {
                            self.ShowRaiseMessage(string.Format("优惠券[{0}]指定款式不满足金额[{1}]，款式金额[{2}]，不可使用！",
                                ticket_code, orderTick.GetDecimal("min_spsums"), style_sums));
                        }
                    }
                }
                // Only the writes run in the transaction. DeleteOrderTicket clears the order's
                // coupon rows first, so after this the order holds just this coupon; the coupon
                // record is returned as JSON.
                tran.BeginTransaction();
                dao.DeleteOrderTicket(tran, order_id);
                dao.AddOrderTicket(tran, new
                {
                    id = self.NewId,
                    order_id = order_id,
                    ticket_id = orderTick.GetString("id"),
                    ticket_value = orderTick.GetValue("ticket_value"),
                    cr_date = self.GetDate,
                    cr_name = self.UserInfo.GetString("username")
                });
                tran.Commit();
                data.Data = JsonHelper.ModelToJson<DbObject>(orderTick);
            }
            return data;
        }

        /// <summary>
        /// 收银时移除券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.ticket.input.del", "收银时移除券")]
        public void DelTickInput()
        {
            // The delete is keyed by order_id alone and runs without a transaction, so every
            // coupon row on the order is removed.
            string order_id = self.Get("order_id").Value;
            string ticket_id = self.Get("ticket_id").Value;//优惠券识别码
            using (DbBase tran = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                dao.DeleteOrderTicket(tran, order_id);
            }
        }

        /// <summary>
        /// 收银时使用各种券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.ticket.check.input", "收银时使用各种券")]
        public CloudDataEntity CheckInputTicket()
        {
            // Adds up the ticket_value of every coupon row stored for the order. When there are
            // none, an empty result is returned.
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase tran = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                string order_id = self.Get("order_id").AsString;
                DbArray dbArray = dao.GetOrderTicket(tran, order_id);

                if (dbArray.Count == 0) { return data; }
                decimal yh = 0;//优惠金额
                int yh_type = 1;//优惠类型
                foreach (DbObject item in dbArray)
                {
                    if (item.GetInt32("dtype") == 3)
                    { yh_type = 3; }//包含折扣券
                    yh += item.GetDecimal("ticket_value");
                }
                // When any row has dtype 3, the whole total is scaled by the order's
                // settled-to-current ratio spsums / xpsums. The ratio is rounded to two places
                // with Math.Round's default round-half-to-even, so 0.845 becomes 0.84. With spsums
                // 80 and xpsums 100 the ratio is 0.80, so a total of 50 becomes 40. When xpsums is
                // 0, the total is returned unscaled.
                if (yh_type == 3)
                {//存在折扣券，整体折扣
                    DbObject o_sum = dao.GetOrderSubSums(tran, order_id);
                    if (o_sum.GetDecimal("xpsums") != 0)
                    {
                        decimal zkl = o_sum.GetDecimal("spsums") / o_sum.GetDecimal("xpsums");//重新计算折扣率
                        zkl = Math.Round(zkl * 100, 0) / 100;//两位小数
                        yh = yh * zkl;
                    }
                }
                DbObject tick_data = new DbObject();
                tick_data.Add("yh_sums", yh);
                tick_data.Add("yh_type", yh_type);
                data.Data = JsonHelper.ModelToJson<DbObject>(tick_data);
            }
            return data;
        }

        /// <summary>
        /// 录入款式时检查最低折扣
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.input.styledis.check", "录入款式时检查最低折扣")]
        public CloudDataEntity CheckInputStyleDiscount()
        {
            // Checks a discount entered for a style and color against depot rules. Failures are
            // reported through Success = false and MessageInfo, not thrown. A blank style_id
            // returns success without any check. Later checks overwrite MessageInfo, so when
            // several fail, the last failing check's message is returned.
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase tran = self.GetDbBase())
            {
                //检查店铺限制最低折扣20190120 
                DbObject Item = self.GetDbObject;
                string style_id = Item.GetString("style_id");
                string color_id = Item.GetString("color_id");
                decimal discount = Item.GetDecimal("discount");
                if (string.IsNullOrWhiteSpace(style_id)) { return data; }

                DAOrder dao = new DAOrder();
                decimal style_min_discount = dao.checkInputStyleMinDiscount(tran, new
                {
                    depot_id = self.Depot_Id,
                    style_id = style_id,
                    color_id = color_id,
                    discount = discount
                });
                //取店铺参数，设定最低折扣值
                DbObject depotParams = SystemParamsHelper.GetDepotParams(self.Depot_Id);
                // When depot parameter P1123 is on and the second DAO check flags the style and
                // color, the request is refused at once and the remaining checks are skipped.
                if (depotParams.GetBoolean("P1123"))
                {//没有设置最低折扣的不允许修改
                    if (dao.checkInputStyleMinDiscount2(tran, new
                    {
                        depot_id = self.Depot_Id,
                        style_id = style_id,
                        color_id = color_id,
                    }))
                    {
                        string retMessage1 = "【店铺参数】没有设置最低折扣的款式不允许修改！";
                        data.Success = false;
                        data.MessageInfo = retMessage1;
                        return data;
                    }
                }
                //判定是否小于最小折扣
                if (style_min_discount != -99)
                {
                    // Any result from checkInputStyleMinDiscount other than -99 is treated as a
                    // breach and shown to the user as the style's minimum.
                    string retMessage = string.Format(@"不允许此操作，店铺设置了当前款式的最低折扣【{0}】！", style_min_discount);
                    data.Success = false;
                    data.MessageInfo = retMessage;
                }

                #region 搭配价与3019参数的冲突

                DbObject dtpmin_discount = dao.checkdtpDiscount(tran, new
                {
                    depot_id = self.Depot_Id,
                    style_id = style_id,
                    color_id = color_id,
                    discount = discount
                });
                // A null P1120 skips this check, while a stored 0 still enters the branch and
                // never fails. With P1120 0.70 and discount 0.60, the request is refused.
                if (depotParams.GetString("P1120") != null)
                {//不为空,有可能存0
                    if (depotParams.GetDecimal("P1120") > discount)
                    {
                        string retMessage = "不允许超出店铺设置的最低折扣！";
                        data.Success = false;
                        data.MessageInfo = retMessage;
                    }
                }

                #endregion
            }
            return data;
        }


        /// <summary>
        /// 分页模糊查询款式信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.style.vague.page.get", "分页模糊查询款式信息")]
        public CloudDataEntity GetStyleVaguePage()
        {
            // Filters come from self.Params as a whole. The page size is fixed at 10, and
            // RecordCount holds the page count by ceiling division, e.g. 23 matching styles give
            // (23 + 9) / 10 = 3 pages. The caller's datetime is echoed back unchanged next to the
            // rows.
            CloudDataEntity data = new CloudDataEntity();
            string datetime = self.Get("datetime").Value;
            using (DbBase tran = self.GetDbBase())
            {
                DAOrder dao = new DAOrder();
                DbPageTable dbPageTable = new DbPageTable();
                dbPageTable.PageIndex = self.Get("pageindex").ToInt32();
                int pagesize = 10;
                dbPageTable.PageSize = 10;
                dbPageTable = dao.GetStyleVaguePage(tran, dbPageTable, self.Params);
                data.RecordCount = (dbPageTable.RecordCount + pagesize - 1) / pagesize;

                DbObject dbObject = new DbObject();
                dbObject.Add("Data", JsonHelper.ModelToJson<DbArray>(dbPageTable.Data));
                dbObject.Add("datetime", datetime);
                data.Data = JsonHelper.ModelToJson<DbObject>(dbObject);
            }
            return data;
        }
    }
}

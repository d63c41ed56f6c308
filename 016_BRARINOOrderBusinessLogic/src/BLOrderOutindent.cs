/*
 * Turns an existing retail sale into a return document by copying its header, style rows, item
 * rows, guide rows and payment rows under a new id. SearchVipUserPage and BackIndentOut first set
 * a per-sale lock key under a shared lock object. The return endpoints then follow one order:
 * period checks, checkWhole, third-party refunds, bill number, and finally one database
 * transaction for the inserts and recomputed totals. OffCashOutindent runs a shorter form of that
 * path without the lock key, and turns a failed check into an empty success. CheckOrder,
 * CheckOrderPart, checkWhole and checkPart validate a sale and insert no return rows. NewgetTicket
 * and OutVerifyDyTicket reissue tickets and settle verified tickets around a whole return.
 */
using System;
using System.Data;
using BRARINO.Order.DataAccess;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.enums;
using Cloud.NetPay.Entity;
using Cloud.Public.BusinessLogic.RabbitMQ;
using System.Threading;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.BusinessLogic;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// 销售单-退货
    /// </summary>
    [ApiAttr("销售订单-退货-业务")]
    public class BLOrderOutindent : BaseBusiness
    {
        /// <summary>
        /// Static, so every instance shares it. It makes the ExistsLockValue check and the
        /// LockValue write one step inside this process. It is held only for that check-and-set,
        /// not for the database work that follows.
        /// </summary>
        private static readonly object outindentLockSync = new object();

        /// <summary>
        /// 零售单-整单退货
        /// </summary>
        /// <returns>返回退货销售单号</returns>
        [ApiAttr("business.order.outindent.item.out", "整单退货")]
        public CloudDataEntity SearchVipUserPage()
        {
            var result = new CloudDataEntity();
            // 获取参数
            string id = self.Get("id").Value;
            self.CheckStringParams("销售单号", id, true, 301);
            // The requested return date drives the inventory and lock-date checks. It is also the
            // header date and the sure and check dates written by edit_status.
            DateTime outdate = self.Get("date").AsDateTime;
            // 线程操作
            var lockid = "retail_outindent" + id;
            // The key is built from the sale id, so a second whole return of the same sale finds
            // the key already present. Returns of different sales use different keys, but they
            // still take the same lock object briefly.
            lock (outindentLockSync)
            {
                if (RdsCheckHelper.ExistsLockValue(lockid))
                {
                    RdsCheckHelper.ShowError();
                }
                // Written with an empty value right after the check and still inside the lock, so
                // the next caller for this sale sees the key.
                RdsCheckHelper.LockValue(lockid, "");
            }
            using (var db = self.GetDbBase())
            {
                // 公共参数
                DAOrderOutindent da = new DAOrderOutindent();
                // newid is the return header id. It is passed to GetID, written as code on every
                // child row, sent as zhx_retid and as the MIS refund id, and used as the reference
                // for the points adjustments and for RetailSure.
                var newid = self.NewId;
                // 检查是否帐套关闭
                var dsp = new Cloud.DataService.BusinessLogic.DSFormPublic();
                // Both checks use the requested return date and the current user's Depot_Id, not
                // the sale's date or store. Either one blocks a return dated into a period already
                // counted by an inventory or locked for the store.
                if (dsp.CheckInventory(db, self.Depot_Id, outdate))
                {
                    self.ShowRaiseMessage("【系统控制】销售日期之后有盘点单登帐，不允许此操作！");
                }
                // 检查是否帐套关闭
                if (dsp.CheckdepotLockDate(db, self.Depot_Id, outdate))
                {
                    self.ShowRaiseMessage("【系统控制】店铺已锁帐到销售日期之后，不允许此操作！");
                }
                // 检查
                checkWhole(db, id);
                // 获取销售单
                var obj_order = da.OrderSingleOutIndent(db, id);

                //退货返还条件
                if (db.ExistsSql("SELECT TOP 1 1 FROM dy_ticket_verify AS a WHERE a.code = @code", new { code = id }))
                {
                    // Reads the window in minutes from P1091009, or uses 60 when the parameter is
                    // empty. For example, empty gives 60 and a stored 30 gives 30.
                    int chktime = string.IsNullOrEmpty(self.SystemParams.GetString("P1091009")) ? 60 : self.SystemParams.GetInt32("P1091009");
                    // The SQL DATEADD shifts sure_date by the window. With sure_date 10:00 and
                    // chktime 60, date is 11:00, and OutVerifyDyTicket compares that with the
                    // current time to choose between cancel and after-sale.
                    DbObject verify_order = db.QueryItem("SELECT a.id,a.code,a.depot_id,DATEADD(minute,@chktime, a.sure_date) AS date FROM u_retail AS a WHERE a.id = @id", new { chktime, id });
                    // Runs before the refunds and before BeginTransaction, so the transaction
                    // opened later does not cover it.
                    OutVerifyDyTicket(id, self.UserId, self.UserName, verify_order);
                }

                //处理环迅支付
                if (!string.IsNullOrEmpty(obj_order.GetString("pay_hx_number")))
                {
                    // Reached only for sales whose pay_hx_number is non-empty. The original
                    // payment record is looked up by the sale id.
                    var outorderhx = new BRARINO.WeiXin.DataAccess.DARetail().Get_hx_micropay(db, id);
                    // A null or empty record cannot be skipped: the else branch raises a message
                    // instead of letting the return go on without this refund.
                    if (outorderhx != null && outorderhx.Count > 0)
                    {
                        DbObject paramhx = new DbObject();
                        // zhx_retid ties the refund to the return header. zhx_ret_sjid reads
                        // self.NewId again for the refund request itself, and zhx_old_sjid carries
                        // the original outOrderNo.
                        paramhx.Set("zhx_retid", newid);
                        paramhx.Set("zhx_ret_sjid", self.NewId);
                        paramhx.Set("code", id);
                        paramhx.Set("zhx_old_sjid", outorderhx.GetString("outOrderNo"));
                        // pay_sums takes RtransAmount from the original payment record as a
                        // string, and refundReason joins that record's code with a fixed suffix.
                        paramhx.Set("pay_sums", outorderhx.GetString("RtransAmount"));
                        paramhx.Set("depot_id", self.Depot_Id);
                        paramhx.Set("refundReason", outorderhx.GetString("code") + "整单退货");
                        // Compares fractional days between self.GetDate and the original
                        // sure_date. A gap of 91 days gives a TotalDays above 90 and adds
                        // oriTradeDate; a gap of 90 days or less leaves it out.
                        if ((self.GetDate - outorderhx.GetDateTime("sure_date")).TotalDays > 90)
                        {
                            paramhx.Set("oriTradeDate", outorderhx.GetString("sure_date"));
                        }

                        BLRetailHxPay blhx = new BLRetailHxPay();
                        // Gets both the business connection and the log connection. No transaction
                        // is open yet, so a refund that succeeds here is not rolled back if a
                        // later insert fails.
                        var hx_res = blhx.UnitedtradeRefund(db, self.GetDbLog(), paramhx);

                        // The gateway's MessageInfo is appended to the raised text, so the cause
                        // reaches the caller.
                        if (!hx_res.Success)
                        {
                            Self.ShowRaiseMessage("环迅支付退款失败," + hx_res.MessageInfo);
                        }
                    }
                    else
                    {
                        Self.ShowRaiseMessage("环迅支付退款失败,未能获取原始单据,请核查!");
                    }
                }

                //退款
                var dblog = da.queryLog(db, id);
                // A null log skips this whole refund block, and the return continues on local data
                // only.
                if (dblog != null)
                {
                    bool paystate = false;
                    // d_type "0" takes the card path, whose provider is chosen by P1001060. Any
                    // other value takes the scan path through RefundPushPosMacPay.
                    if (dblog.GetString("d_type") == "0")
                    {
                        //刷卡
                        var payq = self.SystemParams.GetString("P1001060");
                        // An empty P1001060 behaves like 求新支付. A value that matches neither branch
                        // leaves paystate false, so the return stops below with 第三方退款失败.
                        if (string.IsNullOrEmpty(payq) || payq.Equals("求新支付"))
                        {
                            // GetPayKey throws when no key row is found, which stops the return
                            // before any refund request is sent.
                            DbObject dbkye = GetPayKey(db);
                            PayApiRequest payapi = new PayApiRequest(self.Params);
                            // The amount is rounded to two decimals. The lfkey, scrkey and both
                            // order ids come from the payment log row itself.
                            paystate = payapi.RefundBarCodePay(dblog.GetString("order_id"), dblog.GetString("orderid"), dblog.GetString("lfkey"), dblog.GetString("scrkey"), "退款", Math.Round(dblog.GetDecimal("paymoney"), 2), self);
                        }
                        else if (payq.Equals("MIS工行"))
                        {
                            //用MIS工行退款
                            Cloud.NetPay.Entity.MISPayApiRequest mispay = new Cloud.NetPay.Entity.MISPayApiRequest(self.Params);
                            // m_paytype 6 counts as success without calling the gateway, and 5
                            // calls the MIS refund. Any other value leaves paystate false, and the
                            // return fails below.
                            if (dblog.GetInt32("m_paytype") == 6)
                            {
                                paystate = true;
                            }
                            else if (dblog.GetInt32("m_paytype") == 5)
                            {
                                // The merchant id and serial come from system parameters, while
                                // the key pair comes from application configuration.
                                string refundMchntId = self.SystemParams.GetString("P1001061");
                                string refundMchntSerial = self.SystemParams.GetString("P1001062");
                                string my_privatekey = ConfigHelper.GetValue("MIS_PRIVATE_KEY");
                                string coopers_publickey = ConfigHelper.GetValue("MIS_PUBLIC_KEY");
                                // The MIS call takes the rounded amount multiplied by 100. For
                                // example, 12.346 rounds to 12.35 and is sent as 1235.00.
                                paystate = mispay.RefundBarCodePay(newid, refundMchntId, refundMchntSerial, self.NewId, my_privatekey, coopers_publickey, dblog.GetString("orderid"), "退款", Math.Round(dblog.GetDecimal("paymoney"), 2) * 100, self);
                            }
                        }
                    }
                    else
                    {
                        //扫码
                        DbObject dbkye = GetPayKey(db);
                        // The scan refund signs with the apikey and signkey from GetPayKey. The
                        // service, source and nonceStr values are passed exactly as written here.
                        string apikey = dbkye.GetString("apikey");
                        string signkey = dbkye.GetString("signkey");
                        string service = "pos.card.refund";
                        string nonceStr = "123456";
                        string source = "sunmi.order";
                        PayApiRequest payapi = new PayApiRequest(self.Params);
                        var rsp04 = payapi.RefundPushPosMacPay(dblog.GetString("order_id"), apikey, signkey, service, source, nonceStr, Math.Round(dblog.GetDecimal("paymoney"), 2), self);
                        // Success is read from the boolean states field of the response.
                        paystate = rsp04.GetBoolean("states");
                    }

                    // Thrown before the bill number is taken and before the transaction opens, so
                    // no return rows are written when the refund fails.
                    if (!paystate)
                    {
                        throw new Exception("第三方退款失败");
                    }
                }
                DASystemFormBill dasb = new DASystemFormBill();
                // The bill number is allocated for the retail cashier form type, keyed by user and
                // newid, before BeginTransaction.
                var code = dasb.GetID(db, EnumFormType.零售收银管理, self.UserId, newid);
                // 开启事务
                db.BeginTransaction();
                // 获取退货店铺
                var depot_id = self.Depot_Id;
                // 如果是总部，获取原来销售的店铺
                if (self.UserType == EnumUserType.总部)
                {
                    // Headquarters users book the return to the sale's own store. Every other user
                    // type keeps self.Depot_Id.
                    depot_id = obj_order.GetString("depot_id");
                }
                
                var comment = self.Get("comment").Value;

                // 插入退货主表
                var outcode = obj_order.GetString("bill");
                // When is_auto is "1", the header's bill takes the sale's code instead of its bill
                // value.
                if (self.Get("is_auto").Value == "1")
                {
                    outcode = obj_order.GetString("code");
                }
                // The header is inserted unconfirmed (sure 0, d_check 0) and confirmed later by
                // edit_status, once children and totals exist. refuse_id and refuse_bill link it
                // back to the sale. Money fields are copied as read; only pay_hx_sums is negated,
                // so 50 becomes -50.
                var data = new
                {
                    id = newid,
                    pid = 0,
                    code,
                    bill = outcode,
                    selltype = obj_order.GetValue("selltype"),
                    d_type = enum_u_retail_d_type.按原单退货,
                    depot_id,
                    vipuser_id = obj_order.GetString("vipuser_id"),
                    viptype_id = obj_order.GetValue("viptype_id"),
                    date = outdate,
                    znums = obj_order.GetValue("znums"),
                    spsums = obj_order.GetValue("spsums"),
                    xpsums = obj_order.GetValue("xpsums"),
                    jcsums = obj_order.GetValue("jcsums"),
                    jpsums = obj_order.GetValue("jpsums"),
                    ssums = obj_order.GetValue("ssums"),
                    cxsums = obj_order.GetValue("cxsums"),
                    xjprice = obj_order.GetValue("xjprice"),
                    zlsums = obj_order.GetValue("zlsums"),
                    xssums = obj_order.GetValue("xssums"),
                    fcalcsums = obj_order.GetValue("fcalcsums"),
                    vip_balance = obj_order.GetValue("vip_balance"),
                    vip_waysums = obj_order.GetValue("vip_waysums"),
                    set_date = self.GetDate,
                    retail_class = obj_order.GetValue("retail_class"),
                    retail_weather = obj_order.GetValue("retail_weather"),
                    retail_temperature = obj_order.GetValue("retail_temperature"),
                    retail_receipt = obj_order.GetValue("retail_receipt"),
                    retail_card = obj_order.GetValue("retail_card"),
                    refuse_id = id,
                    refuse_bill = obj_order.GetString("code"),
                    comment = comment,
                    sure = 0,
                    d_check = 0,
                    dk_use = obj_order.GetBoolean("dk_use"),
                    dk_centum = obj_order.GetDecimal("dk_centum"),
                    set_date2 = self.GetDate,
                    set_text = self.UserName,
                    set_id = self.UserId,
                    synct = 1,
                    synctype = 0,
                    by_emp_set = obj_order.GetValue("by_emp_set"),
                    nocentum = obj_order.GetValue("nocentum"), //不参与积分
                    pay_hx_number = obj_order.GetString("pay_hx_number"),
                    pay_hx_sums = -1 * obj_order.GetDecimal("pay_hx_sums") //退款
                };
                da.Add(db, data);

                // 记录最终退货明细的ID
                DbObject retrunstyleid = new DbObject();
                // 插入退货款色明细
                DbArray items = da.OrderSingleOutIndentStyle(db, id);
                // Each original style row gets a new id. retrunstyleid maps the original style row
                // id to that new id, so the item loop can point each item at its new parent. This
                // loop must run before the item loop.
                foreach (DbObject item in items)
                {
                    // 取得退货款色ID
                    var returnstyleId = self.NewId;
                    // 设置退货款色ID
                    retrunstyleid.Set(item.GetString("id"), returnstyleId);
                    // 插入退货款色
                    var datastyle = new
                    {
                        id = returnstyleId,
                        code = newid,
                        isout = -2,
                        boxid = item.GetValue("boxid"),
                        style_id = item.GetValue("style_id"),
                        nums = (-1 * item.GetInt32("nums")),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    // Style quantities are negated, so 3 sold becomes -3, and isout on a style row
                    // is always -2.
                    da.AddStyle(db, datastyle);
                }
                // 插入退货明细
                DbArray data2 = da.OrderSingleOutIndentSub(db, id);
                foreach (DbObject dr in data2)
                {
                    // isout on an item row holds the new style row id, found in the map by the
                    // item's style_code. nums is written as OrderSingleOutIndentSub returns it,
                    // and by_calc is always true.
                    var datasub = new
                    {
                        id = self.NewId,
                        code = newid,
                        isout = retrunstyleid.GetString(dr.GetString("style_code")),
                        clothing_id = dr.GetValue("clothing_id"),
                        nums = dr.GetValue("nums"),
                        j_cost = dr.GetValue("j_cost"), // 成本价
                        j_price = dr.GetValue("j_price"), // 吊牌价
                        x_price = dr.GetValue("x_price"), // 现价
                        discount = dr.GetValue("discount"), // 折扣
                        s_price = dr.GetValue("s_price"), // 销售价
                        fcalcprice = dr.GetValue("fcalcprice"),
                        fssums = dr.GetValue("fssums"),
                        fcalcsums = dr.GetValue("fcalcsums"),
                        by_calc = true,
                        vipcentum = dr.GetValue("vipcentum"),
                        vipdiscount = dr.GetValue("vipdiscount"),
                        comment = dr.GetValue("comment"),
                        vips_price = dr.GetValue("vips_price"),
                        emp_id = dr.GetValue("emp_id"),
                        sc_discount = dr.GetValue("sc_discount"), //补差折扣
                        sc_price = dr.GetValue("sc_price"), //补差价
                        sc_sums = dr.GetValue("sc_sums"),
                        acc_price = dr.GetValue("acc_price"),
                        acc_sums = dr.GetValue("acc_sums"),
                        set_date = self.GetDate,
                        set_text = self.UserName,
                        t_dis = dr.GetValue("t_dis"),
                        t_price = dr.GetValue("t_price"),
                        t_sums = dr.GetValue("t_sums"),
                        centum_yh = dr.GetValue("centum_yh"),
                        ticket_yh = dr.GetValue("ticket_yh"),
                        dk_centum = dr.GetValue("dk_centum"),
                        st_selltype = dr.GetValue("st_selltype"),
                        //加盟数据
                        fac_dis = dr.GetDecimal("fac_dis"),
                        fac_price = dr.GetDecimal("fac_price"),
                        fac_spsums = dr.GetDecimal("fac_spsums"),
                        fac_calcsums = dr.GetDecimal("fac_calcsums"),
                        mallactmgr_id = dr.GetValue("mallactmgr_id")
                    };
                    da.AddSub(db, datasub);
                }
                // 插入退货导购
                DbArray data3 = da.OrderSingleOutIndentEmp(db, id);
                // Guide rows are copied one for one under the return id, with their emp_id, sums
                // and comment.
                foreach (DbObject dr in data3)
                {
                    var dataemp = new
                    {
                        id = self.NewId,
                        code = newid,
                        emp_id = dr.GetValue("emp_id"),
                        sums = dr.GetValue("sums"),
                        comment = dr.GetValue("comment"),
                        set_date = self.GetDate,
                        set_text = self.UserName
                    };
                    da.AddEmp(db, dataemp);
                }
                // 付款方式
                DbArray data4 = da.OrderSingleOutIndentSkfs(db, id);
                // Payment lines are copied one for one under the return id, keeping skfs_id, sums
                // and the byfcalc, byfacc and bycard flags.
                foreach (DbObject dr in data4)
                {
                    var dataskfs = new
                    {
                        id = self.NewId,
                        code = newid,
                        skfs_id = dr.GetValue("skfs_id"),
                        sums = dr.GetValue("sums"),
                        comment = dr.GetValue("comment"),
                        byfcalc = dr.GetValue("byfcalc"),
                        byfacc = dr.GetValue("byfacc"),
                        bycard = dr.GetValue("bycard"),
                        set_date = self.GetDate,
                        set_text = self.UserName
                    };
                    da.AddSkfs(db, dataskfs);
                }
                // 更新单据剩余数量合计
                var retail = da.GetRetailSummany(db, data.id);
                // The totals are read back from the rows just inserted for the return and written
                // over the values copied onto the header. This makes znums and the sums match the
                // children.
                var retailsummanyvalue = new
                {
                    znums = retail.GetValue("znums"),
                    spsums = retail.GetValue("spsums"),
                    jcsums = retail.GetValue("jcsums"),
                    xpsums = retail.GetValue("xpsums"),
                    jpsums = retail.GetValue("jpsums")
                };
                da.UpdateSummany(db, retailsummanyvalue, data.id);
                // 更新销售退货单登帐
                var ds = new
                {
                    sure = 2,
                    d_check = 1,
                    sure_id = self.UserId,
                    sure_text = self.UserName,
                    sure_date = outdate,
                    check = 1,
                    check_id = self.UserId,
                    check_text = self.UserName,
                    check_date = outdate,
                    set_date = self.GetDate,
                    set_text = self.UserName,
                    synct = 1
                };
                // Confirms and checks the return in one update keyed by its id. Both dates are set
                // to the requested return date, so ChkSureRetail below sees a confirmed header.
                da.edit_status(db, ds, new { code = data.id });

                // 销售单据审核
                var bl_auditRules = new BLFormSureDomain(self.Params, db);
                // Passing db to the constructor lets the sales-return audit rules run inside the
                // open transaction.
                bl_auditRules.ChkSureRetail(EnumFormSureType.销售退货, data.id, outdate);

                //更新积分抵扣信息
                if (obj_order.GetBoolean("dk_use") && obj_order.GetDecimal("dk_centum") != 0)
                {
                    // Runs only when the sale used points (dk_use) with a nonzero dk_centum.
                    // SetCentum receives the negative amount: 200 points used gives an adjustment
                    // of -200, referenced by newid.
                    var package_vipuser = new DSVipUser(self.Params);
                    package_vipuser.SetCentum(db, data.vipuser_id, -1 * obj_order.GetDecimal("dk_centum"), "积分抵扣", "积分抵扣", newid);
                }

                //如果是积分换购单，则做退货扣除操作
                if (db.ExistsSql("SELECT TOP 1 1\r\nFROM dbo.vip_jfchange AS a \r\nINNER JOIN dbo.u_retail AS b ON a.cz_id = b.id\r\nWHERE a.set_text = '积分换购' AND b.id = @id",new {id = id}))
                {
                    // Sums centum over every exchange sub row linked to the sale through
                    // vip_jfchange.cz_id where set_text is 积分换购. The member adjustment below is
                    // the negative of that sum.
                    var centum =db.QueryItem("SELECT SUM(c.centum) AS centum\r\nFROM dbo.vip_jfchange AS a \r\nINNER JOIN dbo.u_retail AS b ON a.cz_id = b.id\r\nINNER JOIN dbo.vip_jfchangesub AS c ON a.id = c.code\r\nWHERE a.set_text = '积分换购' AND b.id = @id", new { id = id});
                    var package_vipuser = new DSVipUser(self.Params);
                    package_vipuser.SetCentum(db, data.vipuser_id, -1 * centum.GetDecimal("centum"), "积分换购", "积分换购", newid);
                }

                // 会员的交易信息更新
                var blvipac = new BLVipAccountDomain(self.Params);
                // Member trade figures are updated from the return id after confirmation and
                // inside the same transaction.
                blvipac.RetailSure(db, newid);
                // 取得单据的促销明细
                var isgivenums = false;
                DbArray datapro = da.GetRetailPromote(db, id);
                if (datapro.Count > 0)
                {
                    isgivenums = true;
                }
                // 插入退货促销单
                foreach (DbObject dr in datapro)
                {
                    // Promotion rows are copied under the return id with cxsums, givenums,
                    // ticket_id, centum, balance, selltype and m_sums as read.
                    var dataskfs = new
                    {
                        id = self.NewId,
                        code = data.id,
                        salespro_id = dr.GetValue("salespro_id"),
                        salesact_id = dr.GetValue("salesact_id"),
                        cxsums = dr.GetValue("cxsums"),
                        givenums = dr.GetValue("givenums"),
                        ticket_id = dr.GetValue("ticket_id"),
                        centum = dr.GetValue("centum"),
                        balance = dr.GetValue("balance"),
                        selltype = dr.GetValue("selltype"),
                        m_sums = dr.GetValue("m_sums")
                    };
                    da.AddRetailPromote(db, dataskfs);
                }
                // 插入退货促销明细
                DbArray datasubpro = da.GetRetailPromoteSub(db, id);
                foreach (DbObject dr in datasubpro)
                {
                    // Promotion item rows keep their clothing, quantities, prices and cxdis,
                    // cxs_price and cxsums values.
                    var datasub = new
                    {
                        id = self.NewId,
                        code = data.id,
                        salesact_id = dr.GetValue("salesact_id"),
                        clothing_id = dr.GetValue("clothing_id"),
                        nums = dr.GetValue("nums"),
                        x_price = dr.GetValue("x_price"),
                        discount = dr.GetValue("discount"),
                        s_price = dr.GetValue("s_price"),
                        spsums = dr.GetValue("spsums"),
                        /* 返利 */
                        cxdis = dr.GetValue("cxdis"),
                        cxs_price = dr.GetValue("cxs_price"),
                        cxsums = dr.GetValue("cxsums"),
                        boxid = dr.GetValue("boxid")
                    };
                    da.AddRetailPromoteSub(db, datasub);
                }
                // 插入退货促销返利明细
                DbArray datajs = da.GetRetailPromotePro(db, id);
                decimal _totalcharge = 0;
                foreach (DbObject dr in datajs)
                {
                    // Promotion rebate rows keep salespro_id, the totals, sc_scale and pricetype.
                    var datajsvalue = new
                    {
                        id = self.NewId,
                        code = data.id,
                        salespro_id = dr.GetValue("salespro_id"),
                        znums = dr.GetValue("znums"),
                        spsums = dr.GetValue("spsums"),
                        cxsums = dr.GetValue("cxsums"),
                        yhsums = dr.GetValue("yhsums"),
                        sc_scale = dr.GetValue("sc_scale"),
                        pricetype = dr.GetValue("pricetype")

                    };
                    da.AddRetailPromotePro(db, datajsvalue);
                }
                // UpdateIsBirthDay works on the sale id. InsertTmid and addRetailDJSkfsback take
                // the sale id together with the return id or the return code. All three run in the
                // same transaction.
                da.UpdateIsBirthDay(db, id);

                // 赠券使用明细
                da.InsertTmid(db, data.id, id);
                //订金付款处理
                da.addRetailDJSkfsback(db, data.code, id); 
                // Everything from the header insert up to this point commits together.
                // NewgetTicket, the cost thread and the centum post run after the commit, so a
                // failure in them does not undo the return.
                db.Commit();

                //积分换购归还积分
                NewgetTicket(db, id);
                // 开启线程
                Thread thread = new Thread(() =>
                {
                    // The thread is started and never joined, so the response can return while
                    // costs are still being updated. Any exception inside is caught and dropped.
                    try
                    {
                        // 更新退货成本
                        using (var threadDb = self.GetDbBase())
                        if (self.SystemParams.GetBoolean("P1022011"))
                        {
                            // The body of the using statement is the P1022011 check, so the
                            // thread's own connection is opened and disposed even when cost
                            // updating is off. The rows read are the return's items, found by
                            // data.id.
                            DbArray retaildata = da.GetRetailSub(threadDb, data.id);
                            foreach (DbObject dr in retaildata)
                            {
                                DbObject costxs = da.QueryXs(threadDb, dr.GetString("style_id"));
                                // A style with no costxs row keeps "0", which makes the computed
                                // price 0.
                                string xs = "0";
                                if (costxs.Count > 0)
                                {
                                    xs = costxs.GetString("costxs");
                                }
                                // For example, j_cost 120 and costxs 0.5 give 60. decimal.Parse
                                // throws on an empty or non-numeric value, and the catch then ends
                                // the loop for every remaining row.
                                decimal s_price = decimal.Parse(dr.GetString("j_cost")) * decimal.Parse(xs); //成本*折扣
                                // The price lookup uses the current user's Depot_Id with the style
                                // and color. An item with no match keeps its copied prices.
                                DbObject drtemp = da.getStylecolorTjPricejg(threadDb, self.Depot_Id, dr.GetString("style_id"), dr.GetString("color_id"));
                                if (drtemp.Count > 0)
                                {
                                    decimal j_cost = drtemp.GetDecimal("s_price");
                                    // For each return item row with this clothing_id, the computed
                                    // product goes into j_price and the looked-up s_price goes
                                    // into s_price.
                                    da.EditRetailSub(threadDb, new
                                    {
                                        j_price = s_price, //折前价
                                        s_price = j_cost //成本
                                    }, new { code = data.id, clothing_id = dr.GetString("clothing_id") });
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
                thread.Start();
                
                // When P1070001 is on, the return id is posted to the centum adjust service, after
                // the commit and outside the transaction.
                if (self.SystemParams.GetBoolean("P1070001"))  //跨境发积分退积分
                {
                    PostHelper ph2 = new PostHelper();
                    ph2.AddItem("retail_id", newid);
                    CloudDataEntity restu2 = ph2.Invoke(self, "vipretail.centum.weimob_crm.adjust", false);
                }
                // Data carries the return header id and MessageInfo its bill number from GetID.
                result.Data = data.id;
                result.MessageInfo = data.code;
            }

            return result;
        }
        //查询bhf700的账号 私钥
        private DbObject GetPayKey(DbBase db)
        {
            DAOrderNetPay da = new DAOrderNetPay();
            DbObject dbk = da.GetPayKey(db, self.Params);
            // A non-empty key row is returned as it is. An empty row throws, and both refund paths
            // use that to stop before reaching the gateway.
            if (dbk.Count > 0)
            {
                return dbk;
            }
            else
            {
                throw new Exception("lfKey或scrKey为空！");
            }
        }

        /// <summary>
        /// 零售单-整单退货检查
        /// </summary>
        /// <returns>返回退货销售单单据ID</returns>
        [ApiAttr("business.order.outindent.item.chk", "整单退货检查")]
        public CloudDataEntity CheckOrder()
        {
            var data = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                
                // 获取参数
                string id = self.Get("code").Value;
                // dtype picks the checks: 1 runs the day limit and checkWhole, 0 runs the day
                // limit and checkPart, and any other value runs only the existence and type
                // checks.
                int dtype = self.Get("dtype").AsInt32;
                self.CheckStringParams("销售单号", id, true, 301);
                // 公共参数
                DAOrderOutindent da = new DAOrderOutindent();
                // 获取销售单
                var dt = da.getOrder(db, id);
                // An empty result means no sale matches the given code, and a ResultException ends
                // the request.
                if (dt.Count == 0)
                {
                    
                        throw new ResultException("【系统提示】销售单不存在！");
                    
                    
                }
                // Later checks and the result use the sale id from the database, not the code that
                // was passed in.
                var returncode = dt.GetString("id");
                var d_type = dt.GetInt32("d_type");
                var byStutas = false;
                // The listed d_type values set byStutas. The flag is enforced only when P1009093
                // is on; with it off, every type passes.
                switch (d_type)
                {
                    case 0: byStutas = true; break;
                    case 2: byStutas = true; break;
                    case 3: byStutas = true; break;
                    case 7: byStutas = true; break;
                    case 8: byStutas = true; break;
                    case 9: byStutas = true; break;
                    case 12: byStutas = true; break;
                    case 13: byStutas = true; break;
                    case 14: byStutas = true; break;
                    case 16: byStutas = true; break;
                }
                // The message includes the numeric d_type, so the rejected type can be seen in the
                // reply.
                if (self.SystemParams.GetBoolean("P1009093"))
                {
                    if (!byStutas)
                    {
                        self.ShowRaiseMessage(string.Format("系统控制，类型 [{0}] 的销售单不允许此操作！", d_type));
                    }
                }   
                if (dtype == 1)
                {
                    DbObject dr = SystemParamsHelper.GetDepotParams(self.Depot_Id);
                    int outCount = da.checkDay(db, new { id = returncode });
                    // P1020 comes from the store's depot params, and 0 or less turns the limit
                    // off. With P1020 at 7, a checkDay count of 7 or more is refused and 6 passes.
                    if (outCount >= dr.GetInt32("P1020") && dr.GetInt32("P1020") > 0)
                    {
                        self.ShowRaiseMessage(string.Format("不允许此操作，店铺设置了超出【{0}】天不允许退货！", dr.GetInt32("P1020")));
                    }
                    checkWhole(db, returncode);
                }
                if (dtype == 0)
                {
                    DbObject dr = SystemParamsHelper.GetDepotParams(self.Depot_Id);
                    int outCount = da.checkDay(db, new { id = returncode });
                    if (outCount >= dr.GetInt32("P1020") && dr.GetInt32("P1020") > 0)
                    {
                        self.ShowRaiseMessage(string.Format("不允许此操作，店铺设置了超出【{0}】天不允许退货！", dr.GetInt32("P1020")));
                    }
                    checkPart(db, returncode);
                }
                // Returns the sale's database id for the following return call.
                data.Data = returncode;
            }
            return data;
        }

        /// <summary>
        /// 零售单-部分退货检查
        /// </summary>
        /// <returns>返回退货销售单单据ID</returns>
        [ApiAttr("business.order.outindentpart.item.chk", "部分退货检查")]
        public CloudDataEntity CheckOrderPart()
        {
            var data = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // 获取参数
                string id = self.Get("id").Value;
                // Each body row gives clothing_id and nums, and both are passed to the temp table
                // as strings.
                DbArray dt = self.GetDbArray;
                // 公共参数
                DAOrderOutindent da = new DAOrderOutindent();
                var temptable = self.GetTempTable;
                // The temp table is created before any row is added. Every later check reads the
                // requested quantities from it.
                da.InsertTemp(db, temptable);
                foreach (DbObject drsub in dt)
                {
                    da.AddRetailSubTemp(db, temptable, new
                    {
                        clothing_id = drsub.GetString("clothing_id"),
                        nums = drsub.GetString("nums")
                    });
                }
                //检查部分退货数量
                da.CheckRetailPartNums(db, temptable, id, self.SystemParams.GetBoolean("P1009065"));
                //检查不满足捆绑的子件
                if (self.SystemParams.GetBoolean("P1001108"))
                {
                    //检查不满足捆绑的子件
                    DbObject outstock_sub = da.CheckOutStockSub(db, id, temptable);
                    // The bundle ratio check runs only when a bundle sub-item row comes back, and
                    // it uses that row's id.
                    if (!outstock_sub.IsEmpty())
                    {
                        //检查捆绑子件是否超过比例
                        da.CheckOutStockSubEnough(db, outstock_sub.GetString("id"), temptable);
                    }
                }
            }
            // Always returns an empty entity. Any rejection comes from the DA calls above.
            return data;
        }

        /// <summary>
        /// 整单退货的检查
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="id">零售单号</param>
        private void checkWhole(DbBase db, string id)
        {
            DAOrderOutindent da = new DAOrderOutindent();
            // Used by both whole-return endpoints and by CheckOrder with dtype 1. The DA checks
            // run in this fixed order before the optional ones below.
            da.checkRetailStates(db, id); //检查单据是否通过
            da.checkRetailWhole(db, id); //检查是否有整单退货的情况
            da.checkRetailChange(db, id); //检查是否有换货的情况
            da.checkRetailPart(db, id); //检查是否有部分退货的情况
            da.checkIsRetailWhole(db, id); //检查单据是否为已整单退货
            da.checkIsChange(db, id); //检查单据是否已换货
            // With P1009065 on, checkIsRetailPart is skipped, so a sale that already has a partial
            // return can still go through this check set.
            if (!self.SystemParams.GetBoolean("P1009065"))
            {
                da.checkIsRetailPart(db, id); //检查单据是否为已部分退货
            }
            da.checkWaysumsIsEnough(db, id); //检查充值账户是否足够
            da.checkGiftTickets(db, id); //检查活动赠券是否已使用
            // Only store users with P1009050 on are tied to the sale's store.
            if (self.SystemParams.GetBoolean("P1009050") && self.UserType == EnumUserType.店铺)
            {
                da.checkDptOut(db, id, self.Depot_Id); //检查退货店铺是否和销售单一致
            }

            // The stock-order check runs only for store users, only when P1001157 and the store's
            // P1126 are both on. It is skipped when the request's is_auto is "1".
            if (self.UserType == EnumUserType.店铺 && self.SystemParams.GetBoolean("P1001157"))
            {
                DbObject dr = SystemParamsHelper.GetDepotParams(self.Depot_Id);
                if (dr.GetBoolean("P1126"))
                {
                    if ("1" != self.Params.Get("is_auto").Value)
                    {
                        da.checkOutStockOrder(db, id, self.Depot_Id);
                    }
                }
            }

        }
        /// <summary>
        /// Called after the commit on the same connection, outside the return's transaction. For
        /// each ticket row of the sale it inserts a new available ticket for the member: electronic
        /// tickets always, and other tickets only when P1009044 is on.
        /// </summary>
        public  void NewgetTicket(DbBase db,string id)
        {
            DAOrderOutindent da = new DAOrderOutindent();
            DataTable dt = da.GetTicket(db,id);
            // With no rows nothing is inserted; the loop below handles every other case.
            if (dt.Rows.Count == 0) 
            {
            }
            else
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Looked up by member and ticket code. The non-electronic branches take the
                    // ticket id, type and, for other channels, value and dates from this object.
                    DbObject TicketInfo = da.getTicketInfoById(db, dt.Rows[i]["vipuser_id"].ToString(), dt.Rows[i]["code"].ToString());
                    // ec_next "1" reissues with usetype, value and dates from the ticket row, then
                    // queues a base ticket message keyed by the member id.
                    if (dt.Rows[i]["ec_next"].ToString().Equals("1")) //判断为电子券
                    {
                        // code is "XJ" plus one read of self.NewId, and z_no reads self.NewId
                        // separately.
                        da.insertTicketSub(db, new { id = self.NewId, z_state = EnumTicketStates.可用, z_ticketid = TicketInfo.GetString("id"), code = "XJ" + self.NewId, z_no = self.NewId, z_tickettype_id = TicketInfo.GetString("ticktype_id")
                            , z_usetype = System.Convert.ToInt32(dt.Rows[i]["usetype"].ToString()), z_sums = System.Convert.ToDecimal(dt.Rows[i]["value"].ToString()), z_begdate = System.Convert.ToDateTime(dt.Rows[i]["begdate"].ToString()), z_enddate = System.Convert.ToDateTime(dt.Rows[i]["enddate"].ToString())
                            , by_sale = 0 //售出状态无
                            , m_id = dt.Rows[i]["vipuser_id"].ToString() //m_id 会员
                            , set_date = DateTime.Now, set_id = self.UserId, set_date2 = DateTime.Now });
                        // The params are copied through a JSON round trip, so the message gets its
                        // own CloudParamEntity.
                        ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(self.Params)), EnumProducterType.发送基础券信息, dt.Rows[i]["vipuser_id"].ToString(), null, "id");
                    }
                    else
                    {
                        if (self.SystemParams.GetBoolean("P1009044"))
                        {
                            // The type code must start with YZ and the type name with 有赞. A row
                            // that fails either test goes to the other-channel branch.
                            if (dt.Rows[i]["ticktype_code"].ToString().StartsWith("YZ") && dt.Rows[i]["ticktype_name"].ToString().StartsWith("有赞")) //判断已有赞的token券码开头的券
                            {
                                DateTime dtDataEnd = System.Convert.ToDateTime(dt.Rows[i]["end_datetime"].ToString());
                                // Reissued only while end_datetime is still later than now. An
                                // expired one is skipped without a replacement.
                                if (DateTime.Compare(DateTime.Now, dtDataEnd) < 0) //判断有赞的token券是否未过期
                                {
                                    // In this branch code and z_no share one NewId read, and
                                    // set_text marks the row as reissued by a whole return.
                                    var ticketNo = self.NewId;
                                    var ticketsub = new
                                    {
                                        id = self.NewId,
                                        z_state = EnumTicketStates.可用,
                                        z_ticketid = TicketInfo.GetString("id"),
                                        code = ticketNo,
                                        z_no = ticketNo,
                                        z_tickettype_id = TicketInfo.GetString("ticktype_id"),
                                        z_usetype = System.Convert.ToInt32(dt.Rows[i]["usetype"].ToString()),
                                        z_sums = System.Convert.ToDecimal(dt.Rows[i]["value"].ToString()),
                                        z_begdate = System.Convert.ToDateTime(dt.Rows[i]["begdate"].ToString()),
                                        z_enddate = System.Convert.ToDateTime(dt.Rows[i]["enddate"].ToString()),
                                        by_sale = 0, //售出状态无
                                        m_id = dt.Rows[i]["vipuser_id"].ToString(), //会员
                                        set_date = DateTime.Now,
                                        set_text = "整单退货重新发券",
                                        set_date2 = DateTime.Now,
                                        set_text2 = "整单退货重新发券"
                                    };
                                    da.insertTicketSub(db, ticketsub);
                                    CloudParamEntity cp = JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(self.Params));
                                    // retail_return "1" is set on the copied params, so
                                    // self.Params is unchanged. The message is keyed by the new
                                    // ticket sub id.
                                    cp.Set("retail_return","1", CloudDataType.Text);
                                    ProducterHelper.SendRabbitMQ(cp, EnumProducterType.会员间发送第三方券信息已优惠, ticketsub.id, null, "id");
                                }
                            }
                            else //其它渠道
                            {
                                DateTime dtDataEnd = System.Convert.ToDateTime(dt.Rows[i]["end_datetime"].ToString());
                                // An unexpired ticket gets the member ticket's own usetype, value,
                                // s_begdate and s_enddate.
                                if (DateTime.Compare(DateTime.Now, dtDataEnd) < 0) //判断优惠券未过期,与会员券有效期一致
                                {
                                    da.insertTicketSub(db, new { id = self.NewId, z_state = EnumTicketStates.可用, z_ticketid = TicketInfo.GetString("id"), code = "XJ" + self.NewId, z_no = self.NewId, z_tickettype_id = TicketInfo.GetString("ticktype_id")
                                        , z_usetype = TicketInfo.GetInt32("usetype"), z_sums = TicketInfo.GetDecimal("ticket_value"), z_begdate = TicketInfo.GetString("s_begdate"), z_enddate = TicketInfo.GetString("s_enddate")
                                        , by_sale = 0 //售出状态无
                                        , m_id = dt.Rows[i]["vipuser_id"].ToString(), set_date = DateTime.Now, set_id = self.UserId, set_date2 = DateTime.Now });
                                }
                                else //优惠券过期自己另外生成优惠券
                                {
                                    // An expired ticket is still reissued, but its begin and end
                                    // dates are both self.GetDate.
                                    da.insertTicketSub(db, new { id = self.NewId, z_state = EnumTicketStates.可用, z_ticketid = TicketInfo.GetString("id"), code = "XJ" + self.NewId, z_no = self.NewId, z_tickettype_id = TicketInfo.GetString("ticktype_id")
                                        , z_usetype = TicketInfo.GetInt32("usetype"), z_sums = TicketInfo.GetDecimal("ticket_value"), z_begdate = self.GetDate, z_enddate = self.GetDate
                                        , by_sale = 0 //售出状态无
                                        , m_id = dt.Rows[i]["vipuser_id"].ToString(), set_date = DateTime.Now, set_id = self.UserId, set_date2 = DateTime.Now });
                                }
                            }
                            
                        }
                    }
                   
                }
            }
        }
        /// <summary>
        /// 部分退货检查
        /// </summary>
        /// <param name="db">数据库连接</param>
        /// <param name="id">零售单号</param>
        private void checkPart(DbBase db, string id)
        {
            DAOrderOutindent da = new DAOrderOutindent();
            // An empty item means the sale row no longer exists.
            DbObject dr = da.getRetailItem(db, id);
            if (dr.IsEmpty())
            {
                self.ShowRaiseMessage("单据已删除，不允许此操作！");
            }
            // sure must be positive; 0 or any negative value is refused.
            if (!(dr.GetInt32("sure") > 0))
            {
                self.ShowRaiseMessage("单据已反登帐，不允许此操作！");
            }
            // Only the pass, whole-return and already-returned checks from checkWhole are repeated
            // here, without the change, gift-ticket or recharge checks.
            da.checkRetailStates(db, id); //检查单据是否通过
            da.checkRetailWhole(db, id); //检查是否有整单退货的情况
            da.checkIsRetailWhole(db, id); //检查单据是否为已整单退货

            //检查是否为组合的支付方式
            if (da.existsSkfs1(db, id))
            {
                // The names of every payment method flagged byout with a nonzero amount on this
                // sale are joined into the message, for example 【a】,【b】.
                self.ShowRaiseMessage("收款方式设置【" + sfStringHelper.GetArrayJoinStr(db.Query("SELECT b.name\r\nFROM dbo.u_retailskfs AS a,dbo.view_skfs AS b\r\nWHERE a.skfs_id = b.id AND ISNULL(b.byout,0) = 1\r\nAND a.code = @id\r\nAND ISNULL(a.sums,0) <> 0",new {id = id}),"name","】,【")+"】不允许部份退货！");
            }
            // The same test against the system payment view, which matches skfs_id to the view's
            // code cast to BIGINT.
            if (da.existsSkfs2(db, id))
            {
                self.ShowRaiseMessage("收款方式设置【" + sfStringHelper.GetArrayJoinStr(db.Query("SELECT b.name\r\nFROM dbo.u_retailskfs AS a, dbo.view_skfs_sys AS b\r\nWHERE a.skfs_id = CAST(b.code AS BIGINT) AND ISNULL(b.byout, 0) = 1\r\nAND a.code = @id\r\nAND ISNULL(a.sums, 0) <> 0",new {id = id}),"name","】,【")+"】不允许部份退货！");
            }

            // Any non-null promotion gift record refuses a partial return, through a thrown
            // Exception rather than ShowRaiseMessage.
            DbObject cxrl = da.GetSalesProGiftWaysums(db, id);
            if (cxrl != null)
            {
                throw new Exception("执行过促销返利的单据不允许部分退货");
            }

            if (self.SystemParams.GetBoolean("P1009050") && self.UserType == EnumUserType.店铺)
            {
                da.checkDptOut(db, id, self.Depot_Id); //检查退货店铺是否和销售单一致
            }
        }

        /// <summary>
        /// obj_order is the row the caller built with date already shifted by the window, not the
        /// sale loaded by OrderSingleOutIndent.
        /// </summary>
        private void OutVerifyDyTicket(string id, string userid, string username, DbObject obj_order)
        {
            DbObject _info = new DbObject();
            // _info carries the acting user's id and name into each service call.
            _info.Add("UserId", userid);
            _info.Add("UserName", username);
            //如果单据日期>现在时间 调用撤销接口
            PostHelper req = new PostHelper();
            // Both services receive the sale id, its store and its code.
            req.AddItem("id", id);
            req.AddItem("depot_id", obj_order.GetString("depot_id"));
            req.AddItem("code", obj_order.GetString("code"));
            // Before the window ends the ticket is cancelled, and the after-sale audit is tried
            // only if the cancel fails and P1091011 is off. After the window only the audit is
            // tried, and with P1091011 on nothing is called.
            if (obj_order.GetDateTime("date") > self.GetDate)
            {
                var result = req.Invoke(self, "douyin.ticket.cancel", new DbArray(), _info, true);
                if (!result.Success)
                {
                    if (!self.SystemParams.GetBoolean("P1091011"))
                    {
                        result = req.Invoke(self, "douyin.ticket.aftersale.order.audit", new DbArray(), _info, true);
                        if (!result.Success) 
                        {
                            // Audit failures are reported with the service's MessageInfo. A failed
                            // cancel followed by a successful audit raises nothing.
                            self.ShowRaiseMessage("提交审核失败:" + result.MessageInfo);
                        }
                    }
                }
            }
            else  //提交售后单
            {
                if (!self.SystemParams.GetBoolean("P1091011"))
                {
                    var result = req.Invoke(self, "douyin.ticket.aftersale.order.audit", new DbArray(), _info, true);
                    if (!result.Success)
                    {
                        self.ShowRaiseMessage("提交审核失败:" + result.MessageInfo);
                    }
                }
            }
        }

        /// <summary>
        /// 零售单-整单退货
        /// </summary>
        /// <returns>返回退货销售单号</returns>
        [ApiAttr("business.order.outindent.item.out.pos", "离线整单退货")]
        public CloudDataEntity OffCashOutindent()
        {
            var result = new CloudDataEntity();
            // 获取参数
            string id = self.Get("id").Value;
            self.CheckStringParams("销售单号", id, true, 301);
            DateTime outdate = self.Get("date").AsDateTime;
           
            // No lock key is taken here, unlike SearchVipUserPage and BackIndentOut.
            using (var db = self.GetDbBase())
            {
               
                // 公共参数
                DAOrderOutindent da = new DAOrderOutindent();
                var newid = self.NewId;
                // 检查是否帐套关闭
                var dsp = new Cloud.DataService.BusinessLogic.DSFormPublic();
                if (dsp.CheckInventory(db, self.Depot_Id, outdate))
                {
                    self.ShowRaiseMessage("【系统控制】销售日期之后有盘点单登帐，不允许此操作！");
                }
               
                // 检查是否帐套关闭
                if (dsp.CheckdepotLockDate(db, self.Depot_Id, outdate))
                {
                    self.ShowRaiseMessage("【系统控制】店铺已锁帐到销售日期之后，不允许此操作！");
                }
                // 检查
                try
                {
                    // A failing whole-return check becomes Success true with an empty message and
                    // Data left unset, and no return is created. A caller can tell this case apart
                    // only by the missing Data.
                    checkWhole(db, id);
                }
                catch
                {
                    result.Success = true;
                    result.MessageInfo = "";
                    return result;
                }

             #region 退款
              //退款
                var dblog = da.queryLog(db, id);
                if (dblog != null)
                {
                    bool paystate = false;
                    // Card refunds here always use RefundBarCodePay. There is no P1001060 provider
                    // choice and no MIS path, and hx payments are not refunded.
                    if (dblog.GetString("d_type") == "0")
                    {
                        //刷卡
                        DbObject dbkye = GetPayKey(db);
                        PayApiRequest payapi = new PayApiRequest(self.Params);
                        paystate = payapi.RefundBarCodePay(dblog.GetString("order_id"), dblog.GetString("orderid"), dblog.GetString("lfkey"), dblog.GetString("scrkey"), "退款", Math.Round(dblog.GetDecimal("paymoney"), 2), self);
                    }
                    else
                    {
                        //扫码
                        DbObject dbkye = GetPayKey(db);
                        string apikey = dbkye.GetString("apikey");
                        string signkey = dbkye.GetString("signkey");
                        string service = "pos.card.refund";
                        string nonceStr = "123456";
                        string source = "sunmi.order";
                        PayApiRequest payapi = new PayApiRequest(self.Params);
                        var rsp04 = payapi.RefundPushPosMacPay(dblog.GetString("order_id"), apikey, signkey, service, source, nonceStr, Math.Round(dblog.GetDecimal("paymoney"), 2), self);
                        paystate = rsp04.GetBoolean("states");
                    }

                    if (!paystate)
                    {
                        throw new Exception("第三方退款失败");
                    }
                }
               
                #endregion
                // 取得退货单号
                DASystemFormBill dasb = new DASystemFormBill();
                // The bill number is taken before the transaction, and the sale itself is loaded
                // inside it.
                var code = dasb.GetID(db, EnumFormType.零售收银管理, self.UserId, newid);
                // 开启事务
                db.BeginTransaction();
                // 获取销售单
                var dt = da.OrderSingleOutIndent(db, id);
                // 插入退货主表
                var comment = self.Get("comment").Value;

                // 插入退货主表
                var data = new
                {
                    id = newid,
                    pid = 0,
                    code,
                    bill = dt.GetValue("bill"),
                    selltype = dt.GetValue("selltype"),
                    d_type = enum_u_retail_d_type.按原单退货,
                    depot_id = string.IsNullOrEmpty(self.Depot_Id) ? dt.GetString("depot_id") : self.Depot_Id,
                    vipuser_id = dt.GetString("vipuser_id"),
                    date = outdate,
                    znums = dt.GetValue("znums"),
                    spsums = dt.GetValue("spsums"),
                    xpsums = dt.GetValue("xpsums"),
                    jcsums = dt.GetValue("jcsums"),
                    jpsums = dt.GetValue("jpsums"),
                    ssums = dt.GetValue("ssums"),
                    cxsums = dt.GetValue("cxsums"),
                    xjprice = dt.GetValue("xjprice"),
                    zlsums = dt.GetValue("zlsums"),
                    xssums = dt.GetValue("xssums"),
                    fcalcsums = dt.GetValue("fcalcsums"),
                    vip_balance = dt.GetValue("vip_balance"),
                    vip_waysums = dt.GetValue("vip_waysums"),
                    set_date = self.GetDate,
                    retail_class = dt.GetValue("retail_class"),
                    retail_weather = dt.GetValue("retail_weather"),
                    retail_temperature = dt.GetValue("retail_temperature"),
                    retail_receipt = dt.GetValue("retail_receipt"),
                    retail_card = dt.GetValue("retail_card"),
                    refuse_id = id,
                    refuse_bill = dt.GetString("code"),
                    comment = comment,
                    sure = 0,
                    d_check = 0,
                    dk_use = dt.GetBoolean("dk_use"),
                    dk_centum = dt.GetDecimal("dk_centum"),
                    set_date2 = self.GetDate,
                    set_text = self.UserName,
                    set_id = self.UserId,
                    synct = 1,
                    synctype = 0,
                    by_emp_set = dt.GetValue("by_emp_set")
                };
                // depot_id falls back to the sale's store only when Depot_Id is empty. The header
                // carries no pay_hx, viptype_id or nocentum fields.
                da.Add(db, data);

                // 记录最终退货明细的ID
                var type = new DbObject();
                // 插入退货款色明细
                DbArray dtstyle = da.OrderSingleOutIndentStyle(db, id);
                // Same style id mapping as the online path: the style loop must run before the
                // item loop so that type holds the new parent ids.
                foreach (DbObject dr in dtstyle)
                {
                    // 取得退货款色ID
                    var returnstyleId = self.NewId;
                    // 设置退货款色ID
                    type.Set(dr.GetString("id"), returnstyleId);
                    // 插入退货款色
                    var datastyle = new
                    {
                        id = returnstyleId,
                        code = newid,
                        isout = -2,
                        boxid = dr.GetValue("boxid"),
                        style_id = dr.GetValue("style_id"),
                        nums = (-1 * dr.GetInt32("nums")),
                        j_cost = dr.GetValue("j_cost"),
                        j_price = dr.GetValue("j_price"),
                        x_price = dr.GetValue("x_price"),
                        discount = dr.GetValue("discount"),
                        s_price = dr.GetValue("s_price"),
                        comment = dr.GetValue("comment")
                    };
                    da.AddStyle(db, datastyle);
                }
                // 插入退货明细
                DbArray dtsub = da.OrderSingleOutIndentSub(db, id);
                foreach (DbObject dr in dtsub)
                {
                    // Carries fewer fields than the online path: no t_, ticket, franchise or
                    // promotion columns are copied.
                    var datasub = new
                    {
                        id = self.NewId,
                        code = newid,
                        isout = type.GetString(dr.GetString("style_code")),
                        clothing_id = dr.GetValue("clothing_id"),
                        nums = dr.GetValue("nums"),
                        j_cost = dr.GetValue("j_cost"), // 成本价
                        j_price = dr.GetValue("j_price"), // 吊牌价
                        x_price = dr.GetValue("x_price"), // 现价
                        discount = dr.GetValue("discount"), // 折扣
                        s_price = dr.GetValue("s_price"), // 销售价
                        fcalcprice = dr.GetValue("fcalcprice"),
                        fssums = dr.GetValue("fssums"),
                        fcalcsums = dr.GetValue("fcalcsums"),
                        by_calc = true,
                        vipcentum = dr.GetValue("vipcentum"),
                        vipdiscount = dr.GetValue("vipdiscount"),
                        comment = dr.GetValue("comment"),
                        vips_price = dr.GetValue("vips_price"),
                        emp_id = dr.GetValue("emp_id"),
                        sc_discount = dr.GetValue("sc_discount"), //补差折扣
                        sc_price = dr.GetValue("sc_price"), //补差价
                        sc_sums = dr.GetValue("sc_sums"),
                        acc_price = dr.GetValue("acc_price"),
                        acc_sums = dr.GetValue("acc_sums"),
                        set_date = self.GetDate,
                        set_text = self.UserName
                    };
                    da.AddSub(db, datasub);
                }
                // 插入退货导购
                DbArray dtemp = da.OrderSingleOutIndentEmp(db, id);
                foreach (DbObject dr in dtemp)
                {
                    var dataemp = new
                    {
                        id = self.NewId,
                        code = newid,
                        emp_id = dr.GetValue("emp_id"),
                        sums = dr.GetValue("sums"),
                        comment = dr.GetValue("comment"),
                        set_date = self.GetDate,
                        set_text = self.UserName
                    };
                    da.AddEmp(db, dataemp);
                }
                // 付款方式
                DbArray dtskfs = da.OrderSingleOutIndentSkfs(db, id);
                foreach (DbObject dr in dtskfs)
                {
                    var dataskfs = new
                    {
                        id = self.NewId,
                        code = newid,
                        skfs_id = dr.GetValue("skfs_id"),
                        sums = dr.GetValue("sums"),
                        comment = dr.GetValue("comment"),
                        byfcalc = dr.GetValue("byfcalc"),
                        byfacc = dr.GetValue("byfacc"),
                        bycard = dr.GetValue("bycard"),
                        set_date = self.GetDate,
                        set_text = self.UserName
                    };
                    da.AddSkfs(db, dataskfs);
                }
                // 更新单据剩余数量合计
                var retail = da.GetRetailSummany(db, data.id);
                var retailsummanyvalue = new
                {
                    znums = retail.GetValue("znums"),
                    spsums = retail.GetValue("spsums"),
                    jcsums = retail.GetValue("jcsums"),
                    xpsums = retail.GetValue("xpsums"),
                    jpsums = retail.GetValue("jpsums")
                };
                // Totals are recomputed from the inserted children, as in the online path.
                da.UpdateSummany(db, retailsummanyvalue, data.id);
                // 更新销售退货单登帐
                var ds = new
                {
                    sure = 2,
                    d_check = 1,
                    sure_id = self.UserId,
                    sure_text = self.UserName,
                    sure_date = outdate,
                    check = 1,
                    check_id = self.UserId,
                    check_text = self.UserName,
                    check_date = outdate,
                    set_date = self.GetDate,
                    set_text = self.UserName,
                    synct = 1
                };
                da.edit_status(db, ds, new { code = data.id });

                // 销售单据审核
                var bl_auditRules = new BLFormSureDomain(self.Params, db);
                // The return is confirmed and then audited inside the transaction, in the same
                // order as the online path.
                bl_auditRules.ChkSureRetail(EnumFormSureType.销售退货, data.id, outdate);

                //更新积分抵扣信息
                if (dt.GetBoolean("dk_use") && dt.GetDecimal("dk_centum") != 0)
                {
                    var package_vipuser = new DSVipUser(self.Params);
                    package_vipuser.SetCentum(db, data.vipuser_id, -1 * dt.GetDecimal("dk_centum"), "积分抵扣", "积分抵扣", newid);
                }

                // 会员的交易信息更新
                var blvipac = new BLVipAccountDomain(self.Params);
                // Member figures are updated, but no exchange-points reversal, promotion copy,
                // ticket reissue or cost thread follows on this path.
                blvipac.RetailSure(db, newid);

                //记录更新时间
                da.UpdateIsBirthDay(db, id);
                //更新支付流水
                da.addRetailDJSkfs(db, id); 
                // addRetailDJSkfs runs on the sale id before this commit, instead of the variant
                // with the return code.
                db.Commit();
                result.Data = data.id;
                result.MessageInfo = data.code;
            }
            return result;
        }

        /// <summary>
        /// 零售单-整单退货(后台单据)
        /// </summary>
        /// <returns>返回退货销售单号</returns>
        [ApiAttr("business.order.outindent.itemnosure.out", "后台一维零售单-整单退货(不审核登账)")]
        public CloudDataEntity BackIndentOut()
        {
            var result = new CloudDataEntity();
            // 获取参数
            string id = self.Get("id").Value;
            self.CheckStringParams("销售单号", id, true, 301);

            // 线程操作
            var lockid = "retail_outindent" + id;
            lock (outindentLockSync)
            {
                if (RdsCheckHelper.ExistsLockValue(lockid))
                {
                    RdsCheckHelper.ShowError();
                }
                RdsCheckHelper.LockValue(lockid, "");
            }
            using (var db = self.GetDbBase())
            {
                // 公共参数
                DAOrderOutindent da = new DAOrderOutindent();
                var newid = self.NewId;
                // 检查是否帐套关闭
                var dsp = new Cloud.DataService.BusinessLogic.DSFormPublic();
                // Uses the sale's set_date instead of a requested date, both for the period checks
                // and as the return's date.
                var depotOutDate = da.getDate(db, id).GetDateTime("set_date");
                // The period checks still use the current user's Depot_Id, while the header below
                // is booked to the sale's store.
                if (dsp.CheckInventory(db, self.Depot_Id, depotOutDate))
                {
                    self.ShowRaiseMessage("【系统控制】销售日期之后有盘点单登帐，不允许此操作！");
                }
                // 检查是否帐套关闭
                if (dsp.CheckdepotLockDate(db, self.Depot_Id, depotOutDate))
                {
                    self.ShowRaiseMessage("【系统控制】店铺已锁帐到销售日期之后，不允许此操作！");
                }
                // 检查
                checkWhole(db, id);

                //退款
                var dblog = da.queryLog(db, id);
                if (dblog != null)
                {
                    bool paystate = false;
                    if (dblog.GetString("d_type") == "0")
                    {
                        //刷卡
                        DbObject dbkye = GetPayKey(db);
                        PayApiRequest payapi = new PayApiRequest(self.Params);
                        // Same refund split as the offline path, without the P1001060 provider
                        // choice or the hx refund.
                        paystate = payapi.RefundBarCodePay(dblog.GetString("order_id"), dblog.GetString("orderid"), dblog.GetString("lfkey"), dblog.GetString("scrkey"), "退款", Math.Round(dblog.GetDecimal("paymoney"), 2), self);
                    }
                    else
                    {
                        //扫码
                        DbObject dbkye = GetPayKey(db);
                        string apikey = dbkye.GetString("apikey");
                        string signkey = dbkye.GetString("signkey");
                        string service = "pos.card.refund";
                        string nonceStr = "123456";
                        string source = "sunmi.order";
                        PayApiRequest payapi = new PayApiRequest(self.Params);
                        var rsp04 = payapi.RefundPushPosMacPay(dblog.GetString("order_id"), apikey, signkey, service, source, nonceStr, Math.Round(dblog.GetDecimal("paymoney"), 2), self);
                        paystate = rsp04.GetBoolean("states");
                    }

                    if (!paystate)
                    {
                        throw new Exception("第三方退款失败");
                    }
                }

                DASystemFormBill dasb = new DASystemFormBill();
                var code = dasb.GetID(db, EnumFormType.零售收银管理, self.UserId, newid);
                // 开启事务
                db.BeginTransaction();
                // 获取销售单
                var dt = da.OrderSingleOutIndent(db, id);
                // 插入退货主表
                var comment = "销售单【" + da.getDate(db, id).GetString("code") + "】按单退货";

                // 插入退货主表
                var data = new
                {
                    id = newid,
                    pid = 0,
                    code,
                    bill = dt.GetValue("bill"),
                    selltype = dt.GetValue("selltype"),
                    d_type = enum_u_retail_d_type.按原单退货,
                    depot_id = dt.GetString("depot_id"),
                    vipuser_id = dt.GetString("vipuser_id"),
                    date = depotOutDate,
                    znums = dt.GetValue("znums"),
                    spsums = dt.GetValue("spsums"),
                    xpsums = dt.GetValue("xpsums"),
                    jcsums = dt.GetValue("jcsums"),
                    jpsums = dt.GetValue("jpsums"),
                    ssums = dt.GetValue("ssums"),
                    cxsums = dt.GetValue("cxsums"),
                    xjprice = dt.GetValue("xjprice"),
                    zlsums = dt.GetValue("zlsums"),
                    xssums = dt.GetValue("xssums"),
                    fcalcsums = dt.GetValue("fcalcsums"),
                    vip_balance = dt.GetValue("vip_balance"),
                    vip_waysums = dt.GetValue("vip_waysums"),
                    set_date = self.GetDate,
                    retail_class = dt.GetValue("retail_class"),
                    retail_weather = dt.GetValue("retail_weather"),
                    retail_temperature = dt.GetValue("retail_temperature"),
                    retail_receipt = dt.GetValue("retail_receipt"),
                    retail_card = dt.GetValue("retail_card"),
                    refuse_id = id,
                    refuse_bill = dt.GetString("code"),
                    comment = comment,
                    sure = 0,
                    d_check = 0,
                    dk_use = dt.GetBoolean("dk_use"),
                    dk_centum = dt.GetDecimal("dk_centum"),
                    set_date2 = self.GetDate,
                    set_text = self.UserName,
                    set_id = self.UserId,
                    synct = 1,
                    synctype = 0,
                    by_emp_set = dt.GetValue("by_emp_set")
                };
                // The comment is built from the sale's code by a second getDate call, and depot_id
                // always comes from the sale.
                da.Add(db, data);

                // 记录最终退货明细的ID
                var type = new DbObject();
                // 插入退货款色明细
                DbArray dtstyle = da.OrderSingleOutIndentStyle(db, id);
                foreach (DbObject dr in dtstyle)
                {
                    // 取得退货款色ID
                    var returnstyleId = self.NewId;
                    // 设置退货款色ID
                    type.Set(dr.GetString("id"), returnstyleId);
                    // 插入退货款色
                    var datastyle = new
                    {
                        id = returnstyleId,
                        code = newid,
                        isout = -2,
                        boxid = dr.GetValue("boxid"),
                        style_id = dr.GetValue("style_id"),
                        nums = (-1 * dr.GetInt32("nums")),
                        j_cost = dr.GetValue("j_cost"),
                        j_price = dr.GetValue("j_price"),
                        x_price = dr.GetValue("x_price"),
                        discount = dr.GetValue("discount"),
                        s_price = dr.GetValue("s_price"),
                        comment = dr.GetValue("comment")
                    };
                    da.AddStyle(db, datastyle);
                }
                // 插入退货明细
                DbArray dtsub = da.OrderSingleOutIndentSub(db, id);
                // Items point to their new style rows through type, filled by the style loop
                // above.
                foreach (DbObject dr in dtsub)
                {
                    var datasub = new
                    {
                        id = self.NewId,
                        code = newid,
                        isout = type.GetString(dr.GetString("style_code")),
                        clothing_id = dr.GetValue("clothing_id"),
                        nums = dr.GetValue("nums"),
                        j_cost = dr.GetValue("j_cost"), // 成本价
                        j_price = dr.GetValue("j_price"), // 吊牌价
                        x_price = dr.GetValue("x_price"), // 现价
                        discount = dr.GetValue("discount"), // 折扣
                        s_price = dr.GetValue("s_price"), // 销售价
                        fcalcprice = dr.GetValue("fcalcprice"),
                        fssums = dr.GetValue("fssums"),
                        fcalcsums = dr.GetValue("fcalcsums"),
                        by_calc = true,
                        vipcentum = dr.GetValue("vipcentum"),
                        vipdiscount = dr.GetValue("vipdiscount"),
                        comment = dr.GetValue("comment"),
                        vips_price = dr.GetValue("vips_price"),
                        emp_id = dr.GetValue("emp_id"),
                        sc_discount = dr.GetValue("sc_discount"), //补差折扣
                        sc_price = dr.GetValue("sc_price"), //补差价
                        sc_sums = dr.GetValue("sc_sums"),
                        acc_price = dr.GetValue("acc_price"),
                        acc_sums = dr.GetValue("acc_sums"),
                        set_date = self.GetDate,
                        set_text = self.UserName
                    };
                    da.AddSub(db, datasub);
                }
                // 插入退货导购
                DbArray dtemp = da.OrderSingleOutIndentEmp(db, id);
                foreach (DbObject dr in dtemp)
                {
                    var dataemp = new
                    {
                        id = self.NewId,
                        code = newid,
                        emp_id = dr.GetValue("emp_id"),
                        sums = dr.GetValue("sums"),
                        comment = dr.GetValue("comment"),
                        set_date = self.GetDate,
                        set_text = self.UserName
                    };
                    da.AddEmp(db, dataemp);
                }
                // 付款方式
                DbArray dtskfs = da.OrderSingleOutIndentSkfs(db, id);
                foreach (DbObject dr in dtskfs)
                {
                    var dataskfs = new
                    {
                        id = self.NewId,
                        code = newid,
                        skfs_id = dr.GetValue("skfs_id"),
                        sums = dr.GetValue("sums"),
                        comment = dr.GetValue("comment"),
                        byfcalc = dr.GetValue("byfcalc"),
                        byfacc = dr.GetValue("byfacc"),
                        bycard = dr.GetValue("bycard"),
                        set_date = self.GetDate,
                        set_text = self.UserName
                    };
                    da.AddSkfs(db, dataskfs);
                }
                // 更新单据剩余数量合计
                var retail = da.GetRetailSummany(db, data.id);
                var retailsummanyvalue = new
                {
                    znums = retail.GetValue("znums"),
                    spsums = retail.GetValue("spsums"),
                    jcsums = retail.GetValue("jcsums"),
                    xpsums = retail.GetValue("xpsums"),
                    jpsums = retail.GetValue("jpsums")
                };
                // Totals are rewritten from the return's own child rows before the commit.
                da.UpdateSummany(db, retailsummanyvalue, data.id);

                // 提交事务
                db.Commit();
                //返回
                result.Data = data.id;
                // Commits with the header still at sure 0 and d_check 0. No edit_status, audit,
                // points or member update runs here, so the return stays unconfirmed.
                result.MessageInfo = data.code;
            }
            return result;
        }
    }
}

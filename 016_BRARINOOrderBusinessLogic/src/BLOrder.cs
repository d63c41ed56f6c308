/*
 * Serves the store checkout API for sales orders in u_order. Every public method marked with
 * ApiAttr is an endpoint: it reads its input from self (request parameters, GetDbObject,
 * GetDbArray), opens its own DbBase, hands SQL to DAOrder and total recalculation to
 * BLRefreshSummary, and returns a CloudDataEntity or refuses through ShowRaiseMessage or
 * ResultException. A normal order goes through AddOrder, SaveSub for its lines, AddEmployee for
 * staff shares, the ticket endpoints, WholeCalc for rounding, OrderSure to record payments and
 * mark it checked, and OrderBuildReport to turn it into a u_retail sales document. Orders of
 * d_type 9 and -9 take separate line, staff and checkout paths, and OrderPreSellAutoTakeGood
 * drives those endpoints through PostHelper for every due d_type 9 order. AddOrderPOS takes a
 * whole offline sale in one call, writes it to the ext tables and builds and confirms the sales
 * document itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.tools;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using BRARINO.Order.DataAccess;
using Cloud.ALiYun.Entity.Alidayu;
using Cloud.ALiYun.Entity.ManDao;
using Cloud.ALiYun.Entity.Tencentyu;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.DataAccess.pos;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// 销售订单-业务管理-收银
    /// </summary>
    [ApiAttr("销售订单-业务管理-收银")]
    public class BLOrder : BaseBusiness
    {
        #region 会员卡储值充值&使用

        /// <summary>
        /// Returns Success false with a message when the balance-area rule blocks the member here,
        /// otherwise Success true with centum, balance and waysums in Data. The rule compares the
        /// balance area of the member's home depot with that of depot_id. The member passes when
        /// neither depot has an area, or when both have areas with equal code. Every other
        /// combination fails: one side without an area, or different codes. The check is the same
        /// for every filter_type; only the wording of the refusal differs.
        /// </summary>
        [ApiAttr("business.order.vip.balance.check", "检查会员是否可以充值与使用储值")]
        public CloudDataEntity CheckVipBalance()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string depot_id = base.self.Get("depot_id").Value;
            string vipuser_id = base.self.Get("vipuser_id").Value;
            // filter_type only chooses the refusal wording below: 0 for top-up, 1 for spending
            // stored value, 2 for reversing a top-up. Any other value leaves warningMsg empty, so
            // a refusal then carries only the fixed prefix.
            int filter_type = base.self.Get("filter_type").AsInt32;
            using (DbBase db = base.self.GetDbBase())
            {
                DAOrder dOrder = new DAOrder();
                // The member record is read here only for its depot_id, which selects the member's
                // home balance area.
                DbObject vip_info = dOrder.getVipUser(db, vipuser_id);
                string warningMsg = "";

                if (filter_type == 0)//判断会员是否可以充值
                { warningMsg = "不允许会员在当前店铺充值！"; }
                if (filter_type == 1)//判断会员是否可以使用储值
                { warningMsg = "不允许会员在当前店铺使用储值！"; }
                if (filter_type == 2)//判断会员是否可以反充值
                { warningMsg = "不允许会员在当前店铺反充值！"; }

                //判断会员所属店铺是否启用充值限制
                DbObject balanceAreaDepotVip = dOrder.getBalanceAreaDepot(db, vip_info.GetString("depot_id"));

                /******************如果会员所属店铺未启用充值区域****************/

                if (balanceAreaDepotVip.IsEmpty())
                {
                    //查询当前店铺是否启用充值限制
                    DbObject balanceAreaDepot = dOrder.getBalanceAreaDepot(db, depot_id);
                    // The member's home depot has no balance area, so the member passes only if
                    // the current depot has none either. For example, a member from a depot
                    // outside every area is refused in a depot that belongs to one.
                    if (!balanceAreaDepot.IsEmpty())
                    {
                        entity.Success = false;
                        entity.MessageInfo = "启用充值区域控制，" + warningMsg;
                        return entity;
                    }

                }
                else
                {
                    // The member's home depot has an area, so the current depot must also have
                    // one; a depot outside every area refuses such members.
                    DbObject balanceAreaDepotDepart = dOrder.getBalanceAreaDepot(db, depot_id);
                    if (balanceAreaDepotDepart.IsEmpty())
                    {
                        entity.Success = false;
                        entity.MessageInfo = "启用充值区域控制，" + warningMsg;
                        return entity;
                    }

                    // Both depots have areas, and the code of each area record must match, so a
                    // member from area A is refused in a depot of area B.
                    if (balanceAreaDepotDepart.GetString("code") != balanceAreaDepotVip.GetString("code"))
                    {
                        entity.Success = false;
                        entity.MessageInfo = "启用充值区域控制，" + warningMsg;
                        return entity;
                    }
                }

                /******************获取当前会员储值与积分****************/
                DbObject vipBalance = dOrder.getVipUserBalance(db, vipuser_id);
                DbObject result = new DbObject();
                // A member with no balance row gets three zeros and Success true rather than an
                // error, so a new member reads like an empty account.
                if (vipBalance.IsEmpty())//没有充值记录
                {
                    result.Add("centum", decimal.Zero);
                    result.Add("balance", decimal.Zero);
                    result.Add("waysums", decimal.Zero);
                    entity.Success = true;
                    entity.Data = JsonHelper.AsJson(result);
                    return entity;
                }
                else//具备充值记录
                {
                    // Each figure is clamped at zero for the reply: a stored 35.5 is reported as
                    // 35.5, while -20 or 0 is reported as 0. The same rule applies to balance and
                    // waysums below, and the stored row is not changed.
                    if (vipBalance.GetDecimal("centum") <= decimal.Zero)
                    {
                        result.Add("centum", decimal.Zero);
                    }
                    else
                    {
                        result.Add("centum", vipBalance.GetDecimal("centum"));
                    }
                    if (vipBalance.GetDecimal("balance") <= decimal.Zero)
                    {
                        result.Add("balance", decimal.Zero);
                    }
                    else
                    {
                        result.Add("balance", vipBalance.GetDecimal("balance"));
                    }
                    if (vipBalance.GetDecimal("waysums") <= decimal.Zero)
                    {
                        result.Add("waysums", decimal.Zero);
                    }
                    else
                    {
                        result.Add("waysums", vipBalance.GetDecimal("waysums"));
                    }
                    entity.Success = true;
                    entity.Data = JsonHelper.AsJson(result);
                    return entity;
                }
            }
        }
        #endregion

        #region 单头添加 销售单上传

        /// <summary>
        /// Returns the order header as JSON after refreshing derived values. Refreshfcalcprice runs
        /// on the lines, the header is read, the extra updates chosen by d_type run, and the header
        /// is read again so the reply shows what those updates wrote.
        /// </summary>
        [ApiAttr("business.order.item.get", "获取订单主表")]
        public CloudDataEntity QueryOrder()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAOrder dOrder = new DAOrder();
                string id = self.Get("id").Value;
                self.CheckStringParams("订单编号", id);

                // Runs before the first read, so the header values read next already reflect the
                // refreshed fcalc prices.
                dOrder.Refreshfcalcprice(db, id);
                DbObject order = dOrder.GetOrder(db, id);
                /****************操作于预售取货****************/
                if (order.GetInt32("d_type") == -9)
                {
                    // d_type -9 is the kind of order OrderPreSellAutoTakeGood looks for as an
                    // existing pickup: a d_type -9 row whose cz_id is the pre-sale id. It gets
                    // UpdateTakeGoodOrder.
                    dOrder.UpdateTakeGoodOrder(db, id);
                }
                /****************操作于预售订单****************/
                if (order.GetInt32("d_type") == 9)
                {
                    // A d_type 9 order gets the header update before the line update; neither runs
                    // for any other d_type.
                    dOrder.UpdatePreSellOrder(db, id);
                    dOrder.UpdatePreSellOrderSub(db, id);
                }
                // The second read is required: the header fetched above predates the d_type
                // updates, and returning it would send the values from before them.
                order = dOrder.GetOrder(db, id);
                entity.Data = JsonHelper.ModelToJson(order);
            }
            return entity;
        }

        /// <summary>
        /// POS上传销售数据
        /// </summary>
        [ApiAttr("business.order.item.add.pos", "销售单上传-离线POS上传使用")]
        public CloudDataEntity AddOrderPOS()
        {
            // Stores a whole offline-POS sale in one request and turns it into a confirmed sales
            // document. The first transaction inserts header, lines, staff and promotion rows into
            // the ext tables, records payments, totals the header and marks it checked. The second
            // transaction builds the u_retail document with OrderToRetailext and posts member
            // points with JFHandle. A last best-effort step resets line prices when the sales
            // document has no payment rows. The reply is the entity from OrderToRetailext, or the
            // existing order's id and code when this id was already uploaded.
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();

                BLRefreshSummary domain = new BLRefreshSummary();

                CloudDataEntity entityPOS = new CloudDataEntity();

                // The request body is the header object; detail arrays and payment data arrive as
                // separate JSON parameters read further down.
                DbObject orderPOS = self.GetDbObject;

                string orderId = orderPOS.GetString("id");

                // Upload is idempotent by order id. If QueryExistsOrder finds a row, the call
                // returns Success with that row's id in Data and its code in MessageInfo and
                // writes nothing, so sending the same offline order twice yields one stored order.
                if (!string.IsNullOrEmpty(orderPOS.GetString("id")))
                {
                    DbArray oCodeList = oInst.QueryExistsOrder(db, orderPOS.GetString("id"));
                    if (oCodeList != null && oCodeList.Count > 0)
                    {
                        entityPOS.Success = true;
                        entityPOS.Data = oCodeList[0].GetString("id");
                        entityPOS.MessageInfo = oCodeList[0].GetString("code");
                        return entityPOS;
                    }
                }

                // Runs before BeginTransaction, so whatever it deletes stays deleted even if a
                // later insert fails and the transaction is never committed.
                oInst.delOrderext(db, orderId);

                // The header keeps the POS id but gets a new code from self.OrderId. The POS
                // number is kept in lixian_code, the POS comment moves to comment1, and comment is
                // set to the fixed text for offline checkout. states, states2 and chk_sure start
                // at 0 and are raised only by the update just before the first commit.
                var order = new
                {
                    id = orderPOS.GetValue("id"),
                    states = 0,
                    code = self.OrderId.ToString(),
                    lixian_code = orderPOS.GetValue("lixian_code"),
                    comment = "离线收银",
                    bydelete = 0,
                    depot_id = orderPOS.GetValue("depot_id"),
                    vipuser_id = orderPOS.GetValue("vipuser_id"),
                    viptype_id = orderPOS.GetValue("viptype_id"),
                    set_date = orderPOS.GetValue("set_date"),
                    crdate = orderPOS.GetValue("crdate"),
                    retail_class = orderPOS.GetValue("retail_class"),
                    retail_weather = orderPOS.GetValue("retail_weather"),
                    retail_temperature = orderPOS.GetValue("retail_temperature"),
                    retail_receipt = orderPOS.GetValue("retail_receipt"),
                    retail_card = orderPOS.GetValue("retail_card"),
                    comment1 = orderPOS.GetValue("comment"),
                    states2 = 0,
                    chk_sure = 0,
                    crdte = self.GetDate,
                    username = self.UserName,
                    userid = self.UserId
                };

                string id = orderPOS.GetString("id");
                // Each array is parsed from its own JSON string parameter. The loops below insert
                // every element without checking for duplicates, so a row sent twice is stored
                // twice.
                DbArray ordersubData = JsonHelper.JsonToDbArray(self.Get("ordersubData").Value);
                DbArray orderempData = JsonHelper.JsonToDbArray(self.Get("orderempData").Value);
                DbArray ordersalespro = JsonHelper.JsonToDbArray(self.Get("ordersalespro").Value);
                DbArray ordersalesact = JsonHelper.JsonToDbArray(self.Get("ordersalesact").Value);
                DbArray ordersalesactsub = JsonHelper.JsonToDbArray(self.Get("ordersalesactsub").Value);


                // Everything from the header insert to the 'checked' update below runs in this one
                // transaction, which the first Commit closes.
                db.BeginTransaction();

                oInst.addOrderext(db, order);

                foreach (DbObject item in ordersubData)
                {
                    string clothingid = item.GetString("clothing_id");

                    // Resolves the item when the POS clothing_id is not in b_clothing. It first
                    // looks up the barcode in clothingid, taking the highest id when several rows
                    // match, and then the newest clothing of style_id. If both lookups fail, the
                    // line is stored with a clothing id that has no value.
                    if (!db.ExistsSql("select top 1 1 from b_clothing where id=@id", new { id = clothingid }))
                    {
                        DbObject dbclo = db.QueryItem("select top 1 id from b_clothing where clothingid=@clothingid order by id desc", new { clothingid = item.GetString("clothingid") });
                        clothingid = dbclo.GetString("id");
                        if (string.IsNullOrEmpty(clothingid))
                        {
                            DbObject dbclot = db.QueryItem("select top 1 id from b_clothing where style_id=@style_id order by id desc", new { style_id = item.GetString("style_id") });
                            clothingid = dbclot.GetString("id");
                        }
                    }
                    // code is the POS order id, not the generated order number, so all detail rows
                    // link to the header by id.
                    var ordersub = new
                    {
                        id = item.GetValue("id"),
                        states = item.GetValue("states"),
                        code = id,
                        clothing_id = clothingid,
                        style_id = item.GetValue("style_id"),
                        color_id = item.GetValue("color_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        back = item.GetValue("back"),
                        comment = item.GetValue("comment"),
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                        emp_id = item.GetValue("emp_id"),//开单人
                    };
                    oInst.insertOrderSubext(db, ordersub);
                }

                //更新销售单主表数据
                DbObject theFoot = oInst.getOrderFooter(db, orderId);
                // getOrderFooter sums the lines inserted above inside this transaction, and
                // refreshOrderFooter writes those sums to the header before staff and payments are
                // added. The totals therefore reflect the server-side clothing resolution.
                oInst.refreshOrderFooter(db, orderId, new
                {
                    znums = theFoot.GetInt32("znums"),
                    spsums = theFoot.GetDecimal("spsums"),
                    xpsums = theFoot.GetDecimal("xpsums"),
                    jcsums = theFoot.GetDecimal("jcsums"),
                    jpsums = theFoot.GetDecimal("jpsums"),
                    fcalcsums = theFoot.GetDecimal("fcalcsums")
                });

                // Staff rows are stored with the amounts the POS computed. Unlike AddOrderEmp,
                // nothing here splits them or checks them against the order total.
                foreach (DbObject item in orderempData)
                {
                    var orderemp = new
                    {
                        id = item.GetValue("id"),
                        code = id,
                        emp_id = item.GetValue("emp_id"),
                        sums = item.GetValue("sums"),
                        comment = item.GetValue("comment"),
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                    };
                    oInst.insertOrderEmpext(db, orderemp);
                }

                // Promotion scheme, activity and activity-detail rows are copied field by field
                // from the POS arrays, each tied to the order through code = id.
                foreach (DbObject item in ordersalespro)
                {
                    var ordersalespros = new
                    {
                        id = item.GetValue("id"),
                        code = id,
                        salespro_id = item.GetValue("salespro_id"),
                        znums = item.GetValue("znums"),
                        spsums = item.GetValue("spsums"),
                        cxsums = item.GetValue("cxsums"),
                        yhsums = item.GetValue("yhsums"),
                        sc_scale = item.GetValue("sc_scale"),
                        pricetype = item.GetValue("pricetype"),
                    };
                    oInst.insertOrderSalesProext(db, ordersalespros);
                }

                foreach (DbObject item in ordersalesact)
                {
                    var ordersalesacts = new
                    {
                        id = item.GetValue("id"),
                        code = id,
                        salespro_id = item.GetValue("salespro_id"),
                        salesact_id = item.GetValue("salesact_id"),
                        cxsums = item.GetValue("cxsums"),
                        givenums = item.GetValue("givenums"),
                        ticket_id = item.GetValue("ticket_id"),
                        centum = item.GetValue("centum")
                    };
                    oInst.insertOrderSalesActext(db, ordersalesacts);
                }

                foreach (DbObject item in ordersalesactsub)
                {
                    var ordersalesacts = new
                    {
                        id = item.GetValue("id"),
                        code = id,
                        salesact_id = item.GetValue("salesact_id"),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetValue("nums"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        spsums = item.GetValue("spsums"),
                        cxdis = item.GetValue("cxdis"),
                        cxs_price = item.GetValue("cxs_price"),
                        cxsums = item.GetValue("cxsums"),
                        boxid = item.GetValue("boxid"),
                    };
                    oInst.insertOrderSalesActsubext(db, ordersalesacts);
                }

                //收款方式处理
                DbObject orderEntity = JsonHelper.JsonToDbObject(self.Get("order_sums").Value);
                // order_sums carries the POS's final header figures and skfs_data one row per
                // payment method; both arrive as JSON strings.
                DbArray skfsList = JsonHelper.JsonToDbArray(self.Get("skfs_data").Value);
                //汇总金额
                string code = orderEntity.GetString("id");
                // code is taken from order_sums rather than from the header. The payment rows, the
                // set-date check and the summary t2 all use this id, so a consistent upload sends
                // the same id in both places.
                DbObject t2 = oInst.getSubSummanyext(db, code);
                //表示回单日期是否小于或等于锁单日期
                oInst.check_setdate(db, code);
                //计算金额
                decimal fcalcsums = decimal.Zero;

                // Rows with a zero amount are not stored, but every row flagged byfcalc still adds
                // to fcalcsums. For example, cash 80 without byfcalc and a voucher 20 with byfcalc
                // store two rows and give fcalcsums 20.
                foreach (DbObject item in skfsList)
                {
                    //将收款方式插入表中
                    if (item.GetDecimal("sums") != decimal.Zero)
                    {
                        var skfs = new
                        {
                            id = self.NewId,
                            code = code,
                            skfs_id = item.GetString("id"),
                            sums = item.GetValue("sums"),
                            byfcalc = item.GetValue("byfcalc"),
                            card_sums = item.GetValue("card_sums"),
                            bycard = item.GetValue("bycard"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate
                        };
                        oInst.insertSkfsext(db, skfs);
                    }
                    if (item.GetBoolean("byfcalc"))
                    {
                        fcalcsums += item.GetDecimal("sums");
                    }
                }

                // calcSumsext is skipped when the line total is zero; the header totals below are
                // written either way.
                if (t2.GetDecimal("spsums") != decimal.Zero)
                {
                    oInst.calcSumsext(db, orderId, t2.GetDecimal("spsums"), fcalcsums);
                }

                // Quantity and cost totals come from the server-side line summary t2. xpsums,
                // ssums, cxsums, xjprice, zlsums and xssums are taken as the POS reported them.
                var order2 = new
                {
                    znums = t2.GetValue("znums"),
                    spsums = t2.GetValue("spsums"),
                    jcsums = t2.GetValue("jcsums"),
                    jpsums = t2.GetValue("jpsums"),
                    xpsums = orderEntity.GetValue("xpsums"),
                    ssums = orderEntity.GetValue("ssums"),
                    cxsums = orderEntity.GetValue("cxsums"),
                    xjprice = orderEntity.GetValue("xjprice"),
                    zlsums = orderEntity.GetValue("zlsums"),
                    xssums = orderEntity.GetValue("xssums"),
                    fcalcsums = fcalcsums
                };
                oInst.editSumsext(db, order2, orderId);

                // Marks the ext header states 1 with check and confirm stamps from the session.
                // OrderToRetailext is called only after this, on the committed data.
                self.TableUpdate(db, "u_orderext", new
                {
                    states = 1,
                    chk_date = self.GetDate,
                    chk_user = self.UserId,
                    chk_name = self.UserName,
                    comment = 1,
                    sure_date = self.GetDate,
                    sure_user = self.UserId,
                    sure_name = self.UserName
                }, new { id = code });//修改销售单为已审核
                // The order is committed before the sales document is built, so a failure in the
                // second transaction leaves the checked order stored without a sales document.
                db.Commit();

                /******************************以上为POS离线单据数据单头及明细表数据上传操作****************************/
                /*1、更新单据状态为已审
                 *2、生成销售单
                 *3、增加会员积分
                 */
                db.BeginTransaction();
                // OrderToRetailext returns the new u_retail id in Data, its code in MessageInfo
                // and the order set_date in Value. JFHandle posts member points for that id in the
                // same transaction.
                var result = OrderToRetailext(db, orderId, self.Params);
                JFHandle(db, result.Data);
                entityPOS = result;
                db.Commit();

                #region 零售价重算
                // Best effort after both commits. If the new sales document has no rows in
                // u_retailskfs, each line's fcalcprice is reset to s_price and fcalcsums to
                // s_price*nums; for example, s_price 59.5 and nums 2 give 119. Any exception here
                // is swallowed, so the caller still gets the result.
                try {
                    
                var dbArr = db.Query(@"select aa.skfs_id from u_retailskfs aa where aa.code=@code", new { code = result.Data });
                if(dbArr.Count == 0)
                {
                   //取零售价
                    
                    db.Execute(@"UPDATE A SET A.fcalcprice=A.s_price,A.fcalcsums=A.s_price*A.NUMS FROM u_retailSUB A WHERE A.code=@code", new { code = result.Data });
                    
                }
                } catch {  }
                #endregion

                // Unlike the early return for an already uploaded order, Data here is the sales
                // document id and MessageInfo its code, not the order id and order code.
                return entityPOS;
            }
        }

        /// <summary>
        /// Creates or replaces an order header from the request body after date checks. The posted
        /// id is deleted first and added again, so posting the same id again overwrites the header.
        /// When filter_presell is reported, the order becomes d_type 9, requires a member and skips
        /// the sale-date rules.
        /// </summary>
        [ApiAttr("business.order.item.add", "添加订单")]
        public void AddOrder()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject order = self.GetDbObject;

                string vipuser_id = null;
                // A vipuser_id of six characters or fewer is treated as 'no member' and stored as
                // null. For example, "0" or "-1" clears it, while a longer id is kept.
                if (order.GetValue("vipuser_id") != null)
                {
                    vipuser_id = order.GetString("vipuser_id");
                    if (order.GetString("vipuser_id").Length <= 6)
                        vipuser_id = null;
                }
                int filter_presell = 0;
                // Whenever CheckParameter reports filter_presell, d_type becomes 9 and a member
                // becomes mandatory.
                if (self.Params.CheckParameter("filter_presell"))
                {
                    filter_presell = 9;
                    if (string.IsNullOrWhiteSpace(vipuser_id))
                    {
                        self.ShowRaiseMessage("【系统控制】请录入会员！");
                    }
                }
                // Lifecycle fields start at 0, and code is a fresh self.OrderId. Creation stamps
                // come from the session, so the request cannot preset them. set_date is read as a
                // DateTime because the date checks below compare it.
                var o = new
                {
                    id = order.GetString("id"),
                    states = 0,
                    code = self.OrderId.ToString(),
                    bill = order.GetValue("bill"),
                    selltype = order.GetValue("selltype"),
                    d_type = filter_presell,
                    depot_id = order.GetValue("depot_id"),
                    vipuser_id = vipuser_id,
                    viptype_id = order.GetValue("viptype_id"),
                    set_date = order.GetDateTime("set_date"),
                    cr_date = self.GetDate,
                    retail_class = order.GetValue("retail_class"),
                    retail_weather = order.GetValue("retail_weather"),
                    retail_temperature = order.GetValue("retail_temperature"),
                    retail_receipt = order.GetValue("retail_receipt"),
                    retail_card = order.GetValue("retail_card"),
                    comment = order.GetValue("comment"),
                    cz_id = order.GetValue("cz_id"),
                    chk_sure = 0,
                    sure=0,
                    crdate = self.GetDate,
                    cr_name = self.UserName,
                    cr_user = self.UserId,
                    no_centum=order.GetValue("nocentum"),//是否关闭会员积分
                    vip_valid_flag = 1,//会员有效性--默认1
                    vip_dis_type= order.GetValue("vip_dis_type"),//会员折扣生效类型
                    user_count= 200, //发券数量限制
                    single_id=order.GetValue("single_id"),//主推商品编号
                    single_code= order.GetValue("single_code"),//主推商品款号
                    mallcard_id=order.GetValue("mallcard_id"),//商场卡编号
                };


                DSFormPublic oPublic = new DSFormPublic();
                // Both this check and the lock-date check use the session depot self.Depot_Id and
                // the order's set_date, not depot_id from the body.
                if (oPublic.CheckInventory(db, base.self.Depot_Id, o.set_date))
                {
                    base.self.ShowRaiseMessage("【系统控制】销售日期之后有盘点单审核，不允许此操作！");
                }
                //检查锁单日期
                if (oPublic.CheckdepotLockDate(db, base.self.Depot_Id, o.set_date))
                {
                    base.self.ShowRaiseMessage("【系统控制】店铺已锁帐到销售日期之后，不允许此操作！");
                }
                //P1106 补录销售天数控制
                if (!base.self.Params.CheckParameter("filter_presell"))
                {
                    // Only non-pre-sale orders get here. A sale date later than today is refused,
                    // compared by calendar day, so any later time today still passes.
                    if (o.set_date.Date > DateTime.Now.Date)
                    {
                        base.self.ShowRaiseMessage("销售日期不允许大于系统日期！");
                    }

                    DbObject oDepot = SystemParamsHelper.GetDepotParams(base.self.Depot_Id);
                    // P1106 is a per-depot setting. A negative value allows only today's date,
                    // zero applies no limit, and a positive value is the largest allowed age in
                    // days.
                    int p1106 = oDepot.GetInt32("P1106");
                    if (p1106 < 0)
                    {
                        if (o.set_date.Date != DateTime.Now.Date)
                        {
                            base.self.ShowRaiseMessage("【系统控制】不允许补录销售！");
                        }
                    }
                    if (p1106 > 0)
                    {
                        // Days counts whole elapsed days measured from set_date's time of day.
                        // With P1106 3, a set_date of midnight three days ago checked at 10:00 is
                        // 3 days 10 hours old, so Days is 3 and it passes. Midnight four days ago
                        // gives 4 and is refused.
                        if ((DateTime.Now - o.set_date).Days > p1106)
                        {
                            base.self.ShowRaiseMessage(string.Format("【系统控制】补录的销售单不允许超出{0}天！", p1106));
                        }
                    }
                }

                DAOrder oInst = new DAOrder();
                // Delete then insert on the same id, so an existing header with this id is
                // replaced rather than duplicated.
                oInst.delOrder(db, o.id);
                oInst.addOrder(db, o);
            }
        }

        /// <summary>
        /// Renames the request fields to the parameter names BLOrderDomain.Edit expects, such as
        /// order_date to orderdate and order_class to retail_class. It passes the body id as the
        /// key of the order to edit. Values pass through unconverted.
        /// </summary>
        [ApiAttr("business.order.depot.edit", "店铺销售收银订单编辑")]
        public void EditDepot()
        {
            using (DbBase db = base.self.GetDbBase())
            {
                BLOrderDomain order = new BLOrderDomain(base.self.Params);
                DbObject item = base.self.GetDbObject;
                // pos is the body id, used as the key for the edit; order_id is a separate field
                // among the edited values.
                var pos = item.GetString("id");
                order.Edit(db, new
                {
                    order_id = item.GetValue("order_id"),
                    orderdate = item.GetValue("order_date"),
                    paydate = item.GetValue("pay_date"),
                    vip_id = item.GetValue("vip_id"),
                    depot_id = item.GetValue("depot_id"),
                    setdepot_id = item.GetValue("setdepot_id"),
                    ordernums = item.GetValue("order_nums"),
                    ordersums = item.GetValue("order_sums"),
                    orderpaysums = item.GetValue("order_pay_sums"),
                    orderpresums = item.GetValue("order_pre_sums"),
                    orderusername = item.GetValue("order_user_name"),
                    orderuseremail = item.GetValue("order_user_email"),
                    orderusermobile = item.GetValue("order_user_mobile"),
                    orderuserstate = item.GetValue("order_user_state"),
                    orderusercity = item.GetValue("order_user_city"),
                    orderuserdistrict = item.GetValue("order_user_district"),
                    orderuseraddress = item.GetValue("order_user_address"),
                    orderuserzipcode = item.GetValue("order_user_zipcode"),
                    orderusertelphone = item.GetValue("order_user_telphone"),
                    ordership = item.GetValue("order_ship_no"),
                    orderremark = item.GetValue("order_remark"),
                    ordercomment = item.GetValue("order_comment"),
                    crdate = item.GetValue("cr_date"),
                    crname = item.GetValue("cr_name"),
                    updatedate = item.GetValue("update_date"),
                    updatename = item.GetValue("update_name"),
                    retail_class = item.GetValue("order_class"),
                    selltype = item.GetValue("selltype"),
                    retail_weather = item.GetValue("order_weather"),
                    retail_temperature = item.GetValue("order_temperature"),
                    retail_receipt = item.GetValue("order_receipt"),
                    retail_card = item.GetValue("order_card"),
                    merchant_id = item.GetValue("merchant_id")
                }, pos);
            }
        }
        /// <summary>
        /// 借货单录入保存明细数据
        /// </summary>
        [ApiAttr("business.order.sub.borrowsave", "借货单保存订单明细")]
        public void SaveSub_back()
        {
            // Saves the posted lines through SaveBorrowOrder whatever the order's d_type, unlike
            // SaveSub, which sends d_type 9 orders to SaveOrderByPreSell.
            string code = base.self.Get("code").Value;
            base.self.CheckStringParams("销售单号", code);

            DAOrder oInst = new DAOrder();
            DbObject o =new DbObject();
            using (DbBase db = base.self.GetDbBase())
            {
               o = oInst.GetOrder(db, code);
            }

            SaveBorrowOrder(code);
        }
        /// <summary>
        /// Reads the order's d_type on a short-lived connection, then saves on a new connection
        /// inside the chosen method. d_type 9 goes to SaveOrderByPreSell with its pre-sale checks;
        /// every other value goes to SaveOrder.
        /// </summary>
        [ApiAttr("business.order.sub.save", "保存订单明细")]
        public void SaveSub()
        {
            string code = self.Get("code").Value;
            self.CheckStringParams("销售单号", code);

            DAOrder oInst = new DAOrder();
            DbObject order = new DbObject();
            using (DbBase db = self.GetDbBase())
            {
                order = oInst.GetOrder(db, code);
            }
            if (order.GetInt32("d_type") == 9)
            {
                SaveOrderByPreSell(code);
            }
            else
            {
                SaveOrder(code);
            }
        }

        /// <summary>
        /// Saves order lines, then recomputes staff and header totals. The filter_cx_by_xprice_run
        /// parameter switches to a recalculation-only mode that leaves the stored lines in place.
        /// </summary>
        public void SaveOrder(string code)
        {
            DAOrder oInst = new DAOrder();
            // With filter_cx_by_xprice_run, the stored lines are repriced by refreshX_Price and no
            // posted lines are read; this mode opens no transaction.
            using (DbBase db = self.GetDbBase())
            {
                // 读取参数
                if (self.Params.CheckParameter("filter_cx_by_xprice_run"))
                {
                    // 抹零;不行就重算折扣额，重算明细与单头汇总
                    oInst.refreshX_Price(db, code);
                    oInst.addOrderEmp(db, code);
                    //重算明细与单头汇总
                    BLRefreshSummary domain = new BLRefreshSummary();
                    domain.RefreshOrderFooter(db, code);
                }
                else
                {
                    // The posted array must be the order's full set of lines. All existing lines
                    // are deleted first, so a line missing from the array is removed and an empty
                    // array leaves the order with no lines.
                    DbArray data = self.GetDbArray;
                    db.BeginCommittableTransaction();
                    oInst.delOrderSub(db, code);
                    foreach (DbObject item in data)
                    {
                        // Line ids and states come from the client here. discount and s_price are
                        // read as decimals, and every other value passes through as sent.
                        var orderSub = new
                        {
                            id = item.GetValue("id"),
                            states = item.GetValue("states"),
                            code = code,
                            clothing_id = item.GetValue("clothing_id"),
                            style_id = item.GetValue("style_id"),
                            color_id = item.GetValue("color_id"),
                            nums = item.GetValue("nums"),
                            j_cost = item.GetValue("j_cost"),
                            j_price = item.GetValue("j_price"),
                            x_price = item.GetValue("x_price"),
                            discount = item.GetDecimal("discount"),
                            s_price = item.GetDecimal("s_price"),
                            back = item.GetValue("back"),
                            comment = item.GetValue("comment"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate,
                            emp_id = item.GetValue("emp_id"),
                            t_dis = item.GetValue("t_dis"),
                            t_price = item.GetValue("t_price"),
                            t_sums = item.GetValue("t_sums"),
                            fcalcprice = item.GetValue("fcalcprice"),
                            fcalcsums = item.GetValue("fcalcsums"),
                            sc_discount = item.GetValue("sc_discount"),
                            sc_price = item.GetValue("sc_price"),
                            sc_sums = item.GetValue("sc_sums"),
                            acc_price = item.GetValue("acc_price"),
                            acc_sums = item.GetValue("acc_sums"),
                            vipcentum = item.GetValue("vipcentum"),
                            by_stock_out= item.GetValue("by_stock_out")
                        };
                        oInst.insertOrderSub(db, orderSub);
                    }

                    // RefreshOrderFooter must follow the inserts and addOrderEmp, so the header
                    // totals come from the new lines.
                    oInst.addOrderEmp(db, code);

                    //重算明细与单头汇总
                    BLRefreshSummary domain = new BLRefreshSummary();
                    domain.RefreshOrderFooter(db, code);

                    db.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Same flow as SaveOrder, with one difference in the lines: each gets a new id from
        /// self.NewId and states 0. Ids and states sent by the client are ignored, and every resave
        /// produces new line ids.
        /// </summary>
        public void SaveBorrowOrder(string code)
        {
            DAOrder oInst = new DAOrder();
            using (DbBase db = self.GetDbBase())
            {
                // 读取参数
                if (self.Params.CheckParameter("filter_cx_by_xprice_run"))
                {
                    // 抹零;不行就重算折扣额，重算明细与单头汇总
                    oInst.refreshX_Price(db, code);
                    oInst.addOrderEmp(db, code);
                    //重算明细与单头汇总
                    BLRefreshSummary domain = new BLRefreshSummary();
                    domain.RefreshOrderFooter(db, code);
                }
                else
                {
                    DbArray data = self.GetDbArray;
                    db.BeginCommittableTransaction();
                    oInst.delOrderSub(db, code);
                    foreach (DbObject item in data)
                    {
                        // A fresh id per line means a client cannot address these lines by the ids
                        // it sent.
                        var orderSub = new
                        {
                            id = self.NewId,
                            states = 0,
                            code = code,
                            clothing_id = item.GetValue("clothing_id"),
                            style_id = item.GetValue("style_id"),
                            color_id = item.GetValue("color_id"),
                            nums = item.GetValue("nums"),
                            j_cost = item.GetValue("j_cost"),
                            j_price = item.GetValue("j_price"),
                            x_price = item.GetValue("x_price"),
                            discount = item.GetDecimal("discount"),
                            s_price = item.GetDecimal("s_price"),
                            back = item.GetValue("back"),
                            comment = item.GetValue("comment"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate,
                            emp_id = item.GetValue("emp_id"),
                            t_dis = item.GetValue("t_dis"),
                            t_price = item.GetValue("t_price"),
                            t_sums = item.GetValue("t_sums"),
                            fcalcprice = item.GetValue("fcalcprice"),
                            fcalcsums = item.GetValue("fcalcsums"),
                            sc_discount = item.GetValue("sc_discount"),
                            sc_price = item.GetValue("sc_price"),
                            sc_sums = item.GetValue("sc_sums"),
                            acc_price = item.GetValue("acc_price"),
                            acc_sums = item.GetValue("acc_sums"),
                            vipcentum = item.GetValue("vipcentum"),
                            by_stock_out = item.GetValue("by_stock_out")
                        };
                        oInst.insertOrderSub(db, orderSub);
                    }

                    oInst.addOrderEmp(db, code);

                    //重算明细与单头汇总
                    BLRefreshSummary domain = new BLRefreshSummary();
                    domain.RefreshOrderFooter(db, code);

                    db.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Pre-sale version of SaveOrder. Before inserting, it requires all posted items to fall
        /// under exactly one pre-sale type. It also requires each item to match a pre-sale plan for
        /// this order and depot. Any violation throws a ResultException naming the items. Each
        /// stored line carries the plan's pay_scale in vipcentum and its adv_sub_id.
        /// </summary>
        public void SaveOrderByPreSell(string code)
        {
            DAOrder oInst = new DAOrder();
            using (DbBase db = self.GetDbBase())
            {
                // 读取参数
                if (self.Params.CheckParameter("filter_cx_by_xprice_run"))
                {
                    // 抹零;不行就重算折扣额，重算明细与单头汇总
                    oInst.refreshX_Price(db, code);
                    oInst.addOrderEmp(db, code);
                    //重算明细与单头汇总
                    BLRefreshSummary domain = new BLRefreshSummary();
                    domain.RefreshOrderFooter(db, code);
                }
                else
                {
                    DbArray data = self.GetDbArray;
                    db.BeginTransaction();
                    oInst.delOrderSub(db, code);

                    string depot_id = self.Depot_Id;
                    // The session depot is required here because both plan lookups below are made
                    // per depot.
                    self.CheckStringParams("店铺编号", depot_id);

                    string temp_table = self.GetTempTable;
                    // A temp table named by self.GetTempTable receives the item ids, so
                    // ExistsAdvanceRetailStyleType can join on them in one query.
                    db.Execute($"CREATE TABLE {temp_table}(clothing_id BIGINT)");

                    // Groups by clothing_id to remove duplicates, so three lines of the same item
                    // become one row.
                    var clothingIds = (from g in data group g by g.GetString("clothing_id") into e select new { clothing_id = e.Key }).ToList();

                    DbArray param_data = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(clothingIds));
                    db.InsertDbArry(temp_table, param_data);

                    DbArray dbjson = oInst.ExistsAdvanceRetailStyleType(db, temp_table, depot_id);

                    // Collapses the type rows to distinct type_name values, and exactly one is
                    // required. For example, one item of type 有货预售 (in stock) and one of 无货预售 (out
                    // of stock) give two, and the save is refused.
                    var dbArr = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson((
                                 from g in dbjson
                                 group g by g.GetString("type_name")
                                 into e
                                 select new { type_name = e.Key }
                               ).ToList()));

                    if (dbArr.Count != 1)
                    {
                        // The error lists the barcodes found under each of the two types, so the
                        // user can see which items to split into another order.
                        var arr1 = (from x in dbjson where x.GetString("type_name")== "有货预售" select x.GetString("clothingid")).ToArray();
                        var arr2 = (from x in dbjson where x.GetString("type_name") == "无货预售" select x.GetString("clothingid")).ToArray();
                        var txt = new StringBuilder();
                        txt.AppendLine("无货预售和有货预售明细不能同时存在一张单据中，请拆单处理！");
                        txt.AppendLine("有货预售：【"+ string.Join("】【", arr1)+"】");
                        txt.AppendLine("无货预售：【"+ string.Join("】【", arr2) +"】");
                        throw new ResultException(txt.ToString());
                    }

                    foreach (DbObject item in data)
                    {
                        var clothing_id = item.GetString("clothing_id");

                        // Looked up per posted line, not per distinct item, so the same item on
                        // two lines is checked twice.
                        DbObject dbobj = oInst.ExistsAdvanceRetailStyle(db, code, depot_id, clothing_id);

                        if (dbobj.Count <= 0)
                        {
                            DbObject clothingItem = oInst.getClothingInfo(db, clothing_id);
                            // A line with no matching plan row throws with the item's barcode; the
                            // Commit below is skipped, so lines already inserted in this loop are
                            // not committed.
                            throw new ResultException($"【{clothingItem.GetString("clothingid")}】条码:不存在预售活动方案中或者销售日期不在活动范围内！");
                        }
                        else
                        {
                            // pay_scale is stored in vipcentum, and adv_sub_id links the line to
                            // its plan row. fcalcprice and fcalcsums are read as decimals here,
                            // unlike SaveOrder.
                            var pay_scale = dbobj.GetDecimal("pay_scale");
                            string adv_sub_id = dbobj.GetString("adv_sub_id");
                            var orderSub = new
                            {
                                id = item.GetValue("id"),
                                states = item.GetValue("states"),
                                code = code,
                                clothing_id = item.GetValue("clothing_id"),
                                style_id = item.GetValue("style_id"),
                                color_id = item.GetValue("color_id"),
                                nums = item.GetValue("nums"),
                                j_cost = item.GetValue("j_cost"),
                                j_price = item.GetValue("j_price"),
                                x_price = item.GetValue("x_price"),
                                discount = item.GetDecimal("discount"),
                                s_price = item.GetDecimal("s_price"),
                                back = item.GetValue("back"),
                                comment = item.GetValue("comment"),
                                cr_name = self.UserName,
                                cr_date = self.GetDate,
                                emp_id = item.GetValue("emp_id"),
                                t_dis = item.GetValue("t_dis"),
                                t_price = item.GetValue("t_price"),
                                t_sums = item.GetValue("t_sums"),
                                fcalcprice = item.GetDecimal("fcalcprice"),
                                fcalcsums = item.GetDecimal("fcalcsums"),
                                sc_discount = item.GetValue("sc_discount"),
                                sc_price = item.GetValue("sc_price"),
                                sc_sums = item.GetValue("sc_sums"),
                                acc_price = item.GetValue("acc_price"),
                                acc_sums = item.GetValue("acc_sums"),
                                vipcentum = pay_scale,//预售占订金比例
                                adv_sub_id = adv_sub_id,
                            };
                            oInst.insertOrderSub(db, orderSub);
                        }
                    }

                    oInst.addOrderEmp(db, code);

                    //重算明细与单头汇总
                    BLRefreshSummary domain = new BLRefreshSummary();
                    domain.RefreshOrderFooter(db, code);

                    db.Commit();
                }
            }
        }

        /// <summary>
        /// Deletes the whole order by id inside its own transaction; the id is validated under the
        /// label 销售单号 first.
        /// </summary>
        [ApiAttr("business.order.item.del", "删除订单")]
        public void DelOrder()
        {
            using (DbBase db = self.GetDbBase())
            {
                string code = self.Get("id").Value;
                self.CheckStringParams("销售单号", code);

                DAOrder oInst = new DAOrder();

                db.BeginTransaction();
                oInst.delOrder(db, code);
                db.Commit();
            }
        }

        /// <summary>
        /// Removes one line by its id through BLOrderDomain.DelSub; the id is passed on without a
        /// check here.
        /// </summary>
        [ApiAttr("business.order.sub.del", "删除订单明细")]
        public void DelSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                BLOrderDomain o = new BLOrderDomain(self.Params);
                o.DelSub(db, id);
            }
        }

        /// <summary>
        /// Routes staff assignment by the order's state. A d_type 9 order with states 1, chk_sure 1
        /// and sure 0 goes to AddOrderEmpByTakeGood, any other d_type 9 order to
        /// AddOrderEmpByPreSell, and everything else to AddOrderEmp. The three targets compute the
        /// same split.
        /// </summary>
        [ApiAttr("business.order.employee.add", "添加营业员")]
        public CloudDataEntity AddEmployee()
        {
            DAOrder oInst = new DAOrder();

            string code = self.Get("code").Value;
            self.CheckStringParams("订单编号", code);

            DbObject order = null;
            using (DbBase db = self.GetDbBase())
            {
                order = oInst.GetOrder(db, code);
            }

            //筛选单头类型
            int dtype = self.Get("filter_dtype").AsInt32;
            if (order.GetInt32("d_type") == 9)
            {
                if (order.GetInt32("states") == 1 && order.GetInt32("chk_sure") == 1 && order.GetInt32("sure") == 0)
                    return AddOrderEmpByTakeGood();
                else
                    return AddOrderEmpByPreSell();
            }
            else return AddOrderEmp();
        }

        /// <summary>
        /// Replaces the order's staff rows with one row per posted employee and splits the spsums
        /// parameter among them. Each employee but the last gets the even share truncated to two
        /// decimals. The last gets whatever remains, so the shares always add up to spsums exactly.
        /// </summary>
        public CloudDataEntity AddOrderEmp()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string code = self.Get("code").Value;
            self.CheckStringParams("订单编号", code);
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();
                // Each posted element carries the employee in id and a display name in value.
                DbArray data = self.GetDbArray;
                db.BeginTransaction();
                // Old rows are deleted first, so an empty array clears all staff for the order.
                oInst.delOrderEmp(db, new { code = code });
                int count = data.Count;
                decimal newTotal;
                newTotal = 0;
                newTotal = self.Get("spsums").ToDecimal();
                decimal oldTotal;
                oldTotal = 0;
                decimal val;
                val = 0;
                int i = 1;
                foreach (DbObject item in data)
                {
                    if (i == count)
                        val = (newTotal - oldTotal);
                    else
                    {
                        // For example, spsums 100 with three employees gives 33.33, 33.33 and 100
                        // - 66.66 = 33.34. Truncation goes toward zero, so -100 gives -33.33,
                        // -33.33 and -33.34. With one employee the last-employee branch is taken
                        // at once, and that employee gets the full amount.
                        val = Math.Truncate((newTotal / (decimal)count) * 100) / 100;
                        oldTotal += val;
                    }
                    var orderemp = new
                    {
                        id = self.NewId,
                        code = code,
                        emp_id = item.GetString("id"),
                        sums = val,
                        cr_name = self.UserName,
                        cr_date = self.GetDate
                    };
                    self.TableInsert(db, "u_orderemp", orderemp);
                    i++;
                }
                db.Commit();
                // Data returns the posted names joined with commas; for example, two employees
                // named A and B give "A,B".
                string[] ss = data.AsArray<string>("value");
                entity.Data = string.Join(",", ss);
            }
            return entity;
        }

        /// <summary>
        /// 预售收银修改营业员信息
        /// </summary>
        public CloudDataEntity AddOrderEmpByPreSell()
        {
            // Same deletion and split as AddOrderEmp: shares truncated to two decimals, with the
            // remainder on the last employee.
            CloudDataEntity entity = new CloudDataEntity();
            string code = self.Get("code").Value;
            self.CheckStringParams("订单编号", code);
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();
                DbArray data = self.GetDbArray;
                db.BeginTransaction();
                oInst.delOrderEmp(db, new { code = code });
                int count = data.Count;
                decimal newTotal = self.Get("spsums").ToDecimal();
                decimal oldTotal = 0;
                decimal val = 0;
                int i = 1;
                foreach (DbObject item in data)
                {
                    if (i == count)
                        val = (newTotal - oldTotal);
                    else
                    {
                        val = Math.Truncate((newTotal / (decimal)count) * 100) / 100;
                        oldTotal += val;
                    }
                    var orderemp = new
                    {
                        id = self.NewId,
                        code = code,
                        emp_id = item.GetString("id"),
                        sums = val,
                        cr_name = self.UserName,
                        cr_date = self.GetDate
                    };
                    self.TableInsert(db, "u_orderemp", orderemp);
                    i++;
                }
                db.Commit();
                string[] ss = data.AsArray<string>("value");
                entity.Data = string.Join(",", ss);
            }
            return entity;
        }

        /// <summary>
        /// 取货单修改营业员
        /// </summary>
        public CloudDataEntity AddOrderEmpByTakeGood()
        {
            // Same deletion and split as AddOrderEmp: truncated even shares, with the remainder on
            // the last employee.
            CloudDataEntity entity = new CloudDataEntity();
            string code = self.Get("code").Value;
            self.CheckStringParams("订单编号", code);
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();
                DbArray data = self.GetDbArray;
                db.BeginTransaction();
                oInst.delOrderEmp(db, new { code = code });
                int count = data.Count;
                decimal newTotal;
                newTotal = 0;
                newTotal = self.Get("spsums").ToDecimal();
                decimal oldTotal;
                oldTotal = 0;
                decimal val;
                val = 0;
                int i = 1;
                foreach (DbObject item in data)
                {
                    if (i == count)
                        val = (newTotal - oldTotal);
                    else
                    {
                        val = Math.Truncate((newTotal / (decimal)count) * 100) / 100;
                        oldTotal += val;
                    }
                    var orderemp = new
                    {
                        id = self.NewId,
                        code = code,
                        emp_id = item.GetString("id"),
                        sums = val,
                        cr_name = self.UserName,
                        cr_date = self.GetDate
                    };
                    self.TableInsert(db, "u_orderemp", orderemp);
                    i++;
                }
                db.Commit();
                string[] ss = data.AsArray<string>("value");
                entity.Data = string.Join(",", ss);
            }
            return entity;
        }

        /// <summary>
        /// Looks up a scanned barcode for the order screen and returns the item with price and
        /// stock. An inactive style, colour or size refuses the scan. So does a style listed in
        /// b_style_depot for the session depot when P1002051 is on. Prices come from the depot's
        /// price rules and stock from getClothingStock, plus shared stock when the depot's P1126 is
        /// set. An unknown barcode returns the empty lookup result as JSON.
        /// </summary>
        [ApiAttr("business.order.cloth.input", "订单扫描功能")]
        public CloudDataEntity GetClothing()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string cloth = self.Get("clothing").Value;
            string depot_id = self.Get("depot_id").Value;
            self.CheckStringParams("店铺编号", depot_id);
            self.CheckStringParams("条码", cloth);

            using (DbBase db = self.GetDbBase())
            {
                // 全角转半角
                if (cloth.Length != Encoding.Default.GetByteCount(cloth))
                {
                    // Reached when the byte count under Encoding.Default differs from the string
                    // length, which happens when the string contains characters encoded in more
                    // than one byte. ToDBC then maps full-width ASCII forms to normal ones, e.g.
                    // "ＡＢ１２" to "AB12"; other multi-byte characters pass through unchanged.
                    cloth = ToDBC(cloth);
                }

                DAOrder oInst = new DAOrder();
                DbObject clothing = oInst.getClothing(db, cloth);
                // Each of the three state checks that follow accepts only the value 1.
                if (clothing.Count > 0)
                {
                    // 款式,颜色,尺码规则判断
                    if (clothing.GetInt32("style_states") != 1)
                    {
                        base.self.ShowRaiseMessage("款式 " + clothing.GetString("styleid") + " 已停用，不允许此操作！");
                    }
                    if (clothing.GetInt32("color_states") != 1)
                    {
                        base.self.ShowRaiseMessage("款式的颜色 " + clothing.GetString("colorid") + " 已停用，不允许此操作！");
                    }
                    if (clothing.GetInt64("size_states") != 1L)
                    {
                        base.self.ShowRaiseMessage("款式的尺码 " + clothing.GetString("sizeid") + " 已停用，不允许此操作！");
                    }

                    //系统控制当前店铺不允许销售
                    if (base.self.SystemParams.GetBoolean("P1002051"))
                    {
                        // This query uses self.Depot_Id, while the price and stock lookups below
                        // use the depot_id parameter. A matching b_style_depot row means the style
                        // may not be sold there.
                        SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db, base.Self.Params);
                        sqlBuilder.AppendLine("select * from b_style_depot(nolock) where depot_id = @depot_id and style_id = @style_id;");
                        var dbstyledepot = sqlBuilder.QueryItem(new { depot_id = base.self.Depot_Id, style_id = clothing.GetString("style_id") });
                        if (dbstyledepot.Count > 0)
                        {
                            base.self.ShowRaiseMessage("款式 " + clothing.GetString("styleid") + " 系统控制当前店铺不允许销售！");
                        }
                    }
                    //取价方式
                    var depotStyleRetailPrice = new BLDepotStyleRetailPriceDomain(db, depot_id, clothing.GetString("clothing_id"));
                    // The returned price row overrides x_price, s_price, j_price and discount on
                    // the item, so the reply shows the depot-specific price.
                    var priceItem = depotStyleRetailPrice.GetPrice();

                    clothing.Set("x_price", priceItem.GetDecimal("x_price"));
                    clothing.Set("s_price", priceItem.GetDecimal("s_price"));
                    clothing.Set("j_price", priceItem.GetDecimal("j_price"));
                    clothing.Set("discount", priceItem.GetDecimal("discount"));

                    // 获取挂单货品库存信息
                    var dboj = new { depot_id = depot_id, clothing_id = clothing.GetString("clothing_id") };
                    // The same stock figure is returned under both stock_num and k_num.
                    int num = oInst.getClothingStock(db, dboj);
                    clothing.Set("stock_num", num);
                    clothing.Set("k_num", num);
                    //获取店铺使用共享库存时的可用库存
                    DbObject oDepot = SystemParamsHelper.GetDepotParams(self.Depot_Id);
                    // P1126 is a depot parameter read for the session depot. When it is set, the
                    // shared stock available for the item is added as share_k_nums.
                    if (oDepot.GetBoolean("P1126"))
                    {
                        var shareWhere = new
                        {
                            clothing_id = clothing.GetString("clothing_id"),
                        };
                        int nums2 = oInst.getClothShareStock(db, shareWhere);
                        clothing.Set("share_k_nums", nums2);//门店当前缺货数 但本门店可用库存为当前缺货数
                    }
                }
                entity.Data = JsonHelper.ModelToJson(clothing);
            }
            return entity;
        }

        [ApiAttr("business.order.retail.presell.auto", "预售订单自动取货")]
        public CloudDataEntity OrderPreSellAutoTakeGood()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DbArray dbarry = new DbArray();
            // Selects d_type 9 orders with states 1, chk_sure 1 and sure 0 whose set_date falls
            // before the end of today. It then drops any order that has at least one line linked
            // to a u_presellsub row of d_type 1, so an order mixing such lines is left out as a
            // whole.
            using (DbBase db = self.GetDbBase())
            {
                //取当天时间之前的销售单据
                dbarry = db.Query(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,a.set_date,ISNULL(qhsums, 0) AS qhsums,a.cr_user,a.cr_name,a.cr_date
INTO #temp
FROM dbo.u_order AS a
WHERE a.d_type = 9
AND ISNULL(a.states, 0) = 1
AND ISNULL(a.chk_sure, 0) = 1
AND ISNULL(a.sure, 0) = 0
AND a.set_date < CONVERT(VARCHAR(10), GETDATE() ,126)+' 23:59:59:888'
ORDER BY a.cr_date

--删除无货预售
DELETE a
FROM #temp AS a
INNER JOIN (
    SELECT t1.code
    FROM dbo.u_ordersub AS t1
    INNER JOIN #temp AS t2 ON t1.code = t2.id
    INNER JOIN dbo.u_presellsub AS t3 ON t1.adv_sub_id = t3.id
    WHERE ISNULL(t3.d_type, 0) = 1
    GROUP BY t1.code
) AS b ON a.id = b.code

SELECT * FROM #temp AS a");//ISNULL(t3.d_type,0) = 1  0有货  1无货
            }

            // Each remaining order is processed separately with its own connections. A failure in
            // one order is written to that order's auto_presell_comment, and the loop goes on to
            // the next.
            foreach (DbObject item in dbarry)
            {
                // obj_user, built from the order's cr_user and cr_name, is passed to every Invoke
                // below as the acting user.
                DbObject obj_user = new DbObject();
                obj_user.Add("UserId", item.GetString("cr_user"));
                obj_user.Add("UserName", item.GetString("cr_name"));
                /********取货单是系统生成，用户只可以查看，不可以制单，审核。数据必须在上传时已审核，但在参数设置中需增加系统时间与取货时间差***********/

                /*
                 * 1、生成取货单
                 * 2、更新取货单商品明细
                 * 3、更新取货单收款方式
                 * 4、更新取货单营业员
                 * 5、更新取货单后合计
                 */


                #region 第一步：收银前检查该单据是否已经生成取货单，如果生成则直接跳过，不执行
                using (DbBase db_check = self.GetDbBase())
                {
                    // If a d_type -9 order with cz_id equal to this order already exists, the
                    // order is skipped, so running the job again does not create a second pickup.
                    if (db_check.ExistsSql("SELECT TOP 1 1 FROM u_order AS t1 WHERE t1.cz_id = @id AND t1.d_type = -9", new { id = item.GetString("id") }))
                    {
                        continue;
                    }
                }
                #endregion;

                DateTime time = DateTime.Now;
                bool retailSureRes = false;//收银结果
                string id = item.GetString("id");//单据编号
                string DateString = Convert.ToDateTime(self.GetDate).ToShortDateString().ToString();
                string timeString = Convert.ToDateTime(item.GetDateTime("set_date")).ToLongTimeString().ToString();
                string useTime = DateString + " " + timeString;
                // The pickup date combines today's date with the pre-sale's time of day; for
                // example, a pre-sale set at 14:30:00 gives today at 14:30:00. The round trip
                // through short-date and long-time strings relies on the same culture for
                // formatting and parsing.
                DateTime set_date = Convert.ToDateTime(useTime);//更改取货单日期为该预售单开始日期
                string new_id = "";//取货单编号
                // Both flags are only written into the comment texts of the generated documents.
                bool b_dk_use = SystemParamsHelper.GetParams().GetBoolean("P1009039");//是否使用抵扣
                bool b_dtkUse = SystemParamsHelper.GetParams().GetBoolean("P1009040");//是否使用代金券
                #region 2.1 生成取货单

                PostHelper phorder_add = new PostHelper();
                phorder_add.AddItem("id", id);
                phorder_add.AddItem("set_date", set_date.ToString());
                phorder_add.AddItem("comment", $"预售自动取货:[P1009039:{b_dk_use.ToString()}],[P1009040:{b_dtkUse.ToString()}]");
                // Step 1: business.advance.order.item.add creates the pickup order for this
                // pre-sale. On success its Data is the pickup id used by every later step.
                CloudDataEntity order_add = phorder_add.Invoke(self, "business.advance.order.item.add", new DbArray(), obj_user);

                #endregion

                #region 2.2 更新取货单商品明细

                // Each step's Success decides the path. A failure records the message on the
                // pre-sale and ends this order's processing; a success nests the next step inside.
                bool order_add_success = order_add.Success;

                if (!order_add_success)
                {
                    using (DbBase db = self.GetDbBase())
                    {
                        // Failure texts are stored on the pre-sale order. A message longer than
                        // 4000 characters is cut to its first 3000, while one of up to 4000 is
                        // kept whole. No pickup exists yet at this step, so nothing is deleted.
                        db.Execute("UPDATE a SET a.auto_presell_comment = @comment FROM u_order AS a WHERE id = @id", new { comment = "取货单生成：" + (order_add.MessageInfo.Length > 4000 ? order_add.MessageInfo.Substring(0, 3000) : order_add.MessageInfo), id = id });
                    }
                }
                else
                {
                    // new_id is the pickup order id returned by step 1; every later call and every
                    // cleanup refers to it.
                    new_id = order_add.Data;
                    PostHelper phorder_subsave = new PostHelper();
                    phorder_subsave.AddItem("id", id);
                    phorder_subsave.AddItem("new_id", new_id);
                    // Step 2 copies the lines; the call gets both the pre-sale id and the new
                    // pickup id.
                    CloudDataEntity order_subsave = phorder_subsave.Invoke(self, "business.advance.order.sub.save", new DbArray(), obj_user);

                    bool order_subsave_success = order_subsave.Success;

                    if (!order_subsave_success)
                    {
                        // From this step on, every failure deletes the pickup order through
                        // DeletePreSellTakeGood before the message is recorded. The pre-sale keeps
                        // its state, so the next run picks it up again.
                        DeletePreSellTakeGood(new_id, obj_user);
                        using (DbBase db = self.GetDbBase())
                        {
                            db.Execute("UPDATE a SET a.auto_presell_comment = @comment FROM u_order AS a WHERE id = @id", new { comment = "取货单明细保存：" + (order_subsave.MessageInfo.Length > 4000 ? order_subsave.MessageInfo.Substring(0, 3000) : order_subsave.MessageInfo), id = id });
                        }
                    }
                    else
                    {
                        #endregion

                        #region 2.3 获取取货单单据

                        string order_sums = "";

                        PostHelper phorder_get = new PostHelper();
                        phorder_get.AddItem("id", new_id);
                        phorder_get.AddItem("d_type", "-9");
                        // Step 3 reads the pickup header through QueryOrder in this class.
                        CloudDataEntity order_get = phorder_get.Invoke(self, "business.order.item.get", new DbArray(), obj_user);

                        bool order_get_success = order_get.Success;

                        if (!order_get_success)
                        {
                            DeletePreSellTakeGood(new_id, obj_user);
                            using (DbBase db = self.GetDbBase())
                            {
                                db.Execute("UPDATE a SET a.auto_presell_comment = @comment FROM u_order AS a WHERE id = @id", new { comment = "取货单获取：" + (order_get.MessageInfo.Length > 4000 ? order_get.MessageInfo.Substring(0, 3000) : order_get.MessageInfo), id = id });
                            }
                        }
                        else
                        {
                            // order_sums is the header JSON of the pickup order as returned by
                            // QueryOrder; it feeds the checkout step.
                            order_sums = order_get.Data;

                            #endregion

                            #region 2.4 收款方式添加

                            string skfs_data = "";
                            PostHelper phorder_get_skfs = new PostHelper();
                            phorder_get_skfs.AddItem("system_menu_id", "2001002");//收银权限
                            phorder_get_skfs.AddItem("code", "2001");
                            // Step 4 loads the payment methods through system.lookup.skfs.get.
                            CloudDataEntity order_get_skfs = phorder_get_skfs.Invoke(self, "system.lookup.skfs.get", new DbArray(), obj_user);
                            bool getskfssuccess = order_get_skfs.Success;
                            if (!getskfssuccess)
                            {
                                DeletePreSellTakeGood(new_id, obj_user);
                                using (DbBase db = self.GetDbBase())
                                {
                                    db.Execute("UPDATE a SET a.auto_presell_comment = @comment FROM u_order AS a WHERE id = @id", new { comment = "收款方式获取：" + (order_get_skfs.MessageInfo.Length > 4000 ? order_get_skfs.MessageInfo.Substring(0, 3000) : order_get_skfs.MessageInfo), id = id });
                                }
                            }
                            else
                            {
                                DbArray getskfskdata = JsonHelper.JsonToDbArray(order_get_skfs.Data);
                                DbArray dataskfs = new DbArray();
                                foreach (var items in getskfskdata)
                                {
                                    DbObject tempData = new DbObject();
                                    tempData.Add("id", items.GetString("id"));
                                    tempData.Add("skfsname", items.GetString("name"));
                                    // Only the method named 现金 (cash) gets an amount: the order's
                                    // qhsums. Every other method is passed without a sums entry,
                                    // so only the cash row carries an amount. Without a method of
                                    // that name, no payment carries the amount.
                                    if (items.GetString("name") == "现金")
                                        tempData.Add("sums", item.GetDecimal("qhsums"));
                                    tempData.Add("editing", items.GetString("editing"));
                                    tempData.Add("xjprice", items.GetString("xjprice"));
                                    tempData.Add("byfcalc", items.GetString("byfcalc"));
                                    tempData.Add("byfacc", items.GetString("byfacc"));
                                    tempData.Add("by_shortcut", "F1");
                                    dataskfs.Add(tempData);
                                }
                                // skfs_data is the payment list serialised in the shape OrderSure
                                // reads: id, skfsname, sums, byfcalc and related flags.
                                skfs_data = JsonHelper.ModelToJson(dataskfs);

                                #endregion

                                #region 2.5 更新取货单营业员
                                DbArray dboj = new DbArray();
                                using (DbBase db = self.GetDbBase())
                                {
                                    // Step 5 picks staff: the pre-sale's own staff with their
                                    // names, or, if it has none, one employee of the pre-sale's
                                    // depot.
                                    dboj = db.Query(@"
SELECT a.emp_id AS id,b.name AS value
FROM u_orderemp AS a 
INNER JOIN dbo.b_employe AS b ON a.emp_id = b.id
WHERE a.code = @id", new { id = id });

                                    if (dboj.Count == 0)
                                    {
                                        dboj = db.Query(@"
SELECT TOP 1 a.id,a.name AS value
FROM dbo.b_employe AS a 
WHERE a.depot_id = (SELECT TOP 1 t1.depot_id FROM dbo.u_order AS t1 WHERE t1.id = @id)", new { id = id });
                                    }

                                }
                                PostHelper phorder_get_oe = new PostHelper();
                                phorder_get_oe.AddItem("system_menu_id", "2001002");//收银权限
                                // spsums is set to qhsums, so the whole pickup amount is split
                                // among the chosen staff.
                                phorder_get_oe.AddItem("spsums", item.GetDecimal("qhsums").ToString());//订单汇总 结算金额
                                phorder_get_oe.AddItem("code", new_id);
                                // The staff rows travel as the posted array, each with id and
                                // value, which is the shape AddOrderEmp reads.
                                CloudDataEntity order_get_oe = phorder_get_oe.Invoke(self, "business.order.employee.add", dboj, obj_user);
                                bool order_get_oe_success = order_get_oe.Success;

                                if (!order_get_oe_success)
                                {
                                    DeletePreSellTakeGood(new_id, obj_user);//营业员的添加失败
                                    using (DbBase db = self.GetDbBase())
                                    {
                                        db.Execute("UPDATE a SET a.auto_presell_comment = @comment FROM u_order AS a WHERE id = @id", new { comment = "取货单据营业员添加：" + (order_get_oe.MessageInfo.Length > 4000 ? order_get_oe.MessageInfo.Substring(0, 3000) : order_get_oe.MessageInfo), id = id });
                                    }
                                }
                                else
                                {

                                #endregion

                                #region 2.6单据收银

                                    PostHelper phorder_get_retail = new PostHelper();
                                    phorder_get_retail.AddItem("system_menu_id", "2001002");//收银权限
                                    phorder_get_retail.AddItem("by_no_centum", "0");//是否关闭会员积分
                                    phorder_get_retail.AddItem("by_out_balance", "0");//反充值抵扣
                                    phorder_get_retail.AddItem("usedj_sums", "");//订金使用
                                    // Step 6 runs checkout on the pickup with filter_dtype 0, an
                                    // empty ticket list and the cash-only payment data built
                                    // above.
                                    phorder_get_retail.AddItem("order_sums", order_sums);//单据
                                    phorder_get_retail.AddItem("skfs_data", skfs_data);//收款方式
                                    phorder_get_retail.AddItem("filter_dtype", "0");//筛选单据类型
                                    phorder_get_retail.AddItem("order_ticket", "[]");//代金券券码
                                    phorder_get_retail.AddItem("by_emp_set", "0");

                                    // business.order.retail.sure is OrderSure in this class.
                                    CloudDataEntity order_get_retail = phorder_get_retail.Invoke(self, "business.order.retail.sure", new DbArray(), obj_user);//取货单收银

                                    bool order_get_retail_success = order_get_retail.Success;

                                    if (!order_get_retail_success)
                                    {
                                        DeletePreSellTakeGood(new_id, obj_user);
                                        using (DbBase db = self.GetDbBase())
                                        {
                                            db.Execute("UPDATE a SET a.auto_presell_comment = @comment FROM u_order AS a WHERE id = @id", new { comment = "取货单据收银：" + (order_get_retail.MessageInfo.Length > 4000 ? order_get_retail.MessageInfo.Substring(0, 3000) : order_get_retail.MessageInfo), id = id });
                                        }
                                    }
                                    else
                                    {
                                        PostHelper phry_add = new PostHelper();
                                        phry_add.AddItem("id", new_id);
                                        phry_add.AddItem("date", useTime.ToString());
                                        phry_add.AddItem("type", "1");
                                        phry_add.AddItem("comment", $"预售自动取货生成销售单:[P1009039:{b_dk_use.ToString()}],[P1009040:{b_dtkUse.ToString()}]");

                                        // Step 7 calls OrderBuildReport with the pickup id. For a
                                        // d_type -9 order, that method continues with the order
                                        // returned by GetOrderByAdvenceRetail.
                                        CloudDataEntity order_to_retail_add = phry_add.Invoke(self, "business.order.retail.add", new DbArray(), obj_user);
                                        bool order_to_retail_add_success = order_to_retail_add.Success;
                                        if (!order_to_retail_add_success)
                                        {
                                            using (DbBase db = self.GetDbBase())
                                            {
                                                // Checkout has already succeeded at this point, so
                                                // the pickup is kept and no_insert_retail is set to
                                                // 1 on the pre-sale along with the message.
                                                db.Execute("UPDATE a SET a.no_insert_retail = 1 FROM u_order AS a WHERE id = @id", new { id = id });
                                                db.Execute("UPDATE a SET a.auto_presell_comment = @comment FROM u_order AS a WHERE id = @id", new { comment = "生成销售单：" + (order_to_retail_add.MessageInfo.Length > 4000 ? order_to_retail_add.MessageInfo.Substring(0, 3000) : order_to_retail_add.MessageInfo), id = id });
                                            }
                                        }
                                        else
                                        {
                                            using (DbBase db = self.GetDbBase())
                                            {
                                                //修改销售单营业员为取货单营业员
                                                if (dboj.Count > 0)
                                                {
                                                    // Reads the new sales document's id from the JSON in
                                                    // Data and sets its emp_id and ss_empid to the first
                                                    // chosen staff member.
                                                    db.Update("u_retail", new { emp_id = dboj[0].GetString("id"), ss_empid = dboj[0].GetString("id") }, new { id = JsonHelper.JsonToDbObject(order_to_retail_add.Data).GetString("id") });
                                                }
                                            }
                                            phry_add = new PostHelper();
                                            phry_add.AddItem("id", new_id);
                                            phry_add.AddItem("date", useTime.ToString());
                                            phry_add.AddItem("type", "1");
                                            // Step 8 asks PesellToInventoryTz for a type 1
                                            // adjustment dated useTime. A failure is recorded, but
                                            // nothing is deleted.
                                            CloudDataEntity inventory_add = phry_add.Invoke(self, "business.order.presell.inventory.set", new DbArray(), obj_user);
                                            bool inventory_add_success = inventory_add.Success;
                                            if (!inventory_add_success)
                                            {
                                                using (DbBase db = self.GetDbBase())
                                                {
                                                    db.Execute("UPDATE a SET a.auto_presell_comment = @comment FROM u_order AS a WHERE id = @id", new { comment = "库存调整单生成：" + (inventory_add.MessageInfo.Length > 4000 ? inventory_add.MessageInfo.Substring(0, 3000) : inventory_add.MessageInfo), id = id });
                                                }
                                            }
                                        }
                                    }
                                    #endregion
                                }
                            }
                        }
                    }
                }
            }
            // The reply is always an empty entity. Per-order results are visible only through the
            // pickups created and auto_presell_comment.
            return entity;
        }
        /// <summary>
        /// 取货单如果出现失败则删除本次操作的取货单，原有单据保存不变
        /// </summary>
        /// <param name="id">取货单单据编号</param>
        private void DeletePreSellTakeGood(string id, DbObject obj_user)
        {
            // Invokes business.advance.order.item.del for the pickup id as the given user. The
            // extra false argument is passed through to Invoke, and the returned entity is not
            // examined.
            PostHelper phor_del = new PostHelper();
            phor_del.AddItem("id", id);
            CloudDataEntity order_del = phor_del.Invoke(self, "business.advance.order.item.del", new DbArray(), obj_user, false);
        }
        /// <summary>
        /// 订单收银确认
        /// </summary>
        [ApiAttr("business.order.retail.sure", "订单收银确认")]
        public CloudDataEntity OrderSure()
        {
            // Entry point for checkout. It first refuses an order that has both a sales scheme
            // with sales_type 1 and an activity with act_id 10 or 22. It then routes. filter_dtype
            // 9 goes to PreSellRetailSure. Otherwise the order from GetOrderByAdvenceRetail
            // decides: a d_type -9 order in states 1, chk_sure 1, sure 0 goes to
            // TakeGoodRetailSure, a d_type -9 order in any other state is refused, and all others
            // go to OrderRetailSure.
            DAOrder oInst = new DAOrder();

            // order_sums is the client's header JSON. Only its id is used here; the checkout
            // methods parse it again.
            DbObject item = JsonHelper.JsonToDbObject(self.Get("order_sums").Value);//订单编号

            string code = item.GetString("id");

            DbObject order = null;

            int dtype = self.Get("filter_dtype").AsInt32;
            using (DbBase db = self.GetDbBase())
            {
                // The routing order comes from GetOrderByAdvenceRetail, not GetOrder, so the
                // d_type and state tested below are those of the order it returns.
                order = oInst.GetOrderByAdvenceRetail(db, code);

                /****************判断是否有商城促销，商城促销不能订单收银*********************/

                if (db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_ordersalespro AS a
INNER JOIN dbo.u_salespro AS b ON a.salespro_id = b.id
WHERE a.code = @id
AND b.sales_type = 1", new { id = code }))
                {

                    // Both conditions must hold: a scheme with sales_type 1 alone, or activities
                    // 10 or 22 without such a scheme, does not block.
                    if (db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_ordersalesact AS a
INNER JOIN dbo.u_salespro_act AS b ON a.salesact_id = b.id
WHERE a.code = @id
AND (b.act_id = 10 OR b.act_id = 22)", new { id = code }))
                    {
                        self.ShowRaiseMessage("【调价促销活动】不支持商城促销，不允许此操作！");
                    }
                }
            }

            // filter_dtype comes from the request and is tested before the stored order, so a
            // request that sends 9 takes the pre-sale path whatever the order's d_type.
            if (dtype == 9)
            {
                return PreSellRetailSure();
            }
            else
            {
                if (order.GetInt32("d_type") == -9)
                {
                    // TakeGoodRetailSure receives the id of the order returned by
                    // GetOrderByAdvenceRetail and the posted code as the pickup id.
                    if (order.GetInt32("states") == 1 && order.GetInt32("chk_sure") == 1 && order.GetInt32("sure") == 0)
                        return TakeGoodRetailSure(order.GetString("id"), code);
                    else
                        throw new ResultException("未审批通过，不允许取货！");
                }
                else return OrderRetailSure();
            }
        }

        [ApiAttr("business.order.mallcard.dis.run", "执行商场卡折扣")]
        public CloudDataEntity RunMallCardDiscount()
        {
            // Tag tells the client the outcome. It stays -1 on every early return: blank or short
            // card number, unknown card, card not in states 1, or a discount of zero or less. It
            // becomes 1001 only after the discount step has run.
            CloudDataEntity entity = new CloudDataEntity();
            entity.Tag = -1;//如果使用失败的话，前端不需要调用此接口

            DbObject data = self.GetDbObject;
            using (var db = self.GetDbBase())
            {
                //销售单编号
                string orderID = data.GetString("id");
                //商场卡编号
                string mallCardID = data.GetString("mallcard_id");
                if (string.IsNullOrWhiteSpace(mallCardID))
                {
                    return entity;
                }
                // Card numbers shorter than ten characters are ignored without a message; for
                // example, a nine-character number returns Tag -1.
                if (mallCardID.Length < 10)//长度小于10不是会员编号
                {
                    return entity;
                }
                //取商场卡检查
                DAOrder oInst = new DAOrder();

                //根据传入参数商场卡编号查询商场卡信息
                DbObject mallCardItem = oInst.getMallCardItem(db, mallCardID);

                //如果没有查询到结果说明不存在该商场卡
                if (mallCardItem.IsEmpty())
                {
                    return entity;
                }
                //不是启用状态返回,0无效，1启用，-1终止
                if (mallCardItem.GetInt32("states") != 1)
                {
                    return entity;
                }
                //折扣为0返回
                decimal newDiscount = mallCardItem.GetDecimal("discount");
                if (newDiscount <= 0)
                {
                    return entity;
                }
                //折扣类型, 0适用全款式, 1适用款式分类, 2适用指定款式
                if (mallCardItem.GetInt32("d_type") == (int)EnumMallCardDiscountType.AllStyle)
                {
                    // The three d_type values select which lines get the card discount: all lines,
                    // lines of the card's style categories, or lines of its listed styles. A
                    // d_type matching none of them changes no line but still refreshes totals and
                    // returns 1001.
                    oInst.refreshOrderSubCarddis(db, orderID, newDiscount);
                }
                if (mallCardItem.GetInt32("d_type") == (int)EnumMallCardDiscountType.StyleTypeStyle)
                {
                    oInst.refreshOrderSubCarddis_1(db, orderID, newDiscount);
                }
                if (mallCardItem.GetInt32("d_type") == (int)EnumMallCardDiscountType.AssignStyle)
                {
                    oInst.refreshOrderSubCarddis_2(db, orderID, newDiscount);
                }
            

                //单头汇总计算
                BLRefreshSummary domain = new BLRefreshSummary();
                // Header totals are recomputed from the discounted lines before the reply is
                // built.
                domain.RefreshOrderFooter(db, orderID);
                string sql = "select id,discount,s_price from u_ordersub where code = @id";
                // The reply holds id, discount and s_price for every line of the order, not only
                // the changed ones.
                entity.Data = JsonHelper.AsJson(db.Query(sql, new { id = orderID }));
                entity.Tag = 1001;

                return entity;
            }
        }

        /// <summary>
        /// 订单直接收银，无商品明细取货,会员是否欠款问题，欠款LOG记录日志
        /// </summary>
        private CloudDataEntity OrderRetailSure()
        {
            // Checkout of a normal order. It validates stored value, shared stock, staff and
            // deposits. In one transaction it then records deposits, payments, tickets and totals
            // and marks the order checked and confirmed, with the sale date as check date. An
            // empty id, or an order that already has a sales document, returns an empty entity
            // without changes. After the commit it sends a deposit SMS when a deposit was used.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();

                DbObject item = JsonHelper.JsonToDbObject(self.Get("order_sums").Value);//订单编号

                string code = item.GetString("id");

                // by_out_balance turns on the mode in which a cash amount is booked into the
                // member's stored value; see the payment loop below.
                bool by_out_balance = self.Get("by_out_balance").AsBoolean;

                if (string.IsNullOrWhiteSpace(code))
                {
                    return entity;
                }
                if (oInst.existsRetail(db, code))
                {
                    return entity;
                }

                #region 收银相关计算

                // t1 is the stored header. Its set_date, vipuser_id and vipemp_id are used, while
                // most totals later come from the client's order_sums.
                DbObject t1 = oInst.getOrderItem(db, code);
                DbArray skfs_data = JsonHelper.JsonToDbArray(self.Get("skfs_data").Value);//收款方式
                DbArray ticket_data = JsonHelper.JsonToDbArray(self.Get("order_ticket").Value);//代金券
                decimal savebalance = decimal.Zero;// 储值支付费
                if (t1.GetDateTime("set_date").Date > DateTime.Now.Date)
                {
                    self.ShowRaiseMessage("销售日期不能大于今天，不允许此操作！");
                }
                // t2 sums the stored lines. Its spsums drives calcSums, and its quantity and cost
                // totals go onto the header.
                DbObject t2 = oInst.getSubSummany(db, code);
                bool nouse_balance = false;
                decimal usedjsums = decimal.Zero;
                // Payments by stored value (储值支付) and stored-value deduction (储值抵扣) are checked
                // against the member's account before anything is written; zero amounts skip the
                // check.
                foreach (DbObject item1 in skfs_data)
                {
                    if (item1.GetString("skfsname") == "储值支付")
                    {
                        if (item1.GetDecimal("sums") != decimal.Zero)
                        {
                            oInst.check_balance2(db, code, item1.GetDecimal("sums"), t1.GetString("vipuser_id"));
                            savebalance = savebalance + item1.GetDecimal("sums");
                            nouse_balance = true;
                        }
                    }
                    if (item1.GetString("skfsname") == "储值抵扣")
                    {
                        if (item1.GetDecimal("sums") != decimal.Zero)
                        {
                            oInst.check_waysums2(db, code, item1.GetDecimal("sums"), t1.GetString("vipuser_id"));
                            savebalance = savebalance + item1.GetDecimal("sums");
                            nouse_balance = true;
                        }
                    }
                    if (item1.GetString("skfsname") == "订金支付")
                    {
                        // The deposit payment amount (订金支付) caps how much of the selected deposits
                        // is drawn below. If several rows carry that name, the last one wins.
                        usedjsums = item1.GetDecimal("sums");
                    }
                }

                #region 共享库存

                // P1001108 enables the shared-stock rules. An order with lines marked by_stock_out
                // needs a depot and styles that take part in shared stock, plus a delivery
                // address. checkStockShare must report no shortage.
                if (self.SystemParams.GetBoolean("P1001108"))
                {
                    //款式是否跨店使用控制
                    if (db.ExistsSql("select top 1 1 from u_ordersub where code=@code and isnull(by_stock_out,0)=1", new { code = code }))
                    {
                        DbObject dptItem = oInst.GetDptItem(db, base.self.Depot_Id);
                        if (dptItem.IsEmpty())
                        {
                            self.ShowRaiseMessage("订单中包含缺货明细，但是本店未参与共享库存！");
                        }
                        DbArray styItems = oInst.GetStyItems(db, code);
                        if (styItems.Count > 0)
                        {
                            self.ShowRaiseMessage("订单中包含缺货明细，但是款式" + styItems[0].GetString("styleid") + "未参与共享库存！");
                        }

                        //判断是否选择地址
                        DbObject retailLogisticInfor = oInst.GetLogisticItem(db, code);
                        if (retailLogisticInfor.IsEmpty() || string.IsNullOrWhiteSpace(retailLogisticInfor.GetString("get_address")))
                        {
                            self.ShowRaiseMessage("订单中包含缺货明细，但是未找到收货信息，请重新录入会员选择地址！");
                        }
                    }

                    //判断共享库存是否足够的共享库存
                    DbArray stockshare = oInst.checkStockShare(db, code);
                    if (stockshare.Count > 0)
                    {
                        StringBuilder msg = new StringBuilder();
                        // The message lists every short barcode, one per line, after the fixed
                        // prefix.
                        msg.Append(string.Format("共享库存不足,SKU编号：", new object[0]));
                        foreach (DbObject item2 in stockshare)
                        {
                            msg.AppendLine(string.Format("{0}", item2.GetString("clothingid")));
                        }
                        self.ShowRaiseMessage(msg.ToString());
                    }
                }
                #endregion

                #region 参数控制：必须选择营业员
                // P1009012 makes at least one staff row mandatory before checkout.
                if (self.SystemParams.GetBoolean("P1009012"))
                {
                    if (!oInst.existsEmpList(db, code))
                    {
                        self.ShowRaiseMessage("【系统控制】无营业员不允许收银！");
                    }
                }
                #endregion

                //订金
                DbArray usedj_sums = JsonHelper.JsonToDbArray(self.Get("usedj_sums").Value);//使用的订金
                DbArray out_dj = new DbArray();
                bool use_dj = false;//是否存在使用订金
                                    //订金
                decimal djsums = decimal.Zero;
                if (usedj_sums != null)
                {
                    if (usedj_sums.Count > 0)
                    {
                        foreach (DbObject item1 in usedj_sums)
                        {
                            // Each selected deposit is validated first by check_user_retail_dj;
                            // entries with zero or negative use_sums are then skipped.
                            check_user_retail_dj(db, code, item1.GetString("id"), item1.GetDecimal("use_sums"));
                            if (item1.GetDecimal("use_sums") > decimal.Zero)
                            {
                                djsums += item1.GetDecimal("use_sums");
                                if (djsums < usedjsums)
                                {
                                    DbObject djInfo = new DbObject();
                                    djInfo.Add("id", item1.GetString("id"));
                                    djInfo.Add("use_sums", item1.GetDecimal("use_sums"));
                                    out_dj.Add(djInfo);
                                    use_dj = true;
                                }
                                else
                                {
                                    // Allocation fills the deposit payment in list order. Example:
                                    // a deposit payment of 150 with deposits A 100, B 80 and C 30.
                                    // A takes 100 (running total 100 < 150). B takes 150 + 80 -
                                    // 180 = 50. C gets 150 + 30 - 210 = -30 and is left out. An
                                    // entry that exactly reaches the payment takes its full amount
                                    // through this branch.
                                    decimal s2 = usedjsums + item1.GetDecimal("use_sums") - djsums;
                                    if (s2 > decimal.Zero)
                                    {
                                        DbObject djInfo = new DbObject();
                                        djInfo.Add("id", item1.GetString("id"));
                                        djInfo.Add("use_sums", s2);
                                        out_dj.Add(djInfo);
                                        use_dj = true;
                                    }
                                }

                            }
                        }
                    }
                }
                #endregion
                #region 收银
                // From here to the Commit every write belongs to one transaction. t3 collects the
                // header fields and is written once at the end.
                db.BeginTransaction();
                var t3 = new DbObject();
                // dk_use and dk_centum are copied to the header only when the client sets dk_use.
                if (item.GetBoolean("dk_use"))
                {
                    t3.Add("dk_use", item.GetBoolean("dk_use"));
                    t3.Add("dk_centum", item.GetValue("dk_centum"));
                }
                //删除定金使用
                db.Delete("u_orderdjuse", new { code = code });
                // Existing deposit-use rows are deleted first. Each allocated deposit then gets
                // one u_orderdjuse row and one u_retaildjsub row with inout 1.
                if (out_dj.Count > 0)
                {
                    foreach (DbObject items in out_dj)
                    {
                        db.Insert("u_orderdjuse", new
                        {
                            id = self.NewId,
                            code = code,
                            retaildj_id = items.GetString("id"),
                            sums = items.GetDecimal("use_sums"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate
                        });
                        //订金使用明细
                        db.Insert("u_retaildjsub", new
                        {
                            id = self.NewId,
                            inout = 1,
                            retaildj_id = items.GetString("id"),
                            sums = items.GetDecimal("use_sums"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate,
                            code = code
                        });
                    }
                }

                // 1、收款方式
                oInst.clearSkfs(db, code);//删除原有收款方式

                decimal fcalcsums = decimal.Zero;

                decimal cSkfsSums = 0;

                // Payment rows were cleared just before. Each row with a nonzero amount is stored
                // again, except in by_out_balance mode as described next.
                foreach (DbObject item1 in skfs_data)
                {
                    decimal x = item1.GetDecimal("sums");
                    if (by_out_balance)
                    {
                        // In by_out_balance mode the cash row itself is not stored; its amount is
                        // remembered and booked on the next stored-value row instead. This happens
                        // only when the cash row comes before the stored-value row in skfs_data.
                        if (item1.GetString("skfsname") == "现金")
                        {
                            cSkfsSums = item1.GetDecimal("sums");
                        }
                        else if (item1.GetString("skfsname") == "储值支付" && cSkfsSums != decimal.Zero)
                        {
                            // The stored-value row is stored with the cash amount, not its own,
                            // and with the fixed comment for cash moved into stored value. For
                            // example, cash -50 followed by a stored-value row of 0 stores one row
                            // of -50.
                            oInst.insertSkfs(db, new
                            {
                                id = self.NewId,
                                code = code,
                                skfs_id = item1.GetString("id"),
                                sums = cSkfsSums,
                                byfcalc = item1.GetValue("byfcalc"),
                                byfacc = item1.GetValue("byfacc"),
                                card_sums = item1.GetValue("card_sums"),
                                bycard = item1.GetValue("bycard"),
                                cr_name = self.UserName,
                                cr_date = self.GetDate,
                                comment = "现金退入会员储值",
                                cz_id = item1.GetValue("cz_id")
                            });
                            t3.Add("vip_balance", cSkfsSums);
                            savebalance += cSkfsSums;
                            nouse_balance = true;
                        }
                        else
                        {
                            if (x != decimal.Zero)
                            {
                                oInst.insertSkfs(db, new
                                {
                                    id = self.NewId,
                                    code = code,
                                    skfs_id = item1.GetString("id"),
                                    sums = item1.GetValue("sums"),
                                    byfcalc = item1.GetValue("byfcalc"),
                                    byfacc = item1.GetValue("byfacc"),
                                    card_sums = item1.GetValue("card_sums"),
                                    bycard = item1.GetValue("bycard"),
                                    cr_name = self.UserName,
                                    cr_date = self.GetDate,
                                    comment = item1.GetValue("comment"),
                                    cz_id = item1.GetValue("cz_id")
                                });

                            }
                        }
                    }
                    else
                    {
                        if (x != decimal.Zero)
                        {
                            oInst.insertSkfs(db, new
                            {
                                id = self.NewId,
                                code = code,
                                skfs_id = item1.GetString("id"),
                                sums = item1.GetValue("sums"),
                                byfcalc = item1.GetValue("byfcalc"),
                                byfacc = item1.GetValue("byfacc"),
                                card_sums = item1.GetValue("card_sums"),
                                bycard = item1.GetValue("bycard"),
                                cr_name = self.UserName,
                                cr_date = self.GetDate,
                                comment = item1.GetValue("comment"),
                                cz_id = item1.GetValue("cz_id")
                            });

                        }
                    }



                    if (item1.GetString("skfsname") == "储值支付")
                    {
                        // vip_balance ends as the stored-value amount plus the cash moved in; in
                        // the example above, 0 + -50 = -50.
                        t3.Set("vip_balance", item1.GetDecimal("sums") + cSkfsSums);
                    }
                    if (item1.GetString("skfsname") == "储值抵扣")
                    {
                        t3.Add("vip_waysums", item1.GetValue("sums"));
                    }
                    // fcalcsums counts every byfcalc row, including a cash row that by_out_balance
                    // kept out of the payment table.
                    if (item1.GetBoolean("byfcalc"))
                    {
                        fcalcsums += item1.GetDecimal("sums");
                    }

                }

                // 更改原来汇总计算，按照收款方式折上折,v1.1.7版本
                // 1、 计算单头合计和明细合计相对应的，得出单头其他费用合计总和
                // 2 、 如果存在其他费用，计算最后的优惠合计，汇总在FCALCSUMS（在销售主表中对应的字段）中
                // 3 、 用FCALCSUMS 字段代表优惠金额（打印出的销售价格与优惠金额之差就是销售结算实际收银）
                oInst.calcSums(db, code, t2.GetDecimal("spsums"), fcalcsums, self.SystemParams.GetBoolean("P1009038"));

                //营业员校验
                if (self.SystemParams.GetBoolean("P1009006"))
                {
                    // With P1009006 on, the staff shares must equal the order amount. P1009005
                    // compares through getRetailFcalcAndEmpSums; otherwise
                    // getRetailSpSumsAndEmpSums is used, or its second variant when P1009033 is
                    // on. Any difference between s1 and s2, even 0.01, refuses the checkout.
                    if (self.SystemParams.GetBoolean("P1009005"))
                    {
                        DbObject empSums = oInst.getRetailFcalcAndEmpSums(db, code);
                        if (empSums.GetDecimal("s1") != empSums.GetDecimal("s2"))
                        {
                            self.ShowRaiseMessage("【参数控制】营业员业绩与实销金额不一致！");
                        }
                    }
                    else
                    {
                        DbObject empSums = oInst.getRetailSpSumsAndEmpSums(db, code);
                        if (self.SystemParams.GetBoolean("P1009033"))
                        {
                            empSums = oInst.getRetailSpSumsAndEmpSums2(db, code);
                        }
                        if (empSums.GetDecimal("s1") != empSums.GetDecimal("s2"))
                        {
                            self.ShowRaiseMessage("【参数控制】营业员业绩与结算金额不一致！");
                        }
                    }
                }

                // Without P1009006, addOrderEmp rebuilds the staff rows instead of checking them.
                if (!self.SystemParams.GetBoolean("P1009006"))
                {
                    oInst.addOrderEmp(db, code);//根据参数暂时关闭之，修改营业员明细后，POS执行本地与中心营业员的调整
                }


                // 4、销售单代金卷
                if (ticket_data.Count > 0)
                {
                    // Every ticket in order_ticket is attached to the order with its value; no
                    // check is made here.
                    foreach (DbObject item1 in ticket_data)
                    {
                        oInst.addTicket(db, new
                        {
                            ID = self.NewId,
                            Code = code,
                            vipTicket_Id = item1.GetString("id"),
                            Value = item1.GetValue("value"),
                            cr_date = self.GetDate,
                            cr_name = self.UserName
                        });
                    }
                }

                // 5、汇总汇总
                t3.Add("znums", t2.GetValue("znums"));
                // Quantity and cost totals come from the stored lines (t2); price, discount and
                // change totals come from the client's order_sums.
                t3.Add("spsums", t2.GetValue("spsums"));
                t3.Add("jcsums", t2.GetValue("jcsums"));
                t3.Add("jpsums", t2.GetValue("jpsums"));
                t3.Add("xpsums", item.GetValue("xpsums"));
                t3.Add("ssums", item.GetValue("ssums"));
                t3.Add("cxsums", item.GetValue("cxsums"));
                t3.Add("xjprice", item.GetValue("xjprice"));
                t3.Add("zlsums", item.GetValue("zlsums"));
                t3.Add("xssums", item.GetValue("xssums"));
                t3.Add("zt_sums", t2.GetDecimal("zt_sums"));
                t3.Add("fcalcsums", fcalcsums);
                t3.Add("scyh_sums", item.GetValue("scyh_sums"));
                t3.Add("by_emp_set", self.Get("by_emp_set").AsBoolean);
                t3.Add("by_out_balance", self.Get("by_out_balance").AsBoolean);//允许储值退出
                t3.Add("vip_emp_id", t1.GetValue("vipemp_id"));//会员归属营业员
                if (base.self.Params.CheckParameter("by_no_centum"))
                {
                    t3.Add("nocentum", base.self.Get("by_no_centum").AsBoolean);
                }

                t3.Add("chk_sure", 1);
                // Check and confirm dates are set to the order's sale date, not the current time.
                t3.Add("chk_date", t1.GetValue("set_date"));//审核日期为销售日期
                t3.Add("chk_user", self.UserId);
                t3.Add("chk_name", self.UserName);

                t3.Add("sure", 1);
                t3.Add("sure_date", t1.GetValue("set_date"));
                t3.Add("sure_user", self.UserId);
                t3.Add("sure_name", self.UserName);
                // One update writes all fields collected in t3 to the order.
                self.TableUpdate(db, "u_order", t3, new { id = code });//销售订单,修改销售单状态为已收银

                db.Commit();
                #endregion
                // The deposit SMS runs after the commit, so its failure cannot undo the checkout;
                // everything in the try block is best effort.
                if (use_dj)
                {
                    #region 短信发送会员订金使用
                    //**********订金使用发送短信
                    string dj_id = ((List<DbObject>)usedj_sums)[0].GetString("id");//使用的订金(仅限一笔,多笔订金并没有处理)

                    // Only the first selected deposit is used for the message, while vip_sums is
                    // the total drawn from all of them.
                    DbObject t7 = oInst.GetDjItem(db, dj_id);//获取订金信息

                    DbObject retaildj_info = oInst.GetRetaildjVipInfo(db, t7.GetString("vipcode"));//获取推送消息信息
                    retaildj_info.Add("type_name", "订金使用");
                    retaildj_info.Add("vip_sums", djsums);

                    SendSmsHelper sendsms_helper = new SendSmsHelper(db);
                    DateTime dt = DateTime.Now;
                    try
                    {
                        /****将要推送的消息放入队列****/
                        VipSendMSMHelp msMHelp = new VipSendMSMHelp();//获取参数类型
                        DbArray dbvssend = msMHelp.GetSmsParamType();
                        // The message type is found by matching d_type_name with the type name set
                        // above. If none matches, the index throws and the catch below drops the
                        // message.
                        string T_Type = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(dbvssend.Where(x => x.GetString("d_type_name") == retaildj_info.GetString("type_name")).ToArray()))[0].GetString("d_type");
                        DbObject paramobj = msMHelp.GetSmsPlatParam(db, T_Type);//获取消息推送平台配置信息
                        DbArray paraSmsArr = msMHelp.GetSmsPlatParamSub(db, paramobj.GetString("id"));
                        DbObject jsonObj = new DbObject();//会员推送信息

                        string mobtelp = retaildj_info.GetString("mobtel");

                        // With P1012004 on, the member's sms_phone, when filled, replaces the
                        // mobile number from the deposit record.
                        if (Self.SystemParams.GetBoolean("P1012004"))
                        {
                            DbObject vip_user = db.QueryItem("SELECT sms_phone FROM dbo.vip_user WHERE id = @vipuser_id", new { vipuser_id = t1.GetString("vipuser_id") });
                            if (!string.IsNullOrWhiteSpace(vip_user.GetString("sms_phone")))
                                mobtelp = vip_user.GetString("sms_phone");
                        }

                        string nambp = retaildj_info.GetString("name");
                        string vipcodep = retaildj_info.GetString("vipcode");
                        // code and lastcode are the last four characters of the number; a number
                        // ending 5678 gives 5678, and shorter numbers are used whole.
                        string codep = mobtelp.Length > 4 ? mobtelp.Substring(mobtelp.Length - 4, 4) : mobtelp;
                        decimal sumsap = retaildj_info.GetDecimal("vip_sums");
                        decimal balancebp = retaildj_info.GetDecimal("lastsums");
                        // jsonObj gets only the parameters configured for the template. dynObj
                        // below always carries every value plus TemplateParam_Type.
                        if (((List<DbObject>)paraSmsArr).Count > 0)
                        {
                            foreach (DbObject paramsub in paraSmsArr)
                            {
                                if (paramsub.GetString("param_name") == "name") jsonObj.Add("name", nambp);
                                if (paramsub.GetString("param_name") == "vipcode") jsonObj.Add("vipcode", vipcodep);
                                if (paramsub.GetString("param_name") == "mobtel") jsonObj.Add("mobtel", mobtelp);
                                if (paramsub.GetString("param_name") == "code") jsonObj.Add("code", codep);
                                if (paramsub.GetString("param_name") == "lastcode") jsonObj.Add("lastcode", codep);
                                if (paramsub.GetString("param_name") == "date") jsonObj.Add("date", dt);
                                if (paramsub.GetString("param_name") == "sums") jsonObj.Add("sums", sumsap);
                                if (paramsub.GetString("param_name") == "lastsums") jsonObj.Add("lastsums", balancebp);
                            }
                        }
                        DbObject dynObj = new DbObject();
                        dynObj.Add("name", nambp);
                        dynObj.Add("vipcode", vipcodep);
                        dynObj.Add("mobtel", mobtelp);
                        dynObj.Add("code", codep);
                        dynObj.Add("lastcode", codep);
                        dynObj.Add("date", dt);
                        dynObj.Add("sums", sumsap);
                        dynObj.Add("lastsums", balancebp);
                        dynObj.Add("TemplateParam_Type", T_Type);

                        // Fallback text with $-style fields, used when the platform content is
                        // empty or has a ${...} placeholder outside the known list.
                        string chk_str = "尊敬的$Vipname$Usex,您的现金卡$Vipcode于$Nowtime成功消费订金$Sums元,余额$LastSums元.";

                        /******消息推送******/

                        SendSmsPublic(db, chk_str, paramobj, dynObj, jsonObj);
                    }
                    catch (Exception)
                    {
                    }
                    #endregion
                }
            }
            // Data stays empty on every path through this method.
            return entity;
        }


        /// <summary>
        /// Builds the message text, sends it through the provider named by the SendSms setting,
        /// then logs the result. obj_param is the platform configuration, including the content
        /// template. obj_plat holds the values, and obj_paramsub the template parameters. With a
        /// provider name outside the three handled, nothing is sent and an empty result is logged
        /// through Add.
        /// </summary>
        private void SendSmsPublic(DbFactory db, string Fmt_Message, DbObject obj_param, DbObject obj_plat, DbObject obj_paramsub)
        {
            string TemplateParam = JsonHelper.ModelToJson(obj_paramsub);//发送短信参数
            string content = obj_param.GetString("content");

            if (!string.IsNullOrWhiteSpace(content))
            {
                bool bMatch = true;
                // Placeholders look like ${name}; each one found is replaced with the matching
                // value. For example, "Dear ${name}, used ${sums}" with name N and sums 30 gives
                // "Dear N, used 30".
                List<string> item = GetAllSubstring(content, "${", "}");
                foreach (string i in item)
                {
                    if (i == "name")
                        content = content.Replace("${name}", obj_plat.GetString("name"));
                    else if (i == "vipcode")
                        content = content.Replace("${vipcode}", obj_plat.GetString("vipcode"));
                    else if (i == "mobtel")
                        content = content.Replace("${mobtel}", obj_plat.GetString("mobtel"));
                    else if (i == "lastcode")
                        content = content.Replace("${lastcode}", obj_plat.GetString("lastcode"));
                    else if (i == "date")
                        content = content.Replace("${date}", obj_plat.GetDateTime("date").ToString("yyyy-MM-dd HH:mm:ss"));
                    else if (i == "sums")
                        content = content.Replace("${sums}", obj_plat.GetString("sums").ToString());
                    else if (i == "lastsums")
                        content = content.Replace("${lastsums}", obj_plat.GetString("lastsums").ToString());
                    else
                    {
                        // Any placeholder outside the list above, such as ${code}, stops the loop.
                        // The platform content is then dropped in favour of Fmt_Message.
                        bMatch = false;
                        break;
                    }
                }
                if (bMatch)
                {
                    Fmt_Message = content;
                }
            }
            // The helper is filled with phone, text, amounts and template data for the log entry
            // written at the end.
            SendSmsHelper sendsms_helper = new SendSmsHelper(db);
            /**短信平台配置信息**/
            sendsms_helper.Self = base.self;
            sendsms_helper.TelPhone = obj_plat.GetString("mobtel");
            sendsms_helper.Fmt_Message = Fmt_Message;
            sendsms_helper.SmsEntity.Vipcode = obj_plat.GetString("vipcode");
            sendsms_helper.SmsEntity.Sums = obj_plat.GetDecimal("sums");
            sendsms_helper.SmsEntity.LastSums = obj_plat.GetDecimal("lastsums");
            sendsms_helper.TemplateParam = TemplateParam;
            sendsms_helper.TemplateParam_Type = obj_plat.GetString("TemplateParam_Type");

            /*****获取消息推送信息*****/
            string result = "";
            // mandao sends the final text. aliyun and txyun send template parameters instead and
            // are skipped when obj_paramsub is empty.
            string SendSmsType= ConfigHelper.GetValue("SendSms");
            if (SendSmsType == "mandao")
            {
                ManDaoSmsSend manDaoSms = new ManDaoSmsSend(base.self.Params);
                ManDaoEntity manDaoEntity = new ManDaoEntity();
                manDaoEntity.mobile = obj_plat.GetString("mobtel");
                manDaoEntity.content = Fmt_Message;
                CloudDataEntity manD1 = manDaoSms.SendSms(db, manDaoEntity);
                result = manD1.MessageInfo;
            }
            else if (SendSmsType == "aliyun")
            {
                if (((Dictionary<string, object>)obj_paramsub).Count > 0)
                {
                    SendSmsPlat sendSMS = new SendSmsPlat();
                    result = sendSMS.GetSmsPlat(obj_plat.GetString("mobtel"), obj_param.GetString("accesskeyid"), obj_param.GetString("accesskeysecret"), obj_param.GetString("signname"), obj_param.GetString("templatecode"), TemplateParam);
                }
            }
            else if (SendSmsType == "txyun")
            {
                if (((Dictionary<string, object>)obj_paramsub).Count > 0)
                {
                    TencentSMSSend SMSSend = new TencentSMSSend();
                    List<string> contentList = new List<string>();
                    // For txyun, the parameter values become the positional template arguments, in
                    // the order the object yields them.
                    foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)obj_paramsub)
                    {
                        contentList.Add(item.Value.ToString());
                    }
                    DbObject dynObj = SMSSend.Send(obj_plat.GetString("mobtel"), contentList, "", obj_param.GetString("templatecode"));
                    result = dynObj.GetString("msg");
                }
            }

            // Only the exact result "OK" is logged through Add_Sure; everything else, including an
            // empty result, goes through Add.
            if (result == "OK")
            {
                sendsms_helper.Add_Sure(base.self.Params, obj_plat.GetDateTime("date"), result);
            }
            else
            {
                sendsms_helper.Add(base.self.Params, obj_plat.GetDateTime("date"), result);
            }

        }

        /// <summary>
        /// 预售收银
        /// 订单字段与自定义收银块不符可能会出问题
        /// </summary>
        private CloudDataEntity PreSellRetailSure()
        {
            // Checkout of a pre-sale order. It stores payments and totals, sets states 1 (and sure
            // 1 only with P1009039), and deducts the member's stored value, deduction amount and
            // points through AddBalanceAndCentum in the same transaction. An empty id, or an
            // existing sales document, returns an empty entity.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();

                DbObject obj = JsonHelper.JsonToDbObject(self.Get("order_sums").Value);

                string id = obj.GetString("id");
                if (string.IsNullOrWhiteSpace(id))
                {
                    return entity;
                }
                if (oInst.existsRetail(db, id))
                {
                    return entity;
                }
                DbArray skfs_data = JsonHelper.JsonToDbArray(self.Get("skfs_data").Value);
                DbArray ticket_data = JsonHelper.JsonToDbArray(self.Get("order_ticket").Value);
                DbObject t0 = oInst.getSubSummany(db, id);
                DbObject o = oInst.getOrderItem(db, id);
                // Stored value is checked with check_balance2 against the member, and the
                // stored-value deduction with check_waysums on the order; zero amounts are not
                // checked.
                foreach (DbObject item in skfs_data)
                {
                    if (item.GetString("skfsname") == "储值支付")
                    {
                        if (item.GetDecimal("sums") != decimal.Zero)
                        {
                            oInst.check_balance2(db, id, item.GetDecimal("sums"), o.GetString("vipuser_id"));
                        }
                    }
                    if (item.GetString("skfsname") == "储值抵扣")
                    {
                        if (item.GetDecimal("sums") != decimal.Zero)
                        {
                            oInst.check_waysums(db, id, item.GetDecimal("sums"));
                        }
                    }
                }

                #region 参数控制：必须选择营业员
                if (self.SystemParams.GetBoolean("P1009012"))
                {
                    if (!oInst.existsEmpList(db, id))
                    {
                        self.ShowRaiseMessage("【系统控制】无营业员不允许收银！");
                    }
                }
                #endregion

                #region 收银

                db.BeginTransaction();
                bool dk_use_data = false;
                decimal dk_centum_data = decimal.Zero;
                // The points deduction is written to the order and remembered for the account
                // posting at the end.
                if (obj.GetBoolean("dk_use"))
                {
                    oInst.updateOrder(db, new
                    {
                        dk_use = obj.GetBoolean("dk_use"),
                        dk_centum = obj.GetDecimal("dk_centum")
                    }, id);
                    dk_use_data = obj.GetBoolean("dk_use");
                    dk_centum_data = obj.GetDecimal("dk_centum");
                }

                // 1、收款方式
                oInst.clearSkfs(db, id);//删除原有收款方式
                decimal fcalcsums = decimal.Zero;
                decimal sumsVipBalance = decimal.Zero;//储值支付费
                decimal sumsVipWaySums = decimal.Zero;//储值抵扣费
                // Zero-amount rows are neither stored nor counted in fcalcsums.
                foreach (DbObject item in skfs_data)
                {
                    if (item.GetDecimal("sums") != decimal.Zero)
                    {
                        oInst.insertSkfs(db, new
                        {
                            id = self.NewId,
                            code = id,
                            skfs_id = item.GetString("id"),
                            sums = item.GetValue("sums"),
                            byfcalc = item.GetValue("byfcalc"),
                            byfacc = item.GetValue("byfacc"),
                            card_sums = item.GetValue("card_sums"),
                            bycard = item.GetValue("bycard"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate,
                            comment = item.GetValue("comment"),
                            cz_id = item.GetValue("cz_id")
                        });

                        if (item.GetBoolean("byfcalc"))
                        {
                            fcalcsums += item.GetDecimal("sums");
                        }
                        // Stored-value and deduction amounts are also written to the order's sums
                        // and vip_waysums columns; with several rows of one kind, the last amount
                        // is kept.
                        if (item.GetString("skfsname") == "储值支付")
                        {
                            oInst.editSums(db, new
                            {
                                sums = item.GetValue("sums")
                            }, id);
                            sumsVipBalance = item.GetDecimal("sums");
                        }
                        if (item.GetString("skfsname") == "储值抵扣")
                        {
                            oInst.editSums(db, new
                            {
                                vip_waysums = item.GetValue("sums")
                            }, id);
                            sumsVipWaySums = item.GetDecimal("sums");
                        }
                    }
                }

                //更改原来汇总计算，按照收款方式折上折,v1.1.7版本

                //1，计算单头合计和明细合计相对应的，得出单头其他费用合计总和
                //2，如果存在其他费用，计算最后的优惠合计，汇总在FCALCSUMS（在销售主表中对应的字段）中
                //3，用FCALCSUMS 字段代表优惠金额（打印出的销售价格与优惠金额之差就是销售结算实际收银）
                oInst.calcSums(db, id, t0.GetDecimal("spsums"), fcalcsums, self.SystemParams.GetBoolean("P1009038"));

                //营业员校验
                if (self.SystemParams.GetBoolean("P1009006"))
                {
                    // Same staff checks as OrderRetailSure, controlled by P1009006, P1009005 and
                    // P1009033.
                    if (self.SystemParams.GetBoolean("P1009005"))
                    {
                        DbObject empSums = oInst.getRetailFcalcAndEmpSums(db, id);
                        if (empSums.GetDecimal("s1") != empSums.GetDecimal("s2"))
                        {
                            self.ShowRaiseMessage("【参数控制】营业员业绩与实销金额不一致！");
                        }
                    }
                    else
                    {
                        DbObject empSums = oInst.getRetailSpSumsAndEmpSums(db, id);
                        if (self.SystemParams.GetBoolean("P1009033"))
                        {
                            empSums = oInst.getRetailSpSumsAndEmpSums2(db, id);
                        }
                        if (empSums.GetDecimal("s1") != empSums.GetDecimal("s2"))
                        {
                            self.ShowRaiseMessage("【参数控制】营业员业绩与结算金额不一致！");
                        }
                    }
                }

                // Without P1009006, addOrderEmp rebuilds the staff rows instead of checking them.
                if (!self.SystemParams.GetBoolean("P1009006"))
                {
                    oInst.addOrderEmp(db, id);
                }

                // 2、销售单代金卷
                if (ticket_data.Count > 0)
                {
                    foreach (DbObject item in ticket_data)
                    {
                        oInst.addTicket(db, new
                        {
                            ID = self.NewId,
                            Code = id,
                            vipTicket_Id = item.GetString("id"),
                            Value = item.GetValue("value"),
                            cr_date = self.GetDate,
                            cr_name = self.UserName
                        });
                    }
                }

                // 3、汇总汇总
                oInst.editSums(db, new
                {
                    znums = t0.GetValue("znums"),
                    spsums = t0.GetValue("spsums"),
                    jcsums = t0.GetValue("jcsums"),
                    jpsums = t0.GetValue("jpsums"),
                    xpsums = obj.GetValue("xpsums"),
                    ssums = obj.GetValue("ssums"),
                    cxsums = obj.GetValue("cxsums"),
                    xjprice = obj.GetValue("xjprice"),
                    zlsums = obj.GetValue("zlsums"),
                    xssums = obj.GetValue("xssums"),
                    zt_sums = t0.GetDecimal("zt_sums"),
                    fcalcsums = fcalcsums,
                    scyh_sums = obj.GetValue("scyh_sums"),
                    by_emp_set = self.Get("by_emp_set").AsBoolean
                }, id);
                // The header is reloaded after the total updates, so AddBalanceAndCentum sees the
                // current code, depot and member.
                DbObject o1 = oInst.GetOrder(db, id);//更加细致化，罗列各种数据
                int isuseCentum = 0;
                // P1009039 decides whether sure is set to 1 at checkout.
                if (self.SystemParams.GetBoolean("P1009039"))
                {
                    isuseCentum = 1;//参数控制
                }
                // no_centum and vip_valid_flag are set to 0 whatever the request sent.
                self.TableUpdate(db, "u_order", new
                {
                    states = 1,//销售订单修改为已收银
                    sure = isuseCentum,//审核人 已收银的情况下审核系统默认审核，因为业务与账的扣减需要,但是积分统计报表需要判断审核与未审核，按正常逻辑考虑为真是否更为妥当
                    no_centum = 0,//是否关闭会员积分
                    vip_valid_flag = 0//不因会员折扣处理金额
                }, new { id = id });
                /*
                 *修改储值余额,由于收了的储值会在销售那边保存，但并未在账户表中执行真实的储值扣减操作，因此需在此处执行一次，
                 * 修改账户表的储值余额，其他相关表由AddBalanceAndCentum方法处理
                 */
                DbObject t30 = new DbObject();
                // Amounts are negated before posting: stored value 200, deduction 50 and 300
                // points are posted as -200, -50 and -300.
                t30.Add("vip_balance", -1 * sumsVipBalance);
                t30.Add("vip_waysums", -1 * sumsVipWaySums);
                t30.Add("dk_use", dk_use_data);
                t30.Add("dk_centum", -1 * dk_centum_data);
                t30.Add("comment", "预售使用");
                // Runs inside the checkout transaction, so the account postings commit together
                // with the order update.
                AddBalanceAndCentum(db, o1, t30);
                db.Commit();
                #endregion
            }
            return entity;
        }

        /// <summary>
        /// Checkout of a pickup: id is the pre-sale order and new_id the pickup order. After
        /// validation it re-links lines between the two through UpdateOrderSubMerge and posts the
        /// pre-sale's stored adjustments. It records the posted payments on the pickup and the
        /// combined payments on the pre-sale. It recomputes totals and staff, and moves the
        /// pre-sale to states 2 with the pickup's date. It may also log a stored-value SMS record.
        /// </summary>
        private CloudDataEntity TakeGoodRetailSure(string id, string new_id)
        {
            CloudDataEntity entity = new CloudDataEntity();
            DAOrder oInst = new DAOrder();
            using (DbBase db = self.GetDbBase())
            {
                DbObject t1 = oInst.getOrderItem(db, id);
                DbArray skfs_data = JsonHelper.JsonToDbArray(self.Get("skfs_data").Value);
                DbArray ticket_data = JsonHelper.JsonToDbArray(self.Get("order_ticket").Value);
                DbObject obj = JsonHelper.JsonToDbObject(self.Get("order_sums").Value);
                // Checks run in a fixed order, each with its own message: pickup id present and
                // existing, its set_date allowed by check_setdate, pre-sale id present and
                // existing, and no sales document yet for the pre-sale.
                if (string.IsNullOrWhiteSpace(new_id))
                {
                    throw new ResultException("取货单编号为空或失效，请重新取货！");
                }
                if (!oInst.ExistsOrder(db, new_id))
                {
                    throw new ResultException("未找到取货单，请重新取货！");
                }
                //表示回单日期是否小于或等于锁单日期
                oInst.check_setdate(db, new_id);
                if (string.IsNullOrWhiteSpace(id))
                {
                    throw new ResultException("预售单编号为空或失效，请重新取货！");
                }
                if (!oInst.ExistsOrder(db, id))
                {
                    throw new ResultException("未找到预售单，请检查预售单据！");
                }
                if (oInst.existsRetail(db, id))
                {
                    throw new ResultException("一个预售订单只能对应一个销售单！");
                }
                // Every write from here to the Commit is one transaction.
                db.BeginTransaction();
                //修改预售订单明细的单据id
                oInst.UpdateOrderSubMerge(db, id, new_id);
                bool nouse_balance = false;
                decimal balanceSums = decimal.Zero;
                /***********储值支付的1、2必须在储值收款方式处理之前执行**********/
                //1、先储值与代金券退的需要回退,销售单子表退货与小于0的明细
                DbObject dbObj = oInst.GetOrder(db, id);
                // These four stored header values of the pre-sale become the adjustment passed to
                // AddBalanceAndCentum, which runs before the payment checks below.
                DbObject t40 = new DbObject();
                t40.Add("vip_balance", dbObj.GetDecimal("vip_balance"));
                t40.Add("vip_waysums", dbObj.GetDecimal("vip_waysums"));
                t40.Add("dk_use", dbObj.GetDecimal("dk_use"));
                t40.Add("dk_centum", dbObj.GetDecimal("dk_centum"));
                t40.Add("comment", "预售取货");
                AddBalanceAndCentum(db, dbObj, t40);
                /********储值支付数据处理完后再进行收款方式存取操作********/

                foreach (DbObject item1 in skfs_data)
                {
                    // Stored value is checked against the pre-sale id and the member; the
                    // deduction is checked against the pickup id. balanceSums totals both for the
                    // SMS.
                    if (item1.GetString("skfsname") == "储值支付")
                    {
                        if (item1.GetDecimal("sums") != decimal.Zero)
                        {
                            oInst.check_balance2(db, id, item1.GetDecimal("sums"), t1.GetString("vipuser_id"));
                            balanceSums += item1.GetDecimal("sums");
                            nouse_balance = true;
                        }
                    }
                    if (item1.GetString("skfsname") == "储值抵扣")
                    {
                        if (item1.GetDecimal("sums") != decimal.Zero)
                        {
                            oInst.check_waysums(db, new_id, item1.GetDecimal("sums"));
                            balanceSums += item1.GetDecimal("sums");
                            nouse_balance = true;
                        }
                    }
                }
                // 写入取货单收款方式
                foreach (DbObject item2 in skfs_data)
                {
                    // The pickup order gets its own copy of every posted payment with a nonzero
                    // amount.
                    if (item2.GetDecimal("sums") != decimal.Zero)
                    {
                        oInst.insertSkfs(db, new
                        {
                            id = self.NewId,
                            code = new_id,
                            skfs_id = item2.GetString("id"),
                            sums = item2.GetValue("sums"),
                            byfcalc = item2.GetValue("byfcalc"),
                            byfacc = item2.GetValue("byfacc"),
                            card_sums = item2.GetValue("card_sums"),
                            bycard = item2.GetValue("bycard"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate,
                            comment = item2.GetValue("comment")
                        });
                    }
                }
                // The posted payments go into one temp table. UpdateTempSkfs writes a second one,
                // from which GetOrderSkfs reads the rows re-inserted on the pre-sale.
                string tableName = self.GetTempTable;
                //插入销售单收款方式数据
                oInst.InsertOrderSkfs(db, skfs_data, tableName);
                //更新临时表中的收款方式定义
                string skfsTableName = self.GetTempTable;
                // UpdateTempSkfs takes the pre-sale id and the user name besides both table names.
                oInst.UpdateTempSkfs(db, id, self.UserName, tableName, skfsTableName);
                // 1、收款方式
                oInst.clearSkfs(db, id);//删除原有收款方式
                // The pre-sale's payment rows are cleared before the combined rows are read and
                // inserted again.
                DbArray resSkfsData = oInst.GetOrderSkfs(db, id, skfsTableName);
                decimal fcalcsums = decimal.Zero;
                decimal cSkfsSums = 0;
                // The combined rows are stored on the pre-sale. cSkfsSums totals the rows named 现金
                // (cash) and becomes the header ssums.
                foreach (DbObject item1 in resSkfsData)
                {
                    if (item1.GetDecimal("sums") != decimal.Zero)
                    {
                        oInst.insertSkfs(db, new
                        {
                            id = self.NewId,
                            code = id,
                            skfs_id = item1.GetString("skfs_id"),
                            sums = item1.GetValue("sums"),
                            byfcalc = item1.GetValue("byfcalc"),
                            byfacc = item1.GetValue("byfacc"),
                            card_sums = item1.GetValue("card_sums"),
                            bycard = item1.GetValue("bycard"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate,
                            comment = item1.GetValue("comment")
                        });
                        if (item1.GetBoolean("byfcalc"))
                        {
                            fcalcsums += item1.GetDecimal("sums");
                        }
                        if (item1.GetString("skfsname") == "储值支付")
                        {
                            oInst.editSums(db, new
                            {
                                sums = item1.GetValue("sums")
                            }, id);
                        }
                        if (item1.GetString("skfsname") == "储值抵扣")
                        {
                            oInst.editSums(db, new
                            {
                                vip_waysums = item1.GetValue("sums")
                            }, id);
                        }
                        if (item1.GetString("skfsname") == "现金")
                        {
                            cSkfsSums += item1.GetDecimal("sums");
                        }
                    }
                }
                //更改原来汇总计算，按照收款方式折上折,v1.1.7版本
                //1，计算单头合计和明细合计相对应的，得出单头其他费用合计总和
                //2，如果存在其他费用，计算最后的优惠合计，汇总在FCALCSUMS（在销售主表中对应的字段）中
                //3，用FCALCSUMS 字段代表优惠金额（打印出的销售价格与优惠金额之差就是销售结算实际收银）
                oInst.calcSums(db, id, decimal.Zero, fcalcsums, self.SystemParams.GetBoolean("P1009038"));
                //更新订单明细中营业员数据，预售订单现将预售单据的营业员数据更新至该单
                oInst.UpdateOrderEmp(db, id, new_id);
                //营业员控制
                if (self.SystemParams.GetBoolean("P1009012"))
                {
                    // The staff requirement is checked after UpdateOrderEmp, so it sees the staff
                    // as updated there.
                    if (!oInst.existsEmpList(db, id))
                    {
                        self.ShowRaiseMessage("【系统控制】无营业员不允许收银！");
                    }
                }
                //营业员校验
                if (self.SystemParams.GetBoolean("P1009006"))
                {
                    if (self.SystemParams.GetBoolean("P1009005"))
                    {
                        DbObject empSums = oInst.getRetailFcalcAndEmpSums(db, id);
                        if (empSums.GetDecimal("s1") != empSums.GetDecimal("s2"))
                        {
                            self.ShowRaiseMessage("【参数控制】营业员业绩与实销金额不一致！");
                        }
                    }
                    else
                    {
                        DbObject empSums = oInst.getRetailSpSumsAndEmpSums(db, id);
                        if (self.SystemParams.GetBoolean("P1009033"))
                        {
                            empSums = oInst.getRetailSpSumsAndEmpSums2(db, id);
                        }
                        if (empSums.GetDecimal("s1") != empSums.GetDecimal("s2"))
                        {
                            self.ShowRaiseMessage("【参数控制】营业员业绩与结算金额不一致！");
                        }
                    }
                }

                if (!self.SystemParams.GetBoolean("P1009006"))
                {
                    oInst.addOrderEmp(db, id);
                }


                // Points used are added to those stored on the pre-sale; 100 stored and 50 now
                // give 150.
                if (obj.GetBoolean("dk_use"))
                {
                    oInst.updateOrder(db, new
                    {
                        dk_use = obj.GetBoolean("dk_use"),
                        dk_centum = dbObj.GetDecimal("dk_centum") + obj.GetDecimal("dk_centum")
                    }, id);
                }
                //单品赠送单店铺/同品牌档案需要重新更新
                oInst.UpdateOrderScOrAcc(db, id);
                // Totals are read after UpdateOrderScOrAcc, so they include its changes. xpsums
                // and fcalcsums both take the byfcalc payment total.
                DbObject t3 = oInst.getSubSummany(db, id);
                oInst.editSums(db, new
                {
                    znums = t3.GetValue("znums"),
                    spsums = t3.GetValue("spsums"),
                    jcsums = t3.GetValue("jcsums"),
                    jpsums = t3.GetValue("jpsums"),
                    xpsums = fcalcsums,
                    ssums = cSkfsSums,
                    zt_sums = t3.GetDecimal("zt_sums"),
                    fcalcsums = fcalcsums,
                    by_emp_set = self.Get("by_emp_set").AsBoolean
                }, id);
                DbObject o = oInst.GetOrder(db, id);//更加细致化，罗列各种数据
                // The pickup's set_date becomes the pre-sale's sale, check and confirm date.
                DbObject o2 = oInst.GetOrder(db, new_id);
                //更新预售单状态
                self.TableUpdate(db, "u_order", new
                {
                    set_date = o2.GetValue("set_date"),//销售单日期与取货单日期保持一致，确保取货单报表信息的正确性
                    states = 2,//更改状态为已收银
                    chk_sure = 1,//更改已审核
                    chk_date = o2.GetValue("set_date"),
                    chk_user = self.UserId,
                    chk_name = self.UserName,
                    sure = 1,//更改已审核
                    sure_date = o2.GetValue("set_date"),//审核日期跟取货单单据日期保持一致
                    sure_user = self.UserId,
                    sure_name = self.UserName
                }, new { id = id });
                // Only when stored value was used: an SMS record is added with the amount spent
                // and the remaining balance account_balance + account_way - balanceSums, e.g. 500
                // + 100 - 200 = 400. Errors are swallowed.
                if (nouse_balance)
                {
                    try
                    {
                        DbObject DbVipUser = oInst.getOrderVipInfo(db, new_id);//获取推送消息信息

                        SendSmsHelper sendsms_helper = new SendSmsHelper(db);
                        /**短信平台配置信息**/
                        sendsms_helper.Self = base.self;
                        sendsms_helper.TelPhone = DbVipUser.GetString("mobtel");
                        sendsms_helper.Fmt_Message = "尊敬的$Vipname$Usex,您的现金卡$Vipcode于$Nowtime成功消费$Sums元,余额$LastSums元.";

                        /*****获取消息推送信息*****/
                        sendsms_helper.SmsEntity.Vipcode = DbVipUser.GetString("vipcode");
                        sendsms_helper.SmsEntity.Sums = balanceSums;
                        sendsms_helper.SmsEntity.LastSums = DbVipUser.GetDecimal("account_balance") + DbVipUser.GetDecimal("account_way") - balanceSums;
                        sendsms_helper.Add(this.Self.Params, DateTime.Now, "无");
                    }
                    catch
                    { }
                }
                db.Commit();
            }
            return entity;
        }
        /// <summary>
        /// 增加会员账户储值与积分，订单当中包含的对账户储值和积分的选择
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj_data">订单</param>
        /// <param name="obj_tz">调整数据</param>
        public void AddBalanceAndCentum(DbBase db, DbObject obj_data, DbObject obj_tz)
        {
            // Posts up to two confirmed account documents for the member of obj_data. A
            // stored-value document is posted when vip_balance or vip_waysums is nonzero, and a
            // points document when dk_use is true. Amounts are stored with the sign the caller
            // gives. Both documents are created, marked checked and confirmed with session stamps,
            // then handed to the account domain.
            DAOrder oInst = new DAOrder();
            DASystemFormBill systemBill = new DASystemFormBill();

            // A zero in both amounts skips the stored-value document entirely.
            if (obj_tz.GetDecimal("vip_balance") != decimal.Zero || obj_tz.GetDecimal("vip_waysums") != decimal.Zero)
            {
                // The session depot is preferred; the order's depot is used only when the session
                // has none.
                string depot_id = self.Depot_Id;
                if (string.IsNullOrWhiteSpace(depot_id))
                {
                    depot_id = obj_data.GetString("depot_id");
                }

                string id = self.NewId;
                // One id names the document and feeds GetID for its number. d_type is the pre-sale
                // type, and stateReason records that the document may not be reversed.
                var balance_1 = new
                {
                    id = id,
                    states = 0,
                    depot_id = depot_id,
                    code = systemBill.GetID(db, EnumFormType.VipBalanceCZ, self.UserId, id),
                    d_type = enum_vip_balance_d_type.预售,
                    set_date = self.GetDate,
                    comment = obj_tz.GetString("comment") + "储值，预售单号：" + obj_data.GetString("code"),
                    reversalReason = obj_tz.GetString("comment"),
                    stateReason = "该单据不允许反登帐",
                    crdte = self.GetDate,
                    crname = self.UserName,
                    cz_special = 0,//特殊储值
                    cz_disable = 0//禁止反储
                };
                /*
                 * 增加一笔储值单
                 */
                oInst.AddBalance(db, balance_1);

                // The detail row ties the member and both amounts to the document through code =
                // id.
                var balance_2 = new
                {
                    id = self.NewId,
                    code = id,
                    vipuser_id = obj_data.GetString("vipuser_id"),
                    sums = obj_tz.GetDecimal("vip_balance"),
                    vip_waysums = obj_tz.GetDecimal("vip_waysums"),
                    comment = obj_tz.GetString("comment")
                    //未一级账户储值单据中未写入以下用户、时间，判断后两操作会有影响，因此，在此添加修改操作
                    ,
                    cr_date = self.GetDate,
                    cr_name = self.UserName
                };
                oInst.AddBalanceSub(db, balance_2);

                // The document is set to states 2 with check and confirm stamps directly, before
                // RefreshVipBalanceRecord and VipBalanceRecordSure run on it.
                self.TableUpdate(db, "vip_balance", new
                {
                    states = 2,
                    chk_sure = 1,
                    chk_date = self.GetDate,
                    chk_user = self.UserId,
                    chk_name = self.UserName,
                    comment = obj_tz.GetString("comment"),
                    sure = 1,
                    sure_date = self.GetDate,
                    sure_user = self.UserId,
                    sure_name = self.UserName,
                    stateReason = obj_tz.GetString("comment")
                }, new { id = id });
                //刷新汇总
                BLRefreshSummary domain = new BLRefreshSummary();
                // RefreshVipBalanceRecord recomputes the document totals before
                // VipBalanceRecordSure processes it.
                domain.RefreshVipBalanceRecord(db, id);
                BLVipAccountDomain domain2 = new BLVipAccountDomain(base.self.Params);
                domain2.VipBalanceRecordSure(db, id);

            }

            // The points part is independent of the stored-value part; either or both may run.
            if (obj_tz.GetBoolean("dk_use"))
            {
                string id = self.NewId;
                var centum1 = new
                {
                    id = id,
                    states = 0,
                    code = systemBill.GetID(db, EnumFormType.JFCZ, self.UserId, id),
                    d_type = enum_vip_jfchange_d_type.预售,
                    set_date = self.GetDate,
                    comment = obj_tz.GetString("comment") + "积分，预售单号：" + obj_data.GetString("code"),
                    reversalReason = obj_tz.GetString("comment"),
                    crdte = self.GetDate,
                    crname = self.UserName,
                    changescalecenter = 0,
                    changescalevip = 0,
                    addrepeat = 0,
                    stateReason = "该单据不允许反登帐"
                };
                oInst.AddCentum(db, centum1);
                // dk_centum is passed on as a string, with the caller's sign, e.g. -300 from
                // PreSellRetailSure.
                var centum2 = new
                {
                    id = self.NewId,
                    code = id,
                    vipuser_id = obj_data.GetString("vipuser_id"),
                    centum = obj_tz.GetString("dk_centum"),
                    comment = obj_tz.GetString("comment"),
                    cr_date = self.GetDate,
                    cr_name = self.UserName
                };
                oInst.AddCentumSub(db, centum2);

                self.TableUpdate(db, "vip_jfchange", new
                {
                    states = 2,
                    chk_sure = 1,
                    chk_date = self.GetDate,
                    chk_user = self.UserId,
                    chk_name = self.UserName,
                    comment = obj_tz.GetString("comment"),
                    sure = 1,
                    sure_date = self.GetDate,
                    sure_user = self.UserId,
                    sure_name = self.UserName,
                    stateReason = obj_tz.GetString("comment")
                }, new { id = id });

                BLVipAccountDomain domain2 = new BLVipAccountDomain(base.self.Params);
                domain2.JFChangeSure(db, id);
            }
        }

        /**
        * 检测销售单使用订金合法性
        */
        private void check_user_retail_dj(Cloud.Public.DbBase db, string order_id, string retaildj_id, decimal sums)
        {
            // Refuses a deposit that no longer exists, is closed (ov_sure above 0), or has less
            // remaining than requested. ys_sums 80 with sums 100 is refused; 100 with 100 passes.
            DAOrder oInst = new DAOrder();
            DbObject t1 = oInst.getRetaildjSub(db, retaildj_id);
            if (t1.IsEmpty())
            {
                self.ShowRaiseMessage("订金单已删除，不允许此操作！");
            }
            if (t1.GetInt32("ov_sure") > 0)
            {
                self.ShowRaiseMessage("订金单已结案，不允许此操作！");
            }
            if (t1.GetDecimal("ys_sums") < sums)
            {
                self.ShowRaiseMessage("订金单余额不足，不允许此操作！");
            }
        }

        [ApiAttr("business.order.retail.add", "订单生成销售单业务处理")]
        public CloudDataEntity OrderBuildReport()
        {
            // Turns a paid order into a sales document. filter_dtype 9 returns at once without
            // building anything. For a d_type -9 order, the document is built for the order
            // returned by GetOrderByAdvenceRetail. An empty id or an existing sales document
            // returns an empty entity. The reply is the entity from
            // PublicOrderToRetail.OrderToRetail.
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            base.self.CheckStringParams("订单编号", id);
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();

                int filter_presell = self.Get("filter_dtype").AsInt32;

                // filter_dtype 9 returns the id in both Data and MessageInfo.
                if (filter_presell == 9)
                {
                    entity.Data = id;
                    entity.MessageInfo = id;
                    return entity;
                }

                DbObject order = oInst.GetOrder(db, id);

                // A d_type -9 order is replaced by the order from GetOrderByAdvenceRetail. If that
                // yields no id, the check below returns an empty entity.
                if (order.GetInt32("d_type") == -9)
                {
                    DbObject t1 = oInst.GetOrderByAdvenceRetail(db, id);
                    id = t1.GetString("id");
                }

                if (string.IsNullOrWhiteSpace(id))
                {
                    return entity;
                }
                // An order that already has a sales document returns an empty entity instead of
                // building a second one.
                if (oInst.existsRetail(db, id))
                {
                    return entity;
                }
                // giveSalesTickets opens its own DbBase, so the tickets it issues are written
                // outside the transaction begun here.
                db.BeginTransaction();
                //先发券再生成销售单单据
                giveSalesTickets(id);

                //生成销售单
                PublicOrderToRetail publicOrder = new PublicOrderToRetail();
                // OrderToRetail and JFHandle here come from PublicOrderToRetail, not from the
                // private methods of this class used by the offline upload.
                var result = publicOrder.OrderToRetail(db, id, self.Params);
                publicOrder.JFHandle(db, result.Data, self.Params);
                // ExistsReturnTmid runs in the same transaction, after points have been posted.
                this.ExistsReturnTmid(db, result.Data);
                db.Commit();
                // The shared-stock notification happens after the commit and uses the order id,
                // not the sales document id.
                OutStockOrderHandle(id);

                #region 2019-05-20 清管款优先结算成本
                try
                {
                    // With P1022011 on, each sales line's cost is recomputed: clearPrice = j_cost
                    // times the style's costxs, or 0 when the style has none. Lines whose style
                    // and colour have a special price get fssums = clearPrice and fcalcsums = that
                    // price; j_cost 50 with costxs 1.2 gives 60. Errors are swallowed.
                    if (self.SystemParams.GetBoolean("P1022011"))
                    {
                        DbArray retailSubs = oInst.GetRetailSub(db, result.Data);
                        foreach (var items in retailSubs)
                        {
                            var querys = oInst.QueryXs(db, items.GetString("style_id"));
                            string gljcsums = "0";
                            if (querys.Count > 0)
                            {
                                gljcsums = querys.GetString("costxs");
                            }
                            decimal clearPrice = decimal.Parse(items.GetString("j_cost")) * decimal.Parse(gljcsums);

                            var dbpriceJsgs = oInst.getStylecolorTjPricejg(db, self.Depot_Id, items.GetString("style_id"), items.GetString("color_id"));//判断是否为特价

                            if (dbpriceJsgs.Count > 0)
                            {
                                decimal tjprice = dbpriceJsgs.GetDecimal("s_price");

                                oInst.EditRetailSub(db, new { fssums = clearPrice, fcalcsums = tjprice }, new { id = result.Data, clothing_id = items.GetString("clothing_id") });
                            }
                        }
                    }
                    }
                catch (Exception)
                {
                }
                #endregion

                // The reply is the builder's entity; the earlier exits return an entity without
                // data.
                entity = result;
            }
            return entity;
        }

        [ApiAttr("business.order.info.get", "获取销售单主表明细等信息")]
        public CloudDataEntity GetOrderInfo()
        {
            // Returns one JSON object whose four fields are themselves JSON strings: the header,
            // lines, staff and payments of the sales document.
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            base.self.CheckStringParams("销售单号", id);
            using (DbBase db = self.GetDbBase())
            {
                DbObject orderInfo = new DbObject();
                DAOrder oInst = new DAOrder();
                orderInfo.Add("data_header", JsonHelper.ModelToJson(oInst.getRetail(db, id)));
                orderInfo.Add("data_sub", JsonHelper.ModelToJson(oInst.getRetailSub(db, id)));
                orderInfo.Add("data_emp", JsonHelper.ModelToJson(oInst.GetRetailEmp2(db, id)));
                orderInfo.Add("data_skfs", JsonHelper.ModelToJson(oInst.GetRetailSkfs2(db, id)));
                entity.Data = JsonHelper.ModelToJson(orderInfo);
            }
            return entity;
        }
        [ApiAttr("business.order.outindent.get", "获取销售单整单退货单据")]
        public CloudDataEntity GetOrderOutInfo()
        {
            // Returns the header and lines from getRetail3 and getRetailSub3, each as a JSON
            // string inside the reply object.
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            base.self.CheckStringParams("销售单号", id);
            using (DbBase db = self.GetDbBase())
            {
                DbObject orderInfo = new DbObject();
                DAOrder oInst = new DAOrder();
                var order = oInst.getRetail3(db, id);
                orderInfo.Add("data_header", JsonHelper.ModelToJson(order));
                orderInfo.Add("data_sub", JsonHelper.ModelToJson(oInst.getRetailSub3(db, id)));
                entity.Data = JsonHelper.ModelToJson(orderInfo);
            }
            return entity;
        }

        /// <summary>
        /// POS扫描券
        /// </summary>
        [ApiAttr("business.order.ticket.input.get", "收银时添加券")]
        public CloudDataEntity GetTickInput()
        {
            // Adds a scanned ticket to an order after a chain of checks, each refusing with its
            // own message. The checks cover depot and style limits, existence, value, stop state,
            // duplicate scan, form type, owner, member requirements, ticket type already on the
            // order, and minimum spend. On success the ticket is kept in Redis for 300 seconds,
            // stored on the order and returned as JSON.
            CloudDataEntity entity = new CloudDataEntity();
            string ticketcode = self.Get("ticket_code").Value;
            string vipuser_id = self.Get("vipuser_id").Value;//会员ID
            string order_id = self.Get("order_id").Value;
            string formtag = self.Get("form_tag").Value;
            int formdtype = self.Get("form_dtype").AsInt32;
            if (string.IsNullOrWhiteSpace(ticketcode))
            {
                base.self.ShowRaiseMessage("请输入优惠券！");
            }
            if (string.IsNullOrEmpty(order_id))
            {
                base.self.ShowRaiseMessage("订单编号不能为空！");
            }
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();

                DbObject ticket = oInst.getTickItem(db, ticketcode);

                var vipTicketOrder = oInst.GetOrder(db, order_id);

                // by_depot 1 on the ticket definition limits it to the depots listed in
                // vip_ticket_depot, and the order's own depot must be among them.
                if (db.ExistsSql("select  top 1 1 from vip_ticket where id=@ticket_id and by_depot=1", new { ticket_id = ticket.GetString("ticket_id") }))
                {
                    if (!db.ExistsSql("select top 1 1 from vip_ticket_depot a inner join u_order b on a.depot_id=b.depot_id where b.id=@order_id and a.code=@ticket_id ", new { order_id = order_id, ticket_id = ticket.GetString("ticket_id") }))
                    {
                        base.self.ShowRaiseMessage($"优惠券[{ticketcode}]已指定店铺,本店不能使用!");
                    }
                }

                // by_style 1 means the order must contain at least one listed style; any other
                // nonzero by_style means it must contain none of them.
                if (db.ExistsSql("select  top 1 1 from vip_ticket where id=@ticket_id and isnull(by_style,0)<>0", new { ticket_id = ticket.GetString("ticket_id") }))
                {
                    if (db.ExistsSql("select  top 1 1 from vip_ticket where id=@ticket_id and isnull(by_style,0)=1", new { ticket_id = ticket.GetString("ticket_id") }))
                    {
                        if (!db.ExistsSql("select top 1 1  from vip_ticket_style a inner join u_ordersub b on a.style_id=b.style_id where b.code=@order_id and a.code=@ticket_id", new { order_id = order_id, ticket_id = ticket.GetString("ticket_id") }))
                        {
                            base.self.ShowRaiseMessage($"优惠券[{ticketcode}]已指定款式,此订单未包含!");
                        }
                    }
                    else 
                    {
                        if (db.ExistsSql("select top 1 1  from vip_ticket_style a inner join u_ordersub b on a.style_id=b.style_id where b.code=@order_id and a.code=@ticket_id ", new { order_id = order_id, ticket_id = ticket.GetString("ticket_id") }))
                        {
                            base.self.ShowRaiseMessage($"优惠券[{ticketcode}]已排除指定款式,此订单包含排除款式");
                        }
                    }
                }

                if (ticket.IsEmpty())
                {
                    base.self.ShowRaiseMessage("优惠券不存在或已使用！");
                }
                if (ticket.GetDecimal("ticket_value") <= decimal.Zero)
                {
                    base.self.ShowRaiseMessage("券面值或折扣不能小于零！");
                }
                if (ticket.GetInt32("states") == (int)Enumstatus.Stop)//停用
                {
                    base.self.ShowRaiseMessage("优惠券已停用，不允许此操作！");
                }

                // The key joins form_tag and the ticket id, so the same ticket cannot be added
                // twice on one form while the key lives. DelTickInput removes the key.
                string key = base.self.GetRedisKey("depot.input.ticket.list", formtag + "." + ticket.GetString("id"));

                /************************判断券是否已有类似录入****************************/
                using (var redis = new RedisHelper())
                {
                    if (redis.ExistsKey(key))
                    {
                        base.self.ShowRaiseMessage("不可重复添加优惠券！");
                    }
                }


                // form_dtype 1001 accepts only discount tickets with a value of at most 1, such as
                // 0.85.
                if (formdtype == 1001)//复核验证
                {
                    if (ticket.GetInt32("ticktype_val") != (int)enum_vipTicket_ticktype.折扣券)
                    {
                        base.self.ShowRaiseMessage("请添加折扣券！");
                    }
                    if (ticket.GetDecimal("ticket_value") > 1M)
                    {
                        base.self.ShowRaiseMessage("折扣券值不允许大于1，折扣范围【0.01~1.00】！");
                    }
                }
                // form_dtype 0 refuses discount tickets; other form types skip both checks.
                if (formdtype == 0)//结算单据验证
                {
                    if (ticket.GetInt32("ticktype_val") == (int)enum_vipTicket_ticktype.折扣券)
                    {
                        base.self.ShowRaiseMessage("收银结算不允许添加折扣券！");
                    }
                }

                // A ticket issued to a member may be used only with that member's vipuser_id.
                if (!string.IsNullOrWhiteSpace(ticket.GetString("vipuser_id")))
                {
                    if (ticket.GetString("vipuser_id") != vipuser_id)
                    {
                        base.self.ShowRaiseMessage("优惠券属于其他会员，不可以使用！");
                    }
                }

                if (ticket.GetInt32("usetype") == (int)enum_vipTicket_usetype.限会员使用)
                {
                    if (string.IsNullOrWhiteSpace(vipuser_id))
                    {
                        base.self.ShowRaiseMessage("优惠券限会员使用，请录入会员！");
                    }
                }

                if (ticket.GetInt32("usetype") == (int)enum_vipTicket_usetype.会员限制发券)
                {
                    if (string.IsNullOrWhiteSpace(vipuser_id))
                    {
                        base.self.ShowRaiseMessage("优惠券限会员使用，请录入会员！");
                    }

                    // A member-limited ticket may be used only when the order's depot equals the
                    // member's home depot.
                    string sql = "select depot_id from vip_user (nolock) where id = @vipuser_id;";
                    var vip_user = db.QueryItem(sql, new { vipuser_id = vipuser_id });

                    if (vipTicketOrder.GetString("depot_id") != vip_user.GetString("depot_id"))
                    {
                        base.self.ShowRaiseMessage("优惠券仅限在会员归属店铺使用！");
                    }
                }

                // A second depot check, using the session depot through getTickDepot.
                if (ticket.GetInt32("by_depot") == 1)
                {
                    DbObject item2 = oInst.getTickDepot(db, ticket.GetString("ticket_id"), base.self.Depot_Id);
                    if (item2.IsEmpty())
                    {
                        base.self.ShowRaiseMessage("优惠券不可以在当前店铺使用！");
                    }
                }

                //检查是不是有同类型的单据
                if (oInst.existsOrderTickType(db, new { order_id = order_id, d_type = ticket.GetInt32("d_type") }))
                {
                    // Refuses when existsOrderTickType finds a ticket on this order for this
                    // ticket's d_type.
                    base.self.ShowRaiseMessage("不同类型的优惠券不允许同时使用！");
                }

                //使用优惠券最低消费金额判断
                if (ticket.GetDecimal("min_spsums") > 0)
                {
                    // Minimum spend compares spsums, or xpsums when min_spsums_type is 1; with
                    // min_spsums 200, an order of 180 is refused. The message always shows spsums.
                    decimal spsums1 = vipTicketOrder.GetDecimal("spsums");
                    string spsumsName = "结算金额";
                    if (ticket.GetInt32("min_spsums_type") == 1)//使用现价
                    {
                        spsums1 = vipTicketOrder.GetDecimal("xpsums");
                        spsumsName = "现价金额";
                    }

                    if (spsums1 < ticket.GetDecimal("min_spsums"))
                    {
                        base.self.ShowRaiseMessage($"优惠券[{ticketcode}]满[{ticket.GetDecimal("min_spsums")}]可使用，当前{spsumsName}[{vipTicketOrder.GetDecimal("spsums")}]，不可使用！");
                    }

                    //判断款式金额
                    if (ticket.GetInt32("by_style") == 1)
                    {
                        // For style-limited tickets, the spend on the listed styles must also
                        // reach the same minimum.
                        var dbItemss = oInst.getOrderSubTickSpSums(db, order_id, ticket.GetString("vip_ticket_id"));
                        decimal spsumsSubs = dbItemss.GetDecimal("spsums");
                        if (ticket.GetInt32("min_spsums_type") == 1)
                        {
                            spsumsSubs = dbItemss.GetDecimal("xpsums");
                        }
                        if (spsumsSubs < ticket.GetDecimal("min_spsums"))
                        {
                            base.self.ShowRaiseMessage($"优惠券[{ticketcode}]指定款式不满足金额[{ticket.GetDecimal("min_spsums")}]，款式金额[{spsumsSubs}]，不可使用！");
                        }
                    }
                }

                using (var redis = new RedisHelper())
                {
                    // The Redis key is written only after every check has passed.
                    redis.Set(key, JsonHelper.ModelToJson(ticket), 300);//失效时间300秒
                }

                // The ticket row is stored at once, so the order carries the ticket before
                // checkout.
                oInst.addorderTicket(db, new
                {
                    ID = base.self.NewId,
                    Code = order_id,
                    vipTicket_Id = ticket.GetString("id"),
                    Value = ticket.GetValue("ticket_value"),
                    cr_date = base.self.GetDate,
                    cr_name = base.self.UserName
                });

                entity.Data = JsonHelper.ModelToJson(ticket);
            }
            return entity;
        }

        /// <summary>
        /// POS删除券
        /// </summary>
        [ApiAttr("business.order.ticket.input.del", "收银时移除券")]
        public void DelTickInput()
        {
            // Removes the ticket from the order and deletes its Redis key, so the same ticket can
            // be scanned again at once instead of after 300 seconds.
            string ticket_id = self.Get("ticket_id").Value;
            string order_id = self.Get("order_id").Value;
            string formtag = self.Get("form_tag").Value;
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();
                oInst.delOrderTicket(db, new
                {
                    Code = order_id,
                    vipTicket_Id = ticket_id
                });
            }

            string key = base.self.GetRedisKey("depot.input.ticket.list", formtag + "." + ticket_id);
            /*****取消使用，从购物车中删除数据****/
            using (var redis = new RedisHelper())
            {
                if (redis.ExistsKey(key))
                {
                    redis.Remove(key);
                }
            }
        }

        /// <summary>
        /// 计算订单已使用券的优惠
        /// </summary>
        [ApiAttr("business.order.ticket.check.input", "收银时使用各种券")]
        public CloudDataEntity CheckInputTicket()
        {
            // Totals the tickets on an order for display. yh_sums is the sum of ticket values and
            // yh_type is 1, unless any ticket has dtype 3. Then yh_type is 3 and the total is
            // scaled by the order's discount ratio. No tickets gives an empty entity.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();
                string order_id = self.Get("order_id").AsString;
                var orderticket = oInst.getOrderTicket(db, order_id);
                if (orderticket.Count == 0)
                {
                    return entity;
                }
               
                // P1009054 allows one ticket per order; more throws a plain Exception rather than
                // a ResultException.
                var single_order = self.SystemParams.GetBoolean("P1009054");
                if (single_order)
                {
                    if (orderticket.Count > 1)
                    {
                        throw new Exception("【P1009054】一单仅能使用一张优惠券");
                    }
                }

                decimal ticket_value = 0;
                int yh_type = 1;
                // Values are summed as stored, so a 20 voucher plus a dtype 3 ticket of 30 gives
                // 50 before scaling.
                foreach (var item in orderticket)
                {
                    if (item.GetInt32("dtype") == 3)
                    {
                        yh_type = 3;
                    }
                    ticket_value += item.GetDecimal("ticket_value");
                }
                //折扣券
                if (yh_type == 3)
                {
                    var order_sum = oInst.GetOrderSubSums(db, order_id);
                    if (order_sum.GetDecimal("xpsums") != decimal.Zero)
                    {
                        // The ratio is spsums / xpsums rounded to two decimals; ticket 50, spsums
                        // 80 and xpsums 100 give 0.80 and 40. A zero xpsums leaves the total
                        // unscaled.
                        decimal dis = order_sum.GetDecimal("spsums") / order_sum.GetDecimal("xpsums");
                        // Math.Round without a mode rounds halves to even: 0.125 becomes 12.5,
                        // then 12, so 0.12.
                        dis = Math.Round(dis * 100, 0) / 100;
                        ticket_value *= dis;
                    }
                }
                var newSum = new
                {
                    yh_sums = ticket_value,
                    yh_type = yh_type//1代金券，3折扣券
                };
                entity.Data = JsonHelper.ModelToJson(newSum);
            }
            return entity;
        }


        [ApiAttr("business.order.ticket.item.get", "收银时使用券")]
        public CloudDataEntity GetTicket()
        {
            // Validates a ticket code for an order and returns its record. Order and ticket must
            // exist, and the ticket must not be used (sure) or invalid, stopped or expired.
            // Member-only tickets need a member on the order, and an Enabled ticket must belong to
            // the order's member.
            CloudDataEntity entity = new CloudDataEntity();

            var order_id = base.self.Get("order_id").Value; base.self.VarIsEmpty("订单编号", order_id);
            var ticket_code = base.self.Get("ticket_code").Value; base.self.VarIsEmpty("优惠券", ticket_code);
            var vipuser_id = base.self.Get("vipuser_id").Value;//会员ID

            using (var db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();
                //检查order_id是否存在
                DbObject objOrder = oInst.GetOrder(db, order_id);

                if (objOrder.IsEmpty()) { throw new ResultException("没有找到销售订单！"); }

                DbObject objTicket = oInst.getTicket(db, ticket_code);

                if (objTicket.Count == 0)//检查优惠券是否存在
                {
                    throw new ResultException("没有找到此优惠券或已过期！");
                }

                // sure set on the ticket record refuses it as already used.
                if (objTicket.GetBoolean("sure"))
                {
                    throw new ResultException("此优惠券已使用！");
                }

                // Invalid, Stop and LoseEfficacy all give the same refusal; other states continue.
                switch (objTicket.GetInt32("states"))
                {
                    case (int)Enumstatus.Invalid://无效
                    case (int)Enumstatus.Stop://停用
                    case (int)Enumstatus.LoseEfficacy://失效
                        throw new ResultException("优惠券已过期【01】，不可使用！");
                }

                if (objTicket.GetInt32("usetype") == (int)enum_vipTicket_usetype.限会员使用)
                {
                    if (string.IsNullOrWhiteSpace(objOrder.GetString("vipuser_id")))
                    {
                        throw new ResultException("此优惠券使用范围仅限会员！");
                    }
                }

                // The owner is compared with the order's vipuser_id as strings, so any difference
                // refuses the ticket.
                if (objTicket.GetInt32("states") == (int)Enumstatus.Enabled)
                {
                    if (objTicket.GetString("vipuser_id") != objOrder.GetString("vipuser_id"))
                    {
                        throw new ResultException("此优惠券已发放给其他会员使用！");
                    }
                }
                entity.Data = JsonHelper.ModelToJson(objTicket);
            }
            return entity;
        }



        [ApiAttr("business.order.whole.calc", "整单收银计算")]
        public CloudDataEntity WholeCalc()
        {
            // Rounds prices in two stages. First each line's s_price is rounded with the depot's
            // P1102 mode and P1103 decimals, its discount is recomputed, and the header gets the
            // new total. Then, when filter_p1118 names a whole-order mode, the total is rounded to
            // filter_p1119 decimals. The difference is moved onto one line so lines and header
            // agree.
            CloudDataEntity entity = new CloudDataEntity();

            string order_id = base.self.Get("id").Value;
            string opType = base.self.Get("filter_p1118").Value;//收银方式 正常收银 四舍五入 只入不舍 只舍不入
            int wtype = base.self.Get("filter_p1119").ToInt32();//保留小数位数
            base.self.CheckStringParams("order_id", order_id);

            using (var db = self.GetDbBase())
            {
                DAOrder oInst = new DAOrder();
                DbObject obj_dep = oInst.SelDepot(db, base.self.Depot_Id);
                // P1102 and P1103 come from the paramjson of the session depot.
                string roundingmode = JsonHelper.JsonToDbObject(obj_dep.GetString("paramjson")).GetString("P1102");
                int decimalpoints = JsonHelper.JsonToDbObject(obj_dep.GetString("paramjson")).GetInt32("P1103");
                DbArray dbo = oInst.getordersubs(db, order_id);
                // power_10 is 10 to the number of decimals (2 gives 100) and is used for ceiling
                // and floor.
                int power_10 = Convert.ToInt32(Math.Pow(10, decimalpoints));
                decimal totals = 0;
                // With two decimals and s_price 12.345, 四舍五入 gives 12.35 (halves away from zero),
                // 只入不舍 gives 12.35 and 只舍不入 gives 12.34. Any other mode leaves the line unchanged.
                foreach (var dbos in dbo)
                {
                    var x_price = dbos.GetDecimal("x_price");
                    var discount = dbos.GetDecimal("discount");
                    var s_price = dbos.GetDecimal("s_price");
                    var nums = dbos.GetInt32("nums");

                    if (roundingmode == "四舍五入")
                    {
                        if (x_price == 0)
                        {
                            discount = 1;
                        }
                        else
                        {
                            // Here discount uses the rounded price, while the two modes below use
                            // the price before rounding. An x_price of 0 sets discount to 1.
                            discount = Math.Round(s_price, decimalpoints, MidpointRounding.AwayFromZero) / x_price;
                        }
                        s_price = Math.Round(s_price, decimalpoints, MidpointRounding.AwayFromZero);
                    }

                    else if (roundingmode == "只入不舍")
                    {
                        if (x_price == 0)
                        {
                            discount = 1;
                        }
                        else
                        {
                            discount = s_price / x_price;
                        }
                        s_price = Math.Ceiling(s_price * power_10) / power_10;
                    }

                    else if (roundingmode == "只舍不入")
                    {
                        if (x_price == 0)
                        {
                            discount = 1;
                        }
                        else
                        {
                            discount = s_price / x_price;
                        }
                        s_price = Math.Floor(s_price * power_10) / power_10;
                    }
                    // The line total uses the rounded price. The Set calls keep the in-memory rows
                    // in step, so the second stage works on rounded prices.
                    totals += s_price * nums;
                    dbos.Set("discount", discount);
                    dbos.Set("s_price", s_price);

                    // Each line is written at once; no transaction is opened in this method.
                    oInst.EditOrderSub(db, new { discount = discount, s_price = s_price }, new { id = dbos.GetString("id") });
                }
                oInst.EditOrder(db, new
                {
                    spsums = totals,
                    fcalcsums = totals
                }, new { id = order_id });

                // P1009046 keeps the second stage running for totals of zero or less, and switches
                // to the line query that also handles negative differences.
                bool b_orderDSAndXJ = self.SystemParams.GetBoolean("P1009046");//储值单据是否使用系统收银方式

                // Without a whole-order mode, the per-line stage is all that runs; the reply
                // entity is empty either way.
                if (string.IsNullOrEmpty(opType) || opType.Equals("")) return entity;//正常收银

                decimal totalszl = 0;
                decimal oldsums = 0;
                decimal syjh = 0;
                foreach (var dbos in dbo)
                {
                    oldsums += dbos.GetDecimal("s_price") * dbos.GetInt32("nums");
                }
                // Without P1009046, a total of zero or less stops here.
                if (oldsums <= 0 && !b_orderDSAndXJ) return entity;
                int type = 0;
                string isType = opType;

                int nums1 = wtype;
                // type records the direction: 0 adds totalszl to a line, 1 takes it off. totalszl
                // is the size of the change.
                int power = Convert.ToInt32(Math.Pow(10, nums1));

                if (isType == "正常收银")
                {
                    totalszl = 0;
                }
                if (isType == "四舍五入")
                {
                    totalszl = oldsums;
                    oldsums = Math.Round(oldsums, nums1, MidpointRounding.AwayFromZero);

                    // With 0 decimals, 123.45 rounds to 123, so type is 1 and totalszl 0.45; 123.5
                    // rounds to 124, so type is 0 and totalszl 0.5.
                    if (oldsums >= 0)
                    {
                        if (oldsums > totalszl)
                        {
                            type = 0;         //舍入
                            totalszl = oldsums - totalszl;
                        }
                        else
                        {
                            type = 1;    //抹给会员
                            totalszl = totalszl - oldsums;
                        }
                    }
                    else
                    {
                        // For a negative total, -123.45 rounding to -123 gives type 1 and totalszl
                        // -123.45 - (-123) = -0.45.
                        if (oldsums > totalszl)
                        {
                            type = 1;		  //抹给会员
                            totalszl = totalszl - oldsums;
                        }
                        else					//舍入
                        {
                            type = 0;
                            totalszl = oldsums - totalszl;
                        }
                    }
                }
                else if (isType == "只入不舍")//当正数时候，向上取整（不论后面数有多少均进一整数），当负数时，向下取整（负数越小，绝对值越大）
                {
                    // 只入不舍 moves away from zero: 123.45 becomes 124 (totalszl 0.55) and -123.45
                    // becomes -124 (totalszl -0.55). type is always 0.
                    if (oldsums >= 0)
                    {
                        totalszl = oldsums;
                        oldsums = Math.Ceiling(oldsums * power) / power;
                        totalszl = oldsums - totalszl;
                    }
                    else
                    {
                        totalszl = oldsums;
                        oldsums = Math.Floor(oldsums * power) / power;
                        totalszl = oldsums - totalszl;
                    }
                    type = 0; 
                }
                else if (isType == "只舍不入")//当正数的时候，向下取整（不论后面的小数点怎么样，将换成整数），当负数的时候，向上取整去整数数字（负数越大，绝对值越小）
                {
                    // 只舍不入 moves toward zero: 123.45 becomes 123 (totalszl 0.45) and -123.45
                    // becomes -123 (totalszl -0.45). type is always 1.
                    if (oldsums >= 0)
                    {
                        totalszl = oldsums;
                        oldsums = Math.Floor(oldsums * power) / power;

                        totalszl = totalszl - oldsums;
                    }
                    else
                    {
                        totalszl = oldsums;
                        oldsums = Math.Ceiling(oldsums * power) / power;
                        totalszl = totalszl - oldsums;
                    }
                    type = 1;
                }

                // The header gets the rounded total before the lines are adjusted.
                oInst.EditOrder(db, new
                {
                    spsums = oldsums,
                    fcalcsums = oldsums
                }, new { id = order_id });

                //销售单明细金额
                var order_sum = oInst.getordersubsums(db, order_id);
                // The line sum comes from getordersubsums; a null result counts as 0.
                decimal sales_ssums = order_sum == null ? 0 : order_sum.GetDecimal("sums");

                if (sales_ssums <= 0 && !b_orderDSAndXJ) return entity;

                DbArray order_sub;

                //计算误差
                if (!b_orderDSAndXJ)
                {
                    // On this path only positive differences are applied, on lines from
                    // getordersubsums2.
                    order_sub = oInst.getordersubsums2(db, order_id);

                    //存在误差 误差大于0，且type=1时，将误差减去，
                    if (type == 1 && totalszl > 0)
                    {
                        bool b = false;
                        foreach (var item in order_sub)
                        {
                            if (item.GetDecimal("sums") > totalszl)
                            {
                                // Taking off: the first line whose total exceeds the difference
                                // gets s_price = (sums - totalszl) / nums; sums 50, nums 2 and
                                // totalszl 0.45 give 24.775. discount, fcalcprice and fcalcsums
                                // follow, and discount is null when x_price is 0.
                                decimal ss = (item.GetDecimal("sums") - totalszl) / item.GetInt32("nums");
                                db.Execute(@"
update a set a.s_price = @s_price,
             a.discount = @s_price / nullif(a.x_price,0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_ordersub a 
where a.id=@id", new { s_price = ss, id = item.GetString("id") });
                                b = true;
                                break;
                            }
                        }
                        if (!b) base.self.ShowRaiseMessage("无法找到可以舍弃足够金额的明细商品！");
                    }//存在误差且type=0时，误差加上
                    else if (type == 0 && totalszl > 0)
                    {
                        bool b = false;
                        foreach (var item in order_sub)
                        {
                            // Adding: the first line always takes the difference; sums 50, nums 2
                            // and totalszl 0.5 give 25.25. The message below appears only when
                            // there are no lines.
                            decimal ss = (item.GetDecimal("sums") + totalszl) / item.GetInt32("nums");
                            db.Execute(@"
update a set a.s_price = @s_price,
             a.discount = @s_price/nullif(a.x_price,0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_ordersub a where a.id=@id", new { s_price = ss, id = item.GetString("id") });
                            b = true;
                            break;
                        }
                        if (!b) base.self.ShowRaiseMessage("无法找到可以入金额的明细商品！");
                    }
                }
                else
                {
                    // With P1009046, lines come from getordersubsums3 and negative differences are
                    // handled too.
                    order_sub = oInst.getordersubsums3(db, order_id);
                    //存在误差 误差大于0，且type=1时，将误差减去，
                    if (type == 1 && totalszl > 0)
                    {
                        bool b = false;
                        foreach (var item in order_sub)
                        {
                            if (item.GetDecimal("sums") > totalszl)
                            {
                                decimal ss = (item.GetDecimal("sums") - totalszl) / item.GetInt32("nums");
                                db.Execute(@"
update a set a.s_price=@s_price,
             a.discount=@s_price/nullif(a.x_price,0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_ordersub a where a.id=@id", new { s_price = ss, id = item.GetString("id") });
                                b = true;
                                break;
                            }
                        }
                        if (!b) base.self.ShowRaiseMessage("无法找到可以舍弃足够金额的明细商品！");
                    }//存在误差且type=0时，误差加上
                    else if (type == 0 && totalszl > 0)
                    {
                        bool b = false;
                        foreach (var item in order_sub)
                        {
                            decimal ss = (item.GetDecimal("sums") + totalszl) / item.GetInt32("nums");
                            db.Execute(@"
update a set a.s_price=@s_price,
             a.discount=@s_price/nullif(a.x_price,0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_ordersub a 
where a.id=@id", new { s_price = ss, id = item.GetString("id") });
                            b = true;
                            break;
                        }
                        if (!b) base.self.ShowRaiseMessage("无法找到可以入金额的明细商品！");
                    }
                    else if (type == 1 && totalszl < 0)
                    {
                        bool b = false;
                        foreach (var item in order_sub)
                        {
                            if (Math.Abs(item.GetDecimal("sums")) > Math.Abs(totalszl))
                            {
                                // A negative take-off needs a line larger in absolute value: sums
                                // -50, nums 1 and totalszl -0.45 give -50 - (-0.45) = -49.55.
                                decimal ss = (item.GetDecimal("sums") - totalszl) / item.GetInt32("nums");
                                db.Execute(@"
update a set a.s_price=@s_price,
             a.discount=@s_price/nullif(a.x_price,0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_ordersub a 
where a.id=@id", new { s_price = ss, id = item.GetString("id") });
                                b = true;
                                break;
                            }
                        }
                        if (!b) base.self.ShowRaiseMessage("无法找到可以舍弃足够金额的明细商品！");
                    }
                    else if (type == 0 && totalszl < 0)//存在负误差且type=0时，误差加上
                    {
                        bool b = false;
                        foreach (var item in order_sub)
                        {
                            // A negative addition goes onto the first line: sums -50, nums 1 and
                            // totalszl -0.55 give -50.55.
                            decimal ss = (item.GetDecimal("sums") + totalszl) / item.GetInt32("nums");
                            db.Execute(@"
update a set a.s_price=@s_price,
             a.discount=@s_price/nullif(a.x_price,0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_ordersub a 
where a.id=@id", new { s_price = ss, id = item.GetString("id") });
                            b = true;
                            break;
                        }
                        if (!b) base.self.ShowRaiseMessage("无法找到可以入金额的明细商品！");
                    }
                }
            }
            return entity;
        }

        /// <summary>
        /// 预售收银生成库存调整单
        /// </summary>
        [ApiAttr("business.order.presell.inventory.set", "预售收银生成库存调整单")]
        public void PesellToInventoryTz()
        {
            // Creates and confirms a stock adjustment for a pre-sale order. type 1 is the pickup
            // case: it uses the date parameter, and nothing happens unless the order's
            // by_prsell_kc is set. Any other type uses the current time and the checkout remark.
            // Quantities are multiplied by the type value. An order with any line of u_presellsub
            // d_type 1 produces no lines and no document.
            string id = self.Get("id").Value;
            if (string.IsNullOrWhiteSpace(id))
            {
                self.ShowRaiseMessage("单号不能为空！");
            }
            using (DbBase db = self.GetDbBase())
            {
                DAOrder oAPI = new DAOrder();
                DbObject tlMain = oAPI.getOrderItem(db, id);
                DbObject DbDepot = oAPI.getDepotItem(db, tlMain.GetString("depot_id"));
                if (tlMain.IsEmpty())
                {
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }
                DASystemFormBill systemf = new DASystemFormBill();
                string remark = "";
                DateTime time = self.GetDate;
                // types is written into the SQL as a multiplier: 1 keeps line quantities, and -1
                // would negate them.
                int types = self.Get("type").AsInt32;
                if (types == 1)//预售商品增加库存
                {
                    remark = "预售增加库存-预售提货";
                    time = self.Get("date").AsDateTime;
                    if (!tlMain.GetBoolean("by_prsell_kc"))//是否增加/扣减库存
                    {
                        return;
                    }
                }
                else
                {
                    remark = "预售扣减库存-预售收银";
                }
                /****调整单明细信息*****/
                StringBuilder oSQL = new StringBuilder();
                // Mirrors the exclusion in OrderPreSellAutoTakeGood: the order is dropped whole
                // when any of its lines links to a u_presellsub row of d_type 1.
                oSQL.AppendLine(
                    @"
IF OBJECT_ID('tempdb..#temp_stydata') <> 0 DROP TABLE #temp_stydata
SELECT a.id,a.set_date,ISNULL(qhsums, 0) AS qhsums,a.cr_user,a.cr_name,a.cr_date
INTO #temp_stydata
FROM dbo.u_order AS a
WHERE a.id = @order_id;

--删除无货预售
DELETE a
FROM #temp_stydata AS a
INNER JOIN (
    SELECT t1.code
    FROM dbo.u_ordersub AS t1
    INNER JOIN #temp_stydata AS t2 ON t1.code = t2.id
    INNER JOIN dbo.u_presellsub AS t3 ON t1.adv_sub_id = t3.id
    WHERE ISNULL(t3.d_type, 0) = 1
    GROUP BY t1.code
) AS b ON a.id = b.code

SELECT a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price
FROM #temp_stydata AS main
INNER JOIN dbo.u_ordersub a ON main.id = a.code");

                DbArray dbjson = db.Query(oSQL.ToString(), new { order_id = id, depot_id = tlMain.GetString("depot_id") });

                // Nothing is created when the query returns no lines.
                if (dbjson.Count > 0)
                {
                    string inv_id = self.NewId;//主表ID
                    // The header takes its number from GetID, links to the order by zd_code and
                    // order_id, and carries check stamps at once; the remark goes into
                    // stateReason.
                    var inv = new
                    {
                        id = inv_id,
                        states = 0,
                        code = systemf.GetID(db, EnumFormType.ProductInventory, self.UserId, inv_id),
                        zd_code = tlMain.GetString("code"),
                        comment = "预售库存处理",
                        d_type = (int)EnumProdInventortyType.预售,
                        plan_id = 0,
                        shopid = tlMain.GetString("depot_id"),
                        merchant_id = DbDepot.GetValue("merchant_id"),
                        sys_date = time,
                        crdte = self.GetDate,
                        unlock_date = 0,
                        unlock_time = 0,
                        stateReason = remark,
                        chk_date = self.GetDate,
                        chk_user = self.UserId,
                        chk_name = self.UserName,
                        sure_istz = 0,
                        order_id = id
                    };
                    db.Insert("u_inventory", inv);

                    // A temp table holds the query rows, so the two inserts can group them by
                    // style and by item in SQL.
                    string sbTableName = self.GetTempTable;
                    //首先生成对应款式调整单 boxid 默认一个 L00001
                    db.Execute($@"
CREATE TABLE {sbTableName}
(
    clothing_id BIGINT,
    nums INT,
    j_cost NUMERIC(18, 6),
    j_price NUMERIC(18, 6),
    x_price NUMERIC(18, 6)
)");
                    db.InsertDbArry(sbTableName, dbjson);

                    #region 库存调整单主子明细数据存储
                    oSQL.Clear();
                    // One style row per style, all in box L00001. The quantity is type times the
                    // summed nums, prices are the maximum over its items, discount is 1 and
                    // s_price equals x_price.
                    oSQL.AppendLine($@"
INSERT INTO u_inventorystyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_id(),@code,'L00001',b.style_id,{types}*SUM(a.nums) AS nums,
       MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
       1 AS discount,MAX(a.x_price) AS s_price,'预售扣减' AS comment
FROM {sbTableName} AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
GROUP BY b.style_id;");
                    db.Execute(oSQL.ToString(), new { code = inv_id, depot_id = id });

                    oSQL.Clear();
                    // One item row per clothing, linked to its style row through style_code. The
                    // join is limited to this code, so style rows of other documents are not
                    // matched.
                    oSQL.AppendLine($@"
INSERT INTO u_inventorysub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_id(),@code,c.id,b.id,{types} * SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
       MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,1 AS discount,
       MAX(a.x_price) AS s_price
FROM {sbTableName} AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.u_inventorystyle AS c ON b.style_id = c.style_id
WHERE c.code = @code 
GROUP BY b.id,c.id;");
                    db.Execute(oSQL.ToString(), new { code = inv_id, depot_id = id });
                    #endregion

                    //汇总
                    BLRefreshSummary domain = new BLRefreshSummary();
                    // Totals are refreshed before the document is checked and confirmed.
                    domain.RefreshInventory(db, inv_id);

                    //进行审批操作
                    db.BeginTransaction();

                    DSInventory dsinv = new DSInventory(self.Params);
                    // Chksure and Sure both take the chosen time as their date and the remark as
                    // their reason, in one transaction.
                    dsinv.Chksure(db, inv_id, time, remark);          
                    dsinv.Sure(db, inv_id, time, remark);

                    db.Commit();
                }
            }
        }

        /// <summary>
        /// 开单买赠赠送券
        /// </summary>
        /// <param name="order_id"></param>
        private void giveSalesTickets(string order_id)
        {
            // Issues the tickets promised by the order's promotions to its member, on its own
            // connection. An order without a member, or without such promotions, gets none.
            DAOrder dAOrder = new DAOrder();
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject orderInfo = dAOrder.GetOrder(db, order_id);
                string vipuser_id = orderInfo.GetString("vipuser_id");
                DbArray order_salesact_ticket = dAOrder.getordersalesact_ticket(db, order_id);

                if (order_salesact_ticket.Count > 0 && !string.IsNullOrEmpty(vipuser_id))
                {
                    foreach (var item in order_salesact_ticket)
                    {
                        StringBuilder sql = new StringBuilder();

                        // One INSERT is appended per ticket, so ticket_nums 3 gives three new
                        // vip_ticketsub rows copied from the vip_ticket template. With set_type 0,
                        // a ticket is valid from today for useday days including today, so useday
                        // 7 ends six days from now. Otherwise the template's fixed dates apply.
                        for (int i = 0; i < item.GetInt32("ticket_nums"); i++)
                        {
                            sql.Append($@"
INSERT INTO vip_ticketsub (id,states,code,ticket_box,ticket_code,ticktype_id,usetype,value,begdate,enddate,sure,vipuser_id ,cr_date,cr_name,update_date,order_id)
SELECT 
dbo.func_newid(),
1,b.id,'XJ'+dbo.func_newid(),
dbo.func_newid(),
b.ticktype_id,b.usetype,b.ticket_value,
case when b.set_type=0 then getdate() else b.begdate end,
case when b.set_type=0 then DATEADD(day,b.useday-1,getdate()) else b.enddate end,
0,
@vipuser_id,GETDATE(),'促销赠送',GETDATE(),@order_id
FROM vip_ticket b 
WHERE b.id=@ticket_id
");
                        }
                        // After the inserts, znums on the template is reset to the number of its
                        // vip_ticketsub rows.
                        sql.Append(@"
MERGE INTO vip_ticket AS aa
USING
(
	SELECT count(1) AS znums
	FROM vip_ticketsub a
    WHERE a.code=@ticket_id
) AS bb ON aa.id = @ticket_id
WHEN MATCHED THEN UPDATE SET aa.znums=bb.znums;
");

                        // All statements run in one Execute call with the same three parameters.
                        db.Execute(sql.ToString(), new { vipuser_id = vipuser_id, order_id = order_id, ticket_id = item.GetString("ticket_id") });
                    }
                }
            }

        }

        /// <summary>
        /// Returns the member's birthday discount for the order, or -99 when none applies. The
        /// periods day, week and month are tried in turn, each only when the previous one does not
        /// match, and only when ChkeckBirthdayByNumBer allows it. A matching period with discount 0
        /// counts as no birthday, a negative discount is returned as 1, and any exception also
        /// gives -99.
        /// </summary>
        public decimal GetBirthdayDiscount(Cloud.Public.DbFactory db, string bill_id)
        {
            try
            {
                DAOrder dAOrder = new DAOrder();
                DAVipBirthday _vip_birthday = new DAVipBirthday();

                decimal discount = decimal.One;

                bool IsBirthday = false;

                DbObject orderVip = dAOrder.GetVipCodeByOrder(db, bill_id);
                // An order without member data skips all birthday checks and returns -99.
                if (orderVip.Count != 0)
                {
                    if (_vip_birthday.ChkeckBirthdayByNumBer(db, orderVip.GetString("vipuser_id")))
                    {
                        if (_vip_birthday.ChkeckBirthdayByDay(db, orderVip.GetString("vipuser_id")))
                        {
                            DbObject birthdayItem = _vip_birthday.GetBirthdayByDay(db, orderVip.GetString("vipuser_id"));
                            discount = birthdayItem.GetDecimal("discount");
                            if (discount == decimal.Zero)
                            {
                                IsBirthday = false;
                            }
                            else
                            {
                                IsBirthday = true;
                            }
                        }
                        else
                        {
                            if (_vip_birthday.ChkeckBirthdayByWeek(db, orderVip.GetString("vipuser_id")))
                            {
                                DbObject birthdayItem = _vip_birthday.GetBirthdayByWeek(db, orderVip.GetString("vipuser_id"));
                                discount = birthdayItem.GetDecimal("discount");

                                if (discount == decimal.Zero)
                                {
                                    IsBirthday = false;
                                }
                                else
                                {
                                    IsBirthday = true;
                                }
                            }
                            else
                            {
                                if (_vip_birthday.ChkeckBirthdayByMonth(db, orderVip.GetString("vipuser_id")))
                                {
                                    DbObject birthdayItem = _vip_birthday.GetBirthdayByMonth(db, orderVip.GetString("vipuser_id"));
                                    discount = birthdayItem.GetDecimal("discount");
                                    if (discount == decimal.Zero)
                                    {
                                        IsBirthday = false;
                                    }
                                    else
                                    {
                                        IsBirthday = true;
                                    }
                                }
                            }
                        }

                    }
                }
                if (IsBirthday)
                {
                    if (discount < 0)
                    {
                        discount = 1;
                    }
                    return discount;
                }

                // -99 is the value OrderToRetailext reads to set no_birthday to 1.
                return -99;
            }
            catch
            {
                return -99;
            }
        }

        /// <summary>
        /// 离线POS订单生成销售单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">订单编号</param>
        /// <param name="p">请求参数</param>
        private CloudDataEntity OrderToRetailext(DbBase db, string id, CloudParamEntity p)
        {
            // Builds a confirmed u_retail sales document from an offline order in the ext tables.
            // It copies the header, writes one style row and one item row per order line, and
            // copies payments, staff and promotions. It then totals the header, checks and
            // confirms through BLFormSureDomain, and writes a log entry. Data holds the new
            // document id, MessageInfo its code and Value the set_date.
            CloudDataEntity entity = new CloudDataEntity();
            DAOrder oInst = new DAOrder();
            DASystemFormBill systemBill = new DASystemFormBill();
            string retailId = self.NewId;
            DbObject order = oInst.GetOrderext(db, id);
            string retailCode = systemBill.GetID(db, EnumFormType.Retail, self.UserId, retailId);
            // The birthday lookup only decides no_birthday; the discount value itself is not
            // applied in this method.
            decimal birthdayDiscount = GetBirthdayDiscount(db, id);
            var data = new
            {
                id = retailId,
                states = 0,
                order_id = id,
                code = retailCode,
                bill = order.GetValue("bill"),
                selltype = order.GetValue("selltype"),
                d_type = 0,
                depot_id = order.GetString("depot_id"),
                vipuser_id = order.GetString("vipuser_id"),
                viptype_id = order.GetValue("viptype_id"),
                set_date = order.GetDateTime("set_date"),
                znums = order.GetValue("znums"),
                spsums = order.GetValue("spsums"),
                xpsums = order.GetValue("xpsums"),
                jcsums = order.GetValue("jcsums"),
                jpsums = order.GetValue("jpsums"),
                ssums = order.GetValue("ssums"),
                cxsums = order.GetValue("cxsums"),
                xjprice = order.GetValue("xjprice"),
                zlsums = order.GetValue("zlsums"),
                xssums = order.GetValue("xssums"),
                zt_sums = order.GetDecimal("zt_sums"),
                fcalcsums = order.GetValue("fcalcsums"),
                yhsums = order.GetValue("yhsums"),
                vip_balance = order.GetValue("vip_balance"),
                vip_waysums = order.GetValue("vip_waysums"),
                cr_date = self.GetDate,
                retail_class = order.GetValue("retail_class"),
                retail_weather = order.GetValue("retail_weather"),
                retail_temperature = order.GetValue("retail_temperature"),
                retail_receipt = order.GetValue("retail_receipt"),
                retail_card = order.GetValue("retail_card"),
                comment = order.GetValue("comment"),
                chk_sure = 0,
                sure = 0,
                crdate = self.GetDate,
                cr_name = self.UserName,
                cr_user = self.UserId,
                use_balance = order.GetValue("use_balance"),
                use_waysums = order.GetValue("use_waysums"),
                use_centum = order.GetValue("use_centum"),
                no_birthday = birthdayDiscount == -99 ? 1 : 0,//是否无生日折扣
                vip_dis_type = order.GetValue("vip_dis_type")
            };
            oInst.add(db, data);

            // Style rows and item rows are both built from the same lines sorted by styleid.
            // OrderBy is stable, so the nth style row pairs with the nth item in the Zip below.
            DbArray orderSubs = oInst.GetOrderSubext(db, id);
            //按款式生成装箱数据
            var styles = orderSubs.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
            {
                id = self.NewId,
                states = t1.GetInt32("states"),
                boxid = t1.GetValue("boxid"),
                style_id = t1.GetString("style_id"),
                code = data.id,
                nums = t1.GetInt32("nums"),
                j_cost = t1.GetValue("j_cost"),
                j_price = t1.GetValue("j_price"),
                x_price = t1.GetValue("x_price"),
                s_price = t1.GetValue("s_price"),
                discount = t1.GetValue("discount"),
                comment = t1.GetValue("comment")
            }).ToList();

            // styles is materialised with ToList, so its ids are fixed. subs stays lazy and is
            // enumerated once by the loop; enumerating it again would call self.NewId again.
            // t_price = t_dis times fcalcprice and t_sums = t_price times nums: t_dis 0.5,
            // fcalcprice 80 and nums 2 give 40 and 80.
            var subs = styles.Zip(orderSubs.OrderBy(t1 => t1.GetString("styleid")), (t1, t2) => new
            {
                id = self.NewId,
                states = t1.states,
                style_id = t1.style_id,
                code = data.id,
                style_code = t1.id,
                clothing_id = t2.GetValue("clothing_id"),
                nums = t2.GetInt32("nums"),
                j_cost = t2.GetDecimal("j_cost"),
                j_price = t2.GetDecimal("j_price"),
                x_price = t2.GetDecimal("x_price"),
                discount = t2.GetDecimal("discount"),
                s_price = t2.GetDecimal("s_price"),
                fcalcprice = t2.GetDecimal("fcalcprice"),
                fssums = t2.GetDecimal("fssums"),
                fcalcsums = t2.GetDecimal("fcalcsums"),
                back = t2.GetValue("back"),
                vipcentum = t2.GetValue("vipcentum"),
                vipdiscount = t2.GetValue("vipdiscount"),
                vips_price = t2.GetValue("vips_price"),
                cr_name = t2.GetValue("cr_name"),
                cr_date = t2.GetValue("cr_date"),
                comment = t2.GetValue("comment"),
                emp_id = t2.GetValue("emp_id"),
                t_dis = t2.GetValue("t_dis"),
                t_price = t2.GetDecimal("t_dis") * t2.GetDecimal("fcalcprice"),
                t_sums = t2.GetDecimal("t_dis") * t2.GetDecimal("fcalcprice") * t2.GetInt32("nums")
            });

            foreach (var item in subs)
            {
                oInst.AddRetailSub(db, new
                {
                    id = item.id,
                    code = item.code,
                    style_code = item.style_code,
                    clothing_id = item.clothing_id,
                    nums = item.nums,
                    j_cost = item.j_cost,
                    j_price = item.j_price,
                    x_price = item.x_price,
                    discount = item.discount,
                    s_price = item.s_price,
                    fcalcprice = item.fcalcprice,
                    fssums = item.fssums,
                    fcalcsums = item.fcalcsums,
                    back = item.back,
                    vipcentum = item.vipcentum,
                    vips_price = item.vips_price,
                    cr_date = item.cr_date,
                    cr_name = item.cr_name,
                    comment = item.comment,
                    emp_id = item.emp_id,
                    t_dis = item.t_dis,
                    t_price = item.t_price,
                    t_sums = item.t_sums
                });
            }

            // Box ids are numbered by position, so three style rows get L00001, L00002 and L00003,
            // replacing the boxid from the lines.
            int boxIndex = 1;
            foreach (var item in styles)
            {
                oInst.AddRetailStyle(db, new
                {
                    id = item.id,
                    states = item.states,
                    boxid = "L" + boxIndex.ToString().PadLeft(5, '0'),
                    style_id = item.style_id,
                    code = item.code,
                    nums = item.nums,
                    j_cost = item.j_cost,
                    j_price = item.j_price,
                    x_price = item.x_price,
                    s_price = item.s_price,
                    discount = item.discount,
                    comment = item.comment
                });
                boxIndex++;
            }

            //收款方式
            DbArray skfsList = oInst.GetRetailSkfsext(db, id);
            // Payments, staff, promotions, promotion lines and schemes are copied with new ids and
            // code set to the new document id.
            foreach (DbObject item in skfsList)
            {
                var skfs = new
                {
                    id = self.NewId,
                    code = data.id,
                    skfs_id = item.GetValue("skfs_id"),
                    sums = item.GetValue("sums"),
                    bycard = item.GetValue("bycard"),
                    card_sums = item.GetValue("card_sums"),
                    comment = item.GetValue("comment"),
                    cr_name = self.UserName,
                    cr_date = self.GetDate,
                    byfcalc = item.GetValue("byfcalc")
                };
                oInst.AddRetailSkfs(db, skfs);
            }

            //营业员
            DbArray empList = oInst.GetRetailEmpext(db, id);
            foreach (DbObject item in empList)
            {
                var emp = new
                {
                    id = self.NewId,
                    code = data.id,
                    emp_id = item.GetValue("emp_id"),
                    sums = item.GetValue("sums"),
                    comment = item.GetValue("comment"),
                    cr_name = self.UserName,
                    cr_date = self.GetDate
                };
                oInst.AddRetailEmp(db, emp);
            }

            //促销活动
            DbArray promoteList = oInst.GetRetailPromoteext(db, id);
            foreach (DbObject item in promoteList)
            {
                var promote = new
                {
                    id = self.NewId,
                    code = data.id,
                    salespro_id = item.GetValue("salespro_id"),
                    salesact_id = item.GetValue("salesact_id"),
                    cxsums = item.GetValue("cxsums"),
                    givenums = item.GetValue("givenums"),
                    ticket_id = item.GetValue("ticket_id"),
                    centum = item.GetValue("centum")
                };
                oInst.AddRetailPromote(db, promote);
            }

            //促销活动明细
            DbArray promoteSubList = oInst.GetRetailPromoteSubext(db, id);
            foreach (DbObject item in promoteSubList)
            {
                var promoteSub = new
                {
                    id = self.NewId,
                    code = data.id,
                    salesact_id = item.GetValue("salesact_id"),
                    clothing_id = item.GetValue("clothing_id"),
                    nums = item.GetValue("nums"),
                    x_price = item.GetValue("x_price"),
                    discount = item.GetValue("discount"),
                    s_price = item.GetValue("s_price"),
                    spsums = item.GetValue("spsums"),
                    cxdis = item.GetValue("cxdis"),
                    cxs_price = item.GetValue("cxs_price"),
                    cxsums = item.GetValue("cxsums"),
                    boxid = item.GetValue("boxid")
                };
                oInst.AddRetailPromoteSub(db, promoteSub);
            }

            //促销方案
            DbArray promoteProList = oInst.GetRetailPromoteProext(db, id);
            foreach (DbObject item in promoteProList)
            {
                var promotePro = new
                {
                    id = self.NewId,
                    code = data.id,
                    salespro_id = item.GetValue("salespro_id"),
                    znums = item.GetValue("znums"),
                    spsums = item.GetValue("spsums"),
                    cxsums = item.GetValue("cxsums"),
                    yhsums = item.GetValue("yhsums"),
                    sc_scale = item.GetValue("sc_scale"),
                    pricetype = item.GetValue("pricetype")
                };
                oInst.AddRetailPromotePro(db, promotePro);
            }

            //单头汇总
            DbObject summany = oInst.GetRetailSummany(db, data.id);
            // Header totals are read back from the inserted lines rather than copied from the
            // order.
            var footer = new
            {
                znums = summany.GetValue("znums"),
                spsums = summany.GetValue("spsums"),
                jcsums = summany.GetValue("jcsums"),
                xpsums = summany.GetValue("xpsums"),
                jpsums = summany.GetValue("jpsums"),
                zt_sums = summany.GetValue("zt_sums")
            };
            oInst.UpdateSummany(db, footer, data.id);

            DateTime set_date = order.GetDateTime("set_date");
            entity.Data = data.id;
            entity.MessageInfo = data.code;
            entity.Value = set_date.ToString();

            //审核、登帐
            BLFormSureDomain formSure = new BLFormSureDomain(p, db);
            // Check runs before confirm; both use the order's set_date.
            formSure.ChkSureRetail(EnumFormSureType.ChkSure, data.id, data.set_date, "");
            formSure.ChkSureRetail(EnumFormSureType.Sure, data.id, data.set_date, "");
            // The log entry stores the header as JSON.
            LogHelper2.Add(self.UserName, self.MenuId, EnumLogType2.FormOper, data.id, data.code, data.set_date, JsonHelper.ModelToJson(data), "");
            return entity;
        }

        /// <summary>
        /// 销售单会员积分处理
        /// </summary>
        private void JFHandle(DbBase db, string id)
        {
            // Posts member points for the sales document id through BLVipAccountDomain.RetailSure.
            BLVipAccountDomain domain = new BLVipAccountDomain(self.Params);
            domain.RetailSure(db, id);
        }

        /// <summary>
        /// 对发出记录的处理
        /// </summary>
        /// <param name="code"></param>
        private void OutStockOrderHandle(string code)
        {
            // Reacts when the session depot has P1126 set and the order has a positive-quantity
            // out-of-stock line whose depot and style both take part in shared stock. It then sets
            // omniType "0" on the request parameters and sends a NoShareReleaseNotify message for
            // the order through RabbitMQ. Any error is swallowed.
            try
            {
                DbObject DbObjDepotParm = SystemParamsHelper.GetDepotParams(self.Depot_Id);
                // P1126 is read from the session depot's parameters, not from the order's depot.
                if (DbObjDepotParm.GetBoolean("P1126"))
                {
                    using (var db = self.GetDbBase())
                    {
                        //检查是否存在缺货，例外共享库存的款式,存在则表非正常库存状态释放
                        string sql2 = @"
select top 1 1 
from u_ordersub a(nolock) 
inner join u_order b(nolock) on a.code=b.id
left join b_depot c(nolock) on b.depot_id=c.id
left join b_clothing d(nolock) on a.clothing_id=d.id
left join b_style e(nolock) on d.style_id=e.id
where a.code=@code and a.nums>0
and isnull(a.by_stock_out,0)=1 
AND ISNULL(c.STOCK_SHARE_FLAG,0)=1
AND ISNULL(e.STOCK_SHARE_FLAG,0)=1";

                        // omniType stays set on self.Params for the rest of the request. The
                        // message carries a CloudParamEntity rebuilt from the JSON of those
                        // parameters.
                        if (db.ExistsSql(sql2, new { code = code }))//0 标识非正常库存状态
                        {
                            //0 标识非正常情况，1标识发生缺货
                            self.Params.Set("omniType", 0.ToString());

                            //生成POS上传发起流水,11 订单完结 发起方
                            //1正常情况，2标识非正常情况,0表示发生缺货情况
                            ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(this.self.Params)), EnumProducterType.NoShareReleaseNotify, code, (DbArray)null, "id");
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For a sales document of d_type "0" whose cz_id is not null, InsertTmid runs for it.
        /// </summary>
        public void ExistsReturnTmid(DbBase db, string id)
        {
            // Reads the whole document row through Get_retail below.
            DbObject retail = Get_retail(db, id);
            //存在储值
            if (retail.GetString("d_type") == "0" && retail.GetString("cz_id") != null)
            {
                DAOrder oInst = new DAOrder();
                oInst.InsertTmid(db, id);
            }
        }


        /// <summary>
        /// Reads every column of one sales document by id.
        /// </summary>
        public DbObject Get_retail(DbBase db, string id)
        {
            var sql = @"select a.*
FROM dbo.u_retail a
WHERE a.id=@id";

            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// Returns the text between each occurrence of startStr and the next endStr. In "Hi
        /// ${name}!" with "${" and "}", the '$' at index 3 matches and startIndex is 4 (the '{').
        /// The '}' is found at 9, so subLength is 5 and Substring(5, 4) gives "name".
        /// </summary>
        public static List<string> GetAllSubstring(string content, string startStr, string endStr)
        {
            List<string> subStrs = new List<string>();
            int i, length = content.Length;
            int startStrLength = startStr.Length;
            int endStrLength = endStr.Length;
            string tempStr = "";
            for (i = 0; i < length; i++)
            {
                tempStr = startStr.Substring(0, 1);
                if (content[i] + "" == tempStr)
                {
                    //判断剩下的内容是否还有需要分割的字符串
                    int startIndex = (i + startStrLength - 1);
                    // startIndex is the last index of startStr; a match too close to the end of
                    // content is ignored.
                    if (startIndex < length)
                    {
                        tempStr = content.Substring(i, startStrLength);
                        if (tempStr.Equals(startStr))
                        {
                            for (int j = startIndex; j < length; j++)
                            {
                                string tempEndStr = "";
                                for (int k = 0; k < endStrLength; k++)
                                {
                                    tempEndStr += content[j];
                                }
                                if (tempEndStr == endStr && endStr != startStr)
                                {
                                    int subLength = j - startIndex;
                                    // The result starts after the last character of startStr and
                                    // stops before endStr.
                                    string subStr = content.Substring(startIndex + 1, subLength - 1);
                                    subStrs.Add(subStr);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return subStrs;
        }
        #region 全角转半角的函数(DBC case)

        /// <summary>
        /// 全角转半角的函数(DBC case)
        /// </summary>
        /// <param name="input">任意字符串</param>
        /// <returns>半角字符串</returns>
        ///<remarks>
        ///全角空格为12288，半角空格为32
        ///其他字符半角(33-126)与全角(65281-65374)的对应关系是：均相差65248
        ///</remarks>
        public static string ToDBC(string input)
        {
            char[] chreList = input.ToCharArray();
            for (int i = 0; i < chreList.Length; i++)
            {
                if (chreList[i] == 12288)
                {
                    chreList[i] = (char)32;
                    continue;
                }
                // For example, full-width A (65313) becomes 65313 - 65248 = 65, which is A.
                if (chreList[i] > 65280 && chreList[i] < 65375)
                    chreList[i] = (char)(chreList[i] - 65248);
            }
            return new string(chreList);
        }
        #endregion
        #endregion

        private static object lockobj = new object();
    }
}

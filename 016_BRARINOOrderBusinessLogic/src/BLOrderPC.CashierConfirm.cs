/*
 * Confirms a point-of-sale order at the cashier: it checks the request and the stored order,
 * writes the tender, deposit and ticket rows, fills in the order header, and then sends a
 * deposit-usage text message. OrderSure reads four JSON request values: order_sums for the totals
 * and id, skfs_data for the tenders, order_ticket, and usedj_sums for the deposits. Every check on
 * the order runs before the database transaction opens. The writes, the external payment, refund
 * and occupy calls, and the voucher verification all run inside one transaction. obj_data gathers
 * header fields across these steps and is written to u_orderpc in a single TableUpdate before the
 * transaction ends.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.Order.DataAccess;
using System;
using System.Linq;
using System.Text;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.BusinessLogic.system;
using System.Threading;

namespace BRARINO.Order.BusinessLogic
{
    public partial class BLOrderPC : BaseBusiness

    {
        /// <summary>
        /// Exposed as an API endpoint, this method returns the default result unchanged unless the
        /// rights-occupy call fails. That failure sets the result's Success flag to false and tags
        /// it -999. All work uses one DbBase, opened after the id check and disposed when the
        /// method leaves, on every return path.
        /// </summary>
        [ApiAttr("business.order.retail.sure.pc", "订单收银确认")]
        public CloudDataEntity OrderSure()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAOrderPC daOrder = new DAOrderPC();
            // The order id and the client-side totals (xpsums, ssums, cxsums and the others copied
            // into obj_data near the end) come from this object. The item and summary data come
            // from the database instead.
            DbObject obj = JsonHelper.JsonToDbObject(self.Get("order_sums").Value);

            string id = obj.GetString("id");

            // Read once here, this flag controls how cash and stored-value tenders are written in
            // the tender loop below. Later the same request value is also stored on the header as
            // by_out_balance.
            bool byout_balance = self.Get("by_out_balance").AsBoolean;

            // A blank or whitespace id returns the empty result before any database connection is
            // opened.
            if(string.IsNullOrWhiteSpace(id))
            {
                return result;
            }
            
            using(DbBase db = this.self.GetDbBase())
            {

                // If daOrder.ExistsRetail reports this id, the method returns at once and writes
                // nothing. A repeated confirmation of the same order therefore changes no rows.
                if (daOrder.ExistsRetail(db,id))
                    return result;

                // This stored order row supplies vipuser_id, vipcode, set_date, cz_id, the
                // pay_hx_* fields, nocentum and vipemp_id for the later steps.
                DbObject obj_orderSub = daOrder.GetOrderItem(db,id);

                DbArray skfs_items = JsonHelper.JsonToDbArray(self.Get("skfs_data").Value);

                DbArray tickets = JsonHelper.JsonToDbArray(self.Get("order_ticket").Value);

                // Reports a message if any ticket attached to this order points at a vip_ticketsub
                // row whose sure flag is non-zero. A NULL sure counts as zero.
                if (db.ExistsSql(@"
SELECT 1 FROM u_orderpcticket A 
INNER JOIN  vip_ticketsub B ON A.ticket_id=B.id 
WHERE A.code=@id and isnull(b.sure,0)<>0 ", new { id = id }))
                {
                    self.ShowRaiseMessage("检查到券已核销使用或已停用，请重新选择券！");
                }

                //加入由赞查询积分余额进行积分抵扣
                if (SystemParams.GetBoolean("P1022180"))
                {
                    // The points-balance check runs only when P1022180 is on and the client asked
                    // for points deduction (dk_use). The requested dk_centum is compared with the
                    // remote yzCurrentAmount. Each failure along the way gives its own message: no
                    // member id, a failed call, empty data, an empty object, or a missing amount.
                    if (obj.GetBoolean("dk_use"))
                    {
                        int num = obj.GetInt32("dk_centum");
                        string vipuser_id = obj_orderSub.GetString("vipuser_id");
                        string vipcode = obj_orderSub.GetString("vipcode");

                        if (!string.IsNullOrEmpty(vipuser_id))
                        {
                            PostHelper ph = new PostHelper();
                            ph.AddItem("id", vipuser_id);
                            ph.AddItem("vipcode", vipcode);
                            // The member's current points balance is queried with the member id
                            // and vip code. The third argument is false, as passed here.
                            CloudDataEntity result1 = ph.Invoke(self, "youzan.business.vippoint.query", false);
                            if (result1.Success)
                            {
                                if (!string.IsNullOrEmpty(result1.Data))
                                {
                                    DbObject obj1 = JsonHelper.JsonToDbObject(result1.Data);
                                    if (obj1 != null && obj1.Count > 0)
                                    {
                                        if (!string.IsNullOrEmpty(obj1.GetString("yzCurrentAmount")))
                                        {
                                            int yzCurrentAmount = obj1.GetInt32("yzCurrentAmount");
                                            // For example, dk_centum 500 against a remote balance
                                            // of 300 reports a shortfall naming both numbers. A
                                            // balance of 500 or more passes.
                                            if (num > yzCurrentAmount)
                                            {
                                                self.ShowRaiseMessage("使用积分抵扣余额不足,本次抵扣需使用" + num.ToString() + "积分，有赞用户当前积分余额" + yzCurrentAmount.ToString());
                                            }
                                        }
                                        else
                                        {
                                            self.ShowRaiseMessage("使用积分抵扣，未能获取有赞积分余额,请重试!");
                                        }
                                    }
                                    else
                                    {
                                        self.ShowRaiseMessage("使用积分抵扣，检查有赞积分余额结果异常,请重试!");
                                    }
                                }
                                else
                                {
                                    self.ShowRaiseMessage("使用积分抵扣，获取有赞积分查询返回集合失败,请重试!");
                                }

                            }
                            else
                            {
                                self.ShowRaiseMessage("使用积分抵扣，检查有赞积分余额失败,请重试!" + result1.MessageInfo);
                            }
                        }
                        else
                        {
                            self.ShowRaiseMessage("使用积分抵扣，未能关联查询到有赞会员,请重试！");
                        }

                    }
                }


                decimal dj_sums = 0;

                // Only the date parts are compared, so a set_date later today passes, while any
                // set_date from tomorrow onward is reported.
                if (obj_orderSub.GetDateTime("set_date").Date > DateTime.Now.Date)
                {
                    this.self.ShowRaiseMessage("销售日期不能大于今天，不允许此操作！");
                }
                // A conflict is reported only when both queries match. The order must have a
                // promotion of sales_type 1 and also an activity whose act_id is 10 or 22.
                if (db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_orderpcsalespro AS a
INNER JOIN dbo.u_salespro AS b ON a.salespro_id = b.id
WHERE a.code = @id
AND b.sales_type = 1", new { id = id }))
                {
                    if (db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_orderpcsalesact AS a
INNER JOIN dbo.u_salespro_act AS b ON a.salesact_id = b.id
WHERE a.code = @id
AND (b.act_id = 10 OR b.act_id = 22)", new { id = id }))
                    {
                        this.self.ShowRaiseMessage("【调价促销活动】不支持商城促销，不允许此操作！");
                    }
                }

                //支付方式金额
                DbObject obj_sums = daOrder.GetSubSummany(db, id);
                bool byczsc_use = false;
                decimal czsc_sums = 0;
                bool dy_use = false;
                decimal dy_ticket_sums = 0;
                // This first pass over the tenders only checks and records amounts, and inserts
                // nothing. Each non-zero stored-value payment is checked with CheckBalance. Each
                // non-zero stored-value deduction is checked with CheckWaysums. The deposit tender
                // sets dj_sums, and if it appears more than once the last amount wins. A positive
                // voucher tender sets dy_use and dy_ticket_sums, and a positive voucher-discount
                // tender sets only dy_use.
                foreach (DbObject item in skfs_items)
                {

                    // A zero amount skips the balance check. Only non-zero stored-value amounts
                    // are added to czsc_sums.
                    if (item.GetString("skfsname") == "储值支付")
                    {
                        if (item.GetDecimal("sums") != 0)
                        {
                            daOrder.CheckBalance(db, id, item.GetDecimal("sums"), obj_orderSub.GetString("vipuser_id"));
                            czsc_sums += item.GetDecimal("sums");
                            byczsc_use = true;
                        }
                            
                    }

                    if (item.GetString("skfsname") == "储值抵扣")
                    {
                        if (item.GetDecimal("sums") != 0)
                        {
                            daOrder.CheckWaysums(db, id, item.GetDecimal("sums"), obj_orderSub.GetString("vipuser_id"));
                            czsc_sums += item.GetDecimal("sums");
                            byczsc_use = true;
                        }
                            
                    }
                    if (item.GetString("skfsname") == "订金支付")
                    {
                        // The amount is assigned, not added, so dj_sums caps the deposit
                        // allocation further down at the value of the last deposit tender.
                        dj_sums = item.GetDecimal("sums");
                    }
                    if (item.GetString("skfsname") == "抖音券")
                    {
                        if (item.GetDecimal("sums") > 0)
                        {
                            dy_use = true;
                            dy_ticket_sums = item.GetDecimal("sums");
                        }
                    }
                    if (item.GetString("skfsname") == "抖音优惠")
                    {
                        if (item.GetDecimal("sums") > 0)
                        {
                            dy_use = true;
                        }
                    }
                }

                // Under P1001108, an order with any sub-line flagged by_stock_out needs two
                // things. Its styles must all take part in shared stock, or the first offending
                // styleid is reported. It also needs a non-blank get_address. CheckStockShare then
                // runs whether or not out-of-stock lines exist.
                if (self.SystemParams.GetBoolean("P1001108"))
                {
                    if (db.ExistsSql(@"SELECT TOP 1 1 FROM u_orderpcsub WHERE code = @code AND ISNULL(by_stock_out, 0) = 1", new { code = id }))
                    {
                        DbArray cm_items = daOrder.GetStyleItems(db, id);
                        if (cm_items.Count > 0)
                        {
                            self.ShowRaiseMessage("订单中包含缺货明细，但是款式" + cm_items[0].GetString("styleid") + "未参与共享库存！");
                        }

                        DbObject obj_get_Info = daOrder.GetLogisticItem(db, id);
                        if (obj_get_Info.IsEmpty() || string.IsNullOrWhiteSpace(obj_get_Info.GetString("get_address")))
                        {
                            self.ShowRaiseMessage("订单中包含缺货明细，但是未找到收货信息，请重新录入会员选择地址！");
                        }
                    }

                    DbArray items = daOrder.CheckStockShare(db, id);
                    if (items.Count > 0)
                    {
                        // Lists the clothingid of every row CheckStockShare returned, one per line
                        // after the heading text.
                        StringBuilder sb = new StringBuilder();
                        sb.Append(string.Format("共享库存不足,SKU编号："));
                        foreach (DbObject item in items)
                        {
                            sb.AppendLine(string.Format("{0}", item.GetString("clothingid")));
                        }
                        self.ShowRaiseMessage(sb.ToString());
                    }
                }



                if (self.SystemParams.GetBoolean("P1009012"))
                {
                    // Under P1009012, an order with no employee rows from ExistsEmpList is
                    // reported.
                    if (!daOrder.ExistsEmpList(db, id))
                    {
                        self.ShowRaiseMessage("【系统控制】无营业员不允许收银！");
                    }
                }
                //券抵扣
                DbArray usedj_items = JsonHelper.JsonToDbArray(self.Get("usedj_sums").Value);
                DbArray dj_items = new DbArray();

                bool useDj = false;
                decimal djSumsTemp = 0;

                // The requested deposit uses are trimmed so their total does not pass dj_sums. For
                // example, with dj_sums 100 and requests 60, 50 and 30: the first keeps 60
                // (running total 60). The second keeps 100+50-110 = 40. The third gives 100+30-140
                // = -10 and is dropped. When the running total equals dj_sums exactly, the else
                // branch keeps the whole request.
                if (usedj_items != null)
                {
                    if (usedj_items.Count > 0)
                    {
                        foreach (DbObject item in usedj_items)
                        {
                            // check_user_retail_dj runs for every requested deposit, including
                            // those with zero or negative use_sums, which are then left out of the
                            // allocation.
                            check_user_retail_dj(db, id, item.GetString("id"), item.GetDecimal("use_sums"));
                            if (item.GetDecimal("use_sums") > 0)
                            {
                                djSumsTemp += item.GetDecimal("use_sums");

                                // While the running total is still below the deposit tender, the
                                // full use_sums of this deposit is kept.
                                if (djSumsTemp < dj_sums)
                                {
                                    DbObject dj_item = new DbObject();
                                    dj_item.Add("id", item.GetString("id"));
                                    dj_item.Add("use_sums", item.GetDecimal("use_sums"));
                                    dj_items.Add(dj_item);
                                    useDj = true;
                                }
                                else
                                {
                                    decimal useDjSums = dj_sums + item.GetDecimal("use_sums") - djSumsTemp;

                                    if (useDjSums > 0)
                                    {
                                        DbObject dj_item = new DbObject();
                                        dj_item.Add("id", item.GetString("id"));
                                        dj_item.Add("use_sums", useDjSums);
                                        dj_items.Add(dj_item);
                                        useDj = true;
                                    }
                                }
                            }
                        }
                    }
                }

                DbObject objdepot = null;
                if (dy_use)
                {
                    // The total original_amount of prepared vouchers in state 1 must equal the
                    // voucher tender exactly. On a match, the order's depot is read now so that
                    // VerifyDyTicket can use it at the end of the transaction.
                    DbObject dy_obj = db.QueryItem(@"SELECT SUM(A.original_amount) as original_amount FROM dy_ticket_prepare A WHERE A.code= @code and isnull(a.states,0)=1 ", new { code = id });
                    if(dy_obj.GetDecimal("original_amount")== dy_ticket_sums)
                    {
                        objdepot = db.QueryItem(@"SELECT depot_id FROM u_orderpc AS a WHERE a.id = @id", new { id = id });
                        // The vouchers are verified just before commit, once every other step
                        // has succeeded.
                    }
                    else
                    {
                        self.ShowRaiseMessage("收款方式使用抖音券的金额和扫描的券记录信息不符，请重试！");
                    }
                }

                #region 事务保存
                // From here to Commit, every write shares one transaction. Only the occupy-failure
                // path rolls back explicitly, before it returns.
                db.BeginTransaction();

                DbObject obj_data = new DbObject();

                // The points amount is recorded on the header and passed to SkfsAvgToSub under the
                // points-deduction tender name before the other tender rows are rewritten.
                if (obj.GetBoolean("dk_use"))
                {
                    obj_data.Add("dk_use", obj.GetBoolean("dk_use"));
                    obj_data.Add("dk_centum", obj.GetValue("dk_centum"));
                    SkfsAvgToSub(db, obj.GetString("id"), "积分抵扣", obj.GetDecimal("dk_centum"));
                }
                
                // Earlier deposit-use rows for this order are removed so that dj_items becomes the
                // complete set. Each kept deposit also adds a type 1 row to u_retaildjsub that
                // points back to this order through f_code.
                db.Delete("u_orderpcdjuse", new { code = id });

                if (dj_items.Count > 0)
                {
                    foreach (DbObject item in dj_items)
                    {
                        db.Insert("u_orderpcdjuse", new { Id = self.NewId, code = id, djcode = item.GetString("id"), sums = item.GetDecimal("use_sums"), create_user = self.UserName, create_date = self.GetDate });
                        db.Insert("u_retaildjsub", new { Id = self.NewId, type = 1, djcode = item.GetString("id"), sums = item.GetDecimal("use_sums"), create_user = self.UserName, create_date = self.GetDate, f_code = id});



                    }
                }

                // Stored tender rows are cleared the same way, so the loop below rebuilds them
                // from skfs_data alone. Zero-amount tenders get no row.
                daOrder.DeleteSkfs(db, id);

                decimal spsums_vip = 0;
                decimal czsc_sums_real = 0;

                //抹零标记
                bool BYMOLING = false;

                // In the second pass each non-zero tender becomes a row. vip_balance and
                // vip_waysums are recorded from the stored-value tenders, and spsums_vip sums
                // every tender whose byfcalc flag is set.
                foreach (DbObject skfs in skfs_items)
                {
                    decimal sums = skfs.GetDecimal("sums");

                    // A negative rounding tender sets BYMOLING. Under P1009090, that flag later
                    // raises sale prices after the header update.
                    if (skfs.GetString("skfsname") == "抹零" && skfs.GetDecimal("sums") < 0)
                    {
                        BYMOLING = true;
                    }

                    // With by_out_balance, the cash amount is kept and the stored-value payment
                    // row takes it as its amount, marked as cash returned into stored value. This
                    // works only when the cash tender comes before the stored-value tender in
                    // skfs_data. Otherwise czsc_sums_real is still zero at that point, and the
                    // stored-value row keeps its own amount.
                    if (byout_balance)
                    {
                        if (skfs.GetString("skfsname") == "现金")
                        {
                            // Only the amount is kept; no row is written here for this tender,
                            // because the outer check already matched it as the cash tender.
                            czsc_sums_real = skfs.GetDecimal("sums");
                        }
                        else if(skfs.GetString("skfsname")=="储值支付")
                        {

                            if(czsc_sums_real != 0)
                            {
                                daOrder.AddSkfs(db, new
                                {
                                    Id = self.NewId,
                                    code = id,
                                    skfsid = skfs.GetString("id"),
                                    sums = czsc_sums_real,
                                    byfcalc = skfs.GetValue("byfcalc"),
                                    byfacc = skfs.GetValue("byfacc"),
                                    card_sums = skfs.GetValue("card_sums"),
                                    bycard = skfs.GetValue("bycard"),
                                    create_user = self.UserName,
                                    create_date = self.GetDate,
                                    comment = "现金退入会员储值",
                                    cz_id = skfs.GetValue("cz_id")

                                });
                                // For example, with cash 50 and a stored-value tender of 0, a row
                                // of 50 is written and vip_balance becomes 50. The Set below then
                                // writes 0 + 50 = 50 again.
                                obj_data.Add("vip_balance", czsc_sums_real);
                                czsc_sums += czsc_sums_real;
                                byczsc_use = true;
                            }
                            else
                            {
                                if (sums != 0)
                                {
                                    daOrder.AddSkfs(db, new
                                    {
                                        Id = self.NewId,
                                        code = id,
                                        skfsid = skfs.GetString("id"),
                                        sums = skfs.GetValue("sums"),
                                        byfcalc = skfs.GetValue("byfcalc"),
                                        byfacc = skfs.GetValue("byfacc"),
                                        card_sums = skfs.GetValue("card_sums"),
                                        bycard = skfs.GetValue("bycard"),
                                        create_user = self.UserName,
                                        create_date = self.GetDate,
                                        comment = skfs.GetValue("comment"),
                                        cz_id = skfs.GetValue("cz_id")
                                    });
                                }

                            }
                            
                        }
                        else
                        {
                            if (sums != 0)
                            {
                                daOrder.AddSkfs(db, new
                                {
                                    Id = self.NewId,
                                    code = id,
                                    skfsid = skfs.GetString("id"),
                                    sums = skfs.GetValue("sums"),
                                    byfcalc = skfs.GetValue("byfcalc"),
                                    byfacc = skfs.GetValue("byfacc"),
                                    card_sums = skfs.GetValue("card_sums"),
                                    bycard = skfs.GetValue("bycard"),
                                    create_user = self.UserName,
                                    create_date = self.GetDate,
                                    comment = skfs.GetValue("comment"),
                                    cz_id = skfs.GetValue("cz_id")

                                });

                            }
                        }
                    }
                    else
                    {
                        if (sums != 0)
                        {
                            daOrder.AddSkfs(db, new
                            {
                                Id = self.NewId,
                                code = id,
                                skfsid = skfs.GetString("id"),
                                sums = skfs.GetValue("sums"),
                                byfcalc = skfs.GetValue("byfcalc"),
                                byfacc = skfs.GetValue("byfacc"),
                                card_sums = skfs.GetValue("card_sums"),
                                bycard = skfs.GetValue("bycard"),
                                create_user = self.UserName,
                                create_date = self.GetDate,
                                comment = skfs.GetValue("comment"),
                                cz_id = skfs.GetValue("cz_id")

                            });

                        }
                    }

                   

                    if (skfs.GetString("skfsname") == "储值支付")
                    {
                        // For every stored-value tender, this step writes that tender's amount
                        // plus any cash carried over into vip_balance. It replaces the value added
                        // in the by_out_balance branch.
                        obj_data.Set("vip_balance", (skfs.GetDecimal("sums") + czsc_sums_real));
                    }
                    if (skfs.GetString("skfsname") == "储值抵扣")
                    {
                        obj_data.Add("vip_waysums", skfs.GetValue("sums"));
                    }
                    // Every tender with byfcalc set counts toward spsums_vip, whatever its name,
                    // and this includes negative amounts such as rounding.
                    if (skfs.GetBoolean("byfcalc"))
                    {
                        spsums_vip += skfs.GetDecimal("sums");
                    }
                }

                // CalcSums is given the summary spsums read before the transaction, the byfcalc
                // total from this pass, and the P1009038 flag.
                daOrder.CalcSums(db, id, obj_sums.GetDecimal("spsums"), spsums_vip, self.SystemParams.GetBoolean("P1009038"));

                if (this.Self.SystemParams.GetBoolean("P1009101"))//是否拆分商城单据
                {
                    // Under P1009101 a stored procedure recalculates the order's sums after
                    // CalcSums has run.
                    db.Execute("exec proc_calc_orderpc_mallsums @id;", new { id = id });
                }

                // Under P1009006, the employee performance sums must match either the byfcalc sums
                // (P1009005 on) or the settlement sums (P1009005 off). With P1009033 on, the
                // part-out variant replaces the first query's result. With P1009006 off,
                // AddOrderEmp runs instead of any comparison.
                if (self.SystemParams.GetBoolean("P1009006"))
                {
                    if (self.SystemParams.GetBoolean("P1009005"))
                    {
                        DbObject obj_temp = daOrder.GetRetailFcalcAndEmpSums(db, id);
                        if (obj_temp.GetDecimal("s1") != obj_temp.GetDecimal("s2"))
                        {
                            self.ShowRaiseMessage("【参数控制】营业员业绩与收款式业绩金额不一致！");
                        }
                    }
                    else
                    {
                        DbObject obj_temp = daOrder.GetRetailSpSumsAndEmpSums(db, id);
                        if (self.SystemParams.GetBoolean("P1009033"))
                        {
                            obj_temp = daOrder.GetRetailSpSumsAndEmpSumsByPartOut(db, id);
                        }

                        if (obj_temp.GetDecimal("s1") != obj_temp.GetDecimal("s2"))
                        {
                            self.ShowRaiseMessage("【参数控制】营业员业绩与结算金额不一致！");
                        }
                    }
                }

                if (!SystemParams.GetBoolean("P1009006"))
                {
                    daOrder.AddOrderEmp(db, id);
                }
               

                // Every request ticket gets a new row with its value. The earlier check on used
                // tickets looked only at rows already stored in u_orderpcticket.
                foreach (DbObject item in tickets)
                {
                    daOrder.AddTicket(db, new
                    {
                        Id = self.NewId,
                        code = id,
                        ticket_id = item.GetString("id"),
                        value = item.GetValue("value"),
                        create_date = this.self.GetDate,
                        create_user = self.UserName
                    });
                }

                // SkfsAvgToSub runs again once all tender rows exist, under the general tender
                // label and with amount 0.
                SkfsAvgToSub(db, obj.GetString("id"), "收款方式", 0);

                #region 新环迅
                // Two gateway steps run under P1084100. A request flagged filter_pay_hxzf stores
                // pay_number and pay_sums on the order, runs the micro-pay call, and then
                // recalculates pay sums with pay_type 1. Separately, an order with a cz_id, a pay
                // number and a negative pay_hx_sums triggers a partial refund.
                if (this.Self.SystemParams.GetBoolean("P1084100"))
                {
                    if (this.Self.Get("filter_pay_hxzf").AsBoolean)
                    {
                        string pay_number = this.Self.Get("pay_number").AsString;
                        decimal pay_sums = this.Self.Get("pay_sums").AsDecimal;

                        self.TableUpdate(db, "u_orderpc", new
                        {
                            pay_sums = pay_sums,
                            pay_number = pay_number
                        }, new { id = id });

                        DbObject param = new DbObject();
                        param.Set("code", id);
                        param.Set("zhx_sjid", self.NewId);
                        param.Set("pay_number", pay_number);
                        param.Set("pay_sums", pay_sums);
                        param.Set("depot_id", self.Depot_Id);

                        BLRetailHxPay blRetailHxPay = new BLRetailHxPay();

                        CloudDataEntity hxResult = blRetailHxPay.UnitedtradeMicroPay(db, self.GetDbLog(), param);

                        if (!hxResult.Success)
                        {
                            this.Self.ShowRaiseMessage("环迅支付失败," + hxResult.MessageInfo);
                        }
                        db.Execute("exec proc_calc_orderpc_paysums @id,@pay_type;", new { id = id,pay_type = 1} );
                    }
                    if (obj_orderSub.GetString("cz_id") != "" && obj_orderSub.GetString("pay_hx_number") != "" && obj_orderSub.GetDecimal("pay_hx_sums") < 0)
                    {
                        DAOrderOutindent da = new DAOrderOutindent();
                        DbObject dbObject = new BRARINO.WeiXin.DataAccess.DAOrder().Get_hx_micropayBypay_hx_number(db, obj_orderSub.GetString("pay_hx_number"));
                        if (dbObject != null && dbObject.Count > 0)
                        {
                            // The refund amount is sent as whole minor units. For example,
                            // pay_hx_sums -12.34 becomes 1234 and is sent as "1234".
                            // Convert.ToInt32 rounds a half to even, so 1234.5 becomes 1234.
                            string pay_sums = Convert.ToInt32(Math.Abs(obj_orderSub.GetDecimal("pay_hx_sums") * 100)).ToString();
                            DbObject param = new DbObject();
                            param.Set("zhx_retid", id);
                            param.Set("zhx_ret_sjid", self.NewId);
                            param.Set("code", obj_orderSub.GetString("cz_id"));
                            param.Set("zhx_old_sjid", dbObject.GetString("outOrderNo"));
                            param.Set("pay_sums", pay_sums);
                            param.Set("depot_id", self.Depot_Id);
                            param.Set("refundReason", dbObject.GetString("code") + "部分退货");
                            // The original trade date is added only when the original confirmation
                            // is more than 90 days before the current server date.
                            if ((self.GetDate - dbObject.GetDateTime("sure_date")).TotalDays > 90)
                            {
                                param.Set("oriTradeDate", dbObject.GetString("sure_date"));
                            }
                            BLRetailHxPay blRetailHxPay = new BLRetailHxPay();

                            CloudDataEntity hxResult = blRetailHxPay.UnitedtradeRefund(db, self.GetDbLog(), param);

                            if (!hxResult.Success)
                            {
                                this.Self.ShowRaiseMessage("环迅支付部分退款失败," + hxResult.MessageInfo);
                            }
                        }
                        else
                        {
                            this.Self.ShowRaiseMessage("环迅支付部分退款失败,未能获取原始单据,请核查!");
                        }
                    }
                }
                #endregion

                // Quantity and price totals come from the pre-transaction summary, while the
                // discount, rounding and sales figures are copied from the client's order_sums.
                // fcalcsums is the byfcalc total from the tender pass.
                obj_data.Add("znums", obj_sums.GetValue("znums"));
                obj_data.Add("spsums", obj_sums.GetValue("spsums"));
                obj_data.Add("jcsums", obj_sums.GetValue("jcsums"));
                obj_data.Add("jpsums", obj_sums.GetValue("jpsums"));
                obj_data.Add("xpsums", obj.GetValue("xpsums"));
                obj_data.Add("ssums", obj.GetValue("ssums"));
                obj_data.Add("cxsums", obj.GetValue("cxsums"));
                obj_data.Add("xjprice", obj.GetValue("xjprice"));
                obj_data.Add("zlsums", obj.GetValue("zlsums"));
                obj_data.Add("xssums", obj.GetValue("xssums"));
                obj_data.Add("zt_sums", obj_sums.GetDecimal("zt_sums"));
                obj_data.Add("fcalcsums", spsums_vip);//营业业绩
                obj_data.Add("scyh_sums", obj.GetValue("scyh_sums"));
                obj_data.Add("by_emp_set", self.Get("by_emp_set").AsBoolean);

                obj_data.Add("by_out_balance", self.Get("by_out_balance").AsBoolean);
                obj_data.Add("vip_emp_id", obj_orderSub.GetValue("vipemp_id"));

                // nocentum is written only when the request carries by_no_centum. An order already
                // stored with nocentum 1 keeps it; otherwise the request flag is used.
                if (self.Params.CheckParameter("by_no_centum"))
                {
                    if (obj_orderSub.GetInt32("nocentum") == 1)
                    {
                        obj_data.Add("nocentum", obj_orderSub.GetInt32("nocentum"));
                    }
                    else
                    {
                        obj_data.Add("nocentum", self.Get("by_no_centum").AsBoolean);
                    }
                        

                }

                // Both the check and the confirm dates are set to the order's sales date, not the
                // current date.
                obj_data.Add("chk_sure", 1);
                obj_data.Add("chk_date", obj_orderSub.GetValue("set_date"));  //销售日期
                obj_data.Add("chk_user", self.UserId);
                obj_data.Add("chk_name", self.UserName);
                obj_data.Add("sure", 1);
                obj_data.Add("sure_date", obj_orderSub.GetValue("set_date"));
                obj_data.Add("sure_user", self.UserId);
                obj_data.Add("sure_name", self.UserName);
                // Every header field gathered since the transaction began is written here in one
                // update.
                self.TableUpdate(db, "u_orderpc", obj_data, new { id = id });


                // Under P1009090, when a negative rounding tender was present, the sub-lines are
                // changed in this order. s_price is raised to at least fcalcprice. discount is
                // recomputed as s_price / x_price (for example 150 / 200 = 0.75, or 0 when x_price
                // is 0 or NULL). Finally the header spsums is set to fcalcsums, which overwrites
                // the value written just above.
                if (self.SystemParams.GetBoolean("P1009090"))
                {
                    if (BYMOLING)
                    {
                        SqlBuilderEntity sb = new SqlBuilderEntity(db, self.Params);
                        sb.AppendLine("update u_orderpcsub set s_price = fcalcprice where s_price < fcalcprice and code = @id;");
                        sb.AppendLine("update u_orderpcsub set discount = CASE WHEN ISNULL(x_price,0) = 0 THEN 0 ELSE s_price / x_price END where code = @id;");
                        sb.AppendLine("update u_orderpc set spsums = fcalcsums where id = @id;");
                        sb.Execute(new { id = id });
                    }
                }


                // The occupy call is made only when system parameter P1040001 and depot parameter
                // P1134 are both on.
                if(this.Self.SystemParams.GetBoolean("P1040001"))
                {
                    DbObject objParam = myHelper.GetDepotParams(db, self.Depot_Id);

                    if (objParam.GetBoolean("P1134"))
                    {
                        DbObject objUser = new DbObject();
                        objUser.Add("UserId", self.UserId);
                        objUser.Add("UserName", self.UserName);

                        DbObject objInfo = db.QueryItem(@"
SELECT b.vipcode,c.depotid
FROM dbo.u_orderpc AS a
INNER JOIN dbo.vip_user AS b ON a.vipuser_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE a.id = @id", new { id = id });
                        string vipcode = objInfo.GetString("vipcode");
                        string shopCode = objInfo.GetString("depotid");

                        DbObject objPost = new DbObject();
                        // Only one right is sent. If several positive points or coupon tenders
                        // exist, the last one in skfs_data overwrites rightsType and rightsId.
                        foreach (DbObject skfs in skfs_items)
                        {
                            if (skfs.GetDecimal("sums") > 0)
                            {
                                if (skfs.GetString("skfsname") == "积分抵扣")
                                {
                                    objPost.Set("rightsType", "0");
                                    objPost.Set("rightsId", skfs.GetString("cz_id"));
                                }
                                else if (skfs.GetString("skfsname") == "优惠券")
                                {
                                    objPost.Set("rightsType", "1");
                                    objPost.Set("rightsId", skfs.GetString("cz_id"));
                                }
                            }
                        }

                        if (objPost.Count > 0)
                        {
                            PostHelper post = new PostHelper();
                            post.AddItem("vipcode", vipcode);
                            post.AddItem("orderId", id);
                            post.AddItem("shopCode", shopCode);           
                            post.AddItem("rightsType", objPost.GetString("rightsType"));
                            post.AddItem("rightsId", objPost.GetString("rightsId"));
                            CloudDataEntity reply = null;
                            // There are up to three attempts, with a one-second sleep after each
                            // failure, the last one included. A full failure therefore waits about
                            // three seconds and then rolls back everything written above.
                            for (int i = 0; i < 3; i++)
                            {
                                reply = post.Invoke(self, "cdp.vipuser.tryoccupy.ticketjf", new DbArray(), objUser, true);
                                if (reply.Success)
                                {
                                    break;
                                }
                                Thread.Sleep(1000);
                            }
                            if (!reply.Success)
                            {
                                result.Success = false;
                                result.Data = "CDP请求失败";
                                result.MessageInfo = reply.MessageInfo;
                                result.Tag = -999;
                                db.Rollback();
                                return result;
                            }
                        }
                    }
                }

                if (dy_use)
                {
                    // The depot row fetched before the transaction is passed in so that the
                    // vouchers are verified with the order's depot.
                    VerifyDyTicket(id, self.UserId, self.UserName, objdepot);
                }

                db.Commit();

                #endregion

                #region 订金使用短信

                // The deposit message runs after Commit and uses the still-open connection. It
                // takes the member from the first requested deposit, and the amount is djSumsTemp,
                // the total of the positive requested use_sums before any trimming.
                if (useDj)
                {
                    string djcode = usedj_items[0].GetString("id");
                    DbObject obj_dj = daOrder.GetDjItem(db, djcode);
                    DbObject obj_data_dj = daOrder.GetRetaildjVipInfo(db, obj_dj.GetString("vipcode"));
                    obj_data_dj.Add("type_name", "订金使用");
                    obj_data_dj.Add("vip_sums", djSumsTemp);
                    SendSmsHelper sms_helper = new SendSmsHelper(db);
                    DateTime datetime_now = DateTime.Now;
                    try
                    {
                        VipSendMSMHelp vspub = new VipSendMSMHelp();
                        DbArray value_sms_array = vspub.GetSmsParamType();
                        // Picks the first SMS parameter type whose d_type_name equals the
                        // deposit-usage type name. With no match, indexing [0] throws, and the
                        // empty catch below absorbs it.
                        string sms_param_type_dj = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(value_sms_array.Where(x => x.GetString("d_type_name") == obj_data_dj.GetString("type_name")).ToArray()))[0].GetString("d_type");
                        DbObject sms_platparam_dj = vspub.GetSmsPlatParam(db, sms_param_type_dj);
                        DbArray platparamsub_dj = vspub.GetSmsPlatParamSub(db, sms_platparam_dj.GetString("id"));
                        DbObject sms_to_ext_info_dj = new DbObject();
                        string mobile_dj = obj_data_dj.GetString("mobtel");
                        if (this.Self.SystemParams.GetBoolean("P1012004"))
                        {
                            // Under P1012004, a non-blank sms_phone on the order's member replaces
                            // the mobile from the deposit member info.
                            DbObject temp_mobile_obj = db.QueryItem(@"SELECT sms_phone FROM dbo.vip_user WHERE id = @vipuser_id", new { vipuser_id = obj_orderSub.GetString("vipuser_id") });
                            if (!string.IsNullOrWhiteSpace(temp_mobile_obj.GetString("sms_phone")))
                            {
                                mobile_dj = temp_mobile_obj.GetString("sms_phone");
                            }
                        }
                        string loginname_dj = obj_data_dj.GetString("name");
                        string vipcode_dj = obj_data_dj.GetString("vipcode");
                        // code is the mobile number's last four digits, so "13800001234" gives
                        // "1234". A number of four characters or fewer is used as is.
                        string code_dj = mobile_dj.Length > 4 ? mobile_dj.Substring(mobile_dj.Length - 4, 4) : mobile_dj;
                        decimal vip_sums_dj = obj_data_dj.GetDecimal("vip_sums");
                        decimal lastsums_dj = obj_data_dj.GetDecimal("lastsums");
                        if (platparamsub_dj.Count > 0)
                        {
                            // Only the template parameters listed for the platform are filled into
                            // the extra info. The vip_info_dj object below always carries all
                            // eight values plus the template type.
                            foreach (DbObject paramitem in platparamsub_dj)
                            {
                                if (paramitem.GetString("param_name") == "name")
                                    sms_to_ext_info_dj.Add("name", loginname_dj);
                                if (paramitem.GetString("param_name") == "vipcode")
                                    sms_to_ext_info_dj.Add("vipcode", vipcode_dj);
                                if (paramitem.GetString("param_name") == "mobtel")
                                    sms_to_ext_info_dj.Add("mobtel", mobile_dj);
                                if (paramitem.GetString("param_name") == "code")
                                    sms_to_ext_info_dj.Add("code", code_dj);
                                if (paramitem.GetString("param_name") == "lastcode")
                                    sms_to_ext_info_dj.Add("lastcode", code_dj);
                                if (paramitem.GetString("param_name") == "date")
                                    sms_to_ext_info_dj.Add("date", datetime_now);
                                if (paramitem.GetString("param_name") == "sums")
                                    sms_to_ext_info_dj.Add("sums", vip_sums_dj);
                                if (paramitem.GetString("param_name") == "lastsums")
                                    sms_to_ext_info_dj.Add("lastsums", lastsums_dj);
                            }

                        }
                        DbObject vip_info_dj = new DbObject();
                        vip_info_dj.Add("name", loginname_dj);
                        vip_info_dj.Add("vipcode", vipcode_dj);
                        vip_info_dj.Add("mobtel", mobile_dj);
                        vip_info_dj.Add("code", code_dj);
                        vip_info_dj.Add("lastcode", code_dj);
                        vip_info_dj.Add("date", datetime_now);
                        vip_info_dj.Add("sums", vip_sums_dj);
                        vip_info_dj.Add("lastsums", lastsums_dj);
                        vip_info_dj.Add("TemplateParam_Type", sms_param_type_dj);

                        string sendMessage_dj = "尊敬的$Vipname$Usex,您的现金卡$Vipcode于$Nowtime成功消费订金$Sums元,余额$LastSums元.";
                        // Any failure in lookup or sending is swallowed by the empty catch, so the
                        // committed confirmation and the returned result are not affected.
                        SendSmsPublic(db, sendMessage_dj, sms_platparam_dj, vip_info_dj, sms_to_ext_info_dj);

                    }
                    catch { }                  

                }
                #endregion
            }
            // Both successful paths and the early exits return the same default result; only the
            // occupy failure returns a changed one earlier.
            return result;

        }
    }
}

/*
 * Serves the point-of-sale order endpoints. AddOrder checks the sale date against depot rules and
 * then replaces the order header. SaveSub either replaces the detail lines from the posted array
 * or re-prices them on the server, and then rebuilds the employee rows and the summary.
 * SaveOrderSkfs replaces the payment-method rows, WholeCalc rounds the line prices and the order
 * total and puts the rounding difference onto one detail line, and QueryOrder refreshes and
 * returns the header. Each call opens its own DbBase and reads its parameters, depot, user and
 * clock from the shared request context `self`.
 */
namespace BRARINO.Order.BusinessLogic
{
    using Cloud.DataService.BusinessLogic;
    using Cloud.Public;
    using Cloud.Public.BusinessLogic.domain;
    using Cloud.Public.Entity;
    using BRARINO.Order.DataAccess;
    using System;
    using System.Text;

    [ApiAttr("销售订单-业务管理-新收银")]
    public partial class BLOrderPC : BaseBusiness
    {
        /// <summary>
        /// Builds the header from the posted object, runs the date checks, then deletes any header
        /// with the same id and inserts the new one, so posting the same id again replaces the
        /// order instead of duplicating it.
        /// </summary>
        [ApiAttr("business.order.item.add.pc", "添加销售订单")]
        public void AddOrder()
        {
            using (DbBase dbBase = this.self.GetDbBase())
            {

                DbObject item = this.self.GetDbObject;

                // vipid stays null when vipuser_id is missing, and it is also cleared when the
                // value has six characters or fewer. For example, "123456" becomes null and
                // "1234567" is kept.
                String vipid = null;

                if (item.GetValue("vipuser_id") != null)
                {
                    vipid = item.GetString("vipuser_id");

                    if (!(item.GetString("vipuser_id").Length > 6))
                    {
                        vipid = null;
                    }
                }

                // cancel, states, is_integral and is_couponsms always start at 0, and iszn and
                // vip_update_type are fixed. date and local_optime both take the request time,
                // while set_date is the sale date sent by the client, and every check below tests
                // set_date.
                var arg0 = new
                {
                    id = item.GetString("id"),
                    cancel = 0,
                    unionid = this.self.OrderId.ToString(),
                    bill = item.GetValue("bill"),
                    selltype = item.GetValue("selltype"),
                    states = 0,
                    depot_id = item.GetValue("depot_id"),
                    vipuser_id = vipid,
                    viptype_id = item.GetValue("viptype_id"),
                    set_date = item.GetDateTime("set_date"),
                    date = this.self.GetDate,
                    retail_class = item.GetValue("retail_class"),
                    retail_weather = item.GetValue("retail_weather"),
                    retail_temperature = item.GetValue("retail_temperature"),
                    retail_receipt = item.GetValue("retail_receipt"),
                    retail_card = item.GetValue("retail_card"),
                    comment = item.GetValue("comment"),
                    cz_id = item.GetValue("cz_id"),
                    is_integral = 0,
                    is_couponsms = 0,
                    local_optime = this.self.GetDate,
                    local_operator = this.self.UserName,
                    local_opercode = this.self.UserId,
                    nocentum = item.GetValue("nocentum"),
                    iszn = 1,
                    vip_dis_type = item.GetValue("vip_dis_type"),
                    vip_update_type = 200,
                    single_id = item.GetValue("single_id"),
                    single_code = item.GetValue("single_code"),
                    mallcard_id = item.GetValue("mallcard_id"),
                    pay_hx_number=item.GetValue("pay_hx_number")
                };

                DSFormPublic form = new DSFormPublic();

                // The inventory and lock-date checks use the session's Depot_Id, not the depot_id
                // field of the posted object.
                if (form.CheckInventory(dbBase, this.self.Depot_Id, arg0.set_date))
                {
                    this.self.ShowRaiseMessage("【系统控制】销售日期之后有盘点单审核，不允许此操作！");
                }

                if (form.CheckdepotLockDate(dbBase, this.self.Depot_Id, arg0.set_date))
                {
                    this.self.ShowRaiseMessage("【系统控制】店铺已锁帐到销售日期之后，不允许此操作！");
                }

                // Only the calendar dates are compared, so a set_date at any time today passes,
                // and so does any earlier date.
                if (arg0.set_date.Date > DateTime.Now.Date)
                {
                    this.self.ShowRaiseMessage("销售日期不允许大于系统日期！");
                }

                DbObject depotParams = SystemParamsHelper.GetDepotParams(base.self.Depot_Id);
                // P1106 controls back-dated sales. A negative value allows only today's date, a
                // positive value is the largest number of days back that is allowed, and zero adds
                // no limit.
                int p1106 = depotParams.GetInt32("P1106");

                if (p1106 < 0 && arg0.set_date.Date != DateTime.Now.Date)
                {
                    this.self.ShowRaiseMessage("【系统控制】不允许补录销售！");
                }
                if (p1106 > 0)
                {
                    // TimeSpan.Days truncates toward zero. With P1106 = 3, a set_date 3 days and
                    // 23 hours ago gives 3 and passes, while one 4 days ago gives 4 and is
                    // rejected.
                    var days = (DateTime.Now - arg0.set_date).Days;
                    if (days > p1106)
                    {
                        this.self.ShowRaiseMessage(string.Format("【系统控制】补录的销售单不允许超出{0}天！",p1106));
                    }
                }

                DAOrderPC pc = new DAOrderPC();

                // Deleting by id before inserting keeps a single header per id when the client
                // saves the same order again.
                pc.DelOrderPC(dbBase, arg0.id);

                pc.AddOrderPC(dbBase, arg0);
            }
        }

        [ApiAttr("business.order.item.del.pc", "删除订单")]
        public void DelOrder()
        {
            using (DbBase dbBase = this.self.GetDbBase())
            {
                // The id comes straight from the request and is validated as a required value
                // before anything is deleted.
                String id = this.self.Get("id").Value;

                this.self.CheckStringParams("销售单号", id, true, 0x12d);
                DAOrderPC pc = new DAOrderPC();

                pc.DelOrderPC(dbBase, id);
            }
        }

        [ApiAttr("business.order.sub.save.pc", "保存订单明细")]
        public void SaveSub()
        {
            // The order key for detail lines is read from the "code" parameter, and every row
            // written below uses this value, not any code carried in the posted rows.
            String code = this.self.Get("code").Value;

            this.self.CheckStringParams("销售单号", code, true, 0x12d);

            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAOrderPC pc = new DAOrderPC();

                // When the filter_cx_by_xprice_run flag is reported present, the posted array is
                // ignored: existing lines are re-priced in the database and only the employee rows
                // and the summary are rebuilt. Both branches end with the same employee and
                // summary refresh.
                if (this.self.Params.CheckParameter("filter_cx_by_xprice_run"))
                {
                    pc.RefreshXpricePC(dbBase, code);
                    pc.DelOrderEmpPC(dbBase, code);
                    pc.AddOrderEmpPC(dbBase, code);

                    BLRefreshSummary summary = new BLRefreshSummary();
                    summary.RefreshOrderPC(dbBase, code);

                }
                else {
                    // The posted array is treated as the complete new set of lines, because every
                    // existing line for the code is deleted before the loop. An empty array
                    // therefore leaves the order with no lines.
                    DbArray dbs = this.self.GetDbArray;

                    pc.DelOrderSubPC(dbBase, code);

                    foreach (DbObject subItem in dbs)
                    {
                        // Only states, s_price, nums, discount and pay_hx_price are read as typed
                        // values. The other fields are passed through as the raw values the client
                        // sent.
                        int states = subItem.GetInt32("states");
                        decimal s_price = subItem.GetDecimal("s_price");
                        int nums = subItem.GetInt32("nums");
                        var arg0 = new
                        {
                            id = subItem.GetValue("id"),
                            states = states,
                            code = code,
                            clothing_id = subItem.GetValue("clothing_id"),
                            style_id = subItem.GetValue("style_id"),
                            color_id = subItem.GetValue("color_id"),
                            nums = nums,
                            j_cost = subItem.GetValue("j_cost"),
                            j_price = subItem.GetValue("j_price"),
                            x_price = subItem.GetValue("x_price"),
                            discount = subItem.GetDecimal("discount"),
                            s_price = s_price,
                            back = subItem.GetValue("back"),
                            comment = subItem.GetValue("comment"),
                            optype = this.self.UserName,
                            newDate = this.self.GetDate,
                            emp_id = subItem.GetValue("emp_id"),
                            t_dis = subItem.GetValue("t_dis"),
                            t_price = subItem.GetValue("t_price"),
                            t_sums = subItem.GetValue("t_sums"),
                            t_use = subItem.GetValue("t_use"),
                            fcalcprice = subItem.GetValue("fcalcprice"),
                            fcalcsums = subItem.GetValue("fcalcsums"),
                            sc_discount = subItem.GetValue("sc_discount"),
                            sc_price = subItem.GetValue("sc_price"),
                            sc_sums = subItem.GetValue("sc_sums"),
                            acc_price = subItem.GetValue("acc_price"),
                            acc_sums = subItem.GetValue("acc_sums"),
                            vipcentum = subItem.GetValue("vipcentum"),
                            dk_centum = subItem.GetValue("dk_centum"),
                            ticket_yh = subItem.GetValue("ticket_yh"),
                            centum_yh = subItem.GetValue("centum_yh"),
                            by_stock_out = subItem.GetValue("by_stock_out"),
                            st_selltype = subItem.GetValue("st_selltype"),
                            mallactmgr_id = subItem.GetValue("mallactmgr_id"),
                            fac_dis = subItem.GetValue("fac_dis"),
                            fac_price = subItem.GetValue("fac_price"),
                            fac_spsums = subItem.GetValue("fac_spsums"),
                            fac_calcsums = subItem.GetValue("fac_calcsums"),
                            pay_hx_price=subItem.GetDecimal("pay_hx_price")
                        };

                        pc.AddOrderSubPC(dbBase, arg0);
                    }

                    // The employee rows are rebuilt only after all lines are inserted, so they
                    // reflect the new line set. The summary refresh then runs on the same order
                    // code.
                    pc.DelOrderEmpPC(dbBase, code);
                    pc.AddOrderEmpPC(dbBase, code);

                    BLRefreshSummary summary = new BLRefreshSummary();
                    summary.RefreshOrderPC(dbBase, code);
                }
            }
        }

        /// <summary>
        /// Replaces all payment-method rows of an order with the posted list and returns an empty
        /// entity.
        /// </summary>
        [ApiAttr("business.order.skfs.save.pc", "保存订单收款方式")]
        public CloudDataEntity SaveOrderSkfs()
        {
            CloudDataEntity entity = new CloudDataEntity();

            // Both inputs arrive as JSON strings in the order_data and skfs_data parameters, and
            // only the order's id is used from order_data.
            DbObject orderDb = JsonHelper.JsonToDbObject(base.Self.Get("order_data").Value);

            DbArray skfsDb = JsonHelper.JsonToDbArray(base.Self.Get("skfs_data").Value);

            if (orderDb.IsEmpty())
            {
                this.self.ShowRaiseMessage("请关联销售单！");
            }
            if (skfsDb.IsEmpty())
            {
                this.self.ShowRaiseMessage("收款方式明细为空，不允许此操作！");
            }

            String id = orderDb.GetString("id");

            using (DbBase dbBase = base.Self.GetDbBase())
            {
                // All existing payment rows for the order are removed first, so the posted list
                // fully replaces them.
                dbBase.Execute("delete from u_orderpcskfs where code = @id",
                    new
                    {
                        id = id
                    });

                foreach (DbObject skfsItem in skfsDb)
                {
                    // Rows with a zero amount are skipped, while negative amounts are still saved.
                    if (skfsItem.GetDecimal("sums") == decimal.Zero)
                        continue;

                    // Each payment row gets a new id. skfs_id takes the posted row's "id", and
                    // code links the row to the order.
                    var arg = new
                    {
                        id = this.self.NewId,
                        code = id,
                        skfs_id = skfsItem.GetString("id"),
                        sums = skfsItem.GetDecimal("sums"),
                        byfcalc = skfsItem.GetValue("byfcalc"),
                        byfacc = skfsItem.GetValue("byfacc"),
                        card_sums = skfsItem.GetValue("card_sums"),
                        bycard = skfsItem.GetValue("bycard"),
                        optype = this.self.UserName,
                        newDate = this.self.GetDate,
                        comment = skfsItem.GetString("comment"),
                        cz_id = skfsItem.GetValue("cz_id")
                    };

                    dbBase.Insert("u_orderpcskfs", arg);

                    // After each insert, this copies the by_mallfc, by_mallsp and by_mallss flags
                    // from view_skfs onto every payment row of the order, with a null view value
                    // becoming 0. Rows whose skfs_id has no match in view_skfs are not updated.
                    // The run after the last insert covers all rows.
                    dbBase.Execute(
    @"update a
set a.by_mallfc = isnull(b.by_mallfc,0),a.by_mallsp = isnull(b.by_mallsp,0),a.by_mallss=isnull(b.by_mallss,0)
from u_orderpcskfs a,view_skfs b
where a.skfs_id=b.id
	and a.code = @id;",new 
                    {
                        id = id
                    });
                }
            }

            return entity;
        }

        [ApiAttr("business.order.whole.calc.pc", "整单收银计算")]
        public CloudDataEntity WholeCalc()
        {
            CloudDataEntity entity = new CloudDataEntity();

            // filter_p1118 is the rounding mode for the whole-order total and filter_p1119 is its
            // number of decimal places. Line prices use the depot's own P1102 and P1103 instead.
            string id = this.self.Get("id").Value;
            string by = this.self.Get("filter_p1118").Value;
            int precision = this.self.Get("filter_p1119").ToInt32();

            this.self.CheckStringParams("销售单号", id, true, 0x12D);

            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAOrderPC pc = new DAOrderPC();

                String depot_id = this.self.Depot_Id;
                this.self.CheckStringParams("店铺编号", depot_id, true, 0x12D);
                
                DbObject item_depot = pc.GetDepotParamsInfo(dbBase, depot_id);

                String p1102 = JsonHelper.JsonToDbObject(item_depot.GetString("paramjson")).GetString("P1102");
                // P1102 names the line rounding mode and P1103 the number of decimal places for
                // line prices, both read from the depot's paramjson.
                Int32 numberview = JsonHelper.JsonToDbObject(item_depot.GetString("paramjson")).GetInt32("P1103");

                DbObject order = pc.GetOrder(dbBase, id);

                // rounding is 10 to the power of the decimal places. For example, P1103 = 2 gives
                // 100, so Ceiling(12.341 * 100) / 100 = 12.35.
                int rounding = Convert.ToInt32(Math.Pow(10.0, (double)numberview));
                decimal discount = 0;

                // When P1009046 is true, return lines are rounded like any other line and the
                // whole-order steps below also run for totals of zero or less.
                bool ptwholect = this.self.SystemParams.GetBoolean("P1009046");

                DbArray arr = pc.QueryOrderSub(dbBase, id);

                foreach (DbObject subItem in arr)
                {
                    int back = subItem.GetInt32("back");
                    int nums = subItem.GetInt32("nums");
                    decimal x_price = subItem.GetDecimal("x_price");
                    decimal discount2 = subItem.GetDecimal("discount");
                    decimal s_price = subItem.GetDecimal("s_price");
                    decimal fsums = subItem.GetDecimal("fcalcsums");

                    // Unless P1009046 is set, a return line (nums <= 0 and back == 1) adds its
                    // fcalcsums to the total as stored and is neither rounded nor rewritten.
                    if ((nums <= 0 && back == 1) && !ptwholect)
                    {
                        discount += fsums;
                    }
                    else
                    {
                        // With half-up rounding, the discount is computed from the already rounded
                        // price. With "只入不舍" and "只舍不入" it is computed from the unrounded price. A
                        // zero x_price gives a discount of 1 in every mode, and an unknown mode
                        // leaves both values as loaded.
                        if (p1102 == "四舍五入")
                        {
                            if (x_price == decimal.Zero)
                            {
                                discount2 = decimal.One;
                            }
                            else
                            {
                                // For example, s_price 12.345 with 2 places rounds to 12.35, and
                                // with x_price 20 the discount is 12.35 / 20 = 0.6175.
                                discount2 = Math.Round(s_price, numberview, MidpointRounding.AwayFromZero) / x_price;
                            }
                            s_price = Math.Round(s_price, numberview, MidpointRounding.AwayFromZero);
                        }
                        else if (p1102 == "只入不舍")
                        {
                            if (x_price == decimal.Zero)
                            {
                                discount2 = decimal.One;
                            }
                            else
                            {
                                discount2 = s_price / x_price;
                            }
                            // Ceiling on the scaled value always rounds up: 12.341 with 2 places
                            // gives Ceiling(1234.1) = 1235, which is 12.35.
                            s_price = Math.Ceiling(s_price * rounding) / rounding;
                        }
                        else if (p1102 == "只舍不入")
                        {
                            if (x_price == decimal.Zero)
                            {
                                discount2 = decimal.One;
                            }
                            else
                            {
                                discount2 = s_price / x_price;
                            }
                            // Floor on the scaled value always rounds down: 12.349 with 2 places
                            // gives Floor(1234.9) = 1234, which is 12.34.
                            s_price = Math.Floor(s_price * rounding) / rounding;
                        }

                        discount += s_price * nums;

                        // The rounded values are also written back into arr, so the second pass
                        // over arr below totals the rounded prices rather than the stored ones.
                        subItem.Set("discount", discount2);
                        subItem.Set("s_price", s_price);

                        var item_sub_var = new
                        {
                            discount = discount2,
                            s_price = s_price
                        };

                        pc.EditOrderSub(dbBase, item_sub_var, new
                        {
                            id = subItem.GetString("id")
                        });
                    }
                }

                // At this point sums, ysums and ssums all hold the total of the rounded lines. The
                // whole-order rounding below overwrites them.
                var item_var = new
                {
                    sums = discount,
                    ysums = discount,
                    ssums = discount
                };

                pc.EditOrder(dbBase, item_var, new
                {
                    id = id
                });

                // With no whole-order rounding mode, the call ends after the line rounding.
                if (string.IsNullOrEmpty(by) || by.Equals(""))
                {
                    return entity;
                }

                decimal processAmount = 0;//处理金额

                decimal curAmount = 0;
                // This recomputes the same total as the first loop, using the rounded prices now
                // stored in arr.
                foreach (DbObject subItem in arr)
                {
                    if ((subItem.GetInt32("nums") <= 0 && subItem.GetInt32("back") == 1) && !ptwholect)
                    {
                        curAmount += subItem.GetDecimal("fcalcsums");
                    }
                    else
                        curAmount += subItem.GetDecimal("s_price") * subItem.GetInt32("nums");
                }

                // Unless P1009046 is set, a total of zero or less is left without whole-order
                // rounding.
                if (curAmount <= decimal.Zero && !ptwholect)
                    return entity;

                Int32 xif = 0;
                string roundtype = by;
                int rounding2 = precision;
                int rounding3 = Convert.ToInt32(Math.Pow(10d, rounding2));
                decimal vip_balance = 0;

                // ssums will hold the rounded total minus the VIP balance. For example, a total of
                // 100.37 with a balance of 20, 0 places and half-up rounding gives 80, while sums
                // keeps the rounded full total.
                vip_balance = order.GetDecimal("vip_balance");
                //
                //  计算出精确处理的金额
                processAmount = curAmount - vip_balance;

                if (roundtype == "四舍五入")
                {
                    processAmount = Math.Round(processAmount, rounding2, MidpointRounding.AwayFromZero);
                }
                else if (roundtype == "只入不舍")
                {
                    processAmount = Math.Ceiling(processAmount * rounding3) / rounding3;
                }
                else if (roundtype == "只舍不入")
                {
                    processAmount = Math.Floor(processAmount * rounding3) / rounding3;
                }
                //
                //  变更为新的销售金额
                decimal discount_new = 0;

                // discount_new becomes the difference between the rounded and unrounded totals,
                // and xif records the direction: 1 means lines must give up money and 0 means they
                // must gain it. For example, with 0 places, 100.37 rounds to 100 (0.37, xif 1) and
                // 100.5 rounds to 101 (0.5, xif 0).
                if (roundtype == "四舍五入")
                {
                    discount_new = curAmount;
                    curAmount = Math.Round(curAmount, rounding2, MidpointRounding.AwayFromZero);
                    if (curAmount >= decimal.Zero)
                    {
                        if (curAmount > discount_new)
                        {
                            xif = 0;
                            discount_new = curAmount - discount_new;
                        }
                        else
                        {
                            xif = 1;
                            discount_new -= curAmount;
                        }
                    }
                    else
                    {
                        // For negative totals the difference comes out negative. For example,
                        // -100.37 rounds to -100 and gives discount_new -0.37 with xif 1, while
                        // -100.6 rounds to -101 and gives -0.4 with xif 0.
                        if (curAmount > discount_new)
                        {
                            xif = 1;
                            discount_new -= curAmount;
                        }
                        else
                        {
                            xif = 0;
                            discount_new = curAmount - discount_new;
                        }
                    }
                }
                else if (roundtype == "只入不舍")
                {
                    // "只入不舍" moves positive totals up and negative totals away from zero, always
                    // with xif 0. For example, -10.25 with 1 place becomes -10.3, giving
                    // discount_new -0.05.
                    if (curAmount >= decimal.Zero)
                    {
                        discount_new = curAmount;
                        curAmount = Math.Ceiling(curAmount * rounding3) / rounding3;//只入不舍
                        discount_new = curAmount - discount_new;
                    }
                    else
                    {
                        discount_new = curAmount;
                        curAmount = Math.Floor(curAmount * rounding3) / rounding3;//只舍不入
                        discount_new = curAmount - discount_new;
                    }
                    xif = 0;
                }
                else if (roundtype == "只舍不入")
                {
                    // "只舍不入" moves positive totals down and negative totals toward zero, always
                    // with xif 1. For example, -10.25 with 1 place becomes -10.2, giving
                    // discount_new -0.05. With an unknown mode, discount_new stays 0 and no line
                    // is adjusted.
                    if (curAmount >= decimal.Zero)
                    {
                        discount_new = curAmount;
                        curAmount = Math.Floor(curAmount * rounding3) / rounding3;//只舍不入
                        discount_new = discount_new - curAmount;
                    }
                    else
                    {
                        discount_new = curAmount;
                        curAmount = Math.Ceiling(curAmount * rounding3) / rounding3;//只入不舍
                        discount_new = discount_new - curAmount;
                    }
                    xif = 1;
                }

                var item = new
                {
                    sums = curAmount,
                    ysums = curAmount,
                    ssums = processAmount,
                };

                // The header gets the rounded total before any line is adjusted, so the header and
                // the line sums only agree once the adjustment below has been applied.
                pc.EditOrder(dbBase, item, new
                {
                    id = id
                });

                var subItem_Sum = pc.GetWholeCalcOrderSubSums(dbBase, id);

                // A missing sums row counts as zero, and unless P1009046 is set that stops the
                // call before any line is changed.
                var n_discount_sub = subItem_Sum == null ? decimal.Zero : subItem_Sum.GetDecimal("sums");

                if (n_discount_sub <= decimal.Zero && !ptwholect)
                    return entity;

                var dbArr_Wroksno = new DbArray();

                if (!ptwholect)
                {
                    // The candidate lines come from GetWholeCalcOrderSubSums2 here and from
                    // GetWholeCalcOrderSubSums3 when P1009046 is set, and they are walked in the
                    // order returned. Without P1009046 only positive differences are spread.
                    dbArr_Wroksno = pc.GetWholeCalcOrderSubSums2(dbBase, id);

                    if (xif == 1 && discount_new > decimal.Zero)
                    {
                        bool processed = false; // 标记是否已处理过

                        foreach (DbObject obj in dbArr_Wroksno)
                        {
                            // The whole difference goes onto the first line whose sums is larger
                            // than it, and that line's new unit price is its reduced sum divided
                            // by nums. For example, sums 50, nums 2 and a difference of 0.37 give
                            // 24.815.
                            if (obj.GetDecimal("sums") > discount_new)
                            {
                                decimal sp = (obj.GetDecimal("sums") - discount_new) / obj.GetInt32("nums");//减价分摊后的金额

                                // The update recomputes the line's discount from the new price.
                                // The discount becomes NULL when x_price is 0 because of nullif,
                                // and fcalcprice and fcalcsums are set to match the new price.
                                dbBase.Execute(@"
update a set a.s_price = @s_price,
             a.discount = @s_price / nullif(a.x_price, 0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_orderpcsub AS a 
where a.id = @id",
                                    new
                                    {
                                        s_price = sp,
                                        id = obj.GetString("id")
                                    });

                                processed = true;

                                break; // 找到可以通过减少分摊后的金额的商品，处理后退出循环
                            }
                        }

                        // A message is raised when no single line can absorb the whole reduction.
                        if (!processed)
                        {
                            this.self.ShowRaiseMessage("无法找到可以舍弃足够金额的明细商品！");
                        }
                    }
                    else if (xif == 0 && discount_new > decimal.Zero)
                    {
                        bool processed = false; // 标记是否已处理过

                        // When money is added, the first returned line takes the whole increase
                        // regardless of its size, so the message below can only fire when no lines
                        // are returned.
                        foreach (DbObject obj in dbArr_Wroksno)
                        {
                            decimal sp = (obj.GetDecimal("sums") + discount_new) / obj.GetInt32("nums");//加价分摊后的金额

                            dbBase.Execute(@"
update a set a.s_price = @s_price,
             a.discount = @s_price / nullif(a.x_price, 0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_orderpcsub AS a 
where a.id = @id",
                                new
                                {
                                    s_price = sp,
                                    id = obj.GetString("id")
                                });

                            processed = true;

                            break; // 找到可以添加金额的商品，处理后退出循环
                        }

                        if (!processed)
                        {
                            this.self.ShowRaiseMessage("无法找到可以入金额的明细商品！");
                        }
                    }
                }
                else
                {
                    // With P1009046 the same spreading applies, plus two extra cases for the
                    // negative differences that come from negative totals.
                    dbArr_Wroksno = pc.GetWholeCalcOrderSubSums3(dbBase, id);

                    if (xif == 1 && discount_new > decimal.Zero)
                    {
                        bool processed = false; // 标记是否已处理过

                        foreach (DbObject obj in dbArr_Wroksno)
                        {
                            if (obj.GetDecimal("sums") > discount_new)
                            {
                                decimal sp = (obj.GetDecimal("sums") - discount_new) / obj.GetInt32("nums");//减价分摊后的金额
                                dbBase.Execute(@"
update a set a.s_price = @s_price,
             a.discount = @s_price / nullif(a.x_price, 0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_orderpcsub AS a 
where a.id = @id",
                                    new
                                    {
                                        s_price = sp,
                                        id = obj.GetString("id")
                                    });

                                processed = true;

                                break; // 找到可以通过减少分摊后的金额的商品，处理后退出循环
                            }
                        }

                        if (!processed)
                        {
                            this.self.ShowRaiseMessage("无法找到可以舍弃足够金额的明细商品！");
                        }
                    }
                    else if (xif == 0 && discount_new > decimal.Zero)
                    {
                        bool processed = false; // 标记是否已处理过

                        foreach (DbObject obj in dbArr_Wroksno)
                        {
                            decimal sp = (obj.GetDecimal("sums") + discount_new) / obj.GetInt32("nums");//加价分摊后的金额
                            dbBase.Execute(@"
update a set a.s_price = @s_price,
             a.discount = @s_price / nullif(a.x_price, 0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_orderpcsub AS a 
where a.id = @id",
                                new
                                {
                                    s_price = sp,
                                    id = obj.GetString("id")
                                });

                            processed = true;

                            break; // 找到可以添加金额的商品，处理后退出循环
                        }

                        if (!processed)
                        {
                            this.self.ShowRaiseMessage("无法找到可以入金额的明细商品！");
                        }
                    }
                    else if (xif == 1 && discount_new < decimal.Zero)
                    {
                        bool processed = false; // 标记是否已处理过

                        foreach (DbObject obj in dbArr_Wroksno)
                        {
                            if (Math.Abs(obj.GetDecimal("sums")) > Math.Abs(discount_new))
                            {
                                decimal sp = (obj.GetDecimal("sums") - discount_new) / obj.GetInt32("nums");//减价分摊后的金额
                                dbBase.Execute(@"
update a set a.s_price = @s_price,
             a.discount = @s_price / nullif(a.x_price, 0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_orderpcsub AS a 
where a.id = @id",
                                    new
                                    {
                                        s_price = sp,
                                        id = obj.GetString("id")
                                    });

                                processed = true;

                                break; // 找到可以通过减少分摊后的金额的商品，处理后退出循环
                            }
                        }

                        if (!processed)
                        {
                            this.self.ShowRaiseMessage("无法找到可以舍弃足够金额的明细商品！");
                        }
                    }
                    else if (xif == 0 && discount_new < decimal.Zero)
                    {
                        bool processed = false; // 标记是否已处理过

                        foreach (DbObject obj in dbArr_Wroksno)
                        {
                            decimal sp = (obj.GetDecimal("sums") + discount_new) / obj.GetInt32("nums");//加价分摊后的金额

                            dbBase.Execute(@"
update a set a.s_price = @s_price,
             a.discount = @s_price / nullif(a.x_price, 0),
             a.fcalcprice = @s_price,
             a.fcalcsums = @s_price * a.nums
from u_orderpcsub AS a 
where a.id = @id",
                                new
                                {
                                    s_price = sp,
                                    id = obj.GetString("id")
                                });

                            processed = true;

                            break; // 找到可以添加金额的商品，处理后退出循环
                        }

                        if (!processed)
                        {
                            this.self.ShowRaiseMessage("无法找到可以入金额的明细商品！");
                        }
                    }
                }             
            }

            return entity;
        }

        /// <summary>
        /// Refreshes the stored fcalcprice values before reading, so the returned header reflects
        /// the refreshed lines. The header is returned as JSON in Data.
        /// </summary>
        [ApiAttr("business.order.item.get.pc", "获取订单主表")]
        public CloudDataEntity QueryOrder()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase dbBase = base.Self.GetDbBase())
            {
                var pc = new DAOrderPC();

                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("订单编号", id, true, 301);

                pc.Refreshfcalcprice(dbBase, id);

                DbObject dbo = pc.GetOrder(dbBase, id);

                entity.Data = JsonHelper.ModelToJson(dbo);
            }
            return entity;
        }
    }
}

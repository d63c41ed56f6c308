/*
 * Converts dates between the Gregorian and Chinese lunisolar calendars, and exposes storefront
 * order endpoints for promotions and invoice amounts. Each endpoint reads its inputs through
 * self.Get, opens a DbBase and hands the database work to DAOrderPC. CheckPromoteSalesRun decides
 * whether a plugin must run a plan instead of the normal path. RunPromoteSales and RunPromoteAct
 * execute a plan or one of its activities and return the resulting plan and activity rows. SetSC
 * spreads payment totals over order lines into cx_ and sc_ prices, moves a discount between
 * payment rows, re-splits salesperson amounts and reports the totals. RefreshSC re-runs invoice
 * refresh on retail documents.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Net.Http;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using Newtonsoft.Json;
using BRARINO.Order.DataAccess;

namespace BRARINO.Order.BusinessLogic
{
    //门店前台业务类
    public partial class BLOrderPC : BaseBusiness
    {
        #region 公历转农历
        /// <summary>
        /// Returns the lunar date as year-month-day. The month and day are two digits; the year is
        /// left as is. In a year with a leap month, GetMonth counts the leap month as its own
        /// month, so ordinals at or after it are reduced by one. Example: GetLeapMonth returns 5,
        /// so ordinal 5 (the leap month) and ordinal 4 both become 4, and ordinal 6 becomes 5.
        /// </summary>
        public string SolarToLunar(string time)
        {
            System.Globalization.ChineseLunisolarCalendar calendar = new System.Globalization.ChineseLunisolarCalendar();
            // DateTime.Parse uses the current culture and throws on text it cannot parse. A date
            // outside the range the lunisolar calendar supports makes the calendar calls throw.
            DateTime birthTime = DateTime.Parse(time);
            //_______农历年
            int li_Year = calendar.GetYear(birthTime);
            //_______判断当前年是否存在闰月　　
            int li_leapM = calendar.GetLeapMonth(li_Year);
            //_______农历月份　　　
            int li_Month = (li_leapM > 0 && calendar.GetMonth(birthTime) >= li_leapM ? calendar.GetMonth(birthTime) - 1 : calendar.GetMonth(birthTime));
            //_______农历天　　
            int li_Day = calendar.GetDayOfMonth(birthTime);
            // Pads only single-digit values. For example, year 2023, month 3 and day 7 give
            // "2023-03-07".
            return string.Format("{0}-{1}-{2}", li_Year, (li_Month).ToString().Length != 1 ? (li_Month).ToString() : "0" + (li_Month).ToString(), (li_Day).ToString().Length != 1 ? (li_Day).ToString() : "0" + (li_Day).ToString());
        }
        #endregion

        #region 农历转公历
        /// <summary>
        /// Expects "year-month-day" with numeric parts. Fewer than three parts throw
        /// IndexOutOfRangeException, and non-numeric parts throw FormatException. The month is
        /// treated as a calendar ordinal that may reach 13 in a leap year.
        /// </summary>
        public string LunarToSolar(string time)
        {
            System.Globalization.ChineseLunisolarCalendar calendar = new System.Globalization.ChineseLunisolarCalendar();
            int li_Year = Convert.ToInt32(time.Split('-')[0]);
            int li_Month = Convert.ToInt32(time.Split('-')[1]);
            int li_Day = Convert.ToInt32(time.Split('-')[2]);
            int is_leap = calendar.GetLeapMonth(li_Year);
            // Uses the unadjusted month ordinal. A day past the month's length is clamped, so day
            // 30 in a 29-day month becomes 29 rather than throwing in ToDateTime.
            int maxDay = calendar.GetDaysInMonth(li_Year, li_Month);
            if (li_Day > maxDay)
            {
                li_Day = maxDay;
            }
            DateTime datetime = calendar.ToDateTime(li_Year, li_Month, li_Day, 0, 0, 0, 0);
            // In a year with a leap month, a month at or after the leap month moves one month
            // later. This mirrors the minus one applied in SolarToLunar.
            datetime = is_leap > 0 && li_Month >= is_leap ? datetime.AddMonths(1) : datetime;
            // Returns the Gregorian date, with the time part dropped.
            return datetime.ToString("yyyy-MM-dd");
        }
        #endregion

        #region 前台前端代码优化

        #region 促销业务逻辑

        #region 促销方案

        /// <summary>
        /// 顺序执行或选择活动执行时进行促销校验
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.promote.pro.chk.pc", "顺序执行或选择活动执行时进行促销校验")]
        public CloudDataEntity CheckPromoteSalesRun()
        {
            // act_id and sales_type are only used when the plan contains a type 26 activity.
            // sales_type 0 selects the sequential branch, and any other value selects the
            // chosen-activity branch.
            string order_id = self.Get("order_id").Value;
            string sales_id = self.Get("sales_id").Value;
            string act_id = self.Get("act_id").Value;
            int sales_type = self.Get("sales_type").ToInt32();

            // The order id is required. 301 is the code passed to the parameter check.
            self.CheckStringParams("订单编号", order_id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                CloudDataEntity ret = new CloudDataEntity();
                DAOrderPC dao = new DAOrderPC();
                ret.Tag = 0;

                // Lists the distinct activity rows of type 26 under the given plan. An empty or
                // unknown sales_id gives no rows, so the method returns Tag 0.
                DbArray salesproactList = db.Query(@"SELECT b.id,b.act_id
                                            FROM dbo.u_salespro AS a
                                            INNER JOIN dbo.u_salespro_act AS b ON a.id = b.code
                                            WHERE a.id = @sales_id AND b.act_id = 26
                                            GROUP BY b.id, b.act_id", new { sales_id = sales_id });
                if (salesproactList.Count() > 0)  //方案下存在主推赠送组合活动
                {
                    if (sales_type == 0) //顺序执行
                    {
                        // The plan id is only enforced once a type 26 activity has been found. An
                        // empty sales_id never reaches this point because the query above returns
                        // nothing.
                        self.CheckStringParams("促销方案", sales_id, true, 301);

                        //方案中只允许存在一个促销活动
                        if (salesproactList.Count() > 1)
                        {
                            // More than one type 26 activity row in a sequentially run plan
                            // triggers this message before the DAO check runs.
                            self.ShowRaiseMessage("活动异常，顺序执行的方案不允许出现相同的【主推赠送组合促销活动】活动");
                        }

                        // When the DAO check passes, Tag 10000 and a JSON object naming a DLL and
                        // class are returned in MessageInfo, so the caller can load that plugin
                        // instead of the standard run.
                        if (dao.CheckValtevikSales(db, order_id, sales_id))
                        {
                            ret.Tag = 10000;
                            DbObject runReturn = new DbObject();
                            runReturn.Add("dllname", "plugin.system.business.dll");
                            runReturn.Add("classname", "plugin.system.business.BLValtevikExecuteSalesproBuyHighGiveLow");
                            ret.MessageInfo = JsonHelper.ModelToJson(runReturn);
                            return ret;
                        }
                    }
                    else  //选择方案执行
                    {
                        // Selection mode also needs the activity id, because the DAO check is done
                        // per activity rather than for the whole plan.
                        self.CheckStringParams("促销方案", sales_id, true, 301);
                        self.CheckStringParams("促销活动", act_id, true, 301);

                        if (dao.CheckValtevikSalesAct(db,order_id, sales_id, act_id))
                        {
                            ret.Tag = 10000;
                            DbObject runReturn = new DbObject();
                            runReturn.Add("dllname", "plugin.system.business.dll");
                            runReturn.Add("classname", "plugin.system.business.BLValtevikExecuteSalesproBuyHighGiveLow");
                            ret.MessageInfo = JsonHelper.ModelToJson(runReturn);
                            return ret;
                        }
                    }

                }else
                {
                    ret.Tag = 0;
                }

                // Tag 0 is returned when the plan has no type 26 activity or the DAO check fails.
                return ret;
            }
        }

        /// <summary>
        /// 顺序执行促销方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.promote.pro.run.pc", "顺序执行促销方案")]
        public CloudDataEntity RunPromoteSales()
        {
            // price_sort is read but never used in this method.
            string order_id = self.Get("order_id").Value;
            string sales_id = self.Get("sales_id").Value;
            int price_sort = self.Get("price_sort").ToInt32();
            self.CheckStringParams("订单编号", order_id, true, 301);
            self.CheckStringParams("促销方案", sales_id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                CloudDataEntity ret = new CloudDataEntity();
                DAOrderPC dao = new DAOrderPC();

                // Runs before ExecSalesPro on the same connection. Passing an empty activity id to
                // ExecSalesPro runs the whole plan rather than one activity.
                dao.InsertPartOutRetailPromote(db, order_id);
    
                dao.ExecSalesPro(db, order_id, sales_id, "");

                //保留小数处理
                New_KeepDecimal(db, order_id);

                // Each value is already a JSON string, so Data holds JSON whose two fields are
                // themselves JSON text.
                DbObject result = new DbObject();
                result.Add("u_orderpcsalespro", JsonHelper.ModelToJson(dao.GetOrderSalesPro(db, order_id)));
                result.Add("u_orderpcsalesact", JsonHelper.ModelToJson(dao.GetOrderSalesAct(db, order_id)));
                ret.Data = JsonHelper.ModelToJson(result);
                // Only the sequential run sets this tag. RunPromoteAct returns Tag left at its
                // default.
                ret.Tag = 2001006;
                return ret;
            }
        }

        /// <summary>
        /// 选择执行促销方案中的活动
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.promote.act.run.pc", "选择执行促销方案中的活动")]
        public CloudDataEntity RunPromoteAct()
        {
            string order_id = self.Get("order_id").Value;
            string sales_id = self.Get("sales_id").Value;
            string act_id = self.Get("act_id").Value;
            int price_sort = self.Get("price_sort").ToInt32();
            self.CheckStringParams("订单编号", order_id, true, 301);
            // Only the order and activity ids are checked here; sales_id is passed on to
            // ExecSalesPro unchecked.
            self.CheckStringParams("促销活动", act_id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                CloudDataEntity ret = new CloudDataEntity();
                DAOrderPC dao = new DAOrderPC();

                dao.InsertPartOutRetailPromote(db, order_id);
                // Same order of steps as RunPromoteSales, but with an activity id, so only that
                // activity of the plan is executed.
                dao.ExecSalesPro(db, order_id, sales_id, act_id);

                //保留小数处理
                New_KeepDecimal(db, order_id);

                DbObject result = new DbObject();
                result.Add("u_orderpcsalespro", JsonHelper.ModelToJson(dao.GetOrderSalesPro(db, order_id)));
                result.Add("u_orderpcsalesact", JsonHelper.ModelToJson(dao.GetOrderSalesAct(db, order_id)));
                ret.Data = JsonHelper.ModelToJson(result);
                return ret;
            }
        }

        /// <summary>
        /// 预览开票金额执行/收银执行
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.sc.set.pc", "预览开票金额执行/收银执行")]
        public CloudDataEntity SetSC()
        {
            // The whole calculation runs inside a try. Any exception is turned into a message
            // holding the exception text, and the client's skfs_data is returned untouched.
            DAOrderPC dao = new DAOrderPC();
            CloudDataEntity ret = new CloudDataEntity();
            try
            {
                string orderId = self.Get("order_id").Value;
                string isPreview = self.Get("ispreview").Value;  //1：预览开票金额执行 0：收银执行
                using (DbBase db = self.GetDbBase())
                {
                    // Only stores whose parameters exist and have P1111 set get invoice amounts
                    // calculated. Otherwise the incoming payment data is echoed back with an
                    // explanation.
                    DbObject depotParams = myHelper.GetDepotParams(db, self.Depot_Id);
                    if (depotParams == null || depotParams.Count == 0)
                    {
                        ret.Data = self.Get("skfs_data").Value;
                        ret.MessageInfo = "店铺参数为空，不执行计算开票";
                        return ret;
                    }
                    else
                    {
                        bool isMarket = depotParams.GetBoolean("P1111");
                        if (isMarket == false)
                        {
                            ret.Data = self.Get("skfs_data").Value;
                            ret.MessageInfo = "店铺参数没有设置为商场店铺，不执行计算开票";
                            return ret;
                        }
                    }
                }
                // A second connection is opened for the calculation after the store check has
                // closed the first.
                using (DbBase db = self.GetDbBase())
                {
                    string salesproId = self.Get("sales_id").Value;
                    string actId = self.Get("act_id").Value;
                    // The payment JSON is parsed twice. skfsList0 stays unmodified and feeds the
                    // cashier reply and the settlement total. skfsList is changed by the discount
                    // steps and feeds the preview reply.
                    DbArray skfsList0 = JsonHelper.JsonToDbArray(self.Get("skfs_data").Value);
                    DbArray skfsList = JsonHelper.JsonToDbArray(self.Get("skfs_data").Value);
                    self.CheckStringParams("订单编号", orderId, true, 301);
                    bool p1009015 = SystemParamsHelper.GetParams().GetBoolean("P1009015");  //允许改价超过原价
                    bool p1009033 = SystemParamsHelper.GetParams().GetBoolean("P1009033");  //更新退货数量
                    // orderSubs holds the lines used for totals, and orderSubs1 the lines that
                    // receive cx_ prices. Both are read before any update, so they show the state
                    // before the cash discount.
                    DbArray orderSubs = dao.GetSalesProOrderSubs(db, orderId);
                    DbArray orderSubs1 = dao.GetSalesProOrderSubsNotOut(db, orderId);
                    // The payment method settings whose skfs_id, by_set5 and by_set6 flags decide
                    // which payment amounts count toward each pool.
                    DbArray skfsParams1 = dao.GetSalesProSkfs(db);
                    #region 现金折扣
                    // flag and first are set together and are true only when a plan with
                    // sales_type "1" is given and a payment row has id "2001". Otherwise both cash
                    // discount blocks are skipped.
                    bool flag = false;
                    bool first = false;
                    if (!string.IsNullOrEmpty(salesproId))
                    {
                        DbObject model = dao.GetSalesPro(db, salesproId);
                        if (model != null && model.GetString("sales_type") == "1")//只有顺序执行的才会生成
                        {
                            foreach (DbObject skfs in skfsList)
                            {
                                //只要预览开票金额的收款方式中没有现金就出提示
                                if (skfs.GetString("id") == "2001")
                                {
                                    flag = true;
                                    first = true;
                                    break;
                                }
                            }
                            // A plan of that type without a "2001" payment row stops here and
                            // echoes the payment data back with a message.
                            if (!flag)
                            {
                                ret.Data = self.Get("skfs_data").Value;
                                ret.MessageInfo = "收款方式中不存在现金的收款方式，不允许操作！";
                                return ret;
                            }
                        }

                    }
                    if (first)
                    {
                        // zskfsums adds up the payments whose method has by_set6 set. The inner
                        // break stops at the first matching settings row, and a payment with no
                        // settings row adds nothing.
                        decimal zskfsums = 0;
                        foreach (DbObject skf in skfsList)
                        {
                            string id = skf.GetString("id");
                            foreach (DbObject row in skfsParams1)
                            {
                                if (row.GetString("skfs_id") == id)
                                {
                                    if (row.GetBoolean("by_set6"))
                                    {
                                        zskfsums = zskfsums + skf.GetDecimal("sums");
                                    }
                                    break;
                                }
                            }
                        }
                        decimal zje = 0;//订单实销金额（总金额）
                        decimal zxse = 0;
                        StringBuilder strsql = new StringBuilder();
                        // Return lines (states below -1) take their value out of the pool. A -3
                        // line is valued at fcalcprice only when P1009015 is off and P1009033 is
                        // on; otherwise it uses s_price. Every other line adds nums*s_price to
                        // zje.
                        for (int i = 0; i < orderSubs.Count; i++)
                        {
                            DbObject row = orderSubs[i];
                            int states = row.GetInt32("states");
                            int nums = row.GetInt32("nums");
                            decimal price = row.GetDecimal("s_price");
                            decimal price_pos = row.GetDecimal("fcalcprice");
                            if (states < -1)
                            {
                                //如果退货，需要减去开票金额
                                decimal zb = 0;
                                //++2016-12-8判断是否允许更新退货数量
                                if (!p1009015 && p1009033 != false && states == -3)
                                    zb = nums * price_pos;
                                else
                                    zb = nums * price;//+2016-12-8
                                zskfsums = zskfsums - zb;
                            }
                            else//小票+燕单暂时放在一起，取数的时候注意
                            {
                                zje = zje + nums * price;
                            }
                        }
                        // Spreads the pool across lines in proportion to their value. Each line
                        // but the last gets sums*zskfsums/zje/nums, and the last gets what is
                        // left. Example: zje 300 and pool 270; a 1×100 line gets 90, and a final
                        // 2×100 line gets (270-90)/2 = 90. With zje 0 the price is kept.
                        for (int i = 0; i < orderSubs1.Count; i++)
                        {
                            DbObject row = orderSubs1[i];
                            int nums = row.GetInt32("nums");
                            decimal price = row.GetDecimal("s_price");
                            string subId = row.GetString("id");
                            decimal sums = nums * price;
                            // Zero-price lines keep their cx_ fields and are left out of zxse. A
                            // line with nums 0 and a nonzero price divides by zero, and the outer
                            // catch reports it.
                            if (price == 0)
                            {
                                continue;
                            }
                            decimal newprice = 0;
                            if (i < orderSubs1.Count - 1)
                            {
                                newprice = zje == 0 ? price : sums * zskfsums / zje / nums;
                                // The CASE turns a zero x_price into NULL, so cx_discount becomes
                                // NULL instead of raising a SQL divide-by-zero error. Ids are
                                // quoted through SqlLiteral.
                                strsql.Append(string.Format("update a set a.cx_price={0},a.cx_discount={0}/(CASE WHEN a.x_price=0 THEN NULL ELSE a.x_price END),a.cx_sums={0}*a.nums from u_orderpcsub a where a.code={1} AND a.id={2};",
                                    newprice, SqlLiteral(orderId), SqlLiteral(subId)));
                                zxse = zxse + newprice * nums;
                            }
                            else
                            {
                                newprice = zje == 0 ? price : (zskfsums - zxse) / nums;
                                strsql.Append(string.Format("update a set a.cx_price={0},a.cx_discount={0}/(CASE WHEN a.x_price=0 THEN NULL ELSE a.x_price END),a.cx_sums={0}*a.nums from u_orderpcsub a where a.code={1} AND a.id={2};",
                                    newprice, SqlLiteral(orderId), SqlLiteral(subId)));
                            }
                        }
                        // All cx_ updates are sent as one batch, after every line has been
                        // computed.
                        dao.ExecSql(db, strsql.ToString());
                    }
                    #endregion
                    if (flag)
                    {
                        // The plan's invoice step runs only when the cash discount path ran. It
                        // updates the order's yhsums, which is read next.
                        dao.ExecSalespro_Sc(db, orderId, salesproId, actId);
                    }
                    #region 现金优惠--
                    // Moves the order's yhsums from the first "2001" payment row to the first
                    // "2012" row. The 2012 amount is overwritten, not added to, and nothing is
                    // moved if no 2012 row exists. yhsums is then set to zero.
                    decimal yhje = 0;
                    if (flag)
                    {
                        DbObject orderInfo = dao.GetOrder(db, orderId);  //订单总单
                        yhje = orderInfo.GetDecimal("yhsums");   //优惠金额
                        foreach (DbObject row in skfsList)
                        {
                            if (row.GetString("id") == "2001")
                            {
                                row.Set("sums", row.GetDecimal("sums") - yhje);
                                break;
                            }
                        }
                        foreach (DbObject row in skfsList)
                        {
                            if (row.GetString("id") == "2012")
                            {
                                row.Set("sums", yhje);
                                break;
                            }
                        }
                        db.Execute("update a set a.yhsums=0 from u_orderpc a where a.id=@id", new { id = orderId });
                    }
                    #endregion
                    //++2016-12-8重新获取
                    orderSubs = dao.GetSalesProOrderSubs(db, orderId);
                    //++2016-12-8实销结算金额
                    decimal zzje = 0;
                    // zzje totals every line again after the invoice step, including returns. It
                    // is only used to test for zero below, and as the salesperson base when
                    // P1009005 is off.
                    foreach (DbObject row in orderSubs)
                    {
                        if (!p1009015 && p1009033 != false && Convert.ToInt32(row.GetInt32("states")) == -3)
                            zzje = zzje + row.GetInt32("nums") * row.GetDecimal("fcalcprice");
                        else
                            zzje = zzje + row.GetInt32("nums") * row.GetDecimal("s_price");
                    }
                    //++2016-12-8实销结算金额可现金折扣金额
                    decimal zzskfsums = 0;
                    // Same matching as the by_set6 pool, but it uses by_set5 and the payment
                    // amounts already changed by the discount move.
                    foreach (DbObject skf in skfsList)
                    {
                        string id = skf.GetString("id");
                        foreach (DbObject row in skfsParams1)
                        {
                            if (row.GetString("skfs_id") == id)
                            {
                                if (row.GetBoolean("by_set5"))
                                {
                                    zzskfsums = zzskfsums + skf.GetDecimal("sums");
                                }
                                break;
                            }
                        }
                    }

                    decimal zzje1 = 0;
                    decimal zxse2 = 0;
                    StringBuilder strsql1 = new StringBuilder();
                    // Return lines again reduce the pool, using the same -3 valuation rule as
                    // before. zzje1 totals the remaining lines at s_price.
                    for (int i = 0; i < orderSubs.Count; i++)
                    {
                        DbObject row = orderSubs[i];

                        int states = row.GetInt32("states");
                        int nums = row.GetInt32("nums");
                        decimal price = row.GetDecimal("s_price");
                        decimal fcalc_price2 = row.GetDecimal("fcalcprice");
                        decimal curstall_price = row.GetDecimal("sc_price");

                        if (states < -1)
                        {
                            decimal zb = 0;
                            if (!p1009015 && p1009033 != false && states == -3)
                                zb = nums * fcalc_price2;
                            else
                                zb = nums * price;//+2016-12-8

                            zzskfsums = zzskfsums - zb;
                        }
                        else
                        {
                            zzje1 = zzje1 + nums * price;
                        }
                    }

                    for (int i = 0; i < orderSubs.Count; i++)
                    {
                        DbObject row = orderSubs[i];

                        int states = row.GetInt32("states");
                        int nums = row.GetInt32("nums");
                        decimal price_pos = row.GetDecimal("fcalcprice");
                        decimal price = row.GetDecimal("s_price");
                        decimal x_price = row.GetDecimal("x_price");
                        decimal newprice = nums * price;
                        // The query does not depend on the current line. When the order has a type
                        // 22 activity, every line is skipped and strsql1 stays empty.
                        if (db.ExistsSql(@"SELECT TOP 1 1 
FROM dbo.u_salespro_act
WHERE id IN (SELECT salesact_id FROM dbo.u_orderpcsalesact WHERE code = @order_id
AND act_id = 22)", new { order_id = orderId }))  //将商品统一叠加活动时  用户体积开票金额为不参与类促销执行后的金额作为销售单上的开票金额  现金折扣使用结算金额
                        {
                            continue;
                        }
                        else
                        {
                            // -3 lines keep their sc_ values. -2 lines copy s_price, discount and
                            // sums into the sc_ fields straight away, outside the batch, so this
                            // happens even if by_scprice later holds the batch back.
                            if (states == -3)
                            {
                                continue;
                            }
                            else if (states == -2)
                            {
                                db.Execute("UPDATE a SET a.sc_price = a.s_price,a.sc_discount = a.discount,a.sc_sums = a.s_price * a.nums FROM u_orderpcsub AS a WHERE code = @code AND a.id = @id;",
                                    new { code = orderId, id = orderSubs[i].GetString("id") });
                            }
                            else
                            {
                                if (price == 0)
                                {
                                    continue;
                                }

                                decimal newprice1 = 0;
                                decimal newprice2 = 0;
                                // The remainder goes to the last line by position in orderSubs. If
                                // that line is skipped, no line takes the remainder.
                                if (i < orderSubs.Count - 1)
                                {
                                    if (zzje == 0)
                                    {
                                        newprice1 = price;
                                    }
                                    else
                                    {
                                        newprice1 = zzje1 == 0 ? price : newprice * zzskfsums / zzje1 / nums;
                                    }
                                    // zxse2 adds up the prices after KeepDecimal, so whatever
                                    // KeepDecimal changes on earlier lines ends up in the last
                                    // line's remainder.
                                    newprice1 = KeepDecimal(db, orderId, self.Depot_Id, newprice1);
                                    // sc_discount is the invoice price as a fraction of x_price,
                                    // or 0 when x_price is zero.
                                    if (x_price == 0)
                                    {
                                        newprice2 = 0;
                                    }
                                    else
                                    {
                                        newprice2 = newprice1 / x_price;
                                    }
                                    strsql1.Append(string.Format("UPDATE a SET a.sc_price = {0},a.sc_discount = {1},a.sc_sums = {0} * a.nums FROM u_orderpcsub AS a WHERE code = {2} AND a.id = {3};",
                                        newprice1, newprice2, SqlLiteral(orderId), SqlLiteral(orderSubs[i].GetString("id"))));
                                    zxse2 = zxse2 + newprice1 * nums;
                                }
                                else
                                {
                                    if (zzje == 0)
                                    {
                                        newprice1 = price;
                                    }
                                    else
                                    {
                                        newprice1 = zzje1 == 0 ? price : (zzskfsums - zxse2) / nums;
                                    }
                                    newprice1 = KeepDecimal(db, orderId, self.Depot_Id, newprice1);
                                    if (x_price == 0)
                                    {
                                        newprice2 = 0;
                                    }
                                    else
                                    {
                                        newprice2 = newprice1 / x_price;
                                    }
                                    strsql1.Append(string.Format("UPDATE a SET a.sc_price = {0},a.sc_discount = {1},a.sc_sums = {0} * a.nums FROM u_orderpcsub AS a WHERE code = {2} AND a.id = {3};",
                                        newprice1, newprice2, SqlLiteral(orderId), SqlLiteral(orderSubs[i].GetString("id"))));
                                }

                            }

                        }
                    }
                    // The sc_price batch is applied unless the order's plan has by_scprice set to
                    // a nonzero value. With no plan row for the order, or no matching u_salespro
                    // row, the batch is applied.
                    DbObject orderSalesPro = dao.GetOrderSalesPro(db, orderId);
                    if (orderSalesPro != null)
                    {
                        DbObject salesPro = db.Single(@"SELECT ISNULL(CAST(a.by_scprice AS INT), 0) AS flag FROM u_salespro AS a WHERE a.id = @sales_id", new { sales_id = orderSalesPro.GetString("salespro_id") });
                        if (salesPro != null)
                        {
                            int flag3 = salesPro.GetInt32("flag");//是否运行方案金额
                            if (flag3 == 0)
                            {
                                dao.ExecSql(db, strsql1.ToString());
                            }
                        }
                        else
                        {
                            dao.ExecSql(db, strsql1.ToString());
                        }

                    }
                    else
                    {
                        dao.ExecSql(db, strsql1.ToString());
                    }

                    #region 营业员主任
                    //预览开票金额执行
                    if (flag && isPreview == "1")
                    {
                        // In preview with the discount path, the order's salesperson rows are
                        // deleted and written again with the new amounts. If the order had none,
                        // nothing is written back.
                        DbArray emps = dao.GetOrderEmps(db, orderId);
                        dao.DelOrderEmp(db, new { code = orderId });
                        int emp_rows = emps.Count;
                        // With P1009005 on, the amount to split becomes the total of payment rows
                        // flagged byfcalc instead of zzje.
                        if (self.SystemParams.GetBoolean("P1009005"))
                        {
                            decimal byfcalcValue = 0;

                            foreach (DbObject skf in skfsList)
                            {
                                if (skf.GetBoolean("byfcalc"))
                                {
                                    byfcalcValue = byfcalcValue + skf.GetDecimal("sums");
                                }
                            }
                            zzje = byfcalcValue;
                        }


                        decimal s_sums = 0;
                        decimal newsums = 0;
                        int seq = 1;
                        // Each salesperson but the last gets an equal share cut to two decimals,
                        // and the last gets the rest. Example: 100 over three gives 33.33, 33.33
                        // and 33.34.
                        foreach (DbObject emp in emps)
                        {
                            if (seq == emp_rows)
                            {
                                newsums = zzje - s_sums;
                            }
                            else
                            {
                                newsums = (zzje) / emp_rows;
                                newsums = Math.Truncate(newsums * 100) / 100;
                                s_sums = s_sums + newsums;
                            }
                            var pars = new
                            {
                                id = self.NewId,
                                code = orderId,
                                emp_id = emp.GetString("emp_id"),
                                sums = newsums,
                                empor = self.UserName,
                                modifier = self.GetDate,
                            };
                            self.TableInsert(db, "u_orderpcemp", pars);
                            seq++;
                        }
                    }
                    #endregion
                    #region 重新获取订单计算信息
                    DbObject orderInfo1 = new DbObject();
                    decimal jsje = 0;
                    // Lines are read again so jsje reflects the sc_price values just written.
                    orderSubs = dao.GetSalesProOrderSubs(db, orderId);
                    for (int i = 0; i < orderSubs.Count; i++)
                    {
                        jsje = jsje + orderSubs[i].GetInt32("nums") * orderSubs[i].GetDecimal("sc_price");
                    }
                    // Cashier mode returns the original payments and preview returns the adjusted
                    // ones. Any other value leaves Data unset.
                    if (isPreview == "0")
                    {
                        ret.Data = JsonHelper.ModelToJson(skfsList0);
                    }
                    else if (isPreview == "1")
                    {
                        ret.Data = JsonHelper.ModelToJson(skfsList);
                    }
                    // The settlement amount starts from the original payment total. For -3 lines
                    // valued at fcalcprice, it adds back nums*(s_price - fcalcprice).
                    decimal zxskfje = 0;
                    //计算结算金额是否修改过价格
                    foreach (DbObject skf in skfsList0)
                    {
                        zxskfje += skf.GetDecimal("sums");
                    }
                    for (int i = 0; i < orderSubs.Count; i++)
                    {
                        DbObject row = orderSubs[i];
                        int states = row.GetInt32("states");
                        int nums = row.GetInt32("nums");
                        decimal price = row.GetDecimal("s_price");
                        //++2016-12-8
                        decimal price_pos = row.GetDecimal("fcalcprice");
                        if (states < -1)
                        {
                            if (!p1009015 && p1009033 != false && states == -3)
                            {
                                zxskfje = zxskfje - nums * price_pos + nums * price;
                            }
                        }
                    }
                    // The actual sales amount is the total of the adjusted payment rows flagged
                    // byfcalc.
                    decimal zxskfje2 = 0;//现金折扣取值
                    //计算现金折扣是否需要修改过价格
                    foreach (DbObject skf in skfsList)
                    {
                        if (skf.GetBoolean("byfcalc"))
                        {
                            zxskfje2 += skf.GetDecimal("sums");
                        }
                    }
                    // P1009101 leaves the invoice total out of the message. Every amount is
                    // rounded half away from zero to two decimals.
                    if (Self.SystemParams.GetBoolean("P1009101"))
                    {
                        ret.MessageInfo = string.Format("结算金额：{0}  实销金额：{1}  商场促销优惠：{2}  ", Math.Round(zxskfje, 2, MidpointRounding.AwayFromZero).ToString("#0.00"), Math.Round(zxskfje2, 2, MidpointRounding.AwayFromZero).ToString("#0.00"), Math.Round(yhje, 2, MidpointRounding.AwayFromZero).ToString("#0.00"));
                    }
                    else
                    {
                        ret.MessageInfo = string.Format("结算金额：{1}  实销金额：{2}  开票金额：{0}  商场促销优惠：{3}  ", Math.Round(jsje, 2, MidpointRounding.AwayFromZero).ToString("#0.00"), Math.Round(zxskfje, 2, MidpointRounding.AwayFromZero).ToString("#0.00"), Math.Round(zxskfje2, 2, MidpointRounding.AwayFromZero).ToString("#0.00"), Math.Round(yhje, 2, MidpointRounding.AwayFromZero).ToString("#0.00"));
                    }

                    #endregion
                }
                return ret;
            }
            catch (Exception e)
            {
                ret.MessageInfo = "发生了异常：" + e.ToString();
                ret.Data = self.Get("skfs_data").Value;
                return ret;
            }
        }

        /// <summary>
        /// 后台刷开票
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.sc.refresh.pc", "后台刷开票")]
        public CloudDataEntity RefreshSC()
        {
            // refresh_type "0" refreshes one document by code, and "1" refreshes confirmed
            // documents in the permitted stores within a date range. Other values do nothing and
            // return an empty result.
            CloudDataEntity ret = new CloudDataEntity();
            DbArray red = new DbArray();
            string refreshType = self.Get("refresh_type").Value;
            string code = self.Get("code").Value;
            string begdate = self.Get("begdate").Value;
            string enddate = self.Get("enddate").Value;
            if (refreshType.Equals("0"))//按照销售单号重刷
            {
                using (DbBase db = self.GetDbBase())
                {
                    // The left join gives one row per distinct plan, so a document with several
                    // plan rows shows up several times, and its code may be added to red more than
                    // once.
                    DbArray retails = db.Query("select distinct a.id,a.code,a.depot_id,b.salespro_id from u_retail a (NOLOCK) left join u_retailsalespro b (NOLOCK) on a.id=b.code where a.code=@code", new { code = code });

                    if (retails.Count == 0)
                    {
                        // An unknown document code ends the call with an exception instead of an
                        // empty result.
                        throw new Exception("没有找到此销售单！");
                    }
                    // Documents with a promotion plan are not refreshed here; their codes are
                    // collected in red. Only documents without a plan go through refreshSC.
                    foreach (DbObject row in retails)
                    {
                        string retail_id = row.GetString("id");
                        code = row.GetString("code");
                        string salespro_id = row.GetString("salespro_id");
                        //使用促销的单子返回给前台 前台调用刷开票的老方法刷开票
                        if (!string.IsNullOrEmpty(salespro_id))
                        {
                            red.Add(new DbObject("code", code));
                            continue;
                        }
                        refreshSC(db, retail_id, row.GetString("depot_id"));
                    }
                }
            }
            else if (refreshType.Equals("1"))//按照条件重刷
            {
                using (DbBase db = self.GetDbBase())
                {
                    // AddPowerDepot fills the #dpt temp table with the stores allowed by the
                    // request parameters, and the same connection then reads their ids from it.
                    SqlBuilderEntity dao = new SqlBuilderEntity(db);
                    dao.AddPowerDepot(self.Params);
                    dao.Sql.AppendLine("select id from #dpt");
                    DbArray depots = db.Query(dao.Sql.ToString());
                    foreach (DbObject depot in depots)
                    {
                        string depot_id = depot.GetString("id");
                        // Only confirmed documents (sure above zero) are included, and BETWEEN
                        // keeps both begdate and enddate in the range.
                        DbArray retails = db.Query("select distinct a.id,a.code,b.salespro_id from u_retail a (NOLOCK) left join u_retailsalespro b (NOLOCK) on a.id=b.code where a.depot_id=@depot_id and a.sure>0 and a.sure_date between @begdate and @enddate", new { depot_id = depot_id, begdate = begdate, enddate = enddate });
                        foreach (DbObject row in retails)
                        {
                            string retail_id = row.GetString("id");
                            code = row.GetString("code");
                            string salespro_id = row.GetString("salespro_id");
                            //使用促销的单子返回给前台 前台调用刷开票的老方法刷开票
                            if (!string.IsNullOrEmpty(salespro_id))
                            {
                                red.Add(new DbObject("code", code));
                                continue;
                            }
                            refreshSC(db, retail_id, depot_id);
                        }
                    }
                }
            }

            // Data is set only when some documents were held back for the client to refresh, so an
            // empty Data means every found document was handled here.
            if (red.Count > 0)
            {
                ret.Data = JsonHelper.ModelToJson(red);
            }
            return ret;
        }

        /// <summary>
        /// Builds a quoted SQL string literal by doubling embedded single quotes; for example, a'b
        /// becomes 'a''b'. A null value becomes ''.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
        #endregion
        #endregion

        #endregion
    }
}

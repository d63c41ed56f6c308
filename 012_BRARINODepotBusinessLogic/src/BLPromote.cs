/*
 * Exposes shop API endpoints for sales promotions on orders and retail receipts. Most endpoints
 * read request values through self.Get, open a DbBase in a using block, hand the database work to
 * a DAPromote instance and return a CloudDataEntity whose Data carries JSON. The promotion runs
 * pass their result through the first keepDecimal, which rounds order totals and line prices by
 * the shop's P1102 and P1103 settings. SetSC and refreshSC split a pool of payment money over
 * order or receipt lines to produce per-line invoice prices, rounding each line with the second
 * keepDecimal and giving the last line the remainder. These endpoints write u_order, u_ordersub,
 * u_orderemp and u_retailsub rows directly, so calling them changes stored data even in preview.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Depot.DataAccess;
using System.Data;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;

namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// Business class for shop promotion management; self, inherited through BaseBusiness, supplies
    /// request values, the current shop id, the user name, system parameters and database
    /// connections to every method here.
    /// </summary>
    [ApiAttr("店铺管理-促销管理-业务处理")]
    public class BLPromote : BaseBusiness
    {

        /// <summary>
        /// Lists the promotion schemes of one shop; depot_id is checked as a required string with
        /// error code 301 before any query runs.
        /// </summary>
        [ApiAttr("business.depot.promote.pro.get", "查询店铺有效促销活动方案")]
        public CloudDataEntity GetPro()
        {
            CloudDataEntity Entity = new CloudDataEntity();

            string depot_id = this.self.Get("depot_id").Value;
            this.self.CheckStringParams("店铺编号", depot_id, true, 301);

            DateTime wdate = this.self.GetDate;

            using (DbBase DbBase = this.self.GetDbBase())
            {
                DAPromote da = new DAPromote();
                // A calling menu id of 2001002 switches the source to getProList3, and any other
                // menu uses getProList; both lists are serialized with ModelTofastJSON, not the
                // ModelToJson used by the other endpoints.
                if (this.self.MenuId == 2001002)
                {
                    Entity.Data = JsonHelper.ModelTofastJSON(da.getProList3(DbBase, depot_id));
                }
                else
                {
                    Entity.Data = JsonHelper.ModelTofastJSON(da.getProList(DbBase, depot_id));
                }
                return Entity;
            }
        }


        [ApiAttr("business.depot.promote.act.get", "查询促销方案的有效活动列表")]
        public CloudDataEntity GetProAct()
        {
            CloudDataEntity Entity = new CloudDataEntity();

            string code = this.self.Get("code").Value;
            this.self.CheckStringParams("促销方案", code, true, 301);

            DateTime wdate = this.self.GetDate;

            using (DbBase DbBase = this.self.GetDbBase())
            {
                return Entity;
            }
        }

        /// <summary>
        /// Runs a whole promotion scheme against an order and returns the order's scheme and
        /// activity rows as they stand after rounding.
        /// </summary>
        [ApiAttr("business.depot.promote.pro.run", "顺序执行促销方案")]
        public CloudDataEntity RunPromoteSales()
        {
            string order_id = this.self.Get("order_id").Value;
            string sales_id = this.self.Get("sales_id").Value;
            int price_sort = this.self.Get("price_sort").ToInt32();

            this.self.CheckStringParams("订单编号", order_id, true, 301);
            this.self.CheckStringParams("促销方案", sales_id, true, 301);
            using (DbBase DbBase = this.self.GetDbBase())
            {
                CloudDataEntity Entity = new CloudDataEntity();
                DAPromote da = new DAPromote();
                // An empty activity id is passed here, while RunPromoteAct passes the chosen
                // act_id to the same call; that argument is the only difference between the two
                // runs.
                da.exec_salespro(DbBase, order_id, sales_id, "");

                // Rounding has to follow the promotion run, because keepDecimal reads the order
                // totals and line prices that exec_salespro has just written and rewrites them.
                keepDecimal(da, DbBase, order_id);

                // Each of the two values is already a JSON string produced from the rows read back
                // after rounding, and the wrapper object holding them is serialized once more into
                // Data.
                DbObject Data = new DbObject();
                Data.Add("u_ordersalespro", JsonHelper.ModelToJson(da.getu_ordersalespro(DbBase, order_id)));
                Data.Add("u_ordersalesact", JsonHelper.ModelToJson(da.getu_ordersalesact(DbBase, order_id)));
                Entity.Data = JsonHelper.ModelToJson(Data);
                return Entity;
            }
        }


        /// <summary>
        /// Runs one chosen activity of a scheme against an order; act_id is required here, but
        /// sales_id is passed on without a check.
        /// </summary>
        [ApiAttr("business.depot.promote.act.run", "选择执行促销方案中的活动")]
        public CloudDataEntity RunPromoteAct()
        {
            string order_id = this.self.Get("order_id").Value;
            string sales_id = this.self.Get("sales_id").Value;
            string act_id = this.self.Get("act_id").Value;
            int price_sort = this.self.Get("price_sort").ToInt32();

            this.self.CheckStringParams("订单编号", order_id, true, 301);
            this.self.CheckStringParams("促销活动", act_id, true, 301);
            using (DbBase DbBase = this.self.GetDbBase())
            {
                CloudDataEntity Entity = new CloudDataEntity();
                DAPromote da = new DAPromote();
                da.exec_salespro(DbBase, order_id, sales_id, act_id);

                keepDecimal(da, DbBase, order_id);

                DbObject Data = new DbObject();
                Data.Add("u_ordersalespro", JsonHelper.ModelToJson(da.getu_ordersalespro(DbBase, order_id)));
                Data.Add("u_ordersalesact", JsonHelper.ModelToJson(da.getu_ordersalesact(DbBase, order_id)));
                Entity.Data = JsonHelper.ModelToJson(Data);
                return Entity;
            }
        }


        /// <summary>
        /// Works out mall invoice prices for an order at checkout or in preview. If the scheme's
        /// sales_type is "1" and the payment list has an entry with id "2001", promotion prices are
        /// first spread over the lines, exec_salespro_sc runs, and the order's yhsums is moved from
        /// entry "2001" to entry "2012". Then the by_set5 payment total is spread over the lines as
        /// sc_price. In preview "1" on that path the clerk sales rows are rebuilt. The return
        /// carries the payment list and a summary message.
        /// </summary>
        [ApiAttr("business.depot.sc.set", "预览开票金额执行/收银执行")]
        public CloudDataEntity SetSC()
        {
            // Created before the try block; it holds no state between calls, so reusing it for
            // every step below is enough.
            DAPromote da = new DAPromote();
            CloudDataEntity Entity = new CloudDataEntity();

            try
            {
                string order_id = this.self.Get("order_id").Value;
                string ispreview = this.self.Get("ispreview").Value;


                //获取店铺参数判断
                using (DbBase DbBase = this.self.GetDbBase())
                {
                    // The shop is the session's current shop (self.Depot_Id), not a request value,
                    // and its paramjson holds the switches read below.
                    DbObject depot = DbBase.Single("select paramjson from b_depot where id=@id", new { id = this.self.Depot_Id });
                    // A missing shop row or empty paramjson ends the call with the caller's own
                    // payment JSON echoed back, so the front end keeps what it sent.
                    if (depot == null || string.IsNullOrEmpty(depot.GetString("paramjson")))
                    {
                        Entity.Data = this.self.Get("skfs_data").Value;
                        Entity.MessageInfo = "店铺参数为空，不执行计算开票";
                        return Entity;
                    }
                    // P1111 must be true to go on; otherwise the same echo-back return happens,
                    // and nothing is written in either case.
                    bool isshop = JsonHelper.JsonToDbObject(depot.GetString("paramjson")).GetBoolean("P1111");
                    if (!isshop)
                    {
                        Entity.Data = this.self.Get("skfs_data").Value;
                        Entity.MessageInfo = "店铺参数没有设置为商场店铺，不执行计算开票";
                        return Entity;
                    }
                }



                // A second connection is opened for the calculation, because the one used for the
                // shop check has already been disposed.
                using (DbBase DbBase = this.self.GetDbBase())
                {
                    string sales_id = this.self.Get("sales_id").Value;
                    string act_id = this.self.Get("act_id").Value;
                    // The same JSON is parsed twice on purpose: skfs_data is edited below (entries
                    // "2001" and "2012"), while skfs_data1 keeps the amounts as sent for the
                    // ispreview "0" result and the settlement total.
                    DbArray skfs_data = JsonHelper.JsonToDbArray(this.self.Get("skfs_data").Value);
                    DbArray skfs_data1 = JsonHelper.JsonToDbArray(this.self.Get("skfs_data").Value);

                    // order_id is validated only at this point, so the shop-parameter returns
                    // above can happen without it.
                    this.self.CheckStringParams("订单编号", order_id, true, 301);


                    // Together with a line state of -3, these two system flags decide whether a
                    // line is valued at fcalcprice: only when P1009015 is false and P1009033 is
                    // true; every other case uses s_price.
                    bool allow_cxpro = SystemParamsHelper.GetParams().GetBoolean("P1009015");
                    bool by_fcalc3 = SystemParamsHelper.GetParams().GetBoolean("P1009033");

                    // sub1 drives the state deductions and the sc_price split, subs2 is the line
                    // set given cx prices on the first pass, and skfs holds the payment-type
                    // definitions with their by_set5 and by_set6 flags.
                    DbArray sub1 = da.getordersubs(DbBase, order_id);
                    DbArray subs2 = da.getordersubs2(DbBase, order_id);
                    DbArray skfs = da.getskfs(DbBase);

                    // Both flags are set together and only on the path below, so valid_qiandan
                    // alone gates the cx pass, exec_salespro_sc, the yhsums move and the clerk
                    // rebuild.
                    bool has_qiandan = false;
                    bool valid_qiandan = false;

                    // With no sales_id, or a scheme whose sales_type is not "1", the method skips
                    // straight to the sc_price split with valid_qiandan false.
                    if (!string.IsNullOrEmpty(sales_id))
                    {
                        DbObject salespro = da.getsalespro(DbBase, sales_id);
                        if (salespro != null && salespro.GetString("sales_type") == "1")
                        {
                            foreach (DbObject skfs_item in skfs_data)
                            {
                                if (skfs_item.GetString("id") == "2001")
                                {
                                    has_qiandan = true;
                                    valid_qiandan = true;
                                    break;
                                }
                            }
                            // A sales_type "1" scheme with no payment entry of id "2001" stops
                            // here and returns the payment JSON unchanged with an error message.
                            if (!has_qiandan)
                            {
                                Entity.Data = this.self.Get("skfs_data").Value;
                                Entity.MessageInfo = "收款方式中不存在现金的收款方式，不允许操作！";
                                return Entity;
                            }
                        }
                    }
                    if (valid_qiandan)
                    {
                        // The pool starts as the sum of payment entries whose type has by_set6
                        // set; each entry is matched to the first skfs row with the same skfs_id,
                        // and entries with no matching type add nothing.
                        decimal s_qdsums = 0;
                        foreach (DbObject skfs_item in skfs_data)
                        {
                            string skfs_id = skfs_item.GetString("id");
                            foreach (DbObject skfs_item2 in skfs)
                            {
                                if (skfs_item2.GetString("skfs_id") == skfs_id)
                                {
                                    if (skfs_item2.GetBoolean("by_set6"))
                                    {
                                        s_qdsums += skfs_item.GetDecimal("sums");
                                    }
                                    break;
                                }
                            }
                        }
                        decimal d_sums = 0;
                        decimal d_refreshsums = 0;
                        StringBuilder strSql = new StringBuilder();
                        // Lines with states below -1 take their full value out of the pool
                        // (fcalcprice for -3 under the flag rule above, s_price otherwise); every
                        // other line adds nums × s_price to d_sums, the base for the proportional
                        // split.
                        for (int i = 0; i < sub1.Count; i++)
                        {
                            DbObject sub = sub1[i];
                            int states = sub.GetInt32("states");
                            int nums = sub.GetInt32("nums");
                            decimal s_price = sub.GetDecimal("s_price");
                            decimal fcalcprice = sub.GetDecimal("fcalcprice");
                            if (states < -1)
                            {
                                decimal stotal = 0;
                                if ((!allow_cxpro) && by_fcalc3 && states == -3)
                                {
                                    stotal = nums * fcalcprice;
                                }
                                else
                                {
                                    stotal = nums * s_price;
                                }
                                s_qdsums = s_qdsums - stotal;
                            }
                            else
                            {
                                d_sums = d_sums + (nums * s_price);
                            }
                        }
                        // Proportional split over subs2: a line other than the last gets total ×
                        // pool ÷ d_sums ÷ nums and the last gets what is left. Example: pool 270,
                        // d_sums 300, line A 2 × 50 gets 100 × 270 ÷ 300 ÷ 2 = 45 (90 used), and
                        // last line B 1 × 200 gets (270 − 90) ÷ 1 = 180, so the lines add up to
                        // 270.
                        for (int i = 0; i < subs2.Count; i++)
                        {
                            DbObject sub = subs2[i];
                            int nums = sub.GetInt32("nums");
                            decimal s_price = sub.GetDecimal("s_price");
                            string id = sub.GetString("id");
                            decimal total = nums * s_price;
                            // Zero-priced lines get no update; when the last line is zero-priced,
                            // no line receives the remainder.
                            if (s_price == 0)
                            {
                                continue;
                            }
                            else if (i != subs2.Count - 1)
                            {
                                decimal uprice = 0;//无成交金额的按原价显示
                                // With a d_sums of 0 there is nothing to share by, so the line
                                // keeps its own price.
                                if (d_sums == 0)
                                {
                                    uprice = s_price;
                                }
                                else
                                {
                                    uprice = (d_sums == 0) ? s_price : (total * s_qdsums) / d_sums / nums;
                                }
                                // cx_discount divides by x_price, and the CASE turns an x_price of
                                // 0 into NULL so the division gives NULL instead of a SQL error;
                                // ids are quoted through SqlText and the price is inserted as
                                // text.
                                strSql.Append(string.Format("update a set a.cx_price={0},a.cx_discount={0}/(CASE WHEN a.x_price=0 THEN NULL ELSE a.x_price END),a.cx_sums={0}*a.nums from u_ordersub a where a.code={1} AND a.id={2};", uprice, SqlText(order_id), SqlText(id)));
                                d_refreshsums = d_refreshsums + (uprice * nums);
                            }
                            else
                            {
                                decimal uprice = 0;//无成交金额的按原价显示
                                if (d_sums == 0)
                                {
                                    uprice = s_price;
                                }
                                else
                                {
                                    // A quantity of 0 on a priced line makes this decimal division
                                    // throw DivideByZeroException, which the outer catch turns
                                    // into an error message.
                                    uprice = (d_sums == 0) ? s_price : ((s_qdsums - d_refreshsums) / nums);
                                }
                                strSql.Append(string.Format("update a set a.cx_price={0},a.cx_discount={0}/(CASE WHEN a.x_price=0 THEN NULL ELSE a.x_price END),a.cx_sums={0}*a.nums from u_ordersub a where a.code={1} AND a.id={2};", uprice, SqlText(order_id), SqlText(id)));

                            }
                        }
                        // All cx updates are sent as one batch, after every line has been worked
                        // out.
                        da.execsql(DbBase, strSql.ToString());

                    }
                    //重新计算订单实际价格

                    if (valid_qiandan)
                    {
                        // Runs after the cx prices are stored, so the mall-side promotion sees
                        // them and can set the order's yhsums read next.
                        da.exec_salespro_sc(DbBase, order_id, sales_id, act_id);
                    }

                    decimal yhsums = 0;
                    if (valid_qiandan)
                    {
                        // The yhsums amount is taken off payment entry "2001" and written as the
                        // amount of entry "2012"; when either entry is missing, that half is
                        // skipped.
                        DbObject order = da.getorder(DbBase, order_id);
                        yhsums = order.GetDecimal("yhsums");
                        foreach (DbObject skfs_item in skfs_data)
                        {
                            if (skfs_item.GetString("id") == "2001")
                            {
                                skfs_item.Set("sums", skfs_item.GetDecimal("sums") - yhsums);
                                break;
                            }
                        }
                        foreach (DbObject skfs_item in skfs_data)
                        {
                            if (skfs_item.GetString("id") == "2012")
                            {
                                skfs_item.Set("sums", yhsums);
                                break;
                            }
                        }
                        // The order's yhsums is zeroed once its amount has moved into the payment
                        // list, and the yhsums local still carries the amount for the closing
                        // message.
                        DbBase.Execute("update a set a.yhsums=0 from u_order a where a.id=@id", new { id = order_id });

                    }

                    // Lines are read again because exec_salespro_sc may have changed their prices.
                    sub1 = da.getordersubs(DbBase, order_id);
                    // net_price is the value of all lines by the same fcalcprice/s_price rule; it
                    // only selects the fall-back price below and later serves as the clerk split
                    // total.
                    decimal net_price = 0;

                    foreach (DbObject sub in sub1)
                    {
                        if ((!allow_cxpro) && by_fcalc3 && sub.GetInt32("states") == -3)
                        {
                            net_price += sub.GetInt32("nums") * sub.GetDecimal("fcalcprice");
                        }
                        else
                        {
                            net_price += sub.GetInt32("nums") * sub.GetDecimal("s_price");
                        }
                    }

                    // The sc pool is the sum of payment entries whose type has by_set5, taken from
                    // the edited skfs_data, so the yhsums move above is already reflected.
                    decimal s_sums = 0;
                    foreach (DbObject skfs_item in skfs_data)
                    {
                        string skfs_id = skfs_item.GetString("id");
                        foreach (DbObject skfs_item2 in skfs)
                        {
                            if (skfs_item2.GetString("skfs_id") == skfs_id)
                            {
                                if (skfs_item2.GetBoolean("by_set5"))
                                {
                                    s_sums += skfs_item.GetDecimal("sums");
                                }
                                break;
                            }
                        }
                    }

                    // Same deduction as the cx pass: lines below -1 take their value out of the
                    // pool, and the rest add nums × s_price to d_sums2.
                    decimal d_sums2 = 0;
                    decimal d_refreshsums2 = 0;
                    StringBuilder strSql2 = new StringBuilder();
                    for (int i = 0; i < sub1.Count; i++)
                    {
                        DbObject sub2 = sub1[i];
                        int states = sub2.GetInt32("states");
                        int nums = sub2.GetInt32("nums");
                        decimal s_price = sub2.GetDecimal("s_price");
                        decimal fcalcprice = sub2.GetDecimal("fcalcprice");
                        if (states < -1)
                        {
                            decimal stotal = 0;
                            if ((!allow_cxpro) && by_fcalc3 && states == -3)
                            {
                                stotal = nums * fcalcprice;
                            }
                            else
                            {
                                stotal = nums * s_price;
                            }
                            s_sums = s_sums - stotal;
                        }
                        else
                        {
                            d_sums2 = d_sums2 + (nums * s_price);
                        }
                    }


                    // Split over sub1 itself: states -3 is left as it is, states -2 gets sc_price
                    // equal to s_price straight away, and zero-priced lines are skipped. When the
                    // last line is one of these, the remainder is not given to any line.
                    for (int i = 0; i < sub1.Count; i++)
                    {
                        DbObject sub2 = sub1[i];
                        int states = sub2.GetInt32("states");
                        int nums = sub2.GetInt32("nums");
                        decimal fcalcprice = sub2.GetDecimal("fcalcprice");
                        decimal s_price = sub2.GetDecimal("s_price");
                        decimal x_price = sub2.GetDecimal("x_price");
                        decimal total = nums * s_price;
                        if (states == -3)
                        {
                            continue;
                        }
                        else if (states == -2)
                        {
                            //积分兑购，开票价等于原价
                            DbBase.Execute(string.Format("update a set a.sc_price=a.s_price,a.sc_discount=a.discount,a.sc_sums=a.s_price*a.nums from u_ordersub a where code={0} AND a.id={1};", SqlText(order_id), SqlText(sub1[i].GetString("id"))));
                            continue;
                        }
                        else if (s_price == 0)
                        {
                            continue;//实际成交价为0的商品不再计算开票价
                        }

                        decimal uprice = 0;//无成交金额的按原价显示
                        decimal udiscount = 0;//折扣

                        if (i != sub1.Count - 1)
                        {
                            if (net_price == 0)
                            {
                                uprice = s_price;

                            }
                            else
                            {
                                // Example with P1102 selecting Math.Round and P1103 = 0: pool 100,
                                // d_sums2 300, three lines of 1 × 100; the first two get 33.33…
                                // rounded to 33, and the last gets (100 − 66) ÷ 1 = 34.
                                uprice = (d_sums2 == 0) ? s_price : (total * s_sums) / d_sums2 / nums;
                            }
                            // The price is rounded before being added to d_refreshsums2, so
                            // rounding differences of the earlier lines all end up in the last
                            // line.
                            uprice = keepDecimal(da, DbBase, order_id, this.self.Depot_Id, uprice);
                            if (x_price == 0)
                            {
                                udiscount = 0;//折扣
                            }
                            else
                            {
                                // sc_discount is the invoice price over the list price x_price,
                                // with an x_price of 0 stored as a discount of 0.
                                udiscount = (uprice / x_price);//折扣

                            }
                            strSql2.Append(string.Format("update a set a.sc_price={0},a.sc_discount={1},a.sc_sums={0}*a.nums from u_ordersub a where code={2} AND a.id={3};", uprice, udiscount, SqlText(order_id), SqlText(sub1[i].GetString("id"))));
                            d_refreshsums2 = d_refreshsums2 + (uprice * nums);
                        }
                        else
                        {
                            if (net_price == 0)
                            {
                                uprice = s_price;
                            }
                            else
                            {
                                // The remainder is rounded as well, so the last line's total can
                                // differ from the exact remainder by up to one rounding step.
                                uprice = (d_sums2 == 0) ? s_price : ((s_sums - d_refreshsums2) / nums);
                            }

                            uprice = keepDecimal(da, DbBase, order_id, this.self.Depot_Id, uprice);
                            if (x_price == 0)
                            {
                                udiscount = 0;//折扣
                            }
                            else
                            {
                                udiscount = (uprice / x_price);//折扣

                            }
                            strSql2.Append(string.Format("update a set a.sc_price={0},a.sc_discount={1},a.sc_sums={0}*a.nums from u_ordersub a where code={2} AND a.id={3};", uprice, udiscount, SqlText(order_id), SqlText(sub1[i].GetString("id"))));
                        }
                    }




                    // The sc batch is written unless the order has a scheme row whose u_salespro
                    // record has by_scprice set; no scheme row, or no matching u_salespro record,
                    // means it is written. The states -2 updates above were already executed
                    // either way.
                    DbObject order_sales = da.getordersalespro(DbBase, order_id);

                    DbObject salespro1;
                    if (order_sales != null)
                    {
                        salespro1 = DbBase.Single("select ISNULL(cast(a.by_scprice as int),0) as flag from u_salespro a where a.id=@sales_id", new { sales_id = order_sales.GetString("salespro_id") });
                        if (salespro1 != null)
                        {
                            if (salespro1.GetInt32("flag") == 0)
                            {
                                da.execsql(DbBase, strSql2.ToString());
                            }
                        }
                        else
                        {
                            da.execsql(DbBase, strSql2.ToString());
                        }
                    }
                    else
                    {
                        da.execsql(DbBase, strSql2.ToString());
                    }

                    // Clerk sales rows are rebuilt only in preview "1" on the valid_qiandan path:
                    // the current clerks are read, their rows deleted, and new rows inserted with
                    // a share of net_price.
                    if (valid_qiandan && ispreview == "1")
                    {
                        //前端清单给输入的清单
                        DbArray clerks = da.getorderemps(DbBase, order_id);
                        da.delOrderEmp(DbBase, new { code = order_id });
                        int clerksNums = clerks.Count;

                        // With P1009005 on, the clerk split total becomes the amount of the first
                        // payment entry flagged byfcalc, or 0 if there is none.
                        if (self.SystemParams.GetBoolean("P1009005"))
                        {
                            decimal decSums2 = 0;
                            foreach (DbObject skfs_item in skfs_data)
                            {
                                if (skfs_item.GetBoolean("byfcalc"))
                                {
                                    decSums2 += skfs_item.GetDecimal("sums");
                                    break;
                                }
                            }
                            net_price = decSums2;
                        }

                        decimal totalNum = 0;
                        decimal preClerkNum = 0;
                        // Every clerk but the last gets net_price ÷ count truncated to two
                        // decimals, and the last gets the rest. Example: 100 over 3 gives 33.33,
                        // 33.33 and 33.34. With no clerks the loop does not run.
                        int i = 1;
                        foreach (DbObject clerk in clerks)
                        {
                            if (i == clerksNums)
                            {
                                preClerkNum = net_price - totalNum;
                            }
                            else
                            {
                                preClerkNum = Math.Truncate(net_price / clerksNums * 100) / 100;
                                totalNum += preClerkNum;
                            }
                            var empDto = new
                            {
                                id = self.NewId,
                                ord_id = order_id,
                                emp_id = clerk.GetString("emp_id"),
                                net_sums = preClerkNum,
                                crt_user = self.UserName,
                                crt_date = self.GetDate

                            };
                            // Each row gets a new id from self.NewId and the current user and
                            // date.
                            self.TableInsert(DbBase, "u_orderemp", empDto);
                            i++;
                        }
                    }


                    #region 返回前台开票价


                    DbObject retResult = new DbObject();


                    decimal kpsums = 0;
                    // Lines are read again so the invoice total uses the sc_price values just
                    // written; lines left out of the split add whatever sc_price they already
                    // held.
                    sub1 = da.getordersubs(DbBase, order_id);
                    for (int i = 0; i < sub1.Count; i++)
                    {
                        kpsums += sub1[i].GetInt32("nums") * sub1[i].GetDecimal("sc_price");
                    }

                    //添加DbArray内容
                    if (ispreview == "0")
                    {
                        Entity.Data = JsonHelper.ModelToJson(skfs_data1);
                    }
                    else if (ispreview == "1")
                    {
                        Entity.Data = JsonHelper.ModelToJson(skfs_data);
                    }

                    // The settlement total starts from the payments as sent, and each states -3
                    // line valued at fcalcprice adds back nums × (s_price − fcalcprice).
                    decimal ssums = 0; decimal sssums = 0;//结算金额
                    foreach (DbObject skitem in skfs_data1)
                    {
                        ssums = ssums + skitem.GetDecimal("sums");
                    }
                    for (int i = 0; i < sub1.Count; i++)
                    {
                        DbObject sub = sub1[i];
                        int states = sub.GetInt32("states");
                        int nums = sub.GetInt32("nums");
                        decimal s_price = sub.GetDecimal("s_price");
                        decimal fcalcprice = sub.GetDecimal("fcalcprice");
                        if (states < -1)
                        {
                            if ((!allow_cxpro) && by_fcalc3 && states == -3)
                            {
                                ssums = ssums - nums * fcalcprice + nums * s_price;
                            }
                        }
                        else
                        {
                        }
                    }

                    // Only the first byfcalc payment entry is counted.
                    foreach (DbObject skfs_item in skfs_data)
                    {
                        if (skfs_item.GetBoolean("byfcalc"))
                        {
                            sssums += skfs_item.GetDecimal("sums");
                            break;
                        }
                    }



                    // The four amounts (settlement, the byfcalc payment, invoice total and mall
                    // promotion discount yhsums) are rounded to two decimals with midpoints away
                    // from zero.
                    Entity.MessageInfo = $"结算金额：{Math.Round(ssums, 2, MidpointRounding.AwayFromZero).ToString("#0.00")}  实销金额：{Math.Round(sssums, 2, MidpointRounding.AwayFromZero).ToString("#0.00")}  开票金额：{Math.Round(kpsums, 2, MidpointRounding.AwayFromZero).ToString("#0.00")}  商场促销优惠：{Math.Round(yhsums, 2, MidpointRounding.AwayFromZero).ToString("#0.00")}  ";

                    #endregion 返回前台开票价


                }
                return Entity;
            }
            catch (Exception ex)
            {
                // Any failure returns the full exception text and echoes the caller's payment
                // JSON; database changes made before the failure stay in place.
                Entity.MessageInfo = "发生了异常：" + ex.ToString();
                Entity.Data = this.self.Get("skfs_data").Value;
                return Entity;
            }
        }


        /// <summary>
        /// 后台刷新开票价 business.depot.sc.refresh
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.sc.refresh", "后台刷开票")]
        public CloudDataEntity RefreshSC()
        {
            // refresh_type "0" recalculates one receipt found by code, and "1" recalculates every
            // confirmed receipt in a date range across the shops the caller may see. Receipts with
            // a scheme attached are not recalculated; their codes are collected and returned in
            // Data. Any other refresh_type returns an empty entity.
            CloudDataEntity Entity = new CloudDataEntity();
            DbArray data = new DbArray();
            string refresh_type = this.self.Get("refresh_type").Value;
            string code = this.self.Get("code").Value;
            string begdate = this.self.Get("begdate").Value;
            string enddate = this.self.Get("enddate").Value;

            if (refresh_type.Equals("0"))
            {
                using (DbBase db = this.self.GetDbBase())
                {
                    // The left join can return one row per attached scheme, so a receipt with
                    // several schemes adds its code once per scheme.
                    DbArray orders = db.Query("select distinct a.id,a.code,a.depot_id,b.salespro_id from u_retail a (NOLOCK) left join u_retailsalespro b (NOLOCK) on a.id=b.code where a.code=@code", new { code = code });
                    if (orders.Count == 0)
                    {
                        // An unknown code raises an exception instead of returning an empty
                        // result.
                        throw new Exception("没有找到此销售单！");
                    }
                    foreach (DbObject order in orders)
                    {
                        string id = order.GetString("id");
                        code = order.GetString("code");
                        string salespro_id = order.GetString("salespro_id");

                        if (!string.IsNullOrEmpty(salespro_id))
                        {
                            data.Add(new DbObject("code", code));
                        }
                        else
                        {
                            refreshSC(db, id, order.GetString("depot_id"));
                        }

                    }
                }
            }
            else if (refresh_type.Equals("1"))
            {
                using (DbBase db = this.self.GetDbBase())
                {
                    // AddPowerDepot adds statements built from the request parameters, and the
                    // appended select reads the permitted depot ids from #dpt in the same batch.
                    SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);

                    sqlBuilder.AddPowerDepot(this.self.Params);
                    sqlBuilder.Sql.AppendLine("select id from #dpt");
                    DbArray depots = db.Query(sqlBuilder.Sql.ToString());
                    foreach (DbObject depot_item in depots)
                    {
                        string depot_id = depot_item.GetString("id");
                        //获取销售单
                        DbArray orders = db.Query("select distinct a.id,a.code,b.salespro_id from u_retail a (NOLOCK) left join u_retailsalespro b (NOLOCK) on a.id=b.code where a.depot_id=@depot_id and a.sure>0 and a.sure_date between @begdate and @enddate", new { depot_id = depot_id, begdate = begdate, enddate = enddate });

                        foreach (DbObject order in orders)
                        {
                            string id = order.GetString("id");
                            code = order.GetString("code");
                            string salespro_id = order.GetString("salespro_id");

                            if (!string.IsNullOrEmpty(salespro_id))
                            {
                                data.Add(new DbObject("code", code));
                            }
                            else
                            {
                                refreshSC(db, id, depot_id);
                            }

                        }
                    }
                }
            }


            // Data stays unset when every receipt was recalculated.
            if (data.Count > 0)
            {
                Entity.Data = JsonHelper.ModelToJson(data);
            }

            return Entity;
        }

        /// <summary>
        /// 查询明细开票金额 business.depot.scdetail.query
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.scdetail.query", "查询明细开票金额")]
        public CloudDataEntity QueryScDetail()
        {
            // Returns the receipt's detail rows with their invoice amounts as JSON.
            string id = this.self.Get("id").Value;
            this.self.CheckStringParams("订单编号", id, true, 301);
            using (DbBase DbBase = this.self.GetDbBase())
            {
                CloudDataEntity Entity = new CloudDataEntity();
                DAPromote da = new DAPromote();
                DbArray _dbl = da.getRetailSub3(DbBase, id);
                Entity.Data = JsonHelper.ModelToJson(_dbl);

                #region 统计结果
                decimal s_sums = 0;
                decimal fc_sums = 0;
                decimal sc_sums = 0;

                s_sums = 0;
                for (int i = 0; i < _dbl.Count; i++)
                {
                    s_sums = s_sums + _dbl[i].GetDecimal("spsums");
                    fc_sums = fc_sums + _dbl[i].GetDecimal("fcalcsums");
                    sc_sums = sc_sums + _dbl[i].GetDecimal("sc_sums");
                }


                #endregion 统计结果


                return Entity;
            }

        }

        /// <summary>
        /// 查询销售单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.retail.query", "查询销售单")]
        public CloudDataEntity QueryRetail()
        {
            // The request parameters go to QueryRetail together with the date range and keywords,
            // and its rows are returned as JSON.
            CloudDataEntity Entity = new CloudDataEntity();
            DAPromote da = new DAPromote();
            string begdate = this.self.Get("begdate").Value;
            string enddate = this.self.Get("enddate").Value;
            string keywords = this.self.Get("keywords").Value;
            using (DbBase DbBase = this.self.GetDbBase())
            {
                DbArray data = da.QueryRetail(DbBase, this.self.Params, begdate, enddate, keywords);
                Entity.Data = JsonHelper.ModelToJson(data);
                return Entity;
            }
        }

        /// <summary>
        /// 查询销售单明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.retailsub.query", "查询销售单明细")]
        public CloudDataEntity QueryRetailSub()
        {
            // Returns the lines of one receipt found by id.
            CloudDataEntity Entity = new CloudDataEntity();
            DAPromote da = new DAPromote();
            string id = this.self.Get("id").Value;
            using (DbBase DbBase = this.self.GetDbBase())
            {
                DbArray data = da.QueryRetailSub(DbBase, id);
                Entity.Data = JsonHelper.ModelToJson(data);
                return Entity;
            }
        }

        /// <summary>
        /// 查询可以设置的促销方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.retail.salespro.query", "查询可以设置的促销方案")]
        public CloudDataEntity QuerySalesPro()
        {
            // Returns the schemes that may be set for the given shop, also filtered by the request
            // parameters.
            CloudDataEntity Entity = new CloudDataEntity();
            DAPromote da = new DAPromote();
            string depot_id = this.self.Get("depot_id").Value;
            using (DbBase DbBase = this.self.GetDbBase())
            {
                DbArray data = da.QuerySalesPro(DbBase, this.self.Params, depot_id);
                Entity.Data = JsonHelper.ModelToJson(data);
                return Entity;
            }
        }

        /// <summary>
        /// 设置/取消销售单促销方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.retail.salespro.set", "设置/取消促销方案")]
        public CloudDataEntity SetSalesPro()
        {
            // type "1" replaces the receipt's schemes inside a transaction: every existing scheme
            // row is deleted and one row with sc_scale is added, with a commit only when the
            // insert reports rows. Any other type deletes the one matching row without a
            // transaction, and exactly one deleted row counts as success.
            CloudDataEntity Entity = new CloudDataEntity();
            DAPromote da = new DAPromote();
            string retail_id = this.self.Get("retail_id").Value;
            string salespro_id = this.self.Get("salespro_id").Value;
            string type = this.self.Get("type").Value;
            decimal sc_scale = this.self.Get("sc_scale").ToDecimal();

            using (DbBase DbBase = this.self.GetDbBase())
            {
                if (type == "1")
                {
                    DbBase.BeginTransaction();
                    //设置
                    int delnums = da.DeleteRetailSalesPro(DbBase, retail_id);
                    int nums = da.AddRetailSalesPro(DbBase, retail_id, salespro_id, sc_scale, this.self.UserName);
                    if (nums > 0)
                    {
                        DbBase.Commit();
                    }
                    else
                    {
                        // Rollback comes before the message, so the delete above is undone along
                        // with the failed insert.
                        DbBase.Rollback();
                        self.ShowRaiseMessage("设置促销方案失败！");
                    }
                }
                else
                {
                    //取消
                    int delnums = da.DeleteRetailSalesPro(DbBase, retail_id, salespro_id);
                    if (delnums == 1)
                    {
                        return Entity;
                    }
                    else
                    {
                        self.ShowRaiseMessage("取消促销方案失败！");
                    }
                }
                return Entity;
            }
        }


        /// <summary>
        /// 批量设置/取消销售单促销方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depot.retail.salespro.batchset", "批量设置/取消促销方案")]
        public CloudDataEntity SetSalesProBatch()
        {
            // Like SetSalesPro for many receipts: the retail_ids JSON is turned into a DataTable
            // and loaded by BulkCopyHelper into a temporary table, which the DAPromote calls join
            // against.
            CloudDataEntity Entity = new CloudDataEntity();
            DAPromote da = new DAPromote();
            string retail_ids = this.self.Get("retail_ids").Value;
            string salespro_id = this.self.Get("salespro_id").Value;
            string type = this.self.Get("type").Value;
            decimal sc_scale = this.self.Get("sc_scale").ToDecimal();

            BulkCopyHelper bulk_helper = new BulkCopyHelper();

            using (DbBase DbBase = this.self.GetDbBase())
            {
                string tableName = bulk_helper.GetTMPtable(JsonHelper.JsonToModel<DataTable>(retail_ids), self);
                if (type == "1")
                {
                    DbBase.BeginTransaction();
                    //设置
                    int delnums = da.DeleteRetailSalesProBatch(DbBase, tableName);
                    int nums = da.AddRetailSalesProBatch(DbBase, tableName, salespro_id, sc_scale, this.self.UserName);
                    if (nums > 0)
                    {
                        DbBase.Commit();
                    }
                    else
                    {
                        DbBase.Rollback();
                        self.ShowRaiseMessage("设置促销方案失败！");
                    }
                }
                else
                {
                    // Cancelling deletes the scheme rows of every listed receipt whatever
                    // salespro_id says, and the count is not checked.
                    int delnums = da.DeleteRetailSalesProBatch(DbBase, tableName);
                }
                return Entity;
            }
        }


        /// <summary>
        /// 开票金额保留小数点
        /// </summary>
        /// <param name="da">数据库操作对象</param>
        /// <param name="db"></param>
        /// <param name="order_id">单据编号</param>
        private void keepDecimal(DAPromote da, DbFactory db, string order_id)
        {
            // Settings come from the session's shop, not the order's. P1102 picks the rounding
            // mode and P1103 the number of decimals. scale is 10 to the power P1103, so with P1103
            // = 1, 12.34 becomes 12.4 under Math.Ceiling and 12.3 under Math.Floor.
            DbObject depotJudge = da.SelDepot(db, this.self.Depot_Id);
            DbObject order = da.getorder(db, order_id);
            string strJson = JsonHelper.ModelToJson(depotJudge.GetString("paramjson"));
            string P1102 = JsonHelper.JsonToDbObject(depotJudge.GetString("paramjson")).GetString("P1102");//开票价不含小数点之后的保留数字
            int P1103 = JsonHelper.JsonToDbObject(depotJudge.GetString("paramjson")).GetInt32("P1103");//改变开票价为多少位小数
            decimal scale = (decimal)Math.Pow(10, P1103);

            decimal spsums = order.GetDecimal("spsums");
            decimal cxsums = order.GetDecimal("cxsums");
            decimal yhsums = order.GetDecimal("yhsums");

            // The "正常收银" mode, and any value not listed below, leave the amounts unchanged, but
            // they are still written back.
            if (P1102 == "正常收银")
            {
                //保留小数于不改变
            }
            if (P1102 == "四舍五入")
            {

                // Math.Round on decimals throws ArgumentOutOfRangeException for a P1103 outside 0
                // to 28.
                spsums = Math.Round(spsums, P1103, MidpointRounding.AwayFromZero);
                cxsums = Math.Round(cxsums, P1103, MidpointRounding.AwayFromZero);
                yhsums = Math.Round(yhsums, P1103, MidpointRounding.AwayFromZero);

            }
            else if (P1102 == "只入不舍")
            {
                spsums = Math.Ceiling(spsums * scale) / scale;
                cxsums = Math.Ceiling(cxsums * scale) / scale;
                yhsums = Math.Ceiling(yhsums * scale) / scale;

            }
            else if (P1102 == "只舍不入")
            {

                spsums = Math.Floor(spsums * scale) / scale;
                cxsums = Math.Floor(cxsums * scale) / scale;
                yhsums = Math.Floor(yhsums * scale) / scale;
            }
            // The rounded order totals are stored in the u_oldspsums, u_oldcxsums and u_oldyhsums
            // fields, while the lines are rewritten below.
            da.EditOrder(db, new
            {
                u_oldspsums = spsums,//四舍五入改变成交价
                u_oldcxsums = cxsums,
                u_oldyhsums = yhsums
            }, new { id = order_id });//将三个数值保留小数点多少位

            // backSums is the sums value from getordersubback, which the last-line remainder
            // subtracts together with the earlier lines.
            DbArray subs = da.getordersub(db, order_id);
            DbObject subsback = da.getordersubback(db, order_id);//查询改变之前的数据并赋值给sums
            decimal backSums = subsback.GetDecimal("sums");//触发器改变之前，成交金额应该是多少；
            decimal totalSums = 0;

            foreach (DbObject s in subs)
            {
                decimal x_price = s.GetDecimal("x_price");
                // Lines with a list price of 0 are skipped entirely: they add nothing to totalSums
                // and are not rewritten, and a skipped last line gets no remainder.
                if (x_price == 0)
                    continue;
                decimal discount = s.GetDecimal("discount");
                decimal s_price = s.GetDecimal("s_price");
                int nums = s.GetInt32("nums");

                // The line price is rounded by the same mode, and the discount is recomputed as
                // the rounded price over x_price.
                if (P1102 == "四舍五入")
                {
                    discount = Math.Round(s_price, P1103, MidpointRounding.AwayFromZero) / x_price;
                    s_price = Math.Round(s_price, P1103, MidpointRounding.AwayFromZero);//如果小数点改变后商品成交价再更改为几位小数它的成交价与结算价

                }
                else if (P1102 == "只入不舍")
                {
                    discount = (Math.Ceiling(s_price * scale) / scale) / x_price;
                    s_price = Math.Ceiling(s_price * scale) / scale;

                }
                else if (P1102 == "只舍不入")
                {

                    discount = (Math.Floor(s_price * scale) / scale) / x_price;
                    s_price = Math.Floor(s_price * scale) / scale;
                }
                // The last line's price is whatever is left of the rounded spsums after backSums
                // and the rounded earlier lines, split over its quantity. That keeps the line
                // total in line with the order total. IndexOf finds the position by comparing to
                // each entry in the list.
                if (subs.IndexOf(s) == subs.Count - 1)
                {
                    //如果循环到最后一个
                    s_price = Math.Abs(spsums - backSums - totalSums) / (nums == 0 ? 1 : Math.Abs(nums));//主单的减去实际订单保留几位小数之后的减得到剩余的商品成交价
                    // The price set just above is never negative because of Math.Abs, and a
                    // quantity of 0 is treated as 1; the discount then follows that price.
                    discount = s_price / x_price;
                }
                else
                {
                    // Only earlier lines build totalSums, with their rounded prices, so the last
                    // line takes up all the rounding differences.
                    totalSums += s_price * nums;
                }
                // Each line is written in its own call, not batched.
                da.EditOrderSub(db, new
                {
                    discount = discount,
                    s_price = s_price
                }, new { id = s.GetString("id") });
            }
        }

        /// <summary>
        /// Rounds one amount by the given shop's P1102 and P1103 settings. The settings are read from
        /// the database again on every call, once per line in the split loops.
        /// </summary>
        private decimal keepDecimal(DAPromote da, DbFactory db, string order_id, string depot_id, decimal d)
        {
            // The mode acts on a single amount. With P1103 = 2, 3.456 becomes 3.46 under
            // Math.Round and Math.Ceiling and 3.45 under Math.Floor, while other modes return it
            // unchanged.
            DbObject depotJudge = da.SelDepot(db, depot_id);
            DbObject order = da.getorder(db, order_id);
            string strJson = JsonHelper.ModelToJson(depotJudge.GetString("paramjson"));
            string P1102 = JsonHelper.JsonToDbObject(depotJudge.GetString("paramjson")).GetString("P1102");//开票价不含小数点之后的保留数字
            int P1103 = JsonHelper.JsonToDbObject(depotJudge.GetString("paramjson")).GetInt32("P1103");//改变开票价为多少位小数
            decimal scale = (decimal)Math.Pow(10, P1103);

            if (P1102 == "正常收银")
            {
                //保留小数于不改变
            }
            if (P1102 == "四舍五入")
            {

                d = Math.Round(d, P1103, MidpointRounding.AwayFromZero);
            }
            else if (P1102 == "只入不舍")
            {
                // Ceiling and floor act on signed values, so -1.234 with two decimals becomes
                // -1.23 here and -1.24 under Math.Floor.
                d = Math.Ceiling(d * scale) / scale;
            }
            else if (P1102 == "只舍不入")
            {
                d = Math.Floor(d * scale) / scale;
            }
            return d;
        }

        /// <summary>
        /// Turns a value into a quoted SQL text literal by doubling embedded single quotes, so a'b
        /// becomes 'a''b'; null becomes two quotes with nothing between them.
        /// </summary>
        private static string SqlText(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Recomputes sc prices for one retail receipt from its by_set5 payments, like the sc pass
        /// of SetSC but keyed on quantity sign, not line state. Any exception is swallowed: the
        /// states -2 and -3 updates already executed stay, and the batched updates are lost.
        /// </summary>
        private void refreshSC(DbFactory db, string id, string depot_id)
        {
            DAPromote da = new DAPromote();
            try
            {
                DbArray dets = da.getretailsubs(db, id);
                decimal ssums;
                ssums = 0;
                // ssums is the plain value of all lines and only decides whether lines fall back
                // to their own price.
                for (int i = 0; i < dets.Count; i++)
                {
                    ssums += dets[i].GetInt32("nums") * dets[i].GetDecimal("s_price");
                }
                //默认折算金额
                DbObject spro = db.Single(@"
select SUM(CASE WHEN ISNULL(b.by_set5,0)=0 THEN 0 ELSE a.sums END) as sums
	from u_retailskfs a 
	left join b_looksub b on a.skfs_id=b.id
	where a.code=@id
", new { id = id });
                decimal sums = spro == null ? 0 : spro.GetDecimal("sums");
                decimal all_sums = 0;
                decimal sums_sc = 0;//实际开票金额

                StringBuilder strSql = new StringBuilder();
                // Returned lines (negative quantity) add their absolute value to the pool,
                // positive lines add to the share base all_sums, and zero-quantity lines add to
                // neither. Example: payments 200 plus a return of -1 × 50 give a pool of 250.
                for (int i = 0; i < dets.Count; i++)
                {
                    int nums = dets[i].GetInt32("nums");
                    if (nums < 0)
                    {
                        sums += (-1 * dets[i].GetInt32("nums")) * dets[i].GetDecimal("s_price");
                    }
                    else
                        all_sums += dets[i].GetInt32("nums") * dets[i].GetDecimal("s_price");
                }
                for (int i = 0; i < dets.Count; i++)
                {
                    //处理红利抵现换购
                    int states = dets[i].GetInt32("states");
                    //states	大于5000为赠品购，大于4999为换购，大于0为赠品，等于0正价商品，小于0退货，小于-1000连带退货退或积分兑购或是内购退货，小于-2001全部促销优惠，小于-2002跨单退货，等于-3000包装赠品退货

                    //换购和积分兑购，开票价等于原价
                    if (states == -2 || states == -3)
                    {
                        db.Execute(string.Format("update a set a.sc_price=a.s_price,a.sc_discount=a.discount,a.sc_sums=a.s_price*a.nums from u_retailsub a where a.code={0} AND a.id={1};", SqlText(id), SqlText(dets[i].GetString("id"))));
                        continue;
                    }
                    else if (dets[i].GetDecimal("s_price") == 0)
                    {
                        continue;//实际成交价为0的商品不再计算开票价
                    }

                    int nums1 = dets[i].GetInt32("nums");
                    decimal s_price = dets[i].GetDecimal("s_price");
                    decimal x_price = dets[i].GetDecimal("x_price");//原价
                    decimal total = nums1 * s_price;
                    decimal uprice; uprice = 0;//无成交金额的按原价显示
                    decimal udiscount; udiscount = 0;//折扣
                    // Example with the pool 250, all_sums 300 and two-decimal rounding: line A 2 ×
                    // 100 gets 200 × 250 ÷ 300 ÷ 2 = 83.333… → 83.33 (166.66 used), and last line
                    // B 1 × 100 gets (250 − 166.66) ÷ 1 = 83.34.
                    if (i != dets.Count - 1)
                    {
                        if (ssums == 0)
                        {
                            uprice = s_price;
                        }
                        else
                        {
                            uprice = (all_sums == 0) ? s_price : (total * sums) / all_sums / nums1;
                        }

                        // Each shared price is rounded before it is added to sums_sc, so rounding
                        // differences pass to the last line.
                        uprice = keepDecimal(da, db, id, depot_id, uprice);
                        if (x_price == 0)
                        {
                            udiscount = 0;//折扣
                        }
                        else
                        {
                            udiscount = (uprice / x_price);//折扣
                        }

                        strSql.Append(string.Format("update a set a.sc_price={0},a.sc_discount={1},a.sc_sums={0}*a.nums from u_retailsub a where a.code={2} AND a.id={3};", uprice, udiscount, SqlText(id), SqlText(dets[i].GetString("id"))));
                        sums_sc = sums_sc + (uprice * nums1);
                    }
                    else
                    {
                        if (ssums == 0)
                        {
                            uprice = s_price;
                        }
                        else
                        {
                            // When the last line is skipped as -2, -3 or zero-priced, the
                            // remainder goes to no line; a quantity of 0 here throws and is
                            // swallowed by the catch.
                            uprice = (all_sums == 0) ? s_price : ((sums - sums_sc) / nums1);
                        }

                        uprice = keepDecimal(da, db, id, depot_id, uprice);
                        if (x_price == 0)
                        {
                            udiscount = 0;//折扣
                        }
                        else
                        {
                            udiscount = (uprice / x_price);//折扣

                        }

                        strSql.Append(string.Format("update a set a.sc_price={0},a.sc_discount={1},a.sc_sums={0}*a.nums from u_retailsub a where code={2} AND a.id={3};", uprice, udiscount, SqlText(id), SqlText(dets[i].GetString("id"))));
                    }
                }
                // All proportional updates run as one batch after the loop.
                da.execsql(db, strSql.ToString());
            }
            catch { }


        }
    }
}

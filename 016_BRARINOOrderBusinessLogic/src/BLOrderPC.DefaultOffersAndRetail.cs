/*
 * Order-side endpoints for a PC point of sale. They suggest a default points or coupon discount,
 * spread amounts over order lines or sales staff, turn an order into a retail sale, re-send
 * routing messages for missed orders, and run pre-checkout checks. Each public method reads its
 * inputs from the request through self and opens its own database connection. Methods that write
 * several rows wrap them in a transaction. SkfsAvgToSub and AddEmployee share one allocation
 * pattern: every row but the last gets a rounded share, and the last row takes the remainder so
 * the parts add up exactly to the total.
 */
using BRARINO.Order.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.BusinessLogic.RabbitMQ;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// 订单-业务类
    /// </summary>
    public partial class BLOrderPC : BaseBusiness
    {
        /// <summary>
        /// 默认优惠，积分优惠|优惠券 提示还可抵扣多少
        /// </summary>
        [ApiAttr("business.order.cheap.default.get", "获取默认优惠方案")]
        public CloudDataEntity OrderDefaultSKYH()
        {
            CloudDataEntity result = new CloudDataEntity();
            // The connection is only used here to read depot parameters; the actual suggestion
            // comes from a remote service call.
            using (var db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("订单编号", id, true, 301);

                //使用优惠方案提示
                if (Self.SystemParams.GetBoolean("P1040001"))
                {
                    //启用系统优惠方案
                    var depot_params = myHelper.GetDepotParams(db, self.Depot_Id);
                    // Both the system switch and the depot switch must be on; otherwise the result
                    // comes back with its default Tag and no Data.
                    if (depot_params.GetBoolean("P1134"))
                    {
                        //使用优惠券
                        DbObject userParams = new DbObject();
                        userParams.Add("UserId", self.UserId);
                        userParams.Add("UserName", self.UserName);

                        PostHelper ph = new PostHelper();
                        ph.AddItem("id", id);
                        // Passes the order id plus the current user's id and name to the remote
                        // strategy query. Only a successful reply produces a suggestion.
                        var r = ph.Invoke(self, "cdp.vipuser.query.ticketjf", new DbArray(), userParams, true);
                        if (r.Success)
                        {
                            var dbObject = JsonHelper.JsonToDbObject(r.Data);
                            // bestStrategy is itself a JSON string nested inside the reply, so it
                            // is parsed a second time.
                            var bestStrategy = (JsonHelper.JsonToDbObject(dbObject["bestStrategy"].ToString()));
                            DbObject newResult = new DbObject();

                            // Type "0" is treated as a points deduction and carries usePoints. Any
                            // other type is treated as a coupon, with the points deduction forced
                            // to 0.
                            if (bestStrategy.GetString("type") == "0")
                            {
                                newResult.Set("type", "centum");
                                newResult.Set("id", bestStrategy.GetString("id"));
                                newResult.Set("yhsums", bestStrategy.GetString("amount"));
                                newResult.Set("dk_centum", bestStrategy.GetDecimal("usePoints"));
                                newResult.Set("comment", bestStrategy.GetString("desc"));
                            }
                            else
                            {
                                newResult.Set("type", "ticket");
                                newResult.Set("id", bestStrategy.GetString("id"));
                                newResult.Set("yhsums", bestStrategy.GetString("amount"));
                                newResult.Set("dk_centum", 0);
                                newResult.Set("comment", bestStrategy.GetString("desc"));
                            }

                            // Tag 1 tells the caller a default offer is available in Data as JSON
                            // with type, id, yhsums, dk_centum and comment.
                            result.Tag = 1;
                            result.Data = JsonHelper.ModelToJson(newResult);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 默认优惠 ，核销优惠券|积分 
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.order.cheap.default.set", "核销默认优惠方案")]
        public CloudDataEntity SetOrderDefaultSKYH()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // Only the order id is validated here; result is returned with nothing set on it.
                string id = self.Get("id").Value;
                self.CheckStringParams("订单编号", id, true, 301);
            }

            return result;
        }

        /**
         * 收款方式数据计算，均摊到商品-积分商品线，优惠券|积分使用平均值
         */
        void SkfsAvgToSub(DbBase db, string id, string avg_type = "收款方式", decimal avg_sums = 0)
        {
            // Builds per-line weights for the order's positive-quantity lines, numbered by id.
            // Every line but the last gets fcalcsums divided by the order total. The last line
            // gets 1 minus the sum of the others, so the weights always add up to 1. If the total
            // is 0 or null, the other lines get weight 0 and the last line gets 1. Lines with zero
            // or negative quantity are excluded and are never updated below.
            var data = db.Query(@"DECLARE @fcalcsums DECIMAL(18, 6)
SELECT @fcalcsums = SUM(fcalcsums)
FROM dbo.u_orderpcsub AS a
WHERE a.code = @id AND a.nums > 0

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT ROW_NUMBER() OVER(ORDER BY id) AS xuhao,a.id,fcalcsums,CAST(0 AS DECIMAL(18, 6)) AS rate
INTO #temp_data
FROM dbo.u_orderpcsub AS a
WHERE a.code = @id AND a.nums > 0

DECLARE @max_xuhao INT
SELECT @max_xuhao = MAX(xuhao) FROM #temp_data

UPDATE a SET a.rate = CASE WHEN ISNULL(@fcalcsums, 0) = 0 THEN 0 ELSE fcalcsums / @fcalcsums END
FROM #temp_data AS a
WHERE a.xuhao < @max_xuhao

UPDATE a SET a.rate = 1 - (SELECT SUM(rate) FROM #temp_data)
FROM #temp_data AS a
WHERE a.xuhao = @max_xuhao

SELECT * FROM #temp_data", new { id });
            // Any avg_type other than the two handled values only runs the weight query and writes
            // nothing.
            if (avg_type == "收款方式")
            {
                // Reads the order's payment rows for the two listed payment ids. The CASE maps
                // '2010' to type 0, which the SQL comment labels as points, and the other id to
                // type 1, which it labels as coupon.
                var pay_ways = db.Query(@"
--0 积分 1 优惠券
SELECT CASE WHEN a.skfs_id = '2010' THEN 0 ELSE 1 END AS type,a.sums
FROM dbo.u_orderpcskfs AS a
WHERE a.code = @id
AND a.skfs_id IN ('2010','2007')", new { id });
                foreach (var pay in pay_ways)
                {
                    int cnt = data.Count;
                    decimal sums = 0;
                    sums = pay.GetDecimal("sums");
                    string pay_type = pay.GetString("type");

                    // The running total restarts for each payment row, so each payment is split
                    // over all lines independently.
                    decimal sum = 0;
                    decimal calc_nums = 0;
                    int xuhao = 1;
                    foreach (var item in data)
                    {
                        //最后一个冲差，其他的按比例
                        if (xuhao == cnt)
                        {
                            // The last line takes whatever the rounded shares left over, so the
                            // line values sum exactly to the payment amount even when rounding
                            // drifts.
                            calc_nums = sums - sum;
                        }
                        else
                        {
                            // The share is rounded up at the 6th decimal, then rounded to 2
                            // decimals with Math.Round's default to-even rule. For sums 10 and
                            // weights 0.333333, 0.333333 and 0.333334, the first two lines get
                            // 3.33 each and the last gets 10 − 6.66 = 3.34.
                            calc_nums = Math.Round(Math.Ceiling(sums * item.GetDecimal("rate") * 1000000) / 1000000, 2);
                            sum += calc_nums;
                        }

                        // Type 0 payments land in jf_sums and all others in ticket_sums on the
                        // same order line.
                        if (pay_type == "0")
                        {
                            var setColum = new { jf_sums = calc_nums };
                            self.TableUpdate(db, "u_orderpcsub", setColum, new { id = item.GetString("id") });
                        }
                        else
                        {
                            var setColum = new { ticket_sums = calc_nums };
                            self.TableUpdate(db, "u_orderpcsub", setColum, new { id = item.GetString("id") });
                        }
                        xuhao++;
                    }
                }
            }
            else if (avg_type == "积分抵扣")
            {
                // Same split as above, but over the caller's avg_sums, written to dk_sums. With a
                // single line, that line receives the whole amount.
                int cnt = data.Count;
                decimal sums = 0;
                sums = avg_sums;

                decimal sum = 0;
                decimal calc_nums = 0;
                int xuhao = 1;
                foreach (var item in data)
                {
                    //最后一个冲差，其他的按比例
                    if (xuhao == cnt)
                    {
                        calc_nums = sums - sum;
                    }
                    else
                    {
                        calc_nums = Math.Round(Math.Ceiling(sums * item.GetDecimal("rate") * 1000000) / 1000000, 2);
                        sum += calc_nums;
                    }

                    var setColum = new { dk_sums = calc_nums };
                    self.TableUpdate(db, "u_orderpcsub", setColum, new { id = item.GetString("id") });
                    xuhao++;
                }
            }
        }

        /// <summary>
        /// 添加营业员
        /// </summary>
        [ApiAttr("business.order.employee.add.pc", "添加营业员")]
        public CloudDataEntity AddEmployee()
        {
            CloudDataEntity result = new CloudDataEntity();
            // code is the order number; the staff list itself comes from the request array, each
            // item holding an employee id, a rate and a value.
            string code = self.Get("code").Value;//订单编号

            self.CheckStringParams("订单编号", code, true, 301);

            using (var db = self.GetDbBase())
            {
                var ds = new DAOrderPC();
                //检查数据
                var order_data = ds.GetOrder(db, code);
                // The request array is read before the transaction starts; existing staff rows for
                // the order are deleted inside it and then fully re-inserted.
                var data = self.GetDbArray;

                db.BeginTransaction();
                //清空原资料
                ds.DelOrderEmpPC(db, code);


                // A non-zero total of rates switches to proportional split, where rates are
                // percentages that should total 100. A zero total falls back to an equal split.
                decimal rateSum = 0;
                foreach (var item in data)
                {
                    rateSum += item.GetDecimal("rate");
                }
                //按比例计算
                if (rateSum != 0)
                {
                    if (rateSum != 100)
                    {
                        self.ShowRaiseMessage("填写计算比例，必须为100% ！");
                    }
                    //按比例计算
                    int cnt = data.Count;
                    decimal spsums = 0;
                    // spsums is the amount being shared among the staff, taken from the request.
                    spsums = self.Get("spsums").ToDecimal();

                    decimal sum = 0;
                    decimal calc_nums = 0;
                    int xuhao = 1;
                    foreach (var item in data)
                    {
                        //最后一个冲差，其他的按比例
                        if (xuhao == cnt)
                        {
                            // The last staff member absorbs the remainder left after the truncated
                            // shares.
                            calc_nums = spsums - sum;
                        }
                        else
                        {
                            // Shares are cut to 2 decimal places and the last staff member takes
                            // the rest. For spsums 100 at 33/33/34, the shares are 33, 33 and 34.
                            // For 99.99 they are 32.99, 32.99 and 34.01.
                            calc_nums = Math.Truncate(spsums * item.GetDecimal("rate")) / 100;
                            sum += calc_nums;
                        }

                        // Each staff row gets a fresh id and records the current user and time as
                        // creator.
                        var dbItem = new
                        {
                            id = self.NewId,
                            code,
                            emp_id = item.GetString("id"),
                            sums = calc_nums,
                            cr_name = self.UserName,
                            cr_date = self.GetDate
                        };
                        self.TableInsert(db, "u_orderpcemp", dbItem);
                        xuhao++;
                    }


                }
                else
                {
                    //平均值
                    int cnt = data.Count;
                    decimal spsums = 0;
                    spsums = self.Get("spsums").ToDecimal();

                    decimal sum = 0;
                    decimal calc_nums = 0;
                    int xuhao = 1;
                    foreach (var item in data)
                    {
                        //最后一个冲差，其他的按比例
                        if (xuhao == cnt)
                        {
                            calc_nums = spsums - sum;
                        }
                        else
                        {
                            // The equal share is truncated to 2 decimals. For spsums 100 and three
                            // staff, that gives 33.33, 33.33 and then 100 − 66.66 = 34.34 − 1.00 =
                            // 33.34 for the last.
                            calc_nums = Math.Truncate(spsums / cnt * 100) / 100;
                            sum += calc_nums;
                        }

                        var dbItem = new
                        {
                            id = self.NewId,
                            code,
                            emp_id = item.GetString("id"),
                            sums = calc_nums,
                            cr_name = self.UserName,
                            cr_date = self.GetDate
                        };
                        self.TableInsert(db, "u_orderpcemp", dbItem);
                        xuhao++;
                    }

                }

                // The response echoes each request item's value field as a comma-separated list,
                // in request order.
                string[] guidList = data.AsArray<string>("value");
                result.Data = string.Join(",", guidList);
                // Commit happens only after all deletes and inserts succeed, so a failure leaves
                // the previous staff rows in place.
                db.Commit();
            }

            return result;
        }

        /// <summary>
        /// 订单 生成提货单
        /// </summary>
        [ApiAttr("business.order.retail.add.pc", "订单生成销售单业务处理")]
        public CloudDataEntity OrderBuildReport()
        {
            CloudDataEntity result = new CloudDataEntity();
            string order_id = self.Get("id").Value;//订单编号

            self.CheckStringParams("订单编号", order_id, true, 301);
            using (var db = self.GetDbBase())
            {
                var ds = new DAOrderPC();

                if (string.IsNullOrWhiteSpace(order_id))
                {
                    return result;
                }
                // Makes the call repeatable: if a retail sale already exists for this order, an
                // empty result is returned and nothing is created twice.
                if (ds.ExistsRetail(db, order_id))//如果已经生成销售单,则直接返回
                {
                    return result;
                }

                // Ticket giving, retail creation, points handling and return-order marking run
                // inside one transaction; the out-stock handling and later steps run after the
                // commit.
                db.BeginTransaction();

                //赠送销售券（卡券业务单独处理）
                GiveSalesTickets(order_id);

                //7. 根据订单生成提货单；
                PublicOrderToRetail pt = new PublicOrderToRetail();
                // r.Data holds the new retail document id, which the following steps use as their
                // key.
                var r = pt.OrderToRetailPC(db, order_id, self.Params);

                //订单生成销售,增加会员积分
                pt.JFHandle(db, r.Data, self.Params);

                //5.其他关联业务处理 一体机提交 退货订单引用标记
                ExistsReturnTmid(db, r.Data);

                db.Commit();

                //如果是出库订单，则生成出库单据
                OutStockOrderHandle(order_id);

                //参与智慧小票平台
                if (self.SystemParams.GetBoolean("P1070001"))
                {
                    PostHelper ph = new PostHelper();
                    ph.AddItem("retail_id", r.Data);
                    // Runs only when the system parameter is on; its returned status is not
                    // checked, so a failed call does not stop the method.
                    var status = ph.Invoke(self, "vipretail.centum.weimob_crm.adjust", false);
                }

                // These cost-price updates run after the commit, so they are not covered by the
                // transaction above.
                if (self.SystemParams.GetBoolean("P1022011"))
                {
                    // 补充成本价  根据控价卡消耗系数
                    var subarray = ds.GetRetailSub(db, r.Data);
                    foreach (DbObject item in subarray)
                    {
                        DbObject styleXsModel = ds.QueryXs(db, item.GetString("style_id"));
                        string xs = "0";
                        if (styleXsModel.Count > 0)
                        {
                            xs = styleXsModel.GetString("costxs");
                        }
                        // Cost price is j_cost times the style's costxs factor. When no factor row
                        // exists, xs stays "0" and the cost becomes 0. decimal.Parse throws if
                        // j_cost or costxs is empty or not numeric.
                        decimal cost_price = decimal.Parse(item.GetString("j_cost")) * decimal.Parse(xs);
                        //根据控价卡取对应的吊牌价
                        DbObject model = ds.GetStylecolorTjPricejg(db, self.Depot_Id, item.GetString("style_id"), item.GetString("color_id"));
                        // Retail lines with no matching price row keep their original cost and
                        // price, because the update is skipped entirely.
                        if (model.Count > 0)
                        {
                            decimal j_zk = model.GetDecimal("s_price");
                            ds.EditRetailSub(db, new { cost_price = cost_price, tj_price = j_zk }, new { code = r.Data, clothing_id = item.GetString("clothing_id") });
                        }
                    }
                }

                // The caller receives the retail-creation result, not the result of the later
                // post-commit steps.
                result = r;
            }

            return result;
        }

        [ApiAttr("business.order.mq.missing.pc", "路由MQ消息漏单处理")]
        public CloudDataEntity MissingOrderBuild()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                StringBuilder sql = new StringBuilder();
                // Selects retail documents whose sell type does not contain the listed text, that
                // have at least one line flagged by_stock_out = 1, and that were created on or
                // after a fixed cut-off. Of these, it keeps only those whose order_id has no
                // u_orderoutstock row.
                sql.AppendLine(@"
SELECT a.order_id,a.cr_date,a.cr_name,a.cr_user
FROM (
	SELECT a.id,a.order_id,a.code,a.depot_id,a.cr_date,a.cr_name,a.cr_user,'手工导入' AS comment
	FROM dbo.u_retail AS a
	INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
	WHERE a.selltype NOT LIKE '%借货%' AND ISNULL(b.by_stock_out, '') = 1
	GROUP BY a.id,a.order_id,a.code,a.depot_id,a.cr_date,a.cr_name,a.cr_user
) AS a
LEFT JOIN dbo.u_orderoutstock AS b ON a.order_id = b.order_id
WHERE b.order_id IS NULL AND a.cr_date >= '2022-10-01 00:00:00'");
                var query = db.Query(sql.ToString(), new { });
                foreach (DbObject item in query)
                {
                    DbObject order = db.QueryItem("select a.* from u_order AS a where a.id = @order_id",
                        new { order_id = item.GetString("order_id") });
                    // If the order header is missing from u_order, the stored procedure recreates
                    // it from the retail data before the message is sent.
                    if (order.IsEmpty())
                    {
                        db.Execute("exec proc_insert_order_forretail @order_id",
                            new { order_id = item.GetString("order_id") });
                    }
                    LogHelper2.AddSysLog("路由日志", item.GetString("order_id"), "重新投递！" + EnumProducterType.UpdateOrderState.ToString());
                    // self.Params is changed in place for each item, so the user and omniType
                    // values stay set to the last item after the loop.
                    self.Params.UserId = item.GetString("cr_user");
                    self.Params.UserName = item.GetString("cr_name");
                    self.Params.Set("omniType", 0.ToString());
                    // The JSON round trip gives the queue a separate parameter object built from
                    // the current values, keyed by the order id.
                    ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(self.Params)), EnumProducterType.UpdateOrderState, item.GetString("order_id"));
                }
            }
            return result;
        }


        /// <summary>
        /// 环迅支付数据检查
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.order.payhxzf.data.check", "环迅支付数据检查")]
        public CloudDataEntity OrderPayhxzfCheck()
        {
            CloudDataEntity result = new CloudDataEntity();
            string order_id = base.Self.Get("order_id").AsString;
            DbArray skfs_data = base.Self.Get("skfs_data").AsDbArray;

            using (DbBase db = base.Self.GetDbBase())
            {
                // The order must already exist in u_orderpc; otherwise the cashier is told to
                // check out again.
                DbObject order = db.QueryItem("select * from u_orderpc where id = @id", new { id = order_id });
                if (order.IsEmpty())
                {
                    self.ShowRaiseMessage("销售订单未保存，请重新收银！");
                }

                //检查订单数据是否为退货订单
                DbObject dJS = db.QueryItem(@"SELECT SUM(CASE WHEN ISNULL(nums,0) <0 THEN 1 ELSE 0 END)  AS out_cnt,
        sum(pay_hx_price) as out_sums,
	   SUM(CASE WHEN ISNULL(nums,0) >0 THEN 1 ELSE 0 END) AS re_cnt
FROM dbo.u_orderpcsub WHERE code = @id", new { id = order_id });
                // out_cnt counts lines with negative quantity and re_cnt counts lines with
                // positive quantity. An order that mixes both signs is rejected, while an order
                // with only one sign passes.
                if (dJS.GetInt32("out_cnt") > 0 && dJS.GetInt32("re_cnt") > 0)
                {
                    self.ShowRaiseMessage("存在退货商品，请先完成退货，再开单销售！");
                }
            }

            return result;
        }

        /// <summary>
        /// 订单数据 检查会员日折扣
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.system.order.vipdiscount.day.check.pc", "检查会员日折扣")]
        public CloudDataEntity ChkeckOrderVipDiscountDay()
        {
            // The order arrives as an object in the request body, not as an id; an empty object
            // yields Tag 0.
            DbObject order = self.GetDbObject;
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAOrderPC ds = new DAOrderPC();

                string vipuser_id = order.GetString("vipuser_id");
                if (order.Count != 0)
                {
                    //创建临时表
                    string dtemp = self.GetTempTable;
                    // Copies the order's lines into a fresh temp table. If that table is empty,
                    // there is nothing to discount and Tag 0 is returned.
                    ds.TempOrderSub(db, order.GetString("id"), dtemp);

                    if (!db.ExistsSql("SELECT TOP 1 1 FROM " + dtemp))
                    {
                        result.Tag = 0;
                        return result;
                    }

                    //会员卡信息
                    DbObject dVipUser = db.QueryItem(@"
SELECT a.id AS vipuser_id,a.vipcode,ISNULL(a.by_birth_lunar, 0) AS by_birth_lunar,ISNULL(a.st_birthday, '') AS st_birthday
FROM dbo.vip_user AS a 
WHERE a.id = @vipuser_id", new { vipuser_id });

                    string dtempDetail = self.GetTempTable;// 折扣明细
                    // A non-empty result means a member-day discount applies. Tag 1 plus a
                    // confirmation message with the discount value asks the user whether to apply
                    // it.
                    var vipDayDiscount = ds.GetVipDayDiscount(db, order.GetString("id"));
                    if (vipDayDiscount.Count > 0)
                    {
                        result.MessageInfo = "满足会员日优惠折扣【" + vipDayDiscount.GetDecimal("discount").ToString() + "】，是否执行？";
                        result.Tag = 1;
                    }
                    else
                    {
                        result.Tag = 0;
                    }
                }
                else
                {
                    result.Tag = 0;
                }

                return result;
            }

        }


    }
}

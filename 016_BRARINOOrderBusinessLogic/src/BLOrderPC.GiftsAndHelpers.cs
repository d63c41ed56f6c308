/*
 * Partial BLOrderPC business class for POS retail orders, covering invoiced-amount detail lookup,
 * mall-card discounts, promotional gift styles and settlement helpers. The API methods read
 * request values from self and open a DbBase in a using block. They pass queries and writes to
 * DAOrderPC, and after changing order lines they call BLRefreshSummary.RefreshOrderPC so the order
 * totals match the lines. The private helpers either take an open DbBase or open their own.
 * New_KeepDecimal and refreshSC share one pattern: they spread an order-level amount across the
 * lines, and the last line takes the remainder so the parts add up. KeepDecimal applies the
 * depot's rounding parameters, and refreshSC calls it for each cost price it computes.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.Entity;
using BRARINO.Order.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// POS零售单
    /// </summary>
    public partial class BLOrderPC : Cloud.Public.Entity.BaseBusiness
    {
        #region 新明细
        /// <summary>
        /// Returns the rows from GetRetailSub3 for the given order id as JSON in result.Data.
        /// </summary>
        [ApiAttr("business.depot.scdetail.query.pc", "查询明细开票金额")]
        public CloudDataEntity QueryScDetail()
        {
            string id = self.Get("id").Value;

            self.CheckStringParams("订单编号", id, true, 301);
            using (DbBase db = self.GetDbBase()) {
                CloudDataEntity result = new Cloud.Public.CloudDataEntity();
                DAOrderPC dao = new DAOrderPC();
                DbArray results = dao.GetRetailSub3(db, id);
                result.Data = results.ModelToJson();
                decimal spsums = 0;
                decimal fcalcsums = 0;
                decimal sc_sums = 0;
                foreach (DbObject r in results) {
                    spsums += r.GetDecimal("spsums"); // 金额
                    fcalcsums += r.GetDecimal("fcalcsums"); // 无效金额
                    sc_sums += r.GetDecimal("sc_sums");  //  开票金额
                }
                return result;
            }

        }
        #endregion

        #region 228商场卡折扣
        [ApiAttr("business.order.mallcard.dis.run.pc", "执行商场卡折扣")]
        public CloudDataEntity RunMallCardDiscount()
        {
            // Tag stays -1 on every early return: a blank card id, an id under 10 characters, no
            // card found, a state other than 1, or a discount not above zero. Only the full path
            // sets Tag to 1001.
            CloudDataEntity result = new CloudDataEntity { Tag = -1 };
            DbObject param = self.GetDbObject;
            using (DbBase db = self.GetDbBase()) {
                string order_id = param.GetString("id");
                string mallcard_id = param.GetString("mallcard_id");
                if (string.IsNullOrWhiteSpace(mallcard_id)) return result;
                if (mallcard_id.Length < 10) return result;
                DAOrderPC dao = new DAOrderPC();
                DbObject mallcard_item = dao.GetMallCardItem(db, mallcard_id);
                if (mallcard_item.IsEmpty()) return result;
                int states = mallcard_item.GetInt32("states");
                // 过滤状态
                if (states != 1) return result;
                decimal discount = mallcard_item.GetDecimal("discount");
                if (discount <= 0) return result;
                // The three d_type checks are separate ifs, but a card row has a single d_type, so
                // at most one DAO update runs. A d_type outside 0–2 applies nothing, yet still
                // refreshes the totals and returns 1001.
                if (mallcard_item.GetInt32("d_type") == 0) {
                    // 执行减单价
                    dao.RefreshOrderSubCarddis(db, order_id, discount);
                }
                if (mallcard_item.GetInt32("d_type") == 1) {
                    // 按折扣
                    dao.RefreshOrderSubCarddis_1(db, order_id, discount);
                }
                if (mallcard_item.GetInt32("d_type") == 2) {
                    // 执行免单
                    dao.RefreshOrderSubCarddis_2(db, order_id, discount);
                }

                // The summary refresh must run after the line update so that the order totals use
                // the new line prices. The rows returned next give the caller each line's new
                // discount and s_price.
                BLRefreshSummary blRefreshSummary = new BLRefreshSummary();
                blRefreshSummary.RefreshOrderPC(db, order_id);
                string sql = "select id,discount,s_price from u_orderpcsub where code = @id";
                result.Data = db.Query(sql, new { id = order_id }).AsJson();
                result.Tag = 1001;
                return result;
            }

        }
        #endregion

        #region 015添加促销赠送款式
        [ApiAttr("business.order.actpro.givesty.add.pc", "添加订单促销赠送款式")]
        public CloudDataEntity AddOrderGive()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAOrderPC dao = new DAOrderPC();
            string id = self.Get("id").Value;
            string tablename = self.Get("tablename").Value;
            string tmtablesub = self.Get("tmtablesub").Value;
            // Both names are concatenated into SQL text, so they are used only when IsSafeSqlName
            // accepts them. Otherwise the result is returned with no Data and nothing is written.
            if (!IsSafeSqlName(tablename) || !IsSafeSqlName(tmtablesub)) return result;
            using (DbBase db = self.GetDbBase()) {
                var dt = db.Query("select * from " + tablename + " where states=1");
                foreach (var data in dt) {
                    // Each active row adds its clothing_id at least once. For example, nums 3 adds
                    // three lines, and nums 0 or a negative value still adds one.
                    for (var i= 1; i <= Math.Max(1,data.GetInt32("nums")); i++) {
                        dao.AddGiveStylePro(db, tablename, id, self.Params.UserName, self.GetDate, data.GetString("clothing_id"));
                    }
                }
                BLRefreshSummary blRefreshSummary = new BLRefreshSummary();
                blRefreshSummary.RefreshOrderPC(db, id);

                // Returns every row of the tmtablesub table; the query has no order filter.
                DbArray list = db.Query("select * from " + tmtablesub, null);
                result.Data = list.AsJson();
            }
            return result;
        }

        [ApiAttr("business.order.actpro.givesty.set.pc", "生成订单促销赠送款式")]
        public CloudDataEntity SetOrderGive()
        {
            CloudDataEntity result = new CloudDataEntity();
            string id = self.Get("id").Value;
            self.CheckStringParams("订单编号", id, true, 301);
            using (DbBase db = self.GetDbBase()) {
                DAOrderPC dao = new DAOrderPC();
                // Only reads the order's promotion gift page; this endpoint writes nothing.
                result.Data = dao.GetOrderactproPage(db, id);
            }
            return result;
        }


        #endregion

        #region 业务方法
        private static bool IsSafeSqlName(string name)
        {
            // Accepts non-blank names made only of ASCII letters, digits, underscore, '#' and '.'.
            // Names like dbo.t_x or #tmp pass, while a space, quote, bracket or semicolon makes it
            // return false.
            return !string.IsNullOrWhiteSpace(name) && Regex.IsMatch(name, @"^[A-Za-z0-9_#.]+$");
        }

        /// <summary>
        /// Spreads the order amount spsums, minus the sums value from GetSalesProOrderSubBack, over
        /// the promotion lines. Every line except the last keeps its s_price and adds it to the
        /// running total; the last line gets the remainder. The order's spsums is then rewritten as
        /// the sum over all lines.
        /// </summary>
        private void New_KeepDecimal(DbBase db, string order_id)
        {
            DAOrderPC dao = new DAOrderPC();
            var order = dao.GetOrder(db, order_id);
            var ratailsubs = dao.GetSalesProOrderSub(db, order_id);
            var salesorderacts = dao.GetSalesProOrderSubBack(db, order_id);
            // 是否订金单
            decimal sums = salesorderacts.GetDecimal("sums");

            // 折扣合计
            decimal discount_sums=0;
            decimal spsums = order.GetDecimal("spsums"); // 优惠后单据金额
            // 已处理折扣合计
            decimal have_discount_sums=0;
            // IndexOf finds the last line by its position, so the list order decides which line
            // absorbs the remainder.
            foreach (var sub in ratailsubs) {
                decimal s_price = sub.GetDecimal("x_price");  // 不含税价
                decimal discount = sub.GetDecimal("discount"); // 折扣
                decimal h_price = sub.GetDecimal("s_price");
                int nums = sub.GetInt32("nums"); // 数量
                // 无价款式
                if (s_price == 0) {
                    if (ratailsubs.IndexOf(sub) == ratailsubs.Count - 1) {
                        // Example: spsums 100, sums 0, and an earlier line of 2 × 30 gives a
                        // running total of 60; a last line with nums 1 then gets |100 − 0 − 60| /
                        // 1 = 40. nums 0 is treated as 1 to avoid division by zero.
                        h_price = Math.Abs(spsums - sums - have_discount_sums) / (nums == 0 ? 1 : Math.Abs(nums));
                        discount = 1;
                    } else {
                        have_discount_sums = have_discount_sums + h_price * nums;
                    }
                    discount_sums = discount_sums + h_price * nums;

                    dao.EditOrderSub(db, new { discount = 1, s_sums = 0 }, new { id = sub.GetString("id") });
                    continue;
                }
                if (ratailsubs.IndexOf(sub) == ratailsubs.Count - 1) {
                    h_price = Math.Abs(spsums - sums - have_discount_sums) / (nums == 0 ? 1 : Math.Abs(nums));
                    // The discount becomes the remainder unit price over x_price; for example, 40
                    // / 50 gives 0.8.
                    discount = h_price / s_price;
                } else {
                    have_discount_sums = have_discount_sums + h_price * nums;
                }

                discount_sums = discount_sums + h_price * nums;
                dao.EditOrderSub(db, new { discount, s_sums = h_price }, new { id = sub.GetString("id") });
                

            }
            // When the remainder and nums are positive, discount_sums equals spsums − sums. With
            // the earlier example, 60 + 40 = 100.
            dao.EditOrder(db, new { spsums = discount_sums }, new { id = order_id }); //生成促销之前的      金额-优惠券（使用订金单金额 优惠发生后）
        }

        /// <summary>
        /// Rounds d according to the depot's paramjson settings. P1102 selects the mode, and P1103
        /// gives the decimal places, which only the round-half mode uses.
        /// </summary>
        private decimal KeepDecimal(DbBase db, string order_id, string depot_id, decimal d)
        {
            DAOrderPC dao = new DAOrderPC();
            var depot = dao.GetDepotInfo(db, depot_id);
            var order = dao.GetOrder(db, order_id);

            string paramjson = depot.GetString("paramjson").ModelToJson<string>();
            string P1102 = depot.GetString("paramjson").JsonToDbObject().GetString("P1102"); // 业务有取位
            int P1103 = depot.GetString("paramjson").JsonToDbObject().GetInt32("P1103"); // 小数位数

            if (P1102 == "正常收银") {
                // 不做小数
            }

            // Example: with P1103 = 2, 12.345 becomes 12.35, and −12.345 becomes −12.35, because
            // midpoints round away from zero.
            if (P1102 == "四舍五入") {
                d = Math.Round(d, P1103, MidpointRounding.AwayFromZero);
            } else if (P1102 == "只入不舍") {
                // Ceiling and Floor go to whole numbers whatever P1103 says: 12.01 becomes 13, and
                // 12.99 becomes 12. "正常收银" and any other value return d unchanged.
                d = Math.Ceiling(d);
            } else if (P1102 == "只舍不入") {
                d = Math.Floor(d);
            }

            return d;
        }

        /// <summary>
        /// 销售单刷新成本信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        private void refreshSC(DbBase db, string id, string depot_id)
        {
            DAOrderPC dao = new DAOrderPC();
            // Any exception ends the method silently, for example dividing by a line's nums of 0.
            // Updates already executed for states −2/−3 lines stay, but the batched cost updates
            // are not run.
            try {
                var retailsub = dao.GetRetailSubs(db, id);
                decimal sums = 0;
                foreach (DbObject d in retailsub) {
                    sums += d.GetInt32("nums") * d.GetDecimal("s_price");
                }
                // The pool to share out is the total of payments whose payment type has a nonzero
                // by_set5. A null row counts as 0.
                var retailskfs_sum = db.Single(@"
select SUM(CASE WHEN ISNULL(b.by_set5,0)=0 THEN 0 ELSE a.sums END) as sums
	from u_retailskfs a 
	left join b_looksub b on a.skfs_id=b.id
	where a.code=@id
", new { id });
                decimal retailskfs_sums = retailskfs_sum == null ? 0 : retailskfs_sum.GetDecimal("sums");

                decimal x_price2 = 0;
                decimal x_sums2 = 0;
                StringBuilder sb = new StringBuilder();
                // Negative-quantity lines add their absolute amount to the pool; for example, −1 ×
                // 30 adds 30. Positive lines sum into x_price2, the base for the proportional
                // shares.
                for (int i2 = 0; i2 < retailsub.Count; i2++) {
                    int z_nums2 = retailsub[i2].GetInt32("nums");
                    if (z_nums2 < 0) {
                        retailskfs_sums += -1 * retailsub[i2].GetInt32("nums") * retailsub[i2].GetDecimal("s_price");
                    } else
                        x_price2 += retailsub[i2].GetInt32("nums") * retailsub[i2].GetDecimal("s_price");
                }
                for (int i = 0; i < retailsub.Count; i++) {
                    //要排除工艺有金额，修改成本为工艺金额
                    int states = retailsub[i].GetInt32("states");
                    // For these states, cost is copied straight from the sale values and written
                    // at once instead of being batched.
                    if (states == -2 || states == -3) {
                        db.Execute(@"update a set a.sc_price=a.s_price,a.sc_discount=a.discount,a.sc_sums=a.s_price*a.nums from u_retailsub a where a.code=@id AND a.id=@sub_id;", new { id, sub_id = retailsub[i].GetString("id") });
                    } else {
                        if (retailsub[i].GetDecimal("s_price") != 0) {
                            var nums = retailsub[i].GetInt32("nums");
                            var s_price = retailsub[i].GetDecimal("s_price");
                            var x_price = retailsub[i].GetDecimal("x_price");
                            decimal s_width = (decimal)nums * s_price;
                            decimal sc_price = 0;
                            decimal sc_discount = 0;

                            if (i < retailsub.Count - 1) {
                                if (sums == 0) {
                                    sc_price = s_price;
                                } else {
                                    sc_price = x_price2 == 0 ? s_price : s_width * retailskfs_sums / x_price2 / nums;
                                }
                                // KeepDecimal loads the depot and the order again on every call,
                                // so each cost price is rounded on its own.
                                sc_price = KeepDecimal(db, id, depot_id, sc_price);
                                if (x_price == 0) {
                                    sc_discount = 0;
                                } else {
                                    sc_discount = sc_price / x_price;
                                }
                                sb.Append(string.Format(@"update a set a.sc_price={0},a.sc_discount={1},a.sc_sums={0}*a.nums from u_retailsub a where a.code=@id AND a.id='{2}';", sc_price, sc_discount, retailsub[i].GetString("id").Replace("'", "''")));
                                x_sums2 += sc_price * nums;
                            } else {
                                if (sums == 0) {
                                    sc_price = s_price;
                                } else {
                                    sc_price = x_price2 == 0 ? s_price : (retailskfs_sums - x_sums2) / nums;
                                }
                                sc_price = KeepDecimal(db, id, depot_id, sc_price);
                                if (x_price == 0) {
                                    sc_discount = 0;
                                } else {
                                    sc_discount = sc_price / x_price;
                                }
                                sb.Append(string.Format(@"update a set a.sc_price={0},a.sc_discount={1},a.sc_sums={0}*a.nums from u_retailsub a where code=@id AND a.id='{2}';", sc_price, sc_discount, retailsub[i].GetString("id").Replace("'", "''")));
                            }


                        }
                    }
                }

                if (sb.Length > 0) {
                    // All the cost updates run in a single Execute that shares the @id parameter.
                    db.Execute(sb.ToString(), new { id });
                }

            } catch {

            }

        }


        /// <summary>
        /// 发放销售券
        /// </summary>
        /// <param name="order_id"></param>
        private void GiveSalesTickets(string order_id)
        {
            DAOrderPC dao = new DAOrderPC();
            using (DbBase db = self.GetDbBase()) {
                var order = dao.GetOrder(db, order_id);
                var vipuser_id = order.GetString("vipuser_id");
                var salesActticket = dao.GetOrderSalesActTicket(db, order_id);
                // Tickets are issued only when the order has a member and at least one promotion
                // ticket row.
                if (salesActticket.Count > 0 && !string.IsNullOrEmpty(vipuser_id)) {

                    StringBuilder ssql = new StringBuilder();
                    foreach (var ticket in salesActticket) {
                        // Inserts ticket_nums coupon rows per ticket, each with newly generated
                        // ids. If set_type is 0, validity runs from today for useday days; for
                        // example, useday 7 ends six days after today. Otherwise the ticket's
                        // fixed begdate and enddate are used.
                        for (int i = 0; i < ticket.GetInt32("ticket_nums"); i++) {
                            ssql.Append($@"
INSERT INTO vip_ticketsub (id,states,code,ticket_box,ticket_code,ticktype_id,usetype,value,begdate,enddate,sure,vipuser_id ,cr_date,cr_name,update_date,order_id)
SELECT dbo.func_newid(),1,b.id,'XJ'+dbo.func_newid(),dbo.func_newid(),
       b.ticktype_id,b.usetype,b.ticket_value,case when b.set_type=0 then getdate() else b.begdate end,
       case when b.set_type=0 then DATEADD(day,b.useday-1,getdate()) else b.enddate end,0,
       @vipuser_id,GETDATE(),'促销赠送',GETDATE(),@order_id
FROM vip_ticket b 
WHERE b.id='{ticket.GetString("ticket_id")}'");
                        }
                        // Recomputes the ticket's znums as the count of all its coupon rows across
                        // all orders, not just the ones added here.
                        ssql.Append($@"
MERGE INTO vip_ticket AS aa
USING
(
	SELECT count(1) AS znums
	FROM vip_ticketsub a
    WHERE a.code='{ticket.GetString("ticket_id")}'
) AS bb ON aa.id = '{ticket.GetString("ticket_id")}'
WHEN MATCHED THEN UPDATE SET aa.znums=bb.znums;");
                    }
                    // One Execute runs every insert and merge, with the shared @vipuser_id and
                    // @order_id parameters.
                    db.Execute(ssql.ToString(), new { vipuser_id, order_id });
                }
            }
        }

        /// <summary>
        /// 调拨单拆分出库结算
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        private void ExistsReturnTmid(DbBase db, string id)
        {
            var retail = db.QueryItem("SELECT a.d_type,a.cz_id FROM dbo.u_retail AS a WHERE a.id = @id", new { id });
            // Calls InsertTmid only when the retail row has d_type "0" and a cz_id that is not
            // null.
            if (retail.GetString("d_type") == "0" && retail.GetString("cz_id") != null) {
                DAOrderPC dao = new DAOrderPC();
                dao.InsertTmid(db, id);
            }
        }

        private void OutStockOrderHandle(string code)
        {
            try {
                string depot_id = self.Depot_Id;
                // Without a session depot, the depot is taken from the u_order row with this id.
                if (string.IsNullOrWhiteSpace(depot_id)) {
                    using (DbBase db = self.GetDbBase()) {
                        depot_id = db.QueryItem("SELECT a.depot_id FROM dbo.u_order AS a WHERE a.id = @code", new { code }).GetString("depot_id");
                    }
                }
                var depotParams = SystemParamsHelper.GetDepotParams(depot_id);
                // Nothing happens unless the depot parameter P1126 is true.
                if (depotParams.GetBoolean("P1126")) {
                    using (DbBase db = self.GetDbBase()) {
                        // Requires at least one line with a positive quantity that is flagged
                        // by_stock_out and whose style has stock_share_flag set.
                        if (db.ExistsSql(@"
SELECT TOP 1 1 
FROM dbo.u_orderpcsub AS a (NOLOCK) 
INNER JOIN dbo.u_orderpc AS b (NOLOCK) ON a.code = b.id
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON b.depot_id = c.id
LEFT JOIN dbo.b_clothing AS d (NOLOCK) ON a.clothing_id = d.id
LEFT JOIN dbo.b_style AS e (NOLOCK) ON d.style_id = e.id
WHERE a.code = @code AND a.nums > 0
AND ISNULL(a.by_stock_out, 0) = 1 
--AND ISNULL(c.stock_share_flag, 0) = 1  -- 202201129 不检查店铺是否为共享店铺
AND ISNULL(e.stock_share_flag, 0) = 1", new { code })) {
                            db.Execute("exec proc_insert_order_forpc @order_id", new { order_id = code });
                            // omniType is set to "0" before Params is serialized, so the copy sent
                            // to RabbitMQ carries it.
                            self.Params.Set("omniType", 0.ToString());
                            var param = self.Params.ModelToJson<CloudParamEntity>().JsonToModel<CloudParamEntity>();
                            ProducterHelper.SendRabbitMQ(param, EnumProducterType.SalsBillForPc15OrderInsert, code, null, "id");
                        }
                    }
                }
            } catch (Exception ex) {
                // Any failure is logged under the order code with the exception message and is not
                // rethrown.
                LogHelper2.AddSysLog("路由错误", code, ex.Message, 1);
            }
        }

        /// <summary>
        /// 校验订金账户余额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <param name="retaildj_id"></param>
        /// <param name="sums"></param>
        private void check_user_retail_dj(DbBase db, string order_id, string retaildj_id, decimal sums)
        {
            DAOrderPC dao = new DAOrderPC();
            // Each failed check calls ShowRaiseMessage. Example: ys_sums 80 with sums 100 triggers
            // the balance message, while ys_sums equal to sums passes.
            var retailDj = dao.GetRetaildjSub(db, retaildj_id);
            if (retailDj.IsEmpty()) {
                self.ShowRaiseMessage("订金单已删除，不允许此操作！");
            }
            if (retailDj.GetInt32("ov_sure") > 0) {
                self.ShowRaiseMessage("订金单已结案，不允许此操作！");
            }
            if (retailDj.GetDecimal("ys_sums") < sums) {
                self.ShowRaiseMessage("订金单余额不足，不允许此操作！");
            }
        }

        /// <summary>
        /// 获取某个字符串中第一个与最后一个子字符串之间的内容集合
        /// </summary>
        /// <param name="content"></param>
        /// <param name="startStr">需要获取的字符串开头的第一个字符串</param>
        /// <param name="endStr">需要获取的字符串结尾的最后一个字符串</param>
        /// <returns></returns>
        private static List<string> GetAllSubstring(string content, string startStr, string endStr)
        {
            // Returns, for each occurrence of startStr, the text between its end and the first
            // later position that matches endStr. Example: content "a[bc]d", start "[", end "]"
            // gives ["bc"].
            List<string> list = new List<string>();
            int contentLen = content.Length;
            int startStrLen = startStr.Length;
            int endStrLen = endStr.Length;
            for (int i = 0; i < contentLen; i++) {
                // startStr must be non-empty, because its first character is used to find
                // candidate start positions.
                var str_start = startStr.Substring(0, 1);
                if (content[i].ToString() == str_start) {
                    var iCurrGet_start = i + startStrLen - 1;
                    if (iCurrGet_start < contentLen) {
                        str_start = content.Substring(i, startStrLen);
                        if (str_start.Equals(startStr)) {
                            for (int j = iCurrGet_start; j < contentLen; j++) {
                                string str_end = "";
                                for (int k = 0; k < endStrLen; k++) {
                                    str_end += content[j].ToString();
                                }
                                // When startStr and endStr are equal, nothing is ever added to the
                                // list.
                                if (str_end == endStr && endStr != startStr) {
                                    var iCurrGet_end = j - iCurrGet_start;
                                    var resultStr = content.Substring(iCurrGet_start + 1, iCurrGet_end - 1);
                                    list.Add(resultStr);//添加一个结果字符串
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }
        #endregion
    }
}

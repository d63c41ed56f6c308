/*
 * Order promotion endpoints: listing a depot's active promotion plans, running a whole plan or one
 * activity against an order, clearing it, and managing the gift styles an order may receive. After
 * a plan or activity runs, keepDecimal re-reads the depot settings and the order and rewrites the
 * order totals and each line's price and discount under the depot's rounding mode. Only then is
 * the response built, so it reflects the adjusted figures. Gift handling works on a table named by
 * the caller: SetOrderGive builds it, GetOrderGive pages it, and UpdateOrderGiveStates marks rows
 * and quantities. AddOrderGive then turns the marked rows into order lines and refreshes the order
 * footer.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using System.Data.SqlClient;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic;
namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 促销
    /// </summary>
    [ApiAttr("店铺管理-促销管理-业务处理")]
    public class BLPromote : BaseBusiness
    {
        #region 查
        /// <summary>
        /// 店铺促销有效方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.depot.promote.pro.get", "查询店铺有效促销活动方案")]
        public CloudDataEntity GetProList()
        {
            var res = new CloudDataEntity();
            string Depot_Id = this.self.Depot_Id;

            // The depot comes from the session, not the request, and only it is checked. d_type
            // goes to the query as given, and the matching plans are serialised into Data.
            this.self.CheckStringParams("店铺编号", Depot_Id);
            string d_type = this.self.Get("d_type").Value;//方案类型（零售/批发-rt_pf,零售-rt,批发-pf）

            DateTime date = this.self.GetDate; //获取当前时间
            using (DbBase db = this.self.GetDbBase())
            {
                DAPromote da = new DAPromote();
                res.Data = JsonHelper.ModelTofastJSON<DbArray>(da.GetProList(db, Depot_Id, d_type));
            }
            return res;
        }
        #endregion

        /// <summary>
        /// 顺序执行促销方案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.depot.promote.pro.run", "顺序执行促销方案")]
        public CloudDataEntity RunPromoteSales()
        {
            string order_id = this.self.Get("order_id").Value;//订单编号
            string sales_id = this.self.Get("sales_id").Value;//促销方案编号
            int price_sort = this.self.Get("price_sort").ToInt32();//起步价格
            this.self.CheckStringParams("订单编号", order_id);
            this.self.CheckStringParams("促销方案", sales_id);
            //顺序执行促销方案
            using (DbBase db = this.self.GetDbBase())
            {
                CloudDataEntity er = new CloudDataEntity();
                DAPromote da = new DAPromote();
                // An empty activity id here is what distinguishes running the whole plan from
                // RunPromoteAct, which passes a specific activity to the same exec_salespro call.
                da.exec_salespro(db, order_id, sales_id, "");
                #region 促销没成功的 结算金额要做四舍五入
                // Rounding must follow the promotion run because it reads the totals and line
                // prices that exec_salespro has just written. The two reads below then return the
                // state after rounding.
                keepDecimal(da, db, order_id);
                #endregion
                // Each result is stored as its own JSON string inside an object, so clients parse
                // Data and then each of the two properties.
                DbObject data = new DbObject();
                data.Add("u_ordersalespro", JsonHelper.ModelToJson<DbArray>(da.getu_ordersalespro(db, order_id)));
                data.Add("u_ordersalesact", JsonHelper.ModelToJson<object>(da.getu_ordersalesact(db, order_id)));
                er.Data = JsonHelper.ModelToJson<DbObject>(data);
                return er;
            }
        }

        /// <summary>
        /// 选择执行促销方案中的活动
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.depot.promote.act.run", "选择执行促销方案中的活动")]
        public CloudDataEntity RunPromoteAct()
        {
            string order_id = this.self.Get("order_id").Value;//订单编号
            string sales_id = this.self.Get("sales_id").Value;//促销方案编号
            string act_id = this.self.Get("act_id").Value;//促销活动

            int price_sort = this.self.Get("price_sort").ToInt32();//起步价格
            // Only the order and activity ids are checked here; sales_id goes to exec_salespro as
            // received.
            this.self.CheckStringParams("订单编号", order_id);
            this.self.CheckStringParams("促销活动", act_id);
            using (DbBase db = this.self.GetDbBase())
            {
                CloudDataEntity er = new CloudDataEntity();
                DAPromote da = new DAPromote();
                // Same sequence as RunPromoteSales, but act_id limits the run to the chosen
                // activity.
                da.exec_salespro(db, order_id, sales_id, act_id);
                #region 促销没成功的 结算金额要做四舍五入
                keepDecimal(da, db, order_id);
                #endregion
                DbObject data = new DbObject();
                data.Add("u_ordersalespro", JsonHelper.ModelToJson<DbArray>(da.getu_ordersalespro(db, order_id)));
                data.Add("u_ordersalesact", JsonHelper.ModelToJson<object>(da.getu_ordersalesact(db, order_id)));
                er.Data = JsonHelper.ModelToJson<DbObject>(data);
                return er;
            }
        }

        /// <summary>
        ///  取消执行促销方案中的活动
        /// </summary>
        [ApiAttr("business.weixin.depot.promote.pro.clear", "取消执行促销方案中的活动")]
        public void ClearPromoteAct()
        {
            string order_id = this.self.Get("order_id").Value;//订单编号

            this.self.CheckStringParams("订单编号", order_id);

            using (DbBase db = this.self.GetDbBase())
            {
                DAPromote da = new DAPromote();
                // Unlike the run endpoints, no rounding pass or read-back follows, and nothing is
                // returned to the caller.
                da.ClearPromoteAct(db, order_id);
            }

        }
        /// <summary>
        /// 保留设置的小数点位置
        /// </summary>
        private void keepDecimal(DAPromote da, DbFactory db, string order_id)
        {
            // The rounding mode (P1102) and decimal places (P1103) come from the depot's paramjson
            // settings. scale is 10^P1103, so P1103 = 2 gives 100; the ceiling and floor branches
            // use it because those calls take no digits argument.
            DbObject deData = da.SelDepot(db, this.self.Depot_Id);//获取参数配置表
            DbObject orderData = da.getorder(db, order_id);//获取订单主表
            string paramjson = JsonHelper.ModelToJson<string>(deData.GetString("paramjson"));
            //取出结算规则 
            string P1102 = JsonHelper.JsonToDbObject(deData.GetString("paramjson")).GetString("P1102");
            int P1103 = JsonHelper.JsonToDbObject(deData.GetString("paramjson")).GetInt32("P1103");
            decimal scale = (decimal)Math.Pow(10, P1103);
            //取各项sums
            decimal spsums = orderData.GetDecimal("spsums");
            decimal cxsums = orderData.GetDecimal("cxsums");
            decimal yhsums = orderData.GetDecimal("yhsums");
            // A mode other than the three handled below, including the one tested here, leaves the
            // three sums unchanged, but they are still written back.
            if (P1102 == "正常收银")
            {

            }
            if (P1102 == "四舍五入")
            {
                // Midpoints go away from zero: at two places 12.345 becomes 12.35, not the
                // banker's 12.34.
                spsums = Math.Round(spsums, P1103, MidpointRounding.AwayFromZero);
                cxsums = Math.Round(cxsums, P1103, MidpointRounding.AwayFromZero);
                yhsums = Math.Round(yhsums, P1103, MidpointRounding.AwayFromZero);
            }
            else if (P1102 == "只入不舍")
            {
                // Scale up, round toward positive infinity, scale back: at two places 12.341
                // becomes 1234.1, then 1235, then 12.35.
                spsums = Math.Ceiling(spsums * scale) / scale;
                cxsums = Math.Ceiling(cxsums * scale) / scale;
                yhsums = Math.Ceiling(yhsums * scale) / scale;
            }
            else if (P1102 == "只舍不入")
            {
                // Same scaling with Math.Floor: 12.349 becomes 1234.9, then 1234, then 12.34.
                spsums = Math.Floor(spsums * scale) / scale;
                cxsums = Math.Floor(cxsums * scale) / scale;
                yhsums = Math.Floor(yhsums * scale) / scale;
            }
            //更新订单表
            da.EditOrder(db, new { spsums, cxsums, yhsums }, new { id = order_id });
            //更新子表结算
            DbArray ordersubData = da.getordersub(db, order_id);//查订单子表
            // sums is a single aggregate from getordersubback. It is subtracted together with the
            // earlier lines' extended prices when the last line is priced.
            DbObject ordersubData2 = da.getordersubback(db, order_id);//查子表汇总值

            decimal sums = ordersubData2.GetDecimal("sums");
            // Running total of rounded s_price × nums over each processed line except the last.
            decimal sffsums = 0;
            foreach (DbObject item in ordersubData)
            {
                //吊牌价为0的商品行不做处理
                decimal x_price = item.GetDecimal("x_price");
                // Skipping these rows also avoids a division by zero in the discount formulas. If
                // the final row has a zero tag price it is skipped as well, and then no row takes
                // the remainder.
                if (x_price == 0)
                {
                    continue;
                }
                decimal discount = item.GetDecimal("discount");
                decimal s_price = item.GetDecimal("s_price");
                int nums = item.GetInt32("nums");//求结算金额的时候需要乘数量

                // Each mode rounds the unit price the same way as the header sums and sets
                // discount to the rounded price over the tag price. For example, s_price 66.666
                // with x_price 100 at two places gives 66.67 and a discount of 0.6667. With no
                // matching mode, both keep their stored values.
                if (P1102 == "四舍五入")
                {
                    discount = Math.Round(s_price, P1103, MidpointRounding.AwayFromZero) / x_price;
                    s_price = Math.Round(s_price, P1103, MidpointRounding.AwayFromZero);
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
                //对最后一行的结算价格取一下差值
                //最后一行减去前面n行的差
                if (ordersubData.IndexOf(item) == ordersubData.Count - 1)
                {
                    //最后一行
                    s_price = Math.Abs(spsums - sums - sffsums) / (nums == 0 ? 1 : Math.Abs(nums));
                    discount = s_price / x_price;
                }
                else
                {
                    sffsums += s_price * nums;
                }
                // Every processed line is written back by its id, including lines whose values the
                // mode left unchanged.
                da.EditOrderSub(db, new { discount, s_price },
                new { id = item.GetString("id") });
            }
        }
        /// <summary>
        /// 保留设置的小数点位置
        /// </summary>
        private decimal keepDecimal(DAPromote da, DbFactory db, string order_id, decimal d)
        {
            // Applies the same depot rounding mode to a single value and returns it. The round
            // branch uses P1103 places, while the ceiling and floor branches round to a whole
            // number, so 12.34 becomes 13 or 12.
            DbObject deData = da.SelDepot(db, this.self.Depot_Id);
            DbObject orderData = da.getorder(db, order_id);
            string paramjson = JsonHelper.ModelToJson<string>(deData.GetString("paramjson"));
            //取出结算规则 
            string P1102 = JsonHelper.JsonToDbObject(deData.GetString("paramjson")).GetString("P1102");
            int P1103 = JsonHelper.JsonToDbObject(deData.GetString("paramjson")).GetInt32("P1103");
            if (P1102 == "正常收银")
            {

            }
            if (P1102 == "四舍五入")
            {
                d = Math.Round(d, P1103, MidpointRounding.AwayFromZero);
            }
            else if (P1102 == "只入不舍")
            {
                d = Math.Ceiling(d);
            }
            else if (P1102 == "只舍不入")
            {
                d = Math.Floor(d);
            }
            return d;
        }

        /// <summary>
        /// 表名只允许字母、数字、下划线、#、点和方括号
        /// </summary>
        private static bool IsValidTableName(string tablename)
        {
            // Requires at least one character, made only of letters, digits, underscore, #, dot
            // and square brackets. So #temp or [dbo].[x] passes, while spaces, quotes or
            // semicolons fail; callers concatenate the name into SQL text.
            return !string.IsNullOrEmpty(tablename) && Regex.IsMatch(tablename, @"^[A-Za-z0-9_#\.\[\]]+$");
        }

        /// <summary>
        /// 订单商品数量大于赠送值时生成赠送款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.actpro.givesty.set", "生成订单促销赠送款式")]
        public CloudDataEntity SetOrderGive()
        {
            var res = new CloudDataEntity();
            string order_id = this.self.Get("order_id").Value;

            this.self.CheckStringParams("订单编号", order_id);

            using (DbBase db = this.self.GetDbBase())
            {
                DAPromote da = new DAPromote();
                // setPage's result becomes Data directly, with no JSON conversion here.
                res.Data = da.setPage(db, order_id);
            }
            return res;
        }
        /// <summary>
        /// 获取订单赠送商品款式，分页
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.actpro.givesty.get", "获取订单促销赠送款式")]
        public CloudDataEntity GetOrderGive()
        {
            var res = new CloudDataEntity();
            string tablename = this.self.Get("tablename").Value;

            using (DbBase db = this.self.GetDbBase())
            {
                DAPromote da = new DAPromote();
                DbPageTable vt = new DbPageTable();
                // The request's pagenumber is used as the page size and pageindex as the page
                // position.
                int pagenumber = this.self.Get("pagenumber").ToInt32();
                vt.PageIndex = this.self.Get("pageindex").ToInt32();
                vt.PageSize = pagenumber;
                // Image base URL built from the UpdateUrl config value; it is passed to getPage
                // together with all request parameters.
                string del_url = ConfigHelper.GetValue("UpdateUrl") +"/UploadFiles/styleimage/";
                vt = da.getPage(db, vt, tablename,this.self.Params, del_url);
                res.Data = JsonHelper.ModelToJson<DbPageTable>(vt);
                // RecordCount is copied out so clients can page without parsing Data.
                res.RecordCount = vt.RecordCount;
                return res;
            }
        }
        /// <summary>
        /// 添加订单赠送商品
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.actpro.givesty.add", "添加订单促销赠送款式")]
        public CloudDataEntity AddOrderGive()
        {
            var res = new CloudDataEntity();
            DAPromote da = new DAPromote();
            // The order id arrives under the key id, not order_id.
            string order_id = this.self.Get("id").Value;//点击的订单编号
            string tablename = this.self.Get("tablename").Value;
            using (DbBase db = this.self.GetDbBase())
            {
                // The table name is checked before it is concatenated into the query, because an
                // identifier cannot be passed as a SQL parameter.
                if (!IsValidTableName(tablename))
                {
                    throw new Exception("赠送款表名无效！");
                }
                // Rows with states = 1 are the gift styles selected through UpdateOrderGiveStates.
                DbArray checkData = db.Query("select * from " + tablename + " where states=1");
                if (checkData.Count <= 0)
                {
                    this.self.ShowRaiseMessage("未选择赠送款！");
                }
                else
                {
                    foreach (DbObject row in checkData)
                    {
                        // One AddGiveStylePro call per unit: nums 3 adds three times, and nums 0
                        // or below still adds once because of Math.Max.
                        for (int i = 1; i <= Math.Max(1, row.GetInt32("nums")); i++)
                        {
                            da.AddGiveStylePro(db, tablename, order_id, self.Params.UserName, self.GetDate,
                                         row.GetString("clothing_id"));
                        }
                    }
                    //添加订单刷新的方法
                    BLRefreshSummary blrefreshsummary = new BLRefreshSummary();
                    // Footer totals are refreshed only when at least one selected row was found.
                    blrefreshsummary.RefreshOrderFooter(db, order_id);
                }

                return res;
            }
        }

        /// <summary>
        /// 修改赠送款选择状态
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.order.actpro.givesty.states.edit", "修改选择促销赠送款式状态")]
        public CloudDataEntity UpdateOrderGiveStates()
        {
            var res = new CloudDataEntity();
            DAPromote da = new DAPromote();
            // The row id arrives as id; give_nums is the requested quantity and maxgive the
            // activity's cap.
            string code = this.self.Get("id").Value;
            string tablename = this.self.Get("tablename").Value;
            string give_type = this.self.Get("give_type").Value;
            int give_nums = this.self.Get("give_nums").ToInt32();
            int maxgive = this.self.Get("maxgive").ToInt32();
            using (DbBase db = this.self.GetDbBase())
            {
                if (!IsValidTableName(tablename))
                {
                    throw new Exception("赠送款表名无效！");
                }
                // Sums the quantities of the other selected rows, so the row being edited is not
                // counted twice. With maxgive 3, others summing 2 and give_nums 2, the total of 4
                // exceeds the cap and no update happens.
                DbObject check = db.QueryItem("SELECT SUM(nums) AS give_nums FROM " + tablename + " WHERE states = 1 AND id <> @code", new { code });
                if ((give_nums + check.GetInt32("give_nums")) > maxgive)
                {
                    this.self.ShowRaiseMessage("超出活动最大赠送件数！");
                }
                else
                {
                    DbObject data = db.QueryItem("SELECT * FROM " + tablename + " WHERE id = @code", new { code });
                    // Button mode toggles the row. An unselected row becomes selected with nums
                    // increased by one; a selected row becomes unselected with nums reset to 0.
                    // give_nums still counted in the cap check above.
                    if (give_type == "btn")
                    {
                        //使用按钮操作修改状态
                        db.Update(tablename, new
                      {
                          states = data.GetInt32("states") == 0 ? 1 : 0,
                          nums = data.GetInt32("states") == 0 ? data.GetInt32("nums") + 1 : 0
                      }, new { id = code });
                    }
                    else
                    {
                        //使用文本框
                        if (give_nums == 0)
                        {
                            // Text-box mode stores the entered quantity, and an entry of 0 also
                            // clears the selection.
                            db.Update(tablename, new
                           {
                               states = 0,
                               nums = give_nums
                           }, new { id = code });
                        }
                        else
                        {
                            db.Update(tablename, new
                            {
                                states = 1,
                                nums = give_nums
                            }, new { id = code });
                        }
                    }
                }
            }
            return res;
        }
    }
}

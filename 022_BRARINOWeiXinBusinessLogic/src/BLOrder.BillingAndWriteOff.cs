/*
 * Turns a settled, not yet closed requirement order into a new wholesale billing order, and
 * exposes one query endpoint for wholesale write-off records. AddOrderKd checks the requested
 * lines against the quantities still open on the source order. If any would be exceeded, it
 * returns a shortage grid. Otherwise it hands the selected lines to AddOrderData, which writes the
 * order header, one detail row per unit, a payment row, totals, salesperson rows and a logistics
 * row. When system parameter P1022025 is on, SureOrderKd then confirms the new order, settles
 * occupied customer balance and posts the sale through the customer and member account domains.
 * The new order links back to the source order through cz_id, and every quantity and occupation
 * query here depends on that link.
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Entity;
using Cloud.WeiXin;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 订单管理
    /// </summary>
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// 开单
        /// </summary>
        /// <param name="db">db</param>
        /// <param name="id">id</param>
        /// <param name="obj_main">obj_main</param>
        /// <param name="arr_sub">arr_sub</param>
        /// <param name="obj_user">obj_user</param>
        /// <param name="depot_id">depot_id</param>
        /// <param name="dtype">dtype</param>
        /// <param name="by_indent">by_indent</param>
        /// <param name="rt">rt</param>
        /// <returns></returns>
        private CloudDataEntity AddOrderKd(DbBase db,string id, DbObject obj_main, DbArray arr_sub, DbObject obj_user,
            string depot_id, string dtype, string by_indent, CloudDataEntity rt)
        {
            DAOrder order_biz = new DAOrder();

            order_biz.CheckOrderCustom(db, id);
            // The source order must exist, be settled (sure not 0) and not be closed (ov_sure 1).
            // Each failed check goes through ShowRaiseMessage with its own message.
            DbObject order_main = order_biz.GetOrder(db, id);
            if (order_main.IsEmpty())
            {
                self.ShowRaiseMessage("单据已删除，不允许此操作！");
            }
            if (order_main.GetInt32("sure") == 0)
            {
                self.ShowRaiseMessage("当前单据未结算，不允许此操作！");
            }
            if (order_main.GetInt32("ov_sure") == 1)
            {
                self.ShowRaiseMessage("当前单据已结案，不允许此操作！");
            }

            /**
             * 
             * 检查单据
             * 
             */
            DbArray sub_arr = JsonHelper.JsonToDbArray(
                    JsonHelper.ModelToJson(arr_sub.Select(data =>
                        new
                        {
                            clothing_id = data.GetString("clothing_id"),
                            style_id = data.GetString("style_id"),
                            color_id = data.GetString("color_id"),
                            size_id = data.GetString("size_id"),
                            nums = data.GetInt32("nums"),
                            fh_nums = data.GetInt32("fh_nums"),
                            sf_nums = data.GetInt32("sf_nums"),
                            x_price = data.GetDecimal("x_price"),
                            j_cost = data.GetDecimal("j_cost"),
                            j_price = data.GetDecimal("j_price"),
                            s_price = data.GetDecimal("s_price"),
                            fcalcprice = data.GetDecimal("fcalcprice"),
                            fcalcsums = data.GetDecimal("fcalcsums"),
                            discount = data.GetDecimal("discount"),
                            comment = data.GetString("comment"),
                            ck = data.GetInt32("check")
                        }).ToList()));

            // The incoming lines are reduced to a fixed field set, with "check" renamed to ck, and
            // loaded into a temporary table so the SQL below can read them alongside the order
            // tables.
            BulkCopyHelper tool = new BulkCopyHelper();
            DataTable out_table = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(sub_arr));
            string tmp_detail_out_table_name = tool.GetTMPtable(out_table,self);
           string temp_find_exists = self.GetTempTable;
            // For each clothing_id this collects three figures: the source order's quantity
            // (indent_nums), quantities already billed on orders whose cz_id is the source id
            // (kd_nums), and this request's sf_nums from checked rows. For "out" only negative
            // sf_nums count; otherwise any non-zero value counts. HAVING keeps only items that
            // would go over. Example: required 10, billed 6, requested 5 gives 10-6-5 = -1, so the
            // item is listed. A request of -3 gives 10-6+3 = 7, so it is not.
            db.Execute(@"
SELECT a.clothing_id,SUM(a.indent_nums) AS indent_nums,SUM(a.kd_nums) AS kd_nums,SUM(a.nums) AS nums
INTO " + temp_find_exists + @"
FROM
(
	SELECT b.clothing_id,b.nums AS indent_nums, 0 AS kd_nums, 0 AS nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE a.id = @id
	UNION ALL
    SELECT b.clothing_id,0 AS indent_nums, b.nums AS kd_nums, 0 AS nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE a.cz_id = @id
	UNION ALL
    SELECT a.clothing_id,0 AS indent_nums, 0 AS kd_nums,CAST(ISNULL(a.sf_nums, 0) AS INT) AS nums
	FROM " + tmp_detail_out_table_name + @" AS a
    WHERE ISNULL(a.ck, 0) = 1
    " + (dtype == "out" ? "AND ISNULL(a.sf_nums, 0) < 0" : "AND ISNULL(a.sf_nums, 0) != 0")+@"
) AS a
GROUP BY a.clothing_id
HAVING SUM(ISNULL(a.indent_nums, 0) - ISNULL(a.kd_nums, 0) - ISNULL(a.nums, 0)) < 0", 
new
{
    id = id
}
);
            // Any row in the shortage table means nothing is written; the caller gets a grid of
            // the offending items instead.
            if (db.ExistsSql( @"SELECT TOP 1 1 FROM "+temp_find_exists+@" AS a",
                     new
                           {
                             id = id
                            }
                     )
               )
            {
                // Each column entry carries a header text, a width and a field key. The field keys
                // must match the column aliases in the Data query below, or the grid shows empty
                // cells.
                DbArray titleFields = new DbArray();
                titleFields.Add(new DbObject(
                     new Dictionary<string, object>
                     {
                         {"name", "款式编号"},
                         {"width", 120},
                         {"field", "styleid"},
                         {"fixed", false},
                         {"group", ""}
                     }
                 ));
                titleFields.Add(new DbObject(
                     new Dictionary<string, object>
                     {
                         {"name", "款式名称"},
                         {"width", 110},
                         {"field", "style_name"},
                         {"fixed", false},
                         {"group", ""}
                     }
                 ));
                titleFields.Add(new DbObject(
                     new Dictionary<string, object>
                     {
                         {"name", "颜色"},
                         {"width", 120},
                         {"field", "color_name"},
                         {"fixed", false},
                         {"group", ""}
                     }
                 ));
                titleFields.Add(new DbObject(
                     new Dictionary<string, object>
                     {
                         {"name", "尺码"},
                         {"width", 110},
                         {"field", "size_name"},
                         {"fixed", false},
                         {"group", ""}
                     }
                 ));
                titleFields.Add(new DbObject(
                     new Dictionary<string, object>
                     {
                         {"name", "需求数量"},
                         {"width", 70},
                         {"field", "indent_nums"},
                         {"fixed", false},
                         {"group", ""}
                     }
                 ));
                titleFields.Add(new DbObject(
                     new Dictionary<string, object>
                     {
                         {"name", "已开单数量"},
                         {"width", 70},
                         {"field", "kd_nums"},
                         {"fixed", false},
                         {"group", ""}
                     }
                 ));
                titleFields.Add(new DbObject(
                     new Dictionary<string, object>
                     {
                         {"name", "数量"},
                         {"width", 70},
                         {"field", "nums"},
                         {"fixed", false},
                         {"group",""}
                     }
                 ));
                DbObject titleData = new DbObject();
                titleData.Add("Fields", titleFields);
                // Adds style, colour and size codes and names to the shortage rows and sorts them
                // by style, colour and size display order. Inner joins drop any item missing from
                // the master tables.
                titleData.Add("Data", db.Query(@"
SELECT CONVERT(VARCHAR(100),clothing_id) AS clothing_id,b.clothingid,c.styleid,c.s_name AS style_name,d.colorname AS color_name,e.sizeid,e.sizename AS size_name,a.indent_nums,a.kd_nums,a.nums
FROM " + temp_find_exists + @" AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid"));
                // Tag 996 marks this shortage response. Data holds the Fields/Data grid as JSON.
                rt.Tag = 996;
                rt.Data = JsonHelper.ModelToJson(titleData);
                return rt;
            }
            /**
             * 
             * 执行操作
             * 
             */
            var arr_check_sub = db.Query(@"
SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,
      CAST(ISNULL(a.sf_nums, 0) AS INT) AS nums,
      a.x_price,a.j_cost,a.j_price,a.s_price,a.discount,
      CAST(ISNULL(a.s_price, 0) AS DECIMAL(18, 6)) * CAST(ISNULL(a.sf_nums, 0) AS INT) AS spsums,
      a.fcalcprice,
      CAST(ISNULL(a.fcalcprice, 0) AS DECIMAL(18, 6)) * CAST(ISNULL(a.sf_nums, 0) AS INT) AS fcalcsums,a.comment
FROM " + tmp_detail_out_table_name + @" AS a
WHERE ISNULL(a.ck, 0) = 1
" + (dtype == "out" ? "AND CAST(ISNULL(a.sf_nums, 0) AS INT) < 0" : "AND CAST(ISNULL(a.sf_nums, 0) AS INT) != 0"));
            // This uses the same row filter as the shortage check. nums comes from sf_nums, and
            // spsums and fcalcsums are price times quantity at six decimals. Example: s_price 59.9
            // with sf_nums 3 gives spsums 179.7, and sf_nums -2 gives -119.8.
            if (arr_check_sub.Count() > 0)
            {
                // employe_id from the header goes into AddOrderData's employe_id. The source order
                // id goes into its chk_id parameter, which is stored as the new order's cz_id.
                string chk_id = obj_main.GetString("employe_id");
                string customer_id = obj_main.GetString("customer_id");
                string indent_order_id = id;
                DateTime set_date = obj_main.GetDateTime("set_date");
                string boxid = obj_main.GetString("boxid");
                // The same new id is used to create the order and, below, to confirm it.
                string order_id = self.NewId;
                this.AddOrderData(db, order_id, customer_id, chk_id, depot_id, dtype, indent_order_id, set_date, boxid, arr_check_sub);
                // With P1022025 off, the new order stays at sure 0 and is not posted here.
                bool CanEdit = self.SystemParams.GetBoolean("P1022025");
                if (CanEdit)
                {
                    SureOrderKd(db, order_id, obj_main, arr_check_sub, obj_user, by_indent, rt);
                }
            }
            else
            {
                // Reached when no checked line has a quantity that passes the dtype filter.
                self.ShowRaiseMessage("请选择明细或检查是否已发货！");
            }
            return rt;
        }
        /// <summary>
        /// 开单数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="customer_id"></param>
        /// <param name="employe_id"></param>
        /// <param name="depot_id"></param>
        /// <param name="dtype"></param>
        /// <param name="chk_id"></param>
        /// <param name="set_date"></param>
        /// <param name="indent_arr_sub"></param>
        private void AddOrderData(DbBase db, string id, string customer_id,
               string employe_id, 
               string depot_id, string dtype, string chk_id, DateTime set_date,string boxid,
               DbArray indent_arr_sub)
        {
            // Sums the balance entries that are flagged occupied (by_occupy 1) for the source
            // order, which arrives here as chk_id.
            var balance = db.QueryItem(@"SELECT SUM(t1.balance) AS occupy_sums
FROM dbo.h_balance_customer AS t1
WHERE t1.order_id = @id
AND ISNULL(t1.by_occupy, 0) = 1", new{id=chk_id});
            decimal occupy_sums = 0M;
            // Occupation is all or nothing. Earlier billing orders' use_occupy_sums plus this
            // order's spsums must fit within the occupied balance, or occupy_sums stays 0.
            // Example: balance 1000, earlier 600, new 300 gives 900, so 300 is used. A new 500
            // gives 1100, so 0 is used. The new order is not inserted yet, so it is not counted
            // twice.
            decimal use_account_sums = balance.GetDecimal("occupy_sums");
            if (use_account_sums > 0)
            {
                var by_indent_occupy = db.QueryItem(@"SELECT SUM(t1.use_occupy_sums) AS use_occupy_sums
FROM dbo.u_order AS t1
WHERE t1.cz_id = @id", new {id=chk_id});
                decimal by_indent_occupy_sums = by_indent_occupy.GetDecimal("use_occupy_sums");
                decimal sub_occupy_sums = indent_arr_sub.Sum(x => x.GetDecimal("spsums"));
                if (use_account_sums >= (by_indent_occupy_sums + sub_occupy_sums))
                {
                    occupy_sums = sub_occupy_sums;
                }
            }
            DAOrder order_biz = new DAOrder();
            DbObject customer = order_biz.GetCustomerInfo(db, customer_id);
            // Every order created here gets a bountypoints value of 16.
            int bountyPoints = 16;
            // The header starts unconfirmed (sure 0, ov_sure 0). Dates come from set_date, and the
            // sure/x user fields come from the current user. A blank chk_id stores a null cz_id,
            // which leaves the order unlinked from any source order.
            var order_data = new
            {
                id = id,
                isflag = 0,
                boxid = boxid,
                order_id = self.OrderId.ToString(),
                order_name = "",
                d_type = "客户批发",
                bountypoints = bountyPoints,
                customer_id = customer_id,
                employe_id = employe_id,
                vipuser_id = customer.GetString("vipuser_id"),
                set_date = set_date,
                comment = self.Get("comment").Value,
                depot_id = depot_id,
                depot_id_in = set_date,
                sure = 0,
                ov_sure = 0,
                sure_date = set_date,
                sure_userid = self.UserInfo.GetString("username"),
                sure_userid_auto = self.UserInfo.GetString("userid_auto"),
                x_date = set_date,
                x_userid = self.UserInfo.GetString("username"),
                bus_bj = 0,
                emp_list_is = "1",
                use_occupy_sums = occupy_sums,
                cz_id = !string.IsNullOrWhiteSpace(chk_id) ? chk_id : null
            };
            // The header is written before the details, because the detail insert and all the
            // summary calls below look the order up by order_data.id.
            order_biz.addOrder(db, order_data);
            db.Execute(@"UPDATE a SET a.boxid = @boxid FROM u_order_boxunid AS a",new{boxid=order_data.boxid});
            // With no lines, no detail rows are written, and the summary and payment steps below
            // run on an empty order.
            if (indent_arr_sub.Count > 0)
            {
                // The comment, j_cost 0 and discount 1 defaults are added only to the first line,
                // and only when the key is missing; the other lines are left as they are.
                if (!(indent_arr_sub[0] as Dictionary<String, Object>).ContainsKey("comment"))
                {
                    (indent_arr_sub[0] as Dictionary<String, Object>).Add("comment", "");
                }
                if (!(indent_arr_sub[0] as Dictionary<String, Object>).ContainsKey("j_cost"))
                {
                    (indent_arr_sub[0] as Dictionary<String, Object>).Add("j_cost", 0);
                }
                if (!(indent_arr_sub[0] as Dictionary<String, Object>).ContainsKey("discount"))
                {
                    (indent_arr_sub[0] as Dictionary<String, Object>).Add("discount", 1);
                }

                DbArray details = new DbArray();
                int showOrder = 0;
                // Each line becomes |nums| unit rows with nums set to 1 or -1. Negative quantities
                // are flagged back 1. Example: nums -3 gives back 1 and three rows with nums -1.
                // showorder numbers the source lines, so all unit rows from one line share the
                // same value.
                foreach (DbObject item in indent_arr_sub)
                {
                    showOrder++;
                    item.Set("showorder", showOrder);
                    int nums = item.GetInt32("nums");
                    if (nums < 0)
                    {
                        item.Set("back", 1);
                    }
                    else
                    {
                        item.Set("back", 0);
                    }
                    item.Set("discount", item.GetDecimal("discount"));
                    item.Set("s_price", item.GetDecimal("s_price"));
                    if (nums > 0)
                    {
                        item.Set("nums", 1);
                    }
                    else
                    {
                        nums = Math.Abs(nums);
                        item.Set("nums", -1);
                    }
                    // By this point nums is non-negative. A line with 0 produces no rows, and the
                    // line-level prices are repeated unchanged on every unit row.
                    var tmp = Enumerable.Range(1, nums);
                    var result = JsonHelper.JsonToDbArray(
                        JsonHelper.ModelToJson(tmp.Select(x=>item).ToArray()));
                    details.AddRange(result);
                }

                // The unit rows go into a temporary table. InsertOrderSubToTemp then writes them
                // under the new order id with the current user, the current date and the
                // salesperson.
                BulkCopyHelper tool = new BulkCopyHelper();
                DataTable out_table = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(details));
                string tmp_table_name = tool.GetTMPtable(out_table,self);
                order_biz.InsertOrderSubToTemp(db, tmp_table_name, order_data.id, self.UserInfo.GetString("username"), self.GetDate, employe_id);
            }
            // zsums, xsums and ck_oksums stay 0 in this method. So the payment row below is added
            // whenever the detail spsums total is not zero, and it carries the full total.
            decimal zsums = 0;
            decimal xsums = 0;
            decimal ck_oksums = 0;
            // The summary is read after the detail insert, so it reflects the rows just written.
            DbObject sub_summany = order_biz.getSubSummany(db, order_data.id);
            //收款方式设置
            DbObject skfs = order_biz.GetSkfsInfoById(db, "9003");
            if (ck_oksums != sub_summany.GetDecimal("spsums"))
            {//设置
                // The payment row uses the payment method loaded by id "9003". noprint is set to 1
                // and ishx_info is set to the fixed text.
                order_biz.addOrderSkfs(db, new
                {
                    id = self.NewId,
                    order_id = order_data.id,
                    payment_id = skfs.GetString("id"),
                    used_sums = sub_summany.GetDecimal("spsums") - ck_oksums,
                    ishx_info = "占用金额算实销",
                    c_date = self.GetDate,
                    c_man = self.UserInfo.GetString("username"),
                    noprint = 1
                });
            }
            // Line sums are recalculated first. Then P1009005 chooses how salesperson records are
            // allocated: the Falc variant when on, the spsums variant when off.
            order_biz.CalcSumsByID(db, order_data.id);
            if (self.SystemParams.GetBoolean("P1009005"))
            {
                order_biz.AddOrderEmpByFalc(db, order_data.id, employe_id);
            }
            else
            {
                order_biz.AddOrderEmpBySpsums(db, order_data.id, employe_id);
            }
            // The header totals come from the summary read before CalcSumsByID. ja_sums and
            // xj_sums both take spsums, zx_sums and xk_sums both take xpsums, and xj_ys is 0.
            order_biz.editSums(db, new
            {
                ja_nums = sub_summany.GetValue("znums"),
                ja_sums = sub_summany.GetValue("spsums"),
                jj_sums = sub_summany.GetValue("jcsums"),
                jk_sums = sub_summany.GetValue("jpsums"),
                zx_sums = sub_summany.GetValue("xpsums"),
                xj_sums = sub_summany.GetValue("spsums"),
                zwx_sums = xsums,
                xj_ys = 0,
                xk_sums = sub_summany.GetValue("xpsums"),
                zjxk_sums = zsums
            }, order_data.id);
            // Runs after totals and salespersons are in place, on the finished order.
            order_biz.CheckOrderHxSel(db, order_data.id);
            //创建物流
            DbObject info = db.QueryItem(@"
SELECT b.name AS emp_name,CASE
    WHEN ISNULL(b.st_emer_phone, '') != '' THEN b.st_emer_phone
    ELSE b.st_phone END AS st_phone 
FROM dbo.u_order AS a
INNER JOIN dbo.b_employe AS b ON a.vip_emp_id = b.id
WHERE a.id = @id", new {id = order_data.id});
            // The logistics contact is the employee linked through the order's vip_emp_id,
            // preferring the emergency phone when one is set. Blank money fields are stored as 0
            // and a blank tracking number as "". get_county and get_distinct both take
            // xqbh_get_region.
            db.Insert("u_logistics", new
            {
                id = self.NewId,
                order_id = order_data.id,
                created_at = self.GetDate,
                exp_fkfs = self.Get("xqbh_exp_fkfs").Value,
                exp_name = self.Get("xqbh_exp_name").Value,
                exp_type = self.Get("xqbh_exp_type").Value,
                exp_number = string.IsNullOrWhiteSpace(self.Get("xqbh_exp_number").Value) ? "" : self.Get("xqbh_exp_number").Value,
                exp_rough_extra = string.IsNullOrWhiteSpace(self.Get("xqbh_exp_rough_extra").Value) ? 0 : self.Get("xqbh_exp_rough_extra").ToDecimal(),
                valins_pay = string.IsNullOrWhiteSpace(self.Get("xqbh_valins_pay").Value) ? 0 : self.Get("xqbh_valins_pay").ToDecimal(),
                collection = string.IsNullOrWhiteSpace(self.Get("xqbh_collection").Value) ? 0 : self.Get("xqbh_collection").ToDecimal(),
                comment = self.Get("xqbh_exp_comment").Value,
                get_company_name = self.Get("xqbh_get_company").Value,
                get_man_name = self.Get("xqbh_get_name").Value,
                get_province = self.Get("xqbh_get_province").Value,
                get_city = self.Get("xqbh_get_city").Value,
                get_county = self.Get("xqbh_get_region").Value,
                get_distinct = self.Get("xqbh_get_region").Value,
                get_tel = self.Get("xqbh_get_phone").Value,
                get_address = self.Get("xqbh_get_address").Value,
                logistics_man_name = info.GetString("emp_name"),
                logistics_tel = info.GetString("st_phone"),
                logistics_boss_date = self.GetDate,
                logistics_boss_man = self.UserName
            });
        }
        /// <summary>
        /// 开单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="obj_main"></param>
        /// <param name="arr_sub"></param>
        /// <param name="obj_user"></param>
        /// <param name="by_indent"></param>
        /// <param name="rt"></param>
        /// <returns></returns>
        private CloudDataEntity SureOrderKd(DbBase db, string id, DbObject obj_main, DbArray arr_sub, DbObject obj_user, string by_indent, CloudDataEntity rt)
        {
            // The customer comes from the request header, not from the stored order. It is passed
            // both to the account domain and to the balance recalculation.
            DAOrder order_biz = new DAOrder();
            string customer_id = obj_main.GetString("customer_id");
            order_biz.CheckOrderSub(db, id);
            order_biz.CheckOrderCustom(db, id);
            DbObject order = order_biz.GetOrder(db, id);
            // The order is marked confirmed (sure 2) and closed (ov_sure 1), dated with its own
            // set_date. This must happen before the billed-quantity query below, which counts only
            // orders with sure > 0, so this order is included there.
            self.TableUpdate(db, "u_order",
                                new
                                {
                                    sure = 2,
                                    ov_sure = 1,
                                    sure_date = order.GetString("set_date"),
                                    sure_userid_auto = self.UserInfo.GetString("userid_auto"),
                                    sure_userid = self.UserInfo.GetString("username"),
                                    emp_list_is = 1,
                                    x_date = order.GetString("set_date"),
                                    x_userid_auto = self.UserInfo.GetString("userid_auto"),
                                    x_userid = self.UserInfo.GetString("username")
                                },
                                new
                                {
                                    id = id
                                });
            // P1001321 turns on the occupied-balance handling for customer sales. When it is off,
            // the order goes straight to the account domain.
            if (self.SystemParams.GetBoolean("P1001321"))
            {
                /*
                 * 客户销售类的，需要检查扣减后的客帐是否足额
                 * 
                 */
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.h_customer_account AS a
INNER JOIN (
	SELECT t1.depot_id,t1.customer_id,SUM(t1.use_occupy_sums) AS use_occupy_sums
	FROM dbo.u_order AS t1
	WHERE t1.id = @id
    AND ISNULL(t1.use_occupy_sums, 0) != 0
	GROUP BY t1.depot_id,t1.customer_id
) AS b ON a.depot_id = b.depot_id AND a.customer_id = b.customer_id
WHERE 1 = 1
AND ISNULL(a.occupy_sums, 0) - ISNULL(a.use_occupy_sums, 0) - ISNULL(b.use_occupy_sums, 0) < 0",new{id=id}))
                {
                    // Raised when the account's occupied amount, minus what is already used, minus
                    // this order's use_occupy_sums, falls below 0. Example: 1000 - 700 - 400 =
                    // -100 is rejected. The check only covers orders with non-zero
                    // use_occupy_sums.
                    self.ShowRaiseMessage("使用占用金额超出，不允许此操作！");
                }
                // Finds the source order through this order's cz_id, but only if it has d_type 17.
                // Otherwise the id comes back empty and the remaining balance steps are skipped.
                var get_order = db.QueryItem(
                    @"SELECT t1.id,t1.depot_id
FROM dbo.u_order AS t1
WHERE 1 = 1 AND t1.d_type = @d_type
AND t1.id = (SELECT TOP 1 a.cz_id AS id FROM u_order AS a WHERE a.id = @id)",
                             new { id = id, d_type = 17 });
                if (!string.IsNullOrWhiteSpace(get_order.GetString("id")))
                {
                    // Adds this order's use_occupy_sums to the account row for the same depot and
                    // customer.
                    db.Execute(@"
UPDATE a SET a.use_occupy_sums = ISNULL(a.use_occupy_sums, 0) + ISNULL(b.use_occupy_sums, 0)
FROM dbo.h_customer_account AS a
INNER JOIN (
	SELECT t1.depot_id,t1.customer_id,SUM(t1.use_occupy_sums) AS use_occupy_sums
	FROM dbo.u_order AS t1
	WHERE t1.id = @id
    AND ISNULL(t1.use_occupy_sums, 0) != 0
	GROUP BY t1.depot_id,t1.customer_id
) AS b ON a.depot_id = b.depot_id AND a.customer_id = b.customer_id",new{id=id});
                    string indent_order_id = db.QueryItem(@"SELECT cz_id AS id FROM dbo.u_order AS t1 WHERE t1.id = @id", new { id = id }).GetString("id");
                    string temp_use_balance_table_name = self.GetTempTable;
                    // There is no GROUP BY, so the aggregate yields at most one row, and only when
                    // total billed meets or exceeds total required across the whole source order.
                    // Example: 20 required and 12 + 8 billed gives 0, so the row exists. Only
                    // orders with sure > 0 count, on both sides.
                    db.Execute(@"
SELECT SUM(a.indent_nums) AS indent_nums,SUM(a.kd_nums) AS kd_nums
INTO " + temp_use_balance_table_name + @"
FROM
(
	SELECT b.clothing_id,b.nums AS indent_nums, 0 AS kd_nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE 1 = 1
	AND a.id = @indent_order_id
    AND a.sure > 0
	UNION ALL
    SELECT b.clothing_id,0 AS indent_nums, b.nums AS kd_nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE a.cz_id = @indent_order_id
    AND a.sure > 0
) AS a
HAVING SUM(ISNULL(a.indent_nums, 0) - ISNULL(a.kd_nums, 0)) <= 0",
 new
 {
       indent_order_id = indent_order_id
 }
);
                    if (db.ExistsSql(
@"SELECT TOP 1 1 FROM "+temp_use_balance_table_name+@" AS a",
new { id = id }
))
                    {
                        // Once the source order is fully billed, its balance entries lose the
                        // occupied flag. The customer account is then recalculated for the source
                        // order's depot and the request's customer.
                        db.Execute(@"UPDATE a SET a.by_occupy = 0 FROM h_balance_customer AS a WHERE order_id = @id", new { id = indent_order_id });
                        db.Execute(@"exec proc_calc_customer_account_obj @depot_id,@customer_id ",
                            new {
                                depot_id = get_order.GetString("depot_id"),
                                customer_id = customer_id
                            });
                    }
                }
            }
            // Confirmation through the customer account domain with empty checksubs and skfs lists
            // and by_occupy 0. This runs whether or not P1001321 is on.
            BLCustomerAccountDomain biz_domain = new BLCustomerAccountDomain(self.Params);
            DbObject sure_params = new DbObject();
            sure_params.Add("order_id", id);
            sure_params.Add("customer_id", customer_id);
            sure_params.Add("checksubs", "[]");
            sure_params.Add("skfs", "[]");
            sure_params.Add("by_occupy", 0);
            biz_domain.OrderSure(db, sure_params);
            // arr_sub holds the lines selected in AddOrderKd, so there is normally at least one.
            // The order is converted by WholeSaleOrderToRetail, and its Data is posted by the
            // member account domain.
            if (arr_sub.Count > 0)
            {
                //销售过帐
                CloudDataEntity ck = WholeSaleOrderToRetail(db, id);
                BLVipAccountDomain _vip_biz_domain = new BLVipAccountDomain(self.Params);
                _vip_biz_domain.RetailSure(db, ck.Data);
            }
            return rt;
        }
        /// <summary>
        /// 批发销售订单核销单查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.retail.write.get", "批发销售订单核销单查询")]
        public CloudDataEntity GetWholeSaleRetailWriteOff()
        {
            // Exposed as business.weixin.wholesale.retail.write.get. customer_id comes from the
            // request.
            string customer_id = self.Get("customer_id").Value;
            // The customer is required; 301 is the code passed for a failed check.
            self.CheckStringParams("客户", customer_id, true, 301);
            CloudDataEntity rt = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAOrder order_biz = new DAOrder();
                // The database handle is scoped to this call. The query receives the full request
                // parameters, not just the customer.
                rt.Data = JsonHelper.ModelToJson(order_biz.GetWholeSaleRetailWriteOff(db, self.Params));
            }
            return rt;
        }
    }
}

/*
 * Handles three order endpoints for wholesale and item sales: edit, delete and selected write-off.
 * Editing rewrites the order header, line items, payment rows, totals and staff allocation inside
 * one database transaction. When by_indent is "1" and the customer has changed, it first copies
 * the new customer's last complete delivery address onto the order's logistics row. Deletion
 * snapshots the line items for a log before deleting the order and its print task. After
 * committing, a mall order also has its shared-stock occupancy released and a stock message sent
 * through RabbitMQ. The write-off endpoint turns the selected sub ids into a quoted list for the
 * data layer.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Data;
using Cloud.Public.BusinessLogic.RabbitMQ;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 订单
    /// </summary>
    [ApiAttr("订单管理")]
    public partial class BLOrder:BaseBusiness
    {
        #region 商品开单/批发开单

        /// <summary>
        /// 修改批发销售开单
        /// </summary>
        [ApiAttr("business.weixin.wholesale.retail.item.eidt", "修改批发销售开单")]
        public CloudDataEntity EditWholeSaleRetail()
        {
            // Only the value "1" turns on the delivery-address copy further down; any other value
            // skips it.
            var by_indent = self.Get("by_indent").Value;//是否按单关闭
            CloudDataEntity result = new CloudDataEntity();

            #region -- 获取参数

            var id = self.Get("id").Value;//单据编号
            self.CheckStringParams("单据编号", id);

            var customer_id = self.Get("customer_id").Value;//客户
            var employe_id = self.Get("employe_id").Value;//店员
            self.CheckStringParams("客户", customer_id);
            self.CheckStringParams("店员", employe_id);

            var d_type = self.Get("d_type").Value;//单据类型

            #endregion

            #region -- 业务处理

            using (DbBase db = self.GetDbBase())
            {
                DAOrder dal = new DAOrder();

                //单据是否被签收领取
                dal.CheckOrderSub(db, id);

                // Read before the transaction starts; only its vipuser_id is used, when the order
                // header is updated.
                var customerInfo = dal.GetCustomerInfo(db, customer_id);

                // Every write from here to the Commit at the end of this block shares this
                // transaction, so the header, lines, payments and totals are committed together.
                db.BeginTransaction();

                #region -- 线上订单收货地址编辑

                if (by_indent == "1")
                {
                    //获取 客户id
                    var oldcustomer_id = db.QueryItem("SELECT customer_id FROM u_order WHERE id = @id", new DbParam("id", id)).GetString("customer_id");
                    // This read runs before UpdateOrder, so it still returns the stored customer;
                    // the address copy happens only when the request changes the customer.
                    if (oldcustomer_id != customer_id)
                    {
                        var userId = self.UserId;
                        //获取客户上一次收货地址
                        var logisticsInfo = db.QueryItem(@"
                        SELECT TOP 1 b.*
                        FROM dbo.u_order AS a
                        INNER JOIN dbo.u_logistics AS b ON a.id = b.code
                        WHERE ISNULL(b.get_name, '') != ''
                        AND ISNULL(b.get_phone, '') != ''
                        AND ISNULL(b.get_province, '') != ''
                        AND ISNULL(b.get_city, '') != ''
                        AND ISNULL(b.get_region, '') != ''
                        AND ISNULL(b.get_address, '') != ''
                        AND a.customer_id = @customer_id
                        AND a.sure > 0
                        ORDER BY a.sure_date DESC", new DbParam("customer_id", customer_id));

                        //订单对应的导购为物流单寄件人信息
                        var employeInfo = db.QueryItem(@"
                        SELECT b.name AS emp_name,CASE
                            WHEN ISNULL(b.st_emer_phone, '') != '' THEN b.st_emer_phone
                            ELSE b.st_phone END AS st_phone 
                        FROM dbo.u_order AS a
                        INNER JOIN dbo.b_employe AS b ON a.vip_emp_id = b.id
                        WHERE a.id = @id", new DbParam("id", id));


                        // The query above takes the new customer's most recently confirmed order
                        // (sure > 0, newest sure_date first) whose logistics row has all six
                        // recipient fields non-blank. If there is none, the logistics row is left
                        // as it is. Otherwise this order's row (code = id) takes that row's
                        // courier and recipient fields. The sender becomes the order's guide,
                        // using the emergency phone when present and otherwise st_phone.
                        if (!logisticsInfo.IsEmpty())
                        db.Update("u_logistics", new
                        {
                            exp_fkfs = logisticsInfo.GetValue("exp_fkfs"),
                            exp_name = logisticsInfo.GetValue("exp_name"),
                            exptype = logisticsInfo.GetValue("exptype"),
                            exp_number = logisticsInfo.GetValue("exp_number"),
                            exp_rough_extra = logisticsInfo.GetValue("exp_rough_extra"),
                            valins_pay = logisticsInfo.GetValue("valins_pay"),
                            collection = logisticsInfo.GetValue("collection"),
                            comment = logisticsInfo.GetValue("comment"),
                            set_company = logisticsInfo.GetValue("set_company"),
                            set_province = logisticsInfo.GetValue("set_province"),
                            set_address = logisticsInfo.GetValue("set_address"),
                            get_company = logisticsInfo.GetValue("get_company"),
                            get_name = logisticsInfo.GetValue("get_name"),
                            get_province = logisticsInfo.GetValue("get_province"),
                            get_city = logisticsInfo.GetValue("get_city"),
                            get_region = logisticsInfo.GetValue("get_region"),
                            get_district = logisticsInfo.GetValue("get_district"),
                            get_phone = logisticsInfo.GetValue("get_phone"),
                            get_address = logisticsInfo.GetValue("get_address"),
                            send_name = employeInfo.GetString("emp_name"),
                            send_phone = employeInfo.GetString("st_phone"),
                            update_date = self.GetDate,
                            update_username = self.UserName
                        }, new DbParam("code", id));

                    }
                }

                #endregion

                //【1001309】当专属客户为导购员时，点击更多操作，只有专属导购才能修改此单
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    // A blank customer_id skips the exclusive-guide check entirely.
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        var row = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new DbParam("customer_id", customer_id));

                        // Compares the guide assigned to the customer in h_customer with the
                        // logged-in user's id; any mismatch aborts the edit before the header is
                        // touched.
                        if (row.GetString("employe_id") != self.UserInfo.GetString("id"))
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                    }
                }

                #region -- 订单修改

                // back is reset to 0 on the header; line-level back flags are set per item below.
                dal.UpdateOrder(db, new
                {
                    back = 0,
                    d_type = d_type == "0" ? 0 : -1,
                    customer_id = customer_id,
                    employe_id = employe_id,
                    vipuser_id = customerInfo.GetString("vipuser_id"),
                    set_date = self.Get("set_date").Value,
                    comment = self.Get("comment").Value,
                    update_username = self.UserInfo.GetString("username"),
                    update_date = self.GetDate
                }, new DbParam("id", id));

                // arr_sub holds the full new line list; it replaces the stored lines rather than
                // merging with them.
                var jarrsub = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);//单据商品

                // Existing lines are deleted even when arr_sub is empty, so an empty array leaves
                // the order with no lines.
                dal.DeleteWholeSaleOrderSub(db, id);
                if (jarrsub.Count > 0)
                {
                    DbArray orderSubInfoList = new DbArray();
                    // The comment and j_cost defaults are added only to the first element when it
                    // lacks those keys; later elements are not checked.
                    if (!jarrsub[0].ContainsKey("comment"))
                    {
                        jarrsub[0].Add("comment", "");
                    }
                    if (!jarrsub[0].ContainsKey("j_cost"))
                    {
                        jarrsub[0].Add("j_cost", 0);
                    }
                    StringBuilder spStrBulder = new StringBuilder();
                    int showorder = 0;
                    foreach (DbObject tmpSubInfo in jarrsub)
                    {
                        showorder++;
                        tmpSubInfo.Set("showorder", showorder);
                        // The sign of nums sets back and the per-row quantity. Example: nums 3
                        // gives back 0, nums 1 and three rows; nums -2 gives back 1, nums -1 and
                        // two rows; nums 0 gives Enumerable.Range(1, 0), which yields no rows.
                        int nums = tmpSubInfo.GetInt32("nums");
                        if (nums < 0)
                        {
                            tmpSubInfo.Set("back", 1);
                        }
                        else
                        {
                            tmpSubInfo.Set("back", 0);
                        }
                        // Re-sets discount and s_price through GetDecimal so they hold decimal
                        // values rather than the raw parsed JSON values.
                        tmpSubInfo.Set("discount", tmpSubInfo.GetDecimal("discount"));
                        tmpSubInfo.Set("s_price", tmpSubInfo.GetDecimal("s_price"));
                        if (nums > 0)
                        {
                            tmpSubInfo.Set("nums", 1);
                        }
                        else if (nums == 0)
                        {
                            nums = Math.Abs(nums);
                            tmpSubInfo.Set("nums", 0);
                        }
                        else
                        {
                            nums = Math.Abs(nums);
                            tmpSubInfo.Set("nums", -1);

                        }
                        var tmpObject = tmpSubInfo;
                        // Range repeats the same object reference nums times; serializing it to
                        // JSON and parsing it back yields separate, identical rows.
                        var OrderSubInfoList = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(Enumerable.Range(1, nums).Select(x => tmpObject).ToArray()));

                        orderSubInfoList.AddRange(OrderSubInfoList);
                    }
                    BulkCopyHelper bulkCopyHelper = new BulkCopyHelper();
                    // The expanded rows go through a DataTable into the table named by
                    // GetTMPtable. InsertOrderSubToTemp then loads them into the order together
                    // with the order id, username, date and employe_id.
                    DataTable tmpDataTable = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(orderSubInfoList));
                    var tableName = bulkCopyHelper.GetTMPtable(tmpDataTable, self);
                    dal.InsertOrderSubToTemp(db, tableName, id, self.UserInfo.GetString("username"), self.GetDate, employe_id);

                }

                #endregion

                #region -- 订单结算重算

                // All payment rows are removed first, so the loop below rebuilds them completely
                // from arr_skfs.
                dal.DeleteOrderSkfs(db, id);//先删除明细

                #region -- 订单收款方式

                decimal isDirtySums = 0m;//'计算出来的应收合计（不包含会员储值抵扣和积分抵扣）
                decimal xianjinByPay = 0m;//'计算出来的现金应收（不包含预付款返现抵扣）
                decimal sumsdiscount = 0m;//'计算出来的总抵扣（包含会员储值抵扣和积分抵扣）

                var arrskfs = JsonHelper.JsonToDbArray(self.Get("arr_skfs").Value);

                foreach (DbObject skfs in arrskfs)
                {
                    // An empty sums string skips the entry entirely; a sums of zero still records
                    // cash but inserts no payment row.
                    if (skfs.GetString("sums") == "")
                        continue;

                    //'获取计算出来的现金
                    if (skfs.GetString("skfsname") == "现金")
                    {
                        //'计算出来的现金应收
                        xianjinByPay = skfs.GetDecimal("sums");
                    }

                    // Only non-zero amounts are summed into sumsdiscount and inserted; sub_id is
                    // kept only for the 汇款 method.
                    if (skfs.GetDecimal("sums") != 0m)
                    {
                        sumsdiscount = sumsdiscount + skfs.GetDecimal("sums");

                        var skfsitem = dal.GetSkfsInfoById(db, skfs.GetString("id"));

                        //插入新的收款方式
                        dal.addOrderSkfs(db, new
                        {
                            id = self.NewId,
                            order_id = id,
                            skfs_id = skfs.GetString("id"),
                            sums = skfs.GetString("sums"),
                            remark = "微信小程序收银",
                            add_time = self.GetDate,
                            add_user = self.UserInfo.GetString("username"),
                            byfcalc = skfsitem.GetBoolean("byfcalc"),
                            sub_id = skfs.GetString("skfsname") == "汇款" ? skfs.GetString("sub_id") : null
                        });

                        //'记录计算出来的应收合计（不包含会员储值抵扣和积分抵扣）
                        if (dal.CheckOrderSkfsByFcalc(db, skfs.GetString("id")))
                        {
                            // isDirtySums adds up only the methods that CheckOrderSkfsByFcalc
                            // accepts; editSums later stores the total as servicecharge.
                            isDirtySums = isDirtySums + skfs.GetDecimal("sums");
                        }
                    }
                }


                // Totals are read from the lines rebuilt above. This single read also feeds
                // editSums later, which writes spsums to both zjcsums and sssums, and xpsums to
                // both spsums and discount.
                var orderSumdata = dal.getSubSummany(db, id);
                var fkfs = dal.GetSkfsInfoById(db, "9003");
                // Any gap between the payments and spsums is booked to method 9003. Example:
                // spsums 500 with payments of 450 adds a row of 50; payments of 520 add a row of
                // -20.
                if (sumsdiscount != orderSumdata.GetDecimal("spsums"))
                {
                    dal.addOrderSkfs(db, new
                    {
                        id = self.NewId,
                        order_id = id,
                        skfs_id = fkfs.GetString("id"),
                        sums = (orderSumdata.GetDecimal("spsums") - sumsdiscount),
                        remark = "微信小程序收银",
                        add_time = self.GetDate,
                        add_user = self.UserInfo.GetString("username"),
                        byfcalc = fkfs.GetBoolean("byfcalc")
                    });
                }
                #endregion

                #region -- 最后处理

                //插入这个订单的冗余sums字段
                dal.CalcSumsByID(db, id);

                //重算订单业绩分摊
                if (self.SystemParams.GetBoolean("P1009005"))
                {
                    // System parameter P1009005 selects how staff performance is split: by fcalc
                    // amounts, or otherwise by spsums. Both options use the submitted employe_id.
                    dal.AddOrderEmpByFalc(db, id, employe_id);
                }
                else
                {
                    dal.AddOrderEmpBySpsums(db, id, employe_id);
                }

                //插入订单数值字段冗余 销售单的订单数值冗余计算【总吊牌金额】【总成本 】【总售价 】【实收金额 】【已收金额 】【欠款金额】【折扣】【折让】【扣率】【零售折扣】【收银金额】
                dal.editSums(db, new
                {
                    znums = orderSumdata.GetValue("znums"),
                    zjcsums = orderSumdata.GetValue("spsums"),
                    sjprice = orderSumdata.GetValue("jcsums"),
                    jpsums = orderSumdata.GetValue("jpsums"),
                    spsums = orderSumdata.GetValue("xpsums"),
                    sssums = orderSumdata.GetValue("spsums"),
                    sksums = xianjinByPay,
                    ismsget = 0,
                    discount = orderSumdata.GetValue("xpsums"),
                    servicecharge = isDirtySums
                }, id);

                //订单核销处理
                dal.CheckOrderHxSel(db, id);
                #endregion

                #endregion

                // Tag 1 and the order id are set before Commit; an exception in Commit keeps them
                // from being returned.
                result.Tag = 1;
                result.Data = id;

                db.Commit();
            }

            #endregion

            return result;
        }

        #endregion

        #region -- 批发销售开单/商品开单

        /// <summary>
        /// 删除批发销售开单
        /// </summary>
        [ApiAttr("business.weixin.wholesale.retail.item.del", "删除批发销售开单")]
        public CloudDataEntity DeleteWholeSaleRetail()
        {
            #region -- 获取参数

            CloudDataEntity result = new CloudDataEntity();

            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            #endregion

            #region -- 业务处理

            using (DbBase db = self.GetDbBase())
            {
                // Returns a bill only for mall orders with d_type 16. After commit, that bill
                // decides whether shared stock is released.
                var tmpArow = db.QueryItem(@"select a.bill from u_order a where a.id=@order_id and a.d_type=16 and a.selltype='商城订单'", new DbParam("order_id", id));

                // Read before the transaction and the delete, so the log keeps the deleted lines
                // with their style, colour and size codes. The inner joins drop lines whose
                // clothing lacks any of these references.
                DbArray subInfo = db.Query(@"
SELECT '删除单据' AS d_type,a.customer_id,a.vipuser_id,a.set_date,a.sure_date,a.sure,
       c.clothingid,d.styleid,e.colorid,f.sizeid,b.nums,b.j_cost,b.j_price,
	   b.x_price,b.discount,b.s_price,b.fcalcprice,b.fcalcsums,b.vipcentum,
	   b.vipdiscount,b.vips_price
FROM u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code 
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
INNER JOIN dbo.b_color AS e ON c.color_id = e.id
INNER JOIN dbo.b_size AS f ON c.size_id = f.id
WHERE a.id = @id", new DbParam("id", id));

                DAOrder dal = new DAOrder();

                db.BeginTransaction();

                // An order whose id appears as cz_id in u_indent triggers ShowRaiseMessage before
                // anything is deleted.
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_indent AS b ON a.id = b.cz_id
WHERE a.id = @id",new DbParam("id",id)))
                {
                    self.ShowRaiseMessage("已生成缺货补货，不允许删除！");
                }

                //单据是否被签收领取
                dal.CheckOrderSub(db, id);
                //订单头删除
                dal.DeleteOrder(db, id);
                //更新销售核销头表的核销号
                dal.UpdateWriteOffCheckId(db, id);
                //memo：添加对订单删除记录的日志
                dal.InsertDeleteOrderSubLog(db, new
                {
                    order_id = id,
                    user_id = self.UserInfo.GetString("employeid"),
                    user_name = self.UserInfo.GetString("username"),
                    d_content = JsonHelper.ModelToJson(subInfo),
                    d_date = self.GetDate
                });
                //删除打印任务
                db.Delete("dbo.s_print_task", new DbParam("id", id));

                // The transaction covers the header deletion, write-off update, log and print-task
                // deletion; the stock-share steps below run after it.
                db.Commit();

                if (!tmpArow.IsEmpty())
                {
                    // Deletes the occupancy records for this bill and then recomputes shared stock
                    // through the stored procedure.
                    db.Execute(@"--按单号删除占用
DELETE a FROM b_stock_share_records AS a WHERE a.bill_code = @bill AND a.itemname = 'NEXT订单-占用'

--重算共享库存
EXEC proc_calc_stock_share", new DbParam("bill", tmpArow.GetString("bill")));

                    // Adds states = -1 to the request parameters, which are then serialized whole
                    // into the siStock message keyed by the bill.
                    self.Params.Set("states", "-1", CloudDataType.String);

                    ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(self.Params)), EnumProducterType.siStock, tmpArow.GetString("bill"), null, "id");
                }
            }

            #endregion

            // Tag and Data stay unset on success.
            return result;
        }

        #endregion

        #region -- 选择核销

        /// <summary>
        /// 选择核销选择
        /// </summary>
        [ApiAttr("business.weixin.wholesale.retail.item.chk", "选择核销选择")]
        public CloudDataEntity CheckWriteOff()
        {
            var id = self.Get("id").Value;//单据编号
            self.CheckStringParams("单据编号", id);

            // Stays empty when arr_checksubs has no elements, and is passed to the data layer as
            // is.
            var ids = "";
            var arr_checksubs = JsonHelper.JsonToDbArray(self.Get("arr_checksubs").Value);
            if(arr_checksubs.Count > 0)
            {
                // Builds a quoted SQL list, doubling any single quote in an id and turning a null
                // id into "". Example: ids A and B give "'A','B','", and trimming the last two
                // characters yields "'A','B'".
                ids = "'";
                foreach (DbObject checksub in arr_checksubs)
                {
                    ids += (checksub.GetString("id") ?? "").Replace("'", "''") + "','";
                }
                ids = ids.Substring(0, ids.Length - 2);
            }

            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAOrder dal = new DAOrder();

                // Receives the order id and the quoted list; result is returned with nothing set.
                dal.CheckWriteOff(db, id, ids);

            }

            #endregion

            return result;
        }
    }
}

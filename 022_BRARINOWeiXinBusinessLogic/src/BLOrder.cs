/*
 * Serves the order-taking endpoints of a mini-program point of sale: a product lookup by barcode,
 * a depot's payment methods, reading an order, creating an empty order header, replacing an
 * order's detail lines, and checking out. All methods take their depot, user and request values
 * from the shared `self` context and open their own database connection; DAOrder performs the data
 * access. A typical sequence is AddOrderNew (or SaveOrderSub, which creates a missing header
 * itself), then SaveOrderSub to write lines, then AddOrder to settle payment. AddOrder converts
 * the order into a retail record and marks it as booked; SaveOrderSub refuses to edit an order
 * once it is booked.
 */
using System;
using System.Data;
using System.Web;
using System.Text;
using Cloud.Public;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;



namespace BRARINO.WeiXin.BusinessLogic
{
    [ApiAttr("订单管理")]
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// 获取SKU数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.sku.get", "获取SKU数据")]
        public CloudDataEntity GetSkuInfo()
        {
            // Looks up a product by the `tmid` request value, prices it for the caller's depot,
            // and returns it as JSON with Tag 1; an unknown code raises a ResultException instead.
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            DAOrder daorder = new DAOrder();
            string tmId = self.Get("tmid").Value;
            string depot=self.Depot_Id;
            // Depot id is required; a missing value fails with code 301 before any database work.
            self.CheckStringParams("店铺编号", depot, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                // getClothing yields one record; Count is its field count, so zero means no match
                // for the code.
                DbObject dataObj = daorder.getClothing(db, tmId);
                if (dataObj.Count > 0)
                {
                    // Depot-specific style pricing overrides whatever prices getClothing returned,
                    // keyed on the matched clothing_id rather than the scanned code.
                    var BLdomain = new Cloud.Domain.BusinessLogic.BLDepotStyleRetailPriceDomain((DbFactory)db, depot, dataObj.GetString("clothing_id"));
                    DbObject outPrice = BLdomain.GetPrice();

                    dataObj.Set("x_price", outPrice.GetDecimal("x_price"));
                    dataObj.Set("s_price", outPrice.GetDecimal("s_price"));
                    dataObj.Set("j_price", outPrice.GetDecimal("j_price"));
                    dataObj.Set("discount", outPrice.GetDecimal("discount"));

                    // The stored value is only a file name; it is prefixed with the configured
                    // UpdateUrl and the style-image folder, e.g. "a.jpg" becomes UpdateUrl +
                    // "/UploadFiles/styleimage/a.jpg".
                    dataObj.Set("image_url", ConfigHelper.GetValue("UpdateUrl") +"/UploadFiles/styleimage/" +dataObj.GetString("image_url"));
                    decimal s_price = dataObj.GetDecimal("s_price");

                    dataObj.Set("s_price", s_price);
                    //查询是否有可用库存
                    int stock = daorder.getClothingStock(db, new { depot_id = depot, clothing_id = dataObj.GetString("clothing_id") });
                    dataObj.Set("stock_num", stock);
                    // Each scan starts a cart line at quantity 1.
                    dataObj.Set("nums", 1);
                    cloudDataEntity.Tag = 1;
                    cloudDataEntity.Data = JsonHelper.ModelToJson(dataObj);
                }
                else
                {
                    throw new Cloud.Public.Entity.ResultException("款号" + tmId + "不存在！");
                }
            }
            return cloudDataEntity;
        }
        /// <summary>
        /// 获取收款方式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.skfs.get", "获取收款方式")]
        public CloudDataEntity GetSkfsInfo()
        {
            // Returns the depot's payment methods as JSON with Tag 1; the depot's P1137 flag is
            // passed to getSkfsInfo to shape the list.
            string depot = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot, true, 301);
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            DAOrder daorder = new DAOrder();
            using (DbBase db = self.GetDbBase())
            {
                // Depot parameters are read through Self.Depot_Id, the same depot checked just
                // above.
                var processParams = myHelper.GetDepotParams((DbFactory)db, Self.Depot_Id);
                var dataArray = daorder.getSkfsInfo(db, depot, processParams.GetBoolean("P1137"));


                foreach (var item in dataArray)
                {
                    // The payment method with id "2011" is flagged editing = 0 for the client;
                    // every other row is returned unchanged.
                    if (item.GetString("id") == "2011")
                    {
                        item.Set("editing",0);
                    }
                
                }
                cloudDataEntity.Tag = 1;
                cloudDataEntity.Data = JsonHelper.ModelToJson(dataArray);
            }
            return cloudDataEntity;
        }
        /// <summary>
        /// 获取订单主表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.item.get", "获取订单主表")]
        public CloudDataEntity GetOrderInfo()
        {
            // Returns one order header as JSON; Tag is left at its default.
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            DAOrder daorder = new DAOrder();
            using (DbBase db = self.GetDbBase())
            {
                string orderID = self.Get("id").Value;
                self.CheckStringParams("订单编号", orderID, true, 301);
                // Refreshfcalcprice runs before the read, so the returned header reflects the
                // refreshed values.
                daorder.Refreshfcalcprice(db,orderID);
                var dataObj = daorder.GetOrder(db, orderID);
                cloudDataEntity.Data = JsonHelper.ModelToJson(dataObj);
            }
            return cloudDataEntity;
        }
        /// <summary>
        /// 添加新单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.new.add", "添加新单")]
        public CloudDataEntity AddOrderNew()
        {
            // Creates an unbooked order header (states, sure and reckon all 0) for the caller's
            // depot and returns its new id in Data with Tag 1.
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            DAOrder daorder = new DAOrder();
            string depot = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                // This id is the key that SaveOrderSub and AddOrder later receive as the `id`
                // request value.
                string new_id = self.NewId;                                //主表主键
                var addOrder = new
                {
                    id=new_id,
                    states=0,
                    code=self.OrderId.ToString(),
                    origin_code="",
                    note="微信小程序订单",
                    type= enum_u_retail_d_type.微店开单,
                    depot_id=depot,
                    oper_date=self.GetDate,
                    comment="微信小程序订单",
                    sure=0,
                    reckon=0,
                    cr_date=self.GetDate,
                    cr_name=self.UserInfo.GetString("username"),
                    cr_id=self.UserInfo.GetString("userid")
                };
                daorder.addOrder(db,addOrder);
                cloudDataEntity.Tag = 1;
                cloudDataEntity.Data = new_id;
            }
            return cloudDataEntity;
        }
        /// <summary>
        /// 保存订单明细
        /// </summary>
        [ApiAttr("business.weixin.order.sub.save", "保存订单明细")]
        public void SaveOrderSub()
        {
            // Replaces all detail lines of order `id` with the JSON array in `ordersub`. The order
            // header is created first when it does not yet exist. Lines are written as one
            // multi-row INSERT built from SELECT ... UNION ALL blocks, and the order footer totals
            // are then recomputed.
            DAOrder daorder = new DAOrder();
            string json = self.Get("ordersub").Value;
            var dataArray = JsonHelper.JsonToDbArray(json);
            using (DbBase db = self.GetDbBase())
            {
                string depot = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot, true, 301);
                string id = self.Get("openid").Value;          //营业员ID
                // The salesperson is resolved from the `openid` request value; the resulting
                // emp_id is stamped on every line.
                DbObject empObj = daorder.getEmpid(db,id);
                string orderID = self.Get("id").Value;       //主表ID
                self.CheckStringParams("订单编号", orderID, true, 301);

                var orderObj = daorder.GetOrder(db, orderID);
                // No header yet: one is created under the client-supplied id, with fin=1 and
                // dt_back=0, unlike the header that AddOrderNew writes.
                if (orderObj.Count == 0)
                {
                    var addOrder = new {
                        id=orderID,
                        states=0,
                        code=self.OrderId.ToString(),
                        origin_code="",
                        note="微信小程序订单",
                        type= enum_u_retail_d_type.微店开单,
                        depot_id=self.Depot_Id,
                        oper_date=self.GetDate,
                        comment="微信小程序订单",
                        sure=0,
                        reckon=0,
                        cr_date=self.GetDate,
                        cr_name=self.UserInfo.GetString("username"),
                        cr_id=self.UserInfo.GetString("userid"),
                        fin=1, dt_back=0
                    };
                    daorder.addOrder(db,addOrder);
                }
                else if (orderObj.GetInt32("sure") == 1)
                {
                    // A booked order (sure = 1) cannot be edited; the caller is told to start a
                    // new order.
                    self.ShowRaiseMessage("此单已登账，请重新做单！");
                }

                string vipUser = self.Get("vipuser_id").Value;
                // The VIP id is kept only when longer than 6 characters; e.g. "123456" or an
                // absent value is stored as null, while "1234567" is kept.
                vipUser = vipUser != null ? (vipUser.Length > 6 ? vipUser : null) : null;
                daorder.UpdateVipuser(db, vipUser, orderID);
                // Old lines are deleted before the new ones are inserted, so the call replaces the
                // whole line set and never merges into it.
                daorder.DeleteOrderSub(db, orderID);          //删除订单明细
                if (dataArray.Count != 0)
                {
                    StringBuilder command = new StringBuilder();
                    foreach (var obj in dataArray)
                    {
                        // Only the first element gets the INSERT column list; every element adds
                        // one SELECT row that ends in UNION ALL.
                        if (dataArray.IndexOf(obj) == 0)
                        {
                            command.AppendLine("INSERT INTO dbo.u_ordersub(id,states,code,clothing_id,style_id,color_id,nums,j_cost,j_price,x_price,discount,s_price,\r\n                fcalcprice,fssums,fcalcsums,back,comment,cr_name,cr_date,emp_id)");
                        }
                        // String values pass through SqlText; numbers are formatted into quoted
                        // literals. fcalcprice copies s_price, and fcalcsums is s_price × nums,
                        // e.g. 59.90 × 2 gives 119.80.
                        command.AppendLine(@"
                SELECT dbo.func_newid(),
                '" + SqlText(obj.GetString("states")) + @"' AS states,
                '" + SqlText(orderID) + @"' AS code,
                '" + SqlText(obj.GetString("clothing_id")) + @"' AS clothing_id,
                '" + SqlText(obj.GetString("style_id")) + @"' AS style_id,
                '" + SqlText(obj.GetString("color_id")) + @"' AS color_id,
                '" + obj.GetInt32("nums") + @"' AS nums,
                '" + obj.GetDecimal("j_cost") + @"' AS j_cost,
                '" + obj.GetDecimal("j_price") + @"' AS j_price,
                '" + obj.GetDecimal("x_price") + @"' AS x_price,
                '" + obj.GetDecimal("discount") + @"' AS discount,
                '" + obj.GetDecimal("s_price") + @"' AS s_price,
                '" + SqlText(obj.GetString("s_price")) + @"' AS fcalcprice,
                NULL AS fssums,
                '" + obj.GetDecimal("s_price") * obj.GetInt32("nums") + @"' AS fcalcsums,
                0 AS back,
                NULL AS comment,
                '" + SqlText(self.UserInfo.GetString("username")) + @"' AS cr_name,
                '" + self.GetDate + @"' AS cr_date,
                '" + SqlText(empObj.GetString("id")) + @"' AS emp_id
                UNION ALL");
                    }
                    // Trims the trailing "UNION ALL" (9 characters) plus the two-character line
                    // break that AppendLine added after it, leaving a complete INSERT ... SELECT
                    // statement.
                    string result = command.ToString().Substring(0, command.ToString().Length - 11);
                    daorder.addOrderSub(db, result);
                    BLRefreshSummary refresh = new BLRefreshSummary();
                    // Footer totals are rebuilt from the new lines, and then fin is reset to 0 so
                    // the order reads as not yet settled.
                    refresh.RefreshOrderFooter((DbFactory)db, orderID);
                    ((DbFactory)db).Update("dbo.u_order", new { fin = 0 }, new { id = orderID });
                }
                else
                {
                    // An empty line array is rejected with a prompt to scan or enter goods before
                    // checkout.
                    throw new Cloud.Public.Entity.ResultException("请先扫描或者输入商品,再结算！");
                }
            }
        }

        /// <summary>
        /// Doubles every single quote so that a value can be placed inside a quoted SQL string
        /// literal; null stays null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// 删除订单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.new.del", "删除订单")]
        public CloudDataEntity DelOrderNew()
        {
            // Returns an empty result and performs no deletion.
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            return cloudDataEntity;
        }
        /// <summary>
        /// 收银生成订单  by20180125
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.order.add", "收银生成订单")]
        public CloudDataEntity AddOrder()
        {
            // Checks out order `id`. Pre-checks that fail return Success=false, with Tag 0 for a
            // missing order and Tag 2 for the other rules. The payment lines are then validated
            // against the order total, and inside one transaction the payments are saved, totals
            // written, the order booked and converted into a retail record, and an optional
            // external payment is charged. On success, Tag is 1 and Data holds the retail record's
            // id and code.
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            DAOrder daorder = new DAOrder();
            string depot = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot, true, 301);
            using (DbBase db = self.GetDbBase())
            {

                string orderID = self.Get("id").Value;             //订单ID
                self.CheckStringParams("订单编号", orderID, true, 301);

                // These early checks run before BeginTransaction, so their early returns leave
                // nothing open.
                var orderObj = daorder.GetOrder(db, orderID);
                if (orderObj.Count == 0)
                {
                    cloudDataEntity.Success=false;
                    cloudDataEntity.Tag = 0;
                    cloudDataEntity.MessageInfo = "订单编号不存在，请重新做单！";
                    return cloudDataEntity;
                }
                else if (orderObj.GetInt32("sure") == 1)
                {
                    cloudDataEntity.Success = false;
                    cloudDataEntity.Tag = 2;
                    cloudDataEntity.MessageInfo = "此单已登账，请重新做单！";
                    return cloudDataEntity;
                }
                else if (depot != orderObj.GetString("depot_id")) { 
                    cloudDataEntity.Success = false;
                    cloudDataEntity.Tag = 2;
                    cloudDataEntity.MessageInfo = "【系统控制】当前单据店铺与帐号店铺不一致，请先整单作废！";
                    return cloudDataEntity;
                }

                var dsform = new Cloud.DataService.BusinessLogic.DSFormPublic();
                self.CheckStringParams("店铺编号", depot, true, 301);
                // Both date guards use the current time as the checkout date; a later stock-take
                // approval or depot lock blocks the sale.
                if (dsform.CheckInventory((DbFactory)db, depot, self.GetDate)) //判断当前单的收银时间节点之后是否已经有盘点单审核
                {
                    cloudDataEntity.Success = false;
                    cloudDataEntity.Tag = 2;
                    cloudDataEntity.MessageInfo = "【系统控制】收银日期之后有盘点单审核，不允许此操作！";
                    return cloudDataEntity;
                }
                if (dsform.CheckdepotLockDate((DbFactory)db, depot, self.GetDate))  //判断当前单的收银时间节点之后是否已经有店铺锁定
                {
                    cloudDataEntity.Success = false;
                    cloudDataEntity.Tag = 2;
                    cloudDataEntity.MessageInfo = "【系统控制】店铺已锁帐到收银日期之后，不允许此操作！";
                    return cloudDataEntity;
                }

                var depotObj = daorder.SelDepot(db, depot);
                // P1014 is read from the depot's own paramjson; when true, CheckOrderStock
                // reporting a line without stock blocks checkout.
                var dic = JsonHelper.JsonToDbObject(depotObj.GetString("paramjson"));
                bool processParamsP1014 = dic.GetBoolean("P1014");
                if (processParamsP1014)
                {
                    if (daorder.CheckOrderStock(db, orderID))
                    {
                        cloudDataEntity.Success = false;
                        cloudDataEntity.Tag = 2;
                        cloudDataEntity.MessageInfo = "【店铺参数控制】无库存不允许收银，存在无库存的货号！";
                        return cloudDataEntity;
                    }
                }
                // Orders linked to a promotion whose act_id is 6 or 7 are rejected with a message.
                if (((DbFactory)db).ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_ordersalesact AS a
INNER JOIN dbo.u_salespro_act AS b ON a.salesact_id = b.id
WHERE a.code = @id
AND (b.act_id = 6 OR b.act_id = 7)", new
  {
      id = orderID
  }))
                {
                    self.ShowRaiseMessage("小程序收银不支持【赠送商品的促销活动】，不允许此操作！");
                }                



                string sums = self.Get("spsums").Value;
                string json1 = self.Get("skfssub").Value;
                string id = self.Get("openid").Value;               //营业员ID
                // The lower and upper bounds for the payment line with lookid "2011" come from
                // system parameters P1009087 and P1009088.
                int PRETwomic = self.SystemParams.GetInt32("P1009087");
                int PRETwomax = self.SystemParams.GetInt32("P1009088");

                var orderSubArray = daorder.GetOrderSub(db, orderID);
                var skfsdata = JsonHelper.JsonToDbArray(json1);
                foreach (var payment in skfsdata) {
                    if (payment.GetString("lookid") == "2011") {
                        // An empty sums string counts as 0, and zero skips the range test; with
                        // bounds -5 and 5, an amount of 3 passes and 8 throws.
                        decimal escmoney = payment.GetString("sums") == "" ? 0 : payment.GetDecimal("sums");
                        if (escmoney != 0) {
                            if (escmoney < PRETwomic || escmoney >PRETwomax) {
                                throw new System.Exception("系统控制，抹零不在范围内!");
                            }
                        }
                    }
                }
                
                var empObj = daorder.getEmpid(db, id);

                ((DbFactory)db).BeginTransaction();
                //明细总结算
                decimal orderSubSums = 0;
                foreach (var obj in orderSubArray)
                {
                    orderSubSums += obj.GetDecimal("s_price") * obj.GetDecimal("nums");
                }
                decimal skfstotalsum = 0;
                foreach (var payment in skfsdata)
                {
                    // Payments with lookid "2008" are left out of the tendered total; blank sums
                    // count as 0.
                    if (payment.GetString("lookid") != "2008")
                    {
                        skfstotalsum += payment.GetString("sums") == "" ? 0 : payment.GetDecimal("sums");
                    }

                }
                // The tendered total must equal both the stored line total and the client's
                // `spsums`; e.g. 100 + 30 against 130 and "130" passes.
                if (orderSubSums != skfstotalsum)
                {
                    throw new System.Exception("收款方式金额和结算金额不一致!");
                }
                if (skfstotalsum != System.Convert.ToDecimal(sums))
                {
                    throw new System.Exception("收款方式金额和结算金额不一致!");
                }

                daorder.UpdateSetDate(db, self.GetDate, orderID);

                if (orderSubArray.Count != 0)
                {
                    // The remaining work runs only when the order has stored lines.
                    daorder.check_ordersub(db, orderID);  //校验订单明细

                    decimal fcalc_sum = 0;
                    decimal skfscash = 0;
                    //保存并计算收款方式                    

                    DbObject dic1 = new DbObject();

                    // dk_use and dk_centum are written only when dk_use is requested; nocentum is
                    // written every time.
                    if (self.Get("dk_use").AsBoolean)
                    {
                        dic1.Add("dk_use", self.Get("dk_use").AsBoolean);
                        dic1.Add("dk_centum", self.Get("dk_centum").AsDecimal);
                    }
                    dic1.Add("nocentum", self.Get("nocentum").AsBoolean);
                    self.TableUpdate((DbFactory)db, "u_order", dic1, new { id = orderID });


                    foreach (var obj in skfsdata)
                    {
                        // When the order total is positive, any negative payment line aborts the
                        // checkout.
                        if (obj.GetDecimal("sums") <0 && orderSubSums>0)
                        {
                            cloudDataEntity.Tag = -1;
                            throw new System.Exception("结算金额为正数时，收款方式不能为负数！"); 
                        }


                        if (obj.GetString("skfsname") == "现金")
                        {
                            // If several lines are named 现金, the last one's amount is the one
                            // stored as the cash total.
                            skfscash = obj.GetDecimal("sums");
                        }
                        if (obj.GetString("skfsname") == "储值支付")
                        {
                            // Non-zero stored-value amounts are checked against the account
                            // through check_balance or check_waysums before anything is saved.
                            if (obj.GetDecimal("sums") != 0)
                            {
                                daorder.check_balance(db, orderID, obj.GetDecimal("sums"));
                            }
                        }
                        if (obj.GetString("skfsname") == "储值抵扣")
                        {
                            if (obj.GetDecimal("sums") != 0)
                            {
                                daorder.check_waysums(db, orderID, obj.GetDecimal("sums"));
                            }
                        }
                        if (obj.GetString("id") == "2010")
                        {
                            // A zero amount on payment id "2010" clears dk_use and dk_centum on
                            // the header, overriding the values set just above.
                            if (obj.GetDecimal("sums") == 0)
                            {
                                DbObject dic2 = new DbObject();
                                dic2.Add("dk_use", false);
                                dic2.Add("dk_centum", 0);
                                self.TableUpdate((DbFactory)db, "u_order", dic2, new { id = orderID });
                            }
                            
                        }
                        // Only non-zero payment lines are stored. Lines flagged byfcalc add to
                        // fcalc_sum, which later becomes paysums_xyk.
                        if (obj.GetDecimal("sums") != 0)
                        {
                            daorder.addOrderSkfs(db, new
                            {
                                id = self.NewId,
                                orderid = orderID,
                                skfs_id = obj.GetString("id"),
                                sums = obj.GetString("sums"),
                                comment = obj.GetString("comment"),
                                cr_date = self.GetDate,
                                cr_name = self.UserInfo.GetString("username"),
                                byfcalc = obj.GetBoolean("byfcalc")
                            });
                            if (obj.GetBoolean("byfcalc"))
                            {
                                fcalc_sum = fcalc_sum + obj.GetDecimal("sums");
                            }
                            if (obj.GetString("skfsname") == "储值支付")
                            {
                                daorder.editSums(db, new
                                {
                                    paysums_cz = obj.GetValue("sums")
                                }, orderID);
                            }

                            if (obj.GetString("skfsname") == "储值抵扣")
                            {
                                daorder.editSums(db, new
                                {
                                    paysums_dk = obj.GetValue("sums")
                                }, orderID);
                            }
                        }
                    }


                    //算主体，从明细表算出汇总数量，并更新主表
                    var ordersumObj = daorder.getSubSummany(db, orderID);
                    // calcSums runs only when the line total is non-zero; it receives that total
                    // and the byfcalc sum.
                    if (ordersumObj.GetDecimal("spsums") != 0)
                    {
                        daorder.calcSums(db, orderID, ordersumObj.GetDecimal("spsums"), fcalc_sum); 
                    }
                    daorder.addOrderEmp(db, orderID);



                    // Header totals are copied from the line summary, with cash from skfscash and
                    // the byfcalc sum from fcalc_sum.
                    daorder.editSums(db, new
                    {
                        znums = ordersumObj.GetValue("znums"),
                        jcsums = ordersumObj.GetValue("spsums"),
                        jjsums = ordersumObj.GetValue("jcsums"),
                        jpsums = ordersumObj.GetValue("jpsums"),
                        xpsums = ordersumObj.GetValue("xpsums"),
                        paysums = ordersumObj.GetValue("spsums"),
                        paysums_xj = skfscash,
                        backnums = 0,
                        backsums = ordersumObj.GetValue("xpsums"),
                        paysums_xyk = fcalc_sum
                    }, orderID);

                    //更新主表状态
                    self.TableUpdate((DbFactory)db, "u_order", new
                    {
                        fin = 1,
                        fin_date = self.GetDate,
                        fin_code = self.UserInfo.GetString("userid"),
                        fin_name = self.UserInfo.GetString("username"),
                        sure = 1,
                        sure_date = self.GetDate,
                        sure_code = self.UserInfo.GetString("userid"),
                        sure_name = self.UserInfo.GetString("username")
                    }, new { id = orderID });

                    //添加零售单
                    CloudDataEntity ce = OrderToRetail(db, orderID);

                    var BLVipAccount = new Cloud.Domain.BusinessLogic.BLVipAccountDomain(self.Params);
                    BLVipAccount.RetailSure((DbFactory)db, ce.Data);

                    cloudDataEntity.Tag = 1;
                    var retailNumObj = ((DbFactory)db).QueryItem("SELECT a.id,a.code FROM u_retail AS a WHERE a.id = @id", new
                    {
                        id = ce.Data
                    });
                    cloudDataEntity.Data = JsonHelper.ModelToJson(retailNumObj);

                    string json = self.Get("ordersub").Value;
                    var dataArray = JsonHelper.JsonToDbArray(json);

                    int bydzqno = 0;
                    // For each line of the `ordersub` request value whose tmid is non-blank and
                    // differs from its clothingid, a tm_formlist row is written, keyed to the
                    // retail id, with menuid "2001001" and dtype 0.
                    foreach (var obj in dataArray) {
                        string cid = obj.GetString("clothingid");
                        string tmid = obj.GetString("tmid");
                        if (string.IsNullOrWhiteSpace(tmid)) { continue; }
                        if (cid == tmid) { continue; }

                        var sqlldblable = new SqlBuilderEntity((DbFactory)db);
                        sqlldblable.Sql.AppendLine(
@"INSERT INTO @@dblabel.dbo.tm_formlist(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_name,cr_date,dtype)
SELECT @id,@menuid,@code,@tmid,@clothingid,@clothing_id,@nums,@cr_name,@cr_date,@dtype");
                        sqlldblable.Execute(new
                        {
                            id = self.NewId,
                            menuid = "2001001",
                            code = retailNumObj.GetString("id"),
                            tmid = tmid,
                            clothingid = cid,
                            clothing_id = obj.GetString("clothing_id"),
                            nums=obj.GetInt32("nums"),
                            cr_name = self.UserName,
                            cr_date= self.GetDate,
                            dtype = bydzqno
                        });
                    }
                    //强制执行环迅支付功能
                    if (self.SystemParams.GetBoolean("P1084100"))
                    {
                        // The external payment runs only when system parameter P1084100 is on and
                        // the request sets filter_pay_hxzf; pay_sums and pay_number are stored on
                        // the order first.
                        if (self.Get("filter_pay_hxzf").AsBoolean) {
                            string pay_number = self.Get("pay_number").AsString;
                            decimal pay_sums = self.Get("pay_sums").AsDecimal;
                            self.TableUpdate((DbFactory)db, "u_order", new
                            {
                                pay_sums=pay_sums,
                                pay_number=pay_number
                            }, new { id = orderID });

                            //首先调用环迅混合支付
                            var hxParams = new DbObject();
                            hxParams.Set("code", ce.Data);
                            hxParams.Set("zhx_sjid", self.NewId);
                            hxParams.Set("pay_number", pay_number);
                            hxParams.Set("pay_sums", pay_sums);
                            hxParams.Set("depot_id", self.Depot_Id);
                            hxParams.Set("by_weixin", 1);//微信扫描枪
                            var BLRetailHxPay = new Cloud.Public.BusinessLogic.system.BLRetailHxPay();
                            // The charge goes through BLRetailHxPay.UnitedtradeMicroPay against
                            // the retail record. A failure is reported through ShowRaiseMessage
                            // with the returned message.
                            CloudDataEntity cdeHx = BLRetailHxPay.UnitedtradeMicroPay(db, self.GetDbLog(), hxParams);
                            if (!cdeHx.Success)
                            {
                                Self.ShowRaiseMessage("环迅支付失败," + cdeHx.MessageInfo);
                            }
                            ((DbFactory)db).Execute("EXEC dbo.proc_calc_order_paysums @id,@pay_type;", new { id = orderID, pay_type = 1 });

                            // After proc_calc_order_paysums runs with pay_type 1, the same pay
                            // amount and number are copied onto the retail record.
                            self.TableUpdate((DbFactory)db, "u_retail", new
                            {
                                pay_sums = pay_sums,
                                pay_number = pay_number
                            }, new { id = ce.Data });
                        }

                    }

                }

                ((DbFactory)db).Commit();
            }
            // Reached after Commit, or without any write when the order has no stored lines; in
            // that case Tag stays at its default.
            return cloudDataEntity;
        }
    }
}

/*
 * Serves the online-order screens as API endpoints. Most methods read request values through
 * self.Get, open a connection with self.GetDbBase inside a using block, and fill a
 * CloudDataEntity. They either pass the values to DAOnLineOrder or run SQL directly, and serialize
 * the result with JsonHelper or DbPageTable.ToJson. Shipping, returning to customer service,
 * cancelling, rerouting and routing first read the order's d_type from u_order_online or
 * u_orderoutstock. They then hand the work to the OmniChannelBusiness that OmniFactory creates for
 * that type. Returning and cancelling an order whose yswms_state is 1 can first send a cancel call
 * to a WMS endpoint chosen by system parameters and GetApiStart. Private helpers at the end
 * geocode an address, detect full-width input, map the current menu to a table name and write
 * order log rows.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using BRARINO.Order.DataAccess;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// 线上订单处理
    /// </summary>
    [ApiAttr("线上订单处理-业务管理-订单处理")]
    public class BLOnLineOrder : BaseBusiness
    {
        /// <summary>
        /// 查询路由主单数据
        /// </summary>
        [ApiAttr("business.online.order.route.item.get", "获取客服界面主单信息")]
        public CloudDataEntity QueryOnLineOrderRoute()
        {
            var result = new CloudDataEntity();
            var table = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DAOnLineOrder();
                // The page index is set on a fresh DbPageTable before the query, so the
                // data-access layer knows which page to fill.
                table.PageIndex = self.Get("pageindex").ToInt32();
                // The table is replaced by the instance the data-access call returns, so
                // RecordCount below comes from that returned table, not from the empty one created
                // above.
                table = da.QueryOnLineOrderRoute(db, table, self.Params);
                result.Data = table.ToJson();
                // RecordCount is the total across all pages, which the client needs to build its
                // pager alongside the single page of rows in Data.
                result.RecordCount = table.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// 查询路由发货单数据
        /// </summary>
        [ApiAttr("business.online.order.route.sell.get", "获取客服界面发货信息")]
        public CloudDataEntity QueryOnLineOrderRouteSubSell()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                // The id is checked before any query runs; CheckStringParams receives a display
                // label so its message names the field.
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                // The whole request parameter set is passed along with the id, so the data-access
                // query can read further filters from it.
                result.Data = JsonHelper.ModelToJson(da.QueryOnLineOrderRouteSubSell(db, p_id, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 查询路由发货单数据
        /// </summary>
        [ApiAttr("business.online.order.route.sell.sub.get", "获取客服界面发货明细信息")]
        public CloudDataEntity QueryOnLineOrderRouteSubSellSub()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                // The same order-id guard as the shipment query, here for the shipment detail
                // rows.
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                result.Data = JsonHelper.ModelToJson(da.QueryOnLineOrderRouteSubSellSub(db, p_id, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 查询路由发货单数据(按单单号查询)
        /// </summary>
        [ApiAttr("business.online.order.route.sell.code.get", "获取客服界面发货明细信息-发货单号")]
        public CloudDataEntity QueryOnLineOrderRouteSubSellSubByCode()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", p_id);

                string clothingid = self.Get("clothing_id").Value;
                // Both the order id and the style code are checked, because the data-access query
                // below narrows the detail rows by both.
                self.CheckStringParams("款号", clothingid);

                var da = new DAOnLineOrder();
                // The style code read from "clothing_id" is passed as its own argument, separate
                // from the full parameter set.
                result.Data = JsonHelper.ModelToJson(da.QueryOnLineOrderRouteSubSellSubByCode(db, p_id, clothingid, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 查询路由订单数据明细数据
        /// </summary>
        [ApiAttr("business.online.order.route.sub.get", "获取客服界面明细信息")]
        public CloudDataEntity QueryOnLineOrderRouteSub()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                // The detail rows come back as a DbArray of DbObject, so the loop below can
                // rewrite fields in place before serialization.
                DbArray arr = da.QueryOnLineOrderRouteSub(db, p_id, self.Params);
                foreach (DbObject obj in arr)
                {
                    // Builds an absolute image link from the configured UpdateUrl, the fixed
                    // folder path and the stored file name. For example, UpdateUrl U and image_url
                    // "a.jpg" give U + "/UploadFiles/styleimage/a.jpg". An empty image_url still
                    // yields the folder path.
                    string imageurl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + obj.GetString("image_url");
                    // Overwrites the stored file name in the row, so the client receives the full
                    // link in the same image_url field.
                    obj.Set("image_url", imageurl);
                }
                result.Data = JsonHelper.ModelToJson(arr);
            }
            return result;
        }

        /// <summary>
        /// 查询订单日志
        /// </summary>
        [ApiAttr("business.online.order.route.log.get", "获取路由订单日志数据")]
        public CloudDataEntity QueryOnLineOrderRouteLog()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                // The change-log query takes only the order id; unlike the detail queries it does
                // not receive self.Params.
                result.Data = JsonHelper.ModelToJson(da.QueryOnLineOrderRouteLog(db, p_id));
            }
            return result;
        }

        /// <summary>
        /// 查询路由订单重新路由日志数据
        /// </summary>
        [ApiAttr("business.online.order.sell.log.get", "获取路由订单重新路由日志数据")]
        public CloudDataEntity QueryOnLineOrderSellRouteLog()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                // Returns the reroute history for the order id, again without extra request
                // filters.
                result.Data = JsonHelper.ModelToJson(da.QueryOnLineOrderSellRouteLog(db, p_id));
            }
            return result;
        }

        /// <summary>
        /// 查询数据
        /// </summary>
        [ApiAttr("business.online.order.item.get", "获取线上订单主单信息")]
        public CloudDataEntity QueryOnLineOrder()
        {
            var result = new CloudDataEntity();
            var table = new DbPageTable();
            using (var db = self.GetDbBase())
            {
                var da = new DAOnLineOrder();
                // GetTempTable supplies the name of the table that the batch below creates and
                // that QueryOnLineOrder then reads by name.
                string tempName = self.GetTempTable;
                // The batch collects every sales (u_sell), transfer (u_move) and adjacent-store
                // (u_msell) document whose bill or cz_id equals an online order code. The six
                // INSERT steps append without DISTINCT, so one value can appear more than once.
                // The final SELECT INTO copies the list into the named table so the paged query
                // can join on it. The IF OBJECT_ID guard drops any #temp_bill left earlier on the
                // same session.
                db.Execute($@"
IF OBJECT_ID('tempdb..#temp_bill') <> 0 DROP TABLE #temp_bill
SELECT a.bill
INTO #temp_bill
FROM u_sell AS a
WHERE bill IN (SELECT  t1.code FROM dbo.u_order_online AS t1)

INSERT INTO #temp_bill(bill)
SELECT a.bill
FROM u_move AS a
WHERE bill IN (SELECT  t1.code FROM dbo.u_order_online AS t1)

INSERT INTO #temp_bill(bill)
SELECT a.bill
FROM u_msell AS a
WHERE bill IN (SELECT  t1.code FROM dbo.u_order_online AS t1)

INSERT INTO #temp_bill(bill)
SELECT a.cz_id
FROM u_sell AS a
WHERE cz_id IN (SELECT t1.code FROM dbo.u_order_online AS t1)

INSERT INTO #temp_bill(bill)
SELECT a.cz_id
FROM u_move AS a
WHERE cz_id IN (SELECT  t1.code FROM dbo.u_order_online AS t1)

INSERT INTO #temp_bill(bill)
SELECT a.cz_id
FROM u_msell AS a
WHERE cz_id IN (SELECT  t1.code FROM dbo.u_order_online AS t1)

SELECT bill
INTO {tempName}
FROM #temp_bill");


                // The page index is set only after the temporary table exists, because the paged
                // query runs on the same connection and depends on it.
                table.PageIndex = self.Get("pageindex").ToInt32();
                // tempName is passed so the data-access query can refer to the bill list built
                // above.
                table = da.QueryOnLineOrder(db, table, self.Params, tempName);
                result.Data = table.ToJson();
                result.RecordCount = table.RecordCount;
            }
            return result;
        }


        /// <summary>
        /// 查询数据
        /// </summary>
        [ApiAttr("business.online.order.sub.get", "获取线上订单明细数据")]
        public CloudDataEntity QueryOnLineOrderSub()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                // Loads the order's line items for the id; the loop that follows rewrites
                // image_url the same way as in QueryOnLineOrderRouteSub.
                DbArray arr = da.QueryOnLineOrderSub(db, p_id);
                foreach (DbObject obj in arr)
                {
                    string imageurl = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + obj.GetString("image_url");
                    obj.Set("image_url", imageurl);
                }
                result.Data = JsonHelper.ModelToJson(arr);
            }
            return result;
        }

        /// <summary>
        /// 查询数据
        /// </summary>
        [ApiAttr("business.online.order.skfs.get", "获取线上订单收款方式数据")]
        public CloudDataEntity QueryOnLineOrderSkfs()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                // Returns the payment-method rows for the order id.
                result.Data = JsonHelper.ModelToJson(da.QueryOnLineOrderSkfs(db, p_id));
            }
            return result;
        }

        /// <summary>
        /// 查询订单日志
        /// </summary>
        [ApiAttr("business.online.order.log.get", "获取线上订单日志数据")]
        public CloudDataEntity QueryOnLineOrderLog()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                // Returns the order's log rows, which AddLog writes for actions such as the
                // shipping notice below.
                result.Data = JsonHelper.ModelToJson(da.QueryOnLineOrderLog(db, p_id));
            }
            return result;
        }

        /// <summary>
        /// 线上订单发货
        /// </summary>
        [ApiAttr("business.online.order.item.notice", "线上订单通知发货")]
        public CloudDataEntity NoticeOnLineOrder()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                var da = new DAOnLineOrder();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);

                // The current status is read first so the notice can be refused when it has
                // already been given.
                DbObject info = da.ChkOnLineOrder(db, id);
                // chk_sure equal to "1" marks an order already sent for shipping; a second notice
                // is rejected with an exception before anything is written.
                if (info.GetString("chk_sure") == "1")
                {
                    throw new ResultException("该订单已通知发货，不允许此操作！");
                }
                // Sets both sure and chk_sure to 1 and stamps the date and the acting user, keyed
                // by the order id. ChkOnLineOrder below tests these same two flags.
                da.NoticeOnLineOrder(db, new { sure = 1, chk_sure = 1, set_date = self.GetDate, user_ids = self.UserId, user_names = self.UserName }, new { id });

                //写入日志
                AddLog(db, id, "通知发货", "");
            }
            return result;
        }

        /// <summary>
        /// 检查线上订单是否可操作
        /// </summary>
        [ApiAttr("business.online.order.item.chk", "检查线上订单单据状态")]
        public CloudDataEntity ChkOnLineOrder()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                var da = new DAOnLineOrder();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);

                // Reads the same two status flags that NoticeOnLineOrder sets.
                DbObject info = da.ChkOnLineOrder(db, id);
                // Throws only when both flags are "0". If either flag is "1", the order passes:
                // for example sure "1" with chk_sure "0" is allowed.
                if (info.GetString("chk_sure") == "0" && info.GetString("sure") == "0")
                {
                    throw new ResultException("该订单未通知发货，不允许此操作！");
                }
            }
            return result;
        }

        /// <summary>
        /// 检查订单唯一码是否能操作,缺货单的条码只能查询对应销售单的,不是对应的无法查出来
        /// </summary>
        [ApiAttr("business.online.order.item.ref.check", "检查订单唯一码是否重复")]
        public CloudDataEntity CheckOnLineOrderTake()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                var da = new DAOnLineOrder();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);

                // Gets every online order row tied to the given id. The duplicate-scan check runs
                // once per row, using that row's own id as the document code.
                DbArray arr = da.GetOnLineOrderByOrder(db, id);
                foreach (DbObject info in arr)
                {
                    // tmid and nums come from the request and are the same for every row; only the
                    // code changes from one iteration to the next.
                    var param = new
                    {
                        menuid = self.MenuId,
                        code = info.GetString("id"),
                        tmid = self.Get("tmid").Value,
                        nums = self.Get("nums").AsInt32,
                    };
                    // The lookup runs only when nums is positive. A zero or negative quantity,
                    // such as a scan being undone, is never checked for duplicates.
                    if (param.nums > 0)
                    {
                        // Any existing match for this menu, document code and tmid means the
                        // scanned unique code is already recorded against that sales document, so
                        // an exception stops the scan.
                        DbArray values = da.GetValues(db, param, self.Params);
                        if (values.Count > 0)
                        {
                            throw new ResultException("同一张销售单不允许重复扫描同一个唯一码！");
                        }
                    }

                }
            }
            return result;
        }



        /// <summary>
        /// 缺货发货扫描
        /// </summary>
        [ApiAttr("business.tmtake.online.order.ref", "查询线上订单明细扫描")]
        public CloudDataEntity RefOnLineOrder()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                var da = new DAOnLineOrder();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);
                // Returns the line rows to be scanned for the order id, serialized as they come
                // from the data-access layer.
                DbArray arr = da.RefOnLineOrder(db, id);
                result.Data = JsonHelper.ModelToJson(arr);
            }
            return result;
        }

        /// <summary>
        /// 保存线上订单物流设置
        /// </summary>
        [ApiAttr("business.online.order.logistics.set.save", "保存线上订单物流设置")]
        public CloudDataEntity SaveOnLineOrderLogisticsSet()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                var da = new DAOnLineOrder();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id);

                // The express number, weight and extra-fee inputs are checked for full-width
                // characters before saving, because CheckTextStyle compares character and byte
                // counts.
                CheckTextStyle(self.Get("exp_number").Value);
                CheckTextStyle(self.Get("exp_weight").Value);
                CheckTextStyle(self.Get("exp_extra").Value);

                // Writes the consignee and courier fields keyed by id. exp_extra is converted with
                // ToDecimal while the other fields are saved as the raw strings.
                da.EditLogistics(db, new
                {
                    id,
                    get_mobile = self.Get("get_mobile").Value,
                    get_name = self.Get("get_name").Value,
                    get_province = self.Get("get_province").Value,
                    get_city = self.Get("get_city").Value,
                    get_region = self.Get("get_region").Value,
                    get_address = self.Get("get_address").Value,
                    exp_name = self.Get("exp_name").Value,
                    exp_number = self.Get("exp_number").Value,
                    exp_weight = self.Get("exp_weight").Value,
                    exp_extra = self.Get("exp_extra").ToDecimal(),
                });

            }
            return result;
        }


        /// <summary>
        /// 查询选择的营业员
        /// </summary>
        [ApiAttr("business.online.order.emp.sel", "查询选择的营业员")]
        public CloudDataEntity GetEmpInfo()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                var da = new DAOnLineOrder();
                // Passes the full request parameters to the salesperson lookup and returns the
                // matching rows.
                result.Data = JsonHelper.ModelToJson(da.GetEmpInfo(db, self.Params));
            }
            return result;
        }

        /// <summary>
        /// 线上订单物流发货
        /// </summary>
        [ApiAttr("business.online.order.logistics.sell.add", "线上订单物流发货")]
        public CloudDataEntity AddOnLineOrderLogisticsSell()
        {
            // The factory is created before the connection opens. The business object it returns
            // is created and called only after the using block below has closed.
            var factory = new OmniFactory();

            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            // d_type stays 0 unless the order row supplies a value; ISNULL in the query below also
            // maps a null to 0.
            int d_type = 0;
            using (var db = self.GetDbBase())
            {
                // The courier checks run only when system parameter P1022021 is on; otherwise
                // shipping goes straight to the quantity check.
                if (self.SystemParams.GetBoolean("P1022021"))
                {
                    // The logistics row is keyed by code equal to the order id; an empty or
                    // whitespace courier name stops the operation with an exception.
                    DbObject logistics = db.QueryItem("SELECT * FROM dbo.u_logistics WHERE code = @id", new { id });
                    if (string.IsNullOrWhiteSpace(logistics.GetString("exp_name")))
                    {
                        throw new ResultException("请先选择物流公司，不允许此操作！");
                    }
                    // A mapped menu returns a table name and an unmapped one returns an empty
                    // string, which skips the express-number requirement below.
                    string operType = InintMenuInfo();
                    if (operType != "")
                    {
                        // Looks up the courier, by lookid or by name, among the lookup rows under
                        // code '2004'. Only a value_float of exactly 1 makes the express number
                        // mandatory.
                        DbObject expInfo = db.QueryItem("SELECT TOP 1 a.value_float FROM dbo.b_looksub AS a WHERE a.code = '2004' AND (a.lookid = @exp_name OR a.name = @exp_name)", new { exp_name = logistics.GetString("exp_name") });
                        if (expInfo.GetDecimal("value_float") == 1m)
                        {
                            if (logistics.GetString("exp_number") == "")
                            {
                                self.ShowRaiseMessage("当前类型的快递公司，快递单号必填！");
                            }
                        }
                    }
                }

                // Two per-style totals are built in the same batch: the quantities on the outstock
                // order, and the summed lines of its online orders, excluding orders whose states
                // are -1 or -2. The check query is appended to this text so the temporary tables
                // are still visible when it runs.
                string sql = @"
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock
SELECT b.clothing_id, SUM(b.nums) AS nums
INTO #temp_stock
FROM dbo.u_orderoutstock AS a
INNER JOIN dbo.u_orderoutstocksub AS b ON a.id = b.code
WHERE a.id = @outstockorder_id
GROUP BY b.clothing_id

IF OBJECT_ID('tempdb..#temp_onlie') <> 0 DROP TABLE #temp_onlie
SELECT b.clothing_id, SUM(b.nums) AS nums
INTO #temp_onlie
FROM dbo.u_order_online AS a
INNER JOIN dbo.u_ordersub_online AS b ON a.id = b.code
WHERE a.states != -1 AND a.states != -2
AND a.outstockorder_id = @outstockorder_id
GROUP BY b.clothing_id

";
                // The order's type and its parent outstock order id are read together; the
                // outstock id is the parameter for both temporary tables.
                var info = db.QueryItem(@"SELECT ISNULL(d_type, 0) AS d_type,a.outstockorder_id FROM u_order_online AS a WHERE a.id = @id", new { id });
                d_type = info.GetInt32("d_type");
                // True when any style's shipped total exceeds its outstock total. For example, an
                // outstock quantity of 3 against online lines summing to 4 raises the message; a
                // style missing from either side is not compared, because of the inner join.
                if (db.ExistsSql(sql + "SELECT TOP 1 1 FROM #temp_stock AS a INNER JOIN #temp_onlie AS b ON a.clothing_id = b.clothing_id WHERE b.nums > a.nums", new
                {
                    outstockorder_id = info.GetString("outstockorder_id")
                }))
                {
                    self.ShowRaiseMessage("【系统检查】发货明细不允许大于订单数量！");
                }
            }
            // The integer d_type is cast to OmniBusinessType to pick the channel implementation,
            // and that implementation performs the actual shipping.
            OmniChannelBusiness business = factory.CreateInstance(self, (OmniBusinessType)d_type);
            return business.Sell();
        }

        /// <summary>
        /// 线上订单退回客服
        /// </summary>
        [ApiAttr("business.online.order.item.outcustomer", "线上订单退回客服")]
        public CloudDataEntity OnLineOrderOutCustomer()
        {
            var result = new CloudDataEntity();
            var factory = new OmniFactory();

            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            int d_type = 0;
            using (var db = self.GetDbBase())
            {
                // setdepot_id is read along with d_type because each reject row inserted below
                // carries the order's set depot.
                var info = db.QueryItem("SELECT ISNULL(d_type, 0) AS d_type,a.setdepot_id FROM u_order_online AS a WHERE a.id = @id", new { id });
                d_type = info.GetInt32("d_type");

                // reject_sub arrives as a JSON array of the lines to reject; it is parsed even
                // when the whole order is being rejected.
                DbArray rejectSub = JsonHelper.JsonToDbArray(self.Get("reject_sub").Value);

                // bysub selects a return of only some lines; otherwise the else branch clears any
                // line rejects and the whole order is returned.
                if (self.Get("bysub").ToBool())
                {
                    // Orders held in a WMS warehouse (yswms_state 1) cannot be rejected line by
                    // line.
                    if (db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_order_online AS a WHERE ISNULL(yswms_state, 0) = 1 AND id = @id", new { id }))
                    {
                        self.ShowRaiseMessage("该订单为WMS仓的单据，无法按明细拒单！");
                    }
                    if (rejectSub == null)
                    {
                        self.ShowRaiseMessage("未选择需退回客服明细！");
                    }
                    else if (rejectSub.Count() == 0)
                    {
                        self.ShowRaiseMessage("未选择需退回客服明细！");
                    }

                    //删除拒单
                    db.Execute("DELETE a FROM u_order_online_reject AS a WHERE a.code = @code", new { code = id });
                    foreach (var obj in rejectSub)
                    {
                        // Each selected line gets a new id. An empty depot_id is stored as null,
                        // and check_states becomes 1 only for the exact string "Y" (any other
                        // value gives 0).
                        var param = new
                        {
                            id = self.NewId,
                            code = id,
                            setdepot_id = info.GetString("setdepot_id"),
                            clothing_id = obj.GetString("clothing_id"),
                            nums = obj.GetInt32("nums"),
                            depot_id = obj.GetString("depot_id") == "" ? null : obj.GetString("depot_id"),
                            check_states = obj.GetString("check_states") == "Y" ? 1 : 0,
                        };
                        db.Insert("u_order_online_reject", param);
                    }

                    // With user parameter P1050001 on, the query looks for at least one reject row
                    // whose reject_states is 0 or null. When there is none, the message points the
                    // user to the whole-order button.
                    if (self.UserParams.GetBoolean("P1050001"))
                    {
                        //检查(订单)
                        if (!db.ExistsSql("SELECT TOP 1 1 FROM u_order_online_reject AS a WHERE a.code = @id AND ISNULL(a.reject_states, 0) = 0", new { id }))
                        {
                            self.ShowRaiseMessage("若需拒绝全部明细，则通过【退回客服】按钮！");
                        }
                    }

                    // User parameter P1050011 triggers the same test and message as P1050001
                    // above.
                    if (self.UserParams.GetBoolean("P1050011"))
                    {
                        //检查(订单)
                        if (!db.ExistsSql("SELECT TOP 1 1 FROM u_order_online_reject AS a WHERE a.code = @id AND ISNULL(a.reject_states, 0) = 0", new { id }))
                        {
                            self.ShowRaiseMessage("若需拒绝全部明细，则通过【退回客服】按钮！");
                        }
                    }

                    //检查
                    if (db.ExistsSql(@"
SELECT TOP 1 1
FROM (
	SELECT a.clothing_id,SUM(nums) AS nums
	FROM dbo.u_order_online_reject AS a
	WHERE a.code = @id
	GROUP BY a.clothing_id
) AS a
INNER JOIN (
	SELECT a.clothing_id,SUM(nums) AS nums
	FROM dbo.u_ordersub_online AS a
	WHERE a.code = @id
	GROUP BY a.clothing_id
) AS b ON a.clothing_id = b.clothing_id
WHERE a.nums != b.nums", new { id }))
                    {
                        self.ShowRaiseMessage("系统错误，拒绝明细与单据明细不一致！");
                    }
                }
                else
                {
                    // A whole-order return leaves no line-level reject rows behind for this order.
                    db.Execute("DELETE a FROM u_order_online_reject AS a WHERE a.code = @code", new { code = id });
                }

                // Orders not held in WMS are rejected at once by the channel implementation, with
                // no external call.
                if (!db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_order_online AS a WHERE ISNULL(yswms_state, 0) = 1 AND id = @id", new { id }))
                {
                    OmniChannelBusiness commonbusiness = factory.CreateInstance(self, (OmniBusinessType)d_type);
                    return commonbusiness.Reject();
                }

                // With system parameter P1050001 on, a WMS order whose shortcut is "bbjdwms" gets
                // a cancel request first, and Reject runs only in the success branch.
                if (self.SystemParams.GetBoolean("P1050001"))
                {
                    //根据订单号关联明细(账套)查询匹配仓店名称，再取匹配的店API接口
                    string homeType = GetApiStart(db, id);
                    // GetApiStart returns an empty string when no shortcut is found, which matches
                    // neither WMS name and leads to the final Reject below.
                    if (homeType == "bbjdwms")
                    {
                        var helper = new PostHelper();
                        helper.AddItem("id", id);
                        helper.AddItem("orderType", EnumQmOrderType.Onlineorder.ToString());
                        // The cancel payload carries the order id, the online-order type name and
                        // a fixed moveormsell value of "-1".
                        helper.AddItem("moveormsell", "-1");
                        var entity = helper.Invoke(self, $"bbjdwms.order.cancel", false);
                        if (!entity.Success)
                        {
                            self.ShowRaiseMessage("WMS单据取消失败:" + entity.MessageInfo);
                        }
                        else
                        {
                            OmniChannelBusiness commonbusiness = factory.CreateInstance(self, (OmniBusinessType)d_type);
                            return commonbusiness.Reject();
                        }
                    }
                }

                // System parameter P1050011 does the same as P1050001 but sends the cancel to the
                // "bbxyywms" endpoint.
                if (self.SystemParams.GetBoolean("P1050011"))
                {
                    //根据订单号关联明细(账套)查询匹配仓店名称，再取匹配的店API接口
                    string homeType = GetApiStart(db, id);
                    if (homeType == "bbxyywms")
                    {
                        var helper = new PostHelper();
                        helper.AddItem("id", id);
                        helper.AddItem("orderType", EnumQmOrderType.Onlineorder.ToString());
                        helper.AddItem("moveormsell", "-1");
                        var entity = helper.Invoke(self, $"bbxyywms.order.cancel", false);
                        if (!entity.Success)
                        {
                            self.ShowRaiseMessage("WMS单据取消失败:" + entity.MessageInfo);
                        }
                        else
                        {
                            OmniChannelBusiness commonbusiness = factory.CreateInstance(self, (OmniBusinessType)d_type);
                            return commonbusiness.Reject();
                        }
                    }
                }


                // Reached when neither WMS branch returned, for example when both parameters are
                // off or the shortcut matches neither name.
                OmniChannelBusiness business = factory.CreateInstance(self, (OmniBusinessType)d_type);
                return business.Reject();
            }
        }

        /// <summary>
        /// 线上订单取消发货
        /// </summary>
        [ApiAttr("business.online.order.item.esc", "取消线上订单发货")]
        public CloudDataEntity EscOrderOnline()
        {
            var factory = new OmniFactory();

            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            // dtype says which table the id belongs to: "0" means an outstock order and "1" means
            // an online order.
            string dtype = self.Get("dtype").Value;
            self.CheckStringParams("订单类型", dtype);

            int d_type = 0;
            using (var db = self.GetDbBase())
            {
                DbObject info = new DbObject();
                // For an outstock order, d_type comes from u_orderoutstock, and all online orders
                // under it are scanned for a WMS flag.
                if (dtype == "0")
                {
                    info = db.QueryItem(@"SELECT ISNULL(d_type, 0) AS d_type FROM u_orderoutstock AS a WHERE a.id = @id", new { id });
                    d_type = info.GetInt32("d_type");
                    //检查
                    bool existsWMS = false;
                    // Reads the WMS flag of every online order whose outstock order is this id;
                    // the loop stops at the first one equal to "1".
                    DbArray values = db.Query(@"SELECT ISNULL(yswms_state, 0) AS yswms_state FROM u_order_online AS a WHERE a.outstockorder_id = @id", new { id });
                    foreach (var obj in values)
                    {
                        if (obj.GetString("yswms_state") == "1")
                        {
                            existsWMS = true;
                            break;
                        }
                    }
                    // Any WMS order under the outstock order blocks a whole-order cancel, and the
                    // user is asked to cancel by line instead.
                    if (existsWMS)
                    {
                        self.ShowRaiseMessage("存在WMS仓的发货单据，不允许整单取消,请通过明细取消单据！");
                    }
                }
                else if (dtype == "1")
                {
                    // For an online order, d_type is read from the order itself. Any dtype other
                    // than "0" or "1" leaves d_type at 0.
                    info = db.QueryItem(@"SELECT ISNULL(d_type, 0) AS d_type FROM u_order_online AS a WHERE a.id = @id", new { id });
                    d_type = info.GetInt32("d_type");
                }

                // Looks up the WMS flag by id in u_order_online; when no such WMS order exists,
                // Esc runs directly with no external call.
                if (!db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_order_online AS a WHERE ISNULL(yswms_state, 0) = 1 AND id = @id", new { id }))
                {
                    OmniChannelBusiness commonbusiness = factory.CreateInstance(self, (OmniBusinessType)d_type);
                    return commonbusiness.Esc();
                }

                if (self.SystemParams.GetBoolean("P1050001"))
                {
                    //根据订单号关联明细(账套)查询匹配仓店名称，再取匹配的店API接口
                    string homeType = GetApiStart(db, id);
                    if (homeType == "bbjdwms")
                    {
                        var helper = new PostHelper();
                        helper.AddItem("id", id);
                        helper.AddItem("orderType", EnumQmOrderType.Onlineorder.ToString());
                        helper.AddItem("moveormsell", "-1");
                        var entity = helper.Invoke(self, $"bbjdwms.order.cancel", false);
                        // Unlike the reject flow there is no else here: the code reaches Esc after
                        // the failure branch too, unless ShowRaiseMessage ends the request.
                        if (!entity.Success)
                        {
                            self.ShowRaiseMessage("WMS单据取消失败:" + entity.MessageInfo);
                        }
                        OmniChannelBusiness commonbusiness = factory.CreateInstance(self, (OmniBusinessType)d_type);
                        return commonbusiness.Esc();
                    }
                }

                if (self.SystemParams.GetBoolean("P1050011"))
                {
                    //根据订单号关联明细(账套)查询匹配仓店名称，再取匹配的店API接口
                    string homeType = GetApiStart(db, id);
                    // Same cancel flow as above, but sent to the "bbxyywms" endpoint when system
                    // parameter P1050011 is on.
                    if (homeType == "bbxyywms")
                    {
                        var helper = new PostHelper();
                        helper.AddItem("id", id);
                        helper.AddItem("orderType", EnumQmOrderType.Onlineorder.ToString());
                        helper.AddItem("moveormsell", "-1");
                        var entity = helper.Invoke(self, $"bbxyywms.order.cancel", false);
                        if (!entity.Success)
                        {
                            self.ShowRaiseMessage("WMS单据取消失败:" + entity.MessageInfo);
                        }
                        OmniChannelBusiness commonbusiness = factory.CreateInstance(self, (OmniBusinessType)d_type);
                        return commonbusiness.Esc();
                    }
                }

                OmniChannelBusiness business = factory.CreateInstance(self, (OmniBusinessType)d_type);
                return business.Esc();
            }
        }

        /// <summary>
        /// 线上订单整单重新路由
        /// </summary>
        [ApiAttr("business.outstock.order.reroute", "缺货单整单重新路由")]
        public CloudDataEntity OutstockOrderReRoute()
        {
            var factory = new OmniFactory();

            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            int d_type = 0;
            using (var db = self.GetDbBase())
            {
                // A whole reroute works on the outstock order, so its type is read from
                // u_orderoutstock.
                var info = db.QueryItem($@"SELECT ISNULL(d_type, 0) AS d_type FROM u_orderoutstock AS a WHERE a.id = @id", new { id });
                d_type = info.GetInt32("d_type");
            }
            OmniChannelBusiness business = factory.CreateInstance(self, (OmniBusinessType)d_type);
            // The connection is already closed here; only the captured d_type is used to choose
            // the implementation.
            return business.ReRouteWhole();
        }

        /// <summary>
        /// 线上订单重新路由
        /// </summary>
        [ApiAttr("business.online.order.reroute", "发货单重新路由")]
        public CloudDataEntity OnlineOrderReRoute()
        {
            var factory = new OmniFactory();

            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            int d_type = 0;
            using (var db = self.GetDbBase())
            {
                // Rerouting a single shipment reads its type from u_order_online, unlike the
                // whole-order reroute above.
                var info = db.QueryItem($@"SELECT ISNULL(d_type, 0) AS d_type FROM u_order_online AS a WHERE a.id = @id", new { id });
                d_type = info.GetInt32("d_type");
            }
            OmniChannelBusiness business = factory.CreateInstance(self, (OmniBusinessType)d_type);
            return business.ReRouteSell();
        }

        /// <summary>
        /// 查询发货订单路由日志
        /// </summary>
        [ApiAttr("business.online.order.sell.route.log.get", "获取发货订单路由日志数据")]
        public CloudDataEntity QueryOnLineOrderSellRouteSellLog()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string p_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", p_id);

                var da = new DAOnLineOrder();
                // Returns the routing log for the shipment order id.
                result.Data = JsonHelper.ModelToJson(da.QueryOnLineOrderSellRouteSellLog(db, p_id));
            }
            return result;
        }

        /// <summary>
        /// 外部单据路由
        /// </summary>
        [ApiAttr("business.order.route.do", "缺货订单路由(就全就近规则)")]
        public CloudDataEntity RouteOrder()
        {
            var factory = new OmniFactory();
            string outstockordeId = self.Get("outstockorder_id").Value;
            self.CheckStringParams("单据编号", outstockordeId);
            int d_type = 0;
            int states = 0;
            using (var db = self.GetDbBase())
            {
                // States are read with ISNULL, so a null state counts as 0 and is routed.
                var info = db.QueryItem($@"SELECT ISNULL(d_type, 0) AS d_type,ISNULL(states, 0) AS states FROM u_orderoutstock AS a WHERE a.id = @id", new { id = outstockordeId });
                d_type = info.GetInt32("d_type");
                states = info.GetInt32("states");
            }
            // An outstock order whose state is -2 is not routed; the method then returns null
            // instead of a result entity.
            if (states != -2)
            {
                OmniChannelBusiness business = factory.CreateInstance(self, (OmniBusinessType)d_type);
                return business.Route();
            }
            return null;
        }


        /// <summary>
        /// 查询物流数据
        /// </summary>
        [ApiAttr("business.online.order.logistics.get", "获取订单物流信息数据")]
        public CloudDataEntity QueryOnLineOrderLogisticsSub()
        {
            var result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                string order_id = self.Get("order_id").Value;
                self.CheckStringParams("订单编号", order_id);
            }
            return result;
        }


        /// <summary>
        /// 保存物流数据
        /// </summary>
        [ApiAttr("business.online.order.logistics.save", "保存订单物流信息数据")]
        public CloudDataEntity SaveOnLineOrderLogisticsSub()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAOnLineOrder();
                string id = self.Get("id").Value;
                string get_id = self.Get("get_id").Value;
                string get_name = self.Get("get_name").Value;
                string get_mobile = self.Get("get_mobile").Value;
                string get_province = self.Get("get_province").Value;
                string get_city = self.Get("get_city").Value;
                string get_district = self.Get("get_district").Value;
                string get_street = self.Get("get_street").Value;
                string get_address = self.Get("get_address").Value;
                // All consignee fields except get_id and get_street must be present before
                // geocoding runs.
                self.CheckStringParams("订单编号", id);
                self.CheckStringParams("收货人", get_name);
                self.CheckStringParams("收货手机号", get_mobile);
                self.CheckStringParams("收货省份", get_province);
                self.CheckStringParams("收货市", get_city);
                self.CheckStringParams("收货区", get_district);
                self.CheckStringParams("收货地址", get_address);
                // Only get_address is sent for geocoding; province, city and district are not
                // added to the query string.
                var xy = GetXY(get_address);
                if (xy != null)
                {
                    // The street value is stored in the get_region column, and the coordinates are
                    // turned into strings from the doubles GetXY returns.
                    var param = new
                    {
                        order_id = id,
                        get_id,
                        get_name,
                        get_mobile,
                        get_province,
                        get_city,
                        get_district,
                        get_region = get_street,
                        get_address,
                        st_longitude = (xy["lng"]).ToString(),
                        st_latitude = (xy["lat"]).ToString()
                    };

                    da.SaveOnLineOrderLogisticsSub(db, param);
                }
                else
                {
                    // GetXY returns null after its own failure message, so this branch covers a
                    // failed lookup.
                    self.ShowRaiseMessage("获取地址经纬度失败！");
                }
            }
            return result;
        }

        /// <summary>
        /// 获取订单店铺信息
        /// </summary>
        [ApiAttr("business.online.order.depot.item.get", "获取订单店铺信息")]
        public CloudDataEntity GetOnLineOrderDepotInfo()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string order_id = self.Get("id").Value;
                self.CheckStringParams("订单编号", order_id);
                // Joins the order in u_orderpc to its depot and returns that depot's address
                // fields: province, city, district, street and address line.
                result.Data = JsonHelper.ModelToJson(db.QueryItem(@"
SELECT b.st_province,b.st_city,b.st_district,b.st_street,b.st_add
FROM dbo.u_orderpc AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @order_id", new { order_id }));
            }
            return result;
        }

        /// <summary>
        /// 获取可路由店铺数据
        /// </summary>
        [ApiAttr("business.online.order.route.depot.item.get", "获取可路由店铺信息")]
        public CloudDataEntity GetOnLineRouteDepotInfo()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                //检查
                string id = self.Get("id").Value;
                self.CheckStringParams("订单编号", id);

                string clothingid = self.Get("clothingid").Value;
                self.CheckStringParams("款号", clothingid);

                // Lists depots that could take this style. It excludes the order's own setdepot_id
                // and depot_id, and depots whose paramjson has P1133 set to 'true'. A candidate
                // needs the share and next flags on (a null ec_next_stock counts as on), states 1
                // and positive coordinates. Depots with a confirmed inventory count dated today or
                // later are removed, and so are depots whose zmlockdate plus one day is after
                // today. Stock (p_num) is summed over every b_clothing row whose clothingid
                // matches, and only depots with a positive sum are returned, each with the literal
                // state '0'.
                result.Data = JsonHelper.ModelToJson(db.Query(@"
DECLARE @setdepot_id BIGINT,@depot_id BIGINT
SELECT @setdepot_id = a.setdepot_id,@depot_id = a.depot_id FROM dbo.u_order_online AS a WHERE a.id = @id

--获取店铺参数，不被路由店铺
IF OBJECT_ID('tempdb..#temp_no_route') <> 0 DROP TABLE #temp_no_route
SELECT id AS depot_id
INTO #temp_no_route
FROM dbo.b_depot AS a
WHERE ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name = 'P1133'), 'false') = 'true'

--获取满足条件的仓店
IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;
SELECT ISNULL(b.value_int,0) AS st_level,a.st_longitude,a.st_latitude,
       a.id AS depot_id,a.depotid,a.s_name AS depot_name,0 AS p_num
INTO #data
FROM dbo.b_depot AS a
LEFT JOIN dbo.b_looksub AS b ON (a.st_level = b.name AND b.code = '2007')
WHERE ISNULL(a.stock_share_flag, 0) = 1 
AND ISNULL(a.ec_next_set, 0) = 1
AND ISNULL(a.ec_next_stock, 1) = 1
AND a.states = 1
AND ISNULL(a.st_longitude, -1) > 0
AND ISNULL(a.st_latitude, -1) > 0
AND a.id != @setdepot_id
AND a.id != @depot_id
AND a.id NOT IN (SELECT t1.depot_id FROM #temp_no_route AS t1)

--排除盘点的店铺
DELETE t1
FROM #data AS t1
INNER JOIN (
	SELECT a.depot_id
	FROM dbo.view_u_inventory AS a
	WHERE chk_sure > 0 AND CAST(ISNULL(set_date, '1900-01-01') AS DATE) >= CAST(GETDATE() AS DATE) AND d_type IN (0, 1)
) AS t2 ON t2.depot_id = t1.depot_id

--排除锁帐
DELETE t1
FROM #data AS t1
INNER JOIN (
	SELECT id AS depot_id
	FROM dbo.b_depot
	WHERE CAST(DATEADD(dd,1,ISNULL(zmlockdate,'1900-01-01')) AS DATE) > CAST(GETDATE() AS DATE)
) AS t2 ON t2.depot_id = t1.depot_id

UPDATE a SET a.p_num = b.p_num
FROM #data AS a
INNER JOIN (
	SELECT a.depot_id,SUM(ISNULL(a.p_num, 0)) AS p_num
	FROM dbo.b_stock AS a
	INNER JOIN (
		SELECT b.id AS clothing_id,b.clothingid
		FROM (
			SELECT @clothingid AS clothingid
		) AS a
		INNER JOIN dbo.b_clothing AS b (NOLOCK) ON b.clothingid = a.clothingid
		GROUP BY b.id,b.clothingid
	) AS b ON b.clothing_id = a.clothing_id
	INNER JOIN #data AS c ON c.depot_id = a.depot_id
	GROUP BY a.depot_id
) AS b ON a.depot_id = b.depot_id

SELECT a.depot_id AS id,a.depotid,a.depot_name,a.p_num,'0' AS states
FROM #data AS a
WHERE ISNULL(a.p_num, 0) > 0", new { id, clothingid }));
            }
            return result;
        }

        /// <summary>
        /// 获取地址XY
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private DbObject GetXY(string address)
        {
            try
            {
                // The address is URL-encoded so spaces and non-ASCII characters survive in the
                // geocoding query string.
                var url = string.Format("https://apis.map.qq.com/ws/geocoder/v1/?address={0}&key={1}", HttpUtility.UrlEncode(address), "YOUR_MAP_API_KEY");

                var httpClient = new HttpClient();
                // The request blocks on .Result until the geocoding response text arrives.
                var response = httpClient.GetStringAsync(url).Result;

                var jsonObject = (JObject)JsonConvert.DeserializeObject(response);

                // The coordinates are taken from result.location in the JSON response. A missing
                // key there throws and falls into the catch below.
                var lng = jsonObject["result"]["location"]["lng"].ToString();

                var lat = jsonObject["result"]["location"]["lat"].ToString();

                // Parses the text values into doubles; a parse failure is also caught below.
                double longitude = double.Parse(lng);
                double latitude = double.Parse(lat);
                // The returned DbObject holds only the lng and lat keys, which
                // SaveOnLineOrderLogisticsSub reads.
                var ret = new DbObject();
                ret.Add("lng", longitude);
                ret.Add("lat", latitude);
                return ret;
            }
            catch (Exception)
            {
                // Any failure, from the network, the JSON shape or parsing, shows the message and
                // returns null to the caller.
                self.ShowRaiseMessage("获取地址经纬度失败！");
                return null;
            }
        }

        /// <summary>
        /// 检查是否存在全角
        /// </summary>
        /// <param name="name"></param>
        private void CheckTextStyle(string name)
        {
            // Compares the character count with the byte count under Encoding.Default. If any
            // character takes more than one byte, the counts differ: for example "12.5" is 4 chars
            // and 4 bytes and passes, while a full-width digit in a multibyte code page does not.
            if (name.Length != Encoding.Default.GetByteCount(name))
            {
                self.ShowRaiseMessage("输入的值存在全角，请切换全角/半角输入法！");
            }
        }

        /// <summary>
        /// 初始菜单信息
        /// </summary>
        private string InintMenuInfo()
        {
            // Maps the current menu id to a table name. Any menu not listed returns an empty
            // string, which turns off the express-number requirement in
            // AddOnLineOrderLogisticsSell.
            string operType = "";
            #region 调拔出库-调拔入库-临店出库-临店入库-借出单-归还单-整单取消
            if (self.MenuId == 2001006)
            {
                operType = "u_move";

            }
            else if (self.MenuId == 2001008) //临店出库
            {
                operType = "u_msell";
            }
            else if (self.MenuId == 2001007) //调拔入库
            {
                operType = "u_move";
            }
            else if (self.MenuId == 2001009) //临店入库
            {
                operType = "u_msell";
            }
            else if (self.MenuId == 2001012) //订单发货
            {
                operType = "u_outindentset";
            }
            //借出单
            else if (self.MenuId == 1101018)
            {
                operType = "u_borrow";
            }
            //归还单
            else if (self.MenuId == 1101019)
            {
                operType = "u_borrow";
            }
            else if (self.MenuId == 2001029)//线上订单缺货单
            {
                operType = "u_order_online";
            }
            else if (self.MenuId == 2001034)//发货订单
            {
                operType = "u_order_online";
            }
            #endregion
            return operType;
        }

        /// <summary>
        /// Writes one log row with a new id, the order id as code, the current user and time, the
        /// action name and an optional comment.
        /// </summary>
        private void AddLog(DbBase db, string id, string op_name, string comment = "")
        {
            var da = new DAOnLineOrder();
            da.AddOnLineOrderLog(db, new
            {
                id = self.NewId,
                code = id,
                op_people = self.UserName,
                op_name = op_name,
                op_date = self.GetDate,
                comment
            });
        }

        /// <summary>
        /// 获取店铺API接口
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private string GetApiStart(DbBase db, string id)
        {
            // Returns the by_shortcut value for the order, or an empty string when no row comes
            // back or the field is empty; callers compare it with fixed WMS names.
            var da = new DAOnLineOrder();
            DbObject ret = da.GetApiStart(db, new { id });
            string shortcut = "";
            if (ret != null && ret.Count > 0)
            {
                if (!string.IsNullOrEmpty(ret.GetString("by_shortcut")))
                {
                    shortcut = ret.GetString("by_shortcut");
                }
            }
            return shortcut;
        }
    }
}

/*
 * Builds transfer documents for the still-unfilled lines of a settled customer order. The order
 * and the selected lines are checked first. The lines then go into a temp table, where an edited
 * quantity can only lower the ordered one, and are joined with candidate depots and their stock in
 * further temp tables. In automatic mode (by_auto "0"), all lines go to the single shipping depot
 * named in obj_outstock, either directly or after a stock-shortage check. Otherwise the lines go
 * to one qualifying depot, or are split greedily across depots with one document per depot.
 * CreateOutStockData writes each document into the shared result entity, and a shortage instead
 * returns Tag 996 with a grid of the short lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.Domain;
using BRARINO.WeiXin.DataAccess;
using System.Security.Cryptography;
using Cloud.Public.BusinessLogic.tools;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLOrder : BaseBusiness
    {
        #region 缺货调货单生成
        /// <summary>
        /// 缺货调货单生成
        /// </summary>
        /// <returns></returns>
        [ApiAttr("public.weixin.wholesale.orderbysell.outstock.move", "生成客户订单缺货调货")]
        public CloudDataEntity GenerateOutStockMove()
        {
            // The single result object for the request: every CreateOutStockData call below fills
            // it, and a shortage report sets its Tag and Data in place of a document.
            CloudDataEntity entity = new CloudDataEntity();

            // The four string inputs are each validated with CheckStringParams as soon as they are
            // read; arr_sub is only parsed here and its emptiness is handled by the final else
            // branch.
            string orderId = self.Get("id").Value;
            self.CheckStringParams("单据编号", orderId);
            string reqDepotId = self.Depot_Id;
            self.CheckStringParams("店铺编号", reqDepotId);
            //明细
            var arrSub = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
            string typeName = self.Get("type_name").Value;
            self.CheckStringParams("配货类型", typeName);
            string byAuto = self.Get("by_auto").Value;
            self.CheckStringParams("配货方式", byAuto);

            // Every temp table and query below runs on this one DbBase, which is disposed when the
            // block ends.
            using (DbBase dbase = self.GetDbBase())
            {
                DAOrder order = new DAOrder();

                order.CheckOrderCustom(dbase, orderId);
                var order_item = order.GetOrder(dbase, orderId);
                // Order guards run before anything is written: the order must exist, must be
                // settled (sure not 0) and must not be closed (ov_sure not 1).
                if (order_item.IsEmpty())
                {
                    self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }
                if (order_item.GetInt32("sure") == 0)
                {
                    self.ShowRaiseMessage("当前单据未结算，不允许此操作！");
                }
                if (order_item.GetInt32("ov_sure") == 1)
                {
                    self.ShowRaiseMessage("当前单据已结案，不允许此操作！");
                }
                // Any selected line with a zero or negative quantity rejects the whole request. An
                // empty selection passes this test and is answered by the last else branch
                // instead.
                var arrSubRejectCount = arrSub.Where(x => x.GetInt32("nums") <= 0).ToList().Count;
                if (arrSubRejectCount > 0)
                {
                    throw new ResultException("缺货调货不能存在赠送和退货，请检查勾选明细！");
                }
                //微调转换类型
                arrSub = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(
                    arrSub.Select(p => new
                    {
                        style_id = p.GetString("style_id"),
                        color_id = p.GetString("color_id"),
                        size_id = p.GetString("size_id"),
                        nums = p.GetInt32("nums"),
                        edit_nums = p.GetInt32("edit_nums"),
                        comment = p.GetString("comment"),
                        ck = p.GetInt32("check")
                    }).ToList()));
                if (arrSub.Count > 0)
                {
                    //销售订单明细临时表
                    BulkCopyHelper bulk = new BulkCopyHelper();
                    // arrSub now holds only the seven projected fields, with check renamed to ck,
                    // so the DataTable and the bulk-copied temp table get exactly those columns.
                    DataTable arrSubInfo = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(arrSub));
                    string arrSubTableName = bulk.GetTMPtable(arrSubInfo, self);
                    // An edited quantity may only lower the line quantity. With nums 5: edit_nums
                    // 3 gives 3; edit_nums 8 keeps 5; edit_nums 0 or NULL keeps 5.
                    dbase.Execute(String.Format(@"UPDATE a SET a.nums = CASE WHEN ISNULL(a.edit_nums, a.nums) >= a.nums OR ISNULL(a.edit_nums, a.nums) = 0 THEN a.nums ELSE a.edit_nums END FROM {0} AS a", arrSubTableName));
                    // by_auto "0" takes the automatic path with one fixed shipping depot. Any
                    // other value takes the manual path, which chooses or splits among depots.
                    if (byAuto == "0")
                    {
                        //1.转单,调货类型为[自动],转单发货模式为[调货中心发货]，检查店铺收货信息
                        var objOutStock = JsonHelper.JsonToDbObject(self.Get("obj_outstock").Value);
                        // Receiver details are only demanded when the goods ship from a depot
                        // other than the requesting one. This comparison runs before setdepot_id
                        // is validated below, so an empty value also leads into the receiver
                        // check.
                        if (objOutStock.GetString("setdepot_id") != reqDepotId)
                        {
                            //检测收货人信息(检测是否填写收货信息)
                            bool isLogisticsInfo = dbase.ExistsSql(@"SELECT b.*
FROM u_order AS a
INNER JOIN dbo.u_logistics AS b ON a.id = b.code
WHERE a.id = @id
AND ISNULL(b.get_name, '') != ''
AND ISNULL(b.get_phone, '') != ''
--AND ISNULL(b.get_province, '') != ''
--AND ISNULL(b.get_city, '') != ''
--AND ISNULL(b.get_region, '') != ''
AND ISNULL(b.get_address, '') != ''"
                                                    , new { id = orderId });
                            // On this path, the logistics row for the order must have a non-empty
                            // name, phone and address.
                            if (!isLogisticsInfo)
                            {
                                self.ShowRaiseMessage("收货人等信息必填，请先填写物流信息！");
                            }
                        }
                        //2.检查发货仓店信息
                        string setDepotId = objOutStock.GetString("setdepot_id");
                        self.CheckStringParams("发货仓店", setDepotId);
                        //3.检查调货仓店信息，没有可调仓店提示
                        string depotTable = self.GetTempTable;
                        // InsertDepotData fills depotTable with the candidate depots for the
                        // requesting and shipping depot. An empty table means no transfer depots
                        // are configured.
                        order.InsertDepotData(dbase, depotTable, reqDepotId, setDepotId);
                        if (!dbase.ExistsSql("SELECT TOP 1 1 FROM " + depotTable + " AS a"))
                        {
                            self.ShowRaiseMessage("请联系管理员在【店铺参数】界面配置可以调货的仓店");
                        }
                        DbArray depot_items = dbase.Query("SELECT * FROM " + depotTable + " AS a");
                        //4.生成调货单款信息
                        string outStockSubTableName = self.GetTempTable;
                        //赋值款颜色CODE
                        order.InsertOutStockSubData(dbase, outStockSubTableName, arrSubTableName, order_item.GetString("id"));
                        // If no line still has a positive quantity, the order counts as already
                        // allocated. The DELETE then drops zero or negative rows, so later joins
                        // see only quantities still to transfer.
                        if (!dbase.ExistsSql("SELECT TOP 1 1 FROM " + outStockSubTableName + " WHERE ISNULL(nums, 0) > 0")) {
                            self.ShowRaiseMessage("已配货完成，请勿重新配货！");
                        }
                        dbase.Execute("DELETE a FROM " + outStockSubTableName + " AS a WHERE ISNULL(a.nums, 0) <= 0");
                        //5.调货款数明细(款码任务的条码库存明细表)
                        string stockTable = self.GetTempTable;
                        // Fills stockTable with stock rows for the remaining lines, restricted
                        // here to setDepotId.
                        order.InsertStockData(dbase, stockTable, depotTable, outStockSubTableName, arrSubTableName,orderId , setDepotId);
                        //6.临时存储完整数据
                        string tempOutTable = self.GetTempTable;
                        // Collapses to one row per clothing_id. nums is taken with MAX because the
                        // LEFT JOIN repeats the line once per stock row, while p_num and
                        // scheduling_nums are summed over the matching stock rows. A line with no
                        // stock row keeps NULL sums, which the shortage checks read as 0.
                        dbase.Execute(@"
SELECT a.clothing_id,CAST(MAX(a.nums) AS INT) AS nums,SUM(b.p_num) AS p_num,SUM(b.scheduling_nums) AS scheduling_nums,MAX(a.comment) AS comment,
       MAX(a.style_id) AS style_id,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price
INTO " + tempOutTable + @"
FROM " + outStockSubTableName + @" AS a
LEFT JOIN " + stockTable + @" AS b ON a.clothing_id = b.clothing_id
GROUP BY a.clothing_id");
                        //自动生成调货 转单发货不调数
                        var isHaveStock = false;
                        // isHaveStock becomes true when u_indent or u_moveplan already holds rows
                        // whose cz_id points at this order.
                        if (dbase.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_indent AS b ON a.id = b.cz_id
WHERE a.id = @id", new { id = orderId }))
                        {
                            isHaveStock = true;
                        }
                        if (dbase.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_moveplan AS b ON a.id = b.cz_id
WHERE a.id = @id", new { id = orderId }))
                        {
                            isHaveStock = true;
                        }

                        // Direct creation without a shortage check happens in two cases: parameter
                        // P1001323 is on and the order has no indent or moveplan rows yet, or the
                        // type is 强制 and the shipping depot has d_type 0 or 1. Only this call
                        // passes true as the last argument of CreateOutStockData.
                        var rdsStock = base.SystemParams.GetBoolean("P1001323");
                        if ((rdsStock && isHaveStock == false) || ((typeName == "强制" && dbase.ExistsSql("SELECT TOP 1 1 FROM dbo.b_depot AS a WHERE a.id = @id AND a.d_type IN (0, 1)", new { id = setDepotId }))))
                        {
                            var outstock_items = dbase.Query("SELECT * FROM " + tempOutTable);
                            CreateOutStockData(dbase, order_item, setDepotId, reqDepotId, outstock_items, entity, true);
                        }
                        else
                        {
                            bool isOutStockRestrict = base.SystemParams.GetBoolean("P1001341");//缺货调货库存限制
                            var depotParams = SystemParamsHelper.GetRdsDepotParams(dbase, reqDepotId);
                            // The stock limit is enforced only when three things hold: the
                            // shipping depot differs from the requester, depot parameter P1017 is
                            // off, and system parameter P1001341 is on. In every other case the
                            // document is created without the check.
                            if (objOutStock.GetString("setdepot_id") != reqDepotId && !depotParams.GetBoolean("P1017") && isOutStockRestrict)
                            {
                                // A line is short when summed stock minus its quantity minus
                                // already-scheduled quantity is negative. For example, p_num 10,
                                // nums 4 and scheduling_nums 7 give -1, which counts as short.
                                var isSubRestrict = dbase.ExistsSql("SELECT TOP 1 1 FROM " + tempOutTable + " AS a WHERE ISNULL(a.p_num, 0) - ISNULL(a.nums, 0) - ISNULL(a.scheduling_nums, 0) < 0");
                                if (isSubRestrict)
                                {
                                    // No document is created here. The entity carries Tag 996 and,
                                    // in Data, a grid: Fields defines the columns (name, width,
                                    // field, fixed, group, with the first column grouped by
                                    // count), and Data lists the short lines.
                                    entity.Tag = 996;
                                    DbArray fieldDbJson = new DbArray();
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "款号" }, { "width", 150 }, { "field", "clothingid" }, { "fixed", false }, { "group", "count" } }));
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "款式编号" }, { "width", 120 }, { "field", "styleid" }, { "fixed", false }, { "group", "" } }));
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "款式名称" }, { "width", 110 }, { "field", "style_name" }, { "fixed", false }, { "group", "" } }));
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "颜色编号" }, { "width", 88 }, { "field", "colorid" }, { "fixed", false }, { "group", "" } }));
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "颜色名称" }, { "width", 88 }, { "field", "color_name" }, { "fixed", false }, { "group", "" } }));
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "尺码" }, { "width", 70 }, { "field", "sizeid" }, { "fixed", false }, { "group", "" } }));
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "数量" }, { "width", 50 }, { "field", "nums" }, { "fixed", false }, { "group", "" } }));
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "可配库存" }, { "width", 60 }, { "field", "p_num" }, { "fixed", false }, { "group", "" } }));
                                    fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "排单数" }, { "width", 60 }, { "field", "scheduling_nums" }, { "fixed", false }, { "group", "" } }));
                                    DbObject dbjson = new DbObject();
                                    dbjson.Add("Fields", fieldDbJson);
                                    // Data rows join the clothing, style, color and size tables
                                    // with INNER JOINs, so a short line without matching rows
                                    // there is left out of the grid. Rows are ordered by style,
                                    // color and size order.
                                    dbjson.Add("Data", dbase.Query(@"
SELECT CONVERT(VARCHAR(50),b.id) AS clothing_id,b.clothingid,c.styleid,c.s_name AS style_name,d.colorid,d.colorname AS color_name,e.sizeid,a.nums,a.p_num,a.scheduling_nums,
       CONVERT(VARCHAR(50),b.style_id) AS style_id,CONVERT(VARCHAR(50),b.color_id) AS color_id,CONVERT(VARCHAR(50),b.size_id) AS size_id
FROM " + tempOutTable + @" AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
WHERE ISNULL(a.p_num, 0) - ISNULL(a.nums, 0) - ISNULL(a.scheduling_nums, 0) < 0
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid"));
                                    entity.Data = JsonHelper.ModelToJson(dbjson);
                                }
                                else
                                {
                                    //检测输入款数是否超出仓库存(依次输入款数)
                                    var temp_items = dbase.Query("SELECT * FROM " + tempOutTable);
                                    // All lines of tempOutTable go into one document from
                                    // setDepotId.
                                    CreateOutStockData(dbase, order_item, setDepotId, reqDepotId, temp_items, entity, false);
                                }
                            }
                            else
                            {
                                var temp_items = dbase.Query("SELECT * FROM " + tempOutTable);
                                CreateOutStockData(dbase, order_item, setDepotId, reqDepotId, temp_items, entity, false);
                            }
                        }
                    }
                    else
                    {
                        //2.转单,调货类型为[手动],转单发货模式为[调货中心发货]，检查店铺收货信息
                        self.ShowRaiseMessage("自动配货已取消，请通过手动选仓店配货");
                        //检测收货人信息(检测是否填写收货信息)
                        bool isLogisticsInfo = dbase.ExistsSql(@"SELECT b.*
FROM u_order AS a
INNER JOIN dbo.u_logistics AS b ON a.id = b.code
WHERE a.id = @id
AND ISNULL(b.get_name, '') != ''
AND ISNULL(b.get_phone, '') != ''
AND ISNULL(b.get_province, '') != ''
AND ISNULL(b.get_city, '') != ''
AND ISNULL(b.get_region, '') != ''
AND ISNULL(b.get_address, '') != ''"
                                                    , new { id = orderId });
                        // Here province, city and region must also be non-empty, and the check
                        // applies whatever the depots are.
                        if (!isLogisticsInfo)
                        {
                            self.ShowRaiseMessage("收货人等信息必填，请先填写物流信息！");
                        }

                        //3.检查调货仓店信息，没有可调仓店提示
                        string depotTable = self.GetTempTable;
                        order.InsertDepotData(dbase, depotTable, reqDepotId, "");
                        if (!dbase.ExistsSql("SELECT TOP 1 1 FROM " + depotTable + " AS a"))
                        {
                            self.ShowRaiseMessage("请联系管理员在【店铺参数】界面配置可以调货的仓店");
                        }
                        // The row order of depot_items decides which depot is tried first, both
                        // for the single-depot choice and for the greedy split below.
                        DbArray depot_items = dbase.Query("SELECT * FROM " + depotTable + " AS a");
                        //4.生成调货单款信息
                        string outStockSubTableName = self.GetTempTable;
                        //赋值款颜色CODE
                        order.InsertOutStockSubData(dbase, outStockSubTableName, arrSubTableName, order_item.GetString("id"));
                        if (!dbase.ExistsSql("SELECT TOP 1 1 FROM " + outStockSubTableName + " WHERE ISNULL(nums, 0) > 0")) {
                            self.ShowRaiseMessage("已配货完成，请勿重新配货！");
                        }
                        dbase.Execute("DELETE a FROM " + outStockSubTableName + " AS a WHERE ISNULL(a.nums, 0) <= 0");
                        //5.调货款数明细(款码任务的条码库存明细表)
                        string stockTable = self.GetTempTable;
                        order.InsertStockData(dbase, stockTable, depotTable, outStockSubTableName, arrSubTableName, orderId, "");
                        //6.临时存储完整数据
                        string tempOutTable = self.GetTempTable;
                        // Same aggregation as the automatic path. Here p_num and scheduling_nums
                        // are summed over the stock rows of every candidate depot, so the check
                        // below compares each line against combined stock.
                        dbase.Execute(@"
SELECT a.clothing_id,CAST(MAX(a.nums) AS INT) AS nums,SUM(b.p_num) AS p_num,SUM(b.scheduling_nums) AS scheduling_nums,MAX(a.comment) AS comment,
       MAX(a.style_id) AS style_id,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price
INTO " + tempOutTable + @"
FROM " + outStockSubTableName + @" AS a
LEFT JOIN " + stockTable + @" AS b ON a.clothing_id = b.clothing_id
GROUP BY a.clothing_id");
                        //检测输入款数是否超出仓库存(依次输入款数)
                        var isSubRestrict = dbase.ExistsSql("SELECT TOP 1 1 FROM " + tempOutTable + " AS a WHERE ISNULL(a.p_num, 0) - ISNULL(a.nums, 0) - ISNULL(a.scheduling_nums, 0) < 0");
                        // A shortage against combined stock stops the manual path with the same
                        // grid. In this version the Data rows carry no clothing_id column.
                        if (isSubRestrict)
                        {
                            entity.Tag = 996;
                            DbArray fieldDbJson = new DbArray();
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "款号" }, { "width", 150 }, { "field", "clothingid" }, { "fixed", false }, { "group", "count" } }));
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "款式编号" }, { "width", 120 }, { "field", "styleid" }, { "fixed", false }, { "group", "" } }));
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "款式名称" }, { "width", 110 }, { "field", "style_name" }, { "fixed", false }, { "group", "" } }));
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "颜色编号" }, { "width", 88 }, { "field", "colorid" }, { "fixed", false }, { "group", "" } }));
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "颜色名称" }, { "width", 88 }, { "field", "color_name" }, { "fixed", false }, { "group", "" } }));
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "尺码" }, { "width", 70 }, { "field", "sizeid" }, { "fixed", false }, { "group", "" } }));
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "数量" }, { "width", 50 }, { "field", "nums" }, { "fixed", false }, { "group", "" } }));
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "可配库存" }, { "width", 60 }, { "field", "p_num" }, { "fixed", false }, { "group", "" } }));
                            fieldDbJson.Add(new DbObject(new Dictionary<string, object>() { { "name", "排单数" }, { "width", 60 }, { "field", "scheduling_nums" }, { "fixed", false }, { "group", "" } }));
                            DbObject dbjson = new DbObject();
                            dbjson.Add("Fields", fieldDbJson);
                            dbjson.Add("Data", dbase.Query(@"
SELECT b.clothingid,c.styleid,c.s_name AS style_name,d.colorid,d.colorname AS color_name,e.sizeid,a.nums,a.p_num,a.scheduling_nums,
       CONVERT(VARCHAR(50),b.style_id) AS style_id,CONVERT(VARCHAR(50),b.color_id) AS color_id,CONVERT(VARCHAR(50),b.size_id) AS size_id
FROM " + tempOutTable + @" AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
WHERE ISNULL(a.p_num, 0) - ISNULL(a.nums, 0) - ISNULL(a.scheduling_nums, 0) < 0
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid"));
                            entity.Data = JsonHelper.ModelToJson(dbjson);
                        }
                        else
                        {
                            // rejectItems carries depot_id and clothing_id pairs to skip. In the
                            // single-depot step any depot with a reject row is passed over; in the
                            // split step only the matching depot and clothing pair is skipped.
                            DbArray rejectItems = order.GetRejectItems(dbase, order_item.GetString("id"), typeName);
                            // Stock rows from GetStockItems with flag 0. If any exist, the whole
                            // order may be sent from one depot.
                            DbArray depotItems = order.GetStockItems(dbase, outStockSubTableName, stockTable, 0);
                            //1.检查仓店可否全部配完,是：转出库单
                            if (depotItems.Count > 0)
                            {
                                // Walks depots in depot_items order and picks the first one that
                                // has no reject rows and appears in depotItems. All lines then go
                                // into one document from that depot.
                                foreach (var dpt_item in depot_items)
                                {
                                    var isRejectLineItem = rejectItems.Where(p => p.GetString("depot_id") == dpt_item.GetString("depot_id"));
                                    if (isRejectLineItem != null && isRejectLineItem.Count() > 0)
                                    {
                                        continue;
                                    }

                                    foreach (var item in depotItems)
                                    {
                                        if (item.GetString("depot_id") == dpt_item.GetString("depot_id"))
                                        {
                                            var temp_items = dbase.Query("SELECT * FROM " + tempOutTable);
                                            CreateOutStockData(dbase, order_item, dpt_item.GetString("depot_id"), reqDepotId, temp_items, entity, false);
                                            // Returns right after the first document, so at most
                                            // one depot is used in this step.
                                            return entity;
                                        }
                                    }
                                }
                            }
                            //2.仓店可能无法全部配完，但是可能配完了部分生成调货单依次配货
                            Dictionary<string, DbArray> groupOrderDepot = new Dictionary<string, DbArray>();
                            // Per-depot stock rows with p_num and scheduling_nums, from
                            // GetStockItems with flag 1, used for the greedy split.
                            depotItems = order.GetStockItems(dbase, outStockSubTableName, stockTable, 1);
                            // Each row's nums is the quantity still unallocated for that line; the
                            // loop below decrements it in place.
                            var outSubItems = dbase.Query("SELECT * FROM " + outStockSubTableName + " AS a");
                            foreach (DbObject clothingItem in outSubItems)
                            {
                                string clothingId = clothingItem.GetString("clothing_id");
                                string styleId = clothingItem.GetString("style_id");
                                int nums = clothingItem.GetInt32("nums");
                                string comment = clothingItem.GetString("comment");
                                decimal j_cost = clothingItem.GetDecimal("j_cost");
                                decimal j_price = clothingItem.GetDecimal("j_price");
                                decimal x_price = clothingItem.GetDecimal("x_price");
                                decimal discount = clothingItem.GetDecimal("discount");
                                decimal s_price = clothingItem.GetDecimal("s_price");
                                foreach (DbObject dpt_item in depot_items)
                                {
                                    string setDepotId = dpt_item.GetString("depot_id");
                                    // Once a line is fully allocated, the remaining depots are not
                                    // visited.
                                    if (clothingItem.GetInt32("nums") == 0)
                                    {
                                        break;
                                    }
                                    //查看是否赠品
                                    var isRejectLineItem = rejectItems.Where(p => p.GetString("depot_id") == setDepotId&&p.GetString("clothing_id") == clothingId);
                                    // Skips this depot for this clothing only; other lines may
                                    // still draw from it.
                                    if (isRejectLineItem != null && isRejectLineItem.Count() > 0)
                                    {
                                        continue;
                                    }

                                    foreach (DbObject depot_dept in depotItems)
                                    {
                                        if (clothingItem.GetInt32("nums") == 0)
                                        {
                                            break;
                                        }
                                        // A depot row qualifies when it matches the depot and the
                                        // clothing and its free stock (p_num minus
                                        // scheduling_nums) is positive.
                                        if (depot_dept.GetString("depot_id") == setDepotId && depot_dept.GetString("clothing_id") == clothingId && (depot_dept.GetInt32("p_num") - depot_dept.GetInt32("scheduling_nums")) > 0)
                                        {
                                            //仓店有库存
                                            DbObject dic_rse = new DbObject();
                                            dic_rse.Set("clothing_id", clothingId);
                                            // Takes the lesser of free stock and the remaining
                                            // need. For example, a need of 5 with depot A free 3
                                            // gives A 3 and leaves 2; depot B free 4 then gives B
                                            // 2, and the line is done.
                                            dic_rse.Set("nums", Math.Min(depot_dept.GetInt32("p_num") - depot_dept.GetInt32("scheduling_nums"), clothingItem.GetInt32("nums")));
                                            // Only positive free stock and a positive remaining
                                            // need reach this point, so the minimum should be
                                            // above 0; this guard stops the request otherwise.
                                            if (!(dic_rse.GetInt32("nums") > 0))
                                            {
                                                self.ShowRaiseMessage("分配的数量小于0，不允许此操作！");
                                            }
                                            // Appends to the depot's existing allocation list, or
                                            // starts a new list on that depot's first allocation.
                                            if (groupOrderDepot.ContainsKey(setDepotId))
                                            {
                                                DbArray dic_rse_item = groupOrderDepot[setDepotId];
                                                dic_rse_item.Add(dic_rse);
                                            }
                                            else
                                            {
                                                DbArray dic_rse_item = new DbArray();
                                                dic_rse_item.Add(dic_rse);
                                                groupOrderDepot.Add(setDepotId, dic_rse_item);
                                            }
                                            //扣减当前款数
                                            clothingItem.Set("nums", clothingItem.GetInt32("nums") - dic_rse.GetInt32("nums"));
                                        }
                                    }

                                }

                            }

                            //检测款码任务条码是否存在库存不足
                            foreach (DbObject clothingItem in outSubItems)
                            {
                                // Any line with quantity left over could not be covered by free
                                // stock in the non-skipped depots. The check runs after allocation
                                // but before any document is created in this step.
                                if (clothingItem.GetInt32("nums") > 0)
                                {
                                    self.ShowRaiseMessage("库存不足，无法调货！");
                                }
                            }
                            //循环创建条码数据集
                            DbArray temp_array = new DbArray();
                            // Creates one document per depot that received at least one
                            // allocation.
                            foreach (var item in groupOrderDepot)
                            {
                                // Reduces the allocation to clothing_id and nums and bulk-copies
                                // it into its own temp table for the join below.
                                DbArray depotClothingItem = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(item.Value.Select(p => new { clothing_id = p.GetString("clothing_id"), nums = p.GetInt32("nums") }).ToList()));
                                //创建条码临时表
                                BulkCopyHelper bulk2 = new BulkCopyHelper();
                                DataTable depotClothingInfo = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(depotClothingItem));
                                string depotClothingTableName = bulk2.GetTMPtable(depotClothingInfo, self);
                                // The join keeps style, comment and price fields from the
                                // aggregated line but takes nums from this depot's allocation.
                                // Lines not allocated to this depot drop out through the INNER
                                // JOIN.
                                DbArray temp_items = dbase.Query(@"
SELECT a.clothing_id,a.style_id,CAST(b.nums AS INT) AS nums,a.comment,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM " + tempOutTable + @" AS a
INNER JOIN " + depotClothingTableName + @" AS b ON a.clothing_id = b.clothing_id");
                                // Each depot's document ships only its own allocated quantities to
                                // the requesting depot.
                                CreateOutStockData(dbase, order_item, item.Key, reqDepotId, temp_items, entity, false);
                            }
                            // Ends the split path once every depot group has a document in the
                            // entity.
                            return entity;
                        }

                    }
                }
                else
                {
                    // Reached when the selection is empty, since the quantity check above lets an
                    // empty list through.
                    self.ShowRaiseMessage("请勾选明细！");
                }
            }

            // Returns the entity as filled by whichever path ran: documents from
            // CreateOutStockData, or the Tag 996 shortage grid.
            return entity;
        }
        #endregion


    }
}

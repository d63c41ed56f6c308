/*
 * Serves the API endpoints for inventory count bills: a cashier set and a wholesale set. Each
 * public method opens a DbBase from the inherited self in a using block and reads its inputs from
 * self.Get, the JSON in self.Data, or self.Params. It checks the required strings with
 * CheckStringParams, then calls DAInventory or runs inline SQL against u_inventory (the bill
 * header), u_inventorystyle (one row per style) and u_inventorysub (quantities per clothing item).
 * The reply is a CloudDataEntity whose Data holds JSON; paged queries also put a page count in
 * RecordCount. Most cashier methods that change a bill first call the private CheckBillStates, and
 * detail edits then recompute the style and header quantity totals.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.form;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace BRARINO.WeiXin.BusinessLogic
{
   /// <summary>
   /// The class attribute labels the whole group, and each public method's ApiAttr gives its route
   /// name and display label. Methods rely on the inherited self for request values, user info,
   /// system parameters and new ids.
   /// </summary>
   [ApiAttr("盘点单管理")]
 public class BLInventory: BaseBusiness
    {
        /// <summary>
        /// 获取盘点字段列
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.fields.get", "盘点字段列查询")]
        public CloudDataEntity GetCashierInventoryFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                 // Gives the by_st_wl column a value list, so a stored 0 is shown as "否" and a 1
                 // as "是". GetCashierInventoryById folds by_st_wl to exactly 0 or 1 to match this
                 // list.
                 DbArray xuanze = new DbArray
          {
              new DbObject { { "code", 0 }, { "name", "否" } },
              new DbObject { { "code", 1 }, { "name", "是" } }
          };
                // fromtype sorts the column definitions into three groups: 1 for header fields
                // such as the date, type and comment; 2 for the count, difference and amount
                // totals; 3 for the creator, checker and poster names and times. Rows with no
                // fieldwidth leave it at the entity's default.
                List<CashierFieldsEntity> dataInfo = new List<CashierFieldsEntity>();
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100002", fieldname = "set_date", fieldlabel = "盘点日期", fieldwidth = 50, fieldtype = CashierFieldsEntity.FieldEntity.DateTime 
                });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100003", fieldname = "selltype", fieldlabel = "盘点类型", fieldwidth = 50 });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 1,fieldid = "100004", fieldname = "by_st_wl", fieldlabel = "排除物料", fieldwidth = 50,show_value =xuanze});
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100005", fieldname = "bill", fieldlabel = "自编号", fieldwidth = 100 });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100006", fieldname = "comment", fieldlabel = "备注", fieldwidth = 100 });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100015", fieldname = "znums", fieldlabel = "盘点数"});
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100016", fieldname = "cy_nums", fieldlabel = "差异数" });
                dataInfo.Add(new CashierFieldsEntity() { fromtype =2, fieldid = "100019", fieldname = "xpsums", fieldlabel = "现价金额"});
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100020", fieldname = "cr_name", fieldlabel = "创建人", fieldwidth = 43 });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100021", fieldname = "cr_date", fieldlabel = "创建时间", fieldwidth = 57 });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100022", fieldname = "chk_name", fieldlabel = "审核人", fieldwidth = 43 });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100023", fieldname = "chk_date", fieldlabel = "审核时间", fieldwidth = 57 });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100024", fieldname = "sure_name", fieldlabel = "登账人", fieldwidth = 43 });
                dataInfo.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100025", fieldname = "sure_date", fieldlabel = "登账时间", fieldwidth = 57 });
                // The order of the Add calls is the order of the entries in the serialized JSON
                // array.
                entity.Data = JsonHelper.ModelToJson(dataInfo);

            }
            return entity;
        }
        /// <summary>
        /// 获取盘点数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.item.get", "查询盘点数据")]
        public CloudDataEntity GetCashierInventoryData()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The depot comes from the session's Depot_Id, not from the request, so the list
                // is scoped to the caller's store.
                string id = self.Depot_Id;
                self.CheckStringParams("店铺编号", id, true, 301);
                DAInventory dao = new DAInventory();
                DbPageTable pageTable = new DbPageTable();
                DbObject sysParams = self.SystemParams;
                // Page size comes from system parameter P1001302, and a value of 0 falls back to
                // 20. The same rule is used in GetCashierInventorySubInfo, so both lists page
                // alike.
                int pageSize = sysParams.GetInt32("P1001302");
                if (pageSize == 0) { pageSize = 20; }
                // pageindex is passed on as received; DAInventory decides whether it counts from 0
                // or from 1.
                int pageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;
                BLPubWeixin bl = new BLPubWeixin();
                bl.ReturnExactParams(self.Params);
                // byemp picks the user-info field that becomes Params.UserId for the query:
                // employeid when true, userid_auto otherwise. The DAO reads it through
                // self.Params.
                bool se= self.Get("byemp").ToBool();

                if (se)
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");

                }
                // The DAO returns a filled page table that replaces the empty one built above.
                pageTable = dao.GetCashierInventoryData(db, pageTable, sysParams, self.Params);
                entity.Data = pageTable.ToJson();
                // Turns the record count into a page count by rounding up: 45 records at 20 per
                // page gives (45+19)/20 = 3, 40 gives 59/20 = 2, and 0 records gives 0.
                entity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }
            return entity;
        }
        /// <summary>
        /// 获取盘点汇总明细选项
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.group.sub.get", "获取盘点明细汇总条件")]
        public CloudDataEntity GetCashierInventorySubGroup()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // These three strings are the only filter_group values that
                // GetCashierInventorySubFields and DeleteCashierInventorySubInfo recognise. They
                // are compared literally, so any rename must be made in all three places.
                List<string> groups = new List<string>();
                groups.Add("款式");
                groups.Add("款色");
                groups.Add("款号");
                entity.Data = JsonHelper.ModelToJson(groups);
            }
            return entity;
        }


        /// <summary>
        /// 获取盘点明细表格字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.fields.sub.get", "获取盘点明细表格字段")]
        public CloudDataEntity GetCashierInventorySubFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbObject sysParams = self.SystemParams;
                // System parameter P1001304 is copied into the request params under filter_price,
                // where later code reading self.Params can see it.
                string filter_price = sysParams.GetString("P1001304");
                self.Params.Set("filter_price", filter_price, CloudDataType.cdtString);
                List<CashierSubFieldsEntity> fields = new List<CashierSubFieldsEntity>();
                // P1001315 decides the price column. When it is empty, "销售价" or "定价", a dj_price
                // column is added. When it is "不显示", that column is left out and dj_price is also
                // removed from the quantity column's sort list.
                string p1001315 = sysParams.GetString("P1001315");
                // The three group blocks build nested column sets. "款式" shows style columns, "款色"
                // adds the two color columns, and "款号" adds color plus size. Because each block
                // tests the same value, at most one block runs.
                if (self.Params.Get("filter_group").Value == "款式")
                {
                    // The first column is a fixed button column whose single control has type
                    // "del" and text "删除".
                    fields.Add(new CashierSubFieldsEntity()
                    {
                        Name = "操作",
                        Width = 70,
                        Field = "button",
                        Click = true,
                        Fixed = true,
                        Level = "",
                        Type = "button",
                        Control = new DbArray() { 
                        new DbObject(new Dictionary<string,object>(){
                         { "control_type","del"}, 
                         { "control_text","删除"}})}
                    });
                    fields.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = false, Fixed = true, Type = "image" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    // Sort_Name lists the fields sorted together with quantity. With P1001315 =
                    // "不显示" it is "nums,xpsums"; with any other value it is
                    // "nums,dj_price,xpsums".
                    fields.Add(new CashierSubFieldsEntity() { Name = "数量", Width = 90, Field = "nums", Click = false, Sort = true, Sort_Name = "nums," + (p1001315 == "不显示" ? "" : "dj_price,") + "xpsums" });

                    // Both the blank/"销售价" branch and the "定价" branch add the same dj_price column
                    // labelled "销售价". Only "不显示" adds nothing, and an unrecognised value also adds
                    // nothing.
                    if (string.IsNullOrWhiteSpace(p1001315) || p1001315 == "销售价")
                    {
                        fields.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                    }
                    else if (p1001315 == "定价")
                    {
                        fields.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                    }
                    else if (p1001315 == "不显示")
                    {

                    }
                    // The current-price and current-amount columns come after the optional price
                    // column in every group.
                    fields.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                }
                // Same layout as the "款式" block, with color id and color name inserted after the
                // style columns and marked Level "颜色".
                if (self.Params.Get("filter_group").Value == "款色")
                {
                    fields.Add(new CashierSubFieldsEntity()
                    {
                        Name = "操作",
                        Width = 70,
                        Field = "button",
                        Click = true,
                        Fixed = true,
                        Level = "",
                        Type = "button",
                        Control = new DbArray() { 
                        new DbObject(new Dictionary<string,object>(){
                         { "control_type","del"}, 
                         { "control_text","删除"}})}
                    });
                    fields.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = false, Fixed = true, Type = "image" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "颜色编号", Width = (77), Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "颜色名称", Width = (77), Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "数量", Width = (90), Field = "nums", Click = false, Sort = true, Sort_Name = "nums," + (p1001315 == "不显示" ? "" : "dj_price,") + "xpsums" });
                    if (string.IsNullOrWhiteSpace(p1001315) || p1001315 == "销售价")
                    {
                        fields.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                    }
                    else if (p1001315 == "定价")
                    {
                        fields.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = 90, Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                    }
                    else if (p1001315 == "不显示")
                    {

                    }
                    fields.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                }
                // The finest grouping adds a size column, which has no Level, after the color
                // columns.
                if (self.Params.Get("filter_group").Value == "款号")
                {
                    fields.Add(new CashierSubFieldsEntity()
                    {
                        Name = "操作",
                        Width = 70,
                        Field = "button",
                        Click = true,
                        Fixed = true,
                        Level = "",
                        Type = "button",
                        Control = new DbArray() { 
                        new DbObject(new Dictionary<string,object>(){
                         { "control_type","del"}, 
                         { "control_text","删除"}})}
                    });
                    fields.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = false, Fixed = true, Type = "image" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "尺码", Width = 60, Field = "sizeid", Click = false, Sort = true, Fixed = true, Align = "left" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "数量", Width = (90), Field = "nums", Click = false, Sort = true, Sort_Name = "nums," + (p1001315 == "不显示" ? "" : "dj_price,") + "xpsums" });
                    if (string.IsNullOrWhiteSpace(p1001315) || p1001315 == "销售价")
                    {
                        fields.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = (90), Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                    }
                    else if (p1001315 == "定价")
                    {
                        fields.Add(new CashierSubFieldsEntity() { Name = "销售价", Width = (90), Field = "dj_price", Click = false, Sort = true, Sort_Name = "dj_price" });
                    }
                    else if (p1001315 == "不显示")
                    {

                    }
                    fields.Add(new CashierSubFieldsEntity() { Name = "现价", Width = (90), Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    fields.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = (110), Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                }
                // The list is empty only when filter_group is missing or matches none of the three
                // group names. In that case the message is raised instead of returning an empty
                // column set.
                if (fields.Count <=0)
                {
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                }

                entity.Data = JsonHelper.ModelToJson(fields);
            }
            return entity;
        }

        /// <summary>
        /// 查询盘点明细列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.data.sub.get", "获取盘点明细表格数据")]
        public CloudDataEntity GetCashierInventorySubInfo()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAInventory dao = new DAInventory();
                DbPageTable pageTable = new DbPageTable();
                // The request's id is the bill being listed, and it must be non-blank.
                string code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                DbObject sysParams = self.SystemParams;
                int pageSize = sysParams.GetInt32("P1001302");
                if (pageSize == 0) { pageSize = 20; }
                // P1001315 is passed to the DAO through self.Params under the same key, so the
                // detail query can follow the same price-display setting as the column layout.
                string filter_price = sysParams.GetString("P1001315");
                self.Params.Set("P1001315", filter_price, CloudDataType.cdtString);
                int pageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;
                pageTable = dao.GetCashierInventorySubInfo(db, pageTable, self.Params);
                DbArray In_data = pageTable.Data;
                // Rewrites each non-empty image_url into a full address. For example, "a.jpg"
                // becomes the configured UpdateUrl followed by "/UploadFiles/styleimage/a.jpg".
                // Rows with an empty or null name are left unchanged.
                foreach (var arry in In_data)
                {
                    if (arry.GetString("image_url")!="" && arry.GetString("image_url") != null)
                    {
                        var image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + arry.GetString("image_url");
                        arry.Set("image_url", image_url);
                    }
                }
                entity.Data = pageTable.ToJson();
                // Same rounded-up page count as in GetCashierInventoryData, based on the same page
                // size.
                entity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }
            return entity;
        }
        /// <summary>
        ///按款获取盘点数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.data.style.get", "按款获取盘点明细表格数据")]
        public CloudDataEntity GetCashierInventorySubInfoByStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
               
                DAInventory dao = new DAInventory();
                string code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                string style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id, true, 301);
                // Sums the counted quantity of one style on one bill for each color and size,
                // casting the ids to text. The rows have the shape color_id, size_id, nums, which
                // is what SaveCashierInventorySubInfo expects in data_sub.
                entity.Data = JsonHelper.ModelToJson(
                    db.Query(@"
SELECT CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       SUM(a.nums) AS nums
FROM dbo.u_inventorysub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id AND b.style_id = @style_id
GROUP BY b.color_id,b.size_id", new { id = code, style_id = style_id
}));
            }
            return entity;
        }
        /// <summary>
        /// 保存盘点明细数据，重新汇总数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.data.sub.save", "修改盘点明细表格数据")]
        public CloudDataEntity SaveCashierInventorySubInfo()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
               DAInventory dao = new DAInventory();
                string code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                string style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id, true, 301);
                // Stops here if the bill is missing, checked or posted, before any rows are
                // deleted.
                CheckBillStates(db,code);
                string data = this.self.Get("data_sub").Value;
                // A blank payload is refused, since the SQL below deletes the style's current rows
                // before inserting new ones.
                if (string.IsNullOrWhiteSpace(data))
                {
                    self.ShowRaiseMessage("明细数据为空，无法修改！");
                }
                // data_sub is a JSON array of color, size and quantity items for the one style
                // named in style_id.
                DbArray data_sub = JsonHelper.JsonToDbArray(data);
                string temp_table = self.GetTempTable;
                // The scratch table has only color_id, size_id and nums, and the ids are BIGINT,
                // so each item's ids must convert to integers when inserted.
                db.Execute(@"CREATE TABLE " + temp_table + "(color_id BIGINT,size_id BIGINT,nums INT)");
                db.InsertDbArry(temp_table, data_sub);
                // Replaces one style's counts on the bill. Input is summed per color and size into
                // #temp; for example, (red,M,2) and (red,M,3) become one row of 5. The style's
                // existing u_inventorystyle and u_inventorysub rows are deleted, then one style
                // row is inserted with boxid 'CZ' plus a five-digit row number; since #temp holds
                // a single style, this is 'CZ00001'. Sub rows are then inserted by matching
                // b_clothing on style, color and size, so combinations with no clothing record are
                // dropped. Each sub row's style_code is the new style row's id.
                db.Execute(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT @style_id AS style_id,a.color_id,a.size_id,SUM(a.nums) AS nums
INTO #temp
FROM "+ temp_table + @" AS a
GROUP BY a.color_id,a.size_id

DELETE a
FROM dbo.u_inventorystyle AS a
WHERE a.code = @code AND a.style_id = @style_id;

DELETE a 
FROM dbo.u_inventorysub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
WHERE a.code = @code AND b.style_id = @style_id;

--款式明细
INSERT INTO dbo.u_inventorystyle(id,code,boxid,style_id,nums)
SELECT dbo.func_newid() AS id,@code AS code,
       'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER() OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       a.style_id,SUM(a.nums) AS nums
FROM #temp AS a
GROUP BY a.style_id;

--数量明细
INSERT INTO dbo.u_inventorysub(id,code,style_code,clothing_id,nums)
SELECT dbo.func_newid(),@code AS code,MAX(c.id) AS style_code,b.id AS clothing_id,SUM(a.nums) AS nums
FROM #temp AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id AND a.size_id = b.size_id
INNER JOIN dbo.u_inventorystyle AS c ON a.style_id = c.style_id
WHERE c.code = @code
GROUP BY b.id;", new { code = code, style_id = style_id});
                // Resets the header's znums to the sum of every sub row on the bill. Because of
                // the LEFT JOIN, a bill left with no sub rows gets NULL rather than 0.
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_inventory AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_inventorysub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new { id =code});
                //刷新价格；
                BLStylePriceRefreshPublic blPrice = new BLStylePriceRefreshPublic(self.Params);
                // Refreshes prices for this bill. The numeric third argument differs by caller:
                // 2001013 here, self.MenuId in DiffCashierInventory and 1020113 in
                // AddWholeSaleInventory.
                blPrice.RefreshPricePublic(db, code, 2001013);

            }
            return entity;
        }


        /// <summary>
        /// 删除盘点明细数据，重新汇总数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.data.sub.del", "删除盘点明细表格数据")]
        public CloudDataEntity DeleteCashierInventorySubInfo()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAInventory dao = new DAInventory();
                string code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                // Rejects missing, checked or posted bills before the transaction starts.
                CheckBillStates(db, code);
                // Unlike the id, the row selectors are read from the JSON body in self.Data.
                DbObject param = JsonHelper.JsonToDbObject(this.self.Data);

                string group = param.GetString("filter_group");
                string style_id = param.GetString("style_id");
                string color_id = param.GetString("color_id");
                string size_id = param.GetString("size_id");
                // The deletes and the total recalculations below share one transaction, so the
                // style and header totals are committed together with the removed rows.
                db.BeginTransaction();
                // filter_group sets how wide the delete is: a whole style, one color of a style,
                // or a single style, color and size. Only the ids that level needs are checked as
                // required. Any other value deletes nothing, but the totals are still recomputed.
                switch (group)
                {
                    case "款式":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        // The same anonymous parameter object is passed in every case; the SQL
                        // uses only the names it references.
                        db.Execute(@"
DELETE a 
FROM dbo.u_inventorysub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id", new { id = code, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                    case "款色":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        self.CheckStringParams("颜色编号", color_id, true, 301);
                        db.Execute(@"
DELETE a 
FROM dbo.u_inventorysub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id", new { id = code, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                    case "款号":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        self.CheckStringParams("颜色编号", color_id, true, 301);
                        self.CheckStringParams("尺码编号", size_id, true, 301);
                        db.Execute(@"
DELETE a 
FROM dbo.u_inventorysub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id 
AND b.size_id = @size_id", new { id = code, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                }
                // Recomputes each style row's nums from the sub rows that remain. Styles with no
                // sub rows left get NULL through the LEFT JOIN, which the next statement relies
                // on.
                db.Execute(@"
UPDATE a SET a.nums = b.nums
FROM dbo.u_inventorystyle AS a
LEFT JOIN (
	SELECT a.code,b.style_id,SUM(a.nums) AS nums
	FROM dbo.u_inventorysub AS a
	INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
	WHERE a.code = @id
	GROUP BY a.code,b.style_id
) AS b ON a.code = b.code AND a.style_id = b.style_id
WHERE a.code = @id", new { id = code});
                // Removes style rows whose total is now NULL or 0, so a style that has been fully
                // deleted disappears from the bill.
                db.Execute(@"DELETE a FROM dbo.u_inventorystyle AS a WHERE a.code = @id AND ISNULL(a.nums, 0) = 0", new { id = code });
                // Same header total refresh as in SaveCashierInventorySubInfo, run after the style
                // rows are settled.
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_inventory AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_inventorysub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new { id = code });
                db.Commit();
            }
            return entity;
        }
        /// <summary>
        /// 按单查询盘点主单数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.byid.get", "按单查询盘点主单数据")]
        public CloudDataEntity GetCashierInventoryById()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DbObject sysParams = self.SystemParams;
                // P1001315 here decides only whether the dj_sums column is added to the query.
                string p1001315 = sysParams.GetString("P1001315");
                StringBuilder SqlDbObject = new StringBuilder();
                // Builds one header row per bill. The LEFT JOIN to u_inventorysub lets a bill with
                // no detail still return, with NULL sums, while the INNER JOIN to b_depot returns
                // nothing if the depot row is missing. For example, details of 3 at x_price 10 and
                // 2 at x_price 20 give znums 5 and xpsums 70. The second set_date is formatted as
                // yyyy-mm-dd by CONVERT style 126. dj_sums is added only when P1001315 is blank or
                // "销售价"; it counts only lines whose matching style-and-color follow price (d_type
                // 1, same depot) is non-zero.
                SqlDbObject.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(100)) AS id,
       MAX(a.states) AS states,
       MAX(a.chk_sure) AS chk_sure,
       MAX(a.chk_date) AS chk_date,
       MAX(a.sure) AS sure,
       MAX(a.sure_date) AS sure_date,
       MAX(a.set_date) AS set_date,
       MAX(a.selltype) AS selltype,
       MAX(a.code) AS code,
       MAX(a.bill) AS bill,
       MAX(CASE WHEN ISNULL(a.by_st_wl, 0) = 0 THEN 0 ELSE 1 END) AS by_st_wl,
       MAX(CONVERT(VARCHAR(10), a.set_date, 126)) AS set_date,
       MAX(CAST(c.merchant_id AS VARCHAR(100))) AS merchant_id,
       MAX(CAST(a.depot_id AS VARCHAR(100))) AS depot_id,
       MAX(c.depotid) AS depotid,
       MAX(c.s_name) AS depot_name,
       MAX(a.comment) AS comment,
       SUM(b.nums) AS znums,
       SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums
	   " + (string.IsNullOrWhiteSpace(p1001315) || p1001315 == "销售价" ? @",CAST(SUM(CASE WHEN ISNULL(e.s_price, 0) != 0 THEN e.s_price * b.nums ELSE 0 END) AS FLOAT) AS dj_sums" : @"") + @"
FROM dbo.u_inventory AS a
LEFT JOIN dbo.u_inventorysub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN b_clothing AS d ON b.clothing_id = d.id
LEFT JOIN s_followpricestyc AS e ON e.d_type = 1 AND e.depot_id = a.depot_id AND d.style_id = e.style_id AND d.color_id = e.color_id
WHERE a.id = @id
GROUP BY a.id");
                DbObject dataInfo = db.QueryItem(SqlDbObject.ToString(), new { id = id });
                entity.Data = JsonHelper.ModelToJson(dataInfo);
            }

            return entity;
        }
        /// <summary>
        /// 盘点单新增方法
        /// </summary>
        [ApiAttr("business.weixin.cashier.inventory.item.add", "新增盘点数据")]
        public CloudDataEntity AddCashierInventory()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAInventory dao = new DAInventory();
                DASystemFormBill xtd = new DASystemFormBill();
                // Header fields such as states, bill, by_st_wl, selltype, salestype, set_date and
                // comment come from the JSON body.
                DbObject data = JsonHelper.JsonToDbObject(self.Data);
                var id = self.NewId;
                // userid_auto is used both as the creator id and for generating the bill code.
                string userid =self.UserInfo.GetString("userid_auto");//操作员编号
                string cr_name=self.UserInfo.GetString("username");//操作人名字
                // The bill type is required and is read from filter_dtype, not from the JSON body.
                string dtype=self.Get("filter_dtype").Value;
                if (string.IsNullOrWhiteSpace(dtype))
                {
                    self.ShowRaiseMessage("单据类型不允许为空！");
                }
                string depot_id= self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);

                // merchant_id and depot_id are looked up from b_depot using the session depot; an
                // unknown depot leaves them empty, and the check below then rejects the request.
                DbObject depot_info=db.QueryItem("SELECT a.id AS depot_id,a.merchant_id FROM b_depot AS a WHERE a.id = @depot_id", new { depot_id = depot_id });
                // The bill code comes from DASystemFormBill.GetID with form type CashierIventory.
                // New bills start with chk_sure, sure and znums at 0, and cr_date and up_date both
                // take the same current time from self.GetDate.
                var employee = new { id = id, states = data.GetValue("states"), code = xtd.GetID(db, EnumFormType.CashierIventory, userid, id), bill = data.GetValue("bill"), by_st_wl = data.GetValue("by_st_wl"), selltype = data.GetValue("selltype"), salestype = data.GetValue("salestype"), dtype = self.Get("filter_dtype").Value, merchant_id = depot_info.GetString("merchant_id"), depot_id = depot_info.GetString("depot_id"), set_date = data.GetValue("set_date"), up_date = self.GetDate, comment = data.GetValue("comment"), chk_sure = 0, sure = 0, znums = 0, cr_date = self.GetDate, cr_userid = userid, cr_name = cr_name };
                // These checks run after the lookups, so an empty generated code or an unresolved
                // depot stops the insert.
                self.CheckStringParams("id", employee.id, true, 301);
                self.CheckStringParams("单据编号", employee.code, true, 301);
                self.CheckStringParams("仓店编号", employee.depot_id,true,301);
                dao.AddCashierInventory(db, employee);
                DbObject dataInfo = new DbObject();
                // Only the new id and the generated code are returned, so the client can refer to
                // the bill afterwards.
                dataInfo.Add("id", employee.id);
                dataInfo.Add("code", employee.code);
                entity.Data = JsonHelper.ModelToJson(dataInfo);
            }
            return entity;
        }



        /// <summary>
        /// 盘点单保存方法
        /// </summary>
        [ApiAttr("business.weixin.cashier.inventory.item.save", "保存盘点数据")]
        public CloudDataEntity SaveCashierInventory()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAInventory dao = new DAInventory();
                
                string id= self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DbObject data = JsonHelper.JsonToDbObject(self.Data);
                // The body is parsed before this check, but nothing is written until the bill is
                // confirmed to exist and to be neither checked nor posted.
                CheckBillStates(db, id);
                // Unlike AddCashierInventory, depot_id and merchant_id are taken as sent in the
                // body rather than looked up. Only the listed header fields are changed, and the
                // editor's name and time are recorded.
                var employeeEdit = new { bill = data.GetValue("bill"), by_st_wl = data.GetValue("by_st_wl"), selltype = data.GetValue("selltype"), depot_id = data.GetString("depot_id"), merchant_id = data.GetString("merchant_id"), set_date = data.GetValue("set_date"), comment = data.GetValue("comment"), up_date = self.GetDate, up_name = self.UserInfo.GetString("username") };
                self.CheckStringParams("单据编号", id, true, 301);
                self.CheckStringParams("仓店编号", employeeEdit.depot_id, true, 301);
                // The update targets the bill given by the request id.
                dao.Edit(db, employeeEdit, id);


            }
            return entity;
        }
        /// <summary>
        /// 盘点单审核反审核时间
        /// </summary>
        [ApiAttr("business.weixin.cashier.inventory.states.edit", "修改盘点单据状态")]
        public void EditCashierInventoryStates()
        {
            // This handler returns nothing; any failure is reported through the exceptions of the
            // calls it makes.
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                // states must be non-blank text; it is turned into its numeric form inside
                // FormChksureEntity.
                string states = self.Get("states").Value;
                self.CheckStringParams("状态", states, true, 301);
                DbObject dataInfo = new DbObject();
                dataInfo.Add("id", self.Get("id").Value);
                dataInfo.Add("date", self.Get("date").Value);
                dataInfo.Add("comment", self.Get("comment").Value);
                dataInfo.Add("states", self.Get("states").Value);
                dataInfo.Add("userid", self.UserInfo.GetString("userid_auto"));
                dataInfo.Add("username", self.UserInfo.GetString("username"));
                // The entity is built from the collected values, and its user fields are then set
                // directly from the session.
                FormChksureEntity param = new FormChksureEntity(dataInfo);
                param.userid = self.UserInfo.GetString("userid_auto");
                param.username = self.UserInfo.GetString("username");
                // The state change is made inside a transaction so the DSInventory work commits as
                // one unit.
                db.BeginTransaction();
                DSInventory ds = new DSInventory(self.Params);
                // The numeric state picks the action: check, post, uncheck or unpost through
                // DSInventory. init and any value not listed do nothing, and the empty transaction
                // is still committed.
                switch ((EnumStates)param.states)
                {
                    case EnumStates.init:
                        break;
                    case EnumStates.Chksure:
                        // Check and post use the date and comment sent with the request; the
                        // reversals take only the bill id.
                        ds.Chksure(db, id, param.date, param.comment);
                        break;
                    case EnumStates.Sure:
                        ds.Sure(db, id, param.date, param.comment);
                        break;
                    case EnumStates.UnChksure:
                        ds.UnChksure(db, id);
                        break;
                    case EnumStates.Unsure:
                        ds.Unsure(db, id);
                        break;
                }
                db.Commit();
            }
        }

        /// <summary>
        /// 删除盘点单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.item.del", "删除盘点单据数据")]
        public CloudDataEntity DeleteCashierInventory()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                // The status check runs before the transaction, so a checked or posted bill is
                // refused without opening one.
                CheckBillStates(db, code);
                DAInventory dao = new DAInventory();
                db.BeginTransaction();
                // Removing the bill's rows is left to DAInventory, within the transaction.
                dao.DeleteCashierInventory(db, code);
                db.Commit();
            }
            return entity;
        }
        /// <summary>
        /// 盘点单生成盘点差异
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.inventory.item.diff", "生成盘点差异")]
        public void DiffCashierInventory()
        {
            using (DbBase db = self.GetDbBase())
            {
                // Depot-type users are refused when user parameter P100033 is true. This throws a
                // plain Exception, unlike the ResultException used elsewhere in this class.
                bool no_filter = self.UserParams.GetBoolean("P100033");
                if (no_filter && self.UserType == EnumUserType.Depot)
                {
                    throw new Exception("店铺不允许生成盘点差异！");
                }
                DAInventory dao = new DAInventory();
                var code = self.Get("id").Value;
                // The current menu id is passed as the price-refresh argument further down.
                int menu = self.MenuId;
                //检查单据锁定状态；
                BLFormCheckPublic form = new BLFormCheckPublic(self.Params);
                // The lock check here comes from BLFormCheckPublic, not the private
                // CheckBillStates in this class.
                form.CheckBillStates(db, code);
                self.CheckStringParams("单据编号", code, true, 301);
                // d_type comes from the request; 1 enables the optional material removal below.
                var d_type = self.Get("d_type").ToInt32();
                string temp_table =self.GetTempTable;
                // Box detail is moved into the sub table before the transaction starts, so that
                // step is not part of the rollback scope.
                if (dao.existsboxsub(db, code))
                {
                    dao.UpdateTmboxToSub(db, code);
                }
                //开启事务；
                db.BeginTransaction();
                // Only when d_type is 1 and filter_no_nmumber is in the request parameters are the
                // excluded materials deleted before the difference is computed.
                if (d_type == 1)
                {
                    if (self.Params.CheckParameter("filter_no_nmumber"))
                    {
                        dao.DeleteStwl(db, code);
                    }
                }
                //生成盘点差异
                dao.UpdateInventoryCy(db, code, d_type, self.Params);
                //更改盘点状态
                dao.UpdateInventoryCyStates(db, code);
                //盘点差异自动审核
                if (self.SystemParams.GetBoolean("P1008002"))
                {
                    DSInventory dsInventory = new DSInventory(self.Params);
                    dsInventory.Chksure(db, code, self.Get("date").ToDateTime(), "生成差异自动审核");
                }
                //刷新价格；
                BLStylePriceRefreshPublic blPrice = new BLStylePriceRefreshPublic(self.Params);
                blPrice.RefreshPricePublic(db, code, menu);
                //查询合计；
                DbObject data = dao.GetIndentSummany(db, code);
                //更新合计；
                dao.UpdateSummany(db, new
                {
                    znums = data.GetValue("znums"),
                    dnums = data.GetValue("dnums"),
                    spsums = data.GetValue("spsums"),
                    jcsums = data.GetValue("jcsums"),
                    xpsums = data.GetValue("xpsums"),
                    jpsums = data.GetValue("jpsums"),
                }, code);
                //提交事务；
                db.Commit();
            }
        }
        /// <summary>
        /// 盘点单效验审核和登帐
        /// </summary>
        /// <returns></returns>
        private void CheckBillStates(DbFactory db, string id)
        {
            // Loads the header and refuses the operation in a fixed order: missing first, then
            // checked (chk_sure > 0), then posted (sure > 0). The missing check must come first
            // because the later reads would find no values on an empty object.
            DAInventory dao = new DAInventory();
            DbObject data = dao.getItem(db, id);
            if (data.IsEmpty())
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }
            if (data.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("单据已审核，不允许此操作！");
            }
            if (data.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已登帐，不允许此操作！");
            }
        }



        /// <summary>
        /// 获取盘点字段列
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.inventory.fields.get", "盘点单字段列查询")]
        public CloudDataEntity GetWholeSaleInventoryFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // Column list for the wholesale bill grid. Group marks summary behaviour: "合计"
                // labels the first column, "count" and "sum" mark aggregated columns, and NullZero
                // on znums shows a null quantity as zero.
                List<FieldsEntity> dataInfo = new List<FieldsEntity>();
                dataInfo.Add(new FieldsEntity() { Name = "序号", Width = 50, Field = "xuhao", Fixed=true, Group="合计" });
                dataInfo.Add(new FieldsEntity() { Name = "状态", Width = 60, Field = "states", Fixed = true,Group="count" , });
                dataInfo.Add(new FieldsEntity() { Name = "盘点类型", Width = 90, Field = "dtype", Fixed = true,Group="" });
                dataInfo.Add(new FieldsEntity() { Name = "批次", Width = 70, Field = "boxid", Fixed = true,Group="" });
                dataInfo.Add(new FieldsEntity() { Name = "盘点日期", Width = 110, Field = "set_date", Fixed = true,Group="count" });
                dataInfo.Add(new FieldsEntity() { Name = "单据类型", Width = 90, Field = "selltype", Fixed = true,Group="" });
                dataInfo.Add(new FieldsEntity() { Name = "盘点仓店", Width = 110, Field = "depot_name", Fixed = true,Group="" });
                dataInfo.Add(new FieldsEntity() { Name = "盘点数量", Width = 80, Field = "znums", Fixed = false, Group = "sum",NullZero=true });
                dataInfo.Add(new FieldsEntity() { Name = "创建人", Width = 70, Field = "cr_name", Fixed = false,Group="" });
                dataInfo.Add(new FieldsEntity() { Name = "创建时间", Width = 110, Field = "cr_date", Fixed = false,Group="" });
                dataInfo.Add(new FieldsEntity() { Name = "备注", Width = 130, Field = "comment", Fixed = false,Group="" });
                dataInfo.Add(new FieldsEntity() { Name = "单号", Width = 170, Field = "code", Fixed = false ,Group="" });
                entity.Data = JsonHelper.ModelToJson(dataInfo);

            }
            return entity;
        }


        /// <summary>
        /// 获取盘点单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.inventory.page.get", "盘点单数据查询")]
        public CloudDataEntity GetWholeSaleInventory()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The list is scoped to the session depot, which must be non-blank.
                string depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                string temp_table = self.GetTempTable;
                DAInventory dao = new DAInventory();
                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                // This list uses a fixed page size of 13, not P1001302, so 27 records give
                // (27+12)/13 = 3 pages.
                int pageSize = 13; pageTable.PageSize = pageSize;
                int role = 0;
                // role becomes 1 when the user's own depot has d_type 0 or 1; the DAO receives it
                // to adjust the query.
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    role = 1;
                }
                // The same temp table name is passed to the page query and to the summary query
                // that follows.
                pageTable = dao.GetInventoryInfo(db, pageTable, self.Params, temp_table,depot_id, role);
                DbObject result = new DbObject();
                // Data holds the page rows and Sums holds the summary. Both are serialized to JSON
                // strings first and then wrapped in one outer JSON object.
                result.Add("Data", pageTable.ToJson());
                result.Add("Sums", JsonHelper.ModelToJson(dao.GetWholeSaleInventoryBySummery(db, temp_table)));
                entity.Data = JsonHelper.ModelToJson(result);
                entity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }
            return entity;
        }

        /// <summary>
        /// 获取盘点单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.inventory.item.get", "盘点单查询明细")]
        public CloudDataEntity GetWholeSaleInventorySub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAInventory dao = new DAInventory();
                string id =self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                string depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);
                DbObject result = new DbObject();
                // Main is the header for this bill, looked up together with the session depot.
                result.Add("Main", JsonHelper.ModelToJson(dao.GetWholeSaleInventoryMainById(db, id,depot_id)));
                DbArray dbArray = dao.GetWholeSaleInventorySubById(db, id);
                // Detail images get the same UpdateUrl + "/UploadFiles/styleimage/" prefix as in
                // GetCashierInventorySubInfo; empty or null names are left unchanged.
                foreach (var arry in dbArray)
                {
                    if (arry.GetString("image_url") != "" && arry.GetString("image_url") != null)
                    {
                        var image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + arry.GetString("image_url");
                        arry.Set("image_url", image_url);
                    }
                }
                result.Add("Sub", JsonHelper.ModelToJson(dbArray));
                entity.Data = JsonHelper.ModelToJson(result);
            }
            return entity;
        }

        /// <summary>
        /// 新增盘点单方法
        /// </summary>
        [ApiAttr("business.weixin.wholesale.inventory.item.add", "生成盘点单")]
        public CloudDataEntity AddWholeSaleInventory()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAInventory dao = new DAInventory();
                // All inputs come from individual request values rather than from a JSON body;
                // only the target depot is required.
                string dtype = this.self.Get("dtype").Value;
                string selltype = this.self.Get("selltype").Value;
                //盘点仓店
                string depot_id = this.self.Get("depot_id").Value;
                string comment = this.self.Get("comment").Value;
                string set_date = this.self.Get("set_date").Value;
                self.CheckStringParams("盘点仓店", depot_id, true, 301);
                // The header, detail rows, style rows, summary refresh and price refresh are all
                // written in one transaction that is committed at the end.
                db.BeginTransaction();
                DASystemFormBill xtd = new DASystemFormBill();
                var id = self.NewId;
                DbObject depotInfo = dao.GetDepotInfo(db, depot_id);
                // The text "全局盘点" maps to 0 and "局部盘点" to 1; any other value stays 0.
                int d_type = 0;
                if (dtype == "全局盘点") { d_type = 0; }
                if (dtype == "局部盘点") { d_type = 1; }
                // New wholesale bills start with states, by_st_wl, chk_sure and sure at 0. The
                // boxid comes from GetMaxBoxidInventory, and the code comes from the same
                // generator and form type that AddCashierInventory uses.
                var event_data = new { id = id, states = 0, boxid = dao.GetMaxBoxidInventory(db).GetValue("boxid"), code = xtd.GetID(db, EnumFormType.CashierIventory, this.self.UserInfo.GetString("userid_auto"), id), selltype = selltype, dtype = d_type, by_st_wl = 0, merchant_id = depotInfo.GetString("merchant_id"), depot_id = depotInfo.GetString("id"), set_date = set_date, up_date = this.self.GetDate, chk_sure = 0, sure = 0, comment = comment, cr_date = this.self.GetDate, cr_userid = this.self.UserInfo.GetString("userid_auto"), cr_name = this.self.UserInfo.GetString("username") };
                dao.AddInventory(db, event_data);
                dynamic arr_sub = JsonHelper.JsonToDbArray(this.self.Get("arr_sub").Value);
                DbObject style_id_group = new DbObject();
                // For each line, finds the clothing record for its style, color and size, and
                // gives each style_id a new id. A style that appears more than once is given a new
                // id each time, and the last one stays.
                foreach (DbObject style in arr_sub)
                {
                    DbObject clothingInfo = dao.GetClothingInfo(db, style.GetString("style_id"), style.GetString("color_id"), style.GetString("size_id"));
                    style.Set("clothing_id", clothingInfo.GetString("id"));
                    style_id_group.Set(style.GetString("style_id"), this.self.NewId);
                }
                // This loop runs only after the first one has finished, so every line of a style
                // gets that style's final id as style_code.
                foreach (DbObject data in arr_sub)
                {
                    var event_data3 = new
                    {
                        id = this.self.NewId,
                        code = id,
                        style_code = style_id_group.GetValue(data.GetString("style_id")),
                        clothing_id = data.GetValue("clothing_id"), nums = data.GetValue("nums"), j_cost = data.GetValue("j_cost"), j_price = data.GetValue("j_price"), x_price = data.GetValue("x_price"), discount = data.GetValue("discount"), s_price = data.GetValue("s_price"), comment = data.GetValue("comment")
                    };
                    dao.AddInventorySub(db, event_data3);
                }
                // The style rows are read back from the inserted detail. Each boxid gets an "L"
                // prefix and is padded to five characters, so "12" becomes "L00012".
                var dbArray = dao.GetInventoryStyle(db, id);
                foreach (DbObject dborject in dbArray)
                {
                    var event_data2 = new
                    {
                        id = dborject.GetString("id"), code = id, boxid = "L" + dborject.GetString("boxid").PadLeft(5, '0'),
                        style_id = dborject.GetValue("style_id"), nums = dborject.GetValue("nums"), j_cost = dborject.GetValue("j_cost"), j_price = dborject.GetValue("j_price"), x_price = dborject.GetValue("x_price"), discount = dborject.GetValue("discount"), s_price = dborject.GetValue("s_price"), comment = dborject.GetValue("comment")
                    };
                    dao.AddInventoryStyle(db, event_data2);
                }
                //刷新状态；
                BLRefreshSummary blRefreshSummary = new BLRefreshSummary();
                // The summary refresh runs after both detail and style rows exist, so the header
                // totals include them.
                blRefreshSummary.RefreshInventory(db, id);
                //刷新价格；
                BLStylePriceRefreshPublic blPrice = new BLStylePriceRefreshPublic(self.Params);
                blPrice.RefreshPricePublic(db, id, 1020113);

                DbObject dataInfo = new DbObject();
                // The reply gives the batch boxid and the new bill id, with Tag set to 1.
                dataInfo.Add("boxid", event_data.boxid);
                dataInfo.Add("bill_id", id.ToString());
                entity.Tag = 1;
                entity.Data = JsonHelper.ModelToJson(dataInfo);
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 修改方法
        /// </summary>
        [ApiAttr("business.weixin.wholesale.inventory.item.edit", "修改盘点单")]
        public CloudDataEntity EditWholeSaleInventory()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
               DAInventory dao = new DAInventory();
                var id = self.Get("id").Value;
                string dtype = this.self.Get("dtype").Value;
                string selltype = this.self.Get("selltype").Value;
                //盘点仓店
                string depot_id = this.self.Depot_Id;
                // The depot is taken from the session, not from the request.
                self.CheckStringParams("店铺编号", depot_id, true,301);
                int d_type = 0;
                if (dtype == "全局盘点") { d_type = 0; }
                if (dtype == "局部盘点") { d_type = 1; }
                DbObject data = dao.GetInventory(db, id);
                db.BeginTransaction();
                // The state check runs inside the transaction, before the header is updated.
                dao.CheckInventoryStates(db, id);
                dao.UpdateInventory(db, new { depot_id = depot_id, dtype = d_type, selltype = selltype, set_date = this.self.Get("set_date").Value, comment = this.self.Get("comment").Value, up_name = this.self.UserInfo.GetString("username"), up_date = this.self.GetDate }, new { id = id });
                DbArray arr_sub = JsonHelper.JsonToDbArray(this.self.Get("arr_sub").Value);
                // The detail is replaced entirely: the existing sub rows are deleted and rebuilt
                // from arr_sub.
                dao.DeleteInventorySub(db, id);
                string temp_table = self.GetTempTable;
                // Reshapes each line to a fixed set of keys, all read as strings. Any extra keys
                // in the client's items are dropped before the temp-table insert.
                arr_sub = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(arr_sub
                       .Select(x => new
                       {
                           style_id = x.GetString("style_id"),
                           color_id = x.GetString("color_id"),
                           size_id = x.GetString("size_id"),
                           nums = x.GetString("nums"),
                           sf_nums = x.GetString("sf_nums"),
                           x_price = x.GetString("x_price"),
                           j_price = x.GetString("j_price"),
                           s_price = x.GetString("s_price"),
                           discount = x.GetString("discount"),
                           comment = x.GetString("comment")
                       }).ToList()));

                // Each line gets j_cost and clothing_id from the clothing record that matches its
                // style, color and size.
                foreach (DbObject data2 in arr_sub)
                {
                    data2.Set("j_cost", dao.GetClothingInfo(db, data2.GetString("style_id"), data2.GetString("color_id"), data2.GetString("size_id")).GetString("j_cost"));
                    data2.Set("clothing_id", dao.GetClothingInfo(db, data2.GetString("style_id"), data2.GetString("color_id"), data2.GetString("size_id")).GetString("id"));
                }
                // The lines go into the temp table first, and InsertInventorySub then copies them
                // into the bill's detail from that table.
                dao.InsertInventorySubTemp(db, id, arr_sub, temp_table);
                dao.InsertInventorySub(db, id, temp_table);
                //刷新状态；
                BLRefreshSummary blRefreshSummary = new BLRefreshSummary();
                blRefreshSummary.RefreshInventory(db, id);
                entity.Tag = 1;
                // The reply carries only the bill id, with Tag set to 1.
                entity.Data = id;
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 删除方法
        /// </summary>
        [ApiAttr("business.weixin.wholesale.inventory.item.del", "删除盘点单")]
        public CloudDataEntity DeleteWholeSaleInventory()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string id = this.self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DAInventory dao = new DAInventory();
                db.BeginTransaction();
                // The status check runs first, so a bill it rejects keeps its detail and header.
                // The detail is removed before the header, and any s_print_task row with the same
                // id is removed too.
                dao.CheckInventoryStates(db, id);
                dao.DeleteInventorySub(db, id);
                dao.DeleteInventory(db, id);
                db.Delete("dbo.s_print_task", new { id = id });
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 审核登账
        /// </summary>
        [ApiAttr("business.weixin.wholesale.inventory.states.edit", "审核登账盘点单")]
        public CloudDataEntity EditWholeSaleInventoryStates()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string id = this.self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            // states 2 checks and posts the bill in one step, and states 4 reverses both. Any
            // other value changes nothing, but the transaction is still committed.
            int num = this.self.Get("states").ToInt32();
            using (DbBase db = self.GetDbBase())
            {
                DAInventory dao = new DAInventory();
                db.BeginTransaction();
                DbObject dbObject = dao.GetInventory(db, id);
                DSFormPublic ds = new DSFormPublic();
                if (num == 2)
                {
                    // Checking and posting are recorded together. Both dates are set to the bill's
                    // set_date rather than the current time, and both user fields are set to the
                    // caller.
                    dao.CheckInventoryStates(db, id);
                    base.self.TableUpdate(db, "u_inventory", new { states = 2, chk_sure = 1, chk_date = dbObject.GetString("set_date"), chksure_userid =self.UserInfo.GetString("userid_auto"), chksure_name = self.UserInfo.GetString("username"), sure = 1, sure_date = dbObject.GetString("set_date"), sure_userid = self.UserInfo.GetString("userid_auto"), sure_name = self.UserInfo.GetString("username") }, new { id = id });
                }
                if (num == 4)
                {
                    // Reversal is refused if the bill no longer exists or if another u_inventory
                    // row refers to it through cz_id. Otherwise every check and post field is
                    // cleared and states goes back to 0.
                    if (dbObject.IsEmpty())
                    {
                        throw new ResultException("单据已删除，不允许此操作！");
                    }
                    if (db.ExistsSql("select top 1 1 from u_inventory where cz_id = @id", new { id = id }))
                    {
                        throw new ResultException("单据已被参照，不允许此操作！");
                    }
                    base.self.TableUpdate(db, "u_inventory", new { states = 0, chk_sure = 0, chk_date = "", chksure_userid = "", chksure_name = "", sure = 0, sure_date = "", sure_userid = "", sure_name = "" }, new { id = id });
                }
                
                db.Commit();
            }
            return entity;
        }
    }
}

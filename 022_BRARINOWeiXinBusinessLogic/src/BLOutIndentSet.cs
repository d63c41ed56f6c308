/*
 * Serves API endpoints for bills that move goods from a sending depot (setdepot_id) to a receiving
 * depot (depot_id). The header is stored in u_outindentset, per-style rows in u_outindentsetstyle,
 * and clothing-level quantity rows in u_outindentsetsub. Each endpoint opens a DbBase through
 * self, reads request values through self.Get or the JSON body in self.Data, and either calls
 * DAOutIndentSet or runs SQL directly. It returns a CloudDataEntity whose Data holds JSON.
 * Endpoints that change a bill's details or header first call CheckBillStates, and their
 * multi-statement writes run between BeginTransaction and Commit. The detail endpoints recompute
 * style totals and the header znums so the three tables stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using System.Drawing.Imaging;
using Cloud.DataService.BusinessLogic;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.BusinessLogic.system;

namespace BRARINO.WeiXin.BusinessLogic
{
    public class BLOutIndentSet : BaseBusiness
    {
        #region 退货发货管理-系统参数设置

        #region 查询列配置

        /// <summary>
        /// Returns a fixed column layout for the bill list. It reads no request values and runs no
        /// query. fromtype 1 entries are header text columns sized by fieldwidth, fromtype 2
        /// entries are quantity and amount columns placed with fieldcol 5, and fromtype 3 entries
        /// are posting columns. The fieldname values are the column names the list endpoint is
        /// expected to supply.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.fields.get", "退货发货字段列查询")]
        public CloudDataEntity GetCashierOutIndentSetFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                List<CashierFieldsEntity> ldata = new List<CashierFieldsEntity>();
                ldata.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100001", fieldname = "depotid", fieldlabel = "收货地编号", fieldwidth = 50 });
                ldata.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100002", fieldname = "depot_name", fieldlabel = "收货地名称", fieldwidth = 50 });
                ldata.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100003", fieldname = "selltype", fieldlabel = "单据类型", fieldwidth = 100 });
                ldata.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100004", fieldname = "set_date", fieldlabel = "申请日期", fieldwidth = 100 });
                ldata.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100005", fieldname = "bill", fieldlabel = "自编号", fieldwidth = 100 });
                ldata.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100006", fieldname = "cz_code", fieldlabel = "参照单号", fieldwidth = 100 });
                ldata.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100007", fieldname = "comment", fieldlabel = "备注", fieldwidth = 100 });
                ldata.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100103", fieldname = "set_nums", fieldlabel = "发货数", fieldcol = 5 });
                ldata.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100103", fieldname = "get_nums", fieldlabel = "收货数", fieldcol = 5 });
                ldata.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100104", fieldname = "xpsums", fieldlabel = "现价金额", fieldcol = 5 });
                ldata.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100205", fieldname = "sure_name", fieldlabel = "登账人", fieldwidth = 43 });
                ldata.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100206", fieldname = "sure_date", fieldlabel = "登账时间", fieldwidth = 57 });
                result.Data = JsonHelper.ModelToJson<List<CashierFieldsEntity>>(ldata);
            }
            return result;
        }

        #endregion

        #region 通用查询

        /// <summary>
        /// Returns one page of bills for the current depot. The page count goes in RecordCount, not
        /// the row count.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.item.get", "查询退货发货数据")]
        public CloudDataEntity GetCashierOutIndentSetData()
        {
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var depot_id = self.Depot_Id;
                // The depot id comes from the session (self.Depot_Id), not from the request, so it
                // is checked before any query runs.
                this.self.CheckStringParams("店铺编号", depot_id);
                var daCashierSet = new DAOutIndentSet();
                var table = new DbPageTable();
                //系统参数
                var sysparam = this.self.SystemParams;
                // Page size comes from system parameter P1001302; a value of 0 falls back to 20
                // rows per page. GetCashierOutIndentSetSubInfo repeats this rule, so the two
                // endpoints page alike.
                var pagerows = sysparam.GetInt32("P1001302");
                if (pagerows == 0) { pagerows = 20; }
                //分页参数
                var pageindex = this.self.Get("pageindex").ToInt32();
                table.PageIndex = pageindex;
                table.PageSize = pagerows;
                //公众号账号信息
                var wxbLL = new BLPubWeixin();
                // This runs on the same self.Params object that is passed to the data-access query
                // below, so it must happen before that call.
                wxbLL.ReturnExactParams(this.self.Params);
                //是否按经手人
                var byemp = this.self.Get("byemp").ToBool();
                if (byemp) {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                } else {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
                }
                table = daCashierSet.GetCashierOutIndentSetData(db, table, sysparam, self.Params);
                result.Data = table.ToJson();
                // Ceiling division turns the row total into a page count. For example, 45 rows at
                // 20 per page gives (45+19)/20 = 3, 40 rows gives 59/20 = 2, and 0 rows gives 0.
                result.RecordCount = (table.RecordCount + pagerows - 1) / pagerows;
            }
            return result;
        }

        #endregion

        #region 明细表格查询

        /// <summary>
        /// Lists the three grouping levels the client can choose for the detail grid. These exact
        /// strings are what GetCashierOutIndentSetSubFields and DeleteCashierOutIndentSetSubInfo
        /// compare filter_group against, so a change here must be matched there.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.group.sub.get", "获取退货发货明细汇总条件")]
        public CloudDataEntity GetCashierOutIndentSetSubGroup()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                List<string> ldata = new List<string>();
                ldata.Add("款式");
                ldata.Add("款色");
                ldata.Add("款号");
                result.Data = JsonHelper.ModelToJson<List<string>>(ldata);
            }
            return result;
        }

        /// <summary>
        /// Builds the detail-grid columns for the requested filter_group. 款式 shows style columns
        /// only, 款色 adds color id and name, and 款号 adds size on top of those. Every layout starts
        /// with a delete button column and an image column and ends with quantity, current price
        /// and amount.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.fields.sub.get", "获取退货发货明细表格字段")]
        public CloudDataEntity GetCashierOutIndentSetSubFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                //系统参数
                var sysparam = this.self.SystemParams;
                // P1001304 is copied into the shared request parameters as filter_price. Later
                // code that receives self.Params can read it; nothing in this method does.
                var filter_price = sysparam.GetString("P1001304");
                this.self.Params.Set("filter_price", filter_price);
                var ldata = new List<CashierSubFieldsEntity>();
                // The three ifs test the same value, so at most one of them replaces the empty
                // list.
                if (this.self.Params.Get("filter_group").Value == "款式")
                {
                    ldata = new List<CashierSubFieldsEntity> {
                        new CashierSubFieldsEntity {
                            // The button column declares one control with control_type "del". That
                            // matches the delete endpoint, which receives the same filter_group to
                            // decide how wide the deletion is.
                            Name="操作",Width=70,Field="button",
                            Click=true,Fixed=true,Level="",Type="button",
                            Control=new DbArray(){
                                new DbObject(){
                                    {"control_type","del"},
                                    {"control_text","删除"}
                                }
                            }
                        },
                        new CashierSubFieldsEntity { Name="图片",Width=60,Field="image_url",Click=true,Fixed=true,Type="image" },
                        new CashierSubFieldsEntity { Name="款式编号",Width=130,Field="styleid",Click=true,Sort=true,Fixed=true,Level="款式",Align="left"},
                        new CashierSubFieldsEntity { Name="款式名称",Width=130,Field="style_name",Click=true,Sort=true,Fixed=true,Level="款式",Align="left"},
                        new CashierSubFieldsEntity { Name="数量",Width=90,Field="nums",Sort=true,Sort_Name="nums,xpsums"},
                        new CashierSubFieldsEntity { Name="现价",Width=90,Field="x_price",Sort=true,Sort_Name="x_price"},
                        new CashierSubFieldsEntity { Name="现价金额",Width=110,Field="xpsums",Sort=true,Sort_Name="xpsums"}
                    };
                }
                if (this.self.Params.Get("filter_group").Value == "款色")
                {
                    ldata = new List<CashierSubFieldsEntity> {
                        new CashierSubFieldsEntity {
                            Name="操作",Width=70,Field="button",
                            Click=true,Fixed=true,Level="",Type="button",
                            Control=new DbArray(){
                                new DbObject(){
                                    {"control_type","del"},
                                    {"control_text","删除"}
                                }
                            }
                        },
                        new CashierSubFieldsEntity { Name="图片",Width=60,Field="image_url",Click=true,Fixed=true,Type="image" },
                        new CashierSubFieldsEntity { Name="款式编号",Width=130,Field="styleid",Sort=true,Fixed=true,Level="款式",Align="left"},
                        new CashierSubFieldsEntity { Name="款式名称",Width=130,Field="style_name",Sort=true,Fixed=true,Level="款式",Align="left"},
                        new CashierSubFieldsEntity { Name="颜色编号",Width=77,Field="colorid",Sort=true,Fixed=true,Level="颜色",Align="left"},
                        new CashierSubFieldsEntity { Name="颜色名称",Width=77,Field="color_name",Sort=true,Fixed=true,Level="颜色",Align="left"},
                        new CashierSubFieldsEntity { Name="数量",Width=90,Field="nums",Sort=true,Sort_Name="nums,xpsums"},
                        new CashierSubFieldsEntity { Name="现价",Width=90,Field="x_price",Sort=true,Sort_Name="x_price"},
                        new CashierSubFieldsEntity { Name="现价金额",Width=110,Field="xpsums",Sort=true,Sort_Name="xpsums"}
                    };
                }
                if (this.self.Params.Get("filter_group").Value == "款号")
                {
                    ldata = new List<CashierSubFieldsEntity> {
                        new CashierSubFieldsEntity {
                            Name="操作",Width=70,Field="button",
                            Click=true,Fixed=true,Level="",Type="button",
                            Control=new DbArray(){
                                new DbObject(){
                                    {"control_type","del"},
                                    {"control_text","删除"}
                                }
                            }
                        },
                        new CashierSubFieldsEntity { Name="图片",Width=60,Field="image_url",Click=true,Fixed=true,Type="image" },
                        new CashierSubFieldsEntity { Name="款式编号",Width=130,Field="styleid",Sort=true,Fixed=true,Level="款式",Align="left"},
                        new CashierSubFieldsEntity { Name="款式名称",Width=130,Field="style_name",Sort=true,Fixed=true,Level="款式",Align="left"},
                        new CashierSubFieldsEntity { Name="颜色编号",Width=77,Field="colorid",Sort=true,Fixed=true,Level="颜色",Align="left"},
                        new CashierSubFieldsEntity { Name="颜色名称",Width=77,Field="color_name",Sort=true,Fixed=true,Level="颜色",Align="left"},
                        new CashierSubFieldsEntity { Name="尺码",Width=60,Field="sizeid",Sort=true,Fixed=true,Align="left"},
                        new CashierSubFieldsEntity { Name="数量",Width=90,Field="nums",Sort=true,Sort_Name="nums,xpsums"},
                        new CashierSubFieldsEntity { Name="现价",Width=90,Field="x_price",Sort=true,Sort_Name="x_price"},
                        new CashierSubFieldsEntity { Name="现价金额",Width=110,Field="xpsums",Sort=true,Sort_Name="xpsums"}
                    };
                }
                // A filter_group that is missing or matches none of the three strings leaves the
                // list empty, and the message is raised here.
                if (ldata.Count == 0)
                {
                    this.self.ShowRaiseMessage("未配置汇总表格数据列！");
                }
                result.Data = JsonHelper.ModelToJson<List<CashierSubFieldsEntity>>(ldata);
            }
            return result;
        }

        /// <summary>
        /// Returns one page of detail rows for bill id and turns each stored image file name into a
        /// full URL.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.data.sub.get", "获取退货发货明细表格数据")]
        public CloudDataEntity GetCashierOutIndentSetSubInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var oOutIndentSet = new DAOutIndentSet();
                var table = new DbPageTable();
                //参数验证
                var id = this.self.Get("id").Value;
                //参数验证
                self.CheckStringParams("单据编号", id);
                //系统参数
                var sysparam = this.self.SystemParams;
                var pagerows = sysparam.GetInt32("P1001302");
                if (pagerows == 0) { pagerows = 20; }
                //分页参数
                var pageindex = this.self.Get("pageindex").ToInt32();
                table.PageIndex = pageindex;
                table.PageSize = pagerows;
                // Paging works the same way as in GetCashierOutIndentSetData: page size from
                // P1001302 with a default of 20, and page index from the request.
                table = oOutIndentSet.GetCashierOutIndentSetSubInfo(db, table, self.Params);
                var data = table.Data;
                foreach (DbObject item in data)
                {
                    // Rows with a null or empty image_url keep their value. Any other value is
                    // prefixed, so "a.jpg" becomes the UpdateUrl setting followed by
                    // "/UploadFiles/styleimage/a.jpg". Values that are already full URLs would be
                    // prefixed as well.
                    if (item.GetString("image_url") != "" && item.GetString("image_url") != null)
                    {
                        var iurlstr = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url");
                        item.Set("image_url", iurlstr);
                    }
                }
                result.Data = table.ToJson();
                // Same ceiling division as the list endpoint: RecordCount carries the number of
                // pages.
                result.RecordCount = (table.RecordCount + pagerows - 1) / pagerows;
            }
            return result;
        }

        /// <summary>
        /// Returns the color-by-size quantities of one style on a bill, without paging. The ids are
        /// cast to text, and quantities for the same color and size are summed. The rows have the
        /// color_id, size_id and nums shape that SaveCashierOutIndentSetSubInfo accepts in
        /// data_sub.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.data.style.get", "按款获取退货发货明细表格数据")]
        public CloudDataEntity GetCashierOutIndentSetSubInfoByStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var oOutIndentSet = new DAOutIndentSet();
                var table = new DbPageTable();
                //参数验证
                var id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id);
                var style_id = this.self.Get("style_id").Value;
                this.self.CheckStringParams("款式编号", style_id);
                result.Data = JsonHelper.ModelToJson<DbArray>(db.Query(@"
SELECT CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       SUM(a.nums) AS nums
FROM dbo.u_outindentsetsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id AND b.style_id = @style_id
GROUP BY b.color_id,b.size_id", new { id = id, style_id = style_id }));
            }
            return result;
        }

        /// <summary>
        /// Replaces every detail row of one style on a bill with the color/size quantities posted
        /// in data_sub. It then recomputes the header total and refreshes prices, all in one
        /// transaction.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.data.sub.save", "修改退货发货明细表格数据")]
        public CloudDataEntity SaveCashierOutIndentSetSubInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var oOutIndentSet = new DAOutIndentSet();
                //入参验证
                var id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id);
                var style_id = this.self.Get("style_id").Value;
                this.self.CheckStringParams("款式编号", style_id);
                // The bill must exist and be neither checked nor posted before anything is
                // written.
                CheckBillStates(db, id);
                var data_sub = this.self.Get("data_sub").Value;
                if (string.IsNullOrWhiteSpace(data_sub))
                {
                    this.self.ShowRaiseMessage("明细数据为空，无法修改！");
                }
                DbArray ldata = JsonHelper.JsonToDbArray(data_sub);
                //数据准备
                var tempTable = this.self.GetTempTable;
                // The scratch table is created and filled before BeginTransaction, so it is not
                // part of the transaction. Its BIGINT/INT columns mean data_sub entries must carry
                // numeric color_id, size_id and nums.
                db.Execute("CREATE TABLE " + tempTable + "(color_id BIGINT,size_id BIGINT,nums INT)");
                db.InsertDbArry(tempTable, ldata);
                db.BeginTransaction();
                // Duplicate color/size entries are summed into #temp; for example, (color 1, size
                // 2, 3) and (1, 2, 4) become one row with 7. The old style row and sub rows for
                // this style are deleted and then rebuilt. #temp holds only @style_id, so exactly
                // one style row is inserted, with boxid 'CZ00001'. If data_sub was an empty array,
                // no style row is inserted. Color/size pairs that have no matching b_clothing row
                // are dropped from u_outindentsetsub.
                db.Execute(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT @style_id AS style_id,a.color_id,a.size_id,SUM(a.nums) AS nums
INTO #temp
FROM " + tempTable + @" AS a
GROUP BY a.color_id,a.size_id

DELETE a
FROM dbo.u_outindentsetstyle AS a
WHERE a.code = @code AND a.style_id = @style_id;

DELETE a 
FROM dbo.u_outindentsetsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
WHERE a.code = @code AND b.style_id = @style_id;

--款式明细
INSERT INTO dbo.u_outindentsetstyle(id,code,boxid,style_id,nums)
SELECT dbo.func_newid() AS id,@code AS code,
       'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER() OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       a.style_id,SUM(a.nums) AS nums
FROM #temp AS a
GROUP BY a.style_id;

--数量明细
INSERT INTO dbo.u_outindentsetsub(id,code,style_code,clothing_id,nums)
SELECT dbo.func_newid(),@code AS code,c.id AS style_code,b.id AS clothing_id,a.nums
FROM #temp AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id AND a.size_id = b.size_id
INNER JOIN dbo.u_outindentsetstyle AS c ON a.style_id = c.style_id
WHERE c.code = @code;", new { code = id, style_id = style_id });
                // The header znums is rebuilt from all sub rows of the bill. Because of the LEFT
                // JOIN, a bill left with no sub rows gets NULL rather than 0.
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_outindentset AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_outindentsetsub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new { id = id });
                // The price refresh runs inside the open transaction, so a failure there leaves
                // nothing committed. The 2001012 argument is passed through as given.
                var oRefreshPrice = new BLStylePriceRefreshPublic(self.Params);
                oRefreshPrice.RefreshPricePublic(db, id, 2001012);
                db.Commit();
            }
            return result;
        }

        /// <summary>
        /// Deletes detail rows of a bill at the chosen grouping level, then rebuilds style totals
        /// and the header total. The bill id comes from the request parameters; the style, color,
        /// size and filter_group come from the JSON body.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.data.sub.del", "删除退货发货明细表格数据")]
        public CloudDataEntity DeleteCashierOutIndentSetSubInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var oOutIndentSet = new DAOutIndentSet();
                //入参验证
                var id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id);
                CheckBillStates(db, id);
                var ldata = JsonHelper.JsonToDbObject(this.self.Data);
                var style_id = ldata.GetString("style_id");
                var color_id = ldata.GetString("color_id");
                var size_id = ldata.GetString("size_id");
                db.BeginTransaction();
                // Each level requires only the ids it filters on. 款式 removes every row of the
                // style, 款色 only that color of the style, and 款号 a single size. An unknown
                // filter_group deletes nothing, but the recount statements below still run.
                switch (ldata.GetString("filter_group"))
                {
                    case "款式":
                        this.self.CheckStringParams("款式编号", style_id);
                        db.Execute(@"
DELETE a 
FROM dbo.u_outindentsetsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id",
                             new { id = id, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                    case "款色":
                        this.self.CheckStringParams("款式编号", style_id);
                        this.self.CheckStringParams("颜色编号", color_id);
                        db.Execute(@"
DELETE a 
FROM dbo.u_outindentsetsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id",
                            new { id = id, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                    case "款号":
                        this.self.CheckStringParams("款式编号", style_id);
                        this.self.CheckStringParams("颜色编号", color_id);
                        this.self.CheckStringParams("尺码编号", size_id);
                        db.Execute(@"
DELETE a 
FROM dbo.u_outindentsetsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id 
AND b.size_id = @size_id",
                            new { id = id, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                }
                // Style rows are recounted from the remaining sub rows. A style with no rows left
                // matches nothing in the LEFT JOIN and gets NULL.
                db.Execute(@"
UPDATE a SET a.nums = b.nums
FROM dbo.u_outindentsetstyle AS a
LEFT JOIN (
	SELECT a.code,b.style_id,SUM(a.nums) AS nums
	FROM dbo.u_outindentsetsub AS a
	INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
	WHERE a.code = @id
	GROUP BY a.code,b.style_id
) AS b ON a.code = b.code AND a.style_id = b.style_id
WHERE a.code = @id", new { id = id });
                // This must follow the recount: it removes style rows whose total is NULL or 0,
                // which is how emptied styles leave the bill.
                db.Execute("DELETE a FROM dbo.u_outindentsetstyle AS a WHERE a.code = @id AND ISNULL(a.nums, 0) = 0", new { id = id });
                // Same header recount as in the save method, so znums becomes NULL when every
                // detail row is gone.
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_outindentset AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_outindentsetsub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new { id = id });
                db.Commit();
            }
            return result;
        }

        #endregion

        #region 退货发货单管理

        /// <summary>
        /// Returns one bill header with both depots' codes and names and the totals over its detail
        /// rows. The query groups by a.id, so each MAX simply yields the header's single value. The
        /// LEFT JOIN keeps a bill with no detail rows, in which case znums, xpsums and spsums are
        /// NULL. The INNER JOINs mean no row comes back if either depot id has no b_depot row.
        /// byref is reduced to 0 when it is NULL or 0, and to 1 otherwise.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.byid.get", "按单查询退货发货主单数据")]
        public CloudDataEntity GetCashierOutIndentSetById()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id);
                result.Data = JsonHelper.ModelToJson<DbObject>(db.QueryItem(@"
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
       MAX(CONVERT(VARCHAR(10), a.set_date, 126)) AS set_date,
       MAX(CAST(c.merchant_id AS VARCHAR(100))) AS setmerchant_id,
       MAX(CAST(a.setdepot_id AS VARCHAR(100))) AS setdepot_id,
       MAX(CAST(d.merchant_id AS VARCHAR(100))) AS merchant_id,
       MAX(CAST(a.depot_id AS VARCHAR(100))) AS depot_id,
       MAX(c.depotid) AS setdepotid,
       MAX(c.s_name) AS setdepot_name,
       MAX(d.depotid) AS depotid,
       MAX(d.s_name) AS depot_name,
       MAX(a.comment) AS comment,
       SUM(b.nums) AS znums,
       SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,
       CAST(MAX(CASE WHEN ISNULL(a.byref, 0) = 0 THEN 0 ELSE 1 END) AS INT) AS byref
FROM dbo.u_outindentset AS a
LEFT JOIN dbo.u_outindentsetsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
WHERE a.id = @id
GROUP BY a.id", new { id = id }));
            }
            return result;
        }

        /// <summary>
        /// Creates a bill header and returns its new id and the generated code. The code comes from
        /// DASystemFormBill.GetID for form type frmOutindentset, keyed by the creating user and the
        /// new id.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.item.add", "新增退货发货数据")]
        public CloudDataEntity AddCashierOutIndentSet()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var oOutIndentSet = new DAOutIndentSet();
                var oSystemForm = new DASystemFormBill();
                var ldata = JsonHelper.JsonToDbObject(this.self.Data);
                //id
                var id = this.self.NewId;
                var userid = this.self.UserInfo.GetString("userid_auto");
                var username = this.self.UserInfo.GetString("username");
                //code
                var code = oSystemForm.GetID(db, EnumFormType.frmOutindentset, userid, id);
                //发货地不能与收货地一致
                if (ldata.GetString("setdepot_id") == ldata.GetString("depot_id"))
                {
                    this.self.ShowRaiseMessage("发货地与收货地不能一样！");
                }
                // New bills start with chk_sure and sure at 0, which is the state CheckBillStates
                // requires for later edits. set_date is written to both set_date and
                // set_date_base, and date and create_date both take self.GetDate.
                var odata = new
                {
                    id = id,
                    states = ldata.GetValue("states"),
                    code = code,
                    bill = ldata.GetValue("bill"),
                    selltype = ldata.GetValue("selltype"),
                    salestype = ldata.GetValue("salestype"),
                    fromtype = 0,
                    merchant_id = ldata.GetString("merchant_id"),
                    depot_id = ldata.GetString("depot_id"),
                    setdepot_id = ldata.GetString("setdepot_id"),
                    setmerchant_id = ldata.GetString("setmerchant_id"),
                    set_date = ldata.GetValue("set_date"),
                    set_date_base = ldata.GetValue("set_date"),
                    date = this.self.GetDate,
                    comment = ldata.GetValue("comment"),
                    chk_sure = 0,
                    sure = 0,
                    create_date = this.self.GetDate,
                    create_id = userid,
                    create_name = username,
                    backrate = ldata.GetValue("backrate"),
                    backdate = ldata.GetValue("backdate")
                };
                self.CheckStringParams("id", odata.id);
                self.CheckStringParams("单据编号", odata.code);
                self.CheckStringParams("发货店铺", odata.setdepot_id);
                self.CheckStringParams("收货仓库", odata.depot_id);
                oOutIndentSet.AddCashierOutIndentSet(db, odata);
                //返回参数
                var result_data = new DbObject();
                result_data.Add("id", odata.id);
                result_data.Add("code", odata.code);
                result.Data = JsonHelper.ModelToJson<DbObject>(result_data);
            }
            return result;
        }

        /// <summary>
        /// Updates the editable header fields of an unchecked, unposted bill.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.item.save", "保存退货发货数据")]
        public CloudDataEntity SaveCashierOutIndentSet()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var oOutIndentSet = new DAOutIndentSet();
                var id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id);
                var ldata = JsonHelper.JsonToDbObject(this.self.Data);
                CheckBillStates(db, id);
                //发货地不能与收货地一致
                if (ldata.GetString("setdepot_id") == ldata.GetString("depot_id"))
                {
                    this.self.ShowRaiseMessage("发货地与收货地不能一样！");
                }
                var odata = new
                {
                    bill = ldata.GetValue("bill"),
                    selltype = ldata.GetValue("selltype"),
                    depot_id = ldata.GetString("depot_id"),
                    merchant_id = ldata.GetString("merchant_id"),
                    set_date = ldata.GetValue("set_date"),
                    set_date_base = ldata.GetValue("set_date"),
                    comment = ldata.GetValue("comment"),
                    date = this.self.GetDate,
                    username = this.self.UserInfo.GetString("username")
                };
                this.self.CheckStringParams("单据编号", id);
                this.self.CheckStringParams("收货仓库", odata.depot_id);
                oOutIndentSet.Edit(db, odata, id);
            }
            return result;
        }

        /// <summary>
        /// Deletes a whole bill. It uses DAOutIndentSet.CheckOutIndentSetStates rather than
        /// CheckBillStates, and only after that check does it open the transaction around the
        /// delete.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.item.del", "删除退货发货数据")]
        public CloudDataEntity DeleteCashierOutIndentSet()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id);
                var oOutIndentSet = new DAOutIndentSet();
                oOutIndentSet.CheckOutIndentSetStates(db, id);
                db.BeginTransaction();
                oOutIndentSet.DeleteCashierOutIndentSet(db, id);
                db.Commit();
            }
            return result;
        }

        /// <summary>
        /// Moves a bill to a new check/posting state. The request supplies the state, date and
        /// comment; the user fields are then overwritten with the logged-in user's userid_auto and
        /// username.
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentset.states.edit", "修改退货发货单据状态")]
        public CloudDataEntity EditCashierOutIndentSetStates()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id);
                var states = this.self.Get("states").Value;
                this.self.CheckStringParams("状态", states);
                var ldata2 = new DbObject();
                ldata2.Add("id", this.self.Get("id").Value);
                ldata2.Add("date", this.self.Get("date").Value);
                ldata2.Add("comment", this.self.Get("comment").Value);
                ldata2.Add("states", this.self.Get("states").Value);
                ldata2.Add("userid", this.self.Get("userid").Value);
                ldata2.Add("username", this.self.Get("username").Value);
                var oDo = new FormChksureEntity(ldata2);
                oDo.userid = this.self.UserInfo.GetString("userid_auto");
                oDo.username = this.self.UserInfo.GetString("username");

                //店铺退货-申请在先---店铺控制
                if (oDo.states == EnumFormSureType.chksure)
                {
                    if (self.UserType == EnumUserType.depot)
                    {
                        var depotParam = myHelper.GetDepotParams(db, self.Depot_Id);
                        if (depotParam.GetBoolean("P1305"))
                        {
                            var sqdh = db.QueryItem("select cz_id from u_outindentset where id = @id", new { id = id });
                            var czid = sqdh.GetString("cz_id");
                            if (!db.ExistsSql(@"SELECT TOP 1 a.id
FROM dbo.u_outindentsq AS a
INNER JOIN dbo.u_outindentchk AS b ON a.id = b.cz_id
WHERE b.id = @cz_id", new { cz_id = czid }))
                            {
                                self.ShowRaiseMessage("店铺控制退货必须先申请！");
                            }
                        }
                    }
                }

                var oData = new DSOutindentSet(self.Params);
                db.BeginTransaction();
                // States 0 through 4 map to no action, ChkSure, Sure, UnChksure and Unsure
                // respectively. Any other value falls through the switch, and the empty
                // transaction is still committed.
                switch ((int)oDo.states)
                {
                    case 0:
                        break;
                    case 1:
                        oData.ChkSure(db, id, oDo.date, oDo.comment);
                        break;
                    case 2:
                        oData.Sure(db, id, oDo.date, oDo.comment);
                        break;
                    case 3:
                        oData.UnChksure(db, id);
                        break;
                    case 4:
                        oData.Unsure(db, id);
                        break;
                }
                db.Commit();
            }

            return result;
        }

        #endregion

        #region 验证

        /// <summary>
        /// Guards the detail and header edit endpoints. It throws ResultException when the bill
        /// does not exist, has chk_sure above 0, or has sure above 0, in that order. The existence
        /// check comes first so the flag reads never run against an empty result.
        /// </summary>
        private void CheckBillStates(DbFactory db, string id)
        {
            DAOutIndentSet daOutindentset = new DAOutIndentSet();
            DbObject order_status = daOutindentset.getItem(db, id);
            if (order_status.IsEmpty())
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }
            if (order_status.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("单据已审核，不允许此操作！");
            }
            if (order_status.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已登帐，不允许此操作！");
            }
        }

        #endregion

        #endregion
    }
}

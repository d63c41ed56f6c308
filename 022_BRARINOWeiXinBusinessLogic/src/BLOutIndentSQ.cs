/*
 * Serves the WeChat retail return-request bill through API methods that read and write a header
 * table (u_outindentsq), per-style rows (u_outindentsqstyle) and per-SKU rows (u_outindentsqsub).
 * Field and grouping endpoints return fixed column lists that tell the client how to lay out the
 * list and detail grids, and the filter_group strings they use must match the branches in the
 * detail endpoints. Paged list and detail reads go through DAOutIndentSQ, with the page size taken
 * from system parameter P1001302. Header and detail edits first call CheckBillStates, so only
 * bills that are neither audited nor posted can change. After detail edits, the style totals and
 * the header znums are rebuilt. The state endpoint moves a bill through audit, posting and their
 * cancellations inside one transaction, and on posting it may chain the creation of follow-on
 * bills according to the P1006 parameters.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.BusinessLogic.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.refbill;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// Each public method is bound to an API name by ApiAttr and reads request values, system
    /// parameters and the session user through the inherited self, opening its own database object
    /// in a using block.
    /// </summary>
    public class BLOutIndentSQ : BaseBusiness
    {
        #region 微信零售-退货申请-主单页面

        /// <summary>
        /// 退货申请下拉框字段数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.fields.get", "退货申请字段列查询")]
        public CloudDataEntity GetCashierOutIndentSQFields()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = base.self.GetDbBase())
            {
                // fromtype splits the definitions into three groups: 1 is header grid columns
                // sized by fieldwidth, 2 is numeric summary figures placed by fieldcol, and 3 is
                // posting information. The client receives the entries in the order they are
                // added.
                List<CashierFieldsEntity> fieldList = new List<CashierFieldsEntity>();

                fieldList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100001", fieldname = "depotid", fieldlabel = "收货地编号", fieldwidth = 40 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100002", fieldname = "depot_name", fieldlabel = "收货地名称", fieldwidth = 60 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100003", fieldname = "d_type_name", fieldlabel = "业务类型", fieldwidth = 40 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100003", fieldname = "selltype", fieldlabel = "单据类型", fieldwidth = 60 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100004", fieldname = "set_date", fieldlabel = "申请日期", fieldwidth = 100 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100005", fieldname = "bill", fieldlabel = "自编号", fieldwidth = 100 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100006", fieldname = "cz_code", fieldlabel = "参照单号", fieldwidth = 100 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100007", fieldname = "comment", fieldlabel = "备注", fieldwidth = 100 });

                fieldList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100102", fieldname = "znums", fieldlabel = "申请数", fieldcol = 5 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100103", fieldname = "set_nums", fieldlabel = "发货数", fieldcol = 5 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100103", fieldname = "get_nums", fieldlabel = "收货数", fieldcol = 5 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100104", fieldname = "xpsums", fieldlabel = "现价金额", fieldcol = 5 });

                fieldList.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100205", fieldname = "sure_name", fieldlabel = "登账人", fieldwidth = 43 });
                fieldList.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100206", fieldname = "sure_date", fieldlabel = "登账时间", fieldwidth = 57 });

                result.Data = JsonHelper.ModelToJson(fieldList);
            }
            return result;
        }

        /// <summary>
        /// 查询退货申请数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.item.get", "查询退货申请数据")]
        public CloudDataEntity GetCashierOutIndentSQData()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // The store id comes from the session, not from the request, and must be non-empty
                // before any query runs.
                string Depot_Id = self.Depot_Id;
                self.CheckStringParams("店铺编号", Depot_Id, true, 301);

                DAOutIndentSQ dao = new DAOutIndentSQ();
                DbPageTable pageTable = new DbPageTable();
                DbObject system = self.SystemParams;

                // P1001302 is shared with GetCashierOutIndentSQSubInfo. An unset or zero value
                // falls back to 20, which also keeps the page-count division below from dividing
                // by zero.
                int pageSize = system.GetInt32("P1001302");
                if (pageSize == 0)
                    pageSize = 20;//默认20条

                // The requested page index is passed to the DAO unchanged; this method does not
                // clamp it.
                int pageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;

                BLPubWeixin bllPub = new BLPubWeixin();
                bllPub.ReturnExactParams(self.Params);

                //按员工查询：员工id替换
                bool byemp = self.Get("byemp").ToBool();
                // The DAO receives self.Params, so the UserId set here decides which user's bills
                // the query sees. With byemp it is the session's employee id, otherwise the
                // session's userid_auto.
                if (byemp == true)
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                else
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");

                pageTable = dao.GetCashierOutIndentSQData(db, pageTable, system, self.Params);

                result.Data = pageTable.ToJson();
                // RecordCount is returned as a page count by ceiling division, not as a row count.
                // For example, 45 rows with pageSize 20 give (45 + 19) / 20 = 3 pages, and 0 rows
                // give 19 / 20 = 0.
                result.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }



        #endregion

        #region 微信零售-退货申请-明细页面

        /// <summary>
        /// 退货申请汇总条件
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.group.sub.get", "获取退货申请明细汇总条件")]
        public CloudDataEntity GetCashierOutIndentSQSubGroup()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                // These three labels are the filter_group values the client sends back.
                // GetCashierOutIndentSQSubFields and DeleteCashierOutIndentSQSubInfo branch on
                // exactly these strings.
                List<string> GroupList = new List<string>();
                GroupList.Add("款式");
                GroupList.Add("款色");
                GroupList.Add("款号");

                result.Data = JsonHelper.ModelToJson(GroupList);
            }
            return result;
        }

        /// <summary>
        /// 退货申请表格字段
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.fields.sub.get", "获取退货申请明细表格字段")]
        public CloudDataEntity GetCashierOutIndentSQSubFields()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DbObject system = self.SystemParams;

                //允许查看：进货价和建议价（吊牌价），重置参数中的进货价和建议价
                string filter_price = system.GetString("P1001304"); //价格体系优先级
                // Writes the P1001304 setting into the request parameters under filter_price, so
                // any later read of that key in this request sees the system value.
                self.Params.Set("filter_price", filter_price);

                List<CashierSubFieldsEntity> SubList = new List<CashierSubFieldsEntity>();

                //按款式
                if (self.Params.Get("filter_group").Value == "款式")
                {
                    SubList.Add(new CashierSubFieldsEntity { Name = "操作", Width = 70, Field = "button", Click = true, Fixed = true, Level = "", Type = "button", Control = new DbArray() { new DbObject() { { "control_type", "del" }, { "control_text", "删除" } } } });
                    SubList.Add(new CashierSubFieldsEntity { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "数量", Width = 90, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                }

                //按款色
                if (self.Params.Get("filter_group").Value == "款色")
                {
                    SubList.Add(new CashierSubFieldsEntity { Name = "操作", Width = 70, Field = "button", Click = true, Fixed = true, Level = "", Type = "button", Control = new DbArray() { new DbObject() { { "control_type", "del" }, { "control_text", "删除" } } } });
                    SubList.Add(new CashierSubFieldsEntity { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "数量", Width = 90, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                }

                //按款号
                if (self.Params.Get("filter_group").Value == "款号")
                {
                    SubList.Add(new CashierSubFieldsEntity { Name = "操作", Width = 70, Field = "button", Click = true, Fixed = true, Level = "", Type = "button", Control = new DbArray() { new DbObject() { { "control_type", "del" }, { "control_text", "删除" } } } });
                    SubList.Add(new CashierSubFieldsEntity { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "尺码", Width = 60, Field = "sizeid", Click = false, Sort = true, Fixed = true, Align = "left" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "数量", Width = 90, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    SubList.Add(new CashierSubFieldsEntity { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                }

                // A filter_group value that matches none of the three labels leaves the list
                // empty, and the error message is raised instead of returning an empty grid.
                if (SubList.Count <= 0)
                    self.ShowRaiseMessage("未配置汇总表格数据列！");

                result.Data = JsonHelper.ModelToJson(SubList);
            }
            return result;
        }

        /// <summary>
        /// 查询退货申请明细表格数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.data.sub.get", "获取退货申请明细表格数据")]
        public CloudDataEntity GetCashierOutIndentSQSubInfo()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAOutIndentSQ dao = new DAOutIndentSQ();
                DbPageTable pageTable = new DbPageTable();
                string id = self.Get("id").Value;
                // The bill id must be present. The DAO itself is given self.Params, from which it
                // reads its filter values.
                self.CheckStringParams("单据编号", id, true, 301);

                DbObject system = self.SystemParams;
                int pageSize = system.GetInt32("P1001302");
                if (pageSize == 0)
                    pageSize = 20;//默认20条

                int pageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;

                // The page size uses the same P1001302 rule as the header list. Each returned row
                // is then post-processed in place before serialisation.
                pageTable = dao.GetCashierOutIndentSQSubInfo(db, pageTable, self.Params);
                foreach (DbObject obj in pageTable.Data)
                {
                    // A non-empty image file name becomes a full URL: UpdateUrl from
                    // configuration, then /UploadFiles/styleimage/, then the name. For example,
                    // "a.jpg" becomes "<UpdateUrl>/UploadFiles/styleimage/a.jpg". Null or empty
                    // values are left as they are.
                    if (obj.GetString("image_url") != "" && obj.GetString("image_url") != null)
                    {
                        string image_url = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + obj.GetString("image_url");
                        obj.Set("image_url", image_url);
                    }
                }
                result.Data = pageTable.ToJson();
                // This is the same ceiling division as the header list, so the client receives the
                // number of pages.
                result.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }

        /// <summary>
        /// 查询退货申请明细表格数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.data.style.get", "按款获取退货申请明细表格数据")]
        public CloudDataEntity GetCashierOutIndentSQSubInfoByStyle()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAOutIndentSQ dao = new DAOutIndentSQ();
                DbPageTable pageTable = new DbPageTable();

                string ID = self.Get("id").Value;
                self.CheckStringParams("单据编号", ID, true, 301);

                string style_id = self.Get("style_id").Value;
                // Both the bill id and the style id are required, because the query is scoped to a
                // single style on a single bill.
                self.CheckStringParams("款式编号", style_id, true, 301);

                // Returns one row per colour/size pair of the style, with quantities summed across
                // SKU rows. The ids are cast to text for the client. This is the matrix shape that
                // SaveCashierOutIndentSQSubInfo accepts back in data_sub.
                result.Data = JsonHelper.ModelToJson(db.Query(@"
SELECT CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       SUM(a.nums) AS nums
FROM dbo.u_outindentsqsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id AND b.style_id = @style_id
GROUP BY b.color_id,b.size_id", new { id = ID, style_id = style_id }));
            }
            return result;
        }

        /// <summary>
        /// 保存退货申请明细表格数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.data.sub.save", "修改退货申请明细表格数据")]
        public CloudDataEntity SaveCashierOutIndentSQSubInfo()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAOutIndentSQ dao = new DAOutIndentSQ();

                string ID = self.Get("id").Value;
                self.CheckStringParams("单据编号", ID, true, 301);

                string style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id, true, 301);

                // Rejects the edit when the bill is missing, audited or posted. This runs before
                // any row is touched.
                CheckBillStates(db, ID);

                string data_sub = self.Get("data_sub").Value;
                // data_sub is expected to be a JSON array of objects carrying color_id, size_id
                // and nums for the style given in style_id.
                if (string.IsNullOrWhiteSpace(data_sub))
                    self.ShowRaiseMessage("明细数据为空，无法修改！");

                DbArray data = JsonHelper.JsonToDbArray(data_sub);

                string TempTable = self.GetTempTable;
                // The per-request temp table's columns must match the keys in the parsed array for
                // InsertDbArry to load them. nums is INT, so fractional quantities cannot be
                // stored.
                db.Execute(@"CREATE TABLE " + TempTable + "(color_id BIGINT,size_id BIGINT,nums INT)");
                db.InsertDbArry(TempTable, data);

                // Replaces the style's detail as a whole. First, duplicate colour/size entries are
                // summed into #temp. Next, the existing style row and all SKU rows of that style
                // on the bill are deleted. Then one style row is inserted; because #temp holds one
                // style, ROW_NUMBER is 1 and boxid is 'CZ' + RIGHT('000001', 5) = 'CZ00001'.
                // Finally, SKU rows are re-inserted, linked to that style row. Pairs with no
                // matching b_clothing record are dropped by the inner join. Zero quantities are
                // inserted too.
                db.Execute(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT @style_id AS style_id,a.color_id,a.size_id,SUM(a.nums) AS nums
INTO #temp
FROM " + TempTable + @" AS a
GROUP BY a.color_id,a.size_id

DELETE a
FROM dbo.u_outindentsqstyle AS a
WHERE a.code = @code AND a.style_id = @style_id;

DELETE a 
FROM dbo.u_outindentsqsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
WHERE a.code = @code AND b.style_id = @style_id;

--款式明细
INSERT INTO dbo.u_outindentsqstyle(id,code,boxid,style_id,nums)
SELECT dbo.func_newid() AS id,@code AS code,
       'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER() OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       a.style_id,SUM(a.nums) AS nums
FROM #temp AS a
GROUP BY a.style_id;

--数量明细
INSERT INTO dbo.u_outindentsqsub(id,code,style_code,clothing_id,nums)
SELECT dbo.func_newid(),@code AS code,c.id AS style_code,b.id AS clothing_id,a.nums
FROM #temp AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id AND a.size_id = b.size_id
INNER JOIN dbo.u_outindentsqstyle AS c ON a.style_id = c.style_id
WHERE c.code = @code;", new { code = ID, style_id = style_id });

                // Rebuilds the header total from all SKU rows of the bill, across every style.
                // Because of the LEFT JOIN, a bill with no SKU rows gets NULL rather than 0.
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_outindentsq AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_outindentsqsub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new { id = ID });

                BLStylePriceRefreshPublic blPrice = new BLStylePriceRefreshPublic(self.Params);
                // Price refresh runs last, so it sees the rewritten quantities. 2001011 is the
                // same code passed to LogHelper2 in the state endpoint.
                blPrice.RefreshPricePublic(db, ID, 2001011);
            }
            return result;
        }

        /// <summary>
        /// 删除退货申请明细表格数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.data.sub.del", "删除退货申请明细表格数据")]
        public CloudDataEntity DeleteCashierOutIndentSQSubInfo()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAOutIndentSQ dao = new DAOutIndentSQ();

                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                CheckBillStates(db, id);

                // The bill id comes from a request parameter. The grouping and the style, colour
                // and size ids come from the JSON body.
                DbObject data = JsonHelper.JsonToDbObject(self.Data);
                string style_id = data.GetString("style_id");
                string color_id = data.GetString("color_id");
                string size_id = data.GetString("size_id");

                // The deletion and the three total recalculations that follow commit together.
                db.BeginTransaction();

                // The grouping decides how much is removed: style removes every SKU of the style,
                // style-colour only that colour's SKUs, and style-size a single SKU. Only the ids
                // that grouping needs are checked. An unknown grouping deletes nothing, but the
                // totals are still recomputed and committed.
                switch (data.GetString("filter_group"))
                {
                    case "款式":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        db.Execute(@"
DELETE a 
FROM dbo.u_outindentsqsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id", new { id = id, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                    case "款色":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        self.CheckStringParams("颜色编号", color_id, true, 301);
                        db.Execute(@"
DELETE a 
FROM dbo.u_outindentsqsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id", new { id = id, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                    case "款号":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        self.CheckStringParams("颜色编号", color_id, true, 301);
                        self.CheckStringParams("尺码编号", size_id, true, 301);
                        db.Execute(@"
DELETE a 
FROM dbo.u_outindentsqsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id 
AND b.size_id = @size_id", new { id = id, style_id = style_id, color_id = color_id, size_id = size_id });
                        break;
                }

                // Rebuilds every style row's quantity from its remaining SKU rows. A style left
                // with no SKUs gets NULL through the LEFT JOIN, which the next statement removes.
                db.Execute(@"
UPDATE a SET a.nums = b.nums
FROM dbo.u_outindentsqstyle AS a
LEFT JOIN (
	SELECT a.code,b.style_id,SUM(a.nums) AS nums
	FROM dbo.u_outindentsqsub AS a
	INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
	WHERE a.code = @id
	GROUP BY a.code,b.style_id
) AS b ON a.code = b.code AND a.style_id = b.style_id
WHERE a.code = @id", new { id = id });

                // Removes style rows whose quantity is NULL or 0, so a style emptied by the
                // deletion above does not remain in the bill.
                db.Execute(@"DELETE a FROM dbo.u_outindentsqstyle AS a WHERE a.code = @id AND ISNULL(a.nums, 0) = 0", new { id = id });

                // The header total is recomputed after the style cleanup. It becomes NULL when no
                // SKU rows remain.
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_outindentsq AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_outindentsqsub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new { id = id });

                db.Commit();
            }
            return result;
        }

        #endregion

        #region 微信零售-退货申请-单据编辑页面

        /// <summary>
        /// 按单查询退货申请主单数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.byid.get", "按单查询退货申请主单数据")]
        public CloudDataEntity GetCashierOutIndentSQById()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                // The LEFT JOIN to SKU rows repeats the header once per line, so header columns
                // are folded with MAX and grouped by id. Quantity and the x_price and s_price
                // amounts are summed per line. byref is reduced to 0 or 1. The formatted set_date
                // uses style 126 cut to 10 characters, which is year-month-day. Both depot joins
                // are inner joins, so a bill whose depot record is missing returns no row.
                result.Data = JsonHelper.ModelToJson(db.QueryItem(@"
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
FROM dbo.u_outindentsq AS a
LEFT JOIN dbo.u_outindentsqsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
WHERE a.id = @id
GROUP BY a.id", new { id = id }));
            }

            return result;
        }

        /// <summary>
        /// 增加退货申请主单数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.item.add", "新增退货申请数据")]
        public CloudDataEntity AddCashierOutIndentSQ()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAOutIndentSQ dao = new DAOutIndentSQ();
                DASystemFormBill daSystemForm = new DASystemFormBill();
                DbObject data = JsonHelper.JsonToDbObject(self.Data);

                // The new bill id is allocated first because the bill number generator below takes
                // it as an argument.
                string billid = self.NewId;

                string user = self.UserInfo.GetString("userid_auto");
                string username = self.UserInfo.GetString("username");
                // filter_dtype is read from a request parameter, not from the JSON body, and is
                // required.
                string dtype = self.Get("filter_dtype").Value;
                if (string.IsNullOrWhiteSpace(dtype))
                    self.ShowRaiseMessage("单据类型不允许为空！");
                // The bill number is produced by the shared form numbering for form type ct302,
                // keyed by user and bill id. This happens before the depot and required-field
                // checks.
                string code = daSystemForm.GetID(db, Cloud.Public.Entity.EnumFormType.ct302, user, billid);

                // The string comparison also treats two missing depot values as equal, so a body
                // without either depot is rejected here.
                if (data.GetString("setdepot_id") == data.GetString("depot_id"))
                    self.ShowRaiseMessage("发货地与收货地不能一样！");

                // Totals start at 0 and are filled in later by the detail save. cz_date copies
                // set_date. z_date and set_time both take the current server date.
                var model = new
                {
                    id = billid,
                    states = data.GetValue("states"), //单据状态：0未提交,1审核,2登账,3反审核,4反登账,5结案,6结束 ,
                    code = code,
                    bill = data.GetValue("bill"),
                    selltype = data.GetValue("selltype"),
                    salestype = data.GetValue("salestype"),
                    dtype = dtype,
                    merchant_id = data.GetString("merchant_id"),
                    depot_id = data.GetString("depot_id"),
                    setdepot_id = data.GetString("setdepot_id"),
                    setmerchant_id = data.GetString("setmerchant_id"),
                    set_date = data.GetValue("set_date"),
                    cz_date = data.GetValue("set_date"),
                    z_date = self.GetDate, //制单日期
                    comment = data.GetValue("comment"),
                    znums = 0, //总数量
                    zsums = 0, //总金额
                    set_time = self.GetDate,
                    c_user = user, //制单人编号
                    c_name = username, //制单人名称
                    backrate = data.GetValue("backrate"),
                    backdate = data.GetValue("backdate")
                };

                // These required-field checks run on the built model. This is the first point
                // where the depot ids are checked for being present.
                self.CheckStringParams("id", model.id, true, 301);
                self.CheckStringParams("单据编号", model.code, true, 301);
                self.CheckStringParams("发货店铺", model.setdepot_id, true, 301);
                self.CheckStringParams("收货仓库", model.depot_id, true, 301);

                dao.AddCashierOutIndentSQ(db, model);

                // The new id and number are returned so the client can open the bill for detail
                // entry.
                DbObject obj = new DbObject();
                obj.Add("id", model.id);
                obj.Add("code", model.code);
                result.Data = JsonHelper.ModelToJson(obj);
            }
            return result;
        }

        /// <summary>
        /// 保存退货申请主单数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.item.save", "保存退货申请数据")]
        public CloudDataEntity SaveCashierOutIndentSQ()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                DAOutIndentSQ dao = new DAOutIndentSQ();
                string id = self.Get("id").Value;

                self.CheckStringParams("单据编号", id, true, 301);
                DbObject data = JsonHelper.JsonToDbObject(self.Data);

                // Only bills that are neither audited nor posted can be saved.
                CheckBillStates(db, id);

                // The shipping depot is compared here but is not part of the update model, so this
                // save cannot change it.
                if (data.GetString("setdepot_id") == data.GetString("depot_id"))
                    self.ShowRaiseMessage("发货地与收货地不能一样！");

                // Only these header fields and the modifier stamp are passed to Edit. State,
                // dtype, totals and creator fields are left as stored.
                var model = new
                {
                    bill = data.GetValue("bill"),
                    selltype = data.GetValue("selltype"),
                    depot_id = data.GetString("depot_id"),
                    merchant_id = data.GetString("merchant_id"),
                    set_date = data.GetValue("set_date"),
                    cz_date = data.GetValue("set_date"),
                    comment = data.GetValue("comment"),

                    m_date = self.GetDate, //修改日期
                    m_name = self.UserInfo.GetString("username"), //修改人名称
                };

                self.CheckStringParams("单据编号", id, true, 301);
                self.CheckStringParams("收货仓库", model.depot_id, true, 301);

                dao.Edit(db, model, id);
            }
            return result;
        }

        #endregion

        #region 新逻辑 微信零售 退货申请单据列表
        /// <summary>
        /// 删除退货申请
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.item.del", "删除退货申请数据")]
        public CloudDataEntity DeleteCashierOutIndentSQ()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                DAOutIndentSQ dao = new DAOutIndentSQ();

                //禁止删除已登账的单据
                dao.CheckOutIndentSQStates(db, id);

                // The state check above runs outside the transaction. Only the delete itself is
                // committed as a unit.
                db.BeginTransaction();

                dao.DeleteCashierOutIndentSQ(db, id);

                db.Commit();

            }
            return result;
        }
        #endregion

        #region 单据状态审核及登账与反登账
        /// <summary>
        /// 修改退货申请单据状态
        /// </summary>
        [ApiAttr("business.weixin.cashier.outindentsq.states.edit", "修改退货申请单据状态")]
        public CloudDataEntity EditCashierOutIndentSQStates()
        {
            using (var db = self.GetDbBase())
            {
                CloudDataEntity result = new CloudDataEntity();

                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                string state = self.Get("states").Value;
                self.CheckStringParams("状态", state, true, 301);

                // The state, date and comment are taken from the raw request. The same DbObject is
                // later serialised into the operation log.
                DbObject oldModel = new DbObject();
                oldModel.Add("id", self.Get("id").Value);
                oldModel.Add("date", self.Get("date").Value);
                oldModel.Add("comment", self.Get("comment").Value);
                oldModel.Add("states", self.Get("states").Value);
                oldModel.Add("userid", self.Get("userid").Value);
                oldModel.Add("username", self.Get("username").Value);
                FormChksureEntity model = new FormChksureEntity(oldModel);

                // The acting user always comes from the session, overwriting any userid or
                // username sent in the request.
                model.userid = self.UserInfo.GetString("userid_auto");
                model.username = self.UserInfo.GetString("username");

                // A single transaction covers the state change and any chained bill creation, and
                // it is committed only after the switch.
                db.BeginTransaction();

                DAOutIndentSQ da = new DAOutIndentSQ();
                // The current audit/post flags are read once here, and every branch below checks
                // its preconditions against this snapshot.
                var oldForm = da.check_status(db, id);

                // The branches form a state machine. Draft does nothing. Audit requires an
                // existing, unaudited bill. Posting requires an audited, unposted bill. Cancelling
                // an audit requires an audited bill that is not posted. Cancelling a posting
                // requires a posted bill that is neither closed nor referenced.
                switch ((FormChksureType)model.states)
                {
                    case FormChksureType.isdrft:
                        break;
                    case FormChksureType.ischksure:

                        self.CheckDateTimeParams("日期", model.date, true, 301);
                        da.check_chksure(db, id);
                        if (oldForm == null)
                            throw new ResultException("此单不存在，不允许审核！");
                        if (oldForm.GetInt32("chk_sure") == 1)
                            throw new ResultException("此单据已审核，不允许再次审核！");

                        //删除空白明细
                        da.DeleteOutIndentSQSubByNumsInZero(db, id);

                        //调用公共审核工具进行审核
                        BLFormSureDomain bll = new BLFormSureDomain(self.Params, db);
                        bll.ChkSureOutIndentSQ(EnumFormSureType.ischksure, id, model.date, model.comment);
                        LogHelper2.Add(base.self.UserName, 2001011, EnumLogType2.isChkSure, id, oldModel.GetString("code"), JsonHelper.ModelToJson(oldModel));
                        break;
                    case FormChksureType.issure:

                        self.CheckDateTimeParams("日期", model.date, true, 301);

                        if (oldForm == null)
                            throw new ResultException("此单不存在，不允许审核！");
                        if (oldForm.GetInt32("sure") == 1)
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        if (oldForm.GetInt32("chk_sure") == 0)
                            throw new ResultException("此单据没有审核，不允许登账！");

                        //调用公共审核工具进行登账
                        BLFormSureDomain bllsure = new BLFormSureDomain(self.Params, db);
                        bllsure.ChkSureOutIndentSQ(EnumFormSureType.issure, id, model.date, model.comment);

                        //是否启用退货申请参照退货通知生成退货单，退货单参照退货单直接登账、结案
                        if (!self.SystemParams.GetBoolean("P1006006"))
                        {
                            // When P1006006 is off, the chain below runs and filter_ref_sub is set
                            // in the parameters passed to the reference routines. A return-bill id
                            // is allocated even when no later condition uses it.
                            self.Params.Set("filter_ref_sub", "true");
                            string billidOut = self.NewId;

                            //退货通知单自动生成退货单
                            if (self.SystemParams.GetBoolean("P1006001"))
                            {
                                BLFromRefPubilc refpub = new BLFromRefPubilc();
                                refpub.OutIndentSqRefOutIndentChk(db, billidOut, id, base.self);
                            }
                            //退货通知单自动生成退货单后直接登账、结案
                            if (self.SystemParams.GetBoolean("P1006001") && self.SystemParams.GetBoolean("P1006016"))
                            {
                                DSOutindentChk ds = new DSOutindentChk(self.Params);
                                ds.ChkSure(db, billidOut, model.date, model.comment);
                                ds.Sure(db, billidOut, model.date, model.comment);
                            }
                            //退货单据审核登账时是否自动生成退货入库单
                            if (self.SystemParams.GetBoolean("P1006001") && self.SystemParams.GetBoolean("P1006016") && self.SystemParams.GetBoolean("P1006002"))
                            {
                                string billidIn = self.NewId;
                                BLFromRefPubilc refpub = new BLFromRefPubilc();
                                refpub.OutIndentChkRefOutIndentSet(db, billidIn, billidOut, base.self);
                            }
                        }
                        LogHelper2.Add(base.self.UserName, 2001011, EnumLogType2.isSure, id, oldModel.GetString("code"), JsonHelper.ModelToJson(oldModel));
                        break;

                    case FormChksureType.ischksure_cancel:
                        if (oldForm == null)
                            throw new ResultException("此单不存在，不允许审核！");
                        if (oldForm.GetInt32("chk_sure") == 0)
                            throw new ResultException("此单据没有审核，不允许反审核！");
                        if (oldForm.GetInt32("sure") == 1)
                            throw new ResultException("此单据已登帐，不允许反审核！");

                        //调用公共审核工具进行反审核
                        BLFormSureDomain bllcc = new BLFormSureDomain(self.Params, db);
                        bllcc.ChkSureOutIndentSQ(EnumFormSureType.ischksure_cancel, id, model.date, model.comment);
                        LogHelper2.Add(base.self.UserName, 2001011, EnumLogType2.isChkSure_Cancel, id, oldModel.GetString("code"), JsonHelper.ModelToJson(oldModel));
                        break;
                    case FormChksureType.issure_cancel:
                        if (oldForm == null)
                            throw new ResultException("此单不存在，不允许审核！");
                        if (oldForm.GetInt32("sure") == 0)
                            throw new ResultException("此单据没有登账，不允许反登账！");
                        // A closed bill (ov_sure) cannot have its posting cancelled.
                        if (oldForm.GetBoolean("ov_sure") == true)
                            throw new ResultException("单据已结案，不允许此操作！");
                        // A bill that a downstream bill already references cannot have its posting
                        // cancelled.
                        if(da.CheckOutindentchkUse(db,id))
                            throw new ResultException("单据已被参照，不允许反登账！");


                        //调用公共审核工具进行反登账
                        BLFormSureDomain bllsc = new BLFormSureDomain(self.Params, db);
                        bllsc.ChkSureOutIndentSQ(EnumFormSureType.issure_cancel, id, model.date, model.comment);
                        LogHelper2.Add(base.self.UserName, 2001011, EnumLogType2.isSure_Cancel, id, oldModel.GetString("code"), JsonHelper.ModelToJson(oldModel));
                        break;
                    default:
                        break;
                }

                // Draft and unknown states reach the commit without any changes.
                db.Commit();

                return result;
            }
        }

        /// <summary>
        /// 检查单据状态：未审核且未登账的单据才允许修改
        /// </summary>
        private void CheckBillStates(DbFactory db, string id)
        {
            // Loads the header row used to decide whether the bill may still be edited. Callers
            // invoke this before any write.
            DAOutIndentSQ da = new DAOutIndentSQ();
            DbObject obj = da.getItem(db, id);
            if (obj.IsEmpty())
                throw new ResultException("单据不存在，不允许此操作！");
            // The test is greater than zero, so any positive audit or posting flag blocks the
            // change, not only the value 1.
            if (obj.GetInt32("chk_sure") > 0)
                throw new ResultException("单据已审核，不允许此操作！");
            if (obj.GetInt32("sure") > 0)
                throw new ResultException("单据已登帐，不允许此操作！");
        }
        #endregion
    }
}

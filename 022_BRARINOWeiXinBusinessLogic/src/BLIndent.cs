/*
 * Serves the WeChat cashier screens for replenishment orders: a nested menu tree, column
 * definitions, paged order and line lists, a colour-by-size quantity grid for one style, a single
 * order header with totals, and saving or deleting lines. Each endpoint opens its own DbBase,
 * reads request values through self.Get, self.Data or self.Params, and returns JSON in a
 * CloudDataEntity. Paged endpoints take their page size from system parameter P1001302 and report
 * a page count in RecordCount. Both write endpoints call CheckBillStates first, then change
 * u_indentsub and recompute u_indentstyle and u_indent.znums inside one transaction committed at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.BusinessLogic.system;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 补货业务类
    /// </summary>
    public partial class BLIndent : BaseBusiness
    {
        #region 给微信提供的接口

        /// <summary>
        /// 获取菜单列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.menulist.item.get", "获取菜单列表")]
        public CloudDataEntity GetCashierMenulList ()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // Returns only top-level rows whose d_type is NULL or 0, ordered by showorder and
                // then groupid; their child rows are attached one parent at a time below.
                DbArray dbArray = db.Query(@"SELECT * FROM dbo.plat_menu_wx AS a WHERE ISNULL(a.d_type ,0) = 0 ORDER BY showorder,groupid");

                foreach (DbObject dRow in dbArray)
                {
                    // One sub-menu query runs for each top-level row, matching
                    // plat_menusub_wx.code to the parent's id, so the number of round trips grows
                    // with the number of top-level menus.
                    DbArray dbArraySub = db.Query(@"SELECT * FROM dbo.plat_menusub_wx AS a WHERE a.code = @id ORDER BY showorder,a.menuid", 
                                                    new
                                                    {
                                                        id = dRow.GetString("id")
                                                    });

                    // Storing the children under the key "data" on each parent row makes the
                    // serialized JSON nest every sub-menu list inside its parent object.
                    dRow.Add("data", dbArraySub);
                }

                dataEntity.Data = JsonHelper.ModelToJson(dbArray);
            }

            return dataEntity;
        }

        /// <summary>
        /// 补货字段列查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.fields.get", "补货字段列查询")]
        public CloudDataEntity GetCashierIndentFields ()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                List<CashierFieldsEntity> fList = new List<CashierFieldsEntity>();
                // The list is fixed in code, not read from the database. Rows are grouped by
                // fromtype: groups 1 and 3 size themselves with fieldwidth, while group 2, the
                // quantity and amount totals, uses fieldcol instead. In group 3 each name/date
                // pair has widths 43 and 57, which add up to 100, as do the two 50-wide entries at
                // the top of group 1. Several fieldname values match column aliases returned by
                // GetCashierIndentById, such as setdepot_name, bill, comment, znums and xpsums.
                fList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100001", fieldname = "setdepotid", fieldlabel = "发货仓库", fieldwidth = 50 });
                fList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100002", fieldname = "setdepot_name", fieldlabel = "仓库名称", fieldwidth = 50 });
                fList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100003", fieldname = "bill", fieldlabel = "自编号", fieldwidth = 100 });
                fList.Add(new CashierFieldsEntity { fromtype = 1, fieldid = "100004", fieldname = "comment", fieldlabel = "备注", fieldwidth = 100 });
                fList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100005", fieldname = "znums", fieldlabel = "补货数", fieldcol = 5 });
                fList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100006", fieldname = "phnums", fieldlabel = "配货数", fieldcol = 5 });
                fList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100007", fieldname = "sj_phnums", fieldlabel = "实配数", fieldcol = 5 });
                fList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100008", fieldname = "fhnums", fieldlabel = "发货数", fieldcol = 5 });
                fList.Add(new CashierFieldsEntity { fromtype = 2, fieldid = "100009", fieldname = "xpsums", fieldlabel = "现价金额", fieldcol = 5 });
                fList.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100010", fieldname = "cr_name", fieldlabel = "创建人", fieldwidth = 43 });
                fList.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100011", fieldname = "cr_date", fieldlabel = "创建时间", fieldwidth = 57 });
                fList.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100012", fieldname = "chk_name", fieldlabel = "审核人", fieldwidth = 43 });
                fList.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100013", fieldname = "chk_date", fieldlabel = "审核时间", fieldwidth = 57 });
                fList.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100014", fieldname = "sure_name", fieldlabel = "登账人", fieldwidth = 43 });
                fList.Add(new CashierFieldsEntity { fromtype = 3, fieldid = "100015", fieldname = "sure_date", fieldlabel = "登账时间", fieldwidth = 57 });

                dataEntity.Data = JsonHelper.ModelToJson(fList);
            }

            return dataEntity;
        }

        /// <summary>
        /// 查询补货数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.item.get", "查询补货数据")]
        public CloudDataEntity GetCashierIndentData()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                //当前操作店铺id
                string curr_depot_id = this.self.Depot_Id;
                //店铺id校验不为空
                self.CheckStringParams("店铺编号", curr_depot_id);

                DAIndent daIndent = new DAIndent();
                DbPageTable pageTable = new DbPageTable();
                //系统参数
                DbObject SysParams = this.self.SystemParams;
                //分页数
                int pageSize = SysParams.GetInt32("P1001302");
                // When P1001302 reads as 0, the list falls back to 20 rows per page, which also
                // keeps the page-count division below from dividing by zero.
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                //当前页
                int pageIndex = this.self.Get("pageindex").ToInt32();

                // pageindex is handed to the data layer exactly as it was read from the request,
                // with no range check in this method.
                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;

                //获取与window业务通用的数据过滤表达式
                BLPubWeixin weixinPublic = new BLPubWeixin();
                //返回通用的过滤参数
                weixinPublic.ReturnExactParams(this.self.Params);

                //是否按当前操作员查询
                bool byemp = self.Get("byemp").ToBool();
                // The byemp flag decides which identity goes into Params.UserId: the employeid
                // from UserInfo when true, otherwise userid_auto. It has to be set before
                // GetCashierIndentData, because that call receives the same Params object.
                if (byemp)
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    this.self.Params.UserId = this.self.Params.UserInfo.GetString("userid_auto");
                }

                //获取列表并返回数据
                pageTable = daIndent.GetCashierIndentData(db, pageTable, SysParams, this.self.Params);
                dataEntity.Data = pageTable.ToJson();
                // RecordCount is turned into a page count by ceiling division: 45 rows at 20 per
                // page give (45 + 19) / 20 = 3, and 0 rows give 0.
                dataEntity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }

            return dataEntity;
        }

        /// <summary>
        /// 获取补货明细汇总条件
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.group.sub.get", "获取补货明细汇总条件")]
        public CloudDataEntity GetCashierIndentSubGroup()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                List<string> list = new List<string>();
                // These three labels are the exact filter_group values that
                // GetCashierIndentSubFields and DeleteCashierIndentSubInfo compare against, so a
                // label renamed here without changing those comparisons would leave that level
                // unmatched.
                list.Add("款式");
                list.Add("款色");
                list.Add("款号");

                dataEntity.Data = JsonHelper.ModelToJson(list);
            }

            return dataEntity;
        }

        /// <summary>
        /// 获取补货明细表格字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.fields.sub.get", "获取补货明细表格字段")]
        public CloudDataEntity GetCashierIndentSubFields()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbObject dbObject = self.SystemParams;
                //实收金额取值参数
                string filter_price = dbObject.GetString("P1001304");
                // P1001304 is not used further in this method; it is only copied into the shared
                // request Params under the key filter_price.
                this.self.Params.Set("filter_price", filter_price);

                // The user row queried next is looked up by the caller's system_user_id. Of its
                // two columns, only byviewprice is read below, where it decides whether the
                // discount and settlement columns are added.
                List<CashierSubFieldsEntity> list = new List<CashierSubFieldsEntity>();

                //当前用户权限
                DbObject drUser = db.QueryItem(@"SELECT TOP 1 a.byviewcost,a.byviewprice FROM dbo.plat_user AS a WHERE a.id = @user_id",
                                    new { user_id = this.self.UserInfo.GetString("system_user_id") });
                // The three filter_group blocks are mutually exclusive and build the grid from the
                // coarsest level to the finest: 款式 shows style columns, 款色 adds colour id and
                // name, and 款号 adds size as well. Every level starts with the same delete button
                // and image column. Only at the 款式 level are styleid and style_name clickable; the
                // other two levels set Click to false. Sorting on quantity uses the compound key
                // "nums,xpsums".
                if (this.self.Params.Get("filter_group").Value == "款式")
                {
                    list.Add(new CashierSubFieldsEntity
                    {
                        Name = "操作",
                        Width = 70,
                        Field = "button",
                        Click = true,
                        Fixed = true,
                        Level = "",
                        Type = "button",
                        Control = new DbArray()
                        {
                            new DbObject()
                            {
                                { "control_type", "del" },
                                { "control_text", "删除" }
                            }
                        }
                    });
                    list.Add(new CashierSubFieldsEntity { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "数量", Width = 90, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    list.Add(new CashierSubFieldsEntity { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                    // Without byviewprice the definition ends at the current-price amount, and the
                    // discount, settlement price and settlement amount columns are left out.
                    if (drUser.GetBoolean("byviewprice"))
                    {
                        list.Add(new CashierSubFieldsEntity { Name = "折扣", Width = 90, Field = "discount", Click = false, Sort = true, Sort_Name = "discount" });
                        list.Add(new CashierSubFieldsEntity { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                        list.Add(new CashierSubFieldsEntity { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                    }
                }
                if (this.self.Params.Get("filter_group").Value == "款色")
                {
                    list.Add(new CashierSubFieldsEntity
                    {
                        Name = "操作",
                        Width = 70,
                        Field = "button",
                        Click = true,
                        Fixed = true,
                        Level = "",
                        Type = "button",
                        Control = new DbArray()
                        {
                            new DbObject()
                            {
                                { "control_type", "del" },
                                { "control_text", "删除" }
                            }
                        }
                    });
                    list.Add(new CashierSubFieldsEntity { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "数量", Width = 90, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    list.Add(new CashierSubFieldsEntity { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                    if (drUser.GetBoolean("byviewprice"))
                    {
                        list.Add(new CashierSubFieldsEntity { Name = "折扣", Width = 90, Field = "discount", Click = false, Sort = true, Sort_Name = "discount" });
                        list.Add(new CashierSubFieldsEntity { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                        list.Add(new CashierSubFieldsEntity { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                    }
                }
                if (this.self.Params.Get("filter_group").Value == "款号")
                {
                    list.Add(new CashierSubFieldsEntity
                    {
                        Name = "操作",
                        Width = 70,
                        Field = "button",
                        Click = true,
                        Fixed = true,
                        Level = "",
                        Type = "button",
                        Control = new DbArray()
                        {
                            new DbObject()
                            {
                                { "control_type", "del" },
                                { "control_text", "删除" }
                            }
                        }
                    });
                    list.Add(new CashierSubFieldsEntity { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "尺码", Width = 60, Field = "sizeid", Click = false, Sort = true, Fixed = true, Align = "left" });
                    list.Add(new CashierSubFieldsEntity { Name = "数量", Width = 90, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    list.Add(new CashierSubFieldsEntity { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                    if (drUser.GetBoolean("byviewprice"))
                    {
                        list.Add(new CashierSubFieldsEntity { Name = "折扣", Width = 90, Field = "discount", Click = false, Sort = true, Sort_Name = "discount" });
                        list.Add(new CashierSubFieldsEntity { Name = "结算价", Width = 90, Field = "s_price", Click = false, Sort = true, Sort_Name = "s_price" });
                        list.Add(new CashierSubFieldsEntity { Name = "结算金额", Width = 110, Field = "spsums", Click = false, Sort = true, Sort_Name = "spsums" });
                    }
                }

                // A filter_group that matches none of the three labels, including a missing one,
                // leaves the list empty and triggers this message.
                if(list.Count <= 0)
                {
                    this.self.ShowRaiseMessage("未配置汇总表格数据列！");
                }

                dataEntity.Data = JsonHelper.ModelToJson(list);
            }

            return dataEntity;
        }

        /// <summary>
        /// 获取补货明细表格数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.data.sub.get", "获取补货明细表格数据")]
        public CloudDataEntity GetCashierIndentSubInfo()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                DbPageTable pageTable = new DbPageTable();
                //主单编号
                string id = this.self.Get("id").Value;
                //主单编号校验不为空
                self.CheckStringParams("单据编号", id);

                //系统参数
                DbObject SysParams = this.self.SystemParams;
                //分页数
                int pageSize = SysParams.GetInt32("P1001302");
                if (pageSize == 0)
                {
                    pageSize = 20;
                }
                //当前页
                int pageIndex = this.self.Get("pageindex").ToInt32();

                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;

                //获取列表并返回数据
                pageTable = daIndent.GetCashierIndentSubInfo(db, pageTable, this.self.Params);

                DbArray dataSource = pageTable.Data;
                // Relative image names are turned into full URLs: "a.jpg" becomes the UpdateUrl
                // configuration value followed by "/UploadFiles/styleimage/a.jpg". Rows whose
                // image_url is null or empty keep their value. The loop runs before ToJson below,
                // which builds the response.
                foreach (DbObject row in dataSource)
                {
                    if (row.GetString("image_url") != "" && row.GetString("image_url") != null)
                    {
                        string picPath = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + row.GetString("image_url");
                        row.Set("image_url", picPath);
                    }
                }

                dataEntity.Data = pageTable.ToJson();
                // Uses the same ceiling division as the order list: 41 lines at 20 per page give
                // (41 + 19) / 20 = 3 pages.
                dataEntity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }

            return dataEntity;
        }

        /// <summary>
        /// 按款获取补货明细表格数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.data.style.get", "按款获取补货明细表格数据")]
        public CloudDataEntity GetCashierIndentSubInfoByStyle()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                DbPageTable pageTable = new DbPageTable();
                //款式编号
                string id = this.self.Get("id").Value;
                //款式编号校验不为空
                self.CheckStringParams("单据编号", id);
                //款式编号
                string style_id = this.self.Get("style_id").Value;
                //款式编号校验不为空
                self.CheckStringParams("款式编号", style_id);

                // Returns, without paging, the total quantity for each colour and size combination
                // of one style within one order, with both ids cast to strings. Lines of other
                // styles in the order are not included. The column names color_id, size_id and
                // nums are the same three that SaveCashierIndentSubInfo's temporary table holds.
                dataEntity.Data = JsonHelper.ModelToJson(db.Query(@"
SELECT CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       SUM(a.nums) AS nums
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id AND b.style_id = @style_id
GROUP BY b.color_id,b.size_id", new
{
    id = id,
    style_id = style_id
}));
            }

            return dataEntity;
        }

        /// <summary>
        /// 修改补货明细表格数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.data.sub.save", "修改补货明细表格数据")]
        public CloudDataEntity SaveCashierIndentSubInfo()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                //主单编号
                string id = this.self.Get("id").Value;
                //主单编号校验不为空
                self.CheckStringParams("单据编号", id);
                //款式编号
                string style_id = this.self.Get("style_id").Value;
                //款式编号校验不为空
                self.CheckStringParams("款式编号", style_id);

                //判断当前单据的状态是否可以删除
                CheckBillStates(db, id);

                //明细数据
                string data_sub = this.self.Get("data_sub").Value;
                // Runs after the bill-state check above and before the temporary table is created
                // or the transaction begins; a blank data_sub triggers this message.
                if (string.IsNullOrWhiteSpace(data_sub))
                {
                    this.self.ShowRaiseMessage("明细数据为空，无法修改！");
                }


                // Each element of data_sub is expected to carry color_id, size_id and nums, the
                // three columns of the temporary table it is inserted into. Combinations with no
                // matching b_clothing row for this style are dropped later by the insert's inner
                // join.
                DbArray dbArray = JsonHelper.JsonToDbArray(data_sub);
                //创建临时表
                string tempTable = this.self.GetTempTable;

                // The temporary table is created and filled before BeginTransaction, so these two
                // steps sit outside the transaction. Its name comes from self.GetTempTable and is
                // concatenated into the SQL here and in the batch below.
                db.Execute(@"CREATE TABLE " + tempTable + "(color_id BIGINT,size_id BIGINT,nums INT)");

                //录入数据
                db.InsertDbArry(tempTable, dbArray);

                //事务开始
                db.BeginTransaction();

                // In one batch, the posted rows are summed per colour and size, so two rows of 3
                // and 2 for the same size become one row of 5, and each row is tagged with
                // style_id. Every existing style row and line of that style in the order is
                // deleted, so the post replaces the style rather than merging into it. One
                // u_indentstyle row is then inserted, numbered 'CZ00001' because #temp holds a
                // single style, followed by its lines. Deleting first also means the join to
                // u_indentstyle finds only the new row, so each size is inserted once.
                db.Execute(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT @style_id AS style_id,a.color_id,a.size_id,SUM(a.nums) AS nums
INTO #temp
FROM " + tempTable + @" AS a
GROUP BY a.color_id,a.size_id

DELETE a
FROM dbo.u_indentstyle AS a
WHERE a.code = @code AND a.style_id = @style_id;

DELETE a 
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
WHERE a.code = @code AND b.style_id = @style_id;

--款式明细
INSERT INTO dbo.u_indentstyle(id,code,boxid,style_id,nums)
SELECT dbo.func_newid() AS id,@code AS code,
       'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER() OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       a.style_id,SUM(a.nums) AS nums
FROM #temp AS a
GROUP BY a.style_id;

--数量明细
INSERT INTO dbo.u_indentsub(id,code,style_code,clothing_id,nums)
SELECT dbo.func_newid(),@code AS code,c.id AS style_code,b.id AS clothing_id,a.nums
FROM #temp AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id AND a.size_id = b.size_id
INNER JOIN dbo.u_indentstyle AS c ON a.style_id = c.style_id
WHERE c.code = @code;", new
{
    code = id,
    style_id = style_id
});

                //更新主单数量
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_indent AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_indentsub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new
{
    id = id
});

                //刷新价格
                string dType = this.self.Get("filter_dtype").Value;
                // By this point u_indent.znums has been recomputed from the order's lines; the
                // LEFT JOIN leaves it NULL when the order has no lines. The document type is only
                // checked now, after those writes in the open transaction.
                if (string.IsNullOrWhiteSpace(dType))
                {
                    this.self.ShowRaiseMessage("单据类型不允许为空！");
                }

                BLStylePriceRefreshPublic refreshPrice = new BLStylePriceRefreshPublic(self.Params);
                // filter_dtype values "0" and "1" choose the price code passed to
                // RefreshPricePublic; any other non-blank value skips the refresh, and the changes
                // are still committed.
                if (dType == "0") //零售
                {
                    refreshPrice.RefreshPricePublic(db, id, 2001004); //刷新零售价
                }
                else if (dType == "1") //批发
                {
                    refreshPrice.RefreshPricePublic(db, id, 2001005); //刷新批发价
                }

                //事务提交
                db.Commit();
            }

            // The entity returned here has no Data assigned.
            return dataEntity;
        }

        /// <summary>
        /// 删除补货明细表格数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.data.sub.del", "删除补货明细表格数据")]
        public CloudDataEntity DeleteCashierIndentSubInfo()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndent daIndent = new DAIndent();
                //主单编号
                string id = this.self.Get("id").Value;
                //主单编号校验不为空
                self.CheckStringParams("单据编号", id);

                //判断当前单据的状态是否可以删除
                CheckBillStates(db, id);

                // Unlike id, which comes from the request parameters, the level and the style,
                // colour and size ids are read from the JSON body in self.Data.
                DbObject dbObject = JsonHelper.JsonToDbObject(this.self.Data);
                string styleId = dbObject.GetString("style_id");
                string colorId = dbObject.GetString("color_id");
                string sizeId = dbObject.GetString("size_id");

                //事务开始
                db.BeginTransaction();

                // The level narrows the delete: 款式 removes every line of the style, 款色 only the
                // lines of that colour, and 款号 one exact style-colour-size line. Each branch
                // checks only the ids its SQL uses, yet all branches pass all four parameters even
                // when the statement uses fewer.
                switch (dbObject.GetString("filter_group"))
                {
                    case "款式": //按款 删除款式
                        self.CheckStringParams("款式编号", styleId);
                        db.Execute(@"
DELETE a 
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id", new
{
    id = id,
    style_id = styleId,
    color_id = colorId,
    size_id = sizeId
});
                        break;
                    case "款色": //按款色 删除款色
                        self.CheckStringParams("款式编号", styleId);
                        self.CheckStringParams("颜色编号", colorId);
                        db.Execute(@"
DELETE a 
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id", new
{
    id = id,
    style_id = styleId,
    color_id = colorId,
    size_id = sizeId
});
                        break; 
                    case "款号": //按款号 删除款号
                        self.CheckStringParams("款式编号", styleId);
                        self.CheckStringParams("颜色编号", colorId);
                        self.CheckStringParams("尺码编号", sizeId);
                        db.Execute(@"
DELETE a 
FROM dbo.u_indentsub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id 
AND b.size_id = @size_id", new
{
    id = id,
    style_id = styleId,
    color_id = colorId,
    size_id = sizeId
});
                        break;
                    // An unknown level deletes nothing, but the recount below still runs and
                    // commits. The recount sets each style row's nums from its remaining lines, or
                    // NULL through the LEFT JOIN when none remain. The next statement then removes
                    // rows whose nums is NULL or 0, so a fully deleted style disappears from
                    // u_indentstyle, and u_indent.znums is recomputed last. Running the delete
                    // before the update would leave NULL-total style rows behind.
                    default:break;
                }

                //更新款式表数量
                db.Execute(@"
UPDATE a SET a.nums = b.nums
FROM dbo.u_indentstyle AS a
LEFT JOIN (
	SELECT a.code,b.style_id,SUM(a.nums) AS nums
	FROM dbo.u_indentsub AS a
	INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
	WHERE a.code = @id
	GROUP BY a.code,b.style_id
) AS b ON a.code = b.code AND a.style_id = b.style_id
WHERE a.code = @id", new
{
    id = id
});
                //如果款式表数量为0则删除订单款式表的记录
                db.Execute("DELETE a FROM dbo.u_indentstyle AS a WHERE a.code = @id AND ISNULL(a.nums, 0) = 0", new
                {
                    id = id
                });

                //更新订单主表数量
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_indent AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_indentsub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new
{
    id = id
});

                //事务提交
                db.Commit();
            }

            return dataEntity;
        }

        /// <summary>
        /// 按单查询补货主单数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.indentbh.byid.get", "按单查询补货主单数据")]
        public CloudDataEntity GetCashierIndentById()
        {
            CloudDataEntity dataEntity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                //ID
                string id = this.self.Get("id").Value;
                //ID校验不为空
                self.CheckStringParams("单据编号", id);

                // Header columns are wrapped in MAX only to satisfy GROUP BY a.id; they repeat on
                // every joined line of the same order. The LEFT JOIN to lines lets an order with
                // no lines come back with NULL totals. The two INNER JOINs to b_depot return no
                // row at all if either depot id has no matching depot. Amounts are price times
                // quantity summed over lines: lines of 3 × 100 and 2 × 50 give xpsums 400 and
                // znums 5.
                dataEntity.Data = JsonHelper.ModelToJson(db.QueryItem(@"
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
       SUM(b.s_price * b.nums) AS spsums
FROM dbo.u_indent AS a
LEFT JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
WHERE a.id = @id
GROUP BY a.id", new
{
    id = id
}));
            }

            return dataEntity;
        }
        #endregion
    }
}

/*
 * Serves the WeChat cashier endpoints for moving stock between stores: same-region transfers in
 * u_move, cross-region shipments in u_msell, return shipments in u_outindentset and, on the
 * receiving side only, sell bills in u_sell. Each endpoint reads request values through self and
 * opens a DbBase scope for the call. It reaches rows through DAMove, the data services or inline
 * SQL, and answers with a CloudDataEntity whose Data is JSON; for paged reads, RecordCount holds a
 * page count. Field-list endpoints describe the columns that the matching page and detail
 * endpoints fill. Detail edits to a transfer pass CheckBillStates first and then recompute the
 * style totals in u_movestyle and the header total znums from u_movesub. The itemname strings
 * produced by SaveMoveOut route the later audit, receipt, delete and detail calls.
 * OrderBySellAddOrder turns checked, posted receipts into wholesale orders through InsertOrderData
 * or EditOrderData and records the links in u_order_move.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.DataAccess.business;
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
    /// 批发
    /// </summary>
    [ApiAttr("批发-同区/跨区/发货")]
    public class BLMove : BaseBusiness
    {
        #region 调拨
        /// <summary>
        /// 调拨字段列查询
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.fields.get", "调拨字段列查询")]
        public CloudDataEntity GetCashierMoveFields()
        {
            // Returns a fixed column list for the transfer list screen. fromtype splits it into
            // three blocks: 1 for the header columns, 2 for the quantity and amount columns, and 3
            // for the posting columns. The fieldid numbering follows those blocks as 1000xx,
            // 1001xx and 1002xx.
            var result = new CloudDataEntity();
            // The scope is opened and disposed around the list building, but nothing inside it
            // queries the database, so the result never depends on data.
            using (self.GetDbBase())
            {
                //表格字段
                var fields = new List<CashierFieldsEntity>();
                // Every fromtype 1 entry sets fieldwidth and leaves fieldcol unset; depotid and
                // depot_name are the only two with width 50, and the rest use 100.
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 1,
                    fieldid = "100001",
                    fieldname = "depotid",
                    fieldlabel = "收货地编号",
                    fieldwidth = 50
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 1,
                    fieldid = "100002",
                    fieldname = "depot_name",
                    fieldlabel = "收货地名称",
                    fieldwidth = 50
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 1,
                    fieldid = "100003",
                    fieldname = "selltype",
                    fieldlabel = "单据类型",
                    fieldwidth = 100
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 1,
                    fieldid = "100004",
                    fieldname = "set_date",
                    fieldlabel = "调拨日期",
                    fieldwidth = 100
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 1,
                    fieldid = "100005",
                    fieldname = "bill",
                    fieldlabel = "自编号",
                    fieldwidth = 100
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 1,
                    fieldid = "100006",
                    fieldname = "cz_code",
                    fieldlabel = "参照单号",
                    fieldwidth = 100
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 1,
                    fieldid = "100007",
                    fieldname = "comment",
                    fieldlabel = "备注",
                    fieldwidth = 100
                });

                // Every fromtype 2 entry sets fieldcol = 5 instead of a width. znums and xpsums
                // are the same column names that GetCashierMoveById computes for a single bill.
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 2,
                    fieldid = "100101",
                    fieldname = "plan_nums",
                    fieldlabel = "通知数",
                    fieldcol = 5
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 2,
                    fieldid = "100102",
                    fieldname = "znums",
                    fieldlabel = "调拨数",
                    fieldcol = 5
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 2,
                    fieldid = "100103",
                    fieldname = "fcfs_nums",
                    fieldlabel = "扫描收货",
                    fieldcol = 5
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 2,
                    fieldid = "100104",
                    fieldname = "xpsums",
                    fieldlabel = "现价金额",
                    fieldcol = 5
                });

                // The two fromtype 3 entries close the list, and their widths, 43 and 57, add up
                // to 100.
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 3,
                    fieldid = "100205",
                    fieldname = "sure_name",
                    fieldlabel = "登账人",
                    fieldwidth = 43
                });
                fields.Add(new CashierFieldsEntity
                {
                    fromtype = 3,
                    fieldid = "100206",
                    fieldname = "sure_date",
                    fieldlabel = "登账时间",
                    fieldwidth = 57
                });


                // The list is serialized in the order the entries were added, so the sequence of
                // Add calls above is the column order in the JSON array.
                result.Data = JsonHelper.ModelToJson(fields);
            }
            return result;
        }

        /// <summary>
        /// 查询调拨数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.item.get", "查询调拨数据")]
        public CloudDataEntity GetCashierMoveData()
        {
            // Paged list of transfer bills for the current depot; the filtering itself is done by
            // DAMove.GetCashierMoveData from the values placed in self.Params.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The depot comes from the session rather than from the request, and it is
                // validated before any query object is created.
                var depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);

                //DA
                var daMove = new DAMove();

                //分页表
                DbPageTable pager = new DbPageTable();

                //系统参数
                DbObject _system_params = self.SystemParams;

                //分页数量
                int limit = _system_params.GetInt32("P1001302");
                // Only a value of exactly 0, which also covers a missing P1001302, is replaced by
                // the default of 20 rows. Any other value is used as it stands, both for the page
                // size and as the divisor for the page count below.
                if(limit == 0)
                {
                    limit = 20;
                }

                //当前页
                int pageindex = self.Get("pageindex").ToInt32();

                // PageIndex is passed through exactly as the client sent it; this method does not
                // clamp or shift it.
                pager.PageIndex = pageindex;
                pager.PageSize = limit;

                var bllPub = new BLPubWeixin();
                // ReturnExactParams works on the same self.Params object that is later handed to
                // the DA. It runs before UserId is overwritten below, so the byemp choice has the
                // final say on UserId.
                bllPub.ReturnExactParams(self.Params);

                //默认自己
                var by_emp = self.Get("byemp").ToBool();
                // byemp picks the user key the query filters on: true uses the session's
                // employeid, and anything else uses userid_auto. The value reaches DAMove only
                // through self.Params.UserId.
                if(by_emp)
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
                }
                
                //查询
                pager = daMove.GetCashierMoveData(db, pager, _system_params, self.Params);

                // Data holds the page's JSON, and RecordCount is reused below to carry the number
                // of pages rather than the number of rows.
                result.Data = pager.ToJson();
                // This is ceiling division. With 41 rows and limit 20, (41 + 19) / 20 gives 3
                // pages; with 40 rows it gives 2; with 0 rows it gives 0.
                result.RecordCount = (pager.RecordCount + limit - 1) / limit;
            }
            return result;
        }
        /// <summary>
        /// 获取调拨  汇总条件
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.group.sub.get", "获取调拨明细汇总条件")]
        public CloudDataEntity GetCashierMoveSubGroup()
        {
            // Returns the grouping levels that the detail screens can switch between.
            var result = new CloudDataEntity();
            using (self.GetDbBase())
            {
                // These three strings must match exactly the filter_group values tested in
                // GetCashierMoveSubFields and DeleteCashierMoveSubInfo; any other text gets no
                // columns there and deletes nothing.
                var group = new List<String>();
                group.Add("款式");
                group.Add("款色");
                group.Add("款号");

                result.Data = JsonHelper.ModelToJson(group);
            }
            return result;
        }

        /// <summary>
        /// 获取调拨明细表格字段
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.fields.sub.get", "获取调拨明细表格字段")]
        public CloudDataEntity GetCashierMoveSubFields()
        {
            // Builds the detail grid columns for the grouping level sent in filter_group; each
            // level adds a fixed set of columns, and the levels differ in how finely a row splits
            // the goods.
            var result = new CloudDataEntity();
            using (self.GetDbBase())
            {
                //系统参数
                DbObject _system_params = self.SystemParams;

                // P1001304 is written into self.Params under filter_price, which makes the system
                // value visible to anything else that reads the shared parameters during this
                // request.
                string filter_price = _system_params.GetString("P1001304");
                self.Params.Set("filter_price", filter_price, CloudDataType.cdtString);

                //表格字段
                var fields = new List<CashierSubFieldsEntity>();
                // The 款式 level gives one row per style: no color or size columns, and the style id
                // and name are the only columns here with Click = true beyond the button and
                // image.
                if (self.Params.Get("filter_group").Value == "款式")
                {
                    // Each of the three levels starts with the same fixed button column. Its
                    // Control array declares a single del action, which lines up with
                    // DeleteCashierMoveSubInfo; that endpoint deletes at the level named by
                    // filter_group.
                    fields.Add(
                        new CashierSubFieldsEntity
                        {
                            Name = "操作",
                            Width = 70,
                            Field = "button",
                            Click = true,
                            Fixed = true,
                            Level = "",
                            Type = "button",
                            Control = new DbArray
                            {
                                new DbObject
                                {
                                    { "control_type", "del" },
                                    { "control_text", "删除" }
                                }
                            }
                        }
                        );
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "图片",
                        Width = 60,
                        Field = "image_url",
                        Click = true,
                        Fixed = true,
                        Type = "image"
                    });
                    // At the 款式 level the style columns are clickable; at the 款色 and 款号 levels the
                    // same columns are added with Click = false.
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "款式编号",
                        Width = 130,
                        Field = "styleid",
                        Click = true,
                        Sort = true,
                        Fixed = true,
                        Level = "款式",
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "款式名称",
                        Width = 130,
                        Field = "style_name",
                        Click = true,
                        Sort = true,
                        Fixed = true,
                        Level = "款式",
                        Align = "left"
                    });
                    // The quantity column names two sort keys, nums followed by xpsums, while the
                    // price and amount columns each name only themselves.
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "数量",
                        Width = 90,
                        Field = "nums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "nums,xpsums"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "现价",
                        Width = 90,
                        Field = "x_price",
                        Click = false,
                        Sort = true,
                        Sort_Name = "x_price",
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "现价金额",
                        Width = 110,
                        Field = "xpsums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "xpsums",
                    });
                }
                // The 款色 level adds the color id and name, both tagged Level 颜色, on top of the
                // style columns, giving one row per style and color.
                if (self.Params.Get("filter_group").Value == "款色")
                {
                    fields.Add(
                        new CashierSubFieldsEntity
                        {
                            Name = "操作",
                            Width = 70,
                            Field = "button",
                            Click = true,
                            Fixed = true,
                            Level = "",
                            Type = "button",
                            Control = new DbArray
                            {
                                new DbObject
                                {
                                    { "control_type", "del" },
                                    { "control_text", "删除" }
                                }
                            }
                        }
                        );
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "图片",
                        Width = 60,
                        Field = "image_url",
                        Click = true,
                        Fixed = true,
                        Type = "image"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "款式编号",
                        Width = 130,
                        Field = "styleid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Level = "款式",
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "款式名称",
                        Width = 130,
                        Field = "style_name",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Level = "款式",
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "颜色编号",
                        Width = 77,
                        Field = "colorid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Level = "颜色",
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "颜色名称",
                        Width = 77,
                        Field = "color_name",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Level = "颜色",
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "数量",
                        Width = 90,
                        Field = "nums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "nums,xpsums"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "现价",
                        Width = 90,
                        Field = "x_price",
                        Click = false,
                        Sort = true,
                        Sort_Name = "x_price",
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "现价金额",
                        Width = 110,
                        Field = "xpsums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "xpsums",
                    });
                }
                // The 款号 level is the finest one: style, color and size.
                if (self.Params.Get("filter_group").Value == "款号")
                {
                    fields.Add(
                        new CashierSubFieldsEntity
                        {
                            Name = "操作",
                            Width = 70,
                            Field = "button",
                            Click = true,
                            Fixed = true,
                            Level = "",
                            Type = "button",
                            Control = new DbArray
                            {
                                new DbObject
                                {
                                    { "control_type", "del" },
                                    { "control_text", "删除" }
                                }
                            }
                        }
                        );
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "图片",
                        Width = 60,
                        Field = "image_url",
                        Click = true,
                        Fixed = true,
                        Type = "image"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "款式编号",
                        Width = 130,
                        Field = "styleid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Level = "款式",
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "款式名称",
                        Width = 130,
                        Field = "style_name",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Level = "款式",
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "颜色编号",
                        Width = 77,
                        Field = "colorid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Level = "颜色",
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "颜色名称",
                        Width = 77,
                        Field = "color_name",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Level = "颜色",
                        Align = "left"
                    });
                    // sizeid is the only descriptive column that carries no Level tag.
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "尺码",
                        Width = 60,
                        Field = "sizeid",
                        Click = false,
                        Sort = true,
                        Fixed = true,
                        Align = "left"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "数量",
                        Width = 90,
                        Field = "nums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "nums,xpsums"
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "现价",
                        Width = 90,
                        Field = "x_price",
                        Click = false,
                        Sort = true,
                        Sort_Name = "x_price",
                    });
                    fields.Add(new CashierSubFieldsEntity
                    {
                        Name = "现价金额",
                        Width = 110,
                        Field = "xpsums",
                        Click = false,
                        Sort = true,
                        Sort_Name = "xpsums",
                    });
                }
                // An empty list here means filter_group was missing or matched none of the three
                // strings, because the three blocks above are the only places that add columns.
                if (fields.Count <= 0)
                {
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                }

                result.Data = JsonHelper.ModelToJson(fields);
            }
            return result;
        }

        /// <summary>
        /// 获取调拨明细表格数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.data.sub.get", "获取调拨明细表格数据")]
        public CloudDataEntity GetCashierMoveSubInfo()
        {
            // Paged detail rows of one transfer bill; the bill id and the other filters travel to
            // DAMove inside self.Params.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var daMove = new DAMove();
                //分页表
                DbPageTable pager = new DbPageTable();

                // The id is read separately only so it can be validated; the DA call below
                // receives it through self.Params.
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                //系统参数
                DbObject _system_params = self.SystemParams;

                //分页数量
                int limit = _system_params.GetInt32("P1001302");
                // Same page-size rule as GetCashierMoveData: only 0 falls back to 20.
                if (limit == 0)
                {
                    limit = 20;
                }

                //当前页
                int pageindex = self.Get("pageindex").ToInt32();

                pager.PageIndex = pageindex;
                pager.PageSize = limit;
                
                pager = daMove.GetCashierMoveSubInfo(db, pager, self.Params);
                DbArray rows = pager.Data;
                // Stored image names are relative. Each non-blank name is prefixed with the
                // UpdateUrl setting and /UploadFiles/styleimage/, so "a.jpg" becomes UpdateUrl +
                // "/UploadFiles/styleimage/a.jpg". Blank and null names are left as they are.
                foreach (DbObject row in rows)
                {
                    if (row.GetString("image_url") != "" && row.GetString("image_url") != null)
                    {
                        string img = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + row.GetString("image_url");
                        row.Set("image_url", img);
                    }
                }
                result.Data = pager.ToJson();
                // Ceiling division again: 25 rows at 20 per page gives (25 + 19) / 20 = 2 pages.
                result.RecordCount = (pager.RecordCount + limit - 1) / limit;
            }
            return result;
        }

        /// <summary>
        /// 按款获取调拨明细表格数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.data.style.get", "按款获取调拨明细表格数据")]
        public CloudDataEntity GetCashierMoveSubInfoByStyle()
        {
            // Returns the color and size quantities of one style within one transfer, in the same
            // color_id, size_id and nums shape that SaveCashierMoveSubInfo accepts back as
            // data_sub.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var daMove = new DAMove();
                //分页表
                DbPageTable pager = new DbPageTable();

                // Both the bill id and the style id must pass validation before the query runs.
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id, true, 301);

                // Quantities are summed over every u_movesub row of the bill that belongs to the
                // style, so rows that point to the same clothing item are merged. The ids are cast
                // to VARCHAR, which makes them serialize as strings instead of numbers.
                result.Data = JsonHelper.ModelToJson(db.Query(@"
SELECT CAST(b.color_id AS VARCHAR(50)) AS color_id,
       CAST(b.size_id AS VARCHAR(50)) AS size_id,
       SUM(a.nums) AS nums
FROM dbo.u_movesub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id AND b.style_id = @style_id
GROUP BY b.color_id,b.size_id", new { id, style_id }));
            }
            return result;
        }
        /// <summary>
        /// 修改调拨明细表格数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.data.sub.save", "修改调拨明细表格数据")]
        public CloudDataEntity SaveCashierMoveSubInfo()
        {
            // Replaces every detail row of one style within a bill with the color and size grid
            // sent in data_sub, then refreshes the header total and the prices.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var daMove = new DAMove();
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var style_id = self.Get("style_id").Value;
                self.CheckStringParams("款式编号", style_id, true, 301);

                // The state guard runs before anything is written, so audited or posted bills are
                // never rewritten here.
                CheckBillStates(db, id);

                var data_sub = self.Get("data_sub").Value;
                // An empty or whitespace-only data_sub is rejected before the temp table is
                // created.
                if (string.IsNullOrWhiteSpace(data_sub))
                {
                     self.ShowRaiseMessage("明细数据为空，无法修改！");
                }
                // data_sub must be a JSON array of objects that carry color_id, size_id and nums.
                var subs = JsonHelper.JsonToDbArray(data_sub);

                // GetTempTable supplies a per-request table name. That name is interpolated into
                // the SQL text, while the bill id and style id are passed as parameters.
                var tmpTable = self.GetTempTable;
                // The column types set what the rows must hold: color_id and size_id are BIGINT
                // and nums is INT.
                db.Execute($@"CREATE TABLE {tmpTable}(color_id BIGINT,size_id BIGINT,nums INT)");
                // The statement that follows merges duplicate color and size pairs into #temp,
                // deletes the style's u_movestyle and u_movesub rows, then writes one u_movestyle
                // row whose boxid is 'CZ' plus a five-digit row number (CZ00001 for a single
                // style). u_movesub is rebuilt by joining b_clothing on style, color and size, so
                // a pair with no b_clothing item produces no detail row.
                db.InsertDbArry(tmpTable, subs);

                //试算副表
                db.Execute($@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT @style_id AS style_id,a.color_id,a.size_id,SUM(a.nums) AS nums
INTO #temp
FROM {tmpTable} AS a
GROUP BY a.color_id,a.size_id

DELETE a
FROM dbo.u_movestyle AS a
WHERE a.code = @code AND a.style_id = @style_id;

DELETE a 
FROM dbo.u_movesub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
WHERE a.code = @code AND b.style_id = @style_id;

--款式明细
INSERT INTO dbo.u_movestyle(id,code,boxid,style_id,nums)
SELECT dbo.func_newid() AS id,@code AS code,
       'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER() OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       a.style_id,SUM(a.nums) AS nums
FROM #temp AS a
GROUP BY a.style_id;

--数量明细
INSERT INTO dbo.u_movesub(id,code,style_code,clothing_id,nums)
SELECT dbo.func_newid(),@code AS code,c.id AS style_code,b.id AS clothing_id,a.nums
FROM #temp AS a
INNER JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id AND a.size_id = b.size_id
INNER JOIN dbo.u_movestyle AS c ON a.style_id = c.style_id
WHERE c.code = @code;", new { code = id, style_id });


                // The header total is recomputed from every u_movesub row of the bill, not only
                // this style's. The LEFT JOIN sets znums to NULL when the bill has no detail rows
                // left.
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_move AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_movesub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new { id });

                // filter_dtype must be non-blank for the method to reach the price refresh below.
                var date_type = self.Get("filter_dtype").Value;
                if(string.IsNullOrWhiteSpace(date_type))
                {
                    self.ShowRaiseMessage("单据类型不允许为空！");
                }

                //刷新价格
                var bllPub = new BLStylePriceRefreshPublic(self.Params);
                // The price refresh receives the bill id and the constant 2001006, the same
                // constant SaveMoveOut passes for u_move bills.
                bllPub.RefreshPricePublic(db, id, 2001006);
            }
            return result;
        }

        /// <summary>
        /// 删除调拨明细表格数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.data.sub.del", "删除调拨明细表格数据")]
        public CloudDataEntity DeleteCashierMoveSubInfo()
        {
            // Deletes detail rows of a transfer at the grouping level of the clicked row, then
            // cascades the totals up to u_movestyle and u_move.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var daMove = new DAMove();

                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                // The same guard as for saving: a missing, audited or posted bill cannot lose
                // detail rows.
                CheckBillStates(db, id);

                // Except for id, which is a separate request value, the level and the style, color
                // and size ids are read from the JSON body in self.Data.
                var data = JsonHelper.JsonToDbObject(self.Data);
                var style_id = data.GetString("style_id");
                var color_id = data.GetString("color_id");
                var size_id = data.GetString("size_id");

                // The delete and all three recalculations share one transaction, so the totals are
                // committed together with the deletion.
                db.BeginTransaction();
                //按不同层级删除
                //所以下方款式，款色，款号的SQL几乎是一样的
                switch (data.GetString("filter_group"))
                {
                    // 款式 removes every color and size of the style, 款色 narrows this to one color,
                    // and 款号 narrows it to one color and size. Each case validates exactly the ids
                    // it filters on. A filter_group outside these three deletes nothing but still
                    // runs the recalculations below.
                    case "款式":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        db.Execute(@"
DELETE a 
FROM dbo.u_movesub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id", new { id, style_id, color_id, size_id });
                        break;
                    case "款色":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        self.CheckStringParams("颜色编号", color_id, true, 301);
                        db.Execute(@"
DELETE a 
FROM dbo.u_movesub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id", new { id, style_id, color_id, size_id });
                        break;
                    case "款号":
                        self.CheckStringParams("款式编号", style_id, true, 301);
                        self.CheckStringParams("颜色编号", color_id, true, 301);
                        self.CheckStringParams("尺码编号", size_id, true, 301);
                        db.Execute(@"
DELETE a 
FROM dbo.u_movesub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @id 
AND b.style_id = @style_id 
AND b.color_id = @color_id 
AND b.size_id = @size_id", new { id, style_id, color_id, size_id });
                        break;
                }

                // Style totals are recomputed from the remaining u_movesub rows, grouped by style.
                // Through the LEFT JOIN, a style left without rows gets NULL.
                db.Execute(@"
UPDATE a SET a.nums = b.nums
FROM dbo.u_movestyle AS a
LEFT JOIN (
	SELECT a.code,b.style_id,SUM(a.nums) AS nums
	FROM dbo.u_movesub AS a
	INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id 
	WHERE a.code = @id
	GROUP BY a.code,b.style_id
) AS b ON a.code = b.code AND a.style_id = b.style_id
WHERE a.code = @id", new { id });
                // Style rows whose total became NULL or 0 are removed. Example: style A held 3
                // pieces in red and 2 in blue; deleting red leaves nums 2 and the row stays, while
                // deleting both colors removes it.
                db.Execute(@"DELETE a FROM dbo.u_movestyle AS a WHERE a.code = @id AND ISNULL(a.nums, 0) = 0", new { id });

                // The header total is recomputed last, from u_movesub, after the style rows have
                // been cleaned up.
                db.Execute(@"
UPDATE a SET a.znums = b.nums
FROM dbo.u_move AS a
LEFT JOIN (
	SELECT a.code,SUM(a.nums) AS nums
	FROM dbo.u_movesub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS b ON a.id = b.code
WHERE a.id = @id", new { id });

                db.Commit();
            }
            return result;
        }

        /// <summary>
        /// 按单查询调拨主单数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.byid.get", "按单查询调拨主单数据")]
        public CloudDataEntity GetCashierMoveById()
        {
            // Returns one bill header together with its quantity and amount totals.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                // The header columns are wrapped in MAX only because GROUP BY a.id is needed to
                // SUM over u_movesub. The LEFT JOIN keeps bills without detail rows, while the
                // INNER JOINs to b_depot return nothing if either depot row is missing. byref is
                // reduced to 0 or 1, and the amounts are price × nums summed over the detail rows.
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
FROM dbo.u_move AS a
LEFT JOIN dbo.u_movesub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
WHERE a.id = @id
GROUP BY a.id", new { id }));
            }
            return result;
        }

        /// <summary>
        /// 添加调拨数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.item.add", "新增调拨数据")]
        public CloudDataEntity AddCashierMove()
        {
            // Creates a same-region transfer header only; detail rows are added later through
            // SaveCashierMoveSubInfo.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var daMove = new DAMove();
                var daform = new DASystemFormBill();

                var data = JsonHelper.JsonToDbObject(self.Data);

                // The new id is created first because the code generator below also receives it.
                string id = self.NewId;
                
                string userid_auto = self.UserInfo.GetString("userid_auto");

                string username = self.UserInfo.GetString("username");

                // The bill code comes from the form numbering of EnumFormType.enMove, keyed by the
                // user's userid_auto and the new id.
                string code = daform.GetID(db, EnumFormType.enMove, userid_auto, id);
                code = daform.GetID(db, EnumFormType.enMove, userid_auto, id);

                var setdepot_id = data.GetString("setdepot_id");
                self.CheckStringParams("发货地编号", setdepot_id, true, 301);
                var depot_id = data.GetString("depot_id");
                self.CheckStringParams("收货地编号", depot_id, true, 301);

                // The sending and receiving depots must differ, and both must belong to the same
                // merchant_id; the messages show that bills between different settlement parties
                // cannot be same-region transfers.
                if (data.GetString("setdepot_id") == data.GetString("depot_id"))
                {
                     self.ShowRaiseMessage("调入与调出方不能一样！");
                }
                if(data.GetString("merchant_id") != data.GetString("setmerchant_id"))
                {
                     self.ShowRaiseMessage("不同结算方下的仓店不允许同区调拨！");         
                }

                // The insert row takes states, bill, selltype, dates and comment from the body,
                // and d_type from the separate filter_dtype value. sell_date repeats set_date, the
                // print, check and posting flags start at 0, and send_id is a second, separate new
                // id.
                var param = new { id, states = data.GetValue("states"), code, bill = data.GetValue("bill"), selltype = data.GetValue("selltype"), salestype = data.GetValue("salestype"), d_type = (self.Get("filter_dtype").Value), merchant_id = data.GetString("merchant_id"), depot_id = data.GetString("depot_id"), setdepot_id = data.GetString("setdepot_id"), setmerchant_id = data.GetString("setmerchant_id"), set_date = data.GetValue("set_date"), sell_date = data.GetValue("set_date"), set_date_time = self.GetDate, comment = data.GetValue("comment"), prn = 0, prn_flag = 0, prn_date = self.GetDate, userid = userid_auto, u_name = username, backrate = data.GetValue("backrate"), backdate = data.GetValue("backdate"), ck = 0, sure = 0, sure_date = 0, send_id = self.NewId };
                // The validations run after the id and code have been generated but before
                // anything is inserted.
                self.CheckStringParams("id", param.id, true, 301);
                self.CheckStringParams("单据编号", param.code, true, 301);
                self.CheckStringParams("收货仓库", param.depot_id, true, 301);
                self.CheckStringParams("发货店铺", param.setdepot_id, true, 301);
                daMove.AddCashierMove(db, param);

                // The response carries id and code; the other endpoints here address the bill by
                // id.
                var returnData = new DbObject();
                returnData.Add("id", param.id);
                returnData.Add("code", param.code);
                result.Data = JsonHelper.ModelToJson(returnData);
            }
            return result;
        }

        /// <summary>
        /// 修改调拨数据
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.item.save", "保存调拨数据")]
        public CloudDataEntity SaveCashierMove()
        {
            // Updates the header of an unposted same-region transfer.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var daMove = new DAMove();

                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                var data = JsonHelper.JsonToDbObject(self.Data);

                // The state guard runs before the depot rules and before the update.
                CheckBillStates(db, id);

                // Same depot rules as AddCashierMove. setdepot_id is only compared and is not part
                // of the update row, so the sending depot cannot change here.
                if (data.GetString("setdepot_id") == data.GetString("depot_id"))
                {
                     self.ShowRaiseMessage("调入与调出方不能一样！");
                }
                if (data.GetString("setmerchant_id") != data.GetString("merchant_id"))
                {
                     self.ShowRaiseMessage("不同结算方下的仓店不允许同区调拨！");  
                }

                // The body's bill value is written to code, set_date fills both set_date and
                // sell_date, and set_date_time and u_name record when and by whom the edit was
                // made.
                var param = new { code = data.GetValue("bill"), selltype = data.GetValue("selltype"), depot_id = data.GetString("depot_id"), merchant_id = data.GetString("merchant_id"), set_date = data.GetValue("set_date"), sell_date = data.GetValue("set_date"), comment = data.GetValue("comment"), set_date_time = self.GetDate, u_name = self.UserInfo.GetString("username") };
                self.CheckStringParams("单据编号", id, true, 301);
                self.CheckStringParams("收货仓库", param.depot_id, true, 301);
                // Only the fields listed in param are passed to DAMove.Edit, keyed by the bill id.
                daMove.Edit(db, param, id);
            }
            return result;
        }

        /// <summary>
        /// 删除调拨数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.cashier.move.item.del", "删除调拨数据")]
        public CloudDataEntity DeleteCashierMove()
        {
            // Deletes a whole transfer bill.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                

                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);

                DAMove daMove = new DAMove();
                // The state check comes from DAMove.CheckMoveStates rather than from this class's
                // CheckBillStates, and it runs before the transaction opens.
                daMove.CheckMoveStates(db, id);

               
                // DeleteCashierMove runs inside its own transaction, which is committed right
                // after.
                db.BeginTransaction();

                daMove.DeleteCashierMove(db, id);

                db.Commit();
            }
            return result;
        }

        /// <summary>
        /// 调拨单据状态
        /// </summary>
        [ApiAttr("business.weixin.cashier.move.states.edit", "修改调拨单据状态")]
        public CloudDataEntity EditCashierMoveStates()
        {
            // Moves a transfer through its approval states with the DSMove data service.
            var result = new CloudDataEntity();
            var daMove = new DAMove();
            using (DbBase db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var states = self.Get("states").Value;
                self.CheckStringParams("状态", states, true, 301);

                // FormChksureEntity is built from a DbObject of the raw request values; its states
                // value decides which action runs below.
                DbObject data = new DbObject();
                data.Add("id", self.Get("id").Value);
                data.Add("date", self.Get("date").Value);
                data.Add("comment", self.Get("comment").Value);
                data.Add("states", self.Get("states").Value);
                data.Add("userid", self.Get("userid").Value);
                data.Add("username", self.Get("username").Value);
                var entity = new FormChksureEntity(data);
                // The user id and name are set on the entity again directly, after its
                // construction.
                entity.userid = self.Get("userid").Value;
                entity.username = self.Get("username").Value;
                var ds = new Cloud.DataService.BusinessLogic.DSMove(self.Params);
                db.BeginTransaction();
                // NotChk does nothing. Chksure and Sure pass the date and comment from the
                // request, while UnChksure and Unsure take only the id. Every case runs inside one
                // transaction, committed after the switch.
                switch (entity.states)
                {
                    case EnumFormSureType.NotChk:
                        break;
                    case EnumFormSureType.Chksure:
                        ds.ChkSure(db, id, entity.date, entity.comment);
                        break;
                    case EnumFormSureType.Sure:
                        ds.Sure(db, id, entity.date, entity.comment);
                        break;
                    case EnumFormSureType.UnChksure:
                        ds.UnChksure(db, id);
                        break;
                    case EnumFormSureType.Unsure:
                        ds.Unsure(db, id);
                        break;
                }
                db.Commit();
            }
            return result;

        }
        /// <summary>
        /// Shared edit guard. It throws ResultException when the bill does not exist, when chk_sure
        /// &gt; 0 or when sure &gt; 0, checked in that order, so a bill that is both audited and
        /// posted reports the audit message.
        /// </summary>
        private void CheckBillStates(DbFactory db, String id)
        {
            var da = new DAMove();
            var bill = da.getItem(db, id);
            if (bill.IsEmpty())
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }
            if (bill.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("单据已审核，不允许此操作！");
            }
            if (bill.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已登帐，不允许此操作！");
            }
        }

        #endregion

        #region 门店调入
        /// <summary>
        /// 门店调入字段列表
        /// </summary>
        [ApiAttr("business.weixin.movein.fields.get", "门店调入字段列表")]
        public CloudDataEntity GetMoveInFields()
        {
            // When the boolean system parameter P1022025 is true, the selection column, the
            // kd_order_boxid column and the retail_code column are left out.
            var byhidedetailed = self.SystemParams.GetBoolean("P1022025");
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // FieldsEntity is the nested class at the end of this class; Group carries
                // per-column tags.
                var fields = new List<FieldsEntity>();
                // Only three columns carry a non-empty Group: 合计 on the row-number column, count
                // on states, and sum on znums.
                fields.Add(new FieldsEntity
                {
                    Name = "#",
                    Width = 45,
                    Field = "xuhao",
                    Fixed = true,
                    Group = "合计"
                });
                if (!byhidedetailed)
                {
                    fields.Add(new FieldsEntity
                    {
                        Name = "选择",
                        Width = 45,
                        Field = "check",
                        Fixed = true,
                        Group = ""
                    });
                    fields.Add(new FieldsEntity
                    {
                        Name = "开单批次号",
                        Width = 78,
                        Field = "kd_order_boxid",
                        Fixed = true,
                        Group = ""
                    });
                }
                fields.Add(new FieldsEntity
                {
                    Name = "状态",
                    Width = 60,
                    Field = "states",
                    Fixed = true,
                    Group = "count"
                });
                fields.Add(new FieldsEntity
                {
                    Name = "客单批次",
                    Width = 70,
                    Field = "order_boxid",
                    Fixed = true,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "客户名称",
                    Width = 130,
                    Field = "customer_name",
                    Fixed = true,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "发货地",
                    Width = 100,
                    Field = "setdepotname",
                    Fixed = true,
                    Group = ""
                });
                // Users whose plat_user depot has d_type 0 or 1 get an extra receiving-depot
                // column. GetMoveIn runs the same test to pass consolidated = 1, so the extra
                // column and the data mode follow the same rule.
                if(db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)",new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    fields.Add(new FieldsEntity
                    {
                        Name = "收货地",
                        Width = 100,
                        Field = "depotname",
                        Fixed = true,
                        Group = ""
                    });
                }
                fields.Add(new FieldsEntity
                {
                    Name = "数量",
                    Width = 55,
                    Field = "znums",
                    Fixed = false,
                    Group = "sum"
                });
                fields.Add(new FieldsEntity
                {
                    Name = "调出日期",
                    Width = 100,
                    Field = "sure_date",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收货日期",
                    Width = 100,
                    Field = "getsure_date",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "调出人",
                    Width = 100,
                    Field = "cr_name",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收货人",
                    Width = 100,
                    Field = "getsure_name",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "发货备注",
                    Width = 130,
                    Field = "comment",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收货备注",
                    Width = 130,
                    Field = "get_comment",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "物流公司",
                    Width = 100,
                    Field = "exp_name",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "快递单号",
                    Width = 130,
                    Field = "exp_number",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收件人",
                    Width = 130,
                    Field = "get_name",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收件人地址",
                    Width = 270,
                    Field = "get_address",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收件人电话",
                    Width = 130,
                    Field = "get_mobile",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "单据编号",
                    Width = 170,
                    Field = "code",
                    Fixed = false,
                    Group = ""
                });
                if (!byhidedetailed)
                {
                    fields.Add(new FieldsEntity
                    {
                        Name = "销售单号",
                        Width = 140,
                        Field = "retail_code",
                        Fixed = false,
                        Group = ""
                    });
                }
                

                // The list is serialized in insertion order, so conditional columns appear at the
                // place where they were added.
                result.Data = JsonHelper.ModelToJson(fields);
            }
            return result;
        }

        /// <summary>
        /// 门店调入查询
        /// </summary>
        [ApiAttr("business.weixin.movein.page.get", "门店调入查询")]
        public CloudDataEntity GetMoveIn()
        {
            // Paged list of incoming bills, together with summary totals over the same selection.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {

                // The sub-type 16 and the per-request temp table name are passed through to DAMove
                // unchanged.
                var tableSubType = 16;
                var tmpTable = self.GetTempTable;

                var da = new DAMove();
                DbPageTable pager = new DbPageTable();
                // This list uses a fixed page size of 13 rather than P1001302.
                int pageSize = 13;
                pager.PageIndex = self.Get("pageindex").ToInt32();
                pager.PageSize = pageSize;

                // consolidated becomes 1 only for users whose depot has d_type 0 or 1, as tested
                // by the query below.
                var consolidated = 0;
                if(db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    consolidated = 1;
                }

                // The same tmpTable name goes to the pager call and then to GetMoveInBySummery, in
                // that order and within the same scope.
                pager = da.GetMoveInPager(db, pager, self.Params, tableSubType, tmpTable, consolidated);

                var data = new DbObject();
                // Data and Sums are nested as separate JSON strings inside one object, which is
                // serialized again as the response Data.
                data.Add("Data", pager.ToJson());
                data.Add("Sums", JsonHelper.ModelToJson(da.GetMoveInBySummery(db, tmpTable)));

                result.Data = JsonHelper.ModelToJson(data);
                // Ceiling division with 13: 27 rows gives (27 + 12) / 13 = 3 pages.
                result.RecordCount = (pager.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }
        /// <summary>
        /// 门店调入按明细字段列查询
        /// </summary>
        [ApiAttr("business.weixin.wholesale.moveinbysub.fields.get", "门店调入按明细字段列查询")]
        public CloudDataEntity GetWholeSaleMoveInBySubFields()
        {
            // Column list for the per-item view of incoming goods, one row per clothing item and
            // bill.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var fields = new List<FieldsEntity>();
                fields.Add(new FieldsEntity
                {
                    Name = "#",
                    Width = 45,
                    Field = "xuhao",
                    Fixed = true,
                    Group = "合计"
                });
                fields.Add(new FieldsEntity
                {
                    Name = "单据编号",
                    Width = 170,
                    Field = "code",
                    Fixed = true,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "发货地",
                    Width = 100,
                    Field = "setdepot_name",
                    Fixed = true,
                    Group = ""
                });
                // The same d_type 0 or 1 test as in GetMoveInFields adds the receiving-depot
                // column.
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    fields.Add(new FieldsEntity
                    {
                        Name = "收货地",
                        Width = 100,
                        Field = "depot_name",
                        Fixed = true,
                        Group = ""
                    });
                }
                fields.Add(new FieldsEntity
                {
                    Name = "款号",
                    Width = 110,
                    Field = "clothingid",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "图",
                    Width = 50,
                    Field = "image_url",
                    Fixed = true,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "款式编号",
                    Width = 85,
                    Field = "styleid",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "名称",
                    Width = 140,
                    Field = "style_name",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "颜色",
                    Width = 60,
                    Field = "color_name",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "尺码",
                    Width = 60,
                    Field = "sizeid",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "数量",
                    Width = 75,
                    Field = "nums",
                    Fixed = false,
                    Group = "sum"
                });
                fields.Add(new FieldsEntity
                {
                    Name = "备注",
                    Width = 150,
                    Field = "comment",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "单据日期",
                    Width = 95,
                    Field = "set_date",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "发货日期",
                    Width = 95,
                    Field = "sure_date",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收货日期",
                    Width = 85,
                    Field = "getsure_date",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "季节",
                    Width = 90,
                    Field = "st_month",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "品牌",
                    Width = 90,
                    Field = "st_brand",
                    Fixed = false,
                    Group = ""
                });

                result.Data = JsonHelper.ModelToJson(fields);
            }
            return result;
        }
        /// <summary>
        /// 门店调入按明细查询
        /// </summary>
        [ApiAttr("business.weixin.wholesale.moveinbysub.page.get", "门店调入按明细查询")]
        public CloudDataEntity GetWholeSaleMoveInBySub()
        {
            // Paged per-item list of incoming goods with totals; the by_indent flag changes the
            // sub-type passed to the DA.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // by_indent equal to "1" switches the sub-type to 17; any other value, including
                // empty, keeps 16.
                var by_indent = self.Get("by_indent").Value;

                var tableSubType = 16;
                if (by_indent == "1")
                {
                    tableSubType = 17;
                }

                var tmpTable = self.GetTempTable;

                var editdis = db.QueryItem("select isnull(by_editdis,0) as by_editdis from b_employe where code = @code", new { code = self.UserId });
                var da = new DAMove();
                DbPageTable pager = new DbPageTable();
                pager.PageIndex = self.Get("pageindex").ToInt32();
                int pageSize = 13;
                // The literal 13 here must stay equal to pageSize, which is the divisor for the
                // page count below.
                pager.PageSize = 13;

                var consolidated = 0;
                // The same d_type 0 or 1 test as in GetMoveIn sets consolidated.
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    consolidated = 1;
                }

                var imageHead = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/";
                // The pager and the summary read share tmpTable, with the pager call made first.
                pager = da.GetWholeSaleMoveInBySub(db, pager, self.Params, tableSubType, tmpTable, consolidated);

                var data = new DbObject();
                data.Add("Data", pager.ToJson());
                data.Add("Sums", JsonHelper.ModelToJson(da.GetWholeSaleMoveInBySummeryBySub(db, tmpTable)));

                result.Data = JsonHelper.ModelToJson(data);
                // Ceiling division with a page size of 13.
                result.RecordCount = (pager.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }

        /// <summary>
        /// 门店调入明细
        /// </summary>
        [ApiAttr("business.weixin.movein.subs.get", "门店调入明细")]
        public CloudDataEntity GetMoveInSubs()
        {
            // Returns the detail rows of one incoming bill, choosing the detail table from the
            // kind of receipt.
            var result = new CloudDataEntity();
            var da = new DAMove();

            var id = self.Get("id").Value;
            var itemname = self.Get("itemname").Value;
            // The itemname sets the table: 同区收货 reads u_movesub, 跨区收货 reads u_msellsub and 发货收货
            // reads u_sellsub. Any other name leaves sub_type empty, and that empty value still
            // reaches the DA.
            var sub_type = "";
            if (itemname.Equals("同区收货"))
            {
                sub_type = "u_movesub";
            }
            else if (itemname.Equals("跨区收货"))
            {
                sub_type = "u_msellsub";
            }
            else if (itemname.Equals("发货收货"))
            {
                sub_type = "u_sellsub";
            }
           
            using (DbBase db = self.GetDbBase())
            {
                var subs = da.GetMoveInSubs(db, sub_type, id);
                // Both image_url and img_url get the URL prefix on every row, even when the stored
                // name is blank; GetCashierMoveSubInfo, by contrast, skips blank names.
                foreach(var sub in subs)
                {
                    sub.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + sub.GetString("image_url"));
                    sub.Set("img_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + sub.GetString("img_url"));
                }
               
                result.Data = JsonHelper.ModelToJson(subs);
            }
            return result;
        }
        /// <summary>
        /// 调入收货确认
        /// </summary>
        [ApiAttr("business.weixin.movein.get.sure", "调入收货确认")]
        public void GetSure()
        {
            // Confirms receipt of an incoming bill; the method returns no data.
            var id = self.Get("id").Value;
            var itemname = self.Get("itemname").Value;
            var comment = self.Get("comment").Value;
            self.CheckStringParams("收货单号", id, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                // Each kind of receipt uses its own service and table: DSMove and u_move, DSMsell
                // and u_msell, DSSell and u_sell. Within one transaction the service confirms
                // receipt with the current date and comment, then the header is stamped with the
                // comment and the receiver's user name. An unknown itemname does nothing.
                if (itemname.Equals("同区收货"))
                {
                    var ds = new Cloud.DataService.BusinessLogic.DSMove(self.Params);
                    db.BeginTransaction();
                    ds.GetSure(db, id, self.GetDate, comment);
                    db.Update("u_move", new { getsure_comment = comment, getsure_name = self.UserInfo.GetString("username") }, new { id });
                    db.Commit();
                }
                else if (itemname.Equals("跨区收货"))
                {
                    var ds = new Cloud.DataService.BusinessLogic.DSMsell(self.Params);
                    db.BeginTransaction();
                    ds.GetSure(db, id, self.GetDate, comment);
                    db.Update("u_msell", new { getsure_comment = comment, getsure_name = self.UserInfo.GetString("username") }, new { id });
                    db.Commit();
                }
                else if (itemname.Equals("发货收货"))
                {
                    var ds = new Cloud.DataService.BusinessLogic.DSSell(self.Params);
                    db.BeginTransaction();
                    // DSSell.GetSure is the only one of the three calls that receives a fifth
                    // argument, true.
                    ds.GetSure(db, id, self.GetDate, comment, true);
                    db.Update("u_sell", new { getsure_comment = comment, getsure_name = self.UserInfo.GetString("username") }, new { id });
                    db.Commit();
                }
                
            }
               
        }
        #endregion

        #region 门店调出
        /// <summary>
        /// 门店调出字段列表
        /// </summary>
        [ApiAttr("business.weixin.moveout.fields.get", "门店调出字段列表")]
        public CloudDataEntity GetMoveOutFields()
        {
            // Column list for outgoing bills.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var fields = new List<FieldsEntity>();
                fields.Add(new FieldsEntity
                {
                    Name = "序号",
                    Width = 45,
                    Field = "xuhao",
                    Fixed = true,
                    Group = "合计"
                });
                fields.Add(new FieldsEntity
                {
                    Name = "状态",
                    Width = 60,
                    Field = "states",
                    Fixed = true,
                    Group = "count"
                });
                fields.Add(new FieldsEntity
                {
                    Name = "批次",
                    Width = 70,
                    Field = "boxid",
                    Fixed = true,
                    Group = ""
                });
                // Here the d_type 0 or 1 test adds the sending-depot column, the counterpart of
                // the incoming view, which adds the receiving one.
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    fields.Add(new FieldsEntity
                    {
                        Name = "发货地",
                        Width = 100,
                        Field = "setdepotname",
                        Fixed = true,
                        Group = ""
                    });
                }
                fields.Add(new FieldsEntity
                {
                    Name = "收货地",
                    Width = 100,
                    Field = "depotname",
                    Fixed = true,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "数量",
                    Width = 55,
                    Field = "znums",
                    Fixed = false,
                    Group = "sum"
                });
                fields.Add(new FieldsEntity
                {
                    Name = "调出日期",
                    Width = 100,
                    Field = "sure_date",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收货日期",
                    Width = 100,
                    Field = "getsure_date",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "调出人",
                    Width = 100,
                    Field = "cr_name",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收货人",
                    Width = 100,
                    Field = "getsure_name",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "发货备注",
                    Width = 130,
                    Field = "comment",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "收货备注",
                    Width = 130,
                    Field = "get_comment",
                    Fixed = false,
                    Group = ""
                });
                fields.Add(new FieldsEntity
                {
                    Name = "单号",
                    Width = 130,
                    Field = "code",
                    Fixed = false,
                    Group = ""
                });

                result.Data = JsonHelper.ModelToJson(fields);
            }
            return result;
        }

        /// <summary>
        /// 门店调出查询
        /// </summary>
        [ApiAttr("business.weixin.moveout.page.get", "门店调出查询")]
        public CloudDataEntity GetMoveOut()
        {
            // Paged list of outgoing bills with summary totals.
            var result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                var tableSubType = 16;
                var tmpTable = self.GetTempTable;
                // The same boolean P1022025 that GetMoveInFields uses to hide columns is passed
                // here to the DA as showUnSureData.
                var showUnSureData = self.SystemParams.GetBoolean("P1022025");

                var da = new DAMove();
                DbPageTable pager = new DbPageTable();
                int pageSize = 13;
                pager.PageIndex = self.Get("pageindex").ToInt32();
                pager.PageSize = pageSize;

                var consolidated = 0;
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)", new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    consolidated = 1;
                }

                // The pager and the GetMoveOutBySummery call share tmpTable, with the pager call
                // made first.
                pager = da.GetMoveOutPager(db, pager, self.Params, tableSubType, tmpTable, showUnSureData, consolidated);

                var data = new DbObject();
                data.Add("Data", pager.ToJson());
                data.Add("Sums", JsonHelper.ModelToJson(da.GetMoveOutBySummery(db, tmpTable)));

                result.Data = JsonHelper.ModelToJson(data);
                result.RecordCount = (pager.RecordCount + pageSize - 1) / pageSize;
            }
            return result;
        }
        /// <summary>
        /// 门店调出明细
        /// </summary>
        [ApiAttr("business.weixin.moveout.subs.get", "门店调出明细")]
        public CloudDataEntity GetMoveOutSubs()
        {
            // Returns the detail rows of one outgoing bill.
            var result = new CloudDataEntity();
            var da = new DAMove();

            var id = self.Get("id").Value;
            var itemname = self.Get("itemname").Value;
            var sub_type = "";
            // 同区发货 reads u_movesub, 跨区发货 reads u_msellsub and 退货发货 reads u_outindentsetsub; any
            // other name raises 单据类型错误. These are the same three names SaveMoveOut returns as
            // itemname.
            if (itemname.Equals("同区发货"))
            {
                sub_type = "u_movesub";
            }
            else if (itemname.Equals("跨区发货"))
            {
                sub_type = "u_msellsub";
            }
            else if (itemname.Equals("退货发货"))
            {
                sub_type = "u_outindentsetsub";
            }
            else
            {
                self.ShowRaiseMessage("单据类型错误！");
            }
            using (DbBase db = self.GetDbBase())
            {
                var subs = da.GetMoveOutSubs(db, sub_type, id);
                foreach (var sub in subs)
                {
                    // The prefix is added on every row regardless of whether the name is blank.
                    sub.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + sub.GetString("image_url"));
                }
                result.Data = JsonHelper.ModelToJson(subs);
            }
            return result;
        }

        /// <summary>
        /// 保存单据
        /// </summary>
        [ApiAttr("business.weixin.moveout.bill.save", "保存单据")]
        public CloudDataEntity SaveMoveOut()
        {
            // Creates or edits an outgoing bill. It chooses between same-region, cross-region and
            // return by comparing the sender's and receiver's merchants, then refreshes summaries
            // and prices for that kind.
            var result = new CloudDataEntity();
            var da = new DAMove();
            var da_form = new DASystemFormBill();

            //id有值-即新增的时候没有id，新增服务器会生成，修改时传过来单据ID
            var id = self.Get("id").Value;
            //门店id
            var setdepot_id = self.Get("setdepot_id").Value;
            //收货档口id
            var depot_id = self.Get("depot_id").Value;
            //备注
            var comment = self.Get("comment").Value;
            //事务
            using (DbBase db = self.GetDbBase())
            {
                // subs is a JSON array of style_id, color_id, size_id and nums objects; an empty
                // array is rejected before the temp table is created.
                var subs = JsonHelper.JsonToDbArray(self.Get("subs").Value);
                if (subs.Count() == 0)
                {
                    self.ShowRaiseMessage("单据没有明细不允许保存！");
                }
                //创建当前用户的明细临时表
                var tmpTable = da.CreateTMP(db);
                
                //存储临时表数据--这样做是因为有提交没有修改的时候不能影响到主单数据
                //将明细信息放到临时表中插入
                StringBuilder insertsql = new StringBuilder();
                // A single multi-row INSERT ... VALUES statement is assembled. Each value is read
                // with GetInt64 or GetInt32, so only numbers are written into the text, and only
                // the last row has no trailing comma. Example with two items: (1,2,3,5), then
                // (1,2,4,1).
                insertsql.AppendLine($"INSERT INTO {tmpTable}(style_id,color_id,size_id,nums)VALUES");
                for (var i = 0; i < subs.Count; i++)
                {
                    var sub = subs[i];
                    var style_id = sub.GetInt64("style_id");
                    var color_id = sub.GetInt64("color_id");
                    var size_id = sub.GetInt64("size_id");
                    var nums = sub.GetInt32("nums");
                    if (i == subs.Count - 1)
                    {
                        insertsql.AppendLine($"({style_id},{color_id},{size_id},{nums})");
                    }
                    else
                    {
                        insertsql.AppendLine($"({style_id},{color_id},{size_id},{nums}),");
                    }
                }
                // The statement has no parameters, so it runs with an empty parameter object.
                db.Execute(insertsql.ToString(), new {});

                //确认当前操作是什么没什么生成
                // 门店调入：发货仓是门店的调拨
                // 大区调出：发货仓是大区的跨区收货
                var merchant_id = self.UserInfo.GetString("merchant_id");
                // By default the sender is the logged-in user's own merchant and depot.
                var out_depot_id = self.UserInfo.GetString("depot_id");

                // For users whose depot has d_type 0 or 1, the sender is instead the setdepot_id
                // sent in the request, with its merchant read from b_depot. Both branches reject a
                // receiving depot equal to the sending one.
                if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.plat_user AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.id = @user_id
AND b.d_type IN (0, 1)",new { user_id = self.UserInfo.GetString("system_user_id") }))
                {
                    var merchant = db.QueryItem("SELECT id AS depot_id,merchant_id FROM b_depot AS a WHERE a.id = @depot_id", new { depot_id = setdepot_id });
                    merchant_id = merchant.GetString("merchant_id");
                    out_depot_id = merchant.GetString("depot_id");
                    if (out_depot_id == depot_id)
                    {
                        self.ShowRaiseMessage("调入店铺与掉入店铺不能相同！");
                    }
                }
                else
                {
                    if (self.UserInfo.GetString("depot_id") == depot_id)
                    {
                        self.ShowRaiseMessage("调入店铺与掉入店铺不能相同！");
                    }
                }

                //默认同区
                var itemName = "同区发货";

                //获取调入店铺的信息
                var dptinfo = da.GetDptInfo(db, depot_id);
                //店铺是否存在
                if (dptinfo.IsEmpty())
                {
                    // The receiver must exist in the depot data read by GetDptInfo; its
                    // merchant_id and d_type drive the decision that follows.
                    self.ShowRaiseMessage("调入店铺不存在，请检查！");
                }
                //单据编号
                var code = da_form.GetID(db, EnumFormType.enMove, self.UserInfo.GetString("userid_auto"), id);
                //结算方若不相同则是跨区或退货
                if (merchant_id != dptinfo.GetString("merchant_id"))
                {
                    //C端门店
                    //根据大区判断sub_type应该插入的表
                    //大区本身是0，门店是1
                    if (dptinfo.GetString("d_type") == "0" || dptinfo.GetString("d_type") == "1")
                    {
                        // Different merchants with a receiver of d_type 0 or 1 make a return
                        // shipment, numbered under enOutbacks; different merchants with any other
                        // receiver type make a cross-region shipment, numbered under enMsell.
                        // Equal merchants keep 同区发货 and the enMove code. Example: a sender of
                        // merchant A and a receiver of merchant B with d_type 2 gives 跨区发货.
                        itemName = "退货发货";
                        code = da_form.GetID(db, EnumFormType.enOutbacks, self.UserInfo.GetString("userid_auto"), id);
                    }
                    else
                    {
                        itemName = "跨区发货";
                        code = da_form.GetID(db, EnumFormType.enMsell, self.UserInfo.GetString("userid_auto"), id);
                    }
                }

                // An empty id means create; a non-empty id names an existing bill of any of the
                // three kinds.
                if (String.IsNullOrEmpty(id))
                {
                    //新增
                    //生成新的Guid
                    id = self.NewId;
                    //查询最大的批次号
                    long boxid = 1;
                    // After the branches below, the batch number comes from the u_move maximum for
                    // same-region bills and from the u_msell maximum for both cross-region and
                    // return bills. It is used as returned, with no increment in this method.
                    DbObject boxidObj= da.GetMaxBoxidMove(db);
                    if (itemName == "同区发货")
                    {
                         boxidObj = da.GetMaxBoxidMove(db);
                    }
                    else if (itemName == "跨区发货")
                    {
                         boxidObj = da.GetMaxBoxidMsell(db);
                    }
                    else if (itemName == "退货发货")
                    {
                         boxidObj = da.GetMaxBoxidMsell(db);
                    }
                    // The batch number is read before the transaction opens.
                    boxid = boxidObj.GetInt64("boxid");
                    //开启事务
                    db.BeginTransaction();
                    //判断是否同区
                    if (itemName == "同区发货" || itemName == "跨区发货")
                    {
                        // The sender fields come from the merchant and depot chosen above, the
                        // receiver fields from dptinfo and the request, d_type from selltype, and
                        // all state, check and print flags start at 0.
                        var main = new { id, code, states = 0, chk_sure = 0, boxid, set_date = self.GetDate, d_type = self.Get("selltype").Value, setmerchant_id = merchant_id, setdepot_id = out_depot_id, merchant_id = dptinfo.GetString("merchant_id"), depot_id, cz_name = self.UserInfo.GetString("username"), cz_time = self.GetDate, times = self.GetDate, chk_adopt = 0, prn = 0, prn_flag = 0, zo_usenums = 0, zo_usedmoney = 0, comment };
                        //同区发货
                        if (itemName == "同区发货")
                        {
                            // The header must be inserted before the style and detail rows built
                            // from tmpTable with the new id.
                            da.AddMain(db, "u_move", main);
                            da.AddStyleAndSub(db, "u_movestyle", "u_movesub", tmpTable, id);
                        }
                        //跨区发货
                        else if (itemName == "跨区发货")
                        {
                            // A cross-region shipment writes the same header shape to u_msell and
                            // its style and detail rows to u_msellstyle and u_msellsub.
                            da.AddMain(db, "u_msell", main);
                            da.AddStyleAndSub(db, "u_msellstyle", "u_msellsub", tmpTable, id);
                        }

                    }
                    //判断是否是退货发货
                    else if (itemName == "退货发货")
                    {
                        // The return header drops prn_flag, zo_usenums and zo_usedmoney, goes to
                        // u_outindentset, and its rows are written through the separate
                        // AddOutStyleAndSub.
                        var main = new { id, code, states = 0, chk_sure = 0, boxid, set_date = self.GetDate, d_type = self.Get("selltype").Value, setmerchant_id = merchant_id, setdepot_id = out_depot_id, merchant_id = dptinfo.GetString("merchant_id"), depot_id, cz_name = self.UserInfo.GetString("username"), cz_time = self.GetDate, times = self.GetDate, chk_adopt = 0, prn = 0, comment };
                        da.AddMain(db, "u_outindentset", main);
                        da.AddOutStyleAndSub(db, "u_outindentsetstyle", "u_outindentsetsub", tmpTable, id);
                    }
                    else
                    {
                        self.ShowRaiseMessage("单据类型错误！");
                    }
                    //提交事务
                    db.Commit();
                    // The response carries itemname, and SureMoveOut, DelMoveOut and
                    // GetMoveOutSubs dispatch on exactly these names.
                    var returnData = new DbObject();
                    returnData.Set("id", id);
                    returnData.Set("code", code);
                    returnData.Set("itemname", itemName);
                    result.Data = JsonHelper.ModelToJson(returnData);
                }
                else
                {
                    //修改
                    var bill = new DbObject();
                    var move_bill = new DbObject();
                    var msell_bill = new DbObject();
                    //判断单据是跨区，同区还是退货
                    var outindentset_bill = da.GetOutIndentSetBill(db, id);
                    // On edit, the tables are probed in order: u_outindentset first, then u_move,
                    // then u_msell. For a return, move_bill and msell_bill are never loaded and
                    // stay empty, which is what routes the update below to u_outindentset.
                    if (outindentset_bill.IsEmpty())
                    {
                        move_bill = da.GetMoveBill(db, id);
                        msell_bill = da.GetMsellBill(db, id);
                        if (!move_bill.IsEmpty())
                        {
                            bill = move_bill;
                        }
                        else if (!msell_bill.IsEmpty())
                        {
                            bill = msell_bill;
                        }
                        else
                        {
                            // When no table has the id, bill stays empty and the check just below
                            // raises the deleted-bill message.
                            bill = outindentset_bill;
                        }
                    }
                    else
                    {
                        bill = outindentset_bill;
                    }
                    bool sure = true;
                    bool getsure = true;
                    if (bill.IsEmpty())
                    {
                        self.ShowRaiseMessage("单据已被删除，无法操作！");
                    }
                    // A value greater than 0 in sure or get_sure counts as set.
                    sure = bill.GetInt32("sure") > 0 ? true : false;
                    getsure = bill.GetInt32("get_sure") > 0 ? true : false;
                    // A received bill cannot be edited at all.
                    if(getsure == true)
                    {
                        self.ShowRaiseMessage("单据已收货，无法操作！");
                    }
                    object param = new object();
                    //单据登账就修改备注
                    if (sure)
                    {
                        // A posted bill only gets a new set_date and comment. An unposted one can
                        // also change its type (selltype) and receiver, and its style and detail
                        // rows are rebuilt from tmpTable.
                        param = new { set_date = self.GetDate, comment };
                    }
                    else
                    {
                        param = new { d_type = self.Get("selltype").Value, depot_id = depot_id, set_date = self.GetDate, comment };
                    }

                    db.BeginTransaction();
                    // The table that actually held the bill chooses the update target. itemName,
                    // derived above from the current merchants, is not consulted here.
                    if (!move_bill.IsEmpty())
                    {
                        da.EditMain(db, "u_move", param, new { id });
                        if (!sure)
                        {
                            da.AddStyleAndSub(db, "u_movestyle", "u_movesub", tmpTable, id);
                        }
                    }
                    else if (!msell_bill.IsEmpty())
                    {
                        da.EditMain(db, "u_msell", param, new { id });
                        if (!sure)
                        {
                            da.AddStyleAndSub(db, "u_msellstyle", "u_msellsub", tmpTable, id);
                        }

                    }
                    else if (!outindentset_bill.IsEmpty())
                    {
                        da.EditMain(db, "u_outindentset", param, new { id });
                        if (!sure)
                        {
                            da.AddOutStyleAndSub(db, "u_outindentsetstyle", "u_outindentsetsub", tmpTable, id);
                        }
                    }
                    else
                    {
                        self.ShowRaiseMessage("单据类型错误！");
                    }
                    db.Commit();
                }

                //刷新变更信息-强制刷新
                if(itemName == "同区发货")
                {
                    // This runs after the create or edit transaction has committed, and it is
                    // chosen by itemName from the merchant comparison. Each kind refreshes its
                    // summary with BLRefreshSummary and then its prices with its own constant:
                    // 2001006 for u_move, 2001008 for u_msell and 2001012 for u_outindentset.
                    var bllRefresh = new BLRefreshSummary();
                    bllRefresh.RefreshMove(db, id);

                    //刷新价格
                    var bllPub = new BLStylePriceRefreshPublic(self.Params);
                    bllPub.RefreshPricePublic(db, id, 2001006);
                }
                else if (itemName == "跨区发货")
                {
                    var bllRefresh = new BLRefreshSummary();
                    bllRefresh.RefreshMsell(db, id);

                    //刷新价格
                    var bllPub = new BLStylePriceRefreshPublic(self.Params);
                    bllPub.RefreshPricePublic(db, id, 2001008);

                }
                else if (itemName == "退货发货")
                {
                    var bllRefresh = new BLRefreshSummary();
                    bllRefresh.RefreshOutindentset(db,id);

                    //刷新价格
                    var bllPub = new BLStylePriceRefreshPublic(self.Params);
                    bllPub.RefreshPricePublic(db, id, 2001012);
                }
                else
                {
                    self.ShowRaiseMessage("单据类型错误！");
                }
            }

            return result;
        }

        /// <summary>
        /// 提交(审核登账)
        /// 根据单据类型进同区发货，跨区发货，退货发货的审核登账
        /// </summary>
        [ApiAttr("business.weixin.moveout.sure", "提交-审核登账")]
        public CloudDataEntity SureMoveOut()
        {
            // Audits and posts an outgoing bill in one step, choosing the service by the itemname
            // that SaveMoveOut returned.
            var result = new CloudDataEntity();

            var id = self.Get("id").Value;
            var itemname = self.Get("itemname").Value;
            self.CheckStringParams("单号", id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                //同区发货
                if (itemname.Equals("同区发货"))
                {
                    // Audit and posting run back to back in one transaction, with the current date
                    // and an empty comment, and then both the audit name and the posting name are
                    // set to the current user.
                    var ds = new Cloud.DataService.BusinessLogic.DSMove(self.Params);
                    db.BeginTransaction();
                    ds.ChkSure(db, id, self.GetDate, "");
                    ds.Sure(db, id, self.GetDate, "");
                    db.Update("u_move", new { chk_sure_name = self.UserInfo.GetString("username"), sure_name = self.UserInfo.GetString("username") }, new { id });
                    // When P1022025 is on and the bill leads through u_moveplan to a u_order with
                    // d_type 17, receipt is also confirmed in the same transaction, with the
                    // comment 客户订单自动收货.
                    var showUnSureData = self.SystemParams.GetBoolean("P1022025");
                    if (showUnSureData) { 
                        var isExistOrder = db.ExistsSql(@"SELECT *
FROM dbo.u_move AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
INNER JOIN dbo.u_order AS c ON b.cz_id = c.id
WHERE c.d_type = 17
AND a.id = @id",new { id });
                        if(isExistOrder)
                        {
                            ds.GetSure(db, id, self.GetDate, "客户订单自动收货");
                        }
                    }
                    db.Commit();
                }
                //跨区发货
                else if (itemname.Equals("跨区发货"))
                {
                    // The same sequence, including the automatic receipt check, runs for u_msell
                    // through DSMsell.
                    var ds = new Cloud.DataService.BusinessLogic.DSMsell(self.Params);
                    db.BeginTransaction();
                    ds.ChkSure(db, id, self.GetDate, "");
                    ds.Sure(db, id, self.GetDate, "");
                    db.Update("u_msell", new { chk_sure_name = self.UserInfo.GetString("username"), sure_name = self.UserInfo.GetString("username") }, new { id });
                    var showUnSureData = self.SystemParams.GetBoolean("P1022025");
                    if (showUnSureData)
                    {
                        var isExistOrder =db.ExistsSql(@"SELECT *
FROM dbo.u_msell AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
INNER JOIN dbo.u_order AS c ON b.cz_id = c.id
WHERE c.d_type = 17
AND a.id = @id",new { id });
                        if (isExistOrder)
                        {
                            ds.GetSure(db, id, self.GetDate, "客户订单自动收货");
                        }
                    }
                    db.Commit();
                }
                //退货发货
                else if (itemname.Equals("退货发货"))
                {
                    var ds = new Cloud.DataService.BusinessLogic.DSOutindentSet(self.Params);
                    // The return header is read before the transaction opens.
                    var bill = db.QueryItem("SELECT * FROM dbo.u_outindentset AS a WHERE a.id = @id", new { id });
                    var system_depot_id = bill.GetString("setdepot_id");
                    var da = new DAFormCheckCommon();
                    db.BeginTransaction();
                    // After audit and posting, IntoOutindent runs only when no u_outindent row
                    // already has this bill as cz_id, so submitting again does not generate a
                    // second one.
                    ds.ChkSure(db, id, self.GetDate, "");
                    ds.Sure(db, id, self.GetDate, "");
                    db.Update("u_outindentset", new { chk_sure_name = self.UserInfo.GetString("username"), sure_name = self.UserInfo.GetString("username") }, new { id });
                    if (!db.ExistsSql("SELECT TOP 1 1 FROM u_outindent AS a WHERE a.cz_id = @id", new { id }))
                    {
                        var dsOutindentSet = new Cloud.DataService.BusinessLogic.DSOutindentSet(self.Params);
                        dsOutindentSet.IntoOutindent(db, id);
                    }
                    db.Commit();
                }
                else
                {
                    self.ShowRaiseMessage("单据类型错误！");
                }
            }
            return result;
        }
        /// <summary>
        /// 删除
        /// 根据单据类型删除同区发货，跨区发货，退货发货的未审核数据
        /// </summary>
        [ApiAttr("business.weixin.moveout.del", "删除")]
        public void DelMoveOut()
        {
            // Deletes an outgoing bill of any of the three kinds; posted bills are un-posted first
            // through their data service.
            var id = self.Get("id").Value;
            var itemname = self.Get("itemname").Value;
            self.CheckStringParams("单号", id, true, 301);

            DAMove da = new DAMove();
            using (DbBase db = self.GetDbBase())
            {
                if (itemname.Equals("同区发货"))
                {
                    var ds = new Cloud.DataService.BusinessLogic.DSMove(self.Params);
                    // The bill is loaded before the delete, so its cz_id is still available for
                    // the plan step at the end of the branch.
                    var bill = da.GetMoveBill(db, id);
                    // A received bill is never deleted. Otherwise a posted bill goes through
                    // Unsure first, and in both branches the flags are zeroed and the row deleted
                    // in one transaction.
                    if (bill.GetInt32("get_sure") > 0)
                    {
                        self.ShowRaiseMessage("单据已收货，不允许此操作！");
                    }
                    else
                    {
                        if (bill.GetInt32("sure") > 0)
                        {
                            db.BeginTransaction();
                            ds.Unsure(db, id);
                            db.Update("u_move", new { sure = 0, get_sure = 0 }, new { id });
                            db.Delete("u_move", new { id });
                            db.Commit();
                        }
                        else
                        {
                            db.BeginTransaction();
                            db.Update("u_move", new { sure = 0, get_sure = 0 }, new { id });
                            db.Delete("u_move", new { id });
                            db.Commit();
                        }
                    }
                    // With P1007005 on, OvSureMove receives the cz_id of the deleted bill.
                    if(self.SystemParams.GetBoolean("P1007005"))
                    {
                        var blMovePlan = new Cloud.DataService.BusinessLogic.DSMovePlan(self.Params);
                        blMovePlan.OvSureMove(db, bill.GetString("cz_id"));
                    }
                }
                else if (itemname.Equals("跨区发货"))
                {
                    var ds = new Cloud.DataService.BusinessLogic.DSMsell(self.Params);
                    var bill = da.GetMsellBill(db, id);
                    if (bill.GetInt32("get_sure") > 0)
                    {
                        self.ShowRaiseMessage("单据已收货，不允许此操作！");
                    }
                    else
                    {
                        if (bill.GetInt32("sure") > 0)
                        {
                            db.BeginTransaction();
                            // The cross-region service names its reversal UnSure, with a capital
                            // S.
                            ds.UnSure(db, id);
                            db.Update("u_msell", new { sure = 0, get_sure = 0 }, new { id });
                            db.Delete("u_msell", new { id });
                            //销售打印表同样删除
                            db.Delete("dbo.s_print_task", new { code = id });
                            db.Commit();
                        }
                        else
                        {
                            db.BeginTransaction();
                            db.Update("u_msell", new { sure = 0, get_sure = 0 }, new { id });
                            db.Delete("u_msell", new { id });
                            //销售打印表同样删除
                            db.Delete("dbo.s_print_task", new { code = id });
                            db.Commit();
                        }
                    }
                    if (self.SystemParams.GetBoolean("P1007005"))
                    {
                        var blMovePlan = new Cloud.DataService.BusinessLogic.DSMovePlan(self.Params);
                        blMovePlan.OvSureMove(db, bill.GetString("cz_id"));
                    }
                }
                else if (itemname.Equals("退货发货"))
                {
                    var ds = new Cloud.DataService.BusinessLogic.DSOutindentSet(self.Params);
                    var bill = da.GetOutIndentSetBill(db, id);
                    if (bill.GetInt32("get_sure") > 0)
                    {
                        self.ShowRaiseMessage("单据已收货，不允许此操作！");
                    }
                    else
                    {
                        if (bill.GetInt32("sure") > 0)
                        {
                            db.BeginTransaction();
                            ds.Unsure(db, id);
                            db.Update("u_outindentset", new { sure = 0, get_sure = 0 }, new { id });
                            db.Delete("u_outindentset", new { id });
                            //销售打印表同样删除
                            db.Delete("dbo.s_print_task", new { code = id });
                            db.Commit();
                        }
                        else
                        {
                            db.BeginTransaction();
                            db.Update("u_outindentset", new { sure = 0, get_sure = 0 }, new { id });
                            db.Delete("u_outindentset", new { id });
                            //销售打印表同样删除
                            db.Delete("dbo.s_print_task", new { code = id });
                            db.Commit();
                        }
                    }
                    // Returns use P1006011 and DSOutindentSet.OutIndentSetOvSure for the
                    // source-plan step instead of P1007005 and DSMovePlan.
                    if (self.SystemParams.GetBoolean("P1006011"))
                    {
                        var blMovePlan = new Cloud.DataService.BusinessLogic.DSOutindentSet(self.Params);
                        blMovePlan.OutIndentSetOvSure(db, bill.GetString("cz_id"));
                    }
                }
                else
                {
                    self.ShowRaiseMessage("单据类型错误！");
                }
            }
        }
        /// <summary>
        /// 门店调入生成销售开单
        /// </summary>
        [ApiAttr("business.weixin.wholesale.movebysell.retail.add", "门店调入生成销售开单")]
        public CloudDataEntity OrderBySellAddOrder()
        {
            // Turns checked, posted receipts into wholesale orders for the current depot, grouped
            // by their source order. by_merge chooses between merging into an open child order and
            // always creating one.
            var result = new CloudDataEntity();
            var depot_id = self.Depot_Id;
            self.CheckStringParams("店铺编号", depot_id, true, 301);
            // ids is a JSON array whose entries carry order_id, id and check.
            var ids = self.Get("ids").Value;
            var by_merge = self.Get("by_merge").Value;
            using (DbBase db = self.GetDbBase())
            {
                var da = new DAMove();
                var arr_ids = JsonHelper.JsonToDbArray(self.Get("ids").Value);
                if (arr_ids.Count() == 0)
                {
                    throw new ResultException("请检查勾选单据！");
                }
                // Each entry becomes order_id, id and ck. It passes through JSON into a DataTable
                // and is bulk-copied into the temp table tmp_data, and every later query keeps
                // only the entries with ck = 1.
                var str_ids = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(arr_ids.Select(data => new {
                    order_id = data.GetString("order_id"),
                    id = data.GetString("id"),
                    ck = data.GetInt32("check")
                }).ToList()));
                var bulkCopy = new BulkCopyHelper();
                var table = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(str_ids));
                var tmp_data = bulkCopy.GetTMPtable(table, self);
                //判断是否存在选中的记录
                var existsCheck = db.ExistsSql($@"
SELECT TOP 1 1
FROM u_order_move AS a
WHERE 1 = 1
AND EXISTS(SELECT TOP 1 1 FROM {tmp_data} AS t1 WHERE a.move_id = t1.id AND t1.ck = 1)");
                // If any checked bill is already linked in u_order_move, nothing is generated: the
                // response gets Tag 996, and Data holds a column list plus those already-linked,
                // posted bills.
                if (existsCheck)
                {
                    result.Tag = 996;
                    //查询接收到的所有单据，不再重复查询
                    var fields = new DbArray();
                    fields.Add(new DbObject
                    {
                        {"name","客单批次" },
                        {"width",80 },
                        {"field","order_boxid"},
                        {"fixed",true },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","客单" },
                        {"width",130 },
                        {"field","customer_name"},
                        {"fixed",true },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","调出门店"},
                        {"width",100 },
                        {"field","setdepotname"},
                        {"fixed",true },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","数量" },
                        {"width",55 },
                        {"field","znums"},
                        {"fixed",false },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","调出日期" },
                        {"width",100 },
                        {"field","sure_date"},
                        {"fixed",false },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","收货日期" },
                        {"width",100 },
                        {"field","getsure_date"},
                        {"fixed",false },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","调出人" },
                        {"width",100 },
                        {"field","cr_name"},
                        {"fixed",false },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","收货人" },
                        {"width",100 },
                        {"field","getsure_name"},
                        {"fixed",false },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","发货备注" },
                        {"width",130 },
                        {"field","comment"},
                        {"fixed",false },
                        {"group","" }
                    });
                    fields.Add(new DbObject
                    {
                        {"name","收货备注" },
                        {"width",130 },
                        {"field","get_comment"},
                        {"fixed",false },
                        {"group","" }
                    });
                    var tag = new DbObject();
                    tag.Add("Fields", fields);
                    // The three UNION ALL branches mirror the receiving kinds. u_sell reaches its
                    // customer order through u_quota and u_indent instead of u_moveplan and has no
                    // batch number, so it returns NULL as boxid.
                    tag.Add("Data", db.Query($@"
--同区收货
SELECT '同区收货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.getstates AS states, a.boxid,
	   b.s_name AS setdepotname, a.znums, a.sure_date, a.getsure_date, a.cr_name, a.getsure_name, a.comment,
	   a.get_comment, c.prn_count, c.prn_name, c.prn_date,CAST(g.id AS VARCHAR(50)) AS order_id, g.boxid AS order_boxid, h.name AS customer_name
FROM dbo.u_move AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
LEFT JOIN dbo.s_print_info AS c ON a.id = c.code
LEFT JOIN dbo.u_moveplan AS d ON a.cz_id = d.id
LEFT JOIN dbo.u_order AS g ON d.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
INNER JOIN {tmp_data} AS t1 ON t1.id = a.id AND t1.ck = 1
WHERE a.sure > 0
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_order_move AS t2 WHERE t2.move_id = a.id)
--跨区收货
UNION ALL
SELECT '跨区收货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.getstates AS states, a.boxid,
	   b.s_name AS setdepotname, a.znums, a.sure_date, a.getsure_date, a.cr_name, a.getsure_name, a.comment,
	   a.get_comment, c.prn_count, c.prn_name, c.prn_date,CAST(g.id AS VARCHAR(50)) AS order_id, g.boxid AS order_boxid, h.name AS customer_name
FROM dbo.u_msell AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
LEFT JOIN dbo.s_print_info AS c ON a.id = c.code
LEFT JOIN dbo.u_moveplan AS d ON a.cz_id = d.id
LEFT JOIN dbo.u_order AS g ON d.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
INNER JOIN {tmp_data} AS t1 ON t1.id = a.id AND t1.ck = 1
WHERE a.sure > 0
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_order_move AS t2 WHERE t2.move_id = a.id)
--发货收货
UNION ALL
SELECT '发货收货' AS itemname, CAST(a.id AS VARCHAR(50)) AS id, a.code, a.getstates AS states, NULL AS boxid,
	   b.s_name AS setdepotname, a.znums, a.sure_date, a.getsure_date, a.cr_name, a.getsure_name, a.comment,
	   a.get_comment, c.prn_count, c.prn_name, c.prn_date,CAST(g.id AS VARCHAR(50)) AS order_id, g.boxid AS order_boxid, h.name AS customer_name
FROM dbo.u_sell AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
LEFT JOIN dbo.s_print_info AS c ON a.id = c.code
LEFT JOIN dbo.u_quota AS d ON a.cz_id = d.id
LEFT JOIN dbo.u_indent AS e ON d.cz_id = e.id
LEFT JOIN dbo.u_order AS g ON e.cz_id = g.id
LEFT JOIN dbo.h_customer AS h ON g.customer_id = h.id
INNER JOIN {tmp_data} AS t1 ON t1.id = a.id AND t1.ck = 1
WHERE a.sure > 0
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_order_move AS t2 WHERE t2.move_id = a.id)"));
                    result.Data = JsonHelper.ModelToJson(tag);
                    return result;
                }
                //是否新开单
                if (by_merge == "new")
                { 
                    //判断是否存在未下单的单据
                    var existsOrder = db.ExistsSql($@"
SELECT TOP 1 1
FROM dbo.u_order AS a
WHERE 1 = 1
AND EXISTS(SELECT TOP 1 1 FROM {tmp_data} AS t1 WHERE a.cz_id = t1.order_id) AND a.states = 0");
                    // Under by_merge new, Tag 7 is returned without any change when a u_order with
                    // states = 0 already has a checked source order as its cz_id.
                    if (existsOrder)
                    {
                        result.Tag = 7; 
                        return result;
                    }
                }
                // merge folds the goods into such an existing child order when there is one and
                // creates a new order otherwise. add and new always create a new order, new only
                // after the Tag 7 check above. Any other by_merge value raises 类型未知.
                if(by_merge == "merge")
                { 
                var del_table = self.GetTempTable;
                // del_table collects every detail line of the checked bills from the three detail
                // tables, with the customer and vip_emp_id of the source order. Prices start from
                // b_style: discount 1, s_price = x_price and spsums = x_price × nums, so 3 pieces
                // at 100 give 300.
                db.Execute($@"
SELECT aa.order_id,aa.id,aa.customer_id,aa.employe_id,aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,aa.nums,aa.x_price,aa.j_cost,aa.j_price,1 AS discount,aa.x_price AS s_price,aa.spsums,aa.comment
INTO {del_table}
FROM
(
    SELECT tb.order_id,a.id,f.customer_id,f.vip_emp_id AS employe_id,b.clothing_id,c.style_id,c.color_id,c.size_id,b.nums,d.x_price,d.j_cost,d.j_price,1 AS discount,d.x_price AS s_price,d.x_price * b.nums AS spsums,b.comment
    FROM {tmp_data} AS tb
    INNER JOIN dbo.u_move AS a ON tb.id = a.id
    INNER JOIN dbo.u_movesub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.u_order AS f ON tb.order_id = f.id
    WHERE tb.ck = 1
    UNION ALL
    SELECT tb.order_id,a.id,f.customer_id,f.vip_emp_id AS employe_id,b.clothing_id,c.style_id,c.color_id,c.size_id,b.nums,d.x_price,d.j_cost,d.j_price,1 AS discount,d.x_price AS s_price,d.x_price * b.nums AS spsums,b.comment
    FROM {tmp_data} AS tb
    INNER JOIN dbo.u_msell AS a ON tb.id = a.id
    INNER JOIN dbo.u_msellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.u_order AS f ON tb.order_id = f.id
    WHERE tb.ck = 1
    UNION ALL
    SELECT tb.order_id,a.id,f.customer_id,f.vip_emp_id AS employe_id,b.clothing_id,c.style_id,c.color_id,c.size_id,b.nums,d.x_price,d.j_cost,d.j_price,1 AS discount,d.x_price AS s_price,d.x_price * b.nums AS spsums,b.comment
    FROM {tmp_data} AS tb
    INNER JOIN dbo.u_sell AS a ON tb.id = a.id
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.u_order AS f ON tb.order_id = f.id
    WHERE tb.ck = 1
) AS aa");
                //开启事务
                db.BeginTransaction();
                //根据数据行ID生成销售开单
                var customerEmpIDs = db.Query($"SELECT a.order_id,a.customer_id,a.employe_id FROM {del_table} AS a GROUP BY a.order_id,a.customer_id,a.employe_id");
                // One pass per source order. Each group carries that order's customer and
                // employee, and each pass creates or edits one child order.
                foreach (var dr1 in customerEmpIDs)
                {
                    //商品信息-合并订单明细
                    var customer_id = dr1.GetString("customer_id");
                    // The update that follows replaces discount and s_price with those of the same
                    // clothing item in the source order's u_ordersub. Lines not in the source
                    // order keep x_price and discount 1. It covers all of del_table each time, so
                    // repeating it gives the same values.
                    var employe_id = dr1.GetString("employe_id");
                    //将门店信息替换合并的单据信息，以便能重算商品信息
                    //当前临时表单据之前是没订单的，所以只能使用生成的订单的折扣信息来重算
                    db.Execute($@"UPDATE a SET a.discount = c.discount,a.s_price = c.s_price,a.spsums = c.s_price * a.nums
FROM {del_table} AS a
INNER JOIN u_order AS b ON a.order_id = b.id
INNER JOIN u_ordersub AS c ON b.id = c.code AND a.clothing_id = c.clothing_id");

                    var opinfo = new DbObject();
                    opinfo.Add("UserId", self.UserInfo.GetString("userid_auto"));
                    opinfo.Add("UserName", self.UserInfo.GetString("username"));
                    //生成开单
                    //检测是否未下单，为新开单做准备
                    var oo = db.QueryItem("SELECT TOP 1 id AS order_id FROM u_order AS a WHERE a.cz_id = @order_id AND a.states = 0", new {order_id = dr1.GetString("order_id") });
                    // A u_order with states = 0 whose cz_id is the source order makes this an edit
                    // of that order; an empty result leads to a new order instead.
                    var old_order_id = oo.GetString("order_id");
                    //修改
                    if (!String.IsNullOrWhiteSpace(old_order_id))
                    {

                        
                        // The SQL copies the existing child-order lines into #temp_order_data,
                        // numbered per clothing item. It adds the incoming quantity of each item
                        // to that item's first line (xuhao = 1), appends items not yet present,
                        // and stores the result in temp_data. Example: 2 existing pieces of item X
                        // plus 3 incoming gives 5, and an incoming item Y becomes a new line.
                        var temp_data = self.GetTempTable;
                        //先处理数据直接存商品表，以便做查询合并
                        db.Execute($@"
SELECT ROW_NUMBER() OVER(ORDER BY MAX(a.showorder),a.clothing_id) AS xuhao,a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,
       MAX(a.x_price) AS x_price,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,
	   MAX(a.s_price) AS s_price,MAX(a.discount) AS discount,MAX(a.comment) AS comment
FROM dbo.u_ordersub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @edit_order_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,SUM(a.nums) AS nums,
       MAX(a.x_price) AS x_price,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,
	   MAX(a.s_price) AS s_price,MAX(a.discount) AS discount,MAX(a.comment) AS comment
INTO #temp_data
FROM {del_table} AS a
WHERE a.order_id = @order_id
GROUP BY a.clothing_id,a.style_id,a.color_id,a.size_id

IF OBJECT_ID('tempdb..#temp_order_data') <> 0 DROP TABLE #temp_order_data
SELECT ROW_NUMBER() OVER(PARTITION BY a.clothing_id ORDER BY a.clothing_id,a.showorder) AS xuhao,a.clothing_id,b.style_id,b.color_id,b.size_id,
		a.nums,a.x_price,a.j_cost,a.j_price,a.s_price,a.discount,a.comment
INTO #temp_order_data
FROM dbo.u_ordersub AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE a.code = @edit_order_id

MERGE INTO #temp_order_data AS aa
USING
(
	SELECT * FROM #temp_data
) AS bb ON aa.clothing_id = bb.clothing_id AND aa.xuhao = 1
WHEN MATCHED THEN UPDATE SET aa.nums = aa.nums + bb.nums
WHEN NOT MATCHED THEN INSERT(clothing_id,style_id,color_id,size_id,nums,x_price,j_cost,j_price,s_price,discount,comment)
VALUES(bb.clothing_id,bb.style_id,bb.color_id,bb.size_id,bb.nums,bb.x_price,bb.j_cost,bb.j_price,bb.s_price,bb.discount,bb.comment);

SELECT * INTO {temp_data} FROM #temp_order_data", new { edit_order_id = old_order_id, order_id = dr1.GetString("order_id") });
                        // ordermxs holds every line of the merged order, so EditOrderData rebuilds
                        // the whole order and not just the added goods.
                        var ordermxs = db.Query($@"SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,a.nums,a.x_price,a.j_cost,a.j_price,a.s_price,a.discount,a.comment FROM {temp_data} AS a", new {});
                        //付款方式组合-合并订单明细
                        var arr_skfs = new DbArray();
                        // With P1001338 on, one 现金 payment with id 2001 covers the s_price × nums
                        // total of the merged lines. Otherwise arr_skfs stays empty, and the
                        // order's whole amount is later booked as the difference under payment
                        // 9003.
                        var refresh_skfs = base.SystemParams.GetBoolean("P1001338");
                        if (refresh_skfs)
                        {
                            Cloud.Public.DbObject skfsCount = db.QueryItem($"SELECT SUM(a.s_price * a.nums) AS spsums FROM {temp_data} AS a", new { order_id = dr1.GetString("order_id") });
                            arr_skfs.Add(new DbObject {
                                { "id", "2001" },
                                { "code", "2001" },
                                { "skfsname", "现金" },
                                { "sums", skfsCount.GetDecimal("spsums") },
                                { "comment", "" },
                                { "sub_id", "" }
                            });
                        }
                        //重组数据
                        //手动构造实际保存的参数
                        var param_data = new DbObject();
                        // The values are the ones OrderBySellAddOrder builds for every order.
                        // by_indent is not among them, so the logistics step in InsertOrderData is
                        // skipped for orders created here.
                        param_data.Add("order_id", dr1.GetString("order_id"));
                        param_data.Add("depot_id", depot_id);
                        param_data.Add("customer_id", customer_id);
                        param_data.Add("employe_id", employe_id);
                        param_data.Add("d_type", "0");
                        param_data.Add("arr_sub", JsonHelper.ModelToJson(ordermxs));
                        param_data.Add("arr_skfs", JsonHelper.ModelToJson(arr_skfs));
                        param_data.Add("byemp", "1");
                        param_data.Add("set_date", self.GetDate.ToString());
                        param_data.Add("comment", "");
                        param_data.Add("add_wl", "0");
                        // EditOrderData receives tmp_data so that it can link the checked bills of
                        // this source order to the edited order.
                        EditOrderData(db, param_data, tmp_data, old_order_id);
                    }
                    else
                    {
                        //新建
                        var ordermxs = db.Query($@"
SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,SUM(a.nums) AS nums,
       MAX(a.x_price) AS x_price,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,
	   MAX(a.s_price) AS s_price,MAX(a.discount) AS discount,MAX(a.comment) AS comment
FROM {del_table} AS a
WHERE a.order_id = @order_id
GROUP BY a.clothing_id,a.style_id,a.color_id,a.size_id", new { order_id = dr1.GetString("order_id") });
                        //付款方式组合-合并订单明细
                        var arr_skfs = new DbArray();
                        // For a new order the lines come straight from del_table grouped by
                        // clothing item. The optional cash payment is then summed over this source
                        // order's rows only.
                        var refresh_skfs = base.SystemParams.GetBoolean("P1001338");
                        if (refresh_skfs)
                        {
                            Cloud.Public.DbObject skfsCount = db.QueryItem($"SELECT SUM(a.s_price * a.nums) AS spsums FROM {del_table} AS a WHERE a.order_id = @order_id", new { order_id = dr1.GetString("order_id") });
                            arr_skfs.Add(new DbObject {
                                { "id", "2001" },
                                { "code", "2001" },
                                { "skfsname", "现金" },
                                { "sums", skfsCount.GetDecimal("spsums") },
                                { "comment", "" },
                                { "sub_id", "" }
                            });
                        }
                        //重组数据
                        //手动构造实际保存的参数
                        
                        var param_data = new DbObject();
                        param_data.Add("order_id", dr1.GetString("order_id")); 
                        param_data.Add("depot_id", depot_id);
                        param_data.Add("customer_id", customer_id);
                        param_data.Add("employe_id", employe_id);
                        param_data.Add("d_type", "0");
                        param_data.Add("arr_sub", JsonHelper.ModelToJson(ordermxs));
                        param_data.Add("arr_skfs", JsonHelper.ModelToJson(arr_skfs));
                        param_data.Add("byemp", "1");
                        param_data.Add("set_date", self.GetDate.ToString());
                        param_data.Add("comment", "");
                        param_data.Add("add_wl", "0");
                        // InsertOrderData creates the order with the source order as cz_id, which
                        // is what a later merge run looks for.
                        InsertOrderData(db, param_data, tmp_data);
                    }
                }
                    //提交事务
                    db.Commit();
                }
                else if (by_merge == "add" || by_merge == "new")
                {

                    // This del_table has no bill id column, and every group gets a new order
                    // without any merge step.
                    var del_table = self.GetTempTable;
                db.Execute($@"
SELECT aa.order_id,aa.customer_id,aa.employe_id,aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,aa.nums,aa.x_price,aa.j_cost,aa.j_price,1 AS discount,aa.x_price AS s_price,aa.spsums,aa.comment
INTO {del_table}
FROM
(
    SELECT tb.order_id,f.customer_id,f.vip_emp_id AS employe_id,b.clothing_id,c.style_id,c.color_id,c.size_id,b.nums,d.x_price,d.j_cost,d.j_price,1 AS discount,d.x_price AS s_price,d.x_price * b.nums AS spsums,b.comment
    FROM {tmp_data} AS tb
    INNER JOIN dbo.u_move AS a ON tb.id = a.id
    INNER JOIN dbo.u_movesub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.u_order AS f ON tb.order_id = f.id
    WHERE ck = 1
    UNION ALL
    SELECT tb.order_id,f.customer_id,f.vip_emp_id AS employe_id,b.clothing_id,c.style_id,c.color_id,c.size_id,b.nums,d.x_price,d.j_cost,d.j_price,1 AS discount,d.x_price AS s_price,d.x_price * b.nums AS spsums,b.comment
    FROM {tmp_data} AS tb
    INNER JOIN dbo.u_msell AS a ON tb.id = a.id
    INNER JOIN dbo.u_msellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.u_order AS f ON tb.order_id = f.id
    WHERE ck = 1
    UNION ALL
    SELECT tb.order_id,f.customer_id,f.vip_emp_id AS employe_id,b.clothing_id,c.style_id,c.color_id,c.size_id,b.nums,d.x_price,d.j_cost,d.j_price,1 AS discount,d.x_price AS s_price,d.x_price * b.nums AS spsums,b.comment
    FROM {tmp_data} AS tb
    INNER JOIN dbo.u_sell AS a ON tb.id = a.id
    INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
    INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
    INNER JOIN dbo.b_style AS d ON c.style_id = d.id
    INNER JOIN dbo.u_order AS f ON tb.order_id = f.id
    WHERE ck = 1
) AS aa");
                //开启事务
                db.BeginTransaction();
                //根据数据行ID生成销售开单
                var customerEmpIDs = db.Query($"SELECT a.order_id,a.customer_id,a.employe_id FROM {del_table} AS a GROUP BY a.order_id,a.customer_id,a.employe_id");
                // One new order per source order, customer and employee group.
                foreach (var dr1 in customerEmpIDs)
                {

                    var customer_id = dr1.GetString("customer_id");
                    var employe_id = dr1.GetString("employe_id");
                    //将门店信息替换合并的单据信息，以便能重算商品信息
                    //当前临时表单据之前是没订单的，所以只能使用生成的订单的折扣信息来重算

                    db.Execute($@"UPDATE a SET a.discount = c.discount,a.s_price = c.s_price,a.spsums = c.s_price * a.nums
FROM {del_table} AS a
INNER JOIN u_order AS b ON a.order_id = b.id
INNER JOIN u_ordersub AS c ON b.id = c.code AND a.clothing_id = c.clothing_id");
                    // Lines are grouped by clothing item, so pieces of the same item coming from
                    // several bills become one line.
                    var ordermxs = db.Query($@"
SELECT a.clothing_id,a.style_id,a.color_id,a.size_id,SUM(a.nums) AS nums,
       MAX(a.x_price) AS x_price,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,
	   MAX(a.s_price) AS s_price,MAX(a.discount) AS discount,MAX(a.comment) AS comment
FROM {del_table} AS a
WHERE a.order_id = @order_id
GROUP BY a.clothing_id,a.style_id,a.color_id,a.size_id", new { order_id = dr1.GetString("order_id") });
                    var opinfo = new DbObject();
                    opinfo.Add("UserId", self.UserInfo.GetString("userid_auto"));
                    opinfo.Add("UserName", self.UserInfo.GetString("username"));
                    //付款方式组合
                    var arr_skfs = new DbArray();
                    var refresh_skfs = base.SystemParams.GetBoolean("P1001338");
                    // Same optional single cash payment as in the merge path, summed over this
                    // source order's rows.
                    if (refresh_skfs)
                    {
                        Cloud.Public.DbObject skfsCount = db.QueryItem($"SELECT SUM(a.s_price * a.nums) AS spsums FROM {del_table} AS a WHERE a.order_id = @order_id", new { order_id = dr1.GetString("order_id") });
                        arr_skfs.Add(new DbObject {
                            { "id", "2001" },
                            { "code", "2001" },
                            { "skfsname", "现金" },
                            { "sums", skfsCount.GetDecimal("spsums") },
                            { "comment", "" },
                            { "sub_id", "" }
                        });
                    }
                    //重组数据
                    //手动构造实际保存的参数
                    var param_data = new DbObject();
                    param_data.Add("order_id", dr1.GetString("order_id"));
                    param_data.Add("depot_id", depot_id);
                    param_data.Add("customer_id", customer_id);
                    param_data.Add("employe_id", employe_id);
                    param_data.Add("d_type", "0");
                    param_data.Add("arr_sub", JsonHelper.ModelToJson(ordermxs));
                    param_data.Add("arr_skfs", JsonHelper.ModelToJson(arr_skfs));
                    param_data.Add("byemp", "1");
                    param_data.Add("set_date", self.GetDate.ToString());
                    param_data.Add("comment", "");
                    param_data.Add("add_wl", "0");
                    // Each new order is linked to the checked bills of its source order through
                    // tmp_data.
                    InsertOrderData(db, param_data, tmp_data);
                }
                //提交事务
                db.Commit();
            }
            else
            {
                // Reached when by_merge is none of merge, add or new.
                self.ShowRaiseMessage("类型未知，生成失败！");
            }
            }
            return result;
        }

        /// <summary>
        /// Creates one wholesale order (d_type 16, title 客户批发) from the values in obj_order_add. It
        /// expands every line into one row per piece, books the payments plus a line for any gap,
        /// recalculates totals and employee shares, and finally links the checked bills found in
        /// tableName to the new order in u_order_move.
        /// </summary>
        void InsertOrderData(DbBase db,DbObject obj_order_add,String tableName)
        {
            var da_order = new DAOrder();
            var cus = da_order.GetCustomerInfo(db, obj_order_add.GetString("customer_id"));
            var by_indent = obj_order_add.GetString("by_indent");
            // With P1001309 on and a customer given, the customer's assigned employee must be the
            // logged-in user, or ResultException is thrown before anything is written.
            if (self.SystemParams.GetBoolean("P1001309"))
            {
                if (!String.IsNullOrWhiteSpace(obj_order_add.GetString("customer_id")))
                {
                    var employe_objs = db.QueryItem("SELECT b.id AS employe_id\r\nFROM dbo.h_customer AS a \r\nINNER JOIN dbo.b_employe AS b ON a.employe_id = b.id \r\nWHERE a.id = @customer_id", new { customer_id = obj_order_add.GetString("customer_id") });
                    if (employe_objs.GetString("employe_id") != base.self.UserInfo.GetString("id"))
                    {
                        throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                    }
                }
            }
            
            var neworder_id = base.self.NewId;
            
            // boxid comes from GetMaxBoxidOrder with type 16, chk_adopt is 1, and cz_id stores the
            // source order id, which OrderBySellAddOrder later matches to find this order for
            // merging.
            var main = new { id = neworder_id, states = 0, boxid = da_order.GetMaxBoxidOrder(db, 16).GetValue("boxid"), shop_number = base.self.OrderId.ToString(), shop_ewm = "", title = "客户批发", d_type = 16, customer_id = obj_order_add.GetString("customer_id"), employe_id = obj_order_add.GetString("employe_id"), vip_emp_id = cus.GetString("vipuser_id"), sell_date = obj_order_add.GetValue("set_date"), comment = obj_order_add.GetValue("comment"), depot_id = obj_order_add.GetString("depot_id"), prn_date = self.GetDate, prn = 0, prn_flag = 0, chk_date = self.GetDate, chk_name = self.UserInfo.GetString("username"), userid = self.UserInfo.GetString("userid_auto"), times = self.GetDate, u_name = self.UserInfo.GetString("username"), chk_adopt = 1, cz_id = obj_order_add.GetString("order_id") };
            // The update right after writes this order's boxid into every row of u_order_boxunid.
            da_order.addOrder(db, main);
            //批次号标识
            db.Execute("UPDATE a SET a.boxid = @boxid FROM u_order_boxunid AS a", new { boxid = main.boxid });
            //判断是否有商品传过来---即是否有明细，这样做是因为下单的时候可以不用选择商品就先下单保存
            var subs = JsonHelper.JsonToDbArray(obj_order_add.GetString("arr_sub"));
            // An empty arr_sub still creates the order, just without lines.
            if (subs.Count() != 0)
            {
                //明细写入临时表
                if (!subs[0].ContainsKey("comment"))
                {
                    // The missing comment, j_cost and discount keys are added only to the first
                    // element, before all elements are converted into one DataTable.
                    subs[0].Add("comment", "");
                }
                if (!subs[0].ContainsKey("j_cost"))
                {
                    subs[0].Add("j_cost", 0);
                }
                if (!subs[0].ContainsKey("discount"))
                {
                    subs[0].Add("discount", 1);
                }
                //拼接SQL插入临时表
                StringBuilder insertsql = new StringBuilder();
                //优化插入效率：
                //这之前的方式是每插入一条明细，插入后扩增复制数量的相应行数，
                //现在的方式是将明细放到数组里，完成后批量插入
                var showorder = 0;
                var arr_subs = new DbArray();
                foreach (var sub in subs)
                {
                    // showorder is the 1-based position of the source line, and every piece
                    // expanded from that line carries the same value.
                    showorder++;
                    sub.Set("showorder", showorder);
                    //允许退货
                    var nums = sub.GetInt32("nums");
                    // A negative quantity marks the line as returned goods with back = 1.
                    if (nums < 0)
                    {
                        sub.Set("back", 1);//退货不扣货品
                    }
                    else
                    {
                        sub.Set("back", 0);
                    }
                    //修正值类型
                    sub.Set("discount", sub.GetDecimal("discount"));
                    sub.Set("s_price", sub.GetDecimal("s_price"));
                    // Each line is expanded to |nums| copies with nums 1, or -1 for returns. For
                    // example, nums 3 gives three rows with nums 1, and nums -2 gives two rows
                    // with -1 and back 1. nums 0 falls into the else branch, where Range(1, 0)
                    // yields no rows, so the line disappears.
                    if (nums > 0)
                    {
                        sub.Set("nums", 1);//销售数量
                    }
                    else
                    {
                        nums = Math.Abs(nums);
                        sub.Set("nums", -1);//销售数量
                    }
                    // All copies refer to the same sub object, and the round trip through JSON
                    // turns them into separate rows.
                    var arr_sub = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(Enumerable.Range(1, nums).Select(x => sub).ToArray()));
                    arr_subs.AddRange(arr_sub);
                }
                var bulkCopy = new BulkCopyHelper();
                var table = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(arr_subs));
                // The rows are bulk-copied into a temp table, and InsertOrderSubToTemp moves them
                // into the new order with the user, date and employee.
                var tmp_data = bulkCopy.GetTMPtable(table, self);
                da_order.InsertOrderSubToTemp(db, tmp_data, neworder_id, self.UserInfo.GetString("username"), self.GetDate, obj_order_add.GetString("employe_id"));
            }

            //小于等于0的测试：退货单可以有退款和没退款
            //退货输入数量，不输入退款
            //测试可以有的退货不退款之后，根据退的数量来插入付款方式，没退款的不插
            //否则可以正常增加付款方式
            //录入付款方式数量
            var totalPayMoney = 0.0m;
            var nowPayMoney = 0.0m;
            var subPaySalaryMoney = 0.0m;
            var arr_skfs = JsonHelper.JsonToDbArray(obj_order_add.GetString("arr_skfs"));
            foreach (var skfs in arr_skfs)
            {
                // A blank sums entry is skipped entirely, and a zero amount is counted as 现金 if
                // named so but never booked.
                if(skfs.GetString("sums") == "")
                {
                    continue;
                }
                if (skfs.GetString("skfsname") == "现金")
                {
                    nowPayMoney = skfs.GetDecimal("sums");
                }
                if (skfs.GetDecimal("sums") != 0.0M)
                {
                    totalPayMoney += skfs.GetDecimal("sums");//总付款金额
                    var skfsrow = da_order.GetSkfsInfoById(db, skfs.GetString("id"));
                    //退货的时候什么也不传过来，就不需要插入付款方式
                    da_order.addOrderSkfs(db, new { id = self.NewId, order_id = neworder_id, skfs_id = skfs.GetString("id"), sums = skfs.GetString("sums"), comment = "微信小程序收银", sell_date = self.GetDate, employe = self.UserInfo.GetString("username"), byfcalc = skfsrow.GetBoolean("byfcalc"), sub_id = skfs.GetString("skfsname") == "汇款" ? skfs.GetString("sub_id") : null });
                    if (da_order.CheckOrderSkfsByFcalc(db, skfs.GetString("id")))
                    {
                        subPaySalaryMoney += skfs.GetDecimal("sums");
                    }
                }
            }
            //计算明细合计，用于付款方式核算
            var ordersubCount = da_order.getSubSummany(db, neworder_id);
            var zbmic = da_order.GetSkfsInfoById(db, "9003");
            // Any gap between the paid total and the line total is booked under payment 9003. With
            // lines of 300 and cash of 280, 9003 gets 20; with no payment, 9003 gets the full 300.
            if (totalPayMoney != ordersubCount.GetDecimal("spsums"))
            {
                //如果外部金额和单据金额不一致则插入找补
                da_order.addOrderSkfs(db, new { id = self.NewId, order_id = neworder_id, skfs_id = zbmic.GetString("id"), sums = ordersubCount.GetDecimal("spsums") - totalPayMoney, comment = "微信小程序收银", sell_date = self.GetDate, employe = self.UserInfo.GetString("username"), byfcalc = zbmic.GetBoolean("byfcalc") });
            }
            // editSums later writes the totals read above into the order: yssums repeats spsums,
            // ysje is 0 and ztsk repeats xpsums.
            da_order.CalcSumsByID(db, neworder_id);
            
                // P1009005 chooses which of the two employee allocation methods runs for the
                // order.
                if (self.SystemParams.GetBoolean("P1009005"))
                {
                    da_order.AddOrderEmpByFalc(db, neworder_id,obj_order_add.GetString("employe_id"));
                }
                else
                {
                    da_order.AddOrderEmpBySpsums(db, neworder_id, obj_order_add.GetString("employe_id"));
                }
            
            //更新单据数量之类的信息
            da_order.editSums(db, new { znums = ordersubCount.GetValue("znums"), spsums = ordersubCount.GetValue("spsums"), jcsums = ordersubCount.GetValue("jcsums"), jpsums = ordersubCount.GetValue("jpsums"), xpsums = ordersubCount.GetValue("xpsums"), yssums = ordersubCount.GetValue("spsums"), ssje = nowPayMoney, ysje = 0, ztsk = ordersubCount.GetValue("xpsums"),gz_salary = subPaySalaryMoney }, neworder_id);
            //判断是否核销
            da_order.CheckOrderHxSel(db, neworder_id);

            //如果需要打印快递单
            if (by_indent == "1")
            {
                //点击单据后自动生成的物流默认值
                var log = db.QueryItem("\r\nSELECT TOP 1 b.*\r\nFROM dbo.u_order AS a\r\nINNER JOIN dbo.u_logistics AS b ON a.id = b.code\r\nWHERE ISNULL(b.get_name, '') != ''\r\nAND ISNULL(b.get_phone, '') != ''\r\nAND ISNULL(b.get_province, '') != ''\r\nAND ISNULL(b.get_city, '') != ''\r\nAND ISNULL(b.get_region, '') != ''\r\nAND ISNULL(b.get_address, '') != ''\r\nAND a.customer_id = @customer_id\r\nAND a.sure > 0\r\nORDER BY a.sure_date DESC", new { customer_id = obj_order_add.GetString("customer_id") });

                //记录专属导购信息
                var vipEmpInfo = db.QueryItem(@"
SELECT b.name AS emp_name,CASE
    WHEN ISNULL(b.st_emer_phone, '') != '' THEN b.st_emer_phone
    ELSE b.st_phone END AS st_phone 
FROM dbo.u_order AS a
INNER JOIN dbo.b_employe AS b ON a.vip_emp_id = b.id
WHERE a.id = @id",new {id = neworder_id});

                //快递访问
                db.Insert("u_logistics", new
                {
                    id = base.self.NewId,
                    code = main.id,
                    exp_fkfs = log.GetValue("exp_fkfs"),
                    exp_name = log.GetValue("exp_name"),
                    exptype = log.GetValue("exptype"),
                    exp_number = log.GetValue("exp_number"),
                    exp_rough_extra = log.GetValue("exp_rough_extra"),
                    valins_pay = log.GetValue("valins_pay"),
                    collection = log.GetValue("collection"),
                    comment = log.GetValue("comment"),
                    set_company = log.GetValue("set_company"),
                    set_province = log.GetValue("set_province"),
                    set_address = log.GetValue("set_address"),
                    get_company = log.GetValue("get_company"),
                    get_name = log.GetValue("get_name"),
                    get_province = log.GetValue("get_province"),
                    get_city = log.GetValue("get_city"),
                    get_region = log.GetValue("get_region"),
                    get_district = log.GetValue("get_district"),
                    get_phone = log.GetValue("get_phone"),
                    get_address = log.GetValue("get_address"),
                    vip_emp_name = vipEmpInfo.GetString("emp_name"),
                    vip_emp_mobile = vipEmpInfo.GetString("st_phone"),
                    times = base.self.GetDate,
                    userid = base.self.UserName
                });
                
            }

            //关联批发开单的时候会连同同步父单
            db.Execute($@"INSERT INTO dbo.u_order_move(id,order_id,move_id)
SELECT dbo.func_newid() AS id,@newid,a.id
FROM {tableName} AS a
WHERE a.order_id = @order_id AND ck = 1",new { newid = neworder_id, order_id = obj_order_add.GetString("order_id") });
            
        }

        /// <summary>
        /// 更新开单数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj_order_add"></param>
        /// <param name="tableName"></param>
        /// <param name="edit_order_id"></param>
        void EditOrderData(DbBase db, DbObject obj_order_add, string tableName, string edit_order_id)
        {
            // The edited order keeps its id, and every step below works on it in place.
            var neworder_id = edit_order_id;

            
            var da_order = new DAOrder();

            // CheckOrderSub runs on the existing order before its header or lines change.
            da_order.CheckOrderSub(db, neworder_id);

            var cus = da_order.GetCustomerInfo(db, obj_order_add.GetString("customer_id"));
            // The same P1001309 check as in InsertOrderData, made before any update.
            if (self.SystemParams.GetBoolean("P1001309"))
            {
                if (!String.IsNullOrWhiteSpace(obj_order_add.GetString("customer_id")))
                {
                    var employe_objs = db.QueryItem("SELECT b.id AS employe_id\r\nFROM dbo.h_customer AS a \r\nINNER JOIN dbo.b_employe AS b ON a.employe_id = b.id \r\nWHERE a.id = @customer_id", new { customer_id = obj_order_add.GetString("customer_id") });
                    if (employe_objs.GetString("employe_id") != base.self.UserInfo.GetString("id"))
                    {
                        throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                    }
                }
            }
            // The header goes back to states 0 and sure 0, customer and employee are refreshed,
            // and pos_user and pos_date record the editor.
            da_order.UpdateOrder(db, new { states = 0, sure = 0, customer_id = obj_order_add.GetString("customer_id"), employe_id = obj_order_add.GetString("employe_id"), vip_emp_id = cus.GetString("vipuser_id"), sell_date = obj_order_add.GetString("set_date"), comment = obj_order_add.GetString("comment"),
                pos_user = base.self.UserInfo.GetString("username"),
                pos_date = base.self.GetDate
            }, new { id = neworder_id });
            //判断是否有商品传过来---即是否有明细，这样做是因为下单的时候可以不用选择商品就先下单保存
            var subs = JsonHelper.JsonToDbArray(obj_order_add.GetString("arr_sub"));
            

            //清空订单子表---改当前数量为0
            //不删除后续处理，而是改数量，编辑和追加不一样，这里只能修改数量为0，后面处理数量就行
            da_order.DeleteWholeSaleOrderSub(db, neworder_id);
            // The lines were cleared just above by DeleteWholeSaleOrderSub, and all lines in
            // arr_sub are written back, so the order ends up with the merged quantities.
            if (subs.Count() != 0)
            {
                var details = new DbArray();
                //明细写入临时表
                if (!subs[0].ContainsKey("comment"))
                {
                    subs[0].Add("comment", "");
                }
                // Unlike InsertOrderData, no discount default is added here.
                if (!subs[0].ContainsKey("j_cost"))
                {
                    subs[0].Add("j_cost", 0);
                }
                //拼接SQL插入临时表
                StringBuilder insertsql = new StringBuilder();
                var showorder = 0;
                foreach (var sub in subs)
                {
                    //单子重建，这个字段尽量保障顺序不乱即可
                    showorder++;
                    sub.Set("showorder", showorder);
                    //允许退货
                    //测试退回【负数】
                    var nums = sub.GetInt32("nums");
                    // back marks only negative quantities; zero and positive quantities get back =
                    // 0.
                    if (nums < 0)
                    {
                        sub.Set("back", 1);//退货不扣货品
                    }
                    else
                    {
                        sub.Set("back", 0);
                    }
                    //修正值类型
                    sub.Set("discount", sub.GetDecimal("discount"));
                    sub.Set("s_price", sub.GetDecimal("s_price"));
                    // A zero quantity gets its own branch, but the result is the same: Range(1, 0)
                    // yields no rows, so a line with quantity 0 is removed from the rebuilt order.
                    if (nums > 0)
                    {
                        sub.Set("nums", 1);//销售数量
                    }
                    else if (nums == 0)
                    {
                        nums = Math.Abs(nums);
                        sub.Set("nums", 0);//销售数量
                        //修改时一整行为0则直接删除
                    }
                    else
                    {
                        nums = Math.Abs(nums);
                        sub.Set("nums", -1);//销售数量
                    }
                    //以前每调用一次InsetOrderSubToTemp
                    //就插入一行，但重新提交，是按照SQL语句插入临时表
                    //现在改用批量导入表格，这样快得多
                    //如此做，不用循环SQL
                    var arr_sub = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(Enumerable.Range(1, nums).Select(x => sub).ToArray()));
                    // Every piece becomes one row. A merged line of 5 pieces therefore contributes
                    // 5 rows of nums 1 to the bulk copy.
                    details.AddRange(arr_sub);
                }
                //批量插入-开始
                var bulkCopy = new BulkCopyHelper();
                var table = JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(details));
                var tmp_data = bulkCopy.GetTMPtable(table, self);
                // InsertOrderSubToTemp receives the same arguments as in InsertOrderData, but with
                // the existing order id.
                da_order.InsertOrderSubToTemp(db, tmp_data, neworder_id, self.UserInfo.GetString("username"), self.GetDate, obj_order_add.GetString("employe_id"));
                //批量插入-结束
            }
            //删掉之前录入的付款方式
            da_order.DeleteOrderSkfs(db, neworder_id);

            //小于等于0的测试：退货单可以有退款和没退款
            //退货输入数量，不输入退款
            //测试可以有的退货不退款之后，根据退的数量来插入付款方式，没退款的不插
            //否则可以正常增加付款方式
            //录入付款方式数量
            var totalPayMoney = 0.0m;
            // The old payments were deleted just above, and the payment loop that follows matches
            // the one in InsertOrderData.
            var nowPayMoney = 0.0m;
            var subPaySalaryMoney = 0.0m;
            var arr_skfs = JsonHelper.JsonToDbArray(obj_order_add.GetString("arr_skfs"));
            foreach (var skfs in arr_skfs)
            {
                if(skfs.GetString("sums") == "")
                {
                    continue;
                }
                if (skfs.GetString("skfsname") == "现金")
                {
                    nowPayMoney = skfs.GetDecimal("sums");
                }
                if (skfs.GetDecimal("sums") != 0.0M)
                {
                    totalPayMoney += skfs.GetDecimal("sums");//总付款金额
                    var skfsrow = da_order.GetSkfsInfoById(db, skfs.GetString("id"));
                    //退货的时候什么也不传过来，就不需要插入付款方式
                    da_order.addOrderSkfs(db, new { id = self.NewId, order_id = neworder_id, skfs_id = skfs.GetString("id"), sums = skfs.GetString("sums"), comment = "微信小程序收银", sell_date = self.GetDate, employe = self.UserInfo.GetString("username"), byfcalc = skfsrow.GetBoolean("byfcalc"), sub_id = skfs.GetString("skfsname") == "汇款" ? skfs.GetString("sub_id") : null });
                    if (da_order.CheckOrderSkfsByFcalc(db, skfs.GetString("id")))
                    {
                        subPaySalaryMoney += skfs.GetDecimal("sums");
                    }
                }
            }
            //计算明细合计，用于付款方式核算
            var ordersubCount = da_order.getSubSummany(db, neworder_id);
            var zbmic = da_order.GetSkfsInfoById(db, "9003");
            // The gap to the merged line total is booked under payment 9003 again, because the old
            // payments, including any earlier gap line, were deleted above.
            if (totalPayMoney != ordersubCount.GetDecimal("spsums"))
            {
                //如果外部金额和单据金额不一致则插入找补
                da_order.addOrderSkfs(db, new { id = self.NewId, order_id = neworder_id, skfs_id = zbmic.GetString("id"), sums = ordersubCount.GetDecimal("spsums") - totalPayMoney, comment = "微信小程序收银", sell_date = self.GetDate, employe = self.UserInfo.GetString("username"), byfcalc = zbmic.GetBoolean("byfcalc") });
            }
            // The recalculation, employee allocation and editSums follow the same order as in
            // InsertOrderData.
            da_order.CalcSumsByID(db, neworder_id);
            if (self.SystemParams.GetBoolean("P1009005"))
            {
                da_order.AddOrderEmpByFalc(db, neworder_id, obj_order_add.GetString("employe_id"));
            }
            else
            {
                da_order.AddOrderEmpBySpsums(db, neworder_id, obj_order_add.GetString("employe_id"));
            }

            // The totals come from ordersubCount, which was read after the new lines were inserted
            // and before CalcSumsByID ran.
            da_order.editSums(db, new { znums = ordersubCount.GetValue("znums"), spsums = ordersubCount.GetValue("spsums"), jcsums = ordersubCount.GetValue("jcsums"), jpsums = ordersubCount.GetValue("jpsums"), xpsums = ordersubCount.GetValue("xpsums"), yssums = ordersubCount.GetValue("spsums"), ssje = nowPayMoney, ysje = 0, ztsk = ordersubCount.GetValue("xpsums"),gz_salary = subPaySalaryMoney }, neworder_id);


          
            //判断是否核销
            da_order.CheckOrderHxSel(db, neworder_id);

            //关联批发开单的时候会连同同步父单
            db.Execute($@"INSERT INTO dbo.u_order_move(id,order_id,move_id)
SELECT dbo.func_newid() AS id,@newid,a.id
FROM {tableName} AS a
WHERE a.order_id = @order_id AND ck = 1", new { newid = neworder_id, order_id = obj_order_add.GetString("order_id") });
        }
        #endregion

        /// <summary>
        /// Column descriptor returned by the incoming and outgoing field endpoints; Group holds 合计,
        /// count, sum or an empty string.
        /// </summary>
        public class FieldsEntity
        {
            public string Name { get; set; }

            public int Width { get; set; }

            public string Field { get; set; }

            public bool Fixed { get; set; }

            public string Group { get; set; }
        }
    }
    
}

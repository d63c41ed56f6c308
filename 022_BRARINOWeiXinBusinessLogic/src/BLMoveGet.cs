/*
 * Serves the cashier's transfer shipping-and-receiving screens over WeChat. It returns fixed
 * column layouts, paged bill lists and detail rows, and a single bill header, and it runs two
 * write actions on a transfer bill. Inputs come from self (request values, system parameters, user
 * info), each public method opens a DbBase in a using block, and most query work is handed to
 * DAMoveGet or DSMove; the read methods return JSON in a CloudDataEntity. GetCashierMoveGetCyForm
 * checks a received bill with unSureCheckform, then builds a difference bill inside a transaction.
 * GetSure confirms receipt and, when a system parameter is on, passes the matching borrow lines to
 * Sale_Gd, which writes a sale request to u_order_get and tags those lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// Business-logic class whose public methods are bound to API names by ApiAttr; self supplies
    /// the request values, user info, system parameters and database access used throughout.
    /// </summary>
    public class BLMoveGet : BaseBusiness
    {
        /// <summary>
        /// Returns a fixed column list for the bill list without reading the database. fromtype
        /// groups the columns: 1 for bill header fields at width 100, 2 for quantity and amount
        /// totals with no width set, and 3 for creator, posting and receiving person/time pairs at
        /// widths 45 and 55. Each fieldid is 10, a two-digit group and a two-digit position, so
        /// 100203 is the third column of group 2.
        /// </summary>
        [ApiAttr("business.weixin.cashier.moveget.fields.get", "发货收货字段列查询")]
        public CloudDataEntity GetCashierMoveGetFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                List<CashierFieldsEntity> list = new List<CashierFieldsEntity>();
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100101", fieldname = "setdepot", fieldlabel = "发货仓库", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100103", fieldname = "bill", fieldlabel = "自编号", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100104", fieldname = "comment", fieldlabel = "备注", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 1, fieldid = "100105", fieldname = "exp_number", fieldlabel = "快递单号", fieldwidth = 100 });
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100201", fieldname = "znums", fieldlabel = "发货数量" });
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100202", fieldname = "d_znums", fieldlabel = "扫描数量" });
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100203", fieldname = "cy_znums", fieldlabel = "差异数量" });
                list.Add(new CashierFieldsEntity() { fromtype = 2, fieldid = "100204", fieldname = "xpsums", fieldlabel = "现价金额" });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100301", fieldname = "cr_name", fieldlabel = "创建人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100302", fieldname = "cr_date", fieldlabel = "创建时间", fieldwidth = 55 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100303", fieldname = "sure_name", fieldlabel = "登账人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100304", fieldname = "sure_date", fieldlabel = "登账时间", fieldwidth = 55 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100305", fieldname = "getsure_name", fieldlabel = "收货人", fieldwidth = 45 });
                list.Add(new CashierFieldsEntity() { fromtype = 3, fieldid = "100306", fieldname = "getsure_date", fieldlabel = "收货时间", fieldwidth = 55 });
                // Serialized as a JSON array in the order the columns were added.
                entity.Data = JsonHelper.ModelToJson<List<CashierFieldsEntity>>(list);
            }
            return entity;
        }
        /// <summary>
        /// Returns one page of transfer bills for the current depot. The depot id must be present.
        /// The page size comes from system parameter P1001302, with 20 used when it reads as zero.
        /// The page index is taken from the request as given.
        /// </summary>
        [ApiAttr("business.weixin.cashier.moveget.item.get", "查询发货收货数据")]
        public CloudDataEntity GetCashierMoveGetData()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                string depotId = self.Depot_Id;
                self.CheckStringParams("店铺编号", depotId, true, 301);
                var DA = new DAMoveGet();
                DbPageTable pageTable = new DbPageTable();
                var GetParams = self.SystemParams;
                int pageSize = GetParams.GetInt32("P1001302");
                if (pageSize == 0)
                    pageSize = 20;
                int pageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;
                var Login = new BLPubWeixin();

                // ReturnExactParams is applied to self.Params before UserId is overwritten below,
                // so the id chosen in the branch is what DAMoveGet receives.
                Login.ReturnExactParams(self.Params);
                // 是否显示店铺员工单据
                var   IsShowStaffBill = self.Get("byemp").ToBool();
                // With byemp true the list is keyed on the employeid from the user info, otherwise
                // on userid_auto. Either way the value goes into self.Params.UserId, which is
                // passed to DAMoveGet.GetCashierMoveGetData.
                if (IsShowStaffBill)
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                }
                else
                {
                    self.Params.UserId = self.Params.UserInfo.GetString("userid_auto");
                }
                pageTable = DA.GetCashierMoveGetData(dbBase, pageTable, GetParams, self.Params);
                entity.Data = pageTable.ToJson();
                // RecordCount is sent back as a page count, not a row count, using ceiling
                // division. For example, 45 rows at page size 20 give (45 + 19) / 20 = 3, and 0
                // rows give 0.
                entity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }
            return entity;
        }
        /// <summary>
        /// Returns the detail grid columns for the layout named by the filter_group request value.
        /// The three layouts give progressively finer rows: style only; style plus colour; and
        /// style, colour and size. All three end with the same quantity, scanned, difference, price
        /// and amount columns.
        /// </summary>
        [ApiAttr("business.weixin.cashier.moveget.fields.sub.get", "获取发货收货明细表格字段")]
        public CloudDataEntity GetCashierMoveGetSubFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                List<CashierSubFieldsEntity> list = new List<CashierSubFieldsEntity>();
                // The three compared values differ, so at most one of the blocks below adds
                // columns.
                if (self.Params.Get("filter_group").Value == "款式")
                {
                    // Only in the style-only layout are the style code and name clickable; in the
                    // finer layouts just the image stays clickable.
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = true, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "数量", Width = 65, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });
                }
                if (self.Params.Get("filter_group").Value == "款色")
                {
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "数量", Width = 65, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });


                }
                if (self.Params.Get("filter_group").Value == "款号")
                {
                    list.Add(new CashierSubFieldsEntity() { Name = "图片", Width = 60, Field = "image_url", Click = true, Fixed = true, Type = "image" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式编号", Width = 130, Field = "styleid", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "款式名称", Width = 130, Field = "style_name", Click = false, Sort = true, Fixed = true, Level = "款式", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色编号", Width = 77, Field = "colorid", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "颜色名称", Width = 77, Field = "color_name", Click = false, Sort = true, Fixed = true, Level = "颜色", Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "尺码", Width = 60, Field = "sizeid", Click = false, Sort = true, Fixed = true, Align = "left" });
                    list.Add(new CashierSubFieldsEntity() { Name = "数量", Width = 65, Field = "nums", Click = false, Sort = true, Sort_Name = "nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "扫描数", Width = 65, Field = "d_nums", Click = false, Sort = true, Sort_Name = "d_nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "差异数", Width = 65, Field = "cy_nums", Click = false, Sort = true, Sort_Name = "cy_nums,xpsums" });
                    list.Add(new CashierSubFieldsEntity() { Name = "现价", Width = 90, Field = "x_price", Click = false, Sort = true, Sort_Name = "x_price" });
                    list.Add(new CashierSubFieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Click = false, Sort = true, Sort_Name = "xpsums" });

                }
                // A filter_group that is missing or matches none of the three values leaves the
                // list empty, and that case is reported through ShowRaiseMessage before
                // serializing.
                if (list.Count <= 0)
                    self.ShowRaiseMessage("未配置汇总表格数据列！");
                entity.Data = JsonHelper.ModelToJson<List<CashierSubFieldsEntity>>(list);
            }
            return entity;
        }
        /// <summary>
        /// Returns one page of detail lines for the bill in the id request value. It uses the same
        /// page-size rule as the bill list and turns stored image names into full URLs.
        /// </summary>
        [ApiAttr("business.weixin.cashier.moveget.data.sub.get", "获取发货收货明细表格数据")]
        public CloudDataEntity GetCashierMoveGetSubInfo()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAMoveGet DA = new DAMoveGet();
                DbPageTable pageTable = new DbPageTable();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                var GetParams = self.SystemParams;
                int pageSize = GetParams.GetInt32("P1001302");
                if (pageSize == 0)
                    pageSize = 20;
                int pageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageIndex = pageIndex;
                pageTable.PageSize = pageSize;
                pageTable = DA.GetCashierMoveGetSubInfo(dbBase, pageTable, self.Params);
                DbArray dba = pageTable.Data;
                foreach (DbObject o in dba.ToList<DbObject>())
                {
                    // Rows with an empty or null image_url are left alone. Others get the
                    // UpdateUrl setting plus /UploadFiles/styleimage/ in front, so a stored a.jpg
                    // becomes the configured base followed by /UploadFiles/styleimage/a.jpg.
                    if (o.GetString("image_url") != "" && o.GetString("image_url") != null)
                    {
                        String ur = ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + o.GetString("image_url");
                        o.Set("image_url", ur);
                    }
                }
                entity.Data = pageTable.ToJson();
                // Same ceiling division as the bill list: RecordCount carries the number of pages.
                entity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;
            }
            return entity;
        }
        /// <summary>
        /// Returns the header of one transfer bill as a single JSON object, with totals computed
        /// from its detail lines.
        /// </summary>
        [ApiAttr("business.weixin.cashier.moveget.byid.get", "按单查询发货收货主单数据")]
        public CloudDataEntity GetCashierMoveGetById()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                string MoveId = self.Get("id").Value;
                self.CheckStringParams("单据编号", MoveId, true, 301);
                // Grouping by a.id collapses the joined detail rows into one row, which is why
                // header columns are wrapped in MAX and quantities in SUM. For lines of 3 at
                // x_price 10 and 2 at x_price 15, znums is 5 and xpsums is 3*10 + 2*15 = 60. The
                // detail and logistics joins are LEFT, so a bill with no lines still returns, with
                // null sums. The depot joins are INNER, so a missing sending or receiving depot
                // row yields no result. states is 0 until get_sure is nonzero, then 1.
                entity.Data = JsonHelper.ModelToJson<DbObject>(dbBase.QueryItem(@"
SELECT CAST(a.id AS VARCHAR(100)) AS id,
       MAX(CASE WHEN a.get_sure = 0 THEN 0 ELSE 1 END) AS states,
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
       MAX(c.depotid) AS setdepotid,
       MAX(c.s_name) AS setdepot_name,
       MAX(d.depotid) AS depotid,
       MAX(d.s_name) AS depot_name,
       MAX('【' + c.depotid + '】' + c.s_name) AS setdepot,
       MAX('【' + d.depotid + '】' + d.s_name) AS getdepot,
       MAX(a.comment) AS comment,
       SUM(b.nums) AS znums,
       SUM(b.x_price * b.nums) AS xpsums,
       SUM(b.s_price * b.nums) AS spsums,
       MAX(e.exp_number) AS exp_number
FROM dbo.u_move AS a
LEFT JOIN dbo.u_movesub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
LEFT JOIN dbo.u_logistics AS e ON a.id = e.code
WHERE a.id = @id
GROUP BY a.id"
                , new { id = MoveId }));
            }
            return entity;
        }
        /// <summary>
        /// Validates the shipping bill id before any connection is opened, then leaves all work to
        /// DAMoveGet.ReadMoveGetToget; nothing is returned.
        /// </summary>
        [ApiAttr("business.weixin.cashier.read.moveget.tmtake.get", "读取发货明细到扫描数量")]
        public void ReadSellToGet()
        {
            string MoveId = self.Get("id").Value;
            self.CheckStringParams("发货单号", MoveId, true, 301);
            using (DbBase dbBase = self.GetDbBase())
            {
                var DA = new DAMoveGet();
                DA.ReadMoveGetToget(dbBase, MoveId);
            }
        }
        /// <summary>
        /// Builds a receiving-difference transfer bill from a received transfer bill. The checks
        /// run in a fixed order: the bill must exist, be confirmed and received (unSureCheckform),
        /// and have no difference bill yet. Only then is temporary scan data prepared and tested
        /// for differences.
        /// </summary>
        [ApiAttr("business.weixin.cashier.moveget.cynums.add", "按收货数量生成调拨发货差异单")]
        public CloudDataEntity GetCashierMoveGetCyForm()
        {
            var entity = new CloudDataEntity();
            string MoveId = self.Get("id").Value;
            self.CheckStringParams("单据编号", MoveId, true, 301);
            using (DbBase dbBase = self.GetDbBase())
            {
                var DA = new DAMoveGet();
                // The source header loaded here supplies code, depots, merchants, getsure_date and
                // getbox_id to every later step.
                DbObject MoveObj = DA.GetSellBill(dbBase, MoveId);
                this.unSureCheckform(MoveObj);
                if (DA.ExistsMoveCy(dbBase, MoveId))
                    throw new ResultException("已生成差异处理单据，不允许此操作！");
                // For menu 1022007 only, the bill's getbox_id must have box records. Those box
                // lines are copied into the temporary scan table before the difference data is
                // built from it.
                if (self.MenuId == 1022007)
                {
                    //此处增加装箱明细的判断
                    string boxMoveID = MoveObj.GetString("getbox_id");//获取发货单的箱码主表ID
                    if (!DA.CheckMoveBox(dbBase, boxMoveID))
                        self.ShowRaiseMessage("没有录入装箱单，不允许此操作！");
                    //将箱码明细复制到临时扫描表中
                    DA.InsertTmBoxToTmTake(dbBase, MoveId, boxMoveID);
                }
                // InsertcyTemptable returns the code of the temporary difference data, and that
                // same code feeds ExistsCy and both detail inserts below. These writes, like the
                // box copy, happen before BeginTransaction.
                string tmtakeCode = DA.InsertcyTemptable(dbBase, MoveId);
                if (!DA.ExistsCy(dbBase, tmtakeCode))
                    throw new ResultException("不存在差异明细，不用生成差异单据！");
                var FB = new DASystemFormBill();
                string billCode = self.NewId;
                string userId = self.UserInfo.GetString("userid_auto");
                string userName = self.UserInfo.GetString("username");
                // The bill number is drawn before the transaction starts. self.NewId becomes the
                // record id, and billId fills both bill and code.
                string billId = FB.GetID(dbBase
                                    , EnumFormType.S4_7_CY_BILL//修改成调拨发收差异单
                                    , userId
                                    , billCode
                                );
                dbBase.BeginTransaction();
                // The difference bill mirrors the source with its sides swapped: its sending depot
                // and merchant are the source's receiving ones, and its receiving depot and
                // merchant are the source's sending ones. cz_id and cz_code point back to the
                // source bill, and chk_date copies the source's getsure_date.
                var form = new
                {
                    id = billCode
                    ,
                    states = 0
                    ,
                    bill = billId
                    ,
                    code = billId
                    ,
                    comment = "发收差异"
                    ,
                    selltype = -1
                    ,
                    cz_id = MoveId
                    ,
                    cz_code = MoveObj.GetString("code")
                    ,
                    setmerchant_id = MoveObj.GetString("merchant_id")
                    ,
                    setdepot_id = MoveObj.GetString("depot_id")
                    ,
                    depot_id = MoveObj.GetString("setdepot_id")
                    ,
                    merchant_id = MoveObj.GetString("setmerchant_id")
                    ,
                    set_date = self.GetDate
                    ,
                    chk_date = MoveObj.GetValue("getsure_date")
                    ,
                    sure_date = self.GetDate
                    ,
                    memo = "调拨发货单[" + MoveObj.GetString("code") + "]收货差异处理"
                    ,
                    sure = 0
                    ,
                    states_chk = 0
                    ,
                    states_outstock = 0
                    ,
                    states_instock = 0
                    ,
                    notes = 0
                    ,
                    crdate = self.GetDate
                    ,
                    cr_id = userId
                    ,
                    cr_name = userName
                };
                self.TableInsert(dbBase, "u_move", form);
                // Both detail inserts read the temporary data under tmtakeCode and attach it to
                // the new header. UpdateMoveGetCySummanry runs after them, so the lines it works
                // from are already written.
                DA.InsertMoveGetCyStyle(dbBase, tmtakeCode, form.id);
                DA.InsertMoveGetCySub(dbBase, tmtakeCode, form.id);
                DA.UpdateMoveGetCySummanry(dbBase, form.id);
                // The caller receives the generated bill number, not the record id.
                entity.Data = form.code;
                dbBase.Commit();
            }
            return entity;
        }

        /// <summary>
        /// Confirms receipt of a transfer bill. The user id and name are put on self.Params before
        /// DSMove is built from them. DSMove.GetSure then runs inside its own transaction, with the
        /// current date and an empty string.
        /// </summary>
        [ApiAttr("business.weixin.moveget.edit", "店铺调拨收货确认")]
        public void GetSure()
        {
            string moveID = self.Get("id").Value;
            self.CheckStringParams("收货单号", moveID, true, 301);
            using (DbBase dbBase = self.GetDbBase())
            {
                // Reads the userid key, whereas the difference bill records userid_auto as its
                // creator.
                string userId = self.UserInfo.GetString("userid");
                string userName = self.UserInfo.GetString("username");
                self.Params.UserId = userId;
                self.Params.UserName = userName;
                var DS = new DSMove(self.Params);

                dbBase.BeginTransaction();
                DS.GetSure(dbBase, moveID, self.GetDate, "");
                dbBase.Commit();

                // Runs after the receipt commit, so any failure below cannot undo the receipt; errors
                // from the sales order step are passed on to the caller.
                if (self.SystemParams.GetBoolean("P1009071"))//设置的是否生成配送单或借货的还货信息
                {
                    // Follows a chain of records to find what belongs to this bill. It starts from
                    // the online order whose code equals the bill's cz_id, goes to that order's
                    // outstock record, and ends at the borrow record the outstock order was made
                    // for. It returns the borrow code and the online order id.
                    var obj = dbBase.QueryItem(@"
select a.code as borrow_code,c.id as online_id
FROM dbo.u_borrow AS a
INNER JOIN dbo.u_orderoutstock AS b ON a.id = b.order_id
INNER JOIN dbo.u_order_online AS c ON c.outstockorder_id = b.id
WHERE c.code = (SELECT TOP 1 t1.cz_id FROM dbo.u_move AS t1 where t1.id = @id)", new { id = moveID });
                    try
                    {
                        // A zero Count means the chain was not found, and the sale step is
                        // skipped.
                        if (obj.Count != 0)//通过上面的语句判断是否生成了配送单
                        {

                            // Getborrow_return supplies the borrow lines to sell. UpdateTmid is
                            // called with the same bill and online order ids before those lines
                            // are used.
                            DataTable dt = DS.Getborrow_return(dbBase, moveID, obj.GetString("online_id"));
                            DS.UpdateTmid(dbBase, moveID, obj.GetString("online_id"));
                            string id = "";
                            if (dt.Rows.Count != 0)
                            {
                                // Joins the row ids into a comma list for an SQL IN clause: ids x
                                // and y give "x,y," and the trailing comma is cut off. The first
                                // row's code and depot_id are used as the borrow id and depot for
                                // the whole sale.
                                foreach (DataRow row in dt.Rows)
                                {
                                    id = id + row["id"].ToString() + ",";
                                }
                                if (id.Substring(0, id.Length - 1) != "")
                                {
                                    Sale_Gd(id.Substring(0, id.Length - 1), dt.Rows[0]["code"].ToString(), dt.Rows[0]["depot_id"].ToString(), moveID, obj.GetString("borrow_code"));
                                }
                            }
                        }

                    }
                    catch
                    {
                        throw;
                    }

                }


            }
        }
        /// <summary>
        /// Writes one sale request for a set of borrow lines. As called from GetSure, borrow_code
        /// carries the comma list of u_borrowsub ids, borrow_id the u_borrow id, and code_comment
        /// the borrow code, which ends up in summary.comment.
        /// </summary>
        public void Sale_Gd(string borrow_code,string borrow_id,string depot_id,string bill_id,string code_comment)//借货明细ID，borrow_code
        {
            // Opens its own DbBase, separate from the one GetSure holds, so the insert and update
            // below run on this new connection.
            using (DbBase dbBase = self.GetDbBase())
            {
                System.Random ra = new Random();
                // The sale code is PS, then the current year, month and day, then nine digits each
                // drawn by Random.Next(0, 9), 19 characters in all.
                string day = "PS" + System.DateTime.Now.ToString("yyyy") + System.DateTime.Now.ToString("MM") + (System.DateTime.Now.ToString("dd"));
                for (int i = 0; i < 9; i++)
                {
                    int n = ra.Next(0, 9);
                    day += n.ToString();
                }
                string id =borrow_id;
                string code =borrow_code;
                string gdId = self.NewId;
                string billID = self.NewId;
                // Totals nums and s_price over the chosen lines; QueryItem takes a single row of
                // the grouped result.
                var query = dbBase.QueryItem(@"select sum(nums)znums,sum(s_price)zsums from u_borrowsub  where id in (" + code + ") group by code");
                // Finds the customer by matching the logistics receiver phone to a VIP mobile
                // number. The joins are LEFT, so a borrow record with no match still returns, with
                // null VIP columns.
                var query_vip_code = dbBase.QueryItem(@"select c.id as vipuser_id, c.vipcode,c.viptype_id,a.code ,b.s_name depot_name from u_borrow a 
left join b_depot b on a.depot_id = b.id
left join u_logistics d on a.id = d.code
left join vip_user c on d.get_phone = c.mobtel where a.id=@id", new { id = id });

                // Returns one row per chosen line whose borrow record is at the given depot, each
                // with a fresh id from dbo.func_id(). Stock on hand comes from b_stock at that
                // depot. The many price and sum columns all come from the line's s_price or
                // discount.
                var styleArray = dbBase.Query(@"select dbo.func_id() as id , a.clothing_id,nums,b.styleid,a.s_price as spsums,a.x_price,a.s_price,
c.k_num as kc_nums,d.s_name,a.j_cost,a.s_price as t_sums,a.discount as t_dis,a.s_price as fcalcprice,
a.s_price as fcalcsums,sizeid,clothingid,a.discount as  sc_discount,a.s_price as acc_price,
0 as states,e.colorname,a.s_price as sc_sums,a.s_price as t_price,e.colorid,d.j_price,d.image_url,
color_id,a.s_price as acc_sums,a.discount,style_id,a.s_price as xpsums,a.s_price as sc_price
from u_borrowsub a left join b_clothing b on a.clothing_id=b.id
left join u_borrow f on a.code=f.id
left join b_stock c on a.clothing_id=c.clothing_id and f.depot_id=c.depot_id
left join b_style d on b.style_id=d.id
left join b_color e on b.color_id=e.id
where a.id in (" + code + ") and f.depot_id=@depot_id", new { depot_id = depot_id });

                // Only lines with a non-empty tmid are listed for TmTake.
                var tmArray = dbBase.Query(@"select dbo.func_id() as id,tmid,a.clothing_id,b.clothingid,a.nums from u_borrowsub a
left join b_clothing b on a.clothing_id=b.id  where a.id in (" + code + ") and isnull(tmid,'')!='' ");
                // Header values for the sale. states, selltype, daytype and isputvip are
                // constants, and day holds billID, the same value later written to
                // u_borrowsub.order_id.
                var summary = new
                {
                    znums = query.GetDecimal("znums"),
                    states = 0,
                    zsums = query.GetDecimal("zsums"),
                    sell_date = System.DateTime.Now.GetDateTimeFormats('s')[0].ToString(),
                    exp_style = "借货销售",
                    selltype = -1,
                    daytype = "早班",
                    day = billID,
                    depot_name = query_vip_code.GetString("depot_name"),
                    isputvip = 0,
                    depot_id = depot_id,
                    vipuser_id=query_vip_code.GetString("vipuser_id"),
                    viptype_id = query_vip_code.GetString("viptype_id"),
                    vipcode= query_vip_code.GetString("vipcode"),
                    comment=code_comment
                };
                // summary, Style and TmTake are serialized on their own first, so json_data holds
                // them as JSON text inside the outer object. Timestamps here use the sortable 's'
                // format, yyyy-MM-ddTHH:mm:ss.
                var form = new
                {
                    id = gdId,
                    code = day,
                    bill_date = System.DateTime.Now.GetDateTimeFormats('s')[0].ToString(),
                    znums = query.GetDecimal("znums"),
                    zsums = query.GetDecimal("zsums"),
                    set_date = System.DateTime.Now.GetDateTimeFormats('s')[0].ToString(),
                    cr_name = self.UserName,
                    summary = Cloud.Public.JsonHelper.ModelToJson(summary),
                    Style = Cloud.Public.JsonHelper.ModelToJson(styleArray),
                    TmTake = Cloud.Public.JsonHelper.ModelToJson(tmArray),
                    borrow_code = query_vip_code.GetString("code")
                };
                // cr_date here is DateTime.Now.ToString(), so it follows the current culture
                // rather than the 's' format used inside json_data.
                dbBase.Execute(@"insert into u_order_get(id,depot_id,cr_date,cr_name,json_data) values(@id,@depot_id,@cr_date,@cr_name,@json_data)", new { id = gdId, depot_id = depot_id, cr_date = System.DateTime.Now.ToString(), cr_name = self.UserName, json_data = Cloud.Public.JsonHelper.ModelToJson(form) });
                // Tags the sold lines with billID as order_id and with gdId, the u_order_get id
                // just inserted, as order_code.
                dbBase.Execute(@"update u_borrowsub set order_id='" + billID + "',order_code='" + gdId + "' where id in (" + code + ")");
            }
        }
        /// <summary>
        /// Precondition for building a difference bill: the bill must exist, be confirmed (sure)
        /// and be received (get_sure). The null check comes first so the field reads never run on
        /// null.
        /// </summary>
        private void unSureCheckform(DbObject obj)
        {
            if (obj == null)
                throw new ResultException("发货单不存在，不允许此操作！");
            if (obj.GetInt32("sure") == 0)
                throw new ResultException("发货未确认，不允许此操作！");
            if (obj.GetInt32("get_sure") == 0)
                throw new ResultException("单据未收货，不允许此操作！");
        }
        /// <summary>
        /// Reverse receipt rule: the bill must exist and be posted (sure), and a getchk_sure above
        /// 0 is rejected. The null check again comes first.
        /// </summary>
        private void SureCheckform(DbObject obj)
        {
            if (obj == null)
                throw new ResultException("发货单不存在，不允许此操作！");
            if (obj.GetInt32("sure") == 0)
                throw new ResultException("发货未登账，不允许此操作！");
            if (obj.GetInt32("getchk_sure") > 0)
                throw new ResultException("发货单已收货，不允许此操作");
        }
    }
}

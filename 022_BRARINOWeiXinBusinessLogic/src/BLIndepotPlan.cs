/*
 * Serves the wholesale arrival notice (批发到货通知单) endpoints: grid column definitions, paged lists
 * with totals, detail lookup, create, edit, delete, review and posting state changes, and
 * generating a notice from a referenced production order. Every method reads its request values
 * through self.Get, opens a DbBase from self.GetDbBase in a using block and hands back a
 * CloudDataEntity whose Data holds JSON. The write methods call BeginTransaction, run their checks
 * and writes, and call Commit only as the last step, so an exception thrown on the way never
 * reaches Commit. Review and posting state lives in the chk_sure and sure columns of
 * u_indepotplan, which the state method reads and rewrites.
 */
using BRARINO.WeiXin.DataAccess;
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Public.BusinessLogic;
using Cloud.Domain.BusinessLogic;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 批发到货通知单
    /// </summary>
    [ApiAttr("批发-到货通知")]
    public class BLIndepotPlan : BaseBusiness
    {
        #region 页面查询
        /// <summary>
        /// 页面查询到货通知单字段
        /// </summary>
        [ApiAttr("business.weixin.indepotplan.fields.get", "到货通知单字段列查询")]
        public CloudDataEntity GetWholeSaleIndepotPlanFields()
        {
            // Builds a fixed column list for the notice grid; nothing here depends on the request.
            CloudDataEntity entity = new CloudDataEntity();
            // The DbBase is opened and disposed by the using block even though no query runs
            // inside it.
            using (self.GetDbBase())
            {
                // Columns appear in the order they are added; the first five are Fixed and the
                // rest are not.
                List<FieldsEntity> dataPackage = new List<FieldsEntity>();
                dataPackage.Add(new FieldsEntity { Name = "序号", Width = 50, Field = "xuhao", Fixed = true, Group = "合计" });
                dataPackage.Add(new FieldsEntity { Name = "状态", Width = 60, Field = "states", Fixed = true, Group = "count" });
                dataPackage.Add(new FieldsEntity { Name = "单号", Width = 170, Field = "code", Fixed = true, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "通知日期", Width = 90, Field = "set_date", Fixed = true, Group = "count" });
                dataPackage.Add(new FieldsEntity { Name = "单据类型", Width = 90, Field = "selltype", Fixed = true, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "供应商", Width = 110, Field = "supplier_name", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "通知仓店", Width = 110, Field = "depot_name", Fixed = false, Group = "" });
                // Only the three quantity columns carry Group "sum" with NullZero set.
                dataPackage.Add(new FieldsEntity { Name = "通知数量", Width = 80, Field = "znums", Fixed = false, Group = "sum", NullZero = true });
                dataPackage.Add(new FieldsEntity { Name = "入库数量", Width = 80, Field = "indepot_znums", Fixed = false, Group = "sum", NullZero = true });
                dataPackage.Add(new FieldsEntity { Name = "入库差异", Width = 80, Field = "rkcy_znums", Fixed = false, Group = "sum", NullZero = true });
                dataPackage.Add(new FieldsEntity { Name = "创建人", Width = 70, Field = "cr_name", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "创建时间", Width = 110, Field = "cr_date", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "备注", Width = 130, Field = "comment", Fixed = false, Group = "" });
                entity.Data = dataPackage.ModelToJson();
            }
            return entity;
        }

        /// <summary>
        /// 批发到货通知单页码查询
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indepotplan.page.get", "到货通知单数据查询")]
        public CloudDataEntity GetWholeSaleIndepotPlan()
        {
            // Returns one page of notices plus a totals object, and puts the page count, not the
            // row count, in RecordCount.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string depot_Id = self.Depot_Id;
                // The depot id is required and is rejected with code 301 when missing.
                self.CheckStringParams("店铺编号", depot_Id, true, 301);
                // The same temp table name is passed first to the page query and then to the
                // summary query, so the two calls stay paired on one db and in this order.
                string tempTable = self.GetTempTable;
                DAIndepotPlan pubilcDataAccess = new DAIndepotPlan();
                //1分页数据
                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                // The local pageSize must equal PageSize, because the page count below divides by
                // the local value.
                int pageSize = 13;
                pageTable.PageSize = 13;
                pageTable = pubilcDataAccess.GetIndepotPlanInfo(db, pageTable, self.Params, tempTable);
                //2合计数据
                DbObject dataPage = new DbObject();
                dataPage.Add("Data", pageTable.ToJson());
                dataPage.Add("Sums", pubilcDataAccess.GetWholeSaleIndepotPlanBySummery(db, tempTable).ModelToJson());
                entity.Data = dataPage.ModelToJson();
                // Ceiling division: 27 rows give (27+12)/13 = 3 pages, 26 rows give 2, and 0 rows
                // give 0.
                entity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;//返回总页数
            }
            return entity;
        }

        /// <summary>
        /// 到货通知单查询
        /// </summary>
        [ApiAttr("business.weixin.wholesale.indepotplan.item.get", "到货通知单查询明细")]
        public CloudDataEntity GetWholeSaleIndepotPlanSub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndepotPlan publicDataAccess = new DAIndepotPlan();
                // The notice id is required, and so is the depot id below.
                string Id = self.Get("id").Value;//到货通知单ID
                self.CheckStringParams("单据编号", Id, true, 301);
                string depot_id = self.Depot_Id;
                self.CheckStringParams("店铺编号", depot_id, true, 301);

                DbObject dataObject = new DbObject();
                // The header lookup is narrowed by both id and depot, while the lines below are
                // fetched by id alone.
                dataObject.Add("Main", publicDataAccess.GetWholeSaleIndepotPlanMainById(db, Id, depot_id).ModelToJson());
                DbArray itemList = publicDataAccess.GetWholeSaleIndepotPlanSubById(db, Id);
                //处理图片显示
                foreach (DbObject item in itemList)
                {
                    // Rows whose image_url is empty or null are left unchanged.
                    if (item.GetString("image_url") != "" && item.GetString("image_url") != null)
                    {
                        // Turns a stored file name into a full link, for example "a.jpg" becomes
                        // the UpdateUrl setting followed by "/UploadFiles/styleimage/a.jpg".
                        item.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url"));

                    }
                }
                dataObject.Add("Sub", itemList.ModelToJson());
                entity.Data = dataObject.ModelToJson();
            }
            return entity;
        }
        #endregion

        #region 业务
        /// <summary>
        /// 生成到货通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepotplan.item.add", "生成到货通知单")]
        public CloudDataEntity AddWholeSaleIndepotPlan()
        {
            // Creates a notice header, its item lines and its per-style lines in one transaction,
            // then refreshes the header totals and returns the new boxid and bill id.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndepotPlan publicDataAccess = new DAIndepotPlan();
                // selltype, comment and set_date are taken as sent, without the required checks
                // applied to supplier and depot.
                string selltype = self.Get("selltype").Value;//销售类型
                string comment = self.Get("comment").Value;
                string set_date = self.Get("set_date").Value;
                string supplier_id = self.Get("supplier_id").Value;
                self.CheckStringParams("供应商编号", supplier_id, true, 301);
                string cr_depot_id = self.Get("depot_id").Value;
                self.CheckStringParams("店铺编号", cr_depot_id, true, 301);
                // The transaction starts only after the required parameters pass, so a missing
                // parameter throws before any write.
                db.BeginTransaction();
                DASystemFormBill billDataAccess = new DASystemFormBill();
                // This id becomes the header key, is handed to the code generator and links every
                // line through bill_id or parent_id.
                string id = self.NewId;
                DbObject depotInfo = publicDataAccess.GetDepotInfo(db, cr_depot_id);
                // merchant_id and depot_id come from the depot record, not the request; close_date
                // copies set_date; totals start at 0 and are filled later by RefreshIndepotplan.
                var model = new
                {
                    id = id,
                    sure = 0,
                    boxid = publicDataAccess.GetMaxBoxid(db).GetValue("boxid"),
                    code = billDataAccess.GetID(db, EnumFormType.批发到货通知单, self.UserId, id),
                    selltype = selltype,
                    znums = 0,
                    merchant_id = depotInfo.GetString("merchant_id"),
                    depot_id = depotInfo.GetString("id"),
                    supplier_id = supplier_id,
                    set_date = set_date,
                    close_date = set_date,
                    cr_date = self.GetDate,
                    comment = comment,
                    clothing_cost = 0,
                    clothing_sell = 0,
                    clothing_price = 0,
                    filldate = self.GetDate,
                    cr_userid = self.UserInfo.GetString("userid_auto"),
                    cr_username = self.UserInfo.GetString("username")
                };
                // The header is written before any lines so the lines and the style readback can
                // refer to model.id.
                publicDataAccess.AddMain(db, model);
                // arr_sub is a JSON array whose rows carry style_id, color_id, size_id, nums,
                // prices, discount and comment.
                DbArray itemList = Cloud.Public.JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
                // Maps each style_id to a generated id, so all rows sharing a style read back one
                // child_id from this map in the next loop.
                DbObject style_idList = new DbObject();
                // The first pass resolves each row's clothing id and fills the style map before
                // any line is inserted.
                foreach (DbObject item in itemList)
                {
                    // The style, color and size triple identifies one clothing record, whose id is
                    // stored on the row for the insert loop.
                    DbObject dataObject = publicDataAccess.GetClothingInfo(db, item.GetString("style_id"), item.GetString("color_id"), item.GetString("size_id"));
                    item.Set("clothing_id", dataObject.GetString("id"));
                    style_idList.Set(item.GetString("style_id"), self.NewId);
                }
                foreach (DbObject item in itemList)
                {
                    // Each line gets a freshly generated parent_id, points to the header through
                    // bill_id and to its style group through child_id; for example, rows of styles
                    // A, A and B give two distinct child_id values.
                    var subModel = new
                    {
                        parent_id = self.NewId,
                        bill_id = model.id,
                        child_id = style_idList.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    // Line values are copied from the request row without conversion.
                    publicDataAccess.AddSub(db, subModel);
                }
                // Reads back per-style rows for the new bill, so it has to run after every AddSub
                // call above.
                DbArray dt = publicDataAccess.GetSubStyle(db, model.id);
                foreach (DbObject item in dt)
                {
                    var subModel2 = new
                    {
                        id = item.GetString("id"),
                        parent_id = model.id,
                        barcode = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    // The style rows are written under the header id through parent_id.
                    publicDataAccess.AddSubStyle(db, subModel2);
                }
                //刷新单据统计字段
                BLRefreshSummary bLRefresh = new BLRefreshSummary();
                // Totals are refreshed after all lines exist and before Commit, inside the same
                // transaction.
                bLRefresh.RefreshIndepotplan(db, model.id);
                DbObject entityJson = new DbObject();
                // The response carries the boxid drawn for the header and the new bill id.
                entityJson.Add("boxid", model.boxid);
                entityJson.Add("bill_id", model.id.ToString());
                // Tag is set to 1 before Commit; if Commit throws, the entity is never returned.
                entity.Tag = 1;//事件成功执行
                entity.Data = entityJson.ModelToJson();
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 修改到货通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepotplan.item.edit", "修改到货通知单")]
        public CloudDataEntity EditWholeSaleIndepotPlan()
        {
            // Rewrites a notice header and replaces all of its lines with the submitted list, then
            // refreshes totals.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAIndepotPlan publicDataAccess = new DAIndepotPlan();
                string id = self.Get("id").Value;
                string dtype = self.Get("dtype").Value;
                string selltype = self.Get("selltype").Value;//销售类型
                string supplier_id = self.Get("supplier_id").Value;
                // Supplier and depot ids are required and rejected with code 301 when empty.
                self.CheckStringParams("供应商编号", supplier_id, true, 301);
                string cr_depot_id = self.Get("depot_id").Value;
                self.CheckStringParams("店铺编号", cr_depot_id, true, 301);
                DbObject dataObject = publicDataAccess.GetIndepotPlan(db, id);
                //事物开始
                db.BeginTransaction();
                // The state check runs inside the transaction and before any write, so whatever it
                // refuses stops the edit before the header is touched.
                publicDataAccess.CheckIndepotPlanStates(db, id);
                // The update sets sure back to 0 and records who changed the notice and when.
                var model = new
                {
                    supplier_id = supplier_id,
                    depot_id = cr_depot_id,
                    sure = 0,
                    selltype = selltype,
                    set_date = self.Get("set_date").Value,
                    comment = self.Get("comment").Value,
                    up_username = self.UserInfo.GetString("username"),
                    udate = self.GetDate
                };
                // The anonymous object { id } is the key of the update.
                publicDataAccess.UpdateIndepotPlan(db, model, new { id });
                DbArray arr_sub = Cloud.Public.JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
                // All existing lines are deleted, so the request must carry the complete line
                // list; an empty arr_sub leaves the notice with no lines.
                publicDataAccess.DeleteIndepotPlanSub(db, id);
                //先处理数据
                DbArray list = Cloud.Public.JsonHelper.JsonToDbArray(arr_sub.Select(p => new
                {
                    style_id = p.GetString("style_id"),
                    color_id = p.GetString("color_id"),
                    size_id = p.GetString("size_id"),
                    nums = p.GetInt32("nums"),
                    x_price = p.GetString("x_price"),
                    j_cost = p.GetString("j_cost"),
                    j_price = p.GetString("j_price"),
                    s_price = p.GetString("s_price"),
                    discount = p.GetString("discount"),
                    comment = p.GetString("comment")
                }).ToList().ModelToJson());
                ///DbArray导入临时表
                if (list.Count > 0)
                {
                    BulkCopyHelper helper = new BulkCopyHelper();
                    // The rows go through JSON into a DataTable so they can be bulk-copied.
                    DataTable dt = list.ModelToJson().JsonToModel<DataTable>();
                    // The temporary table built from dt is the source that InsertIndepotPlanSub
                    // reads to write the new lines under id.
                    string tempTable = helper.GetTMPtable(dt, self);
                    publicDataAccess.InsertIndepotPlanSub(db, id, tempTable);
                }
                //刷新单据统计字段
                BLRefreshSummary bLRefresh = new BLRefreshSummary();
                // Totals are recomputed from the replaced lines before Commit.
                bLRefresh.RefreshIndepotplan(db, id);
                entity.Tag = 1;//事件成功执行
                // Data carries only the notice id on success.
                entity.Data = id;
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 删除到货通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepotplan.item.del", "删除到货通知单")]
        public CloudDataEntity DeleteWholeSaleIndepotPlan()
        {
            // Removes a notice with its lines and print task rows in one transaction.
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            // The id is checked before a db connection is opened.
            self.CheckStringParams("单据编号", id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DAIndepotPlan publicDataAccess = new DAIndepotPlan();
                db.BeginTransaction();
                // The state check runs before any delete, so a refused notice keeps its lines.
                publicDataAccess.CheckIndepotPlanStates(db, id);
                // Lines are removed before the header.
                publicDataAccess.DeleteIndepotPlanSub(db, id);
                publicDataAccess.DeleteIndepotPlan(db, id);
                //删除打印任务表相关记录
                db.Delete("dbo.s_print_task", new { id });
                db.Commit();
            }
            return entity;
        }

        /// <summary>
        /// 审核登账到货通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indepotplan.states.edit", "审核登账到货通知单")]
        public CloudDataEntity EditWholeSaleIndepotPlanStates()
        {
            // Applies one state change chosen by states: 1 reviews, 2 posts, 3 unreviews and 4
            // unposts; any other value changes nothing but still commits.
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            // states is read as an integer, and only one of the four blocks below can match it.
            int states = self.Get("states").ToInt32();
            using (DbBase db = self.GetDbBase())
            {
                DAIndepotPlan publicDataAccess = new DAIndepotPlan();
                db.BeginTransaction();
                // The notice is read inside the transaction, so the checks below see the same row
                // the update then writes.
                DbObject dataObject = publicDataAccess.GetIndepotPlan(db, id);
                publicDataAccess.check_chksure(db, id);
                DSFormPublic dsformpublic = new DSFormPublic();
                //审核
                if (states == 1)
                {
                    // A notice that is already reviewed (chk_sure 1) cannot be reviewed again.
                    if (dataObject.GetInt32("chk_sure") == 1)
                    {
                        throw new ResultException("此单据已审核，不允许再次审核！");
                    }
                    else
                    {
                        // Review sets chk_sure and up_sure to 1 and copies set_date into
                        // up_dateStr.
                        self.TableUpdate(db, "u_indepotplan",
                            new { chk_sure = 1, up_sure = 1, up_dateStr = dataObject.GetString("set_date"), up_user = self.UserInfo.GetString("userid_auto"), up_username = self.UserInfo.GetString("username") },
                            new { id });
                    }
                }
                //登账
                if (states == 2)
                {
                    // Posting is refused when sure is non-zero or when the notice has not been
                    // reviewed, and the update writes sure = 2, so a posted notice holds 2 here.
                    if (dataObject.GetInt32("sure") != 0)
                    {
                        throw new ResultException("此单据已登账，不允许再次登账！");
                    }
                    else if (dataObject.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("此单据没有审核，不允许登账！");
                    }
                    else
                    {
                        // After posting, a notice holds sure 2 and chk_sure 1.
                        self.TableUpdate(db, "u_indepotplan",
                            new
                            {
                                sure = 2,
                                chk_sure = 1,
                                up_dateStr = dataObject.GetString("set_date"),
                                up_user = self.UserInfo.GetString("userid_auto"),
                                up_username = self.UserInfo.GetString("username")
                            },
                            new { id });
                    }
                }
                //反审核
                if (states == 3)
                {
                    // Unreviewing is refused for a missing notice, an unreviewed notice, a notice
                    // with non-zero sure, or one that any u_indepot row points to through cz_id.
                    if (dataObject.IsEmpty())
                    {
                        throw new ResultException("单据已删除，不允许此操作！");
                    }
                    else if (dataObject.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("此单据没有审核，不允许反审核！");
                    }
                    else if (dataObject.GetInt32("sure") != 0)
                    {
                        throw new ResultException("此单据已登帐，不允许反审核！");
                    }
                    else if (db.ExistsSql("SELECT 1 FROM dbo.u_indepot a WHERE a.cz_id=@id", new { id }))
                    {
                        throw new ResultException("单据已被参照，不允许反登账！");
                    }
                    else
                    {
                        // Unreview clears chk_sure, up_sure and sure together, returning the
                        // notice to its unreviewed state.
                        self.TableUpdate(db, "u_indepotplan",
                           new { chk_sure = 0, up_sure = 0, up_user = self.UserInfo.GetString("userid_auto"), up_username = self.UserInfo.GetString("username"), sure = 0 },
                           new { id });
                    }
                }
                //反登账
                if (states == 4)
                {
                    // A missing notice is refused first, then one that was never posted, then one
                    // still referenced by an arrival record.
                    if (dataObject.IsEmpty())
                    {
                        throw new ResultException("单据已删除，不允许此操作！");
                    }
                    else if (dataObject.GetInt32("sure") == 0)
                    {
                        throw new ResultException("此单据没有登账，不允许反登账！");
                    }
                    else if (db.ExistsSql("SELECT 1 FROM dbo.u_indepot a WHERE a.cz_id=@id", new { id }))
                    {
                        throw new ResultException("单据已被参照，不允许反登账！");
                    }
                    else
                    {
                        // Unposting clears sure and up_sure but keeps chk_sure 1; a posted notice
                        // (chk_sure 1, sure 2) thus becomes reviewed (1, 0), and a later state 3
                        // brings it to (0, 0).
                        self.TableUpdate(db, "u_indepotplan",
                           new { sure = 0, chk_sure = 1, up_sure = 0, up_user = self.UserInfo.GetString("userid_auto"), up_username = self.UserInfo.GetString("username") },
                           new { id });
                    }
                }
                // Commit runs only when no check above threw.
                db.Commit();
            }
            return entity;
        }
        #endregion

        #region 转单
        /// <summary>
        /// 参照界面查询字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indentplan.makefields.ref", "参照界面查询生产制造单字段")]
        public CloudDataEntity GetRefMakeFields()
        {
            // Builds the column list for the production order reference grid; the handle column
            // renders two buttons.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                List<FieldsEntity> dataPackage = new List<FieldsEntity>();
                dataPackage.Add(new FieldsEntity { Name = "状态", Width = 60, Field = "states", Fixed = true, Group = "count" });
                // Btn_Data holds the button names in display order: view details first, then
                // generate bill.
                dataPackage.Add(new FieldsEntity{Name = "操作",
                    Width = 160,
                    Field = "handle",
                    Fixed = true,
                    Group = "",
                    TextType = "btn",
                    Btn_Data = new DbArray(new DbObject[] { new DbObject("name", "查看明细"), new DbObject("name", "生成单据") })
                });
                dataPackage.Add(new FieldsEntity { Name = "单据编号", Width = 120, Field = "code", Fixed = true, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "单据类型", Width = 90, Field = "selltype", Fixed = true, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "制单日期", Width = 90, Field = "set_date", Fixed = true, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "供应商", Width = 120, Field = "supplier", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "收货地", Width = 120, Field = "depot", Fixed = false, Group = "" });
                // The four quantity and amount columns carry Group "sum".
                dataPackage.Add(new FieldsEntity { Name = "制单数量", Width = 80, Field = "znums", Fixed = false, Group = "sum" });
                dataPackage.Add(new FieldsEntity { Name = "结算金额", Width = 80, Field = "spsums", Fixed = false, Group = "sum" });
                dataPackage.Add(new FieldsEntity { Name = "通知数量", Width = 80, Field = "refnums", Fixed = false, Group = "sum" });
                dataPackage.Add(new FieldsEntity { Name = "差异数量", Width = 80, Field = "cynums", Fixed = false, Group = "sum" });
                dataPackage.Add(new FieldsEntity { Name = "销售类型", Width = 80, Field = "salestype", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "制单人", Width = 80, Field = "cr_name", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "制单时间", Width = 90, Field = "cr_date", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "审核人", Width = 80, Field = "chk_name", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "审核时间", Width = 90, Field = "chk_date", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "登帐人", Width = 80, Field = "sure_name", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "登帐时间", Width = 90, Field = "sure_date", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "自编单号", Width = 110, Field = "bill", Fixed = false, Group = "" });
                dataPackage.Add(new FieldsEntity { Name = "单据备注", Width = 130, Field = "comment", Fixed = false, Group = "" });
                entity.Data = dataPackage.ModelToJson();
            }
            return entity;
        }

        /// <summary>
        /// 参照生产制造单查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indentplan.makedata.ref", "参照界面查询生产制造单")]
        public CloudDataEntity QueryMakeData()
        {
            // Returns a page of production orders available for reference, plus totals built from
            // the same temp table.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string tempTable = self.GetTempTable;
                DAIndepotPlan publicDataAccess = new DAIndepotPlan();
                //1分页数据
                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                // Page size is 11 here, and the page count divides by the same value.
                int pageSize = 11;
                pageTable.PageSize = 11;
                // The form type is passed as its integer value so the query can relate orders to
                // arrival notices.
                pageTable = publicDataAccess.QueryMakeData(db, pageTable, self.Params, (int)EnumFormType.批发到货通知单, tempTable);
                //2合计数据
                DbObject dataPage = new DbObject();
                dataPage.Add("Data", pageTable.ToJson());
                dataPage.Add("Sums", publicDataAccess.GetWholeSaleIndepotPlanRefBySummery(db, tempTable).ModelToJson());
                entity.Data = dataPage.ModelToJson();
                // Same ceiling division: 23 rows give (23+10)/11 = 3 pages.
                entity.RecordCount = (pageTable.RecordCount + pageSize - 1) / pageSize;//返回总页数
            }
            return entity;
        }

        /// <summary>
        /// 参照生产制造单生成到货通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wholesale.indentplan.tomake.ref", "参照生产制造单生成到货通知单")]
        public CloudDataEntity RefAddBill()
        {
            // Generates a new arrival notice from a referenced production order, then returns the
            // new notice's items read inside the same transaction.
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction opens before the id check, so a missing id throws after
                // BeginTransaction and never reaches Commit.
                db.BeginTransaction();
                DAIndepotPlan publicDataAccess = new DAIndepotPlan();
                string initbillid = self.Get("id").Value;
                self.CheckStringParams("单据id", initbillid, true, 301);
                // The new notice id is generated here and passed to the reference builder.
                string id = self.NewId;
                // The user id written into Params comes from system_userid, while the other
                // endpoints record userid_auto.
                self.Params.Set("userid", self.UserInfo.GetString("system_userid"), CloudDataType.String);
                self.Params.Set("username", self.UserInfo.GetString("username"), CloudDataType.String);
                self.Params.UserId = self.UserInfo.GetString("system_userid");
                self.Params.UserName = self.UserInfo.GetString("username");
                // When filter_ref_sub is false its entry is removed from Items, so the reference
                // builder sees no such entry instead of a false one.
                bool filter_ref_sub = self.Get("filter_ref_sub").ToBool();
                if (!filter_ref_sub)
                {
                    self.Items.Remove(self.Items.FirstOrDefault(t => t.Key == "filter_ref_sub"));
                }
                // filter_ref_style follows the same rule: a false value drops the entry from
                // Items.
                bool filter_ref_style = self.Get("filter_ref_style").ToBool();
                if (!filter_ref_style)
                {
                    self.Items.Remove(self.Items.FirstOrDefault(t => t.Key == "filter_ref_style"));
                }
                BLFromRefPubilc refPubilc = new BLFromRefPubilc();
                // self is passed whole, so the Params and Items changes made above are what the
                // builder reads.
                refPubilc. IndentplanRefMake(db, id, initbillid, self);
                // Items are read back before Commit, inside the transaction that created them.
                entity.Data = publicDataAccess.GetIndepotplanItem(db, id).ModelToJson();
                db.Commit();
            }
            return entity;
        }
        #endregion
    }
}

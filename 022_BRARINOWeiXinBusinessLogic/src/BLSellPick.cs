/*
 * Serves API endpoints for pick documents built on the u_sell sales tables: grid column
 * definitions, a paged list with totals, one document with its lines, line replacement, line
 * status marking, status changes and deletion. Each endpoint opens a DbBase from the request
 * context and reads parameters through self.Get. It hands SQL to DASellPick and posting rules to
 * DSSell, and returns a CloudDataEntity whose Data is JSON. Writes that touch several tables share
 * one transaction on that connection. The status endpoint first checks quantities against the
 * referenced quota, and auditing rebuilds the linked box record through AddSellTmBox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;


using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;
using Cloud.DataService.BusinessLogic;

using BRARINO.WeiXin.DataAccess;


namespace BRARINO.WeiXin.BusinessLogic
{
    [ApiAttr("配发管理-捡货单-业务管理")]
    public class BLSellPick : BaseBusiness
    {
        /// <summary>
        /// One grid column description, serialized as-is into the JSON array that
        /// GetWholeSaleSellPickFields returns; Group carries a totals marker ("sum", "count") or a
        /// label, and TextType marks a special cell kind such as "checkbox".
        /// </summary>
        private class FieldsEntity
        {
            public string Name { get; set; }
            public int Width { get; set; }
            public string Field { get; set; }
            public bool Fixed { get; set; }
            public string Group { get; set; }
            public string Type { get; set; }
            public string TextType { get; set; }
            public DbArray Data { get; set; }
        }

        /// <summary>
        /// Builds a hard-coded column list and serializes it in list order. Only the first five
        /// entries have Fixed = true, and the numeric quantity and amount columns carry Group
        /// "sum". No query is run against the opened connection.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sellpick.fields.get", "商品捡货单字段列查询")]
        public CloudDataEntity GetWholeSaleSellPickFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                List<FieldsEntity> listFields = new List<FieldsEntity>();
                // The row-number column carries the "合计" label in Group, while the status column
                // beside it carries "count".
                listFields.Add(new FieldsEntity() { Name = "序号", Width = 50, Field = "sys_row_number", Fixed = true, Group = "合计" });
                listFields.Add(new FieldsEntity() { Name = "状态", Width = 65, Field = "states", Fixed = true, Group = "count" });
                listFields.Add(new FieldsEntity() { Name = "参照", Width = 50, Field = "byref", Fixed = true, TextType = "checkbox" });
                listFields.Add(new FieldsEntity() { Name = "通知日期", Width = 88, Field = "tz_date", Fixed = true, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "单号", Width = 170, Field = "code", Fixed = true, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "发货地", Width = 60, Field = "setdepotid", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "发货地名称", Width = 100, Field = "setdepot_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "收货地", Width = 80, Field = "depotid", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "收货地名称", Width = 100, Field = "depot_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "箱数", Width = 50, Field = "box_count", Fixed = false, Group = "sum" });
                listFields.Add(new FieldsEntity() { Name = "发货数", Width = 50, Field = "znums", Fixed = false, Group = "sum" });
                listFields.Add(new FieldsEntity() { Name = "装箱数", Width = 50, Field = "box_nums", Fixed = false, Group = "sum" });
                listFields.Add(new FieldsEntity() { Name = "差异数", Width = 50, Field = "cy_nums", Fixed = false, Group = "sum" });
                listFields.Add(new FieldsEntity() { Name = "备注", Width = 130, Field = "comment", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "现价金额", Width = 110, Field = "xpsums", Fixed = false, Group = "sum" });
                listFields.Add(new FieldsEntity() { Name = "结算金额", Width = 110, Field = "spsums", Fixed = false, Group = "sum" });
                listFields.Add(new FieldsEntity() { Name = "通知发货人", Width = 90, Field = "tz_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "最后扫描人", Width = 90, Field = "take_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "最后扫描时间", Width = 90, Field = "take_date", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "最后打印人", Width = 90, Field = "prn_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "最后打印时间", Width = 90, Field = "prn_date", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "制单人", Width = 90, Field = "cr_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "制单时间", Width = 90, Field = "cr_date", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "审核人", Width = 90, Field = "chk_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "审核时间", Width = 90, Field = "chk_date", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "登账人", Width = 90, Field = "sure_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "登账时间", Width = 90, Field = "sure_date", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "参照单号", Width = 170, Field = "cz_code", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "自编单号", Width = 110, Field = "bill", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "拣货人", Width = 110, Field = "pick_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "物流公司", Width = 110, Field = "exp_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "物流单号", Width = 110, Field = "exp_number", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "收件人", Width = 110, Field = "get_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "收件人电话", Width = 110, Field = "get_mobile", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "收件地址", Width = 250, Field = "get_address", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "客户名称", Width = 110, Field = "custome_name", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "客户手机号", Width = 110, Field = "custome_mobtel", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "批次号", Width = 110, Field = "custome_boxid", Fixed = false, Group = "" });
                listFields.Add(new FieldsEntity() { Name = "店员", Width = 110, Field = "custome_employe_name", Fixed = false, Group = "" });

                entity.Data = JsonHelper.ModelToJson(listFields);
            }
            return entity;
        }


        /// <summary>
        /// Returns one page of documents plus summary totals. Both parts read the same temp table,
        /// so the totals cover the whole filtered set and not only the visible page.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sellpick.page.get", "商品捡货单数据查询")]
        public CloudDataEntity GetWholeSaleSellPick()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string depotId = self.Depot_Id; 
                self.CheckStringParams("店铺编号", depotId, true, 301);
                // Name of the temp table already filled by an earlier query; it is passed to both
                // the paging query and the summary query below.
                string tempTable = self.GetTempTable;//已经查询出的临时表名

                // Page size is fixed at 13 here and reused in the page-count division further
                // down.
                DASellPick da = new DASellPick(); int pageSize = 13;
                DbPageTable tablePage = new DbPageTable() { PageIndex = self.Get("pageindex").ToInt32(), PageSize = pageSize };
                tablePage = da.QuerySellPickInfo(db, tablePage, self.Params, tempTable);

                DbObject obj = new DbObject();
                obj.Add("Data", tablePage.ToJson());
                obj.Add("Sums", JsonHelper.ModelToJson(da.GetWholeSaleIndepotBySummery(db, tempTable)));

                entity.Data = JsonHelper.ModelToJson(obj);
                // RecordCount is set to the number of pages, not rows, by ceiling division: 27
                // rows gives (27+12)/13 = 3, 26 rows gives 2, and 0 rows gives 0.
                entity.RecordCount = (tablePage.RecordCount + pageSize - 1) / pageSize;
            }
            return entity;
        }


        /// <summary>
        /// Returns the header (Main) and lines (Sub) of one document. The header lookup is
        /// restricted to the caller's depot, while the lines are fetched by document code alone.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sellpick.item.get", "商品捡货单查询明细")]
        public CloudDataEntity GetWholeSaleSellPickSub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASellPick da = new DASellPick();

                string code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                string depotId = self.Depot_Id;
                self.CheckStringParams("店铺编号", depotId, true, 301);

                DbObject obj = new DbObject();
                // The header is filtered by both code and depotId, so a document from another
                // depot yields whatever GetWholeSaleSellPickMainById returns for no match, while
                // Sub is still filled.
                obj.Add("Main", JsonHelper.ModelToJson(da.GetWholeSaleSellPickMainById(db, code, depotId)));

                DbArray array = da.GetWholeSaleSellPickSubById(db, code);
                foreach (DbObject obj1 in array)
                {
                    // Only non-empty image names are rewritten; empty or null values stay as they
                    // are, so the client receives no broken URL prefix.
                    if (obj1.GetString("image_url") != "" && obj1.GetString("image_url") != null)
                    {
                        // Turns the stored file name into a full URL. For example, "a.jpg" becomes
                        // the configured UpdateUrl followed by "/UploadFiles/styleimage/a.jpg".
                        obj1.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + obj1.GetString("image_url"));
                    }
                }
                obj.Add("Sub", JsonHelper.ModelToJson(array));
                entity.Data = JsonHelper.ModelToJson(obj);
            }
            return entity;
        }


        /// <summary>
        /// Replaces a document's header comment and all its lines in one transaction, then
        /// refreshes its summaries. Lines come as a JSON array in arr_sub.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sellpick.item.eidt", "修改商品捡货单")]
        public CloudDataEntity EditWholeSaleIndepot()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASellPick da = new DASellPick();

                string code = self.Get("id").Value;
                string dtype = self.Get("dtype").Value;
                string selltype = self.Get("selltype").Value;

                DbObject main = da.GetSellPick(db, code);

                // The transaction starts before the lines are parsed, so every later write in this
                // method is inside it until Commit.
                db.BeginTransaction();

                DbArray subArray = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
                // Re-projects each incoming line onto a fixed set of fields. This gives the
                // DataTable built below the same columns whatever extra keys the client sent. A
                // blank nums becomes 0, and comment gets a trailing space, so a missing comment
                // becomes " " rather than null.
                subArray = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(subArray.Select(p => new
                {
                    style_id = p.GetString("style_id"),
                    color_id = p.GetString("color_id"),
                    size_id = p.GetString("size_id"),
                    nums = string.IsNullOrWhiteSpace(p.GetString("nums")) ? 0 : p.GetInt32("nums"),
                    x_price = p.GetString("x_price"),
                    j_cost = p.GetString("j_cost"),
                    j_price = p.GetString("j_price"),
                    s_price = p.GetString("s_price"),
                    discount = p.GetString("discount"),
                    comment = p.GetString("comment") + " ",
                }).ToList()));

                // The state check comes before the header update and the line deletion, so it sees
                // the document as stored before this edit.
                da.CheckSellPickStates(db, code);

                //编辑
                da.UpdateSellPick(db, new { comment = self.Get("comment").Value, cr_name = self.UserInfo.GetString("username"), cr_date = self.GetDate }, new { code = code });
                // Lines are replaced wholesale: all existing lines are deleted, then the new set
                // is inserted. An empty arr_sub leaves the document with no lines.
                da.DeleteSellPickSub(db, code);

                if (subArray.Count > 0)
                {
                    BulkCopyHelper helper = new BulkCopyHelper();
                    // Round-trips the lines through JSON into a DataTable; GetTMPtable turns it
                    // into the temp table that InsertSellPickSub reads from.
                    var tmptabSubOriginaldata = JsonHelper.JsonToModel<System.Data.DataTable>(JsonHelper.ModelToJson(subArray));
                    var tmptabSub = helper.GetTMPtable(tmptabSubOriginaldata, self);

                    da.InsertSellPickSub(db, code, tmptabSub);
                }

                BLRefreshSummary eRefreshSummaryBLL = new BLRefreshSummary();
                // Summaries are recomputed after the new lines are in place and inside the same
                // transaction, so the refresh sees the inserted rows.
                eRefreshSummaryBLL.RefreshSell(db, code);

                result.Tag = 1;
                result.Data = code;
                db.Commit();

            }
            return result;
        }


        /// <summary>
        /// Sets wms_states on a single u_sellsub row. The "id" parameter here is matched against
        /// the line's own id, not a document code. The update runs outside a transaction, and Data
        /// stays empty.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sellpick.sub.states.edit", "商品捡货单标记明细状态")]
        public CloudDataEntity EditWholeSaleSellPickSubStates()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string code = self.Get("id").Value;
                self.CheckStringParams("单据编号", code, true, 301);
                int states = self.Get("states").ToInt32();
                self.CheckIntParams("状态", states, true, 301);

                db.Execute("UPDATE a SET a.wms_states = @states FROM dbo.u_sellsub AS a WHERE a.id = @id", new { states = states, id = code });
            }
            return result;
        }

        /// <summary>
        /// Changes a document's status. States 1 and 3 audit and unaudit it, 2 and 4 post and
        /// unpost it, and 0 does nothing. Before the switch it builds per-item totals to enforce
        /// the quota reference limit. A value outside 0–4 matches no case but still commits an
        /// empty transaction.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sellpick.states.edit", "审核登账商品捡货单")]
        public CloudDataEntity EditWholeSaleSellPickStates()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string code = self.Get("id").Value;
                DateTime date = this.self.GetDate;
                string comment = this.self.Get("comment").Value;
                int states = self.Get("states").ToInt32();
                self.CheckStringParams("单据编号", code, true, 301);
                self.CheckIntParams("状态", states, true, 301);

                DASellPick da = new DASellPick();
                var main = da.GetSellPick(db, code);

                SqlBuilderEntity builder = new SqlBuilderEntity(db);

                // Per clothing_id, sums four sources: this document's quantities, quantities in
                // boxes whose cz_id is this document, and the remaining quantity of the referenced
                // quota. That remainder is the posted quota lines minus lines of posted sells
                // pointing at the same quota. Example: quota 10, posted sells 6, this document 5
                // gives ref_nums 4, and nums 5 > 4.
                builder.AppendLine(@"WITH sub AS
(
	--单据数量
	SELECT b.clothing_id,b.nums AS nums,CAST(0 AS INT) AS box_nums,CAST(0 AS INT) AS ref_nums
	FROM u_sell AS a
    INNER JOIN u_sellsub AS b ON a.id = b.code
    WHERE a.id = @id
	UNION ALL
	--装箱数量
	SELECT b.clothing_id,0,b.nums,0
	FROM dbo.u_tmbox a,dbo.u_tmboxsub b
	WHERE a.id=b.code AND a.cz_id=@id
    UNION ALL
	--参照单据
	SELECT c.clothing_id,0,0,-1*c.nums
	FROM u_quota a,u_sell b,u_sellsub c
	WHERE a.id=b.cz_id AND b.id=c.code
		AND EXISTS(SELECT 1 FROM dbo.u_sell t1 WHERE t1.id=@id AND t1.cz_id=a.id)
		AND b.sure>0
	UNION ALL
    SELECT b.clothing_id,0,0,b.nums
	FROM dbo.u_quota a,u_quotasub b
	WHERE a.id=b.code AND a.sure>0 
		AND EXISTS(SELECT 1 FROM u_sell t1 WHERE t1.id=@id AND t1.cz_id=a.id)
	)
SELECT sub.clothing_id,SUM(sub.nums) AS nums,SUM(sub.box_nums) AS box_nums,
    SUM(sub.ref_nums) AS ref_nums
INTO @@temptable
FROM sub 
GROUP BY sub.clothing_id;");
                builder.Execute(new { id = code });

                // The limit check runs only for documents marked byref and is skipped when
                // unposting (states 4). It runs before BeginTransaction, so it happens before any
                // status change.
                if (main.GetBoolean("byref") && states != 4)
                {
                    if (db.ExistsSql("select TOP 1 1 from " + builder.TableName + " a " +
                        "where isnull(nums,0)>isnull(ref_nums,0)"))
                    {
                        self.ShowRaiseMessage("参照超出！");
                    }
                }

                db.BeginTransaction();
                DSSell dsSell = new DSSell(self.Params);

                switch (states)
                {
                    // State 0 performs no status action but still reaches Commit.
                    case 0:
                        break;
                    case 1:
                        // Auditing also rebuilds the box record from the document's lines and sets
                        // the pick record to state 3.
                        dsSell.ChkSure(db, code, date, comment, true);
                        AddSellTmBox(db, code);
                        db.Execute("UPDATE u_sellpick SET states = @states WHERE code = @code", new { states = 3, code = code });
                        break;
                    case 2:
                        // Posting resets selltype to 0 on u_sell and moves the pick record to
                        // state 4.
                        dsSell.Sure(db, code, date, comment);
                        db.Update("u_sell", new { selltype = 0 }, new { id = code });
                        db.Execute("UPDATE u_sellpick SET states = @states WHERE code = @code", new { states = 4, code = code });
                        break;
                    case 3:
                        dsSell.UnChksure(db, code);
                        // Unauditing removes the box record that AddSellTmBox created at audit
                        // time.
                        da.DeleteSellPickTmBox(db, code);
                        break;
                    case 4:
                        dsSell.Unsure(db, code, true);
                        // Unposting puts the pick record back to state 3, the same value auditing
                        // sets.
                        db.Execute("UPDATE u_sellpick SET states = @states WHERE code = @code", new { states = 3, code = code });
                        break;
                }
                // Voucher generation goes in the same transaction as the status change, with sign
                // +1 for posting and -1 for unposting.
                if (states == 2)
                {
                    dsSell.SellToCert_djkj(db, code, 1);
                }
                if (states == 4)
                {
                    dsSell.SellToCert_djkj(db, code, -1);
                }
                db.Commit();

                // These follow-up steps run after the main Commit, each in its own transaction, so
                // a failure here does not roll back the posting already committed.
                if (states == 2)
                {
                    if (self.SystemParams.GetBoolean("P1005014"))
                    {
                        db.BeginTransaction();
                        dsSell.SellOvsureQuota(db, code);
                        db.Commit();
                    }
                    if (self.SystemParams.GetBoolean("P1022025"))
                    {
                        // Follows the reference chain sell → quota → indent → order and runs
                        // GetSure only when the originating order has d_type 17.
                        if (db.ExistsSql(
                            @"SELECT TOP 1 1
                FROM dbo.u_sell AS a
                INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
                INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
                INNER JOIN dbo.u_order AS d ON c.cz_id = d.id
                WHERE d.d_type = 17
                AND a.id = @id", new { id = code }))
                        {
                            dsSell.GetSure(db, code, this.self.GetDate, comment, true);
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Deletes a document, its lines and its print tasks, then re-evaluates the quota it
        /// referenced. All of it runs in one transaction, after DSSell.Check has been called on the
        /// document.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sell.item.del", "删除商品捡货单")]
        public CloudDataEntity DeleteWholeSaleIndent()
        {
            CloudDataEntity result = new CloudDataEntity();
            string code = self.Get("id").Value;
            self.CheckStringParams("单据编号", code, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DASellPick da = new DASellPick();
                db.BeginTransaction();

                DSSell dsSell = new DSSell(self.Params);
                // The check is passed DateTime.Now, while the other endpoints use self.GetDate.
                dsSell.Check(db, EnumFormSureType.u_sell, code, DateTime.Now, true);

                // The header is read before deletion because its cz_id is needed afterwards to
                // find the referenced quota.
                DbObject main = da.GetSellPick(db, code);
                da.DeleteSellPickSub(db, code);
                da.DeleteSellPick(db, code);

                // OvSure runs only when cz_id matches an existing u_quota row, so documents
                // without a quota reference skip this step.
                if (db.ExistsSql("SELECT a.* FROM dbo.u_quota a WHERE a.id=@cz_id", new { cz_id = main.GetString("cz_id") }))
                {
                    DSQuota dsQuota = new DSQuota(self.Params);
                    dsQuota.OvSure(db, main.GetString("cz_id"));
                }
                db.Delete("dbo.s_print_task", new { form_id = code });
                db.Commit();
            }
            return result;
        }

        /// <summary>
        /// Recreates the box record for a document during auditing. It deletes any existing box
        /// first, so repeated audits do not pile up boxes. It then inserts a header and one line
        /// per row from getSellSubTmbox, totals the box, and stamps the document with the current
        /// user and time. It relies on the caller's open transaction.
        /// </summary>
        private void AddSellTmBox(DbBase db, string sell_id)
        {
            #region 统计
            DASellPick da = new DASellPick();

            da.DeleteSellPickTmBox(db, sell_id);

            DASystemFormBill daSystemFormBill = new DASystemFormBill();
            // addtmboxref runs before getSellTmbox reads the header values used for the new box.
            da.addtmboxref(db, sell_id);

            DbObject main = da.getSellTmbox(db, sell_id);
            // The same new id is used as the box's primary key and passed to GetID when generating
            // its document number.
            string tmbox_id = self.NewId;
            var obj = new
            {
                id = tmbox_id,
                tm_type = 0,
                code = daSystemFormBill.GetID(db, EnumFormType.tmbox分拣装箱单, self.UserId, tmbox_id),
                cz_code = main.GetString("code"),
                cz_id = main.GetString("id"),
                states = 1,
                dtype = main.GetInt32("dtype"),
                depot_id = main.GetValue("depot_id"),
                nflag = 0,
                nouse = 0,
                cr_date = self.GetDate,
                cr_name = this.self.UserName
            };
            // The header must exist before its lines are added, because each line's code refers to
            // obj.id.
            da.addtmbox(db, obj);

            DbArray arraySub = da.getSellSubTmbox(db, sell_id);
            foreach (DbObject sub in arraySub)
            {
                var subobj = new
                {
                    id = self.NewId,
                    code = obj.id,
                    clothing_id = sub.GetValue("clothing_id"),
                    nums = sub.GetInt32("nums")
                };
                da.addtmboxsub(db, subobj);
            }
            // Box totals are computed only after all lines are inserted, so the summary covers
            // every line.
            da.updateBoxSummary(db, obj.id);
            da.EditSellPick(db, new { id = sell_id, name = self.UserName, date = self.GetDate });

            #endregion
        }

    }
}

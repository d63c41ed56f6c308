/*
 * Merges picked outbound documents into combined pick bills, runs those bills through review,
 * posting and reverse review, and pushes their lines to an external sorting system over HTTP.
 * IntoSellJh takes the selected documents and asks the data layer to group them. For each group it
 * writes, in one transaction, a bill header, link rows to the source documents and the bill's
 * lines. ChkSure moves a bill between states and passes each step to the linked outbound documents
 * through DSSell before the bill itself through DSSellJh. Uploads go through doPost, which signs
 * each request with a timestamp and writes every outcome to the log database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.Helper;
using Cloud.Public.Domain;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.form;
using Cloud.Public.BusinessLogic.domain;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using BRARINO.Quota.DataAccess;
using System.Net;

namespace BRARINO.Quota.BusinessLogic
{
    /// <summary>
    /// Each public method is exposed under its ApiAttr key and reads its input from this.self.
    /// </summary>
    [ApiAttr("配发业务-合单捡货-业务管理")]
    public class BLSelljh : BaseBusiness
    {
        #region  单据操作

        /// <summary>
        /// 捡货单合单
        /// </summary>
        [ApiAttr("business.quota.selljh.list.add", "批量将捡货单合并生成单据")]
        public CloudDataEntity IntoSellJh()
        {
            // The response starts empty; Data is filled with the selected rows after their info
            // text is set.
            CloudDataEntity json = new CloudDataEntity();

            // One connection serves the whole merge, but each group opens and commits its own
            // transaction inside the loop below.
            using (DbBase dbBase = this.self.GetDbBase())
            {
                // The selected source documents; these objects are changed in place and sent back
                // as the response, so their info field is the per-row result.
                var list = this.self.GetDbArray;

                // Uploading after the merge needs this request flag and system parameter P1022007
                // to both be true.
                var filter_upload_wms = this.self.Get("filter_upload_wms").AsBoolean;

                // Every row is first marked "未合并" (not merged), which only rows picked up by a
                // group overwrite later. With P1022007 on, cz_id is cleared so it can later hold
                // the id of the bill the row merges into.
                foreach (DbObject obj1 in list)
                {
                    obj1.Set("info", "未合并");
                    if (base.SystemParams.GetBoolean("P1022007"))
                    {
                        obj1.Set("cz_id", "");
                    }
                }

                DASelljh da1 = new DASelljh();

                // dt is the id list passed to the grouping and per-group queries.
                DataTable dt = list.AsTableForKey("id", "");
                // dt3 tracks what to upload: it starts as every source tagged "捡货单", merged
                // sources are removed and each new bill is added as "合并捡货单".
                DataTable dt3 = list.AsTableForKey("id", "");
                dt3.Columns.Add("type", typeof(string));
                foreach (DataRow dr in dt3.Rows)
                {
                    dr["type"] = "捡货单";
                }

                // Each returned object is one group, and its setmerchant, setdepot, depot and
                // merchant ids go into the new bill header.
                DbArray da = da1.getSellsetdptList(dbBase, dt, this.self.Params);

                // Clears the parameters left over from the grouping query so they are not sent
                // with the header insert.
                dbBase.ClearParameters();

                DASystemFormBill dasfb = new DASystemFormBill();
                BLRefreshSummary blrs = new BLRefreshSummary();

                foreach (DbObject obj in da)
                {
                    // The new id is the bill's primary key, its link_id and the sellset_id of
                    // every child row written below.
                    string 单据ID = this.self.NewId;
                    dbBase.BeginCommittableTransaction();

                    // The bill number comes from the PS_SETJH numbering. It is also shown to the
                    // user in each merged row's info text.
                    string code = dasfb.GetID(dbBase, EnumFormType.PS_SETJH, this.self.UserId, 单据ID);


                    // The header starts unreviewed and unposted (chk_sure, sure and reviewed all
                    // 0). Its three dates are set to the current date.
                    da1.addHeader(dbBase, new
                    {
                        id = 单据ID,
                        states = 0,
                        code = code,
                        chk_sure = 0,
                        setmerchant_id = obj.GetString("setmerchant_id"),
                        setdepot_id = obj.GetString("setdepot_id"),
                        depot_id = obj.GetString("depot_id"),
                        merchant_id = obj.GetString("merchant_id"),
                        date = this.self.GetDate,
                        get_date = this.self.GetDate,
                        send_date = this.self.GetDate,
                        comment = "",
                        link_id = 单据ID,
                        sure = 0,
                        reviewed = 0,
                        modified_at = this.self.GetDate,
                        modified_by = this.self.UserId,
                        hds_wwd_a = this.self.UserName
                    });

                    da1.addPickStates(dbBase, 单据ID);

                    // Selects the documents from dt whose setdepot and depot match this group.
                    DbArray da2 = da1.getsellcodeList(dbBase, dt, obj.GetString("setdepot_id"), obj.GetString("depot_id"));

                    foreach (DbObject ab in da2)
                    {

                        // LINQ Single throws if the id appears in list zero times or more than
                        // once, which stops the merge inside the open transaction.
                        DbObject ass = list.Single(j => j.GetString("id") == ab.GetString("id"));
                        // For a bill code X1 the row's info becomes "已合并【X1】".
                        ass.Set("info", "已合并【" + code + "】");
                        if (base.SystemParams.GetBoolean("P1022007"))
                        {
                            // This link is what UploadYgsSell matches on to report a bill's upload
                            // result back to its source rows.
                            ass.Set("cz_id", 单据ID);
                        }

                        // One link row per source document, keeping its tz_date and tz_name.
                        da1.addJhcode(dbBase, new
                        {
                            id = this.self.NewId,
                            sellset_id = 单据ID,
                            sell_id = ab.GetValue("id"),
                            tz_date = ab.GetValue("tz_date"),
                            tz_name = ab.GetValue("tz_name"),
                           
                        });

                        // Drops the merged source from the upload list so that only the new bill
                        // carries its lines.
                        DataRow[] sell_id = dt3.Select("id=" + ab.GetString("id") + string.Empty);
                        foreach (DataRow dr in sell_id)
                        {
                            dt3.Rows.Remove(dr);
                        }

                    }

                    // Takes only the new bill id, so it has to run after the link rows above are
                    // inserted in the same transaction.
                    DbArray da3 = da1.getsellcodesub(dbBase, 单据ID);

                    foreach (DbObject obj2 in da3)
                    {
                        da1.addjhSub(dbBase, new
                        {
                            id = this.self.NewId,
                            sellset_id = 单据ID,
                            clothing_id = obj2.GetValue("clothing_id"),
                            nums = obj2.GetValue("nums"),
                            j_cost = obj2.GetValue("j_cost"),
                            j_price = obj2.GetValue("j_price"),
                            x_price = obj2.GetValue("x_price"),
                            discount = obj2.GetValue("discount"),
                            s_price = obj2.GetValue("s_price")
                        });
                    }

                    // The new bill joins the upload list with the merged type, so UploadYgsSell
                    // reads its lines from u_selljh.
                    DataRow dru = dt3.NewRow();
                    dru["id"] = 单据ID;
                    dru["type"] = "合并捡货单";
                    dt3.Rows.Add(dru);

                    // Summary refresh and pick state update run last, after the header, links and
                    // lines exist, and commit together with them.
                    blrs.RefreshSellJh(dbBase, 单据ID);

                    da1.editjhstates(dbBase, 单据ID);

                    dbBase.CommitTransaction();
                }


                // This is the response when no upload is made.
                json.Data = JsonHelper.ModelToJson(list);

                // UploadYgsSell returns the same list after writing upload results into each row's
                // info.
                if (filter_upload_wms && SystemParams.GetBoolean("P1022007"))
                {
                    var list1 = UploadYgsSell(dt3, list);

                    json.Data = JsonHelper.ModelToJson(list1);
                }
            }

            return json;
        }

        /// <summary>
        /// 查询界面字段列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quota.selljh.qfields.get", "获取查询界面字段列表")]
        public CloudDataEntity GetqFields()
        {
            // Field definitions for the query screen come straight from DAFieldsQuota without a
            // business-database connection.
            CloudDataEntity json = new CloudDataEntity();

            DAFieldsQuota da = new DAFieldsQuota();

            json.Data = JsonHelper.ModelToJson(da.GetSellJhqFields());

            return json;
        }

        /// <summary>
        /// 分页查询单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quota.selljh.page.get", "分页查询单据")]
        public CloudDataEntity Query()
        {
            CloudDataEntity json = new CloudDataEntity();

            using (DbBase dbBase = this.self.GetDbBase())
            {
                DbPageTable page = new DbPageTable();

                // Paging comes from the standard request parameters. RecordCount carries the total
                // row count for the client's pager.
                page.PageIndex = this.self.Params.PageIndex;
                page.PageSize = this.self.Params.PageSize;

                DASelljh da = new DASelljh();

                page = da.pageQuery(dbBase, page, this.self.Params);

                json.Data = page.ToJson();
                json.RecordCount = page.RecordCount;
            }

            return json;
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        [ApiAttr("business.quota.selljh.item.del", "删除单据")]
        public void DeleteItem()
        {
            // The bill id is required and is checked by VarIsEmpty before any connection is
            // opened.
            string id = this.self.Get("id").Value;

            this.self.VarIsEmpty("单据编号", id);

            using (DbBase dbBase = this.self.GetDbBase())
            {
                BLFormCheckPublic check = new BLFormCheckPublic(this.self.Params);

                // The bill's state is checked before the transaction starts.
                check.CheckBillStates(dbBase, id);

                DASelljh da = new DASelljh();

                // Resetting the source documents' states and deleting the bill share one
                // transaction, so both commit together.
                dbBase.BeginTransaction();

                da.editSellstates(dbBase, id);

                da.delItem(dbBase, id);

                dbBase.Commit();
            }
        }

        /// <summary>
        /// states selects the action: 1 reviews, 2 posts, 3 reverses the review. Any other value
        /// reaches none of the branches.
        /// </summary>
        [ApiAttr("business.quota.selljh.chksure.set", "单据审核登帐")]
        public void ChkSure()
        {
            int state = this.self.Get("states").ToInt32();

            string id = this.self.Get("id").Value;

            // A date is required for every action. It and the comment are passed to the review and
            // posting calls.
            DateTime date = this.self.Get("date").AsDateTime;

            string comment = this.self.Get("comment").AsString;

            this.self.VarIsEmpty("单据编号", id);

            this.self.VarIsEmpty("日期", date);

            using (DbBase db = this.self.GetDbBase())
            {
                DASelljh dasjh = new DASelljh();

                dasjh.checkData(db, id);

                // An empty result means the bill is gone and raises the "already deleted" message.
                DbObject jh = dasjh.getItem(db, id);

                if (jh.IsEmpty())
                {
                    this.self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }

                // Review needs chk_sure 0 and sure 0. Posting and reverse review both need
                // chk_sure 1 and sure 0.
                if (state == 1)//审核
                {
                    if (jh.GetInt32("chk_sure") == 1)
                    {
                        this.self.ShowRaiseMessage("单据已审核，不允许此操作！");
                    }

                    if (jh.GetInt32("sure") == 1)
                    {
                        this.self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                    }

                    // The quantity adjustment, the outbound reviews and the bill review all run in
                    // this one transaction.
                    db.BeginTransaction();

                    //检查是否可以合单
                    if (checkChksure(db, id))
                    {
                        //反写出库单的捡货数量
                        proc_share_sell_nums(db, id);
                    }

                    // Runs after the adjustment, so the linked outbound documents are read as they
                    // stand once any were removed.
                    DSSell ds = new DSSell(base.self.Params);

                    //查询捡货单包含的出库单
                    DbArray outs = dasjh.getSellCode(db, id);

                    //反写库存占有
                    foreach (DbObject outobj in outs)
                    {
                        // cz_id here is a linked outbound document's id. Each one is reviewed
                        // through DSSell before the bill's own review below.
                        ds.ChkSure(db, outobj.GetString("cz_id"), date, comment, false);
                    }

                    //配货单反写库存
                    DSSellJh da = new DSSellJh(base.self.Params);

                    da.ChkSure(db, id, date, comment);

                    db.Commit();
                }

                if (state == 2)//登帐
                {
                    if (jh.GetInt32("chk_sure") == 0)
                    {
                        this.self.ShowRaiseMessage("单据未审核，不允许此操作！");
                    }

                    if (jh.GetInt32("sure") == 1)
                    {
                        this.self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                    }

                    // Outbound documents are posted before the bill, inside one transaction.
                    db.BeginTransaction();

                    //出库单
                    DSSell ds = new DSSell(base.self.Params);

                    DbArray outs = dasjh.getSellCode(db, id);

                    foreach (DbObject outobj in outs)
                    {
                        ds.Sure(db, outobj.GetString("cz_id"), date, comment);
                    }

                    //配货单登帐
                    DSSellJh da = new DSSellJh(base.self.Params);

                    da.Sure(db, id, date, comment);

                    db.Commit();

                    //变更货号的交货数量
                    foreach (DbObject outobj in outs)
                    {
                        // Delivery quantities are updated after the commit, so these calls run
                        // outside the posting transaction.
                        ds.SellToCert_djkj(db, outobj.GetString("cz_id"), 1);
                    }

                }

                if (state == 3)//反审核
                {
                    if (jh.GetInt32("chk_sure") == 0)
                    {
                        this.self.ShowRaiseMessage("单据未审核，不允许此操作！");
                    }

                    if (jh.GetInt32("sure") == 1)
                    {
                        this.self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                    }

                    // Each linked outbound document is reversed, then the bill's chk_sure and wms
                    // flags are both reset to 0.
                    db.BeginTransaction();

                    DSSell ds = new DSSell(base.self.Params);

                    DbArray outs = dasjh.getSellCode(db, id);

                    foreach (DbObject outobj in outs)
                    {
                        ds.UnChksure(db, outobj.GetString("cz_id"));
                    }

                    db.Update("u_selljh", new
                    {
                        chk_sure = 0,
                        wms = 0
                    }, new { id = id });

                    db.Commit();

                }

                // A second pass after posting: with P1005014 on, each outbound document gets
                // SellOvsureQuota in its own short transaction. The links are reread for it.
                if (state == 2)
                {
                    if (this.self.SystemParams.GetBoolean("P1005014"))
                    {
                        DSSell ds = new DSSell(base.self.Params);

                        DbArray outs = dasjh.getSellCode(db, id);

                        foreach (DbObject outobj in outs)
                        {
                            db.BeginTransaction();

                            ds.SellOvsureQuota(db, outobj.GetString("cz_id"));

                            db.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        [ApiAttr("business.quota.selljh.batch.item.del", "删除单据")]
        public void BatchDeleteItem()
        {
            // Same flow as DeleteItem, with the same id handed to the batch versions of the state
            // reset and delete.
            string id = this.self.Get("id").Value;

            this.self.VarIsEmpty("单据编号", id);

            using (DbBase dbBase = this.self.GetDbBase())
            {
                BLFormCheckPublic check = new BLFormCheckPublic(this.self.Params);

                check.CheckBillStates(dbBase, id);

                DASelljh da = new DASelljh();

                dbBase.BeginTransaction();

                da.batchEditSellstates(dbBase, id);

                da.batchDelItem(dbBase, id);

                dbBase.Commit();
            }
        }

        #endregion

        #region OMS单据数量调整的操作处理
        /// <summary>
        /// Reports whether the bill has quantities that need adjusting before review. ChkSure only
        /// calls proc_share_sell_nums when this is true.
        /// </summary>
        private bool checkChksure(DbFactory db, string id)
        {
            DASelljh da = new DASelljh();

            bool b = da.existsSellNums(db, id);

            return b;
        }

        /// <summary>
        /// For each linked outbound document, getShareSellNums decides between two paths. On true,
        /// the document's quantities are rewritten from the bill's lines and its summary is
        /// refreshed. On false, its states are reset and it is removed from the bill.
        /// </summary>
        private void proc_share_sell_nums(DbFactory db, string id)
        {
            DASelljh da = new DASelljh();

            // The bill's line data is read once and reused for every outbound document in the
            // loop.
            string sub = da.getSub(db, id);

            DbArray da1 = da.getSellCode(db, id);

            BLRefreshSummary brs = new BLRefreshSummary();

            foreach (DbObject obj in da1) //验证哪些出库单能删除，哪些不能删除
            {
                if (da.getShareSellNums(db, sub, obj.GetString("cz_id")))
                {
                    da.editShareSellNums(db, sub, obj.GetString("cz_id"));

                    brs.RefreshSell(db, obj.GetString("cz_id"));
                }
                else
                {
                    da.editSellItemstates(db, obj.GetString("cz_id"));

                    da.delSellItem(db, obj.GetString("cz_id"), id);
                }
            }
        }

        #endregion

        #region 上传仓库 和 打印
        /// <summary>
        /// 分页查询上传单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.quota.selljh.ygs.page.get", "分页查询上传单据")]
        public CloudDataEntity QueryFj()
        {
            CloudDataEntity json = new CloudDataEntity();

            using (DbBase dbBase = this.self.GetDbBase())
            {
                DbPageTable page = new DbPageTable();

                // The page index is read from the "pageindex" parameter, while the page size comes
                // from the standard parameters.
                page.PageIndex = this.self.Get("pageindex").ToInt32();
                page.PageSize = this.self.Params.PageSize;

                DASelljh da = new DASelljh();

                page = da.pageQueryFj(dbBase, page, this.self.Params);

                json.Data = page.ToJson();
                json.RecordCount = page.RecordCount;
            }

            return json;
        }

        /// <summary>
        /// 批量打印
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.print.sell.ygsfj.get", "打印装箱单")]
        public CloudDataEntity GetPrintPlanTenSizeTable()
        {
            CloudDataEntity json = new CloudDataEntity();

            // The company name is read from the master database before the business connection
            // opens. It is printed in the packing list header.
            string companyName = "";
            using (DbMaster dbMaster = this.self.GetDbMaster())
            {
                BLSystem blsys = new BLSystem();
                companyName = blsys.CompanyName(dbMaster);
            }

            #region  创建临时表

            using (DbBase db = this.self.GetDbBase())
            {
                // The id parameter holds a JSON object whose id and code fields select the
                // document to print.
                string id = JsonHelper.JsonToDbObject(this.self.Params["id"].Value).GetString("id");
                string code = JsonHelper.JsonToDbObject(this.self.Params["id"].Value).GetString("code");

                string u1 ="";

                // A code containing "FH" prints from u_selljh and one containing "PF" from u_sell.
                // If both appear, the later check wins and u_sell is used.
                if (code.Contains("FH"))
                {
                    u1 = "u_selljh";
                }
                if (code.Contains("PF"))
                {
                    u1 = "u_sell";
                }

                // The main and line tables share one temp name with suffixes M and S. The caller
                // gets both names back to build the print.
                string main = this.self.GetTempTable + "M";
                string fen = this.self.GetTempTable + "S";

                // The user's menu rights decide whether cost and price columns are filled.
                bool showCost = this.self.GetMenuPower.byViewcost;
                bool showPirce = this.self.GetMenuPower.byViewpirce;
                DASelljh da = new DASelljh();
                da.GetPrintTmBoxTenSizeTable(db, main, fen, id, companyName, showCost, showPirce, u1);

                DbObject obj = new DbObject();
                obj.Add("main_table", main);
                obj.Add("sub_table", fen);

                json.Data = JsonHelper.ModelToJson(obj);
            }

            #endregion

            return json;
        }

        /// <summary>
        /// 上传单据到WMS
        /// </summary>
        [ApiAttr("business.quota.selljh.ygs.upload", "上传捡货信息到分拣系统")]
        public void UploadYgsSellFj()
        {
            using (DbBase db = this.self.GetDbBase())
            {
                DASelljh da = new DASelljh();
                // Pending entries come from the log database. Each entry's cz_id names a document
                // and its type picks the table.
                var list = get_sell(this.self);

                string bill_type = "";

                foreach (var v in list)
                {
                    if (v.GetString("type") == "合并捡货单")
                    {
                        bill_type = "u_selljh";
                    }
                    else
                    {
                        bill_type = "u_sell";
                    }

                    // bill_type is set again on every row, so each upload reads lines from the
                    // table that matches that row's type.
                    DbArray l = da.Get_SellSub(db, v.GetString("cz_id"), bill_type);


                    List<usell> us = new List<usell>();

                    //增加单据
                    foreach (DbObject v2 in l)
                    {
                        // One record per line: qty and oqty both carry the line quantity, snumber
                        // and cnumber both carry the document code, and state is fixed at 5.
                        var a = new usell()
                        {
                            fromsite = v2.GetString("setdepotid"),
                            tosite = v2.GetString("getdepotid"),
                            transite = "",
                            style = v2.GetString("styleid"),
                            color = v2.GetString("colorid"),
                            size = v2.GetString("sizeid"),
                            qty = v2.GetInt32("qty"),
                            oqty = v2.GetInt32("qty"),
                            state = 5,
                            snumber = v2.GetString("code"),
                            cnumber = v2.GetString("code"),
                            store_rel_type = v2.GetString("salestype"),
                            shipment_type = v2.GetString("selltype"),
                            action = "",
                            modified_at = this.self.GetDate,
                            modified_by = v2.GetString("cr_name"),
                            created_by = v2.GetString("cr_name"),
                            created_at = this.self.GetDate,
                        };
                        us.Add(a);
                    }

                    // Each document is posted separately, so a failure affects only that
                    // document's status.
                    var result = new dat() { data = us };

                    var result2 = doPost(this.self, JsonHelper.ModelToJson(result));


                    // A failed post sets the document's wms status to 3. A successful one sets it
                    // to 2, sets its state to 1 and marks the log entry by its id and cz_id.
                    if (!result2.Success)
                    {
                        da.updatewmsstates(db, 3, v.GetString("cz_id"), bill_type);
                    }
                    else
                    {

                        da.updatewmsstates(db, 2, v.GetString("cz_id"), bill_type);

                        da.editStates(db, 1, v.GetString("cz_id"));

                        updatalogsell(this.self, v.GetString("id"), v.GetString("cz_id"));
                    }
                }
            }
        }

        /// <summary>
        /// 上传记录
        /// </summary>
        /// <param name="dt3"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        private  DbArray UploadYgsSell(DataTable dt3, DbArray list)
        {
            // Same mapping as UploadYgsSellFj, but driven by dt3 from IntoSellJh. It also writes
            // each result into the response rows.
            using (DbBase db = this.self.GetDbBase())
            {
                DASelljh da = new DASelljh();

                string bill_type = "";

                foreach (DataRow v in dt3.Rows)
                {
                    if (v["type"].ToString() == "合并捡货单")
                    {
                        bill_type = "u_selljh";
                    }
                    else
                    {
                        bill_type = "u_sell";
                    }
                    DbArray l = da.Get_SellSub(db, v["id"].ToString(), bill_type);

                    List<usell> us = new List<usell>();

                    //增加单据
                    foreach (DbObject v2 in l)
                    {
                        var a = new usell()
                        {
                            fromsite = v2.GetString("setdepotid"),
                            tosite = v2.GetString("getdepotid"),
                            transite = "",
                            style = v2.GetString("styleid"),
                            color = v2.GetString("colorid"),
                            size = v2.GetString("sizeid"),
                            qty = v2.GetInt32("qty"),
                            oqty = v2.GetInt32("qty"),
                            state = 5,
                            snumber = v2.GetString("code"),
                            cnumber = v2.GetString("code"),
                            store_rel_type = v2.GetString("salestype"),
                            shipment_type = v2.GetString("selltype"),
                            action = "",
                            modified_at = this.self.GetDate,
                            modified_by = v2.GetString("cr_name"),
                            created_by = v2.GetString("cr_name"),
                            created_at = this.self.GetDate,
                        };
                        us.Add(a);
                    }

                    var result = new dat() { data = us };

                    var result2 = doPost(this.self, JsonHelper.ModelToJson(result));


                    // On failure the document is also written to the upload log through AddLogFj,
                    // with its id and type.
                    if (!result2.Success)
                    {
                        AddLogFj(this.self, v["id"].ToString(), v["type"].ToString());

                        // A merged bill's result goes to every source row whose cz_id equals the
                        // bill id. That link exists here because the caller requires P1022007.
                        if (v["type"].ToString() == "合并捡货单")
                        {
                            foreach (var s in list)
                            {
                                if (s.GetString("cz_id") == v["id"].ToString())
                                {
                                    s.Set("info", "已合并|数据上传分拣系统失败！");
                                }
                            }
                        }
                        else
                        {
                            // An unmerged document is matched on its own id; Single throws unless
                            // exactly one row matches.
                            DbObject x = list.Single(j => j.GetString("id") == v["id"].ToString());
                            x.Set("info", "未合并|数据上传分拣系统失败！");
                        }

                        da.updatewmsstates(db, 3, v["id"].ToString(), bill_type);
                    }
                    else
                    {

                        // On success the message becomes, for example, "未合并|数据上传分拣系统成功！" for an
                        // unmerged document, and the row's wms status is set to 2.
                        if (v["type"].ToString() == "合并捡货单")
                        {
                            foreach (var s in list)
                            {
                                if (s.GetString("cz_id") == v["id"].ToString())
                                {
                                    s.Set("info", "已合并|数据上传分拣系统成功！");
                                }
                            }
                        }
                        else
                        {
                            DbObject x = list.Single(j => j.GetString("id") == v["id"].ToString());
                            x.Set("info", "未合并|数据上传分拣系统成功！");
                        }
                        da.updatewmsstates(db, 2, v["id"].ToString(), bill_type);

                        da.editStates(db, 1, v["id"].ToString());
                    }
                }

                return list;
            }
        }

        #region  读取外面数据上传上去

        /// <summary>
        /// 使用http插件请求接口
        /// </summary>
        /// <param name="self"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private CloudDataEntity2 doPost(BaseBusiness self, string args)
        {
            // The log starts as status 0, and the request's outcome below decides its final
            // status, parameters and result.
            API_LogMsg log = new API_LogMsg("上传捡货单到分拣", 0, "", "");
            CloudDataEntity2 result = new CloudDataEntity2();

            //验证接口地址
            if (string.IsNullOrEmpty(ConfigHelper.GetValue("o_fjurl")))
            {
                log.status = -1;
                log.ApiResult = "分拣系统o_fjurl接口地址未设置！";
            }

            DotNet.Utilities.HttpHelper httpHelper = new DotNet.Utilities.HttpHelper();
            DotNet.Utilities.HttpItem httpItem = new DotNet.Utilities.HttpItem()
            {
                URL = ConfigHelper.GetValue("o_fjurl"),//URL     必需项    
                Method = "post",//URL     可选项 默认为Get   
                Postdata = args,
                ContentType = "application/json",
                Timeout = 10000000,//连接超时时间     可选项默认为100000   
                ReadWriteTimeout = 10000000,//写入Post数据超时时间     可选项默认为30000   
                PostEncoding = Encoding.UTF8,
                Encoding = Encoding.UTF8,
                KeepAlive = false,
            };

            // The tsp header and the hashed User-Token are built from the same timestamp. The
            // token is a 32-character MD5 of a fixed string ending in that timestamp.
            string timestamp = GetTimeStamp().ToString();

            httpItem.Header.Add("tsp", timestamp);
            httpItem.Header.Add("User-Token", Cloud.Public.Helper.MD5Helper.Encrypt32("UserSecret=YOUR_USER_SECRET&Tsp=" + timestamp));

            DotNet.Utilities.HttpResult httpResult = httpHelper.GetHtml(httpItem);

            // Only HTTP 200 counts as success. Any other status returns the response body as
            // MessageInfo.
            if (httpResult.StatusCode == HttpStatusCode.OK)
            {
                string res = JsonHelper.ModelToJson(httpResult.Html);
                log.status = 0;
                log.ApiParam = args;
                log.ApiResult = httpResult.Html;
                result.Success = true;

            }
            else
            {
                log.status = -1;
                log.ApiParam = args;
                log.ApiResult = httpResult.Html;
                result.Success = false;
                result.MessageInfo = httpResult.Html;
            }

            // Both outcomes are logged with the posted JSON and the raw response.
            AddLog(self, log);

            return result;
        }

        /// <summary>
        /// 时间戳
        /// </summary>
        /// <returns></returns>
        private static int GetTimeStamp()
        {
            // Whole seconds since 1970-01-01 UTC; a time 100.9 seconds after the epoch gives 100
            // because the cast truncates.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

            return (int)ts.TotalSeconds;
        }

        /// <summary>
        /// 请求日志
        /// </summary>
        /// <param name="log_self"></param>
        /// <param name="log"></param>
        private void AddLog(BaseBusiness log_self, API_LogMsg log)
        {
            // Maps the log message onto the log table: ApiID to business_id, ApiCode to
            // business_code, ApiParam to remark and ApiResult to ErrorInfo.
            using (DbLog dbLog = log_self.GetDbLog())
            {
                DASelljh da = new DASelljh();

                var adl = new
                {
                    typename = log.typename,
                    status = log.status,
                    business_id = log.ApiID,
                    business_code = log.ApiCode,
                    remark = log.ApiParam,
                    ErrorInfo = log.ApiResult
                };

                da.AddLog(dbLog, adl);
            }
        }

        /// <summary>
        /// 上传分拣系统日志
        /// </summary>
        /// <param name="log_self"></param>
        /// <param name="cz_id"></param>
        /// <param name="type"></param>
        private void AddLogFj(BaseBusiness log_self, string cz_id, string type)
        {
            // Each failed document gets a new entry with chk_sure 0, its type and the current
            // date.
            using (DbLog dbLog = log_self.GetDbLog())
            {
                DASelljh da = new DASelljh();

                var adl = new
                {
                    id = this.self.NewId,
                    cz_id = cz_id,
                    chk_sure = 0,
                    type = type,
                    date = this.self.GetDate
                };

                da.AddLogFj(dbLog, adl);
            }
        }

        /// <summary>
        /// The pending upload entries are read from the log database, not from the business
        /// database.
        /// </summary>
        private DbArray get_sell(BaseBusiness log_self)
        {
            using (DbLog dbLog = log_self.GetDbLog())
            {
                DASelljh da = new DASelljh();

                return da.Get_Sell(dbLog);
            }
        }

        /// <summary>
        /// One sorting-system line per style, color and size. The property names are serialized as
        /// written, so they form the JSON field names.
        /// </summary>
        private class usell
        {
            public string fromsite { get; set; }
            public string tosite { get; set; }
            public string transite { get; set; }

            public string style { get; set; }
            public string color { get; set; }
            public string size { get; set; }
            public int qty { get; set; }
            public int oqty { get; set; }
            public int state { get; set; }
            public string snumber { get; set; }
            public string cnumber { get; set; }
            public string store_rel_type { get; set; }
            public string shipment_type { get; set; }
            public string action { get; set; }
            public DateTime modified_at { get; set; }
            public string modified_by { get; set; }
            public string created_by { get; set; }
            public DateTime created_at { get; set; }
        }

        /// <summary>
        /// Wraps the lines so the posted JSON body is an object with a single data array.
        /// </summary>
        private class dat
        {
            public List<usell> data { get; set; }
        }

        /// <summary>
        /// Marks the log entry for this id and cz_id once its upload has succeeded.
        /// </summary>
        private void updatalogsell(BaseBusiness log_self, string id, string cz_id)
        {
            using (DbLog dbLog = log_self.GetDbLog())
            {
                DASelljh da = new DASelljh();

                da.updatalogsell(dbLog, id, cz_id);
            }
        }

        #endregion

        #endregion
    }
}

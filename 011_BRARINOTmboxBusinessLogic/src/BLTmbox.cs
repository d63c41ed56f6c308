/*
 * Serves packing-list (box) requests as API endpoints: quantity checks, queries, creating, editing
 * and deleting box headers and their detail lines, scanning by box, setting the confirmation state
 * and a difference report. Each method reads request values through self, opens a DbBase from self
 * and hands the SQL work to DATmbox, with DATmboxInputSell used for some summary and take-info
 * updates. Add, Edit, Del and ItemAdd first ask ExistsFormChksure whether the referenced document
 * (cz_id with dtype) is audited and raise a message if it is. Creating or deleting a header moves
 * that document's box counter by +1 or -1 inside the same transaction, and detail changes refresh
 * box totals through refreshSummarySub, updateBoxSummary or editBoxNums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Tmbox.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess;
using System.Data;
namespace BRARINO.Tmbox.BusinessLogic
{
    /// <summary>
    /// Groups the packing endpoints; each public method is reached through the key in its ApiAttr.
    /// </summary>
    [ApiAttr("单据业务-装箱业务-业务处理")]
    public class BLTmbox:BaseBusiness
    {
        /// <summary>
        /// Rejects a scan whose quantity would push the packed total past the reference quantity,
        /// and returns an empty entity when the check passes or is skipped.
        /// </summary>
        [ApiAttr("business.tmbox.nums.check.get", "检查装箱数量是否超出")]
        public CloudDataEntity CheckBoxNums()
        { 
            var msg = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                // code is the box header key passed to getBoxItem, and clothing_id selects the
                // item line passed to getNumsAndRefNums.
                string sell_code = self.Get("code").Value;
                string clothing_id = self.Get("clothing_id").Value;
                int input_nums = self.Get("nums").AsInt32;

                DATmbox da = new DATmbox();
                DbObject sellbox = da.getBoxItem(db, sell_code);

                // The audited check uses the reference document and type stored on the box header,
                // not values sent by the caller.
                if (da.ExistsFormChksure(db, sellbox.GetString("cz_id"), sellbox.GetInt32("dtype")))
                {
                    base.Self.ShowRaiseMessage("单据已审核，不允许此操作！");
                }

                

                // For menu 1020109, the quantity check is skipped when setting P1003018 holds this
                // exact text and the caller did not set filter_outargs; the caller gets the empty
                // entity back.
                if (self.MenuId == 1020109)
                {
                    bool filter_outargs = self.Get("filter_outargs").AsBoolean;

                    if (self.SystemParams.GetString("P1003018") == "明细超出通知数量范围可审核" && filter_outargs == false)
                    {
                        return msg;
                    }
                }

                // Same bypass for menu 1022007, but controlled by the boolean setting P1002020.
                if (self.MenuId == 1022007)
                {
                    bool filter_outargs = self.Get("filter_outargs").AsBoolean;

                    if (self.SystemParams.GetBoolean("P1002020") && filter_outargs == false)
                    {
                        return msg;
                    }
                }

                // znums is the quantity already packed and ref_nums the allowed reference quantity
                // for this item.
                DbObject check = da.getNumsAndRefNums(db, sell_code, clothing_id);

                // Example: ref_nums 10, znums 8, nums 3 gives 11 > 10 and throws; nums 2 gives
                // exactly 10 and passes, so reaching the limit is allowed.
                if (check.GetInt32("znums") + input_nums > check.GetInt32("ref_nums"))
                {
                    throw new ResultException(string.Format("参照数量【{0}】已装箱【{1}】本次装箱【{2}】超出，如有多人扫描请重新刷新单据！", check.GetString("ref_nums"), check.GetString("znums"), input_nums.ToString()));
                }
            }
            // On success no data is set, so callers treat the absence of an exception as approval.
            return msg;
        }


        [ApiAttr("business.tmbox.list.get", "查询装箱单")]
        public CloudDataEntity Query()
        { 
            // code is the reference document id and is required before any database work starts.
            string id = self.Get("code").Value;
            self.CheckStringParams("参照单据", id);

            var msg = new CloudDataEntity();

                using (DbBase db = this.self.GetDbBase())
                {
                    DATmbox da = new DATmbox();
                    // The DbArray rows from DATmbox.query are returned unchanged as JSON.
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.query(db, id));
                }
            
            return msg;
        }

        [ApiAttr("business.tmbox.item.add", "添加装箱单")]
        public CloudDataEntity Add()
        {
            // Creates a new box header for a reference document and returns the inserted row.
            var msg = new CloudDataEntity();
            
                using (DbBase db = this.self.GetDbBase())
                {
                    // In the request body, id is the reference document id and code becomes the
                    // header's sellbox value.
                    DbObject dbObject = this.self.GetDbObject;
                    self.CheckStringParams("单据编号", dbObject.GetString("id"));

                    DASystemFormBill tb = new DASystemFormBill();
                    DATmbox da = new DATmbox();
                    // The same new id serves as the row key and as the seed for GetID, which
                    // assigns the scan document number for this form type and user.
                    var id = this.self.NewId;
                    // New headers start with states, czbox_use and sell_boxs at zero, and
                    // czbox_code is fetched from getBox for the reference document.
                    var data = new
                    {
                        id = id,
                        states = 0,
                        czbox_id = tb.GetID(db, EnumFormType.发货装箱扫描, self.UserId, id),
                        sellbox = dbObject.GetString("code"),
                        cz_id = dbObject.GetString("id"),
                        czbox_code = da.getBox(db, dbObject.GetString("id")),
                        dtype = dbObject.GetInt32("dtype"),
                        depot_id = dbObject.GetValue("depot_id"),
                        czbox_use = 0,
                        sell_boxs = 0,
                        create_date = self.GetDate,
                        mdy_user = self.UserName
                    };

                    if (da.ExistsFormChksure(db, data.cz_id, data.dtype))
                    {
                        base.Self.ShowRaiseMessage("单据已审核，不允许此操作！");
                    }

                    // The header insert and the counter change run in one transaction, so the
                    // reference document's box count cannot drift from the number of header rows.
                    db.BeginTransaction();
                    da.add(db, data);

                    // box_count 1 adds one box to the reference document's counter; Del passes -1
                    // to undo it.
                    da.addBoxCount(db, new
                    {
                        code = dbObject.GetString("id"),
                        states = 0,
                        box_nums = 0,
                        prn_count = 0,
                        tz_name = self.UserName,
                        tz_date = self.GetDate,
                        box_count = 1
                    });

                    db.Commit();
                    // The new row is read back after the commit through queryItem, by the
                    // generated id.
                    msg.Data = JsonHelper.ModelToJson<DataTable>(da.queryItem(db, data.id));

                }
         
            return msg;
        }

        [ApiAttr("business.tmbox.item.edit", "编辑装箱单")]
        public void Edit()
        {
            // Updates a box header's editable fields; failures surface as ResultException or a
            // raised message.
            var msg = new CloudDataEntity();
           
                using (DbBase db = this.self.GetDbBase())
                {
                    DbObject dbObject = this.self.GetDbObject;
                    self.CheckStringParams("单据编号", dbObject.GetString("id"));
                    DATmbox da = new DATmbox();

                    // Here id is the box header id, not the reference document id.
                    DbObject box = da.getBoxItem(db, dbObject.GetString("id"));
                    if (box.IsEmpty())
                    {
                        throw new ResultException("装箱单已删除，不允许此操作！");
                    }
                    // A positive sellbox in the request replaces the stored one; a missing or zero
                    // value keeps it, e.g. request 0 with stored 5 keeps 5.
                    int sellbox = (dbObject.ContainsKey("sellbox") && dbObject.GetInt32("sellbox") > 0) ? dbObject.GetInt32("sellbox") : box.GetInt32("sellbox");

                    var data = new{
                        czbox_id = dbObject.GetString("czbox_id"),
                        czbox_use = dbObject.GetBoolean("czbox_use"),
                        sellbox = sellbox,
                        comment = dbObject.GetString("comment"),
                        mdy_date = self.GetDate,
                        mdy_user = self.UserName,
                        get_sure = dbObject.GetValue("get_sure"),
                        get_msg = dbObject.GetValue("get_msg"),
                        getsure_name = dbObject.GetValue("getsure_name"),
                        getsure_date = dbObject.GetValue("getsure_date"),
                    };

                    // The box number must be unique among the other headers of the same reference
                    // document; the header being edited is excluded by its own id.
                    if (da.existsSellBox(db, box.GetString("cz_id"), data.sellbox, box.GetString("id")))
                    {
                        self.ShowRaiseMessage("箱号重复，不允许此操作！");
                    }

                    if (da.ExistsFormChksure(db, box.GetString("cz_id"), box.GetInt32("dtype")))
                    {
                        base.Self.ShowRaiseMessage("单据已审核，不允许此操作！");
                    }


                    // The update is keyed by the request id, and every field in data is written,
                    // including the confirmation fields taken from the request.
                    da.edit(db, data, dbObject.GetString("id"));
                }
         
        }

        [ApiAttr("business.tmbox.item.del", "删除装箱单")]
        public void Del()
        {
            // Deletes a box header together with its scanned rows and lowers the reference
            // document's box count.
            var msg = new CloudDataEntity();
           
                using (DbBase db = this.self.GetDbBase())
                {
                    string id = this.self.Get("id").Value;
                    self.CheckStringParams("单据编号", id);
                    DATmbox da = new DATmbox();

                    DbObject box = da.getBoxItem(db, id);
                    if (box.IsEmpty())
                    {
                        throw new ResultException("装箱单已删除，不允许此操作！");
                    }

                    if (da.ExistsFormChksure(db, box.GetString("cz_id"), box.GetInt32("dtype")))
                    {
                        base.Self.ShowRaiseMessage("单据已审核，不允许此操作！");
                    }

                    // Both deletes and the counter decrement commit together, mirroring the single
                    // transaction in Add.
                    db.BeginTransaction();

                    // The header row goes first, then the rows delformlist removes for this box
                    // id.
                    da.del(db, id);
                    da.delformlist(db, id);

                    // box_count -1 reverses the +1 applied when the header was created, keyed by
                    // the header's cz_id.
                    da.addBoxCount(db, new
                    {
                        code = box.GetString("cz_id"),
                        states = 0,
                        box_nums = 0,
                        prn_count = 0,
                        tz_name = self.UserName,
                        tz_date = self.GetDate,
                        box_count = -1
                    });

                    db.Commit();
                }
         
        }

        [ApiAttr("business.tmbox.sub.add", "添加装箱单明细")]
        public void AddSub()
        {
            
                // Inserts one detail line and then recomputes the summary of the box named by
                // code, without the audited or confirmed checks.
                using (DbBase db = this.self.GetDbBase())
                {
                    DbObject dbObject = this.self.GetDbObject;
                    this.self.CheckStringParams("单据编号", dbObject.GetString("code"));
                    // The request's code and clothing_id are stored as tm_id and style_id; nums
                    // defaults through GetInt32.
                    var data = new
                    {
                        id = dbObject.GetString("id"),
                        tm_id = dbObject.GetValue("code"),
                        style_id = dbObject.GetValue("clothing_id"),
                        nums = dbObject.GetInt32("nums")
                    };

                    var da = new DATmbox();
                    da.addsub(db, data);

                    var da2 = new DATmboxInputSell();
                    da2.updateBoxSummary(db, dbObject.GetString("code"));
                }
         
        }

        [ApiAttr("business.tmbox.sub.item.add", "录入装箱单明细")]
        public void ItemAdd()
        {
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject obj = this.self.GetDbObject;
                this.self.CheckStringParams("单据编号", obj.GetString("code"));

                // The quantity comes from input_nums, not nums, unlike AddSub.
                var data = new
                {
                    id = obj.GetString("id"),
                    code = obj.GetString("code"),
                    clothing_id = obj.GetValue("clothing_id"),
                    nums = obj.GetInt32("input_nums")
                };

                DATmbox da = new DATmbox();

                // The box header is looked up by code so its reference document and confirmation
                // state can be checked.
                var obj2 = da.getBoxItem(db, data.code);
                if (da.ExistsFormChksure(db, obj2.GetString("cz_id"), obj2.GetInt32("dtype")))
                {
                    base.Self.ShowRaiseMessage("单据已审核，不允许此操作！");
                }

                // A box confirmed by someone (sure > 0) takes no more scans; the message names who
                // confirmed it.
                if (obj2.GetInt32("sure") > 0)
                {
                    self.ShowRaiseMessage(string.Format("装箱单已由 [{0}] 确认，不允许扫描！", obj2.GetString("sure_name")));
                }

                // The detail insert is committed on its own before the totals are touched, so the
                // scan is stored whether or not the later refresh succeeds.
                db.BeginTransaction();
                da.InputTmSub(db, data);
                db.Commit();

                // The totals refresh runs through BLThreadExecute on its own DbBase, since the
                // request's connection is disposed when the outer using block ends, which may be
                // before the work runs.
                BLThreadExecute bl = new BLThreadExecute("添加装箱明细后刷新合计",()=>{
                    using (DbBase threadDb = this.self.GetDbBase())
                    {
                        // editBoxNums adds the scanned quantity to the reference document's count,
                        // then refreshSummarySub recomputes this box's totals.
                        da.editBoxNums(threadDb, new
                        {
                            code = obj2.GetString("cz_id"),
                            nums = data.nums
                        });
                        da.refreshSummarySub(threadDb, obj.GetString("code"));
                    }
                
                });

                bl.Start();
            }
        }

        [ApiAttr("business.tmbox.sub.edit", "编辑装箱单明细")]
        public void EditSub()
        {
            
                using (DbBase db = this.self.GetDbBase())
                {
                    DbObject dbObject = this.self.GetDbObject;
                    string id = dbObject.GetString("id");
                    this.self.CheckStringParams("id", id);

                    var data = new
                    {
                        nums = dbObject.GetInt32("nums"),
                    };

                    var da = new DATmbox();
                    da.editsub(db, data, id);
                }
          
        }

        [ApiAttr("business.tmbox.sub.get", "查询装箱单明细")]
        public CloudDataEntity GetSub()
        {
            var msg = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                var code = self.Get("code").Value;
                this.self.CheckStringParams("单据编号", code);
                var cz_id = self.Get("cz_id").Value;
                this.self.CheckStringParams("参照单据", cz_id);
                var da = new DATmbox();
                msg.Data = JsonHelper.ModelToJson<DataTable>(da.getSub(db, code, cz_id));

            }
            return msg;
        }

        [ApiAttr("business.tmbox.sub.del", "删除装箱单明细")]
        public void DelSub()
        {
            using (DbBase db = this.self.GetDbBase())
            {
                var id = self.Get("id").Value;
                this.self.CheckStringParams("明细id",id);
                var da = new DATmbox();
                da.delsubItem(db, id);
            }
        }
        [ApiAttr("business.tmbox.czbox.get", "按箱扫描")]
        public CloudDataEntity AddczBox()
        {
            var msg = new CloudDataEntity();
            string id = self.Get("id").Value;
            string boxid = self.Get("boxid").Value;
            string czbox_code = self.Get("code").Value;
            this.self.CheckStringParams("装箱单号", id);
            this.self.CheckStringParams("箱号", boxid);

            using (DbBase db = this.self.GetDbBase())
            {
                DATmbox da = new DATmbox();
                DATmboxInputSell da2 = new DATmboxInputSell();

                // Order matters: checkczBox validates first, then the detail rows and the box
                // record are added, all reading options from self.Params.
                da.checkczBox(db, id, boxid, self.Params);
                da.addczboxSub(db, id, boxid, self.Params);
                da.addczBox(db, id, boxid, self.Params);


                // With filter_czbox_del set, the box's state records are removed instead of added,
                // so the same endpoint also handles un-scanning.
                if (self.Params.CheckParameter("filter_czbox_del"))
                {
                    da.delStates(db, id, boxid);
                }
                else
                {
                    da.addStates(db, id, boxid, self.Params);
                }

                // Records who took the box and when, keyed by the code parameter.
                da2.UpdateBoxTakeInfo(db, new
                {
                    take_name = self.UserName,
                    take_date = self.GetDate,
                    code = czbox_code
                });

                // refreshSummarySub recomputes the packing list totals and returns the total,
                // which the caller receives as RecordCount.
                var total = da.refreshSummarySub(db, id);

                db.Commit();

                msg.RecordCount = total;
            }

            return msg;
        }

        [ApiAttr("business.tmbox.detail.query", "查询单据的箱信息")]
        public CloudDataEntity QueryBoxInfo()
        {
            string id = self.Get("id").Value;//参照单据
            string type = self.Get("type").Value;
            string check = self.Get("check").Value;
            self.CheckStringParams("参照单据", id);

            var msg = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DATmbox da = new DATmbox();
                // Type "1" takes only the document id; types "2" to "9" also receive the request
                // parameters and the check value. Any other type leaves Data unset, so an empty
                // result is returned.
                if (type.Equals("1"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo1(db, id));
                }
                else if (type.Equals("2"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo2(db, id, self.Params, check));
                }
                else if (type.Equals("3"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo3(db, id, self.Params, check));
                }
                else if (type.Equals("4"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo4(db, id, self.Params, check));
                }
                else if (type.Equals("5"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo5(db, id, self.Params, check));
                }
                else if (type.Equals("6"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo6(db, id, self.Params, check));
                }
                else if (type.Equals("7"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo7(db, id, self.Params, check));
                }
                else if (type.Equals("8"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo8(db, id, self.Params, check));
                }
                else if (type.Equals("9"))
                {
                    msg.Data = JsonHelper.ModelToJson<DbArray>(da.QueryBoxInfo9(db, id, self.Params, check));
                }
            }
            return msg;
        }

        [ApiAttr("business.tmbox.item.states.edit", "编辑装箱单确认状态")]
        public void EditStates()
        {
            // The box id comes from the request body, while states is read as a separate
            // parameter.
            DbObject obj = self.GetDbObject;
            int states = self.Get("states").AsInt32;
            
            string id = obj.GetString("id");
            if (string.IsNullOrWhiteSpace(id))
            {
                self.ShowRaiseMessage("装箱单号不能为空！");
            }
            using (DbBase db = this.self.GetDbBase())
            {
                DATmbox da = new DATmbox();
                var box = da.getBoxItem(db, id);
                if (box.IsEmpty())
                {
                    self.ShowRaiseMessage("装箱单已删除，不允许此操作！");
                }

                // Confirming an already confirmed box is refused, naming the current confirmer;
                // unconfirming has no such check.
                if (states == 1)
                {
                    if (box.GetInt32("sure") > 0)
                    {
                        self.ShowRaiseMessage(string.Format("装箱单已被 [{0}] 确认，不允许此操作！ ", box.GetString("sure_name")));
                    }
                }

                if (states == 1)
                {
                    // Confirmation stores sure = 1 with the current user's id, name and time.
                    db.Update("u_tmbox", new
                    {
                        sure = 1, 
                        operator_id=self.UserId,
                        operator_name = self.UserName,
                        operator_time = self.GetDate
                    }, new { id = id });
                }
                else
                {

                    // Unconfirming resets sure to 0 and writes NULL to the three operator fields,
                    // so no stale confirmer remains.
                    db.Update("u_tmbox", new
                    {
                       sure = 0,
                       operator_id = DBNull.Value, 
                        operator_name=DBNull.Value,
                       operator_time = DBNull.Value
                    }, new { id = id });
                }
            }
        }


        [ApiAttr("business.tmbox.list.clothbox.get", "按唯一查找所在的箱")]
        public CloudDataEntity GetClothBox()
        {
            CloudDataEntity msg = new CloudDataEntity();
            string order_id = self.Get("cz_id").AsString;
            if (string.IsNullOrWhiteSpace(order_id))
            {
                self.ShowRaiseMessage("参照单据不能为空！");
            }
            string clothingid = self.Get("clothingid").AsString;
            using (DbLabel db = this.self.GetDbLabel())
            {
                // TOP 1 returns a single row even if the item appears more than once; with no
                // match the returned object is empty.
                string sql = @"SELECT top 1 * FROM [dbo].[tm_formlist]
WHERE code = @cz_id AND tmid = @clothingid;";

                DbObject box = db.QueryItem(sql, new { cz_id = order_id, clothingid });
                msg.Data = JsonHelper.AsJson(box);
            }
            return msg;
        }

        /// <summary>
        /// 查询装箱差异明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.tmbox.sub.diff.get", "查询装箱差异明细")]
        public CloudDataEntity Querytmboxsubdiff()
        {
            // Builds the list of item units still missing from boxes for a reference document,
            // adding placeholder rows for quantities not yet scanned.
            var msg = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DATmbox da = new DATmbox();
                string code = self.Get("code").Value;
                string temp = this.self.GetTempTable;
                self.CheckStringParams("参照单据", code);

                DbArray result = new DbArray();
                // Selects items whose ordered quantity (both sales detail tables) minus the
                // quantity packed in this document's boxes is not zero; e.g. 5 ordered and 3
                // packed gives 2, so the item is listed.
                DbArray query_form = db.Query(@"SELECT clothing_id FROM
(SELECT clothing_id,nums FROM dbo.u_sellsub WHERE code=@code
UNION ALL SELECT clothing_id,nums FROM dbo.u_selljhsub WHERE code=@code
UNION ALL SELECT b.clothing_id,-b.nums FROM dbo.u_tmbox a,dbo.u_tmboxsub b WHERE a.id=b.code AND a.cz_id=@code) t
GROUP BY clothing_id HAVING SUM(ISNULL(nums,0))<>0", new { code });
                // Joins the item ids into a quoted, comma-separated list such as 'A','B'; with no
                // differences the list stays empty.
                string styledpc = "";
                query_form.ForEach(x => { styledpc += "'"+x.GetString("clothing_id") + "'," ;});
                styledpc = styledpc.TrimEnd(',');
                // array holds the scanned unit rows, and array2 the expected lines with their nums
                // per code and item.
                DbArray array = da.Querytmboxsubdiff(db, code, styledpc);
                DbArray array2 = da.Querytmboxsubdiff2(db, code, styledpc);

                // For each expected line, the matching scanned rows are counted by code and
                // clothingid.
                foreach (DbObject ls in array2)
                {
                    DbObject model = new DbObject();

                    var query = array.Where(x => x.GetString("code") == ls.GetString("code") && x.GetString("clothingid") == ls.GetString("clothingid")).Count();
                    // When fewer units were scanned than expected, entries with num 1, an empty
                    // tmid and tm_id 0 are appended until the count reaches nums; e.g. nums 3 with
                    // 1 scanned appends two.
                    if (query < ls.GetInt32("nums"))
                    {
                        for (int i = query; i < ls.GetInt32("nums"); i++)
                        {
                            model.Set("code", ls.GetString("code"));
                            model.Set("clothingid", ls.GetString("clothingid"));
                            model.Set("styleid", ls.GetString("styleid"));
                            model.Set("style_name", ls.GetString("style_name"));
                            model.Set("colorid", ls.GetString("colorid"));
                            model.Set("colorname", ls.GetString("colorname"));
                            model.Set("sizeid", ls.GetString("sizeid"));
                            model.Set("tmid", "");
                            model.Set("box_id", ls.GetString("box_id"));
                            model.Set("boxsub_id", ls.GetString("boxsub_id"));
                            model.Set("tm_id", 0);
                            model.Set("clothing_id", ls.GetString("clothing_id"));
                            model.Set("num", 1);
                            array.Add(model);
                        }
                    }
                }
                result = array;

                // The scanned rows and the appended entries go back together in one array.
                msg.Data = JsonHelper.ModelToJson(result);
            }
            return msg;
        }

        /// <summary>
        /// 修改装箱单明细
        /// </summary>
        [ApiAttr("business.tmbox.sub.diff.update", "修改装箱单明细")]
        public void UpdateSub()
        {
            // Assigns an item code to a detail line, then refreshes its box totals and lowers the
            // sales document count by one.
            using (DbBase db = this.self.GetDbBase())
            {
                DbObject dbObject = this.self.GetDbObject;
                string boxid = dbObject.GetString("box_id");
                string id = dbObject.GetString("boxsub_id");
                string tmid = dbObject.GetString("tm_id");
                string sell_id = dbObject.GetString("sell_id");

                DATmbox da = new DATmbox();
                // updatesub writes tm_id onto the detail row boxsub_id; box_id is then used to
                // recompute that box's totals.
                da.updatesub(db,id,tmid);
                da.refreshSummarySub(db, boxid);
                // nums -1 takes one unit off the count of the document given by sell_id.
                da.editBoxNums(db, new
                {
                    code = sell_id,
                    nums = -1
                });
            }
        }
    }
}

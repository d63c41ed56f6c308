/*
 * Serves the packing-box API for shipping and pick documents. It builds reference lines for a
 * document, maps a scanned barcode to a style id with Redis checked before the database, copies
 * document lines into a box, applies single scans to box lines, and takes a bulk upload from a
 * PDA. Each endpoint reads its inputs from self, opens its own DbBase and leaves the SQL to
 * DATmboxInputSell and DATmbox. Box changes follow one order: write the line, then refresh
 * quantities, taker name and date, and the box summary. The PDA upload may first create a shipping
 * document, then writes boxes and lines in one transaction, and only after the commit calls two
 * other endpoints for a document it created.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using BRARINO.Tmbox.DataAccess;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace BRARINO.Tmbox.BusinessLogic {
    [ApiAttr("装箱业务-捡货单-业务处理")]
    public class BLTmboxInputSell: BaseBusiness {

        /// <summary>
        /// Picks one of two reference-line builders. When getQuota finds no row for the document's
        /// cz_id, addRefsub gets only the code; otherwise addQuotaRefsub also gets the cz_id.
        /// </summary>
        [ApiAttr("business.tmbox.sell.ref.add", "发货单生成参照明细")]
        public void AddRefsub() {
            string code = self["code"].Value;
            self.CheckStringParams("单据编号", code, true, 301);

            using (DbBase db = self.GetDbBase()) {
                DATmboxInputSell da = new DATmboxInputSell();
                DbObject sell = da.getSell(db, code);
                string cz_id = sell.GetString("cz_id");
                DbObject quota = da.getQuota(db, cz_id);
                if (quota.IsEmpty()) {
                    da.addRefsub(db,code);
                } else {
                    da.addQuotaRefsub(db, code,cz_id);
                }
            }
        }

        [ApiAttr("business.tmbox.sell.clothing.get", "获取条码扫描对应的款号id")]
        public CloudDataEntity GetClothing() {
            CloudDataEntity result = new CloudDataEntity();
            string barcode = this.self["clothing"].Value;
            // Keys are scoped by base database name, e.g. base "db1" and barcode "6901234" give
            // "cloudstore.system.clothing:db1.styleid.6901234".
            string key = "cloudstore.system.clothing:" + CloudHelper.BaseDB() + ".styleid." + barcode;
            using (RedisHelper redis = new RedisHelper()) {
                // A cache hit returns at once without opening a database connection.
                if (redis.ExistsKey(key)) {
                    result.Data = redis.GetString(key);
                    return result;
                }
            }

            using (DbBase db = self.GetDbBase()) {
                DATmboxInputSell da = new DATmboxInputSell();
                result.Data = da.getClothingId(db, barcode);
            }

            // Only a non-blank id is cached, so a barcode the database does not know is queried
            // again on every call.
            if (!string.IsNullOrWhiteSpace(result.Data)) {
                using (RedisHelper redis = new RedisHelper()) {
                    redis.Set(key, result.Data);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the document's lines into the box, then stamps the taker's name and date on the
        /// document. The box summary is refreshed last so that it includes the copied lines.
        /// </summary>
        [ApiAttr("business.tmbox.sell.sub.copy", "读入发货明细到装箱单")]
        public void CopySubToTmbox() {
            string code = this.self["id"].Value;
            this.self.CheckStringParams("单据编号", code, true, 301);

            string boxid = this.self["boxid"].Value;
            this.self.CheckStringParams("装箱单号", boxid, true, 301);

            using (DbBase db = self.GetDbBase()) {
                DATmboxInputSell da = new DATmboxInputSell();
                da.copySubTobox(db, code, boxid);
                da.UpdateBoxTakeInfo(db, new {
                    take_name = self.UserName,
                    take_date=this.self.GetDate,
                    code = code
                });
                da.updateBoxSummary(db, boxid);
            }
        }

        /// <summary>
        /// Applies one scan to a box line. The guards read the box row found by the posted code: a
        /// missing box, an audited source document (found by the box's cz_id and dtype) and a box
        /// with sure &gt; 0 each raise a message. The line is written on the request connection,
        /// and the totals are refreshed afterwards on a separate worker.
        /// </summary>
        [ApiAttr("business.tmbox.sell.sub.edit", "编辑捡货装箱单明细")]
        public void EditSub() {
            using (DbBase db = self.GetDbBase()) {
                DATmboxInputSell da = new DATmboxInputSell();
                DbObject obj = this.self.GetDbObject;
                string boxid = obj.GetString("cz_id");       //装箱单id，葱值传进来的单据id

                DATmbox tma = new DATmbox();
                DbObject item = tma.getBoxItem(db, obj.GetString("code"));
                if (item.IsEmpty()) {
                    this.self.ShowRaiseMessage("装箱单已删除，请退出当前装箱界面重新打开！");
                }
                if (tma.ExistsFormChksure(db, item.GetString("cz_id"), item.GetInt32("dtype"))) {
                    this.Self.ShowRaiseMessage("单据已审核，不允许此操作！");
                }
                if (item.GetInt32("sure") > 0) {
                    this.self.ShowRaiseMessage(string.Format("装箱单已由 [{0}] 确认，不允许扫描！",
                        item.GetString("sure_name")));
                }

                string clothing_id = obj.GetString("clothing_id");
                int nums = obj.GetInt32("in_nums");
                // The cap is checked when filter_ref is posted or when the menu id is 1021012.
                // Both branches run the same query, so a request that matches both is checked
                // twice.
                if (this.self.Params.CheckParameter("filter_ref")) {
                    DATmbox bll = new DATmbox();
                    DbObject nu = bll.getNumsAndRefNums(db, boxid, clothing_id);
                    // Already packed plus this scan must not exceed the reference quantity, e.g.
                    // znums 8 + in_nums 3 = 11 > ref_nums 10 is rejected, while 8 + 2 = 10 passes.
                    if (nu.GetInt32("znums")+ nums > nu.GetInt32("ref_nums")) {
                        throw new ResultException(string.Format("参照数量【{0}】已装箱【{1}】本次装箱【{2}】超出，如有多人扫描请重新刷新单据！",
                            obj.GetString("ref_nums"), obj.GetString("znums"), nums.ToString()));
                    }
                }
                if (this.self.Params.MenuId == 1021012) {
                    DATmbox bll = new DATmbox();
                    DbObject nu = bll.getNumsAndRefNums(db, boxid, clothing_id);
                    if (nu.GetInt32("znums") + nums > nu.GetInt32("ref_nums")) {
                        throw new ResultException(string.Format("参照数量【{0}】已装箱【{1}】本次装箱【{2}】超出，如有多人扫描请重新刷新单据！",
                            obj.GetString("ref_nums"), obj.GetString("znums"), nums.ToString()));
                    }
                }
                da.editSub(db, new {
                    id = obj.GetString("id"),
                    code = obj.GetString("code"),
                    clothing_id = obj.GetString("clothing_id"),
                    nums = nums
                });
                // The lambda opens its own DbBase because the outer db is disposed when its using
                // block ends, which can happen before the work runs. editboxNums and
                // UpdateBoxTakeInfo target the source document (item's cz_id), while
                // updateBoxSummary targets the box code.
                BLThreadExecute bl = new BLThreadExecute("编辑捡货装箱单明细刷新合计", () => {
                    using (DbBase threadDb = self.GetDbBase()) {
                        da.editboxNums(threadDb, new {
                            nums = nums,
                            code = item.GetString("cz_id")
                        });
                        da.UpdateBoxTakeInfo(threadDb, new {
                            take_name = this.self.UserName,
                            take_date = this.self.GetDate,
                            code = item.GetString("cz_id")
                        });
                        da.updateBoxSummary(threadDb, obj.GetString("code"));
                    }
                });
                bl.Start();
            }
        }

        /// <summary>
        /// Takes a PDA upload of a picked shipment. obj's cz_id names the referenced document, and
        /// obj's id is the id to use if a shipping document has to be created. The steps from the
        /// duplicate-box check to the sellpick merge share one transaction on db.
        /// </summary>
        [ApiAttr("business.tmbox.sell.ref.add.pda", "发货拣货数据上传-PDA上传使用")]
        public CloudDataEntity AddTmboxPOS() {
            using (DbBase db = this.self.GetDbBase()) {
                CloudDataEntity result = new CloudDataEntity();
                DATmboxInputSell da = new DATmboxInputSell();
                DATmbox bll = new DATmbox();
                DASystemFormBill dalbill = new DASystemFormBill();

                DbObject obj = this.self.GetDbObject;
                string code = obj.GetString("cz_id");
                string num = "";
                DbArray items = JsonHelper.JsonToDbArray(this.self["tmbox_items"].Value);         //装箱数据
                DbArray subs = JsonHelper.JsonToDbArray(this.self["tmbox_subs"].Value);         //单据数据

                string sell_id = obj.GetString("id");
                DbObject sells = da.getsell(db, code);
                DbObject sells2 = da.getsell(db,sell_id); //单据此时应该不存在，但是变态
                // num becomes the document number written as cz_code on each box. It falls back to
                // the generated number, then to the posted cz_code.
                num = sells == null ? "" : sells.GetString("code");
                // A shipping document is created only when neither id finds a sell row and cz_code
                // lacks "FH".
                if (sells == null && sells2 == null && !obj.GetString("cz_code").Contains("FH")) { //如果参照的是配货单
                    // When system parameter P1002010 is set, creating a document here is refused
                    // and the upload fails.
                    if (SystemParamsHelper.GetParams().GetBoolean("P1002010")) {
                        throw new ResultException("商品发货单必须参照配货单");
                    }
                    DASystemFormBill dbll = new Cloud.Public.DataAccess.system.DASystemFormBill();
                    int state = 0;
                    // A new document number is drawn for the SELL_DEPOT_FH form type, tied to
                    // sell_id.
                    string newcode = dbll.GetID(db, Cloud.Public.Entity.EnumFormType.SELL_DEPOT_FH, self.UserId, sell_id);
                    num = newcode;
                    // The sending depot (setdepot_id) and the receiving depot (depot_id) each
                    // supply a merchant id for the new document.
                    string merchantid = db.QueryItem("select merchant_id from b_depot where id=@id", new { id = obj.GetString("setdepot_id") }).GetString("merchant_id");
                    string merchantid2 = db.QueryItem("select merchant_id from b_depot where id=@id", new { id = obj.GetString("depot_id") }).GetString("merchant_id");
                    // The new document starts with sure and checked at 0 and with its rates and
                    // flags zeroed. confirm and cf_name copy the creation date and creator name
                    // from obj.
                    var addparams = new {
                        id = sell_id,
                        sure = 0,
                        code = newcode,
                        selltype = obj.GetValue("selltype"),
                        salestype = obj.GetValue("salestype"),
                        @checked = state,
                        merchantid = merchantid,
                        setdepot_id = obj.GetString("setdepot_id"),
                        depot_id = obj.GetString("depot_id"),
                        merchantid2 = merchantid2,
                        set_date = obj.GetValue("set_date"),
                        get_date = obj.GetValue("get_date"),
                        cr_date = obj.GetString("cr_date"),
                        comment = obj.GetValue("comment"),
                        backrate = obj.GetValue("backrate"),
                        backdate = obj.GetValue("backdate"),
                        backmode = 0,
                        backdatetype = 0,
                        disrate = 0,
                        bankrate = 0,
                        otherrate = 0,
                        batch_type = 0,
                        ispost = 0,
                        isprint = 0,
                        isclose = 0,
                        type = 1,
                        confirm = obj.GetString("cr_date"),
                        cf_name = obj.GetString("cr_name"),
                    };
                        // With P1005004 set, CheckDepotForStore checks the sending depot before
                        // the insert, and a failing check raises the message that the sending
                        // location cannot be a store.
                        if (base.self.SystemParams.GetBoolean("P1005004")) {
                        var dSFormPublic = new Cloud.DataService.BusinessLogic.DSFormPublic();
                        if (!dSFormPublic.CheckDepotForStore(db, addparams.setdepot_id)) {
                            base.self.ShowRaiseMessage("发货地不能为店铺！");
                        }
                    }
                    da.addsell(db, addparams);
                    // From here code equals sell_id, and that equality is how the block after the
                    // commit recognises a document created by this call.
                    code = sell_id;
                }
                if (string.IsNullOrEmpty(num)) {
                    num = obj.GetString("cz_code");
                }
                db.BeginTransaction();

                // If a box already exists for the document, the transaction is rolled back and the
                // call returns Success false, so repeating an upload adds no second set of boxes.
                if(da.existTmbox(db, code)){
                    result.Success = false;
                    result.MessageInfo = "已存在拣货装箱单";
                    db.Rollback();
                    return result;
                }

                da.addRefsub(db, code);
                // Each uploaded box gets a new form number from GetID and a box id from getBox,
                // and starts with sums and nums at zero. The line loop below fills in the
                // quantities.
                foreach (DbObject item in items) { //添加装箱数据
                    var ImeiCode = new {
                        id = item.GetValue("id"),
                        menuid = 0,
                        code = dalbill.GetID(db, Cloud.Public.Entity.EnumFormType.INDEPOT_TM, self.UserId, item.GetString("id")),
                        cz_code = num,
                        cz_id = code,
                        boxid = bll.getBox(db,code),
                        dtype = item.GetInt32("dtype"),
                        depot_id = item.GetValue("depot_id"),
                        sums = 0,
                        nums = 0,
                        settime = this.self.GetDate,
                        cr_name = this.self.UserName
                    };
                    bll.add(db, ImeiCode);
                }
                int nums = 0;
                foreach (DbObject sub in subs) { //更新单据明细
                    // Lines with zero nums are skipped. Every other line is written and its box
                    // summary refreshed one line at a time.
                    if (sub.GetInt32("nums")==0) {
                        continue;
                    }
                    da.editSub(db, new {
                        id = sub.GetString("id"),
                        code = sub.GetString("code"),
                        clothing_id = sub.GetString("clothing_id"),
                        nums = sub.GetValue("nums")
                    });
                    da.updateBoxSummary(db, sub.GetString("code"));
                    nums += sub.GetInt32("nums");
                }
                da.editSellStates(db,2,code);
                db.Execute(@"
MERGE INTO u_sellpick AS t
USING
(
    SELECT ISNULL(SUM(bb.nums),0) as box_nums, COUNT(distinct aa.id) as box_count,@cz_id as code
    FROM u_tmbox aa INNER JOIN u_tmboxsub bb on aa.id=bb.code
    WHERE aa.cz_id=@cz_id
    GROUP BY aa.cz_id
) s ON(t.code=s.code)
WHEN MATCHED THEN UPDATE SET t.box_nums=s.box_nums,t.box_count=s.box_count,t.take_name=@take_name,t.take_date=@take_date;
", new { take_name = this.self.UserName, take_date = this.self.GetDate, cz_id = code });
                // Label usage rows go through a separate DbLabel connection, outside db's
                // transaction. Any exception in this block, including one from parsing
                // ucode_items, is caught here, and the upload goes on to commit.
                try {
                    DbArray ls = JsonHelper.JsonToDbArray(this.self["ucode_items"].Value);
                    if (ls != null) {
                        using (DbLabel dbLabel = this.self.GetDbLabel()) {
                              StringBuilder exsql=new StringBuilder();
                              foreach (DbObject item in ls) {
                                  // One insert per label is appended to a batch that adducodeuse
                                  // runs in a single call. Text values pass through SqlText, and
                                  // each row has nums 1 and menuid 1021003.
                                  exsql.Append(string.Format(@"insert into tm_formlist(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_date,cr_name)
                                             values({0},{1},'{2}','{3}','{4}','{5}',{6},'{7}','{8}');"
                        , this.self.NewId, 1021003, SqlText(item.GetString("code")), SqlText(item.GetString("tmid")),
                        SqlText(item.GetString("clothingid")), SqlText(item.GetString("clothing_id")), 1,
                        this.self.GetDate, SqlText(this.self.UserName)));
                              }
                              da.adducodeuse(dbLabel, exsql.ToString());
                        }
                    }
                } catch (Exception) {
                }
                
                db.Commit();
                if (code == sell_id) { //如果单据是自动生成的，处理配货单，称刷新合计价
                    // After the commit, two endpoints are invoked for the created document with
                    // menuid 1021002. A failed response raises its message, but the data committed
                    // above stays in place.
                    PostHelper ph1 = new PostHelper();
                    ph1.AddItem("id", code);
                    ph1.AddItem("menuid", "1021002");
                    var resp1 = ph1.Invoke(this.self, "system.form.check.box.update");
                    if (!resp1.Success) {
                        self.ShowRaiseMessage(resp1.MessageInfo);
                    }

                    PostHelper ph2 = new PostHelper();
                    ph2.AddItem("id", code);
                    ph2.AddItem("menuid", "1021002");
                    var resp2 = ph2.Invoke(this.self, "public.system.refreshprice.edit");
                    if (!resp2.Success) {
                        self.ShowRaiseMessage(resp2.MessageInfo);
                    }
                }
                result.Success = true;
                result.MessageInfo = "拣货装箱单上传成功";
                return result;
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. it's becomes
        /// it''s; null becomes an empty string.
        /// </summary>
        private static string SqlText(string value) {
            return value == null ? "" : value.Replace("'", "''");
        }
    }
}

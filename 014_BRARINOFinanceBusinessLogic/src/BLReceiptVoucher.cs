/*
 * Creates, lists, edits and deletes batch receipt vouchers, and turns one voucher's detail lines
 * into separate per-settlement-party receipt vouchers. Each public method reads its request values
 * from self, opens its own DbBase and hands SQL work to DAReceiptVoucher, so no state is shared
 * between calls. A voucher header is added first. Its detail lines are then filled with one row
 * per settlement party, edited line by line, and moved through audit, posting, cancel-audit and
 * reverse-posting. Once checked, it can be expanded into individual vouchers that DSCert may audit
 * and post inside the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using System.Data;
using BRARINO.Finance.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.auth;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.Finance.BusinessLogic {
    /// <summary>
    /// 批量收款凭证
    /// </summary>
    [ApiAttr("批量录入收款凭证")]
    public class BLReceiptVoucher : BaseBusiness {

        #region 新建保存、删除批量零售凭证
        /// <summary>
        /// 新建保存批量零售凭证
        /// </summary>
        [ApiAttr("business.creat.certlist.item.add", "新增批量收款凭证")]
        public CloudDataEntity Add() {
            CloudDataEntity ret = new CloudDataEntity();
            // Supplies the next document code for table u_certlist, taken per user.
            DASystemFormBill dasfb = new DASystemFormBill();

            using (DbBase db = self.GetDbBase()) {
                DbObject obj = self.GetDbObject;
                // Menu id 1081033 gives type 0. Any other menu id, including 1081034 or a missing
                // one, leaves type 1, because 1 is the starting value.
                int flag = 1;//收款凭证
                if (obj.GetString("menuid") == "1081033") {
                    flag = 0;//批量零售凭证
                }
                if (obj.GetString("menuid") == "1081034") {
                    flag = 1;//批量收款凭证
                }
                // The new id is kept in a local so the same value goes into the row and into the
                // response.
                string id = self.NewId;
                // A new header starts unchecked and unposted (chk_sure 0, chk_del 0) with an empty
                // states string and boxid 0. Only set_date and comment come from the request.
                var entity = new {
                    id = id,
                    boxid = 0,
                    code = dasfb.GetCode(db, "u_certlist", self.UserId),
                    states = string.Empty,
                    type = flag,
                    set_date = obj.GetValue("set_date"),
                    cr_date = self.GetDate,
                    comment = obj.GetValue("comment"),
                    cr_id = self.UserId,
                    cr_name = self.UserName,
                    upd_date = self.GetDate,
                    chk_sure = 0,
                    chk_del = 0
                };
                // The id comes from self.NewId and is checked only after the entity is built. A
                // failure with code 301 therefore happens before anything is written.
                self.CheckStringParams("单据id", entity.id, true, 301);

                DAReceiptVoucher da = new DAReceiptVoucher();

                // The insert runs without an explicit transaction, unlike Del and the generation
                // methods.
                da.add(db, entity);
                // Returns both the new id and the generated code so the caller can open the
                // voucher it just created.
                DbObject ret_data = new DbObject();
                ret_data.Add("id", id);
                ret_data.Add("code", entity.code);
                ret.Data = JsonHelper.ModelToJson(ret_data);
            }
            return ret;
        }

        /// <summary>
        /// 删除批量零售凭证
        /// </summary>
        [ApiAttr("business.certlist.item.del", "删除批量收款凭证")]
        public void Del() {
            // The id is read from the request and must be non-empty, or the 301 check throws
            // before any database work.
            string id = self.Get("id").Value;
            self.CheckStringParams("单据id", id, true, 301);

            using (DbBase db = self.GetDbBase()) {
                DAReceiptVoucher da = new DAReceiptVoucher();
                // The delete runs inside a transaction that is committed right after da.del
                // returns.
                db.BeginTransaction();
                da.del(db, id);
                db.Commit();
            }
        }


        /// <summary>
        /// 选择结算方
        /// </summary>
        [ApiAttr("business.certlistsub.Merchant.get", "选择结算方")]
        public void GetcertlistsubTable() {
            // Fills the voucher's detail table with one line for every settlement party that is
            // not already on it. Calling it again adds only parties that were added since the last
            // call.
            string id = self.Get("id").Value;//单据id
            self.CheckStringParams("单据id", id, true, 301);

            DAReceiptVoucher da = new DAReceiptVoucher();

            using (DbBase db = self.GetDbBase()) {
                //查询所有结算方
                DbArray Merchant = da.GetMerchant(db, self.Params);
                //查询批量收款凭证子表
                DbArray Certlistsub = da.GetCertlistsub(db, id);

                // All inserts are collected into one SQL batch so they run as a single statement
                // in one transaction.
                StringBuilder getMerchant_Sql = new StringBuilder();

                //查询批量收款凭证件数
                int boxId = da.getBox(db, id);

                // Filters out every party whose id already matches a detail line's mch_sup_dpt_id,
                // so no party is inserted twice.
                foreach (DbObject dbo in Certlistsub) {
                    Merchant.RemoveAll((j) => j.GetString("id") == dbo.GetString("mch_sup_dpt_id"));
                }

                // Box numbers continue from the count da.getBox returns. For example, a count of 3
                // and two new parties give boxid 4 and 5.
                foreach (DbObject dbo in Merchant) {
                    boxId += 1;
                    // Text values go through EscapeSql before being placed inside quotes. boxId is
                    // an int and the date is formatted by string.Format.
                    getMerchant_Sql.AppendLine(string.Format(@"insert into u_certlistsub(id,code,mch_sup_dpt_id,boxid,cr_name,cr_date)
values(dbo.func_newid(),'{0}','{1}','{2}','{3}','{4}');", EscapeSql(id), EscapeSql(dbo.GetString("id")), boxId, EscapeSql(self.UserName), self.GetDate));
                }
                // The whole batch runs in one transaction, so the new lines are committed
                // together.
                db.BeginTransaction();
                db.Execute(getMerchant_Sql.ToString());
                db.Commit();
            }
        }

        /// <summary>
        /// 查询批量收款凭证列表
        /// </summary>
        [ApiAttr("business.certlist.data.get", "获取批量收款凭证列表")]
        public CloudDataEntity GetCertlist()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // Same menu-id rule as Add: 1081033 lists type 0, and every other value lists type
                // 1.
                int flag = 1;//收款凭证
                if (self.Get("menuid").Value == "1081033")
                {
                    flag = 0;//批量零售凭证
                }
                if (self.Get("menuid").Value == "1081034")
                {
                    flag = 1;//批量收款凭证
                }
                DAReceiptVoucher da = new DAReceiptVoucher();

                // The list for the chosen type is serialized to JSON for the response.
                data.Data = JsonHelper.ModelToJson(da.GetCertlist(db,flag));
            }
            return data;
        }

        /// <summary>
        /// 查询批量收款凭证明细列表
        /// </summary>
        [ApiAttr("business.certlistsub.subdata.get", "获取批量收款凭证明细列表")]
        public CloudDataEntity GetCertlistsubList()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The voucher id is passed to the data layer as read, without the non-empty check
                // the other methods apply.
                string id = self.Get("id").Value;
                DAReceiptVoucher da = new DAReceiptVoucher();

                data.Data = JsonHelper.ModelToJson(da.GetCertlistsubList(db,id));
            }
            return data;
        }

        /// <summary>
        /// 删除批量收款凭证明细
        /// </summary>
        [ApiAttr("business.certlistsub.del", "删除批量收款凭证明细")]
        public void DelCertlistsub() {
            using (DbBase db = self.GetDbBase()) {
                // Only code must be non-empty. The detail row that gets deleted is the one
                // selected by id.
                string id = self.Get("id").Value;
                string code = self.Get("code").Value;
                self.CheckStringParams("单据id", code, true, 301);

                DAReceiptVoucher da = new DAReceiptVoucher();
                // The delete runs without an explicit transaction.
                da.delcertlistsub(db, id);
            }
        }
        /// <summary>
        /// 获取收款方式
        /// </summary>
        [ApiAttr("business.looksub.item.get", "获取收款方式")]
        public CloudDataEntity Getlooksub()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAReceiptVoucher da = new DAReceiptVoucher();

                // Returns the available receipt methods, with no filter taken from the request.
                data.Data = JsonHelper.ModelToJson(da.Getlooksub(db));
            }
            return data;
        }

        /// <summary>
        /// 编辑批量收款凭证明细
        /// </summary>
        [ApiAttr("business.certlistsub.item.edit", "编辑批量收款凭证明细")]
        public void Editsub() {
            using (DbBase db = self.GetDbBase()) {

                // The whole request body is read once. Both checks and the update values come from
                // it.
                DbObject obj = self.GetDbObject;

                // code and the summary st_zy are required. Either failing check throws with code
                // 301 before the update.
                self.CheckStringParams("单据编号", obj.GetString("code"), true, 301);
                self.CheckObjectParams("摘要", obj.GetValue("st_zy"), true, 301);

                DAReceiptVoucher da = new DAReceiptVoucher();
                // Only these columns are updated. upd_id receives the user name, not the user id.
                var entity = new {
                    st_sk_type=obj.GetValue("st_sk_type"),
                    st_acc_name=obj.GetValue("st_acc_name"),
                    st_zy = obj.GetValue("st_zy"),
                    yfsums = obj.GetValue("yfsums"),
                    yssums = obj.GetValue("yssums"),
                    comment = obj.GetValue("comment"),
                    upd_id = self.UserName,
                    upd_date = self.GetDate
                };
                // The detail row is selected by the id in the body, not by code.
                da.editsub(db, entity, obj.GetString("id"));
            }
        }
        /// <summary>
        /// 修改批量收款凭证状态
        /// </summary>
        [ApiAttr("business.certlist.states.edit", "修改批量收款凭证状态")]
        public void EditSellStates()
        {
            // All values are read before validation. The three checks then require a non-empty id,
            // a states value and a date.
            DbObject obj = self.GetDbObject;
            string id = obj.GetString("id");
            int states = obj.GetInt32("states");
            DateTime date = obj.GetDateTime("date");
            string comment = obj.GetString("comment");
            self.CheckStringParams("单据编号", obj.GetString("id"), true, 301);
            self.CheckIntParams("状态", states, true, 301);
            self.CheckDateTimeParams("日期", date, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                //数据
                DAReceiptVoucher da = new DAReceiptVoucher();
                // The bill is loaded before the transaction starts, so a missing bill throws
                // without opening one.
                DbObject data = da.getBill(db, id);
                if (data == null)
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }

                // Every state change is one da.edit call inside this transaction. Commit is
                // reached only if no check in the switch throws.
                db.BeginTransaction();
                // A states value that matches none of the cases makes no update, and the empty
                // transaction is still committed.
                switch (states)
                {
                    // Audit needs chk_sure to be 0. It sets chk_sure 1 and states 1 and records
                    // the request date as both check and update date.
                    case (int)EnumBillState.审核:
                        if (data.GetInt32("chk_sure") > 0)
                        {
                            throw new ResultException("单据已审核，不允许此操作！");
                        }
                        var entity_first = new
                        {
                            chk_sure = 1,
                            states = 1,
                            upd_date = date,
                            chk_id = self.UserId,
                            chk_name = self.UserName,
                            comment = comment,
                            chk_date = date
                        };
                        da.edit(db, entity_first, id);
                        break;
                    // Posting needs sure to be 0 and chk_sure to be non-zero, so an unaudited bill
                    // cannot be posted. It sets sure 1 and states 2.
                    case (int)EnumBillState.登账:

                        if (data.GetInt32("sure") > 0)
                        {
                            throw new ResultException("单据已登帐，不允许此操作！");
                        }
                        else if (data.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("单据没有审核，不允许此操作！");
                        }

                        var entity_second = new
                        {
                            states = 2,
                            sure = 1,
                            sure_name = self.UserName,
                            sure_date = date,
                            comment = comment,
                            upd_date = date
                        };
                        da.edit(db, entity_second, id);
                        break;
                    // Cancelling an audit needs an audited but unposted bill. It resets chk_sure
                    // and states to 0 and stamps the current time instead of the request date.
                    case (int)EnumBillState.取消审核:
                        if (data.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("此单据没有审核，不允许此操作！");
                        }
                        else if (data.GetInt32("sure") > 0)
                        {
                            throw new ResultException("此单据已登帐，不允许此操作！");
                        }
                        var entity_four = new
                        {
                            chk_sure = 0,
                            states = 0,
                            chk_del_name = self.UserName,
                            chk_name = self.UserName,
                            chk_del_date = self.GetDate,
                            chk_date = self.GetDate,
                            chk_sure_date = self.GetDate,
                            chk_sure_name = self.UserName,
                        };
                        da.edit(db, entity_four, id);
                        break;
                    // Reverse-post only needs sure > 0. It clears sure but does not touch
                    // chk_sure, so the document stays audited (states 1).
                    case (int)EnumBillState.反登账:
                        // A bill with sure 0 is rejected, so reverse-posting needs an earlier
                        // posting.
                        if (data.GetInt32("sure") == 0)
                        {
                            throw new ResultException("此单据没有登账，不允许反登账！");
                        }
                        // chk_del is set to 1 and states goes back to 1, so the bill can later be
                        // posted again through the 登账 case.
                        var entity_five = new
                        {
                            chk_del = 1,
                            states = 1,
                            sure = 0,
                            chk_del_id = self.UserId,
                            chk_del_name = self.UserName,
                            chk_date = self.GetDate,
                            chk_sure_date = self.GetDate,
                            chk_sure_name = self.UserName,
                        };
                        da.edit(db, entity_five, id);
                        break;
                }
                // Commits the single update made by whichever case ran.
                db.Commit();
            }
        }

        /// <summary>
        /// 批量收款凭证生成结算方收款凭证
        /// </summary>
        [ApiAttr("business.certlist.certmch.item.add", "批量收款凭证生成结算方收款凭证")]
        public CloudDataEntity CertlistToMerchantCert()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The transaction opens before reading the request, so every check and every
                // generated voucher belongs to one commit.
                db.BeginTransaction();
                string id = self.Get("id").Value;
                // A type of "1" makes each generated voucher be audited and posted right away. Any
                // other value leaves them unchecked.
                string type = self.Get("type").Value;//审核标识
                // The date is parsed with Convert.ToDateTime. Text that cannot be parsed throws
                // before any data is read.
                DateTime date = Convert.ToDateTime(self.Get("dateTime").Value);
                // Before the loop, the header is loaded, da.Checkexists is called with the header
                // code, and da.CheckCertlist validates the voucher.
                DAReceiptVoucher da = new DAReceiptVoucher();

                //批量收款凭证单据主表
                DbObject dbo = da.GetCertlistToMerchantCert(db, id);
                //判断批量收入凭证是否已经生成
                da.Checkexists(db, dbo.GetString("code"));
                //批量收款凭证单据明细表
                DbArray sub = da.GetCertlistToMerchantCertSub(db, id);
                //批量收款凭证单据检查
                da.CheckCertlist(db, id);

                /***
                 * 单据生成
                 * 表头和批量收款凭证一样
                 */
                foreach (DbObject dbos in sub)
                {
                    // Each detail line becomes its own voucher with a fresh id. That id is also
                    // used for the document code and as the parent key of the line below.
                    string tempid = self.NewId;
                    DASystemFormBill dasfb = new DASystemFormBill();
                    // The header copies d_type and set_date from the batch voucher, and the party,
                    // receipt method and amounts from the detail line. Its summary is the batch
                    // code plus a fixed suffix.
                    var entity = new
                    {
                        id = tempid,
                        boxid = 0,
                        code = dasfb.GetID(db, EnumFormType.结算_批量收款凭证生成, self.UserId,tempid),
                        compid = "",
                        billtype = "",
                        d_type = dbo.GetValue("d_type"),
                        mch_sup_dpt_id = dbos.GetString("mch_sup_dpt_id"),
                        st_sk_type = dbos.GetValue("st_sk_type"),
                        set_date = dbo.GetValue("set_date"),
                        comment = "",
                        yfsums = dbos.GetDecimal("yfsums"),
                        yssums = dbos.GetDecimal("yssums"),
                        cr_date = self.GetDate,
                        st_zy = dbo.GetString("code") + "批量收款凭证生成",
                        cr_id = self.UserId,
                        cr_name = self.UserName,
                        upd_date = self.GetDate,
                        s_date = self.GetDate,
                        s_name = self.UserName,
                        chk_sure_date = date,
                        chk_date = date,
                        chk_sure = 0,
                        chk_del = 0
                    };

                    // The header is inserted before its line, because the line refers to it
                    // through st_cert_id.
                    da.AddCertlistToMerchantCert(db, entity);

                    // Every generated voucher gets exactly one line (sub_num 1), carrying the
                    // detail line's summary, amounts and comment.
                    var entitySub = new
                    {
                        id = self.NewId,
                        st_cert_id = tempid,
                        sub_num = 1,
                        bar_code = "",
                        st_pink = "",
                        st_zy = dbos.GetValue("st_zy"),
                        yfsums = dbos.GetDecimal("yfsums"),
                        yssums = dbos.GetDecimal("yssums"),
                        comment = dbos.GetValue("comment"),
                        cr_name = self.UserName,
                        cr_date = self.GetDate
                    };

                    da.AddCertlistToMerchantCertSub(db, entitySub);

                    // Audit runs before posting here, matching the order EditSellStates requires.
                    // Both calls use the parsed request date.
                    if (type == "1")
                    {
                        DSCert ds = new DSCert(self.Params);
                        ds.ChkSureMch(db, tempid, date, "批量收款凭证生成");
                        ds.SureMch(db, tempid, date, "批量收款凭证生成");
                    }

                }

                // A single commit covers every header, line, audit and posting. An exception
                // anywhere in the loop means this commit is never reached.
                db.Commit();
                data.Data = "生成结算方收款凭证完成";
            }
            return data;

        }



        /// <summary>
        /// Returns false for an empty DbObject and true otherwise. The db argument is not read.
        /// </summary>
        private bool proc_check_edit2(DbFactory db, DbObject data)
        {
            if (data.IsEmpty())
            {
                return false;
            }
            else
            {
                return true;
            }
        }


        /// <summary>
        /// 批量收款凭证生成订金收款凭证
        /// </summary>
        [ApiAttr("business.certlist.DJcertmch.item.add", "批量订金收款凭证生成订金收款凭证")]
        public CloudDataEntity CertlistToDJMerchantCert()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // Works like CertlistToMerchantCert, but without the Checkexists call and without
                // a date from the request. The current time from this.GetDate is used for audit
                // and posting.
                db.BeginTransaction();
                string id = self.Get("id").Value;
                // As above, "1" audits and posts each generated voucher.
                string type = self.Get("type").Value;//审核标识
                DAReceiptVoucher da = new DAReceiptVoucher();

                //批量收款凭证单据主表
                DbObject dbo = da.GetCertlistToMerchantCert(db, id);
                //批量收款凭证单据明细表
                DbArray sub = da.GetCertlistToMerchantCertSub(db, id);
                //批量收款凭证单据检查
                da.CheckCertlist(db, id);

                /***
                 * 单据生成
                 * 表头和批量收款凭证一样
                 */
                foreach (DbObject dbos in sub)
                {
                    // One voucher per detail line, with its own id and code.
                    string tempid = self.NewId;
                    DASystemFormBill dasfb = new DASystemFormBill();
                    // This header has no s_date, s_name or check dates, unlike the non-deposit
                    // version. Its summary suffix marks it as a deposit voucher.
                    var entity = new
                    {
                        id = tempid,
                        boxid = 0,
                        code = dasfb.GetID(db, EnumFormType.结算_批量收款凭证生成, self.UserId,tempid),
                        compid = "",
                        billtype = "",
                        d_type = dbo.GetValue("d_type"),
                        mch_sup_dpt_id = dbos.GetString("mch_sup_dpt_id"),
                        st_sk_type = dbos.GetValue("st_sk_type"),
                        set_date = dbo.GetValue("set_date"),
                        comment = "",
                        yfsums = dbos.GetDecimal("yfsums"),
                        yssums = dbos.GetDecimal("yssums"),
                        cr_date = self.GetDate,
                        st_zy = dbo.GetString("code") + "批量订金收款凭证生成",
                        cr_id = self.UserId,
                        cr_name = self.UserName,
                        upd_date = self.GetDate,
                        chk_sure = 0,
                        chk_del = 0
                    };


                    // The header is inserted before its line, which points back to it through
                    // st_cert_id.
                    da.AddCertlistToMerchantCert(db, entity);

                    // A single line carries the detail line's amounts unchanged.
                    var entitySub = new
                    {
                        id = self.NewId,
                        st_cert_id = tempid,
                        sub_num = 1,
                        bar_code = "",
                        st_pink = "",
                        st_zy = dbos.GetValue("st_zy"),
                        yfsums = dbos.GetDecimal("yfsums"),
                        yssums = dbos.GetDecimal("yssums"),
                        comment = dbos.GetValue("comment"),
                        cr_name = self.UserName,
                        cr_date = self.GetDate
                    };

                    // The line is inserted under the voucher created just above.
                    da.AddCertlistToMerchantCertSub(db, entitySub);


                    // Audit and posting run in that order, stamped with the current time.
                    if (type == "1")
                    {
                        DSCert ds = new DSCert(self.Params);
                        ds.ChkSureMch(db, tempid, this.GetDate, "批量订金收款凭证生成");
                        ds.SureMch(db, tempid, this.GetDate, "批量订金收款凭证生成");
                    }

                }

                // When the request's states value parses as true, a second pass writes one
                // offsetting voucher per detail line. A value that is not "true" or "false" makes
                // Convert.ToBoolean throw.
                if (Convert.ToBoolean(self.Get("states").Value))
                {
                    foreach (DbObject dbos in sub)
                    {
                        // The offsetting voucher gets a fresh id and code of its own, so it does
                        // not replace the deposit voucher from the first loop.
                        string tempid = self.NewId;
                        DASystemFormBill dasfb = new DASystemFormBill();
                        // Amounts are negated, so 500 becomes -500, and d_type is fixed at 0. With
                        // the first loop, each party's net total is zero.
                        var entity = new
                        {
                            id = tempid,
                            boxid = 0,
                            code = dasfb.GetID(db, EnumFormType.结算_批量收款凭证生成, self.UserId,tempid),
                            compid = "",
                            billtype = "",
                            d_type = 0,
                            mch_sup_dpt_id = dbos.GetString("mch_sup_dpt_id"),
                            st_sk_type = dbos.GetValue("st_sk_type"),
                            set_date = dbo.GetValue("set_date"),
                            comment = "",
                            yfsums = dbos.GetDecimal("yfsums") * (-1),
                            yssums = dbos.GetDecimal("yssums") * (-1),
                            cr_date = self.GetDate,
                            st_zy = dbo.GetString("code") + "批量收款凭证生成",
                            cr_id = self.UserId,
                            cr_name = self.UserName,
                            upd_date = self.GetDate,
                            chk_sure = 0,
                            chk_del = 0
                        };


                        // The offsetting header is inserted before its single line.
                        da.AddCertlistToMerchantCert(db, entity);

                        var entitySub = new
                        {
                            id = self.NewId,
                            st_cert_id = tempid,
                            sub_num = 1,
                            bar_code = "",
                            st_pink = "",
                            st_zy = dbos.GetValue("st_zy"),
                            yfsums = dbos.GetDecimal("yfsums") * (-1),
                            yssums = dbos.GetDecimal("yssums") * (-1),
                            comment = dbos.GetValue("comment"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate
                        };

                        // The negated line goes under the offsetting header.
                        da.AddCertlistToMerchantCertSub(db, entitySub);

                        // The same type flag decides whether the offsetting vouchers are audited
                        // and posted.
                        if (type == "1")
                        {
                            DSCert ds = new DSCert(self.Params);
                            ds.ChkSureMch(db, tempid, this.GetDate, "批量收款凭证生成");
                            ds.SureMch(db, tempid, this.GetDate, "批量收款凭证生成");
                        }

                    }
                }

                // Deposit vouchers and any offsetting vouchers are committed together.
                db.Commit();
                data.Data = "生成订金收款凭证完成";
            }
            return data;

        }
        
        /// <summary>
        /// 查询结算方
        /// </summary>
        [ApiAttr("business.merchant.type.get", "查询结算方")]
        public CloudDataEntity GetTargetSetType()
        {
            CloudDataEntity data = new CloudDataEntity();
            DAReceiptVoucher da;
            string id;
            DbArray dbarraysub;
            using (DbBase db = self.GetDbBase())
            {
                //子表数据
                da = new DAReceiptVoucher();
                id = self.Get("id").Value;
                // Loads the voucher's lines so their style_id values can be passed on as a quoted
                // SQL list.
                dbarraysub = da.GetCsub(db, id);
                string styledpc = "";
                // Each style_id is escaped, wrapped in single quotes and followed by a comma. For
                // example, a and b give "'a','b',".
                dbarraysub.ForEach((j) => {
                    styledpc = styledpc + "'" + EscapeSql(j.GetString("style_id")) + "',";
                });
                // This drops the trailing comma from the quoted list, for example "'a','b',"
                // becomes "'a','b'". With no lines the list is '', so no merchant is left out.
                styledpc = styledpc == "" ? "''" : styledpc.Remove(styledpc.Length - 1, 1);
                // The finished list goes to the data layer together with the request parameters.
                // The matching parties are returned as JSON.
                data.Data = JsonHelper.ModelToJson(da.GetTargetSetType(db, self.Params, styledpc));
            }
                return data;
        }

        /// <summary>
        /// SQL 字符串转义
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote, so a'b becomes a''b and stays one literal inside quotes.
            // A null input stays null.
            return value == null ? null : value.Replace("'", "''");
        }
    }

    #endregion
}

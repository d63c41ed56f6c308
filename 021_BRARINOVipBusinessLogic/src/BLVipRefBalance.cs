/*
 * Serves the VIP reverse-recharge form, which takes stored balance and gift amounts back out of
 * member accounts. Add creates a header with a generated code, and AddSub adds members as detail
 * rows. EditSub or SynSub set the amount on each row, and ChkSure runs audit, un-audit and posting
 * through BLFormChksureVipBalanceRecord. EditSub and posting both keep detail amounts at zero or
 * below and compare them with the member's account before anything is written. Deleting a detail
 * row or editing its amounts refreshes the balance summary for the bill's code through
 * BLRefreshSummary.
 */
using System;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.BusinessLogic.domain;
using BRARINO.Vip.DataAccess;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.formchksure;

namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("VIP管理-反充值-业务")]
    public class BLVipRefBalance : BaseBusiness
    {
        #region VIP反充值

       
        [ApiAttr("business.vip.refbalance.fields.get", "获取会员反充值查询界面字段列表")]
        public CloudDataEntity GetQueryfields()
        {
            CloudDataEntity d = new CloudDataEntity();
            DAFieldsVipInfo db = new DAFieldsVipInfo();

            d.Data = JsonHelper.ModelToJson(db.GetVipRefBalanceFields());

            return d;
        }

        [ApiAttr("business.vip.refbalance.page.get", "分页查询VIP反充值")]
        public CloudDataEntity Query() {
            CloudDataEntity d = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                DbPageTable table = new DbPageTable();
                table.PageIndex = self.Params.PageIndex;
                table = da.query(db, table, self.Params);
                d.Data = table.ToJson();
                d.RecordCount = table.RecordCount;
            }
            return d;
        }

        [ApiAttr("business.vip.refbalance.item.add", "新增VIP反充值")]
        public CloudDataEntity Add() {

            CloudDataEntity d = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                DbObject po = this.self.GetDbObject;
                DASystemFormBill formBillDa = new DASystemFormBill();
                // The code is generated for the reverse-recharge form type. The header is fixed at
                // m_type 1, starts unaudited and unposted, and takes set_date from the server
                // time, while Edit takes set_date from the request.
                string code = formBillDa.GetID(db, EnumFormType.VipRefBalance, self.UserId, po.GetString("id"));
                var param = new 
                {
                    id=po.GetString("id"),
                    states=0,
                    depot_id=po.GetValue("depot_id"),
                    code=code,
                    m_type=1,
                    set_text=po.GetValue("set_text"),
                    date=self.GetDate,
                    selltype=po.GetValue("selltype"),
                    comment=po.GetValue("comment"),
                    set_date = self.GetDate,
                    username = self.UserName,
                    chk_sure = 0,
                    sure=0
                };
                self.CheckStringParams("单据编号", param.id, true, 301);
                da.add(db, param);
                d.Data = param.code;
            }
            return d;
        }

        [ApiAttr("business.vip.refbalance.item.edit", "编辑VIP反充值")]
        public void Edit() {

            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                DbObject po = this.self.GetDbObject;
                // Only the editable header fields and the audit stamp change; the status flags
                // stay untouched.
                var param = new
                {
                   depot_id = po.GetValue("depot_id"),
                   selltype = po.GetValue("selltype"),
                   set_date = po.GetValue("set_date"),
                   set_text = po.GetValue("set_text"),
                   comment = po.GetValue("comment"),
                   date = self.GetDate,
                   username = self.UserName

                };
                self.CheckStringParams("单据编号", po.GetString("id"), true, 301);
                da.edit(db, param,po.GetString("id"));
            }
        }

        [ApiAttr("business.vip.refbalance.item.del", "删除VIP反充值")]
        public void Del() {
            using (DbBase db = self.GetDbBase())
            {
                String id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DAVipRefBalance da = new DAVipRefBalance();
                db.BeginTransaction();
                da.del(db, id);
                db.Commit();
            }
        }

        [ApiAttr("business.vip.refbalance.sub.add", "新增VIP反充值明细")]
        public void AddSub()
        {
            // Here the header code arrives in the "id" parameter, not in "code" as in the points
            // form. The member list string from "temptable" is passed straight to addsub.
            ParameterParams pc = self.Get("id");
            ParameterParams vip = self.Get("temptable");
            string code = pc.Value;
            string vipStr = vip.Value;

            self.CheckStringParams("单据编号", code, true, 301);
            self.CheckStringParams("VIP顾客", vipStr, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                da.addsub(db, code, vipStr);
            }
        }

        [ApiAttr("business.vip.refbalance.sub.del", "删除VIP反充值明细")]
        public void DelSub() {
            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                DbObject m = this.self.GetDbObject;
                String id = m.GetString("id");
                self.CheckStringParams("单据编号", id, true, 301);

                // The detail row is deleted and the summary for the bill's code is recomputed in
                // one transaction. The code is taken from the posted object, not from the deleted
                // row.
                db.BeginTransaction();
                da.delsub(db, id);

                BLRefreshSummary s = new BLRefreshSummary();
                s.RefreshVipBalanceRecord(db, m.GetString("code"));

                db.Commit();
            }
        }
        [ApiAttr("business.vip.refbalance.sub.clear", "清空VIP反充值单据明细")]
        public void ClearSub() {
            string code = self.Get("id").Value;
            self.CheckStringParams("单据编号", code, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                // Removes the detail rows of the bill identified by "id"; unlike DelSub, no
                // summary refresh follows.
                da.clearSub(db,code);
            }
        }

        [ApiAttr("business.vip.refbalance.sub.get", "查询VIP反充值明细")]
        public CloudDataEntity QuerySub() {
            CloudDataEntity d = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                DbPageTable table = new DbPageTable();
                table.PageIndex = self.Params.PageIndex;
                table = da.querysub(db, table, self.Params);
                d.Data = table.ToJson();
                d.RecordCount = table.RecordCount;
            }
            return d;
        }

        [ApiAttr("business.vip.refbalance.sub.edit", "调整反充值金额")]
        public void EditSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                DbObject po = this.self.GetDbObject;

                // Reversal amounts are entered as negatives. A balance of -50 passes, +50 is
                // refused, and 0 is allowed in either field.
                if (po.GetDecimal("balance")>0|| po.GetDecimal("waysums") > 0)
                {
                    throw new ResultException("反充值与反赠送的金额不能大于0！");
                }
                // Each amount is then checked against the member's account by vipuser_id. The
                // error texts say a reversal may not exceed the available balance or the gift
                // balance.
                if (!da.ExistsAccountBalance(db, po.GetDecimal("balance"), po.GetString("vipuser_id")))
                {
                    throw new ResultException("反充值的金额不能大于余额值！");
                }
                if (!da.ExistsAccountWaysums(db, po.GetDecimal("waysums"), po.GetString("vipuser_id")))
                {
                    throw new ResultException("反赠送的金额不能大于余额值！");
                }

                var param = new
                {
                    balance = po.GetDecimal("balance"),
                    waysums = po.GetDecimal("waysums"),
                    comment = po.GetValue("comment"),
                    date = this.self.GetDate,
                    username = this.self.UserName
                };
                self.CheckStringParams("单据编号", po.GetString("id"), true, 301);

                // The row update and the summary refresh run without a transaction, each on its
                // own.
                da.editsub(db, param, po.GetString("id"));
                BLRefreshSummary s = new BLRefreshSummary();
                s.RefreshVipBalanceRecord(db, po.GetString("code"));

            }
        }
        [ApiAttr("business.vip.refbalance.sub.syn", "反充值同步余额")]
        public void SynSub() {
            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                // Passes the bill id, with the current time and user, to synsub, which the API
                // label describes as syncing the reversal with balances.
                da.synsub(db,self.GetDate,self.UserName,id);
            }
        }

        [ApiAttr("business.vip.refbalance.chksure.set", "VIP反充值审核登帐")]
        public void ChkSure()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipRefBalance da = new DAVipRefBalance();
                DbObject po = this.self.GetDbObject;
                // FormChksureEntity reads the target state from the posted object, and the user
                // comes from the session. The three if blocks act on whichever of Chksure,
                // UnChksure or Sure it holds; any other value just commits an empty transaction.
                FormChksureEntity fe = new FormChksureEntity(po);
                fe.userid = self.UserId;
                fe.username = self.UserName;
                db.BeginTransaction();
                BLFormChksureVipBalanceRecord f = new BLFormChksureVipBalanceRecord(fe);
                if (fe.states == EnumFormSureType.Chksure)
                {
                    f.Chksure(db);
                }
                if (fe.states == EnumFormSureType.UnChksure)
                {
                    f.UnChksure(db);
                }
                if (fe.states == EnumFormSureType.Sure)
                {
                    // Posting repeats the sign check on the request's balance and waysums, then
                    // checks the stored detail rows for this bill id against the account balances.
                    // Only then does Sure mark the bill and VipRefBalanceRecordSure apply it to
                    // the member accounts, in the same transaction.
                    if (po.GetDecimal("balance") > 0 || po.GetDecimal("waysums") > 0)
                    {
                        throw new ResultException("反充值与反赠送的金额不能大于0！");
                    }
                    if (!da.ExistsAccountBalanceBySure(db, po.GetString("id")))
                    {
                        throw new ResultException("反充值的金额不能大于余额值！");
                    }
                    if (!da.ExistsAccountWaysumsBySure(db, po.GetString("id")))
                    {
                        throw new ResultException("反赠送的金额不能大于余额值！");
                    }
                    f.Sure(db);
                    BLVipAccountDomain bl = new BLVipAccountDomain(self.Params);
                    bl.VipRefBalanceRecordSure(db, po.GetString("id"));
                }
                db.Commit();
            }
        }
        #endregion
    }
}

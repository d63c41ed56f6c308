/*
 * Serves the VIP points-adjustment form over API entries: a header row with a generated bill code,
 * detail rows of points per member, and a status workflow. Add creates the header, and AddSub,
 * EditSub and DelSub manage the details. EditStates drives the lifecycle: state 1 audits, 2 posts,
 * 3 reverses the audit and 4 reverses the posting. Posting and reverse-posting hand the ledger
 * work to BLVipAccountDomain inside the same transaction as the status update, so the header flags
 * and the account changes commit together. Each entry opens its own DbBase from self and disposes
 * it at the end of its using block.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.BusinessLogic.tools;
using BRARINO.Vip.DataAccess;
using Cloud.Domain.BusinessLogic;


namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("会员管理-积分调整-业务")]
    public class BLVipPointsChange : BaseBusiness
    {
        #region vipjfchage

        /// <summary>
        /// Returns the field list for the adjustment form's query screen, serialized to JSON,
        /// without opening a database connection.
        /// </summary>
        [ApiAttr("business.vip.jfchange.qfields.get", "获取积分调整单界面字段列表")]
        public CloudDataEntity GetJFChangeFields()
        {
            CloudDataEntity d = new CloudDataEntity();
            DAFieldsVipJFChange db = new DAFieldsVipJFChange();
            d.Data = JsonHelper.ModelToJson(db.GetVipJFChangeqFields());
            return d;
        }

        [ApiAttr("business.vip.jfchange.page.get", "分页查询VIP积分调整单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity d = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipPointsChange da = new DAVipPointsChange();
                DbPageTable table = new DbPageTable();
                // The page number comes from the raw "pageindex" parameter here, while QuerySub
                // uses self.Params.PageIndex. The table that da.query returns is the one used, and
                // it carries both the rows and the total RecordCount for the pager.
                table.PageIndex = self.Get("pageindex").ToInt32();
                table = da.query(db, table, self.Params);
                d.Data = table.ToJson();
                d.RecordCount = table.RecordCount;
            }
            return d;
        }
        [ApiAttr("business.vip.jfschangesub.page.get", "分页查询积分调整单明细")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity c = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipPointsChange da = new DAVipPointsChange();
                //查询条件
                DbPageTable table = new DbPageTable();
                table.PageIndex = self.Params.PageIndex;
                table = da.querysub(db, table, self.Params);
                c.Data = table.ToJson();
                c.RecordCount = table.RecordCount;
            }
            return c;
        }
        [ApiAttr("business.vip.jfchange.item.add", "VIP积分调整单添加")]
        public CloudDataEntity Add() {

            CloudDataEntity d = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipPointsChange da = new DAVipPointsChange();
                DbObject po = this.self.GetDbObject;
                DASystemFormBill formBillDa = new DASystemFormBill();
                // Generates the bill code for this form type from the user and the client-supplied
                // id. This runs before the id is validated, and the code is what Add returns in
                // Data.
                string code = formBillDa.GetID(db,EnumFormType.VipPointsChange, self.UserId, po.GetString("id"));
                int m_Type = 0;
                string m_P_id = null;

                // Branch users mark the header with m_type 1 and their Parent_Id in m_p_id. Every
                // other user type leaves m_type 0 and m_p_id null.
                if (self.UserType == EnumUserType.Branch)
                {
                    m_Type = 1;
                    m_P_id = self.Parent_Id;
                }


                // New headers start unaudited and unposted, with states, chk_sure, sure and ban
                // all 0. EditStates later moves states and the two flags together.
                var param = new 
                {
                    id=po.GetString("id"),
                    states=0,
                    code=code,
                    m_type=m_Type,
                    selltype = po.GetValue("selltype"),
                   set_date = po.GetValue("set_date"),
                   set_text = po.GetValue("set_text"),
                   date = self.GetDate,
                   username = self.UserName,
                   chk_sure = 0,
                   sure=0, 
                   ban = 0,
                   comment = po.GetValue("comment"),
                   m_p_id=m_P_id
                };
                // The id is checked with CheckStringParams only after the code is generated, but
                // before the insert.
                self.CheckStringParams("单据编号", param.id, true, 301);
                da.add(db, param);
                d.Data = code;
            }
            return d;
        }

        [ApiAttr("business.vip.jfchange.item.edit", "VIP积分调整单修改")]
        public void Edit() {

            using (DbBase db = self.GetDbBase())
            {
                DAVipPointsChange da = new DAVipPointsChange();
                DbObject po = this.self.GetDbObject;
                String id = po.GetString("id");
                // Only the editable header fields and the audit stamp are written. States, code,
                // chk_sure and sure are left to EditStates, so an edit cannot change a bill's
                // status.
                var param = new
                {
                    selltype = po.GetValue("selltype"),
                    set_date = po.GetValue("set_date"),
                    set_text = po.GetValue("set_text"),
                    date = self.GetDate,
                    username = self.UserName,
                    comment = po.GetValue("comment"),
                };
                
                self.CheckStringParams("单据编号", id, true, 301);
                da.edit(db, param,id);
            }
        }

        [ApiAttr("business.vip.jfchange.sub.edit", "编辑VIP积分调整单明细")]
        public void EditSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                 DAVipPointsChange da = new DAVipPointsChange();
                DbObject po = this.self.GetDbObject;
                // Updates one detail row by its id: the points amount (centum) and the summary,
                // stamped with the current time and user.
                var param = new
                {
                    centum=po.GetValue("centum"),//积分
                    comment =po.GetValue("comment"),//摘要
                    date = self.GetDate,
                    username = self.UserName,
                };
                da.editSub(db, param,po.GetString("id"));
            }
        }
        [ApiAttr("business.vip.jfchange.sub.add", "添加VIP顾客明细")]
        public void AddSub()
        {
            // The header is identified by its "code" parameter and the members by the "temptable"
            // string. Both are passed unchanged to addSub after passing CheckStringParams.
            ParameterParams pc = self.Get("code");
            ParameterParams vip = self.Get("temptable");
            string code = pc.Value;
            string vipStr = vip.Value;

            self.CheckStringParams("单据编号", code, true, 301);
            self.CheckStringParams("VIP顾客", vipStr, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DAVipPointsChange da = new DAVipPointsChange();
                da.addSub(db, code,vipStr);
            }
        }

        [ApiAttr("business.vip.jfchange.sub.del", "VIP积分调整单明细")]
        public void DelSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                String id  = self.Get("id").Value;
                self.CheckStringParams("id", id, true, 301);
                DAVipPointsChange da = new DAVipPointsChange();
                // The deletion runs inside a transaction, so an exception before Commit means the
                // commit is never reached.
                db.BeginTransaction();
                da.delsub(db,id);
                db.Commit();
            }
        }

        [ApiAttr("business.vip.jfchange.item.del", "VIP积分调整单删除")]
        public void Delete() {
            using (DbBase db = self.GetDbBase())
            {
                String id = self.Get("id").Value;
                self.CheckStringParams("VIP用户", id, true, 301);
                DAVipPointsChange da = new DAVipPointsChange();
                db.BeginTransaction();
                da.del(db, id);
                db.Commit();
            }
        }


        [ApiAttr("business.vip.jfchange.states.edit", "VIP积分调整单状态修改")]
        public void EditStates() {
            using (DbBase db = self.GetDbBase())
            {
                // Expects id, states, date and comment in the posted object. The date is checked
                // only when auditing or posting, where it becomes chk_date.
                DbObject m = this.self.GetDbObject;
                String id = m.GetString("id");
                DateTime date = m.GetDateTime("date");
                string comment = m.GetString("comment");
                int states = m.GetInt32("states");

                self.CheckIntParams("状态", states, true, 301);
                self.CheckStringParams("id", id, true, 301);
                db.BeginTransaction();
                DAVipPointsChange da = new DAVipPointsChange();
                // Reads the current flags (chk_sure, sure, d_type, selltype) once, inside the
                // transaction, and every branch tests them before writing.
                DbObject dbObj = da.check_status(db, id);
                switch (states)
                {
                    // State 0 writes nothing; the transaction is simply committed.
                    case 0:
                        break;
                    case 1:
                        self.CheckDateTimeParams("日期", date, true, 301);
                        // The audit calls check_chksure before the null and already-audited
                        // checks, then sets states 1 and chk_sure 1 and records the user and the
                        // supplied date.
                        da.check_chksure(db, id);

                        if (dbObj == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (dbObj.GetInt32("chk_sure") == 1)
                        {
                            throw new ResultException("此单据已审核，不允许再次审核！");
                        }
                        da.edit_status(db, new { states = 1, chk_sure = 1, chk_id = self.UserId, chk_name = self.UserName, chk_date = date, comment = comment, date = self.GetDate, username = self.UserName }, new { id=id });

                        break;
                    // Posting needs an audited, unposted bill, that is chk_sure 1 and sure 0. It
                    // sets states 2 and sure 1, writes the poster into chk_id and chk_name, then
                    // applies the points through JFChangeSure in the same transaction.
                    case 2:
                        self.CheckDateTimeParams("日期", date, true, 301);

                        if (dbObj == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (dbObj.GetInt32("sure") == 1)
                        {
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        }
                        if (dbObj.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("此单据没有审核，不允许登账！");
                        }
                        da.edit_status(db, new { states = 2, sure = 1, chk_id = self.UserId, chk_name = self.UserName, chk_date = date, comment = comment, date = self.GetDate, username = self.UserName }, new { id = id });


                        BLVipAccountDomain blVipAccount = new BLVipAccountDomain(self.Params);
                        blVipAccount.JFChangeSure(db, id);


                        break;
                    // Un-audit is allowed only while the bill is audited and not posted, and not
                    // when its selltype is presale use. It returns states to 0 and clears
                    // chk_sure.
                    case 3://反审核
                        if (dbObj == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (dbObj.GetInt32("chk_sure") == 0)
                        {
                            throw new ResultException("此单据没有审核，不允许反审核！");
                        }
                        if (dbObj.GetInt32("sure") == 1)
                        {
                            throw new ResultException("此单据已登帐，不允许反审核！");
                        }
                        if (dbObj.GetString("selltype") == "预售使用")
                        {
                            throw new ResultException("此单据为预售订单调整积分，不允许反登账！");
                        }
                        da.edit_status(db, new { states = 0, chk_sure = 0, chk_id = self.UserId, chk_name = self.UserName, chk_date = self.GetDate, date = self.GetDate, username = self.UserName }, new { id = id });
                        break;
                    // Un-post is refused for unposted bills, for bills whose d_type marks them as
                    // made from exchange or flow records, and for presale bills. It sets states
                    // back to 1 with sure 0, keeping the audit, and reverses the points through
                    // JFChangeUnSure.
                    case 4://反登帐
                        if (dbObj == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (dbObj.GetInt32("sure")==0) {
                            throw new ResultException("此单据没有登账，不允许反登账！");
                        }
                        if (dbObj.GetInt32("d_type") == (int)EnumVipPointsChangeDType.Exchange)
                        {
                            throw new ResultException("此单据为兑换商品流水记录调整积分，不允许反登账！");
                        }
                        if (dbObj.GetInt32("d_type") == (int)EnumVipPointsChangeDType.VipTable)
                        {
                            throw new ResultException("此单据为流水记录调整积分，不允许反登账！");
                        }
                        if (dbObj.GetString("selltype") == "预售使用") {
                            throw new ResultException("此单据为预售订单调整积分，不允许反登账！");
                        }
                        da.edit_status(db, new { states = 1, sure = 0, chk_id = self.UserId, chk_name = self.UserName, chk_date = self.GetDate, date = self.GetDate, username = self.UserName }, new { id = id });

                        BLVipAccountDomain blVipAccount2 = new BLVipAccountDomain(self.Params);
                        blVipAccount2.JFChangeUnSure(db, id);
                        break;
                }
                db.Commit();

                // After the commit, a successful post also calls the external point-adjust API
                // with the bill id, but only when system parameter P1070001 is true. Because this
                // runs after Commit, the committed changes do not depend on that call.
                if (states == 2)
                {
                    if (self.SystemParams.GetBoolean("P1070001"))
                    {
                        PostHelper ph = new PostHelper();
                        ph.AddItem("id", id);
                        CloudDataEntity result = ph.Invoke(this.self, "weimob_crm.point.adjust", false);
                    }
                }
            }
        }


        /// <summary>
        /// Looks up the header by the "id" parameter and raises a message if the header is empty or
        /// already audited (chk_sure above 0). UpdateCentumRedit then changes the detail points,
        /// which the API label describes as valid points times -1.
        /// </summary>
        [ApiAttr("business.vip.jfchange.centum.redit", "按有效积分*-1进行调整")]
        public void EditCentumR()
        {
            ParameterParams p = this.self.Get("id");
            string id = p.Value;
            self.CheckStringParams("调整单号", id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DAVipPointsChange da = new DAVipPointsChange();
                DbObject dbObj = da.getItem(db, id);
                if (dbObj.IsEmpty())
                {
                    this.self.ShowRaiseMessage("单据已删除，不允许此操作！");
                }
                if (dbObj.GetInt32("chk_sure") > 0)
                {
                    this.ShowRaiseMessage("单据已审核，不允许此操作！");
                }
               
                da.UpdateCentumRedit(db, id);


            }
        }
        #endregion

    }
}

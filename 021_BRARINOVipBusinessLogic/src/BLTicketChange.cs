/*
 * Manages plans that exchange member points for coupons: add, edit, delete, status change and
 * paged listing. It also serves three report lookups for member data, exchangeable coupons and
 * member types by ticket. Add and Edit build a model from the request and pass the code to
 * DATicketChange's check. When by_fold is set, they also require the chosen ticket's type to have
 * dtype 1. Then, in one transaction, they write the plan and rebuild its member-type rows from the
 * data_vip_type JSON array. Delete removes those child rows before the plan itself. Writes use
 * DbBase, while the three lookups open a DbReport and forward request values.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// 积分换券方案
    /// </summary>
    [ApiAttr("业务管理-积分兑换券-业务管理")]
    public class BLTicketChange : BaseBusiness
    {
        /// <summary>
        /// 增加积分换券方案
        /// </summary>
        [ApiAttr("business.vipticket.change.item.add", "添加积分换券方案")]
        public void Add()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject Params = self.GetDbObject;
                self.VarIsEmpty("方案编号", Params.GetString("code"));
                self.VarIsEmpty("方案名称", Params.GetString("set_name"));

                // card_id is filled only for Card users, taking their Parent_Id; for any other
                // user type it stays null.
                string Parent_Id = null;
                if (self.UserType == EnumUserType.Card)
                {
                    Parent_Id = self.Parent_Id;
                }
                // New plans start with states 0 and with credittotal and usedscore at 0. by_fold
                // is read as a boolean so it can drive the branch further down.
                var model = new
                {
                    id = Params.GetValue("id"),
                    states = 0,
                    code = Params.GetString("code"),
                    d_type = Params.GetValue("d_type"),
                    selltype = Params.GetValue("selltype"),
                    set_name = Params.GetValue("set_name"),
                    centum = Params.GetValue("centum"),
                    ticket_id = Params.GetString("ticket_id"),
                    begdate = Params.GetValue("begdate"),
                    enddate = Params.GetValue("enddate"),
                    comment = Params.GetValue("comment"),
                    credittotal = 0,
                    usedscore = 0,
                    creatorid = self.UserName,
                    createdate = self.GetDate,
                    card_id = Parent_Id,
                    by_fold = Params.GetBoolean("by_fold"),
                    fold_value = Params.GetValue("fold_value"),
                };

                DATicketChange opr = new DATicketChange();
                // checkAdd is given only the code, whereas the edit path also passes the plan id.
                opr.checkAdd(db, new { code = model.code });

                // When by_fold is true, proc_check_ticketype runs before any write and checks the
                // type of the selected ticket.
                if (model.by_fold)
                {
                    proc_check_ticketype(db, model.ticket_id);
                }

                // The plan row and its member-type rows are written between BeginTransaction and
                // Commit. An exception from any write leaves Commit unreached.
                db.BeginTransaction();
                opr.add(db, model);
                // Existing member-type rows for this plan id are deleted first, so the rows added
                // below form the full set rather than a merge.
                opr.deltype(db, new { member_id = model.id });

                // data_vip_type is a JSON array of objects whose id names a member type. For
                // example, [{"id":"A"},{"id":"B"}] adds two rows, each with member_id set to the
                // plan id and vip_type_id A or B. Each row gets its own NewId and states true.
                DbArray arry = JsonHelper.JsonToDbArray(Params.GetString("data_vip_type"));
                foreach (DbObject data in arry)
                {
                    opr.addSub(db, new
                    {
                        id = self.NewId,
                        member_id = model.id,
                        vip_type_id = data.GetValue("id"),
                        states = true,
                        createdate = self.GetDate,
                        creatorid = self.UserName,
                    });
                }

                db.Commit();
            }
        }

        /// <summary>
        /// 修改积分换券方案
        /// </summary>
        [ApiAttr("business.vipticket.change.item.edit", "修改积分换券方案")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject Params = self.GetDbObject;
                self.VarIsEmpty("方案编号", Params.GetString("code"));
                self.VarIsEmpty("方案名称", Params.GetString("set_name"));

                // Besides the columns named below, the model also omits id, states and card_id, so
                // neither the plan's status nor its card owner changes through Edit.
                var model = new
                {
                    code = Params.GetString("code"),
                    d_type = Params.GetValue("d_type"),
                    selltype = Params.GetValue("selltype"),
                    set_name = Params.GetValue("set_name"),
                    centum = Params.GetValue("centum"),
                    ticket_id = Params.GetString("ticket_id"),
                    begdate = Params.GetValue("begdate"),
                    enddate = Params.GetValue("enddate"),
                    comment = Params.GetValue("comment"),
                    editorid = self.UserName,
                    editdate = self.GetDate,
                    by_fold = Params.GetBoolean("by_fold"),
                    fold_value = Params.GetValue("fold_value"),
                };

                DATicketChange opr = new DATicketChange();
                // checkEdit receives both the code and the id of the plan being edited.
                opr.checkEdit(db, new { code = model.code, id = Params.GetString("id") });

                if (model.by_fold)
                {
                    proc_check_ticketype(db, model.ticket_id);
                }

                db.BeginTransaction();
                // Edit keeps credittotal, usedscore, creatorid and createdate, and records the
                // current user and time as editorid and editdate.
                opr.edit(db, model, new { id = Params.GetString("id") });
                // The plan's member-type rows are replaced from data_vip_type, keyed on the
                // request id, in the same way as Add does it.
                opr.deltype(db, new { member_id = Params.GetString("id") });

                DbArray arry = JsonHelper.JsonToDbArray(Params.GetString("data_vip_type"));
                foreach (DbObject data in arry)
                {
                    opr.addSub(db, new
                    {
                        id = self.NewId,
                        member_id = Params.GetString("id"),
                        vip_type_id = data.GetValue("id"),
                        states = true,
                        createdate = self.GetDate,
                        creatorid = self.UserName,
                    });
                }

                db.Commit();
            }
        }

        /// <summary>
        /// 删除积分换券方案
        /// </summary>
        [ApiAttr("business.vipticket.change.item.del", "删除积分换券方案")]
        public void Del()
        {
            // The id is validated before any connection is opened.
            string id = self.Get("id").Value;
            self.VarIsEmpty("方案编号", id);

            using (DbBase db = self.GetDbBase())
            {
                DATicketChange opr = new DATicketChange();
                db.BeginTransaction();
                // Child member-type rows are deleted first and the plan second, both inside one
                // transaction.
                opr.deltype(db, new { member_id = id });
                opr.del(db, id);
                db.Commit();
            }
        }

        /// <summary>
        /// 修改积分换券方案状态
        /// </summary>
        [ApiAttr("business.vipticket.change.item.sure", "修改积分换券方案状态")]
        public void Sure()
        {
            string id = self.Get("id").Value;
            self.VarIsEmpty("方案编号", id);

            using (DbBase db = self.GetDbBase())
            {
                // state is written as given. Only -1 is checked, and it is refused with a
                // ResultException when existsJFChange reports a match for this plan.
                int state = self.Get("states").AsInt32;
                
                DATicketChange opr = new DATicketChange();
                if (state == -1)
                {
                    if (opr.existsJFChange(db, id))
                    {
                        throw new ResultException("已有会员兑换券，不允许此操作！");
                    }
                }

                opr.edit(db, new { states = state, editorid = self.UserName, editdate = self.GetDate }
                    , new { id = id });
            }
        }

        /// <summary>
        /// 分页查询积分换券方案
        /// </summary>
        [ApiAttr("business.vipticket.change.page.get", "分页查询积分兑换方案")]
        public CloudDataEntity PageQuery()
        {
            CloudDataEntity res = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DbPageTable data = new DbPageTable();
                // Only the page index is set here. pageQuery fills the table using the request
                // filters and returns it, and its RecordCount is copied into the response next to
                // the rows.
                data.PageIndex = self.FP.PageIndex;

                DATicketChange opr = new DATicketChange();
                data = opr.pageQuery(db, data, self.Params);
                res.Data = data.ToJson();
                res.RecordCount = data.RecordCount;
            }
            return res;
        }

        /// <summary>
        /// 获取VIP资料
        /// </summary>
        [ApiAttr("business.vipticket.change.GetVIPDataxsy", "获取VIP资料")]
        public CloudDataEntity VIPData()
        {
            CloudDataEntity res = new CloudDataEntity();
            // These lookups run on a DbReport connection. The request's temptable value is passed
            // in the vipcode position of GetVIPData, together with data, ticketcode and nozerovip.
            using (DbReport db = self.GetDbReport())
            {
                string tempTab = self.GetTempTable;
                string vipdata = self.Get("data").Value;
                string vipcode = self.Get("temptable").Value;
                string ticketcode = self.Get("ticketcode").Value;
                string nozerovip = self.Get("nozerovip").Value;

                DATicketChange opr = new DATicketChange();
                res.Data = JsonHelper.ModelToJson<DbArray>(opr.GetVIPData(db, self.Params, vipdata, vipcode, ticketcode, nozerovip));
            }
            return res;
        }

        /// <summary>
        /// 获取可兑换VIP券
        /// </summary>
        [ApiAttr("business.vipticket.change.GetVIPChangeCouponxsy", "获取可兑换VIP券")]
        public CloudDataEntity VIPChangeCoupon()
        {
            CloudDataEntity res = new CloudDataEntity();
            using (DbReport db = self.GetDbReport())
            {
                string tempTab = self.GetTempTable;
                string scode = self.Get("vipcode").Value;

                DATicketChange opr = new DATicketChange();
                // The vipcode request value and the full request parameters go to
                // GetVIPExchangeCoupon, whose DbArray is serialised as the response data.
                res.Data = JsonHelper.ModelToJson<DbArray>(opr.GetVIPExchangeCoupon(db, self.Params, scode));
            }
            return res;
        }
        /// <summary>
        /// 获取可兑换会员类型
        /// </summary>
        [ApiAttr("business.vipticket.change.viptypebyticketxsy", "获取可兑换会员类型")]
        public CloudDataEntity VIPTypebyticket()
        {
            CloudDataEntity res = new CloudDataEntity();
            using (DbReport db = self.GetDbReport())
            {
                string tempTab = self.GetTempTable;
                string code = self.Get("ticketcode").Value;

                DATicketChange opr = new DATicketChange();
                // The ticketcode request value and the request parameters go to
                // GetVIPtypebyTicket, and its rows become the response data.
                res.Data = JsonHelper.ModelToJson<DbArray>(opr.GetVIPtypebyTicket(db, self.Params, code));
            }
            return res;
        }

        /// <summary>
        /// Joins vip_ticket to vip_ticktype on ticktype_id and reads the dtype of the given
        /// ticket's type. Any dtype other than 1 raises the message that only cash coupons may be
        /// chosen when exchanging by multiple.
        /// </summary>
        private void proc_check_ticketype(DbFactory db, string ticket_id)
        {
            string sql = "SELECT b.dtype FROM vip_ticket a,dbo.vip_ticktype b WHERE a.ticktype_id=b.id and a.id = @ticket_id";
            DbObject dtype = db.QueryItem(sql, new { ticket_id = ticket_id });
            if (dtype.GetInt32("dtype") != 1)
            {
                self.ShowRaiseMessage("按倍数兑换券时，只能选择现金券！");
            }
        }
    }
}

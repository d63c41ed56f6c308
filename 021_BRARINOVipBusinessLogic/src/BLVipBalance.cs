/*
 * Serves the VIP recharge plan API. Each method reads request values from this.self, opens a
 * DbBase in a using block and passes the reads and writes to DAVipBalance, while DASystemFormBill
 * supplies new bill codes. A plan header row is created by Add or CopyBalanceform, changed by Edit
 * and ov_sure, and removed by Del. Its VIP-type detail rows, depot rows and coupon rows are keyed
 * by a code column that holds the plan's id. ChkSure moves the approval state through
 * BLFormChksureVipBalance inside one transaction, and AddDepot, ClearDepot and AddTickets first
 * load the plan and check its chk_sure value.
 */
using BRARINO.Vip.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Vip.BusinessLogic
{
    [Cloud.Public.ApiAttr("VIP管理-充值方案-业务")]
    public class BLVipBalance : Cloud.Public.Entity.BaseBusiness
    {
        /// <summary>
        /// Returns field definitions as JSON without opening a database connection, and the current
        /// menu id picks which of two field lists is sent.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.query.fields.get", "获取查询界面字段列表")]
        public Cloud.Public.CloudDataEntity GetQueryFields()
        {
            DAFieldsVipInfo db = new DAFieldsVipInfo();
            Cloud.Public.CloudDataEntity back = new Cloud.Public.CloudDataEntity();
            // Menu 1090052 gets the discount field list. Every other menu id, including zero,
            // falls through to the plain balance field list.
            if (this.self.MenuId == 1090052)
            {
                back.Data = Cloud.Public.JsonHelper.AsJson(db.GetVipBalanceDiscountFields());
            }
            else
            {
                back.Data = Cloud.Public.JsonHelper.AsJson(db.GetVipBalanceFields());
            }
            return back;
        }

        /// <summary>
        /// Builds a fresh DbPageTable that carries only the requested page index, lets
        /// DAVipBalance.query fill it using the full request parameters, then returns the rows as
        /// JSON together with the record count.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.page.get", "分页查询VIP充值方案")]
        public Cloud.Public.CloudDataEntity Query()
        {
            Cloud.Public.CloudDataEntity back = new Cloud.Public.CloudDataEntity();
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                Cloud.Public.Entity.DbPageTable d = new Cloud.Public.Entity.DbPageTable();
                d.PageIndex = this.self.Params.PageIndex;
                d = sql.query(db, d, this.self.Params);
                back.Data = d.ToJson();
                back.RecordCount = d.RecordCount;
                return back;
            }
        }

        /// <summary>
        /// Inserts a new plan header from the request object and returns the bill code that
        /// DASystemFormBill generated for it, not the id.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.item.add", "新增VIP充值方案")]
        public Cloud.Public.CloudDataEntity Add()
        {
            Cloud.Public.CloudDataEntity back = new Cloud.Public.CloudDataEntity();
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                Cloud.Public.DbObject param = this.self.GetDbObject;
                DASystemFormBill x = new DASystemFormBill();
                // d_type starts at 0, becomes 2 on menu 1090052, and is then forced to 1 for shop
                // users. A shop user on menu 1090052 therefore ends with d_type 1, because the
                // shop check runs second.
                int d_type = 0;
                if (this.self.MenuId == 1090052)
                {
                    d_type = 2;
                }
                string parent_id = null;
                // Only shop users get a parent id, which is stored as parent_2_id. For every other
                // user type that column is written as null.
                if (this.self.UserType == Cloud.Public.EnumUserType.Shop)
                {
                    parent_id = this.self.Parent_Id;
                    d_type = 1;
                }
                // In this object card_text and selltype are each filled from the parameter of the
                // same name, as Edit and CopyBalanceform read each column from the
                // parameter of the same name.
                var p1 = new
                {
                    id = param.GetString("id"),
                    states = 0,
                    d_type = d_type,
                    code = x.GetID(db, Cloud.Public.Entity.EnumFormType.balanceform, this.self.UserId, param.GetString("id")),
                    card_text = param.GetValue("card_text"),
                    selltype = param.GetValue("selltype"),
                    begdate = param.GetValue("begdate"),
                    enddate = param.GetValue("enddate"),
                    comment = param.GetValue("comment"),
                    card_sums = param.GetValue("card_sums"),
                    card_way = param.GetValue("card_way"),
                    card_type = param.GetValue("card_type"),
                    card_scale = param.GetValue("card_scale"),
                    vip_discount = param.GetValue("vip_discount"),
                    bymuch = param.GetValue("bymuch"),
                    cr_date = this.self.GetDate,
                    cr_id = this.self.UserId,
                    cr_name = this.self.UserName,
                    up_sure = 0,
                    chk_sure = 0,
                    by_edtint = param.GetValue("by_edtint"),
                    parent_2_id = parent_id
                };
                // The client-supplied id is required (error code 301 when blank) and becomes the
                // row key. It was also passed to GetID while the code was being generated.
                this.self.CheckStringParams("单据编号", p1.id, true, 301);
                sql.add(db, p1);
                // The caller receives the generated bill code, which differs from the id it sent.
                back.Data = p1.code;
            }
            return back;
        }

        /// <summary>
        /// Updates only the editable plan columns plus ed_date and ed_name, keyed by the request
        /// id. code, d_type, states, chk_sure and the creator fields are not in the update object.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.item.edit", "编辑VIP充值方案")]
        public void Edit()
        {
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                Cloud.Public.DbObject param = this.self.GetDbObject;
                var p1 = new
                {
                    selltype = param.GetValue("selltype"),
                    card_text = param.GetValue("card_text"),
                    begdate = param.GetValue("begdate"),
                    enddate = param.GetValue("enddate"),
                    comment = param.GetValue("comment"),
                    card_sums = param.GetValue("card_sums"),
                    card_way = param.GetValue("card_way"),
                    card_type = param.GetValue("card_type"),
                    card_scale = param.GetValue("card_scale"),
                    vip_discount = param.GetValue("vip_discount"),
                    bymuch = param.GetValue("bymuch"),
                    ed_date = this.self.GetDate,
                    ed_name = this.self.UserName,
                    by_edtint = param.GetValue("by_edtint")
                };
                // The id is checked after the update object is built but before any write, so a
                // blank id stops the request with error 301 and nothing is written.
                this.self.CheckStringParams("单据编号", param.GetString("id"), true, 301);
                sql.edit(db, p1, param.GetString("id"));
            }
        }

        /// <summary>
        /// Deletes one plan by the id parameter. The id is validated before the transaction starts.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.item.del", "删除VIP充值方案")]
        public void Del()
        {
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id, true, 301);

                DAVipBalance sql = new DAVipBalance();

                // The delete runs between BeginTransaction and Commit, so whatever rows sql.del
                // touches are committed together.
                db.BeginTransaction();
                sql.del(db, id);
                db.Commit();
            }
        }

        /// <summary>
        /// 批量把添加的VIP加入方案中
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.sub.add", "新增VIP充值方案明细")]
        public Cloud.Public.CloudDataEntity AddSub()
        {
            // Adds one detail row per VIP type in the request array, all inside one transaction,
            // and returns an empty result entity.
            Cloud.Public.CloudDataEntity back = new Cloud.Public.CloudDataEntity();
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                Cloud.Public.DbArray param = this.self.GetDbArray;
                db.BeginTransaction();
                // This id is the plan id. It is stored in the detail row's code column, which is
                // the same key CopyBalanceform uses to find a plan's detail rows.
                string id = this.self.Get("id").Value;
                // Each array element carries a VIP type id in its own id field, and that value is
                // stored as viptype_id.
                foreach (Cloud.Public.DbObject item in param)
                {
                    // A VIP type that ExistsVip already reports for this plan is skipped, so
                    // sending the same list twice adds no rows the second time.
                    if (sql.ExistsVip(db, item.GetString("id"), id) == false)
                    {
                        var data = new
                        {
                            id = this.self.NewId,
                            code = id,
                            viptype_id = item.GetString("id")
                        };
                        // Every inserted detail row gets its own new id from this.self.NewId. The
                        // plan id goes only into code.
                        sql.addsub(db, data);
                    }
                }
                db.Commit();
            }
            return back;
        }

        [Cloud.Public.ApiAttr("business.vipbalance.sub.del", "删除VIP充值方案明细表")]
        public void DelSub()
        {
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                string id = this.self.Get("id").Value;
                // Removes a single detail row by the id parameter inside a transaction. The plan
                // is not loaded here, so its chk_sure value is not read.
                this.self.CheckStringParams("id", id, true, 301);

                db.BeginTransaction();
                sql.delsub(db, id);
                db.Commit();
            }
        }

        [Cloud.Public.ApiAttr("business.vipbalance.sub.clear", "清空单据明细")]
        public void ClearSub()
        {
            // Reads its key from the code parameter, while DelSub and QuerySub read id. The value
            // is checked before a connection is opened, and clearSub then runs without a
            // transaction.
            string id = this.self.Get("code").Value;
            this.self.CheckStringParams("单据编号", id, true, 301);
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                sql.clearSub(db, id);
            }
        }

        [Cloud.Public.ApiAttr("business.vipbalance.sub.get", "查询VIP充值方案明细")]
        public Cloud.Public.CloudDataEntity QuerySub()
        {
            Cloud.Public.CloudDataEntity back = new Cloud.Public.CloudDataEntity();
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                // Returns all detail rows for the plan id as a JSON model list. This endpoint has
                // no paging.
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据编号", id, true, 301);
                DAVipBalance sql = new DAVipBalance();
                System.Data.DataTable d = sql.querysub(db, id);
                back.Data = Cloud.Public.JsonHelper.ModelToJson(d);
            }
            return back;
        }

        [Cloud.Public.ApiAttr("business.vipbalance.chksure.set", "VIP充值方案审核登帐")]
        public void ChkSure()
        {
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                // The request object is wrapped in FormChksureEntity, and the user id and name are
                // then taken from the session so that the approval handler records the session
                // user.
                FormChksureEntity param = new FormChksureEntity(this.self.GetDbObject);
                param.userid = this.self.UserId;
                param.username = this.self.UserName;
                db.BeginTransaction();
                BLFormChksureVipBalance blchk = new BLFormChksureVipBalance(param);
                // The requested state decides which of the four handler calls runs. Each call gets
                // the same open transaction, which is committed afterwards. A state that matches
                // none of the four is committed with no handler call.
                if (param.states == Cloud.Public.Entity.EnumFormSureType.sure)
                {
                    blchk.Chksure(db);
                }
                if (param.states == Cloud.Public.Entity.EnumFormSureType.cancelsure)
                {
                    blchk.UnChksure(db);
                }
                if (param.states == Cloud.Public.Entity.EnumFormSureType.yessure)
                {
                    blchk.Sure(db);
                }
                if (param.states == Cloud.Public.Entity.EnumFormSureType.delsure)
                {
                    blchk.Unsure(db);
                }
                db.Commit();
            }
        }

        [Cloud.Public.ApiAttr("business.vipbalance.item.ovsure", "VIP充值方案结案")]
        public void ov_sure()
        {
            // The plan id is validated before a connection is opened, so a blank id stops the
            // request with error 301 and no database work takes place.
            string id = this.self.Get("id").Value;
            this.self.CheckStringParams("单据编号", id, true, 301);
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();

                // Closing sets ov_sure = 1 together with the closer's name and date, and keeps
                // chk_sure, so the depot and coupon guards still block a closed approved plan.
                var d = new { ov_sure = 1, ou_name = this.self.UserName, ou_date = this.self.GetDate };
                sql.edit(db, d, id);

            }
        }


        /// <summary>
        /// Adds depot rows to a plan. The plan is looked up by code first, and the request stops
        /// with a ResultException when the plan is missing or chk_sure is above zero.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.depot.list.add", "充值方案添加店铺范围")]
        public void AddDepot()
        {
            string code = this.self.Get("code").Value;
            this.self.CheckStringParams("单据编号", code, true, 301);
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                Cloud.Public.DbObject plan = sql.getItem(db, code);
                if (plan.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                // Any chk_sure value above zero counts as approved, so a plan whose chk_sure is 1
                // stops here.
                if (plan.GetInt32("chk_sure") > 0)
                {
                    throw new ResultException("单据已审核，不允许此操作！");
                }
                // The whole request parameter set is passed to addDepot together with the plan
                // code, and addDepot reads the depot selection from it.
                sql.addDepot(db, this.self.Params, code);
            }
        }


        /// <summary>
        /// Removes one depot row by its own id. The check label and parameter refer to the depot
        /// row rather than the plan, and no plan lookup takes place.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.depot.item.del", "充值方案删除店铺项")]
        public void DelDepotItem()
        {
            string id = this.self.Get("id").Value;
            this.self.CheckStringParams("店铺编号", id, true, 301);
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                sql.delDepotItem(db, id);
            }
        }

        /// <summary>
        /// Clears a plan's depot list under the same checks as AddDepot: the plan must exist and
        /// its chk_sure must not be above zero.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.depot.list.clear", "充值方案清空店铺列表")]
        public void ClearDepot()
        {
            string code = this.self.Get("code").Value;
            this.self.CheckStringParams("单据编号", code, true, 301);
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                DAVipBalance sql = new DAVipBalance();
                Cloud.Public.DbObject plan = sql.getItem(db, code);
                if (plan.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                if (plan.GetInt32("chk_sure") > 0)
                {
                    throw new ResultException("单据已审核，不允许此操作！");
                }
                sql.ClearDepot(db, this.self.Params, code);
            }
        }

        /// <summary>
        /// 选择优惠券
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.tickets.item.add", "充值方案添加券列表")]
        public void AddTickets()
        {
            // The plan code comes from the code parameter, and the coupons to attach come from the
            // request body array.
            string code = this.self.Get("code").Value;
            Cloud.Public.DbArray param = this.self.GetDbArray;
            // Each check here reports through ShowRaiseMessage and is written as a plain if with
            // no else, so the following steps sit directly after the message call.
            if (string.IsNullOrWhiteSpace(code))
            {
                this.self.ShowRaiseMessage("方案不能为空，不允许此操作！");
            }

            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                var sql = new DAVipBalance();
                var plan = sql.getItem(db, code);
                if (plan.IsEmpty())
                {
                    this.self.ShowRaiseMessage("方案已删除，不允许此操作！");
                }
                if (plan.GetInt32("chk_sure") > 0)
                {
                    this.self.ShowRaiseMessage("方案已审核，不允许此操作！");
                }
                // Each array element's id is a coupon id, and addTicket is called once per element
                // with the plan code.
                foreach (Cloud.Public.DbObject item in param)
                {
                    sql.addTicket(db, code, item.GetString("id"));
                }
            }
        }

        /// <summary>
        /// Duplicates a plan as a new bill: the header row is copied with a fresh id and code, then
        /// the detail, depot and coupon rows are copied under the new id. The new code is returned.
        /// </summary>
        [Cloud.Public.ApiAttr("business.vipbalance.tickets.item.copy", "复制充值方案生成新的单据")]
        public Cloud.Public.CloudDataEntity CopyBalanceform()
        {
            Cloud.Public.CloudDataEntity back = new Cloud.Public.CloudDataEntity();
            string src_id = this.self.Get("src_id").Value;
            using (Cloud.Public.DbBase db = this.self.GetDbBase())
            {
                // The source header is read directly from u_vipbalancepro by id rather than
                // through DAVipBalance.
                var param = db.QueryItem("select * from u_vipbalancepro where id = @src_id",
                         new
                         {
                             src_id = src_id
                         });

                DASystemFormBill x = new DASystemFormBill();
                string id = this.self.NewId;
                // The new code comes from GetID in the same way as in Add. It is also written to
                // pack_code, so both columns of the copy hold the same value.
                string code = x.GetID(db, Cloud.Public.Entity.EnumFormType.balanceform, this.self.UserId, id);
                // states, up_sure and chk_sure are set to 0 and the creator fields are set to the
                // current user, so the copy starts as a fresh unapproved bill no matter what state
                // the source was in.
                var p1 = new
                {
                    id = id,
                    states = 0,
                    d_type = param.GetValue("d_type"),
                    code = code,
                    pack_code = code,
                    card_text = param.GetValue("card_text"),
                    selltype = param.GetValue("selltype"),
                    begdate = param.GetValue("begdate"),
                    enddate = param.GetValue("enddate"),
                    card_sums = param.GetValue("card_sums"),
                    card_way = param.GetValue("card_way"),
                    bymuch = param.GetValue("bymuch"),
                    comment = param.GetValue("comment"),
                    up_sure = 0,
                    chk_sure = 0,
                    cr_date = this.self.GetDate,
                    cr_id = this.self.UserId,
                    cr_name = this.self.UserName,
                    card_type = param.GetValue("card_type"),
                    card_scale = param.GetValue("card_scale"),
                    parent_id =param.GetValue("parent_id"),
                    by_edtint = param.GetValue("by_edtint")
                };
                db.Insert("u_vipbalancepro", p1);
                // Every detail row of the source is copied under the new plan id, and each copy
                // gets a new row id from dbo.func_id().
                db.Execute(@"insert into u_vipbalanceprosub(id,code,viptype_id,card_balance,card_way,comment)
select dbo.func_id(),@new_id,viptype_id,card_balance,card_way,comment
from u_vipbalanceprosub where code = @src_id", new
                {
                    src_id = src_id,
                    new_id = id
                });
                // Depot rows keep the source's cr_name and cr_date, while the plan header takes
                // the current user's creator fields.
                db.Execute(@"insert into u_vipbalanceprodpt(id,code,depot_id,cr_name,cr_date)
select dbo.func_id(),@new_id,depot_id,cr_name,cr_date 
from u_vipbalanceprodpt where code = @src_id", new
                {
                    src_id = src_id,
                    new_id = id
                });

                // Coupon rows are copied with their ticket_nums, and each copy gets a new row id.
                db.Execute(@"insert into u_vipbalancepro_ticket(id,code,ticket_id,ticket_nums)
select dbo.func_id(),@new_id,ticket_id,ticket_nums 
from u_vipbalancepro_ticket where code=@src_id;", new { src_id = src_id, new_id = id });
                // The new bill code is returned, matching what Add returns.
                back.Data = code;
            }
            return back;
        }
    }
}

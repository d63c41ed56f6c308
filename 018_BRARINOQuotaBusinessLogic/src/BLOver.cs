/*
 * Closes business bills. QueryOverOrder lists bills page by page. OvsureMoveAndMsell closes one
 * same-area or cross-area delivery bill chosen by f_type, marks it checked when needed, and closes
 * its linked plan through DSMovePlan. AddOverOrder closes a batch of bills whose kind is chosen by
 * filter_type. Each write path runs its closing calls and updates inside one transaction on one
 * DbBase and commits at the end.
 */
using System.Text;
using System.Security.Cryptography;
using System.Net.Configuration;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic;

namespace BRARINO.Quota.BusinessLogic
{
    #region 单据结案-业务管理

    /// <summary>
    /// 单据结案
    /// </summary>    
    [ApiAttr("单据结案-业务管理")]
    public class BLOver : BaseBusiness
    {
        #region 分页查询结案单据
        /// <summary>
        /// 分页查询结案单据
        /// </summary>
        [ApiAttr("business.over.order.item.get", "分页查询结案单据")]
        public CloudDataEntity QueryOverOrder()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                DbPageTable ptable = new DbPageTable();
                // The page index comes from Params.PageIndex here, not from a separate request
                // value. queryData receives the full parameter set for its filtering.
                ptable.PageIndex = this.self.Params.PageIndex;
                DataAccess.DAOver dat = new DataAccess.DAOver();
                ptable = dat.queryData(db, ptable, this.self.Params);
                entity.Data = ptable.ToJson();
                entity.RecordCount = ptable.RecordCount;
            }
            return entity;
        }
        #endregion

        #region 结案同区或跨区发号单
        /// <summary>
        /// 结案同区或跨区发号单
        /// </summary>
        [ApiAttr("business.over.move.msell.item.set", "结案同区或跨区发货单")]
        public CloudDataEntity OvsureMoveAndMsell()
        {
            // f_type selects the table. A value of 1002 works on u_move through getMove and
            // OvSureMove, and 1003 works on u_msell through getMsell and OvSureMsell. Any other
            // value touches no data and returns an empty entity.
            string _id = this.self.Get("id").Value;
            int _id_type = this.self.Get("f_type").AsInt32;
            CloudDataEntity entity = new CloudDataEntity();
            if (_id_type == 1002)
            {
                using (DbBase db = this.self.GetDbBase())
                {
                    // 查询单据是否存在
                    DataAccess.DAOver dat = new DataAccess.DAOver();
                    // Three checks come before any write: the bill must be found, sure must be 0,
                    // and ov_sure must be false. Each failed check calls ShowRaiseMessage with its
                    // own message.
                    DbObject checkentity = dat.getMove(db, _id);
                    if (checkentity.IsEmpty())
                    {
                        this.self.ShowRaiseMessage("单据已删除，不允许此操作！");
                    }
                    if (checkentity.GetInt32("sure") > 0)
                    {
                        this.self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                    }
                    if (checkentity.GetBoolean("ov_sure"))
                    {
                        this.self.ShowRaiseMessage("单据已结案，不允许此操作！");
                    }
                    // The update always sets ov_sure, ov_date, ov_name, chk_comment and states to
                    // 1. The checker fields chk_sure, chk_name, chk_user and chk_date are added
                    // only when chk_sure is 0, so a bill that is already checked keeps its
                    // original checker and date.
                    DbObject update = new DbObject();
                    update.Add("ov_sure", true);
                    update.Add("ov_date", this.self.GetDate);
                    update.Add("ov_name", this.self.UserName);
                    if (checkentity.GetInt32("chk_sure") == 0)
                    {
                        update.Add("chk_sure", 1);
                        update.Add("chk_name", this.self.UserName);
                        update.Add("chk_user", this.self.UserId);
                        update.Add("chk_date", this.self.GetDate);
                        update.Add("chk_comment", "单据结案审核");
                        update.Add("states", 1);
                    }
                    else
                    {
                        update.Add("chk_comment", "单据结案审核");
                        update.Add("states", 1);
                    }
                    // The transaction starts after the reads and the update object are prepared.
                    // The plan close and the bill update are committed together.
                    db.BeginTransaction();

                    // cz_id links the bill to a plan. OvSureMove is called only when that plan is
                    // found and its ov_sure is false, so a plan that is already closed is not
                    // closed again.
                    DbObject o_value = dat.getMovePlan(db, checkentity.GetString("cz_id"));
                    if (!o_value.IsEmpty())
                    {
                        if (!o_value.GetBoolean("ov_sure"))
                        {
                            DSMovePlan DSMovePlan = new DSMovePlan(this.self.Params);
                            DSMovePlan.OvSureMove(db, o_value.GetString("id"));
                        }
                    }
                    // The update is keyed only on the id from the request, the same id used by
                    // getMove above.
                    db.Update("u_move", update, new { id = _id });
                    db.Commit();
                }
            }
            // 跨区发货
            if (_id_type == 1003)
            {
                using (DbBase db = this.self.GetDbBase())
                {
                    // 查询单据是否存在
                    DataAccess.DAOver dat = new DataAccess.DAOver();
                    // Repeats the steps of the 1002 branch against getMsell, OvSureMsell and table
                    // u_msell.
                    DbObject checkentity = dat.getMsell(db, _id);
                    if (checkentity.IsEmpty())
                    {
                        this.self.ShowRaiseMessage("单据已删除，不允许此操作！");
                    }
                    if (checkentity.GetInt32("sure") > 0)
                    {
                        this.self.ShowRaiseMessage("单据已登帐，不允许此操作！");
                    }
                    if (checkentity.GetBoolean("ov_sure"))
                    {
                        this.self.ShowRaiseMessage("单据已结案，不允许此操作！");
                    }
                    DbObject update = new DbObject();
                    update.Add("ov_sure", true);
                    update.Add("ov_date", this.self.GetDate);
                    update.Add("ov_name", this.self.UserName);
                    if (checkentity.GetInt32("chk_sure") == 0)
                    {
                        update.Add("chk_sure", 1);
                        update.Add("chk_name", this.self.UserName);
                        update.Add("chk_user", this.self.UserId);
                        update.Add("chk_date", this.self.GetDate);
                        update.Add("chk_comment", "单据结案审核");
                        update.Add("states", 1);
                    }
                    else
                    {
                        update.Add("chk_comment", "单据结案审核");
                        update.Add("states", 1);
                    }
                    db.BeginTransaction();

                    // The linked plan is looked up with getMovePlan in this branch too, then
                    // closed through OvSureMsell instead of OvSureMove.
                    DbObject o_value = dat.getMovePlan(db, checkentity.GetString("cz_id"));
                    if (!o_value.IsEmpty())
                    {
                        if (!o_value.GetBoolean("ov_sure"))
                        {
                            DSMovePlan DSMovePlan = new DSMovePlan(this.self.Params);
                            DSMovePlan.OvSureMsell(db, o_value.GetString("id"));
                        }
                    }
                    db.Update("u_msell", update, new { id = _id });
                    db.Commit();
                }
            }
            return entity;
        }


        #endregion

        #region 结案单据
        /// <summary>
        /// 结案单据
        /// </summary>
        [ApiAttr("business.over.order.item.add", "结案单据")]
        public CloudDataEntity AddOverOrder()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase db = this.self.GetDbBase())
            {
                // One transaction covers every item in the request array. Commit runs only after
                // the loop, so the whole batch is written together.
                db.BeginTransaction();
                DataAccess.DAOver dat = new DataAccess.DAOver();
                // filter_type is read once and applies to every item. Types 1, 2, 3, 7 and 9 call
                // DAOver update methods with the current user name and date. Types 4, 5, 6 and 8
                // go through DSQuota, DSMovePlan or DSOutindentChk built from the request
                // parameters. Any other value makes the loop do nothing before the commit.
                int _type = this.self.Get("filter_type").AsInt32;
                // Each array element contributes only its id. An empty array goes straight to
                // Commit.
                DbArray list = this.self.GetDbArray;
                foreach (DbObject item in list)
                {
                    // 新品通知单
                    if (_type == 1)
                    {
                        dat.UpdatePlanStates(db, this.self.UserName, this.self.GetDate, item.GetString("id"));
                    }
                    // 翻版通知单
                    if (_type == 2)
                    {
                        dat.UpdateMakeStates(db, this.self.UserName, this.self.GetDate, item.GetString("id"));
                    }
                    // 预订通知单
                    if (_type == 3)
                    {
                        dat.UpdateIndentStates(db, this.self.UserName, this.self.GetDate, item.GetString("id"));
                    }
                    // 报批单
                    if (_type == 4)
                    {
                        // A new service object is created for each item. All of them receive the
                        // same db, so they work inside the one open transaction.
                        DSQuota DSQuota = new DSQuota(this.self.Params);
                        DSQuota.OvSure(db, item.GetString("id"));
                    }
                    // 同区发货
                    if (_type == 5)
                    {
                        DSMovePlan DSMovePlan = new DSMovePlan(this.self.Params);
                        DSMovePlan.OvSureMove(db, item.GetString("id"));
                    }
                    // 跨区发货
                    if (_type == 6)
                    {
                        DSMovePlan DSMovePlan = new DSMovePlan(this.self.Params);
                        DSMovePlan.OvSureMsell(db, item.GetString("id"));
                    }
                    // 实单申请
                    if (_type == 7)
                    {
                        dat.UpdateOutIndentSqStates(db, this.self.UserName, this.self.GetDate, item.GetString("id"));
                    }
                    // 实单确认
                    if (_type == 8)
                    {
                        DSOutindentChk DSOutindentChk = new DSOutindentChk(this.self.Params);
                        DSOutindentChk.OvSure(db, item.GetString("id"));
                    }
                    // Type 9 calls UpdateIndepotplanStates with the same user name, date and id
                    // arguments as types 1, 2, 3 and 7.
                    if (_type == 9)
                    {
                        dat.UpdateIndepotplanStates(db, this.self.UserName, this.self.GetDate, item.GetString("id"));
                    }
                }
                db.Commit();
            }
            // Data is never set, so the caller gets back an empty entity once Commit has run.
            return entity;
        }
        #endregion
    }
    #endregion
}

/*
 * Serves the year-coefficient bill endpoints: paging and listing bills, creating and editing a
 * bill header, deleting a bill with its details, saving or deleting single year rows, and moving a
 * bill through audit and posting. Each method opens its own DbBase in a using block and hands the
 * database work to a fresh DACoefficientYear, so nothing is kept between calls. A bill starts as a
 * draft with states, chk_sure and sure all at 0. Edit accepts a bill only while both flags are
 * still 0, and within this class EditStates is the one path that later sets or clears those flags.
 */
using System;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using BRARINO.Finance.DataAccess;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// 设置年份系数
    /// </summary>
    [ApiAttr("财务管理-设置年份系数")]
    public class BLCoefficientYear : BaseBusiness
    {
        /// <summary>
        /// 获取年份系数列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.coefficient.page.get", "分页查询年份系数列表")]
        public CloudDataEntity PageQuery()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DACoefficientYear dao = new DACoefficientYear();
                DbPageTable dt = new DbPageTable();
                dt.PageIndex = self.Get("pageindex").ToInt32();
                // Page size is fixed at 20 rows whatever the client sends; only the page index
                // comes from the request, and the full parameter set is also passed to pageQuery.
                dt.PageSize = 20;

                dt = dao.pageQuery(dbBase, dt, self.Params);

                result.Data = dt.ToJson();
                // RecordCount is the total that pageQuery reports, not the number of rows on this
                // page; for example, 45 records at 20 per page fill 3 pages.
                result.RecordCount = dt.RecordCount;
            }
            return result;
        }
        /// <summary>
        /// 获取年份系数列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.coefficient.year.sub.get", "获取年份系数列表")]
        public CloudDataEntity GetSubList()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DACoefficientYear dao = new DACoefficientYear();
                // The bill id is read from the posted form object rather than the plain parameter
                // list, and an empty id is rejected before any query runs.
                string id = self.GetDbObject.GetString("id");

                self.CheckStringParams("单据编号", id);
                result.Data = JsonHelper.ModelToJson(dao.GetSubList(dbBase, id));
            }
            return result;
        }
        /// <summary>
        /// 增加年份系数单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.coefficient.year.item.add", "增加年份系数单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity result = new CloudDataEntity();
            DASystemFormBill dao_bill = new DASystemFormBill();

            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject formObj = self.GetDbObject;//键值  
                string newId = self.NewId;
                // A new bill always starts as a draft with states, chk_sure and sure at 0. Its
                // code comes from DASystemFormBill.GetCode for the current user, and the creator
                // fields come from the session rather than the form.
                var itemObj = new
                {
                    id = newId,
                    states = 0,
                    code = dao_bill.GetCode(dbBase, "u_oefficientyear", self.UserId),
                    set_date = formObj.GetValue("set_date"),
                    begdate = formObj.GetValue("begdate"),
                    enddate = formObj.GetValue("enddate"),
                    comment = formObj.GetValue("comment"),
                    chk_sure = 0,
                    sure = 0,
                    cr_date = self.GetDate,
                    cr_id = self.UserId,
                    cr_name = self.UserName,
                };

                DACoefficientYear daoYear = new DACoefficientYear();
                daoYear.add(dbBase, itemObj);

                // The response carries only the new id and its generated code, serialized as JSON.
                DbObject backobj = new DbObject();
                backobj.Add("id", newId);
                backobj.Add("code", itemObj.code);

                result.Data = JsonHelper.ModelToJson(backobj);
            }

            return result;
        }
        /// <summary>
        /// 修改年份系数
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.coefficient.year.item.edit", "修改年份系数")]
        public void Edit()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                DbObject db = self.GetDbObject;
                string id = db.GetString("id");
                self.CheckStringParams("单据编号", id);
                // This edit keeps the stored states and is refused once the bill is audited or
                // posted, so status changes go through EditStates.
                DbObject cblbill = new DACoefficientYear().getBill(dbBase, id);
                // A missing bill is refused, and so is an audited or posted one, before anything
                // is written.
                if (cblbill == null)
                    throw new ResultException("单据不存在，不允许此操作！");
                if (cblbill.GetInt32("chk_sure") > 0 || cblbill.GetInt32("sure") > 0)
                    throw new ResultException("单据已审核，不允许此操作！");
                // Only the set date, date range and comment are rewritten, so code, states and
                // creator fields keep their stored values. The update stamp records the user name
                // and the server time.
                var item = new
                {
                    set_date = db.GetValue("set_date"),
                    begdate = db.GetValue("begdate"),
                    enddate = db.GetValue("enddate"),
                    comment = db.GetValue("comment"),
                    up_id = self.UserName,
                    up_date = self.GetDate
                };
                DACoefficientYear dao = new DACoefficientYear();
                dao.edit(dbBase, item, id);
            }

        }
        /// <summary>
        /// 删除年份系数
        /// </summary>
        [ApiAttr("business.cert.coefficient.item.del", "删除年份系数")]
        public void Del()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);
            using (DbBase dbBase = self.GetDbBase())
            {
                DACoefficientYear dao = new DACoefficientYear();
                // The header delete and the detail delete run in one transaction and are committed
                // together.
                dbBase.BeginTransaction();
                dao.del(dbBase, id);
                dao.delsub(dbBase, id);
                dbBase.Commit();
            }

        }
        /// <summary>
        /// 保存年份系数明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.coefficient.year.save", "保存明细数据")]
        public CloudDataEntity SaveCoeYear()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DACoefficientYear dao = new DACoefficientYear();
                string id = self.Get("id").Value;
                string code = self.Get("code").Value;
                string year = self.Get("year").Value;
                string costxs = self.Get("costxs").Value;
                string fixedxs = self.Get("fixedxs").Value;
                string comment = self.Get("comment").Value;

                // Year is the only required field. Code, costxs, fixedxs and comment are passed on
                // as the raw request strings.
                self.CheckStringParams("年份", year);

                // An empty id means a new detail row, so a fresh id is generated and inserted;
                // otherwise the row with that id is updated. Either way that id is returned in
                // Data.
                if (string.IsNullOrEmpty(id))
                {
                    id = self.NewId;
                    var item = new { id, code, year, costxs, fixedxs, comment };
                    dao.InsertCoeYear(dbBase, item);
                    result.Data = id;
                }
                else
                {
                    var item = new { code, year, costxs, fixedxs, comment };
                    dao.UpdateCoeYear(dbBase, item, id);
                    result.Data = id;
                }
            }
            return result;
        }
        /// <summary>
        /// 删除草稿状态的年份系数
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.coefficient.year.del", "删除草稿状态的年份系数")]
        public CloudDataEntity DelCoeYear()
        {
            // Data is left unset, so the caller learns of success only from the absence of an
            // exception.
            CloudDataEntity result = new CloudDataEntity();

            string id = self.Get("id").Value;
            self.CheckStringParams("id", id);
            using (DbBase dbBase = self.GetDbBase())
            {
                DACoefficientYear dao = new DACoefficientYear();
                dbBase.BeginTransaction();
                dao.DeleteCoeYear(dbBase, id);
                dbBase.Commit();
            }

            return result;
        }
        /// <summary>
        /// 查询款式年份
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.cert.coefficient.styleyear.get", "查询款式年份")]
        public CloudDataEntity Query()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DACoefficientYear dbYear = new DACoefficientYear();
                // The DAO result is assigned to Data as it is, without the ModelToJson step that
                // the other queries use.
                result.Data = dbYear.Query(dbBase);
            }
            return result;
        }
        /// <summary>
        /// 修改状态：审核1、登账2、反审核3、反登账4
        /// </summary>
        [ApiAttr("business.cert.coefficient.styleyear.states.edit", "修改年份系数状态")]
        public void EditStates()
        {
            // Fields come from the posted form object. The date and comment are applied only by
            // audit (1) and posting (2); reverse audit and reverse posting stamp the server time
            // instead.
            DbObject db = self.GetDbObject;
            string id = db.GetString("id");
            int states = db.GetInt32("states");
            DateTime date = db.GetDateTime("date");
            string comment = db.GetString("comment");

            self.CheckStringParams("单据编号", db.GetString("id"));
            self.CheckIntParams("状态", states);
            self.CheckDateTimeParams("日期", date);


            using (DbBase dbBase = self.GetDbBase())
            {
                DACoefficientYear dao = new DACoefficientYear();


                // The bill is read before the transaction begins, and its chk_sure and sure flags
                // decide which transition is allowed.
                DbObject cblbill = dao.getBill(dbBase, id);
                if (cblbill == null)
                    throw new ResultException("单据不存在，不允许此操作！");


                // Valid path, traced: a draft (states 0, chk_sure 0, sure 0) goes through 1 to
                // states 1 with chk_sure 1, then through 2 to states 2 with sure 1. Case 4 brings
                // it back to states 1 with sure 0, and case 3 back to states 0 with chk_sure 0. A
                // states value outside 1–4 matches no case, so the transaction commits with
                // nothing changed.
                dbBase.BeginTransaction();
                switch (states)
                {
                    case 1://审核单据
                        // Audit checks only chk_sure. A posted bill also has chk_sure set, because
                        // posting requires it, so it is refused here too.
                        if (cblbill.GetInt32("chk_sure") > 0)
                            throw new ResultException("单据已审核，不允许此操作！");

                        dao.edit(dbBase, new
                        {
                            states = 1,
                            chk_sure = 1,
                            chk_id = self.UserId,
                            chk_name = self.UserName,
                            comment,
                            chk_date = date,
                        }, id);
                        break;
                    case 2://登账单据
                        if (cblbill.GetInt32("sure") > 0)
                            throw new ResultException("单据已登帐，不允许此操作！");
                        if (cblbill.GetInt32("chk_sure") == 0)
                            throw new ResultException("单据没有审核，不允许此操作！");

                        dao.edit(dbBase, new
                        {
                            states = 2,
                            sure = 1,
                            sure_id = self.UserId,
                            sure_name = self.UserName,
                            comment,
                            sure_date = date,
                        }, id);

                        // Once the bill is marked posted, addCoefficientYear is called with the
                        // bill id and user name in the same transaction, so the flag change and
                        // that call are committed together.
                        dao.addCoefficientYear(dbBase, id, self.UserName);

                        break;
                    case 3://未审核单据
                        // Reverse audit needs a bill that is audited but not posted, so posting
                        // must first be reversed through case 4.
                        if (cblbill.GetInt32("chk_sure") == 0)
                            throw new ResultException("此单据没有审核，不允许此操作！");

                        if (cblbill.GetInt32("sure") > 0)
                            throw new ResultException("此单据已登帐，不允许此操作！");

                        // The chk_* fields are overwritten with the user and time of the reversal
                        // rather than cleared.
                        dao.edit(dbBase, new
                        {
                            states = 0,
                            chk_sure = 0,
                            chk_id = self.UserId,
                            chk_name = self.UserName,
                            chk_date = self.GetDate,
                            up_date = self.GetDate,
                            up_id = self.UserName
                        }, id);
                        break;
                    case 4://未登账单据
                        // Reverse posting requires only that sure is set. It puts states back to
                        // 1, the audited value, and then calls delCoefficientYear for the bill in
                        // the same transaction.
                        if (cblbill.GetInt32("sure") == 0)
                            throw new ResultException("此单据没有登账，不允许反登账！");

                        dao.edit(dbBase, new
                        {
                            states = 1,
                            sure = 0,
                            sure_id = self.UserId,
                            sure_name = self.UserName,
                            sure_date = self.GetDate,
                            up_date = self.GetDate,
                            up_id = self.UserName
                        }, id);

                        dao.delCoefficientYear(dbBase, id);
                        break;
                }
                dbBase.Commit();
            }
        }
    }
}

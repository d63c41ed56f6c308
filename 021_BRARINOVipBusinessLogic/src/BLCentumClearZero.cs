/*
 * Handles VIP points clear-to-zero. One call fills a temp table with clear data from the request
 * parameters, another pages through the valid rows, and another applies corrections.
 * `CentumZeroInvaildAdd` groups the current user's staged rows in `s_vipclearcentum` by depot and
 * makes one points adjustment bill per depot. Inside one transaction it adds each bill, marks it
 * checked, posts it and applies it to accounts, then deletes the staged data and commits. A
 * separate call returns the VIP type list as JSON.
 */
using System;
using System.Text;

//服务框架基类引用
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.ALiYun.Entity;

using BRARINO.Vip.DataAccess;

using Cloud.Domain.BusinessLogic;
using Cloud.Public.DataAccess.system;
namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("VIP管理-积分清零-业务")]
    public class BLCentumClearZero : BaseBusiness
    {

        /// <summary>
        /// The result is written into the temp table named by `GetTempTable`, so the returned
        /// entity carries no data.
        /// </summary>
        [ApiAttr("business.vip.centum.clear.get", "重新生成积分清零数据")]
        public CloudDataEntity GetCentumZero()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DACentumClearZero dal = new DACentumClearZero();
                string tempTable = this.self.GetTempTable;
                dal.GetCentumZero(db, tempTable, this.self.Params); 
            }
            return ret;
        }
        [ApiAttr("business.vip.centum.clear.vaild.get", "积分清零有效数据")]
        public CloudDataEntity GetCentumZeroByVaild()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DACentumClearZero dal = new DACentumClearZero();
                DbPageTable dt = new DbPageTable();
                // Only the page index comes from the request; the other paging settings stay as
                // `DbPageTable` sets them. `RecordCount` returns the total for the pager.
                dt.PageIndex = this.self.Get("pageindex").ToInt32();
                dt = dal.GetCentumZeroByValid(db, dt, this.self.Params);
                ret.Data = dt.ToJson();
                ret.RecordCount = dt.RecordCount;
            }
            return ret;
        }

        [ApiAttr("business.vip.centum.clear.edit", "积分修正")]
        public CloudDataEntity CentumZeroInvaildEdit()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DACentumClearZero dal = new DACentumClearZero();
                dal.CentumZeroInvaildEdit(db,this.self.Params);
            }
            return ret;
        }

        [ApiAttr("business.vip.centum.clear.add","积分清零（生成积分调整单）")]
        public CloudDataEntity CentumZeroInvaildAdd()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DACentumClearZero dal = new DACentumClearZero();
                DbObject userObj = this.self.GetDbObject;
                DASystemFormBill daFormBill = new DASystemFormBill();
                // Rows are counted per depot and sorted by ascending count, so the depot with the
                // fewest staged rows is processed first. This query runs before the transaction
                // starts.
                DbArray allDepot = db.Query(@"SELECT depot_id,COUNT(1)
FROM dbo.s_vipclearcentum AS a
WHERE a.userid = @userid
GROUP BY depot_id
ORDER BY COUNT(1)",new {userid=this.self.UserId});
                // Every bill, status change, account update and the final delete share this
                // transaction. An exception thrown in the loop skips the `Commit` below.
                db.BeginTransaction();
                string formBillId = "";
                foreach (DbObject allObj in allDepot)
                {
                    // Each depot gets a fresh `id`, and `GetID` issues a bill code for the points
                    // adjustment form type from it. When `comment` is empty, a default text naming
                    // `set_date` is used, and the same text goes to the sub rows.
                    var id = this.self.NewId;
                    var billId = daFormBill.GetID(db, EnumFormType.积分调整单, this.self.UserId, id);
                    var paramsObj = new
                    {
                        id = id,
                        chk_sure = 0,
                        code = billId,
                        selltype = userObj.GetValue("selltype"),
                        set_date = userObj.GetValue("set_date"),
                        set_text = userObj.GetValue("set_text"),
                        cr_date = userObj.GetValue("cr_date"),
                        creator = this.self.UserName,
                        chk_flag = 0,
                        chk_sure_flag = 0,
                        sure_flag = 0,
                        comment = userObj.GetString("comment") == "" ? "积分清零,清空" + userObj.GetString("set_date") + "之前的数据！" : userObj.GetString("comment"),
                    };
                    this.self.CheckStringParams("单据编号", paramsObj.id, true, 301);
                    dal.Add(db, paramsObj);

                    // Passes this group's `depot_id`, so each bill is tied to one depot.
                    dal.AddSub(db, id, this.self.Params, paramsObj.comment, allObj.GetString("depot_id"));

                    // The bill is dated one second before `set_date`. For example, a `set_date` of
                    // 2020-01-01 00:00:00 gives 2019-12-31 23:59:59, which is used as both the
                    // check date and the posting date.
                    DateTime doDate = userObj.GetDateTime("set_date").AddSeconds(-1);
                    //单据状态
                    var obj = dal.check_status(db, id);
                    this.self.CheckDateTimeParams("日期", doDate, true, 301);
                    //审核不能重复按
                    dal.check_chksure(db, id);
                    // The bill was just inserted with `chk_sure` 0, so these guards re-read its
                    // stored state before the check step.
                    if (obj == null)
                    {
                        throw new ResultException("此单不存在，不允许审核！");
                    }
                    if (obj.GetInt32("chk_sure") == Cloud.Public.Entity.common.yesNo.Yes)
                    {
                        throw new ResultException("此单据已审核，不允许再次审核！");
                    }

                    // The check step sets `chk_sure` to Yes with `chk_sure_flag` 1. The row is
                    // then re-read, so the posting guards see the value actually saved.
                    dal.edit_status(db, new
                    {
                        chk_sure = Cloud.Public.Entity.common.yesNo.Yes,
                        chk_sure_flag = 1,
                        chk_sure_id = this.self.UserId,
                        chk_sure_name = this.self.UserName,
                        chk_sure_date = doDate,
                        chk_sure_text = "",
                        edit_date = this.self.GetDate,
                        editor = this.self.UserName,
                    }, new
                    {
                        id = id,
                    });
                    //登账
                    var sureObj = dal.check_status(db, id);

                    this.self.CheckDateTimeParams("日期", doDate, true, 301);
                    if (sureObj == null)
                    {
                        throw new ResultException("此单不存在，不允许审核！");
                    }
                    if (sureObj.GetInt32("sure") == Cloud.Public.Entity.common.yesNo.Yes)
                    {
                        throw new ResultException("此单据已登账，不允许再次登账！");
                    }
                    // Posting requires a checked bill that is not yet posted. The update below
                    // sets `sure` to Yes and `sure_flag` to 2.
                    if (sureObj.GetInt32("chk_sure") == 0)
                    {
                        throw new ResultException("此单据没有审核，不允许登账！");
                    }
                    dal.edit_status(db, new
                    {
                        sure_flag = 2,
                        sure = Cloud.Public.Entity.common.yesNo.Yes,
                        sure_id = this.self.UserId,
                        sure_name = this.self.UserName,
                        sure_date = doDate,
                        sure_text = "",
                        edit_date = this.self.GetDate,
                        editor = this.self.UserName,

                    }, new
                    {
                        id= id,
                      });
                    // Applies the posted bill to the VIP accounts using the same connection, so it
                    // joins the open transaction.
                    BLVipAccountDomain blDomain = new BLVipAccountDomain(this.self.Params);
                    blDomain.JFChangeSure(db, id);
                    // This is overwritten on every pass, so only the last depot's bill code is
                    // kept. Because of the ascending sort, that is the depot with the most rows.
                    formBillId = billId;
                }
                // The staged data is deleted once, after all depots are done, and before the
                // commit.
                dal.DelData(db,this.self.Params);
                db.Commit();
                // The reply names one bill code followed by the total bill count, for example code
                // X with 3 depots gives "X等3张单". With no staged rows the loop never runs, which
                // gives an empty code and a count of 0.
                ret.Data = formBillId+"等" + allDepot.Count + "张单";
            }
            return ret;
        }
        [ApiAttr("public.vip.type.clear.get","获取会员类型")]
        public CloudDataEntity GetVipType()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DACentumClearZero dal = new DACentumClearZero();
                DbArray da = dal.GetVipType(db);
                // Serializes the returned rows into JSON for the response.
                ret.Data = JsonHelper.ModelToJson(da);
            }
            return ret;
        }

        [ApiAttr("business.vip.centum.clear.excel.out", "Excel导出")]
        public CloudDataEntity ExcelOut()
        {
            CloudDataEntity ret = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DACentumClearZero dal = new DACentumClearZero();
            }
            return ret;
        }
    }
}

/*
 * Handles requests for a temporary credit limit raised against allocation, cross-region notice or
 * shipping bills, and their approval. AddQuota and AddSell load the source bill and take the
 * requested amount as the negated cy_sums. They refuse repeat requests through existsForm and
 * existsForm2, then insert a u_quota_sp row with states and chk_sure at 0 under a generated code.
 * Sure either approves that row with an end date or reverts it to 0, and it can revert only while
 * the source bill named by selltype and cz_id is unapproved. The selltype strings written by the
 * add methods are the ones Sure compares to pick the source table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using BRARINO.Finance.DataAccess;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Finance.BusinessLogic
{
    [ApiAttr("财务管理-临时额度审批-业务")]
    public class BLQuotaSp : BaseBusiness
    {

        /// <summary>
        /// 返回审批界面字段列表
        /// </summary>
        [ApiAttr("business.finance.quotasp.fields.get", "返回审批界面字段列表")]
        public CloudDataEntity GetQueryFields()
        {
                // The grid columns are built in code and passed straight to the CloudFieldEntity
                // constructor. The sqsums, znums and spsums entries carry the "SUM" argument.
                var cols = new List<CloudFieldEntity>();
                cols.AddRange(new CloudFieldEntity[]{
                new CloudFieldEntity(100100, "code", "申请单号", 165, "单据", "", true, false, 0),
                new CloudFieldEntity(100200, "selltype", "业务类型", 75, "明细", "", true, false, 0),
                new CloudFieldEntity(100100, "bill", "单据编号", 165, "单据", "", true, false, 0),
                new CloudFieldEntity(100300, "set_date", "申请日期 ", 80, "明细", "", true, false, 0),
                new CloudFieldEntity(100800, "sqsums", "申请金额", 70, "明细", "SUM", true, false, 0),
                new CloudFieldEntity(100600, "setdepotid", "发货地编号", 80, "明细", "", true, false, 0),
                new CloudFieldEntity(100700, "setdepot_name", "发货地名称", 90, "明细", "", true, false, 0),
                new CloudFieldEntity(100400, "merchantid", "结算方", 80, "明细", "", true, false, 0),
                new CloudFieldEntity(100400, "depotid", "收货地编号", 80, "明细", "", true, false, 0),
                new CloudFieldEntity(100500, "depot_name", "收货地名称", 90, "明细", "", true,false,0),
                new CloudFieldEntity(100701, "znums", "单据数量", 70, "明细", "SUM", true, false, 0),
                new CloudFieldEntity(100800, "spsums", "单据金额", 70, "明细", "SUM", true, false, 0),
                new CloudFieldEntity(101200, "chk_name", "审批人", 80, "明细", "", true, false, 0),
                new CloudFieldEntity(101300, "chk_date", "审批时间", 130, "明细", "", true, false, 0),
                new CloudFieldEntity(100300, "end_date", "到期日期 ", 80, "明细", "", true, false, 0),
                new CloudFieldEntity(101800, "comment", "单据备注", 277, "明细", "", true, false, 0),
                new CloudFieldEntity(101000, "cr_name", "制单人", 80, "明细", "", true, false, 0),
                new CloudFieldEntity(101100, "cr_date", "制单时间", 130, "明细", "", true, false, 0)
                
                });

                var entity = new CloudDataEntity();
                entity.Data = cols.ToJson();
                return entity;
        }

        [ApiAttr("business.finance.quotasp.quota.add", "申请配货临时信誉额度")]
        public CloudDataEntity AddQuota()
        {
            var entity = new CloudDataEntity();

            var obj = self.GetDbObject;
            var id = self.Get("id").Value;
            // cy_sums is negated, so a shortfall sent as -500 becomes a requested amount of 500. A
            // zero or positive cy_sums gives cyreduce <= 0 and fails the amount check below.
            var cyreduce = self.Get("cy_sums").AsDecimal * decimal.MinusOne;
            using (var db = self.GetDbBase())
            {
                var daqs = new DAQuotaSp();
                // When MenuId is 1022002, the source is read from getMsellplan and the row is
                // labelled 跨区通知; any other menu reads from getQuota and labels it 配货业务. Both
                // branches write d_type 配货 and funs 0.
                if (self.MenuId == 1022002)
                {
                    var gm = daqs.getMsellplan(db, id);
                    if (gm.IsEmpty())
                    {
                       self.ShowRaiseMessage("跨区调拨通知单已删除，不允许此操作！");
                    }
                    if (cyreduce <= decimal.Zero)
                    {
                       self.ShowRaiseMessage("差异金额不正确，不允许此操作！");
                    }

                    // These two checks refuse a repeat request for the same id. One message covers
                    // a request still pending; the other covers an approved request that has not
                    // expired.
                    if (daqs.existsForm(db, id))
                    {
                        self.ShowRaiseMessage("单据已提交临时额度申请，单据待审批，不允许重复提交！");
                    }
                    if (daqs.existsForm2(db, id))
                    {
                        self.ShowRaiseMessage("单据已提交临时额度申请，单据已审批未过期！");
                    }

                    var formbill = new DASystemFormBill();
                    // The request code comes from DASystemFormBill.GetCode for the u_quota_sp
                    // form, and it is returned to the caller as Data.
                    var billCode = formbill.GetCode(db, "u_quota_sp", self.UserId);
                    // start_date and end_date are both set to now; Sure later replaces end_date
                    // with the approver's chosen date. In this branch spsums is read from the
                    // source's getspsums column.
                    db.Insert("u_quota_sp", new
                           {
                               id = self.NewId,
                               code = billCode,
                               states = 0,
                               d_type = enum_u_quotasp_d_type.配货,
                               selltype = "跨区通知",
                               ext_code = gm.GetString("code"),
                               cz_id = id,
                               setdepot_id = gm.GetString("setdepot_id"),
                               depot_id = gm.GetString("depot_id"),
                               parentid = gm.GetString("parentid"),
                               set_date = DateTime.Now,
                               funs = 0,
                               sqsums = cyreduce,
                               znums = gm.GetInt32("znums"),
                               spsums = gm.GetDecimal("getspsums"),
                               start_date = DateTime.Now,
                               end_date = DateTime.Now,
                               chk_sure = 0,
                               cr_name = self.UserName,
                               cr_id = self.UserId
                           });
                    entity.Data = billCode;

                }
                else
                {
                    var gm = daqs.getQuota(db, id);
                    if (gm.IsEmpty())
                    {
                       self.ShowRaiseMessage("配货单已删除，不允许此操作！");
                    }
                    if (cyreduce <= decimal.Zero)
                    {
                       self.ShowRaiseMessage("差异金额不正确，不允许此操作！");
                    }

                    if (daqs.existsForm(db, id))
                    {
                        self.ShowRaiseMessage("单据已提交临时额度申请，单据待审批，不允许重复提交！");
                    }
                    if (daqs.existsForm2(db, id))
                    {
                        self.ShowRaiseMessage("单据已提交临时额度申请，单据已审批未过期！");
                    }

                    var formbill = new DASystemFormBill();
                    var billCode = formbill.GetCode(db, "u_quota_sp", self.UserId);
                    // The row has the same shape as the cross-region branch, except for the
                    // selltype text and spsums being read from the spsums column.
                    db.Insert("u_quota_sp", new
                    {
                        id = self.NewId,
                        code = billCode,
                        states = 0,
                        d_type = enum_u_quotasp_d_type.配货,
                        selltype = "配货业务",
                        ext_code = gm.GetString("code"),
                        cz_id = id,
                        setdepot_id = gm.GetString("setdepot_id"),
                        depot_id = gm.GetString("depot_id"),
                        parentid = gm.GetString("parentid"),
                        set_date = DateTime.Now,
                        funs = 0,
                        sqsums = cyreduce,
                        znums = gm.GetInt32("znums"),
                        spsums = gm.GetDecimal("spsums"),
                        start_date = DateTime.Now,
                        end_date = DateTime.Now,
                        chk_sure = 0,
                        cr_name = self.UserName,
                        cr_id = self.UserId
                    });
                    entity.Data = billCode;
                }
            }
            return entity;

        }

        [ApiAttr("business.finance.quotasp.sell.add", "申请发货临时信誉额度")]
        public CloudDataEntity AddSell()
        {
            var entity = new CloudDataEntity();

            var obj = self.GetDbObject;
            var id = self.Get("id").Value;
            var cyreduce = self.Get("cy_sums").AsDecimal * decimal.MinusOne;
            using (var db = self.GetDbBase())
            {
                var daqs = new DAQuotaSp();
                // Shipping requests load their source from getSell. Their rows differ from
                // AddQuota's in d_type 发货, selltype 发货业务 and funs 1.
                var gm = daqs.getSell(db, id);
                if (gm.IsEmpty())
                {
                    self.ShowRaiseMessage("发货单已删除，不允许此操作！");
                }
                if (cyreduce <= decimal.Zero)
                {
                    self.ShowRaiseMessage("差异金额不正确，不允许此操作！");
                }

                if (daqs.existsForm(db, id))
                {
                    self.ShowRaiseMessage("单据已提交临时额度申请，单据待审批，不允许重复提交！");
                }
                if (daqs.existsForm2(db, id))
                {
                    self.ShowRaiseMessage("单据已提交临时额度申请，单据已审批未过期！");
                }

                var formbill = new DASystemFormBill();
                var billCode = formbill.GetCode(db, "u_quota_sp", self.UserId);
                db.Insert("u_quota_sp", new
                {
                    id = self.NewId,
                    code = billCode,
                    states = 0,
                    d_type = enum_u_quotasp_d_type.发货,
                    selltype = "发货业务",
                    ext_code = gm.GetString("code"),
                    cz_id = id,
                    setdepot_id = gm.GetString("setdepot_id"),
                    depot_id = gm.GetString("depot_id"),
                    parentid = gm.GetString("parentid"),
                    set_date = DateTime.Now,
                    funs = 1,
                    sqsums = cyreduce,
                    znums = gm.GetInt32("znums"),
                    spsums = gm.GetDecimal("spsums"),
                    start_date = DateTime.Now,
                    end_date = DateTime.Now,
                    chk_sure = 0,
                    cr_name = self.UserName,
                    cr_id = self.UserId
                });
                entity.Data = billCode;
            }
            return entity;
        }

        [ApiAttr("business.finance.quotasp.quota.del", "删除临时额度单据")]
        public void Del()
        {

            // An empty or whitespace id is refused; otherwise the u_quota_sp row with that id is
            // deleted.
            var id = self.Get("id").AsString;

            if (string.IsNullOrWhiteSpace(id))
            {
                self.ShowRaiseMessage("单据不存在，不允许此操作！");
            }

            using (var db = self.GetDbBase())
            {
                db.Delete("u_quota_sp", new { id = id });
            }
        }

        [ApiAttr("business.finance.quotasp.quota.query", "查询业务单据")]
        public CloudDataEntity QueryData()
        {
            var entity = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var daqs = new DAQuotaSp();
                // The full request parameter set goes to getDataTable, and its result is placed in
                // Data as returned, without the ToJson call most other endpoints here make.
                var r = daqs.getDataTable(db, self.Params);
                entity.Data = r;

            }

            return entity;
        }

        [ApiAttr("business.finace.quotasp.states.sure", "审核单据")]
        public void Sure()
        {
            
            var obj = self.GetDbObject;
            var id = obj.GetString("id");
            if (string.IsNullOrWhiteSpace(id))
            {
                self.ShowRaiseMessage("单据编号不能为空！");
            }

            // filter_states picks the action: 0 approves a pending request and 3 reverts it. Any
            // other value leaves the row unchanged.
            var status = self.Get("filter_states").AsInt32;

            if (status == 0)
            {
                var enddate = obj.GetDateTime("end_date");
                var setdate = obj.GetDateTime("set_date");
                // Dates are compared by day only. With set_date on day 10, an end_date on day 9 is
                // refused and one on day 10 passes, provided that day is not before today.
                if (enddate.Date < setdate.Date)
                {
                    self.ShowRaiseMessage("到期日期不能小于申请日期！");
                }
                if (enddate.Date < DateTime.Now.Date)
                {
                    self.ShowRaiseMessage("到期日期不能小于今天！");
                }
                // Approval sets states and chk_sure to 1, stamps the current user and time, and
                // stores end_date, by_sell and comment from the request.
                var update = new
                {
                    states = 1,
                    chk_sure = 1,
                    chk_id = self.UserId,
                    chk_name = self.UserName,
                    chk_date = DateTime.Now,
                    end_date = enddate,
                    by_sell = obj.GetValue("by_sell"),
                    comment = obj.GetString("comment")
                };

                using (var db = self.GetDbBase())
                {

                  
                    db.Update("u_quota_sp", update, new { id = id });
                }
            }

            if (status == 3)
            {
                
                using (var db = self.GetDbBase())
                {
                    // A revert is blocked when the source bill, found by cz_id in the table
                    // selltype points to, already has chk_sure > 0. Both values are read from the
                    // request object, and a selltype matching none of the three strings skips
                    // every check.
                    if (obj.GetString("selltype") == "配货业务")
                    {
                        var sql = "select 1 from u_quota where id = @cz_id and chk_sure > 0";
                        if (db.ExistsSql(sql, new { cz_id = obj.GetString("cz_id") }))
                        {
                            self.ShowRaiseMessage("配货单已审核，不允许此操作！");
                        }
                    }
                    if (obj.GetString("selltype") == "发货业务")
                    {
                        var sql = "select 1 from u_sell where id = @cz_id and chk_sure > 0";
                        if (db.ExistsSql(sql, new { cz_id = obj.GetString("cz_id") }))
                        {
                            self.ShowRaiseMessage("发货单已审核，不允许此操作！");
                        }
                    }
                    if (obj.GetString("selltype") == "跨区通知")
                    {
                        var sql = "select 1 from u_moveplan where id = @cz_id and chk_sure > 0";
                        if (db.ExistsSql(sql, new { cz_id = obj.GetString("cz_id") }))
                        {
                            self.ShowRaiseMessage("跨区通知单已审核，不允许此操作！");
                        }
                    }
                    // Only states and chk_sure are reset; chk_id, chk_name, chk_date and end_date
                    // keep the values written at approval.
                    var update = new { states = 0, chk_sure = 0 };
                    db.Update("u_quota_sp", update, new { id = obj.GetString("id") });
                }

            }

        }

    }
}

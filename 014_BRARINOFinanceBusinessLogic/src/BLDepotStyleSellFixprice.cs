/*
 * Exposes API endpoints for a depot style pricing bill. They query and maintain the bill header,
 * its linked depots and its style price lines, and move the bill through approval and posting.
 * Every endpoint opens its own database handle from self.GetDbBase in a using block, builds a
 * DADepotStyleSellFixprice and passes it request values read through self (Get, Params,
 * GetDbObject). New headers start with chk_sure and sure at 0, and EditStates reads those two
 * flags to decide which state change is allowed. Posting calls BLSellstyPricetj.AddSellPricefixSty
 * and reversing it calls DASellstyPricetj.delSellPricefixSty, each in the same transaction as the
 * status update.
 */
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using BRARINO.Finance.DataAccess;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.finance;
using Cloud.Public.DataAccess.finance;

namespace BRARINO.Finance.BusinessLogic
{
    /// <summary>
    /// Each public method is one endpoint, keyed by the string in its ApiAttr. Input arrives
    /// through self rather than method parameters, and results come back in CloudDataEntity.Data,
    /// with RecordCount set for paged calls.
    /// </summary>
    [ApiAttr("财务管理-店铺款式定价单-业务处理")]
    public class BLDepotStyleSellFixprice : BaseBusiness
    {
        [ApiAttr("business.finace.sellpricefix.qfields.get", "获取单据查询界面字段列表")]
        public CloudDataEntity GetQueryColumns()
        {
            // The column definitions come from DAFinanceColumns.GetdptStyleSellFixPrice and are
            // returned as JSON; no database handle is opened.
            var fields = new DAFinanceColumns();
            var entity = new CloudDataEntity();
            entity.Data = fields.GetdptStyleSellFixPrice().ToJson();
            return entity;
        }

        [ApiAttr("business.finace.sellpricefix.item.get", "分页查询店铺款定价单")]
        public CloudDataEntity Query()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var dahsfp = new DADepotStyleSellFixprice();
                var pageTable = new DbPageTable();
                // Only pageindex is set on the page table here. query receives the whole request
                // parameter set plus d_type and returns the filled DbPageTable, whose RecordCount
                // is copied onto the result next to the page data.
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable = dahsfp.query(db, pageTable, self.Params, self.Get("d_type").ToInt32());
                entity.Data = pageTable.ToJson();
                entity.RecordCount = pageTable.RecordCount;
            }
            return entity;
        }

        [ApiAttr("business.finace.sellpricefix.item.add", "新增款式发货定价方案")]
        public CloudDataEntity Add()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var dahpf = new DADepotStyleSellFixprice();
                var obj = self.GetDbObject;
                var bill = new DASystemFormBill();
                // code comes from DASystemFormBill.GetID, given the form type, the current user
                // and the incoming id, and it is the value returned to the caller. t_type,
                // chk_sure and sure are forced to 0, so a new bill starts unapproved and unposted,
                // which is the state EditStates case 1 expects. idkey records the session's
                // merchant.
                var param = new
                {
                    id = obj.GetString("id"),
                    code = bill.GetID(db, EnumFormType.款式发货定价单, self.UserId, obj.GetString("id")),
                    bill = obj.GetValue("bill"),
                    t_type = 0,
                    d_type = obj.GetValue("d_type"),
                    selltype = obj.GetValue("selltype"),
                    set_date = obj.GetDateTime("set_date"),
                    set_text = obj.GetValue("set_text"),
                    chk_sure = 0,
                    sure = 0,
                    comment = obj.GetValue("comment"),
                    cr_name = self.UserName,
                    cr_date = self.GetDate,
                    idkey = self.Merchant_Id
                    
                };
                self.CheckStringParams("id", param.id);
                dahpf.add(db, param);
                // The caller gets the generated code, not the row id.
                entity.Data = param.code;
            }
            return entity;
        }

        [ApiAttr("business.finace.sellpricefix.item.edit", "修改店铺款式发货定价单")]
        public void Edit()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var dahpf = new DADepotStyleSellFixprice();
                var obj = self.GetDbObject;
                var bill = new DASystemFormBill();
                // The field set carries only descriptive header values and no chk_sure, sure or
                // status, so an edit leaves the approval state as it was. cr_name and cr_date are
                // overwritten with the current user and time on each edit.
                var param = new
                {
                    bill = obj.GetValue("bill"),
                    d_type = obj.GetValue("d_type"),
                    selltype = obj.GetValue("selltype"),
                    set_date = obj.GetDateTime("set_date"),
                    set_text = obj.GetValue("set_text"),
                    comment = obj.GetValue("comment"),
                    cr_name = self.UserName,
                    cr_date = self.GetDate
                };
                self.CheckStringParams("id", obj.GetString("id"));
                // The row is picked by the request object's id, which is passed separately from
                // the field set.
                dahpf.edit(db, param, obj.GetString("id"));
            }
        }

        [ApiAttr("business.finace.sellpricefix.item.del", "删除店铺款式发货定价单")]
        public void Del()
        {          
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("id", id);
                var dafgs = new DADepotStyleSellFixprice();
                // The delete runs inside a transaction, so whatever del removes is committed by
                // the single Commit below. If del throws, Commit is not reached.
                db.BeginTransaction();
                dafgs.del(db, id);
                db.Commit();
            }
        }

        [ApiAttr("business.finace.sellpricefix.depot.get", "获取定价单关联的店铺")]
        public CloudDataEntity GetDepot()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                // Depot links belong to a bill and are looked up by the code parameter, not by id.
                var code = self.Get("code").Value;
                self.CheckStringParams("单据id", code);
                var dapag = new DADepotStyleSellFixprice();
                entity.Data = dapag.getDepot(db, code).ToJson();
            }
            return entity;
        }

        [ApiAttr("business.finace.sellpricefix.depot.add", "添加定价单关联的店铺")]
        public void AddDepot()
        {
            var code = self.Get("code").Value;
            self.CheckStringParams("单据id", code);
            using (var db = self.GetDbBase())
            {
                var dadsfp = new DADepotStyleSellFixprice();
                // The depots to link are taken from the full request parameter set; only code is
                // checked here.
                dadsfp.addDepot(db, code, self.Params);
            }
           
        }

        [ApiAttr("business.finace.sellpricefix.depot.del", "删除定价单关联的店铺")]
        public void DelDepot()
        {
            using (var db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("店铺编号", id);
                var dadsfp = new DADepotStyleSellFixprice();
                // This removes a single depot link by its own row id rather than by bill code.
                dadsfp.delDepot(db, id);
            }
        }

        [ApiAttr("business.finace.sellpricefix.depot.rd", "批量删除定价单关联的店铺")]
        public void RemoveDepot()
        {
            var code = self.Get("code").Value;
            self.CheckStringParams("单据id", code);
            using (var db = self.GetDbBase())
            {
                var dapag = new DADepotStyleSellFixprice();
                // This is the batch form of DelDepot: removeDepot receives the bill code plus the
                // request parameters, which identify the links to remove.
                dapag.removeDepot(db, code, self.Params);
            }    
        }

        [ApiAttr("business.finace.sellpricefix.depot.clear", "清空所有定价单关联的店铺")]
        public void ClearDepot()
        {
            var code = self.Get("code").Value;
            self.CheckStringParams("单据id", code);
            using (var db = self.GetDbBase())
            {
                var dapag = new DADepotStyleSellFixprice();
                // This removes every depot link of the bill named by code.
                dapag.clearDepot(db, code);
            }
            
        }

        [ApiAttr("business.finace.sellpricefix.style.add", "添加定价单选择的款式")]
        public void AddStyle()
        {
            var id = self.Get("id").Value;
            self.CheckStringParams("单据id", id);
            using (var db = self.GetDbBase())
            {
                var dapag = new DADepotStyleSellFixprice();
                // Unlike the depot endpoints, this reads the bill key from id. The styles to add
                // come from the request parameters.
                dapag.addStyle(db, id, self.Params);
            }
            
        }

        [ApiAttr("business.finace.sellpricefix.follow.copy", "拷贝款式定价方案到发货款式定价明细")]
        public void CopyFollowToSty()
        {
            var code = self.Get("code").Value;
            var follow_id = self.Get("follow_id").Value;
            self.CheckStringParams("单据id", code);
            self.CheckStringParams("方案id", follow_id);

            using (var db = self.GetDbBase())
            {
                var dapag = new DADepotStyleSellFixprice();
                // Both the bill code and follow_id must pass validation before copyFollowToSty
                // copies the chosen scheme's style prices into this bill's style lines.
                dapag.copyFollowToSty(db, code, follow_id, self.Params);
            }
            
        }

        [ApiAttr("business.finace.sellpricefix.style.get", "分页查询定价单款式明细")]
        public CloudDataEntity GetStylePage()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var code = self.Get("code").Value;
                self.CheckStringParams("单据id", code);
                var pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                var dapag = new DADepotStyleSellFixprice();
                // Style lines are paged with the same DbPageTable pattern as Query, filtered only
                // by the bill code.
                pageTable = dapag.getStylePage(db, pageTable, code);
                entity.RecordCount = pageTable.RecordCount;
                entity.Data = pageTable.ToJson();
            }
            return entity;
        }

        [ApiAttr("business.finace.sellpricefix.style.del", "删除发货定价单款式")]
        public void DelStyle()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var dapag = new DADepotStyleSellFixprice();
                var id = Get("id").Value;
                self.CheckStringParams("款式id", id);
                // This deletes one style line by its row id.
                dapag.delstyle(db, id);
            }
        }

        [ApiAttr("business.finace.sellpricefix.style.clear", "清空发货定价单款式明细")]
        public void ClearStyle()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var dapag = new DADepotStyleSellFixprice();
                var code = Get("code").Value;
                self.CheckStringParams("单据id", code);
                // This deletes every style line of the bill named by code.
                dapag.clearstyle(db, code);
            }
        }

        [ApiAttr("business.finace.sellpricefix.stylesel.del", "删除定价单中选定的款式")]
        public void DelStyleSel()
        {
            var code = self.Get("code").Value;
            self.CheckStringParams("单据id", code);
            using (var db = self.GetDbBase())
            {
                var dapag = new DADepotStyleSellFixprice();
                // The selected lines to delete come from the request parameters, scoped to the
                // bill code.
                dapag.delStyleSel(db, code, self.Params);
            }
        }

        [ApiAttr("business.finace.sellpricefix.style.batch", "批量修改定价单中的款式价格")]
        public void BatchEditStyle()
        {
            var entity = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var dapag = new DADepotStyleSellFixprice();
                var style_value = Get("value").Value;
                var code = Get("code").Value;
                var dtype = self.Get("dtype").ToInt32();
                self.CheckStringParams("单据id", code);
                // value is passed as the raw string and dtype as an integer; only code is
                // validated. How value is applied to each line for a given dtype is decided inside
                // batcheditstyle.
                dapag.batcheditstyle(db, style_value, code, dtype);
            }
        }

        [ApiAttr("business.finace.sellpricefix.style.edit", "单行修改定价单中的款式价格")]
        public void EditStylePrice()
        {
            using (var db = self.GetDbBase())
            {
                var obj = self.GetDbObject;
                // x_price, discount and s_price are passed through exactly as received, and none
                // is derived from the others here. The line to update is identified by id.
                var datax = new
                {
                    x_price = obj.GetValue("x_price"),
                    discount = obj.GetValue("discount"),
                    s_price = obj.GetValue("s_price")
                };
                var id = obj.GetString("id");
                self.CheckStringParams("款式id", id);
                var dasdfp = new DADepotStyleSellFixprice();
                dasdfp.editStylePrice(db, datax, id);

            }
        }

        /// <summary>
        /// 修改单据状态
        /// </summary>
        [ApiAttr("business.finace.sellpricefix.states.edit", "修改定价单的状态")]
        public void EditStates()
        {
            using (var db = self.GetDbBase())
            {
                var obj = self.GetDbObject;
                var id = obj.GetString("id");
                var date = obj.GetDateTime("date");
                var comment = obj.GetString("comment");
                // states selects the transition: 0 does nothing, 1 approves, 2 posts, 3 reverses
                // approval and 4 reverses posting. Any other value matches no case, and nothing is
                // written.
                var states = obj.GetInt32("states");

                self.CheckIntParams("状态", states);
                self.CheckStringParams("单据编号", id);
                // date must pass this check for every transition, including 3 and 4, although
                // those two cases stamp the current time instead of date.
                self.CheckDateTimeParams("日期", date);
                var dahsf = new DADepotStyleSellFixprice();
                // The bill's flags are read once here, and every case checks against this one row.
                // A null item means no bill with that id was found.
                var item = dahsf.check_status(db, id);
                switch (states)
                {
                    case 0:
                        break;
                    case 1:
                        {
                            self.CheckDateTimeParams("日期", date);
                            dahsf.check_chksure(db, id);
                            if (item == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (item.GetInt32("chk_sure") == 1)
                            {
                                throw new ResultException("此单据已审核，不允许再次审核！");
                            }

                            // Approval sets chk_sure and status to 1 and records the approver, the
                            // supplied date and the comment in a single update.
                            dahsf.edit_status(db,
                                new { chk_sure = 1, status = 1, chk_id = self.UserId, chk_name = self.UserName, chk_date = date, chk_comment = comment, cr_date = self.GetDate, cr_name = self.UserName },
                                new { id = id });
                        }
                        break;
                    case 2:
                        {
                            self.CheckDateTimeParams("日期", date);
                            if (item == null)
                            {
                                throw new ResultException("此单不存在，不允许登帐！");
                            }
                            // Posting needs sure 0 and chk_sure 1. For example, a row with
                            // chk_sure 1 and sure 0 passes, while one with chk_sure 0 gets the
                            // not-approved message.
                            if (item.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登账，不允许再次登账！");
                            }
                            if (item.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许登账！");
                            }
                            // The status update and AddSellPricefixSty run in one transaction so
                            // they are committed together by the Commit below. An exception from
                            // either call means Commit is not reached.
                            db.BeginTransaction();
                            dahsf.edit_status(db,
                                new { status = 2, sure = 1, sure_id = self.UserId, sure_name = self.UserName, sure_date = date, sure_comment = comment, cr_date = self.GetDate, cr_name = self.UserName },
                                new { id = id });
                            var blsp = new BLSellstyPricetj(self.Params);
                            blsp.AddSellPricefixSty(db, id);
                            db.Commit();
                        }
                        break;
                    case 3:
                        {
                            if (item == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            if (item.GetInt32("chk_sure") == 0)
                            {
                                throw new ResultException("此单据没有审核，不允许反审核！");
                            }
                            if (item.GetInt32("sure") == 1)
                            {
                                throw new ResultException("此单据已登帐，不允许反审核！");
                            }
                            // Reversing approval needs chk_sure 1 and sure 0. It resets chk_sure
                            // and status to 0 and stamps chk_date with the current time rather
                            // than the supplied date; the comment is not written.
                            dahsf.edit_status(db,
                                new { chk_sure = 0, status = 0, chk_id = self.UserId, chk_name = self.UserName, chk_date = self.GetDate, cr_date = self.GetDate, cr_name = self.UserName },
                                new { id = id });
                        }
                        break;
                    case 4:
                        {
                            if (item == null)
                            {
                                throw new ResultException("此单不存在，不允许审核！");
                            }
                            // Only sure is checked before reversing a posting; chk_sure is not
                            // tested in this case.
                            if (item.GetInt32("sure") == 0)
                            {
                                throw new ResultException("此单据没有登账，不允许反登账！");
                            }
                            // status goes back to 1 while chk_sure is not touched, so the bill is
                            // left approved but unposted. delSellPricefixSty for the same id runs
                            // in the same transaction as the update.
                            db.BeginTransaction();
                            dahsf.edit_status(db,
                                new { status = 1, sure = 0, sure_id = self.UserId, sure_name = self.UserName, sure_date = self.GetDate, cr_date = self.GetDate, cr_name = self.UserName },
                                new { id = id });
                            var dapsp = new DASellstyPricetj();
                            dapsp.delSellPricefixSty(db, id);
                            db.Commit();
                        }
                        break;

                }
              
            }

           
        }
    }
}

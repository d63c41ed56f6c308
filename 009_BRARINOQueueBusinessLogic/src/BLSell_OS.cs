/*
 * Turns open quota bills into delivery bills, one bill at a time, and returns the result entity
 * without setting anything on it. Addsell reads a queue row and passes its api_params value to
 * GetQuota as a number. Each quota row is first checked for being closed, already converted, or
 * shipped from a non-WMS depot. Rows that pass are audited and posted, then a sell header, pick
 * record, form link, style and SKU rows, totals and logistics are written inside one transaction
 * per bill. After commit, a system parameter can trigger an asynchronous outbound-order sync.
 * Every outcome is logged through AddLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.commodity.stylebarcode.batch.MessageQuict;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using BRARINO.Queue.DataAccess;

namespace BRARINO.Queue.BusinessLogic
{
    [ApiAttr("接口队列-F100配货单自动审核登帐功能")]
    public class BLSell_OS : BaseBusiness
    {
        [ApiAttr("queue.quotarz.sell.add", "F100配货单自动审核登帐生成发货单")]
        public CloudDataEntity Addsell()
        {
            // Nothing below sets any field on data, so the caller receives the entity as
            // constructed, whatever happened to the individual bills.
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DASell_OS dasell = new DASell_OS();
                // This one log object is reused for every bill, and each branch overwrites
                // typename, ApiID, ApiCode, status and ApiResult before writing it. ApiParam is
                // never assigned on it.
                API_LogMsg log = new API_LogMsg("F100配货单自动审核登帐生成发货单", 0);
                // The configured user id and name act as the operator for the audit and posting
                // calls, for bill-code generation and for the rec_user fields.
                string uid = ConfigHelper.GetValue("o_userid");
                string username = ConfigHelper.GetValue("o_username");   

                // The queue row's api_params value is read as an Int32 and handed straight to
                // GetQuota with the fixed replenishment type text.
                DbObject queue = dasell.Getqueue(db );

               DbArray infos = dasell.GetQuota(db, "销一补一", queue.GetInt32("api_params"));
               // A separate status-1 log records how many rows were fetched. It is written only
               // when there is at least one row.
               if (infos.Count() > 0)
               {
                   API_LogMsg log1 = new API_LogMsg("F100配货单自动审核登帐生成发货单", 1);
                   log1.ApiParam = "本次共获取：" + infos.Count.ToString() + "条记录";
                   AddLog(self, log1);
               }
               foreach (DbObject item in infos)
               {
                   string id = item.GetString("id");
                   // Closed quota bills are skipped before any transaction is opened, so no
                   // rollback is needed here.
                   if (item.GetBoolean("ov_sure"))
                   {
                       log.typename = "F100配货单自动审核登帐生成发货单";
                       log.ApiID = id;
                       log.ApiCode = item.GetString("code");
                       log.status = -1;
                       log.ApiResult = "单据已结案，不允许此操作！";
                       AddLog(self, log);
                       continue;
                   }
                   // This stops a rerun of the queue job from creating a second delivery bill for
                   // a quota that was already converted.
                   if (dasell.existsSellforQuota(db, id))
                   {
                       log.typename = "F100配货单自动审核登帐生成发货单";
                       log.ApiID = id;
                       log.ApiCode = item.GetString("code");
                       log.status = -1;
                       log.ApiResult = "【系统控制】此配货单已经生成发货单，不允许重复操作！";
                       AddLog(self, log);
                       continue;
                   }

                   var wmsdpt = new { sourceBillId = id, sourceBillNo = item.GetString("code"), setdepot_id = item.GetString("setdepot_id") };
                   // ChkWmsDpt receives the quota id, its code and its shipping depot. A false
                   // result skips the bill without opening a transaction.
                   if (!dasell.ChkWmsDpt(db, wmsdpt))
                   {
                       log.typename = "F100配货单自动审核登帐生成发货单";
                       log.ApiID = id;
                       log.ApiCode = item.GetString("code");
                       log.status = -1;
                       log.ApiResult = "发货仓非WMS仓,此单不同步OMS";
                       AddLog(self, log);
                       continue;
                   }
                   // The transaction opens here, and the stocktake and lock-date skips below
                   // roll it back before they continue.
                   db.BeginTransaction();
                   string newid, sellcode;
                   try
                   {
                   // The stocktake check runs inside the open transaction. Skipping here must call
                   // Rollback before continue, or the transaction would stay open into the next
                   // iteration.
                   if (dasell.checkInventory(db, item.GetString("setdepot_id"), self.GetDate))
                   {
                       log.typename = "F100配货单自动审核登帐生成发货单";
                       log.ApiID = id;
                       log.ApiCode = item.GetString("code");
                       log.status = -1;
                       log.ApiResult = "审核日期之后发货地有盘点单审核，不允许此操作！";
                       db.Rollback();
                       AddLog(self, log);
                       continue;
                   }
                   // Only the date part of the current date is compared, and the comparison is
                   // strict. A lock date equal to today still passes; a lock date one day later
                   // skips the bill.
                   if (dasell.GetdepotLockdate(db, item.GetString("setdepot_id")) > self.GetDate.Date)
                   {
                       log.typename = "F100配货单自动审核登帐生成发货单";
                       log.ApiID = id;
                       log.ApiCode = item.GetString("code");
                       log.status = -1;
                       log.ApiResult = "发货地已锁帐，不允许此操作！";
                       db.Rollback();
                       AddLog(self, log);
                       continue;
                   }
                   #region 审核、登帐配货单
                   CloudParamEntity Cloudparam = new CloudParamEntity();
                   Cloudparam.UserId = uid;
                   Cloudparam.UserName = username;
                   Cloudparam.Set("id", id, CloudDataType.dbstring);
                   BLFormSureDomain cmsStock = new BLFormSureDomain(Cloudparam, db);
                   // Audit (fssure) runs before posting (fsaccounts), and each call gets a fresh
                   // BLFormSureDomain. Both work on db inside this bill's transaction, so a later
                   // rollback also undoes them.
                   cmsStock.ChkSureQuota(EnumFormSureType.fssure, id, self.GetDate, "欧莎配货单自动审核");
                   cmsStock = new BLFormSureDomain(Cloudparam, db);
                   cmsStock.ChkSureQuota(EnumFormSureType.fsaccounts, id, self.GetDate, "欧莎配货单自动登帐");
                   #endregion
                   // Only d_type values 2 through 6 are copied. Any other value, for example 1 or
                   // 7, leaves typenum at 0.
                   int typenum = 0;
                   if (item.GetInt32("d_type") == 2)
                   {
                       typenum = 2;
                   }
                   if (item.GetInt32("d_type") == 3)
                   {
                       typenum = 3;
                   }
                   if (item.GetInt32("d_type") == 4)
                   {
                       typenum = 4;
                   }
                   if (item.GetInt32("d_type") == 5)
                   {
                       typenum = 5;
                   }
                   if (item.GetInt32("d_type") == 6)
                   {
                       typenum = 6;
                   }
                   DASystemFormBill dasysfrmbill = new DASystemFormBill();
                   // The new id is also passed to GetID when generating the bill code. The code is
                   // captured in sellcode by the assignment inside the initializer, for the sync
                   // call after commit.
                   newid = self.NewId;
                   var sell = new
                   {
                       id = newid,
                       sure = 0,
                       code = sellcode = dasysfrmbill.GetID(db, EnumFormType.POS, uid, newid),
                       source_id = item.GetValue("id"),
                       source_code = item.GetValue("code"),
                       d_type = typenum,
                       setmerchant_id = item.GetString("setmerchant_id"),
                       setdepot_id = item.GetString("setdepot_id"),
                       merchant_id = item.GetString("merchant_id"),
                       depot_id = item.GetString("depot_id"),
                       set_date = item.GetValue("set_date"),
                       get_date = item.GetValue("get_date"),
                       active_date = self.GetDate,
                       comment = item.GetValue("comment"),
                       comment1 = item.GetValue("comment1"),
                       selltype = item.GetValue("selltype"),
                       salestype = item.GetValue("salestype"),
                       bgsure = 0,
                       bgaccounts = 0,
                       rec_date = self.GetDate,
                       rec_user = uid,
                       rec_username = username,
                       export = 1,
                       print = 1,
                       isretail = 0,
                       paystatus = 0,
                       online = 1,
                       cashier = 0,
                       backrate = item.GetValue("backrate"),
                       backdate = item.GetValue("backdate"),
                       djkj_rate = item.GetValue("djkj_rate")
                   };
                   // The header is written first, since the pick record, form link and detail rows
                   // below all refer to newid.
                   dasell.AddSell(db, sell);
                   // The pick record starts with ending, boxingok and loaded all at 0, stamped
                   // with the configured user name and the current date.
                   dasell.insertSellPick(db, new
                   {
                       billid = sell.id,
                       ending = 0,
                       boxingok = 0,
                       loaded = 0,
                       worker = username,
                       worker_date = self.GetDate
                   });
                   //更新快速配货单 审核，登帐信息
                   DbObject fromref = dasell.formrefbill(db, item.GetString("id"), 1013, 1012);
                   // Looks up the link between the quota and a target bill using the two bill-type
                   // numbers. A new link is inserted when none exists; otherwise UptFromRef
                   // updates the existing one.
                   if (fromref == null)
                   {
                       var fromrefs = new { id = self.NewId, connect = 1, source_id = item.GetValue("id"), billtype_source = 1013, billtype_target = 1012, updatestock = 1 };
                       dasell.AddFromRef(db, fromrefs);
                   }
                   else
                   {
                       dasell.UptFromRef(db, item.GetString("id"), 1013);
                   }

                   // Detail is read only after the audit, posting and header writes. An empty
                   // result therefore rolls all of them back together and leaves the quota without
                   // a delivery bill.
                   DbArray subinfos = dasell.GetQuotaSub(db, id, sell.setdepot_id, self.Params);
                   if (subinfos.Count <= 0)
                   {
                       db.Rollback();
                       log.typename = "F100配货单自动审核登帐生成发货单";
                       log.ApiID = id;
                       log.ApiCode = item.GetString("code");
                       log.status = -1;
                       log.ApiResult = "配货单明细为空，不生成发货单。";
                       AddLog(self, log);
                       continue;
                   }
                   // Maps each distinct style_id to one generated id, so all SKU rows of a style
                   // share a style row. For example, three SKU rows spread over two styles yield
                   // two ids.
                   DbObject _newids = new DbObject();
                   foreach (DbObject row in subinfos)
                   {
                       _newids.Set(row.GetString("style_id"), self.NewId);
                   }
                   foreach (DbObject row in subinfos)
                   {
                       // styleid holds the generated style-row id, not the original style_id.
                       // cost_taxrate is filled from j_price and tax_rate from x_price, exactly as
                       // the source columns are named.
                       var sellxmxx = new
                       {
                           id = self.NewId,
                           sellid = newid,
                           styleid = _newids.GetValue(row.GetString("style_id")),
                           clothingid = row.GetValue("clothing_id"),
                           nums = row.GetValue("nums"),
                           cost_price = row.GetValue("j_cost"),
                           cost_taxrate = row.GetValue("j_price"),
                           tax_rate = row.GetValue("x_price"),
                           discount = row.GetValue("discount"),
                           sell_price = row.GetValue("s_price"),
                           comment = row.GetValue("comment"),
                       };
                       dasell.AddSellSub(db, sellxmxx);
                   }
                   // Style rows are read back from the SKU rows just inserted under newid. The id
                   // each row returns is reused as that style row's own id.
                   DbArray mainInfo = dasell.GetSellStyle(db, newid);

                   foreach (DbObject row in mainInfo)
                   {
                       var sellmxzb = new
                       {
                           id = row.GetString("id"),
                           footid = newid,
                           cstcode = "L" + row.GetString("boxid").PadLeft(5, '0'),
                           styleid = row.GetValue("style_id"),
                           nums = row.GetValue("nums"),
                           cost_price = row.GetValue("j_cost"),
                           cost_taxrate = row.GetValue("j_price"),
                           tax_rate = row.GetValue("x_price"),
                           discount = row.GetValue("discount"),
                           sell_price = row.GetValue("s_price"),
                           comment = row.GetValue("comment"),
                       };
                       dasell.AddSellStyle(db, sellmxzb);
                   }
                   // Totals are aggregated from the detail rows already written under newid and
                   // then stored on the header, so they must come after both insert loops.
                   DbObject sums = dasell.GetSellSummany(db, newid);
                   var sumsp = new
                   {
                       znums = sums.GetValue("znums"),
                       spsums = sums.GetValue("spsums"),
                       jcsums = sums.GetValue("jcsums"),
                       xpsums = sums.GetValue("xpsums"),
                       jpsums = sums.GetValue("jpsums"),
                   };
                   dasell.UpdateSummany(db, sumsp, newid);
                   DbObject info = dasell.GetLogistics(db, id);
                   // Logistics data is copied onto the new bill only when the quota has a
                   // logistics record with at least one field.
                   if (info.Count > 0)
                   {
                       var l = new
                       {
                           id = self.NewId,
                           sellid = sell.id,
                           exp_date = self.GetDate,
                           exp_name = info.GetValue("exp_name"),
                           exp_number = info.GetString("exp_number"),
                           set_company = info.GetValue("set_company"),
                           set_name = info.GetValue("set_name"),
                           set_province = info.GetString("set_province"),
                           set_phone = info.GetString("set_phone"),
                           set_mobile = info.GetValue("set_mobile"),
                           set_address = info.GetString("set_address"),
                           get_company = info.GetValue("get_company"),
                           get_name = info.GetString("get_name"),
                           get_province = info.GetString("get_province"),
                           get_phone = info.GetString("get_phone"),
                           get_mobile = info.GetValue("get_mobile"),
                           get_address = info.GetString("get_address"),
                           exp_nums = info.GetValue("exp_nums"),
                           exp_cartons = info.GetValue("exp_cartons"),
                           exp_weight = info.GetValue("exp_weight"),
                           exp_weight_sure = info.GetValue("exp_weight_sure"),
                           exp_extra = info.GetValue("exp_extra"),
                           exp_discount = info.GetValue("exp_discount"),
                           exp_s_price = info.GetValue("exp_s_price"),
                           exp_fkfs = info.GetValue("exp_fkfs"),
                           exp_y_price = info.GetValue("exp_y_price"),
                           exp_capacity = info.GetValue("exp_capacity"),
                           comment = info.GetValue("comment"),
                           rec_date = self.GetDate,
                           rec_user = self.UserName
                       };
                       dasell.AddLogisticeItem(db, l);
                   }
                   }
                   catch (Exception ex)
                   {
                       // Any exception in the steps above undoes this bill's whole transaction and
                       // logs the exception message. The loop then moves on, so one failing quota
                       // does not stop the batch.
                       db.Rollback();
                       log.typename = "F100配货单自动审核登帐生成发货单";
                       log.ApiID = id;
                       log.ApiCode = item.GetString("code");
                       log.status = -1;
                       log.ApiResult = ex.Message;
                       AddLog(self, log);
                       continue;
                   }
                   // Commit happens only after every step for this bill has succeeded. The result
                   // is logged with the success text after the commit.
                   db.Commit();
                   log.typename = "F100配货单自动审核登帐生成发货单";
                   log.ApiID = id;
                   log.ApiCode = item.GetString("code");
                   log.status = -1;
                   log.ApiResult = "生成成功";
                   AddLog(self, log);
                   // With the system parameter P1001013 on, the new bill's id, code and depot are
                   // posted asynchronously to the outbound-order sync method. This runs after
                   // commit, so the bill is already stored.
                   if (self.SystemParams.GetBoolean("P1001013"))
                   {
                       PostHelper post = new PostHelper();
                       post.Params.AsyncEnabled = true;
                       post.AddItem("id", newid);
                       post.AddItem("code", sellcode);
                       post.AddItem("setdepot_id", item.GetString("setdepot_id"));
                       post.Invoke(self, "business.sell.datasync.outboundorder");
                   }
               }
            }

            return data;
        }
        #region 推OMS
        /// <summary>
        /// Sends the same three values as a parameter list through PostHelper.post, building a JSON
        /// parameter string for the outbound-order sync method. The returned entity is stored in a
        /// local variable only.
        /// </summary>
        private void OS_datasyncSell(string id, string code, string setdepot_id)
        {
            DbArray items = new DbArray();
            PostHelper.AddItemsParamStr(items, "id", id);
            PostHelper.AddItemsParamStr(items, "code", code);
            PostHelper.AddItemsParamStr(items, "setdepot_id", setdepot_id);
            CloudDataEntity2 entty = PostHelper.post(self
                    , PostHelper.GetJsonParamStr(self, "business.sell.datasync.outboundorder", new DbObject(), items)
                    , false
                    );
        }
        #endregion
        /// <summary>
        /// Copies the six log fields into an anonymous object and writes it through the handle from
        /// GetDbLog rather than through db. The handle is opened and disposed on every call.
        /// </summary>
        private void AddLog(BaseBusiness log_self, API_LogMsg log)
        {
            using (DbLog dblog = log_self.GetDbLog())
            {
                DASell_OS das = new DASell_OS();
                var item = new { typename = log.typename, status = log.status, ApiID = log.ApiID, ApiCode = log.ApiCode, ApiParam = log.ApiParam, ApiResult = log.ApiResult };
                das.AddLog(dblog, item);
            }
        }
    }
}

/*
 * Handles the business side of using a VIP member's stored value. It checks that the requested
 * stored and bonus amounts fit the member's balances, sends and checks SMS verification codes kept
 * in Redis, and posts a POS top-up. The two SMS methods work out the phone number the same way:
 * they take the member's mobile, or the sms_phone from vip_user when system parameter P1012004 is
 * on and that value isn't blank. Both build the Redis key from that phone with Eecode, so
 * VipSendSMS must run before VipVerSMS for the same member. Add writes a stored-value header and
 * one detail row, refreshes summaries and runs the confirmation chain, all in one transaction
 * committed at the end.
 */
using System;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.Public.BusinessLogic.domain;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    [ApiAttr("VIP管理-充值使用-业务")]
    public class BLVipBalanceUse: BaseBusiness
    {
        /// <summary>
        /// Returns an entity with Tag 1 only when both checks pass; either shortfall throws a
        /// ResultException instead of returning, so callers see failure only as an exception.
        /// </summary>
        [ApiAttr("business.vip.balance.item.jud", "判断储值余额与赠送余额是否足够")]
        public CloudDataEntity ExistsAccountBalance()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceUse daVipBalanceUse = new DAVipBalanceUse();
                var para = self.GetDbObject;
                entity.Tag = 1;
                // 判断储值余额是否足够  
                if (!daVipBalanceUse.ExistsAccountBalance(db, para.GetDecimal("balance"), para.GetString("vipuser_id")))
                {
                    entity.Tag = -1;
                    throw new ResultException("使用的储值金额不能大于储值余额！");                   
                }
                // The bonus amount is checked only after the stored amount passes, so a request
                // that fails both checks reports only the stored-value message.
                if (!daVipBalanceUse.ExistsAccountWaysums(db, para.GetDecimal("waysums"), para.GetString("vipuser_id")))
                {
                    entity.Tag = -1;
                    throw new ResultException("使用的赠送金额不能大于赠送余额！");                 
                }
            }
            return entity;
        }


        #region 短信验证
        [ApiAttr("business.vip.balance.item.send", "会员充值，发送验证码")]
        public void VipSendSMS()
        {
            string mobtel;
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceUse da = new DAVipBalanceUse();
                string vipcode = self.Get("vipcode").Value;//VIP顾客
                DbObject obj = da.GetVipPhone(db, vipcode);
                mobtel = obj.GetString("mobtel");
                // With P1012004 on, a non-blank sms_phone on the member's vip_user row replaces
                // the mobile; a null, empty or whitespace value keeps the mobile.
                if(self.SystemParams.GetBoolean("P1012004"))
                {
                    DbObject vip = db.QueryItem("SELECT sms_phone FROM dbo.vip_user WHERE id = @vipuser_id", new { vipuser_id = obj.GetString("id") });
                    if (!string.IsNullOrWhiteSpace(vip.GetString("sms_phone")))
                    {
                        mobtel = vip.GetString("sms_phone");
                    }
                }
            }
            using (RedisHelper redis = new RedisHelper())
            {
                AesHelp help = new AesHelp();
                string text = mobtel;
                string key = help.Eecode(text);
                // Any code already stored under this phone's key is removed before the helper
                // sends a new one, and the helper is given the same Redis connection.
                redis.Remove(key);
                VipSendMSMHelp mSMHelp = new VipSendMSMHelp();
                mSMHelp.VipSendSMS(mobtel, redis);
            }
        }
        [ApiAttr("business.vip.balance.item.check", "会员充值，校验验证码")]
        public void VipVerSMS()
        {
            string mobtel;
            string identifycode;
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceUse da = new DAVipBalanceUse();
                string vipcode = self.Get("vipcode").Value;//VIP顾客
                identifycode = self.Get("identifycode").Value;//验证码
                DbObject obj = da.GetVipPhone(db, vipcode);
                mobtel = obj.GetString("mobtel");
                // The phone must be resolved exactly as in VipSendSMS; otherwise Eecode yields a
                // different key and no code is found.
                if(self.SystemParams.GetBoolean("P1012004"))
                {
                    DbObject vip = db.QueryItem("SELECT sms_phone FROM dbo.vip_user WHERE id = @vipuser_id", new { vipuser_id = obj.GetString("id") });
                    if (!string.IsNullOrWhiteSpace(vip.GetString("sms_phone")))
                    {
                        mobtel = vip.GetString("sms_phone");
                    }
                }
            }
            using (RedisHelper redis = new RedisHelper())
            {
                AesHelp help = new AesHelp();
                string text = mobtel;
                string key = help.Eecode(text);
                // A missing key means no code was sent for this phone, or it was removed by
                // VipSendSMS or by an earlier successful check.
                if (!redis.ExistsKey(key))
                {
                    throw new Exception("未检索到验证码，请发送验证码！");
                }
                // With P1009082 off, the code is single-use and is removed after a match; with it
                // on, the key stays, so the same code keeps verifying.
                if (!self.SystemParams.GetBoolean("P1009082"))
                {
                    string identify = redis.GetString(key);
                    if(identifycode!= identify)
                    {
                        throw new Exception("验证码错误！");
                    }
                    redis.Remove(key);
                }
                else
                { 
                    string identify = redis.GetString(key);
                    if (identifycode != identify)
                    {
                        throw new Exception("验证码错误！");
                    }
                }
             
            }
        }
        #endregion

        /// <summary>
        /// The request must carry vipcode, balancepro_id, vipuser_id, balance and waysums; the
        /// returned Data is the header record as JSON, including its generated code.
        /// </summary>
        [ApiAttr("business.vip.balance.pos.add", "POS会员充值")]
        public CloudDataEntity Add()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceUse da = new DAVipBalanceUse();
                DbObject obj = self.GetDbObject;
                DASystemFormBill dafb = new DASystemFormBill();
                // Every write from here to Commit runs in this transaction; an exception before
                // Commit means it is never committed.
                db.BeginTransaction();
                //储值单

                string sub_id = self.NewId;
                // sub_id is both the header id and the detail row's code, which links the two
                // rows; GetID also receives it when generating the form number.
                var record = new
                {
                    id = sub_id,
                    depot_id = 0,
                    dep_id = self.Depot_Id,
                    code = dafb.GetID(db, EnumFormType.储值充值单, self.UserId, sub_id),
                    flag = 0,
                    date = self.GetDate,
                    comment = "POS充值",
                    text = "会员：" + obj.GetValue("vipcode") + "充值",
                    operdate = self.GetDate,
                    operid = self.UserName,
                    states = 0,
                    d_type = 0
                };
                self.CheckStringParams("单据编号", record.id, true, 301);
                da.add(db, record);
                //储值单明细
                var record1 = new
                {
                    id = self.NewId,
                    code = sub_id,
                    balancepro_id = obj.GetString("balancepro_id"),
                    vipuser_id = obj.GetString("vipuser_id"),
                    balance = obj.GetDecimal("balance"),
                    waysums = obj.GetDecimal("waysums"),
                    operdate = self.GetDate,
                    operid = self.UserName
                };
                da.addsub(db, record1);
                BLRefreshSummary blSummary = new BLRefreshSummary();
                // The summary refresh runs after both rows are written, since it is given only the
                // header id.
                blSummary.RefreshVipBalanceRecord(db, sub_id);

                DbObject objfce = new DbObject();
                objfce.Add("id", sub_id);
                objfce.Add("date", self.GetDate);
                objfce.Add("comment", "POS充值");
                FormChksureEntity para = new FormChksureEntity(objfce);
                para.userid = self.UserId;
                para.username = self.UserName;
                BLFormChksureVipBalanceRecord sure = new BLFormChksureVipBalanceRecord(para);
                // Chksure and then Sure run on one entity built from the header id, date and
                // comment; then the account domain confirms the same header id, all inside the
                // open transaction.
                sure.Chksure(db);
                sure.Sure(db);
                BLVipAccountDomain domain = new BLVipAccountDomain(self.Params);
                domain.VipBalanceRecordSure(db, sub_id);

                db.Commit();
                entity.Data = JsonHelper.ModelToJson(record);               
            }
            return entity;
        }
    }
}

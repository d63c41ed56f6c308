/*
 * Handles store member-card work: looking up a card, recharging or reversing a recharge, and
 * editing a member's mobile number or birth date. AddBalance sends a request to proc_vip_balance
 * or proc_vip_unbalance by d_type, and AddBalancenow sends an array of employee rows to
 * proc_vip_balancenow. Each of these writes a vip_balance header, one vip_balancesub row for the
 * member and vip_balanceskfs payment rows in one transaction, then calls DSVipBalance.ChkAndSure
 * before committing. The recharge paths can grant coupons through NewgetTicket inside that same
 * transaction. After the commit they try to send an SMS notice, and any failure there is
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess.system;
using BRARINO.Depot.DataAccess;
using Cloud.ALiYun.Entity.Alidayu;

#pragma warning disable
namespace BRARINO.Depot.BusinessLogic
{
    //店铺管理-会员业务
    [ApiAttr("店铺会员业务管理")]
    public class BLDepotVip : BaseBusiness
    {
        /// <summary>
        /// Reads vipcode from the request and checks the card's status before loading full member
        /// data. The status check (CheckVipUser) and the data load (GetVipUser) are separate
        /// queries. The result goes into Data as a JSON string.
        /// </summary>
        [ApiAttr("business.depotvipuser.item.get", "查询会员")]
        public CloudDataEntity GetVipUser()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DADepotVip ada = new DADepotVip();
                string vipcode = self.Get("vipcode").Value;
                self.CheckStringParams("会员卡", vipcode, true, 301);
                DbObject vip=ada.CheckVipUser(db, vipcode);
                // CheckVipUser yields an object with no fields when no card matches, so a Count of
                // zero is treated as a missing card.
                if (vip.Count == 0)
                {
                    throw new ResultException("会员卡不存在！");
                }
                // Only states "0" and "-1" are rejected. Any other value, for example "1", falls
                // through to the data load.
                if (vip.GetString("states") == "0")
                {
                    throw new ResultException("会员卡未启用！");
                }
                if (vip.GetString("states") == "-1")
                {
                    throw new ResultException("会员卡已失效！");
                }

                result.Data = JsonHelper.ModelToJson(ada.GetVipUser(db,vipcode));

                
            }
            return result;

        }
        //会员充值
        [ApiAttr("business.depotvipuser.balance.list.add", "会员充值与反充值")]
        public CloudDataEntity AddBalance()
        {
            // The request carries "data" and "skfs" as JSON strings that are parsed here.
            // AddBalancenow instead reads them as arrays already.
            CloudDataEntity result = new CloudDataEntity();
            DbObject data = self.GetDbObject;
            DbObject balance = JsonHelper.JsonToDbObject(data.GetString("data"));
            DbArray skfs = JsonHelper.JsonToDbArray(data.GetString("skfs"));
            using (DbBase db = self.GetDbBase())
            {
                // d_type 0 selects recharge and 1 selects reversal. Any other value leaves Data
                // unset and returns an empty result. balancepro_id is passed only to the recharge
                // path, where it names the promotion that may grant coupons.
                if (balance.GetInt32("d_type") == 0)
                {
                    result.Data = proc_vip_balance(db, balance, skfs, data.GetString("balancepro_id"));
                }
                if (balance.GetInt32("d_type") == 1)
                {
                    result.Data = proc_vip_unbalance(db, balance, skfs);
                }

                
            }


            return result;
        }

        /// <summary>
        /// Every row of "data" becomes an employee share of one recharge, and the first row
        /// supplies the member and amounts. The new record id comes back in MessageInfo rather than
        /// Data.
        /// </summary>
        [ApiAttr("business.depotvipuser.balanceback.list.add", "会员充值与反充值")]
        public CloudDataEntity AddBalancenow()
        {
            CloudDataEntity result = new CloudDataEntity();
            DbObject data = self.GetDbObject;
            DbArray balance = data.GetArray("data");
            DbArray skfs = data.GetArray("skfs");
            using (DbBase db = self.GetDbBase())
            {
                result.MessageInfo = proc_vip_balancenow(db, balance, skfs, data.GetString("balancepro_id"));
            }


            return result;
        }

        [ApiAttr("business.depotvipuser.birthmobtel.item.edit", "修改会员生日与手机会号码")]
        public void EditBirthAndMobtel()
        {
            // type 1001 updates the mobile and SMS numbers, and 1002 updates the birth date. Any
            // other value changes nothing.
            int type = self.Get("type").AsInt32;
            if (type == 1001)
            {
                using (DbBase db = self.GetDbBase())
                {
                    DADepotVip da = new DADepotVip();
                    var mobtel = self.Get("mobtel").AsString;
                    var sms_phone = self.Get("sms_phone").AsString;
                    var id = self.Get("id").AsString;
                    // The duplicate check takes both the member id and the new number. On a clash
                    // ShowRaiseMessage is called before the update is reached.
                    if (da.existsVipMobtel(db, id, mobtel))
                    {
                        self.ShowRaiseMessage("手机号码已被其他会员注册！");
                    }
                    // An empty or whitespace SMS number falls back to the mobile number, so both
                    // columns then hold the same value.
                    if (string.IsNullOrWhiteSpace(sms_phone))
                    {
                        sms_phone = mobtel;
                    }
                    // A single-row update keyed by id, run outside any explicit transaction.
                    self.TableUpdate(db, "vip_user", new { mobtel = mobtel, sms_phone = sms_phone }, new Cond { name = "id", value = id });
                }
            }
            if (type == 1002)
            {
                using (DbBase db = self.GetDbBase())
                {
                    var date = self.Get("date").AsDateTime;
                    var id = self.Get("id").AsString;
                    self.TableUpdate(db, "vip_user", new { birth_date = date }, new Cond { name = "id", value = id });
                }
            }
        }

        //执行最终反充值
        private string proc_vip_unbalance(DbBase db, DbObject data, DbArray skfs)
        {
            // Reverses the earlier recharge named by cz_id. Guard checks run first, then negated
            // copies of the amounts are written.
            DADepotVip vip = new DADepotVip();
            // The original recharge must exist before anything else is checked.
            DbObject balance_item = vip.getBalanceItem(db, data.GetString("cz_id"));
            if (balance_item.IsEmpty())
            {
                self.ShowRaiseMessage("充值单据不存在，不允许此操作！");
            }
            // An original whose d_type is 1 is itself a reversal, and reversing it is refused.
            if (balance_item.GetInt32("d_type") == 1)
            {
                self.ShowRaiseMessage("不允许对反充值业务单据操作！");
            }
            // A recharge that already has a reversal cannot be reversed again.
            if (vip.existsUnBalance(db, data.GetString("cz_id")))
            {
                self.ShowRaiseMessage("充值单据已反充值，不允许此操作！");
            }

            // A member with no account row is reported as having too little balance.
            DbObject account = vip.getVipuserAccount(db, data.GetString("vipuser_id"));
            if (account.IsEmpty())
            {
                self.ShowRaiseMessage("会员余额不足，不允许此操作！");
            }

            // Each bucket is checked only when its amount is nonzero. For example, an account
            // balance of 50 against a reversal of 80 is rejected, while a waysums of 0 skips that
            // bucket's check entirely.
            if (data.GetDecimal("balance") != 0)
            {
                if (account.GetDecimal("balance") < data.GetDecimal("balance"))
                {
                    self.ShowRaiseMessage("会员储值余额不足，不允许此操作！");
                }
            }
            if (data.GetDecimal("waysums") != 0)
            {
                if (account.GetDecimal("waysums") < data.GetDecimal("waysums"))
                {
                    self.ShowRaiseMessage("会员赠送余额不足，不允许此操作！");
                }
            }


            DASystemFormBill bill = new DASystemFormBill();
            // The header reuses the client-supplied id, and bill_id comes from DASystemFormBill
            // for form type Depot_VipBalanceYue. Both amounts are negated, so a 100 recharge with
            // 20 gift becomes -100 and -20. cz_id and cz_code link the header back to the
            // original.
            var newbalance = new
            {
                id = data.GetString("id"),
                a_type = 0,
                bill_id = bill.GetID(db, EnumFormType.Depot_VipBalanceYue, self.UserId, data.GetString("id")),
                d_type = 1,
                d_date = GetDate,
                d_type_name = "会员反充值",
                create_date = self.GetDate,
                create_user = self.UserName,
                mark = 0,
                flag = 0,
                comment = data.GetValue("comment"),
                d_mode = "反充值",
                depot_id = data.GetValue("depot_id"),
                cz_id = data.GetValue("cz_id"),
                cz_code = data.GetValue("cz_code"),
                emp_id = data.GetValue("emp_id"),
                balance = data.GetDecimal("balance") * -1,
                waysums = data.GetDecimal("waysums") * -1
            };
            // The member detail row hangs off the header through pid and carries the same negated
            // amounts.
            var newbalancesub = new
            {
                id = self.NewId,
                pid = newbalance.id,
                vipuser_id = data.GetValue("vipuser_id"),
                balance = data.GetDecimal("balance") * -1,
                waysums = data.GetDecimal("waysums") * -1,
                comment = data.GetValue("comment"),
                chk_date = self.GetDate,
                chk_user = self.UserName
            };


            // The three inserts and ChkAndSure share this transaction, which is committed only
            // after all of them run.
            db.BeginTransaction();
            db.Insert("vip_balance", newbalance);
            db.Insert("vip_balancesub", newbalancesub);
            foreach (DbObject item in skfs)
            {
                // Zero-sum payment lines are skipped. The others are stored negated, so a 100 cash
                // line becomes -100.
                if (item.GetDecimal("sums") != 0)
                {
                    var newskfs = new
                    {
                        id = self.NewId,
                        pid = newbalance.id,
                        skfs_id = item.GetValue("skfs_id"),
                        sums = item.GetDecimal("sums") * -1,
                        comment = item.GetValue("comment")
                    };
                    db.Insert("vip_balanceskfs", newskfs);
                }
            }
            // ChkAndSure gets the id of the header inserted just above, so it must run after the
            // inserts and before the commit.
            DSVipBalance dsbalance = new DSVipBalance(self.Params);
            dsbalance.ChkAndSure(db, newbalance.id, self.GetDate, "会员反充值");
            db.Commit();

            // Returns the new header, including its generated bill_id, as JSON.
            return JsonHelper.ModelToJson(newbalance);
        }

        //执行充值
        private string proc_vip_balance(DbBase db, DbObject data, DbArray skfs, string balancepro_id)
        {
            // The promotion row supplies ticket_id and ticket_nums, which decide whether coupons
            // are granted after the recharge is written.
            DADepotVip vip = new DADepotVip();
            DbObject tick = vip.GetTick(db, balancepro_id);

            // The member row also provides vipcode, name, mobtel and the pre-recharge
            // account_balance and account_way used in the SMS text.
            DbObject vipitem = vip.GetVipItem(db, data.GetString("vipuser_id"));
            if (vipitem.IsEmpty())
            {
                self.ShowRaiseMessage("会员资料不存在，不允许此操作！");
            }

            DASystemFormBill bill = new DASystemFormBill();
            // Built like the reversal header but with positive amounts and a comment built from
            // the member's vipcode. The id is taken from the request.
            var newbalance = new
            {
                id = data.GetString("id"),
                a_type = 0,
                bill_id = bill.GetID(db, EnumFormType.Depot_VipBalanceYue, self.UserId, data.GetString("id")),
                d_type = 0,
                d_date = GetDate,
                d_type_name = "会员充值",
                d_mode = "POS充值",
                create_date = self.GetDate,
                create_user = self.UserName,
                mark = 0,
                flag = 0,
                comment = "会员：" + vipitem.GetValue("vipcode") + "充值",
                depot_id = data.GetValue("depot_id"),
                emp_id = data.GetValue("emp_id"),
                balance = data.GetDecimal("balance"),
                waysums = data.GetDecimal("waysums")
            };
            var newbalancesub = new
            {
                id = self.NewId,
                pid = newbalance.id,
                vipuser_id = data.GetValue("vipuser_id"),
                balance = data.GetDecimal("balance"),
                waysums = data.GetDecimal("waysums"),
                comment = data.GetValue("comment"),
                chk_date = self.GetDate,
                chk_user = self.UserName
            };


            // The inserts, ChkAndSure and the coupon grant all run in this one transaction.
            db.BeginTransaction();
            db.Insert("vip_balance", newbalance);
            db.Insert("vip_balancesub", newbalancesub);
            foreach (DbObject item in skfs)
            {
                // Zero-sum payment lines are skipped, so only tender types actually used are
                // recorded.
                if (item.GetDecimal("sums") != 0)
                {
                    var newskfs = new
                    {
                        id = self.NewId,
                        pid = newbalance.id,
                        skfs_id = item.GetValue("skfs_id"),
                        sums = item.GetDecimal("sums"),
                        comment = item.GetValue("comment")
                    };
                    db.Insert("vip_balanceskfs", newskfs);
                }
            }
            DSVipBalance dsbalance = new DSVipBalance(self.Params);
            dsbalance.ChkAndSure(db, newbalance.id, self.GetDate, "会员充值");

            bool fl;
            //优惠券赠与处理
            if (!string.IsNullOrEmpty(tick.GetString("ticket_id")))
            {
                fl = NewgetTicket(db, tick.GetString("ticket_id"), data.GetString("vipuser_id"), tick.GetInt32("ticket_nums"), false);
                if (!fl)
                {
                    db.Rollback();
                    throw new ResultException("优惠券赠与失败，充值未完成！");
                }
            }



            // The commit happens before the SMS block, so nothing that goes wrong while messaging
            // can undo the recharge.
            db.Commit();

            //短信发送
            try
            {
                // Every exception inside this block is caught and discarded, and the method still
                // returns the header.
                DateTime date = DateTime.Now;
                VipSendMSMHelp svrsendsms = new VipSendMSMHelp();
                DbArray dt = svrsendsms.GetSmsParamType();
                // Takes the first SMS parameter type whose d_type_name matches the recharge label.
                // The JSON round trip turns the filtered array back into a DbArray. If there is no
                // match, ElementAt(0) throws, the catch absorbs it, and no SMS is sent.
                string templateparam_type = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(dt.Where(x => x.GetString("d_type_name") == "充值").ToArray())).ElementAt(0).GetString("d_type");

                // The platform settings are keyed by that type. Their sub rows list which template
                // parameters the message needs.
                DbObject sms_plat_param = svrsendsms.GetSmsPlatParam(db, templateparam_type);
                DbArray sms_plat_paramsub = svrsendsms.GetSmsPlatParamSub(db, sms_plat_param.GetString("id"));
                DbObject entity = new DbObject();
                if (((List<DbObject>)sms_plat_paramsub).Count > 0)
                {
                    // Each sub row's param_name adds at most one entry to the template parameters,
                    // and unrecognised names add nothing.
                    foreach (DbObject item in sms_plat_paramsub)
                    {
                        if (item.GetString("param_name") == "name")
                        { entity.Add("name", vipitem.GetString("name")); }
                        if (item.GetString("param_name") == "vipcode")
                        { entity.Add("vipcode", vipitem.GetString("vipcode")); }
                        if (item.GetString("param_name") == "mobtel")
                        {
                            // Only the last four characters of the mobile number are sent, so an
                            // 11-digit number becomes its final 4 digits. A number of four or
                            // fewer characters is sent whole.
                            entity.Add("mobtel", vipitem.GetString("mobtel").Length > 4 ? vipitem.GetString("mobtel").Substring(vipitem.GetString("mobtel").Length - 4, 4) : vipitem.GetString("mobtel"));
                        }
                        if (item.GetString("param_name") == "date")
                        { entity.Add("date", date); }
                        if (item.GetString("param_name") == "sums")//充值金额BAL
                        { entity.Add("sums", data.GetDecimal("balance") + data.GetDecimal("waysums")); }
                        if (item.GetString("param_name") == "lastsums")
                        { entity.Add("lastsums", data.GetDecimal("balance") + data.GetDecimal("waysums") + vipitem.GetDecimal("account_balance") + vipitem.GetDecimal("account_way")); }
                    }
                }
                //发送短信
                string templateparam = JsonHelper.ModelToJson(entity);

                string result = "";
                // The platform is called only when at least one template parameter matched.
                // Otherwise result stays empty and the record is stored through Add.
                if (entity.Count > 0)
                {
                    SendSmsPlat sendsms = new SendSmsPlat();
                    result = sendsms.GetSmsPlat(vipitem.GetString("mobtel"), sms_plat_param.GetString("accesskeyid"), sms_plat_param.GetString("accesskeysecret"), sms_plat_param.GetString("signname"), sms_plat_param.GetString("templatecode"), templateparam);
                }
                // The helper records the message using a fallback format text plus SmsEntity
                // values alongside the platform template parameters.
                Cloud.Public.Entity.SendSmsHelper send = new SendSmsHelper(db);
                send.Self = self;
                send.TelPhone = vipitem.GetString("mobtel");
                send.Fmt_Message = "尊敬的$Vipname$Usex,您的储值卡$Vipcode于$Nowtime成功预存$Sums元,余额$LastSums元.";
                send.SmsEntity.Vipcode = vipitem.GetString("vipcode");
                send.SmsEntity.Sums = data.GetDecimal("balance") + data.GetDecimal("waysums");
                send.SmsEntity.LastSums = data.GetDecimal("balance") + data.GetDecimal("waysums") + vipitem.GetDecimal("account_balance") + vipitem.GetDecimal("account_way");
                send.TemplateParam = templateparam;
                send.TemplateParam_Type = templateparam_type;
                // Only a platform reply of exactly "OK" goes through Add_Sure. Any other reply,
                // including the empty default, goes through Add.
                if (result == "OK")
                {
                    send.Add_Sure(self.Params, date, result);
                }
                else
                {
                    send.Add(self.Params, date, result);
                }
            }
            catch (Exception e)
            {
                
            }


            // Returns the header as JSON even when the SMS block failed.
            string resultvalue = JsonHelper.ModelToJson(newbalance);
            return resultvalue;
        }

        //1025执行充值         
        private string proc_vip_balancenow(DbBase db, DbArray data, DbArray skfs, string balancepro_id)
        {
            // Array-based variant of proc_vip_balance. data[0] supplies the member and amounts,
            // and every row of data is recorded as an employee share.
            DADepotVip vip = new DADepotVip();
            DbObject tick = vip.GetTick(db, balancepro_id);

            DbObject vipitem = vip.GetVipItem(db, data[0].GetString("vipuser_id"));
            if (vipitem.IsEmpty())
            {
                self.ShowRaiseMessage("会员资料不存在，不允许此操作！");
            }

            DASystemFormBill bill = new DASystemFormBill();
            // The id comes from self.NewId and bill_id from a further self.NewId call. The depot
            // comes from self.Depot_Id rather than the request. The header carries no emp_id
            // because employee shares go into vip_balance_emp.
            var newbalance = new
            {
                id = self.NewId,
                a_type = 0,
                bill_id = bill.GetID(db,EnumFormType.Depot_VipBalanceYue,self.UserId,self.NewId),
                d_type = 0,
                d_date = GetDate,
                d_type_name = "会员充值",
                d_mode = "POS充值",
                create_date = self.GetDate,
                create_user = self.UserName,
                mark = 0,
                flag = 0,
                comment = "会员：" + vipitem.GetValue("vipcode") + "充值",
                depot_id = self.Depot_Id,
                balance = data[0].GetDecimal("balance"),
                waysums = data[0].GetDecimal("waysums")
            };
            var newbalancesub = new
            {
                id = self.NewId,
                pid = newbalance.id,
                vipuser_id = data[0].GetValue("vipuser_id"),
                balance = data[0].GetDecimal("balance"),
                waysums = data[0].GetDecimal("waysums"),
                comment = data[0].GetValue("comment"),
                chk_date = self.GetDate,
                chk_user = self.UserName
            };


            // The inserts, ChkAndSure and the coupon grant share this one transaction.
            db.BeginTransaction();
            db.Insert("vip_balance", newbalance);
            db.Insert("vip_balancesub", newbalancesub);
            // Each row, including the first, becomes a vip_balance_emp line. Two employees
            // splitting a 100 recharge as 60 and 40 yield two lines.
            foreach (DbObject item in data)
            {
                var newemp = new
                {
                    id = self.NewId,
                    pid = newbalance.id,
                    emp_id = item.GetInt64("emp_id"),
                    sums = item.GetDecimal("sums"),
                    comment = item.GetString("comment")
                };
                db.Insert("vip_balance_emp", newemp);
            }
            // Unlike proc_vip_balance, every payment line is inserted here, zero sums included.
            foreach (DbObject item in skfs)
            {
                var newskfs = new
                {
                    id = self.NewId,
                    pid = newbalance.id,
                    skfs_id = item.GetValue("skfs_id"),
                    sums = item.GetDecimal("sums"),
                    comment = item.GetValue("comment")
                };
                 db.Insert("vip_balanceskfs", newskfs);
            }
            DSVipBalance dsbalance = new DSVipBalance(self.Params);
            dsbalance.ChkAndSure(db, newbalance.id, self.GetDate, "会员充值");

            bool fl;
            //优惠券赠与处理
            if (!string.IsNullOrEmpty(tick.GetString("ticket_id")))
            {
                fl = NewgetTicket(db, tick.GetString("ticket_id"), data[0].GetString("vipuser_id"), tick.GetInt32("ticket_nums"), false);
                if (!fl)
                {
                    db.Rollback();
                    throw new ResultException("优惠券赠与失败，充值未完成！");
                }
            }



            // Committed before any SMS work, so messaging cannot undo the recharge.
            db.Commit();

            //短信发送
            try
            {
                // Any exception in this block is caught and ignored, including the throw when no
                // parameter type matches the recharge label.
                DateTime date = DateTime.Now;
                VipSendMSMHelp svrsendsms = new VipSendMSMHelp();
                DbArray dt = svrsendsms.GetSmsParamType();
                string templateparam_type = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(dt.Where(x => x.GetString("d_type_name") == "充值").ToArray())).ElementAt(0).GetString("d_type");

                DbObject sms_plat_param = svrsendsms.GetSmsPlatParam(db, templateparam_type);
                DbArray sms_plat_paramsub = svrsendsms.GetSmsPlatParamSub(db, sms_plat_param.GetString("id"));
                DbObject entity = new DbObject();
                if (((List<DbObject>)sms_plat_paramsub).Count > 0)
                {
                    foreach (DbObject item in sms_plat_paramsub)
                    {
                        if (item.GetString("param_name") == "name")
                        { entity.Add("name", vipitem.GetString("name")); }
                        if (item.GetString("param_name") == "vipcode")
                        { entity.Add("vipcode", vipitem.GetString("vipcode")); }
                        if (item.GetString("param_name") == "mobtel")
                        {
                            // Only the last four characters of the mobile number are sent, and
                            // shorter numbers are sent whole.
                            entity.Add("mobtel", vipitem.GetString("mobtel").Length > 4 ? vipitem.GetString("mobtel").Substring(vipitem.GetString("mobtel").Length - 4, 4) : vipitem.GetString("mobtel"));
                        }
                        if (item.GetString("param_name") == "date")
                        { entity.Add("date", date); }
                        if (item.GetString("param_name") == "sums")//充值金额BAL
                        { entity.Add("sums", data[0].GetDecimal("balance") + data[0].GetDecimal("waysums")); }
                        if (item.GetString("param_name") == "lastsums")
                        { entity.Add("lastsums", data[0].GetDecimal("balance") + data[0].GetDecimal("waysums") + vipitem.GetDecimal("account_balance") + vipitem.GetDecimal("account_way")); }
                    }
                }
                //发送短信
                string templateparam = JsonHelper.ModelToJson(entity);

                string result = "";
                if (entity.Count > 0)
                {
                    SendSmsPlat sendsms = new SendSmsPlat();
                    result = sendsms.GetSmsPlat(vipitem.GetString("mobtel"), sms_plat_param.GetString("accesskeyid"), sms_plat_param.GetString("accesskeysecret"), sms_plat_param.GetString("signname"), sms_plat_param.GetString("templatecode"), templateparam);
                }
                // Unlike proc_vip_balance, TemplateParam and TemplateParam_Type are not set on
                // this helper.
                Cloud.Public.Entity.SendSmsHelper send = new SendSmsHelper(db);
                send.Self = self;
                send.TelPhone = vipitem.GetString("mobtel");
                send.Fmt_Message = "尊敬的$Vipname$Usex,您的储值卡$Vipcode于$Nowtime成功预存$Sums元,余额$LastSums元.";
                send.SmsEntity.Vipcode = vipitem.GetString("vipcode");
                send.SmsEntity.Sums = data[0].GetDecimal("balance") + data[0].GetDecimal("waysums");
                send.SmsEntity.LastSums = data[0].GetDecimal("balance") + data[0].GetDecimal("waysums") + vipitem.GetDecimal("account_balance") + vipitem.GetDecimal("account_way");
                // Only a platform reply of "OK" goes through Add_Sure; anything else goes through
                // Add.
                if (result == "OK")
                {
                    send.Add_Sure(self.Params, date, result);
                }
                else
                {
                    send.Add(self.Params, date, result);
                }
            }
            catch (Exception e)
            {
            }

            // Returns only the new header id, which AddBalancenow places in MessageInfo.
            string resultvalue = newbalance.id;
            return resultvalue;
        }

        //20150806新增：获取优惠券
        private bool NewgetTicket(DbFactory db, string id, string vipuser_id, int filter_nums, bool check = true)
        {
            // Issues filter_nums coupons of one ticket to the member and raises the ticket's znums
            // counter. Callers pass their open transaction, so these writes commit or roll back
            // with the recharge.
            bool r = true;
            DADepotVip vip = new DADepotVip();
            // An empty ticket id throws a plain Exception, which escapes the caller's rollback
            // branch.
            if (string.IsNullOrEmpty(id))
            {
                throw new Exception("券号不正确");
            }


            // The lookup is by member and ticket id, and a null result means the ticket was not
            // found.
            DbObject data = vip.getTicketInfoById(db, vipuser_id, id);
            //检验优惠券时间
            if (data == null)
            {
                throw new Exception("券不存在");
            }
            var date_to = data.GetDateTime("s_enddate").Date;
            var date_from = data.GetDateTime("s_begdate").Date;
            var date_now = System.DateTime.Now.Date;
            // The window is compared by date only. A start after the end, or an end before today,
            // is reported as expired, while an end date of today still passes.
            if (date_from > date_to)
            {
                self.ShowRaiseMessage("优惠券已失效！");
            }
            if (date_to < date_now)
            {
                self.ShowRaiseMessage("优惠券已失效！");
            }

            //插入优惠券
            int info = 0;
            // One row is inserted per coupon, each with fresh ids and an "XJ"-prefixed code, state
            // 1 and dates copied from the ticket. If filter_nums is 0, nothing is inserted, info
            // stays 0 and the method returns false.
            for (int i = 0; i < filter_nums; i++)
            {
                info = vip.insertTicketSub(db,
                    new
                    {
                        id = self.NewId,
                        states = 1, //未使用
                        pid = data.GetString("id"),
                        code = "XJ" + self.NewId,
                        item_id = self.NewId,
                        ticket_id = data.GetString("ticktype_id"),
                        usetype = data.GetInt32("usetype"),
                        value = data.GetDecimal("ticket_value"),
                        s_begdate = data.GetString("s_begdate"),
                        s_enddate = data.GetString("s_enddate"),
                        mode = 0,//俱乐部会员
                        vipuser_id = vipuser_id,
                        create_date = DateTime.Now,
                        create_user = self.UserId,
                        m_date = DateTime.Now
                    });
            }
            // znums grows by the number issued, so 10 already issued plus 3 gives 13.
            int result = vip.updateTicket(db,
            new { znums = data.GetInt32("znums") + filter_nums },
            new Cond { name = "id", value = data.GetString("id") });

            // info holds the row count of the last insert only. True requires both it and the
            // counter update to report at least one row.
            if (info > 0 && result > 0)
            {
                r = true;
            }
            else { r = false; }
            return r;
        }
    }
}

/*
 * Serves the deposit-bill (订金) API: it lists one member's or all deposit bills, describes the
 * query columns, creates, deletes and closes a bill, and records partial refunds. Each endpoint
 * opens its own database connection, hands storage to DARetaildj and reports rule breaches through
 * ShowRaiseMessage. The two list endpoints return SQL text rather than rows: it selects from a
 * table the data layer has just filled and then drops that table, so the caller must run both
 * statements. Add, Del and djTkSure end by loading the member's details, adding a type_name and an
 * amount, and passing them to SendSms, which chooses an SMS template by that type_name and logs
 * the send.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Depot.DataAccess;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic;
using Cloud.DataService.BusinessLogic;
using Cloud.ALiYun.Entity.Alidayu;
using System.Linq;

namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// Deposit-bill endpoints; every public method is bound to its API key by its ApiAttr.
    /// </summary>
    [ApiAttr("店铺管理-订金管理-业务")]
    public class BLRetaildj : BaseBusiness
    {
        [ApiAttr("business.depot.retaildj.user.get", "获取用户的订金")]
        public CloudDataEntity GetUserRetaildj()
        {
            CloudDataEntity output = new CloudDataEntity();
            // The filter must hold a member card number, mobile number or name, as the error text
            // says; blank or whitespace-only input is reported.
            var filter_user = base.self.Get("filter_user").AsString;
            if (string.IsNullOrWhiteSpace(filter_user))
            { base.self.ShowRaiseMessage("请录入会员卡号或手机号码或姓名！"); }
            using (var db = base.self.GetDbBase())
            {
                DARetaildj retaildj = new DARetaildj();
                // getQueryUserData fills a table with the matching bills and returns its name,
                // which the SQL below selects from and then drops.
                string tableName = retaildj.getQueryUserData(db, base.self.Params);
                // Data holds two statements separated by CRLF: a select ordered newest deposit
                // date first, then a drop of the same table, so the table lives only until the
                // caller runs this text.
                output.Data = string.Format("select * from {0} order by set_date desc;\r\ndrop table {1}", tableName, tableName);
            }
            return output;
        }
        [ApiAttr("business.depot.retaildj.queryfields.get", "返回查询字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            List<CloudFieldEntity> lst = new List<CloudFieldEntity>();
            // Column descriptors for the deposit query grid; the keys match names used elsewhere
            // in this class, such as code, set_date, sums and ys_sums, and COUNT or SUM is
            // attached only to the bill code and to the quantity and money columns.
            lst.AddRange(new CloudFieldEntity[]
            {
                new CloudFieldEntity(100001,"code","单据编号",165,"单据","COUNT",true,false),
                new CloudFieldEntity(100012,"selltype","单据类型",77,"明细",""),
                new CloudFieldEntity(100012,"set_date","下订日期",100,"明细",""),
                new CloudFieldEntity(100012,"get_date","提货日期",100,"明细",""),
                new CloudFieldEntity(100002,"st_name","姓名",80,"明细",""),
                new CloudFieldEntity(100002,"st_mobile","手机号码",85,"明细",""),
                new CloudFieldEntity(100002,"st_phone","移动电话",85,"明细",""),
                new CloudFieldEntity(100002,"depotid","店铺编号",90,"明细",""),
                new CloudFieldEntity(100002,"depot_name","店铺名称",90,"明细",""),
                new CloudFieldEntity(100002,"vipcode","会员卡号",85,"明细",""),
                new CloudFieldEntity(100002,"st_address","联系地址",150,"明细",""),
                new CloudFieldEntity(100002,"st_style","所订款式",100,"明细",""),
                new CloudFieldEntity(100002,"nums","数量",70,"明细","SUM"),
                new CloudFieldEntity(100002,"xpsums","全价金额",70,"明细","SUM"),
                new CloudFieldEntity(100002,"sums","订金金额",70,"明细","SUM"),
                new CloudFieldEntity(100002,"su_sums","已用金额",70,"明细","SUM"),
                new CloudFieldEntity(100002,"yt_sums","已退金额",70,"明细","SUM"),
                new CloudFieldEntity(100002,"ys_sums","剩余金额",70,"明细","SUM"),
                new CloudFieldEntity(100002,"skfs_name","收款方式",80,"明细",""),
                new CloudFieldEntity(100002,"emp_name","营业员",80,"明细",""),
                new CloudFieldEntity(100002,"cr_name","制单人",100,"明细",""),
                new CloudFieldEntity(100002,"cr_date","制单时间",140,"明细",""),
                new CloudFieldEntity(100002,"ov_name","结案人",100,"明细",""),
                new CloudFieldEntity(100002,"ov_date","结案时间",140,"明细",""),
                new CloudFieldEntity(100002,"comment","备注",150,"明细","")
            });

            CloudDataEntity output = new CloudDataEntity();
            output.Data = JsonHelper.AsJson(lst);
            return output;
        }
        [ApiAttr("business.depot.retaildj.data.get", "返回查询数据")]
        public CloudDataEntity GetQueryData()
        {
            CloudDataEntity output = new CloudDataEntity();
            using (var db = base.self.GetDbBase())
            {
                DARetaildj djfin = new DARetaildj();
                // Unlike GetUserRetaildj, this lookup takes all request params as its filter and
                // needs no filter_user.
                string tableName = djfin.getQueryData(db, base.self.Params);

                output.Data = string.Format("select * from {0} order by set_date desc;\r\ndrop table {1}", tableName, tableName);
            }
            return output;
        }
        [ApiAttr("business.depot.retaildj.item.add", "添加订金单")]
        public CloudDataEntity Add()
        {
            DARetaildj djfin = new DARetaildj();
            CloudDataEntity output = new CloudDataEntity();

            // The posted bill record; every check below reads its fields by name.
            var laction = base.self.GetDbObject;

            #region 单据内容的验证
            if (laction.IsNullOrEmpty("st_name"))
            {
                base.self.ShowRaiseMessage("顾客姓名为必填项！");
            }
            if (laction.IsNullOrEmpty("st_mobile"))
            {
                base.self.ShowRaiseMessage("手机号码为必填项！");
            }
            // The mobile number must be exactly 8 or 11 characters long, so a 10-character entry
            // is reported.
            if (laction.GetString("st_mobile").Length != 8 && laction.GetString("st_mobile").Length != 11)
            {
                base.self.ShowRaiseMessage("请输入正确的手机号码！");
            }
            if (laction.IsNullOrEmpty("vipcode"))
            {
                base.self.ShowRaiseMessage("VIP卡号为必填项！");
            }
            // A blank quantity is stored as 0, but a quantity that is entered must be above zero,
            // so an explicit 0 is reported while an empty field passes.
            int nums = laction.GetInt32("nums");
            if (laction.IsNullOrEmpty("nums"))
            {
                nums = 0;
            }
            else
            {
                if (nums <= 0)
                {
                    base.Self.ShowRaiseMessage("所订数量必须大于0！");
                }
            }
            // A blank style is stored as a single space, not as empty.
            string style = laction.GetString("st_style");
            if (laction.IsNullOrEmpty("st_style"))
            {
                style = " ";
            }
            // Same rule as quantity: blank full price becomes 0, while an entered price must be
            // above zero.
            decimal xpsums = laction.GetDecimal("xpsums");
            if (laction.IsNullOrEmpty("xpsums"))
            {
                xpsums = 0m;
            }
            else
            {
                if (xpsums <= 0m)
                {
                    base.Self.ShowRaiseMessage("全价金额必须大于0！");
                }
            }
            // The deposit amount has no blank default; it must always be above zero.
            decimal sums = laction.GetDecimal("sums");
            if (sums <= 0m)
            {
                base.Self.ShowRaiseMessage("订金金额必须大于0！");
            }
            if (laction.IsNullOrEmpty("skfs_id"))
            {
                base.self.ShowRaiseMessage("收款方式为必填项！");
            }
            if (laction.IsNullOrEmpty("emp_id"))
            {
                base.self.ShowRaiseMessage("营业员为必填项！");
            }
            // The deposit date is compared with the server date from GetDate, so a date after
            // today is reported.
            if (laction.GetDateTime("set_date") > base.Self.GetDate)
            {
                base.self.ShowRaiseMessage("下订日期不得大于今日！");
            }
            #endregion

            #region 执行插入操作
            using (var db = base.self.GetDbBase())
            {
                //会员卡的限制
                DSVipUser vipUser = new DSVipUser(base.self.Params);
                // The member card is checked through DSVipUser before a bill code is drawn or any
                // row is written.
                vipUser.CheckVipCode(db, laction.GetString("vipcode"));

                //获取通手单号
                Cloud.Public.DataAccess.system.DASystemFormBill basefb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                // Draws the next bill code for the u_retaildj bill type for the current user; the
                // code is returned to the caller in MessageInfo.
                string code = basefb.GetCode(db, "u_retaildj", base.self.UserId);

                // New bill row: bill is 0, used and refunded totals start at 0, ov_sure 0 marks it
                // open, and sync 0 marks it not yet synced.
                var action = new
                {
                    id = laction.GetValue("id"),
                    states = laction.GetValue("states"),
                    code = code,
                    bill = 0,
                    depot_id = laction.GetValue("depot_id"),
                    selltype = laction.GetValue("selltype"),
                    set_date = laction.GetValue("set_date"),
                    get_date = laction.GetValue("get_date"),
                    st_name = laction.GetValue("st_name"),
                    st_mobile = laction.GetValue("st_mobile"),
                    st_phone = laction.GetValue("st_phone"),
                    st_address = laction.GetValue("st_address"),
                    st_style = style,
                    xpsums = xpsums,
                    nums = nums,
                    sums = laction.GetDecimal("sums"),
                    su_sums = 0,
                    yt_sums = 0,
                    retail_sure_date = laction.GetValue("retail_sure_date"),
                    vipcode = laction.GetString("vipcode"),
                    skfs_id = laction.GetValue("skfs_id"),
                    comment = laction.GetValue("comment"),
                    cr_date = base.self.GetDate,
                    cr_name = base.self.UserName,
                    ov_sure = 0,
                    sync = 0,    //先设置为没有同步状态
                    emp_id = laction.GetValue("emp_id")
                };
                djfin.addRec(db, action);

                output.MessageInfo = code;
                // The type_name added here must equal a d_type_name in the SMS parameter types for
                // SendSms to find a template; for a new deposit the amount sent is the deposit
                // sum.
                DbObject userEntity = djfin.GetRetaildjVipInfo(db, action.vipcode);
                userEntity.Add("type_name", "订金充值");
                userEntity.Add("vip_sums", action.sums);
                SendSms(db,userEntity);
            }
            #endregion

            return output;
        }
        [ApiAttr("business.depot.retaildj.item.del", "删除订金单")]
        public void Del()
        {
            var laction = base.self.GetDbObject;
            string id = laction.GetString("id");
            if (string.IsNullOrWhiteSpace(id))
            {
                base.self.ShowRaiseMessage("订金单号为空，不允许此操作！");
            }

            DARetaildj djfin = new DARetaildj();
            using (var db = base.self.GetDbBase())
            {
                // djItem is the stored row and gives existence, close state and vipcode;
                // djTempItem comes from the query view and gives the remaining balance, and both
                // are read before the delete.
                DbObject djItem = djfin.getItem(db, id);
                DbObject djTempItem = djfin.getQueryItem(db, base.self.Params, id);

                if (djItem.IsEmpty())
                {
                    base.self.ShowRaiseMessage("单据不存在，请重新查询数据！");
                }

                // A closed bill (ov_sure above 0) cannot be deleted.
                if (djItem.GetInt32("ov_sure") > 0)
                {
                    base.self.ShowRaiseMessage("单据已结案，不允许此操作！");
                }

                // checkDelete returns true when the bill already has transaction records, and such
                // a bill cannot be deleted.
                if (djfin.checkDelete(db, id))
                {
                    base.self.ShowRaiseMessage("单据已生成流水（可点击[查看]浏览），不允许删除！");
                }

                djfin.del(db, id);
                DbObject userEntity = djfin.GetRetaildjVipInfo(db, djItem.GetString("vipcode"));
                userEntity.Add("type_name", "订金反充值");
                // A deleted bill is reported to the member as a reversal of its remaining balance
                // (ys_sums), not of the original deposit.
                userEntity.Add("vip_sums", djTempItem.GetDecimal("ys_sums"));
                SendSms(db, userEntity);
            }
        }
        [ApiAttr("business.depot.retaildj.item.ovsure", "结案订金单")]
        public void OvSure()
        {
            var laction = base.self.GetDbObject;
            string id = laction.GetString("id");
            if (string.IsNullOrWhiteSpace(id))
            {
                base.self.ShowRaiseMessage("订金单号不能为空！");
            }

            DARetaildj djfin = new DARetaildj();
            using (var db = base.self.GetDbBase())
            {
                DbObject djItem = djfin.getItem(db, id);

                // Closing works one way only: a bill whose ov_sure is already above 0 is reported,
                // and the update below sets it to 1 with the closer's name and time.
                if (djItem.GetInt32("ov_sure") > 0)
                {
                    base.self.ShowRaiseMessage("订金单已经结案，不允许此操作！");
                }

                var whereAction = new { id = id };
                var action = new { ov_sure = 1, ov_name = base.self.UserName, ov_date = base.self.GetDate };
                djfin.updateItem(db, action, whereAction);
            }
        }
        [ApiAttr("business.depot.retaildj.djtk.sure","订金退款")]
        public CloudDataEntity djTkSure()
        {
            CloudDataEntity output = new CloudDataEntity();
            var laction = base.self.GetDbObject;

            #region 单据内容的验证
            string id = laction.GetString("id");
            if (string.IsNullOrWhiteSpace(id))
            {
                base.self.ShowRaiseMessage("订金单号不能为空！");
            }

            DARetaildj djfin = new DARetaildj();
            using (var db = base.self.GetDbBase())
            {
                DbObject djItem = djfin.getItem(db, id);

                // Refundable amount = deposit sums − used su_sums − refunded yt_sums; e.g. 500 −
                // 200 − 100 leaves 200, so a request for 250 is reported while 200 passes.
                decimal cs_sums = djItem.GetDecimal("sums");
                decimal su_sums = djfin.getSuSums(db, id);
                decimal yt_sums = djfin.getTkSums(db, id);
                // Refund amount and comment are read as named request params, not from the posted
                // record used for the id.
                decimal tk_sums = base.self.Get("sums").AsDecimal;
                string comment = base.self.Get("comment").Value;

                if (tk_sums > cs_sums - su_sums - yt_sums)
                {
                    base.self.ShowRaiseMessage("可退款订金余额不足，不允许此操作！");
                }

                // The amount must also be above zero; an exact balance match, such as 200 of 200,
                // is allowed by the check above.
                if (tk_sums <= 0m)
                {
                    base.self.ShowRaiseMessage("退款订金不允许小于0！");
                }
                // 订金插入的明细
                var action = new { id = base.self.NewId, rootid = id, sync = 0, yt_sums = tk_sums, comment = comment,
                cr_name=base.self.UserName,cr_date=base.self.GetDate};
                // A refund is stored as a child row linked to the bill through rootid; the
                // parent's deposit sums is not changed here.
                djfin.addRetaildjSub(db, action);

                // The bill is read again after the insert, and that row is returned as JSON and
                // supplies the vipcode for the SMS.
                DbObject ndjItem = djfin.getQueryItem(db, base.self.Params, id);
                output.Data = JsonHelper.AsJson(ndjItem);
                DbObject userEntity = djfin.GetRetaildjVipInfo(db, ndjItem.GetString("vipcode"));
                userEntity.Add("type_name", "订金反充值");
                // The SMS amount for a refund is the amount refunded in this call.
                userEntity.Add("vip_sums", action.yt_sums);
                SendSms(db, userEntity);
            }
            #endregion

            return output;
        }

        private void SendSms(DbBase db, DbObject obj)
        {
            // Every exception in the SMS step is caught and dropped, so Add, Del and djTkSure
            // return normally even when sending or logging fails.
            try
            {
                DateTime dtNow = DateTime.Now;
                VipSendMSMHelp smsHelp = new VipSendMSMHelp();
                DbArray PArr = smsHelp.GetSmsParamType();
                // Finds the SMS parameter type whose d_type_name equals obj's type_name and takes
                // the d_type of the first match; if none match, the [0] index throws and the catch
                // below ends the method.
                var templateParamType = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(PArr.Where(x => x.GetString("d_type_name") == obj.GetString("type_name")).ToArray()))[0].GetString("d_type");

                // Loads the SMS platform settings for that type, then the list of template
                // parameter names set up for it.
                DbObject obj_Plat = smsHelp.GetSmsPlatParam(db, templateParamType);
                DbArray PArr_Plat = smsHelp.GetSmsPlatParamSub(db, obj_Plat.GetString("id"));

                DbObject templateParam = new DbObject();
                if (PArr_Plat.Count > 0)
                {
                    // Each configured parameter name is filled from obj; names not listed here add
                    // nothing to the template.
                    foreach (var row in PArr_Plat)
                    {
                        if (row.GetString("param_name") == "name") templateParam.Add("name", obj.GetString("name"));
                        if (row.GetString("param_name") == "vipcode") templateParam.Add("vipcode", obj.GetString("vipcode"));
                        if (row.GetString("param_name") == "mobtel") templateParam.Add("mobtel", obj.GetString("mobtel"));
                        // code and lastcode are the last four characters of mobtel: "12345678"
                        // gives "5678", while a number of four characters or fewer, such as "123",
                        // is used whole.
                        if (row.GetString("param_name") == "code") templateParam.Add("code", obj.GetString("mobtel").Length > 4 ? obj.GetString("mobtel").Substring(obj.GetString("mobtel").Length - 4, 4) : obj.GetString("mobtel"));
                        if (row.GetString("param_name") == "lastcode") templateParam.Add("lastcode", obj.GetString("mobtel").Length > 4 ? obj.GetString("mobtel").Substring(obj.GetString("mobtel").Length - 4, 4) : obj.GetString("mobtel"));
                        if (row.GetString("param_name") == "date") templateParam.Add("date", dtNow);
                        // sums carries the vip_sums amount set by the caller: the deposit,
                        // remaining balance or refund.
                        if (row.GetString("param_name") == "sums") templateParam.Add("sums", obj.GetDecimal("vip_sums"));//先返回充值现金
                        if (row.GetString("param_name") == "lastsums") templateParam.Add("lastsums", obj.GetDecimal("lastsums"));
                    }
                }

                string strParam_Json = JsonHelper.ModelToJson(templateParam);

                // Stays empty when no template parameters were filled, so no platform send happens
                // and the log entry below goes down the non-OK path.
                string userSmsCode = "";//初始值在下面进行判断
                //如果公共参数模板设置的参数为空则不进行短信发送
                if (templateParam.Count > 0)
                {
                    SendSmsPlat sendSmsHelper = new SendSmsPlat();
                    // Sends through the platform with the account keys, sign name and template
                    // code from obj_Plat, and returns the platform's result string.
                    userSmsCode = sendSmsHelper.GetSmsPlat(obj.GetString("mobtel"), obj_Plat.GetString("accesskeyid"), obj_Plat.GetString("accesskeysecret"), obj_Plat.GetString("signname"), obj_Plat.GetString("templatecode"), strParam_Json);
                }
                // The send is logged in every case that reaches here; the message text holds $
                // placeholders and takes the action name from type_name.
                SendSmsHelper VipSms = new SendSmsHelper(db);
                VipSms.Self = base.self;
                VipSms.TelPhone = obj.GetString("mobtel");
                VipSms.Fmt_Message = "尊敬的$Vipname$Usex,您的现金卡$Vipcode于$Nowtime成功"+obj.GetString("type_name")+"$Sums元,余额$LastSums元.";
                VipSms.SmsEntity.Vipcode = obj.GetString("vipcode");
                VipSms.SmsEntity.Sums = obj.GetDecimal("vip_sums");
                VipSms.SmsEntity.LastSums = obj.GetDecimal("lastsums");
                VipSms.TemplateParam = strParam_Json;
                VipSms.TemplateParam_Type = templateParamType;

                // Only an "OK" result is logged with Add_Sure; an empty result or any other result
                // is logged with Add.
                if (userSmsCode == "OK")
                {
                    VipSms.Add_Sure(base.self.Params, dtNow, userSmsCode);
                }
                else
                {
                    VipSms.Add(base.self.Params, dtNow, userSmsCode);
                }
            }
            catch (Exception){ }
        }
    }
}

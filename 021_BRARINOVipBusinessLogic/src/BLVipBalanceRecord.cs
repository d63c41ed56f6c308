/*
 * Backs the VIP top-up bill API: it creates, edits and deletes stored-value top-up bills and their
 * per-member detail rows, and moves a bill through the audit and posting states. Each endpoint
 * opens its own DbBase in a using block and delegates the SQL to DAVipBalanceRecord. Detail
 * changes that alter amounts call BLRefreshSummary.RefreshVipBalanceRecord with the bill id so the
 * bill's totals follow its rows. After a bill is posted, ChkSure texts each affected member:
 * SendSMS gathers the values and SendSmsPublic fills the platform template and hands the message
 * to the provider chosen in configuration.
 */
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.formchksure;
using BRARINO.Vip.DataAccess;
using System;
using System.Text;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using Cloud.ALiYun.Entity.Alidayu;
using Cloud.ALiYun.Entity.Tencentyu;
using Cloud.ALiYun.Entity.ManDao;
using Cloud.Public.BusinessLogic.domain;
using System.Collections.Generic;
using System.Linq;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// Every public endpoint reads its input from self (GetDbObject, Get or Params) and reports
    /// invalid input by throwing ResultException.
    /// </summary>
    [ApiAttr("VIP管理-会员充值-业务")]
    public class BLVipBalanceRecord : BaseBusiness
    {

        /// <summary>
        /// Returns the VIP balance-change field definitions, serialised to JSON, for the client's
        /// query screen; it does not touch the database connection.
        /// </summary>
        [ApiAttr("business.vip.balance.fields.get", "获取会员充值查询界面字段列表")]
        public CloudDataEntity GetQueryfields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DAFieldsVipInfo dof = new DAFieldsVipInfo();
            entity.Data = JsonHelper.ModelToJson(dof.GetVipBalanceChangeFields());
            return entity;
        }


        /// <summary>
        /// Page query over top-up bills: only PageIndex is set here, and the filters in self.Params
        /// go to da.query. RecordCount carries the total row count so the client can page.
        /// </summary>
        [ApiAttr("business.vip.balance.page.get", "分页查询VIP充值")]
        public CloudDataEntity Query()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                DbPageTable pt = new DbPageTable();
                pt.PageIndex = self.Params.PageIndex;
                pt = da.query(db, pt, self.Params);
                entity.Data = pt.ToJson();
                entity.RecordCount = pt.RecordCount;
            }
            return entity;
        }

        
        /// <summary>
        /// Creates a bill header and returns its generated bill number, not its id.
        /// </summary>
        [ApiAttr("business.vip.balance.item.add", "新增VIP充值")]
        public CloudDataEntity Add()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                DbObject obj = self.GetDbObject;
                DASystemFormBill dafb = new DASystemFormBill();
                // depot_id is fixed at 0 and the client's depot_id is stored as dep_id; set_text
                // goes to comment, selltype to text and comment to tcomment. flag, states and
                // d_type all start at 0.
                var record = new
                {
                    id = obj.GetString("id"),
                    depot_id = 0,
                    dep_id = obj.GetValue("depot_id"),
                    code = dafb.GetID(db, EnumFormType.储值充值单, self.UserId, obj.GetString("id")),
                    flag = 0,
                    date = self.GetDate,
                    comment = obj.GetValue("set_text"),
                    text = obj.GetValue("selltype"),
                    tcomment = obj.GetValue("comment"),
                    operdate = self.GetDate,
                    operid = self.UserName,
                    states = 0,
                    d_type = 0
                };
                // The id check comes after the bill number has been drawn, so an empty id is still
                // rejected before any row is written.
                self.CheckStringParams("单据编号", record.id, true, 301);
                da.add(db, record);
                entity.Data = record.code;
            }
            return entity;
        }

        /// <summary>
        /// Updates header fields of an existing bill by id. The mapping differs from Add: here
        /// set_text is stored as text, and selltype and set_date are stored under their own names.
        /// </summary>
        [ApiAttr("business.vip.balance.item.edit", "编辑VIP充值")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                DbObject obj = self.GetDbObject;
                var record = new
                {
                    depot_id = obj.GetValue("depot_id"),
                    text = obj.GetValue("set_text"),
                    selltype = obj.GetValue("selltype"),
                    set_date = obj.GetValue("set_date"),
                    tcomment = obj.GetValue("comment"),
                    operdate = self.GetDate,
                    operid = self.UserName,
                };
                self.CheckStringParams("单据编号", obj.GetString("id"), true, 301);
                da.edit(db, record, obj.GetString("id"));
            }
        }

        
        /// <summary>
        /// Deletes a whole bill inside a transaction, so whatever da.del removes is committed
        /// together or not at all.
        /// </summary>
        [ApiAttr("business.vip.balance.item.del", "删除VIP充值")]
        public void Del()
        {
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                db.BeginTransaction();
                da.del(db, id);
                db.Commit(); 
            }
        }
        


        /// <summary>
        /// Adds detail rows to bill id from the set of members named by temptable. Both values must
        /// pass the string check before a connection is opened.
        /// </summary>
        [ApiAttr("business.vip.balance.sub.add", "新增VIP充值明细")]
        public void AddSub()
        {
            string id = self.Get("id").Value;
            string temptable = self.Get("temptable").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            self.CheckStringParams("VIP顾客", temptable, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                da.addsub(db, id, temptable);
            }
        }

        /// <summary>
        /// Deletes a single detail row and recomputes the bill summary in one transaction. Here id
        /// is the detail row and code is the parent bill, matching the vip_balancesub.code =
        /// vip_balance.id join used in ChkSure.
        /// </summary>
        [ApiAttr("business.vip.balance.sub.del", "删除VIP充值明细")]
        public void DelSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                DbObject obj = self.GetDbObject;
                string id = obj.GetString("id");
                self.CheckStringParams("单据编号", id, true, 301);
                db.BeginTransaction(); 
                da.delsub(db, id);
                BLRefreshSummary refresh = new BLRefreshSummary();
                refresh.RefreshVipBalanceRecord(db, obj.GetString("code"));
                db.Commit(); 
            }
        }


        /// <summary>
        /// Removes all detail rows of bill id. Unlike DelSub it opens no transaction and calls no
        /// summary refresh.
        /// </summary>
        [ApiAttr("business.vip.balance.sub.clear", "清空VIP充值单据明细")]
        public void ClearSub()
        {
            string id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                da.clearSub(db, id);
            }

        }

         
        /// <summary>
        /// Page query over detail rows. It works like Query, except the filters go to da.querysub.
        /// </summary>
        [ApiAttr("business.vip.balance.sub.get", "查询VIP充值明细")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                DbPageTable pt = new DbPageTable();
                pt.PageIndex = self.Params.PageIndex;
                pt = da.querysub(db, pt, self.Params);
                entity.Data = pt.ToJson();
                entity.RecordCount = pt.RecordCount;
            }
            return entity;
        }


        /// <summary>
        /// Changes the top-up amount (balance) and bonus amount (waysums) of one detail row, then
        /// refreshes the parent bill named by code. A negative value in either field throws before
        /// anything is written, for example balance 100 with waysums -5.
        /// </summary>
        [ApiAttr("business.vip.balance.sub.edit", "调整充值金额")]
        public void EditSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                DbObject obj = self.GetDbObject;
                if (obj.GetDecimal("balance") < 0 || obj.GetDecimal("waysums") < 0)
                {
                    throw new ResultException("充值与赠送的金额不能小于0！");
                }
                var record = new
                {
                    balance = obj.GetDecimal("balance"),
                    waysums = obj.GetDecimal("waysums"),
                    tcomment = obj.GetValue("comment"),
                    operdate = self.GetDate,
                    operid = self.UserName,
                };
                self.CheckStringParams("单据编号", obj.GetString("id"), true, 301);
                da.editsub(db, record, obj.GetString("id"));

                BLRefreshSummary blSummary = new BLRefreshSummary();
                blSummary.RefreshVipBalanceRecord(db, obj.GetString("code"));
            }
        }

         
        /// <summary>
        /// Sets the same balance and waysums on the detail rows of bill id through da.batcheditsub.
        /// Here id is the bill itself, so it goes straight to the summary refresh, whereas EditSub
        /// passes code.
        /// </summary>
        [ApiAttr("business.vip.balance.sub.batchedit", "批量调整充值金额")]
        public void BatchEditSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                string id = self.Get("id").Value;
                decimal balance = self.Get("balance").ToDecimal();
                decimal waysums = self.Get("waysums").ToDecimal();
                if (balance < 0 || waysums < 0)
                {
                    throw new ResultException("充值与赠送的金额不能小于0！");
                }
                self.CheckStringParams("单据编号", id, true, 301);
                da.batcheditsub(db, balance, waysums, self.GetDate, self.UserName, id);

                BLRefreshSummary blSummary = new BLRefreshSummary();
                blSummary.RefreshVipBalanceRecord(db, id);
            }
        }

        /// <summary>
        /// Moves a bill to the requested state in FormChksureEntity.states: 审核 and 反审核 audit or
        /// un-audit, 登帐 posts and books the amounts to member accounts, and 反登账 is checked against
        /// the bill's d_type. Only the posting branch sends text messages, and only after the
        /// commit.
        /// </summary>
        [ApiAttr("business.vip.balance.chksure.set", "VIP充值审核登帐")]
        public void ChkSure()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAVipBalanceRecord da = new DAVipBalanceRecord();
                DbObject para = self.GetDbObject;
                FormChksureEntity entity = new FormChksureEntity(para);
                entity.userid = self.UserId;
                entity.username = self.UserName;
                // The bill's current row, including d_type, is read before the transaction starts.
                // Only the 反登账 branch uses it.
                DbObject result = da.check_status(db, para.GetString("id"));
                db.BeginTransaction();
                BLFormChksureVipBalanceRecord sure = new BLFormChksureVipBalanceRecord(entity);
                if (entity.states == EnumFormSureType.审核)
                {
                    sure.Chksure(db);
                }
                if (entity.states == EnumFormSureType.反审核)
                {
                    sure.UnChksure(db);
                }
                if (entity.states == EnumFormSureType.登帐)
                {
                    // sure.Sure runs before domain.VipBalanceRecordSure, and both share this
                    // transaction, so the post and the account booking commit together.
                    sure.Sure(db);
                    BLVipAccountDomain domain = new BLVipAccountDomain(self.Params);
                    domain.VipBalanceRecordSure(db, para.GetString("id"));
                }
                if (entity.states == EnumFormSureType.反登账)
                {
                    // Bills of type 明细储值调整 cannot be un-posted. The exception skips Commit. For
                    // any other d_type this branch changes nothing, and the method only commits.
                    if (result.GetInt32("d_type") == (int)EnumFormVipBalanceRecordDType.明细储值调整)
                    {
                        throw new ResultException("此单据为流水记录调整储值，不允许反登账！");
                    }
                }
                db.Commit();


                // Messages go out only after the commit, so a failed send cannot undo the posting.
                // The empty catch drops every error in this block, including template lookup and
                // provider failures.
                if (entity.states == EnumFormSureType.登帐)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        // One row per member on this bill, summing top-up and bonus over that
                        // member's detail rows. Rows where both amounts are 0 are left out, so
                        // those members get no message. For example, two rows of 100 plus 20 and
                        // 50 plus 0 become balance 150 and waysums 20.
                        sb.AppendLine(@"
SELECT a.id,b.vipuser_id,c.mobtel,c.name,c.vipcode,MAX(a.sure_date) AS sure_date,SUM(ISNULL(b.balance, 0)) AS balance,SUM(ISNULL(b.waysums, 0)) AS waysums
FROM dbo.vip_balance a 
INNER JOIN dbo.vip_balancesub b ON a.id = b.code
INNER JOIN dbo.vip_user AS c ON b.vipuser_id = c.id
WHERE (ISNULL(b.balance, 0) != 0 OR ISNULL(b.waysums, 0) != 0) AND a.id = @id
GROUP BY a.id,b.vipuser_id,c.mobtel,c.name,c.vipcode");
                        DbArray items = db.Query(sb.ToString(), new { id = para.GetString("id") });
                        foreach (DbObject item in items)
                        {
                            // The member's account row is read after the commit. SendSMS takes
                            // account_balance and account_way from it for the remaining-balance
                            // figure.
                            DbObject returnacc = da.GetVipItem(db, item.GetString("vipuser_id"));
                            DbObject temp_obj = new DbObject();
                            temp_obj.Add("mobtel", item.GetString("mobtel"));
                            temp_obj.Add("name", item.GetString("name"));
                            temp_obj.Add("vipcode", item.GetString("vipcode"));
                            temp_obj.Add("balance", item.GetDecimal("balance"));
                            temp_obj.Add("waysums", item.GetDecimal("waysums"));
                            SendSMS(db, temp_obj, returnacc); 
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
             
        }


        #region 发送短信
        /// <summary>
        /// Builds the values for one member's top-up message and passes them to SendSmsPublic.
        /// obj_sub holds this bill's amounts and obj_acc holds the account row.
        /// </summary>
        private void SendSMS(DbBase db, DbObject obj_sub, DbObject obj_acc)
        { 
            SendSmsHelper send = new SendSmsHelper(db);
            DateTime dt = DateTime.Now; 
            VipSendMSMHelp mSMHelp = new VipSendMSMHelp();
            DbArray array = mSMHelp.GetSmsParamType();
            // The template type is the d_type of the first entry in GetSmsParamType whose
            // d_type_name is 充值. That id selects the platform settings and its parameter list.
            string templateId = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(array.Where(x => x.GetString("d_type_name") == "充值").ToArray()))[0].GetString("d_type");
            DbObject obj_param = mSMHelp.GetSmsPlatParam(db, templateId);
            DbArray objs = mSMHelp.GetSmsPlatParamSub(db, obj_param.GetString("id"));
            DbObject paramsub = new DbObject();
            string mobtel = obj_sub.GetString("mobtel");
            // When system parameter P1012004 is true and the member has a non-blank sms_phone,
            // that number replaces the mobile from the summary query.
            if (Self.SystemParams.GetBoolean("P1012004"))
            {
                DbObject vip = db.QueryItem("SELECT sms_phone FROM dbo.vip_user WHERE id = @vipuser_id", new { vipuser_id = obj_acc.GetString("vipuser_id") });
                if (!string.IsNullOrWhiteSpace(vip.GetString("sms_phone")))
                {
                    mobtel = vip.GetString("sms_phone");
                }
            }
            string name = obj_sub.GetString("name");
            string vipcode = obj_sub.GetString("vipcode");
            // The last four digits, for example 13800001234 gives 1234. A number of four
            // characters or fewer is used whole.
            string lastcode = mobtel.Length > 4 ? mobtel.Substring(mobtel.Length - 4, 4) : mobtel;
            // sums is this bill's top-up plus bonus, for example 150 + 20 = 170. lastsums adds the
            // account's balance and bonus fields.
            decimal sums = obj_sub.GetDecimal("balance") + obj_sub.GetDecimal("waysums");
            decimal lastsums = obj_acc.GetDecimal("account_balance") + obj_acc.GetDecimal("account_way");
            // paramsub only gets the parameters the platform template lists, in the template's
            // order. The mobtel parameter receives the last four digits, not the full number.
            if (objs.Count > 0)
            {
                foreach (DbObject obj in objs)
                {
                    if (obj.GetString("param_name") == "name")
                        paramsub.Add("name", name);
                    if (obj.GetString("param_name") == "vipcode")
                        paramsub.Add("vipcode", vipcode);
                    if (obj.GetString("param_name") == "mobtel")
                        paramsub.Add("mobtel", lastcode);
                    if (obj.GetString("param_name") == "lastcode")
                        paramsub.Add("lastcode", lastcode);
                    if (obj.GetString("param_name") == "date")
                        paramsub.Add("date", dt);
                    if (obj.GetString("param_name") == "sums")
                        paramsub.Add("sums", sums);
                    if (obj.GetString("param_name") == "lastsums")
                        paramsub.Add("lastsums", lastsums);
                }
            } 
            // obj_plat holds every value whatever the template asks for, including the full mobile
            // number used for sending. SendSmsPublic reads from it to fill ${...} placeholders and
            // to address the message.
            DbObject obj_plat = new DbObject();
            obj_plat.Add("name", name);
            obj_plat.Add("vipcode", vipcode);
            obj_plat.Add("mobtel", mobtel);
            obj_plat.Add("code", lastcode);
            obj_plat.Add("lastcode", lastcode);
            obj_plat.Add("date", dt);
            obj_plat.Add("sums", sums);
            obj_plat.Add("lastsums", lastsums);
            obj_plat.Add("TemplateParam_Type", templateId);
            // Fallback text with $-style markers. SendSmsPublic sends it as is unless the platform
            // content can be filled completely.
            string Fmt_Message = "尊敬的$Vipname$Usex,您的储值卡$Vipcode于$Nowtime成功预存$Sums元,余额$LastSums元.";
             
            SendSmsPublic(db, Fmt_Message, obj_param, obj_plat, paramsub);
        }
        /// <summary>
        /// Picks the message text, sends it through the configured provider and logs the outcome
        /// through SendSmsHelper. paramstr, the JSON of obj_paramsub, is used both as the provider
        /// template parameters and as the stored TemplateParam.
        /// </summary>
        private void SendSmsPublic(DbFactory db, string Fmt_Message, DbObject obj_param, DbObject obj_plat, DbObject obj_paramsub)
        {
            //验证是否包含参数
            string paramstr = JsonHelper.ModelToJson(obj_paramsub);
            // The platform content replaces the fallback only if every ${...} placeholder in it is
            // one of the seven known names. One unknown name, or an empty ${}, stops the loop, and
            // the partly replaced content is discarded.
            string content = obj_param.GetString("content");
            if (!string.IsNullOrWhiteSpace(content))
            {
                bool isCheck = true;
                List<string> strlist = GetAllSubstring(content, "${", "}");
                foreach (string item in strlist)
                {
                    if (item == "name")
                        content = content.Replace("${name}", obj_plat.GetString("name"));
                    else if (item == "vipcode")
                        content = content.Replace("${vipcode}", obj_plat.GetString("vipcode"));
                    else if (item == "mobtel")
                        content = content.Replace("${mobtel}", obj_plat.GetString("mobtel"));
                    else if (item == "lastcode")
                        content = content.Replace("${lastcode}", obj_plat.GetString("lastcode"));
                    else if (item == "date")
                        content = content.Replace("${date}", obj_plat.GetDateTime("date").ToString("yyyy-MM-dd HH:mm:ss"));
                    else if (item == "sums")
                        content = content.Replace("${sums}", obj_plat.GetString("sums").ToString());
                    else if (item == "lastsums")
                        content = content.Replace("${lastsums}", obj_plat.GetString("lastsums").ToString());
                    else
                    {
                        isCheck = false;
                        break;
                    }
                }
                if (isCheck)
                {
                    // Blank content, or content with no placeholders at all, also leaves isCheck
                    // as set: blank skips this block, and plain text passes through unchanged.
                    Fmt_Message = content;
                }

            }

            //添加短信发送数据 
            SendSmsHelper help = new SendSmsHelper(db);
            help.Self = self;
            help.TelPhone = obj_plat.GetString("mobtel");
            help.Fmt_Message = Fmt_Message;
            help.SmsEntity.Vipcode = obj_plat.GetString("vipcode");
            help.SmsEntity.Sums = obj_plat.GetDecimal("sums");
            help.SmsEntity.LastSums = obj_plat.GetDecimal("lastsums");
            help.TemplateParam = paramstr;
            help.TemplateParam_Type = obj_plat.GetString("TemplateParam_Type");
            //发送短信
            string returnStr = "";
            // The SendSms configuration value selects the provider. For mandao the full text goes
            // out as the message. For aliyun and txyun only template parameters are sent, and
            // nothing is sent when the template lists no parameters. For any other value nothing
            // is sent and returnStr stays empty.
            string sendSms = ConfigHelper.GetValue("SendSms");
            if (sendSms == "mandao")
            {
                ManDaoSmsSend sms = new ManDaoSmsSend(self.Params);
                ManDaoEntity manDao = new ManDaoEntity();
                manDao.mobile = obj_plat.GetString("mobtel");
                manDao.content = Fmt_Message;
                CloudDataEntity dataEnitity = sms.SendSms(db, manDao);
                returnStr = dataEnitity.MessageInfo;
            }
            else if (sendSms == "aliyun")
            {
                if (obj_paramsub.Count > 0)
                {
                    SendSmsPlat sms = new SendSmsPlat();
                    returnStr = sms.GetSmsPlat(obj_plat.GetString("mobtel"), obj_param.GetString("accesskeyid"), obj_param.GetString("accesskeysecret"), obj_param.GetString("signname"), obj_param.GetString("templatecode"), paramstr);

                }
            }


            else if (sendSms == "txyun")
            {
                if (obj_paramsub.Count > 0)
                {
                    TencentSMSSend sms = new TencentSMSSend();
                    List<string> paramNames = new List<string>();
                    foreach (KeyValuePair<string, object> item in obj_paramsub)
                    {

                        // Values are added in the order of the template's parameter list. txyun
                        // receives them positionally, without names.
                        paramNames.Add(item.Value.ToString());
                    }
                    returnStr = sms.Send(obj_plat.GetString("mobtel"), paramNames, "", obj_param.GetString("templatecode")).GetString("msg");

                }
            }

            //发送成功，更新数据 
            if (returnStr == "OK")
            {
                // Only the exact return string "OK" is recorded as a confirmed send. Any other
                // message, or an empty one, is logged through Add with that text.
                help.Add_Sure(self.Params, obj_plat.GetDateTime("date"), returnStr);
            }
            else
            {
                help.Add(self.Params, obj_plat.GetDateTime("date"), returnStr);
            }
        }
        //获取所有子项
        public static List<string> GetAllSubstring(string content, string startStr, string endStr)
        {
            // Collects the text between each startStr and the next endStr after it. For example,
            // "Hi ${name}!" with "${" and "}" yields ["name"]. An opening marker with no closing
            // marker after it adds nothing.
            List<string> lstStr = new List<string>();
            int length = content.Length;                    //源长度
            int startLength = startStr.Length;              //开始匹配符的长度
            int endLength = endStr.Length;                  //结束匹配符的长度
            for (int i = 0; i < length; i++)
            {
                // Cheap first-character test. Only positions that start with startStr's first
                // character get the full substring comparison.
                string a = startStr.Substring(0, 1);
                if (content[i].ToString() == a)                     //判断开始字符是否匹配，如果没有匹配，直接跳至下一位
                {

                    // Int is the index of the last character of startStr. If it runs past the end
                    // of content, that position cannot hold startStr.
                    int Int = i + startLength - 1;                  //开始字符长度
                    if (Int >= length)                              //开始字符的长度溢出原始字符长度
                        continue;
                    a = content.Substring(i, startLength);
                    if (a.Equals(startStr))                         //判定字符是否与开始字符匹配
                    {
                        // The search starts at the last character of startStr, and break keeps
                        // only the first end match. In "Hi ${name}!" the start is at i=3, so Int
                        // is 4, and "}" is found at j=9.
                        for (int j = Int; j < length; j++)       //从开始字符后开始查询结束字符
                        {
                            string b = "";
                            for (int p = 0; p < endLength; p++)
                            {
                                b += content[j].ToString();
                            }
                            if (b == endStr && endStr != startStr)    //判断字符是否与结束字符匹配，排除开始字符与结束字符相同情况
                            {
                                // With Int=4 and j=9, Long is 5, and Substring(5, 4) returns
                                // "name". In "${}" Long is 1, which gives an empty string.
                                int Long = j - Int;          //截取字符长度
                                string c = content.Substring(Int + 1, Long - 1); //截取固定长度字符串
                                lstStr.Add(c);
                                break;
                            }
                        }
                    }
                }
            }
            return lstStr;
        }
    }
    #endregion
}

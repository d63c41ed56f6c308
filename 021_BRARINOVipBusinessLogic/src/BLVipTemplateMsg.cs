/*
 * Sends member notifications through the WeChat template message API and stores the per-type
 * template settings used to build them. Send chooses one of three paths from its request: a points
 * change record (jfchange_id), a balance change record (czchange_id), or direct offsets for one
 * member. For each member it resolves a public-account code and member openid with GetVipOpenid,
 * gets an access token with GetAccessToken, builds a JSON body with GetJFData, GetBalanceData or
 * GetTicketData, and posts it with DoSend. Openid lookups read local tables first and fall back to
 * the F100NextSDK service, writing its answers back to those tables.
 */
namespace BRARINO.Vip.BusinessLogic
{
    using System;
    using System.Text;
    using System.Data;
    using Cloud.Public;
    using Cloud.Public.Entity;
    using BRARINO.Vip.DataAccess;
    using Cloud.Public.DataAccess;
    using System.Net;
    using System.Security.Cryptography;

    /// <summary>
    /// vip接口 公众号模板消息
    /// </summary>
    [ApiAttr("公众号模板消息")]
    public class BLVipTemplateMsg : BaseBusiness
    {
        /// <summary>
        /// Returns the stored template settings serialized by JsonHelper into a JSON string, so
        /// callers get Data as text rather than as an object.
        /// </summary>
        [ApiAttr("business.template.msg.query", "获取会员公众号模板消息设置")]
        public CloudDataEntity QueryMsgSettings()
        {
            CloudDataEntity result = new CloudDataEntity();

            DAVipTemplateMsg da = new DAVipTemplateMsg();
            // The using block disposes the database handle once the query finishes, even if the
            // data layer throws.
            using (DbBase db = self.GetDbBase())
            {
                result.Data = JsonHelper.ModelToJson(da.QueryMsgSettings(db));

            }

            return result;
        }

        [ApiAttr("business.template.msg.save", "保存")]
        public CloudDataEntity Save()
        {
            CloudDataEntity result = new CloudDataEntity();

            DAVipTemplateMsg da = new DAVipTemplateMsg();
            using (DbBase db = self.GetDbBase())
            {
                // Passes the current user name and the whole request parameter set to the data
                // layer, which decides which fields it reads; nothing is copied into the result.
                da.Save(db, self.UserName, self.Params);
            }
            //all ok
            return result;
        }

        [ApiAttr("business.template.msg.send", "发送消息")]
        public CloudDataEntity Send()
        {
            CloudDataEntity result = new CloudDataEntity();
            // Every failure below, from a missing system parameter to a non-OK HTTP reply, is
            // caught once at the end, so one bad member stops all the sends that come after it.
            try
            {
                DAVipTemplateMsg da = new DAVipTemplateMsg();
                string jfchange_id = self.Get("jfchange_id").Value;
                string czchange_id = self.Get("czchange_id").Value;
                string depot_id = self.Get("depot_id").Value;
                // These offsets and totals are read for every call but are used only by the final
                // branch; the change-record branches take their numbers from the detail rows
                // instead.
                decimal vipcentum_offset = self.Get("vipcentum_offset").ToDecimal();
                decimal vipcentum = self.Get("vipcentum").ToDecimal();
                decimal vipbalance_offset = self.Get("vipbalance_offset").ToDecimal();
                decimal vipbalance = self.Get("vipbalance").ToDecimal();
                int ticket_nums = self.Get("ticket_nums").ToInt32();
                // Each branch overwrites this token; it is kept only to pass to DoSend.
                string accesstoken = "";

                using (DbBase db = self.GetDbBase())
                {
                    // A points change id takes precedence: if it is set, czchange_id and the
                    // direct offsets are ignored even when they are also present.
                    if (!string.IsNullOrEmpty(jfchange_id))
                    {
                        // The template setting for code 2001 is read once for the whole batch; if
                        // it is missing or has no tm_id, the method returns before Success is
                        // assigned at the end.
                        DbObject setting = da.QueryMsgSettingsByCode(db, "2001");
                        if (setting.IsEmpty() || string.IsNullOrEmpty(setting.GetString("tm_id")))
                            return result;

                        // Every detail row resolves its own openid and access token, so a record
                        // with n rows makes n token requests even when all rows share one public
                        // account.
                        DbArray detaillist = da.QueryJFchangesub(db, jfchange_id);
                        foreach (DbObject info in detaillist)
                        {
                            // The values stay strings here; GetJFData parses them with
                            // Convert.ToDecimal, so a non-numeric value throws and ends the whole
                            // batch.
                            string m_jfcurrent_er = info.GetString("vipcentum_offset");
                            string m_jftotalpoint = info.GetString("vipcentum");

                            DbObject user = GetVipOpenid(info.GetString("vipuser_id"), info.GetString("depot_id"));
                            accesstoken = GetAccessToken(user.GetString("wxcode"));

                            // DoSend throws on a non-OK reply, which leaves the remaining rows of
                            // this record unsent.
                            DoSend(accesstoken, GetJFData(setting, user.GetString("vip_openid"), m_jfcurrent_er, m_jftotalpoint));
                        }
                    }
                    else if (!string.IsNullOrEmpty(czchange_id))
                    {
                        // Same rule as the points branch, using template code 2003 and balance
                        // change rows.
                        DbObject setting = da.QueryMsgSettingsByCode(db, "2003");
                        if (setting.IsEmpty() || string.IsNullOrEmpty(setting.GetString("tm_id")))
                            return result;

                        DbArray detaillist = da.QueryBalancechangesub(db, czchange_id);
                        foreach (DbObject info in detaillist)
                        {
                            string m_balance_er = info.GetString("vipbalance_offset");
                            // The total shown is balance plus waysums, for example 100 + 20.5
                            // giving "120.5", which GetBalanceData later formats as "120.50".
                            string m_totalbalance = (info.GetDecimal("balance") + info.GetDecimal("waysums")).ToString();

                            DbObject user = GetVipOpenid(info.GetString("vipuser_id"), info.GetString("depot_id"));
                            accesstoken = GetAccessToken(user.GetString("wxcode"));

                            DoSend(accesstoken, GetBalanceData(setting, user.GetString("vip_openid"), m_balance_er, m_totalbalance));
                        }
                    }
                    else
                    {
                        // The member id comes from the ids parameter; an empty depot_id makes
                        // GetVipOpenid look up the member's own depot.
                        DbObject user = GetVipOpenid(self.Get("ids").Value, depot_id);
                        // One token is fetched here and reused for up to three messages to the
                        // same member.
                        accesstoken = GetAccessToken(user.GetString("wxcode"));

                        // A zero offset means no points message; totals are sent only when their
                        // offset is nonzero.
                        if (vipcentum_offset != 0)
                        {
                            DbObject setting = da.QueryMsgSettingsByCode(db, "2001");
                            // A missing points setting skips only the points message.
                            if (!setting.IsEmpty() && !string.IsNullOrEmpty(setting.GetString("tm_id")))
                                DoSend(accesstoken, GetJFData(setting, user.GetString("vip_openid"), vipcentum_offset.ToString(), vipcentum.ToString()));

                        }
                        if (vipbalance_offset != 0)
                        {
                            DbObject setting = da.QueryMsgSettingsByCode(db, "2003");
                            if (!setting.IsEmpty() && !string.IsNullOrEmpty(setting.GetString("tm_id")))
                                DoSend(accesstoken, GetBalanceData(setting, user.GetString("vip_openid"), vipbalance_offset.ToString(), vipbalance.ToString()));
                        }
                        // Unlike the two blocks above, a missing ticket setting returns at once,
                        // skipping the Success assignment, instead of just skipping this message.
                        if (ticket_nums != 0)
                        {
                            DbObject setting = da.QueryMsgSettingsByCode(db, "2002");
                            if (setting.IsEmpty() || string.IsNullOrEmpty(setting.GetString("tm_id")))
                                return result;

                            // ticket_nums goes in as a plain integer string with no decimal
                            // formatting.
                            DoSend(accesstoken, GetTicketData(setting, user.GetString("vip_openid"), ticket_nums.ToString()));
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the exception text reaches the caller; the messages already posted before
                // the failure are not undone.
                result.MessageInfo = ex.Message;
            }

            // Success is set to true whether or not an exception was caught, so callers have to
            // look at MessageInfo to tell a failure apart.
            result.Success = true;
            return result;
        }


        /// <summary>
        /// Builds the template message body for a points change: touser, template_id taken from
        /// tm_id, a fixed url, and a data object with seven fields, each taken from a setting
        /// column with its placeholders filled in.
        /// </summary>
        private string GetJFData(DbObject setting, string touser, string offset, string vipcentum)
        {
            // Rounds half away from zero to two places before formatting, so "12.345" becomes
            // "12.35", "-3" becomes "-3.00" and "0.005" becomes "0.01".
            offset = Math.Round(Convert.ToDecimal(offset), 2, MidpointRounding.AwayFromZero).ToString("#0.00");
            vipcentum = Math.Round(Convert.ToDecimal(vipcentum), 2, MidpointRounding.AwayFromZero).ToString("#0.00");

            DbObject post = new DbObject();
            post.Set("touser", touser);
            post.Set("template_id", setting.GetString("tm_id"));
            // Every message links to the same fixed address, whatever the template setting holds.
            post.Set("url", "http://weixin.qq.com/download");
            DbObject first = new DbObject();
            // The setting columns first_data, keyword1_data to keyword5_data and remark_data are
            // the text templates; each field is sent with the same colour value.
            first.Set("value", ReplaceJFStr(setting.GetString("first_data"), offset, vipcentum));
            first.Set("color", "#173177");
            DbObject keyword1 = new DbObject();
            keyword1.Set("value", ReplaceJFStr(setting.GetString("keyword1_data"), offset, vipcentum));
            keyword1.Set("color", "#173177");
            DbObject keyword2 = new DbObject();
            keyword2.Set("value", ReplaceJFStr(setting.GetString("keyword2_data"), offset, vipcentum));
            keyword2.Set("color", "#173177");
            DbObject keyword3 = new DbObject();
            keyword3.Set("value", ReplaceJFStr(setting.GetString("keyword3_data"), offset, vipcentum));
            keyword3.Set("color", "#173177");
            DbObject keyword4 = new DbObject();
            keyword4.Set("value", ReplaceJFStr(setting.GetString("keyword4_data"), offset, vipcentum));
            keyword4.Set("color", "#173177");
            DbObject keyword5 = new DbObject();
            keyword5.Set("value", ReplaceJFStr(setting.GetString("keyword5_data"), offset, vipcentum));
            keyword5.Set("color", "#173177");
            DbObject remark = new DbObject();
            remark.Set("value", ReplaceJFStr(setting.GetString("remark_data"), offset, vipcentum));
            remark.Set("color", "#173177");
            DbObject data = new DbObject();
            data.Set("first", first);
            data.Set("keyword1", keyword1);
            data.Set("keyword2", keyword2);
            data.Set("keyword3", keyword3);
            data.Set("keyword4", keyword4);
            data.Set("keyword5", keyword5);
            data.Set("remark", remark);

            post.Set("data", data);

            // Removes every "\r\n" from the serialized JSON before it becomes the POST body.
            return JsonHelper.ModelToJson(post).Replace("\r\n", "");
        }

        /// <summary>
        /// Same structure as GetJFData, but the placeholders are filled by ReplaceBalanceStr with
        /// the balance change and total.
        /// </summary>
        private string GetBalanceData(DbObject setting, string touser, string offset, string vipbalance)
        {
            // Same rounding as for points: a total of "120.5" becomes "120.50".
            offset = Math.Round(Convert.ToDecimal(offset), 2, MidpointRounding.AwayFromZero).ToString("#0.00");
            vipbalance = Math.Round(Convert.ToDecimal(vipbalance), 2, MidpointRounding.AwayFromZero).ToString("#0.00");

            DbObject post = new DbObject();
            post.Set("touser", touser);
            post.Set("template_id", setting.GetString("tm_id"));
            post.Set("url", "http://weixin.qq.com/download");
            DbObject first = new DbObject();
            first.Set("value", ReplaceBalanceStr(setting.GetString("first_data"), offset, vipbalance));
            first.Set("color", "#173177");
            DbObject keyword1 = new DbObject();
            keyword1.Set("value", ReplaceBalanceStr(setting.GetString("keyword1_data"), offset, vipbalance));
            keyword1.Set("color", "#173177");
            DbObject keyword2 = new DbObject();
            keyword2.Set("value", ReplaceBalanceStr(setting.GetString("keyword2_data"), offset, vipbalance));
            keyword2.Set("color", "#173177");
            DbObject keyword3 = new DbObject();
            keyword3.Set("value", ReplaceBalanceStr(setting.GetString("keyword3_data"), offset, vipbalance));
            keyword3.Set("color", "#173177");
            DbObject keyword4 = new DbObject();
            keyword4.Set("value", ReplaceBalanceStr(setting.GetString("keyword4_data"), offset, vipbalance));
            keyword4.Set("color", "#173177");
            DbObject keyword5 = new DbObject();
            keyword5.Set("value", ReplaceBalanceStr(setting.GetString("keyword5_data"), offset, vipbalance));
            keyword5.Set("color", "#173177");
            DbObject remark = new DbObject();
            remark.Set("value", ReplaceBalanceStr(setting.GetString("remark_data"), offset, vipbalance));
            remark.Set("color", "#173177");
            DbObject data = new DbObject();
            data.Set("first", first);
            data.Set("keyword1", keyword1);
            data.Set("keyword2", keyword2);
            data.Set("keyword3", keyword3);
            data.Set("keyword4", keyword4);
            data.Set("keyword5", keyword5);
            data.Set("remark", remark);

            post.Set("data", data);

            return JsonHelper.ModelToJson(post).Replace("\r\n", "");
        }

        /// <summary>
        /// Same structure again, with ReplaceTicketStr filling only the ticket count and time; no
        /// rounding, because the count is already an integer string.
        /// </summary>
        private string GetTicketData(DbObject setting, string touser, string ticket_nums)
        {
            DbObject post = new DbObject();
            post.Set("touser", touser);
            post.Set("template_id", setting.GetString("tm_id"));
            post.Set("url", "http://weixin.qq.com/download");
            DbObject first = new DbObject();
            first.Set("value", ReplaceTicketStr(setting.GetString("first_data"), ticket_nums));
            first.Set("color", "#173177");
            DbObject keyword1 = new DbObject();
            keyword1.Set("value", ReplaceTicketStr(setting.GetString("keyword1_data"), ticket_nums));
            keyword1.Set("color", "#173177");
            DbObject keyword2 = new DbObject();
            keyword2.Set("value", ReplaceTicketStr(setting.GetString("keyword2_data"), ticket_nums));
            keyword2.Set("color", "#173177");
            DbObject keyword3 = new DbObject();
            keyword3.Set("value", ReplaceTicketStr(setting.GetString("keyword3_data"), ticket_nums));
            keyword3.Set("color", "#173177");
            DbObject keyword4 = new DbObject();
            keyword4.Set("value", ReplaceTicketStr(setting.GetString("keyword4_data"), ticket_nums));
            keyword4.Set("color", "#173177");
            DbObject keyword5 = new DbObject();
            keyword5.Set("value", ReplaceTicketStr(setting.GetString("keyword5_data"), ticket_nums));
            keyword5.Set("color", "#173177");
            DbObject remark = new DbObject();
            remark.Set("value", ReplaceTicketStr(setting.GetString("remark_data"), ticket_nums));
            remark.Set("color", "#173177");
            DbObject data = new DbObject();
            data.Set("first", first);
            data.Set("keyword1", keyword1);
            data.Set("keyword2", keyword2);
            data.Set("keyword3", keyword3);
            data.Set("keyword4", keyword4);
            data.Set("keyword5", keyword5);
            data.Set("remark", remark);

            post.Set("data", data);

            return JsonHelper.ModelToJson(post).Replace("\r\n", "");
        }


        /// <summary>
        /// Fills a template text: ##cc becomes the change, ##cy the total and ##tm the current
        /// time; for example "Got ##cc, now ##cy" with "5.00" and "120.00" gives "Got 5.00, now
        /// 120.00". An empty or null template gives an empty field rather than null.
        /// </summary>
        private string ReplaceJFStr(string baseStr, string vipcentum_offset, string vipcentum)
        {
            if (string.IsNullOrEmpty(baseStr))
                return "";

            return baseStr.Replace("##cc", vipcentum_offset)
                .Replace("##cy", vipcentum)
                .Replace("##tm", self.GetDate.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        /// <summary>
        /// Balance version of the same substitution: ##bc takes the change, ##by the total and ##tm
        /// the time as yyyy-MM-dd HH:mm:ss.
        /// </summary>
        private string ReplaceBalanceStr(string baseStr, string vipbalance_offset, string vipbalance)
        {
            if (string.IsNullOrEmpty(baseStr))
                return "";

            return baseStr.Replace("##bc", vipbalance_offset)
                .Replace("##by", vipbalance)
                .Replace("##tm", self.GetDate.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        /// <summary>
        /// Ticket version: only ##tn, the number of tickets, and ##tm are replaced; other tokens
        /// stay as written.
        /// </summary>
        private string ReplaceTicketStr(string baseStr, string ticket_nums)
        {
            if (string.IsNullOrEmpty(baseStr))
                return "";

            return baseStr.Replace("##tn", ticket_nums)
                .Replace("##tm", self.GetDate.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        
        /// <summary>
        /// Posts one JSON body to the WeChat template send endpoint, with the access token in the
        /// query string and the body encoded as UTF-8.
        /// </summary>
        private void DoSend(string accesstoken, string postdata)
        {
            DotNet.Utilities.HttpHelper http = new DotNet.Utilities.HttpHelper();
            DotNet.Utilities.HttpItem httpItem = new DotNet.Utilities.HttpItem()
            {
                URL = "https://api.weixin.qq.com/cgi-bin/message/template/send?access_token=" + accesstoken,
                Method = "post",
                Postdata = postdata,
                ContentType = "application/json",
                Timeout = 10000000,
                ReadWriteTimeout = 10000000,
                PostEncoding = Encoding.UTF8
            };
            // GetHtml returns the status code and reply text instead of throwing on an HTTP error,
            // which is why the status is checked below.
            DotNet.Utilities.HttpResult httpResult = http.GetHtml(httpItem);
            // The request and reply are logged before the status check, so failed sends are
            // recorded too.
            LogHelper2.AddSysLog("send_temlpate_msg", postdata, httpResult.Html, 1);
            // 判断是否超时
            if (httpResult.StatusCode == HttpStatusCode.OK)
            {
            }
            else
            {
                // Only the HTTP status decides success here; the reply text is used as the
                // exception message, which Send reports through MessageInfo.
                throw new ResultException(httpResult.Html);
            }
        }

        /// <summary>
        /// Asks the F100NextSDK service at the address in system parameter P1001026 for the access
        /// token of the given public-account code and returns the accesstoken field of the first
        /// item in the reply.
        /// </summary>
        private string GetAccessToken(string wxcode) {
            //调用F100NEXT接口公众号SDK获取accesstoken
            string NextUrl = string.IsNullOrEmpty(self.SystemParams.GetString("P1001026")) ? "" : self.SystemParams.GetString("P1001026");
            // Without that address no request can be made, so the call stops with a message naming
            // the parameter.
            if (string.IsNullOrEmpty(NextUrl))
            {
                throw new ResultException("请检查【系统参数】【P1001026 F100调用Next接口地址】是否设置！");
            }
            F100NextSDK.NextModel nextSDK = new F100NextSDK.NextModel(NextUrl, "");
            F100NextSDK.NextAccessTokenRequest nextOpenIdRequest = new F100NextSDK.NextAccessTokenRequest();
            // The request data is a single key=value string, not JSON.
            nextOpenIdRequest.data = "wxcode=" + wxcode;

            F100NextSDK.NextAccessTokenResponse nextOpenIdResponse = nextSDK.GetAccessTokenFromNext(nextOpenIdRequest);
            if (nextOpenIdResponse.Success)
            {
                // A null or blank data payload is treated as an empty array, so it falls through
                // to the same not-found error as an empty list.
                DbArray logarr = nextOpenIdResponse.data == null || string.IsNullOrWhiteSpace(nextOpenIdResponse.data.ToString()) 
                ? new DbArray() 
                : JsonHelper.JsonToDbArray(nextOpenIdResponse.data.ToString());

                if (logarr.Count > 0)
                {
                    // Only the first item is read; any later items in the reply are ignored.
                    string v_accesstoken = logarr[0].GetString("accesstoken");
                    

                    // The token itself is masked as "******" in the log; only the request string
                    // is written in full.
                    LogHelper2.AddSysLog("get_accesstoken_fromnext", nextOpenIdRequest.data, "******", 1);

                    return v_accesstoken;

                }
                else{

                    LogHelper2.AddSysLog("get_accesstoken_fromnext", nextOpenIdRequest.data, "未获取到公众号accesstoken！", 0);

                    throw new ResultException("未获取到公众号accesstoken！");
                }
            }
            else
            {
                // A failed call and an empty reply write the same log entry and throw the same
                // message, so the log alone does not tell them apart.
                LogHelper2.AddSysLog("get_accesstoken_fromnext", nextOpenIdRequest.data, "未获取到公众号accesstoken！", 0);

                throw new ResultException("未获取到公众号accesstoken！");
            }
        }

        /// <summary>
        /// Returns an object with wxcode, the public-account code used for the token, and
        /// vip_openid, the member's openid for that account. It uses the depot's cached account
        /// record when one exists; otherwise it fetches and caches it through F100NextSDK first.
        /// </summary>
        private DbObject GetVipOpenid(string vipuser_id, string depot_id)
        {
            DAVipTemplateMsg da = new DAVipTemplateMsg();

            string wxcode = string.Empty;
            string vip_openid = string.Empty;

            using (DbBase db = self.GetDbBase())
            {

                // With no depot given, the member's own depot from the member record is used.
                if(string.IsNullOrEmpty(depot_id))
                {
                    DbObject userItem = da.GetVipUserItem(db, vipuser_id);
                    depot_id = userItem.GetString("depot_id");
                }

                // A local account record for the depot gives both the code and the account openid
                // that the member's openid is matched against.
                DbObject openid = da.GetDepotwxpublic(db, depot_id);
                if (!openid.IsEmpty())
                {
                    //有公众号openid10分组id
                    string fidid = openid.GetString("openid");

                    wxcode = openid.GetString("wxcode");

                    // The member's cached openid for this account is used when present; only a
                    // miss goes to the remote service.
                    DbObject vip_openid_item = da.GetVipwxpublic(db,vipuser_id,fidid);

                    if(!vip_openid_item.IsEmpty())
                    {
                        vip_openid = vip_openid_item.GetString("vip_openid");
                    }
                    else
                    {
                        //no local openid, get from F100
                        vip_openid = GetVipOpenidFromNext(db,fidid, vipuser_id);
                    }
                }
                else
                {
                    //获取openidinfo
                    string openid_tmp = string.Empty;

                    //调用F100NEXT接口公众号SDK获取openid
                    string NextUrl = string.IsNullOrEmpty(self.SystemParams.GetString("P1001026")) ? "" : self.SystemParams.GetString("P1001026");
                    // The remote path needs the P1001026 address; if it is empty the method throws
                    // before any database write.
                    if (string.IsNullOrEmpty(NextUrl))
                    {
                        throw new ResultException("请检查【系统参数】【P1001026 F100调用Next接口地址】是否设置！");
                    }

                    // The depot's depotid column, not depot_id itself, is what the remote service
                    // receives as deptno.
                    DbObject depotItem = da.GetDepotItem(db, depot_id);
                    F100NextSDK.NextModel nextSDK = new F100NextSDK.NextModel(NextUrl, "");
                    F100NextSDK.NextDepotRequest nextDepotRequest = new F100NextSDK.NextDepotRequest();
                    nextDepotRequest.data = "deptno=" + depotItem.GetString("depotid");

                    F100NextSDK.NextDepotResponse nextDepotResponse = nextSDK.GetDepotFromNext(nextDepotRequest);
                    DbObject openidinfo = new DbObject();
                    if (nextDepotResponse.Success)
                    {
                        DbObject d = nextDepotResponse.data == null || string.IsNullOrWhiteSpace(nextDepotResponse.data.ToString())
                        ? new DbObject()
                        : JsonHelper.JsonToDbObject(nextDepotResponse.data.ToString());

                        // The openidinfo object in the reply describes the depot's account; if the
                        // reply data is blank, d is empty and so are all the values stored below.
                        openidinfo = d.GetObject("openidinfo");

                        // Deleting first and then adding keeps at most one cached account record
                        // per depot from this path.
                        da.DelDepotwxpublic(db, depot_id);
                        
                        // Each new row gets a fresh id from self.NewId and the current time as
                        // create_time.
                        var wxpublicinfo = new
                        {
                            system_code = self.NewId,
                            depot_id = depot_id,
                            openidid = openidinfo.GetString("openidid"),
                            code = openidinfo.GetString("code"),
                            name = openidinfo.GetString("name"),
                            openid = openidinfo.GetString("openid"),
                            wxcode = openidinfo.GetString("wxcode"),
                            create_time = self.GetDate
                        };

                        LogHelper2.AddSysLog("get_openidinfo_fromnext", nextDepotRequest.data, JsonHelper.ModelToJson(openidinfo), 1);

                        da.AddDepotwxpublic(db, wxpublicinfo);

                        // The account openid and code come from the record just stored, not from a
                        // second read of the table.
                        openid_tmp = wxpublicinfo.openid;
                        wxcode = wxpublicinfo.wxcode;
                    }
                    else
                    {
                        LogHelper2.AddSysLog("get_openidinfo_fromnext", nextDepotRequest.data, "未获取到openidinfo！", 0);
                        
                        throw new ResultException("未获取到openidinfo！");
                    }

                    // On this path the member's openid always comes from the remote service, even
                    // if a local row for the member exists.
                    vip_openid = GetVipOpenidFromNext(db,openid_tmp, vipuser_id);
                }

            }

            // Either value can be an empty string, for example when no remote entry matches the
            // account; callers pass them on unchecked.
            DbObject result = new DbObject();
            result.Set("wxcode", wxcode);
            result.Set("vip_openid", vip_openid);

            return result;
        }

        /// <summary>
        /// Looks up the member's accounts remotely by mobile number, replaces all of the member's
        /// cached rows with the reply, and returns the vip_openid of the entry whose account openid
        /// equals the given openid.
        /// </summary>
        private string GetVipOpenidFromNext(DbFactory db,string openid, string vipuser_id){
            DAVipTemplateMsg da = new DAVipTemplateMsg();

            // The mobile number on the member record is the only key sent to the remote service.
            DbObject userItem = da.GetVipUserItem(db, vipuser_id);
            string vip_openid = string.Empty;

            //调用F100NEXT接口公众号SDK获取openid
            string NextUrl = string.IsNullOrEmpty(self.SystemParams.GetString("P1001026")) ? "" : self.SystemParams.GetString("P1001026");
            // Same P1001026 check as in the other remote calls; it throws before any request is
            // made.
            if (string.IsNullOrEmpty(NextUrl))
            {
                throw new ResultException("请检查【系统参数】【P1001026 F100调用Next接口地址】是否设置！");
            }

            //发送HTTP
            F100NextSDK.next_en_vipinfo next_en_vipinfo = new F100NextSDK.next_en_vipinfo()
            {
                mobile =  userItem.GetString("mobile")
            };

            F100NextSDK.NextModel nextSDK = new F100NextSDK.NextModel(NextUrl, "");
            F100NextSDK.NextVipInfoRequest nextVipInfoRequest = new F100NextSDK.NextVipInfoRequest();
            // Unlike the token and depot requests, this request data is a JSON object holding the
            // mobile number.
            nextVipInfoRequest.data = JsonHelper.ModelToJson(next_en_vipinfo);

            F100NextSDK.NextVipInfoResponse nextVipInfoResponse = nextSDK.GetVipInfoFromNext(nextVipInfoRequest);
            if (nextVipInfoResponse.Success)
            {
                DbObject vipInfo = nextVipInfoResponse.data == null || string.IsNullOrWhiteSpace(nextVipInfoResponse.data.ToString())
                ? new DbObject()
                : JsonHelper.JsonToDbObject(nextVipInfoResponse.data.ToString());

                // The list holds one entry per public account the member is linked to.
                DbArray vipopenidlist = vipInfo.GetArray("vipopenidlist");

                // Every cached row for the member is deleted before the reply's rows are inserted,
                // so an empty list leaves the member with no cached openids.
                da.DelVipwxpublic(db,vipuser_id);

                foreach (DbObject vs in vipopenidlist)
                {
                    var vipwxpublicinfo = new
                    {
                        system_code = self.NewId,
                        vipuser_id = vipuser_id,
                        openidid = vs.GetString("openidid"),
                        code = vs.GetString("code"),
                        name = vs.GetString("name"),
                        openid = vs.GetString("openid"),
                        wxcode = vs.GetString("wxcode"),
                        vip_openid = vs.GetString("vip_openid"),
                        vip_unionid = vs.GetString("vip_unionid"),
                        create_time = self.GetDate
                    };

                    // Every entry is stored, not only the matching one, so later calls for other
                    // depots can find their openid locally.
                    da.AddVipwxpublic(db,vipwxpublicinfo);

                    // The matching entry's openid is kept; if several entries match, the last one
                    // wins, and if none match, the result stays an empty string.
                    if(vipwxpublicinfo.openid == openid){
                        vip_openid = vipwxpublicinfo.vip_openid;
                    }
                }

                // The whole list is logged after the rows are written.
                LogHelper2.AddSysLog("get_vipopenidlist_fromnext", nextVipInfoRequest.data, JsonHelper.ModelToJson(vipopenidlist), 1);


            }else{
                LogHelper2.AddSysLog("get_vipopenidlist_fromnext", nextVipInfoRequest.data, "未获取到vipopenidlist！", 0);

                throw new ResultException("未获取到vipopenidlist！");
            }

            // An empty string here flows back through GetVipOpenid and Send as the touser of the
            // message.
            return vip_openid;
        }
    }
}

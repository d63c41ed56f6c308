using System;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using System.Drawing.Imaging;
using Cloud.WeiXin.Entity.Business;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using Cloud.WeiXin.Entity;
using Cloud.ALiYun.Entity;
using DotNet.Utilities;
using Cloud.ALiYun.Entity.ManDao;
using Cloud.ALiYun.Entity.Tencentyu;
using Cloud.NetPay.Entity;
using System.Web.Script.Serialization;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// BLOpenId
    /// </summary>
    [ApiAttr("微信OpenId管理")]
    public class BLOpenId : BaseBusiness
    {
        /// <summary>
        /// 获取Openid
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.openid.get", "获取Openid")]
        public CloudDataEntity GeOpenidInfo() 
        {
            CloudDataEntity result = new CloudDataEntity();

            string code = self.Get("code").Value;
            string app_type = self.Get("app_type").Value;
            string wxwork = self.Get("wxwork").Value;
            string wx_appid = null;
            string wx_Secret = null;

            if (wxwork == "wxwork")
            {
                wx_appid = ConfigHelper.GetValue("qy_corpid");
                wx_Secret = ConfigHelper.GetValue("qy_corpsecret");

                if (wx_appid == "" || wx_appid == null) throw new ResultException("未获取到企业微信corpid！");
                if (wx_Secret == "" || wx_Secret == null) throw new ResultException("未获取到企业微信corpsecret！");

                string access_token = null;

                using (RedisHelper redisHelper = new RedisHelper())
                {
                    AesHelp aes = new AesHelp();

                    string id = aes.Eecode(wx_appid);

                    WebClient MyWebClient = new WebClient();
                    MyWebClient.Encoding = Encoding.UTF8; //获取或设置用于对向服务器传输数据进行编码的编码

                    access_token = redisHelper.GetString(id);
                    if (string.IsNullOrWhiteSpace(access_token))
                    {
                        string url = string.Format("https://qyapi.weixin.qq.com/cgi-bin/gettoken?corpid={0}&corpsecret={1}", wx_appid, wx_Secret);

                        string result_ = MyWebClient.DownloadString(url);

                        DbObject jsonObj_ = JsonHelper.JsonToDbObject(result_);

                        access_token = jsonObj_.GetString("access_token");

                        redisHelper.Set(id, access_token, 7000);
                    }
                }

                if (string.IsNullOrWhiteSpace(access_token))
                {
                    self.ShowRaiseMessage("未获取到access_token,无法登陆小程序！");
                }
                else 
                {
                    WebClient MyWebClientWork = new WebClient();
                    MyWebClientWork.Encoding = Encoding.UTF8; //获取或设置用于对向服务器传输数据进行编码的编码

                    string urlWork = string.Format("https://qyapi.weixin.qq.com/cgi-bin/miniprogram/jscode2session?access_token={0}&js_code={1}&grant_type=authorization_code", access_token, code);

                    string resultWork = MyWebClientWork.DownloadString(urlWork);

                    JavaScriptSerializer jsonObjWork = new JavaScriptSerializer();

                    Dictionary<string, string> jsonDic = jsonObjWork.Deserialize<Dictionary<string, string>>(resultWork);

                    if (jsonDic.ContainsKey("userid"))
                    {
                        result.Data = jsonDic["userid"].ToString();
                    }
                    else
                    {
                        throw new Exception("获取微信唯一标识失败！");
                    }
                }
            }
            else 
            {
                if (app_type == "1")
                {
                    wx_appid = ConfigHelper.GetValue("cashier_appid");
                    wx_Secret = ConfigHelper.GetValue("cashier_appsecret");

                    if (wx_appid == "" || wx_appid == null) throw new ResultException("未获取到小程序weincode_appid！");
                    if (wx_Secret == "" || wx_Secret == null) throw new ResultException("未获取到小程序appsecret！");
                }
                else if (app_type == "2")
                {
                    wx_appid = ConfigHelper.GetValue("weincode_appid");
                    wx_Secret = ConfigHelper.GetValue("appsecret_appid");

                    if (wx_appid == "" || wx_appid == null) throw new ResultException("未获取到会员小程序weincode_appid！");
                    if (wx_Secret == "" || wx_Secret == null) throw new ResultException("未获取到会员小程序appsecret！");
                }
                else if (app_type == "3")
                {
                    wx_appid = ConfigHelper.GetValue("ipad_appid");
                    wx_Secret = ConfigHelper.GetValue("ipad_appsecret");

                    if (wx_appid == "" || wx_appid == null) throw new ResultException("未获取到批发开单小程序ipad_appid！");
                    if (wx_Secret == "" || wx_Secret == null) throw new ResultException("未获取到批发开单小程序ipad_appsecret！");
                }
                else if (app_type == "4")
                {
                    wx_appid = ConfigHelper.GetValue("f100_appid");
                    wx_Secret = ConfigHelper.GetValue("f100_appsecret");

                    if (wx_appid == "" || wx_appid == null) throw new ResultException("未获取到批发开单小程序ipad_appid！");
                    if (wx_Secret == "" || wx_Secret == null) throw new ResultException("未获取到批发开单小程序ipad_appsecret！");
                }
                else if (app_type == "5")
                {
                    wx_appid = ConfigHelper.GetValue("bi_appid");
                    wx_Secret = ConfigHelper.GetValue("bi_appsecret");

                    if (wx_appid == "" || wx_appid == null) throw new ResultException("未获取到批发开单小程序ipad_appid！");
                    if (wx_Secret == "" || wx_Secret == null) throw new ResultException("未获取到批发开单小程序ipad_appsecret！");

                }
                else
                {
                    throw new ResultException("程序授权类型错误！");
                }

                WebClient MyWebClient = new WebClient();
                MyWebClient.Encoding = Encoding.UTF8; //获取或设置用于对向服务器传输数据进行编码的编码

                string url = string.Format("https://api.weixin.qq.com/sns/jscode2session?appid={0}&secret={1}&js_code={2}&grant_type=authorization_code",
                        wx_appid, wx_Secret, code);

                string result_ = MyWebClient.DownloadString(url);

                JavaScriptSerializer jsonObj_ = new JavaScriptSerializer();

                Dictionary<string, string> jsonDic = jsonObj_.Deserialize<Dictionary<string, string>>(result_);

                if (jsonDic.ContainsKey("openid"))
                {
                    result.Data = jsonDic["openid"].ToString();
                }
                else 
                {
                    throw new Exception("获取微信唯一标识失败！");
                }               
            }

            return result;
        }

        /// <summary>
        /// 解密获取微信手机号
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.phone.get", "获取微信手机号")]
        public CloudDataEntity GePhoneInfo() 
        {
            CloudDataEntity result = new CloudDataEntity();

            string encryptedData = self.Get("encryptedData").Value;
            string iv = self.Get("iv").Value; 
            string code = self.Get("code").Value;
            string url = "https://api.weixin.qq.com/sns/jscode2session";
            string appid = ConfigHelper.GetValue("weincode_appid");
            string appsecret = ConfigHelper.GetValue("appsecret_appid");

            var app_type = self.Get("app_type").Value;
            if (app_type == "3")
            {
                appid = ConfigHelper.GetValue("ipad_appid");
                appsecret = ConfigHelper.GetValue("ipad_appsecret");
            }

            string urlConnect = url + "?appid=" + appid + "&secret=" + appsecret + "&js_code=" + code + "&grant_type=authorization_code";
            try
            {
                System.IO.Stream stream = System.Net.WebRequest.Create(urlConnect).GetResponse().GetResponseStream();
                System.IO.StreamReader stmrd = new System.IO.StreamReader(stream, Encoding.UTF8);
                string infos = stmrd.ReadToEnd();
                stmrd.Close();
                DbObject jo = JsonHelper.JsonToDbObject(infos);
                string sessionkey = jo.GetString("session_key");
                byte[] encryData = Convert.FromBase64String(encryptedData);//加密串转byte
                RijndaelManaged rijndaelManaged = new RijndaelManaged();
                rijndaelManaged.Key = Convert.FromBase64String(sessionkey);
                rijndaelManaged.IV = Convert.FromBase64String(iv);
                rijndaelManaged.Mode = CipherMode.CBC;
                rijndaelManaged.Padding = PaddingMode.PKCS7;
                ICryptoTransform transform = rijndaelManaged.CreateDecryptor();
                byte[] toEncryptArray = transform.TransformFinalBlock(encryData, 0, encryData.Length);//解密
                string Result = Encoding.Default.GetString(toEncryptArray);
                string mobtel = JsonHelper.JsonToDbObject(Result).GetString("phoneNumber");

                DbObject vipuser_info = new DbObject();
                using (DbBase db = self.GetDbBase())
                {
                    DAVipUser dao_vipuser = new DAVipUser();
                    var isnull = dao_vipuser.CheckMobtel(db, mobtel);
                    if (isnull)
                    {
                        vipuser_info = db.QueryItem(@"SELECT TOP 1 CAST(a.depot_id AS VARCHAR(50)) AS depot_id,b.depotid,b.s_name AS depot_name,a.st_birthday
FROM dbo.vip_user AS a 
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.mobtel = @mobtel", new { mobtel = mobtel });
                    }
                }

                DbObject json_obj = new DbObject();
                json_obj.Add("mobtel", mobtel);
                json_obj.Add("depot_id", vipuser_info.GetString("depot_id"));
                json_obj.Add("depot_name", vipuser_info.GetString("depot_name"));
                json_obj.Add("birthday", vipuser_info.GetString("st_birthday"));

                result.Success = true;
                result.Data = JsonHelper.ModelToJson<DbObject>(json_obj);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.MessageInfo = "微信小程序手机号码解密异常，信息如下:" + ex;
            }

            return result;
        }

        /// <summary>
        /// 获取附近门店最大页数
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.distance.page.get", "获取附近门店最大页数")]
        public CloudDataEntity GetStockPageSize() 
        {
            CloudDataEntity result = new CloudDataEntity();

            int PageSize = int.Parse(ConfigHelper.GetValue("PageSize"));

            string longitude = self.Get("longitude").Value; //经度
            string latitude = self.Get("latitude").Value; //纬度

            DAOpenId dao = new DAOpenId();

            using (DbBase db = self.GetDbBase())
            {
                DbObject obj = dao.GetDepotDistanceInfoPageSize(db, longitude, latitude, PageSize);

                result.Data = JsonHelper.ModelToJson<DbObject>(obj);
            }

            return result;
        }

        /// <summary>
        /// 获取附近门店
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.distance.get", "获取附近门店")]
        public CloudDataEntity GetDepotDistanceInfo() 
        {
            CloudDataEntity result = new CloudDataEntity();

            int pageIndex = self.Get("page").ToInt32(); //当前页
            int PageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
            string longitude = self.Get("longitude").Value; //经度
            string latitude = self.Get("latitude").Value; //纬度

            DAOpenId dao = new DAOpenId();

            using (DbBase db = self.GetDbBase())
            {
                DbArray list = dao.GetDepotDistanceInfo(db, longitude, latitude, pageIndex, PageSize);
                result.Data = JsonHelper.ModelToJson<DbArray>(list);
            }

            return result;
        }
        /// <summary>
        /// 发送短信
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.duanxin.send", "发送短信")]
        public CloudDataEntity SendSMS()
        {
            CloudDataEntity result = new CloudDataEntity();

            string aliyun_DX = ConfigHelper.GetValue("SendSms");

            var PhoneNumbers = self.Get("PhoneNumbers").Value;  //手机号码
            self.CheckStringParams("手机号码", PhoneNumbers, true, 301);


            using (DbBase db = self.GetDbBase())
            {
                DAOpenId dao = new DAOpenId();
                DbObject vipInfo = dao.GetVipPhone(db, PhoneNumbers);
                if (vipInfo.Count > 0)
                {
                    PhoneNumbers = vipInfo.GetString("mobtel");
                }

                if (self.SystemParams.GetBoolean("P1012004"))
                {
                    DbObject user_info = db.QueryItem("SELECT sms_phone FROM dbo.vip_user WHERE id = @vipuser_id", new { vipuser_id = vipInfo.GetString("id") });

                    if (!string.IsNullOrWhiteSpace(user_info.GetString("sms_phone")))
                    {
                        PhoneNumbers = user_info.GetString("sms_phone");
                    }
                }

            }

            string CaptchaCode = null;

            using (RedisHelper redisHelper = new RedisHelper())
            {
                AesHelp aes = new AesHelp();

                string ids = aes.Eecode(PhoneNumbers);

                int timeout = 5;

                int? time_ = self.SystemParams.GetInt32("P1009064");

                if (time_ > 0)
                {
                    timeout = time_ ?? 5;
                }
                else
                {
                    timeout = 5;
                }

                CaptchaCode = redisHelper.GetString(ids);
                if (string.IsNullOrWhiteSpace(CaptchaCode))
                {
                    CaptchaCode = SecureNext(100000, 999999).ToString();

                    var c_value = self.SystemParams.GetInt32("P1009094");
                    if (c_value >= 6 || c_value <= 2)
                    {
                        CaptchaCode = SecureNext(100000, 999999).ToString();
                    }
                    else
                    {
                        if (c_value == 3)
                        {
                            CaptchaCode = SecureNext(100, 999).ToString();
                        }
                        if (c_value == 4)
                        {
                            CaptchaCode = SecureNext(1000, 9999).ToString();
                        }
                        if (c_value == 5)
                        {
                            CaptchaCode = SecureNext(10000, 99999).ToString();
                        }
                    }
                    redisHelper.Set(ids, CaptchaCode, (timeout * 60));
                }
                else
                {
                    throw new ResultException("验证码已发送，有效期" + timeout.ToString() + "分钟内无法重复发送！");
                }
            }

            if (aliyun_DX == "aliyun")
            {
                SendDuanXin sendDuanXin = new SendDuanXin();
                string r = sendDuanXin.GetDuanXin(PhoneNumbers, CaptchaCode);

                DbObject outputObj = new DbObject();
                outputObj.Set("msg", r);
                outputObj.Set("code", CaptchaCode);
                if (r == "OK")
                {
                    outputObj.Set("success", 1);
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        dbBase.Insert("sms_message", new
                        {
                            id = CloudHelper.NewId(),
                            message_desc = ("【服务商：阿里云】【类型：验证码】【短信内容:" + CaptchaCode+"】"),
                            interface_date = self.GetDate,
                            success = 1,
                            out_date = self.GetDate,
                            mobtel = PhoneNumbers,
                            cr_date = self.GetDate,
                            plat_user = self.UserName,
                            type = 1,
                            sms_type = "验证码"
                        });
                    }
                }
                else
                {
                    outputObj.Set("success", -1);
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        dbBase.Insert("sms_message", new
                        {
                            id = CloudHelper.NewId(),
                            message_desc = ("【服务商：阿里云】【类型：验证码】【短信内容:" + CaptchaCode + "】"),
                            interface_date = self.GetDate,
                            success = 0,
                            mobtel = PhoneNumbers,
                            cr_date = self.GetDate,
                            plat_user = self.UserName,
                            type = 0,
                            sms_type = "验证码发送失败!" + r
                        });
                    }

                    using (RedisHelper redisHelper = new RedisHelper())
                    {
                        AesHelp aes = new AesHelp();

                        string ids = aes.Eecode(PhoneNumbers);
                        if (redisHelper.ExistsKey(ids))
                        {
                            redisHelper.Remove(ids);
                        }
                    }
                }
                result.Data = JsonHelper.ModelToJson<DbObject>(outputObj);
            }
            else if (aliyun_DX == "txyun")
            {
                TencentSMSSend cyun = new TencentSMSSend();
                List<string> yun_list = new List<string>();
                yun_list.Add(CaptchaCode);
                yun_list.Add("2");
                DbObject r = cyun.Send(PhoneNumbers, yun_list, "", "");

                if (r.GetString("msg") == "OK")
                {
                    r.Set("success", 1);
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        dbBase.Insert("sms_message", new
                        {
                            id = CloudHelper.NewId(),
                            message_desc = ("【服务商：腾讯云】【类型：验证码】【短信内容:" + CaptchaCode + "】"),
                            interface_date = self.GetDate,
                            success = 1,
                            out_date = self.GetDate,
                            mobtel = PhoneNumbers,
                            cr_date = self.GetDate,
                            plat_user = self.UserName,
                            type = 1,
                            sms_type = "验证码"
                        });
                    }
                }
                else
                {
                    r.Set("success", -1);
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        dbBase.Insert("sms_message", new
                        {
                            id = CloudHelper.NewId(),
                            message_desc = ("【服务商：腾讯云】【类型：验证码】【短信内容:" + CaptchaCode + "】"),
                            interface_date = self.GetDate,
                            success = 0,
                            out_date = self.GetDate,
                            mobtel = PhoneNumbers,
                            cr_date = self.GetDate,
                            plat_user = self.UserName,
                            type = 0,
                            sms_type = "验证码发送失败!"
                        });
                    }

                    using (RedisHelper redisHelper = new RedisHelper())
                    {
                        AesHelp aes = new AesHelp();

                        string ids = aes.Eecode(PhoneNumbers);
                        if (redisHelper.ExistsKey(ids))
                        {
                            redisHelper.Remove(ids);
                        }
                    }
                }
                result.Data = JsonHelper.ModelToJson<DbObject>(r);
            }
            else if (aliyun_DX == "yunplat")
            {
                using (DbBase dbBase = self.GetDbBase())
                {
                    string message_desc = "您好,此次使用充值卡验证码为:" + CaptchaCode + "。非本人使用，请勿泄露。";
                    message_desc += self.SystemParams.GetString("P1022014");
                    dbBase.Insert("sms_message", new
                    {
                        id = CloudHelper.NewId(),
                        message_desc = message_desc,
                        interface_date = self.GetDate,
                        success = 0,
                        mobtel = PhoneNumbers,
                        cr_date = DateTime.Now,
                        plat_user = self.UserName,
                        type = 0,
                        sms_type = "验证码"
                    });
                }
            }
            else if (aliyun_DX == "yuexin")
            {
                using (DbBase dbBase = self.GetDbBase())
                {
                    string message_desc = "您好,此次交易验证码为:" + CaptchaCode + "。非本人使用，请勿泄露。";
                    message_desc += self.SystemParams.GetString("P1022014");

                    YueXinSmsRequest yuexin = new YueXinSmsRequest(self.Params);
                    DbObject r = yuexin.Sendsms(PhoneNumbers, message_desc);
                    string sms_type = r.GetString("code");
                    string msg = "发送成功";
                    switch (sms_type)
                    {
                        case "9001":
                            msg = "发送成功";
                            break;
                        case "0001":
                            msg = "帐号为空";
                            break;
                        case "0002":
                            msg = "密码为空";
                            break;
                        case "1003":
                            msg = "发送号码为空";
                            break;
                        case "1004":
                            msg = "发送内容为空";
                            break;
                        case "0003":
                            msg = "帐号验证不通过";
                            break;
                        case "1009":
                            msg = "其他异常";
                            break;
                        case "8001":
                            msg = "其他异常";
                            break;
                    }
                    dbBase.Insert("sms_message", new
                    {
                        id = CloudHelper.NewId(),
                        message_desc = message_desc,
                        interface_date = self.GetDate,
                        success = (sms_type == "9001" ? 1 : 0),
                        out_date = self.GetDate,
                        mobtel = PhoneNumbers,
                        cr_date = DateTime.Now,
                        plat_user = self.UserName,
                        type = 0,
                        sms_type = msg
                    });
                }
            }
            else if (aliyun_DX == "mandao")
            {
                string msg_desc = "";
                CloudDataEntity r_ = new CloudDataEntity();
                DbObject outputObj = new DbObject();
                try
                {
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        ManDaoSmsSend sendDuanXin = new ManDaoSmsSend(self.Params);
                        ManDaoEntity model = new ManDaoEntity();
                        model.mobile = PhoneNumbers;
                        model.content = "您好,此次交易验证码为:" + CaptchaCode + "。非本人使用，请勿泄露。" + self.SystemParams.GetString("P1022014");
                        r_ = sendDuanXin.SendSms(dbBase, model);
                        msg_desc = model.content;
                    }
                }
                catch (Exception)
                {
                    using (RedisHelper redisHelper = new RedisHelper())
                    {
                        AesHelp aes = new AesHelp();

                        string ids = aes.Eecode(PhoneNumbers);
                        redisHelper.Remove(ids);
                    }
                }
                outputObj.Set("msg", r_.MessageInfo);
                outputObj.Set("code", CaptchaCode);

                if (r_.Success)
                {
                    outputObj.Set("success", 1);
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        dbBase.Insert("sms_message", new
                        {
                            id = CloudHelper.NewId(),
                            message_desc = ("【服务商：漫道】短信内容：" + msg_desc),
                            interface_date = self.GetDate,
                            success = 1,
                            out_date = self.GetDate,
                            mobtel = PhoneNumbers,
                            cr_date = self.GetDate,
                            plat_user = self.UserName,
                            type = 1,
                            sms_type = "验证码"
                        });
                    }
                }
                else
                {
                    using (RedisHelper redisHelper = new RedisHelper())
                    {
                        AesHelp aes = new AesHelp();

                        string ids = aes.Eecode(PhoneNumbers);
                        redisHelper.Remove(ids);
                    }

                    outputObj.Set("success", -1);
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        dbBase.Insert("sms_message", new
                        {
                            id = CloudHelper.NewId(),
                            message_desc = ("【服务商：漫道】短信内容：" + msg_desc),
                            interface_date = self.GetDate,
                            success = 0,
                            mobtel = PhoneNumbers,
                            cr_date = self.GetDate,
                            plat_user = self.UserName,
                            type = 0,
                            sms_type = "验证码发送失败!" + r_.MessageInfo
                        });
                    }
                }
                result.Data = JsonHelper.ModelToJson<DbObject>(outputObj);
            }
            else
            {
                SendDuanXin sendDuanXin = new SendDuanXin();
                string r = sendDuanXin.GetDuanXin(PhoneNumbers, CaptchaCode);

                DbObject outputObj = new DbObject();
                outputObj.Set("msg", r);
                outputObj.Set("code", CaptchaCode);
                if (r == "OK")
                {
                    outputObj.Set("success", 1);
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        dbBase.Insert("sms_message", new
                        {
                            id = CloudHelper.NewId(),
                            message_desc = ("【服务商：阿里云】【类型：验证码】【短信内容:" + CaptchaCode+"】"),
                            interface_date = self.GetDate,
                            success = 1,
                            out_date = self.GetDate,
                            mobtel = PhoneNumbers,
                            cr_date = self.GetDate,
                            plat_user = self.UserName,
                            type = 1,
                            sms_type = "验证码"
                        });
                    }
                }
                else
                {
                    outputObj.Set("success", -1);
                    using (DbBase dbBase = self.GetDbBase())
                    {
                        dbBase.Insert("sms_message", new
                        {
                            id = CloudHelper.NewId(),
                            message_desc = ("【服务商：阿里云】【类型：验证码】【短信内容:" + CaptchaCode + "】"),
                            interface_date = self.GetDate,
                            success = 0,
                            mobtel = PhoneNumbers,
                            cr_date = self.GetDate,
                            plat_user = self.UserName,
                            type = 0,
                            sms_type = "验证码发送失败!" + r
                        });
                    }
                }
                result.Data = JsonHelper.ModelToJson<DbObject>(outputObj);
            }
            result.MessageInfo = CaptchaCode;
            return result;
        }
        /// <summary>
        /// 生成微信小程序二维码
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.qr.code.generate", "生成微信小程序二维码")]
        public CloudDataEntity GenerateQRCode() 
        {
            CloudDataEntity result = new CloudDataEntity();

            return result;
        }

        /// <summary>
        /// 调用统一下单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.unifiedorder.pay", "调用微信统一订单")]
        public CloudDataEntity WeiXinUnifiedOrder()
        {
            CloudDataEntity result = new CloudDataEntity();

            #region 小程序微信唯一码 调用微信统一下单 获取预支付ID


            string total_amount = self.Get("total_amount").Value;
            string give_amount = self.Get("give_amount").Value;
            string weixin_openid = self.Get("weixin_openid").Value;
            using (DbBase db = self.GetDbBase()) 
            {
                WeiXinAppEntity model = new WeiXinAppEntity();

                model.COMPANY = ConfigHelper.GetValue("wx_COMPANY");
                model.ATTACH = ConfigHelper.GetValue("wx_ATTACH");
                model.GOODS_TAG = ("赠送金额：" + give_amount);

                model.APPID = ConfigHelper.GetValue("weincode_appid");//注：会员小程序
                model.MCHID = ConfigHelper.GetValue("wx_MCHID");
                model.KEY = ConfigHelper.GetValue("wx_KEY");
                model.APPSECRET = ConfigHelper.GetValue("wx_APPSECRET");
                model.SSLCERT_PATH = ConfigHelper.GetValue("wx_SSLCERT_PATH");
                model.SSLCERT_PASSWORD = ConfigHelper.GetValue("wx_SSLCERT_PASSWORD");
                model.NOTIFY_URL = ConfigHelper.GetValue("wx_NOTIFY_URL");
                model.IP = ConfigHelper.GetValue("wx_IP");
                model.PROXY_URL = ConfigHelper.GetValue("wx_PROXY_URL");
                model.productId = ConfigHelper.GetValue("wx_ProductId");
                model.REPORT_LEVENL = 0;
                model.LOG_LEVENL = 0;


                if (string.IsNullOrEmpty(weixin_openid)
                    || string.IsNullOrEmpty(total_amount))
                {
                    throw new ResultException("页面传参出错,请返回重试");
                }

                JsApiPay jsApiPay = new JsApiPay();
                jsApiPay.openid = weixin_openid;
                jsApiPay.total_fee = int.Parse(total_amount);
                try
                {
                    WxPayData unifiedOrderResult = jsApiPay.GetUnifiedOrderResult(model);
                    wxJsApiParam = jsApiPay.GetJsApiParameters(model);

                    result.Data = wxJsApiParam;

                }
                catch (Exception ex)
                {
                    throw new ResultException(ex.Message + ";下单失败，请返回重试");
                }
            }

            #endregion

            return result;
        }


        /// <summary>
        /// 微信卡包创建会员卡
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.card.add", "微信卡包创建会员卡")]
        public CloudDataEntity AddCard() 
        {
            CloudDataEntity result = new CloudDataEntity();

            string access_token = self.Get("apppublic_appid").Value;
            string card_secret = self.Get("apppublic_secret").Value;

            string brand_name = self.Get("card_brand_name").Value;
            string card_title = self.Get("card_title").Value;
            string weixin_app = self.Get("old_weixin_app").Value;
            string logo_url = self.Get("logo_url").Value;

            WebClient MyWebClient = new WebClient();
            MyWebClient.Encoding = Encoding.UTF8;//获取或设置用于对向服务器传输数据进行编码的编码

            string url = "";
            string result_json = "";

            JavaScriptSerializer jsonobj = new JavaScriptSerializer();

            url = string.Format("https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}", access_token, card_secret);
            result_json = MyWebClient.DownloadString(url);

            Dictionary<string, string> jsondic = jsonobj.Deserialize<Dictionary<string, string>>(result_json);


            var BaseObj = new
            {
                card = new
                {
                    card_type = "MEMBER_CARD",
                    member_card = new
                    {
                        base_info = new
                        {
                            logo_url = logo_url,
                            brand_name = brand_name,
                            code_type = "CODE_TYPE_TEXT",
                            title = card_title,
                            color = "Color030",
                            notice = "使用时向服务员出示此券",
                            service_phone = "075512345678",
                            description = "不可与其他优惠同享",
                            date_info = new
                            {
                                type = "DATE_TYPE_PERMANENT"
                            },
                            sku = new
                            {
                                quantity = 50000000
                            },
                            get_limit = 9999,
                            use_custom_code = false,
                            can_give_friend = false,
                            app_brand_user_name = "会员小程序",
                            app_brand_pass = weixin_app,
                            delivery_url = "pages/Cloud_S000_LoginPage/Blank",
                            web_pay_url = weixin_app,
                            pay_entrance_url = "pages/Cloud_S000_LoginPage/Blank"
                        },
                        need_push_on_view = false,
                        on_sale = false,
                        outer_str = "test_prerogative",
                        can_modify = true
                    }
                }
            };


            url = string.Format("https://api.weixin.qq.com/card/create?access_token={0}", jsondic["access_token"].ToString());

            MyWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            MyWebClient.Encoding = Encoding.UTF8;//获取或设置用于对向服务器传输数据进行编码的编码

            result_json = MyWebClient.UploadString(url, JsonHelper.ModelToJson<dynamic>(BaseObj));

            Dictionary<string, string> json2 = jsonobj.Deserialize<Dictionary<string, string>>(result_json);


            var BaseObj2 = new
            {

                card_id = json2["card_id"].ToString(),
                required_form = new
                {
                    is_birth_style_date_text = false,
                    common_field_id_list = new string[] { "USER_FORM_INFO_FLAG_MOBILE" }
                }
            };

            url = string.Format("https://api.weixin.qq.com/card/membercard/activateuserform/set?access_token={0}", jsondic["access_token"].ToString());

            MyWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            MyWebClient.Encoding = Encoding.UTF8;//获取或设置用于对向服务器传输数据进行编码的编码

            result_json = MyWebClient.UploadString(url, JsonHelper.ModelToJson<dynamic>(BaseObj2));

            Dictionary<string, string> json3 = jsonobj.Deserialize<Dictionary<string, string>>(result_json);


            result.Data = JsonHelper.ModelToJson<Dictionary<string, string>>(json2);

            return result;
        }

        /// <summary>
        /// 微信卡包会员卡开卡
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.card.open", "微信卡包会员卡开卡")]
        public CloudDataEntity OpenCard() 
        {
            CloudDataEntity result = new CloudDataEntity();

            string appid = ConfigHelper.GetValue("apppublic_appid");
            string appsecret = ConfigHelper.GetValue("apppublic_secret");

            var card_id = self.Get("card_id").Value;
            var outer_str = self.Get("outer_str").Value;
            var app_type = self.Get("app_type").Value;

            if (app_type == "3")
            {
                appid = ConfigHelper.GetValue("apppublic_appid3");
                appsecret = ConfigHelper.GetValue("apppublic_secret3");
            }

            var vipcode = self.Get("vipcode").Value;
            var centum = self.Get("centum").Value;

            WebClient MyWebClient = new WebClient();
            MyWebClient.Encoding = Encoding.UTF8;//获取或设置用于对向服务器传输数据进行编码的编码

            string url = "";
            string result_json = "";

            JavaScriptSerializer jsonobj = new JavaScriptSerializer();

            url = string.Format("https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}", appid, appsecret);
            result_json = MyWebClient.DownloadString(url);

            Dictionary<string, string> jsondic = jsonobj.Deserialize<Dictionary<string, string>>(result_json);


            if (app_type == "3")
            {
                var BaseObj = new
                {
                    card_id = ConfigHelper.GetValue("card_id3"),
                    outer_str = ConfigHelper.GetValue("outer_str3")
                };


                url = string.Format("https://api.weixin.qq.com/card/membercard/activate/geturl?access_token={0}", jsondic["access_token"].ToString());

                MyWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                MyWebClient.Encoding = Encoding.UTF8;//获取或设置用于对向服务器传输数据进行编码的编码

                result_json = MyWebClient.UploadString(url, JsonHelper.ModelToJson<dynamic>(BaseObj));

                Dictionary<string, string> json3 = jsonobj.Deserialize<Dictionary<string, string>>(result_json);


                string urlnew = HttpUtility.UrlDecode(json3["url"]);

                string baseUrl;

                var obj = ParseUrl(urlnew, out baseUrl);

                result.Data = JsonHelper.ModelToJson<DbObject>(obj);
            }
            else
            {
                var BaseObj = new
                {
                    card_id = ConfigHelper.GetValue("card_id"),
                    outer_str = ConfigHelper.GetValue("outer_str")
                };


                url = string.Format("https://api.weixin.qq.com/card/membercard/activate/geturl?access_token={0}", jsondic["access_token"].ToString());

                MyWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                MyWebClient.Encoding = Encoding.UTF8;//获取或设置用于对向服务器传输数据进行编码的编码

                result_json = MyWebClient.UploadString(url, JsonHelper.ModelToJson<dynamic>(BaseObj));

                Dictionary<string, string> json3 = jsonobj.Deserialize<Dictionary<string, string>>(result_json);


                string urlnew = HttpUtility.UrlDecode(json3["url"]);

                string baseUrl;

                var obj = ParseUrl(urlnew, out baseUrl);

                result.Data = JsonHelper.ModelToJson<DbObject>(obj);
            }

            return result;
        }

        /// <summary>
        /// 微信卡包删除会员卡
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.card.del", "微信卡包删除会员卡")]
        public CloudDataEntity DelCard()
        {
            CloudDataEntity result = new CloudDataEntity();

            string access_token = self.Get("apppublic_appid").Value;
            string secret = self.Get("apppublic_secret").Value;
            string card_id = self.Get("card_id").Value;

            WebClient MyWebClient = new WebClient();
            MyWebClient.Encoding = Encoding.UTF8;//获取或设置用于对向服务器传输数据进行编码的编码

            string url = "";
            string result_json = "";

            JavaScriptSerializer jsonobj = new JavaScriptSerializer();

            url = string.Format("https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}", access_token, secret);
            result_json = MyWebClient.DownloadString(url);

            Dictionary<string, string> jsondic = jsonobj.Deserialize<Dictionary<string, string>>(result_json);


            var BaseObj = new
            {
                card_id = card_id,
            };


            url = string.Format("https://api.weixin.qq.com/card/delete?access_token={0}", jsondic["access_token"].ToString());

            MyWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            MyWebClient.Encoding = Encoding.UTF8;//获取或设置用于对向服务器传输数据进行编码的编码

            result_json = MyWebClient.UploadString(url, JsonHelper.ModelToJson<dynamic>(BaseObj));

            Dictionary<string, string> json2 = jsonobj.Deserialize<Dictionary<string, string>>(result_json);


            result.Data = JsonHelper.ModelToJson<Dictionary<string, string>>(json2);

            return result;
        }

        public static DbObject ParseUrl(string url, out string baseUrl)
        {
            DbObject obj = new DbObject();
            baseUrl = "";
            if (string.IsNullOrEmpty(url))
                return null;

            NameValueCollection nvc = new NameValueCollection();
            try
            {
                int questionMarkIndex = url.IndexOf('?');
                if (questionMarkIndex == -1)
                    baseUrl = url;
                else
                    baseUrl = url.Substring(0, questionMarkIndex);
                if (questionMarkIndex == url.Length - 1)
                    return null;
                string ps = url.Substring(questionMarkIndex + 1);

                // 开始分析参数对
                Regex reg = new Regex(@"(^|&)?(\w+)=([^&]+)(&|$)?", RegexOptions.Compiled);
                MatchCollection mc = reg.Matches(ps);
                foreach (Match m in mc)
                {
                    obj.Add(m.Result("$2").ToLower(), m.Result("$3"));
                }
            }
            catch
            { }
            return obj;
        }

        /// <summary>
        /// 分页查询附近门店
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.depot.page.get", "分页查询附近门店")]
        public CloudDataEntity QueryDepotInfo() 
        {
            DAOpenId dao = new DAOpenId();

            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DbPageTable pageTable = new DbPageTable();
                int PageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable = dao.QueryDepotInfo(db, pageTable, self.Params);

                result.Data = pageTable.ToJson();
                result.RecordCount = (pageTable.RecordCount + PageSize - 1) / PageSize;
            }

            return result;
        }

        /// <summary>
        /// 微信小程序修改营业员密码
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.employe.password.edit", "微信小程序修改营业员密码")]
        public CloudDataEntity EditPassWord() 
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase()) 
            {
                DAOpenId dao = new DAOpenId();
                string id = self.Get("id").Value;
                string password = self.Get("password").Value;

                self.CheckStringParams("营业员编号", id, true, 301);
                self.CheckStringParams("密码", password, true, 301);

                var edit_obj = new
                {
                    password = password//密码
                };

                dao.editEmp(db, edit_obj, id);
            }

            return result;
        }
        /// <summary>
        /// 微信小程序修改操作员密码
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.user.password.edit", "微信小程序修改操作员密码")]
        public CloudDataEntity EditUserPassWord()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAOpenId dao = new DAOpenId();
                string id = self.Get("id").Value;
                string password = self.Get("password").Value;

                self.CheckStringParams("操作员编号", id, true, 301);
                self.CheckStringParams("密码", password, true, 301);

                var edit_obj = new
                {
                    password = password//密码
                };

                self.TableUpdate(db, "plat_user", edit_obj, new { id = self.UserInfo.GetString("id") });
            }

            return result;
        }

        /// <summary>
        /// 微信小程序退出
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.employe.back", "微信小程序退出")]
        public CloudDataEntity EmployeBack()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAOpenId dao = new DAOpenId();
                string id = self.Get("id").Value;
                self.CheckStringParams("营业员编号", id, true, 301);

                dao.EmployeBack(db, id);
            }

            return result;
        }

        /// <summary>
        /// 微信小程序退出(操作员账号)
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.user.back", "微信小程序退出(操作员账号)")]
        public CloudDataEntity UserBack()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAOpenId dao = new DAOpenId();
                string openid = self.Get("weixin_openid").Value;
                self.CheckStringParams("微信唯一标识", openid, true, 301);

                dao.UserBack(db, openid);
            }

            return result;
        }


        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.param.get", "获取系统参数")]
        public CloudDataEntity GetSystemParam() 
        {
            CloudDataEntity result = new CloudDataEntity();

            result.Data = JsonHelper.ModelToJson<DbObject>(SystemParamsHelper.GetParams());

            return result;
        }

        /// <summary>
        /// 生成携带参数的小程序二维码
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.wxacode.image.get", "生成携带参数的小程序二维码")]
        public CloudDataEntity CreateWxacodeImage() 
        {
            CloudDataEntity result = new CloudDataEntity();

            //授权类型为会员小程序
            var depot_id = self.Get("depot_id").Value;
            self.CheckStringParams("店铺编号", depot_id, true, 301);

            string access_token_app = null;


            var appId = self.SystemParams.GetString("P1012006");
            var appSecret = self.SystemParams.GetString("P1012007");


            if (appId == "" || appId == null)
            {
                throw new ResultException("未获取到小程序appid！");
            }
            if (appSecret == "" || appSecret == null)
            {
                throw new ResultException("未获取到小程序appsecret！");
            }

            string url = null;

            DbObject vipInfo = new DbObject();

            using (DbBase db = self.GetDbBase())
            {
                vipInfo = db.QueryItem(@"SELECT * FROM dbo.b_depot AS a WHERE a.id = @id", new { id = depot_id });

                WebClient MyWebClient = new WebClient();
                MyWebClient.Encoding = Encoding.UTF8; //获取或设置用于对向服务器传输数据进行编码的编码

                if (db.ExistsSql("SELECT * FROM s_data_keyvalue AS a WHERE user_id = '2468316610333639774'"))
                {
                    if (db.ExistsSql("SELECT * FROM s_data_keyvalue AS a WHERE user_id = '2468316610333639774' AND DATEDIFF(SECOND, cr_date, GETDATE()) > 6000"))
                    {
                        url = string.Format("https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}", appId, appSecret);

                        string resulttok = MyWebClient.DownloadString(url);
                        DbObject resultObj = JsonHelper.JsonToDbObject(resulttok);
                        access_token_app = resultObj.GetString("access_token");

                        DbArray JsonLog = new DbArray();
                        DbArray JsonLogNew = JsonLog;
                        DbObject JsonObj = new DbObject();
                        JsonObj.Add("access_token", access_token_app);
                        JsonLogNew.Add(JsonObj);

                        db.Execute("DELETE a FROM s_data_keyvalue AS a WHERE a.user_id = '2468316610333639774'");

                        db.Insert("s_data_keyvalue", new
                        {
                            id = self.NewId,
                            user_id = 2468316610333639774,
                            link_name = "会员小程序_access_token",
                            key_value = JsonHelper.ModelToJson<DbArray>(JsonLog),
                            cr_date = self.GetDate
                        });
                    }
                    else
                    {
                        var access_token_sql = db.QueryItem(@"SELECT * FROM s_data_keyvalue AS a WHERE user_id = '2468316610333639774'");
                        DbArray access = JsonHelper.JsonToDbArray(access_token_sql.GetString("key_value"));
                        access_token_app = access[0].GetString("access_token");
                    }
                }
                else
                {
                    url = string.Format("https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}", appId, appSecret);

                    string resulttok = MyWebClient.DownloadString(url);
                    DbObject resultObj = JsonHelper.JsonToDbObject(resulttok);
                    access_token_app = resultObj.GetString("access_token");

                    DbArray JsonLog = new DbArray();
                    DbArray JsonLogNew = JsonLog;
                    DbObject JsonObj = new DbObject();
                    JsonObj.Add("access_token", access_token_app);
                    JsonLogNew.Add(JsonObj);
                    db.Insert("s_data_keyvalue", new
                    {
                        id = self.NewId,
                        user_id = 2468316610333639774,
                        link_name = "会员小程序_access_token",
                        key_value = JsonHelper.ModelToJson<DbArray>(JsonLog),
                        cr_date = self.GetDate
                    });
                    access_token_app = resultObj.GetString("access_token");
                }
            }

            if (string.IsNullOrWhiteSpace(access_token_app))
            {
                self.ShowRaiseMessage("未获取到access_token，无法生成二维码！");
            }
            else
            {
                string wxacode_unlimit = "https://api.weixin.qq.com/wxa/getwxacodeunlimit?access_token=" + access_token_app;

                HttpWebRequest wxwxacstrwebrequest = (HttpWebRequest)WebRequest.Create(wxacode_unlimit);

                wxwxacstrwebrequest.Method = "POST";
                wxwxacstrwebrequest.ContentType = "application/json;charset=UTF-8";

                DbObject obj = new DbObject();
                obj.Add("scene", depot_id);

                var paramJson = JsonHelper.ModelToJson<DbObject>(obj);
                var requestBytes = System.Text.Encoding.UTF8.GetBytes(paramJson);
                wxwxacstrwebrequest.ContentLength = requestBytes.Length;
                Stream requestStream = wxwxacstrwebrequest.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                HttpWebResponse wxacodeResponse = (HttpWebResponse)wxwxacstrwebrequest.GetResponse();

                Stream requestStreamimg = wxacodeResponse.GetResponseStream();
                byte[] codeBytes = StreamToBytes(requestStreamimg);

                if (codeBytes.Length > 1000)
                {
                    string path = @"D:\";
                    if (!Directory.Exists(path + "\\eqcode\\"))
                    {
                        Directory.CreateDirectory(path + "\\eqcode\\");
                    }
                    File.WriteAllBytes(path + "\\eqcode\\" + depot_id + ".jpg", codeBytes);
                }
                else
                {
                    string str = Encoding.Default.GetString(codeBytes);
                    throw new Exception(str);
                }

                wxacodeResponse.Close();
                requestStreamimg.Close();
                requestStreamimg.Dispose();
                using (DbBase dbBase = self.GetDbBase())
                {
                    dbBase.Execute(@"
DELETE b_depot_wximg WHERE depot_id = @depot_id

INSERT INTO b_depot_wximg(depot_id, image_data)
SELECT @depot_id, @image_data", new { depot_id = depot_id, image_data = codeBytes });
                }
            }

            return result;
        }

        /// <summary>
        /// 微信小程序-服务通知-获取营业员配置
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.template.msg.setting.item,get", "微信小程序-服务通知-获取营业员配置")]
        public CloudDataEntity QueryTemplateMsgSetting()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                var filter_type = self.Get("filter_type").Value;

                if (filter_type == "emp")
                {
                    SqlBuilderEntity builder = new SqlBuilderEntity(db);
                    builder.AddPowerDepot(self.Params);
                    builder.AppendLine(@"
SELECT a.*,b.s_name AS depot_name,b.depotid,
       CASE WHEN ISNULL(a.by_weixin_notice, 0) = 0 THEN 'N' ELSE 'Y' END AS states_text  
FROM dbo.b_employe AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.states = 1");

                    if (self.Params.CheckParameter("filter_dpt"))
                    {
                        builder.AppendFormat(string.Format("AND EXISTS({0})", self.Params.GetSetdpt(1, "a.depot_id")));
                    }
                    if (self.Params.CheckParameter("filter_states"))
                    {
                        builder.AppendLine("AND ISNULL(a.by_weixin_notice, 0) = @filter_states");
                    }

                    result.Data = JsonHelper.ModelToJson<DbArray>(builder.Query(new { filter_states = self.Params.Get("filter_states").Value }));
                }
            }

            return result;
        }


        /// <summary>
        /// 微信小程序-服务通知-获取营业员配置
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.template.msg.setting.sub,get", "微信小程序-服务通知-获取营业员配置")]
        public CloudDataEntity QueryTemplateMsgSettingSub()
        {
            CloudDataEntity result = new CloudDataEntity();


            using (DbBase db = self.GetDbBase())
            {
                string item_id = self.Get("id").Value;
                var filter_type = self.Get("filter_type").Value;

                if (filter_type == "emp")
                {
                    result.Data = JsonHelper.ModelToJson<DbArray>(db.Query(@"
SELECT a.id,b.depotid,b.s_name AS depot_name
FROM dbo.b_weixin_notice AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.cz_id = @id
ORDER BY depotid", new { id = item_id }));  
                }
            }

            return result;
        }

        /// <summary>
        /// 微信小程序-服务通知-新增配置
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.template.msg.setting.item,add", "微信小程序-服务通知-新增配置")]
        public CloudDataEntity AddTemplateMsgSetting()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                var filter_type = self.Get("filter_type").Value;
                var id = self.Get("id").Value;
                var states = self.Get("states").Value;
                if (filter_type == "emp")
                {
                    db.Execute("UPDATE a SET a.by_weixin_notice = @states FROM b_employe AS a WHERE a.id = @id",
                        new { id = id, states = states });
                }
            }

            return result;
        }

        /// <summary>
        /// 微信小程序-服务通知-新增配置明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.template.msg.setting.sub,add", "微信小程序-服务通知-新增配置明细")]
        public CloudDataEntity AddTemplateMsgSettingSub()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                var filter_type = self.Get("filter_type").Value;
                if (filter_type == "emp")
                {
                    SqlBuilderEntity builder = new SqlBuilderEntity(db);
                    builder.AddPowerDepot(self.Params);
                    builder.AppendLine(@"
DELETE a FROM dbo.b_weixin_notice AS a WHERE a.cz_id = @id

INSERT INTO dbo.b_weixin_notice(id,d_type,cz_id,depot_id)
SELECT dbo.func_id(),0,@id AS cz_id,a.id AS depot_id
FROM dbo.b_depot AS a
INNER JOIN #dpt AS t1 ON a.id = t1.id;");

                    builder.Execute(new { id = id });
                }
            }

            return result;
        }


        /// <summary>
        /// 微信小程序-服务通知
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.template.msg.send", "微信小程序-服务通知")]
        public CloudDataEntity TemplateMsg()
        {
            CloudDataEntity result = new CloudDataEntity();

            string wx_appid = ConfigHelper.GetValue("cashier_appid");
            string wx_Secret = ConfigHelper.GetValue("cashier_appsecret");
            if (wx_appid == "" || wx_appid == null) self.ShowRaiseMessage("未配置小程序cashier_appid！");
            if (wx_Secret == "" || wx_Secret == null) throw new ResultException("未配置小程序cashier_appsecret！");
            string access_token = null;

            using (RedisHelper redisHelper = new RedisHelper())
            {
                AesHelp aes = new AesHelp();

                string id = aes.Eecode(wx_appid);

                WebClient MyWebClient = new WebClient();
                MyWebClient.Encoding = Encoding.UTF8; //获取或设置用于对向服务器传输数据进行编码的编码

                access_token = redisHelper.GetString(id);
                if (string.IsNullOrWhiteSpace(access_token))
                {
                    string url = string.Format("https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}", wx_appid, wx_Secret);

                    string result_ = MyWebClient.DownloadString(url);

                    DbObject jsonObj_ = JsonHelper.JsonToDbObject(result_);

                    access_token = jsonObj_.GetString("access_token");

                    redisHelper.Set(id, access_token, 7000);
                }
            }

            if (string.IsNullOrWhiteSpace(access_token))
            {
                self.ShowRaiseMessage("获取access_token失败！");
            }
            else 
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAOpenId dao = new DAOpenId();
                    //查询所有发送配置项：微信小程序-服务通知-重要通知
                    DbArray dutySetting = dao.QueryMsgEmployeInfo(db);
                    for (int i = 0; i < dutySetting.Count; i++)
                    {
                        DbArray listDepot = dao.QueryMsgDepotInfo(db, dutySetting[i].GetString("employe_id"));
                        if (listDepot.Count > 0)
                        {
                            DbObject settings = dao.QueryMsgSettingsByCode(db, "3001");//发送预约提醒
                            settings.Set("keyword4_data", "【" + listDepot[0].GetString("depotid") + "】" + listDepot[0].GetString("depot_name") + "等" + listDepot.Count() + "个仓店");
                            string Data = GetData(settings, dutySetting[i].GetString("weixin_openid"));

                            HttpHelper http = new HttpHelper();
                            HttpItem item = new HttpItem()
                            {
                                URL = "https://api.weixin.qq.com/cgi-bin/message/wxopen/template/uniform_send?access_token=" + access_token,//URL     必需项    
                                Method = "post",//URL     可选项 默认为Get      
                                Postdata = Data,//Post数据  可选项 GET时不需要写        
                                ContentType = "application/json",
                                Timeout = 10000000,//连接超时时间     可选项默认为3000        
                                ReadWriteTimeout = 10000000,//写入Post数据超时时间     可选项默认为30000       
                                PostEncoding = Encoding.UTF8
                            };
                            HttpResult re = http.GetHtml(item);
                            LogHelper2.AddSysLog("send_temlpate_msg", JsonHelper.ModelToJson<DotNet.Utilities.HttpItem>(item).Replace(access_token, "***"), re.Html, 1);//接口业务加日志

                            if (re.StatusCode == HttpStatusCode.OK)
                            {
                            }
                            else
                            {
                                throw new ResultException(re.Html);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 店铺经纬度转换
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.dpt.jwd.item.chenge", "店铺经纬度转换")]
        public CloudDataEntity AddressToJWDChange()
        {
            CloudDataEntity result = new CloudDataEntity();

            int is_all = self.Get("is_all").AsInt32; //0：按选择转换 1：全部转换
            int is_cstm = self.Get("is_cstm").AsInt32; //0：门店  1：客户
            string key = SystemParams.GetString("P1002049"); //腾讯位置服务Key
            self.CheckStringParams("【P1002049】腾讯位置服务Key", key, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                if(is_cstm == 1)
                {
                    if (is_all == 1)
                    {
                        SqlBuilderEntity builder = new SqlBuilderEntity(db);
                        builder.AddPowerCstmer(self.Params);
                        builder.Sql.AppendLine(@"
SELECT a.id AS customer_id,a.code AS customerid,a.st_address AS st_add
FROM dbo.h_customer AS a
INNER JOIN #cstmer AS t1 ON a.id = t1.id
WHERE ISNULL(a.st_address, '') != ''");

                        DbArray resultList = new DbArray();
                        int right_num = 0;
                        int error_num = 0;
                        var list = builder.Query(new { });
                        foreach (var item in list)
                        {
                            Thread.Sleep(300); //因服务商限制调用频率
                            var st_address = item.GetString("st_add");
                            st_address = HttpUtility.UrlEncode(st_address, Encoding.UTF8);
                            HttpHelper http = new HttpHelper();
                            HttpItem MarketingItem = new HttpItem()
                            {
                                URL = string.Format("https://apis.map.qq.com/ws/geocoder/v1/?address={0}&key={1}", st_address, key),//URL     必需项    
                                Method = "GET",//URL     可选项 默认为Get      
                                ContentType = "application/json",
                                Timeout = 100000,//连接超时时间     可选项默认为3000        
                                ReadWriteTimeout = 100000,//写入Post数据超时时间     可选项默认为30000       
                                PostEncoding = Encoding.UTF8
                            };
                            var resulthtml = http.GetHtml(MarketingItem);

                            if (resulthtml.StatusCode == HttpStatusCode.OK)
                            {
                                var jsonObj = JsonHelper.JsonToDbObject(resulthtml.Html);
                                if (jsonObj.GetString("status") == "0")
                                {
                                    right_num++;
                                    var result_Obj = JsonHelper.JsonToDbObject(jsonObj.GetValue("result").ToString());
                                    var location_Obj = JsonHelper.JsonToDbObject(result_Obj.GetValue("location").ToString());
                                    string lng = location_Obj.GetString("lng");
                                    string lat = location_Obj.GetString("lat");

                                    db.Execute("UPDATE a SET a.st_longitude = @lng ,a.st_latitude = @lat FROM h_customer AS a WHERE a.id = @customer_id",
                                        new { customer_id = item.GetString("customer_id"), lng = lng, lat = lat });
                                }
                                else
                                {
                                    error_num++;
                                    DbObject obj = new DbObject();
                                    obj.Add("customerid", item.GetString("customerid"));
                                    resultList.Add(obj);
                                }
                            }
                            else
                            {
                                throw new ResultException(resulthtml.Html);
                            }
                        }

                        if (resultList.Count() > 0)
                        {
                            self.ShowRaiseMessage("获取成功批发客户：" + right_num.ToString() + "个，获取失败批发客户：" + error_num.ToString() + "个，如下：【" + sfStringHelper.GetArrayJoinStr(resultList, "customerid", "【,】") + "】");
                        }
                    }
                    else
                    {
                        var customer_id = self.Get("customer_id").Value;
                        self.CheckStringParams("客户编号", customer_id, true, 301);
                        var item = db.QueryItem("SELECT a.st_address AS st_add FROM dbo.h_customer AS a WHERE a.id = @customer_id", new { customer_id = customer_id });
                        var st_address = item.GetString("st_add");
                        st_address = HttpUtility.UrlEncode(st_address, Encoding.UTF8);
                        HttpHelper http = new HttpHelper();
                        HttpItem MarketingItem = new HttpItem()
                        {
                            URL = string.Format("https://apis.map.qq.com/ws/geocoder/v1/?address={0}&key={1}", st_address, key),//URL     必需项    
                            Method = "GET",//URL     可选项 默认为Get      
                            ContentType = "application/json",
                            Timeout = 100000,//连接超时时间     可选项默认为3000        
                            ReadWriteTimeout = 100000,//写入Post数据超时时间     可选项默认为30000       
                            PostEncoding = Encoding.UTF8
                        };
                        var resulthtml = http.GetHtml(MarketingItem);

                        if (resulthtml.StatusCode == HttpStatusCode.OK)
                        {
                            var jsonObj = JsonHelper.JsonToDbObject(resulthtml.Html);
                            var result_Obj = JsonHelper.JsonToDbObject(jsonObj.GetValue("result").ToString());
                            var location_Obj = JsonHelper.JsonToDbObject(result_Obj.GetValue("location").ToString());
                            string lng = location_Obj.GetString("lng");
                            string lat = location_Obj.GetString("lat");

                            db.Execute("UPDATE a SET a.st_longitude = @lng ,a.st_latitude = @lat FROM h_customer AS a WHERE a.id = @customer_id",
                                new { customer_id = customer_id, lng = lng, lat = lat });
                        }
                        else
                        {
                            throw new ResultException(resulthtml.Html);
                        }
                    }
                }
                else
                {
                    if (is_all == 1)
                    {
                        SqlBuilderEntity builder = new SqlBuilderEntity(db);
                        builder.AddPowerDepot(self.Params);
                        builder.Sql.AppendLine(@"
SELECT a.id AS depot_id,a.depotid,a.st_add
FROM dbo.b_depot AS a
INNER JOIN #dpt AS t1 ON a.id = t1.id
WHERE ISNULL(a.st_add, '') != ''");

                        DbArray resultList = new DbArray();
                        int right_num = 0;
                        int error_num = 0;
                        var list = builder.Query(new {});
                        foreach(var item in list)
                        {
                            Thread.Sleep(300); //因服务商限制调用频率
                            var st_address = item.GetString("st_add");
                            st_address = HttpUtility.UrlEncode(st_address, Encoding.UTF8);
                            HttpHelper http = new HttpHelper();
                            HttpItem MarketingItem = new HttpItem()
                            {
                                URL = string.Format("https://apis.map.qq.com/ws/geocoder/v1/?address={0}&key={1}", st_address, key),//URL     必需项    
                                Method = "GET",//URL     可选项 默认为Get      
                                ContentType = "application/json",
                                Timeout = 100000,//连接超时时间     可选项默认为3000        
                                ReadWriteTimeout = 100000,//写入Post数据超时时间     可选项默认为30000       
                                PostEncoding = Encoding.UTF8
                            };
                            var resulthtml = http.GetHtml(MarketingItem);

                            if (resulthtml.StatusCode == HttpStatusCode.OK)
                            {
                                var jsonObj = JsonHelper.JsonToDbObject(resulthtml.Html);
                                if(jsonObj.GetString("status") == "0")
                                {
                                    right_num++;
                                    var result_Obj = JsonHelper.JsonToDbObject(jsonObj.GetValue("result").ToString());
                                    var location_Obj = JsonHelper.JsonToDbObject(result_Obj.GetValue("location").ToString());
                                    string lng = location_Obj.GetString("lng");
                                    string lat = location_Obj.GetString("lat");

                                    db.Execute("UPDATE a SET a.st_longitude = @lng ,a.st_latitude = @lat FROM b_depot AS a WHERE a.id = @depot_id",
                                        new { depot_id = item.GetString("depot_id"), lng = lng, lat = lat });
                                }
                                else
                                {
                                    error_num++;
                                    DbObject obj = new DbObject();
                                    obj.Add("depotid", item.GetString("depotid"));
                                    resultList.Add(obj);
                                }
                            }
                            else
                            {
                                throw new ResultException(resulthtml.Html);
                            }
                        }

                        if(resultList.Count() > 0)
                        {
                            self.ShowRaiseMessage("获取成功店铺：" + right_num.ToString() + "个，获取失败店铺：" + error_num.ToString() + "个，如下：【" + sfStringHelper.GetArrayJoinStr(resultList, "depotid", "【,】") + "】");
                        }
                    }
                    else
                    {
                        var depot_id = self.Get("depot_id").Value;
                        self.CheckStringParams("店铺编号", depot_id, true, 301);
                        var item = db.QueryItem("SELECT a.st_add FROM dbo.b_depot AS a WHERE a.id = @depot_id", new { depot_id = depot_id });
                        var st_address = item.GetString("st_add");
                        st_address = HttpUtility.UrlEncode(st_address, Encoding.UTF8);
                        HttpHelper http = new HttpHelper();
                        HttpItem MarketingItem = new HttpItem()
                        {
                            URL = string.Format("https://apis.map.qq.com/ws/geocoder/v1/?address={0}&key={1}", st_address, key),//URL     必需项    
                            Method = "GET",//URL     可选项 默认为Get      
                            ContentType = "application/json",
                            Timeout = 100000,//连接超时时间     可选项默认为3000        
                            ReadWriteTimeout = 100000,//写入Post数据超时时间     可选项默认为30000       
                            PostEncoding = Encoding.UTF8
                        };
                        var resulthtml = http.GetHtml(MarketingItem);

                        if (resulthtml.StatusCode == HttpStatusCode.OK)
                        {
                            var jsonObj = JsonHelper.JsonToDbObject(resulthtml.Html);
                            var result_Obj = JsonHelper.JsonToDbObject(jsonObj.GetValue("result").ToString());
                            var location_Obj = JsonHelper.JsonToDbObject(result_Obj.GetValue("location").ToString());
                            string lng = location_Obj.GetString("lng");
                            string lat = location_Obj.GetString("lat");

                            db.Execute("UPDATE a SET a.st_longitude = @lng ,a.st_latitude = @lat FROM b_depot AS a WHERE a.id = @depot_id",
                                new { depot_id = depot_id, lng = lng, lat = lat });
                        }
                        else
                        {
                            throw new ResultException(resulthtml.Html);
                        }
                    }

                }
            }

            return result;
        }

        /// <summary>
        /// 获取店铺的天气信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.city.weather.item.get", "获取店铺的天气信息")]
        public CloudDataEntity GetCityWeatherInfo()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {

            }

            return result;
        }

        /// <summary>
        /// 获取店铺信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.weixin.system.depot.item.get", "获取店铺信息")]
        public CloudDataEntity GetDepotInfo() 
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                var depot_id = self.Get("depot_id").Value;
                self.CheckStringParams("店铺编号", depot_id, true, 301);

                bool is_image = self.Get("is_image").ToBool();

                if (is_image)
                {
                    var data = db.QueryItem("SELECT image_data FROM dbo.b_depot_wximg WHERE depot_id = @depot_id",
                        new { depot_id = depot_id });

                    byte[] byteArray = (byte[])data.GetValue("image_data");
                    string base64Str = Convert.ToBase64String(byteArray);
                    result.Data = base64Str;
                }
                else 
                {
                    result.Data = JsonHelper.ModelToJson<DbObject>(db.QueryItem("SELECT CAST(id AS varchar(50)) AS depot_id,depotid,s_name AS depot_name FROM dbo.b_depot WHERE id = @depot_id",
                        new { depot_id = depot_id }));
                }
            }

            return result;
        }

        #region 扩展代码

        private string GetData(DbObject setting, string touser)
        {
            var mq_appid = ConfigHelper.GetValue("mq_appid");

            var cashier_appid = ConfigHelper.GetValue("cashier_appid");

            DbObject dataObj = new DbObject();
            dataObj.Set("touser", touser);

            DbObject miniprogram = new DbObject();
            miniprogram.Add("appid", cashier_appid);
            miniprogram.Add("path", "pages/Cloud_S998_Login/Blank/Blank");

            DbObject first = new DbObject();
            first.Set("value", ReplaceStr(setting.GetString("first")));
            first.Set("color", "#173177");

            DbObject keyword1 = new DbObject();
            keyword1.Set("value", ReplaceStr(setting.GetString("keyword1_data")));
            keyword1.Set("color", "#173177");

            DbObject keyword2 = new DbObject();
            keyword2.Set("value", ReplaceStr(setting.GetString("keyword2_data")));
            keyword2.Set("color", "#173177");

            DbObject keyword3 = new DbObject();
            keyword3.Set("value", ReplaceStr(setting.GetString("keyword3_data")));
            keyword3.Set("color", "#173177");

            DbObject keyword4 = new DbObject();
            keyword4.Set("value", ReplaceStr(setting.GetString("keyword4_data")));
            keyword4.Set("color", "#173177");

            DbObject remark = new DbObject();
            remark.Set("value", ReplaceStr(setting.GetString("remark_data")));
            remark.Set("color", "#173177");

            DbObject dataset = new DbObject();
            dataset.Set("first", first);
            dataset.Set("keyword1", keyword1);
            dataset.Set("keyword2", keyword2);
            dataset.Set("keyword3", keyword3);
            dataset.Set("keyword4", keyword4);
            dataset.Set("remark", remark);

            DbObject mp_template_msg = new DbObject();
            mp_template_msg.Set("appid", mq_appid);
            mp_template_msg.Set("template_id", setting.GetString("tm_id"));
            mp_template_msg.Set("url", "http://weixin.qq.com/download");
            mp_template_msg.Set("miniprogram", miniprogram);
            mp_template_msg.Set("data", dataset);

            dataObj.Set("mp_template_msg", mp_template_msg);

            return JsonHelper.ModelToJson<DbObject>(dataObj).Replace("\r\n", "");
        }

        private string ReplaceStr(string baseStr)
        {
            if (string.IsNullOrEmpty(baseStr))
            {
                return "";
            }
            else
            {
                return baseStr.Replace("##tm", self.GetDate.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }

        private static int SecureNext(int minValue, int maxValue)
        {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                rng.GetBytes(buffer);
                uint value = BitConverter.ToUInt32(buffer, 0);
                return minValue + (int)(value % (uint)(maxValue - minValue));
            }
        }

        #endregion

        /// <summary>
        /// 输入流转换为byte[]
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static byte[] StreamToBytes(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            int temp = stream.ReadByte();
            while (temp != -1)
            {
                bytes.Add((byte)temp);
                temp = stream.ReadByte();
            }
            return bytes.ToArray();
        }

        public static string wxJsApiParam { get; set; }
    }
}

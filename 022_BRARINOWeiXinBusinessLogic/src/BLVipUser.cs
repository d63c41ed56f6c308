/*
 * Serves the member-facing mini-program and WeChat calls for store members: registration and
 * binding, profile and history queries, stored-value recharge orders, points history and
 * points-for-ticket exchange. Each public method reads its inputs from this.self, opens its own
 * DbBase, and passes the work to DAVipUser and a few shared services such as DSVipUser,
 * BLPubWeixin and the form-audit classes. Recharge follows a fixed order of calls. Add creates an
 * unpaid record, EditBalanceOrderId attaches the payment order number, and AddSure, NotifySure or
 * GetVipUserIsCheck audit and credit it. Del removes a record that was never paid. A record is
 * credited only when its sure flag is still 0 and WeChat Pay reports the order as SUCCESS, so
 * repeated confirmation calls do not credit the same record twice.
 */
using System;
using System.Text;

using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using BRARINO.WeiXin.DataAccess;
using System.Collections;  //引用包
using Cloud.Public.Domain;
using Cloud.Public.BusinessLogic.domain;
using System.Data;

using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.DataService.BusinessLogic;

using Cloud.Public.BusinessLogic.webservice;
using Cloud.Public.Helper;
using Cloud.WeiXin.Entity.Business;
using Cloud.WeiXin.Entity;

namespace BRARINO.WeiXin.BusinessLogic
{        
    /// <summary>
    /// 业管会员接口
    /// </summary>
    [ApiAttr("微信会员业务管理")]
    public class BLVipUser : BaseBusiness
    {        
        #region 会员注册

        /// <summary>
        /// Registers a new member or binds a WeChat openid to an existing member found by phone
        /// number. All writes share one transaction, and Commit is reached only when no
        /// ResultException was thrown along the way. On success Tag is 1 and MessageInfo holds the
        /// success text in both branches.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.item.reg", "微信会员注册")]
        public CloudDataEntity Register()
        {
            string mobtel = this.self.Get("mobtel").Value;   //手机号码
            bool isedit = this.self.Get("isedit").ToBool();  //是否修改：true修改 false增加
            string verificode = this.self.Get("verificode").Value; //验证码
            string openid = this.self.Get("openid").Value;  //openid
            string nickname = this.self.Get("nickname").Value; //昵称
            string sex = this.self.Get("sex").Value; //性别
            string depot_id = this.self.Get("depot_id").Value; //门店id
            string birthday = this.self.Get("birthday").Value; //生日
            // Deployment settings: the operating user recorded as creator of new cards, the
            // fallback store, and a switch that decides whether the caller's store is used as-is.
            string Default_UserID = ConfigHelper.GetValue("Default_UserID");
            string Default_DepotID = ConfigHelper.GetValue("Default_DepotID");
            string is_Use_DepotID = ConfigHelper.GetValue("is_Use_DepotID");
            string depotid = null;


            // The nickname falls back to the phone number, so the account realname is never blank
            // when a phone number was supplied.
            if (nickname == "" || nickname == null)
            {
                nickname = mobtel;
            }
            string verificodes = null;
            // Some callers send the phone number under the key PhoneNumbers instead of mobtel.
            if (mobtel == null || mobtel == "")
            {
                mobtel = this.self.Get("PhoneNumbers").Value;
            }
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                db.BeginTransaction();
                DAVipUser da = new DAVipUser();

                // These checks run before any reads, so a missing openid, phone number or birthday
                // stops registration before the verification code is looked up.
                this.self.CheckStringParams("微信唯一标识", openid);
                this.self.CheckStringParams("手机号码", mobtel);
                this.self.CheckStringParams("会员生日", birthday);
                // The SMS code is skipped only when all three hold: the call is an edit, the
                // openid is already registered, and the stored phone number equals the submitted
                // one. Any new registration, new openid or changed phone number requires the code.
                // For example, an edit that changes the number from A to B still requires it.
                if (!isedit || !da.CheckVipRegister(db, openid) || da.getVipUserInfo(db, openid).GetString("mobtel") != mobtel)
                {
                    //进去redis库取验证码
                    using (RedisHelper redis = new RedisHelper())
                    {
                        AesHelp aesHelp = new AesHelp();
                        // The code is read from Redis under the AesHelp encoding of the phone
                        // number, so the code that stores it must use the same encoding for the
                        // key.
                        string keys = aesHelp.Eecode(mobtel);

                        verificodes = redis.GetString(keys);
                    }

                    // This is a plain string comparison with the submitted code. An expired or
                    // missing Redis entry gives a value that will not match a real submitted code.
                    if (verificodes != verificode)
                    {
                        throw new ResultException("验证码错误，请检查验证码是否正确！");
                    }
                }

                // Existing member branch: the phone number is already on file, so the openid is
                // bound to that record instead of creating a new card and account.
                if (da.CheckMobtel(db, mobtel))   //检查表体手机号是否有
                {
                    // An empty or null store id is rejected here. The later checks for an empty
                    // depot_id therefore never pass in either branch.
                    if (string.IsNullOrEmpty(depot_id))
                    {
                        throw new ResultException("请先绑定店铺！");
                    }
                    // Only the exact string "true" in configuration enables use of the caller's
                    // store. Any other value, including "True", takes the default-store path.
                    if (is_Use_DepotID == "true")
                    {
                        if (depot_id == "")
                        {
                            throw new ResultException("店铺为必填项！");
                        }
                        depotid = depot_id;

                    }
                    else
                    {
                        // The default store must exist even when the caller supplied its own
                        // store, because the lookup runs before the choice between them.
                        DataTable dtdepot = da.GetVipDepot(db, Default_DepotID);
                        if (dtdepot.Rows.Count == 0)
                        {
                            throw new ResultException("默认店铺不存在");
                        }
                        if (depot_id == "")
                        {
                            depotid = dtdepot.Rows[0]["depot_id"].ToString();
                        }
                        else
                        {
                            depotid = depot_id;
                        }
                    }
                    // Binding goes ahead only when CheckMobtelBindOpenid reports false for this
                    // phone number and openid pair. Otherwise the request is refused, so the
                    // number stays tied to its current WeChat account.
                    if (!da.CheckMobtelBindOpenid(db, mobtel, openid))
                    {
                        // Writes the openid, store, phone number and birthday onto the member
                        // found by phone number. The caller's depot_id is passed here, not the
                        // resolved depotid.
                        da.Update(db, openid, depot_id, mobtel, birthday);

                        DbObject blvipuser = da.getVipUserInfo(db, openid);//根据openid查询会员档案信息，判断是否完善资料

                        data.Tag = 1;
                        data.MessageInfo = "绑定成功！";
                    }
                    else
                    {
                        throw new ResultException("手机号已绑定另外的微信，为了保障信息安全，请联系客服后台更改！");
                    }
                }
                else
                {
                    // Two new ids are taken: id for the member card and Account_ID for the member
                    // account. Each record stores the other one (vip_account_id on the card,
                    // vipuser_id on the account) to link them.
                    string id = this.self.NewId;
                    string Account_ID = this.self.NewId;

                    // The configured default user must exist, because its username is written as
                    // the creator of both the card and the account.
                    DataTable dtUser = da.GetVipUser(db, Default_UserID);
                    if (dtUser.Rows.Count == 0)
                    {
                        throw new ResultException("默认微信操作用户不存在");
                    }
                    if (string.IsNullOrEmpty(depot_id))
                    {
                        throw new ResultException("请先绑定店铺！");

                    }
                    if (is_Use_DepotID == "true")
                    {
                        if (depot_id == "")
                        {
                            throw new ResultException("店铺为必填项！");
                        }
                        depotid = depot_id;

                    }
                    else
                    {
                        DataTable dtdepot = da.GetVipDepot(db, Default_DepotID);
                        if (dtdepot.Rows.Count == 0)
                        {
                            throw new ResultException("默认店铺不存在");
                        }
                        if (depot_id == "")
                        {
                            depotid = dtdepot.Rows[0]["depot_id"].ToString();
                        }
                        else
                        {
                            depotid = depot_id;
                        }
                    }

                    DbObject obj = new DbObject();
                    // The default member type comes first. It can be replaced below by a
                    // store-specific type, and without a default type the registration stops.
                    obj = da.GetVipType(db);   //根据表头参数取会员类型
                    if (obj.Count == 0)
                    {
                        throw new ResultException("默认微信VIP卡类型档案没有设置默认卡类型");
                    }

                    DbObject depot = da.SelDepot(db, depotid);
                    // Store settings are a JSON blob in paramjson. P1201 holds a comma-separated
                    // pair of codes naming the member type for members who join at this store.
                    string str = JsonHelper.JsonToDbObject(depot.GetString("paramjson")).GetString("P1201");              //取门店档案里的会员关联类型
                    if (str != null)
                    {
                        string[] g = str.Split(',');                                                                          //分割关联类型
                        // Only a value with exactly two parts replaces the default type. For
                        // example "A,B" queries GetVipTypeByCode with "A" and "B", while "A" or
                        // "A,B,C" keep the default type.
                        if (g.Length == 2)
                        {
                            obj = da.GetVipTypeByCode(db, g[0], g[1]);                                                        //根据code查询会员类型
                        }
                    }

                    // The card number is the phone number. The opening points, coins and balance
                    // come from the chosen type's p1001 to p1004 settings.
                    var kvs1 = new
                    {
                        id = id,
                        vip_status = 1,
                        code = mobtel,     //卡号取表体档案编号
                        status = 1,
                        vip_type_id = obj.GetString("id"),
                        vip_account_id = Account_ID,
                        accumulated_centum = obj.GetValue("p1001"),
                        accumulated_mcoin = obj.GetValue("p1002"),
                        mcoin = obj.GetValue("p1003"),
                        balance = obj.GetValue("p1004"),
                        cr_date = this.self.GetDate,
                        cr_userid = dtUser.Rows[0]["username"].ToString()
                    };
                    // The card is inserted before the account. Both rows use ids generated above,
                    // so either can reference the other inside the same transaction.
                    da.addcard(db, kvs1);//添加会员卡

                    // Locals named after the account columns they fill. Most stay null, so those
                    // columns are written as null.
                    string pwd = null;                                                                                        //"["pwd"]" 
                    string weixin_openid = openid;                                                                             //"["weixin_openid"]"
                    string realname = nickname;                                                                                //"["realname"]"
                    string sex2 = sex;                                                                                         //"["sex"]"
                    string e_code = null;                                                                                      //"["e_code"]"
                    string mailbox = null;                                                                                     //"["mailbox"]"
                    string names = null;                                                                                       //"["names"]"
                    string country = null;                                                                                     //"["country"]"
                    string province = null;                                                                                    //"["province"]"
                    string city = null;                                                                                        //"["city"]"
                    string district = null;                                                                                    //"["district"]"
                    string area = null;                                                                                        //"["area"]"
                    string village = null;                                                                                     //"["village"]"
                    string birthday2 = birthday;                                                                                   //"["birthday"]"
                    string depotname = null;                                                                                    //"["depot"]"
                    string empid = null;                                                                                       //"["empid"]"
                    // Reads an employee record for the resolved store, and its id becomes the
                    // account's employee_id.
                    DbObject empl = da.getEmploye(db, depotid);
                    // Maps the numeric sex code to the Chinese labels for undisclosed, male and
                    // female. Any other value, including empty, is stored unchanged.
                    switch (sex2)
                    {
                        case "0":
                            sex2 = "保密";
                            break;
                        case "1":
                            sex2 = "男";
                            break;
                        case "2":
                            sex2 = "女";
                            break;
                        default:
                            break;
                    }

                    // P1030 in the store settings supplies the value hashed into pwd2. When it is
                    // blank or whitespace the literal "123" is used, so pwd2 is never the hash of
                    // an empty string.
                    DbObject depot_params = JsonHelper.JsonToDbObject(depot.GetString("paramjson"));
                    string mc = depot_params.GetString("P1030");
                    string mcs = "";
                    if (string.IsNullOrWhiteSpace(mc))
                    {
                        mcs = "123";
                    }
                    else
                    {
                        mcs = mc;
                    }

                    // The account code comes from the form-numbering service for the
                    // Single_DAVipAccount form type, keyed by the default user and the new account
                    // id.
                    DASystemFormBill da2 = new DASystemFormBill();
                    // A new account starts with zero coins, points and balance and account_status
                    // 0. The opening values set above live on the card row.
                    var kvs2 = new
                    {
                        id = Account_ID,
                        status = 1,
                        code = da2.GetID(db, EnumFormType.Single_DAVipAccount, Default_UserID, Account_ID),
                        mobilephone = mobtel,
                        name = mobtel,
                        realname = realname,
                        vipuser_id = id,
                        depot_id = depotid,
                        viptype_id = obj.GetString("id"),
                        employee_id = empl.GetString("id"),
                        pwd = pwd,

                        account_mcoin = 0,
                        account_centum = 0,
                        account_balance = 0,
                        account_status = 0,
                        sex = sex2,
                        e_code = e_code,
                        mailbox = mailbox,
                        names = names,
                        country = country,
                        province = province,
                        city = city,
                        district = district,
                        area = area,
                        village = village,
                        birthday = birthday2,
                        weixin_openid = weixin_openid,
                        member_category = depotname,
                        empid = empid,
                        add_time = this.self.GetDate,
                        mana_name = dtUser.Rows[0]["username"],

                        pwd2 = Cloud.Public.Helper.MD5Helper.Encrypt32(mcs)
                    };
                    da.adduser(db, kvs2);//添加会员账户

                    // The registration gift reads GetVipType again rather than using obj. The
                    // gifted points (p1003) and the ticket settings therefore always come from the
                    // default type, even when P1201 selected another type.
                    DSVipUser dav = new DSVipUser(this.self.Params);
                    DbObject vipType = da.GetVipType(db);
                    dav.SetCentum(db, Account_ID, vipType.GetDecimal("p1003"), "注册赠送", "", "");
                    // When P1024 is set, the configured ticket is issued ticket_nums times, with
                    // at least one. For example, ticket_nums 0 gives one pass and 3 gives three
                    // passes. Each pass checks CheckVipTicketNums first, so passes that fail that
                    // check issue nothing.
                    bool iszs = vipType.GetBoolean("P1024");
                    if (iszs)
                    {
                        int nums = vipType.GetInt32("ticket_nums");
                        if (nums <= 0)
                        {
                            nums = 1;
                        }
                        for (int i = 1; i <= nums; i++)
                        {
                            if (da.CheckVipTicketNums(db, vipType.GetString("ticket_id")))
                            {
                                dav.SetTicket(db, Account_ID, vipType.GetString("ticket_id"));
                            }
                        }
                    }


                    //添加会员类型调整记录
                    db.Execute(@"
INSERT INTO vip_type_change_log(id,vipuser_id,old_viptype_id,new_viptype_id,cr_date,cr_name,comment)
SELECT dbo.func_id(),@vipuser_id,@viptype_id,@toviptype_id,@cr_date,'初始开卡','初始开卡'"
                    , new { vipuser_id = Account_ID, viptype_id = obj.GetString("id"), toviptype_id = obj.GetString("id"), cr_date = this.self.GetDate });
                    data.Tag = 1;
                    data.MessageInfo = "绑定成功！";
                }
                // Single commit point for both branches. Any exception thrown earlier leaves
                // Commit unreached.
                db.Commit();

            }
            return data;
        }

        /// <summary>
        /// Reports whether a member is already registered under the given openid, as decided by
        /// DAVipUser.CheckVipRegister.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.item.check", "检查微信会员注册")]
        public bool CheckVipRegister()
        {
            using (DbBase db = this.self.GetDbBase())
            {

                string openid = this.self.Get("openid").Value;
                DAVipUser da = new DAVipUser();
                if (da.CheckVipRegister(db, openid))
                {
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region 会员信息查询
        /// <summary>
        /// Returns the member account rows for the openid as JSON in Data.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.item.get", "微信会员信息查询")]
        public CloudDataEntity GetVipInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
         
            using (DbBase db = this.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                BLPubWeixin bl = new BLPubWeixin();
                string openid = this.self.Get("openid").Value;//openid
                this.self.CheckStringParams("微信唯一标识不能为空！", openid);

                // The member id lookup does not feed the query below. GetVipInfo is queried
                // directly by openid.
                string vipuser_id = bl.getVipuserByWeixinopenid(db, openid).GetString("id");     //根据微信标识查询会员id
                DbArray array = da.GetVipInfo(db, openid);     //查询会员账户信息
                data.Data = JsonHelper.ModelToJson<DbArray>(array);
            }
            return data;
        }
        #endregion

        #region 会员消费记录
        /// <summary>
        /// Returns the member's consumption records between startTime and endTime as JSON.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.record.get", "查询会员的消费记录")]
        public CloudDataEntity GetVipRecordInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                string openid = this.self.Get("openid").Value;//openid
                this.self.CheckStringParams("微信唯一标识不能为空！", openid);
                // The time range is converted with ToDateTime. How a missing or malformed value
                // converts depends on that helper.
                DateTime startTime = this.self.Get("startTime").ToDateTime();
                DateTime endTime = this.self.Get("endTime").ToDateTime();
                DAVipUser da = new DAVipUser();
                DbArray array = da.GetVipRecordInfo(db, openid, startTime, endTime);
                data.Data = JsonHelper.ModelToJson<DbArray>(array);
            }
            return data;
        }
        #endregion

        #region 会员消费详情
        /// <summary>
        /// Returns the line items of a consumption record. The whole request parameter set is
        /// passed through to the data layer for filtering.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.recordsub.get", "查询会员的消费明细记录")]
        public CloudDataEntity GetVipRecordSubInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                DbArray array = da.GetVipRecordSubInfo(db, this.self.Params);
                foreach (DbObject item in array)
                {
                    // Turns each stored image file name into a full address. For example "a.jpg"
                    // becomes the UpdateUrl setting followed by "/UploadFiles/styleimage/a.jpg".
                    // An empty name yields just the folder path.
                    item.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + @"/UploadFiles/styleimage/" + item.GetString("image_url"));
                }
                data.Data = JsonHelper.ModelToJson<DbArray>(array);
            }
            return data;
        }
        #endregion

        #region 会员收款方式详情
        /// <summary>
        /// Returns the payment-method lines of a retail record. Filtering comes from the full
        /// parameter set, not only from the id read above.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.skfs.get", "查询会员的收款方式明细记录")]
        public CloudDataEntity GetVipRecordSkfsInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {

                string id = this.self.Get("id").Value;//零售id                
                DAVipUser da = new DAVipUser();
                DbArray array = da.GetVipRecordSkfsInfo(db, this.self.Params);
                data.Data = JsonHelper.ModelToJson<DbArray>(array);
            }
            return data;
        }
        #endregion

        #region 保存用户资料
        /// <summary>
        /// Saves the member's editable profile fields for the given openid. The set of columns
        /// written depends on two conditions, giving four parameter shapes.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.iten.save", "保存用户记录")]
        public CloudDataEntity SaveUserInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                string openid = this.self.Get("openid").Value;
                this.self.CheckStringParams("微信唯一标识不能为空！", openid);
                string userTouXiang = this.self.Get("photoimg").Value;//用户头像
                string userName = this.self.Get("userName").Value;//用户姓名
                string sex = this.self.Get("sex").Value;  //性别
                string birthday = this.self.Get("birthday").Value;//生日
                string region = this.self.Get("region").Value;//所在地区
                string mailbox = this.self.Get("mailbox").Value;//邮箱
                string password = this.self.Get("password").Value;//登录密码
                DAVipUser da = new DAVipUser();
                // When CheckBirthday is false the birthday is still editable and is included in
                // the update. When it is true the birthday is left out, so it cannot be changed
                // once CheckBirthday reports true.
                if (!da.CheckBirthday(db, openid))
                {
                    //生日是可修改的！ 固要对密码进行判断
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        //为空不保存完善密码
                        var parameter = new
                        {
                            photoimg = userTouXiang,
                            userName = userName,
                            sex = sex,
                            birthday = birthday,
                            region = region,
                            mailbox = mailbox
                        };                        
                        // Tag is 1 only when exactly one row was updated. No match or several
                        // matches give 0.
                        int result = da.SaveUserInfo(db, parameter, openid);
                        if (result == 1)
                        {
                            data.Tag = 1;
                        }
                        else
                        {
                            data.Tag = 0;
                        }
                    }
                    else
                    {
                        /* 
                     * 不为空保存完善密码
                     */
                        var parameter = new
                        {
                            photoimg = userTouXiang,
                            userName = userName,
                            sex = sex,
                            birthday = birthday,
                            region = region,
                            mailbox = mailbox,
                            password = Cloud.Public.Helper.MD5Helper.Encrypt32(password)//要经过MD5加密
                        };
                        int result = da.SaveUserInfo(db, parameter, openid);
                        if (result == 1)
                        {
                            data.Tag = 1;
                        }
                        else
                        {
                            data.Tag = 0;
                        }
                    }
                }
                else
                {
                    /* 
                     * 生日是不可修改的！固
                     */
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        //为空不保存完善密码
                        var parameter = new
                        {
                            photoimg = userTouXiang,
                            userName = userName,
                            sex = sex,
                            region = region,
                            mailbox = mailbox
                        };
                        // Same result rule as the other branches: Tag is 1 only when exactly one
                        // row was updated.
                        int result = da.SaveUserInfo(db, parameter, openid);
                        if (result == 1)
                        {
                            data.Tag = 1;
                        }
                        else
                        {
                            data.Tag = 0;
                        }
                    }
                    else
                    {
                        /* 
                        * 不为空保存完善密码
                        */
                        var parameter = new
                        {
                            photoimg = userTouXiang,
                            userName = userName,
                            sex = sex,
                            region = region,
                            mailbox = mailbox,
                            password = Cloud.Public.Helper.MD5Helper.Encrypt32(password)//要经过MD5加密
                        };
                        int result = da.SaveUserInfo(db, parameter, openid);
                        if (result == 1)
                        {
                            data.Tag = 1;
                        }
                        else
                        {
                            data.Tag = 0;
                        }
                    }
                }

            }
            return data;
        }
        #endregion

        #region 储值记录
        /// <summary>
        /// Returns the member's stored-value (recharge) history for the openid as JSON.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.balance.get","查询会员的储值记录")]
        public CloudDataEntity GetVipBalanceRecordInfo()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                string openid = this.self.Get("openid").Value;
                this.self.CheckStringParams("微信唯一标识不能为空！", openid);
                DAVipUser da = new DAVipUser();
                DbArray array = da.GetVipBalanceRecordInfo(db, openid);
                data.Data = JsonHelper.ModelToJson<DbArray>(array);
            }
            return data;
        }
        #endregion

        #region 充值方案查询
        /// <summary>
        /// Lists the recharge plans available to the member's card type. The member is found by
        /// openid and their viptype_id selects the plans.
        /// </summary>
        [ApiAttr("business.weixin.viprecharge.balance.list.get","小程序按会员卡类型获取有效充值方案")]
        public CloudDataEntity GetBalanceList()
        {
            CloudDataEntity data = new CloudDataEntity();
            BLPubWeixin bl = new BLPubWeixin();
            string weixin_openid = base.self.Get("weixin_openid").Value;
            base.self.CheckStringParams("微信唯一标识不能为空！", weixin_openid);
            using (DbBase db = base.self.GetDbBase())
            {                
                DbObject vipuser = bl.getVipuserByWeixinopenid(db, weixin_openid);        
                DAVipUser da = new DAVipUser();                
                DbArray array = da.getBalanceList(db, vipuser.GetString("viptype_id"));
                data.Data = JsonHelper.ModelToJson<DbArray>(array);
            }
            return data;
        }
        #endregion

        #region 会员充值-空单
        /// <summary>
        /// First step of a mini-program recharge: creates an unpaid, unaudited recharge record from
        /// the chosen plan and returns its id in Data. That id is later passed to
        /// EditBalanceOrderId, Del or the confirmation calls.
        /// </summary>
        [ApiAttr("business.weixin.vip.balance.add", "小程序会员充值-空单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase factory = base.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                DASystemFormBill dasystemformbill = new DASystemFormBill();
                BLPubWeixin bl = new BLPubWeixin();

                string id = base.self.Get("id").Value;              //方案id
                string weixin_openid = base.self.Get("weixin_openid").Value;
                base.self.CheckStringParams("微信唯一标识不能为空！", weixin_openid);
                DbObject buldata = da.getVipBalanceproById(factory, id);
                // The plan is checked before the transaction starts, so an unknown or expired plan
                // fails without opening one.
                if (buldata==null)throw new Exception("未找到该充值方案或充值方案已失效");
                factory.BeginTransaction();
                DbObject vipuser = bl.getVipuserByWeixinopenid(factory, weixin_openid);
                string cOde = base.self.NewId;
                // The header starts with status 0 and sh_state 0 (not yet audited). The cz_code
                // payment order number is not set here and is added later by EditBalanceOrderId or
                // GetVipUserIsCheck.
                var parameter = new
                {
                    id = cOde,     //充值id
                    print_times = 0,
                    org_id = vipuser.GetString("depot_id"),
                    code = dasystemformbill.GetID(factory, EnumFormType.Single_DAVipBalance, "0000", cOde),
                    type_code = enum_vip_balance_d_type.App,
                    date = this.self.GetDate,
                    comment = "小程序充值",
                    real_comment = "会员：" + vipuser.GetString("vipcode") + "充值",
                    cr_date = this.self.GetDate,
                    cr_name = "微信小程序",
                    sh_state = 0,
                    status = 0
                };
                base.self.CheckStringParams("单据编号", parameter.id);
                da.add(factory, parameter);
                // Detail row: Amount is the plan's card_sums and give_amount is its card_way. Both
                // are copied at creation time, so later plan edits do not change this record.
                var parameter1 = new
                {
                    id = base.self.NewId,  //详细id
                    balance_id = cOde,      //储值记录id
                    recharge_id = id,      //方案id
                    vipuser_id = vipuser.GetString("id"),//会员id
                    Amount = buldata.GetDecimal("card_sums"),//储值金额
                    give_amount = buldata.GetDecimal("card_way"), //赠送金额
                    cr_date = this.self.GetDate,
                    cr_name = "微信小程序"
                };
                da.addsub(factory, parameter1);

                // Refreshes the summary figures of the new record inside the same transaction,
                // before Commit.
                BLRefreshSummary bLRefreshSummary = new BLRefreshSummary();
                bLRefreshSummary.RefreshVipBalanceRecord(factory, cOde);
                factory.Commit();
                data.Success = true;
                data.Data = cOde;
            }
            return data;
        }
        #endregion

        #region 会员充值-存储微信支付单号
        /// <summary>
        /// Attaches a WeChat Pay order number to a recharge record. It refuses when that order
        /// number is already on a different record, so one payment cannot be claimed by two
        /// records.
        /// </summary>
        [ApiAttr("business.weixin.vip.balance.edit", "存储微信支付单号")]
        public CloudDataEntity EditBalanceOrderId()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                DASystemFormBill dasystemformbill = new DASystemFormBill();
                string id = base.self.Get("id").Value;              //传充值单号id
                string cz_code = base.self.Get("cz_code").Value;
                DbObject used = da.GetVipBalanceByCzCode(db, cz_code);
                if (used.Count > 0 && used.GetString("id") != id)
                {
                    data.Success = false;
                    data.MessageInfo = "交易号不匹配";
                    return data;
                }
                // The update runs without a transaction and its row count is not checked, so
                // Success is true even when no record had this id.
                int num = da.UpdateVipBalanceCzid(db, id, cz_code);
                data.Success = true;
                return data;
            }
        }

        #endregion

        #region 会员充值-删除空单
        /// <summary>
        /// Deletes an unpaid recharge record. The detail rows are deleted only after the header
        /// delete affected at least one row.
        /// </summary>
        [ApiAttr("business.weixin.vip.balance.del", "小程序会员充值-删除空单")]
        public CloudDataEntity Del()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase factory = base.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                DASystemFormBill dasystemformbill = new DASystemFormBill();

                string cOde = base.self.Get("id").Value;              //充值id
                // The two deletes are separate calls without a transaction around them.
                int result = da.Del(factory, cOde);
                if (!(result > 0))
                {
                    data.Success = false;
                    data.MessageInfo = "删除空单失败";
                    return data;
                }
                da.Delsub(factory, cOde);
                data.Success = true;
                return data;
            }
        }
        #endregion

        #region 小程序会员充值-成功
        /// <summary>
        /// Confirms a recharge after payment. Crediting happens only when the order number is on
        /// record, belongs to the given id, the record is not yet confirmed (sure is 0) and WeChat
        /// Pay reports SUCCESS. In every other case the call commits and returns Success true
        /// without changing anything.
        /// </summary>
        [ApiAttr("business.weixin.vip.balance.sure", "小程序会员充值-成功")]
        public CloudDataEntity AddSure()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase factory = base.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                DASystemFormBill dasystemformbill = new DASystemFormBill();


                string cOde = base.self.Get("id").Value;              //充值id
                string cz_code = base.self.Get("cz_code").Value;
                factory.BeginTransaction();
                //先查询数据库是不是已经审核过,根据交易单号查询
                DbObject check = da.GetVipBalanceByCzCode(factory, cz_code);
                if (check.Count > 0 && check.GetString("id") == cOde)
                {
                    // The sure flag makes repeated calls harmless: once the record is confirmed
                    // this branch is skipped. The remote payment query runs only when sure is
                    // still 0.
                    if (check.GetInt32("sure") == 0 && IsWeiXinPaid(cz_code))
                    {
                        // Audit input: the record id, today's date and a fixed comment. The
                        // auditor is the fixed mini-program identity set below.
                        DbObject parameter3 = new DbObject
                        {
                            { "id", cOde },
                            { "date", base.self.GetDate },
                            { "comment", "小程序充值" }
                        };
                        //实例化审核
                        FormChksureEntity m = new FormChksureEntity(parameter3);
                        m.userid = "0000";
                        m.username = "微信小程序";
                        BLFormChksureVipBalanceRecord bLFormChksureBaseVipBalanceRecord = new BLFormChksureVipBalanceRecord(m);
                        // Chksure must come before Sure, and both run before the balance update,
                        // so the balance is credited only for a record that has been audited.
                        bLFormChksureBaseVipBalanceRecord.Chksure(factory);
                        bLFormChksureBaseVipBalanceRecord.Sure(factory);

                        //会员余额更新
                        BLVipAccountDomain bLVipAccountDomain = new BLVipAccountDomain(this.self.Params);
                        // Adds the recharged and gifted amounts to the member balance, inside the
                        // same transaction as the audit.
                        bLVipAccountDomain.VipBalanceRecordSure(factory, cOde);
                    }
                }
                factory.Commit();
                data.Success = true;
                return data;
            }
        }
        #endregion

        #region 会员积分流水
        /// <summary>
        /// Returns the member's points ledger. The member id is resolved from the openid first.
        /// </summary>
        [ApiAttr("business.weixin.vip.account.records.get", "小程序获取积分流水")]
        public CloudDataEntity GetVipAccountRecord()
        {
            CloudDataEntity data = new CloudDataEntity();
            BLPubWeixin bl = new BLPubWeixin();
            string weixin_openid = base.self.Get("weixin_openid").Value;
            base.self.CheckStringParams("微信唯一标识不能为空！", weixin_openid);
            using (DbBase db = base.self.GetDbBase())
            {
                DbObject vipId = bl.getVipuserByWeixinopenid(db, weixin_openid);
                DAVipUser da = new DAVipUser();
                DbArray array = da.getVipAccountRecords(db, vipId.GetString("id"));
                data.Data = JsonHelper.ModelToJson<DbArray>(array);
            }
            return data;
        }
        #endregion

        #region 小程序根据手机号判断新老会员
        /// <summary>
        /// Returns the member record for a phone number when it exists. For an unknown number Data
        /// is left unset, and the caller treats that as a new member.
        /// </summary>
        [ApiAttr("business.weixin.vip.get", "小程序根据手机号判断新老会员")]
        public CloudDataEntity GetVipInfoByMobtel()
        {
            CloudDataEntity data = new CloudDataEntity();
            BLPubWeixin bl = new BLPubWeixin();
            string mobtel = base.self.Get("mobtel").Value;
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                if (da.CheckMobtel(db, mobtel))
                {         //如果查询到该数据，直接返回！
                    DbObject dbObject = bl.getVipuserByMobtel(db, mobtel);
                    data.Data = JsonHelper.ModelToJson<DbObject>(dbObject);
                }
            }
            return data;
        }
        #endregion

        #region 检查用户是否支付成功
        /// <summary>
        /// Polls WeChat Pay until the order with this number is paid, then links and credits the
        /// recharge record. It checks up to 60 times, so with the 5-second waits it can block the
        /// request for about five minutes before returning.
        /// </summary>
        [ApiAttr("business.weixin.vip.balance.ischeck", "检查用户是否支付成功")]
        public CloudDataEntity GetVipUserIsCheck()
        {
            CloudDataEntity data = new CloudDataEntity();

            string id = base.self.Get("id").Value;

            // The payment order number arrives under the key orderid, but is used as cz_code.
            string cz_code = base.self.Get("orderid").Value;    //支付单号 传wx_code。

            //查询微信支付是否成功
            WeiXinAppEntity app = new WeiXinAppEntity();
            app.COMPANY = ConfigHelper.GetValue("wx_COMPANY");
            app.ATTACH = ConfigHelper.GetValue("wx_ATTACH");
            app.APPID = ConfigHelper.GetValue("weincode_appid");
            app.MCHID = ConfigHelper.GetValue("wx_MCHID");
            app.KEY = ConfigHelper.GetValue("wx_KEY");
            app.APPSECRET = ConfigHelper.GetValue("wx_APPSECRET");
            app.SSLCERT_PATH = ConfigHelper.GetValue("wx_SSLCERT_PATH");
            app.SSLCERT_PASSWORD = ConfigHelper.GetValue("wx_SSLCERT_PASSWORD");
            app.NOTIFY_URL = ConfigHelper.GetValue("wx_NOTIFY_URL");
            app.IP = ConfigHelper.GetValue("wx_IP");
            app.PROXY_URL = ConfigHelper.GetValue("wx_PROXY_URL");
            app.REPORT_LEVENL = 0;      //设置错误上报等级
            app.LOG_LEVENL = 0;         //设置日志等级 
            for (int i = 0; i < 60; i++)
            {
                string queryPay = SelectPay.Run(app, "", cz_code); //查询订单详情

                // trade_state is read from the JSON answer of the order query.
                string resulttrade_state = JsonHelper.JsonToDbObject(queryPay).GetString("trade_state");//取出订单状态
                if (resulttrade_state == "CLOSED")
                {
                }
                else if (resulttrade_state == "PAYERROR")
                {
                }
                else if (resulttrade_state == "NOTPAY")
                {
                    // Unpaid orders and unlisted states wait 5 seconds before the next query.
                    System.Threading.Thread.Sleep(5000);
                }
                else if (resulttrade_state == "SUCCESS")
                {
                    //在这里把修改数据库的信息
                    using (DbBase db = base.self.GetDbBase())
                    {

                        DAVipUser da = new DAVipUser();
                        DASystemFormBill dasystemformbill = new DASystemFormBill();

                        //已经支付成功，更新数据库信息


                        db.BeginTransaction();

                        // Both lookups run inside the transaction so the checks below see the same
                        // data that is then written.
                        DbObject balance = da.GetVipBalanceById(db, id);
                        DbObject used = da.GetVipBalanceByCzCode(db, cz_code);
                        // Rejects the order when its number is already on another record, or when
                        // this record already holds a different number. Either case rolls back and
                        // returns a mismatch message.
                        if ((used.Count > 0 && used.GetString("id") != id) || (!string.IsNullOrEmpty(balance.GetString("cz_code")) && balance.GetString("cz_code") != cz_code))
                        {
                            db.Rollback();
                            data.Success = false;
                            data.MessageInfo = "交易号不匹配";
                            return data;
                        }
                        // The order number is written only when the record has none yet. A record
                        // that already holds this same number skips the write.
                        if (balance.GetString("cz_code") == "")
                        {
                            int num = da.UpdateVipBalanceCzid(db, id, cz_code);
                            if (num <= 0)
                            {
                                db.Rollback();
                                data.Success = false;
                                data.MessageInfo = "插入交易号失败";
                                return data;
                            }
                        }

                        // The sure flag keeps this idempotent, so a record confirmed earlier (for
                        // example by NotifySure) is not credited again.
                        if (balance.GetInt32("sure") == 0)
                        {
                            DbObject parameter3 = new DbObject
                            {
                                { "id", id },
                                { "date", base.self.GetDate },
                                { "comment", "小程序充值" }
                            };
                            //实例化审核
                            FormChksureEntity m = new FormChksureEntity(parameter3);
                            m.userid = "0000";
                            m.username = "微信小程序";
                            BLFormChksureVipBalanceRecord bLFormChksureBaseVipBalanceRecord = new BLFormChksureVipBalanceRecord(m);
                            // Same order as in AddSure: Chksure, then Sure, then the balance
                            // update, all in one transaction.
                            bLFormChksureBaseVipBalanceRecord.Chksure(db);
                            bLFormChksureBaseVipBalanceRecord.Sure(db);

                            //会员余额更新
                            BLVipAccountDomain bLVipAccountDomain = new BLVipAccountDomain(this.self.Params);
                            bLVipAccountDomain.VipBalanceRecordSure(db, id);
                        }
                        db.Commit();
                        data.Success = true;
                    }

                    // Stops polling after the first SUCCESS, whether or not the record was
                    // credited in this call.
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(5000);
                }
            }
            return data;

        }
        #endregion

        #region 小程序会员充值-成功回调检查
        /// <summary>
        /// Payment callback path: finds the recharge record by its order number alone and credits
        /// it when it is unconfirmed and WeChat Pay reports SUCCESS. Unknown numbers and confirmed
        /// records commit with no changes and still return Success true.
        /// </summary>
        [ApiAttr("business.weixin.vip.balance.notify", "小程序会员充值-成功回调检查")]
        public CloudDataEntity NotifySure()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase factory = base.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                DASystemFormBill dasystemformbill = new DASystemFormBill();               
                string cz_code = base.self.Get("cz_code").Value;                           
                factory.BeginTransaction();
                //先查询数据库是不是已经审核过,根据交易单号查询
                DbObject check = da.GetVipBalanceByCzCode(factory, cz_code);
                if (check.Count > 0)
                {
                    if (check.GetInt32("sure") == 0 && IsWeiXinPaid(cz_code))
                    {
                        DbObject parameter3 = new DbObject
                        {
                            { "id", check.GetString("id") },
                            { "date", base.self.GetDate },
                            { "comment", "小程序充值" }
                        };
                        //实例化审核
                        FormChksureEntity m = new FormChksureEntity(parameter3);
                        m.userid = "0000";
                        m.username = "微信小程序";
                        BLFormChksureVipBalanceRecord bLFormChksureBaseVipBalanceRecord = new BLFormChksureVipBalanceRecord(m);
                        // Same order as the other confirmation paths: Chksure, then Sure, then the
                        // balance update.
                        bLFormChksureBaseVipBalanceRecord.Chksure(factory);
                        bLFormChksureBaseVipBalanceRecord.Sure(factory);

                        //会员余额更新
                        BLVipAccountDomain bLVipAccountDomain = new BLVipAccountDomain(this.self.Params);
                        bLVipAccountDomain.VipBalanceRecordSure(factory, check.GetString("id"));
                    }
                }
                factory.Commit();
                data.Success = true;
                return data;
            }
        }
        #endregion

        /// <summary>
        /// 向微信支付查询订单是否已支付成功
        /// </summary>
        private static bool IsWeiXinPaid(string cz_code)
        {
            // An empty order number returns false without calling WeChat Pay.
            if (string.IsNullOrEmpty(cz_code))
            {
                return false;
            }
            WeiXinAppEntity app = new WeiXinAppEntity();
            app.COMPANY = ConfigHelper.GetValue("wx_COMPANY");
            app.ATTACH = ConfigHelper.GetValue("wx_ATTACH");
            app.APPID = ConfigHelper.GetValue("weincode_appid");
            app.MCHID = ConfigHelper.GetValue("wx_MCHID");
            app.KEY = ConfigHelper.GetValue("wx_KEY");
            app.APPSECRET = ConfigHelper.GetValue("wx_APPSECRET");
            app.SSLCERT_PATH = ConfigHelper.GetValue("wx_SSLCERT_PATH");
            app.SSLCERT_PASSWORD = ConfigHelper.GetValue("wx_SSLCERT_PASSWORD");
            app.NOTIFY_URL = ConfigHelper.GetValue("wx_NOTIFY_URL");
            app.IP = ConfigHelper.GetValue("wx_IP");
            app.PROXY_URL = ConfigHelper.GetValue("wx_PROXY_URL");
            app.REPORT_LEVENL = 0;
            app.LOG_LEVENL = 0;
            // The order is queried by the second argument (the order number), with the first
            // argument empty. Only the exact state SUCCESS counts as paid, and every other state
            // returns false.
            string queryPay = SelectPay.Run(app, "", cz_code);
            return JsonHelper.JsonToDbObject(queryPay).GetString("trade_state") == "SUCCESS";
        }

        #region 会员消费记录-订单查询(分页查询)
        /// <summary>
        /// Returns one page of the member's retail orders. Filters come from the request parameters
        /// and the page index from pageindex.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.retail.page.get", "分页查询会员的消费记录")]
        public CloudDataEntity QueryRetailInfo()
        {
            DAVipUser da = new DAVipUser();
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DbPageTable table = new DbPageTable();
                // The page size comes from configuration. A missing or non-numeric PageSize makes
                // int.Parse throw before the query runs.
                int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
                table.PageIndex = base.self.Get("pageindex").ToInt32();
                table = da.QueryRetailInfo(db, table, this.self.Params);
                data.Data = table.ToJson();
                // RecordCount is returned as a page count, rounded up. For example 45 rows with
                // PageSize 20 give (45 + 19) / 20 = 3.
                data.RecordCount = (table.RecordCount + pageSize - 1) / pageSize;
            }
            return data;
        }
        #endregion
        #region 会员储值记录-订单查询(分页查询)
        /// <summary>
        /// Returns one page of the member's recharge records, built through a temporary table.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.balance.page.get", "分页查询会员的储值记录")]
        public CloudDataEntity QueryBalanceInfo()
        {
            DAVipUser da = new DAVipUser();
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
              
                DbPageTable table = new DbPageTable();
                int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
                table.PageIndex = base.self.Get("pageindex").ToInt32();  
           
                // The temporary table must be filled before the page query, because
                // QueryBalanceInfo reads from it rather than from the request parameters.
                string tempTable = base.self.GetTempTable;
                da.InsertBalanceInfoTemp(db, base.self.Params, tempTable);
                table = da.QueryBalanceInfo(db, table, tempTable);
                data.Data = table.ToJson();
                // As in the other paged queries, RecordCount holds the page count rounded up, not
                // the row count.
                data.RecordCount = (table.RecordCount + pageSize - 1) / pageSize;
            }
            return data;
        }
        #endregion
        #region 会员积分记录-订单查询(分页查询)
        /// <summary>
        /// Returns one page of points records for the member found by weixin_openid.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.centum.page.get", "分页查询会员的积分记录")]
        public CloudDataEntity QueryCentumInfo()
        {
            DAVipUser da = new DAVipUser();
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                BLPubWeixin bl = new BLPubWeixin();
                string openid = base.self.Get("weixin_openid").Value;
                base.self.CheckStringParams("微信唯一标识不能为空！", openid);
                DbObject id = bl.getVipuserByWeixinopenid(db, openid);

                DbPageTable table = new DbPageTable();
                int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));
                table.PageIndex = base.self.Get("pageindex").ToInt32();
                // The resolved member id is passed separately, alongside the other request
                // parameters.
                table = da.QueryCentumInfo(db, table, this.self.Params, id.GetString("id"));
                data.Data = table.ToJson();
                // RecordCount is the page count, computed with the same rounded-up division.
                data.RecordCount = (table.RecordCount + pageSize - 1) / pageSize;
            }
            return data;
        }
        #endregion

        #region 根据会员的积分查询可兑换的卡券
        /// <summary>
        /// Returns the points-for-ticket exchange plans that apply to the request parameters, as
        /// JSON.
        /// </summary>
        [ApiAttr("business.weixin.exchange.data.get", "查询会员有效积分换券方案")]
        public CloudDataEntity GetTickChangeSet()
        {
            CloudDataEntity data = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                DbArray array = da.GetTickChangeSet(db, this.self.Params);

                data.Data = JsonHelper.ModelToJson<DbArray>(array);
            }
            return data;
        }
        #endregion

        #region 积分换券
        /// <summary>
        /// Exchanges member points for a ticket. It returns nothing, and problems are reported only
        /// by throwing.
        /// </summary>
        [ApiAttr("business.weixin.exchange.ticket.set", "会员积分兑换券")]
        public void CentumTicket()
        {
            string vipuser_id = base.self.Get("vipuser_id").Value;
            base.self.VarIsEmpty("会员", vipuser_id);
            string vipticket_change_id = base.self.Get("vipticket_change_id").Value;
            base.self.VarIsEmpty("兑换券", vipticket_change_id);
            string ticket_id = base.self.Get("ticket_id").Value;
            base.self.VarIsEmpty("兑换券", vipticket_change_id);

            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser da = new DAVipUser();
                DSVipUser dav = new DSVipUser(base.self.Params);
                // Loads the exchange plan for its points cost and the member account for its
                // current points.
                DbObject chenage = da.GetTicketChange(db, vipticket_change_id);
                DbObject account = da.GetVipAccount(db, vipuser_id);

                // The balance check runs before the transaction starts. Equal balances pass: 200
                // points against a plan cost of 200 is allowed and leaves 0.
                if (account.GetDecimal("centum") < chenage.GetDecimal("centum"))
                {
                    throw new ResultException("会员积分小于兑换积分！");
                }
                db.BeginTransaction();
                // The ticket is issued and the points are deducted in one transaction. The
                // deduction passes the plan cost as a negative amount, for example -200.
                dav.SetTicket(db, vipuser_id, ticket_id);

                dav.SetCentum(db, vipuser_id, -1 * chenage.GetDecimal("centum"), "积分换券", "", "");
                db.Commit();
            }
        }
        #endregion

       
    }

}

/*
 * Handles member (VIP) records for the business API: registration, editing, status and password
 * changes, deletion, lookups, paged reports, batch upgrades and store transfers, and exchanging
 * points for coupons. Each public endpoint reads its input from base.self (request parameters,
 * GetDbObject or GetDbArray) and opens its own DbBase for the call. Row work is delegated to
 * DAVipUser, DSVipUser and related data classes, and multi-step writes are wrapped in
 * BeginTransaction/Commit. After most writes the request parameters are pushed to the vip queue
 * through ProducterHelper.SendRabbitMQ. QueryBaseItem can first resolve a scanned code against an
 * external CDP service through the Cdp* helpers at the end, creating a missing local member with
 * CdpVipAdd. Point-for-coupon SMS text is built from stored templates by GetAllSubstring and
 * SendSmsPublic.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.Entity;
using Cloud.Public.Helper;
using Cloud.Public.BusinessLogic.tools;
using F100CDPSDK;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.fields;
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.ALiYun.Entity.ManDao;
using F100NextSDK;
using BRARINO.Vip.DataAccess;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// Business endpoint class. Each public method tagged with an ApiAttr route is an entry point
    /// that reads its arguments from base.self and returns nothing, a CloudDataEntity or a
    /// DbObject. The class keeps no instance fields, so every call builds its own
    /// DAVipUser/DSVipUser helpers and database connection.
    /// </summary>
    [ApiAttr("业务管理-会员管理-业务处理")]
    public class BLVipUser : BaseBusiness
    {
        /// <summary>
        /// Sets vip_user.states for one member. The id comes from the posted object and the new
        /// state from the request parameter states. System parameter P1009028 must be on and the
        /// member row must still exist, otherwise a message is raised through ShowRaiseMessage. The
        /// new state is written by DAVipUser.edituser keyed by id, and the request parameters are
        /// then queued for that id.
        /// </summary>
        [ApiAttr("business.vipuser.item.states.edit", "修改会员状态")]
        public void EditStates()
        {
            DbObject dbobj = base.self.GetDbObject;
            string id = dbobj.GetString("id");
            using (DbBase db = base.self.GetDbBase())
            {
                // P1009028 gates the whole status change and is read from the system parameters,
                // not from the store's parameters.
                if (!base.self.SystemParams.GetBoolean("P1009028"))
                {
                    base.self.ShowRaiseMessage("参数控制不允许停用顾客档案！");
                }
                // Re-reads the row, so a member deleted elsewhere since the client loaded its list
                // gets the refresh message instead of an update that matches nothing.
                DbObject vipInfo = db.QueryItem("select * from vip_user where id = @id", new { id = id });
                if (vipInfo.IsEmpty())
                {
                    base.self.ShowRaiseMessage("会员资料已删除，请刷新数据！");
                }
                // states comes from the request parameters through Get, while id came from the
                // posted object; AsInt32 turns the parameter text into the stored integer.
                int states = base.self.Get("states").AsInt32;
                DAVipUser dAVipUser = new DAVipUser();
                dAVipUser.edituser(db, new
                {
                    states = states,
                },id);
                #region 推送队列
                // Serializes base.self.Params to JSON and back into a CloudParamEntity and queues
                // it on vip_queue with the member id under the key "id". This runs after the
                // update, while the connection is still open.
                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(base.self.Params)), EnumProducterType.vip_queue, id, null, "id");
                #endregion
            }
        }

        /// <summary>
        /// Fast member registration. The steps run in this order: store permission (P1026),
        /// required fields and birthday sanity, phone rules driven by P1012009 and P1012005,
        /// duplicate checks, and the generic CheckEmpty rules. One of two creation paths is then
        /// chosen by dtype. Last come the registration gift of points and coupons in a second
        /// transaction, and the queue push. dtype 0 binds an existing physical card posted in
        /// vipcode. Any other dtype creates a virtual card whose code is the local, possibly
        /// prefixed, phone number.
        /// </summary>
        [ApiAttr("business.vipuser.item.reg", "会员注册")]
        public void FastAdd()
        {
            DbObject dbobj = base.self.GetDbObject;
            DAVipUser dal = new DAVipUser();
            using (DbBase db = base.self.GetDbBase())
            {

                #region  判断店铺是否允许会员注册
                // Store-level parameters are read for the posted depot_id. P1026 true means the
                // store may not register members, so the request stops before any other
                // validation.
                var dept_para = SystemParamsHelper.GetRdsDepotParams(db, dbobj.GetString("depot_id"));
                var para_p1026 = dept_para.GetBoolean("P1026");
                if (para_p1026)
                {
                    throw new ResultException("店铺不允许注册会员！");
                }
                #endregion
                #region 系统参数检查
                // vipuser_id and viptype_id are filled by whichever creation branch runs. The gift
                // step and the queue push after both branches then read them.
                string vipuser_id = "", viptype_id = "";
                if (string.IsNullOrEmpty(dbobj.GetString("name")))
                {
                    // Name, phone, store and guide are each mandatory. A missing one stops with
                    // its own ResultException before anything is written.
                    throw new ResultException("会员姓名不能为空！");
                }
                if (string.IsNullOrEmpty(dbobj.GetString("mobtel")))
                {
                    throw new ResultException("会员手机号不能为空！");
                }
                if (string.IsNullOrEmpty(dbobj.GetString("depot_id")))
                {
                    throw new ResultException("会员店铺不能为空！");
                }
                if (string.IsNullOrEmpty(dbobj.GetString("employe_id")))
                {
                    throw new ResultException("会员专属导购不能为空！");
                }
                
                // A birthday before year 1900 is rejected as a bad date format; for example
                // 1899-12-31 fails here, while an absent birthday skips the check.
                if (!dbobj.IsNullOrEmpty("st_birthday"))
                {
                    if (dbobj.GetDateTime("st_birthday").Year < 1900)
                    {
                        throw new ResultException("生日日期格式不正确！");
                    }
                }
                // sms_phone, the number used for messages, falls back to mobtel when it is not
                // posted. The P1012009 branch later forces it to mobtel regardless.
                string mobtel = dbobj.GetString("mobtel");
                string sms_phone = dbobj.GetString("sms_phone");
                if (string.IsNullOrEmpty(sms_phone))
                {
                    sms_phone = mobtel;
                }
                // CheckPhoneStyle rejects full-width or other multi-byte characters. The posted
                // sms_phone is checked only when it was actually supplied, since the fallback copy
                // of mobtel has just been checked.
                this.CheckPhoneStyle(mobtel);
                if (!string.IsNullOrWhiteSpace(dbobj.GetString("sms_phone")))            
                    this.CheckPhoneStyle(dbobj.GetString("sms_phone"));
               
                // P1012009 switches on the public-account mode: stricter phone rules plus
                // uniqueness scoped to the store's linked account. Its value is kept because the
                // general duplicate check further down is skipped when it is on.
                var param_p1012009 = base.self.SystemParams.GetBoolean("P1012009");
                #region 系统参数检查手机号
                if (param_p1012009)
                {
                    // Requires exactly 11 characters, each with a character code from 48 to 57,
                    // which are the codes of '0' to '9'.
                    if (!(mobtel.Length == 11))
                    {
                        base.self.ShowRaiseMessage("手机号码限制为11位！");
                    }
                    for (int i = 0; i < mobtel.Length; i++)
                    {
                        byte t = Convert.ToByte(mobtel[i]);
                        if (t < 48 || t > 57)
                        {
                            base.self.ShowRaiseMessage("手机号码不允许输入数字之外的字符！");
                        }
                    }

                    // In this mode the message number is always the registration number,
                    // overriding any posted sms_phone.
                    sms_phone = mobtel;

                    #region 1、检查是否绑定公众号
                    // Step 1 finds the public account bound to the session's store
                    // (base.self.Depot_Id, not the posted depot_id). The account's webchat_id,
                    // name and vip_tag feed the next two steps.
                    string sql0 = @"SELECT b.code,b.name,a.webchat_id,b.vip_tag
FROM dbo.plat_accounts_dpt a,dbo.plat_accounts b
WHERE a.webchat_id = b.id AND a.depot_id = @depot_id;";
                    DbObject obj0 = db.QueryItem(sql0, new { depot_id = base.self.Depot_Id });
                    if (obj0.IsEmpty())
                    {
                        base.self.ShowRaiseMessage("该店铺没有绑定公众号！");
                    }
                    #endregion
                    #region 2、验证公众号下是否存在会员账号
                    // Step 2: if a member of any store linked to the same account already uses
                    // this number as sms_phone, registration is blocked and the account name
                    // appears in the message.
                    string sql = @"SELECT a.vipcode
FROM vip_user a,plat_accounts_dpt b
WHERE a.depot_id = b.depot_id AND b.webchat_id = @webchant_id
	AND a.sms_phone = @mobtel;";
                    if (db.ExistsSql(sql, new { mobtel = mobtel, webchant_id = obj0.GetString("webchat_id") }))
                    {
                        base.self.ShowRaiseMessage("公众号：" + obj0.GetString("name") + " 已有会员注册该手机号码！");
                    }
                    #endregion
                    #region 3、验证所有会员账号手机号码与会员卡号是否存已存在
                    //验证会员账号手机号码是否存已存在
                    if (db.ExistsSql("select id from vip_user where mobtel = @mobtel or vipcode = @mobtel", new { mobtel = mobtel }))
                    {
                        // The raw number already exists somewhere as a mobtel or vipcode, so it is
                        // prefixed with the account's vip_tag and checked again with GetVipUser.
                        // Example: vip_tag "W" and mobtel 13800000000 give W13800000000, and only
                        // if that also exists is registration refused. The prefixed value stays in
                        // the local mobtel for the rest of the method.
                        mobtel = obj0.GetString("vip_tag") + mobtel;
                        if (dal.GetVipUser(db, mobtel, mobtel))
                        {
                            base.self.ShowRaiseMessage("会员手机号码已经存在，不允许重复注册！");
                        }
                    }
                    else
                    {
                        //放开验证不同会员账号手机号码与会员卡
                        var param_p1012010= base.self.SystemParams.GetBoolean("P1012010");
                        // With P1012010 on, the number is prefixed even when the raw number is
                        // unused, so the stored number carries the account's vip_tag. With it off,
                        // the raw number is kept.
                        if (param_p1012010)
                        {
                            //验证会员账号手机号码与会员卡号是否存已存在
                            mobtel = obj0.GetString("vip_tag") + mobtel;
                            if (dal.GetVipUser(db, mobtel, mobtel))
                            {
                                base.self.ShowRaiseMessage("会员手机号码已经存在，不允许重复注册！");
                            }
                        }
                    }
                    #endregion
                }
                #endregion
                // P1012005 applies the 11-digit rule as a hard ResultException, independent of
                // P1012009. It checks the local mobtel, which at this point may already carry the
                // vip_tag prefix.
                if (base.Self.SystemParams.GetBoolean("P1012005"))
                {
                    if (!(mobtel.Length == 11))
                    {
                        throw new ResultException("系统参数控制【P1012005】手机号限制为11位！");
                    }
                    for (int i = 0; i < mobtel.Length; i++)
                    {
                        byte t = Convert.ToByte(mobtel[i]);
                        if (t < 48 || t > 57)
                        {
                            throw new ResultException("手机号不允许输入数字之外的字符！");
                        }
                    }
                }
                // General duplicate check on the final mobtel, used as both phone and card code.
                // It is skipped when P1012009 is on because that branch has already done its own
                // account-scoped checks.
                if (dal.GetVipUser(db, mobtel, mobtel) && !param_p1012009)
                {
                    throw new ResultException("会员手机号码已经存在！");
                }
                // CheckEmpty applies the rules registered under 100101 to the posted object; Edit
                // uses the same constant.
                TableCheckEmpty tableCheckEmpty = new TableCheckEmpty();
                tableCheckEmpty.CheckEmpty(db, 100101, dbobj);
                #endregion
                #region 开新会员
                // The creating employee's store is looked up so that both branches can record it
                // as cr_depot_id, which may differ from the member's own depot_id.
                DbObject employe = db.QueryItem("select depot_id from b_employe where id=@id", new { id = dbobj.GetValue("employe_id") });
                // dtype 0 means a physical card number was posted in vipcode. GetVipCarduse must
                // confirm that the card exists and has not been issued yet.
                if (dbobj.GetInt32("dtype") == 0)//有实体卡号
                {
                    if (!dal.GetVipCarduse(db, dbobj.GetString("vipcode")))
                    {
                        throw new ResultException("VIP卡不存在或已发卡！");
                    }
                    //推荐人改用手机号
                    string expvip_mobtel = dbobj.GetString("expvip_code");
                    // The referrer is resolved from expvip_code by phone or card number through
                    // GetVipUserId. An unknown referrer stops registration; an empty one leaves
                    // expvip_id null.
                    string expvip_id = null;
                    if (!string.IsNullOrWhiteSpace(expvip_mobtel))
                    {
                        expvip_id = dal.GetVipUserId(db, expvip_mobtel);
                        if (string.IsNullOrWhiteSpace(expvip_id))
                        {
                            throw new ResultException("推荐人手机号码或VIP卡号不存在！");
                        }
                    }
                    DASystemFormBill dASystemFormBill = new DASystemFormBill();
                    // base.self.NewId supplies the new member key. DASystemFormBill.GetID then
                    // issues a VipUserBill document code tied to the user and that key.
                    vipuser_id = base.self.NewId;
                    viptype_id = dbobj.GetString("viptype_id");
                    #region 获取默认密码
                    // Default password: the store's paramjson key P1030 if it is set, otherwise
                    // the fixed fallback literal. Only MD5Helper.Encrypt32 of that text is stored,
                    // in passcodemd5.
                    var depot= db.QueryItem(@"SELECT paramjson FROM dbo.b_depot where id = @depot_id", new { depot_id = dbobj.GetString("depot_id") });
                    string depot_paramjson= JsonHelper.JsonToDbObject(depot.GetString("paramjson")).GetString("P1030");
                    string passpassdefault = "";
                    if (string.IsNullOrWhiteSpace(depot_paramjson))
                    {
                        passpassdefault = "123";
                    }
                    else
                    {
                        passpassdefault = depot_paramjson;
                    }
                    #endregion

                    // 判断生日是否在参数设置的范围内
                    DateTime param_begin_date = base.self.SystemParams.GetDateTime("P1009076");
                    // P1009076 and P1009077 bound the allowed birthday range, inclusive at both
                    // ends, and a missing birthday skips the check. Example: a range of 1940-01-01
                    // to 2010-12-31 rejects 2012-05-01. The same check is repeated in the
                    // virtual-card branch, in Add and in Edit.
                    DateTime param_end_date = base.self.SystemParams.GetDateTime("P1009077");
                    if (!dbobj.IsNullOrEmpty("st_birthday"))
                    {
                        if (dbobj.GetDateTime("st_birthday") < param_begin_date || dbobj.GetDateTime("st_birthday") > param_end_date)
                        {
                            base.self.ShowRaiseMessage("注册会员的生日不在设置的有效日期范围内 [" + param_begin_date.ToString("yyyy-MM-dd") + "~" + param_end_date.ToString("yyyy-MM-dd") + "]！");
                        }
                    }

                    #region 写入会员
                    // Anonymous object whose property names are the vip_user columns taken by
                    // adduser. Balances and points start at zero. mobtel is the posted value, not
                    // the possibly prefixed local mobtel, and vipcard_id is the key of the posted
                    // physical card.
                    var paraList = new
                    {
                        id = vipuser_id,
                        datatype = 1,
                        code = dASystemFormBill.GetID(db, EnumFormType.VipUserBill, base.self.UserId, vipuser_id),
                        vipcode = dbobj.GetValue("vipcode"),
                        mobtel = dbobj.GetValue("mobtel"),
                        sms_phone = sms_phone,
                        name = dbobj.GetValue("name"),
                        vipcard_id = dal.GetVipCardId(db, dbobj.GetString("vipcode")),
                        depot_id = dbobj.GetValue("depot_id"),
                        employe_id = dbobj.GetValue("employe_id"),
                        expvip_id = expvip_id,
                        account_balance = 0,
                        account_money = 0,
                        account_centum = 0,
                        waysums = 0,
                        st_sex = dbobj.GetValue("st_sex"),
                        st_weixin = dbobj.GetValue("st_weixin"),
                        st_lx_qq = dbobj.GetValue("st_lx_qq"),
                        st_profession = dbobj.GetValue("st_profession"),
                        st_lx_email = dbobj.GetValue("st_lx_email"),
                        st_idencard = dbobj.GetValue("st_idencard"),
                        st_address = dbobj.GetValue("st_address"),
                        st_birth_year = dbobj.GetValue("st_birth_year"),
                        st_birth_month = dbobj.GetValue("st_birth_month"),
                        st_birth_day = dbobj.GetValue("st_birth_day"),
                        st_birthday = dbobj.GetValue("st_birthday"),
                        image_url = dbobj.GetValue("image_url"),
                        comment = dbobj.GetValue("comment"),
                        cr_name = base.self.UserName,
                        cr_date = base.self.GetDate,
                        viptype_id = dbobj.GetString("viptype_id"),                        
                        baby_name1 = dbobj.GetValue("baby_name1"),
                        baby_sex1 = dbobj.GetValue("baby_sex1"),
                        baby_birth1 = dbobj.GetValue("baby_birth1"),
                        baby_name2 = dbobj.GetValue("baby_name2"),
                        baby_sex2 = dbobj.GetValue("baby_sex2"),
                        baby_birth2 = dbobj.GetValue("baby_birth2"),                        
                        passcodemd5 = MD5Helper.Encrypt32(passpassdefault),
                        st_tixing = dbobj.GetValue("st_tixing"),
                        st_changhe = dbobj.GetValue("st_changhe"),
                        st_fuse = dbobj.GetValue("st_fuse"),
                        st_lianggan = dbobj.GetValue("st_lianggan"),
                        st_wuguanlunkuo = dbobj.GetValue("st_wuguanlunkuo"),
                        st_lengnuan = dbobj.GetValue("st_lengnuan"),
                        st_xihuanyanse = dbobj.GetValue("st_xihuanyanse"),
                        st_xingquaihao = dbobj.GetValue("st_xingquaihao"),
                        st_xiaihuati = dbobj.GetValue("st_xiaihuati"),
                        st_jihuidian = dbobj.GetValue("st_jihuidian"),
                        st_dongjing = dbobj.GetValue("st_dongjing"),
                        st_tzname = dbobj.GetValue("st_tzname"),
                        st_region = dbobj.GetValue("st_region"),
                        st_likestyle = dbobj.GetValue("st_likestyle"),
                        st_uppersize = dbobj.GetValue("st_uppersize"),
                        st_lowersize = dbobj.GetValue("st_lowersize"),
                        st_pay = dbobj.GetValue("st_pay"),
                        st_grab = dbobj.GetValue("st_grab"),
                        st_apply = dbobj.GetValue("st_apply"),
                        st_minprice = dbobj.GetValue("st_minprice"),
                        st_maxprice = dbobj.GetValue("st_maxprice"),
                        st_recommend = dbobj.GetValue("st_recommend"),
                        st_qinyou_name1 = dbobj.GetValue("st_qinyou_name1"),
                        st_qinyou_guanxi1 = dbobj.GetValue("st_qinyou_guanxi1"),
                        st_qinyou_birth1 = dbobj.GetValue("st_qinyou_birth1"),
                        st_qinyou_comment1 = dbobj.GetValue("st_qinyou_comment1"),
                        st_qinyou_name2 = dbobj.GetValue("st_qinyou_name2"),
                        st_qinyou_guanxi2 = dbobj.GetValue("st_qinyou_guanxi2"),
                        st_qinyou_birth2 = dbobj.GetValue("st_qinyou_birth2"),
                        st_qinyou_comment2 = dbobj.GetValue("st_qinyou_comment2"),
                        st_qinyou_name3 = dbobj.GetValue("st_qinyou_name3"),
                        st_qinyou_guanxi3 = dbobj.GetValue("st_qinyou_guanxi3"),
                        st_qinyou_birth3 = dbobj.GetValue("st_qinyou_birth3"),
                        st_qinyou_comment3 = dbobj.GetValue("st_qinyou_comment3"),
                        st_qinyou_name4 = dbobj.GetValue("st_qinyou_name4"),
                        st_qinyou_guanxi4 = dbobj.GetValue("st_qinyou_guanxi4"),
                        st_qinyou_birth4 = dbobj.GetValue("st_qinyou_birth4"),
                        st_qinyou_comment4 = dbobj.GetValue("st_qinyou_comment4"),
                        by_birth_lunar = dbobj.GetValue("by_birth_lunar"),
                        cr_emp_id = dbobj.GetValue("employe_id"),
                        cr_depot_id = employe.GetValue("depot_id"),
                        webchat_name = "新会员"
                    };
                    // The member insert, card binding and type-change log share one transaction,
                    // so a failure leaves no half-registered member. bindVipCard receives
                    // paraList.vipcard_id, the key looked up from the posted card number.
                    db.BeginTransaction();
                    dal.adduser(db, paraList);

                    dal.bindVipCard(db, vipuser_id, paraList.vipcard_id, base.Self.Params);
                    #endregion
                    #region 写入会员类型变更日志
                    // The first type-change log row records the same type as old and new, marking
                    // the initial card issue. dbo.func_id() generates its key on the server.
                    db.Execute(@"
INSERT INTO dbo.vip_type_change_log
(
	id, vipuser_id, old_viptype_id, new_viptype_id, cr_date, cr_name, comment
)
SELECT dbo.func_id(),@id,@viptype_id,@viptype_id,@cr_date,'初始开卡','初始开卡'", new { id = vipuser_id, viptype_id = dbobj.GetString("viptype_id"), cr_date = base.self.GetDate });
                    #endregion
                    db.Commit();
                }
                else//无实体卡号
                {
                    // Virtual-card path. viptype_id is required (code 301 on failure), and no card
                    // may already exist with the phone number as its code.
                    base.self.CheckStringParams("虚拟卡类型", dbobj.GetString("viptype_id"), true, 301);
                    if (dal.GetVipCard(db, mobtel))
                    {
                        throw new ResultException("VIP卡档案已经存在！");
                    }
                    //推荐人改用手机号
                    string expvip_mobtel = dbobj.GetString("expvip_code");
                    string expvip_id = null;
                    if (!string.IsNullOrWhiteSpace(expvip_mobtel))
                    {
                        expvip_id = dal.GetVipUserId(db, expvip_mobtel);
                        if (string.IsNullOrWhiteSpace(expvip_id))
                        {
                            throw new ResultException("推荐人手机号码或VIP卡号不存在！");
                        }
                    }
                    //新会员开户写卡
                    string cardId = base.self.NewId;
                    vipuser_id = base.self.NewId;
                    // The member type row supplies the p1001 to p1004 values copied onto the new
                    // card. viptype_id is taken from that row's id, and the gift step reads it
                    // again after both branches.
                    DbObject viptype = dal.GetVipType(db, dbobj.GetString("viptype_id"));
                    viptype_id = viptype.GetString("id");
                    // The card code is the local mobtel, so with vip_tag prefixing the card code
                    // is the tagged number. states 1 is written for the new card.
                    var paraCard = new
                    {
                        id = cardId,
                        datatype = 1,
                        code = mobtel,
                        states = 1,
                        viptype_id = dbobj.GetString("viptype_id"),
                        vipuser_id = vipuser_id,
                        p1001 = viptype.GetString("p1001"),
                        p1002 = viptype.GetString("p1002"),
                        p1003 = viptype.GetString("p1003"),
                        p1004 = viptype.GetString("p1004"),
                        cr_date = base.self.GetDate,
                        cr_name = base.self.UserName,
                        ed_date = base.self.GetDate,
                        ed_name = base.self.UserName
                    };
                    DASystemFormBill dASystemFormBill = new DASystemFormBill();

                    //获取密码
                    var depot = db.QueryItem(@"SELECT paramjson FROM dbo.b_depot where id = @depot_id", new { depot_id = dbobj.GetString("depot_id") });
                    string depot_paramjson = JsonHelper.JsonToDbObject(depot.GetString("paramjson")).GetString("P1030");
                    string passpassdefault = "";
                    if (string.IsNullOrWhiteSpace(depot_paramjson))
                    {
                        passpassdefault = "123";
                    }
                    else
                    {
                        passpassdefault = depot_paramjson;
                    }

                    // 判断生日是否在参数设置的范围内
                    DateTime param_begin_date = base.self.SystemParams.GetDateTime("P1009076");
                    DateTime param_end_date = base.self.SystemParams.GetDateTime("P1009077");
                    if (!dbobj.IsNullOrEmpty("st_birthday"))
                    {
                        if (dbobj.GetDateTime("st_birthday") < param_begin_date || dbobj.GetDateTime("st_birthday") > param_end_date)
                        {
                            base.self.ShowRaiseMessage("注册会员的生日不在系统设置的有效日期范围内 [" + param_begin_date.ToString("yyyy-MM-dd") + "~" + param_end_date.ToString("yyyy-MM-dd") + "]！");
                        }
                    }
                    #region 2、写入会员
                    // Same column set as the physical-card insert, except that vipcode and mobtel
                    // are the local, possibly prefixed, mobtel and vipcard_id is the new cardId.
                    var paraVipUser = new
                    {
                        id = vipuser_id,
                        datatype = 1,
                        code = dASystemFormBill.GetID(db, EnumFormType.VipUserBill, base.self.UserId, vipuser_id),
                        vipcode = mobtel,
                        mobtel = mobtel,
                        sms_phone = sms_phone,
                        name = dbobj.GetValue("name"),
                        vipcard_id = cardId,
                        depot_id = dbobj.GetValue("depot_id"),
                        employe_id = dbobj.GetValue("employe_id"),
                        expvip_id = expvip_id,
                        account_balance = 0,
                        account_money = 0,
                        account_centum = 0,
                        waysums = 0,
                        st_sex = dbobj.GetValue("st_sex"),
                        st_weixin = dbobj.GetValue("st_weixin"),
                        st_lx_qq = dbobj.GetValue("st_lx_qq"),
                        st_profession = dbobj.GetValue("st_profession"),
                        st_lx_email = dbobj.GetValue("st_lx_email"),
                        st_idencard = dbobj.GetValue("st_idencard"),
                        st_address = dbobj.GetValue("st_address"),
                        st_birth_year = dbobj.GetValue("st_birth_year"),
                        st_birth_month = dbobj.GetValue("st_birth_month"),
                        st_birth_day = dbobj.GetValue("st_birth_day"),
                        st_birthday = dbobj.GetValue("st_birthday"),
                        image_url = dbobj.GetValue("image_url"),
                        comment = dbobj.GetValue("comment"),
                        cr_name = base.self.UserName,
                        cr_date = base.self.GetDate,
                        viptype_id = dbobj.GetString("viptype_id"),
                        baby_name1 = dbobj.GetValue("baby_name1"),
                        baby_sex1 = dbobj.GetValue("baby_sex1"),
                        baby_birth1 = dbobj.GetValue("baby_birth1"),
                        baby_name2 = dbobj.GetValue("baby_name2"),
                        baby_sex2 = dbobj.GetValue("baby_sex2"),
                        baby_birth2 = dbobj.GetValue("baby_birth2"),
                        passcodemd5 = MD5Helper.Encrypt32(passpassdefault),
                        st_tixing = dbobj.GetValue("st_tixing"),
                        st_changhe = dbobj.GetValue("st_changhe"),
                        st_fuse = dbobj.GetValue("st_fuse"),
                        st_lianggan = dbobj.GetValue("st_lianggan"),
                        st_wuguanlunkuo = dbobj.GetValue("st_wuguanlunkuo"),
                        st_lengnuan = dbobj.GetValue("st_lengnuan"),
                        st_xihuanyanse = dbobj.GetValue("st_xihuanyanse"),
                        st_xingquaihao = dbobj.GetValue("st_xingquaihao"),
                        st_xiaihuati = dbobj.GetValue("st_xiaihuati"),
                        st_jihuidian = dbobj.GetValue("st_jihuidian"),
                        st_dongjing = dbobj.GetValue("st_dongjing"),
                        st_tzname = dbobj.GetValue("st_tzname"),
                        st_region = dbobj.GetValue("st_region"),
                        st_likestyle = dbobj.GetValue("st_likestyle"),
                        st_uppersize = dbobj.GetValue("st_uppersize"),
                        st_lowersize = dbobj.GetValue("st_lowersize"),
                        st_pay = dbobj.GetValue("st_pay"),
                        st_grab = dbobj.GetValue("st_grab"),
                        st_apply = dbobj.GetValue("st_apply"),
                        st_minprice = dbobj.GetValue("st_minprice"),
                        st_maxprice = dbobj.GetValue("st_maxprice"),
                        st_recommend = dbobj.GetValue("st_recommend"),
                        st_qinyou_name1 = dbobj.GetValue("st_qinyou_name1"),
                        st_qinyou_guanxi1 = dbobj.GetValue("st_qinyou_guanxi1"),
                        st_qinyou_birth1 = dbobj.GetValue("st_qinyou_birth1"),
                        st_qinyou_comment1 = dbobj.GetValue("st_qinyou_comment1"),
                        st_qinyou_name2 = dbobj.GetValue("st_qinyou_name2"),
                        st_qinyou_guanxi2 = dbobj.GetValue("st_qinyou_guanxi2"),
                        st_qinyou_birth2 = dbobj.GetValue("st_qinyou_birth2"),
                        st_qinyou_comment2 = dbobj.GetValue("st_qinyou_comment2"),
                        st_qinyou_name3 = dbobj.GetValue("st_qinyou_name3"),
                        st_qinyou_guanxi3 = dbobj.GetValue("st_qinyou_guanxi3"),
                        st_qinyou_birth3 = dbobj.GetValue("st_qinyou_birth3"),
                        st_qinyou_comment3 = dbobj.GetValue("st_qinyou_comment3"),
                        st_qinyou_name4 = dbobj.GetValue("st_qinyou_name4"),
                        st_qinyou_guanxi4 = dbobj.GetValue("st_qinyou_guanxi4"),
                        st_qinyou_birth4 = dbobj.GetValue("st_qinyou_birth4"),
                        st_qinyou_comment4 = dbobj.GetValue("st_qinyou_comment4"),
                        by_birth_lunar = dbobj.GetValue("by_birth_lunar"),
                        cr_emp_id = dbobj.GetValue("employe_id"),
                        cr_depot_id = employe.GetValue("depot_id"),
                        webchat_name = "新会员"
                    };
                    #endregion

                    #region 写入会员卡、会员、会员类型变更日志
                    // Card first, then member, then the type-change log, all inside one
                    // transaction.
                    db.BeginTransaction();
                    dal.addcard(db, paraCard);
                    dal.adduser(db, paraVipUser);
                    db.Execute(@"
INSERT INTO dbo.vip_type_change_log
(
	id, vipuser_id, old_viptype_id, new_viptype_id, cr_date, cr_name, comment
)
SELECT dbo.func_id(),@id,@viptype_id,@viptype_id,@cr_date,'初始开卡','初始开卡'", new { id = vipuser_id, viptype_id = dbobj.GetString("viptype_id"),cr_date = base.self.GetDate});
                    #endregion
                    db.Commit();
                }
                #endregion
                #region 调用请求

                // Registration gift, run in its own transaction after the member rows are already
                // committed. SetCentum adds the type's p1003 value as points with the note 注册赠送.
                DSVipUser dSVipUser = new DSVipUser(base.self.Params);
                DbObject viptypeset = dal.GetVipType(db, viptype_id);
                db.BeginTransaction();
                dSVipUser.SetCentum(db, vipuser_id, viptypeset.GetDecimal("p1003"), "注册赠送", "", "");

                // When the type's P1024 flag is set, up to ticket_nums coupons of ticket_id are
                // issued, one SetTicket per pass, and each pass issues only while
                // CheckVipTicketNums returns true. A ticket_nums of 0 or less still gives one
                // attempt; ticket_nums 3 gives three checked attempts.
                if (viptypeset.GetBoolean("P1024"))
                {
                    int tickNums = viptypeset.GetInt32("ticket_nums");
                    if (tickNums <= 0)
                    {
                        tickNums = 1;
                    }
                    for (int i = 1; i <= tickNums; i++)
                    {
                        if (dal.CheckVipTicketNums(db, viptypeset.GetString("ticket_id")))
                        {
                            dSVipUser.SetTicket(db, vipuser_id, viptypeset.GetString("ticket_id"));
                        }
                    }
                }
                db.Commit();
                #endregion
                // ope_type "add" is placed in the parameters before they are serialized, so the
                // queue consumer receives it together with the new member id.
                base.self.Params.Set("ope_type", "add", CloudDataType.String);
                #region 推送队列
                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(base.self.Params)), EnumProducterType.vip_queue, vipuser_id, null, "id");
                #endregion
            }
        }

        //会员修改密码
        [ApiAttr("business.vipuser.password.edit", "修改会员密码")]
        public void EditPassword()
        {
            // Requires id (code 301 when empty) and a non-blank pass. The stored value is
            // MD5Helper.Encrypt32 of the text, written to the passwords column by editPassword.
            // The queue push runs after the connection is disposed, keyed by the member id.
            string vipuser_id = base.self.Get("id").Value;
            base.self.CheckStringParams("会员ID",vipuser_id,true, 301);

            string pass = base.self.Get("pass").Value;
            if (string.IsNullOrWhiteSpace(pass))
            {
                base.self.ShowRaiseMessage("会员密码不能为空！");
            }

            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();
                dAVipUser.editPassword(db, new { passwords = MD5Helper.Encrypt32(pass) }, vipuser_id);
            }
            #region 推送队列
            ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(base.self.Params)), EnumProducterType.vip_queue, vipuser_id, null, "id");
            #endregion
        }

        //会员密码验证
        [ApiAttr("business.vipuser.password.check", "会员密码验证")]
        public void CheckPassword()
        {
            // Either vipuser_id or vipcode must be present. getvipuserPass receives both and
            // returns the stored password value, which is compared with the posted password by
            // exact, case-sensitive string equality; this method applies no transformation to
            // either side.
            string vipuser_id = base.self.Get("vipuser_id").Value;

            string password = base.self.Get("password").Value;
            string vipcode = base.self.Get("vipcode").Value;
            if (string.IsNullOrWhiteSpace(vipcode) && string.IsNullOrWhiteSpace(vipuser_id))
            {
                base.self.ShowRaiseMessage("会员卡号不能为空！");
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                base.self.ShowRaiseMessage("密码不能为空！");
            }
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();
                string pass = dAVipUser.getvipuserPass(db, vipuser_id, vipcode);

                if (!pass.Equals(password))
                {
                    base.self.ShowRaiseMessage("会员密码不正确！");
                }
            }
        }

        /// <summary>
        /// Returns the member row from DAVipUser.getItem for the id parameter, serialized to JSON
        /// in Data. This method raises no error of its own for an unknown id.
        /// </summary>
        [ApiAttr("business.vipuser.info.item.get", "按id获取会员资料")]
        public CloudDataEntity GetItem()
        {
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                string id = base.self.Get("id").Value;
                DAVipUser dAVipUser = new DAVipUser();
                cloudDataEntity.Data = JsonHelper.ModelToJson<DbObject>(dAVipUser.getItem(db, id));
            }

            return cloudDataEntity;
        }

        /// <summary>
        /// Looks a member up by card number (vipcode, required, code 301) and returns the DbObject
        /// directly rather than wrapping it in a CloudDataEntity.
        /// </summary>
        [ApiAttr("business.vipuserbywhere.item.get", "按条件查询会员资料")]
        public DbObject GetVipUserByWhere()
        {
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();
                string vipCode = base.self.Get("vipcode").Value;
                base.self.CheckStringParams("卡号", vipCode, true, 301);
                DbObject dbObj = dAVipUser.GetVipUserByWhere(db, vipCode);
                return dbObj;
            }
        }


        /// <summary>
        /// Returns the query-screen field list from DAFieldsVipUser as JSON. This method opens no
        /// database connection.
        /// </summary>
        [ApiAttr("business.vipuser.qfields.get", "获取会员查询界面字段列表")]
        public CloudDataEntity GetDhFields()
        {
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            DAFieldsVipUser dAFieldsVipUser = new DAFieldsVipUser();
            cloudDataEntity.Data = JsonHelper.ModelToJson(dAFieldsVipUser.GetVipUserqFields());
            return cloudDataEntity;
        }

        /// <summary>
        /// Paged member query. pageindex selects the page, DAVipUser.query applies the remaining
        /// request parameters, and both the page as JSON and the total RecordCount are returned.
        /// </summary>
        [ApiAttr("business.vipuser.item.get", "查询会员")]
        public CloudDataEntity GetVipUser()
        {
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();
                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = base.self.Get("pageindex").ToInt32();
                pageTable = dAVipUser.query(db, pageTable, base.self.Params);
                cloudDataEntity.Data = pageTable.ToJson();
                cloudDataEntity.RecordCount = pageTable.RecordCount;
            }
            return cloudDataEntity;
        }


        /// <summary>
        /// Plain member insert without FastAdd's phone and duplicate rules. It checks store
        /// permission (P1026), resolves the referrer and checks the birthday range, then makes a
        /// single adduser call with a reduced column set: no card creation, no transaction and no
        /// gift. cr_depot_id here is the posted depot_id rather than the employee's store.
        /// </summary>
        [ApiAttr("business.vipuser.item.add", "新增会员")]
        public void Add()
        {
            using (DbBase dbbase = base.self.GetDbBase())
            {
                var dobj = base.self.GetDbObject;
                DAVipUser dAVipUser = new DAVipUser();
                #region  判断店铺是否允许会员注册
                var dept_para = SystemParamsHelper.GetRdsDepotParams(dbbase, dobj.GetString("depot_id"));
                var para_p1026 =dept_para.GetBoolean("P1026");
                if (para_p1026)
                {
                    throw new ResultException("店铺不允许注册会员！");
                }
                #endregion
                //推荐人改用手机号
                string expvip_mobtel = dobj.GetString("expvip_code");
                string expvip_id = null;
                if (!string.IsNullOrWhiteSpace(expvip_mobtel))
                {
                    expvip_id = dAVipUser.GetVipUserId(dbbase, expvip_mobtel);
                    if (string.IsNullOrWhiteSpace(expvip_id))
                    {
                        throw new ResultException("推荐人手机号码或VIP卡号不存在！");
                    }
                }
                DASystemFormBill dASystemFormBill = new DASystemFormBill();
                // The same new key goes to GetID for the document code and serves as the member id
                // and the queue key.
                string Id = base.self.NewId;
                // 判断生日是否在参数设置的范围内
                DateTime param_begin_date = base.self.SystemParams.GetDateTime("P1009076");
                DateTime param_end_date = base.self.SystemParams.GetDateTime("P1009077");
                if (!dobj.IsNullOrEmpty("st_birthday"))
                {
                    if (dobj.GetDateTime("st_birthday") < param_begin_date || dobj.GetDateTime("st_birthday") > param_end_date)
                    {
                        base.self.ShowRaiseMessage("注册会员的生日不在系统设置的有效日期范围内 [" + param_begin_date.ToString("yyyy-MM-dd") + "~" + param_end_date.ToString("yyyy-MM-dd") + "]！");
                    }
                }

                #region 1
                var paraList = new
                {
                    id = Id,
                    datatype = 1,
                    code = dASystemFormBill.GetID(dbbase, EnumFormType.VipUserBill, base.self.UserId, Id),
                    vipcode = dobj.GetValue("vipcode"),
                    mobtel = dobj.GetValue("mobtel"),
                    name = dobj.GetValue("name"),
                    vipcard_id = dAVipUser.GetVipCardId(dbbase, dobj.GetString("vipcode")),
                    depot_id = dobj.GetValue("depot_id"),
                    employe_id = dobj.GetValue("employe_id"),
                    expvip_id = expvip_id,
                    account_balance = 0,
                    account_money = 0,
                    account_centum = 0,
                    waysums = 0,
                    st_sex = dobj.GetValue("st_sex"),
                    st_weixin = dobj.GetValue("st_weixin"),
                    st_lx_qq = dobj.GetValue("st_lx_qq"),
                    st_profession = dobj.GetValue("st_profession"),
                    st_lx_email = dobj.GetValue("st_lx_email"),
                    st_idencard = dobj.GetValue("st_idencard"),
                    st_address = dobj.GetValue("st_address"),
                    st_birth_year = dobj.GetValue("st_birth_year"),
                    st_birth_month = dobj.GetValue("st_birth_month"),
                    st_birth_day = dobj.GetValue("st_birth_day"),
                    st_birthday = dobj.GetValue("st_birthday"),
                    image_url = dobj.GetValue("image_url"),
                    comment = dobj.GetValue("comment"),
                    cr_name = base.self.UserName,
                    cr_date = base.self.GetDate,
                    cr_emp_id = dobj.GetValue("employe_id"),
                    cr_depot_id = dobj.GetValue("depot_id"),
                    webchat_name = "新会员"
                };

                dAVipUser.adduser(dbbase, paraList);

                // ope_type "add" is set so the queue consumer receives the same marker as a
                // registration.
                base.self.Params.Set("ope_type", "add", CloudDataType.String);
                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(base.self.Params)), EnumProducterType.vip_queue, Id, null, "id");

                #endregion
            }
        }

        /// <summary>
        /// Updates an existing member. Validation order: the row must exist; name and phone must be
        /// present; the phone must be all digits via isnumeric, and 11 characters when P1012005 is
        /// on; store and guide must be present; the birthday must be from 1900 and inside the
        /// P1009076 to P1009077 range. Then come CheckVipCode, CheckVipInfo and the 100101 rules.
        /// The row is read before and after the write, so both versions go into vip_edit_log.
        /// </summary>
        [ApiAttr("business.vipuser.item.edit", "修改会员")]
        public void Edit()
        {
            using (DbBase dbbase = base.self.GetDbBase())
            {
                DbObject dbobj = base.self.GetDbObject;
                DAVipUser dAVipUser = new DAVipUser();

                // dbobj1 is the pre-edit snapshot; it is stored as old_vip_user_json after the
                // commit.
                DbObject dbobj1 = dbbase.QueryItem("select * from vip_user where id = @id", new { id = dbobj.GetValue("id") });
                if (dbobj1.IsEmpty())
                {
                    base.self.ShowRaiseMessage("会员资料不存在，不允许此操作！");
                }

                if (string.IsNullOrEmpty(dbobj.GetString("name")))
                {
                    throw new ResultException("会员姓名不能为空！");
                }
                if (string.IsNullOrEmpty(dbobj.GetString("mobtel")))
                {
                    throw new ResultException("会员手机号不能为空！");
                }

                // isnumeric accepts only '0' to '9', so spaces, '+' or '-' in the number are
                // rejected here. An empty number has already been rejected just above.
                if (!isnumeric(dbobj.GetString("mobtel")))
                {
                    throw new ResultException("含有特殊字符,请检查确认！");
                }


                #region 手机号码校验
                if (base.Self.SystemParams.GetBoolean("P1012005"))
                {
                    if (!(dbobj.GetString("mobtel").Length == 11))
                    {
                        throw new ResultException("【P1012005】手机号限制为11位！");
                    }
                }
                #endregion
                if (string.IsNullOrEmpty(dbobj.GetString("depot_id")))
                {
                    throw new ResultException("会员店铺不能为空！");
                }
                if (string.IsNullOrEmpty(dbobj.GetString("employe_id")))
                {
                    throw new ResultException("会员专属导购不能为空！");
                }
                if (!dbobj.IsNullOrEmpty("st_birthday"))
                {
                    if (dbobj.GetDateTime("st_birthday").Year < 1900)
                    {
                        throw new ResultException("生日日期格式不正确！");
                    }
                }
                // 判断生日是否在参数设置的范围内
                DateTime param_begin_date = base.self.SystemParams.GetDateTime("P1009076");
                DateTime param_end_date = base.self.SystemParams.GetDateTime("P1009077");
                if (!dbobj.IsNullOrEmpty("st_birthday"))
                {
                    if (dbobj.GetDateTime("st_birthday") < param_begin_date || dbobj.GetDateTime("st_birthday") > param_end_date)
                    {
                        base.self.ShowRaiseMessage("注册会员的生日不在系统设置的有效日期范围内 [" + param_begin_date.ToString("yyyy-MM-dd") + "~" + param_end_date.ToString("yyyy-MM-dd") + "]！");
                    }
                }

                dAVipUser.CheckVipCode(dbbase, dbobj);

                dAVipUser.CheckVipInfo(dbbase, dbobj);

                TableCheckEmpty tableCheckEmpty = new TableCheckEmpty();
                tableCheckEmpty.CheckEmpty(dbbase, 100101, dbobj);

                //推荐人改用手机号
                string expvip_mobtel = dbobj.GetString("expvip_code");
                // A blank expvip_code clears the referrer to null even if expvip_id was posted. A
                // non-blank one is resolved to a member id by phone or card number through
                // GetVipUserId, replacing the posted expvip_id.
                string expvip_id = dbobj.GetString("expvip_id");
                if (string.IsNullOrWhiteSpace(expvip_mobtel))
                {
                    expvip_id = null;
                }
                else
                {
                    //原填入是字符串卡号，现在是字符串手机号，需要转换
                    expvip_id = dAVipUser.GetVipUserId(dbbase, expvip_mobtel);
                    if (string.IsNullOrWhiteSpace(expvip_id))
                    {
                        base.self.ShowRaiseMessage("推荐人手机号码或VIP卡号不存在！");
                    }
                }

                #region 2
                // Only these columns are updated; depot_id, vipcode, type and balances are not
                // part of an edit. ed_date uses DateTime.Now from the server clock rather than
                // base.self.GetDate.
                var paraList = new
                {
                    mobtel = dbobj.GetValue("mobtel"),
                    name = dbobj.GetValue("name"),
                    employe_id = dbobj.GetValue("employe_id"),
                    expvip_id = expvip_id,
                    st_sex = dbobj.GetValue("st_sex"),
                    st_weixin = dbobj.GetValue("st_weixin"),
                    st_lx_qq = dbobj.GetValue("st_lx_qq"),
                    st_profession = dbobj.GetValue("st_profession"),
                    st_lx_email = dbobj.GetValue("st_lx_email"),
                    st_idencard = dbobj.GetValue("st_idencard"),
                    st_address = dbobj.GetValue("st_address"),
                    st_birth_year = dbobj.GetValue("st_birth_year"),
                    st_birth_month = dbobj.GetValue("st_birth_month"),
                    st_birth_day = dbobj.GetValue("st_birth_day"),
                    st_birthday = dbobj.GetValue("st_birthday"),
                    image_url = dbobj.GetValue("image_url"),
                    comment = dbobj.GetValue("comment"),
                    baby_name1 = dbobj.GetValue("baby_name1"),
                    baby_sex1 = dbobj.GetValue("baby_sex1"),
                    baby_birth1 = dbobj.GetValue("baby_birth1"),
                    baby_name2 = dbobj.GetValue("baby_name2"),
                    baby_sex2 = dbobj.GetValue("baby_sex2"),
                    baby_birth2 = dbobj.GetValue("baby_birth2"),
                    st_tixing = dbobj.GetValue("st_tixing"),
                    st_changhe = dbobj.GetValue("st_changhe"),
                    st_fuse = dbobj.GetValue("st_fuse"),
                    st_lianggan = dbobj.GetValue("st_lianggan"),
                    st_wuguanlunkuo = dbobj.GetValue("st_wuguanlunkuo"),
                    st_lengnuan = dbobj.GetValue("st_lengnuan"),
                    st_xihuanyanse = dbobj.GetValue("st_xihuanyanse"),
                    st_xingquaihao = dbobj.GetValue("st_xingquaihao"),
                    st_xiaihuati = dbobj.GetValue("st_xiaihuati"),
                    st_jihuidian = dbobj.GetValue("st_jihuidian"),
                    st_dongjing = dbobj.GetValue("st_dongjing"),
                    st_tzname = dbobj.GetValue("st_tzname"),
                    st_region = dbobj.GetValue("st_region"),
                    st_likestyle = dbobj.GetValue("st_likestyle"),
                    st_uppersize = dbobj.GetValue("st_uppersize"),
                    st_lowersize = dbobj.GetValue("st_lowersize"),
                    st_pay = dbobj.GetValue("st_pay"),
                    st_grab = dbobj.GetValue("st_grab"),
                    st_apply = dbobj.GetValue("st_apply"),
                    st_minprice = dbobj.GetValue("st_minprice"),
                    st_maxprice = dbobj.GetValue("st_maxprice"),
                    st_recommend = dbobj.GetValue("st_recommend"),
                    st_height = dbobj.GetValue("st_height"),
                    st_weight = dbobj.GetValue("st_weight"),
                    st_xiongwei = dbobj.GetValue("st_xiongwei"),
                    st_yaowei = dbobj.GetValue("st_yaowei"),
                    st_tunwei = dbobj.GetValue("st_tunwei"),
                    st_education = dbobj.GetValue("st_education"),
                    st_shoesize = dbobj.GetValue("st_shoesize"),
                    //户籍地
                    st_shengfen = dbobj.GetValue("st_shengfen"),
                    st_chengshi = dbobj.GetValue("st_chengshi"),
                    st_xianqu = dbobj.GetValue("st_xianqu"),
                    st_qinyou_name1 = dbobj.GetValue("st_qinyou_name1"),
                    st_qinyou_guanxi1 = dbobj.GetValue("st_qinyou_guanxi1"),
                    st_qinyou_birth1 = dbobj.GetValue("st_qinyou_birth1"),
                    st_qinyou_comment1 = dbobj.GetValue("st_qinyou_comment1"),
                    st_qinyou_name2 = dbobj.GetValue("st_qinyou_name2"),
                    st_qinyou_guanxi2 = dbobj.GetValue("st_qinyou_guanxi2"),
                    st_qinyou_birth2 = dbobj.GetValue("st_qinyou_birth2"),
                    st_qinyou_comment2 = dbobj.GetValue("st_qinyou_comment2"),
                    st_qinyou_name3 = dbobj.GetValue("st_qinyou_name3"),
                    st_qinyou_guanxi3 = dbobj.GetValue("st_qinyou_guanxi3"),
                    st_qinyou_birth3 = dbobj.GetValue("st_qinyou_birth3"),
                    st_qinyou_comment3 = dbobj.GetValue("st_qinyou_comment3"),
                    st_qinyou_name4 = dbobj.GetValue("st_qinyou_name4"),
                    st_qinyou_guanxi4 = dbobj.GetValue("st_qinyou_guanxi4"),
                    st_qinyou_birth4 = dbobj.GetValue("st_qinyou_birth4"),
                    st_qinyou_comment4 = dbobj.GetValue("st_qinyou_comment4"),
                    by_birth_lunar = dbobj.GetValue("by_birth_lunar"),
                    st_usertype = dbobj.GetValue("st_usertype"),
                    ed_name = base.self.UserName,
                    ed_date = DateTime.Now
                };
                // The member columns, the store extension fields (st_hope_gift and st_hope_service
                // via EditDepotExt) and the card updates commit together.
                dbbase.BeginTransaction();
                

                dAVipUser.edituser(dbbase, paraList, dbobj.GetString("id"));

                var paradepotext = new
                {
                    vipuser_id = dbobj.GetString("id"),
                    st_hope_gift = dbobj.GetValue("st_hope_gift"),
                    st_hope_service = dbobj.GetValue("st_hope_service")
                };
                dAVipUser.EditDepotExt(dbbase, paradepotext);

                #region 写会员卡
                // When the request carries filter_save_vipcode, EditVipCode rewrites the member's
                // card number from the new mobtel. Separately, if no vip_cardvip row has the new
                // mobtel as its code, EditVipCard updates the card given by vipcard_id with that
                // number.
                if(base.self.Params.CheckParameter("filter_save_vipcode"))
                {

                    dAVipUser.EditVipCode(dbbase, dbobj.GetString("mobtel"), dbobj.GetString("id"));
                }
                
                if (!dbbase.ExistsSql("SELECT * FROM dbo.vip_cardvip WHERE code = @mobtel", new { mobtel = dbobj.GetString("mobtel") }))
                {
                    dAVipUser.EditVipCard(dbbase, dbobj.GetString("mobtel"), dbobj.GetString("vipcard_id"));
                }
                #endregion
                dbbase.Commit();

                // dbobj2 is read after the commit. Together with dbobj1 it forms the before/after
                // JSON pair that TableInsert writes to vip_edit_log, outside the transaction.
                DbObject dbobj2 = dbbase.QueryItem("select * from vip_user where id = @id", new { id = dbobj.GetValue("id") });

                //写入编辑日志
                base.self.TableInsert(dbbase, "vip_edit_log", new 
                { 
                    cr_emp_id = base.self.UserId,
                    cr_name = base.self.UserName, 
                    cr_date = base.self.GetDate,
                    cr_depot_id = base.self.Depot_Id,
                    vipcard_id = dbobj.GetString("vipcard_id"),
                    old_vip_user_json = JsonHelper.ModelToJson(dbobj1),
                    new_vip_user_json = JsonHelper.ModelToJson(dbobj2),
                });

                // Queues the edit for the member id after the log row is written.
                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(base.self.Params)), EnumProducterType.vip_queue, dbobj.GetString("id"), null, "id");

                #endregion
            }
        }



        /// <summary>
        /// Returns true when every character is '0' to '9'. An empty string returns true because
        /// the loop never runs, and "138a" returns false at the 'a'. A null argument fails on
        /// str.Length.
        /// </summary>
        public bool isnumeric(String str)
        {

            char[] c = new char[str.Length];
            c = str.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {

                if (c[i] < Convert.ToChar("0") || c[i] > Convert.ToChar("9"))

                    return false;

            }

            return true;
        }

        /// <summary>
        /// Deletes the member by id through DAVipUser.del; an empty id stops with code 301. A
        /// delete sends no queue message.
        /// </summary>
        [ApiAttr("business.vipuser.item.del", "删除会员")]
        public void DeleteUser()
        {
            using (DbBase db = base.self.GetDbBase())
            {
                string id = base.self.Get("id").Value;
                base.self.CheckStringParams("id", id,true,301);
                DAVipUser dAVipUser = new DAVipUser();
                dAVipUser.del(db, id);
            }
        }

        /// <summary>
        /// Resolves a scanned or typed code to one member for checkout. With P1040001 on, the
        /// store's P1135/P1134 parameters decide whether a CDP lookup comes first; it syncs phone
        /// or card number onto the local row, or creates the row with CdpVipAdd. If that yields
        /// nothing, POS users go through a chain of local and external lookups with optional remote
        /// level and point sync, and other users get getVipBaseInfo. Tag 1001 marks a found member,
        /// -9 not found or a sync error, and -8 several matches.
        /// </summary>
        [ApiAttr("business.vipuser.baseinfo.get", "获取会员基本资料")]
        public CloudDataEntity QueryBaseItem()
        {
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            string vipcode = base.self.Get("vipcode").Value;
            cloudDataEntity.Tag = 1001;
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser myDal = new DAVipUser();
                DbObject dbobj = new DbObject();
                bool filter_orderuoid = base.Self.UserParams.GetBoolean("P100042");
                try
                {
                    if (base.Self.SystemParams.GetBoolean("P1040001"))
                    {
                        DbObject posobj = myDal.getDepotItem(db, base.self.Depot_Id);
                        F100CDPSDK.CdpMemberVipResponse VipObj = null;
                        DbObject vipuserObj = new DbObject();
                        // myHelper.GetDepotParams reads the current store's parameters. P1135 and
                        // P1134 both on is the strict CDP mode that raises messages; P1135 alone
                        // is a lenient mode that falls back quietly to local lookups.
                        var dept_para = myHelper.GetDepotParams(db, base.self.Depot_Id);
                        if (dept_para.GetBoolean("P1135")
                            &&
                           dept_para.GetBoolean("P1134"))
                        {
                            // filter_orderout "1" means the caller passes a local code in a return
                            // or exchange flow: the local row is found first and its vipcode is
                            // sent to CDP as a numeric id. An empty value means vipcode is a
                            // scanned barcode. Any other non-empty value makes no CDP call, so
                            // VipObj stays null and the null-response message follows.
                            string filter_orderout = base.self.Get("filter_orderout").Value;//1是退换货传入的订单号
                            if (!string.IsNullOrEmpty(filter_orderout))
                            {
                                if (filter_orderout == "1")
                                {
                                    DbObject baseObj = myDal.getVipBaseInfo(db, vipcode);
                                    if (baseObj != null && baseObj.Count > 0)
                                    {
                                        // The local row's vipcode is what CDP is queried with;
                                        // when no local row exists, the partial-return message is
                                        // raised instead.
                                        string vipcodestring = baseObj.GetString("vipcode");
                                        VipObj = GetVipInfoByVipCodeFromCDP(vipcodestring, posobj.GetString("depotid"));

                                    }
                                    else
                                    {
                                        base.self.ShowRaiseMessage("部分退换货，未能获取到会员信息，请重试!");
                                    }
                                }
                            }
                            else
                            {
                                VipObj = GetVipInfoByBarCodeFromCDP(vipcode, posobj.GetString("depotid"));
                            }
                            // A null response and an unsuccessful one raise different messages. On
                            // success, the data model is turned into a DbObject by a JSON round
                            // trip so its fields can be read by name.
                            if (VipObj != null)
                            {
                                if (VipObj.success)
                                {
                                    vipuserObj = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson<en_ret_vipinfo>(VipObj.data));
                                }
                                else
                                {
                                    base.self.ShowRaiseMessage("【接口调用正常】CDP会员查询返回：" + (VipObj.message != null ? VipObj.message : ""));
                                }
                            }
                            else
                            {
                                base.self.ShowRaiseMessage("【接口调用异常】CDP会员查询返回异常!");
                            }
                            if (vipuserObj != null && vipuserObj.Count > 0)
                            {
                                // The CDP id is treated as the local vipcode. The local row is
                                // looked up by that id first, and if found, a different CDP mobile
                                // overwrites the local mobtel. If not found, the lookup is retried
                                // by mobile, and a match gets its vipcode replaced by the CDP id.
                                string vipnew = vipuserObj.GetString("id");//CDP会员码
                                string mobtelnew = vipuserObj.GetString("mobile");//手机号

                                dbobj = myDal.getVipBaseInfo(db, vipnew);
                                if (dbobj.Count != 0)
                                {
                                    #region 如果不一样同步
                                    if (mobtelnew != dbobj.GetString("mobtel"))
                                    {
                                        myDal.edit_cdp_vipmobtel(db, mobtelnew, base.self.UserName, dbobj.GetString("id"));
                                    }
                                    #endregion
                                }
                                else
                                {
                                    dbobj = myDal.getVipBaseInfo(db, mobtelnew);
                                    if (dbobj.Count != 0)//电话查询有，卡号查询无
                                    {
                                        if (vipnew != dbobj.GetString("vipcode"))
                                        {
                                            myDal.edit_cdp_vipcode(db, vipnew, base.self.UserName, dbobj.GetString("id"));
                                        }
                                    }
                                }

                                #region 会员在CDP存在但系统不存在进行新增会员同步
                                // Still no local row: CdpVipAdd creates member and card on its own
                                // connection and transaction, and the new row is read back by the
                                // returned member id.
                                if (dbobj.Count == 0)
                                {
                                    string id = CdpVipAdd(base.self.Depot_Id, base.self.User_Id, base.self.UserId, base.self.UserName, vipnew, mobtelnew);
                                    dbobj = myDal.getVipBaseInfo(db, id);
                                }
                                #endregion
                                #region 返回积分，手机号，到dbobj
                                // CDP values override only the returned copy, not the database.
                                // points becomes centum, couponNum becomes vip_tick_count, and
                                // mobile, shopName, memberName and memberLevel fill star_mobtel,
                                // reg_depot_name, name and viptype_name.
                                if (dbobj != null && dbobj.Count > 0)
                                {
                                    #region 查询到会员积分就更新返回的会员积分
                                    if (vipuserObj.ContainsKey("points"))
                                    {
                                        dbobj.Set("centum", vipuserObj.GetInt32("points"));
                                    }
                                    #endregion
                                    #region 查询到会员优惠券就更新会员优惠券数量
                                    if (vipuserObj.ContainsKey("couponNum"))
                                    {
                                        dbobj.Set("vip_tick_count", vipuserObj.GetInt32("couponNum"));
                                    }
                                    #endregion
                                    #region 以CDP返回的会员资料覆盖
                                    if (vipuserObj.ContainsKey("mobile"))
                                    {
                                        dbobj.Set("star_mobtel", vipuserObj.GetString("mobile"));
                                    }
                                    if (vipuserObj.ContainsKey("shopName"))
                                    {
                                        dbobj.Set("reg_depot_name", vipuserObj.GetString("shopName"));
                                    }
                                    if (vipuserObj.ContainsKey("memberName"))
                                    {
                                        dbobj.Set("name", vipuserObj.GetString("memberName"));
                                    }
                                    if (vipuserObj.ContainsKey("memberLevel"))
                                    {
                                        dbobj.Set("viptype_name", vipuserObj.GetString("memberLevel"));
                                    }
                                    #endregion
                                }
                                #endregion
                            }
                            else
                            {
                                // An empty CDP result in strict mode asks the cashier to scan
                                // again.
                                base.self.ShowRaiseMessage("CDP会员查询返回为空，请重新扫码!");
                            }
                        }
                        else if (dept_para.GetBoolean("P1135")
                            &&
                           !dept_para.GetBoolean("P1134"))
                        {
                            // Lenient mode: a null or failed response leaves vipuserObj empty, and
                            // the code falls through to the local lookups below instead of raising
                            // a message.
                            VipObj = GetVipInfoByBarCodeFromCDP(vipcode, posobj.GetString("depotid"));
                            if (VipObj != null)
                            {
                                if (VipObj.success)
                                {
                                    vipuserObj = JsonHelper.JsonToDbObject(JsonHelper.ModelToJson<en_ret_vipinfo>(VipObj.data));
                                }
                            }
                            if (vipuserObj != null && vipuserObj.Count > 0)
                            {
                                string vipnew = vipuserObj.GetString("id");//CDP会员码
                                string mobtelnew = vipuserObj.GetString("mobile");//手机号
                                dbobj = myDal.getVipBaseInfo(db, vipnew);
                                if (dbobj.Count != 0)
                                {
                                    #region 如果不一样同步
                                    if (mobtelnew != dbobj.GetString("mobtel"))
                                    {
                                        myDal.edit_cdp_vipmobtel(db, mobtelnew, base.self.UserName, dbobj.GetString("id"));
                                    }
                                    #endregion
                                    #region 会员状态检查
                                    // This mode checks the state at once: 0 means not enabled and
                                    // -1 expired. The ResultException is caught by the outer catch
                                    // and raised again through ShowRaiseMessage with the full
                                    // exception text.
                                    if (dbobj.GetString("vipuser_states") == "0")
                                    {
                                        throw new ResultException("会员卡未启用！");
                                    }
                                    if (dbobj.GetString("vipuser_states") == "-1")
                                    {
                                        throw new ResultException("会员卡已失效！");
                                    }
                                    #endregion
                                }
                                else
                                {
                                    dbobj = myDal.getVipBaseInfo(db, mobtelnew);
                                    if (dbobj.Count != 0)//电话查询有，卡号查询无
                                    {
                                        if (vipnew != dbobj.GetString("vipcode"))
                                        {
                                            myDal.edit_cdp_vipcode(db, vipnew, base.self.UserName, dbobj.GetString("id"));
                                        }
                                        #region 会员状态检查
                                        if (dbobj.GetString("vipuser_states") == "0")
                                        {
                                            throw new ResultException("会员卡未启用！");
                                        }
                                        if (dbobj.GetString("vipuser_states") == "-1")
                                        {
                                            throw new ResultException("会员卡已失效！");
                                        }
                                        #endregion
                                    }
                                }

                                #region 会员在CDP存在但系统不存在进行新增会员同步
                                if (dbobj.Count == 0)
                                {
                                    string id = CdpVipAdd(base.self.Depot_Id, base.self.User_Id, base.self.UserId, base.self.UserName, vipnew, mobtelnew);
                                    dbobj = myDal.getVipBaseInfo(db, id);
                                }
                                #endregion
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Every exception from the CDP block, including the ResultExceptions thrown
                    // inside it, is reported with ex.ToString().
                    base.self.ShowRaiseMessage(ex.ToString());
                }
                if (dbobj == null || (dbobj.Count == 0))
                {

                    #region POS仅允许会员卡号或手机号查询会员
                    // Local lookup, used when the CDP block produced no row. POS users go through
                    // the chain below; any other user type gets a plain getVipBaseInfo by the
                    // code.
                    if (base.self.Params.UserType == EnumUserType.Pos)
                    {
                        DbArray dArray = new DbArray();
                        var filter_bycloud_fw = base.Self.SystemParams.GetBoolean("P1012009");
                        // With P1012009 on, the code is matched against sms_phone of active
                        // members (states 1) in stores linked to the current store's public
                        // account. The match is limited to types usable at this store or to
                        // members of this store.
                        if (filter_bycloud_fw)
                        {
                            string sqlwebchat = @"SELECT a.webchat_id,a.depot_id,b.code,b.name 
FROM dbo.plat_accounts_dpt a,dbo.plat_accounts b
WHERE a.webchat_id = b.id AND a.depot_id = @depot_id";
                            DbObject objwebchat = db.QueryItem(sqlwebchat, new { depot_id = base.Self.Depot_Id });
                            if (objwebchat.IsEmpty())
                            {
                                base.Self.ShowRaiseMessage("店铺未绑定公众号，请联系管理员！");
                            }

                            sqlwebchat = @"SELECT a.id,a.vipcode,a.mobtel
FROM vip_user a(nolock)
LEFT JOIN dbo.func_get_depot_viptype(@depot_id) AS s1 ON a.viptype_id = s1.viptype_id
INNER JOIN dbo.plat_accounts_dpt t1 ON a.depot_id = t1.depot_id  AND t1.webchat_id = @webchat_id
WHERE (s1.viptype_id IS NOT NULL OR a.depot_id = @depot_id) 
	AND (a.sms_phone = @vipcode and ISNULL(a.states,0) = 1);";
                            dArray = db.Query(sqlwebchat, new { depot_id = base.Self.Depot_Id, vipcode = vipcode, webchat_id = objwebchat.GetString("webchat_id") });
                        }
                        // Fallbacks in order: card number or phone via
                        // QueryVipUserByVipcodeOrMobtel, then GetSearchVipcode, then, with
                        // P1023001, the mobile returned by GetVipInfoByBarCodeFromNext. No match
                        // ends with Tag -9 and Success true, so the client shows a not-found
                        // notice rather than an error.
                        if (dArray.Count == 0) {
                            dArray = myDal.QueryVipUserByVipcodeOrMobtel(db, vipcode, base.self.Depot_Id);
                        }
                        if (dArray.Count == 0)
                        {
                            dArray = myDal.GetSearchVipcode(db, vipcode, base.self.Params);
                            if (dArray.Count == 0)
                            {
                                if (base.SystemParams.GetBoolean("P1023001"))
                                {
                                    string vipcodenext = GetVipInfoByBarCodeFromNext(vipcode);
                                    if (!string.IsNullOrEmpty(vipcodenext))
                                    {
                                        dArray = myDal.QueryVipUserByVipcodeOrMobtel(db, vipcodenext, base.self.Depot_Id);
                                    }
                                    if (dArray.Count == 0)
                                    {
                                        cloudDataEntity.Success = true;
                                        cloudDataEntity.MessageInfo = "会员不存在！";
                                        cloudDataEntity.Tag = -9;
                                        return cloudDataEntity;
                                    }
                                }
                                else
                                {
                                    cloudDataEntity.Success = true;
                                    cloudDataEntity.MessageInfo = "会员不存在！";
                                    cloudDataEntity.Tag = -9;
                                    return cloudDataEntity;
                                }

                                // P1022079 is consulted only after the barcode path has found
                                // rows. The original code is then decoded by the memberdecode
                                // service invoked through PostHelper, and a non-empty returned
                                // mobile replaces the rows with a lookup by that number. An empty
                                // mobile keeps the earlier rows; a failed decode returns Tag -9
                                // with the service message.
                                if (base.SystemParams.GetBoolean("P1022079"))
                                {
                                    //尝试有赞会员码匹配
                                    PostHelper postHelper = new PostHelper();
                                    postHelper.AddItem("id", base.self.Depot_Id);
                                    postHelper.AddItem("vipcode", vipcode);
                                    CloudDataEntity dataEntity = postHelper.Invoke(base.self, "youzan.business.memberdecode.query", false);
                                    if (dataEntity.Success)
                                    {
                                        string mobile = dataEntity.Data;

                                        if (!string.IsNullOrEmpty(mobile))
                                        {
                                            dArray = myDal.QueryVipUserByVipcodeOrMobtel(db, mobile, base.self.Depot_Id);
                                        }
                                        if (dArray.Count == 0)
                                        {
                                            cloudDataEntity.Success = true;
                                            cloudDataEntity.MessageInfo = "根据有赞会员码未能获取有效会员！";
                                            cloudDataEntity.Tag = -9;
                                            return cloudDataEntity;
                                        }
                                    }
                                    else
                                    {
                                        cloudDataEntity.Success = true;
                                        cloudDataEntity.MessageInfo = "会员解码失败:" + dataEntity.MessageInfo;
                                        cloudDataEntity.Tag = -9;
                                        return cloudDataEntity;
                                    }
                                }
                                else if (dArray.Count == 0)
                                {
                                    cloudDataEntity.Success = true;
                                    cloudDataEntity.MessageInfo = "会员不存在！";
                                    cloudDataEntity.Tag = -9;
                                    return cloudDataEntity;
                                }
                            }

                            // The several-matches answer (Tag -8) applies only to rows from
                            // GetSearchVipcode or the later steps. Rows from the first two lookups
                            // are taken as they are, and the first one is used.
                            if (dArray.Count > 1)
                            {
                                cloudDataEntity.Success = true;
                                cloudDataEntity.MessageInfo = "会员存在多个，请选择！";
                                cloudDataEntity.Tag = -8;
                                return cloudDataEntity;
                            }
                        }
                        // From here on one member id is fixed: the first row's.
                        string vipuser_id = dArray[0].GetString("id");
                        #region 以有赞会员等级与积分覆盖本地会员
                        // P1022180 makes the remote vipmember service authoritative for level and
                        // points. When the call succeeds with data, the level change and point
                        // adjustment run in one transaction; any exception rolls it back and
                        // returns Tag -9 with the message. A successful call with empty data also
                        // returns Tag -9, while an unsuccessful call skips the sync.
                        if (base.SystemParams.GetBoolean("P1022180"))
                        {
                            PostHelper memberHelper = new PostHelper();
                            memberHelper.AddItem("depot_id", base.self.Depot_Id);
                            memberHelper.AddItem("id", vipuser_id);
                            memberHelper.AddItem("vipcode", dArray[0].GetString("vipcode"));
                            memberHelper.AddItem("mobtel", dArray[0].GetString("mobtel"));
                            CloudDataEntity memberEntity = memberHelper.Invoke(base.self, "youzan.business.vipmember.query", false);
                            if (memberEntity.Success)
                            {
                                DbObject memberObj = new DbObject();
                                if (!string.IsNullOrEmpty(memberEntity.Data))
                                {
                                    memberObj = JsonHelper.JsonToDbObject(memberEntity.Data);
                                }
                                if (memberObj != null && memberObj.Count > 0)
                                {
                                    db.BeginTransaction();
                                    try
                                    {
                                        DbObject localVip = myDal.getVipItem(db, vipuser_id, base.self.Depot_Id);
                                        string levelName = memberObj.GetString("levelName");
                                        string localLevelName = localVip.GetString("viptype_name_f100");
                                        // Levels are compared by name: the remote levelName
                                        // against the local viptype_name_f100. When they differ
                                        // and a local type of that name exists,
                                        // edit_vip_user_typeid moves the member to it with that
                                        // type's p1001 to p1004 and a note naming both levels. An
                                        // unknown remote name leaves the type unchanged.
                                        if (!localLevelName.Equals(levelName))
                                        {
                                            DbObject newViptype = myDal.GetVipTypeByName(db, new { name = levelName });
                                            if (newViptype != null && newViptype.Count > 0)
                                            {
                                                myDal.edit_vip_user_typeid(db, new
                                                {
                                                    id = vipuser_id,
                                                    setdate = base.self.GetDate,
                                                    sure_date = base.self.GetDate,
                                                    sure_name = base.self.UserName,
                                                    ed_date = base.self.GetDate,
                                                    vipcard_id = localVip.GetString("vipcard_id"),
                                                    datatype = 2,
                                                    viptype_id = newViptype.GetString("id"),
                                                    p1001 = newViptype.GetString("p1001"),
                                                    p1002 = newViptype.GetString("p1002"),
                                                    p1003 = newViptype.GetString("p1003"),
                                                    p1004 = newViptype.GetString("p1004"),
                                                    cr_date = base.self.GetDate,
                                                    cr_name = base.self.UserName,
                                                    comment = "POS查询有赞会员等级与志华不一致,以有赞为准覆盖志华,有赞等级:" + levelName + ",志华等级:" + localLevelName
                                                });
                                            }
                                        }
                                        // The adjustment always equals remote minus local,
                                        // whichever branch computes it. Example: local 500 and
                                        // remote 320 give -180; local 200 and remote 350 give 150.
                                        // It is written as a confirmed point-change document
                                        // (addJfChange plus one addJfChangeSub line) and applied
                                        // by JFChangeSure.
                                        int remoteCentum = 0;
                                        int localCentum = 0;
                                        int minus = 0;
                                        if (!string.IsNullOrEmpty(memberObj.GetString("point")))
                                        {
                                            remoteCentum = memberObj.GetInt32("point");
                                        }
                                        if (!string.IsNullOrEmpty(localVip.GetString("centum")))
                                        {
                                            localCentum = localVip.GetInt32("centum");
                                        }
                                        if (localCentum != remoteCentum)
                                        {
                                            if (localCentum > remoteCentum)
                                            {
                                                minus = remoteCentum - localCentum;
                                            }
                                            else
                                            {
                                                minus = Math.Abs(remoteCentum - localCentum);
                                            }
                                            if (minus != 0)
                                            {
                                                string remark = "POS查询有赞会员积分与志华不一致,以有赞为准覆盖志华,有赞积分:" + remoteCentum.ToString() + ",志华积分:" + localCentum.ToString() + ",需要调整积分:" + minus.ToString();
                                                string changeId = base.self.NewId;
                                                DASystemFormBill dASystemFormBill = new DASystemFormBill();
                                                // The change document gets its own new key and a
                                                // VipJfChange code, and the detail row points to it
                                                // through tagid.
                                                string code = dASystemFormBill.GetID(db, EnumFormType.VipJfChange, base.self.UserId, changeId);
                                                myDal.addJfChange(db, new
                                                {
                                                    id = changeId,
                                                    datatype = 2,
                                                    code = code,
                                                    sure_date = base.self.GetDate,
                                                    sure_name = "POS查询有赞会员",
                                                    sure_deal_date = base.self.GetDate,
                                                    sure_deal_name = base.self.UserName,
                                                    sure = 1,
                                                    sure_date2 = base.self.GetDate,
                                                    sure_emp_id2 = base.self.UserId,
                                                    sure_name2 = base.self.UserName,
                                                    sure2 = 1,
                                                    sure_date3 = base.self.GetDate,
                                                    sure_emp_id3 = base.self.UserId,
                                                    sure_name3 = base.self.UserName,
                                                    ed_date = base.self.GetDate,
                                                    ed_name = base.self.UserName,
                                                    cr_name = "有赞会员查询检查",
                                                    comment = remark,
                                                    states = 1,
                                                    cr_date = base.self.GetDate
                                                });
                                                myDal.addJfChangeSub(db, new
                                                {
                                                    id = base.self.NewId,
                                                    tagid = changeId,
                                                    vipuser_id = vipuser_id,
                                                    centum = minus,
                                                    cr_date = base.self.GetDate,
                                                    cr_name = base.self.UserName,
                                                    comment = remark
                                                });
                                                BLVipAccountDomain blvipAccount = new BLVipAccountDomain(base.self.Params);
                                                blvipAccount.JFChangeSure(db, changeId);
                                            }
                                        }
                                        db.Commit();
                                    }
                                    catch (Exception ex)
                                    {
                                        db.Rollback();
                                        cloudDataEntity.Success = true;
                                        cloudDataEntity.MessageInfo = "有赞会员覆盖志华更新出错:" + ex.Message;
                                        cloudDataEntity.Tag = -9;
                                        return cloudDataEntity;
                                    }
                                }
                                else
                                {
                                    cloudDataEntity.Success = true;
                                    cloudDataEntity.MessageInfo = "有赞会员覆盖志华更新失败:" + memberEntity.MessageInfo;
                                    cloudDataEntity.Tag = -9;
                                    return cloudDataEntity;
                                }
                            }
                        }
                        #endregion
                        // Loads the full member item for the chosen id at the current store. It
                        // then counts coupons not yet used (sure 0) whose enddate is today or
                        // later.
                        dbobj = myDal.getVipItem(db, vipuser_id, base.Self.Depot_Id);

                        #region 查询会员可用优惠券数量
                        DbObject ticksobj = db.QueryItem(@"SELECT COUNT(id) AS tick_count 
FROM dbo.vip_ticketsub (NOLOCK)
WHERE isnull(vipuser_id,-1) = @vipuser_id
	AND CAST(GETDATE() AS DATE) <= enddate
	AND sure = 0", new { vipuser_id = vipuser_id });
                        dbobj.Add("vip_tick_count", ticksobj.GetInt32("tick_count"));
                        #endregion
                        //判断卡所属店铺与当前店铺是否在同个区域
                        if (dbobj.GetBoolean("p1025"))
                        {
                            if (dbobj.GetBoolean("byarea"))
                            {
                                if (!myDal.checkVipAreaDepot(db, dbobj.GetString("viptype_id"),
                                    dbobj.GetString("reg_depot_id"),
                                    base.Self.Depot_Id))
                                {
                                    throw new ResultException("会员卡所属店铺与当前店铺不在同区域，不可使用！");
                                }
                            }
                        }
                    }
                    #endregion

                    else
                    {
                        dbobj = myDal.getVipBaseInfo(db, vipcode);
                    }
                }

                // Final gate for every path: no row, or vipuser_states 0 (not enabled) or -1
                // (expired), stops with a ResultException. Otherwise the row is returned as JSON
                // with Tag still 1001.
                if (dbobj.Count == 0)
                {
                    throw new ResultException("会员不存在或卡类型在当前区域不可使用！");
                }

                #region 会员状态检查
                if (dbobj.GetString("vipuser_states") == "0")
                {
                    throw new ResultException("会员卡未启用！");
                }
                if (dbobj.GetString("vipuser_states") == "-1")
                {
                    throw new ResultException("会员卡已失效！");
                }
                #endregion
                cloudDataEntity.Data = JsonHelper.ModelToJson<DbObject>(dbobj);
            }


            return cloudDataEntity;
        }


        /// <summary>
        /// 查询NEXT动态码
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public string GetVipInfoByBarCodeFromNext(string barcode)
        {
            // Asks the external barcode service at the URL in P1001026 for the member behind a
            // dynamic code and returns its mobile, or an empty string. Every exception in the
            // block is caught, logged under get_vip_bybarcode and turned into "". That includes
            // the missing-URL ResultException and anything ShowRaiseMessage raises.
            try
            {
                string NextUrl = string.IsNullOrEmpty(base.self.SystemParams.GetString("P1001026")) ? "" : base.self.SystemParams.GetString("P1001026");

                if (string.IsNullOrEmpty(NextUrl))
                {
                    throw new ResultException("请检查【系统参数】【P1001026 F100调用Next接口地址】是否设置！");
                }

                F100NextSDK.next_en_vipbarcode next_En_Vipbarcode = new F100NextSDK.next_en_vipbarcode();
                next_En_Vipbarcode.vipbarcode = barcode;
                F100NextSDK.NextModel nextModel = new F100NextSDK.NextModel(NextUrl, "");
                F100NextSDK.NextVipBarCodeRequest nextVipBarCodeRequest = new F100NextSDK.NextVipBarCodeRequest();
                nextVipBarCodeRequest.data = JsonHelper.ModelToJson(next_En_Vipbarcode);
                F100NextSDK.NextVipBarCodeResponse nextVipBarCodeResponse = nextModel.GetVipInfoByBarCodeFromNext(nextVipBarCodeRequest);
                DbArray dbArray = new DbArray();
                if (nextVipBarCodeResponse.Success)
                {
                    // If data is null or blank, an empty DbObject gives an empty mobile. Otherwise
                    // its text is parsed as JSON, and the result is logged before the mobile is
                    // returned.
                    DbObject dbobj = ((object)nextVipBarCodeResponse.data != null && !string.IsNullOrWhiteSpace(((object)nextVipBarCodeResponse.data).ToString())) ? (JsonHelper.JsonToDbObject(((object)nextVipBarCodeResponse.data).ToString())) : new DbObject();
                    string mobile = dbobj.GetString("mobile");

                    LogHelper2.AddSysLog("get_vip_bybarcode", barcode, JsonHelper.ModelToJson<DbObject>(dbobj),1);
                    return mobile;
                }
                else
                {
                    base.self.ShowRaiseMessage(nextVipBarCodeResponse.MessageInfo);
                    return "";
                }
            }
            catch (Exception ex)
            {
                LogHelper2.AddSysLog("get_vip_bybarcode", barcode,ex == null ? "": ex.ToString(),1);
                return "";
            }

        }


        /// <summary>
        /// Returns the points and balance row from getAccount for vipuser_id; the id is required
        /// (code 301).
        /// </summary>
        [ApiAttr("business.vipuser.account.item.get", "获取会员积分与余额")]
        public CloudDataEntity QueryAcc()
        {
            CloudDataEntity cloudDataEntity = new CloudDataEntity();

            string vipuserId = base.self.Get("vipuser_id").Value;
            base.self.CheckStringParams("会员卡号", vipuserId, true, 301);
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser myDal = new DAVipUser();

                cloudDataEntity.Data = JsonHelper.ModelToJson<DbObject>(myDal.getAccount(db, vipuserId));
            }

            return cloudDataEntity;
        }

        [ApiAttr("business.vipuser.page.query.get", "分页查询会员资料")]
        public CloudDataEntity PageQuery()
        {
            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser myDal = new DAVipUser();

                string sql = myDal.getQueryTable(db, base.self.Params);

                #region 拼接特殊查询字段行

                SqlBuilderEntity sqlBuilderEntity = new SqlBuilderEntity(db, base.self.Params);

                // The ALTERs run as their own batch before the UPDATEs. SQL Server compiles a
                // whole batch before running it, so columns added within that same batch would not
                // yet be known to its later statements.
                sqlBuilderEntity.Sql.AppendLine(@"
ALTER TABLE " + sql + @" ADD last_depot VARCHAR(100)
ALTER TABLE " + sql + @" ADD lastbuydate DATETIME
ALTER TABLE " + sql + @" ADD employe_name VARCHAR(100)
ALTER TABLE " + sql + @" ADD emp_depot_name VARCHAR(500)
ALTER TABLE " + sql + @" ADD expvip_code VARCHAR(100)
ALTER TABLE " + sql + @" ADD account_spsums NUMERIC(18, 6)
ALTER TABLE " + sql + @" ADD account_fcalcsums NUMERIC(18, 6)
ALTER TABLE " + sql + @" ADD account_centum NUMERIC(18, 6)
ALTER TABLE " + sql + @" ADD account_amount NUMERIC(18, 6)
ALTER TABLE " + sql + @" ADD account_money NUMERIC(18, 6)
ALTER TABLE " + sql + @" ADD fbuy_code VARCHAR(100)
ALTER TABLE " + sql + @" ADD fbuy_depotid VARCHAR(100)
ALTER TABLE " + sql + @" ADD fbuy_d_name VARCHAR(100)");
                sqlBuilderEntity.Execute(new { });
                sqlBuilderEntity.Clear();
                #region 更新扩展字段并输出
                // Last purchase: sales with at least one line of positive quantity are ranked per
                // member by sure_date, newest first, and rank 1 gives last_depot and lastbuydate.
                // account_spsums sums s_price * nums over all of the member's sale lines. Points,
                // balance and waysums come from vip_account. The birthday text is month-day, so 5
                // and 12 give "5-12"; a month or day of 0 becomes NULL and nulls the whole text
                // under the default null-concatenation setting.
                sqlBuilderEntity.Sql.AppendLine(@"
IF OBJECT_ID('tempdb.dbo.#temp_last_retail') <> 0 DROP TABLE #temp_last_retail;
SELECT ROW_NUMBER() OVER(PARTITION BY a.vipuser_id ORDER BY a.sure_date DESC) AS xuhao, 
       a.vipuser_id,b.s_name AS last_depot,a.sure_date AS lastbuydate
INTO #temp_last_retail
FROM dbo.u_retail AS a
LEFT JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE ISNULL(a.vipuser_id, '') <> ''
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_retailsub AS t1 WHERE t1.nums > 0 AND a.id = t1.code)
AND EXISTS(SELECT TOP 1 1 FROM " + sql + @" AS t1 WHERE a.vipuser_id = t1.id)

UPDATE a SET a.last_depot = b.last_depot,a.lastbuydate = b.lastbuydate
FROM " + sql + @" AS a
INNER JOIN (
    SELECT t1.vipuser_id,t1.last_depot,t1.lastbuydate
    FROM #temp_last_retail AS t1
    WHERE t1.xuhao = 1
) AS b ON a.id = b.vipuser_id

UPDATE a SET a.employe_name = b.name,a.emp_depot_name = c.depotid + ' ' + c.s_name
FROM " + sql + @" AS a
INNER JOIN dbo.b_employe AS b (NOLOCK) ON a.employe_id = b.id 
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON b.depot_id = c.id

UPDATE a SET a.expvip_code = b.vipcode
FROM " + sql + @" AS a
INNER JOIN dbo.vip_user AS b (NOLOCK) ON a.expvip_id > 0 AND a.expvip_id = b.id

UPDATE a SET a.account_spsums = b.spsums,account_fcalcsums = b.fcalcsums
FROM " + sql + @" AS a
INNER JOIN (
	SELECT k1.vipuser_id,SUM(k2.s_price * k2.nums) AS spsums,SUM(k2.fcalcsums) AS fcalcsums
	FROM dbo.u_retail AS k1
	INNER JOIN dbo.u_retailsub AS k2 ON k1.id = k2.code
	WHERE EXISTS(SELECT TOP 1 1 FROM " + sql + @" AS t1 WHERE k1.vipuser_id = t1.id)
	GROUP BY k1.vipuser_id
) AS b ON a.id = b.vipuser_id

UPDATE a SET a.account_centum = b.centum,a.account_amount = b.balance,a.account_money = b.waysums
FROM " + sql + @" AS a
INNER JOIN dbo.vip_account AS b (NOLOCK) ON a.id = b.vipuser_id

UPDATE a SET a.fbuy_code = b.code,a.fbuy_depotid = c.depotid,a.fbuy_d_name = c.s_name
FROM " + sql + @" AS a
INNER JOIN dbo.u_retail AS b (NOLOCK) ON a.fbuyid = b.id
LEFT JOIN dbo.b_depot AS c (NOLOCK) ON b.depot_id = c.id


SELECT row_number() over(order by tb.depotid,tb.vipcode) AS _sys_xuhao,
       tb.id,
	   tb.depotid,
	   tb.depot_name,
	   tb.viptype_name,
	   tb.vipcode,
	   tb.last_depot, 
	   tb.lastbuydate,
	   tb.employe_name,
	   tb.expvip_code,
	   tb.account_spsums,
	   tb.account_fcalcsums,
	   tb.account_centum,
	   tb.account_amount ,
	   tb.account_money ,
	   tb.fbuy_code,
	   tb.fbuy_depotid,
	   tb.fbuy_d_name, 
	   tb.emp_depot_name,
	   a.states,
	   a.code,
	   a.mobtel,
	   a.name,
	   a.st_sex,
	   a.st_profession,
	   a.st_birthday,
	   CONVERT(VARCHAR(2),CASE WHEN a.st_birth_month = 0 THEN NULL ELSE a.st_birth_month END) + '-' +
	   CONVERT(VARCHAR(2),CASE WHEN a.st_birth_day = 0 THEN NULL ELSE a.st_birth_day END) AS birthday,
	   a.st_weixin,
	   a.st_lx_qq,
	   a.st_address,
	   a.fbuyid,
	   a.fbuysums,
	   a.fbuydate,   
	   a.st_tzname,
	   a.comment,
	   a.cr_date,
	   a.baby_name1, --宝宝姓名1
	   a.baby_sex1, --性别1
	   a.baby_birth1, --宝宝生日1
	   a.baby_name2, --宝宝姓名2
	   a.baby_sex2, --性别2
	   a.baby_birth2 AS baby_birth2, --宝宝生日2
	   a.st_province,a.st_city,a.st_district,
	   isnull(a.st_usertype,'-') as st_usertype,
	   a.sms_phone,
       CASE WHEN ISNULL(a.finance_states, 0) = 0 THEN '无效'
			WHEN a.finance_states = 1 THEN '新V'
			WHEN a.finance_states = 2 THEN '唤醒'
			WHEN a.finance_states = 3 THEN '回购'
			WHEN a.finance_states = 4 THEN '休眠'
			WHEN a.finance_states = 5 THEN '流失'
			WHEN a.finance_states = 6 THEN '沉睡'
	   END AS finance_states,
       isnull(a.by_birth_lunar,0) as by_birth_lunar,
    t1.depotid as crdepotid,t1.s_name as crdepot_name,t2.name as cremp_name,tb.registtime,tb.webchat_name
INTO @@temptable
FROM " + sql + @" AS tb
INNER JOIN dbo.vip_user AS a ON tb.id = a.id
left JOIN b_depot t1 on a.cr_depot_id = t1.id
left JOIN b_employe t2 on a.cr_emp_id = t2.id
ORDER BY tb.depotid,tb.vipcode;

DROP TABLE " + sql + @";");

                sqlBuilderEntity.Execute();
                #endregion

                #endregion

                cloudDataEntity.Data = sqlBuilderEntity.TableName;
            }
            return cloudDataEntity;
        }

        /// <summary>
        /// Upgrades each posted member to viptype_id through DSVipUser.Upgrade, with one
        /// transaction per member, so members processed before a failure stay upgraded. The queue
        /// receives the whole posted array as one message after the loop.
        /// </summary>
        [ApiAttr("business.vipuser.list.update.set", "会员批量升级")]
        public void VipListUpgrade() 
        {
            string viptype_id = base.self.Get("viptype_id").Value;

            base.self.VarIsEmpty("会员卡类型", viptype_id);

            using (DbBase db = base.self.GetDbBase())
            {
                DbArray dbArray = base.self.GetDbArray;

                DSVipUser dSVipUser = new DSVipUser(base.self.Params);

                foreach (DbObject dbobj in dbArray)
                {
                    db.BeginTransaction();
                    dSVipUser.Upgrade(db, dbobj.GetString("id"), viptype_id);
                    db.Commit();
                }
                #region 推送队列
                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(base.self.Params)), EnumProducterType.vip_queue, "", dbArray, "id");
                #endregion
            }
        }

        /// <summary>
        /// Exchanges points for coupons for one member. getTicketChange returns the plan for the
        /// requested count. The account's centum must be at least its centums value. centum is the
        /// cost per coupon, and fold_value is the largest multiple allowed when by_fold is set.
        /// Issuing, point deduction and the SMS record share one transaction committed at the end.
        /// </summary>
        [ApiAttr("business.vipuser.centum.ticket.set", "会员积分兑换券")]
        public void CentumTicket()
        {
            string vipuser_id = base.self.Get("vipuser_id").Value;
            base.self.VarIsEmpty("会员", vipuser_id);

            string vipticket_change_id = base.self.Get("vipticket_change_id").Value;
            base.self.VarIsEmpty("兑换券", vipticket_change_id);

            string ticket_id = base.self.Get("ticket_id").Value;
            base.self.VarIsEmpty("兑换券", vipticket_change_id);

            // ticket_count defaults to 1 when absent; non-numeric text makes int.Parse throw
            // FormatException.
            int ticket_count = 1;
            if (!string.IsNullOrEmpty(base.self.Get("ticket_count").Value))
                ticket_count = int.Parse(base.self.Get("ticket_count").Value);

            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();

                DSVipUser dSVipUser = new DSVipUser(base.self.Params);

                DbObject dbobj = dAVipUser.getTicketChange(db, vipticket_change_id, ticket_count);
                bool by_fold = dbobj.GetBoolean("by_fold");
                DbObject vipAccount = dAVipUser.getvip_account(db, vipuser_id);

                if (vipAccount.GetDecimal("centum") < dbobj.GetDecimal("centums"))
                {
                    throw new ResultException("会员积分小于兑换积分！");
                }
                // With by_fold, the requested count may not exceed fold_value; for example,
                // fold_value 5 allows counts from 1 to 5.
                if (by_fold && ticket_count > dbobj.GetDecimal("fold_value"))
                {
                    throw new ResultException("兑换倍数不能大于最大倍数！");
                }

                DbObject resultObj = new DbObject();
                db.BeginTransaction();
                string comment;
                // by_fold issues the whole count as one multiplied batch through SetTicketbyfold;
                // otherwise SetTicket runs once per coupon.
                if (by_fold)
                {
                    comment = "积分换券-按倍";
                    resultObj = dSVipUser.SetTicketbyfold(db, vipuser_id, ticket_id, ticket_count);
                    resultObj.Add("ticket_count", ticket_count);
                    // use_centum is the negative cost, centum per coupon times count: 200 × 3
                    // gives -600. In the per-coupon path resultObj keeps only the last coupon's
                    // fields.
                    resultObj.Add("use_centum", -1 * dbobj.GetDecimal("centum") * ticket_count);
                }
                else
                {
                    comment = "积分换券";
                    for (int i = 0; i < ticket_count; i++)
                    {
                        resultObj = dSVipUser.SetTicket(db, vipuser_id, ticket_id);
                    }
                    resultObj.Add("ticket_count", ticket_count);
                    resultObj.Add("use_centum", -1 * dbobj.GetDecimal("centum") * ticket_count);
                }

                // The same negative amount is posted to the point account, with the comment naming
                // the exchange mode.
                dSVipUser.SetCentum(db, vipuser_id, -1 * dbobj.GetDecimal("centum") * ticket_count, comment, "", "");
                #region 积分兑换券短信
                SendSmsHelper Helper = new SendSmsHelper(db);
                DateTime param_bill_date =  System.DateTime.Now;

                // The whole SMS step sits in a catch that ignores every exception, so a missing
                // template type or a send failure never blocks the commit below.
                try
                {
                    #region 判断参数类型
                    VipSendMSMHelp helper = new VipSendMSMHelp();
                    DbArray dbArray = helper.GetSmsParamType();
                    // The SMS type code is the d_type of the first GetSmsParamType entry whose
                    // d_type_name is 积分兑换券. If there is none, the [0] index throws and the catch
                    // swallows it.
                    string type = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(dbArray.Where(x => x.GetString("d_type_name").Equals("积分兑换券"))
                                                                                                 .ToArray()))[0].GetString("d_type");
                    #endregion
                    #region 获取参数模板
                    DbObject dbOParam = helper.GetSmsPlatParam(db, type);
                    DbArray dbAParamSub = helper.GetSmsPlatParamSub(db, dbOParam.GetString("id"));
                    #endregion
                    string mobtel = dbobj.GetString("mobtel");
                    //选择码无手机号时，会员手机号短信
                    if (Self.SystemParams.GetBoolean("P1012004"))
                    {
                        string sms_phone = db.QueryItem("SELECT sms_phone FROM dbo.vip_user WHERE id = @vipuser_id", new { vipuser_id = vipuser_id }).GetString("sms_phone");
                        if (!string.IsNullOrWhiteSpace(sms_phone))
                        {
                            mobtel = sms_phone;
                        }
                    }
                    string vipname = dbobj.GetString("name");
                    string vipcode = dbobj.GetString("vipcode");
                    // lastcode is the number's last four characters, so 13812345678 gives 5678;
                    // numbers of four characters or fewer are used whole.
                    string _lastcode = mobtel.Length > 4 ? mobtel.Substring(mobtel.Length - 4, 4) : mobtel;

                    DbObject dbobjs = db.QueryItem(@"
SELECT a.name AS ticket_name,
       CASE WHEN ISNULL(b.dtype, 0) = 1 THEN '现金券'
			WHEN ISNULL(b.dtype, 0) = 2 THEN '折扣券'
			WHEN ISNULL(b.dtype, 0) = 3 THEN '抵值券' ELSE '现金券' END AS ticket_type
FROM dbo.vip_ticket AS a
LEFT JOIN dbo.vip_ticktype AS b ON a.ticktype_id = b.id 
WHERE a.id = @ticket_id", new { ticket_id = ticket_id });

                    DbObject p_obj_plat = new DbObject();

                    p_obj_plat.Add("name", vipname);
                    p_obj_plat.Add("vipcode", vipcode);
                    p_obj_plat.Add("mobtel", mobtel);
                    p_obj_plat.Add("code", _lastcode);
                    p_obj_plat.Add("lastcode", _lastcode);
                    p_obj_plat.Add("date", param_bill_date);
                    p_obj_plat.Add("sums", null);
                    p_obj_plat.Add("lastsums", null);
                    // The template receives the points as a positive number by negating
                    // use_centum, so -600 becomes 600.
                    p_obj_plat.Add("use_centum", -1 * resultObj.GetDecimal("use_centum"));
                    p_obj_plat.Add("ticket_name", dbobjs.GetString("ticket_name"));
                    p_obj_plat.Add("ticket_type", dbobjs.GetString("ticket_type"));
                    p_obj_plat.Add("ticket_box", resultObj.GetString("ticket_box"));
                    p_obj_plat.Add("ticket_code", resultObj.GetString("ticket_code"));
                    p_obj_plat.Add("ticket_value", resultObj.GetString("ticket_value"));
                    p_obj_plat.Add("ticket_count", resultObj.GetString("ticket_count"));
                    p_obj_plat.Add("beg_date", resultObj.GetString("beg_date"));
                    p_obj_plat.Add("end_date", resultObj.GetString("end_date"));
                    p_obj_plat.Add("TemplateParam_Type", type);

                    #region 格式化短信
                    // Fallback text with $-style tokens. SendSmsPublic uses it only when the
                    // template contains a placeholder it cannot fill, and this code does not
                    // substitute those tokens.
                    string Fmt_Message = "尊敬的$Vipname$Usex,您的储值卡$Vipcode于$Nowtime成功用$Chgcentum积分兑换$Chgsums元券.";

                    SendSmsPublic(db, Fmt_Message, dbOParam, p_obj_plat, null);
                    #endregion
                }
                catch (Exception)
                {
                }

                #endregion

                db.Commit();
            }

        }

        /// <summary>
        /// Batch exchange. vipuser_id and ticket_count are parallel comma-separated lists: "11,12"
        /// with "2,1" gives member 11 two coupons and member 12 one. All members are issued inside
        /// one transaction, and a failed check for any member throws before Commit is reached.
        /// Points are deducted by one SetCentumBatch call over the collected results. SMS rows are
        /// written after the commit, in bulk SQL through a temp table.
        /// </summary>
        [ApiAttr("business.vipuser.centum.ticket.batchset", "会员积分兑换券批量")]
        public void CentumTicketBatch() {

            string vipticket_change_id = base.self.Get("vipticket_change_id").Value;

            string ticket_id = base.self.Get("ticket_id").Value;

            string vipuser_id = base.self.Get("vipuser_id").Value;

            string ticket_count = base.self.Get("ticket_count").Value;

            // Split keeps empty entries, so "11,,12" yields an empty id. ticket_count needs at
            // least as many entries as vipuser_id, or indexing ticketcount[i] throws.
            string[] vipuserid = vipuser_id.Split(',');

            string[] ticketcount = ticket_count.Split(',');
            
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();

                DSVipUser dSVipUser = new DSVipUser(base.self.Params);

                // comment is overwritten for each member, so SetCentumBatch receives the text set
                // for the last member processed.
                string comment = "";
                DbArray temparray = new DbArray();
                db.BeginTransaction();
                for(int i=0;i< vipuserid.Length;i++)
                {
                    string vipuser_ids = vipuserid[i];
                    int ticket_counts = int.Parse(ticketcount[i]);

                    DbObject dbobj = dAVipUser.getTicketChange(db, vipticket_change_id, ticket_counts);
                    bool by_fold = dbobj.GetBoolean("by_fold");
                    DbObject vipAccount = dAVipUser.getvip_account(db, vipuser_ids);

                    // The same balance and multiple checks as the single exchange, applied to each
                    // member in turn.
                    if (vipAccount.GetDecimal("centum") < dbobj.GetDecimal("centums"))
                    {
                        throw new ResultException("会员积分小于兑换积分！");
                    }

                    if (by_fold && ticket_counts > dbobj.GetDecimal("fold_value"))
                    {
                        throw new ResultException("兑换倍数不能大于最大倍数！");
                    }

                    if (by_fold) {
                        comment = "积分换券-按倍";
                        DbObject resultObj = dSVipUser.SetTicketbyfold(db, vipuser_ids, ticket_id, ticket_counts);
                        resultObj.Add("ticket_count", ticket_counts);
                        resultObj.Add("use_centum", -1 * dbobj.GetDecimal("centum") * ticket_counts);
                        temparray.Add(resultObj);
                    }
                    else
                    {
                        comment = "积分换券";
                        DbObject resultObj = new DbObject();
                        for (int j = 0; j < ticket_counts; j++)
                        {
                            resultObj = dSVipUser.SetTicket(db, vipuser_ids, ticket_id);
                        }
                        // In the per-coupon path vipuser_id is set on the last coupon's result, so
                        // the SMS join at the end can find the member.
                        resultObj.Set("vipuser_id", vipuser_ids);
                        resultObj.Add("ticket_count", ticket_counts);
                        resultObj.Add("use_centum", -1 * dbobj.GetDecimal("centum") * ticket_counts);
                        temparray.Add(resultObj);
                    }
                }
                dSVipUser.SetCentumBatch(db, temparray, comment, "", "");

                db.Commit();

                //短信模板发送
                #region 创建临时参数表
                string temptale = base.self.GetTempTable;
                // Temp table with one row per collected result. It is filled from temparray after
                // each value is turned to string and back through JSON, so InsertDbArry can map
                // the columns by name.
                db.Execute(@"
CREATE TABLE " + temptale + @"
(
	vipuser_id BIGINT,
	ticket_box VARCHAR(100),
	ticket_code VARCHAR(100),
    ticket_value VARCHAR(100),
	ticket_count INT,
	use_centum DECIMAL(18, 6),
	beg_date DATETIME,
	end_date DATETIME
)");
                db.InsertDbArry(temptale, 
                    JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(temparray.Select(c => new
                    {
                        vipuser_id = c.GetString("vipuser_id"),
                        ticket_box = c.GetString("ticket_box"),
                        ticket_code = c.GetString("ticket_code"),
                        ticket_count = c.GetString("ticket_count"),
                        ticket_value = c.GetString("ticket_value"),
                        use_centum = c.GetString("use_centum"),
                        beg_date = c.GetString("beg_date"),
                        end_date = c.GetString("end_date")
                    })
                    .ToList())));
                #endregion

                #region 新短信发送
                VipSendMSMHelp helper = new VipSendMSMHelp();
                DbArray dbArray = helper.GetSmsParamType();
                // This type lookup has no surrounding catch. If no 积分兑换券 type exists, the
                // exception surfaces after coupons and points are already committed.
                string type = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(dbArray.Where(x => x.GetString("d_type_name").Equals("积分兑换券"))
                                                                                             .ToArray()))[0].GetString("d_type");

                 #endregion
                 #region 获取参数模板
                DbObject dbOParam = helper.GetSmsPlatParam(db, type);                
                #endregion
                #region 格式化短信

                string Template = dbOParam.GetString("content");
                // A blank template sends nothing. Otherwise each member row is rendered in SQL by
                // nested REPLACE of the ${...} placeholders and inserted into sms_message with
                // states -1 and sure 0, addressed to vip_user.mobtel. Here ${date} is today's date
                // without time, and ${use_centum} shows the negated cost, so -600 becomes 600.
                if (!string.IsNullOrWhiteSpace(Template))
                {
                    DbObject dbobjs = db.QueryItem(@"
SELECT a.name AS ticket_name,
       CASE WHEN ISNULL(b.dtype, 0) = 1 THEN '现金券'
			WHEN ISNULL(b.dtype, 0) = 2 THEN '折扣券'
			WHEN ISNULL(b.dtype, 0) = 3 THEN '抵值券' ELSE '现金券' END AS ticket_type
FROM dbo.vip_ticket AS a
LEFT JOIN dbo.vip_ticktype AS b ON a.ticktype_id = b.id 
WHERE a.id = @ticket_id", new { ticket_id = ticket_id });

                    db.Execute(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT dbo.func_id() AS id,
       -1 AS states,
       REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
           @template,
	       '${name}',b.name),
	       '${date}',CONVERT(VARCHAR(10), GETDATE(), 120)),
		   '${use_centum}',-1 * CAST(a.use_centum AS FLOAT)),
		   '${ticket_name}',@ticket_name),
		   '${ticket_type}',@ticket_type),                
           '${ticket_box}',a.ticket_box),
           '${ticket_code}',a.ticket_code),
           '${ticket_count}',a.ticket_count),
           '${ticket_value}',a.ticket_value),
           '${beg_date}',CONVERT(VARCHAR(10), a.beg_date, 120)),
		   '${end_date}',CONVERT(VARCHAR(10), a.end_date, 120)) AS msg,
	   GETDATE() AS setdate,
       0 AS sure,
       b.mobtel AS tel,
       GETDATE() AS crdate,
       @crname AS crname,
       0 AS chk_sure,
       @d_type AS d_type
INTO #temp_data
FROM " + temptale + @" AS a
INNER JOIN dbo.vip_user AS b (NOLOCK) ON a.vipuser_id = b.id

INSERT INTO dbo.sms_message(id,states,msg,setdate,sure,tel,crdate,crname,chk_sure,d_type)
SELECT id,states,msg,setdate,sure,tel,crdate,crname,chk_sure,d_type
FROM #temp_data", new
                    {
                        template = Template,
                        ticket_name = dbobjs.GetString("ticket_name"),
                        ticket_type = dbobjs.GetString("ticket_type"),
                        crname = base.self.UserName,
                        d_type = type
                    });
                }
                #endregion
            }

        }

        /// <summary>
        /// Moves the posted members to depot_id in one transaction. For each member, the current
        /// store from getdepot gives the old depot id and the text appended to the comment, and a
        /// transfer record and an update record are written. With filter_clear_emp set, cr_emp_id
        /// is also cleared to null. The queue receives the whole array after the commit.
        /// </summary>
        [ApiAttr("business.vipuser.batch.depot.set", "会员批量转店")]
        public void BatchSetDepot()
        {
            string depot_id = base.self.Get("depot_id").Value;
            bool qk_empId = base.self.Get("filter_clear_emp").ToBool();
            base.self.CheckStringParams("店铺编号", depot_id, true, 301);

            string CrName= base.self.UserName;
            // CrDate is the server time as text in the current culture's format, passed to
            // addVIPTransrecord.
            string CrDate = DateTime.Now.ToString();
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();
                DbArray dbArray = base.self.GetDbArray;

                db.BeginTransaction();
                foreach (DbObject dbobj in dbArray)
                {
                    string old_depot_id = dAVipUser.getdepot(db, dbobj.GetString("id")).GetString("id");
                    // The new comment is getdepot's comment followed by 由, the old store's s_name
                    // and 转入.
                    string comment = dAVipUser.getdepot(db, dbobj.GetString("id")).GetString("comment") + "由" + dAVipUser.getdepot(db, dbobj.GetString("id")).GetString("s_name") + "转入";
                    if (qk_empId)
                    {
                        string cr_emp_id = null;
                        dAVipUser.edituser(db, new
                        {
                            depot_id = depot_id,
                            cr_emp_id = cr_emp_id,
                            comment = comment,
                        }, dbobj.GetString("id"));
                    }
                    else
                    {
                        dAVipUser.edituser(db, new
                        {
                            depot_id = depot_id,
                            comment = comment,
                        }, dbobj.GetString("id"));
                    }
                        //插入VIP转店日志
                        new DAVIPTransFerByDepot().addVIPTransrecord(db, dbobj.GetString("id"), old_depot_id, depot_id, CrName, CrDate);
                    //插入VIP修改记录     
                    dAVipUser.addVIPupdate(db, base.self.GetDate, base.self.UserName, dbobj.GetString("id"));
                }

                db.Commit();
                #region 推送队列
                ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(base.self.Params)), EnumProducterType.vip_queue, "", dbArray, "id");
                #endregion
            }
        }

        /// <summary>
        /// Returns in Data the SQL text that selects the member's valid exchange plans from the
        /// table built by getTickChangeSet, ordered by code, rather than the rows themselves.
        /// vipcode is required.
        /// </summary>
        [ApiAttr("business.vipuser.centum.ticket.data.get", "查询会员有效积分换券方案")]
        public CloudDataEntity GetTickChangeSet()
        {
            DbObject postObj = base.self.GetDbObject;

            if (postObj.IsNullOrEmpty("vipcode"))
            {
                self.ShowRaiseMessage("请输入会员卡号！");
            }

            CloudDataEntity cloudDataEntity = new CloudDataEntity();
            using (DbBase db = base.self.GetDbBase())
            {

                DAVipUser dAVipUser = new DAVipUser();
                string sql = dAVipUser.getTickChangeSet(db, base.self.Params, postObj);

                cloudDataEntity.Data = @"select * from " + sql + @" a order by a.code";
            }
            return cloudDataEntity;
        }


        private void EditStates(DbBase db, string id)
        {
            DAVipUser dAVipUser = new DAVipUser();
        }

        /// <summary>
        /// Compares the character count with the byte count under Encoding.Default. Plain ASCII
        /// digits give equal counts, while a full-width digit takes more than one byte, makes them
        /// differ and triggers the message.
        /// </summary>
        private void CheckPhoneStyle(string mobtel)
        {
            if (!(mobtel.Length == System.Text.Encoding.Default.GetByteCount(mobtel)))
            {
                base.self.ShowRaiseMessage("当前输入的手机号格式不正确，请检查全角半角！");
            }
        }

        /// <summary>
        /// Renders an SMS from obj_param's template and records it. GetAllSubstring lists the
        /// placeholders, and each known name is replaced from obj_plat. date is formatted
        /// yyyy-MM-dd HH:mm:ss, ticket_value with two decimals and end_date as yyyy-MM-dd. The
        /// first unknown name, such as beg_date, stops the loop, and the caller's Fmt_Message is
        /// used instead of the partly filled template. A blank template sends nothing.
        /// </summary>
        private void SendSmsPublic(DbFactory db, string Fmt_Message, DbObject obj_param, DbObject obj_plat, DbObject obj_paramsub)
        {
            #region 获取参数模板内容
            string Template = obj_param.GetString("content");
            #endregion 
            if (!string.IsNullOrWhiteSpace(Template))
            {
                bool can_send = true;
                List<string> params_name = GetAllSubstring(Template, "${", "}");
                foreach (string item in params_name)
                {
                    if (item == "name") Template = Template.Replace("${name}", obj_plat.GetString("name"));
                    else if (item == "vipcode") Template = Template.Replace("${vipcode}", obj_plat.GetString("vipcode"));
                    else if (item == "mobtel") Template = Template.Replace("${mobtel}", obj_plat.GetString("mobtel"));
                    else if (item == "lastcode") Template = Template.Replace("${lastcode}", obj_plat.GetString("lastcode"));
                    else if (item == "date") Template = Template.Replace("${date}", obj_plat.GetDateTime("date").ToString("yyyy-MM-dd HH:mm:ss"));
                    else if (item == "sums") Template = Template.Replace("${sums}", obj_plat.GetString("sums"));
                    else if (item == "lastsums") Template = Template.Replace("${lastsums}", obj_plat.GetString("lastsums"));
                    else if (item == "use_centum") Template = Template.Replace("${use_centum}", obj_plat.GetString("use_centum"));
                    else if (item == "ticket_value") Template = Template.Replace("${ticket_value}", obj_plat.GetDecimal("ticket_value").ToString("F2"));
                    else if (item == "ticket_name") Template = Template.Replace("${ticket_name}", obj_plat.GetString("ticket_name"));
                    else if (item == "ticket_type") Template = Template.Replace("${ticket_type}", obj_plat.GetString("ticket_type"));
                    else if (item == "ticket_box") Template = Template.Replace("${ticket_box}", obj_plat.GetString("ticket_box"));
                    else if (item == "ticket_code") Template = Template.Replace("${ticket_code}", obj_plat.GetString("ticket_code"));
                    else if (item == "ticket_count") Template = Template.Replace("${ticket_count}", obj_plat.GetString("ticket_count"));
                    else if (item == "end_date") Template = Template.Replace("${end_date}", obj_plat.GetDateTime("end_date").ToString("yyyy-MM-dd"));
                    else
                    {
                        can_send = false;
                        break;
                    }

                }

                if (can_send)
                {
                    Fmt_Message = Template;
                }
                #region 写入短信
                // The helper is prepared on every call, but a send happens only when the SendSms
                // configuration value selects the ManDaoSmsSend sender. A result text of "OK" is
                // recorded with Add_Sure and any other result with Add, both stamped with
                // obj_plat's date.
                SendSmsHelper Helper = new SendSmsHelper(db);
                Helper.Self = self;
                Helper.TelPhone = obj_plat.GetString("mobtel");
                Helper.Fmt_Message = Fmt_Message;
                Helper.SmsEntity.Vipcode = obj_plat.GetString("vipcode");
                Helper.SmsEntity.Sums = obj_plat.GetDecimal("sums");
                Helper.SmsEntity.LastSums = obj_plat.GetDecimal("lastsums");
                Helper.TemplateParam_Type = obj_plat.GetString("TemplateParam_Type");
                string sms_result = "";
                string platform = ConfigHelper.GetValue("SendSms");
                if (platform == "mandao")
                {
                    ManDaoSmsSend manDaoSmsSend = new ManDaoSmsSend(base.self.Params);
                    ManDaoEntity param = new ManDaoEntity();
                    param.mobile = obj_plat.GetString("mobtel");
                    param.content = Fmt_Message;
                    var result = manDaoSmsSend.SendSms(db, param);
                    sms_result = result.MessageInfo;
                    if (sms_result == "OK")
                    {
                        Helper.Add_Sure(base.self.Params, obj_plat.GetDateTime("date"), sms_result);
                    }
                    else
                    {
                        Helper.Add(base.self.Params, obj_plat.GetDateTime("date"), sms_result);
                    }
                }

                #endregion
            }
        }


        #region 模板参数解析
        /// <summary>
        /// Returns every text enclosed between startStr and endStr, in order of appearance. At each
        /// position whose text equals startStr, it scans forward to the first endStr and takes what
        /// lies between. Example with "Hi ${name}!", "${" and "}": the match at index 3 gives n =
        /// 4, the end is found at index 9, and Substring(5, 4) yields "name". An unterminated
        /// marker adds nothing.
        /// </summary>
        public static List<string> GetAllSubstring(string content, string startStr, string endStr)
        {
            List<string> ls = new List<string>();
            int lengh = content.Length;

            int lengh_startStr = startStr.Length;
            int lengh_endStr = endStr.Length;
            for (int i = 0; i < lengh; i++)
            {
                string subStr = startStr.Substring(0, 1);

                if (content[i].ToString() == subStr)
                {
                    int n = i + lengh_startStr - 1;
                    if (n >= lengh)
                    {
                        continue;
                    }
                    else
                    {
                        string subStr1 = content.Substring(i, lengh_startStr);
                        if (subStr1.Equals(startStr))
                        {
                            for (int j = n; j < lengh; j++)
                            {
                                string subStr2 = "";
                                for (int k = 0; k < lengh_endStr; k++)
                                {
                                    subStr2 = subStr2 + content[j];
                                }

                                if (subStr2 == endStr && endStr != startStr)
                                {
                                    int lenghth = j - n;
                                    string result = content.Substring(n + 1, lenghth - 1);
                                    ls.Add(result);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return ls;
        }
        #endregion

        /// <summary>
        /// Builds the CDP client after checking its settings. P1040001 must be on, P1040002
        /// (service URL) and P1040004 (default card type name) must be set, and oscdp_private_key
        /// must be present in the site configuration. Any failure, including these
        /// ResultExceptions, is rethrown as one ResultException prefixed 配置文件加载出错. The connection
        /// from myself only lives for the using scope; the checks read base.self's parameters.
        /// </summary>
        public F100CDPSDK.CdpModel CheckCdpModel(BaseBusiness myself)
        {
            try
            {
                using (DbBase db = myself.GetDbBase())
                {
                    if (!base.self.SystemParams.GetBoolean("P1040001"))
                    {
                        throw new ResultException("请检查【系统参数】【P1040001 CDP接口启用】已开启！");
                    }
                    string CdpUrl = string.IsNullOrEmpty(base.self.SystemParams.GetString("P1040002")) ? "" : base.self.SystemParams.GetString("P1040002");
                    string CdpDefaultVipClasss = string.IsNullOrEmpty(base.self.SystemParams.GetString("P1040004")) ? "" : base.self.SystemParams.GetString("P1040004");
                    string CdpKey = ConfigHelper.GetValue("oscdp_private_key");
                    if (string.IsNullOrEmpty(CdpUrl))
                    {
                        throw new ResultException("请检查【系统参数】【P1040002 CDP接口地址】是否设置！");
                    }
                    if (string.IsNullOrEmpty(CdpDefaultVipClasss))
                    {
                        throw new ResultException("请检查【系统参数】【P1040004 CDP接口注册会员默认卡类型】是否设置！");
                    }
                    if (string.IsNullOrEmpty(CdpKey))
                    {
                        throw new ResultException("请检查【site.settings】文件【oscdp_private_key】欧莎CDP私钥是否设置！");
                    }
                    CdpModel cdpModel = new CdpModel(CdpUrl, CdpKey);
                    return cdpModel;
                }
            }
            catch (Exception ex)
            {
                throw new ResultException("配置文件加载出错" + ex.Message);
            }
        }

        //cdp对会员的自动新增
        public string CdpVipAdd(string pos_depot_id, string pos_user_id, string pos_userid, string pos_user_name, string cdp_vipcode, string cdp_vipmobile)
        {
            // Creates a local member for a CDP member on its own connection and transaction. It
            // writes one vip_user row and one vip_cardvip row, with the CDP id as card number and
            // the CDP mobile as phone. The card type is looked up by the name in P1040004 and must
            // exist. Returns the new vip_user id, which QueryBaseItem reads back.
            string result = "";
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();
                DASystemFormBill dASystemFormBill = new DASystemFormBill();
                string cdpViptypeName = string.IsNullOrEmpty(base.self.SystemParams.GetString("P1040004")) ? "" : base.self.SystemParams.GetString("P1040004");
                DbObject obj = dAVipUser.GetVipTypeByName(db, new { name = cdpViptypeName });//CDP注册会员默认卡类型
                if (obj == null || obj.Count == 0)
                {
                    throw new ResultException("注册CDP会员卡类型无效！");
                }
                db.BeginTransaction();
                string comment = "CDP会员";
                // The vip_user row takes cardId as its id and points to id as vipcard_id. The card
                // row takes id and points back with vipuser_id = cardId, so the returned para1.id
                // is the member key.
                string id = base.self.NewId;
                string cardId = base.self.NewId;
                string depot_id = pos_depot_id;
                string viptypeid = obj.GetString("id");//会员卡类型
                // The document code is issued for the member key (cardId), as in the other
                // creation paths.
                string code = dASystemFormBill.GetID(db, EnumFormType.VipUserBill, pos_userid, cardId);
                // The name is the fixed text CDP会员, gender 保密 and all balances zero. The password
                // column gets a fixed precomputed hash literal instead of one computed at run
                // time.
                var para1 = new
                {
                    id = cardId,//主键
                    datatype = 1,
                    code =code,//编号
                    vipcode = cdp_vipcode,//会员卡号
                    mobtel = cdp_vipmobile,//手机号
                    name = comment,//会员姓名
                    vipcard_id = id,//会员卡主键
                    depot_id = depot_id,//开卡店铺id
                    employe_id = pos_user_id,//开卡导购员id     

                    account_balance = 0,
                    account_centum = 0,//会员账户积分
                    account_money = 0,//会员账户金额
                    waysums = 0,//会员余额
                    st_sex = "保密",//会员性别
                    cr_name = pos_user_name,//开卡员工
                    cr_date = base.self.GetDate,//开卡时间
                    viptype_id = viptypeid,//会员卡类型
                    passcodemd5 = "202CB962AC59075B964B07152D234B70",//会员默认密码
                    cr_emp_id = pos_user_id,//开卡导购员ID
                    cr_depot_id = pos_depot_id,//开卡店铺id
                };
                //创建会员记录
                dAVipUser.AddTable(db, "vip_user", para1);
                var para2 = new
                {
                    id = id,
                    datatype = 1,
                    code = para1.vipcode,//会员卡号
                    states = 1,//状态
                    viptype_id = viptypeid,//会员卡类型
                    vipuser_id = cardId,//会员id
                    p1001 = obj.GetString("p1001"),//折扣率
                    p1002 = obj.GetString("p1002"),//积分比率
                    p1003 = obj.GetString("p1003"),//注册赠送积分
                    p1004 = obj.GetString("p1004"),//赠送券类型
                    cr_date = base.self.GetDate,//开卡时间
                    cr_name = pos_user_name//开卡员工
                };
                //创建会员对应会员卡记录
                dAVipUser.AddTable(db, "vip_cardvip", para2);
                db.Commit();
                result = para1.id;
            }
            return result;
        }

        #region CDP 可用积分券查询
        /// <summary>
        /// Asks CDP which points and coupons can be used for a customer order. The order lines from
        /// getVipRetailSub become orderItems (amount, num, spu, sku). The order's member card
        /// number and store code are read from u_orderpc and must both be present. Success is true
        /// only when CDP answers successfully with data, which is returned as JSON. An order with
        /// no lines raises a message.
        /// </summary>
        [ApiAttr("cdp.vipuser.query.ticketjf", "CDP查询可用积分券")]
        public CloudDataEntity QueryDetailsTicketJf()
        {
            CloudDataEntity entity = new CloudDataEntity();
            entity.Success = false;
            using (DbBase db = base.self.GetDbBase())
            {
                DAVipUser dAVipUser = new DAVipUser();
                string orderid = base.self.Get("id").Value;//订单号  必填
                DbArray vipsub = dAVipUser.getVipRetailSub(db, new { id = orderid });
                #region 获取客户订单明细数据
                List<F100CDPSDK.CdpQueryDetailsTicketJf_orderItem> orderItems = new List<F100CDPSDK.CdpQueryDetailsTicketJf_orderItem>();

                if (vipsub != null && vipsub.Count > 0)
                {
                    foreach (var item in vipsub)
                    {
                        orderItems.Add(new F100CDPSDK.CdpQueryDetailsTicketJf_orderItem()
                        {
                            amount = item.GetDecimal("amount"),
                            num = item.GetInt32("num"),
                            spu = item.GetString("spu"),
                            sku = item.GetString("sku")
                        });
                    }
                }
                else
                {
                    base.self.ShowRaiseMessage("明细不能为空！");
                }
                #endregion
                #region 获取SHOPCODE
                DbObject patobj = db.QueryItem(@"
SELECT b.vipcode,c.depotid
FROM dbo.u_orderpc AS a
INNER JOIN dbo.vip_user AS b ON a.vipuser_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE a.id = @id", new { id = orderid });
                string vipcode = patobj.GetString("vipcode");
                string shopCode = patobj.GetString("depotid");
                base.self.CheckStringParams("卡号", vipcode, true, 301);
                base.self.CheckStringParams("店铺", shopCode, true, 301);
                #endregion

                #region 调用接口
                F100CDPSDK.CdpQueryDetailsTicketJfRequest reqDTO = new F100CDPSDK.CdpQueryDetailsTicketJfRequest();

                reqDTO.id = vipcode;
                reqDTO.shopCode = shopCode;

                if (orderItems != null && orderItems.Count > 0)
                {
                    reqDTO.orderItems = orderItems;
                }
                F100CDPSDK.CdpQueryDetailsTicketJfResponse Obj = CdpQueryDetailsTicketJf(reqDTO, orderid);
                //调用完成接口，存在data数据
                if (Obj != null)
                {
                    if (Obj.success && Obj.data != null)
                    {
                        entity.Success = true;
                        entity.Data = JsonHelper.ModelToJson<F100CDPSDK.en_ret_vipticketjf>(Obj.data);
                    }
                    else
                    {
                        base.self.ShowRaiseMessage("【接口调用正常】CDP预结算查询可用积分/优惠券接口返回失败:" + (Obj.message != null ? Obj.message : ""));
                    }
                }
                else
                {
                    base.self.ShowRaiseMessage("【接口调用异常】CDP预结算查询可用积分/优惠券接口返回异常!");
                }
                #endregion
            }
            return entity;
        }
        #endregion
        #region CDP 预结算 可用积分券冻结
        /// <summary>
        /// Asks CDP to hold one right (rightsType and rightsId) for an order during checkout. All
        /// inputs come straight from the request, with orderId and rightsId read as 64-bit
        /// integers. Success is true only when the call succeeds and its boolean data is true; a
        /// false data value or a failed call raises the CDP message.
        /// </summary>
        [ApiAttr("cdp.vipuser.tryoccupy.ticketjf", "CDP冻结可用积分券")]
        public CloudDataEntity TryOccupyTicketJf()
        {
            CloudDataEntity entity = new CloudDataEntity();
            entity.Success = false;
            using (DbBase db = base.self.GetDbBase())
            {
                #region 调用接口
                F100CDPSDK.CdpTryOccupyTicketJfRequest reqDTO = new F100CDPSDK.CdpTryOccupyTicketJfRequest();
                reqDTO.id = base.self.Get("vipcode").Value;
                reqDTO.orderId = base.self.Get("orderId").AsInt64;
                reqDTO.shopCode = base.self.Get("shopCode").Value;
                reqDTO.rightsType = base.self.Get("rightsType").AsInt32;
                reqDTO.rightsId = base.self.Get("rightsId").AsInt64;
                F100CDPSDK.CdpTryOccupyTicketJfResponse Obj = CdpTryOccupyTicketJf(reqDTO);
                //调用完成接口，存在data数据
                if (Obj != null)
                {
                    if (Obj.success)
                    {
                        if (Obj.data)
                        {
                            entity.Success = true;
                        }
                        else
                        {
                            base.self.ShowRaiseMessage("【接口调用正常】CDP结算使用积分/优惠券返回失败:" + (Obj.message != null ? Obj.message : ""));
                        }
                    }
                    else
                    {
                        base.self.ShowRaiseMessage("【接口调用正常】CDP结算使用积分/优惠券返回失败:" + (Obj.message != null ? Obj.message : ""));
                    }
                }
                else
                {
                    base.self.ShowRaiseMessage("【接口调用异常】CDP结算使用积分/优惠券接口返回异常!");
                }
                #endregion
            }
            return entity;
        }
        #endregion
        #region CDP 确认或释放冻结的积分券
        [ApiAttr("cdp.vipuser.confirmfinish.ticketjf", "CDP确认或释放可用积分券")]
        public CloudDataEntity ConfirmFinishTicketJf()
        {
            CloudDataEntity entity = new CloudDataEntity();
            entity.Success = false;
            return entity;
        }
        #endregion
        /// <summary>
        /// Looks up a CDP member by scanned code for a store and returns the raw response, or null
        /// when the call threw. The log status becomes 1 on success and -1 on a thrown error, and
        /// stays 0 for an unsuccessful answer. The finally block writes a system log and a CDP log
        /// row through DAVipUser.AddLog for every attempt.
        /// </summary>
        public F100CDPSDK.CdpMemberVipResponse GetVipInfoByBarCodeFromCDP(string barcode, string depotid)
        {
            DbObject vipMemberObj = new DbObject();
            string msg = "接口返回为空";
            CDPAPI_LogMsg cdpapi_LogMsg = new CDPAPI_LogMsg("CDP会员按动态码查询", 0);
            F100CDPSDK.CdpMemberVipResponse memberVipRes = null;
            try
            {
                cdpapi_LogMsg.ApiCode = barcode;
                cdpapi_LogMsg.ShopCode = depotid;
                F100CDPSDK.CdpModel CdpModel = CheckCdpModel(self);
                F100CDPSDK.CdpMemberVipRequest CdpMemberVipsReq = new F100CDPSDK.CdpMemberVipRequest();
                CdpMemberVipsReq.scanCode = barcode;
                CdpMemberVipsReq.shopCode = depotid;
                memberVipRes = CdpModel.CdpMemberVip(CdpMemberVipsReq);
                cdpapi_LogMsg.ApiParam = memberVipRes.postValues;
                if (memberVipRes != null)
                {
                    if (memberVipRes.success)
                    {
                        cdpapi_LogMsg.status = 1;
                    }
                    msg = memberVipRes.message;
                    cdpapi_LogMsg.ApiResult = memberVipRes.message;
                }
                else
                {
                    cdpapi_LogMsg.status = -1;
                    cdpapi_LogMsg.ApiResult = "response返回为空";
                }
            }
            catch (Exception ex)
            {
                msg = "接口处理失败" + ex.Message;
                cdpapi_LogMsg.status = -1;
                cdpapi_LogMsg.ApiResult = msg;
            }
            finally
            {
                LogHelper2.AddSysLog1("cdp_vip_scanCode", barcode, cdpapi_LogMsg.ApiParam.ToString(),cdpapi_LogMsg.ApiResult.ToString(), msg, cdpapi_LogMsg.status);
                DAVipUser dAVipUser = new DAVipUser();
                dAVipUser.AddLog(self, cdpapi_LogMsg);
            }
            return memberVipRes;
        }
        /// <summary>
        /// Same pattern as the barcode lookup, but by CDP member id. vipcode must be numeric:
        /// otherwise Convert.ToInt64 throws FormatException, which the catch turns into status -1
        /// and a null result.
        /// </summary>
        public F100CDPSDK.CdpMemberVipResponse GetVipInfoByVipCodeFromCDP(string vipcode, string depotid)
        {
            DbObject vipMemberObj = new DbObject();
            string msg = "接口返回为空";
            CDPAPI_LogMsg cdpapi_LogMsg = new CDPAPI_LogMsg("CDP会员按ID查询", 0);
            F100CDPSDK.CdpMemberVipResponse memberVipRes = null;
            try
            {
                cdpapi_LogMsg.ApiCode = vipcode;
                cdpapi_LogMsg.ShopCode = depotid;
                F100CDPSDK.CdpModel CdpModel = CheckCdpModel(self);
                F100CDPSDK.CdpMemberVipByIdRequest CdpMemberVipsReq = new F100CDPSDK.CdpMemberVipByIdRequest();
                CdpMemberVipsReq.id = Convert.ToInt64(vipcode);
                CdpMemberVipsReq.shopCode = depotid;
                memberVipRes = CdpModel.CdpMemberVipById(CdpMemberVipsReq);
                cdpapi_LogMsg.ApiParam = memberVipRes.postValues;
                if (memberVipRes != null)
                {
                    if (memberVipRes.success)
                    {
                        cdpapi_LogMsg.status = 1;
                    }
                    msg = memberVipRes.message;
                    cdpapi_LogMsg.ApiResult = memberVipRes.message;
                }
                else
                {
                    cdpapi_LogMsg.status = -1;
                    cdpapi_LogMsg.ApiResult = "response返回为空";
                }
            }
            catch (Exception ex)
            {
                msg = "接口处理失败" + ex.Message;
                cdpapi_LogMsg.status = -1;
                cdpapi_LogMsg.ApiResult = msg;
            }
            finally
            {
                LogHelper2.AddSysLog1("cdp_vip_vipcode", vipcode, cdpapi_LogMsg.ApiParam.ToString(), cdpapi_LogMsg.ApiResult.ToString(), msg, cdpapi_LogMsg.status);
                DAVipUser dAVipUser = new DAVipUser();
                dAVipUser.AddLog(self, cdpapi_LogMsg);
            }
            return memberVipRes;
        }
        /// <summary>
        /// Wraps CdpModel.CdpQueryDetailsTicketJf with logging. The log entry starts with the order
        /// id and card number, and status becomes 1 or -1 from success. An exception sets -1 with
        /// its message, and the entry is saved in finally. Returns the response, or null after an
        /// exception.
        /// </summary>
        public F100CDPSDK.CdpQueryDetailsTicketJfResponse CdpQueryDetailsTicketJf(F100CDPSDK.CdpQueryDetailsTicketJfRequest request, string orderid)
        {
            CDPAPI_LogMsg cdpapi_LogMsg = new CDPAPI_LogMsg("CDP查询可用积分券", 0, "接口返回为空", orderid, request.id.ToString());
            F100CDPSDK.CdpQueryDetailsTicketJfResponse ret_obj = null;
            try
            {
                cdpapi_LogMsg.ShopCode = request.shopCode.ToString();
                F100CDPSDK.CdpModel CdpModel = CheckCdpModel(self);
                #region 调用接口
                ret_obj= CdpModel.CdpQueryDetailsTicketJf(request);
                #endregion
                cdpapi_LogMsg.ApiParam = ret_obj.postValues;
                if (ret_obj != null)
                {
                    cdpapi_LogMsg.status = ret_obj.success ? 1 : -1;
                    cdpapi_LogMsg.ApiResult = ret_obj.message;
                }
                else
                {
                    cdpapi_LogMsg.status = -1;
                    cdpapi_LogMsg.ApiResult = "response返回为空";
                }
            }
            catch (Exception ex)
            {
                cdpapi_LogMsg.status = -1;
                cdpapi_LogMsg.ApiResult = "接口处理失败" + ex.Message;
            }
            finally
            {
                DAVipUser dAVipUser = new DAVipUser();
                dAVipUser.AddLog(self, cdpapi_LogMsg);
            }
            return ret_obj;
        }
        /// <summary>
        /// Same wrapper for the hold request. It also logs rightsType and rightsId and sets
        /// ResultCode to "1" only when status is 1.
        /// </summary>
        public F100CDPSDK.CdpTryOccupyTicketJfResponse CdpTryOccupyTicketJf(F100CDPSDK.CdpTryOccupyTicketJfRequest request)
        {
            CDPAPI_LogMsg cdpapi_LogMsg = new CDPAPI_LogMsg("CDP结算使用积分券", 0, "接口返回为空", request.orderId.ToString(), request.id.ToString());
            F100CDPSDK.CdpTryOccupyTicketJfResponse ret_obj = null;
            try
            {
                cdpapi_LogMsg.ShopCode = request.shopCode.ToString();
                cdpapi_LogMsg.PlanType = request.rightsType;
                cdpapi_LogMsg.PlanId = request.rightsId.ToString();
                F100CDPSDK.CdpModel CdpModel = CheckCdpModel(self);
                #region 调用接口
                ret_obj = CdpModel.CdpTryOccupyTicketJf(request);
                #endregion
                cdpapi_LogMsg.ApiParam = ret_obj.postValues;
                if (ret_obj != null)
                {
                    cdpapi_LogMsg.status = ret_obj.success ? 1 : -1;
                    cdpapi_LogMsg.ApiResult = ret_obj.message;
                }
                else
                {
                    cdpapi_LogMsg.status = -1;
                    cdpapi_LogMsg.ApiResult = "response返回为空";
                }
            }
            catch (Exception ex)
            {
                cdpapi_LogMsg.status = -1;
                cdpapi_LogMsg.ApiResult = "接口处理失败" + ex.Message;
            }
            finally
            {
                cdpapi_LogMsg.ResultCode = cdpapi_LogMsg.status == 1 ? "1" : "0";
                DAVipUser dAVipUser = new DAVipUser();
                dAVipUser.AddLog(self, cdpapi_LogMsg);
            }
            return ret_obj;
        }
        
    }
}

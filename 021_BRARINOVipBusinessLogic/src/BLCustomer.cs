/*
 * Handles the wholesale customer records stored in h_customer and exposes each operation as an API
 * endpoint through ApiAttr. Each method reads its request values through self, opens a DbBase in a
 * using block, and then either calls DACustomer or runs SQL directly. Adding and full editing
 * share the same validation path: address checks when P1022045 is on, then mobile, name and
 * contact-phone uniqueness checks, scoped to s_merchant when P1001324 is on. Adding calls
 * proc_customer_tovipuser once the row exists. Editing links the customer to a vip_user, creating
 * a card and user when neither exists for the mobile number, and does this inside one transaction.
 * The other methods cover state changes, brand copying, report fields and report data, and batch
 * updates of depot, guide and customer level.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Vip.DataAccess;
using Cloud.Public.DataAccess.system;

namespace BRARINO.Vip.BusinessLogic
{
    /// <summary>
    /// 会员-批发客户-客户档案
    /// </summary>
    [ApiAttr("会员业务-批发客户-业务管理")]
    public class BLCustomer : BaseBusiness
    {
        /// <summary>
        /// 获取查询字段
        /// </summary>
        [ApiAttr("business.customer.query.fields.get", "获取档案查询字段列表")]
        public CloudDataEntity GetQfields()
        {
            CloudDataEntity result = new CloudDataEntity();

            // The field list comes entirely from DACustomer.GetQueryFields and is returned as
            // JSON, so no database connection is opened here.
            DACustomer _dac = new DACustomer();
            result.Data = _dac.GetQueryFields().AsJson();

            return result;
        }

        [ApiAttr("business.customer.query.data.get", "查询客户档案")]
        public CloudDataEntity QueryData()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DACustomer _dac = new DACustomer();
                // getDataTable builds a temporary table from the request filters and returns its
                // name. That table holds the matching customer ids, each tagged with a pageindex,
                // and it is the only place filtering and paging happen.
                string tempdb = _dac.getDataTable(db, self.Params);
                // Only rows whose tb.pageindex equals this value are returned. For example,
                // pageindex 2 returns just the ids the temp table tagged with page 2.
                int pageindex = self.Get("pageindex").AsInt32;

                // The temp table is inner-joined to h_customer, while depot, employee, the
                // employee's own depot and the vip code are left-joined. A customer missing any of
                // these still appears, with nulls in those columns, and the newest cr_date comes
                // first.
                string sql = @"select 
    a.*,b.depotid,b.s_name AS depot_name,
	c.name AS employe_name,
	t1.depotid+' '+t1.s_name AS emp_depot_name,
    t2.code as vip_code
FROM " + tempdb + @" tb
inner join h_customer a on tb.id = a.id
left join b_depot(nolock) b on a.depot_id = b.id
left join dbo.b_employe(NOLOCK) c ON a.employe_id = c.id
LEFT JOIN b_depot(NOLOCK) t1 ON c.depot_id = t1.id
left join vip_user t2 on a.vipuser_id = t2.id
where tb.pageindex = @pageindex
ORDER BY a.cr_date DESC";

                result.Data = db.Query(sql, new { pageindex = pageindex }).AsJson();
                // The count is taken from the whole temp table, not from the page just read, so
                // RecordCount is the total across all pages.
                result.RecordCount = db.GetRowsCount(tempdb);
                // The drop comes after both the page query and the row count, because both read
                // tempdb.
                db.Execute("drop table " + tempdb);
            }
            return result;
        }

        /// <summary>
        /// 新增
        /// 2015年7月24日：增加对vip_user登录用户表的处理
        /// </summary>
        [ApiAttr("business.customer.item.add", "新增客户")]
        public void AddItem()
        {
            string id;
            // p is the request body, and every customer column below is read from it by name.
            DbObject p = self.GetDbObject;
            using (DbBase db = self.GetDbBase())
            {
                DACustomer ac = new DACustomer();
                DASystemFormBill _dasfb = new DASystemFormBill();

                // The new id is created before validation because it is passed into every
                // duplicate check and into check_st_phone, which excludes rows with this id.
                id = self.NewId;

                // b mirrors the h_customer columns for the insert. states starts at 1, which
                // EditStates treats as enabled. The code comes from DASystemFormBill.GetCode for
                // table h_customer. name, mobtel, st_phone, s_merchant and f_name are read as
                // strings because the checks below compare them as text.
                var b = new
                {
                    id = id,
                    states = 1,
                    code = _dasfb.GetCode(db, "h_customer", self.UserId,"TB"),
                    name = p.GetString("name"),
                    mobtel = p.GetString("mobtel"),
                    s_type = p.GetValue("s_type"),
                    depot_id = p.GetValue("depot_id"),
                    employe_id = p.GetValue("employe_id"),
                    st_sex = p.GetValue("st_sex"),
                    st_area = p.GetValue("st_area"),
                    st_weixin = p.GetValue("st_weixin"),
                    st_birthday = p.GetValue("st_birthday"),
                    st_special = p.GetValue("st_special"),
                    st_out = p.GetValue("st_out"),
                    st_price = p.GetValue("st_price"),
                    st_province = p.GetValue("st_province"),
                    st_city = p.GetValue("st_city"),
                    st_district = p.GetValue("st_district"),
                    st_address = p.GetValue("st_address"),
                    st_ex_lxname = p.GetValue("st_ex_lxname"),
                    image_url = p.GetValue("image_url"),
                    comment = p.GetValue("comment"),
                    discount = p.GetValue("discount"),
                    by_edt_fprice = p.GetValue("by_edt_fprice"),
                    cr_date = self.GetDate,
                    cr_name = self.UserName,

                    st_phone = p.GetString("st_phone"),
                    st_platform = p.GetValue("st_platform"),
                    st_circle = p.GetValue("st_circle"),
                    st_customerdpt = p.GetValue("st_customerdpt"),
                    st_region = p.GetValue("st_region"),
                    st_longitude = p.GetValue("st_longitude"),
                    st_latitude = p.GetValue("st_latitude"),

                    by_exp_sell_depot = p.GetValue("by_exp_sell_depot"),

                    city_level = p.GetValue("city_level"),

                    s_merchant = p.GetString("s_merchant"),

                    f_name = p.GetString("f_name"),
                    
                    st_cus_age = p.GetValue("st_cus_age"),
                    st_area_lvl = p.GetValue("st_area_lvl"),
                    st_shop_tp = p.GetValue("st_shop_tp"),
                    st_shop_fmt = p.GetValue("st_shop_fmt"),
                    bz_sums = p.GetValue("bz_sums"),
                };

                // When P1022045 is on, province, city, district and address must each be
                // non-blank. A value of only whitespace fails the check just like a missing one.
                bool P1022045 = self.SystemParams.GetBoolean("P1022045");
                if (P1022045)//默认客户，省市区地址必填
                {
                    if (string.IsNullOrWhiteSpace(p.GetString("st_province"))) self.ShowRaiseMessage("系统参数【P1022045】控制，省份不允许为空！");
                    if (string.IsNullOrWhiteSpace(p.GetString("st_city"))) self.ShowRaiseMessage("系统参数【P1022045】控制，城市不允许为空！");
                    if (string.IsNullOrWhiteSpace(p.GetString("st_district"))) self.ShowRaiseMessage("系统参数【P1022045】控制，区域不允许为空！");
                    if (string.IsNullOrWhiteSpace(p.GetString("st_address"))) self.ShowRaiseMessage("系统参数【P1022045】控制，地址不允许为空！");
                }

                // P1001324 decides how uniqueness is scoped. When on, mobile, name and contact
                // phone only have to be unique within the same s_merchant. When off, they must be
                // unique across all customers.
                bool P1001324 = self.SystemParams.GetBoolean("P1001324");
                /*
                 客户档案
                 批发客户唯一性：同商户内批发客户的手机唯一
                 当单据保存时做检查：
                 1）不同商户客户允许重复
                 2）相同客户呢称在每个商户内单独检查 
                 */
                if (P1001324)
                {
                    // Merchant-scoped mobile check. The same mobile under a different s_merchant
                    // passes.
                    if (ac.existsMerchantMobtel(db, new
                    {
                        id = id,
                        mobtel = b.mobtel,
                        s_merchant = p.GetString("s_merchant")
                    })) self.ShowRaiseMessage("客户手机号码已存在！");

                    if (ac.existsMerchantName(db, new
                    {
                        id = id,
                        name = b.name,
                        mobtel = b.mobtel,
                        s_merchant = p.GetString("s_merchant")
                    })) self.ShowRaiseMessage("客户名称不能重复！");

                    // A blank contact phone skips the check entirely, so any number of customers
                    // may have an empty st_phone.
                    if (!string.IsNullOrWhiteSpace(b.st_phone))
                    {
                        check_st_phone(db, id, b.st_phone, p.GetString("s_merchant"), P1001324);
                    }
                }
                else
                {
                    // Global mode: the DACustomer variants without a merchant are used, and
                    // check_st_phone gets an empty merchant and false so it adds no merchant
                    // filter.
                    if (ac.existsMobtel(db, new { id = id, mobtel = b.mobtel })) self.ShowRaiseMessage("客户手机号码已存在！");

                    if (ac.existsName(db, new { id = id, name = b.name, mobtel = b.mobtel })) self.ShowRaiseMessage("客户名称不能重复！");

                    if (!string.IsNullOrWhiteSpace(b.st_phone))
                    {
                        check_st_phone(db, id, b.st_phone, "", false);
                    }
                }

                // The insert only runs after all the checks above.
                ac.addItem(db, b);
                // The stored procedure runs after addItem, so it receives the id of a row that
                // already exists in h_customer.
                db.Execute($"exec proc_customer_tovipuser @id;", new { id = id });
            }
        }

        /// <summary>
        /// 修改客户
        /// 2015年7月24日：增加对vip_user登录用户表的处理
        /// </summary>
        [ApiAttr("business.customer.item.edit", "修改客户资料")]
        public void EditItem()
        {

            DbObject p;
            // The request flags are tested in order: filter_edit_price, filter_edit_first_area,
            // filter_discount. Only the first one that is true is applied. When none is true, the
            // full record edit in the last branch runs.
            if (Self.Get("filter_edit_price").AsBoolean)
            {
                DbArray dbarr = self.GetDbArray;
                // Only the value 200 turns by_edt_fprice on. Any other value, for example 100 or
                // 0, writes false to every selected customer.
                int value = self.Get("filter_value").AsInt32; //是否允许变价--（全部禁用--禁止进销价、允许进销价--允许折扣变价、允许折扣变价--允许批发价）
                bool by_edt_fprice = false; //是否特殊变价
                if (value == 200)
                {
                    by_edt_fprice = true;
                }

                using (DbBase db = self.GetDbBase())
                {
                    // Each selected row is updated with its own statement and no transaction. If
                    // one row fails, the rows before it keep their change.
                    foreach (DbObject item in dbarr)
                    {
                        string sql = "update h_customer set by_edt_fprice=@by_edt_fprice where id=@id";
                        db.Execute(sql, new { by_edt_fprice = by_edt_fprice, id = item.GetString("id") });
                    }
                }
            }
            else if (self.Get("filter_edit_first_area").AsBoolean)
            {
                DbArray dbarr = self.GetDbArray;
                int value = self.Get("filter_value").AsInt32; //是否允许开单审核已启用、已禁用--(0/1)
                bool first_edt = false; //是否审核开单
                // first_area follows the same rule: 200 sets it true and any other filter_value
                // sets it false.
                if (value == 200)
                {
                    first_edt = true;
                }

                using (DbBase db = self.GetDbBase())
                {
                    foreach (DbObject item in dbarr)
                    {
                        string sql = "update h_customer set first_area=@first_area where id=@id";
                        db.Execute(sql, new { first_area = first_edt, id = item.GetString("id") });
                    }
                }
            }
            else if (self.Get("filter_discount").AsBoolean)
            {
                DbArray dbarr = self.GetDbArray;
                float discount = self.Get("discount").AsFloat;

                // A discount of zero or below skips the update, so the selected customers keep
                // their current discount and no error is raised.
                if (discount > 0)
                {
                    using (DbBase db = self.GetDbBase())
                    {
                        foreach (DbObject item in dbarr)
                        {
                            string sql = "update h_customer set discount=@discount where id=@id";
                            db.Execute(sql, new { id = item.GetString("id"), discount = discount });
                        }
                    }
                }
            }
            else
            {
                // Full edit: p is only assigned in this branch, and the record id comes from p
                // rather than being generated.
                p = self.GetDbObject;
                using (DbBase db = self.GetDbBase())
                {
                    DACustomer ac = new DACustomer();
                    DASystemFormBill _dasfb = new DASystemFormBill();
                    // Unlike AddItem, b has no id, code, states or cr_ fields, so the update
                    // leaves them untouched. It adds ed_date and ed_name, credit_sums, the
                    // control, cooperation and platform-grade columns, and first_area read as a
                    // boolean.
                    var b = new
                    {
                        name = p.GetString("name"),
                        mobtel = p.GetString("mobtel"),
                        st_phone = p.GetString("st_phone"),
                        depot_id = p.GetValue("depot_id"),
                        employe_id = p.GetValue("employe_id"),
                        st_sex = p.GetValue("st_sex"),
                        s_type = p.GetValue("s_type"),
                        st_area = p.GetValue("st_area"),
                        st_weixin = p.GetValue("st_weixin"),
                        st_birthday = p.GetValue("st_birthday"),
                        st_special = p.GetValue("st_special"),
                        st_out = p.GetValue("st_out"),
                        st_price = p.GetValue("st_price"),
                        st_province = p.GetValue("st_province"),
                        st_city = p.GetValue("st_city"),
                        st_district = p.GetValue("st_district"),
                        st_address = p.GetValue("st_address"),
                        st_ex_lxname = p.GetValue("st_ex_lxname"),
                        image_url = p.GetValue("image_url"),
                        comment = p.GetValue("comment"),
                        discount = p.GetValue("discount"),
                        by_edt_fprice = p.GetValue("by_edt_fprice"),
                        credit_sums = p.GetValue("credit_sums"),
                        bz_sums = p.GetValue("bz_sums"),
                        ed_date = self.GetDate,
                        ed_name = self.UserName,

                        st_platform = p.GetValue("st_platform"),
                        st_circle = p.GetValue("st_circle"),
                        st_customerdpt = p.GetValue("st_customerdpt"),
                        st_controltype = p.GetValue("st_controltype"),
                        st_dptdresstype = p.GetValue("st_dptdresstype"),
                        st_cooperation = p.GetValue("st_cooperation"),
                        st_platform_grade = p.GetValue("st_platform_grade"),
                        st_region = p.GetValue("st_region"),
                        st_longitude = p.GetValue("st_longitude"),
                        st_latitude = p.GetValue("st_latitude"),

                        by_exp_sell_depot = p.GetValue("by_exp_sell_depot"),

                        city_level = p.GetValue("city_level"),

                        s_merchant = p.GetString("s_merchant"),
                        f_name = p.GetString("f_name"),
                        first_area = p.GetBoolean("first_area"),
                        st_cus_age = p.GetValue("st_cus_age"),
                        st_area_lvl = p.GetValue("st_area_lvl"),
                        st_shop_tp = p.GetValue("st_shop_tp"),
                        st_shop_fmt = p.GetValue("st_shop_fmt"),
                    };

                    // These are the same address rules as AddItem, applied to the edited values.
                    bool P1022045 = self.SystemParams.GetBoolean("P1022045");
                    if (P1022045)
                    {
                        if (string.IsNullOrWhiteSpace(p.GetString("st_province"))) self.ShowRaiseMessage("系统参数【P1022045】控制，省份不允许为空！");
                        if (string.IsNullOrWhiteSpace(p.GetString("st_city"))) self.ShowRaiseMessage("系统参数【P1022045】控制，城市不允许为空！");
                        if (string.IsNullOrWhiteSpace(p.GetString("st_district"))) self.ShowRaiseMessage("系统参数【P1022045】控制，区域不允许为空！");
                        if (string.IsNullOrWhiteSpace(p.GetString("st_address"))) self.ShowRaiseMessage("系统参数【P1022045】控制，地址不允许为空！");
                    }

                    bool P1001324 = self.SystemParams.GetBoolean("P1001324");
                    /*
                     客户档案
                     批发客户唯一性：同商户内批发客户的手机唯一
                     当单据保存时做检查：
                     1）不同商户客户允许重复
                     2）相同客户呢称在每个商户内单独检查 
                     */
                    if (P1001324)
                    {
                        // The record's own id is passed so that it does not count as a duplicate
                        // of itself.
                        if (ac.existsMerchantMobtel(db, new
                        {
                            id = p.GetString("id"),
                            mobtel = b.mobtel,
                            s_merchant = p.GetString("s_merchant")
                        })) self.ShowRaiseMessage("客户手机号码已存在！");

                        if (ac.existsMerchantName(db, new
                        {
                            id = p.GetString("id"),
                            name = b.name,
                            mobtel = b.mobtel,
                            s_merchant = p.GetString("s_merchant")
                        })) self.ShowRaiseMessage("客户名称不能重复！");

                        if (!string.IsNullOrWhiteSpace(b.st_phone))
                        {
                            check_st_phone(db, p.GetString("id"), b.st_phone, p.GetString("s_merchant"), P1001324);
                        }
                    }
                    else
                    {
                        if (ac.existsMobtel(db, new { id = p.GetString("id"), mobtel = b.mobtel })) self.ShowRaiseMessage("客户手机号码已存在！");

                        if (ac.existsName(db, new { id = p.GetString("id"), name = b.name, mobtel = b.mobtel })) self.ShowRaiseMessage("客户名称不能重复！");

                        if (!string.IsNullOrWhiteSpace(b.st_phone))
                        {
                            check_st_phone(db, p.GetString("id"), b.st_phone, "", false);
                        }
                    }

                    /*如果vip会员【类型id、密码】没有的，要新增，如有，则沿用原来的值*/

                    DbObject vipsetting = ac.GetVipType(db);
                    // Both ids are generated up front but only used if a card is created.
                    // vipUserId becomes the card's id and the user's vipcard_id. vipCardId becomes
                    // the user's id and the card's vipuser_id, and later holds whichever vip_user
                    // the customer is linked to.
                    string vipUserId = self.NewId;
                    string vipCardId = self.NewId;

                    string vipCode;

                    vipCode = "";

                    string vipTypeId = vipsetting.GetString("id");
                    string mobtel = b.mobtel;

                    // The vip_user is looked up by the edited mobile number. Changing a customer's
                    // mobile can therefore link it to a different vip_user or create a new one.
                    var vipUserData = ac.GetVipUser(db, b.mobtel); //先用客户手机号码获取vip_user登录信息

                    // The transaction starts only after validation and lookups. Card and user
                    // creation, both h_customer updates, the card-type update and the vip_user
                    // rename all commit together.
                    db.BeginTransaction();

                    // There are three outcomes. If no vip_user and no card exist for the mobile,
                    // both are created. If no vip_user exists but a card does, the customer keeps
                    // the vipuser_id it already stores. If a vip_user exists, the customer is
                    // linked to that user's id.
                    if (vipUserData.Count == 0)
                    {
                        if (!ac.GetVipCard(db, mobtel))
                        {
                            var vipcard = new
                            {
                                id = vipUserId,
                                states = 1,
                                code = mobtel,
                                st_card = 1,
                                viptype_id = vipTypeId,
                                vipuser_id = vipCardId,
                                p1001 = vipsetting.GetString("p1001"),
                                p1002 = vipsetting.GetString("p1002"),
                                p1003 = vipsetting.GetString("p1003"),
                                p1004 = vipsetting.GetString("p1004"),
                                cr_date = self.GetDate,
                                cr_name = self.Params.UserName,
                                ed_date = self.GetDate,
                                ed_name = self.Params.UserName
                            };
                            // The initial login password is the P1030 entry in the paramjson of
                            // the customer's depot. When that entry is blank, a fixed default
                            // written in the code is used instead.
                            DbObject d = db.QueryItem("SELECT paramjson FROM dbo.b_depot where id = @depot_id", new { depot_id = p.GetValue("depot_id") });

                            string vipuser_pwd = JsonHelper.JsonToDbObject(d.GetString("paramjson")).GetString("P1030");
                            string pwd = "";
                            if (string.IsNullOrWhiteSpace(vipuser_pwd))
                                pwd = "123";
                            else
                                pwd = vipuser_pwd;
                            // The new user logs in with the mobile number as logincode, starts
                            // with zero bonus and visit totals, and stores an MD5 hash of the
                            // password rather than the text.
                            var newVipUser = new
                            {
                                id = vipCardId,
                                states = 1,
                                code = _dasfb.GetID(db, (EnumFormType)1026, self.UserId, vipCardId),
                                mobtel = mobtel, //客户手机号码
                                logincode = mobtel, //登录代码
                                name = b.name,
                                vipcard_id = vipUserId,
                                depot_id = b.depot_id,
                                employe_id = b.employe_id,
                                totalbonus = 0,
                                lastbonus = 0,
                                years = 0,
                                times = 0,
                                address = b.st_address,
                                birthday = b.st_birthday,
                                cr_name = this.self.Params.UserName,
                                cr_date = this.self.GetDate,
                                viptype_id = vipTypeId,
                                pwd = Cloud.Public.Helper.MD5Helper.Encrypt32(pwd),
                                comment = b.comment
                            };

                            ac.AddCard(db, vipcard);
                            ac.AddUser(db, newVipUser);
                            vipCode = newVipUser.code;
                            vipCardId = newVipUser.id;
                        }
                        else
                        {
                            vipCode = vipUserData.GetString("code");
                            // The existing link is read from h_customer so that the vipuser_id
                            // update below writes back the same value.
                            vipCardId = db.QueryItem("select vipuser_id from h_customer where id = @id", new { id = p.GetString("id") }).GetString("vipuser_id");
                        }
                    }
                    else
                    {
                        vipCardId = vipUserData.GetString("id");
                    }

                    // The main fields are written first. vipuser_id is then set in a separate
                    // update, so the customer always points at the vip_user chosen above.
                    db.Update("h_customer", b, new { id = p.GetString("id") });

                    /*customer关键信息被更新*/
                    db.Update("h_customer", new
                    {
                        vipuser_id = vipCardId,
                    }, new { id = p.GetString("id") });
                    /*更新customer卡类型*/
                    db.Execute(@"
declare @card_id bigint,@card_name varchar(500),@vip_userid bigint

SELECT @card_name=value_str FROM dbo.view_looksub 
WHERE code = '2015' AND states = 1 and name = @s_type 

select @card_id=id from vip_type where name=@card_name

if isnull(@card_id,0)<>0
begin 
    select @vip_userid=vipuser_id from h_customer where id= @id

    update vip_cardvip set viptype_id=@card_id where vipuser_id=@vip_userid
end", new { s_type = Convert.ToString(p.GetValue("s_type")), id = p.GetString("id") });

                    // Keeps the linked vip_user's name in step with the customer name just saved.
                    db.Execute("UPDATE a SET a.name = @name FROM dbo.vip_user AS a WHERE a.id = @vipuser_id", new { vipuser_id= vipCardId, name= b.name });

                    db.Commit();

                }
            }
        }

        /// <summary>
        /// 修改用户状态逻辑删除，启用、停用
        /// 2015年7月24日:增加对vip_user登录用户表的处理
        /// </summary>
        [ApiAttr("business.customer.item.states.edit", "修改客户状态")]
        public void EditStates()
        {
            string id = self.Get("id").Value;
            int states = self.Get("filter_states").AsInt32; //启用1 停用2 删除-1

            using (DbBase db = self.GetDbBase())
            {
                // The new state is written as given, so disabling or deleting changes only
                // h_customer.
                db.Update("h_customer", new { states = states, ed_date = self.GetDate, ed_name = self.UserName }, new { id = id });

                // Only enabling cascades to vip_user. The vip_user id is taken from the request,
                // not read from h_customer.
                if (states == 1) //启用客户时，对应的vip会员登录用户也会启用。
                {
                    string vipuser_Id = self.Get("vipuser_id").AsString;
                    db.Update("vip_user", new { states = 1 }, new { id = vipuser_Id });
                }
            }
        }


        /// <summary>
        /// 复制品牌到指定的客户
        /// </summary>
        [ApiAttr("business.customer.brand.copy.set", "复制品牌到指定的客户")]
        public void CopyBrandToPower()
        {
            string cid = self.Get("id").Value;

            // The source customer is required because its brands are the ones copied.
            if (string.IsNullOrWhiteSpace(cid)) self.ShowRaiseMessage("请选择批发客户！");

            using (DbBase db = self.GetDbBase())
            {
                SqlBuilderEntity ss = new SqlBuilderEntity(db, self.Params);
                // AddPowerCstmer is added to the builder ahead of the statements below, which read
                // the customer set from #cstmer.
                ss.AddPowerCstmer(self.Params);

                // Every customer in #cstmer except the source loses its brand rows, then receives
                // a copy of each source brand with selection = 1. For example, a source with 3
                // selected brands and 5 customers in #cstmer, the source included, yields 4
                // customers with 3 rows each. Brands the source holds with any other selection are
                // not copied, and the source's own rows are left alone.
                ss.AppendLine(
@"DELETE FROM h_customer_brand 
WHERE customer_id IN(SELECT id FROM #cstmer)
	AND customer_id <> @id;

INSERT INTO h_customer_brand(customer_id,brand_id,selection)
SELECT t1.id AS customer_id,t2.brand_id,1
FROM #cstmer t1,dbo.h_customer_brand t2
WHERE t2.selection = 1
	AND t2.customer_id = @id
	AND t1.id <> @id;");
                ss.Execute(new { id = cid });
            }
        }

        /// <summary>
        /// 获取报表字段
        /// </summary>
        [ApiAttr("business.customer.report.fields.get", "获取销售开单报表字段列表")]
        public CloudDataEntity GetReportFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            CloudFieldList lst = new CloudFieldList();

            // This is a fixed column list with no database access. Numeric columns pass "SUM" as
            // the sixth argument, while text and date columns pass an empty string.
            lst.AddFields(
                new CloudFieldEntity(100001, "boxid", "批次", 80, "单据", "", true, false),
                new CloudFieldEntity(100002, "depotid", "店铺编号", 80, "明细", "", true, false),
                new CloudFieldEntity(100003, "depot_name", "店铺名称", 100, "明细", "", true, false),
                new CloudFieldEntity(100004, "set_date", "开单日期", 90, "明细", "", true, false),
                new CloudFieldEntity(100005, "customer_name", "客户", 80, "明细", "", true, false),
                new CloudFieldEntity(100006, "employe_name", "店员", 80, "明细", "", true, false),
                
                new CloudFieldEntity(100007, "znums", "数量", 70, "明细", "SUM", true, false),

                new CloudFieldEntity(100007, "spsums", "结算金额", 70, "明细", "SUM", true, false),
                new CloudFieldEntity(100008, "balance", "凭证金额", 70, "明细", "SUM", true, false),

                new CloudFieldEntity(100009, "skfs_xj", "现金", 70, "明细", "SUM", true, false),
                new CloudFieldEntity(100010, "skfs_weixin", "微信", 70, "明细", "SUM", true, false),
                new CloudFieldEntity(100011, "skfs_alipay", "支付宝", 70, "明细", "SUM", true, false),
                new CloudFieldEntity(100901, "skfs_card", "刷卡", 70, "明细", "SUM", true, false),
                new CloudFieldEntity(100012, "skfs_remit", "汇款", 70, "明细", "SUM", true, false),

                new CloudFieldEntity(100016, "skfs_sjdk", "还款/抵扣", 70, "明细", "SUM", true, false),
                
                new CloudFieldEntity(100013, "yfsums", "应收", 70, "明细", "SUM", true, false),
                new CloudFieldEntity(100013, "yssums", "实收", 70, "明细", "SUM", true, false),
                new CloudFieldEntity(100015, "yesums", "结余", 70, "明细", "SUM", true, false),
                new CloudFieldEntity(100016, "set_text", "单据说明", 100, "明细", "", true, false),

                new CloudFieldEntity(100017, "order_comment", "备注", 150, "明细", "", true, false),
                new CloudFieldEntity(100018, "cr_name", "制单人", 80, "明细", "", true, false),
                new CloudFieldEntity(100019, "cr_date", "制单日期", 130, "明细", "", true, false),
                new CloudFieldEntity(100020, "ov_sure", "是否核销", 70, "明细", "", true, false),
                new CloudFieldEntity(100020, "ov_name", "核销人", 80, "明细", "", true, false),
                new CloudFieldEntity(100020, "ov_date", "核销日期", 130, "明细", "", true, false)
            );

            result.Data = lst.AsJson();
            return result;
        }

        /// <summary>
        /// 获取带条件的统计数据
        /// </summary>
        [ApiAttr("business.customer.report.data.get", "获取销售开单数据")]
        public CloudDataEntity GetReportData()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string djtype = self.Get("filter_djtype").Value;
                // filter_djtype is required and is validated by CheckStringParams before any SQL
                // is built.
                self.CheckStringParams("类型", djtype, true, 301);

                DACustomer _dac = new DACustomer();
                // getReportTable fills a temporary table with the matching h_balance_customer ids
                // and a system_xuhao, and returns its name.
                string temptable = _dac.getReportTable(db, self.Params);
                SqlBuilderEntity sql = new SqlBuilderEntity(db, self.Params);

                // A djtype of "1" selects u_order rows with d_type 17, and any other value selects
                // d_type 16. Although u_order is left-joined, the WHERE on b.d_type drops balance
                // rows with no matching order, because their d_type is null.
                sql.AppendLine(
$@"SELECT a.*,
	c.depotid,c.s_name AS depot_name,
	d.code AS employe_code,d.name AS employe_name,
	b.znums AS znums,b.spsums,e.name AS customer_name,b.comment as order_comment,
    t1.system_xuhao
into @@temptable
from {temptable} t1
inner join dbo.h_balance_customer(nolock) a on t1.id = a.id
LEFT JOIN u_order(nolock) b ON a.order_id = b.id 
LEFT JOIN dbo.b_depot(nolock) c ON a.depot_id = c.id
LEFT JOIN dbo.b_employe(nolock) d ON a.employe_id = d.id
LEFT JOIN dbo.h_customer(nolock) e ON a.customer_id = e.id
WHERE 1 = 1 AND {( djtype == "1" ? "b.d_type = 17" : "b.d_type = 16")}" );

                // The source temp table is dropped in the same batch, after the SELECT INTO has
                // copied what it needs.
                sql.AppendLine($"drop table {temptable};");
                sql.Execute(null);
                // Data carries the builder's TableName rather than rows, so the caller reads the
                // result from that table.
                result.Data = sql.TableName;
            }
            return result;
        }

        /// <summary>
        /// 获取品牌
        /// </summary>
        [ApiAttr("business.customer.brand.data.get", "获取批发客户使用品牌")]
        public CloudDataEntity GetCustomerBrand()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DACustomer _dac = new DACustomer();
                // Filtering and shaping are done by DAGetCustomerBrand from the request
                // parameters.
                result.Data = _dac.DAGetCustomerBrand(db, self.Params).ModelToJson();
            }
            return result;
        }

        [ApiAttr("business.customer.count.data.get", "获取选择的批发客户")]
        public CloudDataEntity GetCustomerCount()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                // The table name is built per user: for UserId 15 it is PowerDB_Name followed by
                // ".dbo.power_cstmer15".
                string power_cstmer = CloudHelper.PowerDB_Name + ".dbo.power_cstmer" + self.UserId;
                DACustomer _dac = new DACustomer();
                result.Data = _dac.DAGetCustomerCount(db, self.Params, power_cstmer).ModelToJson();
            }
            return result;
        }

        /// <summary>
        /// 设置品牌访问
        /// </summary>
        [ApiAttr("business.customer.brand.data.batchset", "修改批发客户使用品牌")]
        public CloudDataEntity SetCustomerBrandBatch()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                string customerIds = self.Get("ids").AsString;
                string selection = self.Get("selection").AsString;

                DACustomer _dac = new DACustomer();
                // ids and selection are passed through as the raw request strings. The returned
                // entity has no data set.
                _dac.SetCustomerBrand(db, self.Params, customerIds, selection);
            }
            return result;
        }

        [ApiAttr("business.customer.batch.depot.edit", "批量修改选定客户的店铺")]
        public CloudDataEntity BatchEditDepot()
        {
            CloudDataEntity result = new CloudDataEntity();

            string depot_id = this.self.Get("depot_id").Value;
            DbArray dbarr = this.Self.GetDbArray;

            using (DbBase db = this.self.GetDbBase())
            {
                // Each selected customer is handled separately and with no transaction.
                foreach (DbObject tempObj in dbarr)
                {
                    // vipuser_id is read before the updates so that the linked vip_user can be
                    // given the same depot.
                    DbObject b = db.QueryItem("select id,vipuser_id from h_customer where id = @id", new { id = tempObj.GetString("id") });
                    db.Execute("update h_customer set depot_id = @depot_id where id = @id;", new { depot_id = depot_id, id = tempObj.GetString("id") });
                    db.Execute("update vip_user set depot_id = @depot_id where id = @vipuser_id", new { vipuser_id = b.GetString("vipuser_id"), depot_id = depot_id });
                }
            }
            return result;
        }

        [ApiAttr("business.customer.batch.emp.edit", "批量修改选定客户的专属导购")]
        public CloudDataEntity BatchEditEmployee()
        {
            CloudDataEntity result = new CloudDataEntity();

            string emp_id = this.self.Get("emp_id").Value;
            DbArray dbarr = this.Self.GetDbArray;

            using (DbBase db = this.self.GetDbBase())
            {
                foreach (DbObject tempObj in dbarr)
                {
                    // filter_s_type is the same for every row. When it is 1, only
                    // h_customer.s_type changes. Otherwise the guide is set on both the customer
                    // and its linked vip_user.
                    if (this.Self.Get("filter_s_type").AsInt32 == 1) //批量修改客户等级
                    {
                        DbObject b = db.QueryItem("select id,vipuser_id from h_customer where id = @id", new { id = tempObj.GetString("id") });
                        db.Execute("update h_customer set s_type = @s_type where id = @id;", new { s_type = this.self.Get("s_type").Value, id = tempObj.GetString("id") });
                    }
                    else //批量修改专属导购
                    {
                        DbObject b = db.QueryItem("select id,vipuser_id from h_customer where id = @id", new { id = tempObj.GetString("id") });
                        db.Execute("update h_customer set employe_id = @emp_id where id = @id;", new { emp_id = emp_id, id = tempObj.GetString("id") });
                        db.Execute("update vip_user set employe_id = @emp_id where id = @vipuser_id", new { vipuser_id = b.GetString("vipuser_id"), emp_id = emp_id });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Looks for another customer with the same contact phone, treating a null st_phone as an
        /// empty string. The record's own id is excluded, and the search is restricted to
        /// s_merchant when P1001324 is passed as true.
        /// </summary>
        void check_st_phone(Cloud.Public.DbFactory db, string id, string st_phone, string s_merchant, bool P1001324)
        {
            // For example, if customer A in merchant M1 has the phone a customer in merchant M2 is
            // being saved with, there is no match when the flag is true and a match when it is
            // false.
            DbObject c = db.QueryItem(@"SELECT id FROM dbo.h_customer WHERE id <> @id AND ISNULL(st_phone,'') = @st_phone " + 
                (P1001324 ? "AND s_merchant = @s_merchant" : ""), new { id = id, st_phone = st_phone, s_merchant = s_merchant });

            if (!c.IsEmpty()) self.ShowRaiseMessage("客户联系电话重复，不允许此操作！");
        }
    }
}

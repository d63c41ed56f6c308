/*
 * Serves WeiXin wholesale API calls. They register a wholesale customer together with its VIP
 * user, VIP card and brand bindings, reprice order detail lines when the customer or price basis
 * changes, list brands, check a customer's brand rights over detail lines, and queue print tasks.
 * Each public method reads its inputs from self, opens a DbBase in a using block, hands queries
 * and writes to a fresh DAOrder, and returns a CloudDataEntity whose Data holds JSON. Customer
 * creation runs inside one transaction whose Commit is reached only when no ResultException was
 * thrown on the way. The detail-line methods share one order of steps: project incoming lines onto
 * a fixed field set, resolve each line's SKU id, load the lines into a per-request temp table,
 * then let DAOrder read or update that table.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.Helper;
using Cloud.Public.BusinessLogic;
using Cloud.Public.Domain.styleprice;
using Cloud.Public.DataAccess.business;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;
using iTextSharp.text;
using iTextSharp.text.pdf;
namespace BRARINO.WeiXin.BusinessLogic
{ 
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// Creates a wholesale customer keyed by mobile number. It first makes sure a VIP user and
        /// card exist for that mobile, reusing any it finds. When P1001324 is true it creates one
        /// customer per routing depot. Otherwise it creates one customer at the caller's depot.
        /// Every new customer gets the same brand bindings from brand_arr.
        /// </summary>
        [ApiAttr("business.weixin.custom.item.add", "添加批发客户信息")]
        public CloudDataEntity AddCustom()
        {
            CloudDataEntity centity = new CloudDataEntity();
            string depot_id = self.Depot_Id;
            String custom_name = self.Get("custom_name").Value;
            string employe_id = self.Get("employe_id").Value;
            String custom_mobtel = self.Get("custom_mobtel").Value;
            String custom_address = self.Get("custom_address").Value;
            String custom_type = self.Get("custom_type").Value;
            // Read as given here. It is later forced into the range (0, 1], but that clamp does
            // not feed the discount column written by da.AddCustom, which uses customizeDiscount.
            decimal custom_discount = self.Get("custom_discount").ToDecimal();
            decimal custom_freeze_sums = self.Get("custom_freeze_sums").ToDecimal();
            string cus_custom_comment = self.Get("cus_custom_comment").Value;
            string cus_custom_region = self.Get("cus_custom_region").Value;
            // Parsed once and passed unchanged to BindCustomerBrand for every customer this call
            // creates, so all depots receive the same brand list.
            DbArray brand_arr = JsonHelper.JsonToDbArray(self.Get("brand_arr").Value);
            // These parameter checks run before any database connection is opened. The
            // IsNullOrEmpty checks inside the using block cover the same values again with their
            // own messages.
            self.CheckStringParams("店铺", depot_id, true, 301);
            self.CheckStringParams("客户姓名", custom_name, true, 301);
            self.CheckStringParams("店员", employe_id, true, 301);
            self.CheckStringParams("手机号", custom_mobtel, true, 301);

            using (DbBase db = self.GetDbBase())
            {
                DAOrder da = new DAOrder();
                if (string.IsNullOrEmpty(custom_name))
                {
                    throw new ResultException("客户姓名不能为空！");
                }
                // The repeat check uses the name alone, before any mobile lookup. A name already
                // known to DAOrder rejects the whole request even if the mobile number is new.
                if (da.CheckCustomerIsRepeat(db, custom_name))
                {
                    throw new ResultException("客户姓名不能重复！");
                }
                if (string.IsNullOrEmpty(employe_id))
                {
                    throw new ResultException("店员不能为空！");
                }
                if (string.IsNullOrEmpty(custom_mobtel))
                {
                    throw new ResultException("会员手机号不能为空！");
                }
                if (string.IsNullOrEmpty(depot_id))
                {
                    throw new ResultException("店铺不能为空！");
                }
                DASystemFormBill dasys = new DASystemFormBill();
                // Every new card and user takes its type id and its p1001–p1004 values from this
                // record. If no type comes back, type_id is blank and the check two lines below
                // rejects the call before the transaction starts.
                DbObject virtype = da.GetVipType(db);//获得虚拟卡类型
                // Both ids are generated up front. user_id starts as the new VIP user id and is
                // replaced by the existing user's id when the mobile is already registered.
                string id_vipcard = self.NewId;
                string id_viptype = self.NewId;
                string strcode = "";
                string user_id = id_viptype;
                string type_id = virtype.GetString("id");
                self.CheckStringParams("虚拟卡类型", type_id, true, 301);
                // Read once and passed to every BindCustomerBrand call below.
                bool printAgent = self.SystemParams.GetBoolean("P1001339");
                // Supplies province, city and district for both the VIP user and the customer
                // rows. The district value is written into two columns in each.
                DbObject dboCustomize = JsonHelper.JsonToDbObject(cus_custom_region);
                // The transaction opens only after the read-only lookups above. Code generation,
                // card, user, customer and brand writes below all share it.
                db.BeginTransaction();
                // Selects the routing-depot path (true) or the single-depot path (false). The two
                // paths build the VIP card and user the same way.
                bool isVip = self.SystemParams.GetBoolean("P1001324");
                if (isVip)
                {
                    // A Count of 0 means no VIP user with this mobile exists yet. In this branch
                    // an existing user is reused rather than rejected.
                    DbObject viplist = da.GetVipUser(db, custom_mobtel);//判断手机号是否已经存在当前账套中
                    if (viplist.Count == 0)
                    {
                        // The card is created only when DAOrder finds no card for this mobile. If
                        // a card already exists, no user is inserted either, and user_id keeps the
                        // freshly generated id.
                        if (!da.GetVipCard(db,custom_mobtel))
                        {
                            // The card code is the mobile number itself. Validity dates and
                            // startup sums/volume are copied from the virtual card type's
                            // p1001–p1004 fields.
                            var vipcard = new
                            {
                                id = id_vipcard,
                                ExclusiveType = 1,
                                code = custom_mobtel,
                                CardType = 1,
                                VipCardTypeId = type_id,
                                VipUserId = id_viptype,
                                BeglinDate = virtype.GetString("p1001"),
                                EndDate = virtype.GetString("p1002"),
                                StartupSums = virtype.GetString("p1003"),
                                StartupVolume = virtype.GetString("p1004"),
                                created = self.GetDate,
                                CreateBy = self.Params.UserName,
                                modified = self.GetDate,
                                ModifyBy = self.Params.UserName
                            };
                            // The initial WeChat password comes from the P1030 entry in the
                            // depot's paramjson. It is stored only as MD5Helper.Encrypt32 of that
                            // value, and a blank value falls back to a fixed default string.
                            DbObject dbDeoptType = db.QueryItem("SELECT paramjson FROM dbo.b_depot where id = @depot_id",
                                new Object[] { new { depot_id = depot_id } });
                            string strIniString = JsonHelper.JsonToDbObject(dbDeoptType.GetString("paramjson")).GetString("P1030");
                            string strpwd = "";
                            if (String.IsNullOrWhiteSpace(strIniString))
                            {
                                strpwd = "123";
                            }
                            else
                            {
                                strpwd = strIniString;
                            }
                            // The user code comes from DASystemFormBill.GetID for the ufVipUser
                            // form type. The card id links the user to the card built above.
                            var vipuser = new
                            {
                                id = id_viptype,
                                states = 1,
                                p_type = enum_vip_user_d_type.Person,
                                code = dasys.GetID(db, EnumFormType.ufVipUser, self.UserInfo.GetString("userid_auto"), id_viptype),
                                p_number = custom_mobtel,
                                mobtel = custom_mobtel,
                                name = custom_name,
                                VipCardId = id_vipcard,
                                FirstDepotId = depot_id,
                                FirstEmployeId = employe_id,
                                Integration = 0,
                                s_sums = 0,
                                s_nums = 0,
                                s_volume = 0,
                                province = dboCustomize.GetString("cus_custom_province"),
                                city = dboCustomize.GetString("cus_custom_city"),
                                district = dboCustomize.GetString("cus_custom_district"),
                                address1 = dboCustomize.GetString("cus_custom_district"),
                                address2 = custom_address,
                                CreateBy = self.Params.UserName,
                                created = self.GetDate,
                                VipTypeId = type_id,
                                WxInitPassword = MD5Helper.Encrypt32(strpwd),
                                cus_custom_comment = cus_custom_comment
                            };

                            // The card is inserted before the user. Both are inside the open
                            // transaction, so a later failure in this request keeps them from
                            // being committed.
                            da.AddCard(db, vipcard);
                            da.AddUser(db, vipuser);
                            // Taking code and id from the new user links every customer created
                            // below to this VIP user through vip_user_id.
                            strcode = vipuser.code;
                            user_id = vipuser.id;
                        }
                    }
                    else
                    {
                        // For an already registered mobile, its existing code and id are reused
                        // and no card or user is written.
                        strcode = viplist.GetString("code");
                        user_id = viplist.GetString("id");
                    }
                    StringBuilder sql = new StringBuilder();
                    // Builds the routing depot list. The temp table is dropped first so a second
                    // run on the same session does not fail on an existing #temp_route_depot. It
                    // keeps active depots whose paramjson entry P1252 parses to the string 'true',
                    // with missing JSON treated as an empty object. Results come back as id (as
                    // varchar), code and name, ordered by depotid.
                    sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_route_depot') <> 0 DROP TABLE #temp_route_depot
SELECT a.id AS depot_id,a.d_type,a.depotid
INTO #temp_route_depot
FROM dbo.b_depot AS a
WHERE a.states = 1
AND ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name = 'P1252'), 'false') = 'true'

SELECT CAST(a.id AS VARCHAR(50)) AS id,a.depotid as code,a.s_name AS name
FROM b_depot AS a
INNER JOIN #temp_route_depot AS b ON a.id = b.depot_id
WHERE 1 = 1");
                    sql.AppendLine("ORDER BY a.depotid");
                    // The query takes no parameters, so an empty anonymous object is passed.
                    DbArray roultedepot = db.Query(sql.ToString(),
               new Object[] { new { } });
                    // With no depot flagged by P1252, ShowRaiseMessage is raised. If that call
                    // returns, the loop below runs zero times and no customer is created.
                    if (roultedepot.Count() == 0)
                    {
                        self.ShowRaiseMessage("启用了机构，请配置店铺参数【P1252】批发店铺");
                    }

                    string custom_name2 = custom_name;
                    int exist_count = 0;
                    foreach (DbObject item in roultedepot)
                    {
                        // Checks, per depot, whether a customer with this mobile already exists
                        // there. Such depots are counted and skipped, so a repeated call only
                        // fills the depots still missing.
                        bool iscustuse = db.ExistsSql("SELECT TOP 1 1 FROM dbo.h_customer AS a WHERE a.depot_id = @depot_id AND a.mobtel = @mobtel",
                                     new object[] { new { depot_id = item.GetString("id"), mobtel = custom_mobtel } });
                        if (iscustuse)
                        {
                            exist_count++;
                            continue;
                        }
                        if (exist_count == roultedepot.Count())
                        {
                            throw new ResultException("已存在新增的客户,新增失败！");
                        }
                        // Any value outside (0, 1] becomes 1: for example 0 or 1.5 both become 1,
                        // while 0.8 stays 0.8.
                        if (custom_discount <= 0 || custom_discount > 1)
                        {
                            custom_discount = 1;
                        }

                        // The duplicate check uses the depot-qualified name. Name "X" at depot "Y"
                        // is looked up as "X-Y" together with the mobile, and a match aborts the
                        // whole request.
                        DbObject obj = da.GetCustomerInfoByName(db, custom_name2 + "-" + item.GetString("name"), custom_mobtel);
                        if (obj.Count != 0)
                        {
                            throw new ResultException("客户已存在档案,新增失败！");
                        }

                        // Each depot's customer gets its own code from GetCode for table
                        // h_customer with prefix "TB".
                        string custom_code = dasys.GetCode(db, "h_customer", self.UserInfo.GetString("userid_auto"), "TB");
                        string custom_id = self.NewId;
                        string specialDiscount = self.SystemParams.GetString("P1022082");
                        double customizeDiscount = Convert.ToDouble((specialDiscount != "") ? specialDiscount : "0.45");
                        // Keeps the stored discount in (0, 1]: "0.6" stays 0.6, while "1.2" or "0"
                        // becomes 0.45.
                        if (customizeDiscount <= 0 || customizeDiscount > 1)
                        {
                            customizeDiscount = 0.45;
                        }
                        // The request's custom_type overrides the default wholesale type only when
                        // it has non-whitespace text.
                        string customer_type = "批发客户";
                        if (!string.IsNullOrWhiteSpace(custom_type))
                        {
                            customer_type = custom_type;
                        }
                        // One customer row per routing depot: the depot id comes from the routing
                        // list, the plain name is kept, and check_name carries the depot-qualified
                        // form used by the duplicate check above.
                        da.AddCustom(db, new
                        {
                            id = custom_id,
                            states = 1,
                            custom_type = customer_type,
                            name = custom_name2,
                            code = custom_code,
                            check_name = custom_name2 + "-" + item.GetString("name"),
                            custom_mobtel = custom_mobtel,
                            custom_tel = custom_mobtel,
                            depot_id = item.GetString("id"),
                            employe_id = employe_id,
                            vip_user_id = user_id,//源单ID vipuser
                            custom_address1 = dboCustomize.GetString("cus_custom_province"),
                            custom_address2 = dboCustomize.GetString("cus_custom_city"),
                            custom_address3 = dboCustomize.GetString("cus_custom_district"),
                            custom_address4 = dboCustomize.GetString("cus_custom_district"),
                            custom_address = custom_address,
                            discount = customizeDiscount,
                            cus_custom_comment = cus_custom_comment,
                            created = self.GetDate,
                            createby = self.Params.UserName
                        });
                        //款式品牌对线
                        String tempBrand = self.GetTempTable;
                        // A new temp table name is taken per customer before the brand rows from
                        // brand_arr are bound to this customer id.
                        da.BindCustomerBrand(db, tempBrand, brand_arr, custom_id, printAgent);
                    }
                    // The response is read back for the caller's own depot and mobile. It reflects
                    // that depot's row whether it was created now or already existed. It does not
                    // list the other depots.
                    centity.Data = JsonHelper.ModelToJson(db.QueryItem("SELECT id AS customer_id,name AS custom_name FROM dbo.h_customer AS a WHERE a.depot_id = @depot_id AND a.mobtel = @mobtel",
                        new Object[] { new { depot_id = depot_id, mobtel = custom_mobtel } }));
                }
                else
                {
                    // In the single-depot path an existing VIP user with this mobile is an error,
                    // not something to reuse.
                    DbObject viplist = da.GetVipUser(db, custom_mobtel);//判断手机号是否已经存在当前账套中
                    if (viplist.Count > 0)
                    {
                        throw new ResultException("会员手机号已存在，不允许重复建立！");
                    }
                    if (viplist.Count == 0)
                    {
                        // Same card-and-user creation as the routing path: it is skipped when a
                        // card for this mobile already exists.
                        if (!da.GetVipCard(db, custom_mobtel))
                        {
                            var vipcard = new
                            {
                                id = id_vipcard,
                                ExclusiveType = 1,
                                code = custom_mobtel,
                                CardType = 1,
                                VipCardTypeId = type_id,
                                VipUserId = id_viptype,
                                BeglinDate = virtype.GetString("p1001"),
                                EndDate = virtype.GetString("p1002"),
                                StartupSums = virtype.GetString("p1003"),
                                StartupVolume = virtype.GetString("p1004"),
                                created = self.GetDate,
                                CreateBy = self.Params.UserName,
                                modified = self.GetDate,
                                ModifyBy = self.Params.UserName
                            };
                            DbObject dbDeoptType = db.QueryItem("SELECT paramjson FROM dbo.b_depot where id = @depot_id",
                                new Object[] { new { depot_id = depot_id } });
                            string strIniString = JsonHelper.JsonToDbObject(dbDeoptType.GetString("paramjson")).GetString("P1030");
                            string strpwd = "";
                            if (String.IsNullOrWhiteSpace(strIniString))
                            {
                                strpwd = "123";
                            }
                            else
                            {
                                strpwd = strIniString;
                            }
                            var vipuser = new
                            {
                                id = id_viptype,
                                states = 1,
                                p_type = enum_vip_user_d_type.Person,
                                code = dasys.GetID(db, EnumFormType.ufVipUser, self.UserInfo.GetString("userid_auto"), id_viptype),
                                p_number = custom_mobtel,
                                mobtel = custom_mobtel,
                                name = custom_name,
                                VipCardId = id_vipcard,
                                FirstDepotId = depot_id,
                                FirstEmployeId = employe_id,
                                Integration = 0,
                                s_sums = 0,
                                s_nums = 0,
                                s_volume = 0,
                                province = dboCustomize.GetString("cus_custom_province"),
                                city = dboCustomize.GetString("cus_custom_city"),
                                district = dboCustomize.GetString("cus_custom_district"),
                                address1 = dboCustomize.GetString("cus_custom_district"),
                                address2 = custom_address,
                                CreateBy = self.Params.UserName,
                                created = self.GetDate,
                                VipTypeId = type_id,
                                WxInitPassword = MD5Helper.Encrypt32(strpwd),
                                cus_custom_comment = cus_custom_comment
                            };

                            da.AddCard(db, vipcard);
                            da.AddUser(db, vipuser);
                            strcode = vipuser.code;
                            user_id = vipuser.id;
                        }

                    }
                    else
                    {
                        strcode = viplist.GetString("code");
                        user_id = viplist.GetString("id");
                    }
                    // Same clamp as in the routing path: values outside (0, 1] become 1.
                    if (custom_discount <= 0 || custom_discount > 1)
                    {
                        custom_discount = 1;
                    }

                    // Here the duplicate check uses the plain name, not a depot-qualified one,
                    // together with the mobile.
                    DbObject obj = da.GetCustomerInfoByName(db, custom_name, custom_mobtel);
                    if (obj.Count != 0)
                    {
                        throw new ResultException("客户已存在档案,新增失败！");
                    }

                    // The customer code comes from the same GetCode call and "TB" prefix as in the
                    // routing path.
                    string custom_b_id = dasys.GetCode(db, "h_customer", self.UserInfo.GetString("userid_auto"), "TB");
                    string custom_id = self.NewId;
                    string specialDiscount = self.SystemParams.GetString("P1022082");
                    // Same P1022082 rule as above: blank gives 0.45, and values outside (0, 1] are
                    // replaced by 0.45.
                    double customizeDiscount = Convert.ToDouble((specialDiscount != "") ? specialDiscount : "0.45");
                    if (customizeDiscount <= 0 || customizeDiscount > 1)
                    {
                        customizeDiscount = 0.45;
                    }
                    string customer_type = "批发客户";
                    if (!string.IsNullOrWhiteSpace(custom_type))
                    {
                        customer_type = custom_type;
                    }
                    // A single customer at the caller's depot, with no check_name value, linked to
                    // the VIP user through vip_user_id.
                    da.AddCustom(db, new
                    {
                        id = custom_id,
                        states = 1,
                        code = custom_b_id,
                        name = custom_name,
                        custom_mobtel = custom_mobtel,
                        custom_tel = custom_mobtel,
                        custom_type = customer_type,
                        depot_id = depot_id,
                        employe_id = employe_id,
                        vip_user_id = user_id,//源单ID vipuser
                        custom_address1 = dboCustomize.GetString("cus_custom_province"),
                        custom_address2 = dboCustomize.GetString("cus_custom_city"),
                        custom_address3 = dboCustomize.GetString("cus_custom_district"),
                        custom_address4 = dboCustomize.GetString("cus_custom_district"),
                        custom_address = custom_address,
                        discount = customizeDiscount,
                        cus_custom_comment = cus_custom_comment,
                        created = self.GetDate,
                        createby = self.Params.UserName
                    });
                    //款式品牌对线
                    String tempBrand = self.GetTempTable;
                    // Brands are bound exactly as in the routing path, using a fresh temp table
                    // name.
                    da.BindCustomerBrand(db, tempBrand, brand_arr, custom_id, printAgent);

                    // The response is built from in-memory values rather than re-queried, so it
                    // always holds the id and name just inserted.
                    DbObject temp = new DbObject();
                    temp.Add("customer_id", custom_id);
                    temp.Add("custom_name", custom_name);
                    centity.Data = JsonHelper.ModelToJson(temp);
                }

                // Reached only when nothing above threw, so a failed request commits none of its
                // card, user, customer or brand writes.
                db.Commit();
            }
            return centity;
        }

        /// <summary>
        /// Returns whatever DAOrder.GetSpecialStyle yields as JSON. It takes no request parameters.
        /// </summary>
        [ApiAttr("business.weixin.special.style.item.get", "查询特殊货品")]
        public CloudDataEntity GetSpecialStyle()
        {
            CloudDataEntity centity = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAOrder da = new DAOrder();
                centity.Data = JsonHelper.ModelToJson(da.GetSpecialStyle(db));
            }
            return centity;
        }

        /// <summary>
        /// Reprices an order's detail lines, for example after the customer changes. dtype chooses
        /// the method: "x_price" recomputes prices line by line, "up_price" and all other values
        /// hand the temp table to DAOrder. Every returned line then gets jy_price.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.sub.again.get", "变更客户刷新明细价格")]
        public CloudDataEntity AgainSubData()
        {
            CloudDataEntity centity = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAOrder da = new DAOrder();
                string sub_id = self.Get("id").Value;
                DbArray arr_sub = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
                string customer_id = self.Get("customer_id").Value;
                string dtype = self.Get("dtype").Value;
                string tenpTable = self.GetTempTable;


                // When P1001309 is on and a customer is given, the customer's assigned employee
                // must equal the logged-in user's id. A blank customer_id skips this check.
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    if (!string.IsNullOrWhiteSpace(customer_id))
                    {
                        DbObject dbCustomerInfo = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id 
WHERE a.id = @customer_id", new Object[] { new { customer_id = customer_id } });
                        if (dbCustomerInfo.GetString("employe_id") != self.UserInfo.GetString("id"))
                        {
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }
                // Runs against the order id before any lines are processed. If it throws, no temp
                // table is written.
                da.CheckOrderHxSel(db, sub_id);
                // Re-reads every line through GetString into a fixed set of fields and round-trips
                // it through JSON to get a new DbArray. Fields outside this list are dropped, and
                // all listed values become strings.
                arr_sub = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(arr_sub.Select(pl => new
                {
                    color_id = pl.GetString("color_id"),
                    colorid = pl.GetString("colorid"),
                    colorname = pl.GetString("colorname"),
                    size_id = pl.GetString("size_id"),
                    sizeid = pl.GetString("sizeid"),
                    sizename = pl.GetString("sizename"),
                    nums = pl.GetString("nums"),
                    id = pl.GetString("id"),
                    code = pl.GetString("code"),
                    name = pl.GetString("name"),
                    show_name = pl.GetString("show_name"),
                    x_price = pl.GetString("x_price"),
                    j_price = pl.GetString("j_price"),
                    s_price = pl.GetString("s_price"),
                    discount = pl.GetString("discount"),
                    image_url = pl.GetString("image_url"),
                    one_s_price = pl.GetString("one_s_price"),
                    cus_discount = pl.GetString("cus_discount"),
                    style_id = pl.GetString("style_id"),
                    styleid = pl.GetString("styleid"),
                    spsums = pl.GetString("spsums"),
                    px_price = pl.GetString("px_price"),
                    k_price = pl.GetString("k_price")
                }).ToList()));

                foreach (DbObject item in arr_sub)
                {
                    // Resolves the SKU id from style, color and size so the temp table rows carry
                    // clothing_id.
                    string clothing_id = da.GetWholeSaleSku(db, 
                       item.GetString("style_id"), item.GetString("color_id"), item.GetString("size_id")).GetString("id");
                    item.Set("clothing_id", clothing_id);
                }

                // InsertSubData loads the lines into the temp table and returns the array the
                // later steps work on. In the x_price branch, rows marked success are left as they
                // are.
                DbArray arr_sub_data=da.InsertSubData(db, tenpTable, arr_sub);

                // The menu id picks the price source for x_price repricing: 9001000/9001001 use
                // depot retail prices, 9001013/9001014 use formula prices, and any other id uses
                // style sell prices.
                string modeid = self.Get("system_menuid").Value;
                if (dtype == "x_price")
                {
                    foreach (DbObject item in arr_sub_data)
                    {
                        if (item.GetBoolean("success"))
                        {
                            continue;
                        }
                        string depot_id = self.Depot_Id;
                        string style_id = item.GetString("style_id");

                        if (modeid == "9001000" || modeid == "9001001")
                        {
                            string clothing_id = item.GetString("clothing_id");
                            // Retail price is looked up per depot and SKU. The customer-specific
                            // one-piece price and the customer discount come from separate DAOrder
                            // calls.
                            var bLDepotStyleRetailPriceDomain = new BLDepotStyleRetailPriceDomain(db, depot_id, clothing_id);
                            var price = bLDepotStyleRetailPriceDomain.GetPrice();
                            var price2 = da.GetStyleOnePrice(db, style_id, customer_id);
                            var Cprice = da.GetCustomerStyle(db, customer_id);
                            item.Set("x_price", price.GetDecimal("x_price"));
                            item.Set("s_price", price.GetDecimal("s_price"));
                            item.Set("j_price", price.GetDecimal("j_price"));
                            item.Set("discount", price.GetDecimal("discount"));
                            item.Set("one_s_price", price2.GetDecimal("one_s_price"));
                            item.Set("cus_discount", Cprice.GetDecimal("discount"));
                            // Line amount equals quantity times sale price, for example 3 × 120 =
                            // 360.
                            item.Set("spsums", item.GetInt32("nums") * price.GetDecimal("s_price"));
                        }
                        else if (modeid == "9001013" || modeid == "9001014")
                        {
                            var price2 = da.GetStyleOnePrice(db, style_id, customer_id);
                            var Cprice = da.GetCustomerStyle(db, customer_id);
                            // A temp table is built per line for its style. The formula from
                            // P1003013 (menu 9001013) or P1003014 (menu 9001014) fills its prices,
                            // and BackRoundDigit then rounds them using P1002115 and P1002116.
                            string tempTable2 = da.CreateTempTable(db, self.Params, style_id);
                            string roundsGist = self.SystemParams.GetString("P1002115");
                            int roundsDigit = self.SystemParams.GetInt32("P1002116");
                            if (modeid == "9001013")
                            {
                                string K_fomula = self.SystemParams.GetString("P1003013");
                                da.UpdateTempTableXJPrice(db, K_fomula, tempTable2,"","","");
                                da.BackRoundDigit(db, tempTable2, roundsGist, roundsDigit);
                            }
                            if (modeid == "9001014")
                            {
                                string x_fomula = self.SystemParams.GetString("P1003014");
                                da.UpdateTempTableXJPrice(db, x_fomula, tempTable2, "", "", "");
                                da.BackRoundDigit(db, tempTable2, roundsGist, roundsDigit);
                            }
                            // Only this branch turns image_url into a full address, prefixing the
                            // configured UpdateUrl and the style image folder to the stored file
                            // name.
                            item.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + item.GetString("image_url"));//图片地址
                            item.Set("one_s_price", price2.GetDecimal("one_s_price"));
                            item.Set("cus_discount", Cprice.GetDecimal("discount"));
                            // Reads the first row of the per-line temp table, which holds the
                            // formula-computed prices for this style.
                            DbObject priceInfo = db.QueryItem("SELECT * FROM " + tempTable2 + " AS a",new object[] {});
                            item.Set("x_price", priceInfo.GetDecimal("x_price"));
                            item.Set("s_price", priceInfo.GetDecimal("s_price"));
                            item.Set("j_cost", priceInfo.GetDecimal("j_cost"));
                            item.Set("j_price", priceInfo.GetDecimal("j_price"));
                            item.Set("discount", priceInfo.GetDecimal("discount"));
                            item.Set("one_s_price", price2.GetDecimal("one_s_price"));
                            item.Set("cus_discount", Cprice.GetDecimal("discount"));
                            item.Set("spsums", item.GetInt32("nums") * priceInfo.GetDecimal("s_price"));
                        }
                        else
                        {
                            string depot_style_id = item.GetString("color_id");
                            int color_dim = 0;

                            // Color dimension 0 is passed, so the sell price is looked up per
                            // depot and style, with price_type taken from the request.
                            var bLStyleSellPriceDomain = new BLStyleSellPriceDomain(db, depot_id, style_id, color_dim, self.Params);
                            bLStyleSellPriceDomain.sellprice.price_type = self.Get("price_type").AsInt32;//客户定制价
                            DepotStyleSellPrice price = bLStyleSellPriceDomain.GetPrice();
                            // Tag is set per line, so after the loop it holds the result of the
                            // last line priced here: 1 if that line had a price, -1 if not.
                            if (price.exists)
                            {
                                var price3 = bLStyleSellPriceDomain.GetData();
                                var price2 = da.GetStyleOnePrice(db, style_id, customer_id);
                                var Cprice = da.GetCustomerStyle(db, customer_id);
                                var stylePrice = da.GetStyleOtherPrice(db, style_id);
                                centity.Tag = 1;
                                decimal x_price = price3.GetDecimal("x_price");
                                decimal s_price = price3.GetDecimal("s_price");
                                decimal discount = price3.GetDecimal("discount");
                                // The sale price is rounded to whole units with halves away from
                                // zero, and discount is recomputed from it. For example, s 99.5
                                // becomes 100, and against x 200 the discount is 0.5. A zero
                                // x_price gives discount 1 instead of dividing by zero.
                                s_price = Math.Round(s_price, 0, MidpointRounding.AwayFromZero);
                                if (x_price == 0)
                                    discount = 1;
                                else
                                    discount = s_price / x_price;
                                item.Set("x_price", price3.GetDecimal("x_price"));
                                item.Set("j_price", price3.GetDecimal("j_price"));
                                item.Set("s_price", s_price);
                                item.Set("discount", discount);
                                item.Set("one_s_price", price2.GetDecimal("one_s_price"));
                                item.Set("cus_discount", Cprice.GetDecimal("discount"));
                                item.Set("spsums", item.GetInt32("nums") * s_price);
                            }
                            else
                            {
                                centity.Tag = -1;
                            }
                        }
                    }
                }
                else if (dtype == "up_price")
                {
                    // For "up_price", DAOrder rewrites the temp table for the customer and returns
                    // the repriced rows, replacing arr_sub_data.
                    arr_sub_data = da.UpdateAgainSubDataUpPrice(db, tenpTable, customer_id);
                }
                else
                {
                    //获取客户专属折扣
                    DbObject cprice = da.GetCustomerStyle(db, customer_id);
                    // Any other dtype passes the customer's discount to UpdateAgainSubData, whose
                    // returned rows replace arr_sub_data.
                    decimal customDiscount = cprice.GetDecimal("discount");
                    arr_sub_data = da.UpdateAgainSubData(db, tenpTable, dtype, customDiscount, self.Params);
                }
                // Runs for every path, adding jy_price per line from one style lookup each. That
                // is one extra query per line.
                foreach (var item in arr_sub_data)
                {
                    string style_id = item.GetString("style_id");
                    var stylePrice = da.GetStyleOtherPrice(db, style_id);
                    item.Set("jy_price", stylePrice.GetDecimal("jy_price"));
                }


                centity.Data = JsonHelper.ModelToJson(arr_sub_data);
            }
            return centity;
        }

        /// <summary>
        /// Without a customer_id every brand is returned. With one, only the brands DAOrder links
        /// to that customer are returned.
        /// </summary>
        [ApiAttr("business.weixin.brand.item.get", "获取品牌信息")]
        public CloudDataEntity GetBrand()
        {
            CloudDataEntity centity = new CloudDataEntity();
            string customer_id = self.Get("customer_id").Value;
            using (DbBase db = self.GetDbBase())
            {
                DAOrder da = new DAOrder();
                if (string.IsNullOrEmpty(customer_id))
                {
                    DbArray brandArr = da.GetBrand(db);
                    centity.Data = JsonHelper.ModelToJson(brandArr);
                }
                else
                {
                    DbArray brandArr = da.GetBrandByCustomer(db, customer_id);
                    centity.Data = JsonHelper.ModelToJson(brandArr);
                }
            }
            return centity;
        }

        /// <summary>
        /// Uses the same line projection and SKU resolution as AgainSubData, then loads the lines
        /// into a temp table. It throws when DAOrder reports that the customer lacks rights to a
        /// style's brand; on success it returns an empty entity.
        /// </summary>
        [ApiAttr("business.weixin.brand.item.chk", "检查品牌权限")]
        public CloudDataEntity CheckBrandPower()
        {
            CloudDataEntity centity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAOrder da = new DAOrder();
                string customer_id = self.Get("customer_id").Value;
                DbArray arr_sub = JsonHelper.JsonToDbArray(self.Get("arr_sub").Value);
                arr_sub = JsonHelper.JsonToDbArray(JsonHelper.ModelToJson(arr_sub.Select(pl => new
                {
                    color_id = pl.GetString("color_id"),
                    colorid = pl.GetString("colorid"),
                    colorname = pl.GetString("colorname"),
                    size_id = pl.GetString("size_id"),
                    sizeid = pl.GetString("sizeid"),
                    sizename = pl.GetString("sizename"),
                    nums = pl.GetString("nums"),
                    id = pl.GetString("id"),
                    code = pl.GetString("code"),
                    name = pl.GetString("name"),
                    show_name = pl.GetString("show_name"),
                    x_price = pl.GetString("x_price"),
                    j_price = pl.GetString("j_price"),
                    s_price = pl.GetString("s_price"),
                    discount = pl.GetString("discount"),
                    image_url = pl.GetString("image_url"),
                    one_s_price = pl.GetString("one_s_price"),
                    cus_discount = pl.GetString("cus_discount"),
                    style_id = pl.GetString("style_id"),
                    styleid = pl.GetString("styleid"),
                    spsums = pl.GetString("spsums"),
                    px_price = pl.GetString("px_price"),
                    k_price = pl.GetString("k_price")
                }).ToList()));

                foreach (DbObject item in arr_sub)
                {
                    string clothing_id = da.GetWholeSaleSku(db, 
                        item.GetString("style_id"), item.GetString("color_id"), item.GetString("size_id")).GetString("id");
                    item.Set("clothing_id", clothing_id);
                }

                string tenpTable = self.GetTempTable;
                da.InsertSubData(db, tenpTable, arr_sub);

                if (!da.CheckBrandPower(db, tenpTable, customer_id))
                {
                    throw new ResultException("当前客户没有款式品牌权限");
                }
            }
            return centity;
        }

        /// <summary>
        /// Queues a print task (states 0) for the bill under the user's configured system_user_id,
        /// then marks the bill printed according to the menu id. There is no transaction here, so
        /// the task insert and the status update are separate writes.
        /// </summary>
        [ApiAttr("business.weixin.formprn.item.add", "添加打印格式")]
        public CloudDataEntity AddBrandPower()
        {
            CloudDataEntity centity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                string menuid = self.Get("menuid").Value;
                self.CheckStringParams("菜单编号", id, true, 301);



                // A blank system_user_id stops the call before any row is written.
                if (String.IsNullOrWhiteSpace(self.UserInfo.GetString("system_user_id")))
                {
                    throw new Cloud.Public.Entity.ResultException("请先配置打印的指定后台用户！");
                }
                DAOrder da = new DAOrder();
                db.Insert("dbo.s_print_task", new
                {
                    states = 0,
                    menu_id = menuid,
                    bill_id = id,
                    user_id = self.UserInfo.GetString("system_user_id"),//后台用户ID
                    user_name = self.UserInfo.GetString("username"),//后台用户名称
                    remind_time = self.GetDate
                });
                // Menu ids 90000100–90000106 each map to one DAOrder print-status update. Any
                // other menu id only gets the queued task row.
                if (menuid == "90000100" || menuid == "90000101")
                {
                    da.UpdateOrderPrintStates(db, id, self.UserInfo.GetString("username"));
                }
                if (menuid == "90000102")
                {
                    da.UpdateMoveInPrintStates(db, id, self.UserInfo.GetString("username"), self.GetDate);
                }
                if (menuid == "90000103")
                {
                    da.UpdateMoveOutPrintStates(db, id, self.UserInfo.GetString("username"), self.GetDate);
                }
                if (menuid == "90000104")
                {
                    da.UpdateIndentPrintStates(db, id, self.UserInfo.GetString("username"));
                }
                if (menuid == "90000105")
                {
                    da.UpdateIndepotPlanPrintStates(db, id, self.UserInfo.GetString("username"));
                }
                if (menuid == "90000106")
                {
                    da.UpdateIndepotPrintStates(db, id, self.UserInfo.GetString("username"));
                }
            }
            return centity;
        }

        /// <summary>
        /// Requires a bill id and returns an empty entity.
        /// </summary>
        [ApiAttr("business.weixin.wholesale.order.item.out", "整单退货")]
        public CloudDataEntity OutOrder()
        {
            CloudDataEntity centity = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("单据编号", id, true, 301);
                DAOrder da = new DAOrder();

                db.BeginTransaction();
                db.Commit();
            }
            return centity;
        }
    }
}

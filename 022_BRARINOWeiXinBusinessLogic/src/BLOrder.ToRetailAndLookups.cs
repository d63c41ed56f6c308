/*
 * Turns a stored order into a retail bill and serves the depot, customer and employee lookups.
 * OrderToRetail inserts the retail header, then its lines, style rows, payments, staff, promotions
 * and tickets, all keyed to the order id. It then applies any points deduction, recomputes the
 * header totals from the stored rows, marks the bill confirmed and runs the shared retail
 * confirmation. Each lookup endpoint reads the "search" and "datetime" request values and opens
 * its own DbBase in a using block. It queries matching rows through DAOrder or inline SQL and
 * returns a JSON object holding the rows as a JSON string under "Data" with "datetime" echoed
 * unchanged.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.WeiXin.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.DataAccess.system;

namespace BRARINO.WeiXin.BusinessLogic
{
    partial class BLOrder
    {
        /// <summary>
        /// Works inside the caller's db and uses the order id as the retail bill id, so the header,
        /// lines and style rows all carry that id. Other child rows point to it through relid. It
        /// returns the id in Data and the generated bill code in MessageInfo.
        /// </summary>
        private CloudDataEntity OrderToRetail(DbBase db, string id)
        {
            CloudDataEntity result = new CloudDataEntity();
            DAOrder _da = new DAOrder();
            DASystemFormBill _sysbilldal = new DASystemFormBill();

            // stat_id is the order id itself, not a fresh id, so one order can yield only one
            // retail header id.
            var stat_id = id;

            DbObject order = _da.GetOrder(db, id);
            // An empty result means the order id matched no row; this throws before anything is
            // inserted.
            if (order.Count == 0)
            {
                throw new ResultException("订单不存在，请重新做单！");
            }

            // The member id is kept only when it is longer than six characters; "123456" becomes
            // null, so the bill is stored with no member. The points deduction further down reads
            // the order's raw vipuser_id, not this filtered value.
            string vipuser_id = null;
            if ((order.GetString("vipuser_id") != null))
            {
                vipuser_id = order.GetString("vipuser_id");
                if (order.GetString("vipuser_id").Length <= 6)
                {
                    vipuser_id = null;
                }
            }
            // The bill code comes from GetID for the retail form type, keyed by the current user
            // id and the order id. It is stored as code and returned as MessageInfo.
            var bill_id = _sysbilldal.GetID(db, EnumFormType.零售单, self.UserInfo.GetString("userid"), id);
            // The header is inserted unconfirmed: states 0, isopen 0 and isnouse 0. edit_status
            // further down sets these to 2, 1 and 1. by_novip_birthdis and vip_dis_type come from
            // the logged-in user's info, not from the order.
            var u_retail = new
            {
                #region 
                id = stat_id,
                states = 0,
                billid = id,
                code = bill_id,
                bill = order.GetValue("bill"),
                selltype = order.GetValue("selltype"),
                d_type = order.GetValue("d_type"),

                depot_id = order.GetString("depot_id"),
                vipuser_id = vipuser_id,
                viptype_id = order.GetValue("viptype_id"),
                set_date = order.GetDateTime("set_date"),

                znums = order.GetValue("znums"),
                spsums = order.GetValue("spsums"),
                xpsums = order.GetValue("xpsums"),
                jcsums = order.GetValue("jcsums"),
                jpsums = order.GetValue("jpsums"),
                ssums = order.GetValue("ssums"),
                cxsums = order.GetValue("cxsums"),
                xjprice = order.GetValue("xjprice"),
                zlsums = order.GetValue("zlsums"),
                xssums = order.GetValue("xssums"),
                fcalcsums = order.GetValue("fcalcsums"),
                yhsums = order.GetValue("yhsums"),

                vip_balance = order.GetValue("vip_balance"),
                vip_waysums = order.GetValue("vip_waysums"),
                cr_date = self.GetDate,
                retail_class = order.GetValue("retail_class"),
                retail_weather = order.GetValue("retail_weather"),
                retail_temperature = order.GetValue("retail_temperature"),
                retail_receipt = order.GetValue("retail_receipt"),
                retail_card = order.GetValue("retail_card"),
                comment = order.GetValue("comment"),
                isopen = 0,
                isnouse = 0,
                cr_date1 = self.GetDate,
                cr_name = self.UserInfo.GetString("username"),
                cr_emp = self.UserInfo.GetString("userid"),
                by_novip_birthdis = self.UserInfo.GetString("by_novip_birthdis"),
                vip_dis_type = self.UserInfo.GetString("vip_dis_type"),
                dk_use = order.GetBoolean("dk_use"),
                dk_centum = order.GetDecimal("dk_centum"),
                nocentum = order.GetValue("nocentum"),
                #endregion
            };
            // The header goes in first, before any row that refers to u_retail.id.
            _da.add(db, u_retail);
            // The order lines are read once here and used twice: for the style rows and,
            // re-sorted, for the retail lines.
            DbArray arr_orderSub = _da.GetOrderSub(db, id);
            // One style row is made per order line, sorted by styleid, with no grouping. Two lines
            // of the same style give two style rows, all sharing the same id with states 2.
            var r_rSubStyles = (
                    from t1 in arr_orderSub
                    orderby t1.GetString("styleid")
                    select new
                    {
                        #region
                        id = stat_id,
                        states = 2,
                        boxid = t1.GetValue("boxid"),
                        style_id = t1.GetString("styleid"),
                        code = t1.GetString("style_code"),
                        nums = t1.GetInt32("nums"),

                        j_cost = t1.GetValue("j_cost"),
                        j_price = t1.GetValue("j_price"),
                        x_price = t1.GetValue("x_price"),
                        s_price = t1.GetValue("s_price"),
                        discount = t1.GetValue("discount"),
                        comment = t1.GetValue("comment")
                        #endregion
                    }).ToList();
            // Each style row is paired with the order line it was made from (both in styleid
            // order), so each order line gives one retail line.
            var r_retailSub =
                r_rSubStyles.Zip(arr_orderSub.OrderBy(t2 => t2.GetString("styleid")), (t1, t2) => new
                 {
                     #region                                         
                     id = stat_id,
                     code = id,
                     style_code = t1.style_id,
                     clothing_id = t2.GetValue("code"),
                     nums = t2.GetInt32("nums"),

                     j_cost = t2.GetDecimal("j_price"),
                     j_price = t2.GetDecimal("x_price"),
                     x_price = t2.GetDecimal("x_price") * t2.GetDecimal("discount") / 100,
                     discount = t2.GetDecimal("discount"),
                     s_price = t2.GetDecimal("s_price"),

                     fcalcprice = t2.GetDecimal("fcalcprice"),
                     fssums = t2.GetDecimal("fssums"),
                     fcalcsums = t2.GetDecimal("fcalcsums"),

                     back = t2.GetValue("back"),

                     vipcentum = t2.GetValue("vipcentum"),
                     vips_price = t2.GetValue("vips_price"),

                     cr_date = self.GetDate,
                     cr_name = self.UserInfo.GetString("username"),
                     comment = t2.GetValue("comment"),
                     emp_id = t2.GetValue("emp_id")
                     #endregion
                 });

            // Zip is lazy, so the pairing and pricing run only as this loop enumerates. OrderBy is
            // stable, so lines with equal styleid keep the same relative order in both sequences.
            // j_cost takes the order's j_price and j_price takes its x_price. x_price is x_price ×
            // discount / 100; 200 at discount 85 gives 170.
            foreach (var item in r_retailSub)
            {
                // Each line is written with code set to the order id and style_code set to the
                // paired style row's style_id.
                _da.AddRetailSub(db, item);
            }

            // Style rows get fresh box numbers in styleid order, L00001, L00002 and so on, so the
            // stored style boxid no longer equals the order's boxid.
            int codenumber = 1;
            foreach (var item in r_rSubStyles)
            {
                // Every other field is copied from the style projection; only boxid is replaced.
                _da.AddRetailStyle(db, new
                {
                    id = item.id,
                    states = item.states,
                    boxid = "L" + codenumber.ToString().PadLeft(5, '0'),
                    style_id = item.style_id,
                    code = item.code,
                    nums = item.nums,
                    j_cost = item.j_cost,
                    j_price = item.j_price,
                    x_price = item.x_price,
                    s_price = item.s_price,
                    discount = item.discount,
                    comment = item.comment
                });
                // The counter rises after each insert. PadLeft(5,'0') only pads, so from 100000
                // onward the box id grows to six digits, e.g. "L100000".
                codenumber++;
            }

            //单据付款方式集
            DbArray skfsArr = _da.GetRetailSkfs(db, id);
            // Each payment row gets a new id from self.NewId and relid set to the retail id. With
            // no payment rows, nothing is inserted.
            foreach (DbObject item in skfsArr)
            {
                var arr_retail_skfs = new
                {
                    #region 零售单付款方式
                    id = self.NewId,
                    relid = u_retail.id,
                    skfs_id = item.GetValue("skfs_id"),
                    sums = item.GetValue("sums"),
                    bycard = item.GetValue("bycard"),
                    comment = item.GetValue("comment"),
                    cr_name = self.UserInfo.GetString("username"),
                    cr_date = self.GetDate,
                    byfcalc = item.GetValue("byfcalc")
                    #endregion
                };

                _da.AddRetailSkfs(db, arr_retail_skfs);
            }

            //零售单店员
            DbArray dtemp = _da.GetRetailEmp(db, id);
            // Staff rows are copied the same way as payments: a new id, relid set to the retail
            // id, and emp_id and sums copied as read.
            foreach (DbObject item in dtemp)
            {
                var arr_retail_emp = new
                {                    
                    id = self.NewId,
                    relid = u_retail.id,
                    emp_id = item.GetValue("emp_id"),
                    sums = item.GetValue("sums"),
                    comment = item.GetValue("comment"),
                    cr_name = self.UserInfo.GetString("username"),
                    cr_date = self.GetDate
                };
                _da.AddRetailEmp(db, arr_retail_emp);
            }

            // Promotion rows are read for the order id and copied one by one with new ids, keeping
            // salespro_id, salesact_id and ticket_id as read.
            DbArray arr_promote = _da.GetRetailPromote(db, id);

            foreach (DbObject item in arr_promote)
            {
                var arr_retail_promote = new
                {
                    id = self.NewId,
                    relid = u_retail.id,
                    salespro_id = item.GetValue("salespro_id"),
                    salesact_id = item.GetValue("salesact_id"),
                    cxsums = item.GetValue("cxsums"),
                    givenums = item.GetValue("givenums"),
                    ticket_id = item.GetValue("ticket_id"),
                    centum = item.GetValue("centum")
                };
                _da.AddRetailPromote(db, arr_retail_promote);
            }

            //促销活动从表
            DbArray arr_promoteSub = _da.GetRetailPromoteSub(db, id);
            // Unlike the style rows, these promotion detail rows keep the boxid they were read
            // with.
            foreach (DbObject item in arr_promoteSub)
            {
                var arr_retail_promoteSub = new
                {
                    id = self.NewId,
                    relid = u_retail.id,
                    salesact_id = item.GetValue("salesact_id"),
                    clothing_id = item.GetValue("clothing_id"),
                    nums = item.GetValue("nums"),
                    x_price = item.GetValue("x_price"),
                    discount = item.GetValue("discount"),
                    s_price = item.GetValue("s_price"),
                    spsums = item.GetValue("spsums"),
                    cxdis = item.GetValue("cxdis"),
                    cxs_price = item.GetValue("cxs_price"),
                    cxsums = item.GetValue("cxsums"),
                    boxid = item.GetValue("boxid")
                };
                _da.AddRetailPromoteSub(db, arr_retail_promoteSub);
            }

            // Per-scheme promotion totals (znums, spsums, cxsums, yhsums, sc_scale, pricetype) are
            // copied with new ids under the retail id.
            DbArray scheme_pecilLimit = _da.GetRetailPromotePro(db, id);
            foreach (var item in scheme_pecilLimit)
            {
                var arr_promote_pro = new
                {
                    id = self.NewId,
                    relid = u_retail.id,
                    salespro_id = item.GetValue("salespro_id"),
                    znums = item.GetValue("znums"),
                    spsums = item.GetValue("spsums"),
                    cxsums = item.GetValue("cxsums"),
                    yhsums = item.GetValue("yhsums"),
                    sc_scale = item.GetValue("sc_scale"),
                    pricetype = item.GetValue("pricetype"),
                };
                _da.AddRetailPromotePro(db, arr_promote_pro);
            }

            //订单优惠券
            DbArray orderticket = _da.GetOrderTicket(db, id);
            // The DSTicket is built only when the order has coupons and is reused for every
            // coupon.
            if (orderticket.Count > 0)
            {
                DSTicket ticket = new DSTicket(self.Params);
                foreach (var item in orderticket)
                {
                    // Each coupon is checked just before its own insert. If the second coupon is
                    // already used, the first has already been inserted and confirmed when this
                    // throws.
                    if (_da.chkRetailTickIsUse(db, item.GetString("ticket_id")))
                    {
                        throw new ResultException("该优惠券已被使用，请重新选择优惠券！");
                    }
                    _da.addRetailTick(db, new
                    {
                        id = self.NewId,
                        retailid = u_retail.id,
                        ticket_id = item.GetString("ticket_id"),
                        ticket_value = item.GetValue("ticket_value"),
                        modify_date = self.GetDate,
                        modify_name = self.UserInfo.GetString("username")
                    });
                    // SureRetail gets the retail id, depot, filtered member id (possibly null) and
                    // the order's set_date.
                    ticket.SureRetail(db, item.GetString("ticket_id"), u_retail.id, u_retail.depot_id, u_retail.vipuser_id, u_retail.set_date);
                }
            }
            //积分抵扣
            if ((order.GetBoolean("dk_use") && order.GetDecimal("dk_centum") != 0))
            {
                // The user id and name are set on the parameters before DSVipUser is built from
                // them.
                CloudParamEntity param = self.Params;
                param.UserId = self.UserInfo.GetString("userid");
                param.UserName = self.UserInfo.GetString("username");
                DSVipUser _vipuser = new DSVipUser(param);
                _vipuser.SetCentum_Dk(db, order.GetString("vipuser_id"), -1 * order.GetDecimal("dk_centum"), "积分抵扣", "积分抵扣", u_retail.id, u_retail.code);
            }
            // These five totals are recomputed from the rows just stored and overwrite the values
            // copied from the order. ssums, cxsums and the other header totals stay as copied.
            DbObject dbObj_sums = _da.GetRetailSummany(db, u_retail.id);
            var arr_retailsums = new
            {
                znums = dbObj_sums.GetValue("znums"),
                spsums = dbObj_sums.GetValue("spsums"),
                jcsums = dbObj_sums.GetValue("jcsums"),
                xpsums = dbObj_sums.GetValue("xpsums"),
                jpsums = dbObj_sums.GetValue("jpsums")
            };

            _da.UpdateSummany(db, arr_retailsums, u_retail.id);
            var cr_emp = self.UserInfo.GetString("userid");
            var cr_name = self.UserInfo.GetString("username");
            // The order's set_date serves as both creation and confirmation date, while emend_date
            // is the current time.
            var sure_date = order.GetDateTime("set_date");
            var u_editstat = new
            {
                states = 2,
                isopen = 1,
                cr_emp = cr_emp,
                cr_name = cr_name,
                cr_date = sure_date,
                isnouse = 1,
                sure_emp = cr_emp,
                sure_name = cr_name,
                sure_date = sure_date,
                emend_date = self.GetDate,
                modify_name = cr_name
            };
            // This turns the header from states 0 to states 2 and sets isopen and isnouse to 1,
            // matching the rows inserted above.
            _da.edit_status(db, u_editstat, new { id = u_retail.id });

            //统一对零售单做单业务执行操作
            self.Params.UserId = cr_emp;
            self.Params.UserName = cr_name;
            BLFormSureDomain _FormSure = new BLFormSureDomain(self.Params, db);
            // The shared confirmation step runs last, after all rows and totals are in place,
            // using sure_date and an empty final argument.
            _FormSure.ChkSureRetail(EnumFormSureType.KhSedwsh, u_retail.id, sure_date, "");

            // Data carries the retail id, which equals the order id, and MessageInfo carries the
            // generated code.
            result.Data = u_retail.id;
            result.MessageInfo = u_retail.code;
            return result;
        }
        
        /// <summary>
        /// Each call creates a DAFormCheckCommon and returns getdptParams for the given depot id.
        /// </summary>
        private Cloud.Public.DbObject GetdptParams(Cloud.Public.DbFactory db, string depot_id)
        {
            Cloud.Domain.DataAccess.business.DAFormCheckCommon _da = new Cloud.Domain.DataAccess.business.DAFormCheckCommon();
            return _da.getdptParams(db, depot_id);
        }

        /// <summary>
        /// 模糊查询顾客
        /// </summary>
        [ApiAttr("business.weixin.vip.vague.item.get", "模糊查询顾客信息")]
        public CloudDataEntity GetVipUserVague()
        {
            // Lookup of customers. "datetime" is not used for querying; it is only echoed back.
            CloudDataEntity result = new CloudDataEntity();

            var search = self.Get("search").Value;
            var datetime = self.Get("datetime").Value;

            using (DbBase db = self.GetDbBase())
            {
                DAOrder dal = new DAOrder();
                DbObject data = new DbObject();
                string _depot_id = self.Depot_Id;
                // When system parameter P1022024 is true, a depot id is required (error code 301).
                // It is passed to the query together with the flag.
                Boolean _istrader = self.SystemParams.GetBoolean("P1022024");
                if (_istrader)
                {
                    self.CheckStringParams("店铺编号", _depot_id, true, 301);
                }
                // Data holds the rows already serialised to JSON, so the outer JSON contains a
                // JSON string.
                data.Add("Data", JsonHelper.ModelToJson(dal.GetVipUserVague(db, search, _depot_id, _istrader)));
                data.Add("datetime", datetime);
                result.Data = JsonHelper.ModelToJson(data);                
            }

            return result;
        }

        /// <summary>
        /// 模糊查询店员
        /// </summary>        
        [ApiAttr("business.weixin.employe.vague.item.get", "模糊查询店员信息")]
        public CloudDataEntity GetEmployeVague()
        {
            // Lookup of employees that follows the same request and response shape as the customer
            // lookup.
            CloudDataEntity result = new CloudDataEntity();

            var search = self.Get("search").Value;
            var datetime = self.Get("datetime").Value;

            using (DbBase db = self.GetDbBase())
            {
                DAOrder dal = new DAOrder();
                DbObject data = new DbObject();

                Boolean _byall = true;
                Boolean _istrader = self.SystemParams.GetBoolean("P1022024");
                string _userid = self.UserInfo.GetString("id");
                // ISNULL turns a NULL byallcustomer into 0 for the user's b_employe row.
                DbObject _bemploye = db.QueryItem(@"SELECT ISNULL(a.byallcustomer, 0) AS byallcustomer FROM dbo.b_employe AS a WHERE a.id = @id;", new { id = _userid });
                // _byall becomes false only when the employee's byallcustomer is 1 and P1022024 is
                // false; in every other case it stays true.
                if (_bemploye.GetInt32("byallcustomer") == 1 && !_istrader)
                {
                    _byall = false;
                }

                // The employee query gets only the search text.
                data.Add("Data", JsonHelper.ModelToJson(dal.GetEmployeVague(db, search)));
                data.Add("datetime", datetime);
                result.Data = JsonHelper.ModelToJson(data);
            }

            return result;
        }

        /// <summary>
        /// 模糊查询门店调拨-发货地
        /// </summary>        
        [ApiAttr("business.weixin.setdpt.vague.item.get", "模糊查询发货地信息")]
        public CloudDataEntity GetSetDptVague()
        {
            // Lookup of shipping depots with two paths, chosen by the custom_filter request value.
            CloudDataEntity result = new CloudDataEntity();

            var search = self.Get("search").Value;
            var datetime = self.Get("datetime").Value;

            using (DbBase db = self.GetDbBase())
            {
                // Params.UserId is set to the user's employeid before any DA call that receives
                // self.Params.
                self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                DAOrder dal = new DAOrder();
                DbObject data = new DbObject();

                string _custom_filter = self.Get("custom_filter").Value;
                // A blank custom_filter is parsed as "{}", so the order-distribution path is taken
                // only when type_name is present and matches exactly.
                DbObject _obj = JsonHelper.JsonToDbObject(!string.IsNullOrWhiteSpace(_custom_filter) ? _custom_filter : "{}");
                if (_obj.GetString("type_name") == "客户订单配货选店")
                {
                    // On this path a depot id is required and P1001323 is read to decide the
                    // d_type filter below.
                    string _depot_id = self.Depot_Id;
                    self.CheckStringParams("店铺编号", _depot_id, true, 301);
                    Boolean _byallcustomer = base.SystemParams.GetBoolean("P1001323");

                    System.Text.StringBuilder sql = new System.Text.StringBuilder();
                    // The temp table collects active depots other than the current one whose
                    // paramjson has P1250 set to 'true'; a missing P1250 counts as 'false'. The
                    // result is the current depot plus those depots, each with show_name built as
                    // code + '、' + name. The leading IF drops a leftover temp table of the same
                    // name first.
                    sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_route_depot') <> 0 DROP TABLE #temp_route_depot
SELECT a.id AS depot_id,a.d_type,a.depotid
INTO #temp_route_depot
FROM dbo.b_depot AS a
WHERE a.states = 1
AND a.id != @depot_id
AND ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name = 'P1250'), 'false') = 'true'

SELECT CAST(a.id AS VARCHAR(50)) AS id,a.depotid as code,a.s_name AS name,a.depotid+'、'+a.s_name AS show_name
FROM b_depot AS a
WHERE 1 = 1 AND a.id = @depot_id
UNION ALL
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.depotid as code,a.s_name AS name,a.depotid+'、'+a.s_name AS show_name 
FROM b_depot AS a
INNER JOIN #temp_route_depot AS b ON a.id = b.depot_id
WHERE 1 = 1");

                    // The filter's id is the order id and is required (error code 301).
                    string _oamoverid3 = _obj.GetString("id");
                    self.CheckStringParams("单据编号", _oamoverid3, true, 301);
                    Boolean _isDirectDeliver = false;
                    // The order counts as direct delivery when it is linked through cz_id to a
                    // u_indent row.
                    if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_indent AS b ON a.id = b.cz_id
WHERE a.id = @id", new { id = _oamoverid3 }))
                    {
                        _isDirectDeliver = true;
                    }
                    // A link from u_moveplan through cz_id also sets the flag; either link alone
                    // is enough.
                    if (db.ExistsSql(@"SELECT TOP 1 1
FROM dbo.u_order AS a
INNER JOIN dbo.u_moveplan AS b ON a.id = b.cz_id
WHERE a.id = @id", new { id = _oamoverid3 }))
                    {
                        _isDirectDeliver = true;
                    }

                    // This clause follows the second SELECT's WHERE 1 = 1 and references the temp
                    // table. It narrows only the routed depots to d_type 0 or 1, and only when
                    // P1001323 is true and the order is not direct delivery. The current depot's
                    // row is never filtered by it.
                    if (_byallcustomer && !_isDirectDeliver)
                    {
                        sql.AppendLine("AND b.d_type IN (0, 1)");
                    }

                    sql.AppendLine("ORDER BY a.depotid");

                    // Only the first path's rows and datetime go into data here; result.Data is
                    // set after the branch for both paths.
                    data.Add("Data", JsonHelper.ModelToJson(db.Query(sql.ToString(), new { depot_id = _depot_id, search = search })));
                    data.Add("datetime", datetime);
                }
                else
                {
                    // On the other path the same byallcustomer and P1022024 rule decides _byall,
                    // which is passed to the DA query.
                    Boolean _byall = true;
                    Boolean _istrader = self.SystemParams.GetBoolean("P1022024");
                    string _userid = self.UserInfo.GetString("id");
                    DbObject _bemploye = db.QueryItem(@"SELECT ISNULL(a.byallcustomer, 0) AS byallcustomer FROM dbo.b_employe AS a WHERE a.id = @id;", new { id = _userid });
                    if (_bemploye.GetInt32("byallcustomer") == 1 && !_istrader)
                    {
                        _byall = false;
                    }
                    data.Add("Data", JsonHelper.ModelToJson(dal.GetSetDptVague(db, search, base.self.Params, _byall)));
                    data.Add("datetime", datetime);
                }
                result.Data = JsonHelper.ModelToJson(data);
            }

            return result;
        }

        /// <summary>
        /// 模糊查询门店调拨-收货地
        /// </summary>        
        [ApiAttr("business.weixin.getdpt.vague.item.get", "模糊查询收货地信息")]
        public CloudDataEntity GetGetDptVague()
        {
            // Lookup of receiving depots; it uses the same _byall rule and the same employeid
            // switch as the shipping lookup's second path.
            CloudDataEntity result = new CloudDataEntity();

            var search = self.Get("search").Value;
            var datetime = self.Get("datetime").Value;

            using (DbBase db = self.GetDbBase())
            {
                // As in the shipping lookup, the parameters passed to the DA carry the employeid
                // as UserId.
                self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                Boolean _byall = true;
                Boolean _istrader = self.SystemParams.GetBoolean("P1022024");
                string _userid = self.UserInfo.GetString("id");
                DbObject _bemploye = db.QueryItem(@"SELECT ISNULL(a.byallcustomer, 0) AS byallcustomer FROM dbo.b_employe AS a WHERE a.id = @id;", new { id = _userid });
                // _byall is false only when byallcustomer is 1 and P1022024 is false.
                if (_bemploye.GetInt32("byallcustomer") == 1 && !_istrader)
                {
                    _byall = false;
                }
                DAOrder dal = new DAOrder();
                DbObject data = new DbObject();
                // GetGetDptVague receives the search text, self.Params with the employeid set
                // above, and _byall.
                data.Add("Data", JsonHelper.ModelToJson(dal.GetGetDptVague(db, search, base.self.Params, _byall)));
                data.Add("datetime", datetime);
                result.Data = JsonHelper.ModelToJson(data);
            }

            return result;
        }

        /// <summary>
        /// 模糊查询仓店信息（包括仓库、门店）
        /// </summary>        
        [ApiAttr("business.weixin.dpt.vague.item.get", "模糊查询仓店信息")]
        public CloudDataEntity GetDptVague()
        {
            // Lookup of depots and warehouses together, built the same way as the receiving-depot
            // lookup.
            CloudDataEntity result = new CloudDataEntity();

            var search = self.Get("search").Value;
            var datetime = self.Get("datetime").Value;

            using (DbBase db = self.GetDbBase())
            {
                // UserId is switched to the employeid before the parameters are handed to the
                // query.
                self.Params.UserId = self.Params.UserInfo.GetString("employeid");
                Boolean _byall = true;
                Boolean _istrader = self.SystemParams.GetBoolean("P1022024");
                string _userid = self.UserInfo.GetString("id");
                DbObject _bemploye = db.QueryItem(@"SELECT ISNULL(a.byallcustomer, 0) AS byallcustomer FROM dbo.b_employe AS a WHERE a.id = @id;", new { id = _userid });
                if (_bemploye.GetInt32("byallcustomer") == 1 && !_istrader)
                {
                    _byall = false;
                }
                DAOrder dal = new DAOrder();
                DbObject data = new DbObject();
                // The result has the same shape as the other lookups: the JSON rows under "Data"
                // and "datetime" echoed unchanged.
                data.Add("Data", JsonHelper.ModelToJson(dal.GetDptVague(db, search, base.self.Params, _byall)));
                data.Add("datetime", datetime);
                result.Data = JsonHelper.ModelToJson(data);
            }

            return result;
        }
    }
}

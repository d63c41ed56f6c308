/*
 * Copies a stored order into a new retail bill, together with its lines, payments, staff rows,
 * promotions, tickets and voucher uses, then refreshes the bill's totals, runs confirmation checks
 * and writes a sell log entry. Both conversion methods follow the same sequence. They read the
 * order header, build and insert the retail header, and derive style rows and line rows from the
 * order lines. They then copy each child set under the new header id, adjust points, rewrite the
 * header summary, check and log. OrderToRetail gives the bill and every copied row a newly
 * generated id. OrderToRetailPC reuses the order's ids for the header and most child rows,
 * creating new ids only for line rows, and also handles partial-return points and borrow records.
 * JFHandle passes a bill id straight to BLVipAccountDomain.RetailSure.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;
using Cloud.Public.DataAccess;
using BRARINO.Order.DataAccess;
using Cloud.Public.DataAccess.system;
using System.Data;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.ALiYun.Entity;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// Holds no fields, so each call works only from its arguments and from what it reads through
    /// db.
    /// </summary>
    public class PublicOrderToRetail:BaseBusiness
    {
        /// <summary>
        /// 转换为零售单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public CloudDataEntity OrderToRetail(DbBase db, string id, CloudParamEntity p) {
            //格式化表单
            CloudDataEntity returnData = new CloudDataEntity();
            // Most reads and inserts below go through daOrder. daSystemFormBill is used only once,
            // to issue the bill code stored in formData.
            DAOrder daOrder = new DAOrder();
            DASystemFormBill daSystemFormBill = new DASystemFormBill();

            // This one id is used three ways: as the retail header id, as the key passed to GetID
            // when the bill code is issued, and as the argument to addRetaildjSkfs near the end.
            // Child rows point back to the header through formData.id, which holds this same
            // value.
            string retailDjSkfsId = self.NewId;
            //查询单据信息
            DbObject orderObj = daOrder.GetOrder(db, id);
            // d_type decides both the stored type and the selltype text. An order with d_type 9
            // keeps 9 with the literal 预售收银, and 2 keeps 2 with 积分换购. Any other value, such as 5,
            // is stored as 0 and the order's own selltype is copied.
            int dType =0;
            string sellType = "";
            if (orderObj.GetInt32("d_type") == 9)
            {
                dType = 9;
                sellType = "预售收银";
            }
            else if (orderObj.GetInt32("d_type") == 2)
            {
                dType = 2;
                sellType = "积分换购";
            }
            else {
                dType  = 0;
                sellType = orderObj.GetString("selltype");
            }

            // The creation stamp joins today's date from self.GetDate with the time of day at
            // which the order was set. An order set at 14:30:05 on an earlier day is stamped with
            // today's date and 14:30:05. ToShortDateString and ToLongTimeString both format by the
            // current culture, so the layout of this text follows it.
            string systemDateTime = Convert.ToDateTime(self.GetDate).ToShortDateString().ToString();
            string orderDateTime = Convert.ToDateTime(orderObj.GetDateTime("set_date")).ToLongTimeString().ToString(); 
            string fullDateTime = systemDateTime + " " + orderDateTime;

            // A non-blank comment passed in through p overrides the order's comment. Null, empty
            // or whitespace-only input falls back to the stored one.
            string comment = p.Get("comment").Value;
            if (string.IsNullOrWhiteSpace(comment)) {
                comment = orderObj.GetString("comment");
            }
            // Header values are mostly copied straight from the order row. states, sure and
            // reprint are fixed at 0, cr_name and user_id come from p, and retail_date and cr_date
            // both take fullDateTime. Later steps reuse formData's id, code, depot_id, vipuser_id
            // and set_date, so it stays in use until the method returns.
            var formData = new
            {
                id = retailDjSkfsId,
                states = 0,
                cz_id = orderObj.GetString("cz_id"),
                order_id = id,
                code = daSystemFormBill.GetID(db, EnumFormType.Retail, p.UserId, retailDjSkfsId),
                bill = orderObj.GetValue("bill"),
                selltype = sellType,
                d_type = dType,
                depot_id = orderObj.GetString("depot_id"),
                vipuser_id = orderObj.GetString("vipuser_id"),
                viptype_id = orderObj.GetValue("viptype_id"),
                set_date = orderObj.GetDateTime("set_date"),
                znums = orderObj.GetValue("znums"),
                spsums = orderObj.GetValue("spsums"),
                xpsums = orderObj.GetValue("xpsums"),
                jcsums = orderObj.GetValue("jcsums"),
                jpsums = orderObj.GetValue("jpsums"),
                ssums = orderObj.GetValue("ssums"),
                cxsums = orderObj.GetValue("cxsums"),
                xjprice = orderObj.GetValue("xjprice"),
                zlsums = orderObj.GetValue("zlsums"),
                xssums = orderObj.GetValue("xssums"),
                zt_sums = orderObj.GetDecimal("zt_sums"),
                fcalcsums = orderObj.GetValue("fcalcsums"),
                yhsums = orderObj.GetValue("yhsums"),
                vip_balance = orderObj.GetValue("vip_balance"),
                vip_waysums = orderObj.GetValue("vip_waysums"),
                retail_date = fullDateTime,
                retail_class = orderObj.GetValue("retail_class"),
                retail_weather = orderObj.GetValue("retail_weather"),
                retail_temperature = orderObj.GetValue("retail_temperature"),
                retail_receipt = orderObj.GetValue("retail_receipt"),
                retail_card = orderObj.GetValue("retail_card"),
                comment = comment,
                sure = 0,
                reprint = 0,
                cr_date = fullDateTime,
                cr_name = p.UserName,
                user_id = p.UserId,
                dk_use = orderObj.GetBoolean("dk_use"),
                dk_centum = orderObj.GetDecimal("dk_centum"),
                use_balance = orderObj.GetValue("use_balance"),
                use_waysums = orderObj.GetValue("use_waysums"),
                use_centum = orderObj.GetValue("use_centum"),
                scyh_sums = orderObj.GetValue("scyh_sums"),
                nocentum = orderObj.GetValue("nocentum"),
                by_novip_birthdis = orderObj.GetValue("by_novip_birthdis"),
                vip_dis_type = orderObj.GetValue("vip_dis_type"),
                single_id = orderObj.GetValue("single_id"),
                single_code = orderObj.GetValue("single_code"),
                by_emp_set = orderObj.GetValue("by_emp_set"),
                vip_emp_id = orderObj.GetValue("vip_emp_id"),
                mallcard_id = orderObj.GetValue("mallcard_id"),
                by_out_balance = orderObj.GetValue("by_out_balance"),
                fcalc_discount = orderObj.GetValue("fcalc_discount")
            };
            // The header goes in before any child row, and every child written below carries
            // formData.id in its code column.
            daOrder.add(db, formData);
            // The order lines are read once here and enumerated twice below, each time under the
            // same styleid sort: once to build the style rows and once inside the Zip that builds
            // the line rows.
            var orderSubData = daOrder.GetOrderSub(db, id);

            // Each order line becomes one style row with a new id. The list is materialised with
            // ToList so these ids stay fixed; the sub rows below store them in style_code, and
            // the same ids are then inserted as style rows.
            var orderStyleData = orderSubData.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
            {
                id = self.NewId,
                states=t1.GetInt32("states"),
                boxid = t1.GetValue("boxid"),
                style_id = t1.GetString("style_id"),
                code = formData.id,
                nums = t1.GetInt32("nums"),
                j_cost = t1.GetValue("j_cost"),
                j_price = t1.GetValue("j_price"),
                x_price = t1.GetValue("x_price"),
                s_price = t1.GetValue("s_price"),
                discount = t1.GetValue("discount"),
                fcalc_discount = t1.GetValue("fcalc_discount"),
                comment = t1.GetValue("comment")
            }).ToList();

            // Pairs each style row with the order line it was made from (both in styleid order),
            // so each order line gives one retail sub row.
            var retailSubData = orderStyleData.Zip(orderSubData.OrderBy(t1 => t1.GetString("styleid")), (t1, t2) => new
                            {
                               id= self.NewId,
                               states=t1.states,
                               code = formData.id,
                               style_code = t1.id,
                               clothing_id = t2.GetValue("clothing_id"),
                               nums = t2.GetInt32("nums"),
                               j_cost = t2.GetDecimal("j_cost"),
                               j_price = t2.GetDecimal("j_price"),
                               x_price = t2.GetDecimal("x_price"),
                               discount = t2.GetDecimal("discount"),
                               fcalc_discount = t2.GetDecimal("fcalc_discount"),
                               s_price = t2.GetDecimal("s_price"),
                               fcalcprice = t2.GetDecimal("fcalcprice"),
                               fssums = t2.GetDecimal("fssums"),
                               fcalcsums = t2.GetDecimal("fcalcsums"),
                               back = t2.GetValue("back"),
                               vipcentum = t2.GetValue("vipcentum"),
                               vipdiscount = t2.GetValue("vipdiscount"),
                               vip_base_discount = t2.GetValue("vip_base_discount"),
                               vips_price = t2.GetValue("vips_price"),
                               cr_name = t2.GetValue("cr_name"),
                               cr_date = t2.GetValue("cr_date"),
                               comment = t2.GetValue("comment"),
                               emp_id = t2.GetValue("emp_id"),
                               t_dis = t2.GetValue("t_dis"),
                               t_price = t2.GetDecimal("t_dis") * t2.GetDecimal("fcalcprice"),
                               t_sums = t2.GetDecimal("t_dis") * t2.GetDecimal("fcalcprice") * t2.GetInt32("nums"),
                               sc_discount = t2.GetValue("sc_discount"),
                               sc_price = t2.GetValue("sc_price"),
                               sc_sums = t2.GetValue("sc_sums"),
                               cx_discount = t2.GetValue("cx_discount"),
                               cx_price = t2.GetValue("cx_price"),
                               cx_sums = t2.GetValue("cx_sums"),
                               acc_price = t2.GetValue("acc_price"),
                               acc_sums = t2.GetValue("acc_sums"),
                               by_novip_birthdis = t2.GetValue("by_novip_birthdis"),
                               by_stock_out = t2.GetValue("by_stock_out")
                            });
            // Walking retailSubData is what runs the Zip projection, so each line row's id from
            // self.NewId is created during this loop. The sequence is not materialised and is
            // enumerated only here. Zip pairs by position and stops at the shorter input. Both
            // inputs come from the same orderSubData under the same stable OrderBy, so equal keys
            // keep their source order and each order line yields one row.
            foreach (var item in retailSubData)
            {
                // Each row is copied field by field into a new object for the insert. t_price is
                // t_dis times fcalcprice, and t_sums also multiplies by nums. With t_dis 0.8,
                // fcalcprice 150 and nums 2, t_price is 120 and t_sums is 240.
                daOrder.AddRetailSub(db, new {
                    id = item.id,
                    code = item.code,
                    states=item.states,
                    style_code = item.style_code,
                    clothing_id = item.clothing_id,
                    nums = item.nums,
                    j_cost = item.j_cost,
                    j_price = item.j_price,
                    x_price = item.x_price,
                    discount = item.discount,
                    fcalc_discount = item.fcalc_discount,
                    s_price = item.s_price,
                    fcalcprice = item.fcalcprice,
                    fssums = item.fssums,
                    fcalcsums = item.fcalcsums,
                    back = item.back,
                    vipcentum = item.vipcentum,
                    vips_price = item.vips_price,
                    vipdiscount = item.vipdiscount,
                    vip_base_discount = item.vip_base_discount,
                    cr_date = item.cr_date,
                    cr_name = item.cr_name,
                    comment = item.comment,
                    emp_id = item.emp_id,
                    t_dis = item.t_dis,
                    t_price = item.t_price,
                    t_sums = item.t_sums,
                    sc_discount = item.sc_discount,
                    sc_price = item.sc_price,
                    sc_sums = item.sc_sums,
                    cx_discount = item.cx_discount,
                    cx_price = item.cx_price,
                    cx_sums = item.cx_sums,
                    acc_price = item.acc_price,
                    acc_sums = item.acc_sums,
                    by_novip_birthdis = item.by_novip_birthdis,
                    by_stock_out = item.by_stock_out
                });
            }

            // j numbers the style rows from 1 in the styleid order already held by orderStyleData.
            int j = 1;
            foreach (var item in orderStyleData)
            {
                // single_code is L followed by j padded with zeros to five digits, so 1 gives
                // L00001 and 42 gives L00042. PadLeft never trims, so a count of 100000 would give
                // L100000. The ids inserted here are the same ones the line rows already carry in
                // style_code.
                daOrder.AddRetailStyle(db, new
                {
                    id = item.id,
                    states=item.states,
                    single_code = "L"+j.ToString().PadLeft(5, '0'),
                    style_id=item.style_id,
                    code=item.code,
                    nums=item.nums,
                    j_cost=item.j_cost,
                    j_price=item.j_price,
                    x_price=item.x_price,
                    s_price=item.s_price,
                    discount=item.discount,
                    comment=item.comment
                });
                // Incremented after each insert, so the codes run without gaps in list order.
                j++;
            }

            //支付方式
            var skfsData = daOrder.GetRetailSkfs(db, id);
            // Each payment row from the order is copied with a fresh id under the new bill.
            // cr_name and cr_date are set from p.UserName and self.GetDate rather than taken from
            // the source row.
            foreach (DbObject item in skfsData)
            {
                var skfs = new
                {
                    id = self.NewId,
                    code = formData.id,
                    skfs_id = item.GetValue("skfs_id"),
                    sums = item.GetValue("sums"),
                    bycard = item.GetValue("bycard"),
                    card_sums = item.GetValue("card_sums"),
                    comment = item.GetValue("comment"),
                    cr_name = p.UserName,
                    cr_date = self.GetDate,
                    byfcalc = item.GetValue("byfcalc"),
                    byfacc = item.GetValue("byfacc"),
                    cz_id = item.GetValue("cz_id")
                };
                daOrder.AddRetailSkfs(db, skfs);
            }
            DbArray retailEmpArr = daOrder.GetRetailEmp(db, id);
            // Staff rows are copied the same way: emp_id, sums and comment are kept, and the
            // creator fields are restamped.
            foreach (DbObject item in retailEmpArr)
            {
                var retailEmp = new
                {
                    id = self.NewId,
                    code = formData.id,
                    emp_id = item.GetValue("emp_id"),
                    sums = item.GetValue("sums"),
                    comment = item.GetValue("comment"),
                    cr_name = p.UserName,
                    cr_date = self.GetDate
                };
                daOrder.AddRetailEmp(db, retailEmp);
            }
            //促销
            DbArray proArr = daOrder.GetRetailPromote(db, id);

            // Promotion header rows are copied one for one under the new bill id. Only the id is
            // regenerated; every other value, including selltype and m_sums, comes from the source
            // row.
            foreach (DbObject item in proArr)
            {
                var pro = new
                {
                    id = self.NewId,
                    code = formData.id,
                    salespro_id = item.GetValue("salespro_id"),
                    salesact_id = item.GetValue("salesact_id"),
                    cxsums = item.GetValue("cxsums"),
                    givenums = item.GetValue("givenums"),
                    ticket_id = item.GetValue("ticket_id"),
                    centum = item.GetValue("centum"),
                    balance = item.GetValue("balance"),
                    selltype=item.GetValue("selltype"),
                    m_sums=item.GetValue("m_sums")
                };
                daOrder.AddRetailPromote(db, pro);
            }

            DbArray proArrSub = daOrder.GetRetailPromoteSub(db, id);
            // Promotion line rows keep salesact_id, clothing_id and boxid, so each copy still
            // names the promotion activity and item it came from.
            foreach (DbObject item in proArrSub)
            {
                var proSub = new
                {
                    id = self.NewId,
                    code = formData.id,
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
                daOrder.AddRetailPromoteSub(db, proSub);
            }

            DbArray proArrPro = daOrder.GetRetailPromotePro(db, id);
            decimal sc_scale = 0 ;
            // Per-promotion totals are copied as they are, including each source row's own
            // sc_scale.
            foreach (DbObject item in proArrPro)
            {
                var proPro = new
                {
                    id = self.NewId,
                    code = formData.id,
                    salespro_id = item.GetValue("salespro_id"),
                    znums = item.GetValue("znums"),
                    spsums = item.GetValue("spsums"),
                    cxsums = item.GetValue("cxsums"),
                    yhsums = item.GetValue("yhsums"),
                    sc_scale = item.GetValue("sc_scale"),
                    pricetype = item.GetValue("pricetype")
                };
                daOrder.AddRetailPromotePro(db, proPro);
            }


            //增加卡券使用信息
            DbArray tikArr = daOrder.getOrderTicket(db, id);
            // DSTicket is created only when the order has at least one ticket row, so an order
            // without tickets never builds one.
            DSTicket dsticket;
            if (tikArr.Count > 0)
            {
                dsticket = new DSTicket(p);
                // For each ticket the usage row is inserted first. SureRetail is then called with
                // the ticket id, the new bill id, depot, member and set_date, so the ticket is
                // processed against the retail bill rather than the order.
                foreach (DbObject item in tikArr)
                {
                    daOrder.addRetailTick(db, new {
                        id = self.NewId,
                        code = formData.id,
                        ticket_id = item.GetString("ticket_id"),
                        ticket_value = item.GetValue("ticket_value"),
                        cr_date = self.GetDate,
                        cr_name = p.UserName
                    });
                    dsticket.SureRetail(db, item.GetString("ticket_id"), formData.id, formData.depot_id, formData.vipuser_id, formData.set_date);
                }

            }
            //票据抵用
            DbArray ticketArr = daOrder.getOrderDjUse(db, id);
            // Each voucher use is recorded against the new bill. The matching u_retaildjsub rows
            // are then stamped with this bill's code and the order's set_date. The update only
            // touches sub rows of that dj_id whose order_id equals this order's id, so rows tied
            // to other orders keep their values.
            if (ticketArr.Count > 0) { 
                foreach(DbObject item in ticketArr){
                    // This row goes straight to u_retaildjuse through db.Insert rather than
                    // through daOrder. Its cr_date is DateTime.Now on the running machine, unlike
                    // the self.GetDate stamps on the other child rows.
                    db.Insert("u_retaildjuse", new
                    {
                        id=self.NewId,
                        code=formData.id,
                        dj_id=item.GetString("dj_id"),
                        use_sums=item.GetDecimal("use_sums"),
                        cr_name=p.UserName,
                        cr_date=System.DateTime.Now
                    });
                    //票据抵用 状态增加，避免重复使用
                    db.Execute(@"update a 
    set a.bill_code = @retailcode,
        a.bill_date = @retail_date
    from u_retaildjsub a,u_retaildj b
    where a.code = b.id and b.id = @dj_id
        and a.order_id = @id;", new { retailcode = formData.code, dj_id = item.GetString("dj_id"), id = id ,retail_date=orderObj.GetDateTime("set_date")});
                }
            }

            DSVipUser ds;
            // SetCentum_Dk is called only when dk_use is true and dk_centum is non-zero. The
            // amount is negated first, so a dk_centum of 50 is passed as -50, along with the bill
            // id and bill code.
            if(orderObj.GetBoolean("dk_use")&&orderObj.GetDecimal("dk_centum")!=0)
            {
                ds = new DSVipUser(p);
                ds.SetCentum_Dk(db, formData.vipuser_id,-1*orderObj.GetDecimal("dk_centum"),"积分抵扣","积分抵扣",formData.id,formData.code);
            }

            // Receives the id generated at the start, which is also the retail header id.
            daOrder.addRetaildjSkfs(db, retailDjSkfsId);

            //Summany
            var summany = daOrder.GetRetailSummany(db, formData.id);
            // Only znums, spsums, jcsums, xpsums, jpsums and zt_sums are taken from the summary.
            // GetRetailSummany is keyed by formData.id and is called only after every line, style
            // and child row has been written.
            var sum_formData = new
            {
                znums = summany.GetValue("znums"),
                spsums = summany.GetValue("spsums"),
                jcsums = summany.GetValue("jcsums"),
                xpsums = summany.GetValue("xpsums"),
                jpsums = summany.GetValue("jpsums"),
                zt_sums = summany.GetValue("zt_sums"),
                sc_scale = sc_scale
            };
            // Writes these totals onto the header identified by formData.id. This is the last
            // write to the bill before the checks.
            daOrder.UpdateSummany(db, sum_formData, formData.id);

            DateTime DateTime = orderObj.GetDateTime("set_date");

            // The caller receives the new bill id in Data, its bill code in MessageInfo and the
            // order's set_date in Value. Value is formatted by DateTime.ToString in the current
            // culture.
            returnData.Data = formData.id;
            returnData.MessageInfo = formData.code;
            returnData.Value = DateTime.ToString();

            // ChkSureRetail runs twice on the finished bill, first with EnumFormSureType.Business
            // and then with Goods. Both calls come after all rows and the summary have been
            // written.
            BLFormSureDomain bl = new BLFormSureDomain(p, db);
            bl.ChkSureRetail(EnumFormSureType.Business, formData.id, formData.set_date, "");
            bl.ChkSureRetail(EnumFormSureType.Goods, formData.id, formData.set_date, "");

            //添加交易流水
            LogHelper2.Add(p.UserName, p.MenuId, EnumLogType2.Sell, formData.id, formData.code, formData.set_date, JsonHelper.ModelToJson(formData), "");

            // The sell log entry written just above stores the whole formData as JSON, so every
            // header field, including the issued bill code, is kept with the bill id.
            return returnData;
        }

        /// <summary>
        /// 转换为零售单 2017-12-22 收银系统 新增 小票重印
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public CloudDataEntity OrderToRetailPC(DbBase db, string id, CloudParamEntity p)
        {
            //格式化表单
            CloudDataEntity returnData = new CloudDataEntity();
            // This variant does its reads and inserts through DAOrderPC. Some method names differ
            // from DAOrder's, such as AddRetail for the header and GetOrderTicket for tickets.
            DAOrderPC daOrder = new DAOrderPC();
            DASystemFormBill daSystemFormBill = new DASystemFormBill();

            //查询单据信息
            DbObject orderObj = daOrder.GetOrder(db, id);
            // Only d_type 2 is special here: it keeps 2 and the literal 积分换购. Every other value,
            // including 9, is stored as 0, and the order's own selltype is copied.
            int dType = 0;
            string sellType = "";
            if (orderObj.GetInt32("d_type") == 2)
            {
                dType = 2;
                sellType = "积分换购";
            }
            else
            {
                dType = 0;
                sellType = orderObj.GetString("selltype");
            }

            // cr_date is built as in OrderToRetail, from today's date plus the order's time of
            // day. retail_date below takes self.GetDate directly instead of this string.
            string systemDateTime = Convert.ToDateTime(self.GetDate).ToShortDateString().ToString();
            string orderDateTime = Convert.ToDateTime(orderObj.GetDateTime("set_date")).ToLongTimeString().ToString();
            string fullDateTime = systemDateTime + " " + orderDateTime;

            string comment = p.Get("comment").Value;
            if (string.IsNullOrWhiteSpace(comment))
            {
                comment = orderObj.GetString("comment");
            }

            // The retail header reuses the id read from the order row instead of a new one. The
            // same value goes to GetID and later to AddRetaildjSkfs. The style, payment, staff,
            // promotion, ticket and voucher rows below likewise keep their source ids.
            string id_retail = orderObj.GetString("id");
            // Besides the fields OrderToRetail copies, this header also takes pay_hx_number and
            // pay_hx_sums from the order.
            var formData = new
            {
                id = id_retail,
                states = 0,
                cz_id = orderObj.GetString("cz_id"),
                order_id = id,
                code = daSystemFormBill.GetID(db, EnumFormType.Retail, p.UserId, id_retail),
                bill = orderObj.GetValue("bill"),
                selltype = sellType,
                d_type = dType,
                depot_id = orderObj.GetString("depot_id"),
                vipuser_id = orderObj.GetString("vipuser_id"),
                viptype_id = orderObj.GetValue("viptype_id"),
                set_date = orderObj.GetDateTime("set_date"),
                znums = orderObj.GetValue("znums"),
                spsums = orderObj.GetValue("spsums"),
                xpsums = orderObj.GetValue("xpsums"),
                jcsums = orderObj.GetValue("jcsums"),
                jpsums = orderObj.GetValue("jpsums"),
                ssums = orderObj.GetValue("ssums"),
                cxsums = orderObj.GetValue("cxsums"),
                xjprice = orderObj.GetValue("xjprice"),
                zlsums = orderObj.GetValue("zlsums"),
                xssums = orderObj.GetValue("xssums"),
                zt_sums = orderObj.GetDecimal("zt_sums"),
                fcalcsums = orderObj.GetValue("fcalcsums"),
                yhsums = orderObj.GetValue("yhsums"),
                vip_balance = orderObj.GetValue("vip_balance"),
                vip_waysums = orderObj.GetValue("vip_waysums"),
                retail_date = self.GetDate,
                retail_class = orderObj.GetValue("retail_class"),
                retail_weather = orderObj.GetValue("retail_weather"),
                retail_temperature = orderObj.GetValue("retail_temperature"),
                retail_receipt = orderObj.GetValue("retail_receipt"),
                retail_card = orderObj.GetValue("retail_card"),
                comment = comment,
                sure = 0,
                reprint = 0,
                cr_date = fullDateTime,
                cr_name = p.UserName,
                user_id = p.UserId,
                dk_use = orderObj.GetBoolean("dk_use"),
                dk_centum = orderObj.GetDecimal("dk_centum"),
                use_balance = orderObj.GetValue("use_balance"),
                use_waysums = orderObj.GetValue("use_waysums"),
                use_centum = orderObj.GetValue("use_centum"),
                scyh_sums = orderObj.GetValue("scyh_sums"),
                nocentum = orderObj.GetValue("nocentum"),
                by_novip_birthdis = orderObj.GetValue("by_novip_birthdis"),
                vip_dis_type = orderObj.GetValue("vip_dis_type"),
                single_id = orderObj.GetValue("single_id"),
                single_code = orderObj.GetValue("single_code"),
                by_emp_set = orderObj.GetValue("by_emp_set"),
                vip_emp_id = orderObj.GetValue("vip_emp_id"),
                mallcard_id = orderObj.GetValue("mallcard_id"),
                by_out_balance = orderObj.GetValue("by_out_balance"),
                fcalc_discount = orderObj.GetValue("fcalc_discount"),
                pay_hx_number = orderObj.GetValue("pay_hx_number"),
                pay_hx_sums = orderObj.GetValue("pay_hx_sums")
            };
            // The header is inserted first, and every child row below points to it through
            // formData.id.
            daOrder.AddRetail(db, formData);
            // Read once and enumerated twice under the same styleid sort, for the style rows and
            // for the Zip that builds the line rows.
            var orderSubData = daOrder.GetOrderSub(db, id);

            // Style rows keep the order lines' own ids, so style_code on the sub rows refers to
            // ids that already exist on the order.
            var orderStyleData = orderSubData.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
            {
                id = t1.GetString("id"),
                states = t1.GetInt32("states"),
                boxid = t1.GetValue("boxid"),
                style_id = t1.GetString("style_id"),
                code = formData.id,
                nums = t1.GetInt32("nums"),
                j_cost = t1.GetValue("j_cost"),
                j_price = t1.GetValue("j_price"),
                x_price = t1.GetValue("x_price"),
                s_price = t1.GetValue("s_price"),
                discount = t1.GetValue("discount"),
                fcalc_discount = t1.GetValue("fcalc_discount"),
                comment = t1.GetValue("comment")
            }).ToList();

            // Line rows are the only records here that get fresh ids, and their style_code holds
            // the order line id kept in orderStyleData. When t_use is true, the stored t_price and
            // t_sums are kept. Otherwise they are computed, so t_dis 0.9, fcalcprice 100 and nums
            // 3 give 90 and 270.
            var retailSubData = orderStyleData.Zip(orderSubData.OrderBy(t1 => t1.GetString("styleid")), (t1, t2) => new
                            {
                               id= self.NewId,
                               states=t1.states,
                               code = formData.id,
                               style_code = t1.id,
                               boxid = t2.GetValue("boxid"),
                               clothing_id = t2.GetValue("clothing_id"),
                               nums = t2.GetInt32("nums"),
                               j_cost = t2.GetDecimal("j_cost"),
                               j_price = t2.GetDecimal("j_price"),
                               x_price = t2.GetDecimal("x_price"),
                               discount = t2.GetDecimal("discount"),
                               fcalc_discount = t2.GetDecimal("fcalc_discount"),
                               s_price = t2.GetDecimal("s_price"),
                               fcalcprice = t2.GetDecimal("fcalcprice"),
                               fssums = t2.GetDecimal("fssums"),
                               fcalcsums = t2.GetDecimal("fcalcsums"),
                               back = t2.GetValue("back"),
                               vipcentum = t2.GetValue("vipcentum"),
                               vipdiscount = t2.GetValue("vipdiscount"),
                               vip_base_discount = t2.GetValue("vip_base_discount"),
                               vips_price = t2.GetValue("vips_price"),
                               cr_name = t2.GetValue("cr_name"),
                               cr_date = t2.GetValue("cr_date"),
                               comment = t2.GetValue("comment"),
                               emp_id = t2.GetValue("emp_id"),
                               t_use = t2.GetValue("t_use"),
                               t_dis = t2.GetValue("t_dis"),
                               t_price = t2.GetBoolean("t_use") ? t2.GetValue("t_price") : t2.GetDecimal("t_dis") * t2.GetDecimal("fcalcprice"),
                               t_sums = t2.GetBoolean("t_use") ? t2.GetValue("t_sums") : t2.GetDecimal("t_dis") * t2.GetDecimal("fcalcprice") * t2.GetInt32("nums"),
                               sc_discount = t2.GetValue("sc_discount"),
                               sc_price = t2.GetValue("sc_price"),
                               sc_sums = t2.GetValue("sc_sums"),
                               cx_discount = t2.GetValue("cx_discount"),
                               cx_price = t2.GetValue("cx_price"),
                               cx_sums = t2.GetValue("cx_sums"),
                               acc_price = t2.GetValue("acc_price"),
                               acc_sums = t2.GetValue("acc_sums"),
                               by_novip_birthdis = t2.GetValue("by_novip_birthdis"),
                               by_stock_out = t2.GetValue("by_stock_out"),
                               centum_yh = t2.GetValue("centum_yh"),
                               ticket_yh = t2.GetValue("ticket_yh"),
                               dk_centum = t2.GetValue("dk_centum"),
                               st_selltype = t2.GetValue("st_selltype"),
                               mallactmgr_id = t2.GetValue("mallactmgr_id"),
                               fac_dis = t2.GetValue("fac_dis"),
                               fac_price = t2.GetValue("fac_price"),
                               fac_spsums = t2.GetValue("fac_spsums"),
                               fac_calcsums = t2.GetValue("fac_calcsums"),
                               pay_hx_price = t2.GetValue("pay_hx_price")
                            });
            // Enumerating retailSubData here runs the projection, so each line row's NewId is
            // produced during this single pass.
            foreach (var item in retailSubData)
            {
                // Compared with OrderToRetail, the row also carries boxid, t_use, centum_yh,
                // ticket_yh, dk_centum, st_selltype, mallactmgr_id, the fac values and
                // pay_hx_price.
                daOrder.AddRetailSub(db, new {
                    id = item.id,
                    code = item.code,
                    states=item.states,
                    style_code = item.style_code,
                    boxid=item.boxid,
                    clothing_id = item.clothing_id,
                    nums = item.nums,
                    j_cost = item.j_cost,
                    j_price = item.j_price,
                    x_price = item.x_price,
                    discount = item.discount,
                    fcalc_discount = item.fcalc_discount,
                    s_price = item.s_price,
                    fcalcprice = item.fcalcprice,
                    fssums = item.fssums,
                    fcalcsums = item.fcalcsums,
                    back = item.back,
                    vipcentum = item.vipcentum,
                    vipdiscount = item.vipdiscount,
                    vip_base_discount = item.vip_base_discount,
                    vips_price=item.vips_price,
                    cr_date = item.cr_date,
                    cr_name = item.cr_name,
                    comment = item.comment,
                    emp_id = item.emp_id,
                    t_use=item.t_use,
                    t_dis = item.t_dis,
                    t_price = item.t_price,
                    t_sums = item.t_sums,
                    sc_discount = item.sc_discount,
                    sc_price = item.sc_price,
                    sc_sums = item.sc_sums,
                    cx_discount = item.cx_discount,
                    cx_price = item.cx_price,
                    cx_sums = item.cx_sums,
                    acc_price = item.acc_price,
                    acc_sums = item.acc_sums,
                    by_novip_birthdis = item.by_novip_birthdis,
                    by_stock_out = item.by_stock_out,
                    centum_yh = item.centum_yh,
                    ticket_yh = item.ticket_yh,
                    dk_centum = item.dk_centum,
                    st_selltype = item.st_selltype,
                    mallactmgr_id = item.mallactmgr_id,
                    fac_dis = item.fac_dis,
                    fac_price = item.fac_price,
                    fac_spsums = item.fac_spsums,
                    fac_calcsums = item.fac_calcsums,
                    pay_hx_price = item.pay_hx_price
                });
            }

            int j = 1;
            foreach (var item in orderStyleData)
            {
                // Same single_code scheme as above, L plus j padded to five digits in styleid
                // order. Here each style row keeps its order line id.
                daOrder.AddRetailStyle(db, new
                {
                    id = item.id,
                    states=item.states,
                    single_code = "L"+j.ToString().PadLeft(5, '0'),
                    style_id=item.style_id,
                    code=item.code,
                    nums=item.nums,
                    j_cost=item.j_cost,
                    j_price=item.j_price,
                    x_price=item.x_price,
                    s_price=item.s_price,
                    discount=item.discount,
                    comment=item.comment
                });
                j++;
            }

            //支付方式
            var skfsData = daOrder.GetRetailSkfs(db, id);

            // Payments keep their source ids and also copy by_mallsp, by_mallfc and by_mallss. The
            // creator fields are restamped from p and self.GetDate.
            foreach (DbObject item in skfsData)
            {
                var skfs = new
                {
                    id = item.GetString("id"),
                    code = formData.id,
                    skfs_id = item.GetValue("skfs_id"),
                    sums = item.GetValue("sums"),
                    bycard = item.GetValue("bycard"),
                    card_sums = item.GetValue("card_sums"),
                    comment = item.GetValue("comment"),
                    cr_name = p.UserName,
                    cr_date = self.GetDate,
                    byfcalc = item.GetValue("byfcalc"),
                    byfacc = item.GetValue("byfacc"),
                    cz_id = item.GetValue("cz_id"),
                    by_mallsp = item.GetValue("by_mallsp"),
                    by_mallfc = item.GetValue("by_mallfc"),
                    by_mallss = item.GetValue("by_mallss")
                };
                daOrder.AddRetailSkfs(db, skfs);
            }
            DbArray retailEmpArr = daOrder.GetRetailEmp(db, id);
            // Staff rows keep their source ids, and only the creator fields are restamped.
            foreach (DbObject item in retailEmpArr)
            {
                var retailEmp = new
                {
                    id = item.GetString("id"),
                    code = formData.id,
                    emp_id = item.GetValue("emp_id"),
                    sums = item.GetValue("sums"),
                    comment = item.GetValue("comment"),
                    cr_name = p.UserName,
                    cr_date = self.GetDate
                };
                daOrder.AddRetailEmp(db, retailEmp);
            }
            //促销
            DbArray proArr = daOrder.GetRetailPromote(db, id);

            // Promotion headers keep their source ids and, unlike in OrderToRetail, also copy
            // waysums.
            foreach (DbObject item in proArr)
            {
                var pro = new
                {
                    id = item.GetString("id"),
                    code = formData.id,
                    salespro_id = item.GetValue("salespro_id"),
                    salesact_id = item.GetValue("salesact_id"),
                    cxsums = item.GetValue("cxsums"),
                    givenums = item.GetValue("givenums"),
                    ticket_id = item.GetValue("ticket_id"),
                    centum = item.GetValue("centum"),
                    balance = item.GetValue("balance"),
                    waysums = item.GetValue("waysums"),
                    selltype=item.GetValue("selltype"),
                    m_sums=item.GetValue("m_sums")
                };
                daOrder.AddRetailPromote(db, pro);
            }

            DbArray proArrSub = daOrder.GetRetailPromoteSub(db, id);
            // Promotion lines keep their source ids, and every value is copied unchanged.
            foreach (DbObject item in proArrSub)
            {
                var proSub = new
                {
                    id = item.GetString("id"),
                    code = formData.id,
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
                daOrder.AddRetailPromoteSub(db, proSub);
            }

            DbArray proArrPro = daOrder.GetRetailPromotePro(db, id);
            decimal sc_scale = 0;
            // Per-promotion totals keep their source ids, with sc_scale taken from each source
            // row.
            foreach (DbObject item in proArrPro)
            {
                var proPro = new
                {
                    id = item.GetString("id"),
                    code = formData.id,
                    salespro_id = item.GetValue("salespro_id"),
                    znums = item.GetValue("znums"),
                    spsums = item.GetValue("spsums"),
                    cxsums = item.GetValue("cxsums"),
                    yhsums = item.GetValue("yhsums"),
                    sc_scale = item.GetValue("sc_scale"),
                    pricetype = item.GetValue("pricetype")
                };
                daOrder.AddRetailPromotePro(db, proPro);
            }


            //增加卡券使用信息
            DbArray tikArr = daOrder.GetOrderTicket(db, id);
            DSTicket dsticket;
            // As in OrderToRetail, DSTicket is created only when tickets exist, and each ticket
            // row is inserted before SureRetail is called for it. Here the ticket row keeps its
            // source id.
            if (tikArr.Count > 0)
            {
                dsticket = new DSTicket(p);
                foreach (DbObject item in tikArr)
                {
                    daOrder.AddRetailTick(db, new {
                        id = item.GetString("id"),
                        code = formData.id,
                        ticket_id = item.GetString("ticket_id"),
                        ticket_value = item.GetValue("ticket_value"),
                        cr_date = self.GetDate,
                        cr_name = p.UserName
                    });
                    dsticket.SureRetail(db, item.GetString("ticket_id"), formData.id, formData.depot_id, formData.vipuser_id, formData.set_date);
                }
            }


            //票据抵用
            DbArray ticketArr = daOrder.GetOrderDjUse(db, id);
            // Voucher uses keep their source ids and get the same u_retaildjsub stamping as in
            // OrderToRetail. cr_date is again DateTime.Now.
            if (ticketArr.Count > 0) { 
                foreach(DbObject item in ticketArr){
                    db.Insert("u_retaildjuse", new
                    {
                        id=item.GetString("id"),
                        code=formData.id,
                        dj_id=item.GetString("dj_id"),
                        use_sums=item.GetDecimal("use_sums"),
                        cr_name=p.UserName,
                        cr_date=System.DateTime.Now
                    });
                    //票据抵用 状态增加，避免重复使用
                    db.Execute(@"update a 
    set a.bill_code = @retailcode,
        a.bill_date = @retail_date
    from u_retaildjsub a,u_retaildj b
    where a.code = b.id and b.id = @dj_id
        and a.order_id = @id;", new { retailcode = formData.code, dj_id = item.GetString("dj_id"), id = id, retail_date = orderObj.GetDateTime("set_date") });
                }
            }

            DSVipUser ds;
            // Same header-level call as in OrderToRetail: dk_use must be true and dk_centum
            // non-zero, and the amount is negated, so 50 is passed as -50.
            if(orderObj.GetBoolean("dk_use")&&orderObj.GetDecimal("dk_centum")!=0)
            {
                ds = new DSVipUser(p);
                ds.SetCentum_Dk(db, formData.vipuser_id,-1*orderObj.GetDecimal("dk_centum"),"积分抵扣","积分抵扣",formData.id,formData.code);
            }

            // A second adjustment sums only the negative dk_centum values on this bill's line
            // rows, and ISNULL turns no matching rows into 0. With line values -20 and -10 the sum
            // is -30, and 30 is passed with the partial-return label. A sum of 0 skips the call.
            decimal sub_dk_centum = db.QueryItem("SELECT ISNULL(SUM(a.dk_centum), 0) AS dk_centum FROM dbo.u_retailsub AS a WHERE a.code = @id AND a.dk_centum < 0",new { id = formData.id }).GetDecimal("dk_centum");
            if (sub_dk_centum < 0) {
                ds = new DSVipUser(p);
                ds.SetCentum_Dk(db, formData.vipuser_id, -1 * sub_dk_centum, "（部分退）积分抵扣", "积分抵扣", formData.id, formData.code);
            }

            // Receives id_retail, the reused order id that is also this bill's header id.
            daOrder.AddRetaildjSkfs(db, id_retail);

            //Summany
            var summany = daOrder.GetRetailSummany(db, formData.id);
            // The header totals come from the summary read after every row has been written, as in
            // OrderToRetail.
            var sum_formData = new
            {
                znums = summany.GetValue("znums"),
                spsums = summany.GetValue("spsums"),
                jcsums = summany.GetValue("jcsums"),
                xpsums = summany.GetValue("xpsums"),
                jpsums = summany.GetValue("jpsums"),
                zt_sums = summany.GetValue("zt_sums"),
                sc_scale = sc_scale
            };
            daOrder.UpdateSummany(db, sum_formData, formData.id);

            DateTime DateTime = orderObj.GetDateTime("set_date");

            //修改借货状态以及回填单据号
            DbObject retailObj = db.QueryItem(@"SELECT a.code,selltype,a.comment AS borrow_code
FROM dbo.u_retail AS a
WHERE a.id = @id", new { id = formData.id });
            // selltype is read back from the u_retail row just inserted. For the literal 借货销售,
            // matching borrow sub rows get states 0 and this bill's code in order_code. The join
            // matches the borrow header id to the retail header comment and each borrow sub id to
            // a retail line comment. Both sides are compared as VARCHAR(500), so differing column
            // types still match. @id is bound to the id argument.
            if (retailObj.GetString("selltype") == "借货销售") {


                db.Execute(@"
UPDATE a SET a.states = 0,order_code = c.code
FROM u_borrowsub AS a
INNER JOIN u_borrow AS b ON a.code = b.id
INNER JOIN (
    SELECT a.code,a.comment AS borrow_code,b.comment AS borrow_sub_id
    FROM dbo.u_retail AS a 
    INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
    WHERE a.id = @id
) AS c ON b.code = c.borrow_code AND CONVERT(VARCHAR(500), a.id) = CONVERT(VARCHAR(500), c.borrow_sub_id)", new { id = id });
            
            }

            // The return values match OrderToRetail: bill id in Data, bill code in MessageInfo and
            // set_date as culture-formatted text in Value.
            returnData.Data = formData.id;
            returnData.MessageInfo = formData.code;
            returnData.Value = DateTime.ToString();

            // Business and then Goods checks run on the finished bill, after the summary and any
            // borrow update.
            BLFormSureDomain bl = new BLFormSureDomain(p, db);
            bl.ChkSureRetail(EnumFormSureType.Business, formData.id, formData.set_date, "");
            bl.ChkSureRetail(EnumFormSureType.Goods, formData.id, formData.set_date, "");
            //交易流水
            LogHelper2.Add(p.UserName, p.MenuId, EnumLogType2.Sell, formData.id, formData.code, formData.set_date, JsonHelper.ModelToJson(formData), "");
            // The sell log entry above stores formData as JSON, which here includes pay_hx_number
            // and pay_hx_sums.
            return returnData;
        }

        /// <summary>
        /// 体会积分处理-由于可能会出现积分抵扣，所以积分使用修改为服务端 2017-12-19
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="p"></param>
        public void JFHandle(DbBase db, string id, CloudParamEntity p) {
            // Builds BLVipAccountDomain from p and hands the bill id to RetailSure on the same db.
            // Nothing is returned, so the caller sees only that call's effects or its exceptions.
            BLVipAccountDomain bl = new BLVipAccountDomain(p);
            bl.RetailSure(db, id);
        }
    }
}

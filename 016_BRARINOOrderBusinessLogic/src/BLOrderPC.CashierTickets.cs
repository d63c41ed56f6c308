/*
 * Validates, attaches, removes and totals coupon tickets on a cashier order, and holds private
 * helpers for sending a sale SMS and for verifying an external ticket. GetTickInput runs a long
 * chain of checks for one ticket code against the order, its lines and the tickets already
 * attached. When every check passes, it marks the ticket in Redis under a key built from form_tag
 * and the ticket-sub id, then writes a usage row. DelTickInput deletes that row and rebuilds the
 * same key to remove it, so both methods must build the key the same way. CheckInputTicket totals
 * the attached tickets into a discount amount, CheckTicketPrice tests the combined minimum spend
 * of client-sent tickets, and GetTicket checks one ticket against the order's member.
 */
using Cloud.ALiYun.Entity;
using Cloud.ALiYun.Entity.ManDao;
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.Order.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BRARINO.Order.BusinessLogic
{
    /// <summary>
    /// 收银
    /// </summary>    
    public partial class BLOrderPC : BaseBusiness
    {
        #region >> 优惠券收银操作 <<

        /// <summary>
        ///   收银时添加券
        /// </summary>
        [ApiAttr(API = "business.order.ticket.input.get.pc", Title = "收银时添加券")]
        public CloudDataEntity GetTickInput()
        {
            CloudDataEntity v_resultentity = new CloudDataEntity();
            // Every input comes from self.Get. form_tag only scopes the Redis duplicate key below,
            // and form_dtype selects which discount-ticket rules apply.
            string _tick = self.Get("ticket_code").Value; //优惠券
            string _VipUserId = self.Get("vipuser_id").Value; //会员
            string _order_id = self.Get("order_id").Value; //订单编号
            string _form_tag = self.Get("form_tag").Value; //单据TAG
            int _formdtype = self.Get("form_dtype").AsInt32;
            // Both empty checks run before the database is opened, because ticket_code and
            // order_id are the keys of every later lookup.
            if (string.IsNullOrWhiteSpace(_tick))
            {
                self.ShowRaiseMessage("请输入优惠券！");
            }
            if (string.IsNullOrEmpty(_order_id))
            {
                self.ShowRaiseMessage("订单编号不能为空！");
            }
            using (DbBase v_db = self.GetDbBase())
            {
                DAOrderPC v_DAOrderPC = new DAOrderPC();
                // fcode is a system parameter passed with the code to the lookup. The returned row
                // carries both the ticket-sub id ("id") and the header ticket id ("ticket_id"),
                // and later queries use them for different tables.
                string fcode = self.SystemParams.GetString("P1009059");
                //查优惠券  直接在脚本banding这个sql的所有字段
                DbObject v_row = v_DAOrderPC.GetTickItem(v_db, _tick, fcode);
                if (v_row.IsEmpty())
                {
                    self.ShowRaiseMessage("优惠券不存在，请检查券号或系统券号！");
                }
                // Zero is refused too, since the test is <= 0. For discount tickets this value is
                // a rate, and it is also capped at 1 further down for the 超市销售 form type.
                if (v_row.GetDecimal("ticket_value") <= 0)
                {
                    self.ShowRaiseMessage("券面值或折扣不能小于零！");
                }
                if (v_row.GetInt32("states") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.FormState.VOID)
                {
                    self.ShowRaiseMessage("优惠券已停用，不允许此操作！");
                }
                // The key combines form tag and ticket-sub id, so one ticket can be entered once
                // per form while the key exists. The key is written only at the end, after all
                // checks pass.
                string v_rediskey = self.GetRedisKey("depot.input.ticket.list", _form_tag + "." + v_row.GetString("id"));
                using (RedisHelper v_cache = new RedisHelper())
                {
                    if (v_cache.ExistsKey(v_rediskey)) // 不用set merge是为了提高效率
                    {
                        self.ShowRaiseMessage("不可重复添加优惠券！");
                    }
                }
                // v_DbOrder supplies depot_id for the member home-store check and spsums/xpsums
                // for the whole-order minimum-spend check.
                DbObject v_DbOrder = v_DAOrderPC.GetOrder(v_db, _order_id);
                DbObject v_tickInfo = v_db.QueryItem("select * from vip_ticket where id = @id", new { id = v_row.GetString("ticket_id") });
                //指定店铺
                string r_vipTicketId = v_row.GetString("ticket_id");
                // Store scope from the ticket header: when by_depot is 一制定, the order's own depot
                // must appear in vip_ticket_depot for this ticket id.
                if (v_tickInfo.GetInt32("by_depot") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_by_depot.一制定)
                {
                    if (!v_db.ExistsSql(@"select top 1 1 from vip_ticket_depot a inner join u_orderpc b on a.depot_id=b.depot_id where b.id=@order_id and a.code=@ticket_id ", new { order_id = _order_id, ticket_id = v_row.GetString("ticket_id") }))
                    {
                        self.ShowRaiseMessage("优惠券 [" + v_row.GetString("ticket_box") + "] 已指定店铺,本店不能使用!");
                    }
                }
                //指定款式
                if (v_tickInfo.GetInt32("by_style") != (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_by_range_index.二全部)
                {
                    if (v_tickInfo.GetInt32("by_style") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_by_range_index.一指定)
                    {
                        if (!v_db.ExistsSql(@"select top 1 1  from vip_ticket_style a inner join u_orderpcsub b on a.style_id=b.style_id where b.code=@order_id and a.code=@ticket_id", new { order_id = _order_id, ticket_id = v_row.GetString("ticket_id") }))
                        {
                            self.ShowRaiseMessage("优惠券 [" + v_row.GetString("ticket_box") + "] 已指定款式，此订单未包含！");
                        }
                    }
                    if (v_tickInfo.GetInt32("by_style") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_by_range_index.排除)
                    {
                        if (v_db.ExistsSql(@"select top 1 1  from vip_ticket_style a inner join u_orderpcsub b on a.style_id=b.style_id where b.code=@order_id and a.code=@ticket_id ", new { order_id = _order_id, ticket_id = v_row.GetString("ticket_id") }))
                        {
                            self.ShowRaiseMessage("优惠券 [" + v_row.GetString("ticket_box") + "] 已排除指定款式，此订单包含排除款式！");
                        }
                    }
                    if (v_tickInfo.GetInt32("by_style") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_by_range_index.范围)
                    {
                        //match beg
                        System.Text.StringBuilder v_match_sql = new System.Text.StringBuilder();
                        // Each distinct look_code configured for the ticket becomes one filter.
                        // With none configured the ticket is refused, because the query below
                        // without filters would match any order line.
                        DbArray v_looksubtype = v_db.Query(@"SELECT a.look_code,b.name AS look_name,b.style_field_name
FROM dbo.vip_ticket_stylook a ,dbo.view_looksub_type b
WHERE a.look_code = b.look_code and a.code = @ticket_id
GROUP BY a.look_code,b.name,b.style_field_name", new { ticket_id = v_row.GetString("ticket_id") });
                        if (v_looksubtype.IsEmpty())
                        {
                            self.ShowRaiseMessage("优惠券 [" + v_row.GetString("ticket_box") + "] 未指定款式属性范围，不可使用！");
                        }

                        // The batch copies the ticket's look rows into temp table #stylook, then
                        // selects one order-line style. The filters appended below narrow that
                        // final select.
                        v_match_sql.AppendLine(
                                    @"
select * into #stylook from vip_ticket_stylook where code = @ticket_id;
select top 1 t1.id from b_style t1,u_orderpcsub t2 where t2.code = @order_id and t1.id = t2.style_id"
                                );
                        // Filters are joined with AND, so a style must pass every look type, while
                        // each IN list accepts any listed value of its type. Example: for codes A
                        // and B, a line passes only if its A-field is among A's names and its
                        // B-field is among B's names.
                        foreach (DbObject dr in v_looksubtype)
                        {
                            // Look code "1000" is matched by brand, turning the listed names into
                            // brand ids through view_brand. Any other code compares the b_style
                            // column named by style_field_name with the listed look_name values.
                            if (dr.GetString("look_code") == "1000")
                            {
                                v_match_sql.AppendLine(" and t1.brand_id in(select id from view_brand a,#stylook b where a.name = b.look_name and b.look_code = '1000')");
                            }
                            else
                            {
                                v_match_sql.AppendLine(" and t1." + dr.GetString("style_field_name") + " in (select look_name from #stylook p1 where p1.look_code = '" + dr.GetString("look_code") + "')");
                            }
                        }
                        // The check passes only when the batch returns a row, meaning some order
                        // line satisfies every filter.
                        if (!v_db.ExistsSql(v_match_sql.ToString(), new { ticket_id = r_vipTicketId, order_id = _order_id }))
                        {
                            self.ShowRaiseMessage("优惠券 [" + v_row.GetString("ticket_box") + "] 已指定款式属性范围，此订单未包含款式！");
                        }
                        //end
                    }
                }

                #region >> 销售批发分开  区分折扣券 <<            

                // 超市销售 accepts only 打折 tickets whose value is at most 1; the earlier check already
                // requires it to be above 0. 收银结算 refuses 打折 tickets and accepts the other kinds.
                if (_formdtype == (int)Cloud.DataService.BusinessLogic.SysEnumerate.FormType.超市销售)
                {
                    if (v_row.GetInt32("ticktype_val") != (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_ticket_val.打折)
                    {
                        self.ShowRaiseMessage("请添加折扣券！");
                    }
                    if (v_row.GetDecimal("ticket_value") > 1)
                    {
                        self.ShowRaiseMessage("折扣券值不允许大于1，折扣范围【0.01~1.00】！");
                    }
                }
                if (_formdtype == (int)Cloud.DataService.BusinessLogic.SysEnumerate.FormType.收银结算)
                {
                    if (v_row.GetInt32("ticktype_val") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_ticket_val.打折)
                    {
                        self.ShowRaiseMessage("收银结算不允许添加折扣券！");
                    }
                }

                #endregion

                // A ticket bound to a member can only be used with that same vipuser_id. Tickets
                // with no member skip this test.
                if (!string.IsNullOrWhiteSpace(v_row.GetString("vipuser_id")))
                {
                    if (v_row.GetString("vipuser_id") != _VipUserId)
                    {
                        self.ShowRaiseMessage("优惠券属于其他会员，不可以使用！");
                    }
                }
                if (v_row.GetInt32("usetype") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_ticket_usetype.仅限会员)
                {
                    if (string.IsNullOrWhiteSpace(_VipUserId))
                    {
                        self.ShowRaiseMessage("优惠券限会员使用，请录入会员！");
                    }
                }
                // A 拉新发放 ticket needs a member on the request, and the order's depot must equal
                // that member's depot_id in vip_user.
                if (v_row.GetInt32("usetype") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_ticket_usetype.拉新发放)
                {
                    if (string.IsNullOrWhiteSpace(_VipUserId))
                    {
                        self.ShowRaiseMessage("优惠券限会员使用，请录入会员！");
                    }
                    //根据会员到对应的店铺查优惠券
                    var sql = @"select depot_id from vip_user (nolock) where id = @vipuser_id;";
                    var _row = v_db.QueryItem(sql, new { vipuser_id = _VipUserId });
                    if (v_DbOrder.GetString("depot_id") != _row.GetString("depot_id"))
                    {
                        self.ShowRaiseMessage("优惠券仅限在会员归属店铺使用！");
                    }
                }
                // This second store check reads by_depot from the ticket row and looks the ticket
                // up against self.Depot_Id, not the order's depot_id used in the earlier check.
                if (v_row.GetInt32("by_depot") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_by_depot.一制定)
                {
                    DbObject r_depot = v_DAOrderPC.GetTickDepot(v_db, v_row.GetString("ticket_id"), self.Depot_Id);
                    if (r_depot.IsEmpty())
                    {
                        self.ShowRaiseMessage("优惠券不可以在当前店铺使用！");
                    }
                }

                #region >> 不同type不允许叠加使用 ，【禁用叠加使用】开启时不允许使用 <<

                // Each row is one ticket already attached to the order, paired by the left join on
                // @input_tick with the type of the ticket being added. The new ticket is not
                // inserted yet, so it is not among the rows. bynotuse takes the existing type's
                // flag, or the new type's flag when the existing one is 0 or null.
                DbArray rs_tick_type = v_db.Query(
    @"SELECT c.id AS ticktype_old,t2.id AS ticktype_new,
	CASE WHEN ISNULL(c.bynotuse,0) = 0 THEN ISNULL(t2.bynotuse,0) ELSE c.bynotuse END AS bynotuse,
	c.dtype AS tick_dtype
FROM dbo.u_orderpcticket a
inner JOIN dbo.vip_ticketsub b ON a.ticket_id = b.id
left JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
LEFT JOIN vip_ticketsub t1 ON t1.id = @input_tick
left JOIN dbo.vip_ticktype t2 ON t1.ticktype_id = t2.id
WHERE a.code = @order_id", new { input_tick = v_row.GetString("id"), order_id = _order_id });

                // Every attached ticket must share the new ticket's d_type. When bynotuse is on,
                // the type ids must also be identical: existing type X with new type Y is refused,
                // while two tickets of type X pass. With nothing attached, the loop does nothing.
                foreach (DbObject r_tickType in rs_tick_type)
                {
                    if (!(r_tickType.GetInt32("tick_dtype") == v_row.GetInt32("d_type")))
                    {
                        self.ShowRaiseMessage("不同类型的优惠券不允许同时使用！");
                    }
                    if (r_tickType.GetBoolean("bynotuse"))
                    {
                        if (r_tickType.GetString("ticktype_old") != r_tickType.GetString("ticktype_new"))
                        {
                            self.ShowRaiseMessage("当前券类型互斥，不允许叠加使用！");
                        }
                    }
                }
                #endregion

                // Minimum-spend checks run only when min_spsums is above 0. The whole order is
                // tested first, using spsums, or xpsums when min_spsums_type is 未称会员价格. Example:
                // min 100 against spsums 120 passes.
                if (v_row.GetDecimal("min_spsums") > 0)
                {
                    decimal _psums = v_DbOrder.GetDecimal("spsums");
                    string _type_name = "结算金额";
                    if (v_row.GetInt32("min_spsums_type") == (int)SysEnumerate.Enum_min_spsums_type.未称会员价格)
                    {
                        _psums = v_DbOrder.GetDecimal("xpsums");
                        _type_name = "现价金额";
                    }
                    if (_psums < v_row.GetDecimal("min_spsums"))
                    {
                        self.ShowRaiseMessage(string.Format("优惠券 [{0}] 满 [{1}] 可使用，当前 {2} [{3}]，不可使用！", v_row.GetString("ticket_box"), v_row.GetDecimal("min_spsums"), _type_name, _psums));
                    }

                    //指定款式满金额
                    if (v_row.GetInt32("by_style") == (int)SysEnumerate.Enum_by_range_index.一指定)
                    {
                        // For a 一指定 ticket the same minimum is tested again on the qualifying
                        // lines only, summing price × nums. Example: min 100, order total 120,
                        // listed styles totalling 60, so the ticket is refused here.
                        DbObject ticket_sums = v_db.QueryItem(
    @"
SELECT SUM(a.s_price * a.nums) AS spsums,SUM(a.x_price * a.nums) AS xpsums
FROM u_orderpcsub AS a (NOLOCK)
WHERE a.code = @order_id
AND a.style_id IN (SELECT t1.style_id FROM vip_ticket_style AS t1 WHERE t1.code = @vip_ticket_id);"
, new { order_id = _order_id, vip_ticket_id = v_row.GetString("vip_ticket_id") });
                        decimal _tick_psums = ticket_sums.GetDecimal("spsums");
                        if (v_row.GetInt32("min_spsums_type") == (int)SysEnumerate.Enum_min_spsums_type.未称会员价格)
                        {
                            _tick_psums = ticket_sums.GetDecimal("xpsums");
                        }
                        if (_tick_psums < v_row.GetDecimal("min_spsums"))
                        {
                            self.ShowRaiseMessage(string.Format("优惠券[{0}]【指定款式】不满足金额[{1}]，款式金额[{2}]，不可使用！", v_row.GetString("ticket_box"), v_row.GetDecimal("min_spsums"), _tick_psums));
                        }
                    }
                    if (v_row.GetInt32("by_style") == (int)SysEnumerate.Enum_by_range_index.排除)
                    {
                        // For 排除 only the lines whose style is not listed are summed, so the
                        // minimum applies to the lines left after exclusion.
                        DbObject ticket_sums = v_db.QueryItem(
    @"
SELECT SUM(a.s_price * a.nums) AS spsums,SUM(a.x_price * a.nums) AS xpsums
FROM u_orderpcsub AS a (NOLOCK)
WHERE a.code = @order_id
AND a.style_id NOT IN (SELECT t1.style_id FROM vip_ticket_style AS t1 WHERE t1.code = @vip_ticket_id);"
, new { order_id = _order_id, vip_ticket_id = v_row.GetString("vip_ticket_id") });
                        decimal _tick_psums = ticket_sums.GetDecimal("spsums");
                        if (v_row.GetInt32("min_spsums_type") == (int)SysEnumerate.Enum_min_spsums_type.未称会员价格)
                        {
                            _tick_psums = ticket_sums.GetDecimal("xpsums");
                        }
                        if (_tick_psums < v_row.GetDecimal("min_spsums"))
                        {
                            self.ShowRaiseMessage(string.Format("优惠券[{0}]【排除款式】不满足金额[{1}]，款式金额[{2}]，不可使用！", v_row.GetString("ticket_box"), v_row.GetDecimal("min_spsums"), _tick_psums));
                        }
                    }
                    if (v_row.GetInt32("by_style") == (int)SysEnumerate.Enum_by_range_index.范围)
                    {
                        //match beg
                        System.Text.StringBuilder v_match_sql = new System.Text.StringBuilder();
                        // This repeats the look-type matching of the earlier 范围 check, but it sums
                        // the matching lines instead of only testing that one exists.
                        DbArray v_looksubtype = v_db.Query(
    @"SELECT a.look_code,b.name AS look_name,b.style_field_name
FROM dbo.vip_ticket_stylook a ,dbo.view_looksub_type b
WHERE a.look_code = b.look_code and a.code = @ticket_id
GROUP BY a.look_code,b.name,b.style_field_name", new { ticket_id = v_row.GetString("ticket_id") });
                        if (v_looksubtype.IsEmpty())
                        {
                            self.ShowRaiseMessage("优惠券 [" + v_row.GetString("ticket_box") + "] 未指定款式属性范围，不可使用！");
                        }

                        // The appended filters start with AND because this base query already ends
                        // in a WHERE clause on the order code.
                        v_match_sql.AppendLine(
                                    @"
SELECT *
INTO #stylook
FROM vip_ticket_stylook
WHERE code = @ticket_id;

SELECT SUM(a.s_price * a.nums) AS spsums,SUM(a.x_price * a.nums) AS xpsums
FROM u_orderpcsub AS a
INNER JOIN b_style AS b ON a.style_id = b.id
WHERE a.code = @order_id");
                        foreach (DbObject dr in v_looksubtype)
                        {
                            if (dr.GetString("look_code") == "1000")
                            {
                                v_match_sql.AppendLine("AND b.brand_id IN (SELECT id FROM view_brand AS a,#stylook AS b WHERE a.name = b.look_name AND b.look_code = '1000')");
                            }
                            else
                            {
                                v_match_sql.AppendLine("AND b." + dr.GetString("style_field_name") + " IN (SELECT look_name FROM #stylook AS p1 WHERE p1.look_code = '" + dr.GetString("look_code") + "')");
                            }
                        }
                        // Both sums come back in one row, and min_spsums_type decides which of
                        // them is compared with min_spsums.
                        DbObject ticket_sums = v_db.QueryItem(v_match_sql.ToString(), new { order_id = _order_id, ticket_id = v_row.GetString("ticket_id") });
                        decimal _tick_psums = ticket_sums.GetDecimal("spsums");
                        if (v_row.GetInt32("min_spsums_type") == (int)SysEnumerate.Enum_min_spsums_type.未称会员价格)
                        {
                            _tick_psums = ticket_sums.GetDecimal("xpsums");
                        }
                        if (_tick_psums < v_row.GetDecimal("min_spsums"))
                        {
                            self.ShowRaiseMessage(string.Format("优惠券[{0}]【指定款式属性】不满足金额[{1}]，款式金额[{2}]，不可使用！", v_row.GetString("ticket_box"), v_row.GetDecimal("min_spsums"), _tick_psums));
                        }
                        //end
                    }
                }
                // The Redis mark is set only after every check has passed, so a refused ticket can
                // be tried again on the same form. The value 300 is passed as the expiry argument
                // to Set.
                using (RedisHelper v_cache = new RedisHelper())
                {
                    v_cache.Set<string>(v_rediskey, v_row.ModelToJson(), 300);
                }

                // The usage row stores the ticket-sub id and uses its ticket_value as sums.
                // DelTickInput deletes by order_id and this same id.
                v_DAOrderPC.AddOrderTicket(v_db, new
                {
                    id = self.NewId,
                    code = _order_id,
                    ticket_id = v_row.GetString("id"),
                    sums = v_row.GetValue("ticket_value"),
                    set_date = self.GetDate,
                    input_man = self.UserName
                }); //保存优惠券使用记录    
                // The response carries the full ticket row as JSON, the same text that is cached
                // under the Redis key.
                v_resultentity.Data = v_row.ModelToJson();
            }

            return v_resultentity;
        }

        /// <summary>
        ///   收银时移除券
        /// </summary>
        [ApiAttr(API = "business.order.ticket.input.del.pc", Title = "收银时移除券")]
        public void DelTickInput()
        {
            // The ticket_id sent here must be the ticket-sub id that GetTickInput stored, because
            // it is used both to delete the usage row and to rebuild the Redis key with form_tag.
            string _bill = self.Get("ticket_id").Value;
            string _order_id = self.Get("order_id").Value;
            string _form_tag = self.Get("form_tag").Value;
            using (DbBase v_db = self.GetDbBase())
            {
                DAOrderPC v_DAOrderPC = new DAOrderPC();
                // The database row is deleted first and the Redis mark afterwards. Once both are
                // gone, the ticket can be entered again on this form.
                v_DAOrderPC.DeleteOrderTicket(v_db, new
                {
                    order_id = _order_id,
                    ticket_id = _bill
                }); //删除优惠券使用记录
            }
            string v_rediskey = self.GetRedisKey("depot.input.ticket.list", _form_tag + "." + _bill);
            using (RedisHelper v_cache = new RedisHelper())
            {
                // The existence test means an expired or never-set key is simply skipped.
                if (v_cache.ExistsKey(v_rediskey))
                {
                    v_cache.Remove(v_rediskey);
                }
            }
        }

        /// <summary>
        ///   收银时使用各种券
        /// </summary>
        [ApiAttr(API = "business.order.ticket.check.input.pc", Title = "收银时使用各种券")]
        public CloudDataEntity CheckInputTicket()
        {
            CloudDataEntity v_resultentity = new CloudDataEntity();
            using (DbBase v_db = self.GetDbBase())
            {
                DAOrderPC v_DAOrderPC = new DAOrderPC();
                string code = self.Get("order_id").AsString;
                // GetOrderTicketInfo returns the tickets attached to the order. With none, the
                // entity is returned without Data.
                DbArray tickets = v_DAOrderPC.GetOrderTicketInfo(v_db, code);

                if (tickets.Count == 0)
                {
                    return v_resultentity;
                }

                // When system parameter P1009054 is on, an order with more than one attached
                // ticket throws instead of being totalled.
                bool isOneTicket = self.SystemParams.GetBoolean("P1009054");
                if (isOneTicket)
                {
                    if (tickets.Count > 1)
                    {
                        throw new Exception("【P1009054】一单仅能使用一张优惠券");
                    }
                }

                //查
                decimal ticket_sums = 0;
                // yh_type starts at 1 and becomes 3 if any ticket has dtype 3. ticket_value is
                // summed across all tickets whatever their type.
                int yh_type = 1;
                foreach (DbObject tick in tickets)
                {
                    if (tick.GetInt32("dtype") == 3)
                    {
                        yh_type = 3;
                    }
                    ticket_sums += tick.GetDecimal("ticket_value");
                }
                // For type 3 the total is scaled by the order's spsums/xpsums ratio rounded to two
                // decimals. Example: values 10 + 20 with spsums 80 and xpsums 100 give a rate of
                // 0.80 and a result of 24. Math.Round on decimal rounds halves to even, so 0.125
                // becomes 0.12. A zero xpsums leaves the total unscaled.
                if (yh_type == 3)
                {
                    var info = v_DAOrderPC.GetOrderSubSums(v_db, code);
                    if (info.GetDecimal("xpsums") != 0)
                    {
                        decimal _rate = (info.GetDecimal("spsums") / info.GetDecimal("xpsums"));
                        _rate = Math.Round(_rate * 100, 0) / 100;
                        ticket_sums = ticket_sums * _rate;
                    }
                }
                DbObject result = new DbObject();
                result.Add("yh_sums", ticket_sums);
                result.Add("yh_type", yh_type); //1.按单折扣 3按比例折扣

                v_resultentity.Data = result.ModelToJson();
            }
            return v_resultentity;
        }

        /// <summary>
        ///   收银时使用券
        /// </summary>
        [ApiAttr(API = "business.order.ticket.item.get.pc", Title = "收银时使用券")]
        public CloudDataEntity GetTicket()
        {
            CloudDataEntity v_resultentity = new CloudDataEntity();
            string _order_id = self.Get("order_id").Value; //订单编号
            // VarIsEmpty checks the order id and the ticket code before the database is opened.
            self.VarIsEmpty("订单编号", _order_id);
            string _tick = self.Get("ticket_code").Value; //优惠券
            self.VarIsEmpty("优惠券", _tick);
            string _VipUserId = self.Get("vipuser_id").Value; //会员
            using (DbBase v_db = self.GetDbBase())
            {
                DAOrderPC v_DAOrderPC = new DAOrderPC();
                DbObject v_DbOrder = v_DAOrderPC.GetOrder(v_db, _order_id);
                if (v_DbOrder.IsEmpty())
                {
                    throw new ResultException("没有找到销售订单！");
                }
                // A ticket that GetTicket does not find comes back with Count 0. After that, used
                // tickets (sure) are refused, then states 8, 9 and -1.
                DbObject v_ticket = v_DAOrderPC.GetTicket(v_db, _tick);
                if (v_ticket.Count == 0)
                {
                    throw new ResultException("没有找到此优惠券或已过期！");
                }
                if (v_ticket.GetBoolean("sure"))
                {
                    throw new ResultException("此优惠券已使用！");
                }
                int _states = v_ticket.GetInt32("states");
                if (_states == 8 || _states == 9 || _states == -1)
                {
                    throw new ResultException("优惠券已过期【01】，不可使用！");
                }
                // The member checks use the order's vipuser_id, not the vipuser_id parameter. A
                // 仅限会员 ticket needs a member on the order, and a ticket in state 1 must belong to
                // that same member.
                if (v_ticket.GetInt32("usetype") == (int)Cloud.DataService.BusinessLogic.SysEnumerate.Enum_ticket_usetype.仅限会员)
                {
                    if (string.IsNullOrWhiteSpace(v_DbOrder.GetString("vipuser_id")))
                    {
                        throw new ResultException("此优惠券使用范围仅限会员！");
                    }
                }
                if (_states == 1)
                {
                    if (v_ticket.GetString("vipuser_id") != v_DbOrder.GetString("vipuser_id"))
                    {
                        throw new ResultException("此优惠券已发放给其他会员使用！");
                    }
                }
                // A ticket that passes every check is returned as its full row in JSON.
                v_resultentity.Data = v_ticket.ModelToJson();
            }
            return v_resultentity;
        }

        #endregion

        /// <summary>
        ///   使用多券时 在销售单页面判断累加金额
        /// </summary>
        [ApiAttr(API = "business.order.ticket.check.price.pc", Title = "收银使用多张券时判断累加金额")]
        public CloudDataEntity CheckTicketPrice()
        {
            CloudDataEntity v_resultentity = new CloudDataEntity();
            // The client sends one row per ticket. With zero or one row there is nothing to
            // combine, so the method returns early.
            DbArray _rows = self.GetDbArray; //客户端的数据
            string OrderCode = self.Get("order_id").AsString; //订单编号
            // An empty order_id is reported before the row count is looked at.
            if (OrderCode =="")
            {
                self.ShowRaiseMessage("销售单不能为空！");
            }
            if (_rows.Count <= 1)
            {
                return v_resultentity;
            }
            else
            {
                using (DbBase v_db = self.GetDbBase())
                {
                    //目前先这样，使用户最低需满足2张券都可以使用的最低消费，后续修改这个变量的值就可以做其他判断
                    int _tickType = 0;
                    decimal _minslum = 0;
                    string tick_ids = "";
                    // The loop builds a quoted id list for the IN clause below, doubling any
                    // single quote in an id, and adds up every ticket's min_spsums. _tickType ends
                    // as the last ticket's type.
                    foreach (DbObject r in _rows)
                    {
                        if (_rows.IndexOf(r) == 0)
                        {
                            tick_ids = "'" + r.GetString("ticket_id").Replace("'", "''") + "'";
                        }
                        else
                        {
                            tick_ids += ",'" + r.GetString("ticket_id").Replace("'", "''") + "'";
                        }
                        DbObject _r = v_db.QueryItem("select isnull(min_spsums,0) as min_spsums,min_spsums_type from vip_ticket where id  = @ticket_id", new { ticket_id = r.GetString("ticket_id") });
                        _minslum += _r.GetDecimal("min_spsums");
                        _tickType = _r.GetInt32("min_spsums_type");
                    }
                    //查券的满结算or满现价类型
                    if (v_db.Query("SELECT ISNULL(min_spsums_type, 0) FROM vip_ticket WHERE id IN (" + tick_ids + ") GROUP BY ISNULL(min_spsums_type, 0)", new { }).Count() > 1)
                    {
                        // More than one group means the tickets mix min_spsums_type values. A null
                        // type is counted as 0.
                        self.ShowRaiseMessage("【满现价金额】和满【结算金额】类型的券不允许同时使用！");
                    }
                    // When no ticket sets a minimum, no spend check is needed.
                    if (_minslum <= 0)
                    {
                        return v_resultentity;
                    }
                    // The combined minimum is compared with the whole order. Example: tickets with
                    // minimums 100 and 50 need spsums of at least 150, or xpsums for 未称会员价格
                    // tickets.
                    DbObject ticket_1 = v_db.QueryItem(
    @"SELECT SUM(nums * s_price) AS spsums,SUM(nums * x_price) AS xpsums
FROM dbo.u_orderpcsub
WHERE code = @order_id;", new { order_id = OrderCode });

                    decimal _tick_psums = ticket_1.GetDecimal("spsums");
                    string _min_sums_type_name = "结算金额";
                    if (_tickType == (int)SysEnumerate.Enum_min_spsums_type.未称会员价格)
                    {
                        _tick_psums = ticket_1.GetDecimal("xpsums");
                        _min_sums_type_name = "现价金额";
                    }

                    if (_tick_psums < _minslum)
                    {
                        self.ShowRaiseMessage(string.Format("使用了多张券，未满足条件，不可使用！\r\n必须满足金额 [{0}] 可使用，当前销售{1}[{2}]", _minslum, _min_sums_type_name, _tick_psums));
                    }
                }
                return v_resultentity;
            }
        }

        #region >> 销售发短信 & SendSmsPublic <<

        /// <summary>
        /// Builds and sends one SMS, then logs the result. obj_param holds the content template and
        /// provider settings, obj_plat holds the member values, and obj_paramsub holds the template
        /// parameters, sent as JSON or as ordered strings.
        /// </summary>
        private void SendSmsPublic(DbFactory db, string Fmt_Message, DbObject obj_param, DbObject obj_plat, DbObject obj_paramsub)
        {
            string _TemplateParam = obj_paramsub.ModelToJson();
            #region >> 动态设置短信内容 <<

            // The configured content replaces Fmt_Message only if every ${...} name found is a
            // known one; the first unknown name stops and keeps the passed text. Content with no
            // placeholders is used as is. Example: "Hi ${name}" with name A becomes "Hi A".
            string _v_message = obj_param.GetString("content");
            if (!string.IsNullOrWhiteSpace(_v_message))
            {
                bool bflag = true;
                List<string> ts = GetAllSubstring(_v_message, "${", "}");
                foreach (string item in ts)
                {
                    if (item == "name")
                        _v_message = _v_message.Replace("${name}", obj_plat.GetString("name"));
                    else if (item == "vipcode")
                        _v_message = _v_message.Replace("${vipcode}", obj_plat.GetString("vipcode"));
                    else if (item == "mobtel")
                        _v_message = _v_message.Replace("${mobtel}", obj_plat.GetString("mobtel"));
                    else if (item == "lastcode")
                        _v_message = _v_message.Replace("${lastcode}", obj_plat.GetString("lastcode"));
                    else if (item == "date")
                        _v_message = _v_message.Replace("${date}", obj_plat.GetDateTime("date").ToString("yyyy-MM-dd HH:mm:ss"));
                    else if (item == "sums")
                        _v_message = _v_message.Replace("${sums}", obj_plat.GetString("sums").ToString());
                    else if (item == "lastsums")
                        _v_message = _v_message.Replace("${lastsums}", obj_plat.GetString("lastsums").ToString());
                    else
                    {
                        bflag = false; //如果参数不匹配则以默认短信内容走
                        break;
                    }
                }
                if (bflag)
                {
                    Fmt_Message = _v_message; //如果参数转换最匹配，那么就以参数转换后的短信内容发送
                }
            }

            #endregion

            // msg carries the phone number, text, amounts and template data for the log row
            // written at the end.
            SendSmsHelper msg = new SendSmsHelper(db);
            msg.Self = self;
            msg.TelPhone = obj_plat.GetString("mobtel"); //手机号
            msg.Fmt_Message = Fmt_Message;
            msg.SmsEntity.Vipcode = obj_plat.GetString("vipcode");
            msg.SmsEntity.Sums = obj_plat.GetDecimal("sums");
            msg.SmsEntity.LastSums = obj_plat.GetDecimal("lastsums");
            msg.TemplateParam = _TemplateParam;
            msg.TemplateParam_Type = obj_plat.GetString("TemplateParam_Type");
            string _rq = "";

            // The SendSms config value picks the provider. Any value not handled below sends
            // nothing, and _rq stays empty.
            string v_SendSms = ConfigHelper.GetValue("SendSms");
            if (v_SendSms == "mandao")
            {
                ManDaoSmsSend mdsms = new ManDaoSmsSend(self.Params);
                ManDaoEntity md = new ManDaoEntity();
                md.mobile = obj_plat.GetString("mobtel"); //手机号
                // This provider sends Fmt_Message, which holds the template text only when the
                // placeholder swap succeeded.
                md.content = Fmt_Message;
                CloudDataEntity rs = mdsms.SendSms(db, md);
                _rq = rs.MessageInfo;
            }
            else if (v_SendSms == "aliyun")
            {
                // Each template-based branch sends only when obj_paramsub has entries. Otherwise
                // nothing goes out and the empty reply is logged through Add.
                if (obj_paramsub.Count > 0)
                {
                    Cloud.ALiYun.Entity.Alidayu.SendSmsPlat v_aliyun = new Cloud.ALiYun.Entity.Alidayu.SendSmsPlat();
                    _rq = v_aliyun.GetSmsPlat(obj_plat.GetString("mobtel"), obj_param.GetString("accesskeyid"), obj_param.GetString("accesskeysecret"), obj_param.GetString("signname"), obj_param.GetString("templatecode"), _TemplateParam);
                }
            }
            else if (v_SendSms == "txyun")
            {
                if (obj_paramsub.Count > 0)
                {
                    Cloud.ALiYun.Entity.Tencentyu.TencentSMSSend v_aliyun = new Cloud.ALiYun.Entity.Tencentyu.TencentSMSSend();
                    var _t = new List<string>();
                    //SendParam 顺序
                    foreach (var _d in obj_paramsub)
                    {
                        // Values are sent as strings in the enumeration order of obj_paramsub,
                        // which has to match the template's parameter order.
                        _t.Add(_d.Value.ToString()); //腾讯云发送短信 字符串形式
                    }
                    _rq = v_aliyun.Send(obj_plat.GetString("mobtel"), _t, "", obj_param.GetString("templatecode")).GetString("msg");
                }
            }

            // Only a reply of exactly "OK" is logged through Add_Sure. Every other reply,
            // including the empty default, goes through Add.
            if (_rq == "OK")
            {
                msg.Add_Sure(self.Params, obj_plat.GetDateTime("date"), _rq);
            }
            else
            {
                msg.Add(self.Params, obj_plat.GetDateTime("date"), _rq);
            }
        }

        #endregion

        #region >> 抖音券验券回调 - VerifyDyTicket <<

        /// <summary>
        /// 抖音验券回调
        /// </summary>
        /// <param name="id"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        /// <param name="obj_order"></param>
        private void VerifyDyTicket(string id, string userid, string username, DbObject obj_order)
        {
            // The caller's user id and name travel in a separate object from the posted fields,
            // which are the ticket id and the order's depot_id.
            DbObject _o = new DbObject();
            _o.Add("UserId", userid);
            _o.Add("UserName", username);
            PostHelper _t = new PostHelper();
            _t.AddItem("id", id);
            _t.AddItem("depot_id", obj_order.GetString("depot_id"));
            // Invoke calls the verify API by name with an empty array. A failed result is reported
            // together with its MessageInfo.
            CloudDataEntity _r = _t.Invoke(self, "douyin.ticket.verify", new DbArray(), _o, true);
            if (!_r.Success)
            {
                self.ShowRaiseMessage("验券失败:" + _r.MessageInfo);
            }
        }

        #endregion
    }
}

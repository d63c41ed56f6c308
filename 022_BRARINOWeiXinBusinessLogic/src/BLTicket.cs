/*
 * Coupon endpoints for a WeChat member program: listing claimable tickets, a member claiming one,
 * back-office issuing to many members with SMS notices queued, and paged queries. Member endpoints
 * turn weixin_openid into a member id through BLPubWeixin before calling DATicket. Both issuing
 * paths run through getTicket or NewgetTicket, which read and validate the ticket under one static
 * lock, insert sub-ticket rows and advance the parent's issued count. Each then publishes a
 * points-change message over RabbitMQ. Those helpers expect the caller to have begun a
 * transaction; the callers commit or roll back.
 */
using System;
using System.Linq;
using System.Text;

using System.Security.Cryptography;

using Cloud.Public;
using Cloud.Domain;
using Cloud.Public.Entity;

using BRARINO.WeiXin.DataAccess;
using BRARINO.WeiXin.BusinessLogic;

using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.BusinessLogic;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.enums;

using Cloud.Public.BusinessLogic.RabbitMQ;

namespace BRARINO.WeiXin.BusinessLogic
{
    /// <summary>
    /// 优惠券
    /// </summary>
    [ApiAttr("券管理")]
    public class BLTicket : BaseBusiness
    {
        /// <summary>
        /// Returns DATicket.GetTicketList for the member resolved from weixin_openid, serialized to
        /// JSON in Data.
        /// </summary>
        [ApiAttr("business.weixin.tickets.list", "查询可领的券")]
        public CloudDataEntity GetTicketList()
        {
            var entity = new CloudDataEntity();
            var da = new DATicket();
            var bl = new BLPubWeixin();

            string weixin_openid = self.Get("weixin_openid").Value;
            using (var db = self.GetDbBase())
            {
                var vipid = bl.getVipuserByWeixinopenid(db, weixin_openid).GetString("id");
                var data = da.GetTicketList(db, vipid);
                entity.Success = true;
                entity.Data = JsonHelper.ModelToJson(data);
            }
            return entity;
        }

        /// <summary>
        /// Single claim by the member behind weixin_openid, run with check=true so every claim rule
        /// applies. It commits only when getTicket reports Success and rolls back otherwise. A
        /// validation exception thrown by getTicket leaves this method before either Commit or
        /// Rollback is reached.
        /// </summary>
        [ApiAttr("business.weixin.ticket.get", "会员领取券")]
        public CloudDataEntity DoGetTicket()
        {
            var entity = new CloudDataEntity();
            var da = new DATicket();
            var bl = new BLPubWeixin();

            string id = self.Get("id").Value;
            string weixin_openid = self.Get("weixin_openid").Value;

            using (var db = self.GetDbBase())
            {
                var vipuser_id = bl.getVipuserByWeixinopenid(db, weixin_openid).GetString("id");
                // The transaction begins after the member lookup, so it covers only the sub-ticket
                // insert and the count update.
                db.BeginTransaction();
                entity = this.getTicket(db, id, vipuser_id, true);
                if (entity.Success)
                {
                    db.Commit();
                }
                else
                {
                    db.Rollback();
                }
            }
            return entity;
        }

        /// <summary>
        /// Back-office batch issue of ticket_id to every member in the request array, taking each
        /// item's "id". Each member gets filter_nums copies with check=false, so the WeChat,
        /// auto-claim, per-member limit and quantity-cap rules are skipped. Date validity is still
        /// checked. SMS rows are queued afterwards from a summary of each member's first copy.
        /// </summary>
        [ApiAttr("business.weixin.tickets.get", "后台发放券-批量")]
        public CloudDataEntity DoGetTickets()
        {
            var entity = new CloudDataEntity();
            var da = new DATicket();
            string id = self.Get("ticket_id").Value;

            // filter_nums defaults to 1, and zero or negative values are clamped to 1. For example
            // 0 becomes 1, while 3 stays 3.
            int filter_nums = 1;
            if (self.Params.CheckParameter("filter_nums"))
            {
                filter_nums = self.Get("filter_nums").AsInt32;
                if (self.Get("filter_nums").AsInt32 <= 0)
                {
                    filter_nums = 1;
                }
            }
            var lst_id = self.GetDbArray;
            if (filter_nums < 1)
            {
                entity.Success = false;
                return entity;
            }
            using (DbBase db = self.GetDbBase())
            {
                DbArray lst_data = new DbArray();
                // Each member has its own transaction, committed after NewgetTicket returns. An
                // exception for one member stops the loop, but members already committed keep
                // their tickets. entity is overwritten on every pass.
                foreach (var item in lst_id)
                {
                    var vipuser_id = item.GetString("id");

                    db.BeginTransaction();
                    entity = this.NewgetTicket(db, id, vipuser_id, filter_nums, false);
                    // Collects the member's summary record, which holds the first copy's box and
                    // code plus ticket_count = filter_nums.
                    lst_data.Add(entity.Data.JsonToDbObject());
                    db.Commit();
                }
                // 券短信发送
                string ticket_id = id;
                SendSmsHelper ssh = new SendSmsHelper(db);
                var senddate = DateTime.Now;
                // Everything in the SMS step sits in a try with an empty catch. A failure here
                // queues no messages, leaves the committed tickets in place, and still ends with
                // Success = true.
                try
                {
                    // A scratch table with one row per member summary; its columns match the keys
                    // NewgetTicket puts in resp_data.
                    var p_temp_vip = this.self.GetTempTable;
                    db.Execute(@"
CREATE TABLE " + p_temp_vip + @"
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
                    // Projects each summary into an anonymous object with every value read as a
                    // string. It then round-trips the list through JSON into a DbArray for the
                    // bulk insert.
                    db.InsertDbArry(p_temp_vip, lst_data
                        .Select(c =>
                            new
                            {
                                vipuser_id = c.GetString("vipuser_id"),
                                ticket_box = c.GetString("ticket_box"),
                                ticket_code = c.GetString("ticket_code"),
                                ticket_count = c.GetString("ticket_count"),
                                ticket_value = c.GetString("ticket_value"),
                                use_centum = c.GetString("use_centum"),
                                beg_date = c.GetString("beg_date"),
                                end_date = c.GetString("end_date"),
                            }
                        ).ToList().ToJson().JsonToDbArray()
                    );
                    VipSendMSMHelp param_bll = new VipSendMSMHelp();
                    // 获取短信发送类型
                    var sms_type = param_bll.GetSmsParamType();
                    // Picks the SMS type whose d_type_name equals the literal 积分兑换券. If none
                    // matches, type_data[0] throws, the empty catch swallows it, and no SMS is
                    // queued.
                    var type_data = sms_type.Where(x => x.GetString("d_type_name") == "积分兑换券").ToArray().ToJson().JsonToDbArray();
                    var d_type = type_data[0].GetString("d_type");
                    var sendmsg = param_bll.GetSmsPlatParam(db, d_type);
                    var msg_template = sendmsg.GetString("content");
                    // A blank or whitespace-only template skips message creation entirely.
                    if (!string.IsNullOrWhiteSpace(msg_template))
                    {
                        // Looks up the ticket's name and a type label. dtype 1, 2 and 3 map to
                        // their labels, and a null or any other value falls back to 现金券.
                        var in_data = db.QueryItem(@"
SELECT a.name AS ticket_name,
       CASE WHEN ISNULL(b.dtype, 0) = 1 THEN '现金券'
			WHEN ISNULL(b.dtype, 0) = 2 THEN '折扣券'
			WHEN ISNULL(b.dtype, 0) = 3 THEN '抵值券' ELSE '现金券' END AS ticket_type
FROM dbo.vip_ticket AS a
LEFT JOIN dbo.vip_ticktype AS b ON a.ticktype_id = b.id 
WHERE a.id = @ticket_id", new { ticket_id = ticket_id }
                        );
                        // Builds one sms_message row per scratch-table member that joins to
                        // vip_user, using mobtel as the phone number. Members with no matching
                        // vip_user row get no message. Each ${...} placeholder is replaced by
                        // nested REPLACE calls, and dates are cut to yyyy-mm-dd by style 120 with
                        // VARCHAR(10). ${use_centum} is rendered as the negated value. Rows are
                        // created with states -1, sure 0 and chk_sure 0.
                        db.Execute(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT dbo.func_id() AS id,
       -1 AS states,
       REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
           @msg_template,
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
FROM " + p_temp_vip + @" AS a
INNER JOIN dbo.vip_user AS b (NOLOCK) ON a.vipuser_id = b.id

INSERT INTO dbo.sms_message(id,states,msg,setdate,sure,tel,crdate,crname,chk_sure,d_type)
SELECT id,states,msg,setdate,sure,tel,crdate,crname,chk_sure,d_type
FROM #temp_data", new
                        {
                            msg_template = msg_template,
                            ticket_name = in_data.GetString("ticket_name") ?? "",
                            ticket_type = in_data.GetString("ticket_type") ?? "",
                            crname = self.UserName ?? "",
                            d_type = d_type ?? ""
                        });
                    }
                }
                catch (Exception)
                {
                }
                entity.Success = true;
            }
            return entity;
        }

        /// <summary>
        /// Passes weixin_openid straight to DATicket without resolving the member id first.
        /// </summary>
        [ApiAttr("business.weixin.vip.ticket.list", "查询会员的可用券和失效券")]
        public CloudDataEntity GetTicketListByVipuserOpenid()
        {
            var entity = new CloudDataEntity();
            var da = new DATicket();
            string weixin_openid = self.Get("weixin_openid").Value;
            using (var db = self.GetDbBase())
            {
                var data = da.GetTicketListByVipuserOpenid(db, weixin_openid);
                entity.Success = true;
                entity.Data = JsonHelper.ModelToJson(data);
            }
            return entity;
        }

        /// <summary>
        /// Static, so it is shared by getTicket and NewgetTicket across every BLTicket instance in
        /// the process. Reading the ticket, checking counts, inserting and updating therefore do
        /// not interleave between threads of one process.
        /// </summary>
        private static Object ticketLock = new object();
        /// <summary>
        /// Issues one sub-ticket of ticket id to vipuser_id inside the caller's transaction. The
        /// ticket row comes from getTicketInfoById. With check=true it enforces the WeChat push,
        /// auto-claim, per-member limit, once-per-day and quantity-cap rules. Date validity is
        /// checked in every case.
        /// </summary>
        private CloudDataEntity getTicket(DbFactory db, string id, string vipuser_id, bool check = true)
        {
            var entity = new CloudDataEntity();
            var da = new DATicket();
            // An empty id is rejected before any database access.
            if (string.IsNullOrEmpty(id))
            {
                throw new Exception("券号不正确");
            }
            lock (ticketLock)
            {
                var info = da.getTicketInfoById(db, vipuser_id, id);
                if (info == null)
                {
                    throw new Exception("券不存在");
                }
                if (check == true)
                {
                    // 是否推送微信
                    if (info.GetInt32("by_weixin") != 1)
                    {
                        throw new Exception("券没有推送到微信小程序");
                    }
                    // 是否自动领取
                    if (info.GetInt32("d_type") != 0)
                    {
                        throw new Exception("券不是自动领取类型");
                    }
                    // 是否达到允许领取次数
                    if (info.GetInt32("already_getnums") >= info.GetInt32("get_nums"))
                    {
                        throw new Exception("已达到最大允许领用次数");
                    }
                    // 是否允许当天重复领用
                    if (info.GetInt32("by_dayget") == 0)
                    {
                        // A plain string comparison, so it matches only when latest_getdate comes
                        // back exactly as today's yyyy-MM-dd.
                        if (info.GetString("latest_getdate") == DateTime.Now.ToString("yyyy-MM-dd"))
                        {
                            throw new Exception("不允许当天重复领用");
                        }
                    }
                    // A ticket_nums of 0 means no cap. Otherwise, with ticket_nums 100 and znums
                    // 100, 101 > 100 throws.
                    if (info.GetInt32("ticket_nums") != 0)
                    {
                        if (info.GetInt32("znums") + 1 > info.GetInt32("ticket_nums"))
                        {
                            throw new Exception("超出最大发放数量");
                        }
                    }
                }
                // Only the date parts are compared, so a ticket ending today still passes. It is
                // reported through ShowRaiseMessage when the start is after the end or the end is
                // before today.
                var endtime = info.GetDateTime("s_enddate").Date;
                var begtime = info.GetDateTime("s_begdate").Date;
                var newtime = DateTime.Now.Date;
                if (begtime > endtime)
                {
                    this.self.ShowRaiseMessage("优惠券已失效！");
                }
                if (endtime < newtime)
                {
                    this.self.ShowRaiseMessage("优惠券已失效！");
                }
                // The box number is XJ followed by a fresh NewId. Validity dates are copied from
                // the parent ticket, and use_centum starts at 0.
                var i_ticket_insert = da.insertTicketSub(db, new
                {
                    id = self.NewId,
                    states = EnumTicketStates.领用,
                    parent_bill_id = info.GetString("id"),
                    ticket_box = "XJ" + self.NewId,
                    ticket_code = self.NewId,
                    ticktype_id = info.GetString("ticktype_id"),
                    usetype = info.GetInt32("usetype"),
                    ticket_value = info.GetDecimal("ticket_value"),
                    beg_date = info.GetString("s_begdate"),
                    end_date = info.GetString("s_enddate"),
                    use_centum = 0,
                    vipuser_id = vipuser_id,
                    crdate = DateTime.Now,
                    crname = self.UserId,
                    chdate = DateTime.Now,
                });
                // Writes znums + 1, the count read under the lock, into the parent ticket row.
                var i_ticket_update = da.updateTicket(db, new
                {
                    ticket_nums = info.GetInt32("znums") + 1
                }, new
                {
                    id = info.GetString("id")
                });

                // Success requires both the insert and the update to report affected rows.
                if (i_ticket_insert > 0 && i_ticket_update > 0)
                {
                    entity.Success = true;
                }
                else
                {
                    entity.Success = false;
                }
            }
            // 积分变动
            var tempparams = JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(this.self.Params));
            ProducterHelper.SendRabbitMQ(tempparams, EnumProducterType.会员积分变更, vipuser_id);
            return entity;
        }

        /// <summary>
        /// Batch form of getTicket: it issues filter_nums copies and adds a store-binding rule to
        /// the checks. On success, Data holds a JSON summary of the first copy, with ticket_count
        /// set to filter_nums.
        /// </summary>
        private CloudDataEntity NewgetTicket(DbFactory db, string id, string vipuser_id, int filter_nums, bool check = true)
        {
            var entity = new CloudDataEntity();
            var da = new DATicket();
            if (string.IsNullOrEmpty(id))
            {
                throw new Exception("券号不正确");
            }
            lock (ticketLock)
            {
                var info = da.getTicketInfoById(db, vipuser_id, id);
                if (info == null)
                {
                    throw new Exception("券不存在");
                }
                if (check == true)
                {
                    // 是否绑定店铺
                    if (info.GetInt32("by_depot") == 1)
                    {
                        // When by_depot is 1, QueryTicketDpt must return at least one row for this
                        // member and ticket.
                        var list_dpt = da.QueryTicketDpt(db, vipuser_id, id);
                        if (list_dpt.Count == 0)
                        {
                            throw new Exception("会员所在店铺与券绑定店铺不匹配！");
                        }
                    }
                    // 是否推送微信
                    if (info.GetInt32("by_weixin") != 1)
                    {
                        throw new Exception("券没有推送到微信小程序");
                    }
                    // 是否自动领取
                    if (info.GetInt32("d_type") != 0)
                    {
                        throw new Exception("券不是自动领取类型");
                    }
                    // 是否达到允许领取次数
                    if (info.GetInt32("already_getnums") >= info.GetInt32("get_nums"))
                    {
                        throw new Exception("已达到最大允许领用次数");
                    }
                    // 是否允许当天重复领用
                    if (info.GetInt32("by_dayget") == 0)
                    {
                        if (info.GetString("latest_getdate") == DateTime.Now.ToString("yyyy-MM-dd"))
                        {
                            throw new Exception("不允许当天重复领用");
                        }
                    }
                    if (info.GetInt32("ticket_nums") != 0)
                    {
                        // The cap counts the whole batch. For example, ticket_nums 10, znums 8 and
                        // filter_nums 3 gives 11 > 10, so it throws.
                        if (info.GetInt32("znums") + filter_nums > info.GetInt32("ticket_nums"))
                        {
                            throw new Exception("超出最大发放数量");
                        }
                    }
                }
                var endtime = info.GetDateTime("s_enddate").Date;
                var begtime = info.GetDateTime("s_begdate").Date;
                var newtime = DateTime.Now.Date;
                if (begtime > endtime)
                {
                    this.self.ShowRaiseMessage("优惠券已失效！");
                }
                if (endtime < newtime)
                {
                    this.self.ShowRaiseMessage("优惠券已失效！");
                }
                int i_ticket_insert = 0;
                var resp_data = new DbObject();
                // 发券
                for (int i = 0; i < filter_nums; i++)
                {
                    var p_ticket_box = "XJ" + self.NewId;
                    var p_ticket_code = self.NewId;
                    var p_ticket_value = info.GetDecimal("ticket_value");
                    var p_begdate = info.GetString("s_begdate");
                    var p_endddate = info.GetString("s_enddate");
                    if (i == 0)
                    {
                        resp_data.Add("vipuser_id", vipuser_id);
                        resp_data.Add("ticket_box", p_ticket_box);
                        resp_data.Add("ticket_code", p_ticket_code);
                        resp_data.Add("ticket_value", p_ticket_value);
                        resp_data.Add("beg_date", p_begdate);
                        resp_data.Add("end_date", p_endddate);
                        resp_data.Add("ticket_count", filter_nums);
                        resp_data.Add("use_centum", 0);
                    }
                    i_ticket_insert = da.insertTicketSub(db, new
                    {
                        id = self.NewId,
                        states = EnumTicketStates.领用,
                        parent_bill_id = info.GetString("id"),
                        ticket_box = p_ticket_box,
                        ticket_code = p_ticket_code,
                        ticktype_id = info.GetString("ticktype_id"),
                        usetype = info.GetInt32("usetype"),
                        ticket_value = p_ticket_value,
                        beg_date = p_begdate,
                        end_date = p_endddate,
                        use_centum = 0,
                        vipuser_id = vipuser_id,
                        crdate = DateTime.Now,
                        crname = self.UserId,
                        chdate = DateTime.Now,
                    });
                }
                // One update advances the issued count by the whole batch.
                var i_ticket_update = da.updateTicket(db, new
                {
                    ticket_nums = info.GetInt32("znums") + filter_nums
                }, new
                {
                    id = info.GetString("id")
                });

                if (i_ticket_insert > 0 && i_ticket_update > 0)
                {
                    entity.Success = true;
                    entity.Data = resp_data.ToJson();
                }
                else
                {
                    entity.Success = false;
                }
            }
            // 积分变动
            var tempparams = JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(this.self.Params));
            // Adds the issued quantity to the cloned parameters as ticket_nums before publishing.
            tempparams.Set("ticket_nums", filter_nums.ToString(), CloudDataType.Int);
            ProducterHelper.SendRabbitMQ(tempparams, EnumProducterType.会员积分变更, vipuser_id);
            return entity;
        }

        /// <summary>
        /// Paged list of claimable tickets for the member resolved from weixin_openid. RecordCount
        /// is returned as a page count by ceiling division: 45 records with PageSize 20 gives (45 +
        /// 19) / 20 = 3. PageSize must be an integer in config, and 0 would divide by zero.
        /// </summary>
        [ApiAttr("business.weixin.tickets.page.get", "分页查询可领的券")]
        public CloudDataEntity QueryBalanceInfo()
        {
            DATicket da = new DATicket();
            BLPubWeixin bl = new BLPubWeixin();
            var entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                string OpenId = this.self.Get("weixin_openid").Value;
                string vip_id = bl.getVipuserByWeixinopenid(db, OpenId).GetString("id");

                DbPageTable data = new DbPageTable();
                int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));

                data.PageIndex = this.self.Get("pageindex").ToInt32();
                data = da.QueryTicketsInfo(db, data, this.self.Params, vip_id);

                entity.Data = data.ToJson();
                entity.RecordCount = (data.RecordCount + pageSize - 1) / pageSize;
            }
            return entity;
        }

        /// <summary>
        /// Same paging and page-count arithmetic as QueryBalanceInfo, but no member id is resolved
        /// here; the full request parameters are passed to DATicket.
        /// </summary>
        [ApiAttr("business.weixin.vipuser.ticket.page.get", "分页查询会员的可用券和失效券")]
        public CloudDataEntity QueryVipUserTicketInfo()
        {
            DATicket da = new DATicket();
            BLPubWeixin bl = new BLPubWeixin();
            var entity = new CloudDataEntity();
            using (DbBase db = this.self.GetDbBase())
            {
                DbPageTable data = new DbPageTable();
                int pageSize = int.Parse(ConfigHelper.GetValue("PageSize"));

                data.PageIndex = this.self.Get("pageindex").ToInt32();
                data = da.QueryVipUserTicketInfo(db, data, this.self.Params);

                entity.Data = data.ToJson();
                entity.RecordCount = (data.RecordCount + pageSize - 1) / pageSize;
            }
            return entity;
        }
        
    }
}

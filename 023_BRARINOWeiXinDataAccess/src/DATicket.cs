/*
 * Data access for member coupons: it lists coupon templates from vip_ticket that a member may
 * still claim, lists coupons already claimed into vip_ticketsub, and reads one template with that
 * member's claim history. A claim is written through insertTicketSub and template changes through
 * updateTicket. Every query is parameterised SQL run through DbFactory. Dates are compared as
 * yyyy-mm-dd strings made by CONVERT style 23, so the time of day is ignored. The two paged
 * queries put their SQL and an ordering string into the DbPageTable and leave paging to PageQuery.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 新优惠券数据层
    /// </summary>
    public class DATicket
    {
        /// <summary>
        /// 获取所有优惠
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetTicketList(DbFactory db, string vipuser_id)
        {
            // A template is claimable when active, issued through WeiXin, not used up, not past
            // its end date, and under this member's per-coupon limit. A ticket_nums of 0 means no
            // total cap; for example ticket_nums 100 with znums 100 is excluded. With get_nums 2
            // and two existing claims it is excluded. by_dayget=0 blocks a second claim on the
            // same day. by_depot=1 requires the member's depot in vip_ticket_depot.
            string sql = @"
SELECT 
CAST(a.id AS VARCHAR(50)) AS id
,a.[ticket_value]
,a.name
,CONVERT(varchar(100), a.[begdate], 23) as begdate
,CONVERT(varchar(100), a.[enddate], 23) as enddate
,b.name as ticket_typename,ISNULL(a.min_spsums, 0) AS min_spsums
FROM vip_ticket a left join vip_ticktype b on a.ticktype_id=b.id
WHERE 1=1
and a.states=1
and a.d_type=0
and a.by_weixin=1
and ((a.ticket_nums=0) or (a.ticket_nums<>0 and a.ticket_nums>ISNULL(a.znums,0)))
--and (CONVERT(varchar(100), GETDATE(), 23) between CONVERT(varchar(100), a.[begdate], 23) and CONVERT(varchar(100), a.[enddate], 23))

AND (CONVERT(varchar(100), GETDATE(), 23) <= CONVERT(varchar(100), a.[enddate], 23))
and 
    --是否超出每个会员得最大领用次数
    a.get_nums > ( SELECT    COUNT(1) 
              FROM      [vip_ticketsub]
              WHERE     code = a.id
                        AND vipuser_id = @vipuser_id
            ) 

and not exists( --是否允许当天重复领用
    select 1 from vip_ticketsub 
    where code=a.id and a.by_dayget=0 and 
    (vipuser_id = @vipuser_id and CONVERT(varchar(100),cr_date, 23)=CONVERT(varchar(100),GETDATE(), 23))
)
and (
    --不分店铺
    isnull(a.by_depot,0)=0
 
    or
    
    --绑定了店铺
    (   isnull(a.by_depot,0)=1 and exists(
        select 1 from vip_ticket_depot mm 
        where mm.code=a.id and mm.depot_id=(select nn.depot_id from vip_user nn where nn.id=@vipuser_id))
	)
) 

order by a.[ticket_value] desc
";
            // The anonymous object supplies @vipuser_id, which the SQL uses in several subqueries.
            return db.Query(sql, new { vipuser_id });
        }

        /// <summary>
        /// 根据会员微信openid获取优惠
        /// </summary>
        /// <param name="db"></param>
        /// <param name="open_id"></param>
        /// <returns></returns>
        public DbArray GetTicketListByVipuserOpenid(DbFactory db, string open_id)
        {
            // Every vip_user row with this openid is matched through IN, and only claimed coupons
            // with states 1 or 9 are kept. statesDesc is '1' while today lies in the coupon's date
            // window. The order puts states 1 before 9, then in-window coupons, then higher
            // values.
            string sql = @"
SELECT * FROM(
SELECT a.states,
CAST(a.id AS VARCHAR(50)) AS id
,a.[value] as ticket_value
,t.name
,CONVERT(varchar(100), a.[begdate], 23) as begdate
,CONVERT(varchar(100), a.[enddate], 23) as enddate
,b.name as ticket_typename
,CASE WHEN CONVERT(varchar(100), GETDATE(), 23) BETWEEN CONVERT(varchar(100), a.[begdate], 23) AND CONVERT(varchar(100), a.[enddate], 23) THEN '1' ELSE '0' END AS 'statesDesc'
FROM vip_ticketsub a left join vip_ticktype b on a.ticktype_id=b.id left join vip_ticket t on t.id=a.code
WHERE a.vipuser_id in (select id from vip_user where weixin_openid=@open_id)
and (a.states=1 or a.states=9)
) a order by a.states,a.statesDesc desc,a.ticket_value desc";
            return db.Query(sql, new { open_id });
        }
        /// <summary>
        /// 获取优惠信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipuser_id"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getTicketInfoById(DbFactory db, string vipuser_id, string id)
        {
            // already_getnums and latest_getdate give this member's claim count and last claim day
            // for the template. With set_type 1 the claimed coupon uses the template's fixed
            // dates. Otherwise it runs from now for useday days, counting today, so useday 7 ends
            // six days ahead.
            string sql = @"   
  SELECT    a.* ,
            ( SELECT    COUNT(1) 
              FROM      [vip_ticketsub]
              WHERE     code = a.id
                        AND vipuser_id = @vipuser_id
            ) AS already_getnums,
            ( SELECT    CONVERT(varchar(100),MAX(cr_date), 23)
              FROM      [vip_ticketsub]
              WHERE     code = a.id
                        AND vipuser_id = @vipuser_id
            ) AS latest_getdate,
    --券有效日期
    CASE ISNULL(set_type,0) WHEN 1 THEN begdate ELSE GETDATE() END AS s_begdate,
	CASE ISNULL(set_type,0) WHEN 1 THEN enddate ELSE DATEADD(dd,useday-1,GETDATE()) END AS s_enddate
  FROM      vip_ticket a
  WHERE     a.id = @id;";
            // Single is used because the WHERE matches one template id.
            return db.Single(sql, new { vipuser_id, id });
        }
        /// <summary>
        /// 获取店铺关联信息
        /// </summary>
        /// <param name="vipuser_id"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbArray QueryTicketDpt(DbFactory db, string vipuser_id, string code)
        {
            // A row comes back only if the member's own depot is linked to this coupon code. An
            // empty result means no link, including when the member id matches no vip_user.
            string sql = @"
select a.code
from vip_ticket_depot a
where a.code=@code
and exists(select 1 from vip_user aa where aa.id=@vipuser_id and aa.depot_id=a.depot_id)
";
            return db.Query(sql, new { vipuser_id, code });
        }
        /// <summary>
        /// 会员领取优惠
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public Int32 insertTicketSub(DbFactory db,object obj)
        {
            // The obj properties are passed straight to Insert as the vip_ticketsub row.
            return db.Insert("vip_ticketsub",obj);
        }
        /// <summary>
        /// 优惠更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public Int32 updateTicket(DbFactory db, object obj, object where)
        {
            // obj carries the new column values and where selects the vip_ticket rows to change.
            return db.Update("vip_ticket", obj, where);
        }
        /// <summary>
        /// 获取可领取的优惠券信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="vipuser_id"></param>
        /// <returns></returns>
        public DbPageTable QueryTicketsInfo(DbBase db,DbPageTable pt,CloudParamEntity p,string vipuser_id)
        {
            StringBuilder s = new StringBuilder();
            // Uses the same claimability filters as GetTicketListByVipuserOpenid's counterpart
            // GetTicketList, but without the depot restriction and with the ticket type's dtype
            // and code added.
            s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id, a.[ticket_value],a.name, CONVERT(VARCHAR(100), a.[begdate], 23) AS begdate,
       CONVERT(VARCHAR(100), a.[enddate], 23) AS enddate,b.dtype AS ticket_typedtype,b.code AS ticket_typecode,
       b.name AS ticket_typename,ISNULL(a.min_spsums, 0) AS min_spsums
FROM vip_ticket a
LEFT JOIN vip_ticktype b ON a.ticktype_id = b.id
WHERE 1=1
AND a.states=1
AND a.d_type=0
AND a.by_weixin=1
AND ((a.ticket_nums=0) OR (a.ticket_nums<>0 AND a.ticket_nums>ISNULL(a.znums,0)))
--AND (CONVERT(varchar(100), GETDATE(), 23) BETWEEN CONVERT(varchar(100), a.[begdate], 23) AND CONVERT(varchar(100), a.[enddate], 23))
AND (CONVERT(varchar(100), GETDATE(), 23) <= CONVERT(varchar(100), a.[enddate], 23))
AND a.get_nums > (SELECT COUNT(1) FROM [vip_ticketsub] WHERE code = a.id AND vipuser_id = @vipuser_id) --是否超出每个会员得最大领用次数
AND NOT EXISTS(select 1 from vip_ticketsub where code=a.id AND a.by_dayget=0 AND (vipuser_id = @vipuser_id AND CONVERT(varchar(100),cr_date, 23) = CONVERT(varchar(100),GETDATE(), 23)))");

            pt.Sql = s.ToString();
            // PrimaryKey holds an ordering expression, so pages run from the highest ticket value
            // down.
            pt.PrimaryKey = "ticket_value desc";
            // db is cast to DbFactory because PageQuery is called on that type.
            return ((DbFactory)db).PageQuery(pt, new { vipuser_id, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }
        /// <summary>
        /// 获取会员优惠列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable QueryVipUserTicketInfo(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity((DbFactory)db);
            // The member is found by openid with TOP 1 and no ORDER BY, so if several vip_user
            // rows share an openid only one of them is used. The result goes into a temporary
            // table that the filtered query below reads.
            s.AppendLine(@"
SELECT a.states,CAST(a.id AS VARCHAR(50)) AS id,a.[value] AS ticket_value,
       c.name,CONVERT(VARCHAR(100),a.[begdate],23) AS begdate,
       CONVERT(VARCHAR(100),a.[enddate],23) AS enddate,
       b.dtype AS ticket_typedtype,b.code AS ticket_typecode,b.name AS ticket_typename,
       CASE WHEN CONVERT(VARCHAR(100),GETDATE(),23) 
            BETWEEN CONVERT(VARCHAR(100),a.[begdate],23) AND CONVERT(VARCHAR(100),a.[enddate],23) 
            THEN '1' ELSE '0' END AS 'statesDesc',a.cr_date,ISNULL(c.min_spsums, 0) AS min_spsums
INTO @@temptable
FROM vip_ticketsub AS a
LEFT JOIN vip_ticktype AS b ON a.ticktype_id = b.id
LEFT JOIN vip_ticket AS c ON c.id = a.code
WHERE a.vipuser_id = (SELECT top 1 id FROM vip_user WHERE weixin_openid = @filter_openid)");

            // Execute must run before the next query is built, because that query reads from
            // s.TableName.
            s.Execute((object)new { filter_openid = p.Get("weixin_openid").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });

            StringBuilder strSql = new StringBuilder();
            // WHERE 1 = 1 lets each filter below start with AND.
            strSql.AppendLine("SELECT * FROM " + s.TableName + " WHERE 1 = 1");
            
            // Type 0 keeps active coupons that are inside their date window. Any value other than
            // 0, 1 or 2 adds no filter and returns every claimed coupon.
            if (p.Get("filter_type").Value == "0")//待使用
            {
                strSql.AppendLine("AND states = 1 AND statesDesc = 1");
            }
            // Type 1 keeps states 9 whatever the dates are.
            if (p.Get("filter_type").Value == "1")//使用中
            {
                strSql.AppendLine("AND states = 9");
            }
            // Type 2 keeps every coupon outside its date window, whatever its states value.
            if (p.Get("filter_type").Value == "2")//已失效
            {
                strSql.AppendLine("AND statesDesc = 0");
            }
            pt.Sql = strSql.ToString();
            // Paging order matches the list above: states first, in-window coupons first, then the
            // newest claims, then higher values.
            pt.PrimaryKey = "states,statesDesc DESC,cr_date DESC,ticket_value DESC";
            return ((DbFactory)db).PageQuery(pt, new { filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value });
        }
    }
}

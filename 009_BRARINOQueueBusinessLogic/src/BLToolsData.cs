/*
 * Rebuilds the s_toolsdata snapshot used for the small-tools data. Each region runs one batch that
 * deletes every row of a single itemid and re-inserts fresh rows for it from one bill type,
 * stamping cr_date with the current time. Codes 1003xx store line-level rows (style, clothing,
 * price, quantity, date) limited to about the last two months. Codes 3000xx store one header row
 * per bill with its total znums and nulls in the line columns. No batch reads s_toolsdata, so none
 * depends on another's output.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Collections.Generic;
using System.Linq;

namespace BRARINO.Queue.BusinessLogic
{
    /// <summary>
    /// 小工具数据收集队列
    /// </summary>
    [ApiAttr("接口队列-小工具数据收集")]
    public class BLToolsData : BaseBusiness
    {
        [ApiAttr("queue.tools.data.get", "小工具数据收集")]
        public void GetData()
        {
            using (DbBase db = self.GetDbBase())
            {
                #region 入库计划
                // Confirmed inbound plans (sure > 0) not yet referenced by any u_indepot through
                // cz_id. The floor CAST(DateAdd(Month,-2,getdate()) AS DATE) is midnight on the
                // same day two months back, so a run on the 20th keeps bills from the 20th two
                // months earlier onward. The left joins keep a plan with no lines as one row with
                // null line columns.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=100301;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
select a.id,a.code,100301,a.depot_id,c.style_id,b.clothing_id,b.s_price,b.nums,a.sure_date,GETDATE()
from u_indepotplan a (NOLOCK)
left join u_indepotplansub b (NOLOCK) on a.id=b.code
LEFT JOIN u_indepotplanstyle c (NOLOCK) on c.code=a.id
where
a.sure>0 
AND not exists(select 1 from u_indepot aa where aa.cz_id=a.id)
AND a.sure_date>=CAST(DateAdd(Month,-2,getdate()) AS DATE)
");
                #endregion

                #region 入库单
                // Same shape as the plan batch, but for confirmed inbound bills themselves, with
                // no reference check.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=100305;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
select a.id,a.code,100305,a.depot_id,c.style_id,b.clothing_id,b.s_price,b.nums,a.sure_date,GETDATE()
from u_indepot a (NOLOCK)
left join u_indepotsub b (NOLOCK) on a.id=b.code
LEFT JOIN u_indepotstyle c (NOLOCK) on c.code=a.id
where
a.sure>0 
AND a.sure_date>=CAST(DateAdd(Month,-2,getdate()) AS DATE)
");
                #endregion

                #region 出库单
                // Confirmed outbound bills, with the same window and column mapping as the inbound
                // bills.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=100309;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
select a.id,a.code,100309,a.depot_id,c.style_id,b.clothing_id,b.s_price,b.nums,a.sure_date,GETDATE()
from u_outdepot a (NOLOCK)
left join u_outdepotsub b (NOLOCK) on a.id=b.code
LEFT JOIN u_outdepotstyle c (NOLOCK) on c.code=a.id
where
a.sure>0 
AND a.sure_date>=CAST(DateAdd(Month,-2,getdate()) AS DATE)
");
                #endregion

                #region 不用配货
                // Sales bills with bypick = 1 and states below 2, dated by the pick record's
                // tz_date and stored under setdepot_id. Because the date test is on the joined
                // u_sellpick row, a bill with no pick record has a null tz_date and is dropped
                // despite the left join.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=100313;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,100313,a.setdepot_id,c.style_id,b.clothing_id,b.s_price,b.nums,e.tz_date,GETDATE()
FROM dbo.u_sell a
LEFT JOIN u_sellsub b ON a.id=b.code
LEFT JOIN u_sellstyle c ON a.id=c.code
LEFT JOIN u_sellpick e ON a.id=e.code
WHERE bypick=1 and a.states < 2
AND e.tz_date>=CAST(DateAdd(Month,-2,getdate()) AS DATE)

");
                #endregion

                #region 不用配货_通知处理终端
                // Outgoing orders still at states 0, windowed on their own cr_date rather than a
                // confirmation date.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=100317;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,100317,a.depot_id,c.style_id,b.clothing_id,b.s_price,b.nums,a.cr_date,GETDATE()
FROM dbo.u_outindent a
LEFT JOIN u_outindentsub b ON a.id=b.code
LEFT JOIN u_outindentstyle c ON a.id=c.code
WHERE 1=1 
and a.states=0
AND a.cr_date>=CAST(DateAdd(Month,-2,getdate()) AS DATE)
");
                #endregion

                #region 出入货通知
                // Two halves share one code. Plans with d_type 0 count while no u_move references
                // them, and plans with d_type 1 count while no u_MSELL references them; since
                // d_type differs, no plan appears in both halves.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=100321;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
select a.id,a.code,100321,a.depot_id,c.style_id,b.clothing_id,b.s_price,b.nums,a.sure_date,GETDATE()
from u_moveplan a (NOLOCK)
left join u_moveplansub b (NOLOCK) on a.id=b.code
LEFT JOIN u_moveplanstyle c (NOLOCK) on c.code=a.id
where
a.sure>0 
AND a.d_type=0
AND not exists(select 1 from u_move aa where aa.cz_id=a.id)
AND a.sure_date>=CAST(DateAdd(Month,-2,getdate()) AS DATE)

UNION ALL

select a.id,a.code,100321,a.depot_id,c.style_id,b.clothing_id,b.s_price,b.nums,a.sure_date,GETDATE()
from u_moveplan a (NOLOCK)
left join u_moveplansub b (NOLOCK) on a.id=b.code
LEFT JOIN u_moveplanstyle c (NOLOCK) on c.code=a.id
where
a.sure>0 
AND a.d_type=1
AND not exists(select 1 from u_MSELL aa where aa.cz_id=a.id)
AND a.sure_date>=CAST(DateAdd(Month,-2,getdate()) AS DATE)

");
                #endregion

                #region 出入货通知_不用配/出库-处理终端
                // A subset of the 100313 selection: isnull(e.states,0) = 2 keeps only bills whose
                // pick record has states 2.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=100325;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,100325,a.setdepot_id,c.style_id,b.clothing_id,b.s_price,b.nums,e.tz_date,GETDATE()
FROM dbo.u_sell a
LEFT JOIN u_sellsub b ON a.id=b.code
LEFT JOIN u_sellstyle c ON a.id=c.code
LEFT JOIN u_sellpick e ON a.id=e.code
WHERE bypick=1 and a.states < 2 and isnull(e.states,0)=2
AND e.tz_date>=CAST(DateAdd(Month,-2,getdate()) AS DATE)

");
                #endregion

                #region 出入货通知_不用配/出库-处理终端
                // Header rows from view_form_depot_selljh with sure > 0 and states 0, with no date
                // window.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=300001;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,300001,a.depot_id,NULL,NULL,NULL,a.znums,NULL,GETDATE()
FROM [view_form_depot_selljh] a
WHERE 1=1
and a.sure > 0
and a.states = 0
");
                #endregion

                #region 调拨单
                // Confirmed transfer bills whose getstates is still 0; 300003 below applies the
                // same test to u_msell.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=300002;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,300002,a.depot_id,NULL,NULL,NULL,a.znums,NULL,GETDATE()
FROM  dbo.u_move a
WHERE  a.sure>0
and a.getstates=0
");
                #endregion

                #region 出库单
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=300003;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,300003,a.depot_id,NULL,NULL,NULL,a.znums,NULL,GETDATE()
FROM  dbo.u_msell a
WHERE  a.sure>0
and a.getstates=0
");
                #endregion

                #region 出入货通知调拨
                // 300004 and 300005 split confirmed move plans by d_type as 100321 does, but store
                // setdepot_id and the header total, with no date window.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=300004;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,300004,a.setdepot_id,NULL,NULL,NULL,a.znums,NULL,GETDATE()
FROM  dbo.u_moveplan a
WHERE  a.sure>0
and a.d_type=0
and not exists(select 1 from u_move aa where aa.cz_id=a.id)
");
                #endregion

                #region 出入货通知出库
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=300005;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,300005,a.setdepot_id,NULL,NULL,NULL,a.znums,NULL,GETDATE()
FROM  dbo.u_moveplan a
WHERE  a.sure>0
and a.d_type=1
and not exists(select 1 from u_msell aa where aa.cz_id=a.id)
");
                #endregion

                #region 出入货通知-处理终端
                // Confirmed requests with no u_outindentchk record yet. 300007 takes those that
                // have one whose id no u_outindentset references, so a request falls under at most
                // one of the two codes.
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=300006;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,300006,a.setdepot_id,NULL,NULL,NULL,a.znums,NULL,GETDATE()
FROM  dbo.u_outindentsq a
WHERE  a.sure>0
and not exists(select 1 from u_outindentchk aa where aa.cz_id=a.id)
");
                #endregion

                #region 出入货通知-处理终端(待出入货)
                db.Execute(@"
DELETE FROM s_toolsdata WHERE itemid=300007;

INSERT INTO s_toolsdata(billid,billcode,itemid,depot_id,style_id,clothing_id,s_price,nums,sure_date,cr_date)
SELECT a.id,a.code,300007,a.setdepot_id,NULL,NULL,NULL,a.znums,NULL,GETDATE()
FROM  dbo.u_outindentsq a
WHERE  a.sure>0
and exists(
    select 1 from u_outindentchk aa 
    where aa.cz_id=a.id 
    and not exists ( select 1 from u_outindentset bb where bb.cz_id=aa.id)
)
");
            }
            #endregion
        }
    }
}

/*
 * Data access for a batch job that moves VIP members between card types by spending rules and
 * records what each move changes. Getqueue reads an integer setting for the job from the platform
 * queue table in the master database. Sel_VipUserList runs one SQL batch that picks each active
 * member's upgrade or amount-based downgrade rule, totals their spending in that rule's window and
 * returns those who qualify. The other methods write the results back: member and card type,
 * points change rows, an up/downgrade log row and issued coupons, with getTicket supplying a
 * coupon's validity dates. The selected rows carry vipuser_id, vipcard_id, viptype_id and
 * toviptype_id, the same names the two type-update statements bind as parameters.
 */
using Cloud.Public;

namespace BRARINO.Queue.DataAccess
{
    /// <summary>
    /// Holds no fields; every method works only through the db object passed in, so the caller
    /// chooses which database each call reaches.
    /// </summary>
    public class DAVipUpOrDowngrade_HS
    {
        /// <summary>
        /// Returns one row holding api_params as an int, taking 100 when the stored value is NULL.
        /// </summary>
        public DbObject Getqueue(DbBase db)
        {
            // The table gets a three-part name built from the master database name, so it is read
            // from that database whatever database db is connected to.
            var masterDB = CloudHelper.MasterDB() + ".dbo.plat_api_queue";
            var fromSql = string.Format(@"
select TOP 1 
    CAST(cast(ISNULL(api_params,'100') AS VARCHAR(20)) AS int) AS api_params 
from {0} where api_code='business.vipuser.retail.upordowngrade_hs'
", masterDB);

            return db.QueryItem(fromSql);
        }

        /// <summary>
        /// Returns one row per active member (member, card and type states all 1) whose type has an
        /// active rule and who still qualifies, with the target type, ZJSock points change,
        /// ticket_id and comment, ordered by d_type then vipcode. It also inserts every counted
        /// retail line into vip_RetailListLog in log.Database, including lines of members dropped
        /// later; that insert is SELECT * with no column list, so the column order of
        /// #temp_XFList_hs, between id and cr_date, must match the log table. Each type's upgrade
        /// rule is the first by ShowOrder, then id, with s_type forced to 1.
        /// </summary>
        public DbArray Sel_VipUserList(DbBase db, DbLog log)
        {
            // SureBeginDate is now minus RetailDays, e.g. 30 days before the run; retail lines
            // with sure > 0 and sure_date from then to now are summed from fcalcsums into XFSums,
            // and members with no such lines keep 0. An upgrade stays only if XFSums >=
            // RetailSums, so 800 against 1000 is dropped. A downgrade is dropped only when XFSums
            // > 0 and >= RetailSums, so a member with no spend is still downgraded even when
            // RetailSums is 0. Downgrade ZJSock is minus the rule's points, capped at the balance:
            // VipNowSock 30 with retailcentem 50 gives -30, and retailcentem 0 gives 0.
            var fromsql = $@"
--获取符合升级或者降级规则的所有VIP卡类型
IF OBJECT_ID('tempdb..#vip_upsetlist_hs')<>0 DROP TABLE #vip_upsetlist_hs;
IF OBJECT_ID('tempdb..#vip_typeidgroup_hs')<>0 DROP TABLE #vip_typeidgroup_hs;

--declare @topNum int =1000;

--SELECT top 1
--    @topNum= CAST(cast(ISNULL(api_params,'1000') AS VARCHAR(100)) AS int)
--FROM {CloudHelper.MasterDB()}.dbo.plat_api_queue a where A.api_code = 'business.vipuser.retail.upordowngrade';

SELECT
	A.d_type, -- 0 升级,1 单笔升级,2 降级
	A.id AS vip_upsetid,
    A.[ShowOrder] ,
    A.[viptype_id] ,
    B.[code] AS viptype_code ,
    B.[name] AS viptype_name ,
    A.[toviptype_id] ,
    c.[code] AS toviptype_code ,
    c.[name] AS toviptype_name ,
    ISNULL(a.RetailDays,0) AS RetailDays,
    ISNULL(A.[RetailSums], 0) AS RetailSums ,
    ISNULL(A.[RetailEndSums], 0) AS RetailEndSums,
    ISNULL(A.RetailCentem,0) AS RetailCentem,
    ISNULL(A.ticket_id,0) as ticket_id,--赠送的券类型
    ISNULL(s_type,0) AS s_type  -- 降级判断方式：1:指定天数未消费，2：指定天数未达到金额
INTO #vip_upsetlist_hs 
FROM
    [dbo].[vip_upset] A
    INNER JOIN dbo.vip_type B ON A.viptype_id = B.id
    INNER JOIN dbo.vip_type c ON A.[toviptype_id] = c.id
WHERE 1=1
    AND A.[d_type] IN (0,2) --升级和降级
    AND ISNULL(A.[states], 0) = 1
ORDER BY
	A.[d_type],
    B.[code] ,
    A.[ShowOrder];

SELECT [viptype_id],MAX([viptype_code]) AS viptype_code INTO #vip_typeidgroup_hs FROM #vip_upsetlist_hs A GROUP BY A.[viptype_id];

--SELECT * FROM #vip_upsetlist_hs;
--SELECT * FROM #vip_typeidgroup_hs;

--获取所有符合的VIP列表
IF OBJECT_ID('tempdb..#vip_userlist_hs')<>0 DROP TABLE #vip_userlist_hs;

SELECT 
    --TOP (ISNULL(@topNum,1000))
    --TOP 45000
	vu.[id] AS vipuser_id,
	vc.[id] AS vipcard_id,
	vt.id AS vip_upsetid,
	DPT.[depotid],
    vu.[code],
    
    vu.[vipcode],
    CAST(-1 AS INT) AS d_type ,
    CAST(0 AS INT) AS s_type ,
    vu.[viptype_id],
    vt.[code] AS viptype_code,
    vt.[name] AS viptype_name,
    
    CAST(0 AS BIGINT) AS toviptype_id ,
    CAST(NULL AS VARCHAR(50)) AS toviptype_code,
    CAST(NULL AS VARCHAR(50)) AS toviptype_name,
    CAST(0 AS INT) AS RetailDays ,
    CAST(NULL AS NUMERIC(18,2)) AS RetailSums ,
    
    CAST(NULL AS NUMERIC(18,2)) AS RetailCentem ,
    CAST(0 AS INT) AS ShowOrder ,
    --CAST(0 AS BIT) AS sjSure ,
    --CAST(0 AS BIT) AS jjSure ,
    ISNULL(vu.[lastbuydate],'2010-01-01') AS lastbuydate, --最后消费时间
    ISNULL(vc.up_date,'2010-01-01') AS up_date, --最后升级时间
    --vu.[lastbuydate], --最后消费时间
    --vc.up_date, --最后升级时间
    CAST(NULL AS DATETIME) AS SureBeginDate , --升降级消费开始日期，如果是降级:s_type=1 按指定天数未消费判断,s_type=2 按指定天数内消费金额不足指定的金额
    CAST(0.00 AS NUMERIC(18,2)) AS XFSums ,--消费金额
    ISNULL(va.centum,0) AS VipNowSock, --会员当前积分
    CAST(0.00 AS NUMERIC(18,2)) AS ZJSock, --增减积分
    CAST(NULL AS VARCHAR(50)) AS jf_code,
    CAST(0 AS BIGINT) AS ticket_id,  --赠送的券类型
    CAST(NULL AS VARCHAR(2000)) AS comment 
INTO #vip_userlist_hs
FROM
    [dbo].[vip_user] vu
    INNER JOIN [dbo].[vip_cardvip] vc ON vu.vipcard_id = vc.id
    INNER JOIN dbo.vip_type vt ON vu.viptype_id=vt.id
    LEFT JOIN vip_account va ON vu.[id]=va.[vipuser_id]
	LEFT JOIN [dbo].[b_depot] DPT ON vu.[depot_id]=DPT.ID
	INNER JOIN #vip_typeidgroup_hs vtp ON vu.[viptype_id]=vtp.[viptype_id]
WHERE 1=1
    AND ISNULL(vu.[states],0)=1
    AND ISNULL(vc.[states],0)=1
    AND ISNULL(vt.[states],0)=1
ORDER BY ISNULL(vc.up_date,ISNULL(vu.[lastbuydate],'2010-01-01'));

--SELECT * FROM #vip_userlist_hs;

--获取符合升级规则的VIP
--1.当前时间往前倒推指定天数，这段时间范围内，VIP的消费金额达到设定的金额就升级

UPDATE A 
SET A.d_type=B.d_type,
	a.[s_type]=1,
	A.toviptype_id=B.toviptype_id,
	A.toviptype_code=B.toviptype_code,
	A.[toviptype_name]=B.[toviptype_name],
	A.RetailDays=B.RetailDays,
	A.retailsums=B.retailsums,
	A.retailcentem=B.retailcentem,
	A.showorder=B.showorder,
	A.[SureBeginDate]=GETDATE()-ISNULL(B.retaildays,0),--指定天数是否达到金额
    a.ZJSock=B.retailcentem,
    A.ticket_id=B.ticket_id
FROM #vip_userlist_hs A 
	INNER JOIN #vip_upsetlist_hs B ON A.[viptype_id] = B.[viptype_id]
WHERE 1=1
	AND B.[d_type]=0
	AND B.vip_upsetid = (SELECT TOP 1 C.vip_upsetid FROM #vip_upsetlist_hs C WHERE C.[viptype_id]=B.[viptype_id] AND C.[d_type]=0 ORDER BY C.[ShowOrder], C.vip_upsetid);

--SELECT * FROM #vip_userlist_hs A WHERE A.[d_type]=0;

/*
s_type=2 指定天数未达到金额
1.当前时间往前倒推指定天数，这段时间范围内，VIP的消费金额没达到设定的金额就降级
*/

--指定天数未达到金额
UPDATE A 
SET A.d_type=B.d_type,
	A.s_type=ISNULL(B.s_type,0),
	A.toviptype_id=B.toviptype_id,
	A.toviptype_code=B.toviptype_code,
	A.[toviptype_name]=B.[toviptype_name],
	A.RetailDays=B.RetailDays,
	A.retailsums=B.retailsums,
	A.retailcentem=B.retailcentem,
	A.showorder=B.showorder,
	A.[SureBeginDate]=GETDATE()-ISNULL(B.retaildays,0),--s_type=2 指定天数未达到金额
	a.ZJSock= -1*(CASE WHEN ISNULL(b.retailcentem,0)=0 THEN 0 
                    WHEN (A.VipNowSock-b.retailcentem)<0 THEN A.VipNowSock 
                    ELSE b.retailcentem END )	--如果不扣积分，则默认扣0，如果需要扣并且不够扣减，则有多少扣多少		  
FROM #vip_userlist_hs A 
	INNER JOIN #vip_upsetlist_hs B ON A.[viptype_id] = B.[viptype_id]
WHERE 1=1
	AND B.[d_type]=2
	AND b.[s_type]=2
	--AND ISNULL(A.[lastbuydate],'')!=''
	--AND DATEDIFF(DAY,A.[lastbuydate],GETDATE())>B.retaildays
	AND (A.[d_type]<0 OR A.ShowOrder > B.ShowOrder); --满足多个规则，取序号在前的(序号小的)

--清除无效数据
DELETE FROM #vip_userlist_hs WHERE [d_type]<0;
DELETE FROM #vip_userlist_hs WHERE [s_type]=0;

--SELECT * FROM #vip_userlist_hs A ORDER BY a.[d_type];
--RETURN;

--获取和更新每一位VIP的消费总金额
IF OBJECT_ID('tempdb..#temp_XFList_hs')<>0 drop table #temp_XFList_hs;	
IF OBJECT_ID('tempdb..#temp_XFSums_hs')<>0 drop table #temp_XFSums_hs;	

SELECT
    A.vipuser_id ,
    A.[code] AS retail_code,
    B.[clothing_id],
    B.[style_code],
    B.[nums],
    b.fcalcsums,
    vu.[SureBeginDate],
    vu.[lastbuydate]
    --SUM(b.nums * s_price) AS spsums ,
    --SUM(b.fcalcsums) AS XFSums
INTO #temp_XFList_hs
FROM
    view_u_retail A
    INNER JOIN dbo.view_u_retailsub b ON A.id = b.code
    INNER JOIN #vip_userlist_hs vu ON A.vipuser_id=vu.[vipuser_id]
WHERE 1=1
    AND A.sure > 0 
    AND ISNULL(A.vipuser_id, 0) != 0
    --AND vu.[d_type] >-1
    AND A.[sure_date]>=vu.[SureBeginDate]
	AND A.[sure_date]<=GETDATE() -- s_type=2 指定天数未达到金额
--GROUP BY
--    A.[vipuser_id]
ORDER BY
    A.[vipuser_id];

--记录会员消费明细日志
INSERT INTO {log.Database}..vip_RetailListLog
SELECT [dbo].[func_id]() AS id,*,GETDATE() AS cr_date FROM #temp_XFList_hs A 
--WHERE NOT EXISTS(SELECT 1 FROM {log.Database}..vip_RetailListLog B WHERE A.[vipuser_id]=B.[vipuser_id] AND A.[retail_code]=B.retail_code AND A.[clothing_id]=B.[clothing_id])
ORDER BY A.[vipuser_id],A.retail_code;

--汇总会员消费金额    
SELECT vipuser_id,SUM([fcalcsums]) AS XFSums INTO #temp_XFSums_hs FROM #temp_XFList_hs A GROUP BY A.[vipuser_id];    

--更新会员时间段内消费金额
UPDATE A
SET A.[XFSums]=B.[XFSums]
FROM #vip_userlist_hs A INNER JOIN #temp_XFSums_hs B ON A.[vipuser_id]=B.[vipuser_id]

--SELECT * FROM #vip_userlist_hs A WHERE A.d_type=2 ORDER BY a.[d_type];
--RETURN;

--清除升级总金额不足的VIP
DELETE FROM #vip_userlist_hs WHERE ISNULL([XFSums],0)<ISNULL([RetailSums],0) AND [d_type]=0;

--清除消费总金额无需降级的VIP：1.消费金额大于或等于设定的达标金额    2.消费金额必须大于0(存在设置【指定金额】为0的情况)    
--s_type 1:指定天数未消费，2：指定天数未达到金额
DELETE FROM #vip_userlist_hs WHERE ISNULL([XFSums],0)>0 AND ISNULL([XFSums],0)>=ISNULL([RetailSums],0) AND [d_type]=2 AND s_type=2;

UPDATE a 
SET a.comment= '累计消费金额:' + CONVERT(VARCHAR(20), ISNULL(A.[XFSums], 0)) + ',升级方案编号:' + CONVERT(VARCHAR(100), A.[vip_upsetid]) + ',会员原卡类型:' + A.viptype_code + ',升级后卡类型:' + A.toviptype_code + ',增加积分:' + CONVERT(VARCHAR(50), A.ZJSock )
FROM #vip_userlist_hs a 
WHERE A.[d_type]=0 ;

--UPDATE a 
--SET a.comment= '指定天数:' + CONVERT(VARCHAR(20), ISNULL(A.RetailDays, 0)) + '天内未消费,降级方案编号:' + CONVERT(VARCHAR(100), A.[vip_upsetid]) + ',会员原卡类型:' + A.viptype_code + ',降级后卡类型:' + A.toviptype_code + ',扣减积分:' + CONVERT(VARCHAR(50), A.ZJSock ) + ',降级计算方式:' + (CASE [s_type] WHEN 1 THEN '指定天数未消费' WHEN 2 THEN '指定天数未达到金额' ELSE '无' END) 
--FROM #vip_userlist_hs a 
--WHERE A.[d_type] >0 AND A.s_type=1;

UPDATE a 
SET a.comment= '指定天数:' + CONVERT(VARCHAR(20), ISNULL(A.RetailDays, 0)) + '天内累计消费金额:' + CONVERT(VARCHAR(20), ISNULL(A.[XFSums], 0)) + ',降级方案编号:' + CONVERT(VARCHAR(100), A.[vip_upsetid]) + ',会员原卡类型:' + A.viptype_code + ',降级后卡类型:' + A.toviptype_code + ',扣减积分:' + CONVERT(VARCHAR(50), A.ZJSock ) + ',降级计算方式:' + (CASE [s_type] WHEN 1 THEN '指定天数未消费' WHEN 2 THEN '指定天数未达到金额' ELSE '无' END) 
FROM #vip_userlist_hs a 
WHERE A.[d_type] >0 AND A.s_type=2;

SELECT
    *
FROM
    #vip_userlist_hs A
ORDER BY
    A.[d_type] ,
    A.[vipcode];
";

            // Runs one batch: upgrade rules (d_type 0) and amount-based downgrade rules (d_type 2,
            // s_type 2) only. A member with no upgrade row gets the d_type 2 row; otherwise only
            // when their ShowOrder, set by the upgrade update, exceeds the rule's, so an upgrade
            // rule can be displaced by a
            // downgrade rule with a lower ShowOrder. Rows left at d_type -1 or s_type 0 are
            // dropped before totals are computed.
            return db.Query(fromsql);
        }


        public void edit_vip_user(DbBase db,object data)
        {
            db.Execute(@"UPDATE vip_user SET viptype_id=@toviptype_id,uplevel_date=@update_date,update_date=@update_date,update_name=@update_name WHERE id=@vipuser_id AND viptype_id=@viptype_id ",data);
        }

        /// <summary>
        /// The same viptype_id guard applies to the card; data must also carry up_date, up_name,
        /// comment and vipcard_id.
        /// </summary>
        public void edit_vip_cardvip(DbBase db, object data)
        {
            db.Execute(@"UPDATE vip_cardvip SET viptype_id=@toviptype_id,up_date=@up_date,up_name=@up_name,comment=@comment WHERE id=@vipcard_id AND viptype_id=@viptype_id ", data);
        }

        /// <summary>
        /// This helper and the ones below fix only the table name; the columns written depend on
        /// the members of data (and of where, for edit_jfchange_status) as db maps them.
        /// </summary>
        public void add_jfchange(DbBase db, object data)
        {
            db.Insert("vip_jfchange", data);
        }

        public void add_jfchangeSub(DbBase db,object data)
        {
            db.Insert("vip_jfchangesub", data);
        }

        /// <summary>
        /// Takes a DbLog rather than a DbBase, so this row goes through the log object, as the
        /// retail detail log in Sel_VipUserList targets log.Database.
        /// </summary>
        public void add_vip_UpOrDowngradeLog(DbLog db, object data)
        {
            db.Insert("vip_UpOrDowngradeLog", data);
        }

        public void edit_jfchange_status(DbBase db,object data,object where)
        {
            db.Update("vip_jfchange", data, where);
        }

      

        //赠送优惠券-----------------------start
        /// <summary>
        /// 读取发放的优惠券
        /// </summary>
        /// <param name="ticket_id">优惠券编号</param>
        /// <returns></returns>
        public DbObject getTicket(DbBase db, string ticket_id)
        {
            // A set_type of 0 or NULL means relative validity: s_begdate is today and s_enddate is
            // today plus useday - 1, so useday 30 covers 30 days counting today. Any other
            // set_type uses the stored begdate and enddate. Both are cast to DATE, which drops the
            // time of day. Because of the inner join, a coupon whose ticktype_id matches no
            // vip_ticktype row returns no row.
            string fromSql = @"
SELECT
	t2.*,
	t3.tick_shut,
	CAST(CASE ISNULL(t2.set_type,0) WHEN 0 THEN GETDATE() ELSE t2.begdate END AS DATE) AS s_begdate,
	CAST(CASE ISNULL(t2.set_type,0) WHEN 0 THEN DATEADD(dd,t2.useday-1,GETDATE()) ELSE t2.enddate END AS DATE) AS s_enddate
FROM  vip_ticket AS t2
      INNER JOIN vip_ticktype t3 ON t2.ticktype_id = t3.id
WHERE t2.id = @ticket_id";
            return db.QueryItem(fromSql, new { ticket_id = ticket_id });
        }

        /// <summary>
        /// 发放优惠券
        /// </summary>
        public void insertTicketSub(DbFactory db, object data)
        {
            // Takes a DbFactory, unlike the DbBase of the other write methods.
            db.Insert("vip_ticketsub", data);
        }
        //赠送优惠券-----------------------end
    }
}

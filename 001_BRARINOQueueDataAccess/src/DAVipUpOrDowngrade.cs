/*
 * Data access for automatic VIP card upgrades and downgrades. Sel_VipUserList runs one SQL batch
 * that matches active members against the active upgrade (d_type 0) and downgrade (d_type 2) rules
 * for their card type. It then totals each member's retail spending in a time window and returns
 * the members who qualify, each with a target type, a point change, a coupon type and a readable
 * comment. The other methods each write one kind of result: the new type on vip_user and
 * vip_cardvip, point-change documents, a vip_UpOrDowngradeLog row and vip_ticketsub rows.
 * getTicket reads a coupon type together with its computed validity dates. Every method except
 * insertTicketSub, which already takes a DbFactory, casts its DbBase or DbLog argument to
 * Cloud.Public.DbFactory.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public;
namespace BRARINO.Queue.DataAccess
{
    /// <summary>
    /// 数据层：VIP自动升降级
    /// </summary>
    public class DAVipUpOrDowngrade
    {
        #region 数据访问自定义
        /// <summary>
        /// 获取数据采集量
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public Cloud.Public.DbObject Getqueue(Cloud.Public.DbBase db)
        {
            // Reads api_params from the first plat_api_queue row with the upgrade/downgrade api
            // code, in the database named by CloudHelper.MasterDB(). A NULL api_params becomes
            // '100' before the two casts. Text that is not an integer makes SQL Server raise a
            // conversion error instead of falling back to that default.
            string sql = string.Format(@"select TOP 1  CAST(cast(ISNULL(api_params,'100') AS VARCHAR(20)) AS int) AS api_params from {0} where api_code='business.vipuser.retail.upordowngrade'", CloudHelper.MasterDB() + ".dbo.plat_api_queue");
            // The DbBase argument must actually be a DbFactory; any other subtype makes this cast
            // throw InvalidCastException. The single returned column is named api_params.
            return ((Cloud.Public.DbFactory)db).QueryItem(sql);
        }

        /// <summary>
        /// VIP自动升降级
        /// </summary>
        /// <param name="db">目标数据库</param>
        /// <param name="log">日志数据库</param>
        /// <returns></returns>
        public Cloud.Public.DbArray Sel_VipUserList(Cloud.Public.DbBase db, DbLog log)
        {
            // In the batch, #vip_upsetlist holds the active d_type 0 and 2 rules, and
            // #vip_userlist holds active members whose card type has such a rule, each starting at
            // d_type -1. An upgrade matches when the last purchase is at most RetailDays old,
            // choosing the lowest ShowOrder and then the lowest rule id, and it grants
            // RetailCentem points. A downgrade needs more than RetailDays without a purchase for
            // s_type 1, and has no day test for s_type 2. It replaces only rows that are unmatched
            // or that hold a larger ShowOrder. Its ZJSock is minus the smaller of RetailCentem and
            // the member's current points, so 30 points against 50 gives -30. Unmatched rows are
            // then deleted.
            string sql = @"
--获取符合升级或者降级规则的所有VIP卡类型
IF OBJECT_ID('tempdb..#vip_upsetlist')<>0 DROP TABLE #vip_upsetlist;
IF OBJECT_ID('tempdb..#vip_typeidgroup')<>0 DROP TABLE #vip_typeidgroup;

--declare @topNum int =1000;

--SELECT top 1
--    @topNum= CAST(cast(ISNULL(api_params,'1000') AS VARCHAR(100)) AS int)
--FROM " + CloudHelper.MasterDB() + @".dbo.plat_api_queue a where A.api_code = 'business.vipuser.retail.upordowngrade';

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
INTO #vip_upsetlist 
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

SELECT [viptype_id],MAX([viptype_code]) AS viptype_code INTO #vip_typeidgroup FROM #vip_upsetlist A GROUP BY A.[viptype_id];

--SELECT * FROM #vip_upsetlist;
--SELECT * FROM #vip_typeidgroup;

--获取所有符合的VIP列表
IF OBJECT_ID('tempdb..#vip_userlist')<>0 DROP TABLE #vip_userlist;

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
INTO #vip_userlist
FROM
    [dbo].[vip_user] vu
    INNER JOIN [dbo].[vip_cardvip] vc ON vu.vipcard_id = vc.id
    INNER JOIN dbo.vip_type vt ON vu.viptype_id=vt.id
    LEFT JOIN vip_account va ON vu.[id]=va.[vipuser_id]
	LEFT JOIN [dbo].[b_depot] DPT ON vu.[depot_id]=DPT.ID
	INNER JOIN #vip_typeidgroup vtp ON vu.[viptype_id]=vtp.[viptype_id]
WHERE 1=1
    AND ISNULL(vu.[states],0)=1
    AND ISNULL(vc.[states],0)=1
    AND ISNULL(vt.[states],0)=1
ORDER BY ISNULL(vc.up_date,ISNULL(vu.[lastbuydate],'2010-01-01'));

--SELECT * FROM #vip_userlist;

--获取符合升级规则的VIP
--1.取VIP最后消费日期与今天进行对比，如果小于等于【消费天数】，则进行升级判断。
--2.根据设置的天数计算消费起始日期，如果消费起始日期>=最后升级日期 取：消费起始日期，否则取：最后升级日期

--SELECT
--    A.*,
--    B.retaildays,
--    (CASE WHEN (A.[lastbuydate] - B.retaildays) >= A.up_date
--		  THEN (A.[lastbuydate] - B.retaildays) 
--		  ELSE A.up_date END) AS SureBeginDate
--FROM
--    #vip_userlist A
--    INNER JOIN #vip_upsetlist B ON A.[viptype_id] = B.[viptype_id]
--WHERE 1=1
--	AND B.[d_type]=0
--	AND DATEDIFF(DAY,A.[lastbuydate],GETDATE())<=B.retaildays;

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
	A.[SureBeginDate]=(CASE WHEN (A.[lastbuydate] - B.retaildays) >= A.up_date
							  THEN (A.[lastbuydate] - B.retaildays) 
							  ELSE A.up_date END),
    a.ZJSock=B.retailcentem,
    A.ticket_id=B.ticket_id
FROM #vip_userlist A 
	INNER JOIN #vip_upsetlist B ON A.[viptype_id] = B.[viptype_id]
WHERE 1=1
	AND B.[d_type]=0
	--AND ISNULL(A.[lastbuydate],'')!=''
	AND DATEDIFF(DAY,A.[lastbuydate],GETDATE())<=B.retaildays
	AND B.vip_upsetid = (SELECT TOP 1 C.vip_upsetid FROM #vip_upsetlist C WHERE C.[viptype_id] = B.[viptype_id] AND C.[d_type]=0 AND DATEDIFF(DAY,A.[lastbuydate],GETDATE())<=C.retaildays ORDER BY C.[ShowOrder], C.vip_upsetid); --满足多个规则，取序号在前的(序号小的)

--SELECT * FROM #vip_userlist A WHERE A.[d_type]=0;

--2019-11-27 更新：获取符合降级规则的VIP
/*
s_type=1 按指定天数未消费
1.取VIP最后消费日期与今天进行对比，如果大于【消费天数】，则进行降级判断。
2.根据设置的天数计算消费起始日期，如果消费起始日期>=最后升级日期 取：消费起始日期，否则取：最后升级日期

s_type=2 指定天数未达到金额
1.当前时间往前倒推指定天数，这段时间范围内，VIP的消费金额没达到设定的金额就降级
*/

--SELECT
--    A.*,
--    B.retaildays,
--    (CASE WHEN (A.[lastbuydate] - B.retaildays) >= A.up_date
--		  THEN (A.[lastbuydate] - B.retaildays) 
--		  ELSE A.up_date END) AS SureBeginDate
--FROM
--    #vip_userlist A
--    INNER JOIN #vip_upsetlist B ON A.[viptype_id] = B.[viptype_id]
--WHERE 1=1
--	AND B.[d_type]=2
--	AND DATEDIFF(DAY,A.[lastbuydate],GETDATE())>B.retaildays;

--按指定天数未消费
UPDATE A 
SET A.d_type=B.d_type,
	A.s_type=B.s_type,
	A.toviptype_id=B.toviptype_id,
	A.toviptype_code=B.toviptype_code,
	A.[toviptype_name]=B.[toviptype_name],
	A.RetailDays=B.RetailDays,
	A.retailsums=B.retailsums,
	A.retailcentem=B.retailcentem,
	A.showorder=B.showorder,
	A.[SureBeginDate]=(CASE WHEN (A.[lastbuydate] - B.retaildays) >= A.up_date
							  THEN (A.[lastbuydate] - B.retaildays) 
							  ELSE A.up_date END),--s_type=1 按指定天数未消费
	a.ZJSock= -1*(CASE WHEN ISNULL(b.retailcentem,0)=0 THEN 0 
                       WHEN (A.VipNowSock-b.retailcentem)<0 THEN A.VipNowSock 
                       ELSE b.retailcentem END )	--如果不扣积分，则默认扣0，如果需要扣并且不够扣减，则有多少扣多少					  
FROM #vip_userlist A 
	INNER JOIN #vip_upsetlist B ON A.[viptype_id] = B.[viptype_id]
WHERE 1=1
	AND B.[d_type]=2
	AND b.[s_type]=1
	--AND ISNULL(A.[lastbuydate],'')!=''
	AND (A.d_type<0 OR A.ShowOrder > B.ShowOrder) --满足多个规则，取序号在前的(序号小的)
	AND DATEDIFF(DAY,A.[lastbuydate],GETDATE())>B.retaildays;

--指定天数未达到金额
UPDATE A 
SET A.d_type=B.d_type,
	A.s_type=B.s_type,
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
FROM #vip_userlist A 
	INNER JOIN #vip_upsetlist B ON A.[viptype_id] = B.[viptype_id]
WHERE 1=1
	AND B.[d_type]=2
	AND b.[s_type]=2
	--AND ISNULL(A.[lastbuydate],'')!=''
	--AND DATEDIFF(DAY,A.[lastbuydate],GETDATE())>B.retaildays
	AND (A.d_type<0 OR A.ShowOrder > B.ShowOrder); --满足多个规则，取序号在前的(序号小的)

--清除无效数据
DELETE FROM #vip_userlist WHERE [d_type]<0;
DELETE FROM #vip_userlist WHERE [s_type]=0;
--SELECT * FROM #vip_userlist A ORDER BY a.[d_type];

--获取和更新每一位VIP的消费总金额
IF OBJECT_ID('tempdb..#temp_XFList')<>0 drop table #temp_XFList;	
IF OBJECT_ID('tempdb..#temp_XFSums')<>0 drop table #temp_XFSums;	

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
INTO #temp_XFList
FROM
    view_u_retail A
    INNER JOIN dbo.view_u_retailsub b ON A.id = b.code
    INNER JOIN #vip_userlist vu ON A.vipuser_id=vu.[vipuser_id]
WHERE 1=1
    AND A.sure > 0 
    AND ISNULL(A.vipuser_id, 0) != 0
    --AND vu.[d_type] >-1
    AND A.[sure_date]>=vu.[SureBeginDate]
	AND A.[sure_date]<=(CASE WHEN vu.[s_type]=1 THEN vu.[lastbuydate] ELSE GETDATE() end)  --s_type=1 指定天数未消费,s_type=2 指定天数未达到金额
--GROUP BY
--    A.[vipuser_id]
ORDER BY
    A.[vipuser_id];

--记录会员消费明细日志
INSERT INTO " + ((Cloud.Public.DbFactory)log).Database + @"..vip_RetailListLog
SELECT [dbo].[func_id]() AS id,*,GETDATE() AS cr_date FROM #temp_XFList A 
--WHERE NOT EXISTS(SELECT 1 FROM " + ((Cloud.Public.DbFactory)log).Database + @"..vip_RetailListLog B WHERE A.[vipuser_id]=B.[vipuser_id] AND A.[retail_code]=B.retail_code AND A.[clothing_id]=B.[clothing_id])
ORDER BY A.[vipuser_id],A.retail_code;

--汇总会员消费金额    
SELECT vipuser_id,SUM([fcalcsums]) AS XFSums INTO #temp_XFSums FROM #temp_XFList A GROUP BY A.[vipuser_id];    

--更新会员时间段内消费金额
UPDATE A
SET A.[XFSums]=B.[XFSums]
FROM #vip_userlist A INNER JOIN #temp_XFSums B ON A.[vipuser_id]=B.[vipuser_id]

--清除升级总金额不足的VIP
DELETE FROM #vip_userlist WHERE ISNULL([XFSums],0)<ISNULL([RetailSums],0) AND [d_type]=0;

--清除消费总金额无需降级的VIP：1.消费金额大于或等于设定的达标金额    2.消费金额必须大于0(存在设置【指定金额】为0的情况)    
--s_type 1:指定天数未消费，2：指定天数未达到金额
DELETE FROM #vip_userlist WHERE ISNULL([XFSums],0)>0 AND ISNULL([XFSums],0)>=ISNULL([RetailSums],0) AND [d_type]=2 AND s_type=2;

--记录日志
--INSERT INTO " + ((Cloud.Public.DbFactory)log).Database + @"..vip_UpOrDowngradeLog
--SELECT [dbo].[func_id]() AS id,*,0 AS sure,NULL AS sure_date,NULL AS sure_name,GETDATE() AS cr_date FROM #vip_userlist A ORDER BY a.[d_type],A.[vipcode];
--SELECT * FROM " + ((Cloud.Public.DbFactory)log).Database + @"..vip_UpOrDowngradeLog;

UPDATE a 
SET a.comment= '累计消费金额:' + CONVERT(VARCHAR(20), ISNULL(A.[XFSums], 0)) + ',升级方案编号:' + CONVERT(VARCHAR(100), A.[vip_upsetid]) + ',会员原卡类型:' + A.viptype_code + ',升级后卡类型:' + A.toviptype_code + ',增加积分:' + CONVERT(VARCHAR(50), A.ZJSock )
FROM #vip_userlist a 
WHERE A.[d_type]=0 ;

UPDATE a 
SET a.comment= '指定天数:' + CONVERT(VARCHAR(20), ISNULL(A.RetailDays, 0)) + '天内未消费,降级方案编号:' + CONVERT(VARCHAR(100), A.[vip_upsetid]) + ',会员原卡类型:' + A.viptype_code + ',降级后卡类型:' + A.toviptype_code + ',扣减积分:' + CONVERT(VARCHAR(50), A.ZJSock ) + ',降级计算方式:' + (CASE [s_type] WHEN 1 THEN '指定天数未消费' WHEN 2 THEN '指定天数未达到金额' ELSE '无' END) 
FROM #vip_userlist a 
WHERE A.[d_type] >0 AND A.s_type=1;

UPDATE a 
SET a.comment= '指定天数:' + CONVERT(VARCHAR(20), ISNULL(A.RetailDays, 0)) + '天内累计消费金额:' + CONVERT(VARCHAR(20), ISNULL(A.[XFSums], 0)) + ',降级方案编号:' + CONVERT(VARCHAR(100), A.[vip_upsetid]) + ',会员原卡类型:' + A.viptype_code + ',降级后卡类型:' + A.toviptype_code + ',扣减积分:' + CONVERT(VARCHAR(50), A.ZJSock ) + ',降级计算方式:' + (CASE [s_type] WHEN 1 THEN '指定天数未消费' WHEN 2 THEN '指定天数未达到金额' ELSE '无' END) 
FROM #vip_userlist a 
WHERE A.[d_type] >0 AND A.s_type=2;

--SELECT
--    * ,
--    (CASE WHEN A.[d_type]=0 
--		  THEN '累计消费金额:' + CONVERT(VARCHAR(20), ISNULL(A.[XFSums], 0)) + ',升级方案编号:' + CONVERT(VARCHAR(100), A.[vip_upsetid]) + ',会员原卡类型:' + A.viptype_code + ',升级后卡类型:' + A.toviptype_code + ',增加积分:' + CONVERT(VARCHAR(50), A.ZJSock )
--		  ELSE '累计消费金额:' + CONVERT(VARCHAR(20), ISNULL(A.[XFSums], 0)) + ',降级方案编号:' + CONVERT(VARCHAR(100), A.[vip_upsetid]) + ',会员原卡类型:' + A.viptype_code + ',降级后卡类型:' + A.toviptype_code + ',扣减积分:' + CONVERT(VARCHAR(50), A.ZJSock ) + ',降级计算方式:' + (CASE [s_type] WHEN 1 THEN '指定天数未消费' WHEN 2 THEN '指定天数未达到金额' ELSE '无' END) END) AS comment
--FROM
--    #vip_userlist A
--ORDER BY
--    A.[d_type] ,
--    A.[vipcode];

SELECT
    *
FROM
    #vip_userlist A
ORDER BY
    A.[d_type] ,
    A.[vipcode];
";
            // SureBeginDate is the later of two dates: the last purchase minus RetailDays, and the
            // last upgrade date. For example, a last purchase on day 100 with RetailDays 30 and an
            // upgrade on day 80 gives day 80. For s_type 2 it is now minus RetailDays. Sales lines
            // with sure > 0, dated from SureBeginDate up to the last purchase (s_type 1) or now
            // (s_type 2), are logged to vip_RetailListLog in the log database, with an id first
            // and cr_date last. They are then summed into XFSums. Upgrades whose XFSums is below
            // RetailSums are dropped. s_type 2 downgrades are dropped when a positive XFSums
            // reaches RetailSums, so zero spending against a zero target still downgrades.
            return ((Cloud.Public.DbFactory)db).Query(sql);
        }

        /// <summary>
        /// 更新会员升级返回对应的新类型
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void edit_vip_user(DbBase db, object data)
        {
            // Moves the member to the target type and sets both uplevel_date and update_date from
            // @update_date. The viptype_id = @viptype_id condition makes this a no-op when the
            // member's type no longer equals the type the list was built from, so a member who has
            // already been moved is not moved again. The data object must supply toviptype_id,
            // update_date, update_name, vipuser_id and viptype_id.
            string sql = @"UPDATE vip_user SET viptype_id=@toviptype_id,uplevel_date=@update_date,update_date=@update_date,update_name=@update_name WHERE id=@vipuser_id AND viptype_id=@viptype_id ";
            ((Cloud.Public.DbFactory)db).Execute(sql, data);
        }

        /// <summary>
        /// 更新VIP卡升级返回对应的新类型
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void edit_vip_cardvip(DbBase db, object data)
        {
            // Card-side counterpart of edit_vip_user, guarded in the same way by the card's
            // current viptype_id. It also records the operator and comment. The up_date written
            // here is the last upgrade date that Sel_VipUserList reads when it computes
            // SureBeginDate.
            string sql = @"UPDATE vip_cardvip SET viptype_id=@toviptype_id,up_date=@up_date,up_name=@up_name,comment=@comment WHERE id=@vipcard_id AND viptype_id=@viptype_id ";
            ((Cloud.Public.DbFactory)db).Execute(sql, data);
        }
        /// <summary>
        /// 新增积分变动单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add_jfchange(DbBase db, object data)
        {
            ((Cloud.Public.DbFactory)db).Insert("vip_jfchange", data);
        }

        /// <summary>
        /// 新增积分变动单-明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add_jfchangeSub(DbBase db, object data)
        {
            ((Cloud.Public.DbFactory)db).Insert("vip_jfchangesub", data);
        }

        /// <summary>
        /// 增加VIP自动升降记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add_vip_UpOrDowngradeLog(DbLog db, object data)
        {
            ((Cloud.Public.DbFactory)db).Insert("vip_UpOrDowngradeLog", data);
        }

        /// <summary>
        /// 积分变动单审核
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void edit_jfchange_status(DbBase db, object data, object where)
        {
            ((Cloud.Public.DbFactory)db).Update("vip_jfchange", data, where);
        }

        /// <summary>
        /// 获取券类型
        /// </summary>
        /// <param name="db"></param>
        /// <param name="ticket_id"></param>
        /// <returns></returns>
        public Cloud.Public.DbObject getTicket(DbBase db, string ticket_id)
        {
            // s_begdate and s_enddate give the coupon's validity period. For set_type 0 or NULL,
            // the period runs from today for useday days counting today, so useday 30 ends 29 days
            // after today. Otherwise the stored begdate and enddate apply. The CAST to DATE drops
            // the time of day. The inner join to vip_ticktype supplies tick_shut, so a coupon
            // whose ticktype_id has no vip_ticktype row yields no row.
            string sql = @"
SELECT
	t2.*,
	t3.tick_shut,
	CAST(CASE ISNULL(t2.set_type,0) WHEN 0 THEN GETDATE() ELSE t2.begdate END AS DATE) AS s_begdate,
	CAST(CASE ISNULL(t2.set_type,0) WHEN 0 THEN DATEADD(dd,t2.useday-1,GETDATE()) ELSE t2.enddate END AS DATE) AS s_enddate
FROM  vip_ticket AS t2
      INNER JOIN vip_ticktype t3 ON t2.ticktype_id = t3.id
WHERE t2.id = @ticket_id";
            // The anonymous object's ticket_id member supplies @ticket_id, and QueryItem returns
            // the matching coupon row.
            return ((Cloud.Public.DbFactory)db).QueryItem(sql, new {ticket_id});
        }

        /// <summary>
        /// 增加券明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void insertTicketSub(Cloud.Public.DbFactory db, object data)
        {
            // Takes a DbFactory directly, so no cast is needed; data describes the vip_ticketsub
            // row to insert.
            db.Insert("vip_ticketsub", data);
        }
        #endregion

    }
}

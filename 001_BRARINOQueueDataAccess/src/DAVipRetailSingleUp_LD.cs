/*
 * Data access for upgrading a VIP member's card type after one large purchase. It reads a queue
 * parameter and selects qualifying sales, at most one per member, through a temp-table SQL script.
 * It also supplies the writes for the member type, the card type, points-change records, the
 * upgrade record and coupon issuance. A sale already recorded in vip_retailsingleup is left out of
 * later selections, in the database named by the log connection.
 */
using System.Collections.Generic;
using Cloud.Public;

namespace BRARINO.Queue.DataAccess
{
    public class DAVipRetailSingleUp_LD
    {
        public DbObject Getqueue(DbBase db)
        {
            string TableName = CloudHelper.MasterDB() + ".dbo.plat_api_queue";

            // ISNULL gives 100 when api_params is null, and the value is cast through VARCHAR(20)
            // to int. TOP 1 without ORDER BY returns whichever matching queue row the server reads
            // first.
            return db.QueryItem(string.Format(@"select TOP 1  CAST(cast(ISNULL(api_params,'100') AS VARCHAR(20)) AS int) AS api_params from {0} where api_code='business.vipuser.retail.single.up'",TableName));
        }

        /// <summary>
        /// 取出所有符合规则的消费数据
        /// </summary>
        public DbArray Sel_VipRetailList(DbBase db, DbLog log)
        {
            // The script first copies active rules (d_type 1, states 1) with their source and
            // target type codes into #vipupset_one. It then matches each confirmed sale by an
            // active member with an active card against rules for that member's current type. The
            // amount must fall in the inclusive range RetailSums to RetailEndSums, and the target
            // type must differ from the current one. Sales already in vip_retailsingleup, which is
            // named by log.Database through {0}, are skipped. ROW_NUMBER keeps one row per member:
            // the largest fcalcsums first, then the earliest sure_date, then the lowest ShowOrder.
            // For example, sales of 800 on day 1, 800 on day 2 and 500 keep only the day-1 sale.
            string sql = string.Format(@"
--获取单笔升级规则明细
IF OBJECT_ID('tempdb..#vipupset_one')<>0 DROP TABLE #vipupset_one;

SELECT
	A.id AS vip_upsetid,
    A.[ShowOrder] ,
    A.[viptype_id] ,
    B.[code] AS viptype_code ,
    B.[name] AS viptype_name ,
    A.[toviptype_id] ,
    c.[code] AS toviptype_code ,
    c.[name] AS toviptype_name ,
    ISNULL(A.[RetailSums], 0) AS RetailSums ,
    ISNULL(A.[RetailEndSums], 0) AS RetailEndSums,
    ISNULL(A.RetailCentem,0) AS RetailCentem,
    ISNULL(A.ticket_id,0) as ticket_id
INTO #vipupset_one 
FROM
    [dbo].[vip_upset] A
    INNER JOIN dbo.vip_type B ON A.viptype_id = B.id
    INNER JOIN dbo.vip_type c ON A.[toviptype_id] = c.id
WHERE 1=1
    AND [d_type] = 1 AND ISNULL(A.[states], 0) = 1
ORDER BY
    B.[code] ,
    A.[ShowOrder];

--SELECT * FROM #vipupset_one;

--按时间段取会员销售金额，取满足当前设置的规则日期最早同时金额最大的销售单据。
IF OBJECT_ID('tempdb..#vipupset_retail')<>0 DROP TABLE #vipupset_retail;

SELECT * INTO #vipupset_retail
FROM 
(
SELECT 
    A.[code] AS retail_code,
    A.[sure_date] AS retail_date,
    DPT.[depotid],
    vu.id AS vipuser_id,
    VC.id AS vipcard_id,
    vu.[vipcode],
    VU.[lastbuydate],
    ISNULL(A.[fcalcsums],0) AS fcalcsums,
    C.[vip_upsetid],
    C.[viptype_id],
    C.viptype_code,
	C.[toviptype_id],
	C.[toviptype_code],
	C.[RetailSums],
	C.[RetailEndSums],
	C.RetailCentem,
    ISNULL(C.ticket_id,0) AS ticket_id,--赠送的券类型
	C.[ShowOrder],
	vc.up_date,
	'消费单号:'+A.[code]+'消费金额:'+CONVERT(VARCHAR(20),ISNULL(A.[fcalcsums],0))+',升级方案编号:'+CONVERT(VARCHAR(100),C.[vip_upsetid])+',会员原卡类型:'+C.viptype_code+',升级后卡类型:'+toviptype_code+',奖励积分:'+CONVERT(VARCHAR(50),C.[RetailCentem]) AS comment,
	ROW_NUMBER()OVER(PARTITION BY a.[vipuser_id] ORDER BY a.[fcalcsums] DESC,a.sure_date ASC,c.ShowOrder) AS xuhao
FROM
    [dbo].[u_retail] A (NOLOCK)
    INNER JOIN [dbo].[vip_user] vu ON A.[vipuser_id]=vu.ID 
    INNER JOIN [dbo].[vip_cardvip] vc ON vu.vipcard_id = vc.id
    INNER JOIN #vipupset_one C ON vu.[viptype_id]=C.[viptype_id]
    LEFT JOIN [dbo].[b_depot] DPT ON A.[depot_id]=DPT.ID
WHERE
    1 = 1 
    AND ISNULL(A.sure, 0) = 1
    AND ISNULL(A.[vipuser_id],0)!=0
    AND ISNULL(vu.[states],0)=1
    AND ISNULL(vc.[states],0)=1
    AND NOT EXISTS (SELECT 1 FROM {0}..vip_retailsingleup VR WHERE A.[code]=VR.[retail_code])
    AND A.[fcalcsums] BETWEEN C.[RetailSums] AND C.[RetailEndSums]
    AND vu.[viptype_id] !=c.[toviptype_id]
    AND ISNULL(vu.st_usertype,'')<> '特殊充值卡'
) tb WHERE tb.xuhao=1;

--符合升级的单笔消费数据
SELECT * FROM #vipupset_retail;

----修改vip_user表卡类型和更新修改记录
--UPDATE a
--SET a.[viptype_id]=b.[toviptype_id],A.update_date=GETDATE(),A.update_name='单笔消费升级'
--FROM vip_user a
--	INNER JOIN #vipupset_retail b ON a.[id]=b.[vipuser_id]
--WHERE a.[viptype_id]=b.[viptype_id];

----修改vip_cardvip表卡类型和最后升级记录
--UPDATE a
--SET a.[viptype_id]=b.[toviptype_id],a.[up_date]=GETDATE(),a.[up_name]='单笔消费升级',A.[comment]='单笔消费达标,自动升级'
--FROM vip_cardvip a
--	INNER JOIN #vipupset_retail b ON a.[id]=b.[vipcard_id]
--WHERE a.[viptype_id]=b.[viptype_id];

----生成奖励积分信息
--INSERT  INTO {0}.[dbo].[vip_retailsingleup]
--        ( [retail_code] ,
--          [retail_date] ,
--          [depotid] ,
--          [vipuser_id] ,
--          [vipcard_id] ,
--          [vipcode] ,
--          [lastbuydate] ,
--          [fcalcsums] ,
--          [viptypeid] ,
--          [viptype_code] ,
--          [toviptype_id] ,
--          [toviptype_code] ,
--          [RetailSums] ,
--          [RetailEndSums] ,
--          [RetailCentem] ,
--          [upShowOrder] ,
--          [up_date]
--        )
--SELECT
--	[dbo].[func_id]() AS ID,
--    retail_code ,
--    retail_date ,
--    depotid ,
--    vipuser_id ,
--    vipcard_id ,
--    vipcode ,
--    lastbuydate ,
--    fcalcsums ,
--    viptype_id ,
--    viptype_code ,
--    toviptype_id ,
--    toviptype_code ,
--    RetailSums ,
--    RetailEndSums ,
--    RetailCentem ,
--    ShowOrder ,
--    up_date
--FROM
--    #vipupset_retail;
",log.Database);

            return db.Query(sql);
        }

        /// <summary>
        /// 修改会员信息表会员类型
        /// </summary>
        public void edit_vip_user(DbBase db,object data)
        {
            // The viptype_id condition updates a member only if it still has the original type, so
            // a member changed in the meantime is left alone and zero rows change. Both
            // uplevel_date and update_date take @update_date. The data object must supply every
            // named parameter.
            db.Execute(@"UPDATE vip_user SET viptype_id=@toviptype_id,uplevel_date=@update_date,update_date=@update_date,update_name=@update_name WHERE id=@vipuser_id AND viptype_id=@viptype_id ", data);
        }

        /// <summary>
        /// 修改会员卡表会员类型
        /// </summary>
        public void edit_vip_cardvip(DbBase db, object data)
        {
            // This carries the same original-type guard as the member update, applied to the card
            // row selected by @vipcard_id.
            db.Execute(@"UPDATE vip_cardvip SET viptype_id=@toviptype_id,up_date=@up_date,up_name=@up_name,comment=@comment WHERE id=@vipcard_id AND viptype_id=@viptype_id ", data);
        }

        /// <summary>
        /// 记账积分变更
        /// </summary>
        public void add_jfchange(DbBase db, object data)
        {
            // The table name is fixed here, and the fields come entirely from data.
            db.Insert("vip_jfchange",data);
        } 

        /// <summary>
        /// 流水积分增加
        /// </summary>
        public void add_jfchangeSub(DbBase db, object data)
        {
            db.Insert("vip_jfchangesub", data);
        }

        /// <summary>
        /// 单笔消费升级奖励表
        /// </summary>
        public void add_vip_retailsingleup(DbLog db,object data)
        {
            // This takes a DbLog rather than a DbBase. The selection script checks this table to
            // exclude sales that were already upgraded.
            db.Insert("vip_retailsingleup", data);
        }

        public void edit_jfchange_status(DbBase db, object data, object where)
        {
            // The fields in data are set on the vip_jfchange rows matched by where.
            db.Update("vip_jfchange", data, where);
        }

        /// <summary>
        /// 获取单券
        /// </summary>
        public DbObject getTicket(DbBase db, string ticket_id)
        {
            // When set_type is 0 or null, validity is relative: it starts today and ends useday-1
            // days later, so useday 30 gives 30 days counting today. Any other set_type uses the
            // ticket's fixed begdate and enddate. The cast to DATE drops the time part. tick_shut
            // is taken from the joined ticket type.
            string sql = @"
SELECT
	t2.*,
	t3.tick_shut,
	CAST(CASE ISNULL(t2.set_type,0) WHEN 0 THEN GETDATE() ELSE t2.begdate END AS DATE) AS s_begdate,
	CAST(CASE ISNULL(t2.set_type,0) WHEN 0 THEN DATEADD(dd,t2.useday-1,GETDATE()) ELSE t2.enddate END AS DATE) AS s_enddate
FROM  vip_ticket AS t2
      INNER JOIN vip_ticktype t3 ON t2.ticktype_id = t3.id
WHERE t2.id = @ticket_id";

            // The anonymous object's property name must match @ticket_id.
            return db.QueryItem(sql, new { ticket_id });
        }

        /// <summary>
        /// 发放券记录券锁定记录
        /// </summary>
        public void insertTicketSub(DbFactory db, object data)
        {
            // This takes a DbFactory, unlike the other write methods.
            db.Insert("vip_ticketsub", data);
        }
    }
}

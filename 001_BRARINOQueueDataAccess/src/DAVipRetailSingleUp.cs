/*
 * Finds members whose single confirmed sale falls within an active upgrade rule's amount range,
 * and supplies the writes that apply the upgrade. Sel_VipRetailList returns at most one qualifying
 * sale per member. edit_vip_user and edit_vip_cardvip move the member and the card to the target
 * type, and the vip_jfchange methods record points. add_vip_retailsingleup logs the sale in the
 * log database, and getTicket with insertTicketSub issue a coupon. That log row keeps a sale from
 * being selected again, because the query skips retail codes already in that table.
 */
using System.Collections.Generic;
using Cloud.Public;

namespace BRARINO.Queue.DataAccess
{
    /// <summary>
    /// 单笔消费升级VIP容器
    /// </summary>
    public class DAVipRetailSingleUp
    {
        public DbObject Getqueue(DbBase db)
        {
            // The table lives in the master database, so its name is prefixed with
            // CloudHelper.MasterDB() rather than resolved on the current connection.
            string api_queue = CloudHelper.MasterDB() + ".dbo.plat_api_queue";

            // A NULL api_params reads as 100. The value is cast through VARCHAR(20) to int, and
            // only the first matching row is used.
            return db.QueryItem(string.Format("select TOP 1  CAST(cast(ISNULL(api_params,'100') AS VARCHAR(20)) AS int) AS api_params from {0} where api_code='business.vipuser.retail.single.up'", api_queue));
        }

        #region 获取单笔升级明细
        /// <summary>
        /// 获取单笔升级明细
        /// </summary>
        public DbArray Sel_VipRetailList(DbBase db, DbLog log)
        {
            // Rules come from vip_upset rows with d_type 1 and states 1. A sale qualifies when it
            // is confirmed and its member and card are active. The member's current type must
            // match the rule's source type, and fcalcsums must lie within
            // RetailSums..RetailEndSums inclusive. The target type must also differ, and the code
            // must be absent from the log table named by log.Database. ROW_NUMBER keeps one row
            // per member, preferring the highest amount, then the earliest sure_date, then the
            // lowest ShowOrder. So sales of 500 and 800 that are both in range yield the 800 one.
            string sql =
@"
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
    AND NOT EXISTS (SELECT 1 FROM " + log.Database + @"..vip_retailsingleup VR WHERE A.[code]=VR.[retail_code])
    AND A.[fcalcsums] BETWEEN C.[RetailSums] AND C.[RetailEndSums]
    AND vu.[viptype_id] !=c.[toviptype_id]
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
--INSERT  INTO " + log.Database + @".[dbo].[vip_retailsingleup]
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
";
            return db.Query(sql);
        }
        #endregion

        #region 更新vipuser
        /// <summary>
        /// 更新vipuser
        /// </summary>
        public void edit_vip_user(DbBase db, object data)
        {
            // The viptype_id condition updates the member only while it still has the source type
            // the query read, so a member changed in the meantime is left as is. uplevel_date and
            // update_date both take @update_date.
            string sql =
@"UPDATE vip_user SET viptype_id=@toviptype_id,uplevel_date=@update_date,update_date=@update_date,update_name=@update_name WHERE id=@vipuser_id AND viptype_id=@viptype_id ";
            db.Execute(sql, data);
        }
        #endregion

        #region 更新vipcardvip
        /// <summary>
        /// 更新vipcardvip
        /// </summary>
        public void edit_vip_cardvip(DbBase db, object data)
        {
            // The same guard applies to the card: nothing changes unless the card still has
            // @viptype_id.
            string sql =
@"UPDATE vip_cardvip SET viptype_id=@toviptype_id,up_date=@up_date,up_name=@up_name,comment=@comment WHERE id=@vipcard_id AND viptype_id=@viptype_id ";
            db.Execute(sql, data);
        }
        #endregion
        #region 添加积分操作表头
        /// <summary>
        /// 添加积分操作表头
        /// </summary>
        public void add_jfchange(DbBase db, object data)
        {
            db.Insert("vip_jfchange", data);
        }
        #endregion

        #region 添加积分操作详细
        /// <summary>
        /// 添加积分操作详细
        /// </summary>
        public void add_jfchangeSub(DbBase db, object data)
        {
            db.Insert("vip_jfchangesub", data);
        }
        #endregion

        #region 添加单笔奖励积分表记录
        /// <summary>
        /// 添加单笔奖励积分表记录
        /// </summary>
        public void add_vip_retailsingleup(DbLog db, object data)
        {
            // This goes through DbLog, so the row lands in the log database that Sel_VipRetailList
            // checks by retail_code.
            db.Insert("vip_retailsingleup", data);
        }
        #endregion

        #region 更新积分操作表审核状态
        /// <summary>
        /// 更新积分操作表审核状态
        /// </summary>
        public void edit_jfchange_status(DbBase db, object data, object where)
        {
            db.Update("vip_jfchange", data, where);
        }
		#endregion

		#region 升级后赠券

		public DbObject getTicket(DbBase db, string ticket_id)
		{
			// When set_type is 0 or NULL, the ticket is valid from today for useday days; for
			// example, useday 30 gives today through today plus 29. Any other set_type uses the
			// ticket's own begdate and enddate. Both dates are cast to DATE, which drops the time.
			return db.QueryItem(@"
SELECT
	t2.*,
	t3.tick_shut,
	CAST(CASE ISNULL(t2.set_type,0) WHEN 0 THEN GETDATE() ELSE t2.begdate END AS DATE) AS s_begdate,
	CAST(CASE ISNULL(t2.set_type,0) WHEN 0 THEN DATEADD(dd,t2.useday-1,GETDATE()) ELSE t2.enddate END AS DATE) AS s_enddate
FROM  vip_ticket AS t2
      INNER JOIN vip_ticktype t3 ON t2.ticktype_id = t3.id
WHERE t2.id = @ticket_id", new { ticket_id });
		}

		public void insertTicketSub(DbFactory db, object data)
		{
			db.Insert("vip_ticketsub", data);
		}
		#endregion

	}
}

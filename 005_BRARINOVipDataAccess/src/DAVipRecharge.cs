/*
 * Lists the recharge plans open to one VIP type at one depot today. A plan must be confirmed (sure
 * > 0), have no ov_sure flag, cover today's date and be linked to both the type and the depot.
 */
#region 命名空间引用
using Cloud.Public;
using Cloud.Public.Entity;
#endregion
namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// VIP充值
    /// </summary>
    public class DAVipRecharge
    {
        public DbArray getBalanceList(DbBase db, string viptype_id,string depot_id)
        {
			// label0 numbers the plans in card_text order and marks card_type 0 (or NULL) with ★
			// and others with ■; the rows come back sorted by card_sums.
			var sql = @"SELECT a.id,
	case isnull(a.card_type,0) when 0 then '★' else '■' end + ' 方案'+LTRIM(ROW_NUMBER()OVER(ORDER BY a.card_text)) AS label0,
	'1.'+a.card_text AS label1,
	'2.有效期'+CONVERT(CHAR(10),a.begdate,126)+'至'+CONVERT(CHAR(10),a.enddate,126) AS label2,
	a.card_sums,a.card_way,a.card_scale,a.card_type
FROM dbo.u_vipbalancepro a
WHERE ISNULL(ov_sure,0) = 0
	AND a.sure > 0
	AND CAST(GETDATE() AS DATE) BETWEEN begdate AND enddate
	AND EXISTS(SELECT 1 FROM dbo.u_vipbalanceprosub t1
	    WHERE t1.code = a.id AND t1.viptype_id=@viptype_id)
    and exists(select top 1 1 FROM dbo.u_vipbalanceprodpt t1 WHERE t1.code = a.id
                    and t1.depot_id = @depot_id)    
ORDER BY a.card_sums";
			return db.Query(sql, new {viptype_id=viptype_id,depot_id=depot_id});
        }
	}
}

/*
 * Pages account summaries (total spending, points, stored balance and bonus amount) for the
 * members listed in the report's main temp table. The rows are narrowed by a depot permission
 * condition and an optional search on code, phone, name or card number.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Text;

namespace BRARINO.Vip.DataAccess
{
    public class DAVipRechargeBalance
    {
        public DbPageTable query(DbReport db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();

            // The main temp table is copied into #vip, and the query keeps only vip_user rows
            // whose id appears there.
            sql.AppendLine("select * into #vip from " + pt.MainTempTable);
            sql.AppendLine(@"
SELECT 
    a.id,
	a.code,--客户编号
	d.depotid,--店铺编号
	d.s_name AS depot_name,--店铺名称
	e.name AS employe_name,--专属导购
	a.mobtel,--手机号码
	a.name,--姓名
    c.code+' '+c.name AS viptype_name,--卡类型
	a.vipcode,--VIP卡号
	f.sssums account_sums,--总消费金额
	f.centum account_centum,--有效积分
	f.balance account_amount,--储值余额
	f.waysums account_money--赠送金额
FROM dbo.vip_user a
LEFT JOIN dbo.vip_cardvip b ON a.vipcard_id=b.id
LEFT JOIN dbo.vip_type c ON b.viptype_id=c.id
LEFT JOIN dbo.b_depot d ON a.depot_id=d.id
LEFT JOIN dbo.b_employe e ON a.employe_id=e.id
LEFT JOIN dbo.vip_account f ON a.id=f.vipuser_id 
WHERE 1=1 and exists(select 1 from #vip t1 where a.id=t1.id) ");

            // Both branches add a depot condition; they differ only in the first argument passed
            // to GetDepot.
            if (p.CheckParameter("filter_depot"))
            {
                sql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
            }
            else
            {
                sql.AppendFormat( " and exists({0})",p.GetDepot(0, "a.depot_id"));
            }
         
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine(" and (a.code like '%'+@filter_search_text+'%' or a.mobtel like '%'+@filter_search_text+'%' or a.name like '%'+@filter_search_text+'%' or a.vipcode like '%'+@filter_search_text+'%')");
            }

            pt.Sql = sql.ToString();
            pt.PrimaryKey = "vipcode";
            return db.PageQuery(pt, new { filter_search_text = p.Get("filter_search_text").Value });
        }
    }
}

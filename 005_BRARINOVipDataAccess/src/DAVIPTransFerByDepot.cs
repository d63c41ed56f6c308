using Cloud.Public;
using System.Text;

namespace BRARINO.Vip.DataAccess
{
    public class DAVIPTransFerByDepot
    {

        /// <summary>
        ///  获取仓库列表
        /// </summary>
        /// <param name="db"></param>
        public DbArray GetVIPTransFerByDepotTable(DbBase db, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            // Lists the depots that pass the depot filter, ordered by depot code, for choosing the
            // source and target depots.
            sql.AppendFormat(@"SELECT b.id as depot_id,b.depotid,b.s_name as depot_name FROM dbo.b_depot b
WHERE exists({0})
GROUP BY b.id,b.depotid,b.s_name ORDER BY depotid;",
               p.GetDepot(1, "b.id"));
            return db.Query(sql.ToString());
            
        }


        /// <summary>
        /// 执行vip转仓
        /// </summary>
        /// <param name="db"></param>
        public void edituser(DbBase db, string depot_idY, string depot_idM)
        {
            var sql = @"
declare @dpt varchar(50)
select @dpt=s_name from b_depot where id=@depot_idY
UPDATE vip_user SET comment='由'+@dpt+'转入' where depot_id=@depot_idY
UPDATE vip_user SET depot_id=@depot_idM WHERE depot_id=@depot_idY;

        ";
            db.QueryItem(sql, new { depot_idY = depot_idY, depot_idM = depot_idM });
        }
    }
}

/*
 * Moves VIP members from one depot to another and supports the steps around that move: listing
 * depots, reading a depot's members, tagging and reassigning them, optionally clearing their
 * employee, and writing transfer records. GetVIPforDepot on the source depot returns the moving
 * members only before edituser runs, because edituser rewrites their depot_id to the target.
 */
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
            // GetDepot's text becomes a correlated EXISTS on b.id, so only depots that pass it are
            // listed, one row each and sorted by depotid.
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
            // The comment is written before depot_id changes, because the second UPDATE takes the
            // rows out of the depot_idY filter. In the reverse order the comment would reach no
            // rows.
            var sql = @"
declare @dpt varchar(50)
select @dpt=s_name from b_depot where id=@depot_idY
UPDATE vip_user SET comment='由'+@dpt+'转入' where depot_id=@depot_idY
UPDATE vip_user SET depot_id=@depot_idM WHERE depot_id=@depot_idY;

        ";
            db.QueryItem(sql, new { depot_idY = depot_idY, depot_idM = depot_idM });
        }
    
        /// <summary>
        /// 执行vip转仓；clear_emp 为真时同时清空会员的所属店员
        /// </summary>
        public void edituser(DbBase db, string depot_idY, string depot_idM, bool clear_emp)
        {
            edituser(db, depot_idY, depot_idM);
            // This runs after the move and filters on the target depot, so it clears the employee
            // of every member now in depot_idM, including members who were there before.
            if (clear_emp)
                db.Execute("UPDATE vip_user SET employe_id = NULL WHERE depot_id = @depot_idM;", new { depot_idM = depot_idM });
        }

        /// <summary>
        /// 某店铺的会员
        /// </summary>
        public DbArray GetVIPforDepot(DbBase db, string depot_id)
        {
            return db.Query("SELECT id FROM vip_user WHERE depot_id = @depot_id", new { depot_id = depot_id });
        }

        /// <summary>
        /// 增加一条会员转店记录
        /// </summary>
        public void addVIPTransrecord(DbBase db, string vipuser_id, string depot_idY, string depot_idM, string username, string date)
        {
            db.Insert("vip_transrecord", new { vipuser_id = vipuser_id, depot_idY = depot_idY, depot_idM = depot_idM, cr_name = username, cr_date = date });
        }
}
}

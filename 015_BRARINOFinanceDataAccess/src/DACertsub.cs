/*
 * Reads and writes u_certsub rows grouped by a code: it numbers the next box, inserts, updates or
 * deletes by id, lists a code's rows with their depot name, and totals yfsums and yssums. It also
 * updates u_certmch, or a table named by the caller, by id.
 */
using System.Linq;
using Cloud.Public;
using System.Data;
namespace BRARINO.Finance.DataAccess
{
    public class DACertSub
    {      
        /// <summary>
        /// Returns one more than the highest boxid for code v, or 1 when v has no rows; with boxids
        /// 1, 2 and 5 it returns 6.
        /// </summary>
        public int getBox(DbBase db, string v)
        {
            string sql = "select isnull(max(boxid),0)+1 as boxid from u_certsub where code=@code";
            DbObject p = db.QueryItem(sql, new { code = v });
            return p.GetInt32("boxid");   
        }

        public void add(DbBase db, object data)
        {
            db.Insert("u_certsub", data);
        }

        public void del(DbBase db, string id)
        {
            db.Delete("u_certsub", new { id = id });
        }

        public void edit(DbBase db, object data, string id)
        {
            db.Update("u_certsub", data, new { id = id });
        }

        /// <summary>
        /// The left join keeps rows whose depot_id has no view_b_depot match, giving them a NULL
        /// depot_name.
        /// </summary>
        public DbArray query(DbBase db, string code)
        {
            string sql = @"SELECT a.*,b.s_name as depot_name 
FROM dbo.u_certsub a
left join view_b_depot b on a.depot_id = b.id
WHERE code = @code
ORDER BY boxid ";
            return db.Query(sql, new { code = code });
        }


        public DbObject getSum(DbFactory db, string code)
        {
            string sql = @"SELECT SUM(yfsums) AS yfsums,SUM(yssums) AS yssums 
FROM dbo.u_certsub
WHERE code=@code";
            return db.QueryItem(sql, new { code = code });
        }

        public void updateMchCert(DbFactory db, object p, string code)
        {
            db.Update("u_certmch", p, new { id = code });
        }

        public void updateCert(DbFactory db, string v, object p, string code)
        {
            db.Update(v, p, new { id = code });
        }
    }
}

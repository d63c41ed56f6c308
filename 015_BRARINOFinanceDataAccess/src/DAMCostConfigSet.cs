/*
 * Reads beg_yearmonth from one u_cost_config row (top 1 with no ORDER BY) and inserts
 * configuration rows.
 */
using Cloud.Public;
namespace BRARINO.Finance.DataAccess
{
    public class DAMCostConfigSet
    {
        public DbObject QueryConfig(DbFactory db)
        {
            string sql = @"
SELECT top 1 beg_yearmonth
FROM u_cost_config
";
            return db.QueryItem(sql, new { });
        }
        public void Add(DbFactory db, object data)
        {
            db.Insert("u_cost_config", data);
        }
    }
}

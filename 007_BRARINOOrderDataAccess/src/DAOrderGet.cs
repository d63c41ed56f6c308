/*
 * Stores, lists, reads and deletes u_order_get records; the list is filtered by depot and a
 * creation-date range and sorted newest first.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Order.DataAccess
{
    public class DAOrderGet
    {
        public void add(DbBase db, object data)
        {
            db.Insert("u_order_get", data);
        }

        public DbArray getList(DbBase db, CloudParamEntity p)
        {
            StringBuilder soc = new StringBuilder();
            // The user filter is added only when the filter_crname parameter is present, and it
            // matches the current user name. BETWEEN includes both the begin and end dates.
            soc.AppendLine("SELECT * FROM u_order_get WHERE 1=1");
            if (p.CheckParameter("filter_crname"))
                soc.AppendLine(@" and cr_name = @username");

            soc.AppendLine(@" and depot_id = @depot_id and cr_date between @begdate and @enddate");
            soc.AppendLine(" order by cr_date desc;");
            return db.Query(soc.ToString(), new { username = p.UserName, begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value, depot_id = p.Depot_Id });

        }
        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select id,depot_id,cr_name,cr_date from u_order_get where id = @id", new { id });
        }

        public void delItem(DbBase db, string id)
        {
            db.Delete("u_order_get", new { id });
        }
    }
}

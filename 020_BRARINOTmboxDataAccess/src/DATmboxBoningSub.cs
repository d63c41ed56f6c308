/*
 * Fetches the item lines of a caller-chosen set of boxes in one SQL batch. The ids come as a JSON
 * array under the "boxid" parameter. Each id that parses as a number is added to the temp table
 * #boxid. The final SELECT inner-joins that table, so only listed boxes return rows, ordered by
 * style, colour show order and size show order.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.DataAccess
{
    public class DATmboxBoningSub
    {
        public DbArray GetBoxingSub(DbBase db, CloudParamEntity p)
        {
            DbArray da = JsonHelper.JsonToDbArray(p.Get("boxid").Value);
            var sqlb = new SqlBuilderEntity(db);
            // The temp table is created with a seed row of id 0, so it exists even when no id
            // parses.
            sqlb.Append(@"
 IF OBJECT_ID('tempdb..#boxid') <>0 DROP TABLE #boxid;
 SELECT CAST(0 AS BIGINT) AS id   INTO #boxid ");

            foreach (DbObject o in da)
            {
                long id;
                // Entries whose id is not numeric are skipped, so only parsed long values are
                // formatted into the SQL text.
                if (!long.TryParse(o.GetString("id"), out id))
                {
                    continue;
                }
                sqlb.AppendLine(string.Format(" INSERT INTO #boxid (id) VALUES({0})", id));
            }

            sqlb.AppendLine(@" 
SELECT a.boxid,c.styleid+c.colorid+c.sizeid AS style,
c.styleid,d.s_name AS style_name,c.colorid,e.colorname,c.sizeid,b.nums,c.x_price
FROM dbo.u_stylebox a
LEFT JOIN dbo.u_styleboxsub b ON a.id = b.code
LEFT JOIN dbo.b_clothing c ON b.clothing_id = c.id
LEFT JOIN dbo.b_style d ON c.style_id = d.id
LEFT JOIN dbo.b_color e ON c.color_id = e.id
LEFT JOIN dbo.b_size f on c.size_id = f.id
INNER JOIN #boxid g ON g.id = a.id
WHERE 1=1
order by styleid,e.showorder,f.showorder ");

            return sqlb.Query(new { });


        }


    }
}

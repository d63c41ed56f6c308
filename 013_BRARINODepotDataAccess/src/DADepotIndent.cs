/*
 * Builds and runs a paged list of u_indent rows for one type (d_type) and one depot, with their
 * setting and receiving depots and quantity totals from linked forms, quotas and sells. Optional
 * filters from p are appended to the WHERE clause as text, while their values always go in as
 * bound parameters. A system switch can further limit rows to the user's selected brands before
 * db.PageQuery runs the SQL with crdate desc,code as its paging key.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    public class DADepotIndent
    {
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            // The h subquery applies DISTINCT to (cz_id, sell id, znums) before summing, so each
            // sell counts once, also when two sells carry equal quantities.
            sb.AppendLine(@"
SELECT a.*,f.wms_name,d.xqph_nums AS xqph_nums,(a.znums-d.xqph_nums) AS xqcynums,g.phfc_nums AS phfc_nums,
       (a.znums-g.phfc_nums) AS pfcynums,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,
       c.s_name AS depot_name,g.quota_nums,h.sell_nums
FROM dbo.u_indent a
INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN dbo.u_form_refsub d ON a.id = d.code
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN (
    SELECT t1.cz_id,SUM(t1.znums) AS quota_nums,SUM(t2.phfc_nums) AS phfc_nums
    FROM dbo.u_quota t1
    INNER JOIN dbo.u_form_refsub t2 ON t1.id=t2.code
    GROUP BY t1.cz_id
) g ON g.cz_id=a.id
LEFT JOIN (
SELECT sub.cz_id,SUM(sub.znums) AS sell_nums FROM (
	SELECT DISTINCT t1.cz_id,t2.id,t2.znums
	FROM dbo.u_quota t1
	INNER JOIN u_sell t2 ON t1.id=t2.cz_id
) as sub
GROUP BY sub.cz_id
) h ON h.cz_id=a.id
WHERE a.d_type = @d_type and a.depot_id=@filter_depot"); 
            // With filter_term set, the state and date filters apply. Without it, only rows with
            // sure = 0 are listed.
            if (p.CheckParameter("filter_term"))
            {
                if (p.CheckParameter("filter_states"))
                {
                    sb.AppendLine("and a.states=@filter_states");
                }
                if (p.CheckParameter("filter_date"))
                {
                    // filter_date picks the column tested against the date range: "0" crdate, "1"
                    // chk_date, "2" sure_date; any other value adds no date condition.
                    if (p.Get("filter_date").Value == "0")
                    {
                        sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "1")
                    {
                        sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "2")
                    {
                        sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                    }
                }
            }
            else
            {
                sb.AppendLine(" and a.sure = 0");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // Matches the text anywhere in code, bill or comment.
                sb.AppendLine(
                    @"AND (
a.code LIKE '%'+@filter_search_text+'%' 
OR a.bill LIKE '%'+@filter_search_text+'%'
OR a.comment LIKE '%'+@filter_search_text+'%'
)"
                    );
            }

            
            if (p.SystemParams.GetBoolean("P1002033"))
            {//按品牌分配
                // Keeps an indent if one of its styles belongs to a brand the user has selected.
                // It also keeps indents of the same d_type in state 0 that have no style rows at
                // all.
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indentstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_indent AS s1 (NOLOCK)
	    LEFT JOIN u_indentstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.d_type = @d_type AND s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // Every parameter is passed whether or not its clause was appended, so values unused
            // by the SQL are simply ignored.
            return db.PageQuery(pt, new
            {
                filter_term = p.Get("filter_term").ToInt32(),
                d_type = p.Get("filter_d_type").ToInt32(),
                filter_depot = p.Get("filter_depot").Value,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }
    }
}

/*
 * Lists confirmed plan records (u_plan with sure = 1 and ov_sure not 1) so they can be turned into
 * production records, and loads one u_make header with supplier and depot names. QueryPlanData
 * pages filtered plan ids into a temporary table, then joins them to display columns. It also
 * derives a conversion state from whether any u_make row points at the plan through cz_id, and
 * from planned versus produced quantity.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    public class DAMakeRef
    {
        public DbPageTable QueryPlanData(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sbsql = new StringBuilder();
            sbsql.AppendLine(@"
SELECT a.id,a.code,a.crdate,d.sczd_nums
FROM dbo.u_plan AS a 
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");

            // filter_states 0 means no production record yet, 1 means at least one exists, and 2
            // or 3 split those by whether znums equals sczd_nums (NULL counts as 0). Other values
            // add no state condition.
            if (p.Get("filter_states").Value == "0")
            {//未转生产
                sbsql.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM u_make t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "1")
            {//已转生产
                sbsql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_make t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "2")
            {//已转生产（已完成）
                sbsql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_make t1 WHERE t1.cz_id = a.id)");
                sbsql.AppendLine("AND ISNULL(a.znums, 0) = ISNULL(d.sczd_nums, 0)");
            }
            if (p.Get("filter_states").Value == "3")
            {//已转生产（未完成）
                sbsql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_make t1 WHERE t1.cz_id = a.id)");
                sbsql.AppendLine("AND ISNULL(a.znums, 0) != ISNULL(d.sczd_nums, 0)");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The search also matches supplier and depot codes and names through correlated
                // EXISTS lookups.
                sbsql.AppendLine(@"AND (
a.code LIKE '%'+@filter_search_text+'%' 
OR a.bill LIKE '%'+@filter_search_text+'%' 
OR a.comment LIKE '%'+@filter_search_text+'%'
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.supplierid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%'))");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses the date column checked against the range. Values outside 0
                // to 2 add no condition.
                if (p.Get("filter_date").Value == "0") { sbsql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "1") { sbsql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "2") { sbsql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate"); }
            }

            if (p.CheckParameter("filter_supplier"))
            {
                sbsql.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }

            if (p.CheckParameter("filter_getdpt"))
            {
                sbsql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            
            if (p.CheckParameter("filter_style"))
            {
                sbsql.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_planstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            // Same brand-visibility rule as the production list, applied through u_planstyle:
            // styles in brands the user selected, or states 0 plans with no styles.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sbsql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_planstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_plan AS s1 (NOLOCK)
	    LEFT JOIN u_planstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sbsql.ToString();
            // Paging order: newest crdate first, then code.
            pt.PrimaryKey = "crdate desc,code";

            db.PageExecTempTable(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_user_id = p.User_Id
            });

            StringBuilder sb = new StringBuilder();

            // states is 0 when no u_make row references the plan. Otherwise it is 1 when quantity
            // remains and 2 when none does. For example, znums 100 with sczd_nums 60 gives cynums
            // 40 and states 1, while sczd_nums 100 or 120 gives states 2.
            sb.AppendLine(string.Format(@"
SELECT a.id,case when isnull((select top 1 1 from u_make where cz_id=a.id),'')!='' 
                 then (case when isnull(a.znums,0)-isnull(tb2.sczd_nums,0)>0 then 1 else 2 END) else 0 END AS states,
       a.code,a.selltype,salestype,a.set_date,c.supplierid,
       c.s_name AS supplier_name,b.depotid,b.s_name AS depot_name,
       a.znums,a.spsums,isnull(tb2.sczd_nums,0) as refnums,isnull(a.znums,0)-isnull(tb2.sczd_nums,0) as cynums,
       a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
       a.bill,a.comment
FROM {0} AS tb2
LEFT JOIN dbo.u_plan AS a on tb2.id = a.id
LEFT JOIN b_depot b ON a.depot_id = b.id
LEFT JOIN dbo.b_supplier c ON a.supplier_id = c.id
ORDER BY tb2.sys_row_number", pt.MainTempTable));

            pt.Data = db.Query(sb.ToString());
            return pt;
        }

        /// <summary>
        /// Inner joins mean a record whose supplier or depot row is missing returns an empty table.
        /// </summary>
        public DataTable GetMakeItem(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name
FROM dbo.u_make a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");

            return db.QueryTable(sql.ToString(), new { id = id });
        }
    }
}

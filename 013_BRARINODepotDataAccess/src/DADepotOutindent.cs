/*
 * Builds paged list queries over two document tables of one depot, u_outindentsq requests and
 * u_outindentset headers, each joined to the sending and receiving depots. Both methods read
 * filters from CloudParamEntity. They append conditions in the same order: the filter_term switch,
 * states, date column, search text, then a brand restriction. They pass the text, sort order and
 * parameter object to db.PageQuery through the DbPageTable. Without filter_term, both show only
 * rows with sure = 0.
 */
using System.Data;
using System.Text;
using System.Linq;

using Cloud.Public;

using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    public  class DADepotOutindent
    {

        public DbPageTable querysq(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // The quantity columns come from u_form_refsub rows linked to the request or to
            // documents chained from it by cz_id. Each difference is znums minus that quantity
            // with null counted as 0, e.g. znums 10 and thsp_nums 7 give spcynums 3. Subqueries g
            // and h sum across all u_outindentchk rows whose cz_id is the request.
            s.AppendLine(@"
SELECT a.*,f.wms_name,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,
       d.thsp_nums AS spnums,--审批数量
       (a.znums-isnull(d.thsp_nums,0)) AS spcynums, --审批差异
       g.thfc_nums AS tfnums,--发货数量
       (a.znums-isnull(g.thfc_nums,0)) AS tfcynums, --退发差异
       h.thsh_nums AS tsnums,--收货数量		
       (a.znums-isnull(h.thsh_nums,0)) AS tscynums  --退收差异
FROM dbo.u_outindentsq AS a
    INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
    INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
    LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
    LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
    --退发
    LEFT JOIN (
		SELECT t1.cz_id,SUM(t1.znums) AS chk_nums,SUM(t2.thfc_nums) AS thfc_nums
		FROM dbo.u_outindentchk AS t1
		LEFT JOIN dbo.u_form_refsub AS t2 ON t1.id=t2.code
		GROUP BY t1.cz_id
    ) AS g ON g.cz_id = a.id
    --退收
    LEFT JOIN (
		SELECT t1.cz_id,SUM(t2.znums) AS set_nums,SUM(t3.thsh_nums) AS thsh_nums
		FROM dbo.u_outindentchk AS t1
		INNER JOIN dbo.u_outindentset AS t2 ON t1.id=t2.cz_id
		INNER JOIN dbo.u_form_refsub AS t3 ON t2.id=t3.code
		GROUP BY t1.cz_id
    ) AS h ON h.cz_id = a.id
    --收货
    LEFT JOIN (
		SELECT sub.cz_id,SUM(sub.znums) AS get_nums FROM (
			SELECT DISTINCT t1.cz_id,t3.id,t3.znums
			FROM dbo.u_outindentchk AS t1
			INNER JOIN u_outindentset AS t2 ON t1.id=t2.cz_id
			INNER JOIN u_outindent AS t3 ON t2.id=t3.cz_id
		) as sub
		GROUP BY sub.cz_id
    ) AS i ON i.cz_id = a.id
WHERE a.setdepot_id = @filter_depot");
            // When filter_term is present, the states and date filters apply. filter_date picks
            // crdate for 0, chk_date for 1 and sure_date for 2; other values add no date
            // condition.
            if (p.CheckParameter("filter_term"))
            {
                if (p.CheckParameter("filter_states"))
                {
                    s.AppendLine("and a.states=@filter_states");
                }
                if (p.CheckParameter("filter_date"))
                {
                    if (p.Get("filter_date").Value == "0")
                    {
                        s.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "1")
                    {
                        s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "2")
                    {
                        s.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                    }
                }
            }
            else
            {
                s.AppendLine("AND a.sure = 0");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The search text matches as a substring of code, bill, cz_code or comment.
                s.AppendLine("AND (\r\na.code LIKE '%'+@filter_search_text+'%' \r\nOR a.bill LIKE '%'+@filter_search_text+'%' \r\nOR a.cz_code LIKE '%'+@filter_search_text+'%'\r\nOR a.comment LIKE '%'+@filter_search_text+'%'\r\n)");
            }
            // With system parameter P1002033 on, a request is kept if any of its style rows
            // belongs to a brand the user has selected in plat_user_brand. It is also kept if it
            // has states 0 and no style rows at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsqstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentsq AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsqstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = s.ToString();
            // The paging call gets the ordering crdate desc, code, so pages run newest first.
            pt.PrimaryKey = "crdate desc,code";
            // filter_states is converted with ToInt32 to compare with a.states. Every value is
            // sent even when its condition is absent from the text.
            return db.PageQuery(pt, new
            {
                filter_depot = p.Get("filter_depot").Value,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }
        /// <summary>
        /// 查询单头数据
        /// </summary>
        /// <param name="db">执行资料的数据源</param>
        /// <param name="pt">数据封装容器</param>
        public DbPageTable queryset(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // getsure_name and getsure_date come from a u_outindent row that points to this header
            // through cz_id and has sure > 0. If several such rows exist, the header appears once
            // per row.
            s.AppendLine(@"SELECT a.* ,b.depotid AS setdepotid,b.s_name AS setdepot_name ,
c.depotid AS depotid,c.s_name AS depot_name,
t1.sure_name as getsure_name,t1.sure_date as getsure_date
FROM dbo.u_outindentset a
INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN u_outindent t1 on a.id = t1.cz_id and t1.sure > 0
WHERE a.setdepot_id = @filter_depot ");
            // Same term, state and date-column logic as querysq.
            if(p.CheckParameter("filter_term"))
            {
                if(p.CheckParameter("filter_states"))
                {
                    s.AppendLine("and a.states=@filter_states");
                }
                if (p.CheckParameter("filter_date"))
                {
                    if (p.Get("filter_date").Value == "0")
                    {
                        s.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "1")
                    {
                        s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "2")
                    {
                        s.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                    }
                }
            } else	{
                s.AppendLine("AND a.sure = 0");
            }
            // The header is kept only if one of its styles is in the table named by
            // p.PowerStyleTable with selection and access both 1.
            if (p.Get("filter_style").AsBoolean)
            {
                s.AppendLine(string.Format(@" and exists(select 1 from u_outindentsetstyle t1,{0} t2
where t1.code = a.id and t1.style_id = t2.id 
    and t2.selection = 1 and t2.access = 1)", p.PowerStyleTable));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search text adds nothing. cybill_code must equal the text exactly,
                // while the other fields match substrings.
                if (p.Get("filter_search_text").Value != "")
                {
                    s.AppendLine(" and (a.code like '%'+@filter_search_text+'%' \r\nor a.bill like '%'+@filter_search_text+'%'\r\nor isnull(a.cybill_code,'') = @filter_search_text\r\nor a.cz_code like '%'+@filter_search_text+'%'\r\nor a.comment like '%'+@filter_search_text+'%')");
                }
            }
            // Same brand rule as in querysq, applied to u_outindentsetstyle and u_outindentset.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsetstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentset AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsetstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = s.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // filter_term is also sent, though the text never refers to it.
            return db.PageQuery(pt, new {
                filter_term = p.Get("filter_term").ToInt32(),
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

/* 加载引用 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Linq;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    /// 配货单参照数据处理
    /// </summary>
    [ApiAttr("配货单参照单据数据处理")]
    public class DAQuotaref
    {
        /// <summary>
        /// 服务端配货单查询参照用
        /// </summary>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="type">0-调拨预订单单，1-批发预订单,2-电商预订单，3-调拨单</param>
        /// <returns></returns>
        public DbPageTable QueryIndent(DbBase db, DbPageTable pt, CloudParamEntity p,int type)
        {
            // The query is built piece by piece. The base SELECT ends in a WHERE clause, so each
            // optional filter appended below must start with "and" (or " and") to join that WHERE.
            var sql = new StringBuilder();

            // states is worked out per indent. It is 0 when no u_quota row has cz_id equal to the
            // indent id. Otherwise it is 1 while znums minus xqph_nums is still positive, and 2
            // once that is zero or less. Example: a quota exists, znums 100 and xqph_nums 40 give
            // cynums 60 and states 1, while xqph_nums 100 gives cynums 0 and states 2. Only
            // indents with sure=1, ov_sure null or 0, and the requested d_type are listed.
            sql.AppendLine(@"SELECT a.id,case when isnull((select top 1 1 from u_quota where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.xqph_nums,0)>0 then 1 else 2 END) else 0 END AS states,
    a.code,a.selltype,a.salestype,a.set_date,c.depotid AS setdepot_id,
    c.s_name AS setdepot_name,b.depotid,b.s_name as depot_name,
    a.znums,a.spsums,isnull(d.xqph_nums,0) as refnums,isnull(a.znums,0)-isnull(d.xqph_nums,0) as cynums,
    a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
    a.bill,a.comment,f.wms_name
FROM dbo.u_indent a(nolock)
inner join b_depot b ON a.depot_id=b.id 
inner JOIN b_depot c ON a.setdepot_id=c.id
LEFT JOIN dbo.u_form_refsub d ON  a.id=d.code
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
--inner join b_merchant t1 on c.merchant_id = t1.id
WHERE a.sure=1 AND isnull(a.ov_sure,0) = 0 and a.d_type=@d_type");

            if (p.CheckParameter("filter_states"))
            {
                // The states CASE is repeated here because a column alias from the select list
                // cannot be used in the same query's WHERE. The result is compared with
                // @filter_states, which is sent from the parameter of the same name.
                sql.AppendLine(@"AND case when isnull((select top 1 1 from u_quota where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.xqph_nums,0)>0 then 1 else 2 END) else 0 END=@filter_states");
            }

            // For the Fa user type, rows are kept only when the depot joined as c (through
            // setdepot_id) has a d_type below 79.
            if (p.UserType == Cloud.Public.EnumUserType.Fa)
            {
                sql.AppendLine(" and c.d_type <79 ");
            }
            // The value of filter_date picks which date column the begin/end range applies to: "0"
            // the creation column, "1" chk_date, "2" sure_date. Any other value adds no date
            // clause even though the parameter is present. BETWEEN includes both ends of the
            // range.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // Both branches limit a.setdepot_id through an EXISTS subquery built by GetSetdpt. The
            // first argument is 1 when filter_setdpt is present and 0 otherwise, so some setdpt
            // restriction is appended in every case.
            if (p.CheckParameter("filter_setdpt"))
            {
                sql.AppendFormat(" and exists({0})",p.GetSetdpt(1,"a.setdepot_id"));
            }
            else
            {
                sql.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }

            // Same pattern for the receiving depot a.depot_id, using GetGetdpt with 1 or 0.
            if (p.CheckParameter("filter_getdpt"))
            {
                sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                sql.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }

            //物流调拨区分内外调
            if (p.MenuId == 3001008)
            {
                // For menu 3001008, both depots must have the same parentid, and it must equal
                // @parent_id, which is sent from p.Parent_Id.
                sql.AppendLine(@" and b.parentid = c.parentid and b.parentid = @parent_id");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Inside the derived table the alias a means u_indentstyle, so GetStyle's
                // "a.style_id" refers to that table. The outer "code=a.id" refers back to
                // u_indent. An indent passes when any of its style rows satisfies the style
                // subquery.
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_indentstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search text adds no clause. Otherwise the text is matched as a
                // substring against the indent code, both depots' code and name, bill and comment.
                // The text travels as a parameter and is wrapped in '%' inside SQL.
                if (p.Get("filter_search_text").Value != "")
                {
                    sql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or b.depotid like '%'+@filter_search_text+'%' 
or b.s_name like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%')");
                }

            }
            // PageQuery receives the assembled SQL together with the string "cr_date desc" as
            // PrimaryKey.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "cr_date desc";
            // Every parameter is sent whether or not its clause was appended, and ones the SQL
            // does not reference are simply ignored. d_type comes from the type argument, not from
            // p.
            return db.PageQuery(pt, new
            {
                d_type = type,
                parent_id = p.Parent_Id,
                filter_states= p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });
        }

        /// <summary>
        /// Works in stages instead of one paged query. It fills a working table with matching
        /// indents, fills in reference and sales quantities with a second batch, and deletes rows
        /// that fail the states filter. It then returns pt whose Sql reads that table. The final
        /// SELECT is not executed here, so the caller runs pt.Sql while the working table still
        /// exists.
        /// </summary>
        public DbPageTable QueryIndentNew(DbBase db, DbPageTable pt, CloudParamEntity p, int type)
        {
            // This builder collects only the permission, style and brand clauses. Its text is
            // interpolated into the first batch right after the one-year sure_date condition,
            // which is why every fragment starts with "and".
            StringBuilder sql = new StringBuilder();
            if (p.CheckParameter("filter_setdpt"))
            {
                // In the PowerSetdptTable rows, access=1 is always required, and selection=1 is
                // added only when filter_setdpt is present.
                sql.AppendLine(string.Format("    and exists(select 1 from {0} t1 where t1.selection=1 and t1.access=1 and t1.id = a.setdepot_id)", p.PowerSetdptTable));
            }
            else
            {
                sql.AppendLine(string.Format("    and exists(select 1 from {0} t1 where t1.access=1 and t1.id = a.setdepot_id)", p.PowerSetdptTable));
            }

            // Same rule for the receiving depot against PowerGetdptTable.
            if (p.CheckParameter("filter_getdpt"))
            {
                sql.AppendLine(string.Format("    and exists(select 1 from {0} t1 where t1.selection=1 and t1.access=1 and t1.id = a.depot_id)", p.PowerGetdptTable));
            }
            else
            {
                sql.AppendLine(string.Format("    and exists(select 1 from {0} t1 where t1.access=1 and t1.id = a.depot_id)", p.PowerGetdptTable));
            }

            if (p.CheckParameter("filter_style"))
            {
                // The style filter keeps an indent when one of its u_indentstyle rows points to a
                // style that is both selected and accessible in PowerStyleTable.
                sql.AppendLine(string.Format(" and exists(select 1 from u_indentstyle t1,{0} t2 where t1.code = a.id and t1.style_id = t2.id and t2.selection=1 and t2.access=1)", p.PowerStyleTable));
            }

            //选款条件
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // This is appended only when system parameter P1002033 is true. An indent passes
                // when one of its styles has a brand selected for @brand_user_id in
                // plat_user_brand. It also passes when it has states 0 and no u_indentstyle row at
                // all. The UNION ALL merges both lists of ids.
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indentstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @brand_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_indent AS s1 (NOLOCK)
	    LEFT JOIN u_indentstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            // Only indents with a sure_date later than one year before the current application
            // time are loaded. QueryIndent3 applies the same cutoff.
            DateTime startDate = DateTime.Now.AddYears(-1);
            // The builder is created with db and p. Its SELECT ... INTO @@temptable creates the
            // working table, and later batches address that table through TableName.
            var sqlbuilder = new SqlBuilderEntity(db, p);
            // Headers are grouped with their detail lines. Header columns pass through MAX because
            // each id has one header row, while znums and spsums add up nums and nums*s_price over
            // the detail lines. Example: lines of 10 at 5.00 and 4 at 20.00 give znums 14 and
            // spsums 130.00. Because the detail join is LEFT, an indent with no lines gets NULL
            // totals. The typed NULL columns reserve space for the values the second batch writes.
            sqlbuilder.AppendLine($@"
SELECT a.id,@d_type AS d_type,MAX(a.code) AS code,MAX(a.selltype) AS selltype,MAX(a.salestype) AS salestype,
       MAX(a.set_date) AS set_date,MAX(a.cr_date) AS cr_date,MAX(a.cr_name) AS cr_name,MAX(a.chk_date) AS chk_date,
       MAX(a.chk_name) AS chk_name,MAX(a.sure_date) AS sure_date,MAX(a.sure_name) AS sure_name,MAX(a.bill) AS bill,
       MAX(a.comment) AS comment,a.setdepot_id,a.depot_id,SUM(b.nums) AS znums,SUM(b.nums*b.s_price) AS spsums,
       MAX(a.wms_states) AS wms_states,
       CAST(null AS INT) AS refnums,
       CAST(null AS numeric(18,6)) AS quota_spsums,
       CAST(null AS INT) AS xp_cynums,
       CAST(null AS INT) AS sell_nums,
       CAST(null AS numeric(18,6)) AS sell_spsums,
       CAST(null AS INT) AS cznums
INTO @@temptable
FROM u_indent AS a
LEFT JOIN dbo.u_indentsub AS b ON a.id=b.code
LEFT JOIN dbo.b_depot t1 ON a.setdepot_id = t1.id 
LEFT JOIN dbo.b_depot t2 ON a.depot_id = t2.id
WHERE a.sure > 0 AND ISNULL(a.ov_sure,0) = 0 AND a.d_type = @d_type 
--只计算1年内有效数据
AND a.sure_date > @start_date {sql}");

            // This is the same date switch as in QueryIndent, with "0" applied to cr_date here.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sqlbuilder.AppendLine(@"AND a.cr_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sqlbuilder.AppendLine(@"AND a.chk_date BETWEEN @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sqlbuilder.AppendLine(@"AND a.sure_date BETWEEN @filter_begdate AND @filter_enddate");
                }
            }

            // Here t1 is the sending depot joined through setdepot_id, so the Fa restriction
            // checks that depot's d_type.
            if (p.UserType == Cloud.Public.EnumUserType.Fa)
            {
                sqlbuilder.AppendLine("AND t1.d_type < 79 ");
            }

            //物流调拨区分内外调
            if (p.MenuId == 3001008)
            {
                // t1 is the sending depot and t2 the receiving depot. Both must share a parentid
                // equal to @parent_id.
                sqlbuilder.AppendLine(@"AND t1.parentid = t2.parentid AND t1.parentid = @parent_id");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    // Unlike QueryIndent, the search looks only at the code, bill and comment, not
                    // at depot codes or names.
                    sqlbuilder.AppendLine(@"
AND (
    a.code LIKE '%'+@filter_search_text+'%' 
    OR ISNULL(a.bill, '') LIKE '%'+@filter_search_text+'%' 
    OR ISNULL(a.comment, '') LIKE '%'+@filter_search_text+'%'
)");
                }
            }

            //我的单据
            if (p.CheckParameter("filter_cr_user"))
            {
                // Only the presence of filter_cr_user matters, not its value. It keeps indents
                // whose cr_user equals p.UserId.
                sqlbuilder.AppendLine(@"AND a.cr_user = @user_id");
            }
            // GROUP BY has to come after every WHERE fragment. Any filter appended after this line
            // would land after the grouping.
            sqlbuilder.AppendLine(@"GROUP BY a.id,a.setdepot_id,a.depot_id");

            // Runs the first batch and creates the working table. user_id comes from p.UserId and
            // brand_user_id from p.User_Id. filter_states is sent but not referenced by this
            // batch.
            sqlbuilder.Execute(new
            {
                d_type = type,
                parent_id = p.Parent_Id,
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.UserId,
                brand_user_id = p.User_Id,
                start_date = startDate
            });

            //表名
            var tableName = sqlbuilder.TableName;
            // TableName is read before the text is cleared, so each later batch runs alone against
            // the same table.
            sqlbuilder.Sql.Clear();

            //计算参照数量
            sqlbuilder.AppendLine($@"
--获取参照数量（登账单据）
IF OBJECT_ID('tempdb..#temp_ref') <> 0 DROP TABLE #temp_ref
SELECT k1.indent_id,
       SUM(k1.quota_nums) AS quota_nums,
       SUM(k1.quota_spsums) AS quota_spsums,
       SUM(k1.sell_nums) AS sell_nums,
       SUM(k1.sell_spsums) AS sell_spsums
INTO #temp_ref
FROM dbo.view_quotaref_ovnums AS k1
INNER JOIN {tableName} AS k2 ON k1.indent_id = k2.id
WHERE ISNULL(k1.indent_id,'') != ''
GROUP BY k1.indent_id

--修改参照数量
UPDATE a SET a.refnums = b.quota_nums,
             a.quota_spsums = b.quota_spsums,
             a.xp_cynums = ISNULL(a.znums ,0) - ISNULL(b.quota_nums ,0),
             a.sell_nums = b.sell_nums,
             a.sell_spsums = b.sell_spsums
FROM {tableName} AS a
INNER JOIN #temp_ref AS b ON a.id = b.indent_id;

--获取参照数量（所有单据）
IF OBJECT_ID('tempdb..#temp_ref_nosure') <> 0 DROP TABLE #temp_ref_nosure
SELECT a.cz_id,SUM(b.nums) AS znums
INTO #temp_ref_nosure
FROM dbo.u_quota AS a (NOLOCK)
LEFT JOIN dbo.u_quotasub AS b (NOLOCK) ON a.id = b.code 
WHERE a.cz_id > 0 AND a.cz_id IN (SELECT id FROM {tableName})
GROUP BY a.cz_id;

--修改参照数量
UPDATE a SET a.cznums = b.znums
FROM {tableName} AS a
INNER JOIN #temp_ref_nosure AS b ON a.id = b.cz_id;");

            // This batch uses only the table name, so it runs without parameters.
            sqlbuilder.Execute();

            //状态处理
            if (p.Get("filter_states").Value == "0")
            {
                // "0" deletes every row whose id appears in u_indent_cz, leaving indents that were
                // never referenced. Each states filter is a separate DELETE, run before pt.Sql is
                // built.
                sqlbuilder.Sql.Clear();
                sqlbuilder.AppendLine($"DELETE FROM {tableName} WHERE id IN (SELECT code from u_indent_cz (NOLOCK));");
                sqlbuilder.Execute();
            }

            if (p.Get("filter_states").Value == "1")
            {
                sqlbuilder.Sql.Clear();
                // "1" does the opposite and keeps only ids found in u_indent_cz.
                sqlbuilder.AppendLine($"DELETE FROM {tableName} WHERE id NOT IN (SELECT code FROM u_indent_cz (NOLOCK));");
                sqlbuilder.Execute();
            }

            if (p.Get("filter_states").Value == "2")
            {
                sqlbuilder.Sql.Clear();
                // "2" deletes rows where znums exceeds refnums, with NULLs read as 0. This keeps
                // fully referenced indents, e.g. znums 50 with refnums 50.
                sqlbuilder.AppendLine($@"DELETE FROM {tableName} WHERE ISNULL(znums, 0) > ISNULL(refnums, 0)");
                sqlbuilder.Execute();
            }

            if (p.Get("filter_states").Value == "3")
            {
                sqlbuilder.Sql.Clear();
                // "3" deletes rows with znums at or below refnums, keeping indents with quantity
                // left to reference.
                sqlbuilder.AppendLine($@"DELETE FROM {tableName} WHERE ISNULL(znums, 0) <= ISNULL(refnums, 0)");
                sqlbuilder.Execute();
            }

            // The final SELECT adds depot codes and names and wms_name. states is 0 for an id not
            // in u_indent_cz, 1 when znums exceeds refnums, and 2 when it does not, matching the
            // DELETE rules above. Example: a referenced indent with znums 50 and refnums 20 shows
            // states 1. pf_cynums is refnums minus sell_nums, so it stays NULL when either side is
            // NULL.
            pt.Sql = $@"
SELECT a.id,a.d_type,a.code,t1.depotid AS setdepot_id,t1.s_name AS setdepot_name,t2.depotid AS depotid,t2.s_name AS depot_name,
       a.selltype,a.salestype,a.set_date,a.cr_date,a.cr_name,
	   a.chk_date,a.chk_name,a.sure_date,a.sure_name,a.bill,a.comment,wms.wms_name,
	   CASE WHEN a.id NOT IN (SELECT code FROM u_indent_cz (NOLOCK)) THEN 0 
            WHEN isnull(a.znums,0) > isnull(a.refnums,0) THEN 1
		    WHEN isnull(a.znums,0) <= isnull(a.refnums,0) THEN 2 ELSE 3 END AS states,
	   a.znums,a.spsums,a.refnums,ISNULL(quota_spsums,0) AS refsums,a.sell_nums AS sell_nums,a.sell_spsums AS sell_sums,
       a.xp_cynums,ISNULL(a.spsums,0)-ISNULL(quota_spsums,0) AS xp_cysums,a.refnums-a.sell_nums AS pf_cynums,
       ISNULL(quota_spsums,0)-a.spsums AS pf_cysums,a.cznums
FROM {tableName} a
LEFT JOIN dbo.b_depot t1 ON t1.id=a.setdepot_id
LEFT JOIN dbo.b_depot t2 ON t2.id=a.depot_id
LEFT JOIN dbo.view_wms_states wms ON wms.wms_states = a.wms_states
ORDER BY a.cr_date DESC;";
            // Only Sql is replaced here; PrimaryKey keeps whatever the caller set.
            return pt;
        }

        /// <summary>
        /// 服务端配货单数据过滤
        /// </summary>
        /// <param name="db"></param>
        /// <param name="datatable"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public string QueryIndentData_3(DbBase db, string datatable, Cloud.Public.CloudParamEntity p)
        {
            // Refines a working table whose name is passed in. Its SQL reads columns that
            // QueryIndent3's table defines: id, refnums, refsums, xp_cysums, the sell and pf
            // columns, cr_date and both depot ids.
            var sqlbuilder = new SqlBuilderEntity(db);
            // filter_states is read as an integer. Only 0, 1 and 3 delete rows here; any other
            // value keeps every row.
            int states = p.Get("filter_states").AsInt32;
            if (states == 0)
            {
                sqlbuilder.Sql.Clear();
                // State 0 removes indents that appear in u_indent_cz.
                sqlbuilder.AppendLine($"delete a from {datatable} a where a.id in(select code from u_indent_cz);");
                sqlbuilder.Execute();
            }
            if (states == 1)
            {
                sqlbuilder.Sql.Clear();
                // State 1 removes indents that do not appear in u_indent_cz.
                sqlbuilder.AppendLine($"delete a from {datatable} a where a.id not in(select code from u_indent_cz);");
                sqlbuilder.Execute();
            }
            if (states == 3)
            {
                sqlbuilder.Sql.Clear();
                // State 3 removes rows whose xp_cysums is zero, negative or NULL, keeping those
                // with referenceable value left.
                sqlbuilder.AppendLine($"delete a from {datatable} a where isnull(xp_cysums,0) <=0;");
                sqlbuilder.Execute();
            }

            //计算参照数量
            sqlbuilder.Sql.Clear();
            
            // The CTE totals, per indent, the confirmed sales (u_sell with sure>0) made from
            // quotas that reference it. The WHERE on c drops indents without such sales, so the
            // UPDATE leaves their sell and pf columns NULL. Example: refnums 40 and 25 sold give
            // pf_cynums 15. refsums 400.00 and 250.00 sold give pf_cysums 150.00.
            sqlbuilder.AppendLine($@"WITH sub AS 
(
	select a.id,sum(d.nums) as nums,sum(d.nums*d.s_price) as spsums 
	from {datatable} a
	LEFT JOIN dbo.u_quota(NOLOCK) b ON a.id = b.cz_id AND b.cz_id >0
	LEFT JOIN u_sell(NOLOCK) c ON b.id = c.cz_id AND c.cz_id>0
	LEFT JOIN dbo.u_sellsub(NOLOCK) d ON c.id = d.code
	WHERE c.sure > 0 and c.id IS NOT NULL    
	group by a.id
	)
UPDATE a
SET a.sell_nums = b.nums,
	a.sell_sums = b.spsums,
	a.pf_cynums = ISNULL(a.refnums,0) - ISNULL(b.nums,0),
	a.pf_cysums = ISNULL(a.refsums,0) - ISNULL(b.spsums,0)	
FROM {datatable} a,sub b 
WHERE a.id = b.id ;");
            // This runs after the deletes, so sales are computed only for rows that are still
            // present.
            sqlbuilder.Execute();
            
            // The text is returned, not executed. Here states is 1 when pf_cynums is positive and
            // 0 otherwise, e.g. 1 for the pf_cynums 15 case above.
            return $@"select a.*,b.depotid as setdepotid,b.s_name as setdepot_name,c.depotid,c.s_name as depot_name,
    CASE WHEN ISNULL(pf_cynums,0) > 0 THEN 1 ELSE 0 END AS states
from {datatable} as a
left join b_depot b on a.setdepot_id = b.id
left join b_depot c on a.depot_id = c.id
order by a.cr_date desc;";
        }

        /// <summary>
        /// 服务端配货单查询参照用，临时表过滤，不查T表，而是先计算后过滤
        /// </summary>
        /// <param name="p"></param>
        /// <param name="type">0-调拨预订单单，1-批发预订单</param>
        /// <returns></returns>
        public string QueryIndent3(DbBase db, CloudParamEntity p, int type)
        {
            var sql = new StringBuilder();
            // The builder creates the working table through @@temptable. The method returns its
            // name, and QueryIndentData_3 filters and completes that table later.
            var sqlbuilder = new SqlBuilderEntity(db, p);

            // The cutoff is one year before the current application time and is sent as
            // @start_date.
            DateTime startDate = DateTime.Now.AddYears(-1); //只查一年内的数据

            // refnums is taken from u_form_refsub.xqph_nums with MAX, because the LEFT JOIN
            // repeats the same ref value on every detail row. Example: lines of 10 and 6 with
            // xqph_nums 4 give znums 16, refnums 4 and xp_cynums 12. refsums is the largest
            // xqph_nums*s_price over the lines, e.g. 80 when the prices are 5 and 20. The sending
            // depot's d_type<79 check applies to every user here.
            sqlbuilder.AppendLine(@"SELECT a.id,MAX(a.code) AS code,MAX(a.selltype) AS selltype,MAX(a.salestype) AS salestype,
		MAX(a.set_date) AS set_date,MAX(a.cr_date) AS cr_date,MAX(a.cr_name) AS cr_name,MAX(a.chk_date) AS chk_date,
		MAX(a.chk_name) AS chk_name,MAX(a.sure_date) AS sure_date,MAX(a.sure_name) AS sure_name,MAX(a.bill) AS bill,
		MAX(a.comment) AS comment,a.setdepot_id,a.depot_id,SUM(b.nums) AS znums,SUM(b.nums*b.s_price) AS spsums,
		MAX(ISNULL(ref.xqph_nums,0)) AS refnums,
		MAX(ISNULL(ref.xqph_nums,0)*b.s_price) AS refsums,
        SUM(ISNULL(b.nums,0))-MAX(ISNULL(ref.xqph_nums,0)) AS xp_cynums,
		SUM(ISNULL(b.nums,0)*b.s_price)-MAX(ISNULL(ref.xqph_nums,0)*b.s_price) AS xp_cysums,
        cast(null as int) as sell_nums,cast(null as numeric(18,6)) as sell_sums,
        cast(null as int) as pf_cynums,cast(null as numeric(18,6)) as pf_cysums
into @@temptable
FROM u_indent a
LEFT JOIN dbo.u_indentsub b ON a.id=b.code
LEFT JOIN dbo.u_form_refsub ref ON a.id=ref.code
left join b_depot t1 on a.setdepot_id = t1.id
where a.sure>0 and isnull(a.ov_sure,0) =0 and a.sure_date > @start_date and t1.d_type <79");
            // The d_type clause starts as "and (1=2" so each selected type can be added with "or".
            // Example: dh and ph set produce " and (1=2 or a.d_type = 0 or a.d_type = 2)". When no
            // flag is set, the clause is not appended and every d_type passes.
            string d_type = "";
            bool d_type_flag = false;
            d_type += " and (1=2";
            if (p.CheckParameter("filter_dtype_dh"))
            {
                d_type += " or a.d_type = 0";
                d_type_flag = true;
            }
            if (p.CheckParameter("filter_dtype_bh"))
            {
                d_type += " or a.d_type = 1";
                d_type_flag = true;
            }
            if (p.CheckParameter("filter_dtype_ph"))
            {
                d_type += " or a.d_type = 2";
                d_type_flag = true;
            }
            if (p.CheckParameter("filter_dtype_dx"))
            {
                d_type += " or a.d_type = 3";
                d_type_flag = true;
            }
            if (p.CheckParameter("filter_dtype_md"))
            {
                d_type += " or a.d_type = 4";
                d_type_flag = true;
            }
            // The closing parenthesis is added only when at least one type was chosen, so the
            // unfinished clause is never sent.
            if (d_type_flag)
            {
                d_type += ")";
                sqlbuilder.AppendLine(d_type);

            }
            if (p.CheckParameter("filter_setdpt"))
            {
                // The fixed table names ##power@setdpt, ##power@getdpt and ##power@sty are used
                // here instead of the table names held on p. access=1 is always required, and
                // selection=1 only when the matching filter is present.
                sqlbuilder.AppendLine(" and exists(select 1 from ##power@setdpt t1 where t1.id = a.setdepot_id and t1.selection=1 and t1.access=1)");
            }
            else
            {
                sqlbuilder.AppendLine(" and exists(select 1 from ##power@setdpt t1 where t1.id = a.setdepot_id and t1.access=1)");
            }

            if (p.CheckParameter("filter_getdpt"))
            {
                sqlbuilder.AppendLine(" and exists(select 1 from ##power@getdpt t1 where t1.id = a.depot_id and t1.selection=1 and t1.access=1)");
            }
            else
            {
                sqlbuilder.AppendLine(" and exists(select 1 from ##power@getdpt t1 where t1.id = a.depot_id and t1.access=1)");
            }

            if (p.CheckParameter("filter_style"))
            {
                sqlbuilder.AppendLine(" AND EXISTS(select 1 from u_indentstyle t1,##power@sty t2\r\nwhere t1.style_id = t2.id and t1.code = a.id and t2.selection=1 and t2.access=1)");
            }
            // The date switch runs without a CheckParameter guard. A filter_date value other than
            // "0", "1" or "2" adds no range.
            if (p.Get("filter_date").Value == "0")
            {
                sqlbuilder.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
            }
            if (p.Get("filter_date").Value == "1")
            {
                sqlbuilder.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
            }
            if (p.Get("filter_date").Value == "2")
            {
                sqlbuilder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    // The search also matches a.cz_code, which the other queries do not search.
                    sqlbuilder.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%' 
or a.cz_code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%'
)");
                }

            }
            // GROUP BY is the last text appended, after every WHERE fragment.
            sqlbuilder.AppendLine("group by a.id,a.setdepot_id,a.depot_id");

            // d_type and parent_id are sent but not referenced by this SQL. The d_type limit comes
            // only from the flag clause above.
            sqlbuilder.Execute(new
            {
                d_type = type,
                parent_id = p.Parent_Id,
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                start_date = startDate
            });
            string dt = sqlbuilder.TableName;
            return dt;
        }

        /// <summary>
        /// 订金可结比率
        /// </summary>
        /// <param name="where"></param>
        /// <returns></returns>
        public decimal getdjkj_rate(DbBase db, object @where)
        {
            // Looks up the merchant that is the parent of the depot in @depot_id, so @where must
            // carry depot_id. A NULL djkj_scale is read as 0.
            var sql = @"SELECT isnull(b.djkj_scale ,0) as djkj_scale
FROM b_depot a,dbo.b_merchant b
WHERE a.parentid = b.id AND a.id = @depot_id;";
            var djkj_scale = db.QueryItem(sql, @where);
            return djkj_scale.GetDecimal("djkj_scale");
        }

        /// <summary>
        /// 记录预订单的参照关系
        /// </summary>
        /// <returns></returns>
        public void addIndentcz(DbBase db, object @where)
        {
            // The existence check stops the same (code, cz_id) pair from being inserted twice, so
            // a repeated call adds nothing. @where must supply both code and cz_id.
            var sql = @"if not exists(select 1 from u_indent_cz where code = @code and cz_id = @cz_id)
begin
    insert into u_indent_cz(code,cz_id,cr_date)values(@code,@cz_id,getdate());
end;";
            db.Execute(sql, @where);
        }

        /// <summary>
        /// 服务端配货单查询参照用
        /// </summary>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="type">0-调拨预订单单，1-批发预订单</param>
        /// <returns></returns>
        public DbPageTable QueryIndent2(DbBase db, DbPageTable pt, CloudParamEntity p,int type)
        {
            // sqlbase holds the permission fragments that go inside the inner grouped query. sql
            // holds the outer query plus the filters that act on its computed columns.
            var sqlbase = new StringBuilder();
            var sql = new StringBuilder();

            if (p.CheckParameter("filter_setdpt"))
            {
                sqlbase.AppendLine(string.Format(" and exists(select 1 from {0} t1 where t1.selection=1 and t1.access=1 and t1.id = a.setdepot_id)",p.PowerSetdptTable));
            }
            else
            {
                sqlbase.AppendLine(string.Format(" and exists(select 1 from {0} t1 where t1.access=1 and t1.id = a.setdepot_id)",p.PowerSetdptTable));
            }

            if (p.CheckParameter("filter_getdpt"))
            {
                // The receiving depot is checked against PowerDepotTable here, while
                // QueryIndentNew uses PowerGetdptTable.
                sqlbase.AppendLine(string.Format(" and exists(select 1 from {0} t1 where t1.selection=1 and t1.access=1 and t1.id = a.depot_id)", p.PowerDepotTable));
            }
            else
            {
                sqlbase.AppendLine(string.Format(" and exists(select 1 from {0} t1 where t1.access=1 and t1.id = a.depot_id)", p.PowerDepotTable));
            }

            if (p.CheckParameter("filter_style"))
            {
                sqlbase.AppendLine(string.Format(" and exists(select 1 from u_indentstyle t1,{0} t2 where t1.code = a.id and t1.style_id = t2.id and t2.selection=1 and t2.access=1)",p.PowerStyleTable));
            }

            // The inner query groups each indent as in QueryIndent3. quota totals the value of
            // confirmed quota lines per cz_id, and b totals confirmed sales of quotas per cz_id.
            // states is only 2 (znums at or below refnums, NULL refnums read as 0) or 3. Example:
            // znums 30 with refnums 30 gives 2, and refnums 10 gives 3. "WHERE 1=1" lets every
            // later filter start with "and".
            sql.AppendLine($@"SELECT a.id,a.d_type,a.code,t1.depotid AS setdepot_id,t1.s_name AS setdepot_name,t2.depotid AS depotid,t2.s_name AS depot_name,
        a.selltype,a.salestype,a.set_date,a.cr_date,a.cr_name,
	   a.chk_date,a.chk_name,a.sure_date,a.sure_name,a.bill,a.comment,wms.wms_name,
	   CASE WHEN a.znums<=ISNULL(a.refnums,0) THEN 2 ELSE 3 END AS states,
	   a.znums,a.spsums,a.refnums,ISNULL(quota.spsums,0) AS refsums,b.znums AS sell_nums,b.spsums AS sell_sums,
       a.xp_cynums,ISNULL(a.spsums,0)-ISNULL(quota.spsums,0) AS xp_cysums,a.refnums-b.znums AS pf_cynums,ISNULL(quota.spsums,0)-b.spsums AS pf_cysums
FROM (
	SELECT a.id,@d_type AS d_type,MAX(a.code) AS code,MAX(a.selltype) AS selltype,MAX(a.salestype) AS salestype,
		   MAX(a.set_date) AS set_date,MAX(a.cr_date) AS cr_date,MAX(a.cr_name) AS cr_name,MAX(a.chk_date) AS chk_date,
		   MAX(a.chk_name) AS chk_name,MAX(a.sure_date) AS sure_date,MAX(a.sure_name) AS sure_name,MAX(a.bill) AS bill,
		   MAX(a.comment) AS comment,a.setdepot_id,a.depot_id,SUM(b.nums) AS znums,SUM(b.nums*b.s_price) AS spsums,
		   MAX(a.wms_states) AS wms_states,MAX(ISNULL(ref.xqph_nums,0)) AS refnums,
		   SUM(ISNULL(b.nums,0))-MAX(ISNULL(ref.xqph_nums,0)) AS xp_cynums
	FROM u_indent a
	LEFT JOIN dbo.u_indentsub b ON a.id=b.code
	LEFT JOIN dbo.u_form_refsub ref ON a.id=ref.code
    WHERE a.sure>0 AND ISNULL(a.ov_sure,0)=0 AND a.d_type=@d_type
            {sqlbase.ToString()}
	GROUP BY a.id,a.setdepot_id,a.depot_id
) AS a
LEFT JOIN 
(
   select a.cz_id,sum(b.nums*b.s_price) as spsums
   from dbo.u_quota a
   inner join dbo.u_quotasub b on a.id=b.code 
   where a.sure>0
   group by a.cz_id
) AS quota ON quota.cz_id=a.id
LEFT JOIN 
(
	SELECT a.cz_id,SUM(c.nums) AS znums,SUM(c.nums*c.s_price) AS spsums
	FROM dbo.u_quota a
	LEFT JOIN dbo.u_sell b ON a.id=b.cz_id
	LEFT JOIN dbo.u_sellsub c ON b.id=c.code
    WHERE b.sure>0 and a.cz_id > 0
	GROUP BY a.cz_id
) AS b ON a.id=b.cz_id
LEFT JOIN dbo.b_depot t1 ON t1.id=a.setdepot_id
LEFT JOIN dbo.b_depot t2 ON t2.id=a.depot_id
LEFT JOIN dbo.u_form_refsub ref ON a.id=ref.code
LEFT JOIN dbo.view_wms_states wms ON wms.wms_states = a.wms_states
WHERE 1=1");
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    // The two datediff tests in seconds form an inclusive range. The date must be
                    // no earlier than the begin and no later than the end, to the second.
                    sql.AppendLine(@" and datediff(ss,@filter_begdate,a.cr_date) >= 0 and datediff(ss,@filter_enddate,a.cr_date) <= 0");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(@" and datediff(ss,@filter_begdate,a.chk_date) >= 0 and datediff(ss,@filter_enddate,a.chk_date) <= 0");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(@" and datediff(ss,@filter_begdate,a.sure_date) >= 0 and datediff(ss,@filter_enddate,a.sure_date) <= 0");
                }
            }

            // State "0" keeps indents missing from u_indent_cz. State "1" keeps indents that some
            // u_quota row has as cz_id. States "2" and "3" compare znums with refnums.
            if (p.Get("filter_states").Value == "0")
            {
                sql.AppendLine(" and a.id not in(select code from u_indent_cz(nolock))");
            }
            if (p.Get("filter_states").Value == "1")
            {
                sql.AppendLine(" and a.id in (select cz_id from u_quota(nolock) where cz_id>0)");
            }
            if (p.Get("filter_states").Value == "2")
            {
                sql.AppendLine(@"and isnull(a.znums,0) <= isnull(a.refnums,0)");
            }
            if (p.Get("filter_states").Value == "3")
            {
                sql.AppendLine(@"and isnull(a.znums,0) > isnull(a.refnums,0)");
            }

            // t1 is the sending depot here as well.
            if (p.UserType == Cloud.Public.EnumUserType.Fa)
            {
                sql.AppendLine(" and t1.d_type <79 ");
            }

            //物流调拨区分内外调
            if (p.MenuId == 3001008)
            {
                // t1 and t2 are the two depots of the indent, and their shared parentid must equal
                // @parent_id.
                sql.AppendLine(@" and t1.parentid = t2.parentid and t1.parentid = @parent_id");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    sql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or t1.depotid like '%'+@filter_search_text+'%' 
or t1.s_name like '%'+@filter_search_text+'%' 
or t2.depotid like '%'+@filter_search_text+'%' 
or t2.s_name like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%')");
                }

            }
            // The outer query becomes the page source, sorted with the "cr_date desc" key just
            // like QueryIndent.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "cr_date desc";
            return db.PageQuery(pt, new
            {
                d_type = type,
                parent_id = p.Parent_Id,
                filter_states= p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });
        }

        /// <summary>
        /// 获取预订单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetIndent(DbBase db, string id)
        {
            // Returns the single u_indent header row whose id matches.
            return db.Single("select * from dbo.u_indent where id=@id", new { id = id });
        }

        /// <summary>
        /// 更新预订单配货状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="refstates"></param>
        /// <param name="indent_id"></param>
        /// <returns></returns>
        public void UpdateRefStates(DbBase db, int refstates, string indent_id)
        {
            // Changes only the refstates column of the u_indent row with that id.
            db.Update("u_indent", new { refstates = refstates }, new { id = indent_id });
        }

        /// <summary>
        /// 建立配货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddQuota(DbBase db, object data)
        {
            // Inserts one u_quota row built from the properties of data.
            db.Insert("u_quota", data);
        }
        /// <summary>
        ///检查预订单是否已经生成配货单
        ///reftype指配货订（1）还是电商配货（2），两者不能同一预订单生成配货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public DbObject formrefbill(DbBase db, string id, int reftype,int dtype)
        {
            // A row with op 1 comes back only when u_form_ref already holds this code with the
            // same reftype and dtype. Callers use that to see whether the indent has already been
            // used.
            string sql = "SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = @reftype AND dtype = @dtype";
            return db.Single(sql,new { id = id, reftype = reftype, dtype = dtype });
        }

        /// <summary>
        /// 更新u_form_ref表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddFromRef(DbBase db, object data)
        {
            // Adds one u_form_ref row built from data.
            db.Insert("u_form_ref", data);
        }

        /// <summary>
        /// 更新u_form_ref表信息 参照数+1
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="reftype"></param>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            // ISNULL makes the first increment on a NULL refcount give 1. It updates every row
            // with that code and reftype, whatever its dtype, and creates nothing when no row
            // matches.
            string sql = "UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype";

            db.Execute(sql, new
            {
                id = id,
                reftype = reftype,
            });
        }

        /// <summary>
        /// 获取预订单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="indent_id"></param>
        /// <param name="setdepot_id"></param>
        /// <returns></returns>
        public DbArray GetIndentSub(DbBase db,string indent_id,string setdepot_id,CloudParamEntity p,string vregion_id="",bool filter_ref_kfnum=false)
        {
            // Returns, per clothing_id, how much of the indent is still available to reference.
            // That is the indent detail total minus what quotas already took. Open quotas (ov_sure
            // 0) count their quota lines, while closed quotas count their confirmed sales lines
            // instead. The filter_ref_pnum and filter_ref_knum flags choose whether stock at the
            // sending depot also caps the result.
            var sql=new StringBuilder();
            if (p.CheckParameter("filter_ref_pnum"))
            {
                // Example: the indent has 10 of a clothing item, an open quota holds 3, and a
                // closed quota's confirmed sales shipped 2. #temp_cz then holds 3 and 2,
                // #temp_cysub sums 5, and 5 remain. With p_num 4 at @setdepot_id the row returns
                // 4. With p_num 0 it is dropped.
                sql.AppendLine(@"
--参照明细数量
IF OBJECT_ID('tempdb..#temp_sub')<>0 drop table #temp_sub
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
INTO #temp_sub
FROM u_indentsub AS a 
INNER JOIN dbo.b_clothing AS b ON a.clothing_id=b.id
WHERE a.code = @indent_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	
--参照数量，(有结案，则取发货)
IF OBJECT_ID('tempdb..#temp_cz') <> 0 drop table #temp_cz
CREATE TABLE #temp_cz
(
    clothing_id BIGINT,
    nums INT
)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
INSERT INTO #temp_cz(clothing_id,nums)
SELECT b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_quota AS a 
INNER JOIN u_quotasub AS b ON a.id = b.code
WHERE ISNULL(a.ov_sure,0) = 0 AND a.cz_id = @indent_id
GROUP BY b.clothing_id

--参照数量，结案单据取发货数量
INSERT INTO #temp_cz(clothing_id,nums)
SELECT c.clothing_id,SUM(c.nums) AS nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0 AND a.cz_id = @indent_id
GROUP BY c.clothing_id

IF OBJECT_ID('tempdb..#temp_cysub') <> 0 drop table #temp_cysub
SELECT a.clothing_id,c.style_id,c.color_id,c.size_id,SUM(a.nums) AS nums
INTO #temp_cysub
FROM #temp_cz AS a
INNER JOIN dbo.b_clothing AS c ON a.clothing_id = c.id
GROUP BY a.clothing_id,c.style_id,c.color_id,c.size_id

--库存数量
IF OBJECT_ID('tempdb..#temp_stock')<>0 drop table #temp_stock
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.p_num
INTO #temp_stock
FROM view_b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
WHERE depot_id = @setdepot_id");

                if (filter_ref_kfnum)
                {
                    // With filter_ref_kfnum, p_num is lowered to kf_num from c_hr_b_stock at
                    // @vregion_id, but only for clothing whose style is in U_FH_FHSTYLE. Example:
                    // p_num 8 and kf_num 5 give 5. A missing c_hr_b_stock row reads as 0, so p_num
                    // becomes 0.
                    sql.AppendLine(@"
UPDATE A
SET A.p_num=CASE WHEN ISNULL(A.p_num,0)>ISNULL(B.kf_num,0) THEN ISNULL(B.kf_num,0) ELSE A.P_NUM END
FROM #temp_stock A
LEFT JOIN c_hr_b_stock B (NOLOCK) ON (b.depot_id=@vregion_id and a.clothing_id=b.clothing_id)
LEFT JOIN B_CLOTHING C ON A.CLOTHING_ID=C.ID
WHERE EXISTS(SELECT 1 FROM U_FH_FHSTYLE AA WHERE AA.STYLE_ID=C.STYLE_ID)
");
                }

                // The LEFT JOIN to #temp_stock is combined with cc.p_num > 0 in the WHERE, so
                // clothing with no stock row at the depot is left out. The CASE returns the
                // smaller of the remaining quantity and stock.
                sql.AppendLine(@"
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	   CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		    THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	   aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM #temp_sub AS aa
LEFT JOIN #temp_cysub AS bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN #temp_stock AS cc ON aa.clothing_id=cc.clothing_id
WHERE cc.p_num > 0 
AND CASE WHEN ISNULL(aa.nums,0) - ISNULL(bb.nums,0) > cc.p_num 
         THEN cc.p_num 
         ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END > 0");
                if (p.CheckParameter("filter_ref_style"))
                {
                    // The style restriction from UserPowerData.GetStyle for the current user is
                    // appended to the final SELECT's WHERE, which is where the script text ends.
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId,1, "aa.style_id"));
                }
            }

            // This mode is the same as the one above but caps by k_num and ignores the regional
            // limit. If both flags are set, only the p_num script above is used.
            else if (p.CheckParameter("filter_ref_knum"))
            {
                // Example: remaining 7 with k_num 3 returns 3, while remaining 2 with k_num 3
                // returns 2.
                sql.AppendLine(@"
--参照明细数量
IF OBJECT_ID('tempdb..#temp_sub') <> 0 drop table #temp_sub
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
	   MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
	   MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
INTO #temp_sub
FROM u_indentsub AS a 
INNER JOIN dbo.b_clothing AS b ON a.clothing_id=b.id
WHERE a.code=@indent_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id

--参照数量，(有结案，则取发货)
IF OBJECT_ID('tempdb..#temp_cz') <> 0 drop table #temp_cz
CREATE TABLE #temp_cz
(
    clothing_id BIGINT,
    nums INT
)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
INSERT INTO #temp_cz(clothing_id,nums)
SELECT b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_quota AS a 
INNER JOIN u_quotasub AS b ON a.id = b.code
WHERE ISNULL(a.ov_sure,0) = 0 AND a.cz_id = @indent_id
GROUP BY b.clothing_id

--参照数量，结案单据取发货数量
INSERT INTO #temp_cz(clothing_id,nums)
SELECT c.clothing_id,SUM(c.nums) AS nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0 AND a.cz_id = @indent_id
GROUP BY c.clothing_id

IF OBJECT_ID('tempdb..#temp_cysub') <> 0 drop table #temp_cysub
SELECT a.clothing_id,c.style_id,c.color_id,c.size_id,SUM(a.nums) AS nums
INTO #temp_cysub
FROM #temp_cz AS a
INNER JOIN dbo.b_clothing AS c ON a.clothing_id = c.id
GROUP BY a.clothing_id,c.style_id,c.color_id,c.size_id

--库存数量
IF OBJECT_ID('tempdb..#temp_stock') <> 0 drop table #temp_stock
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.k_num
INTO #temp_stock
FROM view_b_stock AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id

SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	   CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		    THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	   aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM #temp_sub AS aa
LEFT JOIN #temp_cysub AS bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN #temp_stock AS cc ON aa.clothing_id=cc.clothing_id
WHERE cc.k_num > 0 
AND CASE WHEN ISNULL(aa.nums,0) - ISNULL(bb.nums,0) > cc.k_num 
         THEN cc.k_num ELSE ISNULL(aa.nums,0) - ISNULL(bb.nums,0) END > 0");
                if (p.CheckParameter("filter_ref_style"))
                {
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId,1, "aa.style_id"));
                }
            }

            // With neither stock flag set, no stock is consulted. Every clothing item with a
            // positive remainder is returned at its full remainder.
            if (!p.CheckParameter("filter_ref_pnum") && !p.CheckParameter("filter_ref_knum"))
            {
                sql.AppendLine(@"
--参照明细数量
IF OBJECT_ID('tempdb..#temp_sub') <> 0 drop table #temp_sub
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
INTO #temp_sub
FROM u_indentsub AS a 
INNER JOIN dbo.b_clothing AS b ON a.clothing_id=b.id
WHERE a.code = @indent_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id

--参照数量，(有结案，则取发货)
IF OBJECT_ID('tempdb..#temp_cz') <> 0 drop table #temp_cz
CREATE TABLE #temp_cz
(
    clothing_id BIGINT,
    nums INT
)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
INSERT INTO #temp_cz(clothing_id,nums)
SELECT b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_quota AS a 
INNER JOIN u_quotasub AS b ON a.id = b.code
WHERE ISNULL(a.ov_sure,0) = 0 AND a.cz_id = @indent_id
GROUP BY b.clothing_id

--参照数量，结案单据取发货数量
INSERT INTO #temp_cz(clothing_id,nums)
SELECT c.clothing_id,SUM(c.nums) AS nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0 AND a.cz_id = @indent_id
GROUP BY c.clothing_id

IF OBJECT_ID('tempdb..#temp_cysub') <> 0 drop table #temp_cysub
SELECT a.clothing_id,c.style_id,c.color_id,c.size_id,SUM(a.nums) AS nums
INTO #temp_cysub
FROM #temp_cz AS a
INNER JOIN dbo.b_clothing AS c ON a.clothing_id = c.id
GROUP BY a.clothing_id,c.style_id,c.color_id,c.size_id

SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
  	   ISNULL(aa.nums,0) - ISNULL(bb.nums,0) AS nums,
	   aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM #temp_sub AS aa
LEFT JOIN #temp_cysub AS bb ON aa.clothing_id = bb.clothing_id
WHERE ISNULL(aa.nums,0) - ISNULL(bb.nums,0) > 0");
                if (p.CheckParameter("filter_ref_style"))
                {
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }
            // All three parameters are always sent. vregion_id defaults to an empty string, and
            // only the kf_num update references it.
            return db.Query(sql.ToString(), new
            {
                indent_id = indent_id,
                setdepot_id = setdepot_id,
                vregion_id = vregion_id
            });
        }

        /// <summary>
        /// 检查参照中的区域是否足够的数量可以来参照（配货）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="quota_id"></param>
        /// <param name="vregion_id"></param>
        /// <returns></returns>
        public DbObject CheckRegionKFIsEnough(DbFactory db, string quota_id, string vregion_id)
        {
            //计算：草稿和审核状态的配货单占用的区域可分数
            var sql = string.Format(@"

--计算：草稿和审核状态的配货单占用的区域可分数
IF OBJECT_ID(N'tempdb.dbo.#ZY_NUMS') IS NOT NULL DROP TABLE #ZY_NUMS;

SELECT B.CLOTHING_ID,SUM(B.NUMS) AS ZY_NUMS AS NUMS INTO #ZY_NUMS
FROM U_QUOTA A(NOLOCK) 
INNER JOIN U_QUOTASTYLE C(NOLOCK) ON A.ID=C.CODE
INNER JOIN U_QUOTASUB B(NOLOCK) ON A.ID=B.CODE AND C.ID=B.STYLE_CODE
WHERE A.VREGION_ID=@vregion_id 
AND A.SURE<1
AND A.ID<>@quota_id
AND EXISTS(SELECT 1 FROM U_FH_FHSTYLE AA WHERE AA.STYLE_ID=C.STYLE_ID)
GROUP BY B.CLOTHING_ID


");
            // The batch gathers into #ZY_NUMS, per clothing, the quantities on quotas for
            // @vregion_id that are not confirmed (SURE<1). It excludes @quota_id itself and keeps
            // only styles listed in U_FH_FHSTYLE. QueryItem then runs the batch with both ids.
            return db.QueryItem(sql, new
            {
                quota_id = quota_id,
                vregion_id = vregion_id,
            });

        }

        /// <summary>
        /// 获取虚拟区域
        /// </summary>
        /// <param name="db"></param>
        /// <param name="indent_id"></param>
        /// <returns></returns>
        public DbObject GetVRegionId(DbFactory db, string indent_id)
        {
            // The id is looked up in u_quota, and its depot is matched to the virtual region rows
            // that list that depot. A region qualifies when its comma-separated d_types contains
            // the quota's d_type minus 2. Both sides are wrapped in commas so that only whole
            // entries match. Example: d_type 4 looks for ",2," in ",1,2,3," and matches, but would
            // not match ",12,".
            var sql = string.Format(@"
SELECT d.vregion_id,d.vregion_name,d.vregion_code
FROM u_quota A(NOLOCK) INNER JOIN(
		SELECT aa.d_types,aa.id AS vregion_id,bb.depot_id,aa.name as vregion_name,aa.code as vregion_code
		FROM c_hr_virtual_regiondpt aa INNER JOIN c_hr_virtual_regiondptsub bb ON aa.id=bb.code
)d ON a.depot_id=d.depot_id
WHERE A.ID=@id
AND CHARINDEX(','+ CAST((ISNULL(a.d_type-2,0)) AS varchar(10)) +','  ,  ','+d.d_types+',')>0
");
            return db.QueryItem(sql, new
            {
                id = indent_id
            });
        }

        /// <summary>
        /// 检查配货单对应的发出的分店是否对应需要检查的区域
        /// </summary>
        /// <param name="db"></param>
        /// <param name="indent_id"></param>
        /// <returns></returns>
        public DbObject CheckIsFHdpt(DbFactory db, string indent_id)
        {
            // Returns the quota's setdepot_id only when that depot is listed in u_fh_fhdpt.
            var sql = @"
SELECT 
a.setdepot_id
FROM u_quota a INNER JOIN u_fh_fhdpt b on a.setdepot_id=b.depot_id
WHERE a.id = @id
";
            return db.QueryItem(sql, new
            {
                id = indent_id
            });
        }

        /// <summary>
        /// 检查配货单里的款式在分货款式表里有没有，没有就是错误的
        /// </summary>
        /// <param name="indent_id"></param>
        /// <returns></returns>
        public DbArray chkQuotaStyleInVirtualFHStyle(DbFactory db, string indent_id)
        {
            // Lists the quota's styles that appear in u_fh_fhstyle with states=1, with the style
            // code and name taken from b_style.
            var sql = @"SELECT 
A.style_id,b.styleid,b.s_name as stylename
FROM u_quotastyle a INNER JOIN b_style b on a.style_id=b.id
WHERE a.code = @code
AND exists (select 1 from u_fh_fhstyle aa where aa.style_id=a.style_id and aa.states=1)
";
            return db.Query(sql, new
            {
                code = indent_id
            });
        }

        /// <summary>
        /// 检查区域的可分数 是否足够
        /// </summary>
        /// <param name="db"></param>
        /// <param name="indent_id"></param>
        /// <returns></returns>
        public DbArray CheckRegionKFNums(DbFactory db, string indent_id)
        {
            // Returns every column of the joined detail and header rows whose u_indentsub id
            // equals the value passed in.
            var sql = @"
SELECT *
FROM u_indentsub a INNER JOIN u_indent b ON a.code=b.id

WHERE a.id=@id
";
            return db.Query(sql, new
            {
                id = indent_id
            });
        }

        /// <summary>
        /// 添加配货单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddQuotaSub(DbBase db, object data)
        {
            // Inserts one u_quotasub row built from data.
            db.Insert("u_quotasub", data);
        }

        /// <summary>
        /// 添加配货款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddQuotaStyle(DbBase db, object data)
        {   
            // Inserts one u_quotastyle row built from data.
            db.Insert("u_quotastyle", data);
        }

        /// <summary>
        /// 生成配货分类使用
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public DbArray GetQuotaStyle(DbBase db, string id)
        {
            // Produces one row per style on the quota. boxid numbers the styles from 1 in order of
            // styleid, nums adds up every clothing item of the style, and price fields take MAX.
            // Example: sizes with 2 and 3 pieces of one style give nums 5.
            var sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_quotasub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// 统计汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetQuotaSummany(DbBase db, string id)
        {
            // Totals the quota lines: the piece count and nums times each price field. A quota
            // with no lines gets NULL in every total, because SUM over no rows is NULL.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_quotasub where code=@id
             ", new { id = id });
        }

        /// <summary>
        /// 根据派货汇总数量
        /// 更新配货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="code"></param>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            // Writes the fields of data onto the u_quota row with id equal to code, such as the
            // totals from GetQuotaSummany.
            db.Update("u_quota", data, new { id = code });
        }

        /// <summary>
        /// 配货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable GetQuotaItem(DbBase db, string id)
        {
            var sql = new StringBuilder();
            // Both depot joins are INNER, so a quota whose sending or receiving depot is missing
            // from b_depot returns no row.
            sql.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_quota a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            return db.QueryTable(sql.ToString(), new { id = id });
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="fields_type"></param>
        /// <returns></returns>
        public string CreateTMP(DbFactory db, string fields_type)
        {
            var sql = new SqlBuilderEntity(db);
            // fields_type is column-definition text placed as-is inside CREATE TABLE. Example: "id
            // bigint" gives a one-column #tmp. SELECT INTO then copies that empty structure into
            // the builder's table, whose name is returned.
            sql.Sql.AppendLine($@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    {fields_type}
)

SELECT *
INTO @@temptable
FROM #tmp
");
            sql.Execute(new { });
            return sql.TableName;
        }

        /// <summary>
        /// 插入记录并返回可插入的记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tmpTableName"></param>
        /// <param name="tablename"></param>
        /// <param name="typename"></param>
        /// <param name="cr_user"></param>
        /// <returns></returns>
        public DbArray InsertAndQueryOKItems(DbFactory db, string tmpTableName, string tablename, string typename, string cr_user, string cr_name)
        {
            var sql = new SqlBuilderEntity(db);
            // flag is 1 when no pending (states 0) s_batchbill_info record exists for the bill,
            // typename and cr_user, and -1 otherwise. Message records are inserted only for flag 1
            // bills whose u_indent creator is @cr_user. The same bills are then returned as
            // distinct bill_id values. A bill that already has a pending record is neither
            // inserted nor returned.
            sql.Sql.AppendLine($@"
IF OBJECT_ID(N'tempdb.dbo.#data') IS NOT NULL DROP TABLE #data;

select a.id as bill_id,c.code as bill_code,b.id as info_id,case when isnull(b.id,0)=0 then 1 else -1 end as flag,c.cr_user
into #data
from {tmpTableName} a 
left join s_batchbill_info b on (a.id=b.bill_id and b.typename=@typename and b.cr_user=@cr_user and b.states=0)
left join u_indent c(nolock) on a.id=c.id

--添加记录
insert into s_batchbill_info(tablename,id,msg,cr_date,typename,cr_user,cr_name,states,bill_id,bill_code)
select @tablename,dbo.func_newid(),'消息记录['+CONVERT(VARCHAR(50),GETDATE(),120)+']',GETDATE(),@typename,@cr_user,@cr_name,0,a.bill_id,a.bill_code
from #data a where a.flag>0 and a.cr_user=@cr_user

select distinct a.bill_id from #data a where a.flag>0 and a.cr_user=@cr_user ;

");

            // Runs the batch with the four values. The returned rows come from the final SELECT of
            // distinct bill ids.
            return sql.Query(new
            {
                tablename = tablename,
                typename = typename,
                cr_user = cr_user,
                cr_name = cr_name
            });
        }
    }
}

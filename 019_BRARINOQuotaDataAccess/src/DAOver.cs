/*
 * Builds paged list queries over confirmed documents and marks single documents as closed, using
 * the Cloud.Public database helpers. queryData picks one of nine query builders from filter_type.
 * Each builder assembles SQL in a StringBuilder from a fixed SELECT plus optional conditions read
 * from the CloudParamEntity, stores the SQL and a sort order on the DbPageTable, and passes both
 * to DbFactory.PageQuery with named parameters. Every builder computes cy_nums as total quantity
 * minus referenced quantity, and filter_states splits rows by that difference and by ov_sure. The
 * Update methods set ov_sure to 1 on one row, which moves it into filter_states 3 of the matching
 * query.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    /// Keeps no state of its own. Each method receives the database object and parameters it needs,
    /// and the query builders write their SQL and sort order into the DbPageTable they are given.
    /// </summary>
    public class DAOver
    {
        /// <summary>
        /// Routes by filter_type to a source table: 1 u_plan, 2 u_make, 3 u_indent, 4 u_quota, 5
        /// u_moveplan with d_type 0, 6 u_moveplan with d_type 1, 7 u_outindentsq, 8 u_outindentchk,
        /// 9 u_indepotplan. For any other value no query runs, and the caller gets back the pg it
        /// passed in, unchanged.
        /// </summary>
        public DbPageTable queryData(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {            
            // filter_type is read again for every test. The tests exclude each other, so at most
            // one builder runs and its result becomes the return value.
            if (p.Get("filter_type").AsInt32 == 1)
            {
                pg = queryPlan(db, pg, p);
            }
            if (p.Get("filter_type").AsInt32 == 2)
            {
                pg = queryMake(db, pg, p);
            }
            if (p.Get("filter_type").AsInt32 == 3)
            {
                pg = queryIndent(db, pg, p);
            }
            if (p.Get("filter_type").AsInt32 == 4)
            {
                pg = queryQuota(db, pg, p);
            }
            if (p.Get("filter_type").AsInt32 == 5)
            {
                pg = queryMovePlan(db, pg, p);
            }
            if (p.Get("filter_type").AsInt32 == 6)
            {
                pg = queryMsellPlan(db, pg, p);
            }
            if (p.Get("filter_type").AsInt32 == 7)
            {
                pg = queryOutIndentSq(db, pg, p);
            }
            if (p.Get("filter_type").AsInt32 == 8)
            {
                pg = queryOutIndentChk(db, pg, p);
            }
            if (p.Get("filter_type").AsInt32 == 9)
            {
                pg = queryIndepotplanChk(db, pg, p);
            }
            return pg;
        }

        /// <summary>
        /// 取得指定的移库单
        /// </summary>
        public DbObject getMove(DbBase db, String id)
        {
            // The DbBase is cast to DbFactory, so passing any other DbBase type throws
            // InvalidCastException. The id is bound as a parameter and is never spliced into the
            // SQL text.
            return ((DbFactory)db).QueryItem("select * from u_move where id = @id",
                 new { id });
        }

        /// <summary>
        /// 查询生产派工单
        /// </summary>
        public DbPageTable queryPlan(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            // The SELECT reads u_plan rows with sure>0. The inner joins to b_supplier and b_depot
            // drop any plan whose supplier_id or depot_id has no match. sczd_nums comes from the
            // left-joined u_form_refsub; when a plan has no such row, ISNULL turns it into 0 and
            // cy_nums equals znums. Example: znums 100, sczd_nums 30 gives cy_nums 70. The NOT
            // EXISTS hides a plan for as long as some u_make row with cz_id equal to its id still
            // has sure=0.
            StringBuilder s = new StringBuilder();
            //单据有效排产单
            s.AppendLine(@"SELECT isnull(a.ov_sure,0) as ov_sure_states,d.supplierid,d.supplierid AS setdepotid,d.s_name AS setdepot_name,
e.depotid AS depotid,e.s_name AS depot_name,a.*
,b.sczd_nums AS ref_nums,ISNULL(a.znums,0)-ISNULL(b.sczd_nums,0) cy_nums
FROM dbo.u_plan a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype='1013'
INNER JOIN dbo.b_supplier d ON d.id=a.supplier_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.u_make t1 WHERE t1.cz_id=a.id AND t1.sure=0) AND a.sure>0");
            // State 1 keeps open plans (ov_sure null or 0) with nothing left to reference.
            // Example: znums 100 and sczd_nums 100 give 0, so the row is kept. A plan with znums 0
            // and no refsub row also lands here. A filter_states of 0, or any value outside 1–3,
            // adds no state condition.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.sczd_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            // State 2 keeps open plans with a nonzero remainder. znums 100 and sczd_nums 30 give
            // 70. A negative remainder, such as sczd_nums 120 giving −20, also counts here.
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.sczd_nums,0) != 0");//未引用
            }
            // State 3 keeps closed plans whatever their quantities, for example one that
            // UpdatePlanStates set to ov_sure=1.
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            // This clause is added on every call. BETWEEN includes both ends, so a row whose
            // sure_date equals filter_enddate is kept.
            s.AppendLine("AND a.sure_date between @filter_begdate and @filter_enddate");            
            // A row stays if the text occurs anywhere in any of the listed columns. The text is
            // bound as a parameter and wrapped in % inside the SQL, so a % or _ typed by the user
            // acts as a LIKE wildcard.
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            // Inside the derived table the alias a names u_planstyle, so the a.style_id passed to
            // GetStyle points at the style row. Outside it, code=a.id compares against the outer
            // plan. A plan is kept when at least one of its style rows satisfies the returned
            // fragment.
            if (p.CheckParameter("filter_style"))
            {
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_planstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            // Here the GetSetdpt fragment is built against a.supplier_id, because plans join a
            // supplier rather than a sending depot.
            if (p.CheckParameter("filter_supplier"))
            {
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.supplier_id"));
            }
            // Narrows by the receiving depot column a.depot_id, using the fragment returned by
            // GetGetdpt.
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            
            // Every optional fragment has to be appended before this point, because the string is
            // taken only once.
            pg.Sql = s.ToString();
            // The value is an ordering list, not a key column: newest sure_date first, ties broken
            // by code.
            pg.PrimaryKey = "sure_date desc,code";
            // The anonymous object's property names must match the @ placeholders in the SQL.
            // filter_search_text is supplied even when no search clause was appended.
            return db.PageQuery(pg, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// 取得指定的销售出库
        /// </summary>
        public DbObject getMsell(DbBase db, String id)
        {
            // Same pattern as getMove, over u_msell. The cast and the parameter binding behave the
            // same way.
            return ((DbFactory)db).QueryItem("select * from u_msell where id = @id",
                 new { id });
        }

        /// <summary>
        /// 取得指定的移库通知
        /// </summary>
        public DbObject getMovePlan(DbBase db, String id)
        {
            // Returns the u_moveplan row with that id, of either d_type.
            return ((DbFactory)db).QueryItem("select * from u_moveplan where id = @id",
                 new { id });
        }

        /// <summary>
        /// 查询生产领料单
        /// </summary>
        public DbPageTable queryMake(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            // Same structure as queryPlan, but over u_make. The referenced quantity is zdsc_nums,
            // and a material issue is hidden while a u_plansked row pointing at it through cz_id
            // has sure=0. Example: znums 50 with no refsub row gives cy_nums 50.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"SELECT isnull(a.ov_sure,0) as ov_sure_states,d.supplierid,d.supplierid AS setdepotid,d.s_name AS setdepot_name,
e.depotid AS depotid,e.s_name AS depot_name,a.*
,b.zdsc_nums AS ref_nums,ISNULL(a.znums,0)-ISNULL(b.zdsc_nums,0) cy_nums
FROM dbo.u_make a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype='1006'
INNER JOIN dbo.b_supplier d ON d.id=a.supplier_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.u_plansked t1 WHERE t1.cz_id=a.id AND t1.sure=0) AND a.sure>0");
            // State 1 keeps open rows whose znums minus zdsc_nums is 0, e.g. 50 and 50. State 2
            // keeps open rows with a remainder, e.g. 50 and 20 giving 30.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.zdsc_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.zdsc_nums,0) != 0");//未引用
            }
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            // Applies the same inclusive confirmation-date window as the other builders.
            s.AppendLine("AND a.sure_date between @filter_begdate and @filter_enddate");            
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_style"))
            {
                // The style links come from u_makestyle. The alias shadowing works as in
                // queryPlan: a.style_id is the style row's column and code=a.id is the outer
                // u_make row.
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_makestyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_supplier"))
            {
                // Like plans, material issues are narrowed by supplier column a.supplier_id.
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }

            pg.Sql = s.ToString();
            pg.PrimaryKey = "sure_date desc,code";
            // Runs the page query with the same parameter set as queryPlan. Rows come back sorted
            // newest sure_date first.
            return db.PageQuery(pg, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// 查询订单
        /// </summary>
        public DbPageTable queryIndent(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // The d depot join is keyed on a.setdepot_id and e on a.depot_id. A document is hidden while an
            // unconfirmed u_quota row refers to it, and the referenced quantity comes from
            // xqph_nums. Unlike the other queries, ov_sure is selected without ISNULL, so
            // ov_sure_states can be null here.
            s.AppendLine(@"SELECT a.ov_sure as ov_sure_states,d.depotid AS setdepotid,d.s_name AS setdepot_name,
e.depotid AS depotid,e.s_name AS depot_name,a.*
,b.xqph_nums AS ref_nums,ISNULL(a.znums,0)-ISNULL(b.xqph_nums,0) cy_nums
FROM dbo.u_indent a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype='1012'
INNER JOIN dbo.b_depot d ON d.id=a.setdepot_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.u_quota t1 WHERE t1.cz_id=a.id AND t1.sure=0) AND a.sure>0");
            // The state tests wrap ov_sure in ISNULL. A row with null ov_sure therefore counts as
            // open for states 1 and 2, even though its ov_sure_states column reads null.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.xqph_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.xqph_nums,0) != 0");//未引用
            }
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            // Orders are windowed by their own sure_date, inclusive at both ends.
            s.AppendLine("AND a.sure_date between @filter_begdate and @filter_enddate");            
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            // Style links for orders are read from u_indentstyle. The inner a names that table,
            // not u_indent.
            if (p.CheckParameter("filter_style"))
            {
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_indentstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            // Orders filter on filter_setdpt against the sending depot a.setdepot_id. A supplier
            // filter is not applied here.
            if (p.CheckParameter("filter_setdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            
            pg.Sql = s.ToString();
            pg.PrimaryKey = "sure_date desc,code";
            // Passes the same parameters as the other builders. The result is whatever PageQuery
            // returns for this SQL and page settings.
            return db.PageQuery(pg, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// 查询配货通知
        /// </summary>
        public DbPageTable queryQuota(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            // Covers u_quota. Both joins go to b_depot: d on setdepot_id supplies setdepotid and
            // setdepot_name, e on depot_id supplies the receiving depot. The referenced quantity
            // is phfc_nums. A quota is hidden while an unconfirmed u_sell row names it in cz_id.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"SELECT isnull(a.ov_sure,0) as ov_sure_states,d.depotid AS setdepotid ,d.s_name AS setdepot_name ,
e.depotid AS depotid,e.s_name AS depot_name,a.*
,b.phfc_nums AS ref_nums,ISNULL(a.znums,0)-ISNULL(b.phfc_nums,0) cy_nums
FROM dbo.u_quota a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype='1013'
INNER JOIN dbo.b_depot d ON d.id=a.setdepot_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.u_sell t1 WHERE t1.cz_id=a.id AND t1.sure=0) AND a.sure>0");
            // State tests use phfc_nums. Example: znums 80 and phfc_nums 80 give state 1; 80 and
            // 50 give state 2 with cy_nums 30.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.phfc_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.phfc_nums,0) != 0");//未引用
            }
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            s.AppendLine("AND a.sure_date between @filter_begdate and @filter_enddate");            
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Style links for quotas come from u_quotastyle.
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_quotastyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            // Sending-depot filter on a.setdepot_id, as for orders.
            if (p.CheckParameter("filter_setdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }

            pg.Sql = s.ToString();
            pg.PrimaryKey = "sure_date desc,code";
            // Same parameter set and sort as the other builders.
            return db.PageQuery(pg, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// 查询调拨通知
        /// </summary>
        public DbPageTable queryMovePlan(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            // Covers only u_moveplan rows with d_type 0, with mvfc_nums as the referenced
            // quantity. A row is hidden while an unconfirmed u_move row carries its id in cz_id.
            // queryMsellPlan reads the same table with d_type 1, so each u_moveplan row appears
            // under filter_type 5 or 6 according to its d_type.
            StringBuilder s = new StringBuilder();
                s.AppendLine(@"SELECT isnull(a.ov_sure,0) as ov_sure_states,d.depotid AS setdepotid ,d.s_name AS setdepot_name ,
e.depotid AS depotid ,e.s_name AS depot_name,a.*
,b.mvfc_nums AS ref_nums, ISNULL(a.znums,0)-ISNULL(b.mvfc_nums,0) cy_nums
FROM dbo.u_moveplan a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype='1016'
INNER JOIN dbo.b_depot d ON d.id=a.setdepot_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.u_move t1 WHERE t1.cz_id=a.id AND t1.sure=0) AND a.d_type = 0  AND a.sure>0");
            // State tests compare znums with mvfc_nums, using the same three-way split as the
            // other builders.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.mvfc_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.mvfc_nums,0) != 0");//未引用
            }
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            // The leading space keeps the clause apart even when the previous fragment did not end
            // in a line break.
            s.AppendLine(" AND a.sure_date between @filter_begdate and @filter_enddate");            
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Style links come from u_moveplanstyle. queryMsellPlan reads the same style
                // table.
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_moveplanstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_setdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            
            pg.Sql = s.ToString();
            pg.PrimaryKey = "sure_date desc,code";
            // Same parameter set and sort as the other builders.
            return db.PageQuery(pg, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// 查询销售放行通知
        /// </summary>
        public DbPageTable queryMsellPlan(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            // Also reads u_moveplan, but only d_type 1 rows. Here the referenced quantity is
            // kqfc_nums, and the row is hidden while an unconfirmed u_msell row points at it.
            // Example: znums 60 and kqfc_nums 0 give cy_nums 60, so the row falls in state 2.
            StringBuilder s = new StringBuilder();
                s.AppendLine(@"SELECT isnull(a.ov_sure,0) as ov_sure_states,d.depotid AS setdepotid ,d.s_name AS setdepot_name ,
e.depotid AS depotid ,e.s_name AS depot_name,a.*
,b.kqfc_nums AS ref_nums, ISNULL(a.znums,0)-ISNULL(b.kqfc_nums,0) cy_nums
FROM dbo.u_moveplan a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype='1017'
INNER JOIN dbo.b_depot d ON d.id=a.setdepot_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.u_msell t1 WHERE t1.cz_id=a.id AND t1.sure=0) AND a.d_type = 1 AND a.sure>0");
            // The state split here uses kqfc_nums, not mvfc_nums, even though the source table is
            // the same as in queryMovePlan.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.kqfc_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.kqfc_nums,0) != 0");//未引用
            }
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            s.AppendLine(" AND a.sure_date between @filter_begdate and @filter_enddate");            
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Shares the u_moveplanstyle links with queryMovePlan. The d_type condition above
                // is what keeps the two lists apart.
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_moveplanstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_setdpt"))
            {
                // Sending-depot filter on a.setdepot_id.
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            
            pg.Sql = s.ToString();
            pg.PrimaryKey = "sure_date desc,code";
            // Same parameter set and sort as the other builders.
            return db.PageQuery(pg, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// 查询退货申请
        /// </summary>
        public DbPageTable queryOutIndentSq(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            // Covers u_outindentsq, with thsp_nums as the referenced quantity. A row is hidden
            // while an unconfirmed u_outindentchk row points at it. u_outindentchk is itself the
            // source for filter_type 8, so the two queries cover consecutive steps of one chain.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"SELECT isnull(a.ov_sure,0) as ov_sure_states,d.depotid AS setdepotid ,d.s_name AS setdepot_name ,
e.depotid AS depotid ,e.s_name AS depot_name,a.*
,b.thsp_nums AS ref_nums, ISNULL(a.znums,0)-ISNULL(b.thsp_nums,0) cy_nums
FROM dbo.u_outindentsq a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype='1019'
INNER JOIN dbo.b_depot d ON d.id=a.setdepot_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.u_outindentchk t1 WHERE t1.cz_id=a.id AND t1.sure=0)  AND a.sure>0");

            // State tests use thsp_nums. Example: znums 10 and thsp_nums 4 give cy_nums 6, so the
            // row falls in state 2.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.thsp_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.thsp_nums,0) != 0");//未引用
            }
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            s.AppendLine(" AND a.sure_date between @filter_begdate and @filter_enddate");            
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Style links come from u_outindentsqstyle.
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_outindentsqstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_setdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            
            pg.Sql = s.ToString();
            pg.PrimaryKey = "sure_date desc,code";
            // Same parameter set and sort as the other builders.
            return db.PageQuery(pg, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// 查询退货放行
        /// </summary>
        public DbPageTable queryOutIndentChk(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            // Covers u_outindentchk, with thfc_nums as the referenced quantity. A row is hidden
            // while an unconfirmed u_outindentset row names it in cz_id.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"SELECT isnull(a.ov_sure,0) as ov_sure_states,d.depotid AS setdepotid ,d.s_name AS setdepot_name ,
e.depotid AS depotid ,e.s_name AS depot_name,a.*
,b.thfc_nums AS ref_nums, ISNULL(a.znums,0)-ISNULL(b.thfc_nums,0) cy_nums
FROM dbo.u_outindentchk a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype='1019'
INNER JOIN dbo.b_depot d ON d.id=a.setdepot_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.u_outindentset t1 WHERE t1.cz_id=a.id AND t1.sure=0) AND a.sure>0");

            // State tests use thfc_nums. A closed row, with ov_sure nonzero, appears only under
            // state 3.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.thfc_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.thfc_nums,0) != 0");//未引用
            }
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            s.AppendLine(" AND a.sure_date between @filter_begdate and @filter_enddate");            
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Style links come from u_outindentchkstyle.
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_outindentchkstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_setdpt"))
            {
                // Sending-depot filter on a.setdepot_id.
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }

            pg.Sql = s.ToString();
            pg.PrimaryKey = "sure_date desc,code";
            // The object also carries filter_d_type. The SQL text built above contains no
            // @filter_d_type placeholder.
            return db.PageQuery(pg, new { filter_d_type = p.Get("filter_d_type").ToInt32(), filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// 查询入库放行通知
        /// </summary>
        public DbPageTable queryIndepotplanChk(DbFactory db, DbPageTable pg, CloudParamEntity p)
        {
            // Covers u_indepotplan. Like queryPlan it joins b_supplier, so setdepotid here holds
            // the supplier's supplierid. The referenced quantity is ckrk_nums. A row is hidden
            // while an unconfirmed u_indepot row points at it. This is the only builder whose
            // u_form_ref type is bound through @reftype instead of being written into the SQL.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"SELECT isnull(a.ov_sure,0) as ov_sure_states,d.supplierid,d.supplierid AS setdepotid,d.s_name AS setdepot_name,
e.depotid AS depotid,e.s_name AS depot_name,a.*
,b.ckrk_nums AS ref_nums,ISNULL(a.znums,0)-ISNULL(b.ckrk_nums,0) cy_nums
FROM dbo.u_indepotplan a
LEFT JOIN dbo.u_form_refsub AS b ON b.code=a.id
LEFT JOIN dbo.u_form_ref c ON a.id = c.code AND c.reftype=@reftype
INNER JOIN dbo.b_supplier d ON d.id=a.supplier_id
INNER JOIN dbo.b_depot e ON e.id=a.depot_id
WHERE NOT EXISTS(SELECT 1 FROM dbo.[u_indepot] t1 WHERE t1.cz_id=a.id AND t1.sure=0) AND a.sure>0");
            // The state tests here use ckrk_nums, the same column as the cy_nums expression above.
            if (p.Get("filter_states").AsInt32 == 1)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.ckrk_nums,0) = 0");//引用之后的已结单和人工结单的排除
            }
            if (p.Get("filter_states").AsInt32 == 2)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)=0 AND ISNULL(a.znums,0)-ISNULL(b.ckrk_nums,0) != 0");//未引用
            }
            if (p.Get("filter_states").AsInt32 == 3)
            {
                s.AppendLine("AND ISNULL(a.ov_sure,0)!=0");
            }
            // Applies the same inclusive date window on a.sure_date as the other builders.
            s.AppendLine("AND a.sure_date between @filter_begdate and @filter_enddate");            
            if (p.CheckParameter("filter_search_text"))
            {
                //单据编号 供应商 地点 备注
                s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or d.s_name like '%'+@filter_search_text+'%' or d.s_name like '%'+@filter_search_text+'%' or e.depotid like '%'+@filter_search_text+'%' or e.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_style"))
            {
                // Style links come from u_indepotplanstyle.
                s.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_indepotplanstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_supplier"))
            {
                // Narrows by supplier column a.supplier_id, as queryPlan and queryMake do.
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            
            pg.Sql = s.ToString();
            pg.PrimaryKey = "sure_date desc,code";
            // reftype is passed as the integer 1003 to fill @reftype in the u_form_ref join. The
            // other builders write their type code into the SQL as a quoted literal instead.
            return db.PageQuery(pg, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, reftype = 1003 });
        }

        /// <summary>
        /// 审核订单时更新订单状态
        /// </summary>
        public void UpdateIndentStates(DbBase db, String ov_name, DateTime ov_date, String id)
        {
            ((DbFactory)db).Execute(@"UPDATE dbo.u_indent SET ov_sure=1,ov_name=@ov_name,ov_date=@ov_date WHERE id=@id", new { ov_name, ov_date, id });
        }

        /// <summary>
        /// 审核取消订单时更新订单状态
        /// </summary>
        public void UpdateOutIndentSqStates(DbBase db, String ov_name, DateTime ov_date, String id)
        {
            ((DbFactory)db).Execute(@"UPDATE dbo.u_outindentsq SET ov_sure=1,ov_name=@ov_name,ov_date=@ov_date WHERE id=@id", new { ov_name, ov_date, id });
        }

        /// <summary>
        /// 审核排产派工单时更新排产派工单状态
        /// </summary>
        public void UpdatePlanStates(DbBase db, String ov_name, DateTime ov_date, String id)
        {
            ((DbFactory)db).Execute(@"UPDATE dbo.u_plan SET ov_sure=1,ov_name=@ov_name,ov_date=@ov_date WHERE id=@id", new { ov_name, ov_date, id });
        }

        /// <summary>
        /// 更新生产领料单时更新生产领料单状态
        /// </summary>
        public void UpdateMakeStates(DbBase db, String ov_name, DateTime ov_date, String id)
        {
            ((DbFactory)db).Execute(@"UPDATE dbo.u_make SET ov_sure=1,ov_name=@ov_name,ov_date=@ov_date WHERE id=@id", new { ov_name, ov_date, id });
        }

        /// <summary>
        /// 更新入库通知时更新入库通知状态
        /// </summary>
        public void UpdateIndepotplanStates(DbBase db, String ov_name, DateTime ov_date, String id)
        {
            ((DbFactory)db).Execute(@"UPDATE dbo.u_indepotplan SET ov_sure=1,ov_name=@ov_name,ov_date=@ov_date WHERE id=@id", new { ov_name, ov_date, id });
        }

    }

}

/*
 * Reads and writes supplier certificate bills: header rows in u_certsup and detail rows in
 * u_certsub, linked by u_certsub.code = u_certsup.id. The class holds no state, so every method
 * works on the DbBase the caller passes in. Headers are added, edited and deleted here. query
 * builds a filtered, paged list joined to b_supplier. check_status and check_chksure read a bill's
 * state before edit_status changes it. GetSupplierCertSub returns one bill's header and details
 * together.
 */
using Cloud.Public;
using Cloud.Public.Entity;
namespace BRARINO.Finance.DataAccess {

    public class DASupplierCert {

        public void add(DbBase db, object data) {
            db.Insert("u_certsup", data);
        }

        public void edit(DbBase db, object data, string v) {
            db.Update("u_certsup", data, new { id = v });
        }

        /// <summary>
        /// Detail rows are deleted before their header, both matched on the same id.
        /// </summary>
        public void del(DbBase db, string id) {
            db.Delete("u_certsub", new { code = id });
            db.Delete("u_certsup", new { id = id });
        }

        public DbPageTable query(DbBase db, DbPageTable pg, CloudParamEntity p) {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // Missing amounts count as 0. If yssums is greater, wssums is the difference and
            // wfsums is NULL; otherwise wfsums holds the difference (0 when equal) and wssums is
            // NULL. For example, yssums 100 and yfsums 30 give wssums 70. WHERE 1=1 lets every
            // filter below start with " and".
            sql.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name,
	wssums = CASE WHEN isnull(a.yssums,0)>ISNULL(a.yfsums,0) THEN ISNULL(a.yssums,0)-ISNULL(a.yfsums,0) END,
	wfsums = CASE WHEN ISNULL(a.yssums,0)<=ISNULL(a.yfsums,0) THEN ISNULL(a.yfsums,0)-ISNULL(a.yssums,0) END	
FROM u_certsup a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id 
WHERE 1=1");
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine(" and a.states=@filter_states");
            }
            // The filter_date value picks the date column: "0" crdate, "1" chk_date, "2"
            // sure_date. Any other value adds no date condition, and BETWEEN includes both bounds.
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
            // Without filter_supplier, an EXISTS clause from GetSupplier is still appended
            // directly to the builder's Sql, so some supplier restriction applies either way.
            if (p.CheckParameter("filter_supplier"))
            {
                sql.SetPowerSupplier(p,"a.supplier_id");
            }else{
                sql.Sql.AppendFormat(" and exists({0})", p.GetSupplier(0, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The search text is bound as a parameter and matched as a substring across five
                // columns.
                sql.AppendLine(@" and (b.supplierid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%')");
            }

            pg.Sql = sql.ToSql();
            // Orders pages by newest crdate first, with code breaking ties.
            pg.PrimaryKey = "crdate desc,code";

            // Every parameter is bound even when its filter was not added to the SQL.
            return db.PageQuery(pg, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
            });
        }

        public DbObject check_status(DbBase db, string id) {
            return db.Single("select id,chk_sure,sure from dbo.u_certsup where id=@id", new { id = id });
        }

        public void check_chksure(DbBase db, string id)
        {
            // Throws ResultException when the bill has no detail rows.
            if (!db.ExistsSql("select top 1 1 from dbo.u_certsub where code=@id", new { id = id })) {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// Unlike edit, the caller supplies the full where condition.
        /// </summary>
        public void edit_status(DbBase db, object data, object where) {
            db.Update("dbo.u_certsup", data, where);
        }

        public object GetSupplierCertSub(DbBase db, string bill_id)
        {
            string sql = @"SELECT  t_s.code ,
                                    t_sup.supplierid ,
                                    t_sup.s_name suppliername ,
                                    t_s.set_fktype ,
                                    CAST(t_s.set_date AS DATE) set_date ,
                                    t_s.comment m_comment ,
                                    t_sub.boxid ,
                                    t_sub.st_km_code ,
                                    t_sub.st_km_name ,
                                    t_sub.st_zy ,
                                    t_sub.yfsums ,
                                    t_sub.yssums ,
                                    t_sub.comment sub_comment
                            FROM    dbo.u_certsup t_s ,
                                    dbo.u_certsub t_sub ,
                                    dbo.b_supplier t_sup
                            WHERE   t_s.id = t_sub.code
                                    AND t_s.supplier_id = t_sup.id
                                    AND t_s.id = @bill_id";
            // The comma joins act as inner joins, so a bill with no detail rows or no matching
            // supplier returns no rows.
            return db.Query(sql,new { bill_id = bill_id });
        }
    }
}

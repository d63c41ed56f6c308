/*
 * Manages sales plan headers in u_dpt_salesplan, their depot links in u_dpt_salesplandpt and
 * per-depot monthly amounts in u_dpt_salesplansub, with each child row holding the header id in
 * code. Linking and unlinking depots reads #dpt, which depends on AddPowerDepot being called on
 * the same builder first. The monthly amounts can be published to s_dpt_salesplan by
 * intoDptSalesPlan, read back by readDptSales and withdrawn by delDptSalesPlan.
 * getdptSalesPlanTempTable compares published plan figures with confirmed retail sales for a year.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    public class DADepotSalesPlan
    {
        /// <summary>
        /// Pages over plan headers, newest cr_date first by the key given to the page. filter_date
        /// chooses among cr_date (0), chk_date (1) and sure_date (2), and any other value leaves
        /// dates unfiltered.
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable page,CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("select *");
            s.AppendLine("from u_dpt_salesplan a");
            s.AppendLine("where 1=1");
            if(p.CheckParameter("filter_states")){
                s.AppendLine(" and a.states = @filter_states");
            }
            if(p.CheckParameter("filter_date")){
                if(p.Get("filter_date").Value=="0"){
                    s.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if(p.Get("filter_date").Value=="1"){
                    s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if(p.Get("filter_date").Value=="2"){
                    s.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if(p.CheckParameter("filter_search_text")){
                // The search applies only when the text is non-empty. It then matches code,
                // comment or set_text as a substring, joined with or.
                if(p.Get("filter_search_text").Value!=""){
                    s.AppendLine(" and ");
                    s.AppendLine("(");
                    s.AppendLine("    a.code like '%'+@filter_search_text+'%'");
                    s.AppendLine("    or a.comment like '%'+@filter_search_text+'%'");
                    s.AppendLine("    or a.set_text like '%'+@filter_search_text+'%'");
                    s.AppendLine(")");
                }
            }
            page.Sql = s.ToString();
            page.PrimaryKey = "cr_date desc";
            // Every parameter is bound even when its condition was skipped, so the values are
            // supplied whether or not the SQL uses them.
            return db.PageQuery(page, new { filter_search_text = p.Get("filter_search_text").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_states = p.Get("filter_states").Value });
        }        
        public void Add(DbBase db,object data)
        {
            db.Insert("u_dpt_salesplan", data);
        }
        public DbObject getItem(DbBase db, string id)
        {
           return  db.QueryItem("select * from u_dpt_salesplan where id = @id",new {id = id});
        }
        public void edit(DbBase db,object data,string id)
        {
            db.Update("u_dpt_salesplan", data, new { id = id });
        }
        /// <summary>
        /// Inserts a link for each depot in #dpt that is not yet tied to the plan, so an existing
        /// link is neither duplicated nor changed.
        /// </summary>
        public void addDepot(DbBase db,string code,CloudParamEntity p)
        {
           SqlBuilderEntity s = new SqlBuilderEntity(db);
           s.AddPowerDepot(p);
           s.AppendLine("MERGE INTO u_dpt_salesplandpt AS a");
           s.AppendLine("USING(");
           s.AppendLine("	SELECT id FROM #dpt");
           s.AppendLine("	) AS b ON a.code = @code AND a.depot_id = b.id");
           s.AppendLine("WHEN NOT MATCHED THEN INSERT(id,code,depot_id)");
           s.AppendLine("VALUES(dbo.func_id(),@code,b.id);");
           s.Execute(new {code = code});
        }
        /// <summary>
        /// Both deletes use the same where object, so it must name columns that exist in both
        /// u_dpt_salesplandpt and u_dpt_salesplansub.
        /// </summary>
        public void deldepotItem(DbBase db, object where)
        {
            db.Delete("u_dpt_salesplandpt", where);
            db.Delete("u_dpt_salesplansub", where);
        }
        /// <summary>
        /// For the depots in #dpt, drops both the link rows and the monthly amounts under this
        /// plan, so no orphan amounts remain for an unlinked depot.
        /// </summary>
        public void delDepot(DbBase db, string code, CloudParamEntity p)
        {
           SqlBuilderEntity s = new SqlBuilderEntity(db);
           s.AddPowerDepot(p);
           s.AppendLine("delete from u_dpt_salesplandpt where code = @code and depot_id in(select id from #dpt);");
           s.AppendLine("delete from u_dpt_salesplansub where code = @code and depot_id in(select id from #dpt);");
           s.Execute(new {code = code});
        }
        /// <summary>
        /// Sets one depot's amount for one month. data must carry code, depot_id, st_month and
        /// sums. A second call with the same key overwrites sums instead of adding a row.
        /// </summary>
        public void setDepotPlanVar(DbBase db,object data)
        {
            StringBuilder p = new StringBuilder();
            p.Append("MERGE INTO u_dpt_salesplansub AS a\r\n");
            p.Append("USING\r\n");
            p.Append("(\r\n");
            p.Append("	SELECT @code AS code,@depot_id AS depot_id,@st_month AS st_month,@sums AS sums\r\n");
            p.Append("	) AS b ON a.code = b.code AND a.depot_id = b.depot_id AND a.st_month = b.st_month\r\n");
            p.Append("WHEN NOT MATCHED THEN INSERT(id,code,depot_id,st_month,sums)\r\n");
            p.Append("VALUES(dbo.func_id(),b.code,b.depot_id,b.st_month,b.sums)\r\n");
            p.Append("WHEN MATCHED THEN UPDATE SET a.sums = b.sums;");
            db.Execute(p.ToString(),data);
        }
        /// <summary>
        /// Spreads one month's amount over all depots linked to the plan. For example, sums 2000
        /// for st_month 4 with two linked depots gives two rows of 2000.
        /// </summary>
        public void setDepotPlanVar2(DbBase db, object data)
        {
            StringBuilder p = new StringBuilder();
            p.Append("MERGE INTO u_dpt_salesplansub AS a\r\n");
            p.Append("USING\r\n");
            p.Append("(\r\n");
            p.Append("	SELECT @code AS code,t1.depot_id,@st_month AS st_month,@sums AS sums\r\n");
            p.Append("	FROM u_dpt_salesplandpt t1\r\n");
            p.Append("	WHERE t1.code = @code\r\n");
            p.Append("	) AS b ON a.code = b.code AND a.depot_id = b.depot_id AND a.st_month = b.st_month\r\n");
            p.Append("WHEN NOT MATCHED THEN INSERT(id,code,depot_id,st_month,sums)\r\n");
            p.Append("VALUES(dbo.func_id(),b.code,b.depot_id,b.st_month,b.sums)\r\n");
            p.Append("WHEN MATCHED THEN UPDATE SET a.sums = b.sums;");
            db.Execute(p.ToString(),data);
        }
        /// <summary>
        /// The monthly and link rows are found by code, which holds the plan id, and are cleared
        /// before the header row itself.
        /// </summary>
        public void del(DbBase db,string id)
        {
            db.Delete("u_dpt_salesplansub", new { code = id });
            db.Delete("u_dpt_salesplandpt", new { code = id });
            db.Delete("u_dpt_salesplan", new { id = id });
        }
        /// <summary>
        /// Merges monthly amounts into s_dpt_salesplan for the plan's year; matched rows are
        /// overwritten, daily amount included, but keep their existing cz_id.
        /// </summary>
        public void intoDptSalesPlan(DbBase db, string id)
        {
            // A new row keeps this plan's id in cz_id. The final update and delDptSalesPlan both
            // rely on that value to find the rows the plan owns.
            StringBuilder p = new StringBuilder();
            p.Append("MERGE INTO s_dpt_salesplan AS a\r\n");
            p.Append("USING\r\n");
            p.Append("(\r\n");
            p.Append("	SELECT t2.st_year,t1.* \r\n");
            p.Append("	FROM dbo.u_dpt_salesplansub t1,u_dpt_salesplan t2\r\n");
            p.Append("	WHERE t1.code = t2.id and t2.id = @id\r\n");
            p.Append("	) AS b ON a.depot_id = b.depot_id AND a.st_year = b.st_year AND a.st_month = b.st_month\r\n");
            p.Append("WHEN NOT MATCHED THEN INSERT(depot_id,st_year,st_month,m_sums,cz_id,st_day_nums)\r\n");
            p.Append("	VALUES(b.depot_id,b.st_year,b.st_month,b.sums,@id,dbo.func_get_days(b.st_year,b.st_month))\r\n");
            p.Append("WHEN MATCHED THEN UPDATE \r\n");
            p.Append("SET a.m_sums = b.sums,\r\n");
            p.Append("	a.st_day_nums = dbo.func_get_days(b.st_year,b.st_month),\r\n");
            p.Append("	a.st_day_sums = b.sums / dbo.func_get_days(b.st_year,b.st_month);\r\n");
            p.Append("\r\n");
            // Runs after the merge so the new day count is used, for example 28000 over 28 days
            // gives 1000; only rows owned by this plan through cz_id are recalculated here, the
            // matched rows of another plan got theirs in the merge.
            p.Append("UPDATE s_dpt_salesplan SET st_day_sums = m_sums / st_day_nums\r\n");
            p.Append("WHERE cz_id = @id;");
            db.Execute(p.ToString(), new { id = id });
        }
        /// <summary>
        /// Removes only rows carrying this plan's cz_id. Rows the plan overwrote but another plan
        /// inserted are kept.
        /// </summary>
        public void delDptSalesPlan(DbBase db,string id)
        {
            db.Delete("s_dpt_salesplan", new { cz_id = id });
        }
        /// <summary>
        /// Refreshes the plan's monthly rows from s_dpt_salesplan for the header's year. Only
        /// linked depots that have stored rows are deleted and rebuilt, with m_sums copied into
        /// sums. A linked depot with nothing stored keeps its amounts.
        /// </summary>
        public void readDptSales(DbBase db,string id)
        {
            StringBuilder p = new StringBuilder();
            p.Append("SELECT b.* INTO #data\r\n");
            p.Append("FROM dbo.u_dpt_salesplandpt a,s_dpt_salesplan b,u_dpt_salesplan c\r\n");
            p.Append("WHERE a.code = c.id AND c.id = @code AND c.st_year = b.st_year AND a.depot_id = b.depot_id;\r\n");
            p.Append("\r\n");
            p.Append("DELETE FROM u_dpt_salesplansub WHERE code = @code\r\n");
            p.Append("	AND depot_id IN(SELECT depot_id FROM #data);\r\n");
            p.Append("\r\n");
            p.Append("INSERT INTO u_dpt_salesplansub(id,code,depot_id,st_month,sums)\r\n");
            p.Append("SELECT dbo.func_id(),@code,depot_id,st_month,m_sums\r\n");
            p.Append("FROM #data;");
            db.Execute(p.ToString(),new {code = id});
        }
       /// <summary>
       /// Produces a yearly comparison table per depot and month, limited to the depots in #dpt. It
       /// returns the builder's TableName.
       /// </summary>
       public string getdptSalesPlanTempTable(DbBase db ,int st_year,CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.AddPowerDepot(p);
            // Retail lines with sure > 0 are totalled as nums times s_price per depot and month of
            // sure_date. These totals are unioned with the plan's m_sums and summed into one row
            // per depot and month. For example, sales of 300 and no plan give m_sums 0, which the
            // last update turns into null.
            s.Append("IF OBJECT_ID('tempdb..#depot_data')<>0 DROP TABLE #depot_data;\r\nSELECT a.id,a.depotid,a.s_name AS depot_name,a.helpid\r\nINTO #depot_data\r\nFROM b_depot a\r\nWHERE a.id IN(SELECT id FROM #dpt);\r\nWITH sub AS \r\n(\r\n	SELECT a.depot_id,YEAR(a.sure_date) AS st_year,MONTH(a.sure_date) AS st_month,\r\n		SUM(b.nums*b.s_price) AS spsums,0.00 AS m_sums\r\n	FROM dbo.u_retail a (NOLOCK),u_retailsub b (NOLOCK) ,#depot_data t1\r\n	WHERE a.id = b.code AND a.sure > 0\r\n		AND a.depot_id = t1.id\r\n		AND YEAR(a.sure_date) = @st_year\r\n	GROUP BY a.depot_id,YEAR(a.sure_date),MONTH(a.sure_date)\r\n	UNION ALL\r\n	SELECT a.depot_id,a.st_year,a.st_month,0.00 AS spsums,a.m_sums\r\n	FROM s_dpt_salesplan a,#depot_data b\r\n	WHERE a.depot_id = b.id and a.st_year = @st_year\r\n	)\r\nSELECT sub.depot_id,b.depotid,b.depot_name,b.helpid,sub.st_year,sub.st_month,SUM(sub.spsums) AS spsums,SUM(sub.m_sums) AS m_sums\r\nINTO @@temptable\r\nFROM sub ,#depot_data AS b\r\nWHERE sub.depot_id = b.id\r\nGROUP BY sub.depot_id,b.depotid,b.depot_name,b.helpid,sub.st_year,sub.st_month;\r\n\r\nupdate @@temptable set spsums = null where spsums = 0;\r\nupdate @@temptable set m_sums = null where m_sums = 0;\r\n");
            s.Execute(new { st_year = st_year });
            return s.TableName;
        }
    }
}

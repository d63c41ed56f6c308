/*
 * Reads and writes depot sales plans whose headers live in u_dpt_salesemp, depot links in
 * u_dpt_salesempdpt, and one amount per plan, depot and month in u_dpt_salesempsub. Child rows
 * store the header id in their code column, and that column ties the three tables together. Depots
 * are linked or unlinked through a #dpt table that is read after AddPowerDepot is called on the
 * same builder. Monthly amounts are set for one depot or for all linked depots. intoDptSalesPlan
 * copies a plan's months into s_dpt_salesplan, and readDptSales copies them back.
 * getdptSalesPlanTempTable sets recorded retail sales against planned amounts per depot and month.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    public class DADepotSalesEmpPlan
    {
        /// <summary>
        /// Builds a paged query over plan headers. The opening where 1=1 lets each optional filter
        /// be appended with a leading and. filter_date picks the date column: 0 for cr_date, 1 for
        /// chk_date and 2 for sure_date. Any other value adds no date condition, and both bounds
        /// always come from filter_begdate and filter_enddate.
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable page,CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("select *");
            s.AppendLine("from u_dpt_salesemp a");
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
                // An empty search text adds no condition. Otherwise the text is matched as a
                // substring of code, comment or set_text, so 'A1' finds code 'XA10'.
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
            // All four values are passed on every call, whether or not the matching condition was
            // appended to the SQL.
            return db.PageQuery(page, new { filter_search_text = p.Get("filter_search_text").Value, filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_states = p.Get("filter_states").Value });
        }        
        public void Add(DbBase db, object data)
        {
            db.Insert("u_dpt_salesemp",data);
        }
        public DbObject getItem(DbBase db, string id)
        {
           return db.QueryItem("select * from u_dpt_salesemp where id = @id",new { id = id });
        }
        public void edit(DbBase db,object data,string id)
        {
            db.Update("u_dpt_salesemp",data,new { id = id });
        }
        /// <summary>
        /// Links the depots in #dpt to the plan code. The merge has no matched branch, so a depot
        /// that is already linked is left as it is, and calling this twice adds no duplicate link.
        /// #dpt is not created in this SQL, so AddPowerDepot must be called on the builder before
        /// the text is appended.
        /// </summary>
        public void addDepot(DbBase db,string code,CloudParamEntity p)
        {
           SqlBuilderEntity s = new SqlBuilderEntity(db);
           s.AddPowerDepot(p);
           s.AppendLine("MERGE INTO u_dpt_salesempdpt AS a");
           s.AppendLine("USING(");
           s.AppendLine("	SELECT id FROM #dpt");
           s.AppendLine("	) AS b ON a.code = @code AND a.depot_id = b.id");
           s.AppendLine("WHEN NOT MATCHED THEN INSERT(id,code,depot_id)");
           s.AppendLine("VALUES(dbo.func_id(),@code,b.id);");
           s.Execute(new {code = code});
        }
        /// <summary>
        /// The same where object filters both the link table and the monthly table, so each of its
        /// properties must be a column in both tables, such as code or depot_id.
        /// </summary>
        public void deldepotItem(DbBase db,object where)
        {
            db.Delete("u_dpt_salesempdpt", where);
            db.Delete("u_dpt_salesempsub", where);
        }
        /// <summary>
        /// Removes the depot links and their monthly amounts, but only for depots listed in #dpt
        /// and only under this plan's code.
        /// </summary>
        public void delDepot(DbBase db,string code,CloudParamEntity p)
        {
           SqlBuilderEntity s = new SqlBuilderEntity(db);
           s.AddPowerDepot(p);
           s.AppendLine("delete from u_dpt_salesempdpt where code = @code and depot_id in(select id from #dpt);");
           s.AppendLine("delete from u_dpt_salesempsub where code = @code and depot_id in(select id from #dpt);");
           s.Execute(new {code = code});
        }
        /// <summary>
        /// Upserts one amount keyed by code, depot_id and st_month, so data must supply those three
        /// values and sums. If a row with that key exists, only its sums is replaced.
        /// </summary>
        public void setDepotPlanVar(DbBase db,object data)
        {
            StringBuilder p = new StringBuilder();
            p.Append("MERGE INTO u_dpt_salesempsub AS a\r\n");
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
        /// Writes the same sums for one month into every depot linked to the plan in
        /// u_dpt_salesempdpt. For example, three linked depots and sums 5000 give three rows of
        /// 5000. A depot without a link row is not touched.
        /// </summary>
        public void setDepotPlanVar2(DbBase db,object data)
        {
            StringBuilder p = new StringBuilder();
            p.Append("MERGE INTO u_dpt_salesempsub AS a\r\n");
            p.Append("USING\r\n");
            p.Append("(\r\n");
            p.Append("	SELECT @code AS code,t1.depot_id,@st_month AS st_month,@sums AS sums\r\n");
            p.Append("	FROM u_dpt_salesempdpt t1\r\n");
            p.Append("	WHERE t1.code = @code\r\n");
            p.Append("	) AS b ON a.code = b.code AND a.depot_id = b.depot_id AND a.st_month = b.st_month\r\n");
            p.Append("WHEN NOT MATCHED THEN INSERT(id,code,depot_id,st_month,sums)\r\n");
            p.Append("VALUES(dbo.func_id(),b.code,b.depot_id,b.st_month,b.sums)\r\n");
            p.Append("WHEN MATCHED THEN UPDATE SET a.sums = b.sums;");
            db.Execute(p.ToString(),data);
        }
        /// <summary>
        /// Child rows hold the plan id in code, so they are removed by code before the header row
        /// is removed by id.
        /// </summary>
        public void del(DbBase db,string id)
        {
           db.Delete("u_dpt_salesempsub", new { code = id });
           db.Delete("u_dpt_salesempdpt", new { code = id });
           db.Delete("u_dpt_salesemp", new { id = id });
        }
        /// <summary>
        /// Each monthly row is joined to its header to take st_year, so a plan writes into one year
        /// only. The target key is depot, year and month, and a new row records the plan id in
        /// cz_id.
        /// </summary>
        public void intoDptSalesPlan(DbBase db, string id)
        {
            StringBuilder p = new StringBuilder();
            p.Append("MERGE INTO s_dpt_salesplan AS a\r\n");
            p.Append("USING\r\n");
            p.Append("(\r\n");
            p.Append("	SELECT t2.st_year,t1.* \r\n");
            p.Append("	FROM dbo.u_dpt_salesempsub t1,u_dpt_salesemp t2\r\n");
            p.Append("	WHERE t1.code = t2.id and t2.id = @id\r\n");
            p.Append("	) AS b ON a.depot_id = b.depot_id AND a.st_year = b.st_year AND a.st_month = b.st_month\r\n");
            p.Append("WHEN NOT MATCHED THEN INSERT(depot_id,st_year,st_month,m_sums,cz_id,st_day_nums)\r\n");
            p.Append("	VALUES(b.depot_id,b.st_year,b.st_month,b.sums,@id,dbo.func_get_days(b.st_year,b.st_month))\r\n");
            p.Append("WHEN MATCHED THEN UPDATE \r\n");
            p.Append("SET a.m_sums = b.sums,\r\n");
            p.Append("	a.st_day_nums = dbo.func_get_days(b.st_year,b.st_month),\r\n");
            p.Append("	a.st_day_sums = b.sums / dbo.func_get_days(b.st_year,b.st_month);\r\n");
            p.Append("\r\n");
            // The daily amount is worked out after the merge so it uses the day count just stored;
            // for example 31000 over 31 days gives 1000 a day. Rows first written by another plan
            // keep their old cz_id and get their daily amount in the merge itself.
            p.Append("UPDATE s_dpt_salesplan SET st_day_sums = m_sums / st_day_nums\r\n");
            p.Append("WHERE cz_id = @id;");
            db.Execute(p.ToString(), new { id = id });
        }
        /// <summary>
        /// Removes only the rows this plan inserted, found by cz_id. Rows that were overwritten by
        /// this plan but were first inserted by another plan stay in place.
        /// </summary>
        public void delDptSalesPlan(DbBase db,string id)
        {
            db.Delete("s_dpt_salesplan", new { cz_id = id });
        }
        /// <summary>
        /// Copies s_dpt_salesplan rows for the plan's year and its linked depots into #data. It
        /// then deletes those depots' monthly rows and reinserts them with m_sums as sums. A linked
        /// depot with no stored rows keeps its current amounts: if only depot D1 has stored months,
        /// only D1 is rewritten.
        /// </summary>
        public void readDptSales(DbBase db,string id)
        {
            StringBuilder p = new StringBuilder();
            p.Append("SELECT b.* INTO #data\r\n");
            p.Append("FROM dbo.u_dpt_salesempdpt a,s_dpt_salesplan b,u_dpt_salesemp c\r\n");
            p.Append("WHERE a.code = c.id AND c.id = @code AND c.st_year = b.st_year AND a.depot_id = b.depot_id;\r\n");
            p.Append("\r\n");
            p.Append("DELETE FROM u_dpt_salesempsub WHERE code = @code\r\n");
            p.Append("	AND depot_id IN(SELECT depot_id FROM #data);\r\n");
            p.Append("\r\n");
            p.Append("INSERT INTO u_dpt_salesempsub(id,code,depot_id,st_month,sums)\r\n");
            p.Append("SELECT dbo.func_id(),@code,depot_id,st_month,m_sums\r\n");
            p.Append("FROM #data;");
            db.Execute(p.ToString(),new {code = id});
        }
        /// <summary>
        /// Fills a table with recorded sales and planned amounts side by side, one row per depot
        /// and month of st_year. It returns the builder's TableName.
        /// </summary>
        public string getdptSalesPlanTempTable(DbBase db ,int st_year,CloudParamEntity p)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.AddPowerDepot(p);
            // Confirmed retail lines (sure > 0) add nums times s_price to spsums with m_sums 0.
            // Plan rows add m_sums with spsums 0, and the final group by merges both into one row.
            // For example, March sales of 500 and a plan of 800 give spsums 500 and m_sums 800.
            // Zero totals then become null.
            s.Append("IF OBJECT_ID('tempdb..#depot_data')<>0 DROP TABLE #depot_data;\r\nSELECT a.id,a.depotid,a.s_name AS depot_name,a.helpid\r\nINTO #depot_data\r\nFROM b_depot a\r\nWHERE a.id IN(SELECT id FROM #dpt);\r\nWITH sub AS \r\n(\r\n	SELECT a.depot_id,YEAR(a.sure_date) AS st_year,MONTH(a.sure_date) AS st_month,\r\n		SUM(b.nums*b.s_price) AS spsums,0.00 AS m_sums\r\n	FROM dbo.u_retail a (NOLOCK),u_retailsub b (NOLOCK) ,#depot_data t1\r\n	WHERE a.id = b.code AND a.sure > 0\r\n		AND a.depot_id = t1.id\r\n		AND YEAR(a.sure_date) = @st_year\r\n	GROUP BY a.depot_id,YEAR(a.sure_date),MONTH(a.sure_date)\r\n	UNION ALL\r\n	SELECT a.depot_id,a.st_year,a.st_month,0.00 AS spsums,a.m_sums\r\n	FROM s_dpt_salesplan a,#depot_data b\r\n	WHERE a.depot_id = b.id and a.st_year = @st_year\r\n	)\r\nSELECT sub.depot_id,b.depotid,b.depot_name,b.helpid,sub.st_year,sub.st_month,SUM(sub.spsums) AS spsums,SUM(sub.m_sums) AS m_sums\r\nINTO @@temptable\r\nFROM sub ,#depot_data AS b\r\nWHERE sub.depot_id = b.id\r\nGROUP BY sub.depot_id,b.depotid,b.depot_name,b.helpid,sub.st_year,sub.st_month;\r\n\r\nupdate @@temptable set spsums = null where spsums = 0;\r\nupdate @@temptable set m_sums = null where m_sums = 0;\r\n");
            s.Execute(new { st_year = st_year });
            return s.TableName;
        }
        /// <summary>
        /// Returns only employees with states = 1 in the given depot, with their id renamed to
        /// emp_id.
        /// </summary>
        public DbArray getdptEmpList(DbBase db, string depot_id)
        {
            return db.Query("select id as emp_id from b_employe where states = 1 and depot_id = @depot_id",new{ depot_id = depot_id});
        }
        /// <summary>
        /// Deletes the plan's monthly rows for one employee, matching on both code and emp_id.
        /// </summary>
        public void Delemp(DbBase db, string code ,string emp_id)
        {
            db.Delete("u_dpt_salesempsub", new { code = code, emp_id = emp_id });
        }
        /// <summary>
        /// Clears one depot's monthly rows under the plan but leaves its row in u_dpt_salesempdpt.
        /// </summary>
        public void Deldptemp(DbBase db, string code,string depot_id)
        {
            db.Delete("u_dpt_salesempsub", new { code = code, depot_id = depot_id });
        }
        public void AddSub(DbBase db, object data)
        {
            db.Insert("u_dpt_salesempsub", data);
        }
    }
}

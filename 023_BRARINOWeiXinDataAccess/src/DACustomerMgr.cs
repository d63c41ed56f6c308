/*
 * Builds T-SQL batches for customer, sales, stock, ranking and account-statement screens and runs
 * them through the Query, QueryItem, Execute and PageQuery helpers of the database object passed
 * to each call. The pager methods follow one pattern: a single Execute fills a table named by the
 * caller's temp_main, adding a ROW_NUMBER column xuhao. pt.Sql then selects that table, and
 * PageQuery pages it on xuhao. Each matching Summary method reads the same table, so it must run
 * after its pager and use the same name. Filters come from a JSON "filterData" value or from raw
 * "bysql"/"byalldtype" fragments, and are appended as AND clauses after fixed WHERE text. The
 * SqlBuilderEntity-based methods write into @@temptable and read the real name back from
 * TableName.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// Has no fields. Every method takes its database object as a parameter and builds its SQL text
    /// fresh on each call.
    /// </summary>
    public class DACustomerMgr
    {
        /// <summary>
        /// Lists customers with their depot, salesperson and usable balance as a paged table. One
        /// batch stages the rows, filters and sorts them, and numbers them into temp_main.
        /// PageQuery then pages that table. GetSummary can afterwards count the same table.
        /// temp_main is spliced in as a table name and is also used later by pt.Sql, so it must be
        /// a usable identifier.
        /// </summary>
        public DbPageTable GetPager(DbBase db, DbPageTable pt, CloudParamEntity p,string depot_id,string emp_id, string temp_main,bool P1022024)
        {

            // The batch ends with a fixed "WHERE 1 = 1", so every clause appended below (the depot
            // restriction and the filterData conditions) must begin with AND and may use the
            // aliases m, a, b, d and c of that SELECT.
            StringBuilder s = new StringBuilder();

            // #temp_dptcstmer merges every depot the customer has an account row at with the
            // customer's own depot; GROUP BY removes the duplicate when both are the same depot.
            // In the main select, states maps 0→0, -1→1, 1→2 and anything else →0. The balance
            // column is the stored balance minus the unused part of occupied funds, minus frozen
            // funds, plus credit. For example, balance 500, occupy 100, used 40, freeze 50, credit
            // 200 gives 500−60−50+200 = 590.
            s.AppendLine(@"IF OBJECT_ID('tempdb..#temp_dptcstmer') <> 0 DROP TABLE #temp_dptcstmer;
SELECT a.depot_id, a.customer_id, a.employe_id
INTO #temp_dptcstmer
FROM (
	SELECT aa.depot_id, aa.customer_id, bb.employe_id
	FROM dbo.h_customer_account AS aa
	INNER JOIN dbo.h_customer AS bb ON aa.customer_id = bb.id
	UNION ALL
    SELECT depot_id, id AS customer_id, employe_id
	FROM dbo.h_customer AS aa
) AS a
GROUP BY a.depot_id,a.customer_id,a.employe_id;;

--顾客信息
IF OBJECT_ID('tempdb..#temp_customer') <> 0 DROP TABLE #temp_customer;
SELECT '顾客信息' AS itemname, CAST(m.customer_id AS VARCHAR(50)) AS id, d.code, d.name, d.mobtel,
	   CASE d.states WHEN 0 THEN 0 WHEN -1 THEN 1 WHEN 1 THEN 2 ELSE 0 END AS states,
	   CAST(m.depot_id AS VARCHAR(50)) AS depot_id, b.depotid, b.s_name AS depotname,
	   CAST(c.id AS VARCHAR(50)) AS employe_id, c.code AS empid, c.[name] AS empname, d.s_type, d.st_sex, d.st_area,
	   d.st_birthday, d.st_address,d.st_province,d.st_city,ISNULL(d.st_region,d.st_district) AS st_region, d.cr_date, d.cr_name, d.comment, ISNULL(d.discount, 1) AS discount,
	   a.occupy_sums, a.use_occupy_sums, d.freeze_sums, d.credit_sums, 
       ISNULL(a.balance, 0) - (ISNULL(a.occupy_sums, 0) - ISNULL(a.use_occupy_sums, 0)) - ISNULL(d.freeze_sums, 0) + ISNULL(d.credit_sums, 0) AS balance
INTO #temp_customer
FROM #temp_dptcstmer AS m
LEFT JOIN dbo.h_customer_account AS a ON a.depot_id = m.depot_id AND a.customer_id = m.customer_id
LEFT JOIN dbo.b_depot AS b ON m.depot_id = b.id
LEFT JOIN dbo.h_customer AS d ON m.customer_id = d.id
LEFT JOIN dbo.b_employe AS c ON d.employe_id = c.id
WHERE 1 = 1");

            // Reads the employee's byallcustomer flag; a null flag is read as 0.
            var obj =  db.QueryItem("SELECT ISNULL(a.byallcustomer, 0) AS byallcustomer FROM dbo.b_employe AS a WHERE a.id = @id;", new { id = emp_id });
            // The list is limited to the current depot unless the employee has a nonzero
            // byallcustomer and P1022024 is false. For example, byallcustomer 1 with P1022024
            // false shows all depots, but the same employee with P1022024 true sees only depot_id.
            if(obj.GetInt32("byallcustomer")==0|| P1022024)
            {
                s.AppendLine("AND m.depot_id = @depot_id");
            }

            // Filters are appended inside the #temp_customer WHERE. Here alias a is
            // h_customer_account, so a balance filter tests the stored a.balance column, not the
            // derived balance column computed above.
            s.AppendLine(GetFilterSql(p,"h_customer"));

            string orderby = "";
            // The sort column name comes straight from the request's "property" value and is
            // placed in the ORDER BY as text, because a column name cannot be passed as a
            // parameter.
            string fieldName = p.Get("property").Value;

            // sortRule true gives DESC; otherwise the direction is left blank, which SQL Server
            // reads as ascending.
            string fieldOrderDir = p.Get("sortRule").ToBool() ? "DESC" : "";

            // Only names made entirely of letters, digits or underscores are accepted. Anything
            // else, such as a name with a space or a dot, falls back to the default order, so no
            // other characters can reach the ORDER BY.
            if (string.IsNullOrWhiteSpace(fieldName) || !fieldName.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                orderby = "a.cr_date DESC";
            }
            else
            {
                // In this statement a is #temp_customer, so any of its columns can be named. For
                // example, property "code" with sortRule true yields "a.code DESC".
                orderby = "a." + fieldName + " " + fieldOrderDir + "";
            }

            // Numbers the rows into temp_main in the chosen order. That xuhao is the only order
            // PageQuery is given below, so the sort decided here is what the user sees page by
            // page.
            s.AppendLine(String.Format(@"
SELECT a.*,ROW_NUMBER() OVER(ORDER BY " + orderby + @") AS xuhao
INTO {0}
FROM #temp_customer AS a", temp_main));

            // depot_id is the only parameter in the batch. The filter values were already written
            // into the text as literals, and byallcustomer was resolved in C#.
            db.Execute(s.ToString(), new { depot_id });


            //顾客信息
            System.Text.StringBuilder sqlbuilder = new System.Text.StringBuilder();
            // The paging query only reads the numbered table; all filtering and sorting happened
            // in the batch above.
            sqlbuilder.AppendLine(@"SELECT * FROM " + temp_main + "");


            // PageQuery receives xuhao ASC as its key, so pages follow the row numbers assigned
            // above.
            pt.Sql = sqlbuilder.ToString();
            //主键
            pt.PrimaryKey = @"xuhao ASC";
            //返回数据
            return db.PageQuery(pt, new { });
        }
        /// <summary>
        /// 获取统计行数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_main"></param>
        /// <returns></returns>
        public DbArray GetSummary(DbBase db, string temp_main)
        {

            // Returns one row: the label text in the xuhao column and the row count of temp_main
            // in the states column. It must run after GetPager has filled temp_main.
            System.Text.StringBuilder sqlbuilder = new System.Text.StringBuilder();

            //顾客信息
            sqlbuilder.AppendLine(@"
SELECT '合计' AS xuhao,
       count(1) AS states
FROM " + temp_main + " AS a");

            return db.Query(sqlbuilder.ToString(), new { });
        }

        /// <summary>
        /// 转义sql字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so a value can sit inside a '...' SQL literal; null
            // becomes an empty string. For example, O'Neil becomes O''Neil.
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// 获取过滤sql
        /// </summary>
        /// <param name="p"></param>
        /// <param name="style_tablename"></param>
        /// <returns></returns>
        private string GetFilterSql(CloudParamEntity p, string style_tablename)
        {
            // Turns the JSON in filterData into AND clauses for the GetPager batch. A missing or
            // empty filterData yields an empty string, so no filter is applied.
            StringBuilder s = new StringBuilder();
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                // Only keys that are present add a clause. Each value is escaped and written into
                // the SQL as a quoted literal, not passed as a parameter.
                DbObject filterObj = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
                if (filterObj.ContainsKey("filter_states"))
                {
                    // filter_states 0 keeps negative balances, 2 keeps zero or positive, and any
                    // other value adds nothing.
                    int states = filterObj.GetInt32("filter_states");
                    if (states == 0)
                    {
                        s.AppendLine(String.Format(" AND ISNULL(A.BALANCE,0)<0", style_tablename));
                    }
                    else if (states == 2)
                    {
                        s.AppendLine(String.Format(" AND ISNULL(A.BALANCE,0)>=0", style_tablename));
                    }
                }
                if (filterObj.ContainsKey("depot_id"))
                {

                }
                if(filterObj.ContainsKey("customer_id"))
                {
                    // Compares against m.customer_id from #temp_dptcstmer, so the customer is
                    // matched across every depot pair that survived the depot restriction.
                    s.AppendLine(String.Format(" AND m.customer_id='{0}'", EscapeSql(filterObj.GetString("customer_id"))));
                }
                if(filterObj.ContainsKey("emp_id"))
                {
                    // m.employe_id is the salesperson stored on h_customer, taken from both
                    // branches of the #temp_dptcstmer union.
                    s.AppendLine(String.Format(" AND m.employe_id='{0}'", EscapeSql(filterObj.GetString("emp_id"))));
                }
                if (filterObj.ContainsKey("filter_cr_date"))
                {
                }
                if (filterObj.ContainsKey("filter_keywords"))
                {
                    // The keyword is matched only against the customer's address, as a substring
                    // match with % on both sides.
                    s.AppendLine(String.Format(" AND (d.st_address LIKE '%{0}%')", EscapeSql(filterObj.GetString("filter_keywords")) ));
                }
            }
            return s.ToString();
        }
        /// <summary>
        /// 获取销售数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="temp_main"></param>
        /// <returns></returns>
        public DbPageTable GetRetailPager(DbBase db, DbPageTable pt, CloudParamEntity p, string depot_id,string temp_main)
        {

            // Lists confirmed retail lines for one depot, with style, colour, size and salesperson
            // names, as a paged table. The numbered rows go into temp_main, which GetRetailSummary
            // reads later.
            StringBuilder s = new StringBuilder();

            // The name columns start as empty VARCHAR(200) values and the order columns as NULL,
            // so the UPDATEs below can fill them. sure_date is cut to yyyy-mm-dd text. The text
            // goes through String.Format, so any literal brace added to it must be doubled.
            s.AppendLine(String.Format(@"
--销售信息
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
SELECT '销售信息' AS itemname,
CAST('' AS VARCHAR(200)) as styleid,
CAST('' AS VARCHAR(200)) as stylename,
CAST('' AS VARCHAR(200)) as colorname,
CAST('' AS VARCHAR(200)) as sizename,
CAST('' AS VARCHAR(200)) as empname,
b.clothing_id,a.vip_emp_id as emp_id,NULL AS COLORORDER,NULL AS SIZEORDER,
CAST(a.id AS VARCHAR(50)) AS id,
a.code,a.boxid,c.depotid,
CONVERT(VARCHAR(10),A.SURE_DATE,120) AS sure_date,
b.nums,b.s_price,b.nums*b.s_price as spsums,
a.comment
INTO #temp_retail
FROM u_retail a (nolock)
inner join u_retailsub b (nolock) on a.id=b.code
inner join b_depot c on a.depot_id=c.id
WHERE a.sure>0
AND a.depot_id=@depot_id

"));
            // The filter lands right after "AND a.depot_id=@depot_id" and before the UPDATEs. It
            // therefore limits which rows are staged, and its alias A refers to u_retail.
            s.AppendLine(GetRetailFilterSql(p));
            // Both UPDATEs use inner joins. A line whose clothing lacks a style, colour or size
            // row, or whose vip_emp_id has no employee, keeps its empty names and NULL order
            // values instead of being removed.
            s.AppendLine(String.Format(@"
--款式信息
UPDATE A
SET A.STYLEID=C.STYLEID,A.STYLENAME=C.S_NAME,A.COLORNAME=D.COLORNAME,A.SIZENAME=E.SIZENAME,A.COLORORDER=D.SHOWORDER,A.SIZEORDER=E.SHOWORDER
FROM #temp_retail A 
INNER JOIN B_CLOTHING B ON A.CLOTHING_ID=B.ID
INNER JOIN B_STYLE C ON B.STYLE_ID=C.ID
INNER JOIN B_COLOR D ON B.COLOR_ID=D.ID
INNER JOIN B_SIZE E ON B.SIZE_ID=E.ID

--营业员信息
UPDATE A
SET A.EMPNAME=B.NAME
FROM #temp_retail A 
INNER JOIN B_EMPLOYE B ON A.EMP_ID=B.ID
"));

            // Numbers rows newest day first, then by style code and the colour and size display
            // order. Because sure_date is now yyyy-mm-dd text, the text order matches date order.
            s.AppendLine(String.Format(@"

SELECT A.*,ROW_NUMBER() OVER(ORDER BY A.SURE_DATE DESC,A.STYLEID ASC,A.COLORORDER,A.SIZEORDER) AS xuhao
INTO {0}
FROM(
    SELECT * FROM #temp_retail
) A
", temp_main));


            // The same depot_id parameter serves the WHERE of the staging select; the customer
            // filter is already a literal.
            db.Execute(s.ToString(), new { depot_id });


            //销售信息
            System.Text.StringBuilder sqlbuilder = new System.Text.StringBuilder();
            sqlbuilder.AppendLine(@"SELECT * FROM " + temp_main + "");


            // The paging key is the xuhao assigned above, so pages keep the date, style, colour
            // and size order.
            pt.Sql = sqlbuilder.ToString();
            //主键
            pt.PrimaryKey = @"xuhao ASC";
            //返回数据
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// 获取过滤sql
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private string GetRetailFilterSql(CloudParamEntity p)
        {
            // Only customer_id is honoured. It becomes an escaped literal compared against
            // A.customer_id, where A is u_retail in GetRetailPager's batch.
            StringBuilder s = new StringBuilder();
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                DbObject filterObj = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
                if (filterObj.ContainsKey("customer_id"))
                {
                    s.AppendLine(String.Format(@" AND A.customer_id='{0}'", EscapeSql(filterObj.GetString("customer_id"))));
                }
            }
            return s.ToString();
        }
        /// <summary>
        /// 获取统计行数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_main"></param>
        /// <returns></returns>
        public DbArray GetRetailSummary(DbBase db, string temp_main)
        {

            // Totals quantity and quantity×price over everything GetRetailPager put in temp_main,
            // not just the current page. With no rows, both sums come back NULL.
            System.Text.StringBuilder sqlbuilder = new System.Text.StringBuilder();

            //销售信息
            sqlbuilder.AppendLine(@"
SELECT SUM(nums) AS nums,SUM(nums*s_price) AS spsums
FROM " + temp_main + " AS a");

            return db.Query(sqlbuilder.ToString(), new { });
        }

        /// <summary>
        /// 获取销售凭证数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="temp_main"></param>
        /// <returns></returns>
        public DbPageTable GetCertPager(DbBase db, DbPageTable pt, CloudParamEntity p, string depot_id, string temp_main)
        {

            // Lists confirmed h_balance_customer vouchers for one depot as a paged table, newest
            // confirmation first. The numbered rows go into temp_main for GetCertSummary.
            StringBuilder s = new StringBuilder();

            // The inner joins to b_depot and b_employe drop any voucher whose depot or employee
            // row is missing. ov_date is returned as yyyy-mm-dd text, while sure_date keeps its
            // full value for ordering.
            s.AppendLine(String.Format(@"
--销售信息
IF OBJECT_ID('tempdb..#temp_cert')<>0 DROP TABLE #temp_cert
SELECT '凭证信息' AS itemname,
a.boxid,a.ov_name,b.depotid,a.balance,c.name as empname,
a.sure_date,
CONVERT(VARCHAR(10),A.ov_date,120) AS ov_date,
a.comment
INTO #temp_cert
FROM h_balance_customer a (nolock)
inner join b_depot b on a.depot_id=b.id
inner join b_employe c on a.employe_id=c.id
WHERE a.sure>0
AND a.depot_id=@depot_id

"));
            // The filter is appended to the staging WHERE, where A is h_balance_customer.
            s.AppendLine(GetCertFilterSql(p));
            // Rows sharing the same sure_date have no further ordering key, so their relative
            // xuhao is not fixed.
            s.AppendLine(String.Format(@"

SELECT A.*,ROW_NUMBER() OVER(ORDER BY A.SURE_DATE DESC) AS xuhao
INTO {0}
FROM(
    SELECT * FROM #temp_cert
) A
", temp_main));

            // depot_id is the only bound parameter; the customer filter was written into the text
            // as an escaped literal.
            db.Execute(s.ToString(), new { depot_id });

            //凭证信息
            System.Text.StringBuilder sqlbuilder = new System.Text.StringBuilder();
            sqlbuilder.AppendLine(@"SELECT * FROM " + temp_main + "");


            pt.Sql = sqlbuilder.ToString();
            //主键
            pt.PrimaryKey = @"xuhao ASC";
            //返回数据
            return db.PageQuery(pt, new { });
        }

        /// <summary>
        /// 获取过滤sql
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private string GetCertFilterSql(CloudParamEntity p)
        {
            // Same shape as GetRetailFilterSql. customer_id is the only key read, compared against
            // A.customer_id of h_balance_customer.
            StringBuilder s = new StringBuilder();
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                DbObject filterObj = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
                if (filterObj.ContainsKey("customer_id"))
                {
                    s.AppendLine(String.Format(@" AND A.customer_id='{0}'", EscapeSql(filterObj.GetString("customer_id"))));
                }
            }
            return s.ToString();
        }
        /// <summary>
        /// 获取凭证统计行数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_main"></param>
        /// <returns></returns>
        public DbArray GetCertSummary(DbBase db, string temp_main)
        {

            // COUNT(boxid) counts only rows whose boxid is not NULL, across all of temp_main.
            System.Text.StringBuilder sqlbuilder = new System.Text.StringBuilder();

            //凭证信息
            sqlbuilder.AppendLine(@"
SELECT count(boxid) AS boxid
FROM " + temp_main + " AS a");

            return db.Query(sqlbuilder.ToString(), new { });
        }

        /// <summary>
        /// 获取当前当前时间范围内的按天统计的零售数据（不含退货）
        /// </summary>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        /// <returns></returns>
        public DbArray GetDayOrderData(DbBase db, string begdate, string enddate, string depot_id, string emp_id, string index)
        {
            //营业员版需要过滤营业员
            string employee_filter = "";
            // index "1" and "3" limit the rows to orders whose vip_emp_id is emp_id. "2" and any
            // other value include every employee.
            if (index == "1" || index == "3")
            { employee_filter = " and a.vip_emp_id=@emp_id "; }

            string sql = "";
            
            // index "1" and "2" return one row per order and balance row. Any other value,
            // including "3", returns one row per day and employee name.
            if (index == "1" || index == "2")
            {
                // Zero amounts become NULL so they show as blanks. Orders with no
                // h_balance_customer row are dropped by the inner join, and sure_date is cut to
                // its date part before being turned into text.
                sql=String.Format(@"

select CAST(cast(a.sure_date as date) AS VARCHAR(33)) as sure_date, a.boxid,c.name as customername,d.name as empname,
case a.znums when 0 then null else a.znums end as znums,
case a.spsums when 0 then null else a.spsums end as spsums,
case b.skfs_sjdk when 0 then null else b.skfs_sjdk end as skfs_sjdk,
case b.skfs_xj when 0 then null else b.skfs_xj end as skfs_xj,
case b.skfs_weixin when 0 then null else b.skfs_weixin end as skfs_weixin,
case b.skfs_alipay when 0 then null else b.skfs_alipay end as skfs_alipay,
case b.skfs_card when 0 then null else b.skfs_card end as skfs_card,
case b.skfs_remit when 0 then null else b.skfs_remit end as skfs_remit,
a.comment
from u_order a (nolock) 
inner join h_balance_customer b(nolock) on a.id=b.order_id
inner join h_customer c on a.customer_id=c.id
inner join b_employe d on d.id=a.vip_emp_id
where a.d_type = 16
and a.sure>0
and a.sure_date between @begdate and @enddate
and a.depot_id=@depot_id
{0}
order by a.sure_date desc;

", employee_filter);
            }
            else
            {
                // The grouped form sums the same zero-to-NULL values. A day and employee whose
                // values are all zero therefore sums to NULL, not 0.
                sql = String.Format(@"

select CAST(cast(a.sure_date as date) AS VARCHAR(33)) as sure_date, d.name as empname,
sum(case a.znums when 0 then null else a.znums end) as znums,
sum(case a.spsums when 0 then null else a.spsums end) as spsums,
sum(case b.skfs_sjdk when 0 then null else b.skfs_sjdk end) as skfs_sjdk,
sum(case b.skfs_xj when 0 then null else b.skfs_xj end) as skfs_xj,
sum(case b.skfs_weixin when 0 then null else b.skfs_weixin end) as skfs_weixin,
sum(case b.skfs_alipay when 0 then null else b.skfs_alipay end) as skfs_alipay,
sum(case b.skfs_card when 0 then null else b.skfs_card end) as skfs_card,
sum(case b.skfs_remit when 0 then null else b.skfs_remit end) as skfs_remit
from u_order a (nolock) 
inner join h_balance_customer b(nolock) on a.id=b.order_id
inner join h_customer c on a.customer_id=c.id
inner join b_employe d on d.id=a.vip_emp_id
where a.d_type = 16
and a.sure>0
and a.sure_date between @begdate and @enddate
and a.depot_id=@depot_id
{0}
group by CAST(cast(a.sure_date as date) AS VARCHAR(33)),d.name
order by CAST(cast(a.sure_date as date) AS VARCHAR(33)) desc,d.name desc;

", employee_filter);
            }

            // emp_id is always bound, even when employee_filter is empty and the SQL does not use
            // it.
            return db.Query(sql, new { begdate, enddate, depot_id, emp_id });
            
        }

        /// <summary>
        /// 获取当前当前时间范围内零售数据的统计数据
        /// </summary>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        /// <returns></returns>
        public DbArray GetDayOrderDataSummary(DbBase db, string begdate, string enddate, string depot_id, string emp_id, string index)
        {
            //营业员版需要过滤营业员
            string employee_filter = "";
            // Uses the same employee rule as GetDayOrderData, but always returns a single totals
            // row whatever the index.
            if (index == "1" || index == "3")
            { employee_filter = " and a.vip_emp_id=@emp_id "; }

            StringBuilder sql = new StringBuilder();
            // The inner union adds three partial totals. Orders of type 16 contribute count,
            // quantities, amounts and payments. Orders of type 17 contribute count and payments
            // with zero quantity and amount. Type 17 orders linked through cz_id to another type
            // 17 order contribute that linked order's quantities and payments. Each branch has no
            // GROUP BY, so it always yields one row: an empty branch gives count 0 and NULL sums,
            // which the outer SUM skips. For example, counts 5, 2 and 0 give boxid 7.
            sql.AppendLine(@"SELECT SUM(aa.boxid) AS boxid, SUM(aa.znums) AS znums, SUM(aa.spsums) AS spsums, SUM(aa.skfs_sjdk) AS skfs_sjdk,
	   SUM(aa.skfs_xj) AS skfs_xj, SUM(aa.skfs_weixin) AS skfs_weixin, SUM(aa.skfs_alipay) AS skfs_alipay,
	   SUM(aa.skfs_card) AS skfs_card, SUM(aa.skfs_remit) AS skfs_remit 
FROM (
	SELECT COUNT(1) AS boxid, SUM(a.znums) AS znums, SUM(a.spsums) AS spsums, SUM(b.skfs_sjdk) AS skfs_sjdk,
		   SUM(b.skfs_xj) AS skfs_xj, SUM(b.skfs_weixin) AS skfs_weixin, SUM(b.skfs_alipay) AS skfs_alipay,
		   SUM(b.skfs_card) AS skfs_card, SUM(b.skfs_remit) AS skfs_remit
	FROM dbo.u_order AS a (NOLOCK)
	INNER JOIN dbo.h_balance_customer AS b (NOLOCK) ON a.id = b.order_id
	INNER JOIN dbo.h_customer AS c ON a.customer_id = c.id
	WHERE a.d_type = 16
	AND a.sure > 0
	AND a.sure_date BETWEEN @begdate AND @enddate
	AND a.depot_id = @depot_id
    " + (!string.IsNullOrWhiteSpace(employee_filter) ? employee_filter : "") + @"
	UNION ALL
	SELECT COUNT(1) AS boxid, 0 AS znums, 0 AS spsums, SUM(b.skfs_sjdk) AS skfs_sjdk,
		   SUM(b.skfs_xj) AS skfs_xj, SUM(b.skfs_weixin) AS skfs_weixin, SUM(b.skfs_alipay) AS skfs_alipay,
		   SUM(b.skfs_card) AS skfs_card, SUM(b.skfs_remit) AS skfs_remit
	FROM dbo.u_order AS a (NOLOCK)
	INNER JOIN dbo.h_balance_customer AS b (NOLOCK) ON a.id = b.order_id
	INNER JOIN dbo.h_customer AS c ON a.customer_id = c.id
	WHERE a.d_type = 17
	AND a.sure > 0
	AND a.sure_date BETWEEN @begdate AND @enddate
	AND a.depot_id = @depot_id
    " + (!string.IsNullOrWhiteSpace(employee_filter) ? employee_filter : "") + @"
	UNION ALL
	SELECT COUNT(1) AS boxid, SUM(d.znums) AS znums, SUM(d.spsums) AS spsums, SUM(b.skfs_sjdk) AS skfs_sjdk,
		   SUM(b.skfs_xj) AS skfs_xj, SUM(b.skfs_weixin) AS skfs_weixin, SUM(b.skfs_alipay) AS skfs_alipay,
		   SUM(b.skfs_card) AS skfs_card, SUM(b.skfs_remit) AS skfs_remit
	FROM dbo.u_order AS a (NOLOCK)
	INNER JOIN dbo.u_order AS d ON a.id = d.cz_id
	INNER JOIN dbo.h_balance_customer AS b (NOLOCK) ON d.id = b.order_id
	INNER JOIN dbo.h_customer AS c ON a.customer_id = c.id
	WHERE a.d_type = 17 AND d.d_type = 17
	AND a.sure > 0
	AND a.sure_date BETWEEN @begdate AND @enddate
	AND a.depot_id = @depot_id
    " + (!string.IsNullOrWhiteSpace(employee_filter) ? employee_filter : "") + @"
) AS aa");

            // All four values are bound; emp_id goes unused when no employee filter was added.
            return db.Query(sql.ToString(), new { begdate, enddate, depot_id, emp_id });
        }

        /// <summary>
        /// 获取款式价格库存数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <param name="filter_data"></param>
        /// <param name="index">1:款式 2:款色 3:款色码</param>
        /// <returns></returns>
        public DbArray GetStylePriceData(DbBase db, string depot_id, string filter_data, string index)
        {
            // Returns price and stock per style (index "1"), per style and colour ("2") or per
            // style, colour and size ("3") for one depot. At least one of style_id, brand_id or
            // stxl_id must be present in filter_data.
            DbObject filterObj = JsonHelper.JsonToDbObject(filter_data);
            // Stays true unless one of the three keys adds a clause. Without any of them, the
            // method returns an empty array instead of querying every clothing item.
            bool noFilter = true;
            StringBuilder filter = new StringBuilder();
            if (!string.IsNullOrEmpty(filter_data))
            {
                if (filterObj.ContainsKey("style_id"))
                {
                    // Each filter uses a bound parameter. Its value is read from filterObj when
                    // the query runs, not written into the text.
                    filter.AppendLine("AND a.style_id = @filter_style_id");
                    noFilter = false;
                }
                if (filterObj.ContainsKey("brand_id"))
                {
                    filter.AppendLine("AND b.brand_id = @filter_brand_id");
                    noFilter = false;
                }
                if (filterObj.ContainsKey("stxl_id"))
                {
                    // stxl_id is resolved to a b_looksub name and matched against the style's
                    // st_xl text.
                    filter.AppendLine("AND b.st_xl = (SELECT a.name FROM dbo.b_looksub AS a WHERE id = @filter_stxl_id)");
                    noFilter = false;
                }
            }

            // Returns before any SQL runs, so no temporary tables are created in this case.
            if (noFilter)
            {
                return new DbArray();
            }

            StringBuilder sql = new StringBuilder();
            // #temp_cloth holds one row per clothing item that passes the filters, carrying its
            // style's prices and image. The brand name comes from a b_looksub row with code '1000'
            // and stays NULL when there is none.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_cloth') <> 0 DROP TABLE #temp_cloth
SELECT a.id AS clothing_id,a.style_id,a.color_id,a.size_id,
       b.image_url,b.styleid,b.s_name AS stylename,b.px_price,
       b.k_price,b.x_price,c.name AS brand_name
INTO #temp_cloth
FROM b_clothing AS a
INNER JOIN b_style AS b ON a.style_id = b.id
LEFT JOIN dbo.b_looksub AS c ON b.brand_id = c.id AND c.code = '1000'
WHERE 1 = 1 " + filter.ToString());

            // Prices are the same for every clothing item of a style, so MAX just picks that
            // value. total_num adds k_num and zt_num after treating NULL as 0, while the separate
            // sums skip NULLs. For example, rows (k 3, zt NULL) and (k NULL, zt 2) give k_num 3,
            // zt_num 2 and total_num 5. The depot test is in WHERE, so only clothing with a
            // b_stock row at the depot appears.
            if (index == "1")
            {
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock;
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id, 
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
       MAX(CAST(a.px_price AS DECIMAL(18, 2))) AS px_price,
       MAX(CAST(a.k_price AS DECIMAL(18, 2))) AS k_price, 
       MAX(CAST(a.x_price AS DECIMAL(18, 2))) AS x_price,
       MAX(a.brand_name) AS brand_name,
       SUM(b.k_num) AS k_num, 
       SUM(b.zt_num) AS zt_num,
       SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num
INTO #temp_stock
FROM #temp_cloth AS a (NOLOCK)
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id
WHERE b.depot_id = @filter_depot_id
GROUP BY a.style_id

SELECT * FROM #temp_stock
ORDER BY styleid ASC;");
            }
            else if (index == "2")
            {
                // Adds colour to the grouping and takes the colour name from b_color; rows are
                // ordered by style code then colour name.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock;
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id, 
       CAST(a.color_id AS VARCHAR(50)) AS color_id, 
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
	   MAX(c.colorname) AS colorname, 
       MAX(CAST(a.px_price AS DECIMAL(18, 2))) AS px_price,
       MAX(CAST(a.k_price AS DECIMAL(18, 2))) AS k_price, 
       MAX(CAST(a.x_price AS DECIMAL(18, 2))) AS x_price, 
       MAX(a.brand_name) AS brand_name,
	   SUM(b.k_num) AS k_num,
	   SUM(b.zt_num) AS zt_num,
       SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num
INTO #temp_stock
FROM #temp_cloth AS a (NOLOCK)
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id
LEFT JOIN b_color AS c (NOLOCK) ON a.color_id = c.id
WHERE b.depot_id = @filter_depot_id
GROUP BY a.style_id,a.color_id

SELECT * FROM #temp_stock
ORDER BY styleid ASC,colorname ASC;");
            }
            else if (index == "3")
            {
                // Adds size to the grouping and returns the size display order so rows sort by
                // style, colour name and size order. For an index other than "1" to "3", only the
                // #temp_cloth step is appended.
                sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_stock') <> 0 DROP TABLE #temp_stock;
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id, 
	   CAST(a.color_id AS VARCHAR(50)) AS color_id,
	   CAST(a.size_id AS VARCHAR(50)) AS size_id, 
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
	   MAX(c.colorname) AS colorname, 
	   MAX(d.sizename) AS sizename, 
	   MAX(d.showorder) AS showorder, 
       MAX(CAST(a.px_price AS DECIMAL(18, 2))) AS px_price,
       MAX(CAST(a.k_price AS DECIMAL(18, 2))) AS k_price, 
       MAX(a.brand_name) AS brand_name,
       MAX(CAST(a.x_price AS DECIMAL(18, 2))) AS x_price, 
	   SUM(b.k_num) AS k_num,
	   SUM(b.zt_num) AS zt_num,
       SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num
INTO #temp_stock
FROM #temp_cloth AS a (NOLOCK)
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id
LEFT JOIN b_color AS c (NOLOCK) ON a.color_id = c.id
LEFT JOIN b_size AS d (NOLOCK) ON a.size_id = d.id
WHERE b.depot_id = @filter_depot_id
GROUP BY a.style_id,a.color_id,a.size_id


SELECT * FROM #temp_stock
ORDER BY styleid ASC,colorname ASC,showorder ASC;");
            }

            // All filter values are bound even when their clause is absent. Parameters that the
            // SQL does not use are harmless.
            return db.Query(sql.ToString(), new
            {
                filter_depot_id = depot_id,
                filter_style_id = filterObj.GetString("style_id"),
                filter_brand_id = filterObj.GetString("brand_id"),
                filter_stxl_id = filterObj.GetString("stxl_id")
            });
        }

        /// <summary>
        /// 获取款式价格库存数据（分页）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="depot_id"></param>
        /// <param name="filter_data"></param>
        /// <param name="index">1:款式 2:款色 3:款色码</param>
        /// <returns></returns>
        public DbPageTable GetStylePriceInfoNew(DbBase db, DbPageTable pt, CloudParamEntity p, string depot_id, string filter_data, string index)
        {
            // The paged version of GetStylePriceData. The filtered clothing rows are staged first
            // through SqlBuilderEntity, then grouped per style, colour or size level by the paging
            // query.
            DbObject filterObj = JsonHelper.JsonToDbObject(filter_data);
            bool noFilter = true;
            StringBuilder filter = new StringBuilder();
            if (!string.IsNullOrEmpty(filter_data))
            {
                if (filterObj.ContainsKey("style_id"))
                {
                    filter.AppendLine("AND a.style_id = @filter_style_id");
                    noFilter = false;
                }
                if (filterObj.ContainsKey("brand_id"))
                {
                    filter.AppendLine("AND b.brand_id = @filter_brand_id");
                    noFilter = false;
                }
                if (filterObj.ContainsKey("stxl_id"))
                {
                    filter.AppendLine("AND b.st_xl = (SELECT a.name FROM dbo.b_looksub AS a WHERE id = @filter_stxl_id)");
                    noFilter = false;
                }
            }

            // Without a filter key, it returns the caller's pt with an empty Data array and leaves
            // its Sql untouched.
            if (noFilter)
            {
                pt.Data = new DbArray();
                return pt;
            }

            // @@temptable in the text is the table SqlBuilderEntity creates; its real name is read
            // back from TableName after Execute.
            SqlBuilderEntity builder = new SqlBuilderEntity(db, p);
            builder.AppendLine(@"
SELECT a.id AS clothing_id,a.style_id,a.color_id,a.size_id,
       b.image_url,b.styleid,b.s_name AS stylename,b.px_price,
       b.k_price,b.x_price,c.name AS brand_name
INTO @@temptable
FROM b_clothing AS a
INNER JOIN b_style AS b ON a.style_id = b.id
LEFT JOIN dbo.b_looksub AS c ON b.brand_id = c.id AND c.code = '1000'
WHERE 1 = 1 " + filter.ToString());
            // The filter parameters are needed only here, because the paging query below reads the
            // staged table and uses just the depot.
            builder.Execute(new
            {
                filter_depot_id = depot_id,
                filter_style_id = filterObj.GetString("style_id"),
                filter_brand_id = filterObj.GetString("brand_id"),
                filter_stxl_id = filterObj.GetString("stxl_id")
            });
            // The staged table name is concatenated into each paging query, so that table must
            // still exist when PageQuery runs.
            string tableName = builder.TableName;

            StringBuilder sqlbuilder = new StringBuilder();
            if (index == "1")
            {
                // Unlike GetStylePriceData, the depot test sits in the ON clause. Clothing with no
                // stock row at the depot still appears, with NULL k_num and zt_num and a total_num
                // of 0.
                sqlbuilder.AppendLine(@"
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id, 
        MAX(a.image_url) AS image_url,
        MAX(a.styleid) AS styleid, 
        MAX(a.stylename) AS stylename,
        MAX(CAST(a.px_price AS DECIMAL(18, 2))) AS px_price,
        MAX(CAST(a.k_price AS DECIMAL(18, 2))) AS k_price, 
        MAX(CAST(a.x_price AS DECIMAL(18, 2))) AS x_price,
        MAX(a.brand_name) AS brand_name,
        SUM(b.k_num) AS k_num, 
        SUM(b.zt_num) AS zt_num,
        SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num
FROM " + tableName + @" AS a
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id AND b.depot_id = @filter_depot_id
GROUP BY a.style_id");
                // The paging key for each level is its display order. For index "1" that is the
                // style code.
                pt.Sql = sqlbuilder.ToString();
                pt.PrimaryKey = @"styleid ASC";
            }
            else if (index == "2")
            {
                sqlbuilder.AppendLine(@"
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id, 
       CAST(a.color_id AS VARCHAR(50)) AS color_id, 
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
	   MAX(c.colorname) AS colorname, 
       MAX(CAST(a.px_price AS DECIMAL(18, 2))) AS px_price,
       MAX(CAST(a.k_price AS DECIMAL(18, 2))) AS k_price, 
       MAX(CAST(a.x_price AS DECIMAL(18, 2))) AS x_price, 
       MAX(a.brand_name) AS brand_name,
	   SUM(b.k_num) AS k_num,
	   SUM(b.zt_num) AS zt_num,
       SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num
FROM " + tableName + @" AS a
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id AND b.depot_id = @filter_depot_id
LEFT JOIN b_color AS c (NOLOCK) ON a.color_id = c.id
GROUP BY a.style_id,a.color_id");
                // Colour name is the second key, matching the ORDER BY used by GetStylePriceData
                // for the same level.
                pt.Sql = sqlbuilder.ToString();
                pt.PrimaryKey = @"styleid ASC,colorname ASC";
            }
            else if (index == "3")
            {
                sqlbuilder.AppendLine(@"
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id, 
	   CAST(a.color_id AS VARCHAR(50)) AS color_id,
	   CAST(a.size_id AS VARCHAR(50)) AS size_id, 
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
	   MAX(c.colorname) AS colorname, 
	   MAX(d.sizename) AS sizename, 
	   MAX(d.showorder) AS showorder, 
       MAX(CAST(a.px_price AS DECIMAL(18, 2))) AS px_price,
       MAX(CAST(a.k_price AS DECIMAL(18, 2))) AS k_price, 
       MAX(a.brand_name) AS brand_name,
       MAX(CAST(a.x_price AS DECIMAL(18, 2))) AS x_price, 
	   SUM(b.k_num) AS k_num,
	   SUM(b.zt_num) AS zt_num,
       SUM(ISNULL(b.k_num, 0) + ISNULL(b.zt_num, 0)) AS total_num
FROM " + tableName + @" AS a
LEFT JOIN b_stock AS b (NOLOCK) ON a.clothing_id = b.clothing_id AND b.depot_id = @filter_depot_id
LEFT JOIN b_color AS c (NOLOCK) ON a.color_id = c.id
LEFT JOIN b_size AS d (NOLOCK) ON a.size_id = d.id
GROUP BY a.style_id,a.color_id,a.size_id");
                // For an index other than "1" to "3", pt.Sql and PrimaryKey keep whatever the
                // caller set.
                pt.Sql = sqlbuilder.ToString();
                pt.PrimaryKey = @"styleid ASC,colorname ASC,showorder ASC";
            }

            //返回数据
            return db.PageQuery(pt, new { filter_depot_id = depot_id });
        }

        /// <summary>
        /// 获取区域款式限购数据（分页）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="depot_id"></param>
        /// <param name="filter_data"></param>
        /// <param name="filter_is_limit"></param>
        /// <returns></returns>
        public DbPageTable GetStyleLimitInfoNew(DbBase db, DbPageTable pt, CloudParamEntity p, string depot_id, string filter_data, bool filter_is_limit)
        {
            // Reports, per region and style, how much was bought against the style's limit_nums.
            // Only confirmed type 16 orders from customers with first_area = 1 are counted. Unless
            // filter_is_limit is true, only region and style pairs whose purchases reached the
            // limit are kept.
            DbObject filterObj = JsonHelper.JsonToDbObject(filter_data);
            StringBuilder filter = new StringBuilder();
            if (!string.IsNullOrEmpty(filter_data))
            {
                if (filterObj.ContainsKey("customer_id"))
                {
                    // Restricts the orders to customers in the same province, city and district as
                    // the given customer. NULL parts are compared as empty strings, so two
                    // customers who both lack a district still match.
                    filter.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM dbo.h_customer AS t1 WHERE t1.id = @filter_customer_id AND ISNULL(t1.st_province, '') = ISNULL(e.st_province, '') AND ISNULL(t1.st_city, '') = ISNULL(e.st_city, '') AND ISNULL(t1.st_district, '') = ISNULL(e.st_district, ''))");
                }
                if (filterObj.ContainsKey("style_id"))
                {
                    // In this query d is b_style, so style, brand and series filters test the
                    // style row.
                    filter.AppendLine("AND d.id = @filter_style_id");
                }
                if (filterObj.ContainsKey("brand_id"))
                {
                    filter.AppendLine("AND d.brand_id = @filter_brand_id");
                }
                if (filterObj.ContainsKey("stxl_id"))
                {
                    filter.AppendLine("AND d.st_xl = (SELECT a.name FROM dbo.b_looksub AS a WHERE id = @filter_stxl_id)");
                }
                // The region filters compare the customer's region with NULL turned into ''. An
                // empty parameter therefore selects customers whose part of the region is missing.
                if (filterObj.ContainsKey("filter_cus_custom_province"))
                {
                    filter.AppendLine("AND ISNULL(e.st_province, '') = @filter_cus_custom_province");
                }
                if (filterObj.ContainsKey("filter_cus_custom_city"))
                {
                    filter.AppendLine("AND ISNULL(e.st_city, '') = @filter_cus_custom_city");
                }
                if (filterObj.ContainsKey("filter_cus_custom_district"))
                {
                    filter.AppendLine("AND ISNULL(e.st_district, '') = @filter_cus_custom_district");
                }
            }

            // Like GetStylePriceInfoNew, the rows are staged into @@temptable and the paging query
            // reads the table named by TableName.
            SqlBuilderEntity builder = new SqlBuilderEntity(db, p);
            // The inner query sums each customer's quantity per region and style. The outer query
            // takes the MAX over customers, so nums is the largest single customer's purchase, not
            // the region total. For example, customers buying 3 and 5 of a style limited to 4 give
            // nums 5, limit_nums 4, and the row passes HAVING 4 <= 5. A NULL limit makes the
            // comparison unknown, so that row is dropped. The inner join to b_looksub with code
            // '1000' leaves out styles without such a brand row.
            builder.AppendLine(@"
SELECT aa.st_province,aa.st_city,aa.st_district,aa.style_id,MAX(aa.image_url) AS image_url,MAX(aa.styleid) AS styleid,
	   MAX(aa.stylename) AS stylename,MAX(aa.brand_name) AS brand_name,MAX(aa.limit_nums) AS limit_nums,MAX(aa.nums) AS nums
INTO @@temptable
FROM
(
	SELECT a.customer_id,ISNULL(e.st_province, '') AS st_province,ISNULL(e.st_city, '') AS st_city,ISNULL(e.st_district, '') AS st_district,
		   c.style_id,MAX(d.image_url) AS image_url,MAX(d.styleid) AS styleid,MAX(d.s_name) AS stylename,MAX(f.name) AS brand_name,
		   MAX(d.limit_nums) AS limit_nums,SUM(b.nums) AS nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
	INNER JOIN dbo.b_style AS d ON c.style_id = d.id
	INNER JOIN dbo.h_customer AS e ON a.customer_id = e.id
	INNER JOIN dbo.b_looksub AS f ON d.brand_id = f.id AND f.code = '1000'
	WHERE a.d_type = 16
	AND ISNULL(a.sure, 0) > 0
	AND ISNULL(e.first_area, 0) = 1
	" + filter.ToString() + @"
	GROUP BY a.customer_id,ISNULL(e.st_province, ''),ISNULL(e.st_city, ''),ISNULL(e.st_district, ''),c.style_id
) AS aa
GROUP BY aa.st_province,aa.st_city,aa.st_district,aa.style_id
" + (filter_is_limit ? "" : "HAVING MAX(aa.limit_nums) <= MAX(aa.nums)"));
            // Every filter value is bound, whether or not its clause was added; filter_depot_id is
            // not used by this SQL.
            builder.Execute(new
            {
                filter_depot_id = depot_id,
                filter_customer_id = filterObj.GetString("customer_id"),
                filter_style_id = filterObj.GetString("style_id"),
                filter_brand_id = filterObj.GetString("brand_id"),
                filter_stxl_id = filterObj.GetString("stxl_id"),
                filter_cus_custom_province = filterObj.GetString("filter_cus_custom_province"),
                filter_cus_custom_city = filterObj.GetString("filter_cus_custom_city"),
                filter_cus_custom_district = filterObj.GetString("filter_cus_custom_district")
            });
            string tableName = builder.TableName;

            StringBuilder sqlbuilder = new StringBuilder();
            // Groups the staged rows by style across regions, so limit_nums and nums become sums
            // of the per-region values. For example, two districts each with limit 4 and nums 5
            // give 8 and 10. The province, city and district shown are the MAX of those regions.
            sqlbuilder.AppendLine(@"
SELECT CAST(a.style_id AS VARCHAR(50)) AS style_id,
       MAX(a.st_province) AS st_province,
       MAX(a.st_city) AS st_city,
       MAX(a.st_district) AS st_district,
       MAX(a.image_url) AS image_url,
       MAX(a.styleid) AS styleid, 
       MAX(a.stylename) AS stylename,
       MAX(a.brand_name) AS brand_name,
       SUM(a.limit_nums) AS limit_nums, 
       SUM(a.nums) AS nums
FROM " + tableName + @" AS a
GROUP BY a.style_id");

            pt.Sql = sqlbuilder.ToString();
            //主键
            pt.PrimaryKey = @"styleid ASC";
            //返回数据
            return db.PageQuery(pt, new { filter_depot_id = depot_id });
        }

        /// <summary>
        /// Creates an empty table shaped by fields_type and returns its name. fields_type is raw
        /// column-definition text placed between the CREATE TABLE parentheses, for example "id
        /// BIGINT, checkedFlag INT".
        /// </summary>
        public string CreateTMP(DbFactory db, string fields_type)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);

            // The definition is applied to #tmp first, and SELECT INTO then copies that shape into
            // @@temptable, so the returned table has the same columns and no rows. Braces in
            // fields_type are not touched, because it is a format argument, not part of the format
            // string.
            s.Sql.AppendLine(String.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    {0}
)

SELECT *
INTO @@temptable
FROM #tmp
", fields_type));

            s.Execute(new { });

            // TableName holds the real name that replaced @@temptable.
            return s.TableName;
        }

        /// <summary>
        /// Writes brand selections for one customer from a table that must have columns id and
        /// checkedFlag, such as one created through CreateTMP and then filled.
        /// </summary>
        public void UpdateBrandPower(DbFactory db, string brandTableName,string customer_id)
        {
            // For each source row, an existing customer and brand pair gets its selection updated,
            // and a missing pair is inserted. Rows in h_customer_brand that are absent from the
            // source are left as they are. If the source holds the same id twice and a target row
            // matches, SQL Server rejects the whole MERGE.
            string sql = String.Format(@"
merge into h_customer_brand as aa 
using
(
    select a.id as brand_id,a.checkedFlag,@customer_id as customer_id
    from {0} a
)bb on(aa.customer_id=bb.customer_id and aa.brand_id=bb.brand_id)
when matched then update set aa.selection=bb.checkedFlag
when not matched then insert(customer_id,brand_id,selection)
values(bb.customer_id,bb.brand_id,bb.checkedFlag);
", brandTableName);

            db.Execute(sql, new { customer_id });
        }

        /// <summary>
        /// Finds a customer with exactly this name whose id differs from customer_id, so the record
        /// being edited does not count as its own duplicate.
        /// </summary>
        public DbObject GetCustomerByName(DbFactory db, string name, string customer_id)
        {
            string sql = String.Format(@"SELECT * FROM h_customer WHERE name=@name AND id<>@customer_id ");

            return db.QueryItem(sql, new { name, customer_id });
        }

        /// <summary>
        /// 获取零售客户折扣列表
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetDistinctCustomerDis(DbFactory db)
        {
            // A NULL discount is treated as 0, so NULL and 0 collapse into one entry of the
            // ascending list. GetPager shows a NULL discount as 1 instead.
            string sql = @"select distinct isnull(discount,0) as discount from h_customer order by isnull(discount,0) asc";
            return db.Query(sql, new { });
        }

        /// <summary>
        /// 获取款式销售排行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetStyleRank(DbFactory db, CloudParamEntity p)
        {
            // Ranks confirmed type 16 and 17 retail by style. nums is quantity, y is
            // quantity×s_price and y1 is quantity×fcalcprice. The bysql and byalldtype values are
            // inserted verbatim at {0} and {1}, so each must be empty or a complete AND condition
            // that uses only the aliases a, b and c. Lines whose clothing has no style give a NULL
            // style_id and are dropped by the final WHERE. The final select returns at most 101
            // rows, taking those with the smallest y.
            string sql = String.Format(@"
--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select c.style_id,CAST('' as varchar(300)) as x,sum(b.nums) as nums,sum(b.nums*b.s_price) as y,sum(b.nums*b.fcalcprice) as y1
into #temp_retail
from u_retail a (nolock)
inner join u_retailsub b(nolock) on a.id=b.code
left join b_clothing c(nolock) on b.clothing_id=c.id
where a.sure>0
{0}
{1}
and a.d_type IN (16, 17)
and a.sure_date between @begdate and @enddate
group by c.style_id
order by sum(b.nums) desc

--更新数据
update a set a.x=b.styleid+b.s_name from #temp_retail a inner join b_style b on a.style_id=b.id

insert into #temp_retail(style_id,x,y,y1)
select '1','总合计',sum(nums),sum(y1) from #temp_retail

select TOP 101 * 
from #temp_retail 
where style_id is not null 
order by y asc;", p.Get("bysql").Value, p.Get("byalldtype").Value);
            // begdate and enddate are the only bound values, and BETWEEN includes both ends.
            return db.Query(sql, new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });
        }

        /// <summary>
        /// 获取门店销售排行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetDepotRank(DbFactory db, CloudParamEntity p)
        {
            // Same shape as GetStyleRank, but grouped by depot; the label is the depot code
            // followed by its name. The same rule holds: the bysql and byalldtype fragments must
            // be empty or AND conditions over a, b and c.
            string sql = String.Format(@"
--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select a.depot_id,CAST('' as varchar(300)) as x,sum(b.nums) as nums,sum(b.nums*b.s_price) as y,sum(b.nums*b.fcalcprice) as y1
into #temp_retail
from u_retail a (nolock)
inner join u_retailsub b(nolock) on a.id=b.code
left join b_clothing c(nolock) on b.clothing_id=c.id
where a.sure>0
{0}
{1}
and a.d_type IN (16, 17)
and a.sure_date between @begdate and @enddate
group by a.depot_id
order by sum(b.nums*b.s_price) desc


--更新数据
update a set a.x=b.depotid+b.s_name from #temp_retail a inner join b_depot b on a.depot_id=b.id


insert into #temp_retail(depot_id,x,y,y1)
select '1','总合计',sum(nums),sum(y1) from #temp_retail

select TOP 101 *  from #temp_retail where depot_id is not null  order by y asc;", p.Get("bysql").Value, p.Get("byalldtype").Value);
            // begdate and enddate are bound as given; the other request values were already
            // written into the text.
            return db.Query(sql, new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });
        }

        /// <summary>
        /// 获取营业员销售排行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetEmpRank(DbFactory db, CloudParamEntity p)
        {
            // Ranks by vip_emp_id; the label is the employee code followed by the name. This query
            // has no alias c, so the bysql and byalldtype fragments may refer only to a and b.
            string sql = String.Format(@"

--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select a.vip_emp_id,CAST('' as varchar(300)) as x,sum(b.nums) as nums,sum(b.nums*b.s_price) as y,sum(b.nums*b.fcalcprice) as y1
into #temp_retail
from u_retail a (nolock)
inner join u_retailsub b(nolock) on a.id=b.code
where a.sure>0
{0}
{1}
and a.d_type IN (16, 17)
and a.sure_date between @begdate and @enddate
group by a.vip_emp_id
order by sum(b.nums*b.s_price) desc

--更新数据
update a set a.x=b.code+b.name from #temp_retail a inner join b_employe b on a.vip_emp_id=b.id


insert into #temp_retail(vip_emp_id,x,y,y1)
select '1','总合计',sum(nums),sum(y1) from #temp_retail

select TOP 101 * from #temp_retail where vip_emp_id is not null order by y asc;", p.Get("bysql").Value, p.Get("byalldtype").Value);
            return db.Query(sql, new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });
        }

        /// <summary>
        /// 获取顾客销售排行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetCustomerRank(DbFactory db, CloudParamEntity p)
        {
            // Ranks by customer, labelled with the customer name. As in GetEmpRank, only aliases a
            // and b exist for the inserted fragments.
            string sql = String.Format(@"

--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select a.customer_id,CAST('' as varchar(300)) as x,sum(b.nums) as nums,sum(b.nums*b.s_price) as y,sum(b.nums*b.fcalcprice) as y1
into #temp_retail
from u_retail a (nolock)
inner join u_retailsub b(nolock) on a.id=b.code
where a.sure>0
{0}
{1}
and a.d_type IN (16, 17)
and a.sure_date between @begdate and @enddate
group by a.customer_id
order by sum(b.nums*b.s_price) desc

--更新数据
update a set a.x=b.name from #temp_retail a inner join h_customer b on a.customer_id=b.id

insert into #temp_retail(customer_id,x,y,y1)
select '1','总合计',sum(nums),sum(y1) from #temp_retail

select TOP 101 * from #temp_retail where customer_id is not null order by y asc;", p.Get("bysql").Value, p.Get("byalldtype").Value);
            return db.Query(sql, new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });
        }

        /// <summary>
        /// 获取门店销售日报表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray QueryRetail1(DbFactory db, CloudParamEntity p)
        {
            // Gives one row per depot and day, numbered by depot code and then day; style 23
            // renders the day as yyyy-mm-dd. mle is filled afterwards as fcalcsums minus jcsums,
            // with NULL read as 0. For example, 1200 and 800 give 400. Unlike the rank queries, no
            // d_type condition is written here, so only the inserted fragments narrow the document
            // type.
            string sql = String.Format(@"

--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select row_number() over(order by d.depotid,convert(varchar(100), a.sure_date, 23)) as xuhao,
d.s_name as depotname,convert(varchar(100), a.sure_date, 23) as sure_date,
sum(b.nums) as nums,sum(b.nums*b.s_price) as spsums,sum(b.nums*b.fcalcprice) as fcalcsums,
sum(b.nums*b.j_cost) as jcsums,
cast(0 as decimal(18,6)) as mle
into #temp_retail
from u_retail a (nolock)
inner join u_retailsub b(nolock) on a.id=b.code
left join b_clothing c(nolock) on b.clothing_id=c.id
left join b_depot d(nolock) on a.depot_id=d.id
where a.sure>0
{0}
{1}
and a.sure_date between @begdate and @enddate
group by a.depot_id,d.depotid,d.s_name,convert(varchar(100), a.sure_date, 23)

--更新数据
update a set a.mle=isnull(a.fcalcsums,0)-isnull(a.jcsums,0) from #temp_retail a;

select * from #temp_retail order by xuhao asc;
", p.Get("bysql").Value, p.Get("byalldtype").Value);
            return db.Query(sql, new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });
        }

        /// <summary>
        /// 获取营业员销售归属表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray QueryRetail2(DbFactory db, CloudParamEntity p)
        {
            // Same totals and grouping as QueryRetail1, but numbered day first and then by depot
            // code.
            string sql = String.Format(@"

--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select row_number() over(order by convert(varchar(100), a.sure_date, 23),d.depotid) as xuhao,
d.s_name as depotname,convert(varchar(100), a.sure_date, 23) as sure_date,
sum(b.nums) as nums,sum(b.nums*b.s_price) as spsums,sum(b.nums*b.fcalcprice) as fcalcsums,
sum(b.nums*b.j_cost) as jcsums,
cast(0 as decimal(18,6)) as mle
into #temp_retail
from u_retail a (nolock)
inner join u_retailsub b(nolock) on a.id=b.code
left join b_clothing c(nolock) on b.clothing_id=c.id
left join b_depot d(nolock) on a.depot_id=d.id
where a.sure>0
{0}
{1}
and a.sure_date between @begdate and @enddate
group by a.depot_id,d.depotid,d.s_name,convert(varchar(100), a.sure_date, 23)

--更新数据
update a set a.mle=isnull(a.fcalcsums,0)-isnull(a.jcsums,0) from #temp_retail a;

select * from #temp_retail order by xuhao asc;
", p.Get("bysql").Value, p.Get("byalldtype").Value);
            return db.Query(sql, new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });
        }

        /// <summary>
        /// 获取品牌利润表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray QueryRetail3(DbFactory db, CloudParamEntity p)
        {
            // Groups by the brand b_looksub row reached through style.brand_id and numbers the
            // rows by that row's showorder. Lines with no style or brand fall into a single NULL
            // group.
            string sql = String.Format(@"

--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select row_number() over(order by f.showorder)as xuhao,
f.name as brandname,
sum(b.nums) as nums,sum(b.nums*b.s_price) as spsums,sum(b.nums*b.fcalcprice) as fcalcsums,
sum(b.nums*b.j_cost) as jcsums,
cast(0 as decimal(18,6)) as mle
into #temp_retail
from u_retail a (nolock)
inner join u_retailsub b(nolock) on a.id=b.code
left join b_clothing c(nolock) on b.clothing_id=c.id
left join b_depot d(nolock) on a.depot_id=d.id
left join b_style e(nolock) on c.style_id=e.id
left join b_looksub f(nolock) on e.brand_id=f.id
where a.sure>0
{0}
{1}
and a.sure_date between @begdate and @enddate
group by f.name,f.showorder

--更新数据
update a set a.mle=isnull(a.fcalcsums,0)-isnull(a.jcsums,0) from #temp_retail a;

select * from #temp_retail order by xuhao asc;
", p.Get("bysql").Value, p.Get("byalldtype").Value);
            return db.Query(sql, new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });
        }

        /// <summary>
        /// 获取系列利润表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray QueryRetail4(DbFactory db, CloudParamEntity p)
        {
            // The series is found by matching the style's st_xl text to a b_looksub name with code
            // 1004. Styles whose st_xl has no such entry fall into one NULL group.
            string sql = String.Format(@"

--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select row_number() over(order by f.showorder) as xuhao,
f.name as st_xl,
sum(b.nums) as nums,sum(b.nums*b.s_price) as spsums,sum(b.nums*b.fcalcprice) as fcalcsums,
sum(b.nums*b.j_cost) as jcsums,
cast(0 as decimal(18,6)) as mle
into #temp_retail
from u_retail a (nolock)
inner join u_retailsub b(nolock) on a.id=b.code
left join b_clothing c(nolock) on b.clothing_id=c.id
left join b_depot d(nolock) on a.depot_id=d.id
left join b_style e(nolock) on c.style_id=e.id
left join b_looksub f(nolock) on (f.code=1004 and e.st_xl=f.name)
where a.sure>0
{0}
{1}
and a.sure_date between @begdate and @enddate
group by f.name,f.showorder

--更新数据
update a set a.mle=isnull(a.fcalcsums,0)-isnull(a.jcsums,0) from #temp_retail a;

select * from #temp_retail order by xuhao asc;
", p.Get("bysql").Value, p.Get("byalldtype").Value);
            return db.Query(sql, new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });
        }

        /// <summary>
        /// 获取客户销售汇总表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <param name="temp_main"></param>
        /// <returns></returns>
        public DbPageTable QueryCustomerDrawPager(DbFactory db, DbPageTable pt, CloudParamEntity p, string temp_main)
        {

            // Builds per-customer sales statistics into temp_main and pages them by customer name.
            // temp_main is concatenated into the format string itself, so it must not contain
            // braces.
            StringBuilder s = new StringBuilder();

            // The bysql fragment at {0} is used twice: once against h_customer and once against
            // u_retail, both aliased a. It therefore must be valid for both tables. In the
            // statistics, buy_count counts retail documents, and nums and sums are net of returns.
            // out_nums and out_sums are the negated totals of negative lines. For example, 3
            // documents, net 9 items for 900, with one line of −1 at 90, give k_price 300, k_count
            // 3, out_nums 1, out_sums 90 and out_rate 0.1. buy_count is non-NULL only when the
            // customer has documents, so the divisions never see 0. Customers whose net quantity
            // and amount are both zero or NULL are then deleted.
            s.AppendLine(String.Format(@"
IF OBJECT_ID('tempdb..#temp_return')<>0 DROP TABLE #temp_return
CREATE TABLE #temp_return
(
	id BIGINT,
	customerid VARCHAR(100),
	customer_name VARCHAR(200), --名称
	st_province VARCHAR(200),		--省市
	st_city VARCHAR(200),		--城市
	st_district VARCHAR(200),		--区域
	st_address VARCHAR(2000),	--地址
    image_url VARCHAR(500),     --图片 
	k_price MONEY,				--客单价
	k_count INT,				--客单件
	month_sums MONEY,			--月均金额
	buy_rate MONEY,				--购买频次
	buy_count INT,				--购买次数
	nums INT,					--销售数量
	sums MONEY,					--销售金额
	out_nums INT,				--退货数量
	out_sums MONEY,				--退货金额
	out_rate MONEY,				--退货率
	net_sums MONEY				--净销售金额
)

INSERT INTO #temp_return(id,customerid,customer_name,st_province,st_city,st_district,st_address,image_url)
SELECT a.id,a.code,a.name AS customer_name,a.st_province,a.st_city,a.st_district,a.st_address,a.image_url
FROM dbo.h_customer AS a
WHERE 1 = 1
{0}

IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
SELECT a.id,a.customer_id
INTO #temp_main
FROM dbo.u_retail AS a
WHERE a.sure > 0 
{0}
{1}
and a.sure_date between @begdate and @enddate

--更新数据
UPDATE a SET a.k_price = c.sums / b.buy_count,			--客单价
	         a.k_count = c.nums / b.buy_count,			--客单件
	         a.month_sums = CAST(c.sums / 12 AS MONEY),	--月均金额
	         a.buy_rate =  CAST(c.nums / 12 AS MONEY),	--购买频次
			 a.buy_count = b.buy_count,					--购买次数
			 a.nums = c.nums,							--销售数量
			 a.sums = c.sums,							--销售金额
			 a.out_nums = d.out_nums,					--退货数量
		     a.out_sums = d.out_sums,					--退货金额    
		     a.out_rate = CASE ISNULL(c.sums,0) WHEN 0 THEN 0 ELSE d.out_sums/c.sums END,	--退货率
		     a.net_sums = c.sums
FROM #temp_return AS a
LEFT JOIN (
	SELECT a.customer_id,COUNT(1) AS buy_count
	FROM #temp_main AS a
	GROUP BY a.customer_id
) AS b ON a.id = b.customer_id
LEFT JOIN (
	--插入购买数量、购买金额
	SELECT a.customer_id,SUM(b.nums) AS nums,SUM(b.nums * b.s_price) AS sums
	FROM #temp_main AS a
	INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
	GROUP BY a.customer_id
) AS c ON a.id = c.customer_id
LEFT JOIN (
	--插入退货率，退货数，退货额
	SELECT a.customer_id,-SUM(b.nums) AS out_nums, -SUM(b.nums * b.s_price) AS out_sums
	FROM #temp_main AS a
	INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
	WHERE b.nums < 0
	GROUP BY a.customer_id
) AS d ON a.id = d.customer_id

DELETE a FROM #temp_return AS a where ISNULL(a.nums, 0) = 0 AND ISNULL(a.sums, 0) = 0

SELECT ROW_NUMBER() OVER(ORDER BY customer_name) AS xuhao,*
INTO " + temp_main + @"
FROM #temp_return AS a", p.Get("bysql").Value, p.Get("byalldtype").Value));

            // Only begdate and enddate are bound; the customer and document-type filters are
            // already in the text.
            db.Execute(s.ToString(), new { begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });


            //客户销售汇总
            System.Text.StringBuilder sqlbuilder = new System.Text.StringBuilder();
            sqlbuilder.AppendLine(@"SELECT * FROM " + temp_main + "");


            // xuhao follows customer_name, so pages come back in name order.
            pt.Sql = sqlbuilder.ToString();
            //主键
            pt.PrimaryKey = @"xuhao ASC";

            //返回数据
            return db.PageQuery(pt, new { });
        }
        /// <summary>
        /// 获取门店参数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject Getparms(DbFactory db,string id)
        {
            // Returns only the depot's paramjson column; the caller parses it.
            string sql = @"SELECT paramjson FROM dbo.b_depot where id=@id";
            return db.QueryItem(sql.ToString(), new { id });
        }

        /// <summary>
        /// 获取客户对账数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject GetCustomerAccount(DbFactory db, string depot_id, string customer_id,string begdate,string enddate)
        {
            // Produces a one-row statement for one customer at one depot. The opening balance
            // covers everything before begdate; the period runs from begdate to enddate inclusive;
            // the closing figure is compared with the live account balance.
            StringBuilder s = new StringBuilder();
            // Sales and returns are confirmed type 16 retail lines, reached through their order's
            // h_balance_customer row, which supplies the depot. Payments and adjustments come from
            // h_balance_customer, where D_TYPE 0 rows add their payment columns and D_TYPE 1 rows
            // add their balance. Opening = returns − sales + adjustments + payments before
            // begdate. Closing = opening − sales + returns + adjustments + received in the period;
            // the difference is closing minus the current account balance. For example, before
            // begdate sales 1000, returns 100, paid 700 give opening −200; then sales 500,
            // adjustment 50, received 300 give closing −350.
            s.Append(String.Format(@"

--销售数据
IF OBJECT_ID('tempdb..#temp_data')<>0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
    customer_id bigint,
    depot_id bigint,
    qc_sums decimal(18,6),--期初结算
    retail_sums decimal(18,6),--本期销售金额
    back_sums decimal(18,6),--本期退货金额
    yssums decimal(18,6),--本期已收
    tzsums decimal(18,6),--本期调整
    qm_sums decimal(18,6),--期末结算
    mq_sums decimal(18,6),--目前余额
    cy_sums decimal(18,6)--差异金额
)

insert into #temp_data(customer_id,depot_id)
select @customer_id,@depot_id

--本期/期初销售退货
IF OBJECT_ID(N'tempdb.dbo.#TMP_RETAIL') IS NOT NULL DROP TABLE #TMP_RETAIL;
SELECT D.DEPOT_ID,A.CUSTOMER_ID,
SUM(CASE WHEN A.SURE_DATE<@begdate AND B.NUMS<0 THEN -1*B.S_PRICE*B.NUMS END) as QC_BACK_SUMS,
SUM(CASE WHEN A.SURE_DATE<@begdate AND B.NUMS>0 THEN B.S_PRICE*B.NUMS END) as QC_RETAIL_SUMS,
SUM(CASE WHEN A.SURE_DATE>=@begdate AND B.NUMS<0 THEN -1*B.S_PRICE*B.NUMS END) as BQ_BACK_SUMS,
SUM(CASE WHEN A.SURE_DATE>=@begdate AND B.NUMS>0 THEN B.S_PRICE*B.NUMS END) as BQ_RETAIL_SUMS
INTO #TMP_RETAIL
FROM U_RETAIL A (NOLOCK) 
INNER JOIN U_RETAILSUB B(NOLOCK) ON A.ID=B.CODE 
INNER JOIN U_ORDER C(NOLOCK) ON A.ORDER_ID=C.ID
INNER JOIN h_balance_customer D(NOLOCK) ON C.ID=D.ORDER_ID
WHERE ISNULL(A.SURE,0)>0
AND A.D_TYPE = 16
AND EXISTS(SELECT 1 FROM #temp_data AA WHERE AA.CUSTOMER_ID=A.CUSTOMER_ID AND AA.DEPOT_ID=D.DEPOT_ID)
AND A.SURE_DATE<=@enddate
GROUP BY D.DEPOT_ID,A.CUSTOMER_ID;

--更新数据
UPDATE A
SET A.QC_SUMS=ISNULL(A.QC_SUMS,0)+ISNULL(B.QC_BACK_SUMS,0)-ISNULL(B.QC_RETAIL_SUMS,0),
A.BACK_SUMS=ISNULL(B.BQ_BACK_SUMS,0),A.RETAIL_SUMS=ISNULL(B.BQ_RETAIL_SUMS,0)
FROM #temp_data A INNER JOIN
(
    SELECT * FROM #TMP_RETAIL  
) B ON A.DEPOT_ID=B.DEPOT_ID AND A.CUSTOMER_ID=B.CUSTOMER_ID;

--本期/期初已收数据
IF OBJECT_ID(N'tempdb.dbo.#TMP_CERT') IS NOT NULL DROP TABLE #TMP_CERT;
SELECT A.DEPOT_ID,A.CUSTOMER_ID,
SUM(CASE WHEN A.SURE_DATE<@begdate AND A.D_TYPE=1 THEN A.BALANCE END) as QC_TZSUMS,
SUM(CASE WHEN A.SURE_DATE<@begdate AND A.D_TYPE=0 THEN A.SKFS_XJ END) as QC_XJSUMS,
SUM(CASE WHEN A.SURE_DATE<@begdate AND A.D_TYPE=0 THEN A.SKFS_WEIXIN END) as QC_WEIXINSUMS,
SUM(CASE WHEN A.SURE_DATE<@begdate AND A.D_TYPE=0 THEN A.SKFS_ALIPAY END) as QC_ALIPAYSUMS,
SUM(CASE WHEN A.SURE_DATE<@begdate AND A.D_TYPE=0 THEN A.SKFS_CARD END) as QC_CARDSUMS,
SUM(CASE WHEN A.SURE_DATE<@begdate AND A.D_TYPE=0 THEN A.SKFS_REMIT END) as QC_REMITSUMS,

SUM(CASE WHEN A.SURE_DATE>=@begdate AND A.D_TYPE=1 THEN A.BALANCE END) as BQ_TZSUMS,
SUM(CASE WHEN A.SURE_DATE>=@begdate AND A.D_TYPE=0 THEN A.SKFS_XJ END) as BQ_XJSUMS,
SUM(CASE WHEN A.SURE_DATE>=@begdate AND A.D_TYPE=0 THEN A.SKFS_WEIXIN END) as BQ_WEIXINSUMS,
SUM(CASE WHEN A.SURE_DATE>=@begdate AND A.D_TYPE=0 THEN A.SKFS_ALIPAY END) as BQ_ALIPAYSUMS,
SUM(CASE WHEN A.SURE_DATE>=@begdate AND A.D_TYPE=0 THEN A.SKFS_CARD END) as BQ_CARDSUMS,
SUM(CASE WHEN A.SURE_DATE>=@begdate AND A.D_TYPE=0 THEN A.SKFS_REMIT END) as BQ_REMITSUMS

INTO #TMP_CERT
FROM h_balance_customer A 
WHERE ISNULL(A.SURE,0)>0
AND EXISTS(SELECT 1 FROM #temp_data AA WHERE AA.CUSTOMER_ID=A.CUSTOMER_ID AND AA.DEPOT_ID=A.DEPOT_ID)
AND A.SURE_DATE<=@enddate
GROUP BY A.DEPOT_ID,A.CUSTOMER_ID;

--更新数据
UPDATE A
SET A.QC_SUMS=ISNULL(A.QC_SUMS,0)+ISNULL(B.QC_TZSUMS,0)+(ISNULL(B.QC_XJSUMS,0)+ISNULL(B.QC_WEIXINSUMS,0)+ISNULL(B.QC_ALIPAYSUMS,0)+ISNULL(B.QC_CARDSUMS,0)+ISNULL(B.QC_REMITSUMS,0)),
A.TZSUMS=ISNULL(B.BQ_TZSUMS,0),A.YSSUMS=ISNULL(B.BQ_XJSUMS,0)+ISNULL(B.BQ_WEIXINSUMS,0)+ISNULL(B.BQ_ALIPAYSUMS,0)+ISNULL(B.BQ_CARDSUMS,0)+ISNULL(B.BQ_REMITSUMS,0)
FROM #temp_data A INNER JOIN
(
    SELECT * FROM #TMP_CERT  
) B ON A.DEPOT_ID=B.DEPOT_ID AND A.CUSTOMER_ID=B.CUSTOMER_ID;

--更新期末数据=期初-销售+退货+调整+已收
UPDATE A
SET A.QM_SUMS=ISNULL(A.QC_SUMS,0)-ISNULL(A.RETAIL_SUMS,0)+ISNULL(A.BACK_SUMS,0)+ISNULL(A.TZSUMS,0)+ISNULL(A.YSSUMS,0)
FROM #temp_data A;

--更新目前余额
UPDATE A
SET A.MQ_SUMS=B.BALANCE
FROM #temp_data A LEFT JOIN h_customer_account B ON A.DEPOT_ID=B.DEPOT_ID AND A.CUSTOMER_ID=B.CUSTOMER_ID;

--更新差异余额
UPDATE A
SET A.CY_SUMS=ISNULL(A.QM_SUMS,0)-ISNULL(A.MQ_SUMS,0)
FROM #temp_data A;

select 
a.customer_id,
a.depot_id bigint,
convert(float,a.qc_sums) as qc_sums,--期初结算
convert(float,a.retail_sums) as retail_sums ,--本期销售金额
convert(float,a.back_sums) as back_sums,--本期退货金额
convert(float,a.yssums) as yssums,--本期已收
convert(float,a.tzsums) as tzsums,--本期调整
convert(float,a.qm_sums) as qm_sums,--期末结算
convert(float,a.mq_sums) as mq_sums,--目前余额
convert(float,a.cy_sums) as cy_sums,
b.s_name as depotname,c.name as customername
from #temp_data a 
inner join b_depot b on a.depot_id=b.id
inner join h_customer c on a.customer_id=c.id

"));
            // The inner joins to b_depot and h_customer mean that no row comes back when either id
            // is unknown.
            return db.QueryItem(s.ToString(), new { begdate, enddate, depot_id, customer_id });
        }
        /// <summary>
        /// 获取客户销售明细
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetCustomerRetailsubs(DbFactory db, int type,string depot_id, string customer_id, string begdate, string enddate)
        {
            // type −1 selects return lines (negative quantity); any other value selects lines with
            // zero or positive quantity.
            var s2 = " and b.nums>=0";
            if (type == -1)
            {
                s2 = " and b.nums<0";
            }
            StringBuilder s = new StringBuilder();
            // The first row (xuhao −1) holds the column titles as text, so every column is
            // VARCHAR(100) and numbers are stored as text. Detail rows are numbered from 1 by
            // date, batch, style, colour and size order, and the total row gets count+1. For
            // example, 4 detail rows give a total row numbered 5. Lines with the same item at two
            // prices stay as separate rows because s_price is in the GROUP BY.
            s.Append(String.Format(@"

--销售数据
IF OBJECT_ID('tempdb..#temp_retail')<>0 DROP TABLE #temp_retail
select -1 as xuhao, 
cast('日期' as varchar(100)) as sure_date,
cast('批次' as varchar(100)) as boxid, 
cast('款号' as varchar(100)) as styleid, 
cast('名称' as varchar(100)) as stylename, 
cast('颜色' as varchar(100)) as colorname, 
cast('尺码' as varchar(100)) as sizename, 
cast('数量' as varchar(100)) as nums, 
cast('单价' as varchar(100)) as s_price, 
cast('金额' as varchar(100)) as spsums, 
cast('备注' as varchar(100)) as comment
into #temp_retail

IF OBJECT_ID('tempdb..#temp_retail_01')<>0 DROP TABLE #temp_retail_01
select row_number() over(order by a.sure_date,a.boxid,d.styleid,e.colorid,f.showorder) as xuhao, 
convert(varchar(100),a.sure_date, 112) as sure_date,a.boxid,
d.styleid,d.s_name as stylename,e.colorname,f.sizename,
sum(b.nums) as nums,
convert(float,b.s_price) as s_price,
convert(float,sum(b.nums*b.s_price)) as spsums,
'' as comment
into #temp_retail_01
from u_order a (nolock)
inner join u_ordersub b(nolock) on a.id=b.code
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join b_size f on c.size_id=f.id
where a.sure>0
{0}
and a.d_type = 16
and a.sure_date between @begdate and @enddate
and a.depot_id=@depot_id
and a.customer_id=@customer_id
group by a.sure_date,a.boxid,d.styleid,d.s_name,e.colorid,e.colorname,f.showorder,f.sizename,b.s_price

insert into #temp_retail_01(xuhao,sure_date,nums,spsums,comment)
select count(1)+1 as xuhao,'合计' as sure_date,sum(nums) as nums,sum(spsums) as spsums,'' as comment
from #temp_retail_01

insert into #temp_retail(xuhao,sure_date,boxid,styleid,stylename,colorname,sizename,nums,s_price,spsums,comment)
select xuhao,sure_date,boxid,styleid,stylename,colorname,sizename,nums,s_price,spsums,comment
from #temp_retail_01

select * from  #temp_retail order by xuhao asc;
",s2));
            return db.Query(s.ToString(), new { begdate, enddate, depot_id, customer_id });
        }
        /// <summary>
        /// 获取客户收款明细
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetCustomerSkfssubs(DbFactory db, string depot_id, string customer_id, string begdate, string enddate)
        {
            // Lists the customer's payments on confirmed type 16 orders at one depot, in the same
            // layout as GetCustomerRetailsubs: a title row first, numbered detail rows, then a
            // total row.
            StringBuilder s = new StringBuilder();
            // Only the listed skfs_id values are included, and zero or NULL amounts are skipped.
            // The payment name comes from view_skfs through a left join, so an unknown id keeps
            // its amount with a NULL name.
            s.Append(String.Format(@"

IF OBJECT_ID('tempdb..#temp_skfs')<>0 DROP TABLE #temp_skfs
select -1 as xuhao, 
cast('日期' as varchar(100)) as sure_date,
cast('批次' as varchar(100)) as boxid, 
cast('金额' as varchar(100)) as sums, 
cast('付款方式' as varchar(100)) as skfsname, 
cast('备注' as varchar(100)) as comment
into #temp_skfs

IF OBJECT_ID('tempdb..#temp_skfs_01')<>0 DROP TABLE #temp_skfs_01
select row_number() over(order by a.sure_date,a.boxid,c.name) as xuhao, 
convert(varchar(100),a.sure_date, 112) as sure_date,a.boxid,
convert(float,b.sums) as sums,
c.name as skfsname,
'' as comment
into #temp_skfs_01
from u_order a (nolock)
inner join u_orderskfs b(nolock) on a.id=b.code
left join view_skfs c on b.skfs_id=c.id
where a.sure>0
and a.d_type = 16
and a.sure_date between @begdate and @enddate
and a.depot_id=@depot_id
and b.skfs_id in('2002','2003','2004','9002')
and isnull(b.sums,0)!=0
and a.customer_id=@customer_id


insert into #temp_skfs_01(xuhao,sure_date,sums,comment)
select count(1)+1 as xuhao,'合计' as sure_date,sum(sums) as sums,'' as comment
from #temp_skfs_01

insert into #temp_skfs(xuhao,sure_date,boxid,sums,skfsname,comment)
select xuhao,sure_date,boxid,sums,skfsname,comment
from #temp_skfs_01

select * from  #temp_skfs order by xuhao asc;
"));
            return db.Query(s.ToString(), new { begdate, enddate, depot_id, customer_id });
        }

		public DbArray GetCustomerType(DbFactory db)
        {
            StringBuilder sql = new StringBuilder();

			// Returns the active entries of look-up group '2015', ordered by display order, then
			// lookid, then name.
			return db.Query(@"
SELECT lookid,name 
FROM dbo.view_looksub 
WHERE code = '2015' AND states = 1 
ORDER BY showorder,lookid,name;");
            
        }

        public DbObject GetCustomerInfo(DbBase db,string customer_id)
        {
            StringBuilder sql = new StringBuilder();

            // Returns every column of the one customer row with this id.
            sql.AppendLine(@"SELECT * FROM dbo.h_customer WHERE id = @customer_id");

            return db.QueryItem(sql.ToString(), new { customer_id });
        }
    }
}

/*
 * Reads and writes retail bills in a SQL Server database: the header in u_retail, its lines in
 * u_retailsub, style rows in u_retailstyle, payment rows in u_retailskfs and salesperson rows in
 * u_retailemp. Two list methods page through bills with filters read from a CloudParamEntity;
 * queryNew first pages bare ids into a temp table, then joins the full columns onto that page.
 * Check methods either throw ResultException or return a flag after comparing totals across these
 * tables. Multi-bill methods receive many ids packed into one string and match them through
 * IdListMatch. The class holds no fields, so every call works only through the database object
 * passed in.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
namespace BRARINO.Quota.DataAccess
{
    public class DARetail
    {
        /// <summary>
        /// 零售单据进销存明细
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            // SqlBuilderEntity is bound to db; Execute below runs the text with the @@temptable
            // placeholder, and TableName then gives the table the rows went into.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            // Joins are inner joins, so a line whose clothing has no style, color, size or brand
            // row (b_looksub) is left out of the result. Amounts are derived per line, e.g. nums 3
            // at x_price 100 and s_price 80 gives xpsums 300 and spsums 240.
            s.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_retailsub a,dbo.b_clothing b
	WHERE a.code=@id and a.clothing_id=b.id
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
    a.rptsize_id,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.j_cost,a.nums*a.j_cost AS jhsums,
	e.[name] AS brand_name ,
    b.[st_year] ,
    b.[st_month] ,
    b.[st_dl] ,
    b.[st_xl] ,
    b.[st_cloth] ,
    b.[st_xz] ,
    b.[st_type] ,
    b.[st_sex] ,
    b.[st_pitch] ,
    b.[st_patern] ,
    b.[st_bd] ,
    b.[st_selltype] ,
    b.[st_form] ,
    b.[st_stylist] ,
    b.[st_price] ,
    b.[unit],
    b.[comment] AS style_comment,
    b.x_price as style_xprice,
    a.comment AS bill_style_comment    
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            s.Execute(new { id = id });
            // Returns a FROM fragment rather than rows, so the caller writes its own select list
            // against the alias tb on the table just filled.
            return "from " + s.TableName + " as tb";
        }

        /// <summary>
        /// Two-step paging: h selects only id and set_date for the filtered bills and is paged into
        /// a temp table, then s joins depot, member, account, warehouse status and point totals
        /// onto that one page. The join work therefore covers only the rows shown.
        /// </summary>
        public DbPageTable queryNew(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // s is the second, detail query; h is the paged id query and is built first.
            StringBuilder s = new StringBuilder();
            StringBuilder h = new StringBuilder();
            h.AppendLine(@"
select a.id,a.set_date
from u_retail a (NOLOCK),b_depot b
where 1=1 and a.depot_id = b.id");
            // When system parameter P1002029 is positive, only bills whose cr_date is at most that
            // many days old are kept, e.g. 30 keeps bills from the last 30 days. The value is an
            // int, so concatenating it adds only digits to the SQL.
            int dd = p.SystemParams.GetInt32("P1002029");
            if (dd > 0) { h.AppendLine(" and DATEDIFF(dd,a.cr_date,GETDATE()) <= " + dd);}
            // For these two menu ids the depot must sit under p.Parent_Id, passed in as @paretnid.
            if (p.MenuId==3001020 || p.MenuId==3001021){ h.AppendLine("and b.parentid = @paretnid");}
            // Depot rights: both branches require access=1 in the caller's depot table;
            // byCheckDepot also requires selection=1, narrowing to the depots the user picked.
            if (p.byCheckDepot) { h.AppendLine(" and exists(select 1 from " + p.PowerDepotTable + " t1 where t1.id = a.depot_id and t1.selection=1 and t1.access=1)"); }
            else { h.AppendLine(" and exists(select 1 from " + p.PowerDepotTable + " t1 where t1.id = a.depot_id and t1.access=1)"); }
            if (p.CheckParameter("filter_states")) { h.AppendLine("and a.states=@filter_states"); }
            // filter_date selects the date column for the @filter_begdate to @filter_enddate
            // range: "0" crdate, "1" chk_date, "2" sure_date. Any other value adds no date filter.
            if (p.CheckParameter("filter_date")) {
                if (p.Get("filter_date").Value=="0"){ h.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "1") { h.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "2") { h.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate"); }
            }
            // Keeps only bills that have at least one style row whose style is both accessible and
            // selected in the caller's style table.
            if (p.CheckParameter("filter_style"))
            {h.AppendLine(" and exists(select 1 from u_retailstyle t1,"+p.PowerStyleTable+@" t2
where t1.code = a.id and t1.style_id = t2.id and t2.selection = 1 and t2.access = 1)");}
            // An empty search text adds no condition. With filter_search_code present the text
            // must equal the bill code exactly; otherwise it is a substring match over the code,
            // comment, cz_code, bill, selltype, salestype, depot code and depot name.
            if (p.CheckParameter("filter_search_text")) {
                if (p.Get("filter_search_text").Value != "") {
                    if (p.CheckParameter("filter_search_code")) { h.AppendLine(" and a.code = @filter_search_text"); }
                    else { h.AppendLine(@"AND (
a.code like '%'+@filter_search_text+'%'
or isnull(a.comment,'') like '%'+@filter_search_text+'%'
or isnull(a.cz_code,'') like '%'+@filter_search_text+'%'
or isnull(a.bill,'') like '%'+@filter_search_text+'%'
or isnull(a.selltype,'') like '%'+@filter_search_text+'%'
or isnull(a.salestype,'') like '%'+@filter_search_text+'%'
or exists(select 1 from b_depot t1 where a.depot_id = t1.id and (t1.depotid like '%'+@filter_search_text+'%' or t1.s_name like '%'+@filter_search_text+'%'))
)"); }
                    
                }
            }
            // When system parameter P1002033 is set, a bill passes only if one of its style rows
            // belongs to a brand selected for @user_id, or if it has states 0 and no style rows at
            // all. The second branch keeps new, still-empty bills visible.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                h.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_retailstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_retail AS s1 (NOLOCK)
	    LEFT JOIN u_retailstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            // PrimaryKey carries the sort used for paging, newest set_date first.
            pt.Sql = h.ToString();
            pt.PrimaryKey = "set_date desc";
            // Every parameter is supplied even when its filter was not added, so the anonymous
            // object stays the same on each call; SQL text that does not name a parameter does not
            // use it.
            db.PageExecTempTable(pt, new { 
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text=p.Get("filter_search_text").Value,
                paretnid=p.Parent_Id,
                user_id = p.User_Id
                });
            // The page temp table fills both placeholders: once as the driving rows and once to
            // limit the point sum (vipcentum per code) to bills on this page. Ordering by
            // sys_row_number keeps the order chosen by the paging step. The left join to u_retail
            // means a page id whose bill is gone still yields a row with null bill columns.
            s.AppendLine(string.Format(@"SELECT a.*,b.depotid,b.s_name AS depot_name,b.f_name as depot_f_name,b.st_phone,b.st_area,b.st_fax,
    a.xpsums-a.spsums AS dispsums,c.vipcode,c.name as vipuser_name,e.bd_centum,d.balance,d.waysums,f.wms_name
from {0} tb2
left join dbo.u_retail a (NOLOCK) on tb2.id=a.id
LEFT JOIN dbo.b_depot b ON a.depot_id = b.id
LEFT JOIN vip_user c ON c.id=a.vipuser_id
LEFT JOIN vip_account d ON d.vipuser_id=a.vipuser_id
LEFT JOIN dbo.view_wms_states f ON a.wms_states = f.wms_states
LEFT JOIN (
    select t1.code,sum(t1.vipcentum) as bd_centum
    from u_retailsub t1 (NOLOCK)
    where t1.code in(select id from {1})
    group by t1.code
) AS e on e.code = a.id
order by tb2.sys_row_number", pt.MainTempTable, pt.MainTempTable));
            // The detailed rows replace pt.Data; paging figures already set on pt by
            // PageExecTempTable are kept.
            pt.Data = db.Query(s.ToString(), null);
            return pt;
        }

        
        /// <summary>
        /// Single-step paged list: one query joins all detail columns and the paging helper pages
        /// it directly. The point totals here are grouped over all of u_retailsub, not only the
        /// bills on the page.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"SELECT a.*,b.depotid,b.s_name AS depot_name,b.f_name as depot_f_name,b.st_phone,b.st_area,b.st_fax,a.xpsums-a.spsums AS dispsums,c.vipcode,c.name as vipuser_name,e.bd_centum,d.balance,d.waysums,f.wms_name
FROM dbo.u_retail a (NOLOCK)
LEFT JOIN dbo.b_depot b ON a.depot_id = b.id
LEFT JOIN vip_user c ON c.id=a.vipuser_id
LEFT JOIN vip_account d ON d.vipuser_id=a.vipuser_id
LEFT JOIN dbo.view_wms_states f ON a.wms_states = f.wms_states
LEFT JOIN (
select t1.code,sum(t1.vipcentum) as bd_centum
from u_retailsub t1
group by t1.code
) AS e on e.code = a.id");
            // An inner join on the caller's depot table drops any bill whose depot lacks access=1
            // (and selection=1 when byCheckDepot is set).
            if (p.byCheckDepot){ s.AppendLine("inner join " + p.PowerDepotTable + " as p1 on b.id = p1.id and p1.access=1 and p1.selection = 1"); } 
            else { s.AppendLine("inner join " + p.PowerDepotTable + " as p1 on b.id = p1.id and p1.access=1");}
            // WHERE 1=1 lets every later filter start with "and" whether or not an earlier one was
            // added.
            s.AppendLine("WHERE 1=1");
            if (p.CheckParameter("filter_states")) { s.AppendLine("and a.states=@filter_states"); }
            if (p.CheckParameter("filter_date")) {
                if (p.Get("filter_date").Value=="0") { s.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");}
                if (p.Get("filter_date").Value == "1") { s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "2") { s.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate"); }
            }
            if (p.CheckParameter("filter_style"))
            {s.AppendLine(" and exists(select 1 from u_retailstyle t1 (NOLOCK),"+p.PowerStyleTable+@" t2
where t1.code = a.id and t1.style_id = t2.id and t2.selection = 1 and t2.access = 1)");}
            if (p.CheckParameter("filter_search_text")) {
                if (p.Get("filter_search_text").Value != "") {
                    if (p.CheckParameter("filter_search_code")) { s.AppendLine(" and a.code = @filter_search_text"); }
                    else { s.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%'
or isnull(a.comment,'') like '%'+@filter_search_text+'%'
or isnull(a.cz_code,'') like '%'+@filter_search_text+'%'
or isnull(a.bill,'') like '%'+@filter_search_text+'%'
or isnull(a.selltype,'') like '%'+@filter_search_text+'%'
or isnull(a.salestype,'') like '%'+@filter_search_text+'%'
or exists(select 1 from b_depot t1 where a.depot_id = t1.id and (t1.depotid like '%'+@filter_search_text+'%' or t1.s_name like '%'+@filter_search_text+'%'))
)"); }
                    
                }
            }
            pt.Sql = s.ToString();
            // code follows set_date as a tie-breaker, so bills sharing a set_date keep a fixed
            // order between pages.
            pt.PrimaryKey = "set_date desc,code";
            return db.PageQuery(pt, new { filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value });
        }
        
        /// <summary>
        /// Sets both the calculated and the accounting price of every line of the bill to its sale
        /// price s_price, with sums from nums; e.g. nums 2 at s_price 45 gives fcalcsums and
        /// acc_sums of 90.
        /// </summary>
        public void updateSubFcalcAccSums(DbBase db, string code)
        {
            db.Execute(@"update u_retailsub 
    set fcalcprice = s_price,
        fcalcsums = s_price * nums,
        acc_price = s_price,
        acc_sums = s_price * nums
    where code = @code", new { code = code });
        }
        /// <summary>
        /// 明细款式项 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable querystyle(DbBase db, string id)
        {
            // Style rows come back ordered by boxid, then by style code inside each box.
            string s = "SELECT a.*,b.styleid,b.s_name FROM dbo.u_retailstyle a (NOLOCK) INNER JOIN dbo.b_style b ON a.style_id = b.id WHERE a.code = @id ORDER BY a.boxid ,b.styleid";
            return db.QueryTable(s, new { id = id });
        }

        /// <summary>
        ///  零售明细项 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        /// <returns></returns>
        public DataTable querysub(DbBase db, string style_code)
        {
            // Looks lines up by style_code, the id of a u_retailstyle row, not by bill code.
            string s = @"SELECT a.style_code,b.clothingid,
    --,b.color_id,b.size_id,
a.nums FROM dbo.u_retailsub a (NOLOCK),b_clothing b WHERE a.style_code = @style_code and a.clothing_id=b.id;";
            return db.QueryTable(s, new { style_code = style_code });
        }
        /// <summary>
        /// 新增零售单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }

        /// <summary>
        /// 更新零售单据 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void edit(DbBase db, object data, string id)
        {
            // Only the u_retail row whose id equals id is changed; the columns come from the
            // properties of data.
            db.Update("u_retail", data, new { id = id });
        }

        /// <summary>
        /// 删除零售单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void del(DbBase db, string id)
        {
            // Child rows keyed by the bill's code are deleted table by table before the header
            // row, which is matched on id last.
            db.Delete("u_retailemp",new { code = id});
            db.Delete("u_retailsalesact", new { code = id });
            db.Delete("u_retailsalesactsub", new { code = id });
            db.Delete("u_retailskfs", new { code = id });
            db.Delete("u_retailstyle", new { code = id });
            db.Delete("u_retailsub", new { code = id });
            db.Delete("u_retailticket", new { code = id });
            db.Delete("u_retailsalespro", new { code = id });
            db.Delete("u_retail", new { id = id });
        }

        public void batchdel(DbBase db, string id)
        {
            db.Execute("delete from u_retailemp where " + IdListMatch("code"), new { id = id });
            db.Execute("delete from u_retailsalesact where " + IdListMatch("code"), new { id = id });
            db.Execute("delete from u_retailsalesactsub where " + IdListMatch("code"), new { id = id });
            db.Execute("delete from u_retailskfs where " + IdListMatch("code"), new { id = id });
            db.Execute("delete from u_retailstyle where " + IdListMatch("code"), new { id = id });
            db.Execute("delete from u_retailsub where " + IdListMatch("code"), new { id = id });
            db.Execute("delete from u_retailticket where " + IdListMatch("code"), new { id = id });
            db.Execute("delete from u_retailsalespro where " + IdListMatch("code"), new { id = id });
            db.Execute("delete from u_retail where " + IdListMatch("id"), new { id = id });
        }

        // @id holds one or more ids joined by ','
        private static string IdListMatch(string column)
        {
            // The SQL literal ''',''' is the three-character text quote, comma, quote, which wraps
            // both the column value and the list. Example: @id = A','B becomes ','A','B',' and
            // column value B becomes ','B',', which is found, so charindex > 0. The wrapping stops
            // A from matching inside AB.
            return "charindex(''',''' + " + column + " + ''',''', ''',''' + @id + ''',''') > 0";
        }
        //单据明细项修改
        public DbArray getSubEdit(DbBase db, string code, string depot_id)
        {
            // Lines use left joins, so a line is returned even without clothing, style, color,
            // size or employee rows. k_num is read from b_stock for the given depot and is null
            // when that depot has no stock row for the item.
            string s = @"--按单查询明细
SELECT a.id,b.clothingid,a.clothing_id,
	c.styleid,c.s_name,c1.colorname,
	s1.sizeid,a.x_price,a.discount,a.s_price,a.fcalcprice,a.fcalcsums,
	a.nums,a.comment,a.t_dis,a.t_price,a.t_sums,
	e1.name AS emp_name,a.sc_price,a.sc_sums,a.sc_discount,
    t1.k_num as k_num,a.j_price,a.j_cost
FROM u_retailsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id  = b.id
LEFT JOIN dbo.b_style c ON b.style_id = c.id
LEFT JOIN dbo.b_color c1 ON b.color_id = c1.id
LEFT JOIN b_size s1 ON b.size_id = s1.id
LEFT JOIN dbo.b_employe e1 ON a.emp_id = e1.id
left join b_stock(nolock) t1 on t1.depot_id = @depot_id 
    and t1.clothing_id = a.clothing_id
WHERE a.code = @code
ORDER BY a.show_order,a.code,b.styleid,c1.colorid,s1.showorder,s1.sizeid";
            return db.Query(s, new {code = code, depot_id = depot_id});
        }


        public void addsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }

        public DataTable GetSummany(DbBase db,string code)
        {
            // Totals for one bill from its lines, e.g. lines (nums 2, s_price 100) and (nums 1,
            // s_price 50) give znums 3 and spsums 250; jcsums, xpsums and jpsums use j_cost,
            // x_price and j_price the same way.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code",new {code = code});
        }
        public DbObject GetXjSkfs(DbBase db)
        {
            // Finds the payment method by its name literal in view_skfs; id is cast to text and
            // value_bit is returned under the name byfcalc.
            return db.QueryItem(@"SELECT cast(id as varchar(36)) as id,lookid,name,bysys,value_bit AS byfcalc FROM view_skfs WHERE name='现金'", new { });
        }
        public void addSkfs(DbBase db, object data)
        {
            db.Insert("u_retailskfs", data);
        }
        public void delSkfs(DbBase db, string id)
        {
            db.Delete("u_retailskfs", new { code = id });
        }
        public void addstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }
        /// <summary>
        /// Writes recomputed header totals into u_retail; the code argument is matched against the
        /// header id.
        /// </summary>
        public void updatesummany(DbBase db, object data, string code)
        {
            db.Update("u_retail", data, new { id = code });
        }
        /// <summary>
        /// Same aggregates as GetSummany, returned as one DbObject instead of a DataTable.
        /// </summary>
        public DbObject GetRetailSummany(DbBase db, string main_id)
        {
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@main_id
             ", new
            {
                main_id = main_id
            });
        }
        /// <summary>
        /// Sum of every payment row on the bill except the given method, e.g. rows 100 and 30 with
        /// the 100 row excluded give 30. With no other rows SUM yields null.
        /// </summary>
        public DbObject GetSkfsOtherSums(DbBase db, string code,string skfs_id)
        {
            return db.QueryItem(@"select SUM(sums) as sums from u_retailskfs where code=@code AND skfs_id!=@skfs_id", new
            {
                code = code,skfs_id=skfs_id
            });
        }
        /// <summary>
        /// 更新支付方式[零售]
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void UpdateSkfs(DbBase db, object p)
        {
            // The source picks at most one row: the existing payment row for @code and @skfs_id
            // (aa 1) if there is one, otherwise a row with an empty id (aa 2); ordering by aa
            // prefers the real row. A match updates only sums. Otherwise a new row with an id from
            // dbo.func_id() is inserted, so p must also carry byfcalc, cr_name, cr_date and
            // comment.
            db.Execute(@"MERGE INTO dbo.u_retailskfs AS bb
USING
(
	SELECT TOP 1 * FROM (
		SELECT 1 AS aa,id FROM dbo.u_retailskfs WHERE code = @code AND skfs_id = @skfs_id
		UNION ALL
		SELECT 2 AS aa,'' AS id
    ) AS a
    ORDER BY aa
) AS aa ON aa.id = bb.id
WHEN MATCHED THEN
    UPDATE SET bb.sums = @sums
WHEN NOT MATCHED THEN
    INSERT(id, code, skfs_id, sums, byfcalc, cr_name, cr_date, comment)
    VALUES(dbo.func_id(), @code, @skfs_id, @sums, @byfcalc, @cr_name, @cr_date, @comment);", p);
        }

        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_retail where id = @id", new { id = id });
        }

        /// <summary>
        /// Batch header list with depot code and name; the inner join drops bills whose depot row
        /// is missing.
        /// </summary>
        public DbArray getBatchItem(DbBase db, string id)
        {
            return db.Query(@"select a.code,a.selltype,b.depotid,b.s_name AS       depotname,a.znums,a.fcalcsums,a.spsums,a.id
              from u_retail a
              INNER JOIN dbo.b_depot b ON a.depot_id = b.id 
              where " + IdListMatch("a.id"), new { id = id });
        }

        /// <summary>
        /// Returns only the listed bills whose chk_sure is above zero.
        /// </summary>
        public DbArray getBatchChkItem(DbBase db, string id)
        {
            return db.Query("select * from u_retail where " + IdListMatch("id") + " and chk_sure > 0", new { id = id });
        }
        //删除明细项
        public void delsub(DbBase db, string style_code)
        {
            // Both deletes run in one batch with the same @id: the style row by its id, then every
            // line whose style_code points to it.
            string s = @"delete from u_retailstyle where id=@id;
delete from u_retailsub where style_code=@id;";
            db.Execute(s, new { id = style_code });
        }
        //修改明细项
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object updates the style row by id and all lines whose style_code
            // equals p, so its properties have to be columns that exist in both tables.
            db.Update("u_retailstyle", data, new { id = p });
            db.Update("u_retailsub", data, new {style_code= p });
        }
        /// <summary>
        /// Returns only the id and the two status columns chk_sure and sure.
        /// </summary>
        public DbObject check_status(DbBase db, string id)
        {
            return db.Single("select id,chk_sure,sure from u_retail where id=@id", new { id = id });
        }
        public void check_chksure(DbBase db, string id)
        {
            // Passes when at least one line has nums other than zero; a bill with no lines, or
            // only zero-quantity lines, throws.
            if (!db.ExistsSql("select top 1 1 from u_retailsub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }
        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("u_retail", data, where);
        }
        public void delSub(DbBase db, string id)
        {
            db.Delete("u_retailsub", new { id = id });
        }
        public DbArray getsubList(DbBase db, string id)
        {
            return db.Query("select * from u_retail a INNER JOIN dbo.u_retailsub b ON a.id=b.code WHERE a.id=@id", new { id = id });
        }
        public void check_setdate(DbBase db, string id, DateTime date)
        {
            // Compares the stored set_date, reduced to its day, with today's date, so a later time
            // on today's date still passes.
            if (db.ExistsSql("SELECT top 1 1 FROM u_retail where id = @id AND cast(set_date as date) > cast(GETDATE() as date)", new { id = id, date = date }))
            {
                throw new ResultException("销售日期大于当前时间，不允许审核！");
            }
        }
        public void check_chkdate(DbBase db, string id, DateTime date)
        {
            // Compares the day of the given date with today's date; the check fires only while a
            // bill with this id exists.
            if (db.ExistsSql("SELECT top 1 1 FROM u_retail where id = @id AND cast(@date as date) > cast(GETDATE() as date)", new { id = id, date = date }))
            {
                throw new ResultException("审核日期大于当前时间，不允许审核！");
            }
        }
        public void check_suredate(DbBase db, string id, DateTime date)
        {
            // Same day comparison as check_chkdate, applied to the given date.
            if (db.ExistsSql("SELECT top 1 1 FROM u_retail where id = @id AND cast(@date as date) > cast(GETDATE() as date)", new { id = id, date = date }))
            {
                throw new ResultException("登账日期大于当前时间，不允许登账！");
            }
        }
        public void check_skfs(DbBase db, string id)
        {
            // Throws if any payment row on the bill uses one of the four method names listed in
            // the IN clause.
            if (db.ExistsSql(@"select TOP 1 1 from dbo.u_retailskfs a 
INNER JOIN dbo.view_skfs b ON a.skfs_id = b.id
WHERE a.code = @id AND b.name IN('微信支付', '支付宝', '储值支付', '刷卡支付')",
                new { id = id }))
            {
                throw new ResultException("单据支付方式存在微信支付、支付宝、储值支付、刷卡支付，不允许反登账！");
            }
        }
        //初始化支付方式列表
        public void InitSkfs(DbBase db, string code, string cr_name, decimal sums)
        {
            // Adds one payment row per method in view_skfs2 with states > 0. The method flagged
            // by_def = 1 gets the full @sums, the others get null; byfcalc is copied from the
            // view.
            string s = @"INSERT INTO u_retailskfs(id,code,skfs_id,sums,cr_name,cr_date,byfcalc)
SELECT dbo.func_id(),@code,id,case by_def when 1 then @sums else null end,@cr_name,GETDATE(),byfcalc
FROM dbo.view_skfs2
WHERE states > 0";
            db.Execute(s, new
            {
                code = code,
                cr_name = cr_name,
                sums = sums
            });
        }

        /// <summary>
        /// 修改支付方式列表
        /// </summary>
        public void editSkfs(DbBase db, object data, string id) 
        {
            db.Update("u_retailskfs", data, new { id = id });
        }

        /// <summary>
        /// 删除导购明细
        /// </summary>
        public void delEmp(DbBase db, string code)
        {
            db.Delete("u_retailemp", new { code = code });
        }
        //获取单据明细吊牌金额
        public decimal getRetailSpsums(DbBase db, string code)
        {
            // Sum of nums * s_price over the bill's lines.
            DbObject row = db.QueryItem("select sum(nums*s_price) as spsums from u_retailsub where code = @code", new { code = code });
            return row.GetDecimal("spsums");
        }
        //分摊导购员
        public void editEmp(DbBase db, object data, string id)
        {
            db.Update("u_retailemp", data, new { id = id });
        }
        public void delEmpItem(DbBase db, string id)
        {
            db.Delete("u_retailemp", new { id = id });
        }
        public bool CheckSumsDiff(DbBase db, string id)
        {
            return db.ExistsSql(@"WITH sub1 AS
(
	SELECT code,SUM(sums) AS sums 
	FROM u_retailskfs 
	WHERE code=@id
	GROUP BY code
),
sub2 AS 
(
	SELECT code,SUM(s_price*nums) AS sums 
	FROM u_retailsub 
	WHERE code=@id
	GROUP BY code
)
SELECT TOP 1 1 
FROM sub1 a
INNER JOIN sub2 b ON a.code=b.code
WHERE a.sums=b.sums",
                new { id = id });
        }
        public DbArray CheckFirstKFStock(DbFactory db, string id)
        {
            // #temp_sku sums quantities per depot and item, dropped first so a second run on the
            // same connection does not fail. Rows come back where that quantity exceeds kf_num
            // (missing stock counts as 0), e.g. nums 5 against kf_num 3. Only nonzero quantities,
            // styles listed in u_fh_fhstyle and depots listed in u_fh_fhdpt are checked.
            string s = string.Format(@"
IF object_id('tempdb..#temp_sku')<>0 drop table #temp_sku;
SELECT a.depot_id,b.clothing_id,sum(b.nums) as nums INTO #temp_sku
FROM u_retail A inner join u_retailsub b on a.id=b.code
WHERE A.id=@id
group by a.depot_id,b.clothing_id

SELECT 
E.depotid,e.s_name AS depotname,c.clothingid
FROM #temp_sku A
LEFT JOIN dbo.b_stock b(nolock) ON b.depot_id = a.depot_id AND a.clothing_id=b.clothing_id
LEFT JOIN B_CLOTHING c ON a.clothing_id=c.id
LEFT JOIN B_STYLE d ON c.style_id=d.id
LEFT JOIN B_DEPOT e ON e.id=a.depot_id
WHERE ISNULL(b.kf_num,0)<ISNULL(a.nums,0)
AND a.nums<>0
AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa WHERE aa.style_id=d.id)
AND EXISTS(SELECT 1 FROM u_fh_fhdpt aa where aa.depot_id=a.depot_id)
;");
            // An empty result means no item is short.
            return db.Query(s, new { id = id });
        }
        //导购信息与单据明细是否相符
        public bool CheckEmpFcalcSumsDiff(DbBase db, string id)
        {
            // Like CheckSumsDiff, but it compares the salesperson row total in u_retailemp with
            // the lines' fcalcsums total.
            return db.ExistsSql(@"WITH sub1 AS
(
	SELECT code,SUM(sums) AS sums 
	FROM u_retailemp 
	WHERE code=@id
	GROUP BY code
),
sub2 AS 
(
	SELECT code,SUM(fcalcsums) AS sums 
	FROM u_retailsub 
	WHERE code=@id
	GROUP BY code
)
SELECT TOP 1 1 
FROM sub1 a
INNER JOIN sub2 b ON a.code=b.code
WHERE a.sums=b.sums", new { id = id });
        }
        //导购信息与单据明细是否相符
        public bool CheckEmpSumsDiff(DbBase db, string id)
        {
            // Compares the salesperson row total with the lines' nums * s_price total; true only
            // when both exist and are equal.
            return db.ExistsSql(@"WITH sub1 AS
(
	SELECT code,SUM(sums) AS sums 
	FROM u_retailemp 
	WHERE code=@id
	GROUP BY code
),
sub2 AS 
(
	SELECT code,SUM(s_price*nums) AS sums 
	FROM u_retailsub 
	WHERE code=@id
	GROUP BY code
)
SELECT TOP 1 1 
FROM sub1 a
INNER JOIN sub2 b ON a.code=b.code
WHERE a.sums=b.sums", new { id = id });
        }
        //刷新现金金额
        /// <summary>
        /// 刷新现金金额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        public void refreshXjSums(DbBase db, object where)
        {
            // The caller's object must carry @spsums, @sums and @code. The by_def = 1 payment row
            // takes the remainder, nulls counting as zero, e.g. spsums 300 and sums 120 set it to
            // 180.
            string s = @"update a
set a.sums = isnull(@spsums,0) - isnull(@sums,0)
from u_retailskfs a,view_skfs2 b
where a.skfs_id = b.id and a.code = @code and b.by_def = 1;";
            db.Execute(s, where);
        }
        //是否存在现金以外的支付
        public decimal getNotXjSums(DbBase db, string code)
        {
            // Sum of the bill's payment rows whose method has by_def = 0, that is, every method
            // except the default one.
            DbObject row = db.QueryItem(@"select sum(a.sums) as sums from u_retailskfs a,view_skfs2 b
where a.code = @code and a.skfs_id = b.id and b.by_def = 0", new { code = code });
            return row.GetDecimal("sums");
        }
        /// <summary>
        /// Two separate queries fill one DbObject: spsums from the lines, and fcalcsums from only
        /// the payment rows with byfcalc = 1.
        /// </summary>
        public DbObject getSpSumsAndCalcSums(DbBase db, string code)
        {
            string s = "select sum(nums*s_price) as s1 from u_retailsub where code = @code";
            DbObject re = new DbObject();
            DbObject row = db.QueryItem(s, new { code = code });
            re.Add("spsums", row.GetDecimal("s1"));
            s = "SELECT SUM(sums) as s1 FROM dbo.u_retailskfs WHERE code = @code and byfcalc = 1";
            row = db.QueryItem(s, new { code = code });
            re.Add("fcalcsums", row.GetDecimal("s1"));
            return re;
        }
        /// <summary>
        /// 是否存在正负搭配
        /// </summary>
        public bool existsP1009038(DbBase db, string id)
        {
            // Each branch yields at most one row of value 1, so the SUM is 2 only when the bill
            // has both a negative and a positive line. Lines with nums 0 count in neither branch.
            string s = @"WITH sub AS 
(
	SELECT TOP 1 1 AS nums FROM u_retailsub a WHERE code = @id AND a.nums <0 
	UNION ALL
	SELECT TOP 1 1 AS nums FROM u_retailsub a WHERE code = @id AND a.nums >0 
	)
SELECT SUM(nums) AS nums FROM sub;";
            DbObject row = db.QueryItem(s, new { id = id });
            return row.GetInt32("nums") > 1;
        }
        //是否存在收款为0的明细
        public bool CheckSkfsSumsZero(DbBase db, string id)
        {
            // True when at least one payment row on the bill has a sum above zero; a null sum
            // counts as zero.
            string s = "select id from u_retailskfs where code = @id and isnull(sums,0) > 0";
            return db.ExistsSql(s, new { id = id });
        }
        /// <summary>
        ///根据零售单据,仓库列表调拨价促销
        /// </summary>
        public DbObject getStylecolorTjPricejg(DbFactory db, string depot_id, string style_id, string color_id)
        {
            // Matches rows with d_type 4 for the depot, style and color whose begdate to enddate
            // range contains today's date; only one row is returned.
            string s = @"select * from s_followpricestyc where depot_id=@depot_id and style_id=@style_id 
and color_id=@color_id and cast(GETDATE() as date) between begdate and enddate and d_type=4;";
            return db.QueryItem(s, new { depot_id = depot_id, style_id = style_id, color_id = color_id });
        }
        /// <summary>
        /// 系数
        /// </summary>
        public DbObject QueryXs(DbFactory db, string style_id)
        {
            // Gets costxs from c_oefficientyear for the year in the style's st_year, only among
            // rows with states > 0.
            string s = @"SELECT costxs FROM dbo.c_oefficientyear a
LEFT JOIN dbo.b_style b ON a.year=b.st_year
WHERE a.states>0 AND b.id=@style_id";
            return db.QueryItem(s, new { style_id = style_id});
        }
        /// <summary>
        /// 获取零售明细
        /// </summary>
        public DbArray GetRetailSub(DbBase db, string id)
        {
            // j_cost comes from b_clothing, not from the line, and depot_id comes from the bill
            // header.
            string s = @"SELECT a.clothing_id,b.style_id,b.color_id,s.depot_id,b.j_cost
FROM dbo.u_retailsub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
INNER JOIN dbo.u_retail s ON a.code=s.id
WHERE a.code=@id";
            return db.Query(s, new { id = id });
        }
        /// <summary>
        /// Passes the caller's data and where through to db.Update on u_retailsub and returns its
        /// int result.
        /// </summary>
        public int EditRetailSub(DbFactory db, object data, object where)
        {
            return db.Update("dbo.u_retailsub", data, where);
        }
    }
}

/*
 * Stores and reads inbound stock bills, which are a header row in u_indepot, per-style rows in
 * u_indepotstyle and per-barcode lines in u_indepotsub. The style and barcode rows point to the
 * header through code, and each barcode line points to its style row through style_code. Every
 * method runs SQL through the DbBase or DbFactory the caller passes in, and the class keeps no
 * state between calls. Edits and deletes of detail rows leave the header totals as they were until
 * updatesummany recomputes them from u_indepotsub. The quick-entry methods each build one SQL
 * batch with string.Format. In one Execute call these batches create styles, barcodes,
 * planned-arrival bills, branch transfer bills or inventory adjustments, with string arguments
 * passed through EscapeSql first.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
using System.Data.SqlClient;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// Has no fields, so several calls can share whatever connection the caller supplies.
    /// </summary>
    public class DAInDepot
    {
        /// <summary>
        /// Fills a temporary table with one row per detail line of bill id, joined to style, color,
        /// size and brand data, and returns a FROM fragment aliased tb that callers can put after
        /// their own select list. The CTE uses LEFT JOINs, but the outer query uses comma joins
        /// with equality tests. Lines whose style, color, size or brand row is missing are
        /// therefore dropped, and a bill with no lines yields an empty table.
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            SqlBuilderEntity se = new SqlBuilderEntity(db);
            // The INTO target is written as @@temptable, and the real name is read back from
            // se.TableName below. The derived sums multiply count by price, so nums 3 and x_price
            // 99 give xpsums 297. seatid is the highest seat code mapped to the same depot and
            // barcode, or NULL when there is none.
            se.AppendLine(@"WITH sub AS 
(
	SELECT t1.boxid AS show_boxid,a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,c.depot_id,a.comment
	FROM u_indepot c
	LEFT JOIN u_indepotsub a ON a.code = c.id
	LEFT JOIN dbo.b_clothing b ON a.clothing_id=b.id
	LEFT JOIN dbo.u_indepotstyle t1 ON c.id = t1.code AND a.style_code=t1.id
	WHERE c.id = @id
	) 
SELECT a.show_boxid,b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,a.rptsize_id,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.j_cost,a.nums*a.j_cost AS jhsums,
    e.[name] AS brand_name ,
    b.[st_year] ,
    b.[st_month] ,
    b.[st_sup_stycode],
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
    a.comment AS bill_style_comment,
    (
        SELECT MAX(bs.seatid)
        FROM view_depot_clothing_seat vdcs
        INNER JOIN b_seat bs ON bs.id = vdcs.seat_id
        WHERE vdcs.depot_id = a.depot_id AND vdcs.clothing_id = a.clothing_id
    ) AS seatid
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            // Execute has to run before the fragment is returned, because the table it names is
            // filled only here.
            se.Execute(new { id = id });
            return "from " + se.TableName + " as tb";
        }

        /// <summary>
        /// Removes one style row and every barcode line under it in one batch, with both deletes
        /// keyed by the same id. Header totals keep their old values, so callers should follow this
        /// with updatesummany.
        /// </summary>
        public void delsub(DbBase db, string style_code)
        {
            string sql = @"delete from u_indepotstyle where id=@id;
delete from u_indepotsub where style_code=@id;";
            db.Execute(sql, new { id = style_code });
        }

        /// <summary>
        /// Deletes label rows in the table named by BaseDB() followed by "_Label.dbo.tm_formlist",
        /// for this bill code. The rows removed are those for any barcode of the style behind style
        /// row id, not only barcodes on the bill. The subquery needs the u_indepotstyle row to
        /// exist, so this must run before delsub, or nothing matches.
        /// </summary>
        public void delformlist(DbBase db, string style_code, string code)
        {
            string sql = string.Format(@"DELETE FROM {0} WHERE code=@code AND clothing_id IN(SELECT b.id FROM dbo.u_indepotstyle a,dbo.b_clothing b WHERE a.style_id=b.style_id AND a.id=@id)", CloudHelper.BaseDB()+"_Label.dbo.tm_formlist");
            db.Execute(sql, new { id = style_code,code = code});
        }


        /// <summary>
        /// Adds one style row. The caller supplies the row, including its id and the code that
        /// links it to its header.
        /// </summary>
        public void insertstyle(DbBase db, object p)
        {
            db.Insert("u_indepotstyle", p);
        }
        /// <summary>
        /// Adds one barcode line. style_code must hold the id of an existing style row so that
        /// editsub, delsub and querysub can find it.
        /// </summary>
        public void insertsub(DbBase db, object p)
        {
            db.Insert("u_indepotsub", p);
        }

        /// <summary>
        /// Adds a bill header. Its totals stay as given until updatesummany runs.
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("u_indepot", data);
        }

        /// <summary>
        /// Updates the header whose id equals p with the columns in data.
        /// </summary>
        public void edit(DbBase db, object data, string p)
        {
            db.Update("u_indepot", data, new { id = p });
        }

        /// <summary>
        /// Removes a bill and releases its hold on the source document named by the header's cz_id.
        /// The refcount is lowered first, and then the u_form_ref row is deleted if the count has
        /// reached zero or below. For example, a count of 1 goes to 0 and the row is deleted, and a
        /// NULL count becomes -1 through ISNULL and is also deleted. These steps look up cz_id
        /// through u_indepot, so they must run before the header delete.
        /// </summary>
        public void del(DbBase db, string id, int reftype)
        {
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_indepot WHERE id=@id) and reftype=@reftype", new { id = id, reftype = reftype });
            // When no u_form_ref row matches, the IF compares NULL with 0, the test is not true,
            // and nothing is deleted.
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_indepot WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_indepot WHERE id=@id) and reftype=@reftype
END", new { id = id, reftype = reftype });
            // Children are deleted before the header, by the same code value. Every step runs as a
            // separate Execute call.
            db.Execute("delete from u_indepotstyle where code=@id", new { id = id});
            db.Execute("delete from u_indepotsub where code=@id", new { id = id});
            db.Execute("delete from u_indepot where id=@id", new { id = id});
        }

        public void batchdel(DbBase db, string id, int reftype)
        {
            if (id.Contains(","))
            {
                foreach (string one in id.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    batchdel(db, one.Trim(), reftype);
                }
                return;
            }
            // Uses the same order as del. The refcount steps read cz_id from the header, so they
            // have to come before the header delete.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_indepot WHERE id in (@id)) and reftype=@reftype", new { id = id, reftype = reftype });
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_indepot WHERE id in (@id)) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_indepot WHERE id in (@id)) and reftype=@reftype
END", new { id = id, reftype = reftype });
            db.Execute("delete from u_indepotstyle where code in (@id)", new { id = id });
            db.Execute("delete from u_indepotsub where code in (@id)", new { id = id });
            db.Execute("delete from u_indepot where id in (@id)", new { id = id });
        }

        /// <summary>
        /// Returns the totals of a bill's lines as one row: total count and count times each price.
        /// The aggregates have no GROUP BY, so there is always exactly one row. For a bill with no
        /// lines every column is NULL. For example, lines of 2 at s_price 50 and 1 at s_price 80
        /// give znums 3 and spsums 180.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,"
                    + "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indepotsub where code=@code", new { code = code });
        }

        /// <summary>
        /// Copies the five totals from GetSummany onto the header. Rows[0] always exists because
        /// the aggregate returns one row. For a bill with no lines the values read are
        /// DBNull.Value.
        /// </summary>
        public void updatesummany(DbBase db,string code)
        {
            DataTable dt = this.GetSummany(db,code);
            var o=new{znums=dt.Rows[0]["znums"],
                spsums=dt.Rows[0]["spsums"],
                jcsums=dt.Rows[0]["jcsums"],
                xpsums=dt.Rows[0]["xpsums"],
                jpsums=dt.Rows[0]["jpsums"]
            };

            db.Update("u_indepot", o, new { id = code });
        }

        /// <summary>
        /// Applies the same data object to a style row and to every barcode line under it. Every
        /// column in data must exist in both u_indepotstyle and u_indepotsub. A price change given
        /// here reaches all lines of that style, while header totals wait for updatesummany.
        /// </summary>
        public void editsub(DbBase db, object data, string p)
        {
            db.Update("u_indepotstyle", data, new { id = p });
            db.Update("u_indepotsub", data, new { style_code = p });
        }

        /// <summary>
        /// Returns a paged list of bills with sure greater than 0, together with supplier and depot
        /// codes and names, WMS state name and print info. Filter clauses are appended only for the
        /// parameters the caller supplied. The INNER JOINs leave out bills whose supplier or depot
        /// row is missing.
        /// </summary>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name,d.wms_name,e.prn_count,e.prn_name,e.prn_date
FROM dbo.u_indepot a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states d ON d.wms_states = a.wms_states
LEFT JOIN s_print_info e on e.code=a.id
WHERE a.sure > 0");

            //查询
            if (p.CheckParameter("filter_states"))
            {
                // A NULL fh_states counts as 0, so filter_states 0 also matches bills that never
                // had the column set.
                sbr.AppendLine("and isnull(a.fh_states,0)=@filter_states");
            }

            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the date column to test: 0 means crdate, 1 means chk_date and
                // 2 means sure_date. Any other value adds no date condition. Both filter_begdate
                // and filter_enddate are bound as the BETWEEN limits.
                if (p.Get("filter_date").Value == "0")
                {
                    sbr.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sbr.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sbr.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // Matches the text anywhere in nine supplier, depot and bill columns. This path
                // does not check for an empty text. An empty value turns each test into LIKE '%%',
                // which matches every non-null value.
                sbr.AppendLine(@" and (b.supplierid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
            }
            //供应商权限赋值
            if (p.CheckParameter("filter_supplier"))
            {
                // A supplier clause is always appended. Only the first argument of GetSupplier
                // changes, to 1 when filter_supplier was supplied and 0 otherwise. The same
                // pattern is used for the depot clause below.
                sbr.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            else
            {
                sbr.AppendFormat(" and exists({0})", p.GetSupplier(0, "a.supplier_id"));
            }

            //分店权限赋值
            if (p.CheckParameter("filter_getdpt"))
            {
                sbr.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                sbr.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }

            if (p.CheckParameter("filter_style"))
            {
                // Keeps bills that have at least one style row passing the GetStyle test. Inside
                // the derived table, alias a is u_indepotstyle, so GetStyle sees its style_id.
                // Outside it, code=a.id refers to the outer u_indepot.
                sbr.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_indepotstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }


            pt.Sql = sbr.ToString();
            // PrimaryKey is given a sort expression, newest cr_date first and then code, rather
            // than a single key column.
            pt.PrimaryKey = "cr_date desc,code";

            
            // The parameter object carries every filter value whether or not its clause was
            // appended. filter_states goes through ToInt32 before binding.
            return db.PageQuery(pt, new { filter_d_type = p.Get("filter_d_type").ToInt32(), filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value,filter_search_text = p.Get("filter_search_text").Value });

        }
        
        /// <summary>
        /// Pages in two steps. The first query selects only id, code and crdate under all filters,
        /// and PageExecTempTable stores the current page in pt.MainTempTable. The second query
        /// joins the full header details for those ids in stored order. Unlike query2, this list
        /// does not require sure greater than 0.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sbr = new StringBuilder();
            sbr.AppendLine(@"SELECT a.id,a.code,a.crdate FROM dbo.u_indepot a WHERE 1=1");

            //查询
            if (p.CheckParameter("filter_states"))
            {
                // filter_states is tested against a.states here, not against fh_states as in
                // query2.
                sbr.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_cr_user"))
            {
                // Compares with the caller's p.UserId, so the value of filter_cr_user only
                // switches the clause on.
                sbr.AppendLine(" and a.cr_user = @userid");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sbr.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sbr.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sbr.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search text adds no clause here, so a blank box does not narrow the
                // list.
                if (p.Get("filter_search_text").Value != "")
                {
                    sbr.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%')");
                }
            }
            //供应商权限赋值
            if (p.CheckParameter("filter_supplier"))
            {
                sbr.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            else
            {
                sbr.AppendFormat(" and exists({0})", p.GetSupplier(0, "a.supplier_id"));
            }

            //分店权限赋值
            if (p.CheckParameter("filter_getdpt"))
            {
                sbr.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                sbr.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }

            if (p.CheckParameter("filter_style"))
            {
                // Uses the same style test as query2, with TOP 1 1 instead of *. EXISTS only needs
                // one row.
                sbr.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_indepotstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            //------端口权限----------
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sbr.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indepotstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @brand_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_indepot AS s1 (NOLOCK)
	    LEFT JOIN u_indepotstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");

            }
            pt.Sql = sbr.ToString();
            // The first-stage sort is crdate descending and then code. The order is kept in
            // sys_row_number and reused below.
            pt.PrimaryKey = "crdate desc,code";

            // userid and brand_user_id come from two separate properties, p.UserId and p.User_Id.
            // The first feeds the cr_user clause, and the second feeds the brand check.
            db.PageExecTempTable(pt,
                new
                {
                    filter_d_type = p.Get("filter_d_type").ToInt32(),
                    filter_states = p.Get("filter_states").ToInt32(),
                    filter_begdate = p.Get("filter_begdate").Value,
                    filter_enddate = p.Get("filter_enddate").Value,
                    filter_search_text = p.Get("filter_search_text").Value,
                    userid = p.UserId,
                    brand_user_id = p.User_Id
                }
                );

            //查id跟条数，用分页跟条数一样的SQL，直接按不同的字段输出
            StringBuilder sbr2 = new StringBuilder();
            // Rebuilds full rows only for the ids in the page's temporary table, sorted by
            // sys_row_number so the first-stage order holds. Because supplier and depot are INNER
            // JOINs, a paged id with a missing supplier or depot does not appear in pt.Data.
            sbr2.AppendLine(string.Format(@"
SELECT a.*,b.supplierid,b.s_name AS supplier_name,c.depotid,c.s_name AS depot_name,d.wms_name,e.prn_count,e.prn_name,e.prn_date
FROM {0} AS tb2
LEFT JOIN dbo.u_indepot AS a on tb2.id = a.id
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states d ON d.wms_states = a.wms_states
LEFT JOIN s_print_info e on e.code=a.id
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            // pt.Data is replaced with the detail rows, and the same pt, with the paging values
            // set by PageExecTempTable, is returned.
            pt.Data = db.Query(sbr2.ToString());
            return pt;
        }

        /// <summary>
        /// Lists a bill's style rows with style code and name, sorted by box and then style code.
        /// The INNER JOIN leaves out rows whose style no longer exists.
        /// </summary>
        public DataTable querystyle(DbBase db, string id)
        {
            string sql = @"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_indepotstyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id
ORDER BY a.boxid,b.styleid";
            return db.QueryTable(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// Lists the barcode lines under one style row with the barcode text and count. Lines whose
        /// barcode row is missing are left out by the join.
        /// </summary>
        public DataTable querysub(DbBase db, string style_code)
        {
            string sql = @"SELECT a.style_code,b.clothingid,
    --b.color_id,b.size_id,
    a.nums
FROM dbo.u_indepotsub  a,b_clothing b
WHERE style_code=@style_code and a.clothing_id=b.id;";
            return db.QueryTable(sql, new
            {
                style_code = style_code
            });
        }

        /// <summary>
        /// Blocks approval of a bill with no usable lines. It throws ResultException unless at
        /// least one line has nums other than 0, so a bill whose lines are all 0 is rejected, while
        /// a single line of -1 passes.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!db.ExistsSql("select top 1 1 from u_indepotsub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// Reads the id and the two confirmation flags of one header for status checks before
        /// changes.
        /// </summary>
        public DbObject check_status(DbBase db, string id)
        {
            return db.Single("select id,chk_sure,sure from u_indepot where id=@id", new { id = id });
        }

        /// <summary>
        /// Updates headers matching the where object. The caller chooses both the columns and the
        /// rows.
        /// </summary>
        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("u_indepot", data, where);
        }

        #region quick entry

        /// <summary>
        /// Builds in one batch a new style, its single color and size, one barcode and its barcode
        /// mapping row. It then builds a header with states 2 and chk_sure and sure set to 1, plus
        /// one style row and one barcode line, with every price equal to price. Placeholders: {0}
        /// user, {1} style name, {2}-{4} lookup ids, {5} color, {6} size, {7} price, {8} bill id,
        /// {9} bill code, {10} depot, {11} supplier, {12} count.
        /// </summary>
        public void CreateStyle(DbBase db, string id, string code, string depot_id, string supplier_id, string username, string stylename, string year_id, string season_id, string xl_id, string color_id, string size_id, int nums, decimal price)
        {
            // The style code is the year, season and subclass value_str joined together, plus a
            // 4-character serial. @len points just past that prefix. For example, with a
            // 4-character prefix and a current highest code ending "0012", the serial read is
            // 0012, and 13 goes to func_padleft with width 4 and '0'. Header totals are count
            // times price, so 10 at 25.5 gives 255.
            string sql = string.Format(@"
declare @id varchar(50);
declare @styleid varchar(50);
declare @st_year varchar(50);
declare @st_month varchar(50);
declare @st_xl varchar(50);
declare @len INT;--年份季节小类 字符长度

select @id=dbo.func_newid();
select @st_year=value_str from b_looksub where id='{2}';
select @st_month=value_str from b_looksub where id='{3}';
select @st_xl=value_str from b_looksub where id='{4}'; 
select @len=len(@st_year+@st_month+@st_xl)+1;

select @styleid=@st_year+@st_month+@st_xl+
        (SELECT 
        CASE WHEN MAX(styleid) IS NULL THEN '0001'
        WHEN SUBSTRING(MAX(styleid),@len,4)='' THEN '0001'
        WHEN ISNUMERIC(SUBSTRING(MAX(styleid),@len,4))='1' THEN dbo.func_padleft(4, CAST(SUBSTRING(MAX(styleid),@len,4) AS INT)+1,'0')
        ELSE '0001' END AS aftfix
        FROM b_style
        where st_year=@st_year and st_month=@st_month and st_xl=@st_xl);

--插入款式档案
insert into b_style(id,states,styleid,s_name,st_year,st_month,st_xl,j_price,x_price,pj_price,px_price,j_cost,h_cost,cr_name,cr_date,update_name,update_date,comment)
select @id,1,@styleid,'{1}',@st_year,@st_month,@st_xl,{7},{7},{7},{7},{7},{7},'{0}',getdate(),'{0}',getdate(),'总公司尾货入库自动建档'

--插入款式颜色
insert into b_stylesubc(id,states,style_id,color_id,cr_name,cr_date,update_name,update_date,comment)
select dbo.func_newid(),1,@id,'{5}','{0}',getdate(),'{0}',getdate(),'尾货入库自动建档'

--插入款式尺码
insert into b_stylesubs(id,states,style_id,size_id,cr_name,cr_date,update_name,update_date,comment)
select dbo.func_newid(),1,@id,'{6}','{0}',getdate(),'{0}',getdate(),'尾货入库自动建档'


declare @id1 varchar(50);
declare @colorid varchar(50);
declare @sizeid varchar(50);
declare @clothingid varchar(50);
select @id1=dbo.func_newid();
select @colorid=colorid from b_color where id='{5}';
select @sizeid=sizeid from b_size where id='{6}';
select @clothingid=@styleid+@colorid+@sizeid;

--插入条码表
insert into b_clothing(id,style_id,color_id,size_id,j_cost,j_price,x_price,pj_price,px_price,cr_name,cr_date,update_name,update_date,clothingid,styleid,colorid,sizeid)
select @id1,@id,'{5}','{6}',{7},{7},{7},{7},{7},'{0}',getdate(),'{0}',getdate(),@clothingid,@styleid,@colorid,@sizeid

--插入条码对照表
insert into b_clothingsub(tmid,states,code,clothingid,styleid,colorid,sizeid,update_date)
select @clothingid,1,@id1,@clothingid,@styleid,@colorid,@sizeid,getdate()


--生成入库单主表
insert into u_indepot(id,states,code,d_type,merchant_id,depot_id,supplier_id,set_date,get_date,znums,spsums,xpsums,jcsums,jpsums,chk_sure,sure,cr_name,cr_date,crdate,comment,chk_date,chk_name,sure_date,sure_name)
select '{8}',2,'{9}',0,a.merchant_id,'{10}','{11}',getdate(),getdate(),{12},{12}*{7},{12}*{7},{12}*{7},{12}*{7},1,1,'{0}',getdate(),getdate(),'总部尾货自动入库',getdate(),'{0}',getdate(),'{0}' from b_depot a where a.id='{10}'

--生成总公司入库单明细style表
declare @id2 varchar(50);
select @id2=dbo.func_newid();
insert into u_indepotstyle(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price,nums)
select @id2,'{8}','L00001',@id,{7},{7},{7},1,{7},{12}

--生成总公司入库单明细sub表
insert into u_indepotsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
select dbo.func_newid(),'{8}',@id2,@id1,{12},{7},{7},{7},1,{7}

", EscapeSql(username), EscapeSql(stylename), EscapeSql(year_id), EscapeSql(season_id), EscapeSql(xl_id), EscapeSql(color_id), EscapeSql(size_id), price, EscapeSql(id), EscapeSql(code), EscapeSql(depot_id), EscapeSql(supplier_id), nums);

            // The whole batch is sent as one command, and every argument is already formatted into
            // the text.
            db.Execute(sql);
        }
        /// <summary>
        /// Adds one u_finan_price row. update_u_finan_price later copies prices from these rows by
        /// code, style_id and cz_id.
        /// </summary>
        public void insertEdit(DbBase db, object data)
        {
            db.Insert("u_finan_price", data);
        }

        /// <summary>
        /// Copies x_price, s_price and discount from the u_finan_price rows for cz_id onto bill id.
        /// Barcode lines are matched through their barcode's style, and style rows directly by
        /// style_id. Header totals are not refreshed here.
        /// </summary>
        public void update_u_finan_price(DbBase db, string cz_id, string id)
        {
            string sql = @"UPDATE a
SET a.x_price = c.x_price,
	a.s_price = c.s_price,
	a.discount = c.discount
FROM u_indepotsub a,dbo.b_clothing b,u_finan_price c
WHERE a.clothing_id = b.id AND b.style_id = c.style_id
	AND a.code = @code AND a.code = c.code AND c.cz_id = @cz_id;

update a
SET a.x_price = b.x_price,
	a.s_price = b.s_price,
	a.discount = b.discount
from u_indepotstyle a,u_finan_price b
where a.code = b.code and a.style_id = b.style_id
    and a.code = @code and b.cz_id = @cz_id;
";
            db.Execute(sql, new { cz_id = cz_id, code = id });
        }

        /// <summary>
        /// The where object must supply id, discount and s_price. One barcode line gets the new
        /// values, and then its parent style row, found through style_code, gets the same values.
        /// </summary>
        public void editfhIndepotsubPrice(DbBase db, object where)
        {
            string sql = @"update u_indepotsub set discount=@discount,s_price = @s_price where id = @id;
update a set a.discount=@discount,a.s_price = @s_price 
from u_indepotstyle a,u_indepotsub b
where a.id = b.style_code and b.id = @id;";
            db.Execute(sql, where);
        }

        /// <summary>
        /// Groups a bill's lines by style with summed counts. The log_ columns and the editable
        /// price columns come from the same MAX values, so they start out equal. If lines of one
        /// style have different prices, the highest is shown. The LEFT JOINs put lines with a
        /// missing barcode under a NULL style.
        /// </summary>
        public DbArray getIndepotSub(DbBase db, string id)
        {
            string sql = @"select b.style_id AS id,a.code,c.styleid,
	c.s_name AS style_name,c.helpid AS helpid,max(c.st_sup_stycode) as st_sup_stycode,
	SUM(a.nums) AS nums,
	MAX(a.x_price) AS log_x_price,MAX(a.discount) AS log_discount,MAX(a.s_price) AS log_s_price,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price
    
from u_indepotsub a
left join b_clothing b on a.clothing_id = b.id
left join b_style c on b.style_id = c.id
WHERE a.code = @id
GROUP BY b.style_id,a.code,c.styleid,c.s_name,c.helpid
ORDER BY c.styleid";
            return db.Query(sql,new 
            {
                id = id
            });
        }
        public void updateItem(DbBase db, object data, object where)
        {
            db.Update("u_indepot",data,where);
        }

        /// <summary>
        /// Returns all header columns of one bill through QueryItem.
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_indepot where id = @id",new
            {
                id = id
            });
        }

        /// <summary>
        /// Writes a planned-arrival bill in the u_indepotplan tables. When merge is true, the
        /// header must already exist, and the count is added to an existing style row and barcode
        /// line for the same code, style and barcode, or new ones are inserted. When it is false, a
        /// header with d_type 10, states 2 and both flags set is inserted with one style row and
        /// one line. Both paths finish by recomputing header totals from u_indepotplansub.
        /// </summary>
        public void CompanyIndepot(bool merge,DbBase db, string id, string code, string depot_id, string supplier_id,string username,int nums,decimal price,string comment,string style_id,string clothing_id,decimal x_price)
        {
            string sql = string.Empty;
            // Discount is price divided by x_price, and 0 when x_price is 0 so there is no
            // division by zero. For example, 60 / 100 gives 0.6.
            decimal discount = x_price != 0 ? price / x_price : 0;

            if (merge)
            {
                // Matched rows get the count added, and their prices are overwritten with this
                // call's values. After the style MERGE, @id2 is read back from the table, because
                // a matched row keeps its own id and the fresh func_newid value then goes unused.
                sql = string.Format(@"
--合并明细style表
declare @id2 varchar(50);
select @id2=dbo.func_newid();
merge into u_indepotplanstyle as t
using (select '{0}' as code,'{8}' as style_id,{6} as s_price,{5} as nums) as s
on(t.code=s.code and t.style_id=s.style_id)
when matched then update set t.nums=t.nums+s.nums,t.j_cost={6},t.j_price={10},t.x_price={10},t.discount={11},t.s_price={6}
when not matched then insert(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price,nums) 
values(@id2,'{0}','L00001','{8}',{6},{10},{10},{11},{6},{5});

--生成总公司到货通知单明细sub表
select @id2=(select id from u_indepotplanstyle where code='{0}' and style_id='{8}');
merge into u_indepotplansub as t
using (select '{0}'as code,@id2 as style_code,'{9}' as clothing_id,{5} as nums) as s
on(t.code=s.code and t.style_code=s.style_code and t.clothing_id=s.clothing_id)
when matched then update set t.nums=t.nums+s.nums,t.j_cost={6},t.j_price={10},t.x_price={10},t.discount={11},t.s_price={6}
when not matched then insert(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
values(dbo.func_newid(),'{0}',@id2,'{9}',{5},{6},{10},{10},{11},{6});

--刷新主表合计
merge into u_indepotplan as t
using (select 
max(aa.code) as code,
sum(aa.nums) as znums,
sum(aa.nums*aa.s_price) as spsums,
sum(aa.nums*aa.x_price) as xpsums,
sum(aa.nums*aa.j_cost) as jcsums,
sum(aa.nums*aa.j_price) as jpsums
from u_indepotplansub aa where aa.code='{0}') as s
on(t.id=s.code)
when matched then update set t.znums=s.znums,t.spsums=s.spsums,t.xpsums=s.xpsums,t.jcsums=s.jcsums,t.jpsums=s.jpsums;

", EscapeSql(id), EscapeSql(code), EscapeSql(depot_id), EscapeSql(supplier_id), EscapeSql(username), nums, price, EscapeSql(comment), EscapeSql(style_id), EscapeSql(clothing_id), x_price, discount);
            }
            else 
            {
                // The header is inserted with every total at count times price, and the closing
                // MERGE then recomputes them from the line. For 4 at price 60 with x_price 100,
                // xpsums and jpsums go from 240 to 400, while spsums and jcsums stay 240.
                sql = string.Format(@"

--生成总公司入库单主表
insert into u_indepotplan(id,states,code,d_type,merchant_id,depot_id,supplier_id,set_date,get_date,znums,spsums,xpsums,jcsums,jpsums,chk_sure,sure,cr_name,cr_date,crdate,comment,chk_date,chk_name,sure_date,sure_name)
select '{0}',2,'{1}',10,a.merchant_id,'{2}','{3}',getdate(),getdate(),{5},{5}*{6},{5}*{6},{5}*{6},{5}*{6},1,1,'{4}',getdate(),getdate(),'{7}',getdate(),'{4}',getdate(),'{4}' from b_depot a where a.id='{2}'

--生成总公司入库单明细style表
declare @id2 varchar(50);
select @id2=dbo.func_newid();
insert into u_indepotplanstyle(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price,nums)
select @id2,'{0}','L00001','{8}',{6},{10},{10},{11},{6},{5}

--生成总公司入库单明细sub表
insert into u_indepotplansub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
select dbo.func_newid(),'{0}',@id2,'{9}',{5},{6},{10},{10},{11},{6}

--刷新主表合计
merge into u_indepotplan as t
using (select 
max(aa.code) as code,
sum(aa.nums) as znums,
sum(aa.nums*aa.s_price) as spsums,
sum(aa.nums*aa.x_price) as xpsums,
sum(aa.nums*aa.j_cost) as jcsums,
sum(aa.nums*aa.j_price) as jpsums
from u_indepotplansub aa where aa.code='{0}') as s
on(t.id=s.code)
when matched then update set t.znums=s.znums,t.spsums=s.spsums,t.xpsums=s.xpsums,t.jcsums=s.jcsums,t.jpsums=s.jpsums;

", EscapeSql(id), EscapeSql(code), EscapeSql(depot_id), EscapeSql(supplier_id), EscapeSql(username), nums, price, EscapeSql(comment), EscapeSql(style_id), EscapeSql(clothing_id), x_price, discount);
            }
            db.Execute(sql);
        }

        /// <summary>
        /// Starts from depot id, finds its merchant, and returns that merchant's setdepot_id with
        /// the merchant of that depot. Because of the LEFT JOIN, setmerchant_id is NULL when the
        /// set depot row is missing.
        /// </summary>
        public DbObject GetBranchDefaultSetDepotId(DbBase db,string id)
        {
            string sql = @"
select 
a.setdepot_id,
b.merchant_id as setmerchant_id 
from b_merchant a left join b_depot b on a.setdepot_id=b.id 
where a.id=(select c.merchant_id from b_depot c where c.id=@id)";
            return db.Single(sql,new
            {
                id = id
            });
        }

        /// <summary>
        /// Builds two bills in one batch. The first is an inbound bill into setdepot_id under
        /// setmerchant_id. The second is a u_sell bill from that depot to depot_id, with its
        /// receive flags already set. Headers are inserted only when their id is new, and lines for
        /// the same style and barcode add up their counts, so repeated calls with the same id and
        /// usell_id build up one pair of bills. Placeholders: {9} count, {10} price, {14}
        /// sell_price, {15} discount.
        /// </summary>
        public void BranchIndepot(DbBase db, string id, string code,
            string setdepot_id, string setmerchant_id, string usell_id, string usell_code, string depot_id, string supplier_id,
            string username, int nums, decimal price, string comment, string style_id, string clothing_id, decimal sell_price)
        {
            // For example, price 30 with sell_price 120 gives a discount of 0.25, and a sell_price
            // of 0 gives 0.
            decimal discount = sell_price != 0 ? price / sell_price : 0;

            // Inbound lines use price for j_cost and s_price, and sell_price for j_price and
            // x_price. Sell lines use sell_price for every price except j_cost, with discount 1.
            // For 2 at price 30 and sell 120, the sell bill gets spsums 240 and jcsums 60.
            string sql = string.Format(@"
--生成总公司入库单主表
merge into u_indepot as t
using (select '{0}' as id) as s
on (t.id=s.id)
when not matched then
insert(id,states,code,d_type,merchant_id,depot_id,supplier_id,set_date,get_date,znums,spsums,xpsums,jcsums,jpsums,chk_sure,sure,cr_name,cr_date,crdate,comment,chk_date,chk_name,sure_date,sure_name)
values('{0}',2,'{1}',0,'{3}','{2}','{7}',getdate(),getdate(),{9},{9}*{10},{9}*{10},{9}*{10},{9}*{10},1,1,'{8}',getdate(),getdate(),'{11}',getdate(),'{8}',getdate(),'{8}');

--生成总公司入库单明细style表
declare @id2 varchar(50);
select @id2=dbo.func_newid();
merge into u_indepotstyle as t
using (select '{0}' as code,'{12}' as style_id,{9} as nums) as s
on(t.code=s.code and t.style_id=s.style_id)
when matched then update set t.nums=t.nums+s.nums,t.j_cost={10},t.j_price={14},t.x_price={14},t.discount={15},t.s_price={10}
when not matched then insert(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price,nums)
values(@id2,'{0}','L00001','{12}',{10},{14},{14},{15},{10},{9});

--生成总公司入库单明细sub表
select @id2=(select id from u_indepotstyle where code='{0}' and style_id='{12}');
merge into u_indepotsub as t
using (select '{0}' as code,@id2 as style_code, '{13}' as clothing_id,{9} as nums) as s
on(t.code=s.code and t.style_code=s.style_code and t.clothing_id=s.clothing_id)
when matched then update set t.nums=t.nums+s.nums,t.j_cost={10},t.j_price={14},t.x_price={14},t.discount={15},t.s_price={10}
when not matched then insert(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
values(dbo.func_newid(),'{0}',@id2,'{13}',{9},{10},{14},{14},{15},{10});

--刷新主表合计
merge into u_indepot as t
using (select 
max(aa.code) as code,
sum(aa.nums) as znums,
sum(aa.nums*aa.s_price) as spsums,
sum(aa.nums*aa.x_price) as xpsums,
sum(aa.nums*aa.j_cost) as jcsums,
sum(aa.nums*aa.j_price) as jpsums
from u_indepotsub aa where aa.code='{0}') as s
on(t.id=s.code)
when matched then update set t.znums=s.znums,t.spsums=s.spsums,t.xpsums=s.xpsums,t.jcsums=s.jcsums,t.jpsums=s.jpsums;

--生成总公司发分公司仓的发货单主表
declare @merchant_id varchar(50);
select @merchant_id=a.merchant_id from b_depot a where a.id='{6}';
merge into u_sell as t
using(select '{4}' as id) as s
on(t.id=s.id)
when not matched then insert(id,states,code,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,set_date,get_date,znums,spsums,xpsums,jcsums,jpsums,chk_sure,sure,cr_name,cr_date,crdate,comment,chk_date,chk_name,sure_date,sure_name,getcr_date,getcr_name,getchk_sure,getchk_date,getchk_name,get_sure,getsure_date,getsure_name)
values('{4}',2,'{5}',0,'{3}','{2}','{6}',@merchant_id, getdate(),getdate(),{9},{9}*{10},{9}*{10},{9}*{10},{9}*{10},1,1,'{8}',getdate(),getdate(),'{11}',getdate(),'{8}',getdate(),'{8}',getdate(),'{8}',1,getdate(),'{8}',1,getdate(),'{8}');

--生成总公司发分公司仓的发货单style明细表
declare @id3 varchar(50);
select @id3=dbo.func_newid();
merge into u_sellstyle as t
using (select '{4}' as code,'{12}' as style_id,{9} as nums) as s
on(t.code=s.code and t.style_id=s.style_id)
when matched then update set t.nums=t.nums+s.nums,t.j_cost={10},t.j_price={14},t.x_price={14},t.discount=1,t.s_price={14}
when not matched then insert(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price,nums)
values(@id3,'{4}','L00001','{12}',{10},{14},{14},1,{14},{9});

--生成总公司发分公司仓的发货单sub明细表
select @id3=(select id from u_sellstyle where code='{4}' and style_id='{12}');
merge into u_sellsub as t
using (select '{4}' as code,@id3 as style_code, '{13}' as clothing_id,{9} as nums) as s
on(t.code=s.code and t.style_code=s.style_code and t.clothing_id=s.clothing_id)
when matched then update set t.nums=t.nums+s.nums,t.j_cost={10},t.j_price={14},t.x_price={14},t.discount=1,t.s_price={14}
when not matched then insert(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
values(dbo.func_newid(),'{4}',@id3,'{13}',{9},{10},{14},{14},1,{14});

--刷新主表合计
merge into u_sell as t
using (select 
max(aa.code) as code,
sum(aa.nums) as znums,
sum(aa.nums*aa.s_price) as spsums,
sum(aa.nums*aa.x_price) as xpsums,
sum(aa.nums*aa.j_cost) as jcsums,
sum(aa.nums*aa.j_price) as jpsums
from u_sellsub aa where aa.code='{4}') as s
on(t.id=s.code)
when matched then update set t.znums=s.znums,t.spsums=s.spsums,t.xpsums=s.xpsums,t.jcsums=s.jcsums,t.jpsums=s.jpsums;

", EscapeSql(id), EscapeSql(code), EscapeSql(setdepot_id), EscapeSql(setmerchant_id), EscapeSql(usell_id), EscapeSql(usell_code), EscapeSql(depot_id), EscapeSql(supplier_id), EscapeSql(username), nums, price, EscapeSql(comment), EscapeSql(style_id), EscapeSql(clothing_id), sell_price, discount);
            db.Execute(sql);

        }

        /// <summary>
        /// Adds a count to an inventory adjustment bill with d_type 3, states 1, chk_sure 1 and
        /// sure 0. The merchant is looked up from the depot. The header is inserted only when id is
        /// new, and style and barcode rows add up their counts on repeat calls. Header totals are
        /// then recomputed from u_inventorysub, as in BranchIndepot.
        /// </summary>
        public void GenerateInventoryChange(DbBase db, string id, string code, string merchant_id, string depot_id, string style_id, string clothing_id, int nums, decimal price, string username, string comment, decimal sell_price)
        {
            decimal discount = sell_price != 0 ? price / sell_price : 0;

            string sql = string.Format(@"
--生成库存调整单主表
declare @merchant_id varchar(50);
select @merchant_id=a.merchant_id from b_depot a where a.id='{3}';
merge into u_inventory as t
using (select '{0}' as id) as s
on (t.id=s.id)
when not matched then
insert(id,states,code,d_type,cyref,merchant_id,depot_id,set_date,znums,spsums,xpsums,jcsums,jpsums,chk_sure,sure,cr_name,cr_date,crdate,comment,chk_date,chk_name,sure_date,sure_name)
values('{0}',1,'{1}',3,0,@merchant_id,'{3}',getdate(),{6},{6}*{7},{6}*{7},{6}*{7},{6}*{7},1,0,'{8}',getdate(),getdate(),'{9}',getdate(),'{8}',getdate(),'{8}');

--生成库存调整单style表
declare @id2 varchar(50);
select @id2=dbo.func_newid();
merge into u_inventorystyle as t
using (select '{0}' as code,'{4}' as style_id,{6} as nums) as s
on(t.code=s.code and t.style_id=s.style_id)
when matched then update set t.nums=t.nums+s.nums,t.j_cost={7},t.j_price={10},t.x_price={10},t.discount={11},t.s_price={7}
when not matched then insert(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price,nums)
values(@id2,'{0}','L00001','{4}',{7},{10},{10},{11},{7},{6});


--生成库存调整单明细sub表
select @id2=(select id from u_inventorystyle where code='{0}' and style_id='{4}');
merge into u_inventorysub as t
using (select '{0}' as code,@id2 as style_code, '{5}' as clothing_id,{6} as nums) as s
on(t.code=s.code and t.style_code=s.style_code and t.clothing_id=s.clothing_id)
when matched then update set t.nums=t.nums+s.nums,t.j_cost={7},t.j_price={10},t.x_price={10},t.discount={11},t.s_price={7}
when not matched then insert(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
values(dbo.func_newid(),'{0}',@id2,'{5}',{6},{7},{10},{10},{11},{7});

--刷新主表合计
merge into u_inventory as t
using (select 
max(aa.code) as code,
sum(aa.nums) as znums,
sum(aa.nums*aa.s_price) as spsums,
sum(aa.nums*aa.x_price) as xpsums,
sum(aa.nums*aa.j_cost) as jcsums,
sum(aa.nums*aa.j_price) as jpsums
from u_inventorysub aa where aa.code='{0}') as s
on(t.id=s.code)
when matched then update set t.znums=s.znums,t.spsums=s.spsums,t.xpsums=s.xpsums,t.jcsums=s.jcsums,t.jpsums=s.jpsums;

", EscapeSql(id), EscapeSql(code), EscapeSql(merchant_id), EscapeSql(depot_id), EscapeSql(style_id), EscapeSql(clothing_id), nums, price, EscapeSql(username), EscapeSql(comment), sell_price, discount);

            db.Execute(sql);
        }

        /// <summary>
        /// Finds or creates a style and makes sure the given color and size barcode exists, then
        /// returns style_id and clothing_id as one row. A style counts as existing when supplier,
        /// brand, year, season and subclass names, j_cost equal to price, s_name and st_buyer all
        /// match. Prices derive from sell_price as sell_price*9+5, so 20 gives 185, and st_weight
        /// keeps sell_price itself.
        /// </summary>
        public DbObject GenerateStyle(DbBase db, string supplier_id, string brand_id, string stylename, string year_id, string season_id, string xl_id
            , string color_id, string size_id, decimal price, string username, string comment, decimal sell_price,string st_buyer,string st_dl, int flag=0)
        {
            // When flag is 0, b_style_sellprice is upserted with discount sell/(sell*9+5). For 20
            // that is 20/185, about 0.108, and for 0 it is 0/5. New codes take the next 4-digit
            // serial among styles whose code starts with the value_str prefix. A matched barcode
            // MERGE assigns t.id to @clothing_id, so the existing id is returned. Afterwards every
            // active color and size pair gets a barcode, and oldclothing uses the size group
            // alias.
            string sql = string.Format(@"
declare @flag INT;
declare @style_id varchar(50);
declare @styleid varchar(50);
declare @st_year varchar(50);
declare @st_month varchar(50);
declare @st_xl varchar(50);
declare @st_year_value varchar(50);
declare @st_month_value varchar(50);
declare @st_xl_value varchar(50);
declare @len INT;--年份季节小类 字符长度

select @flag={12};
select @style_id=dbo.func_newid();
select @st_year=name,@st_year_value=value_str from b_looksub where id='{3}';
select @st_month=name,@st_month_value=value_str from b_looksub where id='{4}';
select @st_xl=name,@st_xl_value=value_str from b_looksub where id='{5}'; 
select @len=len(@st_year_value+@st_month_value+@st_xl_value)+1;

--判断是否存在此款式（根据 供应商id,品牌id,买手,年份名称,季节名称,小类名称,进货价(j_cost),款式名称 是否存在b_style表中）
declare @exists_nums int;
select @exists_nums=count(1),@style_id=max(id),@styleid=MAX(styleid) from b_style where supplier_id='{0}' and brand_id='{1}' and st_year=@st_year and st_month=@st_month and st_xl=@st_xl and j_cost={8} and s_name='{2}' AND st_buyer='{13}';
--set @exists_nums=0;

--如果不存在此款式
if @exists_nums=0
begin
    
    select @style_id=dbo.func_newid();

    --生成款式编号
    select @styleid=@st_year_value+@st_month_value+@st_xl_value+
            (SELECT 
            CASE WHEN MAX(styleid) IS NULL THEN '0001'
            WHEN SUBSTRING(MAX(styleid),@len,4)='' THEN '0001'
            WHEN ISNUMERIC(SUBSTRING(MAX(styleid),@len,4))=1 THEN dbo.func_padleft(4, CAST(SUBSTRING(MAX(styleid),@len,4) AS INT)+1,'0')
            ELSE '0001' END AS aftfix
            FROM b_style
            where styleid LIKE ''+@st_year_value+@st_month_value+@st_xl_value+'%');

    --插入款式档案
    insert into b_style(id,states,styleid,s_name,helpid,st_weight,st_buyer,st_dl,st_year,st_month,st_xl,j_price,x_price,pj_price,px_price,j_cost,h_cost,cr_name,cr_date,update_name,update_date,comment,brand_id,supplier_id)
    select @style_id,1,@styleid,'{2}',@styleid,'{11}','{13}','{14}',@st_year,@st_month,@st_xl,{11}*9+5,{11}*9+5,{11}*9+5,{11}*9+5,{8},{8},'{9}',getdate(),'{9}',getdate(),'{10}','{1}','{0}'
end
else
begin
    update a
    set a.j_price={11}*9+5,a.x_price={11}*9+5,a.pj_price={11}*9+5,a.px_price={11}*9+5,a.st_weight={11}
    from b_style a
    where a.id=@style_id
end

if @flag=0
begin

    --更新或插入b_style_sellprice款式发货定价表
    merge into b_style_sellprice as t
    using (select @style_id as style_id,{11} as sell_price,'{9}' as username) as s
    on (t.style_id=s.style_id)
    when not matched then insert([style_id],[j_price],[x_price],[discount],[s_price],[cr_date],[cr_name],[update_date],[update_name])
    --values(s.style_id,{11},{11},1,{11},getdate(),s.username,getdate(),s.username)
    --when matched then update set t.j_price={11},t.x_price={11},t.discount=1,t.s_price={11},t.update_date=getdate(),t.update_name=s.username;
    values(s.style_id,{11},{11}*9+5,({11}*1.00)/({11}*9+5),{11},getdate(),s.username,getdate(),s.username)
    when matched then update set t.j_price={11},t.x_price={11}*9+5,t.discount=({11}*1.00)/({11}*9+5),t.s_price={11},t.update_date=getdate(),t.update_name=s.username;
end
else
begin
    SELECT @flag=1    
end

--插入款式颜色
merge into b_stylesubc as t
using (select @style_id as style_id,'{6}' as color_id,'{9}' as username,'{10}' as comment) as s
on (t.style_id=s.style_id and t.color_id=s.color_id)
when not matched then insert(id,states,style_id,color_id,cr_name,cr_date,update_name,update_date,comment)
values(dbo.func_newid(),1,s.style_id,s.color_id,s.username,getdate(),s.username,getdate(),s.comment);

--插入款式尺码
merge into b_stylesubs as t
using (select @style_id as style_id,'{7}' as size_id,'{9}' as username,'{10}' as comment) as s
on (t.style_id=s.style_id and t.size_id=s.size_id)
when not matched then insert(id,states,style_id,size_id,cr_name,cr_date,update_name,update_date,comment)
values(dbo.func_newid(),1,s.style_id,s.size_id,s.username,getdate(),s.username,getdate(),s.comment);

declare @clothing_id varchar(50);
declare @colorid varchar(50);
declare @sizeid varchar(50);
declare @clothingid varchar(50);
select @clothing_id=dbo.func_newid();
select @colorid=colorid from b_color where id='{6}';
select @sizeid=sizeid from b_size where id='{7}';
select @clothingid=@styleid+@colorid+@sizeid;

--插入条码表
merge into b_clothing as t
using (select @style_id as style_id,'{6}' as color_id,'{7}' as size_id,'{9}' as username,'{10}' as comment) as s
on (t.style_id=s.style_id and t.color_id=s.color_id and t.size_id=s.size_id)
when not matched then insert(id,style_id,color_id,size_id,j_cost,j_price,x_price,pj_price,px_price,cr_name,cr_date,update_name,update_date,clothingid,styleid,colorid,sizeid)
values(@clothing_id,@style_id,s.color_id,s.size_id,{8},{11},{11},{11},{11},'{0}',getdate(),'{0}',getdate(),@clothingid,@styleid,@colorid,@sizeid)
when matched then update set @clothing_id=t.id;

--插入条码对照表
merge into b_clothingsub as t
using (select @clothingid as clothingid) as s
on (t.clothingid=s.clothingid)
when not matched then insert(tmid,states,code,clothingid,styleid,colorid,sizeid,update_date)
values(@clothingid,1,@clothing_id,@clothingid,@styleid,@colorid,@sizeid,getdate());


UPDATE A SET A.rptsizegrp_id=4871269704954418026 FROM B_STYLE A WHERE A.ID=@style_id and A.rptsizegrp_id IS NULL;
MERGE dbo.b_clothing AS aa
using
(
	SELECT LOWER(dbo.func_newid()) AS id,c.id AS style_id,
		a.color_id,b.size_id,
		c.j_cost,c.j_price,c.x_price,
		c.styleid+d.colorid+e.sizeid AS clothingid,
        c.styleid,d.colorid,e.sizeid,
        c.styleid+d.colorid+e.sizeid AS oldclothing
	FROM dbo.b_stylesubc a,dbo.b_stylesubs b,
		dbo.b_style c,dbo.b_color d,dbo.b_size e
	WHERE a.style_id=b.style_id 
		AND a.style_id=c.id 
        AND c.id=@style_id
		AND a.color_id=d.id AND b.size_id=e.id
		AND a.states<>0 AND b.states<>0
) AS bb ON aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id		
WHEN 
NOT MATCHED THEN INSERT(id,style_id,color_id,size_id,j_cost,j_price,x_price,pj_price,px_price,clothingid,styleid,colorid,sizeid,oldclothing,cr_date)
	VALUES(bb.id,bb.style_id,bb.color_id,bb.size_id,bb.j_cost,bb.j_price,bb.x_price,bb.j_price,bb.x_price,bb.clothingid,
        bb.styleid,bb.colorid,bb.sizeid,bb.oldclothing,getdate())
WHEN MATCHED THEN UPDATE 
SET aa.j_cost=bb.j_cost,
	aa.j_price=bb.j_price,
	aa.x_price=bb.x_price,
	aa.pj_price=bb.j_price,
	aa.px_price=bb.x_price,
	aa.clothingid=bb.clothingid,        
    aa.styleid=bb.styleid,
    aa.colorid=bb.colorid,
    aa.sizeid=bb.sizeid,
    aa.update_date = getdate();

--生成商家条码
--商家条码=款式编码+颜色+尺码组尺码别名
UPDATE a
SET a.oldclothing = case when isnull(c.size_help,'')='' then a.clothingid else a.styleid+a.colorid+ + RTRIM(LTRIM(c.size_help)) end,
    a.rptsize_id=c.rptsize_id
FROM dbo.b_clothing a,dbo.b_style b,dbo.b_sizegroups c
WHERE a.style_id = b.id AND b.rptsizegrp_id=c.code AND a.size_id = c.size_id
    AND b.id=@style_id;
MERGE dbo.b_clothingsub AS aa
USING
(
	SELECT a.id AS code,
		b.styleid+c.colorid+d.sizeid AS clothingid,
		b.styleid,c.colorid,d.sizeid
	FROM b_clothing a,dbo.b_style b,dbo.b_color c,dbo.b_size d
	WHERE a.style_id=b.id
		AND b.id = @style_id 
		AND a.color_id=c.id 
		AND a.size_id=d.id
	) AS bb  ON aa.tmid=bb.clothingid
WHEN NOT MATCHED
THEN INSERT(id,code,clothingid,styleid,colorid,sizeid,states,tmid)
VALUES(dbo.func_newid(),bb.code,bb.clothingid,bb.styleid,bb.colorid,bb.sizeid,0,bb.clothingid);

--生成oldclothing到条码表
MERGE dbo.b_clothingsub AS aa
USING
(
	SELECT a.id AS code,
		a.oldclothing AS clothingid,
		b.styleid,c.colorid,d.sizeid
	FROM b_clothing a,dbo.b_style b,dbo.b_color c,dbo.b_size d
	WHERE a.style_id=b.id
		AND b.id = @style_id 
		AND a.color_id=c.id 
		AND a.size_id=d.id
        AND isnull(oldclothing,'')<>''        
	) AS bb  ON aa.tmid=bb.clothingid
WHEN NOT MATCHED
THEN INSERT(id,code,clothingid,styleid,colorid,sizeid,states,tmid)
VALUES(dbo.func_newid(),bb.code,bb.clothingid,bb.styleid,bb.colorid,bb.sizeid,0,bb.clothingid);


select @style_id as style_id,@clothing_id as clothing_id;

", EscapeSql(supplier_id), EscapeSql(brand_id), EscapeSql(stylename), EscapeSql(year_id), EscapeSql(season_id), EscapeSql(xl_id), EscapeSql(color_id), EscapeSql(size_id), price, EscapeSql(username), EscapeSql(comment), sell_price, flag, EscapeSql(st_buyer), EscapeSql(st_dl));

            // The only statement in the batch that returns rows is the final select, because the
            // earlier ones only assign variables.
            return db.Single(sql);
        }

        /// <summary>
        /// Returns the id of a b_style row matching supplier_id, brand_id and the year, season and
        /// subclass names looked up from the three ids. The variable assignments produce no result,
        /// so the last select is what Single reads.
        /// </summary>
        public DbObject ExistsStyle(DbBase db,string supplier_id, string brand_id, string stylename, string year_id, string season_id, string xl_id
            , string color_id, string size_id, decimal price, string username, string comment)
        {
            string sql = string.Format(@"
declare @style_id varchar(50);
declare @styleid varchar(50);
declare @st_year varchar(50);
declare @st_month varchar(50);
declare @st_xl varchar(50);
declare @st_year_value varchar(50);
declare @st_month_value varchar(50);
declare @st_xl_value varchar(50);
declare @len INT;--年份季节小类 字符长度

select @style_id=dbo.func_newid();
select @st_year=name,@st_year_value=value_str from b_looksub where id='{3}';
select @st_month=name,@st_month_value=value_str from b_looksub where id='{4}';
select @st_xl=name,@st_xl_value=value_str from b_looksub where id='{5}'; 
select @len=len(@st_year_value+@st_month_value+@st_xl_value)+1;

--判断是否存在此款式（根据 供应商id,品牌id,年份名称,季节名称,小类名称,进货价(j_cost) 是否存在b_style表中）
select id from b_style where supplier_id='{0}' and brand_id='{1}' and st_year=@st_year and st_month=@st_month and st_xl=@st_xl;

", EscapeSql(supplier_id), EscapeSql(brand_id), EscapeSql(stylename), EscapeSql(year_id), EscapeSql(season_id), EscapeSql(xl_id), EscapeSql(color_id), EscapeSql(size_id), price, EscapeSql(username), EscapeSql(comment));

            return db.Single(sql);
        }


        /// <summary>
        /// Sets a style's cost columns to costprice and its four price columns to sellprice*9+5,
        /// and upserts b_style_sellprice the same way as GenerateStyle. For costprice 50 and
        /// sellprice 20, j_cost becomes 50 and x_price 185. The ids and user are bound as
        /// parameters, while the prices are formatted into the text.
        /// </summary>
        public void UpdatePrice(DbFactory db, string style_id, decimal costprice, decimal sellprice, string username)
        {
            string sql = string.Format(@"
UPDATE a
set a.j_price={1}*9+5,a.x_price={1}*9+5,a.pj_price={1}*9+5,a.px_price={1}*9+5,a.j_cost={0},a.h_cost={0},a.st_weight={1}
from B_STYLE a
where a.id=@style_id

merge into b_style_sellprice as t
using (select @style_id as style_id,{1} as sell_price,@username as username) as s
on (t.style_id=s.style_id)
when not matched then insert([style_id],[j_price],[x_price],[discount],[s_price],[cr_date],[cr_name],[update_date],[update_name])
values(s.style_id,s.sell_price,s.sell_price*9+5,(s.sell_price*1.00)/(s.sell_price*9+5),s.sell_price,getdate(),s.username,getdate(),s.username)
when matched then update set t.j_price=s.sell_price,t.x_price=s.sell_price*9+5,t.discount=(s.sell_price*1.00)/(s.sell_price*9+5),t.s_price=s.sell_price,t.update_date=getdate(),t.update_name=s.username;

", costprice, sellprice);

        db.Execute(sql,new {
            style_id = style_id,username = username
        });
        }

        /// <summary>
        /// Lists the planned-arrival bills that contain style code styleid, with one row per bill
        /// for each in and out price pair, newest first. Filtering on sty.styleid removes rows
        /// where the LEFT JOINs found no style, so those joins act as inner joins here.
        /// </summary>
        public DbArray GetHisIndepotPlan(DbFactory db, string styleid)
        {
            string sql = @"
select 
a.id,
a.states,
a.code,
a.cr_date,
sty.id as style_id,
sty.styleid,
sty.s_name as stylename,
a.supplier_id,
sup.supplierid,
sup.s_name as suppliername,
a.depot_id,
dpt.depotid,
dpt.s_name as depotname,
sum(b.nums) as nums,
b.s_price as in_price,
b.x_price as out_price
from u_indepotplan a 
left join u_indepotplansub b on a.id=b.code
left join b_clothing c on b.clothing_id=c.id
left join b_style sty on c.style_id=sty.id
left join b_supplier sup on a.supplier_id=sup.id
left join b_depot dpt on a.depot_id=dpt.id
where sty.styleid=@styleid 
group by 
a.id,a.states,a.code,a.cr_date,
sty.id,sty.styleid,sty.s_name,
a.supplier_id,sup.supplierid,sup.s_name,
a.depot_id,
dpt.depotid,
dpt.s_name,b.s_price,b.x_price
order by a.cr_date DESC
";

            return db.Query(sql, new { styleid = styleid });

        }

        /// <summary>
        /// Lists the sizes attached to a style, in the size table's showorder.
        /// </summary>
        public DbArray GetStyleSizes(DbBase db,string style_id)
        {
            string sql = @"
select 
b.id as size_id,
b.sizeid,
b.sizename
from b_stylesubs a left join b_size b on a.size_id=b.id
where a.style_id=@style_id
order by b.showorder asc
";
            return db.Query(sql, new {
                style_id = style_id
            });
        }

        /// <summary>
        /// Lists every barcode row of a style by color and size id.
        /// </summary>
        public DbArray GetStyleClothings(DbBase db, string style_id)
        {
            string sql = @"
select 
a.id as clothing_id,
a.style_id,
a.color_id,
a.size_id
from b_clothing a 
where a.style_id=@style_id;
";
            return db.Query(sql,new { 
                style_id = style_id
            });
        }

        /// <summary>
        /// Lists every barcode of the style, leaving out colors with d_type 10, together with the
        /// count summed from plan bill id. nums is NULL for barcodes that do not appear on that
        /// bill, so callers can show the whole color and size grid.
        /// </summary>
        public DbArray GetHisIndepotPlansub(DbBase db,string id,string style_id)
        {
            string sql = string.Format(@"
SELECT 
a.id as clothing_id,
a.style_id,
a.color_id,
b.colorid,
b.colorname,
s.id as size_id,
s.sizeid,
s.sizename,
c.nums
FROM dbo.b_clothing a 
left join b_style sty on a.style_id=sty.id
LEFT JOIN b_color b ON a.color_id=b.id
LEFT JOIN b_size s ON a.size_id=s.id
LEFT JOIN
(
    select bb.id as clothing_id,sum(aa.nums) as nums
    from u_indepotplansub aa left join b_clothing bb on aa.clothing_id=bb.id
    where aa.code=@id and bb.style_id=@style_id
    group by bb.id
)
c ON c.clothing_id=a.id
WHERE a.style_id=@style_id and isnull(b.d_type,0)<>10
ORDER BY b.colorid asc;
");
            return db.Query(sql, new {
                id = id,style_id = style_id
            });
        }

        public void InsertIndepotPlan(DbBase db, object data)
        {
            db.Insert("u_indepotplan", data);
        }

        public void InsertIndepotPlanSty(DbBase db,object data)
        {
            db.Insert("u_indepotplanstyle",data);
        }

        /// <summary>
        /// Runs caller-built SQL as-is with an empty parameter object. Any values in it must
        /// already be formatted into the text.
        /// </summary>
        public void InsertIndepotPlanSub(DbBase db,string sql)
        {
            db.Execute(sql,new { });
        }

        /// <summary>
        /// Doubles every single quote so that a value placed inside '...' stays one literal, so
        /// it's becomes it''s. A null value stays null, and string.Format writes null as nothing,
        /// so '{n}' becomes ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
    #endregion


}

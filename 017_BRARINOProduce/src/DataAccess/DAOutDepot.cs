/*
 * Reads and writes outbound depot documents: a header row in u_outdepot, style-level rows in
 * u_outdepotstyle and item rows in u_outdepotsub, which point to b_clothing and through it to
 * style, color and size. Each method runs its SQL on the DbBase it is given and keeps no state
 * between calls. Header totals are recomputed from the item rows by updatesummany, which calls
 * GetSummany. Deletes adjust the u_form_ref count for the header's cz_id first, then remove the
 * style and item rows, then the header. The list queries build WHERE clauses from CloudParamEntity
 * filters and page the results.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using System.Data;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// Opens no transaction of its own, so callers that need several of these calls to succeed or
    /// fail together must arrange that on the db they pass in.
    /// </summary>
    public class DAOutDepot
    {


        /// <summary>
        /// Returns the whole header row for an id; the query is identical to the one in getItem.
        /// </summary>
        public DbObject getItems(DbBase db, string id)
        {
            return db.QueryItem("select * from u_outdepot where id = @id", new { id = id });
        }

        /// <summary>
        /// Writes one flattened row per item into a temp table, adding style, color, size and brand
        /// columns and line totals. For example, nums 3 at x_price 50 and j_cost 20 gives xpsums
        /// 150 and jhsums 60. Because the joins are inner, an item whose clothing, style, color,
        /// size or brand row is missing is left out.
        /// </summary>
        public string insertCrossSubdata(DbBase db,string id)
        {
            SqlBuilderEntity SBItemTable = new SqlBuilderEntity(db);
            SBItemTable.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount, a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_outdepotsub a,dbo.b_clothing b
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
    a.comment AS bill_style_comment
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            // The table has to be filled here, because the returned text only names it as "from
            // <table> as tb" for the caller to put into its own SELECT.
            SBItemTable.Execute(new { id = id });
            return "from" + " " + SBItemTable.TableName +" "+ "as tb";
        }


        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_outdepot where id = @id", new { id = id });
        }


        /// <summary>
        /// The value is matched against u_outdepotstyle.id and u_outdepotsub.style_code, so one
        /// style row and all of its items are deleted in a single batch.
        /// </summary>
        public void delsub(DbBase db, string style_code)
        {
            string selectsql = @"delete from u_outdepotstyle where id=@id;
delete from u_outdepotsub where style_code=@id;";
            db.Execute(selectsql, new { id = style_code });
        }

        /// <summary>
        /// Builds the table name from CloudHelper.BaseDB() plus "_Label". It removes the form-list
        /// rows of document code whose clothing belongs to the style of style row id.
        /// </summary>
        public void delformlist(DbBase db,string style_code, string code)
        {
            string strSql = string.Format(@"DELETE FROM {0} WHERE code=@code AND clothing_id IN(SELECT b.id FROM dbo.u_outdepotstyle a,dbo.b_clothing b WHERE a.style_id=b.style_id AND a.id=@id)", CloudHelper.BaseDB() + "_Label.dbo.tm_formlist");
            db.Execute(strSql, new { id = style_code, code = code });
        }
        public void updateItem(DbBase db, object data, object where)
        {
            db.Update("u_outdepot", data, where);
        }

        public void insertstyle(DbBase db,object p)
        {
            db.Insert("u_outdepotstyle", p);
        }

        public void insertsub(DbBase db, object p)
        {
            db.Insert("u_outdepotsub", p);
        }

        public void add(DbBase db, object data)
        {
            db.Insert("u_outdepot", data);
        }

        /// <summary>
        /// Updates only the header whose id equals p.
        /// </summary>
        public void edit(DbBase db, object data,string p)
        {
            db.Update("u_outdepot", data, new { id = p });
        }

        /// <summary>
        /// The order matters. Both u_form_ref statements find cz_id through a subquery on
        /// u_outdepot, so they must run before the header is deleted. For example, refcount 1 drops
        /// to 0 and the ref row is removed, while refcount 3 drops to 2 and the row is kept.
        /// </summary>
        public void del(DbBase db, string id, int reftype)
        {
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_outdepot WHERE id=@id) and reftype=@reftype", new { id = id, reftype = reftype });
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outdepot WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outdepot WHERE id=@id) and reftype=@reftype
END", new { id = id, reftype = reftype });
            // Child rows are removed before the header row, so no style or item row is left
            // without its document.
            db.Execute("delete from u_outdepotstyle where code=@id", new { id = id });
            db.Execute("delete from u_outdepotsub where code=@id", new { id = id });
            db.Execute("delete from u_outdepot where id=@id", new { id = id });

            // Also clears the label form-list rows for this document.
            DeleteTmid(db, id);
        }

        public DbArray DeleteTmid(DbBase db,string id)
        {
            SqlBuilderEntity SBItemTable = new SqlBuilderEntity(db);
            SBItemTable.AppendLine(@"
delete from  @@dblabel.dbo.tm_formlist where code=@id
");
            return SBItemTable.Query(new { id = id });
        }


        /// <summary>
        /// Groups items by style, summing nums and taking MAX of the prices. If sizes of one style
        /// carry different prices, only the largest is shown. The log_ columns come from the same
        /// MAX values as the current ones. With the left joins, items whose clothing is missing are
        /// grouped under a null style_id.
        /// </summary>
        public DbArray getOutdepotSub(DbBase db, string id)
        {
            string selectsql = @"select b.style_id AS id,a.code,c.styleid,
	c.s_name AS style_name,c.helpid AS helpid,max(c.st_sup_stycode) as st_sup_stycode,
	SUM(a.nums) AS nums,
	MAX(a.x_price) AS log_x_price,MAX(a.discount) AS log_discount,MAX(a.s_price) AS log_s_price,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price
from u_outdepotsub a
left join b_clothing b on a.clothing_id = b.id
left join b_style c on b.style_id = c.id
WHERE a.code = @id
GROUP BY b.style_id,a.code,c.styleid,c.s_name,c.helpid
ORDER BY c.styleid";
            return db.Query(selectsql, new { id = id });
        }


        /// <summary>
        /// Adds a price row to u_finan_price; update_u_finan_price later copies such rows back onto
        /// the document.
        /// </summary>
        public void insertEdit(DbBase db, object data)
        {
            db.Insert("u_finan_price", data);
        }

        /// <summary>
        /// where must supply discount, s_price and id. After the item row is updated, its parent
        /// style row, found through style_code, gets the same discount and price.
        /// </summary>
        public void editfhOutdepotsubPrice(DbBase db, object where)
        {
            string sqld = @"update u_outdepotsub set discount=@discount,s_price = @s_price where id = @id;
update a set a.discount=@discount,a.s_price = @s_price 
from u_outdepotstyle a,u_outdepotsub b
where a.id = b.style_code and b.id = @id;";
            db.Execute(sqld, where);
        }


        /// <summary>
        /// 折扣批量更改
        /// </summary>
        public void update_u_finan_price(DbBase db, string cz_id, string id)
        {
            string sqld = @"UPDATE a
SET a.x_price = c.x_price,
	a.s_price = c.s_price,
	a.discount = c.discount
FROM u_outdepotsub a,dbo.b_clothing b,u_finan_price c
WHERE a.clothing_id = b.id AND b.style_id = c.style_id
	AND a.code = @code AND a.code = c.code AND c.cz_id = @cz_id;

update a
SET a.x_price = b.x_price,
	a.s_price = b.s_price,
	a.discount = b.discount
from u_outdepotstyle a,u_finan_price b
where a.code = b.code and a.style_id = b.style_id
    and a.code = @code and b.cz_id = @cz_id;
";
            db.Execute(sqld, new { cz_id = cz_id, code = id });
        }

        /// <summary>
        /// A comma-separated list is split, empty entries are dropped and each id is trimmed and
        /// handled by a recursive call. For example, "A, B," runs for "A" and then "B". Unlike del,
        /// it does not call DeleteTmid.
        /// </summary>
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
            // Only single ids reach this point, so "in (@id)" compares against one value.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_outdepot WHERE id in (@id)) and reftype=@reftype", new { id = id, reftype = reftype });
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outdepot WHERE id in (@id)) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outdepot WHERE id in (@id)) and reftype=@reftype
END", new { id = id, reftype = reftype });
            db.Execute("delete from u_outdepotstyle where code in (@id)", new { id = id });
            db.Execute("delete from u_outdepotsub where code in (@id)", new { id = id });
            db.Execute("delete from u_outdepot where id in (@id)", new { id = id });
        }

        /// <summary>
        /// The aggregate returns exactly one row. When the document has no items, every SUM is NULL
        /// and arrives as DBNull.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outdepotsub where code=@code";
            return db.QueryTable(sql, new { code = code });
        }


        /// <summary>
        /// code is the header id. The five totals are copied from that single row into the header.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            DataTable dt = GetSummany(db, code);

            // Reading Rows[0] is possible only because GetSummany returns one row even when there
            // are no items.
            var dr = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };

            db.Update("u_outdepot", dr, new { id = code });
        }

        /// <summary>
        /// The same data object updates the style row with id p and every item with style_code p,
        /// so each of its columns must exist in both tables.
        /// </summary>
        public void editsub(DbBase db, object data,string p)
        {
            db.Update("u_outdepotstyle", data, new { id = p });
            db.Update("u_outdepotsub", data, new { style_code = p });
        }


        /// <summary>
        /// Lists only confirmed documents (sure &gt; 0). The state filter treats a null fh_states
        /// as 0. Inner joins drop headers that have no matching supplier or depot. The depot filter
        /// here uses a.setdepot_id, while query uses a.depot_id.
        /// </summary>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name,d.wms_name,e.prn_count,e.prn_name,e.prn_date
FROM dbo.u_outdepot a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states d ON d.wms_states = a.wms_states
LEFT JOIN s_print_info e on e.code=a.id
WHERE a.sure > 0");
            if (p.CheckParameter("filter_states"))
            {
                strSql.AppendLine("and isnull(a.fh_states,0)=@filter_states");
            }
            // A filter_date other than "0", "1" or "2" adds no date condition.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    strSql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    strSql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    strSql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // A single parameter is matched as a substring of supplier, depot, code, comment,
                // cz_code, bill and selltype.
                strSql.AppendLine(" and (b.supplierid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.code like '%'+@filter_search_text+'%'\r\nor c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' \r\nor a.bill like '%'+@filter_search_text+'%' \r\nor a.selltype like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_supplier"))
            {
                strSql.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_setdpt"))
            {
                strSql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_style"))
            {
                strSql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_outdepotstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // Every parameter is bound whether or not its filter was added; SQL that does not
            // reference a name ignores it.
            return db.PageQuery(pt, new { filter_d_type = p.Get("filter_d_type").ToInt32(), filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value });
        }

        /// <summary>
        /// Paging runs in two steps. First, only id, code and crdate pass through the filters, and
        /// PageExecTempTable stores one page in pt.MainTempTable. Then the full columns are joined
        /// onto that page.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"SELECT a.id,a.code,a.crdate FROM dbo.u_outdepot a WHERE 1=1");
            if (p.CheckParameter("filter_states"))
            {
                strSql.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    strSql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    strSql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    strSql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // A blank search text adds no condition.
                if (p.Get("filter_search_text").Value != "")
                {
                    strSql.AppendLine(@"AND (
EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.supplierid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR a.code like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.cz_code like '%'+@filter_search_text+'%' 
OR a.selltype like '%'+@filter_search_text+'%')");
                }
            }
            if (p.CheckParameter("filter_supplier"))
            {
                strSql.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_setdpt"))
            {
                strSql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.depot_id"));
            }
            if (p.CheckParameter("filter_style"))
            {
                strSql.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_outdepotstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            // The system switch limits the list to documents that contain a style of a brand the
            // current user has selected. Documents in state 0 with no style rows also stay
            // visible, so new empty documents still appear.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                strSql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outdepotstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outdepot AS s1 (NOLOCK)
	    LEFT JOIN u_outdepotstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "crdate desc,code";
            db.PageExecTempTable(pt, new { filter_d_type = p.Get("filter_d_type").ToInt32(), filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, user_id = p.User_Id });
            StringBuilder strSql2 = new StringBuilder();
            // sys_row_number keeps the page order from the first step. The inner joins after the
            // left join drop headers that lack a supplier or depot, so a page can hold fewer rows
            // than the page size.
            strSql2.AppendLine(string.Format(@"
SELECT a.*,b.supplierid,b.s_name AS supplier_name,c.depotid,c.s_name AS depot_name,d.wms_name,e.prn_count,e.prn_name,e.prn_date
FROM {0} AS tb2
LEFT JOIN dbo.u_outdepot AS a on tb2.id = a.id
INNER JOIN dbo.b_supplier AS b ON a.supplier_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.view_wms_states AS d ON d.wms_states = a.wms_states
LEFT JOIN s_print_info AS e on e.code=a.id
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            pt.Data = db.Query(strSql2.ToString());
            return pt;
        }

        /// <summary>
        /// Style rows are ordered by box first and then by style code.
        /// </summary>
        public DataTable querystyle(DbBase db, string id)
        {
            string selectsql = @"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_outdepotstyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id
ORDER BY a.boxid,b.styleid";
            return db.QueryTable(selectsql, new { id = id });
        }

        /// <summary>
        /// Returns the clothing code and quantity of each item belonging to one style row.
        /// </summary>
        public DataTable querysub(DbBase db, string style_code)
        {
            string selectsql = @"SELECT a.style_code,b.clothingid,
    --b.color_id,b.size_id,
    a.nums
FROM dbo.u_outdepotsub  a,b_clothing b
WHERE a.style_code=@style_code and a.clothing_id=b.id;";
            return db.QueryTable(selectsql, new { style_code = style_code });
        }

        /// <summary>
        /// Throws ResultException unless at least one item has a nonzero quantity, so a document
        /// whose items are all zero is rejected as well.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!db.ExistsSql("select top 1 1 from u_outdepotsub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// Returns only the id and the chk_sure and sure flags, which the caller uses to decide
        /// which status change is allowed.
        /// </summary>
        public DbObject check_status(DbBase db, string id)
        {
            return db.Single("select id,chk_sure,sure from dbo.u_outdepot where id=@id", new { id = id });
        }


        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("u_outdepot", data, where);
        }


        /// <summary>
        /// Lists the document's styles whose own supplier differs from the header's supplier.
        /// Styles with no supplier are left out by the d.id IS NOT NULL test.
        /// </summary>
        public DbArray queryStyleSupplier(DbBase db, string id)
        {
            string sql = @"SELECT c.styleid,c.s_name,b.nums,d.supplierid,d.s_name AS supplier_name 
FROM dbo.u_outdepot a
LEFT JOIN dbo.u_outdepotstyle b ON a.id = b.code
LEFT JOIN b_style c ON b.style_id = c.id
LEFT JOIN dbo.b_supplier d ON c.supplier_id=d.id
WHERE a.id = @id AND d.id IS NOT NULL AND a.supplier_id <> d.id
ORDER BY d.supplierid,c.styleid;";
            return db.Query(sql, new { id = id });
        }
    }
}

/*
 * Reads and writes production records in u_make and their child tables u_makestyle (style rows,
 * keyed by code) and u_makesub (item lines, keyed by code and style_code), all through
 * parameterized SQL on the DbBase passed in. The list query runs in two steps: it first builds a
 * filtered id query that PageExecTempTable pages into a temporary table, then joins that page back
 * to u_make and its lookup tables for display. insertCrossSubdata fills a temporary table with
 * detailed line rows and returns a FROM fragment, so callers can append it to their own SELECT.
 * Deleting a record first lowers the reference count on the source record it was created from
 * (cz_id) and only then removes the child rows and the header. updatesummany recomputes the header
 * totals from the lines.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    public class DAMake
    {
        /// <summary>
        /// Joins each line of record id to its clothing item and style row, then to style, color,
        /// size and brand names, and computes amounts per line. For example, nums 3 with x_price 50
        /// gives xpsums 150. All joins are inner joins, so a line missing any of these rows is left
        /// out.
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            SqlBuilderEntity se = new SqlBuilderEntity(db);

            // The CTE keeps only lines whose style_code matches a u_makestyle row of the same
            // code. The outer SELECT writes its rows INTO the table that SqlBuilderEntity exposes
            // as TableName.
            se.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.s_price,a.discount,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment,c.st_diamond,c.st_plating
	FROM u_makesub a,dbo.b_clothing b,u_makestyle c
	WHERE a.code=@id and a.clothing_id=b.id and a.code=c.code and c.id=a.style_code
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
    a.rptsize_id,
	a.nums,a.j_cost,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.nums*a.j_cost AS jhsums,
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
    a.comment AS bill_style_comment,
	a.st_diamond,
	a.st_plating,
	b.st_sup_stycode,
	b.st_sup_stycard
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");

            // This must run before the return, because the returned FROM clause reads the table
            // filled here.
            se.Execute(new { id = id });

            return @"from " + se.TableName + " as tb";

        }

        /// <summary>
        /// Builds the id filter from whichever filter parameters are present, pages it, and sets
        /// pt.Data to the current page's full rows.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sbsql = new StringBuilder();
            // "WHERE 1=1" lets every optional filter below start with "and".
            sbsql.AppendLine("SELECT a.id,a.code,a.crdate FROM dbo.u_make a WHERE 1=1");

            if (p.CheckParameter("filter_states"))
            {
                sbsql.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses which date column is checked against the begin/end range. A
                // value other than 0, 1 or 2 adds no date condition.
                if (p.Get("filter_date").Value == "0") { sbsql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "1") { sbsql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "2") { sbsql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate"); }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // Search text that is present but empty adds no condition.
                if (p.Get("filter_search_text").Value != "")
                {
                    sbsql.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%'
)");
                }
            }

            if (p.CheckParameter("filter_cr_user"))
            {
                // The presence of filter_cr_user turns this on, but the value bound is the current
                // user's name, p.UserName.
                sbsql.AppendLine("and a.cr_name = @filter_username");
            }

            if (p.CheckParameter("filter_supplier"))
            {
                // GetSupplier, GetGetdpt and GetStyle return subquery text that is placed inside
                // exists(...), correlated on the column named here.
                sbsql.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }

            if (p.CheckParameter("filter_getdpt"))
            {
                sbsql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }

            if (p.CheckParameter("filter_style"))
            {
                // Keeps a record when any of its u_makestyle rows matches the style filter.
                sbsql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_makestyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            // When system parameter P1002033 is true, a record is kept only if one of its styles
            // has a brand selected for the current user in plat_user_brand, or if it has states 0
            // and no style rows at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sbsql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_makestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_make AS s1 (NOLOCK)
	    LEFT JOIN u_makestyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sbsql.ToString();
            // Used as the paging order: newest crdate first, ties broken by code.
            pt.PrimaryKey = "crdate desc,code";

            // Only ids are selected above, so the page held in pt.MainTempTable carries ids plus
            // sys_row_number. These are read by the second query.
            db.PageExecTempTable(pt, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
                filter_user_id = p.User_Id,
            });

            StringBuilder sb = new StringBuilder();

            // cynums is planned minus already-converted quantity, e.g. znums 100 with zdsc_nums 40
            // gives 60. With no u_form_refsub row, both cznums and cynums come out NULL. Ordering
            // by sys_row_number keeps the page order.
            sb.AppendLine(string.Format(@"
SELECT a.*,d.zdsc_nums as cznums,(a.znums - d.zdsc_nums) AS cynums,b.supplierid,b.s_name AS supplier_name,c.depotid,c.s_name AS depot_name,f.wms_name
FROM {0} AS tb2
LEFT JOIN dbo.u_make AS a on tb2.id = a.id
LEFT JOIN dbo.b_supplier AS b ON a.supplier_id=b.id
LEFT JOIN dbo.b_depot AS c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
ORDER BY tb2.sys_row_number", pt.MainTempTable));

            pt.Data = db.Query(sb.ToString());
            return pt;
        }

        /// <summary>
        /// Style rows of one record with their style code and name, ordered by box and then style
        /// code.
        /// </summary>
        public DataTable querystyle(DbBase db, string id)
        {
            string sql = @"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_makestyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id
ORDER BY a.boxid,b.styleid";
            return db.QueryTable(sql, new { id = id });
        }
        /// <summary>
        /// Item quantities for one style row; u_makesub.style_code refers to u_makestyle.id.
        /// </summary>
        public DataTable querysub(DbBase db, string style_code)
        {
            string sql = @"SELECT a.style_code,b.clothingid,--b.color_id,b.size_id,
                                a.nums
                            FROM dbo.u_makesub a,b_clothing b
                            WHERE a.style_code=@style_code and a.clothing_id=b.id";
            return db.QueryTable(sql, new { style_code = style_code });
        }

        public void add(DbBase db, object data)
        {
            db.Insert("dbo.u_make", data);
        }
        public void edit(DbBase db, object data, string id)
        {
            db.Update("dbo.u_make", data, new { id = id });
        }

        public DbObject getMake(DbBase db, string id)
        {
            return db.QueryItem("select * from u_make where id = @id", new { id = id });
        }
        /// <summary>
        /// The statements run in this order because the cz_id subqueries read the u_make row, which
        /// is deleted last.
        /// </summary>
        public void del(DbBase db, string id, int reftype)
        {
            // A NULL count is treated as 0, so it becomes -1. For example, refcount 2 becomes 1
            // and the reference stays, while refcount 1 becomes 0 and the next statement removes
            // it.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_make WHERE id=@id) and reftype=@reftype", new { id = id, reftype = reftype });
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_make WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_make WHERE id=@id) and reftype=@reftype
END", new { id = id, reftype = reftype });

            db.Execute("delete from u_makestyle where code=@id", new { id = id });
            db.Execute("delete from u_makesub where code=@id", new { id = id });
            db.Execute("delete from u_make where id=@id", new { id = id });
        }
        /// <summary>
        /// A comma-separated id list is split up, and each entry is trimmed of spaces and single
        /// quotes and handled by a recursive call. For example, "'a', 'b'" deletes a and then b,
        /// and empty entries are dropped. A single id skips the loop and runs the same steps as
        /// del.
        /// </summary>
        public void batchdel(DbBase db, string id, int reftype)
        {
            if (id.Contains(","))
            {
                foreach (string one in id.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    batchdel(db, one.Trim().Trim('\''), reftype);
                }
                return;
            }
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_make WHERE id in(@id)) and reftype=@reftype", new { id = id, reftype = reftype });
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_make WHERE id in(@id)) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_make WHERE id in(@id)) and reftype=@reftype
END", new { id = id, reftype = reftype });

            db.Execute("delete from u_makestyle where code in(@id)", new { id = id });
            db.Execute("delete from u_makesub where code in(@id)", new { id = id });
            db.Execute("delete from u_make where id in(@id)", new { id = id });
        }

        /// <summary>
        /// Returns one aggregate row of totals over the record's lines. If there are no lines,
        /// every column is NULL.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_makesub where code=@code", new { code = code });
        }
        /// <summary>
        /// The aggregate always returns exactly one row, so Rows[0] exists. When there are no
        /// lines, its NULLs are written onto the header.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            DataTable dt = GetSummany(db, code);
            var dto = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]                
            };

            db.Update("u_make", dto, new { id = code });
        }

        /// <summary>
        /// style_code is the u_makestyle id. The style row and all lines under it are removed in
        /// one batch.
        /// </summary>
        public void delsub(DbBase db, string style_code)
        {
            string sql = @"delete from u_makestyle where id=@id;
delete from u_makesub where style_code=@id";
            db.Execute(sql, new { id = style_code });
        }
        /// <summary>
        /// The same data object is applied to the style row and to all of its lines.
        /// </summary>
        public void editsub(DbBase db, object data, string id)
        {
            db.Update("u_makestyle", data, new { id = id });
            db.Update("u_makesub", data, new { style_code = id });
        }
        public DbObject check_status(DbBase db, string id)
        {
            // Returns the record's check and confirm flags.
            return db.Single("select id,chk_sure,sure from dbo.u_make where id=@id", new { id = id });
        }
        /// <summary>
        /// Throws ResultException unless the record has at least one line with a nonzero quantity.
        /// A record whose lines are all zero is refused as well.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!db.ExistsSql("select top 1 1 from dbo.u_makesub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }
        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("dbo.u_make", data, where);
        }

        public DbArray edit_date(DbBase db, string id, CloudParamEntity p)
        {
            var sql = @"SELECT a.* ,c.name AS lookname,b.styleid,b.s_name,a.nums,a.get_date,b.helpid,b.st_year,b.st_month,b.st_dl,b.st_xl,st_type,b.st_bd,a.st_seed,a.st_diamond,a.st_plating
FROM u_makestyle  a
INNER JOIN b_style b ON b.id = a.style_id
INNER JOIN b_looksub c ON c.id = b.brand_id
WHERE a.code = @code ";

            return db.Query(sql.ToString(), new { id = p.Get("data").Value, code = id });

        }

        /// <summary>
        /// isall "0" limits the new get_date to the styles in one boxid. Any other value updates
        /// every style row of the record.
        /// </summary>
        public void updateedit_date(DbBase db, string id, string date, string isall, string boxid, CloudParamEntity p)
        {
            var sql = "UPDATE u_makestyle set get_date=@date where code=@code";
            if (isall == "0")
            {
                sql += " and boxid=@boxid";
            }
            db.Query(sql.ToString(), new { id = p.Get("data").Value, date = date, code = id, boxid = boxid });
        }
    }
}

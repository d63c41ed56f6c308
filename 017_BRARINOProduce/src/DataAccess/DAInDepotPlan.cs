/*
 * Stores and reads production in-depot plans as three linked tables: a header row in u_indepotplan
 * keyed by id, style rows in u_indepotplanstyle whose code holds the header id, and clothing lines
 * in u_indepotplansub that carry both code (the header) and style_code (the style row id). Callers
 * insert the header, styles and lines through the Insert wrappers, then call updatesummany so the
 * header's stored totals match its lines. check_chksure and check_status are read before
 * edit_status writes approval changes. Deleting a plan first adjusts the u_form_ref count of its
 * source form, then clears lines, styles and header. The paged query builds its filter SQL from
 * request parameters, pages header ids into a temp table, and joins full rows back in page order.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;
namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 生产入库计划
    /// </summary>
    public class DAInDepotPlan
    {
        /// <summary>
          /// 交叉表跳转临时表，并返回临时表ERP全表名 [字符串]
          /// </summary>
          /// <param name="db"></param>
          /// <param name="id"></param>
          /// <returns></returns>
        public string insertCrossSubdata(DbBase db, string id)
        {
            // The SQL writes its result INTO @@temptable; after Execute, the builder's TableName
            // names that table, and the returned FROM clause points at it.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // The CTE takes the lines of header @id and adds style, colour and size ids from
            // b_clothing. The outer select turns those ids into codes and names and works out line
            // amounts: nums 3 with x_price 50 gives xpsums 150. A line is dropped when its style,
            // colour, size or brand has no match.
            sb.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_indepotplansub a,dbo.b_clothing b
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
            sb.Execute(new
            {
                id = id,
            });
            // Returns a fragment like "from <table> as tb" so a caller can put its own SELECT list
            // in front of it; the alias tb is part of that result.
            return "from " + sb.TableName + " as tb";
        }
        /// <summary>
        /// 批量删除明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        public void delsub(DbBase db, string style_code)
        {
            // style_code is a style row id. One batch deletes that style row and every line whose
            // style_code points at it. Header totals are not recomputed here; updatesummany has to
            // be called for them to reflect the removal.
            string Sql = @"delete from u_indepotplanstyle where id=@id;
delete from u_indepotplansub where style_code=@id;";
            db.Execute(Sql, new { id = style_code });
        }
        /// <summary>
        /// 删除款式对应的条码表记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        /// <param name="code"></param>
        public void delformlist(DbBase db, string style_code,string code)
        {
            // The label table is in a separate database named CloudHelper.BaseDB() plus "_Label",
            // so its name is formatted into the SQL text rather than bound. Only label rows of
            // @code whose clothing belongs to the style of style row @id are removed. Because
            // clothing is found through that style row, this has to run while the style row still
            // exists.
            string Sql = string.Format(@"DELETE FROM {0} WHERE code=@code AND clothing_id IN(SELECT b.id FROM dbo.u_indepotplanstyle a,dbo.b_clothing b WHERE a.style_id=b.style_id AND a.id=@id)", CloudHelper.BaseDB() + "_Label.dbo.tm_formlist");
            db.Execute(Sql, new { id = style_code ,code=code});
        }
        /// <summary>
        /// 款式表添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void insertstyle(DbBase db, object p)
        {
            // The properties of p become the inserted columns; this row's id is the value that
            // lines later carry as style_code.
            db.Insert("u_indepotplanstyle", p);
        }
        /// <summary>
        /// 明细表添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void insertsub(DbBase db, object p)
        {
            db.Insert("u_indepotplansub", p);
        }
        /// <summary>
        /// 主表添加
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            db.Insert("u_indepotplan", data);
        }
        /// <summary>
        /// 主表修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        public void edit(DbBase db, object data, string p)
        {
            // Updates only the header whose id equals p, with columns taken from data.
            db.Update("u_indepotplan", data, new { id = p });
        }
        /// <summary>
        /// 主表删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="reftype"></param>
        public void del(DbBase db, string id, int reftype)
        {
            // Decrements the reference count of this plan's source form (its cz_id) for the given
            // reftype. ISNULL treats a missing count as 0, so a null count becomes -1.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_indepotplan WHERE id=@id) and reftype=@reftype", new { id = id, reftype = reftype });
            // Removes the reference row once its count reaches zero or below. For example, a form
            // used by two plans goes from 2 to 1 on the first delete, then to 0 and is removed on
            // the second. Both statements find cz_id through the header row, so they have to run
            // before the header is deleted.
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_indepotplan WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_indepotplan WHERE id=@id) and reftype=@reftype
END", new { id = id, reftype = reftype });
            // Styles and lines are removed by header id, and the header itself goes last.
            db.Execute("delete from u_indepotplanstyle where code=@id", new { id = id });
            db.Execute("delete from u_indepotplansub where code=@id", new { id = id });
            db.Execute("delete from u_indepotplan where id=@id", new { id = id });
        }
        /// <summary>
        /// 主表批量删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="reftype"></param>
        public void batchdel(DbBase db, string id, int reftype)
        {
            // Each id goes through del, so counts are adjusted while the plan rows can still resolve cz_id.
            foreach (string one in id.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Trim lets input like "a, b" work, and empty entries from ",," or a trailing
                // comma are skipped, so an empty string deletes nothing.
                del(db, one.Trim(), reftype);
            }
        }
        /// <summary>
        /// 合计表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DataTable GetSummany(DbBase db, string code)
        {
            // Sums every line of one header. SUM over no rows still returns a single row of NULLs.
            // For example, lines of 2 at s_price 30 and 1 at s_price 40 give znums 3 and spsums
            // 100.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indepotplansub where code=@code", new { code = code });
        }
        /// <summary>
        /// 更新主表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void updatesummany(DbBase db, string code)
        {
            // Reading Rows[0] relies on the aggregate query always returning exactly one row.
            DataTable dt = GetSummany(db, code);

            // Property names match the header's total columns. NULL sums from a plan with no lines
            // are carried into the update as they are.
            var p = new
                {
                    znums = dt.Rows[0]["znums"],
                    spsums = dt.Rows[0]["spsums"],
                    jcsums = dt.Rows[0]["jcsums"],
                    xpsums = dt.Rows[0]["xpsums"],
                    jpsums = dt.Rows[0]["jpsums"]

                };
            // Here code is the header id and is matched against u_indepotplan.id.
            db.Update("u_indepotplan", p, new { id = code });

        }
        /// <summary>
        /// 明细表编辑
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object updates the style row and all of its lines, so it has to hold
            // only columns that exist in both tables.
            db.Update("u_indepotplanstyle", data, new { id = p });
            db.Update("u_indepotplansub", data, new { style_code = p });
        }

        /// <summary>
        /// 查询主表，返回分页数据类
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt">分页对象</param>
        /// <param name="p">传入参数</param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // WHERE 1 = 1 lets each optional filter below begin with AND.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT a.id, a.code, a.crdate FROM dbo.u_indepotplan a WHERE 1 = 1");
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states = @filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses the date column for the begin/end range: 0 is crdate, 1 is
                // chk_date and 2 is sure_date. Any other value adds no date condition, and BETWEEN
                // includes both ends.
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // Empty text adds no condition; otherwise it is matched as a substring in any of
                // five header columns.
                if (p.Get("filter_search_text").Value != "")
                {
                    sb.AppendLine(@"AND (
a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%')");
                }
            }
            if (p.CheckParameter("filter_supplier"))
            {
                // Each helper returns a subquery tied to the named column of header alias a, and
                // this code wraps it in EXISTS.
                sb.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            if (p.CheckParameter("filter_style"))
            {
                // Inside the derived table, alias a means the style row, so a.style_id refers to
                // it. In the outer WHERE, a.id refers back to the header.
                sb.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_indepotplanstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            // When system parameter P1002033 is on, a plan is listed only if one of its styles
            // belongs to a brand selected for the current user, or if it has states 0 and no style
            // rows yet.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indepotplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_indepotplan AS s1 (NOLOCK)
	    LEFT JOIN u_indepotplanstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            // PrimaryKey holds the ordering used to number rows for paging: newest crdate first,
            // then code.
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // All parameters are bound whether or not their filter clause was appended.
            db.PageExecTempTable(pt, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_user_id = p.User_Id
            });

            StringBuilder sb2 = new StringBuilder();
            // MainTempTable holds this page's ids with sys_row_number; the full header rows are
            // joined back and kept in that order. cynums is znums minus ckrk_nums, with NULLs
            // counted as 0, so 100 and 60 give 40. The inner joins drop any header with no
            // matching supplier or depot.
            sb2.AppendLine(string.Format(@"
SELECT a.*,d.ckrk_nums as cznums,ISNULL(a.znums,0)-ISNULL(d.ckrk_nums,0) AS cynums,
       b.supplierid,b.s_name AS supplier_name,c.depotid,c.s_name AS depot_name
FROM {0} AS tb2
LEFT JOIN dbo.u_indepotplan AS a on tb2.id = a.id
INNER JOIN dbo.b_supplier AS b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS d ON d.code = a.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
ORDER BY tb2.sys_row_number", pt.MainTempTable));

            pt.Data = db.Query(sb2.ToString());
            return pt;
        }
        /// <summary>
        /// 款式表查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable querystyle(DbBase db, string id)
        {
            // Returns a header's styles ordered by boxid, then style code.
            string Sql = @"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_indepotplanstyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id
ORDER BY a.boxid,b.styleid";
            return db.QueryTable(Sql, new { id = id });
        }
        /// <summary>
        /// 明细表查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        /// <returns></returns>
        public DataTable querysub(DbBase db, string style_code)
        {
            // Returns the lines of one style row, with the clothing code taken from b_clothing.
            string Sql = @"SELECT a.style_code,b.clothingid,
    --b.color_id,b.size_id,
    a.nums
FROM dbo.u_indepotplansub  a,b_clothing b
WHERE a.style_code=@style_code and a.clothing_id=b.id;";
            return db.QueryTable(Sql, new { style_code = style_code });
        }
        /// <summary>
        /// 审核校验，主要检查单子是否存在全为0的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, string id)
        {
            // Approval needs at least one line with nonzero nums. A plan with no lines, or with
            // only zero lines, throws ResultException.
            if (!db.ExistsSql("select top 1 1 from u_indepotplansub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }
        /// <summary>
        /// 审核/反审核状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject check_status(DbBase db, string id)
        {
            // Returns the id and the chk_sure and sure flags, which the caller checks before
            // changing state.
            return db.Single(@"select id,chk_sure,sure from dbo.u_indepotplan where id=@id", new { id = id });
        }
        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void edit_status(DbBase db, object data, object where)
        {
            // where is passed to Update as given, so the caller decides which headers change.
            db.Update("u_indepotplan", data, where);
        }

        //删除款式数量为0的款式
        public void DeleteInDepotPlanSubByNumsInZero(DbBase db,string id)
        {
            // First deletes zero-quantity lines of plan @id, then each style row of the plan that
            // has no lines left. The order matters because the second statement looks only at the
            // lines that remain.
            db.Execute(@"--删除数量为0的明细
DELETE a FROM u_indepotplansub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_indepotplanstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_indepotplansub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id", new { id = id });
        }
    }
}

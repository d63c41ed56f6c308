/*
 * Reads and writes shipping plans stored in three tables: a header in u_outdepotplan, style rows
 * in u_outdepotplanstyle and per-clothing quantity rows in u_outdepotplansub, where child rows
 * point to the header through code and sub rows point to their style row through style_code. Each
 * method runs its SQL on the DbBase it is given. Header totals are not kept up to date by the
 * child insert, edit or delete methods; updatesummany recomputes them from the sub rows through
 * GetSummany. Deleting a plan first lowers the u_form_ref reference count tied to the plan's
 * cz_id, then removes the child rows and the header. query builds a filtered id list, lets
 * PageExecTempTable page it into a temp table, and then joins one page back to the header and
 * lookup tables.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
	/// <summary>
	/// 发货计划
	/// </summary>
	public class DAOutDepotPlan
	{
		/// <summary>
        /// 往临时表插入款式颜色尺码数量明细
		/// </summary>
		/// <param name="db"></param>
        /// <param name="id">款式明细自增ID</param>
		/// <returns></returns>
        public string insertCrossSubdata(DbBase db, string id)
        {
            // Uses a CTE to resolve each sub row's clothing into style, color and size ids, then
            // joins style, color, size and b_looksub master data. The comma joins act as inner
            // joins, so a row is dropped if any of these lookups has no match. The derived sums
            // multiply quantity by price, for example nums 3 and x_price 50 give xpsums 150. The
            // rows go into the entity's table, and the method returns "from <TableName> as tb" for
            // the caller to build on.
            var entity = new SqlBuilderEntity(db);
            entity.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		   b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_outdepotplansub a,dbo.b_clothing b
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
            entity.Execute(new { id = id });
            return "from " + entity.TableName + " as tb";
		}

		/// <summary>
		/// 根据款式自增ID删除款式明细
		/// </summary>
        /// <param name="db"></param>
        /// <param name="style_code">款式明细自增ID</param>
		public void delsub(DbBase db, string style_code)
		{
		    //删除款式明细表
		    string sql = @"delete from u_outdepotplanstyle where id=@id;
delete from u_outdepotplansub where style_code=@id;";
            // Removes the style row by its own id and every sub row whose style_code matches it.
            // The header totals are left unchanged, so updatesummany is needed afterwards if the
            // totals must stay correct.
            db.Execute(sql, new { id = style_code });
		}

		/// <summary>
		/// 添加款式明细主表
		/// </summary>
		/// <param name="db"></param>
		/// <param name="p"></param>
		public void insertstyle(DbBase db, object p)
		{
            db.Insert("u_outdepotplanstyle", p);
		}

		/// <summary>
		/// 添加款式明细
		/// </summary>
		/// <param name="db"></param>
		/// <param name="p"></param>
		public void insertsub(DbBase db, object p)
		{
            db.Insert("u_outdepotplansub", p);
		}
        
		/// <summary>
		/// 添加
		/// </summary>
        /// <param name="db"></param>
        /// <param name="data">数据</param>
		public void add(DbBase db, object data)
		{
            db.Insert("u_outdepotplan", data);
		}

		/// <summary>
		/// 修改
		/// </summary>
        /// <param name="db"></param>
		/// <param name="data"></param>
		/// <param name="p"></param>
		public void edit(DbBase db, object data, string p)
		{
            db.Update("u_outdepotplan", data, new { id = p });
		}

		/// <summary>
		/// 删除
		/// </summary>
        /// <param name="db"></param>
        /// <param name="id">ID</param>
        /// <param name="reftype">引用类型</param>
        public void del(DbBase db, string id, int reftype)
		{
            //更新引用表
            string sql = @"UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_outdepotplan WHERE id=@id) and reftype=@reftype";
            // ISNULL turns a NULL refcount into 0 before the decrement, so a NULL count ends up as
            // -1. This and the next statement find cz_id through the plan header, so they must run
            // before the header is deleted further down.
            db.Execute(sql, new { id = id, reftype = reftype });

            // Removes the reference row once its count has dropped to zero or below. If the plan
            // has no matching reference row, the comparison is against NULL and nothing is
            // deleted.
            sql = @"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outdepotplan WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outdepotplan WHERE id=@id) and reftype=@reftype
END";
            db.Execute(sql, new { id = id, reftype = reftype });

			// Child rows are deleted before the header, and the header is deleted last so that the
			// earlier cz_id lookups still find it.
			sql = "delete from u_outdepotplanstyle where code=@id";
			db.Execute(sql, new { id = id });
			sql = "delete from u_outdepotplansub where code=@id";
			db.Execute(sql, new { id = id });
			sql = "delete from u_outdepotplan where id=@id";
			db.Execute(sql, new { id = id });
		}

		/// <summary>
		/// 批量删除类型
		/// </summary>
        /// <param name="db"></param>
		/// <param name="id"></param>
        /// <param name="reftype">引用类型</param>
		public void batchdel(DbBase db, string id, int reftype)
		{
            // Splits a comma-separated id list, skips empty entries and trims each id, for example
            // "5, 7," gives "5" and "7". Each id then goes through the same steps as del, and an
            // empty string runs nothing. Because each call binds a single value, "in (@id)" acts
            // as an equality test.
            foreach (string part in id.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
            string one = part.Trim();
            //更新引用表
            string sql = @"UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_outdepotplan WHERE id in (@id)) and reftype=@reftype";
            db.Execute(sql, new { id = one, reftype = reftype });

            sql = @"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outdepotplan WHERE id in (@id)) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outdepotplan WHERE id in (@id)) and reftype=@reftype
END";
            db.Execute(sql, new { id = one, reftype = reftype });

			sql = "delete from u_outdepotplanstyle where code in (@id)";
			db.Execute(sql, new { id = one });
			sql = "delete from u_outdepotplansub where code in (@id)";
			db.Execute(sql, new { id = one });
			sql = "delete from u_outdepotplan where id in (@id)";
			db.Execute(sql, new { id = one });
            }
		}

		/// <summary>
		/// Totals the sub rows of one plan: with rows (nums 2, s_price 100) and (nums 3, s_price
		/// 80), znums is 5 and spsums is 440. SUM without GROUP BY always returns exactly one row,
		/// and when the plan has no sub rows every column in that row is NULL.
		/// </summary>
		public System.Data.DataTable GetSummany(DbBase db, string code)
		{
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outdepotplansub where code=@code";
            return db.QueryTable(sql, new { code = code });
		}

		/// <summary>
		/// 更新表头汇总
		/// </summary>
        /// <param name="db"></param>
		/// <param name="code"></param>
		public void updatesummany(DbBase db, string code)
		{
			// Reading Rows[0] is safe because GetSummany always returns one row. For a plan with
			// no detail rows, the header totals are overwritten with NULLs.
			System.Data.DataTable dt = GetSummany(db, code);
            var data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };
            db.Update("u_outdepotplan", data, new { id = code });
		}

		/// <summary>
		/// 修改发货计划款式
		/// </summary>
        /// <param name="db"></param>
        /// <param name="data">发货计划款式数据</param>
		/// <param name="p">代码</param>
		public void editsub(DbBase db, object data, string p)
		{
            // The same data object updates the style row by id and every sub row under it by
            // style_code, so its properties must be columns that exist in both tables.
            db.Update("u_outdepotplanstyle", data, new { id = p });

            db.Update("u_outdepotplansub", data, new { style_code = p });
		}

        /// <summary>
        /// 查询发货计划
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
			StringBuilder strsql=new StringBuilder();
			// "WHERE 1=1" lets every optional filter below begin with "and".
			strsql.AppendLine(@"SELECT a.id,a.code,a.crdate FROM dbo.u_outdepotplan a WHERE 1=1");

            #region 过滤条件
            if (p.CheckParameter("filter_states"))
                strsql.AppendLine("and a.states=@filter_states");

            if (p.CheckParameter("filter_date"))
            {
                // A filter_date of 0 filters on creation date, 1 on check date and 2 on confirm
                // date. Any other value adds no date condition.
                if (p.Get("filter_date").Value == "0")
                {
                    strsql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "1")
                {
                    strsql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "2")
                {
                    strsql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search text adds no condition. Otherwise the text is matched as a
                // substring against code, cz_code, bill, comment and selltype.
                if (p.Get("filter_search_text").Value != "")
                {
                    strsql.AppendLine(" and (\r\na.code like '%'+@filter_search_text+'%'\r\nor a.cz_code like '%'+@filter_search_text+'%'\r\nor a.bill like '%'+@filter_search_text+'%'\r\nor a.comment like '%'+@filter_search_text+'%'\r\nor a.selltype like '%'+@filter_search_text+'%')");
                }
            }

            if (p.CheckParameter("filter_supplier"))
            {
                strsql.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            if (p.CheckParameter("filter_setdpt"))
            {
                strsql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.depot_id"));
            }
            if (p.CheckParameter("filter_style"))
            {
                // Keeps only plans that have at least one style row matching the style filter.
                strsql.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_outdepotplanstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            //是否过滤品牌权限
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // A plan passes if any of its style rows has a style whose brand the user has
                // selected. A plan also passes if its states is 0 and the LEFT JOIN finds no style
                // rows for it, so new empty plans stay visible.
                strsql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outdepotplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outdepotplan AS s1 (NOLOCK)
	    LEFT JOIN u_outdepotplanstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            #endregion

			// pt.Sql supplies only the ids to page, and PrimaryKey sets the paging order: newest
			// crdate first, then code.
			pt.Sql = strsql.ToString();
			pt.PrimaryKey = "crdate desc,code";
			db.PageExecTempTable(pt, new { 
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_user_id = Convert.ToString(p.User_Id)
            });

            StringBuilder q = new StringBuilder();
            // Joins the page's ids back to the full header in sys_row_number order. The LEFT JOINs
            // keep plans that have no supplier, depot or reference row. cynums treats NULLs as 0,
            // for example znums 10 and cktc_nums 4 give 6.
            q.AppendLine(string.Format(@"
SELECT a.*,ufr.cktc_nums AS cznums,ISNULL(a.znums,0)-ISNULL(ufr.cktc_nums,0) AS cynums,b.supplierid,b.s_name AS supplier_name,c.depotid,c.s_name AS depot_name,f.wms_name
FROM {0} AS tb2
LEFT JOIN dbo.u_outdepotplan AS a on tb2.id = a.id
LEFT JOIN dbo.b_supplier b ON a.supplier_id=b.id
LEFT JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code = a.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            pt.Data = db.Query(q.ToString(), null);
            return pt;
        }


		/// <summary>
		/// 查询发货计划款式
		/// </summary>
        /// <param name="db"></param>
		/// <param name="id">code</param>
		/// <returns></returns>
		public System.Data.DataTable querystyle(DbBase db, string id)
		{
			// Style rows whose style_id has no b_style row are dropped by the inner join. The rest
			// are ordered by box and then by style code.
			string strsql=@"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_outdepotplanstyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id
ORDER BY a.boxid,b.styleid";
            return db.QueryTable(strsql, new { id = id });
		}

		/// <summary>
		/// 查询发货计划明细
		/// </summary>
        /// <param name="db"></param>
		/// <param name="style_code">style_code</param>
		/// <returns></returns>
		public System.Data.DataTable querysub(DbBase db, string style_code)
		{
			// Returns the quantity rows of one style row, with the clothing code taken from
			// b_clothing.
			string strsql=@"SELECT a.style_code,b.clothingid,
    --b.color_id,b.size_id,
    a.nums
FROM dbo.u_outdepotplansub  a,b_clothing b 
WHERE a.style_code=@style_code and a.clothing_id=b.id";

            return db.QueryTable(strsql, new { style_code = style_code });
		}

        /// <summary>
        /// 判断单据是否有明细，无明细不允许审核
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">代码</param>
        public void check_chksure(DbBase db, string id)
        {
            // Approval needs at least one sub row with a nonzero quantity. Otherwise a
            // ResultException is raised with the user-facing message.
            if (!db.ExistsSql("select top 1 1 from u_outdepotplansub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// 查询单据审核状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">代码</param>
        public DbObject check_status(DbBase db, string id)
        {
            // Returns the id and the two approval flags so callers can check the plan's state
            // before changing it.
            return db.Single("select id,chk_sure,sure from dbo.u_outdepotplan where id=@id", new { id = id});
        }

        public void edit_status(DbBase db,object data,object where) {
            // The caller supplies both the new column values and the where object, so the rows
            // affected depend entirely on that object.
            db.Update("u_outdepotplan", data, where);
        }

		/// <summary>
		/// 删除数量为0的明细
		/// </summary>
		/// <param name="db"></param>
		/// <param name="id"></param>
		public void DeleteOutDepotPlanSubByNumsInZero(DbBase db, string id)
		{
            // Zero-quantity sub rows are deleted first, and then any style row of the plan that
            // has no sub rows left. If the order were reversed, a style whose only rows had zero
            // quantity would survive as an empty style row.
            string sql = @"--删除数量为0的明细
DELETE a FROM u_outdepotplansub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_outdepotplanstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_outdepotplansub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id";
			db.Execute(sql, new { id = id });
		}

	}
}

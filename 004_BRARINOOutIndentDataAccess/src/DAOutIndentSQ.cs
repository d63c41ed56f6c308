/*
 * Reads and writes return application bills. Each header sits in u_outindentsq, its per-style rows
 * in u_outindentsqstyle, and its per-SKU lines in u_outindentsqsub, all tied to the header id
 * through code. Two paging queries build SQL text step by step from CloudParamEntity filters. They
 * join approval, dispatch and receipt totals from the check, set and ref tables, then pass every
 * parameter value to PageQuery in one object. Other methods add, edit and delete headers and
 * details, recompute header totals from the lines, prune zero-quantity lines with their emptied
 * style rows, and clear barcode list rows. Two methods fill a temporary table through
 * SqlBuilderEntity and hand its name back.
 */
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

/********************** 退货申请单 **********************/
namespace BRARINO.OutIndent.DataAccess
{
    /// <summary>
    /// Holds no fields; each method runs its statements on the DbBase or DbFactory passed in.
    /// </summary>
    public class DAOutIndentSQ
    {
        /// <summary>
        /// 退货申请单打印子查询
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            SqlBuilderEntity p = new SqlBuilderEntity(db);
            // The WITH block maps each line of bill @id to its style, color and size ids through
            // b_clothing. The outer SELECT adds style, color, size order and brand names, and the
            // comma joins drop any line lacking a match in b_style, b_color, b_size or b_looksub.
            // Amounts are quantity times unit value, e.g. nums 3 and x_price 100 give xpsums 300.
            p.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_outindentsqsub a,dbo.b_clothing b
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
    b.x_price AS style_xprice,
    a.comment AS bill_style_comment
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            // Binds the bill id as @id.
            p.Execute(new
            {
                id = id
            });
            // Returns a FROM clause over p.TableName aliased tb, so a caller can put its own
            // SELECT list in front of it.
            return "from " + p.TableName + " as tb";
        }
        /// <summary>
        /// 查询款式主表
        /// </summary>
        /// <param name="id">代码</param>
        public DataTable querystyle(DbBase db, string id)
        {
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_outindentsqstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            // Rows come back ordered by boxid, then by style code.
            return db.QueryTable(sql, new { id = id });
        }
        /// <summary>
        /// 查询款式明细
        /// </summary>
        /// <param name="style_code">编号</param>
        public DataTable querysub(DbBase db, string style_code)
        {
            string sql = @"SELECT   a.style_code ,b.clothingid,
                                    --b.color_id ,
                                    --b.size_id ,
                                    a.nums
                            FROM    dbo.u_outindentsqsub a ,b_clothing b
                            WHERE   a.style_code = @style_code and a.clothing_id=b.id;";
            // Filters by style_code, the id of a u_outindentsqstyle row rather than a bill code,
            // and returns each line's clothingid and quantity.
            return db.QueryTable(sql, new { style_code = style_code });
        }
        /// <summary>
        /// 分页查询全部
        /// </summary>
        /// <param name="pt">分页操作</param>
        /// <param name="outindentchk">是否存在退发申请单</param>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p, int outindentchk)
        {
            StringBuilder sb = new StringBuilder();
            // The two b_depot INNER JOINs keep only bills whose sending and receiving depots both
            // exist. The grouped derived tables g and h total approval, dispatch and receipt
            // quantities per application id (cz_id). ISNULL turns a missing total into 0, so a
            // bill with znums 10 and no approval row shows spcynums 10.
            sb.AppendLine(@"
SELECT  a.*,f.wms_name,
		b.depotid AS setdepotid,
		b.s_name AS setdepot_name,
		c.depotid AS depotid ,
		c.s_name AS depot_name,
		d.thsp_nums AS spnums,--审批数量
        g.spsums chk_spsums, --审核金额
		(a.znums-isnull(d.thsp_nums,0)) AS spcynums, --审批差异
		g.thfc_nums AS tfnums,--发货数量
		(a.znums-isnull(g.thfc_nums,0)) AS tfcynums, --退发差异
		h.thsh_nums AS tsnums,--收货数量		
		(a.znums-isnull(h.thsh_nums,0)) AS tscynums,  --退收差异
		g.sp_name,  --审批人
		g.sp_date   --审批时间
        ,mer.merchantid,mer.s_name merchant_name
FROM dbo.u_outindentsq a
    INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
    INNER JOIN dbo.b_depot c ON a.depot_id = c.id
    Left join  dbo.b_merchant mer on a.setmerchant_id=mer.id 
    LEFT JOIN dbo.u_form_refsub d ON a.id = d.code
    LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
    --退发
    LEFT JOIN (
		SELECT t1.cz_id,MAX(t1.sure_name) AS sp_name,MAX(t1.sure_date) AS sp_date,SUM(t1.znums) AS chk_nums,SUM(t2.thfc_nums) AS thfc_nums,SUM(t1.spsums)spsums
		FROM dbo.u_outindentchk t1
		LEFT JOIN dbo.u_form_refsub t2 ON t1.id=t2.code
		GROUP BY t1.cz_id
    ) g ON g.cz_id=a.id
    --退收 
    LEFT JOIN (
		SELECT t1.cz_id,SUM(t2.znums) AS set_nums,SUM(t3.thsh_nums) AS thsh_nums
		FROM dbo.u_outindentchk t1
		INNER JOIN dbo.u_outindentset t2 ON t1.id=t2.cz_id
		INNER JOIN dbo.u_form_refsub t3 ON t2.id=t3.code
		GROUP BY t1.cz_id
    ) h ON h.cz_id=a.id
    --收货
    LEFT JOIN (
		SELECT sub.cz_id,SUM(sub.znums) AS get_nums FROM (
			SELECT DISTINCT t1.cz_id,t3.id,t3.znums
			FROM dbo.u_outindentchk t1
			INNER JOIN u_outindentset t2 ON t1.id=t2.cz_id
			INNER JOIN u_outindent t3 ON t2.id=t3.cz_id
		) as sub
		GROUP BY sub.cz_id
    ) i ON i.cz_id=a.id
WHERE a.d_type = @d_type");
            //按状态查询
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the column for the inclusive BETWEEN range: 0 creation date, 1
                // chk_date, 2 sure_date. Any other value adds no date condition.
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                else if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                else if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // Head office users always get both depot conditions. GetSetdpt and GetGetdpt receive
            // 1 as first argument when the matching filter was supplied and 0 otherwise.
            if (p.UserType == EnumUserType.总部)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.CheckParameter("filter_getdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            // Distribution-side users are checked with CheckSetdpt instead of CheckParameter. They
            // see only bills whose sending depot sits under @parent_id while the receiving depot
            // has a different parent. Other user types get no depot condition in this method.
            if (p.UserType == EnumUserType.配货方)
            {
                if (p.CheckSetdpt("filter_setdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                sb.AppendLine("AND b.parentid != c.parentid and b.parentid = @parent_id");
            }
            if (p.CheckParameter("filter_style"))
            {
                // A bill matches when any of its style rows passes the style filter. The inner
                // alias a is local to its derived table, so code=a.id refers to the outer bill.
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_outindentsqstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                string search_text = p.Get("filter_search_text").Value;
                // Blank or whitespace-only text adds no condition.
                if (!string.IsNullOrWhiteSpace(search_text))
                {
                    // With filter_search_code the text must equal the code or bill exactly.
                    // Otherwise it is matched as a substring across depot ids and names, code,
                    // comment, cz_code, bill and selltype.
                    if (p.CheckParameter("filter_search_code"))
                    {
                        sb.AppendLine(" and (a.code = @filter_search_text or a.bill=@filter_search_text)");
                    }
                    else
                    {
                        sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
                    }
                }
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                // @cr_user is bound to p.UserId, so only bills whose cr_user equals that value
                // remain.
                sb.AppendLine(" and a.cr_user = @cr_user");
            }
            //品牌过滤
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // With system flag P1002033 on, a bill passes if any of its style rows has a brand
                // selected for @brand_user_id, or if it has states 0 and no style rows at all. An
                // empty new draft stays visible, while a bill holding only unselected brands drops
                // out.
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsqstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @brand_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentsq AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsqstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = sb.ToString();
            // Sort text handed to PageQuery with the SQL: newest crdate first, then code.
            pt.PrimaryKey = "crdate desc,code";
            // Every value is supplied whether or not its filter was appended, so the SQL text
            // alone decides which are used. d_type comes from filter_d_type.
            return db.PageQuery(pt, new
            {
                d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parent_id = p.Parent_Id,
                cr_user = p.UserId,
                brand_user_id = p.User_Id
            });
        }
        /// <summary>
        /// 读取单条
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            // Returns the full header row for one id.
            return db.QueryItem("select * from u_outindentsq where id = @id", new { id = id });
        }
        /// <summary>
        /// 分页查询全部
        /// </summary>
        /// <param name="pt">分页操作</param>
        /// <param name="outindentchk">是否存在退发申请单</param>
        public DbPageTable queryMerchant(DbBase db, DbPageTable pt, CloudParamEntity p, int outindentchk)
        {
            StringBuilder sb = new StringBuilder();
            // Same base as query, but both depots are LEFT JOINed and the difference columns skip
            // ISNULL. A bill without an approval, dispatch or receipt total therefore gets NULL in
            // that column rather than its full znums.
            sb.AppendLine(@"
SELECT  a.*,f.wms_name,
		b.depotid AS setdepotid,
		b.s_name AS setdepot_name,
		c.depotid AS depotid ,
		c.s_name AS depot_name,
		d.thsp_nums AS spnums,--审批数量
        g.spsums chk_spsums, --审批金额
		(a.znums-d.thsp_nums) AS spcynums, --审批差异
		g.thfc_nums AS tfnums,--发货数量
		(a.znums-g.thfc_nums) AS tfcynums, --退发差异
		h.thsh_nums AS tsnums,--收货数量		
		(a.znums-h.thsh_nums) AS tscynums,  --退收差异
		g.sp_name,  --审批人
		g.sp_date   --审批时间
       ,mer.merchantid,mer.s_name merchant_name
FROM dbo.u_outindentsq a
    LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id
    LEFT JOIN dbo.b_depot c ON a.depot_id = c.id
    LEFT JOIN dbo.u_form_refsub d ON a.id = d.code
    Left join  dbo.b_merchant mer on a.setmerchant_id=mer.id 
    LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
    --退发
    LEFT JOIN (
		SELECT t1.cz_id,MAX(t1.sure_name) AS sp_name,MAX(t1.sure_date) AS sp_date,SUM(t1.znums) AS chk_nums,SUM(t2.thfc_nums) AS thfc_nums,SUM(t1.spsums)spsums
		FROM dbo.u_outindentchk t1
		LEFT JOIN dbo.u_form_refsub t2 ON t1.id=t2.code
		GROUP BY t1.cz_id
    ) g ON g.cz_id=a.id
    --退收
    LEFT JOIN (
		SELECT t1.cz_id,SUM(t2.znums) AS set_nums,SUM(t3.thsh_nums) AS thsh_nums
		FROM dbo.u_outindentchk t1
		INNER JOIN dbo.u_outindentset t2 ON t1.id=t2.cz_id
		INNER JOIN dbo.u_form_refsub t3 ON t2.id=t3.code
		GROUP BY t1.cz_id
    ) h ON h.cz_id=a.id
    --收货
    LEFT JOIN (
		SELECT sub.cz_id,SUM(sub.znums) AS get_nums FROM (
			SELECT DISTINCT t1.cz_id,t3.id,t3.znums
			FROM dbo.u_outindentchk t1
			INNER JOIN u_outindentset t2 ON t1.id=t2.cz_id
			INNER JOIN u_outindent t3 ON t2.id=t3.cz_id
		) as sub
		GROUP BY sub.cz_id
    ) i ON i.cz_id=a.id
WHERE a.d_type = @d_type");
            //按状态查询
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                else if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                else if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // Unlike query, depot conditions here apply to every user type.
            if (p.CheckParameter("filter_setdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }
            if (p.UserType == EnumUserType.配货方)
            {
                // Distribution-side users see only bills whose sending and receiving depots share
                // the parent @parentid.
                sb.AppendLine("AND b.parentid = c.parentid and b.parentid = @parentid");
            }
            if (p.CheckParameter("filter_style"))
            {
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_outindentsqstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // Blank text is not skipped here and there is no exact-code mode; the text is
                // always matched as a substring.
                sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
            }
            //品牌过滤
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentsqstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @brand_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentsq AS s1 (NOLOCK)
	    LEFT JOIN u_outindentsqstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            //单据过滤
            if (p.CheckParameter("filter_cr_user"))
            {
                // Same creator restriction as query, bound to p.UserId.
                sb.AppendLine("and a.cr_user=@cr_user");
            }
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // The parent id is bound as @parentid, the name used by the distribution-side
            // condition above.
            return db.PageQuery(pt, new
            {
                d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parentid = p.Parent_Id,
                cr_user = p.UserId,
                brand_user_id = p.User_Id
            });
        }
        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="data">类型实体数据</param>
        public void add(DbBase db, object data)
        {
            db.Insert("u_outindentsq", data);
        }
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="data">类型实体数据</param>
        public void edit(DbBase db, object data, string p)
        {
            // Updates the header whose id equals p with the columns carried by data.
            db.Update("u_outindentsq", data, new { id = p });
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id">编号id</param>
        public void del(DbBase db, string id)
        {
            // Removes the bill's style rows and lines, both keyed by code, before the header row
            // keyed by id.
            db.Execute("delete from u_outindentsqstyle where code=@id", new { id = id });
            db.Execute("delete from u_outindentsqsub where code=@id", new { id = id });
            db.Execute("delete from u_outindentsq where id=@id", new { id = id });
        }

        public DataTable GetSummany(DbBase db, string code)
        {
            // An aggregate without GROUP BY always yields one row, holding NULLs when the bill has
            // no lines. Lines of 2 at s_price 50 and 1 at 80 give znums 3 and spsums 180.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,"
    + "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentsqsub where code=@code", new
    {
        code = code
    });
        }

        public void updatesummany(DbBase db, string code)
        {
            // The summary always has one row, so Rows[0] exists. Its five totals are copied onto
            // the header whose id equals code, and a bill with no lines gets DBNull totals.
            DataTable dt = GetSummany(db, code);
            var data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };
            db.Update("u_outindentsq", data, new
            {
                id = code
            });
        }

        public void deltmid(DbBase db, string code)
        {
            SqlBuilderEntity p = new SqlBuilderEntity(db);
            // Drops any #temp left earlier in the session. It then collects barcode list rows for
            // the bill whose clothing_id no longer appears among its lines and deletes them. If
            // any line had a NULL clothing_id, NOT IN would match nothing and no rows would be
            // removed.
            p.AppendLine(@"
if object_id('tempdb..#temp')<>0 drop table #temp;
select id into #temp from  @@dblabel.dbo.tm_formlist  where clothing_id not in (
select clothing_id from u_outindentsqsub  where code=@code
) and code=@code

delete from  @@dblabel.dbo.tm_formlist where id in (select id from #temp) 
");
            p.Execute(new { code = code });
        }
        /// <summary>
        /// 删除款式明细
        /// </summary>
        /// <param name="style_code">编号</param>
        public void delsub(DbBase db, string style_code)
        {
            // style_code is a u_outindentsqstyle id. Both the style row and every line pointing to
            // it through style_code are deleted.
            string sql = @"delete from u_outindentsqstyle where id=@id;
delete from u_outindentsqsub where style_code=@id;";
            db.Execute(sql, new { id = style_code });
        }
        /// <summary>
        ///  删除条码
        /// </summary>
        public void delformlist(DbBase db, string style_code, string code)
        {
            // Deletes barcode list rows of bill code whose clothing belongs to the style of style
            // row @id. The table lives in the database named by CloudHelper.BaseDB() plus _Label.
            string sql = string.Format("DELETE FROM {0} WHERE code=@code AND clothing_id IN("
                + "SELECT b.id FROM dbo.u_outindentsqstyle a,dbo.b_clothing b "
                + "WHERE a.style_id=b.style_id AND a.id=@id)", CloudHelper.BaseDB() + "_Label.dbo.tm_formlist");
            db.Execute(sql, new
            {
                id = style_code,
                code = code
            });
        }
        /// <summary>
        /// 修改款式
        /// </summary>
        /// <param name="data">类型实体数据</param>
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object updates the style row with id p and every line whose style_code
            // is p.
            db.Update("u_outindentsqstyle", data, new { id = p });
            db.Update("u_outindentsqsub", data, new { style_code = p });
        }
        /// <summary>
        /// 检查单据是否能够审核
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            // Approval needs at least one line with nonzero quantity. A bill whose lines are all
            // 0, or that has none, throws ResultException saying no details were entered, so
            // approval is not allowed.
            if (!db.ExistsSql("select top 1 1 from u_outindentsqsub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        public DbObject check_status(DbBase db, string id)
        {
            // Returns the id and the chk_sure, sure and ov_sure flags of one header.
            return db.Single("select id,chk_sure,sure,ov_sure from u_outindentsq where id=@id", new { id = id });
        }

        public void edit_status(DbBase db, object data, object where)
        {
            // Unlike edit, the caller supplies the whole where object.
            db.Update("u_outindentsq", data, where);
        }


        public bool CheckOutindentchkUse(DbBase db, string id)
        {
            // True when any u_outindentchk row points at this application through cz_id.
            return db.ExistsSql("SELECT 1 FROM dbo.u_outindentchk a WHERE a.cz_id=@id", new
            {
                id = id
            });
        }

        public void DeleteOutIndentSQSubByNumsInZero(DbBase db, string id)
        {
            // Order matters. Lines with nums 0 go first, then style rows of this bill left with no
            // line. A style whose two lines both had 0 is removed, while a style with one line of
            // 5 stays.
            string sql = @"--删除数量为0的明细 
DELETE a FROM u_outindentsqsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_outindentsqstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_outindentsqsub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id";
            db.Execute(sql, new { id = id });
        }

        public void FixedForbidSKU(DbFactory db, string id, string tablename, string styletablename, string subtablename, string tmptablename)
        {
            SqlBuilderEntity p = new SqlBuilderEntity(db);
            // Deletes lines of bill @code from subtablename whose clothing_id is listed in
            // tmptablename.
            p.AppendLine(string.Format(@"
delete a from {2} a where a.code=@code and a.clothing_id in(select aa.clothing_id from {3} aa)
", tablename, styletablename, subtablename, tmptablename));
            p.Execute(new
            {
                code = id
            });
        }

        public void DeleteSubByNumsInZero(DbBase db, string id, string styletablename, string subtablename)
        {
            // Same two-step pruning as DeleteOutIndentSQSubByNumsInZero, with {0} the style table
            // and {1} the line table, so the line deletion still runs first.
            string sql = string.Format(@"
--删除数量为0的明细
DELETE a FROM {1} a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM {0} a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM {1} t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id", styletablename, subtablename);
            db.Execute(sql, new
            {
                id = id
            });
        }

        public string CreateTMP(DbFactory db,string fields_type)
        {
            SqlBuilderEntity p = new SqlBuilderEntity(db);
            // fields_type is inserted verbatim as the column definitions. #tmp starts empty, so
            // SELECT INTO gives @@temptable those columns and no rows.
            p.Sql.AppendLine(string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    {0}
)

SELECT *
INTO @@temptable
FROM #tmp
",fields_type));
            p.Execute(new { });
            // Returns the table name SqlBuilderEntity reports after running the statement.
            return p.TableName;
        }
    }
}

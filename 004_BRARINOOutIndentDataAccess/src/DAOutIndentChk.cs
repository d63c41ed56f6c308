/*
 * Reads and writes outbound check bills: a header row in u_outindentchk, style rows in
 * u_outindentchkstyle and item rows in u_outindentchksub, all tied to the header id through their
 * code column. Each method runs its SQL on the database handle the caller passes in, so grouping
 * several calls into one transaction is up to the caller. Some methods fill a builder table
 * through SqlBuilderEntity and return its name instead of rows, for use in later queries.
 * setOutindentchk returns such a table with clothing_id and nums columns, which is the shape
 * GetSetRepotGet expects in its table argument. Deletes adjust reference counts in u_form_ref
 * before any bill rows are removed.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace BRARINO.OutIndent.DataAccess
{
    /// <summary>
    /// 出库明细-数据访问
    /// </summary>
    public class DAOutIndentChk
    {
        /// <summary>
        /// 打印数据源
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string insertCrossSubdata(DbBase db, string id)
        {
            // The CTE resolves each item's style, color and size ids through b_clothing. The outer
            // select then adds style, color, size and brand details. Both steps use inner joins,
            // so an item with no matching clothing, style, color, size or b_looksub brand row is
            // left out of the print data.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_outindentchksub a,dbo.b_clothing b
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
            // The rows are written into the builder's table named by the @@temptable target. For
            // example, an item with nums 3 and x_price 100 gets xpsums 300.
            sb.Execute(new { id = id });

            // Returns a FROM fragment with alias tb rather than rows, so the caller can put its
            // own select list in front of the filled table.
            return string.Format("from {0} as tb", sb.TableName);
        }

        public DataTable querystyle(DbBase db, string id)
        {
            // Ordering by boxid and then style code keeps the styles of one box together.
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_outindentchkstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            DataTable dt = db.QueryTable(sql, new { id = id });
            return dt;
        }
        public DataTable querysub(DbBase db, string style_code)
        {
            // Filters on style_code, so only the items under one style row are returned. They
            // carry the clothing code from b_clothing rather than the internal clothing id.
            string sql = @"SELECT   a.style_code ,b.clothingid,
                                    --b.color_id ,
                                    --b.size_id ,
                                    a.nums
                            FROM    dbo.u_outindentchksub a,b_clothing b 
                            WHERE   a.style_code = @style_code and a.clothing_id=b.id;";
            return db.QueryTable(sql, new { style_code = style_code });
        }

        /// <summary>
        /// 取一页数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The WHERE starts as 1=1 so every optional filter below can be appended as "and ..."
            // without tracking whether it is the first condition.
            StringBuilder sql = new StringBuilder();
            // fhcynums is the bill's znums minus the quantity recorded in u_form_refsub, with a
            // missing row treated as 0. For example, znums 10 with no refsub row gives fhnums NULL
            // and fhcynums 10.
            sql.AppendLine(@"SELECT d.thfc_nums AS fhnums,(a.znums - ISNULL(d.thfc_nums,0)) AS fhcynums,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,a.*, mer.merchantid,mer.s_name merchant_name
FROM dbo.u_outindentchk a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
Left join  dbo.b_merchant mer on a.setmerchant_id=mer.id 
LEFT JOIN dbo.u_form_refsub d ON a.id = d.code
WHERE 1=1");

            if (p.CheckParameter("filter_dtype"))
            {
                //筛选:单据类型	
                sql.AppendLine("and a.d_type=@filter_dtype");
            }
            if (p.CheckParameter("filter_states"))
            {
                //筛选:状态
                sql.AppendLine("and a.states=@filter_states");
            }

            // The value of filter_date picks which date column the range applies to: 0 uses
            // crdate, 1 uses chk_date, 2 uses sure_date. Any other value adds no date condition.
            // BETWEEN includes both end dates.
            if (p.CheckParameter("filter_date"))
            {
                //筛选:日期类别
                if (p.Get("filter_date").Value == "0")
                {
                    //筛选:日期范围
                    sql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    //筛选:日期范围
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    //筛选:日期范围
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }

            }
            if (p.CheckParameter("filter_search_text"))
            {
                //文本框查询
                string sValue = p.Get("filter_search_text").Value;
                // A blank or whitespace-only search text adds no condition, even when the
                // parameter is present.
                if (!string.IsNullOrWhiteSpace(sValue))
                {
                    // If filter_search_code is present, the text must equal the bill code or
                    // cz_code exactly. Otherwise it is matched as a substring against depot codes
                    // and names, the bill code, cz_code, comment, bill and selltype.
                    if (p.CheckParameter("filter_search_code"))
                    {
                        sql.AppendLine(" and(a.code = @filter_search_text or a.cz_code = @filter_search_text)");
                    }
                    else
                    {
                        sql.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
                    }
                }

            }

            //筛选:厂家信息
            if (p.CheckParameter("filter_merchant"))
            {
                // GetMerchant returns subquery text that is wrapped in exists(...) and correlated
                // on a.merchant_id.
                sql.AppendFormat(" and exists({0})", p.GetMerchant(1, "a.merchant_id"));
            }

            //总部用户
            if (p.UserType == EnumUserType.Central)
            {
                //筛选:发货机构信息
                if (p.CheckParameter("filter_setdpt"))
                {
                    // For central users an exists condition is always added for both the sending
                    // and the receiving depot. The first argument is 1 when the matching filter
                    // parameter is present and 0 when it is not.
                    sql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }

                //筛选:收货机构信息
                if (p.CheckParameter("filter_getdpt"))
                {
                    sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }

            }

            //机构用户
            if (p.UserType == EnumUserType.Organ)
            {

                #region 权限限制
                //筛选:机构信息
                sql.AppendFormat(" AND C.[d_type] NOT IN (0,1) ");
                //筛选:我的单据
                if (p.MenuId == 3001014)
                {
                    // For menu 3001014 the sending and receiving depots must share one parentid,
                    // and that parent must equal the user's Parent_Id. This adds to the
                    // receiving-depot d_type exclusion just before it.
                    sql.AppendLine(" and b.parentid = c.parentid and b.parentid = @parentid");
                }

                if (p.CheckParameter("filter_depot"))
                {
                    // Organ users are always limited through GetDepot on the sending depot. The
                    // first argument is 1 when filter_depot is present and 0 when it is not.
                    sql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.setdepot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.setdepot_id"));
                }

                #endregion
            }

            // Inside the derived table b, alias a names the style table. The outer code=a.id
            // therefore correlates to the bill, keeping bills that have at least one style row
            // matching GetStyle.
            if (p.CheckParameter("filter_style"))
            {
                //筛选:款式信息条件
                sql.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_outindentchkstyle a WHERE exists({0})) b WHERE code=a.id)"
                               , p.GetStyle(1, "a.style_id"));
            }

            #region 筛选"不显示0品牌单据"
            // When system parameter P1002033 is true, a bill is kept if it has a style whose brand
            // is selected for the current user in plat_user_brand. A bill with states 0 and no
            // style rows at all is also kept.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentchkstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @cur_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindentchk AS s1 (NOLOCK)
	    LEFT JOIN u_outindentchkstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            #endregion

            if (p.CheckParameter("filter_cr_user"))
            {
                // The value bound to @cr_user is p.UserId, not the value of filter_cr_user.
                sql.AppendLine(" and a.cr_user = @cr_user");
            }

            pt.Sql = sql.ToString();
            // Handed to the pager as its key expression: crdate descending, then code.
            pt.PrimaryKey = "crdate desc,code";
            // Every parameter is bound whichever filters were appended. The SQL refers only to the
            // ones it contains.
            DbPageTable dt = db.PageQuery(pt, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_dtype = p.Get("filter_dtype").ToInt32(),
                parentid = p.Parent_Id,
                cur_user_id = p.User_Id,
                cr_user = p.UserId
            });
            return dt;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            // The column names come from the members of data.
            db.Insert("u_outindentchk", data);
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        public void edit(DbBase db, object data, string p)
        {
            // Updates only the header whose id equals p.
            db.Update("u_outindentchk", data, new { id = p });
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void del(DbBase db, string id, int reftype)
        {
            // The source bill is found through this bill's cz_id, and its u_form_ref count for the
            // given reftype is lowered by one. A NULL count is treated as 0, so it becomes -1.
            // This must run while the header still exists, because the lookup reads cz_id from it.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_outindentchk WHERE id=@id) and reftype=@reftype", new { id = id, reftype = reftype });
            // Removes the reference row once its count is zero or below, again finding it through
            // the header that has not yet been deleted.
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outindentchk WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_outindentchk WHERE id=@id) and reftype=@reftype
END", new { id = id, reftype = reftype });
            // Style and item rows are deleted before the header they point to.
            db.Execute("delete from u_outindentchkstyle where code=@id", new { id = id });
            db.Execute("delete from u_outindentchksub where code=@id", new { id = id });
            db.Execute("delete from u_outindentchk where id=@id", new { id = id });
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void batchdel(DbBase db, string id, int reftype)
        {
            // All ids are bound as one comma-separated parameter and each id is matched as a whole
            // entry of that list.
            id = JoinIdList(id);
            // Each source's count is lowered by the number of listed bills that reference it. For
            // example, ids "5,6" both with cz_id 9 lower the count of 9 by 2. Wrapping both sides
            // in commas means id 1 does not match inside 12.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-(SELECT COUNT(*) FROM dbo.u_outindentchk t WHERE t.cz_id=u_form_ref.code AND CHARINDEX(',' + CAST(t.id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0) WHERE reftype=@reftype AND code IN (SELECT cz_id FROM dbo.u_outindentchk WHERE CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0)", new { id = id, reftype = reftype });
            // Reference rows that dropped to zero or below are removed. The header rows are still
            // present, so the cz_id lookup works.
            db.Execute(@"IF EXISTS(SELECT 1 FROM u_form_ref WHERE code IN (SELECT cz_id FROM dbo.u_outindentchk WHERE CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0) and reftype=@reftype and refcount<=0)
BEGIN
	DELETE FROM u_form_ref WHERE code IN (SELECT cz_id FROM dbo.u_outindentchk WHERE CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0) and reftype=@reftype and refcount<=0
END", new { id = id, reftype = reftype });
            // Children go first, then headers, using the same whole-entry list match.
            db.Execute("delete from u_outindentchkstyle where CHARINDEX(',' + CAST(code AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new { id = id });
            db.Execute("delete from u_outindentchksub where CHARINDEX(',' + CAST(code AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new { id = id });
            db.Execute("delete from u_outindentchk where CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new { id = id });
        }

        /// <summary>
        /// 总数量金额汇总
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DataTable GetSummany(DbBase db, string code)
        {
            // Without GROUP BY this aggregate always returns exactly one row. A bill with no items
            // gives NULL in every column.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentchksub where code=@code", new { code = code });
        }

        /// <summary>
        /// 修改汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void updatesummany(DbBase db, string code)
        {
            // Rows[0] always exists because of the single-row aggregate.
            DataTable dt = GetSummany(db, code);
            // Copies the five totals onto the header. With no items they are DBNull values.
            var data = new { znums = dt.Rows[0]["znums"], spsums = dt.Rows[0]["spsums"], jcsums = dt.Rows[0]["jcsums"], xpsums = dt.Rows[0]["xpsums"], jpsums = dt.Rows[0]["jpsums"] };
            db.Update("u_outindentchk", data, new { id = code });
        }

        /// <summary>
        /// 删除款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        public void delsub(DbBase db, string style_code)
        {
            // The one parameter is the style row's id. It also matches the style_code of that
            // row's items, so the style row and all its items are removed together.
            string sql = @"delete from u_outindentchkstyle where id=@id;
delete from u_outindentchksub where style_code=@id;";
            db.Execute(sql, new { id = style_code });
        }
        /// <summary>
        /// 修改款式编码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object is applied to the style row and to every item under it, so each
            // column it names must exist in both tables.
            db.Update("u_outindentchkstyle", data, new { id = p });
            db.Update("u_outindentchksub", data, new { style_code = p });
        }

        /// <summary>
        /// 检查是否允许审核
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, string id)
        {
            // Approval needs at least one item with a nonzero quantity. Items that exist but all
            // have nums 0 still cause the exception.
            if (!db.ExistsSql(@"select top 1 1 from u_outindentchksub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject check_status(DbBase db, string id)
        {
            // Returns only id, chk_sure and sure, so the caller can check the approval and
            // confirmation state before changing it.
            return db.Single(@"select id,chk_sure,sure from u_outindentchk where id=@id", new { id = id });
        }

        /// <summary>
        /// 审核 弃审 出库 取消出库
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void edit_status(DbBase db, object data, object where)
        {
            // The caller supplies both the new column values and the where object that picks the
            // rows.
            db.Update("u_outindentchk", data, where);
        }

        /// <summary>
        /// 检查出库订货单是否已被单据引用
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CheckOutindentsetUse(DbBase db, string id)
        {
            // True when any u_outindentset row has this bill as its cz_id.
            return db.ExistsSql("SELECT 1 FROM dbo.u_outindentset a WHERE a.cz_id=@id", new { id = id });
        }

        /// <summary>
        /// 重新刷新电商折扣
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        public void RefreshDHdis(DbBase db, string id, string depot_id)
        {
            // #tmp is dropped first so the script can run again in the same session. The WHERE
            // tests on c.id and p_dh_dis drop rows with no discount or no matching depot. #tmp
            // therefore holds only styles whose brand has a positive p_dh_dis for the merchant
            // that owns depot_id. s_price is that rate times px_price, for example 0.8 × 200 =
            // 160.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 id varchar(50),
 [style_id] VARCHAR(50),
 [x_price] DECIMAL(18,6),
 [j_price] DECIMAL(18,6),
 [s_price] DECIMAL(18,6),
 [discount]DECIMAL(18,6),
)

insert into #tmp(id,style_id,x_price,j_price,s_price,discount)
SELECT 
d.id,
b.id as style_id,
b.px_price AS x_price,
b.pj_price AS j_price,
a.p_dh_dis*b.px_price,
a.p_dh_dis
FROM 
u_outindentchkstyle d left join b_style b on d.style_id=b.id
left join b_merchantdis a on a.brand_id=b.brand_id
left join b_depot c on c.merchant_id=a.code
WHERE 
d.code=@id
AND c.id=@depot_id
and isnull(a.p_dh_dis,0)>0

--SELECT * FROM #tmp

merge into u_outindentchkstyle as t
using
(
select * from #tmp
) as s on (t.style_id=s.style_id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

merge into u_outindentchksub as t
using
(
select * from #tmp
) as s on (t.style_code=s.id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

";
            // The first merge updates style rows matched by style_id within this bill. The second
            // updates items whose style_code is the style row id. Styles without a positive
            // discount keep their current prices.
            db.Execute(sql, new { id = id, depot_id = depot_id });
        }

        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            // Returns the bill's states together with its sending and receiving depot ids.
            string sql = string.Format(@"
select [states],setdepot_id,depot_id from u_outindentchk where id=@id; 
");
            return db.Single(sql, new { id = id });
        }

        /// <summary>
        /// 获取单据款号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetBillStyles(DbBase db, string id)
        {
            string sql = string.Format(@"
select style_id from u_outindentchkstyle where code=@id; 
");
            // One row per style row of the bill. A style that appears twice appears twice here.
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// 查询二开商品出库数量数值
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getOutindentchk(DbFactory db, string id)
        {
            string sql = "select * from u_outindentchk where id=@id";
            // Returns the whole header row, using the DbFactory handle instead of DbBase.
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 设置单据数量
        /// </summary>
        /// <param name="id"></param>
        public string setOutindentchk(DbFactory db, string id)
        {
            // Items of this bill add their quantity to nums and box_nums. Items of confirmed (sure
            // > 0) check bills that share this bill's cz_id subtract from ref_nums, including this
            // bill's own items if it is confirmed. Confirmed request items (u_outindentsqsub) add
            // to ref_nums. For example, 10 requested and 4 already confirmed gives ref_nums 6.
            // Grouping by clothing_id merges all three sources into one row per item.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AppendLine(@"WITH sub AS
(
	--单据数量
	SELECT a.clothing_id,a.nums AS nums,a.nums AS box_nums,CAST(0 AS INT) AS ref_nums
	FROM u_outindentchksub a  
	WHERE a.code=@id
    UNION ALL
	--参照单据
	SELECT c.clothing_id,0,0,-1*c.nums
	FROM dbo.u_outindentsq a,dbo.u_outindentchk b,u_outindentchksub c
	WHERE a.id=b.cz_id AND b.id=c.code
		AND EXISTS(SELECT 1 FROM dbo.u_outindentchk t1 WHERE t1.id=@id AND t1.cz_id=a.id)
		AND b.sure>0
	UNION ALL
    SELECT b.clothing_id,0,0,b.nums
	FROM dbo.u_outindentsq a,dbo.u_outindentsqsub b
	WHERE a.id=b.code AND a.sure>0 
		AND EXISTS(SELECT 1 FROM u_outindentchk t1 WHERE t1.id=@id AND t1.cz_id=a.id)
	)
SELECT sub.clothing_id,SUM(sub.nums) AS nums,SUM(sub.box_nums) AS box_nums,
    SUM(sub.ref_nums) AS ref_nums
INTO @@temptable
FROM sub 
GROUP BY sub.clothing_id;");
            sb.Execute(new { id = id });

            // Returns the bare table name, not a FROM fragment as insertCrossSubdata does.
            return sb.TableName;
        }

        /// <summary>
        /// 获取设置拣货单仓库的商品库存
        /// </summary>
        /// <returns></returns>
        public DbArray GetSetRepotGet(DbFactory db, CloudParamEntity param, string table, string depot_id)
        {
            // table is inserted into the SQL text as written. A missing stock row counts as 0.
            // Only rows with nonzero nums whose stock minus nums is negative are kept. For
            // example, nums 5 with p_num 3 is listed with stock_cynums -2.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.Append($@"
SELECT b.clothingid,a.clothing_id,d.styleid,d.s_name AS style_name,
	e.colorid,e.colorname AS color_name,f.sizeid,
	a.nums,c.p_num as stock_nums,
	ISNULL(c.p_num,0)-ISNULL(a.nums,0) AS stock_cynums  --库存差异
FROM {table} a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
LEFT JOIN dbo.b_stock c ON c.depot_id=@depot_id AND b.id=c.clothing_id
LEFT JOIN dbo.b_style d ON b.style_id=d.id
LEFT JOIN dbo.b_color e ON b.color_id=e.id
LEFT JOIN dbo.b_size f ON b.size_id=f.id
WHERE ISNULL(c.p_num,0)-ISNULL(a.nums,0) <0 and ISNULL(a.nums,0)<>0
ORDER BY d.styleid,e.colorid,f.showorder;
");

            return sb.Query(new { depot_id = depot_id });
        }

        /// <summary>
        /// 重新赋值出库量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateOutindentchkSub(DbFactory db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Each item quantity is capped by stock in the sending depot. Stock 8 with nums 5
            // keeps 5. Stock 3 with nums 5 gives 3. Stock 0, negative, or no stock row gives 0.
            sb.AppendLine(@"MERGE INTO u_outindentchksub AS a
USING
(
	SELECT b.id,CASE WHEN ISNULL(c.p_num,0) > ISNULL(b.nums,0) THEN b.nums 
        WHEN ISNULL(c.p_num,0)<=0 THEN 0 ELSE c.p_num END AS nums
	FROM dbo.u_outindentchk a
	INNER JOIN u_outindentchksub b ON a.id = b.code 
	LEFT JOIN b_stock c ON a.setdepot_id = c.depot_id AND b.clothing_id = c.clothing_id
	WHERE a.id = @id		
	) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums;
");
            sb.Execute(new { id = id });
        }

        /// <summary>
        /// 根据出库量删除款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteOutindentchkSubByNumsInZero(DbBase db, string id)
        {
            // Items at 0 are deleted first, so the second statement then finds style rows left
            // with no items and removes them too. Reversing the order would keep styles whose only
            // items were at 0.
            db.Execute(@"
--删除数量为0的明细
DELETE a FROM u_outindentchksub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_outindentchkstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_outindentchksub t1 WHERE t1.style_code=a.id)
AND a.code = @id", new { id = id });
        }


        /// <summary>
        /// 检查出库单是否厂家发货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CheckOutIndentChkIsMerchant(DbBase db, string id)
        {
            // True when the sending depot's d_type is greater than 79.
            StringBuilder sql = new StringBuilder();
            sql.AppendLine($@"
SELECT TOP 1 1
FROM dbo.u_outindentchk AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
WHERE a.id = @id
AND b.d_type > 79");
            return db.ExistsSql(sql.ToString(), new { id = id });
        }

        /// <summary>
        /// 没有发送的商品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="param"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <returns></returns>
        public DbArray GetNoSendStyle(DbFactory db, CloudParamEntity param, string id,string setdepot_id)
        {
            // Lists this bill's items whose style never appears on any u_sell or u_msell bill of
            // the sending depot.
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.Append(@"
SELECT clo.clothingid,clo.styleid,clo.colorid,clo.sizeid,b.nums,b.id AS sub_id,b.style_code
FROM dbo.u_outindentchkstyle a (NOLOCK)
INNER JOIN dbo.u_outindentchksub b (NOLOCK) ON a.id=b.style_code
INNER JOIN dbo.b_clothing clo (NOLOCK) ON b.clothing_id=clo.id
WHERE a.code=@id
AND NOT EXISTS(SELECT style_id 
FROM u_sell sell
INNER JOIN dbo.u_sellstyle sty ON sell.id=sty.code
WHERE sell.depot_id =@setdepot_id AND sty.style_id=a.style_id)
AND NOT EXISTS(SELECT style_id 
FROM u_msell msell
INNER JOIN dbo.u_msellstyle sty ON msell.id=sty.code
WHERE msell.depot_id =@setdepot_id AND sty.style_id=a.style_id)
");

            return sb.Query(new { id = id, setdepot_id = setdepot_id });
        }

        /// <summary>
        /// 删除没有发送的商品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="style_code"></param>
        /// <param name="sub_id"></param>
        public void DelNoSendStyle(DbBase db,string id,string style_code,string sub_id)
        {
            // Style rows and item rows are chosen from two separate comma lists, and both deletes
            // are limited to this bill.
            string sql = @"delete from u_outindentchkstyle where code=@id and CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @style_code + ',') > 0;
            delete from u_outindentchksub where code=@id and CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @sub_id + ',') > 0;";
            db.Query(sql, new { id = id, style_code = JoinIdList(style_code), sub_id = JoinIdList(sub_id) });
        }

        /// <summary>
        /// Turns a comma-separated id list into a plain one that is matched with the comma-wrapped
        /// CHARINDEX test.
        /// </summary>
        internal static string JoinIdList(string list)
        {
            // A null or empty list becomes an empty string, which matches no id in the SQL.
            if (string.IsNullOrEmpty(list))
            {
                return string.Empty;
            }
            // Each entry is trimmed of spaces and single quotes, and empty entries are dropped.
            // For example, " '5', 6,,'7' " becomes "5,6,7".
            return string.Join(",", list.Split(',').Select(s => s.Trim().Trim('\'').Trim()).Where(s => s.Length > 0));
        }
    }
}

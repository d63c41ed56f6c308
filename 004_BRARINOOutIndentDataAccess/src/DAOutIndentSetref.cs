/*
 * Data access for product return orders. It pages through confirmed return orders, refuses a
 * second shipment for an order that already has one, and computes the quantity each SKU still has
 * left. It then inserts the new shipment's header, lines and per-style summary, and reads back
 * totals to update the header. The class holds no state, and every method works on the DbBase the
 * caller passes in. GetOutIndentSetStyle and GetOutIndentSetSummany read u_outindentsetsub, so
 * they only reflect lines already inserted through AddOutIndentSetSub.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.OutIndent.DataAccess
{
    /// <summary>
    /// 产品退货单数据访问
    /// </summary>
    public class DAOutIndentSetref
    {
        #region 分页查询产品退货单
        /// <summary>
        /// 分页查询产品退货单
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="pt">DBPageTable对象</param>
        /// <param name="p">Cloud.Public.CloudParamEntity对象</param>
        /// <returns>Cloud.Public.Entity.DbPageTable对象</returns>
        public DbPageTable QueryOutIndentChk(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder SQL = new StringBuilder();
            // The base query returns only orders with sure=1 whose ov_sure is not 1 (NULL counts
            // as not 1). The states column is 0 when no u_outindentset row has cz_id equal to the
            // order id. Otherwise it is 1 while znums still exceeds the referenced quantity
            // thfc_nums from u_form_refsub, and 2 when it does not. For example, with a shipment
            // present, znums 10 and thfc_nums 4 give states 1 and cynums 6, while thfc_nums 10
            // gives states 2.
            SQL.AppendLine(@"
SELECT a.id,case when isnull((select top 1 1 from u_outindentset where cz_id=a.id),'')!='' 
                 then (case when isnull(a.znums,0)-isnull(d.thfc_nums,0)>0 then 1 else 2 END) else 0 END AS states,
    a.code,a.selltype,a.salestype,a.set_date,c.depotid AS setdepot_id,
    c.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name,
    a.znums,a.spsums,isnull(d.thfc_nums,0) as refnums,isnull(a.znums,0)-isnull(d.thfc_nums,0) as cynums,
    a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
    a.bill,a.comment,f.wms_name
FROM dbo.u_outindentchk a
LEFT join b_depot b ON a.depot_id=b.id 
LEFT JOIN dbo.b_depot c ON a.setdepot_id=c.id
LEFT JOIN dbo.u_form_refsub d ON  a.id=d.code
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
WHERE a.sure=1 AND (a.ov_sure<>1 OR a.ov_sure IS NULL)");

            // This repeats the states expression word for word, because SQL Server cannot use a
            // SELECT alias in WHERE. Any change to the states column must be mirrored here.
            if (p.CheckParameter("filter_states"))
            {
                SQL.AppendLine(@"AND case when isnull((select top 1 1 from u_outindentset where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(d.thfc_nums,0)>0 then 1 else 2 END) else 0 END=@filter_states");
            }

            // filter_date chooses which date column the @filter_begdate..@filter_enddate range
            // applies to: "0" uses cr_date, "1" uses chk_date and "2" uses sure_date. Any other
            // value adds no date condition.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    SQL.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "1")
                {
                    SQL.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "2")
                {
                    SQL.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            // A depot restriction is always appended. The filter parameter only switches the mode
            // argument passed to GetSetdpt from 0 to 1. The same pattern follows for the receiving
            // depot, a.depot_id.
            if(p.CheckParameter("filter_setdpt"))
            {
                SQL.AppendFormat(" and exists({0})",p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                SQL.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }

            if (p.CheckParameter("filter_getdpt"))
            { 
                SQL.AppendFormat(" and exists({0})",p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                SQL.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }

            // These two menu ids compare the parent of the receiving depot b with that of the
            // sending depot c. The first keeps orders whose parents differ. The second keeps
            // orders whose parents are equal and match @parent_id. With any other menu id, no
            // parent condition is added.
            if (p.MenuId == 3001004)
            {
                SQL.AppendLine(" and b.parentid <> c.parentid");
            }

            if (p.MenuId == 3001015)
            {
                SQL.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");
            }

            // Keeps orders with at least one u_outindentchkstyle row whose style passes the style
            // restriction. Inside the subquery, alias a is the style table, and the outer a.id is
            // reached only through the derived table b.
            if (p.CheckParameter("filter_style"))
            {
                SQL.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_outindentchkstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            // An empty search text is skipped, so the parameter can be present without narrowing
            // the list. A non-empty text is matched as a substring against the order code, both
            // depots' codes and names, bill and comment.
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    SQL.AppendLine(" and (a.code like '%'+@filter_search_text+'%' or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
                }
            }

            // When system parameter P1002033 is true, an order passes in two cases. The first is
            // that at least one of its style rows belongs to a brand with selection=1 for @user_id
            // in plat_user_brand. The second is that it has states=0 and no style rows at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                SQL.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentchkstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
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
            
            pt.Sql = SQL.ToString();
            // PrimaryKey is given a sort expression rather than a bare column name. The paging
            // itself is left to db.PageQuery.
            pt.PrimaryKey = "cr_date desc";
            // Every named parameter is supplied even when its clause was not appended, so each
            // optional block can refer to its parameter freely.
            return db.PageQuery(pt, new
            {
                parent_id=p.Parent_Id,
                filter_states = p.Get("filter_states").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }
        #endregion

        #region 检测退货中订单是否存在中间数据
        /// <summary>
        /// 检测退货中订单是否存在中间数据
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="outindentchk_id">退货中订单编码</param>
        public void checkorder(DbBase db,string outindentchk_id)
        {
            // An order can produce only one return shipment. Any u_outindentset row pointing at it
            // through cz_id makes this throw a ResultException, whose message says the shipment
            // was already generated.
            if (db.ExistsSql("SELECT TOP 1 1 FROM dbo.u_outindentset a WHERE a.cz_id=@id", new {id=outindentchk_id }))
            {
                throw new ResultException("已生成退货发货单据，无法再次生成！");
            }
        }
        #endregion

        #region 获得退货中订单
        /// <summary>
        /// 获得退货中订单
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="id">退货中订单编码</param>
        /// <returns>Cloud.Public.DbObject对象</returns>
        public DbObject GetOutIndentChk(DbBase db,string id)
        {
            return db.Single("select * from dbo.u_outindentchk where id=@id", new { id=id });
        }
        #endregion

        #region 修改退货中订单状态
        /// <summary>
        /// 修改退货中订单状态
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="refstates">状态</param>
        /// <param name="outindentchk_id">退货中订单编码</param>
        public void UpdateRefStates(DbBase db, int refstates, string outindentchk_id)
        {
            // Only ref_states is written, and only on the row whose id equals outindentchk_id. The
            // other columns are left as they are.
            db.Update("u_outindentchk", new 
            {
                ref_states = refstates
            }, new 
            {
                id = outindentchk_id
            });
        }
        #endregion

        #region 新增产品退货订单
        /// <summary>
        /// 新增产品退货订单
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
       /// <param name="data">产品退货数据</param>
        public void AddOutIndentSet(DbBase db, object data)
        {
            // data is inserted into u_outindentset as given. The caller must supply every required
            // column, including cz_id, which checkorder and GetOutIndentChkSub use to link back to
            // the order.
            db.Insert("u_outindentset", data);
        }
        #endregion

        #region 验证是否存在单据状态
        /// <summary>
        /// 验证是否存在单据状态
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="id">单据编码</param>
        /// <param name="reftype">0：整单引用 1：明细引用</param>
        /// <param name="dtype">单据类型</param>
        /// <returns>Cloud.Public.DbObject对象</returns>
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            // reftype and dtype are ints written into the text as quoted literals, while only code
            // is bound as a parameter. A returned row with op=1 means a u_form_ref record exists
            // for that code, reftype and dtype.
            return db.Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" +
                             reftype + "' AND dtype ='" + dtype + "'", new { id = id });
        }
        #endregion

        #region 新增单据引用验证数据
        /// <summary>
        /// 新增单据引用验证数据
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="data">单据引用数据</param>
        public void AddFromRef(DbBase db, object data)
        {
            // data is inserted into u_form_ref as given, which creates the row that formrefbill
            // looks up and UptFromRef increments.
            db.Insert("u_form_ref", data);
        }
        #endregion

        #region 修改单据引用次数
        /// <summary>
        /// 修改单据引用次数
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="id">产品退货编码</param>
        /// <param name="reftype">0 表示整单引用  1: 代表明细引用 </param>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            // A NULL refcount is treated as 0, so the first increment yields 1. The match uses
            // code and reftype only, so rows for every dtype with that pair are incremented.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id = id, reftype = reftype });
        }
        #endregion

        #region 获得退货中订单明细数据
        /// <summary>
        /// 获得退货中订单明细数据
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="outindentchk_id">退货中订单编码</param>
        /// <param name="setdepot_id">仓库编码</param>
        /// <param name="p">Cloud.Public.CloudParamEntity对象</param>
        /// <returns>Cloud.Public.DbArray对象</returns>
        public DbArray GetOutIndentChkSub(DbBase db, string outindentchk_id, string setdepot_id, CloudParamEntity p)
        {
            System.Text.StringBuilder SQL = new System.Text.StringBuilder();

            // Three variants share the same sub and cysub CTEs. sub sums the ordered quantity per
            // SKU. cysub sums what confirmed (sure>0) shipments created by reference (byref=1) for
            // this order have already taken. The remainder is sub minus cysub. If both pnum and
            // knum are set, only the pnum variant is used.
            if (p.CheckParameter("filter_ref_pnum"))
            {
                // The stock CTE reads p_num for each SKU in @setdepot_id. The result is the
                // remainder capped at that stock. For example, 10 ordered and 4 already shipped
                // leave 6, so stock 3 gives 3 and stock 8 gives 6. Because the WHERE clause
                // requires cc.p_num > 0, SKUs with no stock row or no positive stock are dropped
                // even though the join is a LEFT JOIN.
                SQL.AppendLine(@"WITH sub AS 
                (	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_outindentchksub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@outindentchk_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_outindentset a
INNER JOIN dbo.u_outindentsetsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@outindentchk_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	                ),
                stock AS 
                (
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.p_num
FROM b_stock a(nolock)
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id
	                )
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.p_num >0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");

                // The style restriction is built by UserPowerData.GetStyle from p.UserId and is
                // applied to the summed SKU rows through aa.style_id.
                if (p.CheckParameter("filter_ref_style"))
                {
                    SQL.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            else if (p.CheckParameter("filter_ref_knum"))
            {
                // This variant is the same as the pnum one except that it caps the remainder by
                // k_num, so rows with no positive k_num in the depot are dropped.
                SQL.AppendLine(@"WITH sub AS 
                (	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_outindentchksub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@outindentchk_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_outindentset a
INNER JOIN dbo.u_outindentsetsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@outindentchk_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	                ),
                stock AS 
                (
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.k_num
FROM b_stock a(nolock)
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id
	                )
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.k_num >0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");

                if (p.CheckParameter("filter_ref_style"))
                {
                    SQL.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            // This block runs only when neither stock filter is set, so exactly one of the three
            // variants is ever built. Here the remainder is not capped by stock, and only SKUs
            // with a positive remainder are returned.
            if (!p.CheckParameter("filter_ref_pnum") && !p.CheckParameter("filter_ref_knum"))
            {
                SQL.AppendLine(@"WITH sub AS 
                (	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_outindentchksub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@outindentchk_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	                ),
                cysub AS
                (
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_outindentset a
INNER JOIN dbo.u_outindentsetsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@outindentchk_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	                )
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id 
WHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0");

                if (p.CheckParameter("filter_ref_style"))
                {
                    SQL.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            // setdepot_id is always bound, although only the two stock-capped variants refer to
            // it. All three variants join cysub on clothing_id alone.
            return db.Query(SQL.ToString(), new { outindentchk_id = outindentchk_id, setdepot_id = setdepot_id });
        }
        #endregion

        #region 新增退货订单明细
        /// <summary>
        /// 新增退货订单明细
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="data">订单明细数据</param>
        public void AddOutIndentSetSub(DbBase db, object data)
        {
            // Each call inserts one line row into u_outindentsetsub. The caller supplies the code
            // that ties the line to its shipment header, and later reads group lines by that code.
            db.Insert("u_outindentsetsub", data);
        }
        #endregion

        #region 新增退货订单汇总
        /// <summary>
        /// 新增退货订单汇总
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="data">订单汇总数据</param>
        public void AddOutIndentSetStyle(DbBase db, object data)
        {
            // Each call inserts one row of the per-style summary into u_outindentsetstyle. Rows
            // are typically shaped like those produced by GetOutIndentSetStyle.
            db.Insert("u_outindentsetstyle", data);
        }
        #endregion

        #region 获得退货订单款色表相关明细
        /// <summary>
        /// 获得退货订单款色表相关明细
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="id">退货编码</param>
        /// <returns>Cloud.Public.DbArray对象</returns>
        public DbArray GetOutIndentSetStyle(DbBase db, string id)
        {
            // Shipment lines are grouped per style. nums is summed, and the prices, comment and
            // style_code are taken with MAX, so with mixed values per style the largest one wins.
            // boxid numbers the groups 1, 2, 3 in order of the style code c.styleid.
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_outindentsetsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";

            return db.Query(sql, new { id = id });
        }
        #endregion

        #region 退货订单统计数据
        /// <summary>
        /// 退货订单统计数据
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="id">退货编码</param>
        /// <returns>Cloud.Public.DbObject对象</returns>
        public DbObject GetOutIndentSetSummany(DbBase db, string id)
        {
            // These are totals over the shipment's lines. For example, lines of 2 at s_price 50
            // and 3 at s_price 40 give znums 5 and spsums 220. With no lines, SQL SUM yields NULL
            // for every column.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentsetsub where code=@id
             ", new { id = id });
        }
        #endregion

        #region 修改退货订单单头表
        /// <summary>
        /// 修改退货订单单头表
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="data">退货订单数据</param>
        /// <param name="code">退货编码</param>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            // data is applied to the u_outindentset row whose id equals code. It typically carries
            // the totals from GetOutIndentSetSummany.
            db.Update("u_outindentset", data, new { id = code });
        }
        #endregion

        #region 获得退货订单单头表
        /// <summary>
        /// 获得退货订单单头表
        /// </summary>
        /// <param name="db">Cloud.Public.DayBase对象</param>
        /// <param name="id">退货编码</param>
        /// <returns>System.Data.DataTable对象</returns>
        public DataTable GetOutIndentSetItem(DbBase db, string id)
        {
            StringBuilder SQL = new StringBuilder();
            // Both depot joins are inner joins. If either setdepot_id or depot_id has no matching
            // b_depot row, the header returns no row at all instead of a row with empty depot
            // names.
            SQL.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_outindentset a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id = @id");
            return db.QueryTable(SQL.ToString(), new { id = id });
        }
        #endregion
    }
}

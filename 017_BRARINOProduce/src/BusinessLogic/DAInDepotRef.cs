/*
 * Builds and runs the SQL behind production inbound receipts that are created from earlier
 * documents. Plans ready for reference are listed with paging, showing how much of each plan has
 * already been received. Plan lines are staged in a temporary table, repriced, and then written as
 * receipt lines. Receipt style rows and header totals are computed from the saved lines and
 * written back onto the receipt. Two source paths share this flow, one reading u_plansked and one
 * reading u_indepotplan, and both keep per-source reference records in u_form_ref.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 生产入库单参照单据数据处理
    /// </summary>
    [ApiAttr("生产入库单参照单据数据处理")]
    public class DAInDepotRef
    {
        #region 生产计划单参照入库
        /// <summary>
        /// 生产计划单参照入库
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable QueryPlan(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The base query keeps only plans with sure = 1 whose ov_sure flag is not 1, joining
            // u_form_ref-sub totals so later filters can compare received quantity (ckrk_nums)
            // with the plan total.
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.code,a.crdate,d.ckrk_nums
FROM dbo.u_indepotplan AS a 
LEFT JOIN dbo.u_form_refsub AS d ON a.id = d.code
WHERE ISNULL(a.sure,0) = 1 AND ISNULL(a.ov_sure,0) <> 1");

            // filter_states values: 0 keeps plans no u_indepot row points to through cz_id, 1
            // keeps plans with at least one such receipt, 2 also needs znums to equal ckrk_nums
            // (closed), and 3 needs them to differ (open). Any other value adds no state filter.
            if (p.Get("filter_states").Value == "0")
            {
                sql.AppendLine("AND NOT EXISTS(SELECT TOP 1 1 FROM u_indepot t1 WHERE t1.cz_id = a.id)");
            }
            if (p.Get("filter_states").Value == "1")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepot t1 WHERE t1.cz_id = a.id)");
            }
            //已关闭
            if (p.Get("filter_states").Value == "2")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepot t1 WHERE t1.cz_id = a.id)");
                sql.AppendLine("AND ISNULL(a.znums, 0) = ISNULL(d.ckrk_nums, 0)");
            }
            //未关闭
            if (p.Get("filter_states").Value == "3")
            {
                sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM u_indepot t1 WHERE t1.cz_id = a.id)");
                sql.AppendLine("AND ISNULL(a.znums, 0) != ISNULL(d.ckrk_nums, 0)");
            }
            // The search text is matched as a substring against code, bill, comment, supplier
            // code/name and depot code/name. A linked u_make record is matched exactly on code or
            // cz_code, and only when cz_id is positive.
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine(@"AND 
(
a.code LIKE '%'+@filter_search_text+'%' 
OR a.bill LIKE '%'+@filter_search_text+'%' 
OR a.comment LIKE '%'+@filter_search_text+'%'
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.supplierid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_supplier AS k1 WHERE k1.id = a.supplier_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM dbo.u_make T1 WHERE (code =@filter_search_text OR ISNULL(cz_code,'') = @filter_search_text) and t1.id = a.cz_id
        and a.cz_id>0)
)");
            }
            // filter_date picks the column the @filter_begdate..@filter_enddate range applies to:
            // 0 creation date, 1 check date, 2 confirm date. The range is inclusive because
            // BETWEEN is used.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }

                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            //商品供应商查询条件
            if (p.CheckParameter("filter_supplier"))
            {
                // Each of the supplier, depot and style filters appends an EXISTS over the
                // subquery the parameter entity builds for the named outer column.
                sql.AppendFormat(" and exists({0})", p.GetSupplier(1, "a.supplier_id"));
            }
            //仓库查询条件
            if (p.CheckParameter("filter_getdpt"))
            {
                sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }

            if (p.CheckParameter("filter_style"))
            {
                // Keeps plans that have at least one style line in u_indepotplanstyle passing the
                // style condition. The inner alias a refers to the style table, so the built
                // condition tests its style_id.
                sql.AppendFormat(" AND EXISTS(SELECT * FROM (SELECT code FROM dbo.u_indepotplanstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            //商品品牌权限
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // With system parameter P1002033 on, a plan passes if one of its style lines has a
                // brand the current user has selected. It also passes if it has states = 0 and no
                // style lines at all, so empty drafts are not hidden by brand rights.
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indepotplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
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

            // The paging call takes this filtered SQL and the sort key in PrimaryKey. It fills
            // pt.MainTempTable with the page's rows, which carry id, ckrk_nums and sys_row_number
            // for the detail query below.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "crdate desc,code";
            db.PageExecTempTable(pt, new object[] { new
                {
                    filter_states = p.Get("filter_states").Value,
                    filter_begdate = p.Get("filter_begdate").Value,
                    filter_enddate = p.Get("filter_enddate").Value,
                    filter_search_text = p.Get("filter_search_text").Value,
                    user_id = p.User_Id
                } }
            );

            StringBuilder query = new StringBuilder();
            // The detail query joins the page rows back to the full plan and keeps page order
            // through sys_row_number. states is 0 when no receipt references the plan, 1 while
            // quantity remains, and 2 otherwise. For example, znums 100 with ckrk_nums 60 gives
            // refnums 60, cynums 40 and states 1.
            query.AppendLine(String.Format(@"SELECT a.id,
case when isnull((select top 1 1 from u_indepot where cz_id=a.id),'')!='' then (case when isnull(a.znums,0)-isnull(tb2.ckrk_nums,0)>0 then 1 else 2 END) else 0 END AS states,
a.code,a.selltype,salestype,a.set_date,c.supplierid,
        c.s_name AS supplier_name,b.depotid,b.s_name AS depot_name,
        a.znums,a.spsums,isnull(tb2.ckrk_nums,0) as refnums,isnull(a.znums,0)-isnull(tb2.ckrk_nums,0) as cynums,
        a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_name,a.sure_date,
        a.bill,a.comment,f.wms_name
FROM {0} AS tb2
LEFT JOIN dbo.u_indepotplan AS a on tb2.id = a.id
LEFT JOIN b_depot b ON a.depot_id = b.id
LEFT JOIN dbo.b_supplier c ON a.supplier_id = c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            pt.Data = db.Query(query.ToString(), null);

            return pt;
        }


        /// <summary>
        /// Inserts one reference record into u_form_ref. Its column set is whatever the caller's
        /// object carries.
        /// </summary>
        public void AddFromRef(DbBase db, object data)
        {
            db.Insert("u_form_ref", data);
        }

        /// <summary>
        /// Adds one to refcount of the u_form_ref row matching code and reftype, treating a NULL
        /// count as 0. When no row matches, nothing changes.
        /// </summary>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            //根据单据生成单据次数
            db.Execute(
                                   "UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 " +
                                   "WHERE code=@id and reftype=@reftype", new { id = id, reftype = reftype });
        }

        #endregion


        #region 生产入库单参照生产调货单
        /// <summary>
        /// 根据单据ID获取生产调货单相关信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetPlanSked_CC(DbBase db, string id)
        {
            // Reads the header fields of one u_plansked document, including refstates, that a
            // caller needs to build a receipt from it.
            return db.Single(@"select id,selltype,code,set_date,get_date,depot_id,merchant_id,supplier_id,comment,refstates from dbo.u_plansked where id=@id
             ", new { id = id });
        }

        /// <summary>
        /// 更新生产调货单单据参照状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="refstates"></param>
        public void UpdateRefStates_Sked(DbBase db, int refstates, string plansked_id)
        {
            // Overwrites refstates on the u_plansked row whose id is plansked_id.
            db.Update("u_plansked", new { refstates = refstates }, new { id = plansked_id });
        }

        /// <summary>
        /// 添加生产入库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddIndepot_CC(DbBase db, object data)
        {
            // Inserts the receipt header. The later line, style and total steps find it again
            // through its id.
            db.Insert("u_indepot", data);
        }

        /// <summary>
        /// 查询单据是否已参照生成
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="reftype"></param>
        /// <param name="dtype"></param>
        /// <returns></returns>
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            // Returns a row with op = 1 when u_form_ref already holds a record for this code,
            // reftype and dtype.
            return db.Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'", new { id = id });
        }

        /// <summary>
        /// 生产入库信息表u_indepotsub
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddIndepotSub_CC(DbBase db, object data)
        {
            // Inserts receipt detail rows. Their code column ties them to the header, as the
            // grouping and total queries below expect.
            db.Insert("u_indepotsub", data);
        }

        /// <summary>
        /// 生产入库信息表u_indepotstyle
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddIndepotStyle_CC(DbBase db, object data)
        {
            db.Insert("u_indepotstyle", data);

        }

        /// <summary>
        /// 获取生产入库单款式明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetIndepotStyle_CC(DbBase db, string id)
        {
            // Folds the saved receipt lines into one row per style, summing nums and taking the
            // largest value of each price column. boxid numbers the styles 1, 2, 3… in styleid
            // order.
            var inssql =
                @"SELECT ROW_NUMBER()OVER(ORDER BY b.styleid) AS boxid,
	MAX(a.style_code) AS id,a.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_indepotsub a,dbo.b_style b
WHERE a.style_id=b.id AND a.code=@id
GROUP BY a.style_id,b.styleid";
            return db.Query(inssql, new { id = id });
        }

        /// <summary>
        /// Recomputes header totals from the receipt lines. For lines (2 × s_price 50) and (3 ×
        /// s_price 20), znums is 5 and spsums is 160. The other sums use j_cost, x_price and
        /// j_price in the same way.
        /// </summary>
        public DbObject GetIndepotSummany_CC(DbBase db, string id)
        {
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indepotsub where code=@id
             ", new { id = id });
        }

        public void UpdateSummany_CC(DbBase db, object data, string code)
        {
            // Writes the totals object onto the u_indepot row whose id equals code.
            db.Update("u_indepot", data, new { id = code });
        }
        #endregion


        #region 生产入库参照生产调拨单
        /// <summary>
        /// 获取调拨单相关信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetIndepotPlan_TZ(DbBase db, string id)
        {
            // Reads the u_indepotplan header, including salestype and refstates, for the
            // plan-based receipt path.
            return db.Single(@"select id,selltype,salestype,code,set_date,get_date,depot_id,merchant_id,supplier_id,comment,refstates from dbo.u_indepotplan where id=@id
             ", new { id = id });
        }

        /// <summary>
        /// 更新调拨单参照状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="refstates"></param>
        public void UpdateRefStates_Plan(DbBase db, int refstates, string plan_id)
        {
            // Overwrites refstates on the plan row whose id is plan_id.
            db.Update("u_indepotplan", new { refstates = refstates }, new { id = plan_id });
        }

        /// <summary>
        /// 添加入库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddIndepot_TZ(DbBase db, object data)
        {
            db.Insert("u_indepot", data);
        }

        /// <summary>
        /// 生成临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="indepotplan_id"></param>
        /// <returns></returns>
        public string CreateTempTable(DbBase db, string indepotplan_id, string depot_id, CloudParamEntity p)
        {
            // The builder supplies the temporary table name that replaces @@temptable and runs the
            // statement.
            SqlBuilderEntity sqlcmd = new SqlBuilderEntity(db);

            string sql = "";


            // Both branches compute each item's remaining quantity. That is the plan's summed nums
            // minus the nums already on confirmed (sure > 0) receipts made by reference (byref =
            // 1) from this plan, matched per clothing_id. Rows whose remainder is zero or below
            // are dropped.
            if (p.CheckParameter("filter_ref_knum"))
            {
                // With filter_ref_knum set, the remainder is also capped by stock in @depot_id.
                // Plan 10, received 4 and stock 5 gives min(6, 5) = 5. Items with no stock row or
                // k_num ≤ 0 are dropped by the WHERE clause.
                sql = @"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
	FROM u_indepotplansub a 
	INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
    WHERE a.code=@indepotplan_id
	GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_indepot a
INNER JOIN dbo.u_indepotsub b ON b.code=a.id
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@indepotplan_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	),
stock AS 
(
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.k_num
FROM b_stock a(nolock)
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@depot_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment,0 AS edit_type
into @@temptable
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.k_num >0 AND CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END > 0";
                // Restricts staged rows to styles the user may see, using the condition
                // UserPowerData.GetStyle builds for aa.style_id.
                if (p.CheckParameter("filter_ref_style"))
                {
                    sql += string.Format(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            else
            {
                // Without the stock filter, the remainder is used as is. Plan 10 with 4 received
                // stages 6 regardless of stock. Every row starts with edit_type 0, which marks it
                // as not yet repriced.
                sql = @"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
	FROM u_indepotplansub a 
	INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@indepotplan_id
	GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_indepot a
INNER JOIN dbo.u_indepotsub b ON b.code=a.id
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@indepotplan_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment,0 AS edit_type
into @@temptable
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
WHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > 0";
                if (p.CheckParameter("filter_ref_style"))
                {
                    sql += string.Format(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            sqlcmd.Sql.AppendLine(sql);
            // depot_id is passed in both branches but only the stock branch refers to it.
            sqlcmd.Execute(new { indepotplan_id = indepotplan_id, depot_id = depot_id });//执行以上拼接的SQL语句,生成临时表@@temptable
            return sqlcmd.TableName;//临时表名@@temptable
        }

        /// <summary>
        /// 在生产调拨入库中获取单据详细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_table"></param>
        /// <returns></returns>
        public DbArray GetIndepotPlanSub_TZ(DbBase db, string temp_table)
        {
            // Reads every staged row from the table name CreateTempTable returned. The name is put
            // into the SQL text directly.
            return db.Query(@"select * from " + temp_table, new object[0]);
        }

        /// <summary>
        /// 更新临时表单价
        /// </summary>
        /// <param name="db"></param>
        /// <param name="x_price"></param>
        /// <param name="temp_table"></param>
        public void UpdateTempTableXJPrice(DbBase db, string x_price, string temp_table)
        {
            StringBuilder plansql = new StringBuilder();
            // Each price mode sets x_price to the style's current price, discount to 1, and
            // edit_type to 1. s_price comes from b_style.x_price in this branch, h_cost in the
            // next and j_cost in the last.
            if (x_price == "取款式现价")
            {
                plansql.AppendLine(String.Format(@"UPDATE a SET a.x_price=isnull(b.x_price,0),a.discount=1,s_price=isnull(b.x_price,0),a.edit_type = 1 FROM {0} a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.edit_type = 0", temp_table));
            }
            // Only rows still at edit_type 0 are touched, so a row already repriced keeps its
            // values on a repeated call.
            if (x_price == "取款式计划成本")//计划成本
            {
                plansql.AppendLine(String.Format(@"UPDATE a SET a.x_price=isnull(b.x_price,0),a.discount=1,s_price=isnull(b.h_cost,0),a.edit_type = 1 FROM {0} a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.edit_type = 0", temp_table));
            }
            if (x_price == "取款式实际成本") //实际成本
            {
                plansql.AppendLine(String.Format(@"UPDATE a SET a.x_price=isnull(b.x_price,0),a.discount=1,s_price=isnull(b.j_cost,0),a.edit_type = 1 FROM {0} a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.edit_type = 0", temp_table));
            }
            // The statement runs against the staged table. The rows then go on to become receipt
            // lines.
            db.Execute(plansql.ToString(), new object());
        }


        /// <summary>
        /// Inserts receipt lines for the plan path. They use the same u_indepotsub table as the
        /// u_plansked path.
        /// </summary>
        public void AddIndepotSub_TZ(DbBase db, object data)
        {
            db.Insert("u_indepotsub", data);
        }


        /// <summary>
        /// Inserts the per-style rows for the plan path into u_indepotstyle.
        /// </summary>
        public void AddIndepotStyle_TZ(DbBase db, object data)
        {
            db.Insert("u_indepotstyle", data);
        }

        public DbArray GetIndepotStyle_TZ(DbBase db, string id)
        {
            // Unlike the u_plansked version, the style is found through b_clothing from each
            // line's clothing_id rather than from a style_id on the line. Styles are numbered in
            // styleid order as boxid.
            string inssql =
                @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_indepotsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return db.Query(inssql, new { id = id });
        }

        public DbObject GetIndepotSummany_TZ(DbBase db, string id)
        {
            // Produces the same total columns as GetIndepotSummany_CC from the receipt's lines.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indepotsub where code=@id
             ", new { id = id });
        }

        public void UpdateSummany_TZ(DbBase db, object data, string code)
        {
            // Writes the totals object onto the u_indepot header row whose id equals code.
            db.Update("u_indepot", data, new { id = code });
        }

        /// <summary>
        /// 查询打印数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable getIndepotItem(DbBase db, string id)
        {
            StringBuilder query = new StringBuilder();
            // Returns the receipt header with supplier and depot codes and names for printing.
            // Both joins are inner, so a receipt whose supplier or depot row is missing returns no
            // rows.
            query.AppendLine(@"SELECT a.*,b.supplierid,b.s_name AS supplier_name ,
	c.depotid,c.s_name AS depot_name
FROM dbo.u_indepot a
INNER JOIN dbo.b_supplier b ON a.supplier_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            return db.QueryTable(query.ToString(), new { id = id });
        }
        #endregion

    }
}

/*
 * Runs SQL Server batches that list, load, check, change and ship sales bills in u_sell that are
 * marked for picking. QuerySellPickInfo fills a temp table whose name the caller passes in as
 * temp_main. PageQuery then pages that table, and GetWholeSaleIndepotBySummery totals it, so both
 * calls must use the same name and the same connection. The shipping steps depend on order: getBox
 * returns the next batch number, addtmbox and addtmboxsub write a box and its lines,
 * updateBoxSummary stores the box total, and EditSellPick then sums those box totals into a new
 * u_sellpick row. DeleteSellPickSub and DeleteSellPickTmBox clear the bill's lines and boxes so
 * they can be rebuilt.
 */
#region

using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

#endregion

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// Holds no fields, and every call runs on the DbBase passed in, so the temp tables a method
    /// creates live in that connection's session.
    /// </summary>
    public class DASellPick
    {
        #region 【主 数 据】

        /// <summary>
        /// 查询配货单列表
        /// </summary>
        public DbPageTable QuerySellPickInfo(DbBase db, DbPageTable pt, CloudParamEntity p, string temp_main)
        {
            // The parsed filter is used twice: here to decide which conditions to append, and
            // again after this block when binding the parameter values.
            var filter = JsonHelper.JsonToDbObject(p.Get("filterData").Value);

            var sql = new StringBuilder();

            // Stage one copies each picking bill (bypick = 1) into #temp, together with its
            // depots, merchant, logistics and u_sellpick state. Bills flagged byselljh are kept
            // only once sure is positive. get_address falls back to the depot's st_add when the
            // logistics address is empty. The customer columns start as NULL varchar(100)
            // placeholders for the UPDATE in stage two.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT a.id,a.code,a.crdate,c.depotid AS setdepotid,c.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name,
       d.merchantid,d.s_name AS merchant_name,ISNULL(e.states, 0) AS states,e.box_nums,e.tz_name,e.tz_date,e.prn_count,e.prn_name,
       e.prn_date,e.box_count AS box_count,e.take_name,e.take_date,log.exp_name,log.exp_number,log.get_name,
       CASE WHEN ISNULL( a.by_pick_lv, 0) = 1 THEN '1' ELSE '0' END AS by_pick_lv,
       CASE WHEN ISNULL(log.get_address, '') != '' THEN log.get_address ELSE b.st_add END AS get_address,
       CAST(null AS varchar(100)) AS customeid,CAST(null AS varchar(100)) AS custome_name,
       CAST(null AS varchar(100)) AS custome_mobtel,CAST(null AS varchar(100)) AS custome_boxid,
        CAST(null AS varchar(100)) AS custome_employe_name,a.pick_name,log.get_mobile,
        case isnull(a.sell_order,0) when 0 then null else a.sell_order end as sell_order,a.byref
INTO #temp
FROM dbo.u_sell AS a 
LEFT JOIN dbo.b_depot AS b ON a.depot_id=b.id 
LEFT JOIN dbo.b_depot AS c ON a.setdepot_id=c.id
LEFT JOIN dbo.b_merchant AS d ON b.merchant_id = d.id
LEFT JOIN dbo.b_merchant AS f1 ON c.parentid = f1.id
LEFT JOIN dbo.u_logistics AS log ON a.id=log.code
LEFT JOIN dbo.u_sellpick AS e ON a.id = e.code
WHERE ISNULL(a.bypick,0) = 1
AND CASE WHEN ISNULL(byselljh,0)=1 THEN a.sure ELSE 1 END > 0");

            // Every condition below is appended only when filterData is non-empty, and that
            // includes the f1.m_type restriction; with no filter text the list is not restricted
            // by merchant type.
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                if (filter.ContainsKey("filter_states"))
                {
                    if (filter.ContainsKey("filter_states"))
                    {
                        // 0 keeps bills with neither chk_sure nor sure set, 2 keeps audited but
                        // not posted bills, and 3 keeps bills that are both. Any other value adds
                        // no state condition.
                        if (filter.GetString("filter_states") == "0")
                        {
                            sql.AppendLine("AND a.chk_sure = 0 AND a.sure = 0");
                        }
                        else if (filter.GetString("filter_states") == "2")
                        {
                            sql.AppendLine("AND a.chk_sure > 0 AND a.sure = 0");
                        }
                        else if (filter.GetString("filter_states") == "3")
                        {
                            sql.AppendLine("AND a.chk_sure > 0 AND a.sure > 0");
                        }
                    }
                }

                // Only one date filter applies, picked in the order creation, audit, posting. Each
                // filter covers whole days: both bounds are cut to yyyy-mm-dd, then 00:00:00 is
                // added to the start and 23:59:59 to the end.
                if (filter.ContainsKey("filter_cr_date"))
                {
                    sql.AppendLine(
                        "AND a.crdate BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                else if (filter.ContainsKey("filter_chk_date"))
                {
                    sql.AppendLine(
                        "AND a.chk_sure > 0 AND a.chk_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                else if (filter.ContainsKey("filter_sure_date"))
                {
                    sql.AppendLine(
                        "AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                }
                
                sql.AppendLine("AND f1.m_type = 10");
                
                if (filter.ContainsKey("setdepot_id"))
                {
                    sql.AppendLine("AND a.setdepot_id = @filter_setdepot_id");
                }
                if (filter.ContainsKey("depot_id"))
                {
                    sql.AppendLine("AND a.depot_id = @filter_depot_id");
                }

                // Keeps a bill if any of its u_sellsub lines points to a clothing item of the
                // chosen style. The GROUP BY reduces each bill to one row before the EXISTS test.
                if (filter.ContainsKey("style_id"))
                {
                    sql.AppendLine("AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_sellsub AS t1 INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                }
                // The presence of filter_keywords turns the search on, and its value is bound as
                // @filter_search_text. ISNULL turns NULL columns into empty strings, which simply
                // fail to match any non-empty keyword.
                if (filter.ContainsKey("filter_keywords"))
                {
                    sql.AppendLine(@"
AND (
        a.code LIKE '%'+@filter_search_text+'%'
    OR ISNULL(a.bill,'') LIKE '%'+@filter_search_text+'%' 
    OR ISNULL(a.selltype,'') LIKE '%'+@filter_search_text+'%' 
    OR ISNULL(a.salestype,'') LIKE '%'+@filter_search_text+'%' 
    OR ISNULL(a.cz_code,'') LIKE '%'+@filter_search_text+'%'
    OR ISNULL(a.comment,'') LIKE '%'+@filter_search_text+'%'
    OR ISNULL(b.depotid,'') LIKE '%' + @filter_search_text + '%'
    OR ISNULL(b.s_name,'') LIKE '%' + @filter_search_text + '%'
    OR ISNULL(c.depotid,'') LIKE '%' + @filter_search_text + '%'
    OR ISNULL(c.s_name,'') LIKE '%' + @filter_search_text + '%'
)");
                }
            }

            // Stage two fills the customer placeholders by following cz_id from u_sell to u_quota,
            // u_indent and u_order, ending at the customer and the VIP employee. The joins are
            // inner, so bills without the full chain keep NULLs. Stage three writes temp_main.
            // states becomes 0, 1 or 2 from chk_sure and sure. cy_nums is znums minus box_nums,
            // with zero shown as NULL: 12 and 10 gives 2, while 10 and 10 gives NULL. crdate is
            // taken from tz_date.
            sql.AppendLine(@"
UPDATE a SET a.customeid = b.code,a.custome_name = b.name,a.custome_mobtel = b.mobtel,a.custome_boxid = b.boxid,a.custome_employe_name = b.custome_employe_name
FROM #temp AS a
INNER JOIN (
    SELECT a.id,d.customer_id,e.code,e.name,e.mobtel,d.boxid,f.name AS custome_employe_name
    FROM dbo.u_sell AS a
    INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
    INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
    INNER JOIN dbo.u_order AS d ON c.cz_id = d.id
    INNER JOIN dbo.h_customer AS e ON e.id = d.customer_id
    INNER JOIN #temp AS t1 ON t1.id = a.id
    INNER JOIN b_employe AS f ON f.id = d.vip_emp_id
) AS b ON a.id = b.id

SELECT a.id,a.code,a.bill,a.cz_code,tb2.setdepotid,tb2.setdepot_name,
	   tb2.depotid,tb2.depot_name,tb2.merchantid,tb2.merchant_name,
	   NULLIF(a.znums, 0) AS znums,
       NULLIF(tb2.box_nums, 0) AS box_nums,
       NULLIF(ISNULL(a.znums,0) - ISNULL(tb2.box_nums,0), 0) AS cy_nums,a.xpsums,a.jpsums,
       a.spsums,tb2.tz_name,tb2.tz_date,a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_date,
       a.sure_name,a.comment,a.comment1,a.selltype,tb2.tz_date as crdate,
       CASE WHEN a.chk_sure = 0 AND a.sure = 0 THEN 0
            WHEN a.chk_sure > 0 AND a.sure = 0 THEN 1
            WHEN a.chk_sure > 0 AND a.sure > 0 THEN 2 END AS states,
       a.depot_id,a.chk_sure,a.sure,a.cz_id,a.salestype,
       tb2.prn_count,tb2.prn_name,tb2.prn_date,NULLIF(tb2.box_count, 0) AS box_count,tb2.take_name,
       tb2.take_date,b.wms_name,tb2.exp_name,tb2.exp_number,tb2.by_pick_lv,tb2.get_name,
       tb2.get_address,tb2.customeid,tb2.custome_name,tb2.custome_mobtel,tb2.custome_boxid,
       tb2.custome_employe_name,tb2.pick_name,tb2.get_mobile,tb2.sell_order,tb2.byref
INTO " + temp_main + @"
FROM #temp AS tb2
LEFT JOIN dbo.u_sell AS a on tb2.id = a.id
LEFT JOIN dbo.view_wms_states b ON a.wms_states=b.wms_states
WHERE 1 = 1");

            // Every parameter is bound even when its filter text was not added, so unused names
            // are harmless. setdepot_id filters compare against the value read from the
            // setdepot_id key.
            db.Execute(sql.ToString(), new
            {
                depot_id = p.Depot_Id,
                filter_supplier_id = filter.GetString("supplier_id"),
                filter_setdepot_id = filter.GetString("setdepot_id"),
                filter_depot_id = filter.GetString("depot_id"),
                filter_customer_id = filter.GetString("customer_id"),
                filter_style_id = filter.GetString("style_id"),
                filter_states = filter.GetString("filter_states"),
                filter_begdate = filter.GetString("filter_begdate"),
                filter_enddate = filter.GetString("filter_enddate"),
                filter_search_text = filter.GetString("filter_keywords"),
                filter_billtype = filter.GetString("filter_billtype")
            });

            var sqlPage = new StringBuilder();

            // The page query reads temp_main, so it must run on the same connection that ran the
            // batch above.
            sqlPage.AppendLine("SELECT * FROM " + temp_main + " AS a");

            pt.Sql = sqlPage.ToString();
            // This expression is the page ordering. Bills with a sell_order sort by it first. A
            // NULL or zero sell_order counts as 9999, so those bills follow. Ties are broken by
            // newest crdate, then by code.
            pt.PrimaryKey =
                "(case isnull(sell_order,0) when 0 then 9999 else sell_order end),crdate desc,code";
            pt = db.PageQuery(pt, new { });

            return pt;
        }

        #endregion

        #region 【新增配货】

        /// <summary>
        /// 根据ID获取批发销售配货的信息
        /// </summary>
        public DbObject GetWholeSaleSellPickMainById(DbBase db, string id, string depot_id)
        {
            // Returns a single row: the bill's header joined to its two depots, plus znums as the
            // sum of its u_sellsub quantities. The depot joins are inner, so a bill whose depot
            // row is missing returns nothing. znums stays NULL when the bill has no lines or they
            // sum to zero.
            return db.QueryItem(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
CREATE TABLE #temp
(
   id VARCHAR(100),
   code VARCHAR(50),
   set_date DATETIME,
   boxid VARCHAR(100),
   setdepot_id VARCHAR(100),
   setdepotid VARCHAR(100),
   setdepot_name VARCHAR(100),
   depot_id VARCHAR(100),
   depotid VARCHAR(100),
   depot_name VARCHAR(100),
   selltype VARCHAR(100),
   customer_id VARCHAR(100),
   customer_mobtel VARCHAR(100),
   customer_name VARCHAR(100),
   comment VARCHAR(500),
   znums VARCHAR(50),
   byref INT,
   bill VARCHAR(50),
   cz_code VARCHAR(50)
)
   
--主数据
INSERT #temp(id,code,set_date,setdepot_id,setdepotid,setdepot_name,depotid,depot_name,depot_id,
             selltype,boxid,comment,bill,byref,cz_code)
SELECT a.id,a.code,a.set_date,c.id AS setdepot_id,c.depotid AS setdepotid,c.s_name AS setdepot_name,
       d.depotid,d.s_name AS depot_name,d.id AS depot_id,a.selltype,a.boxid,a.comment,a.bill,a.byref,a.cz_code
FROM dbo.u_sell AS a
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
WHERE a.id = @id

--明细
UPDATE a SET a.znums = CASE WHEN ISNULL(b.znums, 0) != 0 THEN b.znums END
FROM #temp AS a
INNER JOIN (
    SELECT t1.code,SUM(t1.nums) AS znums
    FROM dbo.u_sellsub AS t1
    WHERE t1.code = @id
    GROUP BY t1.code
) AS b ON a.id = b.code

SELECT *
FROM #temp", new { id, depot_id });
        }

        /// <summary>
        /// 根据ID获取批发销售配货的明细
        /// </summary>
        public DbArray GetWholeSaleSellPickSubById(DbBase db, string id)
        {
            var sql = new StringBuilder();

            // Three kinds of rows are stacked into #temp_main, and each kind fills different
            // columns. The first kind is this bill's own lines. The second is the quantities on
            // bills whose cz_id is this bill (znums). The third is the quantities in boxes whose
            // cz_id is this bill (tmbox_nums). Grouping by clothing_id then merges them so each
            // item carries nums, znums and tmbox_nums side by side. MAX can pick out the line
            // values because the other two row kinds leave those columns NULL.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	sub_id VARCHAR(50),
	wms_states INT,
	clothing_id BIGINT,
	nums INT,
	x_price NUMERIC(18,6),
	j_cost NUMERIC(18,6),
	j_price NUMERIC(18,6),
	discount NUMERIC(18,6),
	s_price NUMERIC(18,6),
	comment VARCHAR(300),
	znums INT,
	tmbox_nums INT
)

INSERT INTO #temp_main(sub_id,wms_states,clothing_id,nums,x_price,j_cost,j_price,discount,s_price,comment)
SELECT a.id,ISNULL(a.wms_states, 0) AS wms_states,a.clothing_id,a.nums,a.x_price,a.j_cost,a.j_price,a.discount,a.s_price,a.comment
FROM dbo.u_sellsub AS a
WHERE a.code = @id

INSERT INTO #temp_main(clothing_id,znums)
SELECT a.clothing_id,SUM(a.nums) AS znums
FROM dbo.u_sellsub AS a
INNER JOIN dbo.u_sell AS b ON a.code = b.id
WHERE b.cz_id = @id
GROUP BY a.clothing_id

INSERT INTO #temp_main(clothing_id,tmbox_nums)
SELECT a.clothing_id,a.nums
FROM dbo.u_tmboxsub AS a 
INNER JOIN dbo.u_tmbox AS b ON a.code = b.id
WHERE b.cz_id = @id

IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT MAX(a.sub_id) AS sub_id,MAX(a.wms_states) AS wms_states,a.clothing_id,SUM(nums) AS nums,MAX(comment) AS comment,
	   MAX(a.x_price) AS x_price,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
	   SUM(a.znums) AS znums,SUM(a.tmbox_nums) AS tmbox_nums,CAST(NULL AS INT) AS ref_nums
INTO #temp_summery
FROM #temp_main AS a
GROUP BY a.clothing_id


IF OBJECT_ID('tempdb..#temp_ref')<>0 DROP TABLE #temp_ref
SELECT aa.clothing_id,SUM(aa.ref_nums) AS ref_nums
INTO #temp_ref
FROM (
	--参照单据
	SELECT c.clothing_id,-1 * c.nums AS ref_nums
	FROM u_quota AS a,u_sell AS b,u_sellsub AS c
	WHERE a.id = b.cz_id AND b.id = c.code
	AND b.sure > 0 AND EXISTS(SELECT 1 FROM dbo.u_sell AS t1 WHERE t1.id = @id AND t1.cz_id = a.id)
	UNION ALL
    SELECT b.clothing_id,b.nums AS ref_nums
	FROM dbo.u_quota AS a,u_quotasub AS b
	WHERE a.id = b.code AND a.sure > 0 
	AND EXISTS(SELECT 1 FROM u_sell t1 WHERE t1.id = @id AND t1.cz_id = a.id)
) AS aa
GROUP BY aa.clothing_id

UPDATE a SET a.ref_nums = b.ref_nums
FROM #temp_summery AS a
INNER JOIN #temp_ref AS b ON a.clothing_id = b.clothing_id

SELECT a.sub_id,a.wms_states,c.styleid AS code,CAST(b.color_id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(b.style_id AS VARCHAR(50)) AS id,a.j_cost,a.j_price,c.s_name AS name,a.nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(b.size_id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.nums AS spsums,CAST(b.style_id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url,a.comment,
       CASE WHEN ISNULL(a.znums, 0) != 0 THEN a.znums END AS znums,
       CASE WHEN ISNULL(a.tmbox_nums, 0) != 0 THEN a.tmbox_nums END AS tmbox_nums,a.nums AS sell_nums,
       a.ref_nums
FROM #temp_summery AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;");

            // ref_nums, computed in the batch, is the posted quota quantity for this bill's source
            // u_quota minus the quantities already on posted sales bills against that quota. For
            // example, a quota of 20 with posted sales of 5 and 8 gives 7. Items with no quota or
            // sales rows keep ref_nums NULL. The inner joins to clothing, style, color and size
            // drop items missing from those tables.
            return db.Query(sql.ToString(), new { id });
        }

        /// <summary>
        /// 汇总配货单列表的合计
        /// </summary>
        public DbArray GetWholeSaleIndepotBySummery(DbBase db, string temp_main)
        {
            var sql = new StringBuilder();

            // Totals the rows that QuerySellPickInfo put into temp_main. Here states holds the row
            // count rather than a state, and xuhao holds the fixed caption. SUM skips the NULLs
            // that NULLIF produced for zero values.
            sql.AppendLine(@"
SELECT '合计' AS xuhao,count(1) AS states,
       SUM(box_count) AS box_count,
       SUM(znums) AS znums,
       SUM(box_nums) AS box_nums,
       SUM(cy_nums) AS cy_nums
FROM " + temp_main + " AS a");

            return db.Query(sql.ToString(), new { });
        }
        #endregion

        #region 【配货数据】

        /// <summary>
        /// 获取配货单信息
        /// </summary>
        public DbObject GetSellPick(DbBase db, string id)
        {
            return db.QueryItem("SELECT * FROM u_sell WHERE id = @id", new { id });
        }

        /// <summary>
        /// 检查配货资料状态
        /// </summary>
        public void CheckSellPickStates(DbBase db, string id)
        {
            // The checks run in the order deleted, closed (ov_sure), audited (chk_sure), posted
            // (sure). A bill in several states reports the first one that matches, and a bill that
            // passes all four returns normally.
            var item = db.QueryItem("SELECT * FROM u_sell WHERE id = @id", new { id });

            if (item.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }
            else if (item.GetInt32("ov_sure") > 0)
            {
                throw new ResultException("单据已结案，不允许此操作！");
            }
            else if (item.GetInt32("chk_sure") > 0)
            {
                throw new ResultException("单据已审核，不允许此操作！");
            }
            else if (item.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已登账，不允许此操作！");
            }
        }

        /// <summary>
        /// 更新配货资料
        /// </summary>
        public void UpdateSellPick(DbBase db, object data, object where)
        {
            db.Update("u_sell", data, where);
        }

        /// <summary>
        /// 删除配货资料之明细
        /// </summary>
        public void DeleteSellPickSub(DbBase db, string id)
        {
            // Removes u_sellstyle rows as well as u_sellsub rows, because InsertSellPickSub
            // rebuilds both from scratch.
            db.Delete("u_sellstyle", new { code = id });
            db.Delete("u_sellsub", new { code = id });
        }

        /// <summary>
        /// 删除配货资料之装箱清单
        /// </summary>
        public void DeleteSellPickTmBox(DbBase db, string id)
        {
            // Box ids are collected first so that each box's u_tmboxsub lines can be deleted along
            // with its u_tmbox header. Rows keyed by the bill id in u_sellpick and u_tmboxref are
            // deleted too, which undoes what EditSellPick and addtmboxref wrote.
            DbArray p_box = db.Query("SELECT a.id FROM u_tmbox AS a WHERE a.cz_id = @cz_id", new { cz_id = id });

            db.Delete("u_sellpick", new { code = id });
            db.Delete("u_tmboxref", new { code = id });

            foreach (DbObject ox in p_box)
            {
                db.Delete("u_tmboxsub", new { code = ox.GetString("id") });
                db.Delete("u_tmbox", new { id = ox.GetString("id") });
            }
        }

        /// <summary>
        /// 新增配货资料之明细
        /// </summary>
        public void InsertSellPickSub(DbBase db, string id, string tableName)
        {
            // Rebuilds the lines from tableName, which must provide style_id, color_id, size_id,
            // nums and the price columns. The first insert writes one u_sellstyle row per style,
            // with boxid set to CZ plus a five-digit row number (the third style gets CZ00003).
            // The second insert writes one u_sellsub row per style and clothing item, linked to
            // its style row by id. It expects no earlier u_sellstyle rows for the bill, since
            // those would join as well. A color and size pair with no b_clothing row gets a NULL
            // clothing_id.
            db.Execute(@"
--款式明细
INSERT INTO dbo.u_sellstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,a.style_id,SUM(CAST(a.nums AS INT)) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
LEFT JOIN dbo.b_clothing AS c ON a.style_id = c.style_id AND a.color_id = c.color_id AND a.size_id = c.size_id
GROUP BY a.style_id;

--数量明细
INSERT INTO u_sellsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,c.id AS clothing_id,
       SUM(CAST(a.nums AS INT)) AS nums,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
INNER JOIN u_sellstyle b ON a.style_id = b.style_id
LEFT JOIN dbo.b_clothing AS c ON a.style_id = c.style_id AND a.color_id = c.color_id AND a.size_id = c.size_id
WHERE b.code = @code
GROUP BY b.id,c.id", new {code = id});
        }
        #endregion

        #region 【作废】

        /// <summary>
        /// 删除 u_sell
        /// </summary>
        public void DeleteSellPick(DbBase db, string id)
        {
            // Deletes only the header row. Lines and boxes are removed by DeleteSellPickSub and
            // DeleteSellPickTmBox.
            db.Delete("u_sell", new { id });
        }

        #endregion

        #region 【出货】

        //将销售编号插入到表u_tmboxref中
        public void addtmboxref(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // The MERGE matches on the bill code alone. The first call copies every u_sellsub line
            // into u_tmboxref. Once any row exists for the bill, later calls insert nothing, even
            // for lines added afterwards.
            sql.AppendLine(@"MERGE INTO dbo.u_tmboxref AS aa
USING
( 
	SELECT dbo.func_newid() AS id,a.id AS code,b.clothing_id,b.nums,b.j_cost,b.j_price,b.x_price,b.discount,b.s_price
	FROM dbo.u_sell a
	INNER JOIN dbo.u_sellsub b ON a.id=b.code
	WHERE a.id = @id
) AS bb ON aa.code = bb.code
WHEN NOT MATCHED THEN
INSERT(id,code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.j_cost,bb.j_price,bb.x_price,bb.discount,bb.s_price);");
            db.Execute(sql.ToString(), new { id });
        }


        public void updateBoxSummary(DbBase db, string id)
        {
            // Here id is a u_tmbox id. The CTE always returns one row, so a box with no lines gets
            // znums 0 instead of NULL.
            string sql = @"with sub as
(
    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id
)
update a
set a.znums = isnull(b.znums,0)
from u_tmbox a,sub b where a.id=b.code;";

            db.Execute(sql, new { id });
        }

        public DbObject getSellTmbox(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT id,code,znums,d_type,depot_id FROM u_sell WHERE id=@id");
            // Returns the bill header fields that the shipping steps read. If no bill has that id,
            // the DbObject comes back empty.
            return db.QueryItem(sql.ToString(), new { id });
        }

        public DbArray getSellSubTmbox(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT clothing_id,nums FROM dbo.u_sellsub WHERE code=@id");
            return db.Query(sql.ToString(), new { id });
        }

        //获取出货的批数
        public int getBox(DbBase db, string cz_id)
        {
            // ISNULL makes the first batch for a cz_id number 1. After that the result is the
            // highest sellbox plus one, so boxes 1 and 2 lead to 3. The unboxing cast needs the
            // value to come back as a SQL int.
            string sql = @"select isnull(max(sellbox),0) as sellbox from u_tmbox where cz_id = @cz_id";
            DataTable dt = db.QueryTable(sql, new { cz_id });
            int a = (int)dt.Rows[0]["sellbox"];
            a++;
            return a;
        }

        //  往表里面添加数据
        public void addtmbox(DbBase db, object data)
        {
            db.Insert("u_tmbox", data);
        }

        //往表里面添加数据
        public void addtmboxsub(DbBase db, object data)
        {
            // data must supply id, code, clothing_id and nums. Adding the same item to the same
            // box again adds the quantities, so 3 and then 2 leaves 5. The supplied id is used
            // only on the first insert.
            string sql = @"MERGE INTO u_tmboxsub AS aa
USING
(
	SELECT @id AS id,@code AS code,@clothing_id AS clothing_id,@nums AS nums
) AS bb ON aa.code = bb.code AND aa.clothing_id=bb.clothing_id 
WHEN MATCHED THEN UPDATE SET aa.nums = ISNULL(aa.nums,0) + ISNULL(bb.nums,0)
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums);";
            db.Execute(sql, data);
        }


        /// <summary>
        /// data supplies id (the bill), name and date. box_nums sums znums over the bill's boxes,
        /// so updateBoxSummary should have run for each box first. box_count is the highest
        /// sellbox. With no boxes, both values are NULL. Each call inserts a new u_sellpick row
        /// with states and prn_count set to 0.
        /// </summary>
        public void EditSellPick(DbBase db, object data)
        {
            //在配货添加数据
            db.Execute(@"
DECLARE @box_nums INT, @box_count INT;
SELECT @box_nums = SUM(znums), @box_count = MAX(sellbox)
FROM u_tmbox
WHERE cz_id = @id;

INSERT INTO u_sellpick(code, states, prn_count, box_nums, tz_name, tz_date, box_count)
VALUES(@id, 0, 0, @box_nums, @name, @date, @box_count);", data);
        }

        #endregion


        public DASellPick()
        {
        }
    }


}

/*
 * Data access for picking and boxing of sell orders (u_sell) and a second order kind (u_selljh),
 * with pick state kept in u_sellpick and boxes in u_tmbox/u_tmboxsub. query builds a filtered,
 * paged list in two passes: the first pass pages ids into a temp table, and the second joins back
 * for full columns. The box-difference flow also runs in two steps. getSellBoxCySub or
 * getSelljhBoxCySub first writes ordered versus boxed quantities per clothing item to a temp table
 * with columns id, clothing_id, s_nums and b_nums, which are the columns the Get…BoxCySub(a/b)
 * methods and getTempTableSizeList read from their table argument. Those methods then add stock,
 * style, color, size and seat data to that table.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Quota.DataAccess
{
    public class DASellPick
    {
        /// <summary>
        /// 加载
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pt,CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // Only sells with bypick set are listed. The f1 join is used only by the Customer
            // filter below, and the e join to u_sellpick may find no row, so its columns can be
            // null.
            s.AppendLine(@"
SELECT a.id,a.code,a.crdate,c.depotid AS setdepotid,c.s_name AS setdepot_name,b.depotid,b.s_name AS depot_name,
       d.merchantid,d.s_name AS merchant_name,e.states,e.box_nums,e.tz_name,e.tz_date,e.prn_count,e.prn_name,
       e.prn_date,e.box_count AS box_count,e.take_name,e.take_date,log.exp_name,log.exp_number
FROM dbo.u_sell AS a 
LEFT JOIN dbo.b_depot b ON a.depot_id=b.id 
LEFT JOIN dbo.b_depot c ON a.setdepot_id=c.id
LEFT JOIN b_merchant d ON b.merchant_id = d.id
LEFT JOIN b_merchant f1 ON c.parentid = f1.id
LEFT JOIN u_logistics log ON a.id=log.code
LEFT JOIN u_sellpick e ON a.id = e.code
WHERE ISNULL(bypick,0) = 1");
            //状态：全部
            if (p.CheckParameter("filter_states"))
            {
                // Value 9 keeps every row except those with byselljh set whose sure is not
                // positive; rows without byselljh always pass because the CASE yields 1.
                if (p.Get("filter_states").ToInt32() == 9)
                {
                    s.AppendLine("AND CASE WHEN ISNULL(byselljh,0)=1 THEN a.sure ELSE 1 END > 0");
                }
                //状态：未审核
                if (p.Get("filter_states").ToInt32() == 0)
                {
                    // Unaudited means states below 2 and not flagged byselljh, which is the same
                    // base as values 2 to 4.
                    s.AppendLine("AND a.states < 2 AND ISNULL(a.byselljh,0) = 0");
                }
                //状态：已审核
                if (p.Get("filter_states").ToInt32() == 1)
                {
                    // Audited is the only state filter that does not also exclude byselljh rows.
                    s.AppendLine("AND a.states = 2");
                }
                //状态：未配货
                if (p.Get("filter_states").AsInt32 == 2)
                {
                    // Values 2, 3 and 4 map to pick states 0, 1 and 2. ISNULL puts sells with no
                    // u_sellpick row into state 0 (not picked yet).
                    s.AppendLine("AND a.states < 2 AND ISNULL(a.byselljh,0) = 0 AND ISNULL(e.states,0)=0");
                }
                //状态：配货中
                if (p.Get("filter_states").AsInt32 == 3)
                {
                    s.AppendLine("AND a.states < 2 AND ISNULL(a.byselljh,0) = 0 AND ISNULL(e.states,0)=1");
                }
                //状态：已完成
                if (p.Get("filter_states").AsInt32 == 4)
                {
                    s.AppendLine("AND a.states < 2 AND ISNULL(a.byselljh,0) = 0 AND ISNULL(e.states,0)=2"); 
                }
               
            }
            //来源类型
            if (p.CheckParameter("filter_salestype"))
            {
                // The condition names @filter_salestype, whose value is supplied later in the
                // parameter object given to PageExecTempTable.
                s.AppendLine("AND a.salestype = @filter_salestype");
            }
            //日期类型
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses which date column the @filter_begdate/@filter_enddate range
                // applies to: 0 is creation, 1 is check and 2 is sure date. Any other value adds
                // no date condition.
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine("AND a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine("AND a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine("AND a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // 用户类型的过滤条件
            if (p.UserType == EnumUserType.Customer)
            {
                // Customers see only sells whose source depot's parent merchant has m_type 10.
                s.AppendLine("AND f1.m_type IN (10)");
                
                // 按调出仓的过滤
                if (p.CheckParameter("filter_setdpt"))
                {
                    // The permission table name is interpolated into the SQL. When filter_setdpt
                    // is present, only depots marked selection=1 pass; otherwise any depot with
                    // access=1 passes.
                    s.AppendLine($"AND exists(select 1 from {p.PowerSetdptTable} t1 WHERE t1.id = a.setdepot_id AND t1.selection=1 and t1.access = 1)");
                }
                else
                {
                    s.AppendLine($"AND exists(select 1 from {p.PowerSetdptTable} t1 WHERE t1.id = a.setdepot_id AND t1.access = 1)");
                }
                
                // 权限中的调入部门过滤
                if (p.CheckParameter("filter_getdpt"))
                {
                    // This is the same rule for the destination depot, checked against the
                    // destination permission table.
                    s.AppendLine($"AND exists(select 1 from {p.PowerGetdptTable} t1 WHERE t1.id = a.depot_id AND t1.selection=1 and t1.access = 1)");
                }
                else
                {
                    s.AppendLine($"AND exists(select 1 from {p.PowerGetdptTable} t1 WHERE t1.id = a.depot_id AND t1.access = 1)");
                }
            }
            
            // 用户类型的过滤条件
            if (p.UserType == EnumUserType.Merchant)
            {
                // Merchants see only sells where both the destination and source depots belong to
                // their own parent (@parentid).
                s.AppendLine("AND b.parentid = @parentid and b.parentid = c.parentid");
                
                // 按调出仓的过滤
                if (p.CheckParameter("filter_setdpt"))
                {
                    s.AppendLine($"AND exists(select 1 from {p.PowerSetdptTable} t1 where t1.id = a.setdepot_id AND t1.selection=1 and t1.access = 1)");
                }
                else
                {
                    s.AppendLine($"AND exists(select 1 from {p.PowerSetdptTable} t1 where t1.id = a.setdepot_id AND t1.access = 1)");
                }
                // 按目标仓的过滤
                if (p.CheckParameter("filter_getdpt"))
                {
                    s.AppendLine($"AND exists(select 1 from {p.PowerGetdptTable} t1 where t1.id = a.depot_id AND t1.selection=1 AND t1.access = 1)");
                }
                else
                {
                    s.AppendLine($"AND exists(select 1 from {p.PowerGetdptTable} t1 where t1.id = a.depot_id AND t1.access = 1)");
                }
            }
            // 按存在款式表的过滤
            if (p.byCheckStyle)
            {
                // This keeps sells having at least one style line whose style is both selected and
                // accessible in the user's style permission table.
                s.AppendLine($@"AND exists(select 1 from u_sellstyle t1,{p.PowerStyleTable} t2 
where t1.code = a.id AND t1.style_id = t2.id AND t2.selection=1 AND t2.access=1)");
            }
            // 搜索文本的过滤条件
            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search text adds no condition. Otherwise the text is matched as a
                // substring of the code, the text fields and either depot's id or name, with
                // ISNULL so null columns compare as ''.
                if (p.Get("filter_search_text").Value != "")
                {
                    s.AppendLine(@"
AND (a.code LIKE '%'+@filter_search_text+'%'
OR ISNULL(a.bill,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.selltype,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.salestype,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.cz_code,'') LIKE '%'+@filter_search_text+'%'
OR ISNULL(a.comment,'') LIKE '%'+@filter_search_text+'%'
OR ISNULL(b.depotid,'') LIKE '%'+@filter_search_text+'%'
OR ISNULL(b.s_name,'') LIKE '%'+@filter_search_text+'%'
OR ISNULL(c.depotid,'') LIKE '%'+@filter_search_text+'%'
OR ISNULL(c.s_name,'') LIKE '%'+@filter_search_text+'%')");
                }
            }
            // 按用户品牌的过滤
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // When system parameter P1002033 is on, a sell passes if any of its style lines
                // belongs to a brand selected for @user_id, or if it has states 0 and no style
                // lines at all. The UNION ALL gathers both kinds of code, and EXISTS then matches
                // them against a.id.
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_sellstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_sell AS s1 (NOLOCK)
	    LEFT JOIN u_sellstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            // The first pass ends with the filtered SQL and the sort "crdate desc,code" handed to
            // PageExecTempTable, which writes the page into pt.MainTempTable. Every parameter is
            // passed even when its condition was not added.
            pt.Sql = s.ToString();
            pt.PrimaryKey = "crdate desc,code";
            db.PageExecTempTable(pt, new
            {
                parentid = p.Parent_Id,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_salestype = p.Get("filter_salestype").Value,
                user_id = p.User_Id
            });

            // The second pass reads only the paged rows and rejoins u_sell for the columns not
            // carried in the page. cy_nums is the order total minus boxed quantity; for example,
            // znums 120 and box_nums 80 give 40, and a missing value counts as 0. The crdate
            // returned here is the pick record's tz_date, not the sell's creation date, and a
            // missing pick state is shown as 0.
            StringBuilder b = new StringBuilder();
            b.AppendLine($@"
SELECT a.id,a.code,a.bill,a.cz_code,tb2.setdepotid,tb2.setdepot_name,
	   tb2.depotid,tb2.depot_name,tb2.merchantid,tb2.merchant_name,
	   a.znums,tb2.box_nums,ISNULL(a.znums,0)-ISNULL(tb2.box_nums,0) AS cy_nums,a.xpsums,a.jpsums,
       a.spsums,tb2.tz_name,tb2.tz_date,a.cr_name,a.cr_date,a.chk_name,a.chk_date,a.sure_date,
       a.sure_name,a.comment,a.comment1,a.selltype,tb2.tz_date as crdate,
       ISNULL(tb2.states,0) AS states,a.depot_id,a.chk_sure,a.sure,a.cz_id,a.salestype,
       tb2.prn_count,tb2.prn_name,tb2.prn_date,tb2.box_count AS box_count,tb2.take_name,tb2.take_date,b.wms_name,tb2.exp_name,tb2.exp_number
FROM {pt.MainTempTable} AS tb2
LEFT JOIN dbo.u_sell AS a on tb2.id = a.id
LEFT JOIN dbo.view_wms_states b ON a.wms_states=b.wms_states
ORDER BY tb2.sys_row_number");

            // ORDER BY sys_row_number keeps the order the first pass paged in.
            pt.Data = db.Query(b.ToString());
            return pt;
        }

        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="code">出库单号</param>
        /// <returns></returns>
        public DbObject getItem(DbBase db, string code)
        {
            // Returns the whole u_sell row whose id matches code.
            string strSql = "select * from u_sell where id = @code";
            return db.QueryItem(strSql, new { code });
        }

        /// <summary>
        /// 检测是否存在箱单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public bool existsSellTmbox(DbBase db, string code)
        {
            // True when at least one box is linked to the order through cz_id, whether or not it
            // has lines.
            string strSql = "select id from u_tmbox where cz_id = @code";
            return db.ExistsSql(strSql, new { code });
        }

        /// <summary>
        /// 计算箱单差异款式表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public string GetSellBoxCySuba(DbBase db, string table)
        {
            // Starting from a per-clothing s_nums/b_nums table, this keeps only rows whose
            // difference is not zero and adds the stock (kcnums) at the sell's source depot plus
            // style, color and size. xuhao numbers the rows by style, color, size order and size
            // id, and serves as the key for the seat step. It then collects each row's distinct
            // seat ids from #table2 and joins them with commas through STUFF/FOR XML. For example,
            // seats A1 and B2 become "A1,B2". Rows with no seat keep a null seat_value. #table2 is
            // dropped first if it exists, so a second run on the same connection does not fail.
            SqlBuilderEntity b = new SqlBuilderEntity(db);
            b.AppendLine($@"SELECT a.*,ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) AS cynums,
	c.k_num AS kcnums,
	s2.styleid,s2.s_name AS style_name,
	s3.colorid,s3.colorname AS color_name,
	s4.sizeid,CAST(NULL AS VARCHAR(500)) AS seat_value,
	ROW_NUMBER()OVER(ORDER BY s2.styleid,s3.colorid,s4.showorder,s4.sizeid) AS xuhao,
	c.depot_id,s1.style_id,s1.color_id
INTO @@temptable
FROM {table} a
LEFT JOIN u_sell b ON a.id = b.id
LEFT JOIN view_b_stock c ON b.setdepot_id = c.depot_id AND a.clothing_id = c.clothing_id
LEFT JOIN dbo.b_clothing s1 ON a.clothing_id = s1.id 
LEFT JOIN b_style s2 ON s1.style_id = s2.id 
LEFT JOIN b_color s3 ON s1.color_id = s3.id 
LEFT JOIN dbo.b_size s4 ON s1.size_id = s4.id
WHERE ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) <> 0;

--计算仓位
IF OBJECT_ID('tempdb..#table2')<>0 DROP TABLE #table2
select xuhao,b.id,d1.style_id,d1.color_id,d2.seatid 
INTO #table2
FROM @@temptable b
left join b_clothing d1 on b.clothing_id = d1.id
left join view_depot_clothing_seat c1 on b.depot_id = c1.depot_id and b.clothing_id = c1.clothing_id
left join b_seat d2 on c1.seat_id = d2.id
group by xuhao,b.id,d1.style_id,d1.color_id,d2.seatid;

WITH sub AS 
(
	SELECT xuhao,STUFF((SELECT ','+t1.seatid  FROM #table2 AS t1
						WHERE t1.xuhao = a.xuhao
							FOR XML PATH('')),1,1,'')   AS seatid                    
	FROM #table2 AS a
	WHERE ISNULL(seatid,'') <> '' 
	GROUP BY xuhao
	)
UPDATE aa
SET aa.seat_value = bb.seatid
FROM @@temptable aa,sub bb 
WHERE aa.xuhao = bb.xuhao;");

            b.Execute();
            return b.TableName;
        }

        /// <summary>
        /// 计算箱单差异款式表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public string GetSelljhBoxCySuba(DbBase db, string table)
        {
            // This is the same computation as GetSellBoxCySuba, except that the source depot comes
            // from u_selljh.
            SqlBuilderEntity b = new SqlBuilderEntity(db);
            b.AppendLine($@"SELECT a.*,ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) AS cynums,
	c.k_num AS kcnums,
	s2.styleid,s2.s_name AS style_name,
	s3.colorid,s3.colorname AS color_name,
	s4.sizeid,CAST(NULL AS VARCHAR(500)) AS seat_value,
	ROW_NUMBER()OVER(ORDER BY s2.styleid,s3.colorid,s4.showorder,s4.sizeid) AS xuhao,
	c.depot_id,s1.style_id,s1.color_id
INTO @@temptable
FROM {table} a
LEFT JOIN u_selljh b ON a.id = b.id
LEFT JOIN view_b_stock c ON b.setdepot_id = c.depot_id AND a.clothing_id = c.clothing_id
LEFT JOIN dbo.b_clothing s1 ON a.clothing_id = s1.id 
LEFT JOIN b_style s2 ON s1.style_id = s2.id 
LEFT JOIN b_color s3 ON s1.color_id = s3.id 
LEFT JOIN dbo.b_size s4 ON s1.size_id = s4.id
WHERE ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) <> 0;

--计算仓位
IF OBJECT_ID('tempdb..#table2')<>0 DROP TABLE #table2
select xuhao,b.id,d1.style_id,d1.color_id,d2.seatid 
INTO #table2
FROM @@temptable b
left join b_clothing d1 on b.clothing_id = d1.id
left join view_depot_clothing_seat c1 on b.depot_id = c1.depot_id and b.clothing_id = c1.clothing_id
left join b_seat d2 on c1.seat_id = d2.id
group by xuhao,b.id,d1.style_id,d1.color_id,d2.seatid;

WITH sub AS 
(
	SELECT xuhao,STUFF((SELECT ','+t1.seatid  FROM #table2 AS t1
						WHERE t1.xuhao = a.xuhao
							FOR XML PATH('')),1,1,'')   AS seatid                    
	FROM #table2 AS a
	WHERE ISNULL(seatid,'') <> '' 
	GROUP BY xuhao
	)
UPDATE aa
SET aa.seat_value = bb.seatid
FROM @@temptable aa,sub bb 
WHERE aa.xuhao = bb.xuhao;");

            b.Execute();
            return b.TableName;
        }

        /// <summary>
        /// 加载箱单式码数表(尺码列转行)
        /// </summary>
        public DbArray getTempTableSizeList(DbBase db, string table)
        {
            // Returns one row per distinct size among the clothing items still differing, for use
            // as size columns. Because rows are grouped by sizeid, a size that appears with
            // several showorder values is sorted by the largest one.
            string strSql = $@"SELECT c.sizeid
FROM {table} a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id 
LEFT JOIN dbo.b_size c ON b.size_id = c.id 
WHERE ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) <> 0
GROUP BY c.sizeid
ORDER BY MAX(c.showorder),c.sizeid;";
            return db.Query(strSql);
        }

        /// <summary>
        /// 计算可装箱数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string getSellBoxCySub(DbBase db, string id)
        {
            // Quantities on the sell's lines become s_nums, and quantities in every box tied to
            // the sell become b_nums, then both are summed per clothing item. SUM ignores nulls,
            // so an item that is only ordered gets a null b_nums. For example, 10 ordered and
            // boxes of 4 and 3 give s_nums 10 and b_nums 7, a difference of 3. An item boxed but
            // not ordered gets a null s_nums and later a negative difference.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.AppendLine(@"WITH sub  AS 
(
	SELECT clothing_id,a.nums AS s_nums,CAST(NULL AS INT) AS b_nums FROM dbo.u_sellsub a(nolock) WHERE code =@id
	UNION ALL
	SELECT b.clothing_id,NULL,b.nums AS b_nums 
	FROM dbo.u_tmbox a(nolock),dbo.u_tmboxsub b(nolock) WHERE a.id = b.code AND a.cz_id = @id
	) 
SELECT @id as id,clothing_id,SUM(s_nums) AS s_nums,SUM(b_nums) AS b_nums
INTO @@temptable
FROM sub 
GROUP BY sub.clothing_id;");
            s.Execute(new { id });
            return s.TableName;
        }

        /// <summary>
        /// 计算可装箱数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string getSelljhBoxCySub(DbBase db, string id)
        {
            // This is the same per-item sum, taking ordered quantities from u_selljhsub instead of
            // u_sellsub.
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.AppendLine(@"WITH sub  AS 
(
	SELECT clothing_id,a.nums AS s_nums,CAST(NULL AS INT) AS b_nums FROM dbo.u_selljhsub a(nolock) WHERE code =@id
	UNION ALL
	SELECT b.clothing_id,NULL,b.nums AS b_nums 
	FROM dbo.u_tmbox a(nolock),dbo.u_tmboxsub b(nolock) WHERE a.id = b.code AND a.cz_id = @id
	) 
SELECT @id as id,clothing_id,SUM(s_nums) AS s_nums,SUM(b_nums) AS b_nums
INTO @@temptable
FROM sub 
GROUP BY sub.clothing_id;");
            s.Execute(new { id });
            return s.TableName;
        }
       
        /// <summary>
        /// 查询发货数和装箱数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getSelljhznums(DbBase db, string code)
        {
            // The left join keeps the order even with no u_sellpick row, in which case box_nums is
            // null. box_count counts every box linked through cz_id, including boxes with no
            // lines.
            String strSql = @"SELECT a.znums,b.box_nums,
    (select count(*) from u_tmbox where cz_id = @id) as box_count
FROM u_selljh a
left join dbo.u_sellpick b on a.id = b.code
WHERE a.id=@id";
            return db.QueryItem(strSql, new { id = code });
        }
        /// <summary>
        /// 计算箱单差异款式表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public string GetjhBoxCySubb(DbBase db, string table)
        {
            // This runs the same SQL as GetSelljhBoxCySuba and reads the source depot from
            // u_selljh.
            SqlBuilderEntity b = new SqlBuilderEntity(db);
            b.AppendLine($@"SELECT a.*,ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) AS cynums,
	c.k_num AS kcnums,
	s2.styleid,s2.s_name AS style_name,
	s3.colorid,s3.colorname AS color_name,
	s4.sizeid,CAST(NULL AS VARCHAR(500)) AS seat_value,
	ROW_NUMBER()OVER(ORDER BY s2.styleid,s3.colorid,s4.showorder,s4.sizeid) AS xuhao,
	c.depot_id,s1.style_id,s1.color_id
INTO @@temptable
FROM {table} a
LEFT JOIN u_selljh b ON a.id = b.id
LEFT JOIN view_b_stock c ON b.setdepot_id = c.depot_id AND a.clothing_id = c.clothing_id
LEFT JOIN dbo.b_clothing s1 ON a.clothing_id = s1.id 
LEFT JOIN b_style s2 ON s1.style_id = s2.id 
LEFT JOIN b_color s3 ON s1.color_id = s3.id 
LEFT JOIN dbo.b_size s4 ON s1.size_id = s4.id
WHERE ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) <> 0;

--计算仓位
IF OBJECT_ID('tempdb..#table2')<>0 DROP TABLE #table2
select xuhao,b.id,d1.style_id,d1.color_id,d2.seatid 
INTO #table2
FROM @@temptable b
left join b_clothing d1 on b.clothing_id = d1.id
left join view_depot_clothing_seat c1 on b.depot_id = c1.depot_id and b.clothing_id = c1.clothing_id
left join b_seat d2 on c1.seat_id = d2.id
group by xuhao,b.id,d1.style_id,d1.color_id,d2.seatid;

WITH sub AS 
(
	SELECT xuhao,STUFF((SELECT ','+t1.seatid  FROM #table2 AS t1
						WHERE t1.xuhao = a.xuhao
							FOR XML PATH('')),1,1,'')   AS seatid                    
	FROM #table2 AS a
	WHERE ISNULL(seatid,'') <> '' 
	GROUP BY xuhao
	)
UPDATE aa
SET aa.seat_value = bb.seatid
FROM @@temptable aa,sub bb 
WHERE aa.xuhao = bb.xuhao;
");

            b.Execute();
            return b.TableName;
        }

        /// <summary>
        /// 计算箱单差异款式表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public string GetSelljhBoxCySubb(DbBase db, string table)
        {
            // Despite its name, this joins u_sell for the source depot and so matches
            // GetSellBoxCySuba rather than the u_selljh variants.
            SqlBuilderEntity b = new SqlBuilderEntity(db);
            b.AppendLine($@"SELECT a.*,ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) AS cynums,
	c.k_num AS kcnums,
	s2.styleid,s2.s_name AS style_name,
	s3.colorid,s3.colorname AS color_name,
	s4.sizeid,CAST(NULL AS VARCHAR(500)) AS seat_value,
	ROW_NUMBER()OVER(ORDER BY s2.styleid,s3.colorid,s4.showorder,s4.sizeid) AS xuhao,
	c.depot_id,s1.style_id,s1.color_id
INTO @@temptable
FROM {table} a
LEFT JOIN u_sell b ON a.id = b.id
LEFT JOIN view_b_stock c ON b.setdepot_id = c.depot_id AND a.clothing_id = c.clothing_id
LEFT JOIN dbo.b_clothing s1 ON a.clothing_id = s1.id 
LEFT JOIN b_style s2 ON s1.style_id = s2.id 
LEFT JOIN b_color s3 ON s1.color_id = s3.id 
LEFT JOIN dbo.b_size s4 ON s1.size_id = s4.id
WHERE ISNULL(a.s_nums,0) - ISNULL(a.b_nums,0) <> 0;

--计算仓位
IF OBJECT_ID('tempdb..#table2')<>0 DROP TABLE #table2
select xuhao,b.id,d1.style_id,d1.color_id,d2.seatid 
INTO #table2
FROM @@temptable b
left join b_clothing d1 on b.clothing_id = d1.id
left join view_depot_clothing_seat c1 on b.depot_id = c1.depot_id and b.clothing_id = c1.clothing_id
left join b_seat d2 on c1.seat_id = d2.id
group by xuhao,b.id,d1.style_id,d1.color_id,d2.seatid;

WITH sub AS 
(
	SELECT xuhao,STUFF((SELECT ','+t1.seatid  FROM #table2 AS t1
						WHERE t1.xuhao = a.xuhao
							FOR XML PATH('')),1,1,'')   AS seatid                    
	FROM #table2 AS a
	WHERE ISNULL(seatid,'') <> '' 
	GROUP BY xuhao
	)
UPDATE aa
SET aa.seat_value = bb.seatid
FROM @@temptable aa,sub bb 
WHERE aa.xuhao = bb.xuhao;
");

            b.Execute();
            return b.TableName;
        }

        /// <summary>
        /// 获取装箱数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public int getBoxNums(DbBase db, string code)
        {
            // This sums the line quantities of every box tied to the code. With no box lines, SUM
            // gives NULL rather than 0.
            string strSql = @"SELECT SUM(b.nums) AS box_nums
FROM dbo.u_tmbox a,u_tmboxsub b
WHERE a.cz_id=@code and a.id=b.code";
            return db.QueryItem(strSql, new { code }).GetInt32("box_nums");
        }

        /// <summary>
        /// 装箱数和装箱完成记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getBoxNumsAndCount(DbBase db, string code)
        {
            // box_count here counts only boxes with at least one line, because of the inner join,
            // unlike the box_count subquery in getSellznums.
            string strSql = @"SELECT SUM(b.nums) AS box_nums,count(distinct a.id) as box_count
FROM dbo.u_tmbox a,u_tmboxsub b
WHERE a.cz_id=@code and a.id=b.code";
            return db.QueryItem(strSql, new { code });
        }

        /// <summary>
        /// 查询发货数和装箱数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getSellznums(DbBase db, string id)
        {
            // This is an inner join, so a sell without a u_sellpick row produces no row at all,
            // unlike getSelljhznums.
            String strSql = @"SELECT a.znums,b.box_nums,
    (select count(*) from u_tmbox where cz_id = @id) as box_count
FROM u_sell a,dbo.u_sellpick b
WHERE a.id=b.code and a.id=@id";
            return db.QueryItem(strSql, new { id });
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        public void edit(DbBase db, object p1, object p2)
        {
            // Both objects are passed straight to db.Update on u_sellpick; editStates calls it
            // with the new values first and the code key second.
            db.Update("u_sellpick", p1, p2);
        }

        /// <summary>
        /// 获取打印次数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public int getPrnCount(DbBase db, string code)
        {
            // Reads the print count from the order's u_sellpick row.
            string strSql = @"select prn_count from u_sellpick where code=@code";
            DbObject o = db.QueryItem(strSql, new { code });
            return o.GetInt32("prn_count");
        }

        /// <summary>
        /// 单号状态更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="states"></param>
        /// <param name="code"></param>
        public void editStates(DbBase db, int? states, string code)
        {
            // This inserts a zeroed u_sellpick row when none exists, so that the update that
            // follows always has a row to change. The insert has to run first; otherwise the
            // update on a new order would match nothing.
            string strSql = @"if not exists(select 1 from u_sellpick where code = @code)
begin
    insert into u_sellpick(code,states,prn_count,box_nums)
    values(@code,0,0,0);
end;";

            db.Execute(strSql, new { code });
            db.Update("u_sellpick", new { states }, new { code });
        }

        /// <summary>
        /// 判断装箱数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CheckBoxNums(DbBase db, string id)
        {
            // True when any box tied to the order has a znums above zero; empty boxes do not
            // count.
            return db.ExistsSql("select 1 from u_tmbox where znums>0 and cz_id=@id", new { id });
        }
    }
}

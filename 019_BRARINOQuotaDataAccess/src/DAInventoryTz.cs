/*
 * Reads and writes stock-count documents: headers in u_inventory and u_inventorytz, their style
 * rows (u_inventorystyle, u_inventorytzstyle) and their item rows (u_inventorysub), all through
 * the DbBase passed into each method. Paged lists set pt.Sql and pt.PrimaryKey and then call
 * db.PageQuery. The check_* methods throw ResultException to stop an operation, and most of them
 * skip their test for documents with d_type 3. The difference work runs in order: item rows are
 * built from book stock and counted quantities, style rows are rolled up from the item rows, and
 * header totals are summed last. tempStockDiff creates a caller-named table that queryStockDiff
 * and UpdateSub then read, so the same name has to reach all three.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    /// Has no fields. Every method works only through the DbBase argument and opens no transaction
    /// of its own.
    /// </summary>
    public class DAInventoryTz
    {
        public string insertCrossSubdata(DbBase db, string id)
        {
            SqlBuilderEntity cmd = new SqlBuilderEntity(db);
            // The temp table is dropped first so the CREATE still succeeds when #billsub is left
            // over from an earlier call on the same connection. Each item of document @id becomes
            // three rows: the counted nums (type_sort 1, pd_nums), k_num (type_sort 2, kc_nums)
            // and dnums (type_sort 3, cy_nums). Each row fills only its own quantity column, and
            // the other two stay NULL. For an item with nums 5, k_num 7, dnums -2 and x_price 100,
            // xpsums comes out as 500, 700 and -200. The final SELECT uses inner joins, so an item
            // whose style, color, size or brand row is missing is dropped.
            cmd.AppendLine(@"
IF OBJECT_ID('tempdb..#billsub') <> 0
DROP TABLE #billsub;
CREATE TABLE #billsub
 (
   clothing_id VARCHAR(50) ,
   d_type VARCHAR(50) ,
   nums NUMERIC(18,6) ,
   j_price NUMERIC(18,6),
   x_price NUMERIC(18,6),
   s_price NUMERIC(18,6),
   discount NUMERIC(18,6),
	style_id VARCHAR(50),
	color_id VARCHAR(50),
	size_id VARCHAR(50),
    type_sort int,
pd_nums NUMERIC(18,6) ,
kc_nums NUMERIC(18,6) ,
cy_nums NUMERIC(18,6) ,
 );

insert into #billsub (clothing_id,d_type,nums,j_price,x_price,s_price,discount,
		style_id,color_id,size_id,type_sort,pd_nums)
 SELECT a.clothing_id,'盘点数量',a.nums,a.j_price,a.x_price,a.s_price,a.discount,
		b.style_id,b.color_id,b.size_id,1 as type_sort,a.nums as pd_nums
	FROM u_inventorysub a,dbo.b_clothing b
	WHERE  a.clothing_id=b.id and a.code=@id

insert into #billsub (clothing_id,d_type,nums,j_price,x_price,s_price,discount,
		style_id,color_id,size_id,type_sort,kc_nums)
 SELECT a.clothing_id,'库存数量',a.k_num as nums,a.j_price,a.x_price,a.s_price,a.discount,
		b.style_id,b.color_id,b.size_id,2 as type_sort,a.k_num as kc_nums
	FROM u_inventorysub a,dbo.b_clothing b
	WHERE  a.clothing_id=b.id and a.code=@id

insert into #billsub (clothing_id,d_type,nums,j_price,x_price,s_price,discount,
		style_id,color_id,size_id,type_sort,cy_nums)
 SELECT a.clothing_id,'差异数量',a.dnums as nums,a.j_price,a.x_price,a.s_price,a.discount,
		b.style_id,b.color_id,b.size_id,3 as type_sort,a.dnums as cy_nums
	FROM u_inventorysub a,dbo.b_clothing b
	WHERE  a.clothing_id=b.id and a.code=@id

SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.d_type,a.type_sort,
a.pd_nums,
a.kc_nums,
a.cy_nums,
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
    b.[comment] AS style_comment
INTO @@temptable
FROM #billsub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            cmd.Execute(new { id = id });
            // cmd.TableName is read only after Execute, so the name matches the table the batch
            // just filled.
            return "from " + cmd.TableName + " as tb";
        }
        /// <summary>
        /// Lists other open (states = 0) documents of d_type 0 or 1 in the same depot that could be
        /// merged into document id. The id filter leaves out the document itself.
        /// </summary>
        public DbPageTable querymerge(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();
            // states is a constant 0 cast to int, and the CASE maps d_type 0 to one label and
            // every other value to the second one.
            strSql.AppendLine(@"SELECT a.id,a.code,a.set_date,cast(0 as int) as states,    
    a.d_type,
    case a.d_type when 0 then '全局盘点' else '局部盘点' end as d_type_name,
    a.znums,a.cr_date,a.cr_name,
	c.depotid AS depotid,c.s_name AS depot_name,a.comment
FROM dbo.u_inventory a
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.d_type in(0,1)
    and a.states = 0
    and a.id <> @id
    and a.depot_id=@depot_id");
            pt.Sql = strSql.ToString();
            // Newest set_date comes first, and code breaks ties between documents set on the same
            // date.
            pt.PrimaryKey = "set_date desc,code";
            return db.PageQuery(pt, new { id = p.Get("id").Value, depot_id = p.Get("depot_id").Value });
        }
        /// <summary>
        /// Adds the style rows and item rows of every document listed in result into document id.
        /// Quantities are summed onto rows that already exist, and missing rows are inserted. The
        /// return value is the string form of what db.Execute returns.
        /// </summary>
        public string merge(DbBase db, string id, string result)
        {
            // Strips blanks and single quotes from each entry, so the input "'A1', 'B2'" becomes
            // "A1,B2".
            string ids = string.Join(",", result.Split(',').Select(s => s.Trim().Trim('\'')).ToArray());
            // CHARINDEX on comma-wrapped strings matches whole codes only: ",A1,B2," contains
            // ",A1," but not ",A,". When the source documents disagree on prices or comment, MAX
            // takes the largest value. The style MERGE runs before the item MERGE because sub2
            // reads the target's style rows, and that read gives each new item row a style_code
            // that points at the matching style row. An item whose style has no row in the target
            // gets no row from the second MERGE.
            string sql = @"MERGE u_inventorystyle AS aa
USING
(
	SELECT a.style_id,SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,
		MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
		MAX(a.comment) AS comment
	FROM dbo.u_inventorystyle a
	WHERE CHARINDEX(',' + a.code + ',', ',' + @ids + ',') > 0
	GROUP BY a.style_id
	) bb ON aa.style_id=bb.style_id AND aa.code=@id
WHEN MATCHED THEN UPDATE SET aa.nums=ISNULL(aa.nums,0) + ISNULL(bb.nums,0)
WHEN NOT MATCHED
THEN INSERT(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES(dbo.func_newid(),@id,'L00001',bb.style_id,bb.nums,bb.j_cost,bb.j_price,bb.x_price,bb.discount,
		bb.s_price,bb.comment);

WITH sub AS 
(
	SELECT a.clothing_id,b.style_id,SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,
		MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
		MAX(a.comment) AS comment
	FROM dbo.u_inventorysub a,dbo.b_clothing b
	WHERE CHARINDEX(',' + a.code + ',', ',' + @ids + ',') > 0
		AND a.clothing_id=b.id
	GROUP BY a.clothing_id,b.style_id
	),
sub2 AS 
(
	SELECT a.id,a.style_id
	FROM dbo.u_inventorystyle a
	WHERE a.code=@id
	)
MERGE u_inventorysub AS aa
USING
(
	SELECT a.id AS style_code,
		b.clothing_id,b.nums,b.j_cost,b.j_price,
		b.x_price,b.discount,b.s_price,b.comment
	FROM sub2 a,sub b
	WHERE a.style_id=b.style_id
	) AS bb ON aa.code=@id AND aa.clothing_id=bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=ISNULL(aa.nums,0) + ISNULL(bb.nums,0)
WHEN NOT MATCHED
THEN INSERT(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES(dbo.func_newid(),@id,bb.style_code,bb.clothing_id,bb.nums,bb.j_cost,bb.j_price,bb.x_price,bb.discount,
		bb.s_price,bb.comment);";
            return db.Execute(sql, new { id = id, ids = ids }).ToString();
        }
        /// <summary>
        /// Pages through the styles attached to a u_inventorytz document. The LEFT JOINs keep
        /// styles that have no brand or supplier, with NULL names.
        /// </summary>
        public DbPageTable querystyle2(DbBase db, DbPageTable pt, string id)
        {
            pt.Sql = @"SELECT b.*,c.name AS brand_name,d.s_name AS supplier_name
FROM dbo.u_inventorytzstyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
left join dbo.view_brand c ON b.brand_id = c.id
LEFT JOIN dbo.b_supplier d ON b.supplier_id = d.id 
WHERE a.code = @id";
            pt.PrimaryKey = "styleid";
            return db.PageQuery(pt, new { id = id });
        }
        /// <summary>
        /// Pages through u_inventory documents of d_type 0 or 1. Optional clauses are added only
        /// when CheckParameter reports the matching parameter.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"SELECT a.*,
	c.depotid AS depotid,c.s_name AS depot_name,f.wms_name
FROM dbo.u_inventory a
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
WHERE a.d_type in(0,1)");
            // p.GetDepot supplies a subquery correlated on a.depot_id. Its first argument is 1 or
            // 0 depending on byCheckDepot, and the result is wrapped in EXISTS.
            if (p.byCheckDepot)
            {
                strSql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
            }
            else
                strSql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
            if (p.CheckParameter("filter_states"))
            {
                strSql.AppendLine("and a.states=@filter_states");
            }
            // filter_date picks the column the date range applies to: "0" uses cr_date, "1" uses
            // chk_date and "2" uses sure_date. Any other value adds no date clause.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    strSql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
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
            // A single search text is matched as a substring of the code, depot id, depot name or
            // comment.
            if (p.CheckParameter("filter_search_text"))
            {
                strSql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%')");
            }
            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "set_date desc,code";
            // Values are bound by name to the @ parameters in whichever clauses were appended.
            return db.PageQuery(pt, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value
            });
        }
        /// <summary>
        /// Does the same paging as query, but over u_inventorytz with no d_type limit. WHERE 1=1
        /// lets every later clause start with "and", and the search also covers bill and selltype.
        /// </summary>
        public DbPageTable queryStock(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"SELECT a.*,
	c.depotid AS depotid,c.s_name AS depot_name,
    d.wms_name,
    case a.d_type when 0 then '全局盘点' else '局部盘点' end as d_type_name
FROM dbo.u_inventorytz a
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
left join view_wms_states d on a.wms_states = d.wms_states
WHERE 1=1");
            if (p.byCheckDepot)
            {
                strSql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
            }
            else
                strSql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
            if (p.CheckParameter("filter_states"))
            {
                strSql.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    strSql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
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
                strSql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
            }

            // With system parameter P1002033 on, a document stays visible only if one of its
            // styles belongs to a brand selected (selection = 1) for the current user, or if it is
            // open (states = 0) with no style rows at all. An empty open document is therefore
            // still listed, and one holding only other brands is hidden.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                strSql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_inventorytzstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_inventorytz AS s1 (NOLOCK)
	    LEFT JOIN u_inventorytzstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = strSql.ToString();
            pt.PrimaryKey = "set_date desc,code";
            // user_id is bound here because the brand clause above refers to @user_id.
            return db.PageQuery(pt, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }
        /// <summary>
        /// Returns the whole u_inventorytz header row for id.
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            string strSql = "select * from u_inventorytz where id = @id";
            return db.QueryItem(strSql, new { id = id });
        }
        public void add(DbBase db, object data)
        {
            db.Insert("u_inventorytz", data);
        }
        /// <summary>
        /// p is the header id used as the update key.
        /// </summary>
        public void edit(DbBase db, object data, string p)
        {
            db.Update("u_inventorytz", data, new { id = p });
        }
        /// <summary>
        /// Removes the style rows and item rows keyed by code before the header row keyed by id.
        /// </summary>
        public void del(DbBase db, string id)
        {
            db.Execute("delete from u_inventorytzstyle where code=@id", new { id = id });
            db.Execute("delete from u_inventorytzsub where code=@id", new { id = id });
            db.Execute("delete from u_inventorytz where id=@id", new { id = id });
        }

        /// <summary>
        /// Returns one row of totals over the document's item rows. With no items, SUM still
        /// returns a single row holding NULLs.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            string strSql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_inventorysub where code=@code";
            return db.QueryTable(strSql, new { code = code });
        }
        /// <summary>
        /// Copies GetSummany's totals onto the u_inventory header whose id equals the items' code.
        /// For example, items with nums 2 at s_price 10 and 3 at s_price 20 give znums 5 and spsums
        /// 80.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            // Rows[0] always exists because an aggregate without GROUP BY returns one row.
            DataTable dt = GetSummany(db, code);
            object data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };
            db.Update("u_inventory", data, new { id = code });
        }
        /// <summary>
        /// style_code is the id of a u_inventorystyle row, so this removes that style row and every
        /// item row linked to it.
        /// </summary>
        public void delsub(DbBase db, string style_code)
        {
            db.Delete("u_inventorystyle", new { id = style_code });
            db.Delete("u_inventorysub", new { style_code = style_code });
        }

        /// <summary>
        /// The same data object updates both the style row and its linked item rows, so its
        /// properties have to be columns of both tables.
        /// </summary>
        public void editsub(DbBase db, object data, string p)
        {
            db.Update("u_inventorystyle", data, new { id = p });
            db.Update("u_inventorysub", data, new { style_code = p });
        }
        /// <summary>
        /// Blocks the operation when any u_inventory row points to this document through cz_id.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (db.ExistsSql("select top 1 1 from u_inventory where cz_id = @id", new { id = id }))
            {
                throw new ResultException("单据被参照，不允许此操作！");
            }
        }

        /// <summary>
        /// Attaches styles to a u_inventorytz document. Styles that are already attached are left
        /// alone, and new ones get boxid 'AV00001'.
        /// </summary>
        public void addStyle(DbBase db, string id, CloudParamEntity p)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // AddPowerStyle is added to the batch ahead of the MERGE, which reads its style ids
            // from #sty.
            sb.AddPowerStyle(p);
            sb.AppendLine(@"
MERGE INTO dbo.u_inventorytzstyle AS a
USING
(
	SELECT a.id FROM dbo.b_style a,#sty b
	WHERE a.id = b.id 
	) b ON a.style_id = b.id AND a.code = @id
WHEN NOT MATCHED
THEN INSERT(id,code,boxid,style_id)
VALUES(dbo.func_newid(),@id,'AV00001',b.id);");
            sb.Execute(new { id = id });
        }

        /// <summary>
        /// Detaches from document id the styles listed in #sty, which AddPowerStyle prepares in the
        /// same batch.
        /// </summary>
        public void delStyle(DbBase db, string id, CloudParamEntity p)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AddPowerStyle(p);
            sb.AppendLine(@"
delete a 
from u_inventorytzstyle a
where a.code = @id and exists(select 1 from #sty t1 where t1.id = a.style_id);
");
            sb.Execute(new { id = id });
        }

        /// <summary>
        /// Unless the document has d_type 3, the given date must fall on the same day as set_date.
        /// </summary>
        public void check_chkorbill(DbBase db, string id, DateTime date)
        {
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type=3", new { id = id }))
            {
                // CONVERT style 126 cut to 10 characters keeps only the year-month-day part, so
                // two times on the same day compare equal.
                if (!db.ExistsSql(@"SELECT top 1 1 FROM u_inventory
where id = @id AND CONVERT(VARCHAR(10), set_date, 126) = CONVERT(VARCHAR(10), @date, 126)",
                    new { id = id, date = date }))
                {
                    throw new ResultException("审核日期与盘点日期不一致，不允许审核！");
                }
            }
        }

        /// <summary>
        /// Works like check_chkorbill, but compares the date with chk_date.
        /// </summary>
        public void check_sureorchk(DbBase db, string id, DateTime date)
        {
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type=3", new { id = id }))
            {
                if (!db.ExistsSql(@"SELECT top 1 1 FROM u_inventory
where id = @id AND CONVERT(VARCHAR(10), chk_date, 126) = CONVERT(VARCHAR(10), @date, 126)",
                    new { id = id, date = date }))
                {
                    throw new ResultException("审核日期与盘点日期不一致，不允许审核！");
                }
            }
        }
        /// <summary>
        /// Unless the document has d_type 3, rejects the date when another confirmed (sure = 1)
        /// document of d_type 0 or 1 in the same depot has a chk_date on or after that day.
        /// </summary>
        public void check_isexist(DbBase db, string id, DateTime date)
        {
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type=3", new { id = id }))
            {
                // The NOT IN subquery returns every id only when a.id equals @id, and returns
                // nothing otherwise, so it leaves out just the document itself. Comparing the
                // 10-character ISO strings orders them the same way as the dates.
                if (db.ExistsSql(@"SELECT top 1 1 FROM u_inventory a
WHERE a.depot_id IN (SELECT b.depot_id FROM dbo.u_inventory b WHERE b.id=@id) 
AND a.id NOT IN (SELECT id FROM dbo.u_inventory b WHERE a.id=@id) 
AND CONVERT(VARCHAR(10),chk_date,126)>=CONVERT(VARCHAR(10), @date, 126)
AND a.sure=1 AND d_type in(0,1)", new { id = id, date = date }))
                {
                    throw new ResultException("审核日期当天或之后存在盘点单，不允许此操作！");
                }
            }
        }
        /// <summary>
        /// Unless the document has d_type 3, approval requires cyref = 1, which
        /// UpdateInventoryCyStates sets after the differences are generated.
        /// </summary>
        public void check_iscy(DbBase db, string id)
        {
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type=3", new { id = id }))
            {
                if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND cyref=1", new { id = id }))
                {
                    throw new ResultException("没有生成差异，不允许审核！");
                }
            }
        }
        //审核
        public DbObject check_status(DbBase db, string id)
        {
            // Reads chk_sure and sure from the u_inventorytz header, whereas edit_status writes to
            // u_inventory.
            return db.Single("select id,chk_sure,sure from u_inventorytz where id=@id", new { id = id });
        }
        /// <summary>
        /// Both the column values and the WHERE keys come from the caller.
        /// </summary>
        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("u_inventory", data, where);
        }

        /// <summary>
        /// Returns every style of a u_inventorytz document, ordered by boxid and then styleid,
        /// without paging.
        /// </summary>
        public DbArray querystyle(DbBase db, string id)
        {
            string strSql = @"SELECT b.*,c.name AS brand_name,d.s_name AS supplier_name
FROM dbo.u_inventorytzstyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
left join dbo.view_brand c ON b.brand_id = c.id
LEFT JOIN dbo.b_supplier d ON b.supplier_id = d.id 
WHERE a.code = @id 
ORDER BY a.boxid,b.styleid";
            return db.Query(strSql, new { id = id });
        }
        /// <summary>
        /// Lists the item codes and counted quantities linked to one style row.
        /// </summary>
        public DataTable querysub(DbBase db, string style_code)
        {
            string strSql = @"SELECT a.style_code,b.clothingid,a.nums--,b.color_id,b.size_id,a.nums
FROM dbo.u_inventorysub  a,b_clothing b
WHERE a.style_code=@style_code and a.clothing_id=b.id;";
            return db.QueryTable(strSql, new { style_code = style_code });
        }
        /// <summary>
        /// Totals a document's quantities per style, color and size. The code is built from styleid
        /// + colorid + sizeid, so "A1", "01" and "M" give "A101M". MAX only picks the single value
        /// each group already has. Sizes sort by showorder before sizeid.
        /// </summary>
        public DbArray getsubList(DbBase db, string id)
        {
            string strSql = @"SELECT  MAX(b.styleid+c.colorid+d.sizeid) AS clothingid,a.style_id,a.color_id,a.size_id,
	MAX(b.styleid) AS styleid,MAX(b.s_name) AS s_name,
	MAX(c.colorid) AS colorid,MAX(c.colorname) AS color_name,
	MAX(d.sizeid) AS sizeid,SUM(a.nums) AS nums,
	MAX(b.x_price) AS x_price,max(b.image_url) as image_url
FROM dbo.u_inventorysub a,dbo.b_style b,dbo.b_color c,dbo.b_size d
WHERE a.code=@code
	AND a.style_id=b.id 
	AND a.color_id=c.id 
	AND a.size_id=d.id
GROUP BY a.style_id,a.color_id,a.size_id
ORDER BY MAX(b.styleid),MAX(c.colorid),MAX(d.showorder),MAX(d.sizeid);";
            return db.Query(strSql, new { code = id });
        }
        /// <summary>
        /// Writes whatever columns p carries onto the u_inventory header id.
        /// </summary>
        public void editGetStates(DbBase db, object p, string id)
        {
            db.Update("u_inventory",p , new { id = id });
        }
        /// <summary>
        /// temp is spliced into the SQL as a table name, and the table is dropped and recreated on
        /// each call. The table receives two sets of rows. Book-stock rows hold stock_nums and
        /// leave inv_nums NULL, and counted rows do the reverse, so readers wrap both in ISNULL and
        /// sum per item.
        /// </summary>
        public void tempStockDiff(DbBase db, CloudParamEntity p, string main_id, string temp)
        {
            StringBuilder sb = new StringBuilder();
            // Book stock covers stock records of the document's depot up to filter_begdate, with
            // formtype 3 and 14 left out, and each record is signed by io_type. Records whose
            // io_type*nums give 10 and -3 yield stock_nums 7.
            sb.AppendLine(@"IF object_id(N'" + temp + @"', N'U') is not null DROP TABLE " + temp + @"
CREATE TABLE " + temp + @"
(
clothing_id VARCHAR(100),
style_id VARCHAR(100),
stock_nums int,
inv_nums int
)

INSERT INTO " + temp + @"(clothing_id,style_id, stock_nums)
SELECT a.clothing_id,c.style_id,SUM(a.io_type * a.nums) AS stock_nums
FROM b_stock_records a
INNER JOIN dbo.b_depot b ON a.depot_id = b.id
INNER JOIN dbo.b_clothing c ON a.clothing_id = c.id
WHERE a.formtype NOT IN(3, 14) AND a.sure_date <= @filter_begdate AND b.id = (SELECT depot_id FROM dbo.u_inventory WHERE id = @main_id)
GROUP BY a.clothing_id,c.style_id

INSERT INTO " + temp + @"(clothing_id,style_id, inv_nums)
SELECT b.clothing_id,c.style_id,b.nums AS inv_nums
FROM dbo.u_inventory a
INNER JOIN dbo.u_inventorysub b ON a.id = b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id = c.id
WHERE a.id = @main_id");
            db.Execute(sb.ToString(), new { main_id = main_id, filter_begdate = p.Get("filter_begdate").Value });
        }
        /// <summary>
        /// Pages through the per-item difference from tempStockDiff's table, counted minus book:
        /// inv_nums 5 and stock_nums 7 give dnums -2.
        /// </summary>
        public DbPageTable queryStockDiff(DbBase db, DbPageTable pt, CloudParamEntity p, string temp)
        {
            StringBuilder sb = new StringBuilder();
            // The join keeps only b_clothingsub rows whose tmid equals clothingid, and grouping is
            // on that clothingid.
            sb.AppendLine(@"SELECT b.clothingid,SUM(ISNULL(inv_nums,0)) AS inv_nums,SUM(ISNULL(stock_nums,0)) AS stock_nums,SUM(ISNULL(inv_nums,0)-ISNULL(stock_nums,0)) AS dnums
FROM " + temp + @" a
INNER JOIN dbo.b_clothingsub b ON a.clothing_id=b.code
WHERE b.tmid=b.clothingid 
GROUP BY b.clothingid");
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "clothingid";
            // The SQL takes no parameters, so null is passed.
            return db.PageQuery(pt, null);
        }
        /// <summary>
        /// Only items with a non-zero difference are merged. New rows get a counted quantity of 0,
        /// discount 1 and s_price equal to x_price. The match is on clothing_id within document main_id.
        /// </summary>
        public void UpdateSub(DbBase db, string main_id, string temp)
        {
            StringBuilder strSql = new StringBuilder();
            // j_cost, j_price and x_price come from b_style and sit in the GROUP BY, so each
            // item's sums stay in one group. dnums on a matched row is overwritten, not added to.
            // Inserted rows get a fresh func_newid style_code, which does not point at any style
            // row.
            strSql.AppendLine(@"MERGE dbo.u_inventorysub AS a
USING
(
SELECT * FROM (SELECT a.clothing_id,a.style_id,j_cost,j_price,x_price,SUM(ISNULL(inv_nums,0)) AS inv_nums,SUM(ISNULL(stock_nums,0)) AS stock_nums,SUM(ISNULL(inv_nums,0)-ISNULL(stock_nums,0)) AS dnums
FROM " + temp + @" a
INNER JOIN dbo.b_clothingsub b ON b.code=a.clothing_id
INNER JOIN dbo.b_style c ON c.id = a.style_id
WHERE b.tmid=b.clothingid
GROUP BY a.clothing_id, a.style_id, j_cost, j_price, x_price) a
WHERE a.dnums != 0
) AS b ON a.clothing_id = b.clothing_id AND a.code = @main_id
WHEN NOT MATCHED THEN INSERT(id, code, style_code, clothing_id, nums, dnums, j_cost, j_price, x_price, discount, s_price)
    VALUES(dbo.func_newid(), @main_id, dbo.func_newid(), b.clothing_id, '0', b.dnums, b.j_cost, b.j_price, b.x_price, 1, b.x_price)
WHEN MATCHED THEN UPDATE SET a.dnums = b.dnums;");
            db.Execute(strSql.ToString(), new { main_id = main_id });
        }
        /// <summary>
        /// boxid numbers styles by styleid order. The match is on style_id within document main_id, and existing rows
        /// get only their dnums updated.
        /// </summary>
        public DbArray UpdateStyle(DbBase db, string main_id)
        {
            StringBuilder strSql = new StringBuilder();
            // Style totals are read from u_inventorysub, so rows UpdateSub inserted are counted
            // only if UpdateSub ran first. For styleids A, B and C, boxid is 1, 2 and 3. New style
            // rows get discount 1 and s_price equal to x_price.
            strSql.AppendLine(@"MERGE dbo.u_inventorystyle AS a
USING
(
SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,SUM(a.dnums) AS dnums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price
FROM u_inventorysub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@main_id
GROUP BY b.style_id,c.styleid
) AS b ON a.style_id = b.style_id AND a.code = @main_id
WHEN NOT MATCHED THEN 
INSERT(id, code, boxid, style_id, nums, dnums, j_cost, j_price, x_price, discount, s_price)
    VALUES(dbo.func_newid(), @main_id, b.boxid , b.style_id,b.nums, b.dnums, b.j_cost, b.j_price, b.x_price, 1, b.x_price)
WHEN MATCHED THEN UPDATE SET a.dnums = b.dnums;");
            return db.Query(strSql.ToString(), new { main_id = main_id });
        }
        /// <summary>
        /// Like GetSummany, but also sums dnums and returns a single DbObject for the caller to
        /// pass to UpdateSummany.
        /// </summary>
        public DbObject GetIndentSummany(DbBase db, string main_id)
        {
            string strSql2 = @"select sum(nums) as znums,sum(dnums) as dnums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_inventorysub where code=@main_id
             ";
            return db.Single(strSql2, new { main_id = main_id });
        }
        public void UpdateSummany(DbBase db, object data, string main_id)
        {
            db.Update("u_inventory", data, new { id = main_id });
        }

        /// <summary>
        /// Rebuilds the difference of document main_id. Each item's dnums is its counted nums minus
        /// its book stock, and k_num is the book stock. The style rows are then re-totalled and
        /// each item row is relinked to its style row. UpdateInventoryCyStates is called separately
        /// to record that the differences exist.
        /// </summary>
        public void UpdateInventoryCy(DbBase db, string main_id, int d_type, CloudParamEntity p)
        {
            string filter = "";
            // For d_type 1, only stock records of items whose style is on the document's style
            // list count. filter_no_nmumber narrows this further to styles with st_wl = 1. The
            // filter touches only the stock-record branch, so counted items are always included.
            if (d_type == 1)
            {
                filter = @" and exists(select top 1 1 from u_inventorystyle t1,b_clothing t2
where t1.style_id=t2.style_id and t2.id=a.clothing_id and t1.code=@id)";
                if (p.CheckParameter("filter_no_nmumber"))
                {
                    filter = @" and exists(select top 1 1 from u_inventorystyle t1,b_clothing t2,b_style t3
where t1.style_id=t2.style_id and t2.id=a.clothing_id and t1.code=@id and t2.style_id = t3.id and t3.st_wl = 1)";
                }
            }
            // Book rows add -(io_type*nums) and counted rows add nums, so an item with book 7 and
            // counted 5 gets cynums -2 and k_num 7. Only records with byjxc = 1 whose sure_date
            // falls on or before set_date's day count. The item MERGE runs before the style MERGE,
            // which sums the refreshed rows. The final UPDATE must come last because new item rows
            // carry a random style_code until they are pointed at the style row whose style_id
            // matches.
            string sql = string.Format(@"--生成盘点差异
IF OBJECT_ID('tempdb..#sub')<>0 DROP TABLE #sub;
SELECT tb.clothing_id,SUM(tb.stock_nums) AS cynums,sum(k_num) as k_num INTO #sub
FROM 
(
	SELECT a.clothing_id,-1*(a.io_type*a.nums) AS stock_nums,a.io_type*a.nums as k_num
	FROM dbo.b_stock_records a
	INNER JOIN dbo.u_inventory b ON a.depot_id=b.depot_id
		AND CAST(a.sure_date AS date)  <= CAST(b.set_date AS DATE)    
	WHERE b.id=@id {0} and a.byjxc=1
	UNION ALL
	SELECT a.clothing_id,a.nums,0 as k_num
	FROM dbo.u_inventorysub a
	WHERE a.code=@id 
	) tb 
GROUP BY tb.clothing_id;

--生成明细
MERGE dbo.u_inventorysub AS aa
USING
(
	SELECT a.clothing_id,a.cynums,a.k_num,b.x_price,b.j_cost,b.j_price
	FROM #sub a,dbo.b_clothing b
	WHERE a.clothing_id=b.id
	) bb ON aa.code=@id 
		AND aa.clothing_id=bb.clothing_id
WHEN MATCHED
THEN UPDATE SET aa.dnums=bb.cynums,aa.j_cost=bb.j_cost,aa.x_price=bb.x_price,aa.j_price=bb.j_price,
    aa.k_num=bb.k_num
WHEN NOT MATCHED
THEN INSERT(id,code,style_code,clothing_id,nums,dnums,k_num,j_cost,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@id,dbo.func_newid(),bb.clothing_id,
		0,bb.cynums,bb.k_num,bb.j_cost,bb.j_price,bb.x_price,1,bb.x_price);
		
--生成款式明细表
MERGE dbo.u_inventorystyle AS style
USING
(
	SELECT b.style_id,SUM(nums) AS nums,SUM(a.dnums) AS dnums,MAX(a.j_cost) AS j_cost,
		MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price	
	FROM dbo.u_inventorysub a,dbo.b_clothing b
	WHERE a.clothing_id=b.id  AND a.code=@id
	GROUP BY b.style_id
	) bb ON style.code=@id AND style.style_id=bb.style_id
WHEN MATCHED THEN
UPDATE SET style.nums=bb.nums,style.dnums=bb.dnums,
	style.j_cost=bb.j_cost,style.j_price=bb.j_price,
	style.discount=bb.discount,style.s_price=bb.s_price
WHEN NOT MATCHED
THEN INSERT(id,code,boxid,style_id,nums,dnums,j_cost,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.style_id,bb.nums,bb.dnums,bb.j_cost,bb.j_price,
		bb.x_price,bb.discount,bb.s_price);	

--更新sub表的style_code
UPDATE aa
SET aa.style_code=cc.id
FROM dbo.u_inventorysub aa,dbo.b_clothing bb,dbo.u_inventorystyle cc
WHERE aa.clothing_id=bb.id AND aa.code=cc.code
	AND bb.style_id=cc.style_id
	AND aa.code=@id;", filter);
            // filter is placed into {0} by string.Format, and its @id refers to the same parameter
            // as the rest of the batch.
            db.Execute(sql, new { id = main_id });
        }
        /// <summary>
        /// Sets cyref = 1 on the header. check_iscy tests this flag before approval.
        /// </summary>
        public void UpdateInventoryCyStates(DbBase db, string main_id)
        {
            db.Execute("UPDATE dbo.u_inventory SET cyref=1 WHERE id=@id",new { id = main_id });
        }
    }
}

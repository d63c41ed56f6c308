/*
 * Reads and writes stock-count sheets: u_inventory is the header, with per-style rows in
 * u_inventorystyle and per-item rows in u_inventorysub, and the class also touches label-list rows
 * in a separate label database. Query methods assemble SQL text step by step from CloudParamEntity
 * filters and hand it to the DbPageTable pager, or return a FROM or SELECT fragment over a temp
 * table they have just filled. Update methods recompute item difference quantities (dnums) from
 * stock records, roll them up into the style rows, then repoint each item's style_code at its
 * style row. Merge methods pool several sheets' lines and label rows into one target sheet. Check
 * methods throw ResultException to block approval or reversal when a sheet's data or dates do not
 * fit.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    /// Holds no state of its own; every method takes the DbBase to run on, so a caller that needs
    /// several calls to form one unit of work must group them on that DbBase itself.
    /// </summary>
    public class DAInventory
    {
        // 插入跨区数据表结构
        public string insertCrossSubdata(DbBase db, string id, bool filter_inventory_cyview)
        {
            // The builder resolves @@temptable to a table name of its own, read back through
            // TableName in the returned fragment, so the caller can select from the result after
            // this method returns.
            var sqlbody = new SqlBuilderEntity(db);
            // #billsub gets two rows per sheet item: type_sort 1 carries the counted nums in
            // pd_nums, and type_sort 2 carries the book stock k_num in kc_nums. Each row fills
            // only one of pd_nums, kc_nums and cy_nums, and the final SELECT depends on that.
            // Items whose clothing_id has no b_clothing row drop out here because of the inner
            // join.
            sqlbody.AppendLine(@"
IF OBJECT_ID('tempdb..#billsub') <> 0
DROP TABLE #billsub;
CREATE TABLE #billsub
 (
   clothing_id VARCHAR(50) ,
   d_type VARCHAR(50) ,
   nums NUMERIC(18,6) ,
   j_cost NUMERIC(18,6),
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
    rptsize_id int,
    style_xprice NUMERIC(18,6)
 );

insert into #billsub (clothing_id,d_type,nums,j_price,x_price,s_price,discount,
		style_id,color_id,size_id,type_sort,pd_nums,rptsize_id,style_xprice)
 SELECT a.clothing_id,'盘点数量',a.nums,a.j_price,a.x_price,a.s_price,a.discount,
		b.style_id,b.color_id,b.size_id,1 as type_sort,a.nums as pd_nums,b.rptsize_id,
        a.x_price
	FROM u_inventorysub a,dbo.b_clothing b
	WHERE  a.clothing_id=b.id and a.code=@id

insert into #billsub (clothing_id,d_type,nums,j_price,x_price,s_price,discount,
		style_id,color_id,size_id,type_sort,kc_nums,rptsize_id,style_xprice)
 SELECT a.clothing_id,'库存数量',a.k_num as nums,a.j_price,a.x_price,a.s_price,a.discount,
		b.style_id,b.color_id,b.size_id,2 as type_sort,a.k_num as kc_nums,b.rptsize_id,a.x_price
	FROM u_inventorysub a,dbo.b_clothing b
	WHERE  a.clothing_id=b.id and a.code=@id");

            // These two existence checks run at once, while the SQL is still being built. The
            // outcome only decides whether the difference insert is added to the batch, which runs
            // later at Execute. This is the same test check_isbuildcy makes: a sheet gets
            // difference rows only when its d_type is outside 3–5 and its cyref flag is 1.
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type between 3 and 5;", new { id = id }))
            {
                if (db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND cyref=1", new { id = id }))
                {
                    // Adds a third row per item, type_sort 3, holding dnums in both nums and
                    // cy_nums. style_xprice stays NULL on these rows.
                    sqlbody.AppendLine(@"insert into #billsub (clothing_id,d_type,nums,j_price,x_price,s_price,discount,
		style_id,color_id,size_id,type_sort,cy_nums,rptsize_id)
 SELECT a.clothing_id,'差异数量',a.dnums as nums,a.j_price,a.x_price,a.s_price,a.discount,
		b.style_id,b.color_id,b.size_id,3 as type_sort,a.dnums as cy_nums,b.rptsize_id
	FROM u_inventorysub a,dbo.b_clothing b
	WHERE a.clothing_id=b.id and a.code=@id");
                }
            }

            // The CASE gives NULL for every row that is not type_sort 1, so xpsums and spsums are
            // non-null only on counted rows, while jhsums (nums * style j_cost) is worked out for
            // all three kinds. damount is non-null only on difference rows. The inner joins to
            // style, color, size and b_looksub drop any row whose style has no brand row.
            sqlbody.AppendLine(@"SELECT b.styleid,b.s_name AS style_name,case isnull(b.st_wl,0) when 0 then '否' else '是' end as st_wl,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
--a.nums*a.x_price AS xpsums,
--a.nums*a.s_price AS spsums,
CONVERT(money,a.nums*(case when a.d_type='盘点数量' then a.x_price end)) as xpsums,
CONVERT(money,a.nums*(case when a.d_type='盘点数量' then a.s_price end)) as spsums,
a.d_type,a.type_sort,b.j_cost,a.nums*b.j_cost AS jhsums,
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
    b.[comment] AS style_comment,
    (a.cy_nums * a.j_price) damount,
    a.rptsize_id,a.style_xprice
INTO @@temptable
FROM #billsub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id;

delete a from @@temptable a where isnull(a.pd_nums,0) = 0 and isnull(a.kc_nums,0) = 0 and isnull(a.cy_nums,0) = 0;
");
            // The earlier delete leaves each row only while its own quantity is non-zero, since
            // the other two columns are NULL. For example, an item counted at 4 with k_num 0 keeps
            // its pd row and loses its kc row. This extra delete then keeps only non-zero
            // difference rows, which removes every counted and stock row.
            if (filter_inventory_cyview)
            {
                sqlbody.AppendLine(" delete from @@temptable where isnull(cy_nums,0) = 0; ");
            }
            // Only one parameter object is passed, so @id in every appended statement binds to the
            // same sheet id.
            sqlbody.Execute(new { id = id });
            // Returns only a FROM clause aliased tb. The caller adds its own SELECT list, and it
            // must be able to see the table the builder created.
            return "from " + sqlbody.TableName + " as tb";
        }
       
        // 查询库存
        public DbPageTable queryStock2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Covers sheets with d_type 5 only, read with nolock, joined to their depot for its
            // code and name.
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.*,c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_inventory AS a(nolock)
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE a.d_type = 5");


            // Menu 3001023 limits the result to depots under the caller's Parent_Id, which is
            // bound as @parentid below.
            if (p.MenuId == 3001023)
            {
                sql.AppendLine("and c.parentid = @parentid");
            }
            // GetDepot yields a subquery text that correlates on a.depot_id. The first argument is
            // 1 when byCheckDepot is set and 0 when it is not, so a depot condition is added in
            // both cases.
            if (p.byCheckDepot == true)
            {
                sql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
            }
            else
            {
                sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
            }

            // The style filter is wrapped so that a sheet is kept when any of its u_inventorystyle
            // rows passes the style subquery on a.style_id.
            if (p.byCheckStyle == true)
            {
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_inventorystyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            // CheckParameter decides whether a clause is added at all. The parameter object below
            // binds every value either way, so a filter that is absent is simply never referenced.
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states=@filter_states");
            }
            // filter_date picks the date column: "0" means cr_date, "1" chk_date and "2"
            // sure_date. Any other value adds no date clause. BETWEEN includes both bounds.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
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
            // The text is bound as a parameter but joined with % on both sides inside LIKE, so a %
            // or _ typed by the user still acts as a wildcard. Here, unlike in query, an empty
            // text is not skipped; '%%' matches any non-null value, though a NULL column in every
            // searched field will still fail.
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
            }
            //获取当前用户有权限的款式
            if (p.SystemParams.GetBoolean("P1002033") == true)
            {
                // Under system setting P1002033, a sheet passes when it has a style row whose
                // brand the user has selected in plat_user_brand, or when it has states 0 and no
                // style rows at all. The UNION ALL joins these two sets of ids, and EXISTS tests
                // a.id against them.
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_inventorystyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_inventory AS s1 (NOLOCK)
	    LEFT JOIN u_inventorystyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            // PrimaryKey holds an ORDER BY list rather than a key column. The pager is given
            // "set_date desc,code", so pages come newest first, with code breaking ties.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "set_date desc,code";
            // Every filter value is read here whether or not its clause was added. A parameter
            // that is absent still yields a value from Get, and ToInt32 turns it into a number.
            return db.PageQuery(pt, new
            {
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parentid = p.Parent_Id,
                user_id = p.User_Id
            });
        }


        // 拆单合并查询
        public string querymerge(DbBase db, CloudParamEntity p)
        {
            // Collects candidate sheets to merge into the current one: sheets with d_type 0 or 1,
            // not yet confirmed (chk_sure NULL or 0), in the same depot, with set_date inside the
            // range, leaving out the current sheet.
            var sql_table = new SqlBuilderEntity(db, p);
            sql_table.AppendLine(@"select a.id
into @@temptable
from u_inventory a
where a.d_type in(0,1)
    and isnull(a.chk_sure,0) = 0
    and a.id <>@id
    and a.depot_id = @depot_id
    and a.set_date between @begdate and @enddate
");
            // The temp table is filled now, before the SELECT text that reads it is built. The
            // returned query therefore shows the candidates as they stand at this moment.
            sql_table.Execute(new { id = p.Get("id").Value, depot_id = p.Get("depot_id").Value, begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });

            var sql = new StringBuilder();
            // states is fixed at 0 in the output, and d_type is turned into one of two labels: 0
            // gives the first, and any other value gives the second.
            sql.AppendLine(String.Format(@"SELECT a.id,a.code,a.set_date,cast(0 as int) as states,    
    a.d_type,
    case a.d_type when 0 then '全局盘点' else '局部盘点' end as d_type_name,
    a.znums,a.cr_date,a.cr_name,
	c.depotid AS depotid,c.s_name AS depot_name,a.comment,a.salestype
FROM dbo.u_inventory a
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
where a.id in(select id from {0})
order by a.set_date desc,a.code", sql_table.TableName)
            );

            // Returns SQL text without running it; the caller runs it against the temp table named
            // inside it.
            return sql.ToString();
        }
        // 拆单合并
        public string merge(DbBase db, string id, string result)
        {
            // result is a comma-separated list of source sheet ids, split into rows by IdListSql.
            // Step one pools the source style rows by style_id into the target sheet @id: a style
            // already on the target has its nums increased, and a new style is inserted with boxid
            // 'L00001'. This step must come first because sub2 in step two reads the target's
            // style rows to give each merged item a style_code. Example: sources A and B hold item
            // X at 2 and 3 and the target holds X at 1, so the target ends with 6. The source
            // sheets are not changed.
            string sql1 = string.Format(@"MERGE u_inventorystyle AS aa
USING
(
	SELECT a.style_id,SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,
		MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
		MAX(a.comment) AS comment
	FROM dbo.u_inventorystyle a
	WHERE a.code IN({0})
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
	WHERE a.code IN({0})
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
		bb.s_price,bb.comment);", IdListSql("@result"));
            // Both MERGE statements run as one Execute call, and the value it returns is passed
            // back as a string. An empty result string splits to a single '' id, which matches no
            // sheet, so nothing is merged.
            return db.Execute(sql1, new { id = id, result = result }).ToString();
        }
        // 同方案盘点查询 （服务器分页）
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            // Covers sheets with d_type 0 or 1. damount is the sum of dnums * x_price over the
            // sheet's items, and hcsums sums nums * style h_cost in the derived table h. Print
            // info and warehouse-state names are left joins, so a sheet without them still appears
            // with NULLs.
            sql.AppendLine(@"SELECT a.*,
	c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,h.hcsums,
    (SELECT SUM( uisub.dnums*uisub.x_price) FROM dbo.u_inventorysub(nolock) AS uisub WHERE a.id=uisub.code) damount,
    d.prn_name,d.prn_date,d.prn_count
FROM dbo.u_inventory a
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN s_print_info d ON d.code=a.id 
LEFT JOIN (select a.id,sum(b.nums*d.j_cost)jcsums,sum(b.nums*d.h_cost)hcsums
            from u_inventory a(nolock)
            inner join u_inventorysub(nolock) b on a.id=b.code
            left join b_clothing c on b.clothing_id=c.id
            left join b_style d on c.style_id=d.id
WHERE a.d_type in(0,1)
            group by a.id)h on a.id=h.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
WHERE a.d_type in(0,1)");


            // A UT200000 user sees only sheets of their own depot, Depot_Id, and in that case the
            // GetDepot condition is skipped.
            if (p.UserType == EnumUserType.UT200000)
            {
                sql.AppendLine(" and a.depot_id = @filter_user_depot");
            }
            else
            {
                if (p.byCheckDepot == true)
                {
                    sql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
            }

            if (p.byCheckStyle == true)
            {
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_inventorystyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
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
            if (p.CheckParameter("filter_search_text"))
            {
                // The search clause is left out when the text is empty, so an empty search box
                // does not drop rows that have NULL in every searched column.
                if (p.Get("filter_search_text").Value != "")
                {
                    sql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' or a.selltype like '%'+@filter_search_text+'%')");
                }
            }
            //获取当前用户有权限的款式
            if (p.SystemParams.GetBoolean("P1002033") == true)
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_inventorystyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_inventory AS s1 (NOLOCK)
	    LEFT JOIN u_inventorystyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            // query and query2 share this filter logic, except that query2 also handles menu
            // 3001024 and filter_cr_user.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "set_date desc,code";
            return db.PageQuery(pt, new
            {
                filter_user_depot = p.Depot_Id,
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }
        // 同方案盘点查询 （临时表服务器分页）
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            // Selects only id, set_date and code. PageExecTempTable fills pt from this set, and
            // the caller reads the page back from the pt that is returned.
            sql.AppendLine(@"SELECT a.id,a.set_date,a.code
FROM dbo.u_inventory a
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
WHERE a.d_type in(0,1)");

            if (p.UserType == EnumUserType.UT200000)
            {
                sql.AppendLine(" and a.depot_id = @filter_user_depot");
            }
            else
            {
                if (p.byCheckDepot == true)
                {
                    sql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
            }
            // Menu 3001024 limits the result to depots under Parent_Id. The check sits outside the
            // user-type branch, so UT200000 users are filtered by it too.
            if (p.MenuId == 3001024)
            {
                sql.AppendLine(" and c.parentid = @parentid");
            }

            if (p.byCheckStyle == true)
            {
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_inventorystyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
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
            // Limits to sheets created by the current user. This binds p.UserId as @userid, which
            // is a different property from the User_Id bound as @user_id for the brand check.
            if (p.CheckParameter("filter_cr_user"))
            {
                sql.AppendLine(" and a.cr_user = @userid");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    sql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' or a.selltype like '%'+@filter_search_text+'%')");
                }
            }
            //获取当前用户有权限的款式
            if (p.SystemParams.GetBoolean("P1002033") == true)
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_inventorystyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_inventory AS s1 (NOLOCK)
	    LEFT JOIN u_inventorystyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sql.ToString();
            pt.PrimaryKey = "set_date desc,code";
            db.PageExecTempTable(pt, new
            {
                filter_user_depot = p.Depot_Id,
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                userid = p.UserId,
                parentid = p.Parent_Id,
                user_id = p.User_Id
            });
            // PageExecTempTable returns nothing used here. The same pt object, updated in place,
            // is handed back.
            return pt;
        }
        // 获取指定盘点单
        public DbObject getItem(DbBase db, string id)
        {
            // Returns the header row only; items and style rows are read by querystyle, querysub
            // and getsubList.
            return db.QueryItem("select * from u_inventory where id = @id", new { id = id });
        }

       
        // 查询库存
        public DbPageTable queryStock(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            // Menu 2001017 lists sheets with d_type 5, and every other menu lists d_type 3. The
            // two texts differ only in that d_type value and in the nolock hint on the header
            // table.
            if (p.MenuId == 2001017)
            {
                sql.AppendLine(@"
SELECT a.*,c.depotid AS depotid,c.s_name AS depot_name,d.prn_name,d.prn_date,d.prn_count,h.hcsums
FROM dbo.u_inventory AS a
INNER JOIN dbo.b_depot AS c ON a.depot_id=c.id
LEFT JOIN s_print_info AS d ON d.code=a.id 
LEFT JOIN (select a.id,sum(b.nums*d.j_cost)jcsums,sum(b.nums*d.h_cost)hcsums
            from u_inventory a
            inner join u_inventorysub b on a.id=b.code
            left join b_clothing c on b.clothing_id=c.id
            left join b_style d on c.style_id=d.id
WHERE a.d_type = 5
            group by a.id)h on a.id=h.id
WHERE a.d_type = 5");
            }
            else
            {
                sql.AppendLine(@"
SELECT a.*,c.depotid AS depotid,c.s_name AS depot_name,d.prn_name,d.prn_date,d.prn_count,h.hcsums
FROM dbo.u_inventory AS a(nolock)
INNER JOIN dbo.b_depot AS c ON a.depot_id=c.id
LEFT JOIN s_print_info AS d ON d.code=a.id 
LEFT JOIN (select a.id,sum(b.nums*d.j_cost)jcsums,sum(b.nums*d.h_cost)hcsums
            from u_inventory a
            inner join u_inventorysub b on a.id=b.code
            left join b_clothing c on b.clothing_id=c.id
            left join b_style d on c.style_id=d.id
WHERE a.d_type = 3
            group by a.id)h on a.id=h.id
WHERE a.d_type = 3");
            }

            // A UT100000 user is limited to depots under Parent_Id. Because that type is not
            // UT200000, the else branch below also adds the GetDepot condition.
            if (p.UserType == EnumUserType.UT100000)
            {
                sql.AppendLine("and c.parentid = @parentid");
            }
            if (p.UserType == EnumUserType.UT200000)
            {
                sql.AppendLine(" and a.depot_id = @filter_user_depot");
            }
            else
            {
                if (p.byCheckDepot == true)
                {
                    sql.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
            }
            if (p.byCheckStyle == true)
            {
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_inventorystyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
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
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    sql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
                }
            }
            //获取当前用户有权限的款式
            if (p.SystemParams.GetBoolean("P1002033") == true)
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_inventorystyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_inventory AS s1 (NOLOCK)
	    LEFT JOIN u_inventorystyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sql.ToString();
            pt.PrimaryKey = "set_date desc,code";
            return db.PageQuery(pt, new
            {
                filter_user_depot = p.Depot_Id,
                filter_d_type = p.Get("filter_d_type").ToInt32(),
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parentid = p.Parent_Id,
                user_id = p.User_Id
            });
        }

        // 新增
        public void add(DbBase db, Object data)
        {
            // data is inserted as a u_inventory row, and its property names are taken as the
            // column names.
            db.Insert("u_inventory", data);
        }
        // 修改
        public void edit(DbBase db, Object data, string p)
        {
            // Updates the single header row whose id equals p.
            db.Update("u_inventory", data, new { id = p });
        }
        // 删除
        public void del(DbBase db, string id)
        {
            // Child rows go first, style rows and then items, then the header, then the
            // u_inventorycy rows keyed by the same sheet id. Each statement runs on its own
            // Execute call.
            db.Execute("delete from u_inventorystyle where code=@id", new { id = id });
            db.Execute("delete from u_inventorysub where code=@id", new { id = id });
            db.Execute("delete from u_inventory where id=@id", new { id = id });
            db.Execute("delete from u_inventorycy where code = @id", new { id = id });
        }
        // 批量删除
        public void batchdel(DbBase db, string id)
        {
            // id is a comma-separated list, and each item in it is matched on its own.
            db.Execute("delete from u_inventorystyle where code in (" + IdListSql("@id") + ")", new { id = id });
            db.Execute("delete from u_inventorysub where code in (" + IdListSql("@id") + ")", new { id = id });
            db.Execute("delete from u_inventory where id in (" + IdListSql("@id") + ")", new { id = id });
        }

        // 点击确定或者保存时统计主表数量
        public DataTable GetSummany(DbBase db, string code)
        {
            // Aggregates without GROUP BY always return exactly one row. For a sheet with no items
            // every sum is NULL, not 0. Example: items (nums 2, s_price 10) and (nums 3, s_price
            // 20) give znums 5 and spsums 80.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_inventorysub where code=@code", new { code = code });
        }
        /// <summary>
        /// Writes the five totals from GetSummany into the header and resets sortorder to 0.
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            // Rows[0] is safe to read because the aggregate query always yields one row. On an
            // empty sheet the values are DBNull, so the header totals become NULL.
            var summany = GetSummany(db, code);
            var data = new
            {
                znums = summany.Rows[0]["znums"],
                spsums = summany.Rows[0]["spsums"],
                jcsums = summany.Rows[0]["jcsums"],
                xpsums = summany.Rows[0]["xpsums"],
                jpsums = summany.Rows[0]["jpsums"],
                sortorder=0
            };
            db.Update("u_inventory", data, new { id= code });
        }

        //子表操作
        //删除款
        public void delsub(DbBase db, string style_code)
        {
            // Removes one style row by its id, then every item whose style_code points at it. Call
            // delformlist first if label rows must go as well, because it finds the items through
            // this style row.
            db.Delete("u_inventorystyle", new { id = style_code });
            db.Delete("u_inventorysub", new { style_code = style_code });
        }
        //TM删除
        public void delformlist(DbBase db, string style_code, string code)
        {
            // The label table lives in another database, named CloudHelper.BaseDB() plus "_Label".
            // Rows are removed when their code is the sheet and their clothing belongs to the
            // style of style row @id, so the style row must still exist when this runs.
            var sql = String.Format(@"DELETE FROM {0} WHERE code=@code AND clothing_id IN(SELECT b.id FROM dbo.u_inventorystyle a,dbo.b_clothing b WHERE a.style_id=b.style_id AND a.id=@id)", CloudHelper.BaseDB() + "_Label.dbo.tm_formlist");
            db.Execute(sql, new { id = style_code, code = code });
        }
        // 新增/修改后，子表打开
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object updates both tables, so every property on it must be a column
            // of u_inventorystyle and of u_inventorysub. Items are matched by style_code.
            db.Update("u_inventorystyle", data, new { id = p });
            db.Update("u_inventorysub", data, new { style_code = p });
        }

        // 录入人选择装箱表加入
        public void UpdateTmboxToSub(DbBase db, string id)
        {
            // Replaces the sheet's lines with box contents. #box sums u_tmboxsub nums per clothing
            // over all boxes whose cz_id is the sheet, the existing style and item rows are
            // deleted, and then one style row per style is inserted with prices from b_style,
            // discount 1 and s_price = x_price. The item insert joins back through those new style
            // rows to get style_code, which is why the style insert comes first. dnums and k_num
            // start at 0.
            string sql = @"SELECT b.clothing_id,SUM(b.nums) AS nums INTO #box
FROM u_tmbox a,u_tmboxsub b 
WHERE a.id = b.code
	AND a.cz_id = @id
GROUP BY b.clothing_id;

SELECT * INTO #style234234
FROM dbo.u_inventorystyle a
WHERE a.code = @id;

--清空明细
DELETE FROM dbo.u_inventorystyle WHERE code = @id;
DELETE FROM dbo.u_inventorysub WHERE code = @id;

--回写明细
INSERT INTO u_inventorystyle(id,code,boxid,style_id,nums,dnums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_id(),@id,'L00001',c.id,sum(a.nums),0,MAX(c.j_cost),MAX(c.j_price),MAX(c.x_price),1,MAX(c.x_price)
FROM #box a,dbo.b_clothing b,dbo.b_style c
WHERE a.clothing_id = b.id AND b.style_id = c.id
GROUP BY c.id;

INSERT INTO u_inventorysub(id,code,style_code,clothing_id,nums,dnums,k_num,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_id(),@id,a.id,b.id,c.nums,0,0,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM u_inventorystyle a,dbo.b_clothing b,#box c
WHERE a.code = @id AND b.id = c.clothing_id AND a.style_id = b.style_id;";
            db.Execute(sql, new { id = id });
        }
        /// <summary>
        /// True when any box linked to the sheet through cz_id holds a line with a non-zero
        /// quantity; a NULL quantity counts as zero.
        /// </summary>
        public bool existsboxsub(DbBase db, string main_id)
        {
            return db.ExistsSql(@"SELECT a.id FROM u_tmbox a,u_tmboxsub b 
WHERE a.id =b.code AND a.cz_id = @main_id
	AND ISNULL(b.nums,0) <> 0;", new { main_id = main_id });
        }
        // 审核前判断是否有录入明细
        public void check_chksure(DbBase db, string id)
        {
            // The non-zero item rule applies only to d_type 3 sheets; sheets of any other type
            // pass without a check.
            if (db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type=3", new { id = id }))
            {
                if (!db.ExistsSql("select top 1 1 from u_inventorysub where code=@id and nums != 0", new { id = id }))
                {
                    throw new ResultException("没有录入单据明细，不允许审核！");
                }
            }
        }
        // 审核前，检测审核日期和单据日期是否一致
        public void check_chkorbill(DbBase db, string id, DateTime date)
        {
            // Skipped for d_type 3. Any other id, including one that does not exist, must have
            // set_date on the same day as date. Style 126 cut to 10 characters compares yyyy-mm-dd
            // only, so the time of day is ignored.
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type=3", new { id = id }))
            {
                if (!db.ExistsSql(@"SELECT top 1 1 FROM u_inventory
where id = @id AND CONVERT(VARCHAR(10), set_date, 126) = CONVERT(VARCHAR(10), @date, 126)", new { id = id, date = date }))
                {
                    throw new ResultException("审核日期与盘点日期不一致，不允许审核！");
                }

            }
        }
        // 反审前，检测反审日期和审核日期是否一致
        public void check_sureorchk(DbBase db, string id, DateTime date)
        {
            // Same shape as check_chkorbill, but this compares the header's chk_date with the date
            // given.
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type=3", new { id = id }))
            {
                if (!db.ExistsSql(@"SELECT top 1 1 FROM u_inventory
where id = @id AND CONVERT(VARCHAR(10), chk_date, 126) = CONVERT(VARCHAR(10), @date, 126)", new { id = id, date = date }))
                {
                    throw new ResultException("审核日期与盘点日期不一致，不允许审核！");
                }

            }

        }
        // 审核前判断款式汇总数量必须等于零
        public void check_style_tz(DbBase db, string id)
        {
            // Groups the sheet's items by style and fails if any style's total nums is not zero.
            // Example: sizes at +2 and −2 pass; +2 and −1 throw. The left join puts items with no
            // clothing row under a NULL style group.
            string sql = @"select top 1 1
from u_inventorysub a
left join b_clothing b on a.clothing_id = b.id
where a.code = @id
group by b.style_id
having isnull(sum(a.nums),0)<>0";
            if (db.ExistsSql(sql, new { id = id }))
            {
                throw new ResultException("款式库存调整单中【款式汇总数量】必须等于零！");
            }
        }

        // 判断是否后序仓库还有已审核盘点单
        public void check_isexist(DbBase db, string id, DateTime date)
        {
            // d_type 3 sheets are skipped. For the rest, it throws when a confirmed (sure = 1)
            // sheet of type 0 or 1 in the same depot has a chk_date on or after the given day.
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type=3", new { id = id }))
            {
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
        // 判断盘点差异生成
        public bool check_isbuildcy(DbBase db, string id)
        {
            // Returns true when the sheet's d_type is 3–5 or its cyref is 1. This matches the
            // condition insertCrossSubdata uses to add difference rows, and cyref is set by
            // UpdateInventoryCyStates.
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type between 3 and 5;", new { id = id }))
            {
                if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND cyref=1", new { id = id }))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The throwing counterpart of check_isbuildcy: it fails exactly when that method would
        /// return false.
        /// </summary>
        public void check_iscy(DbBase db, string id)
        {
            if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND d_type between 3 and 5;", new { id = id }))
            {
                if (!db.ExistsSql("SELECT top 1 1 FROM u_inventory WHERE id=@id AND cyref=1", new { id = id }))
                {
                    throw new ResultException("没有生成差异，不允许审核！");
                }
            }
        }

        // 审核数据（同方案盘点数据库），修改状态
        public DbObject check_status(DbBase db, string id)
        {
            // Reads the header with Single, and the caller uses it to decide the new state.
            return db.Single("select *  from u_inventory where id=@id", new { id = id });
        }

        // 修改盘点单
        public void edit_status(DbBase db, Object data, object where)
        {
            // Unlike edit, the where clause is passed in whole, so a caller can update by any
            // column set.
            db.Update("u_inventory", data, @where);
        }

        // 子表操作
        // 查询录入单款
        public DbArray querystyle(DbBase db, string id)
        {
            // Returns the sheet's style rows with the style code and name, ordered by style code.
            string sql = @"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_inventorystyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id 
    --AND ISNULL(nums,0)!=0 AND ISNULL(a.dnums,0)!=0
    --ORDER BY a.boxid,b.styleid
ORDER BY b.styleid";
            return db.Query(sql, new { id = id });
        }
        // 查询同方案款对应子非子码
        public DataTable querysub(DbBase db, string style_code)
        {
            // Lists the items under one style row, keyed by style_code, with clothing codes from
            // b_clothing.
            string sql = @"SELECT a.style_code,b.clothingid,a.nums--,b.color_id,b.size_id,a.nums
FROM dbo.u_inventorysub  a,b_clothing b
WHERE a.style_code=@style_code and a.clothing_id=b.id;";
            return db.QueryTable(sql, new { style_code = style_code });
        }

        // 颜色数量录入查询
        public DbArray getsubList(DbBase db, string id)
        {
            // Groups items by style, color and size, so several item rows with the same triple are
            // summed into one line. The display code is the style, color and size codes joined
            // together, and sizes are ordered by showorder before sizeid.
            string sql = @"SELECT  MAX(b.styleid+c.colorid+d.sizeid) AS clothingid,a.style_id,a.color_id,a.size_id,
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
            return db.Query(sql, new { code = id });
        }
        // 审核修改状态
        public void editGetStates(DbBase db, Object p, string id)
        {
            // Same effect as edit, but with the arguments in a different order: data first, then
            // the sheet id.
            db.Update("u_inventory", p, new { id = id });
        }

        // 临时库存与盘点单差异（临时表处理）

        public void tempStockDiff(DbBase db, CloudParamEntity p, string main_id, string temp)
        {
            // Builds a work table named by temp, dropping it first if it exists. Book stock per
            // clothing is the sum of io_type * nums from b_stock_records in the sheet's depot, up
            // to filter_begdate, leaving out formtypes 3 and 14. The sheet's counted nums are then
            // added as separate rows. Each row fills only stock_nums or inv_nums, which
            // queryStockDiff and UpdateSub sum using ISNULL. This must run before either of them.
            var sql = new StringBuilder();
            sql.AppendLine(@"IF object_id(N'" + temp + @"', N'U') is not null DROP TABLE " + temp + @"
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
WHERE a.formtype NOT IN(3, 14) AND a.sure_date <= @filter_begdate
    AND a.depot_id IN (SELECT depot_id FROM dbo.u_inventory WHERE id = @main_id)
GROUP BY a.clothing_id,c.style_id

INSERT INTO " + temp + @"(clothing_id,style_id, inv_nums)
SELECT b.clothing_id,c.style_id,b.nums AS inv_nums
FROM dbo.u_inventory a
INNER JOIN dbo.u_inventorysub b ON a.id = b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id = c.id
WHERE a.id = @main_id");
            db.Execute(sql.ToString(), new { main_id = main_id, filter_begdate = p.Get("filter_begdate").Value });
        }
        /// <summary>
        /// Reads the work table that tempStockDiff filled.
        /// </summary>
        public DbPageTable queryStockDiff(DbBase db, DbPageTable pt, CloudParamEntity p, string temp)
        {
            var sql = new StringBuilder();
            // Differences per clothing code come out as counted minus book. Example: inv 5 and
            // stock 7 give dnums −2. Only b_clothingsub rows whose tmid equals clothingid are
            // joined.
            sql.AppendLine("SELECT b.clothingid,SUM(ISNULL(inv_nums,0)) AS inv_nums,SUM(ISNULL(stock_nums,0)) AS stock_nums,SUM(ISNULL(inv_nums,0)-ISNULL(stock_nums,0)) AS dnums");
            sql.AppendLine("FROM " + temp + " a");
            sql.AppendLine("INNER JOIN dbo.b_clothingsub b ON a.clothing_id=b.code");
            sql.AppendLine("WHERE b.tmid=b.clothingid ");
            sql.AppendLine("GROUP BY b.clothingid");
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "clothingid";
            return db.PageQuery(pt, null);
        }

        /// <summary>
        /// Applies the differences from the temp table to the sheet's item rows; UpdateStyle should
        /// follow.
        /// </summary>
        public void UpdateSub(DbBase db, string main_id, string temp)
        {
            StringBuilder sql = new StringBuilder();
            // Only non-zero differences enter the MERGE. The match is on code and clothing_id, so
            // only this sheet's rows are updated and a missing item gets a new row. New rows get a
            // fresh style_code, which UpdateStyle then points at the sheet's style row.
            sql.AppendLine(@"MERGE dbo.u_inventorysub AS a
USING
(
SELECT * FROM (SELECT a.clothing_id,a.style_id,j_cost,j_price,x_price,SUM(ISNULL(inv_nums,0)) AS inv_nums,SUM(ISNULL(stock_nums,0)) AS stock_nums,SUM(ISNULL(inv_nums,0)-ISNULL(stock_nums,0)) AS dnums
FROM " + temp + @" a
INNER JOIN dbo.b_clothingsub b ON b.code=a.clothing_id
INNER JOIN dbo.b_style c ON c.id = a.style_id
WHERE b.tmid=b.clothingid
GROUP BY a.clothing_id, a.style_id, j_cost, j_price, x_price) a
WHERE a.dnums != 0
) AS b ON a.code = @main_id AND a.clothing_id = b.clothing_id
WHEN NOT MATCHED THEN INSERT(id, code, style_code, clothing_id, nums, dnums, j_cost, j_price, x_price, discount, s_price)
    VALUES(dbo.func_newid(), @main_id, dbo.func_newid(), b.clothing_id, '0', b.dnums, b.j_cost, b.j_price, b.x_price, 1, b.x_price)
WHEN MATCHED THEN UPDATE SET a.dnums = b.dnums;");

            // New rows inserted here have nums '0' and dnums set to the difference. Existing rows
            // keep their nums and get only dnums updated.
            db.Execute(sql.ToString(), new { main_id = main_id });
        }

        /// <summary>
        /// Rebuilds the style rows from the sheet's current items.
        /// </summary>
        public DbArray UpdateStyle(DbBase db, string main_id)
        {
            StringBuilder sql = new StringBuilder();
            // boxid numbers the styles in styleid order. This MERGE matches on code and
            // style_id.
            sql.AppendLine(@"MERGE dbo.u_inventorystyle AS a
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
) AS b ON a.code = @main_id AND a.style_id = b.style_id
WHEN NOT MATCHED THEN 
INSERT(id, code, boxid, style_id, nums, dnums, j_cost, j_price, x_price, discount, s_price)
    VALUES(dbo.func_newid(), @main_id, b.boxid , b.style_id,b.nums, b.dnums, b.j_cost, b.j_price, b.x_price, 1, b.x_price)
WHEN MATCHED THEN UPDATE SET a.dnums = b.dnums;

UPDATE aa
SET aa.style_code=cc.id
FROM dbo.u_inventorysub aa,dbo.b_clothing bb,dbo.u_inventorystyle cc
WHERE aa.clothing_id=bb.id AND aa.code=cc.code
	AND bb.style_id=cc.style_id
	AND aa.code=@main_id;");
            // The final UPDATE sets style_code on every item of the sheet to the style row for its
            // style. This links the temporary style_code ids from UpdateSub, so it must run after
            // the MERGE has inserted any missing style rows.
            return db.Query(sql.ToString(), new { main_id = main_id });
        }
        // 盘点录入汇总
        public DbObject GetIndentSummany(DbBase db, string main_id)
        {
            // Same totals as GetSummany plus the sum of dnums, returned as a single row. The sums
            // are NULL when the sheet has no items.
            return db.Single(@"select sum(nums) as znums,sum(dnums) as dnums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_inventorysub where code=@main_id
             ", new { main_id = main_id });
        }
        /// <summary>
        /// data is written to the header with id main_id, usually holding the values
        /// GetIndentSummany returned.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string main_id)
        {
            db.Update("u_inventory", data, new { id = main_id });
        }
        /// <summary>
        /// Removes style rows whose style has st_wl = 1, then every item whose style_code no longer
        /// matches a remaining style row of the sheet. The order matters: the second delete depends
        /// on the first. Items that already pointed at no style row are removed as well.
        /// </summary>
        public void DeleteStwl(DbBase db, string main_id)
        {
            var sql = @"

delete a 
from u_inventorystyle a left join b_style b on a.style_id=b.id
where a.code=@code and isnull(b.st_wl,0)=1

delete from u_inventorysub
where code=@code 
and style_code not in
(
    select aa.id
    from u_inventorystyle aa
    where aa.code=@code
)

";
            db.Execute(sql, new { code = main_id });
        }

        // 插入从差异到录入子表
        public void UpdateInventoryCy(DbBase db, string main_id, int d_type, CloudParamEntity p)
        {
            // right holds an optional join text and where an optional condition; both are inserted
            // into the stock query below. The d_type used here is the argument, not the sheet's
            // own column.
            string right = "";
            string where = "";
            // With d_type 1, stock is limited to clothing of styles already on the sheet. If
            // filter_no_nmumber is also set, that limit is dropped, and clothing whose style has
            // st_wl = 1 is left out instead.
            if (d_type == 1)
            {
                right = @"
INNER JOIN(
	select t2.id as clothing_id from u_inventorystyle t1,b_clothing t2
	where t1.style_id=t2.style_id and t1.code=@id
) c on c.clothing_id=a.clothing_id
";
                if (p.CheckParameter("filter_no_nmumber"))
                {
                    where = @" and not exists(select top 1 1 from b_clothing t1,b_style t2
where t1.style_id = t2.id and isnull(t2.st_wl,0) = 1 and t1.id=a.clothing_id)";
                    right = "";
                }
            }
            // {0} takes where and {1} takes right. Stock runs up to the sheet's set_date, compared
            // by day; stock_nums is the negated balance and k_num the balance, and zero balances
            // are dropped. #sub adds the counted nums, so cynums = counted − stock. Example: stock
            // 10, counted 7 gives −3 with k_num 10; counted 7 with no stock gives 7. Every
            // existing item enters #sub through UNION ALL, so each gets its dnums refreshed. Items
            // that are new get nums 0, and the style MERGE and the style_code UPDATE then relink
            // them.
            string sql = String.Format(@"
--截止日期库存 筛选库存不为0的记录
IF OBJECT_ID('tempdb..#data_datestock')<>0 DROP TABLE #data_datestock;
SELECT a.clothing_id,sum(-1*a.io_type*a.nums) AS stock_nums,sum(a.io_type*a.nums) as k_num
into #data_datestock
FROM dbo.b_stock_records_nums a
INNER JOIN dbo.u_inventory b ON a.depot_id=b.depot_id
	AND CAST(a.sure_date AS date)  <= CAST(b.set_date AS DATE)    
{1}
WHERE b.id=@id {0}
group by a.clothing_id
having isnull(sum(a.io_type*a.nums),0)!=0

--生成盘点差异
IF OBJECT_ID('tempdb..#sub')<>0 DROP TABLE #sub;
SELECT tb.clothing_id,SUM(tb.stock_nums) AS cynums,sum(k_num) as k_num INTO #sub
FROM 
(
    SELECT a.clothing_id,a.stock_nums,a.k_num
	FROM #data_datestock a
    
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
	AND aa.code=@id;", where, right);
            db.Execute(sql, new { id = main_id });
        }
        // 修改差异生成状态
        public void UpdateInventoryCyStates(DbBase db, string main_id)
        {
            // Setting cyref to 1 makes check_isbuildcy return true and lets check_iscy pass for
            // this sheet.
            db.Execute("UPDATE dbo.u_inventory SET cyref=1 WHERE id=@id", new { id = main_id });
        }

        #region 拆单合并
        //查询是否需要合并批次
        public DbArray MergeQuery(DbBase db, string code, string id, int menuid)
        {
            // @@dblabel in the text refers to the label database and is handled by the builder.
            Cloud.Public.Entity.SqlBuilderEntity s = new Cloud.Public.Entity.SqlBuilderEntity(db);
            string dbl = CloudHelper.StockDB();
            // Returns each tmid that appears more than once across the label rows of the listed
            // sheets. code is a comma-separated id list, split by IdListSql.
            s.Sql.Append(" \r\n SELECT tf.tmid FROM @@dblabel.dbo.tm_formlist AS tf \r\n   INNER JOIN dbo.u_inventory AS ui ON ui.id=tf.code\r\n   WHERE tf.code IN (" + IdListSql("@code") + ")  GROUP BY tf.tmid HAVING COUNT(tf.tmid)>1  ");
            return s.Query(new { id = menuid, code = code });
        }

        /// <summary>
        /// Builds a subquery that returns one trimmed value per comma-separated item in the given
        /// parameter, with single quotes removed first. Example: 'A, B' becomes
        /// '&lt;i&gt;A&lt;/i&gt;&lt;i&gt; B&lt;/i&gt;', which gives 'A' and 'B'. An empty string
        /// gives one '' row. Text that is not valid XML after the wrapping, such as a bare &amp; or
        /// &lt;, makes the CAST fail.
        /// </summary>
        private static string IdListSql(string param)
        {
            return "SELECT LTRIM(RTRIM(t.v.value('.', 'varchar(100)'))) FROM (SELECT CAST('<i>' + REPLACE(REPLACE(" + param + ", '''', ''), ',', '</i><i>') + '</i>' AS XML) AS x) AS s CROSS APPLY s.x.nodes('/i') AS t(v)";
        }

        //查询是否重新扫描
        public DbArray MergeQueryRepeat(DbBase db, string code, string id, int menuid)
        {
            Cloud.Public.Entity.SqlBuilderEntity s = new Cloud.Public.Entity.SqlBuilderEntity(db);
            string dbl = CloudHelper.StockDB();
            // Returns every label row, with clothing, style, color and size names, whose tmid
            // appears more than once across the listed sheets. Each row carries the id, tmid, nums
            // and clothing_id that DeleteTmid reads.
            s.Sql.Append(" \r\nIF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1\r\nSELECT tf.tmid,tf.clothing_id,tf.nums,ui.id,ui.code\r\nINTO #temp1\r\nFROM @@dblabel.dbo.tm_formlist AS tf \r\nINNER JOIN dbo.u_inventory AS ui ON ui.id=tf.code\r\nWHERE tf.code IN (" + IdListSql("@code") + ")\r\n\r\nIF OBJECT_ID('tempdb..#temp2') <> 0 DROP TABLE #temp2\r\nSELECT t1.tmid,t1.clothing_id,t1.id,t1.code,t1.nums\r\nINTO #temp2\r\nFROM #temp1 AS t1\r\nWHERE EXISTS(SELECT a.tmid FROM #temp1 AS a WHERE t1.tmid = a.tmid GROUP BY a.tmid HAVING COUNT(a.tmid) > 1)\r\n\r\nSELECT a.tmid,a.id,a.code,a.nums,\r\nc.clothingid,\r\na.clothing_id,\r\nd.styleid,d.s_name as stylename,\r\ne.colorname,f.sizename \r\nFROM #temp2 AS a\r\nLEFT JOIN b_clothing c on a.clothing_id = c.id\r\nLEFT JOIN b_style d on c.style_id = d.id\r\nLEFT JOIN b_color e on c.color_id = e.id\r\nLEFT JOIN b_size f on c.size_id = f.id");
            return s.Query(new { id = menuid, code = code });
        }

        //修改后从原来单据中删除
        public void DeleteTmid(DbBase db, DbArray items)
        {
            // Each item gets its own builder and Execute call, so items are applied one at a time.
            foreach (DbObject item in items)
            {
                Cloud.Public.Entity.SqlBuilderEntity s = new Cloud.Public.Entity.SqlBuilderEntity(db);
                // The label rows are deleted whatever the sheet's state. The item nums are reduced
                // by the item's nums only when the header's states is below 1, so a sheet at a
                // later state loses the label rows but keeps its counts.
                s.AppendLine(@"
delete a from @@dblabel.dbo.tm_formlist a where a.code=@id and a.tmid=@tmid
");
                s.AppendLine(@"
update a set a.nums = ISNULL(a.nums,0) - @nums 
from u_inventorysub a 
left join u_inventory b on a.code=b.id
where b.states < 1
and a.code=@id and a.clothing_id=@clothing_id;");
                s.Execute(new { id = item.GetString("id"), tmid = item.GetString("tmid"), nums = item.GetInt32("nums"), clothing_id = item.GetString("clothing_id") });
            }
        }

        //修改后新增到合并后的单据
        public void MergerAdd(DbBase db, string merger_id, string id, string name, int menuid)
        {
            Cloud.Public.Entity.SqlBuilderEntity s = new Cloud.Public.Entity.SqlBuilderEntity(db);
            // Copies every label row of the sheets listed in merger_id to sheet id, giving each a
            // new id, the name followed by one space, and the current time. menuid, tmid, clothing
            // and box are copied from the source row. The source rows stay as they are.
            s.Sql.Append(@" 
                 
                   INSERT INTO @@dblabel.dbo.tm_formlist
                           ( id ,
                             menuid ,
                             code ,
                             tmid ,
                             clothingid ,
                             clothing_id ,
                             nums ,
                             cr_name ,
                             cr_date ,
                             box_id
                           )
                      SELECT (SELECT dbo.func_newid()) ,
                             menuid ,
                             @id ,
                             tmid ,
                             clothingid ,
                             clothing_id ,
                             nums ,
                             @name + ' ',
                             GETDATE() ,
                             box_id  FROM @@dblabel.dbo.tm_formlist tm WHERE tm.code  IN (" + IdListSql("@merger_id") + ")");
            s.Execute(new { id = id, name = name, merger_id = merger_id });
        }
        #endregion



        // 查询销售未审核单据
        public string queryNoHandle(DbBase db, CloudParamEntity p)
        {
            var sql_table = new SqlBuilderEntity(db);
            // show_order is an identity column, so rows are numbered in the order the four inserts
            // add them. The returned query sorts by it, so sources appear in this order. An ORDER
            // BY on an INSERT…SELECT decides the order in which identity values are given out.
            sql_table.AppendLine(@"CREATE TABLE @@temptable
(
    show_order int identity(1,1),	
    dtype VARCHAR(20),
    utype int,
    id bigint,
    code VARCHAR(100),
    bill varchar(200),
    selltype varchar(100),
    sure_date datetime,
    setdepot_id BIGINT,
    depot_id BIGINT,
    cr_name VARCHAR(100),
    cr_date DATETIME,
    znums INT,
    xpsums DECIMAL(18,6),
    comment VARCHAR(500),
)

INSERT INTO @@temptable(utype,id,selltype,dtype,code,bill,sure_date,setdepot_id,depot_id,cr_name,cr_date,znums,xpsums,comment) 
SELECT 1021002,a.id,a.selltype,'发货业务' AS dtype,a.code,a.bill,a.sure_date,a.setdepot_id,a.depot_id,a.cr_name,a.cr_date,a.znums,a.xpsums,a.comment
FROM dbo.u_sell a 
WHERE a.depot_id=@depot_id and isnull(a.get_sure,0)=0 and a.sure>0
    and cast(a.sure_date as date) <= cast(@filter_date as date)
order by a.sure_date

INSERT INTO @@temptable(utype,id,selltype,dtype,code,bill,sure_date,setdepot_id,depot_id,cr_name,cr_date,znums,xpsums,comment) 
SELECT 1022003,a.id,a.selltype,'同区调拨' AS dtype,a.code,a.bill,a.sure_date,a.setdepot_id,a.depot_id,a.cr_name,a.cr_date,a.znums,a.xpsums,a.comment
FROM dbo.u_move a 
WHERE a.depot_id=@depot_id and isnull(a.get_sure,0)=0 and a.sure>0
    and cast(a.sure_date as date) <= cast(@filter_date as date)
order by a.sure_date

INSERT INTO @@temptable(utype,id,selltype,dtype,code,bill,sure_date,setdepot_id,depot_id,cr_name,cr_date,znums,xpsums,comment) 
SELECT 1022005,a.id,a.selltype,'跨区调拨' AS dtype,a.code,a.bill,a.sure_date,a.setdepot_id,a.depot_id,a.cr_name,a.cr_date,a.znums,a.xpsums,a.comment
FROM dbo.u_msell a 
WHERE a.depot_id=@depot_id and isnull(a.get_sure,0)=0 and a.sure>0
    and cast(a.sure_date as date) <= cast(@filter_date as date)

INSERT INTO @@temptable(utype,id,selltype,dtype,code,bill,sure_date,setdepot_id,depot_id,cr_name,cr_date,znums,xpsums,comment) 
SELECT 2001012,a.id,a.selltype,'退货发货' AS dtype,a.code,a.bill,a.sure_date,a.setdepot_id,a.depot_id,a.cr_name,a.cr_date,a.znums,a.xpsums,a.comment
FROM dbo.u_outindentset a 
WHERE a.depot_id=@depot_id and a.sure>0
    and not exists(select top 1 1 from u_outindent t1 where a.id = t1.cz_id and t1.sure>0)
    and cast(a.sure_date as date) <= cast(@filter_date as date)");
            // filter_date is sent as "yyyy-MM-dd 00:00:00.000", and the SQL casts both sides to
            // date, so the whole filter day counts.
            sql_table.Execute(new { depot_id = p.Get("filter_depot").Value, filter_date = p.Get("filter_date").AsDateTime.ToString("yyyy-MM-dd") + " 00:00:00.000" });

            var sql = String.Format(@"SELECT a.id,a.utype,a.selltype,a.dtype,a.code,a.bill,a.sure_date,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid,c.s_name AS depot_name,a.znums,a.xpsums,a.comment,
    a.cr_name,a.cr_date
FROM {0} AS a 
LEFT JOIN dbo.b_depot b on a.setdepot_id=b.id    
LEFT JOIN dbo.b_depot c on a.depot_id=c.id
ORDER BY a.show_order", sql_table.TableName);
            // Returns SQL text over the filled table, with depot codes and names added by left
            // joins.
            return sql;
        }
        public DbArray GetInventorysubItem(DbBase db, CloudParamEntity p, string id, string depot_id, string type)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Both branches sum items per clothing and inner join b_stock for the given depot, so
            // items with no stock row there are left out. The literal type value returns items
            // whose counted nums is below zero; any other value returns items where stock + nums
            // is below zero, for example stock 2 and nums −3 give −1.
            if (type == "盘点")
            {

                sb.AppendLine(@"WITH sub AS
(
	SELECT a.clothing_id,b.clothingid,
		b.style_id,b.color_id,b.size_id,
		SUM(a.nums) AS nums,
        SUM(c.k_num) as stock_nums,        
        SUM(a.dnums) AS cy_nums,
        (SUM(a.dnums) * MAX(a.x_price) ) AS cyprice ,
		MAX(a.j_price) AS j_price,
		MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
		MAX(a.discount) AS discount,    
        sum(a.nums*a.s_price) as spsums,
        sum(a.nums*a.j_cost) as jhsums,
        max(a.comment) as comment
	FROM u_inventorysub a,dbo.b_clothing b,dbo.b_stock c
	WHERE a.clothing_id=b.id AND b.id=c.clothing_id AND c.depot_id=@depot_id
		AND a.code = @id
	GROUP BY a.clothing_id,b.clothingid,b.style_id,b.color_id,b.size_id
)
SELECT a.clothing_id,a.clothingid,c.styleid,c.s_name AS style_name,
	d.colorid,d.colorname ,e.sizeid,
	a.nums,a.stock_nums
,a.j_price,a.j_cost,a.x_price,a.s_price,a.discount,
    a.spsums,jhsums,a.comment
FROM sub a,b_style c,b_color d,b_size  e
WHERE a.style_id=c.id AND a.color_id=d.id
	AND a.size_id = e.id
    AND isnull(a.nums,0)<0
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;
");
            }
            else
            {
                sb.AppendLine(@"WITH sub AS
(
	SELECT a.clothing_id,b.clothingid,
		b.style_id,b.color_id,b.size_id,
		SUM(a.nums) AS nums,
        SUM(c.k_num) as stock_nums,        
        SUM(a.dnums) AS cy_nums,
        (SUM(a.dnums) * MAX(a.x_price) ) AS cyprice ,
		MAX(a.j_price) AS j_price,
		MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.s_price) AS s_price,
		MAX(a.discount) AS discount,    
        sum(a.nums*a.s_price) as spsums,
        sum(a.nums*a.j_cost) as jhsums,
        max(a.comment) as comment
	FROM u_inventorysub a,dbo.b_clothing b,dbo.b_stock c
	WHERE a.clothing_id=b.id AND b.id=c.clothing_id AND c.depot_id=@depot_id
		AND a.code = @id
	GROUP BY a.clothing_id,b.clothingid,b.style_id,b.color_id,b.size_id
)
SELECT a.clothing_id,a.clothingid,c.styleid,c.s_name AS style_name,
	d.colorid,d.colorname ,e.sizeid,
	a.nums,a.stock_nums
,a.j_price,a.j_cost,a.x_price,a.s_price,a.discount,
    a.spsums,jhsums,a.comment
FROM sub a,b_style c,b_color d,b_size  e
WHERE a.style_id=c.id AND a.color_id=d.id
	AND a.size_id = e.id
    AND (ISNULL(a.stock_nums,0)+ISNULL(a.nums,0))<0
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;
");
            }
            // Both @id and @depot_id are bound; only the branch chosen above decides which rows
            // come back.
            return sb.Query(new { id = id, depot_id = depot_id });
        }

    }
}

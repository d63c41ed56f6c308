/*
 * Builds and runs the SQL behind a stock-transfer planning bill held in u_smart_move. The bill's
 * depots sit in u_smart_movedpt (io_type 1 on the shipping side, -1 on the receiving side), its
 * style-colours in u_smart_movestylec and its per-SKU quantity lines in u_smart_movesub, all tied
 * to the header by code = bill id. The Calc-style methods sync the depot and style-colour lists
 * from per-user selection tables in a separate power database, prune detail lines those lists no
 * longer cover, and then check the size of the grid. The query methods read stock, sales and
 * arrival history so each depot's spare stock or need can be shown, and several of them pivot a
 * tagged temp table into one column per item and size through dynamic SQL. Later methods read,
 * reprice and delete the transfer notices and allocation bills that a plan is linked to through
 * u_smart_moveref.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.SmartShop.DataAccess
{
    ///<summary>
    ///调拨计划
    ///</summary>
    public class DASmartMove
    {
        #region 查询存储过程
        /// <summary>
        /// Returns one page of plan headers with dtype = 0. Filter clauses are appended to a fixed
        /// SELECT only when CheckParameter passes for their key. The anonymous parameter object at
        /// the end always carries all six named values, so whichever clauses were appended find
        /// their parameters. Paging and the sort by cr_date descending are left to PageQuery
        /// through pt.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The builder collects the SELECT and each WHERE clause. AppendLine puts a line break
            // after each clause, and every AppendFormat fragment starts with a space, so adjacent
            // fragments never run together.
            StringBuilder store = new StringBuilder();
            store.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
a.selltype,
a.salestype,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date

FROM u_smart_move a 
");
            // WHERE 1=1 lets every later clause start with "and" whichever filters are present.
            // The dtype = 0 condition separates these bills from the dtype = 1 bills listed by
            // GetPreMoveBillsPager.
            store.AppendLine(@" WHERE 1=1 and dtype=0 ");
            if (p.CheckParameter("filter_states"))
            {
                store.AppendLine(@"and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                // The filter_cr_user key only switches this clause on. The value compared is the
                // current user name bound as @filter_username, not the filter's own value.
                store.AppendLine(@"and a.cr_name = @filter_username");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses which date column the begin/end range applies to: "0"
                // creation date, "1" check date, "2" sure date. Any other value adds no date
                // clause, even though the key is present.
                if (p.Get("filter_date").Value == "0") { store.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "1") { store.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "2") { store.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate"); }
            }
            if (p.UserType == EnumUserType.merch)
            {
                // For merchant users, a bill is kept only if at least one of its receiving depots
                // (io_type = -1) has parentid equal to @merchant_id. The left join acts as an
                // inner match here because bb.parentid must equal the parameter.
                store.AppendFormat(" and exists(select 1 from u_smart_movedpt aa left join b_depot bb on aa.depot_id=bb.id where aa.code=a.id and aa.io_type=-1 and bb.parentid=@merchant_id)");
            }
            
            if (p.CheckParameter("filter_setdpt"))
            {
                // Keeps bills that have a detail line whose shipping depot satisfies the subquery
                // text returned by GetSetdpt. That text is placed inside exists() and is given
                // aa.setdepot_id as the column to test.
                store.AppendFormat(" and exists(select 1 from u_smart_movesub aa where aa.code=a.id and exists({0}))", p.GetSetdpt(1, "aa.setdepot_id"));
            }

            if (p.CheckParameter("filter_getdpt"))
            {
                // Same pattern for the receiving side: the text returned by GetGetdpt is tested
                // against each detail line's getdepot_id.
                store.AppendFormat(" and exists(select 1 from u_smart_movesub aa where aa.code=a.id and exists({0}))", p.GetGetdpt(1, "aa.getdepot_id"));
            }

            if (p.CheckParameter("filter_style"))
            {
                // Style filtering goes through the detail lines: each line's SKU is looked up in
                // b_clothing and its style_id is handed to the GetStyle text. A bill with no
                // detail lines therefore never passes this filter.
                store.AppendFormat(" and exists(select 1 from u_smart_movesub aa left join b_clothing bb (nolock) on aa.clothing_id=bb.id where aa.code=a.id and exists({0}))", p.GetStyle(1, "bb.style_id"));
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // The search text is bound as a parameter and wrapped in '%' inside SQL, so it
                // matches anywhere in the bill code or comment. For example, A12 matches a code
                // such as TR-A12-07.
                store.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            pt.Sql = store.ToString();
            // PrimaryKey carries the ORDER BY that paging uses, newest creation first.
            pt.PrimaryKey = "cr_date desc";
            // filter_states goes through ToInt32 so the states comparison is numeric. The begin
            // and end dates are passed as the raw string values.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
                merchant_id = p.Merchant_Id
            });
        }
        #endregion

        #region 查询存储过程
        /// <summary>
        /// Same filter building as GetBillsPager, but for dtype = 1 bills. It also joins the bill's
        /// own DEPOT_ID to B_DEPOT so each row carries that depot's code and name. The two methods
        /// repeat the same filter blocks, so a change to one usually belongs in both.
        /// </summary>
        public DbPageTable GetPreMoveBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder store = new StringBuilder();
            store.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
a.selltype,
a.salestype,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date,
B.depotid,
b.s_name AS depotname

FROM u_smart_move a LEFT JOIN B_DEPOT B ON A.DEPOT_ID=B.ID
");
            // The dtype column is qualified with the alias here because a second table is joined
            // into the FROM. The dtype = 1 value separates these bills from GetBillsPager's list.
            store.AppendLine(@" WHERE 1=1 AND a.dtype=1 ");
            if (p.CheckParameter("filter_states"))
            {
                store.AppendLine(@"and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                store.AppendLine(@"and a.cr_name = @filter_username");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0") { store.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "1") { store.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "2") { store.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate"); }
            }
            if (p.UserType == EnumUserType.merch)
            {
                store.AppendFormat(" and exists(select 1 from u_smart_movedpt aa left join b_depot bb on aa.depot_id=bb.id where aa.code=a.id and aa.io_type=-1 and bb.parentid=@merchant_id)");
            }

            if (p.CheckParameter("filter_setdpt"))
            {
                store.AppendFormat(" and exists(select 1 from u_smart_movesub aa where aa.code=a.id and exists({0}))", p.GetSetdpt(1, "aa.setdepot_id"));
            }

            if (p.CheckParameter("filter_getdpt"))
            {
                store.AppendFormat(" and exists(select 1 from u_smart_movesub aa where aa.code=a.id and exists({0}))", p.GetGetdpt(1, "aa.getdepot_id"));
            }

            if (p.CheckParameter("filter_style"))
            {
                store.AppendFormat(" and exists(select 1 from u_smart_movesub aa left join b_clothing bb (nolock) on aa.clothing_id=bb.id where aa.code=a.id and exists({0}))", p.GetStyle(1, "bb.style_id"));
            }

            if (p.CheckParameter("filter_search_text"))
            {
                store.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            pt.Sql = store.ToString();
            pt.PrimaryKey = "cr_date desc";
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
                merchant_id = p.Merchant_Id
            });
        }
        #endregion

        #region 获取数据
        /// <summary>
        /// Returns every header column of one bill plus the joined depot code and name. The LEFT
        /// JOIN keeps the bill even when its DEPOT_ID has no depot row; the depot columns are then
        /// NULL.
        /// </summary>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            string store = string.Format(@"
select a.*,b.depotid,b.s_name as depotname
from u_smart_move a LEFT JOIN b_depot b on A.DEPOT_ID=B.ID
where a.id=@id
");
            // Only id is bound; the query text contains no format placeholders, so string.Format
            // leaves it unchanged.
            return db.Single(store, new { id = id });
        }

        ///<summary>
        /// 获取单据状态
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        /// </summary>
        public DbObject GetBillStates(DbBase db, string tablename,string id)
        {
            // The table name is written into the SQL text, so it must name a table that has states
            // and id columns. Only id travels as a parameter.
            string store = string.Format(@"
select [states] from {0} where id=@id; 
",tablename);
            return db.Single(store, new { id = id });
        }

        /// <summary>
        /// Lists the bill's style-colour rows with style and colour attributes. The left joins keep
        /// a row whose style or colour record is missing, and rows are ordered by style code, then
        /// colour display order, then colour code.
        /// </summary>
        public DbArray QueryStylec(DbFactory db, string id)
        {
            string store = @"
select 
a.*,
b.styleid,
b.s_name as stylename,
b.st_year,
b.st_month,
b.st_dl,
b.st_xl,
b.st_type,
b.x_price,
b.image_url,

c.colorid,
c.colorname
from u_smart_movestylec a
left join b_style b on a.style_id=b.id
left join b_color c on a.color_id=c.id
where a.code=@id
order by b.styleid,c.showorder asc,C.COLORID ASC
";
            return db.Query(store, new { id = id });
        }

        /// <summary>
        /// Builds one T-SQL batch covering each shipping depot (io_type = 1) of the bill and each
        /// SKU of its style-colours. The batch gathers stock, quantity already allocated, recent
        /// sales and arrival dates, then returns one row per depot, style and colour with a column
        /// per item and size. retaildays bounds the sales window, noshow1 = 1 drops empty cells,
        /// and sj_days = 1 adds shelf days and last transfer-out and return dates.
        /// </summary>
        public DbArray QueryMoveQuotaStylec(DbFactory db, string id,int retaildays=30,int noshow1=1,int sj_days=0)
        {
            // #tmp1 holds one row per shipping depot and SKU, seeded by expanding the bill's
            // style-colours through b_clothing. p_num starts as the view's available stock and
            // then loses what this bill already ships from that depot; for example, view p_num 10
            // with 4 already on detail lines leaves 6. Sales are summed over the last @retaildays
            // days by sure_date. First and latest arrival come from U_SELL, U_MOVE and U_MSELL
            // lines with positive sure and get_sure, grouped by depot, style and colour, so every
            // size of a colour shares the same dates.
            string store = @"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    first_dh VARCHAR(33),
    latest_dh VARCHAR(33),
    latest_retail VARCHAR(33),
    sj_days INT,
    latest_dc VARCHAR(33),
    latest_th VARCHAR(33),
    p_num INT,--可配库存=可配-已分
    k_num INT,--目前库存
    zt_num INT,--在途库存
    retail_nums INT,--销售数量
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    first_dh VARCHAR(33),
    latest_dh VARCHAR(33),
    latest_retail VARCHAR(33),
    sj_days INT,
    latest_dc VARCHAR(33),
    latest_th VARCHAR(33),
    nums INT,
)

--插入基础数据 店铺+SKU
INSERT INTO #tmp1(depot_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT a.depot_id,c.id,c.style_id,c.color_id,c.size_id,c.sizeid
FROM u_smart_movedpt a 
LEFT JOIN u_smart_movestylec b ON(a.code=b.code)
LEFT JOIN b_clothing c on (b.style_id=c.style_id and b.color_id=c.color_id)
WHERE a.io_type=1
AND a.code=@code
AND c.id IS NOT NULL

--更新库存数量
UPDATE a
SET a.p_num=b.p_num,a.k_num=b.k_num,a.zt_num=b.zt_num
FROM #tmp1 a LEFT JOIN VIEW_B_STOCK b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新可配库存=可配-已分
UPDATE a
SET a.p_num=ISNULL(a.p_num,0)-ISNULL(b.nums,0)
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.setdepot_id,aa.clothing_id,sum(aa.nums) as nums
    FROM u_smart_movesub aa
    WHERE aa.code=@code
    GROUP BY aa.setdepot_id,aa.clothing_id
)b on (a.depot_id=b.setdepot_id and a.clothing_id=b.clothing_id)

--更新销售数量
UPDATE a
SET a.retail_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.depot_id,bb.clothing_id,SUM(bb.nums) as nums
    FROM U_RETAIL aa (NOLOCK) LEFT JOIN u_retailsub bb (NOLOCK) on aa.id=bb.code
    WHERE DateDiff(dd, aa.sure_date, getdate()) <= @retaildays
    GROUP BY aa.depot_id,bb.clothing_id
) b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id

--首次到货 最近到货（发货收货 调拨收货 跨区收货）
UPDATE a
SET a.first_dh=CAST(b.first_dh AS DATE),a.latest_dh=CAST(b.latest_dh AS DATE)
FROM #tmp1 a LEFT JOIN 
(
    SELECT min(m.getsure_date) as first_dh,max(m.getsure_date) as latest_dh,m.depot_id,m.style_id,m.color_id
    from(
        SELECT 
        aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
        FROM U_SELL aa (NOLOCK) 
        LEFT JOIN U_SELLSUB (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.depot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0 AND aa.get_sure>0
        GROUP BY aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
            
        UNION ALL
            
        SELECT 
        aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
        FROM U_MOVE aa (NOLOCK) 
        LEFT JOIN U_MOVESUB (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.depot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0 AND aa.get_sure>0
        GROUP BY aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id

        UNION ALL
            
        SELECT 
        aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
        FROM U_MSELL aa (NOLOCK) 
        LEFT JOIN U_MSELLSUB (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.depot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0 AND aa.get_sure>0
        GROUP BY aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
    ) m group by m.depot_id,m.style_id,m.color_id
) b on a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id

--最近销售
UPDATE a
SET a.latest_retail=CAST(b.sure_date AS DATE)
FROM #tmp1 a LEFT JOIN 
(
     SELECT 
    max(aa.sure_date) as sure_date,aa.depot_id,dd.style_id,dd.color_id
    FROM U_RETAIL aa (NOLOCK) 
    LEFT JOIN U_RETAILSUB (NOLOCK) bb on aa.id=bb.code
    LEFT JOIN #tmp1 dd on (aa.depot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
    LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
    WHERE aa.sure>0
    GROUP BY aa.depot_id,dd.style_id,dd.color_id
) b on a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id

";
            // sj_days acts as a switch here, not as a day count: only the value 1 adds the extra
            // updates. With any other value, sj_days, latest_dc and latest_th stay NULL in every
            // row, and the pivot still groups by them.
            if (sj_days == 1)
            {
                // Shelf days are counted from first arrival to today; a first_dh ten days back
                // gives 10, and a NULL first_dh gives NULL. Last transfer-out takes the latest
                // sure_date of U_MOVE and U_MSELL lines sent from the depot, and last return uses
                // u_outindent lines sent from it, again per style and colour.
                store += @"
--上架天数
UPDATE a
SET a.sj_days=datediff(DAY,a.first_dh,GETDATE())
FROM #tmp1 a

--最后调出日期
UPDATE a
SET a.latest_dc=CAST(b.latest_dc AS DATE)
FROM #tmp1 a LEFT JOIN 
(
    SELECT max(m.sure_date) as latest_dc,m.setdepot_id,m.style_id,m.color_id
    from(
        SELECT 
        aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
        FROM U_MOVE aa (NOLOCK) 
        LEFT JOIN U_MOVESUB (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.setdepot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0
        GROUP BY aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id

        UNION ALL
            
        SELECT 
        aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
        FROM U_MSELL aa (NOLOCK) 
        LEFT JOIN U_MSELLSUB (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.setdepot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0 AND aa.get_sure>0
        GROUP BY aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
    ) m group by m.setdepot_id,m.style_id,m.color_id
) b on a.depot_id=b.setdepot_id and a.style_id=b.style_id and a.color_id=b.color_id

--最后退货日期
UPDATE a
SET a.latest_th=CAST(b.latest_th AS DATE)
FROM #tmp1 a LEFT JOIN 
(
    SELECT max(m.sure_date) as latest_th,m.setdepot_id,m.style_id,m.color_id
    from(
        SELECT 
        aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
        FROM u_outindent aa (NOLOCK) 
        LEFT JOIN u_outindentsub (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.setdepot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0
        GROUP BY aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
    ) m group by m.setdepot_id,m.style_id,m.color_id
) b on a.depot_id=b.setdepot_id and a.style_id=b.style_id and a.color_id=b.color_id
";
            }
            // Unpivots #tmp1 into #tmp. Each SKU row becomes four rows tagged 1_ for available
            // after allocation, 2_ for current stock, 3_ for in-transit and 4_ for sales, with the
            // value moved into nums. The tag later becomes the prefix of the pivot column names.
            store = store + @"
--列转行
INSERT INTO #tmp(itemname,depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums)
SELECT * FROM
(
 SELECT itemname='1_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=p_num FROM #tmp1
 UNION ALL
 SELECT itemname='2_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=k_num FROM #tmp1
 UNION ALL
 SELECT itemname='3_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=zt_num FROM #tmp1
 UNION ALL
 SELECT itemname='4_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=retail_nums FROM #tmp1
) t
";

            // With noshow1 = 1, item and size cells that are zero or NULL are removed before
            // pivoting. A size then gets a column for an item only if some depot has a nonzero
            // value there. Any other value keeps every cell.
            if (noshow1 == 1)
            {
                store = store + @"
--删除数据为0的库存销售尺码
DELETE FROM #tmp WHERE ISNULL(nums,0)=0;
";
            }
            // Builds the column list by concatenating over a SELECT. isnull(@sql+',', '') inserts
            // a comma only after the first term, giving one sum column per tag and size, named
            // like [1_M], in size display order. If #tmp is empty, @sql stays NULL, so the IF
            // branch starts the totals without a leading comma. The totals [1_Z1nums] to
            // [4_Z1nums] are always appended. The whole SELECT is then joined to style, colour and
            // depot and run with EXEC, which can read #tmp because it runs in the same session.
            store = store + @"
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_Z1nums') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''2_'' then [nums] else NULL end) as '+QUOTENAME('2_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''3_'' then [nums] else NULL end) as '+QUOTENAME('3_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''4_'' then [nums] else NULL end) as '+QUOTENAME('4_Z1nums') 

SELECT @sql='
SELECT a.*,
c.image_url,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.depotid,e.s_name as depotname,
CASE WHEN e.d_type IN(0,1,10,80,81,90,91) THEN ''仓'' ELSE ''店'' END AS depottype
FROM(
    select [depot_id],[style_id],[color_id],[first_dh],[latest_dh],[latest_retail],[sj_days],[latest_dc],[latest_th],
    '+@sql+' 
    from #tmp a
    group by [depot_id],[style_id],[color_id],[first_dh],[latest_dh],[latest_retail],[sj_days],[latest_dc],[latest_th]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN b_depot e on a.depot_id=e.id
ORDER BY e.depotid,c.styleid,d.colorid;
'
EXEC(@sql)
";
            // Only code and retaildays are bound; noshow1 and sj_days act by changing the SQL text
            // in C#. Each result row also carries a depottype label, chosen by whether the depot's
            // d_type is in the fixed list inside the query.
            return db.Query(store, new { code = id, retaildays = retaildays });
        }

        /// <summary>
        /// Receiving-side counterpart of QueryMoveQuotaStylec for a single style and colour. Rows
        /// are the bill's receiving depots (io_type = -1). It adds what this bill moves into each
        /// depot from the given shipping depot (tag 0_) and, when indent_id is not empty, that
        /// indent's requested quantities (tag 5_). The noshow1 and sj_days switches work as in
        /// QueryMoveQuotaStylec.
        /// </summary>
        public DbArray QueryMoveQuotaStylec2(DbFactory db, string id, string depot_id, string style_id, string color_id, int retaildays = 30, int noshow1 = 1,string indent_id="",int sj_days = 0)
        {
            // Seeding filters on both @style_id and @color_id, so #tmp1 covers only that
            // style-colour's SKUs at each receiving depot. bc_nums sums detail lines from
            // @setdepot_id to each receiving depot. p_num here is the stock view's value as-is,
            // with no allocation subtracted. The indent update runs only when @indent_id is not an
            // empty string and is grouped by the indent's own depot, so only that depot gets
            // indent_nums; every other depot keeps NULL.
            string store = @"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    first_dh VARCHAR(33),
    latest_dh VARCHAR(33),
    latest_retail VARCHAR(33),
    sj_days INT,
    latest_dc VARCHAR(33),
    latest_th VARCHAR(33),
    bc_nums INT,--本次调入
    indent_nums INT,--需求数量
    p_num INT,--可配库存
    k_num INT,--目前库存
    zt_num INT,--在途库存
    retail_nums INT,--销售数量
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    first_dh VARCHAR(33),
    latest_dh VARCHAR(33),
    latest_retail VARCHAR(33),
    sj_days INT,
    latest_dc VARCHAR(33),
    latest_th VARCHAR(33),
    nums INT,
)

--插入基础数据 店铺+SKU
INSERT INTO #tmp1(depot_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT a.depot_id,c.id,c.style_id,c.color_id,c.size_id,c.sizeid
FROM u_smart_movedpt a 
LEFT JOIN u_smart_movestylec b ON(a.code=b.code)
LEFT JOIN b_clothing c on (b.style_id=c.style_id and b.color_id=c.color_id)
WHERE a.io_type=-1
AND a.code=@code
AND b.style_id=@style_id
AND b.color_id=@color_id
AND c.id IS NOT NULL

--更新库存数量
UPDATE a
SET a.p_num=b.p_num,a.k_num=b.k_num,a.zt_num=b.zt_num
FROM #tmp1 a LEFT JOIN VIEW_B_STOCK b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新本次调入
UPDATE a
SET a.bc_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.getdepot_id,aa.clothing_id,sum(aa.nums) as nums
    FROM u_smart_movesub aa
    WHERE aa.code=@code and aa.setdepot_id=@setdepot_id
    GROUP BY aa.getdepot_id,aa.clothing_id
)b on (a.depot_id=b.getdepot_id and a.clothing_id=b.clothing_id)

--更新销售数量
UPDATE a
SET a.retail_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.depot_id,bb.clothing_id,SUM(bb.nums) as nums
    FROM U_RETAIL aa (NOLOCK) LEFT JOIN u_retailsub bb (NOLOCK) on aa.id=bb.code
    WHERE DateDiff(dd, aa.sure_date, getdate()) <= @retaildays
    GROUP BY aa.depot_id,bb.clothing_id
) b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id

if @indent_id!=''
begin
    --更新需求数量
    UPDATE a
    SET a.indent_nums=b.nums
    FROM #tmp1 a LEFT JOIN 
    (
        SELECT aa.depot_id,bb.clothing_id,SUM(bb.nums) as nums
        FROM u_indent aa (NOLOCK) LEFT JOIN u_indentsub bb (NOLOCK) on aa.id=bb.code
        WHERE aa.id=@indent_id
        GROUP BY aa.depot_id,bb.clothing_id
    ) b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id
end

--首次到货 最近到货 
UPDATE a
SET a.first_dh=CAST(b.first_dh AS DATE),a.latest_dh=CAST(b.latest_dh AS DATE)
FROM #tmp1 a LEFT JOIN 
(
   SELECT min(m.getsure_date) as first_dh,max(m.getsure_date) as latest_dh,m.depot_id,m.style_id,m.color_id
	from(
		SELECT 
		aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
		FROM U_SELL aa (NOLOCK) 
		LEFT JOIN U_SELLSUB (NOLOCK) bb on aa.id=bb.code
		LEFT JOIN #tmp1 dd on (aa.depot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
		LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
		WHERE aa.sure>0 AND aa.get_sure>0
		GROUP BY aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
	
		UNION ALL
	
		SELECT 
		aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
		FROM U_MOVE aa (NOLOCK) 
		LEFT JOIN U_MOVESUB (NOLOCK) bb on aa.id=bb.code
		LEFT JOIN #tmp1 dd on (aa.depot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
		LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
		WHERE aa.sure>0 AND aa.get_sure>0
		GROUP BY aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id

		UNION ALL
	
		SELECT 
		aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
		FROM U_MSELL aa (NOLOCK) 
		LEFT JOIN U_MSELLSUB (NOLOCK) bb on aa.id=bb.code
		LEFT JOIN #tmp1 dd on (aa.depot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
		LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
		WHERE aa.sure>0 AND aa.get_sure>0
		GROUP BY aa.getsure_date,aa.depot_id,dd.style_id,dd.color_id
	) m group by m.depot_id,m.style_id,m.color_id
) b on a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id

--最近销售
UPDATE a
SET a.latest_retail=CAST(b.sure_date AS DATE)
FROM #tmp1 a LEFT JOIN 
(
    SELECT 
	MAX(aa.sure_date) AS sure_date,aa.depot_id,dd.style_id,dd.color_id
	FROM U_RETAIL aa (NOLOCK) 
	LEFT JOIN U_RETAILSUB (NOLOCK) bb on aa.id=bb.code
	LEFT JOIN #tmp1 dd on (aa.depot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
	LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
	WHERE aa.sure>0
	GROUP BY aa.depot_id,dd.style_id,dd.color_id
) b on a.depot_id=b.depot_id and a.style_id=b.style_id and a.color_id=b.color_id";

            // Same optional shelf-day and last transfer-out and return block as in
            // QueryMoveQuotaStylec, computed for the receiving depots in #tmp1.
            if (sj_days == 1)
            {
                store += @"
--上架天数
UPDATE a
SET a.sj_days=datediff(DAY,a.first_dh,GETDATE())
FROM #tmp1 a

--最后调出日期
UPDATE a
SET a.latest_dc=CAST(b.latest_dc AS DATE)
FROM #tmp1 a LEFT JOIN 
(
    SELECT max(m.sure_date) as latest_dc,m.setdepot_id,m.style_id,m.color_id
    from(
        SELECT 
        aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
        FROM U_MOVE aa (NOLOCK) 
        LEFT JOIN U_MOVESUB (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.setdepot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0
        GROUP BY aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id

        UNION ALL
            
        SELECT 
        aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
        FROM U_MSELL aa (NOLOCK) 
        LEFT JOIN U_MSELLSUB (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.setdepot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0 AND aa.get_sure>0
        GROUP BY aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
    ) m group by m.setdepot_id,m.style_id,m.color_id
) b on a.depot_id=b.setdepot_id and a.style_id=b.style_id and a.color_id=b.color_id

--最后退货日期
UPDATE a
SET a.latest_th=CAST(b.latest_th AS DATE)
FROM #tmp1 a LEFT JOIN 
(
    SELECT max(m.sure_date) as latest_th,m.setdepot_id,m.style_id,m.color_id
    from(
        SELECT 
        aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
        FROM u_outindent aa (NOLOCK) 
        LEFT JOIN u_outindentsub (NOLOCK) bb on aa.id=bb.code
        LEFT JOIN #tmp1 dd on (aa.setdepot_id=dd.depot_id and bb.clothing_id=dd.clothing_id)
        LEFT JOIN b_clothing cc (NOLOCK) on (dd.clothing_id=cc.id)
        WHERE aa.sure>0
        GROUP BY aa.sure_date,aa.setdepot_id,dd.style_id,dd.color_id
    ) m group by m.setdepot_id,m.style_id,m.color_id
) b on a.depot_id=b.setdepot_id and a.style_id=b.style_id and a.color_id=b.color_id";
            }

            // The unpivot adds tag 0_ for this bill's inbound quantity and tag 5_ for the indent
            // quantity, alongside the four tags used by QueryMoveQuotaStylec.
            store = store + @"
--列转行
INSERT INTO #tmp(itemname,depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums)
SELECT * FROM
(
 SELECT itemname='0_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=bc_nums FROM #tmp1
 UNION ALL
 SELECT itemname='1_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=p_num FROM #tmp1
 UNION ALL
 SELECT itemname='2_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=k_num FROM #tmp1
 UNION ALL
 SELECT itemname='3_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=zt_num FROM #tmp1
 UNION ALL
 SELECT itemname='4_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=retail_nums FROM #tmp1
 UNION ALL
 SELECT itemname='5_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,sj_days,latest_dc,latest_th,nums=indent_nums FROM #tmp1
) t";

            if (noshow1 == 1)
            {
                // Empty cells are removed except 0_ rows, so the inbound column keeps one cell per
                // SKU even when nothing has been moved yet.
                store = store + @"
--删除数据为0的库存销售尺码
DELETE FROM #tmp WHERE ISNULL(nums,0)=0 AND itemname<>'0_';
";
            }
            // Same dynamic pivot as QueryMoveQuotaStylec, with 0_ opening the per-item totals and
            // 5_ closing them. When #tmp is empty, the NULL branch starts the list with [0_Z1nums]
            // and no leading comma.
            store = store + @"
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''2_'' then [nums] else NULL end) as '+QUOTENAME('2_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''3_'' then [nums] else NULL end) as '+QUOTENAME('3_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''4_'' then [nums] else NULL end) as '+QUOTENAME('4_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''5_'' then [nums] else NULL end) as '+QUOTENAME('5_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.depotid,e.s_name as depotname,
CASE WHEN e.d_type IN(0,1,10,80,81,90,91) THEN ''仓'' ELSE ''店'' END AS depottype
FROM(
    select [depot_id],[style_id],[color_id],[first_dh],[latest_dh],[latest_retail],[sj_days],latest_dc,latest_th,
    '+@sql+' 
    from #tmp a
    group by [depot_id],[style_id],[color_id],[first_dh],[latest_dh],[latest_retail],[sj_days],latest_dc,latest_th
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN b_depot e on a.depot_id=e.id
ORDER BY e.depotid,c.styleid,d.colorid;
'
EXEC(@sql)
";
            // depot_id is bound under the name setdepot_id, which is the name the bc_nums update
            // filters on. indent_id defaults to an empty string, the value that skips the indent
            // update.
            return db.Query(store, new { code = id, setdepot_id = depot_id, style_id = style_id, color_id = color_id, retaildays = retaildays, indent_id = indent_id });
        }

        /// <summary>
        /// Shipping-side view toward one receiving depot. Rows are the bill's shipping depots
        /// (io_type = 1) by SKU, with this bill's quantity from each depot to depot_id (tag 0_),
        /// available stock (tag 2_), quantity already put on today's notices and allocation bills
        /// for depot_id (tag 3_), and recent sales (tag 4_).
        /// </summary>
        public DbArray QueryPreMoveStylec(DbFactory db, string id, string depot_id, int retaildays = 30, int noshow1 = 1)
        {
            // tz_nums is built in two passes. The first sets it from today's u_moveplan lines for
            // @depot_id; the second adds today's u_QUOTA lines, with ISNULL on both sides. For
            // example, 3 noticed plus 2 allocated gives 5, and 0 when neither exists. Today is
            // compared through CAST(... AS DATE), so the time of day is ignored. This report has
            // no 1_ tag.
            string store = @"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    first_dh VARCHAR(33),
    latest_dh VARCHAR(33),
    latest_retail VARCHAR(33),
    bc_nums INT,--调出数量
    p_num INT,--可配库存
    tz_nums INT,--当日已通知
    retail_nums INT,--销售数量
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    first_dh VARCHAR(33),
    latest_dh VARCHAR(33),
    latest_retail VARCHAR(33),
    nums INT,
)

--插入基础数据 店铺+SKU
INSERT INTO #tmp1(depot_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT a.depot_id,c.id,c.style_id,c.color_id,c.size_id,c.sizeid
FROM u_smart_movedpt a 
LEFT JOIN u_smart_movestylec b ON(a.code=b.code)
LEFT JOIN b_clothing c on (b.style_id=c.style_id and b.color_id=c.color_id)
WHERE a.io_type=1
AND a.code=@code
AND c.id IS NOT NULL

--更新库存数量
UPDATE a
SET a.p_num=b.p_num
FROM #tmp1 a LEFT JOIN VIEW_B_STOCK b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新本次调出
UPDATE a
SET a.bc_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.setdepot_id,aa.clothing_id,sum(aa.nums) as nums
    FROM u_smart_movesub aa
    WHERE aa.code=@code and aa.getdepot_id=@depot_id
    GROUP BY aa.setdepot_id,aa.clothing_id
)b on (a.depot_id=b.setdepot_id and a.clothing_id=b.clothing_id)

--更新当日已通知
UPDATE a
SET a.tz_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.setdepot_id,bb.clothing_id,sum(bb.nums) as nums
    FROM u_moveplansub bb(nolock) INNER JOIN u_moveplan(nolock) aa on aa.id=bb.code
    WHERE aa.depot_id=@depot_id AND CAST(aa.cr_date AS DATE)=CAST(GETDATE() AS DATE) 
    GROUP BY aa.setdepot_id,bb.clothing_id
)b on (a.depot_id=b.setdepot_id and a.clothing_id=b.clothing_id)
UPDATE a
SET a.tz_nums=ISNULL(a.tz_nums,0)+ISNULL(b.nums,0)
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.setdepot_id,bb.clothing_id,sum(bb.nums) as nums
    FROM u_QUOTAsub bb(nolock) INNER JOIN u_QUOTA(nolock) aa on aa.id=bb.code
    WHERE aa.depot_id=@depot_id AND CAST(aa.cr_date AS DATE)=CAST(GETDATE() AS DATE) 
    GROUP BY aa.setdepot_id,bb.clothing_id
)b on (a.depot_id=b.setdepot_id and a.clothing_id=b.clothing_id)

--更新销售数量
UPDATE a
SET a.retail_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.depot_id,bb.clothing_id,SUM(bb.nums) as nums
    FROM U_RETAIL aa (NOLOCK) LEFT JOIN u_retailsub bb (NOLOCK) on aa.id=bb.code
    WHERE DateDiff(dd, aa.sure_date, getdate()) <= @retaildays
    GROUP BY aa.depot_id,bb.clothing_id
) b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id

--列转行
INSERT INTO #tmp(itemname,depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,nums)
SELECT * FROM
(
 SELECT itemname='0_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,nums=bc_nums FROM #tmp1
 UNION ALL
 SELECT itemname='2_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,nums=p_num FROM #tmp1
 UNION ALL
 SELECT itemname='3_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,nums=tz_nums FROM #tmp1
 UNION ALL
 SELECT itemname='4_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,first_dh,latest_dh,latest_retail,nums=retail_nums FROM #tmp1
) t
";

            if (noshow1 == 1)
            {
                store = store + @"
--删除数据为0的库存销售尺码
--DELETE FROM #tmp WHERE ISNULL(nums,0)=0 AND itemname<>'0_';
";
            }
            // Pivot as in the other stylec reports, with per-item totals for 0_, 2_, 3_ and 4_,
            // and the style's image URL added to the output.
            store = store + @"
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''2_'' then [nums] else NULL end) as '+QUOTENAME('2_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''3_'' then [nums] else NULL end) as '+QUOTENAME('3_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''4_'' then [nums] else NULL end) as '+QUOTENAME('4_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],C.IMAGE_URL,
d.colorid,d.colorname,
e.depotid,e.s_name as depotname,
CASE WHEN e.d_type IN(0,1,10,80,81,90,91) THEN ''仓'' ELSE ''店'' END AS depottype
FROM(
    select [depot_id],[style_id],[color_id],[first_dh],[latest_dh],[latest_retail],
    '+@sql+' 
    from #tmp a
    group by [depot_id],[style_id],[color_id],[first_dh],[latest_dh],[latest_retail]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN b_depot e on a.depot_id=e.id
ORDER BY e.depotid,c.styleid,d.colorid;
'
EXEC(@sql)
";
            // code and depot_id feed the detail-line and same-day notice filters; retaildays sets
            // the sales window.
            return db.Query(store, new { code = id, depot_id = depot_id, retaildays = retaildays });
        }

        #endregion


        #region 计算销售及库存
        /// <summary>
        /// Returns the sizes used by any style on the bill, ordered by size display order. DISTINCT
        /// covers both sizeid and showorder, so a size shared by several styles appears once.
        /// </summary>
        public DbArray getRetailStocksizes(DbBase db, string code)
        {
            string store = @"
SELECT 
DISTINCT(f.sizeid),f.showorder
FROM dbo.u_smart_movestylec a 
LEFT JOIN b_stylesubs d ON a.style_id=d.style_id
LEFT JOIN b_size f ON d.size_id=f.id
WHERE a.code=@code
ORDER BY f.showorder
";
            return db.Query(store, new { code = code });
        }

        /// <summary>
        /// Builds a grid per receiving depot and style-colour: sales between two dates, stock
        /// without transit and stock with transit, with one column per measure and size, plus
        /// totals.
        /// </summary>
        public DbArray getRetailStockdatas(DbBase db, string code, string retail_begdate, string retail_enddate)
        {
            // Sales rows cross join every depot (ON 1=1) and then keep only the bill's receiving
            // depots, so each receiving depot gets a row per SKU even with no sales; nums is NULL
            // then. Stock rows start from view_b_stock instead, and h.depotid IS NOT NULL drops
            // SKUs that have no stock row at a receiving depot. Size columns get a retail_,
            // stock1_ or stock2_ prefix so each measure has its own column per size. The sales
            // subquery counts retail lines with positive sure and sure_date between the bounds.
            string store = @"

--DECLARE @code VARCHAR(50)='4716753656718134043'
--DECLARE @retail_begdate VARCHAR(50)='2016-01-01'
--DECLARE @retail_enddate VARCHAR(50)='2019-01-01'

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
[typename] VARCHAR(50),
[showorder] int,
 [styleid] VARCHAR(50),
 [stylename] VARCHAR(50),
 [colorid] VARCHAR(50),
 [colorname] VARCHAR(50),
  [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [nums] INT
)
INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'销售',
1,
f.styleid,
f.s_name AS stylename,
d.colorid,
d.colorname,
e.id,
'retail_'+e.sizeid,
h.depotid,
h.s_name AS depotname,
g.nums
FROM dbo.u_smart_movestylec a 
LEft JOIN dbo.b_clothing c ON (a.style_id=c.style_id AND c.color_id = a.color_id)
LEFT JOIN b_color d ON c.color_id=d.id
LEFT JOIN b_size e ON c.size_id=e.id
LEFT JOIN b_style f ON c.style_id=f.id
left JOIN dbo.b_depot h ON (1=1)
LEFT JOIN 
(
        --销售
        select
        aa.depot_id,
        bb.clothing_id,
        isnull(sum(bb.nums),0) as nums
        from 
        u_retail aa (NOLOCK)
        left join u_retailsub bb (NOLOCK) on aa.id=bb.code
        where 
        aa.sure>0 
        and aa.sure_date between @retail_begdate and @retail_enddate
        and exists
        (
            select 1 from u_smart_movedpt cc 
            where cc.code=@code
            and cc.io_type=-1
            and aa.depot_id=cc.depot_id 
        )
        group by aa.depot_id,bb.clothing_id
) AS g ON g.clothing_id=c.id AND g.depot_id = h.id
WHERE a.code=@code
 and exists
        (
            select 1 from u_smart_movedpt cc 
            where cc.code=@code
            and cc.io_type=-1
            and h.id=cc.depot_id 
        )

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'目前库存（不含在途）',
2,
f.styleid,
f.s_name AS stylename,
d.colorid,
d.colorname,
e.id,
'stock1_'+e.sizeid,
h.depotid,
h.s_name AS depotname,
g.nums
FROM dbo.u_smart_movestylec a 
LEft JOIN dbo.b_clothing c ON (a.style_id=c.style_id AND c.color_id = a.color_id)
LEFT JOIN b_color d ON c.color_id=d.id
LEFT JOIN b_size e ON c.size_id=e.id
LEFT JOIN b_style f ON c.style_id=f.id
LEFT JOIN 
(
        --目前库存（不含在途）
        select
        bb.depot_id,
        bb.clothing_id,
        isnull(bb.k_num,0) as nums
        from 
        view_b_stock bb
        where exists
        (
            select 1 from u_smart_movedpt cc 
            where cc.code=@code
            and cc.io_type=-1
            and bb.depot_id=cc.depot_id 
        )
) AS g ON g.clothing_id=c.id
LEFT JOIN dbo.b_depot h ON g.depot_id=h.id
WHERE a.code=@code
AND h.depotid IS NOT NULL

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'目前库存（包含在途）',
3,
f.styleid,
f.s_name AS stylename,
d.colorid,
d.colorname,
e.id,
'stock2_'+e.sizeid,
h.depotid,
h.s_name AS depotname,
g.nums
FROM dbo.u_smart_movestylec a 
LEft JOIN dbo.b_clothing c ON (a.style_id=c.style_id AND c.color_id = a.color_id)
LEFT JOIN b_color d ON c.color_id=d.id
LEFT JOIN b_size e ON c.size_id=e.id
LEFT JOIN b_style f ON c.style_id=f.id
LEFT JOIN 
(
        --目前库存（包含在途）
        select
        bb.depot_id,
        bb.clothing_id,
        isnull(bb.k_num,0)+isnull(bb.zt_num,0) as nums
        from 
        view_b_stock bb
        where exists
        (
            select 1 from u_smart_movedpt cc 
            where cc.code=@code
            and cc.io_type=-1
            and bb.depot_id=cc.depot_id 
        )
) AS g ON g.clothing_id=c.id
LEFT JOIN dbo.b_depot h ON g.depot_id=h.id
WHERE a.code=@code
AND h.depotid IS NOT NULL

--SELECT * FROM #tmp

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(#tmp.showorder), MAX(b.showorder)
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=1 then [nums] else 0 end) as '+QUOTENAME('retail_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=2 then [nums] else 0 end) as '+QUOTENAME('stock1_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=3 then [nums] else 0 end) as '+QUOTENAME('stock2_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=4 then [nums] else 0 end) as '+QUOTENAME('xq_total') 
SELECT @sql='select [styleid],[stylename],[colorid],[colorname],[depotid],[depotname],'+@sql+',sum([nums]) as [小计] from #tmp group by [styleid],[stylename],[colorid],[colorname],[depotid],[depotname]  order by depotid,styleid '
--PRINT @sql
EXEC(@sql)

";
            // Columns follow each measure's showorder, then the size's showorder, so sales sizes
            // come first. The final sum over nums adds sales and both stock figures of a group
            // together. The binding names match the @code, @retail_begdate and @retail_enddate
            // placeholders in the batch.
            return db.Query(store, new { code = code, retail_begdate = retail_begdate, retail_enddate = retail_enddate });
        }

        #endregion

        #region 审核功能


        #region 更新计划主表
        /// <summary>
        /// Writes the given column values to the u_smart_move row with this id, through the same
        /// Update call that UpdateBill and Edit use.
        /// </summary>
        public void UpdateMovePlanMain(DbBase db, object data, string id)
        {
            db.Update("u_smart_move", data, new { id = id });
        }
        #endregion


        /// <summary>
        /// 获取单据数据行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public DbArray GetBillSubs(DbBase db, string tablename, string id)
        {
            // Returns at most one id from the named detail table where the bill has a line with
            // positive nums, so an empty result means the bill has no such line. The table name is
            // written into the SQL and must have code, nums and id columns.
            string store = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
",tablename);
            return db.Query(store, new { id = id });
        }

        ///<summary>
        ///修改单据状态
        ///<param name="db"></param>
        ///<param name="data"></param>
        ///<param name="id"></param>
        ///</summary>
        public void UpdateBill(DbBase db, object data, string id)
        {
            db.Update("u_smart_move", data, new { id = id });
        }

        ///<summary>
        ///将所选收货地添加到单据 
        ///<param name="db"></param>
        ///<param name="id"></param>
        ///<param name="depot_id"></param>
        ///</summary>
        public void UpdateInDepot(DbBase db, string id,string depot_id)
        {
            // Sets the bill's receiving depot through a MERGE on code and io_type = -1. If a
            // receiving row exists, its depot is replaced; otherwise a row is inserted with an id
            // from dbo.func_newid(). If the bill already has several receiving rows, all of them
            // receive the new depot.
            db.Execute(@"
MERGE INTO u_smart_movedpt aa
USING(
    SELECT @id AS code,@depot_id as depot_id,-1 AS io_type
)bb ON(aa.code=bb.code AND aa.io_type=bb.io_type)
WHEN NOT MATCHED THEN INSERT(id,code,depot_id,io_type)VALUES(dbo.func_newid(),bb.code,bb.depot_id,bb.io_type)
WHEN MATCHED THEN UPDATE SET aa.depot_id=bb.depot_id;
", new { id = id, depot_id = depot_id });
        }

        ///<summary>
        ///删除发货地是自己的
        ///<param name="db"></param>
        ///<param name="id"></param>
        ///<param name="depot_id"></param>
        ///</summary>
        public void DeleteSelfDepot(DbBase db, string id, string depot_id)
        {
            // Removes depot_id from the bill's shipping side and deletes every detail line it
            // ships. Its receiving row and lines into it are kept.
            db.Execute(@"
--删除发货地是自己的
DELETE FROM u_smart_movedpt WHERE CODE=@id AND io_type=1 AND depot_id=@depot_id;

--删除明细里发货地是自己的
DELETE FROM u_smart_movesub WHERE CODE=@id AND setdepot_id=@depot_id;
", new { id = id, depot_id = depot_id });
        }
        #endregion


        #region 保存单据
        ///<summary>
        ///保存单据
        ///<param name="db"></param>
        ///<param name="data"></param>
        ///</summary>
        public void SaveBill(DbBase db, object data)
        {
            db.Insert("u_smart_move", data);
        }

        #endregion


        #region 计算

        /// <summary>
        /// Reads the selected shipping depots from the table power_setdpt followed by userid in
        /// database powerdb. Only rows with access = 1 and selection = 1 count. Both names are
        /// written into the SQL text.
        /// </summary>
        public DbArray GetSelectSetdpts(DbBase db, string powerdb, string userid, string username)
        {
            string store = string.Format(@"
select power.id as depot_id from {0}.dbo.power_setdpt{1} as power 
where power.access = 1 and power.selection=1
", powerdb, userid, username);
            return db.Query(store);
        }


        /// <summary>
        /// Same pattern for the receiving-depot selection table, power_getdpt followed by userid.
        /// </summary>
        public DbArray GetSelectGetdpts(DbBase db, string powerdb, string userid, string username)
        {
            string store = string.Format(@"
select power.id as depot_id from {0}.dbo.power_getdpt{1} as power 
where power.access = 1 and power.selection=1
", powerdb, userid, username);
            return db.Query(store);
        }

        /// <summary>
        /// Same pattern for power_dpt followed by userid, the selection that RefreshBill uses for
        /// both shipping and receiving sides.
        /// </summary>
        public DbArray GetSelectdpts(DbBase db, string powerdb, string userid, string username)
        {
            string store = string.Format(@"
select power.id as depot_id from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
", powerdb, userid, username);
            return db.Query(store);
        }

        /// <summary>
        /// Returns the selected styles with their code and name, ordered by style code. The left
        /// join keeps a selected id that has no b_style row, with NULL code and name.
        /// </summary>
        public DbArray GetSelectStyles(DbBase db, string powerdb, string userid, string username)
        {
            string store = string.Format(@"
select power.id as style_id ,sty.styleid,sty.s_name as stylename
from {0}.dbo.power_sty{1} as power left join b_style sty on power.id=sty.id
where power.access = 1 and power.selection=1
order by sty.styleid
", powerdb, userid, username);
            return db.Query(store);
        }

        /// <summary>
        /// 从要货单带出收货地和款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="id"></param>
        /// <param name="indent_id"></param>
        /// <param name="filter_style"></param>
        /// <param name="maxrecords"></param>
        public void CalcByIndent(DbFactory db, string powerdb, string userid, string id,string indent_id,bool filter_style, int maxrecords = 200000)
        {
            string store1 = string.Empty;
            // store1 supplies the style-colours: every colour of each style on the indent. With
            // filter_style, only styles also selected in the user's power_sty table are kept. The
            // inner joins drop styles that have no colour rows.
            if (filter_style)
            {
                store1 = string.Format(@"
    select aa.style_id,bb.color_id
    from u_indentstyle aa 
    inner join b_stylesubc bb on aa.style_id=bb.style_id
    inner join {0}.dbo.power_sty{1} cc on(aa.style_id=cc.id and cc.access = 1 and cc.selection=1) 
    where aa.code=@indent_id
", powerdb, userid);
            }
            else
            {
                store1 = @"
    select aa.style_id,bb.color_id
    from u_indentstyle aa 
    inner join b_stylesubc bb on aa.style_id=bb.style_id
    where aa.code=@indent_id
";
            }

            // Syncs the bill with three MERGEs: shipping depots from the user's selection, the
            // receiving depot from the indent, and style-colours from store1. Each MERGE inserts
            // missing rows and deletes this bill's rows of that kind that the source lacks. The
            // extra t.code=@id in "not matched by source" keeps other bills' rows, since the
            // source has no code column. The three DELETEs then drop detail lines whose shipping
            // depot, receiving depot or style-colour row is gone, so they must follow the MERGEs.
            string store = string.Format(@"
--发货地
merge into u_smart_movedpt as t
using
(
    select power.id as depot_id from {0}.dbo.power_setdpt{1} as power 
    where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=1)
when not matched by target then insert(id,code,io_type,depot_id)values(dbo.func_newid(),@id,1,s.depot_id)
when not matched by source and t.code=@id and t.io_type=1 then delete;

--收货地
merge into u_smart_movedpt as t
using
(
    select aa.depot_id
    from u_indent aa
    where aa.id=@indent_id
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=-1)
when not matched by target then insert(id,code,io_type,depot_id) values(dbo.func_newid(),@id,-1,s.depot_id)
when not matched by source and t.code=@id and t.io_type=-1 then delete;

--款式颜色
merge into u_smart_movestylec as t
using
(
    {2}
) as s on(t.code=@id and s.style_id=t.style_id and s.color_id=t.color_id)
when not matched by target then insert(id,code,style_id,color_id)values(dbo.func_newid(),@id,s.style_id,s.color_id)
when not matched by source and t.code=@id then delete;

delete from u_smart_movesub 
where code=@id 
and setdepot_id not in(select aa.depot_id from u_smart_movedpt aa where aa.code=@id and aa.io_type=1)

delete from u_smart_movesub 
where code=@id 
and getdepot_id not in(select aa.depot_id from u_smart_movedpt aa where aa.code=@id and aa.io_type=-1)

delete from u_smart_movesub 
where code=@id 
and style_code not in(select aa.id from u_smart_movestylec aa where aa.code=@id)

",powerdb, userid,store1);
            // The row-limit check below runs only after this batch has executed, so an exception
            // from it comes after the sync statements were issued.
            db.Execute(store, new { id = id, indent_id = indent_id });

            DbObject rows = db.Single(@"select count(1) as nums from u_smart_movedpt a where a.code=@id and a.io_type=1;", new { id = id });
            DbObject rows1 = db.Single(@"select count(1) as nums from u_smart_movestylec a where a.code=@id;", new { id = id });
            int dpt_nums = rows.GetInt32("nums");
            int style_nums = rows1.GetInt32("nums");
            // The limit compares shipping depots times style-colours. For example, 500 depots and
            // 401 style-colours give 200,500, which exceeds the default 200,000 and throws.
            // Receiving depots and sizes are not counted.
            int total_rows = dpt_nums * style_nums;
            if (total_rows > maxrecords)
            {
                throw new Exception(string.Format("总行数：{0} 已超出最大记录数 {1}，请移除部分发货地或款式再计算数据！", total_rows, maxrecords));
            }
        }

        /// <summary>
        /// Same sync, pruning and limit check as CalcByIndent. Here, receiving depots come from the
        /// user's power_getdpt selection, and style-colours come from every colour of each style in
        /// the power_sty selection.
        /// </summary>
        public void Calc(DbFactory db, string powerdb, string userid, string id, int maxrecords = 200000)
        {
            string store = string.Format(@"
--发货地
merge into u_smart_movedpt as t
using
(
select power.id as depot_id from {0}.dbo.power_setdpt{1} as power 
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=1)
when not matched by target then insert(id,code,io_type,depot_id)values(dbo.func_newid(),@id,1,s.depot_id)
when not matched by source and t.code=@id and t.io_type=1 then delete;

--收货地
merge into u_smart_movedpt as t
using
(
select power.id as depot_id from {0}.dbo.power_getdpt{1} as power 
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=-1)
when not matched by target then insert(id,code,io_type,depot_id) values(dbo.func_newid(),@id,-1,s.depot_id)
when not matched by source and t.code=@id and t.io_type=-1 then delete;

--款式颜色
merge into u_smart_movestylec as t
using
(
select power.id as style_id,
b.color_id
from {0}.dbo.power_sty{1} as power 
inner join b_stylesubc b on power.id=b.style_id
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.style_id=t.style_id and s.color_id=t.color_id)
when not matched by target then insert(id,code,style_id,color_id)values(dbo.func_newid(),@id,s.style_id,s.color_id)
when not matched by source and t.code=@id then delete;

delete from u_smart_movesub 
where code=@id 
and setdepot_id not in(select aa.depot_id from u_smart_movedpt aa where aa.code=@id and aa.io_type=1)

delete from u_smart_movesub 
where code=@id 
and getdepot_id not in(select aa.depot_id from u_smart_movedpt aa where aa.code=@id and aa.io_type=-1)

delete from u_smart_movesub 
where code=@id 
and style_code not in(select aa.id from u_smart_movestylec aa where aa.code=@id)

",powerdb,userid);
            db.Execute(store, new { id = id });
            DbObject rows = db.Single(@"select count(1) as nums from u_smart_movedpt a where a.code=@id and a.io_type=1;", new { id = id });
            DbObject rows1 = db.Single(@"select count(1) as nums from u_smart_movestylec a where a.code=@id;", new { id = id });
            int dpt_nums = rows.GetInt32("nums");
            int style_nums = rows1.GetInt32("nums");
            int total_rows = dpt_nums * style_nums;
            if (total_rows > maxrecords)
            {
                throw new Exception(string.Format("总行数：{0} 已超出最大记录数 {1}，请移除部分发货地或款式再计算数据！", total_rows, maxrecords));
            }
        }

        /// <summary>
        /// 转铺计算
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="id"></param>
        /// <param name="maxrecords"></param>

        public void PreCalc(DbFactory db, string powerdb, string userid, string id, int maxrecords = 200000)
        {
            // Syncs only shipping depots and style-colours; receiving depot rows are left as they
            // are. The pruning DELETE for receiving depots still runs, so detail lines whose
            // receiving depot is not an io_type = -1 row of the bill are removed.
            string store = string.Format(@"
--发货地
merge into u_smart_movedpt as t
using
(
select power.id as depot_id from {0}.dbo.power_setdpt{1} as power 
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=1)
when not matched by target then insert(id,code,io_type,depot_id)values(dbo.func_newid(),@id,1,s.depot_id)
when not matched by source and t.code=@id and t.io_type=1 then delete;

--款式颜色
merge into u_smart_movestylec as t
using
(
select power.id as style_id,
b.color_id
from {0}.dbo.power_sty{1} as power 
inner join b_stylesubc b on power.id=b.style_id
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.style_id=t.style_id and s.color_id=t.color_id)
when not matched by target then insert(id,code,style_id,color_id)values(dbo.func_newid(),@id,s.style_id,s.color_id)
when not matched by source and t.code=@id then delete;

delete from u_smart_movesub 
where code=@id 
and setdepot_id not in(select aa.depot_id from u_smart_movedpt aa where aa.code=@id and aa.io_type=1)

delete from u_smart_movesub 
where code=@id 
and getdepot_id not in(select aa.depot_id from u_smart_movedpt aa where aa.code=@id and aa.io_type=-1)

delete from u_smart_movesub 
where code=@id 
and style_code not in(select aa.id from u_smart_movestylec aa where aa.code=@id)

", powerdb, userid);
            db.Execute(store, new { id = id });
            DbObject rows = db.Single(@"select count(1) as nums from u_smart_movedpt a where a.code=@id and a.io_type=1;", new { id = id });
            DbObject rows1 = db.Single(@"select count(1) as nums from u_smart_movestylec a where a.code=@id;", new { id = id });
            int dpt_nums = rows.GetInt32("nums");
            int style_nums = rows1.GetInt32("nums");
            int total_rows = dpt_nums * style_nums;
            if (total_rows > maxrecords)
            {
                throw new Exception(string.Format("总行数：{0} 已超出最大记录数 {1}，请移除部分发货地或款式再计算数据！", total_rows, maxrecords));
            }
        }


        #endregion



        #region 删除单据数据
        /// <summary>
        /// Deletes one style-colour row by its id, along with the detail lines that reference it
        /// through style_code. code narrows only the detail delete; the first delete matches the id
        /// alone.
        /// </summary>
        public int DelStylec(DbBase db, string code, string stylec_id)
        {
            return db.Execute(@"
delete from u_smart_movestylec where id=@stylec_id;
delete from u_smart_movesub where code=@code and style_code=@stylec_id
", new { code = code, stylec_id = stylec_id });
        }

        /// <summary>
        /// Removes a shipping depot from the bill together with every detail line it ships.
        /// </summary>
        public int DelSetdpt(DbBase db,string code,string depot_id)
        {
            return db.Execute(@"
delete from u_smart_movedpt where code=@code and depot_id=@depot_id and io_type=1;
delete from u_smart_movesub where code=@code and setdepot_id=@depot_id;
", new { code = code, depot_id = depot_id });
        }


        /// <summary>
        /// Removes a receiving depot from the bill together with every detail line going to it.
        /// </summary>
        public int DelGetdpt(DbBase db, string code, string depot_id)
        {
            return db.Execute(@"
delete from u_smart_movedpt where code=@code and depot_id=@depot_id and io_type=-1;
delete from u_smart_movesub where code=@code and getdepot_id=@depot_id;
", new { code = code, depot_id = depot_id });
        }
        #endregion

        #region 款式明细
        public DbArray GetStyleSizes(DbBase db, string style_id)
        {
            // Returns the sizes configured for a style, in size display order. The left join keeps
            // a configured size_id that has no b_size row.
            string store = @"
select 
b.id as size_id,
b.sizeid,
b.sizename
from b_stylesubs a left join b_size b on a.size_id=b.id
where a.style_id=@style_id
order by b.showorder asc
";
            return db.Query(store, new { style_id = style_id });
        }

        public DbArray GetStyleColors(DbBase db, string style_id)
        {
            // Returns the colours configured for a style, ordered by colour display order and then
            // colour code.
            string store = @"
select 
b.id as color_id,
b.colorid,
b.colorname
from b_stylesubc a left join b_color b on a.color_id=b.id
where a.style_id=@style_id
order by b.showorder,b.colorid asc
";
            return db.Query(store, new { style_id = style_id });
        }

        ///<summary>
        ///获取款式下的所有产品（尺规分码的）
        ///<param name="db"></param>
        ///<param name="style_id"></param>
        ///</summary>
        public DbArray GetStyleClothings(DbBase db, string style_id)
        {
            // Returns every SKU of the style across all colours and sizes, with no ordering.
            string store = @"
select 
a.id as clothing_id,
a.style_id,
a.color_id,
a.size_id
from b_clothing a 
where a.style_id=@style_id;
";
            return db.Query(store, new { style_id = style_id });
        }

        /// <summary>
        /// 获取款式颜色尺码明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetStyleColorSizeDetail2(DbBase db, string code,string style_id, string color_id)
        {
            // For each shipping depot and SKU of one style-colour, returns the quantity still free
            // to allocate: the stock view's p_num minus what this bill already ships of it from
            // that depot. For example, 12 minus 5 gives 7, and no stock with no lines gives 0. The
            // depot join has no link to the SKU, so every SKU pairs with every shipping depot of
            // the bill; k.depot_id IS NOT NULL then yields nothing when the bill has no shipping
            // depots.
            string store = string.Format(@"


SELECT
k.depot_id,
d.depotid,
d.s_name as depotname,
d.st_level,
a.id as clothing_id,
a.color_id,
b.colorid,
b.colorname,
s.id as size_id,
s.sizeid,
s.sizename,
isnull(c.p_num,0)-isnull(f.nums,0) as nums,
'可调数量' as typename,
0 as flag
FROM dbo.b_clothing a 
LEFT JOIN b_color b ON a.color_id=b.id
LEFT JOIN b_size s ON a.size_id=s.id
left join u_smart_movedpt k on(k.code=@code and k.io_type=1)
LEFT JOIN view_b_stock c ON (c.depot_id=k.depot_id AND c.clothing_id=a.id)
left join b_depot d on k.depot_id=d.id
left join (
    select setdepot_id,clothing_id,sum(aa.nums) as nums
    from u_smart_movesub aa 
    where aa.code=@code
    group by aa.setdepot_id,aa.clothing_id
) as f on (k.depot_id=f.setdepot_id and a.id=f.clothing_id)
WHERE a.style_id=@style_id and b.id=@color_id
and k.depot_id is not null
order by d.depotid asc;
");
            return db.Query(store, new { code = code, style_id = style_id, color_id = color_id });

        }

        public DbArray GetStyleColorSizeDetail2_add(DbBase db, string code, string style_id, string color_id, string retail_begdate, string retail_enddate)
        {
            // For each shipping depot of the bill, returns totals for one style-colour across all
            // its sizes. Sales come from retail bills with positive sure and sure_date between the
            // two dates; current and in-transit stock come from the view. Each figure is 0 when
            // the depot has none.
            string store = string.Format(@"
select 
a.depot_id,
isnull(b.retail_nums,0) as retail_nums,
isnull(c.k_num,0) as k_num,
isnull(c.zt_num,0) as zt_num
from u_smart_movedpt a
LEFT join
(
    select aa.depot_id,sum(cc.nums) as retail_nums
    from u_retailsub cc (NOLOCK) inner join u_retail aa (NOLOCK) on cc.code=aa.id
    inner join b_clothing bb on cc.clothing_id=bb.id
    where aa.sure>0 and aa.sure_date between @retail_begdate and @retail_enddate
    and bb.style_id=@style_id and bb.color_id=@color_id
    group by aa.depot_id
)b on a.depot_id=b.depot_id
LEFT join 
(
    select aa.depot_id,sum(aa.k_num) as k_num,sum(aa.zt_num) as zt_num
    from view_b_stock aa inner join b_clothing bb on aa.clothing_id=bb.id
    where bb.style_id=@style_id and bb.color_id=@color_id
    group by aa.depot_id
)c on c.depot_id=a.depot_id
where a.io_type=1 and a.code=@code

");
            return db.Query(store, new { code = code, style_id = style_id, color_id = color_id, retail_begdate = retail_begdate, retail_enddate = retail_enddate });
        }

        /// <summary>
        /// Finds detail lines that would over-allocate their shipping depot. #temp_data sums each
        /// line, #temp_knums totals b_stock.p_num per shipping depot and SKU, and qtfp_nums is what
        /// other receiving depots take from the same source. A line is returned when p_num -
        /// qtfp_nums - nums &lt; 0; for example, 10 - 6 - 5 gives -1. A line with no b_stock row
        /// keeps NULLs, which count as 0, so it appears whenever its nums is positive.
        /// </summary>
        public DbArray onExistsPnumsIsOut(DbBase db, string id)
        {
            var store = new StringBuilder();
            store.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT b.id,b.setdepot_id,b.getdepot_id AS depot_id,b.clothing_id,SUM(b.nums) AS nums,
       CAST(NULL AS INT) AS p_num,CAST(NULL AS INT) AS qtfp_nums
INTO #temp_data
FROM dbo.u_smart_move AS a
INNER JOIN dbo.u_smart_movesub AS b ON a.id = b.code
WHERE a.id = @id
GROUP BY b.id,b.setdepot_id,b.getdepot_id,b.clothing_id

IF OBJECT_ID('tempdb..#temp_knums') <> 0 DROP TABLE #temp_knums
SELECT t1.setdepot_id,a.clothing_id,SUM(a.p_num) AS p_num
INTO #temp_knums
FROM dbo.b_stock AS a
INNER JOIN (
   SELECT kl.setdepot_id,kl.clothing_id,SUM(kl.nums) AS nums
   FROM #temp_data AS kl
   GROUP BY kl.setdepot_id,kl.clothing_id
) AS t1 ON a.depot_id = t1.setdepot_id AND a.clothing_id = t1.clothing_id
GROUP BY t1.setdepot_id,a.clothing_id

UPDATE a SET a.p_num = b.p_num,
             a.qtfp_nums = (
				 SELECT SUM(k1.nums) 
				 FROM #temp_data AS k1 
				 WHERE k1.setdepot_id = a.setdepot_id AND k1.clothing_id = a.clothing_id AND k1.depot_id != a.depot_id
			 )
FROM #temp_data AS a
INNER JOIN (
	SELECT a.setdepot_id,a.clothing_id,a.p_num FROM #temp_knums AS a
) AS b ON a.setdepot_id = b.setdepot_id AND  a.clothing_id = b.clothing_id

SELECT a.id,
       a.setdepot_id,
	   a.depot_id,
	   a.clothing_id,
       b.depotid AS setdepotid,
	   b.s_name AS setdepot_name,
	   c.depotid,
	   c.s_name AS depot_name,
	   d.clothingid,
	   e.styleid,
	   e.s_name AS style_name,
	   f.colorid,
	   f.colorname AS color_name,
	   g.sizeid,
	   a.nums,a.p_num,a.qtfp_nums,
       ISNULL(a.p_num, 0) - ISNULL(a.qtfp_nums, 0) - ISNULL(a.nums, 0) AS fpcy_nums,
       CAST(NULL AS INT) AS revise_nums
FROM #temp_data AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
INNER JOIN dbo.b_clothing AS d ON a.clothing_id = d.id
INNER JOIN dbo.b_style AS e ON d.style_id = e.id
INNER JOIN dbo.b_color AS f ON d.color_id = F.id
INNER JOIN dbo.b_size AS g ON d.size_id = g.id
WHERE ISNULL(a.p_num, 0) - ISNULL(a.qtfp_nums, 0) - ISNULL(a.nums, 0) < 0
ORDER BY b.depotid,e.styleid,f.colorid,g.showorder,g.sizeid,a.nums,c.depotid");
            return db.Query(store.ToString(), new { id = id });
        }

        /// <summary>
        /// Same per-depot style-colour totals as GetStyleColorSizeDetail2_add, but for the bill's
        /// receiving depots (io_type = -1).
        /// </summary>
        public DbArray GetStyleColorSizeDetail3_add(DbBase db, string code, string style_id, string color_id, string retail_begdate, string retail_enddate)
        {
            string store = string.Format(@"
select 
a.depot_id,
isnull(b.retail_nums,0) as retail_nums,
isnull(c.k_num,0) as k_num,
isnull(c.zt_num,0) as zt_num
from u_smart_movedpt a
LEFT join
(
    select aa.depot_id,sum(cc.nums) as retail_nums
    from u_retailsub cc (NOLOCK) inner join u_retail aa (NOLOCK) on cc.code=aa.id
    inner join b_clothing bb on cc.clothing_id=bb.id
    where aa.sure>0 and aa.sure_date between @retail_begdate and @retail_enddate
    and bb.style_id=@style_id and bb.color_id=@color_id
    group by aa.depot_id
)b on a.depot_id=b.depot_id
LEFT join 
(
    select aa.depot_id,sum(aa.k_num) as k_num,sum(aa.zt_num) as zt_num
    from view_b_stock aa inner join b_clothing bb on aa.clothing_id=bb.id
    where bb.style_id=@style_id and bb.color_id=@color_id
    group by aa.depot_id
)c on c.depot_id=a.depot_id
where a.io_type=-1 and a.code=@code

");
            return db.Query(store, new { code = code, style_id = style_id, color_id = color_id, retail_begdate = retail_begdate, retail_enddate = retail_enddate });
        }

        public DbArray GetStyleColorSizeDetail3(DbBase db, string code,string style_id,string color_id,string setdepot_id,string retail_begdate,string retail_enddate,bool retail_desc)
        {
            // For each receiving depot and SKU of one style-colour, returns the quantity this bill
            // moves in from @setdepot_id, plus that depot's style-colour sales between the dates.
            // The shipping depot is excluded from the receiving list. retail_nums is a per-depot
            // total repeated on each size row, and nums stays NULL where no line exists.
            string store = string.Format(@"

SELECT
k.depot_id,
d.depotid,
d.s_name as depotname,
d.st_level,
a.id as clothing_id,
a.color_id,
b.colorid,
b.colorname,
s.id as size_id,
s.sizeid,
s.sizename,
f.nums,
'本次调入' as typename,
r.nums as retail_nums,
0 as flag
FROM dbo.b_clothing a 
LEFT JOIN b_color b ON a.color_id=b.id
LEFT JOIN b_size s ON a.size_id=s.id
left join u_smart_movedpt k on(k.code=@code and k.io_type=-1)
left join (
    select getdepot_id,clothing_id,sum(aa.nums) as nums
    from u_smart_movesub aa 
    where aa.code=@code and aa.setdepot_id=@setdepot_id
    group by aa.getdepot_id,aa.clothing_id
) as f on (f.getdepot_id=k.depot_id and a.id=f.clothing_id)
left join
(
    select bb.depot_id,sum(aa.nums) as nums
    from u_retailsub aa (NOLOCK) left join u_retail bb (NOLOCK) on aa.code=bb.id 
    left join b_clothing cc on aa.clothing_id=cc.id
    where bb.sure>0
    and (bb.sure_date between @retail_begdate and @retail_enddate)
    and cc.style_id=@style_id
    and cc.color_id=@color_id
    group by bb.depot_id
) r on (r.depot_id=k.depot_id)
--LEFT JOIN u_smart_movesub c ON (c.code=@code and c.setdepot_id=@setdepot_id and c.getdepot_id=k.depot_id AND c.clothing_id=a.id)
left join b_depot d on k.depot_id=d.id
WHERE a.style_id=@style_id and b.id=@color_id and k.depot_id is not null
and k.depot_id <>@setdepot_id

");
            // retail_desc sorts by those sales, highest first; SQL Server puts NULL sales last in
            // descending order. Otherwise rows follow depot code.
            if (retail_desc)
            {
                store = store + " order by r.nums desc;";
            }
            else
            {
                store = store + " order by d.depotid asc;";
            }
            
            return db.Query(store, new { code = code, style_id = style_id, color_id = color_id, setdepot_id = setdepot_id, retail_begdate = retail_begdate, retail_enddate = retail_enddate });

        }
        #endregion





        /// <summary>
        /// Takes the rows returned by proc_get_stylecnums for one depot, style and colour, then
        /// appends two pivoted rows of this bill's quantities for that depot: inbound (showorder
        /// 20) and outbound (showorder 21). The returned list is the procedure's result with those
        /// rows added at the end.
        /// </summary>
        public DbArray GetNumsInfo(DbBase db,string code, string style_id, string color_id, string depot_id, DateTime begdate, DateTime enddate)
        {
            string store = @"exec proc_get_stylecnums @depot_id,@style_id,@color_id,@begdate,@enddate;";
            DbArray list = db.Query(store, new { style_id = style_id, color_id = color_id, depot_id = depot_id, begdate = begdate, enddate = enddate });

            // Rows start from view_b_clothing, so every SKU of the style-colour appears even
            // without a detail line, which gives 0 in its size column. Columns are named by the
            // size's id rather than its code, in size display order. Each row carries flag 8 and
            // the depot's code, name and level.
            string sql = string.Format(@"
            --DECLARE @depot_id VARCHAR(50)='5031005385922867853'
            --DECLARE @style_id VARCHAR(50)='5173139237283139069'
            --DECLARE @color_id VARCHAR(50)='5695513135291919263'
            --DECLARE @begdate VARCHAR(50)='2018-05-01 00:00:00.000'
            --DECLARE @enddate VARCHAR(50)='2019-06-01 23:59:59.997'

            IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
            CREATE TABLE #tmp
            (
             [typename] VARCHAR(50),
             [showorder] INT,
             [depot_id] VARCHAR(50),
             [color_id] VARCHAR(50),
             [size_id] VARCHAR(50),
             [clothing_id] VARCHAR(50),
             [nums] INT
            )

            --调入数量
            insert into #tmp(typename,showorder,depot_id,color_id,size_id,clothing_id,nums)
            select '调入数量',20,@depot_id,b.color_id,b.size_id,b.id,c.nums
            from view_b_clothing b LEFT JOIN 
            (
            	SELECT cc.clothing_id,SUM(cc.nums) AS nums
            	FROM u_smart_movesub cc
            	where cc.code=@code and cc.getdepot_id=@depot_id
            	GROUP BY cc.clothing_id
            ) as c ON b.id=c.clothing_id
            where b.style_id=@style_id AND b.color_id=@color_id 

            --调出数量
            insert into #tmp(typename,showorder,depot_id,color_id,size_id,clothing_id,nums)
            select '调出数量',21,@depot_id,b.color_id,b.size_id,b.id,c.nums
            from view_b_clothing b LEFT JOIN 
            (
            	SELECT cc.clothing_id,SUM(cc.nums) AS nums
            	FROM u_smart_movesub cc
            	where cc.code=@code and cc.setdepot_id=@depot_id
            	GROUP BY cc.clothing_id
            ) as c ON b.id=c.clothing_id
            where b.style_id=@style_id AND b.color_id=@color_id 

            --select * from #tmp order by showorder asc;

            declare @sql varchar(max)
            select @sql=isnull(@sql+','+CHAR(13),'')+
            'sum(case when #tmp.[size_id]='''+LTRIM(b.[id])+
            ''' then [nums] else 0 end) as '+QUOTENAME(b.[id]) 
            FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[size_id],b.id ORDER BY MAX(b.showorder)
            SELECT @sql='select 8 as flag, dpt.depotid as [depotid],dpt.s_name as [depotname],dpt.st_level as [st_level],[typename] ,[depot_id],'+@sql+',sum([nums]) as [sums] from #tmp left join b_depot dpt on #tmp.depot_id=dpt.id  group by [typename],[depot_id],[depotid],dpt.s_name,[st_level],[showorder] order by [showorder]'
            --PRINT @sql
            EXEC(@sql)
            ");

            DbArray list1= db.Query(sql, new { code = code, style_id = style_id, color_id = color_id, depot_id = depot_id });
            foreach (DbObject item in list1)
            {
                list.Add(item);
            }

            // Every row, from the procedure and from the pivot, ends with sums, retail_nums, k_num
            // and zt_num set to 0.
            foreach (var item in list)
            {
                item.Set("sums", 0);
                item.Set("retail_nums", 0);
                item.Set("k_num", 0);
                item.Set("zt_num", 0);
            }
            return list;
        }


        ///<summary>
        ///获取加盟商信息
        ///<param name="db"></param>
        ///</summary>
        public DbObject GetMerchantInfo(DbFactory db,string id)
        {
            // Reads only the m_type column of one merchant.
            return db.Single(" SELECT m_type FROM dbo.b_merchant where id=@id", new { id = id });
        }

        ///<summary>
        ///获取款式色标志情
        ///<param name="db"></param>
        ///<param name="style_id"></param>
        ///<param name="color_id"></param>
        ///<param name="depot_id"></param>
        ///</summary>
        public DbObject GetStylecDateInfo(DbBase db, string style_id,string color_id,string depot_id,DateTime begdate,DateTime enddate)
        {
            // One row of dates and quantities for a style, colour and store. The dN columns are ''
            // when there is nothing, while the nN columns stay null. The last-arrival subquery
            // sorts descending, so d1 is the most recent arrival.
            string sql = @"
--DECLARE @depot_id VARCHAR(50)='4974379580353867708';
--DECLARE @style_id VARCHAR(50)='5173139237283139069';
--DECLARE @color_id VARCHAR(50)='5519601666567832894';
--DECLARE @begdate VARCHAR(50)='2019-01-01';
--DECLARE @enddate VARCHAR(50)='2019-05-01';

SELECT 
isnull(aa.d0,'')as d0,
isnull(bb.d1,'')as d1,
isnull(cc.d2,'')as d2,
isnull(dd.d3,'')as d3,
isnull(ee.d4,'')as d4,
isnull(ff.d5,'')as d5,
gg.n6,
hh.n7,
ii.n8,
jj.n9
from
(
    --首次到货
    SELECT TOP 1 CAST(a.getsure_date2 AS VARCHAR(50)) as d0 FROM  dbo.view_b_clothing b left JOIN dbo.view_stock_transport a ON (a.clothing_id=b.id AND ISNULL(a.get_sure,0)>0 AND a.formtype IN(4,15) AND a.depot_id=@depot_id )
    WHERE  b.style_id=@style_id AND b.color_id=@color_id
    ORDER BY CASE WHEN a.getsure_date IS NULL THEN 1 ELSE 0 END, a.getsure_date ASC
)aa,
(
    --最后到货
    SELECT TOP 1 CAST(a.getsure_date2 AS VARCHAR(50)) as d1 FROM dbo.view_b_clothing b LEFT JOIN dbo.view_stock_transport a ON (a.clothing_id=b.id AND ISNULL(a.get_sure,0)>0 AND a.formtype IN(4,15) AND a.depot_id=@depot_id)
    WHERE  b.style_id=@style_id AND b.color_id=@color_id
    ORDER BY a.getsure_date DESC
)bb,
(
    --最早销售
    SELECT TOP 1 CAST(cast(c.sure_date as date) AS VARCHAR(50)) as d2 FROM dbo.view_b_clothing b 
    LEFT JOIN view_u_retailsub a ON a.clothing_id=b.id 
    LEFT JOIN view_u_retail c ON (a.code=c.id AND (c.sure_date between @begdate and @enddate) and ISNULL(c.sure,0)>0  AND c.depot_id=@depot_id)
    WHERE b.style_id=@style_id AND b.color_id=@color_id
    ORDER BY CASE WHEN c.sure_date IS NULL THEN 1 ELSE 0 END, c.sure_date ASC
)cc,
(
    --最晚销售
    SELECT TOP 1 CAST(cast(c.sure_date as date) AS VARCHAR(50)) as d3 FROM dbo.view_b_clothing b 
    LEFT JOIN view_u_retailsub a ON a.clothing_id=b.id 
    LEFT JOIN view_u_retail c ON (a.code=c.id AND (c.sure_date between @begdate and @enddate) and ISNULL(c.sure,0)>0  AND c.depot_id=@depot_id)
    WHERE b.style_id=@style_id AND b.color_id=@color_id
    ORDER BY c.sure_date DESC
)dd,
(
    --最早退货
    SELECT TOP 1 CAST(a.sure_date2 AS VARCHAR(50)) as d4 FROM dbo.view_b_clothing b LEFT JOIN dbo.view_stock_transport a ON (a.clothing_id=b.id AND a.formtype IN(10) AND a.setdepot_id=@depot_id)
    WHERE b.style_id=@style_id AND b.color_id=@color_id
    ORDER BY a.getsure_date ASC
)ee,
(
    --最晚退货
    SELECT TOP 1 CAST(a.sure_date2 AS VARCHAR(50))as d5 FROM dbo.view_b_clothing b LEFT JOIN dbo.view_stock_transport a ON (a.clothing_id=b.id AND a.formtype IN(10) AND a.setdepot_id=@depot_id)
    WHERE b.style_id=@style_id AND b.color_id=@color_id
    ORDER BY a.getsure_date DESC
)ff,
(
    --销售数量
    SELECT sum(a.nums) as n6 FROM view_b_clothing b 
    LEFT JOIN( 
            select sub.clothing_id,sum(sub.nums) as nums 
            from dbo.view_u_retailsub sub
            LEFT JOIN view_u_retail main on sub.code=main.id
            where (main.sure_date BETWEEN @begdate AND @enddate)AND ISNULL(main.sure,0)>0  AND main.depot_id=@depot_id
            group by sub.clothing_id
    ) a on b.id=a.clothing_id
    WHERE b.style_id=@style_id AND b.color_id=@color_id
    group by b.style_id,b.color_id
)gg,
(
    --在途库存
    SELECT sum(isnull(a.zt_num,0)) as n7 FROM dbo.view_b_clothing b
    LEFT JOIN view_b_stock a  ON (a.clothing_id=b.id AND a.depot_id=@depot_id)
    WHERE b.style_id=@style_id AND b.color_id=@color_id
    group by b.style_id,b.color_id
)hh,
(
    --目前库存（不包括在途）
    SELECT sum(isnull(a.k_num,0)) as n8 FROM dbo.view_b_clothing b
    LEFT JOIN view_b_stock a  ON (a.clothing_id=b.id AND a.depot_id=@depot_id)
    WHERE b.style_id=@style_id AND b.color_id=@color_id
    group by b.style_id,b.color_id
)ii,
(
    --目前库存（包括在途）
    SELECT sum(isnull(a.k_num,0)+isnull(a.zt_num,0)) as n9 FROM dbo.view_b_clothing b
    LEFT JOIN view_b_stock a  ON (a.clothing_id=b.id AND a.depot_id=@depot_id)
    WHERE b.style_id=@style_id AND b.color_id=@color_id
    group by b.style_id,b.color_id
)jj
";
            // begdate and enddate bound only the sales subqueries; arrival, return and stock
            // figures cover all time. The ten subqueries are comma-joined, so if the style-colour
            // has no SKU in view_b_clothing, one of them returns no row and the whole result is
            // empty. First arrival and earliest sale use a CASE in ORDER BY to push NULL dates
            // behind real ones, so the earliest actual date is picked.
            return db.Single(sql, new { style_id = style_id, color_id = color_id, depot_id = depot_id, begdate = begdate, enddate = enddate });
        }

        ///<summary>
        ///删除某条明细资料
        ///<param name="db"></param>
        ///<param name="code"></param>
        ///<param name="setdepot_id"></param>
        ///<param name="getdepot_id"></param>
        ///<param name="clothing_id"></param>
        ///</summary>
        public void DelSub(DbFactory db, string code, string setdepot_id, string getdepot_id, string clothing_id)
        {
            // Deletes detail lines matching all four keys; if several lines match, all of them are
            // removed.
            db.Execute(@"
delete from u_smart_movesub 
where code=@code 
and setdepot_id=@setdepot_id 
and getdepot_id=@getdepot_id 
and clothing_id=@clothing_id", new { code = code, setdepot_id = setdepot_id, getdepot_id = getdepot_id, clothing_id = clothing_id });
        }

        ///<summary>
        ///发货地库存分配
        ///<param name="db"></param>
        ///<param name="data"></param>
        ///</summary>
        public void InsertSub(DbBase db, object data)
        {
            db.Insert("u_smart_movesub", data);
        }

        #region 删除单据信息
        public int DelBill(DbBase db, string id)
        {
            // Removes the header and the bill's rows in all three child tables in one batch. The
            // children are matched by code rather than through the header, so the order of the
            // deletes does not change the result.
            return db.Execute(@"
delete from u_smart_move where id=@id;
delete from u_smart_movestylec where code=@id;
delete from u_smart_movedpt where code=@id;
delete from u_smart_movesub where code=@id;
", new { id = id });
        }
        #endregion

        #region 编辑资料
        public int Edit(DbBase db, object values, object where)
        {
            return db.Update("u_smart_move", values, where);
        }
        #endregion

        ///<summary>
        ///生成后续调拨通知单
        ///<param name="db"></param>
        ///<param name="sql"></param>
        ///<param name="data"></param>
        ///</summary>
        public void createMovePlanBill(DbBase db,string sql,object data)
        {
            // Runs SQL text supplied by the caller, with data as its parameters. The statement's
            // content comes entirely from the caller.
            db.Execute(sql,data);
        }

        ///<summary>
        ///获取调拨计划单
        ///<param name="db"></param>
        ///<param name="id"></param>
        ///</summary>
        public DbObject GetMovePlanBill(DbBase db,string id)
        {
            // spsums is returned twice, the second time as setspsums, the same name
            // GetMoveplanBills uses for it.
            string store = @"
select 
a.znums,
a.spsums,
a.spsums as setspsums,
a.getspsums
from u_moveplan a
where a.id=@id;
";
            return db.Single(store, new { id = id });
        }


        public DbObject GetClothingKDSL(DbBase db, string code, string setdepot_id, string clothing_id)
        {
            // Returns the quantity still free to allocate for one SKU at one shipping depot: the
            // stock view's p_num minus what this bill already ships of it from there. For example,
            // 8 minus 3 gives 5. The depot_id column comes from the allocation subquery, so it is
            // NULL when the bill has no such line, even though nums is still computed.
            string store = @"
--获取可调数量
SELECT
f.setdepot_id as depot_id,
isnull(c.p_num,0)-isnull(f.nums,0) as nums
FROM dbo.b_clothing a 
LEFT JOIN view_b_stock c ON (c.depot_id=@setdepot_id AND c.clothing_id=a.id)
left join (
    select setdepot_id,clothing_id,isnull(sum(aa.nums),0) as nums
    from u_smart_movesub aa 
    where aa.code=@code 
    and aa.setdepot_id=@setdepot_id
    and aa.clothing_id=@clothing_id
    group by aa.setdepot_id,aa.clothing_id
) as f on (a.id=f.clothing_id)
WHERE a.id=@clothing_id;
";
            return db.Single(store, new { code = code, setdepot_id = setdepot_id, clothing_id = clothing_id });
        }


        public DbObject GetClothingDRSL(DbBase db, string code, string setdepot_id, string getdepot_id, string clothing_id)
        {
            // Reads the quantity on the line from setdepot_id to getdepot_id for one SKU. No row
            // comes back when the line does not exist.
            string store = @"
--获取本次调入
select aa.setdepot_id,aa.clothing_id,isnull(aa.nums,0) as nums
from u_smart_movesub aa 
where aa.code=@code 
and aa.setdepot_id=@setdepot_id
and aa.getdepot_id=@getdepot_id
and aa.clothing_id=@clothing_id

";
            return db.Single(store, new { code = code, setdepot_id = setdepot_id, getdepot_id = getdepot_id, clothing_id = clothing_id });
        }

        /// <summary>
        /// Reprices a transfer notice's styles and lines with the merchant discount, by brand, of
        /// the merchant that owns depot_id, reading the discount column named by discount_name.
        /// s_price = discount × px_price; for example, 0.6 × 200 gives 120. Styles whose discount
        /// is NULL or 0 are left out of #tmp and keep their old prices. Returns the notice's total
        /// of s_price × nums.
        /// </summary>
        public DbObject RefreshSetdepotDis(DbBase db,string id,string discount_name,string depot_id)
        {
            string store = @"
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
a.#discount#*b.px_price,
a.#discount#
FROM 
u_moveplanstyle d left join b_style b on d.style_id=b.id
left join b_merchantdis a on a.brand_id=b.brand_id
left join b_depot c on c.merchant_id=a.code
WHERE 
d.code=@id
AND c.id=@depot_id
and isnull(a.#discount#,0)>0

--SELECT * FROM #tmp

merge into u_moveplanstyle as t
using
(
select * from #tmp
) as s on (t.style_id=s.style_id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

merge into u_moveplansub as t
using
(
select * from #tmp
) as s on (t.style_code=s.id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

--发货总金额
select isnull(sum(s_price*nums),0) as setsums from u_moveplansub where code=@id;
";
            // discount_name is used as a column identifier, not a value, so it cannot be bound as
            // a parameter. It goes through QuoteColumnName before replacing each #discount#
            // marker.
            store = store.Replace("#discount#", QuoteColumnName(discount_name));
            return db.Single(store, new { id = id, depot_id = depot_id });
        }

        /// <summary>
        /// Same repricing for the receiving side. It writes get_x_price, get_s_price and
        /// get_discount and leaves j_price untouched. The total is summed from get_s_price but
        /// still returned under the name setsums.
        /// </summary>
        public DbObject RefreshGetdepotDis(DbBase db, string id, string discount_name, string depot_id)
        {
            string store = @"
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
a.#discount#*b.px_price,
a.#discount#
FROM 
u_moveplanstyle d left join b_style b on d.style_id=b.id
left join b_merchantdis a on a.brand_id=b.brand_id
left join b_depot c on c.merchant_id=a.code
WHERE 
d.code=@id
AND c.id=@depot_id
and isnull(a.#discount#,0)>0

--SELECT * FROM #tmp

merge into u_moveplanstyle as t
using
(
select * from #tmp
) as s on (t.style_id=s.style_id and t.code=@id)
when matched then update set t.get_x_price=s.x_price,t.get_s_price=s.s_price,t.get_discount=s.discount;

merge into u_moveplansub as t
using
(
select * from #tmp
) as s on (t.style_code=s.id and t.code=@id)
when matched then update set t.get_x_price=s.x_price,t.get_s_price=s.s_price,t.get_discount=s.discount;

--收货地总金额
select isnull(sum(get_s_price*nums),0) as setsums from u_moveplansub where code=@id;
";
            store = store.Replace("#discount#", QuoteColumnName(discount_name));
            return db.Single(store, new { id = id, depot_id = depot_id });
        }

        /// <summary>
        /// Wraps the name in square brackets and doubles any ']' inside it; for example, ab]c
        /// becomes [ab]]c]. A null name becomes [].
        /// </summary>
        private static string QuoteColumnName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        public DbObject GetSums(DbFactory db, string id)
        {
            // Returns both totals of a notice in one row, 0 rather than NULL when the notice has
            // no lines.
            string store = @"
select 
isnull(sum(s_price*nums),0) as setsums,
isnull(sum(get_s_price*nums),0) as getsums
from u_moveplansub where code=@id;
";
            return db.Single(store, new { id = id });
        }

        public DbArray GetSetdepotPnumNotEnough(DbFactory db, string id)
        {
            // Returns one row per notice line whose quantity exceeds the shipping depot's p_num in
            // the stock view, with missing stock counted as 0. An empty result means every line is
            // covered.
            string store = @"
select 1
from u_moveplansub c 
left join u_moveplan a on c.code=a.id
left join view_b_stock d on (d.depot_id=a.setdepot_id and d.clothing_id=c.clothing_id)
where c.code=@id and isnull(d.p_num,0)<c.nums
";
            return db.Query(store, new { id = id });
        }

        public DbObject GetMerchantBalance(DbFactory db, string merchant_id)
        {
            // #merch_dj holds the deposit balance, yfsums minus yssums, from u_certmch rows with
            // d_type = 1 and positive sure. kyye = yssums - yfsums + p_xysums - phwf_sums -
            // phfc_sums; for example, 1000 - 800 + 500 - 100 - 50 gives 550. mqye is yfsums -
            // yssums. The merchant row drives the query, so the account, record and deposit values
            // may be NULL.
            string store = @"
--计算订金
IF OBJECT_ID('tempdb..#merch_dj')<>0 DROP TABLE #merch_dj;
SELECT a.merchant_id,SUM(ISNULL(b.yfsums,0)-ISNULL(b.yssums,0)) AS djye
INTO #merch_dj
FROM dbo.u_certmch a (NOLOCK),dbo.u_certsub b (NOLOCK)
WHERE a.id=b.code AND a.d_type=1 AND a.sure>0 AND a.merchant_id=@merchant_id
GROUP BY a.merchant_id;

WITH sub AS 
(
	SELECT a.merchant_id,SUM(a.phwf_sums) AS phwf_sums,SUM(a.phfc_sums) AS phfc_sums 
	FROM dbo.view_merchant_account_records_ovsure a
	WHERE a.merchant_id=@merchant_id
	GROUP BY a.merchant_id
)
SELECT row_number()over(order by mc.merchantid) as xuhao,
	mc.st_area ,--地区
	mc.merchantid ,--编号
	mc.s_name ,--加盟商名称
	mc.p_djsums,--冻结金额
	mc.p_pzsums ,--保证金
	--已配未通知
	s1.phwf_sums AS ypwtzje,
	--已通知未发金额
	s1.phfc_sums AS  ytzwfje ,
	--可用余额=已收-应收+信誉额度-已通知未发金额-已配货未通知金额
	isnull(m2.yssums, 0) - isnull(m2.yfsums, 0) + isnull(mc.p_xysums, 0)
	    - isnull(s1.phwf_sums, 0) - isnull(s1.phfc_sums, 0) as  kyye ,--可用余额
	--目前余额 = 应收 - 已收
	isnull(m2.yfsums, 0) - isnull(m2.yssums, 0) mqye ,
    --订金余额
	d2.djye ,
	--其它字段
	mc.p_xysums ,--信誉额度
	mc.p_pfsums ,--配货临时信誉额
	mc.p_pfdate ,--配货临时信誉额到期时间
	mc.p_fhsums ,--发货临时信誉额
	mc.p_fhdate ,--发货临时信誉额到期时间
	null last_fhdate ,--最后发货日期
	NULL last_skdate ,--最后收款日期
	mc.st_phone ,--联系电话
	mc.comment 
FROM b_merchant AS mc
LEFT JOIN s_merchant_account m2 ON mc.id = m2.merchant_id
LEFT JOIN sub s1 ON mc.id = s1.merchant_id
LEFT JOIN #merch_dj d2 on mc.id = d2.merchant_id
WHERE mc.id =@merchant_id;
 ";
            return db.Single(store, new { merchant_id = merchant_id });
        }

        public void InsertRef(DbBase db, object data)
        {
            // Link rows pair a plan (code) with a generated bill (moveplan_id); GetMoveplanBills
            // and GetQuotaBills read them back.
            db.Insert("u_smart_moveref", data);
        }

        public void UpdateRef(DbBase db, object values,object where)
        {
            db.Update("u_smart_moveref", values,where);
        }

        ///<summary>
        ///获取调拨通知单
        ///<param name="db"></param>
        ///<param name="id"></param>
        ///</summary>
        public DbArray GetMoveplanBills(DbFactory db,string id)
        {
            // Reads the plan's link rows against u_moveplan. The inner join keeps only links whose
            // moveplan_id exists there, so links to allocation bills drop out. The bill id is also
            // returned as devrowid.
            string store = @"
select
b.id as devrowid, 
b.id,
b.d_type,
b.states,
a.msg,
b.code,
b.selltype,
b.salestype,
e.s_name as setmerchantname,
c.depotid as setdepotid,
c.s_name as setdepotname,
f.s_name as getmerchantname,
d.depotid as getdepotid,
d.s_name as getdepotname,
b.znums,
b.spsums as setspsums,
b.getspsums,
b.comment
from u_smart_moveref a
inner join u_moveplan b on a.moveplan_id=b.id
left join b_depot c on b.setdepot_id=c.id
left join b_depot d on b.depot_id=d.id
left join b_merchant e on b.setmerchant_id=e.id
left join b_merchant f on b.merchant_id=f.id
where a.code=@id
ORDER BY b.states,b.code;
";
            return db.Query(store, new { id = id });
        }

        ///<summary>
        ///获取配货单
        ///<param name="db"></param>
        ///<param name="id"></param>
        ///</summary>
        public DbArray GetQuotaBills(DbFactory db,string id)
        {
            // Reads the same link rows against u_quota, so only links whose moveplan_id exists
            // there appear. Also returns the link's sell_code and msg1 and the bill's cz_code.
            string store = @"
select
b.id as devrowid, 
b.id,
b.d_type,
b.states,
a.msg,
a.sell_code,
a.msg1,
b.code,
b.cz_code,
b.selltype,
b.salestype,
e.s_name as setmerchantname,
c.depotid as setdepotid,
c.s_name as setdepotname,
f.s_name as getmerchantname,
d.depotid as getdepotid,
d.s_name as getdepotname,
b.znums,
b.spsums,
b.comment
from u_smart_moveref a
inner join u_quota b on a.moveplan_id=b.id
left join b_depot c on b.setdepot_id=c.id
left join b_depot d on b.depot_id=d.id
left join b_merchant e on b.setmerchant_id=e.id
left join b_merchant f on b.merchant_id=f.id
where a.code=@id
order by b.states,b.code;
";
            return db.Query(store, new { id = id });
        }


        ///<summary>
        ///查询订单款式
        ///<param name="db"></param>
        ///<param name="id"></param>
        ///</summary>
        public DbArray GetMovePlanStyle(DbFactory db,string id)
        {
            // spsums and getspsums are computed per style as price times quantity, not read from
            // stored totals.
            string store = @"
select
a.id as devrowid, 
a.id,
a.style_id,
b.styleid,
b.s_name as stylename,
a.x_price,
a.discount,
a.s_price,
a.get_discount,
a.get_s_price,
a.nums,
a.s_price*a.nums as spsums,
a.get_s_price*a.nums as getspsums
from u_moveplanstyle a
left join b_style b on a.style_id=b.id
where a.code=@id
order by b.styleid asc;
";
            return db.Query(store, new { id = id });
        }

        public DbObject GetMovePlanStyleSingle(DbFactory db,string style_code)
        {
            string store = @"
select
a.nums,
a.s_price*a.nums as spsums,
a.get_s_price*a.nums as getspsums
from u_moveplanstyle a
where a.id=@style_code
";
            return db.Single(store, new { style_code = style_code });
        }


        public DbArray GetMovePlanSub(DbFactory db,string id,string style_code)
        {
            string store = @"
select 
a.clothing_id,
a.nums
from u_moveplansub a
where a.code=@id and a.style_code=@style_code;
";
            return db.Query(store, new { id = id, style_code = style_code });
        }

        public int DelMovePlanStyle(DbBase db,string id,string style_code)
        {
            // Deletes the notice lines under one style row, then that style row itself. style_code
            // on the lines holds the style row's id.
            return db.Execute(@"
delete from u_moveplansub where code=@id and style_code=@style_code;
delete from u_moveplanstyle where id=@style_code;
", new { id = id, style_code = style_code });
        }

        public int DelMovePlan(DbBase db,string id)
        {
            // Deletes the notice's lines and style rows before its header.
            return db.Execute(@"
delete from u_moveplansub where code=@id;
delete from u_moveplanstyle where code=@id;
delete from u_moveplan where id=@id;
", new { id = id });
        }

        /// <summary>
        /// 获取调拨计划单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetDetail(DbFactory db,string id)
        {
            // Pivots this bill's detail lines into one row per shipping depot, receiving depot,
            // style and colour, with one column per size plus sums. Column headers use sizeid,
            // while the CASE compares size_id with b_size.id. Grouping by colour showorder keeps
            // colours in display order. Names are taken with max() because they are not grouping
            // keys.
            string store = @"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
SELECT
c.depotid as setdepotid,
c.s_name as setdepotname,
d.depotid as getdepotid,
d.s_name as getdepotname,
e.styleid,
e.s_name as stylename,
f.colorid,
f.colorname,
f.showorder,
b.size_id,
a.nums
into #tmp
from u_smart_movesub a 
left join b_clothing b on a.clothing_id=b.id
left join b_depot c on a.setdepot_id=c.id
left join b_depot d on a.getdepot_id=d.id
left join b_style e on b.style_id=e.id
left join b_color f on b.color_id=f.id
WHERE a.code=@id

--select * from #tmp;

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[size_id]='''+LTRIM(b.[id])+
''' then [nums] else 0 end) as '+QUOTENAME(b.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY b.[sizeid],b.id ORDER BY MAX(b.showorder)
SELECT @sql='select [setdepotid],max(setdepotname) as [setdepotname],[getdepotid],max(getdepotname) as [getdepotname],[styleid],max(stylename) as [stylename],[colorid],max(colorname) as [colorname],'+@sql+',sum([nums]) as [sums] from #tmp group by [setdepotid],[getdepotid],[styleid],[showorder],[colorid] order by [setdepotid],[getdepotid],[styleid],[showorder],[colorid]'
--PRINT @sql
EXEC(@sql)
";
            return db.Query(store, new { id = id });
        }


        #region 查看款式调拨详情

        public DbArray ExquteQuery(DbFactory db, string sql)
        {
            // Runs the caller's SQL text as given, with an empty parameter object.
            return db.Query(sql, new { });
        }
        #endregion

        /// <summary>
        /// 刷新单据明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="id"></param>
        public void RefreshBill(DbBase db, string powerdb, string userid, string id)
        {
            // Rebuilds the bill from scratch. All its depot rows are deleted, then each depot
            // selected in power_dpt followed by userid is added on both the shipping and receiving
            // sides. Style-colours are replaced the same way from power_sty, and all detail lines
            // are removed. Because the deletes come first, the MERGEs only ever insert. The limit
            // is fixed at 200,000 shipping depots times style-colours.
            string store = string.Format(@"
delete from u_smart_movedpt where code=@id;

--发货地
merge into u_smart_movedpt as t
using
(
select power.id as depot_id from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=1)
when not matched by target then insert(id,code,io_type,depot_id)values(dbo.func_newid(),@id,1,s.depot_id);

--收货地
merge into u_smart_movedpt as t
using
(
select power.id as depot_id from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=-1)
when not matched by target then insert(id,code,io_type,depot_id) values(dbo.func_newid(),@id,-1,s.depot_id);

--款式颜色
delete from u_smart_movestylec where code=@id;

merge into u_smart_movestylec as t
using
(
select power.id as style_id,
b.color_id
from {0}.dbo.power_sty{1} as power 
inner join b_stylesubc b on power.id=b.style_id
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.style_id=t.style_id and s.color_id=t.color_id)
when not matched by target then insert(id,code,style_id,color_id)values(dbo.func_newid(),@id,s.style_id,s.color_id);

delete from u_smart_movesub 
where code=@id 

",powerdb,userid);
            db.Execute(store, new { id = id });
            DbObject rows = db.Single(@"select count(1) as nums from u_smart_movedpt a where a.code=@id and a.io_type=1;", new { id = id });
            DbObject rows1 = db.Single(@"select count(1) as nums from u_smart_movestylec a where a.code=@id;", new { id = id });
            int dpt_nums = rows.GetInt32("nums");
            int style_nums = rows1.GetInt32("nums");
            int total_rows = dpt_nums * style_nums;
            if (total_rows > 200000)
            {
                throw new Exception(string.Format("总行数：{0} 已超出最大记录数 {1}，请移除部分店铺或款式再计算数据！", total_rows, 200000));
            }
        }

        public DbArray GetMoveInDepots(DbFactory db, string id,string style_id,int retail_days)
        {
            // Ranks the bill's receiving depots by SKUs of one style whose sales over the last
            // @retail_days days exceed stock including transit. #tmp keeps only positive sales, so
            // a SKU without sales never appears, and the inner-join update leaves k_num at 0 where
            // the view has no row. need_nums is sales minus stock; for example, sold 9 with 4 on
            // hand gives 5. Rows come highest need first, and each needs a matching style-colour
            // on the bill.
            string store = @"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;

--时间段销售
SELECT a.depot_id,b.clothing_id,ISNULL(SUM(b.nums),0) as nums,0 as k_num
into #tmp
FROM u_retail a (nolock) 
LEFT JOIN u_retailsub b (nolock) on a.id=b.code
left join b_clothing c (nolock) on b.clothing_id=c.id
WHERE DateDiff(dd, a.sure_date, getdate()) <= @retail_days
and exists(select 1 from u_smart_movedpt aa where aa.code=@id and aa.io_type=-1 and aa.depot_id=a.depot_id)
and c.style_id=@style_id
GROUP BY a.depot_id,b.clothing_id
having isnull(sum(b.nums),0)>0

--目前库存(含在途)
update a
set a.k_num = ISNULL(b.k_num,0) + ISNULL(b.zt_num, 0)
from #tmp a inner join view_b_stock b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--获取满足条件的店铺
select a.*,d.id as style_code,b.depotid,b.s_name as depotname,c.clothingid,
isnull(a.nums,0)-isnull(a.k_num,0) as need_nums, b.st_longitude,b.st_latitude
from #tmp a 
left join b_depot b on a.depot_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join u_smart_movestylec d on (d.code=@id and c.style_id=d.style_id and c.color_id=d.color_id)
where isnull(a.nums,0)>isnull(a.k_num,0)
and d.code=@id
order by isnull(a.nums,0)-isnull(a.k_num,0) DESC;

";
            return db.Query(store, new { id = id, style_id = style_id, retail_days = retail_days });
        }


        public DbArray GetMoveOutDepots(DbFactory db, string id, string style_id, int retail_days)
        {
            // Mirror view for the bill's shipping depots: SKUs of the style whose positive stock
            // exceeds recent sales. can_nums = k_num - sales; for example, 10 in stock with 3 sold
            // gives 7. Stock here excludes transit, and rows start from the stock view, so a SKU
            // with stock but no sales keeps nums 0. Depot coordinates are returned for both this
            // list and GetMoveInDepots.
            string store = @"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;

--目前库存
select a.depot_id,a.clothing_id,ISNULL(a.k_num,0) AS k_num,0 AS nums
into #tmp
from view_b_stock a left join b_clothing b on a.clothing_id=b.id
where b.style_id=@style_id
and exists(select 1 from u_smart_movedpt aa where aa.code=@id and aa.io_type=1 and aa.depot_id=a.depot_id)

--时间段销售
update a
set a.nums=ISNULL(b.nums,0)
from #tmp a inner join 
(
    SELECT aa.depot_id,bb.clothing_id,ISNULL(SUM(bb.nums),0) as nums
    FROM u_retail aa (nolock)
    left join u_retailsub bb (nolock) on aa.id=bb.code
    left join b_clothing cc (nolock) on bb.clothing_id=cc.id
    WHERE DateDiff(dd, aa.sure_date, getdate()) <= @retail_days
    and exists(select 1 from u_smart_movedpt dd where dd.code=@id and dd.io_type=1 and dd.depot_id=aa.depot_id)
    and cc.style_id=@style_id
    GROUP BY aa.depot_id,bb.clothing_id
)b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id

--获取满足条件的店铺
select a.*,
isnull(a.k_num,0)-isnull(a.nums,0) as can_nums,
b.st_longitude,b.st_latitude,b.depotid,b.s_name as depotname
from #tmp a left join b_depot b on a.depot_id=b.id
where isnull(a.nums,0)<isnull(a.k_num,0)
and isnull(a.k_num,0)>0
";
            return db.Query(store, new { id = id, style_id = style_id, retail_days = retail_days });
        }

        public DbArray CheckIndentQuotaCynums(DbFactory db,string id,string indent_id)
        {
            // Compares this bill's quantities with what an indent still needs, per SKU. xpcy_nums
            // = indent quantity - normal allocations from view_quotaref_ovnums - quantities sent
            // through plans whose bill is the indent: open allocation bills and notices (ov_sure
            // 0) and, for ov_sure 1, their resulting sell, move and msell bills. For example, need
            // 10, allocated 3 and earlier plans 4 give 3, so this bill moving 5 is returned. The
            // MERGE adds SKUs this bill moves that the indent lacks; with xpcy_nums NULL, each is
            // returned.
            string store = @"
--declare @id varchar(50)='123'
--declare @indent_id varchar(50)='123'

--需求数
IF OBJECT_ID('tempdb..#data') <> 0 DROP TABLE #data
SELECT a.id as indent_id,a.code,b.clothing_id,b.nums as indent_nums,
cast(0 as int) as quota_nums,--有参照关系的正常配货数
cast(0 as int) as movequota_nums,--调配数(由智能调货调配的数量)
cast(0 as int) as xpcy_nums,
cast(0 as int) as bc_nums
INTO #data
FROM u_indent a inner join u_indentsub b on a.id=b.code
where a.id=@indent_id

--正常参照的配货数
IF OBJECT_ID('tempdb..#temp_ref') <> 0 DROP TABLE #temp_ref
SELECT a.indent_id,a.clothing_id,SUM(a.quota_nums) AS quota_nums,SUM(a.sell_nums) AS sell_nums
INTO #temp_ref
FROM dbo.view_quotaref_ovnums AS a
WHERE a.indent_id =@indent_id
GROUP BY a.indent_id,a.clothing_id

--由智能调货生成的配货数(配货单未结案)
IF OBJECT_ID('tempdb..#temp_quota1') <> 0 DROP TABLE #temp_quota1
SELECT a.bill as indent_id,d.clothing_id,SUM(d.nums) AS quota1_nums
INTO #temp_quota1
FROM u_smart_move a 
inner join u_smart_moveref b on a.id=b.code
inner join u_quota c(nolock) on b.moveplan_id=c.id 
inner join u_quotasub d(nolock) on c.id=d.code
WHERE a.bill=@indent_id and a.sure>0 and c.sure>0 and isnull(c.ov_sure,0)=0
group by a.bill,d.clothing_id

--由智能调货生成的配货数(配货单已结案)
IF OBJECT_ID('tempdb..#temp_quota2') <> 0 DROP TABLE #temp_quota2
SELECT a.bill as indent_id,e.clothing_id,SUM(e.nums) AS quota2_nums
INTO #temp_quota2
FROM u_smart_move a 
inner join u_smart_moveref b on a.id=b.code
inner join u_quota c(nolock) on b.moveplan_id=c.id 
inner join u_sell d(nolock) on c.id=d.cz_id 
inner join u_sellsub e(nolock) on d.id=e.code
WHERE a.bill=@indent_id and a.sure>0 and c.sure>0 and isnull(c.ov_sure,0)=1 and d.sure>0
group by a.bill,e.clothing_id

--由智能调货生成的调拨数(调拨通知单未结案)
IF OBJECT_ID('tempdb..#temp_moveplan') <> 0 DROP TABLE #temp_moveplan
SELECT a.bill as indent_id,d.clothing_id,SUM(d.nums) AS moveplan_nums
INTO #temp_moveplan
FROM u_smart_move a 
inner join u_smart_moveref b on a.id=b.code
inner join u_moveplan c(nolock) on b.moveplan_id=c.id 
inner join u_moveplansub d(nolock) on c.id=d.code
WHERE a.bill=@indent_id and a.sure>0 and c.sure>0 and isnull(c.ov_sure,0)=0
group by a.bill,d.clothing_id

--由智能调货生成的同区调拨数(调拨通知单已结案)
IF OBJECT_ID('tempdb..#temp_move') <> 0 DROP TABLE #temp_move
SELECT a.bill as indent_id,e.clothing_id,SUM(e.nums) AS move_nums
INTO #temp_move
FROM u_smart_move a 
inner join u_smart_moveref b on a.id=b.code
inner join u_moveplan c(nolock) on b.moveplan_id=c.id 
inner join u_move d(nolock) on c.id=d.cz_id 
inner join u_movesub e(nolock) on d.id=e.code
WHERE a.bill=@indent_id and a.sure>0 and c.sure>0 and isnull(c.ov_sure,0)=1 and d.sure>0
group by a.bill,e.clothing_id

--由智能调货生成的跨区调拨数(调拨通知单已结案)
IF OBJECT_ID('tempdb..#temp_msell') <> 0 DROP TABLE #temp_msell
SELECT a.bill as indent_id,e.clothing_id,SUM(e.nums) AS msell_nums
INTO #temp_msell
FROM u_smart_move a 
inner join u_smart_moveref b on a.id=b.code
inner join u_moveplan c(nolock) on b.moveplan_id=c.id 
inner join u_msell d(nolock) on c.id=d.cz_id 
inner join u_msellsub e(nolock) on d.id=e.code
WHERE a.bill=@indent_id and a.sure>0 and c.sure>0 and isnull(c.ov_sure,0)=1 and d.sure>0
group by a.bill,e.clothing_id

--需配差
update a 
set a.quota_nums=b.quota_nums,
a.movequota_nums=isnull(c.quota1_nums,0)+isnull(d.quota2_nums,0)+isnull(e.moveplan_nums,0)+isnull(f.move_nums,0)+isnull(g.msell_nums,0)
from #data a 
left join #temp_ref b on (a.indent_id=b.indent_id and a.clothing_id=b.clothing_id)
left join #temp_quota1 c on (a.indent_id=c.indent_id and a.clothing_id=c.clothing_id)
left join #temp_quota2 d on (a.indent_id=d.indent_id and a.clothing_id=d.clothing_id)
left join #temp_moveplan e on (a.indent_id=e.indent_id and a.clothing_id=e.clothing_id)
left join #temp_move f on (a.indent_id=f.indent_id and a.clothing_id=f.clothing_id)
left join #temp_msell g on (a.indent_id=g.indent_id and a.clothing_id=g.clothing_id)

update a set a.xpcy_nums=isnull(a.indent_nums,0)-isnull(a.quota_nums,0)-isnull(a.movequota_nums,0)
from #data a 

--本次
IF OBJECT_ID('tempdb..#temp_bc') <> 0 DROP TABLE #temp_bc
SELECT a.clothing_id,sum(a.nums) as bc_nums
INTO #temp_bc
FROM u_smart_movesub a
where a.code=@id
group by a.clothing_id

merge into #data a
using(select * from #temp_bc aa) as b on a.clothing_id=b.clothing_id
when matched then update set a.bc_nums=b.bc_nums
when not matched then insert(indent_id,code,clothing_id,bc_nums)values(1,'',b.clothing_id,b.bc_nums);

select a.indent_id,a.code,b.clothingid,b.styleid,c.s_name as stylename,b.colorid,b.sizeid,a.indent_nums,a.quota_nums,a.movequota_nums,a.xpcy_nums,a.bc_nums
from #data a 
inner join b_clothing b on a.clothing_id=b.id
inner join b_style c on b.style_id=c.id
where isnull(a.xpcy_nums,0) < a.bc_nums
";
            // Both @id and @indent_id are bound. An empty result means every SKU this bill moves
            // fits within the indent's remaining need.
            return db.Query(store, new { id = id, indent_id = indent_id });

        }
    }
}

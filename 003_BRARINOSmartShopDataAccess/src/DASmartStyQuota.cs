/*
 * Builds and runs the SQL behind an attribute-based allocation bill. The bill is a header in
 * u_smart_sty_quota. Its child tables are keyed by code: receiving depots (u_smart_sty_quotadpt,
 * io_type -1), style-colour rows (u_smart_sty_quotastylec), per-SKU lines (u_smart_sty_quotasub),
 * plus ordering and reference rows. The class holds no state; every method takes the
 * DbBase/DbFactory handle and binds values through anonymous objects. Calc and RefreshBill fill
 * the depot and style-colour children from a user's selection tables in the database named by
 * powerdb. Most read queries filter through those children with EXISTS, so results depend on them
 * being filled first.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.Common;

namespace BRARINO.SmartShop.DataAccess
{
    /// <summary>
    /// 属性配货单据
    /// </summary>
    public class DASmartStyQuota
    {
        #region 查询
        /// <summary>
        /// 查询分页
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The query is built in pieces: a fixed column list, then one clause for each filter
            // parameter that CheckParameter reports as present.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT 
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

FROM u_smart_sty_quota a 
");
            // "WHERE 1=1" lets every optional filter below begin with "and" without tracking which
            // clause comes first.
            sb.AppendLine(" WHERE 1=1 ");
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }
            //创建
            if (p.CheckParameter("filter_cr_user"))
            {
                // The filter_cr_user flag only switches the clause on. The value compared against
                // cr_name is p.UserName, bound as filter_username, so the list narrows to bills
                // created by the current user.
                sb.AppendLine("and a.cr_name = @filter_username");
            }
            //日期
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses the date column: "0" uses cr_date, "1" chk_date and "2"
                // sure_date. Any other value adds no date clause at all. Between is inclusive at
                // both ends, so a range ending on a bare date stops at its midnight value.
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            //配货地
            if (p.CheckParameter("filter_setdpt"))
            {
                // The fragment returned by GetSetdpt is placed verbatim inside exists(...). A bill
                // passes when at least one of its u_smart_sty_quotasub lines satisfies that
                // fragment for aa.setdepot_id.
                sb.AppendFormat(" and exists(select 1 from u_smart_sty_quotasub aa where aa.code=a.id and exists({0}))", p.GetSetdpt(1, "aa.setdepot_id"));
            }
            //收货地
            if (p.CheckParameter("filter_getdpt"))
            {
                // Same pattern as the shipping-depot filter, applied to each line's getdepot_id
                // through the fragment returned by GetGetdpt.
                sb.AppendFormat(" and exists(select 1 from u_smart_sty_quotasub aa where aa.code=a.id and exists({0}))", p.GetGetdpt(1, "aa.getdepot_id"));
            }
            //款式
            if (p.CheckParameter("filter_style"))
            {
                // Lines carry only clothing_id, so b_clothing is joined to expose bb.style_id for
                // the fragment returned by GetStyle. With the left join, a line whose SKU is
                // missing gives a NULL style_id.
                sb.AppendFormat(" and exists(select 1 from u_smart_sty_quotasub aa left join b_clothing bb (nolock) on aa.clothing_id=bb.id where aa.code=a.id and exists({0}))", p.GetStyle(1, "bb.style_id"));
            }
            //关键词
            if (p.CheckParameter("filter_search_text"))
            {
                // The search text stays a bound parameter and is wrapped in '%' inside SQL. It
                // matches any substring of the bill code or of the comment.
                sb.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }
            pt.Sql = sb.ToString();
            // Assigns the sort expression "cr_date desc", which puts the newest bills first.
            pt.PrimaryKey = "cr_date desc";
            // The parameter object always carries every member, whether or not its clause was
            // appended. filter_states is converted with ToInt32 to match the numeric states
            // column.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName
            });
        }
        /// <summary>
        /// 属性配货单据 单据详情
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            // The left join keeps the bill even when its setdepot_id has no b_depot row;
            // setdepotid and setdepotname are then NULL.
            string p = string.Format(@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname
from u_smart_sty_quota a
left join b_depot b on a.setdepot_id=b.id
where a.id=@id
");
            return db.Single(p, new { id });
        }
        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillStates(DbBase db, string tablename, string id)
        {
            // The table name is formatted into the SQL text and only id is bound, so the caller
            // decides which bill table is read.
            string p = string.Format(@"
select [states] from {0} where id=@id; 
", tablename);
            return db.Single(p, new { id });
        }
        /// <summary>
        /// 获取单据子表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetBillSubs(DbBase db, string tablename, string id)
        {
            // "top 1 ... nums>0" makes this an existence test. A non-empty result means the bill
            // has at least one child row with a positive quantity, so callers only need to check
            // the count.
            string p = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
", tablename);
            return db.Query(p, new { id });
        }

        /// <summary>
        /// 计算货单数类
        /// </summary>
        /// <param name="db"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="dtypes"></param>
        /// <param name="calc_begdate"></param>
        /// <param name="calc_enddate"></param>
        private DbArray QueryCalcIndentBills(DbFactory db, string setdepot_id, string dtypes, string calc_begdate, string calc_enddate)
        {
            string sql = @"
";
            return db.Query(sql, new { setdepot_id, dtypes, calc_begdate, calc_enddate });
        }
        /// <summary>
        /// 查询属性明细 qeury_stylec
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="d_types"></param>
        /// <param name="calc_begdate"></param>
        /// <param name="calc_enddate"></param>
        /// <returns></returns>
        public DbArray QueryStylec(DbFactory db, string id, string setdepot_id, string d_types, string calc_begdate, string calc_enddate)
        {
            // Gives one row per style-colour on bill @id. The inner join plus ISNULL(d.p_num,0)>0
            // drops colours with no positive p_num at the shipping depot. The first UPDATE sums
            // u_indent lines that are confirmed, sure-dated in the window, shipped from
            // @setdepot_id, sent to one of the bill's io_type -1 depots, and whose d_type is in
            // @d_types. The second UPDATE sums confirmed u_quota lines under the same window and
            // depot rules. LEFT JOIN leaves NULL where nothing matched, which the wp_nums step
            // treats as 0.
            string p = string.Format(@"
IF object_id ('tempdb..#temp1') <> 0 DROP TABLE #temp1;
CREATE TABLE #temp1(
	id BIGINT,
	style_id BIGINT,
	color_id BIGINT,
	k_num INT,
	p_num INT, 
	xq_nums INT,
	yp_nums INT,
	wp_nums INT
);

--库存信息
INSERT INTO #temp1(id,style_id,color_id,k_num,p_num)
SELECT a.id,d.style_id,d.color_id,d.k_num,d.p_num
FROM u_smart_sty_quotastylec a
INNER JOIN 
(
    --目前库存 可配库存
    select bb.style_id,bb.color_id,sum(aa.k_num) as k_num,sum(aa.p_num) as p_num
    from view_b_stock aa left join b_clothing bb on aa.clothing_id=bb.id
    where aa.depot_id=@setdepot_id
    group by bb.style_id,bb.color_id
) d on(a.style_id=d.style_id and a.color_id=d.color_id)
WHERE a.code=@id and ISNULL(d.p_num,0)>0

--需求数
UPDATE a
SET a.xq_nums=e.xq_nums
FROM #temp1 a 
LEFT JOIN 
(
    --需求数
    select bb.style_id,bb.color_id,sum(aa.nums) as xq_nums
    from u_indentsub aa 
    left join u_indent cc on cc.id=aa.code
    left join b_clothing bb on aa.clothing_id=bb.id
    where 
    isnull(cc.sure,0)>0 
    and (cc.sure_date between @calc_begdate and @calc_enddate)
    and cc.setdepot_id=@setdepot_id
    and exists 
    (
        select 1 
        from u_smart_sty_quotadpt kk 
        where kk.code=@id and kk.depot_id=cc.depot_id and kk.io_type=-1
    )
    and charindex(','+ltrim(cc.d_type)+',', ','+replace(replace(replace(replace(@d_types,'(',''),')',''),'''',''),' ','')+',')>0
    group by bb.style_id,bb.color_id
) e on(a.style_id=e.style_id and a.color_id=e.color_id)

--已配货数
UPDATE a
SET a.yp_nums=f.yp_nums
FROM #temp1 a 
LEFT JOIN 
(
    --已配货数
    select bb.style_id,bb.color_id,sum(aa.nums) as yp_nums
    from u_quotasub aa 
    left join u_quota cc on aa.code=cc.id
    left join b_clothing bb on aa.clothing_id=bb.id
    where isnull(cc.sure,0)>0 
    and (cc.sure_date between @calc_begdate and @calc_enddate)
    and cc.setdepot_id=@setdepot_id
    and exists 
    (
        select 1 
        from u_smart_sty_quotadpt kk 
        where kk.code=@id and kk.depot_id=cc.depot_id and kk.io_type=-1
    )
    group by bb.style_id,bb.color_id
) f on(a.style_id=f.style_id and a.color_id=f.color_id)

--未配货数
UPDATE a
SET a.wp_nums=ISNULL(a.xq_nums,0)-ISNULL(a.yp_nums,0)
FROM #temp1 a 

SELECT b.styleid,b.s_name as stylename,a.id,a.style_id,c.colorid,c.colorname,a.color_id,
 a.k_num,a.p_num,a.xq_nums,a.yp_nums,a.wp_nums,
b.st_year,
b.st_month,b.st_dl,b.st_xl,b.st_type,b.x_price,b.image_url,
b.st_cloth,b.st_dh_date
FROM #temp1 a 
LEFT JOIN b_style b on a.style_id=b.id
LEFT JOIN b_color c on a.color_id=c.id
order by b.styleid,c.showorder,c.colorid
");
            // For d_types, charindex strips parentheses, quotes and spaces, then comma-wraps both
            // sides. Example: "('1','3')" becomes ",1,3,". A d_type of 3 tests ",3," and matches;
            // 13 tests ",13," and does not. The output is sorted by style code, then colour
            // display order.
            return db.Query(p, new { id, setdepot_id, calc_begdate, calc_enddate, d_types });
        }
        /// <summary>
        /// 款式颜色尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="d_types"></param>
        /// <param name="calc_begdate"></param>
        /// <param name="calc_enddate"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>

        public DbArray QueryStyleCS2(DbFactory db, string id, string setdepot_id, string d_types, string calc_begdate, string calc_enddate, string style_id, string color_id)
        {
            // Returns tagged per-SKU rows for one style-colour in #tmp2. showorder 1 is the demand
            // sum, 2 the allocated sum, and 3 is 1 minus 2. Row 3 is built only for SKUs with a
            // row 1, so SKUs allocated without demand get none. Example: demand 10 and allocated 4
            // give 6; with no allocation, 10. Rows 4 and 5 hold k_num and p_num at the shipping
            // depot. Row 6 is p_num minus this bill's line total for the SKU, e.g. 8 - 3 = 5. Row
            // 6 is not grouped, so there is one row per matching view_b_stock row.
            string p = string.Format(@"
--创建临时表
IF OBJECT_ID(N'tempdb.dbo.#tmp2') IS NOT NULL DROP TABLE #tmp2;
CREATE TABLE #tmp2
(
 [typename] varchar(50),
 [showorder] int,
 [clothing_id] VARCHAR(50),
 [nums] int,
)

--需求数量
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'需求数量',
1,
aa.clothing_id,
sum(aa.nums) as nums
from u_indentsub aa 
left join u_indent cc on cc.id=aa.code
left join b_clothing bb on aa.clothing_id=bb.id
where 
isnull(cc.sure,0)>0 
and (cc.sure_date between @calc_begdate and @calc_enddate)
and cc.setdepot_id=@setdepot_id
and exists 
(
    select 1 
    from u_smart_sty_quotadpt kk 
    where kk.code=@id and kk.depot_id=cc.depot_id and kk.io_type=-1
)
and charindex(','+ltrim(cc.d_type)+',', ','+replace(replace(replace(replace(@d_types,'(',''),')',''),'''',''),' ','')+',')>0
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--已配货数
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'已配货数',
2,
aa.clothing_id,
sum(aa.nums) as nums
from u_quotasub aa 
left join u_quota cc on aa.code=cc.id
left join b_clothing bb on aa.clothing_id=bb.id
where isnull(cc.sure,0)>0 
and (cc.sure_date between @calc_begdate and @calc_enddate)
and cc.setdepot_id=@setdepot_id
and exists 
(
    select 1 
    from u_smart_sty_quotadpt kk 
    where kk.code=@id and kk.depot_id=cc.depot_id and kk.io_type=-1
)
and bb.style_id=@style_id
and bb.color_id=@color_id 
group by aa.clothing_id

--未配货数
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'未配货数',
3,
aa.clothing_id,
isnull(aa.nums,0)-isnull(bb.nums,0)
from #tmp2 aa 
left join #tmp2 bb on (aa.clothing_id=bb.clothing_id and bb.showorder=2)
where aa.showorder=1 

--目前库存
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'目前库存',
4,
aa.clothing_id,
sum(aa.k_num) as nums
from view_b_stock aa 
left join b_clothing bb on aa.clothing_id=bb.id
where 
aa.depot_id=@setdepot_id
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--可配库存
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'可配库存',
5,
aa.clothing_id,
sum(aa.p_num) as nums
from view_b_stock aa 
left join b_clothing bb on aa.clothing_id=bb.id
where 
aa.depot_id=@setdepot_id
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--剩余可配
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'剩余可配',
6,
aa.clothing_id,
isnull(aa.p_num,0)-isnull(cc.nums,0) as nums
from view_b_stock aa 
left join b_clothing bb on aa.clothing_id=bb.id
left join
(
    select ss.clothing_id,sum(ss.nums) as nums
    from u_smart_sty_quotasub ss
    where ss.code=@id
	group by ss.clothing_id
) cc on cc.clothing_id=aa.clothing_id
where 
aa.depot_id=@setdepot_id
and bb.style_id=@style_id
and bb.color_id=@color_id

select * from #tmp2;
");
            // The derived rows 3 and 6 read rows inserted earlier in the same batch, so the insert
            // order in the script must be kept.
            return db.Query(p, new { id, setdepot_id, calc_begdate, calc_enddate, style_id, color_id, d_types });
        }
        /// <summary>
        /// 款式颜色尺码 - 按配即发
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <param name="retail_begdate"></param>
        /// <param name="retail_enddate"></param>
        /// <param name="calc_begdate"></param>
        /// <param name="calc_enddate"></param>
        /// <param name="d_types"></param>
        /// <returns></returns>
        public DbArray QueryStyleCS3(DbFactory db, string id, string setdepot_id, string depot_id, string style_id, string color_id, string retail_begdate, string retail_enddate, string calc_begdate, string calc_enddate, string d_types)
        {
            // Per-SKU rows for one style-colour and one receiving depot @depot_id. Unlike
            // QueryStyleCS2, demand here is not filtered through u_smart_sty_quotadpt, and
            // allocated rows (2) filter only by receiving depot. Row 11 is confirmed u_sell in the
            // window; 12 is demand minus shipped; 13 is allocated minus shipped. Row 14 is
            // unconfirmed u_sell with no date limit. Row 4 is this bill's lines to the depot, 5
            // retail sales in the retail window, 6 k_num, 7 zt_num. Row 8 is 6 plus 7, only for
            // SKUs having a row 6.
            string p = string.Format(@"

--创建临时表
IF OBJECT_ID(N'tempdb.dbo.#tmp2') IS NOT NULL DROP TABLE #tmp2;
CREATE TABLE #tmp2
(
 [typename] varchar(50),
 [showorder] int,
 [clothing_id] VARCHAR(50),
 [nums] int,
)

--需求数量
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'需求数量',
1,
c.clothing_id,
sum(c.nums) as nums
from u_indentsub c 
left join u_indent a on c.code=a.id
left join b_clothing b on c.clothing_id=b.id
where 
isnull(a.sure,0)>0 
and (a.sure_date between @calc_begdate and @calc_enddate)
and a.setdepot_id=@setdepot_id
and a.depot_id=@depot_id
and charindex(','+ltrim(a.d_type)+',', ','+replace(replace(replace(replace(@d_types,'(',''),')',''),'''',''),' ','')+',')>0
and b.style_id=@style_id
and b.color_id=@color_id
group by c.clothing_id

--已配货数
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'已配货数',
2,
aa.clothing_id,
sum(aa.nums) as nums
from u_quotasub aa (nolock) 
left join u_quota cc (nolock) on aa.code=cc.id
left join b_clothing bb (nolock) on aa.clothing_id=bb.id
where isnull(cc.sure,0)>0 
and (cc.sure_date between @calc_begdate and @calc_enddate)
and cc.depot_id=@depot_id
and bb.style_id=@style_id
and bb.color_id=@color_id 
group by aa.clothing_id

--未配货数
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'未配货数',
3,
aa.clothing_id,
isnull(aa.nums,0)-isnull(bb.nums,0)
from #tmp2 aa 
left join #tmp2 bb on (aa.clothing_id=bb.clothing_id and bb.showorder=2)
where aa.showorder=1 


--已发数量(需求时间段内的已发数量)
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'已发数量',
11,
aa.clothing_id,
sum(aa.nums) as nums
from u_sellsub aa (nolock)
left join u_sell cc (nolock) on aa.code=cc.id
left join b_clothing bb (nolock) on aa.clothing_id=bb.id
where isnull(cc.sure,0)>0 
and (cc.sure_date between @calc_begdate and @calc_enddate)
and cc.depot_id=@depot_id
and bb.style_id=@style_id
and bb.color_id=@color_id 
group by aa.clothing_id

--未发数量：需求时间段内的需求数量-已发数量
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'未发数量',
12,
aa.clothing_id,
isnull(aa.nums,0)-isnull(bb.nums,0)
from #tmp2 aa 
left join #tmp2 bb on (aa.clothing_id=bb.clothing_id and bb.showorder=11)
where aa.showorder=1 

--已配未发：已配数量-已发数量
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'已配未发',
13,
aa.clothing_id,
isnull(aa.nums,0)-isnull(bb.nums,0)
from #tmp2 aa 
left join #tmp2 bb on (aa.clothing_id=bb.clothing_id and bb.showorder=11)
where aa.showorder=2 

--通知未发：当前发货未登账的数量
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'通知未发',
14,
aa.clothing_id,
sum(aa.nums) as nums
from u_sellsub aa (nolock)
left join u_sell cc (nolock) on aa.code=cc.id
left join b_clothing bb (nolock) on aa.clothing_id=bb.id
where isnull(cc.sure,0)=0 
and cc.depot_id=@depot_id
and bb.style_id=@style_id
and bb.color_id=@color_id 
group by aa.clothing_id


--本次配货
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'本次配货',
4,
aa.clothing_id,
sum(aa.nums) as nums
from u_smart_sty_quotasub aa 
left join b_clothing bb on aa.clothing_id=bb.id
where 
aa.code=@id
and aa.getdepot_id=@depot_id
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--销售数量
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'销售数量',
5,
aa.clothing_id,
sum(aa.nums) as nums
from u_retailsub aa (NOLOCK)
left join u_retail cc (NOLOCK) on aa.code=cc.id
left join b_clothing bb on aa.clothing_id=bb.id
where 
isnull(cc.sure,0)>0
and (cc.sure_date between @retail_begdate and @retail_enddate)
and cc.depot_id=@depot_id
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--目前库存
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'目前库存',
6,
aa.clothing_id,
sum(aa.k_num) as nums
from view_b_stock aa 
left join b_clothing bb on aa.clothing_id=bb.id
where 
aa.depot_id=@depot_id
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--在途库存
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'在途库存',
7,
aa.clothing_id,
sum(aa.zt_num) as nums
from view_b_stock aa 
left join b_clothing bb on aa.clothing_id=bb.id
where 
aa.depot_id=@depot_id
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--库存合计
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'库存合计',
8,
aa.clothing_id,
isnull(aa.nums,0)+isnull(bb.nums,0)
from #tmp2 aa 
left join #tmp2 bb on (bb.showorder=7 and aa.clothing_id=bb.clothing_id)
where 1=1 and  aa.showorder=6

select * from #tmp2;
");
            // Worked example for the derived rows: demand 10, allocated 7 and shipped 5 give row
            // 12 = 5 and row 13 = 2. Rows come back unsorted; callers use showorder to place them.
            return db.Query(p, new { id, setdepot_id, depot_id, style_id, color_id, retail_begdate, retail_enddate, calc_begdate, calc_enddate, d_types });
        }


        /// <summary>
        /// 获取货单自动配货数据 自动按款式部底单生成属性配货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="d_types"></param>
        /// <param name="calc_begdate"></param>
        /// <param name="calc_enddate"></param>
        /// <returns></returns>
        public DbArray GetIndentBillAutoQuota(DbFactory db, string id, string setdepot_id, string d_types, string calc_begdate, string calc_enddate)
        {
            // Gives one row per receiving depot and SKU with demand. xq_nums counts only indents
            // for style-colours on this bill. yp_nums is that depot's confirmed u_quota total for
            // the SKU within the window, and bc_nums is this bill's lines to the depot. The inner
            // join to u_smart_sty_quotaorder drops depots without an order row. The inner join to
            // u_smart_sty_quotastylec drops depots without demand, because their NULL clothing_id
            // cannot match. style_code returns the stylec id, the same value
            // u_smart_sty_quotasub.style_code holds.
            string p = string.Format(@"
select 
b.id as depot_id,
f.id as style_code,
c.clothing_id,
b.depotid,
c.xq_nums,
(
    --已配货数
    select isnull(sum(aa.nums),0)
    from u_quotasub aa 
    left join u_quota cc on aa.code=cc.id
    where (cc.sure_date between @calc_begdate and @calc_enddate) 
    and cc.depot_id=b.id and isnull(cc.sure,0)>0 and cc.depot_id=b.id and aa.clothing_id=c.clothing_id
) as yp_nums,
(
    --本次配货数
    select isnull(sum(cc.nums),0)
    from u_smart_sty_quotasub cc 
    left join b_clothing bb on cc.clothing_id=bb.id
    where cc.code=@id and cc.getdepot_id=b.id and cc.clothing_id=c.clothing_id
) as bc_nums
from b_depot b 
left join 
(
    select aa.depot_id,cc.clothing_id ,sum(cc.nums) as xq_nums
    from u_indent aa 
    left join u_indentsub cc on cc.code=aa.id
    left join b_clothing dd on dd.id=cc.clothing_id
    where isnull(aa.sure,0)>0 
    and (aa.sure_date between @calc_begdate and @calc_enddate)
    and aa.setdepot_id=@setdepot_id
    and charindex(','+ltrim(aa.d_type)+',', ','+replace(replace(replace(replace(@d_types,'(',''),')',''),'''',''),' ','')+',')>0
    AND EXISTS (SELECT 1
                FROM u_smart_sty_quotastylec ee
                WHERE ee.code=@id and dd.style_id = ee.style_id
                AND dd.color_id = ee.color_id)
    group by aa.depot_id,cc.clothing_id
)c on b.id=c.depot_id
left join b_clothing d on c.clothing_id=d.id
inner join u_smart_sty_quotaorder e on(e.code=@id and b.id=e.getdepot_id)
inner join u_smart_sty_quotastylec f on(f.code=@id and d.style_id=f.style_id and d.color_id=f.color_id)
where
exists (
    select 1 
    from u_smart_sty_quotadpt kk 
    where kk.code=@id and kk.depot_id=b.id and kk.io_type=-1
)
order by e.showorder asc;

");
            // Rows are ordered by the depot's position in u_smart_sty_quotaorder, so depots
            // earlier in that order are listed first.
            return db.Query(p, new { id, setdepot_id, calc_begdate, calc_enddate, d_types });
        }
        /// <summary>
        /// 获取当前配货单据中的配货仓的款色SKU库存数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <returns></returns>
        public DbArray GetSetdepotStockAutoQuota(DbFactory db, string id, string setdepot_id)
        {
            // Reads available stock (p_num) at the shipping depot for each SKU whose style-colour
            // is on the bill, with a missing quantity shown as 0. The left join to b_clothing
            // still applies the EXISTS test on d.style_id and d.color_id, so stock rows without a
            // b_clothing match drop out.
            string p = string.Format(@"
select 
d.id as clothing_id,
isnull(c.p_num,0) as p_num
from view_b_stock c 
left join b_clothing d on d.id=c.clothing_id
where c.depot_id=@setdepot_id
and exists(select 1 from u_smart_sty_quotastylec aa where aa.code=@id and aa.style_id=d.style_id and aa.color_id=d.color_id)
");
            return db.Query(p, new { id, setdepot_id });
        }

        /// <summary>
        /// 获取货单数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="d_types"></param>
        /// <param name="calc_begdate"></param>
        /// <param name="calc_enddate"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetIndentBills(DbFactory db, string id, string setdepot_id, string d_types, string calc_begdate, string calc_enddate, string style_id, string color_id, string retail_begdate, string retail_enddate)
        {
            // Gives one row per receiving depot of the bill for one style-colour. It holds indent
            // totals (xpsums is nums times x_price), allocated, this-bill, on-hand and in-transit
            // sums, plus the latest retail date and retail quantity in the retail window. The
            // correlated sums have no isnull, so a depot with no matching rows gets NULL rather
            // than 0. Depots without indents still appear, because c and d are left-joined to
            // b_depot.
            string p = string.Format(@"
select 
b.id as depot_id,
b.st_level,
b.depotid,
b.s_name as depotname,
c.xpsums,
c.xq_nums,
(
    --已配货数
    select sum(aa.nums)
    from u_quotasub aa 
    left join u_quota cc on aa.code=cc.id
    left join b_clothing bb on aa.clothing_id=bb.id
    where (cc.sure_date between @calc_begdate and @calc_enddate) and cc.depot_id=b.id and isnull(cc.sure,0)>0 and bb.style_id=@style_id and bb.color_id=@color_id
) as yp_nums,
(
    --本次配货数
    select sum(cc.nums)
    from u_smart_sty_quotasub cc 
    left join b_clothing bb on cc.clothing_id=bb.id
    where cc.code=@id and cc.getdepot_id=b.id and bb.style_id=@style_id and bb.color_id=@color_id
) as bc_nums,
(
    --目前库存
    select sum(cc.k_num)
    from view_b_stock cc 
    left join b_clothing bb on cc.clothing_id=bb.id
    where cc.depot_id=b.id and bb.style_id=@style_id and bb.color_id=@color_id
) as k_num,
(
    --在途库存
    select sum(cc.zt_num)
    from view_b_stock cc 
    left join b_clothing bb on cc.clothing_id=bb.id
    where cc.depot_id=b.id and bb.style_id=@style_id and bb.color_id=@color_id
) as zt_num,
d.last_date,d.retail_nums
from b_depot b 
left join 
(
    select aa.depot_id, sum(cc.nums*cc.x_price) as xpsums,sum(cc.nums) as xq_nums
    from u_indent aa 
    left join u_indentsub cc on cc.code=aa.id
    left join b_clothing dd on dd.id=cc.clothing_id
    where isnull(aa.sure,0)>0 
    and (aa.sure_date between @calc_begdate and @calc_enddate)
    and aa.setdepot_id=@setdepot_id
    and charindex(','+ltrim(aa.d_type)+',', ','+replace(replace(replace(replace(@d_types,'(',''),')',''),'''',''),' ','')+',')>0
    and (dd.style_id=@style_id and dd.color_id=@color_id)
    group by aa.depot_id
)c on b.id=c.depot_id
left join 
(
    --销售
    select aa.depot_id,max(aa.sure_date) as last_date,sum(cc.nums) as retail_nums
    from u_retailsub cc (NOLOCK) left join u_retail aa (NOLOCK) on cc.code=aa.id
    left join b_clothing bb on cc.clothing_id=bb.id
    where  isnull(aa.sure,0)>0 and (aa.sure_date between @retail_begdate and @retail_enddate) and bb.style_id=@style_id and bb.color_id=@color_id
    group by aa.depot_id
)d on b.id=d.depot_id
where 
exists (
    select 1 
    from u_smart_sty_quotadpt kk 
    where kk.code=@id and kk.depot_id=b.id and kk.io_type=-1
)
order by b.depotid asc;
--order by b.st_level asc;
");
            // Rows are ordered by depot code.
            return db.Query(p, new { id, setdepot_id, calc_begdate, calc_enddate, style_id, color_id, retail_begdate, retail_enddate, d_types });
        }
        /// <summary>
        /// 更新配货单号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void UpdateQuotaMain(DbBase db, object data, string id)
        {
            // Writes the columns of data to the u_quota row whose id matches; this targets the
            // generated allocation bill, not the attribute bill header.
            db.Update("u_quota", data, new { id });
        }
        /// <summary>
        /// 更新属性配单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void UpdateBill(DbBase db, object data, string id)
        {
           db.Update("u_smart_sty_quota", data, new { id });
        }
        /// <summary>
        /// 属性配-单据新增
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void SaveBill(DbBase db, object data)
        {
            db.Insert("u_smart_sty_quota", data);
        }
        #endregion
        #region   选择设置
        /// <summary>
        /// 查询用户账号下的配货仓选择区域数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public DbArray GetSelectSetdpts(DbBase db, string powerdb, string userid, string username)
        {
            // powerdb and userid are formatted into the table name. Example: powerdb "pw" and
            // userid "12" read pw.dbo.power_setdpt12. Only rows with access = 1 and selection = 1
            // count as chosen.
            string p = string.Format(@"
select power.id as depot_id from {0}.dbo.power_setdpt{1} as power 
where power.access = 1 and power.selection=1
", powerdb, userid, username);
           return db.Query(p);
        }
        /// <summary>
        /// 查询用户账号下的收货仓选择区域数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public DbArray GetSelectGetdpts(DbBase db, string powerdb, string userid, string username)
        {
            // Same selection rule as the shipping-depot lookup, applied to the power_getdpt table
            // of the given user.
            string p = string.Format(@"
select power.id as depot_id from {0}.dbo.power_getdpt{1} as power 
where power.access = 1 and power.selection=1
", powerdb, userid, username);
            return db.Query(p);
        }
        /// <summary>
        /// 查款式色指定区域数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public DbArray GetSelectStyles(DbBase db, string powerdb, string userid, string username)
        {
            // The inner joins expand each selected style into its colours and drop any style or
            // style-colour whose states is not 1. Each returned row is one style-colour pair with
            // its codes and names.
            string p = string.Format(@"
select power.id as style_id,a.color_id,b.styleid,b.s_name as stylename,c.colorid,c.colorname
from {0}.dbo.power_sty{1} as power 
inner join b_stylesubc a(nolock) on power.id=a.style_id
inner join b_style b(nolock) on power.id=b.id
inner join b_color c(nolock) on a.color_id=c.id
where power.access = 1 and power.selection=1 and b.states=1 and a.states=1
", powerdb, userid, username);
            return db.Query(p);
        }
        /// <summary>
        /// 删除单据的配货仓
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DelSelectDpts(DbBase db,string id, string powerdb, string userid, string username)
        {
            // Removes only this bill's io_type -1 depot rows that are also in the user's selected
            // power_getdpt set. Depot rows of other io_type values and unselected depots stay.
            string p = string.Format(@"
delete from u_smart_sty_quotadpt
where code=@id and io_type=-1 and depot_id in(
    select power.id as style_id from {0}.dbo.power_getdpt{1} as power 
    where power.access = 1 and power.selection=1
)
", powerdb, userid, username);
            db.Execute(p, new { id });
        }
        /// <summary>
        /// 重新计算
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="id"></param>
        public void Calc(DbFactory db, string powerdb, string userid, string id)
        {
            // The first DELETE empties the bill's io_type -1 rows, so the merge that follows
            // inserts every selected depot with states = 1. In the second merge, existing
            // style-colour rows keep their ids, so lines that reference them through style_code
            // survive. "not matched by source and t.code=@id" deletes only this bill's unselected
            // rows. Without the t.code test, rows of every other bill would also be unmatched and
            // removed. dbo.func_newid supplies the new ids.
            string p = string.Format(@"
DELETE FROM u_smart_sty_quotadpt WHERE CODE=@id AND io_type=-1;

--收货地
merge into u_smart_sty_quotadpt as t
using
(
select power.id as depot_id 
from {0}.dbo.power_getdpt{1} as power 
INNER JOIN b_depot aa ON power.id=aa.id
where power.access = 1 and power.selection=1 and aa.states=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=-1)
when not matched then insert(id,code,io_type,depot_id)
values(dbo.func_newid(),@id,-1,s.depot_id);

--款式颜色
merge into u_smart_sty_quotastylec as t
using
(
select power.id as style_id,
b.color_id
from {0}.dbo.power_sty{1} as power 
INNER join b_stylesubc b on power.id=b.style_id
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.style_id=t.style_id and s.color_id=t.color_id)
when not matched by target then insert(id,code,style_id,color_id)values(dbo.func_newid(),@id,s.style_id,s.color_id)
when not matched by source and t.code=@id then delete;

", powerdb, userid);
             // Both merges run as one batch with only @id bound; the power table names are already
             // formatted into the text.
             db.Execute(p, new { id });
        }
        #endregion
        #region 单据表体
        /// <summary>
        /// 移除款式SKU和配货数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="stylec_id"></param>
        /// <returns></returns>
        public int DelStylec(DbBase db,string code,string stylec_id)
        {
            // Removes one style-colour row together with this bill's lines whose style_code points
            // to it, so no line is left pointing at a deleted stylec id.
            return db.Execute(@"
delete from u_smart_sty_quotastylec where id=@stylec_id;
delete from u_smart_sty_quotasub where code=@code and style_code=@stylec_id
", new { code, stylec_id });
        }
        /// <summary>
        /// 删除不属于单据配货仓的配货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="setdepot_id"></param>
        /// <returns></returns>
        public int DelSub1(DbFactory db, string code, string setdepot_id)
        {
            // Keeps only lines whose setdepot_id equals the header's. If the header's setdepot_id
            // is NULL, NOT IN compares against NULL, every test is unknown, and nothing is
            // deleted.
            return db.Execute(string.Format(@"

delete from u_smart_sty_quotasub
where code=@code 
and setdepot_id not in
(
    select bb.setdepot_id
    from u_smart_sty_quota bb
    where bb.id=@code
)
"), new { code, setdepot_id });
        }
        /// <summary>
        /// 删除不属于单据收货仓的配货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public int DelSub3(DbFactory db, string code)
        {
            // Removes lines whose receiving depot is no longer an io_type -1 depot of the bill.
            // When the bill has no such depots, the subquery is empty, NOT IN is true for every
            // line, and all lines of the bill are deleted.
            return db.Execute(string.Format(@"
delete from u_smart_sty_quotasub
where code=@code 
and getdepot_id not in
(
    select bb.depot_id
    from u_smart_sty_quotadpt bb
    where bb.code=@code and bb.io_type=-1
)
"), new { code });
        }
        /// <summary>
        /// 删除不符合单据款色的配货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public int DelSub2(DbFactory db, string code)
        {
            // Lines reference style-colour rows by their id through style_code. Any line whose
            // referenced row is gone is removed; with no style-colour rows left, every line of the
            // bill goes.
            return db.Execute(string.Format(@"

delete from u_smart_sty_quotasub
where code=@code 
and style_code not in
(
    select aa.id
    from u_smart_sty_quotastylec aa
    where aa.code=@code
)
"), new { code });
        }
        /// <summary>
        /// 删除没有配货明细的款色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public int DelStylec(DbFactory db, string code)
        {
            // The reverse cleanup: deletes this bill's style-colour rows that no longer have any
            // line.
            return db.Execute(string.Format(@"

delete a from u_smart_sty_quotastylec a
where a.code=@code 
and not exists(
    select 1 from u_smart_sty_quotasub aa
    where aa.code=@code
    and aa.style_code=a.id
)

"), new { code });
        }
        /// <summary>
        /// 获取款式尺码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyleSizes(DbBase db, string style_id)
        {
            // Lists the style's sizes in b_size display order. With the left join, a size_id
            // missing from b_size still yields a row with NULL size fields.
            string p = @"
select 
b.id as size_id,
b.sizeid,
b.sizename
from b_stylesubs a left join b_size b on a.size_id=b.id
where a.style_id=@style_id
order by b.showorder asc
";
            return db.Query(p, new { style_id });
        }
        /// <summary>
        /// 获取款式颜色
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyleColors(DbBase db, string style_id)
        {
            // Lists the style's colours, ordered by display order and then colour code.
            string p = @"
select 
b.id as color_id,
b.colorid,
b.colorname
from b_stylesubc a left join b_color b on a.color_id=b.id
where a.style_id=@style_id
order by b.showorder,b.colorid asc
";
            return db.Query(p, new { style_id });
        }
        /// <summary>
        /// 获取款式SKU
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyleClothings(DbBase db, string style_id)
        {
            // Every b_clothing SKU of the style with its colour and size ids, so callers can map a
            // colour-size cell to a clothing_id.
            string p = @"
select 
a.id as clothing_id,
a.style_id,
a.color_id,
a.size_id
from b_clothing a 
where a.style_id=@style_id;
";
            return db.Query(p, new { style_id });
        }
        /// <summary>
        /// 删除符合款色、配货仓、收货仓的款色SKU配货数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="getdepot_id"></param>
        /// <param name="clothing_id"></param>
        public void DelSub(DbFactory db,string code, string setdepot_id, string getdepot_id, string clothing_id)
        {
            // All four keys must match, so only the quantity for this SKU on this
            // shipping/receiving depot pair is removed.
            db.Execute(@"
delete from u_smart_sty_quotasub 
where code=@code 
and setdepot_id=@setdepot_id 
and getdepot_id=@getdepot_id 
and clothing_id=@clothing_id", new { code, setdepot_id, getdepot_id, clothing_id });
        }
        /// <summary>
        /// 插入单据子表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void InsertSub(DbBase db, object data)
        {
            db.Insert("u_smart_sty_quotasub", data);
        }
        #endregion
        #region 操作
        /// <summary>
        /// 删除单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int DelBill(DbBase db, string id)
        {
            // Removes the header and all child rows keyed by code in one batch. The returned count
            // comes from Execute and is not a count of bills.
            return db.Execute(@"
delete from u_smart_sty_quota where id=@id;
delete from u_smart_sty_quotastylec where code=@id;
delete from u_smart_sty_quotadpt where code=@id;
delete from u_smart_sty_quotasub where code=@id;
delete from u_smart_sty_quotaref where code=@id;
", new { id });
        }
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="db"></param>
        /// <param name="values"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int Edit(DbBase db, object values, object where)
        {
            // Both values and where are caller-built objects, so one call can update any header
            // columns under any condition.
            return db.Update("u_smart_sty_quota", values, where);
        }
        /// <summary>
        /// 创建配预
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        /// <param name="data"></param>
        public void createQuota(DbBase db,string sql,object data)
        {
            // Executes caller-supplied SQL with data as its parameters; this class adds no text of
            // its own.
            db.Execute(sql,data);
        }
        /// <summary>
        /// 查询配货单据的数量和金额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetQuotaBill(DbBase db,string id)
        {
            // Reads the total quantity (znums) and amount (spsums) of a generated u_quota bill.
            string p = @"
select 
a.znums,
a.spsums,
a.spsums
from u_quota a
where a.id=@id;
";
            return db.Single(p, new { id });
        }
        /// <summary>
        /// 获取属性配显示的款式色块 获取款色已分配数量和剩余可配数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="clothing_id"></param>
        /// <returns></returns>
        public DbObject GetClothingKDSL(DbBase db, string code, string setdepot_id, string clothing_id)
        {
            // Remaining available = shipping-depot p_num minus the sum of this bill's lines for
            // the SKU. Example: p_num 20 with lines of 5 and 3 gives 12. With no stock row, the
            // result is 0 - 8 = -8. Starting from b_clothing keeps a row even when there is
            // neither stock nor any line, giving 0.
            string p = string.Format(@"
--获取剩余可配
SELECT
isnull(c.p_num,0)-isnull(f.nums,0) as nums
FROM dbo.b_clothing a 
LEFT JOIN view_b_stock c ON (c.depot_id=@setdepot_id AND c.clothing_id=a.id)
left join (
    select setdepot_id,clothing_id,sum(aa.nums) as nums
    from u_smart_sty_quotasub aa 
    where aa.code=@code 
    and aa.clothing_id=@clothing_id
    group by aa.setdepot_id,aa.clothing_id
) as f on (a.id=f.clothing_id)
WHERE a.id=@clothing_id;
");
            return db.Single(p, new { code, setdepot_id, clothing_id });
        }
        /// <summary>
        /// 获取属性配显示的款式色块  已分配到某个收货仓的数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="getdepot_id"></param>
        /// <param name="clothing_id"></param>
        /// <returns></returns>
        public DbObject GetClothingDRSL(DbBase db, string code, string setdepot_id, string getdepot_id, string clothing_id)
        {
            // Reads the single line for one SKU and depot pair; isnull turns a NULL quantity into
            // 0.
            string p = string.Format(@"
--获取本次配货
select aa.setdepot_id,aa.clothing_id,isnull(aa.nums,0) as nums
from u_smart_sty_quotasub aa 
where aa.code=@code 
and aa.setdepot_id=@setdepot_id
and aa.getdepot_id=@getdepot_id
and aa.clothing_id=@clothing_id

");
            return db.Single(p, new { code, setdepot_id, getdepot_id, clothing_id });
        }
        /// <summary>
        /// 插入配货单ref引用表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void InsertRef(DbBase db, object data)
        {
            // Adds a u_smart_sty_quotaref row, the link GetQuotaBills follows from this bill to
            // its generated u_quota bills.
            db.Insert("u_smart_sty_quotaref", data);
        }
        /// <summary>
        /// 更新配货单ref引用表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="values"></param>
        /// <param name="where"></param>
        public void UpdateRef(DbBase db, object values, object where)
        {
            db.Update("u_smart_sty_quotaref", values, where);
        }
        #endregion
        #region 打印
        /// <summary>
        /// 打印配货单 明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetQuotaBills(DbFactory db, string id)
        {
            // Lists the u_quota bills linked to this bill through u_smart_sty_quotaref, with depot
            // and merchant names. Sorting is by states, then the pair's showorder in
            // u_smart_sty_quotaorder. Bills with no order row keep their place through the left
            // join. Their NULL showorder sorts first within the same states in SQL Server's
            // ascending order.
            string p = @"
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
from u_smart_sty_quotaref a
inner join u_quota b on a.quota_id=b.id
left join b_depot c on b.setdepot_id=c.id
left join b_depot d on b.depot_id=d.id
left join b_merchant e on b.setmerchant_id=e.id
left join b_merchant f on b.merchant_id=f.id
left join u_smart_sty_quotaorder o on(o.code=@id and o.setdepot_id=b.setdepot_id and o.getdepot_id=b.depot_id)
where a.code=@id
order by b.states,o.showorder;
";
            return db.Query(p, new { id });
        }
        /// <summary>
        /// 打印配货单 款式组SKU
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetQuotaStyle(DbFactory db, string id)
        {
            // Style groups of one u_quota bill. spsums is computed as s_price times nums instead
            // of being read from storage, ordered by style code.
            string p = @"
select
a.id as devrowid, 
a.id,
a.style_id,
b.styleid,
b.s_name as stylename,
a.x_price,
a.discount,
a.s_price,
a.nums,
a.s_price*a.nums as spsums
from u_quotastyle a
left join b_style b on a.style_id=b.id
where a.code=@id
order by b.styleid asc;
";
            return db.Query(p, new { id });
        }
        /// <summary>
        /// 获取属性配货表身款式组数量和金额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        /// <returns></returns>
        public DbObject GetQuotaStyleSingle(DbFactory db, string style_code)
        {
            // Same computed nums and amount for a single style group, looked up by its own id.
            string p = @"
select
a.nums,
a.s_price*a.nums as spsums
from u_quotastyle a
where a.id=@style_code
";
            return db.Single(p, new { style_code });
        }
        /// <summary>
        /// 打印配货单 国定尺码配货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetQuotaSub(DbFactory db, string id, string style_code)
        {
            // SKU quantities for one style group of a u_quota bill, used to fill the size grid of
            // the printout.
            string p = @"
select 
a.clothing_id,
a.nums
from u_quotasub a
where a.code=@id and a.style_code=@style_code;
";
            return db.Query(p, new { id, style_code });
        }
        /// <summary>
        /// 删除配货单的款式配货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="style_code"></param>
        public int DelQuotaStyle(DbBase db,string id,string style_code)
        {
            // Deletes the group's SKU lines before the group row itself, so no line is left under
            // a missing group.
            return db.Execute(@"
delete from u_quotasub where code=@id and style_code=@style_code;
delete from u_quotastyle where id=@style_code;
", new { id, style_code });
        }
        /// <summary>
        /// 删除配货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public int DelQuota(DbBase db,string id)
        {
            // Removes a generated u_quota bill: lines, style groups, then the header.
            return db.Execute(@"
delete from u_quotasub where code=@id;
delete from u_quotastyle where code=@id;
delete from u_quota where id=@id;
", new { id });
        }
        #endregion
        #region 【配货配发】款式配货单生成
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetDetail(DbFactory db, string id)
        {
            // Copies all lines of the bill into #tmp with names and size_id. It then concatenates
            // one sum(case...) column per size, named by sizeid and ordered by size display order.
            // Example: sizes S (id 7) and M (id 8) give "sum(case when #tmp.[size_id]='7' then
            // [nums] else 0 end) as [S]" and the same for M. The wrapper groups by depot pair,
            // style, colour display order and colour, and adds a sums column. The column set is
            // only known at run time, hence EXEC.
            string p = @"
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
from u_smart_sty_quotasub a 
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
            return db.Query(p, new { id });
        }
        #endregion
        #region 货单生成属性配
        /// <summary>
        /// 执行自定义SQL
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public DbArray ExquteQuery(DbFactory db,string sql)
        {
            // Runs caller-built SQL with an empty parameter object, so any values must already be
            // inside the text.
            return db.Query(sql, new { });
        }
        /// <summary>
        /// 获取货单数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="d_types"></param>
        /// <param name="calc_begdate"></param>
        /// <param name="calc_enddate"></param>
        /// <returns></returns>
        public DbArray GetIndentQuota(DbFactory db, string id, string setdepot_id, string d_types, string calc_begdate, string calc_enddate)
        {
            // Gives one row per io_type -1 receiving depot, with the shipping depot's id, code and
            // name repeated on each row. xq_nums counts only the bill's style-colours and d_types.
            // yp_nums is the confirmed u_quota total from this shipping depot for those
            // style-colours. bc_nums is this bill's lines to the depot. The sums have no isnull,
            // so depots with nothing report NULL. u_smart_sty_quotaorder is left-joined only so
            // its showorder can drive the ordering added below.
            string p = string.Format(@"

select 
@setdepot_id as setdepot_id,
(select aa.depotid from b_depot aa where aa.id=@setdepot_id) as setdepotid,
(select aa.s_name as setdepotname from b_depot aa where aa.id=@setdepot_id) as setdepotname,
b.id as getdepot_id,
b.st_level,
b.depotid as getdepotid,
b.s_name as getdepotname,
c.xq_nums,
(
    --已配货数
    select sum(aa.nums)
    from u_quotasub aa 
    left join u_quota cc on aa.code=cc.id
    left join b_clothing bb on aa.clothing_id=bb.id
    where (cc.sure_date between @calc_begdate and @calc_enddate) 
    and cc.setdepot_id=@setdepot_id
    and cc.depot_id=b.id 
    and cc.sure>0 
    AND EXISTS ( SELECT 1
                FROM u_smart_sty_quotastylec dd
                WHERE dd.code=@id and dd.style_id = bb.style_id
                AND dd.color_id = bb.color_id )
) as yp_nums,
(
    --本次配货数
    select sum(cc.nums)
    from u_smart_sty_quotasub cc 
    left join b_clothing bb on cc.clothing_id=bb.id
    where cc.code=@id and cc.getdepot_id=b.id 
    AND EXISTS ( SELECT 1
                FROM u_smart_sty_quotastylec dd
                WHERE dd.code=@id and dd.style_id = bb.style_id
                AND dd.color_id = bb.color_id )
) as bc_nums
from b_depot b 
left join
(
    select aa.depot_id,sum(cc.nums) as xq_nums
    from u_indent aa 
    left join u_indentsub cc on cc.code=aa.id
    left join b_clothing dd on dd.id=cc.clothing_id
    where isnull(aa.sure,0)>0 
    and (aa.sure_date between @calc_begdate and @calc_enddate)
    and aa.setdepot_id=@setdepot_id
    and exists 
    (
        select 1 
        from u_smart_sty_quotadpt kk 
        where kk.code=@id and kk.depot_id=aa.depot_id and kk.io_type=-1
    )
    and charindex(','+ltrim(aa.d_type)+',', ','+replace(replace(replace(replace(@d_types,'(',''),')',''),'''',''),' ','')+',')>0
    AND EXISTS ( SELECT 1
                FROM u_smart_sty_quotastylec ee
                WHERE ee.code=@id and dd.style_id = ee.style_id
                AND dd.color_id = ee.color_id )
    group by aa.depot_id
)c on b.id=c.depot_id
LEFT JOIN dbo.u_smart_sty_quotaorder e ON (e.code=@id and b.id = e.getdepot_id)
where 
exists (
    select 1 
    from u_smart_sty_quotadpt kk 
    where kk.code=@id and kk.depot_id=b.id and kk.io_type=-1
)
");

            // The ORDER BY is chosen at run time from whether any positive line lacks an order row
            // for its depot pair.
            DbArray pos = QueryIndentQuotaNoOrder(db, id);
            if (pos.Count > 0)
            {
                // Some pairs have no order row, so rows are ordered by the depot's st_level alone.
                p += " order by b.st_level asc;";
            }
            else
            {
                // Every positive line has an order row, so the stored showorder leads and st_level
                // breaks ties.
                p += " ORDER BY e.showorder ASC, b.st_level asc;";
            }

            return db.Query(p, new { id, setdepot_id, calc_begdate, calc_enddate, d_types });
        }
        /// <summary>
        /// 查询属性配明细没有维护收货店铺排序的记录数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryIndentQuotaNoOrder(DbFactory db, string id)
        {
            // Returns ids of lines with nums > 0 whose shipping/receiving pair has no
            // u_smart_sty_quotaorder row for the bill. Zero-quantity lines are ignored, so they
            // never force the fallback ordering.
            string p= @"
select a.id
from u_smart_sty_quotasub a
where 
a.code=@id and a.nums>0
and not exists(
    select 1 from
    u_smart_sty_quotaorder aa
    where aa.code=@id 
    and aa.setdepot_id=a.setdepot_id
    and aa.getdepot_id=a.getdepot_id
)
";
            return db.Query(p, new { id });
        }
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="getdepot_id"></param>
        /// <returns></returns>
        public DbArray GetIndentQuotaDetail(DbFactory db, string id, string setdepot_id, string getdepot_id)
        {
            // The same per-size pivot as GetDetail, limited to one shipping/receiving depot pair.
            string p = @"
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
from u_smart_sty_quotasub a 
left join b_clothing b on a.clothing_id=b.id
left join b_depot c on a.setdepot_id=c.id
left join b_depot d on a.getdepot_id=d.id
left join b_style e on b.style_id=e.id
left join b_color f on b.color_id=f.id
WHERE a.code=@id and a.setdepot_id=@setdepot_id and a.getdepot_id=@getdepot_id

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

            return db.Query(p, new { id, setdepot_id, getdepot_id });
        }
        #endregion
        #region 重置单据
        /// <summary>
        /// 获取有选择权限的配货仓
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetSelectdpts(DbBase db, string powerdb, string userid, string username)
        {
            // Reads selected depots from the user's power_dpt table, a different table from the
            // power_setdpt and power_getdpt lookups above.
            string p = string.Format(@"
select power.id as depot_id from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
", powerdb, userid, username);
            return db.Query(p);
        }
        /// <summary>
        /// 刷新属性配单据的SKU数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="id">单据号</param>
        public void RefreshBill(DbBase db, string powerdb, string userid,  string id)
        {
            // Unlike Calc, this clears every depot row of the bill whatever its io_type. It
            // re-adds the selected power_dpt depots as io_type -1 with no states filter.
            // Style-colour rows are deleted and re-inserted, so each gets a new id. All lines of
            // the bill are then deleted, since their style_code values would refer to ids that no
            // longer exist.
            string p = string.Format(@"
delete from u_smart_sty_quotadpt where code=@id;

--收货地
merge into u_smart_sty_quotadpt as t
using
(
select power.id as depot_id from {0}.dbo.power_dpt{1} as power 
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=-1)
when not matched by target then insert(id,code,io_type,depot_id) values(dbo.func_newid(),@id,-1,s.depot_id);

--款式颜色
delete from u_smart_sty_quotastylec where code=@id;

merge into u_smart_sty_quotastylec as t
using
(
select power.id as style_id,
b.color_id
from {0}.dbo.power_sty{1} as power 
inner join b_stylesubc b on power.id=b.style_id
where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.style_id=t.style_id and s.color_id=t.color_id)
when not matched by target then insert(id,code,style_id,color_id)values(dbo.func_newid(),@id,s.style_id,s.color_id);

delete from u_smart_sty_quotasub 
where code=@id 

", powerdb, userid);
            db.Execute(p, new { id });

             // Counts are read after the batch, so they reflect the refreshed receiving depots and
             // style-colour rows.
             DbObject data_0=  db.Single("select count(1) as nums from u_smart_sty_quotadpt a where a.code=@id and a.io_type=-1;", new { id });
            DbObject data_1 = db.Single("select count(1) as nums from u_smart_sty_quotastylec a where a.code=@id;", new { id });

            int nums0 = data_0.GetInt32("nums");
            int nums1 = data_1.GetInt32("nums");
            // The product estimates the row count of the depot by style-colour grid. Example: 500
            // depots and 401 colours give 200500, which exceeds 200000 and throws. The check runs
            // after the tables were rewritten, so the changes stand unless the caller's
            // transaction is rolled back.
            int nums = nums0 * nums1;
       
            if (nums > 200000)
            {
                // The message carries the computed count and the 200000 limit.
                throw new Exception(string.Format("总行数：{0} 已超出最大记录数 {1}，请移除部分店铺或款式再计算数据！",nums,200000));
            }
        }
        #endregion

        #region 按款明细配货 款尺米配货 款色米配货
        /// <summary>
        /// 店铺尺码数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <param name="size_str"></param>
        /// <returns></returns>
        public DbObject ChcekDM(DbBase db,string depot_id,string style_id,string color_id,string size_str)
        {
            // Loads p_num per SKU of one style-colour at one depot into #data, tagged itemname
            // '1_'. It builds one column per size in size display order, plus a [1_total] column;
            // a size with no row gives NULL, not 0. If there is no stock row, @sql stays NULL and
            // the IF branch builds only the total column. Example: S with 3 and M with 5 give
            // [S]=3, [M]=5, [1_total]=8. The result is grouped by depot and joined to b_depot for
            // code and name.
            string p = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#data') IS NOT NULL DROP TABLE #data;
select '1_' as itemname, a.depot_id,b.size_id,
       a.p_num as nums
       --a.k_num as nums 
into #data
from view_b_stock a inner join b_clothing b(nolock) on a.clothing_id=b.id
where a.depot_id=@depot_id and b.style_id=@style_id and b.color_id=@color_id

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[size_id]='''+LTRIM(a.[size_id])+
''' then [nums] else NULL end) as '+QUOTENAME(b.[sizeid]) 
FROM #data a INNER JOIN b_size b on a.size_id=b.id GROUP BY a.[itemname],a.[size_id],b.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_total') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_total') 
END
--select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''bhxq_'' then [nums] else NULL end) as '+QUOTENAME('bhxq_total') 

SELECT @sql='
SELECT a.*,b.depotid,b.s_name as depotname
FROM(
    select [depot_id],
    '+@sql+' 
    from #data a
    group by [depot_id]
) a 
left join b_depot b(nolock) on a.depot_id=b.id
'
EXEC(@sql)

", size_str);
            // QueryItem returns a single object, which fits the one depot_id the script groups by.
            return db.QueryItem(p, new { depot_id, style_id, color_id });
        }

        /// <summary>
        /// 归属于单据店铺的库存
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetDptStockInfo(DbBase db, string code,string style_id,string color_id)
        {
            // Builds #data per receiving depot and SKU. ypwf_nums starts from confirmed u_quota
            // lines whose ov_sure is 0. The first merge subtracts confirmed u_sell linked to those
            // quotas through cz_id, only where a row already exists. The next merge adds every
            // missing depot by SKU pair through the 1=1 join, so each depot shows each size. Stock
            // is merged only into matched rows. Added rows start with NULL k_num and zt_num, which
            // the isnull calls absorb.
            string p = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#data') IS NOT NULL DROP TABLE #data;

--已配
select a.depot_id,b.clothing_id,sum(b.nums) as ypwf_nums,CAST(0 AS INT) AS k_num,CAST(0 AS INT) AS zt_num
into #data
from u_quota a(nolock) 
inner join u_quotasub b(nolock) on a.id=b.code
left join u_smart_sty_quotadpt c(nolock) on (c.code=@code and a.depot_id=c.depot_id and c.io_type=-1)
left join b_clothing d(nolock) on b.clothing_id=d.id
left join b_depot e(nolock) on a.depot_id=e.id
where a.sure>0 and isnull(a.ov_sure,0)=0
and exists(select 1 from u_smart_sty_quotadpt cc(nolock) where cc.code=@code and cc.depot_id=a.depot_id and cc.io_type=-1)
and d.style_id=@style_id and d.color_id=@color_id
group by a.depot_id,b.clothing_id

--已配未发
merge into #data aa
using(
    select a.depot_id,b.clothing_id,sum(b.nums) as fh_nums,CAST(0 AS INT) AS k_num,CAST(0 AS INT) AS zt_num
    from u_sell a(nolock) 
    inner join u_quota q(nolock) on a.cz_id=q.id
    inner join u_sellsub b(nolock) on a.id=b.code
    left join u_smart_sty_quotadpt c(nolock) on (c.code=@code and a.depot_id=c.depot_id and c.io_type=-1)
    left join b_clothing d(nolock) on b.clothing_id=d.id
    left join b_depot e(nolock) on a.depot_id=e.id
    where a.sure>0 and q.sure>0 and isnull(q.ov_sure,0)=0
    and exists(select 1 from u_smart_sty_quotadpt cc(nolock) where cc.code=@code and cc.depot_id=a.depot_id and cc.io_type=-1)
    and d.style_id=@style_id and d.color_id=@color_id
    group by a.depot_id,b.clothing_id
)bb on (aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id)
when matched then update set aa.ypwf_nums=isnull(aa.ypwf_nums,0)-bb.fh_nums;

--店铺+款色
merge into #data aa
using(
    select a.depot_id,d.id as clothing_id
    from u_smart_sty_quotadpt a(nolock) 
    inner join b_clothing d(nolock) on 1=1
    left join b_depot e(nolock) on a.depot_id=e.id
    where a.code=@code and a.io_type=-1
    and d.style_id=@style_id and d.color_id=@color_id
)bb on (aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id)
when not matched then insert(depot_id,clothing_id)
values(bb.depot_id,bb.clothing_id);

--库存
merge into #data aa
using(
    select a.depot_id,a.clothing_id,a.k_num,a.zt_num
    from view_b_stock a(nolock) 
    left join b_clothing d(nolock) on a.clothing_id=d.id
    left join b_depot e(nolock) on a.depot_id=e.id
    where d.style_id=@style_id and d.color_id=@color_id
)bb on (aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id)
when matched then update set aa.k_num=isnull(aa.k_num,0)+bb.k_num,aa.zt_num=isnull(aa.zt_num,0)+bb.zt_num;

IF OBJECT_ID(N'tempdb.dbo.#data1') IS NOT NULL DROP TABLE #data1;
select a.depot_id,b.size_id,isnull(ypwf_nums,0)+isnull(k_num,0)+isnull(zt_num,0) as nums
into #data1
from #data a inner join b_clothing b(nolock) on a.clothing_id=b.id

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[size_id]='''+LTRIM(a.[size_id])+
''' then [nums] else NULL end) as '+QUOTENAME(b.[sizeid]) 
FROM #data1 a INNER JOIN b_size b on a.size_id=b.id GROUP BY a.[size_id],b.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum([nums]) as '+QUOTENAME('1_total') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum([nums]) as '+QUOTENAME('1_total') 
END
--select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''bhxq_'' then [nums] else NULL end) as '+QUOTENAME('bhxq_total') 

SELECT @sql='
SELECT a.*,b.depotid,b.s_name as depotname,b.st_level
FROM(
    select [depot_id],
    '+@sql+' 
    from #data1 a
    group by [depot_id]
) a 
left join b_depot b(nolock) on a.depot_id=b.id
order by b.depotid asc;
'
EXEC(@sql)
");
            // Each cell is allocated-not-shipped plus on-hand plus in-transit. Example: allocated
            // 10, shipped 6, k_num 3 and zt_num 2 give 4 + 3 + 2 = 9. The script pivots these per
            // size with a [1_total] column, adds depot code, name and st_level, and orders the
            // rows by depot code.
            return db.Query(p, new { code, style_id, color_id });
        }
        #endregion
    }
}

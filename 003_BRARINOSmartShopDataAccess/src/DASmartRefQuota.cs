/*
 * Data access for an allocation bill kept in u_smart_ref_quota and its child tables. The child
 * tables hold style-color rows (quotastylec), receiving depots (quotadpt, io_type -1), allocation
 * lines per indent and clothing (quotasub), a saved indent order (quotaorder) and links to
 * generated u_quota bills (quotaref). Each method builds a T-SQL batch and runs it through the
 * caller's DbBase or DbFactory handle, binding values as named parameters. Identifiers and
 * IN-lists cannot be parameters, so they are spliced into the text after SafeName or SafeList. The
 * class keeps no state, so the caller decides the order of steps, for example running Calc before
 * the queries that read the rows it writes.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.SmartShop.DataAccess
{
    /// <summary>
    /// Has no fields; every method works only on the handle and arguments it is given, so
    /// connection and transaction scope come from the caller.
    /// </summary>
    public class DASmartRefQuota
    {
        /// <summary>
        /// Keeps only word characters, dots and square brackets, so a value like "db.[t1]" passes
        /// whole while spaces, quotes, semicolons and hyphens are stripped: "u_quota; drop" becomes
        /// "u_quotadrop". Null stays null. Used for table names, database names and the user-id
        /// suffix of permission tables, which are spliced into SQL text.
        /// </summary>
        private static string SafeName(string name)
        {
            return name == null ? null : Regex.Replace(name, @"[^\w\.\[\]]", "");
        }

        /// <summary>
        /// Keeps digits, commas, parentheses, whitespace and minus signs, so "(0,1,'x')" becomes
        /// "(0,1,)". Callers splice the result straight after "in", so the value must already carry
        /// its own parentheses, e.g. "(0,1)".
        /// </summary>
        private static string SafeList(string list)
        {
            return list == null ? null : Regex.Replace(list, @"[^\d,\(\)\s\-]", "");
        }

        #region 拉单据列表
        /// <summary>
        /// Builds one paged list query from the optional filters in p, appending one "and" clause
        /// per filter that is present, then hands the SQL and all parameter values to PageQuery.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db,DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sbWhere = new StringBuilder();
            sbWhere.AppendLine(@"SELECT 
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

FROM u_smart_ref_quota a 
");
            // "1=1" lets every optional filter below start with "and" whether or not an earlier
            // filter was added.
            sbWhere.AppendLine(" WHERE 1=1 ");
            //按状态
            if (p.CheckParameter("filter_states"))
            {
                sbWhere.AppendLine("and a.states=@filter_states");
            }
            //按制单人
            if (p.CheckParameter("filter_cr_user"))
            {
                // The filter flag only switches the clause on; the compared value is the caller's
                // own p.UserName bound as filter_username, so this restricts the list to bills
                // created by the current user.
                sbWhere.AppendLine("and a.cr_name = @filter_username");
            }
            //按日期
            if (p.CheckParameter("filter_date"))
            {
                //按制单日期
                if (p.Get("filter_date").Value == "0")
                {
                    sbWhere.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                //按审核日期
                if (p.Get("filter_date").Value == "1")
                {
                    sbWhere.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                //按确认日期
                if (p.Get("filter_date").Value == "2")
                {
                    sbWhere.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            //按配货店
            if (p.CheckParameter("filter_setdpt"))
            {
                // A bill matches when any of its quotasub lines passes the subquery text returned
                // by GetSetdpt, which is correlated on that line's setdepot_id; the
                // receiving-depot filter below works the same way on getdepot_id.
                sbWhere.AppendFormat(" and exists(select 1 from u_smart_ref_quotasub aa where aa.code=a.id and exists({0}))", p.GetSetdpt(1, "aa.setdepot_id"));
            }
            //按收货店
            if (p.CheckParameter("filter_getdpt"))
            {
                sbWhere.AppendFormat(" and exists(select 1 from u_smart_ref_quotasub aa where aa.code=a.id and exists({0}))", p.GetGetdpt(1, "aa.getdepot_id"));
            }
            //按年份季节大类小类
            if (p.CheckParameter("filter_style"))
            {
                // Style filtering goes through b_clothing, because quotasub lines carry only
                // clothing_id and the style comes from that row's style_id.
                sbWhere.AppendFormat(" and exists(select 1 from u_smart_ref_quotasub aa left join b_clothing bb (nolock) on aa.clothing_id=bb.id where aa.code=a.id and exists({0}))", p.GetStyle(1, "bb.style_id"));
            }
            //按任意字段
            if (p.CheckParameter("filter_search_text"))
            {
                // The search text is bound, not spliced, but it is still a LIKE pattern, so % or _
                // typed by the user act as wildcards in code or comment.
                sbWhere.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }
            pt.Sql = sbWhere.ToString();
            // Holds an ordering expression rather than a column name: newest created bills first.
            pt.PrimaryKey = "cr_date desc";
            // Every parameter is supplied even when its clause was not added; unused ones are
            // simply not referenced by the SQL.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
            });
        }
        #endregion

        #region 获取单据信息
        /// <summary>
        /// Returns the head row plus the allocating depot's code and name; the left join leaves
        /// those two null when the depot row is missing.
        /// </summary>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            string strSql = string.Format(@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname
from u_smart_ref_quota a
left join b_depot b on a.setdepot_id=b.id
where a.id=@id
");
            return db.Single(strSql, new
            {
                id = id
            });
        }
        #endregion

        #region 获取单据状态
        /// <summary>
        /// Works for any table with id and states columns, because the table name is spliced in
        /// after SafeName; returns the single states value for the given id.
        /// </summary>
        public DbObject GetBillStates(DbBase db,string tablename, string id)
        {
            string strSql = string.Format(@"
select [states] from {0} where id=@id; 
", SafeName(tablename));
            return db.Single(strSql, new
            {
                id = id
            });
        }
        #endregion

        #region 获取配货明细
        /// <summary>
        /// Returns at most one id of a line with nums &gt; 0 under this code, so an empty result
        /// means the bill has no positive allocation lines.
        /// </summary>
        public DbArray GetBillSubs(DbBase db, string tablename, string id)
        {
            string strSql = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
", SafeName(tablename));
            return db.Query(strSql, new
            {
                id = id
            });
        }
        #endregion

        #region 计算含款式颜色
        //需求单据查询及配货系数计算
        private DbArray QueryCalcIndentBills(DbFactory db,
            string setdepot_id, 
            string dtypes,
            string calc_begdate, 
            string calc_enddate)
        {
            string strSql = @"
";
            return db.Query(strSql, new
            {
                setdepot_id = setdepot_id,
                dtypes = dtypes,
                calc_begdate = calc_begdate,
                calc_enddate = calc_enddate,
            });
        }

        //计算款色数据
        public DbArray QueryStylec(DbFactory db, string id, 
            string setdepot_id,
            string d_types,
            string calc_begdate, 
            string calc_enddate)
        {
            #region sql
            // Two stages. First, #tmp collects confirmed indents (sure > 0) confirmed in the date
            // range, allocated from setdepot_id, of the listed d_types, whose receiving depot is a
            // quotadpt row of this bill. Then each style-color row of the bill is returned with
            // stock at the allocating depot (k_num, p_num), demand over #tmp (xq_nums), already
            // allocated (yp_nums) and unallocated wp_nums. For example, xq 10 with no allocation
            // gives 10 - 0 = 10. Dropping #tmp first lets the batch run again on the same session.
            string strSql = string.Format(@"
--获取需求单据
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
select i.id,i.code into #tmp
from u_indent i
where isnull(i.sure,0)>0 
and (i.sure_date between @calc_begdate and @calc_enddate)
and i.setdepot_id=@setdepot_id
and i.d_type in {0}
and exists (select 1 from u_smart_ref_quotadpt kk where kk.code=@id and kk.depot_id=i.depot_id and kk.io_type=-1);

--获取款色数据
select 
a.*,
b.styleid,
b.s_name as stylename,
b.st_year,
b.st_month,
b.st_dl,
b.st_xl,
b.st_type,
b.st_patern,
b.x_price,
b.image_url,
b.st_cloth,
b.st_dh_date,
c.colorid,
c.colorname,
d.k_num,
d.p_num,
e.xq_nums,
f.yp_nums,
isnull(e.xq_nums,0)-isnull(f.yp_nums,0) as wp_nums
from u_smart_ref_quotastylec a
left join b_style b on a.style_id=b.id
left join b_color c on a.color_id=c.id

left join 
(
    --目前库存 可配库存
    select bb.style_id,bb.color_id,sum(aa.k_num) as k_num,sum(aa.p_num) as p_num
    from view_b_stock aa left join b_clothing bb on aa.clothing_id=bb.id
    where aa.depot_id=@setdepot_id
    group by bb.style_id,bb.color_id
) d on(b.id=d.style_id and c.id=d.color_id)

left join 
(
    --需求数
    select bb.style_id,bb.color_id,sum(aa.nums) as xq_nums
    from u_indentsub aa 
    left join b_clothing bb on aa.clothing_id=bb.id
    where aa.code in(select t.id from #tmp t)
    group by bb.style_id,bb.color_id
) e on(b.id=e.style_id and c.id=e.color_id)

left join 
(
    --已配货数
    select bb.style_id,bb.color_id,sum(aa.quota_nums) as yp_nums
    from view_quotaref_ovnums aa 
    inner join #tmp tt on aa.indent_id=tt.id
    inner join b_clothing bb on aa.clothing_id=bb.id
    group by bb.style_id,bb.color_id
) f on(b.id=f.style_id and c.id=f.color_id)
where a.code=@id
order by b.styleid,c.showorder asc,C.COLORID ASC
", SafeList(d_types));
            #endregion
            // d_types is absent here because it was already spliced into the text through
            // SafeList.
            return db.Query(strSql, new
            {
                id = id,
                setdepot_id = setdepot_id,
                calc_begdate = calc_begdate,
                calc_enddate = calc_enddate,
            });
        }

        /// <summary>
        /// For one style and color, returns a long table of (typename, showorder, clothing_id,
        /// nums) rows that the caller can lay out per clothing.
        /// </summary>
        public DbArray QueryStyleCS2(DbFactory db, string id,string setdepot_id,string d_types,string calc_begdate,string calc_enddate,string style_id,string color_id)
        {
            #region sql
            // The inserts must stay in this order: the unallocated rows (showorder 3) read rows 1
            // and 2 already in #tmp2. For example, demand 5 and allocated 2 give 3. Row 3 is
            // driven by demand rows only, so a clothing with allocations but no demand gets no row
            // 3. Row 6 subtracts this bill's own quotasub quantities from allocatable stock, e.g.
            // p_num 8 with 3 already on the bill gives 5.
            string strSql = string.Format(@"
--获取需求单据
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
select i.id,i.code into #tmp
from u_indent i
where isnull(i.sure,0)>0 
and (i.sure_date between @calc_begdate and @calc_enddate)
and i.setdepot_id=@setdepot_id
and i.d_type in {0}
and exists (select 1 from u_smart_ref_quotadpt kk where kk.code=@id and kk.depot_id=i.depot_id and kk.io_type=-1);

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
left join b_clothing bb on aa.clothing_id=bb.id
where aa.code in(select t.id from #tmp t)
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--已配货数=实际配货数(未结案配货单数+参照已结案配货单的发货单数)
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'已配货数',
2,
aa.clothing_id,
sum(aa.quota_nums) as nums
from view_quotaref_ovnums aa inner join #tmp t on aa.indent_id=t.id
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
    from u_smart_ref_quotasub ss
    where ss.code=@id
    group by ss.clothing_id
) cc on cc.clothing_id=aa.clothing_id
where 
aa.depot_id=@setdepot_id
and bb.style_id=@style_id
and bb.color_id=@color_id

select * from #tmp2;
", SafeList(d_types));
            #endregion
            return db.Query(strSql, new
            {
                id = id,
                setdepot_id = setdepot_id,
                calc_begdate = calc_begdate,
                calc_enddate = calc_enddate,
                style_id=style_id,
                color_id = color_id,
            });
        }

        /// <summary>
        /// Deletes the bill's style-color rows that no quotasub line of the same bill points to
        /// through style_code, and returns the affected count. It shares its name with the DbBase
        /// overload further down, which deletes one chosen row instead.
        /// </summary>
        public int DelStylec(DbFactory db, string code)
        {
            return db.Execute(string.Format(@"

delete a from u_smart_ref_quotastylec a
where a.code=@code 
and not exists(
    select 1 from u_smart_ref_quotasub aa
    where aa.code=@code
    and aa.style_code=a.id
)

"), new
            {
                code = code
            });
        }

        /// <summary>
        /// Breaks one style-color down for one indent and one receiving depot, using the same long
        /// #tmp2 row layout as QueryStyleCS2 with more kinds of rows.
        /// </summary>
        public DbArray QueryStyleCS3(DbFactory db, string id, string setdepot_id, string depot_id, string style_id, string color_id, string indent_id, string retail_begdate, string retail_enddate)
        {
            #region sql
            // Rows 1 to 3 mirror QueryStyleCS2 but are scoped to the single indent_id. Rows 11 and
            // 14 trace sell lines back through u_sell.cz_id to u_quota and then through
            // u_quota.cz_id to the indent: 11 counts confirmed sells, 14 unconfirmed ones. Rows 12
            // and 13 subtract shipped quantities from demand and from allocated. Row 4 is this
            // bill's lines for the indent. Row 5 is confirmed retail sales at the depot in the
            // retail range. Row 8 adds stock (6) and in-transit (7), e.g. 4 + 3 = 7; it is driven
            // by row 6, so a clothing present only in transit gets no total. Showorder values do
            // not follow insert order, so each derived insert must run after the rows it reads.
            string strSql = string.Format(@"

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
left join b_clothing bb on aa.clothing_id=bb.id
where aa.code=@indent_id
and bb.style_id=@style_id
and bb.color_id=@color_id
group by aa.clothing_id

--已配货数
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'已配货数',
2,
aa.clothing_id,
sum(aa.quota_nums) as nums
from view_quotaref_ovnums aa
where aa.indent_id=@indent_id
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

--已发数量
insert into #tmp2(typename,showorder,clothing_id,nums)
select 
'已发数量',
11,
aa.clothing_id,
sum(aa.nums) as nums
from u_sellsub aa (nolock)
left join u_sell cc (nolock) on aa.code=cc.id
left join u_quota qq (nolock) on cc.cz_id=qq.id
left join u_indent ii (nolock) on qq.cz_id=ii.id
left join b_clothing bb (nolock) on aa.clothing_id=bb.id
where isnull(cc.sure,0)>0 
and ii.id=@indent_id
and cc.depot_id=@depot_id
and bb.style_id=@style_id
and bb.color_id=@color_id 
group by aa.clothing_id

--未发数量：需求数量-已发数量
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
left join u_quota qq (nolock) on cc.cz_id=qq.id
left join u_indent ii (nolock) on qq.cz_id=ii.id
left join b_clothing bb (nolock) on aa.clothing_id=bb.id
where isnull(cc.sure,0)=0 
and ii.id=@indent_id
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
from u_smart_ref_quotasub aa 
left join b_clothing bb on aa.clothing_id=bb.id
where 
aa.code=@id
and aa.cz_id=@indent_id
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
where 1=1 and aa.showorder=6

select * from #tmp2;
");
            #endregion
            return db.Query(strSql, new
            {
                id=id,
                setdepot_id = setdepot_id,
                depot_id=depot_id,
                style_id=style_id,
                color_id=color_id,
                indent_id=indent_id,
                retail_begdate=retail_begdate,
                retail_enddate=retail_enddate
            });
        }
        #endregion

        #region 自动配货
        /// <summary>
        /// 获取需求单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">配货id</param>
        /// <returns></returns>
        public DbArray GetIndentBillAutoQuota(DbFactory db, string id)
        {
            #region sq
            // One row per indent line that is listed in this bill's quotaorder and whose
            // clothing's style-color is a quotastylec row of the bill. The inner joins drop every
            // other indent and clothing. Only confirmed indents not yet ov_sure are kept. yp_nums
            // is computed per line and defaults to 0, and rows come back in the saved showorder of
            // the indents.
            string strSql = string.Format(@"
--获取需求单据
select 
a.id,
f.id as style_code, 
a.setdepot_id,
a.depot_id,
d.id as clothing_id,
isnull(c.nums,0) as xq_nums,
(
    --已配货数
    select isnull(sum(aa.quota_nums),0)
    from view_quotaref_ovnums aa
    where aa.indent_id=a.id and aa.clothing_id=c.clothing_id
) as yp_nums
from u_indentsub c 
left join u_indent a on c.code=a.id
left join b_depot b on b.id=a.depot_id
left join b_clothing d on d.id=c.clothing_id
inner join u_smart_ref_quotaorder e on(e.code=@id and a.id=e.cz_id)
inner join u_smart_ref_quotastylec f on(f.code=@id and d.style_id=f.style_id and d.color_id=f.color_id)
where isnull(a.sure,0)>0 and isnull(a.ov_sure,0)=0
order by e.showorder asc;
");
            #endregion
            return db.Query(strSql, new
            {
                id = id,
            });
        }

        /// <summary>
        /// 获取配出方目前库存
        /// </summary>
        /// <param name="db"></param>
        /// <param name="setdepot_id">配出方</param>
        /// <returns></returns>
        public DbArray GetSetdepotStockAutoQuota(DbFactory db, string id, string setdepot_id)
        {
            #region sql
            // Allocatable stock per clothing at the allocating depot, limited to the bill's
            // style-colors, with a missing p_num read as 0; paired with GetIndentBillAutoQuota it
            // gives supply against the per-line demand.
            string strSql = string.Format(@"
select 
d.id as clothing_id,
isnull(c.p_num,0) as p_num
from view_b_stock c 
left join b_clothing d on d.id=c.clothing_id
where c.depot_id=@setdepot_id
and exists(select 1 from u_smart_ref_quotastylec aa where aa.code=@id and aa.style_id=d.style_id and aa.color_id=d.color_id)
");
            #endregion
            return db.Query(strSql, new
            {
                id=id,
                setdepot_id = setdepot_id
            });
        }
        #endregion

        #region 计算配货
        public DbArray GetIndentBills(DbFactory db,
            string id,
            string setdepot_id,
            string d_types,
            string calc_begdate,
            string calc_enddate, string style_id, string color_id)
        {
            #region sql
            // Per indent, for one style-color: the d_type is mapped to a display name for codes 0
            // to 4, with an empty string otherwise. xpsums is the sum of price times quantity,
            // e.g. 2 lines of 3 at 50 give 300. yp_nums and bc_nums are subqueries with no isnull,
            // so they are null when nothing is allocated. Rows sort by d_type ascending, then
            // higher store level first, then earliest confirmation. sure_date is grouped on so
            // that it can appear in ORDER BY.
            string strSql = string.Format(@"
--获取需求单据
select 
a.id,
a.depot_id,
case a.d_type when 0 then '订货单' when 1 then '补货单' when 2 then '铺货单' when 3 then'代销单' when 4 then '买断单' else '' end as d_typename,
a.selltype,
a.code,
b.st_level,
b.depotid,
b.s_name as depotname,
sum(c.x_price*c.nums) as xpsums,
sum(c.nums) as xq_nums,
(
    --已配货数
    select sum(aa.quota_nums)
    from view_quotaref_ovnums aa inner join b_clothing bb on aa.clothing_id=bb.id
    where aa.indent_id=a.id and bb.style_id=@style_id and bb.color_id=@color_id
) as yp_nums,
(
    --本次配货数
    select sum(cc.nums)
    from u_smart_ref_quotasub cc 
    left join b_clothing bb on cc.clothing_id=bb.id
    where cc.code=@id and cc.cz_id=a.id and bb.style_id=@style_id and bb.color_id=@color_id
) as bc_nums
from u_indentsub c 
left join u_indent a on c.code=a.id
left join b_depot b on b.id=a.depot_id
left join b_clothing d on d.id=c.clothing_id
where 
d.style_id=@style_id and d.color_id=@color_id
and isnull(a.sure,0)>0 and isnull(a.ov_sure,0)=0
and (a.sure_date between @calc_begdate and @calc_enddate)
and a.setdepot_id=@setdepot_id
and a.d_type in {0}
and exists (
    select 1 
    from u_smart_ref_quotadpt kk 
    where kk.code=@id and kk.depot_id=a.depot_id and kk.io_type=-1
)
group by a.id,a.d_type,a.selltype,a.depot_id,a.code,a.sure_date,b.st_level,b.depotid,b.s_name
order by a.d_type asc,b.st_level desc,a.sure_date asc;
", SafeList(d_types));
            #endregion
            return db.Query(strSql, new
            {
                id = id,
                setdepot_id = setdepot_id,
                calc_begdate = calc_begdate,
                calc_enddate = calc_enddate,
                style_id = style_id,
                color_id = color_id
            });
        }
        #endregion

        #region 更新配货主表

        /// <summary>
        /// Writes to the generated u_quota bill, not to this module's own head table.
        /// </summary>
        public void UpdateQuotaMain(DbBase db, object data, string id)
        {
            db.Update("u_quota", data, new
            {
                id = id
            });
        }
        
        #endregion

        #region 保存单据
        public void UpdateBill(DbBase db, object data, string id)
        {
            // Updates the head row with the given id using the column values carried by data.
            db.Update("u_smart_ref_quota", data, new
            {
                id = id
            });
        }

        public void SaveBill(DbBase db, object data)
        {
            // Inserts a new head row; data must supply its own id and columns, since nothing here
            // generates them.
            db.Insert("u_smart_ref_quota", data);
        }
        #endregion

        #region 设置条件
        /// <summary>
        /// 查询权限配货店
        /// </summary>
        /// <returns></returns>
        public DbArray GetSelectSetdpts(DbBase db,string powerdb,string userid,string username)
        {
            // The permission table name is composed from the database name and a user-id suffix:
            // powerdb "p" and userid "15" read p.dbo.power_setdpt15. Only rows with access = 1 and
            // selection = 1 are returned.
            string strSql = string.Format(@"
select power.id as depot_id from {0}.dbo.power_setdpt{1} as power 
where power.access = 1 and power.selection=1
", SafeName(powerdb), SafeName(userid), username);
            return db.Query(strSql);
        }

        /// <summary>
        /// 查询权限收货店
        /// </summary>
        /// <returns></returns>
        public DbArray GetSelectGetdpts(DbBase db, string powerdb, string userid, string username)
        {
            // Same pattern as the allocating-depot query, against the user's power_getdpt table.
            string strSql = string.Format(@"
select power.id as depot_id from {0}.dbo.power_getdpt{1} as power 
where power.access = 1 and power.selection=1
", SafeName(powerdb), SafeName(userid), username);
            return db.Query(strSql);
        }

        /// <summary>
        /// 查询权限款色
        /// </summary>
        /// <returns></returns>
        public DbArray GetSelectStyles(DbBase db, string powerdb, string userid, string username)
        {
            // Same pattern again, returning the selected style ids from the user's power_sty
            // table.
            string strSql = string.Format(@"
select power.id as style_id from {0}.dbo.power_sty{1} as power 
where power.access = 1 and power.selection=1
", SafeName(powerdb), SafeName(userid), username);
            return db.Query(strSql);
        }

        /// <summary>
        /// 删除权限外的收货店
        /// </summary>
        /// <param name="db"></param>
        public void DelSelectDpts(DbBase db,string id, string powerdb, string userid, string username)
        {
            // Deletes this bill's receiving-depot rows (io_type -1) whose depot_id appears among
            // the selected rows of the user's power_getdpt table.
            string strSql = string.Format(@"
delete from u_smart_ref_quotadpt
where code=@id and io_type=-1 and depot_id in(
    select power.id as style_id from {0}.dbo.power_getdpt{1} as power 
    where power.access = 1 and power.selection=1
)
", SafeName(powerdb), SafeName(userid), username);
            db.Execute(strSql, new
            {
                id=id
            });
        } 
        #endregion

        #region 计算款色
        /// <summary>
        /// 计算款颜色操作
        /// </summary>
        /// <param name="db"></param>
        public void Calc(DbFactory db, string powerdb, string userid,string id, string setdepot_id)
        {
            // The first statement clears all receiving depots of the bill, so the following merge
            // finds no matches and inserts one row per selected permitted depot, with ids from
            // dbo.func_newid. The second merge makes the style-color rows equal to the selected
            // permitted styles crossed with their colors whose total allocatable stock at the
            // allocating depot is above 0. Missing pairs are inserted. Pairs no longer in that set
            // are deleted, while surviving rows keep their ids, so quotasub.style_code still
            // points at them.
            string strSql = string.Format(@"
DELETE FROM u_smart_ref_quotadpt WHERE CODE=@id AND io_type=-1;

--收货地
merge into u_smart_ref_quotadpt as t
using
(
    select power.id as depot_id from {0}.dbo.power_getdpt{1} as power 
    where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.depot_id=t.depot_id and t.io_type=-1)
when not matched then insert(id,code,io_type,depot_id)
values(dbo.func_newid(),@id,-1,s.depot_id);

--款式颜色
merge into u_smart_ref_quotastylec as t
using
(
    select power.id as style_id,
    b.color_id
    from {0}.dbo.power_sty{1} as power 
    INNER join b_stylesubc b on power.id=b.style_id
    INNER JOIN
    (
	    SELECT bb.style_id,bb.color_id,
	    SUM(aa.p_num)as p_num
	    FROM view_b_stock aa 
	    INNER JOIN b_clothing bb on aa.clothing_id=bb.id
	    WHERE aa.depot_id=@setdepot_id
	    GROUP BY bb.style_id,bb.color_id
	    HAVING SUM(aa.p_num)>0
    ) c on(power.id=c.style_id and b.color_id=c.color_id)
    where power.access = 1 and power.selection=1
) as s on(t.code=@id and s.style_id=t.style_id and s.color_id=t.color_id)
when not matched by target then insert(id,code,style_id,color_id)values(dbo.func_newid(),@id,s.style_id,s.color_id)
when not matched by source and t.code=@id then delete;
",SafeName(powerdb),SafeName(userid));
            db.Execute(strSql, new
            {
                id=id,
                setdepot_id=setdepot_id
            });
        }

        /// <summary>
        /// Deletes one style-color row and this bill's lines that reference it through style_code.
        /// </summary>
        public int DelStylec(DbBase db,string code,string stylec_id)
        {
            return db.Execute(@"
delete from u_smart_ref_quotastylec where id=@stylec_id;
delete from u_smart_ref_quotasub where code=@code and style_code=@stylec_id
", new
            {
                code = code,
                stylec_id = stylec_id
            });
        }

        #endregion

        #region 单据配货明细
        /// <summary>
        /// 清除非配出方
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="setdepot_id"></param>
        public int DelSub1(DbFactory db,string code,string setdepot_id)
        {
            // Deletes lines whose source indent is now allocated from another depot. Lines whose
            // cz_id finds no indent get a null setdepot_id, and "<>" is then not true, so those
            // lines stay.
            return db.Execute(string.Format(@"

delete from u_smart_ref_quotasub
where code=@code 
and cz_id in
(
    select bb.id
    from u_smart_ref_quotasub aa left join u_indent bb on aa.cz_id=bb.id
    where aa.code=@code and bb.setdepot_id<>@setdepot_id
)
"), new
            {
                code = code,
                setdepot_id = setdepot_id
            });
        }

        public int DelSub3(DbFactory db, string code)
        {
            // Deletes lines whose indent's receiving depot is no longer a quotadpt row of the
            // bill; run after the depot list changes, e.g. after Calc or DelSelectDpts.
            return db.Execute(string.Format(@"

delete from u_smart_ref_quotasub
where code=@code 
and cz_id in
(
    select bb.id
    from u_smart_ref_quotasub aa left join u_indent bb on aa.cz_id=bb.id
    where aa.code=@code and bb.depot_id not in(select cc.depot_id from u_smart_ref_quotadpt cc where cc.code=@code and cc.io_type=-1)
)
"), new
            {
                code = code,
            });
        }

        public int DelSub4(DbFactory db, string code)
        {
            // Deletes lines whose style_code no longer names a style-color row of the bill, such
            // as rows removed by the merge in Calc.
            return db.Execute(string.Format(@"

delete from u_smart_ref_quotasub
where code=@code 
and style_code not in
(
    select aa.id
    from u_smart_ref_quotastylec aa
    where aa.code=@code
)
"), new
            {
                code = code
            });
        }

        /// <summary>
        /// 清除非指定单据类型
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="d_types"></param>
        public int DelSub2(DbFactory db, string code, string d_types)
        {
            // Deletes lines whose indent's d_type is outside the list; the list is spliced in
            // after SafeList, e.g. "(0,1)".
            return db.Execute(string.Format(@"

delete from u_smart_ref_quotasub
where code=@code 
and cz_id in
(
    select bb.id
    from u_smart_ref_quotasub aa left join u_indent bb on aa.cz_id=bb.id
    where aa.code=@code and bb.d_type not in {0}
)
",SafeList(d_types)), new
            {
                code = code,
                d_types = d_types
            });
        }
        /// <summary>
        /// 获取款式颜色尺码数据
        /// </summary>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyleSizes(DbBase db, string style_id)
        {
            // Sizes of one style in their display showorder.
            string strSql = @"
select 
b.id as size_id,
b.sizeid,
b.sizename
from b_stylesubs a left join b_size b on a.size_id=b.id
where a.style_id=@style_id
order by b.showorder asc
";
            return db.Query(strSql, new
            {
                style_id = style_id
            });
        }
        public DbArray GetStyleColors(DbBase db, string style_id)
        {
            // Colors of one style, by showorder and then color code.
            string strSql = @"
select 
b.id as color_id,
b.colorid,
b.colorname
from b_stylesubc a left join b_color b on a.color_id=b.id
where a.style_id=@style_id
order by b.showorder,b.colorid asc
";
            return db.Query(strSql, new
            {
                style_id = style_id
            });
        }
        public DbArray GetStyleClothings(DbBase db, string style_id)
        {
            // Every clothing of a style with its color and size ids, which maps a (color, size)
            // cell to the clothing_id stored on lines.
            string strSql = @"
select 
a.id as clothing_id,
a.style_id,
a.color_id,
a.size_id
from b_clothing a 
where a.style_id=@style_id;
";
            return db.Query(strSql, new
            {
                style_id = style_id
            });
        }

        public void DelSub(DbFactory db,string code,string cz_id, string setdepot_id, string getdepot_id, string clothing_id)
        {

            // Deletes by the full key of a line (bill, indent, allocating depot, receiving depot,
            // clothing), so at most the lines of that exact combination go; InsertSub can then
            // write the new value.
            db.Execute(@"
delete from u_smart_ref_quotasub 
where code=@code 
and cz_id=@cz_id
and setdepot_id=@setdepot_id 
and getdepot_id=@getdepot_id 
and clothing_id=@clothing_id"
            , new
            {
                code=code,
                cz_id=cz_id,
                setdepot_id = setdepot_id,
                getdepot_id = getdepot_id,
                clothing_id = clothing_id
            });
        }
        public void InsertSub(DbBase db, object data)
        {
            db.Insert("u_smart_ref_quotasub", data);
        }
        #endregion

        #region 删除单据
        public int DelBill(DbBase db,string id)
        {
            // Removes the head and its style-color, depot, line and quotaref rows in one batch,
            // all keyed by the bill id.
            return db.Execute(@"
delete from u_smart_ref_quota where id=@id;
delete from u_smart_ref_quotastylec where code=@id;
delete from u_smart_ref_quotadpt where code=@id;
delete from u_smart_ref_quotasub where code=@id;
delete from u_smart_ref_quotaref where code=@id;
", new
            {
                id = id
            });
        }
        #endregion

        #region 修改单据
        public int Edit(DbBase db, object values, object where)
        {
            // Unlike UpdateBill, the where object is passed through as given, so its members
            // decide which head rows change.
            return db.Update("u_smart_ref_quota", values, where);
        }
        #endregion

        #region 配货单生成
        /// <summary>
        /// 配货单生成
        /// </summary>
        /// <returns></returns>
        public void createQuota(DbBase db, string sql, object data)
        {
            // Runs whatever SQL text and parameter object the caller built, without change.
            db.Execute(sql, data);
        }
        #endregion

        #region 更新配货单
        public DbObject GetQuotaBill(DbBase db,string id)
        {
            // Reads the totals of one generated u_quota bill.
            string strSql = @"
select 
a.znums,
a.spsums,
a.spsums
from u_quota a
where a.id=@id;
";
            return db.Single(strSql, new
            {
                id = id
            });
        }
        public DbObject GetClothingWPSL(DbBase db, string code, string clothing_id)
        {
            // Unallocated quantity of one clothing on one indent: demand minus everything already
            // allocated against it, e.g. 8 - 3 = 5, with no allocation read as 0.
            string strSql = string.Format(@"
--获取未配数量
select
isnull(c.nums,0)-isnull(d.nums,0) as nums
from u_indentsub c
left join
(
    SELECT
    cc.clothing_id,sum(cc.quota_nums) as nums
    FROM view_quotaref_ovnums cc
    WHERE cc.indent_id=@code and cc.clothing_id=@clothing_id
    group by cc.clothing_id
)d on(c.clothing_id=d.clothing_id)
where c.code=@code
and c.clothing_id=@clothing_id
");
            return db.Single(strSql, new
            {
                code = code,
                clothing_id = clothing_id
            });
        }
        public DbObject GetClothingKDSL(DbBase db, string code, string setdepot_id, string clothing_id)
        {
            // Remaining allocatable for one clothing: allocatable stock at the allocating depot
            // minus this bill's lines for it across all indents. The query starts from b_clothing,
            // so a row comes back even with no stock, and the result can be negative, e.g. 0 - 4 =
            // -4.
            string strSql = string.Format(@"
--获取剩余可配
SELECT
isnull(c.p_num,0)-isnull(f.nums,0) as nums
FROM dbo.b_clothing a 
LEFT JOIN view_b_stock c ON (c.depot_id=@setdepot_id AND c.clothing_id=a.id)
left join (
    select setdepot_id,clothing_id,sum(aa.nums) as nums
    from u_smart_ref_quotasub aa 
    where aa.code=@code 
    and aa.clothing_id=@clothing_id
    group by aa.setdepot_id,aa.clothing_id
) as f on (a.id=f.clothing_id)
WHERE a.id=@clothing_id;
");
            return db.Single(strSql, new
            {
                code = code,
                setdepot_id = setdepot_id,
                clothing_id = clothing_id
            });
        }
        public DbObject GetClothingDRSL(DbBase db, string code, string cz_id, string setdepot_id, string getdepot_id, string clothing_id)
        {
            // The current quantity of the single line with this full key.
            string strSql = string.Format(@"
--获取本次配货
select aa.setdepot_id,aa.clothing_id,isnull(aa.nums,0) as nums
from u_smart_ref_quotasub aa 
where aa.code=@code 
and aa.cz_id=@cz_id
and aa.setdepot_id=@setdepot_id
and aa.getdepot_id=@getdepot_id
and aa.clothing_id=@clothing_id

");
            return db.Single(strSql, new
            {
                code = code,
                cz_id=cz_id,
                setdepot_id = setdepot_id,
                getdepot_id = getdepot_id,
                clothing_id = clothing_id
            });
        }
        public void InsertRef(DbBase db, object data)
        {
            // Records one link between the bill and a generated u_quota.
            db.Insert("u_smart_ref_quotaref", data);
        }
        public void UpdateRef(DbBase db, object values, object where)
        {
            db.Update("u_smart_ref_quotaref", values, where);
        }
        #endregion

        #region 配货详情
        public DbArray GetQuotaBills(DbFactory db,string id)
        {
            #region sql
            // Each generated u_quota linked through quotaref, with depot and merchant names and
            // the message fields from the link row. Rows sort by the saved indent order; bills
            // whose indent is not in quotaorder get a null showorder, which SQL Server places
            // first in ascending order.
            string strSql = @"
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
from u_smart_ref_quotaref a
inner join u_quota b on a.quota_id=b.id
left join b_depot c on b.setdepot_id=c.id
left join b_depot d on b.depot_id=d.id
left join b_merchant e on b.setmerchant_id=e.id
left join b_merchant f on b.merchant_id=f.id
left join u_smart_ref_quotaorder o on(o.code=@id and o.cz_id=b.cz_id)
where a.code=@id
order by o.showorder asc;
";
            #endregion
            return db.Query(strSql, new
            {
                id =id
            });
        }
        public DbArray GetQuotaStyle(DbFactory db,string id)
        {
            #region sql
            // Style rows of a generated u_quota, with spsums computed on the fly, e.g. s_price 120
            // × nums 3 = 360.
            string strSql = @"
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
            #endregion
            return db.Query(strSql, new
            {
                id = id,
            });
        }
        public DbObject GetQuotaStyleSingle(DbFactory db,string style_code)
        {
            #region sql
            // Quantity and amount of one u_quotastyle row, looked up by its own id.
            string strSql = @"
select
a.nums,
a.s_price*a.nums as spsums
from u_quotastyle a
where a.id=@style_code
";
            #endregion
            return db.Single(strSql, new
            {
                style_code = style_code
            });
        }
        public DbArray GetQuotaSub(DbFactory db,string id,string style_code)
        {
            #region sql
            // Clothing quantities under one style row of a generated bill.
            string strSql = @"
select 
a.clothing_id,
a.nums
from u_quotasub a
where a.code=@id and a.style_code=@style_code;
";
            #endregion
            return db.Query(strSql, new
            {
                id = id,
                style_code = style_code
            });
        }
        public int DelQuotaStyle(DbBase db,string id,string style_code)
        {
            // Deletes the lines of one style first and then the style row, both inside one batch.
            return db.Execute(@"
delete from u_quotasub where code=@id and style_code=@style_code;
delete from u_quotastyle where id=@style_code;
", new
            {
                id=id,
                style_code=style_code
            });
        }
        public int DelQuota(DbBase db,string id)
        {
            // Deletes child rows before the head: lines, then styles, then the u_quota row itself.
            return db.Execute(@"
delete from u_quotasub where code=@id;
delete from u_quotastyle where code=@id;
delete from u_quota where id=@id;
", new
            {
                id = id
            });
        }
        #endregion

        #region 导出配货明细
        public DbArray GetDetail(DbFactory db,string id)
        {
            // Pivots the bill's lines into one row per allocating depot, receiving depot, style
            // and color, with one column per size. The first query flattens lines with names and
            // size_id into #tmp. The second builds "sum(case when size_id='…' then nums else 0
            // end) as [sizeid]" for each distinct size in size showorder, using QUOTENAME for the
            // column name, and joins them with commas. EXEC then adds a sums column. For example,
            // 2 of S and 3 of M give S = 2, M = 3, sums = 5. The column set depends on the sizes
            // present, so the result shape varies between bills.
            string strSql = @"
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
from u_smart_ref_quotasub a 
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
            return db.Query(strSql,new
            {
                id=id
            });
        }

        public DbArray ExquteQuery(DbFactory db,string sql)
        {
            // Runs caller-built SQL with an empty parameter object, so the text must carry every
            // value it needs.
            return db.Query(sql, new { });
        }
        #endregion

        #region 需求单据配货处理
        /// <summary>
        /// 获取需求单据配货系数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="calc_begdate"></param>
        /// <param name="calc_enddate"></param>
        /// <returns></returns>
        public DbArray GetIndentQuota(DbFactory db,string id,string setdepot_id,string d_types, string calc_begdate, string calc_enddate)
        {
            // #tmp holds each distinct confirmed, not ov_sure indent in the date range, from the
            // allocating depot, of the listed types, for a listed receiving depot, that has at
            // least one line in the bill's style-colors. For each one the query returns this
            // bill's allocated quantity (bc_nums), demand (xq_nums) and already-allocated quantity
            // (yp_nums), both limited to those style-colors. Indents with no demand are dropped.
            // Store level order comes from u_smart_dpt_level, matched by level name.
            var sbSql = new StringBuilder();
            sbSql.AppendLine(string.Format(@"--获取需求单据
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
SELECT DISTINCT i.id,i.code
INTO #tmp
FROM dbo.u_indent i (NOLOCK)
LEFT JOIN dbo.u_indentsub AS ss (NOLOCK) ON i.id = ss.code
LEFT JOIN b_clothing CLO (NOLOCK) ON ss.clothing_id = CLO.id
WHERE ISNULL(i.sure, 0) > 0
AND ISNULL(i.ov_sure, 0) = 0
AND (i.sure_date BETWEEN @calc_begdate and @calc_enddate)
AND i.setdepot_id = @setdepot_id
AND i.d_type IN {0}
AND EXISTS (SELECT 1 FROM dbo.u_smart_ref_quotadpt AS kk WHERE kk.code = @id AND kk.depot_id = i.depot_id AND kk.io_type = -1)
AND EXISTS (SELECT 1 FROM dbo.u_smart_ref_quotastylec AS kk WHERE kk.code = @id AND kk.style_id = CLO.style_id AND kk.color_id = CLO.color_id);

SELECT t1.cz_id,t1.code,t1.d_typename,t1.setdepotid,t1.setdepotname,t1.getdepotid,
	   t1.getdepotname,t1.st_level,t1.xq_nums,t1.yp_nums,t1.bc_nums,t1.sure_date,t1.d_type
FROM (
    SELECT a.cz_id,b.code,b.sure_date,b.d_type,
	 	   CASE b.d_type WHEN 0 THEN '订货单' WHEN 1 THEN '补货单' WHEN 2 THEN '铺货单' WHEN 3 THEN '代销单' WHEN 4 THEN '买断单' ELSE '' END AS d_typename,
	 	   c.depotid AS setdepotid,
	 	   c.s_name AS setdepotname,
           d.depotid AS getdepotid,
	 	   d.s_name AS getdepotname,
	 	   d.st_level,
	 	   e.showorder,
	 	   --本次配货
	 	   (SELECT SUM(aa.nums) FROM dbo.u_smart_ref_quotasub AS aa WHERE aa.code = @id AND aa.cz_id = a.cz_id GROUP BY aa.code, aa.cz_id) AS bc_nums,
            --需求数
           (
	 	       SELECT SUM(aa.nums) 
	 	       FROM dbo.u_indentsub AS aa 
	 	       LEFT JOIN dbo.u_indent AS cc ON aa.code = cc.id
               LEFT JOIN dbo.b_clothing AS bb ON aa.clothing_id = bb.id
               WHERE ISNULL(cc.sure, 0) > 0
               AND cc.id = a.cz_id
               AND EXISTS (SELECT TOP 1 1 FROM dbo.u_smart_ref_quotastylec AS cc WHERE cc.code = @id AND cc.style_id = bb.style_id AND cc.color_id = bb.color_id)
           ) AS xq_nums,
	 	   --已配货数
	 	   (      
               SELECT SUM(aa.quota_nums)
               FROM dbo.view_quotaref_ovnums AS aa
               INNER JOIN dbo.b_clothing AS bb ON aa.clothing_id = bb.id
               WHERE aa.indent_id = a.cz_id
               AND EXISTS (SELECT TOP 1 1 FROM dbo.u_smart_ref_quotastylec AS cc WHERE cc.code = @id AND cc.style_id = bb.style_id AND cc.color_id = bb.color_id)
           ) AS yp_nums
      FROM (
		  SELECT a.id AS cz_id 
		  FROM #tmp AS a
	  ) AS a
      LEFT JOIN dbo.u_indent AS b ON a.cz_id = b.id
      LEFT JOIN dbo.b_depot AS c ON b.setdepot_id = c.id
      LEFT JOIN dbo.b_depot AS d ON b.depot_id = d.id
      LEFT JOIN dbo.u_smart_dpt_level AS e (NOLOCK) ON d.st_level = e.name
) AS t1
LEFT JOIN dbo.u_smart_ref_quotaorder AS t2 ON (t2.code = @id AND t1.cz_id = t2.cz_id)
WHERE ISNULL(t1.xq_nums, 0) > 0", SafeList(d_types)));
            // The ORDER BY depends on the bill's state. If positive lines exist for indents
            // missing from quotaorder, the saved order is ignored and rows sort by store level
            // alone. Otherwise they sort by saved order, then d_type, then store level, then
            // latest confirmation first. The value 999999 pushes unranked rows last: saved orders
            // 1 and 2 plus one unsaved indent come back as 1, 2, unsaved.
            var data = QueryIndentQuotaNoOrder(db, id);
            if (data.Count > 0)
            {
                sbSql.AppendLine("ORDER BY ISNULL(t1.showorder, 999999);");
            }
            else
            {
                sbSql.AppendLine(string.Format(@"ORDER BY ISNULL(t2.showorder, 999999),t1.d_type,ISNULL(t1.showorder, 999999),t1.sure_date DESC;"));
            }
            return db.Query(sbSql.ToString(), new
            {
                id=id,
                setdepot_id = setdepot_id,
                calc_begdate = calc_begdate,
                calc_enddate = calc_enddate,
            });
        }

        /// <summary>
        /// 判断是否有排序单据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray QueryIndentQuotaNoOrder(DbFactory db, string id)
        {
            // Returns positive lines of the bill whose indent has no quotaorder row;
            // GetIndentQuota only looks at how many rows come back.
            string strSql = @"
select a.id
from u_smart_ref_quotasub a
where 
a.code=@id and a.nums>0
and a.cz_id not in(
    select aa.cz_id from
    u_smart_ref_quotaorder aa
    where aa.code=@id
)
";
            return db.Query(strSql, new
            {
                id = id
            });
        }

        /// <summary>
        /// 获取需求单据配货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="cz_id"></param>
        /// <returns></returns>
        public DbArray GetIndentQuotaDetail(DbFactory db, string id, string cz_id)
        {
            // Same size pivot as GetDetail, limited to the lines of one indent (cz_id).
            string strSql = @"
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
from u_smart_ref_quotasub a 
left join b_clothing b on a.clothing_id=b.id
left join b_depot c on a.setdepot_id=c.id
left join b_depot d on a.getdepot_id=d.id
left join b_style e on b.style_id=e.id
left join b_color f on b.color_id=f.id
WHERE a.code=@id and a.cz_id=@cz_id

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
            return db.Query(strSql, new
            {
                id = id,
                cz_id=cz_id
            });
        }

        /// <summary>
        /// 获取渠道级别排序信息
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetLevelRankInfo(DbFactory db)
        {
            var sbSql = new StringBuilder();
            // Copies the lookup rows of one fixed code into u_smart_dpt_level, matching by id and
            // inserting only new ids, so existing rows are left unchanged. It then returns the
            // whole table sorted by lookid. This table supplies the level showorder that
            // GetIndentQuota sorts by.
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
SELECT a.id,a.lookid,a.name,a.showorder
INTO #temp_data
FROM dbo.b_looksub AS a
WHERE code = '2007'

MERGE dbo.u_smart_dpt_level AS aa
USING
(
	SELECT id,lookid,name,showorder 
    FROM #temp_data
) AS bb ON bb.id = aa.id
WHEN NOT MATCHED THEN INSERT(id,lookid,name,showorder)
VALUES(bb.id,bb.lookid,bb.name,bb.showorder);

SELECT * FROM dbo.u_smart_dpt_level ORDER BY lookid");
            return db.Query(sbSql.ToString(), new { });
        }
        #endregion
    }
}

/*
 * Reads and writes merchant certificate bills: a header row in u_certmch with detail rows in
 * u_certsub linked by u_certsub.code = u_certmch.id. It also builds depot stock and profit reports
 * from per-month detail-account tables. Every method casts the incoming DbBase to DbFactory and
 * runs one statement or one batch. Rows are always removed details first, then header, and the
 * guards check_chksure and CheckDjCertSure throw ResultException to stop a caller before it goes
 * on. Database and table names that cannot be bound as parameters go through QuoteName or
 * QuoteObjectName before they are formatted into SQL.
 */
using System;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    public partial class DAMerchantCert
    {
        #region 往来单位基础增删改查操作
        /// <summary>
        /// Inserts the mapped object as a new u_certmch header row. Detail rows are added
        /// separately.
        /// </summary>
        public void add(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_certmch", data);
        }
        /// <summary>
        /// Updates the header whose id matches. Only the columns carried by data are written.
        /// </summary>
        public void edit(DbBase db, object data, string id)
        {
            ((DbFactory)db).Update("u_certmch", data, new { id });
        }
        /// <summary>
        /// Deletes the detail rows first (their code holds the header id), then the header, so no
        /// detail rows are left pointing at a removed bill.
        /// </summary>
        public void del(DbBase db, string id)
        {
            ((DbFactory)db).Delete("u_certsub", new { code = id });
            ((DbFactory)db).Delete("u_certmch", new { id });
        }

        /// <summary>
        /// Builds a paged list of bills of one d_type, joined to their merchant. Optional filters
        /// are appended as SQL fragments, and all parameters are bound in one object at the end.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pg, CloudParamEntity p, int dtype)
        {
            // The builder is used here for plain line appends and for the merchant permission
            // clause added further down.
            SqlBuilderEntity s_ = new SqlBuilderEntity((DbFactory)db);
            s_.AppendLine("SELECT a.*,b.merchantid,b.s_name AS merchant_name,");
            // Only one of wssums and wfsums is non-null per row. For yssums 500 and yfsums 200,
            // wssums is 300 and wfsums is null. When the two are equal, wfsums is 0.
            s_.AppendLine("	wssums = CASE WHEN isnull(a.yssums,0)>ISNULL(a.yfsums,0) THEN ISNULL(a.yssums,0)-ISNULL(a.yfsums,0) END,");
            s_.AppendLine("	wfsums = CASE WHEN ISNULL(a.yssums,0)<=ISNULL(a.yfsums,0) THEN ISNULL(a.yfsums,0)-ISNULL(a.yssums,0) END");
            s_.AppendLine("FROM u_certmch a");
            s_.AppendLine("INNER JOIN dbo.b_merchant b ON a.merchant_id=b.id ");
            // The inner join drops any bill whose merchant_id has no b_merchant row.
            s_.AppendLine("WHERE a.d_type=@dtype");

            // With system parameter P1010007 off, menu 1081007 lists only merchants that are their
            // own parent (id = parentid).
            if (p.SystemParams.GetBoolean("P1010007") == false)//网络化设定。默认不开启
            {
                if (p.MenuId == 1081007)
                {
                    s_.AppendLine(" and b.id = b.parentid");
                }
            }

            // A chain-store user on menu 3001082 sees only the child merchants under @parentid,
            // excluding the parent itself.
            if (p.UserType == EnumUserType.连锁店)
            {
                 if (p.MenuId == 3001082)
                {
                        s_.AppendLine(" and b.parentid=@parentid and b.id <> b.parentid");
                }
            }



            // filter_states is compared as an integer; it is converted with ToInt32 when the
            // parameters are bound.
            if (p.CheckParameter("filter_states"))
            {
                s_.AppendLine(" and a.states=@filter_states");
            }

            // filter_date picks which date column the begin and end range applies to: 0 is crdate,
            // 1 is chk_date, 2 is sure_date. Any other value adds no date condition.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s_.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s_.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s_.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            // Menu 3001034 adds the same child-merchant restriction as the chain-store branch,
            // whatever the user type. Both can append it, which only repeats an identical
            // condition.
            if (p.MenuId == 3001034)
            {
                s_.AppendLine(" and b.id <> b.parentid and b.parentid = @parentid");
            }

            // The merchant permission clause is always added, either through the builder's
            // SetPowerMerchant or as an EXISTS over the subquery GetMerchant returns for
            // a.merchant_id.
            if (p.byCheckMerchant)
            {
                s_.SetPowerMerchant(p, "a.merchant_id");
            }
            else
            {
                s_.Sql.AppendFormat(" and exists({0})", p.GetMerchant(0, "a.merchant_id"));
            }

            //根据制单人过滤
            if (p.CheckParameter("filter_cr_user"))
            {
                // The creator filter matches cr_name against the current user's name, not against
                // an id.
                s_.AppendLine(" and a.cr_name = @username");
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // The search text is matched as a substring against merchant code, merchant name,
                // bill code, bill and comment. It is bound as a parameter and wrapped with '%' in
                // SQL.
                s_.AppendLine(" and (b.merchantid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' \r\n" +
                                            "or a.code like '%'+@filter_search_text+'%'\r\n" +
                                             "or a.bill like '%'+@filter_search_text+'%'\r\n" +
                                              "or a.comment like '%'+@filter_search_text+'%')");
            }



            pg.Sql = s_.ToSql();
            // The paging ordering is newest crdate first, with code as a tie-breaker.
            pg.PrimaryKey = "crdate desc,code";

            // Every parameter is bound even when its filter was not added. Unused ones are simply
            // ignored by the SQL.
            return ((DbFactory)db).PageQuery(pg, new
            {
                dtype,
                parentid = p.Parent_Id,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                username=p.UserName//根据制单人过滤
            });
        }
        #endregion 往来单位基础增删改查操作

        #region 审核
        /// <summary>
        /// 获取状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject check_status(DbBase db, string id)
        {
            // Returns the whole header row. Callers read the status columns from it.
            string sql = "select * from dbo.u_certmch where id=@id";
            return ((DbFactory)db).Single(sql, new {id});
        }

        /// <summary>
        /// 检查单据是否录入单据明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, string id)
        {
            // Approval is refused unless at least one detail row exists for this bill.
            if (! ((DbFactory)db).ExistsSql("select top 1 1 from dbo.u_certsub where code=@id",new{id}))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        /// <summary>
        /// 状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void edit_status(DbBase db, object data, object where)
        {
            ((DbFactory)db).Update("dbo.u_certmch", data, where);
        }
        #endregion

        #region 单据生成草料、胶首
        /// <summary>
        /// Clears depot_id on every detail row of the bill given by id.
        /// </summary>
        public void clearSubDepot(DbBase db, string id)
        {
            ((DbFactory)db).Execute("update u_certsub set depot_id = null where code = @id", new { id });
        }
        /// <summary>
        /// Returns one row per detail line, combined with its header and merchant fields. The joins
        /// are inner, so a bill with no details, or with an unknown merchant, returns nothing.
        /// </summary>
        public object GetMerchantCertSub(DbBase db, string bill_id)
        {
            string sql = @"SELECT  t_m.code ,
                                    t_mc.merchantid ,
                                    t_mc.s_name merchantname ,
                                    t_m.set_fktype ,
                                    CAST(t_m.set_date AS DATE) set_date ,
                                    t_m.comment m_comment ,
                                    t_sub.boxid ,
                                    t_sub.st_km_code ,
                                    t_sub.st_km_name ,
                                    t_sub.st_zy ,
                                    t_sub.yfsums ,
                                    t_sub.yssums ,
                                    t_sub.comment sub_comment
                            FROM    dbo.u_certmch t_m ,
                                    dbo.u_certsub t_sub ,
                                    dbo.b_merchant t_mc
                            WHERE   t_m.id = t_sub.code
                                    AND t_m.merchant_id = t_mc.id
                                    AND t_m.id = @bill_id";
            return ((DbFactory)db).Query(sql, new { bill_id });
        }

        /// <summary>
        /// Wraps an identifier in square brackets and doubles any closing bracket inside it. For
        /// example, a]b becomes [a]]b].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Splits a dotted name and brackets each part separately, so db.dbo becomes [db].[dbo]. A
        /// name without dots becomes a single bracketed part.
        /// </summary>
        private static string QuoteObjectName(string name)
        {
            return string.Join(".", Array.ConvertAll(name.Split('.'), QuoteName));
        }

        /// <summary>
        /// Returns the detail-account rows of one depot for one month, in ascending price order.
        /// The source table is chosen by month number: month 3 reads s_depot_detailaccount_3.
        /// </summary>
        public DbArray GetDepotIO(DbStock db,string dbbasename, string depot_id, int year, int month)
        {
            #region SQL
            // Throws ArgumentOutOfRangeException for a month outside 1–12.
            DateTime dt = new DateTime(year, month, 1);
            string lastday;
            // Computes the month's last day: from the 1st, step forward one month and back one
            // day. For month 2 of a leap year, this goes to the 1st of month 3 and back to the
            // 29th.
            DateTime t = dt.AddDays(1 - dt.Day);
            t = t.AddMonths(1);
            t = t.AddDays(-1);
            // The yyyy-MM-dd text is inlined as the upper bound on sure_date2 for the running
            // stock figure sum_25.
            lastday = t.ToString("yyyy-MM-dd");

            // The sum_10, sum_15 and sum_20 columns each add the 31 day columns with that suffix,
            // with nulls counted as 0. sum_25 sums nums*io_type for this depot and price up to the
            // last day. Year, month and last day are inlined into the SQL; depot_id is bound as a
            // parameter.
            string sql = string.Format(@"
select 
a.*,
(isnull(a.d1_10,0)+isnull(a.d2_10,0)+isnull(a.d3_10,0)+isnull(a.d4_10,0)+isnull(a.d5_10,0)+isnull(a.d6_10,0)+isnull(a.d7_10,0)+isnull(a.d8_10,0)+isnull(a.d9_10,0)+isnull(a.d10_10,0)+isnull(a.d11_10,0)+isnull(a.d12_10,0)+isnull(a.d13_10,0)+isnull(a.d14_10,0)+isnull(a.d15_10,0)+isnull(a.d16_10,0)+isnull(a.d17_10,0)+isnull(a.d18_10,0)+isnull(a.d19_10,0)+isnull(a.d20_10,0)+isnull(a.d21_10,0)+isnull(a.d22_10,0)+isnull(a.d23_10,0)+isnull(a.d24_10,0)+isnull(a.d25_10,0)+isnull(a.d26_10,0)+isnull(a.d27_10,0)+isnull(a.d28_10,0)+isnull(a.d29_10,0)+isnull(a.d30_10,0)+isnull(a.d31_10,0)) as sum_10,
(isnull(a.d1_15,0)+isnull(a.d2_15,0)+isnull(a.d3_15,0)+isnull(a.d4_15,0)+isnull(a.d5_15,0)+isnull(a.d6_15,0)+isnull(a.d7_15,0)+isnull(a.d8_15,0)+isnull(a.d9_15,0)+isnull(a.d10_15,0)+isnull(a.d11_15,0)+isnull(a.d12_15,0)+isnull(a.d13_15,0)+isnull(a.d14_15,0)+isnull(a.d15_15,0)+isnull(a.d16_15,0)+isnull(a.d17_15,0)+isnull(a.d18_15,0)+isnull(a.d19_15,0)+isnull(a.d20_15,0)+isnull(a.d21_15,0)+isnull(a.d22_15,0)+isnull(a.d23_15,0)+isnull(a.d24_15,0)+isnull(a.d25_15,0)+isnull(a.d26_15,0)+isnull(a.d27_15,0)+isnull(a.d28_15,0)+isnull(a.d29_15,0)+isnull(a.d30_15,0)+isnull(a.d31_15,0)) as sum_15,
(isnull(a.d1_20,0)+isnull(a.d2_20,0)+isnull(a.d3_20,0)+isnull(a.d4_20,0)+isnull(a.d5_20,0)+isnull(a.d6_20,0)+isnull(a.d7_20,0)+isnull(a.d8_20,0)+isnull(a.d9_20,0)+isnull(a.d10_20,0)+isnull(a.d11_20,0)+isnull(a.d12_20,0)+isnull(a.d13_20,0)+isnull(a.d14_20,0)+isnull(a.d15_20,0)+isnull(a.d16_20,0)+isnull(a.d17_20,0)+isnull(a.d18_20,0)+isnull(a.d19_20,0)+isnull(a.d20_20,0)+isnull(a.d21_20,0)+isnull(a.d22_20,0)+isnull(a.d23_20,0)+isnull(a.d24_20,0)+isnull(a.d25_20,0)+isnull(a.d26_20,0)+isnull(a.d27_20,0)+isnull(a.d28_20,0)+isnull(a.d29_20,0)+isnull(a.d30_20,0)+isnull(a.d31_20,0)) as sum_20,
(select sum(aa.nums*aa.io_type) from {4}.dbo.view_stock_records aa where aa.sure_date2<='{3}' and aa.depot_id=a.depot_id and aa.s_price=a.price) as sum_25,

cast(a.set_year as varchar(10))+'年'+cast(a.set_month as varchar(10))+'月' as year_month,
b.s_name as depotname
from 
s_depot_detailaccount_{2} a left join {4}.dbo.b_depot b on a.depot_id=b.id
where a.depot_id=@depot_id and a.set_year={1} and a.set_month={2}
order by a.price asc
",depot_id,year,month,lastday,QuoteObjectName(dbbasename));
            #endregion

            return ((DbFactory)db).Query(sql, new { depot_id });
        }

        /// <summary>
        /// Throws unless the header's sure value is at least 1, so the generation step runs only on
        /// posted bills.
        /// </summary>
        public void CheckDjCertSure(DbBase db, string id)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("SELECT top 1 1 FROM dbo.u_certmch WHERE id=@id and sure>=1");
            if (!((DbFactory)db).ExistsSql(s.ToString(), new { id }))
            {
                throw new ResultException("此单据未登账，不允许生成！");
            }
        }

        /// <summary>
        /// Fetches a single header row by id.
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            return ((DbFactory)db).QueryItem("select * from u_certmch where id = @id", new { id });
        }

        /// <summary>
        /// Reads the same header row as getItem, for copying into another bill.
        /// </summary>
        public DbObject GetDjCertToMerchantCert(DbBase db, string id)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("SELECT * FROM dbo.u_certmch WHERE id=@id");
            return ((DbFactory)db).QueryItem(s.ToString(), new { id });
        }

        /// <summary>
        /// Inserts the copied header. It is the same insert as add.
        /// </summary>
        public void AddDjCertToMerchantCert(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_certmch", data);
        }

        /// <summary>
        /// Returns all detail rows of the header given by id.
        /// </summary>
        public DbArray GetDjCertToMerchantCertSub(DbBase db, string id)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("SELECT * FROM dbo.u_certsub WHERE code=@id");
            return ((DbFactory)db).Query(s.ToString(), new { id });
        }

        /// <summary>
        /// Inserts one copied detail row into u_certsub.
        /// </summary>
        public void AddDjCertToMerchantCertSub(DbBase db, object data_sub)
        {
            ((DbFactory)db).Insert("u_certsub", data_sub);
        }

        /// <summary>
        /// Gives the next box number within a bill as max(boxid)+1. With boxes 1, 2 and 3 it
        /// returns 4; with no detail rows isnull turns the null max into 0, so it returns 1.
        /// </summary>
        public int getBox(DbBase db, string id)
        {
            string s = @"select isnull(max(boxid),0)+1 as boxid from u_certsub where code=@id";
            DbObject x = ((DbFactory)db).QueryItem(s, new { id });
            return x.GetInt32("boxid");
        }

        /// <summary>
        /// Totals yfsums and yssums over the bill's detail rows. With no detail rows, SQL SUM
        /// yields null for both.
        /// </summary>
        public DbObject getSum(DbFactory db, string code)
        {
            string s = @"SELECT SUM(yfsums) AS yfsums,SUM(yssums) AS yssums 
FROM dbo.u_certsub
WHERE code=@code";
            return db.QueryItem(s, new { code });
        }

        /// <summary>
        /// Writes p into the header whose id equals code, for example totals taken from getSum.
        /// </summary>
        public void updateMchCert(DbFactory db, object p, string code)
        {
            db.Update("u_certmch", p, new { id = code });
        }

        /// <summary>
        /// Builds a per-depot monthly profit report for the depots the user has selected. The
        /// innermost query prices each day's _20 and _10 quantities. The middle query totals them
        /// per depot into sum_sale_* and sum_get_*. The outer query joins percentage,
        /// previous-month profit and depot name.
        /// </summary>
        public DbArray GetDepotProfitData(DbStock db, string dbpowername, string dbbasename, int year, int month, string userid)
        {
            // Works out the previous period: month 1 of year Y rolls back to month 12 of Y-1, and
            // any other month just subtracts 1.
            int prevYear = year;
            int prevMonth = month - 1;
            if (month == 1)
            {
                prevYear = year - 1;
                prevMonth = 12;
            }

            // Gross profit is sum_sale_amt*percentage, and net profit subtracts sum_get_amt.
            // thismonth_profit adds last month's carried profit only when it is zero or negative.
            // With a carry of -100 and a net of 300 it gives 200; with a carry of 50 it gives 300.
            // The daily averages always divide by 31. The DATEADD/DATEDIFF pair moves the first of
            // the set month to its last day, which bounds the stock total. The depots come from
            // the per-user table power_dpt plus userid, filtered on access=1 and selection=1.
            string sql = string.Format(@"

SELECT row_number() over(order by c.depotid) AS rownumber, 
c.depotid,
a.* ,
c.s_name AS depotname,
cast(a.set_year as varchar(10))+'年'+cast(a.set_month as varchar(10))+'月' as year_month,
b.percentage,
(a.sum_sale_amt*b.percentage) AS goods_gross_profit,--货品毛利
((a.sum_sale_amt*b.percentage)-a.sum_get_amt) AS goods_profit, --货品纯利
d.profit,--上月结转
CASE WHEN ISNULL(d.profit,0)<=0 THEN ISNULL(d.profit,0)+((a.sum_sale_amt*b.percentage)-a.sum_get_amt)
     ELSE ((a.sum_sale_amt*b.percentage)-a.sum_get_amt) END AS thismonth_profit, --本月实际盈利
(SELECT SUM(va.io_type*va.nums) FROM {6}.dbo.view_stock_records va WHERE va.sure_date2<= DATEADD(month, DATEDIFF(month, '19991231', CAST(a.set_year AS VARCHAR(10))+'-'+CAST(a.set_month AS VARCHAR(10))+'-01'), '19991231') AND va.depot_id=a.depot_id) AS nums,--库存
CASE a.sum_get_nums WHEN 0 THEN null
else CAST(a.sum_get_amt/a.sum_get_nums AS DECIMAL(18,2)) END AS avg_get_amt,--进货均价 
CASE a.sum_sale_nums WHEN 0 THEN null
else CAST(a.sum_sale_amt/a.sum_sale_nums AS DECIMAL(18,2)) END AS avg_sale_amt,--销售均价 
CAST(a.sum_sale_nums/CAST(31 AS decimal(18,2)) AS DECIMAL(18,2)) AS day_avg_sale_nums,--每天平均销售件数
CAST(a.sum_sale_amt/CAST(31 AS decimal(18,2)) AS DECIMAL(18,2)) AS day_avg_sale_amt--每天平均销售金额
FROM(
SELECT a.depot_id,a.set_year,a.set_month ,
SUM(a.d1_20_amt) AS sum_d1_20_amt,
SUM(a.d2_20_amt) AS sum_d2_20_amt,
SUM(a.d3_20_amt) AS sum_d3_20_amt,
SUM(a.d4_20_amt) AS sum_d4_20_amt,
SUM(a.d5_20_amt) AS sum_d5_20_amt,
SUM(a.d6_20_amt) AS sum_d6_20_amt,
SUM(a.d7_20_amt) AS sum_d7_20_amt,
SUM(a.d8_20_amt) AS sum_d8_20_amt,
SUM(a.d9_20_amt) AS sum_d9_20_amt,
SUM(a.d10_20_amt) AS sum_d10_20_amt,
SUM(a.d11_20_amt) AS sum_d11_20_amt,
SUM(a.d12_20_amt) AS sum_d12_20_amt,
SUM(a.d13_20_amt) AS sum_d13_20_amt,
SUM(a.d14_20_amt) AS sum_d14_20_amt,
SUM(a.d15_20_amt) AS sum_d15_20_amt,
SUM(a.d16_20_amt) AS sum_d16_20_amt,
SUM(a.d17_20_amt) AS sum_d17_20_amt,
SUM(a.d18_20_amt) AS sum_d18_20_amt,
SUM(a.d19_20_amt) AS sum_d19_20_amt,
SUM(a.d20_20_amt) AS sum_d20_20_amt,
SUM(a.d21_20_amt) AS sum_d21_20_amt,
SUM(a.d22_20_amt) AS sum_d22_20_amt,
SUM(a.d23_20_amt) AS sum_d23_20_amt,
SUM(a.d24_20_amt) AS sum_d24_20_amt,
SUM(a.d25_20_amt) AS sum_d25_20_amt,
SUM(a.d26_20_amt) AS sum_d26_20_amt,
SUM(a.d27_20_amt) AS sum_d27_20_amt,
SUM(a.d28_20_amt) AS sum_d28_20_amt,
SUM(a.d29_20_amt) AS sum_d29_20_amt,
SUM(a.d30_20_amt) AS sum_d30_20_amt,
SUM(a.d31_20_amt) AS sum_d31_20_amt,

(SUM(a.d1_20) +
SUM(a.d2_20)+
SUM(a.d3_20) +
SUM(a.d4_20)+
SUM(a.d5_20)+
SUM(a.d6_20) +
SUM(a.d7_20) +
SUM(a.d8_20) +
SUM(a.d9_20) +
SUM(a.d10_20) +
SUM(a.d11_20) +
SUM(a.d12_20) +
SUM(a.d13_20) +
SUM(a.d14_20)+
SUM(a.d15_20) +
SUM(a.d16_20)+
SUM(a.d17_20) +
SUM(a.d18_20) +
SUM(a.d19_20) +
SUM(a.d20_20) +
SUM(a.d21_20)+
SUM(a.d22_20)+
SUM(a.d23_20)+
SUM(a.d24_20) +
SUM(a.d25_20)+
SUM(a.d26_20)+
SUM(a.d27_20) +
SUM(a.d28_20)+
SUM(a.d29_20) +
SUM(a.d30_20) +
SUM(a.d31_20) ) AS sum_sale_nums,

(SUM(a.d1_20_amt) +
SUM(a.d2_20_amt)+
SUM(a.d3_20_amt) +
SUM(a.d4_20_amt)+
SUM(a.d5_20_amt)+
SUM(a.d6_20_amt) +
SUM(a.d7_20_amt) +
SUM(a.d8_20_amt) +
SUM(a.d9_20_amt) +
SUM(a.d10_20_amt) +
SUM(a.d11_20_amt) +
SUM(a.d12_20_amt) +
SUM(a.d13_20_amt) +
SUM(a.d14_20_amt)+
SUM(a.d15_20_amt) +
SUM(a.d16_20_amt)+
SUM(a.d17_20_amt) +
SUM(a.d18_20_amt) +
SUM(a.d19_20_amt) +
SUM(a.d20_20_amt) +
SUM(a.d21_20_amt)+
SUM(a.d22_20_amt)+
SUM(a.d23_20_amt)+
SUM(a.d24_20_amt) +
SUM(a.d25_20_amt)+
SUM(a.d26_20_amt)+
SUM(a.d27_20_amt) +
SUM(a.d28_20_amt)+
SUM(a.d29_20_amt) +
SUM(a.d30_20_amt) +
SUM(a.d31_20_amt) ) AS sum_sale_amt,

(SUM(a.d1_10) +
SUM(a.d2_10)+
SUM(a.d3_10) +
SUM(a.d4_10)+
SUM(a.d5_10)+
SUM(a.d6_10) +
SUM(a.d7_10) +
SUM(a.d8_10) +
SUM(a.d9_10) +
SUM(a.d10_10) +
SUM(a.d11_10) +
SUM(a.d12_10) +
SUM(a.d13_10) +
SUM(a.d14_10)+
SUM(a.d15_10) +
SUM(a.d16_10)+
SUM(a.d17_10) +
SUM(a.d18_10) +
SUM(a.d19_10) +
SUM(a.d20_10) +
SUM(a.d21_10)+
SUM(a.d22_10)+
SUM(a.d23_10)+
SUM(a.d24_10) +
SUM(a.d25_10)+
SUM(a.d26_10)+
SUM(a.d27_10) +
SUM(a.d28_10)+
SUM(a.d29_10) +
SUM(a.d30_10) +
SUM(a.d31_10) ) AS sum_get_nums,

(SUM(a.d1_10_amt) +
SUM(a.d2_10_amt)+
SUM(a.d3_10_amt) +
SUM(a.d4_10_amt)+
SUM(a.d5_10_amt)+
SUM(a.d6_10_amt) +
SUM(a.d7_10_amt) +
SUM(a.d8_10_amt) +
SUM(a.d9_10_amt) +
SUM(a.d10_10_amt) +
SUM(a.d11_10_amt) +
SUM(a.d12_10_amt) +
SUM(a.d13_10_amt) +
SUM(a.d14_10_amt)+
SUM(a.d15_10_amt) +
SUM(a.d16_10_amt)+
SUM(a.d17_10_amt) +
SUM(a.d18_10_amt) +
SUM(a.d19_10_amt) +
SUM(a.d20_10_amt) +
SUM(a.d21_10_amt)+
SUM(a.d22_10_amt)+
SUM(a.d23_10_amt)+
SUM(a.d24_10_amt) +
SUM(a.d25_10_amt)+
SUM(a.d26_10_amt)+
SUM(a.d27_10_amt) +
SUM(a.d28_10_amt)+
SUM(a.d29_10_amt) +
SUM(a.d30_10_amt) +
SUM(a.d31_10_amt) ) AS sum_get_amt

FROM(
SELECT  a.[depot_id] ,
        a.[set_year] ,
        a.price,
        a.[set_month] ,
        ISNULL(a.[d1_20],0) AS d1_20 ,
        ISNULL(a.[d2_20],0) AS d2_20  ,
        ISNULL(a.[d3_20],0) AS d3_20  ,
        ISNULL(a.[d4_20],0) AS d4_20  ,
        ISNULL(a.[d5_20],0) AS d5_20  ,
        ISNULL(a.[d6_20],0) AS d6_20  ,
        ISNULL(a.[d7_20],0) AS d7_20  ,
        ISNULL(a.[d8_20],0) AS d8_20  ,
        ISNULL(a.[d9_20],0) AS d9_20 ,
        ISNULL(a.[d10_20],0) AS d10_20 ,
        ISNULL(a.[d11_20],0) AS d11_20 ,
        ISNULL(a.[d12_20],0) AS d12_20 ,
        ISNULL(a.[d13_20],0) AS d13_20 ,
        ISNULL(a.[d14_20],0) AS d14_20 ,
        ISNULL(a.[d15_20],0) AS d15_20 ,
        ISNULL(a.[d16_20],0) AS d16_20 ,
        ISNULL(a.[d17_20],0) AS d17_20 ,
        ISNULL(a.[d18_20],0) AS d18_20 ,
        ISNULL(a.[d19_20],0) AS d19_20 ,
        ISNULL(a.[d20_20],0) AS d20_20 ,
        ISNULL(a.[d21_20],0) AS d21_20 ,
        ISNULL(a.[d22_20],0) AS d22_20 ,
        ISNULL(a.[d23_20],0) AS d23_20 ,
        ISNULL(a.[d24_20],0) AS d24_20 ,
        ISNULL(a.[d25_20],0) AS d25_20 ,
        ISNULL(a.[d26_20],0) AS d26_20 ,
        ISNULL(a.[d27_20],0) AS d27_20 ,
        ISNULL(a.[d28_20],0) AS d28_20 ,
        ISNULL(a.[d29_20],0) AS d29_20 ,
        ISNULL(a.[d30_20],0) AS d30_20 ,
        ISNULL(a.[d31_20],0) AS d31_20 ,
        
        ISNULL(a.[d1_20],0)*a.price AS d1_20_amt ,
        ISNULL(a.[d2_20],0)*a.price AS d2_20_amt  ,
        ISNULL(a.[d3_20],0)*a.price AS d3_20_amt  ,
        ISNULL(a.[d4_20],0)*a.price AS d4_20_amt  ,
        ISNULL(a.[d5_20],0)*a.price AS d5_20_amt  ,
        ISNULL(a.[d6_20],0)*a.price AS d6_20_amt  ,
        ISNULL(a.[d7_20],0)*a.price AS d7_20_amt  ,
        ISNULL(a.[d8_20],0)*a.price AS d8_20_amt  ,
        ISNULL(a.[d9_20],0)*a.price AS d9_20_amt ,
        ISNULL(a.[d10_20],0)*a.price AS d10_20_amt ,
        ISNULL(a.[d11_20],0)*a.price AS d11_20_amt ,
        ISNULL(a.[d12_20],0)*a.price AS d12_20_amt ,
        ISNULL(a.[d13_20],0)*a.price AS d13_20_amt ,
        ISNULL(a.[d14_20],0)*a.price AS d14_20_amt ,
        ISNULL(a.[d15_20],0)*a.price AS d15_20_amt ,
        ISNULL(a.[d16_20],0)*a.price AS d16_20_amt ,
        ISNULL(a.[d17_20],0)*a.price AS d17_20_amt ,
        ISNULL(a.[d18_20],0)*a.price AS d18_20_amt ,
        ISNULL(a.[d19_20],0)*a.price AS d19_20_amt ,
        ISNULL(a.[d20_20],0)*a.price AS d20_20_amt ,
        ISNULL(a.[d21_20],0)*a.price AS d21_20_amt ,
        ISNULL(a.[d22_20],0)*a.price AS d22_20_amt ,
        ISNULL(a.[d23_20],0)*a.price AS d23_20_amt ,
        ISNULL(a.[d24_20],0)*a.price AS d24_20_amt ,
        ISNULL(a.[d25_20],0)*a.price AS d25_20_amt ,
        ISNULL(a.[d26_20],0)*a.price AS d26_20_amt ,
        ISNULL(a.[d27_20],0)*a.price AS d27_20_amt ,
        ISNULL(a.[d28_20],0)*a.price AS d28_20_amt ,
        ISNULL(a.[d29_20],0)*a.price AS d29_20_amt ,
        ISNULL(a.[d30_20],0)*a.price AS d30_20_amt ,
        ISNULL(a.[d31_20],0)*a.price AS d31_20_amt ,
        
        ISNULL(a.[d1_10],0) AS d1_10 ,
        ISNULL(a.[d2_10],0) AS d2_10  ,
        ISNULL(a.[d3_10],0) AS d3_10  ,
        ISNULL(a.[d4_10],0) AS d4_10  ,
        ISNULL(a.[d5_10],0) AS d5_10  ,
        ISNULL(a.[d6_10],0) AS d6_10  ,
        ISNULL(a.[d7_10],0) AS d7_10  ,
        ISNULL(a.[d8_10],0) AS d8_10  ,
        ISNULL(a.[d9_10],0) AS d9_10 ,
        ISNULL(a.[d10_10],0) AS d10_10 ,
        ISNULL(a.[d11_10],0) AS d11_10 ,
        ISNULL(a.[d12_10],0) AS d12_10 ,
        ISNULL(a.[d13_10],0) AS d13_10 ,
        ISNULL(a.[d14_10],0) AS d14_10 ,
        ISNULL(a.[d15_10],0) AS d15_10 ,
        ISNULL(a.[d16_10],0) AS d16_10 ,
        ISNULL(a.[d17_10],0) AS d17_10 ,
        ISNULL(a.[d18_10],0) AS d18_10 ,
        ISNULL(a.[d19_10],0) AS d19_10 ,
        ISNULL(a.[d20_10],0) AS d20_10 ,
        ISNULL(a.[d21_10],0) AS d21_10 ,
        ISNULL(a.[d22_10],0) AS d22_10 ,
        ISNULL(a.[d23_10],0) AS d23_10 ,
        ISNULL(a.[d24_10],0) AS d24_10 ,
        ISNULL(a.[d25_10],0) AS d25_10 ,
        ISNULL(a.[d26_10],0) AS d26_10 ,
        ISNULL(a.[d27_10],0) AS d27_10 ,
        ISNULL(a.[d28_10],0) AS d28_10 ,
        ISNULL(a.[d29_10],0) AS d29_10 ,
        ISNULL(a.[d30_10],0) AS d30_10 ,
        ISNULL(a.[d31_10],0) AS d31_10 ,
        
        ISNULL(a.[d1_10],0)*a.price AS d1_10_amt ,
        ISNULL(a.[d2_10],0)*a.price AS d2_10_amt  ,
        ISNULL(a.[d3_10],0)*a.price AS d3_10_amt  ,
        ISNULL(a.[d4_10],0)*a.price AS d4_10_amt  ,
        ISNULL(a.[d5_10],0)*a.price AS d5_10_amt  ,
        ISNULL(a.[d6_10],0)*a.price AS d6_10_amt  ,
        ISNULL(a.[d7_10],0)*a.price AS d7_10_amt  ,
        ISNULL(a.[d8_10],0)*a.price AS d8_10_amt  ,
        ISNULL(a.[d9_10],0)*a.price AS d9_10_amt ,
        ISNULL(a.[d10_10],0)*a.price AS d10_10_amt ,
        ISNULL(a.[d11_10],0)*a.price AS d11_10_amt ,
        ISNULL(a.[d12_10],0)*a.price AS d12_10_amt ,
        ISNULL(a.[d13_10],0)*a.price AS d13_10_amt ,
        ISNULL(a.[d14_10],0)*a.price AS d14_10_amt ,
        ISNULL(a.[d15_10],0)*a.price AS d15_10_amt ,
        ISNULL(a.[d16_10],0)*a.price AS d16_10_amt ,
        ISNULL(a.[d17_10],0)*a.price AS d17_10_amt ,
        ISNULL(a.[d18_10],0)*a.price AS d18_10_amt ,
        ISNULL(a.[d19_10],0)*a.price AS d19_10_amt ,
        ISNULL(a.[d20_10],0)*a.price AS d20_10_amt ,
        ISNULL(a.[d21_10],0)*a.price AS d21_10_amt ,
        ISNULL(a.[d22_10],0)*a.price AS d22_10_amt ,
        ISNULL(a.[d23_10],0)*a.price AS d23_10_amt ,
        ISNULL(a.[d24_10],0)*a.price AS d24_10_amt ,
        ISNULL(a.[d25_10],0)*a.price AS d25_10_amt ,
        ISNULL(a.[d26_10],0)*a.price AS d26_10_amt ,
        ISNULL(a.[d27_10],0)*a.price AS d27_10_amt ,
        ISNULL(a.[d28_10],0)*a.price AS d28_10_amt ,
        ISNULL(a.[d29_10],0)*a.price AS d29_10_amt ,
        ISNULL(a.[d30_10],0)*a.price AS d30_10_amt ,
        ISNULL(a.[d31_10],0)*a.price AS d31_10_amt 
FROM    dbo.s_depot_detailaccount_{2} a
where a.depot_id in(select power.id from {0}.dbo.{3} as power where power.access = 1 and power.selection=1)
and a.set_year={1} and a.set_month={2}

) a
GROUP BY a.depot_id,a.set_year,a.set_month)a 
LEFT JOIN {6}.dbo.s_depot_percentage b ON(a.depot_id=b.depot_id AND a.set_month=b.set_month)
LEFT JOIN {6}.dbo.s_depot_profit d ON(a.depot_id=d.depot_id AND d.set_year={4} and d.set_month={5})
LEFT JOIN {6}.dbo.b_depot c ON a.depot_id=c.id
", QuoteObjectName(dbpowername), year, month, QuoteName("power_dpt" + userid), prevYear, prevMonth, QuoteObjectName(dbbasename));

            // All values are inlined into the SQL text, so an empty parameter object is passed.
            return ((DbFactory)db).Query(sql, new { });
        }
        #endregion
    }
}

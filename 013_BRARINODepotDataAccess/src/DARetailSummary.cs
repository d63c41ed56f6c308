/*
 * Builds and runs SQL Server queries over retail sale bills (u_retail) and the rows hanging off
 * them. The count, full-list and paged-list queries share one filter scheme. The caller's depot
 * and style permission tables come from CloudParamEntity, the combox text picks the date column
 * and approval state, and type picks the card-payment status. The two list queries also take an
 * optional exact bill code. Four detail queries take one sale id and return its items, payment
 * rows, sales staff and advance-receipt usages, and GetRetailByClothingId lists posted sales of
 * one barcode within a date window. Each method hands back the database layer's result directly;
 * dates and codes travel as named parameters, while permission table names are formatted into the
 * SQL text.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
	/// <summary>
	/// 零售汇总表数据处理类
	/// </summary>
	public class DARetailSummary 
	{ 	
        /// <summary>
        /// 获取零售汇总表数据总条数
        /// </summary>
		public object GetListRetailCount(DbBase db, CloudParamEntity p, string combox, string begdate, string enddate, int type)
		{
            // The count is over distinct sale ids, so the joins to vip_user, the vipcentum
            // subquery and the payment tables below can add rows without changing the total.
            System.Text.StringBuilder sql = new System.Text.StringBuilder(); 
            sql.AppendFormat(@"SELECT COUNT(DISTINCT a.id) AS cnt
FROM dbo.u_retail a (NOLOCK)
LEFT JOIN dbo.b_depot b ON a.depot_id = b.id
LEFT JOIN vip_user c ON c.id=a.vipuser_id
LEFT JOIN (
select t1.code,sum(t1.vipcentum) as bd_centum
from u_retailsub t1 (NOLOCK)
group by t1.code
) AS e on e.code = a.id
");   
            // The depot and style filters always apply; any combox text other than "所有单据" also
            // turns on the card and date filters; an unknown text gets no date filter.
            if (combox != "所有单据")  
            {
                // Type 1 keeps only sales with a payment row whose view_skfs lookid lies in the
                // text range '2006' to '2013' and whose amount is above zero; the range is
                // compared as strings.
                if (type == 1) //已刷卡
                {
                    // One sale with several card payment rows is still counted once, because
                    // the count is over distinct sale ids.
                    sql.AppendLine(@" LEFT JOIN u_retailskfs retailskfs ON a.id=retailskfs.code
LEFT JOIN view_skfs skfs ON retailskfs.skfs_id=skfs.id
WHERE skfs.lookid BETWEEN '2006' AND '2013' AND ISNULL(retailskfs.sums,0) > 0");
                }
                // Type 0 keeps sales with no payment row, or with a row outside that lookid range,
                // so a sale paid partly by card and partly by another means matches both type 0
                // and type 1.
                if (type == 0) //未刷卡
                {
                    sql.AppendLine(@" LEFT JOIN u_retailskfs retailskfs ON a.id=retailskfs.code
LEFT JOIN view_skfs skfs ON retailskfs.skfs_id=skfs.id
WHERE (retailskfs.skfs_id is null OR skfs.lookid NOT BETWEEN '2006' AND '2013')");
                }
                // Type 2 adds no payment join; WHERE 1=1 only opens the clause so the and-filters
                // below can follow it.
                if (type == 2) //所有单据
                {
                    sql.AppendLine(" WHERE 1=1");
                }
                      
                // A table name cannot be passed as a SQL parameter, so the permission table is
                // formatted into the text; only depots marked selection=1 and access=1 there pass,
                // and a sale passes the style filter when any of its u_retailstyle rows matches a
                // permitted style.
                sql.AppendLine(String.Format(@" and a.depot_id in(select id from {0} t2 where t2.selection=1 and t2.access=1)",p.PowerDepotTable));
				sql.AppendLine(String.Format(@" and a.id in(select code from dbo.u_retailstyle t1,{0} t2 where t1.style_id=t2.id and t2.selection=1 and t2.access=1)",p.PowerStyleTable));
                // Each combox text is compared exactly; the creation-date choice filters on
                // cr_date with an inclusive BETWEEN.
                if (combox == "按制单日期查询") 
                {
                    sql.AppendLine(" and a.cr_date between @begdate and @enddate");
                }
                // The posting-date and sales-date choices both filter on sure_date and also
                // require sure > 0, so unposted bills drop out of either.
                if (combox == "按登账日期查询") 
                {
                    sql.AppendLine(" and a.sure_date between @begdate and @enddate and a.sure>0");
                }
                if (combox == "按销售日期查询")
                {
                    sql.AppendLine(" and a.sure_date between @begdate and @enddate and a.sure>0");
                }
                // Drafts not approved and not posted: states, chk_sure and sure must all be '0',
                // and the range is on cr_date.
                if (combox == "未审未登")
                {
                    sql.AppendLine("and a.states='0' and a.chk_sure='0' and a.sure='0' and a.cr_date between @begdate and @enddate");
                }
                // Approved but not posted: chk_sure '1' and sure '0', again ranged on cr_date.
                if (combox == "已审未登")
                {
                    sql.AppendLine("and a.chk_sure='1' and a.sure='0' and a.cr_date between @begdate and @enddate");
                }
            }
            else
            {
                // For 所有单据 only the permission filters apply, with no date range and no card
                // filter, so begdate, enddate and type have no effect.
                sql.AppendLine(String.Format(@" WHERE a.depot_id in(select id from {0} t2 where t2.selection=1 and t2.access=1)",p.PowerDepotTable));
                sql.AppendLine(String.Format(@" and a.id in(select code from dbo.u_retailstyle t1,{0} t2 where t1.style_id=t2.id and t2.selection=1 and t2.access=1)",p.PowerStyleTable));
            }
			// Dates are passed as strings and SQL Server converts them when comparing with the
			// date columns.
			return db.Query(sql.ToString(), new
                        {
                            combox = combox,
                            begdate = begdate,
                            enddate = enddate
                        });           
		}

        /// <summary>
        /// 获取零售汇总表数据
        /// </summary>
        public object GetListRetail(DbBase db, CloudParamEntity p, string combox, string begdate, string enddate, int type,string text)
		{
			// Runs as one batch in a fixed order: matching sale ids go into #retail, vipcentum is
			// totalled only for those ids into #centum, then the display select reads both.
			System.Text.StringBuilder sql = new System.Text.StringBuilder();
            // Dropping any earlier #retail lets the batch run again on the same connection without
            // a name clash.
            sql.AppendLine(@"
 if OBJECT_ID('tempdb..#retail')<>0 drop table #retail;
 select a.id into #retail from u_retail a 
 WHERE 1=1
");
            // A non-empty text narrows the list to one bill code by exact match; an empty string
            // adds no filter.
            if(text!="")
            {
                   sql.AppendLine(" and a.code=@text ");
               }
            // Unlike the count, the date and approval filters go into the #retail step here, while
            // the card filter is applied later in the final select.
            if (combox != "所有单据")
            {
                sql.AppendLine(String.Format(@" and a.depot_id in(select id from {0} t2 where t2.selection=1 and t2.access=1)",p.PowerDepotTable));
				sql.AppendLine(String.Format(@" and a.id in(select code from dbo.u_retailstyle t1,{0} t2 where t1.style_id=t2.id and t2.selection=1 and t2.access=1)",p.PowerStyleTable));
                // The else-if chain means at most one date rule applies; any other combox text
                // keeps only the permission filters.
                if (combox == "按制单日期查询")
                {
                    sql.AppendLine(" and a.cr_date between @begdate and @enddate");
                }
                else if (combox == "按登账日期查询")
                {
                    sql.AppendLine(" and a.sure_date between @begdate and @enddate and a.sure>0");
                }
                else if (combox == "按销售日期查询")
                {
                    sql.AppendLine(" and a.sure_date between @begdate and @enddate and a.sure>0");
                }
                else if (combox == "未审未登")
                {
                    sql.AppendLine("and a.states='0' and a.chk_sure='0' and a.sure='0' and a.cr_date between @begdate and @enddate");
                }
                else if (combox == "已审未登")
                {
                    sql.AppendLine("and a.chk_sure='1' and a.sure='0' and a.cr_date between @begdate and @enddate");
                }
            }
            else
            {
                // For 所有单据 the same permission filters apply, without any date or approval rule.
                sql.AppendLine(String.Format(@" and a.depot_id in(select id from {0} t2 where t2.selection=1 and t2.access=1)",p.PowerDepotTable));
                sql.AppendLine(String.Format(@" and a.id in(select code from dbo.u_retailstyle t1,{0} t2 where t1.style_id=t2.id and t2.selection=1 and t2.access=1)",p.PowerStyleTable));
            }
            // Totalling per sale before the join gives one bd_centum per bill; for example, detail
            // rows with vipcentum 5 and 3 give 8.
            sql.AppendLine(@"
if OBJECT_ID('tempdb..#centum')<>0 drop table #centum;
 select t1.code,sum(t1.vipcentum) as bd_centum
into #centum from u_retailsub t1 (NOLOCK) inner join #retail a on t1.code=a.id
group by t1.code
");
            // DISTINCT removes repeats when a sale joins to several payment rows below. dispsums
            // is xpsums minus spsums, e.g. 300 - 240 = 60, and states 0, 1 and 2 map to 草稿, 已审核
            // and 已登账, with anything else shown as 未知.
            sql.AppendLine(@"
 select distinct a.states,
 a.code,a.selltype,a.set_date,a.znums,a.spsums,a.fcalcsums,a.xpsums,dk_centum,salestype,a.cr_date,a.cr_name,a.chk_name,a.chk_date,a.sure_name,a.sure_date
 ,bill,ec_order_code,ec_sell_code,a.comment
,CASE WHEN a.states=0 THEN '草稿' WHEN a.states=1 THEN '已审核' WHEN a.states=2 THEN '已登账' ELSE '未知'END AS states_test,b.depotid,
b.s_name AS depot_name,b.f_name as depot_f_name,b.st_phone,
b.st_area,b.st_fax,a.xpsums-a.spsums AS dispsums,
c.vipcode,c.name as vipuser_name,e.bd_centum,a.id as retail_id
 from  #retail ret
left join dbo.u_retail a (NOLOCK) on  ret.id=a.id
LEFT JOIN dbo.b_depot b ON a.depot_id = b.id
LEFT JOIN vip_user c ON c.id=a.vipuser_id
left join #centum e on e.code = a.id
");
            // With type 2, or with 所有单据, no payment join is added, so every id in #retail appears.
            if (combox != "所有单据")
            {
                if (type == 1) //已刷卡
                {
                    sql.AppendLine(@" LEFT JOIN u_retailskfs retailskfs ON a.id=retailskfs.code
LEFT JOIN view_skfs skfs ON retailskfs.skfs_id=skfs.id
WHERE skfs.lookid BETWEEN '2006' AND '2013' AND ISNULL(retailskfs.sums,0) > 0");
                }
                // Here a skfs_id of 0 is treated as no payment, the same as NULL.
                if (type == 0) //未刷卡
                {
                    sql.AppendLine(@" LEFT JOIN u_retailskfs retailskfs ON a.id=retailskfs.code
LEFT JOIN view_skfs skfs ON retailskfs.skfs_id=skfs.id
WHERE (ISNULL(retailskfs.skfs_id,0) = 0 OR skfs.lookid NOT BETWEEN '2006' AND '2013')");
                }
            }
            // Newest creation date first, with bill code breaking ties.
            sql.AppendLine(" order by a.cr_date desc,code");   
			return db.Query(sql.ToString(), new
			{
                combox = combox,
				begdate = begdate,
				enddate = enddate,
                text = text
			});
		}

        /// <summary>
        /// Returns one page of the same filtered sale list as a single SELECT. It adds vip_account
        /// balance and waysums and the wms state name; the SQL text and the sort list are handed to
        /// db.PageQuery through pt.
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pt, CloudParamEntity p, string combox, string begdate, string enddate, int type, string text)
        {
		    System.Text.StringBuilder sql = new System.Text.StringBuilder();
            // DISTINCT a.* collapses rows repeated by the payment and account joins. The vipcentum
            // subquery here totals every sale before joining, rather than only the filtered ones
            // as #centum does.
            sql.AppendFormat(@"SELECT DISTINCT a.*,CASE WHEN a.states=0 THEN '草稿' WHEN a.states=1 THEN '已审核' WHEN a.states=2 THEN '已登账' ELSE '未知'END AS states_test,b.depotid,b.s_name AS depot_name,b.f_name as depot_f_name,b.st_phone,b.st_area,b.st_fax,a.xpsums-a.spsums AS dispsums,c.vipcode,c.name as vipuser_name,e.bd_centum,d.balance,d.waysums,f.wms_name,a.id as retail_id
FROM dbo.u_retail a (NOLOCK)
LEFT JOIN dbo.b_depot b ON a.depot_id = b.id
LEFT JOIN vip_user c ON c.id=a.vipuser_id
LEFT JOIN vip_account d ON d.vipuser_id=a.vipuser_id
LEFT JOIN dbo.view_wms_states f ON a.wms_states = f.wms_states
LEFT JOIN (
select t1.code,sum(t1.vipcentum) as bd_centum
from u_retailsub t1 (NOLOCK)
group by t1.code
) AS e on e.code = a.id");
            if (combox != "所有单据")
            {
                if (type == 1) //已刷卡
                {
                    sql.AppendLine(@" LEFT JOIN u_retailskfs retailskfs ON a.id=retailskfs.code
LEFT JOIN view_skfs skfs ON retailskfs.skfs_id=skfs.id
WHERE skfs.lookid BETWEEN '2006' AND '2013' AND ISNULL(retailskfs.sums,0) > 0");
                }
                if (type == 0) //未刷卡
                {
                    sql.AppendLine(@" LEFT JOIN u_retailskfs retailskfs ON a.id=retailskfs.code
LEFT JOIN view_skfs skfs ON retailskfs.skfs_id=skfs.id
WHERE (retailskfs.skfs_id is null OR skfs.lookid NOT BETWEEN '2006' AND '2013')");
                }
                if (type == 2) //所有单据
                {
                    sql.AppendLine(" WHERE 1=1");
                }
                sql.AppendLine(String.Format(@" and a.depot_id in(select id from {0} t2 where t2.selection=1 and t2.access=1)",p.PowerDepotTable));
				sql.AppendLine(String.Format(@" and a.id in(select code from dbo.u_retailstyle t1,{0} t2 where t1.style_id=t2.id and t2.selection=1 and t2.access=1)",p.PowerStyleTable));
                // The bill-code filter is added in both combox branches, so a code search works in
                // every date mode.
                if (text != "")
                {
                    sql.AppendLine(" and a.code=@text");
                }
                if (combox == "按制单日期查询")
                {
                    sql.AppendLine(" and a.cr_date between @begdate and @enddate");
                }
                if (combox == "按登账日期查询")
                {
                    sql.AppendLine(" and a.sure_date between @begdate and @enddate and a.sure>0");
                }
                if (combox == "按销售日期查询")
                {
                    sql.AppendLine(" and a.sure_date between @begdate and @enddate and a.sure>0");
                }
                if (combox == "未审未登")
                {
                    sql.AppendLine("and a.states='0' and a.chk_sure='0' and a.sure='0' and a.cr_date between @begdate and @enddate");
                }
                if (combox == "已审未登")
                {
                    sql.AppendLine("and a.chk_sure='1' and a.sure='0' and a.cr_date between @begdate and @enddate");
                }
            }
            else
            {
                // For 所有单据 the permission filters open the WHERE clause themselves, since no
                // payment branch has written one.
                sql.AppendLine(String.Format(@" WHERE a.depot_id in(select id from {0} t2 where t2.selection=1 and t2.access=1)",p.PowerDepotTable));
                sql.AppendLine(String.Format(@" and a.id in(select code from dbo.u_retailstyle t1,{0} t2 where t1.style_id=t2.id and t2.selection=1 and t2.access=1)",p.PowerStyleTable));
                if (text != "")
                {
                    sql.AppendLine(" and a.code=@text");
                }
            }
            // The SQL carries no ORDER BY; PrimaryKey is given the sort list cr_date desc, code,
            // the same order GetListRetail uses.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = " cr_date desc,code";
            return db.PageQuery(pt,
                        new
                        {
                            combox = combox,
                            begdate = begdate,
                            enddate = enddate,
                            text = text
                        });

        }

        /// <summary>
        /// 零售汇总表内详细数据
        /// </summary>
        public object GetListRetailSub(DbBase db, string code)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // t_sums treats a NULL price or quantity as 0, e.g. 59.5 * 2 = 119. The comment column
            // shows 销售 when the comment is null or '0'. fcadis divides fcalcprice by x_price,
            // using 1 in place of a null or zero x_price: 80 / 100 gives 0.800000, while x_price 0
            // returns fcalcprice unchanged.
            sql.Sql.Append(@"SELECT a.id,b.clothingid,
	c.styleid,c.s_name as style_name,c1.colorid,c1.colorname AS color_name,s1.sizeid,a.nums,
	a.x_price,a.discount,a.s_price,(isnull(a.s_price,0) * isnull(a.nums,0)) as t_sums,a.fcalcprice,a.fcalcsums,
    (CASE WHEN ISNULL(a.comment,0) = '0' THEN '销售'
    ELSE a.comment END) AS comment, 
	CAST(a.fcalcprice/(CASE WHEN ISNULL(a.x_price,0) = 0 THEN 1
    ELSE a.x_price END) as decimal(18,6)) AS fcadis
FROM u_retailsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id  = b.id
LEFT JOIN dbo.b_style c ON b.style_id = c.id
LEFT JOIN dbo.b_color c1 ON b.color_id = c1.id
LEFT JOIN b_size s1 ON b.size_id = s1.id
WHERE a.code = @code
ORDER BY a.show_order,a.code,b.styleid,c1.colorid,s1.showorder,s1.sizeid;");
            // The code argument is matched against u_retailsub.code, which the list queries join
            // to u_retail.id, so callers pass the sale id.
            return db.Query(sql.Sql.ToString(), new { code = code });
        }

        /// <summary>
        /// 零售汇总表内付款方式数据
        /// </summary>
        public object GetListRetailSkfs(DbBase db,string code)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // The left join keeps payment rows whose skfs_id has no match in view_skfs, with a
            // null name.
            sql.Sql.Append(@"SELECT b.name AS retailskfs_name,a.sums,a.comment,a.id AS retailskfs_id 
FROM u_retailskfs a
LEFT JOIN view_skfs b ON a.skfs_id=b.id
WHERE a.code=@code ");
            return db.Query(sql.Sql.ToString(), new { code = code });
        }

        /// <summary>
        /// 零售汇总表内导购员数据
        /// </summary>
        public object GetListRetailEmp(DbBase db, string code)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // The left join keeps staff rows whose emp_id has no employee record, with null code
            // and name.
            sql.Sql.Append(@"SELECT b.code AS emp_code,b.name AS emp_name,a.sums,a.comment,a.id AS retailemp_id 
FROM u_retailemp a
LEFT JOIN b_employe b ON a.emp_id=b.id
WHERE a.code=@code");
            return db.Query(sql.Sql.ToString(), new { code = code });
        }

        /// <summary>
        /// 零售汇总表内预收款单数据
        /// </summary>
        public object GetListRetailDj(DbBase db, string code)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            // The code argument is compared with u_retail.id, while the link to advance-receipt
            // details goes through bill_code = u_retail.code; the inner joins drop details whose
            // bill is missing.
            sql.Sql.Append(@"SELECT b.code,b.sums,a.su_sums,b.comment FROM dbo.u_retaildjsub a 
INNER JOIN dbo.u_retaildj b ON a.code=b.id
INNER JOIN dbo.u_retail c ON a.bill_code=c.code
WHERE c.id=@code");
            return db.Query(sql.Sql.ToString(), new { code = code });
        }

        /// <summary>
        /// Lists posted sales of the item whose barcode equals filter_clothing, one row per sale
        /// and clothing, with quantities and discounts summed.
        /// </summary>
        public DbArray GetRetailByClothingId(DbBase db, CloudParamEntity p)
        {
            // 获取门店天数参数
            DbObject dp = SystemParamsHelper.GetDepotParams(p.Depot_Id);
            string val = "";
            // For 会员 users with a positive P1021, the window ends at filter_enddate and reaches
            // back P1021 + 1 days: P1021 = 30 gives DATEADD(DAY,-31,enddate) to enddate, and
            // filter_begdate is not referenced.
            if (dp.GetInt32("P1021") > 0 && p.UserType == EnumUserType.会员)
            {
                val = string.Format(" AND CONVERT(VARCHAR(10),a.sure_date,126) between  DATEADD(DAY,-{0},@filter_enddate) and @filter_enddate",
                    dp.GetInt32("P1021") + 1);
            }
            else
            {
                // Otherwise the caller's begin and end dates bound the window; in both cases only
                // the yyyy-mm-dd part of sure_date is compared.
                val = " AND CONVERT(VARCHAR(10),a.sure_date,126) BETWEEN @filter_begdate AND @filter_enddate";
            }
            StringBuilder sql = new StringBuilder();
            // #temp_clothing maps the barcode to clothing ids through b_clothingsub, and #temp
            // groups each posted sale's detail rows per clothing. The final inner joins drop rows
            // that lack a style, color or size match; {0} is the date clause chosen above.
            sql.AppendLine(String.Format(@"
IF OBJECT_ID('tempdb..#temp_clothing') <> 0 DROP TABLE #temp_clothing
SELECT a.id AS clothing_id,MAX(style_id) AS style_id,MAX(color_id) AS color_id,
       MAX(size_id) AS size_id,a.clothingid,MAX(b.tmid) AS tmid
INTO #temp_clothing
FROM dbo.b_clothing AS a
INNER JOIN dbo.b_clothingsub AS b ON a.id = b.code
WHERE tmid = @filter_clothing
GROUP BY a.id,a.clothingid

IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT a.code,MAX(a.set_date) AS set_date,MAX(d.vipcode) AS vipcode,MAX(d.name) AS vipname,MAX(a.bill) AS bill,
       MAX(a.comment) AS comment,b.clothing_id,MAX(c.clothingid) AS clothingid,MAX(c.tmid) AS tmid,
       MAX(c.style_id) AS style_id,MAX(color_id) AS color_id,MAX(size_id) AS size_id,SUM(nums) AS nums,
       MAX(b.x_price) as x_price,SUM(b.discount) AS discount,MAX(b.s_price) AS s_price,
       MAX(b.fcalcprice) AS fcalcprice
INTO #temp
FROM dbo.u_retail AS a (NOLOCK)
INNER JOIN dbo.u_retailsub AS b (NOLOCK) ON a.id = b.code
INNER JOIN #temp_clothing AS c ON b.clothing_id = c.clothing_id
LEFT JOIN vip_user AS d ON a.vipuser_id = d.id
WHERE a.sure > 0 {0}
GROUP BY a.code,b.clothing_id

SELECT a.code,a.set_date,a.vipcode,a.vipname,a.bill,a.comment,a.clothingid,
       a.tmid,b.styleid,b.s_name AS style_name,c.colorid,c.colorname AS color_name,
	   d.sizeid,nums,a.x_price,a.discount,a.s_price,a.fcalcprice
FROM #temp AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN dbo.b_color AS c ON a.color_id = c.id
INNER JOIN dbo.b_size AS d ON a.size_id = d.id
ORDER BY a.set_date,b.styleid,c.colorid,d.showorder,d.sizeid", val));
            // 定义参数
            var pm = new   {
                filter_clothing=p.Get("filter_clothing").Value,
                filter_begdate=p.Get("filter_begdate").Value,
                filter_enddate=p.Get("filter_enddate").Value
            };
            // All three parameters are read by name from p, even when the member window leaves
            // filter_begdate unused.
            return db.Query(sql.ToString(), pm);
        }
    }
}

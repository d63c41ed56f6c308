/*
 * Builds and runs one T-SQL batch that lists the orders of type d_type for the caller's depot,
 * narrowed by optional filters read from the JSON filterData parameter. It then expands each order
 * into one row per clothing item, with style, color, size, brand and image details. The batch
 * works in three stages: order ids go into #temp_id, per-order, per-clothing totals go into
 * #temp_summery with keyword matching, and the detail join writes into the table named by
 * temp_main. A second query then pages over temp_main, so that table must still exist when
 * db.PageQuery runs.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {
		#region 批发下单按子表统计
        public DbPageTable GetWholeSaleOrderInfoBySub(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type, string temp_main, string image_url, int by_editdis, string by_indent)
        {
			StringBuilder sb = new StringBuilder();
			// filterObj is read for filter keys in all three stages and for the values bound at
			// the end.
			DbObject filterObj = JsonHelper.JsonToDbObject(p.Get("filterData").Value);
		    
            bool openFilterDate = false;
            // When the depot parameter P1021 is positive, orders are limited to a rolling window
            // that ends today and reaches back about P1021 days.
            DbObject objParms = JsonHelper.JsonToDbObject(Getparms(db, p.Depot_Id).GetString("paramjson"));
            //缓存时间日期
            if (objParms.GetInt32("P1021") > 0)
            {
                // cacheDays is the smaller of P1021 - 1 and (current year - 1900) * 365; for
                // example, P1021 = 30 gives cacheDays = 29.
                int cacheDays = (System.DateTime.Now.Year - 1900) * 365 > (objParms.GetInt32("P1021") - 1) ? objParms.GetInt32("P1021") - 1 : (System.DateTime.Now.Year - 1900) * 365;
                // The window start is today minus cacheDays, clamped to 1900-01-01 if that would
                // be earlier; the window end copies @filter_enddate.
                sb.AppendLine(@"
DECLARE @filter_start_begdate VARCHAR(10),@filter_end_enddate VARCHAR(10);
SET @filter_start_begdate = CONVERT(VARCHAR(10), (SELECT CASE WHEN DATEDIFF(DAY, CONVERT(VARCHAR(10), '1900-01-01', 126), DATEADD(DAY, -" + cacheDays + @",  GETDATE())) < 0 THEN CONVERT(VARCHAR(10),CONVERT(VARCHAR(10), '1900-01-01', 126), 126) ELSE DATEADD(DAY, -" + cacheDays + @", GETDATE()) END), 126)
SET @filter_end_enddate = CONVERT(VARCHAR(10), @filter_enddate, 126);");
                openFilterDate = true;
            }
            // Stage one collects the ids of orders that pass the header-level filters.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_id')<>0 DROP TABLE #temp_id
SELECT a.id
INTO #temp_id
FROM dbo.u_order AS a (NOLOCK)
WHERE a.d_type = @d_type");
            // Inside the window, the effective begin date is the later of @filter_begdate and the
            // window start, so a user range cannot reach before the window; with no date key,
            // set_date is still limited.
            if (openFilterDate)
            {
                if (filterObj.ContainsKey("filter_cr_date"))//开单日期
                {
                    sb.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else if (filterObj.ContainsKey("filter_sure_date"))//确认日期
                {
                    sb.AppendLine(@"AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
                else//按时间
                {
                    sb.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),(CASE WHEN @filter_begdate > @filter_start_begdate THEN @filter_begdate ELSE @filter_start_begdate END),126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_end_enddate,126)+' 23:59:59'");
                }
            }
            // Both values of by_editdis restrict orders to the caller's depot, p.Depot_Id.
            if (by_editdis == 0)
            {
                    sb.AppendLine(@"AND a.depot_id = @filter_sys_depot_id");
            }
            else
            {
                sb.AppendLine(@"AND a.depot_id = @filter_sys_depot_id");
            }

            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                // "0" keeps unconfirmed orders and "2" keeps orders with sure > 0; any other value
                // adds no condition.
                if (filterObj.ContainsKey("filter_states"))//单据状态
                {
                    if (filterObj.GetString("filter_states") == "0")
                    {
                        sb.AppendLine(@"AND a.sure = 0");
                    }
                    else if (filterObj.GetString("filter_states") == "2")
                    {
                        sb.AppendLine(@"AND a.sure > 0");
                    }
                }
                // Without the window, a date range applies only when a date key is present;
                // otherwise all dates pass.
                if (!openFilterDate)
                {
                    if (filterObj.ContainsKey("filter_cr_date"))//按开单日期
                    {
                        sb.AppendLine(@"AND a.set_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                    else if (filterObj.ContainsKey("filter_sure_date"))//按确认日期
                    {
                        sb.AppendLine(@"AND a.sure > 0 AND a.sure_date BETWEEN CONVERT(VARCHAR(10),@filter_begdate,126)+' 00:00:00' AND CONVERT(VARCHAR(10),@filter_enddate,126)+' 23:59:59'");
                    }
                }
                // Keeps an order if any of its u_orderemp rows has the given employee.
                if (filterObj.ContainsKey("emp_id"))
                    sb.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_orderemp AS t1 (NOLOCK) WHERE t1.emp_id = @filter_emp_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                // Keeps an order if at least one of its lines is clothing of the given style.
                if (filterObj.ContainsKey("style_id"))
                    sb.AppendLine(@"AND EXISTS(SELECT TOP 1 1 FROM (SELECT t1.code FROM dbo.u_ordersub AS t1 (NOLOCK) INNER JOIN dbo.b_clothing AS t2 ON t2.id = t1.clothing_id WHERE t2.style_id = @filter_style_id GROUP BY code) AS k1 WHERE a.id = k1.code)");
                if (filterObj.ContainsKey("customer_id"))
                    sb.AppendLine(@"AND a.customer_id = @filter_customer_id");
            }

            // Stage two makes one row per order and clothing_id. For example, lines with nums 2 at
            // 10 and nums 3 at 12 give nums 5, s_price 11 and spsums 56. The states column maps
            // sure 0→0, 1→2 and -1→3, and any other value gives NULL. Dates are cut to MM-DD.
            sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT CAST(a.id AS VARCHAR(50)) AS id,
       CASE WHEN ISNULL(a.sure ,0) = 0 THEN 0 WHEN ISNULL(a.sure ,0) = 1 THEN 2 WHEN ISNULL(a.sure ,0) = -1 THEN 3 END AS states,
	   a.boxid,a.selltype,c.mobtel,c.name AS customer_name,d.depotid,d.s_name AS depot_name,
	   e.code AS employeid,e.name AS employe_name,b.clothing_id,b.nums,b.discount,b.s_price,b.spsums,
       RIGHT(CAST(a.set_date AS DATE),5) AS set_date,
       RIGHT(CAST(a.sure_date AS DATE),5) AS sure_date,a.comment,a.update_name,a.update_date
INTO #temp_summery
FROM dbo.u_order AS a (NOLOCK)
INNER JOIN (
	SELECT t1.code,t1.clothing_id,SUM(t1.nums) AS nums,AVG(t1.discount) AS discount,AVG(t1.s_price) AS s_price,SUM(t1.nums * t1.s_price) AS spsums
	FROM u_ordersub AS t1 (NOLOCK) 
	INNER JOIN #temp_id AS t2 ON t1.code = t2.id
	GROUP BY t1.code,t1.clothing_id
) AS b ON a.id = b.code
INNER JOIN #temp_id AS tba ON a.id = tba.id
LEFT JOIN dbo.h_customer AS c (NOLOCK) ON a.customer_id = c.id
INNER JOIN dbo.b_depot AS d (NOLOCK) ON a.depot_id = d.id
LEFT JOIN dbo.b_employe AS e (NOLOCK) ON a.vip_emp_id = e.id
WHERE 1 = 1");
            if (!string.IsNullOrEmpty(p.Get("filterData").Value))
            {
                // The keyword is matched as a substring of the customer name, the employee code or
                // name, or boxid.
                if (filterObj.ContainsKey("filter_keywords"))
                    sb.AppendLine(@"
AND (c.name like '%'+@filter_search_text+'%' 
OR e.code LIKE '%'+@filter_search_text+'%' 
OR e.name LIKE '%'+@filter_search_text+'%' 
OR a.boxid LIKE '%'+@filter_search_text+'%' )");
            }

            // Stage three numbers rows as xuhao by boxid descending, then style, color, size order
            // and size. The image_url prefix is added only when the style has a non-empty image
            // path.
            sb.AppendLine(@"
SELECT a.*,ROW_NUMBER() OVER(ORDER BY a.boxid DESC,c.styleid,d.colorid,e.showorder,e.sizeid) AS xuhao,CAST(c.id AS VARCHAR(50)) AS style_id,b.clothingid,c.styleid,c.s_name AS style_name,c.st_type,c.st_month,
       d.colorid,d.colorname AS color_name,e.sizeid,CASE WHEN ISNULL(c.image_url,'')!='' THEN @image_url+c.image_url ELSE null END AS image_url,f.name AS st_brand,c.jy_price
INTO " + temp_main + @"
FROM #temp_summery AS a
INNER JOIN dbo.b_clothing AS b (NOLOCK) ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c (NOLOCK) ON b.style_id = c.id
INNER JOIN dbo.b_color AS d (NOLOCK) ON b.color_id = d.id
INNER JOIN dbo.b_size AS e (NOLOCK) ON b.size_id = e.id
LEFT JOIN dbo.b_looksub AS f (NOLOCK) ON c.brand_id = f.id
WHERE 1 = 1");

            // The style filter is applied again to the detail rows, so an order that has several
            // styles shows only the lines of the chosen style.
            if (filterObj.ContainsKey("style_id"))
                sb.AppendLine(@"AND c.id = @filter_style_id");

            // A missing begin date binds as 1900-01-01, a missing end date binds as today in
            // yyyy-MM-dd, and a null image_url binds as an empty string.
            db.Query(sb.ToString(), new { d_type = d_type, filter_sys_depot_id = p.Depot_Id, filter_customer_id = filterObj.GetString("customer_id"), filter_style_id = filterObj.GetString("style_id"), filter_emp_id = filterObj.GetString("emp_id"), filter_states = filterObj.GetString("filter_states"), filter_begdate = string.IsNullOrWhiteSpace(filterObj.GetString("filter_begdate")) ? "1900-01-01" : filterObj.GetString("filter_begdate"), filter_enddate = string.IsNullOrWhiteSpace(filterObj.GetString("filter_enddate")) ? System.DateTime.Now.ToString("yyyy-MM-dd") : filterObj.GetString("filter_enddate"), filter_search_text = filterObj.GetString("filter_keywords"), image_url = image_url ?? "" });
            
            StringBuilder strMainSql = new StringBuilder();
            // The paging query reads every column of the temp_main table filled by the batch
            // above.
            strMainSql.AppendLine("SELECT * FROM " + temp_main);
            pt.Sql = strMainSql.ToString();
            // The key "boxid desc" given to the paging step matches the boxid-descending order
            // used for xuhao.
            pt.PrimaryKey = "boxid desc";

            var result = db.PageQuery(pt, new { });

            return result;
        }

		#endregion
    }

    
}

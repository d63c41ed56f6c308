/*
 * Reads retail sales-ranking rows from a table the caller has already filled and names: one method
 * returns them as a paged list, the other returns a single totals row. The columns of the totals
 * row depend on the report menu name in the parameters, and on the grouping for the ranking menu.
 * Both methods send the table name straight into the SQL text, so that table must exist and be
 * reachable through db before either is called.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 配货业务数据处理
    /// </summary>
    public partial class DABiReport
    {

        /// <summary>
        /// 零售销售排名列表
        /// </summary>
        public DbPageTable GetRetailRankPageInfo(DbBase db, DbPageTable pt, string table_temp, CloudParamEntity  p)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("SELECT * FROM " + table_temp + " AS a");

            // PageQuery is given the whole table as its base query, with no filter or ordering
            // added here, plus the table name as MainTempTable.
            pt.Sql = s.ToString();
            pt.MainTempTable = table_temp;
            return ((DbFactory)db).PageQuery(pt, new
            {
               
            });
           
        }


        /// <summary>
        /// 零售销售排名数量合计
        /// </summary>
        public DbArray GetRetailRankSummery(DbBase db,string table_temp, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // Unmatched menu names fall to the last branch, which returns only the three plain
            // sums.
            if (p.Get("filter_report_menu_name").Value == "销售排名")
            {
                // Only a grouping other than "店铺" adds depot_count to the totals.
                if (p.Get("filter_group").Value == "店铺")
                { 
                     // Each rate is truncated to two decimals, not rounded. For example, mb_sums
                     // totalling 200 and spsums totalling 153 give 0.765, then 7650 after the
                     // multiply, so the result is "76.50%". spsums is counted only on rows whose
                     // mb_sums is non-zero, and a zero target total yields "0.00%".
                     s.AppendLine(@"
SELECT TOP 1 SUM(a.mb_sums) AS mb_sums,SUM(a.znums) AS znums,SUM(a.spsums) AS spsums,SUM(a.fcalcsums) AS fcalcsums,
			 CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(CASE WHEN ISNULL(a.mb_sums,0) = 0 THEN 0 ELSE ISNULL(a.spsums,0) END) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
			 CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(CASE WHEN ISNULL(a.mb_sums,0) = 0 THEN 0 ELSE ISNULL(a.fcalcsums,0) END) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
FROM " + table_temp + " AS a"); 
                }
                else
                {
                     s.AppendLine(@"
SELECT TOP 1 SUM(a.depot_count) AS depot_count,SUM(a.mb_sums) AS mb_sums,SUM(a.znums) AS znums,SUM(a.spsums) AS spsums,SUM(a.fcalcsums) AS fcalcsums,
			 CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(CASE WHEN ISNULL(a.mb_sums,0) = 0 THEN 0 ELSE ISNULL(a.spsums,0) END) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_js_rate,
			 CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.mb_sums,0)) = 0 THEN 0 ELSE CAST(SUM(CASE WHEN ISNULL(a.mb_sums,0) = 0 THEN 0 ELSE ISNULL(a.fcalcsums,0) END) / SUM(ISNULL(a.mb_sums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS mb_reach_sx_rate
FROM " + table_temp + " AS a"); 
                }
            }
            else if (p.Get("filter_report_menu_name").Value == "售罄率")
            {
                 // The sell-through rate is znums / (znums + k_nums). For example, 30 and 10 give
                 // "75.00%".
                 s.AppendLine(@"
SELECT TOP 1 SUM(a.znums) AS znums,SUM(a.k_nums) AS k_nums,
			 CAST(CAST(FLOOR((CASE WHEN SUM(ISNULL(a.znums,0) + ISNULL(a.k_nums,0)) = 0 THEN 0 ELSE SUM(ISNULL(a.znums,0)) / CAST(SUM(ISNULL(a.znums,0) + ISNULL(a.k_nums,0)) AS NUMERIC(18, 6)) END) * 100 * 100) / 100 AS NUMERIC(18,2)) AS VARCHAR(24)) + '%' AS salae_over_rate
FROM " + table_temp + " AS a"); 
            }
            else
            {
                s.AppendLine(@"
SELECT TOP 1 SUM(a.znums) AS znums,SUM(a.spsums) AS spsums,SUM(a.fcalcsums) AS fcalcsums
FROM " + table_temp + " AS a");
            }

            return ((DbFactory)db).Query(s.ToString(), new { });
        }
    }
}

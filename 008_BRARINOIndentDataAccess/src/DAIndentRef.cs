/*
 * Builds four order-statistics reports over headers with d_type=0 joined to their style lines and
 * styles. The AddPowerGetdpt and AddPowerStyle calls on the same builder come first because the
 * query joins the #getdpt and #sty tables they set up, limiting rows to depots and styles the user
 * may see. Every query leaves out headers referenced by u_quota.cz_id, keeps cr_date between the
 * two bound values, and sorts by header code. The methods differ only in the columns selected and
 * in returning DataTable or DbArray.
 */
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Indent.DataAccess
{
    public class DAIndentRef
    {
        /// <summary>
        ///  发单统计--指令货期表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="filter_begdate"></param>
        /// <param name="filter_enddate"></param>
        /// <returns></returns>
        public DataTable Getindentdh(DbBase db, CloudParamEntity p, string filter_begdate, string filter_enddate)
        {
            

            // Each call uses a new builder, so the permission tables and the query run together on
            // one builder.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            
                // 获取当前人员的店铺权限
                builder.AddPowerGetdpt(p);
                // 获取当前人员的款式权限
                builder.AddPowerStyle(p);
           

            // Cloud字符串转对象
            DbObject searchJson = Cloud.Public.JsonHelper.JsonToDbObject(p.Data);
            //添加查询语句
            builder.Append(@"
SELECT c.styleid,c.s_name AS style_name,a.code,b.j_price as dj_price,c.j_price,c.id AS style_id,a.id 
FROM u_indent a
LEFT JOIN u_indentstyle b ON a.id=b.code
LEFT JOIN dbo.b_style c ON b.style_id=c.id
LEFT JOIN dbo.b_depot d ON a.depot_id=d.id
INNER JOIN #getdpt gdpt ON gdpt.id = a.depot_id
INNER JOIN #sty sty ON sty.id = b.style_id
WHERE a.d_type=0 AND b.code IS NOT NULL AND not exists(select * from u_quota t1 where t1.cz_id = a.id)
AND a.cr_date between @filter_begdate and @filter_enddate
ORDER BY a.code
");
            // Only the two date strings are bound; BETWEEN includes both ends.
            return builder.QueryTable(new { filter_begdate, filter_enddate });

        }

        /// <summary>
        ///  发单统计--出货单价表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="filter_begdate"></param>
        /// <param name="filter_enddate"></param>
        /// <returns></returns>
        public DataTable Getindentdh2(DbBase db, CloudParamEntity p, string filter_begdate, string filter_enddate)
        {
            // The price report takes all four prices and the discount from the style line rather
            // than from the style.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            // 获取当前人员的店铺权限
            builder.AddPowerGetdpt(p);
            // 获取当前人员的款式权限
            builder.AddPowerStyle(p);


            // Cloud字符串转对象
            DbObject searchJson = Cloud.Public.JsonHelper.JsonToDbObject(p.Data);
            //添加查询语句
            builder.Append(@"
SELECT c.styleid,c.s_name AS style_name,a.code,b.j_price,b.x_price,b.discount,b.s_price,c.id AS style_id,a.id 
FROM u_indent a
LEFT JOIN u_indentstyle b ON a.id=b.code
LEFT JOIN dbo.b_style c ON b.style_id=c.id
LEFT JOIN dbo.b_depot d ON a.depot_id=d.id
INNER JOIN #getdpt gdpt ON gdpt.id = a.depot_id
INNER JOIN #sty sty ON sty.id = b.style_id
WHERE a.d_type=0 AND b.code IS NOT NULL AND not exists(select * from u_quota t1 where t1.cz_id = a.id) 
AND a.cr_date between @filter_begdate and @filter_enddate
ORDER BY a.code
");
            return builder.QueryTable(new { filter_begdate, filter_enddate });

        }

        /// <summary>
        /// 发单-数量颜色汇总查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="filter_begdate"></param>
        /// <param name="filter_enddate"></param>
        /// <returns></returns>
        public DbArray Getindentdhsx(DbBase db, CloudParamEntity p, string filter_begdate, string filter_enddate)
        {
            // Header quantity znums and the style-line id (style_code) are added so the caller can
            // tie each row to its details. The style's j_price falls back to 0 when NULL.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            // 获取当前人员的店铺权限
            builder.AddPowerGetdpt(p);
            // 获取当前人员的款式权限
            builder.AddPowerStyle(p);


            // Cloud字符串转对象
            DbObject searchJson = Cloud.Public.JsonHelper.JsonToDbObject(p.Data);
            //添加查询语句
            builder.Append(@"
SELECT c.styleid,c.s_name AS style_name,a.code,b.j_price as dj_price,ISNULL(c.j_price,0) as j_price,c.x_price,b.discount,a.znums,c.id AS style_id,a.id,b.id AS style_code 
FROM u_indent a
LEFT JOIN u_indentstyle b ON a.id=b.code
LEFT JOIN dbo.b_style c ON b.style_id=c.id
LEFT JOIN dbo.b_depot d ON a.depot_id=d.id
INNER JOIN #getdpt gdpt ON gdpt.id = a.depot_id
INNER JOIN #sty sty ON sty.id = b.style_id
WHERE a.d_type=0 AND b.code IS NOT NULL AND not exists(select * from u_quota t1 where t1.cz_id = a.id)
AND a.cr_date between @filter_begdate and @filter_enddate
ORDER BY a.code
");
            // Returns a DbArray through builder.Query instead of a DataTable.
            return builder.Query(new { filter_begdate, filter_enddate });
        }

        /// <summary>
        /// 发单统计--执行折扣表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="filter_begdate"></param>
        /// <param name="filter_enddate"></param>
        /// <returns></returns>
        public DbArray Getindentdhzk(DbBase db, CloudParamEntity p, string filter_begdate, string filter_enddate)
        {
            // The INNER JOIN to #sty on b.style_id drops headers with no style line, even though
            // u_indentstyle is LEFT JOINed. A NULL x_price on the style line is reported as 0.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            // 获取当前人员的店铺权限
            builder.AddPowerGetdpt(p);
            // 获取当前人员的款式权限
            builder.AddPowerStyle(p);


            // Cloud字符串转对象
            DbObject searchJson = Cloud.Public.JsonHelper.JsonToDbObject(p.Data);
            //添加查询语句
            builder.Append(@"
SELECT c.styleid,c.s_name AS style_name,a.code,b.j_price,ISNULL(b.x_price,0) as x_price,b.discount,b.s_price,a.znums,c.id AS style_id,a.id,b.id AS style_code 
FROM u_indent a
LEFT JOIN u_indentstyle b ON a.id=b.code
LEFT JOIN dbo.b_style c ON b.style_id=c.id
LEFT JOIN dbo.b_depot d ON a.depot_id=d.id
INNER JOIN #getdpt gdpt ON gdpt.id = a.depot_id
INNER JOIN #sty sty ON sty.id = b.style_id
WHERE a.d_type=0 AND b.code IS NOT NULL AND not exists(select * from u_quota t1 where t1.cz_id = a.id) 
AND a.cr_date between @filter_begdate and @filter_enddate
ORDER BY a.code
");
            return builder.Query(new { filter_begdate, filter_enddate });
        }
    }
}

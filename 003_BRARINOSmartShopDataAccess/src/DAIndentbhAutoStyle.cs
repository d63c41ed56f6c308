/*
 * Builds replenishment quantities from a depot's retail sales. The getRetailData method sums one
 * depot's stock records of form type 12 per clothing item over a date range into a generated
 * table. It then copies the source depot's p_num stock into kp_nums and sets bh_nums to the
 * smaller of sales and stock. It returns the table name, which getTempTablData later reads for the
 * items to move. The queryRetailData method runs the same steps but returns the rows directly.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.SqlClient;

namespace BRARINO.SmartShop.DataAccess
{
    /// <summary>
    /// Holds no state; every call builds its own SqlBuilderEntity, and only the returned table name
    /// links one call to the next.
    /// </summary>
    public class DAIndentbhAutoStyle
    {
        /// <summary>
        /// The depot_id, filter_begdate and filter_enddate parameters select the sales, and
        /// setdepot_id selects the depot whose stock caps the quantity.
        /// </summary>
        public string getRetailData(DbBase db, CloudParamEntity p)
        {
            var sql = new SqlBuilderEntity(db);
            // AddPowerStyle is called before the SQL below, which reads #sty and keeps only items
            // whose style_id appears there.
            sql.AddPowerStyle(p);
            // Writes one row per clothing item, which is a style, colour and size, with ls_nums as
            // its summed sales; bh_nums and kp_nums start as NULL int columns for the updates that
            // follow. sys_xuhao numbers the rows by style, colour and size order.
            sql.AppendLine(@"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid,MAX(c1.colorid),MAX(s1.showorder)) AS  sys_xuhao,
	b.id,b.clothingid,c.styleid,c.s_name AS style_name,
	c.helpid,MAX(c1.colorid) AS colorid,MAX(c1.colorname) AS color_name,
	MAX(s1.sizeid) AS sizeid,MAX(d.name) AS brand_name,
	MAX(c.st_year) AS st_year,MAX(c.st_month) AS st_month,
	MAX(c.st_dl) AS st_dl,MAX(c.st_xl) AS st_xl,MAX(c.st_xz) AS st_xz,
	SUM(a.nums) AS ls_nums,cast(null as int) AS bh_nums,cast(null as int) as kp_nums
into @@temptable
FROM dbo.b_stock_records a ,dbo.b_clothing b,dbo.b_style c,dbo.view_brand d,dbo.b_color c1,dbo.b_size s1
WHERE formtype = 12
	AND a.depot_id = @depot_id
	AND a.clothing_id = b.id
	AND a.sure_date BETWEEN @begdate AND @enddate
	AND b.style_id = c.id
	AND c.brand_id = d.id
	AND b.color_id = c1.id AND b.size_id = s1.id
    AND exists(select 1 from #sty t1 where t1.id = b.style_id)
GROUP BY b.id,b.clothingid,c.styleid,c.s_name,c.helpid;");
            // Items without a matching view_b_stock row at setdepot_id keep kp_nums as NULL.
            sql.AppendLine(@"update a
set a.kp_nums = b.p_num
from @@temptable a,view_b_stock b
where a.id = b.clothing_id and b.depot_id = @setdepot_id;");
            // Sets bh_nums to the smaller of stock and sales, for example ls_nums 5 and kp_nums 3
            // give 3. If either value is NULL or at most 0, bh_nums stays NULL.
            sql.AppendLine(@"
update @@temptable 
set bh_nums = case when isnull(kp_nums,0)>isnull(ls_nums,0) then isnull(ls_nums,0) else isnull(kp_nums,0) end 
where isnull(kp_nums,0) > 0 and isnull(ls_nums,0) > 0;

");
            sql.Execute(new
            {
                depot_id = p.Get("depot_id").Value,
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                setdepot_id = p.Get("setdepot_id").Value
            });

            // The table outlives this call; pass this name to getTempTablData.
            return sql.TableName;
        }

        /// <summary>
        /// Same sales, stock and quantity steps as getRetailData, but it returns the table's rows
        /// instead of its name.
        /// </summary>
        public DbArray queryRetailData(DbBase db, CloudParamEntity p)
        {
            var sql = new SqlBuilderEntity(db);
            sql.AddPowerStyle(p);
            sql.AppendLine(@"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid,MAX(c1.colorid),MAX(s1.showorder)) AS  sys_xuhao,
	b.id,b.clothingid,c.styleid,c.s_name AS style_name,
	c.helpid,MAX(c1.colorid) AS colorid,MAX(c1.colorname) AS color_name,
	MAX(s1.sizeid) AS sizeid,MAX(d.name) AS brand_name,
	MAX(c.st_year) AS st_year,MAX(c.st_month) AS st_month,
	MAX(c.st_dl) AS st_dl,MAX(c.st_xl) AS st_xl,MAX(c.st_xz) AS st_xz,
	SUM(a.nums) AS ls_nums,cast(null as int) AS bh_nums,cast(null as int) as kp_nums
into @@temptable
FROM dbo.b_stock_records a ,dbo.b_clothing b,dbo.b_style c,dbo.view_brand d,dbo.b_color c1,dbo.b_size s1
WHERE formtype = 12
	AND a.depot_id = @depot_id
	AND a.clothing_id = b.id
	AND a.sure_date BETWEEN @begdate AND @enddate
	AND b.style_id = c.id
	AND c.brand_id = d.id
	AND b.color_id = c1.id AND b.size_id = s1.id
    AND exists(select 1 from #sty t1 where t1.id = b.style_id)
GROUP BY b.id,b.clothingid,c.styleid,c.s_name,c.helpid;");
            sql.AppendLine(@"update a
set a.kp_nums = b.p_num
from @@temptable a,view_b_stock b
where a.id = b.clothing_id and b.depot_id = @setdepot_id;");
            sql.AppendLine(@"
update @@temptable 
set bh_nums = case when isnull(kp_nums,0)>isnull(ls_nums,0) then isnull(ls_nums,0) else isnull(kp_nums,0) end 
where isnull(kp_nums,0) > 0 and isnull(ls_nums,0) > 0;
");
            sql.AppendLine(@"update a
set a.kp_nums = b.p_num
from @@temptable a,view_b_stock b
where a.id = b.clothing_id and b.depot_id = @setdepot_id;");
            // The final SELECT is what sql.Query hands back as the DbArray.
            sql.AppendLine(@"select *
from @@temptable;");
            return sql.Query(new
            {
                depot_id = p.Get("depot_id").Value,
                begdate = p.Get("filter_begdate").Value,
                enddate = p.Get("filter_enddate").Value,
                setdepot_id = p.Get("setdepot_id").Value
            });
        }

        /// <summary>
        /// temptable is the name returned by getRetailData and is formatted straight into the SQL
        /// text.
        /// </summary>
        public DbArray getTempTablData(DbBase db, string temptable)
        {
            // Drops rows whose bh_nums is NULL or at most 0, and renames the columns to
            // clothing_id and nums.
            var dtsql = string.Format(@"select id as clothing_id,bh_nums as nums
from {0} a
where isnull(a.bh_nums,0)>0", temptable);
            return db.Query(dtsql);
        }

    }
}

/*
 * Builds replenishment quantities for automatic allocation by style, from either retail sales or a
 * stored quota. The getRetailData and getQuotaData methods each write one row per clothing item
 * into a generated table. They fill kp_nums from stock at setdepot_id and set bh_nums to the
 * smaller of that stock and the demand in ls_nums, then return the table name. The getTempTablData
 * method reads that table and groups the positive quantities into numbered boxes, one per style,
 * and getQuotaItem loads a quota header row by id.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.SmartShop.DataAccess
{
    public class DAQuotaAutoStyle
    {
        /// <summary>
        /// Works like the sales query in DAIndentbhAutoStyle, except that sys_xuhao ranks the
        /// best-selling items first, so the item with the highest SUM(a.nums) gets 1.
        /// </summary>
        public string getRetailData(DbBase db, CloudParamEntity p)
        {
            var sql = new SqlBuilderEntity(db);
            sql.AddPowerStyle(p);

            sql.AppendLine(@"SELECT ROW_NUMBER()OVER(ORDER BY SUM(a.nums) desc,c.styleid,max(c1.colorid),max(s1.showorder)) AS  sys_xuhao,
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
GROUP BY b.id,b.clothingid,c.styleid,c.s_name,c.helpid
ORDER BY SUM(a.nums) desc,c.styleid,max(c1.colorid),max(s1.showorder);");

            sql.AppendLine(@"update a
set a.kp_nums = b.p_num
from @@temptable a,view_b_stock b
where a.id = b.clothing_id and b.depot_id = @setdepot_id;");

            // ls_nums 4 with kp_nums 10 gives bh_nums 4. A NULL or non-positive value on either
            // side leaves bh_nums NULL.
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

            return sql.TableName;
        }

        public DbObject getQuotaItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_quota where id = @id", new
                {
                    id = id
                }
                );
        }

        /// <summary>
        /// temptable is a name returned by getRetailData or getQuotaData.
        /// </summary>
        public DbArray getTempTablData(DbBase db, string temptable)
        {
            // Drops any #temp left on the connection first, so the SELECT INTO does not fail when
            // called again. DENSE_RANK gives each style one boxid, numbered by the style's total
            // bh_nums in descending order, with ties broken by styleid. For example, style A
            // totalling 12 gets box 1 and style B totalling 7 gets box 2. Every row of a style
            // shares its box.
            var dtsql = string.Format(@"IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT DENSE_RANK() OVER(ORDER BY SUM(bh_nums) DESC,a.styleid) AS boxid,a.styleid
INTO #temp
FROM {0} a
WHERE isnull(a.bh_nums,0)>0
GROUP BY a.styleid

SELECT b.boxid,a.styleid,a.id as clothing_id,bh_nums as nums 
FROM {0} a
INNER JOIN #temp b ON a.styleid=b.styleid
WHERE isnull(a.bh_nums,0)>0
ORDER BY b.boxid", temptable);
            return db.Query(dtsql);
        }

        /// <summary>
        /// Demand comes from u_quotasub lines whose code equals the parameter named id, so ls_nums
        /// holds quota quantities here; no depot or date filter applies.
        /// </summary>
        public string getQuotaData(DbBase db, CloudParamEntity p)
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
FROM dbo.u_quotasub a ,dbo.b_clothing b,dbo.b_style c,dbo.view_brand d,dbo.b_color c1,dbo.b_size s1
WHERE a.code = @code
	AND a.clothing_id = b.id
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

            // Only code and setdepot_id are bound, matching the two parameters the SQL above uses.
            sql.Execute(new
            {
                code = p.Get("id").Value,
                setdepot_id = p.Get("setdepot_id").Value
            });
            return sql.TableName;
        }
    }
}

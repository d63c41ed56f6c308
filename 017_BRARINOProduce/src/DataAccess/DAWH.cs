/*
 * Reads and writes stock, bill, style and pricing rows for a clothing business by building SQL
 * text and running it through the DbBase or DbPower connection that each method receives. Read
 * methods join bill lines to the style, color, size, supplier and stock tables and return DbArray
 * results. The larger write methods run several statements in one batch: they create missing SKUs
 * for a style and color, then optionally add retail and shipping price documents for the depots of
 * a merchant's child merchants. Helper methods keep derived data in step, such as header totals
 * recomputed from line rows and per-depot price rows in s_followpricestyc. The class keeps no
 * state between calls, so every call depends only on its arguments and the database.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// Has no fields: each method runs its SQL on the connection passed in, so the caller decides
    /// which database and which transaction, if any, the statements share.
    /// </summary>
    public class DAWH
    {
        /// <summary>
        /// Lists at most 1000 confirmed stock-in bills (sure &gt; 0) for one supplier and one depot
        /// whose confirm date falls in the range, newest first. BETWEEN includes both ends. Only
        /// bills with a cz_id are kept. Because the WHERE clause tests b.id, a bill whose supplier
        /// row is missing drops out even though the join is a LEFT JOIN.
        /// </summary>
        public DbArray GetIndepotBill(DbBase db,string supplier_id,string depot_id,DateTime startdate,DateTime enddate)
        {
            string sql = @"
select top 1000  a.id,a.code,a.sure_date,b.s_name as suppliername,a.znums as nums, 
a.cr_date,a.cr_name,a.comment from u_indepot a 
left join b_supplier b on a.supplier_id=b.id
left join u_indepotplan c on a.cz_id=c.id
where (a.sure_date between @startdate and @enddate) and a.sure>0 and 
b.id=@supplier_id and 
a.depot_id=@depot_id and a.cz_id is not null 
--and c.d_type=10 
order by a.sure_date desc ";
            // The anonymous object's property names must match the @ names in the SQL, because the
            // values are bound by name.
            return db.Query(sql,
                new {startdate = startdate,enddate=enddate,supplier_id=supplier_id,depot_id=depot_id});
        }

        /// <summary>
        /// Returns the lines of one stock-in bill with style, color and size codes and names. The
        /// line rows' code column is compared with the id passed in, so lines point at their bill
        /// through code. The query has no ORDER BY, so the database decides the row order.
        /// </summary>
        public DbArray GetIndepotBillInfoById(DbBase db, string id)
        {
            string sql = @"
select 
e.styleid,
e.s_name as stylename,
c.colorid,
c.colorname,
d.sizeid,
d.sizename,
a.nums
from u_indepotsub a left join b_clothing b on a.clothing_id=b.id
left join b_color c on b.color_id=c.id
left join b_size d on b.size_id=d.id
left join b_style e on b.style_id=e.id
where a.code=@id
";
            return db.Query(sql, new {id = id});
        }
        /// <summary>
        /// Merges the lines of several stock-in bills into one row per SKU. Quantities are summed
        /// across the bills, and each row carries the stock count k_num held in setdepot_id. The
        /// list of bill codes is passed as one string instead of a table parameter. Rows come back
        /// ordered by style code, color display order, color code and size display order.
        /// </summary>
        public DbArray GetIndepotSubsByIds(DbBase db, string ids,string setdepot_id)
        {
            // The charindex test matches a code only as a whole list item. The ids string has its
            // parentheses, quotes and spaces removed and is wrapped in commas. For example,
            // "('11', '12')" becomes ",11,12,". Code 11 is then found as ",11,", and code 1 is
            // not. Because the sell price and stock count are in the GROUP BY, a style with two
            // sell price rows gives two rows per SKU.
            string sql = @"
select 
a.clothing_id,
b.clothingid,
e.id as style_id,
e.styleid,
e.s_name as stylename,
e.helpid,
p.s_price,
c.id as color_id,
c.colorid,
c.colorname,
d.id as size_id,
d.sizeid,
d.sizename,
f.s_name as suppliername,
sum(a.nums) as nums,
s.k_num as k_nums
from u_indepotsub a left join b_clothing b on a.clothing_id=b.id
left join b_color c on b.color_id=c.id
left join b_size d on b.size_id=d.id
left join b_style e on b.style_id=e.id
left join b_supplier f on e.supplier_id=f.id
left join b_style_sellprice p on e.id=p.style_id
left join b_stock s(nolock) on(s.depot_id=@setdepot_id and a.clothing_id=s.clothing_id)
where charindex(',' + cast(a.code as varchar(50)) + ',', ',' + replace(replace(replace(replace(@ids,'(',''),')',''),'''',''),' ','') + ',') > 0
group by 
a.clothing_id,
b.clothingid,
e.id,
e.styleid,
e.s_name,
e.helpid,
p.s_price,
e.x_price,
c.id,
c.colorid,
c.colorname,
d.id,
d.sizeid,
d.sizename,
f.s_name,
c.showorder,
d.showorder,
s.k_num
--ORDER BY f.s_name,e.x_price
ORDER BY E.STYLEID, C.SHOWORDER,C.COLORID,D.SHOWORDER;
";
            // The stock join reads with nolock, so the counts may include changes that other
            // sessions have not yet committed.
            return db.Query(sql, new {setdepot_id = setdepot_id, ids = ids});
        }

        /// <summary>
        /// Lists the depots the user has both access to and has selected, read from a per-user
        /// permission table. The table name is built by string.Format: {0} is the database holding
        /// the permission tables, {1} is the user id appended to the table name, and {2} is the
        /// business database that holds b_depot.
        /// </summary>
        public DbArray GetSelectdps(DbPower db,string dbbase,string dbname, string userid, int d_type)
        {          
            string sql = string.Format(@"
select power.id as depot_id,b.depotid,b.s_name as depotname,b.merchant_id from {0}.dbo.power_dpt{1} as power left join {2}.dbo.b_depot b on power.id=b.id 
where power.access = 1 and power.selection=1
", dbname, userid, dbbase);
            // A d_type of 0 means no depot-type filter. Any other value is appended as a literal.
            // For example, 10 adds " and b.d_type=10".
            if (d_type != 0)
            {
                sql += string.Format(" and b.d_type={0}", d_type);
            }
            // The SQL has no @ parameters, so an empty object is passed.
            return db.Query(sql, new { });
        }
        /// <summary>
        /// Returns every SKU of each style the user has selected in their per-user style permission
        /// table. Each SKU carries its stock in setdepot_id, and a SKU with no stock row shows 0
        /// instead of NULL. Rows are ordered by supplier name and then by the style's x_price. The
        /// format slots follow the same pattern as GetSelectdps.
        /// </summary>
        public DbArray GetskusBySelectedStyle(DbPower db, string dbbase, string dbname, string userid,string setdepot_id)
        {
            string sql = string.Format(@"
select 
a.id as clothing_id,
a.clothingid,
a.style_id,
c.styleid,
c.s_name as stylename,
c.helpid,
p.s_price,
a.color_id,
d.colorid,
d.colorname,
a.size_id,
e.sizeid,
e.sizename,
isnull(b.k_num,0) as nums,
f.s_name as suppliername
from {2}.dbo.b_clothing a left join {2}.dbo.b_stock b(nolock) on (b.depot_id=@setdepot_id and a.id=b.clothing_id)
left join {2}.dbo.b_style c on a.style_id=c.id
left join {2}.dbo.b_color d on a.color_id=d.id
left join {2}.dbo.b_size e on a.size_id=e.id 
left join {2}.dbo.b_supplier f on c.supplier_id=f.id 
left join {2}.dbo.b_style_sellprice p on c.id=p.style_id
where a.style_id in(select power.id from {0}.dbo.power_sty{1} as power where power.access = 1 and power.selection=1)
order by f.s_name,c.x_price 

", dbname, userid, dbbase);
            return db.Query(sql, new { setdepot_id = setdepot_id });
        }

        /// <summary>
        /// Returns one row per selected style. nums is the sum of stock over all of the style's
        /// SKUs in the depot. The isnull sits inside SUM, so a style with no stock rows in that
        /// depot gets NULL rather than 0.
        /// </summary>
        public DbArray GetSelectStyles(DbPower db, string dbbase, string dbname, string userid, string depot_id)
        {
            string sql = string.Format(@"
select 
power.id as style_id,
b.styleid,
b.s_name as stylename,
f.s_name as suppliername,
b.helpid,
(select sum(isnull(aa.k_num,0)) from {2}.dbo.b_stock aa(nolock) where aa.depot_id=@depot_id and aa.clothing_id in(select id from {2}.dbo.b_clothing bb where bb.style_id=power.id)) as nums
from {0}.dbo.power_sty{1} as power 
left join {2}.dbo.b_style b on power.id=b.id 
left join {2}.dbo.b_supplier f on b.supplier_id=f.id
where power.access = 1 and power.selection=1
order by f.s_name,b.x_price
", dbname, userid, dbbase);
            return db.Query(sql, new { depot_id = depot_id });
        }

        /// <summary>
        /// Same as GetSelectStyles, plus the sell price and the year, month and st_xl fields. It
        /// also adds a states column: 0 or 1 when brand_id equals one of two fixed ids, and 2 for
        /// any other brand. Rows are ordered by supplier code and style code instead of supplier
        /// name and price.
        /// </summary>
        public DbArray GetSelectStyles8(DbPower db, string dbbase, string dbname, string userid, string depot_id)
        {
            string sql = string.Format(@"
select 
CASE b.brand_id WHEN 5755200352647138074 THEN 0 WHEN 4714627624358100369 THEN 1 ELSE 2 END AS states,
power.id as style_id,
b.styleid,
b.s_name as stylename,
f.s_name as suppliername,
b.helpid,
p.s_price,
b.st_year,
b.st_month,
b.st_xl,
(select sum(isnull(aa.k_num,0)) from {2}.dbo.b_stock aa(nolock) where aa.depot_id=@depot_id and aa.clothing_id in(select id from {2}.dbo.b_clothing bb where bb.style_id=power.id)) as nums
from {0}.dbo.power_sty{1} as power 
left join {2}.dbo.b_style b on power.id=b.id 
left join {2}.dbo.b_supplier f on b.supplier_id=f.id
left join {2}.dbo.b_style_sellprice p on b.id=p.style_id
where power.access = 1 and power.selection=1
order by f.supplierid,b.styleid
", dbname, userid, dbbase);
            return db.Query(sql, new { depot_id = depot_id });
        }

        /// <summary>
        /// Overload without a depot: returns all b_style columns for the user's selected styles,
        /// with no stock figures and no ordering.
        /// </summary>
        public DbArray GetSelectStyles(DbPower db, string dbbase, string dbname, string userid)
        {          
            string sql = string.Format(@"
select 
*
from {2}.dbo.b_style where id in(select power.id from {0}.dbo.power_sty{1} as power
where power.access = 1 and power.selection=1)
", dbname, userid, dbbase);
            return db.Query(sql, new { });
        }
        /// <summary>
        /// Finds the styles recorded in c_yxpy_djhistory for the merchant that have a SKU whose
        /// color has d_type 10 and a color price equal to price. The color and size joins give one
        /// row per SKU, and the GROUP BY folds them back to one row per style. states is 0 for one
        /// fixed brand id and 1 for any other brand. depot_id is used only for the stock total.
        /// </summary>
        public DbArray GetHisPriceSty(DbBase db, string depot_id, string merchant_id,decimal price)
        {
            string sql = string.Format(@"
select 
CASE WHEN b.brand_id=5755200352647138074 THEN 0 ELSE 1 END AS states,
a.style_id,
b.styleid,
b.s_name AS stylename,
f.supplierid,
f.s_name AS suppliername,
b.helpid,
p.s_price,
b.st_year,
b.st_month,
b.st_xl,
(select sum(isnull(aa.k_num,0)) from view_b_stock aa where aa.depot_id=@depot_id and aa.clothing_id in(select id from b_clothing bb where bb.style_id=a.style_id)) as nums
from c_yxpy_djhistory a 
left join b_style b on a.style_id=b.id
left join b_clothing c on c.style_id=b.id
left join b_color d ON c.color_id=d.id
LEFT JOIN b_size e ON c.size_id=e.id
LEFT JOIN b_supplier f ON b.supplier_id=f.id
left join b_style_sellprice p on b.id=p.style_id
where a.merchant_id=@merchant_id
AND d.d_type=10 AND d.x_price=@price
GROUP BY b.brand_id,a.style_id,b.styleid,b.s_name,f.supplierid,f.s_name,b.helpid,p.S_PRICE, b.st_year,b.st_month,b.st_xl
order by f.supplierid,b.styleid
");
            return db.Query(sql, new {depot_id=depot_id,merchant_id=merchant_id,price=price});
        }
        /// <summary>
        /// Lists styles that have non-zero stock in the depot but no c_yxpy_djhistory row for the
        /// merchant. Stock rows from other depots find no b_clothing match because the depot test
        /// sits in the join condition, so their style_id is NULL and the IS NOT NULL filter drops
        /// them. The outer query then discards styles whose summed stock is 0 or NULL.
        /// </summary>
        public DbArray GetHasStockNoDJSty(DbBase db, string depot_id, string merchant_id)
        {
            string sql = string.Format(@"
select * from(
select 
CASE WHEN b.brand_id=5755200352647138074 THEN 0 ELSE 1 END AS states,
a.style_id,
b.styleid,
b.s_name AS stylename,
f.supplierid,
f.s_name AS suppliername,
b.helpid,
p.s_price,
b.st_year,
b.st_month,
b.st_xl,
(select sum(isnull(aa.k_num,0)) from view_b_stock aa where aa.depot_id=@depot_id and aa.clothing_id in(select id from b_clothing bb where bb.style_id=a.style_id)) as nums
from view_b_stock sto
left join b_clothing a on (sto.depot_id=@depot_id and sto.clothing_id=a.id)
left join b_style b on a.style_id=b.id
left join b_color d ON a.color_id=d.id
LEFT JOIN b_size e ON a.size_id=e.id
LEFT JOIN b_supplier f ON b.supplier_id=f.id
left join b_style_sellprice p on b.id=p.style_id
where a.style_id IS NOT NULL and not exists(select 1 from c_yxpy_djhistory bb where bb.merchant_id=@merchant_id and bb.style_id=a.style_id)
GROUP BY b.brand_id,a.style_id,b.styleid,b.s_name,f.supplierid,f.s_name,b.helpid,p.s_price,b.st_year,b.st_month,b.st_xl
) as a 
where isnull(a.nums,0)<>0
order by a.supplierid,a.styleid

");
            return db.Query(sql, new { depot_id = depot_id, merchant_id = merchant_id });
        }
        /// <summary>
        /// Returns every style of one fixed brand id with states fixed at 1. Each row takes its
        /// s_price from the style's own x_price rather than from b_style_sellprice, and carries its
        /// summed stock in the depot, which is NULL when there are no stock rows.
        /// </summary>
        public DbArray GetZJSty(DbBase db, string depot_id, string merchant_id)
        {
            string sql = string.Format(@"
select 
1 as states,
a.id as style_id,
a.styleid,
a.s_name AS stylename,
b.supplierid,
b.s_name AS suppliername,
a.helpid,
a.x_price as s_price,
a.st_year,
a.st_month,
a.st_xl,
(select sum(isnull(aa.k_num,0)) from view_b_stock aa where aa.depot_id=@depot_id and aa.clothing_id in(select id from b_clothing bb where bb.style_id=a.id)) as nums
FROM b_style a 
left join b_supplier b on a.supplier_id=b.id
WHERE a.brand_id=5755200352647138074

");
            return db.Query(sql, new { depot_id = depot_id, merchant_id = merchant_id });
        }
        /// <summary>
        /// Returns the SKU lines of one sell bill, matched on code, with their style, color, size
        /// and supplier details and the line quantity. Rows are ordered by style code, color code
        /// and size display order. states uses the same two-way brand test as GetHisPriceSty.
        /// </summary>
        public DbArray GetSellSub(DbBase db, string id)
        {
            string sql = @"
select 
CASE WHEN s.brand_id=5755200352647138074 THEN 0 ELSE 1 END AS states,
a.id as clothing_id,
s.styleid,
s.s_name as stylename,
s.x_price,
s.st_year,
s.st_month,
s.st_xl,
c.colorid,
c.colorname,
d.sizeid,
d.sizename,
e.s_name as suppliername,
a.nums
from 
u_sellsub a left join b_clothing b on a.clothing_id=b.id
left join b_style s on b.style_id=s.id
left join b_color c on b.color_id=c.id
left join b_size d on b.size_id=d.id
left join b_supplier e on s.supplier_id=e.id
where code=@id
order by s.styleid,c.colorid,d.showorder

";
            return db.Query(sql,new {id=id});
        }
        /// <summary>
        /// Returns the style rows of one sell bill with prices, supplier and the three-way states
        /// flag. nums is the style's current stock in depot_id, not the quantity stored on the bill
        /// row.
        /// </summary>
        public DbArray GetSellStyle(DbBase db, string id,string depot_id)
        {
            string sql = @"
select 
CASE s.brand_id WHEN 5755200352647138074 THEN 0 WHEN 4714627624358100369 THEN 1 ELSE 2 END AS states,
s.id as style_id,
s.styleid,
s.s_name as stylename,
s.x_price,
s.st_year,
s.st_month,
s.st_xl,
s.helpid,
p.s_price,
e.supplierid,
e.s_name as suppliername,
--a.nums,
(select sum(isnull(aa.k_num,0)) from view_b_stock aa where aa.depot_id=@depot_id and aa.clothing_id in(select id from b_clothing bb where bb.style_id=a.style_id)) as nums
from 
u_sellstyle a 
left join b_style s on s.id=a.style_id
left join b_supplier e on s.supplier_id=e.id
left join b_style_sellprice p on s.id=p.style_id
where code=@id
order by e.supplierid,s.styleid

";
            return db.Query(sql, new { id = id,depot_id=depot_id});
        }

        /// <summary>
        /// Inserts the sell header. addsellsub only updates existing u_sellstyle rows, so the
        /// header and the style rows must be written with addsell and addsellstyle before any lines
        /// are added.
        /// </summary>
        public void addsell(DbBase db, object data)
        {
            db.Insert("u_sell", data);
        }
        public void addsellstyle(DbBase db, object data)
        {
            db.Insert("u_sellstyle", data);
        }

        /// <summary>
        /// Adds one SKU line to a sell bill. The costs and prices are copied from the style row,
        /// the discount is set to 1 and s_price to x_price. If style_id matches no b_style row, no
        /// line is inserted. The MERGE then recomputes the totals for every style row of the bill
        /// from all of its lines. For example, lines of 3 and 2 under one style_code give the style
        /// row nums 5. Style rows with no match are not created.
        /// </summary>
        public void addsellsub(DbBase db, string id, string code, string style_code, string clothing_id, int nums,string style_id)
        {
            string sql = @"
insert into u_sellsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
select @id,@code,@style_code,@clothing_id,@nums,j_cost,j_price,x_price,1,x_price from b_style where id=@style_id;

MERGE INTO u_sellstyle AS aa
USING
(
	SELECT a.style_code,SUM(a.nums) AS nums,MAX(a.j_cost) as j_cost,MAX(a.j_price) as j_price,MAX(x_price) as x_price
	FROM dbo.u_sellsub a
	WHERE a.code = @code
	GROUP BY a.style_code
	) AS bb ON aa.id = bb.style_code AND aa.code = @code
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.j_cost=bb.j_cost,aa.j_price=bb.j_price,aa.x_price=bb.x_price,aa.discount=1,aa.s_price=bb.x_price;
";

            // nums is bound as an int, and each of the other parameters as a string.
            db.Execute(sql, new { id = id, code = code, style_code = style_code, clothing_id = clothing_id, nums = nums, style_id = style_id });
        }

        /// <summary>
        /// Returns every SKU of one style with its stock in the depot, 0 when absent, given twice
        /// as nums and old_nums. For colors with d_type 10, tz_price is the color code with its
        /// leading zeros removed: zeros become spaces, the left side is trimmed, and the remaining
        /// spaces turn back into zeros. For example, "00120" becomes "  12 ", then "12 ", then
        /// "120". For any other color, tz_price is the style's x_price.
        /// </summary>
        public DbArray GetSKUStockByStyle(DbBase db, string style_id,string depot_id)
        {
            string sql = @"
select 
a.id as clothing_id,
a.clothingid,
a.style_id,
a.color_id,
a.size_id,
isnull(b.k_num,0) as nums,
isnull(b.k_num,0) as old_nums,
case when c.d_type=10 then REPLACE(ltrim(replace(a.colorid,'0',' ')),' ','0')
else d.x_price end AS tz_price
from b_clothing a left join view_b_stock b on (b.depot_id=@depot_id and a.id=b.clothing_id)
left join b_color c on a.color_id=c.id
left join b_style d on a.style_id=d.id
where a.style_id=@style_id 
ORDER BY a.clothingid
";
            return db.Query(sql, new {  style_id = style_id,depot_id= depot_id });
        }

        /// <summary>
        /// Runs one batch that creates the missing SKUs of a style for one color and links the new
        /// style-color row to an existing row through subc_id. The batch fills #sub with one row
        /// for each of the style's sizes and each color whose code and price match, keeping only
        /// combinations whose composed clothingid (style code + color code + size code) does not
        /// exist yet. It then writes b_stylesubc, b_clothing and b_clothingsub in that order.
        /// Finally it can add retail and shipping price documents. The return value is whatever
        /// db.Execute reports.
        /// </summary>
        public int BranchBreakColor(DbBase db, string addRetail,string addSell,string style_id, string subc_id, string colorid, decimal x_price, string userid, string username, string merchant_id, string id1, string id2, string code1, string code2)
        {
            // A #sub left over in the session is dropped first so that the CREATE TABLE does not
            // fail when the same connection runs the batch twice.
            string sql = string.Format(@"
  --DECLARE @style_id VARCHAR(50)='4670690972767046475'
  --DECLARE @subc_id VARCHAR(50)='4783308679584667196'
  --DECLARE @colorid VARCHAR(50)='3696'
  --DECLARE @x_price DECIMAL=3696;
  --DECLARE @userid VARCHAR(50)='1015';
  --DECLARE @username VARCHAR(50)='张小明';
  --DECLARE @merchant_id VARCHAR(50)='5389880023565354445';
  --DECLARE @id1 VARCHAR(50)='456787654575435'
  --DECLARE @id2 VARCHAR(50)='234567654387565'
  --DECLARE @code1 VARCHAR(50)='RJ1015-20180901-000003'
  --DECLARE @code2 VARCHAR(50)='FJ1015-20180901-000002'
 
 IF OBJECT_ID(N'tempdb.dbo.#sub') IS NOT NULL DROP TABLE #sub;
 CREATE TABLE #sub
 ([status] VARCHAR(50),
 [price] VARCHAR(50),
 [colorid] VARCHAR(50),
 [colorname] VARCHAR(50),
 size_id VARCHAR(50),
 sizeid VARCHAR(50),
 sizename VARCHAR(50),
 styleid VARCHAR(50),clothingid VARCHAR(50),color_id VARCHAR(50),subc_id VARCHAR(50));
 INSERT INTO #sub (
  [status],
  price,
  colorid,
  colorname,
  size_id,
  sizeid,
  sizename,
  styleid,
  clothingid,
  color_id,
  subc_id)
 SELECT 
 CASE WHEN f.clothingid IS NULL THEN '新增'
 ELSE '已生成' END AS 'status',
 CAST(a.x_price AS INT) AS price,
  a.colorid,
  a.colorname,
  d.id,
  d.sizeid,
  d.sizename,
  e.styleid,
  (e.styleid+a.colorid+d.sizeid) AS clothingid,
  a.id AS color_id,
  b.id AS subc_id
  FROM b_color a LEFT JOIN dbo.b_stylesubc b ON (b.id=@subc_id)
  LEFT JOIN dbo.b_stylesubs c ON(c.style_id=@style_id)
  LEFT JOIN b_size d ON c.size_id=d.id
  LEFT JOIN b_style e ON e.id=@style_id
  LEFT join b_clothing f ON (e.styleid+a.colorid+d.sizeid=f.clothingid)
  WHERE a.colorid=@colorid AND a.x_price=@x_price AND f.clothingid IS NULL 
  
  --SELECT * FROM #sub

  --插入b_stylesubc表数据
  INSERT INTO b_stylesubc( [id]
      ,[states]
      ,[style_id]
      ,[color_id]
      ,[stylecolor]
      ,[image_url]
      ,[cr_name]
      ,[cr_date]
      ,[update_date]
      ,[update_name]
      ,[comment]
      ,[dj_states]
      ,[cz_color_id])
  SELECT dbo.func_newid(),1,@style_id,MAX(S.color_id),MAX(s.styleid+s.colorid),NULL,@username,GETDATE(),GETDATE(),@username,'拆色',1,MAX(S.subc_id) FROM #sub S HAVING COUNT(1)>0;
  
  --插入b_clothing表数据
  MERGE INTO dbo.b_clothing AS t
  USING (SELECT t1.*,t2.j_price,t2.x_price,t2.pj_price,t2.px_price,t2.j_cost,t2.h_cost FROM #sub t1 LEFT JOIN b_style t2 ON t1.styleid=t2.styleid) AS s
  ON t.clothingid=s.clothingid
  WHEN NOT MATCHED THEN
  INSERT([id]
      ,[style_id]
      ,[color_id]
      ,[size_id]
      ,[j_cost]
      ,[j_price]
      ,[x_price]
      ,[pj_price]
      ,[px_price]
      ,[cr_name]
      ,[cr_date]
      ,[update_name]
      ,[update_date]
      ,[clothingid]
      ,[oldclothing]
      ,[oldclothing_id]
      ,[styleid]
      ,[colorid]
      ,[sizeid]
      ,[rptsize_id]) VALUES(dbo.func_newid(),@style_id,s.color_id,s.size_id,s.j_cost,s.j_price,s.x_price,s.pj_price,s.px_price,@username,GETDATE(),@username,GETDATE(),s.clothingid,NULL,NULL,s.styleid,s.colorid,s.sizeid,null);
  
   --插入b_clothingsub表数据
  MERGE INTO dbo.b_clothingsub AS t
  USING (SELECT t1.*,t2.id FROM #sub t1 LEFT JOIN dbo.b_clothing t2 ON t1.clothingid=t2.clothingid) AS s
  ON (t.tmid=s.clothingid and t.clothingid=s.clothingid)
  WHEN NOT MATCHED THEN
  INSERT([id]
      ,[tmid]
      ,[states]
      ,[code]
      ,[clothingid]
      ,[styleid]
      ,[colorid]
      ,[sizeid]
      ,[update_date]) VALUES(dbo.func_newid(),s.clothingid,0,s.id,s.clothingid,s.styleid,s.colorid,s.sizeid,GETDATE());
  
  IF @addRetail='1'
  BEGIN
  --插入零售定价数据-业务表(u_retailpricefollow,u_retailpricefollowdpt,u_retailpricefollowsub)
  MERGE INTO dbo.u_retailpricefollow AS T
  USING (SELECT @id1 as id) as S
  ON (T.id=S.id)
  WHEN NOT MATCHED THEN INSERT(id ,
            code ,
            bill ,
            states ,
            d_type ,
            selltype ,
            set_date ,
            set_text ,
            cr_name ,
            cr_date ,
            chk_sure ,
            chk_user ,
            chk_name ,
            chk_date ,
            chk_comment ,
            sure ,
            sure_user ,
            sure_name ,
            sure_date ,
            sure_comment ,
            comment ,
            update_name ,
            update_date,
            merchant_id
    )  
  VALUES  ( @id1 , -- id - bigint
            @code1 , -- code - varchar(100)
            null , -- bill - varchar(100)
            2 , -- states - int
            0 , -- d_type - int
            null , -- selltype - varchar(100)
            GETDATE() , -- set_date - datetime
            '拆色定价自动生成' , -- set_text - varchar(300)
            @username , -- cr_name - varchar(100)
            GETDATE() , -- cr_date - datetime
            1 , -- chk_sure - int
            @userid , -- chk_user - varchar(100)
            @username , -- chk_name - varchar(100)
            GETDATE() , -- chk_date - datetime
            '' , -- chk_comment - varchar(300)
            1 , -- sure - int
            @userid , -- sure_user - varchar(100)
            @username , -- sure_name - varchar(100)
            GETDATE() , -- sure_date - datetime
            '' , -- sure_comment - varchar(300)
            '' , -- comment - varchar(300)
            @username , -- update_name - varchar(100)
            GETDATE(),  -- update_date - datetime
@merchant_id
          );

  IF NOT EXISTS (SELECT 1 FROM u_retailpricefollowdpt WHERE CODE=@id1)
  BEGIN
  INSERT INTO dbo.u_retailpricefollowdpt(id,code,depot_id)
  SELECT dbo.func_newid(),@id1,a.id FROM dbo.b_depot a WHERE a.merchant_id IN(SELECT m.id FROM dbo.b_merchant m WHERE m.parentid=@merchant_id)
  END

  INSERT INTO dbo.u_retailpricefollowsub([id]
      ,[code]
      ,[style_id]
      ,[color_id]
      ,[j_price]
      ,[x_price]
      ,[discount]
      ,[s_price]
      ,[update_name]
      ,[update_date])
  SELECT dbo.func_newid(),@id1,@style_id,MAX(s.color_id),MAX(s.j_price),MAX(s.price),1,MAX(s.price),@username,GETDATE() FROM (SELECT t1.*,t2.j_price,t2.x_price,t2.pj_price,t2.px_price,t2.j_cost,t2.h_cost FROM #sub t1 LEFT JOIN b_style t2 ON t1.styleid=t2.styleid) s HAVING COUNT(1)>0;
  END
  
  IF @addSell='1'
  BEGIN
  --插入发货定价数据-业务表(u_sellpricefollow,u_sellpricefollowdpt,u_sellpricefollowsub)
  MERGE INTO dbo.u_sellpricefollow AS T
  USING (SELECT @id2 as id) as S
  ON (T.id=S.id)
  WHEN NOT MATCHED THEN INSERT
          ( id ,
            code ,
            bill ,
            states ,
            d_type ,
            selltype ,
            set_date ,
            set_text ,
            cr_name ,
            cr_date ,
            chk_sure ,
            chk_user ,
            chk_name ,
            chk_date ,
            chk_comment ,
            sure ,
            sure_user ,
            sure_name ,
            sure_date ,
            sure_comment ,
            comment ,
            update_name ,
            update_date,
            merchant_id
          )
  VALUES  ( @id2 , -- id - bigint
            @code2 , -- code - varchar(100)
            null , -- bill - varchar(100)
            2 , -- states - int
            0 , -- d_type - int
            null , -- selltype - varchar(100)
            GETDATE() , -- set_date - datetime
            '拆色定价自动生成' , -- set_text - varchar(300)
            @username , -- cr_name - varchar(100)
            GETDATE() , -- cr_date - datetime
            1 , -- chk_sure - int
            @userid , -- chk_user - varchar(100)
            @username , -- chk_name - varchar(100)
            GETDATE() , -- chk_date - datetime
            '' , -- chk_comment - varchar(300)
            1 , -- sure - int
            @userid , -- sure_user - varchar(100)
            @username , -- sure_name - varchar(100)
            GETDATE() , -- sure_date - datetime
            '' , -- sure_comment - varchar(300)
            '' , -- comment - varchar(300)
            @username , -- update_name - varchar(100)
            GETDATE(), -- update_date - datetime
            @merchant_id
          );

  IF NOT EXISTS (SELECT 1 FROM u_sellpricefollowdpt WHERE CODE=@id2)
  BEGIN
  INSERT INTO dbo.u_sellpricefollowdpt(id,code,depot_id)
  SELECT dbo.func_newid(),@id2,a.id FROM dbo.b_depot a WHERE a.merchant_id IN(SELECT m.id FROM dbo.b_merchant m WHERE m.parentid=@merchant_id)
  END

  IF NOT EXISTS (SELECT 1 FROM u_sellpricefollowsub WHERE CODE=@id2 AND STYLE_ID=@style_id)
  BEGIN
  INSERT INTO dbo.u_sellpricefollowsub([id]
      ,[code]
      ,[style_id]
      ,[j_price]
      ,[x_price]
      ,[discount]
      ,[s_price]
      ,[update_name]
      ,[update_date])
  SELECT dbo.func_newid(),@id2,@style_id,MAX(s.j_price),MAX(s.price),1,MAX(s.price),@username,GETDATE() FROM (SELECT t1.*,t2.j_price,t2.x_price,t2.pj_price,t2.px_price,t2.j_cost,t2.h_cost FROM #sub t1 LEFT JOIN b_style t2 ON t1.styleid=t2.styleid) s HAVING COUNT(1)>0;
  END  
END
");

            // Every @ name used in the batch, including the two '1' flags, is supplied here. A
            // missing property would leave its parameter undeclared and the batch would fail.
            return db.Execute(sql, new {
                subc_id = subc_id,
                style_id = style_id,
                colorid = colorid,
                x_price = x_price,
                userid = userid,
                username = username,
                merchant_id = merchant_id,
                id1 = id1,
                id2 = id2,
                code1 = code1,
                code2 = code2,
                addRetail = addRetail,
                addSell = addSell
            });
        }
        /// <summary>
        /// Same batch as BranchBreakColor without a source style-color row: #sub is built without
        /// b_stylesubc and cz_color_id is written as NULL. The b_stylesubc step is a MERGE grouped
        /// by style code and color code and keyed on style and color id, so running the method
        /// again for an existing pair adds no second row. As before, b_clothingsub must follow
        /// b_clothing because its code column is looked up from the newly inserted SKU ids.
        /// </summary>
        public int BranchDJ(DbBase db, string addRetail, string addSell, string style_id, string subc_id, string colorid, decimal x_price, string userid, string username, string merchant_id, string id1, string id2, string code1, string code2)
        {
            // The price document steps match BranchBreakColor: the header is merged by id1 or id2
            // so that one document can collect several styles. Depot rows are added only once per
            // document, going to each depot whose merchant's parentid is merchant_id. HAVING
            // COUNT(1)>0 keeps the MAX aggregates from producing an all-NULL row when #sub is
            // empty.
            string sql = string.Format(@"
  --DECLARE @style_id VARCHAR(50)='4670690972767046475'
  --DECLARE @colorid VARCHAR(50)='3696'
  --DECLARE @x_price DECIMAL=3696;
  --DECLARE @userid VARCHAR(50)='1015';
  --DECLARE @username VARCHAR(50)='张小明';
  --DECLARE @merchant_id VARCHAR(50)='5389880023565354445';
  --DECLARE @id1 VARCHAR(50)='456787654575435'
  --DECLARE @id2 VARCHAR(50)='234567654387565'
  --DECLARE @code1 VARCHAR(50)='RJ1015-20180901-000003'
  --DECLARE @code2 VARCHAR(50)='FJ1015-20180901-000002'
 
 IF OBJECT_ID(N'tempdb.dbo.#sub') IS NOT NULL DROP TABLE #sub;
 CREATE TABLE #sub
 ([status] VARCHAR(50),
 [price] VARCHAR(50),
 [colorid] VARCHAR(50),
 [colorname] VARCHAR(50),
 size_id VARCHAR(50),
 sizeid VARCHAR(50),
 sizename VARCHAR(50),
 styleid VARCHAR(50),clothingid VARCHAR(50),color_id VARCHAR(50),subc_id VARCHAR(50));
 INSERT INTO #sub (
  [status],
  price,
  colorid,
  colorname,
  size_id,
  sizeid,
  sizename,
  styleid,
  clothingid,
  color_id,
  subc_id)
 SELECT 
 CASE WHEN f.clothingid IS NULL THEN '新增'
 ELSE '已生成' END AS 'status',
 CAST(a.x_price AS INT) AS price,
  a.colorid,
  a.colorname,
  d.id,
  d.sizeid,
  d.sizename,
  e.styleid,
  (e.styleid+a.colorid+d.sizeid) AS clothingid,
  a.id AS color_id,
  '' as subc_id
  FROM b_color a
  LEFT JOIN dbo.b_stylesubs c ON(c.style_id=@style_id)
  LEFT JOIN b_size d ON c.size_id=d.id
  LEFT JOIN b_style e ON e.id=@style_id
  LEFT join b_clothing f ON (e.styleid+a.colorid+d.sizeid=f.clothingid)
  WHERE a.colorid=@colorid AND a.x_price=@x_price AND f.clothingid IS NULL 
  
  --SELECT * FROM #sub

  --插入b_stylesubc表数据
  MERGE INTO b_stylesubc AS t
  USING
  (
    SELECT 
    @style_id as style_id,
    MAX(aa.color_id) as color_id,
    aa.styleid,
    aa.colorid
    FROM #sub aa
    GROUP BY aa.styleid,aa.colorid
    --SELECT *,@style_id as style_id FROM #sub
  ) AS s on t.style_id=s.style_id and t.color_id=s.color_id
  WHEN NOT MATCHED THEN INSERT([id]
      ,[states]
      ,[style_id]
      ,[color_id]
      ,[stylecolor]
      ,[image_url]
      ,[cr_name]
      ,[cr_date]
      ,[update_date]
      ,[update_name]
      ,[comment]
      ,[dj_states]
      ,[cz_color_id])
  VALUES(dbo.func_newid(),1,@style_id,s.color_id,s.styleid+s.colorid,NULL,@username,GETDATE(),GETDATE(),@username,'拆色',1,NULL);
  
  --INSERT INTO b_stylesubc( [id]
  --   ,[states]
  --    ,[style_id]
  --    ,[color_id]
  --    ,[stylecolor]
  --    ,[image_url]
  --    ,[cr_name]
  --    ,[cr_date]
  --    ,[update_date]
  --   ,[update_name]
  --    ,[comment]
  --    ,[dj_states]
  --    ,[cz_color_id])
  --SELECT dbo.func_newid(),1,@style_id,MAX(S.color_id),MAX(s.styleid+s.colorid),NULL,@username,GETDATE(),GETDATE(),@username,'拆色',1,NULL FROM #sub S;
  
  --插入b_clothing表数据
  MERGE INTO dbo.b_clothing AS t
  USING (SELECT t1.*,t2.j_price,t2.x_price,t2.pj_price,t2.px_price,t2.j_cost,t2.h_cost FROM #sub t1 LEFT JOIN b_style t2 ON t1.styleid=t2.styleid) AS s
  ON t.clothingid=s.clothingid
  WHEN NOT MATCHED THEN
  INSERT([id]
      ,[style_id]
      ,[color_id]
      ,[size_id]
      ,[j_cost]
      ,[j_price]
      ,[x_price]
      ,[pj_price]
      ,[px_price]
      ,[cr_name]
      ,[cr_date]
      ,[update_name]
      ,[update_date]
      ,[clothingid]
      ,[oldclothing]
      ,[oldclothing_id]
      ,[styleid]
      ,[colorid]
      ,[sizeid]
      ,[rptsize_id]) VALUES(dbo.func_newid(),@style_id,s.color_id,s.size_id,s.j_cost,s.j_price,s.x_price,s.pj_price,s.px_price,@username,GETDATE(),@username,GETDATE(),s.clothingid,NULL,NULL,s.styleid,s.colorid,s.sizeid,null);
  
   --插入b_clothingsub表数据
  MERGE INTO dbo.b_clothingsub AS t
  USING (SELECT t1.*,t2.id FROM #sub t1 LEFT JOIN dbo.b_clothing t2 ON t1.clothingid=t2.clothingid) AS s
  ON (t.tmid=s.clothingid and t.clothingid=s.clothingid)
  WHEN NOT MATCHED THEN
  INSERT([id]
      ,[tmid]
      ,[states]
      ,[code]
      ,[clothingid]
      ,[styleid]
      ,[colorid]
      ,[sizeid]
      ,[update_date]) VALUES(dbo.func_newid(),s.clothingid,0,s.id,s.clothingid,s.styleid,s.colorid,s.sizeid,GETDATE());
  
  IF @addRetail='1'
  BEGIN
  --插入零售定价数据-业务表(u_retailpricefollow,u_retailpricefollowdpt,u_retailpricefollowsub)
  MERGE INTO dbo.u_retailpricefollow AS T
  USING (SELECT @id1 as id) as S
  ON (T.id=S.id)
  WHEN NOT MATCHED THEN INSERT(id ,
            code ,
            bill ,
            states ,
            d_type ,
            selltype ,
            set_date ,
            set_text ,
            cr_name ,
            cr_date ,
            chk_sure ,
            chk_user ,
            chk_name ,
            chk_date ,
            chk_comment ,
            sure ,
            sure_user ,
            sure_name ,
            sure_date ,
            sure_comment ,
            comment ,
            update_name ,
            update_date,
            merchant_id
    )  
  VALUES  ( @id1 , -- id - bigint
            @code1 , -- code - varchar(100)
            null , -- bill - varchar(100)
            2 , -- states - int
            0 , -- d_type - int
            null , -- selltype - varchar(100)
            GETDATE() , -- set_date - datetime
            '拆色定价自动生成' , -- set_text - varchar(300)
            @username , -- cr_name - varchar(100)
            GETDATE() , -- cr_date - datetime
            1 , -- chk_sure - int
            @userid , -- chk_user - varchar(100)
            @username , -- chk_name - varchar(100)
            GETDATE() , -- chk_date - datetime
            '' , -- chk_comment - varchar(300)
            1 , -- sure - int
            @userid , -- sure_user - varchar(100)
            @username , -- sure_name - varchar(100)
            GETDATE() , -- sure_date - datetime
            '' , -- sure_comment - varchar(300)
            '' , -- comment - varchar(300)
            @username , -- update_name - varchar(100)
            GETDATE(),  -- update_date - datetime
@merchant_id
          );

  IF NOT EXISTS (SELECT 1 FROM u_retailpricefollowdpt WHERE CODE=@id1)
  BEGIN
  INSERT INTO dbo.u_retailpricefollowdpt(id,code,depot_id)
  SELECT dbo.func_newid(),@id1,a.id FROM dbo.b_depot a WHERE a.merchant_id IN(SELECT m.id FROM dbo.b_merchant m WHERE m.parentid=@merchant_id)
  END

  INSERT INTO dbo.u_retailpricefollowsub([id]
      ,[code]
      ,[style_id]
      ,[color_id]
      ,[j_price]
      ,[x_price]
      ,[discount]
      ,[s_price]
      ,[update_name]
      ,[update_date])
  SELECT dbo.func_newid(),@id1,@style_id,MAX(s.color_id),MAX(s.j_price),MAX(s.price),1,MAX(s.price),@username,GETDATE() FROM (SELECT t1.*,t2.j_price,t2.x_price,t2.pj_price,t2.px_price,t2.j_cost,t2.h_cost FROM #sub t1 LEFT JOIN b_style t2 ON t1.styleid=t2.styleid) s HAVING COUNT(1)>0;
  END
  
  IF @addSell='1'
  BEGIN
  --插入发货定价数据-业务表(u_sellpricefollow,u_sellpricefollowdpt,u_sellpricefollowsub)
  MERGE INTO dbo.u_sellpricefollow AS T
  USING (SELECT @id2 as id) as S
  ON (T.id=S.id)
  WHEN NOT MATCHED THEN INSERT
          ( id ,
            code ,
            bill ,
            states ,
            d_type ,
            selltype ,
            set_date ,
            set_text ,
            cr_name ,
            cr_date ,
            chk_sure ,
            chk_user ,
            chk_name ,
            chk_date ,
            chk_comment ,
            sure ,
            sure_user ,
            sure_name ,
            sure_date ,
            sure_comment ,
            comment ,
            update_name ,
            update_date,
            merchant_id
          )
  VALUES  ( @id2 , -- id - bigint
            @code2 , -- code - varchar(100)
            null , -- bill - varchar(100)
            2 , -- states - int
            0 , -- d_type - int
            null , -- selltype - varchar(100)
            GETDATE() , -- set_date - datetime
            '拆色定价自动生成' , -- set_text - varchar(300)
            @username , -- cr_name - varchar(100)
            GETDATE() , -- cr_date - datetime
            1 , -- chk_sure - int
            @userid , -- chk_user - varchar(100)
            @username , -- chk_name - varchar(100)
            GETDATE() , -- chk_date - datetime
            '' , -- chk_comment - varchar(300)
            1 , -- sure - int
            @userid , -- sure_user - varchar(100)
            @username , -- sure_name - varchar(100)
            GETDATE() , -- sure_date - datetime
            '' , -- sure_comment - varchar(300)
            '' , -- comment - varchar(300)
            @username , -- update_name - varchar(100)
            GETDATE(), -- update_date - datetime
            @merchant_id
          );

  IF NOT EXISTS (SELECT 1 FROM u_sellpricefollowdpt WHERE CODE=@id2)
  BEGIN
  INSERT INTO dbo.u_sellpricefollowdpt(id,code,depot_id)
  SELECT dbo.func_newid(),@id2,a.id FROM dbo.b_depot a WHERE a.merchant_id IN(SELECT m.id FROM dbo.b_merchant m WHERE m.parentid=@merchant_id)
  END

  IF NOT EXISTS (SELECT 1 FROM u_sellpricefollowsub WHERE CODE=@id2 AND STYLE_ID=@style_id)
  BEGIN
  INSERT INTO dbo.u_sellpricefollowsub([id]
      ,[code]
      ,[style_id]
      ,[j_price]
      ,[x_price]
      ,[discount]
      ,[s_price]
      ,[update_name]
      ,[update_date])
  SELECT dbo.func_newid(),@id2,@style_id,MAX(s.j_price),MAX(s.price),1,MAX(s.price),@username,GETDATE() FROM (SELECT t1.*,t2.j_price,t2.x_price,t2.pj_price,t2.px_price,t2.j_cost,t2.h_cost FROM #sub t1 LEFT JOIN b_style t2 ON t1.styleid=t2.styleid) s HAVING COUNT(1)>0;
  END  
END
");

            return db.Execute(sql, new
            {
                subc_id = subc_id,
                style_id = style_id,
                colorid = colorid,
                x_price = x_price,
                userid = userid,
                username = username,
                merchant_id = merchant_id,
                id1 = id1,
                id2 = id2,
                code1 = code1,
                code2 = code2,
                addRetail = addRetail,
                addSell = addSell
            });
        }

        /// <summary>
        /// Records once per merchant, style and color that a price was set. Every b_color row with
        /// the given code gets its own history row, and the MERGE skips combinations already
        /// present, so repeated calls change nothing.
        /// </summary>
        public void insertDJHistory(DbBase db,string merchant_id,string style_id,string colorid)
        {
            string sql = @"
merge into c_yxpy_djhistory as t
using
(
    select 
    @merchant_id as merchant_id,
    @style_id as style_id,
    a.id as color_id
    from b_color a where a.colorid =@colorid
) as s on(t.merchant_id=s.merchant_id and t.style_id=s.style_id and t.color_id=s.color_id)
when not matched then insert(id,merchant_id,style_id,color_id,cr_date)
values(dbo.func_newid(),s.merchant_id,s.style_id,s.color_id,getdate());
";
            db.Execute(sql, new
            {
                merchant_id = merchant_id,
                style_id = style_id,
                colorid = colorid
            });
        }

        /// <summary>
        /// Copies d_type 1 style-color prices across all depots of one merchant. The first step
        /// takes, for each style and color, the highest value of each price column seen in any of
        /// the merchant's depots; the maxima are taken column by column, so they may come from
        /// different rows. The MERGE then inserts that price into every depot that lacks the pair,
        /// using a fixed wide date range. For example, if depot A has style S and color C at 99 and
        /// depot B has nothing, B gets S/C at 99.
        /// </summary>
        public void insertDepotIntoRetailFollowPrice(DbBase db,string merchant_id)
        {
            string sql = @"
--结算方下存在的所有款式 颜色 定价信息
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
select 
aa.d_type,
aa.style_id,
aa.color_id,
max(aa.j_price) as j_price,
max(aa.x_price) as x_price,
max(aa.discount) as discount,
max(aa.s_price) as s_price
into #tmp from 
 b_depot bb left join s_followpricestyc aa on aa.depot_id=bb.id
where bb.merchant_id =@merchant_id
group by aa.d_type,aa.style_id,aa.color_id
having aa.d_type=1;

merge into s_followpricestyc as t
using(
select 
a.id as depot_id,b.*
from b_depot a,#tmp b
where a.merchant_id=@merchant_id
) as s on(t.d_type=s.d_type and t.depot_id=s.depot_id and t.style_id=s.style_id and t.color_id=s.color_id)
when not matched then insert(d_type,depot_id,style_id,color_id,begdate,enddate,j_price,x_price,discount,s_price,cr_date)
values(1,s.depot_id,s.style_id,s.color_id,'1990-01-01','2099-01-01',s.j_price,s.x_price,s.discount,s.s_price,getdate());
";
            db.Execute(sql, new
            {
                merchant_id = merchant_id
            });
        }

        /// <summary>
        /// Returns whether the style already has a b_stylesubc row for the color with this code.
        /// The subquery is compared with =, so more than one b_color row with the same code makes
        /// the query raise an error.
        /// </summary>
        public bool ExistsBreakColor(DbBase db,string style_id, string colorid)
        {
            string sql = @"select 1 from [b_stylesubc] a where a.style_id=@style_id and a.color_id=(select b.id from b_color b where b.colorid=@colorid)";
            return db.ExistsSql(sql,new {style_id= style_id,colorid = colorid });
        }

        /// <summary>
        /// Checks for a SKU by style id, size id and color code. It compares b_clothing.colorid,
        /// the code, not color_id.
        /// </summary>
        public bool ExistsClothing(DbBase db, string style_id, string size_id, string colorid)
        {
            string sql = @"select 1 from [b_clothing] a where a.style_id=@style_id and a.size_id=@size_id and a.colorid=@colorid";
            return db.ExistsSql(sql, new { style_id = style_id, size_id=size_id,colorid = colorid });
        }

        /// <summary>
        /// Writes the color's own x_price as the d_type 1 price of the style and color into every
        /// depot whose merchant has merchant_id as its parent. Missing rows are inserted with
        /// j_price, x_price and s_price all equal and a discount of 1, and existing rows are
        /// overwritten with the new price. The join ON (1=1) pairs every depot with every
        /// b_stylesubc row, and the WHERE clause narrows it to this style and to colors of d_type
        /// 10 with the given code.
        /// </summary>
        public void updateStyleColorRetailPrice(DbBase db,string style_id,string colorid,string merchant_id)
        {
            string sql = string.Format(@"
merge into s_followpricestyc as t
using(
    SELECT a.id as depot_id,b.style_id,c.id as color_id,c.x_price
    FROM dbo.b_depot a 
    left join b_stylesubc b on(1=1)
    left join b_color c on b.color_id=c.id
    WHERE a.merchant_id IN(SELECT m.id FROM dbo.b_merchant m WHERE m.parentid=@merchant_id)
    and c.d_type=10
    and b.style_id=@style_id
    and c.colorid=@colorid
) as s on (t.depot_id=s.depot_id and t.style_id=s.style_id and t.color_id=s.color_id and t.d_type=1)
when not matched then insert(d_type,depot_id,style_id,color_id,begdate,enddate,j_price,x_price,discount,s_price,cr_date)
values(1,s.depot_id,s.style_id,s.color_id,'1990-01-01','2099-01-01',s.x_price,s.x_price,1,s.x_price,getdate())
when matched then update set t.x_price=s.x_price,t.discount=1,t.s_price=s.x_price;
", style_id);
            db.Execute(sql, new { style_id = style_id, colorid = colorid, merchant_id = merchant_id});
        }

        /// <summary>
        /// Like updateStyleColorRetailPrice, but for all d_type 10 colors linked to the style in
        /// b_stylesubc, and insert-only: depots that already have a row keep their price.
        /// </summary>
        public void refreshStyleColorRetailPrice(DbBase db, string style_id,string merchant_id)
        {
            string sql = string.Format(@"
merge into s_followpricestyc as t
using(
SELECT a.id as depot_id,b.style_id,c.id as color_id,c.x_price
FROM dbo.b_depot a 
left join b_stylesubc b on(b.style_id=@style_id)
left join b_color c on b.color_id=c.id
WHERE a.merchant_id IN(SELECT m.id FROM dbo.b_merchant m WHERE m.parentid=@merchant_id)
and c.d_type=10
) as s on (t.depot_id=s.depot_id and t.style_id=s.style_id and t.color_id=s.color_id and t.d_type=1)
when not matched then insert(d_type,depot_id,style_id,color_id,begdate,enddate,j_price,x_price,discount,s_price,cr_date)
values(1,s.depot_id,s.style_id,s.color_id,'1990-01-01','2099-01-01',s.x_price,s.x_price,1,s.x_price,getdate());
");
            db.Execute(sql, new { style_id = style_id, merchant_id = merchant_id });
        }

        /// <summary>
        /// Same insert-only refresh, limited to colors recorded in c_yxpy_djhistory for this
        /// merchant and style, as written by insertDJHistory. The history filter uses merchant_id
        /// itself, while the target depots belong to its child merchants.
        /// </summary>
        public void refreshStyleColorRetailPrice8(DbBase db, string style_id, string merchant_id)
        {
            string sql = string.Format(@"
merge into s_followpricestyc as t
using(
SELECT a.id as depot_id,b.style_id,c.id as color_id,c.x_price
FROM dbo.b_depot a 
left join b_stylesubc b on(b.style_id=@style_id)
left join b_color c on b.color_id=c.id
WHERE a.merchant_id IN(SELECT m.id FROM dbo.b_merchant m WHERE m.parentid=@merchant_id)
and c.d_type=10
and exists(select 1 from c_yxpy_djhistory his where his.merchant_id=@merchant_id and his.style_id=@style_id and his.color_id=c.id)
) as s on (t.depot_id=s.depot_id and t.style_id=s.style_id and t.color_id=s.color_id and t.d_type=1)
when not matched then insert(d_type,depot_id,style_id,color_id,begdate,enddate,j_price,x_price,discount,s_price,cr_date)
values(1,s.depot_id,s.style_id,s.color_id,'1990-01-01','2099-01-01',s.x_price,s.x_price,1,s.x_price,getdate());
");
            db.Execute(sql, new { style_id = style_id, merchant_id = merchant_id });
        }

        /// <summary>
        /// Lists every depot of d_type 10. The SQL takes no parameters, so Query is called without
        /// a parameter object.
        /// </summary>
        public DbArray GetAllFGS(DbBase db)
        {
            string sql = @"select a.id as depot_id,a.depotid,a.s_name as depotname,a.merchant_id from b_depot a where a.d_type=10";
            return db.Query(sql);
        }

        public void AddInventoryMain(DbBase db, object obj)
        {
            db.Insert("u_inventory", obj);
        }
        public void AddInventoryStyle(DbBase db, object obj)
        {
            db.Insert("u_inventorystyle", obj);
        }

        /// <summary>
        /// Inserts the inventory line for the SKU found by style, color and size id. If no SKU
        /// matches, nothing is inserted. If several match, each gets a row with the same id.
        /// </summary>
        public void AddInventorySub(DbBase db,DbObject obj)
        {
            string sql = @"
INSERT INTO u_inventorysub(id,code,style_code,clothing_id,nums)
SELECT @id,@code,@style_code,a.id,@nums FROM b_clothing a 
WHERE a.style_id=@style_id and a.color_id=@color_id and a.size_id=@size_id
";
            // The parameters are read out of the DbObject by name, and nums is read as Int32.
            db.Execute(sql, new { id = obj.GetString("id"), code = obj.GetString("code"), style_code = obj.GetString("style_code"), nums = obj.GetInt32("nums"), style_id = obj.GetString("style_id"), color_id = obj.GetString("color_id"), size_id = obj.GetString("size_id") });
        }

        /// <summary>
        /// Variant that takes a color code instead of a color id and resolves it with TOP 1. The
        /// query has no ORDER BY, so when several colors share the code, which one is used is not
        /// fixed.
        /// </summary>
        public void AddInventorySub8(DbBase db, DbObject obj)
        {
            string sql = @"
INSERT INTO u_inventorysub(id,code,style_code,clothing_id,nums)
SELECT @id,@code,@style_code,a.id,@nums FROM b_clothing a 
WHERE a.style_id=@style_id and a.color_id=(select top 1 aa.id from b_color aa where aa.colorid=@colorid) and a.size_id=@size_id
";
            db.Execute(sql, new { id = obj.GetString("id"), code = obj.GetString("code"), style_code = obj.GetString("style_code"), nums = obj.GetInt32("nums"), style_id = obj.GetString("style_id"), colorid = obj.GetString("colorid"), size_id = obj.GetString("size_id") });
        }

        /// <summary>
        /// Recomputes an inventory bill's totals from its lines. The style rows must be updated
        /// first, because the header total is summed from them. For example, lines of 4 and 6 under
        /// one style give that style 10, and two styles with 10 and 5 give the header znums 15.
        /// Styles without lines get 0 through ISNULL.
        /// </summary>
        public void UpdateSummary(DbBase db, DbObject obj)
        {
            string sql = @"
UPDATE b
SET b.nums=(SELECT ISNULL(SUM(c.nums),0) FROM u_inventorysub c WHERE c.code=@code and c.style_code=b.id )
FROM u_inventorystyle b WHERE b.code=@code

UPDATE a
SET a.znums=(SELECT ISNULL(SUM(b.nums),0) FROM u_inventorystyle b WHERE b.code=@code )
FROM u_inventory a WHERE a.id=@code
";
            db.Execute(sql, new { code = obj.GetString("code") });
        }

        /// <summary>
        /// Returns the id and code of the color with this code, through db.Single.
        /// </summary>
        public DbObject GetColorInfo(DbBase db,string colorid)
        {
            string sql = @"select id,colorid from b_color where colorid=@colorid";
            return db.Single(sql, new { colorid = colorid });
        }

        /// <summary>
        /// Builds the next box id for a prefix. It takes the largest last-five-characters among ids
        /// starting with the prefix, adds 1, pads with zeros and keeps the right five digits. For
        /// example, prefix "B01" with "B0100007" present gives 8, then "00008", then "B0100008".
        /// With no matches, ISNULL turns the missing maximum into 0, so the result ends "00001".
        /// After 99999 the sum is 100000 and the right five digits are "00000".
        /// </summary>
        public string getBoxid(DbBase db,string boxid)
        {
            string sql = @"SELECT RIGHT('000000'+LTRIM(ISNULL(MAX(RIGHT(boxid,5)),0)+1),5) as maxid
FROM dbo.u_stylebox 
WHERE boxid LIKE @boxid+'%'";
            // The query always returns exactly one row because MAX without GROUP BY yields a row
            // even when nothing matches.
            DbObject obj = db.QueryItem(sql, new { boxid = boxid });
            return boxid + obj.GetString("maxid");
        }

        public void addstylebox(DbBase db, object data)
        {
            db.Insert("u_stylebox", data);
        }

        /// <summary>
        /// Adds a quantity of one SKU to a box. An existing line for the same box and SKU has the
        /// quantity added, otherwise a new line is inserted, and the box header's znums grows by
        /// the same amount. Each call adds, so calling twice with the same data counts the quantity
        /// twice. The DbObject must carry id, code, clothing_id and nums.
        /// </summary>
        public void addstyleboxsub(DbBase db, DbObject obj)
        {
            string sql = @"MERGE INTO dbo.u_styleboxsub AS aa
USING
(
	SELECT @id AS id,
		@code AS code,
		@clothing_id AS clothing_id,
		@nums AS nums
	) AS bb ON aa.code = bb.code AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums = ISNULL(aa.nums,0)+ISNULL(bb.nums,0)
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums);

update a
set a.znums = isnull(a.znums,0)+isnull(@nums,0)
from u_stylebox a
where a.id = @code;
";
            db.Execute(sql, obj);

        }

        /// <summary>
        /// Returns a style's stock in one depot as a grid: one row per price, color code and color
        /// name, one column per size code ordered by size display order, and a final total column.
        /// Colors without d_type 10, including SKUs with no color row, use the style price. d_type
        /// 10 colors use their own color price. Either price is replaced by the depot's d_type 1
        /// follow price s_price when one exists.
        /// </summary>
        public DbArray GetStyleColorSizeDetail2(DbBase db, string depot_id, string style_id, string merchant_id)
        {
            // The column list is built by string concatenation over the distinct size codes. For
            // sizes S and M it reads sum(case when #tmp.[sizeid]='S' then [nums] else NULL end) as
            // [S], followed by the same for M. If #tmp is empty, @sql stays NULL, the whole query
            // string becomes NULL, and EXEC returns no result set.
            string sql = string.Format(@"


--DECLARE @depot_id VARCHAR(50)='4691240319408555824'
--DECLARE @style_id VARCHAR(50)='4641426377739959966'
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [clothing_id] VARCHAR(50),
 [style_id] VARCHAR(50),
 [color_id] VARCHAR(50),
 [colorid] VARCHAR(50),
 [colorname] VARCHAR(50),
 [x_price] decimal(18,2),
 [sizeid] VARCHAR(50),
 [nums] INT
)

insert into #tmp(clothing_id,style_id, color_id ,colorid ,colorname ,x_price,sizeid ,nums)
SELECT a.id,a.style_id,a.color_id,b.colorid,b.colorname,
sty.x_price,
s.sizeid,c.k_num
FROM dbo.b_clothing a 
left join b_style sty on a.style_id=sty.id
LEFT JOIN dbo.b_color b ON a.color_id=b.id
LEFT JOIN b_size s ON a.size_id=s.id
LEFT JOIN view_b_stock c ON (c.depot_id=@depot_id AND c.clothing_id=a.id)
WHERE a.style_id=@style_id
and isnull(b.d_type,0)<>10

union all

SELECT a.id,a.style_id,a.color_id,b.colorid,b.colorname,
b.x_price,
s.sizeid,c.k_num
FROM dbo.b_clothing a 
left join b_style sty on a.style_id=sty.id
LEFT JOIN dbo.b_color b ON a.color_id=b.id
LEFT JOIN b_size s ON a.size_id=s.id
LEFT JOIN view_b_stock c ON (c.depot_id=@depot_id AND c.clothing_id=a.id)
WHERE a.style_id=@style_id
and b.d_type=10 --and exists(select 1 from c_yxpy_djhistory aa where aa.merchant_id=@merchant_id and aa.style_id=@style_id and aa.color_id=b.id)

--SELECT * FROM #tmp

--UPDATE 定价价格
MERGE INTO #tmp as t
USING
(
	SELECT DISTINCT aa.depot_id,aa.style_id,aa.color_id,aa.s_price FROM s_followpricestyc aa
	INNER JOIN #tmp cc on aa.style_id=cc.style_id and aa.color_id=cc.color_id
	WHERE aa.depot_id=@depot_id and aa.d_type=1
)s on (t.style_id=s.style_id and t.color_id=s.color_id)
WHEN MATCHED THEN UPDATE SET t.x_price=s.s_price;

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.sizeid)+
''' then [nums] else NULL end) as '+QUOTENAME(#tmp.sizeid) 
FROM #tmp 
LEFT JOIN b_clothing clo ON #tmp.clothing_id=clo.id
LEFT JOIN b_size b ON clo.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)
SELECT @sql='select [x_price] as [销售价位],[colorid] as [颜色编码],[colorname] as [颜色名称],'+@sql+',sum([nums]) as [小计] from #tmp group by [x_price],[color_id],[colorid],[colorname] order by x_price asc'
--PRINT @sql
EXEC(@sql)

");
            // merchant_id is passed even though the batch refers to it only inside a SQL comment.
            return db.Query(sql, new { depot_id = depot_id,style_id = style_id, merchant_id = merchant_id });
        }

        /// <summary>
        /// Fills the same #tmp rows and applies the same price override as
        /// GetStyleColorSizeDetail2, but returns them flat, one row per SKU with size id, code and
        /// name, instead of pivoting. The final SELECT has no ORDER BY, so the caller should not
        /// rely on row order.
        /// </summary>
        public DbArray GetStyleColorSizeDetail1(DbBase db, string depot_id, string style_id, string merchant_id)
        {
            string sql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;

select * into #tmp from(
SELECT 
a.id as clothing_id,
a.style_id,
a.color_id,
b.colorid,
b.colorname,
sty.x_price,
s.id as size_id,
s.sizeid,
s.sizename,
c.k_num as nums
FROM dbo.b_clothing a 
left join b_style sty on a.style_id=sty.id
LEFT JOIN b_color b ON a.color_id=b.id
LEFT JOIN b_size s ON a.size_id=s.id
LEFT JOIN view_b_stock c ON (c.depot_id=@depot_id AND c.clothing_id=a.id)
WHERE a.style_id=@style_id and isnull(b.d_type,0)<>10

union all

SELECT 
a.id as clothing_id,
a.style_id,
a.color_id,
b.colorid,
b.colorname,
b.x_price,
s.id as size_id,
s.sizeid,
s.sizename,
c.k_num as nums
FROM dbo.b_clothing a 
left join b_style sty on a.style_id=sty.id
LEFT JOIN b_color b ON a.color_id=b.id
LEFT JOIN b_size s ON a.size_id=s.id
LEFT JOIN view_b_stock c ON (c.depot_id=@depot_id AND c.clothing_id=a.id)
WHERE a.style_id=@style_id
and b.d_type=10 --and exists(select 1 from c_yxpy_djhistory aa where aa.merchant_id=@merchant_id and aa.style_id=@style_id and aa.color_id=b.id)
) as a order by a.x_price

--UPDATE 定价价格
MERGE INTO #tmp as t
USING
(
	SELECT DISTINCT aa.depot_id,aa.style_id,aa.color_id,aa.s_price FROM s_followpricestyc aa
	INNER JOIN #tmp cc on aa.style_id=cc.style_id and aa.color_id=cc.color_id
	WHERE aa.depot_id=@depot_id and aa.d_type=1
)s on (t.style_id=s.style_id and t.color_id=s.color_id)
WHEN MATCHED THEN UPDATE SET t.x_price=s.s_price;

SELECT * FROM #tmp;
");
            return db.Query(sql, new { depot_id = depot_id, style_id = style_id, merchant_id = merchant_id });
        }

        /// <summary>
        /// Returns the sizes configured for the style in b_stylesubs, ordered by size display
        /// order.
        /// </summary>
        public DbArray GetStyleSizes(DbBase db,string style_id)
        {
            string sql = @"
select 
b.id as size_id,
b.sizeid,
b.sizename
from b_stylesubs a left join b_size b on a.size_id=b.id
where a.style_id=@style_id
order by b.showorder asc
";
            return db.Query(sql, new { style_id = style_id });
        }

        /// <summary>
        /// Returns a single row holding the style's total stock in the depot. ISNULL around SUM
        /// makes it 0 when the style has no SKUs or no stock rows.
        /// </summary>
        public DbObject GetStyleStockInfo(DbBase db, string depot_id, string style_id)
        {
            string sql = @"
select 
isnull(sum(b.k_num),0) as nums
from b_clothing a left join view_b_stock b on (b.depot_id=@depot_id and a.id=b.clothing_id)
where a.style_id=@style_id
";
            return db.Single(sql, new { style_id = style_id, depot_id = depot_id });
        }
    }
}

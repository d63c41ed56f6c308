/*
 * Prepares a working table of gift items offered by an order's sales promotions and turns the
 * chosen ones into order lines. setPage must run first: it builds the table and an empty barcode
 * table, then returns the table name. getPage pages through that table with depot stock,
 * getClothingId resolves a barcode to its SKU, and AddGiveStylePro inserts the selected rows.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Order.DataAccess
{
    public class DAOrderactpro
    {
        public DbPageTable getPage(DbBase db, DbPageTable pg, string tablename, string depot_id)
        {
            // k_num is the depot's p_num; because of the LEFT JOIN, items with no stock row get a
            // null k_num.
            pg.Sql = @"select a.*,b.p_num as k_num
FROM " + tablename + @" a
LEFT JOIN b_stock(NOLOCK) b ON b.depot_id = @depot_id and a.clothing_id = b.clothing_id";
            pg.PrimaryKey = "states desc,xuhao";
            return db.PageQuery(pg, new { depot_id });
        }
        public string setPage(DbBase db, string order_id)
        {
            // Makes one row per SKU that any promotion on the order offers as a gift. give_price
            // is the highest s_price across those promotions, and states and nums start at 0.
            // xuhao numbers rows by style, colour and size order; SqlBuilderEntity runs the
            // statement and supplies the generated name via TableName.
            string sql1 = @"SELECT dbo.func_newid() as id,a.id AS clothing_id,b.styleid,b.s_name AS style_name,c.colorid,c.colorname AS color_name,
	d.sizeid,d.sizename AS size_name,b.comment AS style_comment,e.give_price,
    ROW_NUMBER()OVER(ORDER BY b.styleid,c.colorid,d.showorder) AS xuhao,
    cast(0 as int) as states,a.clothingid,cast(0 as int) as nums,@order_id as order_id
INTO @@temptable
FROM dbo.b_clothing a(nolock)
LEFT JOIN dbo.b_style b(nolock) ON a.style_id=b.id
LEFT JOIN dbo.b_color c(nolock) ON a.color_id=c.id
LEFT JOIN dbo.b_size d(nolock) ON a.size_id=d.id
INNER JOIN 
(
	SELECT t2.clothing_id,MAX(t2.s_price) AS give_price
	FROM u_ordersalesact t1,u_salespro_givestyle t2
	WHERE  t1.salesact_id=t2.salesact_id AND t1.code=@order_id
	GROUP BY t2.clothing_id
	) e ON a.id = e.clothing_id;
";
            SqlBuilderEntity soc = new SqlBuilderEntity(db);
            soc.AppendLine(sql1);
            soc.Execute(new { order_id });

            //创建条码表
            string sql6 = "create table " + soc.TableName + "_sub(tmid varchar(100),clothingid varchar(100),clothing_id bigint,showorder int identity(1,1) PRIMARY KEY);";            
            db.Execute(sql6, null);
            return soc.TableName;
        }

        public DbObject getClothingId(DbBase db, string clothing)
        {
            string sql = @"SELECT code AS clothing_id,clothingid FROM dbo.b_clothingsub(nolock) WHERE tmid = @clothing";
            DbObject cm = db.QueryItem(sql, new { clothing });
            return cm;
        }
        public void AddGiveStylePro(DbBase db, string tablename, string code, string cr_name, DateTime cr_date, string clothing_id)
        {
            // Inserts one order line with quantity 1 for clothing_id, but only if that row has
            // states 1. Prices come from the style, and s_price, sc_price and sc_sums all equal
            // give_price. The discount is give_price / x_price, or 0 when x_price is null or zero,
            // so give 50 over x_price 200 gives 0.25.
            string sql = @"INSERT INTO u_ordersub(id, states, code, clothing_id, style_id, color_id, nums, j_cost, j_price, x_price, discount, s_price, comment,sc_price,sc_sums, cr_name, cr_date)
SELECT dbo.func_newid(), '-1' AS states, @code AS code, t1.clothing_id, t2.style_id, t2.color_id,1, t3.j_cost, t3.j_price as j_price, t3.x_price as x_price, 
            case isnull(t3.x_price,0) when 0 then 0 else t1.give_price/t3.x_price end AS discount, t1.give_price AS s_price,t3.comment,t1.give_price AS sc_price,t1.give_price*1 AS sc_sums, @cr_name,@cr_date
                 FROM " + tablename + @" t1
INNER JOIN dbo.b_clothing t2 ON t2.id = t1.clothing_id
left join b_style t3 on t2.style_id =t3.id
WHERE t1.states = 1 and t2.id=@clothing_id;
";
            db.Execute(sql, new { code, cr_name, cr_date, clothing_id });
        }
    }
}

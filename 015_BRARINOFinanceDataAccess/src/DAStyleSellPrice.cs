/*
 * Keeps the table b_style_sellprice of sell prices per style. pageQuery lists priced styles with
 * their brand. addStylePrice upserts prices for the styles that AddPowerStyle collects into #sty,
 * and delStylePrice removes the rows for those same styles.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    public class DAStyleSellPrice
    {
        public DbPageTable pageQuery(DbBase db, CloudParamEntity p, DbPageTable pg)
        {
            pg.PrimaryKey = "styleid";

            var sqlSB = new StringBuilder();

            // The inner joins list only styles that already have a price row and a brand in
            // view_brand.
            sqlSB.AppendLine("SELECT a.id,a.styleid,a.s_name,a.helpid,\r\n\tc.name AS brand_name,a.st_year,a.st_month,a.st_dl,a.st_xl,\r\n\ta.j_cost,a.j_price,a.x_price,b.discount,b.s_price\r\nFROM b_style a,b_style_sellprice b,dbo.view_brand c\r\nWHERE a.id = b.style_id AND a.brand_id = c.id");

            if (p.CheckParameter("filter_s_type")) {

                sqlSB.AppendLine("and exists(" + p.GetStyle(1, "a.id") + ")");
            }



            pg.Sql = sqlSB.ToString();

            return db.PageQuery(pg, null);
        }

        /// <summary>
        /// AddPowerStyle runs on the builder before the MERGE that reads #sty. With filter_type
        /// present, discount becomes 1 and s_price becomes x_price. Otherwise filter_dis is used:
        /// x_price 300 at 0.8 gives s_price 240. Either way a null or 0 x_price gives discount 0
        /// and s_price 0.
        /// </summary>
        public void addStylePrice(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sqlBuild = new SqlBuilderEntity(db);

            sqlBuild.AddPowerStyle(p);

            if (p.CheckParameter("filter_type")) {
                sqlBuild.AppendLine(
@"MERGE b_style_sellprice AS a 
USING
(
	SELECT t1.id,t1.j_price,t1.x_price
	FROM b_style t1,#sty t2 
	WHERE t1.id = t2.id 
	) AS b ON a.style_id = b.id
WHEN MATCHED THEN UPDATE 
SET a.j_price=b.j_price,
	a.x_price = b.x_price,
	a.discount = CASE ISNULL(b.x_price,0) WHEN 0 THEN 0 ELSE 1 END,
	a.s_price = ISNULL(b.x_price,0),
	a.update_date = GETDATE(),
	a.update_name = @username
WHEN NOT MATCHED THEN INSERT(style_id,j_price,x_price,discount,s_price,cr_date,cr_name)
VALUES(b.id,b.j_price,b.x_price,CASE ISNULL(b.x_price,0) WHEN 0 THEN 0 ELSE 1 END,
	ISNULL(b.x_price,0),GETDATE(),@username);"
	
	);
                       }
                       else { 
                           sqlBuild.AppendLine(
 @"MERGE b_style_sellprice AS a 
USING
(
	SELECT t1.id,t1.j_price,t1.x_price
	FROM b_style t1,#sty t2 
	WHERE t1.id = t2.id 
	) AS b ON a.style_id = b.id
WHEN MATCHED THEN UPDATE 
SET a.j_price=b.j_price,
	a.x_price = b.x_price,
	a.discount =  CASE ISNULL(b.x_price,0) WHEN 0 THEN 0.00 ELSE @discount END,
	a.s_price = ISNULL(b.x_price,0) * @discount,
	a.update_date = GETDATE(),
	a.update_name = @username
WHEN NOT MATCHED THEN INSERT(style_id,j_price,x_price,discount,s_price,cr_date,cr_name)
VALUES(b.id,b.j_price,b.x_price,CASE ISNULL(b.x_price,0) WHEN 0 THEN 0.00 ELSE @discount END,
	ISNULL(b.x_price,0)*@discount,GETDATE(),@username);");
            }

            sqlBuild.Execute(new { username = p.UserName, discount = p.Get("filter_dis").Value });
        }

        #region prepared
        /// <summary>
        /// Deletes every row of b_style_sellprice, with no filter.
        /// </summary>
        public void clearStyle(DbBase db)
        {
            db.Execute("delete from b_style_sellprice;",null);
        }

        /// <summary>
        /// Deletes only the price rows whose style AddPowerStyle put into #sty.
        /// </summary>
        public void delStylePrice(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sqlBuild = new SqlBuilderEntity(db);

            sqlBuild.AddPowerStyle(p);

            sqlBuild.AppendLine("delete a from b_style_sellprice a where a.style_id in(select id from #sty);");

            sqlBuild.Execute();
        }
        #endregion
    }
}

/*
 * Stores and queries retail price fix documents: a header row in u_retailpricefollow, style/color
 * price rows in u_retailpricefollowsub, and depot rows in u_retailpricefollowdpt. Both child
 * tables point back to the header through their code column, which holds the header's id. Paged
 * queries build SQL text from the filters in CloudParamEntity. Writes go straight to tables, or
 * through INSERT…SELECT and MERGE statements that skip rows the document already has. A document
 * can pass review only once it has at least one style row, which check_chksure enforces before
 * edit_status changes the header's state columns.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    public class DADepotStyleRetailFixprice
    {

        #region 访问数据库
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="p">分页条件</param>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p,int d_type)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(
@"SELECT * 
FROM dbo.u_retailpricefollow a
WHERE d_type=@d_type ");

            //状态
            if (p.CheckParameter("filter_states"))
                builder.AppendLine("and a.states=@filter_states");

            //日期
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the date column: "0" is creation date, "1" is check date and
                // "2" is sure date. Any other value adds no date condition.
                if (p.Get("filter_date").Value == "0")
                    builder.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                if (p.Get("filter_date").Value == "1")
                    builder.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                if (p.Get("filter_date").Value == "2")
                    builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
            }

            //商户权限
            if (p.UserType == EnumUserType.A21_merchant)
            {
                // Only merchant users are limited to their own merchant's documents; other user
                // types see every merchant.
                builder.AppendLine(" and a.merchant_id = @merchant_id");
            }

            //单号
            if (p.CheckParameter("filter_search_text"))
                builder.AppendLine(" and (a.code like '%'+@filter_search_text+'%' or a.set_text like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' \r\nor a.selltype like '%'+@filter_search_text+'%')");
            
            // Keeps a header only if at least one of its depot rows passes the depot condition
            // that GetGetdpt builds against t1.depot_id.
            if (p.byCheckGetdpt)
                builder.AppendFormat(" and exists(select 1 from u_retailpricefollowdpt t1 \r\nwhere exists({0}) and t1.code=a.id)", p.GetGetdpt(1, "t1.depot_id"));

            pt.Sql = builder.ToString();
            // PrimaryKey holds an ordering expression here: newest creation date first, then code.
            pt.PrimaryKey = "cr_date desc,code";

            return db.PageQuery(pt
                , new
                {
                    d_type = d_type,
                    filter_states = p.Get("filter_states").ToInt32(),
                    filter_begdate = p.Get("filter_begdate").Value,
                    filter_enddate = p.Get("filter_enddate").Value,
                    filter_search_text = p.Get("filter_search_text").Value,
                    merchant_id = p.Merchant_Id
                });
        }

        /// <summary>
        /// 增加一单记录
        /// </summary>
        /// <param name="data">参数对象，相应的数据库字段名</param>
        public void add(DbBase db,object data)
        {
            db.Insert("u_retailpricefollow", data);
        }

        /// <summary>
        /// 修改一单记录
        /// </summary>
        /// <param name="data">参数对象，相应的数据库字段名</param>
        public void edit(DbBase db, object data, string id)
        {
            db.Update("u_retailpricefollow", data, new { id = id });
        }

        /// <summary>
        /// 删除一单记录
        /// </summary>
        /// <param name="id">唯一ID</param>
        public void del(DbBase db, string id)
        {
            db.Delete("u_retailpricefollow", new { id = id });
        }

        /// <summary>
        /// 增加款式
        /// </summary>
        /// <param name="id"></param>
        public void addstyle(DbBase db, string id,CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(
@"INSERT INTO dbo.u_retailpricefollowsub(id,code,style_id,color_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@id,a.id,b.color_id,a.pj_price,a.px_price,1,a.px_price FROM b_style a INNER JOIN dbo.b_stylesubc b ON a.id=b.style_id WHERE 1=1");

            builder.AppendFormat(" AND EXISTS({0})", p.GetStyle(1, "a.id"));
            builder.AppendLine(" AND NOT EXISTS(SELECT 1 from u_retailpricefollowsub sub WHERE sub.code=@id AND a.id=sub.style_id AND sub.color_id=b.color_id)");

            db.Execute(builder.ToString(), new { id = id });
        }

        /// <summary>
        /// 删除款式
        /// </summary>
        /// <param name="id"></param>
        public void delstyle(DbBase db, string id)
        {
            // Deletes one style row by its own id. clearstyle below deletes every style row of a
            // document by the header id.
            db.Delete("u_retailpricefollowsub", new { id = id });
        }

        /// <summary>
        /// 清空
        /// </summary>
        /// <param name="code"></param>
        public void clearstyle(DbBase db, string code)
        {
            db.Delete("u_retailpricefollowsub", new { code = code });
        }

        /// <summary>
        /// 修改/批量修改
        /// </summary>
        /// <param name="value">修改的SQL字符串</param>
        /// <param name="code">单号</param>
        /// <param name="dtype">批量类型</param>
        public void batcheditstyle(DbBase db,string value, string code,int dtype)
        {
            StringBuilder builder = new StringBuilder();
            //吊牌折扣
            if (dtype == 1)
            {
                // dtype 1 and 2 run the same statements: after the edit, s_price = x_price *
                // discount. For example, x_price 200 with discount 0.8 gives s_price 160.
                builder.Append("update u_retailpricefollowsub set " + value + " where code = @code;\r\nupdate u_retailpricefollowsub set s_price=x_price * discount where code=@code;");
                db.Execute(builder.ToString(), new { code = code });
            }
            //实际折扣
            if (dtype == 2)
            {
                builder.Append("update u_retailpricefollowsub set " + value + " where code = @code;\r\nupdate u_retailpricefollowsub set s_price=x_price * discount where code=@code;");
                db.Execute(builder.ToString(), new { code = code });
            }
            //实际价
            if (dtype == 3)
            {
                // dtype 3 derives the discount from the edited price: x_price 200 with s_price 150
                // gives 0.75. A null or zero x_price gives 0 instead of dividing by zero.
                builder.Append("update u_retailpricefollowsub set " + value + " where code = @code;\r\nupdate u_retailpricefollowsub set discount=case isnull(x_price,0) when 0 then 0 else s_price / x_price end where code=@code;");
                db.Execute(builder.ToString(), new { code = code });
            }
        }

        /// <summary>
        /// 读取仓库
        /// </summary>
        /// <param name="code">单号</param>
        /// <returns></returns>
        public DbArray getDepot(DbBase db, string code)
        {
            string sql =
@"SELECT a.id,b.depotid,b.s_name AS depot_name,b.helpid,
	c.merchantid,c.s_name AS merchant_name
FROM u_retailpricefollowdpt a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id 
INNER JOIN dbo.b_merchant c ON b.merchant_id=c.id
where a.code=@code
ORDER BY b.depotid; ";

            return db.Query(sql, new { code = code });
        }


        /// <summary>
        /// 删除仓库记录
        /// </summary>
        /// <param name="id">id</param>
        public void delDepot(DbBase db, string id)
        {
            db.Delete("u_retailpricefollowdpt", new { id = id });
        }

        public void addDepot(DbBase db, string code, CloudParamEntity p)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            // The MERGE inserts only the selected depots that are not yet on this document, so
            // repeated calls never duplicate a depot.
            builder.Sql.AppendFormat(
@"MERGE u_retailpricefollowdpt AS a
USING
(
	SELECT t1.id AS depot_id
	FROM dbo.b_depot t1
	WHERE EXISTS({0})
	) AS b ON a.depot_id=b.depot_id AND a.code=@code
WHEN NOT MATCHED 
THEN INSERT(id,code,depot_id)
VALUES(dbo.func_newid(),@code,b.depot_id);", p.GetGetdpt(1, "t1.id"));

            builder.Execute(new { code = code });
        }

        public void removeDepot(DbBase db, string code, CloudParamEntity p)
        {
            // Removes only this document's depot rows that match the depot condition. clearDepot
            // removes all of them.
            string sql = string.Format(
@"delete a from u_retailpricefollowdpt a where code=@code
and exists({0})", p.GetGetdpt(1, "a.depot_id"));

            db.Execute(sql, new { code = code });
        }

        public void clearDepot(DbBase db, string code)
        {
            string sql = @"delete a from u_retailpricefollowdpt a where code=@code";

            db.Execute(sql, new { code = code });
        }
        
        #region 款式明细

        public DbPageTable getStylePage(DbBase db, DbPageTable pt, string code)
        {
            // Style rows only appear when their style and its brand entry both have states 1 and
            // the brand entry has the fixed code. Rows that fail any of these joins are hidden
            // from the page, but they stay in the table.
            string sql = 
@"SELECT a.id,a.j_price,a.x_price,a.s_price,a.discount,
	c.name AS brand_name,b.st_year,b.st_month,b.st_dl,
	b.styleid,b.s_name AS style_name,b.helpid,
	d.colorid,d.colorname AS color_name
FROM dbo.u_retailpricefollowsub a,dbo.b_style b,dbo.b_looksub c,dbo.b_color d
WHERE a.style_id=b.id and a.code=@code
	AND b.brand_id=c.id AND c.code='1000'
	AND c.states = 1 AND b.states = 1
	AND a.color_id=d.id";
            pt.Sql = sql;
            pt.PrimaryKey = "styleid,colorid";

            return db.PageQuery(pt, new { code = code });
        }

        /// <summary>
        /// MERGE version of addstyle. It reads j_price/x_price rather than pj_price/px_price, and
        /// lowercases the new id.
        /// </summary>
        public void addStyle(DbBase db, string code, CloudParamEntity p)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.Sql.AppendFormat(
@"MERGE u_retailpricefollowsub AS aa
USING
(
	SELECT a.id,b.color_id,
		a.j_price AS j_price,a.x_price AS x_price,1 AS discount,
		a.x_price AS s_price
	FROM dbo.b_style a,dbo.b_stylesubc b
	WHERE EXISTS({0}) AND a.id=b.style_id
	) bb ON aa.code=@code AND aa.style_id=bb.id AND aa.color_id=bb.color_id
WHEN NOT MATCHED THEN
INSERT(id,code,style_id,color_id,j_price,x_price,discount,s_price)
VALUES(LOWER(dbo.func_newid()),@code,bb.id,bb.color_id,bb.j_price,bb.x_price,bb.discount,bb.s_price);", p.GetStyle(1, "a.id"));

            builder.Execute(new { code = code });
        }
        
        public void copyFollowToSty(DbBase db, string code, string follow_id,CloudParamEntity p)
        {
            // Takes prices from the u_pricefollowsub rows of follow_id and applies them to every
            // color of each style. Pairs already on the document get their prices overwritten;
            // missing pairs are inserted.
            string sql = 
@"MERGE u_retailpricefollowsub AS aa
USING
(
	SELECT a.style_id,b.color_id,j_price,x_price,discount,s_price
	FROM dbo.u_pricefollowsub a,dbo.b_stylesubc b
	WHERE a.code=@follow_id AND a.style_id=b.style_id
	) bb ON aa.code=@code AND aa.style_id=bb.style_id AND aa.color_id=bb.color_id
WHEN MATCHED THEN UPDATE SET
	aa.j_price=bb.j_price,aa.discount=bb.discount,aa.x_price=bb.x_price,aa.s_price=bb.s_price
WHEN NOT MATCHED THEN INSERT(id,code,style_id,color_id,j_price,x_price,s_price,discount)
VALUES(dbo.func_newid(),@code,bb.style_id,bb.color_id,bb.j_price,bb.x_price,bb.s_price,bb.discount);
";
            db.Execute(sql, new { code = code, follow_id = follow_id });
        }

        #endregion

        #endregion

        #region 审核/登账
        public DbObject check_status(DbBase db, string id)
        {
            // Returns the header's id together with its chk_sure and sure columns, or whatever
            // Single gives when no row matches.
            return db.Single("select id,chk_sure,sure from u_retailpricefollow where id=@id", new { id = id });
        }

        public void check_chksure(DbBase db, string id)
        {
            // Throws ResultException when the document has no style rows, which stops the check.
            if (!db.ExistsSql("select top 1 1 from u_retailpricefollowsub where code=@id", new { id = id }))
                throw new ResultException("没有录入款式明细，不允许审核！");
        }

        public void edit_status(DbBase db, object p1, object p2)
        {
            // p1 carries the column values and p2 the WHERE condition.
            db.Update("u_retailpricefollow", p1, p2);
        } 
        #endregion

        #region 零售价定价单款式明细操作

        /// <summary>
        /// Same insert as addstyle, but it takes prices from j_price/x_price.
        /// </summary>
        public void addRetailStyle(DbBase db, string id, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(
@"INSERT INTO dbo.u_retailpricefollowsub(id,code,style_id,color_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@id,a.id,b.color_id,a.j_price,a.x_price,1,a.x_price FROM b_style a INNER JOIN dbo.b_stylesubc b ON a.id=b.style_id WHERE 1=1");

            builder.AppendFormat(" AND EXISTS({0})", p.GetStyle(1, "a.id"));
            builder.AppendLine(" AND NOT EXISTS(SELECT 1 from u_retailpricefollowsub sub WHERE sub.code=@id AND a.id=sub.style_id AND sub.color_id=b.color_id)");

            db.Execute(builder.ToString(), new { id = id });
        }

        public void delStyleSel(DbBase db, string code, CloudParamEntity p)
        {
            // Deletes the document's style rows whose style matches the GetStyle condition. Every
            // color of a matched style is removed.
            string sql = string.Format(
@"delete a from u_retailpricefollowsub a where exists({0}) and a.code=@code;", p.GetStyle(1, "a.style_id"));

            db.Execute(sql, new { code = code });
        }

        public void editStylePrice(DbBase db, object data, string id)
        {
            db.Update("u_retailpricefollowsub", data, new { id = id });
        } 

        #endregion
        
    }
}

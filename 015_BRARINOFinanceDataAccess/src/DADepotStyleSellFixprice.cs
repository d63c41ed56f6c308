/*
 * Data access for a sell price follow bill. The bill has a header row in u_sellpricefollow, style
 * detail rows in u_sellpricefollowsub and depot links in u_sellpricefollowdpt. Detail and link
 * rows point at their header through code, which holds the header id. Every method runs its SQL on
 * the DbBase it is given, so any transaction belongs to the caller. Style and depot selections
 * come from CloudParamEntity subqueries, GetStyle and GetGetdpt, placed inside EXISTS clauses.
 * check_chksure throws when a bill has no style rows, so a caller can run it before changing
 * status through edit_status.
 */
namespace BRARINO.Finance.DataAccess
{
	using Cloud.Public;
	using Cloud.Public.Entity;
	using System;
	using System.Data.SqlClient;
	using System.Text;
	public class DADepotStyleSellFixprice
	{
		/// <summary>
		/// Pages through headers of one d_type. Each filter clause is appended only when its
		/// parameter is present.
		/// </summary>
		public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(@"SELECT * 
FROM dbo.u_sellpricefollow a
WHERE d_type=@d_type ");
			if (p.CheckParameter("filter_states"))
			{
				sb.AppendLine("and a.states=@filter_states");
			}
			// filter_date chooses the date column for the begdate/enddate range: "0" uses cr_date,
			// "1" uses chk_date and "2" uses sure_date. Any other value adds no date filter.
			if (p.CheckParameter("filter_date"))
			{
				if (p.Get("filter_date").Value == "0")
				{
					sb.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
				}
				if (p.Get("filter_date").Value == "1")
				{
					sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
				}
				if (p.Get("filter_date").Value == "2")
				{
					sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
				}
			}
			// Merchant users see only headers with their own merchant_id.
			if (p.UserType == EnumUserType.Merchant)
			{
				sb.AppendLine(" and a.merchant_id = @merchant_id");
			}
			if (p.CheckParameter("filter_search_text"))
			{
				sb.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' or a.set_text like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
			}
			// Keeps a header only if at least one of its depot links has a depot_id that passes
			// the GetGetdpt subquery.
			if (p.byCheckGetdpt)
			{
				sb.AppendFormat(@" and exists(select 1 from u_sellpricefollowdpt t1 
where exists({0}) and t1.code=a.id)", p.GetGetdpt(1, "t1.depot_id"));
			}
			pt.Sql = sb.ToString();
			// PageQuery receives an ordering expression here: newest cr_date first, then code.
			pt.PrimaryKey = "cr_date desc,code";
			// Every parameter is bound whether or not its clause was appended, so unused ones do
			// no harm. filter_states is converted with ToInt32.
			return db.PageQuery(pt, new { d_type = d_type, filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, merchant_id = p.Merchant_Id });
		}
		public void add(DbBase db, object data)
		{
			db.Insert("u_sellpricefollow", data);
		}
		public void edit(DbBase db, object data, string id)
		{
			db.Update("u_sellpricefollow", data, new { id = id });
		}
		/// <summary>
		/// Deletes only the header row. Style and depot rows keyed by its id are removed
		/// separately, by clearstyle and clearDepot.
		/// </summary>
		public void del(DbBase db, string id)
		{
			db.Delete("u_sellpricefollow", new { id = id });
		}
		/// <summary>
		/// Adds one detail row per selected style. j_price comes from pj_price, and both x_price
		/// and s_price come from px_price, with discount 1. Because of NOT EXISTS, a style already
		/// on the bill is skipped, so calling this again adds no duplicates.
		/// </summary>
		public void addstyle(DbBase db, string id, CloudParamEntity p)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(@"INSERT INTO dbo.u_sellpricefollowsub(id,code,style_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@id,id,a.pj_price,a.px_price,1,a.px_price FROM b_style a WHERE 1=1");
			sb.AppendFormat(" AND EXISTS({0})", p.GetStyle(1, "a.id"));
			sb.AppendLine(" AND NOT EXISTS(SELECT 1 from u_sellpricefollowsub sub WHERE sub.code=@id AND a.id=sub.style_id)");
			db.Execute(sb.ToString(), new { id = id });
		}
		public void delstyle(DbBase db, string id)
		{
			db.Delete("u_sellpricefollowsub", new { id = id });
		}
		public void clearstyle(DbBase db, string code)
		{
			db.Delete("u_sellpricefollowsub", new { code = code });
		}
		/// <summary>
		/// value is a ready SET fragment applied to every detail row of the bill, and a second
		/// statement then recomputes a dependent column. For dtype 1 and 2, s_price = x_price *
		/// discount, so x_price 200 with discount 0.8 gives 160. For dtype 3, discount = s_price /
		/// x_price, so 150 / 200 gives 0.75, and a null or zero x_price gives 0. Any other dtype
		/// runs nothing.
		/// </summary>
		public void batcheditstyle(DbBase db, string value, string code, int dtype)
		{
			StringBuilder sb = new StringBuilder();
			if (dtype == 1)
			{
				sb.Append("update u_sellpricefollowsub set " + value + " where code = @code;" + @"
update u_sellpricefollowsub set s_price=x_price * discount where code=@code;");
				db.Execute(sb.ToString(), new { code = code });
			}
			if (dtype == 2)
			{
				sb.Append("update u_sellpricefollowsub set " + value + " where code = @code;" + @"
update u_sellpricefollowsub set s_price=x_price * discount where code=@code;");
				db.Execute(sb.ToString(), new { code = code });
			}
			if (dtype == 3)
			{
				sb.Append("update u_sellpricefollowsub set " + value + " where code = @code;" + @"
update u_sellpricefollowsub set discount=case isnull(x_price,0) when 0 then 0 else s_price / x_price end where code=@code;");
				db.Execute(sb.ToString(), new { code = code });
			}
		}
		/// <summary>
		/// The inner joins drop links whose depot or merchant row is missing. Results are sorted by
		/// depotid.
		/// </summary>
		public DbArray getDepot(DbBase db, string code)
		{
			string sql = @"SELECT a.id,b.depotid,b.s_name AS depot_name,b.helpid,
	c.merchantid,c.s_name AS merchant_name
FROM u_sellpricefollowdpt a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id 
INNER JOIN dbo.b_merchant c ON b.merchant_id=c.id
where a.code=@code
ORDER BY b.depotid; ";
			return db.Query(sql, new { code = code });
		}
		public void delDepot(DbBase db, string id)
		{
			db.Delete("u_sellpricefollowdpt", new { id = id });
		}
		/// <summary>
		/// The MERGE inserts only depot links that the bill lacks, and leaves existing links as
		/// they are.
		/// </summary>
		public void addDepot(DbBase db, string code, CloudParamEntity p)
		{
			SqlBuilderEntity sbe = new SqlBuilderEntity(db);
			sbe.Sql.AppendFormat(@"MERGE u_sellpricefollowdpt AS a
USING
(
	SELECT t1.id AS depot_id
	FROM dbo.b_depot t1
	WHERE EXISTS({0})
	) AS b ON a.depot_id=b.depot_id AND a.code=@code
WHEN NOT MATCHED 
THEN INSERT(id,code,depot_id)
VALUES(dbo.func_newid(),@code,b.depot_id);", p.GetGetdpt(1, "t1.id"));
			sbe.Execute(new { code = code });
		}
		/// <summary>
		/// Removes only the links whose depot passes the GetGetdpt subquery. The bill's other links
		/// stay.
		/// </summary>
		public void removeDepot(DbBase db, string code, CloudParamEntity p)
		{
			string sql = string.Format(@"delete a from u_sellpricefollowdpt a where code=@code
and exists({0})", p.GetGetdpt(1, "a.depot_id"));
			db.Execute(sql, new { code = code });
		}
		public void clearDepot(DbBase db, string code)
		{
			string sql = @"delete a from u_sellpricefollowdpt a where code=@code";
			db.Execute(sql, new { code = code });
		}
		/// <summary>
		/// Detail rows are listed only when the style and its b_looksub brand row both have states
		/// 1 and the brand row has code '1000'. Rows that fail these conditions stay in the table
		/// but are not shown.
		/// </summary>
		public DbPageTable getStylePage(DbBase db, DbPageTable pt, string code)
		{
			string sql = @"SELECT a.id,a.j_price,a.x_price,a.s_price,a.discount,
	c.name AS brand_name,b.st_year,b.st_month,b.st_dl,
	b.styleid,b.s_name AS style_name,b.helpid
FROM dbo.u_sellpricefollowsub a,dbo.b_style b,dbo.b_looksub c
WHERE a.style_id=b.id and a.code=@code
	AND b.brand_id=c.id AND c.code='1000'
	AND c.states = 1 AND b.states = 1";
			pt.Sql = sql;
			pt.PrimaryKey = "styleid";
			return db.PageQuery(pt, new { code = code });
		}
		/// <summary>
		/// Gives the same result as addstyle by way of a MERGE, except that the new id is
		/// lowercased.
		/// </summary>
		public void addStyle(DbBase db, string code, CloudParamEntity p)
		{
			SqlBuilderEntity sbe = new SqlBuilderEntity(db);
			sbe.Sql.AppendFormat(@"MERGE u_sellpricefollowsub AS aa
USING
(
	SELECT a.id,a.pj_price AS j_price,a.px_price AS x_price,1 AS discount,
		a.px_price AS s_price
	FROM dbo.b_style a
	WHERE EXISTS({0})
	) bb ON aa.code=@code AND aa.style_id=bb.id
WHEN NOT MATCHED THEN
INSERT(id,code,style_id,j_price,x_price,discount,s_price)
VALUES(LOWER(dbo.func_newid()),@code,bb.id,bb.j_price,bb.x_price,bb.discount,bb.s_price);", p.GetStyle(1, "a.id"));
			sbe.Execute(new { code = code });
		}
		/// <summary>
		/// Copies prices from the u_pricefollowsub rows of follow_id. Styles already on this bill
		/// are overwritten, and missing ones are inserted. Styles on this bill that are absent from
		/// the source are left untouched.
		/// </summary>
		public void copyFollowToSty(DbBase db, string code, string follow_id, CloudParamEntity p)
		{
			string sql = @"MERGE u_sellpricefollowsub AS aa
USING
(
	SELECT style_id,j_price,x_price,discount,s_price
	FROM dbo.u_pricefollowsub
	WHERE code=@follow_id
	) bb ON aa.code=@code AND aa.style_id=bb.style_id
WHEN MATCHED THEN UPDATE SET
	aa.j_price=bb.j_price,aa.discount=bb.discount,aa.x_price=bb.x_price,aa.s_price=bb.s_price
WHEN NOT MATCHED THEN INSERT(id,code,style_id,j_price,x_price,s_price,discount)
VALUES(dbo.func_newid(),@code,bb.style_id,bb.j_price,bb.x_price,bb.s_price,bb.discount);
";
			db.Execute(sql, new { code = code, follow_id = follow_id });
		}
		public DbObject check_status(DbBase db, string id)
		{
			return db.Single("select id,chk_sure,sure from u_sellpricefollow where id=@id", new { id = id });
		}
		/// <summary>
		/// Throws a ResultException when the bill has no rows in u_sellpricefollowsub.
		/// </summary>
		public void check_chksure(DbBase db, string id)
		{
			if (!db.ExistsSql("select top 1 1 from u_sellpricefollowsub where code=@id", new { id = id }))
			{
				throw new ResultException("没有录入款式明细，不允许审核！");
			}
		}
		/// <summary>
		/// p1 carries the new column values, and p2 carries the match condition for the update.
		/// </summary>
		public void edit_status(DbBase db, object p1, object p2)
		{
			db.Update("u_sellpricefollow", p1, p2);
		}
		/// <summary>
		/// Works like addstyle, but takes prices from the style's j_price and x_price columns
		/// instead of pj_price and px_price.
		/// </summary>
		public void addRetailStyle(DbBase db, string id, CloudParamEntity p)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(@"INSERT INTO dbo.u_sellpricefollowsub(id,code,style_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@id,id,a.j_price,a.x_price,1,a.x_price FROM b_style a WHERE 1=1");
			sb.AppendFormat(" AND EXISTS({0})", p.GetStyle(1, "a.id"));
			sb.AppendLine(" AND NOT EXISTS(SELECT 1 from u_sellpricefollowsub sub WHERE sub.code=@id AND a.id=sub.style_id)");
			db.Execute(sb.ToString(), new { id = id });
		}
		/// <summary>
		/// Deletes this bill's detail rows whose style passes the GetStyle subquery.
		/// </summary>
		public void delStyleSel(DbBase db, string code, CloudParamEntity p)
		{
			string sql = string.Format(@"delete a from u_sellpricefollowsub a where exists({0}) and a.code=@code;", p.GetStyle(1, "a.style_id"));
			db.Execute(sql, new { code = code });
		}
		public void editStylePrice(DbBase db, object data, string id)
		{
			db.Update("u_sellpricefollowsub", data, new { id = id });
		}
	}
}

/*
 * Builds a paged, filtered listing of u_move rows and handles the box tables tied to them: u_tmbox
 * holds boxes keyed by cz_id, and u_tmboxsub holds their clothing lines with nums and get_nums.
 * Most methods run a single query or update through the caller's DbBase, and the class keeps no
 * state. The difference flow runs in order: InsertcyTemptable or InsertcyTemptable2 fills a temp
 * table and returns its name, existsCy tests that table, and insertOutsetStyle must run before
 * insertOutsetSub because the sub rows join back to the style rows by code.
 */
using Cloud.Public;
using Cloud.Public.Entity;

using System.Text;

namespace BRARINO.Quota.DataAccess
{
	public class DAMoveBoxGet
	{

		/// <summary>
		/// The base SQL ends in WHERE 1=1, so every optional filter below can start with " and".
		/// All user values are bound as named parameters in the anonymous object passed to
		/// PageQuery at the end.
		/// </summary>
		public DbPageTable PageQuery(DbBase db, DbPageTable pg, CloudParamEntity p) {

			SqlBuilderEntity o = new SqlBuilderEntity(db);
			// Stays empty unless the search text matches a sell code, but it is always bound,
			// because the parameter object declares filter_cz_id either way.
			string filter_cz_id = "";
			o.Sql.Append(@"
SELECT a.*,b.depotid AS setdepotid,	b.s_name AS setdepot_name,
    c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,s2.z_box_nums,
    s1.tm_get_nums as fcfs_nums,log.exp_name,log.exp_number
FROM dbo.u_move a
LEFT JOIN dbo.b_depot(nolock) b ON a.setdepot_id = b.id 
LEFT JOIN dbo.b_depot(nolock) c ON a.depot_id = c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN u_logistics(nolock) log ON a.id=log.code
LEFT JOIN 
(
    select cz_id,count(*) as z_box_nums 
	FROM u_tmbox t1 
    group by t1.cz_id
) s2 on a.getbox_id = s2.cz_id
LEFT JOIN
(
	SELECT cz_id,sum(t2.nums) as tm_get_nums 
	FROM u_tmbox t1,u_tmboxsub t2 
	WHERE t1.id = t2.code 
	GROUP BY t1.cz_id
) s1 ON a.getbox_id = s1.cz_id
WHERE 1=1
");
			o.AppendLine(" and a.sure > 0");
			if(p.CheckParameter("filter_states")){
				// A filter_states of 0 keeps rows with getstates = 0, and any other value keeps
				// rows with getstates > 0.
				if(p.Get("filter_states").AsInt32 == 0){
					o.AppendLine(" and a.getstates = 0");
				}else{
					o.AppendLine(" and a.getstates > 0");
				}
			}
			if(p.CheckParameter("filter_date")){
				// filter_date picks the date column to range over. A value other than "0", "1" or
				// "2" adds no date clause, while begdate and enddate are still bound.
				if (p.Get("filter_date").Value == "0") {
					o.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
				}
				if (p.Get("filter_date").Value == "1") {
					o.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
				}
				if (p.Get("filter_date").Value == "2") {
					o.AppendLine(" and a.getsure_date between @filter_begdate and @filter_enddate");
				}
			}
			// For this user type, rows are limited to the caller's own depot through p.Depot_Id.
			// Other users get two EXISTS subqueries, with 1 passed when the matching filter
			// parameter is present and 0 when it is not.
			if(p.UserType == EnumUserType.零售导购员) {
				o.AppendLine(" and a.depot_id = @filter_depot");
			} else {
				if(p.CheckParameter("filter_setdpt")) {
					o.AppendFormat(" and exists({0})", p.GetSetdpt(1,"a.setdepot_id"));
				} else {
					o.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
				}
				if(p.CheckParameter("filter_getdpt")) {
					o.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
				} else {
					o.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
				}
				// Adds the d_type limit on both joined depots only for this menu id when
				// filter_cr_user is also present.
				if(p.MenuId==1021030) {
					if (p.CheckParameter("filter_cr_user")) {
						o.AppendLine(" and b.d_type < 79 and c.d_type < 79");
					}
				}
			}
			if(p.CheckParameter("filter_search_text")){
				if(p.Get("filter_search_text").AsString != "") {
					// The text is also tried as a u_sell code. For example, if that code maps to a
					// u_selljhcode code "X", the clause gains "or a.id = X" next to the LIKE
					// matches.
					var cz_id = GetSellJh_id(db,p.Get("filter_search_text").AsString);
					if (!string.IsNullOrWhiteSpace(cz_id)) {
						filter_cz_id = cz_id;
						o.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.id = @filter_cz_id
)");
					} else {
						o.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
)");
					}
				}
			}
			// When this system parameter is on, only rows with at least one u_movestyle style are
			// kept whose brand the current user has selected (selection = 1).
			if (p.SystemParams.GetBoolean("P1002033")) {
				o.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_movestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
    ) AS r1
	WHERE r1.code = a.id
)");
			}
			pg.Sql = o.ToSql();
			// PrimaryKey carries an ordering expression, not a column name.
			pg.PrimaryKey = "sure_date desc";

			return db.PageQuery(pg, new {
				filter_depot = p.Depot_Id,
				filter_begdate = p.Get("filter_begdate").Value,
				filter_enddate = p.Get("filter_enddate").Value,
				filter_search_text = p.Get("filter_search_text").Value,
				filter_cz_id = filter_cz_id,
				filter_user_id = p.User_Id,
			});
		}

		/// <summary>
		/// Returns the code from u_selljhcode for the u_sell row with the given code. The caller
		/// treats a blank result as no match.
		/// </summary>
		private string GetSellJh_id(DbBase db,string str) {
			var row=db.QueryItem(@"select t1.code from u_selljhcode t1,u_sell t2 where t1.cz_id = t2.id and t2.code = @filter_search_text", new { filter_search_text=str});
			return row.GetString("code");
		}

		public void addSubClothing(DbBase db, object data) {
			db.Insert("u_tmboxsub",data);
		}

		/// <summary>
		/// Echoes the caller's id, code, nums and get_nums back as columns beside the clothing,
		/// style and color details. So data must carry id, code, nums, get_nums and clothing_id,
		/// and the result is shaped like a box line.
		/// </summary>
		public DbObject getNewClothingItem(DbBase db, object data) {
			var cmdText = @"SELECT @id AS id,@code AS code,c.id AS clothing_id,
	@nums AS box_nums,@get_nums AS get_nums,
	c.clothingid,c.styleid,c.colorid,c.sizeid,d.x_price,
	d.s_name AS style_name,s1.colorname AS color_name,
	d.image_url
FROM dbo.b_clothing c,dbo.b_style d,b_color s1
WHERE c.id = @clothing_id AND c.style_id = d.id AND c.color_id = s1.id";
			return db.QueryItem(cmdText, data);
		}

		public void updateSub(DbBase db, object data, object where) {
			db.Update("u_tmboxsub", data, where);
		}

		public DbObject getItem2(DbBase db,string code) {
			var cmdText = @"SELECT * FROM dbo.u_move WHERE  id = @code";
			return db.QueryItem(cmdText,new { code = code });
		}

		public DbObject getBoxItem(DbBase db,string id){
			return db.QueryItem("select * from u_tmbox where id = @id",new { id=id});
		}

		public DbObject getBoxSub(DbBase db,string box_id,string clothing_id){
			var cmdText = @"SELECT * FROM dbo.u_tmboxsub WHERE code = @box_id AND clothing_id=@clothing_id";
			return db.QueryItem(cmdText,new {box_id=box_id,clothing_id=clothing_id});
		}

		/// <summary>
		/// Sets every line of every box under this cz_id as fully received (get_nums = nums).
		/// </summary>
		public void updateGetSub3(DbBase db,string code) {
			var cmdText = @"update a
set a.get_nums = a.nums
from u_tmboxsub a,u_tmbox b
where a.code = b.id and b.cz_id=@code;";
			db.Execute(cmdText, new { code=code});
		}

		public void editBoxItem(DbBase db,object data,string id) {
			db.Update("u_tmbox",data,new { id=id});
		}

		/// <summary>
		/// Outstanding quantity across all boxes of the code, where ISNULL treats missing sums as
		/// 0. For example, nums 10 and get_nums 7 give 3. When get_nums reaches or passes nums, the
		/// HAVING clause returns no row at all.
		/// </summary>
		public int getChkGetNums(DbBase db,string code) {
			var cmdText = @"SELECT ISNULL(SUM(b.nums),0) - ISNULL(SUM(b.get_nums),0) AS chk_cnt
FROM dbo.u_tmbox a,dbo.u_tmboxsub b
WHERE a.id = b.code and a.cz_id = @code
HAVING ISNULL(SUM(b.get_nums),0)<ISNULL(SUM(b.nums),0)";
			return db.QueryItem(cmdText, new { code=code}).GetInt32("chk_cnt");
		}

		public bool existsSellTMBox(DbBase db,string code) {
			var cmdText = @"select id from u_tmbox where cz_id=@code";
			return db.ExistsSql(cmdText, new { code = code});
		}

		/// <summary>
		/// Counts a box as unconfirmed when get_sure is null or 0.
		/// </summary>
		public bool existsSellTMBoxNoSure(DbBase db, string code) {
			var cmdText = @"select id from u_tmbox where cz_id = @code and isnull(get_sure,0) = 0;";
			return db.ExistsSql(cmdText, new { code = code });
		}

		/// <summary>
		/// Marks all lines of one box as fully received.
		/// </summary>
		public void updateGetSub2(DbBase db,string box_id,string userName) {
			var cmdText = @"update u_tmboxsub 
set get_nums = nums
where code = @box_id";
			db.Execute(cmdText,new { box_id=box_id, userName=userName});
		}

		public DbObject getItem(DbBase db,string cz_id,int form_type) {
			var cmdText = @"SELECT * FROM dbo.view_form_depot_selljh WHERE form_type=@form_type AND id = @cz_id";
			return db.QueryItem(cmdText, new { form_type=form_type,cz_id=cz_id});
		}

		public DbObject getOutindentcy(DbBase db,string form_id) {
			return db.QueryItem("select * from u_outindentset where cybill_id = @form_id", new { form_id = form_id });
		}

		public DbObject getSellItem(DbBase db,string id) {
			return db.QueryItem("select * from u_sell where id = @id", new { id = id });
		}

		public DbObject getSellJhItem(DbBase db,string id) {
			return db.QueryItem("select * from u_selljh where id = @id", new { id = id });
		}

		/// <summary>
		/// Nets sale lines against received box quantities per clothing_id: sale nums are added and
		/// get_nums are subtracted. For example, 5 sold and 3 received give cynums 2, while 6
		/// received gives -1, which is kept. Only zero nets are dropped. Box rows add 0 prices, so
		/// MAX takes prices from the sale lines when those are not negative. SqlBuilderEntity
		/// supplies the temp table name that is returned.
		/// </summary>
		public string InsertcyTemptable(DbBase db,string id) {
			SqlBuilderEntity o = new SqlBuilderEntity(db);
			o.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_sellsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*get_nums,0,0,0,0,0 FROM dbo.u_tmboxsub a,u_tmbox b 
    WHERE a.code = b.id and b.cz_id = @id
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");
			o.Execute(new { id=id});
			return o.TableName;
		}

		/// <summary>
		/// The table name is concatenated into the SQL, so it must be a table name such as the one
		/// returned by InsertcyTemptable. The result is true when any difference row remains.
		/// </summary>
		public bool existsCy(DbBase db,string table) {
			string cmdText = "select top 1 1 from " + table;
			return db.ExistsSql(cmdText);
		}

		/// <summary>
		/// Writes one row per style with the fixed boxid 'L00001' and the summed cynums, taking
		/// prices with MAX across that style's clothing.
		/// </summary>
		public void insertOutsetStyle(DbBase db,string table,string code) {
			var cmdText = string.Format(
@"INSERT INTO u_outindentsetstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price)
FROM {0} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;", table);
			db.Execute(cmdText, new { code = code });
		}

		/// <summary>
		/// Finds its parent style row by style_id and code, so it needs insertOutsetStyle to have
		/// run first with the same code. style_code receives that style row's id.
		/// </summary>
		public void insertOutsetSub(DbBase db, string table, string code) {
			var cmdText = string.Format(
@"INSERT INTO u_outindentsetsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM {0} a,dbo.b_clothing b,u_outindentsetstyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code", table);
			db.Execute(cmdText, new { code = code });
		}

		/// <summary>
		/// Lists the boxes of this id whose lines are not yet fully received, with cy_znums set to
		/// sum(nums) minus sum(get_nums) per box. #sell_box lives only inside this batch.
		/// </summary>
		public DbArray getcyboxList(DbBase db,string id) {
			var cmdText = @"SELECT a.id,ISNULL(SUM(b.nums),0) - ISNULL(SUM(b.get_nums),0) AS cy_znums
INTO #sell_box
FROM dbo.u_tmbox a,u_tmboxsub b 
WHERE a.id = b.code and a.cz_id = @id
GROUP BY a.id
HAVING ISNULL(SUM(b.get_nums),0) <> ISNULL(SUM(b.nums),0);

SELECT a.*,b.cy_znums
FROM dbo.u_tmbox a,#sell_box b
WHERE a.id = b.id
";
			return db.Query(cmdText, new { id = id });
		}

		public void addBox(DbBase db,object data) {
			db.Insert("u_tmbox", data);
		}

		public void insertOutsetBox(DbBase db,string outset_id,string sell_id) {
			
		}

		/// <summary>
		/// Copies only the unreceived remainder of each source line into the target box. For
		/// example, nums 8 and get_nums 5 give a new line with nums 3. Lines already fully received
		/// are skipped.
		/// </summary>
		public void insertBoxsub(DbBase db,string box_src_id,string box_temp_id) {
			var cmdText = @"INSERT INTO u_tmboxsub(id,code,clothing_id,nums)
SELECT dbo.func_id(),@box_temp_id,a.clothing_id,ISNULL(nums,0)-ISNULL(a.get_nums,0)
FROM dbo.u_tmboxsub a
WHERE a.code = @box_src_id AND ISNULL(a.get_nums,0)<>ISNULL(nums,0);";
			db.Execute(cmdText,new { box_src_id=box_src_id,box_temp_id=box_temp_id});
		}

		/// <summary>
		/// Same netting as InsertcyTemptable, but the positive side comes from u_selljhsub lines
		/// instead of u_sellsub.
		/// </summary>
		public string InsertcyTemptable2(DbBase db,string id) {
			SqlBuilderEntity o = new SqlBuilderEntity(db);
			o.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_selljhsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*get_nums,0,0,0,0,0 FROM dbo.u_tmboxsub a,u_tmbox b 
    WHERE a.code = b.id and b.cz_id = @id
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");
			o.Execute(new { id=id});
			return o.TableName;
		}

		/// <summary>
		/// Resets the received quantity on every line of the box, then deletes the lines whose nums
		/// is 0 or null. Both statements run as one batch.
		/// </summary>
		public void BoxSubClear(DbBase db,string id) {
			StringBuilder o = new StringBuilder();
			o.AppendLine(@"update u_tmboxsub set get_nums = 0 where code = @id;");
			o.AppendLine("delete from u_tmboxsub where isnull(nums,0)=0 and code  = @id;");
			db.Execute(o.ToString(), new { id=id});
		}
	}
}

/*
 * Stores and edits a price-adjustment document: a header in u_pricechangestytj, the depots it
 * covers in u_pricechangestytjdpt, and its per-style-and-color prices in u_pricechangestytjcolor.
 * Each method builds T-SQL and runs it through the DbBase or DbFactory it is given. The detail
 * tables point back to the header through their code column, which the history queries join to the
 * header's id. The MERGE-based add methods insert only missing depot or style-color pairs, taking
 * prices from s_followpricestyc where they exist and otherwise from b_style with discount 1. Bulk
 * recalculation then adjusts one price column and re-derives s_price or discount, and
 * addRetailPriceTjStyJG writes the finished prices back into s_followpricestyc.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    /// <summary>
    /// 指定款式价格调整
    /// </summary>
    public class DAPricechangestytjcolor
    {
        /// <summary>
        /// 新增
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("u_pricechangestytj", data);
        }

        /// <summary>
        /// 编辑
        /// </summary>
        public void edit(DbBase db, object data, string id)
        {
            // Updates the header row whose id matches; the columns changed are whatever members
            // the data object carries.
            db.Update("u_pricechangestytj", data, new { id = id });
        }

        /// <summary>
        /// 删除
        /// </summary>
        public void del(DbBase db, string id)
        {
            // Removes only the header row; the depot and color rows keyed by its code are removed
            // separately through deldpt and delsub.
            db.Delete("u_pricechangestytj", new { id = id });
        }


        /// <summary>
        /// 删除门店明细
        /// </summary>
        public void deldpt(DbBase db, string code)
        {
            // Removes every depot row of the document at once, matched on the code column rather
            // than on a row id.
            db.Delete("u_pricechangestytjdpt", new { code = code });
        }

        /// <summary>
        /// 删除款式明细
        /// </summary>
        public void delsub(DbBase db, string code)
        {
            // Removes every style-color price row of the document, across all of its depots.
            db.Delete("u_pricechangestytjcolor", new { code = code });
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The base query always restricts to the requested d_type; each active filter below
            // adds an AND clause to it.
            sb.AppendLine(@"SELECT * FROM dbo.u_pricechangestytj a WHERE d_type=@d_type");

            //单据状态
            if (p.CheckParameter("filter_states"))
            {
                // filter_states is passed to the query as an integer via ToInt32, so the
                // comparison with a.states is numeric.
                sb.AppendLine("and a.states=@filter_states");
            }
            //日期类型
            if (p.CheckParameter("filter_date"))
            {
                // The date filter value picks which column the begin and end dates are applied to:
                // 0 uses crdate, 1 chk_date, 2 sure_date. Any other value adds no date clause,
                // even if begin and end dates are supplied.
                if (p.Get("filter_date").Value=="0")
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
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
            //关键查询内容
            if (p.CheckParameter("filter_search_text"))
            {
                // A single search text is matched as a substring against code, bill, set_text and
                // comment, so "A12" finds any row where one of those columns contains it.
                sb.AppendLine(" and (a.code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' or a.set_text like '%'+@filter_search_text+'%'\r\n"
                    + "or a.comment like '%'+@filter_search_text+'%')");
            }
            pt.Sql = sb.ToString();
            // The key list includes a descending direction, putting the newest crdate first with
            // code breaking ties.
            pt.PrimaryKey = "crdate desc,code";

            // Every filter value is passed even when its clause was not added; unused parameters
            // are simply not referenced by the SQL.
            return db.PageQuery(pt,
                new
                {
                    d_type = d_type,
                    filter_states = p.Get("filter_states").ToInt32(),
                    filter_begdate =p.Get("filter_begdate").Value,
                    filter_enddate =  p.Get("filter_enddate").Value,
                    filter_search_text = p.Get("filter_search_text").Value
                });
        }

        /// <summary>
        /// 批量增加门店
        /// </summary>
        public void addDepot(DbBase db, string code, CloudParamEntity p)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The depot selection fragment is placed inside EXISTS and correlated on t1.id.
            // Because the MERGE inserts only when no row with the same depot_id and code exists,
            // calling this twice with overlapping selections adds each depot once.
            sb.AppendFormat(@"MERGE u_pricechangestytjdpt AS aa
USING
(
	SELECT id FROM b_depot t1 where exists({0})
	) bb ON aa.depot_id=bb.id AND aa.code=@code
WHEN NOT MATCHED THEN INSERT(id,code,depot_id)
VALUES(dbo.func_newid(),@code,bb.id);", p.GetDepot(1, "t1.id"));
            // Only @code is bound; the depot filter arrives already embedded in the SQL text.
            db.Execute(sb.ToString(), new { code = code });
        }

        /// <summary>
        /// 增加款式
        /// </summary>
        public void addDptStyle(DbBase db, string code, string depot_id,CloudParamEntity p)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Adds every selected style to one depot of the document without a color, copying
            // j_price and x_price from b_style. The new row starts with discount 1 and s_price
            // equal to x_price, so a style with x_price 200 gets s_price 200; pairs already on the
            // document are left untouched.
            sb.AppendFormat(@"MERGE u_pricechangestytjcolor AS aa
USING
(
	SELECT t1.id,t1.j_price,t1.x_price
	FROM dbo.b_style t1
	WHERE EXISTS({0})
	) bb ON aa.code=@code AND aa.depot_id=@depot_id AND aa.style_id=bb.id
WHEN NOT MATCHED 
THEN INSERT(id,code,depot_id,style_id,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@code,@depot_id,bb.id,bb.j_price,bb.x_price,1,bb.x_price);", p.GetStyle(1, "t1.id"));
            db.Execute(sb.ToString(), new { code = code, depot_id = depot_id });
        }

        /// <summary>
        /// 增加款式
        /// </summary>
        public void addAllStyle(DbBase db, string code, CloudParamEntity p)
        {
            // Runs two MERGEs in order for every depot on the document. The first copies
            // style-color prices from s_followpricestyc rows with d_type 1 for that depot; the
            // second fills the remaining style-color pairs from b_style and b_stylesubc with
            // discount 1 and s_price equal to x_price. Because the second MERGE skips pairs the
            // first already inserted, existing pricing takes precedence over base prices.
            string sql = String.Format(@"MERGE dbo.u_pricechangestytjcolor AS aa
USING
(
	SELECT a.depot_id,b.style_id,b.color_id,b.x_price,b.j_price,
		b.discount,b.s_price
	FROM dbo.u_pricechangestytjdpt a,dbo.s_followpricestyc b
	WHERE a.code=@code 
		AND a.depot_id=b.depot_id		
		AND b.d_type = 1	
		AND EXISTS({0})
		) bb ON aa.code=@code
			AND aa.depot_id=bb.depot_id 
			AND aa.style_id=bb.style_id
			AND aa.color_id=bb.color_id
WHEN NOT MATCHED
THEN INSERT(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
VALUES(LOWER(dbo.func_newid()),@code,bb.depot_id,bb.style_id,bb.color_id,bb.j_price,bb.x_price,bb.discount,
	bb.s_price);

MERGE dbo.u_pricechangestytjcolor AS aa
USING
(
	SELECT a.depot_id,b.id AS style_id,c.color_id,b.x_price,b.j_price
	FROM dbo.u_pricechangestytjdpt a,dbo.b_style b,dbo.b_stylesubc c
	WHERE a.code=@code AND EXISTS({1})
		AND b.id=c.style_id
		) bb ON aa.code=@code
			AND aa.depot_id=bb.depot_id 
			AND aa.style_id=bb.style_id 
			AND aa.color_id=bb.color_id
WHEN NOT MATCHED
THEN INSERT(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@code,bb.depot_id,bb.style_id,color_id,bb.j_price,bb.x_price,1,bb.x_price);", p.GetStyle(1, "b.style_id"), p.GetStyle(1, "b.id"));
            // The two format arguments correlate the same style selection on different columns:
            // {0} on b.style_id in the s_followpricestyc query and {1} on b.id in the b_style
            // query.
            db.Execute(sql, new { code = code });
        }

        /// <summary>
        /// 门店列表
        /// </summary>
        public DbArray getDptList(DbBase db, string code)
        {
            // Returns the document's depot rows with their depot number, name and help code,
            // sorted by depotid.
            string sql = @"SELECT a.id,a.code,a.depot_id,b.depotid,b.s_name AS depot_name,b.helpid AS depot_help
FROM dbo.u_pricechangestytjdpt a,dbo.b_depot b
WHERE a.depot_id=b.id AND a.code=@code
ORDER BY b.depotid
";
            return db.Query(sql, new { code = code });
        }

        /// <summary>
        /// 款式数量
        /// </summary>
        public int getSelStyleCount(DbBase db, CloudParamEntity p)
        {
            // Counts the b_style rows that the current style selection matches, which lets the
            // caller check the selection size before adding styles.
            string sql = "select count(*) as rec_count from b_style t1 where exists(" + p.GetStyle(1, "t1.id") + ");";
            return (int)db.QueryTable(sql).Rows[0]["rec_count"];
        }

        /// <summary>
        /// 已选门店数
        /// </summary>
        /// <returns></returns>
        public int getSeldptCount(DbBase db, string code)
        {
            // Counts the depot rows already attached to the document.
            string sql = "select count(*) as rec_count from u_pricechangestytjdpt where code=@code";
            return (int)db.QueryTable(sql, new { code = code }).Rows[0]["rec_count"];
        }

        /// <summary>
        /// 查询门店款式
        /// </summary>
        public DbPageTable getDptStyList(DbBase db, DbPageTable pt, string code, string depot_id, CloudParamEntity p)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Lists one depot's style-color rows with the style and color labels; rows whose style
            // or color no longer exists in b_style or b_color drop out of the inner joins.
            sb.Append(@"SELECT a.id,a.code,a.depot_id,a.style_id,c.colorid,c.colorname AS color_name,
	a.j_price,a.x_price,a.discount,a.s_price,
	b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	b.st_brand,b.st_year,b.st_month,b.st_dl,b.brand_id
FROM u_pricechangestytjcolor a,dbo.b_style b,dbo.b_color c
WHERE a.style_id=b.id 
	AND a.color_id=c.id
	AND a.code=@code AND a.depot_id=@depot_id");

            // The style filter is applied only when present and not blank, and matches either the
            // style number or the help code exactly.
            if (p.CheckParameter("filter_style"))
            {
                string style = p.Get("filter_style").Value;
                if (!string.IsNullOrWhiteSpace(style))
                {
                    sb.AppendLine(" and (b.styleid=@filter_style or b.helpid = @filter_style)");
                }
            }

            pt.Sql = sb.ToString();
            pt.PrimaryKey = "styleid,colorid";
            pt.IsInnerQuery = true;
            // The outer join refers to the inner result as maintable, so brand_id must stay in the
            // inner select for brand_name to be filled.
            pt.InnerSql = "left join view_brand b on maintable.brand_id = b.id";
            pt.InnerFields = "b.name as brand_name";
            // filter_style is bound even when its clause was skipped, so a blank value does no
            // harm.
            return db.PageQuery(pt, new { code = code, depot_id = depot_id, filter_style = p.Get("filter_style").Value });
        }

        /// <summary>
        /// 查询款式门店明细
        /// </summary>
        public DbPageTable getStyDptList(DbBase db, DbPageTable pt, string code, string style_id)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // DISTINCT collapses the color rows of one style at a depot into a single row, unless
            // its colors carry different discounts; for example, three colors all at discount 0.9
            // yield one row for that depot.
            sb.Append(
 @"SELECT DISTINCT a.code,a.depot_id,a.style_id,a.discount,d.depotid,d.s_name AS depot_name,d.helpid AS style_help,b.brand_id
FROM u_pricechangestytjcolor a,dbo.b_style b,dbo.b_color c,dbo.b_depot d
WHERE a.style_id=b.id 
	AND a.color_id=c.id
	AND a.depot_id =d.id
	AND a.code=@code AND a.style_id=@style_id");
            pt.Sql = sb.ToString();
            // Depot rows are keyed and ordered by the depot number.
            pt.PrimaryKey = "depotid";
            pt.IsInnerQuery = true;
            pt.InnerSql = "left join view_brand b on maintable.brand_id = b.id";
            pt.InnerFields = "b.name as brand_name";
            return db.PageQuery(pt, new { code = code, style_id = style_id});
        }


        /// <summary>
        /// 查询所有款式列表
        /// </summary>
        public DbArray getDptStyListB(DbBase db, string code)
        {
            // Returns every style-color row of the document across all depots in one unpaged list,
            // ordered by style name.
            string sql = @"SELECT a.id,a.code,a.depot_id,a.style_id,c.colorid,c.colorname AS color_name,
	a.j_price,a.x_price,a.discount,a.s_price,
	b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	b.st_brand,b.st_year,b.st_month,b.st_dl,b.brand_id
FROM u_pricechangestytjcolor a,dbo.b_style b,dbo.b_color c
WHERE a.style_id=b.id 
	AND a.color_id=c.id
	AND a.code=@code
ORDER BY style_name
";
            return db.Query(sql, new { code = code});
        }

        /// <summary>
        /// 获取单据
        /// </summary>
        public DbObject getBillB(DbBase db, string code)
        {
            string sql = @"SELECT a.id,a.code,a.depot_id,a.style_id,c.colorid,c.colorname AS color_name,
    a.j_price, a.x_price, a.discount, a.s_price,
    b.styleid, b.s_name AS style_name, b.helpid AS style_help,
    b.st_brand, b.st_year, b.st_month, b.st_dl, b.brand_id
FROM u_pricechangestytjcolor a, dbo.b_style b, dbo.b_color c
WHERE a.style_id = b.id
    AND a.color_id = c.id
    AND a.code = @code
ORDER BY style_name";
            // Runs the same detail query through Single, so the caller receives one object rather
            // than a list.
            return db.Single(sql, new { code = code });
        }

        /// <summary>
        /// 删除指定门店
        /// </summary>
        public void deldptItem(DbBase db, string id)
        {
            // Removes one depot row by id; that depot's color rows are not removed here, and
            // deldptStyle does that by code and depot.
            db.Delete("u_pricechangestytjdpt", new { id = id });
        }

        /// <summary>
        /// 删除门店款式
        /// </summary>
        public void deldptStyle(DbBase db, string code, string depot_id)
        {
            // Clears all style-color rows of one depot on the document, leaving the depot row in
            // place.
            db.Delete("u_pricechangestytjcolor", new { code = code, depot_id = depot_id });
        }

        /// <summary>
        /// 删除指定款式
        /// </summary>
        public void deldptStyleItem(DbBase db, string id)
        {
            // Removes a single style-color row by its id.
            db.Delete("u_pricechangestytjcolor", new { id = id });
        }

        /// <summary>
        /// 计算门店款式价格
        /// </summary>
        public void calcDepotPrice(DbBase db, int param_calctype, string param_calcname, decimal param_value, string code, string depot_id)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The field expression is validated first, so an unsupported column name throws before
            // any SQL is run.
            string filed = getCalcFieldsql(param_calctype, param_calcname);

            // The expression ends with an operator, and the parameter completes it: calctype 1 on
            // x_price gives "SET x_price=x_price+ @param_value", so 10 raises a price of 200 to
            // 210.
            sb.AppendFormat(@"UPDATE dbo.u_pricechangestytjcolor
SET {0} @param_value
WHERE code=@code AND depot_id=@depot_id;", filed);
            //如果是吊牌价或折扣折扣需要重新计算销售价
            if (param_calcname == "x_price" || param_calcname == "discount")
            {
                // After x_price or discount changes, s_price is re-derived for the depot: x_price
                // 200 with discount 0.8 gives s_price 160.
                sb.AppendLine("update u_pricechangestytjcolor set s_price=x_price * discount where code=@code and depot_id=@depot_id;");
            }
            //如果是销售价要重新计算折扣
            if (param_calcname == "s_price")
            {
                // After s_price changes, discount is re-derived as s_price over x_price, e.g. 150
                // / 200 = 0.75; rows with null or zero x_price are skipped so the division never
                // divides by zero. A change to j_price re-derives nothing.
                sb.AppendLine("update u_pricechangestytjcolor set discount = s_price / x_price where code=@code and depot_id=@depot_id and isnull(x_price,0)<>0;");
            }

            db.Execute(sb.ToString(), new { code = code, depot_id = depot_id, param_value = param_value});

        }

        /// <summary>
        /// 计算字段
        /// </summary>
        private string getCalcFieldsql(int param_calctype,string param_calcname)
        {
            // Only the four price columns are accepted, because the name is placed directly into
            // the SET clause.
            switch (param_calcname)
            {
                case "j_price":
                case "x_price":
                case "discount":
                case "s_price":
                    break;
                default:
                    throw new ArgumentException("param_calcname");
            }
            string filed = param_calcname;
            // Builds the left side of the assignment plus an operator for the parameter: 0
            // replaces ("x_price=1 * " then the value), 1 adds, 2 subtracts and 3 multiplies, so
            // type 3 with 0.9 on discount 1 gives 0.9.
            switch (param_calctype)
            {
                case 0:     //替换
                    filed += "=1 * ";
                    break;
                case 1:     //加
                    filed = filed + "=" + filed + "+";
                    break;
                case 2:     //减
                    filed = filed + "=" + filed + "-";
                    break;
                case 3:     //乘
                    filed = filed + "=" + filed + "*";
                    break;
            }
            // Any other calctype leaves only the bare column name with no operator.
            return filed;
        }
        /// <summary>
        /// 计算所有门店款式价格
        /// </summary>
        public void calcAllDptPrice(DbBase db, int param_calctype, string param_calcname, decimal param_value, string code)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Same calculation as calcDepotPrice, but the WHERE clause covers every depot on the
            // document.
            string filed = getCalcFieldsql(param_calctype, param_calcname);

            sb.AppendFormat(@"UPDATE dbo.u_pricechangestytjcolor
SET {0} @param_value
WHERE code=@code;", filed);
            //如果是吊牌价或折扣折扣需要重新计算销售价
            if (param_calcname == "x_price" || param_calcname == "discount")
            {
                // Re-derives s_price for the whole document after x_price or discount changed.
                sb.AppendLine("update u_pricechangestytjcolor set s_price=x_price * discount where code=@code;");
            }
            //如果是销售价要重新计算折扣
            if (param_calcname == "s_price")
            {
                // Re-derives discount for the whole document after s_price changed, skipping rows
                // without a nonzero x_price.
                sb.AppendLine("update u_pricechangestytjcolor set discount = s_price / x_price where code=@code and isnull(x_price,0)<>0;");
            }

            db.Execute(sb.ToString(), new { code = code,param_value = param_value });

        }
        /// <summary>
        /// 获取
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            // Reads the full header row for one id.
            return db.QueryItem("select * from u_pricechangestytj where id = @id", new { id = id });
        }
        /// <summary>
        /// 删除无库存款式
        /// </summary>
        public void delZeroStockDptStyle(DbBase db, string id)
        {
            // The id is compared with the detail code column. A style-color row is deleted when no
            // b_stock row at its depot has positive k_num for any b_clothing item of that style
            // and color; null k_num counts as zero, and stock is read with nolock.
            string sql = @"DELETE a FROM u_pricechangestytjcolor  a
WHERE a.code = @id AND  NOT EXISTS(SELECT 1 FROM b_stock t1(nolock),dbo.b_clothing t2
			WHERE t1.depot_id = a.depot_id AND t1.clothing_id = t2.id		
				AND a.style_id = t2.style_id AND a.color_id  = t2.color_id
				AND ISNULL(t1.k_num,0) >0)";
            db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// 删除指定门店指定款式
        /// </summary>
        public void delStyle(DbBase db,string code,CloudParamEntity p)
        {            
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // When a depot filter is present the deletion is limited to that depot; otherwise the
            // selected styles are removed from every depot on the document.
            if (p.CheckParameter("filter_depot"))
            {
                sb.AppendFormat("delete a from u_pricechangestytjcolor a where a.code=@code and depot_id=@depot_id and exists({0})", p.GetStyle(1,"a.style_id"));
            }
            else
            {
                sb.AppendFormat("delete a from u_pricechangestytjcolor a where a.code=@code and exists({0})", p.GetStyle(1, "a.style_id"));
            }
            // depot_id is bound in both cases, though only the depot-limited statement uses it.
            db.Execute(sb.ToString(), new { code = code, depot_id = p.Get("filter_depot").Value });
         }

        /// <summary>
        /// 批量删除门店
        /// </summary>
        public void DelDepotPL(DbBase db, string code, CloudParamEntity p)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Removes the selected depots' color rows first and then their depot rows, in one
            // batch for the same code.
            sb.AppendFormat("delete a from u_pricechangestytjcolor a where a.code=@code and exists({0})", p.GetDepot(1, "a.depot_id"));
            sb.AppendFormat("delete a from u_pricechangestytjdpt a where a.code=@code and exists({0})", p.GetDepot(1, "a.depot_id"));
            db.Execute(sb.ToString(), new { code = code});
        }

        /// <summary>
        /// 查出单据
        /// </summary>
        public DbObject getBill(DbBase db, string id)
        {
            // Returns only the id and the two confirmation columns, chk_sure and sure, of the
            // header.
            return db.Single("select id,chk_sure,sure from u_pricechangestytj where id=@id", new { id = id});
        }

        /// <summary>
        /// Updates one style-color row matched by its id, with the columns carried by the data
        /// object.
        /// </summary>
        public void editStyle(DbBase db, object data, string p)
        {
            db.Update("u_pricechangestytjcolor", data, new { id = p });
        }

        /// <summary>
        /// 增加门店零售价前款式明细
        /// </summary>
        public void addsellDptStyle(DbBase db, string code,string depot_id, CloudParamEntity p)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Fills one depot in two steps, as addAllStyle does for all depots: the first MERGE
            // copies s_followpricestyc prices with d_type 1 for that depot. The second adds the
            // remaining style-color pairs from b_style and b_stylesubc at discount 1 with s_price
            // equal to x_price, and the MERGE match keeps pairs from the first step.
            sb.AppendFormat(@"--取款式定价表
MERGE u_pricechangestytjcolor AS aa
USING
(
	SELECT t1.style_id,t1.color_id,t1.j_price,t1.x_price,t1.discount,t1.s_price
	FROM dbo.s_followpricestyc t1
	WHERE EXISTS({0})
		AND t1.d_type=1 
        AND t1.depot_id=@depot_id
	) bb ON aa.code=@code AND aa.depot_id=@depot_id AND aa.style_id=bb.style_id
		AND aa.color_id=bb.color_id
WHEN NOT MATCHED 
THEN INSERT(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
VALUES(Lower(dbo.func_newid()),@code,@depot_id,bb.style_id,bb.color_id,bb.j_price,bb.x_price,bb.discount,bb.s_price);

--没有取款式档案价格
MERGE u_pricechangestytjcolor AS aa
USING
(
	SELECT t1.id,t2.color_id,t1.j_price,t1.x_price
	FROM dbo.b_style t1,dbo.b_stylesubc t2
	WHERE EXISTS({1})
		AND t1.id=t2.style_id
	) bb ON aa.code=@code AND aa.depot_id=@depot_id AND aa.style_id=bb.id AND aa.color_id=bb.color_id
WHEN NOT MATCHED 
THEN INSERT(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
VALUES(Lower(dbo.func_newid()),@code,@depot_id,bb.id,bb.color_id,bb.j_price,bb.x_price,1,bb.x_price);", p.GetStyle(1, "t1.style_id"), p.GetStyle(1, "t1.id"));
            // Both MERGEs run in one batch with the same code and depot parameters.
            db.Execute(sb.ToString(), new { code = code, depot_id = depot_id });
        }

        /// <summary>
        /// 查询门店款式
        /// </summary>
        public DbPageTable getDptStycolorList(DbBase db, DbPageTable pt, string code, string depot_id)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Lists one depot's rows at style level only, without joining b_color, keyed by
            // styleid.
            sb.Append(@"SELECT a.id,a.code,a.depot_id,a.style_id,a.j_price,a.x_price,a.discount,a.s_price,
	b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	b.st_brand,b.st_year,b.st_month
FROM u_pricechangestytjcolor a,dbo.b_style b
WHERE a.style_id=b.id AND a.code=@code AND a.depot_id=@depot_id");
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "styleid";
            return db.PageQuery(pt, new { code = code, depot_id = depot_id });
        }

        /// <summary>
        /// 得到请款本期  历史调价款式
        /// </summary>
        public String getHisTj(DbFactory db, CloudParamEntity p, string depot_id, string flag, string begdate, string enddate)
        {
            SqlBuilderEntity sbt = new SqlBuilderEntity(db);
            // Selects prior pricing for one depot and the selected styles into a temporary table,
            // limited to documents whose set_date lies between the given dates. The
            // SqlBuilderEntity assigns the table name that replaces @@temptable, and that name is
            // returned for a later copy.
            sbt.Sql.Append(String.Format(@"
SELECT 
b.id as style_id,
c.id as color_id,
b.styleid,
b.s_name as stylename,
c.colorid,
c.colorname,
a.j_price,
a.x_price,
a.discount,
a.s_price,
a.begdate,
a.enddate,
d.code,
d.id as tjid
INTO @@temptable
FROM s_followpricestyc a 
INNER JOIN b_style b on a.style_id=b.id
INNER JOIN b_color c on a.color_id=c.id
INNER JOIN u_pricechangestytj d on a.code=d.id
WHERE a.depot_id=@depot_id
AND EXISTS({0})
and d.set_date between @begdate and @enddate

", p.GetStyle(1, "a.style_id")));
            // Flag "0" adds one more AND clause after the date range, keeping only prices whose
            // enddate is today or later.
            if (flag.Equals("0"))
            {
                sbt.Sql.Append(" AND a.enddate>=CAST(GETDATE() AS DATE)");
            }
            //执行
            sbt.Execute(new { depot_id= depot_id, begdate = begdate, enddate = enddate });
            //返回临时表名
            return sbt.TableName;
        }

        /// <summary>
        /// 得到请款本期 /调价历史 款式
        /// </summary>
        public DbArray getHisTjByCode(DbFactory db, CloudParamEntity p, string depot_id,string code)
        {
            SqlBuilderEntity sbt = new SqlBuilderEntity(db);
            // Returns the detail rows of the header whose code matches, for one depot; styles or
            // colors missing from b_style or b_color still appear with null labels because of the
            // left joins.
            sbt.Sql.Append(String.Format(@"
SELECT 
b.style_id,
b.color_id,
c.styleid,
c.s_name as stylename,
d.colorid,
d.colorname,
b.j_price,
b.x_price,
b.discount,
b.s_price,
a.begdate,
a.enddate,
a.code,
a.id as tjid
FROM u_pricechangestytj a
inner join u_pricechangestytjcolor b on a.id=b.code
left join b_style c on b.style_id=c.id
left join b_color d on b.color_id=d.id
WHERE b.depot_id=@depot_id
and a.code=@code;

"));
            //执行
            return sbt.Query(new { depot_id = depot_id,code=code });
        }


        /// <summary>
        /// 复制他们的款式定价
        /// </summary>
        public void copyHisTj(DbFactory db, string code,string temptable, string depot_id)
        {
            string sql = "";
            // With a depot given, that depot's rows are replaced by the rows in the named table,
            // which must provide style_id, color_id and the four price columns such as getHisTj
            // produces.
            if (!string.IsNullOrEmpty(depot_id))
            {
                sql = String.Format(@"
DELETE FROM u_pricechangestytjcolor WHERE code=@code and depot_id=@depot_id;

INSERT INTO u_pricechangestytjcolor(ID,CODE,DEPOT_ID,STYLE_ID,COLOR_ID,J_PRICE,X_PRICE,DISCOUNT,S_PRICE)
SELECT dbo.func_newid(),@code,@depot_id,style_id,color_id,j_price,x_price,discount,s_price FROM {0}
", temptable);
            }
            else
            {
                // Without a depot, all rows of the document are replaced. The join on 1=1 filtered
                // by b.code pairs each source row with each depot on the document, so 3 source
                // rows and 2 depots insert 6 rows.
                sql = String.Format(@"
DELETE FROM u_pricechangestytjcolor WHERE code=@code;

INSERT INTO u_pricechangestytjcolor(ID,CODE,DEPOT_ID,STYLE_ID,COLOR_ID,J_PRICE,X_PRICE,DISCOUNT,S_PRICE)
SELECT dbo.func_newid(),@code,b.depot_id,a.style_id,a.color_id,a.j_price,a.x_price,a.discount,a.s_price 
FROM {0} a LEFT JOIN u_pricechangestytjdpt b ON 1=1
WHERE b.code=@code
", temptable);
            }
            // The table name is formatted into the SQL text, while code and depot_id are bound as
            // parameters.
            db.Execute(sql, new { code = code, depot_id = depot_id});
        }

        /// <summary>
        /// 复制他们的款式定价
        /// </summary>
        public void copyHisTjByTJId(DbFactory db, string code, string setdepot_id,string depot_id,string tjid)
        {
            string sql = "";
            // Copies another document's prices for one source depot (tjid and setdepot_id): with a
            // target depot given, only that depot's rows are replaced.
            if (!string.IsNullOrEmpty(depot_id))
            {
                sql = @"
DELETE FROM u_pricechangestytjcolor WHERE code=@code and depot_id=@depot_id;

INSERT INTO u_pricechangestytjcolor(ID,CODE,DEPOT_ID,STYLE_ID,COLOR_ID,J_PRICE,X_PRICE,DISCOUNT,S_PRICE)
SELECT dbo.func_newid(),@code,@depot_id,style_id,color_id,j_price,x_price,discount,s_price 
FROM u_pricechangestytjcolor WHERE CODE=@tjid and depot_id=@setdepot_id
";
            }
            else
            {
                // Without a target depot, the source depot's rows are copied to every depot on
                // this document after all its rows are deleted, pairing each source row with each
                // depot as in copyHisTj.
                sql = @"
DELETE FROM u_pricechangestytjcolor WHERE code=@code;

INSERT INTO u_pricechangestytjcolor(ID,CODE,DEPOT_ID,STYLE_ID,COLOR_ID,J_PRICE,X_PRICE,DISCOUNT,S_PRICE)
SELECT dbo.func_newid(),@code,b.depot_id,a.style_id,a.color_id,a.j_price,a.x_price,a.discount,a.s_price 
FROM u_pricechangestytjcolor a LEFT JOIN u_pricechangestytjdpt b ON (1=1)
WHERE a.code=@tjid and b.code=@code and a.depot_id=@setdepot_id
";
            }
            db.Execute(sql, new { code = code, depot_id = depot_id, setdepot_id=setdepot_id,tjid=tjid });
        }


        /// <summary>
        /// 查询门店款式
        /// </summary>
        public DbPageTable getDptStyjgList(DbBase db, DbPageTable pt, string code,string depot_id, CloudParamEntity p)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Same query shape as getDptStyList, but it lists only rows stored with depot_id 0 for
            // the document.
            sb.Append(@"SELECT a.id,a.code,a.depot_id,a.style_id,c.colorid,c.colorname AS color_name,
	a.j_price,a.x_price,a.discount,a.s_price,
	b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	b.st_brand,b.st_year,b.st_month,b.st_dl,b.brand_id
FROM u_pricechangestytjcolor a,dbo.b_style b,dbo.b_color c
WHERE a.style_id=b.id 
	AND a.color_id=c.id
	AND a.code=@code AND a.depot_id=0");

            if (p.CheckParameter("filter_style"))
            {
                string style = p.Get("filter_style").Value;
                if (!string.IsNullOrWhiteSpace(style))
                {
                    sb.AppendLine(" and (b.styleid=@filter_style or b.helpid = @filter_style)");
                }
            }

            pt.Sql = sb.ToString();
            pt.PrimaryKey = "styleid,colorid";
            pt.IsInnerQuery = true;
            pt.InnerSql = "left join view_brand b on maintable.brand_id = b.id";
            pt.InnerFields = "b.name as brand_name";
            return db.PageQuery(pt, new { code = code, depot_id = depot_id, filter_style = p.Get("filter_style").Value });
        }

        /// <summary>
        /// Writes the document's prices into s_followpricestyc under d_type 4. Each color row is
        /// paired with each depot row of the same code, so 5 color rows and 3 depots give 15 source
        /// rows.
        /// </summary>
        public void addRetailPriceTjStyJG(DbBase db, string id, string userName)
        {
            // Existing d_type 4 rows for a depot, style and color get the new prices, code and
            // fixed date range; missing ones are inserted with the current time and the given user
            // name as creator.
            string sql = @"MERGE s_followpricestyc AS aa
USING
(
	SELECT 4 AS d_type,a.depot_id,b.style_id,b.color_id,b.j_price,b.x_price,b.discount,b.s_price,a.code,
		'1990-01-01' AS begdate,'2099-01-01' AS enddate 
	FROM dbo.u_pricechangestytjdpt a,dbo.u_pricechangestytjcolor b
	WHERE a.code=b.code AND a.code=@code
	) bb ON aa.d_type=bb.d_type AND aa.depot_id=bb.depot_id AND aa.style_id=bb.style_id	
		AND aa.color_id=bb.color_id
WHEN MATCHED THEN 
UPDATE SET aa.j_price=bb.j_price,aa.x_price=bb.x_price,aa.discount=bb.discount,aa.s_price=bb.s_price,aa.code=bb.code,
  aa.begdate=bb.begdate,aa.enddate=bb.enddate
WHEN NOT MATCHED THEN
INSERT (d_type,depot_id,style_id,color_id,begdate,enddate,j_price,x_price,discount,s_price,code,cr_date,cr_name)
VALUES(bb.d_type,bb.depot_id,bb.style_id,bb.color_id,bb.begdate,bb.enddate,bb.j_price,bb.x_price,bb.discount,bb.s_price,
		bb.code,GETDATE(),@username);";
            // The id parameter is bound as @code, matching the detail tables' code column.
            db.Execute(sql, new { code = id,username = userName});
        }
    }
}

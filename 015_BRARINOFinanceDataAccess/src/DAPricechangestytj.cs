/*
 * Reads and writes a special price-setup bill: a master row in u_pricechangestytj with child rows
 * for depots (…dpt), style prices (…sub), style-colour prices (…color), sales types (…sales) and
 * merchants per sales type (…mch). Each method builds T-SQL text, fills in permission subqueries
 * from CloudParamEntity and runs it through DbBase or SqlBuilderEntity. Most insert methods use
 * MERGE … WHEN NOT MATCHED, so calling them again adds only missing rows. Order matters: depots
 * must be on a bill before addAllStyle, copyHisTj or AddSalesMerchant_2 can reach them, and sales
 * types before merchants. SalesTypeSure publishes merchant discounts to s_followpricedis, and
 * getHisTj's temp-table name feeds copyHisTj.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Finance.DataAccess
{
    /// <summary>
    /// 价格特殊体系
    /// 来源于 专柜特殊调价
    /// </summary>
    public class DAPricechangestytj
    {
        public void add(DbBase db, object data)
        {
            db.Insert("u_pricechangestytj", data);
        }
        public void edit(DbBase db, object data, string id)
        {
            // Only the master row is updated; child rows keep their code, which is this id.
            db.Update("u_pricechangestytj", data, where: new { id = id });
        }
        public void del(DbBase db, string id)
        {
            // Sales-type and merchant rows hang off the master id through their code column. Depot
            // and style rows are removed by deldpt and delsub, which take the same id as code.
            db.Delete("u_pricechangestytj", where: new { id = id });
            db.Delete("u_pricechangestytjsales", where: new { code = id });
            db.Delete("u_pricechangestytjmch", where: new { code = id });
        }

        /// <summary>
        /// 删除分店
        /// </summary>
        public void deldpt(DbBase db, string code)
        {
            // code is the master id, so this removes every depot link of one bill.
            db.Delete("u_pricechangestytjdpt", where: new { code = code });
        }
        /// <summary>
        /// 删除款式子表
        /// </summary>
        public void delsub(DbBase db, string code)
        {
            db.Delete("u_pricechangestytjsub", where: new { code = code });
        }
        /// <summary>
        /// 价格特殊体系订单主表查询
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pt, CloudParamEntity p, int d_type)
        {
            StringBuilder sb = new StringBuilder();

            // Each later AppendLine adds an "and …" clause on its own line, so clauses can be
            // combined in any order after this base WHERE.
            sb.AppendLine("SELECT * FROM dbo.u_pricechangestytj a WHERE d_type=@d_type");
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses which column the begdate–enddate range applies to: 0 crdate,
                // 1 chk_date, 2 sure_date, 3 begdate, 4 enddate. Any other value adds no date
                // clause.
                if (p.Get("filter_date").Value == "0")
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
                if (p.Get("filter_date").Value == "3")
                {
                    sb.AppendLine(" and a.begdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "4")
                {
                    sb.AppendLine(" and a.enddate between @filter_begdate and @filter_enddate");
                }
            }
            //d_type 0:总部但价格体系 1：专柜但价格体系 2：总部多专柜
            if (d_type == 0 || d_type == 2)
            {
                // d_type 0 and 2 use byCheckDepot and all other types use byCheckGetdpt. Both
                // append the same EXISTS, so a bill is listed when at least one of its depots has
                // selection and access set to 1 in the permission table.
                if (p.byCheckDepot)
                {
                    sb.AppendLine(string.Format(" and exists(select 1 from {0} t1,u_pricechangestytjdpt t2 \r\n" +
                        "where t2.code = a.id and t1.id = t2.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));
                }
            }
            else
            {
                if (p.byCheckGetdpt)
                {
                    sb.AppendLine(string.Format(" and exists(select 1 from {0} t1,u_pricechangestytjdpt t2 \r\n" +
                        "where t2.code = a.id and t1.id = t2.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));
                }
            }
            if (p.byCheckStyle)
            {
                // The style permission is tested against the bill's style-colour rows. A bill with
                // no colour rows fails this EXISTS.
                sb.AppendLine(string.Format(" and exists(select top 1 1 from {0} t1,u_pricechangestytjcolor t2 \r\n" +
                        "where t2.code = a.id and t1.id = t2.style_id and t1.selection=1 and t1.access = 1)", p.PowerStyleTable));
            }
            if (p.CheckParameter("filter_cr_user"))
            {
                sb.AppendLine(" and a.cr_user = @cr_user");
            }
            if (p.CheckParameter("filter_dpt"))
            {
                sb.AppendLine(string.Format(" and exists(select 1 from {0} t1,u_pricechangestytjdpt t2 \r\n" +
                        "where t2.code = a.id and t1.id = t2.depot_id and t1.selection=1 and t1.access = 1)", p.PowerDepotTable));
            }

            // A supplier user sees only bills whose merchant_id is their own.
            if (p.UserType == EnumUserType.供应商)
            {
                sb.AppendLine(" and a.merchant_id = @merchant_id");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // A search parameter that is present but empty adds no clause, so it does not
                // narrow the list.
                if (p.Get("filter_search_text").Value != "")
                {
                    sb.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.set_text like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%' 
or a.cz_code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
                }
            }

            pt.Sql = sb.ToString();
            // PrimaryKey carries an ordering expression here: newest crdate first, then code.
            pt.PrimaryKey = "crdate desc,code";
            // Every parameter is supplied whether or not its clause was appended, so one anonymous
            // object serves any combination of filters.
            return db.PageQuery(pt, new
            {
                d_type = d_type,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                merchant_id = p.Merchant_Id,
                cr_user = p.UserId
            });
        }
        public void addDepot(DbBase db, string code, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            // Links each depot matched by the GetDepot subquery to the bill unless that depot is
            // already linked. Repeated calls keep existing links and add only new ones.
            sb.AppendFormat(@"MERGE u_pricechangestytjdpt AS aa
USING
(
	SELECT id FROM b_depot t1 where exists({0})
	) bb ON aa.depot_id=bb.id AND aa.code=@code
WHEN NOT MATCHED THEN INSERT(id,code,depot_id)
VALUES(dbo.func_newid(),@code,bb.id);", p.GetDepot(1, "t1.id"));
            db.Execute(sb.ToString(), new { code = code });
        }
        /// <summary>
        /// 增加款式
        /// </summary>
        public void addDptStyle(DbBase db, string code, string depot_id, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            // For one depot, adds each selected style not already there, priced from the style
            // master. The row starts at discount 1 with s_price equal to x_price, so x_price 199
            // gives s_price 199.
            sb.AppendFormat(@"MERGE u_pricechangestytjsub AS aa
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
        /// 增加全部款式
        /// </summary>
        public void addAllStyle(DbBase db, string code, CloudParamEntity p)
        {
            // Two MERGEs run in this order over every depot already on the bill. The first copies
            // depot-specific prices from s_followpricesty (d_type 1). The second fills the
            // remaining selected styles from b_style defaults. Because the second inserts only
            // unmatched rows, running it first would give default prices and block the depot
            // prices. Both join u_pricechangestytjdpt, so a bill with no depots gets nothing.
            string sql = string.Format(@"MERGE dbo.u_pricechangestytjsub AS aa
USING
(
	SELECT a.depot_id,b.style_id,b.x_price,b.j_price,
		b.discount,b.s_price
	FROM dbo.u_pricechangestytjdpt a,dbo.s_followpricesty b
	WHERE a.code=@code 
		AND a.depot_id=b.depot_id
		AND b.d_type = 1	
		AND EXISTS({0})
		) bb ON aa.code=@code
			AND aa.depot_id=bb.depot_id 
			AND aa.style_id=bb.style_id
WHEN NOT MATCHED
THEN INSERT(id,code,depot_id,style_id,j_price,x_price,discount,s_price)
VALUES(LOWER(dbo.func_newid()),@code,bb.depot_id,bb.style_id,bb.j_price,bb.x_price,bb.discount,
	bb.s_price);

MERGE dbo.u_pricechangestytjsub AS aa
USING
(
	SELECT a.depot_id,b.id AS style_id,b.x_price,b.j_price
	FROM dbo.u_pricechangestytjdpt a,dbo.b_style b
	WHERE a.code=@code AND EXISTS({1})
		) bb ON aa.code=@code
			AND aa.depot_id=bb.depot_id AND aa.style_id=bb.style_id
WHEN NOT MATCHED
THEN INSERT(id,code,depot_id,style_id,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@code,bb.depot_id,bb.style_id,bb.j_price,bb.x_price,1,bb.x_price);"
                                       , p.GetStyle(1, "b.style_id")
                                       , p.GetStyle(1, "b.id"));
            db.Execute(sql, new { code = code });
        }
        /// <summary>
        /// 获取选择的分店集
        /// </summary>
        public DbArray getDptList(DbBase db, string code)
        {
            string s;
            // Lists the bill's depot links with depot number and names, ordered by depotid.
            s = @"SELECT a.id,a.code,a.depot_id,b.depotid,b.s_name AS depot_name,b.helpid AS depot_help
FROM dbo.u_pricechangestytjdpt a,dbo.b_depot b
WHERE a.depot_id=b.id AND a.code=@code
ORDER BY b.depotid
";
            return db.Query(s, new { code = code });
        }
        /// <summary>
        /// 款式数
        /// </summary>
        public int getSelStyleCount(DbBase db, CloudParamEntity p)
        {
            string s;
            // COUNT(*) always returns one row, so Rows[0] exists even when no style matches, and
            // its value is an int for the cast.
            s = "select count(*) as rec_count from b_style t1 where exists(" + p.GetStyle(1, "t1.id") + ");";
            DbTable dt = db.QueryTable(s);
            return (int)dt.Rows[0]["rec_count"];
        }
        /// <summary>
        /// 获取选择的分店数
        /// </summary>
        public int getSeldptCount(DbBase db, string code)
        {
            string s;
            // Counts the depots linked to this bill.
            s = "select count(*) as rec_count from u_pricechangestytjdpt where code=@code";
            DbTable dt = db.QueryTable(s, new { code = code });
            return (int)dt.Rows[0]["rec_count"];
        }
        /// <summary>
        /// 获取分店款式价格
        /// </summary>
        public DbPageTable getDptStyList(DbBase db, DbPageTable pt, string code, string depot_id)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"SELECT a.id,a.code,a.depot_id,a.style_id,a.j_price,a.x_price,a.discount,a.s_price,
	b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	b.st_brand,b.st_year,b.st_month,b.brand_id,b.st_dl
FROM u_pricechangestytjsub a,dbo.b_style b
WHERE a.style_id=b.id AND a.code=@code AND a.depot_id=@depot_id");
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "styleid";
            // InnerSql refers to the base query as maintable and left joins view_brand on its
            // brand_id, adding brand_name. This is why brand_id is selected above.
            pt.IsInnerQuery = true;
            pt.InnerFields = "b.name as brand_name";
            pt.InnerSql = "left join view_brand b on maintable.brand_id = b.id";
            return db.PageQuery(pt, new { code = code, depot_id = depot_id });
        }
        //删除选择的分店
        public void deldptItem(DbBase db, string id)
        {
            // Deletes one depot link by its own row id, not by bill. That depot's style rows are
            // removed by deldptStyle.
            db.Delete("u_pricechangestytjdpt", where: new { id = id });
        }
        public void deldptStyle(DbBase db, string code, string depot_id)
        {
            // Removes every style price of one depot on one bill.
            db.Delete("u_pricechangestytjsub", where: new { code = code, depot_id = depot_id });
        }
        //删除某分店，某款式的记录
        public void deldptStyleItem(DbBase db, string code, string depot_id, string style_id)
        {
            db.Delete("u_pricechangestytjsub", where: new { code = code, depot_id = depot_id, style_id = style_id });
        }
        /// <summary>
        /// 以分店为单位批量，价格公式调整
        /// </summary>
        public void calcDepotPrice(DbBase db, int param_calctype, string param_calcname, float param_value, string code, string depot_id)
        {
            StringBuilder sb = new StringBuilder();
            // getCalcFieldsql supplies the text before @param_value. For example,
            // "discount=discount*" becomes "SET discount=discount* @param_value".
            string fieldsql = getCalcFieldsql(param_calctype, param_calcname);

            sb.AppendFormat(@"UPDATE dbo.u_pricechangestytjsub
SET {0} @param_value
WHERE code=@code AND depot_id=@depot_id;", fieldsql);
            //如果是修改x_price计算s_price.如果是修改折扣计算s_price
            if (param_calcname == "x_price" || param_calcname == "discount")
            {
                //新价格，优先生成
                sb.AppendLine(@"update u_pricechangestytjsub set s_price=x_price * discount where code=@code and depot_id=@depot_id;");
            }
            //如果是修改专柜价，就反算折扣
            if (param_calcname == "s_price")
            {
                // This works the other way: s_price 150 with x_price 200 gives discount 0.75. Rows
                // with null or zero x_price are skipped to avoid dividing by zero.
                sb.AppendLine(@"update u_pricechangestytjsub set discount = s_price / x_price where code=@code and depot_id=@depot_id and isnull(x_price,0)<>0;");
            }
            db.Execute(sb.ToString(), new { code = code, depot_id = depot_id, param_value = param_value });
        }
        private string getCalcFieldsql(int param_calctype, string param_calcname)
        {
            // The column name is written into the SQL text, so only these four names are accepted.
            // Any other name throws ArgumentException before any SQL runs.
            string[] calcFields = { "j_price", "x_price", "discount", "s_price" };
            if (!calcFields.Contains(param_calcname))
            {
                throw new ArgumentException("param_calcname");
            }
            string s = param_calcname;
            // calctype 0 sets the column to the value ("x_price=1 * @param_value"). 1 adds, 2
            // subtracts and 3 multiplies, so x_price with type 1 and value 10 gives
            // "x_price=x_price+ @param_value".
            if (param_calctype == 0)
            {
                s = s + "=1 * "; //如果是简单运算
            }
            else if (param_calctype == 1)
            {
                s = s + "=" + s + "+";
            }
            else if (param_calctype == 2)
            {
                s = s + "=" + s + "-";
            }
            else if (param_calctype == 3)
            {
                s = s + "=" + s + "*";
            }
            return s;
        }
        /// <summary>
        /// 以款式为单位批量，价格公式调整
        /// </summary>
        public void calcAllDptPrice(DbBase db, int param_calctype, string param_calcname, float param_value, string code)
        {
            StringBuilder sb = new StringBuilder();
            string fieldsql = getCalcFieldsql(param_calctype, param_calcname);
            // Same sequence as calcDepotPrice but without a depot condition, so every depot's
            // style rows on the bill are changed.
            sb.AppendFormat(@"UPDATE dbo.u_pricechangestytjsub
SET {0} @param_value
WHERE code=@code;", fieldsql);
            //如果是修改x_price计算s_price.如果是修改折扣计算s_price
            if (param_calcname == "x_price" || param_calcname == "discount")
            {
                sb.AppendLine(@"update u_pricechangestytjsub set s_price=x_price * discount where code=@code;");
            }
            //如果是修改专柜价，就反算折扣
            if (param_calcname == "s_price")
            {
                // Only rows with a non-zero x_price get a new discount. Others keep their old
                // discount next to the new s_price.
                sb.AppendLine(@"update u_pricechangestytjsub set discount = s_price / x_price where code=@code and isnull(x_price,0)<>0;");
            }
            db.Execute(sb.ToString(), new { code = code, param_value = param_value });
        }
        /// <summary>
        /// 以分店、款式为单位删除款式
        /// </summary>
        public void delStyle(DbBase db, string code, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            // With filter_depot, only that depot's rows for the selected styles are deleted.
            // Without it, those styles are removed from every depot on the bill.
            if (p.CheckParameter("filter_depot"))
            {
                sb.AppendFormat(@"delete a from u_pricechangestytjsub a where a.code=@code and depot_id=@depot_id and exists({0})", p.GetStyle(1, "a.style_id"));
            }
            else
            {
                sb.AppendFormat(@"delete a from u_pricechangestytjsub a where a.code=@code and exists({0})", p.GetStyle(1, "a.style_id"));
            }
            // depot_id is always passed. In the all-depots branch the SQL does not reference it.
            db.Execute(sb.ToString(), new { code = code, depot_id = p.Get("filter_depot").Value });
        }
        /// <summary>
        /// 获取单据，用于判断是否能修改
        /// </summary>
        public DbObject getBill(DbBase db, string id)
        {
            string s;
            // Only id, chk_sure and sure are read, which is enough for a caller to tell whether
            // the bill is still editable.
            s = "select id,chk_sure,sure from u_pricechangestytj where id=@id";
            return db.Single(s, new { id = id });
        }
        //款式
        public void editStyle(DbBase db, object data, string id)
        {
            db.Update("u_pricechangestytjsub", data, where: new { id = id });
        }
        /// <summary>
        /// 以分店为单位新增款式-取设置价格
        /// </summary>
        public void addsellDptStyle(DbBase db, string code, string depot_id, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            // Same two-step order as addAllStyle, but for one depot. The depot's configured prices
            // from s_followpricesty (d_type 1) are taken first. Only styles still missing then get
            // b_style defaults with discount 1 and s_price equal to x_price.
            sb.AppendFormat(@"--取款式定价表
MERGE u_pricechangestytjsub AS aa
USING
(
	SELECT t1.style_id,t1.j_price,t1.x_price,t1.discount,t1.s_price
	FROM dbo.s_followpricesty t1
	WHERE EXISTS({0})
		AND t1.d_type=1 
        AND t1.depot_id=@depot_id
	) bb ON aa.code=@code AND aa.depot_id=@depot_id AND aa.style_id=bb.style_id
WHEN NOT MATCHED 
THEN INSERT(id,code,depot_id,style_id,j_price,x_price,discount,s_price)
VALUES(Lower(dbo.func_newid()),@code,@depot_id,bb.style_id,bb.j_price,bb.x_price,bb.discount,bb.s_price);

--没有取款式档案价格
MERGE u_pricechangestytjsub AS aa
USING
(
	SELECT t1.id,t1.j_price,t1.x_price
	FROM dbo.b_style t1
	WHERE EXISTS({1})
	) bb ON aa.code=@code AND aa.depot_id=@depot_id AND aa.style_id=bb.id
WHEN NOT MATCHED 
THEN INSERT(id,code,depot_id,style_id,j_price,x_price,discount,s_price)
VALUES(Lower(dbo.func_newid()),@code,@depot_id,bb.id,bb.j_price,bb.x_price,1,bb.x_price);", p.GetStyle(1, "t1.style_id"), p.GetStyle(1, "t1.id"));
            db.Execute(sb.ToString(), new { code = code, depot_id = depot_id });
        }
        /// <summary>
        /// 获取分店款式 颜色 价格
        /// </summary>
        public DbPageTable getDptStycolorList(DbBase db, DbPageTable pt, string code, string depot_id)
        {
            StringBuilder sb = new StringBuilder();
            // Same rows as getDptStyList, but without brand columns or the view_brand join.
            sb.Append(@"SELECT a.id,a.code,a.depot_id,a.style_id,a.j_price,a.x_price,a.discount,a.s_price,
	b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	b.st_brand,b.st_year,b.st_month
FROM u_pricechangestytjsub a,dbo.b_style b
WHERE a.style_id=b.id AND a.code=@code AND a.depot_id=@depot_id");
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "styleid";
            return db.PageQuery(pt, new { code = code, depot_id = depot_id });
        }
        /// <summary>
        /// 获取单据，用于判断是否能修改
        /// </summary>
        public DbObject getItem(DbBase db, string code)
        {
            // The parameter is named code but is matched against the master id, and the whole row
            // is returned.
            return db.QueryItem("select * from u_pricechangestytj where id = @code", new { code = code });
        }

        /// <summary>
        /// 复制其他单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code">目标单据编号</param>
        /// <param name="source_id">源单据编号</param>
        public void procCopytjForm(DbBase db, string code, string source_id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db); ;
            // Copies the source bill's depot links and style-colour prices into the target bill.
            // Depots are added only if missing. Colour prices are inserted if missing and
            // overwritten if the depot/style/colour already exists. Target rows absent from the
            // source are left as they are.
            sb.AppendLine(@"MERGE INTO u_pricechangestytjdpt  AS aa
USING
(
	SELECT id,depot_id 
	FROM u_pricechangestytjdpt 
	WHERE code = @source_id
	) AS bb ON aa.code = @code AND aa.depot_id= bb.depot_id
WHEN NOT MATCHED THEN INSERT(id,code,depot_id)
VALUES(dbo.func_id(),@code,bb.depot_id);

MERGE INTO u_pricechangestytjcolor  AS aa
USING
(
	SELECT depot_id,style_id,color_id,j_price,x_price,discount,s_price
	FROM u_pricechangestytjcolor 
	WHERE code = @source_id
	) AS bb ON aa.code = @code AND aa.depot_id= bb.depot_id 
		AND aa.style_id=bb.style_id AND aa.color_id=bb.color_id
WHEN NOT MATCHED THEN INSERT(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
VALUES(dbo.func_id(),@code,bb.depot_id,bb.style_id,bb.color_id,bb.j_price,bb.x_price,bb.discount,bb.s_price)
WHEN MATCHED THEN UPDATE SET aa.j_price = bb.j_price,aa.x_price=bb.x_price,aa.discount=bb.discount,aa.s_price=bb.s_price;");
            sb.Execute(new { code = code, source_id = source_id });
        }

        /// <summary>
        /// 取价格体系作废的单据
        /// </summary>
        /// <returns></returns>
        public DbArray GetCopyZd(DbBase db, string filter_begdate, string filter_enddate)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db); ;
            // Lists bills with d_type 3 and sure above 0 whose set_date falls in the range, newest
            // set_date first.
            sb.Sql.AppendLine(@"SELECT *
FROM u_pricechangestytj WHERE d_type  = 3
	AND sure > 0 and set_date BETWEEN @filter_begdate AND @filter_enddate
ORDER BY set_date DESC,code;");
            return db.Query(sb.Sql.ToString(), new
            {
                filter_begdate = filter_begdate,
                filter_enddate = filter_enddate
            });
        }

        public void addSalesType(DbBase db, object where)
        {
            string sql;
            // The where object must supply @look_id and @code. The lookup entry's name and
            // showorder become a sales type of the bill unless one with that name already exists.
            sql = @"MERGE INTO u_pricechangestytjsales AS aa
USING
(
	SELECT name,showorder
	FROM b_looksub 
	WHERE id = @look_id
	) AS bb ON aa.code = @code AND aa.sales_name = bb.name
WHEN NOT MATCHED THEN INSERT(id,code,sales_name,sales_order)
VALUES(dbo.func_id(),@code,bb.name,bb.showorder);";
            db.Execute(sql, where);
        }
        /// <summary>
        /// 获取历史价格体系
        /// </summary>
        public string getHisTj(DbFactory db, CloudParamEntity p, string depot_id, string flag, string begdate, string enddate)
        {
            //临时表
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Collects one depot's style-colour price history from s_followpricestyc, joined to
            // style, colour and the bill it came from, for bills set in the date range. The rows
            // go into a temporary table whose name is returned for copyHisTj.
            sb.Sql.Append(string.Format(@"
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
            // Appended after the WHERE, so with flag "0" only prices whose enddate is today or
            // later are kept.
            if (flag.Equals("0"))
            {
                sb.Sql.Append(" AND a.enddate>=CAST(GETDATE() AS DATE)");
            }
            sb.Execute(new { depot_id = depot_id, begdate = begdate, enddate = enddate });
            return sb.TableName;
        }
        /// <summary>
        /// 获取历史价格体系
        /// </summary>
        public DbArray getHisTjByCode(DbFactory db, CloudParamEntity p, string depot_id, string code)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Reads the colour prices of one depot on the bill whose code column (not id) equals
            // code. Left joins keep price rows even when the style or colour record is not found.
            sb.Sql.Append(string.Format(@"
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
            return sb.Query(new { depot_id = depot_id, code = code });

        }
        public void copyHisTj(DbFactory db, string code, string temptable, string depot_id)
        {
            string sql = "";
            // With a depot, only that depot's colour prices are replaced by the temp-table rows.
            // Deleting first means a rerun does not duplicate rows.
            if (!string.IsNullOrEmpty(depot_id))
            {
                sql = string.Format(@"
DELETE FROM u_pricechangestytjcolor WHERE code=@code and depot_id=@depot_id;

INSERT INTO u_pricechangestytjcolor(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,@depot_id,style_id,color_id,j_price,x_price,discount,s_price FROM {0}
", temptable);
            }
            else
            {
                // Without a depot, all colour prices on the bill are replaced. The ON 1=1 join
                // plus WHERE b.code pairs every temp row with every linked depot, so 3 rows and 2
                // depots give 6 rows.
                sql = string.Format(@"
DELETE FROM u_pricechangestytjcolor WHERE code=@code;

INSERT INTO u_pricechangestytjcolor(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,b.depot_id,a.style_id,a.color_id,a.j_price,a.x_price,a.discount,a.s_price 
FROM {0} a LEFT JOIN u_pricechangestytjdpt b ON 1=1
WHERE b.code=@code
", temptable);
            }
            db.Execute(sql, new { code = code, depot_id = depot_id });
        }
        public void copyHisTjByTJId(DbFactory db, string code, string setdepot_id, string depot_id, string tjid)
        {
            string sql = "";
            // Same as copyHisTj, but the source is bill tjid's colour prices for depot
            // setdepot_id.
            if (!string.IsNullOrEmpty(depot_id))
            {
                sql = string.Format(@"
DELETE FROM u_pricechangestytjcolor WHERE code=@code and depot_id=@depot_id;

INSERT INTO u_pricechangestytjcolor(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,@depot_id,style_id,color_id,j_price,x_price,discount,s_price 
FROM u_pricechangestytjcolor WHERE code=@tjid and depot_id=@setdepot_id
");
            }
            else
            {
                // Copies setdepot_id's colour prices from bill tjid to every depot linked to the
                // target bill, after clearing all of the target's colour rows.
                sql = string.Format(@"
DELETE FROM u_pricechangestytjcolor WHERE code=@code;

INSERT INTO u_pricechangestytjcolor(id,code,depot_id,style_id,color_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,b.depot_id,a.style_id,a.color_id,a.j_price,a.x_price,a.discount,a.s_price 
FROM u_pricechangestytjcolor a LEFT JOIN u_pricechangestytjdpt b ON (1=1)
WHERE a.code=@tjid and b.code=@code and a.depot_id=@setdepot_id
");
            }
            db.Execute(sql, new { code = code, setdepot_id = setdepot_id, depot_id = depot_id, tjid = tjid });

        }
        /// <summary>
        /// 增加商家类型
        /// </summary>
        public void AddSalesMerchant_1(DbBase db, object where, CloudParamEntity p)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // The MERGE below reads the temporary table #jms. AddPowerMerchant is appended before
            // it in the same batch.
            sb.AddPowerMerchant(p);
            // Adds each #jms merchant under the one sales type given by @tjsales_code, skipping
            // merchants already there. The where object must supply @code and @tjsales_code.
            sb.Append(@"MERGE INTO u_pricechangestytjmch  AS aa
	USING
    (
		SELECT *
		FROM #jms t1
		) AS bb ON aa.code = @code AND aa.tjsales_code=@tjsales_code
			AND aa.merchant_id = bb.id
	WHEN NOT MATCHED THEN INSERT(id,code,tjsales_code,merchant_id)
	VALUES(dbo.func_id(),@code,@tjsales_code,bb.id);");
            sb.Execute(where);
        }
        public void AddSalesMerchant_2(DbBase db, object where, CloudParamEntity p)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AddPowerMerchant(p);
            // Pairs every sales type of the bill with every #jms merchant, so merchants are added
            // to all sales types at once. Existing pairs are skipped.
            sb.Append(@"MERGE INTO u_pricechangestytjmch  AS aa
	USING
    (
		SELECT t1.id as tjsales_code,t2.id
		FROM u_pricechangestytjsales t1,#jms t2
        where t1.code = @code
		) AS bb ON aa.code = @code AND aa.tjsales_code=bb.tjsales_code
			AND aa.merchant_id = bb.id
	WHEN NOT MATCHED THEN INSERT(id,code,tjsales_code,merchant_id)
	VALUES(dbo.func_id(),@code,bb.tjsales_code,bb.id);");
            sb.Execute(where);
        }
        public void delSalesType(DbBase db, string id)
        {
            // A sales type's merchant rows point to it through tjsales_code, so both are removed
            // together.
            db.Delete("u_pricechangestytjsales", where: new { id = id });
            db.Delete("u_pricechangestytjmch", where: new { tjsales_code = id });
        }
        public void batchSalesTypeDiscount_1(DbBase db, object where)
        {
            string sql;
            // Sets one discount for all merchants under a single sales type.
            // batchSalesTypeDiscount_2 sets it for all merchants on the bill.
            sql = @"update u_pricechangestytjmch set discount = @discount
where code = @code and tjsales_code=@tjsales_code;";
            db.Execute(sql, where);
        }
        public void batchSalesTypeDiscount_2(DbBase db, object where)
        {
            string sql;
            sql = @"update u_pricechangestytjmch set discount = @discount
where code = @code;";
            db.Execute(sql, where);
        }
        public void SalesTypeSure(DbBase db, string id, string username)
        {
            string sql;
            // Publishes the bill's merchant discounts into s_followpricedis, keyed by d_type,
            // sales_name and merchant_id. Only merchants with a discount above 0 are included, so
            // a zero entry leaves any existing row untouched. A matched row takes this bill's
            // dates and discount, and its code becomes @id.
            sql = @"MERGE INTO s_followpricedis AS aa
USING
(
	SELECT a.d_type,a.begdate,a.enddate,b.sales_name,c.merchant_id,c.discount
	FROM u_pricechangestytj a,u_pricechangestytjsales b,dbo.u_pricechangestytjmch c
	WHERE a.id = @id AND b.code = a.id AND c.code = a.id AND b.id = c.tjsales_code AND c.discount>0
	) AS bb ON aa.d_type = bb.d_type AND aa.sales_name = bb.sales_name AND aa.merchant_id = bb.merchant_id
WHEN NOT MATCHED THEN INSERT(d_type,merchant_id,sales_name,discount,begdate,enddate,code,cr_date,cr_name)
    VALUES(bb.d_type,bb.merchant_id,bb.sales_name,bb.discount,bb.begdate,bb.enddate,@id,GETDATE(),@username)
WHEN MATCHED THEN UPDATE SET aa.begdate = bb.begdate,aa.enddate=bb.enddate,aa.discount=bb.discount,aa.code=@id,
    aa.cr_date=GETDATE(),aa.cr_name=@username;
";

            db.Execute(sql, new { id = id, username = username });
        }
        public void SalesTypeUnSure(DbBase db, string id)
        {
            // Removes only rows of d_type 2 whose code is this bill's id. Rows from other bills
            // stay.
            db.Execute("delete from s_followpricedis where d_type = 2 and code = @id", new { id = id });
        }

    }
}

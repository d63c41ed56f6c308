/*
 * Reads and writes outbound bills (u_outindent) with their style lines (u_outindentstyle) and
 * quantity lines (u_outindentsub), plus the boxes (u_tmbox, u_tmboxsub) and taken-quantity rows
 * (u_tmtake) that hang off a bill, and turns a bill's leftover quantities into a sale (u_sell).
 * Every method takes the caller's DbBase or DbFactory, so the transaction, if any, belongs to the
 * caller, and the class holds no state. Several methods must run in sequence. A leftover-quantity
 * temp table from InsertcyTemptable or InsertcyTemptableBox feeds existsCy, then
 * insertOutsetStyle, then insertOutsetSub, then updateOutsetSummanry. Changes to quantity lines
 * are followed by updatesummany so the header totals match the lines.
 */
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;


namespace BRARINO.OutIndent.DataAccess
{
    public class DAOutIndent
    {
        /// <summary>
        /// 插入明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public string insertCrossSubdata(DbBase db, string id)
        {
            // The CTE gathers each quantity line of the bill with its clothing's style, color and
            // size ids and the header's depot. The outer select then adds style, color, size and
            // brand details by inner joins, so a line whose style, color, size or brand row is
            // missing is dropped from the result.
            SqlBuilderEntity p = new SqlBuilderEntity(db);
            // seatid is the highest seat code for this depot and clothing in
            // view_depot_clothing_seat, or NULL when the item has no seat there; the totals
            // columns multiply nums by each price, e.g. 3 units at x_price 40 give xpsums 120.
            p.AppendLine(
@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount, a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,c.depot_id,a.comment
	FROM u_outindentsub a,dbo.b_clothing b,u_outindent c 
	WHERE a.code=@id and a.clothing_id=b.id and a.code=c.id
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,a.rptsize_id,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.j_cost,a.nums*a.j_cost AS jhsums,
	e.[name] AS brand_name ,
    b.[st_year] ,
    b.[st_month] ,
    b.[st_dl] ,
    b.[st_xl] ,
    b.[st_cloth] ,
    b.[st_xz] ,
    b.[st_type] ,
    b.[st_sex] ,
    b.[st_pitch] ,
    b.[st_patern] ,
    b.[st_bd] ,
    b.[st_selltype] ,
    b.[st_form] ,
    b.[st_stylist] ,
    b.[st_price] ,
    b.[unit],
    b.[comment] AS style_comment,
    b.x_price as style_xprice,
    a.comment AS bill_style_comment,
    (
        SELECT MAX(bs.seatid)
        FROM view_depot_clothing_seat vdcs
        INNER JOIN b_seat bs ON bs.id = vdcs.seat_id
        WHERE vdcs.depot_id = a.depot_id
              AND vdcs.clothing_id = a.clothing_id
    ) AS seatid
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            // The SQL selects into @@temptable, and the returned text names that result through
            // p.TableName, so the caller can append its own select list in front of the FROM
            // clause and refer to the columns through the alias tb.
            p.Execute(new { id });

            return "from " + p.TableName + " as tb";
        }

        public DataTable querystyle(DbBase db, string id)
        {
            // Returns every style line of the bill with the style's code and name, sorted by box
            // first and then by style code.
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_outindentstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";

            return db.QueryTable(sql, new { id });
        }

        public DataTable querysub(DbBase db, string style_code)
        {
            // Matches quantity lines by style_code, which holds the id of a u_outindentstyle row,
            // so this lists the clothing codes and quantities under one style line rather than
            // under a whole bill.
            string sql = @"SELECT   a.style_code ,b.clothingid,
                                    --b.color_id ,
                                    --b.size_id ,
                                    a.nums
                            FROM    dbo.u_outindentsub a,b_clothing b 
                            WHERE   a.style_code = @style_code and a.clothing_id=b.id;";

            return db.QueryTable(sql, new { style_code });
        }

        /// <summary>
        /// 出库单列表分页查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The base query adds the sending depot (b), the receiving depot (c) and the merchant
            // to each bill. It also sums taken quantities from u_tmtake, where the latest update
            // date and name per bill come from MAX. Print info and logistics data are added by
            // left joins. WHERE 1=1 lets every later filter begin with "and".
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(
@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	   c.depotid AS depotid,c.s_name AS depot_name ,mer.merchantid,mer.s_name merchant_name,
       ufr.fcfs_nums fcfs_nums,ufr.update_date AS fcfs_date,ufr.update_name AS fcfs_name,e.prn_count,e.prn_name,e.prn_date,
    dd.exp_name,dd.exp_number,dd.get_address,dd.get_name,dd.get_phone
FROM dbo.u_outindent a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
Left join  dbo.b_merchant mer on a.setmerchant_id=mer.id 
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN (
	SELECT t1.code,SUM(d_nums) AS fcfs_nums,MAX(t1.update_date) AS update_date,MAX(t1.update_name) AS update_name 
	FROM u_tmtake t1 
	GROUP BY code
) AS ufr ON ufr.code=a.id
LEFT JOIN s_print_info e on e.code=a.id
LEFT JOIN u_logistics dd ON a.id=dd.code
WHERE 1=1 ");

            // Each optional filter only adds SQL text. All parameter values are passed to
            // PageQuery at the end whether or not their placeholders appear.
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }

            // filter_date picks which date column the begin and end range applies to: "0" uses
            // creation date, "1" uses chk_date and "2" uses sure_date. Any other value adds no
            // date condition at all.
            if (p.CheckParameter("filter_date"))
            {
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
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // The search text is matched as a substring against both depots' codes and names
                // and several text columns of the bill, so an entry of "12" matches a bill whose
                // code contains "12" anywhere.
                sb.AppendLine(
@" and (b.depotid like '%'+@filter_search_text+'%' 
or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
            }

            if (p.CheckParameter("filter_merchant"))
                sb.AppendFormat(" and exists({0})", p.GetMerchant(1, "a.merchant_id"));

            // For business users, the sending-depot and receiving-depot scopes are always applied.
            // Level 1 is used when the filter parameter is present, and level 0 otherwise, so
            // leaving a filter out still adds an EXISTS condition.
            if (p.UserType == EnumUserType.business)
            {
                if (p.CheckParameter("filter_setdpt"))
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                else
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));

                if (p.CheckParameter("filter_getdpt"))
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                else
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }

            if (p.UserType == EnumUserType.merchant)
            {
                // Merchant users see only bills whose sending and receiving depots share the same
                // parentid, and that parentid must equal the user's Parent_Id.
                sb.AppendLine(" and b.parentid = c.parentid and b.parentid = @parentid");
                if (p.CheckParameter("filter_depot"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetDepot(1, "a.setdepot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetDepot(0, "a.setdepot_id"));
                }
            }

            // Keeps bills that have at least one style line matching the style filter. Inside the
            // subquery, alias a is the style table, while the outer a.id is the bill.
            if (p.CheckParameter("filter_style"))
                sb.AppendFormat(" AND EXISTS(SELECT 1 FROM (SELECT code FROM dbo.u_outindentstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));

            // When system parameter P1002033 is on, a bill is kept in two cases. In the first, one
            // of its style lines belongs to a brand the current user has selected in
            // plat_user_brand. In the second, the bill has states 0 and no style lines at all, so
            // empty bills in state 0 stay visible.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindent AS s1 (NOLOCK)
	    LEFT JOIN u_outindentstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sb.ToString();
            // PrimaryKey holds a sort expression rather than a single column: newest crdate first,
            // then code.
            pt.PrimaryKey = "crdate desc,code";

            // ToInt32 on filter_states is evaluated even when the parameter is absent, because
            // this object is always built; its value only matters when the states filter was
            // appended.
            return db.PageQuery(pt, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, parentid = p.Parent_Id, user_id = p.User_Id });
        }

        /// <summary>
        /// 供应商端出库单列表分页查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Same listing as query but without the logistics columns. The receiving depot's
            // parentid is always fixed to the caller's Merchant_Id, and the sending and receiving
            // depot scopes are applied whatever the user type.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(
@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
       c.depotid AS depotid,c.s_name AS depot_name ,mer.merchantid,mer.s_name merchant_name,
       ufr.fcfs_nums fcfs_nums,ufr.update_date AS fcfs_date,ufr.update_name AS fcfs_name,e.prn_count,e.prn_name,e.prn_date
FROM dbo.u_outindent a
Left join  dbo.b_merchant mer on a.setmerchant_id=mer.id 
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN (
	SELECT t1.code,SUM(d_nums) AS fcfs_nums,MAX(t1.update_date) AS update_date,MAX(t1.update_name) AS update_name 
	FROM u_tmtake t1 
	GROUP BY code
) AS ufr ON ufr.code=a.id
LEFT JOIN s_print_info e on e.code=a.id
WHERE 1=1 ");

            // This condition is appended unconditionally, so every row returned belongs under
            // p.Merchant_Id through depot c.
            sb.AppendLine("AND c.parentid = @merchant_id");

            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_date"))
            {
                // The same date-column choice as in query: "0" for creation date, "1" for
                // chk_date, "2" for sure_date; other values add no date condition.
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
            }

            if (p.CheckParameter("filter_search_text"))
            {
                sb.AppendLine(
@" and (b.depotid like '%'+@filter_search_text+'%' 
or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
            }

            if (p.CheckParameter("filter_merchant"))
                sb.AppendFormat(" and exists({0})", p.GetMerchant(1, "a.merchant_id"));

            // Unlike query, there is no UserType check here, so level 0 scopes apply to every
            // caller when the filters are absent.
            if (p.CheckParameter("filter_setdpt"))
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            else
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));

            if (p.CheckParameter("filter_getdpt"))
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            else
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));

            if (p.CheckParameter("filter_style"))
                sb.AppendFormat(" AND EXISTS(SELECT 1 FROM (SELECT code FROM dbo.u_outindentstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));

            // The P1002033 brand condition is the same as in query and relies on the @user_id
            // value passed below.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_outindentstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_outindent AS s1 (NOLOCK)
	    LEFT JOIN u_outindentstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";

            return db.PageQuery(pt, new { merchant_id = p.Merchant_Id, filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, user_id = p.User_Id });
        }

        /// <summary>
        /// 新建出库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add(DbBase db, object data)
        {
            // Inserts the header row as given; the caller must supply the id and every required
            // column in data.
            db.Insert("u_outindent", data);
        }

        /// <summary>
        /// 编辑出库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void edit(DbBase db, object data, string p)
        {
            // Updates the header whose id equals p, setting the columns present in data.
            db.Update("u_outindent", data, new { id = p });
        }

        /// <summary>
        /// 删除出库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void del(DbBase db, string id)
        {
            // Style lines and quantity lines are removed before the header, so no child row is
            // left pointing at a missing bill at any point during the three statements.
            db.Execute("delete from u_outindentstyle where code=@id", new { id });
            db.Execute("delete from u_outindentsub where code=@id", new { id });
            db.Execute("delete from u_outindent where id=@id", new { id });
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void batchdel(DbBase db, string id)
        {
            // After JoinIdList the value is treated as a comma-separated list of ids. Wrapping
            // both sides in commas makes each match exact: for @id "A1,A12", the search text
            // ",A1,A12," contains ",A1," and ",A12," but a code A2 would not match.
            id = DAOutIndentChk.JoinIdList(id);
            db.Execute("delete from u_outindentstyle where CHARINDEX(',' + CAST(code AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new { id });
            db.Execute("delete from u_outindentsub where CHARINDEX(',' + CAST(code AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new { id });
            // Children are again deleted before the headers, in the same order as del.
            db.Execute("delete from u_outindent where CHARINDEX(',' + CAST(id AS NVARCHAR(50)) + ',', ',' + @id + ',') > 0", new { id });
        }

        /// <summary>
        /// 获取出库单汇总信息
        /// </summary>
        /// <param name="code"></param>
        public DataTable GetSummany(DbBase db, string code)
        {
            // The aggregate always returns exactly one row. When the bill has no quantity lines
            // every column is NULL; otherwise e.g. lines of 2 at s_price 50 and 3 at s_price 40
            // give znums 5 and spsums 220.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\n" +
                "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentsub where code=@code", new { code });
        }

        /// <summary>
        /// 更新单据汇总信息
        /// </summary>
        public void updatesummany(DbBase db, string code)
        {
            // Recomputes the header totals from the quantity lines, so it must run after any
            // insert, edit or delete of lines for the totals to match them.
            DataTable dt = this.GetSummany(db, code);

            // Row 0 exists even for an empty bill, so this does not fail; the totals then come
            // through as DBNull values.
            var data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };

            db.Update("u_outindent", data, new { id = code });
        }

        /// <summary>
        /// 删除单据明细 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_code"></param>
        public void delsub(DbBase db, string style_code)
        {
            // style_code is the id of a style line: the first statement deletes that one style
            // line and the second deletes every quantity line under it.
            string sql = "delete from u_outindentstyle where id=@id;\r\ndelete from u_outindentsub where style_code=@id;";

            db.Execute(sql, new { id = style_code });
        }

        /// <summary>
        /// 编辑明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="p"></param>
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object updates the style line with id p and then every quantity line
            // whose style_code is p.
            db.Update("u_outindentstyle", data, new { id = p });
            db.Update("u_outindentsub", data, new { style_code = p });
        }

        /// <summary>
        /// 检查审核的单据是否符合要求
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, string id)
        {
            // Approval is refused unless at least one quantity line has a non-zero quantity, so a
            // bill whose lines are all zero is treated the same as a bill with no lines.
            if (!db.ExistsSql("select top 1 1 from u_outindentsub where code=@id and nums != 0", new { id }))
                throw new ResultException("没有录入单据明细，不允许审核！");
        }

        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject check_status(DbBase db, string id)
        {
            // Returns only the fields needed to judge the bill's approval state.
            return db.Single("select id,chk_sure,sure from u_outindent where id=@id", new { id });
        }

        /// <summary>
        /// 编辑单据状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void edit_status(DbBase db, object data, object where)
        {
            // Both the values and the condition come from the caller, so this can change any set
            // of headers the where object matches.
            db.Update("u_outindent", data, where);
        }

        /// <summary>
        /// 获取出库计划信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getOutindentset(DbBase db, string id)
        {
            // Reads one row of the outbound plan (u_outindentset) by id.
            return db.QueryItem("select * from u_outindentset where id=@id", new { id });
        }

        /// <summary>
        /// 导入出库计划明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="code"></param>
        public void SetOutindentsetSub(DbBase db, string id, string code)
        {
            // Copies plan id's style lines into bill code with new ids, then copies the plan's
            // quantity lines. Each quantity line is linked to the new style line of the same style
            // through b_clothing. The style insert must run first, because the second insert finds
            // its style_code from the u_outindentstyle rows just created for @code.
            string sql =
@"--款式明细
INSERT INTO dbo.u_outindentstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,boxid,style_id,a.nums,a.j_cost,
	a.x_price,a.discount,a.s_price,a.comment
FROM dbo.u_outindentsetstyle a
WHERE a.code=@id;

--数量明细
INSERT INTO u_outindentsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code,b.id,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_outindentsetsub a,dbo.b_clothing c,u_outindentstyle b
WHERE a.code=@id AND b.code=@code AND a.clothing_id=c.id AND c.style_id = b.style_id;";

            db.Execute(sql, new { id, code });
        }

        #region 出库装箱单
        public DbObject getBill(DbBase db, string id)
        {
            // Returns the whole header row of the bill.
            return db.QueryItem("select * from u_outindent where id=@id", new { id });
        }

        /// <summary>
        /// 存在关联的出库临时款销售单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsSellcy(DbBase db, string id)
        {
            // True when a sale already records this bill in cybill_id, meaning the leftover sale
            // was generated before.
            return db.ExistsSql("select 1 from u_sell where cybill_id is not null and cybill_id=@id", new { id });
        }

        /// <summary>
        /// 读取销售单作为临时账
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void readSellToget(DbBase db, string id)
        {
            // Sums the bill's quantity lines per clothing item and writes the sum into both nums
            // and d_nums of u_tmtake. For example, two lines of one item with 3 and 4 give a
            // single row with 7 and 7. Existing rows are overwritten, and rows for items no longer
            // on the bill are left as they are.
            string sql =
@"MERGE dbo.u_tmtake AS aa
USING(
SELECT dbo.func_newid() AS id,@id AS code,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.u_outindentsub a
WHERE a.code=@id
GROUP BY a.clothing_id
) AS bb ON aa.code=@id AND aa.clothing_id=bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.d_nums=bb.nums
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.nums);";

            db.Execute(sql, new { id });
        }

        /// <summary>
        /// 装箱明细写入临时表
        /// </summary>
        /// <param name="db"></param>
        public string InsertcyTemptable(DbBase db, string id)
        {
            // Builds per-item leftovers: each quantity line adds its nums and each u_tmtake row
            // subtracts its d_nums. With 10 on the bill and 7 taken, the item gets cynums 3. With
            // 10 and 10 the HAVING clause drops it, while a taken item not on the bill gets a
            // negative cynums.
            SqlBuilderEntity p = new SqlBuilderEntity(db);
            // Prices for taken rows come from the bill's highest prices for the same style. A
            // taken item whose style is not on the bill gets NULL prices and a fixed marker
            // comment, and MAX(comment) keeps that marker over the empty comment from bill lines.
            p.Sql.AppendLine(
@"
WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount,'' AS comment
	FROM dbo.u_outindentsub 
    WHERE code=@id
	UNION ALL
	SELECT a.clothing_id,-1 * a.d_nums,c.j_cost,c.j_price,c.x_price,c.s_price,c.discount,CASE WHEN ISNULL(c.style_id,'')='' THEN '串款' ELSE '' END AS comment
    FROM dbo.u_tmtake AS a
    INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
    LEFT JOIN (
	    SELECT b.style_id,MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
		       MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
	    FROM dbo.u_outindentsub AS a
	    INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
	    WHERE a.code = @id
	    GROUP BY b.style_id
    ) AS c ON b.style_id = c.style_id
    WHERE a.code = @id
) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount,
	MAX(sub.comment) AS comment
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");

            // The temp table's name is returned so that existsCy, insertOutsetStyle and
            // insertOutsetSub can read the leftovers.
            p.Execute(new { id = id });

            return p.TableName;
        }

        /// <summary>
        /// 装箱明细写入临时表
        /// </summary>
        /// <param name="db"></param>
        public string InsertcyTemptableBox(DbBase db, string id)
        {
            SqlBuilderEntity p = new SqlBuilderEntity(db);
            // Like InsertcyTemptable, except that the quantity subtracted is get_nums from every
            // box whose cz_id is this bill. The box rows carry zero prices, so an item on the bill
            // keeps its bill prices through MAX whenever those are above zero. An item found only
            // in boxes gets zero prices and a negative cynums.
            p.Sql.AppendLine(
@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount,'' as comment
	FROM dbo.u_outindentsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*get_nums,0,0,0,0,0,'' as comment FROM dbo.u_tmboxsub a,u_tmbox b 
    WHERE a.code = b.id and b.cz_id = @id
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount,max(sub.comment) as comment
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");

            p.Execute(new { id = id });

            return p.TableName;
        }

        public bool existsCy(DbBase db, string table)
        {
            // Checks whether the temp table from InsertcyTemptable or InsertcyTemptableBox holds
            // any leftover rows.
            string sql = "select top 1 1 from " + table;

            return db.ExistsSql(sql);
        }

        /// <summary>
        /// 新建返箱单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void addBox(DbBase db, object data)
        {
            // Inserts a box header as given; the caller supplies its id, which insertBoxsub then
            // uses as box_temp_id.
            db.Insert("u_tmbox", data);
        }

        /// <summary>
        /// 返箱单明细写入
        /// </summary>
        /// <param name="db"></param>
        /// <param name="box_src_id"></param>
        /// <param name="box_temp_id"></param>
        public void insertBoxsub(DbBase db, string box_src_id, string box_temp_id)
        {
            // Copies each unmet quantity of the source box into the new box. A line with nums 5
            // and get_nums 3 becomes a line of 2, and missing values count as 0. Lines where the
            // two are equal are skipped, and a line with more received than boxed produces a
            // negative quantity.
            string sql =
@"INSERT INTO u_tmboxsub(id,code,clothing_id,nums)
SELECT dbo.func_id(),@box_temp_id,a.clothing_id,ISNULL(nums,0)-ISNULL(a.get_nums,0)
FROM dbo.u_tmboxsub a
WHERE a.code = @box_src_id AND ISNULL(a.get_nums,0)<>ISNULL(nums,0);";

            db.Execute(sql, new { box_src_id, box_temp_id });
        }
        #endregion

        #region 出库单装箱转销售单
        public bool existsOutindetnsetcy(DbBase db, string id)
        {
            // Same check as existsSellcy: whether a sale already points to this bill through
            // cybill_id.
            string sql = "select 1 from u_sell where cybill_id is not null and cybill_id=@id";

            return db.ExistsSql(sql, new { id });
        }

        public DbArray getcyboxList(DbBase db, string id)
        {
            // Lists the bill's boxes whose boxed total differs from the received total, together
            // with that difference in cy_znums. Boxes without lines drop out through the inner
            // join, and the intermediate result lives in a session temp table #sell_box.
            string sql = 
@"SELECT a.id,ISNULL(SUM(b.nums),0) - ISNULL(SUM(b.get_nums),0) AS cy_znums
INTO #sell_box
FROM dbo.u_tmbox a,u_tmboxsub b 
WHERE a.id = b.code and a.cz_id = @id
GROUP BY a.id
HAVING ISNULL(SUM(b.get_nums),0) <> ISNULL(SUM(b.nums),0);

SELECT a.*,b.cy_znums
FROM dbo.u_tmbox a,#sell_box b
WHERE a.id = b.id
";

            return db.Query(sql, new { id });
        }

        public void insertOutsetStyle(DbBase db, string table, string id)
        {
            // Creates one sale style line per style in the leftover table, summing cynums and
            // keeping the highest prices and comment. Every line gets the same fixed boxid. This
            // must run before insertOutsetSub, which finds these rows by style.
            string sql = string.Format(
@"
INSERT INTO u_sellstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price),MAX(a.comment) AS comment
FROM {0} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;", table);

            db.Execute(sql, new { code = id });
        }


        public void insertOutsetSub(DbBase db, string table, string id)
        {
            // Adds each leftover item as a sale quantity line, linked to the sale style line of
            // its style created by insertOutsetStyle for the same sale id.
            string sql = string.Format(
@"INSERT INTO u_sellsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment AS comment
FROM {0} a,dbo.b_clothing b,u_sellstyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code", table);

            db.Execute(sql, new { code = id });
        }

        public DataTable GetSummany2(DbBase db, string code)
        {
            // Same totals as GetSummany but over the sale's quantity lines; the single result row
            // holds NULLs when the sale has no lines.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\n" +
                "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_sellsub where code=@code", new { code });
        }

        public void updateOutsetSummanry(DbBase db, string id)
        {
            // Writes the sale's totals into its u_sell header and must follow insertOutsetSub, or
            // the totals will not include the new lines.
            DataTable dt = this.GetSummany2(db, id);

            var data = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };

            db.Update("u_sell", data, new { id = id });
        }
        #endregion

        public DbPageTable querybox(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            // Lists bills with box progress. states 0, 1 and 2 map to text labels, and any other
            // value maps to empty. scan_nums is the total received in the bill's boxes, and
            // box_nums is the number of its boxes. cynums is znums minus received, with NULLs as
            // 0, e.g. 20 minus 12 gives 8. spsums2 is always 0, so cyspsums equals spsums with
            // NULL read as 0. cy_flag and cybill_code come from a sale whose cybill_id is this
            // bill.
            sb.AppendLine(
@"SELECT a.*,case a.states when 0 then '草稿' when 1 then '已审核' when 2 then '已登账' else '' end as states_text,
b.depotid AS setdepotid,b.s_name AS setdepotname,
c.depotid AS depotid,c.s_name AS depotname,
ufr.get_nums scan_nums,
s1.box_nums,
isnull(a.znums,0)-isnull(ufr.get_nums,0) as cynums,
a.spsums as spsums1,
ufr.spsums2 as spsums2,
isnull(a.spsums,0)-isnull(ufr.spsums2,0) as cyspsums,
case when sell.id is not null then '已生成' else '' end as cy_flag,
sell.code as cybill_code
FROM dbo.u_outindent a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN
(
	SELECT cz_id,COUNT(*) AS box_nums
    FROM u_tmbox t1
	GROUP BY t1.cz_id
) s1 ON a.id = s1.cz_id
LEFT JOIN 
(
    select t1.cz_id,SUM(t2.get_nums) AS get_nums,cast(0 as decimal(18,6)) as spsums2
    from u_tmboxSUB t2 
    inner join u_tmbox t1 on t2.code=t1.id
    --left join u_outindentsub t3(nolock) on(t1.cz_id=t3.code and t2.clothing_id=t3.clothing_id)
    GROUP BY t1.cz_id
) AS ufr ON ufr.cz_id=a.id
LEFT JOIN u_sell sell(nolock) on sell.cybill_id=a.id
WHERE 1=1 ");

            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    // The same date-column choice as the other listings: "0" for creation date,
                    // "1" for chk_date, "2" for sure_date.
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

            if (p.CheckParameter("filter_search_text"))
            {
                // This search covers fewer columns than query: bill and sell type are not searched
                // here.
                sb.AppendLine(
@" and (b.depotid like '%'+@filter_search_text+'%' 
or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%')");
            }

            // Merchant users see only bills whose merchant_id is their own Merchant_Id; other user
            // types get no merchant condition.
            if (p.UserType == EnumUserType.merchant)
                sb.AppendLine(" and a.merchant_id = @merchant_id ");

            // Depot scopes are always applied, at level 1 with a filter and at level 0 without
            // one, as in query2.
            if (p.CheckParameter("filter_setdpt"))
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            else
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));

            if (p.CheckParameter("filter_getdpt"))
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            else
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));

            if (p.CheckParameter("filter_style"))
                sb.AppendFormat(" AND EXISTS(SELECT 1 FROM (SELECT code FROM dbo.u_outindentstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));


            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";

            // No user_id is passed, matching the absence of the brand condition in this listing.
            return db.PageQuery(pt, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, merchant_id = p.Merchant_Id });
        }

        /// <summary>
        /// 分号运单明细查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetBox(DbBase db, string id)
        {
            // Lists the bill's boxes with the total received (sum of get_nums) as znums. The left
            // join keeps boxes that have no lines, and for those znums is NULL. get_msg is shown
            // as one of two fixed texts, and boxes come in sellbox order.
            string sql =
@"
 SELECT a.id,
       a.states,
       a.code,
       a.bill,
       a.cz_id,
       a.sellbox,
       a.dtype,
       a.depot_id,
       sum(b.get_nums) as znums,
       a.chk_sure,
       a.chk_user,
       a.chk_name,
       a.chk_date,
       a.sure,
       a.sure_user,
       a.sure_name,
       a.sure_date,
       a.cr_date,
       a.cr_name,
       a.update_date,
       a.update_name,
       a.comment,
       a.byref,
       a.czbox_id,
       a.czbox_use,
       a.formtype,
       a.get_sure,
       case when isnull(a.get_msg,'') ='已确认' then '已确认' else '未确认' end as get_msg,
       a.getsure_name,
       a.getsure_date
FROM dbo.u_tmbox a LEFT join u_tmboxsub b on a.id=b.code
WHERE a.cz_id=@code
group by 
       a.id,
       a.states,
       a.code,
       a.bill,
       a.cz_id,
       a.sellbox,
       a.dtype,
       a.depot_id,
       a.chk_sure,
       a.chk_user,
       a.chk_name,
       a.chk_date,
       a.sure,
       a.sure_user,
       a.sure_name,
       a.sure_date,
       a.cr_date,
       a.cr_name,
       a.update_date,
       a.update_name,
       a.comment,
       a.byref,
       a.czbox_id,
       a.czbox_use,
       a.formtype,
       a.get_sure,
       a.get_msg,
       a.getsure_name,
       a.getsure_date
ORDER BY A.SELLBOX ASC;
";

            return db.Query(sql, new { code = id });
        }

        /// <summary>
        /// 装箱运单明细查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetBoxDetail(DbBase db, string id)
        {
            // Lists the lines of one box with style, color and price details and the quantity
            // still not received. styseat joins the seat codes where the item's style and color
            // are stored into one text, highest code first with the leading comma removed; seats
            // A1 and B2 give "B2,A1".
            string sql =
@"
SELECT b.id,b.code,b.clothing_id,b.nums AS box_nums,b.get_nums,ISNULL(B.NUMS,0)-ISNULL(B.GET_NUMS,0) AS cy_nums,
	 c.clothingid,c.styleid,c.colorid,c.sizeid,d.x_price,
	 d.s_name AS stylename,
	 s1.colorname AS colorname,
   d.image_url,
STUFF((
SELECT ','+seatid FROM view_depot_clothing_seat aa 
inner join b_seat bb(NOLOCK) on aa.seat_id=bb.id 
where aa.style_id=d.id and aa.color_id=s1.id
GROUP BY BB.seatid
order by bb.seatid desc
for xml path('')
),1,1,'') as styseat
FROM dbo.u_tmbox a,u_tmboxsub b,dbo.b_clothing c,dbo.b_style d,b_color s1,b_size s2
WHERE a.id = b.code
	AND b.clothing_id = c.id
	AND c.style_id = d.id
	AND c.color_id = s1.id AND c.size_id = s2.id
	AND a.id = @id
ORDER BY d.styleid,s1.colorid,s2.showorder,s2.sizeid
";

            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// 获取运单详细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getItem2(DbBase db, string code)
        {

            // Reads one box header by its own id.
            string sql = "SELECT * FROM U_TMBOX WHERE id = @code";

            return db.QueryItem(sql, new { code });
        }

        /// <summary>
        /// 获取运单详细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="sellbox"></param>
        /// <returns></returns>
        public DbObject getItemBox(DbBase db, string code, string sellbox)
        {

            // Finds a box of the bill by its sellbox number; if several match, the QueryItem
            // result decides which one is returned.
            string sql = "SELECT * FROM U_TMBOX WHERE cz_id = @code and sellbox=@sellbox";

            return db.QueryItem(sql, new { code, sellbox });
        }

        /// <summary>
        /// 获取出库装箱单详细信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getItem3(DbBase db, string code)
        {

            // Returns the whole header row of the bill.
            string sql = "select * from u_outindent where id=@code";

            return db.QueryItem(sql, new { code });
        }

        public void updateGetSub2(DbBase db, string box_id)
        {
            // Marks every line of one box as fully received by copying nums into get_nums.
            db.Execute("update u_tmboxsub set get_nums = nums where code = @box_id", new { box_id });
        }

        /// <summary>
        /// 更新得到数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void updateGetSub(DbBase db, string code)
        {
            // Same as updateGetSub2 but for every box whose cz_id is this bill.
            db.Execute(
@"
update a
set a.get_nums = a.nums
from u_tmboxsub a,u_tmbox b
where a.code = b.id and b.cz_id=@code;
", new { code });
        }

        public void Update(DbBase db, string tablename, object data, object where)
        {
            // Updates any table named by the caller, with the caller's values and condition.
            db.Update(tablename, data, where);
        }
        public void refreshBox(DbFactory db, string box_id)
        {
             StringBuilder sql = new StringBuilder();
    // Sets the box's znums to the sum of its lines' get_nums, with an all-NULL sum written as 0. A
    // box with no lines finds no source row and keeps its old znums, so run this after the box's
    // lines change.
    sql.Append(string.Format(@"
                MERGE INTO u_tmbox AS T
                USING
                (
                    SELECT aa.code,SUM(aa.get_nums) as nums 
                    FROM u_tmboxsub aa
                    WHERE aa.code=@box_id
                    GROUP BY aa.code
                ) as S ON(T.id=S.code)
                WHEN MATCHED THEN UPDATE SET t.znums=ISNULL(S.nums,0);
                "));

    db.Execute(sql.ToString(), new { box_id });

        }

        public void refreshBoxByczid(DbFactory db, string cz_id)
        {
            StringBuilder sql = new StringBuilder();
    // Refreshes znums for every box of the bill that has lines. There is no ISNULL here, so a box
    // whose get_nums values are all NULL gets a NULL znums, and boxes without lines are left
    // unchanged.
    sql.Append(string.Format(@"
                MERGE INTO u_tmbox AS t
                USING
                (
                    SELECT bb.cz_id,aa.code,SUM(aa.get_nums) as nums 
                    FROM u_tmboxsub aa inner join u_tmbox bb on aa.code=bb.id
                    WHERE bb.cz_id=@cz_id
                    GROUP BY bb.cz_id,aa.code
                ) as s ON(t.cz_id=s.cz_id and t.id=s.code)
                WHEN MATCHED THEN UPDATE SET t.znums=s.nums;
                "));

    db.Execute(sql.ToString(), new {cz_id});

        }
    }
}

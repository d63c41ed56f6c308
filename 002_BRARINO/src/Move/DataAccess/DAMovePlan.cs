/*
 * Reads and writes one kind of bill: a header row in u_moveplan, style rows in u_moveplanstyle and
 * size lines in u_moveplansub, with size lines tied to their bill by code and to their style row
 * by style_code. Every method takes the database handle from its caller and runs its SQL through
 * it; the class keeps no state between calls. The two paged list queries assemble a WHERE clause
 * from CloudParamEntity filters, user type and menu id. Callers that change size lines refresh the
 * header totals through updatesummany, which re-reads them with GetSummany. The temp-table helpers
 * work as a pair: CreateTMP yields a table name, and InsertAndQueryOKItems reads bill ids from
 * such a table.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Move.DataAccess
{
    /// <summary>
    /// Has no fields, so a single instance can be shared; the class opens no connection or
    /// transaction itself, and every statement runs on the handle the caller passes in.
    /// </summary>
    public class DAMovePlan
    {
        /// <summary>
        /// 储存叉调转店结果
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            // The builder names the target table: the @@temptable placeholder in the SQL below is
            // replaced with builder.TableName when it runs.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            // Collects the bill's size lines with their style, color, size and brand details.
            // Because all joins are inner joins, a line whose clothing, style, color, size or
            // brand has no match is dropped. Line totals are computed per row, e.g. nums 3 and
            // x_price 50 give xpsums 150.
            builder.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_moveplansub a,dbo.b_clothing b
	WHERE a.code=@id and a.clothing_id=b.id
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
    a.rptsize_id,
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
    a.comment AS bill_style_comment
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");

            // Runs the SELECT ... INTO with the bill id bound to @id, creating and filling the
            // table.
            builder.Execute(new { id = id });

            // Returns a FROM fragment rather than rows, so the caller can put its own column list
            // in front; for a table named T it yields "from T as tb".
            return "from " + builder.TableName + " as tb";
        }

        /// <summary>
        /// 查询款式信息
        /// </summary>
        public DataTable querystyle(DbBase db, string id)
        {
            // Returns the bill's style rows with styleid and s_name from b_style, ordered by boxid
            // and then styleid; the inner join drops rows whose style_id has no b_style match.
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_moveplanstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            return db.QueryTable(sql, new { id = id });
        }

        /// <summary>
        /// 查询尺码信息
        /// </summary>
        public DataTable querysub(DbBase db, string style_code)
        {
            // Filters by style_code, the id of one style row, not by bill code, so it returns the
            // size lines of a single style row with each line's clothingid.
            string sql = @"SELECT   a.style_code ,b.clothingid,
                                    --b.color_id ,
                                    --b.size_id ,
                                    a.nums
                            FROM    dbo.u_moveplansub a ,b_clothing b
                            WHERE   a.style_code = @style_code and a.clothing_id=b.id;";
            return db.QueryTable(sql, new { style_code = style_code });
        }

        /// <summary>
        /// 查询调拨单
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p, int move, int msell)
        {
            // Selects only id, crdate and code; the joins to depots, form refs, WMS states and
            // logistics are there so that the appended filters can refer to aliases b, c, ufr, f
            // and d.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT a.id,a.crdate,a.code
FROM dbo.u_moveplan a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code = a.id 
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
left join u_logistics d  on a.id=d.code
WHERE 1=1 ");
            //比较模式
            if (p.Get("filter_d_type").ToInt32() == 0)
            {
                // A filter_d_type of 0 lists d_type 0 bills; any other value lists d_type 1 bills.
                sb.AppendLine(@" and a.d_type = 0");
            }
            else
            {
                sb.AppendLine(@" and a.d_type = 1");
            }
            //制单人
            if (p.CheckParameter("filter_cr_user"))
            {
                sb.AppendLine("and a.cr_user = @filter_username");
            }
            //状态
            if (p.CheckParameter("filter_states"))
            {
                var sta = p.Get("filter_states").AsInt32;
                // Status 11 is not compared with a.states. It adds the sure and ov_sure checks
                // plus a not-exists check on u_move when move is 1016, or on u_msell when msell is
                // 1017. If both hold, both conditions are appended; if neither holds, status 11
                // adds no condition at all.
                if (sta == 11)
                {
                    if (move == 1016)
                    {
                        //待调拨
                        sb.AppendLine(@"and a.sure > 0 and isnull(a.ov_sure,0) = 0 and not exists(select 1 from u_move(nolock) t1 where t1.cz_id > 0 and t1.cz_id = a.id)");
                    }
                    if (msell == 1017)
                    {
                        //待调拨
                        sb.AppendLine(@"and a.sure > 0 and isnull(a.ov_sure,0) = 0 and not exists(select 1 from u_msell(nolock) t1 where t1.cz_id > 0 and t1.cz_id = a.id)");
                    }
                }
                else
                {
                    // Any status other than 11 is matched directly against a.states.
                    sb.AppendLine("and a.states=@filter_states");
                }
            }
            //查询日期
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the date column: "0" is crdate, "1" is chk_date, "2" is
                // sure_date; any other value adds no date condition. BETWEEN includes both end
                // dates.
                if (p.Get("filter_date").Value == "0") { sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "1") { sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "2") { sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate"); }
            }


            // Base users are always limited to permitted sending and receiving depots. The first
            // argument to GetSetdpt and GetGetdpt is 1 when the matching filter parameter is
            // present and 0 when it is not.
            if (p.UserType == EnumUserType.BaseUser)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.CheckParameter("filter_getdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }


            // Merchant users on menu 3001038 see only bills whose two depots share a parentid
            // equal to @parent_id, plus the depot limits. On any other menu only the receiving
            // depot is limited, through GetDepot. Users of other types get neither block.
            if (p.UserType == EnumUserType.Merchant)
            {
                //菜单参数：商家权限受菜单开窗控制[查询参数增加：发出单位、接收单位]
                if (p.MenuId == 3001038)
                {
                    //同类商家配货
                    sb.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");

                    if (p.CheckParameter("filter_setdpt"))
                    {
                        sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                    }
                    else
                    {
                        sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                    }
                    if (p.CheckParameter("filter_getdpt"))
                    {
                        sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                    }
                    else
                    {
                        sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                    }
                }
                else//菜单参数：列表显示[调入、调出]数据
                {
                    //搜索仓库，限制商家在自己的仓库中进行操作
                    if (p.CheckParameter("filter_depot"))
                    {
                        sb.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
                    }
                    else
                    {
                        sb.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                    }
                }
            }

            if (p.CheckParameter("filter_style"))
            {
                // The inner subquery reuses alias a for u_moveplanstyle, so the GetStyle
                // fragment's a.style_id refers to style rows, while code=a.id outside it refers to
                // the outer bill. A bill is kept if any one of its style rows passes.
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_moveplanstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            if (p.CheckParameter("filter_search_text"))
            {
                // Blank or whitespace-only text adds no condition.
                string search_text = p.Get("filter_search_text").Value;
                if (!string.IsNullOrWhiteSpace(search_text))
                {
                    if (p.CheckParameter("filter_search_code"))
                    {
                        // With filter_search_code present the text must equal the bill code or
                        // bill exactly. Otherwise it is a substring match over depot codes and
                        // names, code, comment, cz_code, bill and selltype; text "12" matches code
                        // "A120".
                        sb.AppendLine(" and (a.code = @filter_search_text or a.bill=@filter_search_text)");
                    }
                    else
                    {
                        sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%')");
                    }
                }
            }
            // When system parameter P1002033 is on, a bill is kept if at least one of its style
            // rows has a brand selected for the user in plat_user_brand, or if it is a states-0
            // bill with no style rows at all. The second branch keeps new, empty bills visible.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_moveplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @brand_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_moveplan AS s1 (NOLOCK)
	    LEFT JOIN u_moveplanstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = sb.ToString();
            // Sets the paging order: newest crdate first, ties broken by code.
            pt.PrimaryKey = "crdate desc,code";
            // Fills pt in place through the helper and returns the same object. The filter_states
            // value is converted to an integer for the states parameter.
            db.PageExecTempTable(pt, new { mss_id = p.Parent_Id, states = p.Get("filter_states").ToInt32(), begdate = p.Get("filter_begdate").Value, enddate = p.Get("filter_enddate").Value, search_text = p.Get("filter_search_text").Value, username = p.UserId, brand_user_id = p.User_Id });
            return pt;
        }
        /// <summary>
        /// Returns full bill rows for one page, with depot codes and names, WMS name and logistics
        /// fields. d_type 0 uses mvfc_nums and u_form_ref rows of reftype move; d_type 1 uses
        /// kqfc_nums and reftype msell. dfcynums is znums minus dfnums, with nulls read as 0: znums
        /// 100 and mvfc_nums 40 give 60.
        /// </summary>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p, int move, int msell)
        {
            StringBuilder sb = new StringBuilder();
            if (p.Get("filter_d_type").ToInt32() == 0)
            {
                sb.AppendLine(@"SELECT ufr.mvfc_nums AS dfnums ,
    ( isnull(a.znums,0) - isnull(ufr.mvfc_nums,0) ) AS dfcynums,b.depotid AS setdepotid,
    b.s_name AS setdepot_name,
    c.depotid AS depotid,c.s_name AS depot_name,a.*,f.wms_name,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name ,dd.exp_number
FROM dbo.u_moveplan a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code = a.id 
LEFT JOIN dbo.u_form_ref d ON a.id = d.code AND d.reftype='" + move + @"'
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
left join u_logistics dd  on a.id=dd.code
WHERE a.d_type = 0 ");
            }
            else
            {
                sb.AppendLine(@"SELECT ufr.kqfc_nums AS dfnums ,
    ( isnull(a.znums,0) - isnull(ufr.kqfc_nums,0) ) AS dfcynums,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name ,dd.exp_number,
    b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,
    a.*,f.wms_name
FROM dbo.u_moveplan a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.u_form_refsub AS ufr ON ufr.code = a.id 
LEFT JOIN dbo.u_form_ref d ON a.id = d.code AND d.reftype='" + msell + @"'
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
left join u_logistics dd  on a.id=dd.code
WHERE a.d_type = 1");
            }

            //制单人
            if (p.CheckParameter("filter_cr_user"))
            {
                sb.AppendLine("and a.cr_name = @filter_username");
            }
            //状态
            if (p.CheckParameter("filter_states"))
            {
                // Here every status value, 11 included, is compared directly with a.states.
                sb.AppendLine("and a.states=@filter_states");
            }
            //查询日期
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0") { sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "1") { sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate"); }
                if (p.Get("filter_date").Value == "2") { sb.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate"); }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                string search_text = p.Get("filter_search_text").Value;
                if (!string.IsNullOrWhiteSpace(search_text))
                {
                    if (p.CheckParameter("filter_search_code"))
                    {
                        sb.AppendLine(" and (a.code = @filter_search_text or a.bill=@filter_search_text)");
                    }
                    else
                    {
                        sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' or c.s_name like '%'+@filter_search_text+'%' or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%' or a.selltype like '%'+@filter_search_text+'%')");
                    }
                }
            }
            // Unlike query, the sending and receiving depot limits apply to every user type, not
            // only base users.
            if (p.CheckParameter("filter_setdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }

            //菜单参数：商家权限受菜单开窗控制[查询参数增加：发出单位、接收单位]
            if (p.MenuId == 3001017)//同类商家配货
            {
                sb.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");
            }

            if (p.CheckParameter("filter_style"))
            {
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_moveplanstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_moveplanstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @brand_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_moveplan AS s1 (NOLOCK)
	    LEFT JOIN u_moveplanstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // Unlike query, which fills pt, this returns the page from PageQuery. It binds the
            // same parameter names as query.
            return db.PageQuery(pt, new { mss_id = p.Parent_Id, states = p.Get("filter_states").ToInt32(), begdate = p.Get("filter_begdate").Value, enddate = p.Get("filter_enddate").Value, search_text = p.Get("filter_search_text").Value, username = p.UserName, brand_user_id = p.User_Id });
        }

        /// <summary>
        /// 查询下编订货会单
        /// </summary>
        public DbObject getQuotaSp(DbBase db, string cz_id)
        {
            // Returns the u_quota_sp row whose cz_id matches, as id, chk_sure and end_date.
            string sql = @"SELECT id,a.chk_sure,a.end_date FROM dbo.u_quota_sp  a
WHERE cz_id = @cz_id ;";
            return db.QueryItem(sql, new { cz_id = cz_id });
        }

        //insert
        public void add(DbBase db, object data)
        {
            // Inserts the columns of data as one u_moveplan row.
            db.Insert("u_moveplan", data);
        }

        //edit
        public void edit(DbBase db, object data, string p)
        {
            // Updates the u_moveplan row whose id equals p with the columns of data.
            db.Update("u_moveplan", data, new { id = p });
        }

        //delete
        public void del(DbBase db, string id)
        {
            // Deletes style rows and size lines before the header, so no child row is left holding
            // the code of a removed bill.
            db.Execute("delete from u_moveplanstyle where code=@id", new { id = id });
            db.Execute("delete from u_moveplansub where code=@id", new { id = id });
            db.Execute("delete from u_moveplan where id=@id", new { id = id });
        }


        //batch delete
        public void batchdel(DbBase db, string id, int reftype)
        {
            // id is a comma-separated list. Quotes and spaces are stripped, then both the list and
            // each code are wrapped in commas before CHARINDEX. "'a1', 'b2'" becomes ",a1,b2,",
            // which matches code a1 but not a10. The same matching is used for all three tables.
            db.Execute("delete from u_moveplanstyle where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), code) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0", new { id = id });
            db.Execute("delete from u_moveplansub where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), code) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0", new { id = id });
            db.Execute("delete from u_moveplan where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0", new { id = id });
        }

        //get summany
        public DataTable GetSummany(DbBase db, string code)
        {
            // Aggregates without GROUP BY return exactly one row; when the bill has no size lines
            // every sum is NULL. Lines of 2 at s_price 10 and 3 at s_price 20 give spsums 80.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,
sum(nums*j_cost) as jcsums,sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums,
sum(nums*get_x_price) AS getxpsums,sum(nums*get_s_price) AS getspsums 
from u_moveplansub where code=@code", new { code = code });
        }


        //update summany
        public void updatesummany(DbBase db, string code)
        {
            // Reading Rows[0] is safe because the aggregate query always returns one row; an empty
            // bill writes NULL totals to the header.
            DataTable dt = GetSummany(db, code);
            var data = new { znums = dt.Rows[0]["znums"], spsums = dt.Rows[0]["spsums"], jcsums = dt.Rows[0]["jcsums"], xpsums = dt.Rows[0]["xpsums"], jpsums = dt.Rows[0]["jpsums"], getxpsums = dt.Rows[0]["getxpsums"], getspsums = dt.Rows[0]["getspsums"] };
            // Call this after size lines are added, changed or deleted, so the header totals match
            // the lines.
            db.Update("u_moveplan", data, new { id = code });
        }


        //delete
        public void delsub(DbBase db, string style_code)
        {
            // Removes one style row by its id and every size line that carries it as style_code,
            // in one batch.
            string sql = @"delete from u_moveplanstyle where id=@id;
delete from u_moveplansub where style_code=@id;";
            db.Execute(sql, new { id = style_code });
        }

        //edit u_moveplanstyle and u_moveplansub
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object goes to both tables: the style row is matched by id and its
            // size lines by style_code, so each field in data is written to the style row and to
            // every one of its lines.
            db.Update("u_moveplanstyle", data, new { id = p });
            db.Update("u_moveplansub", data, new { style_code = p });
        }

        //check_chksure
        public void check_chksure(DbBase db, string id)
        {
            // Throws ResultException unless the bill has at least one size line with non-zero
            // nums; a bill whose lines are all 0 counts as empty.
            if (!db.ExistsSql("select top 1 1 from u_moveplansub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }



        //check chk_sure and sure
        public DbObject check_status(DbBase db, string id)
        {
            // Returns only id, chk_sure and sure, enough for a caller to decide whether a state
            // change is allowed.
            return db.Single("select id,chk_sure,sure from u_moveplan where id=@id", new { id = id });
        }


        //change status of order
        public void edit_status(DbBase db, object data, object where)
        {
            // The caller supplies both the new values and the where object, so it can match rows
            // on any columns.
            db.Update("u_moveplan", data, where);
        }

        /// <summary>
        /// 判断调拨单是否被调拨使用
        /// </summary>
        public bool CheckMoveUse(DbBase db, string id)
        {
            // True when any u_move row has cz_id equal to the bill id.
            string sql = @"SELECT 1 FROM dbo.u_move a WHERE a.cz_id=@id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// 判断调拨单是否被配货使用
        /// </summary>
        public bool CheckMSellUse(DbBase db, string id)
        {
            // True when any u_msell row has cz_id equal to the bill id.
            string sql = @"SELECT 1 FROM dbo.u_msell a WHERE a.cz_id=@id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// 查询款式信息
        /// </summary>
        public DbArray getGetstyle(DbBase db, object p)
        {
            // p must supply code; it returns the bill's style rows with brand name and the get_
            // price and discount fields, ordered by styleid.
            string sql = @"SELECT a.id,b.styleid,b.s_name AS style_name,b.helpid,c.name AS st_brand,
	b.st_year,b.st_month,a.get_x_price,a.nums,a.get_discount,a.get_s_price
FROM u_moveplanstyle a,dbo.b_style b,dbo.b_looksub c
WHERE  a.code = @code and a.style_id=b.id AND b.brand_id=c.id
ORDER BY b.styleid;";
            return db.Query(sql, p);
        }

        /// <summary>
        /// Writes the fields of p1 to the style row whose id is style_code.
        /// </summary>
        public void updateGetPrice(DbBase db, object p1, string style_code, string id)
        {
            db.Update("u_moveplanstyle", p1, new { id = style_code });
            // Size lines are matched by style_code, so all lines of that style row are updated.
            db.Update("u_moveplansub", p1, new { style_code = style_code });
        }

        /// <summary>
        /// 查询订货会调拨明细
        /// </summary>
        public DbArray getDataSub(DbBase db, string id)
        {
            // Returns every column of the bill's size lines.
            return db.Query("select * from u_moveplansub where code = @id", new { id = id });
        }

        /// <summary>
        /// 获取订货会调拨信息
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            // Returns every column of the header row whose id matches.
            return db.QueryItem("select * from u_moveplan where id = @id", new { id = id });
        }
        /// <summary>
        /// 刷新列表折扣
        /// </summary>
        public void RefreshSetdepotDHdis(DbBase db, string id, string depot_id)
        {
            // Rebuilds #tmp for the bill's style rows from the brand discount of the merchant that
            // owns depot_id. s_price is discount times px_price, so 0.8 and 200 give 160. The
            // condition on c.id drops rows with no merchant match, and rows with null or zero
            // discount are skipped. The results are merged into style rows by style_id and into
            // size lines by style_code, updating x_price, j_price, s_price and discount; rows
            // without a match keep their values.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 id varchar(50),
 [style_id] VARCHAR(50),
 [x_price] DECIMAL(18,6),
 [j_price] DECIMAL(18,6),
 [s_price] DECIMAL(18,6),
 [discount]DECIMAL(18,6),
)

insert into #tmp(id,style_id,x_price,j_price,s_price,discount)
SELECT 
d.id,
b.id as style_id,
b.px_price AS x_price,
b.pj_price AS j_price,
a.p_dh_dis*b.px_price,
a.p_dh_dis
FROM 
u_moveplanstyle d left join b_style b on d.style_id=b.id
left join b_merchantdis a on a.brand_id=b.brand_id
left join b_depot c on c.merchant_id=a.code
WHERE 
d.code=@id
AND c.id=@depot_id
and isnull(a.p_dh_dis,0)>0

--SELECT * FROM #tmp

merge into u_moveplanstyle as t
using
(
select * from #tmp
) as s on (t.style_id=s.style_id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

merge into u_moveplansub as t
using
(
select * from #tmp
) as s on (t.style_code=s.id and t.code=@id)
when matched then update set t.x_price=s.x_price,t.j_price=s.j_price,t.s_price=s.s_price,t.discount=s.discount;

";
            db.Execute(sql, new { id = id, depot_id = depot_id });


        }
        /// <summary>
        /// Builds the same #tmp as RefreshSetdepotDHdis but writes only get_x_price, get_s_price
        /// and get_discount, leaving x_price, j_price, s_price and discount as they are.
        /// </summary>
        public void RefreshdepotDHdis(DbBase db, string id, string depot_id)
        {
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 id varchar(50),
 [style_id] VARCHAR(50),
 [x_price] DECIMAL(18,6),
 [j_price] DECIMAL(18,6),
 [s_price] DECIMAL(18,6),
 [discount]DECIMAL(18,6),
)

insert into #tmp(id,style_id,x_price,j_price,s_price,discount)
SELECT 
d.id,
b.id as style_id,
b.px_price AS x_price,
b.pj_price AS j_price,
a.p_dh_dis*b.px_price,
a.p_dh_dis
FROM 
u_moveplanstyle d left join b_style b on d.style_id=b.id
left join b_merchantdis a on a.brand_id=b.brand_id
left join b_depot c on c.merchant_id=a.code
WHERE 
d.code=@id
AND c.id=@depot_id
and isnull(a.p_dh_dis,0)>0

--SELECT * FROM #tmp

merge into u_moveplanstyle as t
using
(
select * from #tmp
) as s on (t.style_id=s.style_id and t.code=@id)
when matched then update set t.get_x_price=s.x_price,t.get_s_price=s.s_price,t.get_discount=s.discount;

merge into u_moveplansub as t
using
(
select * from #tmp
) as s on (t.style_code=s.id and t.code=@id)
when matched then update set t.get_x_price=s.x_price,t.get_s_price=s.s_price,t.get_discount=s.discount;

";
            db.Execute(sql, new { id = id, depot_id = depot_id });
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        public string CreateTMP(DbFactory db, string fields_type)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            // fields_type is placed verbatim inside CREATE TABLE as the column list. SELECT INTO
            // then copies the empty structure into the builder's table, whose name is returned to
            // the caller.
            builder.Sql.AppendLine(string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    {0}
)

SELECT *
INTO @@temptable
FROM #tmp
", fields_type));

            builder.Execute(new { });
            return builder.TableName;
        }

        /// <summary>
        /// 插入数据到批量审核表，并返回数据
        /// </summary>
        public DbArray InsertAndQueryOKItems(DbFactory db, string tmpTableName, string tablename, string typename, string cr_user, string cr_name)
        {

            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            // Builds #data with one row per id in the given table. flag is 1 when no states-0
            // s_batchbill_info row exists for that bill, typename and user, and -1 otherwise. The
            // bill's cr_user comes from u_moveplan, so an id with no bill gets NULL and is
            // skipped.
            builder.Sql.AppendLine(string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#data') IS NOT NULL DROP TABLE #data;

select a.id as bill_id,c.code as bill_code,b.id as info_id,case when isnull(b.id,0)=0 then 1 else -1 end as flag,c.cr_user
into #data
from {0} a 
left join s_batchbill_info b on (a.id=b.bill_id and b.typename=@typename and b.cr_user=@cr_user and b.states=0)
left join u_moveplan c(nolock) on a.id=c.id

--添加记录
insert into s_batchbill_info(tablename,id,msg,cr_date,typename,cr_user,cr_name,states,bill_id,bill_code)
select @tablename,dbo.func_newid(),'消息记录['+CONVERT(VARCHAR(50),GETDATE(),120)+']',GETDATE(),@typename,@cr_user,@cr_name,0,a.bill_id,a.bill_code
from #data a where a.flag>0 and a.cr_user=@cr_user

select distinct a.bill_id from #data a where a.flag>0 and a.cr_user=@cr_user;

", tmpTableName));

            // Inserts a batch record and returns the bill id only for bills made by cr_user that
            // have no pending record; bills already pending, or made by someone else, are left
            // out.
            return builder.Query(new { tablename = tablename, typename = typename, cr_user = cr_user, cr_name = cr_name });
        }
    }
}

/*
 * Reads and writes move-out orders kept in three tables: u_msell holds the header, u_msellstyle
 * holds one row per style and u_msellsub holds one row per clothing item. Child rows link to their
 * header through code, and detail lines link to their style row through style_code. Every method
 * takes a DbBase from the caller and runs its SQL through it, and the class keeps no state between
 * calls. List screens page through headers with query or query2, and detail screens read the child
 * rows. Deletes first lower the reference count on the linked plan in u_form_ref, then remove the
 * children and finally the header.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.Move.DataAccess
{
    public class DAMoveSell
    {
        /// <summary>
        /// Flattens one order's detail lines into a table, adding the clothing, style, color, size
        /// and brand attributes of each line and its amounts. It returns a FROM clause over that
        /// table. The inner joins drop any line whose clothing, style, color, size or brand row is
        /// missing.
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            var sm = new SqlBuilderEntity(db);

            // The sub CTE resolves each line's style, color and size ids through b_clothing. Line
            // amounts are quantity times unit price: nums 3 with x_price 50 gives xpsums 150.
            sm.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.get_x_price,a.get_s_price,a.get_discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_msellsub a,dbo.b_clothing b
	WHERE a.code=@id and a.clothing_id=b.id
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
    a.rptsize_id,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.j_cost,a.nums*a.j_cost AS jhsums,
	a.get_x_price,a.get_s_price,a.get_discount,
	a.nums*a.get_x_price AS getxpsums,a.nums*a.get_s_price AS getspsums,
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
    b.[st_weight],
    b.[comment] AS style_comment,
    b.x_price as style_xprice,
    a.comment AS bill_style_comment
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id ");
            // The statement has to run here, before the returned clause is used, because this
            // SELECT INTO is what fills the table.
            sm.Execute(new { id });

            // sm.TableName names the table the builder filled. Callers append this fragment after
            // their own select list and reach its columns through the alias tb.
            return "from " + sm.TableName + " as tb";
        }

        /// <summary>
        /// Returns the style rows of one order with style code and name, sorted by box and then by
        /// style code.
        /// </summary>
        public DataTable querystyle(DbBase db, string id)
        {
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_msellstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            return db.QueryTable(sql, new { id });
        }

        /// <summary>
        /// Returns the detail lines of one style row, with the clothing code of each item.
        /// </summary>
        public DataTable querysub(DbBase db, string style_code)
        {
            string sql = @"SELECT   a.style_code ,b.clothingid,
                                    --b.color_id ,
                                    --b.size_id ,
                                    a.nums
                            FROM    dbo.u_msellsub a ,b_clothing b
                            WHERE   a.style_code = @style_code and a.clothing_id=b.id";
            return db.QueryTable(sql, new { style_code });
        }

        /// <summary>
        /// Pages in two steps. The filtered SQL built here selects only header id, code and crdate,
        /// and PageExecTempTable pages it into pt.MainTempTable. A second query then joins the full
        /// header data onto the rows of that page. WHERE 1 = 1 lets every optional filter begin
        /// with "and".
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,a.code,a.crdate
FROM u_msell AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE 1 = 1");
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }            
            if (p.CheckParameter("filter_cr_user"))
            {
                // The filter_cr_user check only switches this condition on. @filter_username is
                // bound from p.UserName below, so the condition keeps orders whose cr_name equals
                // the current user's name.
                sb.AppendLine("and a.cr_name = @filter_username");
            }
            // filter_date chooses the column the begin/end range applies to: "0" uses crdate, "1"
            // uses chk_date and "2" uses sure_date. Any other value adds no date condition.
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

            // Supplier users are always scoped by both the sending depot (setdepot_id) and the
            // receiving depot (depot_id). The first argument to GetSetdpt and GetGetdpt is 1 when
            // the matching filter is present and 0 otherwise.
            if (p.UserType == EnumUserType.Supply)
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


            // For franchiser users the depot scope depends on MenuId, and each menu gets a
            // different depot rule. User types other than supplier and franchiser get no depot
            // condition in this method.
            if (p.UserType == EnumUserType.Franchiser)
            {
                if (p.MenuId == 3001036)
                {
                    // b and c are the sending and receiving depots joined above. This branch keeps
                    // orders whose sending depot sits under the user's parent while the receiving
                    // depot sits under a different parent.
                    sb.AppendLine(" and b.parentid = @parent_id and b.parentid<>c.parentid");

                    if (p.CheckParameter("filter_setdpt"))
                    {
                        sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                    }
                    else
                    {
                        sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                    }
                }
                else if (p.MenuId == 3001039)
                {
                    //移库单管辖所有权限             
                    sb.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");
                    // This branch has already required both depots to share the user's parent, so
                    // it also scopes sending and receiving depots separately.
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
                else
                {
                    // Any other menu scopes only the sending depot, through GetDepot.
                    if (p.CheckParameter("filter_depot"))
                    {
                        sb.AppendFormat(" and exists({0})", p.GetDepot(1, "a.setdepot_id"));
                    }
                    else
                    {
                        sb.AppendFormat(" and exists({0})", p.GetDepot(0, "a.setdepot_id"));
                    }
                }
            }




            // The search applies only to non-blank text. With filter_search_code present it
            // matches code or cz_code exactly. Otherwise it runs a substring LIKE over depot codes
            // and names, code, cz_code, comment, bill and selltype.
            if (p.CheckParameter("filter_search_text"))
            {
                var s = p.Get("filter_search_text").Value;

                if (!string.IsNullOrWhiteSpace(s))
                {
                    if (p.CheckParameter("filter_search_code"))
                    {
                        sb.AppendLine(" and (a.code = @filter_search_text or a.cz_code = @filter_search_text)");

                    }
                    else
                    {
                        sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
                    }
                }
            }

            if (p.CheckParameter("filter_style"))
            {
                // Keeps orders that have at least one style row whose style passes GetStyle.
                // Inside the derived table the alias a means u_msellstyle, and code=a.id refers to
                // the outer u_msell.
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_msellstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

            // With system parameter P1002033 on, an order passes if one of its style rows has a
            // brand selected for the current user in plat_user_brand. It also passes if it has
            // states 0 and no style rows at all, so such orders still show.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_msellstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_msell AS s1 (NOLOCK)
	    LEFT JOIN u_msellstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sb.ToString();
            // Sort key for paging: newest crdate first, with ties ordered by code.
            pt.PrimaryKey = "crdate desc,code";
            // After this call pt.MainTempTable holds the ids of the requested page, and
            // sys_row_number gives their order. The second query depends on that table.
            db.PageExecTempTable(pt, new { filter_d_type = p.Get("filter_d_type").ToInt32(), parent_id = p.Parent_Id, filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, filter_username = p.UserName, user_id = p.User_Id });

            StringBuilder sb2 = new StringBuilder();

            // dsnums is set only once get_sure is positive. It takes the summed d_nums from
            // u_tmtake when that sum is nonzero, else the order's znums. dscynums is znums minus
            // dsnums, with NULLs counted as 0. Example: znums 100, get_sure 1 and a d_nums total
            // of 95 give dsnums 95 and dscynums 5. With get_sure 0, dsnums is NULL and dscynums is
            // 100.
            sb2.AppendLine(string.Format(@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,e.prn_count,e.prn_name,e.prn_date,g.znums AS plan_nums,
    (CASE WHEN ISNULL(get_sure,0) > 0 THEN 
        CASE WHEN ISNULL(f1.kqfs_nums,0) != 0 
              THEN f1.kqfs_nums ELSE a.znums 
        END ELSE NULL
    END) AS dsnums,dd.exp_name,dd.exp_number,
    ISNULL(a.znums,0)-ISNULL((CASE WHEN ISNULL(get_sure,0) > 0 THEN 
        CASE WHEN ISNULL(f1.kqfs_nums,0) != 0 
              THEN f1.kqfs_nums ELSE a.znums 
        END ELSE NULL
    END),0) AS dscynums,
    sum_weight,dd.get_address,dd.get_name,dd.get_phone
FROM {0} AS tb2
LEFT JOIN dbo.u_msell AS a ON tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info AS e on e.code=a.id
left join u_logistics dd  on a.id=dd.code
LEFT JOIN dbo.u_moveplan AS g ON g.id=a.cz_id
LEFT JOIN (
    SELECT t1.code,SUM(t1.nums * t3.st_weight) AS sum_weight
    FROM u_msellsub AS t1
    INNER JOIN b_clothing AS t2 ON t1.clothing_id = t2.id
    INNER JOIN b_style AS t3 ON t2.style_id = t3.id
    INNER JOIN {1} AS t4 ON t1.code = t4.id
    GROUP BY t1.code
) AS h ON h.code = a.id
LEFT JOIN (SELECT t1.code,SUM(d_nums) AS kqfs_nums FROM u_tmtake t1 GROUP BY code) AS f1 ON a.id = f1.code
ORDER BY tb2.sys_row_number",pt.MainTempTable,pt.MainTempTable));

            // Rows come back sorted by sys_row_number, which keeps the order chosen in the first
            // step. sum_weight comes from h, which totals nums times the style's st_weight only
            // for orders on this page.
            pt.Data = db.Query(sb2.ToString());

            return pt;   
        }

        /// <summary>
        /// Pages orders with sure &gt; 0 in a single step, always scoped by both sending and
        /// receiving depot. Unlike query, it filters states on fh_states, adds the search without a
        /// blank check and has no user-type or menu branches.
        /// </summary>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,e.prn_count,e.prn_name,e.prn_date,
(CASE WHEN ISNULL(get_sure,0) > 0 THEN 
    CASE WHEN ISNULL(f1.kqfs_nums,0) != 0 
          THEN f1.kqfs_nums ELSE a.znums 
    END ELSE NULL
END) as dsnums,
ISNULL(a.znums,0)-ISNULL((CASE WHEN ISNULL(get_sure,0) > 0 THEN 
    CASE WHEN ISNULL(f1.kqfs_nums,0) != 0 
          THEN f1.kqfs_nums ELSE a.znums 
    END ELSE NULL
END),0) AS dscynums
FROM dbo.u_msell a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info e on e.code=a.id
LEFT JOIN (select t1.code,SUM(d_nums) AS kqfs_nums from u_tmtake t1 GROUP BY code) AS f1 ON a.id = f1.code
WHERE a.sure > 0");
            if (p.CheckParameter("filter_states"))   //查状态
            {
                // A NULL fh_states counts as 0.
                sb.AppendLine("and isnull(a.fh_states,0)=@filter_states");
            }
            if (p.CheckParameter("filter_date"))     //查日期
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
            // GetSetdpt and GetGetdpt get 1 when the filter parameter is present and 0 otherwise,
            // so depot scoping applies even when no depot filter is given.
            if (p.CheckParameter("filter_setdpt"))              
            {
                sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
                else sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));

            if (p.CheckParameter("filter_getdpt"))
                sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            else sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));

            if (p.CheckParameter("filter_style"))
            {
                sb.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_msellstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            
            // Any filter_search_text that is present adds this search. An empty value makes every
            // pattern '%%', which matches any non-NULL value.
            if (p.CheckParameter("filter_search_text"))
            {
                sb.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' 
or a.code like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
            }

            // Applies the same brand visibility rule as query.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_msellstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_msell AS s1 (NOLOCK)
	    LEFT JOIN u_msellstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // PageQuery runs the paging and returns the page directly, with no second detail
            // query.
            return db.PageQuery(pt, new { filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, filter_username = p.UserName, user_id = p.User_Id });
        }

        public void add(DbBase db, object data)
        {
            db.Insert("u_msell", data);
        }

        public void edit(DbBase db, object data, string p)
        {
            db.Update("u_msell", data, new { id = p });
        }

        /// <summary>
        /// Deletes one order: first the plan reference, then the style rows, the detail lines and
        /// the header.
        /// </summary>
        public void del(DbBase db, string id, Int32 reftype)
        {
            #region 计划单引用归零
            // The reference count drops by one per deleted order, and a NULL count is treated as
            // 0. Like the delete below, this update touches only the row of the given reftype.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_msell WHERE id=@id) and reftype=@reftype", new { id, reftype });
            // Removes the u_form_ref row once its count reaches zero or below. If the order has no
            // cz_id, or no reference row exists, the comparison is NULL and nothing is deleted.
            // These plan steps must run before the header delete, because every subquery finds the
            // plan through the order's cz_id.
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_msell WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_msell WHERE id=@id) and reftype=@reftype
END", new { id, reftype });
            #endregion

            // Children are removed before the header, matched by code.
            db.Execute("delete from u_msellstyle where code=@id", new { id });
            db.Execute("delete from u_msellsub where code=@id", new { id });
            db.Execute("delete from u_msell where id=@id", new { id });
        }

        /// <summary>
        /// 获取计划单主表信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetMSellPlanInfo(DbBase db, string id)
        {
            // Returns only the order's cz_id, the value that del and the plan methods use to find
            // the plan row.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("select cz_id from u_msell where id=@id");
            return db.QueryItem(sb.ToString(),new { id });
        }

        /// <summary>
        /// Deletes several orders given as one comma-separated id string. Quotes and spaces are
        /// stripped, and both sides are wrapped in commas before matching. "'A1', 'B2'" becomes
        /// ",A1,B2,", so row A1 is found as ",A1,", while a row A does not match inside it.
        /// </summary>
        public void batchdel(DbBase db, string id, Int32 reftype)
        {
            #region 计划单引用归零
            // The subquery that finds cz_id is matched with IN, so several matched orders may
            // carry a cz_id. Each plan's count drops by the number of matched orders using it.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-(SELECT COUNT(1) FROM dbo.u_msell WHERE CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0 AND cz_id=u_form_ref.code) WHERE code IN (SELECT cz_id FROM dbo.u_msell WHERE CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0) and reftype=@reftype", new { id, reftype });
            // Only reference rows whose count fell to zero or below are removed. As in del, these
            // plan steps need the headers still present to resolve cz_id.
            db.Execute(@"IF EXISTS(SELECT 1 FROM u_form_ref WHERE code IN (SELECT cz_id FROM dbo.u_msell WHERE CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0) and reftype=@reftype and refcount<=0)
BEGIN
	DELETE FROM u_form_ref WHERE code IN (SELECT cz_id FROM dbo.u_msell WHERE CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0) and reftype=@reftype and refcount<=0
END", new { id, reftype });
            #endregion

            // Style rows and detail lines are deleted before the headers, all matched by the same
            // comma test on code.
            db.Execute("delete from u_msellstyle where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), code) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0", new { id });
            db.Execute("delete from u_msellsub where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), code) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0", new { id });
            db.Execute("delete from u_msell where CHARINDEX(',' + CONVERT(NVARCHAR(MAX), id) + ',', ',' + REPLACE(REPLACE(@id, '''', ''), ' ', '') + ',') > 0", new { id });
        }

        /// <summary>
        /// Totals the detail lines of one order: quantity, and quantity times each price column.
        /// With no lines the query still returns one row, with every sum NULL.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums,sum(nums*get_x_price) AS getxpsums,
sum(nums*get_s_price) AS getspsums from u_msellsub where code=@code", new { code });
        }

        public void updatesummany(DbBase db, string code)
        {
            // Rows[0] always exists because the aggregate has no GROUP BY.
            DataTable dt = GetSummany(db, code);
            // The member names of this anonymous object are the u_msell columns that get written.
            object wc = new { znums = dt.Rows[0]["znums"], spsums = dt.Rows[0]["spsums"], jcsums = dt.Rows[0]["jcsums"], xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"], getxpsums = dt.Rows[0]["getxpsums"],getspsums = dt.Rows[0]["getspsums"] };
            db.Update("u_msell", wc, new { id = code });
        }

        public void delsub(DbBase db, string style_code)
        {
            // Removes one style row by its id, together with the detail lines pointing to it
            // through style_code, in one batch.
            string sql = @"delete from u_msellstyle where id=@id;
delete from u_msellsub where style_code=@id;";
            db.Execute(sql, new { id = style_code });
        }

        public void delformlist(DbBase db, string style_code, string code)
        {
            // Targets tm_formlist in the database whose name is CloudHelper.BaseDB() plus
            // "_Label". The clothing ids are found through the style row's style_id, so this must
            // run before delsub removes that style row, or nothing would match.
            string sql = string.Format("DELETE FROM {0} WHERE code=@code AND clothing_id IN(SELECT b.id FROM dbo.u_msellstyle a,dbo.b_clothing b WHERE a.style_id=b.style_id AND a.id=@id)", CloudHelper.BaseDB() + "_Label.dbo.tm_formlist");
            db.Execute(sql, new { id = style_code,code });
        }

        public void editsub(DbBase db, object data, string p)
        {
            // The same data object updates the style row and every detail line of it, so its
            // members must be columns that both tables have.
            db.Update("u_msellstyle", data, new { id = p });
            db.Update("u_msellsub", data, new { style_code = p });
        }

        /// <summary>
        /// 验证是否能审核
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void check_chksure(DbBase db, string id)
        {
            // Allows approval only if the order has at least one detail line with nonzero nums.
            // Otherwise it throws ResultException with a message for the user.
            if (!db.ExistsSql("select top 1 1 from u_msellsub where code=@id and nums != 0", new { id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        public DbObject check_status(DbBase db, string id)
        {
            // Reads the id and the three status flags chk_sure, sure and get_sure of one order.
            return db.Single("select id,chk_sure,sure,get_sure from u_msell where id=@id", new { id });
        }

        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("u_msell",data,where);
        }

        public void UpdatePlanStates(DbBase db, string ov_name,DateTime ov_date, string id)
        {
            // Sets ov_sure with name and date on the plan found through the order's cz_id. An
            // order with no cz_id updates nothing.
            db.Execute("UPDATE dbo.u_moveplan SET ov_sure=1,ov_name=@ov_name,ov_date=@ov_date WHERE id=(SELECT cz_id FROM dbo.u_msell WHERE id=@id)", new { ov_name,ov_date,id });
        }

        public bool CheckMovePlanOv(DbBase db, string id)
        {
            // True only when the order's plan exists with ov_sure = 1. It is false when the order
            // has no cz_id.
            return db.ExistsSql(@"SELECT ov_sure,* FROM dbo.u_moveplan a WHERE a.id=(SELECT a.cz_id FROM dbo.u_msell a WHERE a.id=@id) AND a.ov_sure=1", new { id });
        }

        public DbArray getGetstyle(DbBase db, object p)
        {
            // p must supply a code member for @code. The query returns the order's style rows with
            // brand name and get_ price columns. The inner joins leave out a style that has no
            // brand row.
            string sql = @"SELECT a.id,b.styleid,b.s_name AS style_name,b.helpid,c.name AS st_brand,
	b.st_year,b.st_month,a.get_x_price,a.nums,a.get_discount,a.get_s_price
FROM u_msellstyle a,dbo.b_style b,dbo.b_looksub c
WHERE  a.code = @code and a.style_id=b.id AND b.brand_id=c.id
ORDER BY b.styleid;";

            return db.Query(sql, p);
        }

        public void updateGetPrice(DbBase db, object o, string getString, string id)
        {
            // getString is the style row id. Its detail lines are also limited to the order id, so
            // lines of other orders stay untouched.
            db.Update("u_msellstyle",o, new {id = getString});
            db.Update("u_msellsub",o,new {style_code = getString,code = id});
        }

        public DbObject getItem(DbBase db, string id)
        {
            // Inner joins to both depots: if either depot row is missing, no row is returned.
            string sql = @"select a.*,b.parentid,c.parentid as get_parentid from u_msell a,b_depot b,b_depot c 
where a.setdepot_id = b.id and a.id = @id and a.depot_id = c.id;";
            return db.QueryItem(sql, new { id });
        }

        public object getFormSub(DbBase db, string id)
        {
            // Builds one row per style from the detail lines. nums is summed and each price column
            // is taken with MAX, so when items of one style carry different prices the highest one
            // shows. x_price, discount and s_price appear twice, once with the log_ prefix. The
            // left joins keep lines whose clothing or style is missing, grouped under a NULL
            // style.
            string sql = @"select b.style_id AS id,a.code,c.styleid,
	c.s_name AS style_name,c.helpid AS helpid,max(c.st_sup_stycode) as st_sup_stycode,
	SUM(a.nums) AS nums,
	MAX(a.x_price) AS log_x_price,MAX(a.discount) AS log_discount,MAX(a.s_price) AS log_s_price,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
	MAX(a.get_x_price) AS get_x_price,MAX(a.get_discount) AS get_discount,
	MAX(a.get_s_price) AS get_s_price
from dbo.u_msellsub a
left join b_clothing b on a.clothing_id = b.id
left join b_style c on b.style_id = c.id
WHERE a.code = @id
GROUP BY b.style_id,a.code,c.styleid,c.s_name,c.helpid
ORDER BY c.styleid";
 
            return db.Query(sql, new { id });
        }

        public DbObject getMerchantAccount(DbBase db, string merchant_id)
        {
            // Reads the result of func_get_merchant_account for the given merchant id as one item.
            return db.QueryItem("select * from dbo.func_get_merchant_account(@id)", new { id = merchant_id });
        }

        public void update_u_finan_price(DbBase db, string cz_id, string id)
        {
            // Copies the six price columns from u_finan_price rows with the same code and cz_id.
            // It writes them first onto detail lines, matched through their clothing's style, then
            // onto style rows, matched by style_id. Lines or styles with no matching price row
            // keep their prices.
            string sql = @"UPDATE a
SET a.x_price = c.x_price,
	a.s_price = c.s_price,
	a.discount = c.discount,
    a.get_x_price = c.get_x_price,
	a.get_s_price = c.get_s_price,
	a.get_discount = c.get_discount
FROM u_msellsub a,dbo.b_clothing b,u_finan_price c
WHERE a.code = @code and a.clothing_id = b.id AND b.style_id = c.style_id
	AND a.code = c.code AND c.cz_id = @cz_id;

update a
SET a.x_price = b.x_price,
	a.s_price = b.s_price,
	a.discount = b.discount,
    a.get_x_price = b.get_x_price,
	a.get_s_price = b.get_s_price,
	a.get_discount = b.get_discount
from u_msellstyle a,u_finan_price b
where a.code = b.code and a.style_id = b.style_id
    and a.code = @code and b.cz_id = @cz_id;
";
            db.Execute(sql, new { cz_id, code = id });
        }
    }
}

/*
 * Builds and runs SQL Server statements for shipping orders (u_sell) and purchase shipping orders
 * (u_selljh) against the DbBase each method receives. Three paged queries (query, query2, queryjh)
 * start from a fixed SELECT and append WHERE fragments chosen by user type, menu id,
 * depot-selection flags, status, date range, search text and a brand-restriction system parameter,
 * then hand the SQL and bound values to PageQuery. readSellToget and readSelljhToget copy
 * line-item totals into u_tmtake as quantities to distribute. InsertcyTemptable and
 * InsertSelljhcyTemptable subtract those quantities into a temporary table, which existsCy tests
 * and insertOutsetStyle then insertOutsetSub copy into u_outindentset rows before
 * updateOutsetSummanry totals them.
 */
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    /// <summary>
    /// Holds no fields, so nothing is shared between calls; each method works only through the
    /// DbBase and arguments it is given.
    /// </summary>
    public class DADepotSell
    {
        /// <summary>
        /// 货箱发货分页查
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The inner joins to b_depot drop any u_sell row whose sending or receiving depot id
            // has no b_depot row, and only rows with sure > 0 are ever listed; fcfs_nums is the
            // per-order sum of u_tmtake.d_nums and is NULL when the order has no u_tmtake rows.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT a.* ,f.wms_name ,
       b.depotid AS setdepotid ,
       b.s_name AS setdepot_name ,
       c.depotid AS depotid ,
       c.s_name AS depot_name,
       ufr.fcfs_nums fcfs_nums,log.exp_name,log.exp_number
FROM dbo.u_sell a
INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN (select t1.code,SUM(d_nums) AS fcfs_nums from u_tmtake t1 GROUP BY code) AS ufr ON ufr.code=a.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN u_logistics log ON a.id=log.code
WHERE  a.sure > 0 ");

            // A depot user sees only orders received by the depot bound as @filter_depot.
            if (p.UserType == Cloud.Public.EnumUserType.Depot)
            {
                s.AppendLine(" and a.depot_id=@filter_depot");
            }
            // Root users always get both a sending-depot and a receiving-depot EXISTS fragment;
            // the flag only picks whether 1 or 0 is passed as the first argument to GetSetdpt or
            // GetGetdpt.
            if (p.UserType == Cloud.Public.EnumUserType.Root)
            {
                if (p.byCheckSetdpt)
                {
                    s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    s.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.byCheckGetdpt)
                {
                    s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    s.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            // Customer users get the same two depot fragments as root users, plus, only on menu
            // 3001011, a condition that the sending depot's parentid equals the user's Parent_Id.
            if (p.UserType == Cloud.Public.EnumUserType.Customer)
            {
                if (p.MenuId == 3001011)
                {
                    s.AppendLine(" and b.parentid = @filter_parentid");
                }
                if (p.byCheckSetdpt)
                {
                    s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    s.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.byCheckGetdpt)
                {
                    s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    s.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            // Keeps an order only if some u_sellstyle row with code equal to the order id passes
            // the style fragment built from a.style_id.
            if (p.byCheckStyle)
            {
                s.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_sellstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            // Status codes map to extra conditions: 0 means get_sure is NULL or 0 and no
            // u_selljhcode row has cz_id equal to the order id; 2 means get_sure > 0; 3 means
            // get_sure is NULL or 0 with such a u_selljhcode row present. Any other value adds
            // nothing.
            if (p.CheckParameter("filter_states"))
            {
                int States = p.Get("filter_states").AsInt32;
                if (States == 0)
                {
                    s.AppendLine("and isnull(a.get_sure,0) = 0");
                    s.AppendLine(" and not exists(select 1 from u_selljhcode t1 where t1.cz_id = a.id)");
                }
                if (States == 2)
                {
                    s.AppendLine("and isnull(a.get_sure,0) > 0");
                }
                if (States == 3)
                {
                    s.AppendLine("and isnull(a.get_sure,0) = 0");
                    s.AppendLine("and exists(select 1 from u_selljhcode t1 where t1.cz_id = a.id)");
                }
            }
            // filter_date chooses which date column the range applies to: "0" crdate, "1"
            // getchk_date, "2" getsure_date; other values add no date condition. BETWEEN includes
            // both ends.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine(" and a.getchk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine(" and a.getsure_date between @filter_begdate and @filter_enddate");
                }
            }
            // Appended for every user type whenever byCheckSetdpt is set, so for root and customer
            // users this fragment follows the one already added above.
            if (p.byCheckSetdpt)
            {
                s.AppendFormat(" AND exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            // The search text is first tried as a u_tmbox code; when that finds a cz_id, the order
            // whose id equals it also matches, so typing a box code finds the order the box
            // belongs to. Otherwise only the LIKE matches on code, bill, comment, cz_code and
            // selltype apply.
            if (p.CheckParameter("filter_search_text"))
            {
                string id = GetBoxCzId(db, p.Get("filter_search_text").Value);
                if (string.IsNullOrWhiteSpace(id))
                {
                    s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%')");
                }
                else
                {
                    s.AppendLine(string.Format(@" and (a.code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%'
or cast(a.id as varchar(100)) = '{0}')", id));
                }
            }
            // With system parameter P1002033 on, an order stays only if one of its u_sellstyle
            // styles has a brand selected for the current user in plat_user_brand (selection = 1),
            // or it is a u_sell row with states = 0 that has no u_sellstyle row at all.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_sellstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_sell AS s1 (NOLOCK)
	    LEFT JOIN u_sellstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            // PrimaryKey carries the sort expression: sure_date descending, then code.
            pt.Sql = s.ToString();
            pt.PrimaryKey = "sure_date desc,code";
            // Values are bound by name, so only those whose @name appears in the built SQL are
            // referenced.
            return db.PageQuery(pt, new
            {
                filter_parentid = p.Parent_Id,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_depot = p.Get("filter_depot").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                user_id = p.User_Id
            });
        }

        /// <summary>
        /// 货箱发货分页查
        /// </summary>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Same columns as query, but the inner join to b_merchant keeps only orders whose
            // sending merchant has m_type = 10, and rows need sure > 0.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT a.* ,f.wms_name ,
       b.depotid AS setdepotid ,
       b.s_name AS setdepot_name ,
       c.depotid AS depotid ,
       c.s_name AS depot_name,
       ufr.fcfs_nums fcfs_nums,log.exp_name,log.exp_number
FROM dbo.u_sell a
INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN (select t1.code,SUM(d_nums) AS fcfs_nums from u_tmtake t1 GROUP BY code) AS ufr ON ufr.code=a.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
INNER JOIN dbo.b_merchant b1 ON a.setmerchant_id=b1.id
LEFT JOIN u_logistics log ON a.id=log.code
--查询总部的发货收货
WHERE  b1.m_type = 10 AND a.sure > 0 ");
            // Unlike query, there is no depot-user or root branch here; only customer users get
            // depot conditions.
            if (p.byCheckStyle)
            {
                s.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_sellstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            // Customer users always get the receiving-depot fragment; on menu 3001031 the order
            // must also cross parents, with the receiving depot under @parent_id and the sending
            // depot under a different parentid.
            if (p.UserType == Cloud.Public.EnumUserType.Customer)
            {
                if (p.MenuId == 3001031)
                {
                    s.AppendLine(" and b.parentid <> c.parentid and c.parentid = @parent_id");
                }
                if (p.byCheckGetdpt)
                {
                    s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    s.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }

            }
            // Here the status filter is a direct equality on getstates using the bound integer,
            // rather than the get_sure cases that query uses.
            if (p.CheckParameter("filter_states"))
            {
                s.AppendLine("and a.getstates=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine(" and a.getchk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine(" and a.getsure_date between @filter_begdate and @filter_enddate");
                }
            }
            // Adds the checked sending-depot fragment for any user type when byCheckSetdpt is set.
            if (p.byCheckSetdpt)
            {
                s.AppendFormat(" AND exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            // Same box-code lookup as in query: a matching u_tmbox code adds an exact match on the
            // order id.
            if (p.CheckParameter("filter_search_text"))
            {
                string id = GetBoxCzId(db, p.Get("filter_search_text").Value);
                if (string.IsNullOrWhiteSpace(id))
                {
                    s.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%')");
                }
                else
                {
                    s.AppendLine(string.Format(@" and (a.code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%'
or cast(a.id as varchar(100)) = '{0}')", id));
                }
            }
            // Same brand restriction as in query, based on u_sellstyle styles with the states = 0
            // no-style fallback.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_sellstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_sell AS s1 (NOLOCK)
	    LEFT JOIN u_sellstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            // Unlike query, parent_id is also bound, because the menu 3001031 condition refers to
            // @parent_id.
            pt.Sql = s.ToString();
            pt.PrimaryKey = "sure_date desc,code";
            return db.PageQuery(pt, new
            {
                filter_parentid = p.Parent_Id,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_depot = p.Get("filter_depot").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parent_id = p.Parent_Id,
                user_id = p.User_Id
            });
        }

        /// <summary>
        /// 修改采购单
        /// </summary>
        public void editSelljh(DbBase db, object data, string id)
        {
            // Updates u_selljh rows whose id equals the given id with the columns of data.
            db.Update("u_selljh", data, new { id = id });
        }

        /// <summary>
        /// 获得指定箱发货单
        /// </summary>
        public DbArray getSellJhList(DbBase db, string id)
        {
            // Reads from u_selljhcode by its code column, not from u_selljh itself.
            return db.Query("select * from u_selljhcode where code = @id",new { id = id });
        }

        /// <summary>
        /// 采购订单分页查
        /// </summary>
        public DbPageTable queryjh(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The depot joins here are LEFT JOINs, yet the menu conditions below test b.parentid
            // and c.parentid, so on those menus rows without a matching depot are excluded anyway.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT a.* ,f.wms_name,b.depotid AS setdepotid,b.s_name AS setdepot_name,
       c.depotid AS depotid,c.s_name AS depot_name,log.exp_name,log.exp_number
FROM dbo.u_selljh a
LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id
LEFT JOIN dbo.b_depot c ON a.depot_id = c.id    
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN u_logistics log ON a.id=log.code
WHERE a.sure > 0 ");
            if (p.UserType == Cloud.Public.EnumUserType.Depot)
            {
                s.AppendLine(" AND a.depot_id=@filter_depot");
            }
            // For root users, sending filter_cr_user at all (its value is not read) restricts
            // receiving depots to d_type < 79.
            if (p.UserType == Cloud.Public.EnumUserType.Root)
            {
                if (p.CheckParameter("filter_cr_user"))
                {
                    s.AppendLine(" AND c.d_type < 79");
                }
                if (p.byCheckSetdpt)
                {
                    s.AppendFormat(" AND exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    s.AppendFormat(" AND exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.byCheckGetdpt)
                {
                    s.AppendFormat(" AND exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    s.AppendFormat(" AND exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            // Customer menus differ: 3001041 requires the receiving depot under the user's parent
            // and the sending depot under another, with only the receiving-depot fragment; 3001042
            // requires both depots under the user's parent, with both fragments; any other menu
            // gets only the receiving-depot fragment.
            if (p.UserType == Cloud.Public.EnumUserType.Customer)
            {
                if (p.MenuId == 3001041)
                {
                    s.AppendLine(" AND b.parentid<>c.parentid and c.parentid = @filter_parentid");
                    if (p.byCheckGetdpt)
                    {
                        s.AppendFormat(" AND exists({0})", p.GetGetdpt(1, "a.depot_id"));
                    }
                    else
                    {
                        s.AppendFormat(" AND exists({0})", p.GetGetdpt(0, "a.depot_id"));
                    }
                }
                else if(p.MenuId==3001042)
                {
                    s.AppendLine(" AND b.parentid=c.parentid and b.parentid=@filter_parentid");
                    if (p.byCheckSetdpt)
                    {
                        s.AppendFormat(" AND exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                    }
                    else
                    {
                        s.AppendFormat(" AND exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                    }
                    if (p.byCheckGetdpt)
                    {
                        s.AppendFormat(" AND exists({0})", p.GetGetdpt(1, "a.depot_id"));
                    }
                    else
                    {
                        s.AppendFormat(" AND exists({0})", p.GetGetdpt(0, "a.depot_id"));
                    }
                }
                else
                {
                    if (p.byCheckGetdpt)
                    {
                        s.AppendFormat(" AND exists({0})", p.GetGetdpt(1, "a.depot_id"));
                    }
                    else
                    {
                        s.AppendFormat(" AND exists({0})", p.GetGetdpt(0, "a.depot_id"));
                    }
                }
            }
            // A NULL getstates is compared as 0, so filter_states = 0 also matches rows never
            // given a status.
            if (p.CheckParameter("filter_states"))
            {
                s.AppendLine("AND isnull(a.getstates,0)=@filter_states");
            }
            // Same three date choices as query, but on the u_selljh columns cr_date, chk_date and
            // sure_date.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine(" AND a.cr_date between @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine(" AND a.chk_date between @filter_begdate AND @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine(" AND a.sure_date between @filter_begdate AND @filter_enddate");
                }
            }
            if (p.byCheckSetdpt)
            {
                s.AppendFormat(" AND exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            // An empty search text is skipped here, so no u_tmbox lookup or LIKE conditions are
            // added for it.
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    string id = GetBoxCzId(db, p.Get("filter_search_text").Value);
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        s.AppendLine(@" AND (a.code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%')");
                    }
                    else
                    {
                        s.AppendLine(string.Format(@" AND (a.code like '%'+@filter_search_text+'%' or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%' or a.cz_code like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%' 
or cast(a.id as varchar(100)) = '{0}')", id));
                    }
                }
            }
            // Brand restriction for purchase orders goes through line items: u_selljhsub clothing
            // to b_clothing, to b_style, to the user's selected brands; unlike the u_sell version
            // there is no branch for orders without items.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_selljhsub AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS clothing_id 
            FROM dbo.b_clothing AS t1 (NOLOCK)
            INNER JOIN b_style AS t2 (NOLOCK) ON t1.style_id = t2.id
            INNER JOIN dbo.plat_user_brand AS t3 ON t2.brand_id = t3.brand_id
            WHERE t3.user_id = @user_id AND t3.selection = 1
        ) AS k2 ON k1.clothing_id = k2.clothing_id
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = s.ToString();
            pt.PrimaryKey = "sure_date desc,code";
            // With the temp-query flag set, the extra fields and joins are applied to the rows the
            // main SQL produced; InnerSql joins them through the alias maintable and reads
            // pt.MainTempTable.
            pt.IsTempQuery = true;
            // Box counts are per order: 5 u_tmbox rows with cz_id equal to the order, 3 of them
            // with get_sure = 1, give z_box_nums 5, ok_box_nums 3 and cy_box_nums 3 - 5 = -2;
            // orders without boxes get NULL counts and cy_box_nums 0.
            pt.InnerFields = "b.z_box_nums,b.ok_box_nums,ISNULL(b.ok_box_nums, 0) - ISNULL(b.z_box_nums, 0) AS cy_box_nums,c.fcfs_nums";
            pt.InnerSql = string.Format(@"
LEFT JOIN (
    SELECT b.cz_id,COUNT(*) AS z_box_nums,SUM(case b.get_sure WHEN 1 THEN 1 ELSE 0 END) as ok_box_nums
	FROM {0} a,u_tmbox b
	WHERE a.id = b.cz_id
	GROUP BY b.cz_id
) AS b ON maintable.id = b.cz_id
LEFT JOIN (
    SELECT code,SUM(d_nums) AS fcfs_nums
    FROM dbo.u_tmtake
    GROUP BY code
) AS c ON maintable.id = c.code", pt.MainTempTable);
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_depot = p.Get("filter_depot").Value,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_parentid = p.Parent_Id,
                user_id = p.User_Id
            });
        }

        /// <summary>
        /// 获得指定的箱信息
        /// </summary>
        private string GetBoxCzId(DbBase db, string s)
        {
            // Returns the cz_id of the box whose code equals s; the three paged queries treat a
            // null or blank result as no box found.
            string sql = "SELECT cz_id FROM u_tmbox WHERE code = @code";
            return db.QueryItem(sql, new { code = s }).GetString("cz_id");
        }

        /// <summary>
        /// 根据采购发货单信息新增需分发明细
        /// </summary>
        public void readSelljhToget(DbBase db, string id)
        {
            // Groups u_selljhsub lines by clothing_id and writes each total into u_tmtake as both
            // nums and d_nums. Example: lines of 4 and 6 for one clothing give 10; an existing row
            // for that code and clothing is overwritten with 10/10, resetting any d_nums already
            // reduced. u_tmtake rows whose clothing no longer appears in the lines are left
            // untouched.
            string sql = @"MERGE dbo.u_tmtake AS aa
USING(
SELECT dbo.func_newid() AS id,@id AS code,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.u_selljhsub a
WHERE a.code=@id
GROUP BY a.clothing_id
) AS bb ON aa.code=@id AND aa.clothing_id=bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.d_nums=bb.nums
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.nums);";
            db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// 根据订单判断出货之箱单是否生成采购周转订单
        /// </summary>
        public bool existsOutindetnsetcy(DbBase db, string id)
        { 
            // True when some u_outindentset row has cybill_id equal to the given id.
            string sql = "select 1 from u_outindentset where cybill_id is not null and cybill_id=@id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// 修改采购发货单
        /// </summary>
        public void edit(DbBase db, object data,object where)
        {
            // The caller supplies the where object, so how many u_sell rows change depends on it.
            db.Update("u_sell", data, where);
        }

        /// <summary>
        /// 获取指定采购单表头
        /// </summary>
        public DbObject getSelljhBill(DbBase db, string id)
        {
            return db.QueryItem("select * from u_selljh where id = @id", new { id = id });
        }

        /// <summary>
        /// 获取指定采购发货单表头
        /// </summary>
        public DbObject getSellBill(DbBase db, string id)
        {
            return db.QueryItem("select * from u_sell where id = @id", new { id = id });
        }

        /// <summary>
        /// 根据条件获取出货表头
        /// </summary>
        public DbObject getBill(DbBase db, string id)
        {
            #region  sql
            // Reads only the state and audit columns (creation, check and confirm fields) of one
            // u_sell row, not the whole row.
            string sql = @"SELECT states,getstates,getcr_date,getcr_name,
    sure,
	getchk_sure,getchk_date,getchk_user,getchk_name,getchk_comment,
	get_sure,getsure_date,getsure_user,getsure_name,getsure_comment
FROM dbo.u_sell
WHERE id=@id;";
            #endregion
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 根据采购发货单ID生成周转采购订单(变成采购订单扣周转用的临时表)
        /// </summary>
        public string InsertSelljhcyTemptable(DbBase db, string id)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            #region Sql
            builder.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_selljhsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*d_nums,0,0,0,0,0 FROM dbo.u_tmtake WHERE code=@id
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
            #endregion
            // The SQL selects INTO @@temptable and the method returns builder.TableName; existsCy,
            // insertOutsetStyle and insertOutsetSub take such a table name and splice it into
            // their FROM clauses.
            builder.Execute(new { id = id });
            return builder.TableName;
        }

        /// <summary>
        /// 根据采购或出货单ID生成采购周转订单(变成采购订单扣周转用的临时表)
        /// </summary>
        public string InsertcyTemptable(DbBase db, string id)
        {
            // Same computation as InsertSelljhcyTemptable, but the quantities and prices are read
            // from u_sellsub, the shipping order's lines.
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            #region Sql
            builder.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_sellsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*d_nums,0,0,0,0,0 FROM dbo.u_tmtake WHERE code=@id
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
            #endregion
            builder.Execute(new { id = id });
            return builder.TableName;
        }

        /// <summary>
        /// 不采购的周转订单是否为空
        /// </summary>
        public bool existsCy(DbBase db, string table)
        { 
            // True when the table has at least one row, i.e. at least one clothing still has a
            // nonzero remaining quantity; the table name is concatenated into the SQL text.
            string sql = "select top 1 1 from "+ table;
            return db.ExistsSql(sql);
        }

        /// <summary>
        /// 根据周转临时表生成采购订单表头
        /// </summary>
        public void insertOutsetStyle(DbBase db, string table, string code)
        {
            #region SQL
            // Builds one header row per style_id by summing cynums over that style's items. Every
            // row gets the fixed boxid 'L00001'. Clothing ids with no b_clothing row are dropped by
            // the inner join.
            string sql = string.Format(@"INSERT INTO u_outindentsetstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price)
FROM {0} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;", table);
            #endregion
            db.Execute(sql, new { code = code });
        }

        /// <summary>
        /// 根据周转临时表生成采购订单明细表
        /// </summary>
        public void insertOutsetSub(DbBase db, string table, string code)
        {
            #region SQL
            // Each detail row links to its header through style_code = the u_outindentsetstyle id
            // with the same style_id and code, so insertOutsetStyle must run first with the same
            // code; without a header row the inner join inserts nothing for that style.
            string sql = string.Format(@"INSERT INTO u_outindentsetsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM {0} a,dbo.b_clothing b,u_outindentsetstyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code", table);
            #endregion
            db.Execute(sql, new { code = code });
        }

        /// <summary>
        /// 获得采购订单合计信息
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            // Totals are nums times each price column over u_outindentsetsub rows for the code.
            // Example: rows of 2 at s_price 50 and 3 at s_price 40 give znums 5 and spsums 220.
            // With no rows the single result row holds NULLs.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_outindentsetsub where code=@code",new { code = code });
        }

        /// <summary>
        /// 根据明细生成合计信息
        /// </summary>
        public void updateOutsetSummanry(DbBase db, string id)
        {
            // The aggregate has no GROUP BY, so the table always has one row and Rows[0] exists.
            // The same id is used as the detail rows' code and the u_outindentset id, so
            // insertOutsetSub must run before this for nonzero totals.
            DataTable dt = GetSummany(db, id);
            var r = new
            {
                nums = dt.Rows[0]["znums"],
                s_price_sums = dt.Rows[0]["spsums"],
                j_cost_sums = dt.Rows[0]["jcsums"],
                x_price_sums = dt.Rows[0]["xpsums"],
                j_price_sums = dt.Rows[0]["jpsums"]
            };
            db.Update("u_outindentset", r, new { id = id });
        }

        /// <summary>
        /// 根据出货发货单信息新增需分发明细
        /// </summary>
        public void readSellToget(DbBase db, string id)
        {
            // Same upsert as readSelljhToget, driven by u_sellsub lines; rerunning it resets
            // d_nums to the line totals.
            string sql = @"MERGE dbo.u_tmtake AS aa
USING(
SELECT dbo.func_newid() AS id,@id AS code,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.u_sellsub a
WHERE a.code=@id
GROUP BY a.clothing_id
) AS bb ON aa.code=@id AND aa.clothing_id=bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.d_nums=bb.nums
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.nums);";
            db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// 获得总的需分发的数量
        /// </summary>
        public DataTable GetDnums(DbBase db, string id)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            // Returns one row with one unnamed column holding the sum, NULL when the code has no
            // u_tmtake rows.
            builder.AppendLine("select sum(d_nums)from u_tmtake a where  a.code=@id");
            return builder.QueryTable(new { id = id });
        }

        /// <summary>
        /// 获得总箱明细中应发数量
        /// </summary>
        public DataTable GetTmboxDnums(DbBase db, string id)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            // Sums get_nums of u_tmboxsub rows for the code; one row, one unnamed column, NULL
            // when there are no rows.
            builder.AppendLine("select sum(get_nums)from u_tmboxsub a where  a.code=@id");
            return builder.QueryTable(new { id = id });
        }

    }
}

/*
 * Data access for transfer bills in u_move, with detail rows in u_movesub and style rows in
 * u_movestyle, and for the parallel u_msell family, always run through the DbBase passed to each
 * call. The paged list methods build SQL from whichever filters the CloudParamEntity carries and
 * bind every value through one anonymous object. queryset and querykqset page in two passes, first
 * collecting ids into pt.MainTempTable and then joining full rows. u_tmtake holds the taken
 * quantity (d_nums) per clothing item of a bill, filled from boxes or copied from the detail rows.
 * The difference methods compute ordered minus taken quantities into a temp table; style rows must
 * be written before detail rows, and header totals are recomputed from the details.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
namespace BRARINO.Depot.DataAccess
{
    /// <summary>
    /// 调拨单
    /// </summary>
    public class DADepotMove
    {

        /// <summary>
        /// 加载
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable queryset(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The first pass selects only id, code and crdate because it just picks the page of
            // bills; the full columns are joined in the second query. @filter_depot limits the
            // list to bills whose setdepot_id equals it.
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.code,a.crdate
FROM u_move AS a
WHERE a.setdepot_id = @filter_depot");

            // The presence of filter_term switches between two modes. With it, the state and date
            // filters apply. Without it, both are ignored and only bills with sure = 0 are listed.
            if (p.CheckParameter("filter_term"))
            {
                if (p.CheckParameter("filter_states"))
                {
                    sql.AppendLine("AND a.states = @filter_states");
                }
                if (p.CheckParameter("filter_date"))
                {
                    // filter_date picks the date column: "0" is crdate, "1" is chk_date and "2" is
                    // sure_date, each compared inclusively by BETWEEN. Any other value adds no
                    // date condition, though the begin and end dates are still bound.
                    if (p.Get("filter_date").Value == "0")
                    {
                        sql.AppendLine("AND a.crdate between @filter_begdate AND @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "1")
                    {
                        sql.AppendLine("AND a.chk_date between @filter_begdate AND @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "2")
                    {
                        sql.AppendLine("AND a.sure_date between @filter_begdate AND @filter_enddate");
                    }
                }
            }
            else
            {
                sql.AppendLine("AND a.sure = 0");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // The text is bound as a parameter and wrapped in % on the SQL side. For example,
                // "A12" matches any bill whose code, bill, cz_code or comment contains A12.
                sql.AppendLine(@"AND (a.code LIKE '%'+@filter_search_text+'%'
OR a.bill LIKE '%'+@filter_search_text+'%'
OR a.cz_code LIKE '%'+@filter_search_text+'%'
OR a.comment LIKE '%'+@filter_search_text+'%')");
            }
            // Here filter_style is read as a boolean, not tested for presence. The table named by
            // p.PowerStyleTable is spliced into the text and needs id, selection and access
            // columns. A bill passes when one of its u_movestyle rows points at a row there with
            // selection = 1 and access = 1.
            if (p.Get("filter_style").AsBoolean)
            {
                sql.AppendFormat(@" and exists(select 1 from u_movestyle t1,{0} t2 
where t1.code = a.id and t1.style_id = t2.id and t2.selection = 1 and t2.access=1)", p.PowerStyleTable);
            }

  #region 屏蔽品牌权限

            // When system parameter P1002033 is on, a bill can pass in two ways. One of its
            // u_movestyle rows can have a style whose brand is selected for @user_id in
            // plat_user_brand. Or the bill can have states = 0 and no u_movestyle row at all,
            // which the LEFT JOIN with ISNULL(s2.id,'') = '' detects. UNION ALL merges both id
            // sets before r1.code is matched to a.id.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_movestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id" + " AND t2.selection = 1\r\n        ) AS k2 ON k1.style_id = k2.style_id\r\n        UNION ALL\r\n        SELECT s1.id AS code\r\n\t    FROM dbo.u_move AS s1 (NOLOCK)\r\n\t    LEFT JOIN u_movestyle AS s2 (NOLOCK) ON s2.code = s1.id\r\n\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' \r\n    ) AS r1\r\n\tWHERE r1.code = a.id\r\n)");
            }

  #endregion

            // PrimaryKey carries the ordering, newest crdate first with code breaking ties. The
            // second query reads id and sys_row_number from pt.MainTempTable, so PageExecTempTable
            // must leave the current page there.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // Every parameter is bound even when its filter was not added. filter_states is
            // converted with ToInt32, while the dates and the search text stay strings.
            db.PageExecTempTable(pt, new {
    filter_depot = p.Get("filter_depot").Value, 
    filter_states = p.Get("filter_states").ToInt32(), 
    filter_begdate = p.Get("filter_begdate").Value, 
    filter_enddate = p.Get("filter_enddate").Value, 
    filter_search_text = p.Get("filter_search_text").Value,
    user_id = p.User_Id
});

            var sql2 = new StringBuilder();
            // The page table name is placed twice: once as the row source, and once inside the
            // weight subquery so only bills on this page are summed. sum_weight is nums times the
            // style's st_weight, summed per bill; 3 pieces at 0.5 plus 2 at 1.2 gives 3.9. The
            // inner joins to b_depot keep a row only when both depot records exist. Missing print,
            // logistics, plan or WMS data leave NULLs.
            sql2.AppendLine(String.Format(@"
SELECT a.*,f.wms_name,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,
       c.s_name AS depot_name,e.prn_count,e.prn_name,e.prn_date,g.znums AS plan_nums,h.sum_weight,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name,dd.exp_number
FROM {0} AS tb2
LEFT JOIN dbo.u_move AS a on tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info AS e on e.code = a.id
left join u_logistics dd  on a.id=dd.code
LEFT JOIN dbo.u_moveplan AS g ON g.id = a.cz_id
LEFT JOIN (
    SELECT t1.code,SUM(t1.nums * t3.st_weight) AS sum_weight
    FROM u_movesub AS t1
    INNER JOIN b_clothing AS t2 ON t1.clothing_id = t2.id
    INNER JOIN b_style AS t3 ON t2.style_id = t3.id
    INNER JOIN {1} AS t4 ON t1.code = t4.id
    GROUP BY t1.code
) AS h ON h.code = a.id
ORDER BY tb2.sys_row_number", pt.MainTempTable, pt.MainTempTable));

            // pt.Data receives the joined rows in sys_row_number order, and the same pt object is
            // returned.
            pt.Data = db.Query(sql2.ToString());
            return pt;
        }

        /// <summary>
        /// 把箱子明细装入条码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="getbox_id"></param>
        public void InsertTmBoxToTmTake(DbBase db, string id, string getbox_id)
        {
            // The delete and insert rebuild the bill's u_tmtake rows from scratch, one per
            // clothing_id. d_nums is the sum of u_tmboxsub.nums over every u_tmbox whose cz_id is
            // getbox_id, and nums starts at 0. The update then fills nums from the bill's
            // u_movesub totals. Example: boxes hold 5 of item X and u_movesub has 4, giving nums 4
            // and d_nums 5. Items only in u_movesub get no row, and items only in boxes keep nums
            // 0.
            string sql = @"DELETE FROM dbo.u_tmtake WHERE code = @code;
INSERT INTO u_tmtake(id,code,clothing_id,nums,d_nums,update_date)
SELECT dbo.func_id(),@code,b.clothing_id,0,SUM(b.nums),GETDATE()
FROM dbo.u_tmbox a,dbo.u_tmboxsub b
WHERE a.id = b.code AND a.cz_id = @getbox_id
GROUP BY b.clothing_id;

UPDATE a
SET a.nums = b.nums
FROM u_tmtake a,(SELECT code,clothing_id,SUM(nums) AS nums FROM u_movesub WHERE code = @code GROUP BY code,clothing_id) b 
WHERE a.code = b.code AND a.clothing_id=b.clothing_id
	AND a.code = @code;
";
            db.Execute(sql, new { code = id, getbox_id = getbox_id });
        }

        /// <summary>
        /// Reports whether any u_tmbox row has cz_id equal to getbox_id. This is the same link
        /// InsertTmBoxToTmTake follows, so a false result means that method would delete the bill's
        /// u_tmtake rows and insert none.
        /// </summary>
        public bool CheckMoveBox(DbBase db, string getbox_id)
        {
            var sql = @"SELECT a.id
FROM dbo.u_tmbox a
WHERE a.cz_id = @getbox_id";
            return db.ExistsSql(sql, new { getbox_id = getbox_id });

        }

        public DbObject GetMsellItem(DbBase db, string id)
        {
            string sql = @"SELECT a.*,f.wms_name,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,
       c.s_name AS depot_name,e.prn_count,e.prn_name,e.prn_date,g.znums AS plan_nums,h.sum_weight,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name,dd.exp_number
FROM u_msell a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info AS e on e.code = a.id
LEFT JOIN dbo.u_moveplan AS g ON g.id = a.cz_id
left join u_logistics dd  on a.id=dd.code
LEFT JOIN (
    SELECT t1.code,SUM(t1.nums * t3.st_weight) AS sum_weight
    FROM u_msellsub AS t1
    INNER JOIN b_clothing AS t2 ON t1.clothing_id = t2.id
    INNER JOIN b_style AS t3 ON t2.style_id = t3.id
	WHERE t1.code = @id    
    GROUP BY t1.code
) AS h ON h.code = a.id
WHERE a.id = @id ";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// Reads one u_move header by id with both depot codes and names, the WMS state name, print
        /// info, logistics fields, plan quantity znums and sum_weight. These are the columns of
        /// queryset's second pass. With an unknown id, or a missing depot record, the query yields
        /// no row.
        /// </summary>
        public DbObject GetMoveItem(DbBase db, string id)
        {
            var sql = @"SELECT a.*,f.wms_name,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,
       c.s_name AS depot_name,e.prn_count,e.prn_name,e.prn_date,g.znums AS plan_nums,h.sum_weight,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name,dd.exp_number
from dbo.u_move AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info AS e on e.code = a.id
left join u_logistics dd  on a.id=dd.code
LEFT JOIN dbo.u_moveplan AS g ON g.id = a.cz_id
LEFT JOIN (
    SELECT t1.code,SUM(t1.nums * t3.st_weight) AS sum_weight
    FROM u_movesub AS t1
    INNER JOIN b_clothing AS t2 ON t1.clothing_id = t2.id
    INNER JOIN b_style AS t3 ON t2.style_id = t3.id    
	WHERE t1.code = @code
    GROUP BY t1.code
) AS h ON h.code = a.id
WHERE a.id = @code";

            return db.QueryItem(sql, new { code = id });
        }

        /// <summary>
        /// 调出加载
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable queryget(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Unlike queryset, this lists only bills with sure > 0 and pages them in a single
            // PageQuery call. fcfs_nums is the sum of u_tmtake.d_nums per bill, and is NULL when
            // the bill has no u_tmtake rows.
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
       c.depotid AS depotid,c.s_name AS depot_name,ufr.fcfs_nums,e.prn_count,e.prn_name,e.prn_date,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name,dd.exp_number
FROM dbo.u_move a
LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id
LEFT JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN (SELECT t1.code,SUM(d_nums) AS fcfs_nums FROM u_tmtake t1 GROUP BY code) AS ufr ON ufr.code=a.id
LEFT JOIN s_print_info e on e.code=a.id
left join u_logistics dd  on a.id=dd.code
WHERE a.sure > 0");
            // Depot users see only bills whose depot_id equals @filter_depot.
            if (p.UserType == EnumUserType.Depot)
            {
                sql.AppendLine(" and a.depot_id=@filter_depot");
            }
            // filter_cruser is only tested for presence. The value bound as @cr_user is p.UserId,
            // so the list narrows to bills whose cr_user is the current user.
            if (p.CheckParameter("filter_cruser"))
            {
                sql.AppendLine(" and a.cr_user=@cr_user");
            }
            // For User accounts both depot columns are always restricted. GetSetdpt and GetGetdpt
            // return subquery text correlated to the column name given. The first argument is 1 or
            // 0 depending on byCheckSetdpt and byCheckGetdpt.
            if (p.UserType == EnumUserType.User)
            {
                if (p.byCheckSetdpt)
                {
                    sql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.byCheckGetdpt)
                {
                    sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            if (p.UserType == EnumUserType.PurUser)
            {
                sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
            }
            // A bill passes if any of its u_movestyle rows satisfies the style subquery. Inside
            // it, alias a is u_movestyle, so the "a.style_id" passed to GetStyle is the style
            // row's column, not the bill's.
            if (p.byCheckStyle)
            {
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1  FROM (SELECT code FROM dbo.u_movestyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));    
            }
            // Here filter_states is compared with getstates, not with states as in queryset.
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.getstates=@filter_states");
            }
            // Date codes "0", "1" and "2" select crdate, getchk_date and getsure_date; any other
            // value adds no date condition.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(" and a.getchk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(" and a.getsure_date between @filter_begdate and @filter_enddate");
                }
            }
            // An empty search value is skipped, so "" never becomes the pattern '%%'. selltype is
            // searched as well here.
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    sql.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%'
)");
                }
            }
            #region 屏蔽品牌权限
            // This is the same brand restriction as in queryset, over u_movestyle and u_move.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_movestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id" + " AND t2.selection = 1\r\n        ) AS k2 ON k1.style_id = k2.style_id\r\n        UNION ALL\r\n        SELECT s1.id AS code\r\n\t    FROM dbo.u_move AS s1 (NOLOCK)\r\n\t    LEFT JOIN u_movestyle AS s2 (NOLOCK) ON s2.code = s1.id\r\n\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' \r\n    ) AS r1\r\n\tWHERE r1.code = a.id\r\n)");
            }
            #endregion

            // Rows come back with the newest sure_date first, then by code.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "sure_date desc,code";
            return db.PageQuery(pt, new
            {
                filter_depot = p.Get("filter_depot").Value,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                cr_user = p.UserId,
                user_id = p.User_Id
            });
        }

        /// <summary>
        /// 调出加载
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable queryget2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Same list as queryget, but limited to bills whose two depots share one parentid
            // equal to p.Parent_Id. Because b.parentid and c.parentid are tested in WHERE, a bill
            // whose depot record is missing fails despite the LEFT JOINs.
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
       c.depotid AS depotid,c.s_name AS depot_name,ufr.fcfs_nums,e.prn_count,e.prn_name,e.prn_date,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name,dd.exp_number
FROM dbo.u_move a
LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id
LEFT JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN (select t1.code,SUM(d_nums) AS fcfs_nums from u_tmtake t1 GROUP BY code) AS ufr ON ufr.code=a.id
LEFT JOIN s_print_info e on e.code=a.id
left join u_logistics dd  on a.id=dd.code
WHERE  a.sure > 0 and b.parentid = c.parentid and b.parentid = @parentid");

            // Both depot subqueries are added regardless of UserType. The byCheck flags only
            // choose the first argument, 1 or 0.
            if (p.byCheckSetdpt)
            {
                sql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                sql.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }
            if (p.byCheckGetdpt)
            {
                sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                sql.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }
            if (p.byCheckStyle)
            {
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1  FROM (SELECT code FROM dbo.u_movestyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));    
            }
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.getstates=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(" and a.getchk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(" and a.getsure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").Value != "")
                {
                    sql.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.selltype like '%'+@filter_search_text+'%'
)");
                }
            }
            #region 屏蔽品牌权限
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_movestyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id" + " AND t2.selection = 1\r\n        ) AS k2 ON k1.style_id = k2.style_id\r\n        UNION ALL\r\n        SELECT s1.id AS code\r\n\t    FROM dbo.u_move AS s1 (NOLOCK)\r\n\t    LEFT JOIN u_movestyle AS s2 (NOLOCK) ON s2.code = s1.id\r\n\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' \r\n    ) AS r1\r\n\tWHERE r1.code = a.id\r\n)");
            }
            #endregion

            // parentid binds p.Parent_Id for the WHERE clause; the sort is newest sure_date first,
            // then code.
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "sure_date desc,code";
            return db.PageQuery(pt, new
            {
                filter_depot = p.Get("filter_depot").Value,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                parentid=p.Parent_Id,
                user_id = p.User_Id
            });
        }

        /// <summary>
        /// 是否进销存生成
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsOutindetnsetcy(DbBase db, string id)
        {
            // True when any u_move row has cybill_id equal to id.
            string sql = "select 1 from u_move where cybill_id is not null and cybill_id=@id";
            return db.ExistsSql(sql, new { id = id });
        }

        public DbObject getBill(DbBase db, string id)
        {
            // Fetches only the state and audit fields: states, getstates, sure, and the check and
            // confirm dates, users, names and comments. This is enough to test a bill's stage
            // without loading the full row.
            string sql = @"SELECT states,getstates,getcr_date,getcr_name,
    sure,
	getchk_sure,getchk_date,getchk_user,getchk_name,getchk_comment,
	get_sure,getsure_date,getsure_user,getsure_name,getsure_comment
FROM dbo.u_move
WHERE id=@id;";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 拷贝调拨单分货单到调出单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void readSetToGet(DbBase db, string id)
        {
            // MERGE copies the bill's u_movesub quantities into u_tmtake, one row per clothing_id.
            // Existing rows get both nums and d_nums overwritten with the detail sum, and new
            // items are inserted with both equal. Example: details of 3 and 2 for item X with a
            // stored d_nums of 4 leave nums and d_nums both 5. u_tmtake rows for items not in
            // u_movesub stay as they were.
            string sql = @"MERGE dbo.u_tmtake AS aa
USING(
SELECT dbo.func_newid() AS id,@id AS code,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.u_movesub a
WHERE a.code=@id
GROUP BY a.clothing_id
) AS bb ON aa.code=@id AND aa.clothing_id=bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.d_nums=bb.nums
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.nums);";
            db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// 查询在出库时生成的销售配货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable querykqset(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Same two-pass paging as queryset, applied to u_msell; this first pass only collects
            // ids into the page table.
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.code,a.crdate
FROM u_msell AS a
WHERE a.setdepot_id = @filter_depot");

            if (p.CheckParameter("filter_term"))
            {
                if (p.CheckParameter("filter_states"))
                {
                    sql.AppendLine("AND a.states = @filter_states");
                }
                if (p.CheckParameter("filter_date"))
                {
                    if (p.Get("filter_date").Value == "0")
                    {
                        sql.AppendLine("AND a.crdate between @filter_begdate AND @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "1")
                    {
                        sql.AppendLine("AND a.chk_date between @filter_begdate AND @filter_enddate");
                    }
                    if (p.Get("filter_date").Value == "2")
                    {
                        sql.AppendLine("AND a.sure_date between @filter_begdate AND @filter_enddate");
                    }
                }
            }
            else
            {
                sql.AppendLine("AND a.sure=0");
            }
            // Unlike queryset, this style filter checks only selection = 1 on the PowerStyleTable
            // row, not access.
            if (p.Get("filter_style").AsBoolean)
            {
                sql.AppendLine(String.Format(@" and exists(select 1 from u_msellstyle t1,{0} t2 
where t1.code = a.id and t1.style_id = t2.id 
    and t2.selection = 1)", p.PowerStyleTable));
            }
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine(@"AND (a.code LIKE '%'+@filter_search_text+'%'
OR a.bill LIKE '%'+@filter_search_text+'%'
OR a.cz_code LIKE '%'+@filter_search_text+'%'
OR a.comment LIKE '%'+@filter_search_text+'%')");
            }

  #region 屏蔽品牌权限

            // Here the brand restriction is two EXISTS joined by OR rather than a UNION. A bill
            // passes if one of its u_msellstyle rows has a style whose brand is selected for
            // @user_id. It also passes if the bill itself has states = 0 and no u_msellstyle row.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sql.AppendLine(@"AND (
EXISTS (
    SELECT TOP 1 1
    FROM dbo.u_msellstyle AS k1
    INNER JOIN dbo.b_style AS k2 ON k1.style_id = k2.id
    INNER JOIN (
	    SELECT t1.brand_id FROM plat_user_brand AS t1 WHERE t1.user_id = @user_id" + " AND t1.selection = 1\r\n    ) AS k3 ON k2.brand_id = k3.brand_id\r\n    WHERE k1.code = a.id\r\n)\r\nOR EXISTS (\r\n\tSELECT top 1 1\r\n\tFROM dbo.u_msell AS s1\r\n\tLEFT JOIN u_msellstyle AS s2 ON s2.code = s1.id\r\n\tWHERE s1.states = 0 AND ISNULL(s2.id,'') = '' AND s1.id = a.id\r\n))");
            }

  #endregion

            pt.Sql = sql.ToString();
            pt.PrimaryKey = "crdate desc,code";
            db.PageExecTempTable(pt, new {
    filter_depot = p.Get("filter_depot").Value, 
    filter_states = p.Get("filter_states").ToInt32(), 
    filter_begdate = p.Get("filter_begdate").Value, 
    filter_enddate = p.Get("filter_enddate").Value, 
    filter_search_text = p.Get("filter_search_text").Value,
    user_id = p.User_Id
});

            var sql2 = new StringBuilder();
            // The detail pass for u_msell. Weight is summed from u_msellsub for bills in the page
            // table only, and the plan quantity comes from u_moveplan through cz_id.
            sql2.AppendLine(String.Format(@"
SELECT a.*,f.wms_name,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,
       c.s_name AS depot_name,e.prn_count,e.prn_name,e.prn_date,g.znums AS plan_nums,h.sum_weight,dd.get_address,dd.get_name,dd.get_phone,dd.exp_name,dd.exp_number
FROM {0} AS tb2
LEFT JOIN dbo.u_msell AS a on tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN dbo.view_wms_states AS f ON f.wms_states = a.wms_states
LEFT JOIN s_print_info AS e on e.code = a.id
LEFT JOIN dbo.u_moveplan AS g ON g.id = a.cz_id
left join u_logistics dd  on a.id=dd.code
LEFT JOIN (
    SELECT t1.code,SUM(t1.nums * t3.st_weight) AS sum_weight
    FROM u_msellsub AS t1
    INNER JOIN b_clothing AS t2 ON t1.clothing_id = t2.id
    INNER JOIN b_style AS t3 ON t2.style_id = t3.id
    INNER JOIN {1} AS t4 ON t1.code = t4.id
    GROUP BY t1.code
) AS h ON h.code = a.id
ORDER BY tb2.sys_row_number", pt.MainTempTable, pt.MainTempTable));

            pt.Data = db.Query(sql2.ToString());
            return pt;
        }

        /// <summary>
        /// 调拨单读取分货单到实际领货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void readMsellsetToGet(DbBase db, string id)
        {
            // Same MERGE as readSetToGet, but sourced from u_msellsub. Afterwards the taken
            // quantities of every ordered item equal its ordered quantities.
            string sql = @"MERGE dbo.u_tmtake AS aa
USING(
SELECT dbo.func_newid() AS id,@id AS code,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.u_msellsub a
WHERE a.code=@id
GROUP BY a.clothing_id
) AS bb ON aa.code=@id AND aa.clothing_id=bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums=bb.nums,aa.d_nums=bb.nums
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,bb.nums);";
            db.Execute(sql, new { id = id });

        }

        /// <summary>
        /// Returns every column of one u_msell row.
        /// </summary>
        public DbObject getBillmsell(DbBase db, string id)
        {
            string sql = @"SELECT * FROM dbo.u_msell WHERE id=@id;";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// One u_movestyle row per style from a difference temp table, with the fixed box id
        /// 'L00001'. Insert these before insertOutsetSub, because detail rows join to u_movestyle
        /// by style to get style_code.
        /// </summary>
        public void insertOutsetStyle(DbBase db, string table, string id)
        {
            // cynums can be negative, so a style's nums is the net of its items' differences; +3
            // for one size and -1 for another gives 2. Each price is the MAX over the style's
            // items.
            string sql = String.Format(@"INSERT INTO u_movestyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price)
FROM {0} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;", table);
            db.Execute(sql, new { code = id });
        }

        /// <summary>
        /// Builds a per-item difference for a u_msell bill into a new temp table and returns the
        /// builder's table name. The difference is ordered nums from u_msellsub minus taken d_nums
        /// from u_tmtake, kept only when nonzero. Example: 10 ordered and 7 taken gives cynums 3; 5
        /// ordered and 8 taken gives -3; 6 and 6 drops the item.
        /// </summary>
        public string msellCySubIntoTempTable(DbBase db, string id)
        {
            var builder = new SqlBuilderEntity(db);
            // Take rows add 0 for the plain prices and NULL for the get_ columns, so MAX of a get_
            // column comes only from detail rows. The output swaps names: the detail's get_ prices
            // become x_price, s_price and discount, and its plain prices become the get_ columns.
            // An item taken but never ordered gets 0 in j_cost, j_price and the get_ outputs, and
            // NULL in x_price, s_price and discount.
            builder.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount,get_s_price,get_x_price,get_discount
	FROM dbo.u_msellsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*d_nums,0,0,0,0,0,null,null,null FROM dbo.u_tmtake WHERE code=@id
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.get_x_price) AS x_price,
	MAX(sub.get_s_price) AS s_price,
	MAX(sub.get_discount) AS discount,
    max(sub.s_price) as get_s_price,
    max(sub.x_price) as get_x_price,
    max(sub.discount) as get_discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");
            builder.Execute(new { id = id });
            return builder.TableName;
        }

        /// <summary>
        /// Same difference for a u_move bill, from u_movesub minus u_tmtake. Take rows add 0 for
        /// every price, with no get_ columns and no swap; that is the shape insertOutsetStyle and
        /// insertOutsetSub read. An item taken but not ordered gets a negative cynums and prices of
        /// 0.
        /// </summary>
        public string InsertcyTemptable(DbBase db, string id)
         {
            var builder = new SqlBuilderEntity(db);
            builder.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_movesub WHERE code=@id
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
            builder.Execute(new { id = id });
            return builder.TableName;
        }

        #region u_msell

        /// <summary>
        /// True when any u_msell row has cybill_id equal to id.
        /// </summary>
        public bool existsMsellsetcy(DbBase db, string id)
        {
            string sql = "select 1 from u_msell where cybill_id is not null and cybill_id=@id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// Loads the whole u_move row for id.
        /// </summary>
        public DbObject getSellBill(DbBase db, string id)
        {
            return db.QueryItem("select * from u_move where id = @id", new { id = id });
        }

        /// <summary>
        /// Lists u_msell bills with sure &gt; 0 in one PageQuery call, with depot codes and names,
        /// logistics fields and fcfs_nums, the per-bill total of u_tmtake.d_nums.
        /// </summary>
        public DbPageTable querykqget(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.* ,
       b.depotid AS setdepotid ,
       b.s_name AS setdepot_name ,
       c.depotid AS depotid ,
       c.s_name AS depot_name ,
       ufr.fcfs_nums,
     --sub.s_price,
       dd.get_address,dd.get_name,dd.get_phone,dd.exp_name,dd.exp_number
FROM dbo.u_msell a
INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot c ON a.depot_id = c.id
left join u_logistics dd  on a.id=dd.code
LEFT JOIN (SELECT t1.code,SUM(d_nums) AS fcfs_nums FROM u_tmtake t1 GROUP BY code) AS ufr ON ufr.code=a.id
--LEFT JOIN (SELECT t1.code,SUM(nums*s_price) AS s_price FROM u_msellsub t1 GROUP BY code) AS sub ON sub.code=a.id
WHERE  a.sure > 0 ");
            if (p.UserType == EnumUserType.Depot)
            {
                sql.AppendLine(" and a.depot_id=@filter_depot");
            }
            if (p.UserType == EnumUserType.User)
            {
                if (p.byCheckSetdpt)
                {
                    sql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.byCheckGetdpt)
                {
                    sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            // For PurUser the condition depends on MenuId. With 3001037, the two depots must have
            // different parentid values, c.parentid must be @parent_id, and the depot_id check is
            // added. With 3001040, both depots must share @parent_id, and both depot checks are
            // added. Any other menu uses only GetDepot on depot_id.
            if (p.UserType == EnumUserType.PurUser)
            {
                if (p.MenuId == 3001037)
                {
                    sql.AppendLine(" and b.parentid<>c.parentid and c.parentid=@parent_id");
                    if (p.byCheckGetdpt)
                    {
                        sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                    }
                    else
                    {
                        sql.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                    }
                }
                else if (p.MenuId == 3001040)
                {
                    sql.AppendLine(" and b.parentid = c.parentid and b.parentid = @parent_id");
                    if (p.byCheckSetdpt)
                    {
                        sql.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                    }
                    else
                    {
                        sql.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                    }
                    if (p.byCheckGetdpt)
                    {
                        sql.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                    }
                    else
                    {
                        sql.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                    }
                }
                else
                {
                    sql.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
            }
            // Here filter_style is tested for presence, whereas querykqset reads it as a boolean.
            // Inside the subquery, alias a is u_msellstyle, so a.style_id is the style row's
            // column.
            if (p.CheckParameter("filter_style"))
            {
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_msellstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));    
            }
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.getstates=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(" and a.getchk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(" and a.getsure_date between @filter_begdate and @filter_enddate");
                }
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // Whitespace-only text is skipped too, because IsNullOrWhiteSpace is used here
                // rather than a comparison with "".
                if (!String.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
                {
                    sql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
                }
            }

            #region 屏蔽品牌权限

            // The same UNION-based brand restriction as queryget, over u_msellstyle and u_msell.
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sql.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_msellstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id" + " AND t2.selection = 1\r\n        ) AS k2 ON k1.style_id = k2.style_id\r\n        UNION ALL\r\n        SELECT s1.id AS code\r\n\t    FROM dbo.u_msell AS s1 (NOLOCK)\r\n\t    LEFT JOIN u_msellstyle AS s2 (NOLOCK) ON s2.code = s1.id\r\n\t    WHERE s1.states = 0 AND ISNULL(s2.id,'') = '' \r\n    ) AS r1\r\n\tWHERE r1.code = a.id\r\n)");
            }

            #endregion
            
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "sure_date desc,code";
            // parent_id is bound for the MenuId branches; the sort is newest sure_date first, then
            // code.
            return db.PageQuery(pt, new {
    parent_id = p.Parent_Id, 
    filter_states = p.Get("filter_states").ToInt32(), 
    filter_depot = p.Get("filter_depot").Value, 
    filter_begdate = p.Get("filter_begdate").Value, 
    filter_enddate = p.Get("filter_enddate").Value, 
    filter_search_text = p.Get("filter_search_text").Value,
    user_id = p.User_Id
});
        }

        public DataTable GetMsellsetSummany(DbBase db, string code)
        {
            // Totals over a bill's u_msellsub rows: the quantity, and the quantity times each
            // price column. Without GROUP BY the query returns one row even when the bill has no
            // detail rows, with every total NULL. Example: 2 at s_price 50 and 1 at 30 gives znums
            // 3 and spsums 130.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,
sum(nums*j_price) as jpsums,
sum(nums*get_x_price) as getxpsums,
sum(nums*get_s_price) as getspsums
from u_msellsub where code=@code", new { code = code });
        }

        public void updateMsellsetSummanry(DbBase db, string id)
        {
            // Rows[0] always exists because the aggregate query returns exactly one row. For a
            // bill with no details, every value read here is DBNull.
            DataTable dt = GetMsellsetSummany(db, id);
            var entity = new {
    znums = dt.Rows[0]["znums"], 
    spsums = dt.Rows[0]["spsums"], 
    jcsums = dt.Rows[0]["jcsums"], 
    xpsums = dt.Rows[0]["xpsums"], 
    jpsums = dt.Rows[0]["jpsums"], 
    getxpsums = dt.Rows[0]["getxpsums"], 
    getspsums = dt.Rows[0]["getspsums"]
};
            // Writes the seven totals onto the u_msell row with this id.
            db.Update("u_msell", entity, new { id = id });
        }

        public void insertMsellsetSub(DbBase db, string table, string code)
        {
            // style_code is the id of the bill's u_msellstyle row for the item's style, so
            // insertMsellsetStyle must run first. An item whose style has no such row is left out.
            // A style with two such rows yields two detail rows per item.
            string sql = string.Format(@"INSERT INTO u_msellsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,
    get_s_price,get_x_price,get_discount)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,
    a.get_s_price,a.get_x_price,a.get_discount
FROM {0} a,dbo.b_clothing b,u_msellstyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code", table);
            db.Execute(sql, new { code = code });
        }

        /// <summary>
        /// One u_msellstyle row per style, with a fixed box id. nums sums the style's cynums, and
        /// prices take MAX per style.
        /// </summary>
        public void insertMsellsetStyle(DbBase db, string table, string id)
        {
            // The temp table filters only per item, so a style whose items cancel out, such as +2
            // and -2, still gets a row, with nums 0.
            string sql = String.Format(@"INSERT INTO u_msellstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,
    get_s_price,get_x_price,get_discount)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price) ,
    max(a.get_s_price),max(a.get_x_price),max(a.get_discount)
FROM {0} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;", table);
            db.Execute(sql, new { code = id });
        }

        #endregion

        public bool existsCy(DbBase db, string table)
        {
            // True when the difference table has at least one row, meaning some item's ordered and
            // taken quantities differ. The table name is joined into the text, so it must name an
            // existing table.
            return db.ExistsSql("select top 1 1 from " + table, null);
        }

        public void insertOutsetSub(DbBase db, string table, string code)
        {
            // Same join as insertMsellsetSub, for u_movesub. style_code comes from the bill's
            // u_movestyle row for the item's style, and items without one are not inserted.
            string sql = string.Format(@"INSERT INTO u_movesub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM {0} a,dbo.b_clothing b,u_movestyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code", table);
            db.Execute(sql, new { code = code });
        }

        public DataTable GetSummany(DbBase db, string code)
        {
            // Totals over u_movesub for one bill, without the get_ columns. Like
            // GetMsellsetSummany, it returns one row with NULL totals when there are no details.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@code", new { code = code });
        }

        public void updateOutsetSummanry(DbBase db, string id)
        {
            // Copies the five totals from the single summary row onto the u_move row with this id.
            // It must run after the detail rows change, so that the header matches them.
            DataTable dt = GetSummany(db, id);

            var entity = new {
    znums = dt.Rows[0]["znums"],
    spsums = dt.Rows[0]["spsums"],
    jcsums = dt.Rows[0]["jcsums"],
    xpsums = dt.Rows[0]["xpsums"],
    jpsums = dt.Rows[0]["jpsums"]
};
            db.Update("u_move", entity, new { id = id });
        }
    }
}

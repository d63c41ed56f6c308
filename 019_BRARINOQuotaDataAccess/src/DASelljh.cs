/*
 * Reads and writes merged picking lists in u_selljh, which are built from delivery bills in
 * u_sell. Every method works through a DbBase or DbFactory handle. The link table u_selljhcode
 * ties the two together. addJhcode fills it, and getsellcodesub, editjhstates, editSellstates,
 * existsSellNums and the delete methods read or clear rows by its code column. Quantity
 * reconciliation runs through a table whose name getSub returns; getShareSellNums and
 * editShareSellNums take a table of that shape as their table argument. The two page queries build
 * WHERE clauses from CloudParamEntity filters and permission tables, and the remaining methods
 * handle box print tables, warehouse state and ygs_sellfj rows.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
using System.Text;

namespace BRARINO.Quota.DataAccess
{
    /// <summary>
    /// Keeps no fields, so each method depends only on the db handle and the arguments it is given,
    /// and nothing carries over between calls.
    /// </summary>
    public class DASelljh
    {

        /// <summary>
        /// 可合并捡货单的发货单号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray getSellsetdptList(DbBase db, DataTable dt, CloudParamEntity p)
        {
            SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);
            // Groups the candidate bills by the two merchant and two depot columns and keeps only
            // groups with two or more bills. For example, three qualifying bills that share all
            // four values give one row with jh_count 3, while a bill alone in its group is
            // dropped. Before grouping, the query excludes bills with znums of 0 or less, bills
            // referenced by a u_tmbox row and bills already linked in u_selljhcode.
            sqlBuilder.AppendLine("SELECT a.setmerchant_id,a.setdepot_id,a.depot_id,a.merchant_id,COUNT(*) AS jh_count\r\nFROM dbo.u_sell a\r\nWHERE a.id in(select value from @tmptable)\r\n    --判断单据合计数量大于0的才合并\r\n    and a.znums > 0\r\n    --排除在装箱的数据\r\n    and not exists(select 1 from u_tmbox t1 where t1.cz_id = a.id)\r\n    --排除已在合并捡货单中\r\n    and not exists(select 1 from u_selljhcode t2 where t2.cz_id = a.id)\r\nGROUP BY a.setmerchant_id,a.setdepot_id,a.depot_id,a.merchant_id\r\nHAVING COUNT(*) > 1;");
            db.ClearParameters();
            // dt supplies the ids read by "select value from @tmptable", so its rows bound which
            // bills are considered at all; an empty dt yields no rows.
            db.AddParameterKeyList("tmptable", dt);
            return sqlBuilder.Query();
        }


        /// <summary>
        ///  插入捡货单单头
        /// </summary>
        public void addHeader(DbBase db, object data)
        {
            db.Insert("u_selljh", data);
        }
        /// <summary>
        /// Applies the same three exclusions as getSellsetdptList but narrows to one setdepot_id
        /// and depot_id pair without comparing the merchant columns. Rows here can therefore span
        /// several groups from getSellsetdptList when only the merchants differ. The LEFT JOIN
        /// keeps bills without a u_sellpick row, with tz_date and tz_name left null.
        /// </summary>
        public DbArray getsellcodeList(DbBase db, DataTable dt, string setdepot_id, string depot_id)
        {
            string sql = "select a.id,b.tz_date,b.tz_name\r\nfrom u_sell a\r\nLEFT JOIN dbo.u_sellpick b ON a.id = b.code\r\nwhere a.id in(select value from @tmptable)\r\n    --判断单据合计数量大于0的才合并\r\n    and a.znums > 0\r\n    --排除在装箱的数据\r\n    and not exists(select 1 from u_tmbox t1 where t1.cz_id = a.id)\r\n    --排除已在合并捡货单中\r\n    and not exists(select 1 from u_selljhcode t2 where t2.cz_id = a.id)\r\n    and a.setdepot_id = @setdepot_id\r\n    and a.depot_id = @depot_id";
            db.ClearParameters();
            db.AddParameterKeyList("tmptable", dt);
            DbArray array = db.Query(sql, new { setdepot_id = setdepot_id, depot_id = depot_id });
            return array;
        }
        /// <summary>
        /// 插入捡货单对应的发货单
        /// </summary>
        public void addJhcode(DbBase db, object data)
        {
            db.Insert("u_selljhcode", data);
        }
        /// <summary>
        /// 捡货单的内子表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public DbArray getsellcodesub(DbBase db, string id)
        {
            // Builds pick-list detail from every bill linked to id in u_selljhcode. Quantities are
            // summed per clothing_id, and prices are averaged without weighting by quantity. For
            // example, bills with 4 and 6 pieces of one item at j_price 100 and 120 give nums 10
            // and j_price 110.
            string sql = "SELECT b.clothing_id,SUM(b.nums) AS nums,AVG(b.j_cost) AS j_cost,\r\n\tAVG(b.j_price) AS j_price,AVG(s_price) AS s_price,AVG(b.discount) as discount,\r\n\tAVG(x_price) AS x_price\r\nFROM u_selljhcode a\r\nINNER JOIN dbo.u_sellsub b ON a.cz_id = b.code\r\nwhere a.code = @id\r\nGROUP BY b.clothing_id";
            db.ClearParameters();
            return db.Query(sql, new { id = id });
        }
        /// <summary>
        /// 发货通知记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void addPickStates(DbBase db, string id)
        {
            // Creates the notice-state row for a pick list with states, prn_count and box_nums at
            // 0; editStates inserts the same starting values when this row is missing.
            db.Insert("u_sellpick", new
            {
                code = id,
                states = 0,
                prn_count = 0,
                box_nums = 0
            });
        }
        /// <summary>
        /// 捡货单明细表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void addjhSub(DbBase db, object data)
        {
            db.ClearParameters();
            db.Insert("u_selljhsub", data);
        }
        /// <summary>
        /// 将列表的发货单设置为已生成
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void editjhstates(DbBase db, string id)
        {
            // Sets byselljh to 1 on every bill linked to pick list id through u_selljhcode; a bill
            // with no link row is left unchanged, and editSellstates writes 0 back through the
            // same join.
            string sql = @"UPDATE a
SET a.byselljh = 1
FROM u_sell a ,dbo.u_selljhcode b
WHERE a.id = b.cz_id and b.code = @id;";
            db.ClearParameters();
            db.Execute(sql, new { id = id });
        }
        /// <summary>
        /// 捡货单列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable pageQuery(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The query text is built piece by piece after the fixed "WHERE 1=1", so each optional
            // condition can begin with "and"; each piece is appended only when its parameter is
            // present.
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendLine(@"
SELECT a.id,a.code,a.bill,a.cz_code,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	   c.depotid AS depotid,c.s_name AS depot_name,d.merchantid,d.s_name AS merchant_name,
       a.znums,e.box_nums,ISNULL(a.znums,0)-ISNULL(e.box_nums,0) AS cy_nums,a.xpsums,
       a.spsums,e.tz_name,e.tz_date,a.cr_name,a.cr_date,
       a.chk_name,a.chk_date,a.sure_date,a.sure_name,a.comment,
       a.comment1,prn_count,a.selltype,e.tz_date as crdate,
       ISNULL(e.states,0) AS states,a.depot_id,
       a.chk_sure,a.sure,a.cz_id,a.salestype,e.prn_name,e.prn_date,
       e.box_count AS box_count,take_name,take_date,wms.wms_name,log.exp_name,log.exp_number
FROM dbo.u_selljh a
LEFT JOIN dbo.b_depot b ON a.setdepot_id=b.id
LEFT JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN b_merchant d ON c.merchant_id = d.id
left join b_merchant f1 on b.parentid = f1.id
LEFT JOIN u_logistics log ON a.id=log.code
--通知状态
LEFT JOIN u_sellpick e ON a.id=e.code
LEFT JOIN dbo.view_wms_states wms ON a.wms_states=wms.wms_states
WHERE 1=1");
            if (p.CheckParameter("filter_states"))
            {//0未生成通知单,1已捡货(已生成通知单)
                // Each value adds its own conditions. 0 keeps lists with sure below 1 and states
                // below 2, and 1 keeps lists with sure above 0. 2, 3 and 4 add u_sellpick states
                // 0, 1 or 2 on top of the first case, with a missing notice row counted as 0. 7
                // keeps lists whose wms_states is 2 or 4, and any other value adds nothing.
                if (p.Get("filter_states").ToInt32() == 0)
                {
                    sqlBuilder.AppendLine(@"and a.sure<1 and a.states < 2");
                }
                if (p.Get("filter_states").ToInt32() == 1)
                {
                    sqlBuilder.AppendLine(@"and a.sure > 0");
                }
                if (p.Get("filter_states").ToInt32() == 2)
                {
                    sqlBuilder.AppendLine(@"and a.sure<1 and a.states < 2 and isnull(e.states,0)=0");
                }
                if (p.Get("filter_states").ToInt32() == 3)//待装箱审核
                {
                    sqlBuilder.AppendLine(@"and a.sure<1 and a.states < 2 and isnull(e.states,0)=1");
                }
                if (p.Get("filter_states").ToInt32() == 4)//已发货
                {
                    sqlBuilder.AppendLine(@"and a.sure<1 and a.states < 2 and isnull(e.states,0)=2");
                }
                if (p.Get("filter_states").AsInt32 == 7)//在仓库的
                {
                    sqlBuilder.AppendLine(@" and wms.wms_states in(2,4)");
                }
            }
            //日期
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the column that is checked against filter_begdate and
                // filter_enddate: 0 for cr_date, 1 for chk_date, 2 for sure_date. BETWEEN includes
                // both ends, and any other value adds no date condition.
                if (p.Get("filter_date").Value == "0")
                {
                    sqlBuilder.AppendLine(@" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sqlBuilder.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sqlBuilder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            //授权
            if (p.UserType == EnumUserType.SYS档案管理用户)
            {
                // Because this condition sits in the WHERE clause, lists whose set depot has no
                // parent merchant with m_type 10 or 20 drop out for this user type. Both depots
                // must then have access = 1 in their permission tables, and when filter_setdpt or
                // filter_getdpt is present the matching row must also have selection = 1.
                sqlBuilder.AppendLine(@" and f1.m_type in(10,20)");
                if (p.CheckParameter("filter_setdpt"))
                {
                    sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerSetdptTable + @" t1 where t1.id = a.setdepot_id and t1.selection=1 and t1.access = 1)");
                }
                else
                {
                    sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerSetdptTable + @" t1 where t1.id = a.setdepot_id and t1.access = 1)");
                }
                if (p.CheckParameter("filter_getdpt"))
                {
                    sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerGetdptTable + @" t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)");
                }
                else
                {
                    sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerGetdptTable + @" t1 where t1.id = a.depot_id and t1.access = 1)");
                }
            }

            if (p.UserType == EnumUserType.SYS品牌管理用户)
            {
                // Under this menu id, both depots must share the parent id passed as
                // filter_parentid and pass the same set and get permission tests as above. Under
                // any other menu, only depot_id is checked, against PowerDepotTable, and
                // filter_depot adds selection = 1.
                if (p.MenuId == 3001043)//资源批发
                {
                    sqlBuilder.AppendLine(@" And b.parentid = c.parentid and b.parentid = @filter_parentid");
                    if (p.CheckParameter("filter_setdpt"))
                    {
                        sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerSetdptTable + @" t1 where t1.id = a.setdepot_id and t1.selection=1 and t1.access = 1)");
                    }
                    else
                    {
                        sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerSetdptTable + @" t1 where t1.id = a.setdepot_id and t1.access = 1)");
                    }
                    if (p.CheckParameter("filter_getdpt"))
                    {
                        sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerGetdptTable + @" t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)");
                    }
                    else
                    {
                        sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerGetdptTable + @" t1 where t1.id = a.depot_id and t1.access = 1)");
                    }
                }
                else
                {
                    if (p.CheckParameter("filter_depot"))
                    {
                        sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerDepotTable + @" t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)");
                    }
                    else
                    {
                        sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerDepotTable + @" t1 where t1.id = a.depot_id and t1.access = 1)");
                    }
                }
            }

            //款式
            if (p.CheckParameter("filter_style"))
            {
                // Keeps lists with at least one u_selljhsub line whose clothing's style meets the
                // condition built by p.GetStyle over a.style_id. Inside the derived tables, a is
                // the detail alias, while "code = a.id" in the outer WHERE refers back to
                // u_selljh.
                sqlBuilder.AppendFormat(@" AND EXISTS(SELECT top 1 1 FROM (SELECT code 
 FROM (SELECT b.style_id, a.code FROM dbo.u_selljhsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id
LEFT JOIN dbo.b_style c ON b.style_id = c.id) a
 WHERE EXISTS({0})) b WHERE code = a.id)", p.GetStyle(1, "a.style_id"));
            }

            //查询
            if (p.CheckParameter("filter_search_text"))
            {
                // An empty search text adds nothing. Otherwise the text is matched as a substring
                // of code, selltype, bill, salestype, comment and the depot's depotid or s_name.
                // It is matched exactly against the code of any linked bill, so entering a full
                // bill code finds the pick list that merged that bill.
                if (p.Get("filter_search_text").Value != "")
                {
                    sqlBuilder.AppendLine(@"AND (
a.code LIKE '%'+@filter_search_text+'%'
OR ISNULL(a.selltype,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.bill,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.salestype,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.comment,'') LIKE '%'+@filter_search_text+'%'
--可以搜索发货单号
OR EXISTS(SELECT 1 FROM u_sell t1,u_selljhcode t2 WHERE t1.id = t2.cz_id AND t2.code = a.id AND t1.code =@filter_search_text)
OR EXISTS(SELECT 1 FROM b_depot t1 WHERE a.depot_id = t1.id AND (t1.depotid LIKE '%'+@filter_search_text+'%' OR t1.s_name LIKE '%'+@filter_search_text+'%')) 
)");
                }
            }

            //商品档案授权
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // When P1002033 is on, a list is shown only if at least one of its detail lines
                // belongs to a style whose brand is selected for filter_user_id in
                // plat_user_brand. Lists with no detail lines are then hidden.
                sqlBuilder.AppendLine(@"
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
            WHERE t3.user_id = @filter_user_id AND t3.selection = 1
        ) AS k2 ON k1.clothing_id = k2.clothing_id
    ) AS r1
	WHERE r1.code = a.id
)");
            }

            pt.Sql = sqlBuilder.ToString();
            // crdate is the select-list alias of e.tz_date, so pages are ordered by notice date,
            // newest first, and then by code.
            pt.PrimaryKey = @"crdate desc,code";

            // All named parameters are passed even when their filter was not appended, so an
            // unused parameter is simply ignored by the SQL.
            return db.PageQuery(pt, new
            {
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_parentid = p.Parent_Id,
                filter_user_id = p.User_Id
            });

        }
        /// <summary>
        /// 获取捡货单信息根据Id
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_selljh where id = @id", new { id = id });
        }
        /// <summary>
        /// 修改发货单数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void updateSellCode(DbFactory db, object data, object where)
        {
            db.Update("u_selljhcode", data, where);
        }

        /// <summary>
        /// 删除捡货单
        /// </summary>
        /// <param name="sell_id"></param>
        /// <param name="id"></param>
        public void delSellItem(DbFactory db,string sell_id, string id)
        {
            // Removes only the link between one bill and one pick list; the bill's byselljh flag
            // and the list's u_selljhsub lines are left as they are.
            string sql = @"delete from u_selljhcode where code = @id and cz_id = @sell_id;";
            db.Execute(sql, new { id = id, sell_id = sell_id });
        }
        /// <summary>
        /// 发货单颜色尺码数量
        /// </summary>
        /// <param name="table"></param>
        /// <param name="sell_id"></param>
        public bool getShareSellNums(DbFactory db,string table, string sell_id)
        {
            // Merges the given table's lines with the bill's u_sellsub lines, putting the bill's
            // quantity into f_num, and sums per clothing_id. The bill's part adds 0 to nums, so
            // the check reports whether the table still holds a positive quantity for any
            // clothing. UNION removes exact duplicate rows before summing, so two identical lines
            // count once.
            string sql = string.Format(@"WITH sub AS 
(
	SELECT clothing_id,nums,j_num,f_num FROM {0}
	UNION 
	SELECT clothing_id,CAST(0 AS INT) AS nums,CAST(0 AS INT) AS j_num,nums AS f_num FROM u_sellsub 
    WHERE code = @sell_id
	)
SELECT sub.clothing_id,SUM(sub.nums) AS nums,SUM(sub.j_num) AS j_num,SUM(sub.f_num) AS f_num
INTO #sub
FROM sub 
GROUP BY sub.clothing_id;

select * from #sub where isnull(nums,0) > 0;
", table);
            return db.ExistsSql(sql, new { sell_id = sell_id });
        }
        public int editShareSellNums(DbFactory db, string table,string sell_id)
        {
            // Reconciles one bill against the shared table through #sub, which is computed once
            // before either update runs. First, each bill line is lowered to the table total where
            // that total is smaller. Then each table line is reduced by the bill's original
            // quantity, floored at 0. For example, table 10 and bill 4 leave the bill at 4 and the
            // table at 6, while table 3 and bill 5 cut the bill to 3 and the table to 0.
            string sql = string.Format(@"WITH sub AS 
(
	SELECT clothing_id,nums,j_num,f_num FROM {0}
	UNION 
	SELECT clothing_id,CAST(0 AS INT) AS nums,CAST(0 AS INT) AS j_num,nums AS f_num FROM u_sellsub WHERE code = @sell_id
	)
SELECT sub.clothing_id,SUM(sub.nums) AS nums,SUM(sub.j_num) AS j_num,SUM(sub.f_num) AS f_num
INTO #sub
FROM sub 
GROUP BY sub.clothing_id;

--更新发货明细
UPDATE a
SET a.nums = b.nums
FROM u_sellsub a,#sub b
WHERE a.clothing_id = b.clothing_id
	AND a.code = @sell_id
	AND ISNULL(b.nums,0) < ISNULL(a.nums,0);

UPDATE a
SET a.nums = CASE WHEN ISNULL(b.f_num,0)>ISNULL(a.nums,0) THEN 0 ELSE ISNULL(a.nums,0) - ISNULL(b.f_num,0) END
FROM {1} a,#sub b
WHERE a.clothing_id = b.clothing_id;

SELECT SUM(NUMS) AS nums FROM u_sellsub where code = @sell_id;
", table, table);
            // The final SELECT sums the bill's u_sellsub lines after trimming. A bill line whose
            // clothing is absent from the table was set to 0 by the first update, because its #sub
            // nums is 0.
            return db.QueryItem(sql, new { sell_id = sell_id }).GetInt32("nums");
        }
        /// <summary>
        /// 选中发货单编码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public string getSub(DbFactory db, string id)
        {
            // Copies the pick list's lines with nums above 0 into the table behind the @@temptable
            // placeholder and adds j_num and f_num as 0. The returned TableName then has the
            // clothing_id, nums, j_num and f_num layout that getShareSellNums and
            // editShareSellNums read from their table argument.
            SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);
            sqlBuilder.AppendLine(@"select clothing_id,nums,CAST(0 AS INT) AS j_num ,CAST(0 AS INT) AS f_num
into @@temptable
FROM u_selljhsub
WHERE code = @id and nums  > 0");
            sqlBuilder.Execute( new { id = id });
            return sqlBuilder.TableName;
        }
        /// <summary>
        /// 判断明细数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public void checkData(DbBase db,string id)
        {

            // The checks run in order. First, at least one line must have nonzero nums, so a list
            // whose lines are all 0 or null fails here. Second, no line may be negative, so a
            // single negative line fails even when the others are positive.
            string sql = @"select 1 from u_selljhsub where code = @id and isnull(nums,0) <> 0;";
            bool isCode = db.ExistsSql(sql, new { id = id });
            if (!isCode)
            {
                throw new ResultException("没有明细数据，不允许此操作！");
            }
            //判断明细数据，不能小于零
            sql = @"select 1 from u_selljhsub where code = @id and isnull(nums,0)<0;";
            isCode = db.ExistsSql(sql, new { id = id });
            if (isCode)
            {
                throw new ResultException("明细数量不能小于零，不允许此操作！");
            }
        }
        /// <summary>
        /// 编辑发货
        /// </summary>
        public void edit(DbBase db, object data, string id)
        {
            db.Update("u_selljh", data, new { id = id });
        }
        /// <summary>
        /// 获取捡货单对应的发货单
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray getSellCode(DbFactory db, string id)
        {
            // Returns the linked bills ordered by tzdate; bills with equal tzdate values come back
            // in no defined relative order.
            string sql = @"select * from u_selljhcode where code = @id order by tzdate;";
            DbArray sellcode = db.Query(sql, new { id = id });
            return sellcode;
        }
        /// <summary>
        /// 编辑捡货单后数量是否相等
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsSellNums(DbFactory db, string id)
        {
            // Returns true when the pick list and its linked bills disagree for any clothing,
            // comparing per-clothing sums of detail nums and bill nums. UNION ALL keeps duplicate
            // lines, so each one counts. For example, a list with 10 of an item against bills of 4
            // and 5 compares 10 with 9, so a row exists and the result is true. Clothing found on
            // only one side counts as 0 on the other.
            string sql = @"WITH sub AS
(
	SELECT a.clothing_id,a.nums,CAST(0 AS INT) AS s_nums FROM dbo.u_selljhsub a 
    WHERE a.code = @id
	UNION ALL
	SELECT t1.clothing_id,CAST(0 AS INT) AS nums,
		t1.nums AS s_nums FROM dbo.u_sellsub t1,dbo.u_selljhcode t2
	WHERE t1.code = t2.cz_id and t2.code = @id
	)
SELECT clothing_id,SUM(nums) AS nums,SUM(sub.s_nums) AS s_nums
FROM sub
GROUP BY sub.clothing_id
HAVING ISNULL(SUM(nums),0)<>ISNULL(SUM(sub.s_nums),0);";
            bool nums = db.ExistsSql(sql, new { id = id });

            return nums;
        }
        /// <summary>
        /// 编辑捡货单发发货单的状态
        /// </summary>
        public void editSellItemstates(DbFactory db, string sell_id)
        {
            // Clears byselljh for one bill by its own id, whereas editSellstates clears every bill
            // linked to a pick list.
            string sql = @"UPDATE a
SET a.byselljh = 0 
FROM dbo.u_sell a
where a.id = @sell_id";
            db.Execute(sql, new { sell_id = sell_id });
        }
        /// <summary>
        /// 退回发货单
        /// </summary>
        /// <param name="id"></param>
        public void editSellstates(DbFactory db, string id)
        {
            // Finds the bills through u_selljhcode, so it must run while the link rows still
            // exist; after delItem removes them, no bill matches.
            string sql = @"UPDATE a
SET a.byselljh = 0 
FROM dbo.u_sell a,dbo.u_selljhcode b
WHERE a.id = b.cz_id AND b.code = @id;";
            db.Execute(sql, new { id = id });
        }
        /// <summary>
        /// 删除捡货单
        /// </summary>
        /// <param name="id"></param>
        public void delItem(DbBase db, string id)
        {
            //装箱单箱型数据
            string sql = @"delete a from u_tmboxsub a,u_tmbox b
where a.code = b.id and b.cz_id = @id";
            // Box detail rows are reached through u_tmbox, so they are deleted while those u_tmbox
            // rows still exist; removing u_tmbox first would leave the details unreachable by this
            // join.
            db.Execute(sql, new { id = id });

            //装箱单
            db.Delete("u_tmboxref", new { code = id });
            // u_tmbox points to the pick list through cz_id, while u_tmboxref, u_sellpick,
            // u_selljhcode and u_selljhsub use code. The header row in u_selljh is removed last,
            // after all of these child tables.
            db.Delete("u_tmbox", new { cz_id = id });

            //捡货状态记录表
            db.Delete("u_sellpick", new { code = id });

            //合并明细表
            db.Delete("u_selljhcode", new { code = id });

            //捡货单销售明细
            db.Delete("u_selljhsub", new { code = id });

            //捡货单
            db.Delete("u_selljh", new { id = id });
        }
        /// <summary>
        /// 批量删除捡货单发发货单的状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void batchEditSellstates(DbFactory db, string id)
        {
            // A comma-joined list is split here, so IN (@id) matches one id at a time.
            if (id.Contains(","))
            {
                // Each piece is trimmed of spaces and then of single quotes before a recursive
                // call, so "'A1', 'B2'" runs the update for A1 and then for B2. Empty pieces are
                // skipped, so "A1,,B2" behaves the same way.
                foreach (string one in id.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    batchEditSellstates(db, one.Trim().Trim('\''));
                }
                return;
            }
            // Only split pieces are trimmed, so a single id without a comma arrives here exactly
            // as passed and is matched as one value by "IN (@id)".
            string sql = @"UPDATE a
SET a.byselljh = 0 
FROM dbo.u_sell a,dbo.u_selljhcode b
WHERE a.id = b.cz_id AND b.code in (@id);";
            db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// 批量删除捡货单
        /// </summary>
        /// <param name="id"></param>
        public void batchDelItem(DbBase db, string id)
        {
            // Splits the list the same way as batchEditSellstates. Each recursive call clears all
            // tables for one id before the next id starts.
            if (id.Contains(","))
            {
                foreach (string one in id.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    batchDelItem(db, one.Trim().Trim('\''));
                }
                return;
            }
            //装箱单箱型数据
            string sql = @"delete a from u_tmboxsub a,u_tmbox b where a.code = b.id and b.cz_id in (@id)";
            // Uses the same order as delItem: box details go before u_tmbox, and the header goes
            // last.
            db.Execute(sql, new { id = id });

            //装箱单
            db.Execute("delete from u_tmboxref where code in (@id)", new { id = id });
            db.Execute("delete from u_tmbox where cz_id in (@id)", new { id = id });

            //捡货状态记录表
            db.Execute("delete from u_sellpick where code in (@id)", new { id = id });

            //合并明细表
            db.Execute("delete from u_selljhcode where code in (@id)", new { id = id });

            //捡货单销售明细
            db.Execute("delete from u_selljhsub where code in (@id)", new { id = id });
            //捡货单
            db.Execute("delete from u_selljh where id in (@id)", new { id = id });

        }
        /// <summary>
        /// 发货状态
        /// </summary>
        public void editStates(DbBase db, int? states, string code)
        {
            //如果明细不存在，则增加
            string sql = @"if not exists(select 1 from u_sellpick where code = @code)
begin
    insert into u_sellpick(code,states,prn_count,box_nums)
    values(@code,0,0,0);
end;";
            // The conditional insert guarantees that a u_sellpick row for code exists before the
            // Update, so a list that never had a notice row still gets its states written.
            db.Execute(sql, new { code = code });
            db.Update("u_sellpick", new { states = states }, new { code = code });
        }
        /// <summary>
        /// 捡货单与发货单的仓库状态列表
        /// </summary>
        public DbPageTable pageQueryFj(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sqlBuilder = new StringBuilder();

            // Wraps two branches in one derived table: pick lists from u_selljh and bills from
            // u_sell with bypick = 1. The column lists match so that UNION ALL lines them up. The
            // outer filters then refer only to the shared column names.
            sqlBuilder.AppendLine(@"SELECT * FROM 
(SELECT a.id,a.code,a.bill,a.cz_code,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	   c.depotid AS depotid,c.s_name AS depot_name,d.merchantid,d.s_name AS merchant_name,
       a.znums,e.box_nums,ISNULL(a.znums,0)-ISNULL(e.box_nums,0) AS cy_nums,a.xpsums,
       a.spsums,e.tz_name,e.tz_date,a.cr_name,a.cr_date,
       a.chk_name,a.chk_date,a.sure_date,a.sure_name,a.comment,
       a.comment1,prn_count,a.selltype,e.tz_date as crdate,
       ISNULL(e.states,0) AS states,a.depot_id,
       a.chk_sure,a.sure,a.cz_id,a.salestype,e.prn_name,e.prn_date,
       e.box_count AS box_count,take_name,take_date,a.setdepot_id,a.wms_states,wms.wms_name,a.fh_date,a.upload_date
FROM dbo.u_selljh a
LEFT JOIN dbo.b_depot b ON a.setdepot_id=b.id
LEFT JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN b_merchant d ON c.merchant_id = d.id
left join b_merchant f1 on b.parentid = f1.id and f1.m_type in(10,20)
LEFT JOIN u_sellpick e ON a.id=e.code
LEFT JOIN dbo.view_wms_states wms ON a.wms_states=wms.wms_states
WHERE 1=1 ");
            //款式
            if (p.CheckParameter("filter_style"))
            {
                // The style filter is appended inside each branch because each branch has its own
                // detail table; here it reads u_selljhsub.
                sqlBuilder.AppendFormat(@" AND EXISTS(SELECT top 1 1 FROM (SELECT code 
 FROM (SELECT b.style_id, a.code FROM dbo.u_selljhsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id
LEFT JOIN dbo.b_style c ON b.style_id = c.id) a
 WHERE EXISTS({0})) b WHERE code = a.id)", p.GetStyle(1, "a.style_id"));
            }
            sqlBuilder.AppendLine(@"
UNION ALL
SELECT a.id,a.code,a.bill,a.cz_code,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	   c.depotid AS depotid,c.s_name AS depot_name,d.merchantid,d.s_name AS merchant_name,
       a.znums,e.box_nums,ISNULL(a.znums,0)-ISNULL(e.box_nums,0) AS cy_nums,a.xpsums,
       a.spsums,e.tz_name,e.tz_date,a.cr_name,a.cr_date,
       a.chk_name,a.chk_date,a.sure_date,a.sure_name,a.comment,
       a.comment1,prn_count,a.selltype,e.tz_date as crdate,
       ISNULL(e.states,0) AS states,a.depot_id,
       a.chk_sure,a.sure,a.cz_id,a.salestype,e.prn_name,e.prn_date,
       e.box_count AS box_count,take_name,take_date,a.setdepot_id,a.wms_states,wms.wms_name,a.fh_date,a.upload_date
FROM dbo.u_sell AS a 
LEFT JOIN dbo.b_depot b ON a.setdepot_id=b.id
LEFT JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN b_merchant d ON c.merchant_id = d.id
left join b_merchant f1 on b.parentid = f1.id and f1.m_type in(10,20)
LEFT JOIN u_sellpick e ON a.id=e.code
LEFT JOIN dbo.view_wms_states wms ON a.wms_states=wms.wms_states
WHERE ISNULL(bypick,0) = 1");
            //款式
            if (p.CheckParameter("filter_style"))
            {
                // This copy reads u_sellsub, so bills in the second branch are filtered by their
                // own lines.
                sqlBuilder.AppendFormat(@" AND EXISTS(SELECT top 1 1 FROM (SELECT code 
 FROM (SELECT b.style_id, a.code FROM dbo.u_sellsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id
LEFT JOIN dbo.b_style c ON b.style_id = c.id) a
 WHERE EXISTS({0})) b WHERE code = a.id)", p.GetStyle(1, "a.style_id"));
            }
            sqlBuilder.AppendLine(@"
) a 
WHERE 1=1 ");

            //0未生成通知单,1已捡货(已生成通知单)
            if (p.CheckParameter("filter_states"))
            {

                // filter_states 0, 1 and 2 select wms_states 2, 3 and 4, with null counted as 0.
                // When the parameter is missing, all three are allowed; when it is present with a
                // value outside 0 to 2, no state condition is added at all.
                if (p.Get("filter_states").ToInt32() == 0)
                {
                    sqlBuilder.AppendLine(@"and isnull(a.wms_states,0)=2 ");
                }
                if (p.Get("filter_states").ToInt32() == 1)
                {
                    sqlBuilder.AppendLine(@" and isnull(a.wms_states,0)=3");
                }
                if (p.Get("filter_states").ToInt32() == 2)
                {
                    sqlBuilder.AppendLine(@"and isnull(a.wms_states,0)=4");
                }
            }
            else
            {
                sqlBuilder.AppendLine(@"and isnull(a.wms_states,0) in (2,3,4) ");
            }
            //日期
            if (p.CheckParameter("filter_date"))
            {
                // 0 compares crdate, the notice-date alias; 1 compares fh_date, which
                // updatewmsstates sets to the current time; 2 compares upload_date.
                if (p.Get("filter_date").Value == "0")
                {
                    sqlBuilder.AppendLine(@" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sqlBuilder.AppendLine(" and a.fh_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sqlBuilder.AppendLine(" and a.upload_date between @filter_begdate and @filter_enddate");
                }
            }

            //授权
            if (p.CheckParameter("filter_setdpt"))
            {
                // Unlike pageQuery, these permission checks apply to every user type, and the menu
                // id is not consulted.
                sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerSetdptTable + @" t1 where t1.id = a.setdepot_id and t1.selection=1 and t1.access = 1)");
            }
            else
            {
                sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerSetdptTable + @" t1 where t1.id = a.setdepot_id and t1.access = 1)");
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerGetdptTable + @" t1 where t1.id = a.depot_id and t1.selection=1 and t1.access = 1)");
            }
            else
            {
                sqlBuilder.AppendLine(@" and exists(select 1 from " + p.PowerGetdptTable + @" t1 where t1.id = a.depot_id and t1.access = 1)");
            }

            //查询
            if (p.CheckParameter("filter_search_text"))
            {
                // The search covers only the rows' own text columns; linked bill codes and depot
                // names are not searched here.
                if (p.Get("filter_search_text").Value != "")
                {
                    sqlBuilder.AppendLine(@"AND (
a.code LIKE '%'+@filter_search_text+'%'
OR ISNULL(a.selltype,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.bill,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.salestype,'') LIKE '%'+@filter_search_text+'%' 
OR ISNULL(a.comment,'') LIKE '%'+@filter_search_text+'%'
)");
                }
            }

            pt.Sql = sqlBuilder.ToString();
            pt.PrimaryKey = @"crdate desc,code";

            return db.PageQuery(pt, new
            {
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_parentid = p.Parent_Id
            });
        }
        /// <summary>
        /// 装箱单
        /// 10码箱型 打印
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public void GetPrintTmBoxTenSizeTable(DbBase db, string main_table, string sub_table, string id, string company, bool byviewcost, bool byviewpirce, string tabname)
        {
            // Builds two print tables for box id: main_table with the header row and sub_table
            // with the size-pivoted lines. tabname names the bill table the box points to through
            // cz_id, and tabname plus "sub" is that bill's detail table. sub_znums totals the
            // box's own u_tmboxsub lines.
            string sql = @"SELECT  @company AS company,a.[id] ,a.[states] ,a.[code] as tm_code,b.code as pf_code,a.[bill] ,sellbox,a.[cz_id] ,a.[znums] ,b.xpsums ,a.[comment] ,a.[chk_sure] ,a.[chk_date] ,a.[chk_user] ,a.[chk_name] ,a.[sure] ,a.[sure_date] ,a.[sure_user] ,a.[sure_name] ,a.[cr_date] ,a.[cr_name] ,a.[update_name] ,a.[update_date] ,c.depotid AS depotid ,c.s_name AS depot_name,c.st_container_type,d.depotid AS setdepotid ,d.s_name AS setdepot_name,
	e.prn_name,e.prn_date,e.prn_count,b.comment as sell_comment,(SELECT SUM(t1.nums) FROM u_tmboxsub t1 WHERE t1.code=a.id) AS sub_znums,";
            //快递信息
            if (db.ExistsSql(string.Format(@"SELECT TOP 1 1 
FROM dbo.u_tmbox a
INNER JOIN {0} b ON a.cz_id=b.id 
INNER JOIN dbo.u_logistics c ON b.id=c.code 
WHERE a.id=@id", tabname),
new { id = id }))
            {

                // This branch runs when the bill has a u_logistics row and copies courier, sender,
                // receiver and freight fields from it.
                sql += string.Format(@"
f.set_date AS 寄件日期,
f.exp_name AS 快递公司,
f.exp_number AS 快递单号,
f.comment AS 快递备注,
f.set_company AS 寄件公司,
f.set_name AS 寄件人,
f.set_province AS 寄件省份,
f.set_phone AS 寄件电话,
f.set_address AS 寄件地址,
f.get_company AS 收件公司,
f.get_name AS 收件人,
f.get_province AS 收件省份,
f.get_phone AS 收件电话,
f.get_address AS 收件地址,
f.exp_nums AS 件数,
f.exp_weight AS 计费重量,
f.exp_cartons AS 箱数,
f.exp_weight_sure AS 实际重量,
f.exp_fkfs AS 收款方式,
f.exp_capacity AS 体积,
f.exp_extra AS 运费
INTO {0}
FROM dbo.u_tmbox a
INNER JOIN dbo.{1} b ON a.cz_id=b.id
INNER JOIN dbo.b_depot c ON b.depot_id = c.id
INNER JOIN dbo.b_depot d ON b.setdepot_id = d.id
LEFT JOIN dbo.s_print_info e ON a.id = e.code
LEFT JOIN dbo.u_logistics f ON b.id=f.code
WHERE a.id=@id", main_table, tabname);
            }
            else
            {
                // Without logistics data, courier fields are empty strings. Sender and receiver
                // come from the set depot d and the depot c, each using f_name when it is
                // non-empty and s_name otherwise.
                sql += string.Format(@"
'' AS 寄件日期,
'' AS 快递公司,
'' AS 快递单号,
'' AS 快递备注,
CASE WHEN ISNULL(d.f_name,'')!='' THEN d.f_name ELSE d.s_name END AS 寄件公司,
d.st_lx_name AS 寄件人,
d.st_province AS 寄件省份,
d.st_phone AS 寄件电话,
d.st_add AS 寄件地址,
CASE WHEN ISNULL(c.f_name,'')!='' THEN c.f_name ELSE c.s_name END AS 收件公司,
c.st_lx_name AS 收件人,
c.st_province AS 收件省份,
c.st_phone AS 收件电话,
c.st_add AS 收件地址,
'' AS 件数,
'' AS 计费重量,
'' AS 箱数,
'' AS 实际重量,
'' AS 收款方式,
'' AS 体积,
'' AS 运费
INTO {0}
FROM dbo.u_tmbox a
INNER JOIN dbo.{1} b ON a.cz_id=b.id
INNER JOIN dbo.b_depot c ON b.depot_id = c.id
INNER JOIN dbo.b_depot d ON b.setdepot_id = d.id
LEFT JOIN dbo.s_print_info e ON a.id = e.code
WHERE a.id=@id", main_table, tabname);
            }
            // SELECT INTO creates main_table, so a table with that name must not already exist
            // when this runs.
            db.Execute(string.Format(sql), new { id = id, company = company });

            //子表
            sql = string.Format(@"
IF OBJECT_ID('tempdb..#TempSize')<>0 DROP TABLE #TempSize;	   
IF OBJECT_ID('tempdb..#Temp1')<>0 DROP TABLE #Temp1;	
IF OBJECT_ID('tempdb..#Temp2')<>0 DROP TABLE #Temp2;	    
DECLARE @BillID VARCHAR(50)
SELECT @BillID = @id
SELECT IDENTITY(INT, 1, 1) AS KeyID, sub.sizeid, sub.sizename
INTO #TempSize
FROM b_size AS sub
INNER JOIN
(
	SELECT b.size_id
	FROM dbo.u_tmboxsub AS a
    INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
	WHERE a.code = @BillID
	GROUP BY b.size_id
) AS b ON sub.id =  b.size_id
ORDER BY sub.showorder

SELECT  i.supplierid,
		i.s_name AS supplier_name,
		e.styleid,
        e.s_name AS style_name,
        e.helpid,
        e.st_weight,
        f.colorid,
        f.colorname AS color_name,
        '[' + f.colorid + '] '+f.colorname AS color,
        g.sizeid,
        b.nums,
        a.comment,e.j_price,e.x_price,b.nums*e.x_price AS xpsums,c.s_price,b.nums*c.s_price AS spsums,
        CASE WHEN h.KeyID IS NOT NULL THEN h.KeyID ELSE 11 END AS KeyID
        INTO #Temp1
FROM dbo.u_tmbox a
	 INNER JOIN u_tmboxsub b ON a.id=b.code
	 LEFT JOIN dbo.{0}sub c ON c.code=a.cz_id AND b.clothing_id=c.clothing_id 
	 LEFT JOIN dbo.b_clothing d ON d.id=b.clothing_id
	 LEFT JOIN dbo.b_style e ON e.id=d.style_id	 
	 LEFT JOIN dbo.b_color f ON f.id=d.color_id
	 LEFT JOIN dbo.b_size g ON g.id=d.size_id
	 LEFT JOIN dbo.#TempSize AS h ON h.sizeid = g.sizeid
	 LEFT JOIN dbo.b_supplier i ON i.id=e.supplier_id
WHERE a.id=@BillID AND b.nums!=0

SELECT row_number() over(order by a.styleid,a.colorid) as system_xuhao,a.supplierid AS 款式供应商编号,MAX(a.supplier_name) AS 款式供应商名称,
a.styleid AS 款式编号,MAX(a.style_name) AS 款式名称,MAX(a.helpid) AS 助记码,MAX(a.st_weight) AS 克重,
a.colorid AS 颜色编号,MAX(a.color_name) AS 颜色名称,MAX(a.color) AS 颜色,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=1) AS 尺码1,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=2) AS 尺码2,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=3) AS 尺码3,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=4) AS 尺码4,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=5) AS 尺码5,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=6) AS 尺码6,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=7) AS 尺码7,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=8) AS 尺码8,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=9) AS 尺码9,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=10) AS 尺码10,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=1) AS 尺码编号1,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=2) AS 尺码编号2,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=3) AS 尺码编号3,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=4) AS 尺码编号4,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=5) AS 尺码编号5,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=6) AS 尺码编号6,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=7) AS 尺码编号7,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=8) AS 尺码编号8,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=9) AS 尺码编号9,
(SELECT MAX(sizeid) FROM #TempSize WHERE KeyID=10) AS 尺码编号10,
SUM(CASE WHEN KeyID = 1 THEN a.nums ELSE null END) AS size1,
SUM(CASE WHEN KeyID = 2 THEN a.nums ELSE null END) AS size2,
SUM(CASE WHEN KeyID = 3 THEN a.nums ELSE null END) AS size3,
SUM(CASE WHEN KeyID = 4 THEN a.nums ELSE null END) AS size4,
SUM(CASE WHEN KeyID = 5 THEN a.nums ELSE null END) AS size5,
SUM(CASE WHEN KeyID = 6 THEN a.nums ELSE null END) AS size6,
SUM(CASE WHEN KeyID = 7 THEN a.nums ELSE null END) AS size7,
SUM(CASE WHEN KeyID = 8 THEN a.nums ELSE null END) AS size8,
SUM(CASE WHEN KeyID = 9 THEN a.nums ELSE null END) AS size9,
SUM(A.nums)
-SUM(CASE WHEN KeyID = 1 THEN a.nums ELSE 0 END)
-SUM(CASE WHEN KeyID = 2 THEN a.nums ELSE 0 END)
-SUM(CASE WHEN KeyID = 3 THEN a.nums ELSE 0 END)
-SUM(CASE WHEN KeyID = 4 THEN a.nums ELSE 0 END)
-SUM(CASE WHEN KeyID = 5 THEN a.nums ELSE 0 END)
-SUM(CASE WHEN KeyID = 6 THEN a.nums ELSE 0 END)
-SUM(CASE WHEN KeyID = 7 THEN a.nums ELSE 0 END)
-SUM(CASE WHEN KeyID = 8 THEN a.nums ELSE 0 END)
-SUM(CASE WHEN KeyID = 9 THEN a.nums ELSE 0 END) AS size10,
SUM(A.nums) AS 小计,MAX(a.j_price) AS j_price,MAX(a.x_price) AS 现价,SUM(a.xpsums) AS 现价金额,
MAX(a.s_price) AS 结算价,SUM(a.spsums) AS 结算价金额
INTO {1}
FROM #Temp1 AS a
GROUP BY a.supplierid,a.styleid,a.colorid
order by a.styleid,a.colorid

create clustered index idx_xuhao on {2}(system_xuhao)", tabname, sub_table, sub_table);
            // size1 to size9 hold the quantities of sizes 1 to 9 and stay null when empty. size10
            // is the line total minus those nine, so every size from the tenth onward, plus KeyID
            // 11, folds into it. For example, with twelve sizes of 1 piece each, size10 is 3,
            // while 尺码10 names only the tenth size. Rows are grouped by supplier, style and colour
            // and numbered by system_xuhao.
            db.Execute(string.Format(sql), new { id = id });
            // When prices are hidden, j_price and 结算价 are set to 0 in the print table. This
            // happens after the table is built.
            if (!byviewpirce)
            {
                db.Update(sub_table, new { j_price = 0, 结算价 = 0 }, null);
            }
        }

        public DbArray Get_Sell(DbFactory db)
        {
            // Returns ygs_sellfj rows with status below 1. updatalogsell sets a row's status to 1,
            // so each row keeps appearing here until it is marked.
            return db.Query(@" SELECT a.id,a.cz_id,a.type,a.status FROM ygs_sellfj a (NOLOCK) where status < 1");

        }
        /// <summary>
        /// 更新状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void updatalogsell(DbFactory db, string id,string cz_id)
        {
            // Marks a row only when both id and cz_id match.
            db.Query(@" update ygs_sellfj set status=1 where id=@id and cz_id=@cz_id", new { id = id,cz_id =cz_id});
        }

        /// <summary>
        /// 获取发货明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="tabname"></param>
        /// <returns></returns>
        public DbArray Get_SellSub(DbBase db, string code,string tabname)
        {
            // Only {1} appears in the text, so tabname names the header table and tabname plus
            // "sub" its detail table, while code is bound as @code. Quantities are summed per
            // style, colour and size, so one bill yields one row per distinct item.
            return db.Query(string.Format(@"
                            SELECT 
                            setd.depotid as setdepotid,
                            getd.depotid as getdepotid,
                            c.styleid,
                            c.colorid,
                            c.sizeid,
                            sum(b.nums) as qty,
                            a.code,
                            a.salestype,
                            a.selltype,
                            a.cr_name
                            FROM {1} a (NOLOCK)
                            INNER JOIN {1}sub b (NOLOCK) ON a.id=b.code
                            INNER JOIN dbo.b_clothing c (NOLOCK) ON b.clothing_id=c.id
                            LEFT JOIN dbo.b_depot setd (NOLOCK) ON a.setdepot_id=setd.id
                            LEFT JOIN dbo.b_depot getd (NOLOCK) ON a.depot_id=getd.id
                            WHERE a.id=@code
                            GROUP BY setd.depotid,getd.depotid,c.styleid,c.colorid,c.sizeid,a.code,a.salestype,a.selltype,a.cr_name
                            ", code, tabname), new { code = code });
        }
        /// <summary>
        /// 修改head状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="states"></param>
        /// <param name="id"></param>
        public void updatewmsstates(DbFactory db, int states, string id, string tabname)
        {

            // Writes states into the statement as a quoted literal and sets fh_date to the
            // database's current time on the row of tabname whose id matches.
            db.Query(string.Format(@" update {1} set wms_states='{0}',fh_date=GETDATE() where id=@id", states, tabname), new { id = id });
        }
        /// <summary>
        /// 添加接口日志
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void AddLog(DbFactory db, object p)
        {
            db.Insert("API_LogMsg", p);
        }
        public void AddLogFj(DbFactory db, object p)
        {
            // Adds a row to ygs_sellfj, the table that Get_Sell reads for status below 1.
            db.Insert("ygs_sellfj", p);
        }
    }
}

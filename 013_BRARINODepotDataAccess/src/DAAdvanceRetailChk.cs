/*
 * Builds and runs SQL against the advance-sale order tables: a header row in u_order with d_type
 * 9, its lines in u_ordersub, and employee, payment-method and promotion rows that carry the
 * header's key in their code column. The two paged lists build a WHERE clause from optional
 * filters in CloudParamEntity and pass it to DbBase.PageQuery with named parameters. The detail
 * readers fetch one order's lines, payments and staff. State changes move a header through review
 * (states 1), approval (states -1) and refund exit (states 3). Refund support reads an order with
 * its quantities and sums negated so the Add methods can insert mirrored rows, and the delete
 * helpers clear a header and its child tables by one key.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Linq;
using System.Text;

namespace BRARINO.Depot.DataAccess
{
    //【调度系统】预售单审核
    public class DAAdvanceRetailChk
    {
        /// <summary>
        /// 【03040102】查询【预售单审核】主体
        /// </summary>
        public DbPageTable QueryMain(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // The base query keeps only advance-sale headers (d_type 9) whose state is not 0. The
            // inner joins also drop any order whose depot or member row is missing, so such orders
            // never appear in the list.
            s.AppendLine(@"
SELECT a.id,a.states,a.code,a.selltype, a.set_date, a.depot_id ,b.depotid,b.s_name AS depot_name, a.znums, a.spsums, a.fcalcsums, c.vipcode, 
       c.name AS vipname, a.salestype, a.cr_name, a.cr_date, a.chk_sure , a.chk_name, a.chk_date, a.sure, a.sure_name, a.sure_date, a.bill, a.comment
FROM u_order AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
INNER JOIN vip_user AS c ON a.vipuser_id = c.id 
WHERE a.d_type = 9 AND a.states != 0");

            // filter_states picks a review stage. "0" is awaiting review (states 1, not yet
            // checked), "1" is reviewed but not approved, and "2" is approved, which is the states
            // -1 that EditStates writes when passed 2. Any other value adds no condition.
            if (p.CheckParameter("filter_states"))
            {
                if (p.Get("filter_states").Value == "0")
                {
                    s.AppendLine("AND a.states = 1 AND a.chk_sure = 0 AND a.sure = 0");
                }
                if (p.Get("filter_states").Value == "1")
                {
                    s.AppendLine("AND a.states = 1 AND a.chk_sure = 1 AND a.sure = 0");
                }
                if (p.Get("filter_states").Value == "2")
                {
                    s.AppendLine("AND a.states = -1 AND a.chk_sure = 1 AND a.sure = 1");
                }
            }
            // The CASE turns '0' and '1' into the two selltype texts. It has no ELSE, so any other
            // value yields NULL and the comparison matches no rows.
            if (p.CheckParameter("filter_custom1"))
            {
                s.AppendLine("AND a.selltype = (CASE WHEN @filter_custom1 = '0' THEN '活动预售' WHEN @filter_custom1 = '1' THEN '定制预售' END)");
            }
            // filter_custom2 selects finished orders: "0" for states 2 and "1" for states 3, the
            // value OutOrder writes. If filter_states is also set, both sets of state conditions
            // are appended and all of them must hold.
            if (p.CheckParameter("filter_custom2"))
            {
                if (p.Get("filter_custom2").Value == "0")
                {
                    s.AppendLine("AND a.states = 2 AND a.chk_sure = 1 AND a.sure = 1");
                }
                if (p.Get("filter_custom2").Value == "1")
                {
                    s.AppendLine("AND a.states = 3 AND a.chk_sure = 1 AND a.sure = 1");
                }
            }
            // filter_date chooses which timestamp the @filter_begdate to @filter_enddate range
            // applies to: creation, review or approval. BETWEEN includes both ends of the range.
            if (p.CheckParameter("filter_date"))
            {
               if (p.Get("filter_date").Value == "0")
               {
                   s.AppendLine("AND a.cr_date BETWEEN @filter_begdate and @filter_enddate");
               }
               if (p.Get("filter_date").Value == "1")
               {
                   s.AppendLine("AND a.chk_date BETWEEN @filter_begdate and @filter_enddate");
               }
               if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine("AND a.sure_date BETWEEN @filter_begdate and @filter_enddate");
                }
            }
            // The depot restriction is an EXISTS subquery that GetDepot builds against a.depot_id.
            // The leading space keeps it apart from the text before it, because AppendFormat adds
            // no line break.
            if (p.CheckParameter("filter_dpt"))
            {
                s.AppendFormat(" AND exists({0})", p.GetDepot(1, "a.depot_id"));
            } 
            // The search text is matched as a substring of the order code, bill and comment and of
            // the member's code and name. It is passed as the bound parameter @filter_search_text
            // and joined to the '%' wildcards inside SQL.
            if (p.CheckParameter("filter_search_text"))
            {
                s.AppendLine(@"
AND (a.code like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%'
OR c.vipcode like '%'+@filter_search_text+'%'
OR c.name like '%'+@filter_search_text+'%'
)");
            }

            pt.Sql = s.ToString();
            // This ordering expression puts the newest creation date first and uses code as a
            // tie-break.
            pt.PrimaryKey = "cr_date desc,code";
            // Every filter value is supplied whether or not its clause was appended, so the same
            // parameter object serves every filter combination.
            return db.PageQuery(pt, new
            {
                filter_depot_id = p.Depot_Id,
                filter_custom1 = p.Get("filter_custom1").Value,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                UserName = p.UserName
            });
        }

        /// <summary>
        /// 【03050100-2】预售审核【门店 预售-门店查看预售单】
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable QueryDepotMain(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();

            // Unlike QueryMain, this list is limited to one depot through @filter_depot_id, which
            // comes from p.Depot_Id. It also returns by_notice_customer.
            s.AppendLine(@"
SELECT a.id,a.states,a.code,a.selltype, a.set_date, a.depot_id ,b.depotid,b.s_name AS depot_name, a.znums, a.spsums, a.fcalcsums, c.vipcode, 
       c.name AS vipname, a.salestype, a.cr_name, a.cr_date, a.chk_sure , a.chk_name, a.chk_date, a.sure, a.sure_name, a.sure_date, a.bill, a.comment,
       a.by_notice_customer
FROM u_order AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
INNER JOIN vip_user AS c ON a.vipuser_id = c.id 
WHERE a.d_type = 9 
AND a.states != 0 --排除取货单据
AND a.depot_id = @filter_depot_id");

            // Filters here test for a non-empty Value instead of calling CheckParameter, so an
            // empty string means no state filter.
            if (p.Get("filter_states").Value  != "")
            {
                // "5" lists reviewed orders that EditNoticeCustomer has already marked. Every
                // other non-empty value first excludes notified orders, and ISNULL treats a NULL
                // flag as 0.
                if(p.Get("filter_states").Value == "5")
                {
                    s.AppendLine("AND a.states = 1 AND a.chk_sure = 1 AND a.sure = 0 AND a.by_notice_customer = 1");
                }
                else
                {
                    s.AppendLine("AND ISNULL(a.by_notice_customer,0) = 0");
                    // The codes follow QueryMain's stages, with "3" and "4" added for states 2 and
                    // 3. A value such as "7" leaves only the not-notified condition in place.
                    if (p.Get("filter_states").Value == "0")
                    {
                        s.AppendLine("AND a.states = 1 AND a.chk_sure = 0 AND a.sure = 0");
                    }
                    if (p.Get("filter_states").Value == "1")
                    {
                        s.AppendLine("AND a.states = 1 AND a.chk_sure = 1 AND a.sure = 0");
                    }
                    if (p.Get("filter_states").Value == "2")
                    {
                        s.AppendLine("AND a.states = -1 AND a.chk_sure = 1 AND a.sure = 1");
                    }
                    if (p.Get("filter_states").Value == "3")
                    {
                        s.AppendLine("AND a.states = 2 AND a.chk_sure = 1 AND a.sure = 1");
                    }
                    if (p.Get("filter_states").Value == "4")
                    {
                        s.AppendLine("AND a.states = 3 AND a.chk_sure = 1 AND a.sure = 1");
                    }
                }
            }
            if (p.Get("filter_type").Value != "")
            {
                // This uses the same '0'/'1' mapping as QueryMain but reads filter_type. Any other
                // value matches nothing.
                s.AppendLine("AND a.selltype = (CASE WHEN @filter_type = '0' THEN '活动预售' WHEN @filter_type = '1' THEN '定制预售' END)");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine("AND a.cr_date BETWEEN @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine("AND a.chk_date BETWEEN @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine("AND a.sure_date BETWEEN @filter_begdate and @filter_enddate");
                }
            }
            // Depot users search only the order's own code, bill and comment. Member code and name
            // are not searched here.
            if (p.CheckParameter("filter_search_text"))
            {
                s.AppendLine(@"
AND (a.code like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%'
)");
            }

            pt.Sql = s.ToString();
            pt.PrimaryKey = "cr_date desc,code";
            // p.Depot_Id feeds the required depot condition in the base query, so only orders of
            // that depot can be returned.
            return db.PageQuery(pt, new
            {
                filter_depot_id = p.Depot_Id,
                filter_type = p.Get("filter_type").Value,
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                UserName = p.UserName
            });
        }

        /// <summary>
        /// 【00040500】【03040102】【00040600】【00040700】【00040800】按单查询明细,返回dt
        /// </summary>
        public DbArray QuerySub(DbBase db,CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // This reads the lines of one order by @code. Product, colour, size and employee are
            // LEFT joins, so a line stays in the result with NULLs when a reference row is
            // missing. k_num is the stock held in the depot passed as depot_id. When pay_scale is
            // non-zero, bd_sums divides s_price by it: s_price 50, pay_scale 0.5 and nums 2 give
            // 200, while pay_scale 0 or NULL gives 50 × 2 = 100. spsums and pay_sums are both nums
            // × s_price.
            s.AppendLine(@"--按单查询明细
SELECT a.id,b.clothingid,a.clothing_id,
	c.styleid,c.s_name,c1.colorname,
	s1.sizeid,a.x_price,a.discount,a.s_price,
    a.nums * a.s_price AS spsums,a.fcalcprice,a.fcalcsums,
	a.nums,a.comment,a.t_dis,a.t_price,a.t_sums,
	e1.name AS emp_name,a.sc_price,a.sc_sums,a.sc_discount,
    t1.k_num as k_num,a.j_price,a.j_cost,a.pay_scale,
    (CASE WHEN ISNULL(a.pay_scale,0) = 0 
          THEN a.s_price * a.nums 
          ELSE a.s_price / a.pay_scale * a.nums 
     END) AS bd_sums,
     a.nums * a.s_price AS pay_sums
FROM u_ordersub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id  = b.id
LEFT JOIN dbo.b_style c ON b.style_id = c.id
LEFT JOIN dbo.b_color c1 ON b.color_id = c1.id
LEFT JOIN b_size s1 ON b.size_id = s1.id
LEFT JOIN dbo.b_employe e1 ON a.emp_id = e1.id
LEFT JOIN b_stock(nolock) t1 on t1.depot_id = @depot_id AND t1.clothing_id = a.clothing_id
WHERE a.code = @code
ORDER BY b.styleid,c1.colorid,s1.showorder,s1.sizeid");
            // depot_id is read from the parameters, not from the order, so the stock shown depends
            // on the depot the caller supplies.
            return db.Query(s.ToString(), new { code = p.Get("code").Value,depot_id = p.Get("depot_id").Value});
        }

        /// <summary>
        /// 【00040500】查询使用的惠消方式明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray QuerySkfs(DbBase db, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // The comma join works as an inner join, so a payment row whose skfs_id has no match
            // in view_skfs2 is left out. Rows are sorted by that view's showorder.
            s.AppendLine(@"
SELECT a.id,a.code,a.byfcalc,b.name AS skfs_name,a.sums,a.comment
FROM dbo.u_orderskfs a, dbo.view_skfs2 b
WHERE a.skfs_id = b.id AND a.code = @code
ORDER BY a.code ,b.showorder");
            return db.Query(s.ToString(),new {code = p.Get("code").Value });
        }
        /// <summary>
        /// 【00040500】查询使用的导购员明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray QueryEmp(DbBase db, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // Only rows whose emp_id exists in b_employe are returned, ordered by employee code
            // and then name.
            s.AppendLine(@"
SELECT a.id,a.emp_id,b.code AS emp_code,b.name AS emp_name,a.sums,a.comment
FROM dbo.u_orderemp a,dbo.b_employe b
WHERE a.emp_id = b.id AND a.code = @code
ORDER BY a.code,b.code,b.name");
            return db.Query(s.ToString(), new { code = p.Get("code").Value });
        }

        /// <summary>
        /// 【00040500】【03040101】【03040102】【03040103】【03050101】【00040800】查询预售单的一条主单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetAdvanceRetailInfo(DbBase db,string id)
        {
            StringBuilder s = new StringBuilder();
            // This matches by id only; GetAdvanceRetailTakeGoodInfo also accepts a code.
            s.AppendLine(@"SELECT * FROM u_order WHERE id = @id");
            return db.QueryItem(s.ToString(), new { id = id });
        }
        /// <summary>
        /// 【03040101】【03040102】【03040103】【03050101】
        /// 取消、审核审批、取消审批预售或定制单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="comment"></param>
        /// <param name="username"></param>
        /// <param name="states"></param>
        public void EditStates(DbBase db, string id, DateTime date, string comment, string username, int states)
        {
            // Only states 1 and 2 change the row; any other value runs no update. With 1, the row
            // is marked reviewed: chk_sure is set to 1 with the reviewer and time, sure is reset
            // to 0, and the comment is overwritten.
            if (states == 1)
            {
                db.Execute(@"UPDATE u_order SET states = 1,chk_sure = 1,chk_date = @date,chk_name = @username,sure = 0,comment = @comment WHERE id = @id",
                    new { id = id, date = date, username = username, comment = comment });
            }

            // With 2, the order is approved in one step. The row state becomes -1, both the review
            // and approval flags are set, and the same date and user are stamped on both.
            if (states == 2)
            {
                db.Execute(@"UPDATE u_order SET states = -1,chk_sure = 1,chk_date = @date,chk_name = @username,sure = 1,sure_date = @date,sure_name = @username,comment = @comment WHERE id = @id",
                     new { id = id, date = date, username = username, comment = comment });
            }
        }
        /// <summary>
        /// 【03070102】预售配货-仓库查看预售单【取货单】
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetAdvanceRetailTakeGoodInfo(DbBase db,string id)
        {
            StringBuilder s = new StringBuilder();
            // One parameter matches either the header id or its code. bd_sums is spsums plus
            // qhsums with NULLs read as 0, so 300 and 50 give 350. yf_sums and hx_sums return the
            // two parts separately.
            s.AppendLine(@"
SELECT a.*,b.depotid,b.s_name AS depot_name,c.vipcode,c.name AS vipname,a.znums AS bill_count,ISNULL(a.spsums, 0) + ISNULL(a.qhsums, 0) AS bd_sums, ISNULL(a.spsums, 0) AS yf_sums, ISNULL(a.qhsums, 0) AS hx_sums,a.comment
FROM dbo.u_order AS a
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
INNER JOIN dbo.vip_user AS c ON a.vipuser_id = c.id
WHERE a.id = @id OR a.code = @id");
            return db.QueryItem(s.ToString(), new { id = id });
        }
        /// <summary>
        /// 判断是否存在取货记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ExistsTakeGood(DbBase db, string id)
        {
            // Returns true when any u_order row holds this id in cz_id; top 1 stops at the first
            // match.
            return db.ExistsSql(@"SELECT top 1 1 FROM dbo.u_order WHERE cz_id = @id",new { id = id});
        }
        /// <summary>
        /// 管理单是否被零售引用，不允许修改或删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ExistsRetail(DbBase db, string id)
        {
            // Returns true when any u_retail row points at the order through order_id.
            string sql = @"select id from u_retail where order_id = @id";
            return db.ExistsSql(sql, new{ id = id });
        }
        /// <summary>
        /// 删除明细（当修改时，重新删除明细）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void delOrderSub(DbBase db, string code)
        {
            // Removes every line with this code; insertOrderSub then writes the replacement lines
            // one object at a time.
            db.Delete("u_ordersub", new { code = code });
        }

        /// <summary>
        /// 插入明细数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void insertOrderSub(DbBase db, object data)
        {
            db.Insert("u_ordersub", data);
        }

        //【00040500】更新导购款物表的统计信息
        public void addOrderEmp(DbBase db, string code)
        {
            // Rebuilds the employee totals from the current lines. It first deletes the old rows
            // for the code, then inserts one row per non-empty emp_id with the sum of s_price ×
            // nums. Two lines for one employee, 2 × 100 and 1 × 50, give one row with sums 250.
            // Run it after the lines are final, or the totals will not match them.
            string sql = @"DELETE FROM dbo.u_orderemp WHERE code = @code;
INSERT INTO u_orderemp(id,code,emp_id,sums)
SELECT dbo.func_newid(),@code,emp_id,SUM(s_price*nums)
FROM dbo.u_ordersub 
WHERE ISNULL(emp_id,'')<>'' AND code = @code
GROUP BY emp_id;";
            db.Execute(sql, new { code = code });
        }

        /*【00040700】当删除数据时，删除所增加的数据*/
        public void delOrder(DbBase db, string id)
        {
            // The header is matched on id, but each child table is matched on its code column
            // against the same value. Child rows are therefore removed only when their code holds
            // the header id.
            db.Delete("u_order", new { id = id });
            db.Delete("u_ordersub", new { code = id });
            db.Delete("u_orderemp", new { code = id });
            db.Delete("u_orderskfs", new { code = id });
            db.Delete("u_ordersalespro", new { code = id });
            db.Delete("u_ordersalesact", new { code = id });
            db.Delete("u_ordersalesactsub", new { code = id });
            db.Delete("u_orderticket",new { code = id });
            db.Delete("u_ordersalesact_ticket", new { code = id });
        }
        //预留一个额外删除功能
        public void DelOrderOther(DbBase db, string id)
        {
            // Clears the same child tables as delOrder but leaves u_order and u_ordersub in place.
            db.Delete("u_orderemp", new { code = id });
            db.Delete("u_orderskfs", new { code = id });
            db.Delete("u_ordersalespro", new { code = id });
            db.Delete("u_ordersalesact", new { code = id });
            db.Delete("u_ordersalesactsub", new { code = id });
            db.Delete("u_orderticket", new { code = id });
            db.Delete("u_ordersalesact_ticket", new { code = id });
        }
        public void DelOrderByCz(DbBase db, string id)
        {
            // The argument is the source order. The query finds the order whose cz_id points at
            // it, and id is then replaced with that linked order's own id.
            DbObject obj = db.QueryItem("select * from u_order WHERE cz_id = @id", new { id = id });
            id = obj.GetString("id");
            // If the linked id comes back blank, nothing is deleted. Otherwise the linked order
            // and its child rows are deleted in the same way as delOrder.
            if (!string.IsNullOrWhiteSpace(id))
            {
                db.Delete("u_order", new { id = id });
                db.Delete("u_ordersub", new { code = id });
                db.Delete("u_orderemp", new { code = id });
                db.Delete("u_orderskfs", new { code = id });
                db.Delete("u_ordersalespro", new { code = id });
                db.Delete("u_ordersalesact", new { code = id });
                db.Delete("u_ordersalesactsub", new { code = id });
                db.Delete("u_orderticket", new { code = id });
                db.Delete("u_ordersalesact_ticket", new { code = id });
            } 
        }
        /// <summary>
        /// 插入主单数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void addOrder(DbBase db, object data)
        {
            db.Insert("u_order", data);
        }

        /// <summary>
        /// 【00041000】【00041100】【00041200】获取数据库中一条【数据】
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetOrder(DbBase db, string id)
        {
            string sql = @"select a.*
FROM dbo.u_order a
WHERE a.id=@id";
            return db.QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// 获取原预售单信息，并进行负数化
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetOutOrder(DbBase db, string id)
        {
            // Reads one header with its quantity and money totals negated, so znums 3 and spsums
            // 600 become -3 and -600. The cxsums, xjprice, zlsums and xssums columns come back
            // NULL. Code, descriptive fields and flags are copied unchanged.
            string sql = @"
select code,bill,selltype,d_type,depot_id,vipuser_id,set_date,-znums AS znums,-spsums AS spsums,-xpsums AS xpsums,
    -jcsums AS jcsums,-jpsums AS jpsums,-ssums AS ssums,NULL AS cxsums,NULL AS xjprice,NULL AS zlsums,NULL AS xssums,-fcalcsums AS fcalcsums,
    -vip_balance AS vip_balance,-vip_waysums AS vip_waysums,retail_class,retail_weather,retail_temperature,retail_receipt,retail_card,dk_use,-dk_centum AS dk_centum,
    by_emp_set
FROM dbo.u_order a
WHERE a.id = @id";
            return db.QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// 【预售调度】 预售单审核，通知客户,修改状态为已通知
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void EditNoticeCustomer(DbBase db,string id)
        {
            // Sets the notified flag that QueryDepotMain's filter "5" selects and its other state
            // filters exclude.
            db.Execute(@"UPDATE u_order SET by_notice_customer = 1 WHERE id = @id", new { id = id });
        }
        /*获取单据中的细码信息*/
        public DbArray GetOrderSub(DbBase db, string code)
        {
            // Unlike QuerySub, this inner-joins b_clothing, so a line with no product row is
            // dropped. It returns raw ids and stored amounts instead of display names.
            string sql = @"
SELECT a.states,a.boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,
	a.discount,a.s_price,a.fcalcprice,a.fssums,a.fcalcsums,a.back,a.vipcentum,a.vipdiscount,a.vips_price,
	a.salex_price,a.salediscount,a.sales_price,a.comment,a.cr_name,a.cr_date,b.styleid,
    a.emp_id,a.t_dis,a.t_price,a.t_sums,a.sc_discount,a.sc_price,a.sc_sums,a.cx_discount,a.cx_price,a.cx_sums,
    a.acc_price,a.acc_sums,a.pay_scale
FROM dbo.u_ordersub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code = @code";
            return db.Query(sql,new { code = code });
        }

        /*修改物理状态为3完成状态（退出）*/
        public void OutOrder(DbBase db, string id, DateTime date, string comment, string username)
        {
            // Marks the order as exited: states 3, review and approval flags set, both stamps
            // given the passed date and user, and a fixed comment text.
            db.Execute(@"UPDATE u_order SET states = 3,chk_sure = 1,chk_date = @date,chk_name = @username,sure = 1,sure_date = @date,sure_name = @username,comment = '预售退款' WHERE id = @id",
                new { id = id, date = date, username = username, comment = comment });
        }
        //额外处理余额
        public void AddBalance(DbBase db, object data)
        {
            // Inserts a member balance header from whatever columns the caller's object carries;
            // AddBalanceSub writes the detail rows to vip_balancesub.
            db.Insert("vip_balance", data);
        }
        //额外处理余额
        public void AddBalanceSub(DbBase db, object data)
        {
            db.Insert("vip_balancesub", data);
        }
        //额外处理积分
        public void AddCentum(DbBase db, object data)
        {
            // Inserts a points-change header as given; AddCentumSub writes its detail rows to
            // vip_jfchangesub.
            db.Insert("vip_jfchange", data);
        }
        //额外处理积分
        public void AddCentumSub(DbBase db, object data)
        {
            db.Insert("vip_jfchangesub", data);
        }

        /// <summary>
        /// Inserts a header as given, into the same table as addOrder.
        /// </summary>
        public void Add(DbBase db, object p)
        {
            db.Insert("u_order", p);
        }


        /// <summary>
        /// Returns the order's lines with nums, fcalcsums, vipcentum, sc_sums and acc_sums
        /// multiplied by -1, while unit prices and discounts keep their sign. A line of 2 with
        /// fcalcsums 300 comes back as -2 and -300. The column names match u_ordersub, the table
        /// AddSub inserts into.
        /// </summary>
        public DbArray OrderSingleOutIndentSub(DbBase db,string id)
        {
            string sql = @"
SELECT a.id,clothing_id,b.style_id,b.color_id,b.size_id,-1 * nums AS nums,
       a.j_cost,a.j_price,a.x_price,discount,s_price,fcalcprice,fssums,-1 * fcalcsums AS fcalcsums,back,
       -1 * vipcentum AS vipcentum,vipdiscount,comment,vips_price,emp_id,a.sc_discount,a.sc_price,
       -1 * a.sc_sums AS sc_sums,a.acc_price,-1*a.acc_sums as acc_sums
FROM dbo.u_ordersub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE code = @id";
            return db.Query(sql,new { id = id });
        }

        public void AddSub(DbBase db,object p)
        {
            db.Insert("u_ordersub", p);
        }

        /// <summary>
        /// Returns the order's employee totals with sums negated, so 250 becomes -250. AddEmp
        /// inserts into the same table.
        /// </summary>
        public DbArray OrderSingleOutIndentEmp(DbBase db,string id)
        {
            string sql = @"
SELECT emp_id,-1 * sums AS sums,comment
FROM dbo.u_orderemp
WHERE code = @id";
            return db.Query(sql, new { id = id });
        }

        public void AddEmp(DbBase db,object p)
        {
            db.Insert("u_orderemp", p);
        }


        /// <summary>
        /// Returns payment-method rows with sums and card_sums negated; the byfcalc, bycard and
        /// byfacc flags are copied unchanged.
        /// </summary>
        public DbArray OrderSingleOutIndentSkfs(DbBase db,string id)
        {
            string sql = @"
SELECT skfs_id,-1 * sums AS sums,comment,byfcalc,bycard,-1 * card_sums AS card_sums,byfacc
FROM dbo.u_orderskfs
WHERE code=@id";
            return db.Query(sql, new { id = id });
        }

        public void AddSkfs(DbBase db, object p)
        {
            db.Insert("u_orderskfs", p);
        }
        public DbObject GetRetailSummany(DbBase db, string id)
        {
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_ordersub where code=@id
             ",new{ id = id});
        }
        /// <summary>
        /// The code argument is matched against u_order.id, so callers pass the header id here.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            db.Update("u_order", data, new { id = code });
        }
        /// <summary>
        /// Updates u_order with any column set and condition object the caller supplies; the where
        /// object decides how many rows change.
        /// </summary>
        public void edit_status(DbBase db,object data,object where)
        {
            db.Update("u_order", data, where);
        }
        //【00030604】【00030903】修改是否生日未已送
        public void UpdateIsBirthDay(DbBase db, string id)
        {
            // Sets isbirthday to 1 and resets birthday_send to 0 on the order.
            db.Update("u_order", new
            {
                isbirthday = 1,
                birthday_send = 0
            },new { id = id});
        }
    }
}

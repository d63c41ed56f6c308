/*
 * Reads and writes order bills: headers in u_indent, style rows in u_indentstyle and item lines in
 * u_indentsub, with u_form_ref rows removed on delete. Each method runs one or a few statements
 * through a DbBase or DbFactory that the caller passes in. The class keeps no state, so
 * transactions and call order are up to the caller. The two list methods work in two stages: they
 * build a WHERE clause from the CloudParamEntity filters and the user type, page the matching bill
 * ids into a temp table with PageExecTempTable, then join that page back to the full bill with its
 * distribution and shipment totals. updatesummany reads its totals through GetSummany, and the
 * delete, confirm and check methods each act on the rows selected by a bill id.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
using BRARINO.Indent.DataAccess;
namespace BRARINO.Indent.DataAccess
{
    public class DAIndent
    {
        /// <summary>
        /// Expands the item lines of bill id into one row per item, carrying its style, color, size
        /// and brand attributes and its line totals, and returns a FROM fragment that callers put
        /// after their own select list. The sub CTE first links each line to its clothing row for
        /// the style, color and size ids. The joins are inner joins, so a line drops out when any
        /// of its clothing, style, color, size or brand lookups is missing.
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id, CloudParamEntity p)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Line totals are quantity times unit value: a line with nums 3 and x_price 120 gives
            // xpsums 360, and jhsums uses j_cost the same way. b.brand_id is matched against
            // b_looksub to get brand_name.
            sb.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_indentsub a,dbo.b_clothing b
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
    b.x_price AS style_xprice,
    a.comment AS bill_style_comment
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            sb.Execute(new { id = id });
            // The result begins with the keyword "from" and aliases the table as tb, so a caller
            // writes something like "select tb.* " + result.
            return "from "+sb.TableName+" as tb";
        }






        //单据明细
        public void delsub(DbBase db, string style_code)
        {
            // The same value is the style row's id in u_indentstyle and the style_code of its item
            // lines, so one parameter removes a style and every item under it in one batch.
            string sql = @"delete from u_indentstyle where id=@id;
delete from u_indentsub where style_code=@id;";
            db.Execute(sql, new { id = style_code });
        }

        //插入单据款
        public void insertstyle(DbBase db, object p)
        {
            db.Insert("u_indentstyle", p);
        }

        #region add edit del 函数
        public void insertsub(DbBase db, object p)
        {
            db.Insert("u_indentsub", p);
        }
         
        //插入
        public void add(DbBase db, object data)
        {
            db.Insert("u_indent", data);
        }

        //编辑
        public void edit(DbBase db, object data, string p)
        {
            db.Update("u_indent", data, new { id = p });
        }

        //删除
        public void del(DbBase db, string id)
        {
            // Style rows and item lines go before the header, and u_form_ref rows tied to the bill
            // by code go last. These are four separate Execute calls, so making them
            // all-or-nothing depends on a transaction opened by the caller.
            db.Execute("delete from u_indentstyle where code=@id", new { id = id });
            db.Execute("delete from u_indentsub where code=@id", new { id = id });
            db.Execute("delete from u_indent where id=@id", new { id = id });
            db.Execute("delete from u_form_ref where code=@id", new { id = id });
        }

        //批量删除
        public void batchdel(DbBase db, string id)
        {

            // id is a comma-separated list of bill ids. Both sides are wrapped in commas so
            // CHARINDEX matches whole entries only: for @id "A12,B3", ",A1," is not found in
            // ",A12,B3,", while a bare "A1" would match inside "A12". Entries with spaces after
            // the commas, such as "A12, B3", do not match.
            db.Execute("delete from u_indentstyle where charindex(','+code+',', ','+@id+',') > 0", new { id = id });
            db.Execute("delete from u_indentsub where charindex(','+code+',', ','+@id+',') > 0", new { id = id });
            db.Execute("delete from u_indent where charindex(','+id+',', ','+@id+',') > 0", new { id = id });
            db.Execute("delete from u_form_ref where charindex(','+code+',', ','+@id+',') > 0", new { id = id });
        }

        //查询总数
        public DataTable GetSummany(DbBase db, string code)
        {
            // Sums all item lines of the bill. SUM with no rows still returns one row of NULLs, so
            // updatesummany can always read Rows[0]. Example: lines of 2 × s_price 50 and 1 ×
            // s_price 80 give znums 3 and spsums 180.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indentsub where code=@code", new { @code = code });
        }

        //根据总数来更新实际零售额
        public void updatesummany(DbBase db, string code)
        {

            // Copies the five totals onto the u_indent columns of the same names. Call it after
            // item lines change so the header matches them. A bill with no lines gets the NULL
            // values as they come back.
            DataTable dt = this.GetSummany(db, code);
            var tobj = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };
            db.Update("u_indent", tobj, new { id = code });
        }

        //编辑明细
        public void editsub(DbBase db, object data, string p)
        {
            // The same data object updates the style row by id and every item line under it by
            // style_code, so the same field values reach both tables.
            db.Update("u_indentstyle", data, new { id = p });
            db.Update("u_indentsub", data, new { style_code = p });
        }

        #endregion

        #region 查询列表 进销存专用的
        //查询
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // The first stage selects only id, code and crdate. PageExecTempTable pages this query
            // in the order set by PrimaryKey, and the display columns are fetched in the second
            // stage.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"
SELECT a.id,a.code,a.crdate 
FROM dbo.u_indent a 
WHERE a.d_type = @d_type");

            // Each optional clause is added only when CheckParameter reports that the filter was
            // sent, so the bound values for absent filters are never referenced.
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_cr_user"))
            {
                sb.AppendLine("and a.cr_name = @filter_username");
            }

            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks which date column the inclusive BETWEEN range applies to: "0"
                // uses crdate, "1" uses chk_date and "2" uses sure_date. Any other value adds no
                // date clause.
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
            //增加模糊搜索
            if (p.CheckParameter("filter_search_text"))
            {
               
                //单据查询
                    sb.AppendLine(@"AND (
EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR a.code like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.cz_code like '%'+@filter_search_text+'%' 
OR a.selltype like '%'+@filter_search_text+'%')");
                
            }

            if (p.CheckParameter("filter_merchant"))
            {
                // GetMerchant returns a subquery tied to a.merchant_id, and the code wraps it in
                // EXISTS. The first argument is 1 because the filter was sent.
                sb.AppendFormat(" and exists({0})", p.GetMerchant(1, "a.merchant_id"));
            }
            // For Depart users, both the sending depot (setdepot_id) and the receiving depot
            // (depot_id) clauses are always added. The first argument is 1 when the matching
            // filter was sent and 0 otherwise, so neither branch leaves these users without the
            // depot clauses.
            if (p.UserType == EnumUserType.Depart) //部门用户,加场景条件查询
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
                else {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }

            }
        
            // For Custom users, three EXISTS clauses are always added. The byCheck flags choose 1
            // or 0 for each. a.depot_id is tested by both GetDepot and GetGetdpt.
            if (p.UserType == EnumUserType.Custom)  //客户用户
            {                
                //无部门查询权限的情况下 查询源部门或者目标部门是客户所属的单据
                if (p.byCheckDepot)
                {
                    sb.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
                }
                else {
                    sb.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
                if (p.byCheckSetdpt)
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.byCheckGetdpt)
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
      
            if (p.CheckParameter("filter_style"))
            {
                // Keeps bills that have at least one u_indentstyle row whose style passes
                // GetStyle. Inside the inner subquery the alias a means u_indentstyle, so
                // a.style_id is the style row's column. In the outer "code=a.id", a again means
                // the bill.
                sb.AppendFormat(" AND EXISTS(SELECT 1 FROM (SELECT code FROM dbo.u_indentstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }

           
            
          
            //////增加品牌查询权限判断
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // With system parameter P1002033 on, a bill passes in either of two cases. It has
                // a style row whose style's brand is selected (selection = 1) for @user_id in
                // plat_user_brand. Or it is a bill of this type with states 0 and no style rows at
                // all, which keeps new empty bills visible.
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indentstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_indent AS s1 (NOLOCK)
	    LEFT JOIN u_indentstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.d_type = @d_type AND s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }


            // The page of ids goes into pt.MainTempTable. The second stage reads that table and
            // orders by its sys_row_number to keep the paging order.
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // filter_username is bound to the current p.UserName and user_id to p.User_Id. Values
            // for filters that were not sent are still passed but not referenced.
            db.PageExecTempTable(pt, new { filter_d_type = p.Get("filter_d_type").ToInt32(), filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value ,filter_username=p.UserName, user_id = p.User_Id});
            StringBuilder sbend = new StringBuilder();
            // Joins each paged id back to the full bill and both depots. These are inner joins, so
            // a bill whose depot row is missing drops out. d sums quota_nums per indent_id, and
            // phcynums = znums − xqph_nums: 100 ordered and 60 distributed gives 40. e groups
            // u_quota rows by cz_id for the distributed and shipped amounts, and fhcynums = znums
            // − fhnums. Without a matching d or e row, those differences are NULL.
            sbend.AppendLine(string.Format(@"
SELECT f.xqph_nums AS phnums,d.xqph_nums AS sj_phnums,
       e.phxpsums,e.phspsums,(a.znums - d.xqph_nums) AS phcynums,
       e.fhnums as fhnums,e.fxpsums,e.fspsums,(a.znums-e.fhnums) AS fhcynums,
       b.depotid AS setdepotid ,b.s_name AS setdepot_name ,c.depotid AS depotid ,c.s_name AS depot_name,a.*
FROM {0} AS tb2
LEFT JOIN dbo.u_indent AS a on tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN (
	SELECT k1.indent_id,SUM(k1.quota_nums) AS xqph_nums
	FROM dbo.view_quotaref_ovnums AS k1
    WHERE ISNULL(k1.indent_id, '')!=''
	GROUP BY k1.indent_id
) AS d ON a.id = d.indent_id
LEFT JOIN (
    SELECT a.cz_id,SUM(a.xpsums) AS phxpsums,SUM(a.spsums) AS phspsums,SUM(b.phfc_nums) AS fhnums,SUM(c.xpsums) AS fxpsums,SUM(c.spsums) AS fspsums
    FROM u_quota a
    INNER JOIN u_form_refsub b ON b.code = a.id
    LEFT JOIN dbo.u_sell c ON a.id=c.cz_id
    GROUP BY a.cz_id
) AS e ON e.cz_id = a.id
LEFT JOIN u_form_refsub AS f ON f.code = a.id
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            // No parameters are passed because the only input is the temp-table name, which
            // string.Format has already written into the SQL.
            pt.Data = db.Query(sbend.ToString(), null);
            return pt;
        }

        //判断部门是否为门店
        public bool existsSetdptForStore(DbBase db, object where)
        {
            // where must supply a depot_id value. The result is true only when that depot exists
            // and its d_type is one of the listed codes.
            string sql = @"SELECT id FROM b_depot WHERE d_type IN(0,1,80,81,90,91) and id = @depot_id";
            return db.ExistsSql(sql, where);
        }

        //商家用户 查询列表
        public DbPageTable queryMerchant(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"SELECT a.id,a.code,a.crdate FROM dbo.u_indent a 
left join b_depot d1 on a.depot_id = d1.id 
left join b_depot d2 on a.setdepot_id = d2.id
WHERE a.d_type = @d_type");

            // For menus 3001001 and 3001002, bills are kept when the receiving depot d1 sits under
            // @parent_id and the sending depot d2 under a different parent, and only the
            // receiving-depot clause is added. Other menus require both depots under @parent_id
            // and add both depot clauses. A NULL parentid fails these comparisons, so the left
            // joins act as filters here.
            if (p.MenuId == 3001001 || p.MenuId == 3001002)
            {
                sb.AppendLine(" and d1.parentid<>d2.parentid and d1.parentid= @parent_id");

                if (p.byCheckGetdpt)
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
                sb.AppendLine(" and d1.parentid = d2.parentid and d1.parentid = @parent_id");
                
                if (p.byCheckSetdpt)
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.byCheckGetdpt)
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            if (p.CheckParameter("filter_states"))
            {
                sb.AppendLine("and a.states=@filter_states");
            }

            if (p.CheckParameter("filter_cr_user"))
            {
                sb.AppendLine("and a.cr_name = @filter_username");
            }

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
            //增加模糊搜索
            if (p.CheckParameter("filter_search_text"))
            {

                //单据查询
                sb.AppendLine(@"AND (
EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.depotid LIKE '%'+@filter_search_text+'%')
OR EXISTS(SELECT TOP 1 1 FROM b_depot AS k1 WHERE k1.id = a.depot_id AND k1.s_name LIKE '%'+@filter_search_text+'%')
OR a.code like '%'+@filter_search_text+'%'
OR a.comment like '%'+@filter_search_text+'%' 
OR a.bill like '%'+@filter_search_text+'%' 
OR a.cz_code like '%'+@filter_search_text+'%' 
OR a.selltype like '%'+@filter_search_text+'%')");

            }
         

            if (p.CheckParameter("filter_style"))
            {
                sb.AppendFormat(" AND EXISTS(SELECT 1 FROM (SELECT code FROM dbo.u_indentstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            
            //增加品牌查询权限判断
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_indentstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT s1.id AS code
	    FROM dbo.u_indent AS s1 (NOLOCK)
	    LEFT JOIN u_indentstyle AS s2 (NOLOCK) ON s2.code = s1.id
	    WHERE s1.d_type = @d_type AND s1.states = 0 AND ISNULL(s2.id,'') = '' 
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pt.Sql = sb.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // Matches the binding in query, plus parent_id from p.Parent_Id for the parent
            // comparisons above.
            db.PageExecTempTable(pt, new { filter_d_type = p.Get("filter_d_type").ToInt32(), filter_states = p.Get("filter_states").ToInt32(), filter_begdate = p.Get("filter_begdate").Value, filter_enddate = p.Get("filter_enddate").Value, filter_search_text = p.Get("filter_search_text").Value, filter_username = p.UserName,parent_id=p.Parent_Id, user_id = p.User_Id });
            StringBuilder sbend = new StringBuilder();
            // Uses the same second-stage joins as query, except the quota sum is named sj_phnums
            // and feeds phcynums. a.* comes first in the select list.
            sbend.AppendLine(string.Format(@"
SELECT a.*,
       f.xqph_nums AS phnums,d.sj_phnums AS sj_phnums,
       e.phxpsums,e.phspsums,(a.znums-d.sj_phnums) AS phcynums,
       e.fhnums AS fhnums,e.fxpsums,e.fspsums,(a.znums-e.fhnums) AS fhcynums,
       b.depotid AS setdepotid,b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name
FROM {0} AS tb2
LEFT JOIN dbo.u_indent AS a on tb2.id = a.id
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_depot AS c ON a.depot_id = c.id
LEFT JOIN (
	SELECT k1.indent_id,SUM(k1.quota_nums) AS sj_phnums
	FROM dbo.view_quotaref_ovnums AS k1
    WHERE ISNULL(k1.indent_id, '')!=''
	GROUP BY k1.indent_id
) AS d ON a.id = d.indent_id
LEFT JOIN (
    SELECT a.cz_id,SUM(a.xpsums) AS phxpsums,SUM(a.spsums) AS phspsums,
           SUM(b.phfc_nums) AS fhnums,SUM(c.xpsums) AS fxpsums,SUM(c.spsums) AS fspsums
    FROM u_quota a
    INNER JOIN u_form_refsub b ON b.code = a.id
    LEFT JOIN dbo.u_sell c ON a.id=c.cz_id
    GROUP BY a.cz_id
) AS e ON e.cz_id = a.id
LEFT JOIN u_form_refsub AS f ON f.code = a.id
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            pt.Data = db.Query(sbend.ToString(), null);
            return pt;
        }
        #endregion

        #region Befor

        //查询款集合
        public DbArray querystyle2(DbBase db, string id)
        {
            // Returns the bill's style rows with their style code and name, ordered by boxid and
            // then style code. querystyle runs the same SQL but returns a DataTable.
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_indentstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            return db.Query(sql, new { id = id });
        }

        public DataTable querystyle(DbBase db, string id)
        {
            string sql = @"SELECT   a.* ,
                                    b.styleid ,
                                    b.s_name
                            FROM    dbo.u_indentstyle a
                                    INNER JOIN dbo.b_style b ON a.style_id = b.id
                            WHERE   a.code = @id
                            ORDER BY a.boxid ,b.styleid";
            return db.QueryTable(sql, new { id = id });
        }
        //查询单据明细集合
        public DataTable querysub(DbBase db, string style_code)
        {
            // Returns the item code and quantity for each line under one style row. Lines whose
            // clothing row is missing are left out by the inner join.
            string sql = @"SELECT   a.style_code ,b.clothingid,
                                    --b.color_id ,
                                    --b.size_id ,
                                    a.nums
                            FROM    dbo.u_indentsub a,b_clothing b 
                            WHERE   a.style_code = @style_code and a.clothing_id=b.id;";
           
            return db.QueryTable(sql,new { style_code = style_code });
        }
        #endregion

        #region 单据确认相关

        //更新明细已确认数量
        public void updateIndentsubYNums(DbBase db, string id)
        {
            // Marks every line of the bill as fully confirmed by copying nums into y_nums.
            string sql = @"update u_indentsub set y_nums = nums where code = @id";
            db.Execute(sql, new { id = id });
        }

        //检测订货单是否存在款式
        public void check_chksure(DbBase db, string id)
        {
            // Throws ResultException, whose message says review is not allowed without entered
            // detail lines, when no line of the bill has a nonzero quantity. A bill whose lines
            // are all zero counts as empty.
            if (!db.ExistsSql("select top 1 1 from u_indentsub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        //检查是否已经审核
        public DbObject check_status(DbBase db, string id)
        {
            // Returns only the bill's id, chk_sure and sure values. The caller decides what states
            // allow.
            string sql = @"select id,chk_sure,sure from u_indent where id=@id";

            return db.Single(sql, new { id = id });
        }

        #endregion


        #region 订货单添加发货单时候 查询订货单信息
        public DbObject getIndent(DbFactory db, string id)
        {
            // Reads the whole header row of one bill through a DbFactory instead of a DbBase.
            return db.QueryItem("select * from u_indent where id = @id", new { id = id });
        }

        #endregion


        #region 检测订货单是否禁止发货
        /// <summary>
        /// 检测订货单是否禁止发货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray CheckHasFHStyle(DbFactory db, string code,string depot_id,string tablename)
        {
            // tablename is inserted with string.Format and must have code, clothing_id and nums
            // columns. Each nonzero line whose style is listed in u_fh_fhstyle comes back as a
            // row, but only when depot_id appears anywhere in u_fh_fhdpt. That depot test does not
            // involve the line. An empty result means nothing blocks shipping, and every row
            // repeats the depot's code and name.
            string sql = string.Format(@"
SELECT 
E.depotid,e.s_name AS depotname,c.styleid
FROM {0} A
LEFT JOIN B_CLOTHING c ON a.clothing_id=c.id
LEFT JOIN B_STYLE d ON c.style_id=d.id
LEFT JOIN B_DEPOT e ON e.id=@depot_id
WHERE ISNULL(a.nums,0)!=0
AND A.CODE=@code
AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa WHERE aa.style_id=d.id)
AND EXISTS(SELECT 1 FROM u_fh_fhdpt aa where aa.depot_id=@depot_id)
;", tablename);
            return db.Query(sql, new { code = code, depot_id = depot_id });
        }
        #endregion
        public void edit_status(DbBase db, object data, object where)
        {
            // The caller supplies both the new values and the where object, so any set of u_indent
            // rows can be updated.
            db.Update("u_indent", data, where);
        }

        //审核是否允许反审核
        public bool CheckQuotaUse(DbBase db, string id)
        {
            // Returns true when at least one u_quota row has cz_id equal to this bill.
            return db.ExistsSql("SELECT 1 FROM dbo.u_quota a WHERE a.cz_id=@id", new { id = id });
        }
 
        /// <summary>
        /// 删除订货单中数量为0的明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteIndentSubByNumsInZero(DbBase db, string id)
        {
            // The order matters. Zero-quantity lines are deleted first, then the bill's style rows
            // with no remaining lines, so a style whose lines were all zero goes too. In the
            // reverse order, those style rows would stay. Style rows that never had lines are
            // removed as well.
            db.Execute(@"--删除数量为0的明细
DELETE a FROM u_indentsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_indentstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_indentsub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id", new { id = id });
        }
    }
}

/*
 * Reads and writes u_sell bills with their u_sellstyle style rows and u_sellstyle-linked u_sellsub
 * lines: paged listing, single reads, totals, price edits, status checks and deletion, each as SQL
 * run through the DbBase passed into the method. The class holds no state; every method takes its
 * connection and keys as arguments. query and query2 build their WHERE clauses by appending
 * fragments chosen by CloudParamEntity filters, then bind a fixed anonymous parameter object, so a
 * fragment may only use parameter names that object carries. del and batchdel run their statements
 * in an order that lets the early ones still read the bill's cz_id from u_sell before the header
 * row goes.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace BRARINO.Quota.DataAccess
{
    public class DASell
    {
        /// <summary>
        /// Runs in two passes. The filtered SQL built here goes to PageExecTempTable. A second
        /// query then joins the table named by pt.MainTempTable back to u_sell to add the full row,
        /// the WMS state name and the received-quantity columns, keeping page order through
        /// sys_row_number. Bills with a nonzero byselljh are never listed.
        /// </summary>
        public DbPageTable query(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT a.id,a.code,a.crdate,b.depotid AS setdepotid,
       b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_sell AS a 
LEFT JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
LEFT JOIN dbo.b_depot AS c ON a.depot_id = c.id
WHERE ISNULL(a.byselljh,0) = 0");
            if (p.CheckParameter("filter_states"))
            {
                s.AppendLine("and a.states=@filter_states");
            }
            // filter_date picks the column the begin/end range applies to: "0" is crdate, "1"
            // chk_date and "2" sure_date. Any other value adds no date clause even though the
            // filter is present. BETWEEN includes both ends.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // For menu id 3001009 only, both depots must share a parentid equal to the caller's
            // Parent_Id; a NULL parentid on either side drops the row.
            if (p.MenuId == 3001009)
            {
                s.AppendLine(" and b.parentid = c.parentid and b.parentid = @parentid");
            }
            // An exists clause on the setting depot is appended in both branches; only the first
            // argument to GetSetdpt differs, 1 with the filter present and 0 without it. The
            // receiving-depot clause below follows the same pattern.
            if (p.CheckParameter("filter_setdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
            }
            else
            {
                s.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
            }
            if (p.CheckParameter("filter_getdpt"))
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
            }
            else
            {
                s.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
            }
            // The bound value is the caller's own UserName rather than a value taken from the
            // filter, so this keeps only bills whose cr_name is the caller.
            if (p.CheckParameter("filter_cr_user"))
            {
                s.AppendLine("and a.cr_name = @filter_username");
            }
            // Inside the derived table, alias a is u_sellstyle, so the GetStyle fragment tests
            // u_sellstyle.style_id. The outer code=a.id refers to the outer u_sell row, so a bill
            // matches when any of its style rows passes the style filter.
            if (p.CheckParameter("filter_style"))
            {
                s.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_sellstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1,"a.style_id"));
            }
            // Blank or whitespace text adds nothing. With filter_search_code present, the text
            // must equal code, cz_code or bill exactly. Otherwise it is matched as a substring
            // against depot codes and names, code, comment, cz_code, bill and selltype.
            if (p.CheckParameter("filter_search_text"))
            {
                string searchText = p.Get("filter_search_text").Value;
                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    if (p.CheckParameter("filter_search_code"))
                    {
                        s.AppendLine(" and (a.code=@filter_search_text or a.cz_code = @filter_search_text or a.bill = @filter_search_text)");
                    }
                    else
                    {
                        s.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or 
a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
                    }
                }
            }

            // With system parameter P1002033 on, a bill is kept if one of its style rows has a
            // style whose brand the user has selected in plat_user_brand. A bill with states 0 and
            // no style rows at all also passes, whatever the brand.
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

            // Every parameter a fragment may reference is bound here, whichever fragments were
            // appended. The "crdate desc,code" value is an ordering list, newest first with code
            // breaking ties.
            pt.Sql = s.ToString();
            pt.PrimaryKey = "crdate desc,code";
            db.PageExecTempTable(pt,
                                new
                                {
                                    filter_d_type = p.Get("filter_d_type").ToInt32(),
                                    filter_states = p.Get("filter_states").ToInt32(),
                                    filter_begdate = p.Get("filter_begdate").Value,
                                    filter_enddate = p.Get("filter_enddate").Value,
                                    filter_search_text = p.Get("filter_search_text").Value,
                                    filter_username = p.UserName,
                                    parentid = p.Parent_Id,
                                    user_id = p.User_Id
                                });
            // shnums is NULL until get_sure is positive. It is then the bill's summed d_nums from
            // u_tmtake, falling back to znums when that sum is 0 or absent. sfcynums is znums
            // minus shnums, with NULLs as 0. Example: znums 50 and fcfs_nums 30 give 30 and 20;
            // with no u_tmtake rows they give 50 and 0; with get_sure 0 they give NULL and 50.
            StringBuilder sqlbuilder = new StringBuilder();
            sqlbuilder.AppendLine(string.Format(@"
SELECT a.*,tb2.setdepotid,tb2.setdepot_name,tb2.depotid,tb2.depot_name,f.wms_name,
      (CASE WHEN ISNULL(get_sure,0) > 0 THEN CASE WHEN ISNULL(f1.fcfs_nums,0) != 0 THEN f1.fcfs_nums ELSE a.znums END ELSE NULL END) as shnums,
      ISNULL(a.znums,0) - ISNULL((CASE WHEN ISNULL(get_sure,0) > 0 THEN CASE WHEN ISNULL(f1.fcfs_nums,0) != 0 THEN f1.fcfs_nums ELSE a.znums END ELSE NULL END),0) AS sfcynums
FROM {0} AS tb2
LEFT JOIN dbo.u_sell AS a on tb2.id = a.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN (
   SELECT t1.code,SUM(d_nums) AS fcfs_nums 
   FROM u_tmtake t1 
   GROUP BY code
) AS f1 ON a.id = f1.code
ORDER BY tb2.sys_row_number", pt.MainTempTable));
            // pt.Data receives the joined rows in page order, and the same pt object is returned.
            pt.Data = db.Query(sqlbuilder.ToString());
            return pt;
        }
        public void updateItem(DbBase db, object data, object where)
        {
            db.Update("u_sell", data, where);
        }

        /// <summary>
        /// The where object must carry discount, s_price and id. The u_sellsub line with that id
        /// gets the new values first. The u_sellstyle row the line points to through style_code
        /// then gets the same values, so the style row shows the last edited line's price.
        /// </summary>
        public void editfhSellsubPrice(DbBase db, object where)
        {
            string sql = @"update u_sellsub set discount=@discount,s_price = @s_price where id = @id;
update a set a.discount=@discount,a.s_price = @s_price 
from u_sellstyle a,u_sellsub b
where a.id = b.style_code and b.id = @id;";
            db.Execute(sql, where);
        }

        /// <summary>
        /// Returns one row per style of the bill, with nums summed across colours and sizes. Prices
        /// are MAX over the style's lines, so lines with differing prices report the highest. The
        /// log_ columns hold the same values as x_price, discount and s_price. Lines whose clothing
        /// or style row is missing group under a NULL style.
        /// </summary>
        public DbArray getSellSub(DbBase db, string id)
        {
            string sql = @"select b.style_id AS id,a.code,c.styleid,
	c.s_name AS style_name,c.helpid AS helpid,max(c.st_sup_stycode) as st_sup_stycode,
	SUM(a.nums) AS nums,
	MAX(a.x_price) AS log_x_price,MAX(a.discount) AS log_discount,MAX(a.s_price) AS log_s_price,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price
from u_sellsub a
left join b_clothing b on a.clothing_id = b.id
left join b_style c on b.style_id = c.id
WHERE a.code = @id
GROUP BY b.style_id,a.code,c.styleid,c.s_name,c.helpid
ORDER BY c.styleid";
            return db.Query(sql, new { id = id });
        }

        public DbObject getMerchantAccount(DbBase db, string merchant_id)
        {
            return db.QueryItem(@"select * from dbo.func_get_merchant_account(@id)", new { id = merchant_id });
        }

        /// <summary>
        /// Uses an inner join, so a bill whose depot_id has no b_depot row returns nothing.
        /// parentid is the receiving depot's.
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select a.*,b.parentid from u_sell a,b_depot b where a.id = @id and a.depot_id = b.id", new { id = id });
        }

        /// <summary>
        /// Unlike query, this lists only bills with sure &gt; 0, in a single paged query. Both
        /// depots are inner-joined, so a bill missing either depot drops out. The states filter
        /// tests fh_states, with NULL as 0.
        /// </summary>
        public DbPageTable query2(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,
(CASE WHEN ISNULL(get_sure,0) > 0 THEN 
    CASE WHEN ISNULL(f1.fcfs_nums,0) != 0 
          THEN f1.fcfs_nums ELSE a.znums 
    END ELSE NULL
END) as shnums,
ISNULL(a.znums,0)-ISNULL((CASE WHEN ISNULL(get_sure,0) > 0 THEN 
    CASE WHEN ISNULL(f1.fcfs_nums,0) != 0 
          THEN f1.fcfs_nums ELSE a.znums 
    END ELSE NULL
END),0) AS sfcynums
FROM dbo.u_sell a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN (select t1.code,SUM(d_nums) AS fcfs_nums from u_tmtake t1 GROUP BY code) AS f1 ON a.id = f1.code
WHERE  a.sure > 0 --and a.setmerchant_id<>a.merchant_id");
            if (p.CheckParameter("filter_states"))
            {
                s.AppendLine("and isnull(a.fh_states,0)=@filter_states");
            }
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    s.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    s.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    s.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // The substring search is added whenever the filter exists, without the blank-text
            // check or the exact-code option that query has.
            if (p.CheckParameter("filter_search_text"))
            {
                s.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' or b.s_name like '%'+@filter_search_text+'%' or 
a.code like '%'+@filter_search_text+'%'
or c.depotid like '%'+@filter_search_text+'%' 
or c.s_name like '%'+@filter_search_text+'%' 
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%' 
or a.selltype like '%'+@filter_search_text+'%')");
            }
            if (p.CheckParameter("filter_merchant"))
            {
                s.AppendFormat(" and exists({0})", p.GetMerchant(1, "a.merchant_id"));
            }

            // Merchant users get setting- and receiving-depot clauses. Depot users get a
            // receiving-depot clause through GetDepot. Any other user type gets no depot clause.
            if (p.UserType == EnumUserType.Merchant)
            {
                if (p.CheckParameter("filter_setdpt"))
                {
                    s.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    s.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                if (p.CheckParameter("filter_getdpt"))
                {
                    s.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else
                {
                    s.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id"));
                }
            }
            if (p.UserType == EnumUserType.Depot)
            {
                if (p.CheckParameter("filter_depot"))
                {
                    s.AppendFormat(" and exists({0})", p.GetDepot(1, "a.depot_id"));
                }
                else
                {
                    s.AppendFormat(" and exists({0})", p.GetDepot(0, "a.depot_id"));
                }
            }
            if (p.CheckParameter("filter_style"))
            {
                s.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.u_sellstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            pt.Sql = s.ToString();
            pt.PrimaryKey = "crdate desc,code";
            // Only the four parameters used by the fragments above are bound; the merchant, depot
            // and style fragments come back from CloudParamEntity as SQL text.
            return db.PageQuery(pt,
                                new
                                {
                                    filter_states = p.Get("filter_states").ToInt32(),
                                    filter_begdate = p.Get("filter_begdate").Value,
                                    filter_enddate = p.Get("filter_enddate").Value,
                                    filter_search_text = p.Get("filter_search_text").Value
                                });
        }

        #region 更新零售价 update_u_finan_price
        /// <summary>
        /// Copies x_price, s_price and discount from this bill's u_finan_price rows for the given
        /// cz_id. Lines are matched through their clothing's style; style rows are matched by
        /// style_id. Lines and style rows with no matching u_finan_price style keep their prices.
        /// </summary>
        public void update_u_finan_price(DbBase db, string cz_id, string id)
        {
            string sql = @"UPDATE a
SET a.x_price = c.x_price,
	a.s_price = c.s_price,
	a.discount = c.discount
FROM u_sellsub a,dbo.b_clothing b,u_finan_price c
WHERE a.clothing_id = b.id AND b.style_id = c.style_id
	AND a.code = @code AND a.code = c.code AND c.cz_id = @cz_id;

update a
SET a.x_price = b.x_price,
	a.s_price = b.s_price,
	a.discount = b.discount
from u_sellstyle a,u_finan_price b
where a.code = b.code and a.style_id = b.style_id
    and a.code = @code and b.cz_id = @cz_id;
";
            db.Execute(sql, new { cz_id = cz_id, code = id });
        }
        #endregion

        #region 创建临时表

        /// <summary>
        /// Fills a temp table with the u_selljhsub lines of the given code, joined to style,
        /// colour, size and brand, plus per-line totals such as xpsums = nums*x_price (3 at 100
        /// gives 300). The inner joins drop lines whose style, colour, size or brand row is
        /// missing. Returns a FROM clause over tb.TableName, aliased tb, for the caller to select
        /// from.
        /// </summary>
        public string insertCrossSubdata2(DbBase db, string id)
        {
            var tb = new SqlBuilderEntity(db);
            tb.AppendLine(@"WITH sub AS 
(
	SELECT a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id
	FROM u_selljhsub a,dbo.b_clothing b
	WHERE a.code=@id and a.clothing_id=b.id
	) 
SELECT b.styleid,b.s_name AS style_name,b.helpid AS style_help,
	c.colorid,c.colorname AS color_name,d.sizeid,d.showorder AS size_order,
    a.rptsize_id,
	a.nums,a.j_price,a.x_price,a.s_price,a.discount,
	a.nums*a.x_price AS xpsums,a.nums*a.s_price AS spsums,a.j_cost,a.nums * a.j_cost jhsums,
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
    b.x_price as style_xprice
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            // The table is filled here, so it exists before the caller uses the returned clause.
            tb.Execute(new { id = id });
            return "from " + tb.TableName + " as tb"; 
        }
        #endregion

        public void add(DbBase db, object data)
        {
            db.Insert("u_sell", data);
        }

        public void edit(DbBase db, object data, string p)
        {
            db.Update("u_sell", data, new { id = p });
        }

        /// <summary>
        /// The two u_form_ref statements find their row through the bill's cz_id read from u_sell,
        /// so they must run before u_sell is deleted. The count drops by one, and the row is
        /// removed once it reaches 0 or below: refcount 1 becomes 0 and is deleted, while 3 becomes
        /// 2 and stays. With no u_form_ref row the comparison is NULL and nothing is deleted.
        /// </summary>
        public void del(DbBase db, string id,int reftype)
        {
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_sell WHERE id=@id) and reftype=@reftype", new { id = id, reftype = reftype });
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_sell WHERE id=@id) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_sell WHERE id=@id) and reftype=@reftype
END", new { id = id, reftype = reftype });
            // Style rows, lines and u_sellpick rows are keyed by the bill id itself, not through
            // u_sell, so their order relative to each other does not affect what they match.
            db.Execute("delete from u_sellstyle where code=@id", new { id = id });
            db.Execute("delete from u_sellsub where code=@id", new { id = id });
            db.Execute("delete from u_sell where id=@id", new { id = id });

            //删除拣货单明细
            db.Execute("delete from u_sellpick where code=@id", new { id = id });
        }

        /// <summary>
        /// A comma-separated list such as "'a1', 'b2'" is split, and each piece is trimmed of
        /// spaces and single quotes and handled by a recursive call. Empty pieces are skipped, so
        /// "a1,,b2" gives two ids. Ids earlier in the list are already processed if a later one
        /// throws, and a null id throws on Contains.
        /// </summary>
        public void batchdel(DbBase db, string id, int reftype)
        {
            if (id.Contains(","))
            {
                foreach (string one in id.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    batchdel(db, one.Trim().Trim('\''), reftype);
                }
                return;
            }
            // Same order of steps as del, one id of the list at a time.
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)-1 WHERE code=(SELECT cz_id FROM dbo.u_sell WHERE id in (@id)) and reftype=@reftype", new { id = id, reftype = reftype });
            db.Execute(@"IF(SELECT refcount FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_sell WHERE id in (@id)) and reftype=@reftype)<=0
BEGIN
	DELETE FROM u_form_ref WHERE code=(SELECT cz_id FROM dbo.u_sell WHERE id in (@id)) and reftype=@reftype
END", new { id = id, reftype = reftype });
            db.Execute("delete from u_sellstyle where code in (@id)", new { id = id });
            db.Execute("delete from u_sellsub where code in (@id)", new { id = id });
            db.Execute("delete from u_sell where id in (@id)", new { id = id });

            //删除拣货单明细
            db.Execute("delete from u_sellpick where code in (@id)", new { id = id });
        }

        /// <summary>
        /// True when any u_selljhcode row references this bill through cz_id.
        /// </summary>
        public bool checkSelljh(DbBase db, string id)
        {
            string sql = @"select id from u_selljhcode a where a.cz_id = @id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// 检查是否可以删除出货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void checkSellDelete(DbBase db, string id)
        {
            // Throws ResultException when a u_selljhcode row has this bill as cz_id. It returns
            // normally otherwise, including when no bill with that id exists.
            string sql = @"SELECT a.id
FROM u_sell a
WHERE a.id = @id and EXISTS(SELECT 1 FROM dbo.u_selljhcode t1 WHERE a.id = t1.cz_id)";
            bool ret = db.ExistsSql(sql, new { id = id });
            if (ret)
            {
                throw new ResultException("单据已被合并生成捡货单，不允许此操作！");
            }
        }

        /// <summary>
        /// 检查是否可以删除出货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void checkBatchSellDelete(DbBase db, string id)
        {
            // Splits a comma list the same way batchdel does and checks each id. The first id that
            // fails throws, and the ids after it are not checked.
            if (id.Contains(","))
            {
                foreach (string one in id.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    checkBatchSellDelete(db, one.Trim().Trim('\''));
                }
                return;
            }
            string sql = @"SELECT a.id
FROM u_sell a
WHERE a.id in (@id) and EXISTS(SELECT 1 FROM dbo.u_selljhcode t1 WHERE a.id = t1.cz_id)";
            bool ret = db.ExistsSql(sql, new { id = id });
            if (ret)
            {
                throw new ResultException("单据已被合并生成捡货单，不允许此操作！");
            }
        }

        /// <summary>
        /// Totals the bill's lines: the quantity, and the quantity times each price. An aggregate
        /// without GROUP BY always yields one row, so a bill with no lines gives a row of NULLs
        /// rather than no row.
        /// </summary>
        public DataTable GetSummany(DbBase db, string code)
        {
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_sellsub where code=@code",
                                    new { code = code });
        }

        public void updatesummany(DbBase db, string code)
        {
            // Rows[0] always exists because of that single-row result. For a bill with no lines,
            // each total passed to the update is DBNull.
            DataTable tb = GetSummany(db, code);
            var data = new
            {
                znums = tb.Rows[0]["znums"],
                spsums = tb.Rows[0]["spsums"],
                jcsums = tb.Rows[0]["jcsums"],
                xpsums = tb.Rows[0]["xpsums"],
                jpsums = tb.Rows[0]["jpsums"]
            };
            db.Update("u_sell", data, new { id = code });
        }


        /// <summary>
        /// Removes one u_sellstyle row by its id, then every line whose style_code points to it.
        /// </summary>
        public void delsub(DbBase db, string style_code)
        {
            string sql = @"delete from u_sellstyle where id=@id;
delete from u_sellsub where style_code=@id;";
            db.Execute(sql, new { id = style_code });
        }

        /// <summary>
        /// Deletes this bill's label rows from tm_formlist in the database named
        /// CloudHelper.BaseDB() plus "_Label". The clothing ids come from the style of the
        /// u_sellstyle row whose id is style_code, so this must run before delsub removes that row,
        /// or it matches nothing.
        /// </summary>
        public void delformlist(DbBase db, string style_code, string code)
        {
            string sql = string.Format("DELETE FROM {0} WHERE code=@code AND clothing_id IN(SELECT b.id FROM dbo.u_sellstyle a,dbo.b_clothing b WHERE a.style_id=b.style_id AND a.id=@id)", CloudHelper.BaseDB() + "_Label.dbo.tm_formlist");
            db.Execute(sql, new { id = style_code, code = code });
        }
        /// <summary>
        /// The same data object updates the style row by id and all its lines by style_code, so
        /// every property it carries must be a column of both tables.
        /// </summary>
        public void editsub(DbBase db, object data, string p)
        {
            db.Update("u_sellstyle", data, new { id = p });
            db.Update("u_sellsub", data, new { style_code = p });
        }

        #region 审核
        /// <summary>
        /// Passes only if the bill has at least one line with nonzero nums; a bill whose lines are
        /// all 0 is refused just like one with no lines.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!db.ExistsSql("select top 1 1 from u_sellsub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        public DbObject check_status(DbBase db, string id)
        {
            // pick_states is -1 when the bill has no u_sellpick row.
            string sql = @"select a.id,a.chk_sure,a.sure,a.getchk_sure,a.get_sure,isnull(b.states,-1) AS pick_states,
	a.znums,a.spsums,a.cz_id,a.byref,
    a.bypick
FROM u_sell a
LEFT JOIN u_sellpick b ON a.id=b.code
where a.id=@id";
            return db.QueryItem(sql, new { id = id });
        }

        public void edit_status(DbBase db, object data, object where)
        {
            db.Update("u_sell", data, where);
        }
        #endregion

        #region 款式明细
        /// <summary>
        /// Style rows with no b_style match are left out by the inner join. The rest are ordered by
        /// box, then style code.
        /// </summary>
        public DataTable querystyle(DbBase db, string id)
        {
            string sql = @"SELECT a.*,b.styleid,b.s_name
FROM dbo.u_sellstyle a
INNER JOIN dbo.b_style b ON a.style_id=b.id
WHERE a.code = @id
ORDER BY a.boxid,b.styleid";
            return db.QueryTable(sql, new { id = id });
        }

        public DataTable querysub(DbBase db, string style_code)
        {
            string sql = @"SELECT a.style_code,b.clothingid,a.nums --,b.color_id,b.size_id,a.nums
FROM dbo.u_sellsub  a,b_clothing b
WHERE a.style_code=@style_code and a.clothing_id=b.id;";
            return db.QueryTable(sql, new { style_code = style_code });
        }

        /// <summary>
        /// Returns one row per style, colour and size of the bill, with nums summed. clothingid is
        /// the style, colour and size codes joined together. Rows sort by style code, colour code,
        /// then size display order.
        /// </summary>
        public DbArray getsubList(DbBase db, string id)
        {
            string sql = @"SELECT  MAX(b.styleid+c.colorid+d.sizeid) AS clothingid,a.style_id,a.color_id,a.size_id,
	MAX(b.styleid) AS styleid,MAX(b.s_name) AS s_name,
	MAX(c.colorid) AS colorid,MAX(c.colorname) AS color_name,
	MAX(d.sizeid) AS sizeid,SUM(a.nums) AS nums,
	MAX(b.x_price) AS x_price,max(b.image_url) as image_url
FROM dbo.u_sellsub a,dbo.b_style b,dbo.b_color c,dbo.b_size d
WHERE a.code=@code
	AND a.style_id=b.id 
	AND a.color_id=c.id 
	AND a.size_id=d.id
GROUP BY a.style_id,a.color_id,a.size_id
ORDER BY MAX(b.styleid),MAX(c.colorid),MAX(d.showorder),MAX(d.sizeid);";
            return db.Query(sql, new { code = id });
        }
        #endregion

        #region 提示发货数量
        public void editGetStates(DbBase db, object p, string id)
        {
            db.Update("u_sell", p, new { id = id });
        }

        public void UpdateSellPick(DbBase db, string id)
        {
        }

        public void insertSellPick(DbBase db, object p)
        {
            db.Insert("u_sellpick", p);
        }
        #endregion

        #region 配额完成
        /// <summary>
        /// Marks the u_quota row referenced by the bill's cz_id as done, recording the name and
        /// date. A bill with no matching quota updates nothing.
        /// </summary>
        public void UpdateQuotaStates(DbBase db, string ov_name, DateTime ov_date, string id)
        {
            db.Execute("UPDATE dbo.u_quota SET ov_sure=1,ov_name=@ov_name,ov_date=@ov_date WHERE id=(SELECT cz_id FROM dbo.u_sell WHERE id=@id)",
                new { ov_name = ov_name, ov_date = ov_date, id = id });
        }

        /// <summary>
        /// True when the quota referenced by the bill's cz_id already has ov_sure = 1.
        /// </summary>
        public bool CheckQuotaOv(DbBase db, string id)
        {
            return db.ExistsSql("SELECT ov_sure,* FROM dbo.u_quota a WHERE a.id=(SELECT a.cz_id FROM dbo.u_sell a WHERE a.id=@id) AND a.ov_sure=1", new { id = id });
        }

        /// <summary>
        /// True only when the bill's getchk_sure is exactly 1.
        /// </summary>
        public bool CheckSellUse(DbBase db, string id)
        {
            return db.ExistsSql("SELECT 1 FROM dbo.u_sell WHERE id=@id AND getchk_sure=1", new { id = id });
        }

        #endregion

        #region 创建临时表

        /// <summary>
        /// Builds the same kind of temp table as insertCrossSubdata2, but from this bill's
        /// u_sellsub lines. It adds each line's box from its u_sellstyle row, the line comment and
        /// the style's supplier_id. The WHERE a.clothing_id=b.id keeps only lines that have a
        /// b_clothing row.
        /// </summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            var tb = new SqlBuilderEntity(db);
            tb.AppendLine(@"WITH sub AS 
(
	SELECT c.boxid as show_boxid,a.clothing_id,a.nums,a.j_price,a.x_price,a.s_price,a.discount,a.j_cost,
		b.style_id,b.color_id,b.size_id,b.rptsize_id,a.comment
	FROM u_sellsub a
    left join dbo.b_clothing b on a.clothing_id=b.id
    left join u_sellstyle c on c.code = @id and a.style_code = c.id
	WHERE a.code=@id and a.clothing_id=b.id
	) 
SELECT a.show_boxid,b.styleid,b.s_name AS style_name,b.helpid AS style_help,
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
    b.supplier_id,
    a.comment AS bill_style_comment
INTO @@temptable
FROM sub a,dbo.b_style b,dbo.b_color c,dbo.b_size d,b_looksub e
WHERE a.style_id=b.id AND a.color_id=c.id AND a.size_id=d.id and b.brand_id=e.id");
            tb.Execute(new { id = id });
            // The returned clause left-joins b_supplier as supp on the style's supplier, so
            // callers can select supplier columns; rows without a supplier get NULLs there.
            return "from " + tb.TableName + " as tb left join b_supplier as supp on tb.supplier_id = supp.id";
        }
        #endregion

        /// <summary>
        /// Counts only u_certmch rows with cz_id above 0 and d_type 1.
        /// </summary>
        public bool existsCertmch(DbBase db, string id)
        {
            return db.ExistsSql("select id from u_certmch where cz_id = @id and cz_id > 0 and d_type = 1", new { id = id });
        }
        /// <summary>
        /// 检查是否已生成捡货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsSelljh(DbBase db, string id)
        {
            string sql = @"select id from u_selljhcode where cz_id = @id";
            return db.ExistsSql(sql, new { id = id });
        }
        
        /// <summary>
        /// Takes a DbFactory rather than a DbBase. Returns the bill with its logistics row, if
        /// there is one, and the setting depot's code. A bill whose setting depot is missing
        /// returns nothing because of the inner join.
        /// </summary>
        public DbObject GetVsetSell(DbFactory db, string id)
        {
            return db.QueryItem(@"
                            SELECT   a.code,a.bill,a.d_type,b.exp_name,b.exp_number,c.depotid,a.sure_name,a.getstates
                            FROM dbo.u_sell a
                            LEFT JOIN dbo.u_logistics b ON a.id=b.code 
                            INNER JOIN dbo.b_depot c ON a.setdepot_id=c.id
                            WHERE a.id=@id", new { id = id });
        }
    }
}

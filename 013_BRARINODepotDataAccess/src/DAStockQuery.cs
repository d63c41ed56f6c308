/*
 * Builds SQL text for paged stock and retail-record lists and runs it through DbPageTable and
 * DbBase.PageQuery. queryStockLike has two query shapes, chosen by filter_type. The first lists
 * nonzero stock rows across the depots and merchants that pass filter subqueries. The second lists
 * every SKU with the stock of the current depot left-joined on. Search text is first matched
 * against b_clothingsub.tmid, so a hit can also be searched by clothing id and style.
 * queryRetailRecords pages confirmed sales into a temp table, then runs a separate update that
 * fills in promotion names.
 */
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess
{
    public class DAStockQuery
    {
        public DbPageTable queryStockLike(DbBase db, DbPageTable pg, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // Holds b_clothingsub.code when the tmid lookup finds a row. It is bound as
            // @clothing_id, so it stays empty when nothing matches.
            string skutostyle = "";
            // By default the style key is the raw search text. It is replaced only when the lookup
            // hits and filter_skutostyle is set.
            var key = p.Get("filter_search_text").Value;
            // This lookup runs before any filter check, so it is issued on every call, including
            // when the search text is empty.
            var item = db.QueryItem("select code,styleid from b_clothingsub WHERE tmid = @code", new { code = p.Get("filter_search_text").Value });
            if (!item.IsNullOrEmpty("code"))
            {
                skutostyle = item.GetString("code");
                if (p.CheckParameter("filter_skutostyle"))
                {
                    // With filter_skutostyle, a matched row's styleid is used instead. @style_key
                    // then finds every SKU of that style through the exact c.styleid/b.styleid
                    // comparison.
                    key = item.GetString("styleid");
                }
            }

            // filter_type selects comma-joined inner joins over view_b_stock, which return only
            // rows that have stock or in-transit quantity. Without it, the query starts from
            // b_clothing and shows every SKU.
            if (p.CheckParameter("filter_type"))
            {
                // PowerStyleTable is formatted into the FROM list. Only styles whose row there has
                // access = 1 and selection = 1 survive the join.
                if (p.byCheckStyle == true)
                {
                    s.AppendLine(string.Format(@"
SELECT b.clothingid,c.styleid,c.s_name AS style_name,
	d.colorid,d.colorname AS color_name,e.sizeid,ISNULL(a.k_num,0) AS k_num,a.zt_num,
    --店铺可销存=可配库存
    a.p_num,
    --ISNULL(a.kx_num,a.p_num) AS kx_num,
    a.p_num AS kx_num,
	e.showorder,f.depotid,f.s_name AS depot_name,c.x_price AS x_price,
    t1.merchantid,t1.s_name AS merchant_name
FROM dbo.view_b_stock AS a,dbo.b_clothing AS b,dbo.b_style AS c,b_color AS d,b_size AS e,dbo.b_depot AS f, {0} AS p1,b_merchant AS t1 
WHERE a.clothing_id = b.id AND a.depot_id = f.id 
    AND b.style_id = c.id AND f.parentid = t1.id 
    AND b.style_id = p1.id AND p1.access = 1 AND p1.selection = 1
    AND b.color_id = d.id AND b.size_id = e.id
    AND (ISNULL(a.k_num,0) <> 0 OR ISNULL(a.zt_num,0) <> 0)", p.PowerStyleTable));
                }
                else
                {
                    s.AppendLine(@"
SELECT b.clothingid,c.styleid,c.s_name AS style_name,
       d.colorid,d.colorname AS color_name,e.sizeid,ISNULL(a.k_num,0) AS k_num,a.zt_num,
       --店铺可销存=可配库存
       a.p_num,
       --ISNULL(a.kx_num,a.p_num) AS kx_num,
       a.p_num AS kx_num,
       e.showorder,f.depotid,f.s_name AS depot_name,c.x_price AS x_price,
       t1.merchantid,t1.s_name AS merchant_name
FROM dbo.view_b_stock AS a,dbo.b_clothing AS b,dbo.b_style AS c,b_color AS d,b_size AS e,dbo.b_depot AS f,b_merchant AS t1
WHERE a.clothing_id = b.id AND a.depot_id = f.id 
    AND b.style_id = c.id AND f.parentid = t1.id
    AND b.color_id = d.id AND b.size_id = e.id
    AND (ISNULL(a.k_num,0) <> 0 OR ISNULL(a.zt_num,0) <> 0)");

                    //根据交班参数商品权限控制款式查看
                    if (p.SystemParams.GetBoolean("P1002033"))
                    {
                        // When system parameter P1002033 is true, a style is kept only if its
                        // brand has a selected plat_user_brand row for @user_id.
                        s.AppendLine(@"
AND EXISTS (
    SELECT k1.id AS style_id 
    FROM b_style AS k1 (NOLOCK)
    INNER JOIN dbo.plat_user_brand AS k2 ON k1.brand_id = k2.brand_id
    WHERE k2.user_id = @user_id AND k2.selection = 1 AND k1.id = b.style_id
)");
                    }
                }

                //选择其他店铺
                if (p.CheckParameter("filter_seldpt"))
                {
                    // filter_seldpt switches GetGetdpt's first argument between 1 and 0. The
                    // returned subquery is wrapped in EXISTS and is given a.depot_id for
                    // correlation.
                    s.AppendLine(string.Format("AND EXISTS({0})", p.GetGetdpt(1, "a.depot_id")));
                }
                else
                {
                    s.AppendLine(string.Format("AND EXISTS({0})", p.GetGetdpt(0, "a.depot_id")));
                }
                // The text from GetMerchant is extended with "AND bystock = 1" inside the EXISTS,
                // so it must already end in a WHERE clause for this to parse.
                s.AppendLine(string.Format("AND EXISTS({0} AND bystock = 1)", p.GetMerchant(0, "f.merchant_id")));

                if (p.CheckParameter("filter_search_text"))
                {
                    // The search clause is added only for nonempty text. @filter_search_text,
                    // @clothing_id and @style_key are still bound either way.
                    if (p.Get("filter_search_text").Value != "")
                    {
                        if (p.CheckParameter("filter_skutostyle"))
                        {
                            // Example: the text "A1" keeps rows whose clothingid, style name or
                            // helpid contains "A1". It also keeps the exact style from the lookup
                            // and the clothing row whose id equals the looked-up code.
                            s.AppendLine(@" 	
AND (b.clothingid LIKE '%'+@filter_search_text+'%' 
  OR c.s_name LIKE '%'+@filter_search_text+'%'
  OR c.helpid LIKE '%'+@filter_search_text+'%'
  OR c.styleid = @style_key
  --增加可按条码表搜索
  OR b.id = @clothing_id
)");
                        }
                        else
                        {
                            s.AppendLine(@"
AND (b.clothingid LIKE '%'+@filter_search_text+'%' 
  OR c.s_name LIKE '%'+@filter_search_text+'%'
  OR c.helpid LIKE '%'+@filter_search_text+'%'            
  --增加可按条码表搜索
  OR b.id = @clothing_id
)");
                        }
                    }

                }
            }
            else
            {
                // Stock, depot and merchant are LEFT JOINed for the single depot @filter_depot, so
                // SKUs with no stock row still appear with k_num 0. WHERE 1 = 1 lets every later
                // clause start with AND.
                if (p.byCheckStyle == true)
                {
                    s.AppendLine(string.Format(@"
SELECT a.clothingid,b.styleid,b.s_name AS style_name,
	   c.colorid,c.colorname AS color_name,d.sizeid,ISNULL(e.k_num,0) AS k_num,e.zt_num,
       --店铺可销存=可配库存
       e.p_num,
       --ISNULL(e.kx_num,e.p_num) AS kx_num,
       e.p_num AS kx_num,
	   d.showorder,f.depotid,f.s_name AS depot_name,b.x_price AS x_price,
       t1.merchantid,t1.s_name AS merchant_name
FROM dbo.b_clothing AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
INNER JOIN {0} AS p1 on b.id = p1.id AND p1.access = 1 AND p1.selection = 1
LEFT JOIN dbo.b_color AS c ON a.color_id = c.id 
LEFT JOIN dbo.b_size AS d on a.size_id = d.id
LEFT JOIN view_b_stock AS e ON a.id = e.clothing_id AND e.depot_id = @filter_depot
LEFT JOIN b_depot AS f on f.id = @filter_depot
LEFT JOIN b_merchant AS t1 on f.parentid = t1.id
WHERE 1 = 1 ", p.PowerStyleTable));
                }
                else
                {
                    s.AppendLine(@"
SELECT a.clothingid,b.styleid,b.s_name AS style_name,
	   c.colorid,c.colorname AS color_name,d.sizeid,ISNULL(e.k_num,0) AS k_num,e.zt_num,
       --店铺可销存=可配库存
       e.p_num,
       --ISNULL(e.kx_num,e.p_num) AS kx_num,
       e.p_num AS kx_num,
	   d.showorder,f.depotid,f.s_name AS depot_name,b.x_price AS x_price,
       t1.merchantid,t1.s_name AS merchant_name
FROM dbo.b_clothing AS a
INNER JOIN dbo.b_style AS b ON a.style_id = b.id
LEFT JOIN dbo.b_color AS c ON a.color_id = c.id 
LEFT JOIN dbo.b_size AS d on a.size_id = d.id
LEFT JOIN view_b_stock AS e ON a.id = e.clothing_id AND e.depot_id = @filter_depot
LEFT JOIN b_depot AS f on f.id = @filter_depot
LEFT JOIN b_merchant AS t1 on f.parentid = t1.id
WHERE 1 = 1 ");
                    //根据交班参数商品权限控制款式查看
                    if (p.SystemParams.GetBoolean("P1002033"))
                    {
                        // This is the same brand check as above, but here alias a is b_clothing,
                        // so it correlates on a.style_id.
                        s.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM b_style AS k1 (NOLOCK)
    INNER JOIN dbo.plat_user_brand AS k2 ON k1.brand_id = k2.brand_id
    WHERE k2.user_id = @user_id AND k2.selection = 1 AND k1.id = a.style_id
)");
                    }
                }

                // This is the zero-quantity filter for the all-SKU shape. A row whose k_num is
                // NULL and zt_num is 0 reads as 0/0 and is dropped.
                if (p.CheckParameter("filter_zeronums"))
                {
                    s.AppendLine("AND (ISNULL(e.k_num,0) <> 0 OR ISNULL(e.zt_num,0) <> 0)");
                }

                if (p.CheckParameter("filter_search_text"))
                {
                    if (p.Get("filter_search_text").Value != "")
                    {
                        if (p.CheckParameter("filter_skutostyle"))
                        {
                            s.AppendLine(@"
AND (a.clothingid LIKE '%'+@filter_search_text+'%' 
  OR b.s_name LIKE '%'+@filter_search_text+'%'
  OR b.helpid LIKE '%'+@filter_search_text+'%'
  OR b.styleid = @style_key
  --增加可按条码表搜索
  OR a.id = @clothing_id
)");
                        }
                        else
                        {
                            s.AppendLine(@"
AND (a.clothingid LIKE '%'+@filter_search_text+'%' 
  OR b.s_name LIKE '%'+@filter_search_text+'%'
  OR b.helpid LIKE '%'+@filter_search_text+'%'
  --增加可按条码表搜索
  OR a.id = @clothing_id
)");
                        }
                    }

                }
            }

            // These four columns are output by both query shapes, so the same key list works
            // whichever branch built the SQL.
            pg.PrimaryKey = "depotid,styleid,colorid,showorder";
            pg.Sql = s.ToString();
            //参数
            return db.PageQuery(pg, new
            {
                filter_depot = p.Depot_Id,
                filter_search_text = p.Get("filter_search_text").Value,
                clothing_id = skutostyle,
                user_id = p.User_Id,
                style_key = key
            });
        }

        public DbPageTable queryRetailRecords(DbBase db, DbPageTable pg, CloudParamEntity p)
        {
            StringBuilder s = new StringBuilder();
            // A temp-table query is required because the promotion update below writes into
            // queryResult.MainTempTable.
            pg.IsTempQuery = true;

            // Sales of @filter_depot are kept when sure > 0 and sure_date is within the inclusive
            // range. Employee names per sale are concatenated with FOR XML PATH, and LEFT(name,
            // LEN(name)-1) drops the trailing comma, so "X,Y," becomes "X,Y". scalpro_name starts
            // as NULL for the later update.
            s.AppendLine(@"SELECT a.id,a.code,d.name AS employe_name,
    a.retail_class,a.set_date,a.znums,a.xpsums,a.spsums,a.fcalcsums,c.vipcode,
    SUM(b.vipcentum) AS centum,MAX(a.comment) AS comment,sum(sc_sums) AS scsums,
    max(a.selltype) AS selltype,max(a.bill) AS bill,cast(null AS varchar(1000)) AS scalpro_name
FROM u_retail a (NOLOCK)
LEFT JOIN dbo.u_retailsub b (NOLOCK) ON a.id=b.code
LEFT JOIN vip_user c ON a.vipuser_id=c.id
LEFT JOIN 
(
SELECT b.id,LEFT(name,LEN(name)-1) AS name
FROM ( 
       SELECT id,(SELECT name + ','
                  FROM (
				        SELECT a.id,c.name
				        FROM u_retail a (NOLOCK)
				        inner JOIN dbo.u_retailemp b (NOLOCK) ON a.id=b.code
				        inner JOIN dbo.b_employe c ON b.emp_id=c.id   
                        where a.depot_id = @filter_depot
                        ) C
                  WHERE C.id = A.id 
                  FOR
                  XML PATH('')
                  ) AS name
       FROM (
		    SELECT a.id,c.name
		    FROM u_retail a (NOLOCK)
		    inner JOIN dbo.u_retailemp b (NOLOCK) ON a.id=b.code
		    inner JOIN dbo.b_employe c ON b.emp_id=c.id    
            where a.depot_id = @filter_depot
		) A
       GROUP BY  id 
) B
) d ON a.id=d.id
WHERE a.depot_id=@filter_depot
    AND a.sure_date between @filter_begdate AND @filter_enddate
    AND a.sure>0
  ");

            //如果添加单号检索
            if (p.CheckParameter("filter_search"))
            {
                // This is appended before GROUP BY, so it filters sale rows, not groups. It
                // matches sale code, bill, VIP code, VIP name or comment.
                s.AppendLine(@" AND(
    a.code LIKE '%'+@filter_search+'%' OR
    a.bill LIKE '%'+@filter_search+'%' OR 
    c.vipcode LIKE '%'+@filter_search+'%' OR 
    c.name LIKE '%'+@filter_search+'%' OR 
    a.comment LIKE '%'+@filter_search+'%'
)");
            }

            // Grouping collapses the u_retailsub join back to one row per sale, so vipcentum and
            // sc_sums can be summed per sale. Columns outside the list go through MAX.
            s.Append(" GROUP BY  a.id,a.code,d.name,a.retail_class,a.set_date,a.znums,a.xpsums,a.spsums,a.fcalcsums,c.vipcode ");

            pg.Sql = s.ToString();
            // Unlike the stock query, this key list carries sort directions, putting the newest
            // sales first.
            pg.PrimaryKey = "set_date desc,code desc";
            var queryResult = db.PageQuery(pg, new
            {
                filter_depot = p.Depot_Id,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search = p.Get("filter_search").Value
            });


            // This second pass runs only after PageQuery has returned, because the temp table name
            // comes from its result.
            SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db, p);
            sqlBuilder.AppendLine(string.Format(@"update a
set a.scalpro_name = c.sales_name
from {0} a
left join u_retailsalespro b on a.id = b.code
LEFT JOIN dbo.u_salespro c ON b.salespro_id=c.id", queryResult.MainTempTable));

            // The promotion name is copied from u_salespro onto each temp row. Sales with no
            // u_retailsalespro row are set to NULL.
            sqlBuilder.Execute();

            // The returned page is the same object whose temp table the update just modified.
            return queryResult;
        }
    }
}

/*
 * Keeps a per-depot working list of items to order in q_depot_indentbh_pic and turns it into
 * indent documents. setDataList rebuilds a depot's list from scratch, either from the depot's
 * sales in a date range or from every item of the permitted styles. getRetailData pages that list
 * with stock, transit and sales figures, and edit upserts one line's quantity and comment.
 * GetIndentSub reads the non-zero lines in the shape of indent detail rows. GetIndentStyle and
 * GetIndentSummany derive per-style rows and totals from detail rows already saved in u_indentsub.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
namespace BRARINO.SmartShop.DataAccess {
    #region [商品订货管理（新）]
    public class DADepotIndentBhpic {
        public void getIndentdata(DbBase db,CloudParamEntity p) {
            var sb = new StringBuilder();
        }

        //商品订货管理（新-10001001）：设置货单数据 ★★★★
        public void setDataList(DbFactory db, CloudParamEntity p) {
            var sb = new StringBuilder();
            // Does nothing unless filter_init_data is supplied; both branches start by deleting
            // the depot's whole list, so quantities entered earlier through edit are lost.
            if (!p.CheckParameter("filter_init_data")) return;
            // With filter_dptretail the list is rebuilt from the depot's formtype 12 stock records
            // whose sure_date lies between begdate and enddate, both ends included as BETWEEN is,
            // summed per item.
            if (p.CheckParameter("filter_dptretail")) {
                sb.AppendLine(@"
DELETE FROM q_depot_indentbh_pic WHERE depot_id = @depot_id;
INSERT INTO q_depot_indentbh_pic(depot_id,clothing_id,nums)
SELECT a.depot_id,a.clothing_id,SUM(nums)
FROM b_stock_records AS a
WHERE a.formtype = 12
AND a.depot_id = @depot_id 
AND a.sure_date between @begdate AND @enddate");

                // When system parameter P1002033 is on, only items whose style belongs to a brand
                // the user has selected in plat_user_brand are kept.
                if (p.SystemParams.GetBoolean("P1002033")) {
                    sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.id AS clothing_id
        FROM dbo.b_clothing AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
    ) AS r1
	WHERE r1.clothing_id = a.clothing_id
)");
                }

                // HAVING keeps only items whose total over the period is positive; an item whose
                // records add up to 0 gets no row.
                sb.AppendLine(@"
GROUP BY a.depot_id,a.clothing_id
HAVING SUM(nums) > 0;"
                );
                db.Execute(sb.ToString(), new { depot_id = p.Depot_Id, begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value, user_id = p.User_Id });
            }
            else {
                // Otherwise the list holds every item of the styles in #sty with a null quantity;
                // #sty is not created in this SQL, so the AddPowerStyle call must come first.
                var e2001 = new SqlBuilderEntity(db);
                e2001.AddPowerStyle(p);
                e2001.AppendLine(@"
DELETE FROM q_depot_indentbh_pic WHERE depot_id = @depot_id
INSERT INTO q_depot_indentbh_pic(depot_id,clothing_id,nums)
SELECT @depot_id,id AS clothing_id,null
FROM b_clothing AS a
WHERE EXISTS(SELECT 1 FROM #sty AS t1 WHERE t1.id = a.style_id);");
                e2001.Execute(new { depot_id = p.Depot_Id });
            }
        }

        //商品订货管理（新-10001001）：数据表
        public CloudDataEntity getRetailData(DbBase db, CloudParamEntity p) {
            var sb = new StringBuilder();

            // The first query is paged: rows are numbered xuhao by style code, color code and size
            // display order, and xuhao is the pager's key.
            var pager = new DbPageTable();
            // dptzt_num sums transfers to this depot confirmed at the source but not yet received
            // (get_sure 0 or a later receipt date); kc_day_int is the smallest of the per-source
            // day counts since the earliest sell, move and msell document, e.g. 30 and 10 give 10;
            // sure_date and dpt_xs_date both hold the item's latest confirmed retail date.
            pager.Sql = @"
SELECT a.xuhao,
    depot_id,a.clothing_id,style_id,styleid,color_id,colorid,color_name,
    size_id,sizeid,a.nums,style_name,image_url,x_price,b.nums AS dptzt_num,
    c.sure_date,d.kc_day_int,e.dpt_xs_date
FROM
(
	SELECT ROW_NUMBER()OVER(ORDER BY e.styleid,c.colorid,max(d.showorder)) AS xuhao,
        a.depot_id,a.clothing_id,b.style_id,e.styleid,b.color_id,c.colorid,
		c.colorid+char(10)+c.colorname AS color_name,b.size_id,d.sizeid,MAX(a.nums) AS nums,
		e.s_name as style_name,ISNULL(f.image_url,e.image_url) AS image_url,
		MAX(e.x_price) AS x_price
	FROM dbo.q_depot_indentbh_pic a, dbo.b_clothing b, dbo.b_color c, dbo.b_size d,b_style e,dbo.b_stylesubc f
	WHERE a.depot_id = @depot_id
		AND a.clothing_id = b.id AND b.color_id = c.id AND b.size_id = d.id
		AND b.style_id = e.id AND b.style_id=f.style_id AND b.color_id=f.color_id
        AND e.states = 1
	GROUP BY a.depot_id,a.clothing_id, b.style_id, e.styleid, b.color_id, 
		c.colorid, c.colorname, b.size_id, d.sizeid,
		e.s_name,ISNULL(f.image_url,e.image_url)
) a
LEFT JOIN (
	SELECT a.clothing_id,sum(a.nums) AS nums
	FROM dbo.b_stock_transport a,dbo.b_clothing b
	WHERE a.clothing_id=b.id 
		AND a.sure_date <= GETDATE()
		AND (a.get_sure=0 OR a.getsure_date > GETDATE())
		AND a.depot_id= @depot_id
	GROUP BY a.clothing_id
) b ON b.clothing_id = a.clothing_id
LEFT JOIN (
	SELECT b.clothing_id,MAX(a.sure_date) AS sure_date
	FROM dbo.u_retail a
	INNER JOIN dbo.u_retailsub b ON a.id=b.code
	WHERE a.depot_id= @depot_id and a.sure>0
	GROUP BY b.clothing_id
) c ON a.clothing_id=c.clothing_id
LEFT JOIN (
	SELECT t1.clothing_id,MIN(t1.kc_day_int) AS kc_day_int 
    FROM (
	    SELECT b.clothing_id,DATEDIFF(DAY,MIN(a.getsure_date),GETDATE()) AS kc_day_int 
	    FROM dbo.u_sell a
	    INNER JOIN dbo.u_sellsub b ON a.id=b.code
	    WHERE a.depot_id= @depot_id
	    GROUP BY b.clothing_id
	    UNION ALL
	    SELECT b.clothing_id,DATEDIFF(DAY,MIN(a.getsure_date),GETDATE()) AS kc_day_int 
	    FROM dbo.u_move a
	    INNER JOIN dbo.u_movesub b ON a.id=b.code
	    WHERE a.depot_id= @depot_id
	    GROUP BY b.clothing_id
	    UNION ALL
	    SELECT b.clothing_id,DATEDIFF(DAY,MIN(a.getsure_date),GETDATE()) AS kc_day_int 
	    FROM dbo.u_msell a
	    INNER JOIN dbo.u_msellsub b ON a.id=b.code
	    WHERE a.depot_id= @depot_id
	    GROUP BY b.clothing_id
       ) t1
    WHERE ISNULL(t1.kc_day_int,'')!=''
    GROUP BY T1.clothing_id
) d ON a.clothing_id = d.clothing_id
LEFT JOIN (
	SELECT b.clothing_id,MAX(a.sure_date) AS dpt_xs_date
	FROM dbo.u_retail a
	LEFT JOIN dbo.u_retailsub b ON a.id = b.code
    WHERE A.SURE > 0 AND A.DEPOT_ID =@depot_id
	GROUP BY b.clothing_id
) e ON e.clothing_id = a.clothing_id";

            pager.PageIndex = p.PageIndex;
            pager.IsTempQuery = true;
            pager.PrimaryKey = "xuhao";
            // The temp table name comes from the request and is formatted into SQL text, so it
            // goes through CheckTableName first.
            pager.MainTempTable = CheckTableName(p.Get("filter_temp_table").Value);

            pager = ((DbFactory)db).PageQuery(pager, new { depot_id = p.Depot_Id, begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value });

            // The second query reads the page back from the table named by MainTempTable and adds
            // stock at filter_setdepot_id, the depot's own stock and its positive period sales.
            // dptxc_point is sales over own stock as a percentage, rounded to two places before
            // scaling: 3 sold with 8 in stock gives 0.375, rounded to 0.38, so 38.00; no stock
            // gives 0, and no sales leaves it null.
            sb.AppendFormat(@"with sub as
(
    select b.depot_id,b.clothing_id,sum(a.nums) as dptxs_num
    from b_stock_records a ,{0} as b
    where a.depot_id=b.depot_id and a.clothing_id = b.clothing_id
        and a.formtype = 12 
        and a.sure_date between @begdate and @enddate
    group by b.depot_id,b.clothing_id
    having sum(a.nums)>0
    )
SELECT a.*,cast(null as image) as style_image,
    b.k_num as setdpt_kc,c.k_num as dptkc_num,
    b.p_num as setdpt_kp,
    d.dptxs_num,cast(case isnull(c.k_num,0) when 0 then 0.00 else  cast(d.dptxs_num as numeric(12,2)) / cast(c.k_num as numeric(12,2)) end  as numeric(12,2)) * 100 as dptxc_point
FROM  {0}  a
LEFT JOIN dbo.b_stock(nolock) b ON a.clothing_id = b.clothing_id AND b.depot_id = @filter_setdepot_id
left join b_stock(nolock) c on a.depot_id = c.depot_id and a.clothing_id = c.clothing_id
left join sub d on a.depot_id=d.depot_id and a.clothing_id = d.clothing_id
", CheckTableName(pager.MainTempTable));
            var v = new CloudDataEntity();
            v.Data = JsonHelper.ModelToJson(((DbFactory)db).Query(sb.ToString(), new { filter_setdepot_id = p.Get("filter_setdepot_id").Value, depot_id = p.Depot_Id, begdate = p.Get("begdate").Value, enddate = p.Get("enddate").Value }));
            // RecordCount is the pager's total over all pages, not the number of rows returned
            // here.
            v.RecordCount = pager.RecordCount;
            return v;
        }

        public void edit(DbBase db, object data) {
            // Upsert keyed on depot and item: data must carry depot_id, clothing_id, nums and
            // comment, and an existing line has both nums and comment replaced.
            var sb = @"MERGE INTO dbo.q_depot_indentbh_pic AS aa
USING(
SELECT @depot_id AS depot_id,@clothing_id AS clothing_id,
	@nums AS nums,@comment AS comment
	) AS bb ON aa.depot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id
	WHEN MATCHED THEN UPDATE SET aa.nums = bb.nums,aa.comment = bb.comment
	WHEN NOT MATCHED THEN INSERT(depot_id,clothing_id,nums,comment)
	VALUES(bb.depot_id,bb.clothing_id,bb.nums,bb.comment);";
            ((DbFactory)db).Execute(sb, data);
        }

        public DbObject GetSetMerchantId(DbBase db,string setdepot_id) {
            var sb = new StringBuilder();
            sb.AppendLine(@"SELECT merchant_id FROM dbo.b_depot WHERE id=@setdepot_id");
            return ((DbFactory)db).QueryItem(sb.ToString(), new { setdepot_id = setdepot_id });
        }

        public DbArray GetIndentSub(DbBase db, string depot_id) {
            var sb = new StringBuilder();
            // Lines with null or zero nums are skipped; prices come from b_clothing, discount is
            // fixed at 1 and s_price equals x_price.
            sb.AppendLine(@"SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,b.j_cost,b.j_price,b.x_price,1 AS discount,b.x_price AS s_price,a.comment
FROM q_depot_indentbh_pic a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@depot_id AND isnull(a.nums,0)!=0");
            return ((DbFactory)db).Query(sb.ToString(), new { depot_id = depot_id });
        }

        public void AddIndent(DbBase db, object data) {
            ((DbFactory)db).Insert("u_indent", data);
        }

        public void AddIndentSub(DbBase db, object data) {
            ((DbFactory)db).Insert("u_indentsub", data);
        }

        public DbArray GetIndentStyle(DbBase db,string id) {
            // Collapses the detail rows of document @id to one row per style: nums are summed,
            // other values take MAX, and boxid numbers the styles in style-code order.
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_indentsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return ((DbFactory)db).Query(sql, new { id = id });
        }

        public void AddIndentStyle(DbBase db, object data) {
            ((DbFactory)db).Insert("u_indentstyle", data);
        }

        public DbObject GetIndentSummany(DbBase db, string id) {
            // Totals for document @id: the quantity, and the quantity times each of s_price,
            // j_cost, x_price and j_price; with no detail rows every sum is null.
            return ((DbFactory)db).Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_indentsub where code=@id
             ", new { id = id });

        }

        public void UpdateIndentSummany(DbBase db,object data,string code) {
            ((DbFactory)db).Update("u_indent", data, new { id = code });
        }

        /// <summary>
        /// Accepts only letters, digits and _ # . [ ] @ $, so a name formatted into SQL cannot
        /// carry spaces, quotes or semicolons; null or empty is returned unchanged, and "#t 1"
        /// throws ResultException at the space.
        /// </summary>
        private static string CheckTableName(string name) {
            if (string.IsNullOrEmpty(name)) return name;
            foreach (char c in name) {
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '.' || c == '[' || c == ']' || c == '@' || c == '$')) {
                    throw new ResultException("临时表名称无效");
                }
            }
            return name;
        }
    }
    #endregion
}

/*
 * Stores per-user quota quantities for each depot and clothing item in q_depot_quota, then turns
 * the nonzero rows into order or quota detail rows. save upserts the quantities, and GetDepot
 * lists the depots that have nonzero quota for a user. GetIndentSub and GetQuotaSub append their
 * SQL to a StringBuilder supplied by the caller, so any statements already in it run first in the
 * same batch. Both join on a caller-named table whose new_id column gives each depot's document
 * code. Header, style and detail SQL is built by the caller and run through the Add methods. The
 * Check_MerchantAccount methods then list the documents whose merchant balance would drop below
 * zero.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.SmartShop.DataAccess
{
    public class DADepotQuotaData
    {
        public void save(DbFactory db, object p)
        {
            string sql = @"MERGE INTO q_depot_quota AS a
USING
(
	SELECT @user_id AS user_id,@depot_id AS depot_id,id AS clothing_id,@nums AS nums
	FROM dbo.b_clothing 
	WHERE clothingid=@clothingid
	) b ON a.user_id=b.user_id AND a.depot_id = b.depot_id AND a.clothing_id = b.clothing_id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums
WHEN NOT MATCHED THEN INSERT(user_id,depot_id,clothing_id,nums)VALUES(b.user_id,b.depot_id,b.clothing_id,b.nums);";
            db.Execute(sql,p);
        }
        /// <summary>
        /// Returns each distinct depot that has nonzero quota for p.User_Id, with that depot's
        /// merchant. setdepotid and its merchant are repeated on every row. The LEFT JOINs keep
        /// depots that are missing from b_depot, with a null merchant.
        /// </summary>
        public DbArray GetDepot(DbFactory db, string setdepotid,CloudParamEntity p)
        {
            string sql = @"WITH sub AS
(
SELECT a.depot_id
FROM q_depot_quota a
WHERE a.user_id=@user_id and isnull(a.nums,0)!=0
GROUP BY a.depot_id
)
SELECT a.depot_id,b.merchant_id,@setdepotid as setdepot_id,c.merchant_id as setmerchant_id
FROM sub a
LEFT JOIN dbo.b_depot b ON b.id=a.depot_id
LEFT JOIN dbo.b_depot c ON c.id=@setdepotid";
            return db.Query(sql, new {setdepotid= setdepotid, user_id = p.User_Id});
        }
        /// <summary>
        /// Runs SQL text built by the caller, with no parameters; AddIndentStyle and AddIndentSub
        /// do the same.
        /// </summary>
        public void AddIndent(DbFactory db, string stb)
        {
            db.Execute(stb, null);
        }
        public void AddIndentStyle(DbFactory db, string stb)
        {
            db.Execute(stb, null);
        }
        public void AddIndentSub(DbFactory db, string stb)
        {
            db.Execute(stb, null);
        }
        /// <summary>
        /// Prices come from b_clothing, with discount fixed at 1 and s_price equal to x_price. The
        /// INNER JOIN to b_merchantdis drops any row whose depot's merchant has no discount row for
        /// the style's brand. #temp_style gives each distinct depot and style a new sty_id and a
        /// boxid counted from 1 within each depot in style order; for example, depot D with styles
        /// S1 and S2 gets boxids 1 and 2. Each detail row gets a new sub_id and, as code, the
        /// new_id of its depot's row in temp_mian. Depots absent from temp_mian produce no rows.
        /// </summary>
        public DbArray GetIndentSub(DbFactory db, StringBuilder stb_depot, string temp_mian, object p)
        {
            // The temp tables are dropped first so that a second call on the same connection does
            // not fail on SELECT INTO.
            stb_depot.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_style')<>0 DROP TABLE #temp_style
IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub

SELECT a.depot_id,a.clothing_id,b.style_id,a.nums AS nums,b.j_cost AS j_cost,b.j_price AS j_price,b.x_price,1 AS discount,b.x_price AS s_price
INTO #temp_sub	
FROM q_depot_quota a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON c.id=b.style_id
INNER JOIN dbo.b_depot d on d.id=a.depot_id
INNER JOIN dbo.b_merchantdis e on e.code=d.merchant_id AND e.brand_id=c.brand_id
WHERE user_id=@user_id and isnull(a.nums,0)!=0

SELECT dbo.func_newid() AS sty_id,a.depot_id,a.style_id,ROW_NUMBER() OVER(PARTITION BY a.depot_id ORDER BY a.depot_id,a.style_id) AS boxid
INTO #temp_style
FROM #temp_sub a
GROUP BY  a.depot_id,a.style_id
	
SELECT c.sty_id,c.boxid,dbo.func_newid() AS sub_id,b.new_id AS code,a.clothing_id,a.style_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM #temp_sub a
INNER JOIN " + temp_mian + @" b ON b.depot_id=a.depot_id
INNER JOIN #temp_style c ON c.depot_id = a.depot_id AND c.style_id = a.style_id
ORDER BY code");
            // The whole builder runs as one batch, and p must supply @user_id.
            return db.Query(stb_depot.ToString(), p);
        }
        /// <summary>
        /// Returns every row of the caller-named table; db must actually be a DbFactory or the cast
        /// throws.
        /// </summary>
        public DbArray GetNewId(DbBase db, string temp_mian)
        {
            string sql = "select * from " + temp_mian;
            return ((DbFactory)db).Query(sql);
        }
        /// <summary>
        /// Returns only the id and the two confirmation flags of a u_quota header; the caller
        /// decides what the flags allow.
        /// </summary>
        public DbObject check_status(DbBase db,string id)
        {
            return ((DbFactory)db).Single("select id,chk_sure,sure from u_quota where id=@id",  new { id = id });
        }
        /// <summary>
        /// Throws a ResultException unless at least one u_quotasub row under this code has nums
        /// other than 0. Rows with null nums do not count, because NULL != 0 is not true in SQL.
        /// </summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!((DbFactory)db).ExistsSql("select top 1 1 from u_quotasub where code=@id and nums != 0", new { id = id }))
            {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }
        /// <summary>
        /// defdistype is spliced into the SQL as a CASE selector: 0 to 4 pick p_dh_dis, p_bh_dis,
        /// p_ph_dis, p_dx_dis or p_md_dis. Any other value, or a missing b_merchantdis row under
        /// the LEFT JOIN, gives a discount of 1. s_price is the discount times x_price, for example
        /// 0.8 × 100 = 80. Unlike GetIndentSub, prices come from b_style.
        /// </summary>
        public DbArray GetQuotaSub(DbFactory db,string defdistype, StringBuilder stb_depot, string temp_mian, object p)
        {
            stb_depot.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_style')<>0 DROP TABLE #temp_style
IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub

SELECT a.depot_id,a.clothing_id,c.style_id,a.nums AS nums,d.j_cost AS j_cost,d.j_price AS j_price,d.x_price,
isnull(
CASE " + defdistype + @" WHEN 0 THEN e.p_dh_dis WHEN 1 THEN e.p_bh_dis WHEN 2 THEN e.p_ph_dis
WHEN 3 THEN e.p_dx_dis WHEN 4 THEN e.p_md_dis END,1) AS discount,isnull(CASE "+ defdistype + @" WHEN 0 THEN e.p_dh_dis WHEN 1 THEN e.p_bh_dis WHEN 2 THEN e.p_ph_dis
WHEN 3 THEN e.p_dx_dis WHEN 4 THEN e.p_md_dis END,1) * d.x_price AS s_price
INTO #temp_sub	
FROM q_depot_quota a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id
INNER JOIN dbo.b_clothing c ON a.clothing_id=c.id
INNER JOIN dbo.b_style d ON c.style_id=d.id
LEFT JOIN dbo.b_merchantdis e ON b.merchant_id=e.code AND e.brand_id = d.brand_id
where user_id=@user_id and isnull(a.nums,0)!=0

SELECT dbo.func_newid() AS sty_id,a.depot_id,a.style_id,ROW_NUMBER() OVER(PARTITION BY a.depot_id ORDER BY a.depot_id,a.style_id) AS boxid
INTO #temp_style
FROM #temp_sub a
GROUP BY  a.depot_id,a.style_id
	
SELECT c.sty_id,c.boxid,dbo.func_newid() AS sub_id,b.new_id AS code,a.clothing_id,a.style_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM #temp_sub a
INNER JOIN " + temp_mian + @" b ON b.depot_id=a.depot_id
INNER JOIN #temp_style c ON c.depot_id = a.depot_id AND c.style_id = a.style_id
ORDER BY code");
            return db.Query(stb_depot.ToString(), p);
        }
        public void AddQuota(DbFactory db, string stb)
        {
            db.Execute(stb, null);
        }
        public void AddQuotaStyle(DbFactory db, string stb)
        {
            db.Execute(stb, null);
        }
        public void AddQuotaSub(DbFactory db, string stb)
        {
            db.Execute(stb, null);
        }
        /// <summary>
        /// Sums spsums per merchant over the u_quota rows whose cz_id is a new_id in temp_mian.
        /// Available balance kyye is yssums − yfsums + p_xysums − (tzsums − fcsums), with nulls
        /// read as 0. For example, 1000 − 200 + 0 − (900 − 0) = −100; adding spsums of 50 gives
        /// −50, which is below 0, so that merchant's u_quota ids are returned. Merchants not in
        /// b_merchant drop out of the INNER JOIN.
        /// </summary>
        public DbArray Check_MerchantAccount_Indent(DbFactory db,string temp_mian)
        {
            var sql = @"IF OBJECT_ID('tempdb..#temp_account')<>0 DROP TABLE #temp_account;
WITH sub AS
(
SELECT b.merchant_id,SUM(b.spsums) AS spsums
FROM " + temp_mian + @" a
INNER JOIN dbo.u_quota b ON a.new_id=b.cz_id
GROUP BY b.merchant_id
),
sub2 AS 
(
SELECT a.id AS merchant_id,ISNULL(b.yssums, 0) - isnull(b.yfsums, 0) + isnull(a.p_xysums, 0)
	- ( isnull(b.tzsums, 0) - isnull(b.fcsums, 0) ) kyye
FROM dbo.b_merchant a
LEFT JOIN dbo.s_merchant_account b on a.id = b.merchant_id
)
SELECT a.merchant_id,kyye+a.spsums AS check_sums
INTO #temp_account
FROM sub a
INNER JOIN sub2 b ON a.merchant_id=b.merchant_id
WHERE kyye+a.spsums<0

SELECT b.id
FROM " + temp_mian + @" a
INNER JOIN dbo.u_quota b ON a.new_id=b.cz_id
INNER JOIN #temp_account c ON c.merchant_id = b.merchant_id";
            // The batch has no parameters, so an empty object is passed.
            return db.Query(sql, new {  });
        }
        /// <summary>
        /// The check is the same as Check_MerchantAccount_Indent, except that temp_mian.new_id is
        /// matched against u_quota.id instead of cz_id.
        /// </summary>
        public DbArray Check_MerchantAccount_Quota(DbFactory db, string temp_mian)
        {
            var sql = @"IF OBJECT_ID('tempdb..#temp_account')<>0 DROP TABLE #temp_account;
WITH sub AS
(
SELECT b.merchant_id,SUM(b.spsums) AS spsums
FROM " + temp_mian + @" a
INNER JOIN dbo.u_quota b ON a.new_id=b.id
GROUP BY b.merchant_id
),
sub2 AS 
(
SELECT a.id AS merchant_id,ISNULL(b.yssums, 0) - isnull(b.yfsums, 0) + isnull(a.p_xysums, 0)
	- ( isnull(b.tzsums, 0) - isnull(b.fcsums, 0) ) kyye
FROM dbo.b_merchant a
LEFT JOIN dbo.s_merchant_account b on a.id = b.merchant_id
)
SELECT a.merchant_id,kyye+a.spsums AS check_sums
INTO #temp_account
FROM sub a
INNER JOIN sub2 b ON a.merchant_id=b.merchant_id
WHERE kyye+a.spsums<0

SELECT b.id
FROM " + temp_mian + @" a
INNER JOIN dbo.u_quota b ON a.new_id=b.id
INNER JOIN #temp_account c ON c.merchant_id = b.merchant_id";
            return db.Query(sql, new { });
        }
    }
}

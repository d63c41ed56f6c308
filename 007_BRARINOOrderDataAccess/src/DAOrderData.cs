/*
 * Serves an order screen with member searches, minimum discount and minimum price checks against
 * dbo.s_followpricestyc, a depot's paramjson, and reads or updates of u_retail and u_retailsub
 * rows. Each method works on the caller's DbBase, so the connection and any transaction belong to
 * the caller. The two member searches build SQL in a SqlBuilderEntity that selects into
 * @@temptable, run it once, and return the builder's TableName instead of rows. The price checks
 * filter on d_type = 3, the given depot, style and color, and a begdate to enddate range
 * containing today.
 */
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Order.DataAccess
{
    public class DAOrderData
    {
        /// <summary>
        /// 按会员编码/会员名称/会员手机号查询会员
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public string searchVipUser(DbBase db, CloudParamEntity p) {
            // Matches the text exactly against code, vipcode, mobtel or name, keeps only members
            // with states = 1, and numbers hits by vipcode in xuhao. The LEFT JOINs keep members
            // with no account, depot or employee, leaving those columns null.
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            sql.AppendLine(@"SELECT a.id,a.vipcode,a.name,a.mobtel,b.centum,a.depot_id ,c.s_name AS depot_name,
	a.employe_id,d.code AS emp_code,d.name AS emp_name,a.comment,
    ROW_NUMBER()OVER(ORDER BY a.vipcode) AS xuhao
into @@temptable
FROM dbo.vip_user a
LEFT JOIN dbo.vip_account b ON a.id = b.vipuser_id
LEFT JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN dbo.b_employe d ON a.employe_id = d.id
WHERE (a.code = @s OR a.vipcode = @s OR a.mobtel = @s
	OR a.name=@s) AND a.states = 1;");

            sql.Execute(new { s = p.Get("vipuser").Value});
            return sql.TableName;
        }

        /// <summary>
        /// 判断最低折扣：2016-07-12
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public bool checkInputStyleMinDiscount2(DbBase db, object where) {
            // Returns true when no active d_type 3 row exists for the depot, style and color. Any
            // such row gives false, whatever its discount. The where object must supply depot_id,
            // style_id and color_id.
            DbObject item = db.QueryItem(@"SELECT discount FROM dbo.s_followpricestyc 
WHERE d_type = 3 AND depot_id = @depot_id AND style_id = @style_id AND color_id = @color_id
	AND CAST(GETDATE() AS DATE) BETWEEN begdate AND enddate;", where);

            if (item.IsEmpty())
            {
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// 判断最低折扣：2016-07-12
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public decimal checkInputStyleMinDiscount(DbBase db, object where)
        {
            // -99 marks that no row was found. A stored discount is returned only when an active
            // row has a discount greater than the @discount in where. Example: passing 0.8 with a
            // stored 0.9 returns 0.9, while a stored 0.7 is filtered out and -99 comes back.
            decimal discount = -99;

            DbObject item = db.QueryItem(@"SELECT discount FROM dbo.s_followpricestyc 
WHERE d_type = 3 AND depot_id = @depot_id AND style_id = @style_id AND color_id = @color_id
    AND discount > @discount
	AND CAST(GETDATE() AS DATE) BETWEEN begdate AND enddate;", where);

            if (item.IsEmpty())
            {
                discount = -99;
                return discount;
            }
            return item.GetDecimal("discount");
        }

        /// <summary>
        /// 店铺实际销售折扣控制
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public DbObject checkdtpDiscount (DbBase db, object where) {

            // Returns the depot's paramjson column as stored, unparsed. The where object must
            // carry depot_id.
            return db.QueryItem("SELECT paramjson FROM b_depot WHERE id= @depot_id;",where);
        }

        /// <summary>
        /// 按会员编码/会员名称/会员手机号查询会员
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public string searchVipUserdpt(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sql = new SqlBuilderEntity(db);
            string num = p.Get("vipuser").Value;
            // System parameter P1012008 picks the matching rule. When it is on, matching is exact
            // on code, vipcode, mobtel and sms_phone, and never on name. When it is off, the text
            // length chooses the rule, so vipuser must not be null there.
            bool limitvip = p.SystemParams.GetBoolean("P1012008");
            if (limitvip)
            {
                // The three variants share their columns and a region filter. A member is kept
                // when func_get_depot_viptype returns its vip type for the current depot, or when
                // its home depot is that depot. The INNER JOIN drops members without a vip_type
                // row, and p1025 and byarea default to 0.
                sql.AppendLine(@"IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,a.vipcode,a.name,a.mobtel,b.centum,a.depot_id ,c.s_name AS depot_name,
	   a.employe_id,d.code AS emp_code,d.name AS emp_name,a.comment,
       ROW_NUMBER()OVER(ORDER BY a.vipcode) AS xuhao,b.balance,b.waysums,a.cr_date,
       e.id AS viptype_id,ISNULL(e.p1025, 0) AS p1025,ISNULL(e.byarea, 0) AS byarea
INTO @@temptable
FROM dbo.vip_user AS a(nolock)
LEFT JOIN dbo.vip_account AS b(nolock) ON a.id = b.vipuser_id
LEFT JOIN dbo.b_depot AS c(nolock) ON a.depot_id = c.id
LEFT JOIN dbo.b_employe AS d(nolock) ON a.employe_id = d.id
INNER JOIN dbo.vip_type AS e(nolock) ON a.viptype_id = e.id
WHERE (
           a.code = @s 
        OR a.vipcode = @s 
        OR a.mobtel = @s
        OR ISNULL(a.sms_phone, '') = @s
) 
AND a.states = 1
--区域控制判断
AND (EXISTS(select 1 from func_get_depot_viptype(@depot_id) as s1 where s1.viptype_id = a.viptype_id) or a.depot_id = @depot_id);
");
            }
            else {
                // Text of 11 or more characters matches vipcode, mobtel and sms_phone by prefix,
                // while code and name stay exact. Shorter text, such as a 6-character code,
                // matches every field exactly.
                if (num.Length >= 11)
                {
                sql.AppendLine(@"IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,a.vipcode,a.name,a.mobtel,b.centum,a.depot_id ,c.s_name AS depot_name,
	   a.employe_id,d.code AS emp_code,d.name AS emp_name,a.comment,
       ROW_NUMBER()OVER(ORDER BY a.vipcode) AS xuhao,b.balance,b.waysums,a.cr_date,
       e.id AS viptype_id,ISNULL(e.p1025, 0) AS p1025,ISNULL(e.byarea, 0) AS byarea
INTO @@temptable
FROM dbo.vip_user AS a(nolock)
LEFT JOIN dbo.vip_account AS b(nolock) ON a.id = b.vipuser_id
LEFT JOIN dbo.b_depot AS c(nolock) ON a.depot_id = c.id
LEFT JOIN dbo.b_employe AS d(nolock) ON a.employe_id = d.id
INNER JOIN dbo.vip_type AS e(nolock) ON a.viptype_id = e.id
WHERE (
        a.code = @s
         OR a.vipcode LIKE @s + '%' 
         OR a.mobtel LIKE @s + '%'
         OR ISNULL(a.sms_phone, '') LIKE @s + '%'
         OR a.name = @s
) 
AND a.states = 1
--区域控制判断
AND (EXISTS(select 1 from func_get_depot_viptype(@depot_id) as s1 where s1.viptype_id = a.viptype_id) or a.depot_id = @depot_id);
");
                }
                else
                {
                    sql.AppendLine(@"IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.id,a.vipcode,a.name,a.mobtel,b.centum,a.depot_id ,c.s_name AS depot_name,
	   a.employe_id,d.code AS emp_code,d.name AS emp_name,a.comment,
       ROW_NUMBER()OVER(ORDER BY a.vipcode) AS xuhao,b.balance,b.waysums,a.cr_date,
       e.id AS viptype_id,ISNULL(e.p1025, 0) AS p1025,ISNULL(e.byarea, 0) AS byarea
INTO @@temptable
FROM dbo.vip_user AS a(nolock)
LEFT JOIN dbo.vip_account AS b(nolock) ON a.id = b.vipuser_id
LEFT JOIN dbo.b_depot AS c(nolock) ON a.depot_id = c.id
LEFT JOIN dbo.b_employe AS d(nolock) ON a.employe_id = d.id
INNER JOIN dbo.vip_type AS e(nolock) ON a.viptype_id = e.id
WHERE (
       a.code = @s 
        OR a.vipcode = @s 
        OR a.mobtel = @s
        OR ISNULL(a.sms_phone, '') = @s
        OR a.name = @s
) 
AND a.states = 1
--区域控制判断
AND (EXISTS(select 1 from func_get_depot_viptype(@depot_id) as s1 where s1.viptype_id = a.viptype_id) or a.depot_id = @depot_id);
");
                }
            
            }

            // depot_id comes from p.Depot_Id and feeds the region filter of whichever variant was
            // appended.
            sql.Execute(new { s = p.Get("vipuser").Value, depot_id = p.Depot_Id });
            return sql.TableName;
        }

        /// <summary>
        /// 更新u_retailsub单据行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void editRetailSub(DbBase db, object data, string id)
        {
            // Writes the columns of data into the u_retailsub row whose id matches.
            db.Update("u_retailsub", data, new { id = id });
        }

        /// <summary>
        /// 获取单据数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getItem(DbBase db,string id)
        {
            // Reads every column of the u_retail row with this id.
            return db.QueryItem("select * from u_retail where id = @id",new{id=id});
        }

        /// <summary>
        /// 判断最低限价
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public DbObject checkInputStyleMinSprice(DbBase db, object where)
        {
            // The result always carries flag, and s_price is added only when flag is true.
            // Example: passing 199 with an active stored 259 gives flag true and s_price 259. A
            // stored 150 fails s_price > @s_price, so flag is false.
            DbObject item = new DbObject();

            DbObject data = db.QueryItem(@"SELECT s_price FROM dbo.s_followpricestyc 
WHERE d_type = 3 AND depot_id = @depot_id AND style_id = @style_id AND color_id = @color_id
    AND s_price > @s_price
	AND CAST(GETDATE() AS DATE) BETWEEN begdate AND enddate;", where);
            if (data.IsEmpty())
            {
                item.Add("flag",false);
                return item;
            }
            item.Add("flag", true);
            item.Add("s_price", data.GetDecimal("s_price"));
            return item;
        }
    }
}

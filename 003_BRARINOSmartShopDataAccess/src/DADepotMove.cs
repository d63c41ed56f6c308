/*
 * Builds and saves a per-user stock transfer plan between sending and receiving depots. getData
 * clears the user's plan and stored depot lists, saves the current depot selection, and fills one
 * builder table with stock, available, sales and in-transit rows tagged by d_type.
 * getData_Style_color and getSize summarise such a table, refreshSetData adds rows that lower
 * available stock, and saveData upserts planned quantities into q_depot_move. GetMove and
 * GetMoveSub read the plan back per depot pair as detail rows. The Get…Style and Get…Summany
 * methods derive per-style rows and totals from saved u_moveplansub or u_movesub lines.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.SmartShop.DataAccess {
    #region [商品铺货计划]
    /// <summary>
    /// 商品铺货计划
    /// </summary>
    public class DADepotMove {

        //商品调拨（新-100000016） ● 数据表
        public string getData(DbFactory db, CloudParamEntity p) {
            // Every statement below reads #setdpt, #getdpt and #sty, none of which is created in
            // this SQL; the three AddPower calls are relied on for them.
            var sb = new SqlBuilderEntity(db);
            sb.AddPowerSetdpt(p);
            sb.AddPowerGetdpt(p);
            sb.AddPowerStyle(p);
            // Sales window in days: a formtype 12 record counts when DATEDIFF in days from its
            // sure_date to today is at most this value, so 7 covers today and the seven days
            // before.
            int day = p.Get("filter_retail_day").ToInt32();//销售天数
            // The user's saved plan and previous depot lists are cleared first, so each call
            // starts a fresh plan.
            sb.AppendLine("DELETE FROM q_depot_move WHERE user_id=@user_id;");
            sb.AppendLine("DELETE FROM q_depot_movegetdpt WHERE user_id=@user_id;");
            sb.AppendLine("DELETE FROM q_depot_movesetdpt WHERE user_id=@user_id;");
            // The current sending and receiving depot selections are stored per user.
            sb.AppendLine("INSERT INTO q_depot_movegetdpt(user_id,depot_id)SELECT @user_id,id FROM #getdpt;");
            sb.AppendLine("INSERT INTO q_depot_movesetdpt(user_id,depot_id)SELECT @user_id,id FROM #setdpt;");
            // Each row is a d_type code, depot, item and quantity: 1001 to 1004 describe sending
            // depots, 2002 to 2004 receiving depots. Summed per depot and item, 1001 rows give the
            // quantity free to send: positive stock plus negated planned quantities, e.g. 12 in
            // stock and 5 planned gives 7. Stock rows with zero, null or negative k_num are left
            // out for 1001, 1002 and 2002.
            sb.AppendLine("CREATE TABLE @@temptable(d_type int,depot_id char(36),clothing_id char(36),nums int);");
            //增加调出库存，预计库存=调出库存-调拨库存
            //计算发货地一（可调库存）
            sb.AppendLine(@"--计算发货地1001可调库存=目前库存-调拨通知占用-已调出数量
INSERT INTO @@temptable
SELECT 1001,a.depot_id,a.clothing_id,a.k_num
FROM dbo.view_b_stock a,dbo.b_clothing t1,#setdpt b,#sty c
WHERE a.depot_id=b.id AND a.clothing_id=t1.id AND t1.style_id=c.id
	AND ISNULL(a.k_num,0)>0
UNION ALL
SELECT 1001,b.id AS depot_id,a.clothing_id,-1*a.nums
FROM q_depot_move a,dbo.b_clothing t1,#setdpt b,#sty c
WHERE a.setdepot_id=b.id AND a.clothing_id=t1.id AND t1.style_id=c.id
    and a.user_id=@user_id;");
            //计算发货地二（目前库存）
            sb.AppendLine(@"--计算发货地1002目前库存=目前库存
INSERT INTO @@temptable
SELECT 1002,a.depot_id,a.clothing_id,a.k_num
FROM dbo.view_b_stock a,dbo.b_clothing t1,#setdpt b,#sty c
WHERE a.depot_id=b.id AND a.clothing_id=t1.id AND t1.style_id=c.id
	AND ISNULL(a.k_num,0)>0;");
            //计算发货地三（指定天数内的销售）
            sb.AppendLine(@"--计算发货地1003销售=指定天数内的销售
INSERT INTO @@temptable
SELECT 1003,a.depot_id,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.b_stock_records a,dbo.b_clothing t1,#setdpt b,#sty c
WHERE a.depot_id=b.id AND a.clothing_id=t1.id AND t1.style_id=c.id
    AND a.formtype = 12 AND DATEDIFF(dd,a.sure_date,GETDATE()) <= @filter_retail_day
GROUP BY a.depot_id,a.clothing_id;");
            //计算发货地四（在途）
            sb.AppendLine(@"--计算发货地1004在途
INSERT INTO @@temptable
SELECT 1004,a.depot_id,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.b_stock_transport a,dbo.b_clothing t1,#setdpt b,#sty c
WHERE a.depot_id=b.id AND a.clothing_id=t1.id AND t1.style_id=c.id
GROUP BY a.depot_id,a.clothing_id;");

            //计算收货地一（目前库存）
            sb.AppendLine(@"--计算收货地2002目前库存
INSERT INTO @@temptable
SELECT 2002,a.depot_id,a.clothing_id,a.k_num
FROM dbo.view_b_stock a,dbo.b_clothing t1,#getdpt b,#sty c
WHERE a.depot_id=b.id AND a.clothing_id=t1.id AND t1.style_id=c.id
	AND ISNULL(a.k_num,0)>0;");

            //计算收货地二（指定天数内的销售）
            sb.AppendLine(@"--计算收货地2003销售
INSERT INTO @@temptable
SELECT 2003,a.depot_id,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.b_stock_records a,dbo.b_clothing t1,#getdpt b,#sty c
WHERE a.depot_id=b.id AND a.clothing_id=t1.id AND t1.style_id=c.id
    AND a.formtype = 12 AND DATEDIFF(dd,a.sure_date,GETDATE()) <= @filter_retail_day
GROUP BY a.depot_id,a.clothing_id;");

            //计算收货地三（在途）
            sb.AppendLine(@"--计算收货地2004在途
INSERT INTO @@temptable
SELECT 2004,a.depot_id,a.clothing_id,SUM(a.nums) AS nums
FROM dbo.b_stock_transport a,dbo.b_clothing t1,#getdpt b,#sty c
WHERE a.depot_id=b.id AND a.clothing_id=t1.id AND t1.style_id=c.id
GROUP BY a.depot_id,a.clothing_id;");


            // All statements run as one batch with user_id and the sales window; 1003 and 2003 sum
            // formtype 12 records inside the window, while 1004 and 2004 take every
            // b_stock_transport row of the depot with no date or receipt filter.
            sb.Execute(new { user_id = p.User_Id, filter_retail_day = day });
            return sb.TableName;
        }


        public void initDataTable(DbBase db,CloudParamEntity p) {
            
        }

        public string getData_Style_color(DbBase db, string table, bool retail_desc) {
            // Default numbering is by style code then color code; with retail_desc it is by total
            // sales descending, and style-colors with no sales have a null total, which SQL Server
            // sorts lowest, so they come last.
            string orderby = "ROW_NUMBER()OVER(ORDER BY bb.styleid,bb.colorid) AS system_xuhao,";
            if (retail_desc) {
                orderby = "ROW_NUMBER()OVER(ORDER BY SUM(CASE WHEN d_type IN(1003,2003) THEN nums END) DESC,bb.styleid,bb.colorid) AS system_xuhao,";
            }
            var sb= new SqlBuilderEntity((DbFactory)db);
            // One row per style and color from the given d_type table: kc_all sums 1002 stock,
            // xs_all sums 1003 and 2003 sales, and image_url prefers the style-color image. Inner
            // joins drop rows whose depot has no parent merchant or whose style and color have no
            // b_stylesubc row.
            sb.AppendFormat(@"SELECT {1}
	styleid,style_name,x_price,colorid,color_name,style_id,color_id,max(image_url) as image_url
	--发货地库存
	,sum(case when d_type=1002 then nums end) as kc_all
	--总销售
	,SUM(CASE WHEN d_type IN(1003,2003) THEN nums END) AS xs_all
into @@temptable
FROM 
(
	SELECT a.d_type,a.nums,c.merchantid,c.s_name AS merchant_name,
	  t1.styleid,t1.s_name AS style_name,ISNULL(t3.image_url,t1.image_url) as image_url,t1.x_price,
	  t2.colorid,t2.colorname AS color_name,c.id AS merchant_id,
	  t1.id AS style_id,t2.id AS color_id,d.sizeid
	FROM {0} a,dbo.b_depot b,dbo.b_merchant c,
		dbo.b_clothing d,b_style t1,b_color t2,dbo.b_stylesubc t3
	WHERE a.depot_id=b.id AND b.parentid=c.id AND a.clothing_id=d.id 
		AND d.style_id=t1.id AND d.color_id=t2.id 
		AND d.style_id=t3.style_id AND d.color_id = t3.color_id
	) bb
GROUP BY styleid,style_name,x_price,colorid,color_name,style_id,color_id;", CheckTableName(table), orderby);
            sb.Execute(null);
            return sb.TableName;
        }

        public void checkData(DbBase db,CloudParamEntity p) {
            var sb = new SqlBuilderEntity((DbFactory)db);
            sb.AddPowerStyle(p);
            // More than 1000 styles in #sty is rejected; exactly 1000 passes.
            sb.AppendLine("select count(*) as sty_count from #sty;");
            DbObject item = sb.QueryItem(null);
            if (item.GetInt32("sty_count") > 1000) {
                throw new ResultException("选择的款式数量超出系统设定的值【1000】");
            }
        }

        public void refreshSetData(DbBase db, DbObject data,CloudParamEntity p) {
            var sb = new StringBuilder();
            // data must carry setdepot_id, nums and clothingid; one 1001 row with nums negated is
            // added per item with that clothingid, so saving 5 lowers that item's summed available
            // quantity by 5. The target table name comes from the temptable parameter and is
            // checked first.
            sb.AppendFormat(@"INSERT INTO {0}(d_type,depot_id,clothing_id,nums)
SELECT 1001 AS d_type,@setdepot_id AS depot_id,b.id,-1*@nums AS nums
FROM  dbo.b_clothing b
WHERE b.clothingid=@clothingid;", CheckTableName(p.Get("temptable").Value));
            ((DbFactory)db).Execute(sb.ToString(), data);
        }

        public void saveData(DbBase db, DbObject data,CloudParamEntity p) {
            // Upsert keyed on user, sending depot, receiving depot and item, with the item found
            // by its clothingid; a matched row has nums replaced, not added to, and if no
            // b_clothing row has that clothingid nothing is written.
            string sql = @"MERGE INTO q_depot_move AS a
USING(
SELECT @user_id AS user_id,t1.id AS clothing_id,@setdepot_id AS setdepot_id,
	@depot_id AS depot_id,@nums AS nums
FROM dbo.b_clothing t1
WHERE t1.clothingid=@clothingid
) AS b ON a.user_id=b.user_id AND a.setdepot_id=b.setdepot_id AND a.depot_id =b.depot_id
    and a.clothing_id=b.clothing_id
WHEN MATCHED THEN UPDATE SET a.nums= b.nums
WHEN NOT MATCHED THEN INSERT(user_id,setdepot_id,depot_id,clothing_id,nums)
VALUES(b.user_id,b.setdepot_id,b.depot_id,b.clothing_id,b.nums);";
            // The key's user_id is taken from the parameter object, not from the submitted data.
            data.Add("user_id", p.User_Id);//这个值必需强制指定!!
            ((DbFactory)db).Execute(sql,data);
        }

        public DbArray getSize(DbBase db,string table) {
            // Sizes present in the table, numbered by display order then size code; grouping by
            // size id gives one row per size however many items use it.
            string sql = string.Format(@"--返回尺码
SELECT ROW_NUMBER()OVER(ORDER BY MAX(c.showorder),c.sizeid) AS size_order,c.sizeid
FROM  {0} a,dbo.b_clothing b,dbo.b_size c
WHERE a.clothing_id=b.id AND b.size_id=c.id
GROUP BY c.id,c.sizeid", CheckTableName(table));
            return ((DbFactory)db).Query(sql, null);
        }

        public DbArray GetMove(DbBase db, string userid) {
            // Users are matched on plat_user.userid, not on the id stored in q_depot_move;
            // DISTINCT gives one row per sending and receiving depot pair, with both merchants.
            string sql = string.Format(@"SELECT DISTINCT a.setdepot_id,c.merchant_id as setmerchant_id,a.depot_id,d.merchant_id 
FROM q_depot_move a
INNER JOIN plat_user b ON a.user_id=b.id
INNER JOIN dbo.b_depot c ON a.setdepot_id=c.id
INNER JOIN dbo.b_depot d ON a.depot_id=d.id
WHERE b.userid=@userid");
            return ((DbFactory)db).Query(sql, new { userid = userid });
        }

        public void AddMovePlan(DbBase db,object data) {
            ((DbFactory)db).Insert("u_moveplan", data);
        }

        public DbArray GetMoveSub(DbBase db,string userid,string setdepot_id,string depot_id) {
            // Plan lines of one user and depot pair, skipping null or zero quantities, priced from
            // b_clothing with discount 1 and s_price equal to x_price.
            string sql = string.Format(@"WITH sub AS 
(
SELECT a.clothing_id,a.nums 
FROM q_depot_move a
INNER JOIN plat_user b ON a.user_id=b.id
WHERE b.userid=@userid AND a.setdepot_id=@setdepot_id AND a.depot_id=@depot_id
)
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,b.j_cost,b.j_price,b.x_price,1 AS discount,b.x_price AS s_price
FROM sub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE isnull(a.nums,0)!=0");
            return ((DbFactory)db).Query(sql, new { userid = userid, setdepot_id = setdepot_id, depot_id = depot_id });
        }

        public void AddMovePlanSub(DbBase db, object data) {
            ((DbFactory)db).Insert("u_moveplansub", data);
        }

        public DbArray GetMovePlanStyle(DbBase db, string id) {
            // One row per style over the u_moveplansub lines of document @id: nums summed, other
            // values by MAX, boxid in style-code order.
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_moveplansub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return ((DbFactory)db).Query(sql, new { id = id });
        }

        public void AddMovePlanStyle(DbBase db, object data) {
            ((DbFactory)db).Insert("u_moveplanstyle", data);
        }

        public DbObject GetMovePlanSummany(DbBase db, string id) {
            // Quantity and amount totals over the u_moveplansub lines of document @id; null when
            // there are none.
            return ((DbFactory)db).Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_moveplansub where code=@id
             ", new { id = id });

        }

        public void UpdateMovePlanSummany(DbBase db, object data, string code) {
            ((DbFactory)db).Update("u_moveplan", data, new { id = code });
        }

        public DbObject check_status(DbBase db,string id) {
            return ((DbFactory)db).Single(@"select id,chk_sure,sure from u_moveplan where id=@id", new { id = id });
        }

        public void check_chksure(DbBase db,string id) {
            // Approval needs at least one detail line with non-zero nums; lines with null nums do
            // not count, because null != 0 is not true in SQL.
            if (!((DbFactory)db).ExistsSql(@"select top 1 1 from u_moveplansub where code=@id and nums != 0", new { id = id })) {
                throw new ResultException("没有录入单据明细，不允许审核！");
            }
        }

        public void AddMove(DbBase db, object data) {
            ((DbFactory)db).Insert("u_move", data);
        }

        public void AddMSell(DbBase db, object data) { 
            ((DbFactory)db).Insert("u_msell", data);
        }

        public void AddMoveSub(DbBase db, object data) {
            ((DbFactory)db).Insert("u_movesub", data);
        }

        public DbArray GetMoveStyle(DbBase db, string id) {
            // The same per-style roll-up over u_movesub lines of document @id.
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_movesub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return ((DbFactory)db).Query(sql, new { id = id });
        }

        public void AddMoveStyle(DbBase db, object data) {
            ((DbFactory)db).Insert("u_movestyle", data);
        }

        public DbObject GetMoveSummany(DbBase db, string id) {
            return ((DbFactory)db).Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id = id });

        }

        public void UpdateMoveSummany(DbBase db, object data, string code) {
            ((DbFactory)db).Update("u_move", data, new { id = code });
        }


        public string queryMovePlanDataSql(DbReport db, CloudParamEntity p) {
            var sb = new SqlBuilderEntity((DbFactory)db);
            // Copies the user's plan, with depot, style, color and size codes and names, into a
            // builder table; the returned text is a FROM clause aliasing that table as a, for a
            // caller to put its own SELECT in front of.
            sb.AppendFormat(@"SELECT b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name,
	e.styleid,e.s_name AS style_name,f2.colorid,f2.colorname as color_name,d.sizeid,f.showorder as size_order,
	a.nums
INTO @@temptable
FROM dbo.q_depot_move a,dbo.b_depot b,dbo.b_depot c,dbo.b_clothing d,dbo.b_style e,b_size f,b_color f2
WHERE a.setdepot_id=b.id AND a.depot_id=c.id
	AND a.clothing_id=d.id AND d.size_id=f.id AND d.color_id=f2.id
	AND d.style_id=e.id
	AND a.user_id = @user_id");
            sb.Execute(new { user_id = p.User_Id });
            return "from " + sb.TableName + " as a";
        }

        /// <summary>
        /// Table names formatted into SQL may hold only letters, digits and _ # . [ ] @ $; any
        /// other character throws ResultException, and null or empty passes through unchanged.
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

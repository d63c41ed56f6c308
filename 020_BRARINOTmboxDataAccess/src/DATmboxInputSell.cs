/*
 * Supports packing boxes against sales and quota orders and keeps the pick record in u_sellpick up
 * to date. addRefsub or addQuotaRefsub fills u_tmboxref with target quantities and prices.
 * copySubTobox seeds a box with what the other boxes linked through cz_id have not yet taken.
 * editSub, editTmboxSub and updateBoxSummary change box lines and the box total. The pick-record
 * methods write box counts and taker details as given values, as increments, or recomputed from
 * all boxes of an order.
 */
using Cloud.Public;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace BRARINO.Tmbox.DataAccess
{
    public class DATmboxInputSell
    {
        /// <summary>
        /// 添加识别盒参照子单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void addRefsub(DbBase db, string code)
        {
            // The reference rows are rebuilt from the sale's own lines after the old rows for the
            // same code are deleted. nums is summed and each price column takes its MAX per
            // clothing_id.
            string strsql = @"DELETE FROM u_tmboxref WHERE code=@code;
INSERT INTO u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	a.code,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM dbo.u_sellsub a WHERE a.code=@code
GROUP BY a.code,a.clothing_id";

            db.Execute(strsql, new { code});
        }


        /// <summary>
        /// 获取额度订货单
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject getQuota(DbBase db, string cz_id)
        {
            return db.QueryItem("select * from u_quota where id = @cz_id",
                new { cz_id });
        }

        /// <summary>
        /// 获取订单数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getSell(DbBase db, string code)
        {
            return db.QueryItem("select * from u_sell where id = @code", new { code });
        }

        /// <summary>
        /// 添加额度已出货参照子单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void addQuotaRefsub(DbBase db, string code, string quota_cz_id)
        {
            // Rows are stored under @code but read from the quota's lines (@cz_id), so the
            // reference for this code mirrors the quota order, not a sale.
            string strsql = @"DELETE FROM u_tmboxref WHERE code=@code;
INSERT INTO u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	@code as code,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM dbo.u_quotasub a 
WHERE a.code=@cz_id
GROUP BY a.code,a.clothing_id";

            db.Execute(strsql, new { code, cz_id= quota_cz_id });
        }


        /// <summary>
        /// 通过识别盒获取衣服ID
        /// </summary>
        /// <param name="db"></param>
        /// <param name="clothingid"></param>
        /// <returns></returns>
        public string getClothingId(DbBase db,string clothingid)
        {
            // Only clothingid is read from the columns returned here.
            string strsql = @"select clothingid as clothingid,code,tmid,
styleid,colorid,sizeid
from b_clothingsub where tmid=@clothingid";

            return db.QueryItem(strsql, new { clothingid }).GetString("clothingid");
        }

        /// <summary>
        /// 更新识别识子单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void editSub(DbBase db,object p)
        {
            // A matched id adds the passed nums to the stored value and treats NULL on either side
            // as 0. For example, 3 stored plus 2 passed gives 5. New lines get both timestamps set
            // to the current time.
            string strsql = @"MERGE dbo.u_tmboxsub AS aa
USING
(
	SELECT @id AS id,@code AS code,@clothing_id AS clothing_id,@nums AS nums
	) AS bb ON aa.id=bb.id
WHEN NOT MATCHED 
THEN INSERT(id,code,clothing_id,nums,update_date,cr_date)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,getdate(),getdate())
WHEN MATCHED THEN 
UPDATE SET aa.nums= isnull(aa.nums,0) + isnull(bb.nums,0),aa.update_date=getdate();";

            db.Execute(strsql, p);


        }

        /// <summary>
        /// 更新识别识单汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void updateBoxSummary(DbBase db, string id)
        {
            // A single aggregate row is always produced, so a box with no lines gets znums 0.
            string strsql = @"with sub as
(
    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id
)
update a
set a.znums = isnull(b.znums,0)
from u_tmbox a,sub b where a.id=b.code;";

            db.Execute(strsql, new { id });
        }

        /// <summary>
        /// Sell子单数据赋值到识别子单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="box_id"></param>
        public void copySubTobox(DbBase db,string id,string box_id)
        {
            // Deleting this box's lines first keeps them out of the subtraction. For example, a
            // sale of 8 with 5 in other linked boxes gives this box 3, and items with nothing left
            // are omitted.
            string strsql = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
WITH sub AS
(
	SELECT clothing_id,nums FROM u_sellsub WHERE code = @id
	UNION ALL
    SELECT clothing_id,-1*nums FROM dbo.u_tmboxsub a,dbo.u_tmbox b 
	WHERE a.code=b.id AND b.cz_id = @id
)
INSERT INTO u_tmboxsub(id,code,clothing_id,nums)
SELECT dbo.func_newid(),@boxid,sub.clothing_id,SUM(sub.nums)
FROM sub 
GROUP BY sub.clothing_id
HAVING SUM(sub.nums) > 0;";

            db.Execute(strsql, new { id, boxid= box_id });
        }

        public void editSellStates(DbBase db, int? states, string code)
        {
            // Writes the given states, which may be null, to every pick row with this code.
            db.Update("u_sellpick", new { states }, new { code });
        }


        public DbObject getItemSub(DbBase db, string id)
        {
            string sql = "select id,nums from u_tmboxsub where id = @id";
            return db.QueryItem(sql, new { id });
        }


        public DbObject getRefNums(DbBase db, object where)
        {
            // where must carry cz_id and clothing_id, and cz_id is matched against the reference
            // code column.
            return db.QueryItem(@"SELECT nums FROM u_tmboxref 
WHERE code = @cz_id AND clothing_id = @clothing_id", where);
        }


        public void editTmboxSub(DbBase db, object where)
        {
            // Adds @nums to the line's current count and treats a NULL count as 0.
            string sql = @"update a
    set a.nums = isnull(a.nums,0) + @nums
from u_tmboxsub a
where a.id = @id";
            db.Execute(sql, where);
        }

        /// <summary>
        /// 更新挑拣单数量和拿货员
        /// </summary>
        /// <param name="db"></param>
        /// <param name="box_nums"></param>
        /// <param name="code"></param>
        /// <param name="take_name"></param>
        /// <param name="take_date"></param>
        public void editSellPickBoxNums(DbBase db, int box_nums, string code, string take_name, DateTime take_date)
        {
            // Sets the box count directly, while editboxNums adds to it.
            db.Update("u_sellpick", new { box_nums, take_name, take_date }, new { code });
        }


        /// <summary>
        /// 存在识别盒单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existTmbox(DbBase db, string id)
        {
            // Single quotes in id are doubled so the value stays inside the SQL string literal.
            return db.Exists("u_tmbox", $"  cz_id='{id?.Replace("'", "''")}'");
        }

        public void adducodeuse(DbLabel db, string sql)
        {
            // The SQL runs as given, with no parameters, on a DbLabel connection, not a DbBase.
            db.Execute(sql, null);
        }

        /// <summary>
        /// 出货调整数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        public void editboxNums(DbBase db, object where)
        {
            // Increments the pick count instead of setting it, and counts NULL on either side as
            // 0.
            db.Execute("UPDATE u_sellpick SET box_nums = ISNULL(box_nums,0) + ISNULL(@nums,0) WHERE code = @code", where);
        }


        /// <summary>
        /// 更新taki信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        public void UpdateBoxTakeInfo(DbBase db, object where)
        {
            // box_nums is recomputed as the sum of the lines of every box whose cz_id is the order
            // code, so it replaces any earlier increments. If no box lines exist, the subquery
            // yields NULL. Inside the subquery the alias a means u_tmbox, not the outer
            // u_sellpick.
            string sql = @"
UPDATE a SET box_nums=(
    SELECT SUM(nums) AS box_nums 
    FROM u_tmbox a
    INNER JOIN dbo.u_tmboxsub b ON a.id=b.code
	WHERE a.id=b.code AND a.cz_id = @code 
),take_name=@take_name,take_date=@take_date FROM u_sellpick a
WHERE a.code = @code";
            db.Execute(sql, where);
        }

        public DbObject getsell(DbBase db,string id)
        {
            // Reads the same table as getSell, keyed by id, but through db.Single.
            return db.Single("select * from u_sell where id=@id", new { id });
        }
        public void addsell(DbBase db,object data)
        {
            db.Insert("u_sell", data);
        }
    }
}

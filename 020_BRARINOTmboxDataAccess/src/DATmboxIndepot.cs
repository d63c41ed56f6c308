/*
 * Builds and refreshes packing-box data for a stock-in document or a stock-in plan, using SQL
 * batches run through DbBase.Execute or QueryItem. The reference builders work out what is still
 * outstanding on a source document. They add its lines and subtract confirmed follow-up documents
 * that point back to the same source through cz_id. The copy methods fill a box with what is left
 * of a document after the other boxes already linked to it. editSub and updateBoxSummary then
 * adjust single box lines and recompute the box total.
 */
using Cloud.Public;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
namespace BRARINO.Tmbox.DataAccess
{
    public class DATmboxIndepot
    {
        /// <summary>
        /// 调拨单生成识别盒参照子单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void IndepotplanaddRefsub(DbBase db, string code)
        {

            // The reference rows for @id are deleted first, so repeated calls rebuild them instead
            // of duplicating them. Each quantity is the source make lines minus the lines of
            // confirmed (sure>0) plans that share the same cz_id, and this includes this plan once
            // it is confirmed. For example, 10 made and 3 in confirmed plans gives 7. Prices are
            // MAX per clothing_id, and with no HAVING filter, zero or negative remainders are
            // stored too.
            string sqlstr = @"DECLARE @czid VARCHAR(100);
SELECT @czid = cz_id FROM dbo.u_indepotplan a WHERE a.id = @id;

DELETE FROM u_tmboxref WHERE code= @id;
WITH sub AS 
(
	SELECT b.clothing_id,b.nums,b.j_cost,b.j_price,b.x_price,b.s_price,b.discount 
	FROM dbo.u_make a,dbo.u_makesub b WHERE a.id = b.code AND a.id = @czid
	UNION ALL
	SELECT b.clothing_id,-1*b.nums,b.j_cost,b.j_price,b.x_price,b.s_price,b.discount  
	FROM u_indepotplan a,u_indepotplansub b WHERE a.id = b.code AND a.cz_id > 0 AND a.cz_id = @czid AND a.sure>0
	)
INSERT INTO dbo.u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	@id,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM sub a
GROUP BY a.clothing_id;
";

            db.Execute(sqlstr, new { id = code });
        }

        /// <summary>
        /// 添加识别盒参照子单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void addRefsub(DbBase db, string code)
        {

            // Same pattern one level down: the source is the plan named by this stock-in's cz_id,
            // minus the confirmed stock-ins linked to that plan.
            string sqlstr = @"DECLARE @czid VARCHAR(100);
SELECT @czid = cz_id FROM dbo.u_indepot a WHERE a.id = @id;

DELETE FROM u_tmboxref WHERE code= @id;
WITH sub AS 
(
	SELECT b.clothing_id,b.nums,b.j_cost,b.j_price,b.x_price,b.s_price,b.discount 
	FROM dbo.u_indepotplan a,dbo.u_indepotplansub b WHERE a.id = b.code AND a.id = @czid
	UNION ALL
	SELECT b.clothing_id,-1*b.nums,b.j_cost,b.j_price,b.x_price,b.s_price,b.discount  
	FROM u_indepot a,u_indepotsub b WHERE a.id = b.code AND a.cz_id > 0 AND a.cz_id = @czid AND a.sure>0
	)
INSERT INTO dbo.u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	@id,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM sub a
GROUP BY a.clothing_id;
";

            db.Execute(sqlstr, new { id = code });
        }
        /// <summary>
        /// 通过识别盒获取衣服ID
        /// </summary>
        /// <param name="db"></param>
        /// <param name="clothingid"></param>
        /// <returns></returns>
        public string getClothingId(DbBase db,string clothingid)
        {
            string strsql = @"select clothingid as clothingid from b_clothingsub where tmid=@clothingid";

            // Reads clothingid from the row whose tmid equals the value passed in.
            return db.QueryItem(strsql, new { clothingid }).GetString("clothingid");
        }


        /// <summary>
        /// 更新识别识子单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void editSub(DbBase db,object p)
        {
            // The merge is keyed only on id. A new id inserts a line, and an existing id has its
            // nums overwritten with the passed value, not added to it. p must supply id, code,
            // clothing_id and nums.
            string strsql = @"MERGE dbo.u_tmboxsub AS aa
USING
(
	SELECT @id AS id,@code AS code,@clothing_id AS clothing_id,@nums AS nums
	) AS bb ON aa.id=bb.id
WHEN NOT MATCHED 
THEN INSERT(id,code,clothing_id,nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums)
WHEN MATCHED THEN 
UPDATE SET aa.nums=bb.nums;";

            db.Execute(strsql, p);

        }

        /// <summary>
        /// 更新识别识单汇总数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void updateBoxSummary(DbBase db, string id)
        {
            // The CTE aggregates without GROUP BY, so it always yields one row. With no box lines,
            // SUM is NULL and znums becomes 0.
            string strsql = @"with sub as
(
    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id
)
update a
set a.znums = isnull(b.znums,0)
from u_tmbox a,sub b where a.id=b.code;";

            db.Execute(strsql, new { id });
        }


        public void copySubTobox(DbBase db,string id,string box_id)
        {
            // The box's own lines are deleted first so they are not subtracted below. The
            // remainder per item is the stock-in quantity minus the quantities in every box whose
            // cz_id is this stock-in. For example, 10 received and 4 already boxed puts 6 in this
            // box, and HAVING drops items that are fully boxed.
            string strsql = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
WITH sub AS
(
	SELECT clothing_id,nums FROM u_indepotsub WHERE code = @id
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


        public void IndepotplancopySubTobox(DbBase db, string id, string box_id)
        {
            // Same as copySubTobox, but the quantities come from the plan lines.
            string strsql = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
WITH sub AS
(
	SELECT clothing_id,nums FROM u_indepotplansub WHERE code = @id
	UNION ALL
    SELECT clothing_id,-1*nums FROM dbo.u_tmboxsub a,dbo.u_tmbox b 
	WHERE a.code=b.id AND b.cz_id = @id
	)
INSERT INTO u_tmboxsub(id,code,clothing_id,nums)
SELECT dbo.func_newid(),@boxid,sub.clothing_id,SUM(sub.nums)
FROM sub 
GROUP BY sub.clothing_id
HAVING SUM(sub.nums) > 0;";

            db.Execute(strsql, new { id, boxid = box_id });
        }

    }
}

/*
 * Fills the box tables for an inventory (u_inventory) document. addRefsub rebuilds the u_tmboxref
 * reference lines from the plan named by the inventory's cz_id, less confirmed inbound quantities.
 * editSub writes a single box line. copySubTobox fills a box with whatever the inventory lines
 * still need. updateBoxSummary stores a box's total quantity in u_tmbox.znums.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.DataAccess
{
    public class DATmboxInventory
    {
        /// <summary>
        /// 增加盘库中需要获取外单上的商品
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void addRefsub(DbBase db,string code)
        {
            // Finds the plan id in the inventory's cz_id, then replaces the reference lines stored
            // under the inventory id. Plan lines count positive; lines of confirmed inbounds (sure
            // > 0) on that plan count negative. The net is summed per item. For example, 10
            // planned and 6 received gives 4. There is no HAVING clause, so items with a net of
            // zero or less are still inserted.
            string s = @"DECLARE @czid VARCHAR(100);
SELECT @czid = cz_id FROM dbo.u_inventory a WHERE a.id = @id;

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

            db.Execute(s, new object[] { new { id = code } });


        }

        public string getClothingId(DbBase db,string clothingid)
        {
            // Looks up the clothingid of the b_clothingsub row whose tmid matches the given value.
            string s = @"select clothingid as clothingid from b_clothingsub where tmid=@clothingid";
            return db.QueryItem(s, new object[] { new { clothingid } }).GetString("clothingid");
        }

        public void editSub(DbBase db, object p)
        {
            // MERGE on the line id: a new id inserts the whole line, while an existing id only has
            // nums overwritten, leaving code and clothing_id unchanged. p must supply id, code,
            // clothing_id and nums.
            string s = @"MERGE dbo.u_tmboxsub AS aa
USING
(
	SELECT @id AS id,@code AS code,@clothing_id AS clothing_id,@nums AS nums
	) AS bb ON aa.id=bb.id
WHEN NOT MATCHED 
THEN INSERT(id,code,clothing_id,nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums)
WHEN MATCHED THEN 
UPDATE SET aa.nums=bb.nums;";
            db.Execute(s, new object[] { p });


        }

        public void updateBoxSummary(DbBase db, string id)
        {
            // The CTE aggregates without GROUP BY, so it yields exactly one row even when the box
            // has no lines. isnull then writes 0 rather than NULL.
            string s = @"with sub as
(
    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id
)
update a
set a.znums = isnull(b.znums,0)
from u_tmbox a,sub b where a.id=b.code;";
            db.Execute(s, new object[] { new { id } });
        }

        public void copySubTobox(DbBase db, string id, string box_id)
        {
            // The box's own lines are deleted first, so the remainder counts only the other boxes
            // of the source. For example, 10 on the source with 4 in other boxes puts 6 into this
            // box. Fully packed or over-packed items get no line.
            string s = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
WITH sub AS
(
	SELECT clothing_id,nums FROM u_inventorysub WHERE code = @id
	UNION ALL
    SELECT clothing_id,-1*nums FROM dbo.u_tmboxsub a,dbo.u_tmbox b 
	WHERE a.code=b.id AND b.cz_id = @id
	)
INSERT INTO u_tmboxsub(id,code,clothing_id,nums)
SELECT dbo.func_newid(),@boxid,sub.clothing_id,SUM(sub.nums)
FROM sub 
GROUP BY sub.clothing_id
HAVING SUM(sub.nums) > 0;";
            db.Execute(s, new object[] { new { id, boxid = box_id } });
        }
    }
}

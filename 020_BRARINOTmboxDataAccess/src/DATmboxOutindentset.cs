/*
 * Fills the box tables for u_outindentset documents. The reference lines in u_tmboxref come either
 * from the document's own lines or, through addRefchkSub, from the lines of a u_outindentchk
 * record. Two lookups return the header row of either table. copySubTobox fills a box with what is
 * unpacked, and updateBoxSummary stores a box's total in u_tmbox.znums.
 */
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.DataAccess
{
    public class DATmboxOutindentset
    {
        /// <summary>
        /// 由出货通知单进入的单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void addRefsub(DbBase db,string code)
        {
            // Replaces the reference lines with the u_outindentsetsub lines summed per item. Each
            // price or discount is the MAX of that item's lines.
            string s= @"DELETE FROM u_tmboxref WHERE code=@code;
INSERT INTO u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	a.code,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM dbo.u_outindentsetsub a WHERE a.code=@code
GROUP BY a.code,a.clothing_id";

            db.Execute(s, new object[] { new { code } });

        }

        /// <summary>
        /// 获取出货通知单的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getOutindentSet(DbBase db,string code)
        {
            // Returns the u_outindentset row whose id equals code.
            return db.QueryItem("select * from u_outindentset where id = @code",new object[] { new { code } });
        }

        /// <summary>
        /// 获取入货通知单验收单的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public DbObject getOutindentChk(DbBase db, string code)
        {
            // Returns the u_outindentchk row whose id equals code.
            return db.QueryItem("select * from u_outindentchk where id = @code", new object[] { new { code } });
        }

        /// <summary>
        /// 根据入货通知单的验收的商品来做参考
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="cz_id"></param>
        public void addRefchkSub(DbBase db, string code,string cz_id)
        {
            // The lines are read from u_outindentchksub under cz_id but stored under code, so the
            // reference belongs to the box document. Since only one source code is read, grouping
            // by a.code still gives one row per item.
            string s = @"DELETE FROM u_tmboxref WHERE code=@code;
INSERT INTO u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	@code,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM dbo.u_outindentchksub a WHERE a.code=@cz_id
GROUP BY a.code,a.clothing_id";

            db.Execute(s, new object[] { new { code, cz_id } });

        }

        public void updateBoxSummary(DbBase db, string id)
        {
            // The CTE always yields one row, so a box without lines is set to 0.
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
            // Clears this box, then stores the notice quantity minus what other boxes of the
            // notice hold. Items the other boxes already hold in full get no line.
            string s = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
WITH sub AS
(
	SELECT clothing_id,nums FROM u_outindentsetsub WHERE code = @id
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

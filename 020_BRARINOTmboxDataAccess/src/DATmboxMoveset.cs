/*
 * Fills the box tables for move (u_move) documents in two ways. One path works from the move's own
 * lines. The other collects every move whose getbox_id names the document. addRefsub or
 * AddGetRefSub rebuilds the u_tmboxref reference lines. copySubTobox or copyGetSubTobox fills a
 * box with what is still unpacked. updateBoxSummary stores a box's total in u_tmbox.znums.
 */
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.DataAccess
{
    public class DATmboxMoveset
    {

        public void addRefsub(DbBase db, string code)
        {
            // Replaces the reference lines of the move with its u_movesub lines, summed per item.
            // Each price or discount is the MAX across that item's lines.
            string s = @"DELETE FROM u_tmboxref WHERE code=@code;
INSERT INTO u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	a.code,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM dbo.u_movesub a WHERE a.code=@code
GROUP BY a.code,a.clothing_id";

            db.Execute(s, new object[] { new { code } });


        }

        /// <summary>
        /// 此单据是由调拨单获取的
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        public void AddGetRefSub(DbBase db, string code)
        {
            // Collects the lines of every move whose getbox_id equals the code. Quantities of the
            // same item on several moves are summed into one reference row.
            string s = @"DELETE FROM u_tmboxref WHERE code=@code;
INSERT INTO u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	@code,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM dbo.u_movesub a,u_move b 
WHERE b.id = a.code AND b.getbox_id = @code
GROUP BY a.clothing_id";

            db.Execute(s, new object[] { new { code } });


        }

        public void updateBoxSummary(DbBase db, string id)
        {
            // The aggregate without GROUP BY always yields one row, so a box with no lines gets
            // znums 0.
            string s = @"with sub as
(
    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id
)
update a
set a.znums = isnull(b.znums,0)
from u_tmbox a,sub b where a.id=b.code;";
            db.Execute(s, new object[] { new { id } });
        }

        public void copyGetSubTobox(DbBase db, string id, string box_id)
        {
            // Clears this box, then uses as its source all move lines whose move has getbox_id
            // equal to id, less what other boxes with that cz_id hold. For example, moves of 4 and
            // 6 with 3 already boxed put 7 here. Items with nothing left get no line.
            string s = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
WITH sub AS
(
	SELECT clothing_id,nums FROM u_movesub a,u_move b
            WHERE a.code = b.id and b.getbox_id = @id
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

        public void copySubTobox(DbBase db, string id, string box_id)
        {
            // Clears this box, then stores the move quantity minus what other boxes already hold,
            // for example 12 - 5 = 7. An item the other boxes already hold in full gets no line.
            string s = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
WITH sub AS
(
	SELECT clothing_id,nums FROM u_movesub WHERE code = @id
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

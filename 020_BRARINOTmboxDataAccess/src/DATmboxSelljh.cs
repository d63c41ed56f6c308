/*
 * Fills the box tables for a combined sell document that links several sell bills through
 * u_selljhcode. addRefsub sums the linked u_sellsub lines into u_tmboxref. copySubTobox fills a
 * box from u_selljhsub less what other boxes hold. updateBoxSummary and UpdateBoxTakeInfo write
 * box totals to u_tmbox and u_sellpick.
 */
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.DataAccess
{
    public class DATmboxSelljh
    {

        public void addRefsub(DbBase db, string code)
        {
            // Lines of every sell bill listed in u_selljhcode for this code are merged. The same
            // item on several bills is summed into one row stored under code, for example 2 + 3 =
            // 5.
            string s = @"DELETE FROM u_tmboxref WHERE code=@code;
INSERT INTO u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	@code as code,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM dbo.u_sellsub a
WHERE a.code IN(SELECT t1.cz_id FROM dbo.u_selljhcode t1 WHERE t1.code= @code)
GROUP BY a.clothing_id";

            db.Execute(s, new object[] { new { code } });


        }


        public void updateBoxSummary(DbBase db, string id)
        {
            // The CTE always yields one row, so a box with no lines gets znums 0.
            string s = @"with sub as
(
    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id
)
update a
set a.znums = isnull(b.znums,0)
from u_tmbox a,sub b where a.id=b.code;";
            db.Execute(s, new object[] { new { id } });
        }

        public void UpdateBoxTakeInfo(DbBase db, object where)
        {
            // where must carry code, take_name and take_date. box_nums becomes the total of all
            // box lines whose box has cz_id equal to code. With no such lines the SUM gives NULL.
            db.Execute(@"
UPDATE a SET box_nums=(
    SELECT SUM(nums) AS box_nums 
    FROM u_tmbox a
    INNER JOIN dbo.u_tmboxsub b ON a.id=b.code
	WHERE a.id=b.code AND a.cz_id = @code
),take_name=@take_name,take_date=@take_date FROM u_sellpick a
WHERE a.code = @code", new object[] { where });

        }

        /// <summary>
        /// 根据合并加盟店配货生成箱单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="box_id"></param>
        public void copySubTobox(DbBase db, string id, string box_id)
        {
            // Clears this box, then fills it with the combined sell lines not yet packed in any
            // other box. Items the other boxes already hold in full get no line.
            string s = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
WITH sub AS
(
	SELECT clothing_id,nums FROM u_selljhsub WHERE code = @id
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

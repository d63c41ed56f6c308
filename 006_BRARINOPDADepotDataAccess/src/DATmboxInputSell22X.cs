/*
 * Prepares and maintains packing data for shipping documents. addRefsub rebuilds the reference
 * quantities in u_tmboxref from the document's u_sellsub lines; editSub saves one scanned line;
 * copySubTobox fills a box with what is still unpacked; updateBoxSummary writes the box total. The
 * remaining methods update the status and box count in u_sellpick, check whether a document
 * already has boxes, and log tag use.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.PDADepot.DataAccess
{
    public class DATmboxInputSell22X
    {
        #region 发货明细扫描条码

        public void addRefsub(DbFactory db, String code)
        {
            // Deleting first makes the call repeatable: the reference is rebuilt from the current
            // document lines each time. Lines of the same item are merged, so quantities 3 and 4
            // become one reference line of 7, and prices are taken with MAX when lines differ.
            string sqlCmd = @"DELETE FROM u_tmboxref WHERE code=@code;
INSERT INTO u_tmboxref(id,code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)
SELECT dbo.func_newid() AS id,
	a.code,a.clothing_id,
	SUM(nums) AS nums,MAX(a.j_cost) AS j_cost,
	MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.s_price) AS s_price,MAX(a.discount) AS discount
FROM dbo.u_sellsub a WHERE a.code=@code
GROUP BY a.code,a.clothing_id";
            db.Execute(sqlCmd, new { code=code });
        }


        //查找吊颈标，获取内部条码
        public string getClothingId(DbFactory db, string clothingid)
        {

            // Looks up a row by its tag barcode (tmid) and returns its clothingid column.
            string sqlCmd = @"select clothingid as clothingid,code,tmid,
styleid,colorid,sizeid
from b_clothingsub where tmid=@clothingid";
            return db.QueryItem(sqlCmd, new { clothingid = clothingid }).GetString("clothingid");
        }
        #endregion

        #region 装箱单扫描数量
        public void editSub(DbFactory db, object p)
        {
            // Matching is by line id only. An existing line has its quantity replaced, not
            // increased, while code and clothing_id stay unchanged; otherwise a line is inserted.
            // p must supply id, code, clothing_id and nums.
            string sqlCmd = @"MERGE dbo.u_tmboxsub AS aa
USING
(
	SELECT @id AS id,@code AS code,@clothing_id AS clothing_id,@nums AS nums
	) AS bb ON aa.id=bb.id
WHEN NOT MATCHED 
THEN INSERT(id,code,clothing_id,nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums)
WHEN MATCHED THEN 
UPDATE SET aa.nums=bb.nums;";
            db.Execute(sqlCmd, p);
        }



        /// <summary>
        /// 更新装箱数
        /// </summary>
        public void updateBoxSummary(DbFactory db, String id)
        {
            // An aggregate without GROUP BY always returns one row, so a box with no lines still
            // matches and gets znums 0 through isnull.
            string sqlCmd = @"with sub as
(
    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id
)
update a
set a.znums = isnull(b.znums,0)
from u_tmbox a,sub b where a.id=b.code;";
            db.Execute(sqlCmd, new { id =id });
        }


        public void copySubTobox(DbFactory db,string id,string box_id)
        {
            // Fills the box with what is left to pack: the ordered quantity minus what all boxes
            // of the order hold. The delete runs first so this box's own lines do not count
            // against it. Example: ordered 10, other boxes 7 gives a line of 3. Items that are
            // already fully packed get no line.
            string sqlCmd = @"DELETE FROM dbo.u_tmboxsub WHERE code = @boxid;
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
            db.Execute(sqlCmd, new { id = id, boxid = box_id });
        }
        #endregion

        #region 更新发货单状态
        public void editSellStates(DbFactory db ,int? states,string code)
        {
            // states is nullable; passing null writes NULL to every u_sellpick row with this code.
            db.Update("u_sellpick",new {states=states},new {code=code});
        }
        /// <summary>
        /// 记录装箱单号箱数
        /// </summary>
        public void editSellPickBoxNums(DbFactory db, int box_nums, String code)
        {
            db.Update("u_sellpick", new { box_nums = box_nums},new { code=code});
        }
        #endregion

        #region tmbox

        public  bool existTmbox(DbFactory db,string id)
        {
            // True as soon as any box references this document through cz_id.
            return db.ExistsSql("select top 1 1 from u_tmbox where cz_id = @cz_id", new { cz_id = id });
        }
        #endregion

        /// <summary>
        /// 增加吊牌使用记录
        /// </summary>
        public void adducodeuse(Cloud.Public.DbLabel db, Object data)
        {
            ((DbFactory)db).Insert("tm_formlist",data);
        }
    }
}

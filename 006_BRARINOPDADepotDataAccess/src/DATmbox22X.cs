/*
 * Reads and writes packing boxes in u_tmbox and their item lines in u_tmboxsub, each box tied to a
 * parent document through cz_id, with every statement run through the DbFactory passed in.
 * Scanning a whole carton works in steps: checkczBox validates a carton template from u_stylebox
 * against the document, addczBox records or removes the binding in u_tmbox_czbox, addczboxSub adds
 * or subtracts the carton's item quantities, and refreshSummarySub writes the new total back to
 * the box. The filter_czbox_del parameter switches these calls between adding and removing, so
 * each call in one scan must see the same value. In removal mode checkczBox requires the binding
 * to exist, so it has to run before addczBox deletes it.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace BRARINO.PDADepot.DataAccess
{
    public class DATmbox22X
    {
        /// <summary>
        /// 查询装箱单
        /// </summary>
        public DbArray query(DbFactory db, String code)
        {
            // Returns every box of one document, sorted by box number, with the depot shown as
            // "[depotid]name". The print-info join is a left join, so boxes never printed still
            // appear with null print columns. Boxes whose depot row is missing are dropped by the
            // inner join.
            string sqlCmd = @"SELECT a.*,'['+b.depotid+']'+b.s_name AS depot_name,
	c.prn_name,c.prn_date,c.prn_count
FROM dbo.u_tmbox a
INNER JOIN  dbo.b_depot b ON a.depot_id  = b.id 
LEFT JOIN dbo.s_print_info c ON a.id = c.code
WHERE a.cz_id = @code
ORDER BY a.sellbox;";
            return db.Query(sqlCmd, new { code = code });

        }

        #region 序列号

        /// <summary>
        ///  生成当前发货单的下一个箱子号
        /// </summary>
        public int getBox(DbFactory db, string cz_id)
        {
            // isnull turns "no boxes yet" into 0, so the first box of a document gets number 1;
            // with boxes 1 to 3 already stored the next is 4.
            string sqlCmd = @"select isnull(max(sellbox),0) as sellbox from u_tmbox where cz_id = @cz_id";
            DataTable dt = db.QueryTable(sqlCmd, new { cz_id = cz_id });
            int sellbox = (int)dt.Rows[0]["sellbox"];
            return ++sellbox;
        } 

        #endregion

        /// <summary>
        /// 查询装箱单
        /// </summary>
        public DataTable queryItem(DbFactory db, String id)
        {
            // Same depot label as query, but for a single box by its own id; the table is empty if
            // the id or its depot row is missing.
            string sqlCmd = @"SELECT a.*,'['+b.depotid+']'+b.s_name AS depot_name
FROM dbo.u_tmbox a,dbo.b_depot b
WHERE a.depot_id=b.id
	AND a.id=@id";

            return db.QueryTable(sqlCmd, new { id = id });

        }
        /// <summary>
        /// 增加装箱单
        /// </summary>
        public void add(DbFactory db, object data)
        {
            db.Insert("u_tmbox", data);
        }

        /// <summary>
        /// 编辑装箱单
        /// </summary>
        public void edit(DbFactory db, object data, String p)
        {
            db.Update("u_tmbox", data, new { id = p });
        }

        /// <summary>
        /// Removes the box header and the rows keyed by the box id in three related tables. Item
        /// lines in u_tmboxsub and carton bindings in u_tmbox_czbox are not deleted here; delSub
        /// removes those.
        /// </summary>
        public void del(DbFactory db, String id)
        {
            db.Delete("u_tmbox", new { id = id });
            db.Delete("u_tmboxref", new {code=id});
            db.Delete("u_tmboxcloth", new { code = id });
            db.Delete("u_tmboxrefget", new { code = id });
        }

        #region 装箱单商品
        /// <summary>
        /// 增加装箱单商品
        /// </summary>
        public void addsub(DbFactory db, object data)
        {
            db.Insert("u_tmboxsub", data);
        }

        /// <summary>
        /// 编辑装箱单商品
        /// </summary>
        public void editsub(DbFactory db, object data, String id)
        {
            db.Update("u_tmboxsub", data, new { id = id });


        }

        public void delsubItem(DbFactory db, String id)
        {
            db.Delete("u_tmboxsub", new { id = id });
        }

        /// <summary>
        /// 删除装箱明细
        /// </summary>
        public void delSub(DbFactory db, String code)
        {
            db.Delete("u_tmboxsub", new { code = code });
            // The anonymous object new { code } has a property named code, the same as writing
            // code = code.
            db.Delete("u_tmbox_czbox", new { code });
        }

        /// <summary>
        /// 统计装箱总数
        /// </summary>
        public int getSubZnums(DbFactory db, String code)
        {
            String sqlCmd = "select sum(nums) as znums from u_tmboxsub where code=@code";

            return db.QueryItem(sqlCmd, new { code = code }).GetInt32("znums");
        }

        public DataTable getSub(DbFactory db, string code,string cz_id)
        {
            // Merges three sources per item: the document's reference quantity (ref_nums), what
            // the document's other boxes hold (nums), and this box's own line (input_nums).
            // Example: reference 10, other boxes 6, this box 2 gives 10, 6 and 2 on one row. id is
            // this box's line id, or a new id from func_newid when the box has no line for that
            // item yet. Items without matching clothing, style, color or size rows are dropped.
            string sqlCmd = @"--参数：参照单据编号 装箱单id
WITH sub AS 
(
	--参照数量
	SELECT NULL AS id,clothing_id,nums AS ref_nums,CAST(NULL AS INT) AS nums,CAST(NULL AS INT) AS input_nums 
	FROM dbo.u_tmboxref a WHERE a.code=@cz_id
	--汇总数量
	UNION ALL
	SELECT NULL AS id,clothing_id,NULL AS ref_nums,nums,NULL AS input_nums
	FROM dbo.u_tmboxsub a,dbo.u_tmbox b
	WHERE a.code=b.id AND b.cz_id=@cz_id AND b.id<>@code
	UNION ALL	
	--本次装箱数
	SELECT id,clothing_id,NULL AS ref_nums,NULL AS nums,nums AS input_nums
	FROM dbo.u_tmboxsub 
	WHERE code= @code
	)
SELECT ISNULL(MAX(a.id),dbo.func_newid()) AS id,a.clothing_id,SUM(a.ref_nums) AS ref_nums,
	SUM(a.nums) AS nums ,SUM(a.input_nums) AS input_nums,
	MAX(c.styleid) AS styleid,MAX(c.s_name) AS s_name,
	MAX(c.x_price) AS x_price,MAX(d.colorid) AS colorid,
	MAX(d.colorname) AS colorname,MAX(e.sizeid) AS sizeid,
    MAX(b.clothingid) AS clothingid,MAX(c.image_url) AS image_url
FROM sub a,dbo.b_clothing b,dbo.b_style c ,dbo.b_color d,dbo.b_size e
WHERE a.clothing_id=b.id AND b.style_id=c.id AND b.color_id=d.id
	AND b.size_id=e.id
GROUP BY a.clothing_id
ORDER BY MAX(c.styleid),MAX(d.colorid),MAX(e.showorder),MAX(e.sizeid)";
            return db.QueryTable(sqlCmd, new {code=code,cz_id=cz_id});

        }
        #endregion

        #region 装箱单按箱扫描
        /// <summary>
        /// 获取装箱档案(国际)
        /// </summary>
        /// <param name="boxid">装箱档案商品编号</param>
        public DbArray getczBoxSub(DbFactory db, String boxid)
        {
           // Returns the lines of the carton templates with this boxid, keeping only lines with a
           // positive quantity.
           string sqlCmd=@"SELECT a.id,b.clothing_id,b.nums,b.comment
FROM dbo.u_stylebox a,dbo.u_styleboxsub b
WHERE a.id = b.code
	AND ISNULL(b.nums,0)>0
    AND a.boxid = @boxid";
           
            return db.Query(sqlCmd, new {boxid=boxid });
        }


        public int refreshSummarySub(DbFactory db, String id)
        {
            // Sums this box's lines, stores the sum in znums and returns it. With no lines SUM
            // yields NULL, so znums is set to NULL.
            string sqlCmd = @"DECLARE @znum INT;
SET @znum = (SELECT SUM(nums) FROM dbo.u_tmboxsub t1 WHERE t1.code = @id);
UPDATE a
SET a.znums=@znum
FROM dbo.u_tmbox a
WHERE a.id =@id;
SELECT @znum AS znums;";
            return db.QueryItem(sqlCmd, new { id = id }).GetInt32("znums");
        }
        public void checkczBox(DbFactory db, string id, string boxid,CloudParamEntity p)
        {
            // Finds a template with this boxid that has at least one positive line; its id is the
            // key used in u_tmbox_czbox.
            string sqlCmd = @"SELECT TOP 1 a.id 
FROM dbo.u_stylebox a,dbo.u_styleboxsub b
WHERE a.id = b.code
	AND ISNULL(b.nums,0)>0
    AND a.boxid = @boxid;";
            var dt = db.QueryItem(sqlCmd, new {  boxid = boxid });
            string box_id = dt.GetString("id");
            //可能没有箱子
            if (dt.Count == 0)
            {
                throw new Cloud.Public.Entity.ResultException("装箱档案不存在或没有设置商品明细，不允许此操作！");
            }
            
            //箱子是否扫描或取消
            if (!p.CheckParameter("filter_czbox_del"))
            {
                // In add mode the join through cz_id checks every box of the same document, so a
                // carton can be bound only once per document, not merely once per box.
                sqlCmd = @"SELECT TOP 1 1
FROM dbo.u_tmbox a,u_tmbox_czbox b,dbo.u_tmbox c
WHERE a.id = b.code AND a.cz_id = c.cz_id AND c.id = @code
	AND b.czbox_id = @box_id";

                if (db.ExistsSql(sqlCmd, new { code = id, box_id = box_id }))
                {
                    throw new Cloud.Public.Entity.ResultException("业务单据已扫描该箱，不允许此操作！");
                }
            }
            else
            {
                // In removal mode the carton must already be bound to this box.
                sqlCmd = @"SELECT TOP 1 1
FROM u_tmbox_czbox b
WHERE b.code = @code
	AND b.czbox_id = @box_id";

                if (!db.ExistsSql(sqlCmd, new { code = id, box_id = box_id }))
                {
                    throw new Cloud.Public.Entity.ResultException("业务单据没有扫描该箱，不允许此操作！");
                }
            }
            //按照业务单据数量进行控制上限
            if (p.CheckParameter("filter_byczform"))
            {
                // The reference quantity comes from the document of box id, while packed
                // quantities are read for the document named by the request parameter "code"; both
                // must be the same document. Items missing from u_tmboxref count as reference 0,
                // so any positive packed quantity for them fails the check.
                if (p.CheckParameter("filter_czbox_del"))
                {
                    // Removal: reference minus (packed minus carton) per item. Removing lowers the
                    // packed quantity, so this fails only where the document was already over its
                    // reference by more than the carton holds.
                    sqlCmd = @"WITH sub AS
(
	SELECT a.clothing_id,a.nums AS ref_nums,0 AS nums 
    FROM dbo.u_tmboxref a,u_tmbox b 
    WHERE a.code = b.cz_id and b.id = @code
	UNION ALL
	SELECT b.clothing_id,0,b.nums FROM dbo.u_tmboxsub b ,u_tmbox b1 
        WHERE b.code = b1.id and b1.cz_id = @cz_id
	UNION ALL
	SELECT c.clothing_id,0,-1*c.nums FROM dbo.u_styleboxsub c WHERE c.code = @box_id
	)
SELECT TOP 1 sub.clothing_id
FROM sub 
GROUP BY sub.clothing_id
HAVING SUM(ISNULL(sub.ref_nums,0) - ISNULL(sub.nums,0)) <0;";

                    if (db.ExistsSql(sqlCmd, new { code = id, box_id = box_id, cz_id = p.Get("code").Value }))
                    {
                        throw new Cloud.Public.Entity.ResultException("超出参照数量，不允许此操作！");
                    }
                }
                else
                {
                    // Add: reference minus (packed plus carton) per item; for example reference
                    // 10, packed 8, carton 3 gives -1, and the scan is rejected.
                    sqlCmd = @"WITH sub AS
(
	SELECT a.clothing_id,a.nums AS ref_nums,0 AS nums FROM dbo.u_tmboxref a,u_tmbox b 
    WHERE a.code = b.cz_id and b.id = @code
	UNION ALL
	SELECT b.clothing_id,0,b.nums FROM dbo.u_tmboxsub b,u_tmbox b1  
            WHERE b.code = b1.id and b1.cz_id = @cz_id
	UNION ALL
	SELECT c.clothing_id,0,c.nums FROM dbo.u_styleboxsub c WHERE c.code = @box_id
	)
SELECT TOP 1 sub.clothing_id
FROM sub 
GROUP BY sub.clothing_id
HAVING SUM(ISNULL(sub.ref_nums,0) - ISNULL(sub.nums,0)) <0;";

                    if (db.ExistsSql(sqlCmd, new { code = id, box_id = box_id, cz_id = p.Get("code").Value }))
                    {
                        throw new Cloud.Public.Entity.ResultException("超出参照数量，不允许此操作！");
                    }
                }
            }

            if (p.CheckParameter("filter_czbox_del"))
            {
                // Removal: packed quantity across all boxes of the document minus the carton, per
                // item. Example: packed 2, carton 3 gives -1, so a carton cannot be removed when
                // its items are no longer there.
                sqlCmd = @"WITH sub AS
(
	SELECT b.clothing_id,b.nums FROM dbo.u_tmboxsub b,u_tmbox b1 
        WHERE b.code = b1.id and b1.cz_id = @cz_id
	UNION ALL
	SELECT c.clothing_id,-1*c.nums FROM dbo.u_styleboxsub c WHERE c.code = @box_id
	)
SELECT TOP 1 sub.clothing_id
FROM sub 
GROUP BY sub.clothing_id
HAVING SUM(ISNULL(sub.nums,0)) <0;";

                if (db.ExistsSql(sqlCmd, new { code = id, box_id = box_id, cz_id = p.Get("code").Value }))
                {
                    throw new Cloud.Public.Entity.ResultException("按箱扫描后明细有负数，不允许此操作！");
                }
            }
            else
            {
                // Add: packed plus carton per item. All template lines are included here, not only
                // positive ones, so this fails only when existing totals plus the carton are still
                // below zero.
                sqlCmd = @"WITH sub AS
(
	SELECT b.clothing_id,b.nums FROM dbo.u_tmboxsub b,u_tmbox b1 
        WHERE b.code = b1.id and b1.cz_id = @cz_id
	UNION ALL
	SELECT c.clothing_id,c.nums FROM dbo.u_styleboxsub c WHERE c.code = @box_id
	)
SELECT TOP 1 sub.clothing_id
FROM sub 
GROUP BY sub.clothing_id
HAVING SUM(ISNULL(sub.nums,0)) <0;";

                if (db.ExistsSql(sqlCmd, new { code = id, box_id = box_id, cz_id = p.Get("code").Value }))
                {
                    throw new Cloud.Public.Entity.ResultException("按箱扫描后明细有负数，不允许此操作！");
                }
            }
            

        }

        public void delStates(DbFactory db, string id,string boxid)
        {
            // Here id is a document id (matched against cz_id), not a box id as in most other
            // methods. The method deletes that document's scan records for every template with
            // this boxid.
            db.Execute(@"delete a from u_styleboxstates a
WHERE EXISTS(SELECT 1 FROM dbo.u_stylebox t1 WHERE t1.id = a.code AND t1.boxid = @boxid)
	AND a.cz_id = @cz_id;",new {  boxid = boxid,  cz_id = id });
        }
        /// <summary>
        /// 记录箱子加边扫描记录
        /// </summary>
        public void addStates(DbFactory db, string id, string boxid,CloudParamEntity p)
        {
            // Inserts one record per u_stylebox row with this boxid, with the form type derived
            // from the menu id, the current user and the current time.
            string sqlCmd = @"INSERT INTO u_styleboxstates(id,code,cz_id,d_type,cr_date,cr_name)
SELECT dbo.func_newid(),t1.id,@cz_id,dbo.func_getmenu_formtype(@menuid),GETDATE(),@cr_name
FROM dbo.u_stylebox t1
WHERE t1.boxid = @boxid; ";
            db.Execute(sqlCmd, new {boxid=boxid ,cz_id=id,cr_name = p.UserName,menuid=p.MenuId});
        }

        /// <summary>
        /// 获取对应的国标装箱单
        /// </summary>
        public String getczbox_id(DbFactory db, string boxid)
        {
            string sqlCmd = @"select id from u_stylebox where boxid = @boxid";
            return db.QueryItem(sqlCmd, new { boxid = boxid }).GetString("id");
        }

        /// <summary>
        ///  绑定箱子
        /// </summary>
        public void addczBox(DbFactory db, string id, string boxid, CloudParamEntity p)
        {

            // The lookup goes only by boxid, without the positive-line filter used in checkczBox.
            String box_id = getczbox_id(db, boxid);
            if (p.CheckParameter("filter_czbox_del"))
            {
                // Removes the binding of this box only; bindings of other boxes in the same
                // document stay.
                String sqlCmd = @"delete from u_tmbox_czbox where code = @code and czbox_id= @box_id";
                db.Execute(sqlCmd, new { code = id, box_id = box_id });
            }
            else
            {
                // Inserts a new row on every call; checkczBox in add mode is what rejects a carton
                // already bound to the document.
                String sqlCmd = @"insert into u_tmbox_czbox(id,code,czbox_id,cr_date)
values(dbo.func_id(),@code,@box_id,getdate())";
                db.Execute(sqlCmd, new { code = id, box_id = box_id });
            }

        }

        /// <summary>
        /// 按箱增加或扣减装箱单商品
        /// </summary>
        public void addczboxSub(DbFactory db, string id, string boxid, CloudParamEntity p)
        {

            if (p.CheckParameter("filter_czbox_del"))
            {
                String sqlCmd = @"MERGE INTO dbo.u_tmboxsub AS a
USING
(
	SELECT t2.clothing_id,-1*t2.nums as nums
	FROM dbo.u_stylebox t1,dbo.u_styleboxsub t2
	WHERE t1.id = t2.code
		AND t1.boxid=@boxid
	) AS b ON a.code=@code AND a.clothing_id=b.clothing_id
WHEN MATCHED THEN UPDATE SET a.nums = ISNULL(a.nums,0)+ISNULL(b.nums,0)
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums)
VALUES(dbo.func_id(),@code,b.clothing_id,b.nums);";
                db.Execute(sqlCmd, new { code = id, boxid=boxid });
            }
            else
            {
                // Same merge with positive quantities: adds the carton to existing item lines and
                // inserts lines for items the box does not hold yet. Null carton quantities add 0
                // to existing lines.
                String sqlCmd = @"MERGE INTO dbo.u_tmboxsub AS a
USING
(
	SELECT t2.clothing_id,t2.nums as nums
	FROM dbo.u_stylebox t1,dbo.u_styleboxsub t2
	WHERE t1.id = t2.code
		AND t1.boxid=@boxid
	) AS b ON a.code=@code AND a.clothing_id=b.clothing_id
WHEN MATCHED THEN UPDATE SET a.nums = ISNULL(a.nums,0)+ISNULL(b.nums,0)
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums)
VALUES(dbo.func_id(),@code,b.clothing_id,b.nums);";
                db.Execute(sqlCmd, new { code = id, boxid = boxid });
            }
           
        }
        #endregion
    }
}

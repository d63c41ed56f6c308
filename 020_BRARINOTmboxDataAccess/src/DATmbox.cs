/*
 * Reads and writes packing boxes for a reference document. u_tmbox holds one header row per box,
 * grouped by cz_id and numbered by sellbox, and u_tmboxsub holds per-item quantities whose code is
 * the box id. Quantities arrive either item by item through MERGE upserts or as a whole style box.
 * For a style box, checkczBox validates the scan, and addczBox, addczboxSub and the state methods
 * record it; all of these read the same filter_czbox_del flag, which turns the operation into a
 * removal. refreshSummarySub writes the line total back to the header, and the reporting methods
 * prepend a seat temp-table batch before summarising quantities by box, style, colour or size.
 */
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.DataAccess {
        /// <summary>
        /// Holds no fields; every method works only through the connection object passed to it.
        /// </summary>
        public class DATmbox {
        
            /// <summary>
            /// Lists every box of one reference document in box-number order. The depot label is
            /// built as '[' + depotid + ']' + s_name, so depotid A01 with name Main gives
            /// [A01]Main. Both joins are outer, so a box with no depot or no print record still
            /// appears with null columns, and a box with several print records appears once per
            /// record.
            /// </summary>
            public DbArray query(DbBase db, string code) {
	string sql = @"SELECT a.*,'['+b.depotid+']'+b.s_name AS depot_name,
	c.prn_name,c.prn_date,c.prn_count
FROM dbo.u_tmbox a
left JOIN  dbo.b_depot b ON a.depot_id  = b.id 
LEFT JOIN dbo.s_print_info c ON a.id = c.code
WHERE a.cz_id = @code
ORDER BY a.sellbox;";
	return db.Query(sql, new {code = code});
}

public int getBox(DbBase db,string cz_id)
{
	// ISNULL turns the empty case into 0, so the first box of a document gets number 1. With boxes
	// 1, 2 and 5 already present the result is 6, because only the maximum is used and gaps are
	// never reused.
	string sql = @"select isnull(max(sellbox),0) as sellbox from u_tmbox where cz_id = @cz_id";
	DataTable table = db.QueryTable(sql, new {cz_id = cz_id});
	// An aggregate without GROUP BY always yields exactly one row, so Rows[0] exists; the direct
	// cast expects sellbox to come back as an integer column.
	int box = (int)table.Rows[0]["sellbox"];
	return box+1;
}
        public DbObject getNumsAndRefNums(DbBase db, string code, string clothing_id)
        {
            // The first SELECT totals the item across every box of the document and defaults to 0,
            // so boxes holding 3 and 4 give znums 7. @znums2 stays NULL when the document has no
            // reference row for the item, so ref_nums then comes back null rather than 0. Both
            // values are returned in one row.
            string sql = @"DECLARE @znums INT,@znums2 INT;
SELECT @znums = ISNULL(SUM(b.nums),0)
FROM u_tmbox a,u_tmboxsub b 
WHERE a.id = b.code AND a.cz_id = @code
	AND b.clothing_id  = @clothing_id;
SELECT @znums2=nums 
FROM u_tmboxref 
WHERE code = @code AND clothing_id = @clothing_id;
SELECT @znums AS znums,@znums2 AS ref_nums;";
            return db.QueryItem(sql, new {code = code, clothing_id = clothing_id});
        }

        public DataTable queryItem(DbBase db, string id)
        {
            // Uses the same depot label as query, but returns a single box by its id and leaves
            // out the print-info columns.
            string sql = @"SELECT a.*,'['+b.depotid+']'+b.s_name AS depot_name
FROM dbo.u_tmbox a LEFT JOIN dbo.b_depot b ON a.depot_id=b.id
WHERE a.id=@id";
            return db.QueryTable(sql, new {id = id});
        }

        public void add(DbBase db, object data)
        {
            db.Insert("u_tmbox", data);
        }

        public void edit(DbBase db, object data, string p)
        {
            // Only the row whose id equals p is updated.
            db.Update("u_tmbox", data, new {id = p});
        }

        public void del(DbBase db, string id)
        {
            // The header is removed first. Then every row whose code equals the box id is deleted
            // from the five related tables, which include the lines and the scanned style-box
            // links.
            db.Delete("u_tmbox", new {id = id});

            db.Delete("u_tmboxref", new {code = id});
            db.Delete("u_tmboxcloth", new {code = id});
		    db.Delete("u_tmboxrefget", new {code = id});
		    db.Delete("u_tmboxsub", new {code = id});
		    db.Delete("u_tmbox_czbox", new {code = id});
        }

        public void InputTmSub(DbFactory db, object data)
        {
	// Upserts one item line keyed by box (code) and clothing_id. On a match the incoming quantity
	// is added, with nulls treated as 0, and update_date is stamped, so an existing 5 plus @nums 2
	// becomes 7. Otherwise a new row is inserted with the supplied id, so data must carry id,
	// code, clothing_id and nums even though id is only used on insert.
	string sql = @"MERGE  INTO u_tmboxsub AS aa
USING
(
	SELECT @id AS id,@code AS code,@clothing_id AS clothing_id,@nums AS nums
	) AS bb ON aa.code = bb.code AND aa.clothing_id=bb.clothing_id 
WHEN MATCHED THEN UPDATE SET aa.nums = ISNULL(aa.nums,0) + ISNULL(bb.nums,0),aa.update_date=getdate()
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums);";
	db.Execute(sql,data);
}



        public bool ExistsFormChksure(DbBase db, string cz_id, int dtype)
        {
            // Returns true when the view has a row with this id and dtype whose chk_sure is above
            // zero.
            string sql = "select 1 from [view_tmbox_parent_form] where dtype = @dtype and id = @cz_id and chk_sure > 0";
            return db.ExistsSql(sql, new {cz_id = cz_id, dtype = dtype});
        }

        public void addBoxCount(DbBase db, object data)
        {
            // Upserts the pick record keyed by code. A new code is inserted with all seven
            // supplied values. An existing code only has box_count raised by the incoming
            // box_count (stored 3 plus 1 gives 4), and states, prn_count, box_nums and the tz
            // fields keep their stored values.
            string sql = @"MERGE INTO dbo.u_sellpick  AS aa
USING
(
	SELECT @code AS code,@states AS states,@prn_count AS prn_count,
		@box_nums AS box_nums,@tz_name AS tz_name,@tz_date AS tz_date,
		@box_count AS box_count
	) AS bb ON aa.code = bb.code
WHEN NOT MATCHED THEN INSERT(code,states,prn_count,box_nums,tz_name,tz_date,box_count)
	VALUES(bb.code,bb.states,bb.prn_count,bb.box_nums,bb.tz_name,bb.tz_date,bb.box_count)
WHEN MATCHED THEN UPDATE SET aa.box_count=ISNULL(aa.box_count,0) + bb.box_count;";
            db.Execute(sql, data);
        }

        public void addsub(DbBase db, object data)
        {
	db.Insert("u_tmboxsub",data);
}

public void editsub(DbBase db, object data, string id)
{
	// Updates the single line with this id; elsewhere lines are matched by box and item instead.
	db.Update("u_tmboxsub",data,new {id = id});
}

public void addrefsub(DbBase db, string box_id, string cz_id)
{
	// Seeds the box with one zero-quantity line for each item in the document's reference
	// quantities, each with a fresh id from func_id. Later upserts keyed on box and item then find
	// an existing row for every referenced item.
	string sql = @"INSERT INTO u_tmboxsub(id,code,clothing_id,nums)
SELECT dbo.func_id(),@box_id,clothing_id,0
FROM u_tmboxref
WHERE code = @code;";
	db.Execute(sql,new {box_id = box_id,code = cz_id});
}

public void delsubItem(DbBase db, string id)
{
	db.Delete("u_tmboxsub",new {id = id});
}
		
/// <summary>
/// 装箱单明细
/// </summary>
public void delSub(DbBase db, string code)
{
	// Clears every line and every scanned style-box link of the box but leaves the header; the
	// header's znums is not recalculated here, refreshSummarySub does that.
	db.Delete("u_tmboxsub",new {code = code});
	db.Delete("u_tmbox_czbox",new {code = code});
}
		
		/// <summary>
		/// 面单打印页面关系表
		/// </summary>
		/// <param name="db"></param>
		/// <param name="box_id"></param>
		public void delformlist(DbBase db, string box_id) {
			// The SQL builder needs a DbFactory, so a DbBase of any other runtime type makes this
			// cast throw InvalidCastException. Every label row whose box_id is this box is
			// deleted.
			var ztDialogDA = new Cloud.Public.Entity.SqlBuilderEntity((DbFactory)db);
			ztDialogDA.Append("delete from @@dblabel.dbo.tm_formlist where box_id = @box_id;");
			ztDialogDA.Execute(new {box_id = box_id});
		}

public bool existsSellBox(DbBase db, string cz_id, int sellbox, string id)
{
	// The id <> @id exclusion lets a box keep its own number when edited. With boxes 1 and 2 on a
	// document, saving box 2 as number 2 passes, and as number 1 fails. For a new box, any id not
	// yet in the table turns this into a plain duplicate check.
	string sql = "select id from u_tmbox where cz_id = @cz_id and sellbox = @sellbox and id <> @id";
	return db.ExistsSql(sql,new {cz_id = cz_id,sellbox = sellbox,id = id});
}

public int getSubZnums(DbBase db, string code)
{
	string sql = "select sum(nums) as znums from u_tmboxsub where code=@code";
	// Totals all line quantities of one box and reads the single aggregate row back as an int.
	return db.QueryItem(sql,new {code = code}).GetInt32("znums");
}
			
/// <summary>
/// 参照数量和明细[装箱单id和参照单据id(出库通知单/内调配货单)]
/// </summary>
/// <param name="code">装箱单id</param>
/// <param name="cz_id">参照单据id</param>
public DataTable getSub(DbBase db, string code, string cz_id)
{
    // The CTE stacks three kinds of rows that fill separate columns: the document's referenced
    // quantities go into ref_nums, quantities already packed in the document's other boxes go into
    // nums, and this box's own lines, with their ids, go into input_nums. Grouping by item merges
    // them, so reference 10, other boxes 4 and this box 3 give ref_nums 10, nums 4 and input_nums
    // 3. An item missing from a branch gets null there, and the inner joins to clothing, style,
    // colour and size drop items that lack master data.
    string sql = @"--参数：参照单据编号 装箱单id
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
    // The id column is this box's line id when one exists; otherwise func_newid supplies a fresh
    // one, so every row carries an id even for items not yet packed in this box.
    return db.QueryTable(sql, new {code = code, cz_id = cz_id});
}
			
public DbObject getBoxItem(DbBase db, string id)
		{
			// Returns the bare header row without the depot label.
			return db.QueryItem("select * from u_tmbox where id = @id",new {id = id});
		}
		
/// <summary>
/// 装箱档案明细
/// </summary>
/// <param name="boxid">装箱规则id</param>
public DbArray getczBoxSub(DbBase db, string boxid)
{
	// Returns the item lines of every style box with this boxid and skips lines whose quantity is
	// zero or null.
	string sql = @"SELECT a.id,b.clothing_id,b.nums,b.comment
FROM dbo.u_stylebox a,dbo.u_styleboxsub b
WHERE a.id = b.code
	AND ISNULL(b.nums,0)>0
    AND a.boxid = @boxid";
	return db.Query(sql,new {boxid = boxid});
}
		
public int refreshSummarySub(DbBase db, string id)
{
	// In one batch, recomputes the box total from its lines, stores it in the header's znums and
	// returns it, so lines holding 3 and 4 give 7. With no lines, SUM yields NULL and the header's
	// znums is set to NULL.
	string sql = @"DECLARE @znum INT;
SET @znum = (SELECT SUM(nums) FROM dbo.u_tmboxsub t1 WHERE t1.code = @id);
UPDATE a
SET a.znums=@znum
FROM dbo.u_tmbox a
WHERE a.id =@id;
SELECT @znum AS znums;";
	return db.QueryItem(sql,new {id = id}).GetInt32("znums");
}
		/// <summary>
		/// 判断数据
		/// </summary>
		/// <param name="id"></param>
		/// <param name="boxid"></param>
	    public void checkczBox(DbBase db, string id, string boxid, CloudParamEntity p)
        {
            // Finds a style box with this boxid that has at least one positive line; its id
            // becomes the @box_id used by every later check. If no such row exists the scan is
            // rejected.
            string sql = @"SELECT TOP 1 a.id 
FROM dbo.u_stylebox a,dbo.u_styleboxsub b
WHERE a.id = b.code
	AND ISNULL(b.nums,0)>0
    AND a.boxid = @boxid;";
            DbObject item = db.QueryItem(sql, new {boxid = boxid});
            string bid = item.GetString("id");
            if (item.Count == 0)
            {
                throw new ResultException("装箱档案不存在或没有设置商品明细，不允许此操作！");
            }

            //按箱限制
            if (!p.CheckParameter("filter_czbox_del"))
            {
                // Adding a scan: c is this box and a is every box of the same document, so the
                // scan fails if any box of the document already links to this style box.
                sql = @"SELECT TOP 1 1
FROM dbo.u_tmbox a,u_tmbox_czbox b,dbo.u_tmbox c
WHERE a.id = b.code AND a.cz_id = c.cz_id AND c.id = @code
	AND b.czbox_id = @box_id";
                if (db.ExistsSql(sql, new {code = id, box_id = bid}))
                    throw new ResultException("业务单据已扫描该箱，不允许此操作！");
            }
            else
            {
                // Removing a scan: only this box's own links count, and the style box must be
                // among them.
                sql = @"SELECT TOP 1 1
FROM u_tmbox_czbox b
WHERE b.code = @code
	AND b.czbox_id = @box_id";
                if (!db.ExistsSql(sql, new {code = id, box_id = bid}))
                    throw new ResultException("业务单据没有扫描该箱，不允许此操作！");
            }

            //参照数量
            if (p.CheckParameter("filter_byczform"))
            {
                if (p.CheckParameter("filter_czbox_del"))
                {
                    // This reference limit applies only when filter_byczform is on. For each item,
                    // the referenced quantity minus the document's packed quantity must stay
                    // non-negative after the style box is taken out. Reference 10, packed 8 and a
                    // style box of 3 give 10 - (8 - 3) = 5, which is allowed.
                    sql = @"WITH sub AS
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
                    // The reference quantities come from the document of box @code, while the
                    // packed totals use the request's code parameter as the document id.
                    if (db.ExistsSql(sql, new {code = id, box_id = bid, cz_id = p.Get("code").Value}))
                    {
                        throw new ResultException("超出参照数量，不允许此操作！");
                    }
                }
                else
                {
                    // Adding: the style box's quantities count as packed, so reference 10, packed
                    // 8 and a style box of 3 give 10 - 11 = -1 and the scan is rejected as
                    // exceeding the reference.
                    sql = @"WITH sub AS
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
                    if (db.ExistsSql(sql, new {code = id, box_id = bid, cz_id = p.Get("code").Value}))
                    {
                        throw new ResultException("超出参照数量，不允许此操作！");
                    }
                }
            }

            //按箱扫描版本
            if (p.CheckParameter("filter_czbox_del"))
            {
                // Runs whatever the reference flag is set to. In removal mode, the document's
                // packed total per item minus the style box must not go below zero: packed 2 with
                // a style box of 3 gives -1, and the removal is refused.
                sql = @"WITH sub AS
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
                if (db.ExistsSql(sql, new {code = id, box_id = bid, cz_id = p.Get("code").Value}))
                    throw new ResultException("按箱扫描后明细有负数，不允许此操作！");
            }
            else
            {
                // Adding: the quantities are summed instead, so this check fails only if stored or
                // style-box quantities are themselves negative.
                sql = @"WITH sub AS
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
                if (db.ExistsSql(sql, new {code = id, box_id = bid, cz_id = p.Get("code").Value}))
                    throw new ResultException("按箱扫描后明细有负数，不允许此操作！");
            }
        }
       /// <summary>
        /// 修改装箱数量
        /// </summary>
        public void editBoxNums(DbBase db, object where)
        {
            // Adds @nums to box_nums, treating nulls as 0, so 5 plus 2 gives 7. Unlike addBoxCount
            // there is no insert, so a code with no pick row changes nothing.
            string sql = "update u_sellpick set box_nums = isnull(box_nums,0)+isnull(@nums,0) where code = @code";
            db.Execute(sql, where);
        }

        /// <summary>
        /// 删除装箱状态
        /// </summary>
        public void delStates(DbBase db, string id, string boxid)
        {
            // Removes this document's state rows for every style box that carries the boxid; id is
            // the document id here.
            string sql = @"delete a from u_styleboxstates a
WHERE EXISTS(SELECT 1 FROM dbo.u_stylebox t1 WHERE t1.id = a.code AND t1.boxid = @boxid)
	AND a.cz_id = @cz_id;";
            db.Execute(sql, new {boxid = boxid,cz_id = id });
        }

        /// <summary>
        /// 记录装箱状态
        /// </summary>
        public void addStates(DbBase db, string id, string boxid, CloudParamEntity p)
        {
            // Inserts one state row for each style box with this boxid. Each row gets a fresh id,
            // the document type that func_getmenu_formtype derives from the menu id, the current
            // time and the user name.
            string sql = @"INSERT INTO u_styleboxstates(id,code,cz_id,d_type,cr_date,cr_name)
SELECT dbo.func_newid(),t1.id,@cz_id,dbo.func_getmenu_formtype(@menuid),GETDATE(),@cr_name
FROM dbo.u_stylebox t1
WHERE t1.boxid = @boxid; ";
            db.Execute(sql, new {boxid = boxid,cz_id = id,cr_name = p.UserName,menuid = p.MenuId});
        }
		
		/// <summary>
		/// 获取装箱规则id
		/// </summary>
		public string getczbox_id(DbBase db,string boxid){
			// Returns the id of a style box with this boxid; u_tmbox_czbox stores this value as
			// czbox_id.
			string sql = @"select id from u_stylebox where boxid = @boxid";
			return db.QueryItem(sql,new {boxid = boxid}).GetString("id");
		}

        /// <summary>
        /// 记录关系
        /// </summary>
        public void addczBox(DbBase db, string id, string boxid, CloudParamEntity p)
        {
			// Removal deletes every link between this box and the style box. Adding inserts a new
			// link row on every call; the adding branch of checkczBox is what rejects a style box
			// that is already linked within the document.
			var box_id = this.getczbox_id(db,boxid);
			
			if (p.CheckParameter("filter_czbox_del"))
			{
			    string sql = "delete from u_tmbox_czbox where code = @code and czbox_id= @box_id";
			    db.Execute(sql, new {code = id,box_id = box_id});
			}
			else
			{
			    string sql = @"insert into u_tmbox_czbox(id,code,czbox_id,cr_date)
values(dbo.func_id(),@code,@box_id,getdate())";
			    db.Execute(sql, new {code = id,box_id = box_id});
			}
        }

        /// <summary>
        /// 更新装箱明细
        /// </summary>
        public void addczboxSub(DbBase db, string id, string boxid, CloudParamEntity p)
        {
            // Applies a whole style box to this box's lines by item, with the quantities negated
            // first in removal mode. A matching line is adjusted, so 5 minus 2 gives 3. An item
            // with no line gets a new line holding the signed quantity, so a removal can create a
            // line of -2. SQL Server rejects a MERGE when two source rows match the same target
            // row, so each item may appear only once across the style boxes of this boxid.
            if (p.CheckParameter("filter_czbox_del"))
            {
                string sql = @"MERGE INTO dbo.u_tmboxsub AS a
USING
(
	SELECT t2.clothing_id,-1*t2.nums as nums
	FROM dbo.u_stylebox t1,dbo.u_styleboxsub t2
	WHERE t1.id = t2.code
		AND t1.boxid=@boxid
	) AS b ON a.code=@code AND a.clothing_id=b.clothing_id
WHEN MATCHED THEN 
    UPDATE SET a.nums = ISNULL(a.nums,0)+ISNULL(b.nums,0),
    a.update_date=getdate()
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,update_date)
VALUES(dbo.func_id(),@code,b.clothing_id,b.nums,getdate());";
                db.Execute(sql, new {code = id, boxid = boxid});
            }
            else
            {
                // Adding mode runs the same merge with positive quantities, so an existing 5 plus
                // 2 becomes 7 and a missing item is inserted with 2.
                string sql = @"MERGE INTO dbo.u_tmboxsub AS a
USING
(
	SELECT t2.clothing_id,t2.nums as nums
	FROM dbo.u_stylebox t1,dbo.u_styleboxsub t2
	WHERE t1.id = t2.code
		AND t1.boxid=@boxid
	) AS b ON a.code=@code AND a.clothing_id=b.clothing_id
WHEN MATCHED THEN 
    UPDATE SET a.nums = ISNULL(a.nums,0)+ISNULL(b.nums,0),a.update_date=getdate()
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,update_date)
VALUES(dbo.func_id(),@code,b.clothing_id,b.nums,getdate());";
                db.Execute(sql, new {code = id, boxid = boxid});
            }

        }

        #region 按箱统计
        private string GetTMPSeatSQL()
        {
            return @"
IF OBJECT_ID('tempdb..#tmp_seat')<>0 DROP TABLE #tmp_seat
select b.style_id,c.seatid 
into #tmp_seat
from 
u_tmboxsub a 
left join u_tmbox main on a.code=main.id
LEFT JOIN B_CLOTHING clo on a.clothing_id=clo.id
left join view_depot_clothing_seat b on (clo.style_id=b.style_id and main.depot_id=b.depot_id)
left join b_seat c on b.seat_id=c.id
where main.cz_id =@id
group by b.style_id,c.seatid
";
        }

        /// <summary>
        /// Variant for the other reports: seats are looked up by the exact item in the setdepot_id
        /// of the u_sell row whose id is the document id. All joins are outer, so items with no
        /// u_sell row or no seat still yield a pair with a null seat.
        /// </summary>
        private string GetSeatSQL()
        {
            return @"
IF OBJECT_ID('tempdb..#tmp_seat')<>0 DROP TABLE #tmp_seat
select b.style_id,c.seatid 
into #tmp_seat
from 
u_tmboxsub a 
left join u_tmbox main on a.code=main.id
left join dbo.u_sell sel ON main.cz_id=sel.id
left join b_clothing clo on a.clothing_id=clo.id
left join view_depot_clothing_seat b on (clo.id=b.clothing_id and sel.setdepot_id=b.depot_id)
left join b_seat c on b.seat_id=c.id
where main.cz_id =@id
group by b.style_id,c.seatid
";
        }

        /// <summary>
        /// 按箱存货统计
        /// </summary>
        public DbArray QueryBoxInfo1(DbBase db, string id)
        {
            // Returns one row per box of the document in box order. dtype codes 0 to 11 map to
            // fixed labels and any other value gets the default label. Style 120 formats dates as
            // yyyy-mm-dd hh:mi:ss, and box_cr_date is taken from update_date, not cr_date.
            string sql = @"
select 
a.code as box_code, 
a.bill as bill_code, 
a.znums as nums, 
CONVERT(varchar(100), a.update_date, 120) as box_cr_date, 
a.cr_name, 
CONVERT(varchar(100), a.cr_date, 120) as cr_date, 
case a.dtype 
when 0 then '发货装箱'
when 1 then '入库装箱'
when 2 then '退厂装箱'
when 3 then '调拔发货装箱'
when 4 then '调拔收货装箱'
when 5 then '跨区发货装箱'
when 6 then '跨区收货装箱'
when 7 then '退货发货装箱'
when 8 then '退货收货装箱'
when 9 then '正常退货申请装箱'
when 11 then '特殊退货申请装箱'
when 10 then '合并捡货单装箱'
else '其他装箱' end as selltype,
a.sellbox,
b.depotid
from u_tmbox a left join b_depot b on a.depot_id=b.id
where a.cz_id=@id
order by a.sellbox asc;
";
            return db.Query(sql, new {id = id});
        }
        /// <summary>
        /// 按箱存货明细统计
        /// </summary>
        public DbArray QueryBoxInfo2(DbBase db, string id, CloudParamEntity param, string check)
        {
            // check must equal "true" exactly. In that case #sty holds the style ids the user may
            // see, read from the per-user table whose name ends with UserId in the PowerDb_name
            // database, and only those styles are reported. Any other value, including "True",
            // reports every style.
            string sql = "";
            if (check == "true")
            {
                // Returns one row per style and box with the summed quantity. The derived table bb
                // joins each style's seat codes: FOR XML PATH concatenates them in order as
                // ,A1,B2, and STUFF removes the first character, leaving A1,B2.
                sql = GetSeatSQL() + @"
 IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
select id into #sty from "+param.PowerDb_name+@".dbo.power_sty"+param.UserId+@" where selection=1 AND access = 1;
select 
d.styleid,
d.s_name as stylename,
a.sellbox,
sum(b.nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id and exists(select 1 from #sty sty where sty.id=c.style_id)
group by d.styleid,d.s_name,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,a.sellbox;
";
            }
            else
            {
                // Runs the same query without the #sty restriction; the seat prefix is still
                // needed because bb reads #tmp_seat.
                sql = GetSeatSQL() + @"

select 
d.styleid,
d.s_name as stylename,
a.sellbox,
sum(b.nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id
group by d.styleid,d.s_name,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,a.sellbox;
";
            }
            return db.Query(sql, new {id = id});

        }
        /// <summary>
        /// 按箱色组统计
        /// </summary>
        public DbArray QueryBoxInfo3(DbBase db, string id, CloudParamEntity param, string check)
        {
            // Works at box, style and colour level and orders by box, then style, then colour id.
            string sql = "";
            if (check == "true")
            {
                sql = GetSeatSQL() + @"
 IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
select id into #sty from " + param.PowerDb_name + @".dbo.power_sty" + param.UserId + @" where selection=1 AND access = 1;
select 
a.sellbox,
d.styleid,
d.s_name as stylename,
e.colorname,
sum(b.nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id and exists(select 1 from #sty sty where sty.id=c.style_id)
group by a.sellbox,d.styleid,d.s_name,e.colorid,e.colorname,a.update_name,a.comment,bb.seatid
order by a.sellbox,d.styleid,e.colorid;
";
            }
            else
            {
                sql = GetSeatSQL() + @"

select 
a.sellbox,
d.styleid,
d.s_name as stylename,
e.colorname,
sum(b.nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id
group by a.sellbox,d.styleid,d.s_name,e.colorid,e.colorname,a.update_name,a.comment,bb.seatid
order by a.sellbox,d.styleid,e.colorid;
";
            }
            return db.Query(sql, new {id = id});
        }
        /// <summary>
        /// 按色箱统计 
        /// </summary>
        public DbArray QueryBoxInfo4(DbBase db, string id, CloudParamEntity param, string check)
        {
            // Returns the same columns as QueryBoxInfo3 but orders by style, colour and then box,
            // so all boxes of one colour are listed together.
            string sql = "";
            if (check == "true")
            {
                sql = GetSeatSQL() + @"
 IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
select id into #sty from " + param.PowerDb_name + @".dbo.power_sty" + param.UserId + @" where selection=1 AND access = 1;
select 
d.styleid,
d.s_name as stylename,
e.colorname,
a.sellbox,
sum(b.nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id and exists(select 1 from #sty sty where sty.id=c.style_id)
group by d.styleid,d.s_name,e.colorid,e.colorname,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,e.colorid,a.sellbox;
";
            }
            else
            {
                sql = GetSeatSQL() + @"
select 
d.styleid,
d.s_name as stylename,
e.colorname,
a.sellbox,
sum(b.nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id
group by d.styleid,d.s_name,e.colorid,e.colorname,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,e.colorid,a.sellbox;
";
            }
            return db.Query(sql, new {id = id});
        }
        /// <summary>
        /// 按色码箱统计
        /// </summary>
        public DbArray QueryBoxInfo5(DbBase db, string id, CloudParamEntity param, string check)
        {
            // Works at the finest level, one row per item size and box, with sizes ordered by
            // showorder within each colour and before the box number.
            string sql = "";
            if (check == "true")
            {
                sql = GetSeatSQL() + @"
 IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
select id into #sty from " + param.PowerDb_name + @".dbo.power_sty" + param.UserId + @" where selection=1 AND access = 1;
select 
c.clothingid,
d.styleid,
d.s_name as stylename,
e.colorname,
f.sizename,
a.sellbox,
sum(b.nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join b_size f on c.size_id=f.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id and exists(select 1 from #sty sty where sty.id=c.style_id)
group by c.clothingid,d.styleid,d.s_name,e.colorid,e.colorname,f.sizeid,f.sizename,f.showorder,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,e.colorid,f.showorder,a.sellbox;
";
            }
            else
            {
                sql = GetSeatSQL() + @"

select 
c.clothingid,
d.styleid,
d.s_name as stylename,
e.colorname,
f.sizename,
a.sellbox,
sum(b.nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join b_size f on c.size_id=f.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id
group by c.clothingid,d.styleid,d.s_name,e.colorid,e.colorname,f.sizeid,f.sizename,f.showorder,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,e.colorid,f.showorder,a.sellbox;
";
            }
            return db.Query(sql, new {id = id});
        }
        /// <summary>
        /// 领货按箱存货统计
        /// </summary>
        public DbArray QueryBoxInfo6(DbBase db, string id, CloudParamEntity param, string check)
        {
            // The pickup variants sum get_nums instead of nums and locate seats through
            // GetTMPSeatSQL, by style in the box's depot. Their grouping and ordering otherwise
            // mirror QueryBoxInfo2 to QueryBoxInfo5, and this one matches QueryBoxInfo2.
            string sql = "";
            if (check == "true")
            {
                sql = GetTMPSeatSQL() + @"
 IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
select id into #sty from " + param.PowerDb_name + @".dbo.power_sty" + param.UserId + @" where selection=1 AND access = 1;
select 
d.styleid,
d.s_name as stylename,
a.sellbox,
sum(b.get_nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id and exists(select 1 from #sty sty where sty.id=c.style_id)
group by d.styleid,d.s_name,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,a.sellbox;
";
            }
            else
            {
                sql = GetTMPSeatSQL() + @"

select 
d.styleid,
d.s_name as stylename,
a.sellbox,
sum(b.get_nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id
group by d.styleid,d.s_name,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,a.sellbox;
";
            }
            return db.Query(sql, new {id = id});
        }
        /// <summary>
        /// 领货按箱色组
        /// </summary>
        public DbArray QueryBoxInfo7(DbBase db, string id, CloudParamEntity param, string check)
        {
            // Follows the box, style and colour grouping of QueryBoxInfo3, summing get_nums.
            string sql = "";
            if (check == "true")
            {
                sql = GetTMPSeatSQL() + @"
 IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
select id into #sty from " + param.PowerDb_name + @".dbo.power_sty" + param.UserId + @" where selection=1 AND access = 1;
select 
a.sellbox,
d.styleid,
d.s_name as stylename,
e.colorname,
sum(b.get_nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id and exists(select 1 from #sty sty where sty.id=c.style_id)
group by a.sellbox,d.styleid,d.s_name,e.colorid,e.colorname,a.update_name,a.comment,bb.seatid
order by a.sellbox,d.styleid,e.colorid;
";
            }
            else
            {
                sql = GetTMPSeatSQL() + @"

select 
a.sellbox,
d.styleid,
d.s_name as stylename,
e.colorname,
sum(b.get_nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id
group by a.sellbox,d.styleid,d.s_name,e.colorid,e.colorname,a.update_name,a.comment,bb.seatid
order by a.sellbox,d.styleid,e.colorid;
";
            }
            return db.Query(sql, new {id = id});
        }
        /// <summary>
        /// 领货按色箱统计 
        /// </summary>
        public DbArray QueryBoxInfo8(DbBase db, string id, CloudParamEntity param, string check)
        {
            // Follows the style, colour and box ordering of QueryBoxInfo4, summing get_nums.
            string sql = "";
            if (check == "true")
            {
                sql = GetTMPSeatSQL() + @"
 IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
select id into #sty from " + param.PowerDb_name + @".dbo.power_sty" + param.UserId + @" where selection=1 AND access = 1;
select 
d.styleid,
d.s_name as stylename,
e.colorname,
a.sellbox,
sum(b.get_nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id and exists(select 1 from #sty sty where sty.id=c.style_id)
group by d.styleid,d.s_name,e.colorid,e.colorname,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,e.colorid,a.sellbox;
";
            }
            else
            {
                sql = GetTMPSeatSQL() + @"
select 
d.styleid,
d.s_name as stylename,
e.colorname,
a.sellbox,
sum(b.get_nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id
group by d.styleid,d.s_name,e.colorid,e.colorname,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,e.colorid,a.sellbox;
";
            }
            return db.Query(sql, new {id = id});
        }
        /// <summary>
        /// 领货按色码箱统计
        /// </summary>
        public DbArray QueryBoxInfo9(DbBase db, string id, CloudParamEntity param, string check)
        {
            // Follows the size-level grouping of QueryBoxInfo5, summing get_nums.
            string sql = "";
            if (check == "true")
            {
                sql = GetTMPSeatSQL() + @"
 IF OBJECT_ID('tempdb.dbo.#sty')<>0 DROP TABLE #sty;
select id into #sty from " + param.PowerDb_name + @".dbo.power_sty" + param.UserId + @" where selection=1 AND access = 1;
select 
c.clothingid,
d.styleid,
d.s_name as stylename,
e.colorname,
f.sizename,
a.sellbox,
sum(b.get_nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join b_size f on c.size_id=f.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id and exists(select 1 from #sty sty where sty.id=c.style_id)
group by c.clothingid,d.styleid,d.s_name,e.colorid,e.colorname,f.sizeid,f.sizename,f.showorder,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,e.colorid,f.showorder,a.sellbox;
";
            }
            else
            {
                sql = GetTMPSeatSQL() + @"

select 
c.clothingid,
d.styleid,
d.s_name as stylename,
e.colorname,
f.sizename,
a.sellbox,
sum(b.get_nums) as nums, 
a.update_name as cr_name, 
a.comment,bb.seatid
from u_tmbox a inner join u_tmboxsub b ON A.ID=B.CODE
left join b_clothing c on b.clothing_id=c.id
left join b_style d on c.style_id=d.id
left join b_color e on c.color_id=e.id
left join b_size f on c.size_id=f.id
left join
(
	select distinct style_id, STUFF((SELECT ','+aa.seatid FROM #tmp_seat aa WHERE aa.style_id=t.style_id order by aa.seatid asc for xml path('')),1,1,'') as seatid
	from #tmp_seat t
) bb on d.id=bb.style_id
where a.cz_id=@id
group by c.clothingid,d.styleid,d.s_name,e.colorid,e.colorname,f.sizeid,f.sizename,f.showorder,a.sellbox,a.update_name,a.comment,bb.seatid
order by d.styleid,e.colorid,f.showorder,a.sellbox;
";
            }
            return db.Query(sql, new {id = id});
        }
        #endregion

        #region 实物操作 汇总案例差异

        /// <summary>
        /// 案例差异（开启TM标签）
        /// </summary>
        public DbArray Querytmboxsubdiff(DbFactory db, string id, string clothing_id)
        {
            // string.Format puts the quoted list from ToSqlInList into IN, while the document id
            // stays a parameter. Joining master..spt_values with type 'P' and a number from 1 up
            // to nums keeps only lines whose nums is at least 1. The outer GROUP BY leaves out
            // that number, so the repeats collapse to one row per line and matching label row,
            // each reported with num 1. Lines without a label row get an empty tm_id.
            string sql = string.Format(@"SELECT t.code,t.clothingid,t.styleid,t.style_name,t.colorid,t.colorname,t.sizeid,t.tmid,1 AS num,
t.box_id,t.boxsub_id,t.clothing_id,t.tm_id FROM
(SELECT a.code,c.clothingid,d.styleid,d.s_name AS style_name,e.colorid,e.colorname,c.sizeid,tm.tmid,b.nums,
a.id AS box_id,b.id AS boxsub_id,b.clothing_id,CASE WHEN ISNULL(tm.id,0)=0 THEN '' ELSE tm.id END as tm_id
FROM dbo.u_tmbox a
INNER JOIN dbo.u_tmboxsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
INNER JOIN dbo.b_style d ON c.style_id=d.id
INNER JOIN dbo.b_color e ON c.color_id=e.id
LEFT JOIN CloudStore_Label.dbo.tm_formlist tm ON a.id=tm.box_id AND b.clothing_id=tm.clothing_id
WHERE a.cz_id=@id AND c.id IN({0})
) T,master..spt_values s
where t.nums>= s.number and s.type= 'P' and s.number >0
GROUP BY t.code,t.clothingid,t.styleid,t.style_name,t.colorid,t.colorname,t.sizeid,t.tmid,t.box_id,t.boxsub_id,t.clothing_id,t.tm_id
ORDER BY t.code,T.clothingid", ToSqlInList(clothing_id));
            return db.Query(sql, new {id = id});
        }

        /// <summary>
        /// 案例差异（关闭TM标签）
        /// </summary>
        public DbArray Querytmboxsubdiff2(DbFactory db, string id, string clothing_id)
        {
            // Without labels, returns one row per box line of the listed items, with its full nums
            // and an empty tm_id.
            string sql = string.Format(@"SELECT a.code,c.clothingid,d.styleid,d.s_name AS style_name,e.colorid,e.colorname,c.sizeid,b.nums,a.id AS box_id,b.id AS boxsub_id,b.clothing_id,'' AS tm_id
FROM dbo.u_tmbox a
INNER JOIN dbo.u_tmboxsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
INNER JOIN dbo.b_style d ON c.style_id=d.id
INNER JOIN dbo.b_color e ON c.color_id=e.id
WHERE a.cz_id=@id AND c.id IN({0})
ORDER BY a.code,c.clothingid", ToSqlInList(clothing_id));
            return db.Query(sql, new {id = id});
        }

        /// <summary>
        /// 将逗号分隔的id列表转换为SQL字符串常量列表
        /// </summary>
        private static string ToSqlInList(string values)
        {
            // Each comma-separated item is trimmed, and one pair of surrounding single quotes is
            // stripped with doubled quotes unescaped. The value is then re-escaped and wrapped as
            // an N'' literal, so a, 'b''c' ,d gives N'a',N'b''c',N'd'. Null input becomes one
            // empty item, N'', and a comma inside a quoted item still splits it.
            var items = (values ?? string.Empty).Split(',')
                .Select(v => v.Trim())
                .Select(v => v.Length >= 2 && v.StartsWith("'") && v.EndsWith("'")
                    ? v.Substring(1, v.Length - 2).Replace("''", "'")
                    : v)
                .Select(v => "N'" + v.Replace("'", "''") + "'");
            return string.Join(",", items.ToArray());
        }

        /// <summary>
        /// 修改装箱合并必发明细
        /// </summary>
        public void updatesub(DbBase db, string boxsub_id, string tm_id)
        {
            // The label table name is built from CloudHelper.BaseDB() plus _Label. The delete is
            // skipped only for the exact string "0"; an empty tm_id, such as the one
            // Querytmboxsubdiff2 returns, still runs it.
            string sql = string.Format("DELETE {0} where id=@tm_id", Cloud.Public.CloudHelper.BaseDB() + "_Label.dbo.tm_formlist");

            if (tm_id!="0")
            {
                db.Execute(sql, new {tm_id = tm_id});
            }

            // The line's quantity always drops by one, whether or not a label was deleted, so nums
            // 3 becomes 2; the row stays even when nums reaches 0.
            sql = @"UPDATE u_tmboxsub SET nums=nums-1 WHERE id=@boxsub_id";
            db.Execute(sql, new {boxsub_id = boxsub_id});

        }

        #endregion

    }
    
}

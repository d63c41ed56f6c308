/*
 * Reads and edits packing boxes in u_tmbox, their item lines in u_tmboxsub and related tables.
 * Each method takes an open DbBase and runs one parameterised statement or batch. Boxes are listed
 * per cz_id, box lines are grouped by style or by colour and size, and clothing rows can be
 * selected by style, colour and size to seed new lines with a given quantity. After lines change,
 * updateznums rewrites the box's znums total from them. GetPrintSellFifteenSizeTable is the only
 * entry to the print path: it builds a header table first, then one batch whose temp tables feed a
 * fifteen-size pivot table.
 */
using System.Linq;
using System.Data;

using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.DataAccess
{
    public class DABoxSingle
    {
        /// <summary>
        /// Lists the boxes of one cz_id with depot code and name, ordered by sellbox; the inner
        /// join drops any box whose depot_id has no b_depot row.
        /// </summary>
        public DbArray query(DbBase db, string cz_id)
        {
            string sql = "SELECT a.*,b.depotid,b.s_name AS depotname\r\n" +
                "FROM dbo.u_tmbox a\r\n" +
                "INNER JOIN  dbo.b_depot b ON a.depot_id  = b.id \r\n" +
                "WHERE a.cz_id =@cz_id\r\n" +
                "ORDER BY a.sellbox;";
            return db.Query(sql, new { cz_id = cz_id });
        }

        public DbObject getBoxItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_tmbox where id = @id", new { id = id });
        }

        /// <summary>
        /// True only when the view has a row for this id with chk_sure above zero, so a chk_sure of
        /// 0 or NULL gives false.
        /// </summary>
        public bool ExistsFormChksure(DbBase db, string cz_id)
        {
            var sql = @"select 1 from [view_tmbox_parent_form] where id = @cz_id and chk_sure > 0";
            return db.ExistsSql(sql, new { cz_id = cz_id });
        }

        /// <summary>
        /// Removes the box row by id, then every row in the five child tables whose code equals
        /// that id; each delete is its own call and none depends on another's result.
        /// </summary>
        public void del(DbBase db, string id)
        {
            db.Delete("u_tmbox", new { id = id });
            db.Delete("u_tmboxref", new { code = id });
            db.Delete("u_tmboxcloth", new { code = id });
            db.Delete("u_tmboxrefget", new { code = id });
            db.Delete("u_tmboxsub", new { code = id });
            db.Delete("u_tmbox_czbox", new { code = id });
        }

        public void delformlist(DbBase db, string box_id)
        {
            SqlBuilderEntity s = new SqlBuilderEntity(db);
            s.Append(@"delete from @@dblabel.dbo.tm_formlist where box_id = @box_id;");
            s.Execute(new { box_id = box_id });
        }

        /// <summary>
        /// Upserts the pick summary keyed by code. A new code inserts all seven values, so data
        /// must expose code, states, prn_count, box_nums, tz_name, tz_date and box_count. An
        /// existing code only adds box_count to the stored value, with NULL counted as 0: stored 2
        /// plus 3 gives 5, and stored NULL plus 3 gives 3.
        /// </summary>
        public void addBoxCount(DbBase db, object data)
        {
            string sql = "MERGE INTO dbo.u_sellpick  AS aa\r\n" +
                        "USING\r\n" +
                        "(\r\n" +
                        "	SELECT @code AS code,@states AS states,@prn_count AS prn_count,\r\n" +
                        "		@box_nums AS box_nums,@tz_name AS tz_name,@tz_date AS tz_date,\r\n" +
                        "		@box_count AS box_count\r\n" +
                        "	) AS bb ON aa.code = bb.code\r\n" +
                        "WHEN NOT MATCHED THEN INSERT(code,states,prn_count,box_nums,tz_name,tz_date,box_count)\r\n" +
                        "	VALUES(bb.code,bb.states,bb.prn_count,bb.box_nums,bb.tz_name,bb.tz_date,bb.box_count)\r\n" +
                        "WHEN MATCHED THEN UPDATE SET aa.box_count=ISNULL(aa.box_count,0) + bb.box_count;";
            db.Execute(sql, data);
        }

        /// <summary>
        /// Deletes the lines under code whose clothing item belongs to style_id, leaving other
        /// styles in the box; znums is not touched, so updateznums must run after it to keep the
        /// total in step.
        /// </summary>
        public DbArray Delstyle(DbBase db, string code, string style_id)
        {
            string sql = "DELETE u_tmboxsub WHERE code=@code AND clothing_id IN (\r\n" +
                "SELECT id FROM dbo.b_clothing WHERE style_id=@style_id)\r\n";
            return db.Query(sql, new { code = code, style_id = style_id });
        }

        /// <summary>
        /// The CTE aggregates without GROUP BY, so it yields one row even when the box has no
        /// lines; SUM is then NULL and isnull writes 0, so a box emptied by Delstyle drops to 0
        /// instead of keeping its old total.
        /// </summary>
        public DbArray updateznums(DbBase db, string id)
        {
            string sql = "with sub as\r\n" +
                "(\r\n" +
                "    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id\r\n" +
                ")\r\n" +
                "update a\r\n" +
                "set a.znums = isnull(b.znums,0)\r\n" +
                "from u_tmbox a,sub b where a.id=b.code;\r\n";
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// One row per style in the box: lines join through b_clothing to b_style, quantities are
        /// summed and the largest comment is kept, so differing comments on one style collapse to
        /// one value.
        /// </summary>
        public DbArray GetsubList(DbBase db, string code)
        {
            string sql = "SELECT d.id as style_id,d.styleid,d.s_name,SUM(a.nums) AS nums,MAX(a.comment) AS comment\r\n" +
                "FROM  u_tmboxsub a,dbo.b_clothing c,dbo.b_style d\r\n" +
                "WHERE a.code=@code\r\n" +
                "AND a.clothing_id=c.id AND c.style_id=d.id\r\n" +
                "GROUP BY d.id,d.styleid,d.s_name\r\n";
            return db.Query(sql, new { code = code });
        }

        /// <summary>
        /// showorder is a running number over all returned rows, ordered by size showorder then
        /// sizeid, and it does not restart per colour.
        /// </summary>
        public DataTable GetColorSize(DbBase db, string style_id, string code)
        {
            string sql = "SELECT c.color_id,e.colorid,e.colorname,d.sizeid,d.sizename,a.nums AS snum\r\n" +
                ",ROW_NUMBER()OVER(ORDER BY d.showorder,d.sizeid) AS showorder\r\n" +
                "FROM  u_tmboxsub a,dbo.b_clothing c,dbo.b_size d,dbo.b_color e\r\n" +
                "WHERE c.style_id=@style_id  AND a.code=@code\r\n" +
                "AND a.clothing_id=c.id AND c.size_id=d.id  AND c.color_id=e.id";
            return db.QueryTable(sql, new { style_id = style_id, code = code });
        }

        /// <summary>
        /// nums is echoed as a column so each matched clothing row can serve directly as a new line
        /// with that quantity.
        /// </summary>
        public DbArray getclothing(DbBase db, string nums, string style_id, string color_id, string sizeid)
        {
            string sql = "SELECT id AS clothing_id,\r\n" +
                "       style_id,\r\n" +
                "       color_id,\r\n" +
                "       size_id,\r\n" +
                "	   @nums AS nums\r\n" +
                "FROM b_clothing\r\n" +
                "WHERE style_id = @style_id AND color_id = @color_id AND sizeid=@sizeid";

            return db.Query(sql, new { nums = nums, style_id = style_id, color_id = color_id, sizeid = sizeid });
        }

        /// <summary>
        /// Same row shape as getclothing, but type picks a block: the first literal takes every
        /// colour and size of the style, the second one colour across all sizes, the third one size
        /// code across all colours. Every matched row gets the same nums, and parameters a branch
        /// does not use are passed but ignored.
        /// </summary>
        public DbArray getbatchclothing(DbBase db, string nums, string style_id, string color_id, string sizeid,string type)
        {
            string sql = "";
            if(type=="所有")
            {
                sql = "SELECT id AS clothing_id,\r\n" +
                "       style_id,\r\n" +
                "       color_id,\r\n" +
                "       size_id,\r\n" +
                "	   @nums AS nums\r\n" +
                "FROM b_clothing\r\n" +
                "WHERE style_id = @style_id";
            }
            if (type == "行")
            {
                sql = "SELECT id AS clothing_id,\r\n" +
                "       style_id,\r\n" +
                "       color_id,\r\n" +
                "       size_id,\r\n" +
                "	   @nums AS nums\r\n" +
                "FROM b_clothing\r\n" +
                "WHERE style_id = @style_id AND color_id = @color_id";
            }
            if (type == "列")
            {
                sql = "SELECT id AS clothing_id,\r\n" +
                "       style_id,\r\n" +
                "       color_id,\r\n" +
                "       size_id,\r\n" +
                "	   @nums AS nums\r\n" +
                "FROM b_clothing\r\n" +
                "WHERE style_id = @style_id AND sizeid=@sizeid";
            }
            return db.Query(sql, new { nums = nums, style_id = style_id, color_id = color_id, sizeid = sizeid });
        }

        private string GetPrintSellMainSql()
        {
            string sql = @"SELECT code AS 单号,c.depotid AS 收货地编号
      ,c.s_name AS 收货地名称,a.sellbox AS 箱号,a.cr_date AS 装箱日期
  INTO {0}
  FROM [dbo].[u_tmbox] a
  INNER JOIN dbo.b_depot c ON c.id=a.depot_id
  WHERE a.id=@id";
            return sql;
        }
        /// <summary>
        /// Drops leftover temp tables and numbers the distinct sizes used in the box 1, 2, 3... in
        /// showorder order into #TempSize. It then copies every non-zero line with its style,
        /// colour, size and that number into #Temp1; a line whose size code has no #TempSize row
        /// gets KeyID 11.
        /// </summary>
        private string GetPrintSellSubSql()
        {
			string sql = @"IF OBJECT_ID('tempdb..#TempSize')<>0 DROP TABLE #TempSize;	   
IF OBJECT_ID('tempdb..#Temp1')<>0 DROP TABLE #Temp1;	
IF OBJECT_ID('tempdb..#Temp2')<>0 DROP TABLE #Temp2;	    
DECLARE @BillID VARCHAR(50)
SELECT @BillID=@id
SELECT IDENTITY(INT, 1, 1) AS KeyID, sub.sizeid, sub.sizename
INTO #TempSize
FROM b_size AS sub
INNER JOIN
(
	SELECT b.size_id
	FROM dbo.u_tmboxsub AS a
    INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
	WHERE a.code = @BillID
	GROUP BY b.size_id
) AS b ON sub.id =  b.size_id
ORDER BY sub.showorder

SELECT  b.styleid AS 款式编号,
        b.s_name AS 款式名称,
        b.helpid AS 助记码,
        b.style_label AS 款式说明,
        c.colorid AS 颜色编号,
        c.colorname AS 颜色名称,
        '[' + c.colorid + '] '+c.colorname AS 颜色,
        d.sizeid AS 尺码,
        a.nums AS 数量,  
        CASE WHEN e.KeyID IS NOT NULL THEN e.KeyID ELSE 11 END AS KeyID
INTO #Temp1
FROM    dbo.u_tmboxsub a
        LEFT JOIN b_clothing f on a.clothing_id=f.id
        LEFT JOIN dbo.b_style b ON f.style_id = b.id
        LEFT JOIN dbo.b_color c ON f.color_id = c.id
        LEFT JOIN dbo.b_size d ON f.size_id = d.id
        LEFT JOIN dbo.#TempSize AS e ON e.sizeid = d.sizeid
WHERE ISNULL(a.nums,0)!=0 AND a.code=@BillID"; 
            return sql;
        }
        /// <summary>
        /// main_table and sub_table are substituted into SELECT INTO, so these calls create both
        /// tables. The detail runs as one batch because the appended pivot reads #TempSize and
        /// #Temp1, which must be built in the same execution.
        /// </summary>
        public void GetPrintSellFifteenSizeTable(DbBase db,string main_table,string sub_table,string id)
        {
            string sqlMain = GetPrintSellMainSql();
            db.Execute(string.Format(sqlMain,main_table), new { id = id });
            string sql = GetPrintSellSubSql();
            // Pivots #Temp1 to one row per style and colour. 尺码1–尺码15 carry the size names for
            // KeyID 1–15 and size1–size14 the quantities of those slots. size15 is the total minus
            // slots 1–14, so every size past the fourteenth is summed into it: quantities 4 at
            // KeyID 15 and 2 at KeyID 16 give size15 = 6, while 小计 keeps the full total.
            sql += @"
SELECT A.款式编号,A.款式名称,A.助记码,A.款式说明,A.颜色编号,A.颜色名称,A.颜色,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=1) AS 尺码1,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=2) AS 尺码2,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=3) AS 尺码3,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=4) AS 尺码4,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=5) AS 尺码5,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=6) AS 尺码6,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=7) AS 尺码7,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=8) AS 尺码8,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=9) AS 尺码9,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=10) AS 尺码10,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=11) AS 尺码11,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=12) AS 尺码12,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=13) AS 尺码13,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=14) AS 尺码14,
(SELECT MAX(sizename) FROM #TempSize WHERE KeyID=15) AS 尺码15,
SUM(CASE WHEN KeyID = 1 THEN A.数量 ELSE null END) AS size1,
SUM(CASE WHEN KeyID = 2 THEN A.数量 ELSE null END) AS size2,
SUM(CASE WHEN KeyID = 3 THEN A.数量 ELSE null END) AS size3,
SUM(CASE WHEN KeyID = 4 THEN A.数量 ELSE null END) AS size4,
SUM(CASE WHEN KeyID = 5 THEN A.数量 ELSE null END) AS size5,
SUM(CASE WHEN KeyID = 6 THEN A.数量 ELSE null END) AS size6,
SUM(CASE WHEN KeyID = 7 THEN A.数量 ELSE null END) AS size7,
SUM(CASE WHEN KeyID = 8 THEN A.数量 ELSE null END) AS size8,
SUM(CASE WHEN KeyID = 9 THEN A.数量 ELSE null END) AS size9,
SUM(CASE WHEN KeyID = 10 THEN A.数量 ELSE null END) AS size10,
SUM(CASE WHEN KeyID = 11 THEN A.数量 ELSE null END) AS size11,
SUM(CASE WHEN KeyID = 12 THEN A.数量 ELSE null END) AS size12,
SUM(CASE WHEN KeyID = 13 THEN A.数量 ELSE null END) AS size13,
SUM(CASE WHEN KeyID = 14 THEN A.数量 ELSE null END) AS size14,
SUM(A.数量)
-SUM(CASE WHEN KeyID = 1 THEN A.数量 ELSE 0 END)
-SUM(CASE WHEN KeyID = 2 THEN A.数量 ELSE 0 END)
-SUM(CASE WHEN KeyID = 3 THEN A.数量 ELSE 0 END)
-SUM(CASE WHEN KeyID = 4 THEN A.数量 ELSE 0 END)
-SUM(CASE WHEN KeyID = 5 THEN A.数量 ELSE 0 END)
-SUM(CASE WHEN KeyID = 6 THEN A.数量 ELSE 0 END) 
-SUM(CASE WHEN KeyID = 7 THEN A.数量 ELSE 0 END) 
-SUM(CASE WHEN KeyID = 8 THEN A.数量 ELSE 0 END) 
-SUM(CASE WHEN KeyID = 9 THEN A.数量 ELSE 0 END) 
-SUM(CASE WHEN KeyID = 10 THEN A.数量 ELSE 0 END) 
-SUM(CASE WHEN KeyID = 11 THEN A.数量 ELSE 0 END) 
-SUM(CASE WHEN KeyID = 12 THEN A.数量 ELSE 0 END) 
-SUM(CASE WHEN KeyID = 13 THEN A.数量 ELSE 0 END) 
-SUM(CASE WHEN KeyID = 14 THEN A.数量 ELSE 0 END) AS size15,
        SUM(A.数量) AS 小计
INTO {0}
FROM #Temp1 AS A
GROUP BY A.款式编号,A.款式名称,A.助记码,A.款式说明,A.颜色编号,A.颜色名称,A.颜色
ORDER BY A.款式编号";
            db.Execute(string.Format(sql, sub_table), new { id = id });
        }
    }
}

/*
 * Turns a table of scanned RFID codes into packing data for one order id. Add joins the scans to
 * their clothing items, GetBusinessInfo works out an id and code per box number, and the remaining
 * methods merge takes, boxes, box lines, totals and label records. Scan and box tables pass
 * between methods as table names spliced into the SQL. Order matters: BackTmBox and AddBoxCount
 * read lines that AddTmBoxSub writes, and BackTmLable needs both the u_tmbox rows and the label
 * rows from AddTmLable.
 */
using System;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Tmbox.DataAccess
{
    public class DARFID
    {
        /// <summary>
        /// 新增创建临时夹数据表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string Add(DbFactory db, string tableName)
        {
            var builder = new SqlBuilderEntity(db);
            // Each scanned epc_code becomes one row with nums 1, carrying its tmid and
            // clothing_id; codes without a tm_cloth_rfid record are dropped by the inner join, and
            // tableName must supply epc_code and sellbox.
            builder.Sql.AppendLine(string.Format(@"
SELECT a.epc_code,b.tmid,b.clothing_id,a.sellbox,cast(1 as int) as nums
INTO @@temptable
FROM {0} a inner join @@dbtemp.dbo.tm_cloth_rfid b on a.epc_code=b.epc_code
", tableName));
            builder.Execute(new { });
            return builder.TableName;
        }

        /// <summary>
        /// 业务单数据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="business"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetBusinessInfo(DbBase db,string business,string id,string userid,string temp_data)
        {
            StringBuilder sql = new StringBuilder();
            // Reads the order's code and depot from u_sell, then finds the largest number after
            // the last '-' among u_tmbox codes containing TB<userid>-<yyyymmdd> for today. A box
            // number already boxed under this id keeps its id and code; others get a new id and
            // that prefix plus a six-digit count from the maximum, so with maximum 7 and two new
            // box numbers they end in 000008 and 000009. Single quotes in userid and id are
            // doubled so they stay inside the dynamic SQL literals.
            sql.AppendLine(@"
DECLARE @code VARCHAR(100),@depot_id VARCHAR(100)
SELECT @code = a.code,@depot_id = a.depot_id 
FROM u_sell AS a
WHERE id = @id

DECLARE @lastcode VARCHAR(50)
--获取CODE编号最大值
SET @lastcode= 'TB' + @userid + '-' + CONVERT(varchar(100), GETDATE(), 112)
DECLARE @sql nvarchar(2000)
DECLARE @max_index VARCHAR(20)
DECLARE @max_code VARCHAR(20)
SET @sql = N'
SELECT @max_index=MAX(CAST(REVERSE(SUBSTRING(REVERSE(a.code),1,CHARINDEX(''-'',REVERSE(a.code))-1)) AS INT))
FROM u_tmbox a 
WHERE a.code LIKE ''%'+REPLACE(@lastcode,'''','''''')+'%'''
exec sp_executesql @sql,N'@max_index VARCHAR(20) output',@max_index output
SET @max_code=ISNULL(@max_index,0);

IF OBJECT_ID('tempdb..#temp')<> 0 DROP TABLE #temp
SELECT dbo.func_id() AS id,sellbox
INTO #temp
FROM "+temp_data+@" AS a
GROUP BY a.sellbox

DECLARE @sql_main varchar(8000)
SET @sql_main='

SELECT '''+@code+''' AS bill,'''+@depot_id+''' AS depot_id,a.sellbox,
       CASE WHEN ISNULL(b.id, '''') != '''' THEN b.id ELSE dbo.func_id() END AS id,
       CASE WHEN ISNULL(b.id, '''') != '''' THEN b.code ELSE 
	      ''TB''+'''+REPLACE(@userid,'''','''''')+'''+''-''+CONVERT(VARCHAR(100), GETDATE(), 112)+''-''+
		   RIGHT(''000000''+ CAST(CAST(ROW_NUMBER() OVER(ORDER BY dbo.func_id()) AS INT) + '+@max_code+' AS VARCHAR(50)),6)
	   END AS code
FROM "+temp_data+@" AS a
LEFT JOIN (
	SELECT t1.id,t1.code,t1.sellbox 
	FROM u_tmbox AS t1
	WHERE t1.cz_id = '''+REPLACE(@id,'''','''''')+'''
) AS b ON a.sellbox = b.sellbox
GROUP BY b.id,b.code,a.sellbox'
EXEC(@sql_main);");
            
            return db.Query(sql.ToString(), new { id = id ?? "", userid = userid ?? "" });
        }

        /// <summary>
        /// 增加箱子分可配数
        /// </summary>
        public void AddTmTake(DbBase db, string id, string temp_data, string cr_name, DateTime cr_date)
        {
            // Scanned quantities are summed per clothing item. An existing take row adds the sum
            // to d_nums and leaves nums unchanged, so d_nums 3 plus 2 scanned gives 5. A new row
            // starts with nums and d_nums both equal to the sum.
            var sql = @"
MERGE INTO dbo.u_tmtake AS aa 
USING
(
	SELECT dbo.func_id() AS id,clothing_id,SUM(nums) AS nums,@cr_date AS update_date,@cr_name AS update_name
	FROM " + temp_data + @"
	GROUP BY clothing_id
) AS bb ON aa.code = @id AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.d_nums = ISNULL(aa.d_nums,0)+ISNULL(bb.nums,0),aa.update_date = bb.update_date
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums,d_nums,update_date,update_name)
VALUES(bb.id,@id,bb.clothing_id,bb.nums,bb.nums,bb.update_date,bb.update_name);";
            db.Execute(sql, new { id = id, cr_name = cr_name, cr_date = cr_date });
        }

        /// <summary>
        /// 增加装箱记录
        /// </summary>
        public void AddTmBox(DbBase db, string id,string temp_box,string cr_name,DateTime cr_date)
        {
// Inserts only box numbers not yet present under this cz_id, so rerunning with the same box table
// adds nothing. New boxes start with states, dtype, chk_sure and sure at 0. temp_box needs id,
// code, bill, sellbox and depot_id, the columns GetBusinessInfo returns.
var sql = @"
MERGE INTO dbo.u_tmbox AS aa 
USING
(
	SELECT id,code,bill,@id AS cz_id,
		   sellbox,0 AS dtype,depot_id,0 AS chk_sure,0 AS sure,@cr_date AS cr_date,@cr_name AS cr_name
	FROM "+temp_box+@" AS a
) AS bb ON aa.cz_id = @id AND aa.sellbox = bb.sellbox
WHEN NOT MATCHED THEN INSERT(id,states,code,bill,cz_id,sellbox,dtype,depot_id,chk_sure,sure,cr_date,cr_name)
VALUES(bb.id,0,bb.code,bb.bill,bb.cz_id,bb.sellbox,bb.dtype,bb.depot_id,bb.chk_sure,bb.sure,bb.cr_date,bb.cr_name);";
            db.Execute(sql, new { id = id, cr_name = cr_name, cr_date = cr_date });
        }

        /// <summary>
        /// 增加装箱明细
        /// </summary>
        public void AddTmBoxSub(DbBase db, string id, string temp_data,string temp_box,string cr_name,DateTime cr_date)
        {
// Scans are matched to boxes by sellbox and summed per box and clothing item, with the box id
// stored as the line's code. An existing line grows by the sum; scans whose sellbox is absent from
// temp_box are left out.
var sql = @"
MERGE INTO u_tmboxsub AS aa
USING
(
	SELECT b.id,b.code,a.clothing_id,SUM(a.nums) AS nums
	FROM " + temp_data + @" AS a
	INNER JOIN " +temp_box+@" AS b ON b.sellbox = a.sellbox
	GROUP BY b.id,b.code,a.clothing_id
) AS bb ON aa.code = bb.id AND aa.clothing_id = bb.clothing_id 
WHEN MATCHED THEN UPDATE SET aa.nums = ISNULL(aa.nums,0) + ISNULL(bb.nums,0),aa.update_date=getdate()
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums)
VALUES(dbo.func_id(),bb.id,bb.clothing_id,bb.nums);";
            db.Execute(sql, new { });
        }

        /// <summary>
        /// 更新装箱记录数量
        /// </summary>
        public void BackTmBox(DbBase db, string id)
        {
            // Recomputes znums for every box of this cz_id from all of its lines; boxes with no
            // lines fall out of the inner join and keep their old value.
            db.Execute(@"
UPDATE a SET a.znums = b.znums
FROM u_tmbox AS a
INNER JOIN (
	SELECT t2.code,SUM(nums) AS znums
	FROM u_tmbox AS t1
	INNER JOIN dbo.u_tmboxsub AS t2 ON t1.id = t2.code
	WHERE t1.cz_id = @id
	GROUP BY t2.code
) AS b ON a.id = b.code 
WHERE a.cz_id = @id", new { id = id });
        }

        /// <summary>
        /// 增加箱记录数统计信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void AddBoxCount(DbBase db, string id, string cr_name, DateTime cr_date)
        {
            // Unlike the additive DABoxSingle.addBoxCount, this replaces box_count and box_nums
            // with fresh totals over all boxes of the id, and the left join lets boxes without
            // lines still count. Without GROUP BY the source is always one row, and the update
            // path writes 0 for NULL totals.
            var sql = @"
MERGE INTO dbo.u_sellpick AS aa
USING
(
	SELECT @id AS code,COUNT(DISTINCT t1.id) AS box_count,SUM(t2.nums) AS box_nums
	FROM dbo.u_tmbox AS t1
	LEFT JOIN dbo.u_tmboxsub AS t2 ON t1.id= t2.code
	WHERE t1.cz_id = @id
) AS bb ON aa.code = bb.code
WHEN NOT MATCHED THEN INSERT(code,states,box_nums,tz_name,tz_date,box_count,take_name,take_date)
VALUES(bb.code,0,bb.box_nums,@cr_name,@cr_date,bb.box_count,@cr_name,@cr_date)
WHEN MATCHED THEN UPDATE SET 
    aa.box_count = ISNULL(bb.box_count, 0),
    aa.box_nums = ISNULL(bb.box_nums, 0);";
            db.Execute(sql, new { id = id, cr_name = cr_name, cr_date = cr_date });
        }

        /// <summary>
        /// 检测是否已经配标签
        /// </summary>
        public DbObject CheckTmLable(DbBase db, int menuid, string id,string temp_data,CloudParamEntity p)
        {
            var builder = new SqlBuilderEntity(db,p);
            // Yields a row only when some tmid in temp_data already has a label record for this
            // menuid and code.
            builder.AppendLine(@"
SELECT TOP 1 1 
FROM @@dblabel.dbo.tm_formlist AS a
INNER JOIN (
	SELECT t1.tmid FROM "+temp_data+@" AS t1
) AS b ON a.menuid = @menuid AND a.code = @id AND a.tmid = b.tmid");
            return builder.QueryItem(new { menuid = menuid, id = id });
        }

        /// <summary>
        /// 增加标签记录
        /// </summary>
        public void AddTmLable(DbBase db, int menuid, string id,string temp_data,string cr_name,DateTime cr_date,CloudParamEntity p)
        {
            var builder = new SqlBuilderEntity(db, p);
            // Writes one label row per scan, taking clothingid from b_clothing; scans whose
            // clothing_id has no b_clothing row are skipped. box_id is left for BackTmLable to
            // fill.
            builder.AppendLine(@"
INSERT INTO @@dblabel.dbo.tm_formlist(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_name,cr_date,dtype,epc_code)
SELECT dbo.func_id() AS id,@menuid AS menuid,@id AS code,tmid,b.clothingid,a.clothing_id,a.nums,@cr_name,@cr_date,0 AS dtype,epc_code
FROM "+temp_data+@" AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id");
            builder.Execute(new 
            { 
                menuid = menuid,
                id = id,
                cr_name = cr_name,
                cr_date = cr_date
            });
        }

        /// <summary>
        /// 返写对应标签的箱号子项
        /// </summary>
        public void BackTmLable(DbBase db, int menuid, string id, string temp_data, CloudParamEntity p)
        {
            var builder = new SqlBuilderEntity(db,p);
            // Maps each box number of this cz_id to its u_tmbox id, then each scanned epc_code to
            // its box's id, and writes that id into box_id on the matching label rows; labels with
            // no matching epc_code or box keep their box_id.
            builder.AppendLine(@"
IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
SELECT id,a.sellbox
INTO #temp1
FROM dbo.u_tmbox AS a
WHERE cz_id = @id

IF OBJECT_ID('tempdb..#temp2') <> 0 DROP TABLE #temp2
SELECT b.id,a.epc_code
INTO #temp2
FROM " +temp_data+@" AS a
INNER JOIN #temp1 AS b ON a.sellbox = b.sellbox

UPDATE a SET a.box_id = b.id
FROM @@dblabel.dbo.tm_formlist AS a
INNER JOIN #temp2 AS b ON a.epc_code = b.epc_code
WHERE a.menuid = @menuid AND a.code = @id");
            builder.Execute(new { menuid = menuid, id = id });
        }
    }
}

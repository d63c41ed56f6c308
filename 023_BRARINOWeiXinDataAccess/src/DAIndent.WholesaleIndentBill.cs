/*
 * Reads and writes wholesale demand bills (u_indent with its style rows u_indentstyle and line
 * rows u_indentsub), mainly through multi-statement SQL batches. The batches build temporary
 * tables that merge ordered, allocated, shipped and closed quantities per clothing item. Every
 * method runs on a DbBase or DbFactory supplied by the caller, so the caller controls the
 * connection and transaction scope. Importing lines takes two calls in order: InsertIndentSubTemp
 * creates and fills a caller-named table, then InsertIndentSub copies that table into the bill's
 * style and line rows. CheckIndentStates throws ResultException when a bill has been deleted,
 * closed or approved.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using System.Data;
using Cloud.Public.Entity;
using System.Data.SqlClient;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 需求单（交货单）
    /// </summary>
    public partial class DAIndent
    {
        #region 批发发货-需求单调用

        #region
        /// <summary>
        /// 获取需求单明细合计
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp_main"></param>
        public DbArray GetWholeSaleIndentBySummeryBySub(DbBase db, string temp_main)
        {
            // temp_main is spliced directly into the FROM clause, so it must name a table the
            // caller has already filled with the znums, ph_znums, pf_znums, sf_znums, xpcy_znums,
            // xfcy_znums and pfcy_znums columns. The result is one row labelled 合计, with the row
            // count placed in the states column.
            StringBuilder strSql = new StringBuilder();

            strSql.AppendLine(@"
SELECT '合计' AS xuhao,count(1) AS states,
       SUM(znums) AS znums,
       SUM(ph_znums) AS ph_znums,
       SUM(pf_znums) AS pf_znums,
       SUM(sf_znums) AS sf_znums,
       SUM(xpcy_znums) AS xpcy_znums,
       SUM(xfcy_znums) AS xfcy_znums,
       SUM(pfcy_znums) AS pfcy_znums
FROM "+temp_main+@" AS a");

            // The batch takes no parameters. On an empty source table it still returns one row:
            // states is 0 and every SUM is NULL.
            return db.Query(strSql.ToString(), new { });
        }

        /// <summary>
        /// 根据SQL检索得到下一个最大的盒号
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject GetMaxBoxidIndent(DbBase db)
        {
            // boxid is stored as text, so it is cast to INT before MAX; for '7' and '12' this
            // gives 12 + 1 = 13, whereas a text MAX would pick '7'. Blank and NULL boxids are
            // filtered out, and with no rows left the ISNULL yields 0 + 1 = 1. Every remaining
            // boxid must be numeric text for the cast to succeed.
            return db.QueryItem(@"
SELECT TOP 1 ISNULL(MAX(CAST(a.boxid AS INT)),0) + 1 AS boxid
FROM u_indent AS a 
WHERE ISNULL(a.boxid,'') != ''", new { });
        }

        /// <summary>
        /// 需求单主表
        /// </summary>
        /// <param name="depot_id">库区</param>
        /// <returns></returns>
        public DbObject GetWholeSaleIndentMainById(DbBase db, string id, string depot_id)
        {
            // Builds one #temp row for bill @id and fills its totals in later UPDATE steps. The
            // INSERT maps columns by position, not by alias, so c.id goes to setdepot_id and d.id
            // goes to depot_id. states is 3 when the bill is closed (ov_sure = 1), 2 when sure =
            // 1, and 0 when sure is 0 or NULL. Both depot joins are INNER, so a missing depot
            // yields no row, while a missing customer only leaves the customer fields NULL. Totals
            // that add up to zero are stored as NULL. The opening DROP lets the batch run again on
            // the same connection.
            return db.QueryItem(@"
    IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
    CREATE TABLE #temp
    (
       id VARCHAR(100),
       code VARCHAR(50),
       states INT,
       set_date DATETIME,
       boxid VARCHAR(100),
       setdepot_id VARCHAR(100),
       setdepotid VARCHAR(100),
       setdepot_name VARCHAR(100),
       depot_id VARCHAR(100),
       depotid VARCHAR(100),
       depot_name VARCHAR(100),
       selltype VARCHAR(100),
       customer_id VARCHAR(100),
       customer_mobtel VARCHAR(100),
       customer_name VARCHAR(100),
       comment VARCHAR(500),
       znums VARCHAR(50),
       ph_znums VARCHAR(50),
       fh_znums VARCHAR(50),
       sf_znums VARCHAR(50),
       by_exp_sell_depot INT
    )
   
    --主数据
    INSERT #temp(id,states,code,set_date,setdepot_id,setdepotid,setdepot_name,depot_id,depotid,depot_name,
                 selltype,customer_id,customer_name,customer_mobtel,boxid,comment,by_exp_sell_depot)
    SELECT a.id,
           CASE WHEN ISNULL(a.ov_sure ,0) = 1 THEN 3
                WHEN ISNULL(a.sure ,0) = 1 THEN 2
	            WHEN ISNULL(a.sure ,0) = 0 THEN 0 
            END AS states,
           a.code,a.set_date,c.id AS depot_id,c.depotid,c.s_name AS depot_name,
           d.id AS depot_id,d.depotid,d.s_name AS depot_name,a.selltype,a.customer_id,
           b.name,b.mobtel,a.boxid,a.comment,ISNULL(b.by_exp_sell_depot, 0) AS by_exp_sell_depot
    FROM dbo.u_indent AS a
    LEFT JOIN dbo.h_customer AS b ON a.customer_id = b.id
    INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
    INNER JOIN dbo.b_depot AS d ON a.depot_id = d.id
    WHERE a.id = @id

    --明细
    UPDATE a SET a.znums = CASE WHEN ISNULL(b.znums, 0) != 0 THEN b.znums END,a.sf_znums = CASE WHEN ISNULL(b.sf_znums, 0) != 0 THEN b.sf_znums END
    FROM #temp AS a
    INNER JOIN (
	    SELECT t1.code,SUM(t1.nums) AS znums,SUM(t1.enter_nums) AS sf_znums
	    FROM dbo.u_indentsub AS t1
	    WHERE t1.code = @id
	    GROUP BY t1.code
    ) AS b ON a.id = b.code

    ----更新需求补货 配货数量
    --UPDATE k1 SET k1.ph_znums = CASE WHEN ISNULL(k2.ph_znums, 0) != 0 THEN k2.ph_znums END
    --FROM #temp AS k1
    --INNER JOIN (
    --    SELECT t1.id,SUM(b.nums) AS ph_znums 
    --    FROM dbo.u_quota AS a
    --    INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
    --    INNER JOIN #temp AS t1 ON t1.id = a.cz_id
    --    GROUP BY t1.id
    --) AS k2 ON k1.id = k2.id

    --更新需求补货 配货数量
    UPDATE k1 SET k1.ph_znums = CASE WHEN ISNULL(k2.ph_znums, 0) != 0 THEN k2.ph_znums END
    FROM #temp AS k1
    INNER JOIN (
        SELECT a.indent_id,SUM(a.quota_nums) AS ph_znums
        FROM dbo.view_quotaref_ovnums AS a
        WHERE ISNULL(a.indent_id, '') = @id
        GROUP BY a.indent_id
    ) AS k2 ON k1.id = k2.indent_id

    --更新需求补货 发货数量
    UPDATE k1 SET k1.fh_znums = CASE WHEN ISNULL(k2.fh_znums, 0) != 0 THEN k2.fh_znums END
    FROM #temp AS k1
    INNER JOIN (
        SELECT t1.id,SUM(c.nums) AS fh_znums 
        FROM dbo.u_quota AS a
        INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
        INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
        INNER JOIN #temp AS t1 ON t1.id = a.cz_id
        GROUP BY t1.id
    ) AS k2 ON k1.id = k2.id

    SELECT * FROM #temp", new { id = id, depot_id = depot_id });
        }

        /// <summary>
        /// 删除数量为0的明细及款式明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteIndentSubByNumsInZero(DbBase db, string id)
        {
            // Lines with nums = 0 are deleted first. Style rows are then removed when no remaining
            // line points at them through style_code. Running the two steps in the other order
            // would keep styles whose only lines had zero quantity.
            db.Execute(@"--删除数量为0的明细
DELETE a FROM u_indentsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_indentstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_indentsub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id", new { id = id });
        }

        /// <summary>
        /// 需求单明细
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetWholeSaleIndentSubById(DbBase db, string id)
        {
            // Produces one display row per clothing item of bill @id. Each source inserts rows
            // into #temp_main that fill only its own quantity column and leave the others NULL.
            // The GROUP BY clothing_id that follows then merges them.
            StringBuilder strSql = new StringBuilder();
            
            // The two over_nums inserts work out the unallocated remainder of closed lines. For
            // example, a closed line with nums 10 and 6 allocated gives 10 + (−6) = 4. Shipped
            // quantities count only sell bills with sure > 0. An item that appears only in
            // allocations still gets a row, with a NULL sub_id. The final INNER joins drop items
            // that have no clothing, style, color or size record. Zero quantities are shown as
            // NULL. xpcy_nums is nums minus ph_nums, so ordered 10 with 6 allocated gives 4, and
            // equal values give NULL.
            strSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_main')<>0 DROP TABLE #temp_main
CREATE TABLE #temp_main
(
	sub_id VARCHAR(50),
	clothing_id BIGINT,
	nums INT,
	enter_nums INT,
	x_price NUMERIC(18,6),
	j_price NUMERIC(18,6),
	discount NUMERIC(18,6),
	s_price NUMERIC(18,6),
	comment VARCHAR(300),
	ph_nums INT,
	fh_nums INT,
	over_nums INT,
	sf_nums INT
)

INSERT INTO #temp_main(sub_id,clothing_id,nums,enter_nums,x_price,j_price,discount,s_price,comment)
SELECT a.id,a.clothing_id,a.nums,a.enter_nums,a.x_price,a.j_price,a.discount,a.s_price,a.comment
FROM dbo.u_indentsub AS a
WHERE a.code = @id

--INSERT INTO #temp_main(clothing_id,ph_nums)
--SELECT b.clothing_id,b.nums
--FROM dbo.u_quota AS a
--INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
--WHERE ISNULL(a.sure, 0) > 0 AND a.cz_id = @id

INSERT INTO #temp_main(clothing_id,ph_nums)
SELECT k1.clothing_id,SUM(k1.quota_nums) AS xqph_nums
FROM dbo.view_quotaref_ovnums AS k1
WHERE ISNULL(k1.indent_id, '') = @id
GROUP BY k1.clothing_id

INSERT INTO #temp_main(clothing_id,fh_nums)
SELECT c.clothing_id,c.nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
WHERE a.cz_id = @id AND ISNULL(b.sure, 0) > 0

--更新需求补货 结案数量
INSERT INTO #temp_main(clothing_id,over_nums)
SELECT a.clothing_id,SUM(ISNULL(a.nums, 0)) AS znums
FROM dbo.u_indentsub AS a
WHERE ISNULL(a.scheduling_ov_sure, 0) = 1 AND a.code = @id
GROUP BY a.clothing_id

INSERT INTO #temp_main(clothing_id,over_nums)
SELECT k1.clothing_id,-1 * SUM(k1.quota_nums) AS xqph_nums
FROM dbo.view_quotaref_ovnums AS k1
WHERE ISNULL(k1.indent_id, '') = @id
AND EXISTS(
	SELECT a.clothing_id
	FROM dbo.u_indentsub AS a
	WHERE ISNULL(a.scheduling_ov_sure, 0) = 1 AND a.code = @id
	AND k1.clothing_id = a.clothing_id
	GROUP BY a.clothing_id
)
GROUP BY k1.clothing_id

IF OBJECT_ID('tempdb..#temp_summery')<>0 DROP TABLE #temp_summery
SELECT MAX(a.sub_id) AS sub_id,a.clothing_id,SUM(nums) AS nums,SUM(enter_nums) AS enter_nums,MAX(comment) AS comment,
	   MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
	   SUM(a.ph_nums) AS ph_nums,SUM(a.fh_nums) AS fh_nums,SUM(a.over_nums) AS over_nums,SUM(a.sf_nums) AS sf_nums
INTO #temp_summery
FROM #temp_main AS a
GROUP BY a.clothing_id

SELECT a.sub_id,c.styleid AS code,CAST(b.color_id AS VARCHAR(50)) AS color_id,d.colorid,d.colorname,a.discount,
	   CAST(b.style_id AS VARCHAR(50)) AS id,a.j_price,c.s_name AS name,a.nums,
       a.s_price,c.styleid+'、'+c.s_name AS show_name,CAST(b.size_id AS VARCHAR(50)) AS size_id, 
       e.sizeid, e.sizename,a.s_price * a.nums AS spsums,CAST(b.style_id AS VARCHAR(50)) AS style_id,
       c.styleid +' '+c.s_name AS styleid, a.x_price,c.image_url,a.comment,
       CASE WHEN ISNULL(a.ph_nums, 0) != 0 THEN a.ph_nums END AS ph_nums,
       CASE WHEN ISNULL(a.fh_nums, 0) != 0 THEN a.fh_nums END AS fh_nums,
       CASE WHEN ISNULL(a.over_nums, 0) != 0 THEN a.over_nums END AS over_nums,
       CASE WHEN ISNULL(a.enter_nums, 0) != 0 THEN a.enter_nums END AS sf_nums,
       NULLIF(ISNULL(a.nums, 0) - ISNULL((CASE WHEN ISNULL(a.ph_nums, 0) != 0 THEN a.ph_nums END), 0), 0) AS xpcy_nums
FROM #temp_summery AS a
INNER JOIN dbo.b_clothing AS b ON a.clothing_id = b.id
INNER JOIN dbo.b_style AS c ON b.style_id = c.id
INNER JOIN dbo.b_color AS d ON b.color_id = d.id
INNER JOIN dbo.b_size AS e ON b.size_id = e.id
ORDER BY c.styleid,d.colorid,e.showorder,e.sizeid;");
            // The whole batch runs as one call. Only its final SELECT produces the returned rows,
            // sorted by style code, color code and then size showorder.
            return db.Query(strSql.ToString(), new { id = id });
        }

        /// <summary>
        /// 生成需求单明细临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="arr_sub"></param>
        public DbArray InsertIndentSubTemp(DbBase db, string id, DbArray arr_sub,string tableName)
        {
            // tableName is spliced into CREATE TABLE, so a table with that name must not already
            // exist on this connection. If it is a #local temp table, InsertIndentSub must later
            // run on the same db so it can still see the table.
            StringBuilder strSql = new StringBuilder();

            strSql.AppendLine(@"
CREATE TABLE " + tableName + @"
(
  clothing_id VARCHAR(100) ,
  style_id VARCHAR(100) ,
  color_id VARCHAR(100) ,
  size_id VARCHAR(100) ,
  nums INT ,
  sf_nums INT ,
  x_price NUMERIC(18, 6) ,
  j_cost NUMERIC(18, 6) ,
  j_price NUMERIC(18, 6) ,
  s_price NUMERIC(18, 6) ,
  discount NUMERIC(18, 6) ,
  comment VARCHAR(100) 
);");

            // The table has to exist before InsertDbArry can write into it, which is why the
            // create runs as a separate call first.
            db.Execute(strSql.ToString(), new { });

            // The columns of arr_sub are expected to match the ones created above, such as
            // clothing_id, style_id, nums, sf_nums and the price fields.
            db.InsertDbArry(tableName, arr_sub);

            // Returns the rows as the database stored them, after conversion to the declared
            // column types.
            return db.Query("SELECT * FROM " + tableName);
        }

        /// <summary>
        /// 导入需求单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="tableName"></param>
        public void InsertIndentSub(DbBase db,string id,string tableName)
        {
            // Both INSERTs run in one batch in this order because the line insert joins the style
            // rows just created to get style_code. boxid is 'CZ' plus a five-digit row number
            // ordered by style_id, so the third style becomes CZ00003. Quantities are summed and
            // prices take MAX within each style or clothing group, so duplicate import rows merge
            // into one.
            StringBuilder strSql = new StringBuilder();

            //款式明细
            strSql.AppendLine(@"
--款式明细
INSERT INTO dbo.u_indentstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + tableName + @" a
GROUP BY style_id;
");
            //数量明细
            strSql.AppendLine(@"
--数量明细
INSERT INTO u_indentsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment,enter_nums)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,
SUM(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment,SUM(a.sf_nums) AS enter_nums
FROM " + tableName + @" a
INNER JOIN u_indentstyle b ON a.style_id=b.style_id
WHERE b.code = @code
GROUP BY b.id,clothing_id");

            // The method's id is bound as @code, which becomes the code of both the new style rows
            // and the new line rows.
            db.Execute(strSql.ToString(), new { code = id });
        }
        #endregion

        /// <summary>
        /// 检查指定需求单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void CheckIndentStates(DbBase db,string id)
        {
            //检查数据状态
            DbObject indent = db.QueryItem("SELECT * FROM u_indent WHERE id = @id", new { id = id });
            // A missing row means the bill was deleted. The checks run from deleted to closed to
            // approved, so the first matching state decides the message.
            if (indent.IsEmpty())
            {
                throw new Cloud.Public.Entity.ResultException("单据已删除，不允许此操作！");
            }
            if (indent.GetInt32("ov_sure") > 0)
            {
                throw new Cloud.Public.Entity.ResultException("单据已结案，不允许此操作！");
            }
            // Any positive chk_sure or sure counts as approved and posted.
            if (indent.GetInt32("chk_sure") > 0 || indent.GetInt32("sure") > 0)
            {
                throw new Cloud.Public.Entity.ResultException("单据已审核登账，不允许此操作！");
            }
        }

        /// <summary>
        /// 获取客户信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public DbObject GetCustomerInfo(DbBase db,string customer_id)
        {
            StringBuilder strSql = new StringBuilder();
            // Returns the whole h_customer row for the given id.
            strSql.AppendLine("SELECT * FROM dbo.h_customer WHERE id = @customer_id");
            return db.QueryItem(strSql.ToString(), new { customer_id = customer_id });
        }

        /// <summary>
        /// 指定需求单的数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int GetIndentSubCount(DbBase db,string id)
        {
            // Counts only lines with a non-zero quantity, treating NULL nums as 0. A bill with no
            // such lines returns 0.
            string strSql = "select count(*) as c_nt from u_indentsub where code = @id and isnull(nums,0) <> 0";
            DbObject temp = db.QueryItem(strSql,new { id = id });
            return temp.GetInt32("c_nt");
        }

        /// <summary>
        /// 指定补货单的数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int GetQuotaSubCount(DbBase db, string id)
        {
            // Same count as GetIndentSubCount, but for the lines of a quota (replenishment) bill.
            string strSql = "select count(*) as c_nt from u_quotasub where code = @id and isnull(nums,0) <> 0";
            DbObject temp = db.QueryItem(strSql, new { id = id });
            return temp.GetInt32("c_nt");
        }

        /// <summary>
        /// 更新需求单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void UpdateIndent(DbBase db, object data, object where)
        {
            // Which columns are set and which rows match both come from the caller's data and
            // where objects.
            db.Update("u_indent", data, where);
        }

        /// <summary>
        /// 删除需求单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteIndentSub(DbBase db, string id)
        {
            // Style rows are deleted before line rows. Both deletes match on the bill id stored in
            // code.
            db.Delete("u_indentstyle", new { code = id });
            db.Delete("u_indentsub", new { code = id });
        }

        /// <summary>
        /// 删除需求单主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void DeleteIndent(DbBase db, string id)
        {
            db.Delete("u_indent", new { id = id });
        }

        /// <summary>
        /// 需求单结案
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="username"></param>
        /// <param name="date"></param>
        public void OverWholeSaleIndent(DbBase db,string id,string username,DateTime date)
        {
            StringBuilder strSql = new StringBuilder();

            // Sets the closed flag together with the closing user and date. This statement does
            // not check the bill's current state.
            strSql.AppendLine(@"UPDATE dbo.u_indent SET ov_sure = 1,ov_name = @username,ov_date = @date WHERE id = @id");

            db.Execute(strSql.ToString(), new { id = id, username = username, date = date });
        }

        /// <summary>
        /// 需求单计算重新更新
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public DbArray GetIndentSubNums(DbBase db, string id)
        {
            StringBuilder strSql = new StringBuilder();
            #region
            // Works out the remaining unscheduled quantity per clothing item on an approved bill
            // (sure = 1), skipping lines whose scheduling is already closed. Each line starts with
            // its ordered quantity as a positive value. Allocations on quota bills that are not
            // closed are subtracted, and for closed quotas the confirmed sell quantities are
            // subtracted instead. For example, ordered 10 with 4 on an open quota gives 6, and a
            // further 3 shipped on a closed quota gives 3. Rows that net to zero are dropped,
            // while negative results are kept.
            strSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_indent')<>0 DROP TABLE #temp_indent
SELECT a.id AS indent_id,b.clothing_id,b.nums
INTO #temp_indent
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1 AND a.id = @id AND ISNULL(b.scheduling_ov_sure, 0) = 0 

IF OBJECT_ID('tempdb..#temp_quota')<>0 DROP TABLE #temp_quota
--参照单据 -已完成
SELECT a.id,b.clothing_id,b.nums AS scheduling_nums
INTO #temp_quota
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #temp_indent AS d ON a.id = d.indent_id AND b.clothing_id = d.clothing_id
WHERE ISNULL(b.scheduling_ov_sure, 0) = 0

INSERT INTO #temp_quota(id,clothing_id,scheduling_nums)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
SELECT d.indent_id,b.clothing_id,-1 * SUM(b.nums) AS nums
FROM dbo.u_quota AS a 
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN #temp_indent AS d ON a.cz_id = d.indent_id AND b.clothing_id = d.clothing_id
WHERE ISNULL(a.ov_sure,0) = 0
GROUP BY d.indent_id,b.clothing_id

INSERT INTO #temp_quota(id,clothing_id,scheduling_nums)
--参照数量，结案单据取发货数量
SELECT d.indent_id,c.clothing_id,-1 * SUM(c.nums) AS nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
INNER JOIN #temp_indent AS d ON a.cz_id = d.indent_id AND c.clothing_id = d.clothing_id
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0
GROUP BY d.indent_id,c.clothing_id

SELECT id,clothing_id,SUM(scheduling_nums) AS nums FROM #temp_quota GROUP BY id,clothing_id HAVING SUM(scheduling_nums) != 0");
            #endregion
            // Returns columns id, clothing_id and nums, where nums is the net remaining quantity
            // described above.
            return db.Query(strSql.ToString(), new { id = id });
        }

        /// <summary>
        /// 重新计算
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="temp"></param>
        public void AgainGetIndentSub(DbBase db,string id,string setdepot_id,string temp)
        {
            StringBuilder strSql = new StringBuilder();

            // temp is spliced into SELECT … INTO, so the call creates that table and it must not
            // already exist. Each clothing item's remaining quantity is its ordered quantity minus
            // what confirmed by-reference quotas (byref = 1, sure > 0) already took, capped at the
            // stock p_num in setdepot_id. For example, ordered 10, referenced 3 and stock 5 give
            // min(7, 5) = 5. Items with no stock row fail the p_num > 0 test and are excluded, as
            // are items whose remainder is 0 or less. The stock is read with NOLOCK.
            strSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_sub')<>0 DROP TABLE #temp_sub
IF OBJECT_ID('tempdb..#temp_cysub')<>0 DROP TABLE #temp_cysub
IF OBJECT_ID('tempdb..#temp_stock')<>0 DROP TABLE #temp_stock

SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
INTO #temp_sub
FROM u_indentsub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code = @indent_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id

SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
INTO #temp_cysub
FROM dbo.u_quota a
INNER JOIN dbo.u_quotasub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id = @indent_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id

SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.p_num
INTO #temp_stock
FROM b_stock a(NOLOCK)
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id = @setdepot_id

SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
INTO "+temp+@"
FROM #temp_sub aa
LEFT JOIN #temp_cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN #temp_stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.p_num > 0 AND CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END  > 0");

            // The bill id is bound as @indent_id and the supplying depot as @setdepot_id.
            db.Execute(strSql.ToString(), new { indent_id = id, setdepot_id = setdepot_id });
        }

        public void AgainInsertWholeSaleIndent(DbBase db,string temp,string userName,DateTime getDate)
        {
        }

        /// <summary>
        /// 保存需求单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void Edit(DbBase db, object data, string id)
        {
            // Updates the u_indent row whose id matches, using the columns supplied in data.
            db.Update("u_indent", data, new { id = id });
        }

        public DbObject getItem(DbFactory db, string id)
        {
            // Returns the full u_indent row through a DbFactory rather than a DbBase.
            string strSql = "SELECT * FROM u_indent WHERE id = @id";

            return db.QueryItem(strSql, new { id = id });
        }

        /// <summary>
        /// 检查指定需求单是否有可发款
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="depot_id"></param>
        /// <param name="tablename"></param>
        public DbArray CheckHasFHStyle(DbFactory db, string code, string depot_id, string tablename)
        {
            // tablename is formatted into FROM and must have clothing_id, nums and code columns. A
            // row comes back for each non-zero line of bill @code whose style is listed in
            // u_fh_fhstyle. Rows appear only when @depot_id is listed in u_fh_fhdpt. The depot is
            // LEFT joined on the parameter, so its name columns are NULL when that depot does not
            // exist.
            string strSql = string.Format(@"
SELECT 
E.depotid,e.s_name AS depotname,c.styleid
FROM {0} A
LEFT JOIN B_CLOTHING c ON a.clothing_id=c.id
LEFT JOIN B_STYLE d ON c.style_id=d.id
LEFT JOIN B_DEPOT e ON e.id=@depot_id
WHERE ISNULL(a.nums,0)!=0
AND A.CODE=@code
AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa WHERE aa.style_id=d.id)
AND EXISTS(SELECT 1 FROM u_fh_fhdpt aa where aa.depot_id=@depot_id)
;", tablename);
            // An empty array means the bill has no lines of that kind for this depot.
            return db.Query(strSql, new { code = code, depot_id = depot_id });
        }

        /// <summary>
        /// 指定需求单，单据更新已响应数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void updateIndentsubYNums(DbBase db, string id)
        {
            // Copies nums into y_nums on every line of the bill, including lines with a zero
            // quantity.
            string strSql = "update u_indentsub set y_nums = nums where code = @id";
            db.Execute(strSql, new { id = id });
        }

        /// <summary>
        /// 查询自动配有物流单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetLogistics(DbFactory db, string id)
        {
            // Returns one logistics row whose code equals the given id, using QueryItem.
            string strSql = "select * from u_logistics where code = @id";
            return db.QueryItem(strSql, new { id = id });
        }
        #endregion
    }
}

/*
 * Computes and writes the follow-up documents for one order whose id is passed as id, on SQL
 * Server through DbBase. Several methods hand data to each other through tables whose names the
 * caller supplies: InsertOutStockSubData fills temp_sub with the quantities still open per
 * clothing item, InsertDepotData fills temp_depot with candidate depots, and InsertStockData reads
 * both to fill temp_stock with net scheduled quantities and stock per depot. These tables must
 * exist before the methods that read them run. The remaining methods insert indent and move-plan
 * headers and lines from a prepared table, return the next box number, count lines, or list lines
 * already generated from the order.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {
        /// <summary>
        /// 订货单提交
        /// </summary>
        /// <param name="db"></param>
        public void InsertOutStockSubData(DbBase db, string temp_sub, string tableName, string id)
        {
            // Runs as one batch in three stages. First, #temp_sub takes the caller's rows marked
            // ck = 1, maps style/color/size to a clothing id and copies the style prices, with
            // discount 1 and s_price equal to x_price. Next, #temp_data gathers confirmed
            // documents that reference the order, with ordered, allocated (ph_nums) and shipped
            // (fh_nums) quantities. For move plans, ph_nums is their own quantity. Finally, a new
            // table named temp_sub receives each clothing item capped to what is still open.
            string StrSql = @"
IF OBJECT_ID('tempdb..#temp_sub') <> 0 DROP TABLE #temp_sub
SELECT a.clothing_id,a.style_id,a.nums,a.comment,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
INTO #temp_sub
FROM (
	SELECT bb.id AS clothing_id,CAST(aa.nums AS INT) AS nums,aa.comment,cc.id AS style_id,cc.j_cost,cc.j_price,cc.x_price,CAST(1 AS NUMERIC(18, 6)) AS discount,cc.x_price AS s_price
    FROM " + tableName + @" AS aa
	INNER JOIN dbo.b_clothing AS bb ON aa.style_id = bb.style_id AND aa.color_id = bb.color_id AND bb.size_id = aa.size_id
    INNER JOIN dbo.b_style AS cc ON bb.style_id = cc.id
    WHERE aa.ck = 1
) AS a

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
    d_type_name VARCHAR(50),
	id BIGINT,
	setdepot_id BIGINT,
	clothing_id BIGINT,
	code VARCHAR(50),
	nums INT,
	ph_nums INT,
	fh_nums INT,
	comment VARCHAR(500),
	states INT,
	sure VARCHAR(50),
	sure_name VARCHAR(50),
	sure_date DATETIME,
	ov_sure VARCHAR(50)
)

INSERT INTO #temp_data(d_type_name, id, setdepot_id, clothing_id, code, nums, comment, states, sure_name, sure_date, sure, ov_sure)
SELECT '仓发' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ov_sure
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.cz_id = @id
AND a.sure > 0
GROUP BY a.id,b.clothing_id

UPDATE a SET a.ph_nums = b.ph_nums
FROM #temp_data AS a
INNER JOIN (
    SELECT a.cz_id AS id,b.clothing_id,SUM(b.nums) AS ph_nums
    FROM dbo.u_quota AS a
    INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
    INNER JOIN dbo.u_indent AS c ON a.cz_id = c.id
    WHERE a.sure > 0
	AND c.cz_id = @id
    GROUP BY a.cz_id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums
FROM #temp_data AS a
INNER JOIN (
	--参照数量，结案单据取发货数量
	SELECT a.cz_id AS id,c.clothing_id,SUM(c.nums) AS fh_nums
	FROM dbo.u_quota AS a
	INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
	INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
	WHERE b.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM dbo.u_indent AS t1 WHERE t1.id = a.cz_id AND t1.cz_id = @id)
	GROUP BY a.cz_id,c.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

INSERT INTO #temp_data(d_type_name, id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, ov_sure)
SELECT '店调' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ov_sure
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.cz_id = @id
AND a.d_type = 0
AND a.sure > 0
GROUP BY a.id,b.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums
FROM #temp_data AS a
INNER JOIN (
    SELECT a.id,c.clothing_id,SUM(c.nums) AS fh_nums 
    FROM dbo.u_moveplan AS a
    INNER JOIN dbo.u_move AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_movesub AS c ON b.id = c.code
    WHERE b.sure > 0 AND a.cz_id = @id
    GROUP BY a.id,c.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

INSERT INTO #temp_data(d_type_name, id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, ov_sure)
SELECT '店调' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ov_sure
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.cz_id = @id
AND a.d_type = 1
AND a.sure > 0
GROUP BY a.id,b.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums
FROM #temp_data AS a
INNER JOIN (
    SELECT a.id,c.clothing_id,SUM(c.nums) AS fh_nums 
    FROM dbo.u_moveplan AS a
    INNER JOIN dbo.u_msell AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_msellsub AS c ON b.id = c.code
    WHERE b.sure > 0 AND a.cz_id = @id
    GROUP BY a.id,c.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

SELECT a.clothing_id,CASE WHEN SUM(a.kcp_nums) > SUM(b.nums) THEN SUM(b.nums) ELSE SUM(a.kcp_nums) END AS nums,MAX(b.style_id) AS style_id,
       MAX(b.comment) AS comment,MAX(b.j_cost) AS j_cost,MAX(b.j_price) AS j_price,MAX(b.x_price) AS x_price,
	   MAX(b.discount) AS discount,MAX(b.s_price) AS s_price
INTO " + temp_sub + @"
FROM (
	SELECT a.clothing_id,SUM(a.nums) - SUM(a.fh_nums) - SUM(a.zy_nums) AS kcp_nums
	FROM (
		SELECT b.clothing_id,SUM(b.nums) AS nums,0 AS sj_ph_nums,0 AS ph_nums,0 AS fh_nums,0 AS zy_nums,'' AS comment
		FROM dbo.u_order AS a
		INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
		WHERE a.id = @id
        AND b.nums > 0
		AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.h_style_customer AS t1 WHERE t1.style_id = b.style_id)
		GROUP BY b.clothing_id
		UNION ALL
		SELECT a.clothing_id,0 AS nums,SUM(CASE WHEN a.ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END) AS sj_ph_nums,SUM(a.ph_nums) AS ph_nums,
			   SUM(a.fh_nums) AS fh_nums,SUM(CASE WHEN a.ov_sure != '1' THEN ISNULL(a.ph_nums,0) - ISNULL(a.fh_nums,0) ELSE 0 END) AS zy_nums,MAX(a.comment) AS comment
		FROM #temp_data AS a
		GROUP BY a.clothing_id
	) AS a
	GROUP BY a.clothing_id
) AS a
INNER JOIN #temp_sub AS b ON a.clothing_id = b.clothing_id
GROUP BY a.clothing_id

DROP TABLE #temp_data;
DROP TABLE #temp_sub;";
            // Only @id is bound as a parameter. tableName and temp_sub are spliced into the text
            // as identifiers, and the final SELECT INTO creates temp_sub, so that name must not
            // already exist. Worked example: ordered 10, shipped 3, and an open warehouse indent
            // allocated 5 with 3 of those shipped, so 2 are reserved. Open = 10 - 3 - 2 = 5. A
            // selected 8 becomes 5, while a selected 4 stays 4. Items whose style appears in
            // h_style_customer get no ordered quantity. Items absent from the selection produce no
            // row.
            db.Execute(StrSql, new
            {
                id
            });
        }

        /// <summary>
        /// Returns SQL text only and runs nothing. That text inserts into #temp_return, which it
        /// does not create, so callers must create #temp_return earlier in the same batch, as
        /// InsertStockData does. It also reads temp_sub and temp_depot, which must exist.
        /// temp_indent may be blank, and the exclusion clause is then omitted.
        /// </summary>
        private string ReturnSchedulingStb(string temp_depot,string temp_sub,string temp_indent)
        {
            StringBuilder StrSql = new StringBuilder();

            // Collects confirmed, unclosed indents flagged by_scheduling whose lines are not
            // scheduling-closed and whose item is in temp_sub. Indents with a boxid also need
            // sure_date earlier than the current time; indents without one do not. Into
            // #temp_return go the scheduled quantities as positives and open quota quantities as
            // negatives. Closed quotas contribute their confirmed sell quantities as negatives,
            // and stock rows contribute p_num keyed by depot_id into setdepot_id.
            StrSql.AppendLine(@"
--排单数据
IF OBJECT_ID('tempdb..#temp_scheduling_data') <> 0 DROP TABLE #temp_scheduling_data
CREATE TABLE #temp_scheduling_data
(
	id BIGINT,
	setdepot_id BIGINT,
	clothing_id BIGINT,
	nums INT
)

--小程序排单
INSERT INTO #temp_scheduling_data(id,setdepot_id,clothing_id,nums)
SELECT a.id,a.setdepot_id,b.clothing_id,b.nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND ISNULL(a.ov_sure, 0) = 0
AND a.by_scheduling = 1
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 1 AND a.sure_date < GETDATE()
AND EXISTS(SELECT TOP 1 1 FROM " + temp_sub + @" AS t1 WHERE b.clothing_id = t1.clothing_id)
" + (!string.IsNullOrWhiteSpace(temp_indent) ? "AND NOT EXISTS(SELECT TOP 1 1 FROM " + temp_indent + " t2 WHERE t2.id = a.id)" : "") + @"
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date;

--总部排单数据（排除明细已结案的排单数据）
INSERT INTO #temp_scheduling_data(id,setdepot_id,clothing_id,nums)
SELECT a.id,a.setdepot_id,b.clothing_id,b.nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.sure = 1
AND a.by_scheduling = 1
AND ISNULL(a.ov_sure, 0) = 0
AND ISNULL(b.scheduling_ov_sure, 0) = 0
AND CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT) = 0
AND EXISTS(SELECT TOP 1 1 FROM " + temp_sub + @" AS t1 WHERE b.clothing_id = t1.clothing_id)
" + (!string.IsNullOrWhiteSpace(temp_indent) ? "AND NOT EXISTS(SELECT TOP 1 1 FROM " + temp_indent + " t2 WHERE t2.id = a.id)" : "") + @"
ORDER BY CAST((CASE WHEN ISNULL(a.boxid, '') != '' THEN 1 ELSE 0 END) AS BIT),a.sure_date;

--参照单据 -已完成
INSERT INTO #temp_return(setdepot_id,clothing_id,scheduling_nums)
SELECT a.setdepot_id,b.clothing_id,b.nums AS scheduling_nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
INNER JOIN #temp_scheduling_data AS d ON a.id = d.id AND b.clothing_id = d.clothing_id
WHERE ISNULL(b.scheduling_ov_sure, 0) = 0

INSERT INTO #temp_return(setdepot_id,clothing_id,scheduling_nums)
--参照数量，配货数量，非结案单据（草稿、审核、登账）
SELECT a.setdepot_id,b.clothing_id,-1 * SUM(b.nums) AS nums
FROM dbo.u_quota AS a 
INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND b.clothing_id = d.clothing_id
WHERE ISNULL(a.ov_sure,0) = 0
GROUP BY a.setdepot_id,b.clothing_id

INSERT INTO #temp_return(setdepot_id,clothing_id,scheduling_nums)
--参照数量，结案单据取发货数量
SELECT a.setdepot_id,c.clothing_id,-1 * SUM(c.nums) AS nums
FROM dbo.u_quota AS a
INNER JOIN dbo.u_sell AS b ON a.id = b.cz_id
INNER JOIN dbo.u_sellsub AS c ON b.id = c.code
INNER JOIN #temp_scheduling_data AS d ON a.cz_id = d.id AND c.clothing_id = d.clothing_id
WHERE b.cz_id > 0 AND b.sure > 0 AND a.ov_sure > 0
GROUP BY a.setdepot_id,c.clothing_id

INSERT INTO #temp_return(setdepot_id,clothing_id,p_num)
SELECT a.depot_id,a.clothing_id,SUM(a.p_num) AS p_num
FROM dbo.b_stock AS a
WHERE EXISTS(SELECT TOP 1 1 FROM " + temp_depot + @" AS t1 WHERE a.depot_id = t1.depot_id)
AND EXISTS(SELECT TOP 1 1 FROM " + temp_sub + @" AS t2 WHERE a.clothing_id = t2.clothing_id)
GROUP BY a.depot_id,a.clothing_id");

            return StrSql.ToString();
        }

        /// <summary>
        /// Fills temp_stock with one row per depot and clothing item. The tables named by
        /// temp_depot and temp_sub must already hold data, for example from InsertDepotData and
        /// InsertOutStockSubData. When setdepot_id is non-blank, only that depot's rows are kept.
        /// </summary>
        public void InsertStockData(DbBase db, string temp_stock,string temp_depot,string temp_sub, string tableName,string id, string setdepot_id)
        {
            //获取订货目标店铺的单据ID集

            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            // @@temptable is replaced by a name that builder.TableName reports. It holds the
            // indents already generated from this order, so scheduling excludes them and they are
            // not counted against stock twice.
            builder.AppendLine("SELECT id INTO @@temptable FROM u_indent AS a WHERE a.cz_id = @id");
            builder.Execute(new { id });

            string temp_indent = builder.TableName;

            StringBuilder StrSql = new StringBuilder();

            // #temp_return is created here because the SQL from ReturnSchedulingStb appends into
            // it. Its scheduling_nums and p_num are filled by different inserts, so each row has
            // one of the two left NULL.
            StrSql.AppendLine(@"IF OBJECT_ID('tempdb..#temp_return') <> 0 DROP TABLE #temp_return
CREATE TABLE #temp_return(setdepot_id BIGINT, clothing_id BIGINT, scheduling_nums INT, p_num INT)");

            StrSql.AppendLine(this.ReturnSchedulingStb(temp_depot, temp_sub, temp_indent));

            // SUM skips NULLs. Example: scheduled 4 and open quota -1 at depot 5 for item 9, with
            // stock 10, gives scheduling_nums 3 and p_num 10. A pair with no stock row gets NULL
            // p_num, and a pair with only stock gets NULL scheduling_nums.
            StrSql.AppendLine(@"
SELECT setdepot_id,clothing_id,SUM(scheduling_nums) AS scheduling_nums,SUM(p_num) AS p_num
INTO " + temp_stock + @"
FROM #temp_return AS a
WHERE 1 = 1 " + (!string.IsNullOrWhiteSpace(setdepot_id) ? "AND a.setdepot_id = @setdepot_id" : "") + @"
GROUP BY setdepot_id,clothing_id

DROP TABLE #temp_return");

            // Only setdepot_id is bound here, because id was used only by the builder query above.
            db.Execute(StrSql.ToString(), new { setdepot_id });
        }

        /// <summary>
        /// 订货单提交
        /// </summary>
        /// <param name="db"></param>
        public void InsertDepotData(DbBase db, string temp_depot, string depot_id, string setdepot_id)
        {
            StringBuilder StrSql = new StringBuilder();

            // Selects active depots (states = 1) whose paramjson has P1250 equal to 'true', with
            // showorder taken from P1251 or 99 when it is absent. A missing paramjson is read as
            // an empty JSON object, so that depot fails the P1250 test.
            StrSql.AppendLine(@"
--获取店铺参数，不被路由店铺
IF OBJECT_ID('tempdb..#temp_route_depot') <> 0 DROP TABLE #temp_route_depot
SELECT id AS depot_id,a.depotid,ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name = 'P1251'), 99) AS showorder
INTO #temp_route_depot
FROM dbo.b_depot AS a
WHERE a.states = 1
AND ISNULL((SELECT StringValue FROM [dbo].[parseJSON](ISNULL(paramjson,'{}')) WHERE Name = 'P1250'), 'false') = 'true'");
            // A non-blank setdepot_id limits the list to that single depot. Otherwise every
            // qualifying depot except depot_id is kept. Both parameters are always bound, even
            // though only one is referenced.
            StrSql.AppendLine(!string.IsNullOrWhiteSpace(setdepot_id) ? "AND a.id = @setdepot_id" : "AND a.id != @depot_id");
            // temp_depot is created by SELECT INTO, so that name must not exist yet.
            StrSql.AppendLine(@"SELECT * INTO " + temp_depot + " FROM #temp_route_depot ORDER BY showorder,depotid");
            StrSql.AppendLine(@"DROP TABLE #temp_route_depot;");

            db.Execute(StrSql.ToString(), new
            {
                depot_id,setdepot_id
            });
        }


        /// <summary>
        /// 获取店铺信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbObject GetDepotInfo(DbBase db, string depot_id)
        {
            // Returns the single b_depot row with the given id.
            return db.QueryItem("SELECT * FROM dbo.b_depot WHERE id = @depot_id", new { depot_id });
        }

        /// <summary>
        /// 查询订货单打印后最大箱号
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject GetMaxIndentBoxidIndent(DbBase db)
        {
            // The aggregate always yields exactly one row. The boxid values are cast to INT, so a
            // non-numeric boxid makes the query fail. Example: stored '7' and '12' give 13, and no
            // non-empty boxid gives 1.
            return db.QueryItem(@"
SELECT TOP 1 ISNULL(MAX(CAST(a.boxid AS INT)),0) + 1 AS boxid
FROM u_indent AS a 
WHERE ISNULL(a.boxid,'') != ''", new {});
        }

        /// <summary>
        /// 查询调拨单打印后最大箱号
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject GetMaxMoveBoxidIndent(DbBase db)
        {
            // Same next-number rule as for indents, applied to u_move boxids.
            return db.QueryItem(@"
SELECT TOP 1 ISNULL(MAX(CAST(a.boxid AS INT)),0) + 1 AS boxid
FROM u_move AS a 
WHERE ISNULL(a.boxid,'') != ''", new {});
        }

        /// <summary>
        /// 查询单据打印后最大箱号
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject GetMaxMSellBoxidIndent(DbBase db)
        {
            // Same next-number rule, applied to u_msell boxids.
            return db.QueryItem(@"
SELECT TOP 1 ISNULL(MAX(CAST(a.boxid AS INT)),0) + 1 AS boxid
FROM u_msell AS a 
WHERE ISNULL(a.boxid,'') != ''", new {});
        }

        /// <summary>
        /// 生成订货单主表信息
        /// </summary>
        /// <param name="db"></param>
        public void AddIndent(DbBase db, object data)
        {
            // Inserts the supplied object as one u_indent row; its properties supply the column
            // values.
            db.Insert("u_indent", data);
        }

        /// <summary>
        /// 生成订货单明细表信息
        /// </summary>
        /// <param name="db"></param>
        public void AddIndentSub(DbBase db,string temp, string indent_id)
        {
            // The style rows must be inserted first, because the line insert joins to them to
            // obtain style_code. Each style_id in temp becomes one u_indentstyle row with summed
            // nums and a boxid of 'CZ' plus a five-digit sequence ordered by style_id. For
            // example, styles 101 and 205 give CZ00001 and CZ00002. Each temp row then becomes a
            // u_indentsub line pointing at its style row under the same code.
            db.Execute(@"--款式明细
INSERT INTO dbo.u_indentstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO dbo.u_indentsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM " + temp + @" a
INNER JOIN u_indentstyle b ON a.style_id=b.style_id
WHERE b.code=@code;", new
            {
                code = indent_id
            });
        }


        /// <summary>
        /// 查询订货数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int GetIndentSubCount(DbBase db, string id)
        {
            // Counts only lines whose quantity is non-zero; a NULL quantity counts as zero and is
            // excluded.
            string StrSql = @"SELECT COUNT(*) AS c_nt FROM dbo.u_indentsub WHERE code = @id AND ISNULL(nums, 0) <> 0";

            DbObject dbob = db.QueryItem(StrSql, new
            {
                id
            });
            return dbob.GetInt32("c_nt");
        }

        /// <summary>
        /// 查询订货数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int GetMovePlanSubCount(DbBase db, string id)
        {
            // Same count as GetIndentSubCount, for move-plan lines.
            string StrSql = @"SELECT COUNT(*) AS c_nt FROM dbo.u_moveplansub WHERE code = @id AND ISNULL(nums, 0) <> 0";

            DbObject dbob = db.QueryItem(StrSql, new
            {
                id
            });
            return dbob.GetInt32("c_nt");
        }

        /// <summary>
        /// 生成调拨订单主表信息
        /// </summary>
        /// <param name="db"></param>
        public void AddMovePlan(DbBase db, object data)
        {
            // Inserts the supplied object as one u_moveplan row.
            db.Insert("u_moveplan", data);
        }

        /// <summary>
        /// 生成调拨单明细表信息
        /// </summary>
        /// <param name="db"></param>
        public void AddMovePlanSub(DbBase db, string temp, string indent_id)
        {
            // Same two-step pattern as AddIndentSub, with u_moveplanstyle and u_moveplansub. The
            // style rows again must be inserted before the lines that join to them.
            db.Execute(@"--款式明细
INSERT INTO dbo.u_moveplanstyle(id,code,boxid,style_id,nums,j_cost,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'CZ'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,
	MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO u_moveplansub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,b.id AS style_code,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM " + temp + @" a
INNER JOIN u_moveplanstyle AS b ON a.style_id = b.style_id
WHERE b.code = @code;", new
            {
                code = indent_id
            });
        }

        /// <summary>
        /// Returns every indent and move-plan line generated from order id, both d_type 0 and 1, as
        /// depot_id, clothing_id and nums. Unlike InsertOutStockSubData, no sure &gt; 0 filter
        /// applies, so unconfirmed documents are included too.
        /// </summary>
        public DbArray GetRejectItems(DbBase db, string id, string type_name)        
        {
            StringBuilder StrSql = new StringBuilder();

            StrSql.AppendLine(@"IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
    depot_id BIGINT,
	clothing_id BIGINT,
	nums INT
)");

            // When type_name is "强制", the inserts are skipped and the result is an empty set with
            // the same three columns.
            if (type_name != "强制")
            {
                StrSql.AppendLine(@"
INSERT INTO #temp_data(depot_id, clothing_id, nums)
SELECT a.setdepot_id,b.clothing_id,b.nums
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
WHERE a.cz_id = @id

INSERT INTO #temp_data(depot_id, clothing_id, nums)
SELECT a.setdepot_id,b.clothing_id,b.nums
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
WHERE a.cz_id = @id
AND a.d_type = 0

INSERT INTO #temp_data(depot_id, clothing_id, nums)
SELECT a.setdepot_id,b.clothing_id,b.nums
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
WHERE a.cz_id = @id
AND a.d_type = 1");
            }

            // One row per document line; the rows are not aggregated, so the same depot and item
            // can appear several times.
            StrSql.AppendLine("SELECT * FROM #temp_data");

            return db.Query(StrSql.ToString(), new
            {
                id
            });
        }
    }
}

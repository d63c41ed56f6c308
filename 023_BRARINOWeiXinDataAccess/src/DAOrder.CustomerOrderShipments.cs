/*
 * Builds SQL Server batches for the u_order row @id that gather what has been confirmed and
 * shipped against it. These batches page progress per item, derive the quantities still to be
 * returned, and check a pending return. QueryOrderSellData supplies the shared batch.
 * QueryOrderBySellInfo and QuotaOverOrderIsOutOrder run it through a SqlBuilderEntity and read its
 * output table from TableName, then chain further builders by splicing each table name into the
 * next SQL. AddInventoryTz and AddInventoryTzSub write an adjustment header and its lines from a
 * table shaped like the one QuotaOverOrderIsOutOrder writes, and a lookup fetches a payment record
 * by barcode.
 */
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.WeiXin.DataAccess
{
    /// <summary>
    /// 订单
    /// </summary>
    public partial class DAOrder
    {
        /// <summary>
        /// 批发订货单临时数据
        /// </summary>
        /// <returns></returns>
        private string QueryOrderSellData()
        {
            // The batch keeps one row per source document and clothing_id. Confirmed u_indent rows
            // are tagged 仓发 and confirmed u_moveplan rows of d_type 0 and 1 are tagged 店调, all
            // with cz_id = @id. For 仓发 rows ph_nums comes from confirmed u_quota lines, and for 店调
            // rows it starts as the plan quantity. fh_nums sums confirmed u_sell, u_move or
            // u_msell lines pointing back through cz_id, and stays NULL when nothing matches.
            StringBuilder T = new StringBuilder();
// The closing UPDATE settles the figures. With ph_ov_sure '1', ph_nums becomes fh_nums. mh_nums
// stays nums unless xq_ov_sure is '1', when it takes that settled figure; the CASE is repeated
// because every SET in one UPDATE reads pre-update values. Example with nums 10, ph 8, fh 6: an
// open document gives mh 10, a closed one gives mh 8, or 6 when ph_ov_sure is also '1'. The rows
// are copied into the builder's @@temptable before #temp_data is dropped.
T.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
    d_type_name VARCHAR(50),
	id BIGINT,
	setdepot_id BIGINT,
	clothing_id BIGINT,
	code VARCHAR(50),
	nums INT,
	mh_nums INT,
	ph_nums INT,
	fh_nums INT,
	comment VARCHAR(500),
	states INT,
	sure VARCHAR(50),
	sure_name VARCHAR(50),
	sure_date DATETIME,
	xq_ov_sure VARCHAR(50),
	ph_ov_sure VARCHAR(50)
)

INSERT INTO #temp_data(d_type_name, id, setdepot_id, clothing_id, code, nums, mh_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT '仓发' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS mh_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,'' AS ph_ov_sure
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.cz_id = @id
AND a.sure > 0
GROUP BY a.id,b.clothing_id

UPDATE a SET a.ph_nums = b.ph_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT a.cz_id AS id,b.clothing_id,SUM(b.nums) AS ph_nums,MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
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

INSERT INTO #temp_data(d_type_name, id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT '店调' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,
       MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.cz_id = @id
AND a.d_type = 0
AND a.sure > 0
GROUP BY a.id,b.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT a.id,c.clothing_id,SUM(c.nums) AS fh_nums,MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
    FROM dbo.u_moveplan AS a
    INNER JOIN dbo.u_move AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_movesub AS c ON b.id = c.code
    WHERE b.sure > 0 AND a.cz_id = @id
    GROUP BY a.id,c.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

INSERT INTO #temp_data(d_type_name, id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT '店调' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,
       MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.cz_id = @id
AND a.d_type = 1
AND a.sure > 0
GROUP BY a.id,b.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT a.id,c.clothing_id,SUM(c.nums) AS fh_nums,MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
    FROM dbo.u_moveplan AS a
    INNER JOIN dbo.u_msell AS b ON a.id = b.cz_id
    INNER JOIN dbo.u_msellsub AS c ON b.id = c.code
    WHERE b.sure > 0 AND a.cz_id = @id
    GROUP BY a.id,c.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

UPDATE a SET a.ph_nums = CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END,
			 a.mh_nums = CASE WHEN a.xq_ov_sure = '1' THEN CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END ELSE a.nums END
FROM #temp_data AS a

SELECT *
INTO @@temptable
FROM #temp_data

DROP TABLE #temp_data;");
            // Only text is returned; nothing runs until a caller appends it to a SqlBuilderEntity
            // and executes it with an id value.
            return T.ToString();
        }

        /// <summary>
        /// 根据销售单据退调拨单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbPageTable QueryOrderBySellInfo(DbBase db, DbPageTable pt, CloudParamEntity p, string id, string temp_depot, string type_name, string depot_id)
        {
            // The batch binds @id; its output table name is read from TableName after Execute.
            SqlBuilderEntity builder = new SqlBuilderEntity(db, p);
            builder.AppendLine(QueryOrderSellData());
            builder.Execute(new { id = id });
            string tableName = builder.TableName;
            // obj_outstock is parsed as a JSON object. Its screen value limits results to one
            // style_id when non-blank, and checkbox_kp keeps only items with quantity still
            // outstanding; both are read only in the 按明细 branch.
            DbObject obj = JsonHelper.JsonToDbObject(p.Get("obj_outstock").Value);
            StringBuilder sql = new StringBuilder();

            // 按明细 gives one row per item summed over all documents; any other type_name lists
            // working-table rows per document and item.
            if (type_name == "按明细")
            {
                SqlBuilderEntity builderEx = new SqlBuilderEntity(db);
                // This lists the order's lines with positive nums whose style has no
                // h_style_customer row. The list limits the stock lookup below and is passed to
                // ReturnSchedulingStb.
                builderEx.AppendLine(@"SELECT b.clothing_id,SUM(b.nums) AS nums,0 AS sj_ph_nums,0 AS ph_nums,0 AS fh_nums,'' AS comment,0 AS zy_nums,0 AS scheduling_nums
INTO @@temptable
FROM dbo.u_order AS a
INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
WHERE a.id = @id AND b.nums > 0
AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.h_style_customer AS t1 WHERE t1.style_id = b.style_id)
GROUP BY b.clothing_id");
                builderEx.Execute(new { id = id });

                string temp_sub = builderEx.TableName;

                SqlBuilderEntity builder_sell = new SqlBuilderEntity(db);
                builder_sell.AppendLine(@"SELECT id INTO @@temptable FROM u_indent AS a WHERE a.cz_id = @id");
                builder_sell.Execute(new { id = id });

                string temp_id = builder_sell.TableName;

                SqlBuilderEntity builder_ex = new SqlBuilderEntity(db);
                // #temp_return is created in the same batch before the text from
                // ReturnSchedulingStb is appended. Its rows are copied to the builder's table
                // before the batch ends, so later SQL reads them as return_stb_data.
                builder_ex.AppendLine(@"IF OBJECT_ID('tempdb..#temp_return') <> 0 DROP TABLE #temp_return
CREATE TABLE #temp_return(setdepot_id BIGINT, clothing_id BIGINT, scheduling_nums INT, p_num INT)");
                builder_ex.AppendLine(ReturnSchedulingStb(temp_depot, temp_sub, ""));
                builder_ex.AppendLine("SELECT * INTO @@temptable FROM #temp_return");
                builder_ex.Execute(new { id = id });
                string return_stb_data = builder_ex.TableName;

                SqlBuilderEntity builder_temp = new SqlBuilderEntity(db);
                // Each UNION ALL branch fills only its own measures and sets the rest to 0, and
                // branches line up by position. The outer SUM per item merges order quantity,
                // stock k_num at @depot_id for listed items, scheduling_nums and p_num, and
                // shipment figures. sj_ph_nums uses fh_nums only when both document and allocation
                // are closed, otherwise ph_nums. zy_nums is ph minus fh for open documents, so ph
                // 8 with fh 6 gives 2. Items with no b_clothing row drop out.
                builder_temp.AppendLine(@"
SELECT aa.clothing_id,MAX(bb.clothingid) AS clothingid,bb.style_id,bb.color_id,bb.size_id,SUM(aa.nums) AS nums,SUM(aa.sj_ph_nums) AS sj_ph_nums,SUM(aa.mh_nums) AS mh_nums,SUM(aa.ph_nums) AS ph_nums,SUM(aa.fh_nums) AS fh_nums,
       MAX(aa.comment) AS comment,SUM(aa.zy_nums) AS zy_nums,SUM(aa.scheduling_nums) AS scheduling_nums,SUM(aa.p_num) AS p_num,SUM(aa.k_num) AS k_num
INTO @@temptable
FROM (
    SELECT b.clothing_id,SUM(b.nums) AS nums,0 AS sj_ph_nums,0 AS mh_nums,0 AS ph_nums,0 AS fh_nums,'' AS comment,0 AS zy_nums,0 AS scheduling_nums,0 AS p_num,0 AS k_num
    FROM dbo.u_order AS a
    INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
    WHERE a.id = @id AND b.nums > 0
    AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.h_style_customer AS t1 WHERE t1.style_id = b.style_id)
    GROUP BY b.clothing_id
    UNION ALL
    SELECT a.clothing_id,0 AS nums,0 AS sj_ph_nums,0 AS mh_nums,0 AS ph_nums,0 AS fh_nums,'' AS comment,0 AS zy_nums,0 AS scheduling_nums,0 AS p_num,SUM(a.k_num) AS k_num
    FROM dbo.b_stock AS a 
    WHERE EXISTS(SELECT TOP 1 1 FROM " + temp_sub + @" AS t1 WHERE t1.clothing_id = a.clothing_id)
    AND a.depot_id = @depot_id
    GROUP BY a.clothing_id
    UNION ALL
    SELECT a.clothing_id,0 AS nums,0 AS sj_ph_nums,0 AS mh_nums,0 AS fh_nums,0 AS ph_nums,'' AS comment,0 AS zy_nums,SUM(a.scheduling_nums) AS scheduling_nums,SUM(a.p_num) AS p_num,0 AS k_num
    FROM " + return_stb_data + @" AS a
    GROUP BY a.clothing_id
    UNION ALL
    SELECT a.clothing_id,0 AS nums,
           SUM(CASE WHEN a.xq_ov_sure = '1' THEN (CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END) ELSE a.ph_nums END) AS sj_ph_nums,
           SUM(a.mh_nums) AS mh_nums,
           SUM(a.ph_nums) AS ph_nums,SUM(a.fh_nums) AS fh_nums,MAX(a.comment) AS comment,SUM(CASE WHEN a.xq_ov_sure != '1' THEN ISNULL(a.ph_nums, 0) - ISNULL(a.fh_nums, 0) ELSE 0 END) AS zy_nums,
           0 AS scheduling_nums,0 AS p_num,0 AS k_num
    FROM " + tableName + @" AS a
    GROUP BY a.clothing_id
) AS aa
INNER JOIN dbo.b_clothing AS bb ON aa.clothing_id = bb.id
WHERE 1 = 1 " + (!string.IsNullOrWhiteSpace(obj.GetString("screen")) ? " AND bb.style_id = @style_id" : "") + @"
GROUP BY aa.clothing_id,bb.style_id,bb.color_id,bb.size_id");

                if (obj.GetBoolean("checkbox_kp"))
                {
                    // HAVING must follow the GROUP BY already appended. With nums 10, fh 4 and zy
                    // 3 the remainder is 3 and the item stays, while nums 7 gives 0 and drops it.
                    builder_temp.AppendLine("HAVING SUM(aa.nums) - SUM(aa.fh_nums) - SUM(aa.zy_nums) > 0");
                }


                // style_id is bound even when screen is blank; it is referenced only when the
                // filter text was added.
                builder_temp.Execute(new { id = id, style_id = obj.GetString("screen"), depot_id = depot_id });

                string tableData = builder_temp.TableName;
                // This adds names and display order. zph_nums is the summed ph_nums and wp_nums is
                // nums minus mh_nums, so 10 ordered with mh 8 gives 2.
                sql.AppendLine(@"
SELECT CAST(a.clothing_id AS VARCHAR(50)) AS clothing_id,
       CAST(a.style_id AS VARCHAR(50)) AS style_id,
       CAST(a.color_id AS VARCHAR(50)) AS color_id,
       CAST(a.size_id AS VARCHAR(50)) AS size_id,
       MAX(a.clothingid) AS clothingid,MAX(d.styleid) AS styleid,MAX(d.s_name) AS style_name,MAX(e.colorid) AS colorid,
	   MAX(e.colorname) AS color_name,MAX(f.sizeid) AS sizeid,MAX(f.sizename) AS size_name,MAX(f.showorder) AS showorder,
	   SUM(a.nums) AS nums,SUM(a.sj_ph_nums) AS sj_ph_nums,SUM(a.mh_nums) AS mh_nums,SUM(a.fh_nums) AS fh_nums,SUM(a.ph_nums) AS zph_nums,
       SUM(a.nums) - SUM(a.mh_nums) AS wp_nums,SUM(a.scheduling_nums) AS scheduling_nums,SUM(a.p_num) AS p_num,SUM(a.k_num) AS k_num,MAX(a.comment) AS comment
FROM " + tableData + @" AS a
INNER JOIN dbo.b_style AS d ON a.style_id = d.id
INNER JOIN dbo.b_color AS e ON a.color_id = e.id
INNER JOIN dbo.b_size AS f ON a.size_id = f.id
GROUP BY a.clothing_id,a.style_id,a.color_id,a.size_id");
                pt.Sql = sql.ToString();
                // The ordering handed to the paging call is written against the alias tb and the
                // output column names above.
                pt.PrimaryKey = "tb.styleid,tb.colorid,tb.showorder,tb.sizeid";
            }
            else
            {
                // Inner joins drop any working-table row whose setting depot or item attributes
                // have no match.
                sql.AppendLine(@"
SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,c.clothingid,d.styleid,d.s_name AS style_name,e.colorid,e.colorname AS color_name,f.sizeid,f.showorder,f.sizename AS size_name
FROM " + tableName + @" AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
INNER JOIN dbo.b_clothing AS c ON a.clothing_id = c.id
INNER JOIN dbo.b_style AS d ON c.style_id = d.id
INNER JOIN dbo.b_color AS e ON c.color_id = e.id
INNER JOIN dbo.b_size AS f ON c.size_id = f.id");
                pt.Sql = sql.ToString();
                // Rows sort newest confirmation first, then by document type and item display
                // order.
                pt.PrimaryKey = "tb.sure_date DESC,tb.d_type_name,tb.styleid,tb.colorid,tb.showorder,tb.sizeid";
            }

            // The paged SQL in either branch reads only the prepared tables, not @id.
            return db.PageQuery(pt, new { id = id });
        }

        /// <summary>
        /// 生成退单临时表并检查退货数量是否大于订单/额度发货单发货数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="temp_out_sub">单据款号数据临时表</param>
        public void QuotaOverOrderIsOutOrder(DbBase db, string id, string temp_out_sub, CloudParamEntity p)
        {
            // The working table is rebuilt for @id to obtain the shipped quantity fh_nums per
            // item.
            SqlBuilderEntity builder = new SqlBuilderEntity(db, p);
            builder.AppendLine(QueryOrderSellData());
            builder.Execute(new { id = id });

            string tableName = builder.TableName;
            StringBuilder sbSql = new StringBuilder();

            // For each item, this adds the ordered quantity of @id (only when that order is d_type
            // 17, positive lines) and the nums of d_type 17 orders whose cz_id is @id, then
            // subtracts fh_nums. Only positive totals survive. Example: ordered 10, linked rows
            // summing to -2 and 5 shipped give 3, written as nums 3 and sf_nums -3. SELECT INTO
            // creates temp_out_sub, so that name must not already exist. Prices and comment are
            // the per-item MAX over the order's lines, and every row gets check 1.
            sbSql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<> 0 DROP TABLE #temp
SELECT t1.clothing_id,SUM(t1.sf_nums) AS sf_nums
INTO #temp
FROM (
	--客户订单数
	SELECT b.clothing_id,SUM(b.nums) AS sf_nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE a.id = @id
	AND a.d_type = 17
    AND b.nums > 0
	GROUP BY b.clothing_id
	UNION ALL
	--退货数
	SELECT b.clothing_id,SUM(b.nums) AS sf_nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE a.cz_id = @id
	AND a.d_type = 17
	GROUP BY b.clothing_id
	UNION ALL
	--发货数
    SELECT a.clothing_id,-1 * SUM(a.fh_nums) AS sf_nums
	FROM " + tableName + @" AS a
	GROUP BY a.clothing_id
) AS t1
GROUP BY t1.clothing_id
HAVING SUM(t1.sf_nums) > 0

SELECT b.clothing_id,d.style_id,d.color_id,d.size_id,a.sf_nums AS nums,-1 * a.sf_nums AS sf_nums,b.x_price,b.j_cost,b.j_price,
	   b.s_price,b.discount,b.comment,1 AS [check]
INTO " + temp_out_sub + @"
FROM #temp AS a
INNER JOIN (
	SELECT k2.clothing_id,MAX(k2.x_price) AS x_price,MAX(k2.j_cost) AS j_cost,MAX(k2.j_price) AS j_price,MAX(k2.s_price) AS s_price,MAX(k2.discount) AS discount,MAX(k2.comment) AS comment
	FROM dbo.u_order AS k1
	INNER JOIN dbo.u_ordersub AS k2 ON k1.id = k2.code
	WHERE k1.id = @id
	GROUP BY k2.clothing_id
) AS b ON a.clothing_id = b.clothing_id
INNER JOIN dbo.b_clothing AS d ON a.clothing_id = d.id");
            // The leading IF OBJECT_ID check drops any #temp already on the connection so the
            // SELECT INTO can create it.
            db.Execute(sbSql.ToString(), new { id = id });
        }

        /// <summary>
        /// 判断是否可退货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="temp_sub"></param>
        public bool CheckOrderIsOutOrderEx(DbBase db, string id, string temp_sub, CloudParamEntity p)
        {
            StringBuilder sbSql = new StringBuilder();
            // For each item, this adds the @id order's d_type 17 quantity and the selected (ck =
            // 1) negative sf_nums rows of temp_sub. HAVING <= 0 finds an item whose selection
            // cancels or exceeds its order quantity: order 5 with -5 selected sums to 0 and
            // matches. A selected item not on the order matches with its own negative amount.
            sbSql.AppendLine(@"
SELECT TOP 1 t1.clothing_id,SUM(t1.sf_nums) AS sf_nums
FROM (
	--订单数
	SELECT b.clothing_id,SUM(b.nums) AS sf_nums
	FROM dbo.u_order AS a
	INNER JOIN dbo.u_ordersub AS b ON a.id = b.code
	WHERE a.id = @id
	AND a.d_type = 17
	GROUP BY b.clothing_id
	UNION ALL
	--当前需退数
	SELECT t1.clothing_id,CAST(ISNULL(t1.sf_nums, 0) AS INT) AS nums
	FROM " + temp_sub + @" AS t1
	WHERE ISNULL(t1.ck, 0) = 1
	AND ISNULL(t1.sf_nums, 0) < 0
) AS t1
GROUP BY t1.clothing_id
HAVING SUM(t1.sf_nums) <= 0");

            // Returns true when at least one such item exists, and false when every item's total
            // stays above zero.
            return db.ExistsSql(sbSql.ToString(), new { id = id });
        }

        /// <summary>
        /// 添加单据调整记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddInventoryTz(DbBase db, object data)
        {
            // Only the u_inventory header row is written from data; AddInventoryTzSub writes the
            // style and item lines.
            db.Insert("u_inventory", data);
        }

        /// <summary>
        /// 添加单据调整明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp"></param>
        /// <param name="id"></param>
        public void AddInventoryTzSub(DbBase db, string temp, string id, CloudParamEntity p)
        {
            // Style rows go first because the second insert joins u_inventorystyle rows with code
            // = @code to get style_code. boxid is XS plus the style's rank by style_id padded to
            // five digits, so rank 3 gives XS00003; past 99999 only the last five digits remain.
            // Style rows take discount and s_price from temp, but item rows fix discount at 1 and
            // s_price at x_price. temp needs style_id, clothing_id, nums, j_cost, j_price,
            // x_price, discount, s_price and comment.
            db.Execute(@"
--款式明细
INSERT INTO u_inventorystyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,'XS'+RIGHT('00000'+ CAST(ROW_NUMBER()OVER(ORDER BY a.style_id) AS VARCHAR(50)),5) AS boxid,
       style_id,SUM(a.nums),MAX(a.j_cost) AS j_cost,MAX(a.j_price),MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,
       '' AS comment
FROM " + temp + @" a
GROUP BY style_id;

--数量明细
INSERT INTO u_inventorysub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code AS code,MAX(b.id) AS style_code,a.clothing_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
       MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,1 AS discount,MAX(a.x_price) AS s_price,MAX(a.comment) AS comment
FROM " + temp + @" a
INNER JOIN u_inventorystyle b ON a.style_id=b.style_id
WHERE b.code = @code
GROUP BY a.clothing_id;", new { code = id });
        }

        /// <summary>
        /// 根据扫码枪订单号获取订单记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="barCode">扫码枪上传的Barcode</param>
        /// <returns></returns>
        public DbObject Get_hx_micropayBypay_hx_number(DbBase db, string barCode)
        {
            // Only micropay rows whose view_u_retail document has sure = 1 are returned. The
            // returned id is the retail document's id, and sure_date is formatted with style 120
            // as yyyy-mm-dd hh:mi:ss.
            string strSql = @"
SELECT b.id,
       A.[mchtNo],
       A.[storeNo],
       A.[barCode],
       A.[outOrderNo],
       A.[transAmount],
       A.[callbackUrl],
       A.[confirmCode],
       A.[ledgerModel],
       A.[RorderNo],
       A.[RtradeTime],
       A.[RtransAmount],
       A.[RconfirmCode],
       A.[RpaymentType],
       A.[RneedPasswd],
       A.[RchannelOrderNo],
       A.[RpayChannelOrderNo],
       A.[RsubAppId],
       A.[RsubOpenId],
       A.[RuserPayAmount],
       A.[RplatformAmount],
       A.[RshopCounponAmount],
       A.[RoutOrderNo],
       A.[RtradeStatus],
       A.[cr_date],
       A.[edit_date],
	   b.code,
	   CONVERT(VARCHAR(23),b.sure_date,120) AS sure_date
FROM [dbo].[lzj_hd_micropay] A
INNER JOIN dbo.view_u_retail B ON A.code = B.id
WHERE A.barCode = @barCode and b.sure=1 ";

            // barCode is passed as a parameter, and the match comes back as one DbObject.
            return db.QueryItem(strSql, new { barCode = barCode });
        }
    }
}

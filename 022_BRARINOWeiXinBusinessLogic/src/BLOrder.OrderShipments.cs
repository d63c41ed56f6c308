/*
 * Two API endpoints serve the follow-up documents and logistics details of a customer order in the
 * wholesale WeChat channel. GetOrderSellInfo checks that the order exists and is not closed. When
 * parameter P1001309 is on, it also requires the order's customer to be assigned to the logged-in
 * employee. It then returns either the reversible shipment documents ("out") or every linked
 * document. GetOrderSellLogisticsInfo returns the u_logistics row keyed by a document id, either
 * for a shipment-type document (bysell) or for the order itself. Both wrap their result as JSON in
 * CloudDataEntity.Data.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using BRARINO.WeiXin.DataAccess;

namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLOrder : BaseBusiness
    {
        /// <summary>
        /// 获取客户订单发货单数据
        /// </summary>
        [ApiAttr("public.weixin.wholesale.orderbysell.sell.get", "获取客户订单发货单数据")]
        public CloudDataEntity GetOrderSellInfo()
        {
            // The result entity is filled on every path; its Data holds a JSON object with
            // "bysell" and "data" keys.
            var cloudDataEntity =new CloudDataEntity();

            //单据类型、编号
            var id = self.Get("id").Value;
            // The order id is the only required parameter; type is optional and only the literal
            // "out" changes the result.
            self.CheckStringParams("单据编号", id);

            var type = self.Get("type").Value;

            using (var db = self.GetDbBase())
            {
                var daIndent = new DAIndent();

                // The full order row is loaded once here; its existence and its ov_sure (closed)
                // flag gate everything below.
                var order = db.QueryItem("SELECT * FROM u_order WHERE id = @id", new { id });
                if (order.IsEmpty()) self.ShowRaiseMessage("单据已删除，不允许此操作！");
                // An ov_sure greater than zero means the order is closed, so neither listing is
                // offered for it.
                if (order.GetInt32("ov_sure") > 0) self.ShowRaiseMessage("单据已结案，不允许此操作！");

                #region 是否客户专属导购

                //客户专属导购
                if (self.SystemParams.GetBoolean("P1001309"))
                {
                    // The customer is read again by the order id; an order without a customer
                    // skips the guide check entirely.
                    var dbObject = db.QueryItem(@"SELECT a.customer_id FROM u_order AS a WHERE a.id = @id", new { id = order.GetString("id") });
                    var clientId = dbObject.GetString("customer_id");

                    //客户是存在的
                    if (!String.IsNullOrWhiteSpace(clientId))
                    {
                        // The inner join to b_employe returns a row only when the customer's
                        // employe_id matches an existing employee.
                        var clientDbObject = db.QueryItem(@"SELECT b.id AS employe_id
FROM dbo.h_customer AS a 
INNER JOIN dbo.b_employe AS b ON a.employe_id = b.id
WHERE a.id = @customer_id", new { customer_id = clientId });

                        //客户的专属导购和登陆账号不一致
                        if (clientDbObject.GetString("employe_id") != self.UserInfo.GetString("id"))
                        {
                            // A mismatch with the logged-in user's id ends the request with a
                            // ResultException carrying the parameter name.
                            throw new ResultException("系统参数控制【P1001309】，客户专属导购与登陆账号不一致！");
                        }
                    }
                }


                #endregion

                // "out" lists the documents that still have unshipped quantity, one row per
                // document, with handle '撤回'.
                if (type == "out")
                {
                    // The batch first copies the order into #temp_order_data, only if its d_type
                    // is 17, so other order types yield no rows. #temp_data then gets one row per
                    // source document and clothing item. Confirmed warehouse indents ('仓发') set
                    // nums and mh_nums from their lines; ph_nums comes from confirmed quotas,
                    // fh_nums from confirmed sells and jh_fh_nums from unconfirmed sells.
                    // Confirmed move plans with d_type 0 and 1 (both '店调') set ph_nums to their
                    // planned quantity. Their fh_nums comes from confirmed u_move and u_msell rows
                    // respectively. All updates join on document id and clothing_id, so items
                    // without a downstream document keep NULL.
                    DbArray res=
                    db.Query(@"
IF OBJECT_ID('tempdb..#temp_order_data')<>0 DROP TABLE #temp_order_data
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.boxid,CAST(NULL AS INT) AS indent_znums,a.ov_sure
INTO #temp_order_data
FROM dbo.u_order AS a (NOLOCK)
WHERE id = @id AND a.d_type = 17

--更新特殊数量
UPDATE a SET a.indent_znums = a.indent_znums - b.ts_znums
FROM #temp_order_data AS a
INNER JOIN (
	SELECT aa.code AS id,SUM(ISNULL(aa.nums, 0)) AS ts_znums
	FROM dbo.u_ordersub AS aa
	INNER JOIN #temp_order_data AS bb ON aa.code = bb.id
	INNER JOIN dbo.b_clothing AS cc ON aa.clothing_id = cc.id
	INNER JOIN dbo.h_style_customer AS dd ON cc.style_id = dd.style_id
	GROUP BY aa.code
) AS b ON a.id = b.id

IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
    order_id BIGINT,
    d_type_name VARCHAR(50),
	id BIGINT,
	setdepot_id BIGINT,
	clothing_id BIGINT,
	code VARCHAR(50),
	nums INT,
	mh_nums INT,
	ph_nums INT,
	fh_nums INT,
	jh_fh_nums INT,
	comment VARCHAR(500),
	states INT,
	sure VARCHAR(50),
	sure_name VARCHAR(50),
	sure_date DATETIME,
	xq_ov_sure VARCHAR(50),
	ph_ov_sure VARCHAR(50)
)

INSERT INTO #temp_data(order_id, d_type_name, id, setdepot_id, clothing_id, code, nums, mh_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT a.cz_id AS order_id,'仓发' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS mh_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,'' AS ph_ov_sure
FROM dbo.u_indent AS a
INNER JOIN dbo.u_indentsub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
AND a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_order_data AS t1 WHERE t1.id = a.cz_id)
GROUP BY a.cz_id,a.id,b.clothing_id

UPDATE a SET a.ph_nums = b.ph_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT c.id,b.clothing_id,SUM(b.nums) AS ph_nums,MAX(CASE WHEN ISNULL(c.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
    FROM dbo.u_quota AS a
    INNER JOIN dbo.u_quotasub AS b ON a.id = b.code
    INNER JOIN dbo.u_indent AS c ON a.cz_id = c.id
	WHERE a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE c.cz_id = t1.order_id)
    GROUP BY c.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums
FROM #temp_data AS a
INNER JOIN (
	--参照数量，结案单据取发货数量
	SELECT d.id,b.clothing_id,SUM(b.nums) AS fh_nums
	FROM dbo.u_sell AS a
	INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
	INNER JOIN dbo.u_quota AS c ON a.cz_id = c.id
	INNER JOIN dbo.u_indent AS d ON c.cz_id = d.id
	WHERE a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE d.cz_id = t1.order_id)
	GROUP BY d.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

UPDATE a SET a.jh_fh_nums = b.jh_fh_nums
FROM #temp_data AS a
INNER JOIN (
	--参照数量，结案单据取发货数量
	SELECT d.id,b.clothing_id,SUM(b.nums) AS jh_fh_nums
	FROM dbo.u_sell AS a
	INNER JOIN dbo.u_sellsub AS b ON a.id = b.code
	INNER JOIN dbo.u_quota AS c ON a.cz_id = c.id
	INNER JOIN dbo.u_indent AS d ON c.cz_id = d.id
	WHERE a.sure = 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE d.cz_id = t1.order_id)
	GROUP BY d.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

INSERT INTO #temp_data(order_id, d_type_name, id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT a.cz_id AS order_id,'店调' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,
       MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.d_type = 0
AND a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_order_data AS t1 WHERE t1.id = a.cz_id)
GROUP BY a.cz_id,a.id,b.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT c.id,b.clothing_id,SUM(b.nums) AS fh_nums,MAX(CASE WHEN ISNULL(c.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
    FROM dbo.u_move AS a
    INNER JOIN dbo.u_movesub AS b ON a.id = b.code
	INNER JOIN dbo.u_moveplan AS c ON a.cz_id = c.id
	WHERE a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE c.cz_id = t1.order_id)
    GROUP BY c.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

INSERT INTO #temp_data(order_id, d_type_name, id, setdepot_id, clothing_id, code, nums, ph_nums, comment, states, sure_name, sure_date, sure, xq_ov_sure, ph_ov_sure)
SELECT a.cz_id AS order_id,'店调' AS d_type_name,CAST(a.id AS VARCHAR(100)) AS id,MAX(a.setdepot_id) AS setdepot_id,b.clothing_id,MAX(a.code) AS code,
       SUM(b.nums) AS nums,SUM(b.nums) AS ph_nums,MAX(a.comment) AS comment,MAX(a.states) AS states,MAX(a.sure_name) AS sure_name,
       MAX(a.sure_date) AS sure_date,MAX(ISNULL(a.sure, 0)) AS sure,
	   MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS xq_ov_sure,
       MAX(CASE WHEN ISNULL(a.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
FROM dbo.u_moveplan AS a
INNER JOIN dbo.u_moveplansub AS b ON a.id = b.code
INNER JOIN dbo.b_depot AS c ON a.setdepot_id = c.id
WHERE a.d_type = 1
AND a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_order_data AS t1 WHERE t1.id = a.cz_id)
GROUP BY a.cz_id,a.id,b.clothing_id

UPDATE a SET a.fh_nums = b.fh_nums,
             a.ph_ov_sure = b.ph_ov_sure
FROM #temp_data AS a
INNER JOIN (
    SELECT c.id,b.clothing_id,SUM(b.nums) AS fh_nums,MAX(CASE WHEN ISNULL(c.ov_sure, 0) = 0 THEN '' ELSE '1' END) AS ph_ov_sure
    FROM dbo.u_msell AS a
    INNER JOIN dbo.u_msellsub AS b ON a.id = b.code
	INNER JOIN dbo.u_moveplan AS c ON a.cz_id = c.id
	WHERE a.sure > 0 AND EXISTS(SELECT TOP 1 1 FROM #temp_data AS t1 WHERE c.cz_id = t1.order_id)
    GROUP BY c.id,b.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id

UPDATE a SET a.ph_nums = CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END,
			 a.mh_nums = CASE WHEN a.xq_ov_sure = '1' THEN CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END ELSE a.nums END
FROM #temp_data AS a

SELECT '撤回' AS handle,
       CAST(a.id AS VARCHAR(30)) AS id,
	   MAX(a.d_type_name) AS d_type_name,
	   MAX(a.code) AS code,
	   MAX(b.depotid) AS setdepotid,
	   MAX(b.s_name) AS setdepot_name,
       SUM(a.nums) AS nums,
       SUM(a.mh_nums) AS mh_znums,
       SUM(CASE WHEN a.xq_ov_sure = '1' THEN (CASE WHEN a.ph_ov_sure = '1' THEN a.fh_nums ELSE a.ph_nums END) ELSE a.ph_nums END) AS ph_znums,
       SUM(a.fh_nums) AS fh_znums,
       SUM(a.jh_fh_nums) AS jh_fh_znums,
       MAX(a.comment) AS comment,
	   MAX(a.sure_name) AS sure_name,
	   MAX(a.sure_date) AS sure_date
FROM #temp_data AS a
INNER JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
GROUP BY CAST(a.id AS VARCHAR(30))
HAVING SUM(ISNULL(a.mh_nums, 0)) - SUM(ISNULL(a.fh_nums, 0)) > 0", new {id});

                    // "bysell" is true here even when the HAVING filter leaves res empty.
                    var oldDbObject = new DbObject();
                    oldDbObject.Add("bysell", true);
                    oldDbObject.Add("data", res);

                    // The whole wrapper, flag plus array, is serialized, not just the rows.
                    cloudDataEntity.Data = JsonHelper.ModelToJson(oldDbObject);

                    return cloudDataEntity;
                }


                DbArray temp;
                // Lists every document hanging off the order, each with handle '选择' and sure shown
                // as '是' or '否'. Sells reached through quota and indent are labelled '仓发'. u_move
                // and u_msell reached through a move plan are labelled '(同)店调' and '(跨)店调'. The
                // order itself is added as '订单' with a NULL setdepot_id. Only sell rows carry
                // byselljh and the pick status from u_sellpick, which defaults to 0 when no pick
                // exists. The final LEFT JOINs keep rows whose depots are missing.
                temp = db.Query(@"
IF OBJECT_ID('tempdb..#temp_data') <> 0 DROP TABLE #temp_data
CREATE TABLE #temp_data
(
	handle VARCHAR(10),
	d_type_name VARCHAR(100),
	id VARCHAR(100),
	setdepot_id VARCHAR(100),
	depot_id VARCHAR(100),
	code VARCHAR(100),
	znums INT,
	comment VARCHAR(500),
	states INT,
	byselljh BIT,
	jh_states INT,
	jh_states_text VARCHAR(100),
	sure VARCHAR(10),
	sure_name VARCHAR(100),
	sure_date DATETIME
)

INSERT INTO #temp_data(handle, d_type_name, id, setdepot_id, depot_id, code, znums, comment, states, byselljh, jh_states, jh_states_text, sure, sure_name, sure_date)
SELECT '选择' AS handle,
	   '仓发' AS d_type_name,
       CAST(a.id AS VARCHAR(100)) AS id,
       CAST(a.setdepot_id AS VARCHAR(100)) AS setdepot_id,
       CAST(a.depot_id AS VARCHAR(100)) AS depot_id,
       a.code,
       a.znums,
       a.comment,
	   a.states,
	   ISNULL(a.byselljh, 0) AS byselljh,
	   ISNULL(e.states, 0) AS jh_states,
       CAST('' AS VARCHAR(100)) AS jh_states_text,
       CASE WHEN ISNULL(a.sure, 0) = 0 THEN '否' ELSE '是' END AS sure,
       a.sure_name,
       a.sure_date
FROM dbo.u_sell AS a
INNER JOIN dbo.u_quota AS b ON a.cz_id = b.id
INNER JOIN dbo.u_indent AS c ON b.cz_id = c.id
LEFT JOIN dbo.u_sellpick AS e ON a.id = e.code
WHERE c.cz_id = @id

INSERT INTO #temp_data(handle, d_type_name, id, setdepot_id, depot_id, code, znums, comment, states, sure, sure_name, sure_date)
SELECT '选择' AS handle,
	   '(同)店调' AS d_type_name,
       CAST(a.id AS VARCHAR(100)) AS id,
       CAST(a.setdepot_id AS VARCHAR(100)) AS setdepot_id,
       CAST(a.depot_id AS VARCHAR(100)) AS depot_id,
       a.code,
       a.znums,
       a.comment,
	   a.states,
       CASE WHEN ISNULL(a.sure, 0) = 0 THEN '否' ELSE '是' END AS sure,
       a.sure_name,
       a.sure_date
FROM dbo.u_move AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
WHERE b.cz_id = @id

INSERT INTO #temp_data(handle, d_type_name, id, setdepot_id, depot_id, code, znums, comment, states, sure, sure_name, sure_date)
SELECT '选择' AS handle,
       '(跨)店调' AS d_type_name,
       CAST(a.id AS VARCHAR(100)) AS id,
       CAST(a.setdepot_id AS VARCHAR(100)) AS setdepot_id,
       CAST(a.depot_id AS VARCHAR(100)) AS depot_id,
       a.code,
       a.znums,
       a.comment,
	   a.states,
       CASE WHEN ISNULL(a.sure, 0) = 0 THEN '否' ELSE '是' END AS sure,
       a.sure_name,
       a.sure_date
FROM dbo.u_msell AS a
INNER JOIN dbo.u_moveplan AS b ON a.cz_id = b.id
WHERE b.cz_id = @id

INSERT INTO #temp_data(handle, d_type_name, id, setdepot_id, depot_id, code, znums, comment, states, sure, sure_name, sure_date)
SELECT '选择' AS handle,
       '订单' AS d_type_name,
       CAST(a.id AS VARCHAR(100)) AS id,
       null AS setdepot_id,
       CAST(a.depot_id AS VARCHAR(100)) AS depot_id,
       a.code,
       a.znums,
       a.comment,
	   a.states,
       CASE WHEN ISNULL(a.sure, 0) = 0 THEN '否' ELSE '是' END AS sure,
       a.sure_name,
       a.sure_date
FROM dbo.u_order AS a
WHERE a.id = @id

SELECT *,b.depotid AS setdepotid,b.s_name AS setdepot_name,b.depotid AS setdepotid,b.s_name AS setdepot_name FROM #temp_data AS a
LEFT JOIN dbo.b_depot AS b ON a.setdepot_id = b.id
LEFT JOIN dbo.b_depot AS c ON a.depot_id = c.id", new { id});

                // The order's own row is inserted whenever u_order has this id, so this count
                // reaches zero only when that row is missing.
                if (temp.Count > 0)
                {

                    var oldDbObject = new DbObject();
                    oldDbObject.Add("bysell", true);
                    oldDbObject.Add("data", temp);

                    cloudDataEntity.Data = JsonHelper.ModelToJson(oldDbObject);
                }
                else
                {
                    // The empty case still returns the same shape, with bysell false and an empty
                    // array, so callers can read both keys unconditionally.
                    var oldDbObject = new DbObject();
                    oldDbObject.Add("bysell", false);
                    oldDbObject.Add("data", new DbArray());

                    cloudDataEntity.Data = JsonHelper.ModelToJson(oldDbObject);
                }
            }

            return cloudDataEntity;
        }

        /// <summary>
        /// 获取客户订单物流信息数据
        /// </summary>
        [ApiAttr("public.weixin.wholesale.orderbysell.logistics.get", "获取客户订单物流信息数据")]
        public CloudDataEntity GetOrderSellLogisticsInfo()
        {
            // The response holds the logistics row directly, not the bysell/data wrapper used by
            // GetOrderSellInfo.
            var cloudDataEntity = new CloudDataEntity();

            //单据类型、编号
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id);

            using (var db = self.GetDbBase())
            {
                var daIndent = new DAIndent();

                //判断单据是否存在，是否删除或者结案
                var bySell = self.Get("bysell").ToBool();
                // When the caller already knows it is a shipment-type document, the id may belong
                // to a sell, move, cross-store sell or the order. In that case the closed-order
                // check below is skipped.
                if (bySell)
                {
                    // The four tables are unioned so one id can be resolved without knowing its
                    // type. The order's code is converted to VARCHAR(100) so its column type lines
                    // up with the other three.
                    var sell = db.QueryItem(@"
SELECT a.id,a.code FROM dbo.u_sell AS a WHERE a.id = @id
UNION ALL
SELECT a.id,a.code FROM dbo.u_move AS a WHERE a.id = @id
UNION ALL
SELECT a.id,a.code FROM dbo.u_msell AS a WHERE a.id = @id
UNION ALL
SELECT a.id,CONVERT(VARCHAR(100), a.code) FROM dbo.u_order AS a WHERE a.id = @id", new { id });
                    // No row in any of the four tables is treated as a deleted document.
                    if (sell.IsEmpty()) self.ShowRaiseMessage("单据已删除，不允许此操作！");

                    var data = new DbObject();
                    // u_logistics.code holds the document id, not its code. The document's code is
                    // passed separately as @code and echoed back, and isedit is always '1'.
                    data = db.QueryItem(@"
SELECT @code AS code,a.exp_name,a.exp_number,a.get_company,a.get_name,
       a.get_province,a.get_city,a.get_region,a.get_phone,
       a.get_address,a.exp_weight_sure,a.exp_extra,a.exptype AS exp_type,a.exp_fkfs,
       a.exp_rough_extra,a.valins_pay,a.collection,a.comment AS exp_comment,'1' AS isedit
FROM dbo.u_logistics AS a
WHERE a.code = @id", new { id = sell.GetString("id"), code = sell.GetString("code") });

                    //返回物流信息
                    cloudDataEntity.Data = JsonHelper.ModelToJson(data);

                    return cloudDataEntity;
                }


                // Without bysell, the id must be an order, and the same deleted and closed checks
                // as in GetOrderSellInfo apply.
                var indent = db.QueryItem("SELECT * FROM u_order WHERE id = @id", new { id });
                if (indent.IsEmpty()) self.ShowRaiseMessage("单据已删除，不允许此操作！");
                if (indent.GetInt32("ov_sure") > 0) self.ShowRaiseMessage("单据已结案，不允许此操作！");


                var indentData = new DbObject();
                // Same projection as the bysell branch, keyed by the order's id and echoing the
                // order's code. An order with no logistics row yields whatever QueryItem returns
                // for no match.
                indentData = db.QueryItem(@"
SELECT @code AS code,a.exp_name,a.exp_number,a.get_company,a.get_name,
       a.get_province,a.get_city,a.get_region,a.get_phone,
	   a.get_address,a.exp_weight_sure,a.exp_extra,a.exptype AS exp_type,a.exp_fkfs,
       a.exp_rough_extra,a.valins_pay,a.collection,a.comment AS exp_comment,'1' AS isedit
FROM dbo.u_logistics AS a
WHERE a.code = @id", new { id = indent.GetString("id"), code = indent.GetString("code") });

                //返回订单物流
                cloudDataEntity.Data = JsonHelper.ModelToJson(indentData);
            }
            // Both branches leave a single serialized logistics object here; the bysell branch
            // returns early with the same shape.
            return cloudDataEntity;
        }

    }
}

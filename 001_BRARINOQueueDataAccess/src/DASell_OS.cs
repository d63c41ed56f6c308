/*
 * Turns pending allocation documents (u_quota) into outbound documents (u_sell), with their lines,
 * per-style rows, totals, reference links and logistics, and also looks up depot WMS settings,
 * inventory counts and lock dates. The flow follows from the queries. GetQuota lists allocations
 * still unconfirmed after a delay, and existsSellforQuota and formrefbill check for an existing
 * outbound document or reference. GetQuotaSub computes the quantities still to ship. The lines
 * inserted by AddSellSub are then read back by GetSellStyle and GetSellSummany, so those two must
 * run after the lines are inserted. API_LogMsg carries the fields of one log message for AddLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Queue.DataAccess
{
    /// <summary>
    /// 出库
    /// </summary>
    public class DASell_OS
    {
        /// <summary>
        /// 获取队列表
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbObject Getqueue(DbBase db)
        {
            // The queue table lives in the database named by CloudHelper.MasterDB(), hence the
            // three-part name.
            var Table = CloudHelper.MasterDB() + ".dbo.plat_api_queue";
            // Reads the stored parameters of the queue entry whose api_code is the fixed literal
            // for outbound creation from allocations.
            var Sql = $"select api_params from {Table} where api_code='queue.quotarz.sell.add'";
            return ((DbFactory)db).QueryItem(Sql);
        }
        /// <summary>
        /// 查出未成出库单的配货单
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetQuota(DbBase db, string type, int time)
        {
            // Keeps only allocations of the given salestype that were created more than time
            // seconds ago and have both chk_sure and sure NULL or below 1. For example, time 300
            // skips anything created in the last five minutes.
            return ((DbFactory)db).Query(@"select * from dbo.u_quota where salestype=@type AND cr_date < dateadd(second,-@time,getdate()) AND isnull(chk_sure,0)<1 AND isnull(sure,0)<1", new
            {
                type = type,
                time = time
            });
        }
        /// <summary>
        /// 验中是否已经存在出库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public bool existsSellforQuota(DbBase db, string quota_id)
        {
            // True when some outbound document already points at this allocation through cz_id;
            // the cz_id > 0 test excludes documents with no link.
            return ((DbFactory)db).ExistsSql("select id from u_sell where cz_id > 0 and cz_id = @quota_id", new { quota_id = quota_id });
        }
        /// <summary>
        /// 新增出库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddSell(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_sell", data);
        }
        /// <summary>
        /// 插入拣货记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void insertSellPick(DbBase db, object p)
        {
            ((DbFactory)db).Insert("u_sellpick", p);
        }
        /// <summary>
        /// 验证单据是否已经生成出库记录
        /// </summary>
        /// <param name="id"></param>
        /// <param name="reftype"></param>
        /// <returns></returns>
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            // reftype and dtype are ints written into the text as quoted literals, while id is a
            // bound parameter; a matching reference row yields op = 1.
            var sql = "SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'";
            return ((DbFactory)db).Single(sql, new { id });
        }
        /// <summary>
        /// 生成单据记录
        /// </summary>
        /// <param name="data"></param>
        public void AddFromRef(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_form_ref", data);
        }
        /// <summary>
        /// 更新单据，找到修改
        /// </summary>
        /// <param name="id">关联单据id</param>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            ((DbFactory)db).Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype", new { id, reftype });
        }
        /// <summary>
        /// 获取【单据】配货单详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetQuotaSub(DbBase db, string quota_id, string setdepot_id, CloudParamEntity p)
        {
            //sql条件
            StringBuilder sql = new StringBuilder();

            //皮滤、卡滤
            if (p.CheckParameter("filter_ref_pnum"))
            {
                // Computes the shipping quantity per item. It takes the ordered quantity summed
                // over the allocation lines, subtracts what confirmed outbound documents made from
                // this allocation (byref = 1, cz_id) already carry, and caps the result at p_num
                // stock in the sending depot. For example, ordered 10, shipped 4 and p_num 3 give
                // 6 > 3, so nums is 3. Items with no stock row fail cc.p_num > 0 and are dropped,
                // as are items whose result is 0 or less.
                sql.AppendLine(@"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_quotasub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@quota_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@quota_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	),
stock AS 
(
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.p_num
FROM view_b_stock a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.p_num > 0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.p_num 
		THEN cc.p_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");
                //款项限制
                if (p.CheckParameter("filter_ref_style"))
                {
                    // Appended after the final WHERE, this narrows the same rows to the styles
                    // that UserPowerData.GetStyle returns for the user, with aa.style_id as the
                    // correlated column.
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }
            // Same as above but capped by k_num. If both filters are set, only the p_num query
            // above is used.
            else if (p.CheckParameter("filter_ref_knum"))
            {
                sql.AppendLine(@"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_quotasub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@quota_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@quota_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	),
stock AS 
(
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,a.k_num
FROM view_b_stock a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE depot_id=@setdepot_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
LEFT JOIN stock cc ON aa.clothing_id=cc.clothing_id
WHERE cc.k_num >0 and CASE WHEN ISNULL(aa.nums,0)-ISNULL(bb.nums,0) > cc.k_num 
		THEN cc.k_num ELSE ISNULL(aa.nums,0)-ISNULL(bb.nums,0) END>0");
                //款项限制
                if (p.CheckParameter("filter_ref_style"))
                {
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }
            //无过滤条件
            if (!p.CheckParameter("filter_ref_pnum") && !p.CheckParameter("filter_ref_knum"))
            {
                // With no stock filter nothing caps the quantity: nums is simply ordered minus
                // already shipped, for example 10 - 4 = 6, and only positive remainders are kept.
                sql.AppendLine(@"WITH sub AS 
(	
SELECT a.clothing_id,b.style_id,b.color_id,b.size_id,SUM(a.nums) AS nums,MAX(a.j_cost) AS j_cost,
		MAX(a.x_price) AS x_price,MAX(a.j_price) AS j_price,MAX(a.discount) AS discount,
		MAX(a.s_price) AS s_price,MAX(a.comment) AS comment
FROM u_quotasub a 
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@quota_id
GROUP BY a.clothing_id,b.style_id,b.color_id,b.size_id
	),
cysub AS
(
SELECT b.clothing_id,c.style_id,c.color_id,c.size_id,SUM(b.nums) AS nums
FROM dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON b.clothing_id=c.id
WHERE a.byref=1 AND a.sure>0 AND a.cz_id=@quota_id
GROUP BY b.clothing_id,c.style_id,c.color_id,c.size_id
	)
SELECT aa.clothing_id,aa.style_id,aa.color_id,aa.size_id,
	ISNULL(aa.nums,0)-ISNULL(bb.nums,0) AS nums,
	aa.j_cost,aa.x_price,aa.j_price,aa.discount,aa.s_price,aa.comment
FROM sub aa
LEFT JOIN cysub bb ON aa.clothing_id=bb.clothing_id
WHERE 1=1 and ISNULL(aa.nums,0)-ISNULL(bb.nums,0)>0");
                //款项限制
                if (p.CheckParameter("filter_ref_style"))
                {
                    sql.AppendFormat(" AND EXISTS({0})", UserPowerData.GetStyle(p.UserId, 1, "aa.style_id"));
                }
            }

            // Rows are grouped per item, so each clothing_id appears once however many allocation
            // lines carry it.
            return ((DbFactory)db).Query(sql.ToString(), new { quota_id = quota_id, setdepot_id = setdepot_id });
        }
        /// <summary>
        /// 增加子单
        /// </summary>
        /// <param name="data"></param>
        public void AddSellSub(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_sellsub", data);
        }
        /// <summary>
        /// 获取【款式】配货单详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetSellStyle(DbBase db, string id)
        {
            // Groups the outbound lines of document id by style. boxid numbers the styles 1, 2,
            // ... in styleid order, and id takes the largest style_code among the lines. Prices
            // use MAX, so differing line prices collapse to the highest.
            string sql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
	MAX(a.style_code) AS id,b.style_id,SUM(a.nums) AS nums,
	MAX(a.j_cost) AS j_cost,MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,
	MAX(a.discount) AS discount,MAX(a.s_price) AS s_price,MAX(a.comment) AS comment	
FROM u_sellsub a
INNER JOIN dbo.b_clothing b ON b.id=a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id=c.id
WHERE a.clothing_id=b.id AND a.code=@id
GROUP BY b.style_id,c.styleid";
            return ((DbFactory)db).Query(sql, new { id = id });
        }
        /// <summary>
        /// 增加款式
        /// </summary>
        /// <param name="data"></param>
        public void AddSellStyle(DbBase db, object data)
        {
            ((DbFactory)db).Insert("u_sellstyle", data);
        }
        /// <summary>
        /// 获取出库单合计
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetSellSummany(DbBase db, string id)
        {
            // Each total is a quantity-weighted sum over the document's lines. Lines of 2 at
            // s_price 100 and 3 at 50 give znums 5 and spsums 350. With no lines every total is
            // NULL.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_sellsub where code=@id
             ";
            return ((DbFactory)db).Single(sql, new { id = id });
        }
        /// <summary>
        /// Writes the totals in data onto the outbound document whose id equals code.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            ((DbFactory)db).Update("u_sell", data, new { id = code });
        }

        public DbObject GetLogistics(DbFactory db, string id)
        {
            // Finds the logistics row linked to an outbound document through its code column.
            var sql = "select * from u_logistics where code = @id";
            return db.QueryItem(sql, new { id = id });
        }

        public void AddLogisticeItem(DbFactory db, object data)
        {
            db.Insert("u_logistics", data);
        }

        public System.Data.DataTable GetSellItem(DbBase db, string id)
        {
            var sql = new StringBuilder();
            // Loads the outbound document with both depots' codes and names. The inner joins mean
            // that a document whose setdepot_id or depot_id has no b_depot row returns nothing.
            sql.AppendLine(@"SELECT a.*,b.depotid AS setdepotid,b.s_name AS setdepot_name,
	c.depotid AS depotid,c.s_name AS depot_name
FROM dbo.u_sell a
INNER JOIN dbo.b_depot b ON a.setdepot_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
WHERE a.id=@id");
            return ((DbFactory)db).QueryTable(sql.ToString(), new { id = id });
        }

        public bool ChkWmsDpt(DbFactory db, object data)
        {
            // data must carry setdepot_id. The result is true only when that depot has
            // wms_depot_set = 1, and a NULL setting counts as 0.
            return db.ExistsSql(@"select 1 from [b_depot] where id=@setdepot_id and isnull(wms_depot_set,0)=1 ", data);
        }

        public bool checkInventory(DbFactory db, string depot_id, DateTime date)
        {
            // True when the depot has a confirmed inventory record of d_type 0 or 1 dated on or
            // after date. Both sides are cast to date, so the time part of date has no effect.
            return db.ExistsSql(@"SELECT b.id,b.code
FROM  dbo.view_u_inventory b
WHERE b.sure > 0 AND b.depot_id = @depot_id and b.d_type in(0,1)
	AND cast(b.set_date as date) >= cast(@date as date) ", new { depot_id = depot_id, date = date });

        }

        public DateTime GetdepotLockdate(DbFactory db, string depot_id)
        {
            // Returns the day after zmlockdate. A NULL lock date falls back to the fixed default
            // in the query, so the result is the day after that default.
            var p = db.QueryItem(@"SELECT dateadd(dd,1,ISNULL(zmlockdate,'1900-01-01')) AS lockdate 
FROM dbo.b_depot
WHERE id = @depot_id", new { depot_id = depot_id });

            // Drops the time part so that callers compare whole days.
            return p.GetDateTime("lockdate").Date;
        }
        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void AddLog(DbFactory db, object p)
        {
            // Inserts the given object as a row of the API_LogMsg table.
            db.Insert("API_LogMsg", p);
        }
    }

    /// <summary>
    /// Holds one log message. Each constructor except the parameterless one sets typename and
    /// status, and optionally the API id, code, parameters and result; fields not passed stay null,
    /// or 0 for status.
    /// </summary>
    public class API_LogMsg
    {
        /// <summary>
        /// 描述
        /// </summary>
        public string typename { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public int status { get; set; }
        /// <summary>
        /// 接口ID
        /// </summary>
        public string ApiID { get; set; }
        /// <summary>
        /// 接口编码
        /// </summary>
        public string ApiCode { get; set; }
        /// <summary>
        /// 请求参数
        /// </summary>
        public object ApiParam { get; set; }
        /// <summary>
        /// 返回结果
        /// </summary>
        public object ApiResult { get; set; }

        public API_LogMsg()
        {

        }

        public API_LogMsg(string _typename, int _status)
        {
            typename = _typename;
            status = _status;
        }

        /// <summary>
        /// ApiParam and ApiResult are typed object, but these constructors accept only strings for
        /// them.
        /// </summary>
        public API_LogMsg(string _typename, int _status, string _ApiParam, string _ApiResult)
        {
            typename = _typename;
            status = _status;
            ApiParam = _ApiParam;
            ApiResult = _ApiResult;
        }

        public API_LogMsg(string _typename, int _status, string _ApiID, string _ApiParam, string _ApiResult)
        {
            typename = _typename;
            status = _status;
            ApiID = _ApiID;
            ApiParam = _ApiParam;
            ApiResult = _ApiResult;
        }

        public API_LogMsg(string _typename, int _status, string _ApiID, string _ApiCode, string _ApiParam, string _ApiResult)
        {
            typename = _typename;
            status = _status;
            ApiID = _ApiID;
            ApiCode = _ApiCode;
            ApiParam = _ApiParam;
            ApiResult = _ApiResult;
        }
    }
}

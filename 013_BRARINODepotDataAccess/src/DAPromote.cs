/*
 * Reads and writes promotion data for store sales. It lists the schemes and activities in effect
 * for a depot at the current server date and time, and loads an order's header, lines, guides and
 * chosen scheme. It also runs the stored procedures that apply a scheme to an order, and queries
 * or records by hand the scheme attached to confirmed sales receipts. Every method takes its
 * connection from the caller and casts DbBase to DbFactory where needed, so connection lifetime
 * and any transaction stay with the caller. Receipt-scheme rows written here carry byrecord=1, and
 * every delete method in that section removes only such rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.SqlClient;

namespace BRARINO.Depot.DataAccess
{
    /// <summary>
    /// 促销业务操作
    /// </summary>
    public class DAPromote
    {
        /// <summary>
        /// Returns one row per activity of each scheme assigned to the depot, but only where the
        /// current server date and time fall inside that activity's window; an empty array means
        /// nothing is active now.
        /// </summary>
        public DbArray getProList(DbBase db, string depot_id)
        {
            // The date window comes from the activity when its bydateset is 1, and from the depot
            // assignment otherwise. The time window likewise uses the activity's times when
            // bytimeset is 1, and the whole day 00:00:00–23:59:59 otherwise. Because GETDATE() is
            // cast to DATE, the end date counts in full. xuhao numbers the activities within each
            // scheme code by depot and then boxid, so activities at boxid 1 and 3 get xuhao 1 and
            // 2.
            string strsql = @"SELECT b.id,b.sales_name,c.id AS act_id,c.boxid,c.act_name,
	ROW_NUMBER()OVER(PARTITION BY b.code ORDER BY a.depot_id,c.boxid) AS xuhao,
    b.sales_run_type,b.sales_type,
    CASE c.bydateset WHEN 1 THEN c.begdate ELSE a.begdate END as begdate,
    CASE c.bydateset WHEN 1 THEN c.enddate ELSE a.enddate END as enddate,
    CASE c.bytimeset WHEN 1 THEN c.begintime ELSE '00:00:00' END as begtime,
    CASE c.bytimeset WHEN 1 THEN c.endtime ELSE '23:59:59' END as endtime,
    b.by_novip_dis,b.vdis_order,b.by_xprice_run,
    --折实率
    b.zs_sales
FROM dbo.s_depotsalespro a,dbo.u_salespro b,dbo.u_salespro_act c
WHERE a.depot_id=@depot_id and a.salespro_id=b.id
	--AND CAST(GETDATE() AS DATE) BETWEEN a.begdate AND a.enddate
	AND b.id=c.code 
	--日期判断
	AND CAST(GETDATE() AS DATE) BETWEEN CASE c.bydateset WHEN 1 THEN c.begdate ELSE a.begdate END
		AND CASE c.bydateset WHEN 1 THEN c.enddate ELSE a.enddate END
	AND CAST(GETDATE() AS TIME) BETWEEN CASE c.bytimeset WHEN 1 THEN c.begintime ELSE '00:00:00' END
		AND CASE c.bytimeset WHEN 1 THEN c.endtime ELSE '23:59:59' END";
            // The depot id is bound as a parameter; the rows come back in whatever order the
            // server produces, since the query has no ORDER BY.
            return ((DbFactory)db).Query(strsql, new { depot_id = depot_id });
        }


        /// <summary>
        /// 预售预订区分
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray getProList3(DbBase db, string depot_id)
        {
            // Uses the same window logic and columns as getProList, with one added filter: isnull
            // turns a missing by_presell into 0, so only schemes whose flag is exactly 1 are
            // returned.
            string strsql = @"SELECT b.id,b.sales_name,c.id AS act_id,c.boxid,c.act_name,
	ROW_NUMBER()OVER(PARTITION BY b.code ORDER BY a.depot_id,c.boxid) AS xuhao,
    b.sales_run_type,b.sales_type,
    CASE c.bydateset WHEN 1 THEN c.begdate ELSE a.begdate END as begdate,
    CASE c.bydateset WHEN 1 THEN c.enddate ELSE a.enddate END as enddate,
    CASE c.bytimeset WHEN 1 THEN c.begintime ELSE '00:00:00' END as begtime,
    CASE c.bytimeset WHEN 1 THEN c.endtime ELSE '23:59:59' END as endtime,
    b.by_novip_dis,b.vdis_order,b.by_xprice_run,
    --折实率
    b.zs_sales
FROM dbo.s_depotsalespro a,dbo.u_salespro b,dbo.u_salespro_act c
WHERE a.depot_id=@depot_id and a.salespro_id=b.id 
    --只查询预售的促销
    and isnull(b.by_presell,0) = 1
	AND b.id=c.code 
	--日期判断
	AND CAST(GETDATE() AS DATE) BETWEEN CASE c.bydateset WHEN 1 THEN c.begdate ELSE a.begdate END
		AND CASE c.bydateset WHEN 1 THEN c.enddate ELSE a.enddate END
	AND CAST(GETDATE() AS TIME) BETWEEN CASE c.bytimeset WHEN 1 THEN c.begintime ELSE '00:00:00' END
		AND CASE c.bytimeset WHEN 1 THEN c.endtime ELSE '23:59:59' END";
            // Returns the presell subset only; schemes without the flag never appear here even
            // when active.
            return ((DbFactory)db).Query(strsql, new { depot_id = depot_id });
        }


        /// <summary>
        /// 获取店铺有效的促销方案及活动
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray getProList2(DbBase db, string depot_id)
        {
            // Builds a two-level tree. #data gathers the active activities with the same window
            // test as getProList. #parent then gets one row per distinct scheme with parent_id -1,
            // and key_id is assigned by identity in code order. Each activity follows with
            // parent_id set to its scheme's key_id, found by joining on the scheme id. The leading
            // IF OBJECT_ID drops let the batch run again on a connection where the temp tables
            // still exist.
            string strsql = @"--获取店铺有效的促销方案
IF OBJECT_ID('tempdb..#data')<> 0 DROP TABLE #data;
SELECT b.id,b.sales_name,c.id AS act_id,c.boxid,c.act_name,
	ROW_NUMBER()OVER(PARTITION BY b.code ORDER BY a.depot_id,c.boxid) AS xuhao,
    b.sales_run_type,b.code,b.vdis_order
INTO #data
FROM dbo.s_depotsalespro a,dbo.u_salespro b,dbo.u_salespro_act c
WHERE a.depot_id=@depot_id and a.salespro_id=b.id
	--AND CAST(GETDATE() AS DATE) BETWEEN a.begdate AND a.enddate
	AND b.id=c.code 
	--日期判断
	AND CAST(GETDATE() AS DATE) BETWEEN CASE c.bydateset WHEN 1 THEN c.begdate ELSE a.begdate END
		AND CASE c.bydateset WHEN 1 THEN c.enddate ELSE a.enddate END
	AND CAST(GETDATE() AS TIME) BETWEEN CASE c.bytimeset WHEN 1 THEN c.begintime ELSE '00:00:00' END
		AND CASE c.bytimeset WHEN 1 THEN c.endtime ELSE '23:59:59' END;

IF OBJECT_ID('tempdb..#parent')<> 0 DROP TABLE #parent;
CREATE TABLE #parent(key_id INT IDENTITY(1,1),
	parent_id INT,shutname VARCHAR(300),
	id CHAR(36),act_id CHAR(36),sales_name VARCHAR(300),act_name VARCHAR(300),
	sales_run_type INT,code VARCHAR(100),boxid INT)
INSERT INTO #parent(parent_id,shutname,id,sales_name,sales_run_type,code)
SELECT DISTINCT -1,b.sales_name,b.id,b.sales_name,b.sales_run_type,code
FROM #data b
ORDER BY code;

--插入活动
INSERT INTO #parent(parent_id,shutname,id,act_id,sales_name,act_name,sales_run_type,code,boxid)
SELECT b.key_id,a.act_name,a.id,a.act_id,a.sales_name,a.act_name,a.sales_run_type,a.code,a.boxid
FROM #data a
LEFT JOIN #parent b ON a.id=b.id
ORDER BY b.key_id,a.xuhao

SELECT * FROM #parent;";
            // Scheme rows have null act_id and boxid, activity rows point to their parent's
            // key_id; a caller rebuilds the tree from key_id and parent_id, since the final select
            // sets no order.
            return ((DbFactory)db).Query(strsql, new { depot_id = depot_id });
        }

        #region 促销相关的操作
        /// <summary>
        /// 获取单据的促销方案
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public DbArray getu_ordersalespro(DbBase db, string order_id) {
            // Matches scheme rows by the order id stored in code; an order with no scheme gives an
            // empty array.
            string sql = "select * from u_ordersalespro where code = @order_id";
            // The anonymous object's property name supplies the @order_id parameter, so the names
            // must match.
            return ((DbFactory)db).Query(sql,new { order_id});
        }

        /// <summary>
        /// 获取单据的促销活动
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public Object getu_ordersalesact(DbBase db, string order_id) {
            // Reads the activity rows recorded for the order; the result is the query's array,
            // returned typed as Object.
            string sql = "select * from u_ordersalesact where code = @order_id";
            return ((DbFactory)db).Query(sql, new {order_id});
        }

        /// <summary>
        /// 查询单据明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray getRetailSub3(DbBase db, string id) {
            // Joins each order line to its clothing, style, colour and size. LEFT JOINs keep a
            // line even when a lookup row is missing, leaving its names null. spsums is nums times
            // s_price, so 2 pieces at 59.5 give 119.
            string sql = @"SELECT 
	b.clothingid,c.styleid,c.s_name AS stylename,e.colorname AS colorname,
	b.sizeid,
	a.x_price,a.discount,a.s_price,a.nums,a.nums*a.s_price AS spsums,
    a.sc_sums,
    a.fcalcsums,
    a.j_price
FROM u_ordersub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id 
LEFT JOIN dbo.b_style c ON b.style_id = c.id
LEFT JOIN dbo.b_color e ON b.color_id = e.id 
LEFT JOIN b_size f ON b.size_id = f.id
LEFT JOIN dbo.b_stylesubc c1 ON c1.style_id=b.style_id AND b.color_id = c1.color_id
WHERE a.code = @id
ORDER BY b.styleid,b.colorid,f.showorder";
            // Rows come sorted by style code, colour code and size show order, as the ORDER BY
            // states.
            return ((DbFactory)db).Query(sql,new { id});
        }

        /// <summary>
        /// 执行参与促销
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <param name="pro_id"></param>
        /// <param name="act_id"></param>
        public void exec_salespro(DbFactory db, string order_id, string pro_id, string act_id) {

            // Parameter names must match the ones proc_run_salespro declares, since they are
            // passed by name.
            SqlParameter p = new SqlParameter("@order_id", order_id);
            SqlParameter s = new SqlParameter("@pro_id", pro_id);
            SqlParameter a = new SqlParameter("@act_id", act_id);

            // The list carries the order, scheme and activity ids in one call.
            List<SqlParameter> pendpara = new List<SqlParameter>();
            pendpara.Add(p);
            pendpara.Add(s);
            pendpara.Add(a);

            // Any change to the order happens inside proc_run_salespro; this method passes the
            // three ids and gives back no result.
            db.ExecuteProc("proc_run_salespro", pendpara);
        }

        /// <summary>
        /// 删除单据导购
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void delOrderEmp(DbBase db, object p) {

            ((DbFactory)db).Delete("u_orderemp", p);
        }
        #endregion


        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public DbObject getorder(DbFactory db,string order_id) {
            // Returns the whole order header row matched on id.
            string sql = "select * from u_order where id=@order_id";
            return db.QueryItem(sql,new { order_id});
        }

        /// <summary>
        /// 获取导购信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public DbArray getorderemps(DbFactory db, string order_id) {
            // Guide rows are linked to the order through code, so one order can have several.
            string sql = "select * from u_orderemp where code=@order_id";
            return db.Query(sql, new {order_id });
        }

        /// <summary>
        /// 获取商品的详细型号
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public DbArray getordersub(DbFactory db, string order_id) {
            // Only lines with states 0 or higher are returned, ordered by boxid; lines with a
            // negative state are left out. getordersubback sums those.
            string sql = "select * from u_ordersub where code=@order_id and states>=0 order by boxid asc";
            return db.Query(sql, new {order_id });
        }

        /// <summary>
        /// 获取返回商品数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public DbObject getordersubback(DbFactory db, string order_id) {
            // Adds nums times s_price over lines with a negative state. isnull turns an order with
            // no such lines into 0 rather than null; one line of 1 piece at 80 gives 80.
            string sql = @"
select isnull(sum(a.nums*a.s_price),0) as sums
from u_ordersub a 
where a.code=@order_id and a.states<0 ";
            // The one-row result holds the total under the name sums.
            return db.Single(sql, new {order_id });
        }

        /// <summary>
        /// 自己判断是否是否跟单柜面
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbObject SelDepot(DbFactory db, string depot_id) {
            // Returns the full depot row; the caller picks the settings it needs from it.
            string sql = "select * from b_depot where id=@depot_id";
            return db.QueryItem(sql, new { depot_id});
        }

        /// <summary>
        /// 修改order
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int EditOrder(DbFactory db, object data, object where)
        {
            // Updates u_order with the columns in data on the rows matched by where, returning the
            // int DbFactory.Update reports.
            return db.Update("dbo.u_order", data, where);
        }
        /// <summary>
        /// 修改ordersub
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int EditOrderSub(DbFactory db, object data, object where)
        {
            // Same as EditOrder, but for the order line table u_ordersub.
            return db.Update("dbo.u_ordersub", data, where);
        }

        /// <summary>
        /// 获取促销方案
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getsalespro(DbFactory db, string id) {
            // Loads a scheme's full definition by its id.
            string sql = "select * from u_salespro where id=@id";
            return db.QueryItem(sql, new {id});
        }

        /// <summary>
        /// 获取单据的促销方案id
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getordersalespro(DbFactory db, string id) {
            // Reads only salespro_id of the scheme recorded for the order.
            string sql = "select salespro_id from u_ordersalespro where code=@id";
            return db.Single(sql, new {id });
        }

        /// <summary>
        /// 获取收款方式信息
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray getskfs(DbFactory db) {
            // Reads the b_looksub rows under code 2001, renaming id to skfs_id and keeping the
            // by_set5 and by_set6 columns.
            string sql = "SELECT id as skfs_id,by_set5,by_set6 FROM dbo.b_looksub WHERE code=2001";
            // The empty anonymous object is passed because the query has no parameters.
            return db.Query(sql, new { });
        }

        /// <summary>
        /// 获取商品信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public DbArray getordersubs(DbFactory db, string order_id) {
            // Unlike getordersub, returns every line of the order whatever its state, still
            // ordered by boxid.
            string sql = "select * from u_ordersub where code = @order_id order by boxid asc";
            return db.Query(sql, new{order_id});
        }

        /// <summary>
        /// 获取商品信息(状态不小于-1)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public DbArray getordersubs2(DbFactory db, string order_id) {
            // Keeps lines with states -1 or higher, so -1 lines are included, but states of -2 and
            // lower are not.
            string sql = "select * from u_ordersub where code = @order_id and states>=-1 order by boxid asc";
            return db.Query(sql, new { order_id });
        }

        /// <summary>
        /// 获取销售单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="retail_id"></param>
        /// <returns></returns>
        public DbArray getretailsubs(DbFactory db, string retail_id) {
            // Returns the lines of a sales receipt, matched through code to the receipt id.
            string sql = "select * from u_retailsub where code = @retail_id";
            return db.Query(sql, new { retail_id});
        }


        /// <summary>
        /// 执行sql
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sql"></param>
        public void execsql(DbFactory db, string sql) {
            // Runs the given text as is, with no parameters; the caller builds the whole
            // statement.
            db.Execute(sql);
        }





        /// <summary>
        /// 全盘折扣
        /// </summary>
        /// <param name="db"></param>
        /// <param name="order_id"></param>
        /// <param name="pro_id"></param>
        /// <param name="act_id"></param>
        public void exec_salespro_sc(DbFactory db, string order_id, string pro_id, string act_id) {

            // Same parameters as exec_salespro, with the names proc_run_salespro_sc expects.
            SqlParameter p = new SqlParameter("@order_id", order_id);
            SqlParameter s = new SqlParameter("@pro_id", pro_id);
            SqlParameter a = new SqlParameter("@act_id", act_id);

            // The list order does not matter to the call, since parameters are matched by name.
            List<SqlParameter> pendpara = new List<SqlParameter>();
            pendpara.Add(p);
            pendpara.Add(s);
            pendpara.Add(a);

            // The discount itself is applied inside proc_run_salespro_sc; this method returns
            // nothing.
            db.ExecuteProc("proc_run_salespro_sc", pendpara);
        }
        #region 销售单数据的sql
        /// <summary>
        /// 查询销售单主表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        /// <param name="keywords"></param>
        /// <returns></returns>
        public DbArray QueryRetail(DbBase db, CloudParamEntity p, string begdate, string enddate, string keywords)
        {
            // The builder gathers the SQL text for this connection and runs it once at the end.
            SqlBuilderEntity builder = new SqlBuilderEntity((DbFactory)db);

            // The appended text filters on #dpt but never creates it, so the depot rights from p
            // are added before the main SQL.
            builder.AddPowerDepot(p);
            // An empty string leaves the receipt code unfiltered.
            string sWhere = "";
            // Only a non-empty keyword adds a filter; null or empty means every receipt in the
            // date range matches.
            if (!string.IsNullOrEmpty(keywords))
            {
                // The keyword stays a bound parameter wrapped in %, so it matches anywhere in the
                // code: "A12" matches "XA123".
                sWhere = " and a.code like '%'+@keywords+'%'";
            }

            // Picks confirmed receipts (sure>0) in the date range and allowed depots, with totals
            // preset to 0. It then sums each receipt's lines and copies the totals in through an
            // inner join, so a receipt with no lines keeps zeros. byrecord is labelled 补录 when set
            // to 1. A receipt with several rows in u_retailsalespro appears once per row.
            builder.AppendLine(string.Format(@"
--主数据
IF OBJECT_ID('tempdb..#temp_data')<>0 DROP TABLE #temp_data
select 
row_number() over(order by a.sure_date desc) as xuhao,
a.id,a.code,c.sc_scale,a.depot_id,c.salespro_id,
case when isnull(c.byrecord,0)=1 then '补录' else '' end as byrecord,
d.sales_name,a.selltype,b.depotid,b.s_name as depotname,
convert(varchar(50),a.sure_date,23) as sure_date,
cast(0 as int) as znums,
cast(0 as decimal(18,6)) as jpsums,
cast(0 as decimal(18,6)) as xpsums,
cast(0 as decimal(18,6)) as spsums,
cast(0 as decimal(18,6)) as fcalcsums
into #temp_data
from u_retail a(nolock) 
left join b_depot b(nolock) on a.depot_id=b.id
left join u_retailsalespro c(nolock) on a.id=c.code
left join u_salespro d(nolock) on c.salespro_id=d.id
where a.sure>0 and a.sure_date between @begdate and @enddate
and exists(select 1 from #dpt aa where aa.id=a.depot_id)
{0}

--明细数量金额汇总
IF OBJECT_ID('tempdb..#temp_datasub')<>0 DROP TABLE #temp_datasub
select a.code,
sum(a.nums) as nums,
sum(a.nums*a.j_price) as jpsums,
sum(a.nums*a.x_price) as xpsums,
sum(a.nums*a.s_price) as spsums,
sum(a.nums*a.fcalcprice) as fcalcsums
into #temp_datasub
from u_retailsub a(nolock) inner join #temp_data b on a.code=b.id
group by a.code

--更新数据
update a set a.znums=b.nums,a.jpsums=b.jpsums,a.xpsums=b.xpsums,a.spsums=b.spsums,a.fcalcsums=b.fcalcsums 
from #temp_data a inner join #temp_datasub b on a.id=b.code;

select * from #temp_data order by xuhao asc;
", sWhere));
            // keywords is always passed, even when the filter text does not use it.
            return builder.Query(new { begdate, enddate, keywords });
        }

        /// <summary>
        /// 查询销售单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryRetailSub(DbBase db, string id)
        {
            // Uses the builder to list a single receipt's lines.
            SqlBuilderEntity builder = new SqlBuilderEntity((DbFactory)db);
            // Each line gets its style, colour and size names; xpsums and spsums are price times
            // quantity, so 3 pieces at 100 give 300.
            builder.AppendLine(string.Format(@"
select b.clothingid,c.styleid,c.s_name as stylename,
d.colorname,e.sizename,discount,
a.nums,
a.x_price,a.x_price*a.nums as xpsums,
a.s_price,a.s_price*a.nums as spsums
from u_retailsub a(nolock) 
left join b_clothing b(nolock) on a.clothing_id=b.id
left join b_style c(nolock) on b.style_id=c.id
left join b_color d(nolock) on b.color_id=d.id
left join b_size e(nolock) on b.size_id=e.id
where a.code=@code
order by c.styleid,d.showorder,e.showorder
"));
            // The method's id is bound to @code, the name the query uses.
            return builder.Query(new { code = id });
        }
        #endregion

        #region 促销方案设置
        /// <summary>
        /// 查询促销方案
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray QuerySalesPro(DbBase db, CloudParamEntity p, string depot_id)
        {
            // Lists the confirmed schemes linked to one depot, with that depot's sc_scale.
            SqlBuilderEntity builder = new SqlBuilderEntity((DbFactory)db);
            // Takes confirmed schemes (sure>0) that have a u_salespro_depot row for the depot,
            // newest sure_date first, with sc_scale preset to 0. The second step copies that
            // depot's sc_scale over it through an inner join, so a scheme keeps 0 only if no
            // matching row carries a value.
            builder.AppendLine(string.Format(@"
--主数据
IF OBJECT_ID('tempdb..#temp_data')<>0 DROP TABLE #temp_data
select row_number() over(order by a.sure_date desc) as xuhao, 
a.id,a.code,a.sales_name,a.begdate,a.enddate,a.cr_date,a.cr_name,cast(0 as decimal(18,6)) as sc_scale
into #temp_data
from u_salespro a
where a.sure>0
and exists(select 1 from u_salespro_depot aa where aa.code=a.id and aa.depot_id=@depot_id)

--加让扣数据
IF OBJECT_ID('tempdb..#temp_datasub')<>0 DROP TABLE #temp_datasub
select a.code,a.depot_id,a.sc_scale
into #temp_datasub
from u_salespro_depot a
where exists(select 1 from #temp_data aa where aa.id=a.code)
and a.depot_id=@depot_id

--更新加让扣
update a set a.sc_scale=b.sc_scale from #temp_data a inner join #temp_datasub b on a.id=b.code;

select * from #temp_data order by xuhao asc;
"));
            // Only depot_id is bound; the schemes are filtered by the exists test, not by p.
            return builder.Query(new { depot_id });
        }


        #region 小票促销单据
        /// <summary>
        /// 小票促销单据写入
        /// </summary>
        /// <param name="db"></param>
        /// <param name="retail_id"></param>
        /// <param name="salespro_id"></param>
        /// <param name="sc_scale"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public int AddRetailSalesPro(DbBase db, string retail_id, string salespro_id, decimal sc_scale, string username)
        {
            // Writes one row linking the receipt to the scheme. The id comes from dbo.func_newid,
            // byrecord is fixed to 1 to mark a manual entry, and record_date is the server time.
            string sql = @"
insert into u_retailsalespro(id,code,salespro_id,sc_scale,byrecord,record_date,record_name)
select dbo.func_newid(),@retail_id,@salespro_id,@sc_scale,1,getdate(),@username
";
            // Returns the int reported by DbFactory.Execute for the insert.
            return ((DbFactory)db).Execute(sql, new { retail_id, salespro_id, sc_scale, username });
        }
        /// <summary>
        /// 删除小票促销单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="retail_id"></param>
        /// <returns></returns>
        public int DeleteRetailSalesPro(DbBase db, string retail_id)
        {
            // Deletes only the manually recorded (byrecord=1) scheme rows for the receipt, leaving
            // other rows in place.
            string sql = @"
delete from u_retailsalespro
where code=@retail_id and isnull(byrecord,0)=1
";
            // A receipt with no manual rows leaves the table unchanged.
            return ((DbFactory)db).Execute(sql, new { retail_id });
        }
        /// <summary>
        /// 删除小票促销单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="retail_id"></param>
        /// <param name="salespro_id"></param>
        /// <returns></returns>
        public int DeleteRetailSalesPro(DbBase db, string retail_id, string salespro_id)
        {
            // Narrows the delete to one scheme, so manual rows for other schemes on the same
            // receipt remain.
            string sql = @"
delete from u_retailsalespro
where code=@retail_id and salespro_id=@salespro_id and isnull(byrecord,0)=1
";
            // Both ids are bound as parameters.
            return ((DbFactory)db).Execute(sql, new { retail_id, salespro_id });
        }
        /// <summary>
        /// 批量删除销售单单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public int DeleteRetailSalesProBatch(DbBase db, string tableName)
        {
            // tableName is placed into the SQL text and must name a table whose id column holds
            // receipt ids. Only byrecord=1 rows of those receipts are deleted.
            string sql = string.Format(@"
delete from u_retailsalespro 
where code in(select aa.id from {0} aa) and isnull(byrecord,0)=1
", tableName);
            // No parameters are needed, as the table name is already in the text.
            return ((DbFactory)db).Execute(sql, new { });
        }
        /// <summary>
        /// 批量插入销售单单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tableName"></param>
        /// <param name="salespro_id"></param>
        /// <param name="sc_scale"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public int AddRetailSalesProBatch(DbBase db, string tableName, string salespro_id, decimal sc_scale, string username)
        {
            // Inserts one manual row per row of tableName, all with the same scheme, scale and
            // user. A table of 3 receipt ids gives 3 new rows, each with its own func_newid id.
            string sql = string.Format(@"
insert into u_retailsalespro(id,code,salespro_id,sc_scale,byrecord,record_date,record_name)
select dbo.func_newid(),a.id,@salespro_id,@sc_scale,1,getdate(),@username
from {0} a
", tableName);
            // Returns the int DbFactory.Execute reports for the batch insert.
            return ((DbFactory)db).Execute(sql, new { salespro_id, sc_scale, username });
        }
        /// <summary>
        /// 批量删除销售单单据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tableName"></param>
        /// <param name="salespro_id"></param>
        /// <returns></returns>
        public int DeleteRetailSalesProBatch(DbBase db, string tableName, string salespro_id)
        {
            // Like the other batch delete, but it keeps manual rows for any other scheme on those
            // receipts.
            string sql = string.Format(@"
delete from u_retailsalespro
where code in(select aa.id from {0} aa) and salespro_id=@salespro_id and isnull(byrecord,0)=1
", tableName);
            // Only salespro_id is bound; the table name is already part of the text.
            return ((DbFactory)db).Execute(sql, new { salespro_id });
        }
        #endregion
        #endregion
    }
}

/*
 * Builds and runs SQL Server batches that compare one sending-side depot, bound as @depot_id, with
 * the receiving-side depots listed in #getdpt, item by item. getTemptable and getdptTemptable
 * create working tables through SqlBuilderEntity and return the builder's table name. Most other
 * methods only return SQL text that inserts rows, tagged by dtype, into such a table. The caller
 * has to join these pieces into one batch that already holds #sty, #getdpt and, for many pieces,
 * #clothing, and that binds @depot_id and @user_id. The report methods then read this user's
 * q_depot_quota rows, together with that table or with stock and document tables, and write
 * detail, per-merchant and grouped results into further temp tables.
 */
using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
using System.Data.SqlClient;

namespace BRARINO.SmartShop.DataAccess
{
    public class DADepotQuota
    {
        /// <summary>
        /// Holds a table name. The methods below take their table names as arguments and do not
        /// read this field or get_temptable.
        /// </summary>
        public string temptable;
        public string get_temptable = null;
        /// <summary>
        ///获取临时表
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public string getTemptable(DbBase db)
        {
            // The cast needs db to be a DbFactory at run time, or it throws InvalidCastException.
            // The same holds for every (DbFactory) cast in this class.
            var t = new SqlBuilderEntity((DbFactory)db);
            t.AppendLine("create table @@temptable(dtype int,depot_id bigint,clothing_id bigint,nums int);");
            // Runs without a parameter object, so the table exists before any fragment that
            // inserts into it is executed.
            t.Execute(null);
            // This name is what the executeSetdpt and executeGetdpt fragments expect as their
            // temptable argument.
            return t.TableName;
        }
        /// <summary>
        /// 检验是否允许此操作
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        public void checkQuotaData(DbFactory db, CloudParamEntity p)
        {
            // The count query below reads #sty and #getdpt, so both Add calls must come first in
            // the same batch.
            var s = new SqlBuilderEntity(db);
            s.AddPowerStyle(p);
            s.AddPowerGetdpt(p);
            s.AppendLine("select (select count(*) from #sty) as sty_count,(select count(*) from #getdpt) as getdpt_count;");
            var i = s.QueryItem(null);
            // An empty #getdpt aborts with a ResultException before anything is written.
            if (i.GetInt32("getdpt_count") == 0)
            {
                throw new ResultException("没有选择收货地，不允许此操作！");
            }
            int sty_count = i.GetInt32("sty_count");
            // The limit is inclusive: 1000 styles pass and 1001 throw. Zero styles also pass this
            // check.
            if (sty_count > 1000)
            {
                throw new ResultException("选择的款式数量超出系统设定的值【1000】");
            }
        }

        public string getdptTemptable(DbBase db)
        {
            var t = new SqlBuilderEntity((DbFactory)db);
            // Holds one row per receiving depot and item, with one quantity column per source. In
            // the shown code only depot_id and clothing_id are filled, by executeGetdptData, so
            // the counters stay NULL and sure starts at 0.
            t.AppendLine("create table @@temptable(depot_id bigint,clothing_id bigint,dh_nums int,\r\n    bh_nums int,ph_nums int,dx_nums int,md_nums int,wdh_nums int,wbh_nums int,wpc_nums int,wph_nums int,\r\n    wfh_nums int,wkc_nums int,xs_nums int,\r\n    sure bit default 0\r\n);");
            t.Execute(null);
            return t.TableName;
        }

        public string executeGetdptData(string get_temptable) {
            // This is a cross join of #getdpt and #clothing: 3 depots and 50 items give 150 rows.
            // #clothing must already exist, so executeSetdptStyleColor has to run earlier in the
            // batch. If either table is empty, nothing is inserted.
            string sql = string.Format(@"insert into {0}(depot_id,clothing_id)
select a.id,b.id
from #getdpt a,#clothing b
where 1=1;", get_temptable);
            return sql;
        }
        public string executeSetdptKcAndQuota(string temptable)
        {
            // Runs four inserts for @depot_id. First come k_num (1001) and p_num (3001) for items
            // whose style is in #sty, each only where the value is above zero. Then comes one 3002
            // row with NULL clothing_id and nums. Last comes the sum of this user's q_depot_quota
            // rows for that depot (3003). Both @depot_id and @user_id must be bound.
            return string.Format(@"--计算发货地 - 目前库存
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 1001,a.depot_id,a.clothing_id,a.k_num
FROM dbo.view_b_stock a,dbo.b_clothing b
WHERE a.depot_id = @depot_id AND a.clothing_id=b.id
    and exists(select 1 from #sty t1 where b.style_id=t1.id)
    and isnull(a.k_num,0) > 0;

----计算发货地 - 可配库存
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 3001,a.depot_id,a.clothing_id,a.p_num
FROM dbo.view_b_stock a,dbo.b_clothing b
WHERE a.depot_id = @depot_id AND a.clothing_id=b.id
    AND exists(select 1 from #sty t1 where b.style_id=t1.id)
    and isnull(a.p_num,0) > 0;

--计算发货地 - 计划库存 保留待完善
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 3002,@depot_id,null,null;

--计算本次配货
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 3003,depot_id,clothing_id,SUM(nums) AS nums 
FROM dbo.q_depot_quota a
WHERE user_id=@user_id AND a.depot_id = @depot_id
GROUP BY depot_id,clothing_id;
", temptable);
        }
        public string executeSetdptStyleColor(string temptable){
            // SELECT INTO creates #clothing, so the statement fails if #clothing already exists in
            // the session. It has to follow the inserts that fill temptable. The NULL-clothing
            // 3002 row is filtered out, and GROUP BY merges duplicates, so an item present under
            // both 1001 and 3001 gives one #clothing row.
            string sql = string.Format(@"--按发货地的款号条件查询收货地数据
select clothing_id as id into #clothing from {0} where clothing_id is not null group by clothing_id;", temptable);
            return sql;
        }
        public string initData(CloudParamEntity p)
        {
            // Deletes every q_depot_quota and q_depot_quotadpt row for @user_id, including any
            // written earlier in the same batch. It then inserts each #getdpt depot except
            // @depot_id itself, keeping only depots whose b_depot.states is 1.
            return string.Format(@"delete from q_depot_quota where user_id=@user_id;
delete from q_depot_quotadpt where user_id=@user_id;
insert into q_depot_quotadpt(user_id,depot_id)select @user_id,a.id from #getdpt a,b_depot b 
where a.id <>@depot_id and a.id = b.id and b.states = 1;");
        }
        public string executeSetdptZt(string temptable)
        {
            // Counts transport rows for @depot_id whose sure_date is not in the future and that
            // have get_sure = 0 or a getsure_date still ahead. They are written under dtype 1001,
            // the same code as current stock, so a SUM over 1001 adds stock and in-transit
            // together.
            return string.Format(@"--发货-在途
WITH sub AS
(
	SELECT a.depot_id,a.clothing_id,
		SUM(a.nums) AS zt_nums
	FROM dbo.b_stock_transport a,dbo.b_clothing b
	WHERE a.clothing_id= b.id 
		AND a.depot_id=@depot_id
		AND EXISTS(SELECT 1 FROM #sty t2 WHERE b.style_id=t2.id)
		AND a.sure_date <=getdate()
		AND (a.get_sure=0 OR a.getsure_date >getdate())
	GROUP BY a.depot_id,a.clothing_id
)
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 1001,a.depot_id,a.clothing_id,a.zt_nums
FROM sub a
", temptable);
        }
        public string executeGetdptRetailByDay(string temptable, string get_temptable,int day)
        {
            // Sums retail lines per receiving depot and item under dtype 2004. Both sides are
            // compared as yyyy-mm-dd strings, style 126 cut to 10 characters, so the time of day
            // is ignored. With day = 7 and today being day 15 of a month, days 8 to 15 inclusive
            // are counted, eight calendar dates.
            string sql = string.Format(@"
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2004,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_retail a 
inner join dbo.u_retailsub b ON a.id=b.code
INNER JOIN dbo.b_clothing c ON c.id=b.clothing_id
WHERE EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
    AND EXISTS(SELECT 1 FROM #clothing t1 where b.clothing_id = t1.id)
    AND CONVERT(VARCHAR(10),a.sure_date,126) BETWEEN CONVERT(VARCHAR(10),dateadd(day,-{1},CONVERT(VARCHAR(10),GETDATE(),126)),126) AND CONVERT(VARCHAR(10),GETDATE(),126)
GROUP BY a.depot_id,b.clothing_id;",temptable,day,get_temptable);
            return sql;
        }
        public string executeGetdptIndentDh(string temptable)
        {
            string sql ="";
            // The five order fragments, for u_indent.d_type 0 to 4, all write dtype 2001, so their
            // sums merge per depot and item wherever 2001 is aggregated. When
            // filter_indent_chkorsure is false, every order of the type counts, and the
            // sure/ov_sure condition sits inside a SQL comment. When it is true, only orders with
            // sure > 0 and ov_sure NULL or 0 count.
            if (!this.filter_indent_chkorsure)
            {
                sql = string.Format(@"
--查询收货地未结案订货单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 0
	--AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT top 1 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT top 1 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;",temptable);
            }else{
                sql = string.Format(@"
--查询收货地未结案订货单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 0
	AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;",temptable);
            }
            return sql;
        }
        public string executeGetdptIndentPc(string temptable)
        {
            string sql = "";
            // Same two variants as executeGetdptIndentDh, here for d_type = 2.
            if (!this.filter_indent_chkorsure)
            {
                sql = string.Format(@"
--查询收货地未结案铺货单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 2
	--AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;", temptable);
            }else{
                sql = string.Format(@"
--查询收货地未结案铺货单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 2
	AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;", temptable);
            }
            return sql;
        }
        public string executeGetdptIndentMd(string temptable)
        {
            string sql = "";
            // Same two variants, for d_type = 4.
            if (!this.filter_indent_chkorsure)
            {
                sql = string.Format(@"
--查询收货地未结案买断单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 4	
	--AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;",temptable);
            }else{
                sql = string.Format(@"
--查询收货地未结案买断单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 4	
	AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;",temptable);
            }           
            return sql;
        }
        public string executeGetdptIndentDx(string temptable)
        {
            string sql = "";
            // Same two variants, for d_type = 3.
            if (!this.filter_indent_chkorsure)
            {
                sql = string.Format(@"
--查询收货地未结案代销单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 3	
	--AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;",temptable);
            }else{
                sql = string.Format(@"
--查询收货地未结案代销单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 3	
	AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;",temptable);
            }            
            return sql;
        }
        public string executeGetdptIndentBh(string temptable)
        {
            string sql = "";
            // Same two variants, for d_type = 1.
            if (!this.filter_indent_chkorsure)
            {
                sql = string.Format(@"
--查询收货地未结案补货单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 1	
	--AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;",temptable);
            }else{
                sql = string.Format(@"
--查询收货地未结案补货单
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a,u_indentsub b
WHERE a.id = b.code AND a.d_type = 1
	AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id,b.clothing_id;",temptable);
            }            
            return sql;
        }
        public string executeGetdptIndentDhCy(string temptable)
        {
            // Writes the inverse of the order sums. Each #getdpt depot and #clothing item gets a
            // 2001 row with NULL nums unless a type-0 order line with sure > 0, ov_sure NULL or 0
            // and a positive quantity exists for that pair. For example, 2 depots and 3 items with
            // one such pair give 5 rows. A NULL nums adds nothing to a SUM, but it still makes the
            // pair appear in a GROUP BY.
            string sql = string.Format(@"
--查询收货地未结案订货单
WITH sub AS
(
	SELECT DISTINCT a.depot_id,b.clothing_id
	FROM dbo.u_indent a
	INNER JOIN u_indentsub b ON a.id=b.code
	WHERE a.d_type = 0 AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	    AND ISNULL(b.nums,0)>0
	    AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
        and exists(select top 1 1 from #clothing t1 where b.clothing_id = t1.id)
)
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,b.id AS depot_id,a.id AS clothing_id,null as nums
FROM dbo.b_clothing a
INNER JOIN #getdpt b ON 1=1
WHERE EXISTS(SELECT top 1 1 FROM #clothing t1 WHERE t1.id=a.id)
and not exists(select top 1 1 from sub t2 WHERE t2.depot_id=b.id AND t2.clothing_id=a.id);",temptable);
            return sql;
        }
        public string executeGetdptIndentBhCy(string temptable)
        {
            // Follows the same marker pattern as executeGetdptIndentDhCy, for type 1. Here the
            // candidate items are the b_clothing rows whose style is in #sty, and the order lines
            // are not limited to #clothing.
            string sql = string.Format(@"
--查询收货地未结案补货单
WITH sub AS
(
	SELECT DISTINCT a.depot_id,b.clothing_id
	FROM dbo.u_indent a
	INNER JOIN u_indentsub b ON a.id=b.code
	WHERE a.d_type = 1 AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND ISNULL(b.nums,0)>0
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
)
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,b.id AS depot_id,a.id AS clothing_id,null as nums
FROM dbo.b_clothing a
INNER JOIN #getdpt b ON 1=1
WHERE EXISTS(SELECT 1 FROM #sty t1 WHERE t1.id=a.style_id)
and not exists(select 1 from sub t2 WHERE t2.depot_id=b.id AND t2.clothing_id=a.id);",temptable);
            return sql;
        }
        public string executeGetdptIndentPcCy(string temptable)
        {
            // The type 2 version of executeGetdptIndentBhCy, using the same #sty-based item set.
            string sql = string.Format(@"
--查询收货地未结案铺货单
WITH sub AS
(
	SELECT DISTINCT a.depot_id,b.clothing_id
	FROM dbo.u_indent a
	INNER JOIN u_indentsub b ON a.id=b.code
	WHERE a.d_type = 2 AND a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND ISNULL(b.nums,0)>0
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
)
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,b.id AS depot_id,a.id AS clothing_id,null as nums
FROM dbo.b_clothing a
INNER JOIN #getdpt b ON 1=1
WHERE EXISTS(SELECT 1 FROM #sty t1 WHERE t1.id=a.style_id)
and not exists(select 1 from sub t2 WHERE t2.depot_id=b.id AND t2.clothing_id=a.id);",temptable);
            return sql;
        }
        public string executeGetdptIndentQhCy(string temptable)
        {
            // Reads u_quota lines instead of u_indent. A pair gets a marker when it has no line
            // with sure > 0, ov_sure NULL or 0, and a positive quantity.
            string sql = string.Format(@"
--查询收货地未结案未配单
WITH sub AS
(
	SELECT DISTINCT a.depot_id,b.clothing_id
	FROM dbo.u_quota a
	INNER JOIN u_quotasub b ON a.id=b.code
	WHERE a.sure >0 AND ISNULL(a.ov_sure,0) = 0
	AND ISNULL(b.nums,0)>0
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
)
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,b.id AS depot_id,a.id AS clothing_id,null as nums
FROM dbo.b_clothing a
INNER JOIN #getdpt b ON 1=1
WHERE EXISTS(SELECT 1 FROM #sty t1 WHERE t1.id=a.style_id)
AND not exists(select 1 from sub t2 WHERE t2.depot_id=b.id AND t2.clothing_id=a.id);", temptable);
            return sql;
        }
        public string executeGetdptIndentFhCy(string temptable)
        {
            // Reads u_sell and checks only sure > 0, with no ov_sure condition. A pair gets a
            // marker when it has no such line with a positive quantity.
            string sql = string.Format(@"
--查询收货地未结案未配单
WITH sub AS
(
	SELECT DISTINCT a.depot_id,b.clothing_id
	FROM dbo.u_sell a
	INNER JOIN u_sellsub b ON a.id=b.code
	WHERE a.sure >0
	AND ISNULL(b.nums,0)>0
	AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
)
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,b.id AS depot_id,a.id AS clothing_id,null as nums
FROM dbo.b_clothing a
INNER JOIN #getdpt b ON 1=1
WHERE EXISTS(SELECT 1 FROM #sty t1 WHERE t1.id=a.style_id)
AND not exists(select 1 from sub t2 WHERE t2.depot_id=b.id AND t2.clothing_id=a.id);", temptable);
            return sql;
        }
        public string executeGetdptIndentNoStock(string temptable)
        {
            // Pairs every b_clothing row, with no #sty or #clothing limit, with every #getdpt
            // depot. It keeps the pairs with no positive k_num at that depot, each as a 2001 row
            // with NULL nums. The row count is items × depots minus the stocked pairs.
            string sql = string.Format(@"
--查询收货地无库存
WITH sub AS 
(
SELECT b.id AS depot_id,a.id AS clothing_id FROM dbo.b_clothing a
INNER JOIN #getdpt b ON 1=1
),
sub1 AS
(
SELECT DISTINCT a.depot_id,a.clothing_id
FROM dbo.view_b_stock a
WHERE ISNULL(a.k_num,0)>0
AND EXISTS(SELECT 1 FROM #getdpt t1 WHERE a.depot_id = t1.id)
)
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,a.clothing_id,null as nums
FROM sub a
WHERE NOT EXISTS(SELECT 1 FROM sub1 t2 WHERE a.depot_id=t2.depot_id AND a.clothing_id=t2.clothing_id)", temptable);
            return sql;
        }
        public string executeGetdptRetail(string temptable, string begdate, string enddate)
        {
            // Unlike executeGetdptRetailByDay, this writes dtype 2001 and compares sure_date
            // directly against begdate and enddate. It counts only items with p_num > 0 at
            // @depot_id. Both dates are embedded as literals: null becomes an empty string, and
            // each single quote is doubled so the value stays inside its quotes.
            string sql = string.Format(@"
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_retail a
INNER JOIN dbo.u_retailsub b ON a.id = b.code
WHERE a.sure_date BETWEEN '{1}' AND '{2}'
AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
AND EXISTS(SELECT 1 FROM dbo.view_b_stock t3 WHERE depot_id=@depot_id and t3.clothing_id=b.clothing_id and p_num>0)
GROUP BY a.depot_id, b.clothing_id", temptable, (begdate ?? "").Replace("'", "''"), (enddate ?? "").Replace("'", "''"));
            return sql;
        }
        public string executeGetdptRetailBh(string temptable)
        {
            // Sums type-1 u_indent lines under dtype 2001 per receiving depot and item, with no
            // sure or ov_sure condition.
            string sql = string.Format(@"
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2001,a.depot_id,b.clothing_id,SUM(b.nums) AS nums
FROM dbo.u_indent a
INNER JOIN dbo.u_indentsub b ON a.id = b.code
WHERE a.d_type=1 
    AND EXISTS(SELECT 1 FROM #clothing t1 WHERE b.clothing_id = t1.id)
    AND EXISTS(SELECT 1 FROM #getdpt t2 WHERE a.depot_id = t2.id)
GROUP BY a.depot_id, b.clothing_id", temptable);
            return sql;
        }
        public string executeGetdptKc(string temptable)
        {
            // Writes receiving-side stock as dtype 2005. The filter is k_num != 0, so negative
            // stock is written too, unlike the > 0 filter used at @depot_id.
            string sql = string.Format(@"insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2005,a.depot_id,a.clothing_id,a.k_num
FROM dbo.view_b_stock a
where EXISTS(select 1 from #clothing t1 where a.clothing_id=t1.id)
AND EXISTS(SELECT * FROM #getdpt t2 WHERE a.depot_id=t2.id)
AND isnull(a.k_num,0)!=0;", temptable);
            return sql;
        }
        public string executeGetdptZt(string temptable)
        {
            // Uses the same in-transit rule as executeSetdptZt, but for #getdpt depots and
            // #clothing items, written as dtype 2005 alongside executeGetdptKc.
            return string.Format(@"--收货-在途
WITH sub AS
(
	SELECT a.depot_id,a.clothing_id,
		SUM(a.nums) AS zt_nums
	FROM dbo.b_stock_transport a,dbo.b_clothing b
	WHERE a.clothing_id= b.id 
		AND EXISTS(SELECT 1 FROM #getdpt t1 WHERE a.depot_id=t1.id)
		AND EXISTS(SELECT 1 FROM #clothing t2 WHERE b.id=t2.id)
		AND a.sure_date <=getdate()
		AND (a.get_sure=0 OR a.getsure_date >getdate())
	GROUP BY a.depot_id,a.clothing_id
)
insert into {0}(dtype,depot_id,clothing_id,nums)
SELECT 2005,a.depot_id,a.clothing_id,a.zt_nums
FROM sub a", temptable);
        }
        /// <summary>
        /// 按条件进行数据过滤
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public string QueryDepotQuotaSub(DbReport db, Object where, string temptable, CloudParamEntity p)
        {
            // Produces long-format rows: each allocated depot and item gets one row per d_type,
            // with type_sort 1 to 8. The figure sits in its own column and is copied into nums,
            // and the row is then joined to depot, style, colour and size data.
            SqlBuilderEntity s = new SqlBuilderEntity((DbFactory)db);
            // #sty and #getdpt are added before the script because its in-transit part filters on
            // #sty. Each IF OBJECT_ID(...) <> 0 drops a table only when it already exists, since
            // OBJECT_ID gives NULL for a missing one. temptable is concatenated into the text.
            s.AddPowerStyle(p);
            s.AddPowerGetdpt(p);
            s.AppendLine(@"IF OBJECT_ID('tempdb..#billsub') <> 0
DROP TABLE #billsub;
CREATE TABLE #billsub
(
    d_type VARCHAR(50),
    type_sort int,
    depot_id VARCHAR(50),
    clothing_id VARCHAR(50),
	bc_quota INT,
	indent INT,
    quota INT,
	no_quota INT,
    sell INT,
	no_sell INT,
	dayretail INT,
	stock INT,
	aim_stock INT,
	aim_stock_cy INT,
    nums INT
);

INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
SELECT '本次配货',1 as type_sort,a.depot_id,a.clothing_id,a.nums AS bc_quota,null AS indent,null as quota,null AS no_quota,null as sell,null AS no_sell,null AS dayretail,null AS stock,null AS aim_stock,null AS aim_stock_cy,a.nums as nums
from dbo.q_depot_quota a
WHERE isnull(a.nums,0)!=0 AND a.user_id=@user_id

--统计本次配货的SKU
IF object_id('tempdb..#temp_depotclothing')<>0 drop table #temp_depotclothing
SELECT depot_id,clothing_id 
into #temp_depotclothing
FROM q_depot_quota 
WHERE user_id=@user_id
GROUP BY depot_id,clothing_id

IF OBJECT_ID('tempdb..#temp_quota')<>0 DROP TABLE #temp_quota
SELECT '需求数' AS d_type,a.depot_id,a.clothing_id,null AS bc_quota,SUM(case when a.dtype=2001 then a.nums end) as indent,null as quota,null AS no_quota,null AS sell,null AS no_sell,null AS dayretail,null AS stock,null AS aim_stock,null AS aim_stock_cy
INTO #temp_quota
FROM " + temptable + @" a
WHERE a.dtype between 2001 and 2099
AND EXISTS(SELECT 1 FROM #temp_depotclothing t1 WHERE a.depot_id = t1.depot_id and a.clothing_id=t1.clothing_id)
GROUP BY a.depot_id,a.clothing_id

INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
SELECT d_type,2 as type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,indent as nums
FROM #temp_quota

INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
SELECT '配货数' as d_type,3 as type_sort,a.depot_id,b.clothing_id,null AS bc_quota,null AS indent,SUM(ISNULL(b.nums,null)) as quota,null AS no_quota,null as sell,null AS no_sell,null AS dayretail,null AS stock,null AS aim_stock,null AS aim_stock_cy,SUM(ISNULL(b.nums,null)) as nums
FROM dbo.u_quota a
INNER JOIN dbo.u_quotasub b ON b.code=a.id
INNER JOIN b_clothing c on c.id = b.clothing_id
WHERE EXISTS(SELECT 1 FROM #temp_depotclothing t3 WHERE a.depot_id = t3.depot_id and b.clothing_id=t3.clothing_id)
GROUP BY a.depot_id,b.clothing_id

INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
SELECT '未配' as d_type,4 as type_sort,a.depot_id,b.clothing_id,null AS bc_quota,null AS indent,null as quota,MAX(ISNULL(c.indent,null))-SUM(ISNULL(b.nums,null)) AS no_quota,null AS sell,null AS no_sell,null AS dayretail,null AS stock,null AS aim_stock,null AS aim_stock_cy,MAX(ISNULL(c.indent,null))-SUM(ISNULL(b.nums,null)) as nums
FROM dbo.u_quota a 
INNER JOIN dbo.u_quotasub b ON a.id=b.code
INNER JOIN #temp_quota c ON a.depot_id=c.depot_id AND b.clothing_id=c.clothing_id
WHERE EXISTS(SELECT 1 FROM #temp_depotclothing t1 WHERE a.depot_id = t1.depot_id and b.clothing_id=t1.clothing_id)
group by a.depot_id,b.clothing_id

INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
SELECT '发货数' as d_type,5 as type_sort,a.depot_id,b.clothing_id,null AS bc_quota,null AS indent,null AS quota,null AS no_quota,SUM(ISNULL(b.nums,null)) AS sell,null AS no_sell,null AS dayretail,null AS stock,null AS aim_stock,null AS aim_stock_cy,SUM(ISNULL(b.nums,null)) as nums
FROM  dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON b.code=a.id
INNER JOIN b_clothing c on c.id = b.clothing_id
WHERE EXISTS(SELECT 1 FROM #temp_depotclothing t3 WHERE a.depot_id = t3.depot_id and b.clothing_id=t3.clothing_id)
GROUP BY a.depot_id,b.clothing_id

INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
SELECT '未发' as d_type,6 as type_sort,a.depot_id,b.clothing_id,null AS bc_quota,null AS indent,null AS quota,null AS no_quota,null AS sell,MAX(ISNULL(c.indent,null))-SUM(ISNULL(b.nums,null)) AS no_sell,null AS dayretail,null AS stock,null AS aim_stock,null AS aim_stock_cy,MAX(ISNULL(c.indent,null))-SUM(ISNULL(b.nums,null)) as nums
FROM dbo.u_sell a
INNER JOIN dbo.u_sellsub b ON a.id=b.code
INNER JOIN #temp_quota c ON a.depot_id=c.depot_id AND b.clothing_id=c.clothing_id
WHERE EXISTS(SELECT 1 FROM #temp_depotclothing t3 WHERE a.depot_id = t3.depot_id and b.clothing_id=t3.clothing_id)
group by a.depot_id,b.clothing_id

INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
select '销售数量' AS d_type,7 as type_sort,a.depot_id,a.clothing_id,null AS bc_quota,null AS indent,null AS quota,null AS no_quota,null AS sell,null AS no_sell,
sum(case when a.dtype=2004 then a.nums end) as dayretail,null AS stock,null AS aim_stock,null AS aim_stock_cy,sum(case when a.dtype=2004 then a.nums end) as nums
from " + temptable + @" a 
WHERE a.dtype between 2001 and 2099
AND EXISTS(SELECT 1 FROM #temp_depotclothing t1 WHERE a.depot_id = t1.depot_id and a.clothing_id=t1.clothing_id)
group by a.depot_id,a.clothing_id

INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
select '库存数' AS d_type,8 as type_sort,a.depot_id,a.clothing_id,null AS bc_quota,null AS indent,null AS quota,null AS no_quota, null AS sell, null AS no_sell,null AS dayretail,a.k_num AS stock,null AS aim_stock,null AS aim_stock_cy,a.k_num as nums
from dbo.view_b_stock a
inner join b_clothing b on b.id = a.clothing_id
where isnull(a.k_num,0)!=0 AND EXISTS(SELECT 1 FROM #temp_depotclothing t3 WHERE a.depot_id=t3.depot_id and a.clothing_id=t3.clothing_id);

WITH sub AS
(
	SELECT a.depot_id,a.clothing_id,
		SUM(a.nums) AS zt_nums
	FROM dbo.b_stock_transport a,dbo.b_clothing b
	WHERE a.clothing_id= b.id 
	    AND EXISTS(SELECT 1 FROM #temp_depotclothing t3 WHERE a.depot_id=t3.depot_id and a.clothing_id=t3.clothing_id)
		AND EXISTS(SELECT 1 FROM #sty t2 WHERE b.style_id=t2.id)
		AND a.sure_date <=getdate()
		AND (a.get_sure=0 OR a.getsure_date >getdate())
	GROUP BY a.depot_id,a.clothing_id
)
INSERT INTO #billsub(d_type,type_sort,depot_id,clothing_id,bc_quota,indent,quota,no_quota,sell,no_sell,dayretail,stock,aim_stock,aim_stock_cy,nums)
SELECT '库存数' AS d_type,8 as type_sort,a.depot_id,a.clothing_id,null AS bc_quota,null AS indent,null AS quota,null AS no_quota, null AS sell, null AS no_sell,null AS dayretail,a.zt_nums AS stock,null AS aim_stock,null AS aim_stock_cy,a.zt_nums as nums
FROM sub a;

SELECT ROW_NUMBER() OVER(ORDER BY b.depotid,d.styleid,e.colorid) AS xuhao,
d.styleid,d.s_name AS style_name,
e.colorid,e.colorname AS color_name,
d.x_price,d.st_dl,d.st_xl,d.st_type,d.st_bd,d.st_patern,
b.depotid AS getdepotid,b.s_name AS getdepot_name,
null AS depot_grade,b.st_proportion AS depot_proportion,NULL AS depot_type,NULL AS depot_break,
c.sizeid,f.showorder AS size_order,
a.bc_quota,a.indent,a.quota,a.no_quota,a.sell,a.no_sell,a.dayretail,a.stock,null as aim_stock,null as aim_stock_cy,a.d_type,a.type_sort,a.nums
into @@temptable
FROM #billsub a
left join b_depot b on b.id=a.depot_id
left join dbo.b_clothing c on c.id=a.clothing_id
left join dbo.b_style d on d.id=c.style_id
left join dbo.b_color e on e.id=c.color_id
left join dbo.b_size f on f.id=c.size_id
where isnull(a.nums,0)!=0
order by f.showorder");
            // where goes to Execute together with the batch that uses @user_id. The last SELECT
            // drops rows whose nums is NULL or 0, so a pair with nothing in a section gets no row
            // for it. xuhao numbers the rows by depot, style and colour code.
            s.Execute(where);
            // Returns only a FROM clause over the builder's table, aliased tb, for the caller to
            // prefix with its own select list.
            return "from " + s.TableName + " as tb";
        }
        /// <summary>
        /// Writes a per-merchant summary of this user's allocation into the table named temp. It
        /// covers the style count, quantity, discounted amount and account figures, plus enough,
        /// which compares kyye with that amount. temp and defdistype are pasted into the SQL text
        /// unquoted.
        /// </summary>
        public DbArray GetAccount(DbBase db, CloudParamEntity p, string temp,string defdistype)
        {
            // kyye is yssums - yfsums + p_xysums - (tzsums - fcsums), with each NULL read as 0:
            // 5000 - 2000 + 1000 - (800 - 300) = 3500. spsums multiplies nums by x_price and by
            // the discount column that defdistype selects, 0 to 4; any other value makes the CASE
            // NULL. A brand with no b_merchantdis row is dropped from sub1 by the inner join.
            // enough takes the ELSE value unless kyye - spsums is below zero, which includes
            // NULLs.
            string sql = @"IF OBJECT_ID('tempdb..#temp_quota')<>0 DROP TABLE #temp_quota
SELECT b.merchant_id,c.style_id,d.brand_id,d.x_price,SUM(a.nums) AS nums
INTO #temp_quota
FROM dbo.q_depot_quota a
INNER JOIN dbo.b_depot b ON a.depot_id=b.id
INNER JOIN dbo.b_clothing c ON a.clothing_id=c.id
INNER JOIN dbo.b_style d ON c.style_id=d.id
WHERE a.user_id=@user_id
GROUP BY b.merchant_id,c.style_id,d.brand_id,d.x_price;

IF OBJECT_ID('tempdb..#temp_merchant')<>0 DROP TABLE #temp_merchant;
WITH sub as 
(
	select a.merchant_id,sum(b.nums*b.s_price) as sums
	from dbo.u_quota a,dbo.u_quotasub b
	where a.id=b.code and not exists(select 1 from dbo.u_sell t1 where t1.sure>0
			and t1.byref = 1 and t1.cz_id=a.id
			) and a.sure > 0 and isnull(a.ov_sure,0)=0
			and exists(select 1 from #temp_quota t1 where t1.merchant_id=a.merchant_id)
	group by a.merchant_id
	)
select 
	mc.st_area ,--地区
	mc.merchantid ,--编号
	mc.s_name ,--加盟商名称
	mc.p_djsums ,--冻结金额
	isnull(ma.yssums, 0) - isnull(ma.yfsums, 0) + isnull(mc.p_xysums, 0)
	- ( isnull(ma.tzsums, 0) - isnull(ma.fcsums, 0) ) kyye ,--可用余额
	submx.sums ypwtzje ,--已配未通知金额
	( isnull(ma.tzsums, 0) - isnull(ma.fcsums, 0) ) ytzwfje ,--已通知未发金额
	mc.p_pzsums ,--保证金
	( isnull(ma.yfsums, 0) - isnull(ma.yssums, 0) ) mqye , --目前余额
	mc.p_xysums ,--信誉额度
	mc.p_pfsums ,--配货临时信誉额
	mc.p_pfdate ,--配货临时信誉额到期时间
	mc.p_fhsums ,--发货临时信誉额
	mc.p_fhdate ,--发货临时信誉额到期时间
	sell.sure_date last_fhdate ,--最后发货日期
	ct.sure_date last_skdate ,--最后收款日期
	mc.st_phone ,--联系电话
	mc.comment 
INTO #temp_merchant
FROM dbo.b_merchant mc
left join sub submx on mc.id=submx.merchant_id
left join dbo.s_merchant_account ma on mc.id = ma.merchant_id
left join ( select    merchant_id ,
                            max(sure_date) sure_date
                  from      dbo.u_msell
                  where     states = 2
                  group by  merchant_id
                ) sell on mc.merchantid = sell.merchant_id
left outer join ( select    merchant_id ,
                            max(sure_date) sure_date
                  from      dbo.u_certmch
                  where     states = 2
                            and d_type = 0
                  group by  merchant_id
                ) ct on mc.merchantid = ct.merchant_id
where 1=1 ;

--款数
WITH sub AS
(
SELECT a.merchant_id,COUNT(a.style_id) AS style_count FROM 
(
SELECT a.merchant_id,a.style_id
FROM #temp_quota a
GROUP BY a.merchant_id,a.style_id
) a
GROUP BY a.merchant_id
),
--数量，金额
sub1 AS 
(
SELECT merchant_id,SUM(nums) AS nums,SUM(a.nums*a.x_price* CASE " + defdistype + @" WHEN 0 THEN b.p_dh_dis WHEN 1 THEN b.p_bh_dis WHEN 2 THEN b.p_ph_dis
WHEN 3 THEN b.p_dx_dis WHEN 4 THEN b.p_md_dis END) AS spsums
FROM #temp_quota a
INNER JOIN dbo.b_merchantdis b ON a.merchant_id=b.code AND b.brand_id = a.brand_id
GROUP BY merchant_id
)
SELECT c.merchantid,c.s_name,
CASE c.m_type 
WHEN '10' THEN '总公司'
WHEN '20' THEN '总公司'
WHEN '30' THEN '代理商'
WHEN '50' THEN '加盟商' END AS m_type,
a.style_count,b.nums,b.spsums,e.p_djsums,e.kyye,e.ypwtzje,e.ytzwfje,e.p_pzsums,e.mqye,e.p_xysums,e.p_pfsums,e.p_pfdate,e.p_fhsums,e.p_fhdate,e.last_fhdate,e.last_skdate,e.st_phone,case when e.kyye-spsums<0 then '否' else '是' end enough
into " + temp + @"
FROM sub a
INNER JOIN sub1 b ON a.merchant_id=b.merchant_id
INNER JOIN dbo.b_merchant c ON a.merchant_id=c.id
LEFT JOIN dbo.s_merchant_account d on a.merchant_id = d.merchant_id
INNER JOIN #temp_merchant e ON e.merchantid = c.merchantid";
            // Only @user_id is bound. ypwtzje comes from sub: the sum of nums × s_price over
            // u_quota rows with sure > 0 and ov_sure NULL or 0 that no u_sell with sure > 0 and
            // byref = 1 references through cz_id.
            return ((DbFactory)db).Query(sql, new { user_id = p.User_Id });
        }

        /// <summary>
        /// Compares, per depot and style, this user's q_depot_quota with view_b_stock using four
        /// measures: distinct items, distinct style-colours, styles and quantity. Only the
        /// depot-style groups present in the allocation are written into temp.
        /// </summary>
        public void GetDepotQuotaGroup(DbBase db, CloudParamEntity p, string temp)
        {
            // Work-table names get p.UserId appended, while the bound parameter uses p.User_Id.
            // Both come from p.
            SqlBuilderEntity s = new SqlBuilderEntity((DbFactory)db);

            // Each block is a UNION ALL of four queries that each fill one column and leave the
            // rest NULL. The outer SUM folds them into one row. Columns are matched by position,
            // so only the first branch's aliases count. quota_sty and stock_sty count one style
            // per group, so they are 1. #temp_stock covers all stock. In the final WHERE, NULL
            // quota_sku fails != 0, which removes the stock-only groups.
            s.AppendLine(@"IF OBJECT_ID('tempdb..#billsub" + p.UserId + @"') <> 0 DROP TABLE #billsub" + p.UserId + @";
CREATE TABLE #billsub" + p.UserId + @"
(
    depot_id VARCHAR(50),
    style_id VARCHAR(50),
    quota_sku int, 
    quota_stycol int, 
    quota_sty int, 
    quota_nums int,   
    stock_sku int, 
    stock_stycol int, 
    stock_sty int, 
    stock_nums int,   
    target_sku int, 
    target_stycol int, 
    target_sty int, 
    target_nums int,     
);

--本次配货
IF OBJECT_ID('tempdb..#temp_quota" + p.UserId + @"')<>0 DROP TABLE #temp_quota" + p.UserId + @"
SELECT a.depot_id,a.clothing_id,c.style_id,c.id AS stylecolor_id,a.nums
INTO #temp_quota" + p.UserId + @"
FROM q_depot_quota a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
INNER JOIN dbo.b_stylesubc c ON c.style_id=b.style_id AND c.color_id = b.color_id
WHERE a.user_id=@user_id

--SELECT * FROM #temp_quota" + p.UserId + @"
--本次配货
INSERT INTO #billsub" + p.UserId + @"(depot_id,a.style_id,quota_sku,quota_stycol,quota_sty,quota_nums,stock_sku,stock_stycol,stock_sty,stock_nums,target_sku,target_stycol,target_sty,target_nums)
SELECT a.depot_id,a.style_id,SUM(a.quota_sku) AS quota_sku,SUM(a.quota_stycol) AS quota_stycol,SUM(a.quota_sty) AS quota_sty,SUM(a.quota_nums) AS quota_nums,null,null,null,null,null,null,null,null
FROM (
SELECT a.depot_id,a.style_id,COUNT(DISTINCT a.clothing_id) AS quota_sku,null AS quota_stycol,null AS quota_sty,null AS quota_nums
FROM #temp_quota" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
UNION all
SELECT a.depot_id,a.style_id,null AS quota_sku,COUNT(DISTINCT a.stylecolor_id) AS quota_stycol,null AS quota_sty,null AS quota_nums
FROM #temp_quota" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
UNION ALL
SELECT a.depot_id,a.style_id,null AS quota_sku,null AS quota_sty,COUNT(DISTINCT a.style_id) AS quota_sty,null AS quota_nums
FROM #temp_quota" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
UNION ALL
SELECT a.depot_id,a.style_id,null AS quota_sku,null AS quota_sty,null AS quota_nums,SUM(a.nums) AS quota_nums
FROM #temp_quota" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
) a
GROUP BY a.depot_id,a.style_id

--库存
IF OBJECT_ID('tempdb..#temp_stock" + p.UserId + @"')<>0 DROP TABLE #temp_stock" + p.UserId + @"
SELECT a.depot_id,a.clothing_id,c.style_id,c.id AS stylecolor_id,a.k_num AS stock_nums
INTO #temp_stock" + p.UserId + @"
FROM dbo.view_b_stock a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
INNER JOIN dbo.b_stylesubc c ON c.style_id=b.style_id AND c.color_id = b.color_id

--库存
INSERT INTO #billsub" + p.UserId + @"(depot_id,a.style_id,quota_sku,quota_stycol,quota_sty,quota_nums,stock_sku,stock_stycol,stock_sty,stock_nums,target_sku,target_stycol,target_sty,target_nums)
SELECT a.depot_id,a.style_id,null,null,null,null,SUM(a.stock_sku) AS stock_sku,SUM(a.stock_stycol) AS stock_stycol,SUM(a.stock_sty) AS stock_sty,SUM(a.stock_nums) AS stock_nums,null,null,null,null
FROM (
SELECT a.depot_id,a.style_id,COUNT(DISTINCT a.clothing_id) AS stock_sku,null AS stock_stycol,null AS stock_sty,null AS stock_nums
FROM #temp_stock" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
UNION all
SELECT a.depot_id,a.style_id,null AS stock_sku,COUNT(DISTINCT a.stylecolor_id) AS stock_stycol,null AS stock_sty,null AS stock_nums
FROM #temp_stock" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
UNION ALL
SELECT a.depot_id,a.style_id,null AS stock_sku,null AS stock_stycol,COUNT(DISTINCT a.style_id) AS stock_sty,null AS stock_nums
FROM #temp_stock" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
UNION ALL
SELECT a.depot_id,a.style_id,null AS stock_sku,null AS stock_stycol,null AS stock_sty,SUM(a.stock_nums) AS stock_nums
FROM #temp_stock" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
) a
GROUP BY a.depot_id,a.style_id;

WITH sub AS 
(
SELECT a.depot_id,a.style_id,SUM(a.quota_sku) AS quota_sku,SUM(a.quota_stycol) AS quota_stycol,SUM(a.quota_sty) AS quota_sty,SUM(a.quota_nums) AS quota_nums,
SUM(a.stock_sku) AS stock_sku,SUM(a.stock_stycol) AS stock_stycol,SUM(a.stock_sty) AS stock_sty,SUM(a.stock_nums) AS stock_nums,SUM(a.target_sku) AS target_sku,SUM(a.target_stycol) AS target_stycol,SUM(a.target_sty) AS target_sty,SUM(a.target_nums) AS target_nums,SUM(a.stock_sku-a.target_sku) AS contrast_sku,SUM(a.stock_stycol-a.target_stycol) AS contrast_stycol,SUM(a.stock_sty-a.target_sty) AS  contrast_sty,SUM(a.stock_nums-a.target_nums) AS contrast_nums
FROM #billsub" + p.UserId + @" a
GROUP BY a.depot_id,a.style_id
)
SELECT * 
into " + temp + @"
FROM sub a
WHERE a.quota_sku!=0
order by a.depot_id,a.style_id
");
            ((DbFactory)db).Execute(s.Sql.ToString(), new { user_id = p.User_Id });
        }
        /// <summary>
        /// 查询分组数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp"></param>
        /// <param name="temp_data"></param>
        /// <param name="group1"></param>
        /// <param name="group2"></param>
        public void GetDepotQuotaGroupData(DbBase db, string temp, string temp_data, string group1, string group2){
            // group1 and group2 are inserted as raw SQL expressions in both the select list and
            // the GROUP BY. They must be valid over a (the GetDepotQuotaGroup table), b (b_style)
            // or c (b_depot). Rows whose style or depot is missing from b_style or b_depot are
            // lost through the inner joins.
            string sql = @"select c.depotid,c.s_name AS depot_name,
NULL as depot_grade,c.st_proportion as depot_proportion,NULL AS depot_type,NULL AS depot_break,
"+group1+" as group1,"+group2+@" as group2
,sum(quota_sku) as quota_sku,sum(quota_stycol) as quota_stycol,sum(quota_sty) as quota_sty,sum(quota_nums) as quota_nums
,sum(stock_sku) as stock_sku,sum(stock_stycol) as stock_stycol,sum(stock_sty) as stock_sty,sum(stock_nums) as stock_nums
,sum(target_sku) as target_sku,sum(target_stycol) as target_stycol,sum(target_sty) as target_sty,sum(target_nums) as target_nums
,sum(contrast_sku) as contrast_sku,sum(contrast_stycol) as contrast_stycol,sum(contrast_sty) as contrast_sty,sum(contrast_nums) as contrast_nums
into " + temp_data + @"
from " + temp + @" a
INNER JOIN dbo.b_style b ON a.style_id=b.id
INNER JOIN dbo.b_depot c ON a.depot_id=c.id
group by c.depotid,c.s_name,c.st_proportion,"+group1+","+group2+@"
order by c.depotid
";
            ((DbFactory)db).Execute(sql, new { });
        }

        /// <summary>
        /// The five executeGetdptIndent fragments for d_type 0 to 4 read this flag. True keeps only
        /// orders with sure &gt; 0 and ov_sure NULL or 0; false, the default, keeps every order of
        /// the type.
        /// </summary>
        public bool filter_indent_chkorsure = false;
        public bool filter_setdptztkc = false;
        public bool filter_getdptztkc = false;
    }
}

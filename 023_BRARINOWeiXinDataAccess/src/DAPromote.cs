/*
 * Data access for store promotions on orders: finding the schemes that apply to a depot, running a
 * scheme on an order through a stored procedure, reading and clearing the promotion rows of an
 * order, and handling gift items. Gift handling uses a work table, filled by setPage, which
 * getPage pages through, UpdateOrderGiveStates toggles row by row and AddGiveStylePro copies into
 * u_ordersub. Lines added as gifts carry states -1, so getordersub leaves them out and
 * getordersubback adds them up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cloud.Public;
using System.Data.SqlClient;
using Cloud.Public.Entity;


namespace BRARINO.WeiXin.DataAccess
{
    public class DAPromote
    {
        /// <summary>
        /// Returns a two-level list for a depot. Each scheme gets one row with parent_id -1, and
        /// each of its activities follows as a row whose parent_id is that scheme row's key_id. An
        /// activity counts as current when today falls in its own dates if bydateset is 1, or else
        /// in the depot assignment's dates. Its time window follows the same rule, with the whole
        /// day as the default. When d_type is "cunnian", schemes that hold an activity with act_id
        /// 6 or 7 are kept; for any other value they are left out.
        /// </summary>
        public DbArray GetProList(DbBase db, string depot_id, string d_type)
        {
            string sql = @"--获取店铺有效的促销方案
IF OBJECT_ID('tempdb..#data')<> 0 DROP TABLE #data;
SELECT b.id,b.sales_name,c.id AS act_id,c.boxid,c.act_name,
	ROW_NUMBER()OVER(PARTITION BY b.code ORDER BY a.depot_id,c.boxid) AS xuhao,
    b.sales_run_type,b.code,b.vdis_order
INTO #data
FROM dbo.s_depotsalespro a,dbo.u_salespro b,dbo.u_salespro_act c
WHERE a.depot_id = @depot_id and a.salespro_id=b.id
	--AND CAST(GETDATE() AS DATE) BETWEEN a.begdate AND a.enddate
	AND b.id=c.code 
	--日期判断
	AND CAST(GETDATE() AS DATE) BETWEEN CASE c.bydateset WHEN 1 THEN c.begdate ELSE a.begdate END
		AND CASE c.bydateset WHEN 1 THEN c.enddate ELSE a.enddate END
	AND CAST(GETDATE() AS TIME) BETWEEN CASE c.bytimeset WHEN 1 THEN c.begintime ELSE '00:00:00' END
		AND CASE c.bytimeset WHEN 1 THEN c.endtime ELSE '23:59:59' END
    AND ISNULL(b.sales_type,0) = 0
	--取未终止的促销方案
    AND isnull(b.runstate,0) <> -1
    AND isnull(b.by_presell_on,0) = 0
    --排除赠送
    " + (d_type == "cunnian" ? "" : "AND NOT EXISTS(SELECT TOP 1 1 FROM dbo.u_salespro_act AS t1 WHERE t1.code = b.id AND t1.act_id IN (6, 7))" ) + @"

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

            var res = db.Query(sql, new { depot_id });
            return res;
        }

        /// <summary>
        /// Runs proc_run_salespro with the order, scheme and activity ids; what it writes is
        /// decided inside the procedure.
        /// </summary>
        public void exec_salespro(DbFactory db, string order_id, string pro_id, string act_id)
        {
            SqlParameter param_order_id = new SqlParameter("@order_id", order_id);
            SqlParameter param_pro_id = new SqlParameter("@pro_id", pro_id);
            SqlParameter param_act_id = new SqlParameter("@act_id", act_id);
            List<SqlParameter> params_list = new List<SqlParameter>();
            params_list.Add(param_order_id);
            params_list.Add(param_pro_id);
            params_list.Add(param_act_id);
            db.ExecuteProc("proc_run_salespro", params_list);
        }

        public DbArray getu_ordersalespro(DbBase db,string order_id)
        {
            string sql = "select * from u_ordersalespro where code = @order_id";
            return db.Query(sql, new { order_id });
        }

        public Object getu_ordersalesact(DbBase db, string order_id)
        {
            string sql = "select * from u_ordersalesact where code = @order_id";
            return db.Query(sql, new { order_id });
        }
        public DbObject SelDepot(DbFactory db, string depot_id)
        {
            string sql = "select * from b_depot where id=@depot_id";
            return db.QueryItem(sql, new { depot_id });
        }

        public DbObject getorder(DbFactory db, string order_id)
        {
            string sql = "select * from u_order where id=@order_id";
            return db.QueryItem(sql, new { order_id });
        }

        public int EditOrder(DbFactory db, object data, object where)
        {
            return db.Update("dbo.u_order", data, where);
        }

        public DbArray getordersub(DbFactory db, string order_id)
        {
            string sql = "select * from u_ordersub where code=@order_id and states>=0 order by boxid asc";
            return db.Query(sql, new { order_id });
        }

        /// <summary>
        /// Totals nums*s_price over the order lines with states below zero, such as gift lines from
        /// AddGiveStylePro. It returns 0 when there are none, because of ISNULL.
        /// </summary>
        public DbObject getordersubback(DbFactory db, string order_id)
        {
            string sql = @"
select isnull(sum(a.nums*a.s_price),0) as sums
from u_ordersub a 
where a.code=@order_id and a.states<0 ";
            return db.Single(sql, new { order_id });
        }


        /// <summary>
        /// Removes every promotion from an order: it sets the order's salespro_id to NULL and
        /// deletes the scheme, activity and activity-detail rows whose code is the order id.
        /// </summary>
        public void ClearPromoteAct(DbBase db, string id)
        {
            db.Update("u_order", new { salespro_id = DBNull.Value }, new { id = id });
            db.Delete("u_ordersalespro", new { code = id });
            db.Delete("u_ordersalesact", new { code = id });
            db.Delete("u_ordersalesactsub", new { code = id });
        }

        public int EditOrderSub(DbFactory db, object data, object where)
        {
            return db.Update("dbo.u_ordersub", data, where);
        }




        /// <summary>
        /// Fills a work table with one row for each clothing item that is a gift of any activity on
        /// the order. When several activities list the same item, give_price is the highest s_price
        /// among them. Every row starts with states 0 and nums 0, and xuhao numbers the rows by
        /// style, colour and size order. The method returns the name from
        /// SqlBuilderEntity.TableName, which is the name the tablename parameters of the methods
        /// below expect.
        /// </summary>
        public string setPage(DbBase db, string order_id)
        {
            string sql = @"
SELECT CAST(dbo.func_newid() AS VARCHAR(50)) AS id,
       CAST(a.id AS VARCHAR(50)) AS clothing_id,
       CAST(b.id AS VARCHAR(50)) AS style_id,b.styleid,
       b.s_name AS style_name,c.colorid,c.colorname AS color_name,
	   d.sizeid,d.sizename AS size_name,b.comment AS style_comment,e.give_price,
       ROW_NUMBER()OVER(ORDER BY b.styleid,c.colorid,d.showorder) AS xuhao,
       CAST(0 AS INT) as states,a.clothingid,CAST(0 AS INT) AS nums,
       CAST(@order_id AS VARCHAR(50)) AS order_id,b.image_url AS image_name
INTO @@temptable
FROM dbo.b_clothing a
LEFT JOIN dbo.b_style b ON a.style_id=b.id
LEFT JOIN dbo.b_color c ON a.color_id=c.id
LEFT JOIN dbo.b_size d ON a.size_id=d.id
INNER JOIN 
(
	SELECT t2.clothing_id,MAX(t2.s_price) AS give_price
	FROM u_ordersalesact t1,u_salespro_givestyle t2
	WHERE  t1.salesact_id=t2.salesact_id AND t1.code=@order_id
	GROUP BY t2.clothing_id
) e ON a.id = e.clothing_id";
            Cloud.Public.Entity.SqlBuilderEntity db2 = new SqlBuilderEntity(db);
            db2.AppendLine(sql);
            db2.Execute(new { order_id });
            return db2.TableName;
        }
        public DbObject GetStyleId(DbBase db,string clothing)
        {
            DbObject R = db.QueryItem("SELECT code AS clothing_id FROM dbo.b_style WHERE id = @clothing", new { clothing });
            return R;
        }

        /// <summary>
        /// Brackets each dot-separated part of a name and doubles any ']' inside it; parts already
        /// in brackets are unwrapped first. Example: "dbo.#t" gives "[dbo].[#t]", and "[a]]b]"
        /// unwraps to "a]b" and comes back as "[a]]b]". Empty parts stay empty, and an empty or
        /// null name is returned unchanged.
        /// </summary>
        private static string QuoteTableName(string tablename)
        {
            if (string.IsNullOrEmpty(tablename)) return tablename;
            string[] parts = tablename.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.Length >= 2 && part.StartsWith("[") && part.EndsWith("]"))
                    part = part.Substring(1, part.Length - 2).Replace("]]", "]");
                if (part.Length > 0)
                    parts[i] = "[" + part.Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// Pages the work table by xuhao. Every row carries the totals of the selected rows (states
        /// 1); for example, give_price 50 with nums 1 and give_price 30 with nums 2 give give_sums
        /// 110 and give_count 3. handle shows the action the row offers: select when it is
        /// unselected, cancel when it is selected.
        /// </summary>
        public DbPageTable getPage(DbBase db, DbPageTable pg, string tablename, CloudParamEntity p,string image_url)
        {
            tablename = QuoteTableName(tablename);
            StringBuilder strsql = new StringBuilder();
            // An aggregate with no GROUP BY always yields one row, so the ON 1 = 1 join keeps
            // every row even when nothing is selected, and ISNULL then turns the NULL sums into 0.
            strsql.AppendLine(@"
SELECT ISNULL(b.give_nums,0) AS give_count,ISNULL(b.give_sums,0) AS give_sums,a.*,
       CASE WHEN ISNULL(a.states,0)=0 THEN '选择' ELSE '取消' END AS handle,
       CASE WHEN ISNULL(a.image_name,'')!='' THEN @image_url+a.image_name ELSE null END AS image_url
FROM " + tablename + @" AS a
INNER JOIN (
    SELECT TOP 1 SUM(give_price * nums) give_sums,SUM(nums) give_nums
    FROM " + tablename + @" 
    WHERE states = 1
) AS b ON 1 = 1
WHERE 1 = 1");
            if (p.Get("filter_search").Value != null && p.Get("filter_search").Value!="") { strsql.AppendLine("AND style_id = @filter_search"); }
            // A filter_states value of "0" means no state filter; any other value must match
            // states.
            if(p.Get("filter_states").Value != "0") { strsql.AppendLine("AND states = @filter_states"); }
            
            pg.Sql = strsql.ToString();
            pg.PrimaryKey = "xuhao";
            // A null image_url is sent as "", so image_url then equals image_name.
            return db.PageQuery(pg, new { filter_search = p.Get("filter_search").Value, filter_states = p.Get("filter_states").Value, image_url = image_url ?? "" });

        }
        /// <summary>
        /// Copies the given clothing item into u_ordersub as one gift line, but only if its
        /// work-table row is selected. discount is give_price divided by x_price, or 0 when x_price
        /// is null or 0; for example, 60 over 200 gives 0.3.
        /// </summary>
        public void AddGiveStylePro(DbBase db, string tablename,string code,string cr_name,DateTime cr_date,string clothing_id)
        {
            tablename = QuoteTableName(tablename);
            string sql = @"

INSERT INTO u_ordersub(id, states, code, clothing_id, style_id, color_id, nums, j_cost, j_price, x_price, discount, s_price, comment,sc_price,sc_sums, cr_name, cr_date)
SELECT dbo.func_newid(), '-1' AS states, @code AS code, t1.clothing_id, t2.style_id, t2.color_id,1, t3.j_cost, t3.j_price as j_price, t3.x_price as x_price, 
       case isnull(t3.x_price,0) when 0 then 0 else isnull(t1.give_price,0)/t3.x_price end AS discount,isnull(t1.give_price,0) AS s_price,'促销赠送',isnull(t1.give_price,0) AS sc_price,isnull(t1.give_price,0)*1 AS sc_sums, @cr_name,@cr_date
FROM " + tablename + @" t1
INNER JOIN dbo.b_clothing t2 ON t2.id = t1.clothing_id
left join b_style t3 on t2.style_id =t3.id
WHERE t1.states = 1 and t2.id=@clothing_id

";
            db.Execute(sql, new { code, cr_name, cr_date, clothing_id });
        }

        /// <summary>
        /// Flips states between 0 and 1, with NULL taken as 0, on the work-table row whose id
        /// matches the code member of where.
        /// </summary>
        public void UpdateOrderGiveStates(DbBase db,string tablename,object data,object where)
        {
            db.Execute("UPDATE " + QuoteTableName(tablename) + " SET states = (CASE WHEN ISNULL(states ,0) = 0 THEN 1 ELSE 0 END) WHERE id = @code",where);
        }
    }
}

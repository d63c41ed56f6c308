/*
 * Builds and runs SQL for sell and dispatch forms and their cartons. The first part is a filtered,
 * paged listing of approved forms that also shows carton counts and received totals. The rest are
 * reads and writes on the carton header table u_tmbox and the carton item table u_tmboxsub.
 * Cartons link to their form through cz_id, and carton items link to their carton through code;
 * nums is the packed quantity and get_nums the received quantity. Every method runs its statements
 * on the DbBase the caller passes in, so transactions and call order are up to the caller.
 * InsertcyTemptable or InsertcyTemptable2 creates a table of outstanding quantity per item and
 * returns its name, which existsCy, insertOutsetStyle and insertOutsetSub then read.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Quota.DataAccess
{
    public class DASellBoxGet
    {
        /// <summary>
        /// Starts from a fixed query and appends a WHERE clause for each filter parameter that is
        /// present, then passes the SQL, a sort key and one argument object to db.PageQuery. Every
        /// named parameter is in that object even when its clause was not added.
        /// </summary>
        public DbPageTable PageQuery(DbBase db, DbPageTable pg, CloudParamEntity p)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // z_box_nums counts the form's cartons and fcfs_nums sums get_nums over all of the
            // form's carton items. A form with no cartons gets NULL for both through the left
            // joins. WHERE 1=1 lets each later filter begin with " and".
            sb.Sql.Append($@"
SELECT a.*,b.depotid AS setdepotid,	b.s_name AS setdepot_name,c.depotid AS depotid,c.s_name AS depot_name,f.wms_name,s2.z_box_nums,s1.tm_get_nums as fcfs_nums,log.exp_name,log.exp_number,
exp.set_name as exp_set_name,exp.set_date as exp_set_date
FROM [view_form_depot_selljh] a
LEFT JOIN dbo.b_depot b ON a.setdepot_id = b.id 
LEFT JOIN dbo.b_depot c ON a.depot_id = c.id
LEFT JOIN dbo.view_wms_states f ON f.wms_states = a.wms_states
LEFT JOIN u_logistics log ON a.id=log.code
LEFT JOIN dbo.u_express exp ON a.id = exp.cz_id
LEFT JOIN 
(
    select cz_id,count(*) as z_box_nums from u_tmbox t1 group by t1.cz_id
) s2 on a.id = s2.cz_id
LEFT JOIN
(
	SELECT cz_id,sum(t2.get_nums) as tm_get_nums FROM u_tmbox t1,u_tmboxsub t2 WHERE t1.id = t2.code GROUP BY t1.cz_id
) s1 ON a.id = s1.cz_id
WHERE 1=1");
            if (p.CheckParameter("filter_dtype"))
            {
                // A filter_dtype other than 0 or 1 adds no form_type condition.
                if (p.Get("filter_dtype").AsInt32 == 0)
                {
                    sb.AppendLine(" and a.form_type = 0");
                }
                if (p.Get("filter_dtype").AsInt32 == 1)
                {
                    sb.AppendLine(" and a.form_type = 1");
                }
            }
            //单据必须审核才能打印标签，其他单据不能打印
            sb.AppendLine(" and a.sure > 0");
            //过滤单据状态
            if (p.CheckParameter("filter_states"))
            {
                // Any nonzero filter_states selects forms whose states is above zero.
                if (p.Get("filter_states").AsInt32 == 0)
                {
                    sb.AppendLine(" and a.states = 0");
                }
                else
                {
                    sb.AppendLine(" and a.states > 0");
                }
            }
            //过滤日期
            if (p.CheckParameter("filter_date"))
            {
                // filter_date chooses which date column the begin/end range applies to. Values
                // other than "0", "1" and "2" add no date condition, and BETWEEN includes both
                // ends.
                if (p.Get("filter_date").Value == "0")
                {
                    sb.AppendLine(" and a.crdate between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sb.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sb.AppendLine(" and a.getsure_date between @filter_begdate and @filter_enddate");
                }
            }

            // Depot users see only forms received by their own depot. Other users are scoped by
            // the sender and receiver subqueries from GetSetdpt and GetGetdpt, whose first
            // argument is 1 when the matching filter parameter is present and 0 otherwise.
            if (p.UserType == EnumUserType.Depot)
            {
                sb.AppendLine(" and a.depot_id = @filter_depot");
            }
            else
            {
                //过滤发货往来单位
                if (p.CheckParameter("filter_setdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(1, "a.setdepot_id"));
                }
                else
                {
                    sb.AppendFormat(" and exists({0})", p.GetSetdpt(0, "a.setdepot_id"));
                }
                //过滤收货往来单位
                if (p.CheckParameter("filter_getdpt"))
                {
                    sb.AppendFormat(" and exists({0})", p.GetGetdpt(1, "a.depot_id"));
                }
                else { sb.AppendFormat(" and exists({0})", p.GetGetdpt(0, "a.depot_id")); }
                //处理经销商订单不能查看总部订单
                if (p.MenuId == 1021030)
                {
                    if (p.CheckParameter("filter_cr_user"))
                    {
                        // The d_type < 79 limit on both the sending and the receiving depot
                        // applies only under menu 1021030 and only when filter_cr_user is present.
                        sb.AppendLine(" and b.d_type < 79 and c.d_type < 79");
                    }
                }
                // Each item with key filter_style and value "1" appends its own clause. The clause
                // keeps forms that have a matching style either in their style rows or through the
                // items on their dispatch lines.
                foreach (CloudParameter cp in p.Items)
                {
                    if (cp.Key == "filter_style" && cp.Value == "1")
                    {
                        sb.AppendFormat(@" AND EXISTS(SELECT TOP 1 1 FROM (
                            SELECT code FROM dbo.u_sellstyle a WHERE exists({0})
                            UNION ALL
                            SELECT code FROM dbo.u_selljhsub b ,b_clothing a
                            WHERE b.clothing_id=a.id AND exists({0})
                            ) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
                    }
                }


            }


            // Stays null unless search text is given, but it is passed as filter_selljh_id either
            // way.
            string selljh_id = null;
            if (p.CheckParameter("filter_search_text"))
            {
                if (p.Get("filter_search_text").AsString != "")
                {
                    // The search text is also looked up as a sale code. When that yields a
                    // u_selljhcode code, the form with that id also matches, besides substring
                    // matches on code, bill, comment and cz_code.
                    selljh_id = GetSellJh_id(db, p.Get("filter_search_text").AsString);
                    if (!string.IsNullOrWhiteSpace(selljh_id))
                    {
                        sb.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
or a.id = @filter_selljh_id
)");
                    }
                    else
                    {
                        sb.AppendLine(@" and (
a.code like '%'+@filter_search_text+'%'
or a.bill like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
or a.cz_code like '%'+@filter_search_text+'%'
)");
                    }

                }
            }

            //拥有空值判断：P1002033【是否启用发货商品管控】
            if (p.SystemParams.GetBoolean("P1002033"))
            {
                // With system parameter P1002033 on, a form is listed only if at least one of its
                // style rows or dispatch item rows belongs to a brand the current user has
                // selected in plat_user_brand.
                sb.AppendLine(@"
AND EXISTS (
    SELECT TOP 1 1
    FROM (
        SELECT k1.code
        FROM dbo.u_sellstyle AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS style_id 
            FROM b_style AS t1 (NOLOCK)
            INNER JOIN dbo.plat_user_brand AS t2 ON t1.brand_id = t2.brand_id
            WHERE t2.user_id = @filter_user_id AND t2.selection = 1
        ) AS k2 ON k1.style_id = k2.style_id
        UNION ALL
        SELECT k1.code
        FROM dbo.u_selljhsub AS k1 (NOLOCK)
        INNER JOIN (
	        SELECT t1.id AS clothing_id 
            FROM dbo.b_clothing AS t1 (NOLOCK)
            INNER JOIN b_style AS t2 (NOLOCK) ON t1.style_id = t2.id
            INNER JOIN dbo.plat_user_brand AS t3 ON t2.brand_id = t3.brand_id
            WHERE t3.user_id = @filter_user_id AND t3.selection = 1
        ) AS k2 ON k1.clothing_id = k2.clothing_id
    ) AS r1
	WHERE r1.code = a.id
)");
            }
            pg.Sql = sb.ToSql();
            // Used as the paging order: newest sure_date first, then form_type.
            pg.PrimaryKey = "sure_date desc,form_type";
            object args = new
            {
                filter_depot = p.Depot_Id,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_user_id = p.User_Id,
                filter_selljh_id = selljh_id
            };
            return db.PageQuery(pg, args);
        }

        private string GetSellJh_id(DbBase db, string str)
        {
            // Joins u_selljhcode to u_sell so that a sale's code resolves to the code stored
            // against it in u_selljhcode.
            DbObject row = db.QueryItem("select t1.code from u_selljhcode t1,u_sell t2 where t1.cz_id = t2.id and t2.code = @filter_search_text", new { filter_search_text = str });
            return row.GetString("code");
        }

        public void addSubClothing(DbBase db, object data)
        {
            db.Insert("u_tmboxsub", data);
        }

        //获取子项信息
        public DbObject getNewClothingItem(DbBase db, object data)
        {

            // Returns one row shaped like a carton item. The caller's id, code, nums and get_nums
            // are echoed back as columns, alongside the item's ids, price, names and image. An
            // item without a matching style or color row yields no row.
            var sql = $@"SELECT @id AS id,@code AS code,c.id AS clothing_id,
	@nums AS box_nums,@get_nums AS get_nums,
	c.clothingid,c.styleid,c.colorid,c.sizeid,d.x_price,
	d.s_name AS style_name,s1.colorname AS color_name,
	d.image_url
FROM dbo.b_clothing c,dbo.b_style d,b_color s1
WHERE c.id = @clothing_id AND c.style_id = d.id AND c.color_id = s1.id";
            return db.QueryItem(sql, data);
        }

        //更新子项信息
        public void updateSub(DbBase db, object data, object where)
        {
            db.Update("u_tmboxsub", data, where);
        }

        //获取发货单信息
        public DbObject getItem2(DbBase db, string code)
        {
            var sql = @"SELECT * FROM dbo.view_form_depot_selljh WHERE  id = @code";
            return db.QueryItem(sql, new { code = code });
        }

        //获取箱码信息
        public DbObject getBoxItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_tmbox where id = @id", new { id = id });
        }

        public DbObject getBoxSub(DbBase db, string box_id, string clothing_id)
        {
            // UPDLOCK with HOLDLOCK keeps the matched row, or the empty key range, locked until
            // the caller's transaction ends. Two requests for the same item in the same carton
            // therefore run one after the other and cannot both read the old get_nums.
            var sql = "SELECT * FROM dbo.u_tmboxsub WITH (UPDLOCK, HOLDLOCK) WHERE code = @box_id AND clothing_id=@clothing_id";
            return db.QueryItem(sql, new { box_id = box_id, clothing_id = clothing_id });
        }

        public void updateGetSub3(DbBase db, string code)
        {
            // Marks every item in every carton of form code as fully received by copying nums into
            // get_nums.
            var sql = @"update a
set a.get_nums = a.nums
from u_tmboxsub a,u_tmbox b
where a.code = b.id and b.cz_id=@code;";
            db.Execute(sql, new { code });
        }

        //编辑箱码信息
        public void editBoxItem(DbBase db, object data, string id)
        {
            db.Update("u_tmbox", data, new { id = id });
        }

        public int getChkGetNums(DbBase db, string code)
        {
            // Outstanding quantity across all cartons of the form; packed 30 and received 25 gives
            // 5. The HAVING clause returns a row only while the received total is below the packed
            // total.
            var sql = @"SELECT ISNULL(SUM(b.nums),0) - ISNULL(SUM(b.get_nums),0) AS chk_cnt
FROM dbo.u_tmbox a,dbo.u_tmboxsub b
WHERE a.id = b.code and a.cz_id = @code
HAVING ISNULL(SUM(b.get_nums),0)<ISNULL(SUM(b.nums),0)";
            return db.QueryItem(sql, new { code }).GetInt32("chk_cnt");
        }

        //判读单据是否已经有箱码
        public bool existsSellTMBox(DbBase db, string code)
        {
            // True when the form has at least one carton.
            var sql = @"select id from u_tmbox where cz_id=@code";
            return db.ExistsSql(sql, new { code });
        }

        public bool existsSellTMBoxNoSure(DbBase db, string code)
        {
            // True when the form has a carton not yet confirmed as received; a NULL get_sure
            // counts as unconfirmed.
            var sql = "select id from u_tmbox where cz_id = @code and isnull(get_sure,0) = 0;";
            return db.ExistsSql(sql, new { code });
        }

        public void updateGetSub2(DbBase db, string box_id,string userName)
        {
            // Marks the items of one carton only as fully received.
            db.Execute($@"update u_tmboxsub 
set get_nums = nums
where code = @box_id", new { box_id, crname = userName });
        }

        public DbObject getItem(DbBase db, string cz_id, int form_type)
        {
            // Both form_type and id must match, unlike getItem2, which matches on id alone.
            var sql = "SELECT * FROM dbo.view_form_depot_selljh WHERE form_type=@form_type AND id = @cz_id";
            return db.QueryItem(sql, new { form_type = form_type, cz_id = cz_id });
        }

        //获取柜台订单信息
        public DbObject getOutindentcy(DbBase db, string form_id)
        {
            return db.QueryItem("select * from u_outindentset where cybill_id = @form_id", new { form_id = form_id });
        }

        //获取销售单信息
        public DbObject getSellItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_sell where id = @id", new { id = id });
        }

        //获取发货单信息
        public DbObject getSellJhItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_selljh where id = @id", new { id = id });
        }

        //插入临时表
        public string InsertcyTemptable(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Outstanding quantity per item is the quantity in u_sellsub minus get_nums summed
            // over the form's carton items; ordered 10 and received 7 gives cynums 3. Fully
            // received items are dropped by the HAVING clause. Carton rows contribute zero prices,
            // so MAX returns the sale row's price whenever it is not negative. The table created
            // for @@temptable is returned through sb.TableName.
            sb.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_sellsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*get_nums,0,0,0,0,0 FROM dbo.u_tmboxsub a,u_tmbox b 
    WHERE a.code = b.id and b.cz_id = @id
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");
            sb.Execute(new { id });
            return sb.TableName;
        }

        //查询商品是否有出仓
        public bool existsCy(DbBase db, string table)
        {
            // The table name is put straight into the SQL, so it must be a name returned by
            // InsertcyTemptable or InsertcyTemptable2. The result is true when any item is still
            // outstanding.
            var sql = $"select top 1 1 from {table}";
            return db.ExistsSql(sql, null);
        }

        //插入柜台订单风格表
        public void insertOutsetStyle(DbBase db, string table, string code)
        {
            // The carton id is the fixed value 'L00001' for every style row.
            var sql = $@"INSERT INTO u_outindentsetstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price)
FROM {table} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;";
            // Writes one row per style, summing cynums over that style's items. It must run before
            // insertOutsetSub, which finds each item's style row by style_id and code.
            db.Execute(sql, new { code = code });
        }

        //插入柜台订单商品表
        public void insertOutsetSub(DbBase db, string table, string code)
        {
            // Each item row stores the id of its style row as style_code. The item is inserted
            // once for every style row under this code that has the same style_id.
            var sql = $@"INSERT INTO u_outindentsetsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM {table} a,dbo.b_clothing b,u_outindentsetstyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code";
            db.Execute(sql, new { code = code });
        }

        public DbArray getcyboxList(DbBase db, string id)
        {
            // Only cartons with a nonzero outstanding total are listed; cy_znums is nums minus
            // get_nums for each carton. Example: a carton of 20 with 15 received lists 5. NULL
            // sums count as zero in the HAVING comparison.
            var sql = @"SELECT a.id,ISNULL(SUM(b.nums),0) - ISNULL(SUM(b.get_nums),0) AS cy_znums
INTO #sell_box
FROM dbo.u_tmbox a,u_tmboxsub b 
WHERE a.id = b.code and a.cz_id = @id
GROUP BY a.id
HAVING ISNULL(SUM(b.get_nums),0) <> ISNULL(SUM(b.nums),0);

SELECT a.*,b.cy_znums
FROM dbo.u_tmbox a,#sell_box b
WHERE a.id = b.id
";
            return db.Query(sql, new { id });
        }

        public void addBox(DbBase db, object data)
        {
            db.Insert("u_tmbox", data);
        }

        public void insertOutsetBox(DbBase db, string outset_id, string sell_id)
        {
           
        }

        public void insertBoxsub(DbBase db, string box_src_id, string box_temp_id)
        {
            // Copies only the unreceived remainder of each item from the source carton into the
            // new carton; 12 packed and 9 received copies 3. Items already fully received are
            // skipped.
            var sql = @"INSERT INTO u_tmboxsub(id,code,clothing_id,nums)
SELECT dbo.func_id(),@box_temp_id,a.clothing_id,ISNULL(nums,0)-ISNULL(a.get_nums,0)
FROM dbo.u_tmboxsub a
WHERE a.code = @box_src_id AND ISNULL(a.get_nums,0)<>ISNULL(nums,0);";
            db.Execute(sql, new { box_src_id, box_temp_id });
        }

        //插入临时表
        public string InsertcyTemptable2(DbBase db, string id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Same as InsertcyTemptable, except that ordered quantities and prices come from
            // u_selljhsub instead of u_sellsub.
            sb.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount
	FROM dbo.u_selljhsub WHERE code=@id
	UNION ALL
	SELECT clothing_id,-1*get_nums,0,0,0,0,0 FROM dbo.u_tmboxsub a,u_tmbox b 
    WHERE a.code = b.id and b.cz_id = @id
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");
            sb.Execute(new { id });
            return sb.TableName;
        }
        //清除箱码信息
        public void BoxSubClear(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // First resets received quantities for the carton, then deletes its rows whose packed
            // quantity is zero or NULL, in a single Execute.
            sql.AppendLine(@"update u_tmboxsub set get_nums = 0 where code = @id;");
            sql.AppendLine(@"delete from u_tmboxsub where isnull(nums,0)=0 and code  = @id;");
            db.Execute(sql.ToString(), new { id });
        }
    }
}

/*
 * Runs SQL through the caller's DbBase for two jobs: keeping order records in step, and feeding
 * lookup pickers. The order methods clear or set the chk_order_id link on h_balance_customer rows,
 * delete an order's child rows by its id, copy detail lines from a temp table into u_ordersub, and
 * check discount rules in s_followpricestyc. The lookup methods return rows shaped as id, code,
 * name and show_name for styles, customers, employees, depots, colors, sizes, suppliers and
 * b_looksub codes. Most lookups treat the literal search "all" as "every active row" and otherwise
 * match with LIKE '%text%'. When flag is true, depot and style lookups also require a row with
 * access = 1 in a per-user permission table in the CloudHelper.PowerDB() database. No state is
 * kept between calls, so transactions and call order belong to the caller.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;



namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {

        #region 订单

        /// <summary>
        /// 更新核销单id为null
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void UpdateWriteOffCheckId(DbBase db, string id)
        {
            // Detaches every h_balance_customer row whose chk_order_id equals id. If no rows point
            // at id, the statement changes nothing. CheckWriteOff starts with this same statement.
            StringBuilder s = new StringBuilder();
            s.AppendLine("UPDATE h_balance_customer SET chk_order_id = null WHERE chk_order_id = @id");
            db.Execute(s.ToString(), new
            {
                id = id
            });
        }

        /// <summary>
        /// 参与计算的直接删除
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="id">订单guid</param>
        public void DeleteOrderSub(DbBase db, string id)
        {
            // Removes the order's child rows from nine tables, each matched on its code column
            // holding the order id. The u_order header row itself is not touched here. Callers
            // that rebuild an order can call this before inserting new detail rows.
            db.Delete("u_ordersub", new
            {
                code = id
            });

            db.Delete("u_orderemp", new
            {
                code = id
            });

            db.Delete("u_orderskfs", new
            {
                code = id
            });

            db.Delete("u_ordersalespro", new
            {
                code = id
            });

            db.Delete("u_ordersalesact", new
            {
                code = id
            });

            db.Delete("u_ordersalesactsub", new
            {
                code = id
            });

            db.Delete("u_orderticket", new
            {
                code = id
            });

            db.Delete("u_ordersalesact_ticket", new
            {
                code = id
            });

            db.Delete("u_orderdjuse", new
            {
                code = id
            });
        }


        /// <summary>
        /// 参与计算的直接删除
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="id">订单guid</param>
        public void DeleteWholeSaleOrderSub(DbBase db, string id)
        {
            // Runs the same deletes as DeleteOrderSub except u_orderticket, so eight tables are
            // cleared and any ticket rows for the order stay in place.
            db.Delete("u_ordersub", new
            {
                code = id
            });

            db.Delete("u_orderemp", new
            {
                code = id
            });

            db.Delete("u_orderskfs", new
            {
                code = id
            });

            db.Delete("u_ordersalespro", new
            {
                code = id
            });

            db.Delete("u_ordersalesact", new
            {
                code = id
            });

            db.Delete("u_ordersalesactsub", new
            {
                code = id
            });

            db.Delete("u_ordersalesact_ticket", new
            {
                code = id
            });

            db.Delete("u_orderdjuse", new
            {
                code = id
            });
        }

        /// <summary>
        /// 更新支付方式
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="id">订单guid</param>
        public void DeleteOrderSkfs(DbBase db, string id)
        {
            // Clears only the payment-method rows (u_orderskfs) for the order. The other child
            // tables keep their rows.
            db.Delete("u_orderskfs", new
            {
                code = id
            });
        }

        /// <summary>
        /// 验证wx使用情况
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CheckOrderSkfsByFcalc(DbBase db, string id)
        {
            StringBuilder s = new StringBuilder();
            // Returns true as soon as view_skfs has at least one row with this id. TOP 1 1 stops
            // the query at the first match.
            s.AppendLine("SELECT top 1 1 FROM view_skfs AS a WHERE a.id = @id");
            return db.ExistsSql(s.ToString(), new
            {
                id = id
            });
        }

        /// <summary>
        /// 核销
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void CheckWriteOff(DbBase db, string id, string chk_id)
        {
            // Both UPDATEs go into one batch and run in order. First every row linked to id is
            // released. Then only the rows listed in chk_id are linked again. Reversing the order
            // would wipe out the links that were just set.
            StringBuilder s = new StringBuilder();
            s.AppendLine("UPDATE h_balance_customer SET chk_order_id = null WHERE chk_order_id = @id");

            // When chk_id is empty it is passed through unchanged and only the clearing statement
            // runs, so every link to id is removed.
            string chk_list = chk_id;
            if (chk_id != "")
            {
                // Normalizes the list so it can be matched as plain text. Each item is trimmed of
                // spaces and single quotes. For example " 'a1', 'b2' " becomes "a1,b2".
                chk_list = string.Join(",", Array.ConvertAll(chk_id.Split(','), x => x.Trim().Trim('\'').Trim()));
                // Wrapping both the row id and the list in commas makes the match exact per item.
                // ",a1," is found inside ",a1,b2,", but ",a12," is not. The id is cast to
                // VARCHAR(50) so the comparison is done as text.
                s.AppendLine("UPDATE h_balance_customer SET chk_order_id = @id WHERE CHARINDEX(',' + CAST(id AS VARCHAR(50)) + ',', ',' + @chk_id + ',') > 0 ");
            }

            // The same parameter object feeds both statements. @id is used in the clear and again
            // as the new link value, and @chk_id is only read by the second statement.
            db.Execute(s.ToString(), new
            {
                id = id,
                chk_id = chk_list
            });
        }

        /// <summary>
        /// 核销
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void CheckOrderHxSel(DbBase db, string id)
        {
            //需要更新被核销的客户的单据核销编号，将核销单的核销id定义为null
            db.Execute(@"
UPDATE a SET a.chk_order_id = NULL
FROM dbo.h_balance_customer AS a
WHERE chk_order_id = @id
AND EXISTS(SELECT TOP 1 1 FROM dbo.u_order t1 WHERE t1.id = @id AND t1.customer_id != a.customer_id)", new
            {
                id = id
            });
        }

        /// <summary>
        /// 插入明细到订单明细表中
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void InsertOrderSubToTemp(DbBase db, string temp, string id, string username, DateTime cr_date, string employe_id)
        {
            // The temp table name is concatenated into the SQL because a table name cannot be a
            // parameter. Every row of that table becomes one u_ordersub line under order id,
            // stamped with the caller's user, date and employee. states is -1 for negative
            // quantities and 0 otherwise, with a null quantity counted as 0. clothing_id comes
            // from b_clothing matched on style, color and size. The LEFT JOIN keeps lines with no
            // matching SKU, but their clothing_id is NULL. fcalcsums is s_price × nums, so 99.5 ×
            // -2 gives -199.0 on a line with states -1.
            db.Execute(@"
INSERT INTO dbo.u_ordersub(id,showorder,states,code,clothing_id,style_id,color_id,nums,j_cost,j_price,x_price,discount,s_price,
                       fcalcprice, fssums, fcalcsums, back, comment, cr_name, cr_date, emp_id)
SELECT dbo.func_id(),a.showorder,
       CASE WHEN ISNULL(a.nums, 0) < 0 THEN - 1 ELSE 0 END AS states,
       @id AS code,
       b.id AS clothing_id,
       a.style_id,
       a.color_id,
       a.nums,
       a.j_cost,
       a.j_price,
       a.x_price,
       a.discount,
       a.s_price,
       a.s_price AS fcalcprice,
       NULL AS fssums,
       CAST(a.s_price AS DECIMAL(18, 6)) * CAST(a.nums AS INT) AS fcalcsums,
       ISNULL(a.back, 0) AS back,
       a.comment,
       @username AS cr_name,
       @cr_date AS cr_date,
       @employe_id AS emp_id
FROM " + temp + @" AS a
LEFT JOIN dbo.b_clothing AS b ON a.style_id = b.style_id AND a.color_id = b.color_id AND a.size_id = b.size_id", new
            {
                id = id,
                username = username,
                cr_date = cr_date,
                employe_id = employe_id
            });
        }

        /// <summary>
        /// 检查商品的折扣是否符合明细中的折扣
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public decimal checkInputStyleMinDiscount(DbBase db, object where)
        {
            // -99 is the "no rule found" value returned to the caller. The where object must
            // supply depot_id, style_id, color_id and discount.
            decimal result = -99;
            // Looks for an active rule with d_type = 3 (today between begdate and enddate) for
            // this depot, style and color whose discount is higher than the input. With input 0.8,
            // a rule at 0.9 is returned, while a rule at 0.7 gives -99. The query has no ORDER BY,
            // so if several rules qualify it does not fix which one comes back.
            var r = db.QueryItem(@"SELECT discount FROM dbo.s_followpricestyc 
WHERE d_type = 3 AND depot_id = @depot_id AND style_id = @style_id AND color_id = @color_id
    AND discount > @discount
	AND CAST(GETDATE() AS DATE) BETWEEN begdate AND enddate;", where);

            if (r.IsEmpty())
            {
                result = -99;
                return result;
            }
            else
            {
                return r.GetDecimal("discount");
            }
        }

        /// <summary>
        /// 检查
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public bool checkInputStyleMinDiscount2(DbBase db, object where)
        {
            // Same rule lookup without the discount comparison. It returns true when no active
            // d_type = 3 rule exists for the depot, style and color, and false when any exists,
            // whatever its discount.
            var r = db.QueryItem(@"SELECT discount FROM dbo.s_followpricestyc 
WHERE d_type = 3 AND depot_id = @depot_id AND style_id = @style_id AND color_id = @color_id
	AND CAST(GETDATE() AS DATE) BETWEEN begdate AND enddate;", where);

            if (r.IsEmpty())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取店铺的参数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public DbObject checkdtpDiscount(DbBase db, object where)
        {
            // Returns the depot's paramjson column as one row. The result is empty when no depot
            // has that id, and parsing the JSON is left to the caller.
            var r = db.QueryItem(@"SELECT paramjson FROM b_depot WHERE id= @depot_id;", where);

            return r;
        }
        #endregion

        #region 查询商品


        /// <summary>
        /// 企鹅收银商品模型框
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable GetStyleVaguePage(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Paged style search used for the cashier picker. Unlike GetStyleVague it has no TOP
            // limit, no permission filter and no limit join. s_price starts equal to x_price and
            // discount is fixed at 1.000000, so callers apply any pricing themselves.
            StringBuilder s = new StringBuilder();
            // The filter matches across styleid, s_name and helpid joined with commas. A search
            // can therefore hit any one field, or span two, as in "01,Shirt". helpid is wrapped in
            // ISNULL in the filter so that a null helpid does not make the whole string null.
            s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.styleid AS code,a.s_name AS name,a.styleid+'、'+a.s_name+'、'+a.helpid AS show_name,
       a.x_price,a.j_cost,a.j_price,a.x_price AS s_price,1.000000 AS discount,a.image_url,a.px_price,a.k_price,a.jy_price
FROM dbo.b_style AS a
WHERE a.states = 1 AND a.styleid+','+a.s_name+','+ISNULL(a.helpid, '') LIKE '%'+@filter_search_text+'%'");

            pt.Sql = s.ToString();
            // Paging is keyed on the code column, which holds styleid.
            pt.PrimaryKey = "code";
            // The search text is read from the "search" entry of p rather than from a method
            // argument.
            return db.PageQuery(pt, new
            {
                filter_search_text = p.Get("search").Value
            });
        }

        public  DbObject Getparms(DbFactory db, string id)
        {
            // Same paramjson lookup as checkdtpDiscount, but it takes a DbFactory and binds the
            // depot id as @id.
            string sql = "SELECT paramjson FROM dbo.b_depot where id=@id";
            return db.QueryItem(sql.ToString(), new { id = id });
        }



        /// <summary>
        /// 会员的模糊查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetVipUserVague(DbBase db, string search, string depot_id, bool P1022024)
        {
            // Returns at most 100 active customers whose "mobtel,name" contains the search text,
            // sorted by phone number.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT TOP 100 CAST(a.id AS VARCHAR(50)) AS id,a.mobtel AS code,a.name,a.name+'、'+a.mobtel AS show_name
FROM dbo.h_customer AS a
WHERE a.states = 1 AND a.mobtel+','+a.name LIKE '%'+@filter_search_text+'%'
--AND EXISTS(SELECT top 1 1 FROM vip_user AS t1 WHERE a.vipuser_id = t1.id)
" + (P1022024 ? "AND a.depot_id = @depot_id" : "") + @"
ORDER BY a.mobtel");
            return db.Query(s.ToString(), new
            {
                filter_search_text = search,
                depot_id = depot_id
            });
        }

        /// <summary>
        /// 会员类别模糊查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetVipTypeVague(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Returns one row per distinct s_type among active customers through GROUP BY. code is
            // the row's position in the sorted list (1, 2, 3, …), so codes can shift when types
            // are added or removed. id is produced by dbo.func_id() for each row on every call.
            s.AppendLine(@"
SELECT TOP 100 dbo.func_id() AS id,ROW_NUMBER() OVER(ORDER BY a.s_type) AS code,a.s_type AS name,a.s_type AS show_name
FROM dbo.h_customer AS a
WHERE a.states = 1
GROUP BY a.s_type
ORDER BY a.s_type");
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        public DbArray GetEmployeVague(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // The literal "all" returns every active employee with no row limit. Any other text is
            // matched with LIKE against "code,name", also without TOP.
            if (search == "all") {
                s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,code,name,code+'、'+name AS show_name 
FROM b_employe AS a
WHERE a.states = 1
ORDER BY code");
            } else { 
                 s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,code,name,code+'、'+name AS show_name 
FROM b_employe AS a
WHERE a.states = 1 AND code+','+name LIKE '%'+@filter_search_text+'%' 
ORDER BY code");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        public DbArray GetSetDptVague(DbBase db, string search, CloudParamEntity p, bool flag)
        {
            StringBuilder s = new StringBuilder();
            // For "all", every active depot is returned. A search is capped at TOP 10.
            if (search == "all") { 
                s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_setdptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY code");
            }
            else
            {
                s.AppendLine(@"
SELECT TOP 10 CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1 AND depotid+','+s_name LIKE '%'+@filter_search_text+'%'
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_setdptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY code");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// Mirrors GetSetDptVague line for line, except that the permission table is
        /// power_getdptemp_ for the user.
        /// </summary>
        public DbArray GetGetDptVague(DbBase db, string search, CloudParamEntity p, bool flag)
        {
            StringBuilder s = new StringBuilder();
            if (search == "all")
            {
                s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_getdptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY code");
            }
            else
            {
                s.AppendLine(@"
SELECT TOP 10 CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1 AND depotid+','+s_name LIKE '%'+@filter_search_text+'%'
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_getdptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY code");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        public DbArray GetDptVague(DbBase db, string search, CloudParamEntity p, bool flag)
        {
            StringBuilder s = new StringBuilder();
            // isstore is checked first, so when both flags are true the isstore branch wins.
            var isstore = p.Get("isstore").ToBool();
            var isoutstore = p.Get("isoutstore").ToBool();

            // The store branch restricts to d_type 0 or 1 and uses the power_dptemp_ permission
            // table. Neither of its searches has a TOP limit.
            if (isstore) {
                if (search == "all")
                {
                    s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1 AND a.d_type in (0, 1)
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"

ORDER BY code");
                }
                else
                {
                    s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1 AND a.d_type in (0, 1) AND depotid+','+s_name LIKE '%'+@filter_search_text+'%'
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY code");
                }
            }
            else if (isoutstore) {
                // The outstore branch uses the same d_type filter but checks the power_outdptemp_
                // permission table instead.
                if (search == "all") {
                    s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1 AND a.d_type in (0, 1)
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_outdptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"

ORDER BY code");
                }
                else
                {
                    s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1 AND a.d_type in (0, 1) AND depotid+','+s_name LIKE '%'+@filter_search_text+'%'
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_outdptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY code");
                }
            }
            else
            {
                // With neither flag set there is no d_type filter. Only this branch caps a search
                // at TOP 10.
                if (search == "all")
                {
                    s.AppendLine(@"
SELECT CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY code");
                }
                else
                {
                    s.AppendLine(@"
SELECT TOP 10 CAST(id AS VARCHAR(50)) AS id,depotid as code,s_name as name,depotid+'、'+s_name AS show_name 
FROM b_depot AS a
WHERE states = 1 AND depotid+','+s_name LIKE '%'+@filter_search_text+'%'
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_dptemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY code");
                }
            }
            
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 精确查找
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <param name="p"></param>
        /// <param name="flag"></param>
        /// <returns></returns>
        public DbArray GetStyleVagueByExact(DbBase db, string search, CloudParamEntity p, bool flag)
        {
            // Matches the style id exactly instead of using LIKE, so it returns zero or one row.
            // It uses the same columns as GetStyleVague minus limit_states, filtered through
            // power_styemp_ when flag is true.
            StringBuilder s = new StringBuilder();
            s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.styleid AS code,a.s_name AS name,a.styleid+'、'+a.s_name+'、'+ISNULL(a.helpid, '') AS show_name,a.x_price,a.j_cost,a.j_price,a.x_price AS s_price,1.000000 AS discount,a.image_url,a.px_price,a.k_price,a.jy_price
FROM b_style AS a
WHERE a.states = 1 AND a.id = @filter_search_text
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_styemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
ORDER BY a.styleid");

            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 获取商品模糊数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <param name="p"></param>
        /// <param name="flag"></param>
        /// <returns></returns>
        public DbArray GetStyleVague(DbBase db, string search, CloudParamEntity p, bool flag, string limit_temp, bool P1022045, bool is_limit)
        {
            StringBuilder s = new StringBuilder();
            // limit_temp is concatenated in as a table name and LEFT JOINed on style id.
            // limit_states is 1 when the style appears in that table and 0 otherwise. For example,
            // a style listed in limit_temp returns limit_states = 1 unless is_limit is set.
            s.AppendLine(@"
SELECT TOP 10 CAST(a.id AS VARCHAR(50)) AS id,a.styleid AS code,a.s_name AS name,a.styleid+'、'+a.s_name+'、'+ISNULL(a.helpid, '') AS show_name,
       a.x_price,a.j_cost,a.j_price,a.x_price AS s_price,1.000000 AS discount,a.image_url,a.px_price,a.k_price,a.jy_price,
       CASE WHEN ISNULL(b.style_id, '') != '' THEN 1 ELSE 0 END AS limit_states
FROM b_style AS a
LEFT JOIN " + limit_temp + @" AS b ON a.id = b.style_id
WHERE a.states = 1 AND a.styleid+','+a.s_name+','+ISNULL(a.helpid, '') LIKE '%'+@filter_search_text+'%'
" + (flag ? "AND EXISTS(SELECT TOP 1 1 FROM " + CloudHelper.PowerDB() + ".dbo.power_styemp_" + p.UserId + " AS t1 WHERE t1.access = 1 AND t1.id = a.id)" : "") + @"
" + (is_limit ? "AND b.style_id IS NULL" : "") + @"
ORDER BY a.styleid");

            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 颜色模糊查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetColorVague(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Colors use states != 0 rather than states = 1. Any nonzero state counts as active,
            // and at most 10 matches are returned.
            s.AppendLine(@"
SELECT TOP 10 CAST(id AS VARCHAR(50)) AS id,colorid AS code,colorname AS name,colorid+'、'+colorname AS show_name 
FROM b_color AS a
WHERE states != 0 AND colorid+','+colorname LIKE '%'+@filter_search_text+'%' 
ORDER BY colorid");
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 获取尺码模糊数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetSizeVague(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Sizes follow the same pattern as colors: nonzero states, top 10 matches, sorted by
            // sizeid.
            s.AppendLine(@"
SELECT TOP 10 CAST(id AS VARCHAR(50)) AS id,sizeid AS code,sizename AS name,sizeid+'、'+sizename AS show_name 
FROM b_size AS a
WHERE states != 0 AND sizeid+','+sizename LIKE '%'+@filter_search_text+'%' 
ORDER BY sizeid");
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        public DbArray GetSupplier(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Suppliers have no row cap in either branch.
            if (search == "all") {
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.supplierid AS code,a.s_name AS name,a.supplierid+'、'+a.s_name AS show_name 
FROM dbo.b_supplier AS a
WHERE a.states = 1
ORDER BY a.supplierid");
            }
            else
            {
                s.AppendLine(@"SELECT CAST(a.id AS VARCHAR(50)) AS id,a.supplierid AS code,a.s_name AS name,a.supplierid+'、'+a.s_name AS show_name 
FROM dbo.b_supplier AS a
WHERE a.states = 1 AND a.supplierid+'、'+a.s_name LIKE '%'+@filter_search_text+'%' 
ORDER BY a.supplierid");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 获取色系订货会模糊数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetBrandVague(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Reads b_looksub entries whose code is '1000'. GetStTypeVague, GetStXlVague and
            // GetStyleAttrVague read the same table with a different code value.
            if (search == "all") {
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS code,a.name,a.lookid+'、'+a.name AS show_name 
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = '1000'
ORDER BY a.lookid");
            } else { 
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS code,a.name,a.lookid+'、'+a.name AS show_name 
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = '1000' AND a.lookid+'、'+a.name LIKE '%'+@filter_search_text+'%' 
ORDER BY a.lookid");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 获取店铺类型模糊数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetStTypeVague(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Same lookup as GetBrandVague with b_looksub code '1007'.
            if (search == "all") {
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS code,a.name,a.lookid+'、'+a.name AS show_name 
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = '1007'
ORDER BY a.lookid");
            } else { 
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS code,a.name,a.lookid+'、'+a.name AS show_name 
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = '1007' AND a.lookid+'、'+a.name LIKE '%'+@filter_search_text+'%' 
ORDER BY a.lookid");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 获取商品属性模糊数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetStyleAttrVague(DbBase db, string search,string type_code)
        {
            StringBuilder s = new StringBuilder();
            // The b_looksub code comes from the caller as @type_code instead of being fixed, so
            // one method serves any attribute group.
            if (search == "all") {
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS code,a.name,a.lookid+'、'+a.name AS show_name 
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = @type_code
ORDER BY a.lookid");
            }
            else
            {
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS code,a.name,a.lookid+'、'+a.name AS show_name 
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = @type_code AND a.lookid+'、'+a.name LIKE '%'+@filter_search_text+'%' 
ORDER BY a.lookid");
            }
            return db.Query(s.ToString(), new { filter_search_text = search, type_code = type_code });
        }

        /// <summary>
        /// 尺码组模糊查询
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetSizeGroupVague(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // For "all", every active size group is returned sorted by code. A search is matched
            // with LIKE and has no TOP limit.
            if (search == "all") { 
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.code,a.name,a.code+'、'+a.name AS show_name 
FROM dbo.b_sizegroup AS a
WHERE a.states = 1
ORDER BY a.code");
            }
            else
            {
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.code,a.name,a.code+'、'+a.name AS show_name 
FROM dbo.b_sizegroup AS a
WHERE a.states = 1 AND a.lookid+'、'+a.name LIKE '%'+@filter_search_text+'%'
ORDER BY a.code");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 适合店铺-系列
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetStXlVague(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Same lookup shape as GetBrandVague with b_looksub code '1004'.
            if (search == "all") {
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS code,a.name,a.lookid+'、'+a.name AS show_name 
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = '1004'
ORDER BY a.lookid");
            } else { 
                s.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,a.lookid AS code,a.name,a.lookid+'、'+a.name AS show_name 
FROM dbo.b_looksub AS a
WHERE a.states = 1 AND a.code = '1004' AND a.lookid+'、'+a.name LIKE '%'+@filter_search_text+'%' 
ORDER BY a.lookid");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 客户省份
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray GetCoustomProvince(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Distinct provinces of active customers. The "all" branch drops null and empty values
            // explicitly. In the search branch, LIKE already excludes nulls and empty strings.
            // code is a position number that changes as the list changes, and id comes from
            // dbo.func_id() on each call.
            if (search == "all") { 
                s.AppendLine(@"
SELECT dbo.func_id() AS id,ROW_NUMBER() OVER(ORDER BY a.st_province) AS code,a.st_province AS name,a.st_province AS show_name
FROM dbo.h_customer AS a
WHERE a.states = 1 AND ISNULL(a.st_province, '') != ''
GROUP BY a.st_province
ORDER BY a.st_province");
            }
            else
            {
                s.AppendLine(@"
SELECT dbo.func_id() AS id,ROW_NUMBER() OVER(ORDER BY a.st_province) AS code,a.st_province AS name,a.st_province AS show_name
FROM dbo.h_customer AS a
WHERE a.states = 1 AND a.st_province LIKE '%'+@filter_search_text+'%' 
GROUP BY a.st_province
ORDER BY a.st_province");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 客户档位
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public DbArray GetCoustomPlatformGrade(DbBase db, string search)
        {
            StringBuilder s = new StringBuilder();
            // Same distinct-value pattern as GetCoustomProvince, applied to st_platform_grade.
            if (search == "all")
            {
                s.AppendLine(@"
SELECT dbo.func_id() AS id,ROW_NUMBER() OVER(ORDER BY a.st_platform_grade) AS code,a.st_platform_grade AS name,a.st_platform_grade AS show_name
FROM dbo.h_customer AS a
WHERE a.states = 1 AND ISNULL(a.st_platform_grade, '') != ''
GROUP BY a.st_platform_grade
ORDER BY a.st_platform_grade");
            }
            else
            {
                s.AppendLine(@"
SELECT dbo.func_id() AS id,ROW_NUMBER() OVER(ORDER BY a.st_platform_grade) AS code,a.st_platform_grade AS name,a.st_platform_grade AS show_name
FROM dbo.h_customer AS a
WHERE a.states = 1 AND a.st_platform_grade LIKE '%'+@filter_search_text+'%' 
GROUP BY a.st_platform_grade
ORDER BY a.st_platform_grade");
            }
            return db.Query(s.ToString(), new { filter_search_text = search });
        }

        /// <summary>
        /// 获取商品一价
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public DbObject GetStyleOnePrice(DbBase db, string style_id, string customer_id)
        {
            StringBuilder s = new StringBuilder();
            // Takes this customer's confirmed orders (sure >= 1) containing the style, groups
            // their lines by sure_date, and keeps the latest group's highest s_price. For example,
            // prices of 100 and 120 on the newest sure_date and 150 on an older one give 120. The
            // result is empty when there is no such order.
            s.AppendLine(@"
SELECT TOP 1 MAX(b.s_price) AS one_s_price
FROM dbo.u_order AS a
INNER JOIN u_ordersub AS b ON a.id = b.code
WHERE sure>=1 AND customer_id = @customer_id
AND b.style_id = @style_id
GROUP BY sure_date
ORDER BY sure_date DESC");
            return db.QueryItem(s.ToString(), new { style_id = style_id, customer_id = customer_id });
        }

        /// <summary>
        /// 获取客户价格类型
        /// </summary>
        /// <param name="db"></param>
        /// <param name="customer_id"></param>
        /// <returns></returns>
        public DbObject GetCustomerStyle(DbBase db, string customer_id)
        {
            StringBuilder s = new StringBuilder();
            // Returns every column of the customer row, so the caller picks what it needs. The
            // result is empty for an unknown id.
            s.AppendLine(@"SELECT * FROM dbo.h_customer WHERE id=@customer_id");
            return db.QueryItem(s.ToString(), new { customer_id = customer_id });
        }

        /// <summary>
        /// 获取商品其他价格
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbObject GetStyleOtherPrice(DbBase db, string style_id)
        {
            StringBuilder s = new StringBuilder();
            // Returns only jy_price for the style. The result is empty when the id does not exist.
            s.AppendLine(@"SELECT a.jy_price FROM dbo.b_style AS a WHERE a.id = @style_id");
            return db.QueryItem(s.ToString(), new { style_id = style_id });
        }

        /// <summary>
        /// 获取商品图片
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public DbArray GetStyleImage(DbBase db, string style_id)
        {
            StringBuilder s = new StringBuilder();
            // Collects non-empty image URLs from three tables. Rows from b_style and b_styleimage
            // get xuhao 0 and rows from b_stylesubc get xuhao 1, so the first two sources sort
            // ahead. Order inside each group is not fixed. UNION ALL keeps duplicates, so a URL
            // stored in two tables appears twice.
            s.AppendLine(@"
SELECT image_url
FROM (
	SELECT 0 AS xuhao,image_url
	FROM dbo.b_style 
	WHERE id = @style_id
	AND ISNULL(image_url,'')!=''
	UNION ALL	
	SELECT 0 AS xuhao,image_url
	FROM dbo.b_styleimage
	WHERE style_id = @style_id
	AND ISNULL(image_url,'')!=''
	UNION ALL	
	SELECT 1 AS xuhao,image_url 
	FROM dbo.b_stylesubc 
	WHERE style_id = @style_id
	AND ISNULL(image_url,'')!=''
) AS k1
ORDER BY xuhao");
            return db.Query(s.ToString(), new
            {
                style_id = style_id
            });
        }

        #endregion

    }
}

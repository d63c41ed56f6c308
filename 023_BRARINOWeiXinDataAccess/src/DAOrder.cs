using System;
using System.Text;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.WeiXin.DataAccess
{
    public partial class DAOrder
    {
        /// <summary>
        /// 根据openid一取导购ID
        /// </summary>
        public DbObject getEmpid(DbBase db, string openid)
        {
            // Matches the employee by the weixin_openid column and selects only id, so the
            // returned row object carries that single column.
            String sql = "SELECT id FROM dbo.b_employe a WHERE a.weixin_openid=@openid";
            return db.QueryItem(sql, new
                {
                    openid = openid
                });
        }

        public void UpdateSetDate(DbBase db, DateTime set_date, string id)
        {
            // The first anonymous object lists the columns to set and the second is the filter, so
            // only set_date changes, and only on the u_order row with this id.
            db.Update("u_order", new
            {
                set_date = set_date,
            },
                              new
                              {
                                  id = id
                              });
        }

        /// <summary>
        /// 根据条码查找商品
        /// </summary>
        public DbObject getClothing(DbBase db, string tmid)
        {
            // The barcode row (a) links to clothing through a.code = b.id, then to style and
            // color. These are inner joins in the WHERE clause, so a barcode whose clothing, style
            // or color row is missing gives no row. Ids are cast to varchar(36) so they come back
            // as strings.
            string sql = @"SELECT 
cast(b.id as varchar(36)) as clothing_id,cast(b.style_id as varchar(36)) as style_id,cast(b.color_id as varchar(36)) as color_id,b.clothingid,a.styleid,c.s_name as stylename,c.x_price,a.colorid,d.colorname,a.sizeid,c.image_url,c.j_price,c.j_cost
FROM dbo.b_clothingsub a,dbo.b_clothing b,dbo.b_style c,dbo.b_color d
WHERE a.code= b.id AND b.style_id=c.id AND b.color_id=d.id
	AND a.tmid=@tmid";
            return db.QueryItem(sql, new
            {
                tmid = tmid
            });
        }

        /// <summary>
        /// 查询门店信息
        /// </summary>
        public DbObject SelDepot(DbBase db, string depot_id)
        {
            // Selects every column of b_depot, so callers can read any depot field from the single
            // row returned.
            string sql = "select * from b_depot where id=@depot_id";
            return db.QueryItem(sql, new
            {
                depot_id = depot_id
            });
        }

        /// <summary>
        /// 修改商品明细中的折扣【微店暂时用到】
        /// </summary>
        public int EditOrderSubVipDiscount(DbBase db, object data, object where)
        {
            // Both the columns and the filter come from the caller; only the table,
            // dbo.u_ordersub, is fixed here. The value db.Update returns is passed straight back.
            return db.Update("dbo.u_ordersub", data, where);
        }

        /// <summary>
        /// 返回销售区门店水牌库存
        /// </summary>
        public int getClothingStock(DbBase db, object p)
        {
            // p must expose depot_id and clothing_id properties, because the SQL binds parameters
            // with those names. k_num is read as an Int32 from the single row QueryItem returns.
            string sql = @"SELECT k_num FROM view_b_stock a WHERE a.depot_id=@depot_id AND a.clothing_id=@clothing_id;";
            int k_num = db.QueryItem(sql, p).GetInt32("k_num");
            return k_num;
        }

        /// <summary>
        /// 返回销售区ID
        /// </summary>
        public DbObject getDepotid(DbBase db, string depotid)
        {
            string sql = @"select id AS depot_id from b_depot where depotid=@depotid";
            // Translates the external depot code (depotid) into the internal id. The alias
            // depot_id matches the parameter name used by queries such as getClothingStock.
            DbObject dr = db.Single(sql, new
            {
                depotid = depotid
            });
            return dr;
        }

        /// <summary>
        /// P_1137 结算方式设置,1使用用指定使用的结算方式,不设置或者0使用系统默认
        /// </summary>
        public DbArray getSkfsInfo(DbBase db, string depot_id, bool P1137)
        {
            // Default list: every enabled, visible payment method with by_set2 = 1, excluding id
            // 9001. editing becomes 1 when the system row locks editing or the method is a system
            // one, and by_shortcut is nulled whenever editing is 1. Cash is flagged in xjprice and
            // sorted first.
            string sql = @"SELECT a.id,a.lookid,a.name,
	CASE ISNULL(b.bynotedit,0) WHEN 1 THEN 1 ELSE a.bysys END AS editing,
	CAST(CASE a.name WHEN '现金' THEN 1 ELSE 0 END AS BIT)AS xjprice,
	a.bysys,
	ISNULL(a.value_bit,0) AS byfcalc,
	ISNULL(a.by_set3,0) AS byfacc,
    CASE (CASE ISNULL(b.bynotedit,0) WHEN 1 THEN 1 ELSE a.bysys END) WHEN 1 THEN NULL ELSE a.by_shortcut END AS by_shortcut
FROM view_skfs AS a
LEFT JOIN dbo.view_skfs_sys AS b ON a.lookid = b.code
WHERE a.states > 0 AND a.id != 9001  --排除预售
    and a.by_not_vsb = 0 AND a.by_set2 = 1
ORDER BY CASE a.name WHEN '现金' THEN 0 ELSE 1 END,a.showorder,a.code,a.name;
";
            // The narrower list applies only when P1137 is true and the depot has at least one row
            // with selection = 1. For example, with P1137 true but no selected rows for this
            // depot, the default full list is still returned.
            if (P1137) //指定门店收款方式
            {
                if (db.ExistsSql("select 1 from b_depotskfs where selection = 1 and depot_id = @depot_id", new { depot_id }))
                {
                    // Same columns and ordering as the default query, plus an IN filter that keeps
                    // only the methods selected for this depot in b_depotskfs.
                    sql = @"SELECT a.id,a.lookid,a.name,
	CASE ISNULL(b.bynotedit,0) WHEN 1 THEN 1 ELSE a.bysys END AS editing,
	CAST(CASE a.name WHEN '现金' THEN 1 ELSE 0 END AS BIT)AS xjprice,
	a.bysys,
	ISNULL(a.value_bit,0) AS byfcalc,
	ISNULL(a.by_set3,0) AS byfacc,
    CASE (CASE ISNULL(b.bynotedit,0) WHEN 1 THEN 1 ELSE a.bysys END) WHEN 1 THEN NULL ELSE a.by_shortcut END AS by_shortcut
FROM view_skfs AS a
LEFT JOIN dbo.view_skfs_sys AS b ON a.lookid = b.code
WHERE a.states > 0 AND a.id != 9001  --排除预售
    and a.by_not_vsb = 0 AND a.by_set2 = 1
    and a.id in(select skfs_id from b_depotskfs where depot_id = @depot_id and selection=1)
ORDER BY CASE a.name WHEN '现金' THEN 0 ELSE 1 END,a.showorder,a.code,a.name;";
                }
            }

            // depot_id is bound in both branches; the default SQL simply does not refer to it.
            return db.Query(sql, new
                    {
                        depot_id = depot_id
                    });
        }

        /// <summary>
        /// 增加订单信息dbo.u_order
        /// </summary>
        /// <param name="data">订单信息</param>
        public void addOrder(DbBase db, Object data)
        {
            // Each property of data becomes a column value in the new u_order row.
            db.Insert("u_order", data);
        }

        /// <summary>
        /// 保存Sub记录明细
        /// </summary>
        public void addOrderSub(DbBase db, string stb)
        {
            // stb is a complete SQL batch that runs as given, with no parameters; the caller is
            // responsible for building the detail inserts.
            db.Execute(stb);
        }

        /// <summary>
        /// 写入u_orderemp表
        /// </summary>
        public void addOrderEmp(DbBase db, object code)
        {
            // Deleting first makes this repeatable: running it again for the same code replaces
            // the employee rows instead of adding duplicates. Lines with a null or empty emp_id
            // are skipped, and each employee gets one row holding the sum of fcalcsums, so the
            // line amounts must already be calculated.
            string sql = @"
DELETE FROM dbo.u_orderemp WHERE code = @code;
INSERT INTO u_orderemp(id,code,emp_id,sums)
SELECT dbo.func_newid(),@code,emp_id,SUM(fcalcsums)
FROM dbo.u_ordersub 
WHERE ISNULL(emp_id,'')<>'' AND code = @code
GROUP BY emp_id;";
            db.Execute(sql, new
                {
                    code = code,
                });
        }

        /// <summary>
        /// 增加收款记录
        /// </summary>
        public void addOrderSkfs(DbBase db, object dataskfs)
        {
            db.Insert("u_orderskfs", dataskfs);
        }

        /// <summary>
        /// 储值检测
        /// </summary>
        public void check_balance(DbBase db, string id, decimal balance)
        {
            // Passes only when the member linked to the order has an account row whose balance is
            // at least the requested amount. An order with a null vipuser_id joins to nothing, so
            // it throws as well.
            if (!db.ExistsSql(@"WITH sub AS
(
SELECT a.vipuser_id FROM dbo.u_order a
WHERE a.id=@id
)
SELECT top 1 1 FROM dbo.vip_account a
INNER JOIN sub b ON a.vipuser_id=b.vipuser_id 
WHERE ISNULL(balance,NULL)>=@balance
", new { id = id, balance = balance }))
            {
                throw new ResultException("储值大于余额！");
            }
        }

        /// <summary>
        /// 检测赠送大于余额
        /// </summary>
        public void check_waysums(DbBase db, string id, decimal waysums)
        {
            // Same pattern as check_balance, but compares the account's waysums column with the
            // requested amount.
            if (!db.ExistsSql(@"WITH sub AS
(
SELECT a.vipuser_id FROM dbo.u_order a
WHERE a.id=@id
)
SELECT top 1 1 FROM dbo.vip_account a
INNER JOIN sub b ON a.vipuser_id=b.vipuser_id 
WHERE ISNULL(waysums,NULL)>=@waysums
", new { id = id, waysums = waysums }))
            {
                throw new ResultException("赠送大于余额！");
            }
        }

        /// <summary>
        /// 更新u_order表
        /// </summary>
        public void editSums(DbBase db, object p, string id)
        {
            // The properties of p become the columns set on the u_order row with this id.
            db.Update("u_order", p,
                   new
                   {
                       id = id
                   });
        }

        /// <summary>
        /// 按比例拆分实销金额表(u_ordersub)
        /// </summary>
        public void calcSums(DbBase db, string id, decimal spsums, decimal fcalcsums)
        {
            // The allocation works in two passes. First, each line gets its share
            // (nums*s_price)/spsums of fcalcsums, rounded to 2 decimals. Then the rounding
            // difference goes to the line with the largest id among lines whose s_price is
            // nonzero. Example: three lines of 100 with spsums 300 and fcalcsums 100 each get
            // 33.33, and the last is reset to 100 - 66.66 = 33.34. When spsums is 0, every share
            // is 0 and that one line receives the whole fcalcsums.
            string sql = @"--处理明细实销金额
WITH sub AS 
(
	SELECT id,CAST((CASE WHEN ISNULL(@spsums, 0) = 0 THEN 0 ELSE (nums*s_price) / @spsums END) * @fcalcsums AS NUMERIC(18,2))  AS s_sums
	FROM dbo.u_ordersub
	WHERE code=@code
)
UPDATE aa
SET aa.fcalcsums = cc.s_sums
FROM u_ordersub aa,sub cc
WHERE aa.id=cc.id;

--处理差异
DECLARE @id VARCHAR(100),@sums NUMERIC(18,2);
SELECT @id = MAX(id) FROM dbo.u_ordersub WHERE code=@code and isnull(s_price,0)<>0;
UPDATE u_ordersub SET fcalcsums= @fcalcsums - (SELECT ISNULL(SUM(fcalcsums),0) 
        FROM dbo.u_ordersub WHERE code=@code AND id<>@id)
WHERE id=@id;

UPDATE u_ordersub
SET fcalcprice=fcalcsums / nums
WHERE code = @code AND isnull(nums,0)<>0;
";
            // The order id is bound as @code, the name the SQL filters on.
            db.Execute(sql, new
                        {
                            code = id,
                            spsums = spsums,
                            fcalcsums = fcalcsums
                        });
        }

        /// <summary>
        /// 计算完成后重写u_orderemp表记录
        /// </summary>
        public void AddOrderEmpByFalc(DbBase db, string id, string employe_id)
        {
            // Like addOrderEmp, but a zero-sum row for employe_id is unioned in and then merged by
            // emp_id. That employee therefore always gets a row, and an existing total is
            // unchanged. Example: lines for A=50 and B=30 with employe_id C give A 50, B 30, C 0.
            // MAX(a.id) keeps one of the generated ids for each group.
            string sql = @"
DELETE FROM dbo.u_orderemp WHERE code = @code;
INSERT INTO u_orderemp(id,code,emp_id,sums)
SELECT MAX(a.id) AS id,a.code,a.emp_id,SUM(sums) AS sums
FROM (
	SELECT dbo.func_newid() AS id,@code AS code,emp_id AS emp_id,SUM(fcalcsums) AS sums
	FROM dbo.u_ordersub 
	WHERE ISNULL(emp_id,'')<>'' AND code = @code
	GROUP BY emp_id
	UNION ALL 
	SELECT dbo.func_newid() AS id,@code AS code,@employe_id AS emp_id,0 AS sums
) AS a
GROUP BY a.code,a.emp_id";
            db.Execute(sql, new
                {
                    code = id,
                    employe_id = employe_id,
                });
        }

        /// <summary>
        /// 根据导购的实销金额写入u_orderemp
        /// </summary>
        public void AddOrderEmpBySpsums(DbBase db, string id, string employe_id)
        {
            // Same merge as AddOrderEmpByFalc, except each employee's total is SUM(s_price*nums),
            // the sale amount before allocation, rather than the allocated fcalcsums.
            string sql = @"
DELETE FROM dbo.u_orderemp WHERE code = @code;
INSERT INTO u_orderemp(id,code,emp_id,sums)
SELECT MAX(a.id) AS id,a.code,a.emp_id,SUM(sums) AS sums
FROM (
	SELECT dbo.func_newid() AS id,@code AS code,emp_id AS emp_id,SUM(s_price*nums) AS sums
	FROM dbo.u_ordersub 
	WHERE ISNULL(emp_id,'')<>'' AND code = @code
	GROUP BY emp_id
	UNION ALL 
	SELECT dbo.func_newid() AS id,@code AS code,@employe_id AS emp_id,0 AS sums
) AS a
GROUP BY a.code,a.emp_id;";
            db.Execute(sql, new
            {
                code = id,
                employe_id = employe_id
            });
        }

        /// <summary>
        /// 调用存储过程计算金额
        /// </summary>
        public void CalcSumsByID(DbBase db, string id)
        {
            // The two procedures run one after the other for the same order id, the fcalcsums
            // calculation first and then the faccsums one; their logic lives in the database.
            db.Execute("proc_calc_orderfcalcsums @id", new { id = id });
            db.Execute("proc_calc_orderfaccsums @id", new { id = id });
        }

        /// <summary>
        /// 返回小计金额
        /// </summary>
        public DbObject getSubSummany(DbBase db, string id)
        {
            // Quantity total, plus amounts at j_price, x_price, j_cost and s_price, each weighted
            // by nums. An order with no lines gives NULL for every SUM.
            string sql = @"SELECT SUM(nums) AS znums,SUM(nums*j_price) AS jpsums, 
	SUM(nums*x_price) AS xpsums,SUM(nums*j_cost) AS jcsums,
	SUM(nums*s_price) AS spsums
FROM dbo.u_ordersub WHERE code=@id";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 刷新实销数据
        /// </summary>
        public void Refreshfcalcprice(DbBase db, string id)
        {
            // Resets each line's actual price and amount to its s_price, except lines whose states
            // is -3. The MERGE then writes the sum of all lines' fcalcsums to the header. Its
            // source is an aggregate without GROUP BY, so it always yields one row, and the header
            // is updated whenever it exists.
            string sql = @"
UPDATE a
SET a.fcalcprice=a.s_price,a.fcalcsums=a.s_price*a.nums
FROM u_ordersub a
WHERE a.code=@code and a.states<>-3;

MERGE INTO u_order AS aa
USING
(
	SELECT @code as code,SUM(a.fcalcsums) AS fcalcsums
	FROM u_ordersub a
	WHERE a.code = @code
) AS bb ON aa.id = bb.code
WHEN MATCHED THEN UPDATE SET aa.fcalcsums=bb.fcalcsums;
";
            db.Execute(sql, new { code = id });
        }

        /// <summary>
        /// 取单表信息
        /// </summary>
        public DbObject GetOrder(DbBase db, string id)
        {
            // Reads the order header with an explicit column list from u_order.
            return db.QueryItem(@"
SELECT a.id,a.cz_id,a.sure,d_type,a.depot_id,a.bill,a.vipuser_id,a.set_date,a.znums,a.spsums,
       a.xpsums,a.jcsums,a.jpsums,a.ssums,a.cxsums,a.xjprice,a.zlsums,a.xssums,a.fcalcsums,
       a.yhsums,a.vip_balance,a.vip_waysums,a.crdate,a.retail_class,a.retail_weather,
       a.retail_temperature,a.retail_receipt,a.retail_card,a.comment,a.chk_sure,
       a.chk_date,chk_user,chk_name,chk_comment,sure_date,sure_user,sure_name,
       sure_comment,a.cr_date,a.cr_name,a.cr_user,a.selltype,a.viptype_id,customer_id,
       boxid,vip_emp_id,a.dk_centum,a.dk_use,a.nocentum,a.ov_sure,pay_hx_number,pay_hx_sums
FROM dbo.u_order AS a
WHERE a.id = @id", new { id = id });
        }


        /// <summary>
        /// 更新单据会员
        /// </summary>
        public void UpdateVipuser(DbBase db, string vipuser_id, string id)
        {
            // viptype_id is taken from the member record first. If vipuser_id matches no vip_user
            // row, @viptype_id stays NULL, and the header gets a NULL viptype_id together with the
            // given vipuser_id.
            db.Execute(@"
DECLARE @viptype_id BIGINT
SELECT @viptype_id = viptype_id FROM dbo.vip_user WHERE id = @vipuser_id

UPDATE a SET viptype_id = @viptype_id, vipuser_id = @vipuser_id
FROM dbo.u_order AS a
WHERE a.id = @id", new
                {
                    vipuser_id = vipuser_id,
                    id = id,
                });
        }


        /// <summary>
        /// 检验超单据明细是否存在
        /// </summary>
        public void check_order(DbBase db, string id)
        {
            // Throws when the order already has any lines, which rejects a second submission of
            // the same order id before lines are written again.
            if (db.ExistsSql("select top 1 1 from u_ordersub where code=@id", new { id = id }))
            {
                throw new ResultException("此单已存在，可能为重复提交！");
            }
        }

        /// <summary>
        /// 零售表头插入
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }

        /// <summary>
        /// 查出所有的订单明细记录
        /// </summary>
        public DbArray GetOrderSub(DbBase db, string id)
        {
            // The inner join to b_clothing adds style, color and size ids and styleid. A line
            // whose clothing_id has no b_clothing row is left out of the result.
            string sql = @"SELECT a.states,a.boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,
	a.discount,a.s_price,a.fcalcprice,a.fssums,a.fcalcsums,a.back,a.vipcentum,a.vipdiscount,a.vips_price,
	a.salex_price,a.salediscount,a.sales_price,a.comment,a.cr_name,a.cr_date,b.styleid,
    a.emp_id
FROM dbo.u_ordersub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id";
            return db.Query(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// 零售明细插入
        /// </summary>
        public void AddRetailSub(DbBase db, object data_sub)
        {
            // Inserts one retail line row built by the caller from a row returned by GetOrderSub.
            db.Insert("u_retailsub", data_sub);
        }

        /// <summary>
        /// 零售款式缓存
        /// </summary>
        public void AddRetailStyle(DbBase db, object data_style)
        {
            db.Insert("u_retailstyle", data_style);
        }


        /// <summary>
        /// 取单收款记录表
        /// </summary>
        public DbArray GetRetailSkfs(DbBase db, string id)
        {
            // Reads the order's payment rows, including the card amount, card way, card flag and
            // card balance columns.
            string sql = @"SELECT id,code,skfs_id,sums,comment,cr_name,cr_date,byfcalc,a.card_sums,a.card_way,a.bycard,a.card_balance
FROM dbo.u_orderskfs a
WHERE a.code=@id";
            return db.Query(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// 零售收款方式插入
        /// </summary>
        public void AddRetailSkfs(DbBase db, object data_skfs)
        {
            // Inserts one retail payment row, typically built from GetRetailSkfs output.
            db.Insert("u_retailskfs", data_skfs);
        }

        /// <summary>
        /// 取销售人员相关信息
        /// </summary>
        public DbArray GetRetailEmp(DbBase db, string id)
        {
            // Reads the per-employee amounts written by addOrderEmp or its variants.
            string sql = @"SELECT id,code,a.emp_id,a.sums,a.comment,a.cr_name,a.cr_date
FROM dbo.u_orderemp a
WHERE a.code=@id";
            return db.Query(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// 零售销售人员插入
        /// </summary>
        public void AddRetailEmp(DbBase db, object data_emp)
        {
            db.Insert("u_retailemp", data_emp);
        }

        /// <summary>
        /// 取促销活动信息
        /// </summary>
        public DbArray GetRetailPromote(DbBase db, string id)
        {
            // Reads the promotion activity rows attached to the order.
            string sql = @"SELECT id,code,salespro_id,salesact_id,cxsums,givenums,ticket_id,centum
FROM dbo.u_ordersalesact
WHERE code = @id";
            return db.Query(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// 零售促销活动插入
        /// </summary>
        public void AddRetailPromote(DbBase db, object data_promote)
        {
            db.Insert("u_retailsalesact", data_promote);
        }

        /// <summary>
        /// 取促销活动商品
        /// </summary>
        public DbArray GetRetailPromoteSub(DbBase db, string id)
        {
            // Reads the per-item promotion rows, with promotion discount and price fields.
            string sql = @"SELECT id,code,salesact_id,clothing_id,nums,x_price,discount,s_price,spsums,cxdis,cxs_price,cxsums,boxid
FROM dbo.u_ordersalesactsub 
WHERE code=@id";
            return db.Query(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// 零售促销活动商品插入
        /// </summary>
        public void AddRetailPromoteSub(DbBase db, object data_promotesub)
        {
            db.Insert("u_retailsalesactsub", data_promotesub);
        }

        /// <summary>
        /// 取活动信息
        /// </summary>
        public DbArray GetRetailPromotePro(DbBase db, string id)
        {
            // Reads the promotion-level summary rows: quantity, sales amount, promotion and
            // discount amounts, and scale and price type.
            string sql = @"SELECT id,code,salespro_id,znums,spsums,cxsums,yhsums,sc_scale,pricetype 
FROM dbo.u_ordersalespro
WHERE code=@id";
            return db.Query(sql, new
            {
                id = id
            });
        }

        /// <summary>
        /// 零售促销活动信息插入
        /// </summary>
        public void AddRetailPromotePro(DbBase db, object data_promotepro)
        {
            db.Insert("u_retailsalespro", data_promotepro);
        }

        /// <summary>
        /// 取零售小计金额
        /// </summary>
        public DbObject GetRetailSummany(DbBase db, string id)
        {
            // Same five totals as getSubSummany, but computed over u_retailsub, so it reflects the
            // retail lines after they have been copied.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@id
             ", new
                                                            {
                                                                id = id
                                                            });
        }

        /// <summary>
        /// 写入保存实销金额
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            // code is the u_retail row's id; the properties of data become the columns set on it.
            db.Update("u_retail", data, new
                                             {
                                                 id = code
                                             });
        }


        public void edit_status(DbBase db, object data, object where)
        {
            // Both the columns and the filter come from the caller; the table is fixed to
            // u_retail.
            db.Update("u_retail", data, where);
        }

        /// <summary>
        /// 取零售明细
        /// </summary>
        public DbArray getRetailSub(DbBase db, string id)
        {
            // Filters on the line's own id, not on the header code, so it returns only the line or
            // lines with that id.
            string sql = @"SELECT * FROM u_retailsub a WHERE a.id=@id";
            return db.Query(sql, new
            {
                id = id
            });
        }

        public bool CheckOrderStock(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // Totals the order's quantity per depot and clothing into #temp, dropping any #temp
            // already present in the session. It then looks for an item whose quantity exceeds
            // stock; a missing stock row counts as 0, and items totalling 0 or less are ignored.
            // Example: 3 ordered against k_num 2 gives 3 - 2 > 0, so the result is true.
            sql.AppendLine(@"
IF OBJECT_ID('tempdb..#temp')<>0 DROP TABLE #temp
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS nums 
INTO #temp
FROM u_order AS a
INNER JOIN u_ordersub AS b ON a.id = b.code
WHERE a.id = @id
GROUP BY a.depot_id,b.clothing_id

SELECT TOP 1 1
FROM #temp aa
LEFT JOIN dbo.view_b_stock bb ON aa.depot_id = bb.depot_id AND aa.clothing_id = bb.clothing_id
WHERE ISNULL(aa.nums, 0) > 0 AND (ISNULL(aa.nums, 0) - ISNULL(bb.k_num, 0) > 0);");
            // Returns true when at least one item is short of stock.
            return db.ExistsSql(sql.ToString(), new { id = id });
        }

        public DbObject CkeckOrder(DbBase db, string code)
        {
            // Reads the u_retail row by its code column, not by id.
            return db.QueryItem("SELECT * FROM dbo.u_retail a where code=@code", new
            {
                code = code
            });
        }

        /// <summary>
        /// 检验用是明细是否存在
        /// </summary>
        public bool check_ordersub(DbBase db, string id)
        {
            // Either returns true or throws; it never returns false.
            string sql = @"select top 1 1 from u_ordersub where code = @id";
            bool flag = db.ExistsSql(sql, new
            {
                id = id
            });
            //明细无数据，抛异常
            if (!flag)
            {
                throw new ResultException("单据不存在明细，请重新做单！");
            }
            return flag;
        }

        /// <summary>
        /// 检验用是退单是否已经存在
        /// </summary>
        public DbObject CkeckOrderSub(DbBase db, string subid)
        {
            // Reads only the back flag of the retail line with this id.
            return db.QueryItem("SELECT back FROM dbo.u_retailsub a where a.id = @subid", new
            {
                subid = subid
            });
        }

        /// <summary>
        /// 退销客户原销售是否存在
        /// </summary>
        public bool existOrder(DbBase db, string id)
        {
            // Looks for an order whose cz_id equals id and that has at least one line with back =
            // 1, checking u_order/u_ordersub first.
            string sql = @"select a.id from u_order a,u_ordersub b 
where a.cz_id = @id and a.id = b.code and b.back = 1";
            bool flag = db.ExistsSql(sql, new { id = id });

            // The u_orderext/u_ordersubext tables are queried only when the first query found
            // nothing, and the result is true if either query matches.
            if (!flag) //进销存模块
            {
                sql = @"select a.id from u_orderext a,u_ordersubext b 
where a.cz_id = @id and a.id = b.code and b.back = 1";

                flag = db.ExistsSql(sql, new { id = id });
            }
            return flag;
        }


        /// <summary>
        /// 获取积分可抵扣类型
        /// </summary>
        public DbArray GetCentumList(DbBase db, string depot_id, string vipuser_id)
        {
            StringBuilder sql = new StringBuilder();

            // Lists point-deduction rules that are active, have positive points and money, and
            // cover today's date. Each rule must be open to all depots (fb_depot = 1) or listed
            // for this depot, and linked to the member's viptype. scale_value is s_centum/s_money;
            // for example, 100 points for 10 yields 10.00. dk_scale_name shows 100% when dk_scale
            // is null or at most 0.
            sql.AppendLine(@"
SELECT id,code+'.'+name AS name,CAST(0 AS INT) AS image_index,
	'【'+LTRIM(s_centum)+'分可抵扣'+LTRIM(s_money)+'元】'+
	CASE ISNULL(a.by_scale,0) WHEN 1 THEN '可翻倍抵扣现金' ELSE '' END+
	CASE WHEN ISNULL(comment,'')='' THEN '无描述' ELSE comment END
    AS comment,cast(0 as bit) as sel,a.s_centum,a.s_money,a.by_scale,
    CAST(a.s_centum / a.s_money  AS NUMERIC(18,2)) AS scale_value,
	a.dk_scale,a.fb_scale,
	CASE WHEN ISNULL(a.dk_scale,0) <=0 THEN '100' ELSE CAST(CAST(a.dk_scale AS NUMERIC(12,2)) AS VARCHAR(20)) END +'%' AS dk_scale_name
FROM dbo.vip_typecash a
WHERE states = 1 AND a.s_centum > 0 AND a.s_money > 0
	AND CAST(GETDATE() AS DATE) BETWEEN a.begdate AND a.enddate
	AND (a.fb_depot=1 OR EXISTS(SELECT id FROM dbo.vip_typecash_dpt t1 WHERE t1.code = a.id AND t1.depot_id= @depot_id))
	AND EXISTS(SELECT 1 FROM dbo.vip_typecash_sub t1 WHERE t1.code = a.id AND t1.viptype_id = (SELECT TOP 1 viptype_id FROM dbo.vip_user WHERE id = @vipuser_id))
ORDER BY code;");
            return db.Query(sql.ToString(), new
                {
                    depot_id = depot_id,
                    vipuser_id = vipuser_id
                });
        }

        /// <summary>
        /// 取消费券可用用的消费券信息
        /// </summary>
        public DbArray GetTicketList(DbBase db, string depot_id, string vipuser_id, string d_type)
        {
            StringBuilder sql = new StringBuilder();

            // Lists the member's tickets that are not yet used (sure null or 0), whose type
            // matches d_type, and that are valid today, with the highest value first. The WHERE
            // test on c.dtype drops tickets with no type row even though the join is a LEFT JOIN.
            sql.AppendLine(@"
SELECT CAST(a.id AS VARCHAR(50)) AS id,CAST(a.vipuser_id AS VARCHAR(50)) AS vipuser_id,
    a.ticket_code,b.name AS ticket_name,
	a.value AS ticket_value,c.code+' '+c.name AS ticket_type_name,
	a.begdate,a.enddate,
	CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,CAST(b.id AS VARCHAR(50)) AS ticket_id,a.ticket_box,ISNULL(b.min_spsums,0) AS min_spsums
FROM vip_ticketsub a (nolock)
LEFT JOIN dbo.vip_ticket b (nolock) ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c (nolock) ON b.ticktype_id = c.id
WHERE a.vipuser_id = @vipuser_id AND isnull(a.sure,0) = 0
  AND c.dtype = @d_type
	AND CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
ORDER BY a.value DESC");
            return db.Query(sql.ToString(), new
                {
                    depot_id = depot_id,
                    vipuser_id = vipuser_id,
                    d_type = d_type
                });
        }

        /// <summary>
        /// 获取指定消费券信息
        /// </summary>
        public DbObject GetTickItem(DbBase db, string tick)
        {
            StringBuilder sql = new StringBuilder();

            // Accepts any one of three identifiers, matched against the sub-row id as text,
            // ticket_code or ticket_box. Only an unused ticket valid today qualifies, and TOP 1
            // keeps a single row.
            sql.AppendLine(@"SELECT TOP 1 a.id,a.vipuser_id,a.ticket_code,b.name AS ticket_name,
	a.value AS ticket_value,a.ticket_box,c.code+' '+c.name AS ticket_type_name,
	c.dtype as d_type,a.begdate,a.enddate,
	CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,b.id as ticket_id,b.by_depot,c.dtype AS ticktype_val,
    c.tick_shut,c.bycentun,c.bydepot,c.byvipdis,c.byxprice,b.usetype,
    a.states,b.min_spsums_type,b.min_spsums,ISNULL(b.by_style,0) AS by_style,b.id AS vip_ticket_id
FROM vip_ticketsub a (nolock)
LEFT JOIN dbo.vip_ticket b (nolock) ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c (nolock) ON b.ticktype_id = c.id
WHERE isnull(a.sure,0) = 0
	AND CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
	AND (CONVERT(varchar(50),a.id) = @ticket_code OR a.ticket_code = @ticket_code OR a.ticket_box = @ticket_code)");
            return db.QueryItem(sql.ToString(), new
                {
                    ticket_code = tick
                });
        }

        /// <summary>
        /// 获取指定消费券是否适用销售门店
        /// </summary>
        public DbObject GetTickDepot(DbBase db, string ticket_id, string depot_Id)
        {
            // A row comes back only when the ticket is listed for this depot in vip_ticket_depot.
            string sql = @"SELECT * FROM vip_ticket_depot WHERE code = @ticket_id AND depot_id = @depot_id;";
            return db.QueryItem(sql, new
                {
                    ticket_id = ticket_id,
                    depot_id = depot_Id
                });
        }

        /// <summary>
        /// 券限款时获取订单明细的只对限款部分计算消费券的总金额
        /// </summary>
        public DbObject getOrderSubTickSpSums(DbBase db, string order_id, string vip_ticket_id)
        {
            // Totals only the lines whose style_id appears in the ticket's style list, so a ticket
            // restricted to certain styles is measured against those lines alone. With no matching
            // lines both sums are NULL.
            string sql = @"	SELECT SUM(a.s_price*a.nums) AS spsums,SUM(a.x_price*a.nums) AS xpsums
	FROM u_ordersub (NOLOCK) a
	WHERE a.code = @order_id
		AND a.style_id IN (SELECT style_id FROM vip_ticket_style WHERE code = @vip_ticket_id);";

            DbObject dbobj = db.QueryItem(sql,
                new
                {
                    order_id = order_id,
                    vip_ticket_id = vip_ticket_id
                }
                );

            return dbobj;
        }

        /// <summary>
        /// 不能混用消费券类型( d_type=1码券模式，=[2,3,4]标签券模式)
        /// </summary>
        public bool ExistsOrderTickType(DbBase db, object @where)
        {
            // where must supply order_id and d_type. The result is true when the order already
            // holds a ticket whose type's dtype differs from d_type.
            string sql = @"SELECT a.id,a.ticket_id 
FROM dbo.u_orderticket a
INNER JOIN dbo.vip_ticketsub b ON a.ticket_id = b.id
LEFT JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
WHERE a.code = @order_id AND c.dtype <> @d_type;";

            return db.ExistsSql(sql, @where);
        }

        /// <summary>
        /// 加到订单消费券队列
        /// </summary>
        public void AddOrderTicket(DbBase db, object data)
        {
            // Adds one ticket row to the order; ExistsOrderTickType is the check for mixing ticket
            // modes.
            db.Insert("u_orderticket", data);
        }

        /// <summary>
        /// 重置订单消费券队列
        /// </summary>
        public void DeleteOrderTicket(DbBase db, string order_id)
        {
            // Removes every ticket row of the order, so the ticket list can be rebuilt from
            // scratch.
            db.Execute("DELETE FROM u_orderticket WHERE code = @order_id",
                new
                {
                    order_id = order_id
                }
                );
        }

        public DbArray GetOrderTicket(DbBase db, string order_id)
        {
            // Returns the order's ticket rows with their type's dtype attached; dtype is null when
            // the ticket or its type row is missing.
            string sql = @"select a.*,c.dtype 
FROM u_orderticket a
LEFT JOIN dbo.vip_ticketsub b ON a.ticket_id = b.id 
LEFT JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
where a.code = @order_id";
            return db.Query(sql, new
                {
                    order_id = order_id
                });
        }

        /// <summary>
        /// 检验零售券是否存在
        /// </summary>
        public bool chkRetailTickIsUse(DbBase db, string ticket_id)
        {
            // True when the ticket already appears in any retail record, not only in the current
            // one.
            return db.ExistsSql("SELECT top 1 1 FROM dbo.u_retailticket WHERE ticket_id = @ticket_id",
                  new
                  {
                      ticket_id = ticket_id
                  }
                );
        }

        /// <summary>
        /// 保存使用过的消费券到订单零售券表
        /// </summary>
        public void addRetailTick(DbBase db, object data)
        {
            db.Insert("u_retailticket", data);
        }

        /// <summary>
        /// 取单据明细数量金额信息
        /// </summary>
        public DbObject GetOrderSubSums(DbBase db, string order_id)
        {
            // Quantity, list-price and sale-price totals over the order's lines.
            string sql = @"select sum(nums) as znums,sum(x_price*nums) as xpsums,sum(s_price*nums) as spsums
from u_ordersub where code = @order_id";
            return db.QueryItem(sql,
                new
                {
                    order_id = order_id
                });
        }


        public void CheckOrderSub(DbBase db, string id)
        {
            // Checks run in a fixed order: a missing order is reported first, then a closed one
            // (ov_sure > 0), then a settled one (chk_sure or sure > 0).
            var order = db.QueryItem(@"SELECT * FROM u_order WHERE id = @id",
                                     new
                                     {
                                         id = id
                                     });
            if (order.IsEmpty())
            {
                throw new ResultException("单据已删除，不允许此操作！");
            }
            if (order.GetInt32("ov_sure") > 0)
            {
                throw new ResultException("单据已结案，不允许此操作！");
            }
            if (order.GetInt32("chk_sure") > 0 || order.GetInt32("sure") > 0)
            {
                throw new ResultException("单据已结算，不允许此操作！");
            }
        }

        public void CheckOrderCustom(DbBase db, string id)
        {
            var order = db.QueryItem(@"SELECT * FROM u_order WHERE id = @id",
                                    new
                                    {
                                        id = id
                                    });

            // Throws only when a customer row with this id exists and its states is not 1; a
            // customer_id with no matching row passes.
            if (db.ExistsSql("SELECT TOP 1 1 FROM dbo.h_customer WHERE id = @customer_id AND states != 1", new { customer_id = order.GetString("customer_id") }))
            {
                throw new ResultException("客户资料未启用，不允许此操作！");
            }
        }

        /// <summary>
        /// 删除销售订单
        /// </summary>
        public void DeleteOrder(DbBase db, string id)
        {
            // Child rows are removed first (moves, payments, employee amounts, lines) and the
            // u_order header last.
            db.Delete("u_order_move", new { order_id = id });
            db.Delete("u_orderskfs", new { code = id });
            db.Delete("u_orderemp", new { code = id });
            db.Delete("u_ordersub", new { code = id });
            db.Delete("u_order", new { id = id });
        }
    }
}

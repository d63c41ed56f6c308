/*
 * Reads and writes the order, retail-sale, deposit, member-account, coupon and pre-sale tables
 * through a DbBase or DbFactory handle passed into each method, so the class keeps no state of its
 * own. Most order data exists twice: the main u_order tables and a matching set of "ext" tables
 * that orderextToorder copies across, plus retail (u_retail) tables that receive the lines,
 * payments and employee rows read back from an order. Several methods only work in sequence: lines
 * are deleted and re-inserted before totals are re-read and written to the header, and payment
 * rows are staged in caller-named tables by InsertOrderSkfs and UpdateTempSkfs before
 * CheckOrderSkfs or GetOrderSkfs read them. The check_ methods throw ResultException to stop a
 * flow instead of returning a flag.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Order.DataAccess
{
    /// <summary>
    /// Methods return DbObject for one row, DbArray for several rows, int for the count returned by
    /// Insert or Update, or nothing.
    /// </summary>
    public class DAOrder
    {

        /// <summary>
        /// Returns the whole u_retaildj deposit row for the given id; its sums are not reduced by
        /// use or refunds, which getRetaildjSub works out.
        /// </summary>
        public DbObject GetDjItem(DbBase db,string id)
        {
            return db.QueryItem("select * from u_retaildj where id = @id", new { id = id });
        }

		/// <summary>
		/// Works out a member's total remaining deposit balance from all u_retaildj rows carrying
		/// this vipcode, with the member's name and mobile.
		/// </summary>
		public DbObject GetRetaildjVipInfo(DbBase db, string vipcode)
        {
			StringBuilder sb = new StringBuilder();
			// The script first copies each deposit row into #temp. It then replaces yt_sums and
			// su_sums with the totals of that deposit's u_retaildjsub rows; deposits with no sub
			// rows keep their own stored values. Balance is sums minus both. Example: a deposit of
			// 500 with sub rows refunding 100 and using 150 leaves 250. The final SELECT sums
			// those balances per member. Because it inner-joins vip_user, a vipcode with no
			// vip_user row returns no row.
			sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
select a.id,a.vipcode,sums,yt_sums,su_sums,cast(null as numeric(18,2)) as ys_sums
INTO #temp
FROM u_retaildj a
WHERE a.vipcode = @vipcode;

--计算已退与已使用
UPDATE a SET a.yt_sums = ISNULL(b.yt_sums, 0),a.su_sums = ISNULL(b.su_sums, 0)
FROM #temp AS a
INNER JOIN (
	SELECT t1.id,SUM(t2.yt_sums) AS yt_sums,SUM(t2.su_sums) AS su_sums 
    FROM #temp AS t1
    INNER JOIN u_retaildjsub AS t2 ON t1.id = t2.code
    GROUP BY t1.id
) AS b ON a.id = b.id;

--计算余额
UPDATE #temp SET ys_sums = ISNULL(sums, 0) - yt_sums - su_sums;

SELECT TOP 1 b.name,b.mobtel,a.vipcode,SUM(a.ys_sums) AS lastsums
FROM #temp AS a
INNER JOIN vip_user AS b ON a.vipcode = b.vipcode
GROUP BY b.name,b.mobtel,a.vipcode");
			return db.QueryItem(sb.ToString(), new { vipcode = vipcode });
		}
			
		
		
		//删除订单
		public void delOrder(DbBase db,string id)
		{
			
			// Removes the order header (matched on id) and then every child table matched on code
			// = order id, one Delete call each. Child rows go even when no header row exists.
			db.Delete("u_order", new { id = id });
			db.Delete("u_ordersub", new { code = id });
			db.Delete("u_orderemp", new { code = id });
			db.Delete("u_orderskfs", new { code = id });
			db.Delete("u_ordersalespro", new { code = id });
			db.Delete("u_ordersalesact", new { code = id });
			db.Delete("u_ordersalesactsub", new { code = id });
			db.Delete("u_orderticket", new { code = id });
			db.Delete("u_ordersalesact_ticket", new { code = id });
            db.Delete("u_orderdjuse", new { code = id });
            db.Delete("u_logistics", new { code = id });
		}

		/// <summary>
		/// Clears the ext header and its ext lines, employee rows and payments by order id, and
		/// also the promotion tables listed below it.
		/// </summary>
		public void delOrderext(DbBase db, string id)
		{
			db.Delete("u_orderext", new { id = id });
			db.Delete("u_ordersubext", new { code = id });
			db.Delete("u_orderempext", new { code = id });
			db.Delete("u_orderskfsext", new { code = id });
			db.Delete("u_ordersalespro", new { code = id });
			db.Delete("u_ordersalesact", new { code = id });
			db.Delete("u_ordersalesactsub", new { code = id });

		}

		/// <summary>
		/// Looks up the balance-area code for a depot in vip_balance_areadpt.
		/// </summary>
		public DbObject getBalanceAreaDepot(DbBase db, string vipuser_depot_id)
        {
			var strSql = @"select code from vip_balance_areadpt where depot_id = @depot_id";

			return db.QueryItem(strSql,new { depot_id = vipuser_depot_id});
		}
		public DbObject getVipUser(DbBase db, string vipuser_id)
        {
			var strSql = @"select * from vip_user where id = @vipuser_id";

			return db.QueryItem(strSql, new { vipuser_id = vipuser_id});
		}

		/// <summary>
		/// Resolves a scanned barcode in two steps. The first query maps the barcode (tmid) to its
		/// clothing id through b_clothingsub. The second returns that SKU's style, colour and size
		/// fields. The image prefers the style-colour picture and falls back to the style picture.
		/// The three states columns let the caller check each level separately.
		/// </summary>
		public DbObject getClothing(DbBase db, string code)
        {
			var strSql = @"select code from b_clothingsub(nolock) where tmid = @code";

			var clothing_id = db.QueryItem(strSql, new { code = code }).GetString("code");

			// Every join is a LEFT JOIN, so a SKU with no style, colour or style-size row still
			// comes back, with NULLs in those columns.
			string sql = @"SELECT b.id as clothing_id,b.style_id,b.color_id,b.clothingid,c.styleid,
    c.s_name,c.x_price,b.colorid,d.colorname,b.sizeid,
	ISNULL(c1.image_url,c.image_url) AS image_url,c.j_price,c.j_cost,
    c.states as style_states,
	c1.states AS color_states,
	s1.states AS size_states
FROM dbo.b_clothing b(nolock)
LEFT JOIN dbo.b_style c(nolock) ON b.style_id = c.id
LEFT JOIN dbo.b_stylesubc c1(nolock) ON b.style_id=c1.style_id AND b.color_id = c1.color_id
LEFT JOIN b_color d(nolock) ON b.color_id =d.id
LEFT JOIN dbo.b_stylesubs s1(nolock) ON b.style_id = s1.style_id AND b.size_id = s1.size_id
WHERE b.id = @clothing_id 
";
			return db.QueryItem(sql, new { clothing_id = clothing_id });
		}

		//新增订单
		public void addOrder(DbBase db, object data)
        {
            // Both inserts take a full column object from the caller, and nothing here fills ids
            // or defaults.
            db.Insert("u_order", data);
        }public void addOrderext(DbBase db, object data)
        {
            db.Insert("u_orderext", data);
        }

		//删除订单明细
		public void delOrderSub(DbBase db, string code)
        {
			// Deletes all lines of one order; callers re-insert them with insertOrderSub before
			// totals are re-read.
			db.Delete("u_ordersub", new { code = code });
		}
		public void delOrderSubext(DbBase db, string code)
        {
			db.Delete("u_ordersubext", new { code = code });
		}
		//用于判断当前会员储值余额是否大于使用

		public DbObject getVipUserBalance(DbBase db, string vipuser_id)
        {
			// Returns the member's vip_account row (balance, gift balance and so on) for
			// comparison with an amount to be used.
			var strSql = "SELECT * FROM dbo.vip_account WHERE vipuser_id = @vipuser_id;";
			return db.QueryItem(strSql, new { vipuser_id= vipuser_id });
		}
		//删除员工业绩

		public void delOrderEmp(DbBase db, string code)
        {
			db.Delete("u_orderemp", new { code = code });
		}
			public void delOrderEmpext(DbBase db, string code)
        {
			db.Delete("u_orderempext", new { code = code });
		}
		//删除促销数据

		public void delOrderSalesData(DbBase db, string code)
        {
			// Clears the three promotion tables of an order together, because the act and actsub
			// rows belong to the salespro results that are recalculated as a set.
			db.Delete("u_ordersalespro", new { code = code });
			db.Delete("u_ordersalesact", new { code = code });
			db.Delete("u_ordersalesactsub", new { code = code });
		}
		//插入明细

		public void insertOrderSub(DbBase db, object data)
        {
			db.Insert("u_ordersub", data);
		}		public void insertOrderSubext(DbBase db, object data)
        {
			db.Insert("u_ordersubext", data);
		}

		//插入员工业绩

		public void insertOrderEmp(DbBase db, object data)
        {
			db.Insert("u_orderemp", data);
		}
		public void insertOrderEmpext(DbBase db, object data)
        {
			db.Insert("u_orderempext", data);
		}

			//成交方式汇总
		public int insertOrderSalesPro(DbBase db, object values)
        {
            // The Insert result is handed back unchanged.
            return db.Insert("u_ordersalespro", values);
		}
		//满赠方案汇总

		public int insertOrderSalesAct(DbBase db, object values)
        {
            return db.Insert("u_ordersalesact", values);
		}
		//满赠赠品

		public int insertOrderSalesActsub(DbBase db, object values)
        {
            return db.Insert("u_ordersalesactsub", values);
		}

		public int insertOrderSalesProext(DbBase db, object values)
        {
            return db.Insert("u_ordersalesproext", values);
		}
		public int insertOrderSalesActext(DbBase db, object values)
        {
            return db.Insert("u_ordersalesactext", values);
		}
		public int insertOrderSalesActsubext(DbBase db, object values)
        {
            return db.Insert("u_ordersalesactsubext", values);
		}

		//更新合计
		public void editSums(DbBase db, object p, string id)
        {
			// Writes the column object p onto the u_order header with this id; p usually carries
			// totals read by getSubSummany.
			db.Update("u_order", p, new { id = id });
		}
			public void editSumsext(DbBase db, object p, string id)
        {
			db.Update("u_orderext", p, new { id = id });
		}
		//获取明细合计

		public DbObject getSubSummany(DbBase db, string id)
        {
			// Header totals from the order lines: quantity, and quantity times each price field
			// (purchase, tag, cost, sale), plus the sum of t_sums. With no lines every SUM is
			// NULL, not 0.
			var strSql = @"SELECT SUM(nums) AS znums,SUM(nums*j_price) AS jpsums, 
	SUM(nums*x_price) AS xpsums,SUM(nums*j_cost) AS jcsums,
	SUM(nums*s_price) AS spsums,sum(t_sums) as zt_sums
FROM dbo.u_ordersub WHERE code=@id";

			return db.QueryItem(strSql, new { id = id });
		}				public DbObject getSubSummanyext(DbBase db, string id)
        {
			var strSql = @"SELECT SUM(nums) AS znums,SUM(nums*j_price) AS jpsums, 
	SUM(nums*x_price) AS xpsums,SUM(nums*j_cost) AS jcsums,
	SUM(nums*s_price) AS spsums,sum(t_sums) as zt_sums
FROM dbo.u_ordersubext WHERE code=@id";

			return db.QueryItem(strSql, new { id = id });
		}//插入付款方式

		public void insertSkfs(DbBase db, object p)
        {
			// Adds one payment row to u_orderskfs; clearSkfs removes all of an order's payment
			// rows before they are written again.
			db.Insert("u_orderskfs", p);
		}
		public void insertSkfsext(DbBase db, object p)
        {
			db.Insert("u_orderskfsext", p);
		}
		//判断是否允许生单-商场用

		public DbArray QueryExistsOrder(DbBase db, string order_id)
        {
			// Lists retail sales already created from this order, so the caller can refuse to
			// create another.
			string strsql = "select a.id,a.code from u_retail a where a.order_id=@cz_id";
			return db.Query(strsql, new { cz_id = order_id});
		}
		//计算付款金额

		public void calcSums(DbBase db, string id, decimal spsums, decimal fcalcsums,bool p1009038)
        {
			// The amounts passed in are not used here. The two stored procedures recalculate the
			// order's settlement and accounting totals, in this order, with the p1009038 flag
			// passed to the first.
			db.Execute("proc_calc_orderfcalcsums @id,@p1009038", new { id = id, p1009038 = p1009038 });
			db.Execute("proc_calc_orderfaccsums @id", new { id = id });
		}		public void calcSumsext(DbBase db, string id, decimal spsums, decimal fcalcsums)
        {
			// Spreads the order's settlement total over the ext lines in proportion to each line's
			// nums*s_price, so spsums must be nonzero. Each share is cast to two decimals. The
			// line with the highest id among those with a nonzero s_price then gets whatever makes
			// the total exact. Example: 100 over three lines of 100 each gives 33.33 three times;
			// the last line becomes 100 - 66.66 = 33.34. Unit price is then amount divided by
			// quantity, skipping lines with zero or NULL quantity.
			string strSql = @"--处理明细实销金额
WITH sub AS 
(
	SELECT id,CAST((nums*s_price) / @spsums * @fcalcsums AS NUMERIC(18,2))  AS s_sums
	FROM dbo.u_ordersubext
	WHERE code=@code
)
UPDATE aa
SET aa.fcalcsums = cc.s_sums
FROM u_ordersubext aa,sub cc
WHERE aa.id=cc.id;

--处理差异
DECLARE @id VARCHAR(100),@sums NUMERIC(18,2);
SELECT @id = MAX(id) FROM dbo.u_ordersubext WHERE code=@code and isnull(s_price,0)<>0;
UPDATE u_ordersubext SET fcalcsums= @fcalcsums - (SELECT ISNULL(SUM(fcalcsums),0) 
        FROM dbo.u_ordersubext WHERE code=@code AND id<>@id)
WHERE id=@id;

UPDATE u_ordersubext
SET fcalcprice=fcalcsums / nums
WHERE code = @code AND isnull(nums,0)<>0;
";
			db.Execute(strSql, new { code = id, spsums = spsums, fcalcsums = fcalcsums });
		}
		//刷新fcalcprice

		public void Refreshfcalcprice(DbBase db, string id)
        {
            // Resets settlement price and amount to the sale price on every line except states -3,
            // then writes the sum of all line amounts back to the header.
            var strSql = @"
UPDATE a
SET a.fcalcprice=a.s_price,a.fcalcsums=a.s_price*a.nums
FROM u_ordersub a
WHERE a.code=@code and a.states<>-3;
";
            // The source is one aggregate row even when the order has no lines, so an existing
            // header is always matched; with no lines its fcalcsums becomes NULL.
            strSql += @"
MERGE INTO u_order AS aa
USING
(
	SELECT @code as code,SUM(a.fcalcsums) AS fcalcsums
	FROM u_ordersub a
	WHERE a.code = @code
) AS bb ON aa.id = bb.code
WHEN MATCHED THEN UPDATE SET aa.fcalcsums=bb.fcalcsums;
";
            db.Execute(strSql, new { code = id });
		}
		//获取Order

		public DbObject GetOrder(DbBase db, string id)
        {
            // fcalc_discount is settlement total over tag-price total, to six decimals, and 0 when
            // the tag total is NULL or 0. Example: 800 over 1000 gives 0.800000.
            var strsql = @"
SELECT a.*,CAST(CASE WHEN ISNULL(xpsums, 0) = 0 THEN 0 ELSE fcalcsums / xpsums END AS NUMERIC(18, 6)) AS fcalc_discount
FROM dbo.u_order AS a
WHERE a.id = @id";
			return db.QueryItem(strsql, new {id = id});
		}		public DbObject GetOrderext(DbBase db, string id)
        {
			var strsql = @"select a.*
FROM dbo.u_orderext a
WHERE a.id=@id";
			return db.QueryItem(strsql, new { id = id });
		}		public DbArray getordersalesact_ticket(DbFactory db, string order_id)
        {
            // Returns only coupon rows whose promotion still exists in u_ordersalesact for the
            // same order, so coupons left from a removed promotion are skipped.
            var strsql = @"select a.* 
from u_ordersalesact_ticket a
where a.code=@order_id
AND EXISTS(SELECT 1 FROM u_ordersalesact aa WHERE aa.code=@order_id AND a.salesact_id=aa.salesact_id)
";
            return db.Query(strsql, new { order_id = order_id });
		}

		public void add(DbBase db, object data)
        {
			// Inserts the retail-sale header built by the caller; lines, styles, payments,
			// employees and promotions follow through the AddRetail methods.
			db.Insert("u_retail", data);
		}

		public void edit_status(DbBase db, object data,object where)
        {
			db.Update("u_retail", data,where);
		}
		public DbArray GetOrderSub(DbBase db, string id)
        {
			// Lines come back with style, colour and size from b_clothing. Because of the INNER
			// JOIN, a line whose clothing_id has no b_clothing row is left out. The per-line
			// fcalc_discount is fcalcsums over x_price*nums, and 0 when that product is 0.
			// Example: 2 units at tag 100 settled at 150 give 0.750000.
			string strSql = "SELECT a.states,a.boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price," +
				"a.discount,a.s_price,a.fcalcprice,a.fssums,a.fcalcsums,a.back,a.vipcentum,a.vipdiscount,a.vips_price," +
				"a.salex_price,a.salediscount,a.sales_price,a.comment,a.cr_name,a.cr_date,b.styleid," +
                "a.emp_id,a.t_dis,a.t_price,a.t_sums,a.sc_discount,a.sc_price,a.sc_sums,a.cx_discount,a.cx_price,a.cx_sums,\r\n    "+
                "a.acc_price,a.acc_sums,a.by_novip_birthdis,a.id,a.by_stock_out,"+
                "CAST(CASE WHEN (ISNULL(a.x_price, 0) * ISNULL(a.nums, 0)) = 0 THEN 0 ELSE (a.fcalcsums / (ISNULL(a.x_price, 0) * ISNULL(a.nums, 0))) END AS NUMERIC(18, 6)) AS fcalc_discount\r\n" +
				"FROM dbo.u_ordersub a " +
				"INNER JOIN dbo.b_clothing b ON " +
				"a.clothing_id=b.id\r\n" +
				"WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}		public DbArray GetOrderSubext(DbBase db, string id)
        {
			// The ext read returns a shorter column set than GetOrderSub: there are no sc_, cx_,
			// acc_ or stock-out fields and no fcalc_discount.
			string strSql = @"SELECT a.states,a.boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,
	a.discount,a.s_price,a.fcalcprice,a.fssums,a.fcalcsums,a.back,a.vipcentum,a.vipdiscount,a.vips_price,
	a.salex_price,a.salediscount,a.sales_price,a.comment,a.cr_name,a.cr_date,b.styleid,
    a.emp_id,a.t_dis,a.t_price,a.t_sums
FROM dbo.u_ordersubext a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}



		

        public void AddRetailSub(DbBase db, object data_sub)
        {
			db.Insert("u_retailsub", data_sub);
        }

        public DbArray GetRetailStyle(DbBase db, string id)
        {
			// Builds one row per style from the retail lines. boxid numbers the styles in styleid
			// order. nums is summed, and the price, discount, comment and style_code fields take
			// the MAX over that style's lines. When lines of one style carry different prices, the
			// row therefore shows the highest one.
			string strSql = @"SELECT ROW_NUMBER()OVER(ORDER BY c.styleid) AS boxid,
    MAX(a.style_code) AS id, b.style_id, SUM(a.nums) AS nums,
    MAX(a.j_cost) AS j_cost, MAX(a.j_price) AS j_price, MAX(a.x_price) AS x_price,
    MAX(a.discount) AS discount, MAX(a.s_price) AS s_price, MAX(a.comment) AS comment
FROM u_retailsub a
INNER JOIN dbo.b_clothing b ON b.id = a.clothing_id
INNER JOIN dbo.b_style c ON b.style_id = c.id
WHERE a.clothing_id = b.id AND a.code = @id
GROUP BY b.style_id, c.styleid";
			return db.Query(strSql, new { id = id });
        }

        public void AddRetailStyle(DbBase db, object data_style)
        {
			db.Insert("u_retailstyle", data_style);
        }

        public DbObject GetRetailSummany(DbBase db, string id)
        {
			// Retail header totals from u_retailsub, in the same shape as getSubSummany.
			return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
    sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums,
    sum(t_sums) as zt_sums
from u_retailsub where code=@id
             ", new { id = id });
        }

        public DbArray getordersub(DbFactory db, string order_id)
        {
			// Only lines with a positive quantity, highest discount first.
			string strSql = "select * from u_ordersub where code=@order_id and nums>0 order by discount DESC";
			return db.Query(strSql, new { order_id = order_id });
        }

        public DbObject getordersubsums(DbFactory db, string order_id)
        {
			// Total sale value of positive-quantity lines; ISNULL makes it 0 rather than NULL when
			// none exist.
			string strSql = @"
select isnull(sum(a.nums*a.s_price),0) as sums
from u_ordersub a 
where a.code=@order_id and nums>0 ";
			return db.Single(strSql, new { order_id = order_id });
        }

        public DbArray getordersubsums2(DbFactory db, string order_id)
        {
			// Per-line sale value for positive-quantity lines not in states -1, lowest discount
			// first, so a caller working down the list reaches the deepest-discounted lines first.
			string strSql = @"
select a.id,a.nums,isnull(a.nums*a.s_price,0) as sums
from u_ordersub a 
where a.code=@order_id and nums>0 and a.states<>-1 order by A.discount ASC";
			return db.Query(strSql, new { order_id = order_id });
        }

        public DbArray getordersubsums3(DbFactory db, string order_id)
        {
			// Same as getordersubsums2 but keeps lines with zero or negative quantity.
			string strSql = @"
select a.id,a.nums,isnull(a.nums*a.s_price,0) as sums
from u_ordersub a 
where a.code=@order_id and a.states<>-1
order by A.discount ASC";
			return db.Query(strSql, new { order_id = order_id });
        }

        public DbObject getordersubback(DbFactory db, string order_id)
        {
			// Total sale value of lines whose states is below zero; 0 when there are none.
			string strSql = @"
select isnull(sum(a.nums*a.s_price),0) as sums
from u_ordersub a 
where a.code=@order_id and a.states<0 ";
			return db.Single(strSql, new { order_id = order_id });
        }

        public DbObject SelDepot(DbFactory db, string depot_id)
        {
			string strSql = "select * from b_depot where id=@depot_id";
			return db.QueryItem(strSql, new { depot_id = depot_id });
        }

        public DbArray getordersubs(DbFactory db, string order_id)
        {
			// Minimal line fields in boxid order, for callers that recompute prices line by line
			// and write back with EditOrderSub.
			string strSql = "select id,states,nums,s_price,x_price,discount from u_ordersub where code = @order_id order by boxid asc";
			return db.Query(strSql, new { order_id = order_id });
        }

        public int EditOrder(DbFactory db, object data, object where)
        {
			return db.Update("dbo.u_order", data, where);
        }

        public int EditOrderSub(DbFactory db, object data, object where)
        {
			return db.Update("dbo.u_ordersub", data, where);
        }

        public void updateOrder(DbBase db,object data,string id)
        {
            db.Update("u_order", data, new { id = id });
        }
        public void UpdateSummany(DbBase db, object data, string code)
        {
			db.Update("u_retail", data, new { id = code });
        }

        public DbArray GetRetailSkfs(DbBase db, string id)
        {
            // Despite the name, this reads the order's payment rows from u_orderskfs, including
            // the deposit link cz_id and the byfacc flag that the ext version lacks.
            string strSql = "SELECT id,code,skfs_id,sums,comment,cr_name,cr_date,byfcalc,a.card_sums,\r\n    a.card_way,a.bycard,a.card_balance,a.byfacc,a.cz_id\r\n" +
				"FROM dbo.u_orderskfs a " +
				"WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}
		public DbArray GetRetailSkfsext(DbBase db, string id)
        {
            string strSql = "SELECT id,code,skfs_id,sums,comment,cr_name,cr_date,byfcalc,a.card_sums,a.card_way,a.bycard,a.card_balance" +
				"\r\nFROM dbo.u_orderskfsext a " +
				"WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}

        public DbArray GetRetailSkfs2(DbBase db, string id)
        {
            // Reads payments already stored on a retail sale in u_retailskfs.
            string strSql = "SELECT id,code,skfs_id,sums,comment,cr_name,cr_date,byfcalc,a.card_sums,a.card_way,a.bycard,a.card_balance " +
                "FROM dbo.u_retailskfs a " +
                "WHERE a.code=@id";
            return db.Query(strSql, new { id = id });
        }

        public void AddRetailSkfs(DbBase db, object data_skfs)
        {
			db.Insert("u_retailskfs", data_skfs);
        }
        
        public DbArray getOrderDjUse(DbBase db, string id)
        {
			return db.Query("select * from u_orderdjuse where code = @id", new { id = id });
        }

        public DbArray GetRetailEmp(DbBase db, string id)
        {
            // Reads the order's employee performance rows, which addOrderEmp rebuilds from the
            // lines.
            string strSql = "SELECT id,code,a.emp_id,a.sums,a.comment,a.cr_name,a.cr_date\r\n" +
				"FROM dbo.u_orderemp a\r\n" +
				"WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}		public DbArray GetRetailEmpext(DbBase db, string id)
        {
            string strSql = "SELECT id,code,a.emp_id,a.sums,a.comment,a.cr_name,a.cr_date\r\n" +
				"FROM dbo.u_orderempext a\r\n" +
				"WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}


		/// <summary>
		/// Runs only when the retail sale has a nonzero payment of method '2009'. It then records
		/// each payment row whose cz_id points at a u_retaildj deposit as usage against that
		/// deposit (d_type 1, su_sums = payment amount). That usage is what later reduces the
		/// balance in GetRetaildjVipInfo and getRetaildjSub.
		/// </summary>
		public void addRetaildjSkfs(DbBase db,string retail_id)
        {
			if(db.ExistsSql("select id from u_retailskfs where code = @retail_id and skfs_id = '2009' and isnull(sums,0) <>0", new { retail_id = retail_id }))
            {
				string strSql = @"INSERT INTO u_retaildjsub(id,code,d_type,bill_code,bill_date,su_sums,cr_name,cr_date)
SELECT dbo.func_newid(),t1.id,1,a.code,a.set_date,b.sums,a.cr_name,GETDATE()
FROM u_retail a,dbo.u_retailskfs b,dbo.u_retaildj t1
WHERE a.id = b.code AND a.id = @retail_id 
	AND b.cz_id > 0 AND b.cz_id =t1.id;";

				db.Execute(strSql, new { retail_id = retail_id });
			}
        }


        public void AddRetailEmp(DbBase db, object data_emp)
        {
			db.Insert("u_retailemp", data_emp);
        }

		/// <summary>
		///补充员工信息
		/// </summary>
		/// <param name="db"></param>
		/// <param name="code"></param>
		public void addOrderEmp(DbBase db, string code)
        {
			string strSql = @"DELETE FROM dbo.u_orderemp WHERE code = @code;
INSERT INTO u_orderemp(id,code,emp_id,sums)
SELECT dbo.func_newid(),@code,emp_id,SUM(s_price*nums)
FROM dbo.u_ordersub 
WHERE ISNULL(emp_id,'')<>'' AND code = @code
GROUP BY emp_id;";
			db.Execute(strSql, new { code = code });
		}
		/// <summary>
		/// 删除员工业绩
		/// </summary>
		/// <param name="db"></param>
		/// <param name="p"></param>
		public void delOrderEmp(DbBase db, object p)
        {
			// Deletes employee rows matching any caller-built filter object, not only by order
			// code.
			db.Delete("u_orderemp", p);
		}

        public DbObject getParams(DbBase db)
        {
            // Reads the system parameter with code '1009'.
            string strsql = "SELECT params_value FROM dbo.s_sysparams where code='1009'";

            return db.QueryItem(strsql,new { });
        }

		public DbObject getFcalcSums(DbBase db, string id)
        {
			// Sums the order's payment rows flagged byfcalc=1; NULL when there are none.
			string strsql = @"SELECT SUM(sums) AS fcalcsums FROM dbo.u_orderskfs WHERE code=@code AND byfcalc=1";
			return db.QueryItem(strsql, new { code = id });
		}		public void editempSums(DbBase db, object p1, object p2)
        {
			db.Update("u_orderemp", p1, p2);
		}

		public int getClothingStock(DbBase db, object p)
        {
			// The object p must carry depot_id and clothing_id; the result is the k_num stock
			// figure for that depot and SKU.
			string strsql = @"SELECT k_num FROM b_stock (nolock)a WHERE a.depot_id=@depot_id AND a.clothing_id=@clothing_id;";
			var rows = db.QueryItem(strsql, p);
			return rows.GetInt32("k_num");
		}


		public void check_setdate(DbBase db, string id)
        {
			// Compares calendar dates only, so a sale dated today passes and any later date
			// throws.
			if(db.ExistsSql("SELECT top 1 1 FROM u_order where id = @id AND cast(set_date as date) > cast(GETDATE() as date)", new { id = id }))
            {
				throw new ResultException("销售日期大于当前时间，不允许审核！");
            }
		}

		public void check_balance(DbBase db, string id,decimal balance)
        {
			// Passes only when the vip_account of the order's member holds at least the requested
			// balance. A missing order, order member or account row, or a NULL balance, returns no
			// row and so throws.
			string strSql = @"WITH sub AS
(
SELECT a.vipuser_id FROM dbo.u_order a
WHERE a.id=@id
)
SELECT top 1 1 FROM dbo.vip_account a
INNER JOIN sub ON a.vipuser_id=sub.vipuser_id 
WHERE ISNULL(balance,NULL)>=@balance
";
			if (!db.ExistsSql(strSql, new { id = id, balance = balance }))
            {
				throw new ResultException("使用储值不能大于储值余额！");
            }
        }

		public void check_waysums(DbBase db, string id,decimal waysums)
        {
			// Same check as check_balance, against the gift balance waysums.
			string strSql = @"WITH sub AS
(
SELECT a.vipuser_id FROM dbo.u_order a
WHERE a.id=@id
)
SELECT top 1 1 FROM dbo.vip_account a
INNER JOIN sub b ON a.vipuser_id=b.vipuser_id 
WHERE ISNULL(waysums,NULL)>=@waysums
";
			if (!db.ExistsSql(strSql, new { id = id, waysums = waysums }))
            {
				throw new ResultException("使用赠送不能大于赠送余额");
			}
        }


		public DbArray GetRetailPromote(DbBase db, string id)
        {
			// Reads the order's promotion results from u_ordersalesact, to be copied onto the
			// retail sale through AddRetailPromote.
			string strSql = "SELECT id,code,salespro_id,salesact_id,cxsums,givenums,ticket_id,centum,[balance],selltype,m_sums\r\n" +
				"FROM dbo.u_ordersalesact "+
				"WHERE code = @id";
			return db.Query(strSql, new { id = id });
		}	
		public DbArray GetRetailPromoteext(DbBase db, string id)
        {
			string strSql = "SELECT id,code,salespro_id,salesact_id,cxsums,givenums,ticket_id,centum\r\n" +
				"FROM dbo.u_ordersalesactext "+
				"WHERE code = @id";
			return db.Query(strSql, new { id = id });
		}
		public void AddRetailPromote(DbBase db, object data_promote)
        {
			db.Insert("u_retailsalesact", data_promote);
        }
		public DbArray GetRetailPromoteSub(DbBase db, string id)
        {
			string strSql = "SELECT id,code,salesact_id,clothing_id,nums,x_price,discount,s_price,spsums,cxdis,cxs_price,cxsums,boxid\r\n" +
				"FROM dbo.u_ordersalesactsub " +
				"WHERE code=@id";
			return db.Query(strSql, new { id = id });
		}		public DbArray GetRetailPromoteSubext(DbBase db, string id)
        {
			string strSql = "SELECT id,code,salesact_id,clothing_id,nums,x_price,discount,s_price,spsums,cxdis,cxs_price,cxsums,boxid\r\n" +
				"FROM dbo.u_ordersalesactsubext " +
				"WHERE code=@id";
			return db.Query(strSql, new { id = id });
		}

		//更新明细折扣为促销前的折扣
		public void refreshX_Price(DbBase db, string code)
        {
			// Puts every states=0 line back to tag price at discount 1. The sale, settlement and
			// sc_ fields all become x_price or nums*x_price, so promotions can be recalculated
			// from list price. Lines in any other state keep their prices.
			string strSql = @"update u_ordersub 
set discount=1,
    s_price = x_price,
    fcalcprice = x_price,
    fcalcsums = nums*x_price,
    sc_discount = 1,
    sc_price = x_price,
    sc_sums = nums * x_price
 where code = @code and states=0;";

			db.Execute(strSql, new { code = code });
        }

        public void AddRetailPromoteSub(DbBase db, object data_promotesub)
        {
			db.Insert("u_retailsalesactsub", data_promotesub);
        }

        public DbArray GetRetailPromotePro(DbBase db, string id)
        {
			// Joins u_salespro only to add its zs_sales flag; the LEFT JOIN keeps result rows
			// whose scheme row no longer exists.
			string strSql = "SELECT a.id,a.code,a.salespro_id,a.znums,a.spsums,a.cxsums,a.yhsums,a.sc_scale,a.pricetype,\r\n" +
				"	b.zs_sales\r\n"+
				"FROM dbo.u_ordersalespro a\r\n" +
				"LEFT JOIN dbo.u_salespro b ON a.salespro_id = b.id\r\n" +
				"WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}		public DbArray GetRetailPromoteProext(DbBase db, string id)
        {
			string strSql = @"SELECT id,code,salespro_id,znums,spsums,cxsums,yhsums,sc_scale,pricetype 
FROM dbo.u_ordersalesproext
WHERE code=@id";
			return db.Query(strSql, new { id = id });
		}

        public void AddRetailPromotePro(DbBase db, object data_promotepro)
        {
			db.Insert("u_retailsalespro", data_promotepro);
        }

        public DbArray getRetailSub(DbBase db, string id)
        {
			// Retail lines with employee, style, colour, size and image names, sorted by style,
			// colour and then the size's showorder so sizes appear in their set order.
			string strSql = @"select a.*,a.emp_id,d.name AS emp_name,
	b.clothingid,c.styleid,c.s_name AS s_name,e.colorname AS colorname,
	b.sizeid,ISNULL(c1.image_url,c.image_url) AS image_url
FROM u_retailsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id 
LEFT JOIN dbo.b_style c ON b.style_id = c.id
LEFT JOIN dbo.b_employe d ON a.emp_id = d.id 
LEFT JOIN dbo.b_color e ON b.color_id = e.id 
LEFT JOIN b_size f ON b.size_id = f.id
LEFT JOIN dbo.b_stylesubc c1 ON c1.style_id=b.style_id AND b.color_id = c1.color_id
WHERE a.code = @id
ORDER BY b.styleid,b.colorid,f.showorder";

			return db.Query(strSql, new { id = id });
		}

		public DbArray GetRetailEmp2(DbBase db, string id)
        {
			string strSql = "SELECT id,code,a.emp_id,a.sums,a.comment,a.cr_name,a.cr_date\r\n" +
				"FROM dbo.u_retailemp a\r\n" +
				"WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}

		public DbObject getRetail(DbBase db, string id)
        {
			// The retail header plus the member's vipcode; with no member linked, vip_code is
			// NULL.
			string strSql = @"select a.*,b.vipcode as vip_code
FROM u_retail a
LEFT JOIN dbo.vip_user b ON a.vipuser_id = b.id 
where a.id = @id";

			return db.QueryItem(strSql, new { id = id });
		}

        public void checkout(DbBase db, string id)
        {
			// Blocks a whole-sale return in two checks. The first looks for any order made against
			// this sale (cz_id) that has a returned line, meaning a partial return. The second
			// looks for a retail sale against it flagged back=1, meaning a full return already
			// done. The partial-return check runs first, so its message wins when both apply.
			if (db.ExistsSql(@"SELECT TOP 1 1 FROM dbo.u_order a
INNER JOIN dbo.u_ordersub b ON a.id=b.code
WHERE a.cz_id=@id AND b.back=1", new { id = id }))
            {
				throw new ResultException("该销售单已部分退货！");
			}

			if (db.ExistsSql(@"SELECT * FROM dbo.u_retail a
WHERE a.cz_id=@id AND a.back=1", new { id = id }))
            {
				throw new ResultException("该销售单已整单退货！");
			}
		}

		public DbObject getRetail3(DbBase db, string id)
        {
			// Builds the header of a full return from a retail sale. It has depot and member
			// labels, a generated comment carrying the sale's code, and znums2 and fcalcsums2
			// holding the quantity and amount negated.
			string strSql = @"SELECT a.id,a.code,b.depotid + ' ' + b.s_name AS depot_name,c.vipcode +' '+ c.name  AS vip_code,
	'销售单【'+a.code+'】整单退货' AS comment,a.set_date,
	a.znums AS znums,a.spsums,a.fcalcsums,
    -1 * a.znums as znums2,
    -1 * a.fcalcsums as fcalcsums2,
    a.vipuser_id
FROM dbo.u_retail a
LEFT JOIN dbo.b_depot b ON a.depot_id = b.id
LEFT JOIN dbo.vip_user c ON a.vipuser_id=c.id
WHERE a.id = @id";

			return db.QueryItem(strSql, new { id = id });
		}

        public object getRetailSub3(DbBase db, string id)
        {
			// Returns the sale's lines for a return screen: selection starts false, and the points
			// and coupon discount fields come back negated. The style row is matched on both
			// style_code and code, so only this sale's u_retailstyle row supplies states.
			string strSql = @"SELECT cast(0 as bit) as selection,a.emp_id,d.name AS emp_name,
    a.clothing_id,b.style_id,b.color_id,b.size_id,
	b.clothingid,c.styleid,c.s_name AS s_name,e.colorname AS colorname,
	b.sizeid,ISNULL(c1.image_url,c.image_url) AS image_url,
	a.x_price,a.discount,a.s_price,a.nums,a.nums*a.s_price AS spsums,
    a.fcalcprice,a.fcalcsums,a.emp_id,d.name AS emp_name,
    c2.states,a.t_dis,a.t_price,a.t_sums,a.sc_discount,a.sc_price,a.sc_sums,
    a.j_cost,a.j_price,a.acc_price,a.acc_sums,-1 * a.vipcentum AS vipcentum,
    -1 * a.centum_yh AS centum_yh,-1 * a.ticket_yh AS ticket_yh,-1 * a.dk_centum AS dk_centum
FROM u_retailsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id = b.id 
LEFT JOIN dbo.b_style c ON b.style_id = c.id
LEFT JOIN dbo.b_employe d ON a.emp_id = d.id 
LEFT JOIN dbo.b_color e ON b.color_id = e.id 
LEFT JOIN b_size f ON b.size_id = f.id
LEFT JOIN dbo.b_stylesubc c1 ON c1.style_id=b.style_id AND b.color_id = c1.color_id
LEFT JOIN dbo.u_retailstyle c2 ON a.style_code=c2.id AND c2.code=a.code
WHERE a.code = @id
ORDER BY b.styleid,b.colorid,f.showorder";

			return db.Query(strSql, new { id = id });
		}

        public DbObject getTicket(DbBase db, string ticket_code)
        {
            // Matches the code against the coupon's numeric id (as text), its ticket_code or its
            // ticket_box. It keeps only coupons whose begdate to enddate range contains today's
            // date, passed as a yyyy-MM-dd string. An empty comment is shown as a fixed
            // placeholder.
            return db.QueryItem(@"SELECT b.*,a.name AS ticket_name,
    case when isnull(a.comment ,'')='' then '无' else a.comment end as comment
FROM dbo.vip_ticket a,dbo.vip_ticketsub b
WHERE a.id = b.code AND (CONVERT(varchar(50),b.id) = @ticket_code OR b.ticket_code = @ticket_code OR b.ticket_box = @ticket_code)
    and @getdate between b.begdate and b.enddate;", new
            {
                ticket_code = ticket_code,
                getdate = DateTime.Now.ToString("yyyy-MM-dd")
            });
        }

        public void addTicket(DbBase db, object data)
        {
            db.Insert("u_orderticket", data);
        }

        public DbArray getOrderTicket(DbBase db, string order_id)
        {
            return db.Query(@"select a.*,c.dtype 
FROM u_orderticket a
LEFT JOIN dbo.vip_ticketsub b ON a.ticket_id = b.id 
LEFT JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
where a.code = @order_id", new { order_id = order_id });
        }

        public void addRetailTick(DbBase db, object data)
        {
            db.Insert("u_retailticket", data);
        }

        public void clearSkfs(DbBase db, string id)
        {
            // Removes all payment rows of an order before a new set is written.
            db.Delete("u_orderskfs", new { code = id });
        }

        public bool existsRetail(DbBase db, string id)
        {
            string sql = @"select id from u_retail(nolock) where order_id = @id";
            return db.ExistsSql(sql, new { id = id });

        }

        public DbObject getOrderFooter(DbFactory db, string id)
        {
            // Totals from the ext lines; refreshOrderFooter writes them onto the ext header.
            string strsql = @"SELECT SUM(nums) AS znums,
	SUM(j_cost*nums) AS jcsums,SUM(j_price*nums) AS jpsums,
	SUM(x_price*nums) AS xpsums,SUM(s_price*nums) AS spsums,
	SUM(fcalcsums) AS fcalcsums
FROM dbo.u_ordersubext
WHERE code = @id;";

            return db.QueryItem(strsql, new { id = id });
        }

        public void refreshOrderFooter(DbFactory db,string id, object data)
        {
            db.Update("u_orderext", data, new { id = id });
        }

        public void orderextToorder(DbBase db,string id)
        {
            // Copies the ext header, its lines, payments and employee rows into the main tables
            // using insert-only MERGEs. Rows that already exist there are left unchanged and are
            // not updated. Header and employee rows match on id and lines on code plus id.
            // Payments match on code plus skfs_id, so an order that already has a payment of a
            // given method keeps its own. Columns not listed, such as the sc_ and acc_ line
            // fields, take their table defaults. The ext rows themselves are not removed.
            string strsql = @"
merge into u_order as t
using(select * from u_orderext where id=@id) as s
on(t.id=s.id)
when not matched then insert(
[id]
      ,[states]
      ,[code]
      ,[bill]
      ,[selltype]
      ,[d_type]
      ,[depot_id]
      ,[vipuser_id]
      ,[set_date]
      ,[znums]
      ,[spsums]
      ,[xpsums]
      ,[jcsums]
      ,[jpsums]
      ,[ssums]
      ,[fcalcsums]
      ,[cxsums]
      ,[xjprice]
      ,[zlsums]
      ,[xssums]
      ,[yhsums]
      ,[crdate]
      ,[retail_class]
      ,[retail_weather]
      ,[retail_temperature]
      ,[retail_receipt]
      ,[retail_card]
      ,[comment]
      ,[chk_sure]
      ,[chk_date]
      ,[chk_user]
      ,[chk_name]
      ,[chk_comment]
      ,[sure]
      ,[sure_date]
      ,[sure_user]
      ,[sure_name]
      ,[sure_comment]
      ,[cr_date]
      ,[cr_name]
      ,[cr_user]
      ,[update_name]
      ,[update_date]
      ,[byref]
      ,[cz_id]
      ,[wipeSums]
      ,[vip_balance]
      ,[vip_waysums]
      ,[cz_code]
      ,[wms_states]
      ,[viptype_id]
      ,[salestype]
      ,[zt_sums]
      ,[use_balance]
      ,[use_waysums]
      ,[use_centum]
      ,[setdepot_id])
values(s.[id]
      ,s.[states]
      ,s.[code]
      ,s.[bill]
      ,s.[selltype]
      ,s.[d_type]
      ,s.[depot_id]
      ,s.[vipuser_id]
      ,s.[set_date]
      ,s.[znums]
      ,s.[spsums]
      ,s.[xpsums]
      ,s.[jcsums]
      ,s.[jpsums]
      ,s.[ssums]
      ,s.[fcalcsums]
      ,s.[cxsums]
      ,s.[xjprice]
      ,s.[zlsums]
      ,s.[xssums]
      ,s.[yhsums]
      ,s.[crdate]
      ,s.[retail_class]
      ,s.[retail_weather]
      ,s.[retail_temperature]
      ,s.[retail_receipt]
      ,s.[retail_card]
      ,s.[comment]
      ,s.[chk_sure]
      ,s.[chk_date]
      ,s.[chk_user]
      ,s.[chk_name]
      ,s.[chk_comment]
      ,s.[sure]
      ,s.[sure_date]
      ,s.[sure_user]
      ,s.[sure_name]
      ,s.[sure_comment]
      ,s.[cr_date]
      ,s.[cr_name]
      ,s.[cr_user]
      ,s.[update_name]
      ,s.[update_date]
      ,s.[byref]
      ,s.[cz_id]
      ,s.[wipeSums]
      ,s.[vip_balance]
      ,s.[vip_waysums]
      ,s.[cz_code]
      ,s.[wms_states]
      ,s.[viptype_id]
      ,s.[salestype]
      ,s.[zt_sums]
      ,s.[use_balance]
      ,s.[use_waysums]
      ,s.[use_centum]
      ,s.[setdepot_id]);

merge into u_ordersub as t
using(select * from u_ordersubext where code=@id) as s
on(t.code=s.code and t.id=s.id)
when not matched then insert(
[id]
      ,[states]
      ,[code]
      ,[clothing_id]
      ,[style_id]
      ,[color_id]
      ,[nums]
      ,[j_cost]
      ,[j_price]
      ,[x_price]
      ,[discount]
      ,[s_price]
      ,[fcalcprice]
      ,[fssums]
      ,[fcalcsums]
      ,[back]
      ,[vipcentum]
      ,[vipdiscount]
      ,[vips_price]
      ,[salex_price]
      ,[salediscount]
      ,[sales_price]
      ,[comment]
      ,[cr_name]
      ,[cr_date]
      ,[emp_id]
      ,[t_dis]
      ,[t_price]
      ,[t_sums]
)
values(
s.[id]
      ,s.[states]
      ,s.[code]
      ,s.[clothing_id]
      ,s.[style_id]
      ,s.[color_id]
      ,s.[nums]
      ,s.[j_cost]
      ,s.[j_price]
      ,s.[x_price]
      ,s.[discount]
      ,s.[s_price]
      ,s.[fcalcprice]
      ,s.[fssums]
      ,s.[fcalcsums]
      ,s.[back]
      ,s.[vipcentum]
      ,s.[vipdiscount]
      ,s.[vips_price]
      ,s.[salex_price]
      ,s.[salediscount]
      ,s.[sales_price]
      ,s.[comment]
      ,s.[cr_name]
      ,s.[cr_date]
      ,s.[emp_id]
      ,s.[t_dis]
      ,s.[t_price]
      ,s.[t_sums]
);


merge into u_orderskfs as t
using(select * from u_orderskfsext where code=@id) as s
on(t.code=s.code and t.skfs_id=s.skfs_id)
when not matched then insert(
[id]
      ,[code]
      ,[skfs_id]
      ,[sums]
      ,[comment]
      ,[cr_name]
      ,[cr_date]
      ,[byfcalc]
      ,[card_sums]
      ,[card_way]
      ,[bycard]
      ,[card_balance]
)
values(
s.[id]
      ,s.[code]
      ,s.[skfs_id]
      ,s.[sums]
      ,s.[comment]
      ,s.[cr_name]
      ,s.[cr_date]
      ,s.[byfcalc]
      ,s.[card_sums]
      ,s.[card_way]
      ,s.[bycard]
      ,s.[card_balance]
);


merge into u_orderemp as t
using(select * from u_orderempext where code=@id) as s
on(t.id=s.id)
when not matched then insert(
[id]
      ,[code]
      ,[emp_id]
      ,[sums]
      ,[comment]
      ,[cr_name]
      ,[cr_date]
)
values(
s.[id]
      ,s.[code]
      ,s.[emp_id]
      ,s.[sums]
      ,s.[comment]
      ,s.[cr_name]
      ,s.[cr_date]
);
                

                ";

            db.Execute(strsql, new { id = id });

        }


        public DbObject getRetailSpSumsAndEmpSums(DbBase db, string id)
        {
            // s1 is the lines' sale total and s2 the employee total, read together so the caller
            // can check they agree.
            string strSql = @"select sum(s_price*nums) as s1,
    (select sum(sums) from u_orderemp where code = @id) as s2
from u_ordersub where code = @id;";
            return db.QueryItem(strSql, new { id = id });
        }

        public DbObject getRetailSpSumsAndEmpSums2(DbBase db, string id)
        {
            // For lines with negative quantity, s1 uses the settlement price instead of the sale
            // price. Example: a return of -1 sold at 100 and settled at 90 adds -90.
            string strSql = @"select sum(CASE WHEN nums<0 THEN fcalcprice ELSE s_price END *nums) as s1,
    (select sum(sums) from u_orderemp where code = @id) as s2
from u_ordersub where code = @id;";
            return db.QueryItem(strSql, new { id = id });
        }

        public DbObject getRetailFcalcAndEmpSums(DbBase db, string id)
        {
            // Same comparison as above, using settled line amounts for s1.
            string strSql = @"select sum(fcalcsums) as s1,
    (select sum(sums) from u_orderemp where code = @id) as s2
from u_ordersub where code = @id;";

            return db.QueryItem(strSql, new { id = id });
        }


        public bool existsEmpList(DbBase db,string id)
        {
            string strSql = @"select id from u_orderemp where code = @id";

            return db.ExistsSql(strSql, new { id = id });
        }

        public DbObject GetDptItem(DbFactory db, string depot_id)
        {
            // Returns the depot code only when both stock-share flags are set on the depot;
            // otherwise no row. string.Format has no arguments here, so the text is used as
            // written.
            var strSql = string.Format(@"
SELECT e.depotid
FROM B_DEPOT e 
WHERE e.id=@depot_id 
AND ISNULL(E.STOCK_SHARE_FLAG,0)=1
AND ISNULL(E.EC_NEXT_SET,0)=1
;");
            return db.QueryItem(strSql, new { depot_id = depot_id });
        }

        public DbArray GetStyItems(DbFactory db, string order_id)
        {
            // Lists styles of the order's stock-out lines (by_stock_out=1) whose style lacks
            // either stock-share flag, so those lines cannot be filled from shared stock.
            var strSql = string.Format(@"
SELECT distinct d.styleid
FROM 
(
	SELECT aa.clothing_id,SUM(aa.nums) AS nums
	FROM u_ordersub aa INNER JOIN u_order bb ON aa.code=bb.id
	WHERE bb.id=@order_id and isnull(aa.by_stock_out,0)=1
	GROUP BY aa.clothing_id
)a
LEFT JOIN B_CLOTHING c ON a.clothing_id=c.id
LEFT JOIN B_STYLE d ON c.style_id=d.id
WHERE ISNULL(d.STOCK_SHARE_FLAG,0)!=1
OR ISNULL(d.EC_NEXT_SET,0)!=1
;");

            return db.Query(strSql, new { order_id = order_id });
        }
		public DbObject GetLogisticItem(DbFactory db, string code)
        {
			// Reads the delivery address of the order's logistics row.
			var strSql = string.Format(@"
SELECT e.get_address
FROM u_logistics e 
WHERE e.code=@code 
;");
			return db.QueryItem(strSql, new { code = code });
		}

		public DbArray checkStockShare(DbFactory db, string id)
        {
			// Finds SKUs on the order that shared stock cannot cover. #temp_order groups the lines
			// by depot, SKU and by_stock_out, for styles with both share flags set. #temp_stock
			// starts from b_stock_share. Stock held by active shared depots with no coordinates is
			// then subtracted, but only for SKUs on stock-out lines. A SKU with no share row
			// becomes negative. Example: share 10, no-coordinate depots 4, ordered 7 gives 6 < 7,
			// so it is listed. Lines not flagged stock-out are checked only when the order's own
			// depot has coordinates.
			var strSql = string.Format(@"

--订单信息
IF OBJECT_ID(N'tempdb.dbo.#temp_order') IS NOT NULL DROP TABLE #temp_order;
SELECT bb.depot_id,aa.clothing_id,cc.clothingid,aa.by_stock_out,SUM(aa.nums) AS nums into #temp_order
FROM u_ordersub aa INNER JOIN u_order bb ON aa.code=bb.id
INNER JOIN B_CLOTHING cc ON aa.clothing_id=cc.id
INNER JOIN B_STYLE dd ON cc.style_id=dd.id
WHERE bb.id=@id AND ISNULL(dd.STOCK_SHARE_FLAG,0)=1 AND ISNULL(dd.EC_NEXT_SET,0)=1
GROUP BY bb.depot_id,aa.clothing_id,cc.clothingid,aa.by_stock_out

--共享库存信息
IF OBJECT_ID(N'tempdb.dbo.#temp_stock') IS NOT NULL DROP TABLE #temp_stock;
SELECT aa.clothing_id,aa.p_num AS nums into #temp_stock
FROM b_stock_share aa INNER JOIN #temp_order bb ON aa.clothing_id=bb.clothing_id

--查询没有经纬度的店铺库存(线下共享库存需要排除此店铺库存的参与)
IF OBJECT_ID(N'tempdb.dbo.#temp_stock_no') IS NOT NULL DROP TABLE #temp_stock_no;
SELECT aa.clothing_id,aa.p_num AS nums into #temp_stock_no
FROM view_b_stock aa 
INNER JOIN B_DEPOT cc ON cc.id=aa.depot_id
INNER JOIN #temp_order bb ON aa.clothing_id=bb.clothing_id
where cc.states=1 and ISNULL(cc.EC_NEXT_SET,0)=1 AND ISNULL(cc.STOCK_SHARE_FLAG,0)=1
and ISNULL(cc.st_latitude,0)=0 and ISNULL(cc.st_longitude,0)=0
and isnull(bb.by_stock_out,0)=1

--合并共享库存
merge into #temp_stock as tt
using
(
	select a.clothing_id,sum(a.nums) as nums 
	from #temp_stock_no a
	group by a.clothing_id
)aa on(tt.clothing_id=aa.clothing_id)
when matched then update set tt.nums=isnull(tt.nums,0)-isnull(aa.nums,0)
when not matched then insert(clothing_id,nums)values(aa.clothing_id,-1*aa.nums);

--缺货的明细 需要排除没有经纬度的店铺库存
SELECT a.clothingid
FROM #temp_order a left join #temp_stock b ON a.clothing_id=b.clothing_id
WHERE ISNULL(b.nums,0)<ISNULL(a.nums,0)
AND isnull(A.by_stock_out,0)=1

union

--不是缺货的明细 如果本店铺没有经纬度则不需要判断
SELECT a.clothingid
FROM #temp_order a left join #temp_stock b ON a.clothing_id=b.clothing_id
LEFT JOIN b_depot c on a.depot_id=c.id
WHERE ISNULL(b.nums,0)<ISNULL(a.nums,0)
AND ISNULL(A.by_stock_out,0)=0
AND ISNULL(c.st_latitude,0)!=0 and ISNULL(c.st_longitude,0)!=0

");

			var codes = db.Query(strSql, new { id = id });

			return codes;
		}

		public DbObject GetVipCodeByOrder(DbFactory db, string bill_id)
		{
			return db.Single(@"SELECT a.vipuser_id
FROM dbo.u_orderext a
WHERE a.id =@bill_id", new { bill_id = bill_id });
		}

		public bool ChkeckBirthdayByNumBer(DbFactory db, string vipuser_id)
		{
			// Counts the member's confirmed, non-returned retail sales not flagged
			// by_novip_birthdis, dated within a month window. The window is built from the
			// birthday month placed in the current year. It returns true only when the member has
			// a card, an active member type, and a p1012 limit on that type above the count.
			// Example: with a limit of 2 and one such sale, the answer is true; with two sales,
			// false.
			return db.ExistsSql(@"DECLARE @CurrentTime DATETIME, @StartTime DATETIME, @EndTime DATETIME,@number INT;
SELECT @CurrentTime=dbo.func_IsLeapYear(a.st_birthday)
FROM vip_user a
WHERE a.id=@vipuser_id

SELECT @CurrentTime=dbo.func_IsLeapYear(CONVERT(VARCHAR(4),DATENAME(YEAR,GETDATE()))+'-'+CONVERT(VARCHAR(2),DATENAME(MONTH,@CurrentTime))+'-1')
SELECT @StartTime=DATEADD(ms, -1, DATEADD(mm, DATEDIFF(m, 0, @CurrentTime), 0));
SELECT @EndTime=DATEADD(ms, -3, DATEADD(mm, DATEDIFF(m, 0, @CurrentTime) + 1, 0));

SELECT @number=COUNT(1)
FROM dbo.u_retail a
LEFT JOIN dbo.vip_user b ON a.vipuser_id=b.id
WHERE a.vipuser_id=@vipuser_id AND a.sure > 0 AND a.sure_date BETWEEN @StartTime AND @EndTime
AND ISNULL(a.by_novip_birthdis,0)!=1 AND ISNULL(a.back,0)!=1;  --前端是否执行生日折扣 1为不执行，默认为执行

SELECT TOP 1 1
FROM dbo.vip_user a
INNER join dbo.vip_cardvip b ON a.vipcard_id=b.id
INNER JOIN dbo.vip_type c ON a.viptype_id=c.id
WHERE a.id = @vipuser_id AND c.p1012 > @number AND c.states = 1", new {
				vipuser_id = vipuser_id
			});
		}
		public decimal getCalcSums(DbBase db, string id,bool p1009038)
        {
			// The procedure runs first so that the byfcalc=1 payment amounts summed next reflect
			// the recalculation.
			proc_calc_orderfcalcsums(db, id, p1009038);

			var rows = db.QueryItem("select sum(sums) as sums from u_orderskfs where code = @id and byfcalc = 1", new { id = id });

			return rows.GetDecimal("sums");
			
		}

		public void proc_calc_orderfcalcsums(DbFactory db, string id,bool p1009038)
        {
			string strSql = "exec proc_calc_orderfcalcsums @id,@p1009038";

			db.Execute(strSql, new { id = id, p1009038 = p1009038 });
		}

		public DbObject getTickItem(DbBase db, string tick)
        {
			StringBuilder sb = new StringBuilder();
			// Finds a coupon that is not yet used (sure is 0 or NULL) and is valid today, matched
			// by id, code or box code, with its definition and type rules. TOP 1 has no ORDER BY,
			// so when several match which one returns is not fixed. data_label shows the start and
			// end dates as yyyy-mm-dd joined by a tilde.
			sb.AppendLine(@"SELECT TOP 1 a.id,a.vipuser_id,a.ticket_code,b.name AS ticket_name,
	a.value AS ticket_value,a.ticket_box,c.code+' '+c.name AS ticket_type_name,
	c.dtype as d_type,a.begdate,a.enddate,
	CONVERT(VARCHAR(10),a.begdate,126)+'～'+CONVERT(VARCHAR(10),a.enddate,126) AS data_label,
	b.comment,b.by_depot,b.id as ticket_id,b.by_depot,c.dtype AS ticktype_val,
    c.tick_shut,c.bycentun,c.bydepot,c.byvipdis,c.byxprice,b.usetype,
    a.states,isnull(b.min_spsums_type,0) as min_spsums_type,b.min_spsums,ISNULL(b.by_style,0) AS by_style,b.id AS vip_ticket_id
FROM vip_ticketsub a
LEFT JOIN dbo.vip_ticket b ON a.code = b.id
LEFT JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
WHERE isnull(a.sure,0) = 0
	AND CONVERT(CHAR(10),GETDATE(),126) BETWEEN a.begdate AND a.enddate
	AND (CONVERT(varchar(50),a.id) = @ticket_code OR a.ticket_code = @ticket_code OR a.ticket_box = @ticket_code)");

			return db.QueryItem(sb.ToString(), new { ticket_code = tick });
		}

		public DbObject getTickDepot(DbBase db, string ticket_id, string depot_Id)
        {
			// A row here means the coupon definition is allowed at this depot.
			string strSql = @"SELECT * FROM vip_ticket_depot WHERE code = @ticket_id AND depot_id = @depot_id;";
			return db.QueryItem(strSql, new { ticket_id = ticket_id, depot_id = depot_Id });
		}


		public void addorderTicket(DbBase db, object data)
        {
			db.Insert("u_orderticket", data);
		}

		public void delOrderTicket(DbBase db, object where)
        {
			db.Delete("u_orderticket", where);
		}
		public DbObject getOrderVipInfo(DbBase db, string id)
        {
			// The order's member with points and account amounts. An order with no member, or a
			// member with no account row, returns no row or NULL account fields respectively.
			var strsql = @"SELECT a.id,a.vipcode,a.name,a.mobtel,
    b.centum account_centum,account_amount,account_money,a.image_url,a.mobtel,
    --余额
    b.balance as account_balance,b.waysums as account_way
FROM dbo.vip_user a
LEFT JOIN dbo.vip_account b ON a.id=b.vipuser_id
left join u_order c on a.id = c.vipuser_id
WHERE c.id = @id";
			return db.QueryItem(strsql, new { id = id });
		}
		public bool existsOrderTickType(DbBase db, object where)
        {
            // The filter must supply order_id and d_type. The result is true when the order
            // already holds a coupon of a different type, letting the caller refuse to mix types.
            // Coupons whose type row is missing compare as NULL and are not counted.
            string strSql = @"SELECT a.id,a.ticket_id 
FROM dbo.u_orderticket a
inner JOIN dbo.vip_ticketsub b ON a.ticket_id = b.id
left JOIN dbo.vip_ticktype c ON b.ticktype_id = c.id
WHERE a.code = @order_id AND c.dtype <> @d_type;";

			return db.ExistsSql(strSql, where);
		}

		public DbObject GetOrderSubSums(DbBase db, string order_id)
        {
			// Totals over lines with a nonzero sale price only, so zero-priced gift lines do not
			// count.
			string strSql = @"select sum(nums) as znums,sum(x_price*nums) as xpsums,sum(s_price*nums) as spsums
from u_ordersub where code = @order_id and isnull(s_price,0) <> 0;";

			return db.QueryItem(strSql, new { order_id = order_id });
		}

		public DbObject getRetaildjSub(DbBase db, string retaildj_id)
        {
			StringBuilder sb = new StringBuilder();
			// Balance and state for one deposit. Used and refunded amounts are summed from
			// u_retaildjsub, and deposits with no sub rows keep their stored values. Balance is
			// sums minus both. states becomes 2 when ov_sure is 1, else 1 when anything was used
			// or refunded, else keeps its stored value. Example: 300 paid, 100 used, not closed
			// gives balance 200 and state 1.
			sb.AppendLine(@"select a.*,cast(null as numeric(18,2)) as ys_sums
into #tempdata
from u_retaildj a
where a.id = @retaildj_id;

--计算已退与已使用
with sub  as 
(
    select t1.id,sum(t2.yt_sums) as yt_sums,sum(t2.su_sums) as su_sums 
    from #tempdata t1,u_retaildjsub t2
    where t1.id = t2.code
    group by t1.id
)
update a
set a.yt_sums = isnull(b.yt_sums,0),
    a.su_sums = isnull(b.su_sums,0)
from #tempdata a,sub b
where a.id = b.id;

--计算余额
update #tempdata 
set ys_sums = isnull(sums,0) - yt_sums - su_sums;

--状态计算
update a
set a.states = 2
from #tempdata a
where isnull(ov_sure,0) = 1;

update #tempdata 
set states = 1
where isnull(ov_sure,0) = 0 and (isnull(su_sums,0) > 0 or isnull(yt_sums,0) >0);

select * from #tempdata;
drop table #tempdata;
");

			return db.QueryItem(sb.ToString(), new {retaildj_id = retaildj_id });
		}

		public void UpdatePreSellOrder(DbBase db,string id)
        {
			StringBuilder sb = new StringBuilder();
			// For a pre-sale order, the header's sale and settlement totals become only the amount
			// payable now, and qhsums the amount left for pickup. Each line's portion is
			// s_price*pay_scale rounded to a whole unit, or s_price unchanged when the scale is 1
			// or NULL. Example: 2 units at 199 with scale 0.3 give 60 each, so 120 now and 398 -
			// 120 = 278 later.
			sb.AppendLine(@"
UPDATE a SET a.spsums = ISNULL(b.pay_sums,0),a.fcalcsums = ISNULL(b.pay_sums,0),a.qhsums = ISNULL(b.sums,0) - ISNULL(b.pay_sums,0)
FROM dbo.u_order AS a
INNER JOIN (
    SELECT t1.code,SUM(ISNULL(t1.s_price,0) * t1.nums) AS sums,
           SUM(CASE WHEN ISNULL(t1.pay_scale,1) = 1 THEN ISNULL(t1.s_price,0) ELSE CAST(ROUND(ISNULL(t1.s_price,0) * ISNULL(t1.pay_scale,1),0) AS NUMERIC(18,6)) END * t1.nums) AS pay_sums 
	FROM u_ordersub AS t1
	WHERE t1.code = @id
	GROUP BY t1.code
) AS b ON a.id = b.code
WHERE a.id = @id");

			db.Execute(sb.ToString(), new { id = id });
        }

		public void UpdatePreSellOrderSub(DbBase db,string id)
        {
            StringBuilder sb = new StringBuilder();
			// Saves discount, sale price and settlement values into the pre_ columns so
			// UpdateOrderSubMerge can restore them. Calling this again would save the already
			// scaled values.
			sb.AppendLine(@"
UPDATE a SET a.pre_discount = a.discount,
             a.pre_s_price = a.s_price,
	         a.pre_fcalcprice = a.fcalcprice,
	         a.pre_fcalcsums = a.fcalcsums
FROM dbo.u_ordersub AS a
WHERE a.code = @id");

			db.Execute(sb.ToString(), new { id = id });

			// The builder still holds the first UPDATE, so the second Execute repeats that
			// snapshot before scaling; nothing changed the rows in between, so the saved values
			// stay the same. Prices are scaled by pay_scale and rounded to whole units. Discount
			// becomes scaled price over tag price to six decimals. Example: 199 at 0.3 against a
			// tag of 250 gives 59.7 / 250 = 0.2388, and 60 as price.
			sb.AppendLine(@"
UPDATE a SET a.discount = CAST(CASE WHEN ISNULL(a.x_price,0) = 0 THEN 0 ELSE ROUND(ISNULL(a.s_price,0) * ISNULL(a.pay_scale,1) / a.x_price ,6) END AS NUMERIC(18,6)),
             a.s_price = CASE WHEN ISNULL(a.pay_scale,1) = 1 THEN ISNULL(a.s_price,0) ELSE CAST(ROUND(ISNULL(a.s_price, 0) * ISNULL(a.pay_scale, 1), 0) AS NUMERIC(18, 0)) END,
	         a.fcalcprice = CASE WHEN ISNULL(a.pay_scale,1) = 1 THEN ISNULL(a.fcalcprice, 0) ELSE CAST(ROUND(ISNULL(a.fcalcprice, 0) * ISNULL(a.pay_scale, 1), 0) AS NUMERIC(18, 0)) END,
	         a.fcalcsums = CASE WHEN ISNULL(a.pay_scale,1) = 1 THEN ISNULL(a.fcalcsums, 0) ELSE CAST(ROUND(ISNULL(a.fcalcsums, 0) * ISNULL(a.pay_scale, 1), 0) AS NUMERIC(18, 0)) END
FROM dbo.u_ordersub AS a
WHERE a.code = @id");

			db.Execute(sb.ToString(), new { id = id });
        }

		public void UpdateTakeGoodOrder(DbBase db,string id)
        {
			StringBuilder sb = new StringBuilder();
			// A pickup order takes as its sale and settlement totals the qhsums remaining on the
			// pre-sale order it points to through cz_id. With no such order both become NULL.
			sb.AppendLine(@"
DECLARE @qhsums NUMERIC(18,6)
SELECT @qhsums = qhsums FROM dbo.u_order WHERE id = (SELECT cz_id FROM dbo.u_order WHERE id = @id)

UPDATE a SET a.spsums = @qhsums,a.fcalcsums = @qhsums
FROM dbo.u_order AS a
WHERE a.id = @id");

			db.Execute(sb.ToString(), new { id = id });
		}

		public void InsertOrderSkfs(DbBase db,DbArray arr_skfs,string temp)
        {
			StringBuilder sb = new StringBuilder();
			// Creates a table under the caller's name, then bulk-loads the payment array into it.
			// The array's columns must fit this layout. The same name is later passed to
			// UpdateTempSkfs as its source.
			sb.AppendLine(@"
CREATE TABLE " + temp +
@"
(
	id BIGINT NOT NULL,
	skfsname VARCHAR(50) NOT NULL,
	sums NUMERIC(18, 6) NULL,
	editing BIT NULL,
	xjprice BIT NULL,
	byfcalc BIT NULL,
	bycard BIT NULL,
	card_sums NUMERIC(18, 6) NULL,
    card_way NUMERIC(18, 6) NULL,
	byfacc BIT NULL,
    comment VARCHAR(300),
    by_shortcut VARCHAR(10)
)");

			db.Execute(sb.ToString(), new { });

			db.InsertDbArry(temp, arr_skfs);
		}

		public void UpdateTempSkfs(DbBase db,string id,string username,string temp, string temp_skfs)
        {
			// Builds the combined payment list in a second caller-named table. New nonzero
			// payments from the first table get fresh ids and this order's code. Nonzero payments
			// already saved on the order are then merged in, except method 9001. A method in both
			// places has its amounts added (cash 100 new plus 50 saved gives 150); others are
			// inserted. NULL card amounts make the added card_sums or card_way NULL.
			db.Execute(@"
CREATE TABLE " + temp_skfs +
@"
(
    id BIGINT NOT NULL,
    code BIGINT NOT NULL,
	skfs_id BIGINT NOT NULL,
	skfsname VARCHAR(300) NOT NULL,
	sums NUMERIC(18, 6) NULL,
	byfcalc BIT NULL,
	byfacc BIT NULL,
	bycard BIT NULL,
	card_sums NUMERIC(18, 6) NULL,
    card_way NUMERIC(18, 6) NULL,
	cr_name VARCHAR(100),
	cr_date DATETIME,
    comment VARCHAR(300)
)

INSERT INTO " + temp_skfs + @"(id,code,skfs_id,skfsname,sums,byfcalc,byfacc,bycard,card_sums,card_way,cr_name,cr_date,comment)
SELECT dbo.func_id() AS id,@id AS code,id AS skfs_id,skfsname,sums,byfcalc,byfacc,bycard,card_sums,card_way,@username,GETDATE(),comment 
FROM " + temp + @"
WHERE ISNULL(sums,0) != 0

MERGE INTO " + temp_skfs + @" AS aa 
USING
(
    SELECT t1.skfs_id,t2.name AS skfsname,t1.sums,t1.byfcalc,t1.byfacc,t1.card_sums,
           t1.card_way,t1.bycard,t1.cr_name,t1.cr_date,t1.comment
    FROM dbo.u_orderskfs AS t1
    INNER JOIN dbo.view_skfs2 AS t2 ON t1.skfs_id = t2.id
    WHERE t1.code = @id AND ISNULL(sums,0) != 0 AND t2.id != 9001
) AS bb ON aa.skfs_id = bb.skfs_id
WHEN MATCHED THEN
UPDATE SET aa.sums = aa.sums + bb.sums, aa.card_sums = aa.card_sums + bb.card_sums, aa.card_way = aa.card_way + bb.card_way
WHEN NOT MATCHED THEN
INSERT(id, code, skfs_id,skfsname, sums, byfcalc, byfacc, card_sums, card_way, bycard, cr_name, cr_date, comment)
VALUES(dbo.func_id(), @id, bb.skfs_id, skfsname, bb.sums, bb.byfcalc, bb.byfacc, bb.card_sums, bb.card_way, bb.bycard, bb.cr_name, bb.cr_date, bb.comment);", new {id = id,username = username });
		}

		public int getClothShareStock(DbBase db, object where)
        {
			// Shared stock for one SKU: the b_stock_share figure minus stock held by active shared
			// depots with no coordinates. When no share row exists, the subtracted amount is
			// inserted as a negative figure. The filter object must carry clothing_id.
			var strSql = @"
--SELECT p_num FROM dbo.b_stock_share (nolock)a WHERE a.clothing_id=@clothing_id;

--共享库存信息
IF OBJECT_ID(N'tempdb.dbo.#temp_stock') IS NOT NULL DROP TABLE #temp_stock;
SELECT aa.clothing_id,aa.p_num AS nums into #temp_stock
FROM b_stock_share aa 
where aa.clothing_id=@clothing_id

--查询没有经纬度的店铺库存(线下共享库存需要排除此店铺库存的参与)
IF OBJECT_ID(N'tempdb.dbo.#temp_stock_no') IS NOT NULL DROP TABLE #temp_stock_no;
SELECT aa.clothing_id,aa.p_num AS nums into #temp_stock_no
FROM view_b_stock aa 
INNER JOIN B_DEPOT cc ON cc.id=aa.depot_id
where cc.states=1 and ISNULL(cc.EC_NEXT_SET,0)=1 AND ISNULL(cc.STOCK_SHARE_FLAG,0)=1
and ISNULL(cc.st_latitude,0)=0 and ISNULL(cc.st_longitude,0)=0
and aa.clothing_id=@clothing_id

--合并共享库存
merge into #temp_stock as tt
using
(
	select a.clothing_id,sum(a.nums) as nums 
	from #temp_stock_no a
	group by a.clothing_id
)aa on(tt.clothing_id=aa.clothing_id)
when matched then update set tt.nums=isnull(tt.nums,0)-isnull(aa.nums,0)
when not matched then insert(clothing_id,nums)values(aa.clothing_id,-1*aa.nums);

SELECT a.nums as p_num
FROM #temp_stock a

";
			var rows = db.QueryItem(strSql, where);

			return rows.GetInt32("p_num");
        }

        public DbObject getMallCardItem(DbBase db, string mallcard_id)
        {
            return db.QueryItem(@"select * from vip_mall_card where id = @mallcard_id", new { mallcard_id = mallcard_id });
        }

        public void refreshOrderSubCarddis_1(DbBase db, string id, decimal dis)
        {
			// Sets every line except states -1 and -3 to the card discount: discount = dis and
			// sale price = tag * dis.
			string strSql = @"update a
set a.discount = @dis,
    a.s_price = x_price * @dis
from u_ordersub a
where a.code = @id 
    and a.states not in(-1,-3);";

			db.Execute(strSql, new { id = id, dis = dis });
        }

        public void refreshOrderSubCarddis_2(DbBase db, string id, decimal dis)
        {
			// Like refreshOrderSubCarddis_1 but only where the line's current discount is above
			// dis, so a line already cheaper than the card rate keeps its price.
			string strSql = @"update a
set a.discount = @dis,
    a.s_price = x_price * @dis
from u_ordersub a
where a.code = @id and isnull(a.discount,0)>@dis
    and a.states not in(-1,-3);";

			db.Execute(strSql, new { id = id, dis = dis });
		}
        public void refreshOrderSubCarddis(DbBase db, string id, decimal dis)
        {
			// Stacks the card discount onto the current one: 0.9 with a card rate of 0.8 becomes
			// 0.72, and the sale price drops by the same factor.
			string strSql = @"update a
set a.discount = discount*@dis,
    a.s_price = s_price * @dis
from u_ordersub a
where a.code = @id 
    and a.states not in(-1,-3);";

			db.Execute(strSql, new { id = id, dis = dis });
		}

		public bool CheckOrderSkfs(DbBase db, string id, string temp_skfs)
        {
			// True when the order's line sale total differs from the total in the staged payment
			// table for this order. If either side has no rows the join is empty and the result is
			// false.
			string strSql = @"
SELECT TOP 1 1
FROM (
	SELECT a.code,SUM(nums * s_price) AS spsums
	FROM dbo.u_ordersub AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS aa
INNER JOIN 
(
	SELECT a.code,SUM(a.sums) AS sums
	FROM " + temp_skfs + @" AS a
	WHERE a.code = @id
	GROUP BY a.code
) AS bb ON aa.code = bb.code
WHERE aa.spsums != bb.sums";

			return db.ExistsSql(strSql, new { id = id });
		}

		public DbObject getOrderItem(DbBase db, string id)
        {
			// The order header plus the member's assigned employee as vipemp_id.
			return db.QueryItem(@"select a.*,b.employe_id AS vipemp_id 
FROM u_order a
LEFT JOIN vip_user(NOLOCK) b ON a.vipuser_id = b.id 
where a.id = @id", new { id = id });
		}

		public DbArray GetOrderSkfs(DbBase db, string id, string temp_skfs)
        {
			// Reads the staged payment rows that UpdateTempSkfs built for this order.
			return db.Query(@"SELECT * FROM " + temp_skfs + " WHERE code = @id", new { id = id });
        }

        public void UpdateOrderEmp(DbBase db, string id, string new_id)
        {
			// Folds the employee rows of order new_id into order id. An employee already on id has
			// the amount added, and otherwise a new row is inserted under id with a fresh id. The
			// rows of new_id are left in place.
			var strsql = @"
MERGE INTO dbo.u_orderemp AS aa
USING
(
   SELECT t1.id AS id,t1.emp_id,t1.code,t1.sums,t1.cr_name,t1.cr_date
   FROM dbo.u_orderemp AS t1
   WHERE t1.code = @new_id
) AS bb ON aa.code = @id AND aa.emp_id = bb.emp_id
WHEN MATCHED THEN UPDATE SET aa.sums = aa.sums + bb.sums
WHEN NOT MATCHED THEN INSERT(id,emp_id,code,sums,cr_name,cr_date)
VALUES(dbo.func_id(),bb.emp_id,@id,bb.sums,bb.cr_name,bb.cr_date);
";

			db.Execute(strsql, new { id = id, new_id = new_id });
        }

        public bool ExistsOrder(DbBase db, string id)
        {
			string strsql = @"SELECT top 1 1 FROM dbo.u_order WHERE id = @id";
			return db.ExistsSql(strsql, new { id = id });
        }

        public DbObject GetOrderByAdvenceRetail(DbBase db, string id)
        {
			StringBuilder sb = new StringBuilder();
			// Given a pickup order id, returns the pre-sale order it points to through cz_id, with
			// its approval states and the pickup's own id and d_type.
			sb.AppendLine(@"
SELECT a.id,a.states,a.chk_sure,a.sure,b.id AS take_id,b.d_type
FROM dbo.u_order AS a
INNER JOIN dbo.u_order AS b ON a.id = b.cz_id 
WHERE b.id = @id");

			return db.QueryItem(sb.ToString(), new { id = id });
        }

        public void check_balance2(DbBase db, string id, decimal balance, string vipuser_id)
        {
			// Same as check_balance but against a member id given directly; id is passed but not
			// used in the query.
			string strSql = @"SELECT top 1 1 FROM dbo.vip_account a
WHERE a.vipuser_id=@vipuser_id  AND ISNULL(balance,NULL)>=@balance
";
			if (!db.ExistsSql(strSql, new { id=id, balance=balance,vipuser_id= vipuser_id }))
			{
				throw new ResultException("使用储值不能大于会员目前储值余额！");
			}
		}

		public void check_waysums2(DbBase db, string id, decimal waysums, string vipuser_id)
		{
			string strSql = @"SELECT top 1 1 FROM dbo.vip_account a
WHERE a.vipuser_id = @vipuser_id and ISNULL(waysums,NULL)>=@waysums
";
			if (!db.ExistsSql(strSql, new { id = id, waysums = waysums,vipuser_id = vipuser_id }))
			{
				throw new ResultException("使用赠送不能大于会员目前赠送余额");
			}
		}

		public void UpdateOrderSubMerge(DbBase db, string id, string new_id)
        {
			StringBuilder sb = new StringBuilder();
			// Puts back the sale price, discount and settlement values saved by
			// UpdatePreSellOrderSub on every line of the order.
			sb.AppendLine(@"
UPDATE dbo.u_ordersub 
SET s_price = pre_s_price,          
    discount = pre_discount,  
    fcalcprice = pre_fcalcprice, 
    fcalcsums =  pre_fcalcsums   
WHERE code = @id");

			db.Execute(sb.ToString(), new { id = id });
        }

        public void AddBalance(DbBase db, object data)
        {
			// These four inserts write member balance and points change documents and their lines,
			// each from a caller-built object.
			db.Insert("vip_balance", data);
        }
        public void AddBalanceSub(DbBase db, object data)
        {
			db.Insert("vip_balancesub", data);
        }
        public void AddCentum(DbBase db, object data)
        {
			db.Insert("vip_jfchange", data);
        }
        public void AddCentumSub(DbBase db, object data)
        {
			db.Insert("vip_jfchangesub", data);
		}

		public DbObject getClothingInfo(DbBase db, string clothing_id)
        {
			var strSql = @"SELECT * FROM b_clothing AS a WHERE a.id = @clothing_id";
			return db.QueryItem(strSql,new { clothing_id = clothing_id});
        }

        public DbObject ExistsAdvanceRetailStyle(DbBase db, string code, string depot_id, string clothing_id)
        {
			StringBuilder sb = new StringBuilder();
			// Returns the pre-sale payment scale for one SKU at a depot, using the first
			// s_preselldpt rule whose dates contain the order's date. s_style_type 0 applies to
			// all styles. 2 applies unless the SKU is listed as excluded, in which case no row
			// comes back. 4 reads the scale and the u_presellsub row id. Any other value,
			// including no rule found, reads the SKU's own row in s_preselldpt.
			sb.AppendLine(@"
DECLARE @set_date DATE
SELECT @set_date = set_date
FROM u_order AS a
WHERE a.id = @code

DECLARE @s_style_type INT,@nums INT,@pay_scale NUMERIC(18,2)
SELECT TOP 1 @s_style_type = ISNULL(a.s_style_type, 1),@nums = a.nums,@pay_scale = a.pay_scale
FROM dbo.s_preselldpt AS a
WHERE a.depot_id = @depot_id AND @set_date BETWEEN a.begdate AND a.enddate

IF(@s_style_type = 0)
BEGIN
    --所有款
    SELECT @pay_scale AS pay_scale
END
ELSE IF(@s_style_type = 2)
BEGIN
    --排除款
	IF NOT EXISTS(SELECT TOP 1 1 FROM dbo.s_preselldpt AS a WHERE a.depot_id = @depot_id AND a.clothing_id = @clothing_id)
	BEGIN
	    SELECT @pay_scale AS pay_scale
	END
END
--指定款（新版本）
ELSE IF(@s_style_type = 4)
BEGIN
    --指定款
    SELECT TOP 1 a.pay_scale,a.id AS adv_sub_id
    FROM dbo.u_presellsub AS a
    INNER JOIN (
        SELECT t1.cz_id
        FROM dbo.s_preselldpt AS t1
	    WHERE t1.depot_id = @depot_id
        GROUP BY t1.cz_id
    ) AS b ON a.code = b.cz_id AND a.clothing_id = @clothing_id
END
ELSE
BEGIN
    -- 指定款
    SELECT TOP 1 a.pay_scale FROM dbo.s_preselldpt AS a WHERE a.depot_id = @depot_id AND a.clothing_id = @clothing_id
END"); 

			return db.QueryItem(sb.ToString(), new { code = code, depot_id = depot_id, clothing_id = clothing_id });
        }

		public DbArray ExistsAdvanceRetailStyleType(DbBase db,string temp_arr,string depot_id)
        {
			StringBuilder sb = new StringBuilder();
			// For SKUs in the caller's table that appear in the depot's pre-sale lists, returns
			// one label for stock on hand or no stock, chosen from d_type. When a SKU has both
			// d_type values, MAX picks one label by string order.
			sb.AppendLine(@"
IF OBJECT_ID('tempdb..#temp_type')<>0 DROP TABLE #temp_type
SELECT a.clothing_id,MAX(CASE WHEN ISNULL(b.d_type, 0) = 0 THEN '有货预售' ELSE '无货预售' END) AS type_name
INTO #temp_type
FROM " + temp_arr + @" AS a
INNER JOIN (
    SELECT a.clothing_id,a.d_type
    FROM dbo.u_presellsub AS a
    INNER JOIN (
        SELECT t1.cz_id
        FROM dbo.s_preselldpt AS t1
	    WHERE t1.depot_id = @depot_id
        GROUP BY t1.cz_id
    ) AS b ON a.code = b.cz_id
    GROUP BY a.clothing_id,a.d_type
) AS b ON a.clothing_id = b.clothing_id
GROUP BY a.clothing_id

SELECT b.clothingid,a.type_name
FROM #temp_type AS a
INNER JOIN b_clothing AS b ON a.clothing_id = b.id");
			return db.Query(sb.ToString(), new { depot_id= depot_id});
		}

        public void UpdateOrderScOrAcc(DbBase db, string id)
        {
			StringBuilder sb = new StringBuilder();
			// Copies the final discount and settlement price and amount into the sc_ and acc_ line
			// fields.
			sb.AppendLine(@"
UPDATE dbo.u_ordersub 
SET sc_discount = discount,sc_price = fcalcprice,sc_sums = fcalcsums,acc_price= fcalcprice,acc_sums = fcalcsums
WHERE code = @id");
			db.Execute(sb.ToString(), new { id = id });
        }

		public DbObject getDepotItem(DbBase db, string depot_id)
        {
			return db.QueryItem("select * from b_depot where id = @depot_id", new { depot_id = depot_id });
		}

		public DbObject getStylecolorTjPricejg(DbFactory db, string depot_id, string style_id, string color_id)
        {
			// A follow-price row of d_type 4 for the depot, style and colour that is valid today.
			string strsql = @"select * from s_followpricestyc where depot_id=@depot_id and style_id=@style_id 
and color_id=@color_id and cast(GETDATE() as date) between begdate and enddate and d_type=4;";

			return db.QueryItem(strsql, new { depot_id=depot_id, style_id=style_id,color_id=color_id });
		}
		public DbObject QueryXs(DbFactory db, string style_id)
		{
			// The active cost coefficient for the style's season year.
			string strsql = @"SELECT costxs FROM dbo.c_oefficientyear a
LEFT JOIN dbo.b_style b ON a.year=b.st_year
WHERE a.states>0 AND b.id=@style_id";
			return db.QueryItem(strsql, new { style_id=style_id});
		}
		public DbArray GetRetailSub(DbBase db, string id)
        {
			// Retail lines with style, colour and cost, used to compute costs written back through
			// EditRetailSub.
			string strSql = "SELECT a.clothing_id,b.style_id,b.color_id,a.j_cost " +
				"FROM dbo.u_retailsub a " +
				"INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id " +
				"WHERE a.code=@id";
			return db.Query(strSql, new { id = id });
		}

		public int EditRetailSub(DbFactory db, object data, object where)
        {
			return db.Update("dbo.u_retailsub", data, where);
		}

		public void InsertTmid(DbBase db, string id)
        {
            // For a retail sale, moves barcodes from its source document (cz_id) onto the sale
            // with nums -1. It skips barcodes the sale already holds. Each line from Getcount gets
            // a temp table named by its row number, takes one barcode for that source and SKU, and
            // removes it from #tm_list. The next line of the same SKU therefore takes a different
            // barcode. Example: two units of one SKU take two separate barcodes.
            SqlBuilderEntity oQuery = new SqlBuilderEntity(db);
			var codes = Getcount(db,id);
			
            // Text such as @@dblabel is kept as written and passed to SqlBuilderEntity with the
            // rest.
            oQuery.AppendLine(@"
if object_id('tempdb..#tm_list')<>0 drop table #tm_list;
select @id as retail_id,* into #tm_list from @@dblabel.dbo.tm_formlist where code in (
select cz_id from u_retail a
left join u_retailsub b on a.id=b.code
where a.id=@id) and tmid not in(select tmid from @@dblabel.dbo.tm_formlist where code=@id)
declare @tmid varchar(100)

");

			foreach(System.Data.DataRow item in codes.Rows)
            {
				oQuery.AppendLine(string.Format(@" 
if object_id('tempdb..#{0}')<>0 drop table #{1};
select top 1 * into #{2} from #tm_list where code='{3}' and clothing_id='{4}'
select  @tmid=tmid from #{5} where code='{6}' and clothing_id='{7}'
delete from #tm_list where tmid= @tmid

merge into @@dblabel.dbo.tm_formlist as t
using
(
select * from #{8} 
)tb on 1=2
when not matched then 
insert(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_name,cr_date,box_id,dtype)
values(dbo.func_newid(),tb.menuid,tb.retail_id,tb.tmid,tb.clothingid,tb.clothing_id,-1,tb.cr_name,getdate(),tb.box_id,tb.dtype);
", item["xuhao"], item["cz_id"], item["xuhao"], item["cz_id"], item["clothing_id"], item["xuhao"], item["cz_id"], item["clothing_id"], item["xuhao"]));
            }

            oQuery.Execute(new { id = id });
        }

        public DataTable Getcount(DbBase db, string id)
        {
            SqlBuilderEntity oQuery = new SqlBuilderEntity(db);
            // One row per retail line, numbered by cz_id. xuhao becomes part of each temp table
            // name in InsertTmid. A sale with no lines still yields one row with a NULL
            // clothing_id because of the LEFT JOIN.
            oQuery.AppendLine(@" 
select row_number()over(order by cz_id)xuhao, a.cz_id,b.clothing_id 
from u_retail a
left join u_retailsub b on a.id=b.code
where a.id=@id
");
			return oQuery.QueryTable(new { id = id });

        }

        public DbObject getOrderSubTickSpSums(DbBase db, string order_id, string vip_ticket_id)
        {
			// Sale and tag totals over the order lines whose style is listed for the coupon
			// definition, so a coupon limited to certain styles can check its minimum spend.
			string strSql = @"	SELECT SUM(a.s_price*a.nums) AS spsums,sum(a.x_price * a.nums) as xpsums
	FROM u_ordersub (NOLOCK) a
	WHERE a.code = @order_id
		AND a.style_id IN (SELECT style_id FROM vip_ticket_style WHERE code = @vip_ticket_id);";

			return db.QueryItem(strSql, new { order_id = order_id,vip_ticket_id = vip_ticket_id});
		}
	}
}

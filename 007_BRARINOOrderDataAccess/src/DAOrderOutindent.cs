/*
 * Builds the reversing records for a retail sale and guards when such a reversal is allowed, all
 * through the DbBase or DbFactory handle the caller passes in; the class itself holds no state.
 * The Get and OrderSingleOutIndent readers return the original sale's header, lines, staff,
 * payment and promotion rows with quantities and amounts sign-flipped, and the matching Add
 * methods write such rows back, so a caller can copy a sale as its negative counterpart. The check
 * methods throw ResultException with a user-facing message when the sale is already returned or
 * exchanged, belongs to another store, or would over-return stock. Requested return lines are
 * staged in a caller-named table that InsertTemp must create and AddRetailSubTemp must fill before
 * CheckRetailPartNums, CheckOutStockSub or CheckOutStockSubEnough read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Order.DataAccess
{
    public class DAOrderOutindent
    {
        /// <summary>
        /// Returns true only when a u_retail row with this id exists and its sure value is above
        /// zero; an unknown id gives false.
        /// </summary>
        public bool checkRetailStates(DbBase db, string id) 
        {
            string sql = @"SELECT top 1 1 FROM dbo.u_retail WHERE id = @id AND sure > 0";
            return db.ExistsSql(sql, new { id });
        }
        /// <summary>
        /// Negates the quantity and money columns, so znums 5 is returned as -5, while ids, dates
        /// and descriptive fields are copied unchanged; cxsums, xjprice, zlsums and xssums are
        /// returned as NULL instead of being copied.
        /// </summary>
        public DbObject OrderSingleOutIndent(DbBase db, string id) {
             string sql = @"SELECT code,bill,selltype,d_type,depot_id,vipuser_id,viptype_id,set_date,-znums AS znums,-spsums AS spsums,-xpsums AS xpsums,
    -jcsums AS jcsums,-jpsums AS jpsums,-ssums AS ssums,NULL AS cxsums,NULL AS xjprice,NULL AS zlsums,NULL AS xssums,-fcalcsums AS fcalcsums,
    -vip_balance AS vip_balance,-vip_waysums AS vip_waysums,retail_class,retail_weather,retail_temperature,retail_receipt,retail_card,dk_use,-dk_centum AS dk_centum,
    by_emp_set
FROM dbo.u_retail 
WHERE id=@id";
                return db.QueryItem(sql, new { id });
        }
        /// <summary>
        /// Writes the header row built from p into u_retail; it is the write side of
        /// OrderSingleOutIndent.
        /// </summary>
        public void Add(DbBase db, object p)
        {
             db.Insert("u_retail",p);   
        }
        /// <summary>
        /// The style rows are matched on their code column against the sale id and are returned
        /// without any sign change.
        /// </summary>
        public DbArray OrderSingleOutIndentStyle(DbBase db, string id) {
                string sql = @"select * from u_retailstyle a where a.code = @id";
                return db.Query(sql, new { id });
        }


        /// <summary>
        /// Searches for a confirmed record (sure &gt; 0) whose cz_id points at this sale and whose
        /// header has back = 1, and rejects the operation when the sale has already been wholly
        /// returned.
        /// </summary>
        public void checkRetailWhole(DbBase db, string id)
        {
            string sql = @"SELECT top 1 1
FROM u_retail (NOLOCK) AS a
WHERE a.cz_id = @id AND a.back = 1 AND a.sure > 0";    	
            if(db.ExistsSql(sql, new { id }))
            {
            	throw new ResultException("该销售单已整单退货，不允许此操作！");
            }
        }
        
        /// <summary>
        /// Rejects when any record linked to the sale through cz_id has a line with a non-empty
        /// change_id, meaning the sale was exchanged; unlike the neighbouring checks, this query
        /// does not filter on sure.
        /// </summary>
        public void checkRetailChange(DbBase db, string id)
        {
            string sql = @"SELECT TOP 1 1
FROM u_retail a
LEFT JOIN u_retailsub b on a.id=b.code 
WHERE a.cz_id=@id AND ISNULL(b.change_id,'')!=''";    	
            if(db.ExistsSql(sql, new { id }))
            {
            	throw new ResultException("该销售单已换货，不允许此操作！");
            }
        }
        /// <summary>
        /// The WHERE filter on b.back = 1 drops the rows that the LEFT JOIN would add with no line,
        /// so only confirmed linked records that contain a returned line trigger the partial-return
        /// rejection.
        /// </summary>
        public  void checkRetailPart(DbBase db, string id)
        {
            string sql = @"SELECT top 1 1
FROM u_retail a
LEFT JOIN u_retailsub b on a.id=b.code 
WHERE a.cz_id = @id AND b.back = 1 AND a.sure > 0";    	
            if(db.ExistsSql(sql, new { id }))
            {
            	throw new ResultException("该销售单已部分退货，不允许此操作！");
            }
        }

        /// <summary>
        /// Tests the sale's own back column, not records that point at it, so a sale that is itself
        /// a whole-return record cannot be reversed again.
        /// </summary>
        public void checkIsRetailWhole(DbBase db, string id)
        {
            string sql = @"SELECT TOP 1 1
FROM u_retail a
WHERE a.id=@id AND ISNULL(a.back,'')!=''";    	
            if(db.ExistsSql(sql, new { id }))
            {
            	throw new ResultException("该销售单为整单退货单，不允许此操作！");
            }
        }

        /// <summary>
        /// Finds the promotion with act_id 16 recorded on the sale, together with the balance
        /// stored on that promotion row and the member's vipcode; the act_id filter removes rows
        /// where the promotion join found nothing.
        /// </summary>
        public DbObject GetSalesProGiftWaysums(DbFactory db,string id)
        {
        	return db.Single(@"
select b.id,b.act_id,b.act_params,a.[balance],d.vipcode
from u_retailsalesact a 
left join u_salespro_act b on a.salesact_id=b.id
left join u_retail c on a.code=c.id
left join vip_user d on c.vipuser_id=d.id
where a.code=@id
and b.act_id=16
", new { id });
        }
        
        /// <summary>
        /// Same change_id test as checkRetailChange, but applied to the sale's own lines, so an
        /// exchange record is rejected.
        /// </summary>
        public void checkIsChange(DbBase db, string id)
        {
            string sql = @"SELECT TOP 1 1
FROM u_retail a
LEFT JOIN u_retailsub b on a.id=b.code 
WHERE a.id=@id AND ISNULL(b.change_id,'')!=''";    	
            if(db.ExistsSql(sql, new { id }))
            {
            	throw new ResultException("该销售单为换货单，不允许此操作！");
            }
        }
        
        /// <summary>
        /// Tests the sale's own lines for a back value, rejecting a record that is itself a partial
        /// return.
        /// </summary>
        public void checkIsRetailPart(DbBase db, string id)
        {
            string sql = @"SELECT TOP 1 1
FROM u_retail a
LEFT JOIN u_retailsub b on a.id=b.code 
WHERE a.id=@id AND ISNULL(b.back,'')!=''";    	
            if(db.ExistsSql(sql, new { id }))
            {
            	throw new ResultException("该销售单为部分退货单，不允许此操作！");
            }
        }
        
        /// <summary>
        /// Rejects when a member sale with an act_id 16 promotion credited more balance than the
        /// member's account now holds. For example, a balance of 50 against a waysums of 30 throws.
        /// A missing account counts as 0, so any positive balance throws.
        /// </summary>
        public void checkWaysumsIsEnough(DbBase db, string id)
        {
            string sql = @"SELECT TOP 1 1
FROM u_retail a 
left join u_retailsalesact b on a.id=b.code
left join u_salespro_act c on b.salesact_id=c.id
LEFT JOIN vip_account d on a.vipuser_id=d.vipuser_id 
WHERE a.id=@id
and c.act_id=16
AND a.vipuser_id IS NOT NULL
AND ISNULL(b.balance,0)>ISNULL(d.waysums,0)
";    	
            if(db.ExistsSql(sql, new { id }))
            {
            	throw new ResultException("原销售单内的会员赠送户头余额小于促销返利赠送的金额，不允许此操作！");
            }
        }
        /// <summary>
        /// Returns the voucher definition plus this member's count of issued vip_ticketsub rows and
        /// their latest cr_date as yyyy-mm-dd text. With set_type 1 the validity window is the
        /// stored begdate and enddate; otherwise it starts now and ends useday-1 days later, so
        /// useday 30 ends 29 days from today.
        /// </summary>
        public DbObject getTicketInfoById(DbFactory db, string vipuser_id, string id) {
            string sql = @"   
  SELECT    a.* ,
            ( SELECT    COUNT(1) 
              FROM      [vip_ticketsub]
              WHERE     code = a.id
                        AND vipuser_id = @vipuser_id
            ) AS already_getnums,
            ( SELECT    CONVERT(varchar(100),MAX(cr_date), 23)
              FROM      [vip_ticketsub]
              WHERE     code = a.id
                        AND vipuser_id = @vipuser_id
            ) AS latest_getdate,
    --券有效日期
    CASE ISNULL(set_type,0) WHEN 1 THEN begdate ELSE GETDATE() END AS s_begdate,
	CASE ISNULL(set_type,0) WHEN 1 THEN enddate ELSE DATEADD(dd,useday-1,GETDATE()) END AS s_enddate
  FROM      vip_ticket a
  WHERE     a.id = @id;";
            return db.Single(sql, new {  vipuser_id,  id});
        }

        /// <summary>
        /// Returns whatever the Insert call reports for the new vip_ticketsub row.
        /// </summary>
        public int insertTicketSub(DbFactory db, dynamic obj) {
            return db.Insert("vip_ticketsub", obj);
        }

        /// <summary>
        /// Lists the vouchers applied to the sale. end_datetime appends 23:59:59.997 to the first
        /// ten characters of enddate as text, giving the last datetime tick of that day. The inner
        /// joins drop vouchers whose definition or type row is missing.
        /// </summary>
        public DataTable GetTicket(DbBase db, string id)
        {
            string sql_ticket = @"
SELECT
      b.code ,
      b.vipuser_id ,
      b.usetype ,
      b.value ,
      b.begdate ,
      b.enddate ,
      CONVERT(DATETIME,CONVERT(VARCHAR(10),b.enddate)+' 23:59:59.997') AS end_datetime ,
      ISNULL(b.ec_next, 0) AS ec_next ,
      d.code AS ticktype_code,
      d.name AS ticktype_name
FROM  u_retailticket a
      LEFT JOIN vip_ticketsub b ON a.ticket_id = b.id
      INNER JOIN dbo.vip_ticket c ON b.code = c.id
      INNER JOIN vip_ticktype d ON c.ticktype_id = d.id
where a.code = @id";
            return db.QueryTable(sql_ticket.ToString(), new { id });
        }

        /// <summary>
        /// Acts only when the sale has promotion rows. In that case, every vip_ticketsub row tied
        /// to the sale's order_id gets begdate and enddate of 1900-01-01, which places the validity
        /// window in the past. A sale with no order_id matches no rows.
        /// </summary>
        public void checkGiftTickets(DbBase db,string id)
        {
            string sql_1 = @"SELECT TOP 1 1
FROM u_retailsalesact a (NOLOCK)
WHERE a.code=@id
";

            if (db.ExistsSql(sql_1, new { id }))
            {
                string sql_2 = @"
UPDATE aa SET aa.BEGDATE='1900-01-01',aa.ENDDATE='1900-01-01'
FROM vip_ticketsub aa 
WHERE aa.order_id IN(SELECT m.order_id FROM u_retail m WHERE m.id=@id)
";
                db.Execute(sql_2, new { id});
            }
        }

        /// <summary>
        /// Copies the tm_formlist rows of code id into #a, sets nums to -1 on every copy, and
        /// inserts them under code newid with new ids and the current date. Because the MERGE
        /// condition 1=2 never matches, every source row goes through the NOT MATCHED insert. The
        /// existing #a is dropped first, so the step can repeat on one connection.
        /// </summary>
        public void InsertTmid(DbBase db,string newid,string id)
        {
           SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);

			sqlBuilder.AppendLine(@"
if object_id('tempdb..#a')<>0 drop table #a;
select * into #a   from  @@dblabel.dbo.tm_formlist where code=@id

update #a set nums=-1 

merge into @@dblabel.dbo.tm_formlist as tm
using
(
 select *from #a
)as t on 1=2
WHEN NOT MATCHED THEN
insert(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_name,cr_date,box_id,dtype)
values(dbo.func_newid(),t.menuid,@newid,t.tmid,t.clothingid,t.clothing_id,t.nums,t.cr_name,getdate(),t.box_id,t.dtype);
");
			sqlBuilder.Execute(new { id, newid });
        }
        /// <summary>
        /// Throws unless the sale exists with exactly this depot_id, so a return can only be made
        /// at the store that made the sale.
        /// </summary>
        public void checkDptOut(DbBase db, string id, string depot_id)
        {
            string sql = @"SELECT TOP 1 1
FROM u_retail a
WHERE a.id=@id and depot_id=@depot_id";
            if (!db.ExistsSql(sql, new { id, depot_id }))
            {
                throw new ResultException("该销售单非本店铺产生,不允许退货！");
            }
        }

        /// <summary>
        /// Sums the by_stock_out lines of the sale's source order. If that sum is positive, it
        /// compares it with the quantity on confirmed routed online shipments for that order. For
        /// example, 3 out-of-stock units against 2 routed units throws; only an exact match lets
        /// the return proceed.
        /// </summary>
        public void checkOutStockOrder(DbBase db, string id, string depot_id)
        {
            DbObject order_id_obj = db.QueryItem("select order_id,znums from u_retail where id=@id", new { id });// 该销售单来源订单
            string order_id = order_id_obj.GetString("order_id");

            // 查询订单中缺货商品数
            DbObject outstock_nums_obj = db.QueryItem(@"select sum(nums) as znums from u_ordersub where code=@code and isnull(by_stock_out,0)=1",new { code = order_id });
            int outstock_nums = outstock_nums_obj.GetInt32("znums");

            // 如果有缺货，基于此来源订单的实体销售单退货时要加以判断：来源订单可能经过路由分配了多次，则只能在当前全渠道管理路由分配列表中的所有状态的总数都为缺货商品数时才允许退货
            if (outstock_nums>0)
            {
                // 查询路由分配发货单明细商品数
                DbObject online_nums_obj = db.QueryItem(@"
select sum(a.nums) as nums from u_ordersub_online a inner join u_order_online b on a.code=b.id 
where b.order_id=@order_id and b.sure>0", new { order_id });
                int online_nums = online_nums_obj.GetInt32("nums");

                if (outstock_nums != online_nums)
                {
                    throw new ResultException("缺货订单没有发货完成，不允许手动整单退货，请使用全渠道订单管理界面操作取消！");
                }
            }
        }

        /// <summary>
        /// The table name is concatenated straight into the statement, so the caller chooses it and
        /// must use the same name in AddRetailSubTemp and the check methods; this call must run
        /// before them.
        /// </summary>
        public void InsertTemp(DbBase db,string temp)
        {
            db.Execute(@"
CREATE TABLE "+temp+ @" (
	 clothing_id BIGINT,
	 nums INT
)");
        }
        /// <summary>
        /// obj must supply clothing_id and nums. Several rows for one clothing_id are allowed,
        /// because the checks group them.
        /// </summary>
        public void AddRetailSubTemp(DbBase db, string temp, dynamic obj)
        {
            db.Execute(@"insert into " + temp + @"(clothing_id,nums)
select @clothing_id,@nums", obj);
        }
        /// <summary>
        /// Builds a per-clothing balance in #temp1 and reports any clothing whose balance is below
        /// zero. The balance is the quantity sold on this sale (positive lines only), minus the
        /// quantity requested in temp, plus the signed nums of confirmed earlier returned lines.
        /// For example, 5 sold, 3 requested and earlier return lines of -3 give -1, so the request
        /// is rejected.
        /// </summary>
        public void CheckRetailPartNums(DbBase db,string temp,string id,bool allowPartReturnBillWholeReturn)
        {
            string partReturnBillWholeReturnSql="";
            // When the flag is set, earlier partial-return records that were themselves reversed
            // by a confirmed d_type 7 record no longer count against the sold quantity.
            if (allowPartReturnBillWholeReturn)
            {
                partReturnBillWholeReturnSql = @" 
                    and not exists(select 1 from u_retail aa where aa.sure>0 and aa.cz_id=a.id and aa.d_type=7) ";
            }

            string sql = @"
IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
CREATE TABLE #temp1
(
    clothing_id bigint,
    nums int
)

--所有明细
INSERT INTO #temp1(clothing_id,nums)
SELECT b.clothing_id,SUM(b.nums) AS out_nums
FROM u_retail a
LEFT JOIN u_retailsub b on a.id=b.code 
WHERE a.id = @id 
--AND ISNULL(b.states,0) !=-2 AND ISNULL(b.states,0) !=-3 
AND a.sure > 0
AND b.nums > 0
GROUP BY b.clothing_id
--HAVING SUM(b.nums) > 0

--需退货明细
insert into #temp1(clothing_id,nums)
SELECT a.clothing_id,SUM(-1 * a.nums) AS retail_nums
FROM " + temp + @" a
GROUP BY a.clothing_id

--已部分退货明细
INSERT INTO #temp1(clothing_id,nums)
SELECT b.clothing_id,SUM(b.nums) AS out_nums
FROM u_retail a
LEFT JOIN u_retailsub b on a.id=b.code 
WHERE a.cz_id = @id AND b.back=1 AND a.sure > 0 " + partReturnBillWholeReturnSql + @" GROUP BY b.clothing_id

SELECT c.clothingid,a.nums AS cy_nums
FROM
(
    SELECT t1.clothing_id,SUM(t1.nums) as nums
    FROM #temp1 t1
    GROUP BY t1.clothing_id
) AS a
INNER JOIN b_clothing c on a.clothing_id = c.id
WHERE a.nums < 0";
            DbArray arr = db.Query(sql, new {id});
            if (arr.Count > 0)
            {
                List<string> clothingid_list = arr.Select(x => x.GetString("clothingid")).ToList();
                // The message lists every over-returned clothingid, joined with commas.
                throw new ResultException("此" + string.Join(",", clothingid_list) + "款号退货数量超出，不允许此操作！");
            }
        }

        /// <summary>
        /// 检测明细中的商品是否要求销售时必须从指定仓库出库
        /// 只对非订单退货的情况进行判断
        /// </summary>
        public DbObject CheckOutStockSub(DbBase db, string id, string temp)
        {
            // Returns the id of the sale's source order when any of its by_stock_out lines has a
            // clothing_id present in temp; otherwise no order id is found. The temp name is
            // inserted through string.Format.
            string sql = string.Format(@"
select distinct b.id
from u_retail a 
inner join u_order b on a.order_id=b.id
inner join u_ordersub c on b.id=c.code 
where a.id=@id 
and isnull(c.by_stock_out,0)=1
and exists(select 1 from {0} aa where aa.clothing_id=c.clothing_id)
",temp);
            return db.QueryItem(sql, new { id });
        }
        public void CheckOutStockSubEnough(DbBase db,string order_id,string temp)
        {
            // For each clothing, the negated requested quantity is added to the quantity on
            // confirmed routed shipments for the order, and a negative result is rejected. For
            // example, 2 routed and 3 requested gives -1. A clothing item that was never routed
            // keeps only its negative row, so it is always rejected.
            string sql = string.Format(@"
IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
CREATE TABLE #temp1
(
    clothing_id bigint,
    nums int
)

--需退货明细
insert into #temp1(clothing_id,nums)
SELECT a.clothing_id,SUM(-1 * a.nums)
FROM {0} a
GROUP BY a.clothing_id

--已路由发货数
insert into #temp1(clothing_id,nums)
select b.clothing_id,sum(b.nums)
from u_order_online a 
inner join u_ordersub_online b on a.id=b.code
where a.order_id=@order_id and a.sure>0
GROUP BY b.clothing_id

SELECT c.clothingid,a.nums AS cy_nums
FROM
(
    SELECT t1.clothing_id,SUM(t1.nums) as nums
    FROM #temp1 t1
    GROUP BY t1.clothing_id
) AS a
INNER JOIN b_clothing c on a.clothing_id = c.id
WHERE a.nums < 0
",temp);
            DbArray arr = db.Query(sql,new { order_id });
            if (arr.Count > 0)
            {
                List<string> clothingid_list = arr.Select(x => x.GetString("clothingid")).ToList();
                throw new ResultException("此" + string.Join(",", clothingid_list) + "款号退货数量超出已缺货路由发货数量，不允许此操作！");
            }
        }

        public void AddStyle(DbBase db, dynamic p)
        {
            db.Insert("u_retailstyle", p);   
        }
        public DbArray OrderSingleOutIndentSub(DbBase db, string id) {
                // Negates nums, fcalcsums, vipcentum, sc_sums, acc_sums, t_sums, centum_yh,
                // ticket_yh and dk_centum, while unit prices, discounts and back are copied
                // unchanged. The inner join drops lines whose clothing row is missing.
                string sql = @"SELECT a.id,a.style_code,clothing_id,b.style_id,b.color_id,b.size_id,-nums AS nums,
    a.j_cost,a.j_price,a.x_price,discount,s_price,fcalcprice,fssums,-fcalcsums AS fcalcsums,back,
    -vipcentum AS vipcentum,vipdiscount,comment,vips_price,emp_id,a.sc_discount,a.sc_price,a.sc_sums*-1 as sc_sums,
    a.acc_price,-1*a.acc_sums as acc_sums,a.t_dis,a.t_price,-1*a.t_sums as t_sums,-1*a.centum_yh AS centum_yh,-1*a.ticket_yh AS ticket_yh,-1 * dk_centum AS dk_centum
FROM dbo.u_retailsub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE code=@id";
                return db.Query(sql,new { id });
        }
        public void AddSub(DbBase db, dynamic p)
        {
             db.Insert("u_retailsub",p);   
        }

        public DbArray OrderSingleOutIndentEmp(DbBase db, string id)
        {
            // Each staff member's share of sums is negated, so the reversing record moves the
            // credit back.
            string sql = @"SELECT emp_id,-sums as sums,comment
FROM dbo.u_retailemp
WHERE code=@id";
            return db.Query(sql, new { id });
        }
        public void AddEmp(DbBase db, dynamic p)
        {
            db.Insert("u_retailemp", p);
        }

        public DbArray OrderSingleOutIndentSkfs(DbBase db, string id)
        {
            // Payment amounts are negated, while the payment type and its byfcalc, bycard and
            // byfacc flags are copied unchanged.
            string sql = @"SELECT skfs_id,-sums as sums,comment,byfcalc,bycard,
    byfacc
FROM dbo.u_retailskfs
WHERE code=@id";
            return db.Query(sql, new { id });
        }

        public void AddSkfs(DbBase db, dynamic p)
        {
            db.Insert("u_retailskfs", p);
        }
        //重算合计信息
        public DbObject GetRetailSummany(DbBase db, string id)
        {
            // Recomputes the totals from the lines, for example spsums = sum(nums*s_price). Lines
            // of (-2, 50) and (-1, 30) give znums -3 and spsums -130, which UpdateSummany then
            // writes to the header.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@id
             ", new {id});
        }
        public void UpdateSummany(DbBase db,dynamic data,string code)
        {
            // The code argument is matched against the id column of u_retail.
            db.Update("u_retail", data,new { id = code });
        }

        public void edit_status(DbBase db, dynamic data,dynamic where)
        {
            db.Update("u_retail", data, where);
        }

        public DbObject getOrder(DbBase db, string code)
        {
            // Looks the sale up by its code column rather than its id, and returns confirmed rows
            // only.
            return db.QueryItem("select * from u_retail(nolock) where code = @code AND sure > 0", new { code });
        }

        public bool existOrder(DbBase db, string id, string code)
        {
            // Checks for a returned line on orders linked through cz_id in u_order first, and
            // falls back to u_orderext only when none is found there.
            string sql = @"select a.id from u_order a,u_ordersub b 
where a.cz_id = @id and a.id = b.code and b.back = 1";
            bool result = db.ExistsSql(sql, new { id });
            if (!result)
            {
                sql = @"select a.id from u_orderext a,u_ordersubext b 
where a.cz_id = @id and a.id = b.code and b.back = 1";
                result = db.ExistsSql(sql, new { id });
            }
            return result;
        }

        public DbObject GetPayKey(DbBase db, CloudParamEntity p)
        {
            // The row is selected by the caller's User_Id.
            return db.QueryItem("SELECT * FROM b_user_play_info where user_id=@id", new { id = p.User_Id });
        }

        public DbObject queryLog(DbBase db, string retail_id)
        {
            // Returns the incoming (io_type 1) net-pay log for the order that the sale came from.
            string sql = @"
select a.d_type,a.order_id,a.orderid,a.paymoney,a.userid,a.lfkey,a.scrkey,a.m_paytype
from s_netpay_log a
where a.order_id in (select bb.order_id from u_retail bb where bb.id=@retail_id) 
and a.io_type=1";
            return db.Single(sql, new { retail_id });
        }
        
        public void UpdateIsBirthDay(DbBase db, string id)
        {
            db.Update("u_retail", new {is_birthday=0}, new { id });
        }

        //增加多出库的销售单关联的调价单调价单据
        public void addRetailDJSkfs(DbBase db, string retail_id)
        {
            // For each u_retaildjuse row of the sale, adds a u_retaildjsub row of d_type 2 that
            // references the sale's code and date and carries use_sums negated.
            string sql = @"INSERT INTO u_retaildjsub(id,code,d_type,bill_code,bill_date,su_sums,cr_name,cr_date)
SELECT dbo.func_newid(),a.dj_id,2,b.code,b.set_date,-1*a.use_sums,b.cr_name,GETDATE()
from u_retaildjuse a,u_retail b
where a.code = b.id and b.id = @retail_id;";
            db.Execute(sql, new { retail_id });
        }

        public void addRetailDJSkfsback(DbBase db, string billcode, string retail_id)
        {
            // Same insert as addRetailDJSkfs, except that bill_code comes from billcode instead of
            // the sale's own code.
            string sql = @"INSERT INTO u_retaildjsub(id,code,d_type,bill_code,bill_date,su_sums,cr_name,cr_date)
SELECT dbo.func_newid(),a.dj_id,2,@billcode,b.set_date,-1*a.use_sums,b.cr_name,GETDATE()
from u_retaildjuse a,u_retail b
where a.code = b.id and b.id = @retail_id;";
            db.Execute(sql, new { billcode, retail_id });
        }
        /// <summary>
        /// 获取销售单信息
        /// </summary>
        public DbObject getRetailItem(DbBase db, string id)
        {
            return db.QueryItem("select * from u_retail where id = @id", new { id });
        }
        /// <summary>
        /// 验证能否修改线下支付(已经用线下支付不允许修改退货内容)
        /// </summary>
        public bool existsSkfs1(DbBase db, string id)
        {
            // True when the sale has a nonzero payment whose type in view_skfs has byout = 1.
            string sql = @"SELECT a.id
FROM dbo.u_retailskfs AS a,dbo.view_skfs AS b
WHERE a.skfs_id = b.id 
AND ISNULL(b.byout, 0) = 1
AND a.code = @id
AND ISNULL(a.sums,0) <> 0";
            return db.ExistsSql(sql, new { id });
        }

        public bool existsSkfs2(DbBase db, string id)
        {
            // Same test as existsSkfs1, but against view_skfs_sys, whose code is cast to BIGINT to
            // match skfs_id.
            string sql = @"SELECT a.id
FROM dbo.u_retailskfs AS a,dbo.view_skfs_sys AS b
WHERE a.skfs_id = CAST(b.code AS BIGINT) 
AND ISNULL(b.byout, 0) = 1
AND a.code = @id
AND ISNULL(a.sums, 0) <> 0";
 
            return db.ExistsSql(sql, new { id });
        }
        /// <summary>
        /// 获取该单相差天数
        /// </summary>
        public int checkDay(DbBase db, dynamic where)
        {
            // Returns -1 when no sale matches. DATEDIFF counts day boundaries crossed, so a sale
            // confirmed yesterday at 23:59 already counts as 1.
            int day = -1;
            DbObject item = db.QueryItem(@"SELECT DATEDIFF(day,sure_date,GETDATE()) AS DiffDate FROM dbo.u_retail WHERE id=@id;", where);
            if (item.IsEmpty()) {
                return day;
            }
            return item.GetInt32("DiffDate");
        }
        public DbObject getDate(DbBase db, string id)
        {
            return db.QueryItem(@"select * from u_retail where id = @id", new { id });
        }
        /// <summary>
        /// 获取抵抗券信息
        /// </summary>
        public bool GetRetailCentumDk(DbBase db, string id)
        {
            // True when the sale has a nonzero payment with skfs_id 2010.
            string sql = @"
SELECT TOP 1 1
FROM dbo.u_retailskfs a
WHERE a.code = @id
AND ISNULL(a.skfs_id,0) = '2010'
AND isnull(a.sums,0) <> 0";
            return db.ExistsSql(sql, new { id });
        }

        public void UpdateTicketStates(DbBase db, string id)
        {
            // Returns every voucher used on this sale to an unused state: states and sure are set
            // to 0 and the use depot, date and retail links are cleared.
            db.Execute(@"UPDATE a SET a.states = 0,a.sure = 0,use_depot_id=NULL,use_date=null,use_retail_id=null
FROM vip_ticketsub AS a
INNER JOIN (
   SELECT k2.ticket_id 
   FROM u_retail AS k1 
   INNER JOIN dbo.u_retailticket AS k2 ON k1.id = k2.code 
   WHERE k1.id = @id
) AS b ON a.id = b.ticket_id", new { id });
        }

        public DbObject getStylecolorTjPricejg(DbFactory db, string depot_id, string style_id, string color_id)
        {
            // Finds a d_type 4 price rule for this depot, style and colour whose begdate to
            // enddate range includes today's date.
            string sql = @"select * from s_followpricestyc where depot_id=@depot_id and style_id=@style_id 
and color_id=@color_id and cast(GETDATE() as date) between begdate and enddate and d_type=4;";
            return db.QueryItem(sql, new { depot_id, style_id, color_id });
        }

        public DbObject QueryXs(DbFactory db, string style_id)
        {
            // The WHERE condition on b.id turns the LEFT JOIN into a match on the style's st_year,
            // and only coefficient rows with states > 0 are considered.
            string sql = @"SELECT costxs FROM dbo.c_oefficientyear a
LEFT JOIN dbo.b_style b ON a.year=b.st_year
WHERE a.states>0 AND b.id=@style_id";
            return db.QueryItem(sql, new { style_id});
        }
        public DbArray GetRetailSub(DbBase db, string id)
        {
            // Returns the lines' clothing, style, colour and cost as stored, without any sign
            // change.
            string sql = @"SELECT a.clothing_id,b.style_id,b.color_id,a.j_cost
FROM dbo.u_retailsub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id";
            return db.Query(sql, new { id });
        }

        public int EditRetailSub(DbFactory db, dynamic data, dynamic where)
        {
            return db.Update("dbo.u_retailsub", data, where);
        }
        /// <summary>
        /// 获取销售单促销主信息
        /// </summary>
        public DbArray GetRetailPromote(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // Promotion header amounts cxsums, givenums, centum, balance and m_sums are negated
            // for the reversing record.
            sql.AppendLine(@"
SELECT id,code,salespro_id,salesact_id,-1 * cxsums AS cxsums,-1 * givenums AS givenums,
       ticket_id,-1 * centum AS centum,-1 * balance AS balance,selltype,-1 * m_sums AS m_sums
FROM dbo.u_retailsalesact
WHERE code = @id");
            return db.Query(sql.ToString(), new { id });
        }

        /// <summary>
        /// 新增促销主信息
        /// </summary>
        public void AddRetailPromote(DbBase db, dynamic data_promote)
        {
            db.Insert("u_retailsalesact", data_promote);
        }

        /// <summary>
        /// 获取销售单促销明细
        /// </summary>
        public DbArray GetRetailPromoteSub(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // Promotion line quantities and amounts are negated, while prices and discounts are
            // copied unchanged.
            sql.AppendLine(@"
SELECT id,code,salesact_id,clothing_id,-1 * nums AS nums,x_price,discount,s_price,-1 * spsums AS spsums,cxdis,cxs_price,-1 * cxsums AS cxsums,boxid
FROM dbo.u_retailsalesactsub 
WHERE code = @id");
            return db.Query(sql.ToString(), new { id });
        }

        /// <summary>
        /// 插入销售单促销明细
        /// </summary>
        public void AddRetailPromoteSub(DbBase db, dynamic data_promotesub)
        {
            db.Insert("u_retailsalesactsub", data_promotesub);
        }

        /// <summary>
        /// 获取销售单促销数量按比例
        /// </summary>
        public DbArray GetRetailPromotePro(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // Negates znums, spsums, cxsums and yhsums and adds zs_sales from the promotion
            // definition; the LEFT JOIN keeps rows whose promotion no longer exists.
            sql.AppendLine(@"
SELECT a.id,a.code,a.salespro_id,-1 * a.znums AS znums,-1 * a.spsums AS spsums,-1 * a.cxsums AS cxsums,-1 * a.yhsums AS yhsums,a.sc_scale,a.pricetype,b.zs_sales
FROM dbo.u_retailsalespro AS a
LEFT JOIN dbo.u_salespro AS b ON a.salespro_id = b.id
WHERE a.code = @id");
            return db.Query(sql.ToString(), new { id });
        }


        /// <summary>
        /// 插入促销数量按比例
        /// </summary>
        public void AddRetailPromotePro(DbBase db, dynamic data_promotepro)
        {
            db.Insert("u_retailsalespro", data_promotepro);
        }

    }
}

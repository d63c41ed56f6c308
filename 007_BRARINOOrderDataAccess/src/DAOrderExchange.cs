/*
 * Runs the SQL behind a retail return-and-exchange flow. It reads an original sale's lines
 * together with quantities already returned against it, and looks up SKUs, styles and sizes. The
 * caller names a working table: InsertTemp creates it and AddRetailSubTemp fills it with the
 * entered lines, state 1 for a return and 2 for an exchange. GetRetailSub, checkRetailPartNums,
 * CheckOutStockSubEnough, CheckOutStockSub and GetEmp then read it, so it must exist and be filled
 * first. The check methods return nothing and throw ResultException when a rule is broken; the Add
 * methods insert the new header, lines, styles, employees and payments.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Order.DataAccess
{   
    public class DAOrderExchange
    {        
        /// <summary>
        /// Returns every line of sale id, with change_nums and states starting at 0, plus
        /// enter_change_nums, the quantity already returned by documents whose cz_id is this sale.
        /// #temp2 negates return quantities and joins on change_id, so a line sold 3 and returned
        /// once with nums -2 shows enter_change_nums 2. A line with no return gets 0.
        /// </summary>
        public DbArray Query(DbBase db, string id)
        {
            StringBuilder soc = new StringBuilder();
            // Each temp table is dropped first because SELECT INTO fails when the table already
            // exists in the same session.
            soc.AppendLine(@"
IF OBJECT_ID('tempdb..#temp1')<>0 DROP TABLE #temp1
SELECT a.id AS main_id,b.id,b.style_code,c.id AS clothing_id,d.id AS style_id,c.clothingid,d.styleid,d.s_name AS style_name,e.colorid,e.colorname AS color_name,f.sizeid,b.x_price,b.discount,b.s_price,b.nums,0 AS change_nums,b.nums*b.x_price AS xpsums,b.nums*b.s_price AS spsums,0 AS states,ROW_NUMBER() OVER(ORDER BY c.clothingid,spsums,b.id) AS xuhao,'' AS tmcode
into #temp1
FROM dbo.u_retail a
LEFT JOIN dbo.u_retailsub b ON a.id=b.code 
LEFT JOIN dbo.b_clothing c ON c.id=b.clothing_id
LEFT JOIN dbo.b_style d ON d.id=c.style_id
LEFT JOIN dbo.b_color e ON e.id=c.color_id
LEFT JOIN dbo.b_size f ON f.id=c.size_id
WHERE a.id = @id
order by c.clothingid,spsums,b.id

IF OBJECT_ID('tempdb..#temp2')<>0 DROP TABLE #temp2
SELECT @id AS main_id,b.change_id,-1*b.nums AS enter_change_nums
into #temp2
FROM u_retail a
LEFT JOIN u_retailsub b ON a.id=b.code 
WHERE a.cz_id=@id AND b.back=1

SELECT a.*,isnull(b.enter_change_nums,0) AS enter_change_nums
FROM #temp1 a
LEFT JOIN #temp2 b ON a.main_id=b.main_id and a.id=b.change_id");
            return db.Query(soc.ToString(), new { id });
        }
        /// <summary>
        /// Finds the SKU only if it appears on the retail whose document code matches, not its id.
        /// GROUP BY folds repeats of the same SKU across several lines into one row.
        /// </summary>
        public DbObject CheckSkuInfoIsExistsByOut(DbBase db, string code, string clothingid)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine(@"
SELECT c.id AS clothing_id,c.clothingid,d.styleid,e.colorid,e.colorname AS color_name,f.sizeid
FROM dbo.u_retail a
LEFT JOIN dbo.u_retailsub AS b ON a.id = b.code
LEFT JOIN dbo.b_clothing AS c ON b.clothing_id = c.id
LEFT JOIN dbo.b_style AS d ON c.style_id = d.id
LEFT JOIN dbo.b_color AS e ON c.color_id = e.id
LEFT JOIN dbo.b_size AS f ON c.size_id = f.id
WHERE a.code = @code AND c.clothingid = @clothingid
GROUP BY c.id,c.clothingid,d.styleid,e.colorid,e.colorname,f.sizeid");
            return db.QueryItem(soc.ToString(), new { code, clothingid });
        }
        /// <summary>
        /// Looks the SKU up in the catalogue by clothingid alone, so an exchange may take a SKU
        /// that was not on the sale. Unlike the return lookup, it also returns style_id.
        /// </summary>
        public DbObject CheckSkuInfoIsExistsByChange(DbBase db, string code, string clothingid)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine(@"SELECT c.id AS clothing_id,c.clothingid,d.id AS style_id,d.styleid,e.colorid,e.colorname AS color_name,f.sizeid
FROM dbo.b_clothing c
LEFT JOIN dbo.b_style AS d ON c.style_id=d.id
LEFT JOIN dbo.b_color AS e ON c.color_id=e.id
LEFT JOIN dbo.b_size AS f ON c.size_id=f.id
WHERE c.clothingid = @clothingid
GROUP BY c.id,c.clothingid,d.id,d.styleid,e.colorid,e.colorname,f.sizeid");
            return db.QueryItem(soc.ToString(), new { code, clothingid });
        }

        /// <summary>
        /// The type argument picks the style column to match: 0 styleid, 1 s_name, 2 helpid. Any
        /// other value adds no WHERE clause and returns sizes for every style. Because the joins
        /// are LEFT joins, a style with no size rows still returns one row with null size fields.
        /// </summary>
        public DbArray GetStyleSizes(DbBase db,string data, int type)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine(@"
SELECT c.id AS size_id,c.sizeid,c.sizename
FROM dbo.b_style a
LEFT JOIN b_stylesubs b ON a.id=b.style_id
LEFT JOIN b_size c ON b.size_id=c.id");

            if (type == 0)
            {
                soc.AppendLine("WHERE a.styleid = @data");
                
            }
            if (type == 1)
            {
                soc.AppendLine("WHERE a.s_name = @data");
               
            }
            if (type == 2)
            {
                soc.AppendLine("WHERE a.helpid = @data");  
            }
            
            soc.AppendLine("ORDER BY c.showorder,c.sizeid");
            
            DbArray array = db.Query(soc.ToString(), new { data });
            return array;
        }

        /// <summary>
        /// Uses the same type-to-column mapping as GetStyleSizes and returns true as soon as one
        /// style matches.
        /// </summary>
        public bool checkStyle(DbBase db, string data, int type)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine("SELECT TOP 1 1 FROM dbo.b_style AS a");

            if (type == 0)
            {
                soc.AppendLine("WHERE a.styleid = @data");               
            }
            if (type == 1)
            {
                soc.AppendLine("WHERE a.s_name = @data");
            }
            if (type == 2)
            {
                soc.AppendLine("WHERE a.helpid = @data");
            }

            return db.ExistsSql(soc.ToString(), new { data });
        }

        /// <summary>
        /// Lists every SKU of the matching style with its colour, ordered by colour code, using the
        /// same type mapping as GetStyleSizes.
        /// </summary>
        public DbArray GetStyleClothings(DbBase db, string data, int type)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine(@"
SELECT a.id AS clothing_id,a.style_id,a.color_id,a.size_id,c.colorid,c.colorname
FROM b_clothing a 
LEFT JOIN dbo.b_style b ON a.style_id = b.id
LEFT JOIN dbo.b_color c ON a.color_id = c.id");

            if (type == 0)
            {
                soc.AppendLine("WHERE b.styleid = @data");
                
            }
            if (type == 1)
            {
                soc.AppendLine("WHERE b.s_name = @data");
                
            }
            if (type == 2)
            {
                soc.AppendLine("WHERE b.helpid = @data");
               
            }

            soc.AppendLine("ORDER BY colorid");

            DbArray array = db.Query(soc.ToString(), new { data });
            return array;
        }

        /// <summary>
        /// True when sale old_id has a non-zero payment under one of the three listed payment ids,
        /// and view_skfs marks that payment with byout = 1.
        /// </summary>
        public bool CheckRetailSkfs1(DbBase db, string old_id)
        {
            return db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_retailskfs AS a,dbo.view_skfs AS b
WHERE a.skfs_id = b.id 
AND ISNULL(b.byout, 0) = 1 
AND a.skfs_id IN (2007,2010,2008)
AND a.code = @old_id
AND ISNULL(a.sums,0) <> 0", new { old_id });
        }

        /// <summary>
        /// Matches the payment against view_skfs_sys, whose code is cast to BIGINT for the join.
        /// Unlike CheckRetailSkfs1, it applies no byout filter.
        /// </summary>
        public bool CheckRetailSkfs2(DbBase db, string old_id)
        {
            return db.ExistsSql(@"
SELECT TOP 1 1
FROM dbo.u_retailskfs AS a,dbo.view_skfs_sys AS t1
WHERE a.code = @old_id 
AND a.skfs_id = CAST(t1.code AS BIGINT) 
AND a.skfs_id IN (2007,2010,2008)
AND ISNULL(a.sums,0) <> 0", new { old_id });
        }

        /// <summary>
        /// The columns created here are the ones later read by name: id and states in GetRetailSub,
        /// clothing_id, change_nums and states in the quantity checks, and tmcode in GetEmp.
        /// Renaming one breaks those queries.
        /// </summary>
        public void InsertTemp(DbBase db, string temp)
        {
            db.Execute(@"CREATE TABLE " + temp + @" (
	 id BIGINT,
     tmcode varchar(50),
	 style_code BIGINT,
	 clothingid varchar(50),
	 clothing_id BIGINT,
	 states INT,
     change_nums int
)");

        }

        /// <summary>
        /// True when the working table holds at least one row.
        /// </summary>
        public bool GetRetailSubTemp(DbBase db, string temp)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine("SELECT top 1 1 FROM " + temp+ " a");
            
            return db.ExistsSql(soc.ToString(), new { });
        }

        /// <summary>
        /// obj must expose all seven named values, because each is bound as a SQL parameter.
        /// </summary>
        public void AddRetailSubTemp(DbBase db, string temp, object obj)
        {
            db.Execute("insert into " + temp + @"(id,tmcode,style_code,clothing_id,clothingid,states,change_nums)
SELECT @id,@tmcode,@style_code,@clothing_id,@clothingid,@states,@change_nums", obj);

        }

        /// <summary>
        /// Like CheckRetailSkfs1, but any payment id flagged byout counts as long as its amount is
        /// not zero.
        /// </summary>
        public bool existsSkfs1(DbBase db, string id)
        {
            string sql = @"SELECT a.id
FROM dbo.u_retailskfs AS a,dbo.view_skfs AS b
WHERE a.skfs_id = b.id 
AND ISNULL(b.byout, 0) = 1
AND a.code = @id
AND ISNULL(a.sums,0) <> 0";

            return db.ExistsSql(sql, new { id });

        }
        
        /// <summary>
        /// Matches view_skfs_sys by code cast to BIGINT and requires byout = 1 there, with any
        /// payment id.
        /// </summary>
        public bool existsSkfs2(DbBase db, string id){
            string sql = @"SELECT a.id
FROM dbo.u_retailskfs AS a,dbo.view_skfs_sys AS b
WHERE a.skfs_id = CAST(b.code AS BIGINT) 
AND ISNULL(b.byout, 0) = 1
AND a.code = @id
AND ISNULL(a.sums, 0) <> 0";

            return db.ExistsSql(sql, new { id });

        }

        /// <summary>
        /// Looks the header up by document code and returns all of its columns.
        /// </summary>
        public DbObject GetRetail(DbBase db, string code)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine("SELECT * FROM dbo.u_retail a WHERE a.code=@code");
            return db.QueryItem(soc.ToString(), new { code });
        }
        /// <summary>
        /// Builds the new document's lines from the original lines of sale id that appear in the
        /// working table. State 1 rows become return lines: quantity and every sum column are
        /// negated, back is 1 and states is -2. For example, nums 2 with fssums 200 becomes -2 and
        /// -200. State 2 rows keep the original values but take the working table's clothing_id,
        /// which is the replacement SKU. Each line gets a fresh style_code from func_id.
        /// </summary>
        public DbArray GetRetailSub(DbBase db, string temp, string id)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine(@"
--退货
SELECT a.id AS old_subid,-2 AS states,dbo.func_id() AS style_code,a.clothing_id,-1*nums AS nums,j_cost,j_price,x_price,discount,s_price,fcalcprice,-1*fssums AS fssums,-1*fcalcsums AS fcalcsums,1 AS back,-1*vipcentum AS vipcentum,vipdiscount,comment,vips_price,emp_id,a.t_dis,a.t_price,-1*a.t_sums AS t_sums,sc_discount,sc_price,-1*sc_sums AS sc_sums,a.cx_discount,a.cx_price,-1*a.cx_sums AS cx_sums,a.acc_price AS acc_price,-1*a.acc_sums AS acc_sums,-1 * a.centum_yh AS centum_yh,-1 * a.ticket_yh AS ticket_yh,-1 * a.dk_centum AS dk_centum
FROM dbo.u_retailsub a
INNER JOIN " + temp + @" b ON a.id=b.id
WHERE a.code=@id AND b.states=1
UNION ALL
--换货
SELECT a.id AS old_subid,NULL AS states,dbo.func_id() AS style_code,b.clothing_id,nums,j_cost,j_price,x_price,discount,s_price,fcalcprice,fssums,fcalcsums,back,vipcentum,vipdiscount,comment,vips_price,emp_id,a.t_dis,a.t_price,a.t_sums,sc_discount,sc_price,sc_sums,a.cx_discount,a.cx_price,a.cx_sums,a.acc_price,a.acc_sums,a.centum_yh,a.ticket_yh,a.dk_centum
FROM dbo.u_retailsub a
INNER JOIN " + temp + @" b ON a.id=b.id
WHERE a.code=@id AND b.states=2");
            return db.Query(soc.ToString(), new { id });
        }
        /// <summary>
        /// Reads the lines of the document id and builds one style row per line, whose id is the
        /// line's style_code. Return lines (back = 1) get box ids TL0001, TL0002… and the other
        /// lines HL0001…, each numbered separately in clothing_id order. Padding keeps the last
        /// four digits, so row 7 becomes 0007 and row 12345 becomes 2345.
        /// </summary>
        public DbArray GetRetailStyle(DbBase db, string temp, string id)
        {
            StringBuilder soc = new StringBuilder();
            soc.AppendLine(@"SELECT style_code AS id,-2 AS states,'TL'+RIGHT('0000'+CAST(ROW_NUMBER() OVER(ORDER BY a.clothing_id) AS nvarchar(50)),4) AS boxid,b.style_id,a.nums AS nums,
a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_retailsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE back=1 and a.code=@id
UNION ALL 
SELECT style_code AS id,0 AS states,'HL'+RIGHT('0000'+CAST(ROW_NUMBER() OVER(ORDER BY a.clothing_id) AS nvarchar(50)),4) AS boxid,b.style_id,a.nums,
a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_retailsub a
LEFT JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE back=0 and a.code=@id");
            return db.Query(soc.ToString(), new { id });
        }
        /// <summary>
        /// Copies the sale's employees with sums reset to 0, ready to attach to the new document.
        /// </summary>
        public DbArray OrderSingleOutIndentEmp(DbBase db, string id)
        {
            string sql = @"SELECT emp_id,0 AS sums,comment
FROM dbo.u_retailemp
WHERE code=@id";
            return db.Query(sql, new { id });
        }
        public void AddEmp(DbBase db, object p)
        {
            db.Insert("u_retailemp", p);
        }
        /// <summary>
        /// Returns only the working-table rows that carry a non-empty barcode.
        /// </summary>
        public DbArray GetEmp(DbBase db, string temp)
        {
            return db.Query("SELECT * FROM " + temp + " WHERE isnull(tmcode,'')!=''");
        }
        /// <summary>
        /// Reads the payment-method id from b_looksub group 2001 whose name is the cash label.
        /// </summary>
        public DbObject GetSkfs(DbBase db, string id)
        {
            string sql = @"SELECT id AS skfs_id
FROM dbo.b_looksub
WHERE code = '2001' and name ='现金'";
            return db.QueryItem(sql, new { id });
        }
        public void AddSkfs(DbBase db, object p)
        {
            db.Insert("u_retailskfs", p);
        }

        /// <summary>
        /// Totals quantity and the quantity-weighted cost, list, sale and purchase amounts over all
        /// lines of the document.
        /// </summary>
        public DbObject GetRetailSummany(DbBase db, string id)
        {
            return db.Single(@"
SELECT sum(nums) AS znums,sum(nums*s_price) AS spsums,sum(nums*j_cost) AS jcsums,
       sum(nums*x_price) AS xpsums,sum(nums*j_price) AS jpsums 
FROM u_retailsub WHERE code = @id
             ", new { id });
        }

        /// <summary>
        /// code is matched against u_retail.id, so callers must pass the document id, not its
        /// document code.
        /// </summary>
        public void UpdateSummany(DbBase db, object data, string code)
        {
            db.Update("u_retail", data, new { id = code });
        }

        public void edit_status(DbBase db, object data, object WHERE)
        {
            db.Update("u_retail", data, WHERE);
        }
        /// <summary>
        /// Resolves the document code to its id and the clothingid to its SKU id. It then compares
        /// the quantity sold per SKU, ignoring lines in state -2, with the total already returned
        /// through linked documents. It throws when the two are equal, meaning nothing of that SKU
        /// is left to return. For example, sold 3 and returned -1 then -2 gives out_nums 3, so it
        /// throws. Only equality is tested.
        /// </summary>
        public void checkRetailPart(DbBase db, string code, string clothingid)
        {
            string sql = @"
DECLARE @id BIGINT,@clothing_id BIGINT
SELECT @id=a.id FROM dbo.u_retail AS a WHERE a.code=@code
SELECT @clothing_id=a.id FROM dbo.b_clothing AS a WHERE a.clothingid=@clothingid

--销售单
IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
SELECT a.id,b.clothing_id,SUM(b.nums) AS retail_nums
INTO #temp1
FROM u_retail a
LEFT JOIN u_retailsub b ON a.id=b.code 
WHERE a.id=@id AND ISNULL(b.states,0) !=-2
GROUP BY a.id,b.clothing_id

--部分退货
IF OBJECT_ID('tempdb..#temp2') <> 0 DROP TABLE #temp2
SELECT a.cz_id AS id,b.clothing_id,SUM(-1*b.nums) AS out_nums
INTO #temp2
FROM u_retail a
LEFT JOIN u_retailsub b ON a.id=b.code 
WHERE a.cz_id=@id AND b.back=1
GROUP BY a.cz_id,b.clothing_id

SELECT TOP 1 1
FROM #temp1 a
INNER JOIN #temp2 b ON a.id=b.id AND b.clothing_id = a.clothing_id
WHERE a.retail_nums = b.out_nums AND a.clothing_id = @clothing_id";
            if (db.ExistsSql(sql, new { code, clothingid }))
            {
                throw new ResultException("此款号退货数量超出，不允许此操作！");
            }
        }

        public DbObject CheckOutStockSub(DbBase db, string id, string temp)
        {
            // Returns the distinct id of the order linked to the sale that has stock-out lines for
            // any SKU present in the working table.
            string sql = $@"
SELECT distinct b.id
FROM u_retail a 
inner join u_order b ON a.order_id=b.id
inner join u_ordersub c ON b.id=c.code 
WHERE a.id=@id 
and isnull(c.by_stock_out,0)=1
and exists(SELECT 1 FROM {temp} aa WHERE aa.clothing_id=c.clothing_id)";
            return db.QueryItem(sql, new { id });
        }

        //判断换货的款色是否超过路由发货的款色
        public void CheckOutStockSubEnough(DbBase db, string order_id, string temp)
        {
            // Per SKU, adds the negated change_nums of state 1 working rows to the quantity
            // shipped by confirmed (sure > 0) online orders of order_id. It throws listing every
            // SKU whose net is negative. For example, change_nums 5 against 3 shipped gives -2, so
            // it throws; SKUs not in the working table can only be non-negative.
            string sql = $@"
IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
CREATE TABLE #temp1
(
    clothing_id bigint,
    nums int
)

--需换货明细
insert into #temp1(clothing_id,nums)
SELECT a.clothing_id,SUM(-1 * a.change_nums)
FROM " + temp + @" a
WHERE a.states = 1
GROUP BY a.clothing_id

--已路由发货数
insert into #temp1(clothing_id,nums)
SELECT b.clothing_id,sum(b.nums)
FROM u_order_online a 
inner join u_ordersub_online b ON a.id=b.code
WHERE a.order_id=@order_id and a.sure>0
GROUP BY b.clothing_id

SELECT c.clothingid,a.nums AS cy_nums
FROM
(
    SELECT t1.clothing_id,SUM(t1.nums) AS nums
    FROM #temp1 t1
    GROUP BY t1.clothing_id
) AS a
INNER JOIN b_clothing c ON a.clothing_id = c.id
WHERE a.nums < 0
";
            DbArray array = db.Query(sql, new { order_id });
            if (array.Count > 0)
            {
                var clothingids = array.Select(x => x.GetString("clothingid")).ToList();
                throw new ResultException("此" + string.Join(",", clothingids) + "款号换货数量超出已缺货路由发货数量，不允许此操作！");
            }
        }

        /// <summary>
        /// 判断退换货时换货数量是否大于销售数量
        /// </summary>
        /// <param name="db"></param>
        /// <param name="temp"></param>
        /// <param name="id"></param>
        public void checkRetailPartNums(DbBase db, string temp, string id)
        {
            // Per SKU, adds prior returns through cz_id to the state 1 change_nums now entered and
            // compares the total with the quantity sold, excluding state -2 lines. cy_nums is the
            // excess: sold 3, returned 1 earlier and 3 entered now gives 4 > 3, so it throws with
            // cy_nums 1.
            string sql = @"
--销售单
IF OBJECT_ID('tempdb..#temp1') <> 0 DROP TABLE #temp1
SELECT a.id,b.clothing_id,SUM(b.nums) AS retail_nums
INTO #temp1
FROM u_retail a
LEFT JOIN u_retailsub b ON a.id=b.code 
WHERE a.id=@id AND ISNULL(b.states,0) !=-2
GROUP BY a.id,b.clothing_id

--部分退货
IF OBJECT_ID('tempdb..#temp2') <> 0 DROP TABLE #temp2
SELECT a.cz_id AS id,b.clothing_id,SUM(-1*b.nums) AS out_nums
INTO #temp2
FROM u_retail a
LEFT JOIN u_retailsub b ON a.id=b.code 
WHERE a.cz_id=@id AND b.back=1
GROUP BY a.cz_id,b.clothing_id

--录入的换货退货
INSERT INTO #temp2(id,clothing_id,out_nums)
SELECT @id,a.clothing_id,SUM(a.change_nums) AS out_nums
FROM " + temp + @" a
WHERE a.states = 1
GROUP BY a.clothing_id

SELECT c.clothingid,b.out_nums - a.retail_nums AS cy_nums
FROM #temp1 a
INNER JOIN (
    SELECT t2.id,t2.clothing_id,SUM(t2.out_nums) AS out_nums FROM #temp2 t2 GROUP BY t2.id,t2.clothing_id
) AS b ON a.id = b.id AND b.clothing_id = a.clothing_id
inner join b_clothing c ON a.clothing_id = c.id
WHERE a.retail_nums < b.out_nums";

            DbArray array = db.Query(sql, new { id });
            if (array.Count > 0)
            {
                var clothingids = array.Select(x => x.GetString("clothingid")).ToList();
                throw new ResultException("此" + string.Join(",", clothingids) + "款号退货数量超出，不允许此操作！");
            }
        }

        /// <summary>
        /// 判断销售单是否已经整单退货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        public void checkRetail(DbBase db, string id)
        {
            // Blocks the operation when any document of d_type 7 references this sale through
            // cz_id.
            string eid = @"SELECT * FROM u_retail(nolock) WHERE cz_id = @id AND d_type=7";
            if (db.ExistsSql(eid, new { id }))
            {
                throw new ResultException("销售单已整单退货，不允许此操作！");
            }
        }
        /// <summary>
        /// Add, AddSub and AddStyle insert the row objects as given; each line's style_code ties it
        /// to the style row built with that id.
        /// </summary>
        public void Add(DbBase db, object p)
        {
            db.Insert("u_retail", p);
        }

        public void AddSub(DbBase db, object p)
        {
            db.Insert("u_retailsub", p);
        }
        
        public void AddStyle(DbBase db, object p)
        {
            db.Insert("u_retailstyle", p);
        }

        /// <summary>
        /// Writes to the label database handle, not the order database used by the other inserts.
        /// </summary>
        public void AddTmFormLIst(DbLabel db, object data)
        {
            db.Insert("tm_formlist", data);
        }
        public DbObject SelDepot(DbFactory db, string depot_id)
        {
            string sql = @"select * from b_depot where id=@depot_id";
            return db.QueryItem(sql, new { depot_id });
        }
        //检查零售单是否少货
        public bool CheckStock(DbFactory db, string id)
        {
            StringBuilder soc = new StringBuilder();
            // Sums the sale's quantity per depot and SKU, and returns true if any SKU exceeds
            // k_num in b_stock for that depot. A missing stock row counts as 0, so selling 2 with
            // no row, or against k_num 1, returns true.
            soc.AppendLine(@"IF OBJECT_ID('tempdb..#temp') <> 0 DROP TABLE #temp
SELECT a.depot_id,b.clothing_id,SUM(b.nums) AS nums 
INTO #temp
FROM dbo.u_retail AS a
INNER JOIN dbo.u_retailsub AS b ON a.id = b.code
WHERE a.id = @id
GROUP BY a.depot_id,b.clothing_id

SELECT TOP 1 1
FROM #temp AS a
LEFT JOIN b_stock(nolock) AS b ON b.depot_id = a.depot_id AND b.clothing_id = a.clothing_id
WHERE ISNULL(a.nums,0) - ISNULL(b.k_num,0) > 0");
            return db.ExistsSql(soc.ToString(), new { id });
        }

        //检查共享定义的是否少货
        public bool checkStockShare(DbFactory db, string id)
        {
            // Only SKUs whose style and depot both have STOCK_SHARE_FLAG = 1 are tested. Their
            // sold quantity is compared with p_num in b_stock_share, joined by SKU only, and a
            // missing share row counts as 0.
            string sql = $@"SELECT TOP 1 1
FROM 
(
	SELECT bb.depot_id,aa.clothing_id,SUM(aa.nums) AS nums
	FROM u_retailsub aa INNER JOIN u_retail bb ON aa.code=bb.id
	WHERE bb.id=@id
	GROUP BY bb.depot_id,aa.clothing_id
)a
LEFT JOIN b_stock_share b ON a.clothing_id=b.clothing_id
LEFT JOIN B_CLOTHING c ON a.clothing_id=c.id
LEFT JOIN B_STYLE d ON c.style_id=d.id
LEFT JOIN B_DEPOT e ON e.id=a.depot_id
WHERE ISNULL(b.p_num,0)<ISNULL(a.nums,0)
AND ISNULL(d.STOCK_SHARE_FLAG,0)=1
AND ISNULL(E.STOCK_SHARE_FLAG,0)=1

;";

            return db.ExistsSql(sql, new { id });
        }

    }
}

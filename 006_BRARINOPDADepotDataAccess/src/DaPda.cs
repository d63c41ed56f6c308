/*
 * Data-access helpers for handheld depot work that accept a DbBase and run their SQL through
 * As<DbFactory>. They read style details, images and stock, number and total temporary boxes, and
 * stage inventory bills in the u_inventoryext tables. From there inventoryextToinventory copies
 * the header, style lines and item lines into the u_inventory tables while the target is still at
 * states 0. Totals are stored on header rows and recomputed from detail lines, so
 * updateInventorysummany, updateBoxSummary and refreshSummary are meant to run after the lines
 * change. No state is kept between calls.
 */
using Cloud.Public;
using System.Data;
using System;
using System.Data.SqlClient;
using System.Data.Common;
namespace BRARINO.PDADepot.DataAccess
{
	public class DAPda
	{
        public DbObject GetStyleInfo(DbBase db, string depot_id, string style_id)
        {
            // The batch fills a temp table, dropped first so a leftover #tmp_data on the
            // connection does not break SELECT INTO, and then refines it in steps. Seat ids for
            // the style are joined with commas by FOR XML PATH and STUFF removes the leading
            // comma, so seats A3 and A1 give "A3,A1" in descending order. scdh and zjdh take the
            // earliest and latest sure_date of confirmed receipts of the style in any depot. ddts
            // counts days since scdh; with no confirmed receipt the dates are NULL and ddts is 0.
            string sql = @"
--declare @style_id bigint=5173139237283139069
--declare @depot_id bigint=5434594156817741739

IF OBJECT_ID(N'tempdb.dbo.#tmp_data') IS NOT NULL DROP TABLE #tmp_data;
select a.styleid,a.s_name as stylename,'' as cb,isnull(b.[name],'') as brandname,a.x_price,
cast(0 as int) as ddts,cast('' as varchar(33)) as scdh,cast('' as varchar(33)) as zjdh,
STUFF((
SELECT ','+seatid FROM view_depot_clothing_seat aa 
inner join b_seat bb(NOLOCK) on aa.seat_id=bb.id 
where aa.style_id=a.id
GROUP BY BB.seatid
order by bb.seatid desc
for xml path('')
),1,1,'') as styseat
into #tmp_data
from b_style a left join b_looksub b on(b.lookid='1000' and a.brand_id=b.id)
where a.id=@style_id

update a set a.scdh=b.scdh,a.zjdh=b.zjdh
from #tmp_data a left join
(
	select cast(min(aa.sure_date) as date) as scdh, cast(max(aa.sure_date) as date) as zjdh
	from u_indepot aa inner join u_indepotstyle bb on aa.id=bb.code
	where aa.sure>0 and bb.style_id=@style_id
	--and aa.depot_id=@depot_id
)b on 1=1

update a set a.ddts=DATEDIFF(day,isnull(a.scdh,getdate()),getdate())
from #tmp_data a

select top 1 * from #tmp_data

";

            // Only the first row of the temp table is returned.
            return db.As<DbFactory>().QueryItem(sql, new { style_id = style_id, depot_id = depot_id });
        }

		public DbArray QueryStyleStock(DbBase db,string depot_id,string style_id,string d_type)
		{
			string sql = "";
			// d_type picks the grouping: "1" totals stock per depot, "2" per depot and colour, "3"
			// per depot, colour and size in the size's showorder. In every case zero totals are
			// left out and the given depot sorts first.
			if (d_type == "1")
			{
				sql = @"

select b.s_name as depotname,isnull(sum(a.k_num),0) as nums
from view_b_stock a left join b_depot b(nolock) on a.depot_id=b.id
left join b_clothing c(nolock) on a.clothing_id=c.id
where c.style_id=@style_id
group by b.id,b.depotid,b.s_name
having isnull(sum(a.k_num),0)<>0
order by case when b.id=@depot_id then 0 else 1 end,b.depotid
";
			}
			else if (d_type == "2")
			{
				sql = @"
select b.s_name as depotname,d.colorname,isnull(sum(a.k_num),0) as nums
from view_b_stock a left join b_depot b(nolock) on a.depot_id=b.id
left join b_clothing c(nolock) on a.clothing_id=c.id
left join b_color d(nolock) on c.color_id=d.id
where c.style_id=@style_id
group by b.id,b.depotid,b.s_name,d.colorname
having isnull(sum(a.k_num),0)<>0
order by case when b.id=@depot_id then 0 else 1 end,b.depotid,d.colorname
";
			}
			else if (d_type == "3")
			{
				sql = @"
select b.s_name as depotname,d.colorname,e.sizename,isnull(sum(a.k_num),0) as nums
from view_b_stock a left join b_depot b(nolock) on a.depot_id=b.id
left join b_clothing c(nolock) on a.clothing_id=c.id
left join b_color d(nolock) on c.color_id=d.id
left join b_size e(nolock) on c.size_id=e.id
where c.style_id=@style_id
group by b.id,b.depotid,b.s_name,d.colorname,e.sizename,e.showorder
having isnull(sum(a.k_num),0)<>0
order by case when b.id=@depot_id then 0 else 1 end,b.depotid,d.colorname,e.showorder
";
			}
			// The same two parameters are passed whichever query was chosen.
			return db.As<DbFactory>().Query(sql, new { depot_id = depot_id, style_id = style_id });
		}

		public DbObject GetStyle (DbBase db, string style_id)
		{
			string sql = "select image_url from b_style where id=@id";
			// Reads the style-level image; GetStylec reads the image for one colour of the style
			// from b_stylesubc.
			return db.As<DbFactory>().QueryItem(sql, new { id = style_id });
		}

		public DbObject GetStylec(DbBase db, string style_id, string color_id)
		{
			string sql = @"select image_url from b_stylesubc where style_id=@style_id and color_id=@color_id";
           
			return db.As<DbFactory>().QueryItem(sql, new { style_id = style_id, color_id = color_id });
		}

        /// <summary>
        /// 取下一个箱号
        /// </summary>
        public int getBox(DbBase db, string cz_id)
        {
            // ISNULL around MAX makes a cz_id with no boxes start from 0, so its first box is
            // number 1.
            var sql = "select isnull(max(sellbox),0) as sellbox from u_tmbox where cz_id = @cz_id";
            var dt = db.As<DbFactory>().QueryTable(sql, new { cz_id = cz_id});
            int box = (int) dt.Rows[0]["sellbox"];
            // The next number is one more than the highest used: boxes up to 4 give 5. Nothing is
            // written here, so the number is reserved only once a box row with it is saved.
            return ++box;
        }

        /// <summary>
        /// 更新箱子汇总数量
        /// </summary>
        public void updateBoxSummary(DbBase db, string id)
        {
            // The CTE always yields one row, so a box with no lines gets znums 0 rather than NULL.
            var sql = @"with sub as
(
    select @id as code,sum(nums) as znums from u_tmboxsub where code=@id
)
update a
set a.znums = isnull(b.znums,0)
from u_tmbox a,sub b where a.id=b.code;";
            db.As<DbFactory>().Execute(sql, new { id = id });
            return;
        }

        /// <summary>
        /// 编辑盒子
        /// </summary>
        public void EditTmboxSub(DbBase db, object p)
        {
            // Unlike addSub this merges on the line id, not on code and clothing_id; an existing
            // id adds nums to the stored quantity and stamps update_date, a new id inserts the
            // line.
            var sql = @"MERGE INTO dbo.u_tmboxsub AS aa
USING
(
	SELECT @id AS id,@code AS code,@clothing_id AS clothing_id,@nums AS nums
) AS bb ON aa.id=bb.id
WHEN NOT MATCHED 
THEN INSERT(id,code,clothing_id,nums,update_date)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums,getdate())
WHEN MATCHED THEN 
UPDATE SET aa.nums= isnull(aa.nums,0) + isnull(bb.nums,0),aa.update_date=getdate();";
            db.As<DbFactory>().Execute(sql, p);
            return;
        }

        /// <summary>
        /// 取箱明细
        /// </summary>
        public DbObject gettmbox(DbBase db, string id)
        {
            var sql = "select * from u_tmbox where id=@id";
            return db.As<DbFactory>().QueryItem(sql, new { id= id });
        }

        /// <summary>
        /// 保存临时箱子明细
        /// </summary>
        public void addtmbox(DbBase db, object data)
        {
            db.As<DbFactory>().Insert("u_tmbox", data);
        }

        /// <summary>
        /// 取通货销售单
        /// </summary>
        public DbObject getsell(DbBase db, string id)
        {
            var sql = "select * from u_sell where id=@id";
            return db.As<DbFactory>().Single(sql, new { id = id });
        }
        public   DbObject getselljh(DbBase db, string id)
        {
            var sql = "select * from u_selljh where id=@id";
            return db.As<DbFactory>().Single(sql, new { id = id });
        }

        /// <summary>
        /// 取要校对的单
        /// </summary>
        public DbObject getindepot(DbBase db, string id)
        {
            // Only bills still at states 0 are returned, so a bill whose state has moved on reads
            // as null here.
            var sql = "select * from u_inventoryext where id=@id and states=0";
            return db.As<DbFactory>().Single(sql, new { id = id });
        }

        /// <summary>
        /// 复核时保存数据
        /// </summary>
        public   void addindepot(DbBase db, object data)
        {
            db.As<DbFactory>().Insert ("u_indepot", data);
        }



        public  void adducodeuse(DbLabel db, string sql)
        {
            // The caller's SQL text runs as given, with no parameters.
            db.As<DbFactory>().Execute(sql, null);
        }

        public  void addoutdepot(DbBase db, object data)
        {
            db.As<DbFactory>().Insert("u_outdepot", data);
        }

        public   void addinventoryext(DbBase db, object data)
        {
            db.As<DbFactory>().Insert("u_inventoryext", data);
        }

        public   DataTable GetInventorySummany(DbBase db, string code)
        {
            // Same totals as the u_inventory version, but summed over the staging lines in
            // u_inventoryextsub.
            string sql = @"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_inventoryextsub where code=@code";

            return db.As<DbFactory>().QueryTable(sql, new { code = code });

        }
        /// <summary>
        /// 更新库存明细
        /// </summary>
        public   void updateInventorysummany(DbBase db, string code)
        {
            // Rows[0] is always present because the aggregate returns one row; with no lines the
            // NULL sums are written as they are.
            DataTable tmp = GetInventorySummany(db, code);
            var dr = tmp.Rows[0];
            var summary = new
            {
                znums = dr["znums"],
                spsums = dr["spsums"],
                jcsums = dr["jcsums"],
                xpsums = dr["xpsums"],
                jpsums = dr["jpsums"],
            };
            // Totals are written to the staging header u_inventoryext, whose id equals the line
            // code.
            db.As<DbFactory>().Update("u_inventoryext", summary, new { id = code });
        }

        public   void addoutindentsq(DbBase db, object data)
        {
            db.As<DbFactory>().Insert("u_outindentsq", data);
        }

        public   void addthfh(DbBase db, object data)
        {
            db.As<DbFactory>().Insert("u_outindentset", data);
        }

        public   void addtqdbfh(DbBase db, object data)
        {
            db.As<DbFactory>().Insert("u_move", data);
        }
        public   void addkqdbfh(DbBase db, object data)
        {
            db.As<DbFactory>().Insert("u_msell", data);
        }

        /// <summary>
        /// 校对入库前需要的临时数据处理
        /// </summary>
        public void inventoryextToinventory(DbBase db, string id)
        {
            // The copy runs only while the target u_inventory row has states 0. When no row exists
            // yet, the SELECT assigns nothing and @states keeps 0, so the first copy always goes
            // ahead. Header, style lines (matched on code, boxid and style_id) and item lines
            // (matched on code and clothing_id) are upserted in that order. Matched headers keep
            // their chk and sure columns, and target lines with no staging counterpart are left in
            // place.
            string sql = @"
declare @states int=0;
select @states=states from u_inventory where id=@id;
if(@states=0)
begin

merge into u_inventory as t
using(select * from u_inventoryext where id=@id) as s
on(s.id=t.id)
when matched then update set t.[states]=s.[states],t.[code]=s.code,t.[bill]=s.bill,t.[selltype]=s.[selltype],t.[d_type]=s.d_type,t.[cyref]=s.cyref,t.[depot_id]=s.depot_id,
t.[merchant_id]=s.merchant_id,t.[set_date]=s.set_date,t.[znums]=s.znums,t.[dnums]=s.dnums,t.[spsums]=s.spsums,t.[xpsums]=s.xpsums,t.[jcsums]=s.jcsums
,t.[jpsums]=s.jpsums,t.[update_date]=getdate(),t.[comment]=s.comment,t.[byref]=s.byref,t.[cz_id]=s.cz_id,t.[wms_states]=s.wms_states,t.[salestype]=s.salestype,t.[cz_code]=s.cz_code
when not matched then insert([id]
      ,[states]
      ,[code]
      ,[bill]
      ,[selltype]
      ,[d_type]
      ,[cyref]
      ,[depot_id]
      ,[merchant_id]
      ,[set_date]
      ,[znums]
      ,[dnums]
      ,[spsums]
      ,[xpsums]
      ,[jcsums]
      ,[jpsums]
      ,[crdate]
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
      ,[cr_user]
      ,[cr_name]
      ,[update_name]
      ,[update_date]
      ,[comment]
      ,[byref]
      ,[cz_id]
      ,[wms_states]
      ,[salestype]
      ,[cz_code])
values(s.[id]
      ,s.[states]
      ,s.[code]
      ,s.[bill]
      ,s.[selltype]
      ,s.[d_type]
      ,s.[cyref]
      ,s.[depot_id]
      ,s.[merchant_id]
      ,s.[set_date]
      ,s.[znums]
      ,s.[dnums]
      ,s.[spsums]
      ,s.[xpsums]
      ,s.[jcsums]
      ,s.[jpsums]
      ,s.[crdate]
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
      ,s.[cr_user]
      ,s.[cr_name]
      ,s.[update_name]
      ,s.[update_date]
      ,s.[comment]
      ,s.[byref]
      ,s.[cz_id]
      ,s.[wms_states]
      ,s.[salestype]
      ,s.[cz_code]);

merge into u_inventorystyle as t
using(select * from u_inventoryextstyle where code=@id) as s
on(t.code=s.code and t.boxid=s.boxid and t.style_id=s.style_id)
when matched then update set t.code=s.code,t.boxid=s.boxid,t.style_id=s.style_id,t.nums=s.nums,t.dnums=s.dnums,t.j_cost=s.j_cost,t.j_price=s.j_price,t.x_price=s.x_price,t.discount=s.discount,t.s_price=s.s_price
when not matched then insert([id]
      ,[code]
      ,[boxid]
      ,[style_id]
      ,[nums]
      ,[dnums]
      ,[j_cost]
      ,[j_price]
      ,[x_price]
      ,[discount]
      ,[s_price]
      ,[comment])
values(s.[id]
      ,s.[code]
      ,s.[boxid]
      ,s.[style_id]
      ,s.[nums]
      ,s.[dnums]
      ,s.[j_cost]
      ,s.[j_price]
      ,s.[x_price]
      ,s.[discount]
      ,s.[s_price]
      ,s.[comment]);

merge into u_inventorysub as t
using(select * from u_inventoryextsub where code=@id) as s
on(t.code=s.code and t.clothing_id=s.clothing_id)
when matched then update set t.code=s.code,t.style_code=s.style_code,t.clothing_id=s.clothing_id,t.nums=s.nums,t.dnums=s.dnums,t.k_num=s.k_num,t.j_cost=s.j_cost,t.j_price=s.j_price,t.x_price=s.x_price,t.discount=s.discount,t.s_price=s.s_price
when not matched then insert([id]
      ,[code]
      ,[style_code]
      ,[clothing_id]
      ,[nums]
      ,[dnums]
      ,[k_num]
      ,[j_cost]
      ,[j_price]
      ,[x_price]
      ,[discount]
      ,[s_price]
      ,[comment])
values(s.[id]
      ,s.[code]
      ,s.[style_code]
      ,s.[clothing_id]
      ,s.[nums]
      ,s.[dnums]
      ,s.[k_num]
      ,s.[j_cost]
      ,s.[j_price]
      ,s.[x_price]
      ,s.[discount]
      ,s.[s_price]
      ,s.[comment]);

end
";
            // The whole batch runs in one Execute call, keyed by the bill id, which is also the
            // code on the lines.
            db.As<DbFactory>().Execute(sql, new { id = id });

        }

        public DbObject ExistsInventory(DbBase db, string id)
        {
            string sql = "select id,code from u_inventory where id=@id";
            // Returns only id and code, enough to tell whether the bill has already reached
            // u_inventory.
            return db.As<DbFactory>().Single(sql, new { id = id });
        }

        public DbArray ExistsItemPDA(DbBase db, string code)
        {
            // Lines with d_nums of zero are not counted as existing items.
            string sql = "select id from u_tmtake where code=@code AND d_nums<>0";
            return db.As<DbFactory>().Query(sql, new { code = code });
        }

        public void delTmtake(DbBase db, string code)
        {
            db.As<DbFactory>().Delete("u_tmtake", new { code = code });
        }

        public void insert(DbBase db, object obj)
        {
            db.As<DbFactory>().Insert("u_tmtake", obj);
        }



        public DbObject queryStock(DbBase db, string depot_id, string clothing_id)
        {
            var sql = "select * from b_stock(nolock) where depot_id=@depot_id and clothing_id=@clothing_id";

            return db.As<DbFactory>().Single(sql, new { depot_id = depot_id, clothing_id = clothing_id });
        }

        public void delInventoryext(DbBase db, string id)
        {
            db.As<DbFactory>().Delete("u_inventoryext", new { id = id });
        }

        public void delInventoryextStyle(DbBase db, string id)
        {
            db.As<DbFactory>().Delete("u_inventoryextstyle", new { code = id });
        }

        public void delInventoryextSub(DbBase db, string id)
        {
            db.As<DbFactory>().Delete("u_inventoryextsub", new { code = id });
        }

        public void delSub(DbBase db, string id)
        {
            db.As<DbFactory>().Delete("u_styleboxsub", new { code = id });
        }

        public void delstockformbill(DbFactory db, string id)
        {
            db.Delete("stock_form_bill", new { id = id });
        }

        public void refreshSummary(DbBase db, string code)
        {
            // Recomputes the header total from scratch; with no lines left the SUM gives NULL.
            var sql = @"update a
set a.znums = (select sum(nums) from u_styleboxsub where code = @code),a.update_date=getdate() 
from u_stylebox a where id = @code";
            db.As<DbFactory>().Execute(sql, new { code = code });
        }

        public void addSub(DbBase db, DbObject obj)
        {
            // A line with the same code and clothing_id gains the new quantity, otherwise it is
            // inserted; the header then grows by @nums. Adding 2 to a line of 3 in a box totalling
            // 10 gives a line of 5 and a total of 12.
            var sql = @"MERGE INTO dbo.u_styleboxsub AS aa
USING
(
	SELECT @id AS id,
		@code AS code,
		@clothing_id AS clothing_id,
		@nums AS nums
	) AS bb ON aa.code = bb.code AND aa.clothing_id = bb.clothing_id
WHEN MATCHED THEN UPDATE SET aa.nums = ISNULL(aa.nums,0)+ISNULL(bb.nums,0)
WHEN NOT MATCHED THEN INSERT(id,code,clothing_id,nums)
VALUES(bb.id,bb.code,bb.clothing_id,bb.nums);

update a
set a.znums = isnull(a.znums,0)+isnull(@nums,0)
from u_stylebox a
where a.id = @code;
";
            db.As<DbFactory>().Execute(sql, obj);

        }

        public void SaveStylecImage(DbBase db, string style_id, string color_id, string stylecolor, string filename, string username)
        {

            // One image row is kept per style and colour: a match replaces image_url and stamps
            // the updater, a new pair is inserted with states 1 and a key from dbo.func_newid.
            string sql = @"MERGE INTO b_stylesubc AS aa
USING
(
	SELECT @style_id AS style_id,
		@color_id AS color_id,
		@stylecolor AS stylecolor,
		@filename AS image_url
) AS bb ON aa.style_id = bb.style_id AND aa.color_id = bb.color_id
WHEN MATCHED THEN UPDATE SET aa.image_url = bb.image_url,update_name=@username,update_date=getdate()
WHEN NOT MATCHED THEN INSERT(id,states,style_id,color_id,stylecolor,image_url,cr_name,cr_date)
VALUES(dbo.func_newid(),1,bb.style_id,bb.color_id,bb.stylecolor,bb.image_url,@username,getdate());

";
            db.As<DbFactory>().Execute(sql, new { style_id = style_id, color_id = color_id, stylecolor = stylecolor, filename = filename, username = username });

        }

        public void SaveStyleImage(DbBase db, string style_id, string filename, string username)
        {
            // The MERGE has only a matched branch, so an unknown style_id changes nothing and no
            // row is added.
            string sql = @"MERGE INTO b_style AS aa
USING
(
	SELECT @style_id AS style_id,
		@filename AS image_url
) AS bb ON aa.id = bb.style_id
WHEN MATCHED THEN UPDATE SET aa.image_url = bb.image_url,update_name=@username,update_date=getdate();

";
            db.As<DbFactory>().Execute(sql, new { style_id = style_id, filename = filename, username = username });

        }






    }
}

/*
 * Reads and writes advance-receipt bills (u_retaildj) and their detail rows (u_retaildjsub), which
 * carry refunded (yt_sums) and used (su_sums) amounts. Three query methods run a script through
 * SqlBuilderEntity that copies matching bills into @@temptable, totals yt_sums and su_sums from
 * the details, and sets ys_sums to sums minus both. The same script marks states 2 for closed
 * bills and 1 for bills already used or refunded. The other methods insert, fetch, update and
 * delete bills and details, total used or refunded amounts, and sum one member's balance across
 * bills.
 */
using System.Data;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Depot.DataAccess 
{
	/// <summary>
	/// 零售单预收款单处理类
	/// </summary>
	public class DARetaildj
	{
		/// <summary>
		/// 获取当前用户指定卡号的预收款单
		/// </summary>
		public string getQueryUserData(DbBase db,CloudParamEntity p)
		{
			SqlBuilderEntity sql=new SqlBuilderEntity(db,p);
			// Both branches take only the user's depot bills with ov_sure 0; the filter_vipuser
			// flag selects exact vipcode matching for the value of filter_user.
			if(p.CheckParameter("filter_vipuser"))
			{
				//指定会员卡号
				sql.AppendLine(
					@"select a.*,
    b.s_name as depot_name,c.name AS skfs_name,d.name as emp_name,
    cast(null as numeric(18,2)) as ys_sums,
    cast(0 as bit) as sel,
    cast(null as numeric(18,2)) as use_sums
into @@temptable
from u_retaildj a(nolock)
left join view_b_depot b on a.depot_id = b.id
left join view_skfs c on a.skfs_id = c.id
left join dbo.view_b_employe d on a.emp_id = d.id
where a.depot_id = @depot_id 
    and isnull(a.ov_sure,0) = 0
    and a.vipcode = @filter_user;

--计算已退与已使用
with sub  as 
(
    select t1.id,sum(t2.yt_sums) as yt_sums,sum(t2.su_sums) as su_sums 
    from @@temptable t1,u_retaildjsub t2
    where t1.id = t2.code
    group by t1.id
)
update a
set a.yt_sums = isnull(b.yt_sums,0),
    a.su_sums = isnull(b.su_sums,0)
from @@temptable a,sub b
where a.id = b.id;

--计算余额
update @@temptable 
set ys_sums = isnull(sums,0) - yt_sums - su_sums;

--状态计算
update a
set a.states = 2
from @@temptable a
where isnull(ov_sure,0) = 1;

update @@temptable 
set states = 1
where isnull(ov_sure,0) = 0 and (isnull(su_sums,0) > 0 or isnull(yt_sums,0) >0);

");
				
			}
			else{
				// In this branch filter_user may equal name, mobile, phone, vipcode or bill code.
				// The update from sub only touches bills with detail rows, so others keep their
				// stored totals; sums 500, refunded 100 and used 150 give ys_sums 250 and states
				// 1.
				sql.AppendLine(
					@"select a.*,
    b.s_name as depot_name,c.name AS skfs_name,d.name as emp_name,
    cast(null as numeric(18,2)) as ys_sums,
    cast(0 as bit) as sel,
    cast(null as numeric(18,2)) as use_sums
into @@temptable
from u_retaildj a(nolock)
left join view_b_depot b on a.depot_id = b.id
left join view_skfs c on a.skfs_id = c.id
left join dbo.view_b_employe d on a.emp_id = d.id
where a.depot_id = @depot_id 
    and isnull(a.ov_sure,0) = 0
    and (a.st_name = @filter_user
        or a.st_mobile = @filter_user
        or a.st_phone = @filter_user
        or a.vipcode = @filter_user
        or a.code = @filter_user);

--计算已退与已使用
with sub  as 
(
    select t1.id,sum(t2.yt_sums) as yt_sums,sum(t2.su_sums) as su_sums 
    from @@temptable t1,u_retaildjsub t2
    where t1.id = t2.code
    group by t1.id
)
update a
set a.yt_sums = isnull(b.yt_sums,0),
    a.su_sums = isnull(b.su_sums,0)
from @@temptable a,sub b
where a.id = b.id;

--计算余额
update @@temptable 
set ys_sums = isnull(sums,0) - yt_sums - su_sums;

--状态计算
update a
set a.states = 2
from @@temptable a
where isnull(ov_sure,0) = 1;

update @@temptable 
set states = 1
where isnull(ov_sure,0) = 0 and (isnull(su_sums,0) > 0 or isnull(yt_sums,0) >0);

");
			}
			
			// filter_user is read from the key filter_user in both branches, whichever one
			// CheckParameter chose.
			sql.Execute(new {
				depot_id = p.Depot_Id,
				filter_user = p.Get("filter_user").AsString
			} );
			// The rows stay in the table the script filled; the caller gets that table's name, not
			// the rows.
			return sql.TableName;
		}
		
		/// <summary>
		/// 查询预收款单信息
		/// </summary>
		public string getQueryData(DbBase db,CloudParamEntity p)
		{
		    SqlBuilderEntity sql = new SqlBuilderEntity(db, p);	
            string search_str = p.Get("filter_search").AsString;
            string v_search = "";
            // Headquarters users get their depot list through AddPowerDepot; any other user gets
            // #dpt holding only their own depot, which the main query reads through a.depot_id in
            // (select id from #dpt).
            if (p.UserType == EnumUserType.总部)
             {
                    sql.AddPowerDepot(p);
             }
           else	 {
                  sql.Sql.AppendLine(@"select @depot_id as id into #dpt;");
             }
           
            // A blank or whitespace search adds no clause. Otherwise six text fields match as
            // substrings and code matches exactly, with the text passed as @filter_search rather
            // than formatted in.
            if (!string.IsNullOrWhiteSpace(search_str))
            {
                v_search = @" and (a.st_name like '%'+@filter_search+'%'
    or a.st_mobile like '%'+@filter_search+'%'
    or a.vipcode like '%'+@filter_search+'%'
    or a.st_phone like '%'+@filter_search+'%'
    or a.st_address like '%'+@filter_search+'%'
    or a.st_style like '%'+@filter_search+'%'
    or a.code = @filter_search
)";
            }
		    // Bills are limited to set_date between begdate and enddate; unlike getQueryUserData,
		    // closed bills are included here and end up with states 2.
		    sql.AppendLine(
				string.Format(@"select a.*,b.depotid,
    b.s_name as depot_name,c.name AS skfs_name,d.name as emp_name,
    cast(null as numeric(18,2)) as ys_sums
into @@temptable
from u_retaildj a
left join view_b_depot b on a.depot_id = b.id
left join view_skfs c on a.skfs_id = c.id
left join dbo.view_b_employe d on a.emp_id = d.id
where a.set_date between @begdate and @enddate
    and a.depot_id in(select id from #dpt)
    --and a.depot_id = @depot_id
    {0};

--计算已退与已使用
with sub  as 
(
    select t1.id,sum(t2.yt_sums) as yt_sums,sum(t2.su_sums) as su_sums 
    from @@temptable t1,u_retaildjsub t2
    where t1.id = t2.code
    group by t1.id
)
update a
set a.yt_sums = isnull(b.yt_sums,0),
    a.su_sums = isnull(b.su_sums,0)
from @@temptable a,sub b
where a.id = b.id;

--计算余额
update @@temptable 
set ys_sums = isnull(sums,0) - yt_sums - su_sums;

--状态计算
update a
set a.states = 2
from @@temptable a
where isnull(ov_sure,0) = 1;

update a
set a.states = 1
from @@temptable  a
where isnull(a.ov_sure,0) = 0 and (isnull(a.su_sums,0) > 0 or isnull(a.yt_sums,0) >0)

",v_search)
				);
			
			sql.Execute(
				new{ 
					begdate = p.Get("begdate").AsDateTime,
					enddate = p.Get("enddate").AsDateTime,
					filter_search = p.Get("filter_search").Value,
					depot_id = p.Depot_Id 
				}
			);
			return sql.TableName;
		}
		
		/// <summary>
		/// 查询指定编号的预收款单信息
		/// </summary>
		public DbObject getQueryItem(DbBase db,CloudParamEntity p,string id)
		{
			SqlBuilderEntity sql=new SqlBuilderEntity(db,p);
			// The same balance and state steps run for a single bill id, and the closing select
			// hands that row to QueryItem.
			sql.AppendLine(@"select a.*,
    b.s_name as depot_name,c.name AS skfs_name,d.name as emp_name,
    cast(null as numeric(18,2)) as ys_sums
into @@temptable
from u_retaildj a
left join view_b_depot b on a.depot_id = b.id
left join view_skfs c on a.skfs_id = c.id
left join dbo.view_b_employe d on a.emp_id = d.id
where a.id = @id;

--计算已退与已使用
with sub  as 
(
    select t1.id,sum(t2.yt_sums) as yt_sums,sum(t2.su_sums) as su_sums 
    from @@temptable t1,u_retaildjsub t2
    where t1.id = t2.code
    group by t1.id
)
update a
set a.yt_sums = isnull(b.yt_sums,0),
    a.su_sums = isnull(b.su_sums,0)
from @@temptable a,sub b
where a.id = b.id;

--计算余额
update @@temptable 
set ys_sums = isnull(sums,0) - yt_sums - su_sums;

--状态计算
update a
set a.states = 2
from @@temptable a
where isnull(ov_sure,0) = 1;

update @@temptable 
set states = 1
where isnull(ov_sure,0) = 0 and (isnull(su_sums,0) > 0 or isnull(yt_sums,0) >0);

select * from @@temptable;
");
			return sql.QueryItem(new{id=id});
		}
		
		/// <summary>
		/// 添加预收款单信息
		/// </summary>
		public void addRec(DbBase db,object data)
		{
			db.Insert("u_retaildj",data);
		}
		
		/// <summary>
		/// 检查当前指定编号的预收款单是否可以被删除
		/// </summary>
		public bool checkDelete(DbBase db,string id)
		{
			bool flag=false;
			// Returns true when any u_retaildjsub row references the bill id.
			flag = db.ExistsSql(
				"select id from u_retaildjsub where code = @id",
				new{id=id}
			);
			return flag;
		}
		
		/// <summary>
		/// 从数据库删除指定编号的预收款单
		/// </summary>
		public void del(DbBase db,string id)
		{
			// Detail rows are deleted before the header in the same batch, so no detail is left
			// referring to a removed bill.
			string sql = @"delete from u_retaildjsub where code = @id;
delete from u_retaildj where id = @id;";
			db.Execute(sql,new{id=id} );
		}
		
		/// <summary>
		/// 从数据库指定指定编号的预收款单信息
		/// </summary>
		public DbObject getItem(DbBase db,string id)
		{
			return db.QueryItem(
				"select * from u_retaildj where id = @id",
				new{id=id}
			);
		}
		
		/// <summary>
		/// 更新预收款单信息到数据库
		/// </summary>
		public void updateItem(DbBase db,object data,object where)
		{
			db.Update("u_retaildj",data,where);
		}
		
		/// <summary>
		/// 获取指定编号下的已使用金额
		/// </summary>
		public decimal getSuSums(DbBase db,string id)
		{
			// Totals su_sums over every detail row of the bill, e.g. 100 + 50 = 150.
			string sql = "select sum(su_sums) as sums from u_retaildjsub where code = @id";
			DbObject obj = db.QueryItem(sql,new{id=id});
			return obj.GetDecimal("sums");
		}
		
		/// <summary>
		/// 获取指定编号下的已退金额
		/// </summary>
		public decimal getTkSums(DbBase db,string id)
		{
			// Totals yt_sums over every detail row of the bill in the same way.
			string sql = "select sum(yt_sums) as sums from u_retaildjsub where code = @id";
			DbObject obj = db.QueryItem(sql,new{id=id});
			return obj.GetDecimal("sums");
		}
		
		/// <summary>
		/// 添加预收款单子表到数据库
		/// </summary>
		public void addRetaildjSub(DbBase db, object data)
		{
			db.Insert("u_retaildjsub", data);
		}
		
		/// <summary>
		/// 获取会员的预收款信息
		/// </summary>
		public DbObject GetRetaildjVipInfo(DbBase db,string vipcode)
		{
            System.Text.StringBuilder sql=new System.Text.StringBuilder();
            // Takes every bill of the member whatever its ov_sure, computes each balance as the
            // other queries do, then sums them; balances 200 and 50 give lastsums 250.
            sql.AppendLine(@"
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
            // Because of the inner join to vip_user, a vipcode with no member record yields no
            // row, and TOP 1 keeps a single row if grouping gives several.
            return db.QueryItem(sql.ToString(), new { vipcode = vipcode });
		}
	}
}

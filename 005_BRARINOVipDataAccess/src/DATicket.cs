/*
 * Maintains the coupon archive in vip_ticket, with allowed depots in vip_ticket_depot and allowed
 * styles in vip_ticket_style, both linked by code = coupon id. pageQuery lists the coupons of one
 * type with display labels built in SQL. The depot and style edits work on the #dpt and #sty sets
 * from AddPowerDepot and AddPowerStyle. checkstates blocks changes once vip_ticketsub holds rows
 * for the coupon.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// P672 优易券档案
    /// </summary>
    public class DATicket
    {
        /// <summary>
        /// 优惠券新增
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("vip_ticket", data);
        }
        /// <summary>
        /// 分页检索优惠券档案
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            // Labels are built in SQL. For set_type 0 the text is '领用日期（N）天内有效' and s_begdate and
            // s_enddate are null; otherwise the begdate～enddate range is shown. min_spsums of 0 or
            // less shows 无门槛, and 100 shows 满[100]可用.
            sql.AppendLine(@"select a.*,
    case a.d_type when 0 then '自动生成' else '手工生成' end as d_type_name,
    case a.set_type when 0 then '按设置有效天数' else '按指定日期范围' end as set_type_name,
    case a.usetype when 0 then '仅限会员使用' else '所有人可以使用' end usetype_name,
    case a.set_type when 0 then null else a.begdate end as s_begdate,
    case a.set_type when 0 then null else a.enddate end as s_enddate,
    case when isnull(a.min_spsums,0)<=0 then '无门槛' else '满['+ltrim(a.min_spsums)+']可用' end as spsums_type,
	CASE a.set_type WHEN  0 THEN '领用日期（'+LTRIM(useday)+'）天内有效'
	ELSE LTRIM(a.begdate)+'～'+LTRIM(a.enddate)+'有效' END AS s_beg_end_date_name
from vip_ticket a 
where a.ticktype_id=@filter_type");
            // Clerks see coupons under their own Parent_Id. Everyone else sees coupons whose
            // parent_id is 0 or null.
            if (p.UserType == EnumUserType.门店店员)
            {
                sql.AppendLine(" and a.parent_id = @parentid");
            }else
            {
                sql.AppendLine(" and isnull(a.parent_id,0) = 0");
            }

            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states = @filter_states");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                // A text parameter that is present but blank adds no filter.
                if (!string.IsNullOrWhiteSpace(p.Get("filter_search_text").Value))
                {
                    sql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%' 
or a.name like '%'+@filter_search_text+'%'
or a.comment like '%'+@filter_search_text+'%'
)");
                }
            }
            pt.Sql = sql.ToString();
            pt.PrimaryKey = "cr_date desc";
            // filter_states is passed as its raw string value, and filter_type is always required
            // by the base WHERE.
            return db.PageQuery(pt, new {
                filter_states = p.Get("filter_states").Value,
                filter_search_text=p.Get("filter_search_text").Value,
                filter_type=p.Get("filter_type").Value,
                parentid = p.Parent_Id
            });
        }
        /// <summary>
        /// 优惠券删除
        /// </summary>
        public void del(DbBase db, string id)
        {
            // Removes the coupon and its depot and style links by the same id.
            db.Delete("vip_ticket", new { id = id });
            db.Delete("vip_ticket_depot", new { code = id });
            db.Delete("vip_ticket_style", new { code = id });
        }
        /// <summary>
        /// 优惠券编辑
        /// </summary>
        public void edit(DbBase db, object data, object where)
        {
            db.Update("vip_ticket", data, where);
        }
        /// <summary>
        /// 读取单据
        /// </summary>
        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem("select * from vip_ticket where id = @id", new { id = id });
        }
        /// <summary>
        /// 判断单据是否可编辑
        /// </summary>
        public void checkstates(DbBase db, string id, int states)
        {
            //自动生成 判断【优惠券投放】上面是否有该单
            if (db.ExistsSql("select top 1 1 from vip_ticketsub where code = @id", new { id = id }))
            {
                // Thrown once any vip_ticketsub row carries this coupon's id.
                throw new ResultException("已经生成优惠券，不允许此操作！");
            }
        }
        /// <summary>
        /// 优惠券生效使用天数编辑
        /// </summary>
        public void editUseDay(DbBase db, string id)
        {
            // The validity period is recomputed from the creation date: begdate = cr_date and
            // enddate = cr_date + useday days. For example, creation on the 1st with useday 30
            // gives an enddate of the 31st.
            string sql = @"update vip_ticket 
set begdate = cr_date,
    enddate = dateadd(dd,useday,cr_date)
where id = @id;";
            db.Execute(sql, new { id = id });
        }
        /// <summary>
        /// 判断门店节点有否存在
        /// </summary>
        public bool existsDepot(DbBase db, string id)
        {
            // Returns true if the coupon has at least one depot row.
            return db.ExistsSql("select top 1 1 from vip_ticket_depot where code = @id;", new { id = id });
        }
        /// <summary>
        /// 追加门店档案
        /// </summary>
        public void addDepot(DbBase db, string id, CloudParamEntity p)
        {
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerDepot(p);
            // Inserts only the depots in #dpt that the coupon does not already have.
            sqlbuild.AppendLine(@"MERGE INTO vip_ticket_depot AS aa
USING
(
	SELECT id AS depot_id
	FROM #dpt
	) AS bb ON aa.code = @id AND aa.depot_id = bb.depot_id
WHEN NOT MATCHED THEN INSERT(code,depot_id)
VALUES(@id,bb.depot_id);");
            //生成表，并插入数据 --> #power_depot
            sqlbuild.Execute(new { id = id });
        }
        /// <summary>
        /// 删除门店档案
        /// </summary>
        public void delDepot(DbBase db, string id, CloudParamEntity p)
        {
            var sqlbuild = new SqlBuilderEntity(db);
            sqlbuild.AddPowerDepot(p);
            // Removes only the coupon's links to depots in #dpt.
            sqlbuild.AppendLine(@"delete from vip_ticket_depot where code = @id and depot_id in(select id from #dpt);");
            //生成表，并插入数据 --> #power_depot
            sqlbuild.Execute(new { id = id });
        }
        /// <summary>
        /// 追加款色
        /// </summary>
        public void addStyle(DbBase db, string id, CloudParamEntity p)
        {
            var sqlbuild = new SqlBuilderEntity(db, p);
            sqlbuild.AddPowerStyle(p);
            // Inserts only the styles in #sty that are not yet linked to the coupon.
            sqlbuild.AppendLine(@"MERGE INTO vip_ticket_style AS aa
USING
(
	SELECT id
	FROM #sty
	) AS bb ON aa.code = @id AND aa.style_id = bb.id
WHEN NOT MATCHED THEN INSERT(code,style_id)
VALUES(@id,bb.id);");
            //生成表，并插入数据 --> #power_depot#power_style
            sqlbuild.Execute(new { id = id });
        }
        /// <summary>
        /// 查询优惠券款色资料
        /// </summary>
        public string getStyleTable(DbBase db, string id, CloudParamEntity p)
        {
            var sqlbuild = new SqlBuilderEntity(db, p);
            // The rows go into @@temptable through SqlBuilderEntity, and the method returns
            // sqlbuild.TableName so the caller can read them.
            sqlbuild.AppendLine(@"select b.styleid,b.s_name as style_name,b.st_month,b.st_dl
into @@temptable
from vip_ticket_style a,b_style b(nolock) 
where a.style_id = b.id
    and a.code = @id;");
            //得到主体临时数据表
            sqlbuild.Execute(new { id = id });
            return sqlbuild.TableName;
        }
        /// <summary>
        /// 删除款色
        /// </summary>
        public void delStyle(DbBase db, string id, CloudParamEntity p)
        {
            var sqlbuild = new SqlBuilderEntity(db, p);
            sqlbuild.AddPowerStyle(p);
            // Removes only the coupon's links to styles in #sty.
            sqlbuild.AppendLine(@"delete from vip_ticket_style where code = @id
    and style_id in(select id from #sty);");
            //生成表，并插入数据 --> #power_style
            sqlbuild.Execute(new { id = id });
        }
            /// <summary>
        /// 删除券的全部款色
        /// </summary>
        public void delStyleFroId(DbBase db, string id)
        {
            // Removes every style link of the coupon, with no #sty filter.
            db.Execute("delete from vip_ticket_style where code = @id;", new { id = id });
        }
        /// <summary>
        /// 修改券的款式范围
        /// </summary>
        public void editStyle(DbBase db, string id, int by_style, CloudParamEntity p)
        {
            // Only the by_style column of the coupon is changed; vip_ticket_style rows are not
            // touched.
            db.Update("vip_ticket", new { by_style = by_style }, new { id = id });
        }
}
}

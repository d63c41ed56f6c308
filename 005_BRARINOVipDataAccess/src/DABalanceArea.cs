/*
 * Keeps a dictionary of member balance areas in vip_balance_area and each area's depot assignments
 * in vip_balance_areadpt, where an assignment's code column holds the area id. Every method runs
 * on the DbBase the caller passes in. The depot add and remove methods work only on rows of
 * ##power@dpt with selection=1 and access=1.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// P141 会员区域字典维护
    /// </summary>
    public class DABalanceArea
    {
        /// <summary>
        /// 判断编号或名称是否已经存在
        /// </summary>
        public bool checkCodeName(DbBase db, object where)
        {
            // The row with @id is left out of the search, so editing an area does not clash with
            // itself. A match on either code or name counts as existing, so where must supply id,
            // code and name.
            const string sql = @"select id from vip_balance_area t1 where t1.id <> @id and (t1.code = @code or t1.name = @name)";
            return db.ExistsSql(sql, where);
        }

        /// <summary>
        /// 新增收银区域字典
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("vip_balance_area", data);
        }
        /// <summary>
        /// 编辑收银区域字典
        /// </summary>
        public void edit(DbBase db, object data, object where)
        {
            db.Update("vip_balance_area", data, where);
        }
        /// <summary>
        /// 添加收银区域字典门店
        /// </summary>
        public void add_depot(DbBase db, CloudParamEntity p, string id)
        {
            var sqlbuild = new SqlBuilderEntity(db, p);
            // The NOT IN checks depot_id against every row of vip_balance_areadpt, not only this
            // area's rows. A depot already assigned to any area is therefore skipped, so this
            // insert never gives a depot a second area.
            sqlbuild.AppendLine(@"INSERT INTO vip_balance_areadpt(id,code,depot_id,cr_date,cr_name)
SELECT dbo.func_id(),@code,a.id,GETDATE(),@username
FROM ##power@dpt a
WHERE a.selection=1 and a.access=1 and a.id NOT IN(SELECT depot_id FROM dbo.vip_balance_areadpt);");
            //生成表，并插入数据 --> #power_depot
            sqlbuild.Execute(new
            {
                username = p.UserName,
                code = id
            });
        }
        /// <summary>
        /// 删除收银区域字典门店
        /// </summary>
        public void del_depot(DbBase db, CloudParamEntity p, string id)
        {
            var sqlbuild = new SqlBuilderEntity(db, p);
            // Only this area's rows for selected, accessible depots are removed; its other
            // assignments stay.
            sqlbuild.AppendLine(@"delete from vip_balance_areadpt where code = @id
and depot_id in(select id from ##power@dpt where selection=1 and access=1)");
            //生成表，并插入数据 --> #power_depot
            sqlbuild.Execute(new { id = id });
        }
        /// <summary>
        /// 删除收银区域字典
        /// </summary>
        public void del(DbBase db, object where)
        {
            // Assignments go first, then the area itself; both statements read @id from the same
            // where object.
            db.Execute("delete from vip_balance_areadpt where code = @id;", where);
            db.Execute("delete from vip_balance_area where id = @id;", where);
        }
        /// <summary>
        /// 删除收银区域字典门店明细
        /// </summary>
        public void del_depot_item(DbBase db, object where)
        {
            // Deletes one assignment by its own row id, not by area code.
            db.Execute("delete from vip_balance_areadpt where id = @id", where);
        }
    }
}

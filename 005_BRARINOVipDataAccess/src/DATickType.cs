/*
 * Stores coupon types in vip_ticktype and offers a uniqueness check, add, edit, delete, a filtered
 * list, and a test for whether any coupon in vip_ticket uses a type. checkData reports problems by
 * throwing ResultException.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// P671 优惠券类型
    /// </summary>
    public class DATickType
    {
        /// <summary>
        /// 检测优惠券类型编号和名称是否重复
        /// </summary>
        public void checkData(DbFactory db, DbObject obj)
        {
            // Code and name are checked separately so the message says which one clashed. The
            // row's own id is excluded, so saving an unchanged row passes.
            string sql = "select 1 from vip_ticktype where id <> @id and code = @code;";
            if (db.ExistsSql(sql, new
            {
                id = obj.GetString("id"),
                code = obj.GetString("code")
            }))
            {
                throw new ResultException("优惠券类型编号重复！");
            }
            sql = "select 1 from vip_ticktype where id <> @id and name = @name;";
            if (db.ExistsSql(sql, new
            {
                id = obj.GetString("id"),
                name = obj.GetString("name")
            }))
            {
                throw new ResultException("优惠券类型名称重复！");
            }
        }
        /// <summary>
        /// 优惠券类型新增
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("vip_ticktype", data);
        }
        /// <summary>
        /// 检索优惠券类型
        /// </summary>
        public DbArray query(DbBase db, CloudParamEntity p)
        {
            // "where 1=1" lets each optional condition start with "and". The constructor text ends
            // in a space, so the first appended "and" stays apart from it.
            StringBuilder sql = new StringBuilder(@"select * from vip_ticktype a where 1=1 ");
            // A condition is added only when the parameter is present.
            if (p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states = @filter_states");
            }
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine("and (code like '%'+@filter_search_text+'%' or name like '%'+@filter_search_text+'%')");
            }
            // The results are always sorted by code.
            sql.AppendLine("order by code;");
            // filter_states is passed as an integer.
            return db.Query(sql.ToString(), new {
                filter_states = p.Get("filter_states").AsInt32,
                filter_search_text = p.Get("filter_search_text").Value
            });
        }
        /// <summary>
        /// 优惠券类型删除
        /// </summary>
        public void del(DbBase db, string id)
        {
            db.Delete("vip_ticktype", new { id = id });
        }
        /// <summary>
        /// 优惠券类型编辑
        /// </summary>
        public void edit(DbBase db, object data, object where)
        {
            db.Update("vip_ticktype", data, where);
        }
        /// <summary>
        /// 优惠券类别是否关联优惠券档案
        /// </summary>
        public bool existsTicketType(DbBase db, string id)
        {
            // Returns true when at least one vip_ticket row has this type.
            return db.ExistsSql("select id from vip_ticket where ticktype_id = @id", new { id = id });
        }
    }
}

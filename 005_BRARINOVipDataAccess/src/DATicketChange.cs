using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// P703 优惠券投放
    /// </summary>
    public class DATicketChange
    {
        /// <summary>
        /// 新增优惠券投放档案
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("vip_ticket_change", data);
        }
        /// <summary>
        /// 添加前判断编号是否已经存在
        /// </summary>
        public void checkAdd(DbBase db, object where)
        {
            // Code must be unique across all distribution plans, for every parent.
            string sql = "select code from vip_ticket_change where code = @code";
            if (db.ExistsSql(sql, where))
            {
                throw new ResultException("方案编号重复，不允许此操作！");
            }
        }
        /// <summary>
        /// 删除指定类型
        /// </summary>
        public void deltype(DbBase db, object where)
        {
            // Deletes whatever detail rows match the given filter. An empty filter would match
            // everything.
            db.Delete("vip_ticket_changesub", where);
        }
        /// <summary>
        /// 追加方案明细
        /// </summary>
        public void addSub(DbBase db, object data)
        {
            db.Insert("vip_ticket_changesub", data);
        }
        /// <summary>
        /// 查询分页
        /// </summary>
        public DbPageTable pageQuery(DbBase db, DbPageTable pg, CloudParamEntity p)
        {
            var sql = new StringBuilder();
            sql.AppendLine(@"SELECT a.*,
	b.name AS ticket_name,
	b.ticket_value AS ticket_value,
	CASE a.d_type WHEN 0 THEN '所有会员' ELSE '指定会员' END AS d_type_name
FROM vip_ticket_change a
LEFT JOIN dbo.vip_ticket b ON a.ticket_id = b.id 
where 1=1");
            // Store staff see their own parent's plans. Others see only plans whose parent_id is
            // null or 0.
            if (p.UserType == EnumUserType.门店店员)
            {
                sql.AppendLine(" and a.parent_id = @parentid");
            }else
            {
                sql.AppendLine(" and isnull(a.parent_id,0) = 0");
            }
            pg.Sql = sql.ToString();
            pg.PrimaryKey = "code";
            return db.PageQuery(pg, new { parentid = p.Parent_Id });
        }
        /// <summary>
        /// 编辑前判断编号是否已经存在
        /// </summary>
        public void checkEdit(DbBase db, object where)
        {
            // Excluding the row's own id lets an edit keep its current code.
            string sql = "select code from vip_ticket_change where code = @code and id <>@id";
            if (db.ExistsSql(sql, where))
            {
                throw new ResultException("方案编号重复，不允许此操作！");
            }
        }
        /// <summary>
        /// 优易券投放编辑
        /// </summary>
        public void edit(DbBase db, object data, object where)
        {
            db.Update("vip_ticket_change", data, where);
        }
        /// <summary>
        /// 优易券投放删除
        /// </summary>
        public void del(DbBase db, string id)
        {
            db.Delete("vip_ticket_change", new { id = id });
        }
        /// <summary>
        /// 判断单据是否被积分方案引用
        /// </summary>
        public bool existsJFChange(DbBase db, string id)
        {
            // A distribution plan referenced by any points document through cz_id counts as in
            // use.
            string sql = "select * from vip_jfchange where cz_id = @id";
            return db.ExistsSql(sql, new { id = id });
        }
    }
}

/*
 * Maintains coupon exchange schemes in vip_ticket_change, with member-type lines in
 * vip_ticket_changesub whose member_id holds the scheme id. A scheme with d_type 0 applies to all
 * members; otherwise only the listed member types qualify. The check methods throw ResultException
 * on a duplicate code, and three lookups return eligible members, the coupons a member can
 * exchange, and a scheme's member types.
 */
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
            // Any existing row with this code blocks an add, because no row is excluded here.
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
            // Deletes every scheme line that matches where.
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
            // The left join keeps a scheme whose coupon is missing, with null coupon fields.
            // d_type 0 is labelled 所有会员 and any other value 指定会员.
            sql.AppendLine(@"SELECT a.*,
	b.name AS ticket_name,
	b.ticket_value AS ticket_value,
	CASE a.d_type WHEN 0 THEN '所有会员' ELSE '指定会员' END AS d_type_name
FROM vip_ticket_change a
LEFT JOIN dbo.vip_ticket b ON a.ticket_id = b.id 
where 1=1");
            if (p.UserType == EnumUserType.门店店员)
            {
                sql.AppendLine(" and a.parent_id = @parentid");
            }else
            {
                sql.AppendLine(" and isnull(a.parent_id,0) = 0");
            }
            pg.Sql = sql.ToString();
            // Pages are keyed on the scheme code.
            pg.PrimaryKey = "code";
            return db.PageQuery(pg, new { parentid = p.Parent_Id });
        }
        /// <summary>
        /// 编辑前判断编号是否已经存在
        /// </summary>
        public void checkEdit(DbBase db, object where)
        {
            // Excluding @id lets a scheme keep its own code when edited.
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
            // Returns true when any vip_jfchange row has cz_id equal to this scheme id.
            string sql = "select * from vip_jfchange where cz_id = @id";
            return db.ExistsSql(sql, new { id = id });
        }
            /// <summary>
        /// 可参与兑换方案的VIP资料（按卡号/姓名/手机筛选，nozerovip 为 1 时不含零积分会员）
        /// </summary>
        public DbArray GetVIPData(DbFactory db, CloudParamEntity p, string vipdata, string vipcode, string ticketcode, string nozerovip)
        {
            // Every filter is skipped when its parameter is empty. @data matches part of vipcode,
            // name or mobtel, and @vipcode must match exactly. With nozerovip '1', members with no
            // positive balance are dropped, including those with no account. The scheme
            // @ticketcode must exist and either be open to all or list the member's type.
            return db.Query(@"SELECT u.id,u.vipcode,u.name,u.mobtel,u.viptype_id,ISNULL(b.centum,0) AS centum
FROM vip_user u
LEFT JOIN vip_account b ON u.id = b.vipuser_id
WHERE (ISNULL(@data,'') = '' OR u.vipcode LIKE '%' + @data + '%' OR u.name LIKE '%' + @data + '%' OR u.mobtel LIKE '%' + @data + '%')
    AND (ISNULL(@vipcode,'') = '' OR u.vipcode = @vipcode)
    AND (ISNULL(@nozerovip,'') <> '1' OR ISNULL(b.centum,0) > 0)
    AND EXISTS(SELECT 1 FROM vip_ticket_change a WHERE a.code = @ticketcode
        AND (ISNULL(a.d_type,0) = 0 OR EXISTS(SELECT 1 FROM vip_ticket_changesub s WHERE s.member_id = a.id AND s.vip_type_id = u.viptype_id)))",
                new { data = vipdata, vipcode = vipcode, ticketcode = ticketcode, nozerovip = nozerovip });
        }
        /// <summary>
        /// 会员可兑换的券（有效期内、会员卡类型可用的方案）
        /// </summary>
        public DbArray GetVIPExchangeCoupon(DbFactory db, CloudParamEntity p, string vipcode)
        {
            // Only schemes whose begdate..enddate range includes today are returned, with both
            // ends inclusive. An unknown vipcode gives no rows, because the vip_user join is
            // inner.
            return db.Query(@"SELECT a.id,a.code,a.set_name,a.centum,a.ticket_id,b.name AS ticket_name,b.ticket_value
FROM vip_ticket_change a
INNER JOIN vip_ticket b ON a.ticket_id = b.id
INNER JOIN vip_user u ON u.vipcode = @vipcode
WHERE CAST(GETDATE() AS DATE) BETWEEN a.begdate AND a.enddate
    AND (ISNULL(a.d_type,0) = 0 OR EXISTS(SELECT 1 FROM vip_ticket_changesub s WHERE s.member_id = a.id AND s.vip_type_id = u.viptype_id))",
                new { vipcode = vipcode });
        }
        /// <summary>
        /// 兑换方案可兑换的会员卡类型
        /// </summary>
        public DbArray GetVIPtypebyTicket(DbFactory db, CloudParamEntity p, string code)
        {
            // Returns only the types listed in the scheme's lines. An all-members scheme without
            // lines therefore returns nothing.
            return db.Query(@"SELECT t.id,t.code,t.name
FROM vip_ticket_change a
INNER JOIN vip_ticket_changesub s ON s.member_id = a.id
INNER JOIN vip_type t ON t.id = s.vip_type_id
WHERE a.code = @code", new { code = code });
        }
}
}

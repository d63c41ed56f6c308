using System;
using System.Linq;

using Cloud.Public;

namespace BRARINO.Depot.DataAccess
{
    /// <summary>
    /// 会员及会员券数据操作
    /// </summary>
    public class DADepotVip
    {
        /// <summary>
        /// 获取会员,先不考虑金额账户
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipcode"></param>
        /// <returns></returns>
        public DbObject GetVipUser(DbBase db, string vipcode)
        {
            // The single parameter is matched against both card code and mobile number, so a
            // member can be found by either; if two rows match, which one comes back depends on
            // QueryItem. The left join keeps members with no account row, and their account
            // columns come back null.
            return ((DbFactory)db).QueryItem(@"SELECT a.id,a.vipcode,a.name,a.mobtel,
    b.centum account_centum,account_amount,account_money,a.image_url 
FROM dbo.vip_user a
LEFT JOIN dbo.vip_account b ON a.id=b.vipuser_id
WHERE vipcode=@vipcode or mobtel = @vipcode;", new { vipcode });
        }

        /// <summary>
        /// 检查vip用户卡是否正常
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipcode"></param>
        /// <returns></returns>
        public DbObject CheckVipUser(DbBase db, string vipcode)
        {
            // The inner join means a member with no linked card row yields no result at all,
            // rather than a null state, so callers must treat an empty result as distinct from a
            // blocked card.
            return ((DbFactory)db).QueryItem(@"SELECT b.states FROM dbo.vip_user a
INNER JOIN dbo.vip_cardvip b ON a.vipcard_id=b.id
WHERE a.vipcode=@vipcode OR a.mobtel=@vipcode", new { vipcode });
        }

        /// <summary>
        /// 获取充值的数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="cz_id"></param>
        /// <returns></returns>
        public DbObject getBalanceItem(DbBase db, string cz_id) {
            return ((DbFactory)db).QueryItem("select * from vip_balance where id = @cz_id", new { cz_id });
        }

        /// <summary>
        /// 获取vip会员账户账户
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipuser_id"></param>
        /// <returns></returns>
        public DbObject getVipuserAccount(DbBase db, string vipuser_id)
        {
            return ((DbFactory)db).QueryItem("select * from vip_account where vipuser_id = @vipuser_id",new{vipuser_id });
        }

        /// <summary>
        /// 检查是否还有未完成的充值
        /// </summary>
        /// <param name="db"></param>
        /// <param name="cz_id"></param>
        /// <returns></returns>
        public bool existsUnBalance(DbBase db, string cz_id)
        {
            // The extra cz_id > 0 test makes a zero or negative id never count as pending, so
            // callers can pass zero to mean no top-up.
            string sql = "select id from vip_balance where cz_id = @cz_id and cz_id > 0";
            return ((DbFactory)db).ExistsSql(sql,new{cz_id});
        }

        /// <summary>
        /// 获取会员详细和余额信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipuser_id"></param>
        /// <returns></returns>
        public DbObject GetVipItem(DbBase db, string vipuser_id)
        {
            // Same left join as GetVipUser, but keyed on the member id only; balance and waysums
            // are aliased with an account_ prefix so they sit beside the other account columns.
            return ((DbFactory)db).QueryItem(@"SELECT a.id,a.vipcode,a.name,a.mobtel,
    b.centum account_centum,account_amount,account_money,a.image_url,a.mobtel,
    --余额
    b.balance as account_balance,b.waysums as account_way
FROM dbo.vip_user a
LEFT JOIN dbo.vip_account b ON a.id=b.vipuser_id
WHERE a.id = @vipuser_id",new { vipuser_id });
        }


        /// <summary>
        /// 获取会员信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getItem(DbBase db, string id)
        {
            string sql = @"SELECT *
FROM dbo.vip_user a
WHERE a.id = @id";
            return ((DbFactory)db).QueryItem(sql, new { id });
        }

        #region 会员修改


        /// <summary>
        /// 传入修改的信息，判断数据库是否存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="mobtel"></param>
        /// <returns></returns>
        public bool existsVipMobtel(DbBase db, string id, string mobtel)
        {
            // Either condition suffices, so a row conflicts when its card code or mobile
            // equals the given value; the id<>@id test excludes the member being edited.
            string sql = "select id from vip_user where id<>@id and (vipcode =@mobtel OR mobtel=@mobtel)";
            return ((DbFactory)db).ExistsSql(sql, new { id, mobtel });
        }

        #endregion



        #region vip劵

        /// <summary>
        /// 根据id获取
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipuser_id"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getTicketInfoById(DbFactory db, string vipuser_id, string id)
        {
            // already_getnums and latest_getdate are counted per member, so the same voucher shows
            // different counts for different members. When set_type is not 1 (null counts as 0),
            // validity starts today and lasts useday days inclusive: useday 7 issued on the 1st
            // runs to the 7th.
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

            return db.Single(sql, new { vipuser_id, id });
        }


        #region 赠送劵操作
        /// <summary>
        /// 插入券的子表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int insertTicketSub(DbFactory db, object obj)
        {
            return db.Insert("vip_ticketsub", obj);
        }

        /// <summary>
        /// 修改信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="obj"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int updateTicket(DbFactory db, object obj, object where)
        {
            return db.Update("vip_ticket", obj, where);
        }

        /// <summary>
        /// 获取券的关联
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vl_id"></param>
        /// <returns></returns>
        public DbObject GetTick(DbBase db, string vl_id) {

            // Left join keeps the balance rule row even with no linked voucher, in which case
            // ticket_id and ticket_nums are null.
            string sql = @"SELECT b.ticket_id,b.ticket_nums FROM u_vipbalancepro a
LEFT JOIN u_vipbalancepro_ticket b ON a.id=b.code
WHERE a.id=@vl_id";

            return ((DbFactory)db).QueryItem(sql, new { vl_id });
        }
        #endregion

        #endregion
    }
}

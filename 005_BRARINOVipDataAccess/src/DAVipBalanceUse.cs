using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Vip.DataAccess
{
    /// <summary>
    /// Balance-use data access. The balance-use document itself is stored in vip_balance and
    /// vip_balancesub.
    /// </summary>
    public class DAVipBalanceUse
    {
        #region 核对余额
        /// <summary>
        /// 核对余额
        /// </summary>
        public bool ExistsAccountBalance(DbBase db, decimal balance, string vipuser_id)
        {
            // True only when the member's stored balance is at least balance. A null balance
            // counts as 0, so it passes only when the amount needed is 0 or less.
            string strSql = @"SELECT * FROM vip_account
WHERE ISNULL(balance, 0) >= @balance AND vipuser_id = @vipuser_id";
            return db.ExistsSql(strSql, new { balance = balance, vipuser_id = vipuser_id });
        }

        public bool ExistsAccountWaysums(DbBase db, decimal cal_waysums, string vipuser_id)
        {
            // The same for the gift balance: true only when waysums, null counted as 0, is at
            // least cal_waysums.
            string strSql = @"SELECT * FROM vip_account
WHERE ISNULL(waysums, 0) >= @cal_waysums AND vipuser_id = @vipuser_id";
            return db.ExistsSql(strSql, new { cal_waysums = cal_waysums, vipuser_id = vipuser_id });
        }
        #endregion

        #region 获取余额
        /// <summary>
        /// 获取余额
        /// </summary>
        public DbObject GetWaySums(DbBase db, decimal balance, string vipuser_id)
        {
            // Scales balance by the card type's param_way_scale percentage. For example, a scale
            // of 50 and a balance of 200 gives 100. If the member has several cards, QueryItem
            // takes one row.
            string strSql = @"SELECT param_way_scale / 100 * @balance AS waysums 
FROM dbo.vip_user a
INNER JOIN vip_cardvip b ON a.id=b.vipuser_id
INNER JOIN vip_type c ON b.viptype_id=c.id
WHERE a.id=@vipuser_id
";

            return db.QueryItem(strSql, new { balance = balance, vipuser_id = vipuser_id });
        } 
        #endregion

        #region  获取实际余额
        /// <summary>
        /// 获取实际余额
        /// </summary>
        public DbObject GetPracWaySums(DbBase db, string vipuser_id)
        {
            string strSql = @"SELECT a.waysums FROM dbo.vip_account a WHERE a.vipuser_id=@vipuser_id";

            return db.QueryItem(strSql, new {
                vipuser_id = vipuser_id
            });
        } 
        #endregion

        #region 新增余额使用主表
        /// <summary>
        /// 保存单据
        /// </summary>
        public void add(DbBase db, object data)
        {
            db.Insert("vip_balance", data);
        } 
        #endregion

        #region 余额使用子表
        public void addsub(DbBase db, object data)
        {
            db.Insert("vip_balancesub", data);
        } 
        #endregion

        /// <summary>
        /// 获取VIP的手机号
        /// </summary>
        public DbObject GetVipPhone(DbBase db, string vipcode)
        {
            // Matches the given value against either the member code or the mobile number.
            string strSql = @"SELECT a.id,a.mobtel FROM dbo.vip_user a WHERE a.vipcode=@vipcode OR mobtel=@vipcode;";
            return db.QueryItem(strSql, new { vipcode = vipcode });
        }
    }
}

/*
 * Looks up WeChat members in vip_user, either by WeChat openid or by mobile number.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Cloud.Public;

namespace BRARINO.WeiXin.DataAccess
{
    public class DAPubWeixin
    {
        //获取会员信息
        public DbObject getVipInfoByOpenid(DbFactory db, string open_id)
        {
            string sql = "SELECT a.* FROM vip_user a WHERE a.weixin_openid=@open_id";
            return db.Single(sql, new { open_id });
        }
        /// <summary>
        /// Returns the member's depot id, code and name, along with the birthday; members whose
        /// depot has no b_depot row are not found.
        /// </summary>
        public DbObject getVipuserByMobtel(DbFactory db,string mobtel)
        {
            DbObject R = db.Single(@"SELECT CAST(a.depot_id AS VARCHAR(50)) AS depot_id,b.depotid,b.s_name AS depotname,a.st_birthday
FROM dbo.vip_user AS a 
INNER JOIN dbo.b_depot AS b ON a.depot_id = b.id
WHERE a.mobtel = @mobtel", new { mobtel });
            return R;
        }
    }
}

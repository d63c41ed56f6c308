// Stand-ins for the outside framework's Cloud.Public.Helper types that the member handlers call:
// the MD5 digest of a password, the member list's field list, and the member record that the CDP
// member service answers with.
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Cloud.Public;

namespace Cloud.Public.Helper
{

    public partial class DAFieldsVipUser
    {
        public List<CloudFieldEntity> GetVipUserqFields()
        {
            return new List<CloudFieldEntity> {
                new CloudFieldEntity(100001, "vipcode", "卡号", 100), new CloudFieldEntity(100002, "name", "姓名", 80),
                new CloudFieldEntity(100003, "mobtel", "手机号码", 100), new CloudFieldEntity(100004, "viptype_name", "卡类型", 80)
            };
        }
    }

    /// <summary>A member as the CDP member service returns it.</summary>
    public partial class en_ret_vipinfo { }
}

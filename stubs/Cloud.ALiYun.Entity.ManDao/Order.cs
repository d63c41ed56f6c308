// Plain stand-ins for the outside SMS services (Cloud.ALiYun.Entity.ManDao):
// nothing is sent; each answers "not sent".
using Cloud.Public;

namespace Cloud.ALiYun.Entity.ManDao
{
    public partial class ManDaoEntity
    {
        public string mobile { get; set; }
        public string content { get; set; }
    }

    public partial class ManDaoSmsSend
    {
        public ManDaoSmsSend(CloudParamEntity p) { }
        public CloudDataEntity SendSms(DbFactory db, ManDaoEntity sms) { return new CloudDataEntity { Success = false, MessageInfo = "not sent" }; }
    }
}

// Plain stand-ins for the outside framework's SMS senders (Cloud.ALiYun.Entity.*: ManDao, Alidayu,
// Tencent). They send nothing and reach no address: each answers that nothing was sent.
using System.Collections.Generic;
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
        public CloudDataEntity SendSms(DbFactory db, ManDaoEntity entity) { return new CloudDataEntity { Success = false }; }
    }
}

namespace Cloud.ALiYun.Entity.Alidayu
{
}

namespace Cloud.ALiYun.Entity.Tencentyu
{
    public partial class TencentSMSSend
    {
        public DbObject Send(string mobile, List<string> param, string sign, string templateId) { return new DbObject(); }
    }

    public enum EnumFormVipBalanceRecordDType { 明细储值调整 }
}

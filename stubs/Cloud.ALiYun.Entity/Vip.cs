// Plain stand-ins for the outside framework's SMS senders (Cloud.ALiYun.Entity.*: ManDao, Alidayu,
// Tencent). They send nothing and reach no address: each answers that nothing was sent.
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.ALiYun.Entity.ManDao
{

}

namespace Cloud.ALiYun.Entity.Alidayu
{
}

namespace Cloud.ALiYun.Entity.Tencentyu
{

    public enum EnumFormVipBalanceRecordDType { 明细储值调整 }
}

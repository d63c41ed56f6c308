// Plain stand-in for the outside framework's member SMS helper (Cloud.Public.BusinessLogic.tools):
// the SMS template kinds and platform settings, and sending a check code. It sends nothing and
// knows no templates.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.tools
{
    public partial class VipSendMSMHelp
    {
        public DbObject GetSmsPlatParam(DbFactory db, string templateId) { return new DbObject(); }
        public DbArray GetSmsPlatParamSub(DbFactory db, string id) { return new DbArray(); }
        public void VipSendSMS(string mobtel, RedisHelper redis) { }
    }
}

// Plain stand-ins for the outside framework's member-SMS settings (Cloud.Public.BusinessLogic.tools):
// the SMS kinds and platform settings are the framework's; none are set up here (empty answers).
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.tools
{
    public enum EnumQmOrderType { Onlineorder }

}

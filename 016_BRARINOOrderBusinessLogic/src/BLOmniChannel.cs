/*
 * Handles one API request by logging it, building a handler from the request's omniType through
 * OmniFactory, and returning that handler's PrepareData result.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.ALiYun.Entity;

using Cloud.DataService.BusinessLogic;

using BRARINO.Order.DataAccess;

namespace BRARINO.Order.BusinessLogic
{
    [ApiAttr("全渠道单据路由")]
    public class BLOmniChannel : BaseBusiness
    {
        [ApiAttr("business.omni.data.handle" ,"全渠道单据路由-处理")]
        public CloudDataEntity OmniDataHandle()
        {
            // An omniType value outside the OmniBusinessType enum is logged as its number rather
            // than a name.
            LogHelper2.AddSysLog("business.omni.data.handle",this.self.Get("ids").Value,((OmniBusinessType)this.self.Get("omniType").ToInt32()).ToString(), 1);
            OmniFactory omniFactory = new OmniFactory();
            // The whole request (this.self) goes to the factory along with the enum type.
            OmniChannelBusiness omniChannel = omniFactory.CreateInstance(this.self, (OmniBusinessType)this.self.Get("omniType").ToInt32());
            return omniChannel.PrepareData();
        }
    }
}

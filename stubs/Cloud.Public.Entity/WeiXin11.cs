// Stand-ins for outside framework types (Cloud.Public.Entity) that the WeiXin orders, WeChat account
// and printing code (issue 11) uses beyond the other files here. DAMain: the framework's base class
// of a data-access class (DAOrder derives from it; none of its members is called). The message
// number of a bill-code check and two retail kinds are plain declarations; a depot's own parameters
// read through the cache are the framework's and come back empty, as GetDepotParams does.
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public partial class DAMain
    {
    }

    public static partial class DictionaryType
    {
        public enum DicSysItemLen { code = 301 }
    }

    public static partial class enum_u_retail_d_type
    {
        public const int 零售退货 = 1, 微店开单 = 6;
    }

}

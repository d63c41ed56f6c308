// Further member of the outside framework's database access (see DbFactory.cs), called by the WeiXin
// order handlers (issue 11): an existence query given several one-value parameters, bound together.
using Cloud.Public.BusinessLogic.domain;

namespace Cloud.Public
{
    public partial class DbFactory
    {
        public bool ExistsSql(string sql, params DbPara[] paras) { return ExistsSql(sql, (object)paras); }
    }
}

/*
 * Serves two API endpoints that return the query-screen field lists for order and replenishment
 * indent bills. Each one builds a new DAFieldsDepotIndent, serializes the list it returns to JSON
 * and puts that in the response Data.
 */
using Cloud.Public;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.Entity;

namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺需求界面字段业务管理")]
    public class BLDepotIndentFields : BaseBusiness
    {
        [ApiAttr("business.depotindentdh.qfields.get", "获取订货单查询界面字段列表")]
        public CloudDataEntity GetDhFields()
        {
            CloudDataEntity response = new CloudDataEntity();
            DAFieldsDepotIndent biz = new DAFieldsDepotIndent();
            // No DbBase is opened here, because the field-list call takes no connection argument.
            response.Data = JsonHelper.ModelToJson(biz.GetQueryDhFields());
            return response;
        }

        [ApiAttr("business.depotindentbh.qfields.get", "获取补货单查询界面字段列表")]
        public CloudDataEntity GetBhFields()
        {
            CloudDataEntity response = new CloudDataEntity();
            DAFieldsDepotIndent biz = new DAFieldsDepotIndent();
            response.Data = JsonHelper.ModelToJson(biz.GetQueryBhFields());
            return response;
        }
    }

}

/*
 * Returns the query-screen field definitions for the two store return views, return requests and
 * return shipments, as JSON lists of CloudFieldEntity. Neither endpoint reads request parameters
 * or opens a database connection, and the definitions come straight from DAFieldsDepotOutindent.
 */
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.fields;
using BRARINO.Depot.DataAccess;


namespace BRARINO.Depot.BusinessLogic
{
    /// <summary>
    /// 店铺退货界面字段管理
    /// </summary>
    [ApiAttr("店铺退货界面字段业务管理")]
    public class BLDepotOutindentFields : BaseBusiness
    {
        #region 查询界面字段

        [ApiAttr("business.depotoutindentsq.qfields.get", "获取退货申请单查询界面字段列表")]
        public CloudDataEntity GetDepotOutindentSQFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAFieldsDepotOutindent da = new DAFieldsDepotOutindent();
            // The list is serialised whole, with no filtering by user or store here.
            result.Data = JsonHelper.ModelToJson<List<CloudFieldEntity>>(da.GetOutIndentSQqFields());
            return result;
        }

        [ApiAttr("business.depotoutindentset.qfields.get", "获取退货发货单查询界面字段列表")]
        public CloudDataEntity GetDepotOutindentSetFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAFieldsDepotOutindent da = new DAFieldsDepotOutindent();
            result.Data = JsonHelper.ModelToJson<List<CloudFieldEntity>>(da.GetOutIndentSetqFields());
            return result;
        }
        #endregion
    }
}

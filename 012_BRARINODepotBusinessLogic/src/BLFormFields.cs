/*
 * Returns the column definitions for the store cashier sales query screen, fetched from
 * DAFieldsDepotFormColumn and serialized as a JSON list into the result's Data.
 */
using System.Collections.Generic;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.Entity;
using Cloud.Public;

namespace BRARINO.Depot.BusinessLogic
{
    //店铺销售-表单字段
    [ApiAttr("店铺管理-界面字段列表-业务处理")]
    public class BLFormFields : BaseBusiness
    {
        [ApiAttr("business.depot.formfields.retailquery.get", "获取店铺收银销售查询字段列表")]
        public CloudDataEntity GetPosRetailQureyFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            DAFieldsDepotFormColumn da = new DAFieldsDepotFormColumn();
            entity.Data = JsonHelper.ModelToJson<List<CloudFieldEntity>>(da.GetPosRetailQureyFields());
            return entity;
        }

    }
}

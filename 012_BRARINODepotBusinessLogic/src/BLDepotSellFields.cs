/*
 * Returns the query-screen field list as JSON: menu 2001023 gets the merged-shipment fields, other
 * menus get single-shipment fields minus field 100020 when price viewing isn't allowed.
 */
using System.Collections.Generic;

using Cloud.Public;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.Entity;
 

namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺发货界面字段业务管理")]
    public class BLDepotSellFields : BaseBusiness
    {
        [ApiAttr("business.depotsellset.qfields.get", "获取发货收货单查询界面字段列表")]
        public CloudDataEntity GetMoveFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAFieldsDepotSell d = new DAFieldsDepotSell();
            if (self.MenuId == 2001023)
            {
                result.Data = JsonHelper.ModelToJson(d.GetSelljhqFields());
            }
            else
            {
                List<CloudFieldEntity> l = d.GetSellqFields();
                //管理成本权限管理
                if (!self.MenuPower.byViewpirce)
                {  
                    //单价
                    l.Remove(l.Find(t => t.FieldId == 100020));
                }
                result.Data = JsonHelper.ModelToJson(l);
            }
            return result;
        }

    }
}

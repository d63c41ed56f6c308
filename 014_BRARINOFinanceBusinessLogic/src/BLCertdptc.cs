/*
 * Returns the column definitions for the store expense query grid as JSON, built from a fixed list
 * without any database access.
 */
using System.Collections.Generic;
using Cloud;
using Cloud.DataService;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.Finance.DataAccess;

namespace BRARINO.Finance.BusinessLogic {
  /// <summary>
  /// 类名：BLCertdptc
  /// 类功能: 店铺费用管理
  /// </summary>
  [ApiAttr("财务管理-店铺费用管理-业务")]
  public class BLCertdptc:BaseBusiness {

    /// <summary>
    /// 获取单据查询字段列表
    /// </summary>
    [ApiAttr("business.finace.certdptc.qfields.get" , "获取单据查询字段列表")]
    public CloudDataEntity GetQueryFields() {
      // Each entry gives a numeric key, the field name, a caption and a column width. zsums is the
      // only entry with SUM in the sixth argument, and all entries share the same values in the
      // remaining arguments.
      List<CloudFieldEntity> list = new List<CloudFieldEntity>();
      list.AddRange(new CloudFieldEntity[]{ 
      new CloudFieldEntity(100100 , "code" , "单据编号" , 165, "" , "", true, false, 0) , 
      new CloudFieldEntity(100200 , "selltype" , "单据类型" , 75, "" , "", true, false, 0) , 
      new CloudFieldEntity(100600 , "set_date" , "凭证日期" , 80, "" , "", true, false, 0) , 
      
      new CloudFieldEntity(101601 , "account_name" , "帐户名称" , 165, "" , "", true, false, 0) , 
      new CloudFieldEntity(100701 , "zsums" , "金额" , 75, "" , "SUM", true, false, 0) , 
      new CloudFieldEntity(101700 , "bill" , "帐单编号" , 165, "" , "", true, false, 0) , 
      new CloudFieldEntity(101800 , "comment" , "单据备注" , 277, "" , "", true, false, 0) , 
      new CloudFieldEntity(101100 , "cr_name" , "制单人" , 80, "" , "", true, false, 0) , 
      new CloudFieldEntity(101200 , "cr_date" , "制单时间" , 140, "" , "", true, false, 0) , 
      new CloudFieldEntity(101300 , "chk_name" , "审核人" , 80, "" , "", true, false, 0) , 
      new CloudFieldEntity(101400 , "chk_date" , "审核时间" , 140, "" , "", true, false, 0) , 
      new CloudFieldEntity(101500 , "sure_name" , "登帐人" , 80, "" , "", true, false, 0) , 
      new CloudFieldEntity(101600 , "sure_date" , "登帐时间" , 140, "" , "", true, false, 0) , 
      
      });

      // The fields are serialized in the order they were added, and that is the column order the
      // client receives.
      CloudDataEntity data = new CloudDataEntity();
      data.Data = JsonHelper.ModelToJson(list);
      return data;
    }


  }
}

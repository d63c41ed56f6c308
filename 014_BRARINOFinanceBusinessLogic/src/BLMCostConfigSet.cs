/*
 * Reads and stores the starting month for cost calculation through DAMCostConfigSet. Save is a
 * one-time insert: it requires beg_yearmonth, checks the existing configuration first, and reports
 * a not-allowed-to-modify message through ShowRaiseMessage when one is present.
 */
using System;
using Cloud;
using Cloud.DataService;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Finance.DataAccess;

namespace BRARINO.Finance.BusinessLogic {
  /// <summary>
  /// 类名：BLMCostConfigSet
  /// 类功能: 成本核算-参数
  /// </summary>
  [ApiAttr("财务管理-成本核算-参数")]
  public class BLMCostConfigSet:BaseBusiness {
    /// <summary>
    /// list:查看开始计算年月
    /// </summary>
    [ApiAttr("business.cost.configs.query" , "查询开始计算年月")]
    public CloudDataEntity Query() {
      CloudDataEntity response = new CloudDataEntity();
      DAMCostConfigSet da = new DAMCostConfigSet();
      using ( DbBase db = self.GetDbBase() ) {
        DbObject o = da.QueryConfig(db);
        response.Data = JsonHelper.ModelToJson(o);
      }
      return response;
    }
    
    /// <summary>
    /// 保存
    /// </summary>
    /// <returns></returns>
    [ApiAttr("business.cost.configs.save" , "保存")]
    public CloudDataEntity Save() {
      CloudDataEntity response = new CloudDataEntity();
      DAMCostConfigSet da = new DAMCostConfigSet();
      string beg_yearmonth = self.Get("beg_yearmonth").Value;
      self.CheckStringParams("开始年月" , beg_yearmonth ,true, 301  );
      
      using ( DbBase db = self.GetDbBase() ) {
        DbObject o = da.QueryConfig(db);
        // Any existing configuration row blocks a second save, and there is no update path.
        if( ! o.IsEmpty() ){
            self.ShowRaiseMessage("不允许修改！");
        }
        // The value is parsed as a date and stored as yyyy-MM, together with a new id and the
        // current user and time.
        var v = new {
           id = self.NewId,
           beg_yearmonth = Convert.ToDateTime(beg_yearmonth).ToString("yyyy-MM"),
           cr_date = self.GetDate,
           cr_name = self.UserName
        };
        da.Add(db , v);
      }

      return response;
    }
  }
}

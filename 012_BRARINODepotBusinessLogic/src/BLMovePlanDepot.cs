/*
 * Supplies the column definitions for the query screen of the transfer-request (调拨请求) module.
 * GetQueryFields is registered through ApiAttr under a dotted key. It asks the private builder for
 * a fresh list of CloudFieldEntity items and returns that list as JSON inside a CloudDataEntity.
 * No state is kept between calls.
 */
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using BRARINO.Depot.DataAccess;
namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺业务-调拨请求-业务管理")]
    public class BLMovePlanDepot:BaseBusiness
     {
         #region 查询界面
         [ApiAttr("business.depot.moveplan.query.fields.get", "获取查询界面字段列表")]
         public CloudDataEntity GetQueryFields()
         {
             CloudDataEntity cloudData = new CloudDataEntity();
             // Data holds the JSON form of the list rather than the list objects, so callers must
             // parse it.
             cloudData.Data = JsonHelper.ModelToJson(this.GetMovePlanqFields());
             return cloudData;
         }
         /// <summary>
         /// Builds a new list on every call, so a caller can change its copy without affecting
         /// later requests.
         /// </summary>
         private List<CloudFieldEntity> GetMovePlanqFields()
         {
             List<CloudFieldEntity> cloudFields = new List<CloudFieldEntity>();

             // Entries keep the order written here. Each gives a numeric code, a data key, a
             // Chinese caption and a number. The three quantity columns also carry the 明细 group
             // and a SUM marker, and only code carries the 单据 group.
             cloudFields.AddRange(new CloudFieldEntity[] {
                 new CloudFieldEntity(100001, "code", "单据编号", 165, "单据"),
                 new CloudFieldEntity(100002, "selltype", "单据类型", 75),
                 new CloudFieldEntity(100003, "set_date", "需求日期", 80),
                 new CloudFieldEntity(100004, "setdepotid", "发货地", 77),
                 new CloudFieldEntity(100005, "setdepot_name", "发货地名称", 99),
                 new CloudFieldEntity(100006, "depotid", "收货地", 77),
                 new CloudFieldEntity(100007, "depot_name", "收货地名称", 99),
                 new CloudFieldEntity(100008, "znums", "需求数量", 77, "明细", "SUM"),
                 new CloudFieldEntity(100010, "dfnums", "调拨数量", 77, "明细", "SUM"),
                  new CloudFieldEntity(100011, "dfcynums", "调拨差异", 77, "明细", "SUM"),
                 new CloudFieldEntity(100012, "ov_sure", "结案标识", 75),
                 new CloudFieldEntity(100013, "ov_name", "结案人", 75),
                 new CloudFieldEntity(100014, "ov_date", "结案时间", 140),
                 new CloudFieldEntity(100015, "salestype", "销售类型", 75),
                  new CloudFieldEntity(100002, "getselltype", "调入类型", 75),
                 new CloudFieldEntity(100016, "cr_name", "制单人", 80),
                 new CloudFieldEntity(100017, "cr_date", "制单时间", 140),
                 new CloudFieldEntity(100018, "chk_name", "审核人", 80),
                 new CloudFieldEntity(100019, "chk_date", "审核时间", 140),
                 new CloudFieldEntity(100020, "sure_name", "登帐人", 80),
                 new CloudFieldEntity(100021, "sure_date", "登帐时间", 140),
                 new CloudFieldEntity(100022, "bill", "自编单号", 165),
                 new CloudFieldEntity(100023,"comment","单据备注",277)

             });
             return cloudFields;
         }

        #endregion
      }
}

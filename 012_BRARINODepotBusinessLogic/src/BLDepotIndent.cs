/*
 * Pages through depot indent records for two kinds of document, distinguished by a filter_d_type
 * parameter of 0 or 1. Each public endpoint sets that filter before calling a shared private
 * query.
 */
using System;
using Cloud.Public;
using BRARINO.Depot.DataAccess;
using Cloud.Public.Entity;

namespace BRARINO.Depot.BusinessLogic
{
    [ApiAttr("店铺需求界面字段业务管理")]
    public class BLDepotIndent : BaseBusiness
    {
        /// <summary>
        /// Shared by both endpoints. It reads pageindex, passes self.Params (with whatever
        /// filter_d_type has been set) to DADepotIndent.query, and returns the page table it
        /// produces.
        /// </summary>
        private DbPageTable QueryData()
        {
            var _result = new DbPageTable();
            using (var dbBase = self.GetDbBase())
            {
                var daDepotIndent = new DADepotIndent();
                _result.PageIndex = self.Get("pageindex").ToInt32();

                _result = daDepotIndent.query(dbBase, _result, self.Params);

            }
            return _result;
        }

        /// <summary>
        /// 查询订货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depotindentdh.page.get", "分页查询订货单")]
        public CloudDataEntity QueryDH()
        {
            var _result = new CloudDataEntity();


            // The 0 filter is written into the existing Params entry and also added to Items,
            // whereas QueryBH only adds its 1 to Items.
            self.Params["filter_d_type"].Value = "0";
            self.Items.Add(new CloudParameter("filter_d_type", "0", CloudDataType.Char, ""));

            var pageTable = QueryData();
            _result.Data = pageTable.ToJson();
            _result.RecordCount = pageTable.RecordCount;

            return _result;
        }

        /// <summary>
        /// 查询补货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.depotindentbh.page.get", "分页查询补货单")]
        public CloudDataEntity QueryBH()
        {
            var _result = new CloudDataEntity();

            self.Items.Add(new CloudParameter("filter_d_type", "1", CloudDataType.Char, ""));

            var pageTable = QueryData();
            _result.Data = pageTable.ToJson();
            _result.RecordCount = pageTable.RecordCount;

            return _result;
        }
    }
}

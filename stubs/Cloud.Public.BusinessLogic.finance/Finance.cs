// Stand-ins for the outside framework's price logic of the finance bills
// (Cloud.Public.BusinessLogic.finance). BLSellstyPricetj writes posted price bills into the
// framework's price tables: that logic belongs to the framework, so these calls change nothing.
// DAFieldsPricechangetj is a field list: the columns of the price-change bills.
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.finance
{
    public partial class BLSellstyPricetj
    {
        public BLSellstyPricetj(CloudParamEntity p) { }
        public void AddRetailPriceTjSty(DbBase db, string id) { }
        public void AddRetailPriceTjStyB(DbBase db, string id) { }
        public void DelRetailPriceTjSty(DbBase db, string id) { }
        public void AddRetailPricefixSty(DbBase db, string id) { }
        public void AddSellPricefixSty(DbBase db, string id) { }
        public void AddSellPriceChangetjsty(DbBase db, string id) { }
        public void DelSellPriceChangetjsty(DbBase db, string id) { }
    }

    public partial class DAFieldsPricechangetj
    {
        public List<CloudFieldEntity> GetPricechangetjxs()
        {
            return new List<CloudFieldEntity>
            {
                new CloudFieldEntity(100100, "code", "单据编号", 165),
                new CloudFieldEntity(100200, "set_text", "调价说明", 200),
                new CloudFieldEntity(100300, "beg_date", "开始日期", 80),
                new CloudFieldEntity(100400, "end_date", "结束日期", 80),
                new CloudFieldEntity(101800, "comment", "单据备注", 200),
                new CloudFieldEntity(101100, "cr_name", "制单人", 80),
                new CloudFieldEntity(101300, "chk_name", "审核人", 80),
                new CloudFieldEntity(101500, "sure_name", "登帐人", 80)
            };
        }
    }
}

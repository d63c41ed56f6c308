// Stand-ins for the outside framework's field lists of the depot screens
// (Cloud.Public.DataAccess.fields): plain lists of the usual bill columns. The ids the callers
// look for are in them: 190001 (cross-region move) in the move-out list, 100020 (unit price) in
// the sell list; the move-in list holds its price column only when prices may be seen ("true").
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.Public.DataAccess.fields
{
    static class DepotFieldLists
    {
        /// <summary>The columns every bill list has, numbered from 100001, then the extra ones.</summary>
        public static List<CloudFieldEntity> Bill(params CloudFieldEntity[] extra)
        {
            var fields = new List<CloudFieldEntity>
            {
                new CloudFieldEntity(100001, "code", "单据编号", 165, "单据"),
                new CloudFieldEntity(100002, "set_date", "单据日期", 80, "明细"),
                new CloudFieldEntity(100003, "depotid", "店铺编号", 77, "明细"),
                new CloudFieldEntity(100004, "depot_name", "店铺名称", 99, "明细"),
                new CloudFieldEntity(100005, "znums", "数量", 77, "明细", "SUM"),
                new CloudFieldEntity(100006, "comment", "单据备注", 277, "明细"),
                new CloudFieldEntity(100007, "cr_name", "制单人", 80, "明细"),
                new CloudFieldEntity(100008, "cr_date", "制单时间", 140, "明细")
            };
            fields.AddRange(extra);
            return fields;
        }
    }

    public partial class DAFieldsDepotIndent
    {
        public List<CloudFieldEntity> GetQueryDhFields() { return DepotFieldLists.Bill(); }
        public List<CloudFieldEntity> GetQueryBhFields() { return DepotFieldLists.Bill(); }
    }

    public partial class DAFieldsDepotOutindent
    {
        public List<CloudFieldEntity> GetOutIndentSQqFields() { return DepotFieldLists.Bill(); }
        public List<CloudFieldEntity> GetOutIndentSetqFields() { return DepotFieldLists.Bill(); }
    }

    public partial class DAFieldsDepotMove
    {
        public List<CloudFieldEntity> GetMoveSetqFields()
        {
            return DepotFieldLists.Bill(new CloudFieldEntity(190001, "by_kq", "跨区调拨", 75, "明细"));
        }

        public List<CloudFieldEntity> GetMoveGetqFields(string byViewPrice)
        {
            return byViewPrice == "true" ? DepotFieldLists.Bill(new CloudFieldEntity(100020, "s_price", "单价", 77, "明细")) : DepotFieldLists.Bill();
        }
    }

    public partial class DAFieldsDepotSell
    {
        public List<CloudFieldEntity> GetSellqFields() { return DepotFieldLists.Bill(new CloudFieldEntity(100020, "s_price", "单价", 77, "明细")); }
        public List<CloudFieldEntity> GetSelljhqFields() { return DepotFieldLists.Bill(); }
    }

    public partial class DAFieldsDepotFormColumn
    {
        public List<CloudFieldEntity> GetPosRetailQureyFields() { return DepotFieldLists.Bill(); }
    }
}

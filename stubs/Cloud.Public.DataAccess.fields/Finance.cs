// Stand-ins for the outside framework's field-list classes of the finance bills
// (Cloud.Public.DataAccess.fields): plain lists of the columns that the Finance parts' queries
// return, for the client's grids.
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.Public.DataAccess.fields
{
    public partial class DAFieldsCert
    {
        /// <summary>Merchant vouchers (u_certmch).</summary>
        public List<CloudFieldEntity> GetCertMerchantqFields() { return CertFields("merchantid", "结算方编号", "merchant_name", "结算方名称"); }

        /// <summary>Depot vouchers (u_certdpt).</summary>
        public List<CloudFieldEntity> GetDepotCertFields() { return CertFields("depotid", "店铺编号", "depot_name", "店铺名称"); }

        /// <summary>Depot receipts (u_certdpt).</summary>
        public List<CloudFieldEntity> GetCertDepotSkqFields() { return CertFields("depotid", "店铺编号", "depot_name", "店铺名称"); }

        /// <summary>Supplier vouchers (u_certsup).</summary>
        public List<CloudFieldEntity> GetSupplierCertFields() { return CertFields("supplierid", "供应商编号", "supplier_name", "供应商名称"); }

        static List<CloudFieldEntity> CertFields(string partyId, string partyIdTitle, string partyName, string partyNameTitle)
        {
            return new List<CloudFieldEntity>
            {
                new CloudFieldEntity(100100, "code", "单据编号", 165),
                new CloudFieldEntity(100200, "date", "凭证日期", 80),
                new CloudFieldEntity(100300, partyId, partyIdTitle, 88),
                new CloudFieldEntity(100400, partyName, partyNameTitle, 120),
                new CloudFieldEntity(100500, "yssums", "应收金额", 80),
                new CloudFieldEntity(100600, "yfsums", "应付金额", 80),
                new CloudFieldEntity(100700, "wssums", "未收金额", 80),
                new CloudFieldEntity(100800, "wfsums", "未付金额", 80),
                new CloudFieldEntity(101800, "comment", "单据备注", 200),
                new CloudFieldEntity(101100, "cr_name", "制单人", 80),
                new CloudFieldEntity(101300, "chk_name", "审核人", 80),
                new CloudFieldEntity(101500, "sure_name", "登帐人", 80)
            };
        }
    }

    public partial class DAFinanceColumns
    {
        /// <summary>Depot style price bills (u_sellpricefollow).</summary>
        public List<CloudFieldEntity> GetdptStyleSellFixPrice()
        {
            return new List<CloudFieldEntity>
            {
                new CloudFieldEntity(100100, "code", "单据编号", 165),
                new CloudFieldEntity(100200, "selltype", "业务类型", 75),
                new CloudFieldEntity(100300, "set_text", "定价说明", 200),
                new CloudFieldEntity(101800, "comment", "单据备注", 200),
                new CloudFieldEntity(101100, "cr_name", "制单人", 80),
                new CloudFieldEntity(101200, "cr_date", "制单时间", 140),
                new CloudFieldEntity(101300, "chk_name", "审核人", 80),
                new CloudFieldEntity(101500, "sure_name", "登帐人", 80)
            };
        }

        /// <summary>The columns of a style price import.</summary>
        public List<CloudFieldEntity> GetStyleSellPriceTemplate()
        {
            return new List<CloudFieldEntity>
            {
                new CloudFieldEntity(100100, "styleid", "款号", 100),
                new CloudFieldEntity(100200, "style_name", "款名", 120),
                new CloudFieldEntity(100300, "j_price", "标准价", 70),
                new CloudFieldEntity(100400, "discount", "折扣", 60),
                new CloudFieldEntity(100500, "s_price", "定价", 70)
            };
        }
    }
}

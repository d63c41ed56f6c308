// Stand-ins for the outside framework's field lists of the member screens
// (Cloud.Public.DataAccess.fields): plain lists of the columns each screen shows; the request
// parameter seen as a plain value; kinds of points-change rows.
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.fields
{
    public partial class DAFieldsVipInfo
    {
        public List<CloudFieldEntity> GetVipBalanceDiscountFields() { return Fields("code", "单据编号", "depot_name", "店铺"); }
        public List<CloudFieldEntity> GetVipBalanceFields() { return Fields("code", "单据编号", "set_date", "日期", "depot_name", "店铺", "vipcode", "卡号", "sums", "金额"); }
        public List<CloudFieldEntity> GetVipBalanceChangeFields() { return Fields("code", "单据编号", "set_date", "日期", "vipcode", "卡号", "sums", "金额"); }
        public List<CloudFieldEntity> GetVipRechargeBalanceFields() { return Fields("code", "单据编号", "set_date", "日期", "vipcode", "卡号", "sums", "金额"); }
        public List<CloudFieldEntity> GetVipRefBalanceFields() { return Fields("code", "单据编号", "set_date", "日期", "vipcode", "卡号", "sums", "金额"); }

        internal static List<CloudFieldEntity> Fields(params string[] nameTitle)
        {
            var list = new List<CloudFieldEntity>();
            for (int i = 0; i + 1 < nameTitle.Length; i += 2)
                list.Add(new CloudFieldEntity(100001 + i / 2, nameTitle[i], nameTitle[i + 1], 100));
            return list;
        }
    }

    public partial class DAFieldsVipJFChange
    {
        public List<CloudFieldEntity> GetVipJFChangeqFields() { return DAFieldsVipInfo.Fields("code", "单据编号", "set_date", "日期", "vipcode", "卡号", "centum", "积分"); }
    }

    /// <summary>One request parameter, as some callers name it.</summary>
    public partial class ParameterParams
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public static implicit operator ParameterParams(CloudParameter p) { return new ParameterParams { Key = p.Key, Value = p.Value }; }
    }

    public enum EnumVipPointsChangeDType { Exchange, VipTable }
}

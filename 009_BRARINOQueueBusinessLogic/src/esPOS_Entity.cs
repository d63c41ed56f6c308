namespace BRARINO.Queue.BusinessLogic
{
    using System.Collections.Generic;

    #region  esPOS销售  Entity
    /// <summary>
    /// esPOS销售 Entity
    /// </summary>
    public class esPOS_Enity
    {
        /// <summary>
        /// Serialized in the request body, and masked before the body is logged.
        /// </summary>
        public string apiKey { get; set; }
        public string docKey { get; set; }
        public transHeader transHeader { get; set; }
        public salesTotal salesTotal { get; set; }
        public List<salesItem> salesItem { get; set; }
        public List<salesTender> salesTender { get; set; }
        public orgSalesMemo orgSalesMemo { get; set; }
        /// <summary>
        /// Always sent as empty text; nothing in the upload assigns it.
        /// </summary>
        public string signature { get; set; } = "";
    }

    public class transHeader
    {
        public string txDate { get; set; }
        public string ledgerDatetime { get; set; }
        public string storeCode { get; set; }
        public string tillId { get; set; }
        public string docNo { get; set; }
        /// <summary>
        /// Sent empty because the upload never sets these two fields.
        /// </summary>
        public string voidDocNo { get; set; } = "";
        public string txAttrib { get; set; } = "";
    }

    public class salesTotal
    {
        /// <summary>
        /// 导购员
        /// </summary>
        public string cashier { get; set; }
        /// <summary>
        /// 冲减时，数量 为负 否则 数量为正
        /// </summary>
        public decimal netQty { get; set; }
        /// <summary>
        /// 折前金额 如果包含现金抹零，则此金额为抹零后的最终金额（需对账）
        /// </summary>
        public decimal netAmount { get; set; }
        public string vipCode { get; set; } = "";
        
        public string extendParameter { get; set; } = "";
        /// <summary>
        /// 是否执行VIP系统奖励
        /// 值为1 时执行,其他值不执行
        /// </summary>
        public string calculateVipBonus { get; set; } = "0";
    }

    public class salesItem
    {
        public long salesLineNumber { get; set; }
        /// <summary>
        /// 当服务类型为 1（称埋服务二维码），对应数据格式为 商品编码|重量
        /// 当服务类型为 2（马牌折旧码），对应数据格式为 商品编码|轮胎标识码
        /// 当服务类型为 3（会员序号条），对应数据格式为 商品编码|车牌号码
        /// 当服务类型为 4（ 实物礼品卡），对应数据格式为 商品编码|实物礼品卡二维码
        /// </summary>
        public string itemCode { get; set; }
        /// <summary>
        /// 当服务类型为 5（服务描述），该栏位作为服务描述来录入
        /// </summary>
        public string itemOrgId { get; set; }
        public string itemLotNum { get; set; }
        /// <summary>
        /// 冲减时，数量 为负 否则 数量为正
        /// </summary>
        public decimal qty { get; set; }
        /// <summary>
        /// Discount fields are sent as 0; only netAmount carries the line value.
        /// </summary>
        public decimal itemDiscountLess { get; set; } = 0;
        public decimal totalDiscountLess { get; set; } = 0;
        /// <summary>
        /// 折后金额
        /// </summary>
        public decimal netAmount { get; set; }
        /// <summary>
        /// 业务员[0][1][2][3][4] 至少有一个不为空
        /// </summary>
        public string[] salesman { get; set; } = { "", "", "", "", "" };
        public string serialNumber { get; set; } = "";
        public int inventoryType { get; set; } = 0;
        public string salesItemRemark { get; set; } = "";
        public string extendParameter { get; set; } = "";
    }
    public class salesTender
    {
        public string baseCurrencyCode { get; set; }
        /// <summary>
        /// [现金][支付宝],其他方式依次定义
        /// </summary>
        public string tenderCode { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public decimal payAmount { get; set; }
        public decimal baseAmount { get; set; }
        /// <summary>
        /// 找赎金额，现金支付方式支持
        /// </summary>
        public decimal excessAmount { get; set; } = 0;
        public string extendParameter { get; set; } = "";
    }

    /// <summary>
    /// Sent as an empty JSON object; the upload assigns a new instance so the field is never null.
    /// </summary>
    public class orgSalesMemo { }

    /// <summary>
    /// 销售单同步接口
    /// </summary>
    public class salesRespone
    {
        /// <summary>
        /// 返回代码
        /// 0 成功
        /// 1 重复提交相同的docKey导致同步失败
        /// 4 科目数据为空
        /// 998 其他错误，错误描述见errorMessage字段
        /// </summary>
        public string errorCode { get; set; }
        /// <summary>
        /// 错误描述
        /// </summary>
        public string errorMessage { get; set; }
    }

    #endregion
}

// Stand-ins for the outside framework's enums (Cloud.Public.Entity): the kinds of bill and of
// bill approval step, and how a report column is summed.
namespace Cloud.Public.Entity
{
    public enum EnumFormType
    {
        fmTargetSet, ftOutIndentSet, ftMoveClothSet, POS, ftMoveSellSet, VipSock_Change, ftOutIndentGet, StoreSell, SaleTask, VipScoreChange, 盘点单_零售_, 盘点单_批发_, ALLOT, p2210, mdpdy, PS_SETJH, InventoryPlan, Quota, efttRetail, p1012, rc_jlgzsj_bill, Sell, FormType_012, 退货发差异, ef_u_smart_refquota, 单据_智能配货指引, 券业务, 积分调整单, 单据_调拨计划单同区, 单据_调拨计划单跨区, 储值充值单, ef_u_quota, balanceform, 积分换商品, VipPointsChange, VipRefBalance, ft_msmartmove, VipUserBill, 销售换货单, Retail, 财务供应商凭证, VipJfChange, ResupplyBoxed, ResupplyCommCode, ReplenishBox, ReplenishCommCode, ReplenishStyle, ReplenishQuota, mc_cert, 款式发货定价, indent, whsebox, ft_moveplan, ft_msellplan, 预售活动方案, 店铺日结单, amu商品入库单, 调拨发货差异, DepotCert, 零售收银管理, 财务费用录入单, StyleRetailFixPrice, 款式发货定价单, StockOutNotify_SellCy, ft_quota, 单据01发货单, 单据01通知单, 批发到货通知单, 跨区调拨发货差异, CERT, 储值充退单, 积分消费单, OutIndent, OutIndentSq, MerchantCert, TH_CERT, 商场客户扣款, Depot_VipBalanceYue, PriceChangeTj, S4_7_CY_BILL, CashierIventory, 发货装箱扫描, FORM_TYPE_U_INDENT, 结算_批量收款凭证生成, SELL_DEPOT_FH, INDEPOT_TM, enMove, purchplan_bill_add, ft_SellGet, ct302, Single_DAVipAccount, frmOutindentset, VipBalanceCZ, JFCZ, Single_DAVipBalance, tmbox分拣装箱单, ft_OutindentSet, OutIndentForStore, enOutbacks, enMsell, fe_Retail, ProductInventory, wxapp_retail, ftSell, ftMovePlan, 移仓单, 仓库调整明细, 零售单, ft_u_move, ft_u_msell, ufVipUser
    }

    /// <summary>The step asked for on a bill, as the client sends it in states: 1 approve, 2 post,
    /// 3 cancel the approval, 4 cancel the posting (the code's own comments name these values);
    /// the other steps have values of their own.</summary>
    public enum EnumFormSureType
    {
        fssure = 1,
        fsaccounts = 2,
        fsposting = 2,
        审核 = 1,
        登账 = 2,
        反审核 = 3,
        登帐 = 2,
        反登账 = 4,
        反审 = 3,
        sure = 2,
        cancelsure = 101,
        yessure = 102,
        delsure = 103,
        Chksure = 1,
        UnChksure = 3,
        Sure = 2,
        零售单审核登账 = 104,
        Business = 105,
        Goods = 106,
        ChkSure = 1,
        AccSure = 107,
        unsure = 4,
        chk_sure = 1,
        chk_unsure = 3,
        仓管审核 = 108,
        自动审核 = 109,
        销售退货 = 110,
        fs_Get = 111,
        NotChk = 112,
        Unsure = 4,
        u_sell = 113,
        chksure = 1,
        ischksure = 1,
        issure = 2,
        ischksure_cancel = 3,
        issure_cancel = 4,
        ChkAll = 114,
        SureAll = 115,
        fs_Sure = 116,
        厂商审核 = 117,
        KhSedwsh = 118
    }

    public enum EnumFieldSummany
    {
        none, sum, NoSummany, SUM, 不合计, 合计, 编号, 数量, CountRow, None, 小计, 统计, 求和, 计数, 文本, count, first
    }
}

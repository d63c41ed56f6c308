// Stand-ins for the outside framework's enums (Cloud.Public.Entity): the kinds of bill and of
// bill approval step, and how a report column is summed.
namespace Cloud.Public.Entity
{
    public enum EnumFormType
    {
        fmTargetSet, ftOutIndentSet, ftMoveClothSet, POS, ftMoveSellSet, VipSock_Change, ftOutIndentGet, StoreSell, SaleTask, VipScoreChange, 盘点单_零售_, 盘点单_批发_, ALLOT, p2210, mdpdy, PS_SETJH, InventoryPlan, Quota, efttRetail, p1012, rc_jlgzsj_bill, Sell, FormType_012, 退货发差异, ef_u_smart_refquota, 单据_智能配货指引, 券业务, 积分调整单, 单据_调拨计划单同区, 单据_调拨计划单跨区, 储值充值单, ef_u_quota, balanceform, 积分换商品, VipPointsChange, VipRefBalance, ft_msmartmove, VipUserBill, 销售换货单, Retail, 财务供应商凭证, VipJfChange, ResupplyBoxed, ResupplyCommCode, ReplenishBox, ReplenishCommCode, ReplenishStyle, ReplenishQuota, mc_cert, 款式发货定价, indent, whsebox, ft_moveplan, ft_msellplan, 预售活动方案, 店铺日结单, amu商品入库单, 调拨发货差异, DepotCert, 零售收银管理, 财务费用录入单, StyleRetailFixPrice, 款式发货定价单, StockOutNotify_SellCy, ft_quota, 单据01发货单, 单据01通知单, 批发到货通知单, 跨区调拨发货差异, CERT, 储值充退单, 积分消费单, OutIndent, OutIndentSq, MerchantCert, TH_CERT, 商场客户扣款, Depot_VipBalanceYue, PriceChangeTj, S4_7_CY_BILL, CashierIventory, 发货装箱扫描, FORM_TYPE_U_INDENT, 结算_批量收款凭证生成, SELL_DEPOT_FH, INDEPOT_TM, enMove, purchplan_bill_add, ft_SellGet, ct302, Single_DAVipAccount, frmOutindentset, VipBalanceCZ, JFCZ, Single_DAVipBalance, tmbox分拣装箱单, ft_OutindentSet, OutIndentForStore, enOutbacks, enMsell, fe_Retail, ProductInventory, wxapp_retail, ftSell, ftMovePlan, 移仓单, 仓库调整明细, 零售单, ft_u_move, ft_u_msell, ufVipUser
    }

    public enum EnumFormSureType
    {
        fssure, fsaccounts, fsposting, 审核, 登账, 反审核, 登帐, 反登账, 反审, sure, cancelsure, yessure, delsure, Chksure, UnChksure, Sure, 零售单审核登账, Business, Goods, ChkSure, AccSure, unsure, chk_sure, chk_unsure, 仓管审核, 自动审核, 销售退货, fs_Get, NotChk, Unsure, u_sell, chksure, ischksure, issure, ischksure_cancel, issure_cancel, ChkAll, SureAll, fs_Sure, 厂商审核, KhSedwsh
    }

    public enum EnumFieldSummany
    {
        none, sum, NoSummany, SUM, 不合计, 合计, 编号, 数量, CountRow, None, 小计, 统计, 求和, 计数, 文本, count, first
    }
}

// Stand-ins for the outside framework's bill enums (Cloud.Public.BusinessLogic.refbill) that the
// WeiXin requisition handlers read: the approval state a bill is set to (0 not approved,
// 1 approved, as the handlers write chk_sure and sure) and the sales kind whose prices are
// refreshed. Plain declarations.
namespace Cloud.Public.BusinessLogic.refbill
{
    public enum EnumFormStatus
    {
        FORM_STATUS_NO_CHECK = 0,
        FORM_STATUS_HAVECHECK = 1
    }

    public enum EnumStyleSalesCenreType
    {
        SALES_TYPE_RETAIL_INDENT
    }
}

// Stand-ins for the outside framework's bill enums (Cloud.Public.BusinessLogic.refbill) that the
// WeiXin handlers read: the approval state a bill is set to (0 not approved, 1 approved, as the
// requisition handlers write chk_sure and sure), the sales kind whose prices are refreshed and the
// states of a return application. Plain declarations.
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

    /// <summary>The states of a return application, as the handlers pass them (0 draft, 1 approve,
    /// 2 post, 3 cancel the approval, 4 cancel the posting).</summary>
    public enum FormChksureType
    {
        isdrft = 0, ischksure = 1, issure = 2, ischksure_cancel = 3, issure_cancel = 4
    }
}

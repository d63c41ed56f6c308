// Stand-in for the outside framework's EnumBillState (Cloud.Public.DataAccess.auth): the steps of
// a bill's approval, as the handlers receive them. A plain declaration.
namespace Cloud.Public.DataAccess.auth
{
    public enum EnumBillState
    {
        审核 = 1, 登账 = 2, 取消审核 = 4, 反登账 = 5
    }
}

// Stand-in for the outside framework's EnumBoxFormType (Cloud.Public.BusinessLogic.basics): the kind
// of bill a box belongs to; a plain declaration.
namespace Cloud.Public.BusinessLogic.basics
{
    public enum EnumBoxFormType { 发货单, 合并发货单 }
}

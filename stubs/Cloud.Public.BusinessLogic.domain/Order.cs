// Stand-ins for small constants of the outside framework (Cloud.Public.BusinessLogic.domain):
// the kinds of a stored-value (balance) movement. Plain declarations.
namespace Cloud.Public.BusinessLogic.domain
{
    public static partial class enum_vip_balance_d_type
    {
        public const int 预售 = 1;
    }
}

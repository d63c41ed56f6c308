// Stand-in for a constant of the outside framework (Cloud.Public.DataAccess.business): the kind of
// a member who is a person, used by the WeiXin order handlers. A plain declaration.
namespace Cloud.Public.DataAccess.business
{
    public static partial class enum_vip_user_d_type
    {
        public const int Person = 0;
    }
}

// Stand-ins for constants of the outside framework (Cloud.Public.DataAccess.system) that the
// Finance parts use: the kinds of quota approval and the lock flag of an account. Plain
// declarations.
namespace Cloud.Public.DataAccess.system
{
    public static partial class enum_u_quotasp_d_type
    {
        public const int 配货 = 1;
        public const int 发货 = 2;
    }

    public enum EnumLockFlag
    {
        UNLOCK = 0, LOCK = 1
    }
}

// Stand-in for the outside framework's UserPowerData (Cloud.Public.Entity): the permission
// restriction of another user than the signed-in one (see CloudParamEntity.GetStyle).
namespace Cloud.Public.Entity
{
    public static partial class UserPowerData
    {
        public static string GetStyle(string userId, int flag, string column)
        {
            var p = new CloudParamEntity { UserId = userId };
            return p.GetStyle(flag, column);
        }
    }
}

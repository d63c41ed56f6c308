// Stand-in for the outside framework's SystemParamsHelper (Cloud.Public.Entity): the system
// parameters (the P... switches of the start's config, SystemParams) and one depot's own
// parameters (the JSON in b_depot.paramjson).
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public static partial class SystemParamsHelper
    {
        public static DbObject GetParams() { return JsonHelper.JsonToDbObject(ConfigHelper.GetValue("SystemParams", "{}")); }

        public static DbObject GetDepotParams(string depot_id)
        {
            using (var db = new DbBase())
            {
                var row = db.QueryItem("SELECT paramjson FROM dbo.b_depot WHERE id = @depot_id", new { depot_id = depot_id });
                return JsonHelper.JsonToDbObject(row.GetString("paramjson"));
            }
        }
    }
}

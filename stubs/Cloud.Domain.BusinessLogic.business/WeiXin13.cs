// Stand-ins for the outside framework's bill-state checks (Cloud.Domain.BusinessLogic.business):
// the state check before a posting (plain: passes), one named value of a bill, and the message
// number of a missing parameter, a plain declaration.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic.business
{
    public partial class BLFormStatesCheckCommon
    {
        public BLFormStatesCheckCommon(CloudParamEntity p) { }
        public void CheckForm(DbBase db, EnumFormType type, DbObject values) { }
    }

    /// <summary>One named value; added to a DbObject it becomes that key's value.</summary>
    public partial class KeyValue
    {
        public KeyValue(string key, object value) { Key = key; Value = value; }
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public static partial class RetCodeDefine
    {
        public const int Bus_ParamsNullError = 301;
    }
}

// Stand-ins for the outside framework's bill-state helpers (Cloud.Domain.BusinessLogic.business):
// one named value of a bill, and the message number of a missing parameter, a plain declaration.
namespace Cloud.Domain.BusinessLogic.business
{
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

// Stand-ins for the outside framework's small entity types (Cloud.Public.Entity): one request
// parameter, the raised-message exception and the page of a paged query.
using System;
using System.Globalization;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    [Newtonsoft.Json.JsonConverter(typeof(CloudParameterJsonConverter))]
    public partial class CloudParameter
    {
        public CloudParameter(string key, string value) : this(key, value, CloudDataType.String, "") { }

        [Newtonsoft.Json.JsonConstructor]
        public CloudParameter(string key, string value, string type, string title)
        {
            Key = key;
            Value = value ?? "";
            Type = type;
        }

        public string Key { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }

        public string AsString { get { return Value; } }
        public int AsInt32 { get { return ToInt32(); } }
        public decimal AsDecimal { get { return ToDecimal(); } }

        public int ToInt32() { return (int)Math.Truncate(ToDecimal()); }

        public decimal ToDecimal()
        {
            decimal d;
            return decimal.TryParse(Value, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        public bool ToBool()
        {
            bool b;
            if (bool.TryParse(Value.Trim(), out b)) return b;
            return ToDecimal() != 0m;
        }

        public DateTime ToDateTime()
        {
            DateTime d;
            return DateTime.TryParse(Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        public override string ToString() { return Value; }
    }

    /// <summary>A message the handler raises to its caller; the start answers it as Success false.</summary>
    public partial class ResultException : Exception
    {
        public ResultException(string message) : base(message) { }
    }

    public partial class DbPageTable
    {
        public DbPageTable() { PageIndex = 1; PageSize = 20; Data = new DbArray(); }
        public DbPageTable(string userId) : this() { }

        public string Sql { get; set; }
        public string PrimaryKey { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int RecordCount { get; set; }
        public DbArray Data { get; set; }
        /// <summary>The temporary table that a PageExecTempTable query fills.</summary>
        public string MainTempTable { get; set; }
        public string InnerFields { get; set; }
        public string InnerSql { get; set; }
        public bool IsInnerQuery { get; set; }
        public bool IsTempQuery { get; set; }

        public string ToJson() { return JsonHelper.ModelToJson(Data); }
    }
}

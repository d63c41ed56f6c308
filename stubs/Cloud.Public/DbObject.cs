// Stand-in for the outside framework's DbObject (Cloud.Public): one row or one JSON object,
// a case-insensitive Dictionary<string,object> with typed getters.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cloud.Public
{
    public class DbObject : Dictionary<string, object>
    {
        public DbObject() : base(StringComparer.OrdinalIgnoreCase) { }

        public DbObject(IDictionary<string, object> values) : this()
        {
            if (values != null)
                foreach (var kv in values) this[kv.Key] = kv.Value;
        }

        public DbObject(string key, object value) : this()
        {
            this[key] = value;
        }

        /// <summary>Adds or replaces a value (the framework's Add never fails on a repeated key).</summary>
        public new void Add(string key, object value) { this[key] = value; }
        public void Add(Cloud.Domain.BusinessLogic.business.KeyValue value) { this[value.Key] = value.Value; }

        public void Set(string key, object value) { this[key] = value; }

        public object GetValue(string key)
        {
            object v;
            return TryGetValue(key, out v) && !(v is DBNull) ? v : null;
        }

        public string GetString(string key)
        {
            object v = GetValue(key);
            if (v == null) return "";
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss");
            if (v is bool) return (bool)v ? "True" : "False";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public decimal GetDecimal(string key)
        {
            object v = GetValue(key);
            if (v == null) return 0m;
            if (v is bool) return (bool)v ? 1m : 0m;
            decimal d;
            if (v is string)
                return decimal.TryParse((string)v, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { return 0m; }
        }

        public int GetInt32(string key) { return (int)Math.Truncate(GetDecimal(key)); }
        public short GetInt16(string key) { return (short)Math.Truncate(GetDecimal(key)); }
        public long GetInt64(string key) { return (long)Math.Truncate(GetDecimal(key)); }
        public double GetDouble(string key) { return (double)GetDecimal(key); }

        public bool GetBoolean(string key)
        {
            object v = GetValue(key);
            if (v == null) return false;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            bool b;
            if (bool.TryParse(s, out b)) return b;
            return GetDecimal(key) != 0m;
        }

        public DateTime GetDateTime(string key)
        {
            object v = GetValue(key);
            if (v is DateTime) return (DateTime)v;
            DateTime d;
            return v != null && DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        /// <summary>A nested list: a DbArray held here, or one parsed from JSON text.</summary>
        public DbArray GetArray(string key)
        {
            object v = GetValue(key);
            if (v is DbArray) return (DbArray)v;
            if (v is IEnumerable<DbObject>) return new DbArray((IEnumerable<DbObject>)v);
            string s = v as string;
            return string.IsNullOrWhiteSpace(s) ? new DbArray() : JsonHelper.JsonToDbArray(s);
        }

        public DbObject GetObject(string key)
        {
            object v = GetValue(key);
            if (v is DbObject) return (DbObject)v;
            if (v is IDictionary<string, object>) return new DbObject((IDictionary<string, object>)v);
            string s = v as string;
            return string.IsNullOrWhiteSpace(s) ? new DbObject() : JsonHelper.JsonToDbObject(s);
        }

        public bool IsEmpty() { return Count == 0; }

        public bool IsNullOrEmpty(string key) { return string.IsNullOrEmpty(GetString(key)); }

        public bool ExistsIgnoreCase(string key) { return ContainsKey(key); }

        /// <summary>Raises the message when the value is missing or empty.</summary>
        public void CheckIsNull(string key, string message)
        {
            if (IsNullOrEmpty(key)) throw new Cloud.Public.Entity.ResultException(message);
        }

        public string ModelToJson() { return JsonHelper.ModelToJson(this); }
        public string AsJson() { return JsonHelper.ModelToJson(this); }
        public string ToJson() { return JsonHelper.ModelToJson(this); }

        public static implicit operator CloudParamEntity(DbObject obj)
        {
            var p = new CloudParamEntity();
            if (obj != null)
                foreach (var kv in obj) p.Set(kv.Key, kv.Value);
            return p;
        }
    }
}

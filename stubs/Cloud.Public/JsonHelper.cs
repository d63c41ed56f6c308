// Stand-in for the outside framework's JsonHelper (Cloud.Public), on Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud.Public
{
    public static partial class JsonHelper
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-dd HH:mm:ss",
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static string ModelToJson<T>(T model)
        {
            if (model is string) return (string)(object)model;
            return JsonConvert.SerializeObject(model, Settings);
        }

        public static string ModelTofastJSON<T>(T model) { return ModelToJson(model); }

        public static string AsJson<T>(T model) { return ModelToJson(model); }

        public static DbObject JsonToDbObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new DbObject();
            var token = Parse(json);
            return token is JObject ? ToDbObject((JObject)token) : new DbObject();
        }

        public static T JsonToDbObject<T>(string json) where T : DbObject, new()
        {
            var obj = new T();
            foreach (var kv in JsonToDbObject(json)) obj[kv.Key] = kv.Value;
            return obj;
        }

        public static DbArray JsonToDbArray(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new DbArray();
            var token = Parse(json);
            if (token is JArray) return ToDbArray((JArray)token);
            if (token is JObject) return new DbArray { ToDbObject((JObject)token) };
            return new DbArray();
        }

        public static T JsonToModel<T>(string json)
        {
            if (typeof(T) == typeof(DbObject)) return (T)(object)JsonToDbObject(json);
            if (typeof(T) == typeof(DbArray)) return (T)(object)JsonToDbArray(json);
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        static DbObject ToDbObject(JObject o)
        {
            var obj = new DbObject();
            foreach (var p in o.Properties()) obj[p.Name] = ToValue(p.Value);
            return obj;
        }

        static DbArray ToDbArray(JArray a)
        {
            var arr = new DbArray();
            foreach (var item in a)
                arr.Add(item is JObject ? ToDbObject((JObject)item) : new DbObject("value", ToValue(item)));
            return arr;
        }

        static object ToValue(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object: return ToDbObject((JObject)t);
                case JTokenType.Array: return ToDbArray((JArray)t);
                case JTokenType.Null:
                case JTokenType.Undefined: return null;
                default: return ((JValue)t).Value;
            }
        }
    }

    /// <summary>The framework's JSON extension methods on objects and strings.</summary>
    public static partial class JsonExtensions
    {
        public static string ModelToJson<T>(this T model) { return JsonHelper.ModelToJson(model); }
        public static string ToJson<T>(this T model) { return JsonHelper.ModelToJson(model); }
        public static string AsJson(this object model) { return JsonHelper.ModelToJson(model); }
        public static DbObject JsonToDbObject(this string json) { return JsonHelper.JsonToDbObject(json); }
        public static DbArray JsonToDbArray(this string json) { return JsonHelper.JsonToDbArray(json); }
        public static T JsonToModel<T>(this string json) { return JsonHelper.JsonToModel<T>(json); }
        /// <summary>A copy of an object, through its JSON.</summary>
        public static T ToModel<T>(this object model) { return JsonHelper.JsonToModel<T>(JsonHelper.ModelToJson(model)); }
    }
}

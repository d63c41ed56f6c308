// Part of the stand-in for the outside framework's CloudParameter (Cloud.Public.Entity; Entities.cs
// names this converter): its JSON form is the parameter itself (Key, Value, Type), so that the
// request parameters, copied through JSON before a message is sent
// (JsonHelper.ModelToJson<CloudParamEntity>), do not read the computed views (AsDbArray,
// AsDbObject, ...) that fail on a value that is not of that kind.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud.Public.Entity
{
    public class CloudParameterJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) { return objectType == typeof(CloudParameter); }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var p = (CloudParameter)value;
            writer.WriteStartObject();
            writer.WritePropertyName("Key"); writer.WriteValue(p.Key);
            writer.WritePropertyName("Value"); writer.WriteValue(p.Value);
            writer.WritePropertyName("Type"); writer.WriteValue(p.Type);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var o = JObject.Load(reader);
            return new CloudParameter((string)o["Key"], (string)o["Value"], (string)o["Type"], null);
        }
    }
}

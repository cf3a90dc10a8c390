/*
 * A row or JSON object with the table it belongs to. Property names ignore case, a missing name
 * reads as null, and a name set to null stays listed in Properties so that it is written as NULL.
 * JSON values are held as plain CLR values so that they can be bound as SQL parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SQLite2Json
{
    [JsonConverter(typeof(SQLite2JsonObjectConverter))]
    public class SQLite2JsonObject
    {
        private static readonly CamelCaseNamingStrategy camelCase = new CamelCaseNamingStrategy();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string TableName { get; }
        public string ObjectClass { get; set; }
        public bool SerializeToValue { get; set; }
        public ICollection<string> Properties => values.Keys;

        public SQLite2JsonObject() : this(null) { }

        public SQLite2JsonObject(string tableName)
        {
            TableName = tableName;
        }

        public SQLite2JsonObject(string tableName, string json) : this(tableName, json == null ? null : JObject.Parse(json)) { }

        public SQLite2JsonObject(string tableName, JObject json) : this(tableName)
        {
            if (json != null)
            {
                foreach (var prop in json.Properties())
                {
                    values[prop.Name] = FromToken(prop.Value);
                }
            }
        }

        public object this[string key]
        {
            get { return values.TryGetValue(key, out var value) ? value : null; }
            set { values[key] = value; }
        }

        public static string ToCamelCase(string name) => camelCase.GetPropertyName(name, false);

        public JObject ToJObject()
        {
            var result = new JObject();
            if (ObjectClass != null)
            {
                result["objectClass"] = ObjectClass;
            }
            foreach (var pair in values)
            {
                result[ToCamelCase(pair.Key)] = ToToken(pair.Value);
            }
            return result;
        }

        private static object FromToken(JToken token)
        {
            if (token is JObject obj)
            {
                return new SQLite2JsonObject(null, obj);
            }
            if (token is JArray array)
            {
                return array.Select(FromToken).ToList();
            }
            return ((JValue)token).Value;
        }

        private static JToken ToToken(object value)
        {
            if (value is SQLite2JsonObject obj)
            {
                return obj.SerializeToValue ? ToToken(obj.values.Values.FirstOrDefault()) : obj.ToJObject();
            }
            if (value is IEnumerable list && !(value is string) && !(value is byte[]))
            {
                return new JArray(list.Cast<object>().Select(ToToken));
            }
            return new JValue(value);
        }

        /// <summary>
        /// Lets SerializationUtil and JSend results write the object in the same shape as ToJObject.
        /// </summary>
        private class SQLite2JsonObjectConverter : JsonConverter
        {
            public override bool CanRead => false;
            public override bool CanConvert(Type objectType) => objectType == typeof(SQLite2JsonObject);
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => throw new NotSupportedException();
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => ((SQLite2JsonObject)value).ToJObject().WriteTo(writer, serializer.Converters.ToArray());
        }
    }
}

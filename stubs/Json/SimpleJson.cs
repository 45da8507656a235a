// Replacement for the JSON library that the hook's files use, which no registry serves: the members
// that they call, handing the parsing and writing on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UiPathSLHook
{
    // A JSON array; ToString() gives its JSON text.
    public class JsonArray : List<object>
    {
        public override String ToString()
        {
            return JsonSerializer.Serialize<List<object>>(this);
        }
    }

    // Objects come back as IDictionary<String, object>, whole numbers as Int64, other numbers as
    // double, arrays as JsonArray.
    public static class SimpleJson
    {
        public static object DeserializeObject(String json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return ToObject(document.RootElement);
            }
        }

        public static Boolean TryDeserializeObject(String json, out object result)
        {
            try
            {
                result = DeserializeObject(json);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        private static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<String, object> obj = new Dictionary<String, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                        obj[property.Name] = ToObject(property.Value);
                    return obj;
                case JsonValueKind.Array:
                    JsonArray arr = new JsonArray();
                    foreach (JsonElement item in element.EnumerateArray())
                        arr.Add(ToObject(item));
                    return arr;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long whole;
                    return element.TryGetInt64(out whole) ? (object)whole : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
            }
            return null;
        }
    }
}

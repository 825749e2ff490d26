/*
 * Extension methods that turn any object into compact JSON and parse a JSON string into a given
 * type with Json.NET. Serializing leaves out null-valued properties and adds no indentation.
 * Parsing uses a camel-case contract resolver. The driver uses FromJson to read the terminal API's
 * replies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace JsonFormatter
{
    public static class JsonFormatterService
    {
        public static string ToJson(this object value)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None,
            };
            return JsonConvert.SerializeObject(value, settings);
        }

        public static T FromJson<T>(this string value)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
            };
            return JsonConvert.DeserializeObject<T>(value, settings);
        }
    }
}

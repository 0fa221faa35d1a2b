// Stand-in for the PayPal .NET SDK (v1) class PayPal.Api.JsonFormatter and the SDK's JSON base of resources.

using Newtonsoft.Json;

namespace PayPal.Api
{
    public static class JsonFormatter
    {
        private static readonly JsonSerializerSettings _settings = new() { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Parses PayPal JSON; gives default when the text is empty or no JSON (it is called on error bodies)
        /// </summary>
        public static T ConvertFromJson<T>(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return default;

            try
            {
                return JsonConvert.DeserializeObject<T>(value, _settings);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        public static string ConvertToJson<T>(T value)
        {
            return JsonConvert.SerializeObject(value, _settings);
        }
    }

    /// <summary>
    /// Resources print as their JSON
    /// </summary>
    public abstract class PayPalSerializableObject
    {
        public override string ToString()
        {
            return JsonFormatter.ConvertToJson(this);
        }
    }
}

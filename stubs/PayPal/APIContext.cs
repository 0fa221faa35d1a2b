// Stand-in for the PayPal .NET SDK (v1) classes PayPal.Api.APIContext and PayPal.Api.OAuthTokenCredential.

namespace PayPal.Api
{
    public class APIContext
    {
        public APIContext(string accessToken)
        {
            AccessToken = accessToken;
        }

        /// <summary>
        /// The Authorization header value, e.g. "Bearer A21AA..."
        /// </summary>
        internal string AccessToken { get; }

        public Dictionary<string, string> Config { get; set; }

        public Dictionary<string, string> HTTPHeaders { get; set; }
    }

    public class OAuthTokenCredential
    {
        private readonly Dictionary<string, string> _config;

        public OAuthTokenCredential(Dictionary<string, string> config)
        {
            _config = config;
        }

        /// <summary>
        /// Asks PayPal for a client-credentials token and returns it as "Bearer token"
        /// </summary>
        public string GetAccessToken()
        {
            var basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{_config["clientId"]}:{_config["clientSecret"]}"));
            var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials" });
            var body = PayPalRestClient.Send(HttpMethod.Post, PayPalRestClient.GetBaseUrl(_config) + "/v1/oauth2/token", $"Basic {basic}", null, content);
            var token = Newtonsoft.Json.Linq.JObject.Parse(body);

            return $"{(string)token["token_type"] ?? "Bearer"} {(string)token["access_token"]}";
        }
    }
}

// Stand-in for the HTTP part of the PayPal .NET SDK (v1): sends the REST v1 requests of the resource classes.

using System.Net.Http.Headers;

namespace PayPal.Api
{
    internal static class PayPalRestClient
    {
        private static readonly HttpClient _client = new();

        /// <summary>
        /// PAYPAL_API_URL when set, else the PayPal host of the configured mode
        /// </summary>
        public static string GetBaseUrl(Dictionary<string, string> config)
        {
            // Reading PAYPAL_API_URL from the environment belongs to this stub only, since the
            // PayPal SDK takes its override from the endpoint config entry.
            var url = Environment.GetEnvironmentVariable("PAYPAL_API_URL");
            if (!string.IsNullOrEmpty(url))
                return url.TrimEnd('/');

            return config != null && config.TryGetValue("mode", out var mode) && mode == "live"
                ? "https://api-m.paypal.com"
                : "https://api-m.sandbox.paypal.com";
        }

        public static T Get<T>(APIContext apiContext, string path)
        {
            var body = Send(HttpMethod.Get, GetBaseUrl(apiContext.Config) + path, apiContext.AccessToken, apiContext.HTTPHeaders, null);
            return JsonFormatter.ConvertFromJson<T>(body);
        }

        public static string Send(HttpMethod method, string url, string authorization, Dictionary<string, string> headers, HttpContent content)
        {
            using var request = new HttpRequestMessage(method, url) { Content = content };
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (headers != null)
            {
                foreach (var header in headers)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            HttpResponseMessage response;
            try
            {
                response = _client.Send(request);
            }
            catch (HttpRequestException exc)
            {
                throw new ConnectionException(exc.Message, exc);
            }

            using (response)
            {
                using var reader = new StreamReader(response.Content.ReadAsStream());
                var body = reader.ReadToEnd();
                // The SDK throws its HttpException subclass here, which carries the status code
                // too, while this stub throws a plain ConnectionException.
                if (!response.IsSuccessStatusCode)
                    throw new ConnectionException($"The remote server returned an error: ({(int)response.StatusCode}) {response.ReasonPhrase}.", body);

                return body;
            }
        }
    }
}

/*
 * Provides two ways to reach PayPal: an SDK APIContext built from stored credentials, and an
 * HttpClient that carries a bearer token fetched from the OAuth token endpoint.
 * CreateHttpClientAsync must run first, and the client and base URL it returns are passed to the
 * REST helpers, which build URLs by appending paths to that base. Every REST helper goes through
 * SendAsync, which can log request and response text, throws PayPalApiException on a non-2xx
 * status, and returns the raw body. Read then deserializes that body, giving default for a blank
 * one. Webhook verification posts the received headers and body back to PayPal and checks the
 * reported status.
 */
using PayPal.Api;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Represents PayPal helper
    /// </summary>
    public class PaypalHelper
    {
        // Constants
        private const string _nopCommerceSP = "nopCommerce_SP";

        /// <summary>
        /// Each call fetches a fresh token synchronously through GetAccessToken. The same
        /// dictionary is then set as Config, so later SDK calls on this context use the same
        /// credentials and mode.
        /// </summary>
        public static APIContext GetApiContext(PayPalExpressCheckoutPaymentSettings paypalExpressCheckoutPaymentSettings)
        {
            var mode = paypalExpressCheckoutPaymentSettings.UseSandbox ? "sandbox" : "live";

            var sdkConfig = new Dictionary<string, string>()
            {
                { "clientId", paypalExpressCheckoutPaymentSettings.ClientId},
                { "clientSecret", paypalExpressCheckoutPaymentSettings.ClientSecret},
                { "mode", mode},
            };

            var accessToken = new OAuthTokenCredential(sdkConfig).GetAccessToken();
            var apiContext = new APIContext(accessToken);

            apiContext.Config = sdkConfig;

            // A new context may have no header dictionary, so one is created before the user-agent
            // is set. Setting it by index overwrites any existing user-agent value.
            if (apiContext.HTTPHeaders == null)
                apiContext.HTTPHeaders = new Dictionary<string, string>();

            apiContext.HTTPHeaders["user-agent"] = _nopCommerceSP;
            return apiContext;
        }

        #region REST

        // Headers PayPal sends with a webhook event
        public const string HeaderTransmissionId = "PAYPAL-TRANSMISSION-ID";
        public const string HeaderTransmissionTime = "PAYPAL-TRANSMISSION-TIME";
        public const string HeaderCertUrl = "PAYPAL-CERT-URL";
        public const string HeaderAuthAlgo = "PAYPAL-AUTH-ALGO";
        public const string HeaderTransmissionSig = "PAYPAL-TRANSMISSION-SIG";

        /// <summary>
        /// Null properties are left out of serialized bodies, so an anonymous object whose field is
        /// null sends no key for that field.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Gets an access token and returns a client that sends it, with the REST base URL (no trailing slash).
        /// The environment variable PAYPAL_API_URL, when set, replaces the PayPal host.
        /// </summary>
        public static async Task<(HttpClient client, string baseUrl)> CreateHttpClientAsync(PayPalExpressCheckoutPaymentSettings settings)
        {
            var baseUrl = Environment.GetEnvironmentVariable("PAYPAL_API_URL");
            baseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? (settings.UseSandbox ? "https://api-m.sandbox.paypal.com" : "https://api-m.paypal.com")
                : baseUrl.Trim().TrimEnd('/');

            var client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add(PayPalExpressCheckoutDefaults.PartnerHeader.Header, PayPalExpressCheckoutDefaults.PartnerHeader.PayloadFieldValue);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.ClientId}:{settings.ClientSecret}")));

                var tokenBody = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "client_credentials" } });
                // A failed token request throws from SendAsync and reaches the catch below.
                var token = Read<JObject>(await SendAsync(client, HttpMethod.Post, baseUrl + "/v1/oauth2/token", tokenBody));

                // If the answer has no access_token, the Bearer header is set with a null
                // parameter.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token?["access_token"]?.ToString());
                return (client, baseUrl);
            }
            catch
            {
                // The client is disposed on any failure, so the caller owns a client only when
                // this method returns. Disposing the returned client is then the caller's job.
                client.Dispose();
                throw;
            }
        }

        public static async Task<T> GetAsync<T>(HttpClient client, string url)
        {
            return Read<T>(await SendAsync(client, HttpMethod.Get, url));
        }

        public static async Task<T> PostAsync<T>(HttpClient client, string url, object body, Func<string, Task> log = null)
        {
            return Read<T>(await SendAsync(client, HttpMethod.Post, url, Json(body), log));
        }

        public static async Task<T> PostEmptyAsync<T>(HttpClient client, string url)
        {
            // Json(null) sends an empty string with a JSON content type rather than sending no
            // content at all.
            return Read<T>(await SendAsync(client, HttpMethod.Post, url, Json(null)));
        }

        /// <summary>
        /// The response text is discarded; success is implied because a failing status throws.
        /// </summary>
        public static async Task PostEmptyNoResponseAsync(HttpClient client, string url)
        {
            await SendAsync(client, HttpMethod.Post, url, Json(null));
        }

        /// <summary>
        /// Posts without a body; returns the parsed answer and its raw text
        /// </summary>
        /// <param name="returnRepresentation">Ask PayPal for the full resource (Prefer: return=representation)</param>
        public static async Task<(T, string raw)> PostEmptyWithRawAsync<T>(HttpClient client, string url, bool returnRepresentation, Func<string, Task> log)
        {
            // The raw text is returned alongside the parsed value, so callers can keep the exact
            // answer PayPal sent.
            var raw = await SendAsync(client, HttpMethod.Post, url, Json(null), log, returnRepresentation);
            return (Read<T>(raw), raw);
        }

        public static async Task PatchAsync(HttpClient client, string url, object body)
        {
            await SendAsync(client, HttpMethod.Patch, url, Json(body));
        }

        public static async Task DeleteAsync(HttpClient client, string url)
        {
            await SendAsync(client, HttpMethod.Delete, url);
        }

        /// <summary>
        /// Asks PayPal whether a webhook event was signed by PayPal for this webhook
        /// </summary>
        public static async Task<bool> VerifyWebhookSignatureAsync(HttpClient client, string baseUrl, string transmissionId, string transmissionTime,
            string certUrl, string authAlgo, string transmissionSig, string webhookId, string body)
        {
            // The body is parsed so it is nested as a JSON object rather than as a string. Invalid
            // JSON makes JObject.Parse throw before any request is sent.
            var response = await PostAsync<JObject>(client, baseUrl + "/v1/notifications/verify-webhook-signature", new
            {
                auth_algo = authAlgo,
                cert_url = certUrl,
                transmission_id = transmissionId,
                transmission_sig = transmissionSig,
                transmission_time = transmissionTime,
                webhook_id = webhookId,
                webhook_event = JObject.Parse(body)
            });

            // A missing field, or any status other than exactly "SUCCESS", yields false.
            return response?["verification_status"]?.ToString() == "SUCCESS";
        }

        /// <summary>
        /// Sends a request and returns the answer text; a non-2xx answer throws PayPalApiException
        /// </summary>
        private static async Task<string> SendAsync(HttpClient client, HttpMethod method, string url, HttpContent content = null,
            Func<string, Task> log = null, bool returnRepresentation = false)
        {
            // Disposing the request at the end of the method also disposes the content passed in,
            // so that content cannot be reused after this call.
            using var request = new HttpRequestMessage(method, url) { Content = content };
            if (returnRepresentation)
                request.Headers.Add("Prefer", "return=representation");

            if (log != null)
                await log($"PayPal request: {method} {url} {(content == null ? string.Empty : await content.ReadAsStringAsync())}");

            using var response = await client.SendAsync(request);
            // The body is read whatever the status, so error answers can be parsed below.
            var raw = await response.Content.ReadAsStringAsync();

            if (log != null)
                await log($"PayPal response: {(int)response.StatusCode} {raw}");

            if (!response.IsSuccessStatusCode)
            {
                var error = ReadError(raw);
                // The message falls back to the raw text when the error could not be parsed or has
                // no message.
                throw new PayPalApiException($"PayPal request {method} {url} failed: {(int)response.StatusCode} {error?.Message ?? raw}", error);
            }

            return raw;
        }

        private static HttpContent Json(object body)
        {
            // A null body becomes an empty string rather than the JSON literal null.
            return new StringContent(body == null ? string.Empty : JsonConvert.SerializeObject(body, _jsonSettings), Encoding.UTF8, "application/json");
        }

        private static T Read<T>(string raw)
        {
            // A blank or whitespace-only answer yields default(T), which is null for JObject and
            // for other reference types.
            return string.IsNullOrWhiteSpace(raw) ? default : JsonConvert.DeserializeObject<T>(raw);
        }

        /// <summary>
        /// Parses a REST error {name, message, debug_id, details} or an OAuth error {error, error_description}
        /// </summary>
        private static PayPalErrorResponse ReadError(string raw)
        {
            try
            {
                var json = JObject.Parse(raw);
                var error = json.ToObject<PayPalErrorResponse>();
                // These fill the OAuth fields only when the REST-style name and message are
                // absent.
                error.Name ??= json["error"]?.ToString();
                error.Message ??= json["error_description"]?.ToString();
                return error;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        #endregion
    }
}

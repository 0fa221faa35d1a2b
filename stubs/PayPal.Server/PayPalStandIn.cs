// Stand-in for PayPal: a small in-memory PayPal that does the work the plugin asks of PayPal (OAuth token,
// Orders v2, Payments v2, v1 catalog products / billing plans / subscriptions, v1 webhooks with signed
// delivery, the v1 resources the old SDK code reads), the buyer approval pages and the JS button SDK.
// No answer is canned: every answer is computed from what was sent before. Only 127.0.0.1 / localhost
// webhook URLs are ever called.
//
// PayPal's endpoints (Bearer token from POST /v1/oauth2/token required on /v1, /v2 and the aliases):
//   POST /v1/oauth2/token
//   POST /v2/checkout/orders (alias /checkout/orders), GET|PATCH /v2/checkout/orders/{id},
//   POST /v2/checkout/orders/{id}/authorize|capture, POST /v2/checkout/orders/{id}?$expand=authorization|capture
//   GET /v2/payments/authorizations/{id}, POST .../{id}/capture, POST .../{id}/void (alias /payments/authorizations/{id}/...)
//   GET /v2/payments/captures/{id}, POST .../{id}/refund (alias /payments/captures/{id}/refund), GET /v2/payments/refunds/{id}
//   POST /v1/catalogs/products, GET /v1/catalogs/products/{id}, POST /v1/billing/plans, GET /v1/billing/plans/{id}
//   POST /v1/billing/subscriptions, GET /v1/billing/subscriptions/{id}, POST .../{id}/cancel (alias /billing/subscriptions/{id}/cancel)
//   POST|GET /v1/notifications/webhooks, GET|DELETE /v1/notifications/webhooks/{id}, POST /v1/notifications/verify-webhook-signature
//   GET /v1/payments/sale/{id}, /v1/payments/capture/{id}, /v1/payments/refund/{id}, /v1/payments/billing-agreements/{id}
// Buyer pages (HTML form prefilled with a sandbox buyer; fields email, given_name, surname, phone, address_line_1,
// address_line_2, admin_area_2 (city), admin_area_1 (state), postal_code, country_code, shipping_option_id;
// submit button action=approve|cancel; answers 302 to the return / cancel URL):
//   GET|POST /checkoutnow?token={orderId}            GET|POST /webapps/billing/subscriptions?ba_token={token}
// Webhook events are POSTed to every registered URL whose event_types match (or "*") with the PAYPAL-TRANSMISSION-*
// headers; the signature is HMAC-SHA256 (per-process key) over "id|time|webhook_id|crc32(event JSON)", which
// verify-webhook-signature recomputes from the webhook_event it is given (date-time strings compared as instants).
// JS SDK stand-in: GET /sdk/js?client-id=...  (data-namespace of the script tag, default "paypal")
// Control endpoints for what PayPal does on its own (no token; CORS open like /sdk/*):
//   GET  /standin/orders/{id}                   the order as GET /v2/checkout/orders/{id} answers it
//   GET  /standin/orders/{id}/buyer             the buyer fields the approval page is prefilled with
//   POST /standin/orders/{id}/approve           the buyer approves; optional JSON body with the buyer fields above → the order
//   GET  /standin/subscriptions/{id}, GET /standin/subscriptions/{id}/buyer
//   POST /standin/subscriptions/{id}/approve    the buyer approves → ACTIVE, setup fee paid as a sale → the subscription
//   POST /standin/subscriptions/{id}/bill       bills the next cycle → {sale, subscription} (PAYMENT.SALE.COMPLETED)
//   POST /standin/captures/{id}/deny            capture → DECLINED (PAYMENT.CAPTURE.DENIED) → the capture
//   POST /standin/captures/{id}/refund?amount=x refund from PayPal's side (PAYMENT.CAPTURE.REFUNDED) → the refund
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PayPal.Server
{
    public static partial class PayPalStandIn
    {
        internal static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private const string Missing = "A required field / parameter is missing.";
        private const string Syntax = "The value of a field does not conform to the expected format.";
        private const string BadValue = "The value of a field is invalid.";

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSingleton<PayPalStore>();
            var app = builder.Build();
            app.Use(Middleware);

            app.MapPost("/v1/oauth2/token", Token);
            MapOrders(app);
            MapBilling(app);
            MapWebhooks(app);
            MapApproval(app);
            app.MapGet("/sdk/js", (HttpContext ctx) =>
            {
                if (string.IsNullOrWhiteSpace(ctx.Request.Query["client-id"]))
                    return Results.Text("throw new Error(\"SDK Validation error: 'Expected client-id to be passed'\");", "application/javascript", Encoding.UTF8, 400);
                using var stream = typeof(PayPalStandIn).Assembly.GetManifestResourceStream("PayPal.Server.sdk.js");
                using var reader = new StreamReader(stream);
                return Results.Text(reader.ReadToEnd(), "application/javascript", Encoding.UTF8);
            });
            return app;
        }

        // CORS for the browser-side parts, token check for the API, PayPal's error JSON for every refusal
        private static async Task Middleware(HttpContext ctx, Func<Task> next)
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/standin/") || path.StartsWith("/sdk/"))
            {
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                if (HttpMethods.IsOptions(ctx.Request.Method))
                {
                    ctx.Response.StatusCode = 204;
                    return;
                }
            }
            try
            {
                var api = path.StartsWith("/v1/") || path.StartsWith("/v2/") || path.StartsWith("/payments/") || path.StartsWith("/checkout/") || path.StartsWith("/billing/");
                if (api && path != "/v1/oauth2/token")
                {
                    var auth = ctx.Request.Headers.Authorization.ToString();
                    var store = ctx.RequestServices.GetRequiredService<PayPalStore>();
                    if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                        || !store.Tokens.TryGetValue(auth[7..].Trim(), out var expires) || expires < DateTime.UtcNow)
                        throw new ApiError(401, new JsonObject
                        {
                            ["name"] = "AUTHENTICATION_FAILURE",
                            ["message"] = "Authentication failed due to invalid authentication credentials or a missing Authorization header.",
                            ["debug_id"] = DebugId()
                        });
                }
                await next();
            }
            catch (ApiError e)
            {
                ctx.Response.StatusCode = e.Status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(e.Body.ToJsonString(JsonOut));
            }
        }

        private static async Task<IResult> Token(HttpContext ctx, PayPalStore store)
        {
            string client = null, secret = null;
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim()));
                    var colon = pair.IndexOf(':');
                    if (colon > 0)
                        (client, secret) = (pair[..colon], pair[(colon + 1)..]);
                }
                catch (FormatException)
                {
                }
            }
            // Any non-empty client id and secret pair gets a token here, unlike PayPal, which
            // refuses credentials that do not belong to one of its apps with this same
            // invalid_client answer.
            if (string.IsNullOrEmpty(client) || string.IsNullOrEmpty(secret))
                return Json(new JsonObject { ["error"] = "invalid_client", ["error_description"] = "Client Authentication failed" }, 401);

            var grant = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync())["grant_type"].ToString() : "";
            if (grant != "client_credentials")
                return Json(new JsonObject { ["error"] = "unsupported_grant_type", ["error_description"] = string.IsNullOrEmpty(grant) ? "Grant Type is NULL" : $"Grant Type {grant} is not supported" }, 400);

            const int lifetime = 32400;
            var token = "A21AA" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            store.Tokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
            return Json(new JsonObject
            {
                ["access_token"] = token,
                ["token_type"] = "Bearer",
                ["app_id"] = "APP-" + Derived(client, 17),
                ["expires_in"] = lifetime
            });
        }

        #region Webhooks

        private static void MapWebhooks(WebApplication app)
        {
            app.MapPost("/v1/notifications/webhooks", async (HttpContext ctx, PayPalStore store) =>
            {
                var body = await ReadBody(ctx) ?? new JsonObject();
                var url = Str(body, "url");
                // Plain http and loopback hosts are accepted here, unlike PayPal, which only
                // registers webhook URLs that are https on a public host.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https") || !(uri.IsLoopback || uri.Host.Contains('.')))
                    throw Err(400, "Invalid url: must be an absolute http or https URL with a dotted host name (or a loopback host).", null, "url", "VALIDATION_ERROR");
                if (body["event_types"] is not JsonArray types || types.Count == 0)
                    throw Err(400, "At least one event type is required.", null, "event_types", "VALIDATION_ERROR");
                var eventTypes = new JsonArray();
                foreach (var type in types)
                {
                    var name = Str(type, "name");
                    if (string.IsNullOrWhiteSpace(name))
                        throw Err(400, "Event type name is required.", null, "event_types", "VALIDATION_ERROR");
                    eventTypes.Add(new JsonObject { ["name"] = name, ["description"] = name == "*" ? "ALL" : name, ["status"] = "ENABLED" });
                }
                lock (store.Sync)
                {
                    if (store.Webhooks.Values.Any(w => Str(w, "url") == url))
                        throw Err(400, "Webhook URL already exists.", null, "url", "WEBHOOK_URL_ALREADY_EXISTS");
                    var id = PayPalStore.NewId();
                    var self = $"{Base(ctx)}/v1/notifications/webhooks/{id}";
                    var webhook = new JsonObject
                    {
                        ["id"] = id,
                        ["url"] = url,
                        ["event_types"] = eventTypes,
                        ["links"] = new JsonArray(Link(self, "self", "GET"), Link(self, "update", "PATCH"), Link(self, "delete", "DELETE"))
                    };
                    store.Webhooks[id] = webhook;
                    return Json(webhook.DeepClone(), 201);
                }
            });
            app.MapGet("/v1/notifications/webhooks", (PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(new JsonObject { ["webhooks"] = new JsonArray(store.Webhooks.Values.Select(w => w.DeepClone()).ToArray()) });
            });
            app.MapGet("/v1/notifications/webhooks/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(FindWebhook(store, id).DeepClone());
            });
            app.MapDelete("/v1/notifications/webhooks/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                {
                    FindWebhook(store, id);
                    store.Webhooks.TryRemove(id, out _);
                }
                return Results.NoContent();
            });
            app.MapPost("/v1/notifications/verify-webhook-signature", async (HttpContext ctx, PayPalStore store) =>
            {
                var body = await ReadBody(ctx) ?? new JsonObject();
                foreach (var field in new[] { "auth_algo", "cert_url", "transmission_id", "transmission_sig", "transmission_time", "webhook_id" })
                    if (string.IsNullOrEmpty(Str(body, field)))
                        throw Err(400, Missing, null, field, "VALIDATION_ERROR");
                var webhookEvent = body["webhook_event"];
                if (webhookEvent is JsonValue text && text.TryGetValue<string>(out var raw))
                    webhookEvent = Parse(raw);
                if (webhookEvent is not JsonObject)
                    throw Err(400, Missing, null, "webhook_event", "VALIDATION_ERROR");
                // The expected signature comes from the store's per-process HMAC key. Only
                // deliveries made by this process verify, whereas PayPal checks signatures made
                // with its own certificate key.
                var expected = store.Sign(Str(body, "transmission_id"), Str(body, "transmission_time"), Str(body, "webhook_id"), Canonical(webhookEvent));
                return Json(new JsonObject { ["verification_status"] = expected == Str(body, "transmission_sig") ? "SUCCESS" : "FAILURE" });
            });
        }

        private static JsonObject FindWebhook(PayPalStore store, string id) =>
            store.Webhooks.TryGetValue(id, out var webhook) ? webhook
                : throw new ApiError(404, new JsonObject { ["name"] = "INVALID_RESOURCE_ID", ["message"] = "Resource id is invalid.", ["debug_id"] = DebugId() });

        /// <summary>Sends an event to every webhook registered for it (asynchronously; call under the store lock).</summary>
        internal static void Emit(PayPalStore store, string baseUrl, string eventType, string resourceType, string summary, JsonObject resource)
        {
            var id = $"WH-{PayPalStore.NewId()}-{PayPalStore.NewId()}";
            var self = $"{baseUrl}/v1/notifications/webhooks-events/{id}";
            var webhookEvent = new JsonObject
            {
                ["id"] = id,
                ["event_version"] = "1.0",
                ["create_time"] = Now(),
                ["resource_type"] = resourceType,
                ["resource_version"] = resourceType == "sale" ? "1.0" : "2.0",
                ["event_type"] = eventType,
                ["summary"] = summary,
                ["resource"] = resource.DeepClone(),
                ["links"] = new JsonArray(Link(self, "self", "GET"), Link(self + "/resend", "resend", "POST"))
            };
            var body = webhookEvent.ToJsonString(JsonOut);
            var canonical = Canonical(webhookEvent);

            foreach (var webhook in store.Webhooks.Values)
            {
                if (!webhook["event_types"].AsArray().Any(t => Str(t, "name") is "*" || Str(t, "name") == eventType))
                    continue;
                var delivery = new WebhookDelivery
                {
                    WebhookId = Str(webhook, "id"),
                    Url = Str(webhook, "url"),
                    EventId = id,
                    EventType = eventType,
                    Body = body,
                    TransmissionId = Guid.NewGuid().ToString(),
                    TransmissionTime = Now(),
                    CreatedUtc = DateTime.UtcNow
                };
                delivery.Signature = store.Sign(delivery.TransmissionId, delivery.TransmissionTime, delivery.WebhookId, canonical);
                delivery.Sent = Task.Run(() => DeliverAsync(delivery, baseUrl));
                store.Deliveries.Enqueue(delivery);
            }
        }

        private static async Task DeliverAsync(WebhookDelivery delivery, string baseUrl)
        {
            try
            {
                var uri = new Uri(delivery.Url);
                // PayPal posts to the registered URL wherever it is. This stub posts only to
                // loopback hosts and otherwise records an error on the delivery without sending
                // anything, so a test that reads Deliveries sees Error set and StatusCode null.
                if (!uri.IsLoopback)
                {
                    delivery.Error = "The stand-in only delivers to loopback addresses.";
                    return;
                }
                using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(delivery.Body, Encoding.UTF8, "application/json") };
                request.Headers.Add("PAYPAL-TRANSMISSION-ID", delivery.TransmissionId);
                request.Headers.Add("PAYPAL-TRANSMISSION-TIME", delivery.TransmissionTime);
                request.Headers.Add("PAYPAL-CERT-URL", $"{baseUrl}/v1/notifications/certs/CERT-STANDIN");
                request.Headers.Add("PAYPAL-AUTH-ALGO", "SHA256withRSA");
                request.Headers.Add("PAYPAL-TRANSMISSION-SIG", delivery.Signature);
                using var response = await Http.SendAsync(request);
                delivery.StatusCode = (int)response.StatusCode;
            }
            catch (Exception e)
            {
                delivery.Error = e.Message;
            }
        }

        #endregion

        #region Helpers

        /// <summary>Answers JSON without null members, as PayPal does (the node must not be a stored resource).</summary>
        internal static IResult Json(JsonNode node, int status = 200)
        {
            void Strip(JsonNode n)
            {
                if (n is JsonObject o)
                    foreach (var key in o.Where(p => p.Value == null).Select(p => p.Key).ToList())
                        o.Remove(key);
                foreach (var child in n is JsonObject obj ? obj.Select(p => p.Value) : n as JsonArray ?? Enumerable.Empty<JsonNode>())
                    Strip(child);
            }
            Strip(node);
            return Results.Text(node.ToJsonString(JsonOut), "application/json", Encoding.UTF8, status);
        }

        /// <summary>
        /// The signed form of an event: compact JSON with date-time strings in one UTC form, so that a receiver
        /// which re-serializes the event (e.g. a JSON library turning them into dates and back) still verifies.
        /// </summary>
        private static string Canonical(JsonNode node)
        {
            JsonNode Walk(JsonNode n) => n switch
            {
                JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, Walk(p.Value)))),
                JsonArray a => new JsonArray(a.Select(Walk).ToArray()),
                JsonValue v when v.TryGetValue<string>(out var s) && Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})?$")
                    && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) => date.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
                _ => n?.DeepClone()
            };
            return Walk(node).ToJsonString(JsonOut);
        }

        internal static string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

        internal static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        internal static string Str(JsonNode node, string key) =>
            node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        internal static JsonObject Link(string href, string rel, string method) =>
            new() { ["href"] = href, ["rel"] = rel, ["method"] = method };

        internal static JsonObject Find(IDictionary<string, JsonObject> resources, string id) =>
            id != null && resources.TryGetValue(id, out var resource) ? resource
                : throw Err(404, "INVALID_RESOURCE_ID", "Specified resource ID does not exist. Please check the resource ID and try again.");

        /// <summary>Upper-case letters/digits derived from a seed (stable ids such as a buyer's payer id).</summary>
        internal static string Derived(string seed, int length)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            return new string(hash.Take(length).Select(b => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[b % 36]).ToArray());
        }

        private static string DebugId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(7)).ToLowerInvariant()[..13];

        private static JsonNode Parse(string text)
        {
            try
            {
                return JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                throw Err(400, "MALFORMED_REQUEST_JSON", "The request JSON is not well formed.");
            }
        }

        internal static async Task<JsonNode> ReadNode(HttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : Parse(text);
        }

        internal static async Task<JsonObject> ReadBody(HttpContext ctx) =>
            await ReadNode(ctx) switch
            {
                null => null,
                JsonObject o => o,
                _ => throw Err(400, "MALFORMED_REQUEST_JSON", "The request JSON is not well formed.")
            };

        /// <summary>PayPal's error answer: {name, message, debug_id, details:[{field, location, issue, description}]}.</summary>
        internal static ApiError Err(int status, string issue, string description = null, string field = null, string name = null)
        {
            name ??= status switch { 400 => "INVALID_REQUEST", 404 => "RESOURCE_NOT_FOUND", _ => "UNPROCESSABLE_ENTITY" };
            var message = name switch
            {
                "INVALID_REQUEST" => "Request is not well-formed, syntactically incorrect, or violates schema.",
                "RESOURCE_NOT_FOUND" => "The specified resource does not exist.",
                "UNPROCESSABLE_ENTITY" => "The requested action could not be performed, semantically incorrect, or failed business validation.",
                "VALIDATION_ERROR" => "Invalid data provided",
                _ => issue
            };
            var detail = new JsonObject();
            if (field != null)
            {
                detail["field"] = field;
                detail["location"] = "body";
            }
            detail["issue"] = issue;
            if (description != null)
                detail["description"] = description;
            return new ApiError(status, new JsonObject { ["name"] = name, ["message"] = message, ["debug_id"] = DebugId(), ["details"] = new JsonArray(detail) });
        }

        internal static int Exponent(string currency) => currency is "JPY" or "HUF" or "TWD" or "KRW" ? 0 : 2;

        internal static string Format(decimal value, string currency) =>
            value.ToString(Exponent(currency) == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);

        internal static decimal Dec(JsonNode money) => decimal.Parse(Str(money, "value"), CultureInfo.InvariantCulture);

        /// <summary>Reads and checks a money object {currency_code, value} as PayPal does.</summary>
        internal static decimal Money(JsonNode node, string field, string currency = null)
        {
            if (node is not JsonObject money)
                throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, field);
            var code = Str(money, "currency_code") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, field + "/currency_code");
            if (!Regex.IsMatch(code, "^[A-Z]{3}$"))
                throw Err(400, "INVALID_PARAMETER_VALUE", BadValue, field + "/currency_code");
            if (currency != null && code != currency)
                throw Err(422, "CURRENCY_MISMATCH", $"Currency code should be {currency}, as in the rest of the request.", field + "/currency_code");
            var text = Str(money, "value") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, field + "/value");
            if (!Regex.IsMatch(text, @"^-?\d{1,15}(\.\d+)?$"))
                throw Err(400, "INVALID_PARAMETER_SYNTAX", Syntax, field + "/value");
            var value = decimal.Parse(text, CultureInfo.InvariantCulture);
            if (value < 0)
                throw Err(422, "CANNOT_BE_NEGATIVE", "Must be greater than or equal to 0.", field + "/value");
            if (text.Contains('.') && text.Length - text.IndexOf('.') - 1 > Exponent(code))
                throw Err(422, "DECIMAL_PRECISION", "If the currency supports decimals, only two decimal place precision is supported.", field + "/value");
            return value;
        }

        internal static JsonObject MoneyJson(decimal value, string currency) =>
            new() { ["currency_code"] = currency, ["value"] = Format(value, currency) };

        #endregion
    }

    /// <summary>A refusal answered with PayPal's error JSON.</summary>
    public sealed class ApiError : Exception
    {
        public ApiError(int status, JsonObject body) : base(body["message"]?.ToString())
        {
            Status = status;
            Body = body;
        }

        public int Status { get; }

        public JsonObject Body { get; }
    }
}

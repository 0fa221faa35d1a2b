// Stand-in for PayPal's buyer approval pages (checkoutnow / billing subscriptions) and the /standin/* control
// endpoints that do what PayPal or its buyer would do (see the list at the top of PayPalStandIn.cs).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace PayPal.Server
{
    /// <summary>The buyer's fields on the approval page; the names are PayPal's address keys where they exist.</summary>
    public sealed class Buyer
    {
        public static readonly string[] Fields = { "email", "given_name", "surname", "phone", "address_line_1", "address_line_2", "admin_area_2", "admin_area_1", "postal_code", "country_code", "shipping_option_id" };

        private static readonly string[] AddressFields = { "address_line_1", "address_line_2", "admin_area_2", "admin_area_1", "postal_code", "country_code" };

        private readonly Dictionary<string, string> _values = new();

        public string this[string field]
        {
            get => _values.TryGetValue(field, out var value) ? value : null;
            set
            {
                if (!string.IsNullOrWhiteSpace(value) && Fields.Contains(field))
                    _values[field] = value.Trim();
            }
        }

        /// <summary>
        /// PayPal assigns each account its own payer ID; here it is computed by
        /// PayPalStandIn.Derived from the lower-cased email instead.
        /// </summary>
        public string PayerId => PayPalStandIn.Derived("payer:" + this["email"]?.ToLowerInvariant(), 13);

        /// <summary>The sandbox buyer.</summary>
        public static Buyer Sandbox() => new()
        {
            ["email"] = "sb-buyer@personal.example.com",
            ["given_name"] = "John",
            ["surname"] = "Doe",
            ["phone"] = "4085551234",
            ["address_line_1"] = "1 Main St",
            ["admin_area_2"] = "San Jose",
            ["admin_area_1"] = "CA",
            ["postal_code"] = "95131",
            ["country_code"] = "US"
        };

        /// <summary>The sandbox buyer, overlaid with what the merchant sent for the order or subscription.</summary>
        public static Buyer From(JsonObject resource)
        {
            var buyer = Sandbox();
            var person = resource["payer"] ?? resource["subscriber"];
            var shipping = resource["purchase_units"]?[0]?["shipping"] ?? resource["subscriber"]?["shipping_address"];
            buyer["email"] = PayPalStandIn.Str(person, "email_address");
            buyer["given_name"] = PayPalStandIn.Str(person?["name"], "given_name");
            buyer["surname"] = PayPalStandIn.Str(person?["name"], "surname");
            buyer["phone"] = PayPalStandIn.Str(person?["phone"]?["phone_number"], "national_number");
            foreach (var address in new[] { person?["address"], shipping?["address"] })
                if (!string.IsNullOrEmpty(PayPalStandIn.Str(address, "address_line_1")))
                    foreach (var field in AddressFields)
                        buyer._values[field] = PayPalStandIn.Str(address, field) ?? "";
            buyer["shipping_option_id"] = PayPalStandIn.Str((shipping?["options"] as JsonArray)?.FirstOrDefault(o => o?["selected"]?.GetValue<bool>() == true), "id");
            return buyer;
        }

        public static Buyer Read(IEnumerable<KeyValuePair<string, string>> fields)
        {
            var buyer = new Buyer();
            foreach (var (field, value) in fields)
                buyer[field] = value;
            return buyer;
        }

        public void Apply(Buyer other)
        {
            foreach (var (field, value) in other?._values ?? new Dictionary<string, string>())
                _values[field] = value;
        }

        public JsonObject Name() => new() { ["given_name"] = this["given_name"], ["surname"] = this["surname"] };

        public JsonObject Address()
        {
            var address = new JsonObject();
            foreach (var field in AddressFields)
                if (!string.IsNullOrEmpty(this[field]))
                    address[field] = this[field];
            return address;
        }

        public JsonObject ToJson()
        {
            var json = new JsonObject();
            foreach (var field in Fields)
                json[field] = this[field] ?? "";
            return json;
        }
    }

    public static partial class PayPalStandIn
    {
        private static void MapApproval(WebApplication app)
        {
            app.MapGet("/checkoutnow", (HttpContext ctx, PayPalStore store) =>
            {
                var id = ctx.Request.Query["token"].ToString();
                lock (store.Sync)
                {
                    if (!store.Orders.TryGetValue(id, out var order))
                        return Html("Order not found", $"<p>No order {Enc(id)}.</p>", 404);
                    var unit = order["purchase_units"][0];
                    return Html("Pay with PayPal", Form(Buyer.From(order), $"{Str(unit["amount"], "value")} {Str(unit["amount"], "currency_code")}", unit["shipping"]?["options"] as JsonArray, Str(order, "status")));
                }
            });
            app.MapPost("/checkoutnow", async (HttpContext ctx, PayPalStore store) =>
            {
                var id = ctx.Request.Query["token"].ToString();
                var form = await ctx.Request.ReadFormAsync();
                JsonObject context;
                lock (store.Sync)
                    context = Find(store.Orders, id)["application_context"]?.DeepClone() as JsonObject;
                if (form["action"] == "cancel")
                    return Back(Str(context, "cancel_url"), $"token={id}", "Payment cancelled");
                var order = ApproveOrder(store, Base(ctx), id, Buyer.Read(form.Select(f => KeyValuePair.Create(f.Key, f.Value.ToString()))));
                return Back(Str(context, "return_url"), $"token={id}&PayerID={Str(order["payer"], "payer_id")}", "Payment approved");
            });
            app.MapGet("/webapps/billing/subscriptions", (HttpContext ctx, PayPalStore store) =>
            {
                lock (store.Sync)
                {
                    var id = SubscriptionId(ctx, store);
                    if (id == null || !store.Subscriptions.TryGetValue(id, out var subscription))
                        return Html("Subscription not found", "<p>No such subscription.</p>", 404);
                    var fee = store.Plans.TryGetValue(Str(subscription, "plan_id") ?? "", out var plan) ? plan["payment_preferences"]?["setup_fee"] : null;
                    return Html("Subscribe with PayPal", Form(Buyer.From(subscription), fee == null ? "" : $"{Str(fee, "value")} {Str(fee, "currency_code")}", null, Str(subscription, "status")));
                }
            });
            app.MapPost("/webapps/billing/subscriptions", async (HttpContext ctx, PayPalStore store) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                string id;
                JsonObject context;
                lock (store.Sync)
                {
                    id = SubscriptionId(ctx, store);
                    context = Find(store.Subscriptions, id)["application_context"]?.DeepClone() as JsonObject;
                }
                if (form["action"] == "cancel")
                    return Back(Str(context, "cancel_url"), $"token={id}", "Subscription cancelled");
                ApproveSubscription(store, Base(ctx), id, Buyer.Read(form.Select(f => KeyValuePair.Create(f.Key, f.Value.ToString()))));
                return Back(Str(context, "return_url"), $"subscription_id={id}&ba_token={ctx.Request.Query["ba_token"]}&token={id}", "Subscription approved");
            });

            // control endpoints (no token)
            app.MapGet("/standin/orders/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Orders, id).DeepClone());
            });
            app.MapGet("/standin/orders/{id}/buyer", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Buyer.From(Find(store.Orders, id)).ToJson());
            });
            app.MapPost("/standin/orders/{id}/approve", async (HttpContext ctx, string id, PayPalStore store) =>
                Json(ApproveOrder(store, Base(ctx), id, await ReadBuyer(ctx))));
            app.MapGet("/standin/subscriptions/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Subscriptions, id).DeepClone());
            });
            app.MapGet("/standin/subscriptions/{id}/buyer", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Buyer.From(Find(store.Subscriptions, id)).ToJson());
            });
            app.MapPost("/standin/subscriptions/{id}/approve", async (HttpContext ctx, string id, PayPalStore store) =>
                Json(ApproveSubscription(store, Base(ctx), id, await ReadBuyer(ctx))));
            // On PayPal a subscription is billed on the plan's own schedule; here each POST
            // triggers a billing at once, whenever a test asks for it.
            app.MapPost("/standin/subscriptions/{id}/bill", (HttpContext ctx, string id, PayPalStore store) =>
                Json(BillSubscription(store, Base(ctx), id), 201));
            app.MapPost("/standin/captures/{id}/deny", (HttpContext ctx, string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(DenyCapture(store, Base(ctx), id));
            });
            app.MapPost("/standin/captures/{id}/refund", (HttpContext ctx, string id, PayPalStore store) =>
            {
                var amount = ctx.Request.Query["amount"].ToString();
                lock (store.Sync)
                    return Json(RefundCapture(store, Base(ctx), id, null, amount == "" ? null : amount), 201);
            });
        }

        private static async Task<Buyer> ReadBuyer(HttpContext ctx)
        {
            var body = await ReadBody(ctx) ?? new JsonObject();
            return Buyer.Read(body.Select(p => KeyValuePair.Create(p.Key, p.Value is JsonValue v ? v.ToString() : null)));
        }

        private static string SubscriptionId(HttpContext ctx, PayPalStore store)
        {
            var token = ctx.Request.Query["ba_token"].ToString();
            return store.BillingTokens.TryGetValue(token, out var id) ? id : ctx.Request.Query["subscription_id"].ToString();
        }

        /// <summary>302 to the merchant's URL with PayPal's query parameters, or a plain page when there is none.</summary>
        private static IResult Back(string url, string query, string title) =>
            string.IsNullOrEmpty(url)
                ? Html(title, $"<p>{Enc(query)}</p>")
                : Results.Redirect(url + (url.Contains('?') ? "&" : "?") + query);

        private static string Form(Buyer buyer, string amount, JsonArray options, string status)
        {
            var html = new StringBuilder($"<p>Amount: <b>{Enc(amount)}</b> — status {Enc(status)}</p><form method=\"post\">");
            foreach (var field in Buyer.Fields.Where(f => f != "shipping_option_id"))
                html.Append($"<p><label>{Enc(field)} <input name=\"{field}\" value=\"{Enc(buyer[field] ?? "")}\"></label></p>");
            foreach (var option in options?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                html.Append($"<p><label><input type=\"radio\" name=\"shipping_option_id\" value=\"{Enc(Str(option, "id"))}\"{(Str(option, "id") == buyer["shipping_option_id"] ? " checked" : "")}> "
                    + $"{Enc(Str(option, "label"))} {Enc(Str(option["amount"], "value"))} {Enc(Str(option["amount"], "currency_code"))}</label></p>");
            return html.Append("<button type=\"submit\" name=\"action\" value=\"approve\">Approve</button> <button type=\"submit\" name=\"action\" value=\"cancel\">Cancel</button></form>").ToString();
        }

        private static IResult Html(string title, string body, int status = 200) =>
            Results.Text($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>PayPal stand-in: {Enc(title)}</title></head><body><h1>{Enc(title)}</h1>{body}</body></html>",
                "text/html", Encoding.UTF8, status);

        private static string Enc(string text) => WebUtility.HtmlEncode(text ?? "");
    }
}

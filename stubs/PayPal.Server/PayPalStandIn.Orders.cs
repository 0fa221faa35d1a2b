// Stand-in for PayPal's Orders v2 and Payments v2 APIs (orders, authorizations, captures, refunds).
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PayPal.Server
{
    public static partial class PayPalStandIn
    {
        private static readonly Regex UnitPath = new(@"^/purchase_units/@reference_id=='([^']*)'(/.+)$");

        private static void MapOrders(WebApplication app)
        {
            app.MapPost("/v2/checkout/orders", CreateOrder);
            app.MapPost("/checkout/orders", CreateOrder);
            app.MapGet("/v2/checkout/orders/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Orders, id).DeepClone());
            });
            app.MapMethods("/v2/checkout/orders/{id}", new[] { "PATCH" }, PatchOrder);
            app.MapPost("/v2/checkout/orders/{id}", (HttpContext ctx, string id, PayPalStore store) =>
                ctx.Request.Query["$expand"].ToString() switch
                {
                    "authorization" => CompleteOrder(ctx, store, id, true),
                    "capture" => CompleteOrder(ctx, store, id, false),
                    _ => throw Err(400, "INVALID_PARAMETER_VALUE", "Expected $expand=authorization or $expand=capture.", "$expand")
                });
            app.MapPost("/v2/checkout/orders/{id}/authorize", (HttpContext ctx, string id, PayPalStore store) => CompleteOrder(ctx, store, id, true));
            app.MapPost("/v2/checkout/orders/{id}/capture", (HttpContext ctx, string id, PayPalStore store) => CompleteOrder(ctx, store, id, false));

            app.MapGet("/v2/payments/authorizations/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Authorizations, id).DeepClone());
            });
            app.MapGet("/v2/payments/captures/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Captures, id).DeepClone());
            });
            app.MapGet("/v2/payments/refunds/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Refunds, id).DeepClone());
            });
            foreach (var prefix in new[] { "/v2", "" })
            {
                app.MapPost(prefix + "/payments/authorizations/{id}/capture", CaptureAuthorization);
                app.MapPost(prefix + "/payments/authorizations/{id}/void", (HttpContext ctx, string id, PayPalStore store) =>
                {
                    lock (store.Sync)
                    {
                        var authorization = Find(store.Authorizations, id);
                        switch (Str(authorization, "status"))
                        {
                            case "VOIDED":
                                throw Err(422, "PREVIOUSLY_VOIDED", "Authorization has been previously voided and hence cannot be voided again.");
                            case "CAPTURED":
                                throw Err(422, "PREVIOUSLY_CAPTURED", "Authorization has been previously captured and hence cannot be voided.");
                        }
                        authorization["status"] = "VOIDED";
                        authorization["update_time"] = Now();
                        SyncOrder(store, authorization, "authorizations");
                        Emit(store, Base(ctx), "PAYMENT.AUTHORIZATION.VOIDED", "authorization", "A payment authorization was voided", authorization);
                    }
                    return Results.NoContent();
                });
                app.MapPost(prefix + "/payments/captures/{id}/refund", async (HttpContext ctx, string id, PayPalStore store) =>
                {
                    var body = await ReadBody(ctx) ?? new JsonObject();
                    lock (store.Sync)
                        return Json(RefundCapture(store, Base(ctx), id, body, null), 201);
                });
            }
        }

        private static async Task<IResult> CreateOrder(HttpContext ctx, PayPalStore store)
        {
            var body = await ReadBody(ctx) ?? new JsonObject();
            var intent = Str(body, "intent");
            if (intent is not ("CAPTURE" or "AUTHORIZE"))
                throw Err(400, intent == null ? "MISSING_REQUIRED_PARAMETER" : "INVALID_PARAMETER_VALUE", intent == null ? Missing : BadValue, "/intent");
            if (body["purchase_units"] is not JsonArray sent || sent.Count == 0)
                throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/purchase_units");

            var units = (JsonArray)sent.DeepClone();
            var references = new HashSet<string>();
            foreach (var unit in units)
            {
                if (unit is not JsonObject u)
                    throw Err(400, "INVALID_PARAMETER_SYNTAX", Syntax, "/purchase_units");
                u["reference_id"] ??= "default";
                if (!references.Add(Str(u, "reference_id")))
                    throw Err(422, "DUPLICATE_REFERENCE_ID", "`reference_id` must be unique if multiple `purchase_unit` are provided.", "/purchase_units");
            }
            ValidateUnits(units);

            var id = PayPalStore.NewId();
            var self = $"{Base(ctx)}/v2/checkout/orders/{id}";
            var order = new JsonObject { ["id"] = id, ["intent"] = intent, ["status"] = "CREATED", ["purchase_units"] = units };
            if (body["payer"] is JsonObject payer)
                order["payer"] = payer.DeepClone();
            if (body["application_context"] is JsonObject context)
                order["application_context"] = context.DeepClone();
            order["create_time"] = Now();
            order["links"] = new JsonArray(
                Link(self, "self", "GET"),
                Link($"{Base(ctx)}/checkoutnow?token={id}", "approve", "GET"),
                Link(self, "update", "PATCH"),
                Link($"{self}/{(intent == "CAPTURE" ? "capture" : "authorize")}", intent == "CAPTURE" ? "capture" : "authorize", "POST"));

            lock (store.Sync)
            {
                store.Orders[id] = order;
                var full = ctx.Request.Headers["Prefer"].ToString().Contains("return=representation");
                return Json(full ? order.DeepClone() : new JsonObject { ["id"] = id, ["status"] = "CREATED", ["links"] = order["links"].DeepClone() }, 201);
            }
        }

        /// <summary>The checks PayPal makes on amounts: breakdown sums, item totals, currencies, precision.</summary>
        private static void ValidateUnits(JsonArray units)
        {
            foreach (var u in units.OfType<JsonObject>())
            {
                var p = $"/purchase_units/@reference_id=='{Str(u, "reference_id")}'";
                var amount = u["amount"] as JsonObject ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, p + "/amount");
                var currency = Str(amount, "currency_code");
                var total = Money(amount, p + "/amount");
                if (total <= 0)
                    throw Err(422, "CANNOT_BE_ZERO_OR_NEGATIVE", "Must be greater than zero. If the currency supports decimals, only two decimal place precision is supported.", p + "/amount/value");

                var breakdown = amount["breakdown"] as JsonObject;
                decimal Part(string name) => breakdown?[name] is JsonObject m ? Money(m, $"{p}/amount/breakdown/{name}", currency) : 0m;
                if (breakdown != null
                    && Part("item_total") + Part("tax_total") + Part("shipping") + Part("handling") + Part("insurance") - Part("shipping_discount") - Part("discount") != total)
                    throw Err(422, "AMOUNT_MISMATCH", "Should equal item_total + tax_total + shipping + handling + insurance - shipping_discount - discount.", p + "/amount/value");

                if (u["items"] is JsonArray items && items.Count > 0)
                {
                    if (breakdown?["item_total"] == null)
                        throw Err(422, "ITEM_TOTAL_REQUIRED", "If item details are specified (items.unit_amount and items.quantity) corresponding amount.breakdown.item_total is required.", p + "/amount/breakdown/item_total");
                    decimal itemTotal = 0, taxTotal = 0;
                    var taxed = false;
                    for (var i = 0; i < items.Count; i++)
                    {
                        var ip = $"{p}/items/{i}";
                        var item = items[i] as JsonObject ?? throw Err(400, "INVALID_PARAMETER_SYNTAX", Syntax, ip);
                        if (string.IsNullOrEmpty(Str(item, "name")))
                            throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, ip + "/name");
                        var quantity = Str(item, "quantity") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, ip + "/quantity");
                        if (!Regex.IsMatch(quantity, @"^\d{1,10}$") || long.Parse(quantity) == 0)
                            throw Err(400, "INVALID_PARAMETER_SYNTAX", Syntax, ip + "/quantity");
                        itemTotal += Money(item["unit_amount"], ip + "/unit_amount", currency) * long.Parse(quantity);
                        if (item["tax"] != null)
                        {
                            taxed = true;
                            taxTotal += Money(item["tax"], ip + "/tax", currency) * long.Parse(quantity);
                        }
                    }
                    if (itemTotal != Part("item_total"))
                        throw Err(422, "ITEM_TOTAL_MISMATCH", "Should equal sum of (unit_amount * quantity) across all items for a given purchase_unit.", p + "/amount/breakdown/item_total/value");
                    if (taxed && taxTotal != Part("tax_total"))
                        throw Err(422, "TAX_TOTAL_MISMATCH", "Should equal sum of (tax * quantity) across all items for a given purchase_unit.", p + "/amount/breakdown/tax_total/value");
                }

                if (u["shipping"]?["options"] is JsonArray options)
                    for (var i = 0; i < options.Count; i++)
                        Money(options[i]?["amount"], $"{p}/shipping/options/{i}/amount", currency);
            }
        }

        private static async Task<IResult> PatchOrder(HttpContext ctx, string id, PayPalStore store)
        {
            if (await ReadNode(ctx) is not JsonArray operations)
                throw Err(400, "MALFORMED_REQUEST_JSON", "The request JSON is not well formed.");
            lock (store.Sync)
            {
                var order = Find(store.Orders, id);
                if (Str(order, "status") is not ("CREATED" or "APPROVED"))
                    throw Err(422, "ORDER_ALREADY_COMPLETED", "The order cannot be patched after it is completed.");
                var units = (JsonArray)order["purchase_units"].DeepClone();
                foreach (var operation in operations)
                    ApplyPatch(units, operation as JsonObject);
                ValidateUnits(units);
                order["purchase_units"] = units;
                order["update_time"] = Now();
            }
            return Results.NoContent();
        }

        private static void ApplyPatch(JsonArray units, JsonObject operation)
        {
            var op = Str(operation, "op");
            var path = Str(operation, "path") ?? "";
            if (op is not ("add" or "replace" or "remove"))
                throw Err(422, "INVALID_PATCH_OPERATION", "The operation must be add, replace or remove.", "/op");
            var match = UnitPath.Match(path);
            if (!match.Success)
                throw Err(422, "NOT_PATCHABLE", "Cannot be patched.", path);
            var unit = units.OfType<JsonObject>().FirstOrDefault(u => Str(u, "reference_id") == match.Groups[1].Value)
                ?? throw Err(422, "REFERENCE_ID_NOT_FOUND", "Filter expression value is incorrect. Check the value of the reference_id.", path);

            var parts = match.Groups[2].Value.Trim('/').Split('/');
            var parent = unit;
            foreach (var part in parts[..^1])
            {
                if (parent[part] is not JsonObject next)
                {
                    if (op == "remove")
                        return;
                    parent[part] = next = new JsonObject();
                }
                parent = next;
            }
            if (op == "remove")
                parent.Remove(parts[^1]);
            else
                parent[parts[^1]] = operation["value"]?.DeepClone() ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/value");
        }

        /// <summary>The buyer approves the order: payer, payment source and shipping address are set (call without the lock).</summary>
        internal static JsonObject ApproveOrder(PayPalStore store, string baseUrl, string id, Buyer buyer)
        {
            lock (store.Sync)
            {
                var order = Find(store.Orders, id);
                if (Str(order, "status") is not ("CREATED" or "APPROVED"))
                    throw Err(422, "ORDER_ALREADY_COMPLETED", "The order has already been completed.");
                var b = Buyer.From(order);
                b.Apply(buyer);
                order["payer"] = new JsonObject
                {
                    ["name"] = b.Name(),
                    ["email_address"] = b["email"],
                    ["payer_id"] = b.PayerId,
                    ["phone"] = new JsonObject { ["phone_number"] = new JsonObject { ["national_number"] = b["phone"] } },
                    ["address"] = new JsonObject { ["country_code"] = b["country_code"] }
                };
                order["payment_source"] = new JsonObject
                {
                    ["paypal"] = new JsonObject
                    {
                        ["email_address"] = b["email"],
                        ["account_id"] = b.PayerId,
                        ["account_status"] = "VERIFIED",
                        ["name"] = b.Name(),
                        ["phone_number"] = new JsonObject { ["national_number"] = b["phone"] },
                        ["address"] = b.Address()
                    }
                };
                var preference = Str(order["application_context"], "shipping_preference");
                foreach (var unit in order["purchase_units"].AsArray().OfType<JsonObject>())
                {
                    if (preference == "NO_SHIPPING")
                        continue;
                    if (unit["shipping"] is not JsonObject shipping)
                        unit["shipping"] = shipping = new JsonObject();
                    if (preference != "SET_PROVIDED_ADDRESS" || shipping["address"] == null)
                    {
                        shipping["name"] = new JsonObject { ["full_name"] = $"{b["given_name"]} {b["surname"]}".Trim() };
                        shipping["address"] = b.Address();
                    }
                    if (shipping["options"] is JsonArray options && options.Any(o => Str(o, "id") == b["shipping_option_id"]))
                        foreach (var option in options.OfType<JsonObject>())
                            option["selected"] = Str(option, "id") == b["shipping_option_id"];
                }
                order["status"] = "APPROVED";
                order["update_time"] = Now();
                Emit(store, baseUrl, "CHECKOUT.ORDER.APPROVED", "checkout-order", "An order has been approved by buyer", order);
                return order.DeepClone().AsObject();
            }
        }

        /// <summary>Authorizes or captures an approved order: one authorization / capture per purchase unit.</summary>
        private static IResult CompleteOrder(HttpContext ctx, PayPalStore store, string id, bool authorize)
        {
            lock (store.Sync)
            {
                var order = Find(store.Orders, id);
                var status = Str(order, "status");
                if (status == "COMPLETED")
                    throw authorize
                        ? Err(422, "ORDER_ALREADY_AUTHORIZED", "Order already authorized. If 'intent=AUTHORIZE' only one authorization per order is allowed.")
                        : Err(422, "ORDER_ALREADY_CAPTURED", "Order already captured. If 'intent=CAPTURE' only one capture per order is allowed.");
                // The request body is never read here, so an order that was not approved through
                // the buyer flow always fails, unlike PayPal, which can complete an unapproved
                // order when the capture or authorize request supplies a payment_source.
                if (status != "APPROVED")
                    throw Err(422, "ORDER_NOT_APPROVED", "Payer has not yet approved the Order for payment. Please redirect the payer to the 'rel':'approve' url returned as part of the HATEOAS links within the Create Order call or provide a valid payment_source in the request.");
                if (Str(order, "intent") != (authorize ? "AUTHORIZE" : "CAPTURE"))
                    throw Err(422, "ACTION_DOES_NOT_MATCH_INTENT", authorize
                        ? "Order was created with an intent to 'CAPTURE'. Please use v2/checkout/orders/order_id/capture to complete the transaction or alternately Create an order with an intent of 'AUTHORIZE'."
                        : "Order was created with an intent to 'AUTHORIZE'. Please use v2/checkout/orders/order_id/authorize to complete the transaction or alternately Create an order with an intent of 'CAPTURE'.");

                var baseUrl = Base(ctx);
                var now = Now();
                var made = new List<JsonObject>();
                foreach (var unit in order["purchase_units"].AsArray().OfType<JsonObject>())
                {
                    var amount = unit["amount"];
                    var payment = NewPayment(baseUrl, authorize, MoneyJson(Dec(amount), Str(amount, "currency_code")), unit, new JsonObject { ["order_id"] = id }, $"{baseUrl}/v2/checkout/orders/{id}");
                    // Every authorization and capture made here gets the same fixed approval
                    // codes, unlike PayPal, which reports whatever the card processor returned for
                    // that payment.
                    payment["processor_response"] = new JsonObject { ["avs_code"] = "Y", ["cvv_code"] = "M", ["response_code"] = "0000" };
                    if (authorize)
                        payment["expiration_time"] = DateTime.UtcNow.AddDays(29).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                    (authorize ? store.Authorizations : store.Captures)[Str(payment, "id")] = payment;
                    unit["payments"] = new JsonObject { [authorize ? "authorizations" : "captures"] = new JsonArray(payment.DeepClone()) };
                    made.Add(payment);
                }
                order["status"] = "COMPLETED";
                order["update_time"] = now;
                foreach (var payment in made)
                    Emit(store, baseUrl, authorize ? "PAYMENT.AUTHORIZATION.CREATED" : "PAYMENT.CAPTURE.COMPLETED", authorize ? "authorization" : "capture",
                        authorize ? $"A payment authorization was created for {Summary(payment)}" : $"Payment completed for {Summary(payment)}", payment);
                return Json(order.DeepClone(), 201);
            }
        }

        /// <summary>A new authorization (status CREATED) or capture (status COMPLETED).</summary>
        private static JsonObject NewPayment(string baseUrl, bool authorization, JsonObject amount, JsonObject source, JsonObject relatedIds, string up)
        {
            var id = PayPalStore.NewId();
            var self = $"{baseUrl}/v2/payments/{(authorization ? "authorizations" : "captures")}/{id}";
            var now = Now();
            // A capture made here is always COMPLETED at once, unlike PayPal, which can also
            // return a PENDING capture with a status_details reason.
            var payment = new JsonObject { ["id"] = id, ["status"] = authorization ? "CREATED" : "COMPLETED", ["amount"] = amount };
            if (!authorization)
                payment["final_capture"] = true;
            foreach (var key in new[] { "invoice_id", "custom_id" })
                if (Str(source, key) != null)
                    payment[key] = Str(source, key);
            // Seller protection is always reported as ELIGIBLE here, unlike PayPal, which also
            // returns PARTIALLY_ELIGIBLE or NOT_ELIGIBLE depending on the transaction.
            payment["seller_protection"] = new JsonObject { ["status"] = "ELIGIBLE", ["dispute_categories"] = new JsonArray("ITEM_NOT_RECEIVED", "UNAUTHORIZED_TRANSACTION") };
            payment["supplementary_data"] = new JsonObject { ["related_ids"] = relatedIds };
            payment["create_time"] = now;
            payment["update_time"] = now;
            payment["links"] = authorization
                ? new JsonArray(Link(self, "self", "GET"), Link(self + "/capture", "capture", "POST"), Link(self + "/void", "void", "POST"), Link(up, "up", "GET"))
                : new JsonArray(Link(self, "self", "GET"), Link(self + "/refund", "refund", "POST"), Link(up, "up", "GET"));
            return payment;
        }

        private static async Task<IResult> CaptureAuthorization(HttpContext ctx, string id, PayPalStore store)
        {
            var body = await ReadBody(ctx) ?? new JsonObject();
            lock (store.Sync)
            {
                var authorization = Find(store.Authorizations, id);
                switch (Str(authorization, "status"))
                {
                    case "VOIDED":
                        throw Err(422, "AUTHORIZATION_VOIDED", "A voided authorization cannot be captured or reauthorized.");
                    case "CAPTURED":
                        throw Err(422, "AUTHORIZATION_ALREADY_CAPTURED", "Authorization has been previously captured and hence cannot be captured again.");
                }
                var currency = Str(authorization["amount"], "currency_code");
                var remaining = Dec(authorization["amount"]) - store.Captures.Values
                    .Where(c => Str(c["supplementary_data"]?["related_ids"], "authorization_id") == id)
                    .Sum(c => Dec(c["amount"]));
                var amount = body["amount"] != null ? Money(body["amount"], "/amount", currency) : remaining;
                if (amount <= 0)
                    throw Err(422, "CANNOT_BE_ZERO_OR_NEGATIVE", "Must be greater than zero.", "/amount/value");
                if (amount > remaining)
                    throw Err(422, "MAX_CAPTURE_AMOUNT_EXCEEDED", $"Capture amount exceeds the amount still authorized ({Format(remaining, currency)} {currency}).", "/amount/value");
                var final = body["final_capture"] is JsonValue flag && flag.TryGetValue<bool>(out var f) && f;

                var source = new JsonObject
                {
                    ["invoice_id"] = Str(body, "invoice_id") ?? Str(authorization, "invoice_id"),
                    ["custom_id"] = Str(authorization, "custom_id")
                };
                var related = new JsonObject
                {
                    ["order_id"] = Str(authorization["supplementary_data"]?["related_ids"], "order_id"),
                    ["authorization_id"] = id
                };
                var baseUrl = Base(ctx);
                var capture = NewPayment(baseUrl, false, MoneyJson(amount, currency), source, related, $"{baseUrl}/v2/payments/authorizations/{id}");
                capture["final_capture"] = final;
                if (authorization["processor_response"] != null)
                    capture["processor_response"] = authorization["processor_response"].DeepClone();
                store.Captures[Str(capture, "id")] = capture;

                authorization["status"] = final || amount == remaining ? "CAPTURED" : "PARTIALLY_CAPTURED";
                authorization["update_time"] = Now();
                SyncOrder(store, authorization, "authorizations");
                SyncOrder(store, capture, "captures");
                Emit(store, baseUrl, "PAYMENT.CAPTURE.COMPLETED", "capture", $"Payment completed for {Summary(capture)}", capture);
                return Json(capture.DeepClone(), 201);
            }
        }

        /// <summary>Refunds a capture (amount: body amount, or the query amount, or the rest). Call under the lock.</summary>
        internal static JsonObject RefundCapture(PayPalStore store, string baseUrl, string id, JsonObject body, string amountText)
        {
            var capture = Find(store.Captures, id);
            var status = Str(capture, "status");
            if (status == "REFUNDED")
                throw Err(422, "CAPTURE_FULLY_REFUNDED", "The capture has already been fully refunded.");
            if (status is not ("COMPLETED" or "PARTIALLY_REFUNDED"))
                throw Err(422, "REFUND_NOT_ALLOWED", $"A capture in status {status} cannot be refunded.");
            var currency = Str(capture["amount"], "currency_code");
            var refunded = store.Refunds.Values.Where(r => Str(r["supplementary_data"]?["related_ids"], "capture_id") == id).Sum(r => Dec(r["amount"]));
            var rest = Dec(capture["amount"]) - refunded;
            var amountNode = amountText != null ? new JsonObject { ["currency_code"] = currency, ["value"] = amountText } : body?["amount"];
            var amount = amountNode != null ? Money(amountNode, "/amount", currency) : rest;
            if (amount <= 0)
                throw Err(422, "CANNOT_BE_ZERO_OR_NEGATIVE", "Must be greater than zero.", "/amount/value");
            if (amount > rest)
                throw Err(422, "REFUND_AMOUNT_EXCEEDED", "The refund amount must be less than or equal to the capture amount that has not yet been refunded.", "/amount/value");

            var refundId = PayPalStore.NewId();
            var now = Now();
            var refund = new JsonObject { ["id"] = refundId, ["status"] = "COMPLETED", ["amount"] = MoneyJson(amount, currency) };
            foreach (var (key, value) in new[] { ("invoice_id", Str(body, "invoice_id") ?? Str(capture, "invoice_id")), ("custom_id", Str(capture, "custom_id")), ("note_to_payer", Str(body, "note_to_payer")) })
                if (value != null)
                    refund[key] = value;
            refund["seller_payable_breakdown"] = new JsonObject
            {
                ["gross_amount"] = MoneyJson(amount, currency),
                ["total_refunded_amount"] = MoneyJson(refunded + amount, currency)
            };
            refund["supplementary_data"] = new JsonObject
            {
                ["related_ids"] = new JsonObject { ["order_id"] = Str(capture["supplementary_data"]?["related_ids"], "order_id"), ["capture_id"] = id }
            };
            refund["create_time"] = now;
            refund["update_time"] = now;
            refund["links"] = new JsonArray(Link($"{baseUrl}/v2/payments/refunds/{refundId}", "self", "GET"), Link($"{baseUrl}/v2/payments/captures/{id}", "up", "GET"));
            store.Refunds[refundId] = refund;

            capture["status"] = amount == rest ? "REFUNDED" : "PARTIALLY_REFUNDED";
            capture["update_time"] = now;
            SyncOrder(store, capture, "captures");
            SyncOrder(store, refund, "refunds");
            Emit(store, baseUrl, "PAYMENT.CAPTURE.REFUNDED", "refund", $"A {Summary(refund)} capture payment was refunded", refund);
            return refund.DeepClone().AsObject();
        }

        /// <summary>PayPal denies a completed capture (e.g. after a risk review). Call under the lock.</summary>
        internal static JsonObject DenyCapture(PayPalStore store, string baseUrl, string id)
        {
            var capture = Find(store.Captures, id);
            if (Str(capture, "status") is not ("COMPLETED" or "PENDING"))
                throw Err(422, "CAPTURE_STATUS_NOT_VALID", $"A capture in status {Str(capture, "status")} cannot be denied.");
            capture["status"] = "DECLINED";
            capture["update_time"] = Now();
            SyncOrder(store, capture, "captures");
            Emit(store, baseUrl, "PAYMENT.CAPTURE.DENIED", "capture", $"Payment denied for {Summary(capture)}", capture);
            return capture.DeepClone().AsObject();
        }

        /// <summary>Puts the current copy of a payment into its order's purchase_units[].payments.</summary>
        private static void SyncOrder(PayPalStore store, JsonObject resource, string list)
        {
            var related = resource["supplementary_data"]?["related_ids"];
            if (Str(related, "order_id") is not string orderId || !store.Orders.TryGetValue(orderId, out var order))
                return;
            var id = Str(resource, "id");
            var parent = Str(related, "capture_id") ?? Str(related, "authorization_id");
            bool Holds(JsonObject payments, string key) =>
                key != null && payments.Any(kv => kv.Value is JsonArray a && a.Any(n => Str(n, "id") == key));
            foreach (var unit in order["purchase_units"].AsArray().OfType<JsonObject>())
            {
                if (unit["payments"] is not JsonObject payments || !(Holds(payments, id) || Holds(payments, parent)))
                    continue;
                if (payments[list] is not JsonArray entries)
                    payments[list] = entries = new JsonArray();
                var index = entries.Select((n, i) => Str(n, "id") == id ? i : -1).FirstOrDefault(i => i >= 0, -1);
                if (index >= 0)
                    entries[index] = resource.DeepClone();
                else
                    entries.Add(resource.DeepClone());
                order["update_time"] = Now();
                return;
            }
        }

        private static string Summary(JsonObject payment) => $"{Str(payment["amount"], "value")} {Str(payment["amount"], "currency_code")}";
    }
}

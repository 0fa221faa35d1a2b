// Stand-in for PayPal's v1 catalog products, billing plans and subscriptions, and for the v1 resources
// (sale, capture, refund, billing agreement) that the old PayPal SDK code reads.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PayPal.Server
{
    public static partial class PayPalStandIn
    {
        private static readonly Dictionary<string, int> MaxInterval = new() { ["DAY"] = 365, ["WEEK"] = 52, ["MONTH"] = 12, ["YEAR"] = 1 };

        private static void MapBilling(WebApplication app)
        {
            app.MapPost("/v1/catalogs/products", async (HttpContext ctx, PayPalStore store) =>
            {
                var product = await ReadBody(ctx) ?? new JsonObject();
                if (string.IsNullOrWhiteSpace(Str(product, "name")))
                    throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/name");
                var type = Str(product, "type") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/type");
                if (type is not ("PHYSICAL" or "DIGITAL" or "SERVICE"))
                    throw Err(400, "INVALID_PARAMETER_VALUE", BadValue, "/type");
                var id = "PROD-" + PayPalStore.NewId();
                product["id"] = id;
                product["create_time"] = Now();
                product["update_time"] = Now();
                var self = $"{Base(ctx)}/v1/catalogs/products/{id}";
                product["links"] = new JsonArray(Link(self, "self", "GET"), Link(self, "edit", "PATCH"));
                lock (store.Sync)
                {
                    store.Products[id] = product;
                    return Json(product.DeepClone(), 201);
                }
            });
            app.MapGet("/v1/catalogs/products/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Products, id).DeepClone());
            });
            app.MapPost("/v1/billing/plans", CreatePlan);
            app.MapGet("/v1/billing/plans/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Plans, id).DeepClone());
            });
            app.MapPost("/v1/billing/subscriptions", CreateSubscription);
            app.MapGet("/v1/billing/subscriptions/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Subscriptions, id).DeepClone());
            });
            foreach (var prefix in new[] { "/v1", "" })
                app.MapPost(prefix + "/billing/subscriptions/{id}/cancel", async (HttpContext ctx, string id, PayPalStore store) =>
                {
                    var body = await ReadBody(ctx) ?? new JsonObject();
                    var reason = Str(body, "reason");
                    if (string.IsNullOrWhiteSpace(reason))
                        throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/reason");
                    lock (store.Sync)
                    {
                        var subscription = Find(store.Subscriptions, id);
                        if (Str(subscription, "status") is not ("ACTIVE" or "SUSPENDED"))
                            throw Err(422, "SUBSCRIPTION_STATUS_INVALID", $"Invalid subscription status for cancel action; subscription status should be active or suspended, not {Str(subscription, "status")}.");
                        subscription["status"] = "CANCELLED";
                        subscription["status_change_note"] = reason;
                        subscription["status_update_time"] = Now();
                        Emit(store, Base(ctx), "BILLING.SUBSCRIPTION.CANCELLED", "subscription", "Subscription cancelled", subscription);
                    }
                    return Results.NoContent();
                });

            // v1 resources read by the old SDK code
            app.MapGet("/v1/payments/sale/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Find(store.Sales, id).DeepClone());
            });
            app.MapGet("/v1/payments/capture/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                {
                    var capture = Find(store.Captures, id);
                    return Json(new JsonObject
                    {
                        ["id"] = id,
                        ["amount"] = V1Amount(capture["amount"]),
                        ["is_final_capture"] = capture["final_capture"]?.DeepClone(),
                        ["state"] = Str(capture, "status").ToLowerInvariant(),
                        ["invoice_number"] = Str(capture, "invoice_id"),
                        ["custom"] = Str(capture, "custom_id"),
                        ["parent_payment"] = Str(capture["supplementary_data"]?["related_ids"], "order_id"),
                        ["create_time"] = Str(capture, "create_time"),
                        ["update_time"] = Str(capture, "update_time")
                    });
                }
            });
            app.MapGet("/v1/payments/refund/{id}", (string id, PayPalStore store) =>
            {
                lock (store.Sync)
                {
                    var refund = Find(store.Refunds, id);
                    var related = refund["supplementary_data"]?["related_ids"];
                    return Json(new JsonObject
                    {
                        ["id"] = id,
                        ["amount"] = V1Amount(refund["amount"]),
                        ["state"] = Str(refund, "status").ToLowerInvariant(),
                        ["invoice_number"] = Str(refund, "invoice_id"),
                        ["custom"] = Str(refund, "custom_id"),
                        ["capture_id"] = Str(related, "capture_id"),
                        ["parent_payment"] = Str(related, "order_id"),
                        ["create_time"] = Str(refund, "create_time"),
                        ["update_time"] = Str(refund, "update_time")
                    });
                }
            });
            app.MapGet("/v1/payments/billing-agreements/{id}", (HttpContext ctx, string id, PayPalStore store) =>
            {
                lock (store.Sync)
                    return Json(Agreement(Find(store.Subscriptions, id), store, Base(ctx)));
            });
        }

        private static async Task<IResult> CreatePlan(HttpContext ctx, PayPalStore store)
        {
            var plan = await ReadBody(ctx) ?? new JsonObject();
            var productId = Str(plan, "product_id") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/product_id");
            if (string.IsNullOrWhiteSpace(Str(plan, "name")))
                throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/name");
            var status = Str(plan, "status") ?? "ACTIVE";
            if (status is not ("CREATED" or "ACTIVE" or "INACTIVE"))
                throw Err(400, "INVALID_PARAMETER_VALUE", BadValue, "/status");
            if (plan["billing_cycles"] is not JsonArray cycles || cycles.Count == 0)
                throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/billing_cycles");
            if (cycles.Count > 12)
                throw Err(400, "INVALID_ARRAY_MAX_ITEMS", "The number of items in an array parameter is too large.", "/billing_cycles");

            string currency = null;
            var sequences = new HashSet<int>();
            var regular = 0;
            for (var i = 0; i < cycles.Count; i++)
            {
                var p = $"/billing_cycles/{i}";
                var cycle = cycles[i] as JsonObject ?? throw Err(400, "INVALID_PARAMETER_SYNTAX", Syntax, p);
                var unit = Str(cycle["frequency"], "interval_unit") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, p + "/frequency/interval_unit");
                if (!MaxInterval.TryGetValue(unit, out var max))
                    throw Err(400, "INVALID_PARAMETER_VALUE", BadValue, p + "/frequency/interval_unit");
                var count = Int(cycle["frequency"]?["interval_count"], p + "/frequency/interval_count") ?? 1;
                if (count < 1 || count > max)
                    throw Err(400, "INVALID_PARAMETER_VALUE", $"interval_count must be between 1 and {max} for {unit}.", p + "/frequency/interval_count");
                var tenure = Str(cycle, "tenure_type") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, p + "/tenure_type");
                if (tenure is not ("REGULAR" or "TRIAL"))
                    throw Err(400, "INVALID_PARAMETER_VALUE", BadValue, p + "/tenure_type");
                var sequence = Int(cycle["sequence"], p + "/sequence") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, p + "/sequence");
                if (sequence < 1 || sequence > 99 || !sequences.Add(sequence))
                    throw Err(400, "INVALID_PARAMETER_VALUE", "sequence must be unique and between 1 and 99.", p + "/sequence");
                var total = Int(cycle["total_cycles"], p + "/total_cycles") ?? 1;
                if (total < 0 || total > 999 || (total == 0 && tenure == "TRIAL"))
                    throw Err(400, "INVALID_PARAMETER_VALUE", "total_cycles must be between 0 and 999 (0, infinite, only for REGULAR).", p + "/total_cycles");
                if (cycle["pricing_scheme"]?["fixed_price"] is JsonObject price)
                {
                    Money(price, p + "/pricing_scheme/fixed_price", currency);
                    currency ??= Str(price, "currency_code");
                }
                else if (tenure == "REGULAR")
                    throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, p + "/pricing_scheme/fixed_price");
                if (tenure == "REGULAR")
                    regular++;
            }
            if (regular != 1)
                throw Err(422, "INVALID_BILLING_CYCLES", "A plan needs exactly one REGULAR billing cycle.", "/billing_cycles");

            if (plan["payment_preferences"] is not JsonObject preferences)
                plan["payment_preferences"] = preferences = new JsonObject();
            var failure = Str(preferences, "setup_fee_failure_action") ?? "CANCEL";
            if (failure is not ("CONTINUE" or "CANCEL"))
                throw Err(400, "INVALID_PARAMETER_VALUE", BadValue, "/payment_preferences/setup_fee_failure_action");
            preferences["setup_fee_failure_action"] = failure;
            if (preferences["setup_fee"] != null)
                Money(preferences["setup_fee"], "/payment_preferences/setup_fee", currency);
            preferences["auto_bill_outstanding"] ??= true;
            preferences["payment_failure_threshold"] ??= 0;

            var id = "P-" + PayPalStore.NewId(24);
            var self = $"{Base(ctx)}/v1/billing/plans/{id}";
            plan["id"] = id;
            plan["status"] = status;
            // usage_type and quantity_supported are fixed values here. A quantity_supported of
            // true sent in the request body is overwritten with false, while PayPal keeps the
            // value the plan request gives.
            plan["usage_type"] = "LICENSED";
            plan["quantity_supported"] = false;
            plan["create_time"] = Now();
            plan["update_time"] = Now();
            plan["links"] = new JsonArray(Link(self, "self", "GET"), Link(self, "edit", "PATCH"), Link(self + "/deactivate", "self", "POST"));
            lock (store.Sync)
            {
                if (!store.Products.ContainsKey(productId))
                    throw Err(422, "INVALID_RESOURCE_ID", "Requested product was not found.", "/product_id");
                store.Plans[id] = plan;
                return Json(plan.DeepClone(), 201);
            }
        }

        private static async Task<IResult> CreateSubscription(HttpContext ctx, PayPalStore store)
        {
            var subscription = await ReadBody(ctx) ?? new JsonObject();
            var planId = Str(subscription, "plan_id") ?? throw Err(400, "MISSING_REQUIRED_PARAMETER", Missing, "/plan_id");
            var start = Str(subscription, "start_time");
            if (start != null && (!Regex.IsMatch(start, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})$")
                || !DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
                throw Err(400, "INVALID_PARAMETER_SYNTAX", "start_time must be an ISO-8601 (RFC 3339) date-time such as 2025-01-31T10:00:00Z.", "/start_time");
            lock (store.Sync)
            {
                var plan = store.Plans.TryGetValue(planId, out var p) ? p : throw Err(422, "INVALID_RESOURCE_ID", "Requested plan was not found.", "/plan_id");
                if (Str(plan, "status") != "ACTIVE")
                    throw Err(422, "PLAN_STATUS_INVALID", "Invalid plan status for subscription creation. Plan must be in ACTIVE status.", "/plan_id");
                var id = "I" + PayPalStore.NewId(12);
                var token = "BA-" + PayPalStore.NewId();
                var now = Now();
                var self = $"{Base(ctx)}/v1/billing/subscriptions/{id}";
                subscription["id"] = id;
                subscription["status"] = "APPROVAL_PENDING";
                subscription["status_update_time"] = now;
                subscription["start_time"] = start ?? now;
                subscription["quantity"] ??= "1";
                subscription["create_time"] = now;
                subscription["links"] = new JsonArray(
                    Link($"{Base(ctx)}/webapps/billing/subscriptions?ba_token={token}", "approve", "GET"),
                    Link(self, "edit", "PATCH"),
                    Link(self, "self", "GET"));
                store.BillingTokens[token] = id;
                store.Subscriptions[id] = subscription;
                return Json(subscription.DeepClone(), 201);
            }
        }

        /// <summary>The buyer approves the subscription: ACTIVE, subscriber set, setup fee paid as a sale.</summary>
        internal static JsonObject ApproveSubscription(PayPalStore store, string baseUrl, string id, Buyer buyer)
        {
            lock (store.Sync)
            {
                var subscription = Find(store.Subscriptions, id);
                if (Str(subscription, "status") != "APPROVAL_PENDING")
                    throw Err(422, "SUBSCRIPTION_STATUS_INVALID", $"Only a subscription in status APPROVAL_PENDING can be approved, not {Str(subscription, "status")}.");
                var plan = Find(store.Plans, Str(subscription, "plan_id"));
                var b = Buyer.From(subscription);
                b.Apply(buyer);
                var now = Now();
                subscription["status"] = "ACTIVE";
                subscription["status_update_time"] = now;
                subscription["subscriber"] = new JsonObject
                {
                    ["email_address"] = b["email"],
                    ["payer_id"] = b.PayerId,
                    ["name"] = b.Name(),
                    ["phone"] = new JsonObject { ["phone_number"] = new JsonObject { ["national_number"] = b["phone"] } },
                    ["shipping_address"] = new JsonObject
                    {
                        ["name"] = new JsonObject { ["full_name"] = $"{b["given_name"]} {b["surname"]}".Trim() },
                        ["address"] = b.Address()
                    }
                };
                var currency = Currency(plan);
                subscription["billing_info"] = new JsonObject
                {
                    ["outstanding_balance"] = MoneyJson(0, currency),
                    ["cycle_executions"] = new JsonArray(Cycles(plan).Select(c => (JsonNode)new JsonObject
                    {
                        ["tenure_type"] = Str(c, "tenure_type"),
                        ["sequence"] = c["sequence"].GetValue<int>(),
                        ["cycles_completed"] = 0,
                        ["cycles_remaining"] = TotalCycles(c),
                        ["current_pricing_scheme_version"] = 1,
                        ["total_cycles"] = TotalCycles(c)
                    }).ToArray()),
                    ["next_billing_time"] = Str(subscription, "start_time"),
                    ["failed_payments_count"] = 0
                };
                Emit(store, baseUrl, "BILLING.SUBSCRIPTION.ACTIVATED", "subscription", "Subscription activated", subscription);
                var fee = plan["payment_preferences"]?["setup_fee"];
                if (fee != null && Dec(fee) > 0)
                    RecordSale(store, baseUrl, subscription, Dec(fee), Str(fee, "currency_code"));
                return subscription.DeepClone().AsObject();
            }
        }

        /// <summary>PayPal bills the next cycle of an active subscription → {sale, subscription}.</summary>
        internal static JsonObject BillSubscription(PayPalStore store, string baseUrl, string id)
        {
            // A cycle is billed only when this method is called. PayPal bills an active
            // subscription on its own when next_billing_time is reached.
            lock (store.Sync)
            {
                var subscription = Find(store.Subscriptions, id);
                if (Str(subscription, "status") != "ACTIVE")
                    throw Err(422, "SUBSCRIPTION_STATUS_INVALID", $"Only an ACTIVE subscription is billed, not {Str(subscription, "status")}.");
                var plan = Find(store.Plans, Str(subscription, "plan_id"));
                var info = subscription["billing_info"].AsObject();
                var executions = info["cycle_executions"].AsArray().OfType<JsonObject>().ToList();
                bool Open(JsonObject e) => TotalCycles(e) == 0 || e["cycles_completed"].GetValue<int>() < TotalCycles(e);
                var execution = executions.First(Open);
                var cycle = Cycles(plan).First(c => c["sequence"].GetValue<int>() == execution["sequence"].GetValue<int>());
                var completed = execution["cycles_completed"].GetValue<int>() + 1;
                execution["cycles_completed"] = completed;
                execution["cycles_remaining"] = TotalCycles(execution) == 0 ? 0 : TotalCycles(execution) - completed;

                JsonObject sale = null;
                var price = cycle["pricing_scheme"]?["fixed_price"];
                if (price != null && Dec(price) > 0)
                    sale = RecordSale(store, baseUrl, subscription, Dec(price), Str(price, "currency_code"));

                var frequency = cycle["frequency"];
                var next = DateTimeOffset.Parse(Str(info, "next_billing_time") ?? Now(), CultureInfo.InvariantCulture).UtcDateTime;
                var count = Int(frequency["interval_count"], null) ?? 1;
                next = Str(frequency, "interval_unit") switch
                {
                    "DAY" => next.AddDays(count),
                    "WEEK" => next.AddDays(7 * count),
                    "MONTH" => next.AddMonths(count),
                    _ => next.AddYears(count)
                };
                if (executions.Any(Open))
                    info["next_billing_time"] = next.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                else
                {
                    info.Remove("next_billing_time");
                    subscription["status"] = "EXPIRED";
                    subscription["status_update_time"] = Now();
                }
                return new JsonObject { ["sale"] = sale?.DeepClone(), ["subscription"] = subscription.DeepClone() };
            }
        }

        /// <summary>
        /// Every sale is stored with state completed at once, and nothing here raises
        /// failed_payments_count or outstanding_balance above their starting values. On PayPal, a
        /// subscription payment can stay pending or fail, which counts as a failed payment.
        /// </summary>
        private static JsonObject RecordSale(PayPalStore store, string baseUrl, JsonObject subscription, decimal amount, string currency)
        {
            var id = PayPalStore.NewId();
            var now = Now();
            var self = $"{baseUrl}/v1/payments/sale/{id}";
            var sale = new JsonObject
            {
                ["id"] = id,
                ["state"] = "completed",
                ["amount"] = new JsonObject
                {
                    ["total"] = Format(amount, currency),
                    ["currency"] = currency,
                    ["details"] = new JsonObject { ["subtotal"] = Format(amount, currency) }
                },
                ["payment_mode"] = "INSTANT_TRANSFER",
                ["protection_eligibility"] = "ELIGIBLE",
                ["billing_agreement_id"] = Str(subscription, "id")
            };
            if (Str(subscription, "custom_id") != null)
            {
                sale["custom"] = Str(subscription, "custom_id");
                sale["custom_id"] = Str(subscription, "custom_id");
            }
            sale["create_time"] = now;
            sale["update_time"] = now;
            sale["links"] = new JsonArray(
                Link(self, "self", "GET"),
                Link(self + "/refund", "refund", "POST"),
                Link($"{baseUrl}/v1/payments/billing-agreements/{Str(subscription, "id")}", "up", "GET"));
            store.Sales[id] = sale;
            subscription["billing_info"]["last_payment"] = new JsonObject { ["amount"] = MoneyJson(amount, currency), ["time"] = now };
            Emit(store, baseUrl, "PAYMENT.SALE.COMPLETED", "sale", $"Payment completed for {Format(amount, currency)} {currency}", sale);
            return sale;
        }

        /// <summary>A subscription as the v1 billing agreement the old SDK reads (description = custom_id).</summary>
        private static JsonObject Agreement(JsonObject subscription, PayPalStore store, string baseUrl)
        {
            var plan = store.Plans.TryGetValue(Str(subscription, "plan_id") ?? "", out var p) ? p : new JsonObject();
            var currency = Currency(plan);
            var subscriber = subscription["subscriber"];
            var address = subscriber?["shipping_address"]?["address"];
            var shipping = address == null ? null : new JsonObject
            {
                ["recipient_name"] = Str(subscriber["shipping_address"]["name"], "full_name"),
                ["line1"] = Str(address, "address_line_1"),
                ["line2"] = Str(address, "address_line_2"),
                ["city"] = Str(address, "admin_area_2"),
                ["state"] = Str(address, "admin_area_1"),
                ["postal_code"] = Str(address, "postal_code"),
                ["country_code"] = Str(address, "country_code")
            };
            var status = Str(subscription, "status");
            var info = subscription["billing_info"];
            var executions = info?["cycle_executions"]?.AsArray().OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            var fee = plan["payment_preferences"]?["setup_fee"];
            return new JsonObject
            {
                ["id"] = Str(subscription, "id"),
                ["state"] = status == "APPROVAL_PENDING" ? "Pending" : status[..1] + status[1..].ToLowerInvariant(),
                ["name"] = Str(plan, "name"),
                ["description"] = Str(subscription, "custom_id") ?? Str(plan, "name"),
                ["start_date"] = Str(subscription, "start_time"),
                ["payer"] = new JsonObject
                {
                    ["payment_method"] = "paypal",
                    ["status"] = "verified",
                    ["payer_info"] = new JsonObject
                    {
                        ["email"] = Str(subscriber, "email_address"),
                        ["first_name"] = Str(subscriber?["name"], "given_name"),
                        ["last_name"] = Str(subscriber?["name"], "surname"),
                        ["payer_id"] = Str(subscriber, "payer_id"),
                        ["phone"] = Str(subscriber?["phone"]?["phone_number"], "national_number"),
                        ["shipping_address"] = shipping?.DeepClone()
                    }
                },
                ["shipping_address"] = shipping,
                ["plan"] = new JsonObject
                {
                    ["id"] = Str(plan, "id"),
                    ["name"] = Str(plan, "name"),
                    ["payment_definitions"] = new JsonArray(Cycles(plan).Select(c => (JsonNode)new JsonObject
                    {
                        ["name"] = Str(plan, "name"),
                        ["type"] = Str(c, "tenure_type"),
                        ["frequency"] = Str(c["frequency"], "interval_unit")[..1] + Str(c["frequency"], "interval_unit")[1..].ToLowerInvariant(),
                        ["frequency_interval"] = (Int(c["frequency"]?["interval_count"], null) ?? 1).ToString(CultureInfo.InvariantCulture),
                        ["cycles"] = TotalCycles(c).ToString(CultureInfo.InvariantCulture),
                        ["amount"] = c["pricing_scheme"]?["fixed_price"] is JsonNode price ? V1Currency(price) : new JsonObject { ["currency"] = currency, ["value"] = Format(0, currency) }
                    }).ToArray()),
                    ["merchant_preferences"] = new JsonObject
                    {
                        ["setup_fee"] = fee != null ? V1Currency(fee) : null,
                        ["auto_bill_amount"] = plan["payment_preferences"]?["auto_bill_outstanding"]?.GetValue<bool>() == true ? "YES" : "NO"
                    }
                },
                ["agreement_details"] = new JsonObject
                {
                    ["outstanding_balance"] = V1Currency(info?["outstanding_balance"] ?? MoneyJson(0, currency)),
                    ["cycles_completed"] = executions.Sum(e => e["cycles_completed"].GetValue<int>()).ToString(CultureInfo.InvariantCulture),
                    ["cycles_remaining"] = executions.Sum(e => e["cycles_remaining"].GetValue<int>()).ToString(CultureInfo.InvariantCulture),
                    ["next_billing_date"] = Str(info, "next_billing_time"),
                    ["last_payment_date"] = Str(info?["last_payment"], "time"),
                    ["last_payment_amount"] = info?["last_payment"]?["amount"] is JsonNode last ? V1Currency(last) : null,
                    ["failed_payment_count"] = (info?["failed_payments_count"]?.GetValue<int>() ?? 0).ToString(CultureInfo.InvariantCulture)
                },
                ["links"] = new JsonArray(Link($"{baseUrl}/v1/payments/billing-agreements/{Str(subscription, "id")}", "self", "GET"))
            };
        }

        private static IEnumerable<JsonObject> Cycles(JsonObject plan) =>
            (plan["billing_cycles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().OrderBy(c => c["sequence"].GetValue<int>());

        private static int TotalCycles(JsonObject cycle) => Int(cycle["total_cycles"], null) ?? 1;

        private static string Currency(JsonObject plan) =>
            Cycles(plan).Select(c => Str(c["pricing_scheme"]?["fixed_price"], "currency_code")).FirstOrDefault(c => c != null)
            ?? Str(plan["payment_preferences"]?["setup_fee"], "currency_code") ?? "USD";

        private static int? Int(JsonNode node, string field) =>
            node == null ? null
            : node.GetValueKind() == JsonValueKind.Number && node.AsValue().TryGetValue<int>(out var value) ? value
            : throw Err(400, "INVALID_PARAMETER_SYNTAX", Syntax, field);

        private static JsonObject V1Amount(JsonNode money) =>
            new() { ["total"] = Str(money, "value"), ["currency"] = Str(money, "currency_code") };

        private static JsonObject V1Currency(JsonNode money) =>
            new() { ["currency"] = Str(money, "currency_code"), ["value"] = Str(money, "value") };
    }
}

/*
 * Exercises the plugin's PayPal webhook actions and subscription return pages against the PayPal
 * server the shared fixture runs. Some events come from billing a subscription on that server,
 * which signs them and delivers them to the host itself. Others are built here in PayPal's v1 sale
 * and refund shape and signed with that server's Sign, using the webhook id that the createwebhook
 * button stores in the plugin settings. Orders and recurring payments are inserted directly
 * through the host's nopCommerce services. Each test then reloads them to check payment status,
 * capture ids, refunded amounts, notes and queued messages.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Orders;
using PayPal.Server;
using Xunit;

namespace PayPalExpressCheckout.Tests;

/// <summary>PayPal's webhook events sent by the stand-in (or shaped as PayPal sends them) to the plugin's webhook actions, and the subscriptions they are about</summary>
[Collection(nameof(StoreCollection))]
public class WebhookTests
{
    /// <summary>
    /// This is the address the PayPal server delivers events to. BillAsync finds a delivery only
    /// when its URL is HostUrl plus this route.
    /// </summary>
    private const string Route = "/plugins/paypalexpresscheckout/Webhook/";
    private readonly StoreFixture _store;

    public WebhookTests(StoreFixture store) => _store = store;

    [Fact]
    public async Task Subscription_payments_sent_by_PayPal_mark_the_initial_order_paid_then_add_the_next_recurring_order()
    {
        using var admin = await _store.AdminAsync();
        // Pressing createwebhook registers the host's webhook, without which billing sends the
        // host no deliveries.
        await _store.ConfigureAsync(admin, "createwebhook");
        var (order, recurringPayment) = await RecurringOrderAsync(10m);
        // The subscription's custom_id is the order guid, which is how a billed sale is matched to
        // this recurring order.
        var subscriptionId = await SubscriptionAsync(order.OrderGuid, "10.00");
        await StandInAsync($"/standin/subscriptions/{subscriptionId}/approve");

        // The first billed cycle pays the initial order. The sale id becomes its
        // CaptureTransactionId, and the history gets one entry.
        var first = await BillAsync(subscriptionId);
        Assert.Equal(200, first.StatusCode);
        var paid = await OrderService(s => s.GetOrderByIdAsync(order.Id));
        Assert.Equal(PaymentStatus.Paid, paid.PaymentStatus);
        Assert.Equal(first.EventSaleId(), paid.CaptureTransactionId);
        Assert.Single(await OrderService(s => s.GetRecurringPaymentHistoryAsync(recurringPayment)));

        // The second cycle adds a new order, the second history entry, paid at the 10 of the plan
        // with the second sale's id.
        var second = await BillAsync(subscriptionId);
        Assert.Equal(200, second.StatusCode);
        var history = await OrderService(s => s.GetRecurringPaymentHistoryAsync(recurringPayment));
        Assert.Equal(2, history.Count);
        var next = await OrderService(s => s.GetOrderByIdAsync(history[1].OrderId));
        Assert.Equal((PaymentStatus.Paid, second.EventSaleId(), 10m), (next.PaymentStatus, next.CaptureTransactionId, next.OrderTotal));
    }

    [Fact]
    public async Task Admin_cancel_of_the_recurring_payment_cancels_the_subscription_at_PayPal()
    {
        var (order, recurringPayment) = await RecurringOrderAsync(10m);
        var subscriptionId = await SubscriptionAsync(order.OrderGuid, "10.00");
        await StandInAsync($"/standin/subscriptions/{subscriptionId}/approve");
        // RecurringOrderAsync stores the order guid as SubscriptionTransactionId. Here it is
        // pointed at the subscription PayPal issued, so the admin cancel has that subscription to
        // act on.
        order.SubscriptionTransactionId = subscriptionId;
        await OrderService(async s =>
        {
            await s.UpdateOrderAsync(order);
            return true;
        });

        using var admin = await _store.AdminAsync();
        (await admin.PostAsync($"/Admin/Order/CancelRecurringPayment/{order.Id}", null)).Dispose();

        Assert.Equal("CANCELLED", (string)_store.PayPalStore.Subscriptions[subscriptionId]["status"]);
        // showHidden is needed so the now inactive recurring payment is still returned by the
        // search.
        Assert.False((await OrderService(s => s.SearchRecurringPaymentsAsync(initialOrderId: order.Id, showHidden: true))).Single().IsActive);
    }

    [Fact]
    public async Task Sale_events_mark_the_order_paid_note_a_denial_and_leave_unknown_orders_and_bad_bodies_alone()
    {
        var order = await OrderAsync(25m, PaymentStatus.Pending);
        // Posted without PayPal's transmission headers, the event is answered 400, and the order
        // stays Pending.
        Assert.Equal(HttpStatusCode.BadRequest, await PostAsync(SaleEvent("completed", order.OrderGuid, "25.00")));
        Assert.Equal(PaymentStatus.Pending, (await OrderService(s => s.GetOrderByIdAsync(order.Id))).PaymentStatus);
        // Signed, the same event marks the order Paid and records the sale's state, "completed",
        // as the capture result.
        Assert.Equal(HttpStatusCode.OK, await PostSignedAsync(SaleEvent("completed", order.OrderGuid, "25.00")));
        var paid = await OrderService(s => s.GetOrderByIdAsync(order.Id));
        Assert.Equal((PaymentStatus.Paid, "completed"), (paid.PaymentStatus, paid.CaptureTransactionResult));

        //PayPal's v1 sale denied (the stand-in denies v2 captures only, whose events the handler does not read)
        var denied = await OrderAsync(30m, PaymentStatus.Pending);
        // A denied sale adds a note naming the fraud filter from fmf_details and leaves the
        // payment Pending.
        Assert.Equal(HttpStatusCode.OK, await PostSignedAsync(SaleEvent("denied", denied.OrderGuid, "30.00")));
        var notes = await OrderService(s => s.GetOrderNotesByOrderIdAsync(denied.Id));
        Assert.Contains(notes, n => n.Note.Contains("PayPal denied the payment. Fraud filter: MAXIMUM_TRANSACTION_AMOUNT"));
        Assert.Equal(PaymentStatus.Pending, (await OrderService(s => s.GetOrderByIdAsync(denied.Id))).PaymentStatus);

        // Unknown invoice guids, an unknown event type and a body that is not JSON must not add
        // any order. The order count is taken before and after to prove it.
        var orderCount = (await OrderService(s => s.SearchOrdersAsync())).Count;
        Assert.Equal(HttpStatusCode.OK, await PostSignedAsync(SaleEvent("completed", Guid.NewGuid(), "25.00")));
        Assert.Equal(HttpStatusCode.OK, await PostSignedAsync(RefundEvent(Guid.NewGuid())));
        Assert.Equal(HttpStatusCode.BadRequest, await PostAsync("this is no PayPal event"));
        Assert.Equal(HttpStatusCode.OK, await PostSignedAsync("{\"event_type\":\"UNKNOWN\"}"));
        Assert.Equal(orderCount, (await OrderService(s => s.SearchOrdersAsync())).Count);
    }

    [Fact]
    public async Task Refund_events_refund_the_paid_order_in_parts_and_queue_the_notifications()
    {
        var order = await OrderAsync(40m, PaymentStatus.Paid);
        // Refund totals arrive negative. A 10 refund of the 40 order gives PartiallyRefunded with
        // RefundedAmount 10.
        Assert.Equal(HttpStatusCode.OK, await PostSignedAsync(RefundEvent(order.OrderGuid, "-10.00")));
        var partly = await OrderService(s => s.GetOrderByIdAsync(order.Id));
        Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (partly.PaymentStatus, partly.RefundedAmount));

        // 10 + 30 = 40 reaches the order total, so the order becomes Refunded.
        Assert.Equal(HttpStatusCode.OK, await PostSignedAsync(RefundEvent(order.OrderGuid, "-30.00")));
        var refunded = await OrderService(s => s.GetOrderByIdAsync(order.Id));
        Assert.Equal((PaymentStatus.Refunded, 40m), (refunded.PaymentStatus, refunded.RefundedAmount));
        var notes = await OrderService(s => s.GetOrderNotesByOrderIdAsync(order.Id));
        Assert.Contains(notes, n => n.Note.Contains("Funds refunded amount 30"));
        Assert.Contains(notes, n => n.Note.Contains("Email customer notifications sent"));
        // The concrete WorkflowMessageService's Queued list is expected to hold two messages for
        // this order for the last refund of 30.
        var messages = (WorkflowMessageService)_store.Host.Services.GetRequiredService<IWorkflowMessageService>();
        Assert.Equal(2, messages.Queued.Count(m => m.OrderId == order.Id && m.Amount == 30m));
    }

    [Fact]
    public async Task Sale_and_refund_events_in_the_customers_currency_are_compared_and_recorded_in_the_stores()
    {
        using var admin = await _store.AdminAsync();
        await _store.ConfigureAsync(admin, "save", ("SupportMultiCurrency", "true"));
        try
        {
            // The order is 25 in the store's currency at a rate of 0.92, so 25 × 0.92 = 23.00 in
            // EUR. With multi-currency on, a sale of 23.00 matches the order total and pays it.
            var order = await OrderAsync(25m, PaymentStatus.Pending, "EUR", 0.92m);
            Assert.Equal(HttpStatusCode.OK, await PostSignedAsync(SaleEvent("completed", order.OrderGuid, "23.00")));
            Assert.Equal(PaymentStatus.Paid, (await OrderService(s => s.GetOrderByIdAsync(order.Id))).PaymentStatus);

            // A refund of 23.00 is recorded in the store's currency as 23 / 0.92 = 25, the whole
            // order, so the order becomes Refunded.
            Assert.Equal(HttpStatusCode.OK, await PostSignedAsync(RefundEvent(order.OrderGuid, "-23.00")));
            var refunded = await OrderService(s => s.GetOrderByIdAsync(order.Id));
            Assert.Equal((PaymentStatus.Refunded, 25m), (refunded.PaymentStatus, refunded.RefundedAmount));
        }
        finally
        {
            // Multi-currency is switched off again for the other tests sharing the fixture, even
            // when an assert fails.
            await _store.ConfigureAsync(admin, "save", ("SupportMultiCurrency", "false"));
        }
    }

    [Fact]
    public async Task WebhookHandler_accepts_a_signed_delivery_and_refuses_a_tampered_body()
    {
        using var admin = await _store.AdminAsync();
        await _store.ConfigureAsync(admin, "createwebhook");
        var (order, _) = await RecurringOrderAsync(5m);
        var subscriptionId = await SubscriptionAsync(order.OrderGuid, "5.00");
        await StandInAsync($"/standin/subscriptions/{subscriptionId}/approve");
        // The delivery keeps the transmission id, time and signature the PayPal server made for
        // this exact body.
        var delivery = (await BillAsync(subscriptionId)).Delivery;

        Assert.Equal(HttpStatusCode.OK, await SignedAsync(delivery, delivery.Body));
        // Changing "5.00" to "0.05" keeps the headers but breaks the signature over the body, and
        // the host answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, await SignedAsync(delivery, delivery.Body.Replace("5.00", "0.05")));
    }

    [Fact]
    public async Task Return_from_PayPal_places_the_subscription_order_only_once_the_buyer_has_approved_it()
    {
        // The return page works on the logged-in admin's cart, which holds product 3.
        using var admin = await _store.AdminAsync();
        (await admin.PostAsync("/cart/add/3", null)).Dispose();
        //the subscription the plugin created for the cart (setup fee = the cart's total) and remembered for the shopper
        async Task<string> ReturnUrlAsync(bool approved)
        {
            var orderGuid = Guid.NewGuid();
            var subscriptionId = await SubscriptionAsync(orderGuid, "20.00", setupFee: "20.00");
            if (approved)
                await StandInAsync($"/standin/subscriptions/{subscriptionId}/approve");
            var customer = await _store.WithServiceAsync<ICustomerService, Nop.Core.Domain.Customers.Customer>(c => c.GetCustomerByEmailAsync("admin@example.com"));
            await _store.WithServiceAsync<IGenericAttributeService, bool>(async attributes =>
            {
                // The return page looks for the subscription id saved against the shopper in this
                // attribute, for store 1.
                await attributes.SaveAttributeAsync(customer, "PayPalExpressCheckout.CreatedPayPalIdAttribute", subscriptionId, 1);
                return true;
            });
            return $"/paypalexpresscheckout/confirmrecurringpayment/?guid={orderGuid}&subscription_id={subscriptionId}";
        }

        // An unapproved subscription is still APPROVAL_PENDING, so the page shows the error and
        // places no order.
        using var pending = await admin.GetAsync(await ReturnUrlAsync(approved: false));
        Assert.Equal(HttpStatusCode.OK, pending.StatusCode);
        Assert.Contains("Subscription status APPROVAL_PENDING is not valid", await pending.Content.ReadAsStringAsync());

        // Once approved, the return redirects to checkout/completed, meaning the order was placed.
        using var active = await admin.GetAsync(await ReturnUrlAsync(approved: true));
        Assert.Contains("checkout/completed/", active.Headers.Location?.ToString());
    }

    [Fact]
    public async Task Return_through_GetExpressCheckoutDetails_saves_the_subscribers_new_address_for_the_order()
    {
        using var guest = _store.Browser();
        (await guest.PostAsync("/cart/add/3", null)).Dispose();
        var orderGuid = Guid.NewGuid();
        var subscriptionId = await SubscriptionAsync(orderGuid, "20.00", setupFee: "20.00");
        // The approval sends admin_area_2, so the subscriber's shipping city at PayPal becomes
        // Portland.
        await StandInAsync($"/standin/subscriptions/{subscriptionId}/approve", new { admin_area_2 = "Portland" });

        (await guest.GetAsync($"/PayPalExpressCheckoutPayment/GetExpressCheckoutDetails?guid={orderGuid}&token={subscriptionId}")).Dispose();
        // GetExpressCheckoutDetails places the order under the guid given in the URL. Its shipping
        // address must carry the city PayPal returned, not the fixture's.
        var order = await OrderService(s => s.GetOrderByGuidAsync(orderGuid));
        Assert.NotNull(order);
        Assert.Equal("Portland", (await _store.WithServiceAsync<IAddressService, Address>(a => a.GetAddressByIdAsync(order.ShippingAddressId ?? 0))).City);
    }

    #region Helpers

    /// <summary>
    /// Delivery is what the PayPal server sent, and StatusCode is the host's answer to it.
    /// EventSaleId reads resource.id, the sale id the handler records on the order.
    /// </summary>
    private sealed record Billed(WebhookDelivery Delivery, int? StatusCode)
    {
        public string EventSaleId() => (string)JsonNode.Parse(Delivery.Body)["resource"]["id"];
    }

    /// <summary>PayPal bills the subscription's next cycle; answers its PAYMENT.SALE.COMPLETED delivery to the host, once sent</summary>
    private async Task<Billed> BillAsync(string subscriptionId)
    {
        // Billing answers the sale it made. Single expects exactly one completed-sale delivery to
        // the host's route for that sale, so it fails if no webhook was created.
        var saleId = (string)(await StandInAsync($"/standin/subscriptions/{subscriptionId}/bill"))["sale"]["id"];
        var delivery = _store.PayPalStore.Deliveries.Single(d => d.Url == _store.HostUrl + Route && d.EventType == "PAYMENT.SALE.COMPLETED"
            && (string)JsonNode.Parse(d.Body)["resource"]["id"] == saleId);
        // StatusCode holds the host's answer only after the send completes, so it is awaited
        // first.
        await delivery.Sent;
        return new Billed(delivery, delivery.StatusCode);
    }

    private async Task<JsonNode> StandInAsync(string path, object body = null, string token = null)
    {
        // The bearer token is optional. A null body is sent as empty JSON content. A failing
        // status fails the test with the server's answer as the message.
        using var client = new HttpClient { BaseAddress = new Uri(_store.PayPalUrl) };
        if (token != null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await client.PostAsync(path, new StringContent(body == null ? "" : System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonNode.Parse(text);
    }

    /// <summary>A monthly subscription at PayPal (product, plan, subscription with custom_id = the order guid) over its REST API</summary>
    private async Task<string> SubscriptionAsync(Guid orderGuid, string price, string setupFee = null)
    {
        using var client = new HttpClient { BaseAddress = new Uri(_store.PayPalUrl) };
        // These are the same client id and secret the fixture saves on the Configure page,
        // exchanged for a token with the client-credentials grant.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("shop-client:shop-secret")));
        using var tokenResponse = await client.PostAsync("/v1/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials" }));
        var token = (string)JsonNode.Parse(await tokenResponse.Content.ReadAsStringAsync())["access_token"];

        var product = await StandInAsync("/v1/catalogs/products", new { name = "Monthly box", type = "SERVICE" }, token);
        // The plan bills 12 monthly cycles at price. It has a setup fee only when one is given;
        // otherwise payment_preferences is sent as null.
        var plan = await StandInAsync("/v1/billing/plans", new
        {
            product_id = (string)product["id"],
            name = "Monthly box plan",
            payment_preferences = setupFee == null ? null : new { setup_fee = new { currency_code = "USD", value = setupFee } },
            billing_cycles = new[]
            {
                new { frequency = new { interval_unit = "MONTH", interval_count = 1 }, tenure_type = "REGULAR", sequence = 1, total_cycles = 12, pricing_scheme = new { fixed_price = new { currency_code = "USD", value = price } } }
            }
        }, token);
        var subscription = await StandInAsync("/v1/billing/subscriptions", new { plan_id = (string)plan["id"], custom_id = orderGuid.ToString() }, token);
        return (string)subscription["id"];
    }

    /// <summary>
    /// Each call resolves IOrderService in a new scope of the host.
    /// </summary>
    private Task<T> OrderService<T>(Func<IOrderService, Task<T>> use) => _store.WithServiceAsync(use);

    /// <summary>An order of the plugin placed earlier, made through the host's services (a guest with a billing address)</summary>
    private async Task<Order> OrderAsync(decimal total, PaymentStatus status, string currencyCode = "USD", decimal currencyRate = 1)
    {
        using var scope = _store.Host.Services.CreateScope();
        var customerService = scope.ServiceProvider.GetRequiredService<ICustomerService>();
        var customer = await customerService.InsertGuestCustomerAsync();
        var address = new Address { FirstName = "Ann", LastName = "Buyer", Email = "ann@example.com", CountryId = 1, City = "Austin", Address1 = "1 Main St", ZipPostalCode = "73301" };
        await scope.ServiceProvider.GetRequiredService<IAddressService>().InsertAddressAsync(address);
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(),
            StoreId = 1,
            CustomerId = customer.Id,
            BillingAddressId = address.Id,
            PaymentStatus = status,
            PaymentMethodSystemName = StoreFixture.PluginSystemName,
            CustomerCurrencyCode = currencyCode,
            CurrencyRate = currencyRate,
            OrderSubtotalExclTax = total,
            OrderTotal = total,
            CreatedOnUtc = DateTime.UtcNow
        };
        await scope.ServiceProvider.GetRequiredService<IOrderService>().InsertOrderAsync(order);
        return order;
    }

    private async Task<(Order, RecurringPayment)> RecurringOrderAsync(decimal total)
    {
        // The recurring payment is monthly with 12 cycles, matching the plan SubscriptionAsync
        // creates. The order update and the recurring payment insert share one scope.
        var order = await OrderAsync(total, PaymentStatus.Pending);
        var recurringPayment = new RecurringPayment
        {
            CycleLength = 1,
            CyclePeriod = Nop.Core.Domain.Catalog.RecurringProductCyclePeriod.Months,
            TotalCycles = 12,
            StartDateUtc = DateTime.UtcNow,
            InitialOrderId = order.Id,
            CreatedOnUtc = DateTime.UtcNow
        };
        // The order guid is used as the subscription transaction id, the same value
        // SubscriptionAsync puts in custom_id.
        order.SubscriptionTransactionId = order.OrderGuid.ToString();
        await OrderService(async s =>
        {
            await s.UpdateOrderAsync(order);
            await s.InsertRecurringPaymentAsync(recurringPayment);
            return true;
        });
        return (order, recurringPayment);
    }

    /// <summary>A v1 sale event as PayPal sends it for a one-time payment (invoice number = the order guid)</summary>
    private static string SaleEvent(string state, Guid invoice, string total) => new JsonObject
    {
        ["id"] = "WH-" + Guid.NewGuid().ToString("N"),
        ["event_type"] = state == "denied" ? "PAYMENT.SALE.DENIED" : "PAYMENT.SALE.COMPLETED",
        ["resource_type"] = "sale",
        ["summary"] = $"Payment {state} for $ {total} USD",
        ["resource"] = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N")[..17].ToUpperInvariant(),
            ["state"] = state,
            ["amount"] = new JsonObject { ["total"] = total, ["currency"] = "USD" },
            ["invoice_number"] = invoice.ToString(),
            ["fmf_details"] = state == "denied" ? new JsonObject { ["name"] = "MAXIMUM_TRANSACTION_AMOUNT", ["description"] = "Maximum transaction amount", ["filter_type"] = "DENY" } : null
        }
    }.ToJsonString();

    /// <summary>A v1 refund event as PayPal sends it (PAYMENT.SALE.REFUNDED, invoice number = the order guid)</summary>
    private static string RefundEvent(Guid invoice, string total = "-40.00") => new JsonObject
    {
        ["id"] = "WH-" + Guid.NewGuid().ToString("N"),
        ["event_type"] = "PAYMENT.SALE.REFUNDED",
        ["resource_type"] = "refund",
        ["summary"] = "A sale payment was refunded",
        ["resource"] = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N")[..17].ToUpperInvariant(),
            ["state"] = "completed",
            ["amount"] = new JsonObject { ["total"] = total, ["currency"] = "USD" },
            ["invoice_number"] = invoice.ToString(),
            ["sale_id"] = Guid.NewGuid().ToString("N")[..17].ToUpperInvariant()
        }
    }.ToJsonString();

    /// <summary>
    /// Without signedBy, only the body is posted. With it, PayPal's transmission headers are added,
    /// including a certificate URL on the fixture's PayPal server. Only the status code is
    /// returned.
    /// </summary>
    private async Task<HttpStatusCode> PostAsync(string body, string path = Route, WebhookDelivery signedBy = null)
    {
        using var client = _store.Browser();
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (signedBy != null)
        {
            request.Headers.Add("PAYPAL-TRANSMISSION-ID", signedBy.TransmissionId);
            request.Headers.Add("PAYPAL-TRANSMISSION-TIME", signedBy.TransmissionTime);
            request.Headers.Add("PAYPAL-CERT-URL", $"{_store.PayPalUrl}/v1/notifications/certs/CERT-STANDIN");
            request.Headers.Add("PAYPAL-AUTH-ALGO", "SHA256withRSA");
            request.Headers.Add("PAYPAL-TRANSMISSION-SIG", signedBy.Signature);
        }
        using var response = await client.SendAsync(request);
        return response.StatusCode;
    }

    /// <summary>Posts an event to the plugin's webhook, signed as PayPal signs it for the shop's webhook</summary>
    private async Task<HttpStatusCode> PostSignedAsync(string body)
    {
        // createwebhook is pressed first so the plugin settings hold the webhook id the signature
        // is made for.
        using (var admin = await _store.AdminAsync())
            await _store.ConfigureAsync(admin, "createwebhook");
        // The transmission time uses the "O" round-trip format. The signature covers the
        // transmission id, the time, the webhook id and the body.
        var delivery = new WebhookDelivery { TransmissionId = Guid.NewGuid().ToString(), TransmissionTime = DateTime.UtcNow.ToString("O") };
        delivery.Signature = _store.PayPalStore.Sign(delivery.TransmissionId, delivery.TransmissionTime, (string)(await _store.PluginSettingsAsync()).WebhookId, body);
        return await PostAsync(body, Route, delivery);
    }

    /// <summary>
    /// This reuses one delivery's headers with any body, posted to the WebhookHandler action
    /// instead of the webhook route.
    /// </summary>
    private Task<HttpStatusCode> SignedAsync(WebhookDelivery delivery, string body) =>
        PostAsync(body, "/PayPalExpressCheckoutPayment/WebhookHandler", delivery);

    #endregion
}

using System.Net;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace PayPalExpressCheckout.Tests;

[Collection(nameof(StoreCollection))]
public class CheckoutTests
{
    private readonly StoreFixture _store;

    public CheckoutTests(StoreFixture store) => _store = store;

    /// <summary>
    /// Writes one setting through ISettingService inside WithServiceAsync. The bool result exists
    /// only to fill WithServiceAsync's return type.
    /// </summary>
    private Task SetAsync<T>(string key, T value) =>
        _store.WithServiceAsync<ISettingService, bool>(async settings =>
        {
            await settings.SetSettingAsync(key, value);
            return true;
        });

    /// <summary>
    /// TransactModeId 0 must give a PayPal intent of AUTHORIZE and an authorized order; 2 must give
    /// CAPTURE and a paid order. The finally block sets the mode back to 0.
    /// </summary>
    [Theory]
    [InlineData("0", PaymentStatus.Authorized)]
    [InlineData("2", PaymentStatus.Paid)]
    public async Task Cart_button_pays_at_PayPal_and_places_the_order(string transactMode, PaymentStatus expected)
    {
        using var admin = await _store.AdminAsync();
        await _store.ConfigureAsync(admin, "save", ("TransactModeId", transactMode));
        try
        {
            using var guest = _store.Browser();
            (await guest.PostAsync("/cart/add/1", null)).Dispose();
            var cart = await guest.GetStringAsync("/cart");
            Assert.Contains($"<script src=\"{_store.PayPalUrl}/sdk/js?client-id=shop-client", cart);
            Assert.Contains("data-namespace=\"paypal_sdk\"", cart);

            var payment = await StoreFixture.CreatePaymentAsync(guest);
            var paypalOrderId = (string)payment["paymentID"];
            var paypalOrder = _store.PayPalStore.Orders[paypalOrderId];
            // The PayPal order carries the shop's order GUID as invoice_id and, before the address
            // is chosen, product 1's price of 25.00.
            Assert.Equal(expected == PaymentStatus.Paid ? "CAPTURE" : "AUTHORIZE", (string)paypalOrder["intent"]);
            Assert.Equal((string)payment["orderGuid"], (string)paypalOrder["purchase_units"][0]["invoice_id"]);
            Assert.Equal("25.00", (string)paypalOrder["purchase_units"][0]["amount"]["value"]);

            // Without the address change, PayPal would hold 25.00 while the shop's total is 30.00,
            // and confirming would be refused (see the 115% test below). This call is therefore
            // needed before the order can be placed.
            await StoreFixture.ShippingAddressChangeAsync(guest, paypalOrderId);
            await _store.ApproveAtPayPalAsync(paypalOrderId);
            using var confirm = await StoreFixture.ConfirmAsync(guest, paypalOrderId);
            Assert.Equal(HttpStatusCode.Redirect, confirm.StatusCode);
            // The confirm redirect's last path segment is the new order's id; for example, a
            // Location ending in "/7" loads order 7.
            var order = await _store.OrderAsync(int.Parse(confirm.Headers.Location!.ToString().Split('/').Last()));

            Assert.Equal(expected, order.PaymentStatus);
            // The order total must equal PayPal's amount, parsed with the invariant culture.
            // Depending on the mode, PayPal's capture id or authorization id must be stored on the
            // order.
            Assert.Equal(decimal.Parse((string)paypalOrder["purchase_units"][0]["amount"]["value"], System.Globalization.CultureInfo.InvariantCulture), order.OrderTotal);
            var payments = paypalOrder["purchase_units"][0]["payments"];
            if (expected == PaymentStatus.Paid)
                Assert.Equal((string)payments["captures"][0]["id"], order.CaptureTransactionId);
            else
                Assert.Equal((string)payments["authorizations"][0]["id"], order.AuthorizationTransactionId);
            // Once the order is placed, the cart page no longer offers the PayPal button.
            Assert.DoesNotContain("paypal_sdk", await guest.GetStringAsync("/cart"));
        }
        finally
        {
            await _store.ConfigureAsync(admin, "save", ("TransactModeId", "0"));
        }
    }

    [Fact]
    public async Task Shipping_address_and_option_changed_in_the_popup_patch_the_PayPal_order()
    {
        using var guest = _store.Browser();
        (await guest.PostAsync("/cart/add/1", null)).Dispose();
        var paypalOrderId = (string)(await StoreFixture.CreatePaymentAsync(guest))["paymentID"];
        // Choosing the shipping address raises the PayPal amount from 25.00 to 30.00. Picking
        // OPT_1 then gives 40.00, of which 15.00 is shipping, and marks OPT_1 as the selected
        // option.
        Assert.True((bool)(await StoreFixture.ShippingAddressChangeAsync(guest, paypalOrderId))["success"]);
        Assert.Equal("30.00", (string)_store.PayPalStore.Orders[paypalOrderId]["purchase_units"][0]["amount"]["value"]);
        var option = await StoreFixture.PopupChangeAsync(guest, "/paypalexpresscheckout/shippingoptionchange/", new() { ["orderID"] = paypalOrderId, ["optionID"] = "OPT_1" });
        Assert.True((bool)option["success"]);

        var unit = _store.PayPalStore.Orders[paypalOrderId]["purchase_units"][0];
        Assert.Equal("40.00", (string)unit["amount"]["value"]);
        Assert.Equal("15.00", (string)unit["amount"]["breakdown"]["shipping"]["value"]);
        Assert.True((bool)unit["shipping"]["options"].AsArray().Single(o => (string)o["id"] == "OPT_1")["selected"]);

        //PayPal's callback with an option the shop does not offer
        using var callback = await guest.PostAsync("/PayPalExpressCheckoutPayment/XCallBack", new FormUrlEncodedContent(new Dictionary<string, string> { ["shippingoption"] = "id=Drone" }));
        // The callback answers with the plain text false.
        Assert.Equal("false", await callback.Content.ReadAsStringAsync());

        // A change to an address in country "ZZ" comes back with success false.
        Assert.False((bool)(await StoreFixture.ShippingAddressChangeAsync(guest, paypalOrderId, "ZZ"))["success"]);
    }

    [Fact]
    public async Task Shipping_option_changed_at_PayPal_approval_is_sent_back_with_the_new_amount_when_confirming()
    {
        using var guest = _store.Browser();
        (await guest.PostAsync("/cart/add/1", null)).Dispose();
        var paypalOrderId = (string)(await StoreFixture.CreatePaymentAsync(guest))["paymentID"];
        await StoreFixture.ShippingAddressChangeAsync(guest, paypalOrderId);
        await StoreFixture.PopupChangeAsync(guest, "/paypalexpresscheckout/shippingoptionchange/", new() { ["orderID"] = paypalOrderId, ["optionID"] = "OPT_1" });
        using (var paypal = new HttpClient())
            (await paypal.PostAsync($"{_store.PayPalUrl}/standin/orders/{paypalOrderId}/approve",
                new StringContent("{\"shipping_option_id\":\"OPT_0\"}", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        // After confirming, the PayPal order must again be at 30.00, the amount it had after the
        // address change, with OPT_0 marked as selected.
        using var confirm = await StoreFixture.ConfirmAsync(guest, paypalOrderId);
        Assert.Equal(HttpStatusCode.Redirect, confirm.StatusCode);
        var unit = _store.PayPalStore.Orders[paypalOrderId]["purchase_units"][0];
        Assert.Equal("30.00", (string)unit["amount"]["value"]);
        Assert.True((bool)unit["shipping"]["options"].AsArray().Single(o => (string)o["id"] == "OPT_0")["selected"]);
    }

    [Fact]
    public async Task Every_checked_value_of_a_checkout_attribute_goes_to_the_PayPal_order()
    {
        // Inserts, for this test only, a checkbox attribute with two values: Wrap (+1) and Card
        // (+2). The payment request checks both by sending checkout_attribute_{id} twice, and each
        // value must become its own PayPal item named "Gift - value", in the order sent.
        var attribute = new CheckoutAttribute { Name = "Gift", AttributeControlType = AttributeControlType.Checkboxes };
        await _store.WithServiceAsync<IRepository<CheckoutAttribute>, bool>(async attributes => { await attributes.InsertAsync(attribute); return true; });
        var wrap = new CheckoutAttributeValue { AttributeId = attribute.Id, Name = "Wrap", PriceAdjustment = 1 };
        var card = new CheckoutAttributeValue { AttributeId = attribute.Id, Name = "Card", PriceAdjustment = 2 };
        await _store.WithServiceAsync<IRepository<CheckoutAttributeValue>, bool>(async values => { await values.InsertAsync(wrap); await values.InsertAsync(card); return true; });
        try
        {
            using var guest = _store.Browser();
            (await guest.PostAsync("/cart/add/1", null)).Dispose();
            var payment = await StoreFixture.CreatePaymentAsync(guest, $"checkout_attribute_{attribute.Id}={wrap.Id}&checkout_attribute_{attribute.Id}={card.Id}&");

            var items = _store.PayPalStore.Orders[(string)payment["paymentID"]]["purchase_units"][0]["items"].AsArray().Select(item => (string)item["name"]);
            Assert.Equal(new[] { "Gift - Wrap", "Gift - Card" }, items.Where(name => name.StartsWith("Gift")));
        }
        finally
        {
            // Deletes the attribute so that later carts and PayPal orders in the collection do not
            // carry it.
            await _store.WithServiceAsync<IRepository<CheckoutAttribute>, bool>(async attributes => { await attributes.DeleteAsync(attribute); return true; });
        }
    }

    [Fact]
    public async Task Order_total_far_above_what_PayPal_approved_shows_the_error_page_and_places_no_order()
    {
        using var guest = _store.Browser();
        (await guest.PostAsync("/cart/add/1", null)).Dispose();
        var paypalOrderId = (string)(await StoreFixture.CreatePaymentAsync(guest))["paymentID"];
        // Approved without an address change, PayPal holds 25.00 while the shop's order total is
        // 30.00. The limit is 25.00 × 1.15 = 28.75, so confirming must show the error page, and
        // the PayPal order stays APPROVED, neither captured nor authorized.
        await _store.ApproveAtPayPalAsync(paypalOrderId);

        using var confirm = await StoreFixture.ConfirmAsync(guest, paypalOrderId);
        var page = await confirm.Content.ReadAsStringAsync();
        Assert.Contains("paypal-error-page", page);
        Assert.Contains("The order total (30.00) is more than 115% of the PayPal total (25.00).", page);
        Assert.Equal("APPROVED", (string)_store.PayPalStore.Orders[paypalOrderId]["status"]);
    }

    [Fact]
    public async Task Cancel_at_PayPal_goes_back_to_the_cart_with_no_order_placed()
    {
        using var guest = _store.Browser();
        (await guest.PostAsync("/cart/add/1", null)).Dispose();
        var paypalOrderId = (string)(await StoreFixture.CreatePaymentAsync(guest))["paymentID"];
        // The order count is taken before cancelling. cancelorder with the PayPal token must lead
        // back to a cart that still offers the button, and must add no order.
        var ordersBefore = await _store.WithServiceAsync<Nop.Services.Orders.IOrderService, int>(async orders => (await orders.SearchOrdersAsync()).Count);

        using var cancel = await guest.GetAsync($"/paypalexpresscheckout/cancelorder/?token={paypalOrderId}");
        Assert.Equal(HttpStatusCode.Redirect, cancel.StatusCode);
        Assert.EndsWith("/cart", cancel.Headers.Location!.ToString());
        Assert.Contains("paypal_sdk", await guest.GetStringAsync("/cart"));
        Assert.Equal(ordersBefore, await _store.WithServiceAsync<Nop.Services.Orders.IOrderService, int>(async orders => (await orders.SearchOrdersAsync()).Count));

        // The recurring-payment cancel route answers with a redirect as well.
        using var cancelRecurring = await guest.GetAsync($"/paypalexpresscheckout/cancelrecurringpayment/?token={paypalOrderId}");
        Assert.Equal(HttpStatusCode.Redirect, cancelRecurring.StatusCode);
    }

    [Fact]
    public async Task Payment_is_refused_for_an_empty_cart_and_below_the_minimum_order()
    {
        using var guest = _store.Browser();
        (await guest.PostAsync("/cart/add/1", null)).Dispose();
        // The request verification token is taken while the cart still has its item. The item id
        // is then read from the remove link and the item removed, so createpayment is posted
        // against an empty cart.
        var token = await StoreFixture.CartTokenAsync(guest);
        var itemId = System.Text.RegularExpressions.Regex.Match(await guest.GetStringAsync("/cart"), "cart/remove/(\\d+)").Groups[1].Value;
        (await guest.PostAsync($"/cart/remove/{itemId}", null)).Dispose();
        using var empty = await guest.PostAsync("/paypalexpresscheckout/createpayment/",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));
        Assert.Equal("Your shopping cart is empty.", (string)Newtonsoft.Json.Linq.JObject.Parse(await empty.Content.ReadAsStringAsync())["err"]);

        // A minimum subtotal of 100 puts one product at 25 below the limit, so the button hides
        // and createpayment's error mentions 100. The finally block sets the minimum back to 0.
        await SetAsync("OrderSettings.MinOrderSubtotalAmount", 100m);
        try
        {
            (await guest.PostAsync("/cart/add/1", null)).Dispose();
            Assert.DoesNotContain("paypal_sdk", await guest.GetStringAsync("/cart"));
            using var minimum = await guest.PostAsync("/paypalexpresscheckout/createpayment/",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));
            Assert.Contains("100", (string)Newtonsoft.Json.Linq.JObject.Parse(await minimum.Content.ReadAsStringAsync())["err"]);
        }
        finally
        {
            await SetAsync("OrderSettings.MinOrderSubtotalAmount", 0m);
        }
    }

    [Fact]
    public async Task Buttons_hide_and_payment_is_refused_for_a_cart_item_with_warnings_or_a_zero_total()
    {
        // The loaded entity object is changed directly, with no update call. The finally block
        // restores Published and the price of 25 that the other tests' totals rest on.
        var product = await _store.WithServiceAsync<Nop.Services.Catalog.IProductService, Nop.Core.Domain.Catalog.Product>(products => products.GetProductByIdAsync(1));
        using var guest = _store.Browser();
        (await guest.PostAsync("/cart/add/1", null)).Dispose();
        var token = await StoreFixture.CartTokenAsync(guest);
        try
        {
            product.Published = false;
            Assert.DoesNotContain("paypal_sdk", await guest.GetStringAsync("/cart"));
            using var refused = await guest.PostAsync("/paypalexpresscheckout/createpayment/",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));
            Assert.Contains("Product is not published", (string)Newtonsoft.Json.Linq.JObject.Parse(await refused.Content.ReadAsStringAsync())["err"]);

            product.Published = true;
            // With the product published again but priced at 0, the cart total is zero, and the
            // button must still stay hidden.
            product.Price = 0;
            Assert.DoesNotContain("paypal_sdk", await guest.GetStringAsync("/cart"));
        }
        finally
        {
            product.Published = true;
            product.Price = 25;
        }
    }

    [Fact]
    public async Task Product_page_shows_the_button_when_enabled()
    {
        using var admin = await _store.AdminAsync();
        using var guest = _store.Browser();
        Assert.DoesNotContain("paypal_sdk", await guest.GetStringAsync("/product/1"));
        await _store.ConfigureAsync(admin, "save", ("EnableProductView", "true"));
        try
        {
            var page = await guest.GetStringAsync("/product/1");
            Assert.Contains("data-namespace=\"paypal_sdk\"", page);
            Assert.Contains("cart/add/1", page);
        }
        finally
        {
            await _store.ConfigureAsync(admin, "save", ("EnableProductView", "false"));
        }
    }

    [Fact]
    public async Task Buttons_are_hidden_once_the_trial_has_expired()
    {
        // The trial start is a setting keyed by the plugin's system name. Moving it back 31 days
        // goes past the 30-day trial, so the cart hides the button and the admin warnings report
        // that the trial has expired.
        var key = StoreFixture.PluginSystemName + ".TrialStartUtc";
        var start = await _store.WithServiceAsync<ISettingService, DateTime?>(settings => settings.GetSettingByKeyAsync<DateTime?>(key));
        using var guest = _store.Browser();
        (await guest.PostAsync("/cart/add/1", null)).Dispose();
        Assert.Contains("paypal_sdk", await guest.GetStringAsync("/cart"));

        await SetAsync<DateTime?>(key, DateTime.UtcNow.AddDays(-31));
        try
        {
            Assert.DoesNotContain("paypal_sdk", await guest.GetStringAsync("/cart"));
            using var admin = await _store.AdminAsync();
            Assert.Contains("The licence or trial period of this plugin has expired.", await admin.GetStringAsync("/Admin/Common/SystemWarnings"));
        }
        finally
        {
            // Puts back the start value as it was read, including null.
            await SetAsync(key, start);
        }
    }
}

using System.Net;
using System.Net.Sockets;
using Licence.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Services.Configuration;
using Nop.Web;
using PayPal.Server;
using Xunit;

namespace PayPalExpressCheckout.Tests;

[CollectionDefinition(nameof(StoreCollection))]
public class StoreCollection : ICollectionFixture<StoreFixture>
{
}

/// <summary>
/// The licence-server stand-in, the PayPal stand-in and the host example with the plugin, on 127.0.0.1,
/// the plugin pointed at the stand-ins by the settings the README names
/// </summary>
public sealed class StoreFixture : IAsyncLifetime
{
    public const string PluginSystemName = "Payments.PayPalExpressCheckout";

    public WebApplication Host { get; private set; }
    public WebApplication PayPal { get; private set; }
    public WebApplication Licence { get; private set; }
    public string HostUrl { get; private set; }
    public string PayPalUrl { get; private set; }
    public PayPalStore PayPalStore => PayPal.Services.GetRequiredService<PayPalStore>();

    public async Task InitializeAsync()
    {
        var licenceUrl = $"http://127.0.0.1:{FreePort()}";
        Licence = LicenceStandIn.Create(new[] { "--urls", licenceUrl });
        await Licence.StartAsync();
        PayPalUrl = $"http://127.0.0.1:{FreePort()}";
        PayPal = PayPalStandIn.Create(new[] { "--urls", PayPalUrl });
        await PayPal.StartAsync();

        Environment.SetEnvironmentVariable("PAYPAL_API_URL", PayPalUrl);
        Environment.SetEnvironmentVariable("PAYPAL_SDK_URL", PayPalUrl + "/sdk/js");
        Environment.SetEnvironmentVariable("LICENCE_SERVER_URL", licenceUrl);

        HostUrl = $"http://127.0.0.1:{FreePort()}";
        Host = NopHost.Create(new[] { "--urls", HostUrl });
        await Host.StartAsync();

        //the shop's PayPal credentials, as the owner enters them on the Configure page
        using var admin = await AdminAsync();
        await ConfigureAsync(admin, "save", ("ClientId", "shop-client"), ("ClientSecret", "shop-secret"));
    }

    /// <summary>Posts the plugin's Configure form as shown, with some fields changed; answers the page shown after</summary>
    public async Task<string> ConfigureAsync(HttpClient admin, string button, params (string Name, string Value)[] changes)
    {
        var page = await admin.GetStringAsync("/Admin/PayPalExpressCheckoutSettings/Configure");
        using var response = await admin.PostAsync("/Admin/PayPalExpressCheckoutSettings/Configure", HtmlForm.With(page, button, changes));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        await PayPal.StopAsync();
        await Licence.StopAsync();
    }

    /// <summary>A browser: its own cookies (and so its own guest customer), no automatic redirects</summary>
    public HttpClient Browser() =>
        new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(HostUrl) };

    public async Task<HttpClient> AdminAsync()
    {
        var browser = Browser();
        (await browser.PostAsync("/login", null)).Dispose();
        return browser;
    }

    /// <summary>The anti-forgery token of the button on the cart page</summary>
    public static async Task<string> CartTokenAsync(HttpClient browser) =>
        Regex.Match(await browser.GetStringAsync("/cart"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>What the button's script posts when the shopper clicks it: answers paymentID and orderGuid, or err</summary>
    public static async Task<JObject> CreatePaymentAsync(HttpClient browser, string jsonFormData = "")
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["jsonFormData"] = jsonFormData, ["__RequestVerificationToken"] = await CartTokenAsync(browser) });
        using var response = await browser.PostAsync("/paypalexpresscheckout/createpayment/", form);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>What the button's script posts when PayPal's window opens or the buyer changes the address or option</summary>
    public static async Task<JObject> PopupChangeAsync(HttpClient browser, string route, Dictionary<string, string> values)
    {
        values["__RequestVerificationToken"] = await CartTokenAsync(browser);
        using var response = await browser.PostAsync(route, new FormUrlEncodedContent(values));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    public static Task<JObject> ShippingAddressChangeAsync(HttpClient browser, string paypalOrderId, string countryCode = "US") =>
        PopupChangeAsync(browser, "/paypalexpresscheckout/shippingaddresschange/", new()
        {
            ["orderID"] = paypalOrderId, ["city"] = "Seattle", ["state"] = "WA", ["postalCode"] = "98101", ["countryCode"] = countryCode
        });

    /// <summary>The buyer approves the order in PayPal's window</summary>
    public async Task ApproveAtPayPalAsync(string paypalOrderId)
    {
        using var client = new HttpClient();
        using var response = await client.PostAsync($"{PayPalUrl}/standin/orders/{paypalOrderId}/approve", new StringContent("{}", Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The button's onApprove posts the approved order to the plugin; the shopper confirms on the page shown</summary>
    public static async Task<HttpResponseMessage> ConfirmAsync(HttpClient browser, string paypalOrderId)
    {
        var approved = await browser.PostAsync("/PayPalExpressCheckoutPayment/ConfirmOrderSDK", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["paymentID"] = paypalOrderId,
            ["payerID"] = "PAYER",
            ["termsAccepted"] = "false",
            ["__RequestVerificationToken"] = await CartTokenAsync(browser)
        }));
        if (approved.StatusCode != HttpStatusCode.OK)
            return approved;
        var page = await approved.Content.ReadAsStringAsync();
        approved.Dispose();
        return await browser.PostAsync(Regex.Match(page, "<form method=\"post\" id=\"paypal-confirm-form\" action=\"([^\"]+)\"").Groups[1].Value,
            HtmlForm.With(page, "confirm"));
    }

    /// <summary>A guest puts the product in the cart and pays with the PayPal button; answers the placed order's id and the PayPal order id</summary>
    public async Task<(int OrderId, string PayPalOrderId)> PayWithPayPalAsync(int productId = 1)
    {
        using var guest = Browser();
        (await guest.PostAsync($"/cart/add/{productId}", null)).Dispose();
        var paypalOrderId = (string)(await CreatePaymentAsync(guest))["paymentID"];
        await ShippingAddressChangeAsync(guest, paypalOrderId);
        await ApproveAtPayPalAsync(paypalOrderId);
        using var confirm = await ConfirmAsync(guest, paypalOrderId);
        var completed = Regex.Match(confirm.Headers.Location?.ToString() ?? "", "checkout/completed/(\\d+)");
        Assert.True(completed.Success, $"no order placed: {(int)confirm.StatusCode} {confirm.Headers.Location}");
        return (int.Parse(completed.Groups[1].Value), paypalOrderId);
    }

    public Task<Order> OrderAsync(int orderId) => WithServiceAsync<IOrderService, Order>(orders => orders.GetOrderByIdAsync(orderId));

    public async Task<T> WithServiceAsync<TService, T>(Func<TService, Task<T>> use)
    {
        using var scope = Host.Services.CreateScope();
        return await use(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>A type of the plugin, as the host loaded it from its Plugins folder</summary>
    public static Type PluginType(string name) =>
        AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "MelveVo.Plugin.Payments.PayPalExpressCheckout")
            .GetTypes().First(t => t.Name == name);

    /// <summary>The plugin's settings of a store, loaded by the host's setting service</summary>
    public Task<dynamic> PluginSettingsAsync(int storeId = 0) =>
        WithServiceAsync<ISettingService, dynamic>(async settings =>
            await settings.LoadSettingAsync(PluginType("PayPalExpressCheckoutPaymentSettings"), storeId));

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

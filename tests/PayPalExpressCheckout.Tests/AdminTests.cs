using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Xunit;

namespace PayPalExpressCheckout.Tests;

[Collection(nameof(StoreCollection))]
public class AdminTests
{
    private readonly StoreFixture _store;

    public AdminTests(StoreFixture store) => _store = store;

    [Fact]
    public async Task Configure_saves_per_store_overrides_and_removes_them()
    {
        // Opening Configure with storeScope=1 makes the saves that follow apply to store 1 rather
        // than to all stores. The finally block opens it again with storeScope=0 so that later
        // tests in the shared collection save for all stores.
        using var admin = await _store.AdminAsync();
        (await admin.GetAsync("/Admin/PayPalExpressCheckoutSettings/Configure?storeScope=1")).Dispose();
        try
        {
            // Each value is sent with its _OverrideForStore flag set to true, and the returned
            // page must still show that override checkbox as checked.
            var page = await _store.ConfigureAsync(admin, "save", ("DescriptionTransaction", "Demo store order"),
                ("DescriptionTransaction_OverrideForStore", "true"), ("EnableCheckoutPage", "true"), ("EnableCheckoutPage_OverrideForStore", "true"));
            Assert.Contains("The settings have been saved.", page);
            Assert.Matches("<input[^>]*checked=\"checked\"[^>]*id=\"DescriptionTransaction_OverrideForStore\"", page);

            // Store 1 now has its own values while store 0 keeps the old ones. ClientId was not
            // overridden, so store 1 still reads the "shop-client" value stored for all stores.
            Assert.Equal("Demo store order", (string)(await _store.PluginSettingsAsync(1)).DescriptionTransaction);
            Assert.True((bool)(await _store.PluginSettingsAsync(1)).EnableCheckoutPage);
            Assert.NotEqual("Demo store order", (string)(await _store.PluginSettingsAsync(0)).DescriptionTransaction);
            Assert.False((bool)(await _store.PluginSettingsAsync(0)).EnableCheckoutPage);
            Assert.Equal("shop-client", (string)(await _store.PluginSettingsAsync(1)).ClientId);

            // Sending only the flags set to false, with no new values, removes the store-1 values,
            // so store 1 falls back to the all-stores values, where EnableCheckoutPage is false.
            await _store.ConfigureAsync(admin, "save", ("DescriptionTransaction_OverrideForStore", "false"), ("EnableCheckoutPage_OverrideForStore", "false"));
            Assert.NotEqual("Demo store order", (string)(await _store.PluginSettingsAsync(1)).DescriptionTransaction);
            Assert.False((bool)(await _store.PluginSettingsAsync(1)).EnableCheckoutPage);
        }
        finally
        {
            (await admin.GetAsync("/Admin/PayPalExpressCheckoutSettings/Configure?storeScope=0")).Dispose();
        }
    }

    [Fact]
    public async Task Create_webhook_registers_the_plugin_route_at_PayPal_once()
    {
        using var admin = await _store.AdminAsync();
        await _store.ConfigureAsync(admin, "createwebhook");
        string webhookId = (await _store.PluginSettingsAsync()).WebhookId;

        var webhook = _store.PayPalStore.Webhooks[webhookId];
        Assert.Equal(_store.HostUrl + "/plugins/paypalexpresscheckout/Webhook/", (string)webhook["url"]);
        Assert.Equal("*", (string)webhook["event_types"][0]["name"]);

        await _store.ConfigureAsync(admin, "createwebhook");
        Assert.Equal(webhookId, (string)(await _store.PluginSettingsAsync()).WebhookId);
        Assert.Single(_store.PayPalStore.Webhooks.Values, w => (string)w["url"] == (string)webhook["url"]);
    }

    [Fact]
    public async Task Debug_log_is_written_when_on_then_downloaded_and_cleared()
    {
        using var admin = await _store.AdminAsync();
        // With debug info on and anonymous checkout off, a guest's cart must hide the PayPal
        // button, and the plugin must write the reason into its log.
        await _store.ConfigureAsync(admin, "save", ("showDebugInfo", "true"));
        await _store.WithServiceAsync<ISettingService, bool>(async settings =>
        {
            await settings.SetSettingAsync("OrderSettings.AnonymousCheckoutAllowed", false);
            return true;
        });
        try
        {
            using var guest = _store.Browser();
            (await guest.PostAsync("/cart/add/1", null)).Dispose();
            var cart = await guest.GetStringAsync("/cart");
            Assert.DoesNotContain("paypal_sdk", cart);

            // The log is sent as a download. After ClearLogFile the same request answers with a
            // redirect instead of a file.
            using var log = await admin.GetAsync("/Admin/PayPalExpressCheckoutSettings/GetLogFile");
            Assert.Equal("application/octet-stream", log.Content.Headers.ContentType?.MediaType);
            Assert.Contains("Express Checkout Button: Guest has to login", await log.Content.ReadAsStringAsync());

            (await admin.GetAsync("/Admin/PayPalExpressCheckoutSettings/ClearLogFile")).Dispose();
            using var cleared = await admin.GetAsync("/Admin/PayPalExpressCheckoutSettings/GetLogFile");
            Assert.Equal(System.Net.HttpStatusCode.Redirect, cleared.StatusCode);
        }
        finally
        {
            // Turns anonymous checkout back on and debug info off, so later guest tests see the
            // button and write no log.
            await _store.WithServiceAsync<ISettingService, bool>(async settings =>
            {
                await settings.SetSettingAsync("OrderSettings.AnonymousCheckoutAllowed", true);
                return true;
            });
            await _store.ConfigureAsync(admin, "save", ("showDebugInfo", "false"));
        }
    }

    [Fact]
    public async Task Trial_runs_from_installation_and_the_licence_server_refuses_registration_and_extension()
    {
        using var admin = await _store.AdminAsync();
        var page = await _store.ConfigureAsync(admin, "save", ("SerialNumber", "SERIAL-1"));
        Assert.Contains("<strong id=\"license-status\">Unregistered</strong>", page);
        Assert.Contains($"<span id=\"trial-end\">{DateTime.UtcNow.AddDays(30):yyyy-MM-dd}</span>", page);
        Assert.Contains("This plugin is not registered and runs in trial mode.", page);

        // ExtendTrial redirects back. The reloaded page must show the licence server's refusal and
        // the unchanged trial end, so a refused extension moves nothing.
        using var extend = await admin.GetAsync("/Admin/PayPalExpressCheckoutSettings/ExtendTrial");
        Assert.Equal(System.Net.HttpStatusCode.Redirect, extend.StatusCode);
        page = await admin.GetStringAsync("/Admin/PayPalExpressCheckoutSettings/Configure");
        Assert.Contains("The licence server refused the request: licence refused by the stand-in", page);
        Assert.Contains($"<span id=\"trial-end\">{DateTime.UtcNow.AddDays(30):yyyy-MM-dd}</span>", page);

        // The trial notice also appears among the admin system warnings, prefixed with the
        // plugin's system name.
        var warnings = await admin.GetStringAsync("/Admin/Common/SystemWarnings");
        Assert.Contains("Payments.PayPalExpressCheckout: This plugin is not registered and runs in trial mode.", warnings);
    }
}

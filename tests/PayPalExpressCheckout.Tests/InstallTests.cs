/*
 * Checks the plugin's install state in the shared store: what host start-up put in place, the
 * Configure page writing back a deleted resource, and an uninstall followed by a reinstall. A
 * resource is read through ILocalizationService, where a missing key comes back as the key in
 * lower case. Activation is read through ActiveAsync. The uninstall test saves ClientId and
 * ClientSecret again after reinstalling, because other tests in the collection expect the
 * "shop-client" id.
 */
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace PayPalExpressCheckout.Tests;

[Collection(nameof(StoreCollection))]
public class InstallTests
{
    private readonly StoreFixture _store;

    public InstallTests(StoreFixture store) => _store = store;

    private Task<string> ResourceAsync(string key) =>
        _store.WithServiceAsync<ILocalizationService, string>(localization => localization.GetResourceAsync(key));

    /// <summary>
    /// True only when the plugin is both among the active payment methods and among the active
    /// widgets.
    /// </summary>
    private Task<bool> ActiveAsync() =>
        _store.WithServiceAsync<ISettingService, bool>(async settings =>
            (await settings.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames.Contains(StoreFixture.PluginSystemName)
            && (await settings.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(StoreFixture.PluginSystemName));

    [Fact]
    public async Task Host_start_installs_the_plugin_with_its_defaults_resources_and_activation()
    {
        using var admin = await _store.AdminAsync();
        var list = await admin.GetStringAsync("/Admin/Plugin/List");
        Assert.Contains($"data-system-name=\"{StoreFixture.PluginSystemName}\"", list);
        Assert.Contains("Admin/PayPalExpressCheckoutSettings/Configure", list);

        var settings = await _store.PluginSettingsAsync();
        // The install defaults are Authorize mode, sandbox on, the cart button on and a protection
        // amount of 75.
        Assert.Equal("Authorize", settings.TransactMode.ToString());
        Assert.True(settings.UseSandbox);
        Assert.True(settings.EnableShoppingCart);
        Assert.Equal(75m, (decimal)settings.PayPalProtectionAmount);
        Assert.True(await ActiveAsync());
        // [..15] takes the first 15 characters, exactly "Pay with PayPal", so the rest of the
        // description is not checked.
        Assert.Equal("Pay with PayPal", (await ResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaymentMethodDescription"))[..15]);
    }

    [Fact]
    public async Task Configure_page_adds_back_a_resource_that_is_missing()
    {
        const string key = "Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientId";
        await _store.WithServiceAsync<ILocalizationService, bool>(async localization =>
        {
            await localization.DeleteLocaleResourcesAsync(key);
            return true;
        });
        // After deletion, the lookup returns the key in lower case, which marks the resource as
        // missing. Opening Configure must write "Client ID" back.
        Assert.Equal(key.ToLowerInvariant(), await ResourceAsync(key));

        using var admin = await _store.AdminAsync();
        Assert.Contains("Client ID", await admin.GetStringAsync("/Admin/PayPalExpressCheckoutSettings/Configure"));
        Assert.Equal("Client ID", await ResourceAsync(key));
    }

    [Fact]
    public async Task Uninstall_removes_settings_resources_and_activation_and_install_brings_them_back()
    {
        using var admin = await _store.AdminAsync();
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["systemName"] = StoreFixture.PluginSystemName });
        // TransactMode is read from the settings by its key, so after uninstall it comes back as
        // null rather than as a default.
        Func<Task<string>> storedModeAsync = () => _store.WithServiceAsync<ISettingService, string>(settings =>
            settings.GetSettingByKeyAsync<string>("PayPalExpressCheckoutPaymentSettings.TransactMode"));
        Assert.Equal("Authorize", await storedModeAsync());
        try
        {
            (await admin.PostAsync("/Admin/Plugin/Uninstall", form)).Dispose();

            // Uninstall removes the setting, both the payment resource and the admin resource
            // (their lookups return the keys in lower case), and both activations.
            Assert.Null(await storedModeAsync());
            Assert.Equal("plugins.payments.paypalexpresscheckout.paymentmethoddescription",
                await ResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaymentMethodDescription"));
            Assert.Equal("admin.melvevo.plugin.payments.paypalexpresscheckout.clientid",
                await ResourceAsync("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientId"));
            Assert.False(await ActiveAsync());
        }
        finally
        {
            (await admin.PostAsync("/Admin/Plugin/Install", form)).Dispose();
            await _store.ConfigureAsync(admin, "save", ("ClientId", "shop-client"), ("ClientSecret", "shop-secret"));
        }

        // Installing alone makes the plugin active again and restores its admin resources.
        Assert.True(await ActiveAsync());
        Assert.NotEqual("admin.melvevo.plugin.payments.paypalexpresscheckout.clientid",
            await ResourceAsync("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientId"));
    }
}

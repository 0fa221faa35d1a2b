using System.Net;
using System.Net.Sockets;
using Licence.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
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

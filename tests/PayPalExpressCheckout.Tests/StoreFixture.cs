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

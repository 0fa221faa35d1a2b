// Stand-in for nopCommerce's plugin service and plugin managers (payment, widget): the descriptors of the loaded
// plugins in memory, plugin instances resolved from the current scope, install/uninstall at once (no restart),
// "active" = installed and named in PaymentSettings/WidgetSettings, and the PaymentService fee.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    /// <summary>The descriptors of every plugin the host loaded (one list per process).</summary>
    public class PluginsInfo
    {
        public List<PluginDescriptor> PluginDescriptors { get; } = new();
    }

    public class PluginService : IPluginService
    {
        private readonly PluginsInfo _pluginsInfo;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;

        public PluginService(PluginsInfo pluginsInfo, IServiceProvider serviceProvider, ILogger logger)
        {
            _pluginsInfo = pluginsInfo;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        private static bool Matches(PluginDescriptor descriptor, LoadPluginsMode loadMode) => loadMode switch
        {
            LoadPluginsMode.InstalledOnly => descriptor.Installed,
            LoadPluginsMode.NotInstalledOnly => !descriptor.Installed,
            _ => true
        };

        public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
        {
            IList<PluginDescriptor> result;
            lock (_pluginsInfo)
                result = _pluginsInfo.PluginDescriptors
                    .Where(d => d.PluginType != null && typeof(TPlugin).IsAssignableFrom(d.PluginType) && Matches(d, loadMode))
                    .OrderBy(d => d.Group).ThenBy(d => d.DisplayOrder).ThenBy(d => d.FriendlyName)
                    .ToList();
            return Task.FromResult(result);
        }

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync<TPlugin>(loadMode))
                .FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));

        public async Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync<TPlugin>(loadMode)).Select(GetInstance<TPlugin>).Where(p => p != null).ToList();

        /// <summary>The plugin instance of the current scope (registered by the host with its descriptor set).</summary>
        public TPlugin GetInstance<TPlugin>(PluginDescriptor descriptor) where TPlugin : class, IPlugin
        {
            // GetRequiredService throws when the plugin type was not registered with the service
            // provider, whereas nopCommerce builds an unregistered plugin type itself.
            var instance = _serviceProvider.GetRequiredService(descriptor.PluginType) as TPlugin;
            if (instance != null)
                instance.PluginDescriptor = descriptor;
            return instance;
        }

        public async Task InstallPluginAsync(PluginDescriptor pluginDescriptor)
        {
            await GetInstance<IPlugin>(pluginDescriptor).InstallAsync();
            pluginDescriptor.Installed = true;
            await _logger.InformationAsync($"Plugin installed: {pluginDescriptor.SystemName}");
        }

        public async Task UninstallPluginAsync(PluginDescriptor pluginDescriptor)
        {
            await GetInstance<IPlugin>(pluginDescriptor).UninstallAsync();
            pluginDescriptor.Installed = false;
            await _logger.InformationAsync($"Plugin uninstalled: {pluginDescriptor.SystemName}");
        }
    }
}

namespace Nop.Services.Payments
{
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;

        public PaymentPluginManager(IPluginService pluginService, ISettingService settingService, IStoreContext storeContext)
        {
            _pluginService = pluginService;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        /// <summary>
        /// The customer and storeId arguments are ignored in this stub; nopCommerce only finds
        /// plugins that are allowed for that customer and store.
        /// </summary>
        public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            if (string.IsNullOrEmpty(systemName))
                return null;
            return (await _pluginService.GetPluginsAsync<IPaymentMethod>())
                .FirstOrDefault(p => p.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod)
        {
            if (paymentMethod?.PluginDescriptor?.SystemName == null || !paymentMethod.PluginDescriptor.Installed)
                return false;
            var storeId = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult().Id;
            var paymentSettings = _settingService.LoadSettingAsync<PaymentSettings>(storeId).GetAwaiter().GetResult();
            return paymentSettings.ActivePaymentMethodSystemNames?
                .Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase) == true;
        }

        /// <summary>
        /// customer, storeId and filterByCountryId are ignored in this stub. nopCommerce leaves out
        /// plugins that are not allowed for the customer or store, or that are restricted for the
        /// country.
        /// </summary>
        public async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0) =>
            (await _pluginService.GetPluginsAsync<IPaymentMethod>()).Where(IsPluginActive).ToList();
    }

    public class PaymentService : IPaymentService
    {
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly ShoppingCartSettings _shoppingCartSettings;

        public PaymentService(IPaymentPluginManager paymentPluginManager,
            IPriceCalculationService priceCalculationService,
            ShoppingCartSettings shoppingCartSettings)
        {
            _paymentPluginManager = paymentPluginManager;
            _priceCalculationService = priceCalculationService;
            _shoppingCartSettings = shoppingCartSettings;
        }

        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            if (string.IsNullOrEmpty(paymentMethodSystemName))
                return decimal.Zero;
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
            if (paymentMethod == null)
                return decimal.Zero;
            var result = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            if (result < decimal.Zero)
                result = decimal.Zero;
            return _shoppingCartSettings.RoundPricesDuringCalculation ? await _priceCalculationService.RoundPriceAsync(result) : result;
        }
    }
}

namespace Nop.Services.Cms
{
    public class WidgetPluginManager : IWidgetPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;

        public WidgetPluginManager(IPluginService pluginService, ISettingService settingService, IStoreContext storeContext)
        {
            _pluginService = pluginService;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        /// <summary>
        /// customer and storeId are ignored in this stub, unlike nopCommerce, which leaves out
        /// widgets that are not allowed for that customer and store.
        /// </summary>
        public async Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string widgetZone = null)
        {
            var result = new List<IWidgetPlugin>();
            foreach (var widget in (await _pluginService.GetPluginsAsync<IWidgetPlugin>()).Where(IsPluginActive))
                if (string.IsNullOrEmpty(widgetZone) || (await widget.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.InvariantCultureIgnoreCase))
                    result.Add(widget);
            return result;
        }

        public bool IsPluginActive(IWidgetPlugin widget)
        {
            if (widget?.PluginDescriptor?.SystemName == null || !widget.PluginDescriptor.Installed)
                return false;
            var storeId = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult().Id;
            var widgetSettings = _settingService.LoadSettingAsync<WidgetSettings>(storeId).GetAwaiter().GetResult();
            return widgetSettings.ActiveWidgetSystemNames?
                .Contains(widget.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase) == true;
        }
    }
}

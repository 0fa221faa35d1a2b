// Stand-in for nopCommerce's ShippingService, ShippingPluginManager and PickupPluginManager, with one built-in
// shipping rate computation method ("Shipping.FixedByWeightByTotal": Ground $5.00, Next Day Air $15.00 for any
// address) and no pickup point providers.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping.Pickup;

namespace Nop.Services.Shipping
{
    /// <summary>The host's built-in shipping method: fixed rates.</summary>
    public class FixedByWeightByTotalComputationMethod : BasePlugin, IShippingRateComputationMethod
    {
        public const string SystemName = "Shipping.FixedByWeightByTotal";

        public static PluginDescriptor CreateDescriptor() => new()
        {
            Group = "Shipping rate computation",
            FriendlyName = "Fixed rate shipping",
            SystemName = SystemName,
            Version = "1.0",
            SupportedVersions = new List<string> { "4.80" },
            Author = "host",
            DisplayOrder = 1,
            Description = "Ground $5.00, Next Day Air $15.00",
            Installed = true,
            PluginType = typeof(FixedByWeightByTotalComputationMethod),
            ReferencedAssembly = typeof(FixedByWeightByTotalComputationMethod).Assembly
        };

        public IList<ShippingOption> GetShippingOptions(Address shippingAddress) => new List<ShippingOption>
        {
            new() { Name = "Ground", Description = "Delivered in 3 to 7 days", Rate = 5.00m, DisplayOrder = 1, ShippingRateComputationMethodSystemName = SystemName },
            new() { Name = "Next Day Air", Description = "Delivered the next day", Rate = 15.00m, DisplayOrder = 2, ShippingRateComputationMethodSystemName = SystemName }
        };
    }

    public class ShippingService : IShippingService
    {
        private readonly IShippingPluginManager _shippingPluginManager;
        private readonly IPickupPluginManager _pickupPluginManager;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IProductService _productService;
        private readonly ILocalizationService _localizationService;
        private readonly ShoppingCartSettings _shoppingCartSettings;

        public ShippingService(IShippingPluginManager shippingPluginManager,
            IPickupPluginManager pickupPluginManager,
            IOrderTotalCalculationService orderTotalCalculationService,
            IPriceCalculationService priceCalculationService,
            IProductService productService,
            ILocalizationService localizationService,
            ShoppingCartSettings shoppingCartSettings)
        {
            _shippingPluginManager = shippingPluginManager;
            _pickupPluginManager = pickupPluginManager;
            _orderTotalCalculationService = orderTotalCalculationService;
            _priceCalculationService = priceCalculationService;
            _productService = productService;
            _localizationService = localizationService;
            _shoppingCartSettings = shoppingCartSettings;
        }

        public async Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress, Customer customer = null, string allowedShippingRateComputationMethodSystemName = "", int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(cart);
            var result = new GetShippingOptionResponse();

            var shippingRateComputationMethods = await _shippingPluginManager.LoadActivePluginsAsync(customer, storeId, allowedShippingRateComputationMethodSystemName);
            if (!shippingRateComputationMethods.Any())
                throw new Nop.Core.NopException("Shipping rate computation method could not be loaded");

            var shippableItems = new List<ShoppingCartItem>();
            foreach (var sci in cart)
                if ((await _productService.GetProductByIdAsync(sci.ProductId))?.IsShipEnabled == true)
                    shippableItems.Add(sci);

            // Only the built-in fixed-rate method is asked for options, and any other active
            // method is skipped without an error, unlike nopCommerce, which asks every active
            // method through its GetShippingOptionsAsync.
            foreach (var method in shippingRateComputationMethods.OfType<FixedByWeightByTotalComputationMethod>())
            {
                if (!shippableItems.Any())
                {
                    result.Errors.Add("No shipment items");
                    continue;
                }
                if (shippingAddress == null)
                {
                    result.Errors.Add("No shipping address");
                    continue;
                }
                foreach (var option in method.GetShippingOptions(shippingAddress))
                {
                    var (rate, _) = await _orderTotalCalculationService.AdjustShippingRateAsync(option.Rate, cart, option.IsPickupInStore);
                    option.Rate = _shoppingCartSettings.RoundPricesDuringCalculation ? await _priceCalculationService.RoundPriceAsync(rate) : rate;
                    result.ShippingOptions.Add(option);
                }
            }

            //any shipping option is enough
            if (result.ShippingOptions.Any())
                result.Errors.Clear();
            if (!result.ShippingOptions.Any() && !result.Errors.Any())
                result.Errors.Add(await _localizationService.GetResourceAsync("Checkout.ShippingOptionCouldNotBeLoaded"));
            return result;
        }

        public async Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, Address address, Customer customer = null, string providerSystemName = null, int storeId = 0)
        {
            //no provider is active here, so there is no point to offer
            await _pickupPluginManager.LoadActivePluginsAsync(customer, storeId, providerSystemName);
            // The loaded providers are never queried, so the response stays empty even if one were
            // active; nopCommerce collects the points from each provider.
            return new GetPickupPointsResponse();
        }
    }

    public class ShippingPluginManager : IShippingPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly ISettingService _settingService;
        private readonly Nop.Core.IStoreContext _storeContext;

        public ShippingPluginManager(IPluginService pluginService, ISettingService settingService, Nop.Core.IStoreContext storeContext)
        {
            _pluginService = pluginService;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        /// <summary>
        /// customer and storeId are ignored, and the current store's settings are read instead;
        /// nopCommerce also leaves out methods that are not allowed for that customer and store.
        /// </summary>
        public async Task<IList<IShippingRateComputationMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string systemName = null)
        {
            var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>((await _storeContext.GetCurrentStoreAsync()).Id);
            return (await _pluginService.GetPluginsAsync<IShippingRateComputationMethod>())
                .Where(method => shippingSettings.ActiveShippingRateComputationMethodSystemNames
                    .Contains(method.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase))
                .Where(method => string.IsNullOrEmpty(systemName) || method.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase))
                .ToList();
        }
    }
}

namespace Nop.Services.Shipping.Pickup
{
    /// <summary>No pickup point providers exist in this host.</summary>
    public class PickupPluginManager : IPickupPluginManager
    {
        private readonly IPluginService _pluginService;

        public PickupPluginManager(IPluginService pluginService)
        {
            _pluginService = pluginService;
        }

        public async Task<IList<IPickupPointProvider>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string systemName = null) =>
            (await _pluginService.GetPluginsAsync<IPickupPointProvider>())
                .Where(provider => string.IsNullOrEmpty(systemName) || provider.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase))
                .ToList();
    }
}

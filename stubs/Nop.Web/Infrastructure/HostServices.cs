// Stand-in for nopCommerce's dependency registrar: registers the host's in-memory services (scoped where
// nopCommerce's are), the plugins, every ISettings class (loaded for the current store) and every IConsumer<T>.
using System.Reflection;
using Nop.Core.Events;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Themes;
using ILogger = Nop.Services.Logging.ILogger;

namespace Nop.Web.Infrastructure
{
    public static class HostServices
    {
        /// <summary>Registers the host services; returns the list of plugin descriptors (holding the built-in shipping method).</summary>
        public static PluginsInfo AddHostServices(IServiceCollection services, string contentRoot)
        {
            // Repositories are one singleton per entity type here, while nopCommerce registers its
            // database-backed EntityRepository<> as scoped.
            services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
            services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
            services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
            var pluginsInfo = new PluginsInfo();
            services.AddSingleton(pluginsInfo);

            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.AddScoped<IDownloadService, DownloadService>();
            services.AddScoped<IDiscountService, DiscountService>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<ICheckoutAttributeService, CheckoutAttributeService>();
            services.AddScoped<CheckoutAttributeParser>();
            services.AddScoped<ICheckoutAttributeParser>(sp => sp.GetRequiredService<CheckoutAttributeParser>());
            services.AddScoped<IAttributeParser<CheckoutAttribute, CheckoutAttributeValue>>(sp => sp.GetRequiredService<CheckoutAttributeParser>());
            services.AddScoped<IShippingService, ShippingService>();
            services.AddScoped<IShippingPluginManager, ShippingPluginManager>();
            services.AddScoped<IPickupPluginManager, PickupPluginManager>();
            services.AddScoped<IPaymentService, PaymentService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IWidgetPluginManager, WidgetPluginManager>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<IThemeContext, ThemeContext>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            // This is a singleton here, while nopCommerce registers WorkflowMessageService as
            // scoped.
            services.AddSingleton<IWorkflowMessageService, WorkflowMessageService>();

            AddPlugin(services, pluginsInfo, FixedByWeightByTotalComputationMethod.CreateDescriptor());
            return pluginsInfo;
        }

        /// <summary>Registers a plugin class as scoped (with its descriptor set) and as each of its plugin interfaces.</summary>
        public static void AddPlugin(IServiceCollection services, PluginsInfo pluginsInfo, PluginDescriptor descriptor)
        {
            var pluginType = descriptor.PluginType;
            services.AddScoped(pluginType, sp =>
            {
                var plugin = (IPlugin)ActivatorUtilities.CreateInstance(sp, pluginType);
                plugin.PluginDescriptor = descriptor;
                return plugin;
            });
            foreach (var pluginInterface in pluginType.GetInterfaces().Where(i => typeof(IPlugin).IsAssignableFrom(i)))
                services.AddScoped(pluginInterface, sp => sp.GetRequiredService(pluginType));
            lock (pluginsInfo)
                pluginsInfo.PluginDescriptors.Add(descriptor);
        }

        /// <summary>Each settings class is resolved as nopCommerce does: loaded for the current store.</summary>
        public static void AddSettings(IServiceCollection services, IEnumerable<Assembly> assemblies)
        {
            foreach (var settingsType in assemblies.SelectMany(assembly => PluginLoader.GetTypes(assembly, typeof(ISettings))).Distinct())
            {
                services.AddScoped(settingsType, sp =>
                {
                    var storeId = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
                    return sp.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, storeId).GetAwaiter().GetResult();
                });
            }
        }

        /// <summary>Each event consumer is registered as scoped for each IConsumer&lt;T&gt; it implements.</summary>
        public static void AddConsumers(IServiceCollection services, IEnumerable<Assembly> assemblies)
        {
            foreach (var consumerType in assemblies.SelectMany(assembly => PluginLoader.GetTypes(assembly, typeof(IConsumer<>))).Distinct())
            {
                foreach (var consumerInterface in consumerType.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumerInterface, consumerType);
            }
        }
    }
}

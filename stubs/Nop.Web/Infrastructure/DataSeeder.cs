// Stand-in for nopCommerce's installation data: one store (USD primary, EUR), English, countries with states,
// four products, the admin customer, the default settings and the nopCommerce resources the plugin reads.
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Shipping;

namespace Nop.Web.Infrastructure
{
    public static class DataSeeder
    {
        public const string AdminEmail = "admin@example.com";

        /// <summary>nopCommerce's own English resources that the plugin and this host read.</summary>
        public static readonly IDictionary<string, string> Resources = new Dictionary<string, string>
        {
            ["Admin.Plugins.Saved"] = "The plugin has been updated successfully.",
            ["Checkout.MinOrderSubtotalAmount"] = "Minimum order sub-total amount is {0}",
            ["Checkout.MinOrderTotalAmount"] = "Minimum order total amount is {0}",
            ["Checkout.MinOrderValueNotMet"] = "Minimum order sub-total amount is {0}",
            ["Checkout.Anonymous"] = "Anonymous checkout is not allowed",
            ["Checkout.AnonymousNotAllowed.Downloadable"] = "Anonymous checkout is not allowed for downloadable products",
            ["Checkout.EmptyShoppingCart"] = "Your shopping cart is empty",
            ["Checkout.ConfirmOrder"] = "Confirm order",
            ["Checkout.PickupPoints.Name"] = "Pickup at {0}",
            ["Checkout.PickUpInStoreIsNotAllowed"] = "Pickup in store is not allowed",
            ["Checkout.ShippingAddress.NotProvided"] = "Shipping address is not provided",
            ["Checkout.ShippingIsNotAllowed"] = "Shipping is not allowed",
            ["Checkout.ShippingMethods.ErrorModule"] = "Shipping method error",
            ["Checkout.ShippingMethods.NoPickupPoints"] = "No pickup points are available",
            ["Account.AddressInformation.Email.Required"] = "Email is required",
            ["Checkout.PaymentError"] = "Payment error: {0}",
            ["Checkout.ShippingOptionCouldNotBeLoaded"] = "Shipping options could not be loaded",
            ["ShoppingCart.CannotLoadProduct"] = "Cannot load product. ID={0}",
            ["ShoppingCart.CannotMixStandardAndAutoshipProducts"] = "Your cart has standard and autoship (recurring) items. Only one product type is allowed per order.",
            ["ShoppingCart.CartIsEmpty"] = "Your Shopping Cart is empty!",
            ["ShoppingCart.ConflictingShipmentSchedules"] = "Your cart has auto-ship (recurring) items with conflicting shipment schedules. Only one auto-ship schedule is allowed per order.",
            ["ShoppingCart.ProductDeleted"] = "Product is deleted",
            ["ShoppingCart.ProductUnpublished"] = "Product is not published",
            ["ShoppingCart.QuantityShouldBePositive"] = "Quantity should be positive"
        };

        public static async Task SeedAsync(IServiceProvider serviceProvider, string storeUrl)
        {
            var language = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en" };
            await serviceProvider.GetRequiredService<IRepository<Language>>().InsertAsync(language);

            var currencies = serviceProvider.GetRequiredService<IRepository<Currency>>();
            var usd = new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", Published = true };
            var eur = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.92m, DisplayLocale = "en-IE", Published = true };
            await currencies.InsertAsync(usd);
            await currencies.InsertAsync(eur);

            await serviceProvider.GetRequiredService<IRepository<Store>>().InsertAsync(new Store
            {
                Name = "Demo store",
                Url = storeUrl,
                SslEnabled = false,
                DefaultLanguageId = language.Id
            });

            //countries and states
            var countries = serviceProvider.GetRequiredService<IRepository<Country>>();
            var states = serviceProvider.GetRequiredService<IRepository<StateProvince>>();
            var us = new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA" };
            var canada = new Country { Name = "Canada", TwoLetterIsoCode = "CA", ThreeLetterIsoCode = "CAN" };
            var gb = new Country { Name = "United Kingdom", TwoLetterIsoCode = "GB", ThreeLetterIsoCode = "GBR" };
            await countries.InsertAsync(us);
            await countries.InsertAsync(canada);
            await countries.InsertAsync(gb);
            foreach (var (name, abbreviation) in new[] { ("California", "CA"), ("Florida", "FL"), ("Illinois", "IL"), ("New York", "NY"), ("Texas", "TX"), ("Washington", "WA") })
                await states.InsertAsync(new StateProvince { CountryId = us.Id, Name = name, Abbreviation = abbreviation });
            foreach (var (name, abbreviation) in new[] { ("Ontario", "ON"), ("Quebec", "QC") })
                await states.InsertAsync(new StateProvince { CountryId = canada.Id, Name = name, Abbreviation = abbreviation });

            //products
            var products = serviceProvider.GetRequiredService<IRepository<Product>>();
            await products.InsertAsync(new Product { Name = "Simple shirt", Sku = "SHIRT", Price = 25m, IsShipEnabled = true });
            await products.InsertAsync(new Product { Name = "E-book", Sku = "EBOOK", Price = 10m, IsShipEnabled = false, IsDownload = true });
            await products.InsertAsync(new Product
            {
                Name = "Monthly box",
                Sku = "BOX",
                Price = 20m,
                IsShipEnabled = true,
                IsRecurring = true,
                RecurringCycleLength = 1,
                RecurringCyclePeriod = RecurringProductCyclePeriod.Months,
                RecurringTotalCycles = 12
            });
            await products.InsertAsync(new Product { Name = "Hidden product", Sku = "HIDDEN", Price = 5m, Published = false });

            //the admin (guests are made per browser)
            var admin = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Username = AdminEmail,
                Email = AdminEmail,
                FirstName = "John",
                LastName = "Smith",
                IsAdmin = true,
                Active = true,
                CreatedOnUtc = DateTime.UtcNow
            };
            // The admin is marked by an IsAdmin flag here, whereas nopCommerce's Customer carries
            // no such flag and gives admin rights through the Administrators customer role.
            await serviceProvider.GetRequiredService<IRepository<Customer>>().InsertAsync(admin);
            var newYork = states.Table.First(s => s.Abbreviation == "NY");
            var adminAddress = new Address
            {
                FirstName = admin.FirstName,
                LastName = admin.LastName,
                Email = AdminEmail,
                CountryId = us.Id,
                StateProvinceId = newYork.Id,
                City = "New York",
                Address1 = "21 West 52nd Street",
                ZipPostalCode = "10021",
                PhoneNumber = "12345678",
                CreatedOnUtc = DateTime.UtcNow
            };
            await serviceProvider.GetRequiredService<IRepository<Address>>().InsertAsync(adminAddress);
            await serviceProvider.GetRequiredService<IRepository<CustomerAddressMapping>>()
                .InsertAsync(new CustomerAddressMapping { CustomerId = admin.Id, AddressId = adminAddress.Id });
            admin.BillingAddressId = adminAddress.Id;
            admin.ShippingAddressId = adminAddress.Id;

            using var scope = serviceProvider.CreateScope();

            //default settings of every host settings class, then the host's own values
            var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
            var saveSettings = typeof(ISettingService).GetMethods().Single(m => m.Name == nameof(ISettingService.SaveSettingAsync) && m.GetGenericArguments().Length == 1);
            foreach (var settingsType in PluginLoader.GetTypes(typeof(ISettings).Assembly, typeof(ISettings)))
                await (Task)saveSettings.MakeGenericMethod(settingsType).Invoke(settingService, new[] { Activator.CreateInstance(settingsType), 0 });
            await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = usd.Id });
            await settingService.SaveSettingAsync(new ShippingSettings
            {
                ActiveShippingRateComputationMethodSystemNames = new List<string> { FixedByWeightByTotalComputationMethod.SystemName }
            });

            await scope.ServiceProvider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
        }
    }
}

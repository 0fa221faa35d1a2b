// Stand-in for nopCommerce's Nop.Services: the service interfaces (members the plugin calls, with the
// signatures of nopCommerce 4.80) and the small result types they return.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        Task ClearCacheAsync();
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
    }

    public static class LocalizationExtensions
    {
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true, int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            var localizationService = Nop.Core.Infrastructure.EngineContext.Current.Resolve<ILocalizationService>();
            var values = new List<object>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                if (valuesToExclude?.Contains(Convert.ToInt32(value)) == true)
                    continue;
                // Without localization, this uses the raw member name. nopCommerce inserts a space
                // before each capital, so "NotSupported" shows as "Not Supported".
                values.Add(new { ID = Convert.ToInt32(value), Name = useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString() });
            }
            return new SelectList(values, "ID", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null);
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
        Task UpdateAddressAsync(Address address);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task UpdateCustomerAsync(Customer customer);
        Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);
        Task InsertCustomerAddressAsync(Customer customer, Address address);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
        Task<Customer> InsertGuestCustomerAsync();
        Task<bool> IsAdminAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task ResetCheckoutDataAsync(Customer customer, int storeId, bool clearCouponCodes = false, bool clearCheckoutAttributes = false, bool clearRewardPoints = true, bool clearShippingMethod = true, bool clearPaymentMethod = true);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);
    }

    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task<IList<Store>> GetAllStoresAsync();
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<bool> HasAnyDownloadableProductAsync(int[] productIds);
        Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
        Task<string> FormatShippingPriceAsync(decimal price, bool showCurrency);
    }

    public interface IProductAttributeParser
    {
        Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml, bool ignoreNonCombinableAttributes = true);
    }

    /// <summary>
    /// nopCommerce declares this type in Nop.Core.Domain.Catalog with many more fields. This stub
    /// keeps it in Nop.Services.Catalog with only Sku and OverriddenPrice.
    /// </summary>
    public class ProductAttributeCombination : BaseEntity
    {
        public string Sku { get; set; }
        public decimal? OverriddenPrice { get; set; }
    }
}

namespace Nop.Services.Media
{
    public interface IDownloadService
    {
        Task<Download> GetDownloadByGuidAsync(Guid downloadGuid);
    }
}

namespace Nop.Services.Discounts
{
    /// <summary>
    /// Only AssignedToOrderTotal is declared. nopCommerce's DiscountType also has values for SKUs,
    /// categories, manufacturers, shipping and order subtotal.
    /// </summary>
    public enum DiscountType
    {
        AssignedToOrderTotal = 1
    }

    /// <summary>
    /// nopCommerce's result also lists the validation errors. Only IsValid is kept here.
    /// </summary>
    public class DiscountValidationResult
    {
        public bool IsValid { get; set; }
    }

    public interface IDiscountService
    {
        Task<IList<Discount>> GetAllDiscountsAsync(DiscountType? type = null, string couponCode = null, string discountName = null, bool showHidden = false);
        Task<DiscountValidationResult> ValidateDiscountAsync(Discount discount, Customer customer);
        bool ContainsDiscount(IList<Discount> discounts, Discount discount);
        List<Discount> GetPreferredDiscount(IList<Discount> discounts, decimal amount, out decimal discountAmount);
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer);
    }
}

namespace Nop.Services.Attributes
{
    public interface IAttributeParser<TAttribute, TAttributeValue>
        where TAttribute : BaseEntity
        where TAttributeValue : BaseEntity
    {
        IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<IPagedList<RecurringPayment>> SearchRecurringPaymentsAsync(int storeId = 0, int customerId = 0, int initialOrderId = 0, OrderStatus? initialOrderStatus = null, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
        Task<IList<RecurringPaymentHistory>> GetRecurringPaymentHistoryAsync(RecurringPayment recurringPayment);
        Task InsertRecurringPaymentHistoryAsync(RecurringPaymentHistory recurringPaymentHistory);
        Task InsertOrderAsync(Order order);
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        Task InsertRecurringPaymentAsync(RecurringPayment recurringPayment);
        Task UpdateRecurringPaymentAsync(RecurringPayment recurringPayment);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);
        Task<(string error, int cycleLength, RecurringProductCyclePeriod cyclePeriod, int totalCycles)> GetRecurringCycleInfoAsync(IList<ShoppingCartItem> shoppingCart);
        Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, string attributesXml = null, decimal customerEnteredPrice = decimal.Zero, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true);
        Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem, bool resetCheckoutData = true, bool ensureOnlyActiveCheckoutAttributes = false);
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax, decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart);
        Task<(decimal discountAmount, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal adjustedRate, List<Discount> appliedDiscounts)> AdjustShippingRateAsync(decimal shippingRate, IList<ShoppingCartItem> cart, bool applyToPickupInStore = false);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public class AppliedGiftCard
    {
        /// <summary>
        /// nopCommerce's AppliedGiftCard also holds the GiftCard itself.
        /// </summary>
        public decimal AmountCanBeUsed { get; set; }
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
        public void AddError(string error) => Errors.Add(error);
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest);
        Task ProcessNextRecurringPaymentAsync(RecurringPayment recurringPayment, ProcessPaymentResult paymentResult = null);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
        bool CanVoidOffline(Order order);
        Task VoidOfflineAsync(Order order);
        Task<bool> CanCaptureAsync(Order order);
        Task<IList<string>> CaptureAsync(Order order);
        Task<bool> CanRefundAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<bool> CanVoidAsync(Order order);
        Task<IList<string>> VoidAsync(Order order);
        Task<bool> CanCancelRecurringPaymentAsync(Customer customerToValidate, RecurringPayment recurringPayment);
        Task<IList<string>> CancelRecurringPaymentAsync(RecurringPayment recurringPayment);
    }

    public interface ICheckoutAttributeService
    {
        Task<IList<CheckoutAttribute>> GetAllCheckoutAttributesAsync(int storeId = 0, bool excludeShippableAttributes = false);
        Task<IList<CheckoutAttributeValue>> GetCheckoutAttributeValuesAsync(int checkoutAttributeId);
        Task<CheckoutAttribute> GetCheckoutAttributeByIdAsync(int checkoutAttributeId);
        Task<CheckoutAttributeValue> GetCheckoutAttributeValueByIdAsync(int checkoutAttributeValueId);
    }

    public interface ICheckoutAttributeParser
    {
        string AddCheckoutAttribute(string attributesXml, CheckoutAttribute ca, string value);
        string RemoveCheckoutAttribute(string attributesXml, CheckoutAttribute ca);
        Task<bool?> IsConditionMetAsync(CheckoutAttribute attribute, string selectedAttributesXml);
    }
}

namespace Nop.Services.Shipping
{
    public class GetShippingOptionResponse
    {
        public IList<ShippingOption> ShippingOptions { get; set; } = new List<ShippingOption>();
        public bool ShippingFromMultipleLocations { get; set; }
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
    }

    public class GetPickupPointsResponse
    {
        public IList<PickupPoint> PickupPoints { get; set; } = new List<PickupPoint>();
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
    }

    /// <summary>
    /// This interface declares no members. Unlike nopCommerce's, it offers no way to get shipping
    /// options or a fixed rate.
    /// </summary>
    public interface IShippingRateComputationMethod : IPlugin
    {
    }

    public interface IShippingService
    {
        Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress, Customer customer = null, string allowedShippingRateComputationMethodSystemName = "", int storeId = 0);
        Task<GetPickupPointsResponse> GetPickupPointsAsync(IList<ShoppingCartItem> cart, Address address, Customer customer = null, string providerSystemName = null, int storeId = 0);
    }

    public interface IShippingPluginManager
    {
        Task<IList<IShippingRateComputationMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string systemName = null);
    }
}

namespace Nop.Services.Shipping.Pickup
{
    /// <summary>
    /// This interface declares no members, whereas nopCommerce's provider returns pickup points.
    /// </summary>
    public interface IPickupPointProvider : IPlugin
    {
    }

    public interface IPickupPluginManager
    {
        Task<IList<IPickupPointProvider>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string systemName = null);
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Helpers
{
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }

    public interface IWidgetPluginManager
    {
        Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string widgetZone = null);
        bool IsPluginActive(IWidgetPlugin widget);
    }
}

namespace Nop.Core
{
    /// <summary>
    /// nopCommerce's IPagedList also exposes PageIndex, PageSize, TotalPages and previous/next page
    /// flags, which this stub lacks.
    /// </summary>
    public interface IPagedList<T> : IList<T>
    {
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> source) : base(source) { }
        /// <summary>
        /// TotalCount is just the number of items held. nopCommerce's PagedList takes a page index
        /// and size, keeps one page and counts the whole source, so no paging happens here.
        /// </summary>
        public int TotalCount => Count;
    }
}

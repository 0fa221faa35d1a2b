// Stand-in for nopCommerce's Nop.Core.Domain: the entities, enums and settings classes that the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public string CustomAttributes { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class AddressSettings : ISettings
    {
        public bool PhoneEnabled { get; set; } = true;
        public bool PhoneRequired { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public bool IsGuest { get; set; }
        public bool IsAdmin { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool Active { get; set; } = true;
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CustomerSettings : ISettings
    {
        public bool RequireRegistrationForDownloadableProducts { get; set; }
    }

    public class RewardPointsSettings : ISettings
    {
        public bool Enabled { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string OfferedShippingOptionsAttribute => "OfferedShippingOptions";
        public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
        public static string CheckoutAttributes => "CheckoutAttributes";
        public static string UseRewardPointsDuringCheckoutAttribute => "UseRewardPointsDuringCheckout";
        public static string CurrencyIdAttribute => "CurrencyId";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; } = 1;
        public string DisplayLocale { get; set; }
        public bool Published { get; set; } = true;
        public int RoundingTypeId { get; set; }
    }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
        public bool AllowsShipping { get; set; } = true;
        public bool Published { get; set; } = true;
        public bool AllowsBilling { get; set; } = true; // payment controller
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
        public bool Published { get; set; } = true;
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
        public bool SupportMultiCurrency { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
        public int DefaultLanguageId { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public enum ProductType
    {
        SimpleProduct = 5,
        GroupedProduct = 10
    }

    public enum RecurringProductCyclePeriod
    {
        Days = 0,
        Weeks = 10,
        Months = 20,
        Years = 30
    }

    public enum AttributeControlType
    {
        DropdownList = 1,
        RadioList = 2,
        Checkboxes = 3,
        TextBox = 4,
        MultilineTextbox = 10,
        Datepicker = 20,
        FileUpload = 30,
        ColorSquares = 40,
        ImageSquares = 45,
        ReadonlyCheckboxes = 50
    }

    public class Product : BaseEntity
    {
        /// <summary>
        /// These enums are stored directly, unlike the real Product, which keeps ProductTypeId and
        /// RecurringCyclePeriodId and maps ProductType and RecurringCyclePeriod onto them.
        /// </summary>
        public ProductType ProductType { get; set; } = ProductType.SimpleProduct;
        public int ParentGroupedProductId { get; set; }
        public bool VisibleIndividually { get; set; } = true;
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; } = true;
        public bool IsDownload { get; set; }
        public bool IsRecurring { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
    }

    public class CatalogSettings : ISettings
    {
        public bool IgnoreDiscounts { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Payments;
    using Nop.Core.Domain.Catalog;

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        /// <summary>
        /// Stored as the enum itself, unlike the real ShoppingCartItem, which keeps
        /// ShoppingCartTypeId and maps this property onto it.
        /// </summary>
        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public int Quantity { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        /// <summary>
        /// OrderStatus and PaymentStatus are stored as enums here, unlike the real Order, which
        /// keeps OrderStatusId and PaymentStatusId and maps these properties onto them.
        /// </summary>
        public OrderStatus OrderStatus { get; set; } = OrderStatus.Pending;
        public PaymentStatus PaymentStatus { get; set; } = PaymentStatus.Pending;
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; } = 1;
        public int CustomerLanguageId { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string ShippingMethod { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceExclTax { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class RecurringPayment : BaseEntity
    {
        public int CycleLength { get; set; }
        /// <summary>
        /// Stored as the enum itself, unlike the real RecurringPayment, which keeps CyclePeriodId
        /// behind this property.
        /// </summary>
        public RecurringProductCyclePeriod CyclePeriod { get; set; }
        public int TotalCycles { get; set; }
        public DateTime StartDateUtc { get; set; }
        public bool IsActive { get; set; } = true;
        public bool LastPaymentFailed { get; set; }
        public bool Deleted { get; set; }
        public int InitialOrderId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class RecurringPaymentHistory : BaseEntity
    {
        public int RecurringPaymentId { get; set; }
        public int OrderId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CheckoutAttribute : BaseEntity
    {
        public string Name { get; set; }
        public bool IsRequired { get; set; }
        public bool ShippableProductRequired { get; set; }
        /// <summary>
        /// Stored as the enum itself, unlike the real CheckoutAttribute, which keeps
        /// AttributeControlTypeId behind this property.
        /// </summary>
        public AttributeControlType AttributeControlType { get; set; }
    }

    public class CheckoutAttributeValue : BaseEntity
    {
        public int AttributeId { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
        public bool IsPreSelected { get; set; }
    }

    public class OrderSettings : ISettings
    {
        public bool AnonymousCheckoutAllowed { get; set; } = true;
        public decimal MinOrderSubtotalAmount { get; set; }
        public bool MinOrderSubtotalAmountIncludingTax { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
        public bool TermsOfServiceOnShoppingCartPage { get; set; }
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingOption
    {
        public string ShippingRateComputationMethodSystemName { get; set; }
        public decimal Rate { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? DisplayOrder { get; set; }
        public bool IsPickupInStore { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProviderSystemName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string StateAbbreviation { get; set; }
        public string CountryCode { get; set; }
        public string ZipPostalCode { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public decimal PickupFee { get; set; }
        public string OpeningHours { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; }
        public bool DisplayPickupPointsOnMap { get; set; }
        public string GoogleMapsApiKey { get; set; }
        public bool NotifyCustomerAboutShippingFromMultipleLocations { get; set; }
        public int ShippingOriginAddressId { get; set; }
        public List<string> ActiveShippingRateComputationMethodSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Media
{
    public class Download : BaseEntity
    {
        public Guid DownloadGuid { get; set; }
        public string Filename { get; set; }
        public string Extension { get; set; }
        public byte[] DownloadBinary { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
        public string Name { get; set; }
        public bool UsePercentage { get; set; }
        public decimal DiscountPercentage { get; set; }
        public decimal DiscountAmount { get; set; }
        /// <summary>
        /// Only the id is kept, unlike the real Discount, which also exposes a DiscountType
        /// property over it.
        /// </summary>
        public int DiscountTypeId { get; set; }
    }
}

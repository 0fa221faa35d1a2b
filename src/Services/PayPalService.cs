using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

/// <summary>
/// PayPal service
/// </summary>
public partial class PayPalService : IPayPalService
{
    private readonly IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeParser;
    private readonly ICountryService _countryService;
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly IProductService _productService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IOrderTotalCalculationPayPalService _orderTotalCalculationPayPalService;
    private readonly IPaymentService _paymentService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly ISettingService _settingService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IShippingService _shippingService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IStoreService _storeService;
    private readonly ITaxService _taxService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly IWebHelper _webHelper;
    private bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    /// <summary>
    /// Initializes a new instance of the <see cref="PayPalService" /> class.
    /// </summary>
    /// <param name="currencySettings">Currency settings</param>
    /// <param name="checkoutAttributeParser">Checkout attribute parser</param>
    /// <param name="productService">Product service</param>
    /// <param name="currencyService">Currency service</param>
    /// <param name="customerService">Customer service</param>
    /// <param name="localizationService">Localization service</param>
    /// <param name="orderTotalCalculationService">Order total calculation service</param>
    /// <param name="paymentService">Payment service</param>
    /// <param name="priceCalculationService">Price calculation service</param>
    /// <param name="productAttributeParser">Product attribute parser</param>
    /// <param name="settingService">Setting service</param>
    /// <param name="countryService">Country service</param>
    /// <param name="stateProvinceService">State province service</param>
    /// <param name="addressService">Address service</param>
    /// <param name="genericAttributeService">Generic attribute service</param>
    /// <param name="shippingService">Shipping service</param>
    /// <param name="shoppingCartService">Shopping cart service</param>
    /// <param name="storeService">Store service</param>
    /// <param name="taxService">Tax service</param>
    /// <param name="workContext">Work context</param>
    /// <param name="shoppingCartSettings">Shopping cart settings</param>
    /// <param name="shippingSettings">Shipping settings</param>
    /// <param name="webHelper">Web helper</param>
    /// <param name="storeContext">Store context</param>
    /// <param name="paypalExpressCheckoutPaymentSettings">Paypal express checkout payment settings</param>
    public PayPalService(CurrencySettings currencySettings,
        IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
        IProductService productService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ILocalizationService localizationService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IOrderTotalCalculationPayPalService orderTotalCalculationPayPalService,
        IPaymentService paymentService,
        IPriceCalculationService priceCalculationService,
        IProductAttributeParser productAttributeParser,
        ISettingService settingService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        IAddressService addressService,
        IGenericAttributeService genericAttributeService,
        IShippingService shippingService,
        IShoppingCartService shoppingCartService,
        IStoreService storeService,
        ITaxService taxService,
        IWorkContext workContext,
        ShoppingCartSettings shoppingCartSettings,
        ShippingSettings shippingSettings,
        IWebHelper webHelper,
        IStoreContext storeContext,
        PayPalExpressCheckoutPaymentSettings paypalExpressCheckoutPaymentSettings, ZENDATRALogger zendatraLogger)
    {
        _currencySettings = currencySettings;
        _checkoutAttributeParser = checkoutAttributeParser;
        _productService = productService;
        _currencyService = currencyService;
        _customerService = customerService;
        _localizationService = localizationService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _orderTotalCalculationPayPalService = orderTotalCalculationPayPalService;
        _paymentService = paymentService;
        _priceCalculationService = priceCalculationService;
        _productAttributeParser = productAttributeParser;
        _settingService = settingService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _addressService = addressService;
        _genericAttributeService = genericAttributeService;
        _shippingService = shippingService;
        _shoppingCartService = shoppingCartService;
        _storeService = storeService;
        _taxService = taxService;
        _workContext = workContext;
        _shoppingCartSettings = shoppingCartSettings;
        _shippingSettings = shippingSettings;
        _webHelper = webHelper;
        _storeContext = storeContext;
        _showDebugInfo = paypalExpressCheckoutPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }



    #region Utilities

    private string Truncate(string value, int max = 100)
    {
        if (string.IsNullOrEmpty(value)) return value;
        value = value.Trim();
        if (value.Length > max) value = value.Substring(0, max);
        return value;
    }
    /// <summary>
    /// Handles the API exception.
    /// </summary>
    /// <param name="ex">The ex.</param>
    /// <param name="result">The result.</param>
    /// <returns></returns>
    private bool HandleApiException(PayPalApiException ex, PayPalPaymentResult result)
    {
        // PayPal specific error?
        if (ex.ErrorResponse != null)
        {
            result.AddError(
                $"PayPal Error: {ex.ErrorResponse.Message}. Debug ID: {ex.ErrorResponse.DebugId}");

            if (ex.ErrorResponse.Details != null)
                ex.ErrorResponse.Details.ForEach(d => result.AddError($"{d.Field} - {d.Issue}"));

            return true; // handled
        }
        return false;
    }

    private static decimal ParseMoney(string s)
    {
        if (!decimal.TryParse(s, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
            return 0m;
        return v;
    }
    private static bool ShippingOptionsEqual(ShippingOption a, ShippingOption b)
    {
        var n1 = (a.Name ?? "").Trim();
        var n2 = (b.Name ?? "").Trim();
        var c1 = (a.ShippingRateComputationMethodSystemName ?? "");
        var c2 = (b.ShippingRateComputationMethodSystemName ?? "");
        return n1.Equals(n2, StringComparison.InvariantCultureIgnoreCase) &&
               c1.Equals(c2, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Gets the start date of a recurring cycle
    /// </summary>
    /// <param name="period">Cycle period</param>
    /// <param name="length">Cycle length</param>
    /// <returns>Formatted start date</returns>
    protected string GetStartDate(RecurringProductCyclePeriod period, int length)
    {
        var startDate = DateTime.UtcNow;
        switch (period)
        {
            case RecurringProductCyclePeriod.Days:
                startDate = startDate.AddDays(length);
                break;
            case RecurringProductCyclePeriod.Weeks:
                startDate = startDate.AddDays(length * 7);
                break;
            case RecurringProductCyclePeriod.Months:
                startDate = startDate.AddMonths(length);
                break;
            case RecurringProductCyclePeriod.Years:
                startDate = startDate.AddYears(length);
                break;
        }
        return startDate.ToString("");
    }

    /// <summary>
    /// Gets the billing period name for a recurring cycle period
    /// </summary>
    /// <param name="period">Cycle period</param>
    /// <returns>Billing period name</returns>
    private static string GetBillingPeriod(RecurringProductCyclePeriod period)
    {
        switch (period)
        {
            case RecurringProductCyclePeriod.Days:
                return "";
            case RecurringProductCyclePeriod.Weeks:
                return "";
            case RecurringProductCyclePeriod.Months:
                return "";
            case RecurringProductCyclePeriod.Years:
                return "";
            default:
                return "";
        }
    }

    /// <summary>
    /// Get list of PayPal items
    /// </summary>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <param name="customer">Customer</param>
    /// <param name="storeId">Store id</param>
    /// <param name="currency">Currency</param>
    /// <param name="paypalPaymentSettings">PayPal payment settings</param>
    /// <returns>List of PayPal items</returns>
    protected async Task<List<PayPalItemInternal>> GetItemsAsync(IList<ShoppingCartItem> shoppingCart, Customer customer, int storeId, Currency currency, PayPalExpressCheckoutPaymentSettings paypalPaymentSettings)
    {
        //create list of items
        var items = new List<PayPalItemInternal>();

        if (!paypalPaymentSettings.IgnoreOrderItems)
        {
            //add shopping cart to list PayPal items
            items.AddRange(await CreateItemsAsync(shoppingCart));
            //add checkout attributes to list PayPal items
            items.AddRange(await CreateItemsForCheckoutAttributesAsync(customer, storeId));
            //add payment additional fee to list PayPal items
            var item = await CreateItemForPaymentAdditionalFeeAsync(shoppingCart, customer);
            if (item != null)
                items.Add(item);
            //add discount to list PayPal items - try to add discount with subtotal
            item = await CreateItemForSubtotalDiscountAsync(shoppingCart);
            if (item != null)
                items.Add(item);
            //otherwise add discount with order total
            items.AddRange(await CreateItemForTotalDiscountAsync(shoppingCart));

            //remove empty items
            items.RemoveAll(item => item == null);

            //convert all prices
            if (paypalPaymentSettings.SupportMultiCurrency)
                foreach (var payPalItem in items)
                    if (payPalItem != null && decimal.TryParse(payPalItem.Price, NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
                    {
                        price = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, currency);
                        payPalItem.Price = price.ToString("0.00", CultureInfo.InvariantCulture);
                        payPalItem.Currency = currency.CurrencyCode;
                    }
        }
        else
        {
            //if set IgnoreOrderItems the PayPal order will be created with one item
            var (total, _) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(shoppingCart);
            items.Insert(0, new PayPalItemInternal
            {
                Name = "Order",
                Price = total.ToString("0.00", CultureInfo.InvariantCulture),
                Quantity = "1",
                Currency = currency.CurrencyCode
            });
        }

        items.ForEach(item =>
        {
            item.Currency =currency.CurrencyCode;
            item.Price = PayPalExpressCheckoutDefaults.FormatMoney(ParseMoney(item.Price), currency.CurrencyCode);
        });

        return items;
    }
    /// <summary>
    /// Builds the pay pal items.
    /// </summary>
    /// <param name="items">The items.</param>
    /// <returns></returns>
    protected List<PayPalItemRequest> BuildPayPalItems(IEnumerable<PayPalItemInternal> items)
        => items.Select(i => new PayPalItemRequest
        {
            Name = Truncate(i.Name, 127),
            UnitAmount = new PayPalMoney { CurrencyCode = i.Currency, Value = i.Price },
            Quantity = i.Quantity,
            Sku = string.IsNullOrWhiteSpace(i.Sku) ? null : Truncate(i.Sku, 127)
        }).ToList();

    /// <summary>
    /// Format bill item for shopping cart items
    /// </summary>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <returns>List of PayPal items</returns>
    protected async Task<IEnumerable<PayPalItemInternal>> CreateItemsAsync(IEnumerable<ShoppingCartItem> shoppingCart)
    {
        return await shoppingCart.SelectAwait(async sci =>
        {
            var product = await _productService.GetProductByIdAsync(sci.ProductId);
            if (product == null)
                return null;

            var item = new PayPalItemInternal { Name = product.Name };

            if (!string.IsNullOrEmpty(sci.AttributesXml))
            {
                var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, sci.AttributesXml);
                item.Sku = combination != null && !string.IsNullOrEmpty(combination.Sku) ? combination.Sku : product.Sku;
            }
            else
                item.Sku = product.Sku;

            var unitPrice = (await _shoppingCartService.GetUnitPriceAsync(sci, true)).unitPrice;
            var customer = await _customerService.GetCustomerByIdAsync(sci.CustomerId);

            var priceInPrimaryStoreCurrency = (await _taxService.GetProductPriceAsync(product, unitPrice, false, customer)).price;

            item.Price = priceInPrimaryStoreCurrency.ToString("0.00", CultureInfo.InvariantCulture);
            item.Quantity = sci.Quantity.ToString();
            return item;
        }).ToListAsync();
    }

    /// <summary>
    /// Format bill item for shopping cart items
    /// </summary>
    /// <param name="customer">The customer</param>
    /// <param name="storeId">The store identifier</param>
    /// <returns>The list of PayPal items</returns>
    protected async Task<IEnumerable<PayPalItemInternal>> CreateItemsForCheckoutAttributesAsync(Customer customer, int storeId)
    {
        var attributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);

        var items = new List<PayPalItemInternal>();
        if (string.IsNullOrEmpty(attributesXml))
            return items;

        var pv = _checkoutAttributeParser.ParseAttributeValues(attributesXml);
        if (pv == null)
            return items;

        await foreach (var (attribute, values) in pv)
        {
            await foreach (var attributeValue in values)
            {
                //include price#
                var (priceInPrimaryStoreCurrency, _) = await _taxService.GetCheckoutAttributePriceAsync(attribute, attributeValue, false, customer);
                if (priceInPrimaryStoreCurrency == decimal.Zero)
                    continue;

                items.Add(new PayPalItemInternal
                {
                    Name = string.Format("{0} - {1}", attribute.Name, attributeValue.Name),
                    Price = priceInPrimaryStoreCurrency.ToString("0.00", CultureInfo.InvariantCulture),
                    Quantity = "1", //quantity cannot be specified for checkout attributes item
                });
            }
        }

        return items;
    }

    /// <summary>
    /// Format bill item for additional payment fee
    /// </summary>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <param name="customer">Customer</param>
    /// <returns>The PayPal item</returns>
    protected async Task<PayPalItemInternal> CreateItemForPaymentAdditionalFeeAsync(IList<ShoppingCartItem> shoppingCart, Customer customer)
    {
        var additionalHandlingFeeExclTax = await _paymentService.GetAdditionalHandlingFeeAsync(shoppingCart, PluginLog.SystemName);
        var paymentMethodAdditionalFee = (await _taxService.GetPaymentMethodAdditionalFeeAsync(additionalHandlingFeeExclTax, false, customer)).price;
        if (paymentMethodAdditionalFee <= decimal.Zero)
            return null;

        return new PayPalItemInternal
        {
            Name = string.Format("{0} additional handling fee", "PayPal"),
            Price = paymentMethodAdditionalFee.ToString("0.00", CultureInfo.InvariantCulture),
            Quantity = "1", //quantity cannot be specified for additional payment fee item
        };
    }

    /// <summary>
    /// Format bill item for shopping cart subtotal discount
    /// </summary>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <returns>The PayPal item</returns>
    protected async Task<PayPalItemInternal> CreateItemForSubtotalDiscountAsync(IList<ShoppingCartItem> shoppingCart)
    {
        //get the subtotal discount
        var discountAmount = await _orderTotalCalculationPayPalService.GetShoppingCartSubTotalDiscountAsync(shoppingCart, false);
        if (discountAmount <= decimal.Zero)
            return null;

        return new PayPalItemInternal
        {
            Name = "Sub total discount",
            Price = (-discountAmount).ToString("0.00", CultureInfo.InvariantCulture),
            Quantity = "1", //quantity cannot be specified for discount item
        };
    }

    /// <summary>
    /// Format bill item for shopping cart total discount
    /// </summary>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <returns>The PayPal item</returns>
    protected async Task<IList<PayPalItemInternal>> CreateItemForTotalDiscountAsync(IList<ShoppingCartItem> shoppingCart)
    {
        var result = new List<PayPalItemInternal>();
        var (_, discountAmount, _, appliedGiftCards, _, redeemedRewardPointsAmount) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCart, null, true);

        if (appliedGiftCards?.Any() ?? false)
            foreach (var appliedGiftCard in appliedGiftCards)
            {
                //we can't send gift cards in the bill item so we send it as a discount
                result.Add(new PayPalItemInternal
                {
                    Name = "Gift card",
                    Price = (-appliedGiftCard.AmountCanBeUsed).ToString("0.00", CultureInfo.InvariantCulture),
                    Quantity = "1",
                });
            }

        //get the total discount
        if (discountAmount > decimal.Zero)
            result.Add(new PayPalItemInternal
            {
                Name = "Total discount",
                Price = (-discountAmount).ToString("0.00", CultureInfo.InvariantCulture),
                Quantity = "1" // quantity cannot be specified for discount item
            });

        if (redeemedRewardPointsAmount > decimal.Zero)
        {
            //we can't send reward points in the bill item so we send it as a discount
            result.Add(new PayPalItemInternal
            {
                Name = "Reward points",
                Price = (-redeemedRewardPointsAmount).ToString("0.00", CultureInfo.InvariantCulture),
                Quantity = "1"
            });
        }

        return result;
    }
    #endregion
}

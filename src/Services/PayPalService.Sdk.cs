/*
 * Connects nopCommerce checkout to the PayPal REST SDK. It builds payment, billing-plan and
 * agreement requests from the customer's cart, sends them through blocking SDK calls, and maps
 * PayPal's replies back into payment results with statuses, totals, addresses and errors. The
 * one-off flow creates a payment and returns an approval URL and payment id. That id and a payer
 * id are then executed, and in that step the item list and amounts are rebuilt from the current
 * cart. The recurring flow creates and activates a plan and creates an agreement whose token is
 * later executed. A missing customer, store or cart throws before any SDK call. PayPal exceptions
 * become errors on the returned result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using PayPal;
using PayPal.Api;
using Address = Nop.Core.Domain.Common.Address;
using Currency = Nop.Core.Domain.Directory.Currency;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

/// <summary>
/// Represents PayPal service
/// </summary>
public class PayPalService : IPayPalService
{
    #region Fields

    private readonly CurrencySettings _currencySettings;
    private readonly ICheckoutAttributeParser _checkoutAttributeParser;
    private readonly IProductService _productService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    /// <summary>
    /// This plugin-specific total service supplies the all-in cart total and the sub-total
    /// discount. The standard order total service supplies shipping, tax, gift cards and
    /// order-level discounts.
    /// </summary>
    private readonly IOrderTotalCalculationPayPalService _orderTotalCalculationPayPalService;
    private readonly IPaymentService _paymentService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly ISettingService _settingService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IAddressService _addressService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IStoreService _storeService;
    private readonly ITaxService _taxService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Copied once from the settings instance given to the constructor. The payment methods later
    /// load per-store settings but never update this flag.
    /// </summary>
    private bool _showDebugInfo;
    /// <summary>
    /// The logger is built with the same flag, so its own behaviour follows the constructor-time
    /// setting.
    /// </summary>
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public PayPalService(CurrencySettings currencySettings,
        ICheckoutAttributeParser checkoutAttributeParser,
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
        IShoppingCartService shoppingCartService,
        IStoreService storeService,
        ITaxService taxService,
        IWorkContext workContext,
        ShoppingCartSettings shoppingCartSettings,
        ShippingSettings shippingSettings,
        IWebHelper webHelper,
        IStoreContext storeContext,
            PayPalExpressCheckoutPaymentSettings paypalExpressCheckoutPaymentSettings)
    {
        // Every dependency is stored exactly as given. Only the debug flag and the logger are
        // derived here.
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
        _shoppingCartService = shoppingCartService;
        _storeService = storeService;
        _taxService = taxService;
        _workContext = workContext;
        _shoppingCartSettings = shoppingCartSettings;
        _shippingSettings = shippingSettings;
        _webHelper = webHelper;
        _storeContext = storeContext;
        _showDebugInfo = paypalExpressCheckoutPaymentSettings.showDebugInfo;
        _zendatraLogger = new ZENDATRALogger(_showDebugInfo);
    }

    #endregion

    /// <summary>
    /// Writes only when debug output is on and a logger exists. Callers may therefore call it
    /// without checking the flag themselves, as the generic catch blocks do.
    /// </summary>
    private async Task DebugLogMessage(string message)
    {
        if (_showDebugInfo && _zendatraLogger is not null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Encodes the text to UTF-8 bytes and decodes it back. Ordinary text comes back unchanged. An
    /// unpaired surrogate, such as half of a pair split by a substring, comes back as the
    /// replacement character. Null, empty or whitespace-only input is returned as it is.
    /// </summary>
    private string ToUtf8(string originalString)
    {
        if (string.IsNullOrWhiteSpace(originalString))
            return originalString;

        var unicodeBytes = Encoding.UTF8.GetBytes(originalString);
        return Encoding.UTF8.GetString(unicodeBytes);
    }

    /// <summary>
    /// Trims first and then cuts to at most length UTF-16 characters, so the cut can leave a
    /// trailing space. For example, "  Main Street " with length 5 trims to "Main Street" and then
    /// cuts to "Main ". Null or empty input is returned unchanged and skips the UTF-8 pass.
    /// </summary>
    private string StringLength(string msg, int length = 100)
    {
        if (string.IsNullOrEmpty(msg))
            return msg;

        msg = msg.Trim();
        if (msg.Length > length)
            msg = msg.Substring(0, length);

        return ToUtf8(msg);
    }

    /// <summary>
    /// Ensures that a phone number is valid by removing unnecessary characters in the middle
    /// </summary>
    /// <param name="phoneNumber">The phone number</param>
    private async Task<string> EnsureMaximumPhoneNumberLenghtAsync(string phoneNumber)
    {
        // Stays null when the input is blank or the regex constructor throws, so callers may get
        // null back.
        string strVal = null;

        if (string.IsNullOrWhiteSpace(phoneNumber))
            return strVal;


        try
        {
            // Keeps only '+' and the digits 0–9. For example, "+1 (555) 010-2000" becomes
            // "+15550102000". No length limit is applied after the replace.
            var regex = new Regex(@"[^\+0-9]");
            strVal = regex.Replace(phoneNumber, "");
        }
        catch (ArgumentException ex)
        {
            // Only an ArgumentException from building or running the regex is caught. It is logged
            // when debug output is on, and the method returns null.
            await DebugLogMessage($"There was an error in the phone regex! {ex.Message}");
        }

        return strVal;
    }

    /// <summary>
    /// Returns the two-letter ISO code of the address's country. A null CountryId is looked up as
    /// 0. When the address is null or its country isn't found, the country of the configured
    /// shipping origin address is used. Null is returned only when that origin is unset (id 0 or
    /// less), missing, or has no known country.
    /// </summary>
    private async Task<string> GetCountryCodeAsync(Address address)
    {
        if (address != null)
        {
            var country = await _countryService.GetCountryByIdAsync(address.CountryId.GetValueOrDefault());
            if (country != null)
                return country.TwoLetterIsoCode;
        }

        if (_shippingSettings.ShippingOriginAddressId <= 0) return null;

        var originAddress = await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId);
        if (originAddress == null) return null;

        var originCountry = await _countryService.GetCountryByIdAsync(originAddress.CountryId.GetValueOrDefault());
        return originCountry?.TwoLetterIsoCode;
    }

    /// <summary>
    /// Returns null unless the address has a non-zero state id, a country that can be loaded and a
    /// state that can be loaded. The country is only checked for existence. The state's
    /// abbreviation is preferred, and its full name is used when the abbreviation is blank.
    /// </summary>
    private async Task<string> GetStateNameAsync(Address address)
    {
        if (address == null || address.StateProvinceId == null || address.StateProvinceId == 0) return null;

        var country = await _countryService.GetCountryByIdAsync(address.CountryId.GetValueOrDefault());
        if (country == null) return null;

        var stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.GetValueOrDefault());
        if (stateProvince == null) return null;

        return !string.IsNullOrWhiteSpace(stateProvince.Abbreviation) ? stateProvince.Abbreviation : stateProvince.Name;
    }

    #region Utilities

    /// <summary>
    /// Calculate next recurring date time from now
    /// </summary>
    /// <param name="period">RecurringProductCyclePeriod</param>
    /// <param name="length">The length</param>
    /// <returns>Date time string in ISO8601 format</returns>
    protected string GetStartDate(RecurringProductCyclePeriod period, int length)
    {
        // Starts from the current UTC time and moves forward one billing cycle. Weeks count as
        // length × 7 days, so 2 weeks add 14 days. Any period value without a case leaves the time
        // at now. The "K" specifier on a UTC value produces a trailing "Z".
        var now = DateTime.UtcNow;
        switch (period)
        {
            case RecurringProductCyclePeriod.Days:
                now = now.AddDays(length);
                break;
            case RecurringProductCyclePeriod.Weeks:
                now = now.AddDays(length * 7);
                break;
            case RecurringProductCyclePeriod.Months:
                now = now.AddMonths(length);
                break;
            case RecurringProductCyclePeriod.Years:
                now = now.AddYears(length);
                break;
        }

        return $"{now:yyyy-MM-ddTHH:mm:ss.ffffffK}";
    }

    /// <summary>
    /// Gets list of items using for the payment process
    /// </summary>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <param name="customer">An customer</param>
    /// <param name="storeId">The store identifier</param>
    /// <param name="currency">Set null when current currency is primary store currency</param>
    /// <returns>List of items</returns>
    protected async Task<List<Item>> GetItemsAsync(IList<ShoppingCartItem> shoppingCart, Customer customer, int storeId,
        Currency currency, PayPalExpressCheckoutPaymentSettings paypalPaymentSettings)
    {
        // Builds the PayPal line items. In detailed mode these are product lines, priced checkout
        // attributes, the payment fee and discounts. In ignore mode there is one "Cart" line for
        // the whole total. Prices are formatted with two decimals and an invariant culture,
        // because PayPal expects a dot as the decimal separator.
        var items = new List<Item>();

        if (!paypalPaymentSettings.IgnoreOrderItems)
        {
            // The order of AddRange and Add calls decides the order of lines PayPal shows:
            // products, then attributes, then the fee, then the sub-total discount, then gift
            // cards, order discount and reward points.
            items.AddRange(await CreateItemsAsync(shoppingCart));
            items.AddRange(await CreateItemsForCheckoutAttributesAsync(customer, storeId));
            items.Add(await CreateItemForPaymentAdditionalFeeAsync(shoppingCart, customer));
            items.Add(await CreateItemForSubtotalDiscountAsync(shoppingCart));
            items.AddRange(await CreateItemForTotalDiscountAsync(shoppingCart));

            // The fee and sub-total discount builders return null for a zero or negative amount,
            // and product lines are null for a missing product. Removing nulls here keeps them out
            // of both the conversion loop and the sub-total sum.
            items.RemoveAll(item => item == null);

            // Item prices are computed in the primary store currency. Each parsed price is
            // converted to the target currency and re-formatted, and lines that fail to parse keep
            // their original text.
            if (paypalPaymentSettings.SupportMultiCurrency)
            {
                foreach (var item in items)
                {
                    if (item is null || !decimal.TryParse(item.price, NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
                        continue;

                    price = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, currency);

                    item.price = price.ToString("0.00", CultureInfo.InvariantCulture);
                    item.currency = currency.CurrencyCode;
                }
            }
        }
        else
        {
            // The cart total is formatted exactly as the PayPal total service returns it. This
            // branch applies no currency conversion.
            var cartTotal = (await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(shoppingCart)).shoppingCartTotal;
            items.Insert(0, new Item
            {
                name = "Cart",
                price = cartTotal.ToString("0.00", CultureInfo.InvariantCulture),
                quantity = "1",
                currency = currency.CurrencyCode
            });
        }

        // Stamps the target currency on every line, including lines built without one. This
        // overwrites codes from either branch, so currency must be non-null here.
        items.ForEach(item => item.currency = currency.CurrencyCode);

        return items;
    }

    /// <summary>
    /// Builds one line per cart item, or null when the product can't be loaded. The SKU of the
    /// attribute combination is used only when the item has attributes XML, a matching combination
    /// exists and that combination's SKU is non-empty; otherwise the product SKU is used.
    /// </summary>
    protected async Task<IEnumerable<Item>> CreateItemsAsync(IEnumerable<ShoppingCartItem> shoppingCart)
    {
        return await shoppingCart
            .SelectAwait(async sci =>
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                if (product == null)
                    return null;

                var item = new Item
                {
                    name = product.Name,
                    sku = !string.IsNullOrEmpty(sci.AttributesXml) &&
                          await _productAttributeParser.FindProductAttributeCombinationAsync(product,
                              sci.AttributesXml) is ProductAttributeCombination combination
                          && !string.IsNullOrEmpty(combination.Sku)
                        ? combination.Sku
                        : product.Sku
                };

                // The unit price includes discounts. The tax service is then asked for the price
                // without tax, because tax goes to PayPal separately in the amount details. The
                // customer is loaded from each cart item's CustomerId, not passed in.
                var unitPrice = (await _shoppingCartService.GetUnitPriceAsync(sci, true)).unitPrice;

                var customer = await _customerService.GetCustomerByIdAsync(sci.CustomerId);
                var (price, _) = await _taxService.GetProductPriceAsync(product, unitPrice, false, customer);

                item.price = price.ToString("0.00", CultureInfo.InvariantCulture);
                item.quantity = sci.Quantity.ToString();

                return item;
            })
            .ToListAsync();
    }

    /// <summary>
    /// Reads the checkout attributes the customer selected for this store, stored as XML in a
    /// generic attribute. When none are stored, it returns an empty list.
    /// </summary>
    protected async Task<IEnumerable<Item>> CreateItemsForCheckoutAttributesAsync(Customer customer, int storeId)
    {
        //load selected checkout attributes
        var attributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer,
            NopCustomerDefaults.CheckoutAttributes, storeId);

        var items = new List<Item>();
        if (string.IsNullOrEmpty(attributesXml))
            return items;

        var attributes = _checkoutAttributeParser.ParseCheckoutAttributeValues(attributesXml);
        await foreach (var (attribute, values) in attributes)
        {
            await foreach (var attributeValue in values)
            {
                // Each selected value becomes its own line named "Attribute - Value" with quantity
                // 1, priced without tax. Values priced at zero are skipped, while negative prices
                // are kept as lines.
                var (price, _) =
                    await _taxService.GetCheckoutAttributePriceAsync(attribute, attributeValue, false, customer);
                if (price == decimal.Zero)
                    continue;

                items.Add(new Item
                {
                    name = $"{attribute.Name} - {attributeValue.Name}",
                    price = price.ToString("0.00", CultureInfo.InvariantCulture),
                    quantity = "1"
                });
            }
        }

        return items;
    }

    protected async Task<Item> CreateItemForPaymentAdditionalFeeAsync(IList<ShoppingCartItem> shoppingCart,
        Customer customer)
    {
        // The fee is looked up for this plugin's system name and converted to a price without tax.
        // A zero or negative fee returns null, so it adds no line.
        var paymentAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(shoppingCart, PluginLog.SystemName);
        var (paymentAdditionalFeeWithTaxBase, _) =
            await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentAdditionalFee, false, customer);

        if (paymentAdditionalFeeWithTaxBase <= decimal.Zero)
            return null;

        return new Item
        {
            name = $"{PluginLog.FriendlyName} additional fee",
            price = paymentAdditionalFeeWithTaxBase.ToString("0.00", CultureInfo.InvariantCulture),
            quantity = "1"
        };
    }

    protected async Task<Item> CreateItemForSubtotalDiscountAsync(IList<ShoppingCartItem> shoppingCart)
    {
        // A positive sub-total discount is sent as a negative line. For example, a discount of 5
        // becomes "-5.00". Zero or negative returns null.
        var discountAmount = await _orderTotalCalculationPayPalService.GetShoppingCartSubTotalDiscountAsync(shoppingCart, false);
        if (discountAmount <= decimal.Zero)
            return null;

        return new Item
        {
            name = "Discount (Sub-Total)",
            price = (-discountAmount).ToString("0.00", CultureInfo.InvariantCulture),
            quantity = "1"
        };
    }

    protected async Task<IList<Item>> CreateItemForTotalDiscountAsync(IList<ShoppingCartItem> shoppingCart)
    {
        var result = new List<Item>();

        // Only the order discount, the applied gift cards and the last tuple element are used
        // here; the cart total itself is discarded.
        var (_, orderTotalDiscountAmount, _, appliedGiftCards, _, redeemedRewardPoints) =
            await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCart);

        if (appliedGiftCards != null && appliedGiftCards.Any())
        {
            // Each gift card gets its own negative line for the amount that can be used from it.
            // Two cards of 10 and 15 give "-10.00" and "-15.00".
            foreach (var appliedGiftCard in appliedGiftCards)
            {
                result.Add(new Item
                {
                    name = "Gift card",
                    price = (-appliedGiftCard.AmountCanBeUsed).ToString("0.00", CultureInfo.InvariantCulture),
                    quantity = "1"
                });
            }
        }

        if (orderTotalDiscountAmount > decimal.Zero)
        {
            result.Add(new Item
            {
                name = "Discount (Order Total)",
                price = (-orderTotalDiscountAmount).ToString("0.00", CultureInfo.InvariantCulture),
                quantity = "1"
            });
        }

        // The last tuple element is sent as a negative money amount only when it is positive.
        if (redeemedRewardPoints > decimal.Zero)
        {
            result.Add(new Item
            {
                name = "Reward Points",
                price = (-redeemedRewardPoints).ToString("0.00", CultureInfo.InvariantCulture),
                quantity = "1"
            });
        }

        return result;
    }

    /// <summary>
    /// Gets PayPal Express checkout amount details
    /// </summary>
    /// <param name="paymentRequest">Paypal payment request</param>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <param name="items">Items</param>
    /// <param name="currency">Set null when current currency is primary store currency</param>
    protected async Task<Details> GetAmountDetailsAsync(Customer customer, PayPalPaymentRequest paymentRequest, IList<ShoppingCartItem> shoppingCart,
        IList<Item> items, Currency currency, bool supportMultiCurrency)
    {
        // Shipping is taken without tax, and a null shipping total counts as 0. Both totals are in
        // the primary store currency at this point.
        var shippingTotal = (await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(shoppingCart, false)).shippingTotal ?? 0;

        var taxTotal = (await _orderTotalCalculationService.GetTaxTotalAsync(shoppingCart, true)).taxTotal;

        if (_showDebugInfo)
            await DebugLogMessage($"Order total: {paymentRequest.OrderTotal}, tax total: {taxTotal}, shipping total: {shippingTotal}");

        // Rounding happens before the conversion and again after it, so the details always carry
        // two decimals in the target currency.
        shippingTotal = Math.Round(shippingTotal, 2);
        taxTotal = Math.Round(taxTotal, 2);
        if (supportMultiCurrency)
        {
            shippingTotal = Math.Round(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shippingTotal, currency), 2);
            taxTotal = Math.Round(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(taxTotal, currency), 2);
        }

        var tmpPrice = default(decimal);
        var tmpQuantity = 0;
        // Re-adds the already-converted item lines as price × quantity. A line whose price or
        // quantity fails to parse counts as zero. For example, "10.00"×2 plus "-1.50"×1 gives
        // 18.50.
        var subTotal = items.Sum(item =>
            !decimal.TryParse(item.price, NumberStyles.Any, CultureInfo.InvariantCulture, out tmpPrice) ||
            !int.TryParse(item.quantity, NumberStyles.Any, CultureInfo.InvariantCulture,
                out tmpQuantity)
                ? decimal.Zero
                : tmpPrice * tmpQuantity
        );
        subTotal = Math.Round(subTotal, 2);

        // Overwrites the request's OrderTotal. Callers read it right after this call, so the total
        // sent to PayPal always equals shipping + subtotal + tax. For example, 5.00 + 18.50 + 1.48
        // gives 24.98. Skipping this call would send whatever total the request held before.
        paymentRequest.OrderTotal = shippingTotal + subTotal + taxTotal;

        if (_showDebugInfo)
            await DebugLogMessage($"Details -> (Order total: {paymentRequest.OrderTotal}, tax total: {taxTotal}, shipping total: {shippingTotal}, sub total: {subTotal}, currenct : {currency.CurrencyCode})");

        // Every part is formatted with two decimals and an invariant culture, to match the total
        // string the callers build.
        var amountDetails = new Details
        {
            tax = taxTotal.ToString("0.00", CultureInfo.InvariantCulture),
            //shipping total
            shipping = shippingTotal.ToString("0.00", CultureInfo.InvariantCulture),
            subtotal = subTotal.ToString("0.00", CultureInfo.InvariantCulture)
        };

        return amountDetails;
    }

    #endregion

    #region Payment gateway methods

    /// <summary>
    /// Gets a payment status
    /// </summary>
    /// <param name="state">PayPal state</param>
    /// <returns>PaymentStatus</returns>
    public virtual PaymentStatus GetPaymentStatus(string state)
    {
        // Null becomes empty, and matching ignores case through ToLowerInvariant. "completed" and
        // "captured" map to Paid, and "voided" and "expired" map to Voided. Anything unrecognised,
        // including empty, falls back to Pending. For example, "COMPLETED" gives Paid.
        state ??= string.Empty;
        var returnResult = PaymentStatus.Pending;

        switch (state.ToLowerInvariant())
        {
            case "pending":
                returnResult = PaymentStatus.Pending;
                break;
            case "authorized":
                returnResult = PaymentStatus.Authorized;
                break;
            case "completed":
            case "captured":
                returnResult = PaymentStatus.Paid;
                break;
            case "partially_refunded":
                returnResult = PaymentStatus.PartiallyRefunded;
                break;
            case "refunded":
                returnResult = PaymentStatus.Refunded;
                break;
            case "voided":
            case "expired":
                returnResult = PaymentStatus.Voided;
                break;
            default:
                returnResult = PaymentStatus.Pending;
                break;
        }

        return returnResult;
    }

    /// <summary>
    /// Creates a payment
    /// </summary>
    /// <param name="processPaymentRequest">Paypal payment request</param>
    public async Task<PayPalPaymentResult> CreatePaymentAsync(PayPalPaymentRequest processPaymentRequest)
    {
        // The request's OrderGuid is kept and later sent as the invoice number, which the execute
        // and get methods parse back.
        var result = new PayPalPaymentResult { OrderGuid = processPaymentRequest.OrderGuid };

        //Get checking required objects
        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        // These checks throw before the try block, so the caller receives an exception rather than
        // a result error.
        if (customer == null)
            throw new Exception("Customer cannot be loaded");

        var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId) ??
                    throw new Exception("Store cannot be loaded");

        // The primary store currency is the default. With multi-currency support it is replaced by
        // the customer's working currency.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        //get cart items
        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer,
            ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        if (!shoppingCart.Any())
            throw new Exception("Cart is empty");

        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(processPaymentRequest.StoreId);
        if (paypalPaymentSettings.SupportMultiCurrency)
        {
            currency = await _workContext.GetWorkingCurrencyAsync();
        }
        try
        {
            //filling card information
            var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

            if (_showDebugInfo)
                await DebugLogMessage("Getting details");

            // Items must be built before the amount details, because GetAmountDetailsAsync sums
            // these items and sets the request total.
            var items = await GetItemsAsync(shoppingCart, customer, processPaymentRequest.StoreId, currency, paypalPaymentSettings);
            var amountDetails = await GetAmountDetailsAsync(customer, processPaymentRequest, shoppingCart, items, currency, paypalPaymentSettings.SupportMultiCurrency);

            // GetAmountDetailsAsync has just assigned OrderTotal, so reading Value does not throw
            // here.
            result.OrderTotal = processPaymentRequest.OrderTotal.Value;

            if (_showDebugInfo)
                await DebugLogMessage("After Amount Details");

            // An id of 0 is looked up when the customer has no saved address; the code below
            // allows either address to be null.
            var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);
            var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

            // When nothing in the cart needs shipping, the billing address is used for the
            // shipping fields as well.
            if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(shoppingCart))
                shippingAddress = billingAddress;

            if (_showDebugInfo)
                await DebugLogMessage("After Getting Associated Addresses");

            // A billing address whose country can't be resolved, even through the shipping-origin
            // fallback, is swapped for the shipping address, but only when one exists.
            if (billingAddress != null)
            {
                if (string.IsNullOrWhiteSpace(await GetCountryCodeAsync(billingAddress)))
                {
                    if (shippingAddress != null)
                    {
                        billingAddress = shippingAddress;
                    }
                }
            }

            if (_showDebugInfo)
                await DebugLogMessage("After adjusting Billing Address logic");

            string email = null;
            string first_name = null;
            string last_name = null;

            if (billingAddress != null)
            {
                email = billingAddress.Email;
                first_name = billingAddress.FirstName;
                last_name = billingAddress.LastName;
            }

            if (_showDebugInfo)
                await DebugLogMessage("After filling up email, first_name, last_name.");

            // Each of email, first name and last name falls back to the shipping address on its
            // own. For example, a billing address with an email but no last name takes only the
            // last name from shipping.
            if (string.IsNullOrWhiteSpace(email))
                email = shippingAddress?.Email;

            if (string.IsNullOrWhiteSpace(first_name))
                first_name = shippingAddress?.FirstName;

            if (string.IsNullOrWhiteSpace(last_name))
                last_name = shippingAddress?.LastName;

            if (_showDebugInfo)
                await DebugLogMessage("After filling up shippingAddress -> email, first_name, last_name.");

            //item list
            var itemList = new ItemList
            {
                //a list of items in the current shopping cart
                items = items
            };

            //if shipping address isn't null, then add item list shipping address
            itemList.shipping_address = shippingAddress != null && processPaymentRequest.UseNopShippingAddress
                ? new ShippingAddress
                {
                    country_code = await GetCountryCodeAsync(shippingAddress),
                    state = await GetStateNameAsync(shippingAddress),
                    city = StringLength(shippingAddress.City, 100),
                    line1 = StringLength(shippingAddress.Address1, 100),
                    line2 = StringLength(shippingAddress.Address2, 100),
                    phone = await EnsureMaximumPhoneNumberLenghtAsync(shippingAddress.PhoneNumber),
                    //A valid USPS ZIP code of 5 or 9 digits (or the international equivalent) is required if the payment or shipping address is in the United States
                    postal_code = (shippingAddress.ZipPostalCode ?? "").Trim(),
                    recipient_name = StringLength(string.Format("{0} {1}", shippingAddress.FirstName, shippingAddress.LastName), 100)
                }
                : null;

            // The billing address is attached only with UseNopBillingAddress. Names are cut to 100
            // characters, and the email is sent as resolved above.
            var payer = new Payer
            {
                payment_method = "paypal",
                payer_info = new PayerInfo
                {
                    billing_address = billingAddress != null &&
                                      processPaymentRequest.UseNopBillingAddress
                        ? new PayPal.Api.Address
                        {
                            country_code = await GetCountryCodeAsync(billingAddress),
                            state = await GetStateNameAsync(billingAddress),
                            city = billingAddress.City,
                            line1 = StringLength(billingAddress.Address1, 100),
                            line2 = StringLength(billingAddress.Address2, 100),
                            phone = await EnsureMaximumPhoneNumberLenghtAsync(billingAddress.PhoneNumber),
                            postal_code = (billingAddress.ZipPostalCode ?? "").Trim()
                        }
                        : null,

                    //end users email address
                    email = email,

                    first_name = StringLength(first_name, 100),
                    last_name = StringLength(last_name, 100)
                }
            };

            if (_showDebugInfo)
                await DebugLogMessage("After item list");

            //create payment
            var payment = new Payment
            {
                intent = paypalPaymentSettings.TransactMode == TransactMode.Authorize
                    ? "authorize"
                    : "sale",
                payer = payer,
                transactions = new List<Transaction>
                {
                    new()
                    {
                        description = !string.IsNullOrWhiteSpace(paypalPaymentSettings.DescriptionTransaction)
                            ? paypalPaymentSettings.DescriptionTransaction
                            : "Transaction",
                        invoice_number = result.OrderGuid.ToString(),
                        amount = new Amount
                        {
                            currency = currency?.CurrencyCode,
                            total = result.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture),
                            details = amountDetails
                        },
                        item_list = itemList
                    }
                },
                redirect_urls = new RedirectUrls
                {
                    cancel_url = $"{_webHelper.GetStoreLocation(store.SslEnabled)}{PayPalExpressCheckoutPaymentDefaults.CancelUrl}",
                    return_url = $"{_webHelper.GetStoreLocation(store.SslEnabled)}{PayPalExpressCheckoutPaymentDefaults.ReturnUrl}"
                }
            };

            if (_showDebugInfo)
                await DebugLogMessage($"Call to my payment.Create() -> {payment.ConvertToJson()}");

            // A blocking SDK call; an SDK failure ends up in the catch blocks below.
            var resultPayment = payment.Create(apiContext);

            if (_showDebugInfo)
                await DebugLogMessage($"result Payment = {resultPayment.ConvertToJson()}");

            // The payment id is stored as TransactionId. ExecutePaymentAsync uses it later as the
            // id of the payment it executes.
            result.ApprovalUrl = resultPayment.GetApprovalUrl();
            result.TransactionId = resultPayment.id;

            if (_showDebugInfo)
                await DebugLogMessage($"result.ApprovalUrl = {result.ApprovalUrl}, result.TransactionId = {result.TransactionId}");
        }
        catch (PayPalException exc)
        {
            // A ConnectionException carries the HTTP response body. It is parsed as a PayPal
            // error: first "message (error code: name)", then one "field issue" entry for each
            // detail.
            if (exc is ConnectionException)
            {
                if (_showDebugInfo)
                    await DebugLogMessage($"There was an error in the purchase! {(exc.InnerException != null ? exc.InnerException.Message : exc.Message)}, Error info: {(exc as ConnectionException).Response}");

                //get detailed error info
                var error = JsonFormatter.ConvertFromJson<Error>((exc as ConnectionException).Response);
                if (error != null)
                {
                    result.AddError(string.Format("{0} (error code: {1})", error.message, error.name));

                    if (error.details != null)
                        error.details.ForEach(x => result.AddError(string.Format("{0} {1}", x.field, x.issue)));
                }
            }

            // Adds the inner exception's message, or the exception's own when there is no inner
            // one, only while result.Success is still true after parsing.
            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);

            if (_showDebugInfo)
            {
                var sb = new StringBuilder();
                sb.AppendLine("There was an error:");

                foreach (var err in result.Errors)
                {
                    sb.AppendLine($"    Error -> {err}");
                }

                await DebugLogMessage(sb.ToString());
            }
        }
        catch (Exception exc)
        {
            // Any other failure inside the try, such as a failed lookup, becomes a single error
            // holding the exception message.
            if (_showDebugInfo)
                await DebugLogMessage($"There was an error in the creation of the order! {exc.Message}");

            result.AddError(exc.Message);
        }

        return result;
    }
    /// <summary>
    /// Process a payment
    /// </summary>
    /// <param name="processPaymentRequest"></param>
    public async Task<PayPalPaymentResult> ExecutePaymentAsync(PayPalPaymentRequest processPaymentRequest)
    {
        // OrderGuid is not copied from the request here. It is filled later from the invoice
        // number PayPal returns.
        var result = new PayPalPaymentResult();

        // Both ids must be present. Missing ids throw before any lookup.
        if (string.IsNullOrWhiteSpace(processPaymentRequest.TransactionId))
            throw new Exception("TransactionId is not set");

        if (string.IsNullOrWhiteSpace(processPaymentRequest.PayerId))
            throw new Exception("PayerId is not set");

        //Get checking required objects
        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        if (customer == null)
            throw new Exception("Customer cannot be loaded");

        if (await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId) is null)
            throw new Exception("Store cannot be loaded");

        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        //get cart items
        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer,
            ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        if (!shoppingCart.Any())
            throw new Exception("Cart is empty");

        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(processPaymentRequest.StoreId);
        if (paypalPaymentSettings.SupportMultiCurrency)
        {
            currency = await _workContext.GetWorkingCurrencyAsync();
        }
        try
        {
            //filling card information
            var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

            var paymentExecution = new PaymentExecution { payer_id = processPaymentRequest.PayerId };
            // Items and amounts are rebuilt from the current cart, so if the cart changed after
            // CreatePaymentAsync, the amounts sent now follow the new cart.
            var items = await GetItemsAsync(shoppingCart, customer, processPaymentRequest.StoreId, currency, paypalPaymentSettings);
            var amountDetails = await GetAmountDetailsAsync(customer, processPaymentRequest, shoppingCart, items, currency, paypalPaymentSettings.SupportMultiCurrency);


            result.OrderTotal = processPaymentRequest.OrderTotal.Value;

            //item list
            var itemList = new ItemList { items = items };

            var amount = new Amount
            {
                currency = currency?.CurrencyCode,
                total = result.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture),
                details = amountDetails
            };
            var transactions = new List<Transaction> { new() { amount = amount, item_list = itemList } };
            // Only the id is needed to address the created payment; the execution object carries
            // the payer id and transactions.
            var paymentInit = new Payment { id = processPaymentRequest.TransactionId };
            paymentExecution.transactions = transactions;

            if (_showDebugInfo)
                await DebugLogMessage($"my paymentInit = {paymentInit.ConvertToJson()}");

            var payment = paymentInit.Execute(apiContext, paymentExecution);

            if (_showDebugInfo)
                await DebugLogMessage($"my payment = {payment.ConvertToJson()}");

            // Totals start at zero and keep that value unless PayPal returns an amount that
            // parses. A missing payer or payer_info throws here and is caught by the generic
            // catch.
            result.OrderTotal = decimal.Zero;
            result.OrderSubTotal = decimal.Zero;
            result.Email = payment.payer.payer_info.email; //supposedly same as billing

            // Only the first transaction and its first related resource are read.
            if (payment.transactions[0].related_resources.Any()
                && payment.transactions[0].related_resources[0] != null)
            {
                Amount amnt = null;

                switch (paypalPaymentSettings.TransactMode)
                {
                    case TransactMode.Authorize:
                        var authorization = payment.transactions[0].related_resources[0].authorization;

                        if (authorization != null)
                        {
                            // When fmf_details has a filter id, the result text becomes
                            // "Pending.{type}: {name}. {description}.". The authorization is
                            // fetched again so the status reflects its current state, not the one
                            // in this response.
                            if (authorization.fmf_details != null && !string.IsNullOrEmpty(authorization.fmf_details.filter_id))
                            {
                                result.AuthorizationTransactionResult = string.Format("Pending.{0}: {1}. {2}.", authorization.fmf_details.filter_type, authorization.fmf_details.name, authorization.fmf_details.description);
                                result.NewPaymentStatus = GetPaymentStatus(Authorization.Get(apiContext, authorization.id).state);
                            }
                            else
                            {
                                result.AuthorizationTransactionResult = authorization.state;
                                result.NewPaymentStatus = GetPaymentStatus(authorization.state);
                            }

                            result.AuthorizationTransactionId = authorization.id;
                            amnt = authorization.amount;
                        }
                        break;
                    default:
                        var sale = payment.transactions[0].related_resources[0].sale;
                        if (sale != null)
                        {
                            if (sale.fmf_details != null && !string.IsNullOrEmpty(sale.fmf_details.filter_id))
                            {
                                result.CaptureTransactionResult = string.Format("Pending.{0}: {1}. {2}.",
                                    sale.fmf_details.filter_type, sale.fmf_details.name, sale.fmf_details.description);
                                // Same handling for sales: a filtered sale is fetched again for
                                // its current state, and otherwise the returned state maps through
                                // GetPaymentStatus.
                                result.NewPaymentStatus = GetPaymentStatus(Sale.Get(apiContext, sale.id).state);
                            }
                            else
                            {
                                result.CaptureTransactionResult = sale.state;
                                result.NewPaymentStatus = GetPaymentStatus(sale.state);
                            }

                            result.CaptureTransactionId = sale.id;
                            // The AVS code comes from the processor response, or is empty when
                            // there is none.
                            result.AvsResult = sale.processor_response != null ? sale.processor_response.avs_code : string.Empty;
                            amnt = sale.amount;
                        }

                        break;
                }

                // Totals come from the authorization or sale PayPal returned, not from the
                // request. A total that fails to parse stays at zero.
                if (amnt != null)
                {
                    if (decimal.TryParse(amnt.total, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderTotal))
                        result.OrderTotal = orderTotal;

                    if (amnt.details != null && decimal.TryParse(amnt.details.subtotal, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderSubTotal))
                        result.OrderSubTotal = orderSubTotal;
                }

                //order identifier
                if (!string.IsNullOrWhiteSpace(payment.transactions[0].invoice_number) && Guid.TryParse(payment.transactions[0].invoice_number, out var orderidentifier))
                    result.OrderGuid = orderidentifier;

                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("my transactions");
                    sb.AppendLine($"    Intent: {payment.intent}");
                    sb.AppendLine($"    Status: {payment.payer.status}");
                    sb.AppendLine($"    State: {payment.state}");
                    sb.AppendLine($"    Payment Method: {payment.payer.payment_method}");
                    sb.AppendLine($"    OrderTotal: {result.OrderTotal}");
                    sb.AppendLine($"    OrderSubTotal: {result.OrderSubTotal}");
                    sb.AppendLine($"    OrderGuid: {result.OrderGuid}");
                    sb.AppendLine($"    Email: {result.Email}");

                    await DebugLogMessage(sb.ToString());
                }
            }
        }
        catch (PayPalException exc)
        {
            // The connection error may be the exception itself or wrapped as its inner exception;
            // both forms are checked.
            var connectionException =
                exc is ConnectionException
                    ? (ConnectionException)exc
                    : exc.InnerException is ConnectionException
                        ? (ConnectionException)exc.InnerException
                        : null;

            if (connectionException != null)
            {
                var error = JsonFormatter.ConvertFromJson<Error>(connectionException.Response);

                if (error != null)
                {
                    result.AddError($"{error.message} (error code: {error.name})");

                    if (error.details != null)
                        error.details.ForEach(x => result.AddError($"{x.field} {x.issue}"));
                }
            }

            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }
        catch (Exception exc)
        {
            // This logs unconditionally at the call site, but DebugLogMessage still writes only
            // when debug output is on.
            await DebugLogMessage($"There was an error in ExecutePaymentAsync! {exc.Message}");

            result.AddError(exc.Message);
        }

        return result;
    }

    /// <summary>
    /// Gets a payment
    /// </summary>
    /// <param name="storeId">The store identifier</param>
    /// <param name="paymentId">The payment id</param>
    /// <returns>Result</returns>
    public async Task<PayPalPaymentResult> GetPaymentAsync(int storeId, string paymentId)
    {
        // A blank payment id throws before the settings are loaded.
        var result = new PayPalPaymentResult();
        if (string.IsNullOrWhiteSpace(paymentId))
            throw new Exception("PaymentId is not set");

        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeId);
        try
        {
            //filling card information
            var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

            //get payment information
            var resultPayment = Payment.Get(apiContext, paymentId);

            if (_showDebugInfo)
                await DebugLogMessage($"my resultPayment = {resultPayment.ConvertToJson()}");

            if (_showDebugInfo)
                await DebugLogMessage("Check customer detail result");

            //customer info
            if (resultPayment.payer != null && resultPayment.payer.payer_info != null
                && resultPayment.transactions.Any() && resultPayment.transactions[0] != null
                && resultPayment.transactions[0].item_list != null)
            {
                if (!string.IsNullOrWhiteSpace(resultPayment.payer.payer_info.email))
                    result.Email = resultPayment.payer.payer_info.email;

                if (!string.IsNullOrWhiteSpace(resultPayment.payer.payer_info.first_name))
                    result.FirstName = resultPayment.payer.payer_info.first_name;

                if (!string.IsNullOrWhiteSpace(resultPayment.payer.payer_info.last_name))
                    result.LastName = resultPayment.payer.payer_info.last_name;

                var shippingAddress = resultPayment.transactions[0].item_list.shipping_address;
                if (shippingAddress != null && !string.IsNullOrWhiteSpace(shippingAddress.recipient_name))
                {
                    // The recipient name is split on single spaces: the first token becomes the
                    // first name and the rest become the last name. "Ana Maria Lopez" gives "Ana"
                    // and "Maria Lopez", and "Cher" gives "Cher" and an empty last name. A double
                    // space leaves an empty token, so the last name starts with a space.
                    var address = new PayPalPaymentResult.PayPalAddress();
                    var recipientName = shippingAddress.recipient_name.Trim();
                    var nameParts = recipientName.Split(' ').ToList();
                    address.FirstName = nameParts.Count > 0 ? nameParts.First() : recipientName;
                    if (nameParts.Count > 1)
                    {
                        nameParts.RemoveAt(0);
                        address.LastName = string.Join(" ", nameParts.ToArray());
                    }
                    else
                        address.LastName = string.Empty;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.line1))
                        address.Address1 = shippingAddress.line1;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.line2))
                        address.Address2 = shippingAddress.line2;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.city))
                        address.City = shippingAddress.city;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.postal_code))
                        address.ZipPostalCode = shippingAddress.postal_code;

                    if (_showDebugInfo)
                        await DebugLogMessage("Check phone number");

                    // The phone number is taken from the shipping address first, then from the
                    // item list's shipping phone, then from the payer. Each one counts only if it
                    // is longer than one character after trimming.
                    if (!string.IsNullOrWhiteSpace(shippingAddress.phone) && shippingAddress.phone.Trim().Length > 1)
                        address.PhoneNumber = shippingAddress.phone;
                    else if (!string.IsNullOrWhiteSpace(resultPayment.transactions[0].item_list.shipping_phone_number) && resultPayment.transactions[0].item_list.shipping_phone_number.Trim().Length > 1)
                        address.PhoneNumber = resultPayment.transactions[0].item_list.shipping_phone_number;
                    else if (!string.IsNullOrWhiteSpace(resultPayment.payer.payer_info.phone) && resultPayment.payer.payer_info.phone.Trim().Length > 1)
                        address.PhoneNumber = resultPayment.payer.payer_info.phone;

                    // The address email is the payer email read above, which may be null.
                    address.Email = result.Email;

                    if (_showDebugInfo)
                        await DebugLogMessage($"Shipping address email = {address.Email}");

                    if (_showDebugInfo)
                        await DebugLogMessage("Check country");

                    if (!string.IsNullOrWhiteSpace(shippingAddress.country_code))
                    {
                        // The country is matched by its two-letter code. States of that country
                        // are matched case-insensitively, first by trimmed abbreviation and then
                        // by trimmed name. For example, "ca" matches abbreviation "CA". An
                        // unmatched state leaves StateProvinceId unset.
                        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(shippingAddress.country_code);
                        if (country is not null)
                        {
                            if (_showDebugInfo)
                                await DebugLogMessage($"Get Country: {country.Id};{country.Name}");

                            address.CountryId = country.Id;

                            if (!string.IsNullOrWhiteSpace(shippingAddress.state))
                            {
                                var stateProvinces = await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id);
                                if (stateProvinces.Any())
                                {
                                    if (_showDebugInfo)
                                        await DebugLogMessage($"Get StateProvince: {country.Id};{stateProvinces?.Count};{shippingAddress.state})");

                                    var source = stateProvinces.FirstOrDefault(s => (s.Abbreviation ?? "").Trim().Equals(shippingAddress.state, StringComparison.InvariantCultureIgnoreCase)) ?? stateProvinces.FirstOrDefault(s => (s.Name ?? "").Trim().Equals(shippingAddress.state, StringComparison.InvariantCultureIgnoreCase));
                                    if (source != null)
                                        address.StateProvinceId = source.Id;
                                }
                            }
                        }
                    }

                    result.ShippingAddress = address;

                    // The address is dropped when the shipping address is not to be read, the
                    // checkout-page button is enabled and the cart button is not.
                    if (paypalPaymentSettings.NotReadShippingAddress && paypalPaymentSettings.EnableCheckoutPage && !paypalPaymentSettings.EnableShoppingCart)
                        result.ShippingAddress = null;
                }
            }

            if (_showDebugInfo)
                await DebugLogMessage("my check shipping address");

            // Totals are reset and then read from the first transaction's amount; a value that
            // fails to parse leaves zero.
            result.OrderTotal = decimal.Zero;
            result.OrderSubTotal = decimal.Zero;

            //transactions info
            if (resultPayment.transactions != null && resultPayment.transactions.Count > 0)
            {
                var transaction = resultPayment.transactions[0];

                if (transaction.amount is not null)
                {
                    if (decimal.TryParse(transaction.amount.total, NumberStyles.Any, CultureInfo.InvariantCulture,
                        out var orderTotal))
                        result.OrderTotal = orderTotal;

                    if (transaction.amount.details != null && decimal.TryParse(transaction.amount.details.subtotal,
                        NumberStyles.Any, CultureInfo.InvariantCulture, out var orderSubTotal))
                        result.OrderSubTotal = orderSubTotal;
                }

                //order identifier
                if (!string.IsNullOrWhiteSpace(transaction.invoice_number) &&
                    Guid.TryParse(transaction.invoice_number, out var orderidentifier))
                    result.OrderGuid = orderidentifier;

                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("my transactions");
                    sb.AppendLine($"    Intent: {resultPayment.intent}");
                    sb.AppendLine($"    Status: {resultPayment.payer.status}");
                    sb.AppendLine($"    State: {resultPayment.state}");
                    sb.AppendLine($"    Payment Method: {resultPayment.payer.payment_method}");
                    sb.AppendLine($"    OrderTotal: {result.OrderTotal}");
                    sb.AppendLine($"    OrderSubTotal: {result.OrderSubTotal}");
                    sb.AppendLine($"    OrderGuid: {result.OrderGuid}");

                    await DebugLogMessage(sb.ToString());
                }
            }

            // A payment without a payer email is reported as an error, so the result does not come
            // back successful.
            if (string.IsNullOrWhiteSpace(result.Email))
                result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandard.AuthenticatedPayPalAccountNotFound"));
        }
        catch (PayPalException exc)
        {
            var connectionException =
                exc is ConnectionException
                    ? (ConnectionException)exc
                    : exc.InnerException is ConnectionException
                        ? (ConnectionException)exc.InnerException
                        : null;

            if (connectionException != null)
            {
                var error = JsonFormatter.ConvertFromJson<Error>(connectionException.Response);

                if (error != null)
                {
                    result.AddError($"{error.message} (error code: {error.name})");

                    if (error.details != null)
                        error.details.ForEach(x => result.AddError($"{x.field} {x.issue}"));
                }
            }

            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }
        catch (Exception exc)
        {
            await DebugLogMessage($"There was an error while getting payment details. Exception={exc.Message}");

            result.AddError(exc.Message);
        }

        return result;
    }

    /// <summary>
    /// Refunds a payment
    /// </summary>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        // Settings are loaded for the order's store, so each store's PayPal credentials and
        // currency mode apply.
        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(refundPaymentRequest.Order.StoreId);
        var result = new RefundPaymentResult();
        // Without a capture transaction id, the method returns a localized error and makes no API
        // call.
        if (string.IsNullOrWhiteSpace(refundPaymentRequest.Order.CaptureTransactionId))
        {
            result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandard.Refund.PayPalTransactionIDNotAvailable"));
            return result;
        }

        try
        {
            //filling card information
            var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

            // The refund uses the primary currency by default. With multi-currency support it uses
            // the order's customer currency and multiplies the amount by the order's currency
            // rate. For example, 10.00 at a rate of 0.9 becomes "9.00".
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            var refundAmount = refundPaymentRequest.AmountToRefund;
            if (paypalPaymentSettings.SupportMultiCurrency)
            {
                currency = await _currencyService.GetCurrencyByCodeAsync(refundPaymentRequest.Order.CustomerCurrencyCode);
                refundAmount *= refundPaymentRequest.Order.CurrencyRate;
            }

            var refund = new Refund
            {
                amount = new Amount
                {
                    total = refundAmount.ToString("0.00", CultureInfo.InvariantCulture),
                    currency = currency?.CurrencyCode
                }
            };

            // The refund response is not used. The capture is fetched again, and its state, such
            // as "partially_refunded" or "refunded", sets the new status.
            Capture.Refund(apiContext, refundPaymentRequest.Order.CaptureTransactionId, refund);
            var capture = Capture.Get(apiContext, refundPaymentRequest.Order.CaptureTransactionId);

            result.NewPaymentStatus = GetPaymentStatus(capture.state);
        }
        catch (PayPalException exc)
        {
            if (exc is ConnectionException)
            {
                var error = JsonFormatter.ConvertFromJson<Error>((exc as ConnectionException).Response);

                if (error != null)
                {
                    result.AddError($"{error.message} (error code: {error.name})");

                    if (error.details != null)
                        error.details.ForEach(x => result.AddError($"{x.field} {x.issue}"));
                }
            }

            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }

    #endregion

    #region Recurring

    /// <summary>
    /// Process recurring payment
    /// </summary>
    /// <param name="processPaymentRequest"></param>
    public async Task<PayPalPaymentResult> CreateRecurringPaymentAsync(PayPalPaymentRequest processPaymentRequest)
    {
        var result = new PayPalPaymentResult { OrderGuid = processPaymentRequest.OrderGuid };

        //Get checking required objects
        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        if (customer == null)
            throw new Exception("Customer cannot be loaded");

        var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId) ??
                    throw new Exception("Store cannot be loaded");

        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        //get cart items
        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer,
            ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        if (!shoppingCart.Any())
            throw new Exception("Cart is empty");

        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(processPaymentRequest.StoreId);
        if (paypalPaymentSettings.SupportMultiCurrency)
        {
            currency = await _workContext.GetWorkingCurrencyAsync();
        }

        // Recurring payments stop with an error, before any API call, when no webhook id is
        // configured.
        if (string.IsNullOrEmpty(paypalPaymentSettings.WebhookId))
        {
            result.AddError("For subscription, webhook id is required!");
            return result;
        }

        if (_showDebugInfo)
            await DebugLogMessage("Filling up APIContext");

        try
        {
            //filling card information
            var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

            // The webhook is fetched, but the returned object is not used later; if the fetch
            // fails, the catch blocks below handle it.
            var webHook = Webhook.Get(apiContext, paypalPaymentSettings.WebhookId);

            var items = await GetItemsAsync(shoppingCart, customer, processPaymentRequest.StoreId, currency, paypalPaymentSettings);
            // The returned details are not used. The call is made because it sets the request's
            // OrderTotal, which is read on the next line.
            await GetAmountDetailsAsync(customer, processPaymentRequest, shoppingCart, items, currency, paypalPaymentSettings.SupportMultiCurrency);

            result.OrderTotal = processPaymentRequest.OrderTotal.Value;

            var storeLocation = _webHelper.GetStoreLocation(store.SslEnabled);
            // The return URL has the OrderGuid appended, while the cancel URL is the bare default.
            var returnUrl = $"{storeLocation}{PayPalExpressCheckoutPaymentDefaults.ReturnUrl}{result.OrderGuid}";
            var cancelUrl = $"{storeLocation}{PayPalExpressCheckoutPaymentDefaults.CancelUrl}";

            // The plan name and description carry the OrderGuid; ExecuteBillingAgreementAsync
            // parses the GUID back from the plan name.
            var plan = new Plan
            {
                name = result.OrderGuid.ToString(),
                description = $"Recurring payment for order key: {result.OrderGuid}",
                type = "FIXED",
                merchant_preferences = new MerchantPreferences
                {
                    return_url = returnUrl,
                    cancel_url = cancelUrl,
                    auto_bill_amount = "YES",
                    setup_fee = new PayPal.Api.Currency
                    {
                        currency = currency?.CurrencyCode,
                        value = result.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)
                    }
                },
                payment_definitions = new List<PaymentDefinition>
                {
                    new()
                    {
                        // The setup fee and each regular payment both charge the full order total,
                        // so cycles is one less than the requested total. For example, 12 total
                        // cycles give a fee plus "11" regular payments. Frequency is the period
                        // name with trailing 's' removed, so Months becomes "Month".
                        name = "Standard plan",
                        type = "REGULAR",
                        frequency_interval = processPaymentRequest.RecurringCycleLength.ToString(),
                        frequency = processPaymentRequest.RecurringCyclePeriod.ToString().TrimEnd('s'),
                        cycles = (processPaymentRequest.RecurringTotalCycles - 1).ToString(),
                        amount = new PayPal.Api.Currency
                        {
                            currency = currency?.CurrencyCode,
                            value = result.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)
                        }
                    }
                }
            };

            // The plan is created first and then switched to ACTIVE through a replace patch on the
            // root path. The agreement below refers to it only by id.
            var billingPlan = plan.Create(apiContext);

            if (_showDebugInfo)
                await DebugLogMessage($"Created plan {billingPlan.ConvertToJson()}!");

            var patch = new PatchRequest
            {
                new Patch { op = "replace", path = "/", value = new Plan { state = "ACTIVE" } }
            };

            billingPlan.Update(apiContext, patch);

            if (_showDebugInfo)
                await DebugLogMessage($"Update plan {patch.ConvertToJson()}!");

            var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);
            var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

            // Unlike the one-off flow, the billing address is replaced by the shipping address
            // even when that is null, and then no billing address is sent.
            if (billingAddress != null)
            {
                if (string.IsNullOrWhiteSpace(await GetCountryCodeAsync(billingAddress)))
                {
                    billingAddress = shippingAddress;
                }
            }

            string email = null;
            string first_name = null;
            string last_name = null;

            if (billingAddress != null)
            {
                email = billingAddress.Email;
                first_name = billingAddress.FirstName;
                last_name = billingAddress.LastName;
            }

            // Email and names fall back to the shipping address field by field, as in
            // CreatePaymentAsync.
            if (string.IsNullOrWhiteSpace(email))
                email = shippingAddress?.Email;

            if (string.IsNullOrWhiteSpace(first_name))
                first_name = shippingAddress?.FirstName;

            if (string.IsNullOrWhiteSpace(last_name))
                last_name = shippingAddress?.LastName;

            // The description holds the OrderGuid so it can be parsed back after execution. The
            // start date is one full cycle from now, for example one month after the current UTC
            // time for a 1-month cycle. Postal codes are sent untrimmed in this flow.
            var agreement = new Agreement()
            {
                name = $"{PayPalExpressCheckoutPaymentDefaults.RecurringPaymentType} for order #{processPaymentRequest.OrderGuid}",
                description = processPaymentRequest.OrderGuid.ToString(),
                start_date = GetStartDate(processPaymentRequest.RecurringCyclePeriod, processPaymentRequest.RecurringCycleLength),
                payer = new Payer
                {
                    payment_method = "paypal",
                    payer_info = new PayerInfo
                    {
                        billing_address = billingAddress != null &&
                                          processPaymentRequest.UseNopBillingAddress
                            ? new PayPal.Api.Address
                            {
                                country_code = await GetCountryCodeAsync(billingAddress),
                                state = await GetStateNameAsync(billingAddress),
                                city = StringLength(billingAddress.City, 100),
                                line1 = StringLength(billingAddress.Address1, 100),
                                line2 = StringLength(billingAddress.Address2, 100),
                                phone = await EnsureMaximumPhoneNumberLenghtAsync(billingAddress.PhoneNumber),
                                postal_code = billingAddress.ZipPostalCode
                            }
                            : null,

                        //end users email address
                        email = email,

                        first_name = StringLength(first_name, 100),
                        last_name = StringLength(last_name, 100)
                    }
                },
                shipping_address = shippingAddress != null && processPaymentRequest.UseNopShippingAddress
                    ? new ShippingAddress
                    {
                        country_code = await GetCountryCodeAsync(shippingAddress),
                        state = await GetStateNameAsync(shippingAddress),
                        city = StringLength(shippingAddress.City, 100),
                        line1 = StringLength(shippingAddress.Address1, 100),
                        line2 = StringLength(shippingAddress.Address2, 100),
                        phone = await EnsureMaximumPhoneNumberLenghtAsync(shippingAddress.PhoneNumber),
                        postal_code = shippingAddress.ZipPostalCode
                    }
                    : null,
                plan = new Plan { id = billingPlan.id }
            };

            var subscription = agreement.Create(apiContext);

            if (_showDebugInfo)
                await DebugLogMessage($"my subscription = {subscription.ConvertToJson()}");

            // The approval URL sends the customer to PayPal, and the token is what
            // ExecuteBillingAgreementAsync needs later.
            result.ApprovalUrl = subscription.GetApprovalUrl();
            result.Token = subscription.token;

            if (_showDebugInfo)
                await DebugLogMessage($"my Approval URL = {result.ApprovalUrl}, Token = {result.Token}");
        }
        catch (PayPalException exc)
        {
            var connectionException =
                exc is ConnectionException
                    ? (ConnectionException)exc
                    : exc.InnerException is ConnectionException
                        ? (ConnectionException)exc.InnerException
                        : null;

            if (connectionException != null)
            {
                if (_showDebugInfo)
                    await DebugLogMessage($"There was an error in the purchase. Response = {connectionException.Response}");

                var error = JsonFormatter.ConvertFromJson<Error>(connectionException.Response);
                if (error != null)
                {
                    result.AddError($"{error.message} (error code: {error.name})");

                    if (error.details != null)
                        error.details.ForEach(x => result.AddError($"{x.field} {x.issue}"));
                }
            }

            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);

            if (_showDebugInfo)
            {
                var sb = new StringBuilder();
                sb.AppendLine("There was an error:");
                foreach (var errr in result.Errors)
                {
                    sb.AppendLine($"    Error -> {errr}");
                }

                await DebugLogMessage(sb.ToString());
            }
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await DebugLogMessage($"There was an error in the creation of the order. Exception = {exc.Message}");

            result.AddError(exc.Message);
        }

        return result;
    }

    /// <summary>
    /// Process a recurring payment
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an initial order</param>
    /// <returns>Result</returns>
    public async Task<PayPalPaymentResult> ExecuteBillingAgreementAsync(PayPalPaymentRequest processPaymentRequest)
    {
        var result = new PayPalPaymentResult();
        // A missing token throws before any lookup.
        if (string.IsNullOrWhiteSpace(processPaymentRequest.Token))
            throw new Exception("Token is not set");

        //Get checking required objects
        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        if (customer == null)
            throw new Exception("Customer cannot be loaded");

        if (await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId) is null)
            throw new Exception("Store cannot be loaded");

        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        //get cart items
        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer,
            ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        // An empty cart throws before any SDK call.
        if (!shoppingCart.Any())
            throw new Exception("Cart is empty");

        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(processPaymentRequest.StoreId);
        if (paypalPaymentSettings.SupportMultiCurrency)
        {
            await _workContext.GetWorkingCurrencyAsync();
        }

        try
        {
            var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

            var agreementInit = new Agreement { token = processPaymentRequest.Token };
            // Executes the approved agreement identified by the token, a blocking SDK call.
            var executedAgreement = agreementInit.Execute(apiContext);

            if (_showDebugInfo)
                await DebugLogMessage($"my executedAgreement = {executedAgreement.ConvertToJson()}");

            // When no payment has been made yet, the outstanding balance is billed at once. Only
            // the exact text "0.0" skips the BillBalance call; any other value string leads to it.
            if (string.IsNullOrEmpty(executedAgreement.agreement_details.last_payment_date))
            {
                PayPal.Api.Currency outstanding_balance = executedAgreement.agreement_details.outstanding_balance;

                if (_showDebugInfo)
                    await DebugLogMessage($"my outstanding_balance = {outstanding_balance.ConvertToJson()}");

                if (!outstanding_balance.value.Equals("0.0"))
                {
                    executedAgreement.BillBalance(apiContext, new AgreementStateDescriptor
                    {
                        amount = outstanding_balance
                    });
                }
            }

            if (_showDebugInfo)
                await DebugLogMessage("my passed outstanding_balance");

            // The agreement id is stored as SubscriptionTransactionId, which
            // CancelRecurringPaymentAsync reads from the order later.
            result.SubscriptionTransactionId = executedAgreement.id;
            result.OrderTotal = decimal.Zero;

            //order identifier
            if (!string.IsNullOrWhiteSpace(executedAgreement.description) && Guid.TryParse(executedAgreement.description, out var orderidentifier))
                result.OrderGuid = orderidentifier;

            //customer info
            if (executedAgreement.payer != null && executedAgreement.payer.payer_info != null)
            {
                if (!string.IsNullOrWhiteSpace(executedAgreement.payer.payer_info.email))
                    result.Email = executedAgreement.payer.payer_info.email;
                if (!string.IsNullOrWhiteSpace(executedAgreement.payer.payer_info.first_name))
                    result.FirstName = executedAgreement.payer.payer_info.first_name;
                if (!string.IsNullOrWhiteSpace(executedAgreement.payer.payer_info.last_name))
                    result.LastName = executedAgreement.payer.payer_info.last_name;

                // This flow reads the shipping address from payer_info, not from a transaction
                // item list. The phone number falls back to the payer phone with no length check.
                var shippingAddress = executedAgreement.payer.payer_info.shipping_address;
                if (shippingAddress != null && !string.IsNullOrWhiteSpace(shippingAddress.recipient_name))
                {
                    var address = new PayPalPaymentResult.PayPalAddress();
                    var recipientName = shippingAddress.recipient_name.Trim();
                    var nameParts = recipientName.Split(' ').ToList();
                    address.FirstName = nameParts.Count > 0 ? nameParts.First() : recipientName;
                    if (nameParts.Count > 1)
                    {
                        nameParts.RemoveAt(0);
                        address.LastName = string.Join(" ", nameParts.ToArray());
                    }
                    else
                        address.LastName = string.Empty;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.line1))
                        address.Address1 = shippingAddress.line1;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.line2))
                        address.Address2 = shippingAddress.line2;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.city))
                        address.City = shippingAddress.city;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.postal_code))
                        address.ZipPostalCode = shippingAddress.postal_code;

                    if (!string.IsNullOrWhiteSpace(shippingAddress.phone))
                        address.PhoneNumber = shippingAddress.phone;
                    else if (!string.IsNullOrWhiteSpace(executedAgreement.payer.payer_info.phone))
                        address.PhoneNumber = executedAgreement.payer.payer_info.phone;

                    address.Email = result.Email;

                    // The state is matched only by abbreviation, case-insensitively and without
                    // trimming. A state given by full name leaves StateProvinceId unset.
                    if (!string.IsNullOrWhiteSpace(shippingAddress.country_code))
                    {
                        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(shippingAddress.country_code);
                        if (country is not null)
                        {
                            address.CountryId = country.Id;

                            if (!string.IsNullOrWhiteSpace(shippingAddress.state))
                            {
                                var stateProvinces = await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id);
                                var source = stateProvinces.FirstOrDefault(s => (s.Abbreviation ?? "").Equals(shippingAddress.state, StringComparison.InvariantCultureIgnoreCase));
                                if (source != null)
                                    address.StateProvinceId = source.Id;
                            }
                        }
                    }

                    result.ShippingAddress = address;
                }
            }

            //product cost. Subscription shoud includes cost of the product and includes tax and shipping costs
            result.OrderTotal = decimal.Zero;
            if (executedAgreement.plan != null && executedAgreement.plan.payment_definitions != null &&
                executedAgreement.plan.payment_definitions.Count > 0)
            {
                if (_showDebugInfo)
                    await DebugLogMessage("my in plan");

                var paymentDefinition = executedAgreement.plan.payment_definitions[0];
                if (paymentDefinition.amount != null &&
                    decimal.TryParse(paymentDefinition.amount.value, NumberStyles.Any, CultureInfo.InvariantCulture,
                        out var orderTotal))
                    result.OrderTotal = orderTotal;

                //order identifier
                if (!string.IsNullOrWhiteSpace(executedAgreement.plan.name) &&
                    Guid.TryParse(executedAgreement.plan.name, out orderidentifier))
                    result.OrderGuid = orderidentifier;

                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("my agreement successfully overinspected");
                    sb.AppendLine($"    ID: {executedAgreement.id}");
                    sb.AppendLine($"    OrderTotal: {result.OrderTotal}");
                    sb.AppendLine($"    OrderGuid: {result.OrderGuid}");

                    await DebugLogMessage(sb.ToString());
                }
            }
        }
        catch (PayPalException exc)
        {
            // When debug output is on, the log includes the stack trace as well as the message and
            // inner message.
            if (_showDebugInfo)
                await DebugLogMessage($"There was an error in the execution of the billing agreement. Exception = {exc.Message}; InnerException = {exc.InnerException?.Message}; StackTrace = {exc.StackTrace}");

            var connectionException =
                exc is ConnectionException
                    ? (ConnectionException)exc
                    : exc.InnerException is ConnectionException
                        ? (ConnectionException)exc.InnerException
                        : null;

            if (connectionException != null)
            {
                if (_showDebugInfo)
                    await DebugLogMessage($"Error info: {connectionException.Response}");

                var error = JsonFormatter.ConvertFromJson<Error>(connectionException.Response);
                if (error != null)
                {
                    result.AddError($"{error.message} (error code: {error.name})");

                    if (error.details != null)
                        error.details.ForEach(x => result.AddError($"{x.field} {x.issue}"));
                }

                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("There was an error");
                    foreach (var err in result.Errors)
                    {
                        sb.AppendLine($"    Error -> {err}");
                    }

                    await DebugLogMessage(sb.ToString());
                }
            }

            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await DebugLogMessage($"There was an error in the execution of the billing agreement. Exception = {exc.Message}");

            result.AddError(exc.Message);
        }

        return result;
    }

    /// <summary>
    /// Cancels a recurring payment
    /// </summary>
    public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        // Settings are loaded for the order's store before the agreement is looked up.
        var result = new CancelRecurringPaymentResult();

        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(cancelPaymentRequest.Order.StoreId);

        if (_showDebugInfo)
            await DebugLogMessage($"CancelRecurringPaymentAsync, OrderId = {cancelPaymentRequest.Order.Id}, SubscriptionTransactionId = {cancelPaymentRequest.Order.SubscriptionTransactionId}, AuthorizationTransactionId = {cancelPaymentRequest.Order.AuthorizationTransactionId}, CaptureTransactionId = {cancelPaymentRequest.Order.CaptureTransactionId}");

        try
        {
            var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

            // The agreement is fetched by the order's subscription id and cancelled with a note
            // that carries the OrderGuid. Only PayPal exceptions are caught.
            var agreement = Agreement.Get(apiContext, cancelPaymentRequest.Order.SubscriptionTransactionId);
            var stateDescriptor = new AgreementStateDescriptor
            {
                note = $"Order key {cancelPaymentRequest.Order.OrderGuid}"
            };
            agreement.Cancel(apiContext, stateDescriptor);
        }
        catch (PayPalException exc)
        {
            if (exc is ConnectionException)
            {
                var error = JsonFormatter.ConvertFromJson<Error>((exc as ConnectionException).Response);
                if (error != null)
                {
                    result.AddError($"{error.message} (error code: {error.name})");

                    if (error.details != null)
                        error.details.ForEach(x => result.AddError($"{x.field} {x.issue}"));
                }
            }

            if (result.Success)
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }

    #endregion

    #region Multi currency

    /// <summary>
    /// Convert Amount 
    /// </summary>
    /// <param name="oldamount">Amount</param>
    /// <param name="supportMultiCurrency">Suport multi currency</param>
    /// <param name="customerCurrencyCode">User currency code</param>
    /// <returns>Currency</returns>
    public virtual async Task<(decimal, Currency)> ConvertAmountAsync(decimal oldamount, bool supportMultiCurrency, string customerCurrencyCode)
    {
        // Converts an amount in the primary store currency into the target currency. The target is
        // the primary currency itself when multi-currency support is off, and otherwise the
        // currency found by the customer's code. The result is rounded by the price service only
        // when the cart setting asks for rounding during calculation, and the currency used is
        // returned along with it.
        var amount = oldamount;
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (supportMultiCurrency)
        {
            currency = await _currencyService.GetCurrencyByCodeAsync(customerCurrencyCode);
        }

        amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);

        if (_shoppingCartSettings.RoundPricesDuringCalculation)
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

        return (amount, currency);
    }

    #endregion
}

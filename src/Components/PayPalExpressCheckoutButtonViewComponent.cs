/*
 * Decides whether to show PayPal checkout buttons on the shopping cart, on the checkout
 * payment-method step or on a product details page, and builds the model the buttons view
 * receives. InvokeAsync routes by widget zone. Cart and checkout calls go through
 * ExpressCheckoutButtonAsync, which checks the cart, the customer and the totals, while product
 * pages check the product itself. Both paths first use IsPayPalActiveAndValidAsync to confirm that
 * the payment plugin is loaded and active and that the license status is not expired. Both then
 * finish with PreparePayPalButtonModelAsync, which fills in language, country, currency, SDK URL
 * and button styling from the plugin settings. Every rejection returns empty content, and the
 * reason is written to the debug logger only when debug output is enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Components;

/// <summary>
/// Represents the view component to display PayPal Smart Payment Buttons
/// </summary>
[ViewComponent(Name = "PayPalExpressCheckoutButton")]
public class PayPalExpressCheckoutButtonViewComponent : NopViewComponent
{
    #region Fields

    private readonly IProductService _productService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderTotalCalculationPayPalService _orderTotalCalculationPayPalService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICustomerService _customerService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly IAddressService _addressService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly RewardPointsSettings _rewardPointsSettings;
    private readonly OrderSettings _orderSettings;
    private readonly CustomerSettings _customerSettings;
    private readonly CurrencySettings _currencySettings;
    private readonly PayPalExpressCheckoutPaymentSettings _paypalPaymentSettings;
    /// <summary>
    /// Supplies the license status that IsPayPalActiveAndValidAsync checks before any button is
    /// rendered.
    /// </summary>
    private readonly TestDataPlugin _vsn;
    /// <summary>
    /// Copied from the settings once, in the constructor. LogDebugInfoAsync and the callers' debug
    /// checks read this copy, so later changes to the settings do not affect an instance that
    /// already exists.
    /// </summary>
    private bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion
    #region Ctor

    public PayPalExpressCheckoutButtonViewComponent(IShoppingCartService shoppingCartService,
        IProductService productService,
        IOrderProcessingService orderProcessingService,
        IOrderTotalCalculationPayPalService orderTotalCalculationPayPalService,
        IGenericAttributeService genericAttributeService,
        ICustomerService customerService,
        ICountryService countryService,
        ICurrencyService currencyService,
        IAddressService addressService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IPaymentPluginManager paymentPluginManager,
        IHttpContextAccessor httpContextAccessor,
        RewardPointsSettings rewardPointsSettings,
        OrderSettings orderSettings,
        CustomerSettings customerSettings,
        CurrencySettings currencySettings,
        PayPalExpressCheckoutPaymentSettings paypalPaymentSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _productService = productService;
        _shoppingCartService = shoppingCartService;
        _orderProcessingService = orderProcessingService;
        _orderTotalCalculationPayPalService = orderTotalCalculationPayPalService;
        _genericAttributeService = genericAttributeService;
        _customerService = customerService;
        _countryService = countryService;
        _currencyService = currencyService;
        _addressService = addressService;
        _workContext = workContext;
        _storeContext = storeContext;
        _paymentPluginManager = paymentPluginManager;
        _httpContextAccessor = httpContextAccessor;
        _rewardPointsSettings = rewardPointsSettings;
        _orderSettings = orderSettings;
        _customerSettings = customerSettings;
        _currencySettings = currencySettings;
        _paypalPaymentSettings = paypalPaymentSettings;
        _vsn = vsn;
        _showDebugInfo = _paypalPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Helper method to check if PayPal is active and valid
    /// </summary>
    private async Task<bool> IsPayPalActiveAndValidAsync()
    {
        // The loaded plugin must be this plugin's processor type. If the cast yields null, nothing
        // loads, or the plugin is inactive, no buttons are shown.
        var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as PayPalExpressCheckoutPaymentProcessor;
        if (paymentMethod is null || !_paymentPluginManager.IsPluginActive(paymentMethod))
            return false;

        // Only the Expired and TrialExpired statuses hide the buttons, and any other status
        // passes. If reading the status throws, the exception is only logged and the method still
        // returns true.
        try
        {
            var licenseStatus = await _vsn.GetLicenseStatusAsync();
            if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                await LogDebugInfoAsync($"License status check failed: {licenseStatus}");
                return false;
            }
        }
        catch (Exception ex)
        {
            await LogDebugInfoAsync($"Error checking PayPal license: {ex.Message}");
        }

        return true;
    }

    /// <summary>
    /// Prepares the PayPal button model with the specified parameters
    /// </summary>
    protected async Task<PayPalButtonModel> PreparePayPalButtonModelAsync(bool isProduct, bool isRecurring = false)
    {
        // Stays empty when there is no customer or no billing address. If the address's country
        // cannot be found, the null-conditional access sets it to null instead.
        var country = "";
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (customer is not null)
        {
            // A missing billing address id or country id becomes 0, and that 0 is looked up like
            // any other id rather than skipped.
            var address = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
            if (address is not null)
            {
                var countryByAddressId = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
                country = countryByAddressId?.TwoLetterIsoCode;
            }
        }

        // With multi-currency support, the customer's working currency goes into the SDK URL.
        // Otherwise the primary store currency is used, whatever the customer has selected.
        var currency = _paypalPaymentSettings.SupportMultiCurrency
            ? await _workContext.GetWorkingCurrencyAsync()
            : await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        var lang = (await _workContext.GetWorkingLanguageAsync()).LanguageCulture;

        var model = new PayPalButtonModel
        {
            Language = lang,
            Mode = _paypalPaymentSettings.UseSandbox ? "sandbox" : "live",
            Country = country,
            IsRecurring = isRecurring
        };

        // The product page always shows the PayPal button. Venmo, Pay Later and the Pay Later
        // message are only possible on cart-type pages and never for recurring carts. For example,
        // a recurring cart with every cart option enabled shows only the PayPal button.
        model.ShowPayPalButton = isProduct || _paypalPaymentSettings.EnablePayPalButtonCart;
        model.ShowVenmoButton = !isProduct && !isRecurring && _paypalPaymentSettings.EnableVenmoButtonCart;
        model.ShowPayLaterButton = !isProduct && !isRecurring && _paypalPaymentSettings.EnablePayLaterButtonCart;
        model.ShowPayLaterMessage = !isProduct && !isRecurring && _paypalPaymentSettings.EnablePayLaterMessageCart;

        // Authorize mode is passed as a flag. The buyer country is passed only in sandbox mode and
        // the language only when UseLocal is set; otherwise null is passed for each.
        model.SdkUrl = PayPalExpressCheckoutDefaults.BuildSdkUrl(
            _paypalPaymentSettings.ClientId,
            currency?.CurrencyCode,
            _paypalPaymentSettings.TransactMode == TransactMode.Authorize,
            isRecurring, model.ShowVenmoButton, model.ShowPayLaterButton, model.ShowPayLaterMessage,
            _paypalPaymentSettings.UseSandbox ? country : null,
            _paypalPaymentSettings.UseLocal ? lang : null);

        if (isProduct)
        {
            // Button settings are enum values, and the view gets their names in lowercase.
            model.ButtonColor = _paypalPaymentSettings.ButtonColorProduct.ToString().ToLower();
            model.ButtonShape = _paypalPaymentSettings.ButtonShapeProduct.ToString().ToLower();
            model.ButtonSize = _paypalPaymentSettings.ButtonSizeProduct.ToString().ToLower();
            model.EnableTagline = _paypalPaymentSettings.EnableTaglineProduct;
        }
        else
        {
            model.ButtonColor = _paypalPaymentSettings.ButtonColorCart.ToString().ToLower();
            model.ButtonShape = _paypalPaymentSettings.ButtonShapeCart.ToString().ToLower();
            model.ButtonSize = _paypalPaymentSettings.ButtonSizeCart.ToString().ToLower();
            model.EnableTagline = _paypalPaymentSettings.EnableTaglineCart;
        }

        // Built from the already lowercased size, so a size of "medium" gives
        // "pp__button--medium".
        model.ButtonCssClass = "pp__button--" + model.ButtonSize;

        return model;
    }

    private async Task LogDebugInfoAsync(string message)
    {
        // Does nothing unless debug output is enabled and a logger was injected.
        if (_showDebugInfo && _zendatraLogger is not null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Renders the component
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    /// <param name="page">Page path</param>
    public async Task<IViewComponentResult> ExpressCheckoutButtonAsync(string page)
    {
        //return empty content if the shopping cart is empty
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        // Only the ShoppingCart list of the current store counts, so wishlist items and items from
        // other stores are ignored.
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer: customer, shoppingCartType: ShoppingCartType.ShoppingCart, storeId: store.Id);
        if (!cart.Any())
        {
            if (_showDebugInfo)
            {
                await LogDebugInfoAsync("Express Checkout Button: Cart is empty");
            }

            return Content("");
        }

        var cartProductIds = cart.Select(ci => ci.ProductId).ToArray();

        // The downloadable-product query runs only when the registration setting is on, because &&
        // short-circuits before it.
        var downloadableProductsRequireRegistration = _customerSettings.RequireRegistrationForDownloadableProducts && await _productService.HasAnyDownloadableProductAsync(cartProductIds);

        // Guests are blocked when anonymous checkout is off, or when the cart holds a downloadable
        // product and those require registration. Registered customers always pass this check.
        if (await _customerService.IsGuestAsync(customer) && (!_orderSettings.AnonymousCheckoutAllowed || downloadableProductsRequireRegistration))
        {
            if (_showDebugInfo)
            {
                await LogDebugInfoAsync("Express Checkout Button: Guest has to login");
            }

            return Content("");
        }

        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            if (_showDebugInfo)
            {
                await LogDebugInfoAsync("Express Checkout Button: Minimum order amount not reached");
            }

            return Content("");
        }

        //validate that cart item warnings do not exist
        foreach (var sci in cart)
        {
            // Each item is checked again with its stored attributes, price, rental dates and
            // quantity. The first item with any warning hides the buttons, and the loop stops
            // there.
            var product = await _productService.GetProductByIdAsync(sci.ProductId);
            var warnings = await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer,
                sci.ShoppingCartType,
                product,
                sci.StoreId,
                sci.AttributesXml,
                sci.CustomerEnteredPrice,
                sci.RentalStartDateUtc,
                sci.RentalEndDateUtc,
                sci.Quantity,
                false,
                sci.Id,
                true,
                true,
                true,
                true,
                true);

            if (!warnings.Any())
                continue;

            if (_showDebugInfo)
            {
                await LogDebugInfoAsync("Express Checkout Button: Some shopping cart warnings exist:" + string.Join(",", warnings));
            }

            return Content("");
        }

        // Runs only when the page path contains "shoppingcart" and reward points are enabled. It
        // sets the customer's use-reward-points attribute to false for this store before the
        // totals below are computed.
        if (page.Contains("shoppingcart") && _rewardPointsSettings.Enabled)
        {
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, false, store.Id);
        }

        var (subTotal, orderTotal) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(cart);

        // A computed order total of zero hides the buttons. When the order total is null, the
        // sub-total is checked instead, so a null total with a positive sub-total still shows
        // them.
        if (orderTotal is not null && orderTotal == decimal.Zero)
        {
            if (_showDebugInfo)
            {
                await LogDebugInfoAsync("Express Checkout Button: Order total is zero");
            }

            return Content("");
        }
        if (orderTotal is null && subTotal == decimal.Zero)
        {
            if (_showDebugInfo)
            {
                await LogDebugInfoAsync("Express Checkout Button: Order sub-total is zero");
            }

            return Content("");
        }

        var isRecurring = await _shoppingCartService.ShoppingCartIsRecurringAsync(cart);

        //Don't show the buttons if none of them is enabled for the shopping cart page
        var model = await PreparePayPalButtonModelAsync(isProduct: false, isRecurring);
        // Only the three button flags matter here. The Pay Later message alone is not enough to
        // render the view.
        if (!model.ShowPayPalButton && !model.ShowVenmoButton && !model.ShowPayLaterButton)
        {
            if (_showDebugInfo)
            {
                await LogDebugInfoAsync($"Express Checkout Button: PayPal Buttons hidden by Admin on cart where IsRecurring = {model.IsRecurring}");
            }

            return Content("");
        }

        // Falls back to the sub-total when no order total was computed. The amount is formatted
        // with two decimals and the invariant culture, so 12.5 becomes "12.50" whatever the
        // working language is.
        var total = orderTotal ?? subTotal;
        if (model.ShowPayLaterMessage && total > 0)
        {
            model.OrderTotalForMessage = total.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // This is the default inline style, replaced by a CSS class name on the billing-address
        // and payment-info checkout pages. The page checks below run in order and are not
        // exclusive, so a path containing several markers ends with the values of the last match.
        model.cssstyle = "width:100%; display: block; text-align: center; margin-top: 5px;";
        if (!string.IsNullOrWhiteSpace(page))
        {
            if (page.Contains("checkout/billingaddress"))
            {
                model.cssstyle = "btn-pp-checkout-pagescheckout";
                model.IsCheckout = true;
                model.CheckoutButton = CheckoutButtonType.Checkout;
            }
            if (page.Contains("shoppingcart"))
            {
                model.IsCheckout = false;
                model.CheckoutButton = CheckoutButtonType.ShoppingCart;
            }
            if (page.Contains("checkout/paymentinfo"))
            {
                model.cssstyle = "btn-pp-checkout-pagescheckout";
                model.IsCheckout = true;
                model.CheckoutButton = CheckoutButtonType.PaymentInfo;
            }
        }

        // The route name comes from endpoint metadata. With no HttpContext, no endpoint or no
        // named route it is null, and the buttons are not hidden.
        var routeName = _httpContextAccessor.HttpContext?.GetEndpoint()?.Metadata.GetMetadata<RouteNameMetadata>()?.RouteName;
        model.HideUntilTermsAccepted = routeName == "ShoppingCart" && _orderSettings.TermsOfServiceOnShoppingCartPage;
        // Warnings stored in the session are shown once: they are copied into the model and the
        // session entry is then removed. The cast requires Warnings to be a List<string>; any
        // other collection type would throw here.
        var message = await _httpContextAccessor.HttpContext.Session
                .GetAsync<PayPalExpressCheckoutError>(PayPalExpressCheckoutDefaults.WarningsSessionAttribute);
        if (message is not null)
        {
            ((List<string>)model.Warnings).AddRange(message.Warnings);
            _httpContextAccessor.HttpContext.Session.Remove(PayPalExpressCheckoutDefaults.WarningsSessionAttribute);
        }
        // The product branch resolves the same view name. ProductId is set only there, while
        // IsCheckout and CheckoutButton are set only on this path.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("PayPalExpressCheckoutButtons.cshtml");
        return await ViewAsync(viewPath, model);
    }

    /// <summary>
    /// Invokes the view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional data</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        //This is for cart page
        if (string.IsNullOrWhiteSpace(widgetZone))
        {
            // When only the checkout page is enabled, a blank-zone call still renders. Its path
            // matches none of the page checks in ExpressCheckoutButtonAsync, so the default inline
            // style is kept and no checkout button type is assigned.
            if (_paypalPaymentSettings.EnableCheckoutPage && !_paypalPaymentSettings.EnableShoppingCart)
            {
                if (!await IsPayPalActiveAndValidAsync())
                    return Content("");

                return await ExpressCheckoutButtonAsync("/checkout/paymentmethod");
            }
            // With the cart disabled and the checkout page also disabled, the blank zone renders
            // nothing.
            if (!_paypalPaymentSettings.EnableShoppingCart)
                return Content("");

            //Check whether PayPal is active/valid
            if (!await IsPayPalActiveAndValidAsync())
            {
                return Content("");
            }

            // This path contains "shoppingcart", which triggers the reward-points reset and the
            // ShoppingCart button type.
            return await ExpressCheckoutButtonAsync("/shoppingcart ");
        }

        // The one-page and the multi-step checkout payment-method zones both use the payment-info
        // page type.
        if (widgetZone == PublicWidgetZones.OpCheckoutPaymentMethodBottom || widgetZone == PublicWidgetZones.CheckoutPaymentMethodBottom)
        {
            if (!_paypalPaymentSettings.EnableCheckoutPage)
                return Content("");

            if (!await IsPayPalActiveAndValidAsync())
                return Content("");

            return await ExpressCheckoutButtonAsync("checkout/paymentinfo");
        }

        if (widgetZone == PayPalExpressCheckoutDefaults.ProductDetailsWidgetZone)
        {
            if (!_paypalPaymentSettings.EnableProductView)
            {
                return Content("");
            }

            // The product id comes from either an int or an add-to-cart model. Any other type, or
            // no data at all, leaves it at 0 and nothing is rendered.
            var productId = 0;
            try
            {
                if (additionalData is not null)
                {
                    if (additionalData is int id)
                        productId = id;

                    if (additionalData is ProductDetailsModel.AddToCartModel add)
                        productId = add.ProductId;
                }
            }
            catch
            {
                productId = 0;
            }

            if (productId == 0)
            {
                return Content("");
            }

            var product = await _productService.GetProductByIdAsync(productId);
            // Only published, non-deleted simple products with a non-zero price qualify, so
            // grouped products are excluded by the type check.
            if (product == null || product.Deleted || !product.Published || product.Price == decimal.Zero
                || product.ProductType != ProductType.SimpleProduct)
            {
                return Content("");
            }

            // not show for individual product to be added to a group product
            if (product.ParentGroupedProductId != 0 && !product.VisibleIndividually)
            {
                return Content("");
            }

            // not show if downloadable products require registration
            var downloadableProductsRequireRegistration = _customerSettings.RequireRegistrationForDownloadableProducts && product.IsDownload;

            // Unlike the cart path, only this product's download flag counts toward the
            // registration rule, not the rest of the cart.
            if (await _customerService.IsGuestAsync(await _workContext.GetCurrentCustomerAsync()) && (!_orderSettings.AnonymousCheckoutAllowed || downloadableProductsRequireRegistration))
            {
                return Content("");
            }

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer: customer, shoppingCartType: ShoppingCartType.ShoppingCart, storeId: store.Id);
            // The button model is treated as recurring if this product is recurring or the current
            // cart already is.
            var isRecurring = product.IsRecurring || await _shoppingCartService.ShoppingCartIsRecurringAsync(cart);

            var model = await PreparePayPalButtonModelAsync(isProduct: true, isRecurring);

            // Only this branch sets ProductId.
            model.ProductId = productId;

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("PayPalExpressCheckoutButtons.cshtml");
            return await ViewAsync(viewPath, model);
        }

        // Any other widget zone renders nothing.
        return Content("");
    }
    #endregion
}

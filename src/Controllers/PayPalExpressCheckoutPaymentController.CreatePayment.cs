/*
 * Serves the AJAX calls made from the PayPal button. CreatePayment validates the cart, the
 * checkout attributes posted as a URL-encoded string, the guest rules and the minimum subtotal. It
 * then asks PayPal for a one-off or recurring payment and returns the payment ID and a new order
 * GUID as JSON. The created ID is saved in a customer attribute for this store only when no
 * warning arose. ShippingAddressChange and ShippingOptionChange send a changed address or shipping
 * option for an existing PayPal order to UpdateShippingAsync once ApprovePayPalTransactionAsync
 * accepts it. Validation failures come back as JSON with an err or error field, not as HTTP
 * errors.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;
using System.Net;
using System.Text;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    #region Actions

    [HttpPost]
    public async Task<IActionResult> CreatePayment(string jsonFormData = "")
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        if (_showDebugInformation)
        {
            await LogAsync($"Create Payment#{customer.Id}{Environment.NewLine}{jsonFormData}");
        }

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
            return Json(new { err = await _localizationService.GetResourceAsync("MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.EmptyCart") });

        // Each cart item is rechecked. The first item with warnings stops the request, and the
        // message names that product and joins its warnings with commas.
        foreach (var sci in cart)
        {
            var product = await _productService.GetProductByIdAsync(sci.ProductId);
            var warnings = await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer,
                sci.ShoppingCartType, product, sci.StoreId, sci.AttributesXml, sci.CustomerEnteredPrice,
                sci.RentalStartDateUtc, sci.RentalEndDateUtc, sci.Quantity, false, sci.Id);
            if (warnings.Any())
            {
                return Json(new { err = ("Product \"" + product.Name + "\" is in a shopping cart with warnings: " + string.Join(", ", warnings)) });
            }
        }

        var form = new Dictionary<string, StringValues>();
        // jsonFormData is parsed as a query string. Trailing & characters are dropped, fields
        // without = are skipped, and only the text between the first and second = is kept and
        // URL-decoded, so a=b=c yields a=b; keys are not decoded. A repeated key collects all its
        // values, so color=red&color=blue& gives color = [red, blue]. Null or empty input leaves
        // the form empty.
        foreach (var field in (jsonFormData ?? "").TrimEnd('&').Split('&'))
        {
            if (!string.IsNullOrWhiteSpace(field) && field.Contains("="))
            {
                var values = field.Split('=');
                if (!form.ContainsKey(values[0]))
                {
                    if (values.Count() > 1)
                        form.Add(values[0], WebUtility.UrlDecode(values[1]));
                    else
                        form.Add(values[0], "");
                }
                else if (values.Count() > 1)
                    form[values[0]] = StringValues.Concat(form[values[0]], WebUtility.UrlDecode(values[1]));
            }
        }

        IFormCollection allForm = new FormCollection(form);

        if (_showDebugInformation)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Form:");
            foreach (var key in allForm.Keys)
            {
                sb.AppendLine(string.Format("{0}: {1}", key, allForm[key]));
            }
            await LogAsync(sb.ToString());
        }

        // Attributes are parsed only when the form has fields. The value validated below is read
        // back from the customer's CheckoutAttributes attribute for this store, so an empty form
        // validates whatever is already stored there.
        if (allForm.Any())
        {
            await ParseAndSaveCheckoutAttributesAsync(cart, allForm);
        }

        var checkoutAttributes = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);

        //validate checkout attributes
        var cartWarnings = await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributes, true);
        if (cartWarnings.Any())
        {
            return Json(new { err = string.Join(", ", cartWarnings.ToArray()) });
        }

        // Guests are refused when anonymous checkout is off. Otherwise they are refused when
        // registration is required for downloadable products and the cart contains one.
        if (await _customerService.IsGuestAsync(customer))
        {
            //check whether guest checkout is allowed
            var cartProductIds = cart.Select(ci => ci.ProductId).ToArray();
            var downloadableProductsRequireRegistration =
                _customerSettings.RequireRegistrationForDownloadableProducts && await _productService.HasAnyDownloadableProductAsync(cartProductIds);
            if (!_orderSettings.AnonymousCheckoutAllowed)
            {
                var checkoutNotAllowed = await _localizationService.GetResourceAsync("Checkout.Anonymous");
                return Json(new { err = checkoutNotAllowed });
            }
            else if (downloadableProductsRequireRegistration)
            {
                var checkoutNotAllowed = await _localizationService.GetResourceAsync("Checkout.AnonymousNotAllowed.Downloadable");
                return Json(new { err = checkoutNotAllowed });
            }
        }

        //validate minimum order amount
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            // The minimum subtotal setting is converted from the primary store currency into the
            // working currency before formatting, so the message shows it in the customer's
            // currency.
            var amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, await _workContext.GetWorkingCurrencyAsync());
            var minOrder = await _localizationService.GetResourceAsync("Checkout.MinOrderValueNotMet");
            var MinAmount = await _priceFormatter.FormatPriceAsync(amount, true, false);
            return Json(new { err = string.Format(minOrder, MinAmount) });
        }

        // The plugin is recorded as the selected payment method before PayPal is called, so the
        // record stays even if payment creation fails below.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        var orderTotals = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(cart);
        // Item2 is the order total. A total of exactly zero is refused, while a null total is
        // passed on in the request unchanged.
        var total = orderTotals.Item2;
        if (total.HasValue && total.Value == 0)
        {
            var Checkout = await _localizationService.GetResourceAsync("MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.Checkout");
            return Json(new { err = string.Format(Checkout) });
        }

        // A new order GUID is created on every call and is returned to the browser together with
        // the payment ID.
        var paypalPaymentRequest = new PayPalPaymentRequest
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = Guid.NewGuid(),
            OrderTotal = total,
        };

        var paymentID = "";
        var warningList = new List<string>();
        try
        {
            PayPalPaymentResult paypalPay = null;
            // Recurring carts send their cycle length, period and total cycles with the request. A
            // cycle-info error is thrown as a NopException and lands in the warning list, like any
            // other exception from this block.
            if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
            {
                var (error, cycleLength, cyclePeriod, totalCycles) = await _shoppingCartService.GetRecurringCycleInfoAsync(cart);
                if (!string.IsNullOrEmpty(error))
                    throw new NopException(error);

                paypalPaymentRequest.RecurringCycleLength = cycleLength;
                paypalPaymentRequest.RecurringCyclePeriod = cyclePeriod;
                paypalPaymentRequest.RecurringTotalCycles = totalCycles;

                paypalPay = await _paypalService.CreateRecurringPaymentAsync(paypalPaymentRequest);
            }
            else
            {
                paypalPay = await _paypalService.CreatePaymentAsync(paypalPaymentRequest);
            }

            if (paypalPay != null)
            {
                // TransactionId is used, and Token only when TransactionId is null. Each PayPal
                // error becomes one localized ConnectionError warning even when an ID came back,
                // so that ID is then never saved.
                paymentID = paypalPay.TransactionId ?? paypalPay.Token;
                if (!paypalPay.Success)
                {
                    foreach (var error in paypalPay.Errors)
                    {
                        var ConnectionError = await _localizationService.GetResourceAsync("MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.ConnectionError");
                        warningList.Add(string.Format(ConnectionError, error));
                    }
                }
            }
        }
        catch (NopException ex) { warningList.Add(ex.Message); }
        catch (Exception ex) { warningList.Add(ex.Message); }

        // A blank ID with no other warning, for example when the service returned null, is
        // reported as ConnectionFailed, so the browser never receives an empty payment ID as
        // success.
        if (string.IsNullOrWhiteSpace(paymentID) && warningList.Count == 0)
        {
            var ConnectionFailed = await _localizationService.GetResourceAsync("MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.ConnectionFailed");
            warningList.Add(string.Format(ConnectionFailed));
        }

        if (warningList.Count > 0)
        {
            return Json(new { err = string.Join(", ", warningList.ToArray()) });
        }

        // The ID is stored for this customer and store only after every check above has passed.
        await _genericAttributeService.SaveAttributeAsync(customer, PayPalExpressCheckoutDefaults.CreatedPayPalIdAttribute, paymentID, store.Id);

        return Json(new { paymentID = paymentID, orderGuid = paypalPaymentRequest.OrderGuid.ToString() });
    }

    [HttpPost]
    public async Task<IActionResult> ShippingAddressChange(string orderID, string city, string state, string postalCode, string countryCode)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        if (_showDebugInformation)
        {
            await LogAsync($"ShippingAddressChange address update orderId={orderID}, city={city}, state={state}, postalCode={postalCode}, countryCode={countryCode}");
        }

        // The PayPal order ID must pass ApprovePayPalTransactionAsync for this customer and store
        // before anything is sent. A rejection and an empty cart both return the same error key.
        if (!await ApprovePayPalTransactionAsync(customer, store.Id, orderID))
        {
            return Json(new { success = false, error = "ShippingAddressApprovedErrorMessage" });
        }

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            return Json(new { success = false, error = "ShippingAddressApprovedErrorMessage" });
        }

        // Only city and postal code are always set, and country and state are added below when
        // they can be resolved.
        var rateAddress = new PayPalPaymentResult.PayPalAddress
        {
            City = city,
            ZipPostalCode = postalCode,
        };

        if (!string.IsNullOrWhiteSpace(countryCode))
        {
            var selectedCountry = await _countryService.GetCountryByTwoLetterIsoCodeAsync(countryCode);
            if (selectedCountry == null)
            {
                return Json(new { success = false, error = "Unknown country selected." });
            }

            rateAddress.CountryId = selectedCountry.Id;

            if (!string.IsNullOrWhiteSpace(state))
            {
                var states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(selectedCountry.Id);
                // The state is matched case-insensitively against each state's trimmed
                // abbreviation first, then its trimmed name; for example, ca matches an
                // abbreviation of CA. An unmatched state is not an error, and the address is then
                // sent without a StateProvinceId.
                var matchedState = states.FirstOrDefault(s =>
                    (s.Abbreviation ?? "").Trim().Equals(state, StringComparison.InvariantCultureIgnoreCase)) ??
                    states.FirstOrDefault(s =>
                        (s.Name ?? "").Trim().Equals(state, StringComparison.InvariantCultureIgnoreCase));

                if (matchedState != null)
                {
                    rateAddress.StateProvinceId = matchedState.Id;
                }
            }
        }

        // The address is passed with a null option ID, while ShippingOptionChange passes an option
        // ID with a null address.
        var confirm = await _paypalService.UpdateShippingAsync(store.Id, customer.Id, orderID, rateAddress, null);
        if (!confirm.Success)
        {
            // Returns PayPal's first error, or the fixed error key when PayPal gave none.
            return Json(new { success = false, error = confirm.Errors.FirstOrDefault() ?? "ShippingAddressApprovedErrorMessage" });
        }

        return Json(new { success = true });
    }

    [HttpPost]
    public async Task<IActionResult> ShippingOptionChange(string orderID, string optionID)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        if (_showDebugInformation)
        {
            await LogAsync($"ShippingOptionChange shipping option update orderId={orderID}, optionId={optionID}");
        }

        // Uses the same approval and empty-cart checks as the address change, with its own error
        // key.
        if (!await ApprovePayPalTransactionAsync(customer, store.Id, orderID))
        {
            return Json(new { success = false, error = "ShippingMethodApprovedErrorMessage" });
        }

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            return Json(new { success = false, error = "ShippingMethodApprovedErrorMessage" });
        }

        // Only the option ID is passed here, with a null address.
        var confirm = await _paypalService.UpdateShippingAsync(store.Id, customer.Id, orderID, null, optionID);
        if (!confirm.Success)
        {
            return Json(new { success = false, error = confirm.Errors.FirstOrDefault() ?? "ShippingMethodApprovedErrorMessage" });
        }

        return Json(new { success = true });
    }

    #endregion
}

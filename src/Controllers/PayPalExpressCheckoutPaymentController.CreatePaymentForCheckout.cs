/*
 * Checks the current customer's shopping cart and, if it passes, asks the PayPal service to create
 * a payment, answering with JSON. GenericJsonResult carries a message on failure, and
 * SuccessJsonResult carries the payment id on success. The checks run in a fixed order: empty
 * cart, per-item warnings, form or reward-points handling, guest rules, minimum subtotal, then a
 * zero total. Only after those pass is the plugin saved as the customer's selected payment method
 * and the PayPal request built, so an early return leaves that choice as it was. PayPal errors and
 * exceptions become warnings, and no exception escapes the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        #region Methods

        /// <summary>
        /// NonAction keeps MVC from exposing this as an endpoint, so it runs only when other
        /// controller code calls it; IsCheckout picks between parsing posted form data and saving
        /// the reward-points choice, and decides whether the store's own addresses go to PayPal.
        /// </summary>
        [HttpPost]
        [NonAction]
        public async Task<IActionResult> CreatePayment(bool IsCheckout, bool useRewardPoints = false,
            string jsonFormData = "")
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            if (_showDebugInformation)
                await LogAsync($"CreatePayment CustomerId:{customer.Id}, IsCheckout: {IsCheckout}, useRewardPoints: {useRewardPoints}, jsonFormData: {jsonFormData}");

            //validation
            var cart =
                await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            // An empty cart returns its localized message before any product is loaded.
            if (!cart.Any())
            {
                var message = await _localizationService.GetResourceAsync("Checkout.EmptyShoppingCart");
                return Json(new GenericJsonResult<string>(message));
            }

            foreach (var sci in cart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);

                // Each item is checked on its own, and the first product with any warning ends the
                // call with its name followed by all its warnings joined by spaces.
                var itemWarnings = await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, sci.ShoppingCartType, product, sci.StoreId,
                    sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc, sci.Quantity, false, sci.Id);

                if (itemWarnings.Any())
                    return Json(new GenericJsonResult<string>($"{product.Name}: {string.Join(" ", itemWarnings)}"));
            }

            // Outside checkout, jsonFormData is the only source of checkout attribute values, so
            // it is parsed here; inside checkout only the reward-points flag is stored.
            if (!IsCheckout)
            {
                //parse form
                var dictionary = new Dictionary<string, StringValues>();
                // Example: "a=1&b=x%20y&a=2&" loses its trailing '&' and gives three pairs, so "a"
                // ends up holding ["1","2"] and "b" holds "x y"; keys are not URL-decoded, and for
                // "c=d=e" only "d" is kept.
                var formValues = (jsonFormData ?? "").TrimEnd('&').Split('&');
                foreach (var x in formValues)
                {
                    // Blank entries and entries with no '=' are dropped entirely, while "flag=" is
                    // kept with an empty value.
                    if (!string.IsNullOrWhiteSpace(x) && x.Contains("="))
                    {
                        var keyValue = x.Split('=');
                        // The first occurrence of a key adds it, and later occurrences are
                        // appended through StringValues.Concat, so multi-value fields such as
                        // checkboxes keep every value.
                        if (!dictionary.ContainsKey(keyValue[0]))
                        {
                            if (keyValue.Count() > 1)
                            {
                                dictionary.Add(keyValue[0], WebUtility.UrlDecode(keyValue[1]));
                            }
                            else
                            {
                                dictionary.Add(keyValue[0], "");
                            }
                        }
                        else if (keyValue.Count() > 1)
                        {
                            dictionary[keyValue[0]] = StringValues.Concat(dictionary[keyValue[0]], WebUtility.UrlDecode(keyValue[1]));
                        }
                    }
                }

                // Wrapping the dictionary in a FormCollection lets
                // ParseAndSaveCheckoutAttributesAsync read it like a posted form.
                var form = new FormCollection(dictionary);

                if (_showDebugInformation)
                {
                    var builder = new StringBuilder();

                    builder.AppendLine("--- Form keys ---");
                    foreach (var key in form.Keys)
                    {
                        builder.AppendLine($"{key}: {form[key]}");
                    }

                    await LogAsync(builder.ToString());
                }

                //save checkout attributes
                if (form.Any())
                    await ParseAndSaveCheckoutAttributesAsync(cart, form);

                // The attributes are read back from the customer's stored data and not from the
                // form, so cart-level warnings with checkout attribute validation turned on see
                // what was actually saved.
                var attributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
                var scWarnings = await _shoppingCartService.GetShoppingCartWarningsAsync(cart, attributesXml, true);
                if (scWarnings.Any())
                    return Json(new GenericJsonResult<string>(string.Join("\n", scWarnings.ToArray())));
            }
            else
            {
                // The reward-points choice is stored only when reward points are enabled;
                // otherwise useRewardPoints is ignored.
                if (_rewardPointsSettings.Enabled)
                {
                    await _genericAttributeService.SaveAttributeAsync(customer,
                        NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute,
                        useRewardPoints,
                        store.Id);
                }
            }

            // For guests, the anonymous-checkout rule is reported before the downloadable-products
            // rule, even though the downloadable check is computed first.
            if (await _customerService.IsGuestAsync(customer))
            {
                //ensure that customer is in guest checkout mode
                var isDownloadableProducts = _customerSettings.RequireRegistrationForDownloadableProducts &&
                    await _productService.HasAnyDownloadableProductAsync(cart.Select(ci => ci.ProductId).ToArray());

                if (!_orderSettings.AnonymousCheckoutAllowed)
                {
                    var message = await _localizationService.GetResourceAsync("PayPalExpressCheckout.AnomymousNotAllowed");
                    return Json(new GenericJsonResult<string>(message));
                }

                if (isDownloadableProducts)
                {
                    var message = await _localizationService.GetResourceAsync("PayPalExpressCheckout.Products.RequiredRegister");
                    return Json(new GenericJsonResult<string>(message));
                }
            }

            //min order subtotal
            if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                // The minimum is kept in the primary store currency, so it is converted to the
                // customer's working currency before being formatted into the message.
                var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, await _workContext.GetWorkingCurrencyAsync());
                var message = string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderSubtotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false));
                return Json(new GenericJsonResult<string>(message));
            }

            //save as selected payment method
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            //create new payment
            var cartTotal = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(cart);
            // The second tuple item is the amount sent to PayPal as OrderTotal, and a total of
            // exactly zero stops here for any cart, recurring or not.
            if (cartTotal.Item2 == decimal.Zero)
            {
                var message = string.Format(await _localizationService.GetResourceAsync("PayPalExpressCheckout.RecurringCartZeroTotal"));
                return Json(new GenericJsonResult<string>(message));
            }

            //custom shopping cart request
            var paypalPaymentRequest = new PayPalPaymentRequest()
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                OrderGuid = Guid.NewGuid(),
                OrderTotal = cartTotal.Item2,
                UseNopShippingAddress = IsCheckout,
                UseNopBillingAddress = IsCheckout
            };

            // paymentID stays empty unless PayPal returns an id, and any entry in warnings turns
            // the final response into an error.
            var paymentID = "";
            var warnings = new List<string>();

            try
            {
                PayPalPaymentResult paypalResult = null;

                //recurring cart
                if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                {
                    // A cycle-info error is thrown as a NopException, which the catch below turns
                    // into a warning, so no PayPal call is made for that cart.
                    var recurringCycleInfo = await _shoppingCartService.GetRecurringCycleInfoAsync(cart);
                    if (!string.IsNullOrEmpty(recurringCycleInfo.error))
                    {
                        throw new NopException(recurringCycleInfo.error);
                    }

                    paypalPaymentRequest.RecurringCycleLength = recurringCycleInfo.cycleLength;
                    paypalPaymentRequest.RecurringCyclePeriod = recurringCycleInfo.cyclePeriod;
                    paypalPaymentRequest.RecurringTotalCycles = recurringCycleInfo.totalCycles;
                    paypalResult = await _paypalService.CreateRecurringPaymentAsync(paypalPaymentRequest);
                }
                else
                {
                    paypalResult = await _paypalService.CreatePaymentAsync(paypalPaymentRequest);
                }

                // At checkout the first attempt sends the store's shipping and billing addresses;
                // if PayPal rejects it, the call is repeated once with both flags off and the same
                // OrderGuid.
                if (IsCheckout && !paypalResult.Success)
                {
                    paypalPaymentRequest.UseNopShippingAddress = false;
                    paypalPaymentRequest.UseNopBillingAddress = false;

                    if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                    {
                        paypalResult = await _paypalService.CreateRecurringPaymentAsync(paypalPaymentRequest);
                    }
                    else
                    {
                        paypalResult = await _paypalService.CreatePaymentAsync(paypalPaymentRequest);
                    }
                }

                if (paypalResult != null)
                {
                    // TransactionId is preferred and Token is the fallback, so a recurring or
                    // token-only result still yields an id.
                    paymentID = paypalResult.TransactionId ?? paypalResult.Token;

                    // A failed result may still carry an id, but its errors are added as warnings,
                    // which forces the error response below.
                    if (!paypalResult.Success)
                    {
                        foreach (var error in paypalResult.Errors)
                        {
                            warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalExpressCheckout.Fields.Error"), error));
                        }
                    }
                }
            }
            catch (NopException ex)
            {
                // NopException and other exceptions are handled the same way, so only the message
                // reaches the caller.
                warnings.Add(ex.Message);
            }
            catch (Exception ex)
            {
                warnings.Add(ex.Message);
            }

            // With no id and no warnings, a generic failure message is added, so a success
            // response never carries an empty id.
            if (string.IsNullOrWhiteSpace(paymentID) && warnings.Count == 0)
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("PayPalExpressCheckout.PaypalFailure")));

            if (warnings.Count > 0)
                return Json(new GenericJsonResult<string>(string.Join("\n", warnings.ToArray())));

            return Json(new SuccessJsonResult<string>(paymentID));
        }

        #endregion
    }
}

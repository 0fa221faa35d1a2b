/*
 * Handles the POST that confirms a PayPal Express Checkout payment. It validates the cart and the
 * posted IDs, reads the payment from PayPal, and rejects it when PayPal's subtotal differs from
 * the cart subtotal by more than 0.01. When PayPal supplies a shipping address, it is matched
 * against the customer's current shipping address, then billing address, then all saved addresses,
 * and a new address is created when none match. The payment details are then stored in session as
 * PayPalExpressCheckoutInfo. Depending on SkipConfirmPage, the order is placed through
 * ConfirmOrderPOST or the Confirm view is shown with total warnings.
 */
using System.Text;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

/// <summary>
/// Represents a controller for displaying the PayPal Express Checkout.
/// </summary>
public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    /// <summary>
    /// Processes the HTTP POST request to confirm the payment details and display the order confirmation page.
    /// </summary>
    /// <param name="paymentID">The payment ID.</param>
    /// <param name="payerID">The payer ID.</param>
    /// <param name="token">The token.</param>
    /// <returns>An <see cref="IActionResult"/> representing the result of the operation.</returns>
    [HttpPost]
    public async Task<IActionResult> ConfirmPOST(string paymentID, string payerID, string token)
    {
        if (_debugLog)
        {
            await LogMessageAsync(string.Format(
                "PayPalExpressCheckoutPayment.ConfirmPOST: paymentID = '{0}', payerID = '{1}', token = '{2}'",
                paymentID, payerID, token));
        }

        // get the current customer
        var customer = await _workContext.GetCurrentCustomerAsync();

        // get the current store
        var store = await _storeContext.GetCurrentStoreAsync();

        // get the shopping cart items of the current customer for the current store
        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(
            customer, ShoppingCartType.ShoppingCart, store.Id);
        // An empty cart returns to the cart page before any PayPal call is made.
        if (!shoppingCart.Any())
        {
            return RedirectToRoute("ShoppingCart");
        }

        // don't allow a subscription and a regular product to be purchased at the same time
        if (await _shoppingCartService.ShoppingCartIsRecurringAsync(shoppingCart))
        {
            return RedirectToRoute("ShoppingCart");
        }

        // Token is not used as a fallback here, so a blank paymentID or payerID each end the
        // request with its own localized message.
        if (string.IsNullOrWhiteSpace(paymentID))
        {
            return await ErrorMessage(
                await _localizationService.GetResourceAsync(PluginLog.LocalizationBaseKey +
                    "Fields.MissingPaymentID"), null);
        }
        if (string.IsNullOrWhiteSpace(payerID))
        {
            return await ErrorMessage(
                await _localizationService.GetResourceAsync(PluginLog.LocalizationBaseKey +
                    "Fields.MissingPayerID"), null);
        }

        // get payment details
        PayPalPaymentResult payment = await _paypalService.GetPaymentAsync(store.Id, paymentID);
        // On failure, the same header, the three IDs and one line per PayPal error go both to the
        // customer's warnings and to the warning log. The debug log gets a copy when _debugLog is
        // set.
        if (!payment.Success)
        {
            var result = new ErrorMessageModel();
            result.Warnings.Add(await _localizationService.GetResourceAsync(
                PluginLog.LocalizationBaseKey + "Fields.ReceivePaymentError"));
            result.Warnings.Add(string.Format("paymentID='{0}', payerID='{1}', token='{2}'",
                paymentID, payerID, token));

            var message = new StringBuilder();
            message.AppendLine(await _localizationService.GetResourceAsync(
                PluginLog.LocalizationBaseKey + "Fields.ReceivePaymentError"));
            message.AppendLine(string.Format(
                "paymentID='{0}', payerID='{1}', token='{2}'",
                paymentID, payerID, token));
            foreach (var error in payment.Errors)
            {
                // log errors
                message.AppendLine(string.Format("Payment error - {0}", error));
                result.Warnings.Add(string.Format("Payment error - {0}", error));
            }
            await _logger.WarningAsync(message.ToString());
            if (_debugLog)
            {
                await LogMessageAsync(message.ToString());
            }
            return await ErrorMessage(result);
        }

        // get order totals from the shopping cart
        var (shoppingCartTotal, shoppingCartOrderTotal) =
            await _orderTotalService.GetShoppingCartAllTotalsAsync(shoppingCart);

        if (_debugLog)
        {
            var logMessage = new StringBuilder();
            logMessage.AppendLine("PayPalExpressCheckoutPayment.ConfirmPOST: price details:");
            logMessage.AppendLine($"OrderSubTotalPayPal={payment.OrderSubTotal}, OrderTotalPayPal={payment.OrderTotal}");
            logMessage.AppendLine($"OrderSubTotalCart={shoppingCartTotal}, OrderTotalCart={shoppingCartOrderTotal}, Currency={(await _workContext.GetWorkingCurrencyAsync()).CurrencyCode}");
            await LogMessageAsync(logMessage.ToString());
        }

        // check order subtotal amount
        if (Math.Abs(payment.OrderSubTotal - shoppingCartTotal) > 0.01m)
        {
            // Any subtotal gap above a fixed 0.01 in either direction is rejected: a PayPal
            // subtotal of 20.00 against a cart subtotal of 20.01 passes, and 20.02 fails. The
            // message receives PayPal's amount first and the cart's amount second.
            return await ErrorMessage(string.Format(
                await _localizationService.GetResourceAsync(
                    PluginLog.LocalizationBaseKey + "Fields.PaymentAmountIsWrong"),
                payment.OrderSubTotal, shoppingCartTotal), null);  // Payment amount is wrong: paypal {0}, order {1}
        }

        // apply shipping address
        if (payment.ShippingAddress != null)
        {
            // try to use customer's shipping address
            var custShippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
            // If PayPal's shipping address matches the customer's current shipping address, the
            // billing address is never checked and no address change below happens.
            if (!await CompareAddressesAsync(custShippingAddress, payment.ShippingAddress, false))
            {
                // try to use customer's billing address
                var custBillingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
                // A match with the current billing address also skips all address changes below,
                // including the guest name update.
                if (!await CompareAddressesAsync(custBillingAddress, payment.ShippingAddress, false))
                {
                    // compare with customer's all addresses
                    Address? matchAddress = null;
                    // Saved addresses are scanned only when neither current address matches. The
                    // third CompareAddressesAsync argument is true here, unlike in the two earlier
                    // checks, and the first matching address is taken.
                    var customerAddresses = await
                        _customerService.GetAddressesByCustomerIdAsync(customer.Id);
                    foreach (var customerAddress in customerAddresses)
                    {
                        if (await CompareAddressesAsync(customerAddress, payment.ShippingAddress, true))
                        {
                            matchAddress = customerAddress;
                            if (_debugLog)
                            {
                                await PrintAddressAsync(
                                    "PayPalExpressCheckoutPayment.ConfirmPOST: found matching address",
                                    matchAddress);
                            }
                            break;
                        }
                    }

                    // When no saved address matches, PayPal's shipping address fields are copied
                    // into a new Address.
                    if (matchAddress == null)
                    {
                        // create new address
                        var newAddress = new Address
                        {
                            CreatedOnUtc = DateTime.UtcNow,
                            FirstName = payment.ShippingAddress.FirstName,
                            LastName = payment.ShippingAddress.LastName,
                            Email = payment.ShippingAddress.Email,
                            Address1 = payment.ShippingAddress.Address1,
                            Address2 = payment.ShippingAddress.Address2,
                            City = payment.ShippingAddress.City,
                            CountryId = payment.ShippingAddress.CountryId,
                            StateProvinceId = payment.ShippingAddress.StateProvinceId,
                            PhoneNumber = payment.ShippingAddress.PhoneNumber,
                            ZipPostalCode = payment.ShippingAddress.ZipPostalCode,
                        };
                        matchAddress = newAddress;
                        // customer may be a guest, not registered. proceed if CountryId is null
                        if (matchAddress.CountryId == 0)
                        {
                            // A CountryId or StateProvinceId of 0 is stored as null, so the
                            // address is saved without a country or state reference instead of
                            // referring to id 0.
                            matchAddress.CountryId = null;
                        }
                        // customer may be a guest, not registered. proceed if StateProvinceId is null
                        if (matchAddress.StateProvinceId == 0)
                        {
                            matchAddress.StateProvinceId = null;
                        }

                        // The new address is inserted before it is linked to the customer and
                        // before its Id is copied onto the customer below.
                        await _addressService.InsertAddressAsync(matchAddress);
                        await _customerService.InsertCustomerAddressAsync(customer, matchAddress);
                        if (_debugLog)
                        {
                            await PrintAddressAsync(
                              "PayPalExpressCheckoutPayment.ConfirmPOST: new address created",
                              matchAddress);
                        }
                    }

                    // a guest customer will become a registered customer later
                    if (await _customerService.IsGuestAsync(customer, true) &&
                        (!string.IsNullOrEmpty(payment.FirstName) || !string.IsNullOrEmpty(payment.LastName)))
                    {   // PayPal returns customer's name
                        // For a guest, PayPal's first and last names are copied only when
                        // non-empty, so a missing half keeps the customer's existing value. This
                        // block runs only when at least one of the names was given.
                        if (!string.IsNullOrEmpty(payment.FirstName))
                            customer.FirstName = payment.FirstName;
                        if (!string.IsNullOrEmpty(payment.LastName))
                            customer.LastName = payment.LastName;
                        await _customerService.UpdateCustomerAsync(customer);
                    }

                    // apply matchAddress
                    if (matchAddress != null)
                    {
                        await _customerService.InsertCustomerAddressAsync(customer, matchAddress);
                    }
                    // The customer's shipping and billing addresses both point at the matched or
                    // newly created address, and the customer is then saved.
                    customer.ShippingAddressId = matchAddress?.Id;
                    customer.BillingAddressId = matchAddress?.Id;
                    await _customerService.UpdateCustomerAsync(customer);
                }
            }
        }

        // save selected payment method
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

#pragma warning disable CS0618 // Type or member is obsolete
        // The session record combines the posted IDs with PayPal's order GUID and amounts. Email
        // and CurrencyCode are not set here, and CS0618, the obsolete-member warning, is silenced
        // for this initializer only.
        var info = new PayPalExpressCheckoutInfo
        {
            PaymentMethodSystemName = PluginLog.SystemName,
            PaymentID = paymentID,
            PayerID = payerID,
            Token = token,
            OrderGuid = payment.OrderGuid,
            OrderTotal = payment.OrderTotal,
            OrderSubTotal = payment.OrderSubTotal
        };
#pragma warning restore CS0618 // Type or member is obsolete

        // save PayPal payment event data
        await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo, info);

        // Warnings must be a List<string> at runtime for the cast further below to succeed.
        var model = await PreparePayPalConfirmModelAsync(shoppingCart);
        // When SkipConfirmPage is set, the order is placed directly and ValidatePayPalTotalsAsync
        // is never called. The session record is already written before either branch runs.
        if (_settings.SkipConfirmPage)
        {
            // Review page has been disabled in plugin settings, skip this page.
            return await ConfirmOrderPOST();
        }

        ((List<string>)model.Warnings).AddRange(await ValidatePayPalTotalsAsync(shoppingCart, info.OrderSubTotal, info.OrderTotal));
        // Renders the Confirm view with the prepared model and any total warnings appended.
        return View(await ResolveViewPathHelper.GetViewPathAsync("Confirm"), model);
    }
}

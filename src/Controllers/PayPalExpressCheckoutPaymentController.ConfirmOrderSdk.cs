/*
 * Handles the last step of the PayPal JS SDK checkout. It reloads the customer's cart and checks
 * the posted IDs twice: through ComparePayPalIdAsync for this customer and store, and against
 * PayPal through GetPaymentAsync. It then compares PayPal's subtotal with the local cart subtotal.
 * Once those checks pass, it syncs the address, records the plugin as the selected payment method
 * and stores a PayPalExpressCheckoutInfo in session before the confirm model is built.
 * HandleConfirmPayPalOrder then decides whether the order is placed at once through
 * ConfirmOrderPOST or the Checkout view is shown with warnings.
 */
using System.Text;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Checkout;
using ConfirmOrderModel = MelveVo.Plugin.Payments.PayPalExpressCheckout.Models.PayPalConfirmModel;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

/// <summary>
/// Represents the payment controller for the PayPal Express Checkout
/// </summary>
public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    /// <summary>
    /// Confirms PayPal Express Checkout order POST request using the PayPal JS SDK
    /// </summary>
    /// <param name="paymentID">Handle referencing the transaction</param>
    /// <param name="payerID">Payer identification</param>
    /// <param name="token">Token passed by PayPal</param>
    /// <param name="termsAccepted">Whether the terms and conditions have been accepted</param>
    /// <returns>A task that represents async operation</returns>
    [HttpPost]
    public async Task<IActionResult> ConfirmOrderSDK(string paymentID, string payerID, string token, bool termsAccepted)
    {
        if (_debugMode)
            await LogDebugAsync($"{nameof(ConfirmOrderSDK)} {nameof(paymentID)} {paymentID} {nameof(payerID)} {payerID} {nameof(token)} {token} {nameof(termsAccepted)} {termsAccepted}");

        // Customer, store and cart are loaded again on every call, so the checks below always work
        // on the current cart for the current store.
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, Nop.Core.Domain.Orders.ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");

        // Recurring carts are sent back to the cart page, so this action only continues for
        // one-off carts.
        if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
            return RedirectToRoute("ShoppingCart");

        // When PayPal posts only a token, the token becomes the payment ID. When both are posted,
        // paymentID is used and token is kept only for logging and the session record.
        if (string.IsNullOrWhiteSpace(paymentID) && !string.IsNullOrWhiteSpace(token))
        {
            // Use the token when no payment ID was passed
            paymentID = token;
        }

        // Both IDs are required after the fallback, and either one being blank ends the request
        // with a localized error before PayPal is contacted.
        if (string.IsNullOrWhiteSpace(paymentID))
            return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.Payments.PPExpressCheckout.Payment.Errors.PaymentIDEmpty"));
        if (string.IsNullOrWhiteSpace(payerID))
            return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.Payments.PPExpressCheckout.Payment.Errors.PayerIDEmpty"));

        // Validate the input against the PayPal
        if (!await ComparePayPalIdAsync(customer, paymentID, store.Id))
            return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.Payments.PPExpressCheckout.Payment.Errors.PaymentIDEmpty"));

        // When PayPal reports failure, the customer's warnings and the warning log get the same
        // header, the three IDs and one line per PayPal error. The log text is also written to the
        // debug log when debug mode is on.
        var response = await _paypalService.GetPaymentAsync(store.Id, paymentID);
        if (!response.Success)
        {
            // Validation error, gather details
            var model = new ErrorMessageModel();

            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.PPExpressCheckout.Payment.Errors.ValidationError"));
            model.Warnings.Add(string.Format("Payment ID: {0}, PayerID: {1}, Token: {2}", paymentID, payerID, token));

            // Logging
            var logMsgBuilder = new StringBuilder();
            logMsgBuilder.AppendLine(await _localizationService.GetResourceAsync("Plugins.Payments.PPExpressCheckout.Payment.Errors.ValidationError"));
            logMsgBuilder.AppendLine(string.Format("Payment ID: {0}, PayerID: {1}, Token: {2}", paymentID, payerID, token));
            foreach (var error in response.Errors)
            {
                logMsgBuilder.AppendLine(string.Format("Error :{0}", error));
                model.Warnings.Add(string.Format("Error from PayPal: {0}", error));
            }

            await _logger.WarningAsync(logMsgBuilder.ToString());

            if (_debugMode)
                await LogDebugAsync(logMsgBuilder.ToString());

            return await ErrorMessage(model);
        }

        // The first tuple item is the cart subtotal, which is compared with PayPal's OrderSubTotal
        // using a tolerance chosen by PayPal's currency code. With a tolerance of 0.01, 20.00
        // against 20.01 passes and 20.02 fails. The second item is the full total, used here only
        // in the debug log.
        var (orderTotal, total) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(cart);

        if (_debugMode)
        {
            var logMsgBuilder = new StringBuilder();
            logMsgBuilder.AppendLine("Validation results");
            logMsgBuilder.AppendLine($"Order subtotal from paypal: {response.OrderSubTotal}, total: {response.OrderTotal}");
            logMsgBuilder.AppendLine($"Order subtotal from local site: {orderTotal}, local site total: {total} {(await _workContext.GetWorkingCurrencyAsync()).CurrencyCode}");
            await LogDebugAsync(logMsgBuilder.ToString());
        }

        //  The below validations must pass so you don't have a scenario where one user starts your checkout 
        // flow and switches the currency conversion which changes the cost of the cart and then sends the 
        // old currency conversion token to your PayPal.Checkout function.
        if (Math.Abs(response.OrderSubTotal - orderTotal) > PayPalExpressCheckoutDefaults.GetAmountTolerance(response.CurrencyCode))
            return await ErrorMessage(string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PPExpressCheckout.Payment.Errors.SubtotalValidationError"), response.OrderSubTotal, orderTotal));

        // Runs only after the subtotal check, so the customer's address is synced only for a
        // payment whose subtotal matched the cart.
        await SyncPayPalAddressAsync(customer, response);

        //save selected payment method
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        //save data
        var payPalInfo = new PayPalExpressCheckoutInfo
        {
            PaymentMethodSystemName = PluginLog.SystemName,
            PaymentID = paymentID,
            PayerID = payerID,
            Token = token,
            Email = response.Email,
            CurrencyCode = response.CurrencyCode,
            OrderGuid = response.OrderGuid,
            OrderTotal = response.OrderTotal,
            OrderSubTotal = response.OrderSubTotal
        };
        //save in session
        await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo, payPalInfo);

        // The model is prepared after the session write. Its Warnings must be a List<string> at
        // runtime for the cast in the next statement to succeed; otherwise that statement throws
        // InvalidCastException.
        var confirmModel = await PrepareConfirmOrderModelAsync(cart);

        //add PayPal warnings (if are any)
        ((List<string>)confirmModel.Warnings).AddRange(await GetApiValidationErrorsAsync(cart, payPalInfo.OrderSubTotal, payPalInfo.CurrencyCode, payPalInfo.OrderTotal));

        // A null result means the model passes with the given terms flag, and the order is placed
        // immediately. Any other string is only logged in debug mode, and the Checkout view is
        // rendered with the model and its warnings.
        string confirmOrderActionError = HandleConfirmPayPalOrder(confirmModel, termsAccepted);
        if (confirmOrderActionError == null)
        {
            return await ConfirmOrderPOST("");
        }

        if (_debugMode)
            await LogDebugAsync($"{nameof(ConfirmOrderModel)} {confirmOrderActionError}");

        return View(await ResolveViewPathHelper.GetViewPathAsync("Checkout"), confirmModel);
    }
}

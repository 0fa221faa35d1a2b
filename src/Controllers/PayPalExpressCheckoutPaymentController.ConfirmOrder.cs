/*
 * Handles the confirm-order POST for PayPal Express. It fills blank address phones from the form,
 * recalculates cart totals and validates them against the approved checkout data in session. It
 * then executes the PayPal payment through _paypalHelper and places the store order. Once the
 * payment has executed, a captured shortfall, a failed placement and any exception all go through
 * HandleFailedPaymentAsync rather than a plain error page. The transaction details are put in
 * session before PlaceOrderAsync runs. Success clears the session checkout info and the
 * created-PayPal-id attribute, so a repeated post finds no checkout info.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using PayPalPaymentTransaction = MelveVo.Plugin.Payments.PayPalExpressCheckout.PayPalPaymentResult;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    #region Confirm Order

    [HttpPost]
    [ActionName("ConfirmOrder")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ConfirmOrderPOST(string phoneNumber = "")
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        if (_isLogEnabled)
        {
            await SaveToLogAsync("Business data Request => " + phoneNumber);
        }

        // The optional phone number only fills a billing or shipping phone that is blank. An
        // address that already has a phone keeps it.
        if (!string.IsNullOrWhiteSpace(phoneNumber))
        {
            var billignAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            if (billignAddress != null && string.IsNullOrWhiteSpace(billignAddress.PhoneNumber))
            {
                billignAddress.PhoneNumber = phoneNumber;
                await _addressService.UpdateAddressAsync(billignAddress);
            }

            var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
            if (shippingAddress != null && string.IsNullOrWhiteSpace(shippingAddress.PhoneNumber))
            {
                shippingAddress.PhoneNumber = phoneNumber;
                await _addressService.UpdateAddressAsync(shippingAddress);
            }
        }


        //validation

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

        // An empty cart redirects to the cart page before any PayPal data is read.
        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");

        var sbError = new StringBuilder();

        var (subTotal, orderTotal) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(cart);

        // A null order total means the cart total cannot be computed, so checkout stops with the
        // not-found message.
        if (!orderTotal.HasValue)
            return await ErrorMessage(string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalPaymentOrderNotFound")), null);

        if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
            return Challenge();

        // The model is prepared before the try block so a failed PayPal execution can re-render
        // the confirm view with PayPal's errors added as warnings.
        var model = await PrepareConfirmOrderModelAsync(cart);

        // These stay null until the payment executes and the request is built. The catch block
        // uses them to choose between the failed-payment handler and a plain error page, and to
        // pick the order guid.
        PayPalPaymentResult executedPayment = null;
        ProcessPaymentRequest processPaymentRequest = null;
        try
        {
            // The session checkout info must carry a PaymentID, a PayerID and a non-empty
            // OrderGuid. Each missing piece stops here with its own message before anything is
            // executed at PayPal.
            var paypalPaymentInfo = await _httpContextAccessor.HttpContext.Session.GetAsync<PayPalExpressCheckoutInfo>(PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo);

            if (paypalPaymentInfo == null)
            {
                var msg = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalPaymentOrderNotFound");
                return await ErrorMessage(msg, null);
            }

            if (string.IsNullOrWhiteSpace(paypalPaymentInfo.PaymentID))
            {
                var msg = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalMissingOrDeniedOrderIdToken");
                return await ErrorMessage(msg, null);
            }

            if (string.IsNullOrWhiteSpace(paypalPaymentInfo.PayerID))
            {
                var msg = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalApproveProcessAttention");
                return await ErrorMessage(msg, null);
            }

            // The tolerance depends on the currency PayPal approved in. It is reused for every
            // later amount comparison in this method.
            var amountTolerance = PayPalExpressCheckoutDefaults.GetAmountTolerance(paypalPaymentInfo.CurrencyCode);

            // For example, an approved subtotal of 30.00 against a cart subtotal of 30.40 fails
            // whenever the currency tolerance is below 0.40.
            if (Math.Abs(paypalPaymentInfo.OrderSubTotal - subTotal) > amountTolerance)
            {
                var msg = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalPaymentProcessAlert");
                return await ErrorMessage(string.Format(msg, paypalPaymentInfo.OrderSubTotal, subTotal), null);
            }

            var secureWebToken = await ValidateTotalsAsync(orderTotal.Value, paypalPaymentInfo.OrderTotal);
            if (!string.IsNullOrWhiteSpace(secureWebToken))
                return await ErrorMessage(string.Format(secureWebToken), null);

            // An empty guid means the approval was saved without an order guid. It is logged with
            // the token, payer id and customer id, and checkout stops.
            if (paypalPaymentInfo.OrderGuid == Guid.Empty)
            {
                await _logger.ErrorAsync(string.Format(
                    "PayPal: OrderGuid missing on validate confirm. Token={0}, PayerId={1}, CustomerId={2}",
                    paypalPaymentInfo.PaymentID,
                    paypalPaymentInfo.PayerID,
                    customer.Id));
                var msg = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalOrderFailureRetry");
                return await ErrorMessage(msg, null);
            }

            if (!string.IsNullOrWhiteSpace(paypalPaymentInfo.Email))
            {
                // The PayPal email from the checkout info is applied before cart validation runs.
                await UpdateEmailAddressAsync(customer, paypalPaymentInfo.Email);
            }

            // Any cart warning stops checkout, and all warnings are shown together.
            var warnings = await ValidateShoppingCartAsync(customer, store.Id, cart);

            if (warnings.Any())
            {
                var messages = new ErrorMessageModel();
                foreach (var warning in warnings)
                {
                    messages.Warnings.Add(warning);
                }

                return await ErrorMessage(messages);
            }

            // When the cart total has moved away from the approved total by more than the
            // tolerance, the approved PayPal order is updated first. If that update fails, the
            // payment is not executed.
            if (Math.Abs(orderTotal.Value - paypalPaymentInfo.OrderTotal) > amountTolerance)
            {
                var updateOrderResult = await _paypalHelper.UpdateApprovedOrderAsync(
                    storeId: store.Id,
                    customerId: customer.Id,
                    orderId: paypalPaymentInfo.PaymentID);

                if (!updateOrderResult.Success)
                {
                    await _logger.ErrorAsync(string.Format("Unable to update order while approval amount does not match. PayPal-TransactionId: {0}, ApprovalTransaction total: {1}, store total: {2}, Error: {3}",
                        paypalPaymentInfo.PaymentID,
                        paypalPaymentInfo.OrderTotal,
                        orderTotal.Value,
                        string.Join(", ", updateOrderResult.Errors)));
                    var msg = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalOrderFailureRetry");
                    return await ErrorMessage(msg, null);
                }
            }

            var transactionRequest = new PayPalPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                TransactionId = paypalPaymentInfo.PaymentID,
                PayerId = paypalPaymentInfo.PayerID,
                OrderGuid = paypalPaymentInfo.OrderGuid
            };

            // Executes the payment at PayPal. On failure no order has been placed, and the confirm
            // view is shown again with the errors.
            var transaction = await _paypalHelper.ExecutePaymentAsync(transactionRequest);

            if (!transaction.Success)
            {
                sbError = new StringBuilder();
                sbError.AppendLine(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalOrderFailureRetry"));
                sbError.AppendLine(String.Format("PayPal-TransactionId: {0} PayerId: {1}", paypalPaymentInfo.PaymentID, paypalPaymentInfo.PayerID));
                foreach (var error in transaction.Errors)
                {
                    sbError.AppendLine(String.Format("Approval Response Message: {0}", error));
                    model.Warnings.Add(error);
                }

                //Log error
                await SaveToLogAsync(sbError.ToString());
                await _logger.ErrorAsync(sbError.ToString());
                var viewPath = await ResolveViewPathHelper.GetViewPathAsync("OnePageCheckoutConfirm.cshtml");
                return View(viewPath, model);
            }

            // From here on, a thrown exception is routed to the failed-payment handler instead of
            // the plain error page.
            executedPayment = transaction;

            // Only a shortfall counts here: the store total exceeding the executed amount by more
            // than the tolerance, such as 100.00 against 95.00, hands the payment to
            // HandleFailedPaymentAsync. A zero executed total, or a PayPal amount above the store
            // total, passes this check.
            if (transaction.OrderTotal > decimal.Zero && orderTotal.Value - transaction.OrderTotal > amountTolerance)
            {
                var paypalOrderTotalMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalOrderTotalMessage"), transaction.OrderTotal, orderTotal.Value);
                return await HandleFailedPaymentAsync(store.Id, customer, transaction, paypalPaymentInfo.OrderGuid, new[] { paypalOrderTotalMessage });
            }

            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);

            // With pickup in store allowed and a pickup point saved, the shipping address is
            // cleared before placement.
            if (_shippingSettings.AllowPickupInStore)
            {
                if (pickupPoint != null)
                {
                    customer.ShippingAddressId = null;
                    await _customerService.UpdateCustomerAsync(customer);
                }
            }

            // Records this plugin as the customer's selected payment method for the store, ahead
            // of placing the order.
            await _genericAttributeService.SaveAttributeAsync(
                customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName, store.Id);

            processPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
            };

            // The order guid from the executed transaction is preferred. Otherwise the guid saved
            // with the approval is used, and OrderGuidSource is set so the order note shows where
            // it came from.
            if (transaction.OrderGuid != Guid.Empty)
            {
                processPaymentRequest.OrderGuid = transaction.OrderGuid;
            }
            else
            {
                transaction.OrderGuidSource = "Order Not Generated";
                await _logger.ErrorAsync(string.Format(
                    "PayPal: OrderGuid missing before PlaceOrder. Guid={0}, Token={1}, CaptureId={2}, AuthorizationId={3}, TokenOrderGuid={4}",
                    processPaymentRequest.OrderGuid,
                    paypalPaymentInfo.PaymentID,
                    transaction.CaptureTransactionId,
                    transaction.AuthorizationTransactionId,
                    paypalPaymentInfo.OrderGuid));
                processPaymentRequest.OrderGuid = paypalPaymentInfo.OrderGuid;
            }

            await AddPaymentDetailsAsync(processPaymentRequest, transaction);


            // Written before PlaceOrderAsync, so anything reading this session key during
            // placement sees this transaction's ids and status.
            await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalExpressCheckoutDefaults.PaymentTransaction, new PayPalPaymentTransaction
            {
                AvsResult = transaction.AvsResult,
                Cvv2Result = transaction.Cvv2Result,
                AuthorizationTransactionId = transaction.AuthorizationTransactionId,
                AuthorizationTransactionCode = transaction.AuthorizationTransactionCode,
                AuthorizationTransactionResult = transaction.AuthorizationTransactionResult,
                CaptureTransactionId = transaction.CaptureTransactionId,
                CaptureTransactionResult = transaction.CaptureTransactionResult,
                SubscriptionTransactionId = transaction.SubscriptionTransactionId,
                NewPaymentStatus = transaction.NewPaymentStatus
            });

            // The email is applied again, this time from the executed transaction rather than from
            // the checkout info.
            await UpdateEmailAddressAsync(customer, transaction.Email);

            var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
            if (placeOrderResult.Success)
            {
                // After a successful placement, the pending payment request, the session checkout
                // info and the created-PayPal-id attribute are all cleared. A repeated post then
                // stops at the missing-info check.
                await _orderProcessingService.SetProcessPaymentRequestAsync(null);

                await _httpContextAccessor.HttpContext.Session.RemoveAsync(PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo);

                await _genericAttributeService.SaveAttributeAsync<string>(customer,
                    PayPalExpressCheckoutDefaults.CreatedPayPalIdAttribute, null, store.Id);

                var order = placeOrderResult.PlacedOrder;
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = string.Format("PayPal-authorization-token: {0} - PayerId: {1} , OrderGuid: {2}, OrderGuidSource: {3}, CaptureId: {4}, AuthID: {5}", 
                        paypalPaymentInfo.PaymentID, 
                        paypalPaymentInfo.PayerID, 
                        order.OrderGuid,
                        transaction.OrderGuidSource ?? "Unknown",
                        transaction.CaptureTransactionId,
                        transaction.AuthorizationTransactionId),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                // The order total is in the primary store currency. With multi-currency support,
                // it is converted to the working currency before the comparison below.
                orderTotal = order.OrderTotal;
                if (_payPalExpressCheckoutPaymentSettings.SupportMultiCurrency)
                {
                    var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
                    orderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(order.OrderTotal, workingCurrency);
                }

                // Unlike the shortfall check before placement, this uses the absolute difference,
                // so a gap beyond the tolerance in either direction is flagged. It only logs an
                // error and adds a hidden note; the customer still goes to the completion page.
                if (Math.Abs(transaction.OrderTotal -orderTotal.Value) > amountTolerance)
                {
                    var errorStr = string.Format(
                        "PayPal Approval Transaction total {0} does not equal the order total {1}. Order #{2}.",
                        transaction.OrderTotal, orderTotal.Value, order.Id);

                    await _logger.ErrorAsync(errorStr);

                    await _orderService.InsertOrderNoteAsync(new OrderNote
                    {
                        OrderId = order.Id,
                        Note = errorStr,
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow
                    });
                }

                return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
            }

            // A failed placement is logged when logging is on. It then goes to the failed-payment
            // handler with the guid the order was attempted under.
            if (_isLogEnabled)
            {
                await SaveToLogAsync(string.Format("PaypalApproveProcessAttention => {0}", string.Join(", ", placeOrderResult.Errors)));
            }

            return await HandleFailedPaymentAsync(store.Id, customer, transaction, processPaymentRequest.OrderGuid, placeOrderResult.Errors);
        }
        catch (Exception exc)
        {
            if (_isLogEnabled)
            {
                await SaveToLogAsync(string.Format("ConfirmOrderPOST => {0}", exc.Message));
            }

            // If payment has been taken but order failed, handle failed payment
            if (executedPayment != null)
            {
                // If the exception came after PayPal executed the payment, the handler gets the
                // request's order guid, or the transaction's own guid when the request was never
                // built. It is passed an empty error list together with the exception.
                return await HandleFailedPaymentAsync(store.Id, customer, executedPayment, processPaymentRequest?.OrderGuid ?? executedPayment.OrderGuid, new string[] { }, exc);
            }

            // Otherwise no payment was executed at PayPal, and a generic error page is shown with
            // the exception.
            var msg = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaypalApproveProcessAttention");
            return await ErrorMessage(msg, exc);
        }
    }

    #endregion
}

/*
 * Confirms a PayPal Express payment and turns the cart into an order, and handles a cancelled
 * PayPal return. ConfirmOrderPOST reads the checkout info from session and checks it against
 * totals recalculated from the cart. It then executes the payment through _paypalService, stores
 * the resulting transaction ids in session under the payment transaction key, and only after that
 * places the order. A failed execution re-shows the confirm view with PayPal's errors. A failed
 * placement or any exception ends on an error page.
 */
using System.Text;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Infrastructure;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Checkout;
using PayPalPaymentTransaction = MelveVo.Plugin.Payments.PayPalExpressCheckout.PayPalPaymentResult;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    #region Methods

    [NonAction]
    [HttpPost]
    [ActionName("ConfirmOrder")]
    public async Task<IActionResult> ConfirmOrderPOST()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        if (_showDebugInformation)
            await WriteToFileAsync(string.Format("Start ConfirmOrder POST processing"));
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart,
            store.Id);
        // An empty cart sends the user to the home page before any totals or session data are
        // read.
        if (!cart.Any())
            return RedirectToRoute("Homepage");
        var sbError = new StringBuilder();
        (decimal subTotal, decimal? orderTotal) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(cart);
        // A null order total means the cart total could not be computed, so nothing is sent to
        // PayPal.
        if (!orderTotal.HasValue)
        {
            var error = await _localizationService.GetResourceAsync("PayPalExpressCheckout.OrderTotalNotCalculated");
            return await ErrorMessage(string.Format(error), null);
        }

        // Guests are challenged only when the store disallows anonymous checkout.
        if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
            return Challenge();

        // The confirm model is built before the try block so a failed PayPal execution can
        // re-render the confirm view with warnings added to it.
        var model = await PreparePayPalConfirmModelAsync(cart);
        try
        {
            var paypalPaymentInfo = await _httpContextAccessor.HttpContext.Session.GetAsync<PayPalExpressCheckoutInfo>(
                Constants.PAYPAL_PAYMENT_INFO);
            // Without the session checkout info, or without both PaymentID and PayerID on it, the
            // payment cannot be executed. Each gap gets its own localized error.
            if (paypalPaymentInfo == null)
            {
                var error = await _localizationService.GetResourceAsync("PayPalExpressCheckout.PaymentNotFound");
                return await ErrorMessage(error, null);
            }

            if (string.IsNullOrWhiteSpace(paypalPaymentInfo.PaymentID))
            {
                var error = await _localizationService.GetResourceAsync("PayPalExpressCheckout.PaymentIDRequired");
                return await ErrorMessage(error, null);
            }

            if (string.IsNullOrWhiteSpace(paypalPaymentInfo.PayerID))
            {
                var error = await _localizationService.GetResourceAsync("PayPalExpressCheckout.PayerIDRequired");
                return await ErrorMessage(error, null);
            }

            //total
            if (Math.Abs(paypalPaymentInfo.OrderSubTotal - subTotal) > 0.01m)
            {
                // The subtotal check uses a fixed tolerance of 0.01. A PayPal subtotal of 10.00
                // against a cart subtotal of 10.02 is rejected, while 10.00 against 10.01 passes.
                var error = await _localizationService.GetResourceAsync("PayPalExpressCheckout.OrderTotalsNotMatch");
                return await ErrorMessage(string.Format(error, paypalPaymentInfo.OrderSubTotal, subTotal), null);
            }

            // ValidateTotalsAsync returns error text. An empty or whitespace result means the
            // order totals agree.
            var orderPriceError = await ValidateTotalsAsync(orderTotal.Value, paypalPaymentInfo.OrderTotal);
            if (!string.IsNullOrWhiteSpace(orderPriceError))
                return await ErrorMessage(string.Format(orderPriceError), null);

            //PayPal execute payment
            var payPalPaymentRequest = new PayPalPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                TransactionId = paypalPaymentInfo.PaymentID,
                PayerId = paypalPaymentInfo.PayerID,
                OrderGuid = paypalPaymentInfo.OrderGuid
            };
            // Executes the approved PayPal payment using the stored token and payer id. Customer
            // data is changed only after this call reports success.
            var payPalPaymentResult = await _paypalService.ExecutePaymentAsync(payPalPaymentRequest);

            if (!payPalPaymentResult.Success)
            {
                sbError = new StringBuilder();
                sbError.AppendLine(await _localizationService.GetResourceAsync("PayPalExpressCheckout.PaymentFailed"));
                sbError.AppendLine(string.Format("Paypal ID:{0}, PayerID:{1}",
                    paypalPaymentInfo.PaymentID, paypalPaymentInfo.PayerID));
                // Each PayPal error goes both to the log text and to the confirm model's warnings,
                // so the customer sees them on the re-rendered view.
                foreach (var err in payPalPaymentResult.Errors)
                {
                    sbError.AppendLine(string.Format("Error({0})", err));
                    model.Warnings.Add(err);
                }

                await WriteToFileAsync(sbError.ToString());
                await _logger.ErrorAsync(sbError.ToString());

                var viewpath = await ResolveViewPathHelper.GetViewPathAsync("Confirm");
                return View(viewpath, model);
            }

            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            // When pickup in store is allowed and a pickup point is saved, the shipping address is
            // cleared so the order is placed without one.
            if (_shippingSettings.AllowPickupInStore && pickupPoint != null)
            {
                customer.ShippingAddressId = null;
                await _customerService.UpdateCustomerAsync(customer);
            }

            // Marks this plugin as the customer's selected payment method for this store before
            // the order is placed.
            await _genericAttributeService.SaveAttributeAsync<string>(customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            //Continue process
            var processPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = payPalPaymentResult.OrderGuid
            };

            // Only the transaction result fields are copied into the session object. The key comes
            // from Constants, which is the same key as
            // PayPalExpressCheckoutDefaults.PaymentTransaction.
            var payPalPayment = new PayPalPaymentTransaction
            {
                AvsResult = payPalPaymentResult.AvsResult,
                AuthorizationTransactionId = payPalPaymentResult.AuthorizationTransactionId,
                AuthorizationTransactionCode = payPalPaymentResult.AuthorizationTransactionCode,
                AuthorizationTransactionResult = payPalPaymentResult.AuthorizationTransactionResult,
                CaptureTransactionId = payPalPaymentResult.CaptureTransactionId,
                CaptureTransactionResult = payPalPaymentResult.CaptureTransactionResult,
                SubscriptionTransactionId = payPalPaymentResult.SubscriptionTransactionId,
                NewPaymentStatus = payPalPaymentResult.NewPaymentStatus
            };
            await _httpContextAccessor.HttpContext.Session.SetAsync(Constants.PAYPAL_PAYMENT_TRANSACTION, payPalPayment);

            // Runs before PlaceOrderAsync, so invalid billing and shipping emails are already
            // replaced with the PayPal email when the order is created.
            await UpdateBillingAndShippingAddressEmailsAsync(customer, payPalPaymentResult.Email);
            var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);

            if (placeOrderResult.Success)
            {
                var order = placeOrderResult.PlacedOrder;
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = string.Format("Order placed by a PayPal Account. Paypal ID:{0} PayerID:{1}",
                        paypalPaymentInfo.PaymentID, paypalPaymentInfo.PayerID),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                // The placed order's total is in the primary store currency. With multi-currency
                // support, it is converted to the working currency before being compared with
                // PayPal's amount.
                orderTotal = order.OrderTotal;
                if (_payPalExpressCheckoutPaymentSettings.SupportMultiCurrency)
                    orderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(order.OrderTotal,
                        await _workContext.GetWorkingCurrencyAsync());
                // Both amounts are rounded to two decimals, so 25.004 and 25.00 compare equal. A
                // mismatch only logs an error and adds a hidden order note; the customer still
                // reaches the completion page.
                var cartTotal = Math.Round(payPalPaymentResult.OrderTotal, 2);
                if (!cartTotal.Equals(Math.Round(orderTotal.Value, 2)))
                {
                    var errorStr = string.Format(
                        "The PayPal Transaction amount {0} does not match the PayPal Transaction amount stored in this order {1}. The transaction has been declined for Order #{2}",
                        payPalPaymentResult.OrderTotal, orderTotal.Value, order.Id);
                    await _logger.ErrorAsync(errorStr);

                    //add a note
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
            else
            {
                var modelError = new ErrorMessageModel();
                modelError.Warnings.Add(
                    await _localizationService.GetResourceAsync("PayPalExpressCheckout.PlacingOrderError"));
                sbError = new StringBuilder();
                sbError.AppendLine(await _localizationService.GetResourceAsync("PayPalExpressCheckout.PlacingOrderError"));

                var address = "";
                // The log records the billing address email, or a fixed placeholder text when the
                // customer has no billing address id.
                if (!customer.BillingAddressId.HasValue || customer.BillingAddressId == 0)
                    address = "PayPalExpressCheckout.NoValue";
                else address = (await _addressService.GetAddressByIdAsync(customer.BillingAddressId.Value))?.Email;

                sbError.AppendLine(string.Format("E-Mail:{0}",address ));
                // Each placement error is added to the log text and, prefixed with "Error:", to
                // the warnings shown on the error page.
                foreach (var err in placeOrderResult.Errors)
                {
                    sbError.AppendLine(string.Format("Error({0})", err));
                    modelError.Warnings.Add(string.Format("Error:{0}", err));
                }

                await _logger.WarningAsync(sbError.ToString());
                if (_showDebugInformation)
                    await WriteToFileAsync(sbError.ToString());
                return await ErrorMessage(modelError);
            }
        }
        catch (Exception exc)
        {
            // Any exception inside the try block ends on the generic placing-order error page.
            // This includes exceptions from PayPal execution and from order placement.
            if (_showDebugInformation)
                await WriteToFileAsync(string.Format("Error, {0}", exc.Message));
            var error = await _localizationService.GetResourceAsync("PayPalExpressCheckout.PlacingOrderError");
            return await ErrorMessage(error, exc);
        }
    }

    /// <summary>
    /// Sends the user back to the shopping cart when the plugin's shopping cart setting is enabled,
    /// otherwise to the payment info step. The token is only written to the debug log.
    /// </summary>
    public async Task<IActionResult> CancelOrder(string token)
    {
        if (_showDebugInformation)
            await WriteToFileAsync(string.Format("Cancel Order {0}", token));
        if (_payPalExpressCheckoutPaymentSettings.EnableShoppingCart)
            return RedirectToRoute("ShoppingCart");
        return RedirectToRoute("CheckoutPaymentInfo");
    }

    #endregion Methods
}

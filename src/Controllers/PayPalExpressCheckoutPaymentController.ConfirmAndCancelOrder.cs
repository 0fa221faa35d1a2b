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
        var customer = await v.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        if (ag)
            await WriteToFileAsync(string.Format("Start ConfirmOrder POST processing"));
        var cart = await r.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart,
            store.Id);
        if (!cart.Any())
            return RedirectToRoute("Homepage");
        var sbError = new StringBuilder();
        (decimal subTotal, decimal? orderTotal) = await q.GetShoppingCartAllTotalsAsync(cart);
        if (!orderTotal.HasValue)
        {
            var error = await aau.GetResourceAsync("PayPalExpressCheckout.OrderTotalNotCalculated");
            return await ErrorMessage(string.Format(error), null);
        }

        if (await aao.IsGuestAsync(customer) && !ab.AnonymousCheckoutAllowed)
            return Challenge();

        var model = await PreparePayPalConfirmModelAsync(cart);
        try
        {
            var paypalPaymentInfo = await _httpContextAccessor.HttpContext.Session.GetAsync<PayPalExpressCheckoutInfo>(
                Constants.PAYPAL_PAYMENT_INFO);
            if (paypalPaymentInfo == null)
            {
                var error = await aau.GetResourceAsync("PayPalExpressCheckout.PaymentNotFound");
                return await ErrorMessage(error, null);
            }

            if (string.IsNullOrWhiteSpace(paypalPaymentInfo.PaymentID))
            {
                var error = await aau.GetResourceAsync("PayPalExpressCheckout.PaymentIDRequired");
                return await ErrorMessage(error, null);
            }

            if (string.IsNullOrWhiteSpace(paypalPaymentInfo.PayerID))
            {
                var error = await aau.GetResourceAsync("PayPalExpressCheckout.PayerIDRequired");
                return await ErrorMessage(error, null);
            }

            //total
            if (Math.Abs(paypalPaymentInfo.OrderSubTotal - subTotal) > 0.01m)
            {
                var error = await aau.GetResourceAsync("PayPalExpressCheckout.OrderTotalsNotMatch");
                return await ErrorMessage(string.Format(error, paypalPaymentInfo.OrderSubTotal, subTotal), null);
            }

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
            var payPalPaymentResult = await aav.ExecutePaymentAsync(payPalPaymentRequest);

            if (!payPalPaymentResult.Success)
            {
                sbError = new StringBuilder();
                sbError.AppendLine(await aau.GetResourceAsync("PayPalExpressCheckout.PaymentFailed"));
                sbError.AppendLine(string.Format("Paypal ID:{0}, PayerID:{1}",
                    paypalPaymentInfo.PaymentID, paypalPaymentInfo.PayerID));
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

            var pickupPoint = await m.GetAttributeAsync<PickupPoint>(customer,
                NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            if (ac.AllowPickupInStore && pickupPoint != null)
            {
                customer.ShippingAddressId = null;
                await aao.UpdateCustomerAsync(customer);
            }

            await m.SaveAttributeAsync<string>(customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            //Continue process
            var processPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = payPalPaymentResult.OrderGuid
            };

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

            await UpdateBillingAndShippingAddressEmailsAsync(customer, payPalPaymentResult.Email);
            var placeOrderResult = await aat.PlaceOrderAsync(processPaymentRequest);

            if (placeOrderResult.Success)
            {
                var order = placeOrderResult.PlacedOrder;
                await aan.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = string.Format("Order placed by a PayPal Account. Paypal ID:{0} PayerID:{1}",
                        paypalPaymentInfo.PaymentID, paypalPaymentInfo.PayerID),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                orderTotal = order.OrderTotal;
                if (ae.SupportMultiCurrency)
                    orderTotal = await n.ConvertFromPrimaryStoreCurrencyAsync(order.OrderTotal,
                        await v.GetWorkingCurrencyAsync());
                var cartTotal = Math.Round(payPalPaymentResult.OrderTotal, 2);
                if (!cartTotal.Equals(Math.Round(orderTotal.Value, 2)))
                {
                    var errorStr = string.Format(
                        "The PayPal Transaction amount {0} does not match the PayPal Transaction amount stored in this order {1}. The transaction has been declined for Order #{2}",
                        payPalPaymentResult.OrderTotal, orderTotal.Value, order.Id);
                    await _logger.ErrorAsync(errorStr);

                    //add a note
                    await aan.InsertOrderNoteAsync(new OrderNote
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
                    await aau.GetResourceAsync("PayPalExpressCheckout.PlacingOrderError"));
                sbError = new StringBuilder();
                sbError.AppendLine(await aau.GetResourceAsync("PayPalExpressCheckout.PlacingOrderError"));

                var address = "";
                if (!customer.BillingAddressId.HasValue || customer.BillingAddressId == 0)
                    address = "PayPalExpressCheckout.NoValue";
                else address = (await aas.GetAddressByIdAsync(customer.BillingAddressId.Value))?.Email;

                sbError.AppendLine(string.Format("E-Mail:{0}",address ));
                foreach (var err in placeOrderResult.Errors)
                {
                    sbError.AppendLine(string.Format("Error({0})", err));
                    modelError.Warnings.Add(string.Format("Error:{0}", err));
                }

                await _logger.WarningAsync(sbError.ToString());
                if (ag)
                    await WriteToFileAsync(sbError.ToString());
                return await ErrorMessage(modelError);
            }
        }
        catch (Exception exc)
        {
            if (ag)
                await WriteToFileAsync(string.Format("Error, {0}", exc.Message));
            var error = await aau.GetResourceAsync("PayPalExpressCheckout.PlacingOrderError");
            return await ErrorMessage(error, exc);
        }
    }

    public async Task<IActionResult> CancelOrder(string token)
    {
        if (ag)
            await WriteToFileAsync(string.Format("Cancel Order {0}", token));
        if (ae.EnableShoppingCart)
            return RedirectToRoute("ShoppingCart");
        return RedirectToRoute("CheckoutPaymentInfo");
    }

    #endregion Methods
}

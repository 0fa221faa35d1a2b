/*
 * Handles PayPal's return and cancel callbacks for recurring carts and an AJAX call that
 * recalculates order totals. On return, the token is checked against the PayPal id stored for the
 * customer, and the billing agreement is executed. Address, payment method, checkout info and
 * transaction details are then stored on the customer and in session before PlaceOrderAsync runs.
 * Success clears the checkout data and redirects to the completed page. Every failure after
 * execution goes through SubscriptionErrorAsync. The AJAX action saves the posted shipping option,
 * renders the editable totals block and returns it as JSON together with the option name and any
 * API validation warnings.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Tax;
using Nop.Web.Components;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Checkout;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using PayPalPaymentTransaction = MelveVo.Plugin.Payments.PayPalExpressCheckout.PayPalPaymentResult;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        #region Methods

        /// <summary>
        /// A blank token is replaced by subscription_id, so a return that carries only the
        /// subscription id can still be matched.
        /// </summary>
        public async Task<IActionResult> ConfirmRecurringPayment(string guid, string token, string subscription_id = null)
        {
            if (string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(subscription_id))
            {
                token = subscription_id;
            }

            if (_showDebugInformation)
            {
                await LogMessageAsync($"[Callback ConfirmRecurringPayment] START guid={guid}, token={token}, subscription_id={subscription_id}");
            }
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
            {
                return RedirectToRoute("ShoppingCart");
            }

            // Only a non-empty cart that contains recurring items may continue; anything else goes
            // back to the cart page.
            if (!await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
            {
                return RedirectToRoute("ShoppingCart");
            }

            // The token must match the PayPal id stored for this customer and store; on a mismatch
            // the "CST.Error" resource text is shown.
            if (!await ComparePayPalIdAsync(customer, token, store.Id))
            {
                var cstError = await _localizationService.GetResourceAsync("CST.Error");
                return await ErrorMessage(cstError);
            }

            // The parse result is ignored, so a missing or malformed guid leaves orderGuid as
            // Guid.Empty.
            Guid.TryParse(guid, out var orderGuid);
            //prepare a request for executing other PayPal methods
            var request = new PayPalPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                OrderGuid = orderGuid,
                Token = token
            };

            var executePaymentResult = await _paypalService.ExecuteBillingAgreementAsync(request);
            if (!executePaymentResult.Success)
            {
                // A failed execution that still carries a subscription transaction id goes through
                // the subscription failure handling with Guid.Empty as the order guid.
                if (!string.IsNullOrEmpty(executePaymentResult.SubscriptionTransactionId))
                {
                    return await SubscriptionErrorAsync(store.Id, customer, 
                        executePaymentResult, Guid.Empty, executePaymentResult.Errors);
                }

                // Otherwise the same lines go both to the customer's error page and to a warning
                // in the store log, followed by each PayPal error.
                var modelError = new ErrorMessageModel();
                modelError.Warnings.Add(await _localizationService.GetResourceAsync("Checkout.ConfirmOrder"));
                modelError.Warnings.Add($"Couldn't get customer info for token {token}.");

                var sbError = new StringBuilder();
                sbError.AppendLine(await _localizationService.GetResourceAsync("Checkout.ConfirmOrder"));
                sbError.AppendLine($"Couldn't get customer info for token {token}.");
                foreach (var error in executePaymentResult.Errors)
                {
                    sbError.AppendLine($"PayPal error: {error}");
                    modelError.Warnings.Add(error);
                }
                await _logger.WarningAsync(sbError.ToString());
                if (_showDebugInformation)
                {
                    await LogMessageAsync(sbError.ToString());
                }
                return await ErrorMessage(modelError);
            }
            // PayPal's address is synced to the customer before the payment method and session
            // data are saved.
            await SyncPayPalAddressAsync(customer, executePaymentResult);

            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName, store.Id);
            // The order guid and totals come from the execution result, not from the request built
            // above.
            var info = new PayPalExpressCheckoutInfo
            {
                PaymentMethodSystemName = PluginLog.SystemName,
                Token = token,
                OrderGuid = executePaymentResult.OrderGuid,
                OrderTotal = executePaymentResult.OrderTotal,
                OrderSubTotal = executePaymentResult.OrderSubTotal
            };

            await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo, info);
            // The returned model is discarded.
            await PrepareConfirmOrderModelAsync(cart);

            // Kiểm tra nếu là Pickup In Store -> Clear địa chỉ ship để tránh nhầm lẫn khi PayPal trả về
            var selectedPickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            // The shipping address is cleared only when pickup is allowed and a pickup point is
            // saved, and the change is written with UpdateCustomerAsync.
            if (_shippingSettings.AllowPickupInStore && selectedPickupPoint != null)
            {
                customer.ShippingAddressId = null;
                await _customerService.UpdateCustomerAsync(customer);
            }

            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName, store.Id);
            var ppPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName
            };
            // Without an order guid from PayPal, the request keeps its default guid; an error is
            // logged, but order placement still goes ahead.
            if (executePaymentResult.OrderGuid != Guid.Empty)
            {
                ppPaymentRequest.OrderGuid = executePaymentResult.OrderGuid;
            }
            else
            {
                await _logger.ErrorAsync($"PPE. Couldn't create order from a token {token}, process request is {ppPaymentRequest.OrderGuid}");
            }
            // Copies the authorization, capture and subscription results into a second session
            // entry under PaymentTransaction.
            var info2 = new PayPalPaymentTransaction
            {
                AvsResult = executePaymentResult.AvsResult,
                Cvv2Result = executePaymentResult.Cvv2Result,
                AuthorizationTransactionId = executePaymentResult.AuthorizationTransactionId,
                AuthorizationTransactionCode = executePaymentResult.AuthorizationTransactionCode,
                AuthorizationTransactionResult = executePaymentResult.AuthorizationTransactionResult,
                CaptureTransactionId = executePaymentResult.CaptureTransactionId,
                CaptureTransactionResult = executePaymentResult.CaptureTransactionResult,
                SubscriptionTransactionId = executePaymentResult.SubscriptionTransactionId,
                NewPaymentStatus = executePaymentResult.NewPaymentStatus
            };
            await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalExpressCheckoutDefaults.PaymentTransaction, info2);
            // The billing and shipping address emails are set to the email PayPal returned.
            await UpdateBillingAndShippingAddressEmailsAsync(customer, executePaymentResult.Email);

            PlaceOrderResult placeOrderResult;
            try
            {
                // Any exception from placement is logged and routed to SubscriptionErrorAsync with
                // an empty error list and the exception.
                placeOrderResult = await _orderProcessingService.PlaceOrderAsync(ppPaymentRequest);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"PPE. Error while placing order from a token {token}, process request is {ppPaymentRequest.OrderGuid}", exc);
                if (_showDebugInformation)
                {
                    await LogMessageAsync($"PlaceOrder exception: {exc.Message}");
                }
                return await SubscriptionErrorAsync(store.Id, customer,
                    executePaymentResult, ppPaymentRequest.OrderGuid, Array.Empty<string>(), exc);
            }

            if (placeOrderResult.Success)
            {
                //reset checkout data
                await _orderProcessingService.SetProcessPaymentRequestAsync(null);
                await _httpContextAccessor.HttpContext.Session.RemoveAsync(PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo);
                await _genericAttributeService.SaveAttributeAsync<string>(customer, PayPalExpressCheckoutDefaults.CreatedPayPalIdAttribute,
                    null, store.Id);
                var ppOrder = placeOrderResult.PlacedOrder;
                // A note that is hidden from the customer records the token on the placed order.
                await _orderService.InsertOrderNoteAsync(new OrderNote {
                    OrderId = ppOrder.Id,
                    Note = $"return data token = {token}",
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
            }

            if (_showDebugInformation)
            {
                await LogMessageAsync($"PlaceOrder failed: {string.Join(", ", placeOrderResult.Errors)}");
            }

            // A placement that fails without an exception passes the order processing errors to
            // the same subscription failure handling.
            return await SubscriptionErrorAsync(store.Id, customer, 
                executePaymentResult, ppPaymentRequest.OrderGuid, placeOrderResult.Errors);
        }
        public async Task<IActionResult> CancelRecurringPayment(string token)
        {
            // Unlike the other actions, this log line is written without checking the debug flag;
            // nothing else is changed.
            await LogMessageAsync($"[Callback CancelRecurringPayment] START token={token}");
            return RedirectToRoute("ShoppingCart");
        }
        #endregion

        #region AJAX
        /// <summary>
        /// POST only, with an antiforgery token required. useRewardPoints is only written to the
        /// log.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> AjaxOrderTotalsAsync(string shippingoption, bool useRewardPoints)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();

            if (_showDebugInformation)
            {
                await LogMessageAsync($"[AJAX AjaxOrderTotalsAsync] START shippingoption={shippingoption}, useRewardPoints={useRewardPoints}");
            }

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            if (!cart.Any())
            {
                // An empty cart returns success = false and no HTML.
                return Json(new { success = false });
            }

            if (_showDebugInformation)
            {
                await LogMessageAsync($"[AJAX AjaxOrderTotalsAsync] START shippingoption={shippingoption}");
            }
            // Carts that need shipping save the posted option; carts that don't have their
            // selected shipping option cleared.
            if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            {
                await SaveSelectedShippingOptionAsync(shippingoption, cart);
            }
            else
            {
                //no shipping required
                await _genericAttributeService.SaveAttributeAsync(customer,
                    NopCustomerDefaults.SelectedShippingOptionAttribute, null as ShippingOption, store.Id);
            }

            if (_showDebugInformation)
            {
                await LogMessageAsync($"[AJAX AjaxOrderTotalsAsync] After selecting shipping option, calling RenderViewComponentToStringAsync for OrderTotalsViewComponent");
            }

            var shippingOptionName = string.Empty;

            // The saved option is read back, so the returned name shows what was actually stored;
            // it is empty when nothing was stored.
            var shippingOption = await _genericAttributeService
                .GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);

            if (shippingOption != null)
            {
                shippingOptionName = shippingOption.Name;
            }

            var warningMessage = string.Empty;
            var info = await _httpContextAccessor.HttpContext.Session.GetAsync<PayPalExpressCheckoutInfo>(PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo);
            // Validation warnings are built only when earlier PayPal checkout info is in session,
            // and they are joined with "<br/>".
            if (info != null)
            {
                var warnings = await GetApiValidationErrorsAsync(cart, info.OrderSubTotal, info.CurrencyCode, info.OrderTotal);
                warningMessage = string.Join("<br/>", warnings);
            }

            // The totals are rendered as editable HTML from OrderTotalsViewComponent, to replace
            // the block on the page.
            var result =
                await RenderViewComponentToStringAsync(typeof(OrderTotalsViewComponent), new { isEditable = true });

            return Json(new { success = true, updateordertotalshtml = result, shippingoptionname = shippingOptionName, warningmessage = warningMessage });
        }
        #endregion
    }
}

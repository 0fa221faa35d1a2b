using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Core.Http.Extensions;
using Nop.Web.Framework.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    /// <summary>
    /// Represents the payment controller for PayPal
    /// </summary>
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        #region Methods

        /// <summary>
        /// Gets configured shipping rate computation methods
        /// </summary>
        /// <param name="shippingRateComputationMethodSystemName">Shipping rate computation method system name</param>
        /// <returns>Shipping rate computation method system name</returns>
        protected async Task<string> UpdateShippingRateComputationMethodSystemNameAsync(string shippingRateComputationMethodSystemName)
        {
            if (string.IsNullOrWhiteSpace(shippingRateComputationMethodSystemName))
                return shippingRateComputationMethodSystemName;

            var allRateComputationMethods = await _shippingPluginManager.LoadActivePluginsAsync(await _workContext.GetCurrentCustomerAsync(),
                (await _storeContext.GetCurrentStoreAsync()).Id);

            if (allRateComputationMethods.Count(method => method.PluginDescriptor.SystemName == shippingRateComputationMethodSystemName) > 0)
                return shippingRateComputationMethodSystemName;

            if (allRateComputationMethods.Count(method => method.PluginDescriptor.SystemName == PayPalExpressCheckoutDefaults.ShippingByWeightandToMethodSystemName) > 0)
                return PayPalExpressCheckoutDefaults.ShippingByWeightandToMethodSystemName;

            return shippingRateComputationMethodSystemName;
        }

        /// <summary>
        /// Cancels the refunded order
        /// </summary>
        /// <param name="payment">PayPal payment result</param>
        /// <param name="orderGuid">Order guid</param>
        /// <param name="errors">Error list</param>
        /// <param name="exc">Exception</param>
        /// <param name="customer">Customer</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected async Task<IActionResult> CancelRefundedOrderAsync(PayPalPaymentResult payment, Guid orderGuid, IEnumerable<string> errors, Exception exc, Customer customer, int storeId)
        {
            var transactionInfo = $"(PayPal capture transaction ID = {payment.CaptureTransactionId}, " +
                $"PayPal authorization payment ID = {payment.AuthorizationTransactionId}, " +
                $"PayPal subscription ID = {payment.SubscriptionTransactionId}";

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            if (order is not null)
            {
                await _logger.ErrorAsync($"PayPal pdt error for cancellation or re-order {order.Id}. Additional information {transactionInfo}. " +
                    $"Errors: {string.Join(", ", errors)}", exc);

                //delete newly added PayPal ID for which the error occurred
                await _genericAttributeService.SaveAttributeAsync<string>(customer,
                    PayPalExpressCheckoutDefaults.CreatedPayPalIdAttribute, null, storeId);

                return RedirectToRoute("OrderDetails", new { orderId = order.Id });
            }

            //empty current payment data
            await _httpContextAccessor.HttpContext.Session.RemoveAsync(PayPalExpressCheckoutDefaults.PaymentTransaction);
            //empty current IPN data
            await _httpContextAccessor.HttpContext.Session.RemoveAsync("PayPalSubscriptionTransaction");

            //delete newly added PayPal ID for which the error occurred
            await _genericAttributeService.SaveAttributeAsync<string>(customer,
                PayPalExpressCheckoutDefaults.CreatedPayPalIdAttribute, null, storeId);

            var reversed = await _paypalService.ReversePaymentAsync(storeId, payment);

            await _logger.ErrorAsync($"PayPal pdt error. Additional information {transactionInfo}. Cancellation or reissue order {orderGuid}. Refund was done: {reversed}. " +
                (reversed ? "" : "Refund was not done. ") +
                (string.IsNullOrEmpty(payment.SubscriptionTransactionId) ? "" : "Subscription was not canceled. ") +
                "Errors: " +
                string.Join(", ", errors), exc);

            var fullyReversed = reversed && string.IsNullOrEmpty(payment.SubscriptionTransactionId);
            var notValidateMessage = fullyReversed ? "NonValidateOrder.Preorder" : "NonValidateOrder";
            //error message in case an exception was thrown while create and process an order
            var errorMessageText = await _localizationService.GetResourceAsync(notValidateMessage);
            //if there is no more specific message
            if (string.IsNullOrWhiteSpace(errorMessageText))
            {
                //then use a default one
                errorMessageText = fullyReversed ? "PayPal IPN. Error while process an order in time of preorder" : "PayPal PDT. Error while process an order";
            }

            var model = new ErrorMessageModel();
            model.Warnings.Add(errorMessageText);
            foreach (var error in errors)
                model.Warnings.Add(error);

            return await ErrorMessage(model);
        }

        #endregion
    }
}

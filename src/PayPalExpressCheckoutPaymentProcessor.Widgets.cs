/*
 * Decides how the payment processor presents itself. PaymentMethodType is Standard only when the
 * checkout page is enabled and the shopping cart is not; every other combination gives Button.
 * GetWidgetZonesAsync builds the list of public widget zones from the settings flags, and adds the
 * checkout payment-method zones only in Button mode. Both members read the settings through the
 * _paypalPaymentSettings alias.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Components;
using Nop.Services.Cms;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Represents the PayPal Express Checkout payment processor implementation
    /// </summary>
    public partial class PayPalExpressCheckoutPaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
    {
        private PayPalExpressCheckoutPaymentSettings _paypalPaymentSettings => _paymentSettings;

        #region Properies

        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType => _paypalPaymentSettings.EnableCheckoutPage
            && !_paypalPaymentSettings.EnableShoppingCart
            ? PaymentMethodType.Standard
            : PaymentMethodType.Button;

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns>Widget zones</returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // A new list is built on each call, so a change to the settings shows up the next time
            // zones are requested.
            var result = new List<string>();

            if (_paypalPaymentSettings.EnableProductView)
                result.Add(PublicWidgetZones.ProductDetailsAddInfo);

            if (_paypalPaymentSettings.EnableCheckoutPage)
            {
                // The body-end zone is added whenever the checkout page is enabled, whatever the
                // method type.
                result.Add(PublicWidgetZones.BodyEndHtmlTagBefore);
                // In Standard mode the payment-method-bottom zones are skipped. For example,
                // checkout page on and cart off gives Standard, so only BodyEndHtmlTagBefore is
                // added here.
                if (PaymentMethodType == PaymentMethodType.Button)
                {
                    result.Add(PublicWidgetZones.OpCheckoutPaymentMethodBottom);
                    result.Add(PublicWidgetZones.CheckoutPaymentMethodBottom);
                }
            }

            // The list is filled synchronously, and Task.FromResult wraps it to fit the async
            // interface.
            return Task.FromResult<IList<string>>(result);
        }

        #endregion
    }
}

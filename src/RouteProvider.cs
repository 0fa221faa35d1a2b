/*
 * Registers the plugin's endpoints, each mapped to an action on the PayPalExpressCheckoutPayment
 * controller. The webhook, payment-creation and shipping-change routes use fixed paths. The
 * confirm and cancel routes for orders and recurring payments are prefixed with the language
 * pattern, so those pages can carry the storefront language in their URL.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Represents plugin route provider
    /// </summary>
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // The pattern comes from the base provider and is reused by the four confirm and
            // cancel routes below.
            var langPattern = GetLanguageRoutePattern();
            // The slash is appended once here so each prefixed route can add its path directly;
            // for a pattern P the confirm route becomes P/paypalexpresscheckout/confirmorder/.
            langPattern += "/";

            // The webhook route sits under plugins/ and has no language prefix, so its URL does
            // not depend on the language.
            endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.Webhook",
               "plugins/paypalexpresscheckout/Webhook/",
               new { controller = "PayPalExpressCheckoutPayment", action = "WebhookEventsHandler" });

            // This route and the two shipping-change routes below are unprefixed, so each keeps a
            // single fixed URL.
            endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.CreatePayment",
                "paypalexpresscheckout/createpayment/",
                new { controller = "PayPalExpressCheckoutPayment", action = "CreatePayment" });

            endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.ShippingAddressChange", "paypalexpresscheckout/shippingaddresschange/",
                new { controller = "PayPalExpressCheckoutPayment", action = "ShippingAddressChange" });

            endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.ShippingOptionChange", "paypalexpresscheckout/shippingoptionchange/",
                    new { controller = "PayPalExpressCheckoutPayment", action = "ShippingOptionChange" });

            // From here on, each route is prefixed with the language pattern built above.
            endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.ConfirmOrder",
                langPattern + "paypalexpresscheckout/confirmorder/",
                new { controller = "PayPalExpressCheckoutPayment", action = "ConfirmOrder" });

            endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.CancelOrder",
                langPattern + "paypalexpresscheckout/cancelorder/",
                new { controller = "PayPalExpressCheckoutPayment", action = "CancelOrder" });

            endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.ConfirmRecurringPayment",
                langPattern + "paypalexpresscheckout/confirmrecurringpayment/",
                new { controller = "PayPalExpressCheckoutPayment", action = "ConfirmRecurringPayment" });

            endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.CancelRecurringPayment",
                langPattern + "paypalexpresscheckout/cancelrecurringpayment/",
                new { controller = "PayPalExpressCheckoutPayment", action = "CancelRecurringPayment" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => -100;
    }
}

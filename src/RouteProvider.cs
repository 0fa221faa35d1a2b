using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout;
public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    public RouteProvider() { }

    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        var pattern = $"{GetLanguageRoutePattern()}/";

        endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.Webhook", "plugins/paypalexpresscheckout/Webhook/",
           new { controller = "PayPalExpressCheckoutPayment", action = "WebhookEventsHandler" });

        endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.CreatePayment", "paypalexpresscheckout/createpayment/",
            new { controller = "PayPalExpressCheckoutPayment", action = "CreatePayment" });

        endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.ShippingAddressChange", "paypalexpresscheckout/shippingaddresschange/",
            new { controller = "PayPalExpressCheckoutPayment", action = "ShippingAddressChange" });

        endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.ShippingOptionChange", "paypalexpresscheckout/shippingoptionchange/",
                new { controller = "PayPalExpressCheckoutPayment", action = "ShippingOptionChange" });

        endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.ConfirmOrder", pattern + "paypalexpresscheckout/confirmorder/",
                 new { controller = "PayPalExpressCheckoutPayment", action = "ConfirmOrder" });

        endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.CancelOrder", pattern + "paypalexpresscheckout/cancelorder/",
                 new { controller = "PayPalExpressCheckoutPayment", action = "CancelOrder" });


        endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.ConfirmRecurringPayment", pattern + "paypalexpresscheckout/confirmrecurringpayment/",
                new { controller = "PayPalExpressCheckoutPayment", action = "ConfirmRecurringPayment" });

        endpointRouteBuilder.MapControllerRoute("MelveVo.PayPalExpressCheckout.CancelRecurringPayment", pattern + "paypalexpresscheckout/cancelrecurringpayment/",
                new { controller = "PayPalExpressCheckoutPayment", action = "CancelRecurringPayment" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => -100;
}

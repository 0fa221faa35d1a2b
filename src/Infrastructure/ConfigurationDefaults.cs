namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Infrastructure
{
    /// <summary>
    /// Store-relative URLs that PayPal sends the buyer back to (routes of RouteProvider)
    /// </summary>
    public static class ConfigurationDefaults
    {
        public static string PayPalReturnUrl => "paypalexpresscheckout/confirmorder/";

        public static string PayPalCancelUrl => "paypalexpresscheckout/cancelorder/";
    }
}

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Session keys under their other names (the same keys as PayPalExpressCheckoutDefaults)
    /// </summary>
    public static class Constants
    {
        public static string PAYPAL_PAYMENT_INFO => PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo;

        public static string PAYPAL_PAYMENT_TRANSACTION => PayPalExpressCheckoutDefaults.PaymentTransaction;
    }
}

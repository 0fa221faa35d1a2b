/*
 * Plain string constants, each with numbered placeholders that callers fill, except
 * NoInvoiceNumber, which has none.
 */
namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain
{
    /// <summary>
    /// Texts of the webhook log and order notes
    /// </summary>
    public static class PayPalExpressCheckoutLocales
    {
        public const string RestError = "PayPal REST error: {0}";
        /// <summary>
        /// Arguments in order are the PayPal total, the store total and the order number: "10.00",
        /// "12.00" and 42 give "The PayPal total 10.00 does not match the total 12.00 of order
        /// #42."
        /// </summary>
        public const string OrdersDoNotMatch = "The PayPal total {0} does not match the total {1} of order #{2}.";
        public const string FraudFilterErrors = "PayPal fraud filter: {0}";
        public const string NoInvoiceNumber = "No order has the PayPal invoice number.";
        public const string ApiError = "PayPal API error: {0} ({1})";
        public const string PaymentFieldError = "PayPal field {0}: {1}";
        public const string PaymentFieldErrorLog = "Field {0}: {1}";
    }
}

/*
 * Holds lower-case type and state values of PayPal v1 resources, one field name and two error
 * format strings, grouped into nested static classes. Each type and state value is a CodeValue
 * created once per static class.
 */
namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain
{
    /// <summary>
    /// Values of PayPal's v1 REST resources as they stand in webhook events (lower case)
    /// </summary>
    public static class Code
    {
        /// <summary>
        /// Does not override Equals, so two CodeValue objects with the same text are not equal, and
        /// incoming text must be compared with Value.
        /// </summary>
        public class CodeValue
        {
            public CodeValue(string value)
            {
                Value = value;
            }

            public string Value { get; }
        }

        public static class WebhookLinks
        {
            public static class ResourceTypesEnum
            {
                public static CodeValue Sale { get; } = new CodeValue("sale");
                public static CodeValue Refund { get; } = new CodeValue("refund");
            }
        }

        public static class Sales
        {
            public static class PaymentStatesEnum
            {
                public static CodeValue Completed { get; } = new CodeValue("completed");
                public static CodeValue Denied { get; } = new CodeValue("denied");
            }
        }

        public static class Payments
        {
            public static class PaymentStatesEnum
            {
                public static CodeValue Completed { get; } = new CodeValue("completed");
            }

            public static class Fields
            {
                /// <summary>
                /// A snake-case field name of a v1 payment, not a value.
                /// </summary>
                public const string InvoiceNumber = "invoice_number";
            }
        }

        public static class Errors
        {
            public const string ErrorSale = "PayPal denied the payment. {0}";
            /// <summary>
            /// Two arguments, e.g. "Maximum amount" and "DENY" give "Fraud filter: Maximum amount
            /// (DENY)".
            /// </summary>
            public const string FraudFilterDetails = "Fraud filter: {0} ({1})";
        }
    }
}

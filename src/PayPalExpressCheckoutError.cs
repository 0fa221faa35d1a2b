/*
 * Serializable record of a failed PayPal Express Checkout attempt, holding store, customer and
 * order identifiers, totals, PayPal payment, payer and token values, and a list of warnings.
 */
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    [Serializable]
    public class PayPalExpressCheckoutError
    {
        public PayPalExpressCheckoutError()
        {
            // Starts with an empty list so warnings can be added without a null check.
            Warnings = new List<string>();
        }

        public int StoreId { get; set; }
        public int CustomerId { get; set; }

        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal OrderSubTotal { get; set; }
        public IList<string> Warnings { get; set; }
        public bool CloseTransaction { get; set; }
        public string PaymentID { get; set; }
        public string PayerID { get; set; }
        public string Token { get; set; }
    }
}

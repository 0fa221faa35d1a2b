/*
 * Serializable snapshot of a PayPal Express Checkout payment: store, customer and order identity,
 * totals, PayPal payment, payer and token values, payer email and currency, plus recurring-payment
 * settings.
 */
using System;

using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    [Serializable]
    public class PayPalExpressCheckoutInfo
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }

        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal OrderSubTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string PaymentID { get; set; }
        public string PayerID { get; set; }
        public string Token { get; set; }
        public string Email { get; set; }
        public string CurrencyCode { get; set; }
        public int InitialOrderId { get; set; }
        /// <summary>
        /// The recurring schedule is a cycle length, a period unit from nopCommerce's
        /// RecurringProductCyclePeriod, and a total cycle count.
        /// </summary>
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
    }
}

/*
 * Serializable request data for a PayPal payment: an optional order total, transaction, payer and
 * token values, address-source flags and recurring-payment settings.
 */
using System;

using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    [Serializable]
    public class PayPalPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }

        public Guid OrderGuid { get; set; }
        /// <summary>
        /// Nullable and defaulting to null, so an absent total can be told apart from a zero one.
        /// </summary>
        public decimal? OrderTotal { get; set; } = null;
        public string TransactionId { get; set; }

        public string PayerId { get; set; }
        public string Token { get; set; }
        public bool UseNopShippingAddress { get; set; } = false;
        public bool UseNopBillingAddress { get; set; } = false;

        public int InitialOrderId { get; set; } = 0;
        public int RecurringCycleLength { get; set; } = 0;
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; } = 0;
    }
}

/*
 * Carries the outcome of a PayPal call: order identity and amounts, payer and address details,
 * authorization, capture and subscription ids, card check results and a list of errors. Success is
 * computed rather than stored, and is true exactly when Errors is empty, so callers record
 * failures through AddError and then read Success. Both classes are marked Serializable. The
 * nested PayPalAddress holds address text together with nullable nopCommerce country and state
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout;

/// <summary>
/// Result of a PayPal service call; also kept in the session (as JSON) until the order is placed
/// </summary>
[Serializable]
public class PayPalPaymentResult
{
    public Guid OrderGuid { get; set; }
    public string OrderGuidSource { get; set; }
    public decimal OrderTotal { get; set; }
    public decimal OrderSubTotal { get; set; }
    public string CurrencyCode { get; set; }

    /// <summary>
    /// PayPal order id
    /// </summary>
    public string TransactionId { get; set; }

    /// <summary>
    /// PayPal subscription id
    /// </summary>
    public string Token { get; set; }

    public string ApprovalUrl { get; set; }

    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string PhoneNumber { get; set; }
    public string CountryCode { get; set; }
    public PayPalAddress ShippingAddress { get; set; }
    public PayPalAddress BillingAddress { get; set; }

    public string AuthorizationTransactionId { get; set; }
    public string AuthorizationTransactionCode { get; set; }
    public string AuthorizationTransactionResult { get; set; }
    public string CaptureTransactionId { get; set; }
    public string CaptureTransactionResult { get; set; }
    public string SubscriptionTransactionId { get; set; }
    /// <summary>
    /// Starts as Pending, so a result whose status is never assigned still reports Pending.
    /// </summary>
    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;

    public string AvsResult { get; set; }
    public string Cvv2Result { get; set; }
    public string CardBrand { get; set; }
    public string PaidWith { get; set; }
    public string PayerAccount { get; set; }

    /// <summary>
    /// Starts as an empty list, so a fresh result counts as successful until the first error is
    /// added. Success calls Any() on this list, so it must not be set to null.
    /// </summary>
    public IList<string> Errors { get; set; } = new List<string>();

    public bool Success => !Errors.Any();

    public void AddError(string error)
    {
        Errors.Add(error);
    }

    /// <summary>
    /// Address as returned by PayPal, mapped to nopCommerce ids
    /// </summary>
    [Serializable]
    public class PayPalAddress
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string ZipPostalCode { get; set; }
        /// <summary>
        /// These ids stay null until FillAddressAsync finds a matching nopCommerce country and
        /// state.
        /// </summary>
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
    }
}

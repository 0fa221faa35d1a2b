/*
 * Maps PayPal webhook registrations and the event bodies PayPal posts to the store, through
 * Newtonsoft attribute names. An event keeps its resource as a raw JObject whose shape varies with
 * the event type. The capture, refund and sale classes here are typed shapes that the resource can
 * be turned into with JObject.ToObject. Capture and refund have the same five fields but stay
 * separate classes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;

// PayPal REST v1 webhooks and the events PayPal posts to the store

public class PayPalWebhook
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("event_types")]
    public List<PayPalWebhookEventType> EventTypes { get; set; }
}

public class PayPalWebhookEventType
{
    [JsonProperty("name")]
    public string Name { get; set; }
}

public class PayPalWebhookEvent
{
    /// <summary>
    /// Dotted upper-case name such as PAYMENT.CAPTURE.COMPLETED.
    /// </summary>
    [JsonProperty("event_type")]
    public string EventType { get; set; }

    /// <summary>
    /// Lower-case type of the resource, e.g. "sale" or "refund", as held in
    /// Code.WebhookLinks.ResourceTypesEnum.
    /// </summary>
    [JsonProperty("resource_type")]
    public string ResourceType { get; set; }

    [JsonProperty("summary")]
    public string Summary { get; set; }

    /// <summary>
    /// Untyped, so nothing is checked when the event is read; reading a field that the resource
    /// does not have yields null.
    /// </summary>
    [JsonProperty("resource")]
    public JObject Resource { get; set; }
}

/// <summary>
/// Capture or authorization resource of a webhook event
/// </summary>
public class PayPalWebhookCapture
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("amount")]
    public PayPalMoney Amount { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }
}

/// <summary>
/// Refund resource of a webhook event
/// </summary>
public class PayPalWebhookRefund
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("amount")]
    public PayPalMoney Amount { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }
}

/// <summary>
/// Sale resource (v1) of a subscription payment event
/// </summary>
public class PayPalSubscriptionSaleResource
{
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// Both state and status are mapped, so whichever the body carries gets filled and the other
    /// stays null; Code.Sales.PaymentStatesEnum holds the lower-case state values.
    /// </summary>
    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    /// <summary>
    /// The id of the subscription the sale was charged for, i.e. a PayPalSubscription.Id.
    /// </summary>
    [JsonProperty("billing_agreement_id")]
    public string BillingAgreementId { get; set; }

    [JsonProperty("amount")]
    public PayPalSaleAmount Amount { get; set; }
}

public class PayPalSaleAmount
{
    /// <summary>
    /// The v1 sale total as text; this class has no currency field.
    /// </summary>
    [JsonProperty("total")]
    public string Total { get; set; }
}

/*
 * Maps PayPal v1 catalog product, billing plan and subscription bodies through Newtonsoft
 * attribute names. A plan points at a product through ProductId and holds ordered billing cycles,
 * each with a frequency and a fixed price, plus payment preferences. A subscription points at a
 * plan through PlanId and carries the subscriber and its return and cancel URLs. Numeric and
 * boolean fields are plain value types, so a field that is missing from a response reads as 0 or
 * false, not as null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;

// PayPal REST v1 catalog products, billing plans and subscriptions

public class PayPalProduct
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// PayPal product category such as PHYSICAL, DIGITAL or SERVICE.
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}

public class PayPalBillingPlan
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("product_id")]
    public string ProductId { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    /// <summary>
    /// Cycles run in order of their Sequence, e.g. sequence 1 TRIAL before sequence 2 REGULAR.
    /// </summary>
    [JsonProperty("billing_cycles")]
    public List<PayPalBillingCycle> BillingCycles { get; set; }

    [JsonProperty("payment_preferences")]
    public PayPalPaymentPreferences PaymentPreferences { get; set; }
}

public class PayPalBillingCycle
{
    [JsonProperty("frequency")]
    public PayPalFrequency Frequency { get; set; }

    [JsonProperty("tenure_type")]
    public string TenureType { get; set; }

    [JsonProperty("sequence")]
    public int Sequence { get; set; }

    /// <summary>
    /// PayPal treats 0 as no limit for a regular cycle, and 0 is also what a missing value reads
    /// as.
    /// </summary>
    [JsonProperty("total_cycles")]
    public int TotalCycles { get; set; }

    [JsonProperty("pricing_scheme")]
    public PayPalPricingScheme PricingScheme { get; set; }
}

public class PayPalFrequency
{
    [JsonProperty("interval_unit")]
    public string IntervalUnit { get; set; }

    /// <summary>
    /// Combined with the unit, e.g. MONTH and 3 bill once every three months.
    /// </summary>
    [JsonProperty("interval_count")]
    public int IntervalCount { get; set; }
}

public class PayPalPricingScheme
{
    [JsonProperty("fixed_price")]
    public PayPalMoney FixedPrice { get; set; }
}

public class PayPalPaymentPreferences
{
    /// <summary>
    /// True lets PayPal collect an unpaid amount in the next billing cycle.
    /// </summary>
    [JsonProperty("auto_bill_outstanding")]
    public bool AutoBillOutstanding { get; set; }

    [JsonProperty("setup_fee")]
    public PayPalMoney SetupFee { get; set; }

    [JsonProperty("setup_fee_failure_action")]
    public string SetupFeeFailureAction { get; set; }

    /// <summary>
    /// Number of failed payments PayPal allows before it suspends the subscription.
    /// </summary>
    [JsonProperty("payment_failure_threshold")]
    public int PaymentFailureThreshold { get; set; }
}

public class PayPalSubscription
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("plan_id")]
    public string PlanId { get; set; }

    /// <summary>
    /// Kept as a string, so no date conversion happens on reading or writing.
    /// </summary>
    [JsonProperty("start_time")]
    public string StartTime { get; set; }

    /// <summary>
    /// Comes back in the custom_id of the subscription's sale resources in webhook events.
    /// </summary>
    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("subscriber")]
    public PayPalSubscriber Subscriber { get; set; }

    [JsonProperty("application_context")]
    public PayPalSubscriptionContext ApplicationContext { get; set; }

    [JsonProperty("links")]
    public List<PayPalLink> Links { get; set; }
}

public class PayPalSubscriber
{
    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }

    [JsonProperty("name")]
    public PayPalName Name { get; set; }

    [JsonProperty("shipping_address")]
    public PayPalSubscriberShipping ShippingAddress { get; set; }
}

public class PayPalSubscriberShipping
{
    [JsonProperty("name")]
    public PayPalName Name { get; set; }

    [JsonProperty("address")]
    public PayPalAddressPortable Address { get; set; }
}

/// <summary>
/// Same three fields as PayPalApplicationContext, kept in a class of its own for subscriptions.
/// </summary>
public class PayPalSubscriptionContext
{
    [JsonProperty("return_url")]
    public string ReturnUrl { get; set; }

    [JsonProperty("cancel_url")]
    public string CancelUrl { get; set; }

    [JsonProperty("user_action")]
    public string UserAction { get; set; }
}

public class PayPalSubscriptionCancelRequest
{
    /// <summary>
    /// Free text that PayPal stores with the cancellation.
    /// </summary>
    [JsonProperty("reason")]
    public string Reason { get; set; }
}

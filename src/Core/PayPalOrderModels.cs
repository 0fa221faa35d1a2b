/*
 * Maps the JSON bodies of PayPal v2 orders and payments to plain classes through Newtonsoft
 * attribute names. A create request nests the payer, the purchase units (amount with breakdown,
 * items, shipping) and an application context. The order response reuses the same purchase unit
 * and payer classes, so what is sent and what is read back share one shape. Capture, refund and
 * patch bodies stand on their own. Every amount is carried as a string, so formatting numbers is
 * left to whoever fills the models, and no class checks its own values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;

// PayPal REST v2 orders and payments (https://developer.paypal.com/docs/api/orders/v2/, /payments/v2/)

public class PayPalMoney
{
    /// <summary>
    /// Three-letter ISO 4217 code such as USD; nothing here checks it against Value.
    /// </summary>
    [JsonProperty("currency_code")]
    public string CurrencyCode { get; set; }

    /// <summary>
    /// Written exactly as given, e.g. "10.50", so Newtonsoft adds no rounding; if a caller formats
    /// with a culture that uses a comma separator, the comma goes into the JSON.
    /// </summary>
    [JsonProperty("value")]
    public string Value { get; set; }
}

/// <summary>
/// Repeats PayPalMoney's two fields instead of inheriting them, and adds a breakdown; it serves as
/// the purchase unit amount.
/// </summary>
public class PayPalAmountWithBreakdown
{
    [JsonProperty("currency_code")]
    public string CurrencyCode { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }

    /// <summary>
    /// When set, PayPal expects the parts to add up to Value: item total plus shipping plus tax
    /// minus discount, e.g. 20.00 + 5.00 + 1.90 - 2.00 = 24.90.
    /// </summary>
    [JsonProperty("breakdown")]
    public PayPalBreakdown Breakdown { get; set; }
}

/// <summary>
/// Each part is a full PayPalMoney and carries its own currency code.
/// </summary>
public class PayPalBreakdown
{
    /// <summary>
    /// PayPal expects the sum of unit amount times quantity over all items, e.g. two at 4.50 and
    /// one at 11.00 give 20.00.
    /// </summary>
    [JsonProperty("item_total")]
    public PayPalMoney ItemTotal { get; set; }

    [JsonProperty("shipping")]
    public PayPalMoney Shipping { get; set; }

    [JsonProperty("tax_total")]
    public PayPalMoney TaxTotal { get; set; }

    /// <summary>
    /// Given as a positive amount that is subtracted, not as a negative value.
    /// </summary>
    [JsonProperty("discount")]
    public PayPalMoney Discount { get; set; }
}

/// <summary>
/// Plugin-internal line item (prices as invariant strings); turned into <see cref="PayPalItemRequest"/> before sending
/// </summary>
public class PayPalItemInternal
{
    public string Name { get; set; }
    /// <summary>
    /// Unit price as invariant text, e.g. "4.50", ready to become a unit_amount value without
    /// reformatting.
    /// </summary>
    public string Price { get; set; }
    /// <summary>
    /// Kept as text because the request's quantity field is a string too.
    /// </summary>
    public string Quantity { get; set; }
    public string Currency { get; set; }
    public string Sku { get; set; }
}

public class PayPalItemRequest
{
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// Price of a single unit; the line total (unit amount times quantity) is not sent.
    /// </summary>
    [JsonProperty("unit_amount")]
    public PayPalMoney UnitAmount { get; set; }

    /// <summary>
    /// A string holding a whole number, e.g. "3", not a JSON number.
    /// </summary>
    [JsonProperty("quantity")]
    public string Quantity { get; set; }

    [JsonProperty("sku")]
    public string Sku { get; set; }
}

public class PayPalShippingOption
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>
    /// A plain bool, so it reads as false when absent and, with default serializer settings, is
    /// written as false when never set.
    /// </summary>
    [JsonProperty("selected")]
    public bool Selected { get; set; }

    [JsonProperty("amount")]
    public PayPalMoney Amount { get; set; }
}

public class PayPalName
{
    /// <summary>
    /// Either full_name or the given name and surname parts may be filled; the rest stay null.
    /// </summary>
    [JsonProperty("full_name")]
    public string FullName { get; set; }

    [JsonProperty("given_name")]
    public string GivenName { get; set; }

    [JsonProperty("surname")]
    public string Surname { get; set; }
}

/// <summary>
/// In PayPal's portable format, admin_area_2 is the city or town and admin_area_1 is the state,
/// province or region; country_code is a two-letter code.
/// </summary>
public class PayPalAddressPortable
{
    [JsonProperty("address_line_1")]
    public string AddressLine1 { get; set; }

    [JsonProperty("address_line_2")]
    public string AddressLine2 { get; set; }

    [JsonProperty("admin_area_2")]
    public string AdminArea2 { get; set; }

    [JsonProperty("admin_area_1")]
    public string AdminArea1 { get; set; }

    [JsonProperty("postal_code")]
    public string PostalCode { get; set; }

    [JsonProperty("country_code")]
    public string CountryCode { get; set; }
}

public class PayPalPhone
{
    /// <summary>
    /// The extra class reproduces the JSON nesting phone.phone_number.national_number.
    /// </summary>
    [JsonProperty("phone_number")]
    public PayPalPhoneNumber PhoneNumber { get; set; }
}

public class PayPalPhoneNumber
{
    [JsonProperty("national_number")]
    public string NationalNumber { get; set; }
}

/// <summary>
/// Payer of an order: sent on create, read back from the order
/// </summary>
public class PayPalPayerRequest
{
    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }

    [JsonProperty("name")]
    public PayPalName Name { get; set; }

    [JsonProperty("phone")]
    public PayPalPhone Phone { get; set; }

    [JsonProperty("address")]
    public PayPalAddressPortable Address { get; set; }
}

/// <summary>
/// Shipping of a purchase unit: sent on create, read back from the order
/// </summary>
public class PayPalShippingRequest
{
    [JsonProperty("name")]
    public PayPalName Name { get; set; }

    [JsonProperty("address")]
    public PayPalAddressPortable Address { get; set; }

    /// <summary>
    /// Shipping choices shown at PayPal; when null, none are offered.
    /// </summary>
    [JsonProperty("options")]
    public List<PayPalShippingOption> Options { get; set; }
}

/// <summary>
/// Purchase unit: sent on create, read back from the order (with its payments)
/// </summary>
public class PayPalPurchaseUnitRequest
{
    /// <summary>
    /// Captures and webhook capture and refund resources carry an invoice_id as well, so this value
    /// can link a PayPal payment back to a store order.
    /// </summary>
    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    /// <summary>
    /// Free text that comes back in the custom_id of captures and webhook resources.
    /// </summary>
    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("amount")]
    public PayPalAmountWithBreakdown Amount { get; set; }

    [JsonProperty("items")]
    public List<PayPalItemRequest> Items { get; set; }

    [JsonProperty("shipping")]
    public PayPalShippingRequest Shipping { get; set; }

    [JsonProperty("payments")]
    public PayPalPaymentCollection Payments { get; set; }
}

public class PayPalPaymentCollection
{
    // authorizations carry the same fields the plugin reads on captures
    [JsonProperty("authorizations")]
    public List<PayPalCaptureResponse> Authorizations { get; set; }

    [JsonProperty("captures")]
    public List<PayPalCaptureResponse> Captures { get; set; }
}

public class PayPalApplicationContext
{
    [JsonProperty("return_url")]
    public string ReturnUrl { get; set; }

    [JsonProperty("cancel_url")]
    public string CancelUrl { get; set; }

    /// <summary>
    /// PayPal knows CONTINUE and PAY_NOW here, and the value changes the button the buyer sees when
    /// approving.
    /// </summary>
    [JsonProperty("user_action")]
    public string UserAction { get; set; }
}

/// <summary>
/// A wanted link is picked out of a list by its Rel value.
/// </summary>
public class PayPalLink
{
    [JsonProperty("href")]
    public string Href { get; set; }

    [JsonProperty("rel")]
    public string Rel { get; set; }
}

public class PayPalOrderRequest
{
    /// <summary>
    /// PayPal accepts CAPTURE or AUTHORIZE, in parallel with the authorize and
    /// authorize-and-capture transaction modes of the settings.
    /// </summary>
    [JsonProperty("intent")]
    public string Intent { get; set; }

    [JsonProperty("payer")]
    public PayPalPayerRequest Payer { get; set; }

    [JsonProperty("purchase_units")]
    public List<PayPalPurchaseUnitRequest> PurchaseUnits { get; set; }

    [JsonProperty("application_context")]
    public PayPalApplicationContext ApplicationContext { get; set; }
}

public class PayPalOrderResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// Order state as text, e.g. CREATED, APPROVED or COMPLETED; no enum is used, so it is compared
    /// as a plain string.
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("payer")]
    public PayPalPayerRequest Payer { get; set; }

    /// <summary>
    /// Only the member for the method the buyer used is present in the JSON; all the others stay
    /// null.
    /// </summary>
    [JsonProperty("payment_source")]
    public PayPalPaymentSourceResponse PaymentSource { get; set; }

    [JsonProperty("purchase_units")]
    public List<PayPalPurchaseUnitRequest> PurchaseUnits { get; set; }

    [JsonProperty("links")]
    public List<PayPalLink> Links { get; set; }
}

public class PayPalPaymentSourceResponse
{
    [JsonProperty("card")]
    public PayPalCardResponse Card { get; set; }

    [JsonProperty("apple_pay")]
    public PayPalCardWalletResponse ApplePay { get; set; }

    [JsonProperty("google_pay")]
    public PayPalCardWalletResponse GooglePay { get; set; }

    [JsonProperty("paypal")]
    public PayPalWalletResponse PayPal { get; set; }

    [JsonProperty("venmo")]
    public PayPalWalletResponse Venmo { get; set; }
}

public class PayPalCardResponse
{
    [JsonProperty("brand")]
    public string Brand { get; set; }

    /// <summary>
    /// Only the trailing digits of the card number, as PayPal returns them.
    /// </summary>
    [JsonProperty("last_digits")]
    public string LastDigits { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }
}

/// <summary>
/// Apple Pay / Google Pay payment source
/// </summary>
public class PayPalCardWalletResponse
{
    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }

    [JsonProperty("card")]
    public PayPalCardResponse Card { get; set; }
}

/// <summary>
/// PayPal / Venmo payment source
/// </summary>
public class PayPalWalletResponse
{
    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }

    [JsonProperty("account_id")]
    public string AccountId { get; set; }

    [JsonProperty("account_status")]
    public string AccountStatus { get; set; }

    [JsonProperty("user_name")]
    public string UserName { get; set; }

    [JsonProperty("name")]
    public PayPalName Name { get; set; }

    [JsonProperty("phone_number")]
    public PayPalPhoneNumber PhoneNumber { get; set; }

    [JsonProperty("address")]
    public PayPalAddressPortable Address { get; set; }
}

public class PayPalProcessorResponse
{
    /// <summary>
    /// Result codes of the card processor's address and security-code checks, present for card
    /// payments.
    /// </summary>
    [JsonProperty("avs_code")]
    public string AvsCode { get; set; }

    [JsonProperty("cvv_code")]
    public string CvvCode { get; set; }

    [JsonProperty("response_code")]
    public string ResponseCode { get; set; }
}

public class PayPalCaptureRequest
{
    [JsonProperty("amount")]
    public PayPalMoney Amount { get; set; }

    /// <summary>
    /// True tells PayPal that no further capture follows on the same authorization; being a plain
    /// bool, false is still written under default settings.
    /// </summary>
    [JsonProperty("final_capture")]
    public bool FinalCapture { get; set; }
}

/// <summary>
/// Capture (or authorization) of a payment
/// </summary>
public class PayPalCaptureResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// Compared as text, e.g. COMPLETED or PENDING.
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("amount")]
    public PayPalMoney Amount { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("processor_response")]
    public PayPalProcessorResponse ProcessorResponse { get; set; }
}

public class PayPalRefundRequest
{
    /// <summary>
    /// PayPal refunds the whole captured amount when no amount is given.
    /// </summary>
    [JsonProperty("amount")]
    public PayPalMoney Amount { get; set; }
}

/// <summary>
/// Refund of a capture (no field is read)
/// </summary>
public class PayPalRefundResponse
{
}

public class PayPalPatchOperation
{
    /// <summary>
    /// JSON Patch operation such as add, replace or remove.
    /// </summary>
    [JsonProperty("op")]
    public string Op { get; set; }

    /// <summary>
    /// Slash-separated pointer to the field of the order being changed.
    /// </summary>
    [JsonProperty("path")]
    public string Path { get; set; }

    /// <summary>
    /// Typed as object, so Newtonsoft writes whatever runtime value is assigned: a string, a number
    /// or a nested model such as PayPalMoney.
    /// </summary>
    [JsonProperty("value")]
    public object Value { get; set; }
}

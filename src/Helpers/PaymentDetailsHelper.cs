using System.Text;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;

/// <summary>
/// Formats PayPal REST payment details for storage, display and order notes
/// </summary>
public static class PaymentDetailsHelper
{
    #region AVS / CVV

    private static readonly Dictionary<string, string> AvsCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0"] = "AVS service not applicable",
        ["A"] = "Address matches only",
        ["B"] = "Street address matches; Postal code not checked",
        ["C"] = "Address not checked",
        ["D"] = "Address and postal code matches",
        ["E"] = "AVS Error - Edit Error",
        ["F"] = "Address and postal code matches (UK)",
        ["G"] = "International AVS Service not available",
        ["I"] = "International AVS Address Not Verified",
        ["N"] = "No match on address; or only postal code matches",
        ["P"] = "Postal code matches; Street address not checked",
        ["R"] = "Retry - AVS System unavailable",
        ["S"] = "Service not supported for this transaction",
        ["U"] = "No data from the credit card issuer or AVS Unavailable",
        ["W"] = "Nine-digit code matches; Address does not match",
        ["X"] = "Exact match: address and nine-digit code match",
        ["Y"] = "5-digit code matches; Address does not match",
        ["Z"] = "5-digit code matches; Address does not match"
    };

    // AVS descriptions used for Visa cards.
    private static readonly Dictionary<string, string> VisaAvsCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0"] = "Address not checked",
        ["A"] = "Billing and Shipping match",
        ["B"] = "Billing and Shipping not checked",
        ["C"] = "Not matched",
        ["D"] = "Matched for Billing",
        ["F"] = "Exact Match in UK",
        ["G"] = "Global Non-AVS",
        ["I"] = "Information not available",
        ["N"] = "Not matched for Billing",
        ["P"] = "Partial match",
        ["R"] = "System not available",
        ["S"] = "Not supported",
        ["U"] = "Country not supported",
        ["W"] = "Nine-digit zip code matches",
        ["X"] = "Exact Match Billing and Shipping",
        ["Y"] = "Five-digit Zipcode matches",
        ["Z"] = "Five-digit Zipcode matches"
    };

    private static readonly Dictionary<string, string> CvvCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Egateway"] = "Transaction processed successfully",
        ["M"] = "CID match",
        ["N"] = "CID no match",
        ["P"] = "CID Not Processed",
        ["S"] = "CID should be on the card, but was not indicated",
        ["U"] = "CID request could not be processed by issuer",
        ["X"] = "No CID response"
    };

    private static string WithDescription(string code, string description)
    {
        return string.IsNullOrEmpty(description) ? code : $"{code} ({description})";
    }

    /// <summary>
    /// Formats an AVS code followed by its description; falls back to the bare code.
    /// </summary>
    public static string FormatAvs(string code, string cardBrand)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        code = code.Trim();

        string description = null;
        if (string.Equals(cardBrand, "VISA", StringComparison.OrdinalIgnoreCase))
            VisaAvsCodes.TryGetValue(code, out description);

        description ??= AvsCodes.GetValueOrDefault(code);

        return WithDescription(code, description);
    }

    /// <summary>
    /// Formats a CVV code followed by its description; falls back to the bare code.
    /// </summary>
    public static string FormatCvv(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        code = code.Trim();

        CvvCodes.TryGetValue(code, out var description);

        return WithDescription(code, description);
    }

    #endregion

    #region Payment source

    /// <summary>
    /// Gets the bare source name: "card", "applePay", "googlePay", "venmo" or "paypal"
    /// </summary>
    public static string GetSourceName(PayPalPaymentSourceResponse paymentSource)
    {
        if (paymentSource == null)
            return null;

        if (paymentSource.Card != null)
            return "card";

        if (paymentSource.ApplePay != null)
            return "applePay";

        if (paymentSource.GooglePay != null)
            return "googlePay";

        if (paymentSource.Venmo != null)
            return "venmo";

        if (paymentSource.PayPal != null)
            return "paypal";

        return null;
    }

    /// <summary>
    /// Gets the card brand if applicable
    /// </summary>
    public static string GetCardBrand(PayPalPaymentSourceResponse paymentSource)
    {
        return paymentSource?.Card?.Brand ?? paymentSource?.ApplePay?.Card?.Brand ?? paymentSource?.GooglePay?.Card?.Brand;
    }

    /// <summary>
    /// Normalizes a PayPal card brand code to its display name (e.g. "AMEX" to "American Express").
    /// </summary>
    private static string NormalizeCardBrand(string brand)
    {
        if (string.IsNullOrWhiteSpace(brand))
            return null;

        return brand.Trim().ToUpperInvariant() switch
        {
            "VISA" => "Visa",
            "MASTERCARD" => "Mastercard",
            "AMEX" => "American Express",
            "DISCOVER" => "Discover",
            _ => TitleCase(brand)
        };
    }

    /// <summary>
    /// Turns an underscored PayPal code into title case (e.g. "SAVINGS" to "Savings").
    /// </summary>
    private static string TitleCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return System.Globalization.CultureInfo.InvariantCulture.TextInfo
            .ToTitleCase(value.Trim().Replace('_', ' ').ToLowerInvariant());
    }

    /// <summary>
    /// Builds a human readable card description: "Visa ending in 1234 (Credit)".
    /// </summary>
    private static string DescribeCard(PayPalCardResponse card)
    {
        if (card == null)
            return null;

        var parts = new List<string>();
        var brand = NormalizeCardBrand(card.Brand);
        if (!string.IsNullOrEmpty(brand))
            parts.Add(brand);

        if (!string.IsNullOrWhiteSpace(card.LastDigits))
            parts.Add("ending in " + card.LastDigits.Trim());

        if (!parts.Any())
            return null;

        var description = string.Join(" ", parts);

        if (!string.IsNullOrWhiteSpace(card.Type) && !card.Type.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            description += " (" + TitleCase(card.Type) + ")";

        return description;
    }

    private static string WithCardDescription(string prefix, PayPalCardResponse card)
    {
        var description = DescribeCard(card);

        return string.IsNullOrEmpty(description) ? prefix : $"{prefix} · {description}";
    }

    /// <summary>
    /// Formats "Paid with" as "{Prefix} · {description}", e.g. "Card · Visa ending in 1234",
    /// "Apple Pay · Visa ending in 1234", "Google Pay · Mastercard ending in 6788", "Venmo", "PayPal (Pay Later)".
    /// </summary>
    public static string FormatPaidWith(PayPalPaymentSourceResponse paymentSource, string selectedFundingSource)
    {
        if (paymentSource == null)
            return null;

        if (paymentSource.Card != null)
            return WithCardDescription("Card", paymentSource.Card);

        if (paymentSource.ApplePay != null)
            return WithCardDescription("Apple Pay", paymentSource.ApplePay.Card);

        if (paymentSource.GooglePay != null)
            return WithCardDescription("Google Pay", paymentSource.GooglePay.Card);

        if (paymentSource.Venmo != null)
            return "Venmo";

        if (paymentSource.PayPal != null)
        {
            return string.Equals(selectedFundingSource, PayPalExpressCheckoutDefaults.FundingPayLater, StringComparison.OrdinalIgnoreCase)
                ? "PayPal (Pay Later)"
                : "PayPal";
        }

        return null;
    }

    /// <summary>
    /// Formats payer account details: the PayPal email with account ID and status, the Venmo user name and email,
    /// or the Apple Pay / Google Pay email.
    /// </summary>
    public static string FormatPayerAccount(PayPalPaymentSourceResponse paymentSource)
    {
        if (paymentSource == null || paymentSource.Card != null)
            return null;

        if (paymentSource.PayPal != null)
        {
            var wallet = paymentSource.PayPal;
            var extra = "PayPal";

            if (!string.IsNullOrWhiteSpace(wallet.AccountId))
                extra += " · Account ID: " + wallet.AccountId.Trim();

            if (!string.IsNullOrWhiteSpace(wallet.AccountStatus))
                extra += " · " + wallet.AccountStatus.Trim();

            if (!string.IsNullOrWhiteSpace(wallet.EmailAddress))
                return wallet.EmailAddress.Trim() + " (" + extra + ")";

            return string.IsNullOrWhiteSpace(wallet.AccountId) ? null : extra;
        }

        if (paymentSource.Venmo != null)
        {
            var wallet = paymentSource.Venmo;
            var names = new List<string>();

            if (!string.IsNullOrWhiteSpace(wallet.UserName))
                names.Add(wallet.UserName.Trim().StartsWith('@') ? wallet.UserName.Trim() : "@" + wallet.UserName.Trim());

            if (!string.IsNullOrWhiteSpace(wallet.EmailAddress))
                names.Add(wallet.EmailAddress.Trim());

            if (!names.Any())
                return null;

            return string.Join(" · ", names) + " (Venmo)";
        }

        string email;
        string walletLabel;
        if (paymentSource.ApplePay != null)
        {
            email = paymentSource.ApplePay.EmailAddress;
            walletLabel = "Apple Pay";
        }
        else
        {
            email = paymentSource.GooglePay?.EmailAddress;
            walletLabel = "Google Pay";
        }

        if (!string.IsNullOrWhiteSpace(email))
            return email.Trim() + " (" + walletLabel + ")";

        return null;
    }

    #endregion

    #region Details

    /// <summary>
    /// Applies AVS / CVV / payment source details onto a payment result
    /// </summary>
    public static void ApplyPaymentDetails(PayPalPaymentResult result, PayPalPaymentSourceResponse paymentSource, PayPalProcessorResponse processorResponse, string selectedFundingSource = null)
    {
        if (result == null)
            return;

        result.AvsResult = string.IsNullOrWhiteSpace(processorResponse?.AvsCode) ? null : processorResponse.AvsCode.Trim();
        result.Cvv2Result = string.IsNullOrWhiteSpace(processorResponse?.CvvCode) ? null : processorResponse.CvvCode.Trim();
        result.CardBrand = GetCardBrand(paymentSource);
        result.PaidWith = FormatPaidWith(paymentSource, selectedFundingSource);
        result.PayerAccount = FormatPayerAccount(paymentSource);
    }

    /// <summary>
    /// Formats the one-line payment log details
    /// </summary>
    public static string FormatPaymentLogDetails(PayPalProcessorResponse processorResponse, PayPalPaymentSourceResponse paymentSource)
    {
        return $"AVS: {processorResponse?.AvsCode}, CVV: {processorResponse?.CvvCode}, " +
               $"Response: {processorResponse?.ResponseCode}, " +
               $"Source: {GetSourceName(paymentSource)}";
    }

    /// <summary>
    /// Gets the payment details that have a value:
    /// <list type="bullet">
    /// <item><description>AVS result with its description</description></item>
    /// <item><description>CVV2 result with its description</description></item>
    /// <item><description>Paid With: Card · Visa ending in 1234 (Credit) / Apple Pay · Visa ending in 5571 (Credit) / Google Pay · Mastercard ending in 6788 (Credit) / Venmo / PayPal (Pay Later) / PayPal</description></item>
    /// <item><description>Payer Account: payer email and account details, or a wallet email</description></item>
    /// </list>
    /// </summary>
    public static IList<(string Name, string Value)> GetPaymentDetails(PayPalPaymentResult payment)
    {
        var details = new List<(string Name, string Value)>();

        void Add(string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                details.Add((name, value.Trim()));
        }

        if (payment == null)
            return details;

        Add(PayPalExpressCheckoutDefaults.AvsResultCustomValue, FormatAvs(payment.AvsResult, payment.CardBrand));
        Add(PayPalExpressCheckoutDefaults.Cvv2ResultCustomValue, FormatCvv(payment.Cvv2Result));

        Add(PayPalExpressCheckoutDefaults.PaidWithCustomValue, payment.PaidWith);
        Add(PayPalExpressCheckoutDefaults.PayerAccountCustomValue, payment.PayerAccount);

        return details;
    }

    /// <summary>
    /// Formats the payment details as a note for the admin order notes
    /// </summary>
    public static string FormatOrderNote(PayPalPaymentResult payment)
    {
        var details = GetPaymentDetails(payment);
        if (!details.Any())
            return null;

        var stringBuilder = new StringBuilder(PayPalExpressCheckoutDefaults.PaymentDetailsNoteTitle);

        foreach (var (name, value) in details)
        {
            stringBuilder.Append(Environment.NewLine);
            stringBuilder.Append($"{name}: {value}");
        }

        return stringBuilder.ToString();
    }

    #endregion
}

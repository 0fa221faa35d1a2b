using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    public static class PayPalExpressCheckoutDefaults
    {
        /// <summary>
        /// Gets a payment transaction GUID (used when we process order from PayPal redirection)
        /// </summary>
        public static string PaymentTransaction => "PayPalExpressCheckout.PaymentTransaction";

        /// <summary>
        /// Gets an attribute key for "Created PayPal Id" attribute which is used as an attribute key on creation of PayPal ID.
        /// </summary>
        public static string CreatedPayPalIdAttribute => "PayPalExpressCheckout.CreatedPayPalIdAttribute";

        /// <summary>
        /// Gets an custom value key for AVS result
        /// </summary>
        public static string AvsResultCustomValue => "AvsResult";

        /// <summary>
        /// Gets an custom value key for Cvv2 result
        /// </summary>
        public static string Cvv2ResultCustomValue => "Cvv2Result";

        /// <summary>
        /// Gets an custom value key for paid with method
        /// </summary>
        public static string PaidWithCustomValue => "PaidWith";

        /// <summary>
        /// Gets an custom value key for payer account method
        /// </summary>
        public static string PayerAccountCustomValue => "PayerAccount";

        /// <summary>
        ///  Gets a note title of order payment info
        /// </summary>
        public static string PaymentDetailsNoteTitle => "PayPalExpressCheckout.PaymentDetailsNoteTitle";

        /// <summary>
        /// Gets a key indicating that the payer selected the Pay Later funding source.
        /// </summary>
        public static string FundingPayLater => "PayPalExpressCheckout.BnplIsPayLater";

        private static readonly Regex PayPalIdRegex = new Regex("^[A-Z0-9]+$", RegexOptions.Compiled);

        /// <summary>
        /// Validates that a PayPal ID coming from the browser matches the expected ID format
        /// rather than being an arbitrary client-supplied string.
        /// </summary>
        public static bool IsValidPayPalId(string id)
        {
            return !string.IsNullOrEmpty(id) && PayPalIdRegex.IsMatch(id);
        }

        #region Names, keys and paths

        /// <summary>
        /// Gets the plugin system name
        /// </summary>
        public static string SystemName => PluginLog.SystemName;

        /// <summary>
        /// Gets the session key of the warnings shown with the buttons
        /// </summary>
        public static string WarningsSessionAttribute => "PayPalExpressCheckout.Warnings";

        /// <summary>
        /// Gets the session key of the checkout info
        /// </summary>
        public static string PayPalExpressCheckoutInfo => "PayPalExpressCheckout.CheckoutInfo";

        /// <summary>
        /// Gets a generic attribute key of the shipping option chosen at PayPal
        /// </summary>
        public static string TempShippingOptionAttribute => "PayPalExpressCheckout.TempShippingOption";

        /// <summary>
        /// Gets the widget zone of the product page button
        /// </summary>
        public static string ProductDetailsWidgetZone => Nop.Web.Framework.Infrastructure.PublicWidgetZones.ProductDetailsAddInfo;

        public static string ResourcePrefix => PluginLog.LocalizationBaseKey;

        public static string Breakpoint => " | ";

        public static string ShippingByWeightandToMethodSystemName => "Shipping.FixedByWeightByTotal";

        // REST paths appended to the API base URL
        public static string OrdersUrlPath => "/v2/checkout/orders/";
        public static string PatchOrderPath => "/v2/checkout/orders/";
        public static string GetSubscriptionUrl => "/v1/billing/subscriptions/";
        public static string GetSubscriptionPlanUrl => "/v1/billing/plans/";
        public static string CancelPlansUrl => "/cancel";

        // JSON-patch paths of the default purchase unit
        public static string PayPalShippingOptionPath => "/purchase_units/@reference_id=='default'/shipping/options";
        public static string PayPalOrderPath => "/purchase_units/@reference_id=='default'/items";
        public static string PayPalOrderAmountPath => "/purchase_units/@reference_id=='default'/amount";

        // Store-relative return and cancel URLs of a subscription
        public static string PaypalSuccessUrl => "paypalexpresscheckout/confirmrecurringpayment/?guid=";
        public static string PaypalCheckoutCancelUrl => "paypalexpresscheckout/cancelrecurringpayment/";

        public static string ShippingConsigneeFormat => "{0} {1}";

        #endregion

        #region PayPal values

        public static string ActiveStatus => "ACTIVE";
        public static string ApprovedStatus => "APPROVED";
        public static string SubscriptionProductType => "SERVICE";
        public static string RegularTenureType => "REGULAR";
        public static string PlanStatus => "ACTIVE";
        public static string SetupFeeFailureAction => "CANCEL";
        public static string SubscribeNowUserAction => "SUBSCRIBE_NOW";

        // Lower-case statuses of an authorization or capture that stop the order
        public const string PayPalOrderCreated = "payer_action_required";
        public const string PayPalOrderSaved = "saved";
        public const string PayPalOrderDenied = "denied";
        public const string PayPalOrderVoided = "voided";
        public const string PayPalErrorEventWebhookCaptureOrderInProgress = "pending";

        /// <summary>
        /// Parses an order GUID that PayPal echoed back in invoice_id or custom_id
        /// </summary>
        public static bool TryParseMatchingOrderGuid(string value, out Guid orderGuid)
        {
            return Guid.TryParse(value, out orderGuid) && orderGuid != Guid.Empty;
        }

        public static class LogMessages
        {
            public static string PayPalTransactionInformation => "PayPal order {0}: {1}";
            public static string PayPalApiExceptionErrorDuringExecutingOrder => "PayPal error while updating the order: {0}";
            public static string ErrorDuringExecutingOrder => "Error while updating the order: {0}";
        }

        #endregion

        #region Currency (amount) handling — validate & round by provider-defined exponent

        // Currencies without minor units, whose amounts are sent as plain integers.
        private static readonly string[] NonDecimalCurrencyCodes = new[] { "JPY", "KRW", "HUF" };

        private static bool IsNonDecimalCurrency(string currencyCode)
        {
            if (string.IsNullOrWhiteSpace(currencyCode))
                return false;

            foreach (string code in NonDecimalCurrencyCodes)
            {
                if (code.Equals(currencyCode.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Rounds an amount to the currency's minor-unit exponent (2 decimal places, or 0
        /// for non-decimal currencies) using midpoint-away-from-zero.
        /// </summary>
        public static decimal RoundMoney(decimal amount, string currencyCode)
        {
            int decimals = IsNonDecimalCurrency(currencyCode) ? 0 : 2;

            return Math.Round(amount, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Formats an amount as an invariant-culture decimal string (plain integer for
        /// non-decimal currencies, otherwise two fixed decimal places).
        /// </summary>
        public static string FormatMoney(decimal amount, string currencyCode)
        {
            decimal rounded = RoundMoney(amount, currencyCode);

            return rounded.ToString(
                IsNonDecimalCurrency(currencyCode) ? "0" : "0.00",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Comparison tolerance used when validating that our computed total matches PayPal's:
        /// 0.05 for decimal currencies, 2 whole units for non-decimal currencies.
        /// </summary>
        public static decimal GetAmountTolerance(string currencyCode)
        {
            return IsNonDecimalCurrency(currencyCode) ? 2m : 0.05m;
        }

        #endregion

        #region PayPal SDK script

        // Partner attribution header name and its value.
        public static (string Header, string PayloadFieldValue) PartnerHeader => (
            "PayPal-Partner-Attribution-Id",
            "NopCommerce_Cart");

        // PAYPAL_SDK_URL points the script at another host (the local PayPal stand-in).
        public static string SdkScriptUrl =>
            Environment.GetEnvironmentVariable("PAYPAL_SDK_URL") ?? "https://www.paypal.com/sdk/js";

        // Locales accepted by the PayPal SDK; anything else is dropped rather than sent.
        private static readonly string[] SupportedSdkLocales = new[]
        {
            "en_US", "cs_CZ", "da_DK", "de_DE", "en_AU", "en_GB", "es_ES", "es_XC", "fr_CA",
            "fr_FR", "fr_XC", "hu_HU", "id_ID", "it_IT", "ja_JP", "ko_KR", "nl_NL", "no_NO",
            "pl_PL", "pt_BR", "pt_PT", "pt_XC", "ru_RU", "sv_SE", "th_TH", "tr_TR", "zh_CN",
            "zh_HK", "zh_TW",
        };

        /// <summary>
        /// Maps a nopCommerce LanguageCulture tag (hyphenated, e.g. "es-MX") to a PayPal SDK
        /// locale (underscored) from the list above. Tries an exact match first, then the
        /// first locale of the same language.
        /// </summary>
        public static string GetSdkLocale(string languageCulture)
        {
            if (string.IsNullOrWhiteSpace(languageCulture))
                return null;

            string locale = languageCulture.Trim().Replace('-', '_');

            string exact = Array.Find(SupportedSdkLocales,
                l => l.Equals(locale, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;

            string language = locale.Split('_')[0];

            return Array.Find(SupportedSdkLocales,
                l => l.StartsWith(language + "_", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the PayPal SDK script URL.
        /// </summary>
        public static string BuildSdkUrl(
            string clientId,
            string currencyCode,
            bool authorize,
            bool subscription,
            bool venmo = true,
            bool payLater = true,
            bool messages = true,
            string buyerCountry = null,
            string locale = null)
        {
            StringBuilder url = new(SdkScriptUrl);
            url.Append("?client-id=").Append(Uri.EscapeDataString(clientId ?? string.Empty));

            if (subscription)
            {
                url.Append("&components=buttons,funding-eligibility");
                url.Append("&vault=true");
            }
            else
            {
                url.Append(messages
                    ? "&components=buttons,funding-eligibility,messages"
                    : "&components=buttons,funding-eligibility");

                List<string> enabled = new();
                if (venmo)
                    enabled.Add("venmo");
                if (payLater)
                    enabled.Add("paylater");

                if (enabled.Count > 0)
                    url.Append("&enable-funding=").Append(string.Join(",", enabled));

                url.Append("&intent=").Append(authorize ? "authorize" : "capture");
            }

            if (!string.IsNullOrWhiteSpace(currencyCode))
                url.Append("&currency=").Append(Uri.EscapeDataString(currencyCode.Trim().ToUpperInvariant()));

            if (!string.IsNullOrWhiteSpace(buyerCountry) && buyerCountry.Trim().Length == 2)
                url.Append("&buyer-country=").Append(Uri.EscapeDataString(buyerCountry.Trim().ToUpperInvariant()));

            string sdkLocale = GetSdkLocale(locale);
            if (sdkLocale != null)
                url.Append("&locale=").Append(sdkLocale);

            return url.ToString();
        }

        /// <summary>
        /// Builds the PayPal SDK script tag with the partner attribution id.
        /// </summary>
        public static string BuildSdkScriptTag(string sdkUrl)
        {
            return $"<script" +
                $" data-namespace=\"paypal_sdk\"" +
                $" src=\"{WebUtility.HtmlEncode(sdkUrl)}\"" +
                $" data-partner-attribution-id=\"{WebUtility.HtmlEncode(PartnerHeader.PayloadFieldValue)}\"" +
                $" defer=\"defer\" async=\"async\" id=\"zendatra_paypal_sdk\"></script>";
        }

        #endregion =======================================
    }
}

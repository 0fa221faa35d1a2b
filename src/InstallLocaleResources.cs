/*
 * Keeps the plugin's English texts in one static key-to-text table and writes it to nopCommerce's
 * localization store through three entry points. Install writes every entry. Update writes only
 * the entries whose lookup comes back empty or as the bare key. Uninstall deletes by name prefixes
 * derived from the table's own keys plus an optional caller prefix. Each entry point resolves
 * ILocalizationService from EngineContext when it is called, so it can only run after the engine
 * has started. Texts containing {0}, {1} or {2} are format strings whose arguments callers supply.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Installs, updates and removes the English locale resources the plugin reads
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Entries are set through index initializers, so a key written twice does not throw; the
        /// later text silently replaces the earlier one. The default comparer is ordinal and
        /// case-sensitive. The keys span unrelated roots (Admin., Enums., Plugins., MelveVo.,
        /// PayPalExpressCheckout., and bare names such as CST.Error), and uninstall derives its
        /// prefixes from these keys rather than from one fixed name.
        /// </summary>
        private static readonly Dictionary<string, string> Resources = new()
        {
            // admin: configuration page fields (ConfigurationModel)
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableShoppingCart"] = "Show on shopping cart page",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableShoppingCart.Hint"] = "Show the PayPal buttons on the shopping cart page.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableCheckoutPage"] = "Show on checkout pages",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableCheckoutPage.Hint"] = "Show the PayPal buttons on the checkout pages.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonColor"] = "Button color",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonColor.Hint"] = "Color of the PayPal button.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonShape"] = "Button shape",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonShape.Hint"] = "Shape of the PayPal button.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonSize"] = "Button size",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonSize.Hint"] = "Size of the PayPal button.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableTagline"] = "Show tagline",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableTagline.Hint"] = "Show the PayPal tagline below the button.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableProductView"] = "Show on product page",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableProductView.Hint"] = "Show the PayPal button on the product details page.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientId"] = "Client ID",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientId.Hint"] = "The client ID of your PayPal REST app.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientSecret"] = "Client secret",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientSecret.Hint"] = "The secret of your PayPal REST app.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.TransactMode"] = "Transaction mode",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.TransactMode.Hint"] = "Authorize the payment only, or authorize and capture it at once.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.WebhookId"] = "Webhook ID",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.WebhookId.Hint"] = "The ID of the webhook through which PayPal notifies the store. Use the button to create it.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SupportMultiCurrency"] = "Use customer currency",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SupportMultiCurrency.Hint"] = "Send amounts to PayPal in the currency the customer selected. If unchecked, the primary store currency is used.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.UseSandbox"] = "Use sandbox",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.UseSandbox.Hint"] = "Send requests to the PayPal sandbox (for testing) instead of the live site.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.AdditionalFee"] = "Additional fee",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.AdditionalFee.Hint"] = "An extra fee charged to customers who pay with PayPal.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.AdditionalFeePercentage"] = "Additional fee in percent",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.AdditionalFeePercentage.Hint"] = "Charge the additional fee as a percentage of the order total. If unchecked, a fixed amount is charged.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.IgnoreOrderItems"] = "Do not send order items",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.IgnoreOrderItems.Hint"] = "Send only the order total to PayPal, without the list of items.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.DescriptionTransaction"] = "Transaction description",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.DescriptionTransaction.Hint"] = "Description sent to PayPal with the payment.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SkipConfirmPage"] = "Skip confirmation page",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SkipConfirmPage.Hint"] = "Place the order as soon as the customer approves the payment at PayPal, without showing the store's confirmation page.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.NotReadShippingAddress"] = "No shipping address at PayPal",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.NotReadShippingAddress.Hint"] = "Do not let customers choose a shipping address at PayPal.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.showDebugInfo"] = "Debug log",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.showDebugInfo.Hint"] = "Write detailed information to the plugin's debug log.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SerialNumber.Hint"] = "The serial number of your plugin licence.",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.StoreUrl"] = "Store URL",
            ["Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.StoreUrl.Hint"] = "The store address the licence is bound to.",

            // admin: configuration page notices
            ["Admin.Plugins.ZENDATRA.PayPalExpressCheckout.Configuration.Saved"] = "The settings have been saved.",
            ["Admin.Plugins.ZENDATRA.PayPalExpressCheckout.Register.SimpleRedirectionMessage.2"] = "The trial period has been extended.",
            ["Admin.Plugins.ZENDATRA.PayPalExpressCheckout.Configuration.OneOfTheButtonsMustBeEnable"] = "Enable at least one button (PayPal, Venmo or Pay Later) for the shopping cart page.",
            ["Admin.Plugins.ZENDATRA.PayPalExpressCheckout.Configuration.RequestAWebhookIdErrors"] = "The webhook could not be created. See the log for details.",

            // admin: licence
            ["Plugins.MelveVo.Settings.Version.Warning.Expired"] = "The licence or trial period of this plugin has expired.",
            ["Plugins.MelveVo.Settings.Version.Warning.Exist"] = "This plugin is not registered and runs in trial mode.",

            // admin: drop-down texts
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonColorAdjustment.gold"] = "Gold",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonColorAdjustment.blue"] = "Blue",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonColorAdjustment.silver"] = "Silver",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonShapeAdjustment.pill"] = "Pill",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonShapeAdjustment.rect"] = "Rectangle",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonSizeAdjustment.small"] = "Small",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonSizeAdjustment.tiny"] = "Tiny",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonSizeAdjustment.medium"] = "Medium",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonSizeAdjustment.responsive"] = "Responsive",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.TransactMode.Authorize"] = "Authorize",
            ["Enums.MelveVo.Plugin.Payments.PayPalExpressCheckout.TransactMode.AuthorizeAndCapture"] = "Authorize and capture",

            // payment method, refunds and PayPal errors
            ["Plugins.Payments.PayPalExpressCheckout.PaymentMethodDescription"] = "Pay with PayPal.",
            ["Plugins.Payments.PayPalExpressCheckout.Error"] = "Your payment could not be processed by PayPal. Please try again or use a different payment method.",
            ["Plugins.Payments.PayPalExpressCheckout.Error.InstrumentDeclined"] = "PayPal declined the selected payment method. Please choose another one.",
            ["Plugins.Payments.PayPalExpressCheckout.Payment.Fail"] = "The payment failed: PayPal did not return the payer's email address.",
            ["Plugins.Payments.PayPalExpressCheckout.Refund.NoCapture"] = "The order cannot be refunded: it has no captured PayPal payment.",
            ["Plugins.Payments.PayPalExpressCheckout.Refund.CurrencyNotSupported"] = "The refund cannot be made: the captured currency ({0}) does not match the order currency ({1}).",

            // checkout: confirming the PayPal order
            ["Plugins.Payments.PayPalExpressCheckout.PaypalPaymentOrderNotFound"] = "The PayPal payment could not be found. Please start the checkout again.",
            ["Plugins.Payments.PayPalExpressCheckout.PaypalMissingOrDeniedOrderIdToken"] = "The PayPal order ID is missing or was declined. Please start the checkout again.",
            ["Plugins.Payments.PayPalExpressCheckout.PaypalApproveProcessAttention"] = "Your PayPal payment could not be completed. Please try again.",
            ["Plugins.Payments.PayPalExpressCheckout.PaypalPaymentProcessAlert"] = "The PayPal subtotal ({0}) does not match the cart subtotal ({1}). Please start the checkout again.",
            ["Plugins.Payments.PayPalExpressCheckout.PaypalOrderFailureRetry"] = "Your order could not be placed. Please try again.",
            ["Plugins.Payments.PayPalExpressCheckout.PaypalOrderTotalMessage"] = "The amount paid at PayPal ({0}) is lower than the order total ({1}).",
            ["Plugins.Payments.PayPalExpressCheckout.Fields.MissingPaymentID"] = "The PayPal payment ID is missing.",
            ["Plugins.Payments.PayPalExpressCheckout.Fields.MissingPayerID"] = "The PayPal payer ID is missing.",
            ["Plugins.Payments.PayPalExpressCheckout.Fields.ReceivePaymentError"] = "The payment details could not be received from PayPal.",
            ["Plugins.Payments.PayPalExpressCheckout.Fields.PaymentAmountIsWrong"] = "The PayPal amount ({0}) does not match the order amount ({1}).",

            // checkout: comparing the PayPal totals with the cart
            ["Plugins.Payments.PayPalExpressCheckout.AmountMinimumNotice"] = "The order total ({2}) is more than {0} higher than the PayPal total ({1}).",
            ["Plugins.Payments.PayPalExpressCheckout.DebugAmountMinimumNotice"] = "The order total is higher than the PayPal total. PayPal total: {0}, order total: {1}.",
            ["Plugins.Payments.PayPalExpressCheckout.PercentageMaximumNotice"] = "The order total ({2}) is more than {0}% of the PayPal total ({1}).",
            ["Plugins.Payments.PayPalExpressCheckout.DebugPercentageMaximumNotice"] = "The order total is out of the allowed range. PayPal total: {0}, order total: {1}.",
            ["Plugins.Payments.PayPalExpressCheckout.PayPalCalculatedAmountOff"] = "The total calculated by PayPal does not match the order total.",
            ["Plugins.Payments.PayPalExpressCheckout.PayPalOrderTotalIsNull"] = "The order total could not be calculated.",
            ["Plugins.Payments.PayPalExpressCheckout.PayPalErrorWrongSubTotal"] = "The PayPal subtotal ({0}) does not match the cart subtotal ({1}).",
            ["Plugins.Payments.PayPalExpressCheckout.PayPalErrorNoShippingRate"] = "No shipping rate is available for the selected address.",
            ["Plugins.Payments.PayPalExpressCheckout.PayPalErrorUnknown"] = "Please check your order and try again.",
            ["Plugins.Payments.PPExpressCheckout.Payment.Errors.PaymentIDEmpty"] = "The PayPal payment ID is missing or not valid.",
            ["Plugins.Payments.PPExpressCheckout.Payment.Errors.PayerIDEmpty"] = "The PayPal payer ID is missing.",
            ["Plugins.Payments.PPExpressCheckout.Payment.Errors.ValidationError"] = "The PayPal payment could not be verified.",
            ["Plugins.Payments.PPExpressCheckout.Payment.Errors.SubtotalValidationError"] = "The PayPal subtotal ({0}) does not match the cart subtotal ({1}).",

            // checkout: creating the PayPal payment from the cart
            ["MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.EmptyCart"] = "Your shopping cart is empty.",
            ["MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.Checkout"] = "PayPal cannot be used for an order with a zero total.",
            ["MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.ConnectionError"] = "PayPal error: {0}",
            ["MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.ConnectionFailed"] = "Could not connect to PayPal. Please try again later.",
            ["Plugins.MelveVo.PayPalExpressCheckout.Fields.Error"] = "PayPal error: {0}",
            ["PayPalExpressCheckout.AnomymousNotAllowed"] = "Please log in or register to check out.",
            ["PayPalExpressCheckout.Products.RequiredRegister"] = "Your cart contains downloadable products. Please register to check out.",
            ["PayPalExpressCheckout.RecurringCartZeroTotal"] = "PayPal cannot be used for an order with a zero total.",
            ["PayPalExpressCheckout.PaypalFailure"] = "The PayPal payment could not be created. Please try again.",

            // checkout: placing the order
            ["PayPalExpressCheckout.OrderTotalNotCalculated"] = "The order total could not be calculated.",
            ["PayPalExpressCheckout.PaymentNotFound"] = "The PayPal payment could not be found. Please start the checkout again.",
            ["PayPalExpressCheckout.PaymentIDRequired"] = "The PayPal payment ID is missing.",
            ["PayPalExpressCheckout.PayerIDRequired"] = "The PayPal payer ID is missing.",
            ["PayPalExpressCheckout.OrderTotalsNotMatch"] = "The PayPal subtotal ({0}) does not match the cart subtotal ({1}).",
            ["PayPalExpressCheckout.PaymentFailed"] = "The PayPal payment failed.",
            ["PayPalExpressCheckout.PlacingOrderError"] = "An error occurred while placing your order.",
            ["CST.Error"] = "Your customer details could not be verified. Please try again.",
            ["NonValidateOrder"] = "Your order could not be placed and your PayPal payment could not be fully refunded. Please contact us.",
            ["NonValidateOrder.Preorder"] = "Your order could not be placed. Your PayPal payment has been refunded.",
        };

        /// <summary>
        /// Adds all resources of the plugin
        /// </summary>
        public static Task InstallAsync()
        {
            // Sends the whole table in one add-or-update call, so any texts an admin edited for
            // these keys are replaced by the English ones; UpdateAsync is the path that keeps
            // edited texts.
            return EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
        }

        /// <summary>
        /// Adds the resources that are missing; existing texts stay as they are
        /// </summary>
        public static async Task UpdateAsync()
        {
            // Resolved once and reused for every lookup in the loop below.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // Collects only the entries to write; its keys come from Resources, so no Add here can
            // hit a duplicate.
            var missing = new Dictionary<string, string>();
            foreach (var resource in Resources)
            {
                // One lookup per entry, awaited in turn, so the loop makes as many calls as the
                // table has keys.
                var value = await localizationService.GetResourceAsync(resource.Key);
                // An unknown key is answered with the key itself or with an empty string,
                // depending on the lookup's options, so both count as missing. Example: if
                // "PayPalExpressCheckout.PaymentFailed" has no text, the lookup returns
                // "PayPalExpressCheckout.PaymentFailed", which equals the key ignoring case, and
                // the English text is queued; if an admin changed the text to "Payment failed!",
                // the entry is left alone. A text that equalled its own key would be rewritten on
                // every run, but no entry in Resources is like that.
                if (string.IsNullOrEmpty(value) || value.Equals(resource.Key, StringComparison.OrdinalIgnoreCase))
                    missing.Add(resource.Key, resource.Value);
            }

            // Skips the write when every key already has a text, so updating an unchanged install
            // writes nothing.
            if (missing.Count > 0)
                await localizationService.AddOrUpdateLocaleResourceAsync(missing);
        }

        /// <summary>
        /// Deletes the resources of the plugin: those under the passed prefix and every key of the plugin's own set
        /// </summary>
        /// <param name="prefix">Resource name prefix</param>
        public static async Task UnInstallAsync(string prefix)
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // Reduces each key to its own prefix with GetOwnPrefix and drops case-insensitive
            // duplicates, so each group is deleted once. For example, all the configuration field
            // keys collapse into "Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.". Keys with
            // no PayPal segment stay whole and act as their own prefixes, among them "CST.Error",
            // "NonValidateOrder", "Plugins.MelveVo.Settings.Version.Warning.Expired" and the
            // "Plugins.Payments.PPExpressCheckout." keys.
            var prefixes = Resources.Keys.Select(GetOwnPrefix).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Blank prefixes are left out. An empty string is shorter than every other prefix and
            // every string starts with it, so the check below would skip all own prefixes and
            // delete only by the empty one. A real example:
            // "Plugins.Payments.PayPalExpressCheckout" (with no trailing dot) begins the own
            // prefix "Plugins.Payments.PayPalExpressCheckout.", so for that group only the
            // caller's prefix is deleted.
            if (!string.IsNullOrWhiteSpace(prefix))
                prefixes.Add(prefix);

            // A prefix is skipped only when a strictly shorter one in the list begins it, since
            // deleting by the shorter name also removes the longer ones. Example:
            // "NonValidateOrder.Preorder" is skipped because "NonValidateOrder" is shorter and
            // begins it. Two equal prefixes are both kept, as neither is shorter; this happens
            // when the caller's prefix repeats an own one, because it was added after Distinct
            // ran.
            foreach (var ownPrefix in prefixes)
            {
                //a prefix that starts with another one is deleted with it
                if (prefixes.Any(other => other.Length < ownPrefix.Length && ownPrefix.StartsWith(other, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Removes each resource whose name begins with the prefix. Deletes are awaited one
                // after another, and an exception stops the loop, leaving the remaining prefixes
                // untouched.
                await localizationService.DeleteLocaleResourcesAsync(ownPrefix);
            }
        }

        /// <summary>
        /// Gets the key up to its first segment that names PayPal (e.g. "Plugins.Payments.PayPalExpressCheckout."),
        /// or the whole key when no such segment is followed by more, so host keys are never matched
        /// </summary>
        private static string GetOwnPrefix(string key)
        {
            // Splits at every dot, e.g.
            // "MelveVo.PayPalExpressCheckout.Payment.ErrorMessage.EmptyCart" gives five segments.
            var segments = key.Split('.');
            // Takes the first segment that contains "PayPal" in any case, so "paypal" matches but
            // "PPExpressCheckout" does not; with no match the index is -1. In the example above
            // the index is 1.
            var index = Array.FindIndex(segments, segment => segment.Contains("PayPal", StringComparison.OrdinalIgnoreCase));

            // The PayPal segment must have at least one segment after it, otherwise the key is
            // kept whole. Continuing the example: index 1 is less than 4, so the first two
            // segments are joined and given a trailing dot, which yields
            // "MelveVo.PayPalExpressCheckout."; the dot keeps it from matching a name like
            // "MelveVo.PayPalExpressCheckoutX.Y". For "PayPalExpressCheckout.PaymentFailed" index
            // 0 yields "PayPalExpressCheckout.", and for "CST.Error" index -1 returns "CST.Error"
            // unchanged.
            return index >= 0 && index < segments.Length - 1
                ? string.Join(".", segments.Take(index + 1)) + "."
                : key;
        }
    }
}

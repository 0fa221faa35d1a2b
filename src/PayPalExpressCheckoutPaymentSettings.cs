/*
 * Holds the wallet payment option's configuration as plain get/set properties with no logic of
 * their own. Because the class implements ISettings, nopCommerce's settings service loads and
 * saves each property by name. Property initializers supply defaults until a stored value replaces
 * them.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Represents settings of the PayPal Express Checkout payment plugin
    /// </summary>
    public class PayPalExpressCheckoutPaymentSettings : ISettings
    {
        /// <summary>
        /// The cart and product groups mirror each other with the same button types, so each page's
        /// button can be styled separately.
        /// </summary>
        public ButtonColorAdjustment ButtonColorCart { get; set; }
        public ButtonShapeAdjustment ButtonShapeCart { get; set; }
        public ButtonSizeAdjustment ButtonSizeCart { get; set; }
        public bool EnableTaglineCart { get; set; }
        public bool EnableProductView { get; set; }
        public ButtonColorAdjustment ButtonColorProduct { get; set; }
        public ButtonShapeAdjustment ButtonShapeProduct { get; set; }
        public ButtonSizeAdjustment ButtonSizeProduct { get; set; }
        public bool EnableTaglineProduct { get; set; }
        /// <summary>
        /// The cart's button and message flags start as true, so they show until switched off;
        /// every other flag starts false.
        /// </summary>
        public bool EnablePayPalButtonCart { get; set; } = true;
        public bool EnableVenmoButtonCart { get; set; } = true;
        public bool EnablePayLaterButtonCart { get; set; } = true;
        public bool EnablePayLaterMessageCart { get; set; } = true;
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public TransactMode TransactMode { get; set; }
        public bool SupportMultiCurrency { get; set; }
        public bool UseSandbox { get; set; }
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFeePercentage { get; set; }
        public string WebhookId { get; set; }
        public bool IgnoreOrderItems { get; set; }
        public string DescriptionTransaction { get; set; }
        public bool UseLocal { get; set; } = true;
        /// <summary>
        /// These limits are nullable, so an unset value stays distinct from zero.
        /// </summary>
        public decimal? PayPalProtectionAmount { get; set; }
        public decimal? PayPalProtectionPercent { get; set; }
        public bool showDebugInfo {  get; set; }
        public string SerialNumber { get; set; }
    }
}

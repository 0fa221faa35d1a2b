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
    public partial class PayPalExpressCheckoutPaymentSettings : ISettings
    {
        /// <summary>
        /// The cart's button and message flags start as true, so they show until switched off;
        /// every other flag starts false.
        /// </summary>
        public bool EnablePayPalButtonCart { get; set; } = true;
        public bool EnableVenmoButtonCart { get; set; } = true;
        public bool EnablePayLaterButtonCart { get; set; } = true;
        public bool EnablePayLaterMessageCart { get; set; } = true;
        public bool UseLocal { get; set; } = true;
    }
}

using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Represents Express Checkout payment settings
    /// </summary>
    public partial class PayPalExpressCheckoutPaymentSettings : ISettings
    {
        /// <summary>
        /// Gets or sets the value indicating whether shopping cart page is used
        /// </summary>
        public bool EnableShoppingCart { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether the checkout page is used
        /// </summary>
        public bool EnableCheckoutPage { get; set; }

        /// <summary>
        /// Gets or sets the button color for the Shopping Cart
        /// </summary>
        public ButtonColorAdjustment ButtonColorCart { get; set; }

        /// <summary>
        /// Gets or sets the button shape for the Shopping Cart
        /// </summary>
        public ButtonShapeAdjustment ButtonShapeCart { get; set; }

        /// <summary>
        /// Gets or sets the button size for the Shopping Cart
        /// </summary>
        public ButtonSizeAdjustment ButtonSizeCart { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether the tagline is visible on shopping cart page
        /// </summary>
        public bool EnableTaglineCart { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether express checkout button is used on product details page
        /// </summary>
        public bool EnableProductView { get; set; }

        /// <summary>
        /// Gets or sets the button color for the product view
        /// </summary>
        public ButtonColorAdjustment ButtonColorProduct { get; set; }

        /// <summary>
        /// Gets or sets the button shape for the product
        /// </summary>
        public ButtonShapeAdjustment ButtonShapeProduct { get; set; }

        /// <summary>
        /// Gets or sets the button size for the product
        /// </summary>
        public ButtonSizeAdjustment ButtonSizeProduct { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether the tagline is visible on product page
        /// </summary>
        public bool EnableTaglineProduct { get; set; }

        /// <summary>
        ///Gets or sets PayPal Client ID
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets PayPal Client Secret
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Gets or sets a value indicating what transact mode to use (authorize, authorize and capture)
        /// </summary>
        public TransactMode TransactMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether customers are allowed to select a currency. If switched off, primary store currency will be used.
        /// </summary>
        public bool SupportMultiCurrency { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use sandbox environment
        /// </summary>
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Gets or sets an additional fee
        /// </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether "additional fee" is specified as percentage. true - percentage, false - fixed value.
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Gets or sets an ID of the webhook
        /// </summary>
        public string WebhookId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether we should ignore order items and sent only total
        /// </summary>
        public bool IgnoreOrderItems { get; set; }

        /// <summary>
        /// Gets or sets the description of transaction
        /// </summary>
        public string DescriptionTransaction { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to skip confirm page after choosing an address on the PayPal site. true - to skip, false - to display.
        /// </summary>
        public bool SkipConfirmPage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether NOT to allow customers to specify a shipping address on the PayPal site. true - not to allow, false - to allow.
        /// </summary>
        public bool NotReadShippingAddress { get; set; }

        /// <summary>
        /// Gets or sets the violation resolution margin for Seller Protection protectable transactions.
        /// </summary>
        public decimal? PayPalProtectionAmount { get; set; }

        /// <summary>
        /// Gets or sets the violation resolution percentage for Seller Protection protectable transactions.
        /// </summary>
        public decimal? PayPalProtectionPercent { get; set; }

        /// <summary>
        /// Gets or sets showDebugInfo.
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets serial number
        /// </summary>
        public string SerialNumber { get; set; }

    }

}

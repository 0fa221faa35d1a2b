using Nop.Core;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Represents an enumeration that specifies the PayPal credit button color adjustment
    /// </summary>
    public enum ButtonColorAdjustment
    {
        /// <summary>
        /// Gold
        /// </summary>
        gold,

        /// <summary>
        /// Blue
        /// </summary>
        blue,

        /// <summary>
        /// Silver
        /// </summary>
        silver,
    }


    /// <summary>
    /// Represents an enumeration that specifies the PayPal credit button shape adjustment
    /// </summary>
    public enum ButtonShapeAdjustment
    {
        /// <summary>
        /// Pill
        /// </summary>
        pill,

        /// <summary>
        /// Rectangle
        /// </summary>
        rect,
    }


    /// <summary>
    /// Represents an enumeration that specifies the PayPal credit button size adjustment
    /// </summary>
    public enum ButtonSizeAdjustment
    {
        /// <summary>
        /// Small
        /// </summary>
        small,

        /// <summary>
        /// Tiny
        /// </summary>
        tiny,

        /// <summary>
        /// Medium
        /// </summary>
        medium,

        /// <summary>
        /// Responsive
        /// </summary>
        responsive,
    }


    /// <summary>
    /// Represents an enumeration that specifies the license status
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Unregistered
        /// </summary>
        Unregistered,

        /// <summary>
        /// Registered
        /// </summary>
        Registered,

        /// <summary>
        /// Expired
        /// </summary>
        Expired = 3,

        /// <summary>
        /// Bad proof
        /// </summary>
        BadProof = 4,

        /// <summary>
        /// Bad serial number
        /// </summary>
        BadSerialNumber = 5,

        /// <summary>
        /// Develop
        /// </summary>
        Development = 6,

        /// <summary>
        /// Contact to support
        /// </summary>
        ContactToSupport = 7,

        /// <summary>
        /// Expired trial
        /// </summary>
        TrialExpired = 8,
    }


    /// <summary>
    /// Represents an enumeration that specifies the transaction mode
    /// </summary>
    public enum TransactMode
    {
        /// <summary>
        /// Authorize
        /// </summary>
        Authorize = 0,

        /// <summary>
        /// Authorize and capture
        /// </summary>
        AuthorizeAndCapture = 2,
    }

    /// <summary>
    /// Represents the page on which a checkout button is shown
    /// </summary>
    public enum CheckoutButtonType
    {
        ShoppingCart = 0,
        Checkout = 1,
        PaymentInfo = 2,
    }
}

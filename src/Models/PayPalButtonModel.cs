/*
 * Carries what a view needs to render PayPal, Venmo and Pay Later buttons and messages: the SDK
 * address, mode, language, country, button styling, order total text, product id and any warnings
 * gathered while building it.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;

public partial record PayPalButtonModel : BaseNopModel
{
    #region Ctor

    public PayPalButtonModel()
    {
        // Starts empty so warnings can be appended without a null check.
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    public string Language { get; set; }

    public string Mode { get; set; }

    public string Country { get; set; }

    public string ButtonColor { get; set; }

    public string ButtonShape { get; set; }

    public string ButtonSize { get; set; }

    public string ButtonCssClass { get; set; }

    public bool EnableTagline { get; set; }

    public string SdkUrl { get; set; }

    public bool IsRecurring { get; set; }

    /// <summary>
    /// Held as a string rather than a number, so whoever sets it decides its formatting.
    /// </summary>
    public string OrderTotalForMessage { get; set; }

    public bool ShowPayPalButton { get; set; }

    public bool ShowVenmoButton { get; set; }

    public bool ShowPayLaterButton { get; set; }

    public bool ShowPayLaterMessage { get; set; }

    public string cssstyle { get; set; }

    public bool HideUntilTermsAccepted { get; set; }

    public int ProductId { get; set; }

    public IList<string> Warnings { get; set; }

    #endregion
}

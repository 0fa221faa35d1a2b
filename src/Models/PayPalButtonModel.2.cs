using Nop.Web.Framework.Models;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;

public record PayPalButtonModel : BaseNopModel
{
    public PayPalButtonModel()
    {
        Warnings = new List<string>();
    }

    //PayPal Write Buttom Parameters
    public string Language { get; set; }
    public string Mode { get; set; }
    public string Country { get; set; }
    public string ButtonColor { get; set; }
    public string ButtonShape { get; set; }
    public string ButtonSize { get; set; }
    public bool EnableTagline { get; set; }
    public string cssstyle { get; set; }

    public int ProductId { get; set; }
    public bool IsCheckout { get; set; }
    public CheckoutButtonType CheckoutButton { get; set; }
    public IList<string> Warnings { get; set; }
}

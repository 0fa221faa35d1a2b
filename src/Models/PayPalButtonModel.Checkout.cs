/*
 * Adds checkout-page state to the PayPal button model: whether it is shown on checkout and which
 * checkout button type to render.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;

public partial record PayPalButtonModel : BaseNopModel
{
    public bool IsCheckout { get; set; }
    public CheckoutButtonType CheckoutButton { get; set; }
}

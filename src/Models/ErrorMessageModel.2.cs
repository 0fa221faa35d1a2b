using Nop.Web.Framework.Models;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;

public record ErrorMessageModel : BaseNopModel
{
    public ErrorMessageModel()
    {
        Warnings = new List<string>();
    }
    public IList<string> Warnings { get; set; }
}

/*
 * Holds warning messages for display, starting from an empty list that callers append to.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;

public record ErrorMessageModel : BaseNopModel
{
    #region Ctor

    public ErrorMessageModel()
    {
        // Keeps the list non-null before any warning is added.
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    public IList<string> Warnings { get; set; }

    #endregion
}

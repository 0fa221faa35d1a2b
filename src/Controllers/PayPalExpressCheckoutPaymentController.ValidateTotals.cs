/*
 * Compares the store's order total with the total PayPal reports. It returns a localized notice
 * when the store total exceeds PayPal's by more than is allowed, or an empty string when the two
 * are close enough.
 */
#region

using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Web.Components;
using Nop.Web.Framework.Controllers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Infrastructure;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;

#endregion

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    private async Task<string> ValidateTotalsAsync(decimal nopOrderTotal, decimal paypalOrderTotal)
    {
        // The absolute check runs first. For example, with a minimum of 5, a store total of 110
        // and a PayPal total of 100 give 10 > 5 and the minimum notice. Only a store total above
        // PayPal's counts, because the difference is not made absolute.
        if (nopOrderTotal - paypalOrderTotal > _minimumAmount)
        {
            if (_modeDebug)
            {
                return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.DebugAmountMinimumNotice"),
                    paypalOrderTotal, nopOrderTotal);
            }
            else
            {
                return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.AmountMinimumNotice"),
                    _minimumAmount, paypalOrderTotal, nopOrderTotal);
            }
        }
        else
        if (paypalOrderTotal != 0 && (nopOrderTotal - paypalOrderTotal) / paypalOrderTotal > (_differencePercentageRange - 100) / 100)
        {
            if (_modeDebug)
            {
                return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.DebugPercentageMaximumNotice"),
                    paypalOrderTotal, nopOrderTotal);
            }
            else
            {
                return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PercentageMaximumNotice"),
                    _differencePercentageRange, paypalOrderTotal, nopOrderTotal);
            }
        }
        return "";
    }
}

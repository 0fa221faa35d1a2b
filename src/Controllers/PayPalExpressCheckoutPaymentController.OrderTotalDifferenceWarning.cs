/*
 * Compares the store order total with the PayPal order total and builds a localized warning when
 * the store total is higher by more than a fixed amount or by more than a percentage. The amount
 * check runs first, and a store total lower than PayPal's never produces a warning.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

/// <summary>
/// Represents the PayPal Express Checkout payment controller
/// </summary>
public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    /// <summary>
    /// Gets a warning when the store order total differs too much from the PayPal order total
    /// </summary>
    /// <param name="nopOrderTotal">Store order total</param>
    /// <param name="paypalOrderTotal">PayPal order total</param>
    /// <returns>Warning text, or an empty string when the totals are acceptable</returns>
    private async Task<string> GetOrderTotalDifferenceWarningAsync(decimal nopOrderTotal, decimal paypalOrderTotal)
    {
        // The difference is signed, so only a store total above the PayPal total can exceed the
        // limit. For example, with a limit of 1, a store total of 10.50 against 9.00 gives 1.50 >
        // 1 and returns a warning.
        if (nopOrderTotal - paypalOrderTotal > _maxOrderTotalDifference)
        {
            // The short text takes two arguments, {0} PayPal total and {1} store total; the long
            // text below puts the limit first as {0}.
            if (_showShortWarning)
                return string.Format(await _localizationService.GetResourceAsync(""), paypalOrderTotal, nopOrderTotal);

            return string.Format(await _localizationService.GetResourceAsync(""), _maxOrderTotalDifference, paypalOrderTotal, nopOrderTotal);
        }

        // A zero PayPal total skips the ratio check, so there is no division by zero. For example,
        // with 105 the threshold is 0.05, and 106 against 100 gives 0.06 > 0.05.
        if (paypalOrderTotal != decimal.Zero &&
            (nopOrderTotal - paypalOrderTotal) / paypalOrderTotal > (_maxOrderTotalRatioPercent - 100m) / 100m)
        {
            if (_showShortWarning)
                return string.Format(await _localizationService.GetResourceAsync(""), paypalOrderTotal, nopOrderTotal);

            return string.Format(await _localizationService.GetResourceAsync(""), _maxOrderTotalRatioPercent, paypalOrderTotal, nopOrderTotal);
        }

        // An empty string, not null, means the totals are within both limits.
        return "";
    }
}

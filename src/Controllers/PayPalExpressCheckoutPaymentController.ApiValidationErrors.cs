/*
 * Checks the subtotal and order total PayPal reports against totals recalculated from the cart,
 * and returns localized error messages. An empty list means the amounts agree. The checks run in a
 * fixed order and stop at the first kind of failure, so at most one category of problem is
 * reported per call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    /// <summary>
    /// Represents payment controller
    /// </summary>
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        public async Task<IList<string>> GetApiValidationErrorsAsync(IList<ShoppingCartItem> shoppingCart, decimal paypalsubTotal, string currencyCode, decimal paypalorderTotal)
        {
            // The second value of this pair is what the confirm actions treat as the order total.
            // It is null when that total cannot be computed, which is reported here as a missing
            // shipping rate.
            var (taxSubTotal, shipping) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(shoppingCart);

            var errors = new List<string>();

            // The tolerance depends on the currency code. For example, a PayPal subtotal of 20.00
            // against a cart subtotal of 20.50 fails unless that currency's tolerance is at least
            // 0.50.
            if (Math.Abs(paypalsubTotal - taxSubTotal) > PayPalExpressCheckoutDefaults.GetAmountTolerance(currencyCode))
            {
                errors.Add(string.Format(await _localizationService.GetResourceAsync(PayPalExpressCheckoutDefaults.ResourcePrefix + "PayPalErrorWrongSubTotal"), paypalsubTotal, taxSubTotal));
            }
            else if (!shipping.HasValue)
            {
                errors.Add(await _localizationService.GetResourceAsync(PayPalExpressCheckoutDefaults.ResourcePrefix + "PayPalErrorNoShippingRate"));
            }
            else
            {
                var error = await ValidateTotalsAsync(shipping.Value, paypalorderTotal);

                if (!string.IsNullOrWhiteSpace(error))
                {
                    // A totals failure adds both the specific message and a generic unknown-error
                    // message, so callers get two entries for this one case.
                    errors.Add(error);
                    errors.Add(await _localizationService.GetResourceAsync(PayPalExpressCheckoutDefaults.ResourcePrefix + "PayPalErrorUnknown"));
                }
            }

            return errors;
        }
    }
}

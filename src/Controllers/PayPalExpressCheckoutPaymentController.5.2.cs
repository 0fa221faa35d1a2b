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
    [HttpPost]
    public async Task<IActionResult> AjaxOrderTotalsAsync(string shippingoption, bool useRewardPoints)
    {
        var customer = await v.GetCurrentCustomerAsync();
        var store = await w.GetCurrentStoreAsync();

        if (ag) await LogAsync($"GET /Cart/OrderTotals shippingoption={shippingoption} useRewardPoints={useRewardPoints}");

        var cart = await r.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
            return Json(new { success = false });

        if (ag) await LogAsync($"GET /Cart/OrderTotals GetShoppingCartAsync shippingoption={shippingoption}");

        if (await r.ShoppingCartRequiresShippingAsync(cart))
            await SetShippingOptionAsync(cart, shippingoption);
        else
            await m.SaveAttributeAsync<ShippingOption>(customer,
                NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);

        if (ag) await LogAsync($"GET /Cart/OrderTotals SetShippingOptionAsync");

        var shippingOptionName = "";
        var lastShippingOption = await m.GetAttributeAsync<ShippingOption>(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
        if (lastShippingOption != null)
            shippingOptionName = lastShippingOption.Name;

        var warningMessage = "";
        var ci = z.HttpContext.Session.Get<PayPalExpressCheckoutInfo>("PayPalExpressCheckoutInfo");
        if (ci != null)
        {
            var validationResult = await ValidateCartAsync(cart, ci.OrderSubTotal, ci.OrderTotal);
            warningMessage = string.Join("; ", validationResult);
        }


        var result =
            await RenderViewComponentToStringAsync(typeof(OrderTotalsViewComponent), new {isEditable = true});
        return Json(new
        {
            success = true,
            totals = result,
            shippingOptionName,
            warningMessage,
        });
    }
    
    
    private async Task<string> ValidateTotalsAsync(decimal nopOrderTotal, decimal paypalOrderTotal)
    {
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

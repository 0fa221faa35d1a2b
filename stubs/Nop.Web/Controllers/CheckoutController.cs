// Stand-in for nopCommerce's CheckoutController: plain checkout pages (cart summary, the checkout widget
// zones, the payment info page with the active payment methods' view components) and the completed page.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Host;

namespace Nop.Web.Controllers
{
    public class CheckoutController : BaseController
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IOrderService _orderService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly ShoppingCartModelFactory _shoppingCartModelFactory;

        public CheckoutController(IWorkContext workContext,
            IStoreContext storeContext,
            IOrderService orderService,
            IPaymentPluginManager paymentPluginManager,
            ShoppingCartModelFactory shoppingCartModelFactory)
        {
            _workContext = workContext;
            _storeContext = storeContext;
            _orderService = orderService;
            _paymentPluginManager = paymentPluginManager;
            _shoppingCartModelFactory = shoppingCartModelFactory;
        }

        private async Task<IActionResult> CheckoutPageAsync(string title, string widgetZone, bool paymentMethods)
        {
            var (cartModel, cart) = await _shoppingCartModelFactory.PrepareCartModelAsync();
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");
            var model = new CheckoutPageModel { Title = title, Cart = cartModel, WidgetZone = widgetZone };
            if (paymentMethods)
            {
                var customer = await _workContext.GetCurrentCustomerAsync();
                foreach (var paymentMethod in await _paymentPluginManager.LoadActivePluginsAsync(customer, (await _storeContext.GetCurrentStoreAsync()).Id))
                    if (!await paymentMethod.HidePaymentMethodAsync(cart) && paymentMethod.GetPublicViewComponent() is Type viewComponent)
                        model.PaymentMethodViewComponents.Add(viewComponent);
            }
            return View("Index", model);
        }

        /// <summary>
        /// nopCommerce's Index validates the cart and redirects to the billing address step or one
        /// page checkout; this stub renders a summary page directly.
        /// </summary>
        public Task<IActionResult> Index() => CheckoutPageAsync("Checkout", PublicWidgetZones.CheckoutPaymentMethodBottom, false);

        public Task<IActionResult> OnePageCheckout() => CheckoutPageAsync("One page checkout", PublicWidgetZones.OpCheckoutPaymentMethodBottom, false);

        /// <summary>
        /// This stub lists every active, not hidden payment method here; nopCommerce shows only the
        /// customer's selected method.
        /// </summary>
        public Task<IActionResult> PaymentInfo() => CheckoutPageAsync("Payment information", null, true);

        public async Task<IActionResult> Completed(int? orderId)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = orderId.HasValue ? await _orderService.GetOrderByIdAsync(orderId.Value) : null;
            // nopCommerce falls back to the customer's latest order when no id is given and makes
            // no admin exception; this stub goes home instead.
            if (order == null || order.Deleted || (order.CustomerId != customer.Id && !customer.IsAdmin))
                return RedirectToRoute("Homepage");
            return View(new OrderModel { Order = order, OrderTotal = await _shoppingCartModelFactory.FormatAsync(order.OrderTotal) });
        }
    }
}

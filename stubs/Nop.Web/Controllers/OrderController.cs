// Stand-in for nopCommerce's public OrderController: the order details page of the order's customer.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Host;

namespace Nop.Web.Controllers
{
    public class OrderController : BaseController
    {
        private readonly IWorkContext _workContext;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly ShoppingCartModelFactory _shoppingCartModelFactory;

        public OrderController(IWorkContext workContext, IOrderService orderService, IProductService productService, ShoppingCartModelFactory shoppingCartModelFactory)
        {
            _workContext = workContext;
            _orderService = orderService;
            _productService = productService;
            _shoppingCartModelFactory = shoppingCartModelFactory;
        }

        public async Task<IActionResult> Details(int orderId)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = await _orderService.GetOrderByIdAsync(orderId);
            // Another customer's order redirects home here, and admins see any order;
            // nopCommerce's Details answers with a challenge and makes no admin exception.
            if (order == null || order.Deleted || (order.CustomerId != customer.Id && !customer.IsAdmin))
                return RedirectToRoute("Homepage");
            var model = new OrderModel { Order = order, OrderTotal = await _shoppingCartModelFactory.FormatAsync(order.OrderTotal) };
            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                model.Items.Add((item, (await _productService.GetProductByIdAsync(item.ProductId))?.Name));
            return View(model);
        }
    }
}

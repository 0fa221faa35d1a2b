// Stand-in for nopCommerce's ShoppingCartController: cart page, add to cart, remove an item.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers
{
    public class ShoppingCartController : BaseController
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IProductService _productService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly INotificationService _notificationService;
        private readonly ShoppingCartModelFactory _shoppingCartModelFactory;

        public ShoppingCartController(IWorkContext workContext,
            IStoreContext storeContext,
            IProductService productService,
            IShoppingCartService shoppingCartService,
            INotificationService notificationService,
            ShoppingCartModelFactory shoppingCartModelFactory)
        {
            _workContext = workContext;
            _storeContext = storeContext;
            _productService = productService;
            _shoppingCartService = shoppingCartService;
            _notificationService = notificationService;
            _shoppingCartModelFactory = shoppingCartModelFactory;
        }

        /// <summary>
        /// This stub shows the cart to anyone, while nopCommerce's Cart action first checks the
        /// EnableShoppingCart permission and otherwise redirects to the homepage.
        /// </summary>
        public async Task<IActionResult> Cart()
        {
            var (model, _) = await _shoppingCartModelFactory.PrepareCartModelAsync();
            return View(model);
        }

        /// <summary>
        /// Warnings become error notifications before the redirect, while nopCommerce's add-to-cart
        /// actions answer JSON to the page's script instead.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
        {
            var product = await _productService.GetProductByIdAsync(productId);
            if (product == null)
                return NotFound();
            var warnings = await _shoppingCartService.AddToCartAsync(await _workContext.GetCurrentCustomerAsync(), product,
                ShoppingCartType.ShoppingCart, (await _storeContext.GetCurrentStoreAsync()).Id, quantity: quantity);
            foreach (var warning in warnings)
                _notificationService.ErrorNotification(warning);
            return RedirectToRoute("ShoppingCart");
        }

        [HttpPost]
        public async Task<IActionResult> RemoveItem(int itemId)
        {
            var cart = await _shoppingCartService.GetShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart,
                (await _storeContext.GetCurrentStoreAsync()).Id);
            var item = cart.FirstOrDefault(sci => sci.Id == itemId);
            if (item != null)
                await _shoppingCartService.DeleteShoppingCartItemAsync(item);
            return RedirectToRoute("ShoppingCart");
        }
    }
}

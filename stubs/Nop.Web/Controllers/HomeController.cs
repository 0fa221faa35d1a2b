// Stand-in for nopCommerce's home page and product page controllers: product list, product details with the
// "productdetails_add_info" widget zone and an add-to-cart form.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Catalog;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Catalog;
using Nop.Web.Models.Host;

namespace Nop.Web.Controllers
{
    public class HomeController : BaseController
    {
        private readonly IProductService _productService;
        private readonly ShoppingCartModelFactory _shoppingCartModelFactory;

        public HomeController(IProductService productService, ShoppingCartModelFactory shoppingCartModelFactory)
        {
            _productService = productService;
            _shoppingCartModelFactory = shoppingCartModelFactory;
        }

        public async Task<IActionResult> Index()
        {
            var model = new ProductListModel();
            foreach (var product in await _productService.SearchProductsAsync())
                model.Products.Add(new ProductPageModel { Product = product, Price = await _shoppingCartModelFactory.FormatAsync(product.Price) });
            return View(model);
        }

        public async Task<IActionResult> ProductDetails(int productId)
        {
            var product = await _productService.GetProductByIdAsync(productId);
            // An unpublished product gives 404 here even for an admin; nopCommerce lets admins
            // preview unpublished products.
            if (product == null || product.Deleted || !product.Published)
                return NotFound();
            return View(new ProductPageModel
            {
                Product = product,
                Price = await _shoppingCartModelFactory.FormatAsync(product.Price),
                AddToCart = new ProductDetailsModel.AddToCartModel { ProductId = product.Id }
            });
        }
    }
}

// Stand-in for nopCommerce's public route provider: the named routes the plugin redirects to and the host's
// pages. nopCommerce's default routes are mapped after every route provider (see NopHost).
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Infrastructure
{
    public class HostRouteProvider : IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            endpointRouteBuilder.MapControllerRoute("Homepage", "", new { controller = "Home", action = "Index" });
            // nopCommerce reaches product pages by SEO name through slug routing, not by numeric
            // id.
            endpointRouteBuilder.MapControllerRoute("Product", "product/{productId:int}", new { controller = "Home", action = "ProductDetails" });
            endpointRouteBuilder.MapControllerRoute("ShoppingCart", "cart", new { controller = "ShoppingCart", action = "Cart" });
            // nopCommerce's own add-to-cart routes, named AddProductToCart-Catalog and
            // AddProductToCart-Details, also carry cart type and quantity in the path.
            endpointRouteBuilder.MapControllerRoute("AddProductToCart", "cart/add/{productId:int}", new { controller = "ShoppingCart", action = "AddToCart" });
            endpointRouteBuilder.MapControllerRoute("RemoveFromCart", "cart/remove/{itemId:int}", new { controller = "ShoppingCart", action = "RemoveItem" });
            endpointRouteBuilder.MapControllerRoute("Checkout", "checkout", new { controller = "Checkout", action = "Index" });
            endpointRouteBuilder.MapControllerRoute("CheckoutOnePage", "onepagecheckout", new { controller = "Checkout", action = "OnePageCheckout" });
            endpointRouteBuilder.MapControllerRoute("CheckoutPaymentInfo", "checkout/paymentinfo", new { controller = "Checkout", action = "PaymentInfo" });
            endpointRouteBuilder.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId:int?}", new { controller = "Checkout", action = "Completed" });
            endpointRouteBuilder.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Order", action = "Details" });
            endpointRouteBuilder.MapControllerRoute("Login", "login", new { controller = "Customer", action = "Login" });
            endpointRouteBuilder.MapControllerRoute("Logout", "logout", new { controller = "Customer", action = "Logout" });
            endpointRouteBuilder.MapControllerRoute("ChangeCurrency", "changecurrency/{customerCurrency:int}", new { controller = "Customer", action = "SetCurrency" });
        }

        public int Priority => 0;
    }
}

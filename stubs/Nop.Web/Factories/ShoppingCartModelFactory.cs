// Stand-in for nopCommerce's ShoppingCartModelFactory: the cart page model (items, warnings, totals in the
// working currency, the button payment methods' view components).
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Models.Host;

namespace Nop.Web.Factories
{
    /// <summary>
    /// Unlike nopCommerce's ShoppingCartModelFactory, this class implements no
    /// IShoppingCartModelFactory interface, so the controller takes the concrete class instead.
    /// </summary>
    public class ShoppingCartModelFactory
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IProductService _productService;
        private readonly ICurrencyService _currencyService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IPaymentPluginManager _paymentPluginManager;

        public ShoppingCartModelFactory(IWorkContext workContext,
            IStoreContext storeContext,
            IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IProductService productService,
            ICurrencyService currencyService,
            IPriceFormatter priceFormatter,
            IPaymentPluginManager paymentPluginManager)
        {
            _workContext = workContext;
            _storeContext = storeContext;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _productService = productService;
            _currencyService = currencyService;
            _priceFormatter = priceFormatter;
            _paymentPluginManager = paymentPluginManager;
        }

        public async Task<string> FormatAsync(decimal? amount, string whenNull = "Calculated during checkout")
        {
            if (!amount.HasValue)
                return whenNull;
            var currency = await _workContext.GetWorkingCurrencyAsync();
            return await _priceFormatter.FormatPriceAsync(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount.Value, currency), true, false);
        }

        public async Task<(CartModel model, IList<ShoppingCartItem> cart)> PrepareCartModelAsync()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            var model = new CartModel();
            foreach (var sci in cart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(sci, true);
                model.Items.Add(new CartItemModel
                {
                    Id = sci.Id,
                    ProductId = sci.ProductId,
                    ProductName = product?.Name,
                    Quantity = sci.Quantity,
                    UnitPrice = await FormatAsync(unitPrice),
                    SubTotal = await FormatAsync(unitPrice * sci.Quantity),
                    Warnings = product == null ? new List<string>() : await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer,
                        sci.ShoppingCartType, product, store.Id, sci.AttributesXml, sci.CustomerEnteredPrice, quantity: sci.Quantity, shoppingCartItemId: sci.Id)
                });
            }
            if (!cart.Any())
                return (model, cart);

            model.Warnings = await _shoppingCartService.GetShoppingCartWarningsAsync(cart, string.Empty, false);
            var (_, _, subTotal, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, false);
            var (shippingTotal, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false);
            var (total, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            model.SubTotal = await FormatAsync(subTotal);
            model.Shipping = await FormatAsync(shippingTotal);
            model.Total = await FormatAsync(total);

            //the buttons of the active "button" payment methods, as nopCommerce's order summary shows them
            foreach (var paymentMethod in await _paymentPluginManager.LoadActivePluginsAsync(customer, store.Id))
                if (paymentMethod.PaymentMethodType == PaymentMethodType.Button && !await paymentMethod.HidePaymentMethodAsync(cart))
                    model.ButtonPaymentMethodViewComponents.Add(paymentMethod.GetPublicViewComponent());
            return (model, cart);
        }
    }
}

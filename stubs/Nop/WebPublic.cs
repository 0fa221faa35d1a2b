// Stand-in for the nopCommerce 4.80 types the payment controller uses that no other part of the plugin uses:
// the event publisher of Nop.Core.Events, the public order totals view component of Nop.Web, and the
// shipping, messaging and localization types its handlers call (declarations, plain working code).
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;

namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}

namespace Nop.Web.Components
{
    /// <summary>
    /// The order totals of the current cart (sub-total, shipping, tax, total) as a small table
    /// </summary>
    public class OrderTotalsViewComponent : NopViewComponent
    {
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;

        public OrderTotalsViewComponent(IOrderTotalCalculationService orderTotalCalculationService,
            IPriceFormatter priceFormatter,
            IShoppingCartService shoppingCartService,
            IStoreContext storeContext,
            IWorkContext workContext)
        {
            _orderTotalCalculationService = orderTotalCalculationService;
            _priceFormatter = priceFormatter;
            _shoppingCartService = shoppingCartService;
            _storeContext = storeContext;
            _workContext = workContext;
        }

        /// <summary>
        /// The isEditable argument is ignored here, and the result is a four-row HTML table of
        /// sub-total, shipping, tax and total; nopCommerce's component prepares a fuller totals
        /// model (discounts, gift cards, reward points) with isEditable and renders it through its
        /// Razor view.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(bool isEditable)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            var (_, _, _, subTotal, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, false);
            var (shipping, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false);
            var (tax, _) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);
            var (total, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);

            var html = new StringBuilder("<table class=\"cart-total\">");
            async Task RowAsync(string label, decimal? amount)
            {
                var text = amount.HasValue ? await _priceFormatter.FormatPriceAsync(amount.Value, true, false) : string.Empty;
                html.Append($"<tr><td>{WebUtility.HtmlEncode(label)}</td><td>{WebUtility.HtmlEncode(text)}</td></tr>");
            }

            await RowAsync("Sub-total:", subTotal);
            await RowAsync("Shipping:", shipping);
            await RowAsync("Tax:", tax);
            await RowAsync("Total:", total);
            html.Append("</table>");

            return new HtmlContentViewComponentResult(new HtmlString(html.ToString()));
        }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class LocalizationSettings : Nop.Core.Configuration.ISettings
    {
        public int DefaultAdminLanguageId { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public class OrderRefundedEvent
    {
        public OrderRefundedEvent(Order order, decimal amount)
        {
            Order = order;
            Amount = amount;
        }

        public Order Order { get; }

        public decimal Amount { get; }
    }
}

namespace Nop.Services.Orders
{
    /// <summary>
    /// Form field names of the checkout attributes ({prefix}{attribute id})
    /// </summary>
    public static class NopCheckoutAttributeDefaults
    {
        public static string ControlIdPrefix => "checkout_attribute_";
    }
}

namespace Nop.Services.Messages
{
    public interface IWorkflowMessageService
    {
        Task<IList<int>> SendOrderRefundedStoreOwnerNotificationAsync(Order order, decimal refundedAmount, int languageId);

        Task<IList<int>> SendOrderRefundedCustomerNotificationAsync(Order order, decimal refundedAmount, int languageId);
    }
}

namespace Nop.Services.Shipping
{
    public class GetShippingOptionRequest
    {
        public Nop.Core.Domain.Customers.Customer Customer { get; set; }

        public Nop.Core.Domain.Common.Address ShippingAddress { get; set; }

        public int StoreId { get; set; }
    }
}

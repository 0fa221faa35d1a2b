// Stand-in for the nopCommerce page models of the host's minimal pages (product, cart, order, admin lists).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Models.Catalog;

namespace Nop.Web.Models.Host
{
    public class ProductPageModel
    {
        public Product Product { get; set; }
        public string Price { get; set; }
        public ProductDetailsModel.AddToCartModel AddToCart { get; set; }
    }

    public class ProductListModel
    {
        public IList<ProductPageModel> Products { get; set; } = new List<ProductPageModel>();
    }

    public class CartItemModel
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string UnitPrice { get; set; }
        public int Quantity { get; set; }
        public string SubTotal { get; set; }
        public IList<string> Warnings { get; set; } = new List<string>();
    }

    public class CartModel
    {
        public IList<CartItemModel> Items { get; set; } = new List<CartItemModel>();
        public IList<string> Warnings { get; set; } = new List<string>();
        public string SubTotal { get; set; }
        public string Shipping { get; set; }
        public string Total { get; set; }
        public IList<Type> ButtonPaymentMethodViewComponents { get; set; } = new List<Type>();
    }

    public class CheckoutPageModel
    {
        public string Title { get; set; }
        public CartModel Cart { get; set; }
        public string WidgetZone { get; set; }
        public IList<Type> PaymentMethodViewComponents { get; set; } = new List<Type>();
    }

    public class OrderModel
    {
        public Order Order { get; set; }
        public string OrderTotal { get; set; }
        public IList<(OrderItem item, string productName)> Items { get; set; } = new List<(OrderItem, string)>();
        public IList<OrderNote> Notes { get; set; } = new List<OrderNote>();
        public RecurringPayment RecurringPayment { get; set; }
        public IList<RecurringPaymentHistory> RecurringPaymentHistory { get; set; } = new List<RecurringPaymentHistory>();
        public bool CanCapture { get; set; }
        public bool CanRefund { get; set; }
        public bool CanPartiallyRefund { get; set; }
        public bool CanVoid { get; set; }
        public bool CanCancelRecurringPayment { get; set; }
    }

    public class PluginListItemModel
    {
        public PluginDescriptor Descriptor { get; set; }
        public string ConfigurationUrl { get; set; }
    }

    public class SystemWarningsModel
    {
        public IList<SystemWarningModel> Warnings { get; set; } = new List<SystemWarningModel>();
    }
}

// Stand-in for nopCommerce's admin OrderController: order list, order page (payment status, transaction ids,
// notes, recurring payment) and the payment operations through IOrderProcessingService, enabled by its Can* rules.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Factories;
using Nop.Web.Models.Host;

namespace Nop.Web.Areas.Admin.HostControllers
{
    public class OrderController : BaseAdminController
    {
        private readonly IWorkContext _workContext;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IProductService _productService;
        private readonly INotificationService _notificationService;
        private readonly ShoppingCartModelFactory _shoppingCartModelFactory;

        public OrderController(IWorkContext workContext,
            IOrderService orderService,
            IOrderProcessingService orderProcessingService,
            IProductService productService,
            INotificationService notificationService,
            ShoppingCartModelFactory shoppingCartModelFactory)
        {
            _workContext = workContext;
            _orderService = orderService;
            _orderProcessingService = orderProcessingService;
            _productService = productService;
            _notificationService = notificationService;
            _shoppingCartModelFactory = shoppingCartModelFactory;
        }

        private async Task<OrderModel> PrepareOrderModelAsync(Nop.Core.Domain.Orders.Order order)
        {
            var model = new OrderModel { Order = order, OrderTotal = await _shoppingCartModelFactory.FormatAsync(order.OrderTotal) };
            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                model.Items.Add((item, (await _productService.GetProductByIdAsync(item.ProductId))?.Name));
            model.Notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
            model.RecurringPayment = (await _orderService.SearchRecurringPaymentsAsync(initialOrderId: order.Id, showHidden: true)).FirstOrDefault();
            if (model.RecurringPayment != null)
            {
                model.RecurringPaymentHistory = await _orderService.GetRecurringPaymentHistoryAsync(model.RecurringPayment);
                model.CanCancelRecurringPayment = model.RecurringPayment.IsActive &&
                    await _orderProcessingService.CanCancelRecurringPaymentAsync(await _workContext.GetCurrentCustomerAsync(), model.RecurringPayment);
            }
            model.CanCapture = await _orderProcessingService.CanCaptureAsync(order);
            model.CanRefund = await _orderProcessingService.CanRefundAsync(order);
            model.CanPartiallyRefund = await _orderProcessingService.CanPartiallyRefundAsync(order, decimal.Zero);
            model.CanVoid = await _orderProcessingService.CanVoidAsync(order);
            return model;
        }

        public IActionResult Index() => RedirectToAction("List");

        public async Task<IActionResult> List()
        {
            var model = new List<OrderModel>();
            foreach (var order in await _orderService.SearchOrdersAsync())
                model.Add(new OrderModel { Order = order, OrderTotal = await _shoppingCartModelFactory.FormatAsync(order.OrderTotal) });
            return View(model);
        }

        public async Task<IActionResult> Edit(int id)
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            if (order == null || order.Deleted)
                return RedirectToAction("List");
            return View(await PrepareOrderModelAsync(order));
        }

        /// <summary>Runs an operation on the order; its errors are shown on the order page.</summary>
        private async Task<IActionResult> OperateAsync(int id, Func<Nop.Core.Domain.Orders.Order, Task<IList<string>>> operation)
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            if (order == null)
                return RedirectToAction("List");
            try
            {
                foreach (var error in await operation(order))
                    _notificationService.ErrorNotification(error);
            }
            catch (Exception exception)
            {
                _notificationService.ErrorNotification(exception.Message);
            }
            return RedirectToAction("Edit", new { id });
        }

        /// <summary>
        /// This stub checks no order permission before capturing, refunding or voiding;
        /// nopCommerce's admin order actions require the manage orders permission.
        /// </summary>
        [HttpPost]
        public Task<IActionResult> Capture(int id) => OperateAsync(id, _orderProcessingService.CaptureAsync);

        [HttpPost]
        public Task<IActionResult> Refund(int id) => OperateAsync(id, _orderProcessingService.RefundAsync);

        /// <summary>
        /// The amount goes straight to the order processing service; nopCommerce's partial refund
        /// popup first rejects an amount above what is left to refund.
        /// </summary>
        [HttpPost]
        public Task<IActionResult> PartiallyRefund(int id, decimal amountToRefund) =>
            OperateAsync(id, order => _orderProcessingService.PartiallyRefundAsync(order, amountToRefund));

        [HttpPost]
        public Task<IActionResult> Void(int id) => OperateAsync(id, _orderProcessingService.VoidAsync);

        /// <summary>
        /// nopCommerce cancels recurring payments from its recurring payment controller; this stub
        /// does it from the order page and throws when none is found.
        /// </summary>
        [HttpPost]
        public Task<IActionResult> CancelRecurringPayment(int id) => OperateAsync(id, async order =>
        {
            var recurringPayment = (await _orderService.SearchRecurringPaymentsAsync(initialOrderId: order.Id)).FirstOrDefault()
                ?? throw new NopException("The order has no active recurring payment");
            return await _orderProcessingService.CancelRecurringPaymentAsync(recurringPayment);
        });
    }
}

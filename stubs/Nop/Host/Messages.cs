// Stand-in for nopCommerce's WorkflowMessageService: the order-refunded notifications are queued in memory
// (no mail is sent); each call answers the ids of the notifications it queued.
using Nop.Core.Domain.Orders;

namespace Nop.Services.Messages
{
    public class WorkflowMessageService : IWorkflowMessageService
    {
        /// <summary>The queued notifications (template name, order, amount, language), their id is their place + 1.</summary>
        public List<(string Template, int OrderId, decimal Amount, int LanguageId)> Queued { get; } = new();

        public Task<IList<int>> SendOrderRefundedStoreOwnerNotificationAsync(Order order, decimal refundedAmount, int languageId) =>
            QueueAsync("OrderRefunded.StoreOwnerNotification", order, refundedAmount, languageId);

        public Task<IList<int>> SendOrderRefundedCustomerNotificationAsync(Order order, decimal refundedAmount, int languageId) =>
            QueueAsync("OrderRefunded.CustomerNotification", order, refundedAmount, languageId);

        private Task<IList<int>> QueueAsync(string template, Order order, decimal amount, int languageId)
        {
            ArgumentNullException.ThrowIfNull(order);
            lock (Queued)
            {
                Queued.Add((template, order.Id, amount, languageId));
                return Task.FromResult<IList<int>>(new List<int> { Queued.Count });
            }
        }
    }
}

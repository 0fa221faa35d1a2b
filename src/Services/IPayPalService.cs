using System.Threading.Tasks;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    /// <summary>
    /// PayPal service interface
    /// </summary>
    public interface IPayPalService
    {
        /// <summary>
        /// Get payment status by state of created order
        /// </summary>
        /// <param name="state">State of created order</param>
        /// <returns>Payment status</returns>
        PaymentStatus GetPaymentStatus(string state);

        /// <summary>
        /// Get payment status by state of authorization
        /// </summary>
        /// <param name="state">State of authorization</param>
        /// <returns>Payment status</returns>
        PaymentStatus GetAuthorizationPaymentStatus(string state);

        /// <summary>
        /// Create order on PayPal version 2
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Dictionary with request status and arguments</returns>
        Task<PayPalPaymentResult> CreatePaymentAsync(PayPalPaymentRequest processPaymentRequest);

        /// <summary>
        /// Execute approved order
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Dictionary with request status and arguments</returns>
        Task<PayPalPaymentResult> ExecutePaymentAsync(PayPalPaymentRequest processPaymentRequest);

        /// <summary>
        /// Get order info
        /// </summary>
        /// <param name="storeId">Store ID</param>
        /// <param name="paymentId">Payment ID</param>
        /// <returns>Dictionary with request status and arguments</returns>
        Task<PayPalPaymentResult> GetPaymentAsync(int storeId, string paymentId);

        /// <summary>
        /// Update shipping options in order details
        /// </summary>
        /// <param name="storeId">Store ID</param>
        /// <param name="customerId">Customer ID</param>
        /// <param name="orderId">Order identifier</param>
        /// <param name="rateAddress">Shipping option rate address</param>
        /// <param name="selectedOptionId">Selected shipping option ID</param>
        /// <returns>Dictionary with request status and arguments</returns>
        Task<PayPalPaymentResult> UpdateShippingAsync(int storeId, int customerId, string orderId,
            PayPalPaymentResult.PayPalAddress rateAddress, string selectedOptionId);

        /// <summary>
        /// Update order details approved by buyer
        /// </summary>
        /// <param name="storeId">Store ID</param>
        /// <param name="customerId">Customer ID</param>
        /// <param name="orderId">Order identifier</param>
        /// <returns>Dictionary with request status and arguments</returns>
        Task<PayPalPaymentResult> UpdateApprovedOrderAsync(int storeId, int customerId, string orderId);

        /// <summary>
        /// Void an order
        /// </summary>
        /// <param name="storeId">Store ID</param>
        /// <param name="payment">Payment result</param>
        /// <returns>Result; whether the payment has successfully reverted</returns>
        Task<bool> ReversePaymentAsync(int storeId, PayPalPaymentResult payment);

        /// <summary>
        /// Full or partial refund
        /// </summary>
        /// <param name="refundPaymentRequest">Refund info required for an order processing</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        /// <summary>
        /// Create PayPal subscription
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Dictionary with request status and arguments</returns>
        Task<PayPalPaymentResult> CreateRecurringPaymentAsync(PayPalPaymentRequest processPaymentRequest);

        /// <summary>
        /// Execute approved agreement
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Dictionary with request status and arguments</returns>
        Task<PayPalPaymentResult> ExecuteBillingAgreementAsync(PayPalPaymentRequest processPaymentRequest);

        /// <summary>
        /// Cancel subscription
        /// </summary>
        /// <param name="cancelPaymentRequest">Subscribe info required for an subscription cancellation</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

        /// <summary>
        /// Convert amount to PayPal currency
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="oldamount">Old amount</param>
        /// <param name="supportMultiCurrency">Whether it's possible to support multi-currency</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<(decimal amount, Currency currency)> ConvertAmountAsync(Order order, decimal oldamount, bool supportMultiCurrency);
    }
}

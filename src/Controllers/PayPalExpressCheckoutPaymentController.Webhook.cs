/*
 * Receives PayPal webhook notifications and applies them to nopCommerce orders. The raw body is
 * read once and passed to ValidateWebhookAsync, which can end the request with its own result. It
 * is then deserialized into a PayPalWebhookEvent, and the resource type selects a capture,
 * authorization, subscription sale or refund branch. Each branch finds the order by a GUID taken
 * from the resource, skips orders that IsPayPalOrder rejects, checks PayPal's amount against the
 * order total converted by the payment amount service within a per-currency tolerance, and only
 * then changes payment state. Events that cannot be tied to an order and PayPal API errors are
 * answered with 200 OK, while any other exception returns 500.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using Newtonsoft.Json;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    /// <summary>
    /// Handles PayPal Webhook events for order status and subscription billing.
    /// </summary>
    public async Task<IActionResult> Webhook()
    {
        if (_debugMode)
            await WriteDebugLogAsync("");

        try
        {
            // The raw text is kept in json so that the same content feeds both validation and
            // deserialization.
            var json = string.Empty;
            using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                json = await reader.ReadToEndAsync();
            }

            // A non-null result from ValidateWebhookAsync is returned unchanged, so nothing below
            // runs for an event it rejects.
            var validationResult = await ValidateWebhookAsync(json);
            if (validationResult != null)
                return validationResult;

            if (_debugMode)
                await WriteDebugLogAsync(string.Format("", json));

            var webhookEvent = JsonConvert.DeserializeObject<PayPalWebhookEvent>(json);
            // An event without a resource has nothing to apply and is acknowledged with 200 OK.
            if (webhookEvent?.Resource == null)
                return Ok();

            // Missing type fields become empty strings so the comparisons below never meet null.
            // The resource type is lower-cased before it is compared.
            var resourceType = webhookEvent.ResourceType?.ToLowerInvariant() ?? string.Empty;
            var eventType = webhookEvent.EventType ?? string.Empty;

            if (_debugMode)
                await WriteDebugLogAsync(string.Format("", resourceType, eventType));

            if (resourceType.Equals(""))
            {
                // Capture branch: the generic resource is read again as a PayPalWebhookCapture.
                var capture = webhookEvent.Resource.ToObject<PayPalWebhookCapture>();
                if (_debugMode)
                    await WriteDebugLogAsync(string.Format("", capture?.Id, capture?.Status, capture?.CustomId));

                // The order GUID comes from CustomId, falling back to InvoiceId. A null capture
                // makes this value null, TryParse fails and the event is acknowledged, so capture
                // is non-null from here on.
                var orderGuidValue = capture?.CustomId ?? capture?.InvoiceId;
                if (!Guid.TryParse(orderGuidValue, out var orderGuid))
                    return Ok();

                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (order == null)
                {
                    await _logger.ErrorAsync(string.Format("", orderGuidValue));
                    return Ok();
                }

                if (!IsPayPalOrder(order))
                    return Ok();

                // If Amount is missing or its value does not parse with the invariant culture,
                // paidAmount stays zero. Zero then fails the comparison unless the converted total
                // is itself within tolerance of zero.
                var paidAmount = decimal.Zero;
                if (capture.Amount != null)
                    decimal.TryParse(capture.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out paidAmount);

                var status = (capture.Status ?? string.Empty).ToLowerInvariant();
                if (status.Equals(""))
                {
                    // The order total is converted according to the multi-currency setting, and
                    // the code of the returned currency selects the tolerance.
                    var (orderTotal, currency) = await _paymentAmountService.ConvertAmountAsync(order, order.OrderTotal, _payPalExpressCheckoutSettings.SupportMultiCurrency);
                    if (_debugMode)
                        await WriteDebugLogAsync(string.Format("", paidAmount, orderTotal));

                    // The amounts match when they differ by no more than the tolerance. For
                    // example, with a tolerance of 0.01, 100.00 paid against 100.01 passes, while
                    // 100.00 against 100.02 does not.
                    if (Math.Abs(paidAmount - orderTotal) <= PayPalExpressCheckoutDefaults.GetAmountTolerance(currency?.CurrencyCode))
                    {
                        if (_debugMode)
                            await WriteDebugLogAsync("");

                        // CanMarkOrderAsPaid gates the change, so an order the service no longer
                        // lets be marked paid is left untouched, and a repeated notification does
                        // not pay it twice.
                        if (_orderProcessingService.CanMarkOrderAsPaid(order))
                        {
                            // The capture ID and status are saved before MarkOrderAsPaidAsync, so
                            // they are already on the order when it becomes paid.
                            order.CaptureTransactionId = capture.Id;
                            order.CaptureTransactionResult = capture.Status;
                            await _orderService.UpdateOrderAsync(order);
                            await _orderProcessingService.MarkOrderAsPaidAsync(order);
                        }
                    }
                    else
                    {
                        // A mismatch is logged as an error and noted on the order, but the payment
                        // state is not changed.
                        var message = string.Format("", paidAmount, orderTotal, order.Id);
                        if (_debugMode)
                            await WriteDebugLogAsync(string.Format("", message));
                        await _logger.ErrorAsync(message);
                        await AddOrderNoteAsync(order, message);
                    }
                }
                else if (status.Equals("") || status.Equals(""))
                {
                    // This status pair only records an order note and an error log; the order
                    // itself is not changed.
                    var message = "";
                    await AddOrderNoteAsync(order, message);
                    await _logger.ErrorAsync(string.Format("", message));
                    if (_debugMode)
                        await WriteDebugLogAsync(string.Format("", message));
                }
            }
            else if (resourceType.Equals(""))
            {
                // Authorization branch: the resource is read as the same PayPalWebhookCapture
                // shape, and the order is found the same way as for captures.
                var authorization = webhookEvent.Resource.ToObject<PayPalWebhookCapture>();
                if (_debugMode)
                    await WriteDebugLogAsync(string.Format("", authorization?.Id, authorization?.Status, authorization?.CustomId));

                var orderGuidValue = authorization?.CustomId ?? authorization?.InvoiceId;
                if (!Guid.TryParse(orderGuidValue, out var orderGuid))
                    return Ok();

                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (order == null)
                {
                    await _logger.ErrorAsync(string.Format("", orderGuidValue));
                    if (_debugMode)
                        await WriteDebugLogAsync(string.Format("", orderGuidValue));
                    return Ok();
                }

                if (!IsPayPalOrder(order))
                    return Ok();

                var status = (authorization.Status ?? string.Empty).ToLowerInvariant();
                if (status.Equals(""))
                {
                    // The authorization check comes before any amount parsing, so an order that
                    // cannot be marked authorized is acknowledged without a mismatch note.
                    if (!_orderProcessingService.CanMarkOrderAsAuthorized(order))
                        return Ok();

                    var authorizedAmount = decimal.Zero;
                    if (authorization.Amount != null)
                        decimal.TryParse(authorization.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out authorizedAmount);

                    var (orderTotal, currency) = await _paymentAmountService.ConvertAmountAsync(order, order.OrderTotal, _payPalExpressCheckoutSettings.SupportMultiCurrency);
                    if (_debugMode)
                        await WriteDebugLogAsync(string.Format("", authorizedAmount, orderTotal));

                    if (Math.Abs(authorizedAmount - orderTotal) <= PayPalExpressCheckoutDefaults.GetAmountTolerance(currency?.CurrencyCode))
                    {
                        if (_debugMode)
                            await WriteDebugLogAsync("");

                        // On a match, the authorization ID and status are saved before the order
                        // is marked authorized.
                        order.AuthorizationTransactionId = authorization.Id;
                        order.AuthorizationTransactionResult = authorization.Status;
                        await _orderService.UpdateOrderAsync(order);
                        await _orderProcessingService.MarkAsAuthorizedAsync(order);
                    }
                    else
                    {
                        var message = string.Format("", authorizedAmount, orderTotal, order.Id);
                        if (_debugMode)
                            await WriteDebugLogAsync(string.Format("", message));
                        await _logger.ErrorAsync(message);
                        await AddOrderNoteAsync(order, message);
                    }
                }
                else if (status.Equals("") || status.Equals(""))
                {
                    // For this status pair the order is voided offline, but only when the service
                    // allows it.
                    if (_orderProcessingService.CanVoidOffline(order))
                    {
                        if (_debugMode)
                            await WriteDebugLogAsync(string.Format("", status, order.Id));
                        await _orderProcessingService.VoidOfflineAsync(order);
                    }
                }
                else if (status.Equals(""))
                {
                    var message = "";
                    await AddOrderNoteAsync(order, message);
                    await _logger.ErrorAsync(string.Format("", message));
                    if (_debugMode)
                        await WriteDebugLogAsync(string.Format("", message));
                }
            }
            else if (resourceType.Equals("") &&
                (eventType.StartsWith("", StringComparison.OrdinalIgnoreCase) || eventType.StartsWith("", StringComparison.OrdinalIgnoreCase)))
            {
                // Subscription branch, which requires an event type check as well as the resource
                // type. The resource is read as a PayPalSubscriptionSaleResource.
                var sale = webhookEvent.Resource.ToObject<PayPalSubscriptionSaleResource>();
                // The sale state falls back from State to Status and then to an empty string, and
                // is lower-cased for comparison.
                var saleState = (sale?.State ?? sale?.Status ?? string.Empty).ToLowerInvariant();

                if (_debugMode)
                    await WriteDebugLogAsync(string.Format("", sale?.Id, saleState, sale?.CustomId, sale?.BillingAgreementId));

                var customId = sale?.CustomId;
                // When the sale has no CustomId, the subscription is fetched from PayPal by its
                // billing agreement ID to read the CustomId stored there. The fetch happens only
                // for IDs that IsValidPayPalId accepts.
                if (string.IsNullOrWhiteSpace(customId) && PayPalExpressCheckoutDefaults.IsValidPayPalId(sale?.BillingAgreementId))
                {
                    try
                    {
                        var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(_payPalExpressCheckoutSettings);
                        using (httpClient)
                        {
                            var subscription = await PaypalHelper.GetAsync<PayPalSubscription>(httpClient, string.Concat(baseUrl, "", sale.BillingAgreementId));
                            customId = subscription?.CustomId;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup is logged and swallowed. customId then stays empty, the
                        // GUID parse fails, and the event is acknowledged.
                        await _logger.ErrorAsync(ex.InnerException == null ? ex.Message : ex.InnerException.Message, ex);
                    }
                }

                if (!Guid.TryParse(customId, out var orderGuid))
                    return Ok();

                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (order != null && IsPayPalOrder(order))
                {
                    // The positional arguments are store 0, customer 0, this initial order, no
                    // status filter, page 0 of size int.MaxValue and showHidden false. The first
                    // recurring payment found for the order is used.
                    var recurringPayment = (await _orderService.SearchRecurringPaymentsAsync(0, 0, order.Id, null, 0, int.MaxValue, false)).FirstOrDefault();
                    if (recurringPayment != null)
                    {
                        if (saleState.Equals(""))
                        {
                            var history = await _orderService.GetRecurringPaymentHistoryAsync(recurringPayment);
                            // An empty history means this sale pays the initial order. Its amount
                            // is checked against the order total, the order is marked paid with
                            // the sale ID, and a history row links the recurring payment to it so
                            // that the next completed sale takes the else path.
                            if (!history.Any())
                            {
                                var (orderTotal, currency) = await _paymentAmountService.ConvertAmountAsync(order, order.OrderTotal, _payPalExpressCheckoutSettings.SupportMultiCurrency);
                                decimal.TryParse(sale.Amount?.Total, NumberStyles.Any, CultureInfo.InvariantCulture, out var paidAmount);

                                if (Math.Abs(paidAmount - orderTotal) > PayPalExpressCheckoutDefaults.GetAmountTolerance(currency?.CurrencyCode))
                                {
                                    var message = string.Format("", paidAmount, orderTotal, order.Id);
                                    await _logger.ErrorAsync(message);
                                    await AddOrderNoteAsync(order, message);
                                    return Ok();
                                }

                                order.CaptureTransactionId = sale.Id;
                                await _orderService.UpdateOrderAsync(order);
                                await _orderProcessingService.MarkOrderAsPaidAsync(order);
                                await _orderService.InsertRecurringPaymentHistoryAsync(new RecurringPaymentHistory
                                {
                                    RecurringPaymentId = recurringPayment.Id,
                                    OrderId = order.Id,
                                    CreatedOnUtc = DateTime.UtcNow
                                });
                            }
                            else
                            {
                                // Later sales are deduplicated by sale ID. If an order already in
                                // the history carries the sale ID as its CaptureTransactionId, the
                                // notification is ignored; otherwise
                                // ProcessNextRecurringPaymentAsync records the next cycle as paid
                                // with this sale ID.
                                var historyOrders = await _orderService.GetOrdersByIdsAsync(history.Select(rph => rph.OrderId).ToArray());
                                if (!historyOrders.Any(o => o.CaptureTransactionId == sale.Id))
                                {
                                    var processPaymentResult = new ProcessPaymentResult
                                    {
                                        NewPaymentStatus = PaymentStatus.Paid,
                                        CaptureTransactionId = sale.Id
                                    };
                                    await _orderProcessingService.ProcessNextRecurringPaymentAsync(recurringPayment, processPaymentResult);
                                }
                            }
                        }
                        else if (saleState.Equals(""))
                        {
                            // A failed sale is reported to the recurring payment with the event
                            // summary as its error and RecurringPaymentFailed set.
                            await _orderProcessingService.ProcessNextRecurringPaymentAsync(recurringPayment, new ProcessPaymentResult
                            {
                                Errors = new[] { webhookEvent.Summary },
                                RecurringPaymentFailed = true
                            });
                        }
                        else
                        {
                            // Any other sale state is only logged; the recurring payment is not
                            // touched.
                            await _logger.ErrorAsync(string.Format("", saleState, order.Id));
                        }
                    }
                }
            }
            else if (resourceType.Equals(""))
            {
                // Refund branch: the resource is read as a PayPalWebhookRefund, and only one
                // refund status continues past the check below.
                var refund = webhookEvent.Resource.ToObject<PayPalWebhookRefund>();
                if (_debugMode)
                    await WriteDebugLogAsync(string.Format("", refund?.Id, refund?.Status, refund?.CustomId));

                var orderGuidValue = refund?.CustomId ?? refund?.InvoiceId;
                if (!Guid.TryParse(orderGuidValue, out var orderGuid))
                    return Ok();

                if (!string.Equals(refund.Status, "", StringComparison.OrdinalIgnoreCase))
                    return Ok();

                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (order == null)
                {
                    await _logger.ErrorAsync(string.Format("", orderGuidValue));
                    if (_debugMode)
                        await WriteDebugLogAsync(string.Format("", orderGuidValue));
                    return Ok();
                }

                if (!IsPayPalOrder(order))
                    return Ok();

                // Only paid or partially refunded orders can take a refund here; other orders are
                // acknowledged unchanged.
                if (order.PaymentStatus != PaymentStatus.Paid && order.PaymentStatus != PaymentStatus.PartiallyRefunded)
                    return Ok();

                var (orderTotal, currency) = await _paymentAmountService.ConvertAmountAsync(order, order.OrderTotal, _payPalExpressCheckoutSettings.SupportMultiCurrency);
                decimal.TryParse(refund.Amount?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var refundedAmount);

                // A positive refund that falls short of the converted total by more than the
                // tolerance is handled as partial. For example, a 40 refund on a 100 total leaves
                // 60, which is far above a small tolerance.
                if (refundedAmount > decimal.Zero && orderTotal - refundedAmount > PayPalExpressCheckoutDefaults.GetAmountTolerance(currency?.CurrencyCode))
                {
                    // With multi-currency on and a positive rate, the PayPal amount is divided by
                    // the order's CurrencyRate and rounded to 2 places, so 50 at a rate of 1.25
                    // gives 40.00. A zero rate leaves the amount as it is and avoids dividing by
                    // zero.
                    var amountToRefund = _payPalExpressCheckoutSettings.SupportMultiCurrency && order.CurrencyRate > decimal.Zero
                        ? Math.Round(refundedAmount / order.CurrencyRate, 2)
                        : refundedAmount;

                    // If the service does not allow the offline partial refund, for example
                    // because the amount exceeds what remains refundable, only an order note with
                    // the refund details is added.
                    if (_orderProcessingService.CanPartiallyRefundOffline(order, amountToRefund))
                        await _orderProcessingService.PartiallyRefundOfflineAsync(order, amountToRefund);
                    else
                        await AddOrderNoteAsync(order, $"{refundedAmount}{refund.Amount?.CurrencyCode}{refund.Id}");

                    return Ok();
                }

                // Any other case is recorded as a full refund of the order total. The fields are
                // set directly and saved rather than passed through the order processing service.
                // The store owner notice, the customer notice, their notes and OrderRefundedEvent
                // then follow in that order.
                var refundAmount = order.OrderTotal;
                order.RefundedAmount = order.OrderTotal;
                order.PaymentStatus = PaymentStatus.Refunded;
                await _orderService.UpdateOrderAsync(order);

                await AddOrderNoteAsync(order, $"{refundAmount}");

                // The notification service and localization settings are resolved from
                // EngineContext here rather than injected.
                var workflowMessageService = EngineContext.Current.Resolve<IWorkflowMessageService>();
                var localizationSettings = EngineContext.Current.Resolve<LocalizationSettings>();

                // Each notification returns the IDs of the queued emails, and a note is added only
                // when at least one email was queued.
                var storeOwnerEmailIds = await workflowMessageService.SendOrderRefundedStoreOwnerNotificationAsync(order, refundAmount, localizationSettings.DefaultAdminLanguageId);
                if (storeOwnerEmailIds.Any())
                    await AddOrderNoteAsync(order, string.Concat("", string.Join("", storeOwnerEmailIds), ""));

                var customerEmailIds = await workflowMessageService.SendOrderRefundedCustomerNotificationAsync(order, refundAmount, order.CustomerLanguageId);
                if (customerEmailIds.Any())
                    await AddOrderNoteAsync(order, string.Concat("", string.Join("", customerEmailIds), ""));

                await EngineContext.Current.Resolve<IEventPublisher>().PublishAsync(new OrderRefundedEvent(order, refundAmount));
            }

            // Unmatched resource types and completed branches both end with 200 OK.
            return Ok();
        }
        catch (PayPalApiException ex)
        {
            // A PayPal API error is flattened, together with each detail's issue and description,
            // into one message. The message is logged and the request is answered with 200 OK.
            var sb = new StringBuilder();
            sb.AppendLine($"{ex.Message}");
            if (ex.ErrorResponse?.Details != null)
                ex.ErrorResponse.Details.ForEach(detail => sb.AppendLine($"{detail.Issue}{detail.Description}"));

            await _logger.ErrorAsync(sb.ToString(), ex);
            if (_debugMode)
                await WriteDebugLogAsync(sb.ToString());

            return Ok();
        }
        catch (Exception ex)
        {
            // Any other failure logs the inner exception's message when there is one, or the
            // exception's own message otherwise, and answers with 500.
            await _logger.ErrorAsync(ex.InnerException == null ? ex.Message : ex.InnerException.Message, ex);
            if (_debugMode)
                await WriteDebugLogAsync(string.Format("", ex.InnerException == null ? ex.Message : ex.InnerException.Message));

            return StatusCode(500);
        }
    }
}

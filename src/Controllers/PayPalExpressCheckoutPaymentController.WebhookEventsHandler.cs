/*
 * Handles PayPal webhook notifications through the PayPal .NET SDK types, as a second entry point
 * beside Webhook. After the body is read and passed to ValidateWebhookAsync, the event is parsed
 * with JsonFormatter and split by resource type into sales and refunds. A sale with a billing
 * agreement ID is a subscription payment: the agreement's description holds the initial order
 * GUID, and the order's recurring payment records paid or failed cycles. Any other sale is tied to
 * an order by its invoice number GUID and marks the order paid when the rounded totals match, or
 * records a denial note. A completed refund adds to the order's refunded amount, updates its
 * payment status and sends notifications, and SDK exceptions are logged and answered with 200 OK.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Payments;
using PayPal;
using PayPal.Api;
using PayPalExpressCheckoutPaymentService = MelveVo.Plugin.Payments.PayPalExpressCheckout.Services.PayPalService;
using Service = MelveVo.Plugin.Payments.PayPalExpressCheckout.Services.PayPalService;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController
{
    #region Methods   

    /// <summary>
    /// Log lines are prefixed with the service alias name after TrimEnd, which strips any trailing
    /// characters found in 'Service' rather than the suffix as a whole. So
    /// 'PayPalExpressCheckoutPaymentService' becomes 'PayPalExpressCheckoutPayment', because the
    /// trimming stops at the 't'.
    /// </summary>
    [HttpPost]
    public virtual async Task<IActionResult> WebhookEventsHandler()
    {
        // Information entries are written only when _isLog is set, while the error entries below
        // are written regardless.
        if (_isLog)
            await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} WebhookEventsHandler() call.");

        try
        {
            //handle request
            var requestBody = string.Empty;
            //get body string from input stream
            using (var stream = new StreamReader(Request.Body, Encoding.UTF8))
            {
                requestBody = await stream.ReadToEndAsync();
            }

            // The API context is built from the plugin settings, and the subscription path uses it
            // for the agreement lookup.
            var apiContext = PaypalHelper.GetApiContext(_settings);
            if (_isLog)
                await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} IPN request:{Environment.NewLine}{requestBody}{Environment.NewLine}");

            //Request Headers
            var headers = new NameValueCollection();
            Request.Headers.ToList().ForEach(header => headers.Add(header.Key, header.Value));
            // A non-null validation result ends the request here, before the event body is
            // interpreted.
            var validationResult = await ValidateWebhookAsync(requestBody);
            if (validationResult != null)
                return validationResult;
            
            //Webhook properties
            var webhook = JsonFormatter.ConvertFromJson<WebhookEvent>(requestBody);
            // The == true comparison makes a null event or resource type skip every branch and
            // fall through to 200 OK.
            if (webhook?.resource_type?.ToLowerInvariant().Equals(Code.WebhookLinks.ResourceTypesEnum.Sale.Value) == true)
            {
                //Sale resource
                var sale = JsonFormatter.ConvertFromJson<Sale>(webhook.resource.ToString());
                if (_isLog)
                    await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} Resource:{Environment.NewLine}{sale}{Environment.NewLine}");

                //for subscription transactions
                if (!string.IsNullOrEmpty(sale.billing_agreement_id))
                {
                    if (_isLog)
                        await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} Sale.BillingAgreementId:{Environment.NewLine}{sale.billing_agreement_id}{Environment.NewLine}");

                    // Agreement.Get is a synchronous SDK call to PayPal, and the agreement's
                    // description must hold the initial order GUID for Guid.Parse to succeed.
                    var agreement = PayPal.Api.Agreement.Get(apiContext, sale.billing_agreement_id);
                    var initialOrder = await _orderService.GetOrderByGuidAsync(Guid.Parse(agreement.description));
                    if (initialOrder != null)
                    {
                        //get recurring payment
                        var recurringPayments = await _orderService.SearchRecurringPaymentsAsync(initialOrderId: initialOrder.Id);
                        // Only the first recurring payment created from the initial order is used.
                        var recurringPayment = recurringPayments.FirstOrDefault();
                        if (recurringPayment != null)
                        {
                            //is this payment completed?
                            if (sale.state.ToLowerInvariant().Equals(Code.Sales.PaymentStatesEnum.Completed.Value))
                            {
                                //check whether this payment has already added
                                var recurringPaymentHistory = await _orderService.GetRecurringPaymentHistoryAsync(recurringPayment);
                                // An empty history means this is the first completed sale. The
                                // initial order takes the sale ID and is marked paid, and a
                                // history row is added so that later sales take the else branch.
                                if (!recurringPaymentHistory.Any())
                                {
                                    initialOrder.CaptureTransactionId = sale.id;
                                    await _orderService.UpdateOrderAsync(initialOrder);
                                    await _orderProcessingService.MarkOrderAsPaidAsync(initialOrder);

                                    await _orderService.InsertRecurringPaymentHistoryAsync(new RecurringPaymentHistory
                                    {
                                        RecurringPaymentId = recurringPayment.Id,
                                        OrderId = initialOrder.Id,
                                        CreatedOnUtc = DateTime.UtcNow
                                    });
                                }
                                else
                                {
                                    //check whether this transaction has already added
                                    var previousOrdersExist = (await _orderService.GetOrdersByIdsAsync(recurringPaymentHistory.Select(rph => rph.OrderId).ToArray()))
                                        .Any(order => !string.IsNullOrEmpty(order.CaptureTransactionId) && order.CaptureTransactionId.Equals(sale.id, StringComparison.InvariantCultureIgnoreCase));
                                    if (!previousOrdersExist)
                                    {
                                        //process payment
                                        var processPaymentResult = new ProcessPaymentResult
                                        {
                                            NewPaymentStatus = PaymentStatus.Paid,
                                            CaptureTransactionId = sale.id
                                        };
                                        // ProcessNextRecurringPaymentAsync records the next cycle
                                        // as paid, with this sale ID as its capture transaction.
                                        await _orderProcessingService.ProcessNextRecurringPaymentAsync(recurringPayment, processPaymentResult);
                                    }
                                }
                            }
                            else if (sale.state.ToLowerInvariant().Equals(Code.Sales.PaymentStatesEnum.Denied.Value))
                            {
                                //process payment error
                                var processPaymentResult = new ProcessPaymentResult { Errors = new[] { webhook.summary }, RecurringPaymentFailed = true };
                                // A denied sale marks the cycle as failed, with the event summary
                                // as the error.
                                await _orderProcessingService.ProcessNextRecurringPaymentAsync(recurringPayment, processPaymentResult);
                            }
                            else
                            {
                                //process other state or pending
                                await _logger.ErrorAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} Sale state:{Environment.NewLine}{sale.state}{Environment.NewLine}{initialOrder.Id}");
                            }
                        }
                    }
                }
                //for order transactions
                else
                {
                    if (_isLog)
                        await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} Sale.InvoiceNumber:{Environment.NewLine}{sale.invoice_number}{Environment.NewLine}");

                    // The invoice number must parse as the GUID of an existing order; otherwise
                    // the else branch below logs an error.
                    var initialOrder = Guid.TryParse(sale.invoice_number, out var invoiceGuid) ? await _orderService.GetOrderByGuidAsync(invoiceGuid) : null;
                    if (initialOrder != null)
                    {
                        // Stays zero when the amount is missing or its total does not parse with
                        // the invariant culture.
                        var paypalOrdelTotal = default(decimal);
                        if (sale.amount != null)
                        {
                            decimal.TryParse(sale.amount.total, NumberStyles.Any, CultureInfo.InvariantCulture, out paypalOrdelTotal);
                        }

                        //mark order as paid
                        if (sale.state.ToLowerInvariant().Equals(Code.Sales.PaymentStatesEnum.Completed.Value))
                        {
                            var orderTotal = initialOrder.OrderTotal;

                            //select currency
                            if (_settings.SupportMultiCurrency)
                            {
                                var payPalCurrency = await _currencyService.GetCurrencyByCodeAsync(initialOrder.CustomerCurrencyCode) ?? throw new NopException($"{nameof(PayPalExpressCheckoutPaymentService)}. Could not load {initialOrder.CustomerCurrencyCode} currency");
                                // With multi-currency on, the primary-currency order total is
                                // converted into the customer's currency, which is loaded by its
                                // code. If that currency is missing, a NopException is thrown.
                                orderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(initialOrder.OrderTotal, payPalCurrency);
                            }
                            if (_isLog)
                                await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} paypalOrder total:{Environment.NewLine}{paypalOrdelTotal} vs order total {initialOrder.OrderTotal}{Environment.NewLine}");

                            // Both totals must be equal after rounding to 2 places, with no
                            // tolerance. So 10.004 matches 10.00, while 10.01 does not.
                            if (Math.Round(paypalOrdelTotal, 2).Equals(Math.Round(orderTotal, 2)))
                            {
                                //do order paid action
                                if (_isLog)
                                    await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} Is the order paid?");

                                // CanMarkOrderAsPaid gates the update, so an order the service no
                                // longer lets be marked paid is not captured again.
                                if (_orderProcessingService.CanMarkOrderAsPaid(initialOrder))
                                {
                                    //capture payment
                                    initialOrder.CaptureTransactionId = sale.id;
                                    initialOrder.CaptureTransactionResult = sale.state;
                                    await _orderService.UpdateOrderAsync(initialOrder);

                                    //mark as paid
                                    await _orderProcessingService.MarkOrderAsPaidAsync(initialOrder);
                                }
                            }
                            else
                            {
                                // A mismatch builds one message that is used for both the error
                                // log and an order note; the order stays unpaid.
                                var errorStr = $"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} {PayPalExpressCheckoutLocales.RestError} {string.Format(PayPalExpressCheckoutLocales.OrdersDoNotMatch, paypalOrdelTotal, initialOrder.OrderTotal, initialOrder.Id)}";
                                if (_isLog)
                                    await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} {string.Format(PayPalExpressCheckoutLocales.OrdersDoNotMatch, paypalOrdelTotal, initialOrder.OrderTotal, initialOrder.Id)}");
                                await _logger.ErrorAsync(errorStr);
                                await AddOrderNoteAsync(initialOrder, errorStr);
                            }
                        }
                        //handle chargeback
                        if (sale.state.ToLowerInvariant().Equals(Code.Sales.PaymentStatesEnum.Denied.Value))
                        {
                            var errorStr = string.Format(Code.Errors.ErrorSale, sale.fmf_details != null ? string.Format(Code.Errors.FraudFilterDetails, sale.fmf_details.name, sale.fmf_details.description) : string.Empty);
                            await AddOrderNoteAsync(initialOrder, errorStr);
                            await _logger.ErrorAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} {string.Format(PayPalExpressCheckoutLocales.RestError, errorStr)}");
                            if (_isLog)
                                await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} {string.Format(PayPalExpressCheckoutLocales.FraudFilterErrors, errorStr)}");
                        }
                    }
                    else
                    {
                        await _logger.ErrorAsync($"Paypal Express. {PayPalExpressCheckoutDefaults.Breakpoint} {PayPalExpressCheckoutLocales.NoInvoiceNumber} InvoiceNumber:{Environment.NewLine}{sale.invoice_number}{Environment.NewLine}");
                        if (_isLog)
                            await _logger.InformationAsync($"Paypal Express. {PayPalExpressCheckoutDefaults.Breakpoint} {PayPalExpressCheckoutLocales.NoInvoiceNumber} InvoiceNumber:{Environment.NewLine}{sale.invoice_number}{Environment.NewLine}");
                    }
                }
            }
            else if (webhook?.resource_type?.ToLowerInvariant().Equals(Code.WebhookLinks.ResourceTypesEnum.Refund.Value) == true)
            {
                // Refund branch: the refund is parsed with the SDK, while the invoice number is
                // read from the raw resource JSON through a dynamic JObject, using the field name
                // held in Code.Payments.Fields.InvoiceNumber.
                var refund = JsonFormatter.ConvertFromJson<Refund>(webhook.resource.ToString());
                if (_isLog)
                    await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} Resource:{Environment.NewLine}{refund}{Environment.NewLine}");

                dynamic jResult = Newtonsoft.Json.Linq.JObject.Parse(webhook.resource.ToString());
                var invoiceNumber = (string)jResult[Code.Payments.Fields.InvoiceNumber];
                if (_isLog)
                    await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentController).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} InvoiceNumber:{Environment.NewLine}{invoiceNumber}{Environment.NewLine}");

                // A refund without an invoice number cannot be tied to an order, so it is
                // acknowledged without changes.
                if (string.IsNullOrWhiteSpace(invoiceNumber)) 
                    return Ok();

                // Only refunds in the completed state change anything.
                if (refund.state.ToLowerInvariant().Equals(Code.Payments.PaymentStatesEnum.Completed.Value))
                {
                    //refund
                    var initialOrder = Guid.TryParse(invoiceNumber, out var invoiceGuid) ? await _orderService.GetOrderByGuidAsync(invoiceGuid) : null;
                    if (initialOrder == null)
                    {
                        await _logger.ErrorAsync($"Paypal Express. {PayPalExpressCheckoutDefaults.Breakpoint} {PayPalExpressCheckoutLocales.NoInvoiceNumber} InvoiceNumber:{Environment.NewLine}{invoiceNumber}{Environment.NewLine}");
                        if (_isLog)
                            await _logger.InformationAsync($"Paypal Express. {PayPalExpressCheckoutDefaults.Breakpoint} {PayPalExpressCheckoutLocales.NoInvoiceNumber} InvoiceNumber:{Environment.NewLine}{invoiceNumber}{Environment.NewLine}");
                        return Ok();
                    }
                    // Refunds apply only to paid or partially refunded orders.
                    if (initialOrder.PaymentStatus == PaymentStatus.Paid || initialOrder.PaymentStatus == PaymentStatus.PartiallyRefunded)
                    {
                        // Math.Abs makes the amount positive whatever its sign in the payload.
                        // With multi-currency on and a positive rate, it is divided by
                        // CurrencyRate and rounded to 2 places, so 25 at a rate of 1.25 gives
                        // 20.00.
                        var paypalOrdelTotal = Math.Abs(decimal.Parse(refund.amount.total, NumberStyles.Any, CultureInfo.InvariantCulture));
                        if (_settings.SupportMultiCurrency && initialOrder.CurrencyRate > decimal.Zero)
                            paypalOrdelTotal = Math.Round(paypalOrdelTotal / initialOrder.CurrencyRate, 2);
                        // Refunds accumulate. With a total of 100 and 30 already refunded, a 20
                        // refund gives 50 and PartiallyRefunded, and a later 50 reaches 100 and
                        // sets Refunded; any sum at or above the total counts as fully refunded.
                        var refundingAmount = initialOrder.RefundedAmount + paypalOrdelTotal;

                        initialOrder.RefundedAmount = refundingAmount;
                        initialOrder.PaymentStatus = refundingAmount < initialOrder.OrderTotal ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
                        await _orderService.UpdateOrderAsync(initialOrder);
                        await AddOrderNoteAsync(initialOrder, $"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} Funds refunded amount {paypalOrdelTotal}.");

                        // The notification service and localization settings are resolved from
                        // EngineContext here rather than injected.
                        var workflowMessageService = EngineContext.Current.Resolve<IWorkflowMessageService>();
                        var localizationSettings = EngineContext.Current.Resolve<LocalizationSettings>();

                        // The store owner and customer notifications report this refund's amount,
                        // not the running total. Each one adds a note only when emails were
                        // queued.
                        var orderAdminNotificationQueuedEmailIds = await workflowMessageService
                            .SendOrderRefundedStoreOwnerNotificationAsync(initialOrder, paypalOrdelTotal, localizationSettings.DefaultAdminLanguageId);
                        if (orderAdminNotificationQueuedEmailIds.Any())
                        {
                            await AddOrderNoteAsync(initialOrder,
                                $"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. " +
                                $"{PayPalExpressCheckoutDefaults.Breakpoint} Refund order. ID({initialOrder.Id}). " +
                                $"Email notifications sent; queued email identifiers: {string.Join(", ", orderAdminNotificationQueuedEmailIds)}.");
                        }

                        var orderCustomerNotificationQueuedEmailIds = await workflowMessageService
                            .SendOrderRefundedCustomerNotificationAsync(initialOrder, paypalOrdelTotal, initialOrder.CustomerLanguageId);
                        if (orderCustomerNotificationQueuedEmailIds.Any())
                        {
                            await AddOrderNoteAsync(initialOrder,
                                $"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. " +
                                $"{PayPalExpressCheckoutDefaults.Breakpoint} Refund order. ID({initialOrder.Id}). " +
                                $"Email customer notifications sent; queued email identifiers: {string.Join(", ", orderCustomerNotificationQueuedEmailIds)}.");
                        }

                        // OrderRefundedEvent is published last, after the order and its notes are
                        // saved, and carries this refund's amount.
                        await EngineContext.Current.Resolve<IEventPublisher>().PublishAsync(new OrderRefundedEvent(initialOrder, paypalOrdelTotal));
                    }
                }
            }
            // Unrecognised resource types and skipped refunds fall through to 200 OK.
            return Ok();
        }
        catch (PayPalException exc)
        {
            if (exc is ConnectionException)
            {
                // A ConnectionException carries PayPal's response body, which is parsed as an SDK
                // Error so its message, name and each field issue can be logged. When the body
                // does not parse, the plain exception message is logged instead.
                var error = JsonFormatter.ConvertFromJson<PayPal.Api.Error>((exc as ConnectionException).Response);
                if (error != null)
                {
                    await _logger.ErrorAsync(string.Format(PayPalExpressCheckoutLocales.ApiError, error.message, error.name));
                    if (error.details != null)
                        foreach (var x in error.details)
                            await _logger.ErrorAsync(string.Format(PayPalExpressCheckoutLocales.PaymentFieldError, x.field, x.issue));
                    if (_isLog)
                    {
                        var sbError = new StringBuilder();
                        sbError.AppendLine(string.Format(PayPalExpressCheckoutLocales.ApiError, error.message, error.name));
                        if (error.details != null)
                        {
                            error.details.ForEach(x =>
                            {
                                sbError.AppendLine(string.Format(PayPalExpressCheckoutLocales.PaymentFieldErrorLog, x.field, x.issue));
                            });
                        }
                        await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} {sbError}");
                    }
                }
                else
                {
                    await _logger.ErrorAsync($"{(exc.InnerException != null ? exc.InnerException.Message : exc.Message)}");
                    if (_isLog)
                        await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} {string.Format(PayPalExpressCheckoutLocales.RestError, $"{(exc.InnerException != null ? exc.InnerException.Message : exc.Message)}")}");
                }
            }
            else
            {
                // Other SDK exceptions log the inner exception's message when there is one, or the
                // exception's own message otherwise.
                await _logger.ErrorAsync($"{(exc.InnerException != null ? exc.InnerException.Message : exc.Message)}");
                if (_isLog)
                    await _logger.InformationAsync($"{nameof(PayPalExpressCheckoutPaymentService).TrimEnd($"{nameof(Service)}".ToCharArray())}. {PayPalExpressCheckoutDefaults.Breakpoint} {string.Format(PayPalExpressCheckoutLocales.RestError, $"{(exc.InnerException != null ? exc.InnerException.Message : exc.Message)}")}");
            }
            // Every PayPalException path answers with 200 OK; exceptions of other types are not
            // caught by this handler.
            return Ok();
        }
    }

    #endregion
}

/*
 * Finalizes a PayPal checkout order by asking the PayPal v2 API to authorize or capture it,
 * depending on the store's transaction mode, and turns the response into a PayPalPaymentResult.
 * Checks on the transaction id, customer, store and cart run first and throw straight to the
 * caller. Work after the HTTP client is created is wrapped so that API and other exceptions become
 * errors on the returned result. The first purchase unit supplies totals, the authorization or
 * capture record, payment details and any order GUID PayPal echoes back, which can replace the
 * GUID from the request.
 */
using System.Globalization;
using System.Text;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

public partial class PayPalService : IPayPalService
{
    /// <summary>
    /// The result starts with the request's OrderGuid and a label naming its source; both are
    /// replaced later if PayPal returns a GUID accepted by TryParseMatchingOrderGuid.
    /// </summary>
    public async Task<PayPalPaymentResult> ExecutePaymentAsync(PayPalPaymentRequest processPaymentRequest)
    {
        var paymentResult = new PayPalPaymentResult
        {
            OrderGuid = processPaymentRequest.OrderGuid,
            OrderGuidSource = "ProcessPaymentRequest.OrderGuid"
        };

        // These guards sit outside the try block, so a bad id, a missing customer or store, or an
        // empty cart throws to the caller instead of being reported through the result.
        if (!PayPalExpressCheckoutDefaults.IsValidPayPalId(processPaymentRequest.TransactionId))
        {
            throw new Exception("The PayPal transaction id is empty");
        }

        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        if (customer == null)
        {
            throw new Exception("Customer is not set");
        }

        var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId)
                    ?? throw new Exception("Store is not set");

        var customerCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        _ = customerCurrency;

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        if (!cart.Any())
        {
            throw new Exception("Cart is empty");
        }

        // Settings are loaded for the request's store and drive both the HTTP client setup and the
        // authorize-or-capture choice below.
        var settings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(processPaymentRequest.StoreId);

        if (settings.SupportMultiCurrency)
        {
            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
            _ = workingCurrency;
        }

        try
        {
            // The inner finally disposes the client before either catch below runs, so it is
            // released on a normal return and on any exception.
            var (client, baseApiUrl) = await PaypalHelper.CreateHttpClientAsync(settings);
            try
            {
                var orderId = processPaymentRequest.TransactionId;
                // Authorize mode posts to the authorize endpoint and later reads Authorizations;
                // any other mode posts to capture and reads Captures. For order id X in authorize
                // mode the URL ends with /v2/checkout/orders/X/authorize.
                var authorize = settings.TransactMode == TransactMode.Authorize;
                var authorizeOrCapture = authorize ? "authorization" : "capture";

                if (_logMessages)
                {
                    await LogAsync($"PayPal checkout: Starting to place a paypal {authorizeOrCapture} order {orderId}");
                }

                var verifyUrl = $"{baseApiUrl}/v2/checkout/orders/{orderId}/{(authorize ? "authorize" : "capture")}";

                // The POST has an empty body; Item1 of the returned tuple is the parsed order, and
                // the log callback is passed only when message logging is on.
                var orderResult = await PaypalHelper.PostEmptyWithRawAsync<PayPalOrderResponse>(client, verifyUrl, true, _logMessages ? LogAsync : null);
                var order = orderResult.Item1;

                paymentResult.Email = order!.Payer?.EmailAddress;

                // The processor response and the echoed GUID and source are filled while reading
                // the purchase unit and used afterwards by the payment-details and GUID-override
                // steps.
                PayPalProcessorResponse? processorResponse = null;
                var echoedGuid = Guid.Empty;
                var echoedSource = string.Empty;

                // Candidates that fail TryParseMatchingOrderGuid are ignored. The first accepted
                // GUID is stored with its source, and a later accepted one that differs replaces
                // it. With invoice_id giving A and custom_id giving B, the result is B from
                // custom_id, while an equal repeat keeps the earlier source.
                void ApplyEchoedOrderGuid(string? candidate, string source)
                {
                    if (!PayPalExpressCheckoutDefaults.TryParseMatchingOrderGuid(candidate, out var candidateGuid))
                    {
                        return;
                    }

                    if (echoedGuid == Guid.Empty)
                    {
                        echoedGuid = candidateGuid;
                        echoedSource = source;
                    }
                    else if (echoedGuid != candidateGuid)
                    {
                        echoedGuid = candidateGuid;
                        echoedSource = source;
                    }
                }

                // Only the first purchase unit is read; with none, totals and transaction ids stay
                // unset and the empty status below adds an error.
                var purchaseUnit = order.PurchaseUnits?.FirstOrDefault();
                if (purchaseUnit != null)
                {
                    ApplyEchoedOrderGuid(purchaseUnit.InvoiceId, "paypal_purchase_unit_invoice_id");

                    if (purchaseUnit.Amount != null)
                    {
                        // Invariant culture makes "12.50" read as 12.50 whatever the server
                        // locale; a failed parse leaves the field unchanged.
                        if (decimal.TryParse(purchaseUnit.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var total))
                        {
                            paymentResult.OrderTotal = total;
                        }

                        if (purchaseUnit.Amount.Breakdown?.ItemTotal != null &&
                            decimal.TryParse(purchaseUnit.Amount.Breakdown.ItemTotal.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var itemTotal))
                        {
                            paymentResult.OrderSubTotal = itemTotal;
                        }
                    }

                    if (authorize)
                    {
                        var authorization = purchaseUnit.Payments?.Authorizations?.FirstOrDefault();
                        if (authorization != null)
                        {
                            paymentResult.AuthorizationTransactionId = authorization.Id;
                            paymentResult.AuthorizationTransactionResult = authorization.Status;
                            paymentResult.NewPaymentStatus = GetAuthorizationPaymentStatus(authorization.Status);

                            // A parseable authorized amount overrides the purchase-unit total set
                            // above.
                            if (authorization.Amount != null &&
                                decimal.TryParse(authorization.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var authAmount))
                            {
                                paymentResult.OrderTotal = authAmount;
                            }

                            ApplyEchoedOrderGuid(authorization.InvoiceId, "paypal_authorization.invoice_id");
                            ApplyEchoedOrderGuid(authorization.CustomId, "paypal_authorization.custom_id");

                            processorResponse = authorization.ProcessorResponse;
                        }
                    }
                    else
                    {
                        var capture = purchaseUnit.Payments?.Captures?.FirstOrDefault();
                        if (capture != null)
                        {
                            paymentResult.CaptureTransactionId = capture.Id;
                            paymentResult.CaptureTransactionResult = capture.Status;
                            paymentResult.NewPaymentStatus = GetPaymentStatus(capture.Status);

                            processorResponse = capture.ProcessorResponse;

                            // A parseable captured amount overrides the purchase-unit total set
                            // above.
                            if (capture.Amount != null &&
                                decimal.TryParse(capture.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderTotal))
                            {
                                paymentResult.OrderTotal = orderTotal;
                            }

                            ApplyEchoedOrderGuid(capture.InvoiceId, "paypal_capture.invoice_id");
                            ApplyEchoedOrderGuid(capture.CustomId, "paypal_capture.custom_id");
                        }
                    }
                }

                // The status is read again from the first authorization or capture. With no
                // purchase unit or no such record it becomes empty, which the switch treats as an
                // error.
                var statusForError = authorize
                    ? purchaseUnit?.Payments?.Authorizations?.FirstOrDefault()?.Status
                    : purchaseUnit?.Payments?.Captures?.FirstOrDefault()?.Status;
                statusForError ??= string.Empty;

                // The listed statuses, matched after lowercasing, add an error but do not stop
                // processing, so the result still carries totals and ids; other statuses add
                // nothing here.
                switch (statusForError.ToLowerInvariant())
                {
                    case "":
                    case PayPalExpressCheckoutDefaults.PayPalOrderCreated:
                    case PayPalExpressCheckoutDefaults.PayPalOrderSaved:
                    case PayPalExpressCheckoutDefaults.PayPalOrderDenied:
                    case PayPalExpressCheckoutDefaults.PayPalOrderVoided:
                    case PayPalExpressCheckoutDefaults.PayPalErrorEventWebhookCaptureOrderInProgress:
                        paymentResult.AddError($"CaptureOrAuthorization.Status : {statusForError}");
                        break;
                }

                // A failure here is only logged, so it cannot turn a completed authorization or
                // capture into a failed result.
                try
                {
                    PaymentDetailsHelper.ApplyPaymentDetails(paymentResult, order.PaymentSource, processorResponse);
                }
                catch (Exception e)
                {
                    await LogAsync($"PayPal apply payment details error: {e.Message}");
                }

                // An echoed GUID replaces the request's GUID. If the request had a different
                // non-empty GUID, the source text keeps it for tracing, e.g.
                // "paypal_capture.custom_id, OrderGuid : <request guid>"; otherwise only the
                // echoed source is recorded.
                if (echoedGuid != Guid.Empty)
                {
                    if (paymentResult.OrderGuid != Guid.Empty && paymentResult.OrderGuid != echoedGuid)
                    {
                        paymentResult.OrderGuidSource = $"{echoedSource}, OrderGuid : {paymentResult.OrderGuid}";
                    }
                    else
                    {
                        paymentResult.OrderGuidSource = echoedSource;
                    }

                    paymentResult.OrderGuid = echoedGuid;
                }

                if (_logMessages)
                {
                    var sbInfo = new StringBuilder();

                    sbInfo.AppendLine("PayPal checkout successfully obtained a paypal transaction");
                    sbInfo.AppendLine($"status                 : {order.Status}");
                    sbInfo.AppendLine($"OrderTotal             : {paymentResult.OrderTotal}");
                    sbInfo.AppendLine($"OrderSubTotal          : {paymentResult.OrderSubTotal}");
                    sbInfo.AppendLine($"OrderGuid              : {paymentResult.OrderGuid}");
                    sbInfo.AppendLine($"OrderGuidSource        : {paymentResult.OrderGuidSource}");
                    sbInfo.AppendLine($"Payer email            : {paymentResult.Email}");
                    sbInfo.AppendLine($"Payment details        : {PaymentDetailsHelper.FormatPaymentLogDetails(processorResponse, order.PaymentSource)}");

                    await LogAsync(sbInfo.ToString());
                }

                return paymentResult;
            }
            finally
            {
                client.Dispose();
            }
        }
        catch (PayPalApiException ex)
        {
            if (_logMessages)
            {
                await LogAsync($"PayPal API error: {ex.Message}");
            }

            // AddApiErrors gets the first chance to turn the exception into errors; only when it
            // returns false does the raw message become the error. Either way the partly filled
            // result is returned.
            if (!AddApiErrors(ex, paymentResult))
            {
                paymentResult.AddError(ex.Message);
            }

            return paymentResult;
        }
        catch (Exception ex)
        {
            // Other exceptions are logged whatever _logMessages is set to, and their message
            // becomes an error on the result.
            await LogAsync($"PayPal Some Exception: {ex.Message}");
            paymentResult.AddError(ex.Message);
            return paymentResult;
        }
    }
}

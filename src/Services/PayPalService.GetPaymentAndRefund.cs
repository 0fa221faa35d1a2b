/*
 * Reads back a PayPal v2 checkout order to build a PayPalPaymentResult, and refunds a captured
 * payment in full or in part. GetPaymentAsync fetches the order and fills payer identity, phone,
 * billing and shipping addresses, using the PayPal or Venmo wallet from the payment source as a
 * fallback. It also saves the shipping option the customer picked and parses totals and the order
 * GUID. RefundAsync posts to the capture's refund endpoint and sends an explicit amount only for a
 * partial refund, computed from the capture it fetches first. Both build an HTTP client from the
 * store's settings, dispose it when the call ends, and report PayPal API errors on the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Customers;
using Nop.Services.Catalog;
using Nop.Web.Framework;
using Nop.Services.Localization;


namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    /// <summary>
    /// Represents PayPal service
    /// </summary>
    public partial class PayPalService : IPayPalService
    {
        #region Methods

        /// <summary>
        /// Get order total details by PayPal payment identifier
        /// </summary>
        /// <param name="storeId">The store id to get settings</param>
        /// <param name="paymentId">PayPal payment identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<PayPalPaymentResult> GetPaymentAsync(int storeId, string paymentId)
        {
            // Every path returns this result. Problems, including caught exceptions, are added to
            // it as errors instead of being thrown.
            PayPalPaymentResult result = new PayPalPaymentResult();

            // An invalid id returns a localized failure error without any HTTP call.
            if (!PayPalExpressCheckoutDefaults.IsValidPayPalId(paymentId))
            {
                result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.Payment.Fail"));
                return result;
            }

            var payPalSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeId);
            
            try
            {
                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(payPalSettings);
                using (httpClient)
                {
                    var orderResponse = await PaypalHelper.GetAsync<PayPalOrderResponse>(
                        httpClient,
                        baseUrl + "/v2/checkout/orders/" + paymentId);

                    if (_showDebugInfo)
                        await LogAsync(string.Format("GET Order details response: {0}", JsonConvert.SerializeObject(orderResponse)));

                    // The PayPal wallet is preferred and Venmo is the fallback. It fills payer
                    // fields that the order's payer object leaves blank.
                    var wallet = orderResponse.PaymentSource?.PayPal ?? orderResponse.PaymentSource?.Venmo;

                    // payer identity 
                    if (orderResponse.Payer != null)
                    {
                        result.Email = orderResponse.Payer.EmailAddress;
                        result.FirstName = orderResponse.Payer.Name?.GivenName;
                        result.LastName = orderResponse.Payer.Name?.Surname;
                    }

                    if (string.IsNullOrWhiteSpace(result.Email))
                    {
                        result.Email = wallet?.EmailAddress;
                    }

                    // Wallet names are used only when both payer names are blank, so a payer with
                    // just a surname keeps it and gets no wallet given name.
                    if (string.IsNullOrWhiteSpace(result.FirstName) && string.IsNullOrWhiteSpace(result.LastName))
                    {
                        result.FirstName = wallet?.Name?.GivenName;
                        result.LastName = wallet?.Name?.Surname;
                    }

                    // payer phone number 
                    string phone = orderResponse.Payer?.Phone?.PhoneNumber?.NationalNumber;
                    if (string.IsNullOrWhiteSpace(phone))
                    {
                        phone = wallet?.PhoneNumber?.NationalNumber;
                    }
                    if (!string.IsNullOrWhiteSpace(phone))
                    {
                        result.PhoneNumber = phone.Trim();
                    }

                    // payer billing address 
                    var payerAddress = orderResponse.Payer?.Address;
                    // The payer's address is kept when it has a first line. If that line is blank
                    // and the wallet address has one, the wallet address replaces it. If the payer
                    // has no address at all, the wallet address is used even without a first line.
                    // A payer address with a blank first line and no better wallet address is kept
                    // and still supplies the country code.
                    if (string.IsNullOrWhiteSpace(payerAddress?.AddressLine1))
                    {
                        if (!string.IsNullOrWhiteSpace(wallet?.Address?.AddressLine1))
                        {
                            payerAddress = wallet.Address;
                        }
                    }
                    if (payerAddress == null)
                    {
                        payerAddress = wallet?.Address;
                    }

                    // set country code regardless of valid address
                    result.CountryCode = payerAddress?.CountryCode;

                    // A billing address is built only when there is a first line; it copies the
                    // identity fields gathered above before FillPayPalAddressAsync adds the
                    // address parts.
                    if (!string.IsNullOrWhiteSpace(payerAddress?.AddressLine1))
                    {
                        var billingAddress = new PayPalPaymentResult.PayPalAddress
                        {
                            FirstName = result.FirstName,
                            LastName = result.LastName,
                            Email = result.Email,
                            PhoneNumber = result.PhoneNumber
                        };

                        await FillPayPalAddressAsync(billingAddress, payerAddress);

                        result.BillingAddress = billingAddress;
                    }

                    //One request = one purchase unit
                    var purchaseUnit = orderResponse.PurchaseUnits?.FirstOrDefault();
                    if (purchaseUnit != null)
                    {
                        //shipping information
                        var shippingResponse = purchaseUnit.Shipping;
                        if (shippingResponse != null)
                        {
                            //shipping address and name
                            var shippingAddress = shippingResponse.Address;
                            // The full name is preferred and the given name is the fallback. A
                            // shipping address is produced when either a name or an address is
                            // present.
                            var name = shippingResponse.Name?.FullName ?? shippingResponse.Name?.GivenName;
                            //valid address
                            if (!string.IsNullOrWhiteSpace(name) || shippingAddress != null)
                            {
                                var newAddress = new PayPalPaymentResult.PayPalAddress();
                                // The trimmed name is split on spaces. "first middle last" gives
                                // FirstName "first" and LastName "middle last", while a single
                                // word gives that word and an empty LastName.
                                if (!string.IsNullOrWhiteSpace(name))
                                {
                                    name = name.Trim();
                                    var arrName = name.Split(' ').ToList();
                                    newAddress.FirstName = arrName.Count > 0 ? arrName.First() : name;
                                    if (arrName.Count > 1)
                                    {
                                        arrName.RemoveAt(0);
                                        newAddress.LastName = string.Join(" ", arrName.ToArray());
                                    }
                                    else
                                    {
                                        newAddress.LastName = string.Empty;
                                    }
                                }

                                if (shippingAddress != null)
                                {
                                    await FillPayPalAddressAsync(newAddress, shippingAddress);
                                }

                                // Email and phone come from the payer data gathered above, not
                                // from PayPal's shipping block.
                                newAddress.Email = result.Email;
                                newAddress.PhoneNumber = result.PhoneNumber;

                                //set shipping address
                                result.ShippingAddress = newAddress;
                            }

                            //selected shipping option (if there are any)
                            var selectedShippingOption = shippingResponse.Options?.FirstOrDefault(o => o.Selected);
                            // Only the option PayPal marks as selected is considered; without one
                            // the saved selection is left alone.
                            if (selectedShippingOption != null)
                            {
                                // Ids of the form OPT_n point to position n in the shipping
                                // options stored on the current customer as a generic attribute.
                                // For "OPT_2", the third option becomes the selected shipping
                                // option for this store. A missing prefix, a non-numeric suffix,
                                // no stored list or an out-of-range index leaves the selection
                                // unchanged.
                                if (
                                    (selectedShippingOption.Id ?? "").StartsWith("OPT_")
                                    && int.TryParse(selectedShippingOption.Id.Substring(4), out int popupOptionIndex)
                                    )
                                {                                    
                                    var customer = await _workContext.GetCurrentCustomerAsync();

                                    var offeredShippingOptions = await _genericAttributeService.GetAttributeAsync<List<ShippingOption>>(
                                        customer, 
                                        NopCustomerDefaults.OfferedShippingOptionsAttribute, 
                                        storeId, 
                                        (List<ShippingOption>)null);

                                    if (
                                        offeredShippingOptions != null
                                        && popupOptionIndex >= 0
                                        && popupOptionIndex < offeredShippingOptions.Count
                                    )
                                    {
                                        await _genericAttributeService.SaveAttributeAsync(
                                            customer,
                                            NopCustomerDefaults.SelectedShippingOptionAttribute,
                                            offeredShippingOptions[popupOptionIndex],
                                            storeId);
                                    }
                                }
                            }
                        }

                        //amount
                        result.OrderTotal = decimal.Zero;
                        result.OrderSubTotal = decimal.Zero;
                        // Both totals were just set to zero, so a missing amount or a failed parse
                        // yields 0 rather than a leftover value.
                        if (purchaseUnit.Amount != null)
                        {
                            if (decimal.TryParse(purchaseUnit.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var total))
                            {
                                result.OrderTotal = total;
                            }

                            result.CurrencyCode = purchaseUnit.Amount.CurrencyCode;

                            // The subtotal is the item total minus the value returned by
                            // GetOrderDiscount for the breakdown discount. If that returns 5.00 on
                            // an item total of 50.00 the subtotal is 45.00, while the order total
                            // stays as PayPal reported it.
                            if (
                                purchaseUnit.Amount.Breakdown?.ItemTotal != null
                                && decimal.TryParse(purchaseUnit.Amount.Breakdown.ItemTotal.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var itemTotal)
                                )
                            {
                                // Deduct discount value if exists
                                result.OrderSubTotal = itemTotal - GetOrderDiscount(purchaseUnit.Amount.Breakdown.Discount?.Value);
                            }
                        }

                        //order reference
                        if (!string.IsNullOrWhiteSpace(purchaseUnit.InvoiceId) && Guid.TryParse(purchaseUnit.InvoiceId, out Guid orderGuid))
                        {
                            // The invoice id is read as a plain GUID; a blank or unparseable value
                            // leaves OrderGuid at its default.
                            result.OrderGuid = orderGuid;
                        }

                        if (_showDebugInfo)
                        {
                            var logInfo = new StringBuilder();
                            logInfo.AppendLine("Retreived order info:");
                            logInfo.AppendLine("Status: " + orderResponse.Status); 
                            logInfo.AppendLine("Order total: " + result.OrderTotal);
                            logInfo.AppendLine("Order subtotal: " + result.OrderSubTotal);
                            logInfo.AppendLine("Order GUID: " + result.OrderGuid); 
                            logInfo.AppendLine("Email: " + result.Email); 

                            await LogAsync(logInfo.ToString());
                        }
                    }

                    // A missing email adds the failure error even after the order was read, so the
                    // result counts as failed while its other fields stay filled.
                    if (string.IsNullOrWhiteSpace(result.Email))
                    {
                        //we should always have an email
                        result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.Payment.Fail"));
                    }
                }
            }
            catch (PayPalApiException ex)
            {
                if (_showDebugInfo)
                    await LogAsync(string.Format("ERROR payment: {0}", ex.Message));

                // SoftErrorHandler gets the first chance to handle the error; the raw message is
                // added only when it returns false.
                if (!SoftErrorHandler(ex, result))
                {
                    result.AddError(ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Non-API exceptions are logged whatever _showDebugInfo is set to.
                await LogAsync(string.Format("ERROR payment: {0}", ex.Message));
                result.AddError(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Refund payment request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            // Settings come from the order's store, so each store's own PayPal credentials are
            // used for its refunds.
            var payPalSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(refundPaymentRequest.Order.StoreId);
            var result = new RefundPaymentResult();

            // Only captured payments can be refunded here; without a capture id a localized error
            // is returned before any HTTP call.
            if (string.IsNullOrWhiteSpace(refundPaymentRequest.Order.CaptureTransactionId))
            {
                result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.Refund.NoCapture"));
                return result;
            }

            try
            {
                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(payPalSettings);
                using (httpClient)
                {
                    var order = refundPaymentRequest.Order;
                    var captureId = order.CaptureTransactionId;
                    var refundRequest = new PayPalRefundRequest();

                    // A refund counts as full when it is not partial or when it brings the
                    // refunded sum up to the order total. With a total of 100 and 30 already
                    // refunded, refunding 70 gives 100 >= 100 and is full; refunding 20 gives 50
                    // and stays partial.
                    var refundsTheRest = !refundPaymentRequest.IsPartialRefund || refundPaymentRequest.AmountToRefund + order.RefundedAmount >= order.OrderTotal;

                    //refund remainig amount if possible (in PayPal it's not possible to refund remaining amount without specifying it explicitly)
                    if (!refundsTheRest)
                    {
                        // Partial refunds fetch the capture first so GetRefundAmountAsync can
                        // build the amount from it; a null amount returns its error and nothing is
                        // posted.
                        var capture = await PaypalHelper.GetAsync<PayPalCaptureResponse>(
                            httpClient,
                            baseUrl + "/v2/payments/captures/" + captureId);

                        (var amount, var amountError) = await GetRefundAmountAsync(
                            order,
                            refundPaymentRequest.AmountToRefund,
                            capture);

                        if (amount == null)
                        {
                            result.AddError(amountError);
                            return result;
                        }

                        refundRequest.Amount = amount;
                    }

                    // For a full refund the request's Amount is left unset. The refund response
                    // body is not read.
                    await PaypalHelper.PostAsync<PayPalRefundResponse>(
                        httpClient,
                        baseUrl + "/v2/payments/captures/" + captureId + "/refund",
                        refundRequest,
                        _showDebugInfo ? new Func<string, Task>(LogAsync) : null);

                    // The status is set only after the POST returns. A PayPal API error skips it
                    // and leaves only errors, and exceptions of other types are not caught here
                    // and reach the caller.
                    result.NewPaymentStatus = refundsTheRest ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
                }
            }
            catch (PayPalApiException ex)
            {
                // Each error text extracted from the API exception is added separately to the
                // result.
                var errors = await GetPayPalResponseErrorsAsync(ex);
                foreach (var error in errors)
                {
                    result.AddError(error);
                }
            }

            return result;
        }
        #endregion
    }
}

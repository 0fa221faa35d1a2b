/*
 * Verifies a PayPal subscription that the buyer has approved and turns it into a payment result
 * for order placement. The same class also cancels a subscription and converts an amount into the
 * currency sent to PayPal. ExecuteBillingAgreementAsync loads the customer, store and cart, then
 * uses one HTTP client to fetch the subscription and its billing plan. It recomputes the cart
 * total through GetItemsAsync and BuildOrderAmountAsync, and accepts the subscription only when
 * its status is active or approved and the plan's setup fee matches that total in currency and
 * amount. Buyer name, email and shipping address are then copied from the subscriber data.
 * CancelRecurringPaymentAsync posts a cancel call for the order's stored subscription id, and
 * ConvertAmountAsync scales and rounds an order amount.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Services.Localization;
using Nop.Services.Shipping.Pickup;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

    /// <summary>
    /// Provides PayPal Subscriptions processing logic for the plugin.
    /// Implements the IPayPalService contract.
    /// </summary>
    public partial class PayPalService : IPayPalService
    {
        #region Utilities
        /// <summary>
        /// Executes a PayPal Subscriptions requests (after customer has approved the subscription).
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing.</param>
        /// <returns>A task that holds the process payment result.</returns>
        public async Task<PayPalPaymentResult> ExecuteBillingAgreementAsync(PayPalPaymentRequest processPaymentRequest)
        {
            // The result starts with the request's order GUID, tagged as coming from the request;
            // it is replaced only when the subscription's custom id parses to a non-empty GUID
            // further down.
            var result = new PayPalPaymentResult
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                OrderGuidSource = "RequestProcessPayment"
            };

            // Validate the subscription ID
            if (!PayPalExpressCheckoutDefaults.IsValidPayPalId(processPaymentRequest.Token))
            {
                // The token is checked before any database or API work, so a malformed id returns
                // an error result without a network call.
                result.AddError("Invalid Subscription ID provided.");
                return result;
            }

            // This check and the store and cart checks run outside the try block, so their
            // exceptions reach the caller instead of becoming errors on the result.
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            if (customer is null)
                throw new Exception("Customer cannot be loaded");

            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId);
            if (store is null)
                throw new Exception("Store cannot be loaded");

            // The primary store currency is the default; with multi-currency enabled it is swapped
            // for the working currency, and the setup-fee comparison below uses whichever one is
            // chosen here.
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer,
                shoppingCartType: ShoppingCartType.ShoppingCart, storeId: processPaymentRequest.StoreId);

            if (!shoppingCart.Any())
                throw new Exception("Cart is empty");

            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(processPaymentRequest.StoreId);

            if (paypalPaymentSettings.SupportMultiCurrency)
                currency = await _workContext.GetWorkingCurrencyAsync();

            try
            {
                // Both GET calls share this client and base URL, and the using block disposes the
                // client when verification ends, whether it returns early or throws.
                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(paypalPaymentSettings);

                using (httpClient)
                {
                    var subscriptionId = processPaymentRequest.Token;

                    // Verification Logging
                    if (_showDebugInfo)
                        await LogAsync($"ExecuteBillingAgreementAsync: Verifying subscription {subscriptionId}");

                    // The subscription id is appended directly to the base URL and subscription
                    // path to fetch the current subscription.
                    var subscription = await PaypalHelper.GetAsync<PayPalSubscription>(httpClient, $"{baseUrl}{PayPalExpressCheckoutDefaults.GetSubscriptionUrl}{subscriptionId}");

                    // Detailed Response Logging
                    if (_showDebugInfo)
                        await LogAsync($"ExecuteBillingAgreementAsync Response: {JsonConvert.SerializeObject(subscription)}");

                    // Update result with the verified Subscription ID
                    result.SubscriptionTransactionId = subscription.Id;

                    // The order total is set from the plan's setup fee below.
                    result.OrderTotal = 0; 

                    // Subscription status validation
                    if (!string.Equals(subscription.Status, PayPalExpressCheckoutDefaults.ActiveStatus, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(subscription.Status, PayPalExpressCheckoutDefaults.ApprovedStatus, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only ACTIVE or APPROVED, compared case-insensitively, pass this check.
                        // For any other status the returned result already holds the subscription
                        // id, but its total is still 0.
                        result.AddError($"Subscription status {subscription.Status} is not valid, expected ACTIVE or APPROVED");
                        return result;
                    }

                    // Subscription Plan Verification
                    // Handles Setup Fee from plan, if applicable
                    // Retrieve plan information to check for setup fee
                    var plan = await PaypalHelper.GetAsync<PayPalBillingPlan>(httpClient, $"{baseUrl}{PayPalExpressCheckoutDefaults.GetSubscriptionPlanUrl}{subscription.PlanId}");
                    // When the plan or its payment preferences carry no setup fee, setupFee is
                    // null. The currency comparison below then fails against any non-null store
                    // currency code, so the subscription is rejected.
                    var setupFee = plan?.PaymentPreferences?.SetupFee;

                    // Request used only to calculate the cart amounts.
                    var cartRequest = new PayPalPaymentRequest
                    {
                        StoreId = processPaymentRequest.StoreId,
                        CustomerId = processPaymentRequest.CustomerId
                    };

                    // Build the cart amounts to verify the total order amount.
                    List<PayPalItemInternal> items = await GetItemsAsync(shoppingCart, customer, processPaymentRequest.StoreId, currency, paypalPaymentSettings);

                    // The total is calculated into the throwaway cartRequest rather than the
                    // caller's request, so this call leaves the incoming request's OrderTotal
                    // alone; the comparison below reads cartRequest.OrderTotal and relies on this
                    // call having set it.
                    await BuildOrderAmountAsync(
                        cartRequest,
                        shoppingCart,
                        items,
                        currency,
                        paypalPaymentSettings.SupportMultiCurrency);

                    // Verification with Original Details
                    result.OrderTotal = RoundMoney(setupFee?.Value);
                    // The reported currency comes from PayPal's setup fee, not from the store
                    // currency.
                    result.CurrencyCode = setupFee?.CurrencyCode;

                    // Verification is comparing the calculated total with the subscription's setup fee total.
                    if (!string.Equals(setupFee?.CurrencyCode, currency?.CurrencyCode, StringComparison.OrdinalIgnoreCase) || 
                        (Math.Abs(result.OrderTotal - cartRequest.OrderTotal!.Value) > PayPalExpressCheckoutDefaults.GetAmountTolerance(currency?.CurrencyCode)))
                    {
                        // The codes must match case-insensitively and the amounts must lie within
                        // the per-currency tolerance. For example, a setup fee of 10.00 USD
                        // against a cart of 10.01 USD passes only if the USD tolerance is at least
                        // 0.01.
                        result.AddError($"Setup Fee mismatch detected for the first billing cycle. PayPal setup fee: {result.OrderTotal} {setupFee?.CurrencyCode}, " +
                                        $"but nopCommerce calculated: {cartRequest.OrderTotal} {currency?.CurrencyCode}.");
                        return result;
                    }

                    // Extract Identification Data
                    if (!string.IsNullOrWhiteSpace(subscription.CustomId) && Guid.TryParse(subscription.CustomId, out var echoed) && echoed != Guid.Empty)
                    {
                        // A subscription created by CreateRecurringPaymentAsync carries the order
                        // GUID as its CustomId, so the GUID echoed by PayPal takes precedence over
                        // the request's GUID.
                        result.OrderGuid = echoed;
                        result.OrderGuidSource = "SubscriptionCustomId";
                    }

                    if (subscription.Subscriber != null)
                    {
                        // Subscriber email and names are copied as given and may be null when
                        // PayPal omits them.
                        result.Email = subscription.Subscriber.EmailAddress;
                        result.FirstName = subscription.Subscriber.Name?.GivenName;
                        result.LastName = subscription.Subscriber.Name?.Surname;

                        var subscriptionShipping = subscription.Subscriber.ShippingAddress;
                        if (subscriptionShipping is not null)
                        {
                            var address = new PayPalPaymentResult.PayPalAddress();

                            // The full name is preferred, and the given name is the fallback when
                            // no full name is present.
                            var fullName = subscriptionShipping.Name?.FullName ?? subscriptionShipping.Name?.GivenName;

                            if (!string.IsNullOrWhiteSpace(fullName))
                            {
                                var trimmedName = fullName.Trim();
                                // The name is split on single spaces. For example, "Ana Maria
                                // Silva" becomes FirstName "Ana" and LastName "Maria Silva", while
                                // "Ana" alone gets an empty LastName.
                                var nameParts = trimmedName.Split(' ').ToList();

                                // First Part is always the First Name
                                address.FirstName = nameParts.Count > 0
                                    ? nameParts.First()
                                    : trimmedName;

                                // Last Name is whatever is left over
                                if (nameParts.Count > 1)
                                {
                                    // The first part is removed so that the remaining parts,
                                    // joined with spaces, form the last name.
                                    nameParts.RemoveAt(0);
                                    address.LastName = string.Join(" ", nameParts.ToArray());
                                }
                                else
                                {
                                    address.LastName = string.Empty;
                                }
                            }

                            // Postal fields are filled only when PayPal sent an address part;
                            // otherwise the shipping address carries just the name and email.
                            if (subscriptionShipping.Address is not null)
                                await MapAddressAsync(address, subscriptionShipping.Address);

                            // Copy the subscriber email into the shipping address.
                            address.Email = result.Email;

                            // ShippingAddress is set only when the subscriber had a shipping
                            // entry; otherwise it keeps its default.
                            result.ShippingAddress = address;
                        }
                    }

                    // Log outcome to Nop logger if enabled.
                    if (_showDebugInfo)
                    {
                        // The summary goes to the log only in debug mode and reports the order
                        // GUID finally chosen, from either the request or the subscription.
                        var logSummary = new StringBuilder();
                        logSummary.AppendLine("ExecuteBillingAgreementAsync - Subscription Verified Successfully:");
                        logSummary.AppendLine($"- PayPal Subscription ID: {subscription.Id}");
                        logSummary.AppendLine($"- PayPal Status: {subscription.Status}");
                        logSummary.AppendLine($"- Matched nopCommerce Order ID: {result.OrderGuid}");
                        await LogAsync(logSummary.ToString());
                    }
                }
            }
            catch (PayPalApiException exc)
            {
                // API errors are logged only in debug mode, while the generic handler below logs
                // every time.
                if (_showDebugInfo)
                    await LogAsync($"ExecuteBillingAgreementAsync: API Subscription Error - {exc.Message}");

                // Add the error unless the response is ignored
                if (!TryAddIgnoredResponse(exc, result))
                {
                    // Only exceptions that TryAddIgnoredResponse does not accept become errors on
                    // the result.
                    result.AddError(exc.Message);
                }
            }
            catch (Exception exc)
            {
                // Any other failure inside the try block, for example a missing cart total at the
                // comparison, is logged whatever the debug setting and turned into a result error.
                await LogAsync($"ExecuteBillingAgreementAsync: Generic Error - {exc.Message}");

                result.AddError(exc.Message);
            }

            // The caller receives either the verified subscription data or the errors added above;
            // the method does not throw for failures inside the try block.
            return result;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Cancel the recurring payment.
        /// </summary>
        /// <param name="cancelPaymentRequest">Request.</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            // Settings are loaded for the order's own store, so the call uses that store's
            // credentials and mode.
            var result = new CancelRecurringPaymentResult();
            var paypalPaymentSettings = 
                await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(cancelPaymentRequest.Order.StoreId);

            // In debug mode, the order id and the subscription id being cancelled are logged
            // before the call.
            if (_showDebugInfo)
                await LogAsync($"CancelRecurringPaymentAsync: Cancelling subscription for Order #{cancelPaymentRequest.Order.Id}, Subscription: {cancelPaymentRequest.Order.SubscriptionTransactionId}");

            try
            {
                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(paypalPaymentSettings);

                using (httpClient)
                {
                    // The subscription id is taken from the order's stored
                    // SubscriptionTransactionId and appended to the subscription URL before the
                    // cancel suffix.
                    var subscriptionId = cancelPaymentRequest.Order.SubscriptionTransactionId;

                    // The response is read as a plain object and discarded, so success here means
                    // only that no exception was thrown. The reason sent to PayPal includes the
                    // order GUID.
                    await PaypalHelper.PostAsync<object>(httpClient, $"{baseUrl}{PayPalExpressCheckoutDefaults.GetSubscriptionUrl}{subscriptionId}{PayPalExpressCheckoutDefaults.CancelPlansUrl}",
                        new PayPalSubscriptionCancelRequest
                        {
                            Reason = $"Cancelled from NopCommerce Order #{cancelPaymentRequest.Order.OrderGuid}"
                        });
                }
            }
            catch (PayPalApiException ex)
            {
                // A structured PayPal error adds one message with its name, then one error per
                // detail field.
                if (ex.ErrorResponse is not null)
                {
                    result.AddError($"{ex.ErrorResponse.Message} [{ex.ErrorResponse.Name}]");
                    if (ex.ErrorResponse.Details is not null)
                    {
                        ex.ErrorResponse.Details.ForEach(d => result.AddError($"Field '{d.Field}': {d.Issue}"));
                    }
                }

                // The raw exception message is added only when no structured error was added. Only
                // PayPalApiException is caught here, so other exceptions reach the caller.
                if (result.Success)
                {
                    result.AddError(ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Convert to primary store currency.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="supportMultiCurrency">Specify a value indicating whether to support multi-currency</param>
        /// <returns>Converted amount.</returns>
        public virtual async Task<(decimal amount, Currency currency)> ConvertAmountAsync(Order order, decimal oldamount, bool supportMultiCurrency)
        {
            // The amount starts in the primary store currency and is converted only in
            // multi-currency mode.
            decimal amount = oldamount;
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if(supportMultiCurrency)
            {
                // The order's customer currency code must resolve to a currency, or a NopException
                // is thrown.
                currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode) ?? throw new NopException("Currency cannot be loaded: " + order.CustomerCurrencyCode);
                // The order's stored rate is applied, so 100 in the primary currency at rate 5.2
                // becomes 520 in the customer currency.
                amount *= order.CurrencyRate ;
            }

            // Nop rounding for the chosen currency is applied only when price rounding during
            // calculation is enabled; the currency-specific RoundMoney below is always applied.
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
            {
                amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
            }

            return (PayPalExpressCheckoutDefaults.RoundMoney(amount, currency?.CurrencyCode), currency);
        }
        #endregion
    }

/*
 * Sets up a PayPal subscription for the current cart by creating, in order, a catalog product, a
 * billing plan on that product, and a subscription on that plan; each POST needs the id returned
 * by the one before. The cart total is charged as the plan's setup fee and again as the fixed
 * price of each regular cycle. The plan has one regular cycle fewer than the requested total, so
 * the setup fee acts as the first payment. The subscription carries the order GUID as its custom
 * id and in its return URL. The result holds the approval link, with the subscription id as token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Currency = Nop.Core.Domain.Directory.Currency;
using Address = Nop.Core.Domain.Common.Address;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    /// <summary>
    /// PayPal service
    /// </summary>
    public partial class PayPalService : IPayPalService
    {
        #region Subscription Methods

        /// <summary>
        /// Create a recurring payment (create product, billing plan and subscription)
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Payment info holder</returns>
        public async Task<PayPalPaymentResult> CreateRecurringPaymentAsync(PayPalPaymentRequest processPaymentRequest)
        {
            // Only the order GUID is copied at the start; the total, approval link and token are
            // filled once all three API calls succeed.
            var result = new PayPalPaymentResult
            {
                OrderGuid = processPaymentRequest.OrderGuid
            };

            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            // This check and the store and cart checks throw outside the try block, so they reach
            // the caller instead of the result.
            if (customer == null)
                throw new Exception("Plugins.MelveVo.PayPalExpress.Error.CustomerRequired");

            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId);
            if (store == null)
                throw new Exception("Plugins.MelveVo.PayPalExpress.Error.StoreRequired");

            // Get currency code
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            if (!shoppingCart.Any())
                throw new Exception("Plugins.MelveVo.PayPalExpress.Error.CartIsEmpty");

            //settings
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(processPaymentRequest.StoreId);

            //currency
            if (paypalPaymentSettings.SupportMultiCurrency)
                currency = await _workContext.GetWorkingCurrencyAsync();

            // A configured webhook id is required before any API call, and its absence returns an
            // error result.
            if (string.IsNullOrEmpty(paypalPaymentSettings.WebhookId))
            {
                result.AddError("Plugins.MelveVo.PayPalExpress.Error.SubscriptionsRequireWebhook");
                return result;
            }

            // With one total cycle or fewer there would be no regular cycle left after the setup
            // fee; for example, 1 total cycle would give 0 regular cycles.
            if (processPaymentRequest.RecurringTotalCycles <= 1)
            {
                result.AddError("Plugins.MelveVo.PayPalExpress.Error.TotalCycles");
                return result;
            }

            if (_showDebugInfo)
                await LogAsync("Plugins.MelveVo.PayPalExpress.LogPurchaseCreateSubscription");

            try
            {
                // One client serves all three POSTs and is disposed when the using block exits.
                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(paypalPaymentSettings);

                using (httpClient)
                {
                    var items = await GetItemsAsync(shoppingCart, customer, processPaymentRequest.StoreId, currency, paypalPaymentSettings);
                    // This fills processPaymentRequest.OrderTotal, which the next line reads with
                    // .Value; a null total throws and is caught by the generic handler.
                    await BuildOrderAmountAsync(processPaymentRequest, shoppingCart, items, currency, paypalPaymentSettings.SupportMultiCurrency);

                    result.OrderTotal = processPaymentRequest.OrderTotal.Value;
                    var currencyCode = currency?.CurrencyCode;
                    // The same formatted total is used as both the setup fee and the regular cycle
                    // price.
                    var totalValue = PayPalExpressCheckoutDefaults.FormatMoney(result.OrderTotal, currencyCode);

                    // The interval unit comes from the cycle period, and the interval count comes
                    // from the cycle length.
                    var intervalUnit = PeriodToIntervalUnit(processPaymentRequest.RecurringCyclePeriod);

                    // Step 1: Create product
                    var product = await PaypalHelper.PostAsync<PayPalProduct>(httpClient, baseUrl + "/v1/catalogs/products", new PayPalProduct
                    {
                        Name = string.Format("Plugins.MelveVo.PayPalExpress.RecurringPaymentName", result.OrderGuid),
                        Type = PayPalExpressCheckoutDefaults.SubscriptionProductType,
                        Description = string.Format("Plugins.MelveVo.PayPalExpress.RecurringPaymentProductDescription", result.OrderGuid)
                    }, null);

                    // The returned product id links the billing plan to the product.
                    if (_showDebugInfo)
                        await LogAsync(string.Format("Plugins.MelveVo.PayPalExpress.LogCreateProduct", product.Id));

                    // Step 2: Create billing plan
                    var billingCycles = new List<PayPalBillingCycle>
                    {
                        new PayPalBillingCycle
                        {
                            // For example, period months, length 1 and 12 total cycles give a
                            // setup fee charged at approval plus 11 regular monthly cycles, for 12
                            // charges of the cart total in all.
                            Frequency = new PayPalFrequency
                            {
                                IntervalUnit = intervalUnit,
                                IntervalCount = processPaymentRequest.RecurringCycleLength
                            },
                            TenureType = PayPalExpressCheckoutDefaults.RegularTenureType,
                            Sequence = 1,
                            TotalCycles = processPaymentRequest.RecurringTotalCycles - 1,
                            PricingScheme = new PayPalPricingScheme
                            {
                                FixedPrice = new PayPalMoney
                                {
                                    CurrencyCode = currencyCode,
                                    Value = totalValue
                                }
                            }
                        }
                    };

                    // The plan is named with the order GUID and set to bill outstanding amounts
                    // automatically, using the setup-fee failure action from the defaults.
                    var billingPlan = await PaypalHelper.PostAsync<PayPalBillingPlan>(httpClient, baseUrl + "/v1/billing/plans", new PayPalBillingPlan
                    {
                        ProductId = product.Id,
                        Name = result.OrderGuid.ToString(),
                        Status = PayPalExpressCheckoutDefaults.PlanStatus,
                        BillingCycles = billingCycles,
                        PaymentPreferences = new PayPalPaymentPreferences
                        {
                            AutoBillOutstanding = true,
                            SetupFee = new PayPalMoney
                            {
                                CurrencyCode = currencyCode,
                                Value = totalValue
                            },
                            SetupFeeFailureAction = PayPalExpressCheckoutDefaults.SetupFeeFailureAction,
                            PaymentFailureThreshold = 3
                        }
                    }, null);

                    if (_showDebugInfo)
                        await LogAsync(string.Format("Plugins.MelveVo.PayPalExpress.LogCreateBillingPlan", billingPlan.Id));

                    // Step 3: Create subscription
                    var storeUrl = _webHelper.GetStoreLocation(store.SslEnabled);
                    // The order GUID is appended to the success URL, so the return request can
                    // identify the order.
                    var return_url = storeUrl + PayPalExpressCheckoutDefaults.PaypalSuccessUrl + result.OrderGuid;
                    var cancel_url = storeUrl + PayPalExpressCheckoutDefaults.PaypalCheckoutCancelUrl;

                    var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

                    // Both addresses may be null because missing ids fall back to 0.
                    var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

                    if (billingAddress != null)
                    {
                        // A billing address without an ISO2 country code is replaced by the
                        // shipping address, which itself may be null.
                        if (string.IsNullOrWhiteSpace(await GetIso2CodeAsync(billingAddress)))
                        {
                            billingAddress = shippingAddress;
                        }
                    }

                    // The ?? fallbacks apply only when a billing field is null, so an empty
                    // billing email is kept rather than replaced; this differs from the whitespace
                    // checks in CreatePaymentAsync.
                    var email = billingAddress?.Email ?? shippingAddress?.Email;
                    var first_name = billingAddress?.FirstName ?? shippingAddress?.FirstName;
                    var last_name = billingAddress?.LastName ?? shippingAddress?.LastName;

                    PayPalSubscriberShipping? subscriberShipping = null;

                    // Subscriber shipping is sent only when UseNopShippingAddress is set. The
                    // postal code is passed untrimmed here, unlike in CreatePaymentAsync.
                    if (shippingAddress != null && processPaymentRequest.UseNopShippingAddress)
                    {
                        subscriberShipping = new PayPalSubscriberShipping
                        {
                            Name = new PayPalName
                            {
                                FullName = TruncateAddress(string.Format(PayPalExpressCheckoutDefaults.ShippingConsigneeFormat, shippingAddress.FirstName, shippingAddress.LastName).Trim(), 100)
                            },
                            Address = new PayPalAddressPortable
                            {
                                CountryCode = await GetIso2CodeAsync(shippingAddress),
                                AdminArea1 = await GetProvinceCodeAsync(shippingAddress),
                                AdminArea2 = TruncateAddress(shippingAddress.City, 100),
                                AddressLine1 = TruncateAddress(shippingAddress.Address1, 100),
                                AddressLine2 = TruncateAddress(shippingAddress.Address2, 100),
                                PostalCode = shippingAddress.ZipPostalCode
                            }
                        };
                    }

                    // CustomId carries the order GUID, which ExecuteBillingAgreementAsync reads
                    // back to choose the order; the start time is derived from the cycle period
                    // and length.
                    var subscription = await PaypalHelper.PostAsync<PayPalSubscription>(httpClient, baseUrl + "/v1/billing/subscriptions", new PayPalSubscription
                    {
                        PlanId = billingPlan.Id,
                        StartTime = GetStartDate(processPaymentRequest.RecurringCyclePeriod, processPaymentRequest.RecurringCycleLength),
                        CustomId = processPaymentRequest.OrderGuid.ToString(),
                        Subscriber = new PayPalSubscriber
                        {
                            EmailAddress = email,
                            Name = new PayPalName
                            {
                                GivenName = TruncateAddress(first_name, 100),
                                Surname = TruncateAddress(last_name, 100)
                            },
                            ShippingAddress = subscriberShipping
                        },
                        ApplicationContext = new PayPalSubscriptionContext
                        {
                            ReturnUrl = return_url,
                            CancelUrl = cancel_url,
                            UserAction = PayPalExpressCheckoutDefaults.SubscribeNowUserAction
                        }
                    }, null);

                    if (_showDebugInfo)
                        await LogAsync(string.Format("Plugins.MelveVo.PayPalExpress.LogCreateSubscription", subscription.Id));

                    // The approval link is the first link whose rel equals "approve"
                    // case-insensitively; the URL stays null when PayPal returns no such link.
                    result.ApprovalUrl = subscription.Links?.FirstOrDefault(l => l.Rel?.Equals("approve", StringComparison.OrdinalIgnoreCase) == true)?.Href;
                    // The subscription id returned as token is the kind of id
                    // ExecuteBillingAgreementAsync checks in its request Token.
                    result.Token = subscription.Id;

                    if (_showDebugInfo)
                        await LogAsync(string.Format("Plugins.MelveVo.PayPalExpress.LogHttpRedirect", result.ApprovalUrl, result.Token));
                }
            }
            catch (PayPalApiException exc)
            {
                if (_showDebugInfo)
                    await LogAsync(string.Format("Plugins.MelveVo.PayPalExpress.LogError", exc.Message));

                // The API error becomes a result error only when TryAddInstrumentDeclinedContinue
                // returns false.
                if (!TryAddInstrumentDeclinedContinue(exc, result))
                    result.AddError(exc.Message);
            }
            catch (Exception exc)
            {
                // Non-API failures are logged whatever the debug setting and added to the result.
                await LogAsync(string.Format("Plugins.MelveVo.PayPalExpress.LogError", exc.Message));
                result.AddError(exc.Message);
            }

            return result;
        }

        #endregion
    }
}

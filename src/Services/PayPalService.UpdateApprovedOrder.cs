/*
 * Rebuilds an already approved PayPal order from the customer's current cart and sends the changes
 * to PayPal as JSON Patch operations. UpdateApprovedOrderAsync checks the order id, loads the
 * customer and cart, picks the currency from the store's plugin settings, and builds line items
 * and totals. It then reads the order back from PayPal to learn whether it already holds shipping
 * options, and patches shipping options, items and amount in a single request using the customer's
 * stored selected and offered shipping options. Exceptions raised along the way are caught and
 * returned as errors on the PayPalPaymentResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

public partial class PayPalService : IPayPalService
{
    #region Methods

    /// <summary>
    /// Execute order.
    /// </summary>
    /// <param name="orderId">PayPal order id.</param>
    /// <param name="customerId">Customer ID.</param>
    /// <param name="storeId">Store ID.</param>
    /// <returns>PayPalPaymentResult.</returns>
    public async Task<PayPalPaymentResult> UpdateApprovedOrderAsync(int storeId, int customerId, string orderId)
    {
        var result = new PayPalPaymentResult();

        try
        {
            // The id is checked before it is appended to the request URLs; a bad id ends in the
            // generic catch as an error result.
            if (!PayPalExpressCheckoutDefaults.IsValidPayPalId(orderId))
                throw new Exception("Invalid PayPal order id.");

            var customer = await _customerService.GetCustomerByIdAsync(customerId)
                ?? throw new Exception("Customer not found.");

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
            if (!cart.Any())
                throw new Exception("Cart is empty.");

            // Settings are loaded per store; SupportMultiCurrency decides whether amounts use the
            // shopper's working currency or the primary store currency.
            var settings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeId);
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            var currency = settings.SupportMultiCurrency
                ? await _workContext.GetWorkingCurrencyAsync()
                : primaryCurrency;

            var orderRequest = new PayPalPaymentRequest
            {
                StoreId = storeId,
                CustomerId = customerId
            };

            var items = await GetItemsAsync(cart, customer, storeId, currency, settings);
            // orderRequest is passed in here and its OrderTotal is read back after the patch
            // succeeds to fill the result.
            var orderTotal = await BuildOrderAmountAsync(orderRequest, cart, items, currency, settings.SupportMultiCurrency);

            var (httpClient, environment) = await PaypalHelper.CreateHttpClientAsync(settings);

            try
            {
                // The current order is fetched first because a JSON Patch "replace" needs its
                // target to exist, so the shipping operation depends on what PayPal already holds.
                var existingOrderResponse = await PaypalHelper.GetAsync<PayPalOrderResponse>(httpClient, $"{environment}{PayPalExpressCheckoutDefaults.PatchOrderPath}{orderId}");

                // True only when the first purchase unit has at least one shipping option; a null
                // anywhere in the chain gives false.
                var supportShippingChange = existingOrderResponse.PurchaseUnits?.FirstOrDefault()?.Shipping?.Options?.Any() == true;

                var patches = new List<PayPalPatchOperation>();

                var selectedShippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
                var offeredShippingOption = await _genericAttributeService.GetAttributeAsync<List<ShippingOption>>(customer, NopCustomerDefaults.OfferedShippingOptionsAttribute, storeId);

                // Position of the stored selection inside the offered list, or -1 when either
                // attribute is missing or nothing matches. Example: 12 offered options with the
                // selection at index 3 gives 3, and the first ten are sent.
                var selectedShippingOptionIndex = selectedShippingOption != null && offeredShippingOption != null ? offeredShippingOption.FindIndex(option => ShippingOptionsEqual(option, selectedShippingOption)) : -1;

                // Only the first ten offered options are sent, so a selection at index 10 or later
                // is handled like no selection: existing PayPal options are removed, and with none
                // the shipping is left alone.
                if (selectedShippingOptionIndex >= 0 && selectedShippingOptionIndex < 10)
                {
                    //add suported shipping options
                    patches.Add(new()
                    {
                        Op = supportShippingChange ? "replace" : "add",
                        Path = PayPalExpressCheckoutDefaults.PayPalShippingOptionPath,
                        Value = (await BuildPayPalShippingOptionsAsync(cart, offeredShippingOption.Take(10).ToList(), offeredShippingOption[selectedShippingOptionIndex], currency, settings.SupportMultiCurrency))
                    });
                }
                else if (supportShippingChange)
                {
                    // Drops options PayPal still holds when no valid selection remains to send.
                    patches.Add(new()
                    {
                        Op = "remove",
                        Path = PayPalExpressCheckoutDefaults.PayPalShippingOptionPath
                    });
                }

                // Items and amount are replaced on every call so the PayPal order matches the cart
                // as it is now.
                patches.Add(new()
                {
                    Op = "replace",
                    Path = PayPalExpressCheckoutDefaults.PayPalOrderPath,
                    Value = BuildPayPalItems(items)
                });

                patches.Add(new()
                {
                    Op = "replace",
                    Path = PayPalExpressCheckoutDefaults.PayPalOrderAmountPath,
                    Value = orderTotal
                });

                if (_showDebugInfo)
                    await LogDebugAsync(string.Format(PayPalExpressCheckoutDefaults.LogMessages.PayPalTransactionInformation, orderId, JsonConvert.SerializeObject(patches)));

                await PaypalHelper.PatchAsync(httpClient, $"{environment}{PayPalExpressCheckoutDefaults.PatchOrderPath}{orderId}", patches);

                // The result is filled only after the PATCH returns without throwing.
                result.TransactionId = orderId;
                result.OrderTotal = orderRequest.OrderTotal.Value;
            }
            finally
            {
                // Runs whether the GET or PATCH succeeds or throws, so the client is disposed on
                // every path.
                if (httpClient != null)
                    httpClient.Dispose();
            }
        }
        catch (PayPalApiException ex)
        {
            if (_showDebugInfo)
                await LogDebugAsync(string.Format(PayPalExpressCheckoutDefaults.LogMessages.PayPalApiExceptionErrorDuringExecutingOrder, ex.Message));

            // The parser may fill the result from the API error; when it returns false the raw
            // message is added instead.
            if (!ParsePayPalApiException(ex, result))
                result.AddError(ex.Message);
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
                await LogDebugAsync(string.Format(PayPalExpressCheckoutDefaults.LogMessages.ErrorDuringExecutingOrder, ex.Message));

            result.AddError(ex.Message);
        }

        return result;
    }

    #endregion
}

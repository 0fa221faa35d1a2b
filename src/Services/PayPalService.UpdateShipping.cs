/*
 * Recomputes shipping choices for a PayPal order and patches its shipping options, items and
 * amount to match the customer's cart. UpdateShippingAsync computes options from an optional rate
 * address, otherwise reuses the customer's stored offered options or computes them from the saved
 * shipping or billing address. An optional selectedOptionId of the form OPT_n picks and saves the
 * n-th option; without one the selection is resolved from stored state. The order is read from
 * PayPal first to choose between adding or replacing shipping options, then all three changes go
 * out in one PATCH, and errors are returned in the result.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    public partial class PayPalService : IPayPalService
    {
        /// <summary>
        /// rateAddress null means stored customer data is used; selectedOptionId is optional and,
        /// when present, must have the OPT_n form checked further down.
        /// </summary>
        public async Task<PayPalPaymentResult> UpdateShippingAsync(int storeId, int customerId, string orderId, PayPalPaymentResult.PayPalAddress rateAddress = null, string selectedOptionId = null)
        {
            PayPalPaymentResult result = new();

            try
            {
                if (!PayPalExpressCheckoutDefaults.IsValidPayPalId(orderId))
                    throw new Exception("Invalid PayPal order ID.");

                Customer customer = await _customerService.GetCustomerByIdAsync(customerId) ?? throw new Exception("Customer cannot be loaded.");
                IList<ShoppingCartItem> cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);

                if (!cart.Any())
                    throw new Exception("Cart is empty.");

                // A cart that needs no shipping returns an empty result with no error, no
                // TransactionId and no total, and nothing is sent to PayPal.
                if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
                    return result;

                var psets = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeId);
                var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
                var orderCurrency = psets.SupportMultiCurrency ? await _workContext.GetWorkingCurrencyAsync() : primaryCurrency;

                List<ShippingOption> options;
                if (rateAddress != null)
                {
                    // Only country, state, city and postal code are copied, forming a partial
                    // address used just to compute rates.
                    Address address = new()
                    {
                        CountryId = rateAddress.CountryId,
                        StateProvinceId = rateAddress.StateProvinceId,
                        City = rateAddress.City,
                        ZipPostalCode = rateAddress.ZipPostalCode
                    };
                    options = await ComputeShippingOptionsAsync(cart, customer, storeId, address);
                }
                else
                {
                    // Options offered earlier in checkout are reused when no new address is given.
                    options = await _genericAttributeService.GetAttributeAsync<List<ShippingOption>>(customer, NopCustomerDefaults.OfferedShippingOptionsAttribute, storeId);
                    if (options == null || !options.Any())
                    {
                        // Shipping address is tried first, then billing; if both are missing the
                        // null address is passed on to the rate computation.
                        Address? customerAddress =
                            await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0)
                            ?? await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

                        options = await ComputeShippingOptionsAsync(cart, customer, storeId, customerAddress);
                    }
                }

                // Covers both a null and an empty list from any of the three sources above.
                if (options == null || !options.Any())
                {
                    result.AddError("No shipping options are currently available.");
                    return result;
                }

                ShippingOption? selectedOption = null;
                if (!string.IsNullOrWhiteSpace(selectedOptionId))
                {
                    // Example: "OPT_2" with three options gives index 2, the third option;
                    // "OPT_3", "OPT_x" or "opt_1" fall to the error branch. The index is taken
                    // against the options list built above, so it relies on that list's order.
                    if (selectedOptionId.StartsWith("OPT_") &&
                        int.TryParse(selectedOptionId.Substring(4), out var idx) &&
                        idx >= 0 && idx < options.Count)
                    {
                        selectedOption = options[idx];
                        // Persisted so later checkout steps see the choice made in the PayPal
                        // popup.
                        await SaveSelectedPopupOptionAsync(customer, storeId, selectedOption);
                    }
                    else
                    {
                        result.AddError("Invalid popup shipping option. Please try again.");
                        return result;
                    }
                }

                // Reached with null only when no option id was given; the selection then comes
                // from stored customer state.
                selectedOption ??= await ResolveSelectedShippingOptionAsync(customer, storeId, options);

                PayPalPaymentRequest request = new()
                {
                    StoreId = storeId,
                    CustomerId = customerId
                };

                var items = await GetItemsAsync(cart, customer, storeId, orderCurrency, psets);
                var amount = await BuildOrderAmountAsync(request, cart, items, orderCurrency, psets.SupportMultiCurrency);
                var payPalShippingOptions = await BuildPayPalShippingOptionsAsync(cart, options, selectedOption, orderCurrency, psets.SupportMultiCurrency);

                var (client, url) = await PaypalHelper.CreateHttpClientAsync(psets);
                // The using block disposes the client after the GET and PATCH, including when
                // either throws.
                using (client)
                {
                    var order = await PaypalHelper.GetAsync<PayPalOrderResponse>(client, url + PayPalExpressCheckoutDefaults.OrdersUrlPath + orderId);

                    bool hasShippingOptions = order.PurchaseUnits?.FirstOrDefault()?.Shipping?.Options?.Any() == true;

                    var patchOperations = new List<PayPalPatchOperation>
                    {
                        new PayPalPatchOperation
                        {
                            // "replace" fails on a missing target under JSON Patch, so "add" is
                            // used when the order has no shipping options yet.
                            Op = hasShippingOptions ? "replace" : "add",
                            Path = "/purchase_units/@reference_id=='default'/shipping/options",
                            Value = payPalShippingOptions
                        },
                        new PayPalPatchOperation
                        {
                            Op = "replace",
                            Path = "/purchase_units/@reference_id=='default'/items",
                            Value = BuildPayPalItems(items)
                        },
                        new PayPalPatchOperation
                        {
                            Op = "replace",
                            Path = "/purchase_units/@reference_id=='default'/amount",
                            Value = amount
                        }
                    };

                    if (_showDebugInfo)
                        await LogAsync($"PayPal (Sandbox): Sending patch request: {orderId} => {JsonConvert.SerializeObject(patchOperations)}");

                    await PaypalHelper.PatchAsync(client, url + PayPalExpressCheckoutDefaults.OrdersUrlPath + orderId, patchOperations);
                    result.TransactionId = orderId;
                    // OrderTotal is read back from the request object handed to
                    // BuildOrderAmountAsync above.
                    result.OrderTotal = request.OrderTotal.Value;
                }
            }
            catch (PayPalApiException ppex)
            {
                if (_showDebugInfo)
                    await LogAsync($"PayPal (Sandbox): Response Error: {ppex.Message}");

                // Errors parsed from the API response are added when possible; otherwise the raw
                // exception message is used.
                if (!TryAddModelStateErrors(ppex, result))
                    result.AddError(ppex.Message);
            }
            catch (Exception ex)
            {
                if (_showDebugInfo)
                    await LogAsync($"PayPal (Sandbox): HandleGenericReturnUrlAsync Request Error: {ex.Message}");

                result.AddError(ex.Message);
            }

            return result;
        }
    }
}

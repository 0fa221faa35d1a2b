/*
 * Creates a PayPal checkout order for the customer's current cart and returns the approval link
 * that the buyer must visit. Customer, store and cart are loaded and checked first. Inside one try
 * block that shares a single HTTP client, shipping options may be computed and offered to PayPal,
 * cart items and the amount breakdown are built, and payer and shipping data are chosen from the
 * customer's billing and shipping addresses. The request is then posted to the v2 checkout orders
 * endpoint. The order GUID is sent as both invoice id and custom id, which ties the PayPal order
 * back to the store order.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Infrastructure;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using System.Net.Http.Headers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    /// <summary>
    /// Serviço de integração com a API REST da PayPal.
    /// </summary>
    public partial class PayPalService : IPayPalService
    {
        #region Public Methods

        /// <summary>
        /// Cria a ordem PayPal e obtém a URL de aprovação.
        /// </summary>
        public async Task<PayPalPaymentResult> CreatePaymentAsync(PayPalPaymentRequest processPaymentRequest)
        {
            //Inicializa o resultado do checkout
            var result = new PayPalPaymentResult
            {
                OrderGuid = processPaymentRequest.OrderGuid
            };

            // 1) Contexto: cliente, carrinho e loja que estão sendo processados.
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            // This check and the store and cart checks run outside the try block, so their
            // exceptions reach the caller rather than the result.
            if (customer is null)
                throw new Exception("Cliente não encontrado.");

            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId);
            if (store is null)
                throw new Exception("Loja não encontrada.");

            // The primary store currency is used unless multi-currency support replaces it with
            // the working currency; every amount below is built in that currency.
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart,
                processPaymentRequest.StoreId);
            if (!shoppingCart.Any())
                throw new Exception("Carrinho de compras vazio ou não encontrado");

            // 2) Configurações do plugin (credenciais, modo sandbox/live, flags de moeda múltipla/shipping).
            var paypalPaymentSettings =
                await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(
                    processPaymentRequest.StoreId);

            if (paypalPaymentSettings.SupportMultiCurrency)
                currency = await _workContext.GetWorkingCurrencyAsync();

            try
            {
                // The using declaration disposes the client at the end of the try block, including
                // when an exception leaves it early.
                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(paypalPaymentSettings);
                using var _ = httpClient;

                if (_showDebugInfo)
                    await LogActionAsync("Acceso da API obetido.");

                // 3) Opções de frete (enviadas ao PayPal quando a loja não usa Nop Shipping Address).
                List<PayPalShippingOption>? paypalShippingOptions = null;
                // Shipping options are computed only when the store's own shipping address is not
                // being forced and the cart actually needs shipping.
                if (!processPaymentRequest.UseNopShippingAddress &&
                    await _shoppingCartService.ShoppingCartRequiresShippingAsync(shoppingCart))
                {
                    // Endereço de entrega do cliente, ou o de cobrança na falta dele.
                    var customerAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0)
                                          ?? await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

                    // Without either a shipping or a billing address, no rates can be computed and
                    // PayPal receives no options.
                    if (customerAddress is not null)
                    {
                        var offeredOptions =
                            await ComputeShippingOptionsAsync(shoppingCart, customer, processPaymentRequest.StoreId,
                                customerAddress);

                        // An empty list of offered options leaves paypalShippingOptions null, so
                        // nothing is attached to the shipping block later.
                        if (offeredOptions.Any())
                        {
                            // The resolved selection and the offered list are both passed on,
                            // together with the order currency and the multi-currency flag, to
                            // build PayPal's option list.
                            var selectedOption =
                                await ResolveSelectedShippingOptionAsync(customer, processPaymentRequest.StoreId,
                                    offeredOptions);

                            paypalShippingOptions = await BuildPayPalShippingOptionsAsync(shoppingCart, offeredOptions,
                                selectedOption, currency, paypalPaymentSettings.SupportMultiCurrency);
                        }
                    }
                }

                // 4) Para conversão da moeda dos itens.
                var items = await GetItemsAsync(shoppingCart, customer, processPaymentRequest.StoreId, currency, paypalPaymentSettings);

                // 5) Monta o objeto  da ordem PayPal com normalização de texto e breakdown coerente.
                var amount =
                    await BuildOrderAmountAsync(processPaymentRequest, shoppingCart, items, currency,
                        paypalPaymentSettings.SupportMultiCurrency);

                // This relies on BuildOrderAmountAsync having set OrderTotal on the request; a
                // null value throws here and is caught by the generic handler as a result error.
                result.OrderTotal = (decimal)processPaymentRequest.OrderTotal!;

                // 6) Endereços: quando "NopBillingAddress" desabilitado omite o endereço do payer.
                var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);
                // Both addresses may be null because missing ids fall back to 0.
                var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

                // For carts that need no shipping, the billing address also serves as the shipping
                // address.
                if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(shoppingCart) is false)
                    shippingAddress = billingAddress;

                // A billing address whose country code cannot be resolved is replaced by the
                // shipping address, but only when a shipping address exists.
                if (billingAddress != null && string.IsNullOrWhiteSpace(await GetCountryCodeAsync(billingAddress)))
                    if (shippingAddress != null)
                        billingAddress = shippingAddress;

                var email = billingAddress?.Email;
                var first_name = billingAddress?.FirstName;
                var last_name = billingAddress?.LastName;

                // Each field falls back separately when blank or whitespace. For example, a
                // billing address with an email but no first name sends the billing email with the
                // shipping first name.
                if (string.IsNullOrWhiteSpace(email))
                    email = shippingAddress?.Email;
                if (string.IsNullOrWhiteSpace(first_name))
                    first_name = shippingAddress?.FirstName;
                if (string.IsNullOrWhiteSpace(last_name))
                    last_name = shippingAddress?.LastName;

                PayPalShippingRequest? paypalShipping = null;
                // The customer's shipping address is sent only when UseNopShippingAddress is set;
                // names and address lines are cut to 100 characters and the postal code is
                // trimmed.
                if (shippingAddress is not null && processPaymentRequest.UseNopShippingAddress)
                {
                    paypalShipping = new PayPalShippingRequest
                    {
                        Name = new PayPalName
                        {
                            FullName = Truncate(
                                $"{shippingAddress.FirstName} {shippingAddress.LastName}".Trim(), 100)
                        },
                        Address = new PayPalAddressPortable
                        {
                            CountryCode = await GetCountryCodeAsync(shippingAddress),
                            AdminArea1 = await GetStateAbbreviationAsync(shippingAddress),
                            AdminArea2 = Truncate(shippingAddress.City, 100),
                            AddressLine1 = Truncate(shippingAddress.Address1, 100),
                            AddressLine2 = Truncate(shippingAddress.Address2, 100),
                            PostalCode = (shippingAddress.ZipPostalCode ?? "").Trim()
                        }
                    };
                }

                PayPalPayerRequest? payer = null;
                // Without an email no payer block is sent at all, so names and billing address are
                // left out too.
                if (string.IsNullOrWhiteSpace(email) is false)
                {
                    payer = new PayPalPayerRequest
                    {
                        EmailAddress = email,
                        Name = new PayPalName
                        {
                            GivenName = Truncate(first_name, 100),
                            Surname = Truncate(last_name, 100)
                        }
                    };

                    // The billing address is attached to the payer only when UseNopBillingAddress
                    // is set.
                    if (billingAddress is not null && processPaymentRequest.UseNopBillingAddress)
                    {
                        payer.Address = new PayPalAddressPortable
                        {
                            CountryCode = await GetCountryCodeAsync(billingAddress),
                            AdminArea1 = await GetStateAbbreviationAsync(billingAddress),
                            AdminArea2 = Truncate(billingAddress.City, 100),
                            AddressLine1 = Truncate(billingAddress.Address1, 100),
                            AddressLine2 = Truncate(billingAddress.Address2, 100),
                            PostalCode = (billingAddress.ZipPostalCode ?? "").Trim()
                        };
                    }
                }

                // PayPal só validará as opções quando `shipping` não for nulo.
                if (paypalShippingOptions is not null && paypalShippingOptions.Any())
                {
                    // When no address was set, an empty shipping block is created here just to
                    // carry the options.
                    paypalShipping ??= new PayPalShippingRequest();
                    paypalShipping.Options = paypalShippingOptions;
                }

                // 7) URLs de retorno/cancelo que o PayPal usará após aprovação ou desistência do buyer.
                var storeLocation = _webHelper.GetStoreLocation(store.SslEnabled);
                // Both URLs are built from the store location, using the store's SSL setting.
                var returnUrl = storeLocation + ConfigurationDefaults.PayPalReturnUrl;
                var cancelUrl = storeLocation + ConfigurationDefaults.PayPalCancelUrl;

                // 8) Material do request de criação da ordem.
                var orderRequest = new PayPalOrderRequest
                {
                    Intent = paypalPaymentSettings.TransactMode == TransactMode.Authorize ? "AUTHORIZE" : "CAPTURE",
                    Payer = payer,
                    PurchaseUnits = new List<PayPalPurchaseUnitRequest>
                    {
                        new()
                        {
                            // The order GUID is used as both invoice and custom id. The
                            // description is cut to 127 characters, and a default text is used
                            // when the setting is blank.
                            InvoiceId = result.OrderGuid.ToString(),
                            CustomId = result.OrderGuid.ToString(),
                            Description = !string.IsNullOrWhiteSpace(paypalPaymentSettings.DescriptionTransaction)
                                ? Truncate(paypalPaymentSettings.DescriptionTransaction, 127)
                                : "Pedido da loja nopCommerce",
                            Amount = amount,
                            Items = BuildPayPalItems(items),
                            Shipping = paypalShipping
                        }
                    },
                    ApplicationContext = new PayPalApplicationContext
                    {
                        ReturnUrl = returnUrl,
                        CancelUrl = cancelUrl,
                        UserAction = "PAY_NOW"
                    }
                };

                if (_showDebugInfo)
                    await LogActionAsync($"Request: {JsonConvert.SerializeObject(orderRequest)}");

                // 9) Envia a ordem no PayPal.
                var orderResponse =
                    await PaypalHelper.PostAsync<PayPalOrderResponse>(httpClient, $"{baseUrl}/v2/checkout/orders",
                        orderRequest);

                if (_showDebugInfo)
                    await LogActionAsync($"Response: {JsonConvert.SerializeObject(orderResponse)}");

                // The approval link is the first link whose rel equals "approve"
                // case-insensitively; the URL stays null if PayPal returns no such link.
                result.ApprovalUrl = orderResponse.Links?.FirstOrDefault(l =>
                        l.Rel?.Equals("approve", StringComparison.OrdinalIgnoreCase) == true)
                    ?.Href;
                // The PayPal order id is kept as the transaction id for later steps.
                result.TransactionId = orderResponse.Id;

                if (_showDebugInfo)
                    await LogActionAsync($"OrderId PayPal: {result.ApprovalUrl} - {result.TransactionId}");
            }
            catch (PayPalApiException exc)
            {
                if (_showDebugInfo)
                    await LogActionAsync($"Erro na API: {exc.Message}");

                // Fallback is given the API exception first, and the message becomes an error only
                // when Fallback returns false.
                if (!Fallback(exc, result))
                    result.AddError(exc.Message);
            }
            catch (Exception exc)
            {
                // Unlike the generic handler in the subscription paths, this one logs only in
                // debug mode.
                if (_showDebugInfo)
                    await LogActionAsync($"Erro geral: {exc.Message}");

                result.AddError(exc.Message);
            }

            return result;
        }

        #endregion
    }
}

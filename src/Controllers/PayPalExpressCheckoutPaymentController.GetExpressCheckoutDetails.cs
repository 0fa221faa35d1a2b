/*
 * Finishes a recurring-cart checkout after the buyer returns from PayPal, by executing the billing
 * agreement for the returned token. If that fails, the errors are logged and shown on an error
 * page. On success, PayPal's shipping address is matched to an existing customer address or saved
 * as a new one, and that address becomes both the shipping and billing address. Payment details
 * and transaction fields are then written to the session before PlaceOrderAsync runs. A placed
 * order gets a private note and a redirect carrying its id; a failed placement logs its errors and
 * shows them on the error page.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;
using PayPalPaymentTransaction = MelveVo.Plugin.Payments.PayPalExpressCheckout.PayPalPaymentResult;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        public async Task<IActionResult> GetExpressCheckoutDetails(string guid, string token)
        {
            if (_showDebugInfo)
                await LogDebugInfo(string.Format("#62468", guid, token));

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            // An empty cart and a non-recurring cart both send the customer to the same route
            // without contacting PayPal.
            if (!cart.Any())
                return RedirectToRoute("#59229");

            if (!await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                return RedirectToRoute("#59229");

            // The parse result is discarded, so a missing or malformed guid sends Guid.Empty as
            // the OrderGuid.
            _ = Guid.TryParse(guid, out var orderGuid);

            var paypalPayment = new PayPalPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                OrderGuid = orderGuid,
                Token = token
            };

            // Everything below depends on this result: its addresses, names, totals, transaction
            // fields and email.
            var paymentResult = await _paypalService.ExecuteBillingAgreementAsync(paypalPayment);

            // On failure the same localized text, token line and error items go both into the
            // page's warnings and into a single warning log entry.
            if (!paymentResult.Success)
            {
                var result = new ErrorMessageModel
                {
                    Warnings = { await _localizationService.GetResourceAsync("#63551") }
                };
                result.Warnings.Add(string.Format("#62605", token));

                var error = new StringBuilder();
                error.AppendLine(await _localizationService.GetResourceAsync("#63551"));
                error.AppendLine(string.Format("#62605", token));

                foreach (var item in paymentResult.Errors)
                {
                    error.AppendLine(string.Format("#60590", item));
                    result.Warnings.Add(item);
                }

                await _logger.WarningAsync(error.ToString());

                if (_showDebugInfo)
                    await LogDebugInfo(error.ToString());

                return await ErrorMessage(result);
            }

            #region Update customer and shipping address

            // Addresses are touched only when PayPal returns a shipping address; otherwise the
            // customer's existing shipping and billing ids are left as they were.
            if (paymentResult.ShippingAddress != null)
            {
                Address billingAddress = null;

                //check whether customer already has the same shipping address
                foreach (var address in await _customerService.GetAddressesByCustomerIdAsync(customer.Id))
                {
                    // The first stored address that matches is reused and the loop stops, so no
                    // duplicate address is created.
                    if (await IsSameAddressAsync(address, paymentResult.ShippingAddress, true))
                    {
                        billingAddress = address;

                        if (_showDebugInfo)
                            await LogAddress("#62463", billingAddress);
                        break;
                    }
                }

                //if not found, create one
                if (billingAddress == null)
                {
                    var address = paymentResult.ShippingAddress;

                    billingAddress = new Address
                    {
                        CreatedOnUtc = DateTime.UtcNow,
                        FirstName = address.FirstName,
                        LastName = address.LastName,
                        Email = address.Email,
                        Address1 = address.Address1,
                        Address2 = address.Address2,
                        City = address.City,
                        CountryId = address.CountryId,
                        StateProvinceId = address.StateProvinceId,
                        PhoneNumber = address.PhoneNumber,
                        ZipPostalCode = address.ZipPostalCode
                    };

                    // A zero country or state id from PayPal is stored as null, so the address has
                    // no country or state instead of id 0.
                    if (billingAddress.CountryId == 0)
                        billingAddress.CountryId = null;

                    if (billingAddress.StateProvinceId == 0)
                        billingAddress.StateProvinceId = null;

                    // The address is inserted first and only then linked to the customer.
                    await _addressService.InsertAddressAsync(billingAddress);
                    await _customerService.InsertCustomerAddressAsync(customer, billingAddress);

                    if (_showDebugInfo)
                        await LogAddress("#60500", billingAddress);
                }

                // Guest names are overwritten only with non-empty values, and the customer is
                // saved only if at least one name came back.
                if (await _customerService.IsGuestAsync(customer, true))
                {
                    if (!string.IsNullOrEmpty(paymentResult.FirstName) || !string.IsNullOrEmpty(paymentResult.LastName))
                    {
                        if (!string.IsNullOrEmpty(paymentResult.FirstName))
                            customer.FirstName = paymentResult.FirstName;

                        if (!string.IsNullOrEmpty(paymentResult.LastName))
                            customer.LastName = paymentResult.LastName;

                        await _customerService.UpdateCustomerAsync(customer);
                    }
                }

                // The one matched or created address becomes both the shipping and billing
                // address.
                customer.ShippingAddressId = billingAddress?.Id;
                customer.BillingAddressId = billingAddress?.Id;
                await _customerService.UpdateCustomerAsync(customer);
            }

            #endregion

            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);
            var payPalInfo = new PayPalExpressCheckoutInfo
            {
                PaymentMethodSystemName = PluginLog.SystemName,
                Token = token,
                OrderGuid = paymentResult.OrderGuid,
                OrderTotal = paymentResult.OrderTotal,
                OrderSubTotal = paymentResult.OrderSubTotal
            };

            // The token, order guid and totals from PayPal are put in the session before the order
            // is placed.
            await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalExpressCheckoutDefaults.PayPalExpressCheckoutInfo, payPalInfo);

            await PrepareConfirmOrderModelAsync(cart);

            var pickUpPointModel = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            // If store pickup is allowed and a pickup point was chosen, the shipping address is
            // cleared so the order is placed as a pickup order.
            if (_shippingSettings.AllowPickupInStore && pickUpPointModel != null)
            {
                //set value indicating that "pick up in store" option has been chosen
                customer.ShippingAddressId = null;
                await _customerService.UpdateCustomerAsync(customer);
            }
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            var processPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = paymentResult.OrderGuid
            };

            // The authorization, capture and subscription fields from the PayPal result are copied
            // and stored in the session before PlaceOrderAsync runs.
            var paymentTransaction = new PayPalPaymentTransaction
            {
                AvsResult = paymentResult.AvsResult,
                AuthorizationTransactionId = paymentResult.AuthorizationTransactionId,
                AuthorizationTransactionCode = paymentResult.AuthorizationTransactionCode,
                AuthorizationTransactionResult = paymentResult.AuthorizationTransactionResult,
                CaptureTransactionId = paymentResult.CaptureTransactionId,
                CaptureTransactionResult = paymentResult.CaptureTransactionResult,
                SubscriptionTransactionId = paymentResult.SubscriptionTransactionId,
                NewPaymentStatus = paymentResult.NewPaymentStatus
            };

            await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalExpressCheckoutDefaults.PaymentTransaction, paymentTransaction);

            // The email PayPal returned is applied to the customer's addresses before the order is
            // placed.
            await UpdateBillingAndShippingAddressEmailsAsync(customer, paymentResult.Email);
            var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);

            // A successful order gets a note with the token that the customer cannot see, and then
            // a redirect that carries the new order id.
            if (placeOrderResult.Success)
            {
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = placeOrderResult.PlacedOrder.Id,
                    Note = string.Format("#62576", token),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                return RedirectToRoute("#57777", new {orderId = placeOrderResult.PlacedOrder.Id});
            }

            // When placement fails, the localized message and each error are written to a warning
            // log and also added to the page's warnings, each formatted before display.
            var result2 = new ErrorMessageModel
            {
                Warnings = { await _localizationService.GetResourceAsync("#62969") }
            };

            var error2 = new StringBuilder();
            error2.AppendLine(await _localizationService.GetResourceAsync("#62969"));

            foreach (var item in placeOrderResult.Errors)
            {
                error2.AppendLine(string.Format("#60590", item));
                result2.Warnings.Add(string.Format("#61474", item));
            }

            await _logger.WarningAsync(error2.ToString());

            if (_showDebugInfo)
                await LogDebugInfo(error2.ToString());

            return await ErrorMessage(result2);
        }
    }
}

/*
 * Handles the checkout side of the PayPal flow for the current work-context customer.
 * XProcessPaymentAsync replaces invalid emails on the customer's saved addresses and redirects to
 * checkout PaymentInfo with a hash route value. XCallBackAsync decodes a query-string shipping
 * choice, looks up the matching pickup point or shipping option, and stores it as a temporary
 * generic attribute on the customer. ValidatePayPalTotalsAsync recomputes the cart totals and
 * compares them with the amounts PayPal reports. It hands the order-total comparison to
 * CheckPayPalAndNopDiscountAmts and returns localized error messages, where an empty list means
 * the totals agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Shipping;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

/// <summary>
/// PayPalExpressCheckoutPayment payment controller
/// </summary>
public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
	/// <summary>
	/// This method runs whenever the user redirects to PayPals site
	/// </summary>
	public async Task<IActionResult> XProcessPaymentAsync()
        {
            Customer customer = await _workContext.GetCurrentCustomerAsync();

            try
            {
                // Passes the customer's own account email as the replacement for invalid address
                // emails.
                await UpdateAddressEmailsAsync(customer, customer.Email);
            }
            catch (Exception ex)
            {
                // Failures are swallowed and logged only when debug information is enabled, so the
                // redirect below always happens.
                if (_showDebugInformation)
                {
                    await LogCatchAllAsync("PayPalExpressCheckoutPayment setting email from session", ex);
                }
            }
            // The empty area routes to the root Checkout controller instead of a plugin area, and
            // the hash travels as a route value.
            return RedirectToAction("PaymentInfo", "Checkout", new
            {
                area = "",
                hash = new PayPalExpressCheckoutHash().CreateHash()
            });
        }

	/// <summary>
	/// This method replaces invalid emails on the billing and shipping addresses of the customer
	/// </summary>
	/// <param name="customer"></param>
	/// <param name="email"></param>
	protected async Task UpdateAddressEmailsAsync(Customer customer, string email)
        {
                // A missing BillingAddressId becomes 0, and the null check below skips the update
                // when no address comes back.
                var customerBillingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
                if (_showDebugInformation)
                {
                    await LogCustomerDetailsAsync($"orginal billing address {customerBillingAddress?.Id} {customerBillingAddress?.Email}");
                }

                // Only an invalid email is replaced, so a valid one is never overwritten; the new
                // value is stored as given.
                if (customerBillingAddress != null && !CommonHelper.IsValidEmail(customerBillingAddress.Email))
                {
                    if (_showDebugInformation)
                    {
                        await LogCustomerDetailsAsync($"orginal email;{customerBillingAddress.Email} was invalid trying to set to {email}");
                    }
                    customerBillingAddress.Email = email;
                    await _addressService.UpdateAddressAsync(customerBillingAddress);
                }

                // The shipping address gets the same lookup-and-replace treatment as the billing
                // address.
                var customerShippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);
                if (_showDebugInformation)
                {
                    await LogCustomerDetailsAsync($"orginal shipping address {customerShippingAddress?.Id} {customerShippingAddress?.Email}");
                }
                if (customerShippingAddress != null && !CommonHelper.IsValidEmail(customerShippingAddress.Email))
                {
                    if (_showDebugInformation)
                    {
                        await LogCustomerDetailsAsync($"orginal email;{customerShippingAddress.Email} was invalid trying to set to {email}");
                    }
                    customerShippingAddress.Email = email;
                    await _addressService.UpdateAddressAsync(customerShippingAddress);
                }
        }

        /// <summary>
        /// this method runs when the call back from paypal happens
        /// </summary>
        /// <param name="shippingoption"></param>
        /// <param name="cart"></param>
        [HttpPost]
        public async Task<bool> XCallBackAsync(string shippingoption, IList<ShoppingCartItem> cart)
        {
            // The option string is decoded as a query string. For example,
            // "storepickup&id=P1&countryId=3&cityName=Oslo" gives param["id"] = "P1" and
            // param["countryId"] = "3".
            var param = HttpUtility.ParseQueryString(shippingoption);

            // The branch is chosen by a prefix check on the raw string, not by a decoded key.
            if (shippingoption.StartsWith("storepickup"))
            {
                var store = await _storeContext.GetCurrentStoreAsync();
                // Falls back to store ID 0 when there is no current store.
                var storeId = store != null ? store.Id : 0; // pickup in store
                var points = await _shippingService.GetPickupPointsAsync(cart, null, await _workContext.GetCurrentCustomerAsync(), "", storeId);
                // Takes the first pickup point whose Id equals the decoded id; if none matches,
                // nothing is saved.
                var pickuppoint = points.PickupPoints.Where(pp => pp.Id == param["id"]).FirstOrDefault();
                if (pickuppoint != null)
                {
                    // A non-numeric countryId or stateProvince becomes null rather than throwing.
                    var orderTotalsRequest = new GetShippingOptionRequest
                    {
                        Customer = await _workContext.GetCurrentCustomerAsync(),
                        ShippingAddress = new Address
                        {
                            CountryId = int.TryParse(param["countryId"], out var countryId) ? countryId : default(int?),
                            StateProvinceId = int.TryParse(param["stateProvince"], out var stateProvinceId) ? stateProvinceId : default(int?),
                            City = param["cityName"],
                            Address1 = param["street"],
                            ZipPostalCode = param["postalCode"]
                        },
                        StoreId = (await _storeContext.GetCurrentStoreAsync()).Id
                    };

                    // The returned options are only checked to confirm that at least one exists
                    // for this address. The saved option is built from the pickup point's name,
                    // fee, description and provider.
                    var orderTotalsResponse = await _shippingService.GetShippingOptionsAsync(cart, orderTotalsRequest.ShippingAddress, orderTotalsRequest.Customer, "", storeId);
                    if (orderTotalsResponse?.ShippingOptions?.Count > 0)
                    {
                        // store the currently selected shipping option temporarily
                        await _genericAttributeService.SaveAttributeAsync<ShippingOption>(await _workContext.GetCurrentCustomerAsync(), PayPalExpressCheckoutDefaults.TempShippingOptionAttribute, new ShippingOption { Name = pickuppoint.Name, Rate = pickuppoint.PickupFee, Description = pickuppoint.Description, ShippingRateComputationMethodSystemName = pickuppoint.ProviderSystemName, IsPickupInStore = true });
                    }
                }
                // Every path returns false, so callers learn nothing from the result; the only
                // effect is the saved attribute.
                return false;
            }
            else if (param["id"] is not null)
            {
                var customer = await _workContext.GetCurrentCustomerAsync();
                // Uses the customer's saved shipping address and saves the first option whose Name
                // contains the id. If no name matches, null is saved.
                var orderTotalsResponse = await _shippingService.GetShippingOptionsAsync(cart, await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0), customer, "", (await _storeContext.GetCurrentStoreAsync()).Id);

                // store the currently selected shipping option temporarily
                await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, PayPalExpressCheckoutDefaults.TempShippingOptionAttribute, orderTotalsResponse.ShippingOptions.FirstOrDefault(so => so.Name.Contains(param["id"])), (await _storeContext.GetCurrentStoreAsync()).Id);
                return false;
            }

            return false;
        }

	/// <summary>
	/// This method is used to get the current customer
	/// </summary>
	protected async Task<Customer> GetCustomerAsync()
    {
        // Returns the work-context customer unchanged.
        var customer = await _workContext.GetCurrentCustomerAsync();
        return customer;
    }

	/// <summary>
	/// This method compares the totals sent from paypal with the totals of the shopping cart
	/// </summary>
	/// <param name="shoppingCart"></param>
	/// <param name="paypalsubTotal"></param>
	/// <param name="paypalorderTotal"></param>
	protected async Task<IList<string>> ValidatePayPalTotalsAsync(IList<ShoppingCartItem> shoppingCart, decimal paypalsubTotal, decimal paypalorderTotal)
    {
        (decimal subtotal, decimal? orderTotal) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(shoppingCart);

        List<string> errorMessages = new List<string>();

        // The subtotal may differ by up to 0.01. For example, 10.00 against 10.01 passes, but
        // 10.00 against 10.02 adds an error.
        if (Math.Abs(paypalsubTotal - subtotal) > 0.01M)
            errorMessages.Add(string.Format(await _locService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PayPalCalculatedAmountOff"), paypalsubTotal, subtotal));

        else if (!orderTotal.HasValue)
            errorMessages.Add(await _locService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PayPalOrderTotalIsNull"));
        else
        {
            // The order total has no tolerance; CheckPayPalAndNopDiscountAmts returns null only on
            // an exact match.
            string discountAmount = await CheckPayPalAndNopDiscountAmts(orderTotal.Value, paypalorderTotal);

            if (!string.IsNullOrWhiteSpace(discountAmount))
            {
                // A mismatch adds two messages: the formatted comparison, then the same resource
                // text unformatted.
                errorMessages.Add(discountAmount);
                errorMessages.Add(await _locService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PayPalCalculatedAmountOff"));
            }
        }
        return errorMessages;
    }

	/// <summary>
	/// This method processes any currency issues sent from paypals callback shipping test
	/// </summary>
	/// <param name="nopcommerceAmount"></param>
	/// <param name="paypalTotal"></param>
	protected async Task<string> CheckPayPalAndNopDiscountAmts(decimal nopcommerceAmount, decimal paypalTotal)
    {
        var paypalCalc = paypalTotal;
        // Decimal equality ignores scale, so 10.0 and 10.00 count as equal.
        if (paypalCalc.Equals(nopcommerceAmount))
            return null;

        // Both directions of mismatch produce the same message, with the PayPal total as the first
        // format argument and the store total as the second.
        if (paypalCalc > nopcommerceAmount)
        {
            return string.Format(await _locService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PayPalCalculatedAmountOff"), paypalTotal, nopcommerceAmount);
        }

        return string.Format(await _locService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PayPalCalculatedAmountOff"), paypalTotal, nopcommerceAmount);
    }
}

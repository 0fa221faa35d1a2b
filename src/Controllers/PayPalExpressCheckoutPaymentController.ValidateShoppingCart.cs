/*
 * Collects every reason a customer's cart cannot go through checkout into one list of messages,
 * instead of stopping at the first problem. The checks run in this order: cart-level warnings,
 * per-item warnings, the minimum subtotal and total checks, the billing address email and country,
 * and then the shipping address. The shipping address is checked only when the cart needs shipping
 * and no store pickup point is in use. An empty returned list means no check found a problem.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Infrastructure;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    /// <summary>
    /// Represents a payment controller
    /// </summary>
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
    /// <summary>
    /// Problems are returned as messages rather than thrown, so the caller decides whether to block
    /// checkout.
    /// </summary>
    private async Task<IList<string>> ValidateShoppingCartAsync(Customer customer, int storeId, IList<ShoppingCartItem> cart)
    {
        var warnings = new List<string>();

        //get shopping cart warnings
        var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);
        // The checkout attributes are read for the given store, so the cart-level check sees what
        // the customer chose in that store.
        warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true));

        //validate each shopping cart item
        foreach (var sci in cart)
        {
            // Each item's product is loaded by id, so this is one lookup per cart item.
            var product = await _productService.GetProductByIdAsync(sci.ProductId);

            warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer,
                sci.ShoppingCartType, product, storeId, sci.AttributesXml,
                sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc,
                sci.Quantity, false, sci.Id, true, true, true, true, true));
        }

        // The working currency is fetched once, so both minimum-amount messages show their limits
        // in the customer's currency rather than the primary store currency.
        var currency = await _workContext.GetWorkingCurrencyAsync();

        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            // For example, with a limit of 50 and a working currency equal to the primary one, 50
            // is formatted with its currency symbol and put into the localized template's
            // placeholder.
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, currency);
            var minOrderSubtotalAmountString = await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false);
            var localizedMinOrderSubtotalAmount = await _localizationService.GetResourceAsync("Checkout.MinOrderSubtotalAmount");
            warnings.Add(string.Format(localizedMinOrderSubtotalAmount, minOrderSubtotalAmountString));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, currency);
            var minOrderTotalAmountString = await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false);
            var localizedMinOrderTotalAmount = await _localizationService.GetResourceAsync("Checkout.MinOrderTotalAmount");
            warnings.Add(string.Format(localizedMinOrderTotalAmount, minOrderTotalAmountString));
        }

        //validate the customer's billing address
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // A missing billing address passes null here and gets the email-required warning, which
        // also keeps the else branch from dereferencing a null address.
        if (!CommonHelper.IsValidEmail(billingAddress?.Email))
        {
            warnings.Add(await _localizationService.GetResourceAsync("Account.AddressInformation.Email.Required"));
        }
        else
        {
            // A missing CountryId becomes 0, and a country that is not found adds no warning; only
            // a found country that disallows billing does.
            var billingCountry = await _countryService.GetCountryByIdAsync(billingAddress.CountryId ?? 0);
            if (billingCountry is not null && !billingCountry.AllowsBilling)
                warnings.Add($"{billingCountry.Name} is not allowed for billing");
        }

        //validate the customer's shipping address
        var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
            NopCustomerDefaults.SelectedPickupPointAttribute, storeId);
        // Store pickup replaces the shipping address only when pickup is enabled and a point is
        // stored; with pickup enabled but no point selected, an address is still required.
        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) && !(_shippingSettings.AllowPickupInStore && pickupPoint is not null))
        {
            var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
            if (shippingAddress is null)
            {
                warnings.Add(await _localizationService.GetResourceAsync("Checkout.ShippingAddress.NotProvided"));
            }
            else
            {
                // Same rule as billing: a missing or unknown country adds no warning.
                var shippingCountry = await _countryService.GetCountryByIdAsync(shippingAddress.CountryId ?? 0);
                if (shippingCountry is not null && !shippingCountry.AllowsShipping)
                    warnings.Add($"{shippingCountry.Name} is not allowed for shipping");
            }
        }

        // Messages keep the order of the checks, and duplicates are not removed.
        return warnings;
    }
    }
}

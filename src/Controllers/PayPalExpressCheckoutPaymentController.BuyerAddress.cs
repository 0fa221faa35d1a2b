/*
 * Turns the address PayPal returns into a stored customer address, reusing an existing one when it
 * matches. It also replaces invalid emails on the customer's current billing and shipping
 * addresses with the PayPal email. Both methods write through the address service and log only
 * when debug output is enabled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        /// <summary>
        /// Returns the first of the customer's existing addresses that IsSameAddressAsync accepts.
        /// A new address is created only if none match, so repeated checkouts with the same PayPal
        /// address reuse one record instead of adding another.
        /// </summary>
        private async Task<Address> EnsureBuyerAddressAsync(Customer customer, PayPalPaymentResult.PayPalAddress paypalAddress)
        {
            var existingAddresses = await _customerService.GetAddressesByCustomerIdAsync(customer.Id);

            foreach (var address in existingAddresses)
            {
                if (await IsSameAddressAsync(address, paypalAddress, false))
                {
                    if (_debugEnabled)
                        await LogAddressAsync("Matched existing address", address);
                    return address;
                }
            }

            var newAddress = new Address
            {
                CreatedOnUtc = DateTime.UtcNow,
                FirstName = paypalAddress.FirstName,
                LastName = paypalAddress.LastName,
                Email = paypalAddress.Email,
                Address1 = paypalAddress.Address1,
                Address2 = paypalAddress.Address2,
                City = paypalAddress.City,
                CountryId = paypalAddress.CountryId,
                StateProvinceId = paypalAddress.StateProvinceId,
                PhoneNumber = paypalAddress.PhoneNumber,
                ZipPostalCode = paypalAddress.ZipPostalCode
            };

            // A zero country or state id means no selection, so it is stored as null rather than
            // as an id.
            if (newAddress.CountryId == 0) newAddress.CountryId = null;
            if (newAddress.StateProvinceId == 0) newAddress.StateProvinceId = null;

            // When PayPal sends no phone, the customer's own phone is used first. Otherwise the
            // phone comes from the newest existing address (highest Id) that has one. If none has
            // a phone, the field stays null.
            if (string.IsNullOrWhiteSpace(newAddress.PhoneNumber))
            {
                // Prefer customer's phone, otherwise last known address phone
                newAddress.PhoneNumber = !string.IsNullOrWhiteSpace(customer.Phone)
                    ? customer.Phone
                    : existingAddresses
                        .OrderByDescending(a => a.Id)
                        .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.PhoneNumber))
                        ?.PhoneNumber;
            }

            // The address is inserted before it is linked, so it has an identifier when the
            // customer mapping is created.
            await _addressService.InsertAddressAsync(newAddress);
            await _customerService.InsertCustomerAddressAsync(customer, newAddress);

            if (_debugEnabled)
                await LogAddressAsync("Created new address", newAddress);

            return newAddress;
        }

        /// <summary>
        /// Only emails that CommonHelper.IsValidEmail rejects are replaced. A valid email already
        /// on the address is kept even if it differs from the PayPal email.
        /// </summary>
        private async Task UpdateBillingAndShippingAddressEmailsAsync(Customer customer, string email)
        {
            // A customer without a billing address id is looked up with 0, and the null check
            // below then skips the billing side.
            var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
            if (_debugEnabled)
                await LogInfoAsync($"SaveBillingAddressAndContinue: Updated address email {billingAddress?.Id}, {billingAddress?.Email}");
            if (billingAddress != null && !CommonHelper.IsValidEmail(billingAddress.Email))
            {
                if (_debugEnabled)
                    await LogInfoAsync($"SaveBillingAddressAndContinue: Updating Invalid Billing Address: {billingAddress.Email} to {email}");
                billingAddress.Email = email;
                await _addressService.UpdateAddressAsync(billingAddress);
            }

            // The shipping address is fetched only after the billing update. If billing and
            // shipping are the same record, its email is already valid here and no second update
            // happens.
            var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);
            if (_debugEnabled)
                await LogInfoAsync($"SaveBillingAddressAndContinue: updated Shipping Address {shippingAddress?.Id} {shippingAddress?.Email}");
            if (shippingAddress != null && !CommonHelper.IsValidEmail(shippingAddress.Email))
            {
                if (_debugEnabled)
                    await LogInfoAsync($"UpdatedShippingAddress...SaveShippingAddressAndContinue: Updating Invalid Shipping Address: {shippingAddress.Email} to {email}");
                shippingAddress.Email = email;
                await _addressService.UpdateAddressAsync(shippingAddress);
            }
        }
    }
}

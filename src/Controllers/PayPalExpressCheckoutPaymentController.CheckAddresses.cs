/*
 * Holds two address and shipping helpers. One picks a usable shipping rate computation method name
 * from the plugins active for the current customer and store. The other compares a stored address
 * with a PayPal address field by field, stopping at the first difference. That difference, with
 * both values, is written through LogAsync, which produces output only when debug information is
 * shown.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Nop.Core.Domain.Common;
using Nop.Web.Framework.Controllers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        /// <summary>
        /// Returns the given name if an active plugin has that system name. Otherwise it falls back
        /// to Shipping.FixedByWeightByTotal when that plugin is active, and failing that returns
        /// the given name unchanged. Blank input is returned as is, without loading any plugins.
        /// </summary>
        private async Task<string> GetShippingRateComputationMethodSystemNameAsync(string shippingRateComputationMethodSystemName)
        {
            if (string.IsNullOrWhiteSpace(shippingRateComputationMethodSystemName))
                return shippingRateComputationMethodSystemName;


            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var list = await _shippingPluginManager.LoadActivePluginsAsync(customer, store.Id);
            if (list.Count(p => p.PluginDescriptor.SystemName.Equals(shippingRateComputationMethodSystemName)) > 0) return shippingRateComputationMethodSystemName;
            if (list.Count(p => p.PluginDescriptor.SystemName.Equals("Shipping.FixedByWeightByTotal")) > 0)
                return "Shipping.FixedByWeightByTotal";
            return shippingRateComputationMethodSystemName;
        }
        /// <summary>
        /// Returns false when either address is null. String fields are compared with
        /// string.Equals, which is case-sensitive and treats two nulls as equal. So "Main St" and
        /// "main st" do not match, while two missing Address2 values do.
        /// </summary>
        private async Task<bool> CheckAddresses(Address address1, PayPalPaymentResult.PayPalAddress paypaAddress, bool checkEmail = true)
        {
            if (address1 == null || paypaAddress == null)
            {
                await LogAsync("Address not found");
                return false;
            }
            if (!string.Equals(address1.FirstName, paypaAddress.FirstName))
            {
                await LogAsync($"FirstName: paypal={paypaAddress.FirstName} != {address1.FirstName}");
                return false;
            }
            if (!string.Equals(address1.LastName, paypaAddress.LastName))
            {
                await LogAsync($"LastName: paypal={paypaAddress.LastName} != {address1.LastName}");
                return false;
            }
            // Email is compared only when checkEmail is true. Passing false lets an address match
            // a PayPal payer whose email differs.
            if (checkEmail && !string.Equals(address1.Email, paypaAddress.Email))
            {
                await LogAsync($"Email: paypal={paypaAddress.Email} != {address1.Email}");
                return false;
            }
            if (!string.Equals(address1.PhoneNumber, paypaAddress.PhoneNumber))
            {
                await LogAsync($"PhoneNumber: paypal={paypaAddress.PhoneNumber} != {address1.PhoneNumber}");
                return false;
            }
            if (!string.Equals(address1.Address1, paypaAddress.Address1))
            {
                await LogAsync($"Address1: paypal={paypaAddress.Address1} != {address1.Address1}");
                return false;
            }
            if (!string.Equals(address1.Address2, paypaAddress.Address2))
            {
                await LogAsync($"Address2: paypal={paypaAddress.Address2} != {address1.Address2}");
                return false;
            }
            if (!string.Equals(address1.City, paypaAddress.City))
            {
                await LogAsync($"City: paypal={paypaAddress.City} != {address1.City}");
                return false;
            }
            if (!string.Equals(address1.ZipPostalCode, paypaAddress.ZipPostalCode))
            {
                await LogAsync($"ZipPostalCode: paypal={paypaAddress.ZipPostalCode} != {address1.ZipPostalCode}");
                return false;
            }
            // Country and state ids are compared as values, so both sides must hold the identical
            // id for the addresses to match.
            if (address1.CountryId != paypaAddress.CountryId)
            {
                await LogAsync($"CountryId: paypal={paypaAddress.CountryId}!={address1.CountryId}");
                return false;
            }
            if (address1.StateProvinceId != paypaAddress.StateProvinceId)
            {
                await LogAsync($"StateProvinceId: paypal={paypaAddress.StateProvinceId}!={address1.StateProvinceId}");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Messages are dropped unless debug information is enabled and _logger is set.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (_showDebugInformation && _logger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }
    }
}

/*
 * Syncs the addresses PayPal returns onto the current customer and authenticates incoming PayPal
 * webhook notifications. SyncPayPalAddressAsync resolves shipping and billing addresses through a
 * chain of fallbacks, then saves names and default address IDs with one customer update.
 * WebhookHandler runs a fixed sequence of cheap local checks (signature headers, configured
 * webhook ID, parseable JSON) before it calls PaypalHelper to verify the signature remotely. Each
 * outcome maps to a status code: 400 for rejected input, 503 when verification itself throws, and
 * 200 only for a verified notification.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Components;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using System.Net.Http.Headers;
using Nop.Services.Media;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        /// <summary>
        /// Billing falls back in order: PayPal billing address, then the resolved shipping address,
        /// then the customer's existing billing address if its email is valid, then an address
        /// built from the payer-level fields if PayPal sent an email. If all of these fail, billing
        /// stays null.
        /// </summary>
        private async Task SyncPayPalAddressAsync(Customer customer, PayPalPaymentResult payPalPaymentResult)
        {
            Address shippingAddress = payPalPaymentResult.ShippingAddress == null ? null
                : await FindOrCreateAddressAsync(customer, payPalPaymentResult.ShippingAddress);

            Address billingAddress = payPalPaymentResult.BillingAddress == null ? null
                : await FindOrCreateAddressAsync(customer, payPalPaymentResult.BillingAddress);

            // With no billing address from PayPal, the shipping address serves as both.
            if (billingAddress == null)
                billingAddress = shippingAddress;

            if (billingAddress == null)
            {
                var customerBillingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);

                // An existing billing address is reused only when its email passes IsValidEmail,
                // so an address with a bad or empty email gets replaced by the payer details
                // below.
                if (customerBillingAddress != null && CommonHelper.IsValidEmail(customerBillingAddress.Email))
                {
                    billingAddress = customerBillingAddress;
                }
                else if (!string.IsNullOrWhiteSpace(payPalPaymentResult.Email))
                {
                    // The country ID is null when the code is blank or no country matches it,
                    // because ?.Id yields null for a missing country.
                    var countryId = string.IsNullOrWhiteSpace(payPalPaymentResult.CountryCode)
                        ? null
                        : (await _countryService.GetCountryByTwoLetterIsoCodeAsync(payPalPaymentResult.CountryCode))?.Id;

                    billingAddress = await FindOrCreateAddressAsync(customer, new PayPalPaymentResult.PayPalAddress
                    {
                        FirstName = payPalPaymentResult.FirstName,
                        LastName = payPalPaymentResult.LastName,
                        Email = payPalPaymentResult.Email,
                        PhoneNumber = payPalPaymentResult.PhoneNumber,
                        CountryId = countryId
                    });
                }
            }

            // Only guest customers take PayPal's names, and blank values never overwrite a name
            // that is already stored.
            if (await _customerService.IsGuestAsync(customer))
            {
                if (!string.IsNullOrEmpty(payPalPaymentResult.FirstName))
                    customer.FirstName = payPalPaymentResult.FirstName;
                if (!string.IsNullOrEmpty(payPalPaymentResult.LastName))
                    customer.LastName = payPalPaymentResult.LastName;
            }

            // A null address leaves the customer's existing ID unchanged rather than clearing it.
            if (shippingAddress != null)
                customer.ShippingAddressId = shippingAddress.Id;
            if (billingAddress != null)
                customer.BillingAddressId = billingAddress.Id;

            // A single update saves both the name changes and the address IDs set above.
            await _customerService.UpdateCustomerAsync(customer);                        
        }

        public async Task<IActionResult> WebhookHandler(string requestBody = null)
        {
            // Callers may pass the body directly; otherwise the raw request stream is read in
            // full, since signature verification needs the exact bytes that were sent.
            requestBody ??= await new System.IO.StreamReader(Request.Body).ReadToEndAsync();
            var transmissionId = Request.Headers[PaypalHelper.HeaderTransmissionId].ToString();
            var transmissionTime = Request.Headers[PaypalHelper.HeaderTransmissionTime].ToString();
            var certUrl = Request.Headers[PaypalHelper.HeaderCertUrl].ToString();
            var authAlgo = Request.Headers[PaypalHelper.HeaderAuthAlgo].ToString();
            var transmissionSig = Request.Headers[PaypalHelper.HeaderTransmissionSig].ToString();

            // All five transmission headers are required for signature verification, so a request
            // missing any of them is rejected before PayPal is contacted.
            if (string.IsNullOrEmpty(transmissionId) ||
                string.IsNullOrEmpty(transmissionTime) ||
                string.IsNullOrEmpty(certUrl) ||
                string.IsNullOrEmpty(authAlgo) ||
                string.IsNullOrEmpty(transmissionSig))
            {
                await LogErrorAsync("webhook received from unknown source");
                return BadRequest();
            }

            // Verification is bound to the configured webhook ID; without one, no request can be
            // verified.
            if (string.IsNullOrEmpty(_paypalPaymentSetting.WebhookId))
            {
                await _logger.ErrorAsync("webhook id is null");
                return BadRequest();
            }

            try
            {
                // The parsed object is discarded, so this only rejects malformed JSON early with a
                // 400 instead of spending a remote verification call on it.
                JObject.Parse(requestBody);
            }
            catch (JsonException)
            {
                await LogErrorAsync("webhook request body invalid");
                return BadRequest();
            }

            bool isVerified;
            try
            {
                var (client, token) = await PaypalHelper.CreateHttpClientAsync(_paypalPaymentSetting);
                // Disposes the HTTP client when the try block ends, whether verification succeeds
                // or throws.
                using var cert = client;
                isVerified = await PaypalHelper.VerifyWebhookSignatureAsync(
                    client, token,
                    transmissionId,
                    transmissionTime,
                    certUrl,
                    authAlgo,
                    transmissionSig,
                    _paypalPaymentSetting.WebhookId,
                    requestBody);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("error verifying webhook signature: " + ex.Message, ex);
                // A failure to obtain a token or reach the verification endpoint returns 503,
                // which keeps it distinct from a signature that was checked and rejected (400).
                return StatusCode(503);
            }

            if (!isVerified)
            {
                // The cert URL from the request is logged so that a rejected sender can be
                // identified.
                await _logger.WarningAsync("webhook signature verification failed for " + certUrl);
                return BadRequest();
            }

            // Reached only after the headers, webhook ID, JSON body and signature have all passed.
            return Ok();
        }
    }
}

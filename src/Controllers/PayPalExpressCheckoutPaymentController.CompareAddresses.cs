/*
 * Provides the checks the PayPal Express Checkout controller uses to decide whether data returned
 * by PayPal matches what is stored for a customer. ComparePayPalIdAsync tests a PayPal id against
 * one saved per customer and store as a generic attribute. CompareAddressesAsync walks a stored
 * address and a PayPal address field by field. Every failed check goes through LogMessageAsync,
 * which writes only when logging is on and a log service exists, so the results are the same
 * whether or not anything is logged.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    #region Utilites

    /// <summary>
    /// Compare PayPal id with saved id for customer
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="paypalId">PayPal id</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>True if id is equals</returns>
    protected async Task<bool> ComparePayPalIdAsync(Customer customer, string paypalId, int storeId)
    {
        // The stored id is read for the given storeId, so an id saved under one store is not found
        // when checking from another.
        var customerPayPalId = await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalExpressCheckoutDefaults.CreatedPayPalIdAttribute, storeId);

        // An unset or empty stored id yields false even when paypalId is also empty; otherwise the
        // match is ordinal and case-sensitive, so "ABC" against "abc" is false.
        return !string.IsNullOrEmpty(customerPayPalId) && customerPayPalId.Equals(paypalId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Compare addresses
    /// </summary>
    /// <param name="address1">Address from database</param>
    /// <param name="paypaAddress">Address from PayPal</param>
    /// <param name="checkEmail">Indicates whether should compare email address</param>
    /// <returns>True if addresses are equals</returns>
    protected async Task<bool> CompareAddressesAsync(Address address1, PayPalPaymentResult.PayPalAddress paypaAddress, bool checkEmail = false)
    {
        // If either argument is null, every field check is skipped and control falls through to
        // the null-object log below.
        if (address1 is not null && paypaAddress is not null)
        {
            // Fields are checked in a fixed order, and the first mismatch logs and returns false,
            // so later fields are never examined once one differs.
            if (!AreEqual(address1.FirstName, paypaAddress.FirstName))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.FirstName",
                    address1.FirstName,
                    paypaAddress.FirstName));
                return false;
            }
            if (!AreEqual(address1.LastName, paypaAddress.LastName))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.LastName",
                    address1.LastName,
                    paypaAddress.LastName));
                return false;
            }
            // Email is compared only on request; with checkEmail false, differing emails still
            // pass.
            if (checkEmail && !AreEqual(address1.Email, paypaAddress.Email))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.Email",
                    address1.Email,
                    paypaAddress.Email));
                return false;
            }
            // A blank PayPal phone skips this check, so a stored phone with no PayPal phone still
            // matches; only a phone PayPal actually sent must agree.
            if (!string.IsNullOrWhiteSpace(paypaAddress.PhoneNumber) && !AreEqual(address1.PhoneNumber, paypaAddress.PhoneNumber))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.PhoneNumber",
                    address1.PhoneNumber,
                    paypaAddress.PhoneNumber));
                return false;
            }
            if (!AreEqual(address1.Address1, paypaAddress.Address1))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.Address1",
                    address1.Address1,
                    paypaAddress.Address1));
                return false;
            }
            if (!AreEqual(address1.Address2, paypaAddress.Address2))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.Address2",
                    address1.Address2,
                    paypaAddress.Address2));
                return false;
            }
            if (!AreEqual(address1.City, paypaAddress.City))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.City",
                    address1.City,
                    paypaAddress.City));
                return false;
            }
            if (!AreEqual(address1.ZipPostalCode, paypaAddress.ZipPostalCode))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.ZipPostalCode",
                    address1.ZipPostalCode,
                    paypaAddress.ZipPostalCode));
                return false;
            }
            // Null ids become 0 before comparing, so null on one side and 0 on the other count as
            // equal, while 0 against 5 fails.
            if (!Equals(address1.CountryId ?? 0, paypaAddress.CountryId ?? 0))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.CountryId",
                    address1.CountryId,
                    paypaAddress.CountryId));
                return false;
            }
            // Same null-to-0 rule as the country check, so a PayPal address with no state matches
            // a stored null or 0 state.
            if (!Equals(address1.StateProvinceId ?? 0, paypaAddress.StateProvinceId ?? 0))
            {
                await LogMessageAsync(string.Format(
                    "Plugins.Payments.PayPalExpressCheckout.LogMessage.StateProvinceId",
                    address1.StateProvinceId,
                    paypaAddress.StateProvinceId));
                return false;
            }

            // Reached only when every applicable field agreed.
            return true;
        }

        await LogMessageAsync("Plugins.Payments.PayPalExpressCheckout.LogMessage.NullObject");
        return false;
    }

    /// <summary>
    /// Log message
    /// </summary>
    /// <param name="message">Log message</param>
    protected async Task LogMessageAsync(string message)
    {
        // Both conditions must hold, otherwise the message is dropped silently and callers cannot
        // tell.
        if (_enableLogging && _logService != null)
            await _logService.LogMessageAsync(message);
    }
    #endregion
}

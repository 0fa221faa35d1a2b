/*
 * Private helpers of the PayPal service that translate between PayPal data and nopCommerce data.
 * FillAddressAsync copies the non-blank PayPal address fields into a result address and resolves
 * the country by its two-letter ISO code and the state by abbreviation, then by name.
 * GetCountryCodeAsync returns the country code of a given address, or else of the shipping origin
 * address. PrepareRefundAmountAsync converts a refund into the capture's currency and returns
 * either money or a localized error. GetErrorMessagesAsync turns a PayPal API exception into
 * localized messages.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    /// <summary>
    /// Represents service for Paypal integration
    /// </summary>
    public partial class PayPalService : IPayPalService
    {
        #region Utilities

        /// <summary>
        /// Copies a PayPal address into the payment result address
        /// </summary>
        private async Task FillAddressAsync(PayPalAddressPortable addr, PayPalPaymentResult.PayPalAddress address)
        {
            // Only non-blank fields are written, so values already on the target address survive
            // when PayPal leaves a field empty.
            if (!string.IsNullOrWhiteSpace(addr.AddressLine1))
                address.Address1 = addr.AddressLine1;

            if (!string.IsNullOrWhiteSpace(addr.AddressLine2))
                address.Address2 = addr.AddressLine2;

            if (!string.IsNullOrWhiteSpace(addr.AdminArea2))
                address.City = addr.AdminArea2;

            if (!string.IsNullOrWhiteSpace(addr.PostalCode))
                address.ZipPostalCode = addr.PostalCode;

            // Resolution stops early at each missing piece. Without a known country no CountryId
            // is set, and the state lookup needs that country's id.
            if (string.IsNullOrWhiteSpace(addr.CountryCode))
                return;

            var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(addr.CountryCode);
            if (country == null)
                return;

            address.CountryId = country.Id;

            if (string.IsNullOrWhiteSpace(addr.AdminArea1))
                return;

            var states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id, 0, false);
            // AdminArea1 is matched case-insensitively, first against state abbreviations and then
            // against full names, so an abbreviation match wins over a name match.
            var state = states.FirstOrDefault(stateProvince =>
                string.Equals(stateProvince.Abbreviation, addr.AdminArea1, StringComparison.InvariantCultureIgnoreCase));
            if (state == null)
            {
                state = states.FirstOrDefault(stateProvince =>
                    string.Equals(stateProvince.Name, addr.AdminArea1, StringComparison.InvariantCultureIgnoreCase));
            }

            if (state != null)
                address.StateProvinceId = state.Id;
        }

        /// <summary>
        /// Gets the two-letter country code of the address or of the shipping origin address
        /// </summary>
        private async Task<string> GetCountryCodeAsync(Address address)
        {
            if (address != null)
            {
                var country = await _countryService.GetCountryByIdAsync(address.CountryId.GetValueOrDefault());
                if (country != null)
                    return country.TwoLetterIsoCode;
            }

            // The origin address is looked up only when its id is positive. If that lookup fails,
            // or neither address yields a country, the method returns null.
            var originAddress = _shippingSettings.ShippingOriginAddressId > 0
                ? await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId)
                : null;
            if (originAddress == null)
                return null;

            var originCountry = await _countryService.GetCountryByIdAsync(originAddress.CountryId.GetValueOrDefault());
            if (originCountry != null)
                return originCountry.TwoLetterIsoCode;

            return null;
        }

        /// <summary>
        /// Prepares the refund amount in the currency of the capture
        /// </summary>
        private async Task<(PayPalMoney Amount, string Error)> PrepareRefundAmountAsync(PayPalCaptureResponse capture, decimal amountToRefund, Order order)
        {
            // The refund is expressed in the capture's currency, which must be either the primary
            // store currency or the order's customer currency.
            var currencyCode = capture?.Amount?.CurrencyCode;
            var amount = amountToRefund;

            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // A capture without a currency code clears the currency, which forces the error branch
            // below.
            if (string.IsNullOrEmpty(currencyCode))
                currency = null;
            else if (!string.Equals(currencyCode, currency?.CurrencyCode, StringComparison.InvariantCultureIgnoreCase))
            {
                // When the capture used the customer currency, amountToRefund is scaled by the
                // order's CurrencyRate. For example, 10.00 at a rate of 0.9 becomes 9.00.
                if (string.Equals(currencyCode, order.CustomerCurrencyCode, StringComparison.InvariantCultureIgnoreCase))
                {
                    currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
                    amount *= order.CurrencyRate;
                }
                else
                    currency = null;
            }

            // Any other capture currency, or a missing one, returns a localized error. "(none)"
            // stands in for an empty code, and the customer currency is the second format
            // argument.
            if (currency == null)
            {
                var format = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.Refund.CurrencyNotSupported");
                return (null, string.Format(format, string.IsNullOrEmpty(currencyCode) ? "(none)" : currencyCode, order.CustomerCurrencyCode));
            }

            // Rounding follows the store's price-rounding setting and uses the currency chosen
            // above.
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

            // Reaching this line means currencyCode was non-empty, so capture and capture.Amount
            // are non-null here.
            if (_isDebugMode)
                await LogDebugAsync($"Refund for order #{order.Id}. Captured amount: {capture.Amount.Value} {currencyCode}. Amount to refund: {amountToRefund}. Refund amount: {amount} {currencyCode}");

            // The tuple holds either money or an error, never both. The currency code is
            // upper-cased for PayPal.
            return (new PayPalMoney
            {
                Value = PayPalExpressCheckoutDefaults.FormatMoney(amount, currencyCode),
                CurrencyCode = currencyCode.ToUpperInvariant()
            }, null);
        }

        /// <summary>
        /// Gets readable error messages from a PayPal API exception
        /// </summary>
        private async Task<IList<string>> GetErrorMessagesAsync(PayPalApiException exception)
        {
            // Only details that carry an Issue are kept. A null response or a null details list
            // becomes an empty list.
            var errorResponse = exception.ErrorResponse;
            var details = errorResponse?.Details?.Where(detail => !string.IsNullOrEmpty(detail.Issue)).ToList()
                ?? new List<PayPalErrorDetail>();

            // Each detail becomes "description (ISSUE)", using the response message when the
            // description is null and dropping a trailing period. For example, "Card refused."
            // with ISSUE_A and "Bad zip" with ISSUE_B give "Card refused (ISSUE_A); Bad zip
            // (ISSUE_B)". With no details, the exception message is used instead.
            var message = details.Any()
                ? string.Join("; ", details.Select(detail =>
                    string.Concat((detail.Description ?? errorResponse.Message)?.Trim().TrimEnd('.'), " (", detail.Issue, ")")))
                : exception.Message;

            if (!string.IsNullOrEmpty(errorResponse?.DebugId))
                message = string.Concat(message, " Debug ID: ", errorResponse.DebugId);

            // The combined message fills the placeholder of the general error resource and is
            // always the first entry.
            var errors = new List<string>
            {
                string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.Error"), message)
            };

            // An INSTRUMENT_DECLINED issue adds a second, more specific localized message.
            if (details.Any(detail => string.Equals(detail.Issue, "INSTRUMENT_DECLINED", StringComparison.OrdinalIgnoreCase)))
                errors.Add(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.Error.InstrumentDeclined"));

            return errors;
        }

        #endregion
    }
}

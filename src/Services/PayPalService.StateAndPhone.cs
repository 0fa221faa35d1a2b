using System.Text.RegularExpressions;
using Nop.Core.Domain.Common;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

/// <summary>
/// Represents PayPalService
/// </summary>
public partial class PayPalService : IPayPalService
{
    #region Methods

    /// <summary>
    /// Get a state abbreviation or name
    /// </summary>
    /// <param name="address">Address</param>
    /// <returns>Task<string></returns>
    public async Task<string?> GetStateAbbreviationAsync(Address? address)
    {
        if (address?.StateProvinceId is null or 0)
            return null;

        var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
        if (country == null)
            return null;

        var stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);

        return stateProvince != null ? !string.IsNullOrWhiteSpace(stateProvince.Abbreviation) ? stateProvince.Abbreviation : stateProvince.Name : null;
    }

    /// <summary>
    /// Format phone number
    /// </summary>
    /// <param name="phoneNumber">Phone number to format</param>
    /// <returns>Task<string>containing the formatted phone number</returns>
    public async Task<string?> FormatPhoneNumberAsync(string phoneNumber)
    {
        string? output = null;
        if (string.IsNullOrWhiteSpace(phoneNumber))
            return output;

        try
        {
            var reNonDigit = new Regex(@"[^\d]");
            output = reNonDigit.Replace(phoneNumber, "");
        }
        catch (ArgumentException ex)
        {
            await LogMessageAsync($"Error formatting phone number: {ex.Message}");
        }

        return output;
    }

    /// <summary>
    /// Send a log message
    /// </summary>
    /// <param name="message">Message.</param>
    /// <returns>Task</returns>
    private async Task LogMessageAsync(string? message)
    {
        if (_isSaveOrderDetailsLog && _logger is not null)
            await _logger.LogMessageAsync(message);
    }

    #endregion
}

/*
 * Gives extra names to members of PayPalService without adding any behaviour. The logger property
 * and the three debug flags read existing fields: the logger and every flag read the one debug
 * setting that the constructor copies from the plugin settings. Each helper passes its arguments
 * straight to one other method. Several names share one target; for example, seven exception
 * handlers all call HandleApiException. Changing a target therefore changes every name bound to
 * it.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

/// <summary>
/// The other names under which the parts of this class use its services, settings, flags and helpers
/// </summary>
public partial class PayPalService
{
    #region Services and settings

    /// <summary>
    /// Returns the logger instance built in the constructor, so code using either name writes
    /// through the same object.
    /// </summary>
    private ZENDATRALogger _logger => _zendatraLogger;

    #endregion

    #region Debug flags

    /// <summary>
    /// All three flags read _showDebugInfo, so switching debug output on or off switches them
    /// together.
    /// </summary>
    private bool _logMessages => _showDebugInfo;
    private bool _isDebugMode => _showDebugInfo;
    private bool _isSaveOrderDetailsLog => _showDebugInfo;

    #endregion

    #region Helpers

    /// <summary>
    /// These three names differ only in name; each hands the message unchanged to LogMessageAsync.
    /// </summary>
    private Task LogAsync(string message) => LogMessageAsync(message);
    private Task LogActionAsync(string message) => LogMessageAsync(message);
    private Task LogDebugAsync(string message) => LogMessageAsync(message);

    private static bool OptionsMatch(ShippingOption a, ShippingOption b) => ShippingOptionsEqual(a, b);
    private string Sanitize(string value, int max) => Truncate(value, max);
    private string TruncateAddress(string value, int max) => Truncate(value, max);
    /// <summary>
    /// GetOrderDiscount and RoundMoney both forward to ParseMoney, so they give the same result for
    /// the same string.
    /// </summary>
    private static decimal GetOrderDiscount(string value) => ParseMoney(value);
    private static decimal RoundMoney(string value) => ParseMoney(value);
    private static string PeriodToIntervalUnit(RecurringProductCyclePeriod period) => GetBillingPeriod(period);

    /// <summary>
    /// Each of these seven names calls HandleApiException with the same exception and result and
    /// returns its answer unchanged.
    /// </summary>
    private bool Fallback(PayPalApiException ex, PayPalPaymentResult result) => HandleApiException(ex, result);
    private bool SoftErrorHandler(PayPalApiException ex, PayPalPaymentResult result) => HandleApiException(ex, result);
    private bool TryAddInstrumentDeclinedContinue(PayPalApiException ex, PayPalPaymentResult result) => HandleApiException(ex, result);
    private bool TryAddIgnoredResponse(PayPalApiException ex, PayPalPaymentResult result) => HandleApiException(ex, result);
    private bool AddApiErrors(PayPalApiException ex, PayPalPaymentResult result) => HandleApiException(ex, result);
    private bool ParsePayPalApiException(PayPalApiException ex, PayPalPaymentResult result) => HandleApiException(ex, result);
    private bool TryAddModelStateErrors(PayPalApiException ex, PayPalPaymentResult result) => HandleApiException(ex, result);
    private Task<IList<string>> GetPayPalResponseErrorsAsync(PayPalApiException ex) => GetErrorMessagesAsync(ex);

    /// <summary>
    /// The forwarded call takes the arguments in a different order: capture first, the amount
    /// second and the order last.
    /// </summary>
    private Task<(PayPalMoney Amount, string Error)> GetRefundAmountAsync(Order order, decimal amountToRefund, PayPalCaptureResponse capture) =>
        PrepareRefundAmountAsync(capture, amountToRefund, order);

    /// <summary>
    /// Both address names swap the argument order and pass the portable address first and the
    /// result address second.
    /// </summary>
    private Task FillPayPalAddressAsync(PayPalPaymentResult.PayPalAddress address, PayPalAddressPortable addr) => FillAddressAsync(addr, address);
    private Task MapAddressAsync(PayPalPaymentResult.PayPalAddress address, PayPalAddressPortable addr) => FillAddressAsync(addr, address);

    /// <summary>
    /// The country and province names forward the same Address to GetCountryCodeAsync and
    /// GetStateAbbreviationAsync.
    /// </summary>
    private Task<string> GetIso2CodeAsync(Address address) => GetCountryCodeAsync(address);
    private Task<string> GetProvinceCodeAsync(Address address) => GetStateAbbreviationAsync(address);

    #endregion
}

/*
 * Forwards many alternative names to the controller's single services, settings object, debug flag
 * and logging helpers. Each alias is an expression-bodied member, so it reads the underlying field
 * on every access, and any part of the partial class can use any of the names. It also holds small
 * helpers shared by the checkout and webhook actions. These decide whether an approved order can
 * skip the confirm page, copy PayPal payment details into the payment request, turn the webhook
 * handler's result into a pass or failure value, and recognise orders paid through this plugin.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

/// <summary>
/// The other names under which the parts of this controller use its services, settings, flags and helpers
/// </summary>
public partial class PayPalExpressCheckoutPaymentController
{
    #region Services and settings

    /// <summary>
    /// Both names return the same _paypalService instance, so calls through either share its state.
    /// </summary>
    private IPayPalService _paypalHelper => _paypalService;
    private IPayPalService _paymentAmountService => _paypalService;
    private IOrderTotalCalculationPayPalService _orderTotalService => _orderTotalCalculationPayPalService;
    private ILocalizationService _locService => _localizationService;
    private ZENDATRALogger _logService => _zendatraLogger;
    /// <summary>
    /// All three settings names return one settings object, so a value changed through one name is
    /// seen through the others.
    /// </summary>
    private PayPalExpressCheckoutPaymentSettings _settings => _payPalExpressCheckoutPaymentSettings;
    private PayPalExpressCheckoutPaymentSettings _paypalPaymentSetting => _payPalExpressCheckoutPaymentSettings;
    private PayPalExpressCheckoutPaymentSettings _payPalExpressCheckoutSettings => _payPalExpressCheckoutPaymentSettings;

    // limits of the difference between the store and the PayPal totals
    private decimal _maxOrderTotalDifference => PayPalProtectionAmount;
    /// <summary>
    /// The amount names resolve to PayPalProtectionAmount, the fixed limit for how far the store
    /// total may exceed the PayPal total.
    /// </summary>
    private decimal _minimumAmount => PayPalProtectionAmount;
    private decimal _maxOrderTotalRatioPercent => PayPalProtectionPercent;
    /// <summary>
    /// The percentage names resolve to PayPalProtectionPercent, read as a percent above 100; for
    /// example, 105 allows a 5% excess.
    /// </summary>
    private decimal _differencePercentageRange => PayPalProtectionPercent;

    #endregion

    #region Debug flags

    /// <summary>
    /// Every debug name reads _showDebugInformation, so turning on that one flag turns all of them
    /// on.
    /// </summary>
    private bool _isLogEnabled => _showDebugInformation;
    private bool _isLog => _showDebugInformation;
    private bool _debugMode => _showDebugInformation;
    private bool _debugEnabled => _showDebugInformation;
    private bool _debugLog => _showDebugInformation;
    private bool _showDebugInfo => _showDebugInformation;
    private bool _enableLogging => _showDebugInformation;
    private bool _modeDebug => _showDebugInformation;
    /// <summary>
    /// _showShortWarning also follows the debug flag, so the short total-difference warning is
    /// chosen exactly when debug information is on.
    /// </summary>
    private bool _showShortWarning => _showDebugInformation;

    #endregion

    #region Helpers

    // debug log
    private Task SaveToLogAsync(string message) => LogAsync(message);
    /// <summary>
    /// These logging names pass the message unchanged to LogAsync.
    /// </summary>
    private Task WriteToFileAsync(string message) => LogAsync(message);
    private Task LogDebugAsync(string message) => LogAsync(message);
    private Task LogInfoAsync(string message) => LogAsync(message);
    private Task LogDebugInfo(string message) => LogAsync(message);
    private Task LogCustomerDetailsAsync(string message) => LogAsync(message);
    private Task WriteDebugInfoAsync(string message) => LogAsync(message);
    private Task AppendLogInTextFile(string message) => LogAsync(message);
    private Task WriteLogAsync(string message) => LogAsync(message);
    private Task WriteDebugLogAsync(string message) => LogAsync(message);
    /// <summary>
    /// Only the exception's Message is appended; a null exception gives the message followed by ":
    /// " and nothing more.
    /// </summary>
    private Task LogCatchAllAsync(string message, Exception exc) => LogAsync($"{message}: {exc?.Message}");
    /// <summary>
    /// Unlike the names above, this one writes to the platform error log through _logger rather
    /// than through LogAsync.
    /// </summary>
    private Task LogErrorAsync(string message) => _logger.ErrorAsync(message);
    /// <summary>
    /// All three address names go to LogShippingAddressAsync with the same arguments.
    /// </summary>
    private Task LogAddressAsync(string message, Address address) => LogShippingAddressAsync(message, address);
    private Task PrintAddressAsync(string message, Address address) => LogShippingAddressAsync(message, address);
    private Task LogAddress(string message, Address address) => LogShippingAddressAsync(message, address);

    /// <summary>
    /// The storeId and paypalId arguments are swapped to fit the parameter order of
    /// ComparePayPalIdAsync(customer, paypalId, storeId).
    /// </summary>
    private Task<bool> ApprovePayPalTransactionAsync(Customer customer, int storeId, string paypalId) => ComparePayPalIdAsync(customer, paypalId, storeId);
    private Task<PayPalConfirmModel> PreparePayPalConfirmModelAsync(IList<ShoppingCartItem> cart) => PrepareConfirmOrderModelAsync(cart);
    private Task UpdateEmailAddressAsync(Customer customer, string email) => UpdateBillingAndShippingAddressEmailsAsync(customer, email);
    private Task<Address> FindOrCreateAddressAsync(Customer customer, PayPalPaymentResult.PayPalAddress address) => EnsureBuyerAddressAsync(customer, address);
    private Task<bool> IsSameAddressAsync(Address address, PayPalPaymentResult.PayPalAddress paypalAddress, bool checkEmail) => CompareAddressesAsync(address, paypalAddress, checkEmail);
    private bool AreEqual(string first, string second) => IsSameValue(first, second);

    /// <summary>
    /// Both failure names reorder their arguments into CancelRefundedOrderAsync(payment, orderGuid,
    /// errors, exc, customer, storeId); exc defaults to null.
    /// </summary>
    private Task<IActionResult> HandleFailedPaymentAsync(int storeId, Customer customer, PayPalPaymentResult payment, Guid orderGuid, IEnumerable<string> errors, Exception exc = null) =>
        CancelRefundedOrderAsync(payment, orderGuid, errors, exc, customer, storeId);
    private Task<IActionResult> SubscriptionErrorAsync(int storeId, Customer customer, PayPalPaymentResult payment, Guid orderGuid, IEnumerable<string> errors, Exception exc = null) =>
        CancelRefundedOrderAsync(payment, orderGuid, errors, exc, customer, storeId);

    #endregion

    #region Confirm, payment details and webhook helpers

    /// <summary>
    /// Gets why the approved order cannot be placed without showing the confirm page (null when it can)
    /// </summary>
    private string HandleConfirmPayPalOrder(PayPalConfirmModel model, bool termsAccepted)
    {
        // The checks run in a fixed order, and the first reason found wins: minimum-total warning,
        // then cart warnings, then unaccepted terms.
        if (!string.IsNullOrEmpty(model.MinOrderTotalWarning))
            return model.MinOrderTotalWarning;

        // Warnings are joined with "; ", so the warnings "A" and "B" give "A; B".
        if (model.Warnings.Any())
            return string.Join("; ", model.Warnings);

        // The property name is returned as a marker value, not as text for the customer.
        if (model.TermsOfServiceOnOrderConfirmPage && !termsAccepted)
            return nameof(model.TermsOfServiceOnOrderConfirmPage);

        return null;
    }

    /// <summary>
    /// Adds the AVS, CVV2, paid-with and payer account details of the payment to the order's custom values
    /// </summary>
    private Task AddPaymentDetailsAsync(ProcessPaymentRequest processPaymentRequest, PayPalPaymentResult payment)
    {
        // Entries overwrite earlier values under the same key, including values already in
        // CustomValues.
        foreach (var (name, value) in PaymentDetailsHelper.GetPaymentDetails(payment))
            processPaymentRequest.CustomValues[name] = value;

        // The copy runs synchronously, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the signature of a webhook event (WebhookHandler); null when the event is PayPal's
    /// </summary>
    private async Task<IActionResult> ValidateWebhookAsync(string requestBody)
    {
        // Only an OkResult counts as a pass. Any other result, even another success type, is
        // handed back for the caller to return.
        var result = await WebhookHandler(requestBody);

        return result is OkResult ? null : result;
    }

    /// <summary>
    /// The match is an ordinary case-sensitive string comparison with PluginLog.SystemName.
    /// </summary>
    private static bool IsPayPalOrder(Order order) => order.PaymentMethodSystemName == PluginLog.SystemName;

    #endregion
}

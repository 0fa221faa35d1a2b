/*
 * Connects the nopCommerce payment pipeline to PayPal for an express-checkout button, and
 * registers the plugin as both a payment method and a widget. At order placement,
 * ProcessPaymentAsync and the one-time branch of ProcessRecurringPaymentAsync expect an earlier
 * step to have stored a PayPalPaymentResult in the HTTP session. They read and remove that entry
 * and copy its transaction IDs and status onto the order's result. Later admin actions use the
 * authorization ID saved on the order: CaptureAsync and VoidAsync call the PayPal v2 authorization
 * endpoints through PaypalHelper, while refunds and subscriptions are delegated to IPayPalService.
 * Install and uninstall save or delete the settings and the active-list entries, and debug tracing
 * goes through AppendLog when showDebugInfo was on at construction.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Cms;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// PayPalExpressCheckout payment processor
    /// </summary>
    public partial class PayPalExpressCheckoutPaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
    {
        #region Fields

        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        /// <summary>
        /// Service used here for currency conversion, mapping PayPal status strings to
        /// PaymentStatus, refunds, and creating or cancelling subscriptions.
        /// </summary>
        private readonly Services.IPayPalService _paypalService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IWebHelper _webHelper;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger _logger;
        /// <summary>
        /// Settings instance injected at construction; the fee calculation and the debug flag come
        /// from it, while CaptureAsync and VoidAsync reload settings for the order's own store.
        /// </summary>
        private readonly PayPalExpressCheckoutPaymentSettings _paymentSettings;
        /// <summary>
        /// Copied once from showDebugInfo in the constructor, so a later change to that setting
        /// affects only instances created afterwards; it gates each AppendLog call site and whether
        /// PaypalHelper.PostAsync gets a log callback.
        /// </summary>
        private readonly bool _isDebug;
        /// <summary>
        /// Debug log sink; AppendLog skips it when it is null, so the processor still runs without
        /// it.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// Only stores the injected services; the single derived value is the debug flag read from
        /// the supplied settings.
        /// </summary>
        public PayPalExpressCheckoutPaymentProcessor(
            ILocalizationService localizationService,
            ISettingService settingService,
            Services.IPayPalService paypalService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IWebHelper webHelper,
            IHttpContextAccessor httpContextAccessor,
            ILogger logger,
            PayPalExpressCheckoutPaymentSettings paypalPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _localizationService = localizationService;
            _settingService = settingService;
            _paypalService = paypalService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _webHelper = webHelper;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            _paymentSettings = paypalPaymentSettings;
            _isDebug = _paymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion


        #region Methods
        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Starts as Pending so that the early-return path and the exception path still hand
            // back a defined status alongside the error.
            var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
            // With no HTTP context or session, the null-conditional chain yields null and awaiting
            // it throws, so that case ends in the catch below with the generic message.
            try
            {
                // Retrieve the SessionPaymentResult from session
                var sessionValue = await _httpContextAccessor.HttpContext?.Session?.GetAsync<PayPalPaymentResult>(PayPalExpressCheckoutDefaults.PaymentTransaction);
                // The entry is removed right after reading and before validation, so a stored
                // PayPal result can fill at most one order and a rejected attempt cannot pick it
                // up again.
                await _httpContextAccessor.HttpContext?.Session?.RemoveAsync(PayPalExpressCheckoutDefaults.PaymentTransaction);

                // A missing entry, or one without any authorization, capture or subscription ID,
                // fails the payment: the helper adds the generic error and logs it, and the status
                // stays Pending.
                if (sessionValue == null || !IsPaymentSessionValid(sessionValue))
                {
                    await LogProcessPaymentProblemAsync(result, processPaymentRequest);
                    return result;
                }

                // The order stores these IDs, and CaptureAsync and VoidAsync later read
                // AuthorizationTransactionId back from it; the status is taken as recorded in the
                // session, not recomputed here.
                result.AvsResult = sessionValue.AvsResult;
                result.AuthorizationTransactionId = sessionValue.AuthorizationTransactionId;
                result.AuthorizationTransactionCode = sessionValue.AuthorizationTransactionCode;
                result.AuthorizationTransactionResult = sessionValue.AuthorizationTransactionResult;
                result.CaptureTransactionId = sessionValue.CaptureTransactionId;
                result.CaptureTransactionResult = sessionValue.CaptureTransactionResult;
                result.SubscriptionTransactionId = sessionValue.SubscriptionTransactionId;
                result.NewPaymentStatus = sessionValue.NewPaymentStatus;
            }
            catch (Exception exc)
            {
                // Any failure while reading the session or copying values shows the customer only
                // the generic text; the exception goes to the system log and, in debug mode, to
                // the debug log.
                result.AddError(await GetReturnMessageAsync());
                await _logger.ErrorAsync($"{PayPalExpressCheckoutDefaults.SystemName} - order total {processPaymentRequest.OrderGuid}", exc);
                if (_isDebug) await AppendLog("ProcessPaymentAsync::Exception::" + exc.Message);
            }

            return result;
        }

        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // redirection or POST is completed at the presentation layer
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>true - hide; false - display.</returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            // Never hidden, whatever the cart holds.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>Additional handling fee</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            // The fixed fee and the percentage flag from the injected settings are passed to the
            // core calculation service, which computes the amount for this cart.
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                _paymentSettings.AdditionalFee, _paymentSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            // Success stays true until AddError is called; the catch blocks rely on that to add a
            // fallback message only when nothing more specific was recorded.
            var result = new CapturePaymentResult();
            var order = capturePaymentRequest.Order;
            // Settings are loaded for the order's store, so the PayPal client below is built from
            // that store's credentials rather than the injected settings.
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(order.StoreId);
            try
            {
                if (_isDebug) await AppendLog($"CaptureAsync::Order::{capturePaymentRequest.Order?.Id}::ClientID::{paypalPaymentSettings.ClientId}");

                // PaypalHelper returns a new HttpClient plus the API base URL; the using block
                // disposes the client whether the capture succeeds or throws.
                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(paypalPaymentSettings);
                using (httpClient)
                {
                    // Convert amount to PayPal currency
                    var (convertedAmount, currency) = await _paypalService.ConvertAmountAsync(
                        capturePaymentRequest.Order, capturePaymentRequest.Order.OrderTotal,
                        paypalPaymentSettings.SupportMultiCurrency);

                    // Build capture request for the existing authorized payment
                    var captureRequest = new Core.PayPalCaptureRequest
                    {
                        Amount = new Core.PayPalMoney
                        {
                            Value = PayPalExpressCheckoutDefaults.FormatMoney(convertedAmount, currency?.CurrencyCode),
                            CurrencyCode = currency?.CurrencyCode
                        },
                        FinalCapture = true
                    };
                    // The capture targets the authorization stored on the order; with ID ABC the
                    // request goes to baseUrl/v2/payments/authorizations/ABC/capture, carrying the
                    // order total as converted by the PayPal service, in that service's currency,
                    // with FinalCapture set.
                    var authorizationId = order.AuthorizationTransactionId;
                    // The log callback is passed only in debug mode; otherwise PaypalHelper
                    // receives null.
                    var captureResponse = await PaypalHelper.PostAsync<Core.PayPalCaptureResponse>(
                        httpClient, baseUrl + "/v2/payments/authorizations/" + authorizationId + "/capture", captureRequest,
                        _isDebug ? AppendLog : null);

                    result.CaptureTransactionId = captureResponse.Id;
                    result.CaptureTransactionResult = captureResponse.Status;
                    // The PayPal status string is mapped to a nopCommerce PaymentStatus by the
                    // service instead of being assumed to mean Paid.
                    result.NewPaymentStatus = _paypalService.GetPaymentStatus(captureResponse.Status);
                }
            }
            catch (PayPalApiException ex)
            {
                if (_isDebug) await AppendLog($"CaptureAsync::Order::{capturePaymentRequest.Order?.Id}::PayPalApiException::{ex.Message}");
                // A PayPal error body becomes one "message - name" entry plus one "field - issue"
                // entry per detail; for example, message "Invalid request" and name
                // "INVALID_REQUEST" give "Invalid request - INVALID_REQUEST".
                if (ex.ErrorResponse != null)
                {
                    result.AddError(string.Format("{0} - {1}",
                        ex.ErrorResponse.Message,
                        ex.ErrorResponse.Name));
                    if (ex.ErrorResponse.Details != null)
                    {
                        ex.ErrorResponse.Details.ForEach(x => result.AddError(string.Format("{0} - {1}",
                            x.Field,
                            x.Issue)));
                    }
                }
                // The exception's own message is added only when the error body produced no
                // entries, so the result always fails with at least one error.
                if (result.Success)
                {
                    result.AddError(ex.Message);
                }
            }
            catch (Exception ex)
            {
                if (_isDebug) await AppendLog($"CaptureAsync::Order::{capturePaymentRequest.Order?.Id}::exception::{ex.Message}");
                if (result.Success)
                {
                    // Uses the inner exception's message when there is one, otherwise the
                    // exception's own.
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            // Full and partial refunds are handled entirely by the PayPal service.
            return await _paypalService.RefundAsync(refundPaymentRequest);
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            // No status is set up front; Voided is assigned only after the PayPal call returns
            // without throwing, so a failure returns errors and no new status.
            var result = new VoidPaymentResult();
            var order = voidPaymentRequest.Order;
            // As in CaptureAsync, the client is built from the settings of the order's store.
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(order.StoreId);

            try
            {
                if (_isDebug) await AppendLog($"VoidAsync::Order::{voidPaymentRequest.Order?.Id}::ClientID::{paypalPaymentSettings.ClientId}");

                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(paypalPaymentSettings);
                using (httpClient)
                {
                    var authorizationId = order.AuthorizationTransactionId;
                    // POSTs an empty body to baseUrl/v2/payments/authorizations/{id}/void for the
                    // authorization saved on the order; no response body is read, so success means
                    // only that no exception was thrown.
                    await PaypalHelper.PostEmptyNoResponseAsync(
                        httpClient, baseUrl + "/v2/payments/authorizations/" + authorizationId + "/void");
                    result.NewPaymentStatus = PaymentStatus.Voided;
                }
            }
            catch (PayPalApiException ex)
            {
                if (_isDebug) await AppendLog($"VoidAsync::Order::{voidPaymentRequest.Order?.Id}::PayPalApiException::{ex.Message}");
                // Same error shaping as CaptureAsync: a "message - name" line, then one "field -
                // issue" line per detail, with the exception message as a fallback when neither
                // was added.
                if (ex.ErrorResponse != null)
                {
                    result.AddError(string.Format("{0} - {1}",
                        ex.ErrorResponse.Message,
                        ex.ErrorResponse.Name));
                    if (ex.ErrorResponse.Details != null)
                    {
                        ex.ErrorResponse.Details.ForEach(x => result.AddError(string.Format("{0} - {1}",
                            x.Field,
                            x.Issue)));
                    }
                }
                if (result.Success)
                {
                    result.AddError(ex.Message);
                }
            }
            catch (Exception ex)
            {
                if (_isDebug) await AppendLog($"VoidAsync::Order::{voidPaymentRequest.Order?.Id}::exception::{ex.Message}");
                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // A non-null initial order selects the subscription branch; otherwise the request is
            // handled like a one-time payment that reads the session result.
            if (processPaymentRequest.InitialOrder != null)
            {
                // Subscription recurring payments - create subscription via PayPal API
                var subscriptionRequest = new PayPalPaymentRequest
                {
                    InitialOrderId = processPaymentRequest.InitialOrder.Id,
                    CustomerId = processPaymentRequest.CustomerId,
                    OrderTotal = processPaymentRequest.OrderTotal,
                    StoreId = processPaymentRequest.StoreId,
                    RecurringCycleLength = processPaymentRequest.RecurringCycleLength,
                    RecurringCyclePeriod = processPaymentRequest.RecurringCyclePeriod,
                    RecurringTotalCycles = processPaymentRequest.RecurringTotalCycles,
                    OrderGuid = processPaymentRequest.OrderGuid,
                };

                // The service receives the cycle length, period and total cycles with the order
                // data; only its subscription ID and errors are carried back, and no payment
                // status is assigned in this branch.
                PayPalPaymentResult subscriptionResult = await _paypalService.CreateRecurringPaymentAsync(subscriptionRequest);

                var result = new ProcessPaymentResult();
                result.SubscriptionTransactionId = subscriptionResult.SubscriptionTransactionId;
                // Each service error is copied over, so any error makes the returned result
                // unsuccessful.
                foreach (var err in subscriptionResult.Errors)
                    result.AddError(err);
                return result;
            }

            // One-time payment of recurring orders
            var payResult = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
            // With no HTTP context or session, awaiting the null result throws and the catch below
            // adds the generic message.
            try
            {
                // Retrieve the SessionPaymentResult from session
                var sessionValue = await _httpContextAccessor.HttpContext?.Session?.GetAsync<PayPalPaymentResult>(PayPalExpressCheckoutDefaults.PaymentTransaction);
                // Removed before validation, as in ProcessPaymentAsync, so the stored result is
                // used for at most one order.
                await _httpContextAccessor.HttpContext?.Session?.RemoveAsync(PayPalExpressCheckoutDefaults.PaymentTransaction);

                // Same validity rule as the one-time payment path: at least one non-blank
                // transaction ID.
                if (sessionValue == null || !IsPaymentSessionValid(sessionValue))
                {
                    await LogProcessPaymentProblemAsync(payResult, processPaymentRequest);
                    return payResult;
                }

                // The saved IDs let later capture, void and refund calls find the PayPal
                // transaction through the order.
                payResult.AuthorizationTransactionId = sessionValue.AuthorizationTransactionId;
                payResult.AuthorizationTransactionCode = sessionValue.AuthorizationTransactionCode;
                payResult.AuthorizationTransactionResult = sessionValue.AuthorizationTransactionResult;
                payResult.CaptureTransactionId = sessionValue.CaptureTransactionId;
                payResult.CaptureTransactionResult = sessionValue.CaptureTransactionResult;
                payResult.SubscriptionTransactionId = sessionValue.SubscriptionTransactionId;
                payResult.NewPaymentStatus = sessionValue.NewPaymentStatus;
            }
            catch (Exception exc)
            {
                // Failures give the customer only the generic text; details go to the system log
                // and, in debug mode, the debug log.
                payResult.AddError(await GetReturnMessageAsync());
                await _logger.ErrorAsync($"{PayPalExpressCheckoutDefaults.SystemName} - order total {processPaymentRequest.OrderGuid}", exc);
                if (_isDebug) await AppendLog("ProcessRecurringPaymentAsync::Exception::" + exc.Message);
            }

            return payResult;
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            // Cancellation is delegated wholly to the PayPal service.
            return await _paypalService.CancelRecurringPaymentAsync(cancelPaymentRequest);
        }

        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>Result</returns>
        public Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            // The null check runs first, so a null order throws instead of getting false.
            if (order is null)
                throw new ArgumentNullException(nameof(order));

            //it's not a redirection payment method. So we always return false
            return Task.FromResult(false);
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>List of validating errors</returns>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            // An empty list means every submission passes, since the form is never inspected.
            return Task.FromResult<IList<string>>(new List<string>());
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>Payment info holder</returns>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            // Returns an empty request; the payment details are read from the session in
            // ProcessPaymentAsync, not from the form.
            return Task.FromResult(new ProcessPaymentRequest());
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // The admin route is appended directly to the store location returned by the web
            // helper.
            return $"{_webHelper.GetStoreLocation()}Admin/PayPalExpressCheckoutSettings/Configure";
        }

        /// <summary>
        /// Gets a type of a view component for displaying plugin in public store
        /// </summary>
        /// <returns>View component type</returns>
        public Type GetPublicViewComponent()
        {
            // The same button component serves the public view and every widget zone.
            return typeof(Components.PayPalExpressCheckoutButtonViewComponent);
        }

        /// <summary>
        /// Install the plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            // Set plugin default settings
            var nopProtectionAmount = 75;
            // The protection amount and percent are saved as given into PayPalProtectionAmount and
            // PayPalProtectionPercent.
            var nopProtectionPercent = 115;

            // Installs the plugin's locale resources; the error and description texts are read by
            // resource key at runtime.
            await InstallLocaleResources.InstallAsync();

            // Defaults: sandbox on, TransactMode.Authorize, cart button enabled, product-page
            // button off, gold pill small buttons with taglines, no additional fee and debug
            // output off.
            await _settingService.SaveSettingAsync(new PayPalExpressCheckoutPaymentSettings
            {
                EnableShoppingCart = true,
                EnableProductView = false,
                ButtonColorCart = ButtonColorAdjustment.gold,
                ButtonShapeCart = ButtonShapeAdjustment.pill,
                ButtonSizeCart = ButtonSizeAdjustment.small,
                EnableTaglineCart = true,
                ButtonColorProduct = ButtonColorAdjustment.gold,
                ButtonShapeProduct = ButtonShapeAdjustment.pill,
                ButtonSizeProduct = ButtonSizeAdjustment.small,
                EnableTaglineProduct = true,
                TransactMode = TransactMode.Authorize,
                UseSandbox = true,
                SerialNumber = "",
                AdditionalFee = Decimal.Zero,
                showDebugInfo = false,
                PayPalProtectionAmount = nopProtectionAmount,
                PayPalProtectionPercent = nopProtectionPercent
            });

            var settings = EngineContext.Current.Resolve<PaymentSettings>();
            // Checked before adding, so a reinstall does not put the system name in the list
            // twice; saved only when the list changed.
            if (!settings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                settings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(settings);
            }

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // Widget activation follows the same check-then-save pattern, which lets the button
            // component render without enabling it by hand.
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }

            // The base install runs last, after the settings and active lists are saved.
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            //locales
            await InstallLocaleResources.UnInstallAsync(PayPalExpressCheckoutDefaults.SystemName);
            //settings
            var settings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>();
            // A webhook is deleted only if one was recorded, and before the settings are removed,
            // because both the webhook ID and the settings used to build the client come from
            // them.
            if (!String.IsNullOrEmpty(settings.WebhookId))
            {
                // Any failure is swallowed so the uninstall still completes when the webhook is
                // gone or PayPal cannot be reached.
                try
                {
                    var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(settings);
                    using (httpClient)
                    {
                        await PaypalHelper.DeleteAsync(httpClient, baseUrl + "/v1/notifications/webhooks/" + settings.WebhookId);
                    }
                }
                catch (Exception)
                {
                    // PayPal webhook may not exist, ignore
                }
            }

            // Runs only after the webhook step, since that step still needs these settings.
            await _settingService.DeleteSettingAsync<PayPalExpressCheckoutPaymentSettings>();
            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            // Removed only if present and saved only when the list changed; the widget list below
            // is handled the same way.
            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }

            // The base uninstall runs last, after settings and active lists are cleaned up.
            await base.UninstallAsync();
        }

        /// <summary>
        /// Update the plugin to a new version
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Only the locale resources are refreshed; the version arguments are not used and
            // stored settings are left as they are.
            await InstallLocaleResources.UpdateAsync();
        }
        #endregion

        #region Properties


        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture => true;

        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund => true;

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund => true;

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid => true;

        /// <summary>
        /// Gets a recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.Automatic;


        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin
        /// </summary>
        public bool SkipPaymentInfo => false;

        /// <summary>
        /// Gets a payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            // Text comes from the locale resources installed by InstallAsync, so it can be
            // translated per language.
            return await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaymentMethodDescription");
        }

        #endregion

        #region Widget methods


        /// <summary>
        /// Gets a type of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component type</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            // The widget zone is ignored; every zone gets the same button component.
            return typeof(Components.PayPalExpressCheckoutButtonViewComponent);
        }

        /// <summary>
        /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
        /// </summary>
        public bool HideInWidgetList => true;

        #endregion

        #region Utilities


        /// <summary>
        /// Gets the return message depending on the status code
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetReturnMessageAsync()
        {
            // Falls back to fixed English text when the resource is missing or blank, so the
            // customer never sees an empty error.
            var result = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.Error");
            return String.IsNullOrWhiteSpace(result) ? "Your order could not be processed. Please try again or use a different payment method" : result;
        }

        /// <summary>
        /// Verifies PayPal session exists and is valid
        /// </summary>
        /// <returns>True, verification was sucessful; otherwise, False</returns>
        private static bool IsPaymentSessionValid(PayPalPaymentResult sessionValue)
        {
            // At least one transaction ID must be present for a valid session
            if (sessionValue == null) return false;
            // Valid when any one of the three IDs is non-blank; for example, only
            // CaptureTransactionId = "123" passes, while all three empty or whitespace fails.
            return !String.IsNullOrWhiteSpace(sessionValue.AuthorizationTransactionId)
                || !String.IsNullOrWhiteSpace(sessionValue.CaptureTransactionId)
                || !String.IsNullOrWhiteSpace(sessionValue.SubscriptionTransactionId);
        }

        /// <summary>
        /// Shared failure path of both session-based payment paths: adds the customer-facing
        /// message to the given result, logs the order GUID and customer ID, and writes a debug
        /// marker.
        /// </summary>
        private async Task LogProcessPaymentProblemAsync(ProcessPaymentResult result,
            ProcessPaymentRequest processPaymentRequest)
        {
            result.AddError(await GetReturnMessageAsync());
            await _logger.ErrorAsync($" - paypal order {processPaymentRequest.OrderGuid} for customer {processPaymentRequest.CustomerId}");
            if (_isDebug) await AppendLog("IsPaymentSessionValid::false");
        }

        /// <summary>
        /// Debug-only trace writer, also handed to PaypalHelper.PostAsync as its log callback.
        /// </summary>
        private async Task AppendLog(string message)
        {
            // Both conditions are checked here as well, so the method is a no-op when debug is off
            // or no logger was injected, even when called through the callback.
            if (!_isDebug || _zendatraLogger == null) return;
            await _zendatraLogger.LogMessageAsync(message);
        }
        #endregion
    }
}

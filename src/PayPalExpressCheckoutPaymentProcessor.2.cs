using MelveVo.Plugin.Payments.PayPalExpressCheckout.Components;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Extensions;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using PayPal;
using PayPal.Api;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Represents the PayPal Express Checkout payment processor implementation
    /// </summary>
    public class PayPalExpressCheckoutPaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
    {
        #region Fields
        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly IPayPalService _paypalService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IWebHelper _webHelper;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PayPalExpressCheckoutPaymentSettings _paypalPaymentSettings;
        #endregion


        #region Ctor
        public PayPalExpressCheckoutPaymentProcessor(ILocalizationService localizationService,
            ISettingService settingService,
            IPayPalService paypalService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IWebHelper webHelper,
            IHttpContextAccessor httpContextAccessor,
            PayPalExpressCheckoutPaymentSettings paypalPaymentSettings)
        {
            this._localizationService = localizationService;
            this._settingService = settingService;
            this._paypalService = paypalService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._webHelper = webHelper;
            this._httpContextAccessor = httpContextAccessor;
            this._paypalPaymentSettings = paypalPaymentSettings;
        }
        #endregion


        #region Methods

        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
            
            var paypalPaymentResult = _httpContextAccessor.HttpContext.Session.Get<PayPalPaymentResult>(PayPalDefaults.PayPalPaymentResultValue);
            if (paypalPaymentResult != null)
            {
                result.AvsResult = paypalPaymentResult.AvsResult;
                result.AuthorizationTransactionId = paypalPaymentResult.AuthorizationTransactionId;
                result.AuthorizationTransactionCode = paypalPaymentResult.AuthorizationTransactionCode;
                result.AuthorizationTransactionResult = paypalPaymentResult.AuthorizationTransactionResult;
                result.CaptureTransactionId = paypalPaymentResult.CaptureTransactionId;
                result.CaptureTransactionResult = paypalPaymentResult.CaptureTransactionResult;
                result.SubscriptionTransactionId = paypalPaymentResult.SubscriptionTransactionId;
                result.NewPaymentStatus = paypalPaymentResult.NewPaymentStatus;
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Post process payment
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            //nothing
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <returns>true - hide; false - display.</returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>Additional handling fee</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                this._paypalPaymentSettings.AdditionalFee, this._paypalPaymentSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            var result = new CapturePaymentResult();
            var order = capturePaymentRequest.Order;

            var paypalExpressCheckoutPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(order.StoreId);
            try
            {
                var apiContext = PaypalHelper.GetApiContext(paypalExpressCheckoutPaymentSettings);
                var auth = Authorization.Get(apiContext, order.AuthorizationTransactionId);

                var (total, currency) = await _paypalService.ConvertAmountAsync(capturePaymentRequest.Order.OrderTotal,
                    paypalExpressCheckoutPaymentSettings.SupportMultiCurrency, capturePaymentRequest.Order.CustomerCurrencyCode);

                var capture = new Capture
                {
                    amount = new Amount
                    {
                        total = total.ToString("N2", CultureInfo.InvariantCulture),
                        currency = currency?.CurrencyCode
                    },
                    is_final_capture = true
                };
                capture = auth.Capture(apiContext, capture);

                result.CaptureTransactionId = capture.id;
                result.CaptureTransactionResult = capture.state;
                result.NewPaymentStatus = _paypalService.GetPaymentStatus(capture.state);
            }
            catch (PayPalException ex)
            {
                if (ex is ConnectionException exception)
                {
                    var error = JsonFormatter.ConvertFromJson<Error>(exception.Response);
                    if (error != null)
                    {
                        result.AddError(string.Format("Error processing. Error message: {0}. Error name: {1}.", error.message, error.name));

                        if (error.details != null)
                            error.details.ForEach(x => result.AddError(string.Format("Error processing. Field: {0}. Issue: {1}.", x.field, x.issue)));
                    }
                }

                if (result.Success)
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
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
            return await _paypalService.RefundAsync(refundPaymentRequest);
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();
            var order = voidPaymentRequest.Order;

            var paypalExpressCheckoutPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(order.StoreId);
            try
            {
                var apiContext = PaypalHelper.GetApiContext(paypalExpressCheckoutPaymentSettings);
                var auth = Authorization.Get(apiContext, order.AuthorizationTransactionId);

                auth = auth.Void(apiContext);

                result.NewPaymentStatus = _paypalService.GetPaymentStatus(auth.state);
            }
            catch (PayPalException ex)
            {
                if (ex is ConnectionException exception)
                {
                    var error = JsonFormatter.ConvertFromJson<Error>(exception.Response);
                    if (error != null)
                    {
                        result.AddError(string.Format("Error processing. Error message: {0}. Error name: {1}.", error.message, error.name));

                        if (error.details != null)
                            error.details.ForEach(x => result.AddError(string.Format("Error processing. Field: {0}. Issue: {1}.", x.field, x.issue)));
                    }
                }

                if (result.Success)
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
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
            if (processPaymentRequest.InitialOrder != null)
            {
                var recurringPaymentRequest = new PayPalPaymentRequest
                {
                    InitialOrderId = processPaymentRequest.InitialOrder.Id,
                    CustomerId = processPaymentRequest.CustomerId,
                    OrderTotal = processPaymentRequest.OrderTotal,
                    StoreId = processPaymentRequest.StoreId,
                    RecurringCycleLength = processPaymentRequest.RecurringCycleLength,
                    RecurringCyclePeriod = processPaymentRequest.RecurringCyclePeriod,
                    RecurringTotalCycles = processPaymentRequest.RecurringTotalCycles,
                    OrderGuid = processPaymentRequest.OrderGuid
                };

                var recurringPayment = await _paypalService.CreateRecurringPaymentAsync(recurringPaymentRequest);

                var processPaymentResult = new ProcessPaymentResult
                {
                    SubscriptionTransactionId = recurringPayment.SubscriptionTransactionId
                };
                processPaymentResult.Errors.AddRange(recurringPayment.Errors);

                return processPaymentResult;
            }

            var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
            
            var paypalPaymentResult = _httpContextAccessor.HttpContext.Session.Get<PayPalPaymentResult>(PayPalDefaults.PayPalPaymentResultValue);
            if (paypalPaymentResult != null)
            {
                result.AvsResult = paypalPaymentResult.AvsResult;
                result.AuthorizationTransactionId = paypalPaymentResult.AuthorizationTransactionId;
                result.AuthorizationTransactionCode = paypalPaymentResult.AuthorizationTransactionCode;
                result.AuthorizationTransactionResult = paypalPaymentResult.AuthorizationTransactionResult;
                result.CaptureTransactionId = paypalPaymentResult.CaptureTransactionId;
                result.CaptureTransactionResult = paypalPaymentResult.CaptureTransactionResult;
                result.SubscriptionTransactionId = paypalPaymentResult.SubscriptionTransactionId;
                result.NewPaymentStatus = paypalPaymentResult.NewPaymentStatus;
            }
            
            return result;
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            return await _paypalService.CancelRecurringPaymentAsync(cancelPaymentRequest);
        }

        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>Result</returns>
        public Task<bool> CanRePostProcessPaymentAsync(Nop.Core.Domain.Orders.Order order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            return Task.FromResult(false);
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>List of validating errors</returns>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            return Task.FromResult<IList<string>>(new List<string>());
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>Payment info holder</returns>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            return Task.FromResult(new ProcessPaymentRequest());
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/PayPalExpressCheckoutPayment/Configure";
        }

        /// <summary>
        /// Gets a type of a view component for displaying plugin in public store ("payment info" checkout step)
        /// </summary>
        /// <returns>View component type</returns>
        public Type GetPublicViewComponent()
        {
            return typeof(PayPalExpressCheckoutButtonViewComponent);
        }
        #endregion

        #region Properies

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
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType => _paypalPaymentSettings.EnableCheckoutPage
            && !_paypalPaymentSettings.EnableShoppingCart
            ? PaymentMethodType.Standard
            : PaymentMethodType.Button;
        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin
        /// </summary>
        public bool SkipPaymentInfo => false;

        /// <summary>
        /// Gets a payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService.GetResourceAsync("Plugins.Payments.PayPalExpressCheckout.PaymentMethodDescription");
        }

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns>Widget zones</returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            var result = new List<string>();

            if (_paypalPaymentSettings.EnableProductView)
                result.Add(PublicWidgetZones.ProductDetailsAddInfo);

            if (_paypalPaymentSettings.EnableCheckoutPage)
            {
                result.Add(PublicWidgetZones.BodyEndHtmlTagBefore);
                if (PaymentMethodType == PaymentMethodType.Button)
                {
                    result.Add(PublicWidgetZones.OpCheckoutPaymentMethodBottom);
                    result.Add(PublicWidgetZones.CheckoutPaymentMethodBottom);
                }
            }

            return Task.FromResult<IList<string>>(result);
        }

        /// <summary>
        /// Gets a type of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component type</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            return typeof(PayPalExpressCheckoutButtonViewComponent);
        }

        /// <summary>
        /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
        /// </summary>
        public bool HideInWidgetList => true;

        #endregion

        #region Install / Uninstall
        /// <summary>
        /// Install plugin
        /// </summary>
        public override async Task InstallAsync()
        {

           int PayPalProtectionAmount = 75;
           int PayPalProtectionPercent = 115;
       

            await InstallLocaleResources.InstallAsync();

            //settings
            await _settingService.SaveSettingAsync(new PayPalExpressCheckoutPaymentSettings
            {
                //expressCheckout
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

                // Payment Action
                TransactMode = TransactMode.Authorize,
                UseSandbox = true,

                SerialNumber = "",
                AdditionalFee = decimal.Zero,
              
                showDebugInfo = false,
                PayPalProtectionAmount = PayPalProtectionAmount,
                PayPalProtectionPercent = PayPalProtectionPercent

            });

            //add active payment method
            var paymentSetting = EngineContext.Current.Resolve<PaymentSettings>();
            if (!paymentSetting.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSetting.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSetting);
            }

            //add active widget
            var widgetSetting = EngineContext.Current.Resolve<WidgetSettings>();
            if (!widgetSetting.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSetting.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSetting);
            }

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync("Plugins.Payments.PayPalExpressCheckout");
            
            var paypalExpressCheckoutPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>();

            if (!string.IsNullOrEmpty(paypalExpressCheckoutPaymentSettings.WebhookId))
                try
                {
                    Webhook.Delete(PaypalHelper.GetApiContext(paypalExpressCheckoutPaymentSettings), paypalExpressCheckoutPaymentSettings.WebhookId);
                }
                catch (PayPalException)
                {
                    // ignored
                }

            await _settingService.DeleteSettingAsync<PayPalExpressCheckoutPaymentSettings>();


            //remove active payment method
            var paymentSetting = EngineContext.Current.Resolve<PaymentSettings>();
            if (paymentSetting.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSetting.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSetting);
            }

            //remove active widget
            var widgetSetting = EngineContext.Current.Resolve<WidgetSettings>();
            if (widgetSetting.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSetting.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSetting);
            }

            await base.UninstallAsync();
        }
        #endregion
    }
}

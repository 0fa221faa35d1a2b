using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Logging;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using PayPal;
using PayPal.Api;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    [AuthorizeAdmin]
    [Area(AreaNames.ADMIN)]
    public class PayPalExpressCheckoutSettingsController : BasePluginController
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreService _storeService;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;

        private bool debugLog = false;

        private readonly TestDataPlugin pluginTest;

        private readonly ZENDATRALogger logHelper;

        #endregion

        #region Ctor

        public PayPalExpressCheckoutSettingsController(ISettingService settingService,
            IPermissionService permissionService, ILocalizationService localizationService, INotificationService notificationService,
            IStoreService storeService, IStoreContext storeContext, IWebHelper webHelper, ILogger logger)
        {
            this._settingService = settingService;
            this._permissionService = permissionService;
            this._localizationService = localizationService;
            this._notificationService = notificationService;
            this._storeService = storeService;
            this._storeContext = storeContext;
            this._webHelper = webHelper;
            this._logger = logger;
            this.pluginTest = new TestDataPlugin();

            debugLog = false;

            logHelper = new ZENDATRALogger(debugLog);
        }

        private async Task DebugMessageAsync(string message)
        {
            if (debugLog && logHelper != null)
            {
                await logHelper.LogMessageAsync(message);
            }
        }

        private void ErrorNotification(string message, bool displayImmediately = true)
        {
            _notificationService.ErrorNotification(message, displayImmediately);
        }

        private void SuccessNotification(string message, bool displayImmediately = true)
        {
            _notificationService.SuccessNotification(message, displayImmediately);
        }

        private string GetViewPath(string viewName)
        {
            return $"{PayPalHelper.viewPagePath}PayPalExpressCheckout.{viewName}.cshtml";
        }

        private async Task ValidatePluginAsync()
        {
            if (pluginTest.IsExpired)
            {
                var notif = await _localizationService.GetResourceAsync("Plugins.PayPal.ExpiredPlugin");
                ErrorNotification(notif, true);
            }
            else if (!pluginTest.IsRegisted)
            {
                var notif = await _localizationService.GetResourceAsync("Plugins.PayPal.UnregisteredPlugin");
                ErrorNotification(notif, true);
            }
        }

        #endregion

        #region Methods

        protected async Task<string> CreateWebHookAsync(PayPalExpressCheckoutPaymentSettings payPalExpressCheckoutPaymentSettings)
        {

            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            try
            {
                var apiContext = PaypalHelper.GetApiContext(payPalExpressCheckoutPaymentSettings);

                if (!string.IsNullOrEmpty(payPalExpressCheckoutPaymentSettings.WebhookId))
                {
                    try
                    {
                        var webhookDetails = Webhook.Get(apiContext, payPalExpressCheckoutPaymentSettings.WebhookId);
                        return webhookDetails.id;
                    }
                    catch (PayPalException)
                    {
                    }
                }

                Store store;
                if (storeScope > 0)
                    store = await _storeService.GetStoreByIdAsync(storeScope);
                else
                    store = await _storeContext.GetCurrentStoreAsync();

                Webhook webhook = new Webhook()
                {
                    event_types = new System.Collections.Generic.List<WebhookEventType>()
                        {
                            new WebhookEventType()
                            {
                                name = "*"
                            }
                        },
                    url = string.Format("{0}Plugins/PayPalChekout/EventApi", _webHelper.GetStoreLocation(store.SslEnabled))
                };

                return webhook.Create(apiContext).id;

            }
            catch (PayPalException exc)
            {
                if (exc is ConnectionException)
                {
                    var error = JsonFormatter.ConvertFromJson<Error>((exc as ConnectionException).Response);

                    if (error != null)
                    {
                        System.Text.StringBuilder paypalError = new StringBuilder();
                        paypalError.AppendLine(string.Format("{0}, Name:{1}", error.message, error.name));
                        if (error.details != null)
                        {
                            error.details.ForEach(x =>
                            {
                                paypalError.AppendLine(string.Format("Field {0}. Issue: {1}", x.field, x.issue));
                            });
                        }
                        paypalError.AppendLine((exc as ConnectionException).Response);

                        Exception excVersion = new Exception(paypalError.ToString());

                        await _logger.ErrorAsync($"{error.message}, Name:{error.name}", excVersion);
                    }
                    else
                    {
                        await _logger.ErrorAsync(exc.InnerException==null?exc.Message:exc.InnerException.Message, null);
                    }

                }
                else
                {
                    await _logger.ErrorAsync(exc.InnerException == null ? exc.Message : exc.InnerException.Message, null);
                }
                return string.Empty;
            }
        }

        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            #region InstallLocaleResource

            await InstallLocaleResources.UpdateAsync();

            #endregion

            //load settings for a chosen store scope
            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var payPalExpressCheckoutPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeScope);

            //Url         
            _webHelper.GetStoreLocation();
            if (storeScope > 0)
            {
                var currentStore = await _storeService.GetStoreByIdAsync(storeScope);
                currentStore.Url.Trim();
            }
            //end URL

            var model = new ConfigurationModel()
            {
                EnableShoppingCart = payPalExpressCheckoutPaymentSettings.EnableShoppingCart,
                EnableCheckoutPage = payPalExpressCheckoutPaymentSettings.EnableCheckoutPage,
                EnableProductView = payPalExpressCheckoutPaymentSettings.EnableProductView,
                EnableTaglineCart = payPalExpressCheckoutPaymentSettings.EnableTaglineCart,
                EnableTaglineProduct = payPalExpressCheckoutPaymentSettings.EnableTaglineProduct,
                ClientId = payPalExpressCheckoutPaymentSettings.ClientId,
                ClientSecret = payPalExpressCheckoutPaymentSettings.ClientSecret,
                TransactModeId = (int)payPalExpressCheckoutPaymentSettings.TransactMode,
                WebhookId = payPalExpressCheckoutPaymentSettings.WebhookId,
                UseSandbox = payPalExpressCheckoutPaymentSettings.UseSandbox,
                SupportMultiCurrency = payPalExpressCheckoutPaymentSettings.SupportMultiCurrency,
                AdditionalFee = payPalExpressCheckoutPaymentSettings.AdditionalFee,
                AdditionalFeePercentage = payPalExpressCheckoutPaymentSettings.AdditionalFeePercentage,
                IgnoreOrderItems = payPalExpressCheckoutPaymentSettings.IgnoreOrderItems,
                DescriptionTransaction = payPalExpressCheckoutPaymentSettings.DescriptionTransaction,
                SkipConfirmPage = payPalExpressCheckoutPaymentSettings.SkipConfirmPage,
                NotReadShippingAddress = payPalExpressCheckoutPaymentSettings.NotReadShippingAddress,
                TransactModeValues = await payPalExpressCheckoutPaymentSettings.TransactMode.ToSelectListAsync(),
                ActiveStoreScopeConfiguration = storeScope,
                IsRegisted = pluginTest.IsRegisted,
                StoreUrl = pluginTest.StoreUrl,
                SerialNumber = payPalExpressCheckoutPaymentSettings.SerialNumber,
                showDebugInfo = payPalExpressCheckoutPaymentSettings.showDebugInfo
            };

            foreach (ButtonColorAdjustment bttC in Enum.GetValues(typeof(ButtonColorAdjustment)))
            {
                model.ButtonColorCartValues.Add(new SelectListItem
                {
                    Text = CommonHelper.ConvertEnum(bttC.ToString()),
                    Value = bttC.ToString(),
                    Selected = bttC == payPalExpressCheckoutPaymentSettings.ButtonColorCart
                });
            }

            foreach (ButtonShapeAdjustment bttC in Enum.GetValues(typeof(ButtonShapeAdjustment)))
            {
                model.ButtonShapeCartValues.Add(new SelectListItem
                {
                    Text = CommonHelper.ConvertEnum(bttC.ToString()),
                    Value = bttC.ToString(),
                    Selected = bttC == payPalExpressCheckoutPaymentSettings.ButtonShapeCart
                });
            }

            foreach (ButtonSizeAdjustment bttC in Enum.GetValues(typeof(ButtonSizeAdjustment)))
            {
                model.ButtonSizeCartValues.Add(new SelectListItem
                {
                    Text = CommonHelper.ConvertEnum(bttC.ToString()),
                    Value = bttC.ToString(),
                    Selected = bttC == payPalExpressCheckoutPaymentSettings.ButtonSizeCart
                });
            }

            foreach (ButtonColorAdjustment bttC in Enum.GetValues(typeof(ButtonColorAdjustment)))
            {
                model.ButtonColorProductValues.Add(new SelectListItem
                {
                    Text = CommonHelper.ConvertEnum(bttC.ToString()),
                    Value = bttC.ToString(),
                    Selected = bttC == payPalExpressCheckoutPaymentSettings.ButtonColorProduct
                });
            }

            foreach (ButtonShapeAdjustment bttC in Enum.GetValues(typeof(ButtonShapeAdjustment)))
            {
                model.ButtonShapeProductValues.Add(new SelectListItem
                {
                    Text = CommonHelper.ConvertEnum(bttC.ToString()),
                    Value = bttC.ToString(),
                    Selected = bttC == payPalExpressCheckoutPaymentSettings.ButtonShapeProduct
                });
            }

            foreach (ButtonSizeAdjustment bttC in Enum.GetValues(typeof(ButtonSizeAdjustment)))
            {
                model.ButtonSizeProductValues.Add(new SelectListItem
                {
                    Text = CommonHelper.ConvertEnum(bttC.ToString()),
                    Value = bttC.ToString(),
                    Selected = bttC == payPalExpressCheckoutPaymentSettings.ButtonSizeProduct
                });
            }

            if (storeScope > 0)
            {
                model.EnableShoppingCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableShoppingCart, storeScope);
                model.EnableCheckoutPage_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableCheckoutPage, storeScope);
                model.EnableProductView_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableProductView, storeScope);
                model.ButtonColorCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonColorCart, storeScope);
                model.ButtonShapeCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonShapeCart, storeScope);
                model.ButtonSizeCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonSizeCart, storeScope);
                model.EnableTaglineCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableTaglineCart, storeScope);
                model.ButtonColorProduct_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonColorProduct, storeScope);
                model.ButtonShapeProduct_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonShapeProduct, storeScope);
                model.ButtonSizeProduct_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonSizeProduct, storeScope);
                model.EnableTaglineProduct_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableTaglineProduct, storeScope);
                model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.ClientId, storeScope);
                model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.ClientSecret, storeScope);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.TransactMode, storeScope);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.UseSandbox, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.SupportMultiCurrency, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.AdditionalFeePercentage, storeScope);
                model.IgnoreOrderItems_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.IgnoreOrderItems, storeScope);
                model.DescriptionTransaction_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.DescriptionTransaction, storeScope);
                model.SkipConfirmPage_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.SkipConfirmPage, storeScope);
                model.NotReadShippingAddress_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.NotReadShippingAddress, storeScope);
            }

            await ValidatePluginAsync();
            return View(GetViewPath("Configure"), model);
        }

        [HttpPost]
        [FormValueRequired("save")]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            if (!ModelState.IsValid)
                return await Configure();

            //load settings for a chosen store scope
            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var payPalExpressCheckoutPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeScope);

            _webHelper.GetStoreLocation();
            if (storeScope > 0)
            {
                var currentStore = await _storeService.GetStoreByIdAsync(storeScope);
                currentStore.Url.Trim();
            }

            payPalExpressCheckoutPaymentSettings.EnableShoppingCart = model.EnableShoppingCart;
            payPalExpressCheckoutPaymentSettings.EnableCheckoutPage = model.EnableCheckoutPage;
            payPalExpressCheckoutPaymentSettings.EnableProductView = model.EnableProductView;
            payPalExpressCheckoutPaymentSettings.EnableTaglineCart = model.EnableTaglineCart;
            payPalExpressCheckoutPaymentSettings.EnableTaglineProduct = model.EnableTaglineProduct;
            payPalExpressCheckoutPaymentSettings.ClientId = model.ClientId;
            payPalExpressCheckoutPaymentSettings.ClientSecret = model.ClientSecret;
            payPalExpressCheckoutPaymentSettings.TransactMode = (TransactMode)model.TransactModeId;
            payPalExpressCheckoutPaymentSettings.WebhookId = model.WebhookId;
            payPalExpressCheckoutPaymentSettings.UseSandbox = model.UseSandbox;
            payPalExpressCheckoutPaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            payPalExpressCheckoutPaymentSettings.AdditionalFee = model.AdditionalFee;
            payPalExpressCheckoutPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            payPalExpressCheckoutPaymentSettings.IgnoreOrderItems = model.IgnoreOrderItems;
            payPalExpressCheckoutPaymentSettings.DescriptionTransaction = model.DescriptionTransaction;
            payPalExpressCheckoutPaymentSettings.SkipConfirmPage = model.SkipConfirmPage;
            payPalExpressCheckoutPaymentSettings.NotReadShippingAddress = model.NotReadShippingAddress;
            payPalExpressCheckoutPaymentSettings.showDebugInfo = model.showDebugInfo;
            payPalExpressCheckoutPaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            await _settingService.SaveSettingAsync(payPalExpressCheckoutPaymentSettings, x => x.showDebugInfo, clearCache: false);
            await _settingService.SaveSettingAsync(payPalExpressCheckoutPaymentSettings, x => x.SerialNumber, clearCache: false);

            if (!string.IsNullOrEmpty(model.ButtonColorCart))
                payPalExpressCheckoutPaymentSettings.ButtonColorCart = (ButtonColorAdjustment)Enum.Parse(typeof(ButtonColorAdjustment), model.ButtonColorCart);
            if (!string.IsNullOrEmpty(model.ButtonShapeCart))
                payPalExpressCheckoutPaymentSettings.ButtonShapeCart = (ButtonShapeAdjustment)Enum.Parse(typeof(ButtonShapeAdjustment), model.ButtonShapeCart);
            if (!string.IsNullOrEmpty(model.ButtonSizeCart))
                payPalExpressCheckoutPaymentSettings.ButtonSizeCart = (ButtonSizeAdjustment)Enum.Parse(typeof(ButtonSizeAdjustment), model.ButtonSizeCart);
            if (!string.IsNullOrEmpty(model.ButtonColorProduct))
                payPalExpressCheckoutPaymentSettings.ButtonColorProduct = (ButtonColorAdjustment)Enum.Parse(typeof(ButtonColorAdjustment), model.ButtonColorProduct);
            if (!string.IsNullOrEmpty(model.ButtonShapeProduct))
                payPalExpressCheckoutPaymentSettings.ButtonShapeProduct = (ButtonShapeAdjustment)Enum.Parse(typeof(ButtonShapeAdjustment), model.ButtonShapeProduct);
            if (!string.IsNullOrEmpty(model.ButtonSizeProduct))
                payPalExpressCheckoutPaymentSettings.ButtonSizeProduct = (ButtonSizeAdjustment)Enum.Parse(typeof(ButtonSizeAdjustment), model.ButtonSizeProduct);

            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableShoppingCart, model.EnableShoppingCart_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableCheckoutPage, model.EnableCheckoutPage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableProductView, model.EnableProductView_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonColorCart, model.ButtonColorCart_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonShapeCart, model.ButtonShapeCart_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonSizeCart, model.ButtonSizeCart_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableTaglineCart, model.EnableTaglineCart_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonColorProduct, model.ButtonColorProduct_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonShapeProduct, model.ButtonShapeProduct_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.ButtonSizeProduct, model.ButtonSizeProduct_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableTaglineProduct, model.EnableTaglineProduct_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.ClientId, model.ClientId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.WebhookId, model.ClientId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.IgnoreOrderItems, model.IgnoreOrderItems_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.DescriptionTransaction, model.DescriptionTransaction_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.SkipConfirmPage, model.SkipConfirmPage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.NotReadShippingAddress, model.NotReadShippingAddress_OverrideForStore, storeScope, false);

            if (!payPalExpressCheckoutPaymentSettings.PayPalProtectionAmount.HasValue)
            {
                payPalExpressCheckoutPaymentSettings.PayPalProtectionAmount = 75m;

                await _settingService.SaveSettingAsync(payPalExpressCheckoutPaymentSettings, x => x.PayPalProtectionAmount, clearCache: false);
            }

            if (!payPalExpressCheckoutPaymentSettings.PayPalProtectionPercent.HasValue)
            {
                payPalExpressCheckoutPaymentSettings.PayPalProtectionPercent = 115m;

                await _settingService.SaveSettingAsync(payPalExpressCheckoutPaymentSettings, x => x.PayPalProtectionPercent, clearCache: false);
            }

            /* We do not clear cache after each setting update.
             * This behavior can increase performance because cached settings will not be cleared 
             * and loaded from database after each update */
            await _settingService.ClearCacheAsync();

            await pluginTest.RefreshRegisterAsync();
            var lasmessage = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(lasmessage);

            return await Configure();
        }

        /// <summary>
        /// Создание webHook
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("createwebhook")]
        public async Task<IActionResult> GetWebhookId(ConfigurationModel model)
        {
            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var payPalExpressCheckoutPaymentSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeScope);

            var payPalExpressCheckoutPaymentSettingsUpdate = payPalExpressCheckoutPaymentSettings;

            var result = await CreateWebHookAsync(payPalExpressCheckoutPaymentSettings);
            payPalExpressCheckoutPaymentSettingsUpdate.WebhookId = result;

            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettingsUpdate, x => x.WebhookId, true, storeScope, true);

            if (string.IsNullOrEmpty(result))
            {
                var notif = await _localizationService.GetResourceAsync("Admin.Plugins.ErrorWebHook");

                ErrorNotification(notif);
            }

            return await Configure();
        }

        /// <summary>
        /// Очистить файл лога
        /// </summary>
        /// <returns></returns>
        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();
            logHelper.ClearLogFile();

            return RedirectToAction("GetLogs", "LogAdmin", new { area = AreaNames.ADMIN });
        }
        /// <summary>
        /// Получить файл лога
        /// </summary>
        /// <returns></returns>
        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();
            byte[] fileContents = await logHelper.ReadAllBytesAsync();
            if (fileContents != null)
                return File(fileContents, System.Net.Mime.MediaTypeNames.Text.Plain, System.IO.Path.GetFileName(logHelper.GetLogFilePath()));
            return RedirectToAction("GetLogs", "LogAdmin", new { area = AreaNames.ADMIN });
        }
        #endregion
    }
}

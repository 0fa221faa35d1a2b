/*
 * Serves the admin configuration page of the PayPal Express Checkout payment plugin. The GET
 * Configure action loads the plugin settings for the active store scope, copies them into a
 * ConfigurationModel, builds the button colour, shape and size dropdowns, and, when one store is
 * selected, flags which settings that store overrides. The save POST writes the form back setting
 * by setting, either per store or globally, clears the settings caches and then renders the page
 * again through the GET action. The "createwebhook" POST finds or registers a PayPal webhook and
 * stores its id, and the other actions clear or download the plugin log file or renew a trial
 * through _testDataPlugin. Every action reads settings fresh from ISettingService, and the
 * controller keeps no state between requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Stores;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutSettingsController : BaseAdminController {
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IStoreService _storeService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    /// <summary>
    /// ZENDATRALog writes only while this is true, and both the field initializer and the
    /// constructor set it to false.
    /// </summary>
    private bool _saveLog = false;
    /// <summary>
    /// Supplies the licence message and status, the store URL, the trial end, trial renewal and the
    /// errors from a failed renewal, all read by the actions below.
    /// </summary>
    private readonly TestDataPlugin _testDataPlugin;
    private readonly ZENDATRALogger _zendatraLogger;

    public PayPalExpressCheckoutSettingsController(ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger
    ) {
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _testDataPlugin = vsn;
        _saveLog = false;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Forwards the message to the plugin log only when logging is switched on and a logger was
    /// injected. Otherwise it completes without doing anything.
    /// </summary>
    private async Task ZENDATRALog(string message) {
        if (_saveLog && _zendatraLogger != null) {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Thin wrapper over the notification service. Encoding defaults to true, so callers pass plain
    /// text, not markup.
    /// </summary>
    private void ErrorNotification(string message, bool encode = true) {
        _notificationService.ErrorNotification(
          message,
          encode
        );
    }
    /// <summary>
    /// Same as ErrorNotification but queues a success message, again encoded by default.
    /// </summary>
    private void SuccessNotification(string message, bool encode = true) {
        _notificationService.SuccessNotification(
          message,
          encode
        );
    }
    /// <summary>
    /// Returns HTML markup around the given text. A notification built from it would need encode
    /// set to false for the span to render as markup.
    /// </summary>
    private string StrObscure(string input) {
        return @"<span class=""blurrable-content"">" + input + @"</span>";
    }

    /// <summary>
    /// Shows the licence message as an error notification only when the plugin returns a non-empty
    /// one. A null or empty message adds nothing.
    /// </summary>
    private async Task GetLicenseStatusInfo() {
        var msg = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(msg)) ErrorNotification( msg );
    }

    /// <summary>
    /// Returns the id of a usable PayPal webhook. It reuses the stored WebhookId when PayPal still
    /// knows it, and otherwise registers a new webhook for all event types that points at this
    /// store. Every failure is logged and turned into an empty string, which callers treat as "no
    /// webhook".
    /// </summary>
    protected async Task<string> CreateWebHookAsync(PayPalExpressCheckoutPaymentSettings payPalExpressCheckoutPaymentSettings) {
        // A scope of 0 means the settings for all stores. A positive value is a single store's id
        // and decides which store's URL the webhook will use.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        try {
            (var client, string paypalRestApiEndpoint) = await PaypalHelper.CreateHttpClientAsync(payPalExpressCheckoutPaymentSettings);
            using (client) {
                //if webhook id is not available create new
                if (!string.IsNullOrEmpty(payPalExpressCheckoutPaymentSettings.WebhookId)) {
                    // A PayPalApiException from the lookup, for example for an id that no longer
                    // exists, is swallowed so that control falls through to creating a new
                    // webhook. Any other exception goes to the outer catch and ends the method
                    // with an empty string.
                    try {
                        var webhook = await PaypalHelper.GetAsync<PayPalWebhook>(client, $"{paypalRestApiEndpoint}/v1/notifications/webhooks/{payPalExpressCheckoutPaymentSettings.WebhookId}");
                        // A response without an Id also falls through, so a new webhook gets
                        // registered.
                        if (!string.IsNullOrEmpty(webhook?.Id))
                            return webhook.Id;
                    }
                    catch (PayPalApiException) {
                        //ignore
                    }
                }

                // With the all-stores scope (0), the webhook URL comes from the store serving the
                // current admin request.
                var store = storeId > 0
                    ? await _storeService.GetStoreByIdAsync(storeId)
                    : await _storeContext.GetCurrentStoreAsync();

                //webhook request json body
                var webhookRequest = new PayPalWebhook {
                    EventTypes = new List<PayPalWebhookEventType> {
                        new PayPalWebhookEventType {
                            // The "*" event name subscribes the webhook to every PayPal event
                            // type.
                            Name = "*"
                        }
                    },
                    Url = string.Format(
                        "{0}plugins/paypalexpresscheckout/Webhook/",
                        _webHelper.GetStoreLocation(store.SslEnabled))
                };

                // Returns the Id of the newly created webhook. A null response would throw here
                // and be caught by the general handler, which returns an empty string.
                return (await PaypalHelper.PostAsync<PayPalWebhook>(client, $"{paypalRestApiEndpoint}/v1/notifications/webhooks", webhookRequest)).Id;
            }
        }
        catch (PayPalApiException paypalException) {
            // Builds a multi-line log entry: first the exception message, then PayPal's error
            // message and name, then one "Field: ... Issue: ..." line for each detail. For
            // example, two details give four lines.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"PayPal error: {paypalException.Message}");
            if (paypalException.ErrorResponse != null) {
                sb.AppendLine(string.Format("Message: {0}. Name: {1}", paypalException.ErrorResponse.Message, paypalException.ErrorResponse.Name));
                if (paypalException.ErrorResponse.Details != null) {
                    paypalException.ErrorResponse.Details.ForEach(x => {
                        sb.AppendLine(string.Format("Field: {0}. Issue: {1}", x.Field, x.Issue));
                    });
                }
            }

            // The full exception is logged alongside the text. The empty return makes GetWebhookId
            // store an empty id and show an error.
            await _logger.ErrorAsync(sb.ToString(), paypalException);
            return string.Empty;
        }
        catch (Exception exc) {
            // Logs the inner exception's message when there is one, since wrapped HTTP failures
            // often carry the useful text there.
            await _logger.ErrorAsync(exc.InnerException?.Message ?? exc.Message, exc);
            return string.Empty;
        }
    }

    /// <summary>
    /// Renders the configuration page. The POST actions return this method's result as well, so it
    /// is the single place where the model is rebuilt from stored settings.
    /// </summary>
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public async Task<IActionResult> Configure() {
        // ðŸ‘‡ Call the shared installer
        await InstallLocaleResources.UpdateAsync();

        // LoadSettingAsync for a specific store returns that store's stored values, falling back
        // to the shared values for keys the store does not override.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var payPalSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeId);
        _webHelper.GetStoreLocation();

        if (storeId > 0) {
            (await _storeService.GetStoreByIdAsync(storeId)).Url.Trim();
        }

        // Both aliases point at the same settings instance and the same scope id, so the later
        // override checks that use them read the same data as payPalSettings and storeId.
        var payPalExpressCheckoutPaymentSettings = payPalSettings;
        var storeScope = storeId;
        var model = new ConfigurationModel {
                EnableShoppingCart = payPalExpressCheckoutPaymentSettings.EnableShoppingCart,
                EnableCheckoutPage = payPalExpressCheckoutPaymentSettings.EnableCheckoutPage,
                SkipConfirmPage = payPalExpressCheckoutPaymentSettings.SkipConfirmPage,
                NotReadShippingAddress = payPalExpressCheckoutPaymentSettings.NotReadShippingAddress,
            EnableProductView = payPalSettings.EnableProductView,
            EnableTaglineCart = payPalSettings.EnableTaglineCart,
            EnablePayPalButtonCart = payPalSettings.EnablePayPalButtonCart,
            EnableVenmoButtonCart = payPalSettings.EnableVenmoButtonCart,
            EnablePayLaterButtonCart = payPalSettings.EnablePayLaterButtonCart,
            EnablePayLaterMessageCart = payPalSettings.EnablePayLaterMessageCart,
            UseLocal = payPalSettings.UseLocal,
            EnableTaglineProduct = payPalSettings.EnableTaglineProduct,
            ClientId = payPalSettings.ClientId,
            ClientSecret = payPalSettings.ClientSecret,
            TransactModeId = (int)payPalSettings.TransactMode,
            WebhookId = payPalSettings.WebhookId,
            UseSandbox = payPalSettings.UseSandbox,
            SupportMultiCurrency = payPalSettings.SupportMultiCurrency,
            AdditionalFee = payPalSettings.AdditionalFee,
            AdditionalFeePercentage = payPalSettings.AdditionalFeePercentage,
            IgnoreOrderItems = payPalSettings.IgnoreOrderItems,
            DescriptionTransaction = payPalSettings.DescriptionTransaction,
            SerialNumber = payPalSettings.SerialNumber,
            showDebugInfo = payPalSettings.showDebugInfo,
        };
        // The transaction mode is sent to the view as an integer id plus a select list built from
        // the enum. The POST casts that id back.
        model.TransactModeValues = await payPalSettings.TransactMode.ToSelectListAsync();
        // Tells the view which scope is being edited. The per-store override checkboxes depend on
        // it.
        model.ActiveStoreScopeConfiguration = storeId;

        // modelCart refers to the same object as model, so these assignments fill in the model
        // itself.
        var modelCart = model;
        modelCart.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        modelCart.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
        model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

        // Each dropdown lists every value of its enum, with localized text and the enum name as
        // the value. The POST parses that name back with Enum.Parse, so Value must stay the enum
        // name. The current setting is marked as selected.
        foreach (ButtonColorAdjustment value in Enum.GetValues(typeof(ButtonColorAdjustment)))
            model.ButtonColorCartValues.Add(new SelectListItem {
                Text = await _localizationService.GetLocalizedEnumAsync(value),
                Value = value.ToString(),
                Selected = value == payPalSettings.ButtonColorCart
            });

        foreach (ButtonShapeAdjustment value in Enum.GetValues(typeof(ButtonShapeAdjustment)))
            model.ButtonShapeCartValues.Add(new SelectListItem {
                Text = await _localizationService.GetLocalizedEnumAsync(value),
                Value = value.ToString(),
                Selected = value == payPalSettings.ButtonShapeCart
            });

        foreach (ButtonSizeAdjustment value in Enum.GetValues(typeof(ButtonSizeAdjustment)))
            model.ButtonSizeCartValues.Add(new SelectListItem {
                Text = await _localizationService.GetLocalizedEnumAsync(value),
                Value = value.ToString(),
                Selected = value == payPalSettings.ButtonSizeCart
            });

        // The product-page dropdowns reuse the same three enums as the cart ones but select the
        // product-specific settings.
        foreach (ButtonColorAdjustment value in Enum.GetValues(typeof(ButtonColorAdjustment)))
            model.ButtonColorProductValues.Add(new SelectListItem {
                Text = await _localizationService.GetLocalizedEnumAsync(value),
                Value = value.ToString(),
                Selected = value == payPalSettings.ButtonColorProduct
            });

        foreach (ButtonShapeAdjustment value in Enum.GetValues(typeof(ButtonShapeAdjustment)))
            model.ButtonShapeProductValues.Add(new SelectListItem {
                Text = await _localizationService.GetLocalizedEnumAsync(value),
                Value = value.ToString(),
                Selected = value == payPalSettings.ButtonShapeProduct
            });

        foreach (ButtonSizeAdjustment value in Enum.GetValues(typeof(ButtonSizeAdjustment)))
            model.ButtonSizeProductValues.Add(new SelectListItem {
                Text = await _localizationService.GetLocalizedEnumAsync(value),
                Value = value.ToString(),
                Selected = value == payPalSettings.ButtonSizeProduct
            });

        // Override flags are only computed for a single store. In the all-stores scope they keep
        // their default values and the view shows no store overrides.
        if (storeId > 0) {
            modelCart = model;
            // SettingExistsAsync is true when a value for this setting key is stored for exactly
            // this store id, meaning the store overrides the shared value.
            modelCart.EnableProductView_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.EnableProductView, storeId);
            modelCart = model;
            modelCart.ButtonColorCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.ButtonColorCart, storeId);
            modelCart = model;
            modelCart.ButtonShapeCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.ButtonShapeCart, storeId);
            modelCart = model;
            modelCart.ButtonSizeCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.ButtonSizeCart, storeId);
            modelCart = model;
            modelCart.EnableTaglineCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.EnableTaglineCart, storeId);
            modelCart = model;
            modelCart.EnablePayPalButtonCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.EnablePayPalButtonCart, storeId);
            modelCart = model;
            modelCart.EnableVenmoButtonCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.EnableVenmoButtonCart, storeId);
            modelCart = model;
            modelCart.EnablePayLaterButtonCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.EnablePayLaterButtonCart, storeId);
            modelCart = model;
            modelCart.EnablePayLaterMessageCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.EnablePayLaterMessageCart, storeId);
            modelCart = model;
            modelCart.UseLocal_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.UseLocal, storeId);
            modelCart = model;
            modelCart.ButtonColorProduct_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.ButtonColorProduct, storeId);
            modelCart = model;
            modelCart.ButtonShapeProduct_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.ButtonShapeProduct, storeId);
            modelCart = model;
            modelCart.ButtonSizeProduct_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.ButtonSizeProduct, storeId);
            modelCart = model;
            modelCart.EnableTaglineProduct_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.EnableTaglineProduct, storeId);
            modelCart = model;
            modelCart.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.ClientId, storeId);
            modelCart = model;
            modelCart.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.ClientSecret, storeId);
            modelCart = model;
            modelCart.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.TransactMode, storeId);
            modelCart = model;
            modelCart.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.UseSandbox, storeId);
            modelCart = model;
            modelCart.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.SupportMultiCurrency, storeId);
            modelCart = model;
            modelCart.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.AdditionalFee, storeId);
            modelCart = model;
            modelCart.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.AdditionalFeePercentage, storeId);
            modelCart = model;
            modelCart.IgnoreOrderItems_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.IgnoreOrderItems, storeId);
            modelCart = model;
            modelCart.DescriptionTransaction_OverrideForStore = await _settingService.SettingExistsAsync(payPalSettings, x => x.DescriptionTransaction, storeId);
                // These four checks use the aliases, but they read the same settings object and
                // store id as the checks above.
                model.EnableShoppingCart_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableShoppingCart, storeScope);
                model.EnableCheckoutPage_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableCheckoutPage, storeScope);
                model.SkipConfirmPage_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.SkipConfirmPage, storeScope);
                model.NotReadShippingAddress_OverrideForStore = await _settingService.SettingExistsAsync(payPalExpressCheckoutPaymentSettings, x => x.NotReadShippingAddress, storeScope);
        }

        // The licence notification is queued after the model is built and is shown with this view.
        await GetLicenseStatusInfo();
        // The view is located under the plugin folder given by PluginLog.Folder, not through the
        // default view search.
        return View(PluginLog.Folder + "/Views/Configure.cshtml", model);
    }

    /// <summary>
    /// Runs only when the form was posted with the "save" button. The "createwebhook" button
    /// reaches GetWebhookId instead.
    /// </summary>
    [CheckPermission("Configuration.ManagePaymentMethods")]
    [HttpPost]
    [FormValueRequired("save")]
    public async Task<IActionResult> Configure(ConfigurationModel model) {
        // An invalid post re-renders from the stored settings, so the values just entered are not
        // shown again.
        if (!ModelState.IsValid)
            return await Configure();

        // The settings are loaded for the current scope and then overwritten field by field from
        // the form. Nothing is saved until the save calls below.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var payPalSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeId);

        _webHelper.GetStoreLocation();

        if (storeId > 0) {
            (await _storeService.GetStoreByIdAsync(storeId)).Url.Trim();
        }

        //save settings
        payPalSettings.EnableProductView = model.EnableProductView;
        // These assignments only change the in-memory settings object. Which scope receives each
        // value is decided later by the override flags.
        payPalSettings.EnableTaglineCart = model.EnableTaglineCart;
        payPalSettings.EnablePayPalButtonCart = model.EnablePayPalButtonCart;
        payPalSettings.EnableVenmoButtonCart = model.EnableVenmoButtonCart;
        payPalSettings.EnablePayLaterButtonCart = model.EnablePayLaterButtonCart;
        payPalSettings.EnablePayLaterMessageCart = model.EnablePayLaterMessageCart;
        payPalSettings.UseLocal = model.UseLocal;
        payPalSettings.EnableTaglineProduct = model.EnableTaglineProduct;
        payPalSettings.ClientId = model.ClientId;
        payPalSettings.ClientSecret = model.ClientSecret;
        // The dropdown posts the integer value of the enum, which is cast straight back to
        // TransactMode.
        payPalSettings.TransactMode = (TransactMode)model.TransactModeId;
        payPalSettings.WebhookId = model.WebhookId;
        payPalSettings.UseSandbox = model.UseSandbox;
        payPalSettings.SupportMultiCurrency = model.SupportMultiCurrency;
        payPalSettings.AdditionalFee = model.AdditionalFee;
        payPalSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
        payPalSettings.IgnoreOrderItems = model.IgnoreOrderItems;
        payPalSettings.DescriptionTransaction = model.DescriptionTransaction;
        // These aliases refer to the same settings instance and scope id as payPalSettings and
        // storeId.
        var payPalExpressCheckoutPaymentSettings = payPalSettings;
        var storeScope = storeId;
            payPalExpressCheckoutPaymentSettings.EnableShoppingCart = model.EnableShoppingCart;
            payPalExpressCheckoutPaymentSettings.EnableCheckoutPage = model.EnableCheckoutPage;
            payPalExpressCheckoutPaymentSettings.SkipConfirmPage = model.SkipConfirmPage;
            payPalExpressCheckoutPaymentSettings.NotReadShippingAddress = model.NotReadShippingAddress;

        // The debug flag and the serial number are always saved globally (store 0) below, whatever
        // scope is being edited.
        payPalSettings.showDebugInfo = model.showDebugInfo;

        // A null or empty serial number is stored as an empty string, and any other value is
        // trimmed of surrounding spaces.
        payPalSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
        // Saving with clearCache false defers cache invalidation to the single clear at the end of
        // the method.
        await _settingService.SaveSettingAsync(payPalSettings, x => x.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(payPalSettings, x => x.SerialNumber, 0, false);

        // Each enum is parsed only when the form sent a name. An empty value keeps the current
        // setting, and an unknown name makes Enum.Parse throw.
        if (!string.IsNullOrEmpty(model.ButtonColorCart))
            payPalSettings.ButtonColorCart = (ButtonColorAdjustment)Enum.Parse(typeof(ButtonColorAdjustment), model.ButtonColorCart);
        if (!string.IsNullOrEmpty(model.ButtonShapeCart))
            payPalSettings.ButtonShapeCart = (ButtonShapeAdjustment)Enum.Parse(typeof(ButtonShapeAdjustment), model.ButtonShapeCart);
        if (!string.IsNullOrEmpty(model.ButtonSizeCart))
            payPalSettings.ButtonSizeCart = (ButtonSizeAdjustment)Enum.Parse(typeof(ButtonSizeAdjustment), model.ButtonSizeCart);

        if (!string.IsNullOrEmpty(model.ButtonColorProduct))
            payPalSettings.ButtonColorProduct = (ButtonColorAdjustment)Enum.Parse(typeof(ButtonColorAdjustment), model.ButtonColorProduct);
        if (!string.IsNullOrEmpty(model.ButtonShapeProduct))
            payPalSettings.ButtonShapeProduct = (ButtonShapeAdjustment)Enum.Parse(typeof(ButtonShapeAdjustment), model.ButtonShapeProduct);
        if (!string.IsNullOrEmpty(model.ButtonSizeProduct))
            payPalSettings.ButtonSizeProduct = (ButtonSizeAdjustment)Enum.Parse(typeof(ButtonSizeAdjustment), model.ButtonSizeProduct);

        // For each setting, a true override flag or the all-stores scope saves the value under
        // storeId. Otherwise the store-specific entry is removed, so that store falls back to the
        // shared value.
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.EnableProductView, model.EnableProductView_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.ButtonColorCart, model.ButtonColorCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.ButtonShapeCart, model.ButtonShapeCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.ButtonSizeCart, model.ButtonSizeCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.EnableTaglineCart, model.EnableTaglineCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.EnablePayPalButtonCart, model.EnablePayPalButtonCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.EnableVenmoButtonCart, model.EnableVenmoButtonCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.EnablePayLaterButtonCart, model.EnablePayLaterButtonCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.EnablePayLaterMessageCart, model.EnablePayLaterMessageCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.UseLocal, model.UseLocal_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.ButtonColorProduct, model.ButtonColorProduct_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.ButtonShapeProduct, model.ButtonShapeProduct_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.ButtonSizeProduct, model.ButtonSizeProduct_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.EnableTaglineProduct, model.EnableTaglineProduct_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.ClientId, model.ClientId_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.WebhookId, model.ClientId_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.IgnoreOrderItems, model.IgnoreOrderItems_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.DescriptionTransaction, model.DescriptionTransaction_OverrideForStore, storeId, false);
            // Same per-store save as above, applied through the aliases to the same settings
            // object.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableShoppingCart, model.EnableShoppingCart_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.EnableCheckoutPage, model.EnableCheckoutPage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.SkipConfirmPage, model.SkipConfirmPage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalExpressCheckoutPaymentSettings, x => x.NotReadShippingAddress, model.NotReadShippingAddress_OverrideForStore, storeScope, false);

        // Fills in 75 when the amount has never been set and saves it globally. A value that is
        // already stored is left as it is.
        if (payPalSettings.PayPalProtectionAmount == null) {
            payPalSettings.PayPalProtectionAmount = 75;
            await _settingService.SaveSettingAsync(payPalSettings, x => x.PayPalProtectionAmount, 0, false);
        }

        // Fills in 115 when the percent has never been set, again saved globally and only when it
        // is missing.
        if (payPalSettings.PayPalProtectionPercent == null) {
            payPalSettings.PayPalProtectionPercent = 115;
            await _settingService.SaveSettingAsync(payPalSettings, x => x.PayPalProtectionPercent, 0, false);
        }

        //now clear settings cache
        await _settingService.ClearCacheAsync();

        // Also drops the cached dictionary of all settings, so the page rendered next and any
        // other reader load the values just saved.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // Called only after every setting has been saved and the caches cleared.
        await _testDataPlugin.RefreshRegisterAsync();

        // The settings are saved before this success message and before the check below, so a
        // warning never stops the save.
        var msg = await _localizationService.GetResourceAsync("Admin.Plugins.ZENDATRA.PayPalExpressCheckout.Configuration.Saved");
        SuccessNotification(msg);
        // Warns when none of the PayPal, Venmo or Pay Later cart buttons is enabled. The settings
        // are saved either way.
        if (!model.EnablePayPalButtonCart && !model.EnableVenmoButtonCart && !model.EnablePayLaterButtonCart) {
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync("Admin.Plugins.ZENDATRA.PayPalExpressCheckout.Configuration.OneOfTheButtonsMustBeEnable"),
                true
            );
        }

        // Re-renders the page through the GET action, which reloads the settings just saved and
        // shows the queued notifications.
        return await Configure();
    }

    /// <summary>
    /// Shares the Configure action name and is chosen when the form is posted with the
    /// "createwebhook" button.
    /// </summary>
    [CheckPermission("Configuration.ManagePaymentMethods")]
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("createwebhook")]
    public async Task<IActionResult> GetWebhookId(ConfigurationModel model) {
        // The posted model is not read. The credentials and the existing webhook id come from the
        // stored settings, so unsaved form edits do not affect the PayPal request.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var payPalSettings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeId);
        //save the new webhook id
        payPalSettings.WebhookId = await CreateWebHookAsync(payPalSettings);
        // Saves with override set to true, so the id is written for the current scope: the
        // selected store, or the shared value when the scope is 0.
        await _settingService.SaveSettingOverridablePerStoreAsync(payPalSettings, x => x.WebhookId, true, storeId);

        // Removes the cached settings dictionary so the page rendered below shows the new id.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // An empty id is the failure signal from CreateWebHookAsync, whose log entry holds the
        // details.
        if (string.IsNullOrEmpty(payPalSettings.WebhookId)) {
            var msg = await _localizationService.GetResourceAsync("Admin.Plugins.ZENDATRA.PayPalExpressCheckout.Configuration.RequestAWebhookIdErrors");
            ErrorNotification(msg);
        }

        // Renders the configuration page again with the stored id and any notifications queued
        // above.
        return await Configure();
    }

    [CheckPermission("Configuration.ManagePaymentMethods")]
    public IActionResult ClearLogFile() {
        // Clears the plugin log file through the logger and then returns the admin to the
        // configuration page.
        _zendatraLogger.ClearLogFile();
        return RedirectToAction("Configure", new { area = "Admin" });
    }

    [CheckPermission("Configuration.ManagePaymentMethods")]
    public async Task<IActionResult> GetLogFile() {
        // A null result means there is nothing to download, and the admin is sent back to the
        // configuration page without a message.
        var r = await _zendatraLogger.ReadAllBytesAsync();
        if (r != null) {
            // The log is sent as a generic binary download, named after the log file on disk.
            return File(r, "application/octet-stream", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
        }
        else {
            return RedirectToAction("Configure", new { area = "Admin" });
        }
    }

    /// <summary>
    /// Asks the plugin to renew the trial period and reports the outcome as notifications before
    /// going back to the configuration page.
    /// </summary>
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public async Task<IActionResult> ExtendTrial() {
        //renew trial period
        var renewed = await _testDataPlugin.RenewTrialPeriodAsync();
        if (!renewed) {
            // The renewal debug text is written to the log only while plugin logging is on. Each
            // error the plugin collected then becomes its own error notification.
            await ZENDATRALog(_testDataPlugin.GetDebug());

            if (_testDataPlugin.HasErrors()) {
                foreach (var error in _testDataPlugin.GetErrors())
                    ErrorNotification(error);
            }
        }
        else {
            // Only a successful renewal shows this localized success message.
            SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.ZENDATRA.PayPalExpressCheckout.Register.SimpleRedirectionMessage.2"));
        }

        // Every outcome ends with a redirect, so the notifications queued above show on the
        // reloaded configuration page.
        return RedirectToAction("Configure", new { area = "Admin" });
    }
}

/*
 * Carries the admin settings form for a PayPal checkout plugin in nopCommerce. It groups the
 * cart-page button settings, the product-page button settings, the API credentials and payment
 * behaviour, and the license details. Most values have a paired _OverrideForStore flag.
 * ActiveStoreScopeConfiguration records which store the form is editing, so one model serves both
 * the shared defaults and the per-store values. The dropdown option lists start empty, so the view
 * shows no choices until they are filled.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Models
{
    /// <summary>
    /// Being a record, two instances with the same property values compare equal. It inherits
    /// BaseNopModel and implements ISettingsModel so nopCommerce's settings pages can treat it as a
    /// store-scoped settings form.
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        /// <summary>
        /// Id of the store whose settings are shown. Under nopCommerce's store-scope convention, 0
        /// means the shared settings for all stores.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        #region Shopping cart
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableShoppingCart")]
        public bool EnableShoppingCart { get; set; }
        /// <summary>
        /// This is the pattern for every _OverrideForStore flag here: when a store scope is active,
        /// true means this field keeps a value for that store rather than taking the shared
        /// default.
        /// </summary>
        public bool EnableShoppingCart_OverrideForStore { get; set; }

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableCheckoutPage")]
		public bool EnableCheckoutPage { get; set; }
		public bool EnableCheckoutPage_OverrideForStore { get; set; }

		/// <summary>
		/// The cart and product colour fields share this resource key, so the label alone does not
		/// tell them apart. The same holds for the shape, size and tagline fields.
		/// </summary>
		[NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonColor")]
        public string ButtonColorCart { get; set; }
        public bool ButtonColorCart_OverrideForStore { get; set; }
        /// <summary>
        /// Holds the options for the dropdown bound to ButtonColorCart. It is initialised empty so
        /// enumerating it never meets null.
        /// </summary>
        public IList<SelectListItem> ButtonColorCartValues { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonShape")]
        public string ButtonShapeCart { get; set; }
        public bool ButtonShapeCart_OverrideForStore { get; set; }
        public IList<SelectListItem> ButtonShapeCartValues { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonSize")]
        public string ButtonSizeCart { get; set; }
        public bool ButtonSizeCart_OverrideForStore { get; set; }
        public IList<SelectListItem> ButtonSizeCartValues { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableTagline")]
        public bool EnableTaglineCart { get; set; }
        public bool EnableTaglineCart_OverrideForStore { get; set; }
        #endregion

        #region Product page
        /// <summary>
        /// Mirrors the cart region field for field, so any new cart button setting normally needs a
        /// product twin.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableProductView")]
        public bool EnableProductView { get; set; }
        public bool EnableProductView_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonColor")]
        public string ButtonColorProduct { get; set; }
        public bool ButtonColorProduct_OverrideForStore { get; set; }
        public IList<SelectListItem> ButtonColorProductValues { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonShape")]
        public string ButtonShapeProduct { get; set; }
        public bool ButtonShapeProduct_OverrideForStore { get; set; }
        public IList<SelectListItem> ButtonShapeProductValues { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ButtonSize")]
        public string ButtonSizeProduct { get; set; }
        public bool ButtonSizeProduct_OverrideForStore { get; set; }
        public IList<SelectListItem> ButtonSizeProductValues { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.EnableTagline")]
        public bool EnableTaglineProduct { get; set; }
        public bool EnableTaglineProduct_OverrideForStore { get; set; }
        #endregion

        #region Payments

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientId")]
        public string ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.ClientSecret")]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.WebhookId")]
        public string WebhookId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.AdditionalFeePercentage")]
		public bool AdditionalFeePercentage { get; set; }
		public bool AdditionalFeePercentage_OverrideForStore { get; set; }

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.IgnoreOrderItems")]
		public bool IgnoreOrderItems { get; set; }
		public bool IgnoreOrderItems_OverrideForStore { get; set; }

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.DescriptionTransaction")]
		public string DescriptionTransaction { get; set; }
		public bool DescriptionTransaction_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SkipConfirmPage")]
        public bool SkipConfirmPage { get; set; }
        public bool SkipConfirmPage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.NotReadShippingAddress")]
        public bool NotReadShippingAddress { get; set; }
        public bool NotReadShippingAddress_OverrideForStore { get; set; }

        /// <summary>
        /// None of the toggles from here through UseLocal carries a NopResourceDisplayName, so the
        /// model attaches no localized label to them.
        /// </summary>
        public bool EnablePayPalButtonCart { get; set; }
        public bool EnablePayPalButtonCart_OverrideForStore { get; set; }

        public bool EnableVenmoButtonCart { get; set; }
        public bool EnableVenmoButtonCart_OverrideForStore { get; set; }

        public bool EnablePayLaterButtonCart { get; set; }
        public bool EnablePayLaterButtonCart_OverrideForStore { get; set; }

        public bool EnablePayLaterMessageCart { get; set; }
        public bool EnablePayLaterMessageCart_OverrideForStore { get; set; }

        public bool UseLocal { get; set; }
        public bool UseLocal_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.showDebugInfo")]
        public bool showDebugInfo { get; set; }
        #endregion

        #region License
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalExpressCheckout.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// IsRegisted, LicenseStatus and TrialPeriodEnd carry no display-name attribute.
        /// </summary>
        public bool IsRegisted { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Nullable, so an absent trial end is null rather than DateTime's default value.
        /// </summary>
        public DateTime? TrialPeriodEnd { get; set; }
        #endregion
    }
}

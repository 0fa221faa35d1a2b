using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Catalog;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Components
{
	[ViewComponent (Name = "PayPalExpressCheckoutButton")]
	public class PayPalExpressCheckoutButtonViewComponent : NopViewComponent
	{
		public PayPalExpressCheckoutButtonViewComponent(
			IShoppingCartService shoppingCartService,
			IProductService productService,
			IOrderProcessingService orderProcessingService,
			IOrderTotalCalculationPayPalService orderTotalCalculationPayPalService,
			IGenericAttributeService genericAttributeService,
			ICustomerService customerService,
			ICountryService countryService,
			IAddressService addressService,
			IWorkContext workContext,
			IStoreContext storeContext,
			IPaymentPluginManager paymentPluginManager,
			IHttpContextAccessor httpContextAccessor,
			RewardPointsSettings rewardPointsSettings,
			OrderSettings orderSettings,
			CustomerSettings customerSettings,
			PayPalExpressCheckoutPaymentSettings paypalPaymentSettings)
		{
			_productService = productService;
			_shoppingCartService = shoppingCartService;
			_orderProcessingService = orderProcessingService;
			_orderTotalCalculationPayPalService = orderTotalCalculationPayPalService;
			_genericAttributeService = genericAttributeService;
			_customerService = customerService;
			_countryService = countryService;
			_addressService = addressService;
			_workContext = workContext;
			_storeContext = storeContext;
			_paymentPluginManager = paymentPluginManager;
			_httpContextAccessor = httpContextAccessor;
			_rewardPointsSettings = rewardPointsSettings;
			_orderSettings = orderSettings;
			_customerSettings = customerSettings;
			_paypalPaymentSettings = paypalPaymentSettings;
			_showDebugInfo = _paypalPaymentSettings.showDebugInfo;
			_logger = new ZENDATRALogger(_showDebugInfo);
		}

		/// <returns>A task that represents the asynchronous operation</returns>
		/// The task result contains the result
		private async Task<bool> CheckPaymentMethod()
		{
			if (await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) is not PayPalExpressCheckoutPaymentProcessor processor ||
				!_paymentPluginManager.IsPluginActive(processor)) // There is no checking whether the certain Payment Plugin is active. This is why I added this check. 
				return false;

			return true;
		}
		protected async Task<PayPalButtonModel> PreparePayPalButtonModelAsync(bool isProduct)
		{
			var country = "";
			var customer = await _workContext.GetCurrentCustomerAsync();
			if (customer != null)
			{
				var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
				if (billingAddress != null)
				{
					var tmpCountry = await _countryService.GetCountryByIdAsync(billingAddress.CountryId ?? 0);
					country = tmpCountry?.TwoLetterIsoCode;
				}
			}

			var model = new PayPalButtonModel()
			{
				Language = (await _workContext.GetWorkingLanguageAsync()).LanguageCulture,
				Mode = _paypalPaymentSettings.UseSandbox ? "sandbox" : "live",
				Country = country
			};

			if (isProduct)
			{
				model.ButtonColor = _paypalPaymentSettings.ButtonColorProduct.ToString().ToLower();
				model.ButtonShape = _paypalPaymentSettings.ButtonShapeProduct.ToString().ToLower();
				model.ButtonSize = _paypalPaymentSettings.ButtonSizeProduct.ToString().ToLower();
				model.EnableTagline = _paypalPaymentSettings.EnableTaglineProduct;
			}
			else
			{
				model.ButtonColor = _paypalPaymentSettings.ButtonColorCart.ToString().ToLower();
				model.ButtonShape = _paypalPaymentSettings.ButtonShapeCart.ToString().ToLower();
				model.ButtonSize = _paypalPaymentSettings.ButtonSizeCart.ToString().ToLower();
				model.EnableTagline = _paypalPaymentSettings.EnableTaglineCart;
			}

			return model;
		}

		async Task WriteDebugMessage(string message)
		{
			if (_showDebugInfo && _logger != null)
				await _logger.LogMessageAsync(message);
		}

		/// <summary>
		/// Invoke view component
		/// </summary>
		/// <param name="page">Page path</param>
		/// <returns>
		/// A task that represents the asynchronous operation
		/// The task result contains the view component result
		/// </returns>
		public async Task<IViewComponentResult> ExpressCheckoutButtonAsync(string page)
		{
			var customer = await _workContext.GetCurrentCustomerAsync();
			var store = await _storeContext.GetCurrentStoreAsync();
			var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

			if (!cart.Any())
			{
				if (_showDebugInfo) await WriteDebugMessage($"-> cart EMPTY");
				return Content("");
			}

			var cartProductIds = cart.Select(ci => ci.ProductId).ToArray();

			var downloadableProductsRequireRegistration =
				_customerSettings.RequireRegistrationForDownloadableProducts && await _productService.HasAnyDownloadableProductAsync(cartProductIds);

			if (await _customerService.IsGuestAsync(customer) && (!_orderSettings.AnonymousCheckoutAllowed || downloadableProductsRequireRegistration))
			{
				if (_showDebugInfo) await WriteDebugMessage($"-> anonymous checkout is not allowed ");
				return Content("");
			}

			if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
			{
				if (_showDebugInfo) await WriteDebugMessage($"-> Min order sub-total not reached. The total is lower that setings min-subtotal.");
				return Content("");
			}

			foreach (var sci in cart)
			{
				var product = await _productService.GetProductByIdAsync(sci.ProductId);
				var sciWarnings = await _shoppingCartService
					.GetShoppingCartItemWarningsAsync(customer, sci.ShoppingCartType, product, sci.StoreId,
						sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc,
						sci.Quantity, false, sci.Id, true, true, true, true, true);
				if (sciWarnings.Any())
				{
					if (_showDebugInfo) await WriteDebugMessage("-> error " + string.Join("*", sciWarnings));
					return Content("");
				}
			}

			if (page.Contains("shoppingcart") && _rewardPointsSettings.Enabled)
			{
				await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, false, store.Id);
			}

			var (orderTotalInCarrencyValue, orderTotalInPrimaryCurrencyValue) = await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(cart);

			if (orderTotalInPrimaryCurrencyValue.HasValue && orderTotalInPrimaryCurrencyValue.Value == decimal.Zero)
			{
				if (_showDebugInfo) await WriteDebugMessage($"-> cart total is zero");
				return Content("");
			}
			else if (!orderTotalInPrimaryCurrencyValue.HasValue && orderTotalInCarrencyValue == decimal.Zero)
			{
				if (_showDebugInfo) await WriteDebugMessage($"-> cart total is zero");
				return Content("");
			}

			var model = await PreparePayPalButtonModelAsync(false);
			model.cssstyle = "";
			if (!string.IsNullOrWhiteSpace(page))
			{
				if (page.Contains("checkout/billingaddress"))
				{
					model.cssstyle = "btn-pp-checkout-pagescheckout";
					model.IsCheckout = true;
					model.CheckoutButton = CheckoutButtonType.Checkout;
				}
				if (page.Contains("shoppingcart"))
				{
					model.cssstyle = "cart-pp-button";
					model.IsCheckout = false;
					model.CheckoutButton = CheckoutButtonType.ShoppingCart;
				}
				if (page.Contains("checkout/paymentinfo"))
				{
					model.cssstyle = "btn-pp-checkout-pagescheckout";
					model.IsCheckout = true;
					model.CheckoutButton = CheckoutButtonType.PaymentInfo;
				}
			}

			var paypalErrors = _httpContextAccessor.HttpContext.Session.Get<PayPalExpressCheckoutError>("PayPalError");
			if (paypalErrors != null)
			{
				((List<string>)model.Warnings).AddRange(paypalErrors.Warnings);
				_httpContextAccessor.HttpContext.Session.Remove("PayPalError");
			}

			var viewPath = await ResolveViewPathHelper.GetViewPathAsync("~/Plugins/Payments.PayPalExpressCheckout/Views/PublicInfo.cshtml");
			return View(viewPath, model);
		}

		/// <param name="widgetZone">Widget zone name</param>
		/// <param name="additionalData">Additional data</param>
		/// <returns>A task that represents the asynchronous operation; the task result contains the view component result</returns>
		public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
		{
			if (string.IsNullOrWhiteSpace(widgetZone)) // Public Info
			{
				if (_paypalPaymentSettings.EnableCheckoutPage && !_paypalPaymentSettings.EnableShoppingCart)
				{
					if (!await CheckPaymentMethod())
						return Content("");

					return await ExpressCheckoutButtonAsync("/checkout/paymentmethod");
				}
				if (!_paypalPaymentSettings.EnableShoppingCart)
					return Content("");

				if (!await CheckPaymentMethod())
					return Content("");

				return await ExpressCheckoutButtonAsync("/shoppingcart ");
			}

			switch (widgetZone)
			{
				case PublicWidgetZones.OrderSummaryContentAfter:
				case PublicWidgetZones.ProductBoxAddinfoBefore:
				case PublicWidgetZones.ProductBoxAddinfoAfter:
					{
						var controller = "";
						try
						{
							controller = (string)RouteData.Values["controller"];
						}
						catch
						{
							return Content("");
						}
						if (_showDebugInfo) await WriteDebugMessage("-> widgetZone=" + widgetZone + ", controller=" + controller);

						if (string.IsNullOrWhiteSpace(controller))
							return Content("");

						if (!controller.Contains("checkout/billingaddress", StringComparison.InvariantCultureIgnoreCase))
							return Content("");

						var viewPath = await ResolveViewPathHelper.GetViewPathAsync("~/Plugins/Payments.PayPalExpressCheckout/Views/Empty.cshtml");
						return View(viewPath);
					}

				case PublicWidgetZones.ProductDetailsBottom:
					{
						if (!_paypalPaymentSettings.EnableProductView)
							return Content("");

						var productId = 0;
						try
						{
							if (additionalData != null)
							{
								if (additionalData is int)
								{
									productId = (int)additionalData;
								}
								if (additionalData is ProductDetailsModel.AddToCartModel)
								{
									productId = ((ProductDetailsModel.AddToCartModel)additionalData).ProductId;
								}
							}
						}
						catch
						{
							productId = 0;
						}
						if (productId == 0)
							return Content("");

						var product = await _productService.GetProductByIdAsync(productId);
						if (product == null || product.Deleted || !product.Published || product.Price == decimal.Zero || product.ProductType != ProductType.SimpleProduct)
							return Content("");

						if (product.ParentGroupedProductId != 0 && !product.VisibleIndividually)
							return Content("");

						var downloadableProductsRequireRegistration =
							_customerSettings.RequireRegistrationForDownloadableProducts && product.IsDownload;

						if (await _customerService.IsGuestAsync(await _workContext.GetCurrentCustomerAsync()) && (!_orderSettings.AnonymousCheckoutAllowed || downloadableProductsRequireRegistration))
						{
							return Content("");
						}

						var model = await PreparePayPalButtonModelAsync(true);
						model.ProductId = productId;

						var viewPath = await ResolveViewPathHelper.GetViewPathAsync("~/Plugins/Payments.PayPalExpressCheckout/Views/InProduct.cshtml");
						return View(viewPath, model);
					}

				case PublicWidgetZones.OrderSummaryContentBefore:
				case PublicWidgetZones.CheckoutBillingAddressBottom:
					{
						if (!_paypalPaymentSettings.EnableCheckoutPage)
							return Content("");

						if (!await CheckPaymentMethod())
							return Content("");

						return await ExpressCheckoutButtonAsync("checkout/billingaddress");
					}
				default:
					{
						return Content("");
					}
			}
		}

		#region Fields

		private readonly IProductService _productService;
		private readonly IShoppingCartService _shoppingCartService;
		private readonly IOrderProcessingService _orderProcessingService;
		private readonly IOrderTotalCalculationPayPalService _orderTotalCalculationPayPalService;
		private readonly IGenericAttributeService _genericAttributeService;
		private readonly ICustomerService _customerService;
		private readonly ICountryService _countryService;
		private readonly IAddressService _addressService;
		private readonly IWorkContext _workContext;
		private readonly IStoreContext _storeContext;
		private readonly IPaymentPluginManager _paymentPluginManager;
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly RewardPointsSettings _rewardPointsSettings;
		private readonly OrderSettings _orderSettings;
		private readonly CustomerSettings _customerSettings;
		private readonly PayPalExpressCheckoutPaymentSettings _paypalPaymentSettings;
		private bool _showDebugInfo = false;
		private readonly ZENDATRALogger _logger;

		#endregion
	}
}

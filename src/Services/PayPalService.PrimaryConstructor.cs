using MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Utilities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using static MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain.Api;
using static MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain.PayPal;
using static MelveVo.Plugin.Payments.PayPalExpressCheckout.PayPalExpressCheckoutDefaults;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

public partial class PayPalService(CommonSettings commonSettings,
    IAddressService addressService,
    IApiService apiService,
    ICheckoutAttributeFormatter checkoutAttributeFormatter,
    ICheckoutAttributeParser checkoutAttributeParser,
    ICountryService countryService,
    ICurrencyService currencyService,
    ICustomerService customerService,
    ICustomerActivityService customerActivityService,
    IGenericAttributeService genericAttributeService,
    IHttpContextAccessor httpContextAccessor,
    ILocalizationService localizationService,
    INopDataProvider nopDataProvider,
    IOrderService orderService,
    IPaymentService paymentService,
    IProductAttributeParser productAttributeParser,
    IProductService productService,
    IShoppingCartService shoppingCartService,
    IStateProvinceService stateProvinceService,
    ITaxService taxService,
    IWebHelper webHelper) : IPayPalService
{ }

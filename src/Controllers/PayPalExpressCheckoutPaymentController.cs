/*
 * A nopCommerce payment controller for a PayPal express checkout flow. It receives its services
 * and settings through constructor injection, then reads a debug flag and protection limits from
 * the plugin settings. Checkout attributes posted in a form are turned into one attribute XML
 * string, pruned by their conditions and stored on the current customer. Errors are logged as a
 * warning, optionally written to a debug log, and shown in an error view whose path is resolved at
 * run time. Other helpers look up a customer by email, compare a stored address with the one
 * PayPal returned, and check the PayPal totals against the cart total that nopCommerce computes,
 * reporting problems as warnings rather than exceptions.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Tax;
using Nop.Web.Framework;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        #region Fields

        /// <summary>
        /// Services and settings are supplied by the framework's dependency injection and assigned
        /// once in the constructor; none of them is reassigned afterwards.
        /// </summary>
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly IShippingService _shippingService;
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly IAddressService _addressService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly ILocalizationService _localizationService;
        private readonly IPayPalService _paypalService;
        private readonly ICheckoutAttributeService _checkoutAttributeService;
        private readonly ICheckoutAttributeParser _checkoutAttributeParser;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ICurrencyService _currencyService;
        private readonly ITaxService _taxService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IOrderTotalCalculationPayPalService _orderTotalCalculationPayPalService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IDownloadService _downloadService;
        private readonly IShippingPluginManager _shippingPluginManager;
        private readonly IPickupPluginManager _pickupPluginManager;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IPriceFormatter _priceFormatter;
        private readonly ILogger _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly RewardPointsSettings _rewardPointsSettings;
        private readonly OrderSettings _orderSettings;
        private readonly ShippingSettings _shippingSettings;
        private readonly CustomerSettings _customerSettings;
        private readonly AddressSettings _addressSettings;
        private readonly PayPalExpressCheckoutPaymentSettings _payPalExpressCheckoutPaymentSettings;
        private readonly IStaticCacheManager _cacheManager;

        /// <summary>
        /// Tolerance used by ValidateShoppingCart: the PayPal order total must lie within the
        /// nopCommerce cart total plus or minus this amount. With the default of 75 and a cart
        /// total of 200, any PayPal total from 125 to 275 passes this check.
        /// </summary>
        private decimal PayPalProtectionAmount = 75.0M;
        /// <summary>
        /// Default percentage, replaced in the constructor when the plugin setting holds a value.
        /// </summary>
        private decimal PayPalProtectionPercent = 115.0M;
        /// <summary>
        /// Starts true and is switched to false in the constructor as soon as either protection
        /// setting is configured.
        /// </summary>
        private bool _autoCreateAccess = true;
        /// <summary>
        /// Copied from the plugin settings in the constructor; when true, ErrorMessage also writes
        /// the error text through the extra logger.
        /// </summary>
        private bool _showDebugInformation = false;
        /// <summary>
        /// Created in the constructor with the debug flag; ErrorLogAsync writes through it.
        /// </summary>
        private ZENDATRALogger _zendatraLogger = null;

        #endregion

        #region Ctor

        /// <summary>
        /// The body first stores every injected dependency, then derives the debug flag, the extra
        /// logger and the protection values from the plugin settings.
        /// </summary>
        public PayPalExpressCheckoutPaymentController(
            IProductService productService,
            IOrderService orderService,
            ICustomerService customerService,
            IShippingService shippingService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            IAddressService addressService,
            IOrderProcessingService orderProcessingService,
            ILocalizationService localizationService,
            IPayPalService payPalService,
            ICheckoutAttributeService checkoutAttributeService,
            ICheckoutAttributeParser checkoutAttributeParser,
            IGenericAttributeService genericAttributeService,
            ICurrencyService currencyService,
            ITaxService taxService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IOrderTotalCalculationPayPalService orderTotalCalculationPayPalService,
            IShoppingCartService shoppingCartService,
            IDownloadService downloadService,
            IShippingPluginManager shippingPluginManager,
            IPickupPluginManager pickupPluginManager,
            IWorkContext workContext,
            IStoreContext storeContext,
            IPriceFormatter priceFormatter,
            ILogger logger,
            IHttpContextAccessor httpContextAccessor,
            RewardPointsSettings rewardPointsSettings,
            OrderSettings orderSettings,
            ShippingSettings shippingSettings,
            CustomerSettings customerSettings,
            AddressSettings addressSettings,
            PayPalExpressCheckoutPaymentSettings paypalPaymentSettings,
            IStaticCacheManager cacheManager)
        {
            _productService = productService;
            _orderService = orderService;
            _shippingService = shippingService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _addressService = addressService;
            _customerService = customerService;
            _orderProcessingService = orderProcessingService;
            _localizationService = localizationService;
            _paypalService = payPalService;
            _checkoutAttributeService = checkoutAttributeService;
            _checkoutAttributeParser = checkoutAttributeParser;
            _genericAttributeService = genericAttributeService;
            _currencyService = currencyService;
            _taxService = taxService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _orderTotalCalculationPayPalService = orderTotalCalculationPayPalService;
            _shoppingCartService = shoppingCartService;
            _downloadService = downloadService;
            _shippingPluginManager = shippingPluginManager;
            _pickupPluginManager = pickupPluginManager;
            _workContext = workContext;
            _storeContext = storeContext;
            _priceFormatter = priceFormatter;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _rewardPointsSettings = rewardPointsSettings;
            _orderSettings = orderSettings;
            _shippingSettings = shippingSettings;
            _customerSettings = customerSettings;
            _addressSettings = addressSettings;
            _payPalExpressCheckoutPaymentSettings = paypalPaymentSettings;
            _cacheManager = cacheManager;

            // The flag has to be read before the logger is created, because the logger receives it
            // as a constructor argument.
            _showDebugInformation = _payPalExpressCheckoutPaymentSettings.showDebugInfo;
            _zendatraLogger = new ZENDATRALogger(_showDebugInformation);

            // Both protection settings are nullable. A configured value replaces the field
            // default, and either one alone is enough to turn _autoCreateAccess off.
            if (_payPalExpressCheckoutPaymentSettings.PayPalProtectionAmount != null)
            {
                PayPalProtectionAmount = (decimal)_payPalExpressCheckoutPaymentSettings.PayPalProtectionAmount;
                _autoCreateAccess = false;
            }

            if (_payPalExpressCheckoutPaymentSettings.PayPalProtectionPercent != null)
            {
                PayPalProtectionPercent = (decimal)_payPalExpressCheckoutPaymentSettings.PayPalProtectionPercent;
                _autoCreateAccess = false;
            }
        }

        #endregion

        /// <summary>
        /// Interpolating the message turns a null message into an empty string before it is passed
        /// to the extra logger.
        /// </summary>
        private async Task ErrorLogAsync(string message)
        {
            await _zendatraLogger.LogMessageAsync($"{message}");
        }

        /// <summary>
        /// Adds an internal note that the customer cannot see, stamped with the current UTC time.
        /// It reads order.Id, so the order should already be stored.
        /// </summary>
        protected virtual async Task AddOrderNoteAsync(Order order, string note)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Builds the checkout attribute XML in two passes. The first pass reads each attribute's
        /// value from the form, and the second drops attributes whose conditions fail, so every
        /// condition is judged against the full selection. The result is saved for the current
        /// customer and store, replacing any earlier value. A null cart or form throws
        /// ArgumentNullException.
        /// </summary>
        protected virtual async Task ParseAndSaveCheckoutAttributesAsync(IList<ShoppingCartItem> cart, IFormCollection form)
        {
            if (cart == null)
                throw new ArgumentNullException(nameof(cart));

            if (form == null)
                throw new ArgumentNullException(nameof(form));

            var attributesXml = string.Empty;

            // When nothing in the cart needs shipping, attributes marked as shippable are not
            // loaded, so they are neither read nor saved.
            var isShippable = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
            var excludeShippableAttributes = !isShippable;

            //existing checkout attributes
            var checkoutAttributes = await _checkoutAttributeService.GetAllCheckoutAttributesAsync((await _storeContext.GetCurrentStoreAsync()).Id, excludeShippableAttributes);
            foreach (var attribute in checkoutAttributes)
            {
                // The form field name is the shared prefix followed by the attribute id; for
                // example, attribute 7 is read from the prefix followed by 7.
                var controlId = $"{NopCheckoutAttributeDefaults.ControlIdPrefix}{attribute.Id}";
                switch (attribute.AttributeControlType)
                {
                    case AttributeControlType.DropdownList:
                    case AttributeControlType.RadioList:
                    case AttributeControlType.ColorSquares:
                    case AttributeControlType.ImageSquares:
                        {
                            // Single-choice controls post one value id. int.Parse throws on a
                            // non-numeric value, and ids of zero or below are ignored.
                            var ddlAttributes = form[controlId];
                            if (!StringValues.IsNullOrEmpty(ddlAttributes))
                            {
                                var selectedAttributeId = int.Parse(ddlAttributes);
                                if (selectedAttributeId > 0)
                                    attributesXml = _checkoutAttributeParser.AddCheckoutAttribute(attributesXml,
                                        attribute, selectedAttributeId.ToString());
                            }
                        }
                        break;
                    case AttributeControlType.Checkboxes:
                        {
                            var cblAttributes = form[controlId];
                            if (!StringValues.IsNullOrEmpty(cblAttributes))
                            {
                                // Checkbox groups post a comma-separated list: "3,5" adds values 3
                                // and 5, and empty entries such as the one in "3,,5" are dropped.
                                foreach (var item in cblAttributes
                                    .ToString()
                                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    var selectedAttributeId = int.Parse(item);
                                    if (selectedAttributeId > 0)
                                        attributesXml = _checkoutAttributeParser.AddCheckoutAttribute(attributesXml,
                                            attribute, selectedAttributeId.ToString());
                                }
                            }
                        }
                        break;
                    case AttributeControlType.ReadonlyCheckboxes:
                        {
                            // Read-only checkboxes are taken from the database rather than the
                            // form, so every pre-selected value is added regardless of what was
                            // posted.
                            var values = await _checkoutAttributeService.GetCheckoutAttributeValuesAsync(attribute.Id);
                            foreach (var selectedAttributeId in values.Where(v => v.IsPreSelected).Select(v => v.Id).ToList())
                            {
                                attributesXml = _checkoutAttributeParser.AddCheckoutAttribute(attributesXml,
                                    attribute, selectedAttributeId.ToString());
                            }
                        }
                        break;
                    case AttributeControlType.TextBox:
                    case AttributeControlType.MultilineTextbox:
                        {
                            var txtAttribute = form[controlId];
                            if (!StringValues.IsNullOrEmpty(txtAttribute))
                            {
                                // The trim happens after the emptiness check, so input made only
                                // of spaces is still added, as an empty string.
                                var enteredText = txtAttribute.ToString().Trim();
                                attributesXml = _checkoutAttributeParser.AddCheckoutAttribute(attributesXml,
                                    attribute, enteredText);
                            }
                        }
                        break;
                    case AttributeControlType.Datepicker:
                        {
                            // The date arrives as three separate fields. A missing or invalid
                            // part, such as month 13 or 30 February, throws inside the try block
                            // and leaves the date null, so the attribute is skipped. A valid date
                            // is stored in the current culture's long date format.
                            var date = form[controlId + "_day"];
                            var month = form[controlId + "_month"];
                            var year = form[controlId + "_year"];
                            DateTime? selectedDate = null;
                            try
                            {
                                selectedDate = new DateTime(int.Parse(year), int.Parse(month), int.Parse(date));
                            }
                            catch
                            {
                            }

                            if (selectedDate.HasValue)
                            {
                                attributesXml = _checkoutAttributeParser.AddCheckoutAttribute(attributesXml,
                                    attribute, selectedDate.Value.ToString("D"));
                            }
                        }
                        break;
                    case AttributeControlType.FileUpload:
                        {
                            // Only a download that is actually found is added, and the Guid stored
                            // is the one taken from that download.
                            Guid.TryParse(form[controlId], out var downloadGuid);
                            var download = await _downloadService.GetDownloadByGuidAsync(downloadGuid);
                            if (download != null)
                            {
                                attributesXml = _checkoutAttributeParser.AddCheckoutAttribute(attributesXml,
                                    attribute, download.DownloadGuid.ToString());
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            //validate conditional attributes (if specified)
            foreach (var attribute in checkoutAttributes)
            {
                // A null result means the attribute has no condition and is kept; only an explicit
                // false removes it from the XML.
                var conditionMet = await _checkoutAttributeParser.IsConditionMetAsync(attribute, attributesXml);
                if (conditionMet.HasValue && !conditionMet.Value)
                    attributesXml = _checkoutAttributeParser.RemoveCheckoutAttribute(attributesXml, attribute);
            }

            //save selected attributes
            await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
                NopCustomerDefaults.CheckoutAttributes,
                attributesXml, (await _storeContext.GetCurrentStoreAsync()).Id);
        }

        /// <summary>
        /// Routable action that renders the ErrorMessage view at the path returned by the helper,
        /// passing the model's warnings to it.
        /// </summary>
        public async Task<IActionResult> ErrorMessage(ErrorMessageModel model)
        {
            string ViewPath = await ResolveViewPathHelper.GetViewPathAsync("ErrorMessage");
            return View(ViewPath, model);
        }

        /// <summary>
        /// Excluded from routing so that code inside the controller can call it directly. The
        /// warning is always written to the nopCommerce log together with the exception. The
        /// message becomes the model's only warning, and the view is rendered through the action
        /// overload.
        /// </summary>
        [NonAction]
        public async Task<IActionResult> ErrorMessage(string errorMessage, Exception exc = null)
        {
            await _logger.WarningAsync(errorMessage, exc);

            ErrorMessageModel errorModel = new ErrorMessageModel();
            errorModel.Warnings.Add(errorMessage);

            if (_showDebugInformation)
            {
                // In debug mode only the message and the exception's Message text are written to
                // the extra logger; the stack trace is not included.
                StringBuilder sbError = new StringBuilder();
                sbError.AppendLine(errorMessage);
                if (exc != null)
                {
                    sbError.AppendLine($"Exception:{exc.Message}");
                }
                await ErrorLogAsync(sbError.ToString());
            }


            return await ErrorMessage(errorModel);
        }

        /// <summary>
        /// At this stage we are certain we have a PayPal response containing a Payer ID.
        /// We want to know if this is a new PayPal customer or someone we already know.
        /// Customer must provide an email address.
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        private async Task<Customer> GetCustomerFromPayPalAsync(string email)
        {
            Customer customer = null;

            // Returns whatever the email lookup yields. Callers must handle a null result when no
            // customer matches.
            customer = await _customerService.GetCustomerByEmailAsync(email);

            return customer;
        }

        /// <summary>
        /// Logs the call with the customer attached, and returns early for a null customer.
        /// Otherwise it sets a new Guid and the given email on the object in memory only; nothing
        /// is saved here, so the caller has to persist the change.
        /// </summary>
        private async Task CreateNopCustomer(Customer customer, string email)
        {
            await _logger.InformationAsync("CreateNopCustomer()", null, customer);

            if (customer == null)
                return;

            //set some of customer properties
            customer.CustomerGuid = Guid.NewGuid();
            customer.Email = email;
        }

        /// <summary>
        /// Method to compare nopCommerce CartTotals to PayPal CartTotals
        /// If they are out of sync by more than +- $1.50 then Log the event and rebuild the PayPal OrderTotal
        /// </summary>
        /// <param name="nopOrderTotal"></param>
        /// <param name="paypalOrderTotal"></param>
        /// <returns></returns>
        private async Task<string> CheckCartTotals(decimal nopOrderTotal, decimal paypalOrderTotal)
        {
            await _logger.InformationAsync("CheckCartTotals()");

            decimal nopTotal;
            decimal pypTotal;

            nopTotal = nopOrderTotal;
            pypTotal = paypalOrderTotal;
            //Get the difference
            var totalDiff = nopTotal - pypTotal;

            //Check if the difference is + - 
            if (Math.Abs(totalDiff) > Convert.ToDecimal(1.5))
            {
                await _logger.InformationAsync(string.Format("CheckCartTotals:Diff={0}", totalDiff.ToString("N2")));

                //now we need to reset the cartTotals
                paypalOrderTotal = nopOrderTotal;
            }

            // N2 formats with the current culture's separators; for example, 1234.5 becomes
            // "1,234.50" under en-US.
            return paypalOrderTotal.ToString("N2");
        }

        /// <summary>
        /// Two nulls count as equal, and one null never equals a string. Otherwise the values are
        /// compared after trimming and with case kept, so " Main St" matches "Main St" but "main
        /// st" does not.
        /// </summary>
        private bool IsSameValue(string first, string second)
        {
            if (first == null && second == null)
                return true;

            if (first == null || second == null)
                return false;

            if (first.Trim() != second.Trim())
                return false;

            return true;
        }

        /// <summary>
        /// Check the customer addresses to determine if they have changed.
        /// An example would be different addresses for the shipping rate calculation
        /// </summary>
        /// <param name="address1"></param>
        /// <param name="paypaAddress"></param>
        /// <param name="checkEmail"></param>
        /// <returns></returns>
        private async Task<bool> CheckingCustomerAddresses(Address address1, PayPalPaymentResult.PayPalAddress paypaAddress, bool checkEmail = true)
        {
            // A null id is mapped to 0 before the lookup. The country and state loaded here come
            // from the stored address and are used only in the mismatch log text.
            var stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync((int)(address1.StateProvinceId == null ? 0 : address1.StateProvinceId));
            var country = await _countryService.GetCountryByIdAsync((int)(address1.CountryId == null ? 0 : address1.CountryId));
            // The comparison address takes street lines, city, country, state and postal code from
            // PayPal and copies company, email, fax, names and phone from the stored address. As a
            // result, only the PayPal-sourced fields can differ in the field checks below.
            var PaypalAddress = new Nop.Core.Domain.Common.Address
            {
                Address1 = paypaAddress.Address1,
                Address2 = paypaAddress.Address2,
                City = paypaAddress.City,
                Company = address1.Company,
                CountryId = paypaAddress.CountryId,
                StateProvinceId = paypaAddress.StateProvinceId,
                CreatedOnUtc = DateTime.Now,
                Email = address1.Email,
                FaxNumber = address1.FaxNumber,
                FirstName = address1.FirstName,
                LastName = address1.LastName,
                PhoneNumber = address1.PhoneNumber,
                ZipPostalCode = paypaAddress.ZipPostalCode,
            };

            StringBuilder sb = new StringBuilder();
            var mismatch = false;

            // Check to see if addreses match.
            //This is here since it is possible a registered user has different
            //shipping and billing information
            //Check PayPal Address against incoming address
            if (!IsSameValue(PaypalAddress.Address1, address1.Address1))
            {
                mismatch = true;
                sb.Append("Line 1 did not Match<br is>");
                sb.Append($"IncomingAddress.Address1={PaypalAddress.Address1} {Environment.NewLine}");
                sb.Append($"CustomerAddress.Address1={address1.Address1}<br />");

            }
            if (!IsSameValue(PaypalAddress.Address2, address1.Address2))
            {
                mismatch = true;
                sb.Append("Line 2 did not Match<br is>");
                sb.Append($"IncomingAddress.Address2={PaypalAddress.Address2} {Environment.NewLine}");
                sb.Append($"CustomerAddress.Address2={address1.Address2}<br />");
            }
            if (!IsSameValue(PaypalAddress.City, address1.City))
            {
                mismatch = true;
                sb.Append("City did not Match<br is>");
                sb.Append($"IncomingAddress.City={PaypalAddress.City} {Environment.NewLine}");
                sb.Append($"CustomerAddress.City={address1.City}<br />");
            }
            // Country and state are compared as nullable ints, so a null id and an id of 0 count
            // as different.
            if (PaypalAddress.CountryId != address1.CountryId)
            {
                mismatch = true;
                sb.Append("Country did not Match<br is>");
                sb.Append($"IncomingAddress.Country={country?.Name} {Environment.NewLine}");
                sb.Append($"CustomerAddress.Country={country?.Name}<br />");
            }
            if (PaypalAddress.StateProvinceId != address1.StateProvinceId)
            {
                mismatch = true;
                sb.Append("State did not Match<br is>");
                sb.Append($"IncomingAddress.StateProvince.Name={stateProvince?.Name} {Environment.NewLine}");
                sb.Append($"CustomerAddress.StateProvince.Name={stateProvince?.Name}<br />");
            }

            // Both emails are lower-cased first, which makes this check case-insensitive; passing
            // false for checkEmail skips it entirely.
            if (checkEmail && !IsSameValue(PaypalAddress.Email?.ToLower(), address1.Email?.ToLower()))
            {
                mismatch = true;
                sb.Append("Email did not Match<br is>");
                sb.Append($"IncomingAddress.Email={Convert.ToString(PaypalAddress.Email)} {Environment.NewLine}");
                sb.Append($"OrigionalAddress.Email={address1.Email?.ToLower()}<br />");
            }
            if (!IsSameValue(PaypalAddress.FaxNumber, address1.FaxNumber))
            {
                mismatch = true;
                sb.Append("Fax did not Match<br is>");
                sb.Append($"IncomingAddress.FaxNumber={Convert.ToString(PaypalAddress.FaxNumber)} {Environment.NewLine}");
                sb.Append($"OrigionalAddress.FaxNumber={Convert.ToString(address1.FaxNumber)}<br />");
            }

            if (!IsSameValue(PaypalAddress.FirstName, address1.FirstName))
            {
                mismatch = true;
                sb.Append("FirstName did not Match<br is>");
                sb.Append($"IncomingAddress.FirstName={PaypalAddress.FirstName} {Environment.NewLine}");
                sb.Append($"OrigionalAddress.FirstName={address1.FirstName}<br />");
            }
            if (!IsSameValue(PaypalAddress.LastName, address1.LastName))
            {
                mismatch = true;
                sb.Append("LastName did not Macth<br/>");
                sb.Append($"PaypalAddress.LastName={PaypalAddress.LastName} {Environment.NewLine}");
                sb.Append($"CustomerAddress.LastName={address1.LastName}<br/>");
            }
            if (!IsSameValue(PaypalAddress.PhoneNumber, address1.PhoneNumber))
            {
                mismatch = true;
                sb.Append("Phone did not Match<br is>");
                sb.Append($"PaypalAddress.PhoneNumber={Convert.ToString(PaypalAddress.PhoneNumber)} {Environment.NewLine}");
                sb.Append($"Address1.PhoneNumber={Convert.ToString(address1.PhoneNumber)}<br />");
            }
            if (!IsSameValue(PaypalAddress.ZipPostalCode, address1.ZipPostalCode))
            {
                mismatch = true;
                sb.Append("ZipPostalCode did not Match<br is>");
                sb.Append($"PaypalAddress.ZipPostalCode={Convert.ToString(PaypalAddress.ZipPostalCode)} {Environment.NewLine}");
                sb.Append($"Address1.ZipPostalCode={Convert.ToString(address1.ZipPostalCode)}<br />");
            }

            // On a mismatch, reflection walks every public property of Address and logs each one
            // whose values differ according to Equals on the comparison value. A null comparison
            // value counts as unequal even when the stored value is also null, and fields set only
            // on the new object, such as Id and CreatedOnUtc, are listed as well. The method then
            // logs an error and returns false; it returns true only when no field check failed.
            if (mismatch)
            {
                PropertyInfo[] properties = typeof(Nop.Core.Domain.Common.Address).GetProperties();
                foreach (PropertyInfo pi in properties)
                {
                    var newCustAttributeValue = PaypalAddress.GetType().GetProperty(pi.Name).GetValue(PaypalAddress);
                    var newOrigAddrAttributeValue = address1.GetType().GetProperty(pi.Name).GetValue(address1);
                    bool isEqual = newCustAttributeValue != null ? newCustAttributeValue.Equals(newOrigAddrAttributeValue) : false;
                    if (isEqual == false)
                    {
                        sb.Append("The Store Entities for PaypalAddress not equal CustomerAddress for property: " + pi.ToString());
                    }
                }
                string logMsg = sb.ToString();
                await _logger.ErrorAsync($"CheckAddress(): mismatch={logMsg}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects validation messages instead of throwing, so an empty list means the cart
        /// passed. The checks cover recurring items, a missing customer, the standard cart warnings
        /// from nopCommerce and the PayPal totals.
        /// </summary>
        private async Task<IList<string>> ValidateShoppingCart(IList<ShoppingCartItem> shoppingCart, decimal paypalsubTotal, decimal paypalorderTotal)
        {

            var warnings = new List<string>();

            if (await _shoppingCartService.ShoppingCartIsRecurringAsync(shoppingCart))
            {
                warnings.Add("Recurring not supported");
            }

            // Get customer entity instance

            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer == null)
            {
                warnings.Add("No Current Customer session");
            }

            // validate the entire shopping cart
            warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(shoppingCart, "", false));

            // Price calculations exclude Tax. Other calculations could throw validation off
            // Compare cart total excluding tax to PayPal total

            var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCart)).shoppingCartTotal;

            // When the cart total cannot be computed, a single "orderTotal" entry is added and the
            // total comparisons are skipped.
            if (orderTotal == null)
            {
                warnings.Add("orderTotal");
                return warnings;
            }

            decimal paypalCartTotal = 0;
            // Only the PayPal totals are compared here; the nop subtotal is not involved.
            if (paypalorderTotal < paypalsubTotal)
            {
                warnings.Add("PayPal Order total was less then that subtotal");
            }

            paypalCartTotal = (decimal)orderTotal;
            // This exact comparison warns on any difference, even one cent, while the next check
            // applies the wider tolerance.
            if (paypalorderTotal != paypalCartTotal)
            {
                warnings.Add($"PayPal OrderTotal{paypalorderTotal} <> Nop OrderTotal {orderTotal}");
            }
            //PayPal permits a range of +/- $75.00 for OrderTotal Validation
            if (paypalorderTotal < paypalCartTotal - PayPalProtectionAmount || paypalorderTotal > paypalCartTotal + PayPalProtectionAmount)
            {
                // For example, with a cart total of 200 and a tolerance of 75, a PayPal total of
                // 200.01 produces only the previous warning, while a total of 280 produces both.
                warnings.Add($"PayPal OrderTotal{paypalorderTotal} << or >> Nop OrderTotal | Validation Amount is Exceeded for the  {orderTotal}");
            }

            // All Validations are done.
            return warnings;
        }
    }
}

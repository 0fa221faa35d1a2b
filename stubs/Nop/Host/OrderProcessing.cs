// Stand-in for nopCommerce's OrderProcessingService: places orders (validation, totals, the payment plugin's
// ProcessPaymentAsync or ProcessRecurringPaymentAsync, order, items, addresses, recurring payment, notes),
// processes next recurring payments, and the admin operations (capture, refund, partial refund, void, cancel
// recurring payment) through the payment plugin, with nopCommerce's Can*/Mark* rules.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Payments;

namespace Nop.Services.Orders
{
    public class OrderProcessingService : IOrderProcessingService
    {
        public const string ProcessPaymentRequestSessionKey = "OrderPaymentInfo";

        private readonly IOrderService _orderService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ICustomerService _customerService;
        private readonly IAddressService _addressService;
        private readonly ICountryService _countryService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ICurrencyService _currencyService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IProductService _productService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IPaymentService _paymentService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly IWorkContext _workContext;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly OrderSettings _orderSettings;
        private readonly CurrencySettings _currencySettings;

        public OrderProcessingService(IOrderService orderService,
            IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ICustomerService customerService,
            IAddressService addressService,
            ICountryService countryService,
            IGenericAttributeService genericAttributeService,
            ICurrencyService currencyService,
            IPriceFormatter priceFormatter,
            IProductService productService,
            IPaymentPluginManager paymentPluginManager,
            IPaymentService paymentService,
            ILocalizationService localizationService,
            ILogger logger,
            IWorkContext workContext,
            IHttpContextAccessor httpContextAccessor,
            OrderSettings orderSettings,
            CurrencySettings currencySettings)
        {
            _orderService = orderService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _customerService = customerService;
            _addressService = addressService;
            _countryService = countryService;
            _genericAttributeService = genericAttributeService;
            _currencyService = currencyService;
            _priceFormatter = priceFormatter;
            _productService = productService;
            _paymentPluginManager = paymentPluginManager;
            _paymentService = paymentService;
            _localizationService = localizationService;
            _logger = logger;
            _workContext = workContext;
            _httpContextAccessor = httpContextAccessor;
            _orderSettings = orderSettings;
            _currencySettings = currencySettings;
        }

        #region Utilities

        protected class PlaceOrderDetails
        {
            public Customer Customer { get; set; }
            public string CustomerCurrencyCode { get; set; }
            public decimal CustomerCurrencyRate { get; set; }
            public int CustomerLanguageId { get; set; }
            public IList<ShoppingCartItem> Cart { get; set; } = new List<ShoppingCartItem>();
            public Address BillingAddress { get; set; }
            public Address ShippingAddress { get; set; }
            public string ShippingMethodName { get; set; }
            public string ShippingRateComputationMethodSystemName { get; set; }
            public decimal OrderSubTotalExclTax { get; set; }
            public decimal OrderShippingTotalExclTax { get; set; }
            public decimal PaymentAdditionalFeeExclTax { get; set; }
            public decimal OrderTotal { get; set; }
            public bool IsRecurringShoppingCart { get; set; }
            public Order InitialOrder { get; set; }
            public IList<OrderItem> InitialOrderItems { get; set; } = new List<OrderItem>();
        }

        /// <summary>
        /// MailAddress.TryCreate accepts more than nopCommerce's regular-expression e-mail check,
        /// for example an address in angle brackets after a display name.
        /// </summary>
        private static bool IsValidEmail(string email) =>
            !string.IsNullOrWhiteSpace(email) && System.Net.Mail.MailAddress.TryCreate(email.Trim(), out _);

        private async Task<Address> CloneAddressAsync(Address address)
        {
            var copy = new Address
            {
                FirstName = address.FirstName,
                LastName = address.LastName,
                Email = address.Email,
                Company = address.Company,
                CountryId = address.CountryId,
                StateProvinceId = address.StateProvinceId,
                County = address.County,
                City = address.City,
                Address1 = address.Address1,
                Address2 = address.Address2,
                ZipPostalCode = address.ZipPostalCode,
                PhoneNumber = address.PhoneNumber,
                FaxNumber = address.FaxNumber,
                CustomAttributes = address.CustomAttributes
            };
            await _addressService.InsertAddressAsync(copy);
            return copy;
        }

        protected async Task AddOrderNoteAsync(Order order, string note)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        private async Task<IPaymentMethod> LoadPaymentMethodAsync(string systemName, Customer customer = null, int storeId = 0) =>
            await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName, customer, storeId)
            ?? throw new NopException("Payment method couldn't be loaded");

        private async Task<RecurringPaymentType> GetRecurringPaymentTypeAsync(string systemName) =>
            (await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName))?.RecurringPaymentType ?? RecurringPaymentType.NotSupported;

        /// <summary>
        /// Unlike nopCommerce's payment service, spaces and dashes are not stripped from the card
        /// number, and the plugin is loaded without the customer and store.
        /// </summary>
        private async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest request, bool recurring)
        {
            if (request.OrderTotal == decimal.Zero)
                return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };
            var paymentMethod = await LoadPaymentMethodAsync(request.PaymentMethodSystemName);
            var result = recurring
                ? await paymentMethod.ProcessRecurringPaymentAsync(request)
                : await paymentMethod.ProcessPaymentAsync(request);
            return result ?? throw new NopException("Payment method returned no result");
        }

        protected async Task<PlaceOrderDetails> PreparePlaceOrderDetailsAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var details = new PlaceOrderDetails();

            //customer
            details.Customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
                ?? throw new ArgumentException("Customer is not set");
            if (await _customerService.IsGuestAsync(details.Customer) && !_orderSettings.AnonymousCheckoutAllowed)
                throw new NopException("Anonymous checkout is not allowed");

            //customer currency
            var currencyTmp = await _currencyService.GetCurrencyByIdAsync(
                await _genericAttributeService.GetAttributeAsync<int>(details.Customer, NopCustomerDefaults.CurrencyIdAttribute, processPaymentRequest.StoreId));
            var currentCurrency = await _workContext.GetWorkingCurrencyAsync();
            var customerCurrency = currencyTmp != null && currencyTmp.Published ? currencyTmp : currentCurrency;
            var primaryStoreCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            details.CustomerCurrencyCode = customerCurrency.CurrencyCode;
            details.CustomerCurrencyRate = customerCurrency.Rate / primaryStoreCurrency.Rate;
            // The working language is always taken, while nopCommerce prefers the customer's saved
            // language when it exists and is published.
            details.CustomerLanguageId = (await _workContext.GetWorkingLanguageAsync()).Id;

            //load shopping cart
            details.Cart = await _shoppingCartService.GetShoppingCartAsync(details.Customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            if (!details.Cart.Any())
                throw new NopException("Cart is empty");

            //validate the entire shopping cart
            var warnings = await _shoppingCartService.GetShoppingCartWarningsAsync(details.Cart, string.Empty, true);
            if (warnings.Any())
                throw new NopException(warnings.Aggregate(string.Empty, (current, next) => $"{current}{next};"));

            //validate individual cart items
            foreach (var sci in details.Cart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                var sciWarnings = await _shoppingCartService.GetShoppingCartItemWarningsAsync(details.Customer, sci.ShoppingCartType, product,
                    processPaymentRequest.StoreId, sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc,
                    sci.Quantity, false, sci.Id);
                if (sciWarnings.Any())
                    throw new NopException(sciWarnings.Aggregate(string.Empty, (current, next) => $"{current}{next};"));
            }

            //min totals validation
            if (!await ValidateMinOrderSubtotalAmountAsync(details.Cart))
            {
                var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, currentCurrency);
                throw new NopException(string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderSubtotalAmount"),
                    await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
            }
            if (!await ValidateMinOrderTotalAmountAsync(details.Cart))
            {
                var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, currentCurrency);
                throw new NopException(string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderTotalAmount"),
                    await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
            }

            //billing address
            if (details.Customer.BillingAddressId is null)
                throw new NopException("Billing address is not provided");
            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(details.Customer);
            if (!IsValidEmail(billingAddress?.Email))
                throw new NopException("Email is not valid");
            // Unlike nopCommerce, the billing country's AllowsBilling flag is not checked.
            details.BillingAddress = billingAddress;

            //sub total
            var (_, _, _, subTotalWithoutDiscount, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(details.Cart, false);
            details.OrderSubTotalExclTax = subTotalWithoutDiscount;

            //shipping info
            if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(details.Cart))
            {
                // Pickup in store is not handled, so a cart that needs shipping always needs a
                // shipping address here, while nopCommerce skips this when pickup in store is
                // allowed and a pickup point was chosen.
                if (details.Customer.ShippingAddressId is null)
                    throw new NopException("Shipping address is not provided");
                var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(details.Customer);
                if (!IsValidEmail(shippingAddress?.Email))
                    throw new NopException("Email is not valid");
                if (shippingAddress.CountryId is int countryId && await _countryService.GetCountryByIdAsync(countryId) is { AllowsShipping: false } shippingCountry)
                    throw new NopException($"Country '{shippingCountry.Name}' is not allowed for shipping");
                details.ShippingAddress = shippingAddress;

                var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(details.Customer,
                    NopCustomerDefaults.SelectedShippingOptionAttribute, processPaymentRequest.StoreId);
                if (shippingOption != null)
                {
                    details.ShippingMethodName = shippingOption.Name;
                    details.ShippingRateComputationMethodSystemName = shippingOption.ShippingRateComputationMethodSystemName;
                }
            }

            //shipping total
            var (orderShippingTotal, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(details.Cart, false);
            if (!orderShippingTotal.HasValue)
                throw new NopException("Shipping total couldn't be calculated");
            details.OrderShippingTotalExclTax = orderShippingTotal.Value;

            //payment total
            details.PaymentAdditionalFeeExclTax = await _paymentService.GetAdditionalHandlingFeeAsync(details.Cart, processPaymentRequest.PaymentMethodSystemName);

            //order total
            var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(details.Cart);
            if (!orderTotal.HasValue)
                throw new NopException("Order total couldn't be calculated");
            details.OrderTotal = orderTotal.Value;
            processPaymentRequest.OrderTotal = details.OrderTotal;

            //recurring or standard shopping cart?
            details.IsRecurringShoppingCart = await _shoppingCartService.ShoppingCartIsRecurringAsync(details.Cart);
            if (!details.IsRecurringShoppingCart)
                return details;

            var (recurringCyclesError, recurringCycleLength, recurringCyclePeriod, recurringTotalCycles) = await _shoppingCartService.GetRecurringCycleInfoAsync(details.Cart);
            if (!string.IsNullOrEmpty(recurringCyclesError))
                throw new NopException(recurringCyclesError);
            processPaymentRequest.RecurringCycleLength = recurringCycleLength;
            processPaymentRequest.RecurringCyclePeriod = recurringCyclePeriod;
            processPaymentRequest.RecurringTotalCycles = recurringTotalCycles;
            return details;
        }

        protected async Task<PlaceOrderDetails> PrepareRecurringOrderDetailsAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var details = new PlaceOrderDetails { IsRecurringShoppingCart = true };
            details.InitialOrder = processPaymentRequest.InitialOrder ?? throw new ArgumentException("Initial order is not set for recurring payment");
            processPaymentRequest.PaymentMethodSystemName = details.InitialOrder.PaymentMethodSystemName;

            details.Customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
                ?? throw new ArgumentException("Customer is not set");
            details.CustomerCurrencyCode = details.InitialOrder.CustomerCurrencyCode;
            details.CustomerCurrencyRate = details.InitialOrder.CurrencyRate;
            details.CustomerLanguageId = details.InitialOrder.CustomerLanguageId;

            details.BillingAddress = await _addressService.GetAddressByIdAsync(details.InitialOrder.BillingAddressId)
                ?? throw new NopException("Billing address is not available");
            if (details.InitialOrder.ShippingAddressId is int shippingAddressId)
                details.ShippingAddress = await _addressService.GetAddressByIdAsync(shippingAddressId);
            details.ShippingMethodName = details.InitialOrder.ShippingMethod;
            details.ShippingRateComputationMethodSystemName = details.InitialOrder.ShippingRateComputationMethodSystemName;

            details.OrderSubTotalExclTax = details.InitialOrder.OrderSubtotalExclTax;
            details.OrderShippingTotalExclTax = details.InitialOrder.OrderShippingExclTax;
            details.PaymentAdditionalFeeExclTax = details.InitialOrder.PaymentMethodAdditionalFeeExclTax;
            details.OrderTotal = details.InitialOrder.OrderTotal;
            details.InitialOrderItems = await _orderService.GetOrderItemsAsync(details.InitialOrder.Id);
            processPaymentRequest.OrderTotal = details.OrderTotal;
            return details;
        }

        protected async Task<Order> SaveOrderDetailsAsync(ProcessPaymentRequest processPaymentRequest, ProcessPaymentResult processPaymentResult, PlaceOrderDetails details)
        {
            var billingAddress = await CloneAddressAsync(details.BillingAddress);
            var shippingAddress = details.ShippingAddress == null ? null : await CloneAddressAsync(details.ShippingAddress);
            // OrderTax and OrderDiscount are fixed at zero, and no amounts including tax, tax
            // rates, discounts, gift cards, reward points, shipping status or custom order number
            // are set, all of which nopCommerce computes and stores.
            var order = new Order
            {
                StoreId = processPaymentRequest.StoreId,
                OrderGuid = processPaymentRequest.OrderGuid,
                CustomerId = details.Customer.Id,
                CustomerLanguageId = details.CustomerLanguageId,
                CustomerCurrencyCode = details.CustomerCurrencyCode,
                CurrencyRate = details.CustomerCurrencyRate,
                OrderSubtotalExclTax = details.OrderSubTotalExclTax,
                OrderShippingExclTax = details.OrderShippingTotalExclTax,
                PaymentMethodAdditionalFeeExclTax = details.PaymentAdditionalFeeExclTax,
                OrderTax = decimal.Zero,
                OrderDiscount = decimal.Zero,
                OrderTotal = details.OrderTotal,
                RefundedAmount = decimal.Zero,
                OrderStatus = OrderStatus.Pending,
                PaymentStatus = processPaymentResult.NewPaymentStatus,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                AuthorizationTransactionId = processPaymentResult.AuthorizationTransactionId,
                AuthorizationTransactionCode = processPaymentResult.AuthorizationTransactionCode,
                AuthorizationTransactionResult = processPaymentResult.AuthorizationTransactionResult,
                CaptureTransactionId = processPaymentResult.CaptureTransactionId,
                CaptureTransactionResult = processPaymentResult.CaptureTransactionResult,
                SubscriptionTransactionId = processPaymentResult.SubscriptionTransactionId,
                BillingAddressId = billingAddress.Id,
                ShippingAddressId = shippingAddress?.Id,
                ShippingMethod = details.ShippingMethodName,
                ShippingRateComputationMethodSystemName = details.ShippingRateComputationMethodSystemName,
                CreatedOnUtc = DateTime.UtcNow
            };
            if (order.OrderGuid == Guid.Empty)
                order.OrderGuid = Guid.NewGuid();
            await _orderService.InsertOrderAsync(order);
            return order;
        }

        /// <summary>Pending → Processing once authorized or paid; Complete once paid when nothing is to be shipped.</summary>
        protected async Task CheckOrderStatusAsync(Order order)
        {
            if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
            {
                order.PaidDateUtc = DateTime.UtcNow;
                await _orderService.UpdateOrderAsync(order);
            }

            if (order.OrderStatus is OrderStatus.Cancelled or OrderStatus.Complete)
                return;

            if (order.OrderStatus == OrderStatus.Pending && order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
                await SetOrderStatusAsync(order, OrderStatus.Processing);

            // Completion is decided by the shipping address alone, so a paid order that has one
            // never becomes Complete here, while nopCommerce uses ShippingStatus and completes it
            // once shipped, or once delivered when its settings ask for that.
            if (order.PaymentStatus == PaymentStatus.Paid && !order.ShippingAddressId.HasValue)
                await SetOrderStatusAsync(order, OrderStatus.Complete);
        }

        /// <summary>
        /// Only the status and a note are saved, while nopCommerce also sends the completed or
        /// cancelled notifications to the customer, awards or reduces reward points and activates
        /// or deactivates purchased gift cards on those changes.
        /// </summary>
        protected async Task SetOrderStatusAsync(Order order, OrderStatus status)
        {
            if (order.OrderStatus == status)
                return;
            order.OrderStatus = status;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order status has been changed to {status}");
        }

        private async Task<DateTime?> GetNextPaymentDateAsync(RecurringPayment recurringPayment)
        {
            if (!recurringPayment.IsActive)
                return null;
            var history = await _orderService.GetRecurringPaymentHistoryAsync(recurringPayment);
            if (history.Count >= recurringPayment.TotalCycles)
                return null;
            if (!history.Any())
                return recurringPayment.TotalCycles > 0 ? recurringPayment.StartDateUtc : null;
            var startDate = recurringPayment.StartDateUtc;
            return recurringPayment.CyclePeriod switch
            {
                RecurringProductCyclePeriod.Days => startDate.AddDays((double)recurringPayment.CycleLength * history.Count),
                RecurringProductCyclePeriod.Weeks => startDate.AddDays((double)(7 * recurringPayment.CycleLength) * history.Count),
                RecurringProductCyclePeriod.Months => startDate.AddMonths(recurringPayment.CycleLength * history.Count),
                RecurringProductCyclePeriod.Years => startDate.AddYears(recurringPayment.CycleLength * history.Count),
                _ => throw new NopException("Not supported cycle period")
            };
        }

        private async Task<IList<string>> ProcessErrorsAsync(Order order, IList<string> errors, string noteText, string logText)
        {
            var error = string.Join(". ", errors.Select((e, i) => $"Error {i}: {e}"));
            if (string.IsNullOrEmpty(error))
                return errors;
            await AddOrderNoteAsync(order, $"{noteText} {error}");
            await _logger.ErrorAsync($"{logText} #{order.Id}. Error: {error}", customer: await _customerService.GetCustomerByIdAsync(order.CustomerId));
            return errors;
        }

        #endregion

        #region Place order

        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            ArgumentNullException.ThrowIfNull(processPaymentRequest);
            var result = new PlaceOrderResult();
            try
            {
                if (processPaymentRequest.OrderGuid == Guid.Empty)
                    throw new Exception("Order GUID is not generated");

                var details = await PreparePlaceOrderDetailsAsync(processPaymentRequest);

                //process payment (skipped when the order total is zero)
                if (details.OrderTotal != decimal.Zero)
                {
                    var paymentMethod = await LoadPaymentMethodAsync(processPaymentRequest.PaymentMethodSystemName, details.Customer, processPaymentRequest.StoreId);
                    if (!_paymentPluginManager.IsPluginActive(paymentMethod))
                        throw new NopException("Payment method is not active");
                }

                ProcessPaymentResult processPaymentResult;
                if (details.IsRecurringShoppingCart)
                {
                    // A zero-total recurring cart passes even when the method reports
                    // NotSupported, and every other type is processed, while nopCommerce throws
                    // for NotSupported whatever the total and for unknown types.
                    processPaymentResult = await GetRecurringPaymentTypeAsync(processPaymentRequest.PaymentMethodSystemName) switch
                    {
                        RecurringPaymentType.NotSupported when details.OrderTotal != decimal.Zero => throw new NopException("Recurring payments are not supported by selected payment method"),
                        _ => await ProcessPaymentAsync(processPaymentRequest, true)
                    };
                }
                else
                    processPaymentResult = await ProcessPaymentAsync(processPaymentRequest, false);

                if (processPaymentResult.Success)
                {
                    var order = await SaveOrderDetailsAsync(processPaymentRequest, processPaymentResult, details);
                    result.PlacedOrder = order;

                    //move shopping cart items to order items
                    foreach (var sci in details.Cart)
                    {
                        var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(sci, true);
                        await _orderService.InsertOrderItemAsync(new OrderItem
                        {
                            OrderId = order.Id,
                            ProductId = sci.ProductId,
                            Quantity = sci.Quantity,
                            UnitPriceExclTax = unitPrice,
                            PriceExclTax = unitPrice * sci.Quantity
                        });
                        await _shoppingCartService.DeleteShoppingCartItemAsync(sci, false);
                    }

                    //recurring orders
                    if (details.IsRecurringShoppingCart)
                    {
                        var recurringPayment = new RecurringPayment
                        {
                            CycleLength = processPaymentRequest.RecurringCycleLength,
                            CyclePeriod = processPaymentRequest.RecurringCyclePeriod,
                            TotalCycles = processPaymentRequest.RecurringTotalCycles,
                            StartDateUtc = DateTime.UtcNow,
                            IsActive = true,
                            CreatedOnUtc = DateTime.UtcNow,
                            InitialOrderId = order.Id
                        };
                        await _orderService.InsertRecurringPaymentAsync(recurringPayment);

                        //the first history entry is added now for a manual method; an automatic one adds it when paid
                        if (await GetRecurringPaymentTypeAsync(processPaymentRequest.PaymentMethodSystemName) == RecurringPaymentType.Manual)
                        {
                            await _orderService.InsertRecurringPaymentHistoryAsync(new RecurringPaymentHistory
                            {
                                RecurringPaymentId = recurringPayment.Id,
                                OrderId = order.Id,
                                CreatedOnUtc = DateTime.UtcNow
                            });
                        }
                    }

                    // nopCommerce also adjusts stock, records discount and gift card usage, sends
                    // the order-placed notifications, logs the customer's activity, publishes an
                    // order-placed event and, for a paid order, runs its paid-order handling, and
                    // this stub does none of these.
                    await AddOrderNoteAsync(order, "Order placed");

                    //reset checkout data
                    await _customerService.ResetCheckoutDataAsync(details.Customer, processPaymentRequest.StoreId, clearCouponCodes: true, clearCheckoutAttributes: true);

                    await CheckOrderStatusAsync(order);
                }
                else
                {
                    foreach (var paymentError in processPaymentResult.Errors)
                        result.AddError(string.Format(await _localizationService.GetResourceAsync("Checkout.PaymentError"), paymentError));
                }
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync(exc.Message, exc);
                result.AddError(exc.Message);
            }

            if (result.Success)
                return result;

            var logError = result.Errors.Aggregate("Error while placing order. ",
                (current, next) => $"{current}Error {result.Errors.IndexOf(next) + 1}: {next}. ");
            await _logger.ErrorAsync(logError, customer: await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId));
            return result;
        }

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var session = _httpContextAccessor.HttpContext?.Session;
            if (session == null)
                return;
            if (processPaymentRequest == null)
                await session.RemoveAsync(ProcessPaymentRequestSessionKey);
            else
                await session.SetAsync(ProcessPaymentRequestSessionKey, processPaymentRequest);
        }

        public async Task ProcessNextRecurringPaymentAsync(RecurringPayment recurringPayment, ProcessPaymentResult paymentResult = null)
        {
            ArgumentNullException.ThrowIfNull(recurringPayment);
            try
            {
                if (!recurringPayment.IsActive)
                    throw new NopException("Recurring payment is not active");
                var initialOrder = await _orderService.GetOrderByIdAsync(recurringPayment.InitialOrderId)
                    ?? throw new NopException("Initial order could not be loaded");
                var customer = await _customerService.GetCustomerByIdAsync(initialOrder.CustomerId)
                    ?? throw new NopException("Customer could not be loaded");
                if (await GetNextPaymentDateAsync(recurringPayment) is null)
                    throw new NopException("Next payment date could not be calculated");

                // The initial order's custom payment values are not copied into the request, while
                // nopCommerce deserializes them from the initial order.
                var processPaymentRequest = new ProcessPaymentRequest
                {
                    StoreId = initialOrder.StoreId,
                    CustomerId = customer.Id,
                    OrderGuid = Guid.NewGuid(),
                    InitialOrder = initialOrder,
                    RecurringCycleLength = recurringPayment.CycleLength,
                    RecurringCyclePeriod = recurringPayment.CyclePeriod,
                    RecurringTotalCycles = recurringPayment.TotalCycles
                };
                var details = await PrepareRecurringOrderDetailsAsync(processPaymentRequest);

                ProcessPaymentResult processPaymentResult;
                if (details.OrderTotal != decimal.Zero)
                {
                    var paymentMethod = await LoadPaymentMethodAsync(processPaymentRequest.PaymentMethodSystemName, customer, initialOrder.StoreId);
                    if (!_paymentPluginManager.IsPluginActive(paymentMethod))
                        throw new NopException("Payment method is not active");
                    processPaymentResult = paymentMethod.RecurringPaymentType switch
                    {
                        RecurringPaymentType.NotSupported => throw new NopException("Recurring payments are not supported by selected payment method"),
                        RecurringPaymentType.Manual => await ProcessPaymentAsync(processPaymentRequest, true),
                        //the payment happened at the gateway: its outcome is in paymentResult
                        RecurringPaymentType.Automatic => paymentResult ?? new ProcessPaymentResult(),
                        _ => throw new NopException("Not supported recurring payment type")
                    };
                }
                else
                    processPaymentResult = paymentResult ?? new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };

                // A failed recurring payment only sets LastPaymentFailed and adds a note to the
                // initial order, while nopCommerce also logs the errors, notifies the customer
                // and, when its payment settings say so, cancels the recurring payment.
                if (processPaymentResult.RecurringPaymentFailed)
                {
                    recurringPayment.LastPaymentFailed = true;
                    await _orderService.UpdateRecurringPaymentAsync(recurringPayment);
                    await AddOrderNoteAsync(initialOrder, $"Recurring payment failed. {string.Join("; ", processPaymentResult.Errors)}");
                    return;
                }
                // Other payment errors are thrown and logged by the catch below, while
                // nopCommerce's method logs them and returns them as its result.
                if (!processPaymentResult.Success)
                    throw new NopException(string.Join(string.Empty, processPaymentResult.Errors.Select(e => $"Payment error: {e}. ")));

                var order = await SaveOrderDetailsAsync(processPaymentRequest, processPaymentResult, details);
                // Items are copied without stock adjustment or gift card creation, and no
                // notifications, order-placed event or paid-order handling follow, all of which
                // nopCommerce does for each next payment.
                foreach (var orderItem in details.InitialOrderItems)
                {
                    await _orderService.InsertOrderItemAsync(new OrderItem
                    {
                        OrderId = order.Id,
                        ProductId = orderItem.ProductId,
                        Quantity = orderItem.Quantity,
                        UnitPriceExclTax = orderItem.UnitPriceExclTax,
                        PriceExclTax = orderItem.PriceExclTax
                    });
                }

                await _orderService.InsertRecurringPaymentHistoryAsync(new RecurringPaymentHistory
                {
                    CreatedOnUtc = DateTime.UtcNow,
                    RecurringPaymentId = recurringPayment.Id,
                    OrderId = order.Id
                });
                if (recurringPayment.LastPaymentFailed)
                {
                    recurringPayment.LastPaymentFailed = false;
                    await _orderService.UpdateRecurringPaymentAsync(recurringPayment);
                }

                await AddOrderNoteAsync(order, "Order placed");
                await CheckOrderStatusAsync(order);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"Error while processing recurring order. {exc.Message}", exc);
                throw;
            }
        }

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            ArgumentNullException.ThrowIfNull(cart);
            if (!cart.Any())
                return false;
            if (_orderSettings.MinOrderSubtotalAmount <= decimal.Zero)
                return true;
            var (_, _, subTotalWithoutDiscount, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, _orderSettings.MinOrderSubtotalAmountIncludingTax);
            return subTotalWithoutDiscount >= _orderSettings.MinOrderSubtotalAmount;
        }

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            ArgumentNullException.ThrowIfNull(cart);
            if (!cart.Any())
                return false;
            if (_orderSettings.MinOrderTotalAmount <= decimal.Zero)
                return true;
            var (shoppingCartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            return !(shoppingCartTotal.HasValue && shoppingCartTotal.Value < _orderSettings.MinOrderTotalAmount);
        }

        #endregion

        #region Offline operations

        public bool CanMarkOrderAsPaid(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderStatus == OrderStatus.Cancelled)
                return false;
            return order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);
        }

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as paid");
            // nopCommerce then runs its paid-order handling, which publishes an order-paid event
            // and sends the paid notifications, and this stub does not.
            await CheckOrderStatusAsync(order);
        }

        public bool CanMarkOrderAsAuthorized(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            return order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;
        }

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            order.PaymentStatus = PaymentStatus.Authorized;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as authorized");
            await CheckOrderStatusAsync(order);
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderTotal == decimal.Zero)
                return false;
            var canBeRefunded = order.OrderTotal - order.RefundedAmount;
            if (canBeRefunded <= decimal.Zero || amountToRefund > canBeRefunded)
                return false;
            return order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
        }

        public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            if (!CanPartiallyRefundOffline(order, amountToRefund))
                throw new NopException("You can't partially refund (offline) this order");
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = order.OrderTotal == order.RefundedAmount ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order has been marked as partially refunded. Amount = {amountToRefund}");
            // As in the refund through the payment method, no refund notifications or
            // order-refunded event follow here.
            await CheckOrderStatusAsync(order);
        }

        public bool CanVoidOffline(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            return order.OrderTotal != decimal.Zero && order.PaymentStatus == PaymentStatus.Authorized;
        }

        public async Task VoidOfflineAsync(Order order)
        {
            if (!CanVoidOffline(order))
                throw new NopException("You can't void this order");
            order.PaymentStatus = PaymentStatus.Voided;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as voided");
            await CheckOrderStatusAsync(order);
        }

        #endregion

        #region Operations through the payment method

        private async Task<IPaymentMethod> GetOrderPaymentMethodAsync(Order order) =>
            await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

        public async Task<bool> CanCaptureAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderStatus is OrderStatus.Cancelled or OrderStatus.Pending)
                return false;
            return order.PaymentStatus == PaymentStatus.Authorized && (await GetOrderPaymentMethodAsync(order))?.SupportCapture == true;
        }

        public async Task<IList<string>> CaptureAsync(Order order)
        {
            if (!await CanCaptureAsync(order))
                throw new NopException("Cannot do capture for order.");
            CapturePaymentResult result = null;
            try
            {
                result = await (await LoadPaymentMethodAsync(order.PaymentMethodSystemName)).CaptureAsync(new CapturePaymentRequest { Order = order });
                if (result.Success)
                {
                    var paidDate = order.PaidDateUtc;
                    if (result.NewPaymentStatus == PaymentStatus.Paid)
                        paidDate = DateTime.UtcNow;
                    order.CaptureTransactionId = result.CaptureTransactionId;
                    order.CaptureTransactionResult = result.CaptureTransactionResult;
                    order.PaymentStatus = result.NewPaymentStatus;
                    order.PaidDateUtc = paidDate;
                    await _orderService.UpdateOrderAsync(order);
                    await AddOrderNoteAsync(order, "Order has been captured");
                    // As in MarkOrderAsPaidAsync, nopCommerce's paid-order handling is not run
                    // when the capture leaves the order paid.
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exc)
            {
                result ??= new CapturePaymentResult();
                result.AddError($"Error: {exc.Message}. Full exception: {exc}");
            }
            return await ProcessErrorsAsync(order, result.Errors, "Unable to capture order.", "Error capturing order");
        }

        public async Task<bool> CanRefundAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderTotal == decimal.Zero)
                return false;
            //after a partial refund only other partial refunds can be made
            if (order.RefundedAmount > decimal.Zero)
                return false;
            return order.PaymentStatus == PaymentStatus.Paid && (await GetOrderPaymentMethodAsync(order))?.SupportRefund == true;
        }

        public async Task<IList<string>> RefundAsync(Order order)
        {
            if (!await CanRefundAsync(order))
                throw new NopException("Cannot do refund for order.");
            return await RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = order.OrderTotal, IsPartialRefund = false },
                "Order has been refunded.", "Unable to refund order.");
        }

        public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderTotal == decimal.Zero)
                return false;
            var canBeRefunded = order.OrderTotal - order.RefundedAmount;
            if (canBeRefunded <= decimal.Zero || amountToRefund > canBeRefunded)
                return false;
            return order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded &&
                (await GetOrderPaymentMethodAsync(order))?.SupportPartiallyRefund == true;
        }

        public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            if (!await CanPartiallyRefundAsync(order, amountToRefund))
                throw new NopException("Cannot do partial refund for order.");
            return await RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = true },
                "Order has been partially refunded.", "Unable to partially refund order.");
        }

        /// <summary>Asks the payment method for a full or partial refund and records it on the order</summary>
        private async Task<IList<string>> RefundAsync(RefundPaymentRequest request, string note, string errorNote)
        {
            var order = request.Order;
            RefundPaymentResult result = null;
            try
            {
                result = await (await LoadPaymentMethodAsync(order.PaymentMethodSystemName)).RefundAsync(request);
                if (result.Success)
                {
                    order.RefundedAmount += request.AmountToRefund;
                    order.PaymentStatus = result.NewPaymentStatus;
                    await _orderService.UpdateOrderAsync(order);
                    await AddOrderNoteAsync(order, $"{note} Amount = {request.AmountToRefund}");
                    // nopCommerce then queues the order-refunded notifications for the store owner
                    // and the customer, notes their ids on the order and publishes an
                    // order-refunded event, and this stub does none of these.
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exc)
            {
                result ??= new RefundPaymentResult();
                result.AddError($"Error: {exc.Message}. Full exception: {exc}");
            }
            return await ProcessErrorsAsync(order, result.Errors, errorNote, "Error refunding order");
        }

        public async Task<bool> CanVoidAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderTotal == decimal.Zero)
                return false;
            return order.PaymentStatus == PaymentStatus.Authorized && (await GetOrderPaymentMethodAsync(order))?.SupportVoid == true;
        }

        public async Task<IList<string>> VoidAsync(Order order)
        {
            if (!await CanVoidAsync(order))
                throw new NopException("Cannot do void for order.");
            VoidPaymentResult result = null;
            try
            {
                result = await (await LoadPaymentMethodAsync(order.PaymentMethodSystemName)).VoidAsync(new VoidPaymentRequest { Order = order });
                if (result.Success)
                {
                    order.PaymentStatus = result.NewPaymentStatus;
                    await _orderService.UpdateOrderAsync(order);
                    await AddOrderNoteAsync(order, "Order has been voided");
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exc)
            {
                result ??= new VoidPaymentResult();
                result.AddError($"Error: {exc.Message}. Full exception: {exc}");
            }
            return await ProcessErrorsAsync(order, result.Errors, "Unable to voiding payment.", "Error voiding order");
        }

        public async Task<bool> CanCancelRecurringPaymentAsync(Customer customerToValidate, RecurringPayment recurringPayment)
        {
            if (recurringPayment == null || customerToValidate == null)
                return false;
            var initialOrder = await _orderService.GetOrderByIdAsync(recurringPayment.InitialOrderId);
            if (initialOrder == null || initialOrder.OrderStatus == OrderStatus.Cancelled)
                return false;
            if (await _customerService.GetCustomerByIdAsync(initialOrder.CustomerId) is not Customer customer)
                return false;
            if (!await _customerService.IsAdminAsync(customerToValidate) && customer.Id != customerToValidate.Id)
                return false;
            return (await GetNextPaymentDateAsync(recurringPayment)).HasValue;
        }

        public async Task<IList<string>> CancelRecurringPaymentAsync(RecurringPayment recurringPayment)
        {
            ArgumentNullException.ThrowIfNull(recurringPayment);
            var initialOrder = await _orderService.GetOrderByIdAsync(recurringPayment.InitialOrderId);
            if (initialOrder == null)
                return new List<string> { "Initial order could not be loaded" };

            CancelRecurringPaymentResult result = null;
            try
            {
                // The payment method is asked even for a zero-total order, while nopCommerce's
                // payment service answers success without a plugin in that case.
                result = await (await LoadPaymentMethodAsync(initialOrder.PaymentMethodSystemName))
                    .CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest { Order = initialOrder });
                if (result.Success)
                {
                    recurringPayment.IsActive = false;
                    await _orderService.UpdateRecurringPaymentAsync(recurringPayment);
                    // nopCommerce also notifies the store owner after a successful cancel, and
                    // this stub does not.
                    await AddOrderNoteAsync(initialOrder, "Recurring payment has been cancelled");
                }
            }
            catch (Exception exc)
            {
                result ??= new CancelRecurringPaymentResult();
                result.AddError($"Error: {exc.Message}. Full exception: {exc}");
            }
            return await ProcessErrorsAsync(initialOrder, result.Errors, "Unable to cancel recurring payment.", "Error cancelling recurring payment");
        }

        #endregion
    }
}

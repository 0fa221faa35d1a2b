// Stand-in for nopCommerce's ShoppingCartService, OrderTotalCalculationService, OrderService and checkout
// attribute services: carts and orders in memory, nopCommerce's cart and recurring rules, no tax or discounts.
using System.Xml;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Payments;

namespace Nop.Services.Orders
{
    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _sciRepository;
        private readonly IProductService _productService;
        private readonly ILocalizationService _localizationService;
        private readonly ICustomerService _customerService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly ShoppingCartSettings _shoppingCartSettings;

        public ShoppingCartService(IRepository<ShoppingCartItem> sciRepository,
            IProductService productService,
            ILocalizationService localizationService,
            ICustomerService customerService,
            IPriceCalculationService priceCalculationService,
            ShoppingCartSettings shoppingCartSettings)
        {
            _sciRepository = sciRepository;
            _productService = productService;
            _localizationService = localizationService;
            _customerService = customerService;
            _priceCalculationService = priceCalculationService;
            _shoppingCartSettings = shoppingCartSettings;
        }

        /// <summary>
        /// Items are filtered by store whenever storeId is above zero; nopCommerce skips that store
        /// filter when ShoppingCartSettings.CartsSharedBetweenStores is on, and this stub ignores
        /// that setting.
        /// </summary>
        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null)
        {
            ArgumentNullException.ThrowIfNull(customer);
            return _sciRepository.GetAllAsync(query => query
                .Where(sci => sci.CustomerId == customer.Id)
                .Where(sci => !shoppingCartType.HasValue || sci.ShoppingCartType == shoppingCartType.Value)
                .Where(sci => storeId <= 0 || sci.StoreId == storeId)
                .Where(sci => !productId.HasValue || sci.ProductId == productId.Value)
                .Where(sci => !createdFromUtc.HasValue || sci.CreatedOnUtc >= createdFromUtc.Value)
                .Where(sci => !createdToUtc.HasValue || sci.CreatedOnUtc <= createdToUtc.Value)
                .OrderBy(sci => sci.Id));
        }

        public async Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true)
        {
            ArgumentNullException.ThrowIfNull(product);
            var warnings = new List<string>();
            // When getStandardWarnings is false the stub returns no warnings at all, and the other
            // get*Warnings flags are ignored. nopCommerce's version still runs attribute, gift
            // card, rental and required-product checks in that case, and its standard checks also
            // cover cart type, stock and quantity limits. Here only the deleted, unpublished and
            // non-positive quantity checks run.
            if (!getStandardWarnings)
                return warnings;

            if (product.Deleted)
            {
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.ProductDeleted"));
                return warnings;
            }
            if (!product.Published)
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.ProductUnpublished"));
            if (quantity <= 0)
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.QuantityShouldBePositive"));
            return warnings;
        }

        /// <summary>
        /// checkoutAttributesXml and validateCheckoutAttributes are ignored here, whereas
        /// nopCommerce checks required checkout attributes when validateCheckoutAttributes is true.
        /// </summary>
        public async Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes)
        {
            var warnings = new List<string>();
            var hasStandardProducts = false;
            var hasRecurringProducts = false;
            foreach (var sci in shoppingCart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                if (product == null)
                {
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ShoppingCart.CannotLoadProduct"), sci.ProductId));
                    return warnings;
                }
                if (product.IsRecurring)
                    hasRecurringProducts = true;
                else
                    hasStandardProducts = true;
            }

            //don't mix standard and recurring products
            if (hasStandardProducts && hasRecurringProducts)
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.CannotMixStandardAndAutoshipProducts"));

            //recurring cart validation
            if (hasRecurringProducts)
            {
                var (cyclesError, _, _, _) = await GetRecurringCycleInfoAsync(shoppingCart);
                if (!string.IsNullOrEmpty(cyclesError))
                    warnings.Add(cyclesError);
            }

            //no checkout attributes exist here
            return warnings;
        }

        /// <summary>
        /// The unit price is the product's base Price alone. Attributes, tier prices, the
        /// customer-entered price and rental periods are ignored, and includeDiscounts has no
        /// effect, unlike in nopCommerce.
        /// </summary>
        public async Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            ArgumentNullException.ThrowIfNull(shoppingCartItem);
            var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
            var price = product?.Price ?? decimal.Zero;
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                price = await _priceCalculationService.RoundPriceAsync(price);
            return (price, decimal.Zero, new List<Discount>());
        }

        public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var sci in shoppingCart)
                if ((await _productService.GetProductByIdAsync(sci.ProductId))?.IsShipEnabled == true)
                    return true;
            return false;
        }

        public async Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var sci in shoppingCart)
                if ((await _productService.GetProductByIdAsync(sci.ProductId))?.IsRecurring == true)
                    return true;
            return false;
        }

        /// <summary>The one cycle of the cart's recurring products; a conflict when two of them differ.</summary>
        public async Task<(string error, int cycleLength, RecurringProductCyclePeriod cyclePeriod, int totalCycles)> GetRecurringCycleInfoAsync(IList<ShoppingCartItem> shoppingCart)
        {
            int? cycleLength = null;
            RecurringProductCyclePeriod? cyclePeriod = null;
            int? totalCycles = null;
            foreach (var sci in shoppingCart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId)
                    ?? throw new NopException($"Product (Id={sci.ProductId}) cannot be loaded");
                if (!product.IsRecurring)
                    continue;

                if ((cycleLength.HasValue && cycleLength.Value != product.RecurringCycleLength) ||
                    (cyclePeriod.HasValue && cyclePeriod.Value != product.RecurringCyclePeriod) ||
                    (totalCycles.HasValue && totalCycles.Value != product.RecurringTotalCycles))
                    return (await _localizationService.GetResourceAsync("ShoppingCart.ConflictingShipmentSchedules"), 0, default, 0);

                cycleLength = product.RecurringCycleLength;
                cyclePeriod = product.RecurringCyclePeriod;
                totalCycles = product.RecurringTotalCycles;
            }

            if (cycleLength.HasValue && cyclePeriod.HasValue && totalCycles.HasValue)
                return (string.Empty, cycleLength.Value, cyclePeriod.Value, totalCycles.Value);
            return (string.Empty, 0, default, 0);
        }

        public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, string attributesXml = null, decimal customerEnteredPrice = decimal.Zero, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true)
        {
            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(product);

            //reset checkout info
            await _customerService.ResetCheckoutDataAsync(customer, storeId);

            var cart = await GetShoppingCartAsync(customer, shoppingCartType, storeId);
            // An existing line is matched by comparing the attributes XML as plain strings, with
            // null counted as empty. nopCommerce compares the parsed attribute values, the
            // customer-entered price and the rental dates, so here the same attributes written in
            // a different order make a new line.
            var item = cart.FirstOrDefault(sci => sci.ProductId == product.Id && (sci.AttributesXml ?? string.Empty) == (attributesXml ?? string.Empty));
            var newQuantity = (item?.Quantity ?? 0) + quantity;
            var warnings = await GetShoppingCartItemWarningsAsync(customer, shoppingCartType, product, storeId, attributesXml,
                customerEnteredPrice, rentalStartDate, rentalEndDate, newQuantity, addRequiredProducts, item?.Id ?? 0);
            if (warnings.Any())
                return warnings;

            if (item != null)
            {
                item.Quantity = newQuantity;
                await _sciRepository.UpdateAsync(item);
            }
            else
            {
                // New lines are inserted with no check on the maximum number of cart or wishlist
                // items, and addRequiredProducts adds nothing, unlike in nopCommerce.
                await _sciRepository.InsertAsync(new ShoppingCartItem
                {
                    ShoppingCartType = shoppingCartType,
                    StoreId = storeId,
                    CustomerId = customer.Id,
                    ProductId = product.Id,
                    AttributesXml = attributesXml,
                    CustomerEnteredPrice = customerEnteredPrice,
                    Quantity = quantity,
                    RentalStartDateUtc = rentalStartDate,
                    RentalEndDateUtc = rentalEndDate,
                    CreatedOnUtc = DateTime.UtcNow
                });
            }
            return warnings;
        }

        /// <summary>
        /// ensureOnlyActiveCheckoutAttributes is ignored in this stub. nopCommerce uses it to drop
        /// checkout attributes that no longer apply once the item is gone.
        /// </summary>
        public async Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem, bool resetCheckoutData = true, bool ensureOnlyActiveCheckoutAttributes = false)
        {
            ArgumentNullException.ThrowIfNull(shoppingCartItem);
            if (resetCheckoutData)
            {
                var customer = await _customerService.GetCustomerByIdAsync(shoppingCartItem.CustomerId);
                if (customer != null)
                    await _customerService.ResetCheckoutDataAsync(customer, shoppingCartItem.StoreId);
            }
            await _sciRepository.DeleteAsync(shoppingCartItem);
        }
    }

    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IShoppingCartService _shoppingCartService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentService _paymentService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IStoreContext _storeContext;

        public OrderTotalCalculationService(IShoppingCartService shoppingCartService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            IPaymentService paymentService,
            IPriceCalculationService priceCalculationService,
            IStoreContext storeContext)
        {
            _shoppingCartService = shoppingCartService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _paymentService = paymentService;
            _priceCalculationService = priceCalculationService;
            _storeContext = storeContext;
        }

        private async Task<Customer> GetCartCustomerAsync(IList<ShoppingCartItem> cart) =>
            cart.Any() ? await _customerService.GetCustomerByIdAsync(cart.First().CustomerId) : null;

        private async Task<decimal> GetSubTotalAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = decimal.Zero;
            foreach (var sci in cart)
            {
                var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(sci, true);
                subTotal += unitPrice * sci.Quantity;
            }
            return await _priceCalculationService.RoundPriceAsync(subTotal);
        }

        public async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax, decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = await GetSubTotalAsync(cart);
            return (decimal.Zero, decimal.Zero, new List<Discount>(), subTotal, subTotal, subTotal, subTotal, new SortedDictionary<decimal, decimal>());
        }

        public async Task<(decimal discountAmount, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var subTotal = await GetSubTotalAsync(cart);
            return (decimal.Zero, new List<Discount>(), subTotal, subTotal, new SortedDictionary<decimal, decimal>());
        }

        /// <summary>0 when the cart needs no shipping; the selected option's rate; null when none is selected.</summary>
        public async Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
                return (decimal.Zero, decimal.Zero, new List<Discount>());

            var customer = await GetCartCustomerAsync(cart);
            var storeId = (await _storeContext.GetCurrentStoreAsync()).Id;
            var shippingOption = customer == null ? null
                : await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
            // With no selected option this returns null. nopCommerce first checks for free
            // shipping, and when no option is selected it falls back to a fixed rate from the
            // single active shipping rate method where it can.
            if (shippingOption == null)
                return (null, decimal.Zero, new List<Discount>());

            var (adjustedRate, appliedDiscounts) = await AdjustShippingRateAsync(shippingOption.Rate, cart, shippingOption.IsPickupInStore);
            return (await _priceCalculationService.RoundPriceAsync(adjustedRate), decimal.Zero, appliedDiscounts);
        }

        public Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true) =>
            Task.FromResult((decimal.Zero, new SortedDictionary<decimal, decimal>()));

        /// <summary>
        /// Gift cards, reward points and order total discounts never apply here, so useRewardPoints
        /// is ignored and the lists come back empty. The total is only subtotal plus shipping plus
        /// the payment fee, clamped at zero and rounded: for example, 40 + 5 + 2 gives 47.
        /// </summary>
        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var customer = await GetCartCustomerAsync(cart);
            var storeId = (await _storeContext.GetCurrentStoreAsync()).Id;

            var paymentMethodAdditionalFee = decimal.Zero;
            if (usePaymentMethodAdditionalFee && customer != null)
            {
                var paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);
                paymentMethodAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
            }

            var subTotal = await GetSubTotalAsync(cart);
            var (shippingTotal, _, _) = await GetShoppingCartShippingTotalAsync(cart, false);
            if (!shippingTotal.HasValue)
                return (null, decimal.Zero, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);

            var total = subTotal + shippingTotal.Value + paymentMethodAdditionalFee;
            if (total < decimal.Zero)
                total = decimal.Zero;
            total = await _priceCalculationService.RoundPriceAsync(total);
            return (total, decimal.Zero, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);
        }

        /// <summary>
        /// The rate comes back unchanged. nopCommerce adds the products' additional shipping
        /// charges and applies shipping discounts here.
        /// </summary>
        public Task<(decimal adjustedRate, List<Discount> appliedDiscounts)> AdjustShippingRateAsync(decimal shippingRate, IList<ShoppingCartItem> cart, bool applyToPickupInStore = false) =>
            Task.FromResult((shippingRate, new List<Discount>()));

        /// <summary>The fixed fee, or that percentage of the cart total without the fee.</summary>
        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (!usePercentage || fee <= decimal.Zero)
                return fee;
            var (orderTotalWithoutPaymentFee, _, _, _, _, _) = await GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false);
            return (orderTotalWithoutPaymentFee ?? decimal.Zero) * fee / 100;
        }
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;
        private readonly IRepository<RecurringPayment> _recurringPaymentRepository;
        private readonly IRepository<RecurringPaymentHistory> _recurringPaymentHistoryRepository;

        public OrderService(IRepository<Order> orderRepository,
            IRepository<OrderItem> orderItemRepository,
            IRepository<OrderNote> orderNoteRepository,
            IRepository<RecurringPayment> recurringPaymentRepository,
            IRepository<RecurringPaymentHistory> recurringPaymentHistoryRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
            _recurringPaymentRepository = recurringPaymentRepository;
            _recurringPaymentHistoryRepository = recurringPaymentHistoryRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
            Task.FromResult(orderGuid == Guid.Empty ? null : _orderRepository.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));

        public Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) =>
            _orderRepository.GetAllAsync(query => query.Where(o => orderIds.Contains(o.Id) && !o.Deleted));

        public Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);

        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

        /// <summary>
        /// vendorId is ignored in this stub, while nopCommerce keeps only orders that contain that
        /// vendor's products.
        /// </summary>
        public async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var orders = await _orderRepository.GetAllAsync(query => query
                .Where(o => !o.Deleted && (storeId == 0 || o.StoreId == storeId) && (customerId == 0 || o.CustomerId == customerId))
                .OrderByDescending(o => o.CreatedOnUtc).ThenByDescending(o => o.Id)
                .Skip(pageIndex * Math.Min(pageSize, 100000))
                .Take(pageSize));
            return new PagedList<Order>(orders);
        }

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            _orderItemRepository.GetAllAsync(query => query.Where(oi => oi.OrderId == orderId).OrderBy(oi => oi.Id));

        public Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);

        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null) =>
            _orderNoteRepository.GetAllAsync(query => query
                .Where(n => n.OrderId == orderId && (!displayToCustomer.HasValue || n.DisplayToCustomer == displayToCustomer.Value))
                .OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id));

        public Task InsertRecurringPaymentAsync(RecurringPayment recurringPayment) => _recurringPaymentRepository.InsertAsync(recurringPayment);

        public Task UpdateRecurringPaymentAsync(RecurringPayment recurringPayment) => _recurringPaymentRepository.UpdateAsync(recurringPayment);

        public async Task<IPagedList<RecurringPayment>> SearchRecurringPaymentsAsync(int storeId = 0, int customerId = 0, int initialOrderId = 0, OrderStatus? initialOrderStatus = null, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false)
        {
            var orders = _orderRepository.Table.ToDictionary(o => o.Id);
            var payments = await _recurringPaymentRepository.GetAllAsync(query => query
                .Where(rp => !rp.Deleted && (showHidden || rp.IsActive) && orders.ContainsKey(rp.InitialOrderId))
                .Where(rp => showHidden || !orders[rp.InitialOrderId].Deleted)
                .Where(rp => initialOrderId == 0 || rp.InitialOrderId == initialOrderId)
                .Where(rp => storeId == 0 || orders[rp.InitialOrderId].StoreId == storeId)
                .Where(rp => customerId == 0 || orders[rp.InitialOrderId].CustomerId == customerId)
                .Where(rp => !initialOrderStatus.HasValue || orders[rp.InitialOrderId].OrderStatus == initialOrderStatus.Value)
                .OrderBy(rp => rp.StartDateUtc).ThenBy(rp => rp.Id)
                .Skip(pageIndex * Math.Min(pageSize, 100000))
                .Take(pageSize));
            return new PagedList<RecurringPayment>(payments);
        }

        public Task<IList<RecurringPaymentHistory>> GetRecurringPaymentHistoryAsync(RecurringPayment recurringPayment) =>
            _recurringPaymentHistoryRepository.GetAllAsync(query => query
                .Where(h => h.RecurringPaymentId == recurringPayment.Id)
                .OrderBy(h => h.CreatedOnUtc).ThenBy(h => h.Id));

        public Task InsertRecurringPaymentHistoryAsync(RecurringPaymentHistory recurringPaymentHistory) =>
            _recurringPaymentHistoryRepository.InsertAsync(recurringPaymentHistory);
    }

    /// <summary>No checkout attributes exist in this host.</summary>
    public class CheckoutAttributeService : ICheckoutAttributeService
    {
        private readonly IRepository<CheckoutAttribute> _checkoutAttributeRepository;
        private readonly IRepository<CheckoutAttributeValue> _checkoutAttributeValueRepository;

        public CheckoutAttributeService(IRepository<CheckoutAttribute> checkoutAttributeRepository,
            IRepository<CheckoutAttributeValue> checkoutAttributeValueRepository)
        {
            _checkoutAttributeRepository = checkoutAttributeRepository;
            _checkoutAttributeValueRepository = checkoutAttributeValueRepository;
        }

        /// <summary>
        /// storeId is ignored, so store mappings play no part, unlike nopCommerce, which limits the
        /// list to attributes mapped to that store.
        /// </summary>
        public Task<IList<CheckoutAttribute>> GetAllCheckoutAttributesAsync(int storeId = 0, bool excludeShippableAttributes = false) =>
            _checkoutAttributeRepository.GetAllAsync(query => query.Where(ca => !excludeShippableAttributes || !ca.ShippableProductRequired));

        public Task<IList<CheckoutAttributeValue>> GetCheckoutAttributeValuesAsync(int checkoutAttributeId) =>
            _checkoutAttributeValueRepository.GetAllAsync(query => query.Where(v => v.AttributeId == checkoutAttributeId));

        public Task<CheckoutAttribute> GetCheckoutAttributeByIdAsync(int checkoutAttributeId) =>
            _checkoutAttributeRepository.GetByIdAsync(checkoutAttributeId);

        public Task<CheckoutAttributeValue> GetCheckoutAttributeValueByIdAsync(int checkoutAttributeValueId) =>
            _checkoutAttributeValueRepository.GetByIdAsync(checkoutAttributeValueId);
    }

    /// <summary>Checkout attributes XML in nopCommerce's format:
    /// &lt;Attributes&gt;&lt;CheckoutAttribute ID="1"&gt;&lt;CheckoutAttributeValue&gt;&lt;Value&gt;…&lt;/Value&gt;…</summary>
    public class CheckoutAttributeParser : ICheckoutAttributeParser, IAttributeParser<CheckoutAttribute, CheckoutAttributeValue>
    {
        private readonly ICheckoutAttributeService _checkoutAttributeService;

        public CheckoutAttributeParser(ICheckoutAttributeService checkoutAttributeService)
        {
            _checkoutAttributeService = checkoutAttributeService;
        }

        private static XmlDocument Load(string attributesXml)
        {
            var xmlDoc = new XmlDocument();
            if (string.IsNullOrEmpty(attributesXml))
                xmlDoc.AppendChild(xmlDoc.CreateElement("Attributes"));
            else
                xmlDoc.LoadXml(attributesXml);
            return xmlDoc;
        }

        private static IList<(int id, IList<string> values)> Parse(string attributesXml)
        {
            var result = new List<(int, IList<string>)>();
            if (string.IsNullOrEmpty(attributesXml))
                return result;
            foreach (XmlNode node in Load(attributesXml).SelectNodes("//Attributes/CheckoutAttribute"))
            {
                if (node.Attributes?["ID"] == null || !int.TryParse(node.Attributes["ID"].InnerText.Trim(), out var id))
                    continue;
                var values = node.SelectNodes("CheckoutAttributeValue/Value").Cast<XmlNode>().Select(v => v.InnerText.Trim()).ToList();
                result.Add((id, values));
            }
            return result;
        }

        public string AddCheckoutAttribute(string attributesXml, CheckoutAttribute ca, string value)
        {
            var xmlDoc = Load(attributesXml);
            var rootElement = (XmlElement)xmlDoc.SelectSingleNode("//Attributes");
            var attributeElement = xmlDoc.SelectNodes("//Attributes/CheckoutAttribute").Cast<XmlElement>()
                .FirstOrDefault(node => node.Attributes["ID"]?.InnerText.Trim() == ca.Id.ToString());
            if (attributeElement == null)
            {
                attributeElement = xmlDoc.CreateElement("CheckoutAttribute");
                attributeElement.SetAttribute("ID", ca.Id.ToString());
                rootElement.AppendChild(attributeElement);
            }
            var attributeValueElement = xmlDoc.CreateElement("CheckoutAttributeValue");
            attributeElement.AppendChild(attributeValueElement);
            var attributeValueValueElement = xmlDoc.CreateElement("Value");
            attributeValueValueElement.InnerText = value;
            attributeValueElement.AppendChild(attributeValueValueElement);
            return xmlDoc.OuterXml;
        }

        public string RemoveCheckoutAttribute(string attributesXml, CheckoutAttribute ca)
        {
            var xmlDoc = Load(attributesXml);
            var rootElement = xmlDoc.SelectSingleNode("//Attributes");
            foreach (var node in xmlDoc.SelectNodes("//Attributes/CheckoutAttribute").Cast<XmlElement>().ToList())
                if (node.Attributes["ID"]?.InnerText.Trim() == ca.Id.ToString())
                    rootElement.RemoveChild(node);
            return xmlDoc.OuterXml;
        }

        /// <summary>No attribute here has a condition: null means "no condition".</summary>
        public Task<bool?> IsConditionMetAsync(CheckoutAttribute attribute, string selectedAttributesXml) =>
            Task.FromResult<bool?>(null);

        public async IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseAttributeValues(string attributesXml)
        {
            foreach (var (id, values) in Parse(attributesXml))
            {
                var attribute = await _checkoutAttributeService.GetCheckoutAttributeByIdAsync(id);
                if (attribute == null)
                    continue;
                yield return (attribute, ParseValuesAsync(values));
            }
        }

        private async IAsyncEnumerable<CheckoutAttributeValue> ParseValuesAsync(IList<string> values)
        {
            foreach (var value in values)
            {
                if (!int.TryParse(value, out var valueId))
                    continue;
                var attributeValue = await _checkoutAttributeService.GetCheckoutAttributeValueByIdAsync(valueId);
                if (attributeValue != null)
                    yield return attributeValue;
            }
        }
    }
}

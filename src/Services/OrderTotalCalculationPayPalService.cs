/*
 * Computes the amounts this PayPal Express Checkout plugin reports for a shopping cart, using the
 * store's order total, discount, tax, payment, currency and price services.
 * GetShoppingCartAllTotalsAsync starts from the tax-exclusive discounted subtotal. It subtracts
 * the order-total discount, adds this plugin's handling fee, and subtracts redeemed reward points
 * and applied gift cards. It then converts the result and the service's own cart total into the
 * target currency and optionally rounds both. The other two methods expose the preferred
 * order-total discount and the subtotal discount separately. A debug flag, fixed at construction,
 * controls whether a trace of each step is logged.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using System.Text;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    public class OrderTotalCalculationPayPalService:IOrderTotalCalculationPayPalService
    {
        private readonly IWorkContext _workContext;
        private readonly ITaxService _taxService;
        private readonly ICustomerService _customerService;
        private readonly IPaymentService _paymentService;
        private readonly IDiscountService _discountService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly CatalogSettings _catalogSettings;

        private readonly CurrencySettings _currencySettings;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ICurrencyService _currencyService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PayPalExpressCheckoutPaymentSettings _paypalPaymentSettings;
        
        /// <summary>
        /// Read once from the plugin settings in the constructor, so later changes to the setting
        /// do not affect an existing instance.
        /// </summary>
        private bool showDebugInfo;
        /// <summary>
        /// Built with the same flag; Log and the tracing in GetShoppingCartAllTotalsAsync both
        /// check showDebugInfo before anything is written.
        /// </summary>
        private readonly ZENDATRALogger zendatraLogger;
        

        public OrderTotalCalculationPayPalService(IWorkContext workContext,
            ITaxService taxService,
            ICustomerService customerService,
            IPaymentService paymentService,
            IDiscountService discountService,
            IPriceCalculationService priceCalculationService,
            ShoppingCartSettings shoppingCartSettings,
            CatalogSettings catalogSettings,
            CurrencySettings currencySettings,
            IOrderTotalCalculationService orderTotalCalculationService,
            ICurrencyService currencyService,
            IHttpContextAccessor httpContextAccessor,
            PayPalExpressCheckoutPaymentSettings paypalPaymentSettings)
        {
            this._workContext = workContext;
            this._taxService = taxService;
            this._customerService = customerService;
            this._paymentService = paymentService;
            this._discountService = discountService;
            this._priceCalculationService = priceCalculationService;
            this._shoppingCartSettings = shoppingCartSettings;
            this._catalogSettings = catalogSettings;
            this._currencySettings = currencySettings;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._paypalPaymentSettings = paypalPaymentSettings;
            this._currencyService = currencyService;
            this._httpContextAccessor = httpContextAccessor;
            this.showDebugInfo = paypalPaymentSettings.showDebugInfo;
            this.zendatraLogger = new ZENDATRALogger(this.showDebugInfo);
            
        }

        /// <summary>
        /// Writes only when debugging is enabled and a logger exists; otherwise the message is
        /// dropped silently.
        /// </summary>
        private async Task Log(string message)
        {
            if(this.showDebugInfo && this.zendatraLogger != null)
            {
                await this.zendatraLogger.LogMessageAsync(message);
            }

        }

        /// <summary>
        /// Returns zero at once when the catalog ignores discounts. Otherwise it lets the discount
        /// service choose among the order-total discounts valid for this customer, then clamps the
        /// amount at zero and rounds it when rounding during calculation is enabled.
        /// </summary>
        protected virtual async Task<decimal> GetOrderTotalDiscountAsync(Customer customer, decimal orderTotal)
        {
            var appliedDiscounts = new List<Discount>();

            var discountAmount = decimal.Zero;
            if (_catalogSettings.IgnoreDiscounts)
                return discountAmount;

            var allowedDiscounts = await _discountService.GetAllDiscountsAsync(
                type: DiscountType.AssignedToOrderTotal);
            if (allowedDiscounts is not null)
                foreach (var discount in allowedDiscounts)
                    if ((await _discountService.ValidateDiscountAsync(discount, customer)).IsValid && !_discountService.ContainsDiscount(appliedDiscounts, discount))
                        appliedDiscounts.Add(discount);

            // The amount comes back through the out parameter; only discountAmount is used
            // afterwards.
            var appliedDiscount = _discountService.GetPreferredDiscount(appliedDiscounts, orderTotal, out discountAmount);
            

            if (discountAmount < decimal.Zero)
                discountAmount = decimal.Zero;
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                discountAmount = await _priceCalculationService.RoundPriceAsync(discountAmount);
            return discountAmount;
        }

        /// <summary>
        /// Runs the full subtotal calculation but keeps only its discount component of the returned
        /// tuple.
        /// </summary>
        public virtual async Task<decimal> GetShoppingCartSubTotalDiscountAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            //subtotal
            var subTotal = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, includingTax);
            return subTotal.discountAmount;
        }

        public virtual async Task<(decimal, decimal?)> GetShoppingCartAllTotalsAsync(IList<ShoppingCartItem> shoppingCart)
        {
            // Discards any "ppec-order-total" entry stored earlier in the current request before
            // recomputing; HttpContext must be non-null when this is called.
            if (_httpContextAccessor.HttpContext.Items.ContainsKey("ppec-order-total"))
            {
                _httpContextAccessor.HttpContext.Items.Remove("ppec-order-total");
            }
             
            // The running total starts as the subtotal excluding tax, with subtotal-level
            // discounts already applied.
            var orderTotal = (await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(shoppingCart, false)).subTotalWithDiscount;
            

            decimal? shoppingCartTotal;
            decimal orderDiscountAmount, redeemedRewardPointsAmount;
            List <AppliedGiftCard> appliedGiftCards;

            
            (shoppingCartTotal, orderDiscountAmount, _, appliedGiftCards, _, redeemedRewardPointsAmount)= await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCart, 
                    usePaymentMethodAdditionalFee: true);

            // Example: subtotal 100, order discount 10, plugin fee 5, reward points 3, one gift
            // card usable for 20 gives 100 - 10 + 5 - 3 - 20 = 72.
            if (orderDiscountAmount != decimal.Zero)
                orderTotal -= orderDiscountAmount;

            Customer customer = null;
            
            // The customer is taken from the first item with a non-zero CustomerId; if none has
            // one, the tax service receives a null customer.
            var customerShoppingCartItems = shoppingCart.FirstOrDefault(c => c.CustomerId != 0);
            if (customerShoppingCartItems != null)
            {
                customer = await _customerService.GetCustomerByIdAsync(customerShoppingCartItems.CustomerId);
            }

            // The handling fee is looked up for this plugin's system name, whatever payment method
            // the customer has chosen.
            var selectedPaymentMethodAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(shoppingCart, PluginLog.SystemName);
            // The false argument requests the fee excluding tax, matching the tax-exclusive
            // subtotal used above.
            var (paymentMethodAdditionalFee, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(selectedPaymentMethodAdditionalFee, false, customer);

            if(paymentMethodAdditionalFee > decimal.Zero)
            {
                orderTotal += paymentMethodAdditionalFee;
            }

            if (redeemedRewardPointsAmount > decimal.Zero)
            {
                orderTotal -= redeemedRewardPointsAmount;
            }

            // Each applied gift card reduces the total by the amount it can cover; the list
            // returned by the total service is iterated without a null check.
            foreach(var giftCard in appliedGiftCards)
            {
                orderTotal -= giftCard.AmountCanBeUsed;
            }

            StringBuilder sb;

            
            // The builder is always created, but its text reaches the log only when debugging is
            // on.
            sb = new StringBuilder();
            sb.AppendLine("calculated total in original currency:");

            if (showDebugInfo)
            {
                sb.AppendLine($"in original currency: order total: {orderTotal}, cart total: {shoppingCartTotal}");
            }


            // The default target is the primary store currency, looked up by its configured id.
            var paypalCurrency = await _currencyService.GetCurrencyByIdAsync(this._currencySettings.PrimaryStoreCurrencyId);
            

            if (showDebugInfo)
            {
                sb.AppendLine($"converting to paypal supported currency: {paypalCurrency.CurrencyCode}");
            }

            // With multi-currency support, the customer's working currency replaces the primary
            // currency as the target.
            if (this._paypalPaymentSettings.SupportMultiCurrency)
            {
                paypalCurrency= await this._workContext.GetWorkingCurrencyAsync();
                if (showDebugInfo)
                {
                    sb.AppendLine($"selected user currency: {paypalCurrency.CurrencyCode}");
                }
            }
                

            // Both amounts are treated as primary store currency values and converted to the
            // chosen target currency.
            orderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal, paypalCurrency);
            if (shoppingCartTotal.HasValue)
            {
                shoppingCartTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shoppingCartTotal.Value, paypalCurrency);
            }

            if (showDebugInfo)
            {
                sb.AppendLine($"converted to paypal supported currency {paypalCurrency.CurrencyCode}:order total: {orderTotal}, cart total: {shoppingCartTotal}");
            }

            // Rounding, when enabled, follows the target currency's rules and is applied after
            // conversion.
            if (this._shoppingCartSettings.RoundPricesDuringCalculation)
            {
                orderTotal = await _priceCalculationService.RoundPriceAsync(orderTotal, paypalCurrency);
                if (shoppingCartTotal.HasValue)
                {
                    shoppingCartTotal = await _priceCalculationService.RoundPriceAsync(shoppingCartTotal.Value, paypalCurrency);
                }
            }

            if (showDebugInfo)
            {
                sb.AppendLine($"rounded amounts in paypal supported currency: order total: {orderTotal}, cart total: {shoppingCartTotal}");
            }

            if (showDebugInfo)
            {
                await this.Log(sb.ToString());
            }

            // The first value is the computed order total and is never null; the second is the
            // service's cart total after the same conversion and rounding, and may be null.
            return (orderTotal, shoppingCartTotal);
        }
    }
}
